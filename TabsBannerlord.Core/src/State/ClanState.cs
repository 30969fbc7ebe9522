/*
 * Plain state for clan politics: records of clans changing kingdom, the clan's own army and its
 * members, and the clan's service arrangement with a kingdom. Its day fields use -1 to mean that
 * no day has been recorded yet.
 */
namespace TabsBannerlord.Core.State;
using System.Collections.Generic;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
public sealed class ClanAllegianceState
{
    public bool Initialized;
    public List<ClanAllegianceRecord> Records=new();
    /// <summary>
    /// -1 until the AI pass has recorded a day.
    /// </summary>
    public long LastAiDay=-1;
}
public sealed class ClanAllegianceRecord
{
    public string ClanId="";
    public ClanAllegianceChange Kind;
    public string PreviousKingdomId="";
    public string KingdomId="";
    public string SponsorClanId="";
    public long ChangedDay;
    public long CooldownUntilDay;
    public long SigningPayment;
}
public sealed class ClanArmyState
{
    public bool Active;
    public string Id="";
    public string OwnerClanId="";
    public string LeaderPartyId="";
    public long StartedMinute;
    /// <summary>
    /// -1 marks that no daily update or rally has been recorded yet.
    /// </summary>
    public long LastDailyDay=-1;
    public long LastRallyDay=-1;
    /// <summary>
    /// Cohesion starts at 100 when an army state is created.
    /// </summary>
    public double Cohesion=100;
    public List<ClanArmyMember> Members=new();
}
public sealed class ClanArmyMember
{
    /// <summary>
    /// Defaults to Patrol, the directive stored when no other is set.
    /// </summary>
    public MilitaryPartyDirective PreviousDirective=MilitaryPartyDirective.Patrol;
    public bool KingdomCall;
    public string PartyId="";
    public string OwnerClanId="";
    public string LeaderHeroId="";
    public string KingdomId="";
    /// <summary>
    /// -1 marks that the day has not been set.
    /// </summary>
    public long CalledDay=-1;
    public long EndsDay=-1;
    public long LastSupportDay=-1;
}
public sealed class ClanServiceState
{
    public bool Initialized;
    public ClanServiceKind Kind;
    public long StartedDay;
    public long LastPayment;
    public string KingdomId="";
    /// <summary>
    /// -1 marks that no end day or payment day has been set.
    /// </summary>
    public long EndsDay=-1;
    public long LastPaidDay=-1;
}
