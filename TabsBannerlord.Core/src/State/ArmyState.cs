/*
 * Plain data for the armies that kingdoms raise. It holds a list of armies and an ordinal-sorted
 * string-to-string map, so iterating over the map gives the same order on any culture.
 */
namespace TabsBannerlord.Core.State;
using System.Collections.Generic;
using System;
using TabsBannerlord.Core.Common;
public sealed class KingdomArmiesState
{
    public bool Initialized;
    /// <summary>
    /// -1 means no day has been recorded yet.
    /// </summary>
    public long LastDay = -1;
    public List<AiArmy> Armies = new();
    public SortedDictionary<string,string> AttachedTo = new(StringComparer.Ordinal);
}
public sealed class AiArmy
{
    public string Id="";
    public string KingdomId="";
    public string LeaderPartyId="";
    public string LeaderHeroId="";
    public List<string> MemberPartyIds=new();
    /// <summary>
    /// Cohesion starts at 100 when an army record is created.
    /// </summary>
    public double Cohesion=100;
    public string TargetSettlementId="";
    public long FormedDay;
    public bool PlayerJoined;
    public long PlayerJoinedDay=-1;
}
