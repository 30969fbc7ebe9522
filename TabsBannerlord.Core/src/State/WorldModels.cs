/*
 * Enumerates diplomatic stance, Peace at zero or War, and kinds of site with explicit values.
 */
namespace TabsBannerlord.Core.State;

using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Serialization;

public enum Stance { Peace, War }

public enum SiteKind
{
    Ruins = 0,
    Battlefield = 1,
    Shrine = 2,
    Wreck = 3,
    Cave = 4,
    Camp = 5,
    Barrow = 6,
    Tower = 7
}
