/*
 * Builds a weighted list of defending troops for a culture by walking the upgrade tree from its
 * basic troop, then splits a troop count across that list in proportion to the weights. Line
 * resolves ids through the ContentDatabase and returns an empty list when the database, the
 * culture or its basic troop cannot be found.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsBannerlord.Core.Content
{
    public static class DefenderTroops
    {
        /// <summary>
        /// Lower tiers weigh more: 10, 4, 1, then 0.4 for tier four and above.
        /// </summary>
        private static double TierWeight(int tier) { if (tier <= 1) return 10; switch (tier) { case 2: return 4; case 3: return 1; default: return .4; } }
        public static List<WeightedUnit> Line(ContentDatabase content, string cultureId)
        {
            var list = new List<WeightedUnit>();
            CultureDef c = content == null ? null : content.Cultures.Get(cultureId ?? "");
            UnitDef basic = c == null ? null : content.Units.Get(c.BasicTroop ?? "");
            if (basic == null) return list;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var frontier = new List<UnitDef> { basic };
            // Breadth-first over upgrades, at most five levels counting the basic troop; the seen
            // set makes a unit reached by two paths count once.
            for (int depth = 0; depth < 5 && frontier.Count > 0; depth++)
            {
                var next = new List<UnitDef>();
                foreach (UnitDef u in frontier)
                {
                    if (!seen.Add(u.Id)) continue;
                    // The basic troop is always listed, even if it fails Defends; other units that
                    // fail are still walked through to reach their upgrades.
                    if (u.Id == basic.Id || Defends(u, c)) list.Add(new WeightedUnit { Unit = u.Id, Weight = TierWeight(u.Tier) });
                    foreach (UpgradeDef up in u.Upgrades ?? new List<UpgradeDef>())
                    {
                        UnitDef target = content.Units.Get(up.To ?? "");
                        if (target != null && !seen.Contains(target.Id)) next.Add(target);
                    }
                }
                frontier = next;
            }
            return list;
        }
        /// <summary>Single-slot foot troops other than the culture's hero unit, monsters and siege engines.</summary>
        private static bool Defends(UnitDef unit, CultureDef culture)
        {
            return !unit.Mounted && unit.Slots == 1 && unit.Id != culture.HeroUnit && unit.Role != TroopRole.Monster && unit.Role != TroopRole.Siege;
        }
        public static List<KeyValuePair<string, int>> Split(List<WeightedUnit> line, int count)
        {
            var result = new List<KeyValuePair<string, int>>();
            if (line == null || line.Count == 0 || count <= 0) return result;
            double total = line.Sum(w => Math.Max(0, w.Weight));
            if (total <= 0) return result;
            // Largest-remainder split: weights 10, 4, 1 with count 7 give shares 4.67, 1.87, 0.47
            // and floors 4, 1, 0; the two leftover troops go to the largest fractions, giving 5,
            // 2, 0, with ties going to the earlier entry.
            List<double> exact = line.Select(w => count * Math.Max(0, w.Weight) / total).ToList();
            List<int> whole = exact.Select(x => (int)Math.Floor(x)).ToList();
            int left = count - whole.Sum();
            foreach (int i in Enumerable.Range(0, line.Count).OrderByDescending(i => exact[i] - whole[i]).ThenBy(i => i).Take(left)) whole[i]++;
            for (int i = 0; i < line.Count; i++) if (whole[i] > 0) result.Add(new KeyValuePair<string, int>(line[i].Unit, whole[i]));
            // Units left with no troops are omitted and the rest are ordered by count, largest
            // first.
            return result.OrderByDescending(e => e.Value).ToList();
        }
    }
}
