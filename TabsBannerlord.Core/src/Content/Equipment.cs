/*
 * Declares equipment enumerations: damage kinds, hands, slots, weapon parts, weapon classes and
 * families, quality grades and smithing materials.
 */
namespace TabsBannerlord.Core.Content;

public enum DamageKind { None, Cut, Pierce, Blunt }
public enum EquipmentHand { Both, Main, Off }
public enum EquipmentSlot { Weapon, Outfit, Shield, Ammo }
public enum PartSlot { Blade, Guard, Handle, Pommel }

/// <summary>
/// Explicit values keep each weapon class's number if members are reordered.
/// </summary>
public enum WeaponClass
{
    OneHandedSword = 0,
    TwoHandedSword = 1,
    Dagger = 2,
    OneHandedAxe = 3,
    TwoHandedAxe = 4,
    Mace = 5,
    TwoHandedMace = 6,
    Pike = 7,
    TwoHandedPolearm = 8,
    Javelin = 9,
    ThrowingKnife = 10,
    ThrowingAxe = 11,
    Shield = 12,
    Bow = 13,
    Crossbow = 14,
    Arrows = 15,
    Bolts = 16
}
public enum WeaponFamily { Melee, Thrown, Shield, Bow, Crossbow, Ammo }
/// <summary>
/// Members have implicit values in declared order, so Poor is zero and inserting a grade shifts
/// every later number.
/// </summary>
public enum WeaponQuality { Poor, Inferior, Common, Fine, Masterwork, Legendary }

public enum SmithingMaterial
{
    Hardwood = 0,
    IronOre = 1,
    Charcoal = 2,
    CrudeIron = 3,
    WroughtIron = 4,
    Iron = 5,
    Steel = 6,
    FineSteel = 7,
    Thamaskene = 8,
    Hides = 9,
    Flax = 10,
    Wool = 11
}
