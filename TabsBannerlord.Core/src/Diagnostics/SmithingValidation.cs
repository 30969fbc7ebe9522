/*
 * Checks saved smithing state, covering stamina per hero, unlocked parts, research per weapon
 * class, forged weapons and crafting orders, and returns one error string per fault. It also
 * checks that the next weapon and order counters are above the highest numeric id in use, so new
 * ids can't collide. A null state or null Smithing gives an empty list, and null collections are
 * treated as empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>Checks saved smithing state against the rules that make it
    /// meaningful.</summary>
    public static class SmithingValidation
    {
        public static List<string> Check(CampaignState state)
        {
            var r = new List<string>();
            var s = state?.Smithing;
            if (s == null) return r;

            foreach (var pair in s.Stamina ??
                new SortedDictionary<string, double>(StringComparer.Ordinal))
            {
                // Stamina must belong to a known hero, be finite, and lie between 0 and
                // Smithing.MaximumStamina(300).
                if (state.Heroes?.Get(pair.Key) == null ||
                    Double.IsNaN(pair.Value) ||
                    Double.IsInfinity(pair.Value) ||
                    pair.Value < 0 ||
                    pair.Value > Smithing.MaximumStamina(300))
                    r.Add("smithing stamina for " + pair.Key + " is invalid");
            }
            foreach (var part in s.UnlockedParts ??
                new SortedSet<string>(StringComparer.Ordinal))
            {
                if (Smithing.Part(part) == null)
                    r.Add("smithing has learned an unknown part " + part);
            }
            foreach (var pair in s.Research ??
                new SortedDictionary<string, int>(StringComparer.Ordinal))
            {
                WeaponClass klass;
                // The key must parse as a weapon class and the research value must not be
                // negative.
                if (!Smithing.TryParseClass(pair.Key, out klass) ||
                    pair.Value < 0)
                    r.Add("smithing research for " + pair.Key + " is invalid");
            }
            long maxWeapon = 0;
            foreach (var pair in s.Weapons ??
                new SortedDictionary<string, CraftedWeaponState>(
                    StringComparer.Ordinal))
            {
                var item = pair.Value;
                var context = "forged weapon " + pair.Key;
                // The dictionary key must equal the weapon's own Id, and the Id must pass
                // Smithing.IsCraftedId.
                if (item == null || item.Id != pair.Key ||
                    !Smithing.IsCraftedId(item.Id))
                {
                    r.Add(context + " is malformed");
                    continue;
                }
                long number;
                // NumberStyles.None accepts digits only, with no sign or spaces, so "crafted.12"
                // yields 12.
                if (Int64.TryParse(item.Id.Substring("crafted.".Length),
                        NumberStyles.None,
                        CultureInfo.InvariantCulture, out number))
                    maxWeapon = Math.Max(maxWeapon, number);
                else
                    r.Add(context + " has an invalid id");
                // DesignReason returns a non-empty string when the class and parts do not form a
                // valid design.
                if (Smithing.DesignReason(item.Class, item.Parts).Length > 0)
                    r.Add(context + " has an invalid design");
                if (!Enum.IsDefined(typeof(WeaponQuality), item.Quality))
                    r.Add(context + " has an invalid quality");
                if (String.IsNullOrWhiteSpace(item.Name) ||
                    item.Name.Length > 40)
                    r.Add(context + " has an invalid name");
                // The !(x >= 1) form also reports NaN, which fails both comparisons.
                if (item.Value < 1 || item.Tier < 1 ||
                    item.Tier > 6 ||
                    !(item.TierScore >= 1) || !(item.TierScore <= 6) ||
                    item.Difficulty < 0)
                    r.Add(context + " has invalid tier or value");
                var stats = item.Stats;
                // Weight and length must be strictly positive; every other stat must be finite and
                // non-negative.
                if (stats == null || stats.Weight <= 0 || stats.Length <= 0 ||
                    (new[] {
                        stats.SwingDamage, stats.SwingSpeed,
                        stats.ThrustDamage, stats.ThrustSpeed, stats.Handling,
                        stats.MissileDamage, stats.MissileSpeed,
                        stats.Accuracy, stats.HitPoints, stats.Breadth,
                        stats.DrawSpeed, stats.Range
                    }).Any(v =>
                        Double.IsNaN(v) || Double.IsInfinity(v) || v < 0))
                    r.Add(context + " has invalid stats");
            }
            // For example, with weapons crafted.3 and crafted.7 the counter must be at least 8;
            // with no weapons it must be at least 1.
            if (s.NextWeaponNumber <= maxWeapon)
                r.Add("smithing would reuse a forged weapon id");

            var ids = new HashSet<string>(StringComparer.Ordinal);
            var slots = new HashSet<string>(StringComparer.Ordinal);
            long maxOrder = 0;
            foreach (var order in s.Orders ??
                new List<CraftingOrderState>())
            {
                if (order == null)
                {
                    r.Add("smithing has an empty crafting order");
                    continue;
                }
                var context = "crafting order " + order.Id;
                // A null id is counted as "", so two null ids are reported as duplicates.
                if (!ids.Add(order.Id ?? ""))
                    r.Add(context + " is duplicated");
                long number;
                // "order." has six characters, so the numeric suffix starts at index 6.
                if ((order.Id ?? "").StartsWith("order.",
                         StringComparison.Ordinal) &&
                    Int64.TryParse(order.Id.Substring(6), NumberStyles.None,
                        CultureInfo.InvariantCulture, out number))
                    maxOrder = Math.Max(maxOrder, number);
                else
                    r.Add(context + " has an invalid id");
                var town = state.Settlements?.Get(order.SettlementId ?? "");
                if (town == null || town.Type != SettlementType.Town)
                    r.Add(context + " is posted outside a town");
                // Each town has slots 0-5. The key joins settlement and slot, so the same slot
                // number may be used in two towns.
                if (order.Slot < 0 || order.Slot >= 6 ||
                    !slots.Add(order.SettlementId + "#" + order.Slot))
                    r.Add(context + " has an invalid slot");
                if (!order.Valid)
                    r.Add(context + " has an invalid reference design");
                if (order.BaseReward < 1)
                    r.Add(context + " has an invalid reward");
                // The issuer must be a notable or a lord and have both an id and a name.
                if ((order.IssuerKind != "notable" &&
                     order.IssuerKind != "lord") ||
                    String.IsNullOrEmpty(order.IssuerId) ||
                    String.IsNullOrWhiteSpace(order.IssuerName))
                    r.Add(context + " has an invalid customer");
            }
            // Same rule as for weapons: "order.4" requires NextOrderNumber of at least 5.
            if (s.NextOrderNumber <= maxOrder)
                r.Add("smithing would reuse a crafting order id");
            return r;
        }
    }
}
