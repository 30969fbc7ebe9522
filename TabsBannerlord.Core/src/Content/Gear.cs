using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsBannerlord.Core.Content
{
    /// <summary>One kind of weapon: how it is held, the damage it deals, and the part slots it is built from.</summary>
    public sealed class WeaponClassDef
    {
        public WeaponClass Class;
        public string Name = "";

        public bool TwoHanded;

        /// <summary>The smithing part slots the class is built from, and their names.</summary>
        public PartSlot[] Slots = new PartSlot[0];
        /// <summary>
        /// The four names are sized independently of Slots, which starts empty.
        /// </summary>
        public string[] SlotNames = new string[4];

        /// <summary>
        /// Linear search over Slots. While Slots is still the default empty array this is false for
        /// every slot.
        /// </summary>
        public bool Uses(PartSlot slot) => Slots.Contains(slot);

        public WeaponFamily Family;

        public bool Thrown;

        /// <summary>The damage kinds it deals with a swing, a thrust and a missile.</summary>
        public DamageKind Swing;
        public DamageKind Thrust;
        public DamageKind Missile;

        public double Grip;

        public double BaseValue;

        /// <summary>Wielded in both hands, so nothing else can be.</summary>
        public bool BothHands => TwoHanded || Launcher;

        /// <summary>Wielded in the off hand.</summary>
        public bool OffHand => Family == WeaponFamily.Melee && !TwoHanded;

        /// <summary>
        /// Bows and crossbows count as launchers, which makes BothHands true even when TwoHanded is
        /// false.
        /// </summary>
        public bool Launcher => Family == WeaponFamily.Bow || Family == WeaponFamily.Crossbow;

        public double InertiaScale = 1.0;

        /// <summary>
        /// Only shields and ammo get their own slot. Every other family, launchers and thrown
        /// classes included, goes to the weapon slot.
        /// </summary>
        public EquipmentSlot Slot =>
            Family == WeaponFamily.Shield ? EquipmentSlot.Shield :
            Family == WeaponFamily.Ammo ? EquipmentSlot.Ammo : EquipmentSlot.Weapon;
        /// <summary>
        /// Ranged when the class is thrown or is a launcher. Everything else is Infantry, so a
        /// shield or ammo class counts as infantry unless Thrown is set.
        /// </summary>
        public TroopRole Role => Thrown || Family == WeaponFamily.Bow || Family == WeaponFamily.Crossbow
            ? TroopRole.Ranged : TroopRole.Infantry;
    }

    /// <summary>One smithing part: the slot it fills, its shape, its stats and the materials it takes.</summary>
    public sealed class SmithingPartDef
    {
        public WeaponClass Class;
        public PartSlot Slot;
        public int ShapeIndex;
        public double Length;
        public double Weight;
        public double Cut;
        public double Pierce;
        public double Blunt;
        public double Handling;
        public double Breadth;
        public double Toughness;
        public double Draw;
        public double Accuracy;
        public double Cap;
        public bool GivenByDefault;
        public string Id = "";
        public string Name = "";
        public string Shape = "";
        public int Tier = 1;
        public double Width = 1.0;
        public double Balance = 0.4;
        /// <summary>
        /// A SortedDictionary keeps materials in the enum's order, so iteration and display order
        /// stay stable.
        /// </summary>
        public SortedDictionary<SmithingMaterial, int> Materials = new SortedDictionary<SmithingMaterial, int>();
    }

    /// <summary>The stats of a finished weapon.</summary>
    public sealed class WeaponStats
    {
        public double Length;
        public double Weight;
        public double SwingSpeed;
        public double SwingDamage;
        public double ThrustSpeed;
        public double ThrustDamage;
        public double Handling;
        public double MissileSpeed;
        public double MissileDamage;
        public double Accuracy;
        public DamageKind SwingKind;
        public DamageKind ThrustKind;
        public DamageKind MissileKind;
        public double HitPoints;
        public double Breadth;
        public double DrawSpeed;
        public double Range;

        /// <summary>
        /// Shallow copy. Every field is a double or an enum, so the copy shares nothing with the
        /// original.
        /// </summary>
        public WeaponStats Copy() => (WeaponStats)MemberwiseClone();
    }

    /// <summary>A refining step: the materials it takes, the materials it gives, and the perk it needs.</summary>
    public sealed class RefiningRecipe
    {
        public string Id = "";
        public string Name = "";
        /// <summary>
        /// Inputs and Outputs are sorted by material for the same stable ordering as part
        /// materials.
        /// </summary>
        public SortedDictionary<SmithingMaterial, int> Inputs = new SortedDictionary<SmithingMaterial, int>();
        public SortedDictionary<SmithingMaterial, int> Outputs = new SortedDictionary<SmithingMaterial, int>();
        public string RequiredPerk = "";
    }
}
