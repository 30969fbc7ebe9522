/*
 * Defines a fixed, read-only table of carryable kit and a shorter list of ids offered from the
 * start, plus a lookup and two predicates. All and FirstStock are wrapped with Array.AsReadOnly,
 * so callers cannot add or replace entries through them. Every id in FirstStock appears in All, so
 * Find resolves each of them. Find searches All, while OffHandKit and SupportsArchetype read only
 * their argument and touch no shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Content
{
    /// <summary>
    /// Player-carried equipment: concrete weapons and outfits, pure data here.
    /// </summary>
    public static class EquipmentCatalog
    {
        /// <summary>Kit a soldier can carry.</summary>
        public static readonly IReadOnlyList<EquipmentDef> All = Array.AsReadOnly(new[]
        {
            new EquipmentDef("eq.weapon.club", "Wooden club",
                EquipmentSlot.Weapon, "tribal.clubber", 80L, 3.0,
                EquipmentHand.Both, 0.0, WeaponClass.Mace, 1),
            new EquipmentDef("eq.weapon.sword", "Squire's sword",
                EquipmentSlot.Weapon, "medieval.squire", 140L, 3.0,
                EquipmentHand.Both, 0.0, WeaponClass.OneHandedSword, 2),
            new EquipmentDef("eq.weapon.bow", "Hunting bow",
                EquipmentSlot.Weapon, "medieval.archer", 180L, 4.0,
                EquipmentHand.Both, 0.0, WeaponClass.Bow, 1, WeaponClass.Arrows,
                "Hunting"),
            new EquipmentDef("eq.weapon.javelin", "Throwing spear",
                EquipmentSlot.Weapon, "tribal.spearthrower", 160L, 4.0,
                EquipmentHand.Both, 0.0, WeaponClass.Javelin, 2),
            new EquipmentDef("eq.weapon.axe_shield", "Axe and shield",
                EquipmentSlot.Weapon, "viking.brawler", 260L, 6.0,
                EquipmentHand.Both, 0.0, WeaponClass.OneHandedAxe, 2, WeaponClass.Shield),
            new EquipmentDef("eq.weapon.knight_kit", "Knight's sword and shield",
                EquipmentSlot.Weapon, "medieval.knight", 550L, 7.0,
                EquipmentHand.Both, 0.0, WeaponClass.OneHandedSword, 3, WeaponClass.Shield, "Heater"),
            new EquipmentDef("eq.outfit.traveller", "Traveller's garb",
                EquipmentSlot.Outfit, "medieval.bard", 60L, 2.0,
                EquipmentHand.Both, 0.0, null, 1),
            new EquipmentDef("eq.outfit.guard", "Guard's uniform",
                EquipmentSlot.Outfit, "medieval.squire", 120L, 3.0,
                EquipmentHand.Both, 0.0, null, 1),
            new EquipmentDef("eq.outfit.raider", "Raider's garb",
                EquipmentSlot.Outfit, "viking.brawler", 150L, 3.0,
                EquipmentHand.Both, 0.0, null, 1),
            new EquipmentDef("eq.outfit.knight", "Knight's armour",
                EquipmentSlot.Outfit, "medieval.knight", 320L, 5.0,
                EquipmentHand.Both, 0.0, null, 1),
            new EquipmentDef("eq.weapon.knight_sword", "Knight's sword",
                EquipmentSlot.Weapon, "medieval.knight", 380L, 4.0,
                EquipmentHand.Main, 0.0, WeaponClass.OneHandedSword, 3),
            new EquipmentDef("eq.shield.knight", "Knight's shield",
                EquipmentSlot.Shield, "medieval.knight", 210L, 4.0,
                EquipmentHand.Off, 0.18, WeaponClass.Shield, 3, null, "Heater"),
            new EquipmentDef("eq.weapon.bearded_axe", "Bearded axe",
                EquipmentSlot.Weapon, "viking.brawler", 170L, 3.0,
                EquipmentHand.Main, 0.0, WeaponClass.OneHandedAxe, 2),
            new EquipmentDef("eq.shield.round", "Round shield",
                EquipmentSlot.Shield, "viking.brawler", 110L, 3.0,
                EquipmentHand.Off, 0.12, WeaponClass.Shield, 1, null, "Round"),
            new EquipmentDef("eq.weapon.berserker_axes", "Berserker's axes",
                EquipmentSlot.Weapon, "viking.berserker", 340L, 6.0,
                EquipmentHand.Both, 0.0, WeaponClass.OneHandedAxe, 3, WeaponClass.OneHandedAxe),
            new EquipmentDef("eq.weapon.halberd", "Halberd",
                EquipmentSlot.Weapon, "renaissance.halberd", 320L, 5.0,
                EquipmentHand.Both, 0.0, WeaponClass.TwoHandedPolearm, 3),
            new EquipmentDef("eq.weapon.pike", "Pike",
                EquipmentSlot.Weapon, "legacy.pike", 220L, 6.0,
                EquipmentHand.Both, 0.0, WeaponClass.Pike, 2),
            new EquipmentDef("eq.weapon.katana", "Samurai's katana",
                EquipmentSlot.Weapon, "dynasty.samurai", 620L, 4.0,
                EquipmentHand.Both, 0.0, WeaponClass.TwoHandedSword, 4),
            new EquipmentDef("eq.weapon.executioner_axe", "Executioner's axe",
                EquipmentSlot.Weapon, "secret.executioner", 480L, 7.0,
                EquipmentHand.Both, 0.0, WeaponClass.TwoHandedAxe, 4),
            new EquipmentDef("eq.weapon.repeating_crossbow", "Repeating crossbow",
                EquipmentSlot.Weapon, "secret.chukonu", 450L, 5.0,
                EquipmentHand.Both, 0.0, WeaponClass.Crossbow, 3, WeaponClass.Bolts),
        });

        /// <summary>The stock offered from the first march.</summary>
        public static readonly IReadOnlyList<string> FirstStock = Array.AsReadOnly(new[]
        {
            "eq.weapon.club", "eq.weapon.sword", "eq.weapon.bow", "eq.weapon.javelin",
            "eq.weapon.axe_shield", "eq.weapon.knight_kit", "eq.outfit.traveller", "eq.outfit.guard",
            "eq.outfit.raider", "eq.outfit.knight",
        });

        /// <summary>
        /// Linear scan of All using ordinal, case-sensitive string equality; it returns null for a
        /// null id or an id with no entry, so callers must check the result before using it.
        /// </summary>
        public static EquipmentDef Find(string id)
        {
            // A null id short-circuits before the scan. For example, Find("eq.weapon.pike")
            // returns the Pike entry, while Find("EQ.WEAPON.PIKE") returns null; if ids were ever
            // repeated, FirstOrDefault would return the earlier entry.
            return id == null ? null : All.FirstOrDefault(item => item.Id == id);
        }

        /// <summary>
        /// Being const, 100 is copied into every assembly that reads it at compile time, so
        /// changing it means rebuilding those assemblies too.
        /// </summary>
        public const int InventoryLimit = 100;
        /// <summary>
        /// A fraction where 0.3 means 30%; as a const it follows the same rebuild rule as
        /// InventoryLimit.
        /// </summary>
        public const double OffHandAttackShare = 0.3;

        /// <summary>
        /// True only for a Weapon-slot item held in the Main hand. In All that means the Knight's
        /// sword and the Bearded axe; Both-hand kits, the Off-hand shields and a null item all
        /// return false.
        /// </summary>
        public static bool OffHandKit(EquipmentDef item)
            => item != null && item.Slot == EquipmentSlot.Weapon && item.Hand == EquipmentHand.Main;

        /// <summary>
        /// All four tests must pass: not mounted, exactly one slot, a non-empty TabsUnitId, and an
        /// Infantry or Ranged role. The &amp;&amp; chain stops at the first failed test, so the
        /// null check guards the member reads after it, and a null, mounted or two-slot unit
        /// returns false.
        /// </summary>
        public static bool SupportsArchetype(UnitDef unit)
            => unit != null && !unit.Mounted && unit.Slots == 1
                && !string.IsNullOrEmpty(unit.TabsUnitId)
                && (unit.Role == TroopRole.Infantry || unit.Role == TroopRole.Ranged);
    }
}
