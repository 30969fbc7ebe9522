/*
 * Enumerates a clan's service status and the ways its allegiance changes, with explicit values.
 */
namespace TabsBannerlord.Core.State;

using TabsBannerlord.Core.Serialization;

public enum ClanServiceKind
{
    Independent = 0,
    Mercenary = 1,
    Vassal = 2,
    Ruler = 3
}

public enum ClanAllegianceChange
{
    Recruited = 0,
    Expelled = 1,
    Seceded = 2,
    Swore = 3
}
