/*
 * Builds the siege-related choices for an AI lord's party and appends them, with scores, to the
 * caller's option list; each option's Apply closure carries out the action later. A party already
 * besieging gets exactly one choice, either to lift the siege or to continue it. Otherwise it may
 * get one relief option for each qualifying enemy camp around its own faction's settlements. It
 * may also get at most one option to start a new siege.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class SiegeAiSystem
    {
        private readonly Campaign C;

        internal SiegeAiSystem(Campaign host)
        {
            C = host;
        }

        private CampaignState State => C.State;

        internal void LordSiegeOptions(
            Party party,
            Clan clan,
            double strength,
            List<(Party, double, double)> hostiles,
            List<Campaign.AiOption> options)
        {
            // Player clans and parties that have a military party get no options here.
            if (clan == null || clan.IsPlayerClan || C.MilitaryPartyFor(party) != null)
            {
                return;
            }

            SiegeState camp = State.Sieges.FirstOrDefault(s => s.BesiegerPartyId == party.Id && s.Stage != SiegeStage.Ended);
            if (camp != null)
            {
                Settlement assigned = State.Settlements.Get(camp.SettlementId);
                if (assigned == null)
                {
                    return;
                }
                // Lifting uses a lower bar (0.80×) than starting a siege (1.35×). With a defender
                // strength of 100, a party needs 135 to begin but withdraws only below 80.
                if (party.Food <= 0 || strength < C.SiegeDefenderStrength(assigned) * 0.80)
                {
                    options.Add(new Campaign.AiOption
                    {
                        Task = "Lift siege",
                        Score = 3.0,
                        Detail = "insufficient supplies or strength",
                        Apply = () => C.EndSiege(camp, "The besiegers withdrew to recover.")
                    });
                    return;
                }
                // Continuing always plans works first. The assault starts only when the camp is
                // Ready, the works are done and SiegeCampReason returns an empty string.
                options.Add(new Campaign.AiOption
                {
                    Task = "Besiege " + assigned.Name,
                    Score = 2.4,
                    Detail = (camp.Stage == SiegeStage.Ready ? "building siege engines and bombarding defenses" : "preparing camp; exposed to relief"),
                    Apply = () =>
                    {
                        C.PlanAiSiegeWorks(camp);
                        if (camp.Stage == SiegeStage.Ready && C.AiSiegeWorksReady(camp) && C.SiegeCampReason(camp, true).Length == 0)
                        {
                            C.BeginSiegeAssault(camp);
                        }
                    }
                });
                // Returning here keeps a besieging party from also getting relief or new-siege
                // options.
                return;
            }

            // Only Preparing and Ready camps count. Every visible, hostile and interceptable
            // besieger of a same-faction settlement adds an option, provided this party has at
            // least 90% of its strength.
            foreach (SiegeState other in State.Sieges.Where(s => s.Stage == SiegeStage.Preparing || s.Stage == SiegeStage.Ready))
            {
                Party target = State.Parties.Get(other.BesiegerPartyId);
                Settlement besieged = State.Settlements.Get(other.SettlementId);
                if (target == null || besieged == null
                    || State.FactionOf(clan) != State.FactionOf(State.Clans.Get(besieged.OwnerClanId))
                    || !C.IsInterceptable(target) || !C.CanSee(party, target) || !State.AreHostile(party, target)
                    || strength < C.PartyStrength(target) * 0.90)
                {
                    continue;
                }
                options.Add(new Campaign.AiOption
                {
                    Task = "Relieve " + besieged.Name,
                    Score = 2.8,
                    Detail = "visible enemy siege camp",
                    Apply = () => C.SetMoveOrder(party, OrderKind.Engage, target.Position, target.Id, "relieve siege")
                });
            }

            // A new siege needs no raid in progress, at least 15 combatants and five days of food.
            // It also needs no hostile above 80% of this party's strength and no active siege
            // already run by this clan.
            if (party.Order.Kind == OrderKind.Raid || party.ActiveRaid != null || C.PartyCombatants(party) < 15
                || party.Food < C.DailyFoodNeed(party) * 5 || hostiles.Any(h => h.Item2 > strength * 0.8)
                || State.Sieges.Any(s => s.Stage != SiegeStage.Ended && State.Parties.Get(s.BesiegerPartyId)?.ClanId == clan.Id))
            {
                return;
            }

            // Candidates are sorted nearest first, with Id breaking ties so the pick is
            // deterministic.
            foreach (Settlement target in State.Settlements
                .Where(s => (s.Type == SettlementType.Town || s.Type == SettlementType.Castle)
                    && Vec2.Distance(s.Position, party.Position) <= C.StrategicRange(18))
                .OrderBy(s => Vec2.Distance(s.Position, party.Position)).ThenBy(s => s.Id))
            {
                if (strength < C.SiegeDefenderStrength(target) * 1.35 || C.SiegeOrderReason(party, target).Length > 0)
                {
                    continue;
                }
                options.Add(new Campaign.AiOption
                {
                    Task = "Besiege " + target.Name,
                    Score = Vec2.Distance(party.Position, target.Position) <= 0.01 ? 0.7 : 0.6,
                    Detail = "nearby hostile fort; supplies and military advantage",
                    Apply = () => C.OrderSiege(party, target)
                });
                // Only the first qualifying settlement becomes an option. It scores 0.7 when the
                // party is already on the spot and 0.6 otherwise.
                break;
            }
        }
    }
}
