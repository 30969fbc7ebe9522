using System;
namespace TabsBannerlord.Core.Content
{
    /// <summary>One fixed item in the equipment catalogue, held in one of the equipment slots.
    /// Each item names the unit design it comes from.</summary>
    public sealed class EquipmentDef
    {
        /// <summary>
        /// Only id, name, slot, source unit, price and weight are required. By default an item is
        /// two-handed, has no shield defence, has no weapon class, is tier 1 and has no shape.
        /// </summary>
        public EquipmentDef(string id, string name, EquipmentSlot slot, string sourceUnitId, long price,
            double weight, EquipmentHand hand = EquipmentHand.Both, double shieldDefense = 0,
            WeaponClass? weaponClass = null, int tier = 1, WeaponClass? secondClass = null, string shape = "")
        {
            Id = id;
            Name = name;
            Slot = slot;
            SourceUnitId = sourceUnitId;
            Price = price;
            Weight = weight;
            Hand = hand;
            ShieldDefense = shieldDefense;
            // Stays null for items that are not weapons.
            Class = weaponClass;
            // Clamped to 1 to 5.
            Tier = Math.Max(1, Math.Min(5, tier));
            SecondClass = secondClass;
            // A null shape is stored as an empty string, so Shape is never null and "no family" is
            // always the empty string.
            Shape = shape ?? "";
        }

        public readonly string Id;
        public readonly string Name;
        public readonly EquipmentSlot Slot;
        /// <summary>The unit design this item comes from.</summary>
        public readonly string SourceUnitId;
        public readonly long Price;
        public readonly double Weight;
        /// <summary>How many hands it takes.</summary>
        public readonly EquipmentHand Hand;
        /// <summary>What a shield turns away.</summary>
        public readonly double ShieldDefense;
        /// <summary>What kind of weapon this is, if any.</summary>
        public readonly WeaponClass? Class;
        /// <summary>How good it is, 1 to 5.</summary>
        public readonly int Tier;
        /// <summary>
        /// Optional second weapon class alongside Class; null when there is none.
        /// </summary>
        public readonly WeaponClass? SecondClass;
        /// <summary>The weapon family this item matches; empty when there is none.</summary>
        public readonly string Shape;

        /// <summary>True for weapons and shields.</summary>
        public bool IsArmament => Slot == EquipmentSlot.Weapon || Slot == EquipmentSlot.Shield;
    }
}
