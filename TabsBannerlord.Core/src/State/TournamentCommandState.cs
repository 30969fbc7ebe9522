/*
 * Two enums with explicit fixed values classify tournament fighters and prize types.
 */
namespace TabsBannerlord.Core.State;

public enum TournamentFighterKind
{
    Player = 0,
    Companion = 1,
    Lord = 2,
    Local = 3,
}

public enum TournamentPrizeKind
{
    Weapon = 0,
    Horse = 1,
    Ability = 2,
}
