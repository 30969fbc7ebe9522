/*
 * Runs village raids from order to loot: validation messages, starting, per-tick progress,
 * cancellation and completion. Each check returns an empty string on success or a readable reason,
 * and these are layered. Party checks and target checks are combined into the order check used by
 * the AI and by player commands, and into a stricter start check and continuation check.
 * UpdateRaids drives the lifecycle each tick. It cancels marching or raiding parties that fail
 * their checks and starts raids or village battles on arrival. It also advances ActiveRaid
 * progress until CompleteRaid pays out loot and clears the raid and the order.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// Village raids by warbands: checks, progress and loot.
    internal sealed class RaidsSystem
    {
        private readonly TabsBannerlord.Core.Campaign.Campaign C;
        internal RaidsSystem(Campaign host) { C = host; }
        private World.NavGrid Nav => C.Nav;
        private CampaignState State => C.State;

        public int RaidDefenders(Settlement settlement)
        {
            if (settlement == null) return 0;
            // Counting in long and clamping back to int keeps a huge militia plus garrison from
            // overflowing. Negative militia counts as zero.
            long defenders = (long)Math.Max(0, settlement.Militia) + (long)(settlement.Garrison?.TotalHealthy ?? 0);
            if (settlement.Garrison != null)
                defenders += settlement.Garrison.Heroes.Distinct().Count(id => State.Heroes.Get(id)?.CanFight ?? false);
            return (int)Math.Min(int.MaxValue, defenders);
        }

        public int RaidDurationMinutes(Party party, Settlement settlement)
        {
            // Base time is 360 minutes plus 15 per defender, capped at a full day (1440). With 31
            // defenders that is 825.
            long baseMinutes = Math.Min(1440L, 360L + 15L * RaidDefenders(settlement));
            // The raid-speed perk is clamped to 0–0.6, so a raid is never more than 60% shorter. A
            // perk of 0.2 turns 825 into 660, and the result is at least 1.
            double speedUp = Math.Max(0.0, Math.Min(0.6, C.PartyPerk(party, PerkEffect.RaidSpeed, null)));
            return (int)Math.Max(1.0, Math.Round(baseMinutes * (1.0 - speedUp)));
        }

        /// <summary>
        /// A village counts as raided only while an active, encounter-free party with a matching
        /// raid state and raid order stands on it.
        /// </summary>
        public bool IsVillageBeingRaided(Settlement settlement) =>
            settlement != null && State.Parties.Any(p => p.State == PartyState.Active &&
                p.ActiveRaid?.SettlementId == settlement.Id && p.Order.Kind == OrderKind.Raid &&
                p.Order.TargetId == settlement.Id && string.IsNullOrEmpty(p.EncounterId) &&
                Vec2.Distance(p.Position, settlement.Position) <= 0.01);

        /// <summary>
        /// With mustBeOnMap false, a party inside a settlement passes, so an order can be given
        /// from a town. Starting or continuing a raid requires the party to be active on the map.
        /// </summary>
        internal string RaidPartyReason(Party party, bool mustBeOnMap)
        {
            // Rejects a stale party object that is no longer the instance registered under its id.
            if (party == null || State.Parties.Get(party.Id) != party)
                return "This party is unavailable.";
            if (party.Kind != PartyKind.Player && party.Kind != PartyKind.Lord)
                return "Only a warband can raid.";
            if (party.State != PartyState.Active && (mustBeOnMap || party.State != PartyState.InSettlement))
                return "The warband has to be free and on the map.";
            if (!string.IsNullOrEmpty(party.EncounterId))
                return "Deal with the encounter first.";
            Clan clan = State.Clans.Get(party.ClanId);
            if (clan == null || clan.IsEliminated || clan.IsBandit)
                return "The warband has no active clan.";
            Hero leader = State.Heroes.Get(party.LeaderHeroId);
            if (leader == null || !leader.CanFight || leader.ClanId != party.ClanId || !Campaign.IsPresentPartyHero(party, leader))
                return "The warband needs a fit, free leader with it.";
            if (party.Id == State.PlayerPartyId)
            {
                // The player must also be free of other commitments, and must personally lead the
                // warband.
                CommandResult idle = C.RequireFree();
                if (!idle.Ok) return idle.Message;
                if (party.ClanId != State.PlayerClanId || leader.Id != State.PlayerHeroId)
                    return "You have to lead the warband yourself.";
            }
            if (C.PartyCombatants(party) < 5)
                return "You need at least 5 fit fighters to raid.";
            return "";
        }

        /// <summary>
        /// The target checks are war with a living owner, no recovery damage, an initialised market
        /// and cargo, more fit fighters than defenders, and no other party already raiding it.
        /// </summary>
        internal string RaidTargetReason(Party party, Settlement settlement)
        {
            if (settlement == null || State.Settlements.Get(settlement.Id) != settlement) return "Unknown village.";
            if (settlement.Type != SettlementType.Village) return "Only villages can be raided.";
            Clan owner = State.Clans.Get(settlement.OwnerClanId);
            if (owner == null || owner.IsEliminated || !State.AreHostile(State.Clans.Get(party.ClanId), owner))
                return "You have to be at war with the owner.";
            if ((settlement.VillageRecovery?.Damage ?? 0) > 0)
                return "Still recovering from the last raid.";
            if (settlement.Market == null || !settlement.Market.Initialized || settlement.Market.Stock == null || party.Cargo == null)
                return "The village's supplies are unavailable.";
            int defenders = RaidDefenders(settlement);
            if (C.PartyCombatants(party) <= defenders)
                return "Bring more fit fighters than the village's " + defenders + " defenders.";
            if (State.Parties.Any(p => p.Id != party.Id && p.ActiveRaid?.SettlementId == settlement.Id))
                return "Someone's already raiding it.";
            return "";
        }

        /// <summary>
        /// The party check runs first, then the target check, then pathfinding, so the cheapest
        /// failures are reported before the nav query.
        /// </summary>
        public string RaidOrderReason(Party party, Settlement settlement)
        {
            string r = RaidPartyReason(party, false);
            if (r.Length > 0) return r;
            r = RaidTargetReason(party, settlement);
            if (r.Length > 0) return r;
            if (!Nav.Reaches(party.Position, settlement.Position, 0.01)) return "You can't get there.";
            return "";
        }

        public string RaidReason(string settlementId)
        {
            string b = C.CargoCommandReason(); if (b.Length > 0) return b;
            Party pp = State.PlayerParty;
            // A repeat command on the same village gets a specific message, depending on whether
            // the raid is underway or the party is still marching.
            if (pp.Order.Kind == OrderKind.Raid && pp.Order.TargetId == settlementId) return pp.ActiveRaid != null ? "Already raiding it." : "Already on the way to raid it.";
            return RaidOrderReason(pp, State.Settlements.Get(settlementId));
        }

        public CommandResult RaidVillage(string settlementId)
        {
            string r = RaidReason(settlementId);
            if (r.Length > 0) return CommandResult.Fail(r);
            Settlement target = State.Settlements.Require(settlementId);
            var player = State.PlayerParty;
            if (!C.SetMoveOrder(player, OrderKind.Raid, target.Position, target.Id, "raid"))
                return CommandResult.Fail("You can't get there.");
            // Clears any wait, then updates and resumes time so the march actually proceeds.
            State.Player.WaitUntilMinute = 0;
            C.UpdatePlayerTimeStates();
            C.ResumeIfPaused();
            State.Touch();
            return CommandResult.Success("Marching to raid " + target.Name + ".");
        }

        /// <summary>
        /// Stricter than the order check: on the map, not already raiding, the raid order targets
        /// this village, and the party has arrived within 0.01 with no path left.
        /// </summary>
        public string RaidStartReason(Party party, Settlement settlement)
        {
            string r = RaidPartyReason(party, true);
            if (r.Length > 0) return r;
            if (party.ActiveRaid != null) return "This warband is already raiding.";
            r = RaidTargetReason(party, settlement);
            if (r.Length > 0) return r;
            if (party.Order.Kind != OrderKind.Raid || party.Order.TargetId != settlement.Id)
                return "Order the raid first.";
            if (party.Order.HasPath || Vec2.Distance(party.Position, settlement.Position) > 0.01)
                return "Get to the village first.";
            return "";
        }

        public CommandResult TryStartRaid(Party party, Settlement settlement)
        {
            string reason = RaidStartReason(party, settlement);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            return StartRaiding(party, settlement, true);
        }

        /// <summary>
        /// Starts a raid already checked. recordPlayerRaid is false after a village battle, which
        /// recorded the player's raid when the fight began.
        /// </summary>
        internal CommandResult StartRaiding(Party party, Settlement settlement, bool recordPlayerRaid)
        {
            // The owner clan is captured now so that RaidContinuationReason can notice the village
            // changing hands. Progress is measured from the current minute.
            party.ActiveRaid = new RaidState
            {
                SettlementId = settlement.Id,
                OwnerClanId = settlement.OwnerClanId,
                StartedAtMinute = State.Clock.Minute,
                LastProgressMinute = State.Clock.Minute,
                RequiredMinutes = RaidDurationMinutes(party, settlement)
            };
            if (party.Id == State.PlayerPartyId)
            {
                if (recordPlayerRaid)
                {
                    C.RecordPlayerVillageRaid(settlement);
                    NotableState notable = C.SettlementNotable(settlement.Id);
                    // The village's notable loses 10 relation, only when this call records the
                    // player's raid.
                    if (notable != null) C.AdjustNotableRelation(notable.Id, -10, "raiding their village");
                }
                State.Player.Activity = PlayerActivity.Raiding;
            }
            State.AddLog(LogCategory.Battle, party.Name + " began raiding " + settlement.Name + ".",
                new[] { party.Id, settlement.Id });
            State.Touch();
            return CommandResult.Success("Raiding " + settlement.Name + ".");
        }

        public void CancelRaid(Party party, string reason, bool notify = true)
        {
            // Does nothing unless the party has an active raid or at least a raid order. The &&
            // binds tighter than ||.
            if (party == null || party.ActiveRaid == null && party.Order.Kind != OrderKind.Raid) return;
            RaidState raid = party.ActiveRaid; string id = raid?.SettlementId ?? party.Order.TargetId; party.ActiveRaid = null;
            // Only a raid order is cleared; any other order the party holds is kept.
            if (party.Order.Kind == OrderKind.Raid) { party.Order = new MovementOrder(); }
            Settlement s = State.Settlements.Get(id);
            string line = party.Name + (raid == null ? " abandoned the raid on " : " stopped raiding ") +
                (s?.Name ?? "the village") + ": " + reason + ".";
            State.AddLog(LogCategory.Battle, line, new[] { party.Id, id });
            if (party.Id == State.PlayerPartyId) { C.UpdatePlayerTimeStates(); if (notify) C.Raise(CampaignEventKind.Warning, line, false, new[] { id }); }
            // Pulls the party's next think forward to now at the latest, so its AI picks a new
            // task promptly.
            party.NextThinkMinute = Math.Min(party.NextThinkMinute, State.Clock.Minute); State.Touch();
        }

        /// <summary>
        /// Expects party.ActiveRaid to be set. The owner comparison runs before the target check,
        /// so a change of owner is reported as such rather than as a war check failing.
        /// </summary>
        internal string RaidContinuationReason(Party party, Settlement settlement)
        {
            string r = RaidPartyReason(party, true); if (r.Length > 0) return r;
            if (settlement == null || settlement.OwnerClanId != party.ActiveRaid.OwnerClanId)
                return "the village changed hands";
            r = RaidTargetReason(party, settlement); if (r.Length > 0) return r;
            if (party.Order.Kind != OrderKind.Raid || party.Order.TargetId != settlement.Id || party.Order.HasPath || Vec2.Distance(party.Position, settlement.Position) > 0.01)
                return "the warband left the village";
            return "";
        }

        public void UpdateRaids(bool advanceProgress = true)
        {
            // Parties still marching are handled first. Those that fail the checks are cancelled;
            // those that have arrived start raiding, or fight the village first if it turns out.
            // A raider in a fight is left alone until it ends. Both loops work on a copied list
            // because the loop body changes party state.
            foreach (Party marching in State.Parties.Where(p => p.ActiveRaid == null && p.Order.Kind == OrderKind.Raid && string.IsNullOrEmpty(p.EncounterId)).ToList())
            {
                string reason = RaidPartyReason(marching, true);
                Settlement target = State.Settlements.Get(marching.Order.TargetId);
                if (reason.Length == 0) reason = RaidTargetReason(marching, target);
                if (reason.Length > 0)
                    CancelRaid(marching, reason, true);
                else if (advanceProgress && !marching.Order.HasPath && Vec2.Distance(marching.Position, target.Position) <= 0.01)
                {
                    // While the village's defence is still on the field, the raider waits.
                    if (C.VillageBattlesSystem.LiveBattle(target.Id) != null) continue;
                    // A village that turns out for battle is fought first; otherwise the raid
                    // starts through the full start checks.
                    if (C.VillageBattlesSystem.VillageTurnsOut(target)) C.VillageBattlesSystem.BeginVillageBattle(marching, target);
                    else TryStartRaid(marching, target);
                }
            }

            foreach (Party raider in State.Parties.Where(p => p.ActiveRaid != null).ToList())
            {
                RaidState raid = raider.ActiveRaid;
                Settlement village = State.Settlements.Get(raid.SettlementId);
                string reason = RaidContinuationReason(raider, village);
                if (reason.Length > 0)
                {
                    CancelRaid(raider, reason, true);
                    continue;
                }
                // With advanceProgress false, the pass only validates and cancels, and no time is
                // credited.
                if (!advanceProgress) continue;
                long elapsed = State.Clock.Minute - raid.LastProgressMinute;
                if (elapsed <= 0) continue;
                // Credit is capped at the minutes still required. For example, with 660 required,
                // 600 done and 120 elapsed, only 60 is added.
                raid.ProgressMinutes += (int)Math.Min(elapsed, (long)Math.Max(0, raid.RequiredMinutes - raid.ProgressMinutes));
                raid.LastProgressMinute = State.Clock.Minute;
                State.Touch();
                if (raid.ProgressMinutes >= raid.RequiredMinutes)
                    CompleteRaid(raider, village);
            }
        }

        internal void CompleteRaid(Party party, Settlement settlement)
        {
            if (party?.Id == State.PlayerPartyId)
            {
                C.CompanionsReactToRaid(settlement);
                C.TrainRoguery(40.0);
            }
            Clan clan = State.Clans.Get(party.ClanId);
            // Gold is 100 scaled by the loot perk, then limited by the village's gold and by the
            // clan's headroom below long.MaxValue. A perk of 0.25 gives 125, and a village with 80
            // gold yields 80.
            long gold = Math.Min((long)Math.Round(100.0 * (1.0 + Math.Max(0.0, C.PartyPerk(party, PerkEffect.RaidLoot, null)))),
                Math.Min(Math.Max(0L, settlement.Market.Gold), long.MaxValue - clan.Gold));
            double foodAvailable = Math.Min(20.0, C.SettlementFood(settlement));
            // The result is at most 20 food. A value above what the village has is lowered to it;
            // any value that is infinite, NaN or negative becomes zero.
            double food = Math.Min(foodAvailable, party.Food + foodAvailable - party.Food);
            if (double.IsInfinity(food) || double.IsNaN(food) || food < 0.0) food = 0.0;
            string goodId = C.PrimaryVillageGood(settlement);
            TradeGoodDef good = TradeGoods.All.First(g => g.Id == goodId);
            int carried = C.CargoCount(party, goodId);
            // Goods are at most 5 units, limited by free cargo weight divided by the unit weight
            // (floored), by market stock and by int headroom over what is carried. Free weight 23
            // with unit weight 5 gives 4.
            int goods = Math.Min(
                (int)Math.Min(5.0, Math.Max(0.0, Math.Floor((C.CargoCapacity(party) - C.CargoWeight(party)) / good.Weight))),
                Math.Min(C.MarketStock(settlement, goodId), int.MaxValue - carried));

            if (gold > 0)
            {
                settlement.Market.Gold -= gold;
                State.Transact(clan, gold, LedgerAccount.Loot, "Village raid at " + settlement.Name, false);
            }
            // The food actually taken from the settlement is what gets added to the party.
            if (food > 0.0) party.Food += C.TakeSettlementFood(settlement, food);
            // Stock is read again right before removal, so the amount subtracted never exceeds
            // what the market holds at that moment.
            goods = Math.Min(goods, C.MarketStock(settlement, goodId));
            if (goods > 0)
            {
                settlement.Market.Stock[goodId] -= goods;
                party.Cargo[goodId] = carried + goods;
            }
            // Whatever food the village still has after looting is burned, that is, set to zero.
            double burned = C.SettlementFood(settlement);
            if (burned > 0.0) C.SetSettlementFood(settlement, 0.0);
            C.ApplyVillageRaidDamage(settlement, party.Id == State.PlayerPartyId);
            if (party.Id == State.PlayerPartyId)
                C.AddCrime(C.CrimeFactionOf(settlement), 18.0, "raiding " + settlement.Name, new[] { settlement.Id });
            if (party.Id == State.PlayerPartyId)
                C.RecordQuestRaid(settlement);

            // Clearing the raid and the order and thinking now lets the AI or the player move on
            // immediately.
            party.ActiveRaid = null;
            party.Order = new MovementOrder();
            party.NextThinkMinute = State.Clock.Minute;
            string line = party.Name + " raided " + settlement.Name + ": " + gold + " denars, " + food.ToString("0.#") + " food, " +
                goods + " " + good.Name + (burned >= 1.0 ? "; " + Math.Floor(burned).ToString("0") + " food burned" : "") + ".";
            State.AddLog(LogCategory.Battle, line, new[] { party.Id, settlement.Id });
            if (party.Id == State.PlayerPartyId)
            {
                State.Player.WaitUntilMinute = 0;
                C.UpdatePlayerTimeStates();
                C.Raise(CampaignEventKind.Info, line, true, new[] { settlement.Id });
            }
            State.Touch();
        }
    }
}
