/*
 * Prices, weighs and keys clothing pieces handled as goods. Piece ids carry a prefix that PieceId
 * adds and NativeId strips. Slot keys are lowercase enum names with an optional layer suffix, and
 * the TryParse methods accept exactly the strings the key methods write. TierForCost maps a
 * wearer's cost to a tier, which PriceFor and WeightFor clamp to 1..5. Helper methods trim colour
 * lists and round and range-check sizes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Common;

namespace TabsBannerlord.Core.Content
{
    /// <summary>
    /// What a clothing piece is worth as merchandise: a price and a weight per slot and quality tier,
    /// plus the keys, colours and sizes a worn piece is stored with.
    /// </summary>
    public static class Wardrobe
    {
        /// <summary>Id prefix separating native pieces from the merchandise line's own clothing goods.</summary>
        public const string PiecePrefix = "cloth.";
        /// <summary>
        /// ValidSize checks against these bounds with a small tolerance; RoundSize does not clamp
        /// into them.
        /// </summary>
        public const double MinimumSize = 0.8;
        public const double MaximumSize = 1.25;
        public const double DefaultSize = 1.0;
        /// <summary>Sizes round to the hundredth.</summary>
        public const double SizeStep = 0.01;
        public const int MaximumColorChannels = 12;
        public const int MaximumColorIndex = 255;
        /// <summary>
        /// NormalizeColors drops trailing entries with this value.
        /// </summary>
        public const int OwnColor = -1;
        public const int InventoryLimit = 100;
        public const double LootChancePerTroop = 0.06;
        public const int MaximumLootPerBattle = 8;
        /// <summary>
        /// TryParseLayerKey accepts layer suffixes from 2 up to this count.
        /// </summary>
        public const int Layers = 3;

        /// <summary>
        /// Enum.GetValues orders slots by underlying value, and TryParseSlotKey scans in this
        /// order.
        /// </summary>
        public static readonly ClothingSlot[] Slots = (ClothingSlot[])Enum.GetValues(typeof(ClothingSlot));

        /// <summary>The base price of a piece by slot.</summary>
        private static double SlotPriceBase(ClothingSlot slot)
        {
            // Any slot not listed here falls to the default price of 7.
            switch (slot)
            {
                case ClothingSlot.Torso: return 30;
                case ClothingSlot.Head: return 24;
                case ClothingSlot.Legs: return 18;
                case ClothingSlot.Shoulders: return 14;
                case ClothingSlot.Arms: return 12;
                case ClothingSlot.Feet: return 10;
                case ClothingSlot.Hands: return 9;
                case ClothingSlot.Waist: return 9;
                default: return 7;
            }
        }
        /// <summary>
        /// Any slot not listed here falls to the default weight of 0.2.
        /// </summary>
        private static double SlotWeightBase(ClothingSlot slot)
        {
            switch (slot)
            {
                case ClothingSlot.Torso: return 1.5;
                case ClothingSlot.Legs: return 1.0;
                case ClothingSlot.Head: return 0.8;
                case ClothingSlot.Shoulders: return 0.6;
                case ClothingSlot.Feet: return 0.6;
                case ClothingSlot.Arms: return 0.5;
                case ClothingSlot.Waist: return 0.4;
                case ClothingSlot.Hands: return 0.3;
                default: return 0.2;
            }
        }
        /// <summary>The tier's price relative to the slot's base price.</summary>
        private static readonly double[] TierPrice = { 0, 1, 2, 3.5, 6, 10 };

        public static bool IsPieceId(string id)
        {
            // The ordinal, case-sensitive check needs at least one character after the prefix, so
            // the bare prefix is not a piece id.
            return id != null && id.StartsWith(PiecePrefix, StringComparison.Ordinal) && id.Length > PiecePrefix.Length;
        }
        public static string NativeId(string pieceId)
        {
            // Null or non-piece ids give "" rather than throwing.
            return IsPieceId(pieceId) ? pieceId.Substring(PiecePrefix.Length) : "";
        }
        public static string PieceId(string nativeId)
        {
            return PiecePrefix + nativeId;
        }
        public static string SlotKey(ClothingSlot slot)
        {
            // For example, Torso gives "torso".
            return slot.ToString().ToLowerInvariant();
        }
        public static bool TryParseSlotKey(string key, out ClothingSlot slot)
        {
            foreach (ClothingSlot each in Slots)
            {
                // The exact comparison means "Head" fails while "head" matches; on failure the out
                // slot is set to Head.
                if (SlotKey(each) == key) { slot = each; return true; }
            }
            slot = ClothingSlot.Head;
            return false;
        }
        /// <summary>Layer 1 keeps the bare slot key; layers 2 and 3 add ":" and the layer number.</summary>
        public static string LayerKey(ClothingSlot slot, int layer)
        {
            // Example: (Head, 2) gives "head:2", while layer 1 or below gives "head".
            return layer > 1 ? SlotKey(slot) + ":" + layer.ToString(CultureInfo.InvariantCulture) : SlotKey(slot);
        }
        public static bool TryParseLayerKey(string key, out ClothingSlot slot, out int layer)
        {
            // A key without a colon is layer 1; a null key matches no slot and returns false.
            layer = 1;
            int colon = key == null ? -1 : key.IndexOf(':');
            if (colon < 0) return TryParseSlotKey(key, out slot);
            if (!TryParseSlotKey(key.Substring(0, colon), out slot)) return false;
            string text = key.Substring(colon + 1);
            // NumberStyles.None rejects signs and whitespace, and the round-trip check rejects
            // forms like "02". A "head:1" suffix fails the range check, so each slot and layer has
            // exactly one key. On failure the out values may still hold partly parsed results.
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out layer) && layer >= 2 && layer <= Layers
                && text == layer.ToString(CultureInfo.InvariantCulture);
        }
        public static string SlotName(ClothingSlot slot)
        {
            return slot.ToString();
        }

        /// <summary>The tier a piece sells or rents at, from the cost the wearer has to be able to afford.</summary>
        public static int TierForCost(long wearerCost)
        {
            // A non-positive cost gets tier 2, the same tier as costs from 101 to 250.
            if (wearerCost <= 0) return 2;
            if (wearerCost <= 100) return 1;
            if (wearerCost <= 250) return 2;
            if (wearerCost <= 500) return 3;
            if (wearerCost <= 1000) return 4;
            return 5;
        }
        public static long PriceFor(ClothingSlot slot, int tier)
        {
            // Example: Torso at tier 3 is 30 × 3.5 = 105. Tiers outside the range clamp, so tier 0
            // prices as tier 1 and the zero entry is never used.
            return (long)Math.Round(SlotPriceBase(slot) * TierPrice[Math.Max(1, Math.Min(5, tier))]);
        }
        public static double WeightFor(ClothingSlot slot, int tier)
        {
            // The factor runs from 1.0 at tier 1 to 1.8 at tier 5. Example: Torso at tier 3 is 1.5
            // × 1.4 = 2.1.
            return Math.Round(SlotWeightBase(slot) * (0.8 + 0.2 * Math.Max(1, Math.Min(5, tier))), 2);
        }
        /// <summary>A readable name when the native item is missing: its slot and id.</summary>
        public static string FallbackName(ClothingSlot slot, string nativeId)
        {
            // For example, Head with id "x" gives "Head piece x".
            return SlotName(slot) + " piece " + nativeId.ToString(CultureInfo.InvariantCulture);
        }

        public static List<int> NormalizeColors(IEnumerable<int> colors)
        {
            // Null input gives an empty list, and only trailing OwnColor entries are trimmed: [4,
            // -1, 7, -1, -1] becomes [4, -1, 7].
            var list = (colors ?? Enumerable.Empty<int>()).ToList();
            while (list.Count > 0 && list[list.Count - 1] == OwnColor) list.RemoveAt(list.Count - 1);
            return list;
        }
        public static double RoundSize(double size)
        {
            // Math.Round defaults to rounding midpoints to even; 1.234 gives about 1.23, a double
            // near the hundredth rather than exactly it.
            return Math.Round(size / SizeStep) * SizeStep;
        }
        public static bool ValidSize(double size)
        {
            // The tolerance lets values that rounding left a hair past a bound still pass.
            const double Epsilon = 0.000000001;
            return !double.IsNaN(size) && !double.IsInfinity(size)
                && size >= MinimumSize - Epsilon && size <= MaximumSize + Epsilon;
        }
    }
}
