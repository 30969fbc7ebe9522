/*
 * Builds the list of fighters for an encounter by walking each attacking, then defending, party
 * and adding one combatant per hero who can fight and one per healthy troop, numbered in sequence.
 * Each side's priorities are then set in Balanced mode. A positive budget is split between the
 * sides by SlotAllocator.Allocate, using the campaign's minimum side share. ApplyPriority can be
 * called again later with another mode to reorder a single side, and it rewrites that side's
 * Priority values from zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Battle
{
    /// <summary>
    /// Enumerates both sides' rosters into a BattleManifest — healthy troops plus able-bodied heroes, both
    /// sides — assigns the default priority order and, for a positive budget, each side's slot allowance.
    /// </summary>
    public static class ManifestBuilder
    {
        /// <summary>
        /// Any role not listed, including Infantry, maps to "infantry"; Balanced ordering groups
        /// troops by these strings.
        /// </summary>
        public static string GroupFor(TroopRole r)
        {
            switch (r)
            {
                case TroopRole.Ranged: return "ranged";
                case TroopRole.Cavalry: return "cavalry";
                case TroopRole.Support: return "support";
                case TroopRole.Monster: return "monsters";
                case TroopRole.Siege: return "siege";
                default: return "infantry";
            }
        }

        public static BattleManifest Build(Campaign.Campaign campaign, Encounter enc, int budget)
        {
            var st = campaign.State;
            var m = new BattleManifest { EncounterId = enc.Id, Budget = budget };
            // Ids start at 1 and rise across both sides in walk order: attacker parties first, and
            // within each party heroes before troop stacks; RosterOrder priority depends on this
            // numbering.
            int next = 1;
            foreach (var side in new[] { BattleSide.Attacker, BattleSide.Defender })
                foreach (var pid in enc.PartiesOn(side))
                {
                    var p = st.Parties.Require(pid);
                    // In a hideout raid only the player's party is trimmed to the chosen squad;
                    // every other party fields all its eligible members.
                    bool restrictToSquad = enc.Kind == EncounterKind.HideoutRaid && pid == st.PlayerPartyId;
                    foreach (var h in p.Troops.Heroes)
                    {
                        // Skips heroes whose record is missing or who cannot fight.
                        var hero = st.Heroes.Get(h); if (hero == null || !hero.CanFight) continue;
                        if (restrictToSquad && !enc.SquadHeroes.Contains(h)) continue;
                        // Heroes get a tier of at least 3 (3 if the unit definition is missing), a
                        // copied loadout, and no mount in a siege.
                        var u = campaign.UnitDef(hero.UnitId);
                        m.Combatants.Add(new Combatant
                        {
                            Id = next++, Side = side, PartyId = pid, UnitId = hero.UnitId, HeroId = h, Loadout = Campaign.Campaign.CopyHeroLoadout(hero.Loadout), EquipmentStats = hero.Loadout == null ? null : campaign.HeroEquipmentStats(hero), Mount = enc.Kind == EncounterKind.Siege ? null : campaign.MountForBattle(hero), Role = u == null ? TroopRole.Infantry : u.Role, Tier = Math.Max(u == null ? 3 : u.Tier, 3), Slots = u == null ? 1 : u.Slots, Workload = u == null ? 1.0 : u.Workload, Group = GroupFor(u == null ? TroopRole.Infantry : u.Role)
                        });
                    }
                    foreach (var s in p.Troops.Stacks)
                    {
                        var u = campaign.UnitDef(s.UnitId);
                        // Only the healthy count of a stack takes part.
                        int n = s.Healthy;
                        // The squad caps the stack at the count chosen for that unit; a unit
                        // absent from SquadTroops contributes 0 soldiers.
                        if (restrictToSquad) { int want; n = Math.Min(n, enc.SquadTroops.TryGetValue(s.UnitId, out want) ? want : 0); }
                        // Adds one combatant per soldier; a missing unit definition defaults to
                        // tier-1 infantry with one slot and workload 1.0.
                        for (int i = 0; i < n; i++)
                            m.Combatants.Add(new Combatant
                            {
                                Id = next++, Side = side, PartyId = pid, UnitId = s.UnitId, Role = u == null ? TroopRole.Infantry : u.Role, Tier = u == null ? 1 : u.Tier, Slots = u == null ? 1 : u.Slots, Workload = u == null ? 1.0 : u.Workload, Group = GroupFor(u == null ? TroopRole.Infantry : u.Role)
                            });
                    }
                }

            // Default priority per side; apply; then split (if budget > 0).
            ApplyPriority(m, BattleSide.Attacker, ReservePriority.Balanced);
            ApplyPriority(m, BattleSide.Defender, ReservePriority.Balanced);
            // With a budget of 0 or less, neither allowance is assigned here.
            if (budget > 0)
            {
                // Side totals come from SlotsOf, so only combatants in a counted deployment state
                // add to each side's weight.
                var (a, d) = SlotAllocator.Allocate(budget, SlotsOf(m, BattleSide.Attacker), SlotsOf(m, BattleSide.Defender), campaign.Rules.MinSideShare);
                m.AttackerAllowance = a; m.DefenderAllowance = d;
            }
            return m;
        }

        /// <summary>
        /// Sums slots only for combatants in the Reserve, Scheduled or Active state; others on the
        /// side add nothing.
        /// </summary>
        public static int SlotsOf(BattleManifest m, BattleSide side) => m.OnSide(side).Where(c => c.State == DeploymentState.Reserve || c.State == DeploymentState.Scheduled || c.State == DeploymentState.Active).Sum(c => c.Slots);

        /// <summary>Recompute Priority for a side per the chosen mode. Stable ordering.</summary>
        public static void ApplyPriority(BattleManifest m, BattleSide side, ReservePriority mode)
        {
            // Materialised so that any of the orderings below can enumerate it.
            var cs = m.OnSide(side).ToList();
            IEnumerable<Combatant> ordered;
            switch (mode)
            {
                // Heroes sort first because true orders above false; tier ties fall back to Id,
                // which keeps the result reproducible.
                case ReservePriority.StrongestFirst: ordered = cs.OrderByDescending(c => c.IsHero).ThenByDescending(c => c.Tier).ThenBy(c => c.Id); break;
                case ReservePriority.TrainingFirst: ordered = cs.OrderByDescending(c => c.IsHero).ThenBy(c => c.Tier).ThenBy(c => c.Id); break;
                case ReservePriority.RosterOrder: ordered = cs.OrderBy(c => c.Id); break;
                default: // Balanced: heroes first (fixed order), then interleave each troop line by highest tier descending.
                {
                    // Example: infantry of tiers 3, 1 and 1 plus a tier-2 ranged troop give
                    // heroes, then inf3, ranged2, inf1, inf1, because groups sort ordinally and
                    // each pass takes one soldier from every nonempty line.
                    var heroes = cs.Where(c => c.IsHero).OrderBy(c => c.Id).ToList();
                    var lines = cs.Where(c => !c.IsHero).GroupBy(c => c.Group, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal)
                                  .Select(g => new Queue<Combatant>(g.OrderByDescending(c => c.Tier).ThenBy(c => c.Id))).ToList();
                    var outp = new List<Combatant>(heroes);
                    bool any = true;
                    // Each pass dequeues one head per line, and the loop ends after a pass finds
                    // every queue empty.
                    while (any) { any = false; foreach (var q in lines) { if (q.Count > 0) { outp.Add(q.Dequeue()); any = true; } } }
                    ordered = outp; break;
                }
            }
            // Priorities are zero-based within this side only, and a lower value comes first.
            int p = 0; foreach (var c in ordered) c.Priority = p++;
        }
    }
}
