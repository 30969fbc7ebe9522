/*
 * Enumerates a hero's sex, occupation and state with explicit values.
 */
namespace TabsBannerlord.Core.State;

using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Serialization;

/// <summary>
/// Unspecified is zero, so an unset sex reads as Unspecified.
/// </summary>
public enum HeroSex { Unspecified = 0, Male = 1, Female = 2 }
public enum HeroOccupation
{
    Player = 0,
    Lord = 1,
    Companion = 2,
    Notable = 3,
    BanditBoss = 4
}
public enum HeroState { Active = 0, Captive = 1, Dead = 2, Inactive = 3 }
