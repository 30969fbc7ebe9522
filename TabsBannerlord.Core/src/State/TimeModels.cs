/*
 * Enumerates the player's activity and the time speed; Idle and Paused are the zero defaults.
 */
namespace TabsBannerlord.Core.State;

using TabsBannerlord.Core.Serialization;

public enum PlayerActivity
{
    Idle = 0,
    Travelling = 1,
    InSettlement = 2,
    Waiting = 3,
    InEncounter = 4,
    InBattle = 5,
    Captive = 6,
    Raiding = 7,
    Besieging = 8
}

public enum TimeSpeed
{
    Paused = 0,
    Normal = 1,
    Fast = 2,
    Rapid = 3
}
