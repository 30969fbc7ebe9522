namespace TabsBannerlord.Core.State;
using System.Collections.Generic;
using System;
using TabsBannerlord.Core.Common;
/// <summary>
/// A trade column owned by a clan; Merchant and ClanCaravan tell whose column it is.
/// </summary>
public sealed class CaravanState
{
    public string Id="";
    public string PartyId="";
    public string OwnerClanId="";
    public string HomeSettlementId="";
    public string Status="Trading";
    public bool RecallRequested;
    /// <summary>
    /// -1 means the caravan has not arrived anywhere yet.
    /// </summary>
    public long LastArrivalMinute=-1;
    public string LastArrivalSettlementId="";
    /// <summary>What each held good cost when it was bought.</summary>
    public SortedDictionary<string,long> CargoCosts=new(System.StringComparer.Ordinal);
    public long LastTradeProfit;
    public long TotalTradeProfit;
    /// <summary>When the column was raised.</summary>
    public long StartedMinute;
    /// <summary>A merchant's column rather than the player's.</summary>
    public bool Merchant;
    /// <summary>A clan's own column rather than the player's.</summary>
    public bool ClanCaravan;
    /// <summary>
    /// Any status other than Lost or Disbanded, including an unrecognised one, counts as active.
    /// </summary>
    public bool IsActive => Status!="Lost" && Status!="Disbanded";
}
