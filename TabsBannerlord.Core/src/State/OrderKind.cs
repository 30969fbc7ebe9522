/*
 * Enumerates party orders; None, at zero, is the default.
 */
namespace TabsBannerlord.Core.State;

public enum OrderKind
{
    None = 0,
    MoveToPoint = 1,
    GoToSettlement = 2,
    Engage = 3,
    Follow = 4,
    Flee = 5,
    Patrol = 6,
    Hold = 7,
    Raid = 8,
    Besiege = 9
}
