/*
 * Declares the enumerations battle code uses for reserve ordering, reasons a deployment is held
 * back, deployment and encounter states, combat outcomes, winners, end kinds and formations.
 */
namespace TabsBannerlord.Core.Battle;

using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;

/// <summary>Mission side order: attacker then defender.</summary>
public enum BattleSide { Attacker = 0, Defender = 1 }

public enum ReservePriority { Balanced, StrongestFirst, TrainingFirst, RosterOrder }
public enum DelayReason { None, NoReserves, WaitingForCapacity, WaitingForInterval, WaitingForBatch, WorkloadLimit, NoEntryZone, Withdrawn }
public enum DeploymentState { Reserve, Scheduled, Active, Exited, Withdrawn }
public enum EncounterPhase { AwaitingDecision, Preparing, InBattle, Committed, Cancelled }
public enum CombatOutcome { Pending, Unhurt, Downed, Fled }
/// <summary>
/// None is the zero value, so an unset WinnerSide reads as no winner.
/// </summary>
public enum WinnerSide { None, Attacker, Defender }
public enum BattleEndKind { Victory, MutualDestruction, Retreat, Surrender, Interrupted }

/// <summary>
/// Explicit values pin each formation's number, so reordering members leaves them unchanged.
/// </summary>
public enum DeploymentFormation
{
    Line = 0,
    ShieldWall = 1,
    Loose = 2,
    Circle = 3,
    Square = 4,
    Wedge = 5,
    Column = 6,
    Scatter = 7
}
