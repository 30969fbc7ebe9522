/*
 * Enumerates campaign event kinds, from plain information through encounters, arrivals, captivity,
 * supply troubles, battles and autosaves to sieges ending.
 */
namespace TabsBannerlord.Core.Campaign;

using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

public enum CampaignEventKind
{
    Info,
    EncounterStarted,
    ArrivedAtSettlement,
    ArrivedAtDestination,
    TargetLost,
    PathAdjusted,
    Unreachable,
    BattleCommitted,
    Captured,
    Released,
    Starvation,
    Unpaid,
    Desertion,
    Warning,
    AiBattle,
    Autosave,
    Family,
    SiegeEnded
}
