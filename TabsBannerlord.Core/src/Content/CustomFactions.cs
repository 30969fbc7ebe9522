/*
 * Turns an imported TABS faction into a culture and a tiered unit roster, and registers the
 * results in the content database. UsableUnits filters and orders the raw units, Reason checks a
 * faction against it, and Build relies on both. Build spreads the ordered units over up to six
 * tiers and derives each stat from per-tier tables scaled by the unit's TABS cost. It then links
 * upgrades between adjacent tiers and picks the basic troop, hero unit and recruit weights.
 * Register swaps built definitions into a ContentDatabase by their custom id prefix, and Realm
 * derives a realm name, two place names and a biome from a hash of the culture id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Content
{
    /// <summary>Describes an imported TABS faction as C# content definitions.</summary>
    public static class CustomFactions
    {
        /// <summary>
        /// Every custom culture and unit id starts with this; IsCustom tests for it, and Register
        /// only drops or adds ids that carry it.
        /// </summary>
        public const string Prefix = "custom.";
        /// <summary>
        /// Caps both the number of units UsableUnits keeps and the length Slug builds before it
        /// stops.
        /// </summary>
        public const int MaxUnits = 40;
        /// <summary>
        /// A unit whose TABS range is at least this is treated as ranged, unless it is mounted or
        /// large enough to count as a monster.
        /// </summary>
        private const double RangedReach = 15;

        /// <summary>
        /// The per-tier tables below are indexed by tier minus one, so six entries cover tiers one
        /// to six; Build multiplies Attack, Defense, Health, RecruitCost and Wage by the unit's
        /// cost scale.
        /// </summary>
        private static readonly double[] Attack = { 1.3, 1.95, 2.6, 4.5, 8, 13 };
        private static readonly double[] Defense = { 1, 1.4, 1.8, 2.5, 3, 5 };
        private static readonly double[] Health = { 1.3, 1.8, 2.3, 4.5, 9, 15 };
        /// <summary>
        /// Ranged ratings are used as they stand, without the cost scale.
        /// </summary>
        private static readonly double[] RangedRating = { 1.5, 1.9, 2.3, 1.4, 1.5, 1.6 };
        private static readonly int[] RecruitCost = { 50, 95, 140, 250, 650, 1600 };
        private static readonly double[] Wage = { 1.5, 2.5, 3.5, 5, 10, 20 };
        /// <summary>
        /// Reference TABS cost per tier: a unit costing exactly this gets a scale of 1.
        /// </summary>
        private static readonly double[] TypicalCost = { 70, 150, 250, 500, 1000, 2500 };
        /// <summary>
        /// Five entries are enough because XP is read only for a unit that upgrades, and the top
        /// tier has nothing above it.
        /// </summary>
        private static readonly int[] UpgradeXp = { 50, 80, 120, 180, 260 };
        /// <summary>
        /// Total town-recruit weight of a tier, which Build splits evenly between that tier's
        /// units.
        /// </summary>
        private static readonly double[] TownWeight = { 5, 3, 2, 1, .3, .2 };
        private static readonly UnitRarity[] Rarity =
        {
            UnitRarity.Common, UnitRarity.Common, UnitRarity.Common,
            UnitRarity.Uncommon, UnitRarity.Rare, UnitRarity.Elite
        };
        /// <summary>
        /// Build picks one by the culture id's hash modulo the count, so rebuilding a culture gives
        /// it the same symbol.
        /// </summary>
        private static readonly string[] Symbols =
        {
            "shield", "sword", "axe", "spear", "arrow", "tower", "mountain", "pine",
            "flame", "sun", "anchor", "hourglass", "lightning", "trident", "crown"
        };
        /// <summary>
        /// PlaceName joins one Starts entry with one Ends entry, giving names such as "Ironford".
        /// </summary>
        private static readonly string[] Starts =
        {
            "Ash", "Bram", "Cold", "Dun", "Elm", "Fen", "Glen", "High", "Iron", "Kings",
            "Long", "Mill", "North", "Oak", "Red", "Salt", "Stone", "Thorn", "West",
            "Wolf", "Amber", "Bright", "Copper", "Lark"
        };
        private static readonly string[] Ends =
        {
            "ford", "mere", "wick", "holm", "bury", "gate", "haven", "moor", "stead",
            "watch", "field", "reach", "crest", "fall"
        };

        /// <summary>
        /// A null faction or key slugs an empty string, so the id falls back to the hashed form
        /// from Slug.
        /// </summary>
        public static string CultureId(CustomFactionDef faction) => Prefix + Slug(faction?.Key ?? "");
        /// <summary>
        /// Ordinal, case-sensitive prefix match; null is never custom.
        /// </summary>
        public static bool IsCustom(string cultureId) =>
            cultureId != null && cultureId.StartsWith(Prefix, StringComparison.Ordinal);

        /// <summary>Distinct imported units, cheapest first, at most MaxUnits.</summary>
        public static List<CustomUnitInfo> UsableUnits(CustomFactionDef faction)
        {
            // Units without a TabsUnitId are dropped and the first unit of each TabsUnitId is
            // kept; negative costs sort as zero, and the name and id tie-breaks fix the order, and
            // so Build's tiers, among equal costs.
            List<CustomUnitInfo> all = faction?.Units ?? new List<CustomUnitInfo>();
            return all.Where(u => u != null && !string.IsNullOrEmpty(u.TabsUnitId))
                .GroupBy(u => u.TabsUnitId, StringComparer.Ordinal)
                .Select(g => g.First())
                .OrderBy(u => Math.Max(0, u.Cost))
                .ThenBy(u => u.Name ?? "", StringComparer.Ordinal)
                .ThenBy(u => u.TabsUnitId, StringComparer.Ordinal)
                .Take(MaxUnits)
                .ToList();
        }

        /// <summary>
        /// Returns an empty string when the faction can be built; otherwise the message that Build
        /// throws as an ArgumentException.
        /// </summary>
        public static string Reason(CustomFactionDef faction)
        {
            if (faction == null || string.IsNullOrWhiteSpace(faction.Key)) return "This faction has no id.";
            if (string.IsNullOrWhiteSpace(faction.Name)) return "This faction has no name.";
            if (UsableUnits(faction).Count == 0) return faction.Name + " has no units.";
            return "";
        }

        /// <summary>Tiered culture and units for a faction, ordered by cost.</summary>
        public static void Build(CustomFactionDef faction, out CultureDef culture, out List<UnitDef> units)
        {
            string reason = Reason(faction);
            if (reason.Length > 0) throw new ArgumentException(reason);
            string id = CultureId(faction);
            List<CustomUnitInfo> final = UsableUnits(faction);
            int n = final.Count;
            int span = Math.Min(6, n);
            units = new List<UnitDef>();
            var used = new HashSet<string>(StringComparer.Ordinal);
            for (int k = 0; k < n; k++)
            {
                CustomUnitInfo src = final[k];
                // Units are spread over min(6, n) tiers in cost order: for ten units, k = 0 to 9
                // give tiers 1,1,2,2,3,4,4,5,5,6, and for three units 1,2,3. The first unit is
                // always tier one, no tier above six occurs, and no tier between is left empty.
                int tier = 1 + k * span / n;
                // Costs below 10 are raised to 10, which floors both the scale and TabsCost.
                double cost = Math.Max(10, src.Cost);
                // A tier-one unit costing 140 gives sqrt(140 / 70) ≈ 1.41, clamped to 1.35, so
                // RecruitCost is round(50 × 1.35) = 68 and DailyWage round(1.5 × 1.35 × 2) / 2 =
                // 2.
                double scale = Math.Max(0.75, Math.Min(1.35, Math.Sqrt(cost / TypicalCost[tier - 1])));
                // A size of zero or less counts as 1, and any size is held to at least 0.3.
                double size = Math.Max(0.3, src.Size <= 0 ? 1 : src.Size);
                bool ranged = src.Range >= RangedReach;
                bool heavy = !src.Mounted && size >= 1.8;
                // Mounted wins over size and size over range: a mounted archer is cavalry, and a
                // size-2 foot unit with long range is a monster.
                TroopRole role = src.Mounted ? TroopRole.Cavalry
                    : heavy ? TroopRole.Monster
                    : ranged ? TroopRole.Ranged
                    : TroopRole.Infantry;
                string baseId = id + "." + Slug(src.Name);
                if (baseId == id + ".") baseId = id + ".unit";
                // Repeated slugs get a numeric suffix from 2 on: three units named Archer become
                // .archer, .archer2 and .archer3 under the culture id.
                string uid = baseId; int suffix = 2;
                while (used.Contains(uid)) { uid = baseId + suffix.ToString(CultureInfo.InvariantCulture); suffix++; }
                used.Add(uid);
                var unit = new UnitDef
                {
                    Id = uid,
                    Name = string.IsNullOrWhiteSpace(src.Name) ? "Soldier" : src.Name.Trim(),
                    TabsUnitId = src.TabsUnitId,
                    TabsFaction = faction.Name,
                    Culture = id,
                    Tier = tier,
                    Role = role,
                    Rarity = Rarity[tier - 1],
                    TabsCost = (int)Math.Round(cost),
                    RecruitCost = (int)Math.Round(RecruitCost[tier - 1] * scale),
                    DailyWage = Math.Round(Wage[tier - 1] * scale * 2) / 2,
                    FoodUse = src.Mounted ? 2 : heavy ? 3 : 1,
                    Slots = 1,
                    Workload = Math.Max(1.2, Math.Min(8, 1.2 * size * size * (src.Mounted ? 2 : 1))),
                    MapSpeed = src.Mounted ? 1.15 : heavy ? .9 : 1,
                    Mounted = src.Mounted,
                    Attack = Math.Round(Attack[tier - 1] * scale, 2),
                    Defense = Math.Round(Defense[tier - 1] * scale, 2),
                    Health = Math.Round(Health[tier - 1] * scale * (heavy ? 2 : src.Mounted ? 1.3 : 1), 2),
                    Ranged = ranged ? RangedRating[tier - 1] : 0,
                    Notes = "From the custom faction " + faction.Name + "; ratings estimated from its TABS cost."
                };
                // Tier-one units are village recruits; higher tiers start as upgrade targets, and
                // the pass after linking strips that access from any unit no upgrade reaches.
                unit.Access.Add(tier == 1 ? AccessKind.VillageRecruit : AccessKind.Upgrade);
                unit.Access.Add(AccessKind.TownRecruit);
                units.Add(unit);
            }
            // Each unit upgrades into at most two next-tier units costing at least as much,
            // cheapest first; if every next-tier unit is cheaper, it upgrades into the priciest
            // one alone. The top tier gets no upgrades.
            foreach (UnitDef unit in units)
            {
                List<UnitDef> next = units.Where(u => u.Tier == unit.Tier + 1).ToList();
                if (next.Count == 0) continue;
                List<UnitDef> targets = next.Where(u => u.TabsCost >= unit.TabsCost).OrderBy(u => u.TabsCost)
                    .ThenBy(u => u.Id, StringComparer.Ordinal).Take(2).ToList();
                if (targets.Count == 0) targets = next.OrderByDescending(u => u.TabsCost)
                    .ThenBy(u => u.Id, StringComparer.Ordinal).Take(1).ToList();
                foreach (UnitDef target in targets)
                    unit.Upgrades.Add(new UpgradeDef
                    {
                        To = target.Id,
                        Xp = UpgradeXp[unit.Tier - 1],
                        Gold = Math.Max(10, target.RecruitCost - unit.RecruitCost)
                    });
            }
            // Units of tier two and up that no upgrade points to keep only town recruitment.
            var reachable = new HashSet<string>(units.SelectMany(u => u.Upgrades).Select(x => x.To), StringComparer.Ordinal);
            foreach (UnitDef unit in units.Where(u => u.Tier > 1 && !reachable.Contains(u.Id)))
                unit.Access.Remove(AccessKind.Upgrade);
            // The basic troop is the cheapest tier-one foot unit; heroes take a tier two or three foot unit, line troops first.
            var basic = units.Where(u => u.Tier == 1).OrderBy(u => IsFoot(u) ? 0 : 1).ThenBy(u => u.TabsCost).First();
            // The First call for the basic troop cannot fail because the first unit is always tier
            // one. With no foot unit in tier two or three, the hero is the highest-tier foot unit,
            // cheapest within its tier; with no foot units at all, it is the basic troop.
            var hero = units.Where(u => IsFoot(u) && u.Tier >= 2 && u.Tier <= 3)
                .OrderBy(u => u.Role == TroopRole.Infantry ? 0 : 1).ThenBy(u => u.TabsCost).FirstOrDefault()
                ?? units.Where(IsFoot).OrderByDescending(u => u.Tier).ThenBy(u => u.TabsCost).FirstOrDefault() ?? basic;
            culture = new CultureDef
            {
                Id = id,
                Name = faction.Name.Trim(),
                TabsFaction = faction.Name.Trim(),
                Color = Colour(faction.Color),
                Symbol = Symbols[(int)(StableHash.Fnv1a64(id) % (ulong)Symbols.Length)],
                BasicTroop = basic.Id,
                HeroUnit = hero.Id
            };
            // Every tier-one foot unit becomes a village recruit with weight 10; with none, the
            // basic troop alone is used.
            foreach (UnitDef starter in units.Where(u => u.Tier == 1 && IsFoot(u)).DefaultIfEmpty(basic))
                culture.VillageRecruits.Add(new WeightedUnit { Unit = starter.Id, Weight = 10 });
            // Each unit's town weight is its tier's TownWeight over the tier's unit count: three
            // tier-one units get 5 / 3 ≈ 1.667 each, so a tier's total stays near its table value
            // however many units it holds.
            foreach (var tier in units.GroupBy(u => u.Tier))
                foreach (UnitDef single in tier)
                    culture.TownRecruits.Add(new WeightedUnit
                    {
                        Unit = single.Id,
                        Weight = Math.Round(TownWeight[tier.Key - 1] / tier.Count(), 3)
                    });
        }

        /// <summary>Replace first drops every custom culture and unit already registered.</summary>
        public static void Register(ContentDatabase content, CustomContentState custom, bool replace)
        {
            // With replace set, all custom cultures and units are removed first, even when custom
            // is null; their ids are collected into lists before any removal.
            if (content == null) return;
            if (replace)
            {
                foreach (string id in content.Cultures.Where(c => IsCustom(c.Id)).Select(c => c.Id).ToList())
                    content.Cultures.Remove(id);
                foreach (string id in content.Units.Where(u => IsCustom(u.Id)).Select(u => u.Id).ToList())
                    content.Units.Remove(id);
            }
            if (custom == null) return;
            foreach (CultureDef culture in custom.Cultures ?? new List<CultureDef>())
                if (culture != null && IsCustom(culture.Id)) { content.Cultures.Remove(culture.Id); content.Cultures.Add(culture); }
            foreach (UnitDef unit in custom.Units ?? new List<UnitDef>())
                if (unit != null && IsCustom(unit.Id)) { content.Units.Remove(unit.Id); content.Units.Add(unit); }
        }

        public static RealmSpec Realm(CustomFactionDef faction)
        {
            // The same culture id gives the same hash, so a faction gets the same capital, market
            // town and biome each time.
            string id = CultureId(faction);
            ulong hash = StableHash.Fnv1a64(id);
            return new RealmSpec
            {
                Culture = id,
                Name = Trim(faction.Name, 28),
                Capital = PlaceName(hash, 0),
                MarketTown = PlaceName(hash, 1),
                Biome = new[] { "grassland", "grassland", "autumn", "golden", "coast" }[(int)(hash % 5)]
            };
        }

        private static string PlaceName(ulong hash, int which)
        {
            // Mixing (which + 1) times a fixed constant into the hash gives the capital and the
            // market town separate values from one culture hash; the end index divides by 31
            // first, so start and end come from different parts of the value.
            ulong value = StableHash.Combine(hash, (ulong)(which + 1) * 11400714819323198485UL);
            return Starts[(int)(value % (ulong)Starts.Length)] + Ends[(int)((value / 31) % (ulong)Ends.Length)];
        }

        /// <summary>
        /// Cuts a trimmed string to at most n characters and trims any space the cut leaves at the
        /// end; null becomes empty.
        /// </summary>
        private static string Trim(string s, int n) { s = (s ?? "").Trim(); return s.Length <= n ? s : s.Substring(0, n).TrimEnd(); }
        // Custom faction names can hold spaces, apostrophes, and non-Latin scripts, so ids must drop everything else.
        internal static string Slug(string s)
        {
            // Lowercases, keeps a–z and 0–9, and turns each run of other characters into one
            // hyphen, stopping once MaxUnits characters are built: "Dark Peasant's" gives
            // "dark-peasant-s".
            var b = new StringBuilder();
            foreach (char c in (s ?? "").ToLowerInvariant())
            {
                if (c >= 'a' && c <= 'z' || c >= '0' && c <= '9') b.Append(c);
                else if (b.Length > 0 && b[b.Length - 1] != '-') b.Append('-');
                if (b.Length >= MaxUnits) break;
            }
            // Leading and trailing hyphens are trimmed; a string with no ASCII letter or digit
            // falls back to "x" plus the first eight hex digits of its hash, so the slug is never
            // empty.
            string r = b.ToString().Trim('-');
            return r.Length > 0 ? r : "x" + StableHash.Fnv1a64(s ?? "").ToString("x8", CultureInfo.InvariantCulture).Substring(0, 8);
        }
        private static string Colour(string colour)
        {
            // Accepts six hex digits with or without a leading #, or eight of which the last two
            // are dropped: "FF8800" becomes "#ff8800", and anything else becomes "#888888".
            string value = (colour ?? "").Trim();
            if (!value.StartsWith("#", StringComparison.Ordinal)) value = "#" + value;
            if (value.Length == 9) value = value.Substring(0, 7);
            return value.Length == 7 && value.Skip(1).All(Uri.IsHexDigit) ? value.ToLowerInvariant() : "#888888";
        }
        internal static bool IsFoot(UnitDef u)
        {
            // Mounted units, monsters and siege engines are not foot units; every other role is.
            return !u.Mounted && u.Role != TroopRole.Monster && u.Role != TroopRole.Siege;
        }
    }
}
