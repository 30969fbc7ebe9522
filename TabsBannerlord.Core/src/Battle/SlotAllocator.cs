using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsBannerlord.Core.Battle
{
    /// <summary>Allocates a battle budget S across the two sides (proportional, min-share), and a
    /// side's allowance across parties. Budget 0 = unlimited (whole armies). The side split rounds
    /// half-away-from-zero so allowances are reproducible.</summary>
    public static class SlotAllocator
    {
        /// <summary>Splits the budget proportionally to each side's slot total, clamped to the minimum side share and to
        /// each side's total. Returns (attackerAllowance, defenderAllowance).</summary>
        public static (int attackerSlots, int defenderSlots) Allocate(int budget, int attackerSlots, int defenderSlots, double minShare)
        {
            if (budget <= 0) return (attackerSlots, defenderSlots); // unlimited
            attackerSlots = Math.Max(0, attackerSlots); defenderSlots = Math.Max(0, defenderSlots);
            int natural = attackerSlots + defenderSlots;
            // When both sides fit within the budget nobody is trimmed, even if the split would be
            // lopsided.
            if (natural <= budget) return (attackerSlots, defenderSlots); // both sides fully covered
            if (attackerSlots == 0) return (0, Math.Min(budget, defenderSlots));
            if (defenderSlots == 0) return (Math.Min(budget, attackerSlots), 0);
            double wA = (double)attackerSlots / natural;
            // minShare is clamped to 0..0.5 so the range [minShare, 1-minShare] is never empty.
            minShare = Math.Max(0, Math.Min(0.5, minShare));
            wA = Math.Max(minShare, Math.Min(1 - minShare, wA));
            // Example: budget 100, 300 vs 100 slots gives wA 0.75; with minShare 0.3 it stays
            // 0.75, so 75 and 25.
            int aTroops = (int)Math.Round(budget * wA, MidpointRounding.AwayFromZero);
            int dTroops = budget - aTroops;
            // Surplus a side cannot use passes to the other side, capped by that side's own total;
            // the sum may then fall below budget.
            if (aTroops > attackerSlots) { dTroops = Math.Min(defenderSlots, dTroops + (aTroops - attackerSlots)); aTroops = attackerSlots; }
            if (dTroops > defenderSlots) { aTroops = Math.Min(attackerSlots, aTroops + (dTroops - defenderSlots)); dTroops = defenderSlots; }
            return (aTroops, dTroops);
        }

        /// <summary>Split one side's allowance across its parties proportionally to their slot totals
        /// (largest remainder), with the player's party first given up to playerMinShare of the allowance.
        /// playerPartyId may be null for enemy sides.</summary>
        public static Dictionary<string, int> SplitAmongParties(BattleManifest m, BattleSide side, int allowance, string playerPartyId, double playerMinShare = 0.25)
        {
            var parties = m.OnSide(side).GroupBy(c => c.PartyId).Select(g => new { Party = g.Key, Slots = g.Sum(c => c.Slots) }).OrderBy(x => x.Party, StringComparer.Ordinal).ToList();
            var alloc = new Dictionary<string, int>(StringComparer.Ordinal);
            int total = parties.Sum(p => p.Slots);
            if (total == 0) return alloc;
            if (total <= allowance) { foreach (var p in parties) alloc[p.Party] = p.Slots; return alloc; }
            // honour the player's party first (by default up to 25% of the allowance)
            int remaining = allowance; var player = parties.FirstOrDefault(p => p.Party == playerPartyId);
            // Ceiling means a player share of 25% on allowance 10 reserves 3, not 2.
            if (player != null) { int take = Math.Min(player.Slots, (int)Math.Ceiling(allowance * playerMinShare)); alloc[player.Party] = take; remaining -= take; }
            // Player slots beyond the reserved share compete proportionally alongside the other
            // parties.
            var rest = parties.Where(p => p.Party != playerPartyId).ToList(); int otherTotal = rest.Sum(p => p.Slots) + (player != null ? player.Slots - alloc[player.Party] : 0);
            var rows = rest.Select(p => (p.Party, p.Slots)).ToList();
            if (player != null && player.Slots > alloc[player.Party]) rows.Add((player.Party, player.Slots - alloc[player.Party]));
            int placed = 0; var rem = new List<(string, double)>();
            foreach (var (pid, slots) in rows)
            {
                double exact = otherTotal == 0 ? 0 : remaining * (double)slots / otherTotal;
                int floor = Math.Min(slots, (int)Math.Floor(exact));
                // A player with a leftover row adds to its reserved take rather than replacing it.
                alloc[pid] = (alloc.TryGetValue(pid, out var e) ? e : 0) + floor; placed += floor; rem.Add((pid, exact - floor));
            }
            // Largest remainder tops up one slot per party, ties broken by ordinal party id; the
            // floor cap on slots keeps these parties within bounds only before this step.
            foreach (var r in rem.OrderByDescending(x => x.Item2).ThenBy(x => x.Item1, StringComparer.Ordinal)) { if (placed >= remaining) break; alloc[r.Item1]++; placed++; }
            return alloc;
        }

        /// <summary>One side's auto-selected initial deployed set for a given allowance: combatant ids in Priority order,
        /// greedily while slots fit and each party stays within its share (if partyShares null, just by priority).</summary>
        public static List<int> AutoSelectInitial(BattleManifest m, BattleSide side, int allowance, Dictionary<string, int> partyShares)
        {
            var ids = new List<int>(); var usedPerParty = new Dictionary<string, int>(StringComparer.Ordinal); int used = 0;
            foreach (var c in m.OnSide(side).OrderBy(c => c.Priority))
            {
                // A combatant that does not fit is skipped, not a stop, so smaller later units can
                // fill the gap.
                if (used + c.Slots > allowance) continue;
                usedPerParty.TryGetValue(c.PartyId, out var pu);
                // Parties missing from partyShares are limited only by the side allowance.
                if (partyShares != null && partyShares.TryGetValue(c.PartyId, out var share) && pu + c.Slots > share) continue;
                ids.Add(c.Id); usedPerParty[c.PartyId] = pu + c.Slots; used += c.Slots;
            }
            return ids;
        }
    }
}
