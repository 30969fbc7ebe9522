/*
 * Enumerates kinds of owned item, from weapon kits and outfits to crafted weapons, materials and
 * shields, with explicit values.
 */
namespace TabsBannerlord.Core.State;

using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Persistence;
using TabsBannerlord.Core.Serialization;

public enum OwnedItemKind
{
    WeaponKit = 0,
    Outfit = 1,
    Clothing = 2,
    CraftedWeapon = 3,
    Material = 4,
    Shield = 5
}
