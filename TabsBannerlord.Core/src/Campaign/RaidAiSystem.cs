/*
 * Builds the raid-related choices a lord's AI weighs: defending a village of its own faction from
 * visible raiders, and raiding nearby villages. The caller passes the party's strength and a list
 * of nearby hostiles with their strengths and distances, and this code appends scored options to
 * the shared list. Defence is offered only when no hostile outmatches the lord badly enough to
 * make it flee, and it always outscores raiding. Raid options depend on food reserves, on targets
 * not claimed by other raiders, and on the same order checks the player's raids use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign
{
    /// Lord decisions to defend raided villages of their faction and to raid hostile villages.
    internal sealed class RaidAiSystem
    {
        private readonly TabsBannerlord.Core.Campaign.Campaign C;
        internal RaidAiSystem(Campaign host) { C = host; }

        private CampaignRules Rules => C.Rules;
        private CampaignState State => C.State;

        internal void LordRaidOptions(Party party, Clan clan, double myStrength,
            List<(Party party, double strength, double distance)> hostiles, List<Campaign.AiOption> options)
        {
            if (clan == null || clan.IsEliminated || clan.IsBandit) return;

            // Defense first: only when no hostile nearby is strong enough to make the lord flee.
            if (!hostiles.Any(h => myStrength / Math.Max(0.01, h.strength) < Rules.FleeStrengthRatio))
            {
                // Sorting by distance, then by id with ordinal comparison, keeps the option order
                // deterministic when two raiders are equally far away.
                foreach (var hostile in hostiles.OrderBy(h => h.distance).ThenBy(h => h.party.Id, StringComparer.Ordinal))
                {
                    var raid = hostile.party;
                    var village = State.Settlements.Get(raid.ActiveRaid?.SettlementId ?? "");
                    // The village must actually be under raid right now, not merely targeted by a
                    // party that is still marching.
                    if (village == null || village.Type != SettlementType.Village || !C.IsVillageBeingRaided(village)) continue;
                    var owner = State.Clans.Get(village.OwnerClanId);
                    if (owner == null || State.FactionOf(owner) != State.FactionOf(clan)) continue;
                    double ratio = myStrength / Math.Max(0.01, hostile.strength);
                    // The lord engages only if it is strong enough, and not while that raider is
                    // still inside its disengage window.
                    if (ratio < Rules.EngageStrengthRatio || raid.DisengagedUntilMinute > State.Clock.Minute) continue;
                    options.Add(new Campaign.AiOption
                    {
                        Task = "Defend " + village.Name,
                        Score = 3.0 + Math.Min(3.0, ratio) / 2.0,
                        Detail = "visible raiders " + raid.Name + " at " + village.Name,
                        Apply = () =>
                        {
                            // The engage order is reissued only when it differs from the current
                            // one, so the existing path is not reset on every think.
                            if (party.Order.Kind != OrderKind.Engage || party.Order.TargetId != raid.Id)
                                C.SetMoveOrder(party, OrderKind.Engage, raid.Position, raid.Id, "defend village");
                        }
                    });
                }
            }

            // Offense only with food for a day and a half.
            if (party.Food < C.DailyFoodNeed(party) * 1.5)
                return;

            // Hostility is not checked here; RaidOrderReason below rejects villages of owners the
            // clan is not at war with.
            var raidTargets = State.Settlements
                .Where(s => s.Type == SettlementType.Village &&
                            Vec2.Distance(party.Position, s.Position) <= C.StrategicRange(20))
                .OrderBy(s => Vec2.Distance(party.Position, s.Position))
                .ThenBy(s => s.Id, StringComparer.Ordinal)
                .ToList();
            // Counts the raid options added so far. It caps them and also breaks ties in the
            // score.
            int option = 0;
            // Villages another warband is already marching on are left to it.
            var claimed = new HashSet<string>(State.Parties
                .Where(p => p.Id != party.Id && p.Order.Kind == OrderKind.Raid &&
                            p.State != PartyState.Destroyed && p.State != PartyState.Disbanded)
                .Select(p => p.Order.TargetId ?? ""), StringComparer.Ordinal);
            foreach (var target in raidTargets)
            {
                if (claimed.Contains(target.Id)) continue;
                string reason = C.RaidOrderReason(party, target);
                // A non-empty reason means the order would be refused: wrong owner, recovering
                // village, too few fighters, unreachable, and so on.
                if (reason.Length > 0) continue;
                bool current = party.Order.Kind == OrderKind.Raid && party.Order.TargetId == target.Id;
                options.Add(new Campaign.AiOption
                {
                    Task = "Raid " + target.Name,
                    Score = current ? 0.8 : 0.65 - Vec2.Distance(party.Position, target.Position) / 2000.0 - option * 1e-6,
                    Detail = "hostile village " + target.Name + "; " + C.RaidDurationMinutes(party, target) + " minutes exposed",
                    Apply = () =>
                    {
                        if (party.Order.Kind != OrderKind.Raid || party.Order.TargetId != target.Id)
                            if (!C.SetMoveOrder(party, OrderKind.Raid, target.Position, target.Id, "ai raid")) return;
                        // If the order is already in place and the party stands on the village
                        // with no path left, the raid starts at once instead of waiting for
                        // UpdateRaids.
                        if (party.ActiveRaid == null && !party.Order.HasPath &&
                            Vec2.Distance(party.Position, target.Position) <= 0.01)
                            C.TryStartRaid(party, target);
                    }
                });
                // At most four raid options are offered per think.
                if (++option >= 4) return;
            }
        }
    }
}
