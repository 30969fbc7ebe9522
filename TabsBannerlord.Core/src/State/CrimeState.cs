/*
 * Crime state for the campaign. Rating maps a faction id to the player's crime rating there, and
 * CampaignState.HuntsPlayer compares that value with HuntedCrime. The file also holds a list of
 * alley records, one per alley with its owner, gang and income.
 */
namespace TabsBannerlord.Core.State;
using System;
using System.Collections.Generic;
public sealed class CrimeState
{
    public bool AlleysStarted;
    /// <summary>
    /// Keyed by faction id; a rating of HuntedCrime or more makes that faction's parties hostile to
    /// the player.
    /// </summary>
    public SortedDictionary<string,double> Rating=new(StringComparer.Ordinal);
    public List<AlleyState> Alleys=new();
    public List<string> Executed=new();
    public string GateSettlementId="";
    public string DisguisedSettlementId="";
    public SortedDictionary<string,long> SneakBarredUntil=new(StringComparer.Ordinal);
}
public sealed class AlleyState
{
    public string Id="";
    public string SettlementId="";
    public int Index;
    public string Name="";
    public string OwnerClanId="";
    public string GangName="";
    public string GangLeaderName="";
    public int GangSize=4;
    public string OverseerHeroId="";
    public long IncomeTotal;
    /// <summary>
    /// -1 marks that no day has been recorded yet.
    /// </summary>
    public long TakenDay=-1;
    public long ChallengeDay;
}
