/*
 * Runs the campaign AI for lord parties that answer the player's kingdom call. KingdomArmyOptions
 * builds scored choices: wait for release, flee or fight, buy food, recover a hurt captain, or
 * meet the player's party. Each choice's Apply hands movement to KingdomArmyGoOrWait or to the
 * host's order setters. Reaching the target settlement runs KingdomArmySettlementArrival, which
 * buys food with money from the member's clan, capped by KingdomArmyFoodBudget, and then holds the
 * party for an hour. All state is read through the host Campaign.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class KingdomArmyAiSystem
    {
        private readonly Campaign C;

        internal KingdomArmyAiSystem(Campaign host)
        {
            C = host;
        }

        private TabsBannerlord.Core.World.NavGrid Nav
        {
            get { return C.Nav; }
        }

        private TabsBannerlord.Core.Content.CampaignRules Rules
        {
            get { return C.Rules; }
        }

        private CampaignState State
        {
            get { return C.State; }
        }

        /// <summary>
        /// True for a party listed as a kingdom-called member of the clan army that can no longer
        /// act as one. That is the case when it fails the host's kingdom-army test, or when the
        /// player is not available to lead.
        /// </summary>
        internal bool KingdomArmyAwaitingRelease(Party party)
        {
            return party != null && C.ClanArmyContains(party.Id) &&
                   State.ClanArmy.Members.Any(member => member.KingdomCall && member.PartyId == party.Id) &&
                   (!C.IsKingdomArmyParty(party) || !C.ClanArmyPlayerAvailable());
        }

        internal void KingdomArmyOptions(Party party, Clan clan, double strength,
                                         List<(Party enemy, double strength, double distance)> hostiles,
                                         List<Campaign.AiOption> options)
        {
            Party player = State.PlayerParty;
            // When the party is no longer a valid kingdom-army party, or the player is absent,
            // captive or has an inactive hero, the only option is to clear its order and stand by.
            // Returning here skips every rendezvous option below.
            if (!C.IsKingdomArmyParty(party) || player == null || State.Player.Activity == PlayerActivity.Captive || State.PlayerHero?.State != HeroState.Active)
            {
                options.Add(new Campaign.AiOption
                {
                    Task = "Await army release",
                    Score = 1,
                    Detail = "army battle cleanup pending",
                    Apply = () => C.ClearOrder(party)
                });
                return;
            }
            // Adds flee-or-fight choices first, so that danger is scored next to the army duties.
            C.AddFleeOrFight(party, strength, hostiles, options, false);
            // Stops at fight-or-flight when any single hostile makes the party too weak. Example:
            // strength 100 against a hostile of 300 gives a ratio of 0.33; if FleeStrengthRatio is
            // higher, no rally options are added. The 0.01 floor keeps a zero-strength hostile
            // from dividing by zero.
            if (hostiles.Any(h => strength / Math.Max(0.01, h.strength) < Rules.FleeStrengthRatio))
            {
                return;
            }
            // Sorting by distance and then by ordinal Id makes the nearest settlement win, and
            // gives the same result on ties in every run.
            List<Settlement> rallyPoints = C.MilitaryFriendlySettlements(party)
                .OrderBy(s => Vec2.Distance(party.Position, s.Position))
                .ThenBy(s => s.Id, StringComparer.Ordinal)
                .ToList();
            bool merged = C.IsMergedIntoArmy(party);
            // A party merged into the army restocks below half a day of food; a separate one
            // restocks below a day and a half. The clan must hold more than 50 gold, which matches
            // the reserve kept by KingdomArmyFoodBudget.
            if (C.FoodSupply(party) < C.DailyFoodNeed(party) * (merged ? 0.5 : 1.5) && clan != null && clan.Gold > 50)
            {
                // Picks the nearest rally point that both has food and leaves the clan something
                // to spend there.
                Settlement market = rallyPoints.FirstOrDefault(s =>
                    C.SettlementFood(s) > 0 && KingdomArmyFoodBudget(clan, s) > 0);
                if (market != null)
                {
                    options.Add(new Campaign.AiOption
                    {
                        Task = "Supply army party",
                        Score = 3,
                        Detail = market.Name + "; paid by " + clan.Name,
                        Apply = () => KingdomArmyGoOrWait(party, market)
                    });
                }
            }
            Hero leader = State.Heroes.Get(party.LeaderHeroId);
            // A missing or unfit captain sends an unmerged party to the nearest friendly town or
            // castle. If there is none, refuge is null and KingdomArmyGoOrWait clears the order
            // instead. Returning keeps it from also being told to follow the commander.
            if (leader?.CanFight != true && !merged)
            {
                Settlement refuge = rallyPoints.FirstOrDefault(s =>
                    s.Type == TabsBannerlord.Core.Content.SettlementType.Town || s.Type == TabsBannerlord.Core.Content.SettlementType.Castle);
                options.Add(new Campaign.AiOption
                {
                    Task = "Recover army captain",
                    Score = 2,
                    Detail = refuge?.Name ?? "No friendly refuge",
                    Apply = () => KingdomArmyGoOrWait(party, refuge)
                });
                return;
            }
            if (player.State == PartyState.InSettlement)
            {
                Settlement place = State.Settlements.Get(player.CurrentSettlementId);
                // The rendezvous needs a real path: the party must be allowed in, and it must be
                // in the same navigation component as the settlement. Otherwise the party waits in
                // place, because its destination is null.
                bool accessible = place != null && C.CanEnter(party, place) &&
                                  Nav.SameComponent(party.Position, place.Position);
                options.Add(new Campaign.AiOption
                {
                    Task = accessible ? "Join army at " + place.Name : "Wait for army",
                    Score = 1,
                    Detail = accessible ? "physical rendezvous" : "commander's destination is inaccessible",
                    Apply = () => KingdomArmyGoOrWait(party, accessible ? place : null)
                });
            }
            else
            {
                options.Add(new Campaign.AiOption
                {
                    Task = "Follow army commander",
                    Score = 1,
                    Detail = "known position of the army commander",
                    Apply = () =>
                    {
                        // The order is only reissued when it is not already following the player,
                        // so a follow order that is in progress is not reset on every evaluation.
                        if (party.Order.Kind != OrderKind.Follow || party.Order.TargetId != player.Id)
                            C.SetMoveOrder(party, OrderKind.Follow, player.Position, player.Id, "kingdom army rendezvous");
                    }
                });
            }
        }

        /// <summary>
        /// A null destination means there is nowhere to go, so the party just stops. If it is
        /// already inside the destination, it trades on arrival and then clears its order.
        /// Otherwise it gets a move order, unless it already has that same order.
        /// </summary>
        internal void KingdomArmyGoOrWait(Party party, Settlement destination)
        {
            if (destination == null)
            {
                C.ClearOrder(party);
                return;
            }
            if (party.State == PartyState.InSettlement && party.CurrentSettlementId == destination.Id)
            {
                KingdomArmySettlementArrival(party, destination);
                C.ClearOrder(party);
            }
            else if (party.Order.Kind != OrderKind.GoToSettlement || party.Order.TargetId != destination.Id)
            {
                C.SetMoveOrder(party, OrderKind.GoToSettlement, destination.Position, destination.Id,
                    "kingdom army rendezvous");
            }
        }

        internal long KingdomArmyFoodBudget(Clan clan, Settlement settlement)
        {
            // Keeps 50 gold in the clan and caps the spend so that adding it to the market's gold
            // cannot overflow a long. Example: a clan with 300 gold and a market with 1000 gives a
            // budget of 250. An uninitialized or negative market gives 0.
            return clan != null && clan.Gold > 50 && settlement?.Market != null &&
                settlement.Market.Initialized && settlement.Market.Gold >= 0
                ? Math.Min(clan.Gold - 50, long.MaxValue - settlement.Market.Gold)
                : 0;
        }

        internal void KingdomArmySettlementArrival(Party party, Settlement settlement)
        {
            // Trading needs an eligible party, not held for a battle, standing inside this very
            // settlement (within 0.01 of its position) and allowed to enter. Any failure returns
            // before the one-hour wait below is set.
            if (!C.IsKingdomArmyParty(party) || C.ClanArmyPartyReserved(party.Id) ||
                party.State != PartyState.InSettlement || party.CurrentSettlementId != settlement?.Id ||
                Vec2.Distance(party.Position, settlement.Position) > 0.01 || !C.CanEnter(party, settlement))
            {
                return;
            }
            Clan clan = State.Clans.Get(party.ClanId);
            long budget = KingdomArmyFoodBudget(clan, settlement);
            // The target is four days of food minus what the party already carries.
            double need = C.DailyFoodNeed(party) * 4 - party.Food;
            double price = Math.Max(1, C.FoodPrice(settlement));
            double stock = C.SettlementFood(settlement);
            // Every input must be finite and positive, and the price must fit in a decimal, so
            // that the decimal conversions below cannot throw.
            if (budget > 0 && Campaign.MilitaryFinite(party.Food) && party.Food >= 0 && stock > 0 &&
                Campaign.MilitaryFinite(need) && need > 0 && Campaign.MilitaryFinite(price) && price <= (double)decimal.MaxValue)
            {
                // The food the budget buys, floored to six decimals. Example: budget 250 at price
                // 3 gives 83.333333.
                double affordable = (double)(decimal.Floor(budget / (decimal)price * 1000000) / 1000000);
                double amount = Math.Min(need, Math.Min(stock, affordable));
                if (amount > 1e-9)
                {
                    // The cost is rounded up to whole coins. Example: 83.333333 × 3 = 249.999999
                    // becomes 250, which still fits the budget of 250.
                    decimal cost = decimal.Ceiling((decimal)amount * (decimal)price);
                    // These values are the amount as it survives floating-point addition to the
                    // party's food and to the stock. The purchase only goes ahead if they agree
                    // within 1e-9 and stay positive and no larger than what was bought.
                    double actualFood = party.Food + amount - party.Food;
                    double actualStock = stock - (stock - actualFood);
                    if (cost > 0 && cost <= budget && actualFood > 0 && actualFood <= amount + 1e-9 &&
                        actualStock > 0 && Math.Abs(actualStock - actualFood) <= 1e-9)
                    {
                        long coin = (long)cost;
                        // The clan pays, the market receives the same coins, and the party gains
                        // whatever TakeSettlementFood actually hands over.
                        State.Transact(clan, -coin, LedgerAccount.Food,
                            "Army supplies for " + party.Name + " at " + settlement.Name, false);
                        settlement.Market.Gold += coin;
                        party.Food += C.TakeSettlementFood(settlement, actualFood);
                        State.Touch();
                    }
                }
            }
            // A party that passed the checks above pauses for 60 minutes, whether or not it bought
            // anything.
            party.WaitUntilMinute = State.Clock.Minute + 60;
        }
    }
}
