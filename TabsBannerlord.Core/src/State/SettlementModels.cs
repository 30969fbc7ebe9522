/*
 * Enumerates kingdom laws, kinds of kingdom decision and a decision's status, each member with an
 * explicit value.
 */
namespace TabsBannerlord.Core.State;

using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Serialization;

/// <summary>
/// None, at zero, is the default, so an unset law reads as no law.
/// </summary>
public enum KingdomLaw
{
    None = 0,
    RoadTolls = 1,
    Serfdom = 2,
    DebasementOfTheCurrency = 3,
    GrazingRights = 4,
    HuntingRights = 5,
    Magistrates = 6,
    Bailiffs = 7,
    TrialByJury = 8,
    Citizenship = 9,
    Cantons = 10,
    CouncilOfTheCommons = 11,
    TribunesOfThePeople = 12,
    NobleRetinues = 13,
    RoyalGuard = 14,
    MilitaryCoronae = 15,
    Marches = 16,
    CastleCharters = 17,
    LandGrantsForVeterans = 18,
    RoyalPrivilege = 19,
    SacredMajesty = 20,
    Senate = 21
}
public enum KingdomDecisionKind
{
    FiefGrant = 0,
    Policy = 1,
    ClanExpulsion = 2,
    DeclareWar = 3,
    MakePeace = 4,
    Law = 5,
    RulerElection = 6
}
/// <summary>
/// Queued is the zero default for a decision's status.
/// </summary>
public enum KingdomDecisionStatus
{
    Queued = 0,
    Voting = 1,
    Resolved = 2,
    Cancelled = 3
}
