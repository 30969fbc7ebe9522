/*
 * Enumerates the encyclopedia's categories, each with a fixed explicit value.
 */
namespace TabsBannerlord.Core.Campaign;

public enum EncyclopediaCategory
{
    Heroes = 0,
    Clans = 1,
    Kingdoms = 2,
    Settlements = 3,
    Units = 4,
    Concepts = 5
}
