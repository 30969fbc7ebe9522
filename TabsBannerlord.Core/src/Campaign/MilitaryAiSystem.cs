/*
 * Decides and carries out behaviour for clan military parties that have a MilitaryPartyState
 * record, all through the host Campaign. MilitaryOptions builds scored AI options for one party
 * from its directive, nearby hostiles, food stock and captain health. Most option Apply delegates
 * go through MilitaryGoOrWait, which either issues a GoToSettlement order or, once the party is
 * inside, calls MilitarySettlementArrival to resupply and recruit. DailyMilitaryParties repeats
 * resupply and recruitment each day for active parties already in a settlement. The code changes
 * party orders, clan gold, market gold and settlement food in place.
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
    internal sealed class MilitaryAiSystem
    {
        /// <summary>
        /// Nav, Rules and State below are read through this host on every access, so they always
        /// reflect the campaign's current objects.
        /// </summary>
        private readonly Campaign C;

        internal MilitaryAiSystem(Campaign host)
        {
            C = host;
        }

        private NavGrid Nav => C.Nav;
        private CampaignRules Rules => C.Rules;
        private CampaignState State => C.State;

        /// <summary>
        /// Lazy filter, re-run on each enumeration. It drops hideouts and settlements whose owner
        /// clan is missing or eliminated, because `?.IsEliminated == false` is false for a null
        /// clan. It also requires that the party may enter and that the settlement is passable and
        /// in the party's nav component, so a path exists.
        /// </summary>
        internal IEnumerable<Settlement> MilitaryFriendlySettlements(Party party)
        {
            return State.Settlements.Where(s =>
                s.Type != SettlementType.Hideout &&
                State.Clans.Get(s.OwnerClanId)?.IsEliminated == false &&
                C.CanEnter(party, s) &&
                Nav.IsPassable(s.Position) &&
                Nav.SameComponent(party.Position, s.Position));
        }

        /// <summary>
        /// Keeps the home settlement if it is still a friendly town or castle. Otherwise it picks
        /// the nearest such holding, with ties broken by ordinal id so the choice is deterministic.
        /// Returns null when none qualifies.
        /// </summary>
        public Settlement MilitaryRecallSettlement(Party party, MilitaryPartyState record)
        {
            if (party == null || record == null) return null;
            List<Settlement> friendly = MilitaryFriendlySettlements(party)
                .Where(s => s.Type == SettlementType.Town || s.Type == SettlementType.Castle)
                .ToList();
            return friendly.FirstOrDefault(s => s.Id == record.HomeSettlementId) ??
                friendly.OrderBy(s => Vec2.Distance(party.Position, s.Position))
                    .ThenBy(s => s.Id, StringComparer.Ordinal)
                    .FirstOrDefault();
        }

        /// <summary>
        /// Appends options and never removes any. It adds nothing when the record or clan is
        /// missing, or when the captain is inactive or not present in the party.
        /// </summary>
        internal void MilitaryOptions(Party party, Clan clan, double strength,
            List<(Party party, double dist, double strength)> hostiles,
            List<Campaign.AiOption> options)
        {
            MilitaryPartyState record = C.MilitaryPartyFor(party);
            if (record == null || clan == null) return;
            Hero captain = State.Heroes.Get(record.LeaderHeroId);
            if (captain == null || captain.State != HeroState.Active || !Campaign.IsPresentPartyHero(party, captain)) return;
            Party player = State.PlayerParty;
            // The player counts as available only if their party exists and is neither destroyed
            // nor disbanded, the player is not captive, and the player hero is active.
            bool playerReturned = player != null &&
                player.State != PartyState.Destroyed &&
                player.State != PartyState.Disbanded &&
                State.Player.Activity != PlayerActivity.Captive &&
                State.PlayerHero?.State == HeroState.Active;
            // A Follow party that has lost its player stays put with a single option while it is
            // still inside a clan army. Otherwise it is switched to Recall for good, and the rest
            // of this call already runs as Recall.
            if (record.Directive == MilitaryPartyDirective.Follow && !playerReturned)
            {
                if (C.ClanArmyContains(party.Id))
                {
                    options.Add(new Campaign.AiOption
                    {
                        Task = "Await commander", Score = 1,
                        Detail = "army battle cleanup pending",
                        Apply = () => C.ClearOrder(party)
                    });
                    return;
                }
                record.Directive = MilitaryPartyDirective.Recall;
                C.ClearOrder(party);
                State.AddLog(LogCategory.Travel, party.Name + " is returning to a friendly holding because your warband is unavailable.", party.Id);
                State.Touch();
            }

            // Strength ratio per hostile, with the divisor floored at 0.01 so a zero-strength
            // hostile cannot divide by zero. Example: own 50 against 100 gives 0.5, which counts
            // as outmatched if that is below FleeStrengthRatio. Fighting is offered only to an
            // unthreatened Patrol party with a fit captain and at least two combatants.
            bool outmatched = hostiles.Any(h => strength / Math.Max(0.01, h.strength) < Rules.FleeStrengthRatio);
            C.AddFleeOrFight(party, strength, hostiles, options,
                !outmatched && record.Directive == MilitaryPartyDirective.Patrol &&
                captain.CanFight && C.PartyCombatants(party) >= 2);
            if (outmatched) return;

            double daily = C.DailyFoodNeed(party);
            // The food threshold is 0.5 days when merged into an army and 1.5 days otherwise.
            // Example: need 10 and food 12 triggers supply at threshold 15 but not in an army,
            // where the threshold is 5. Score 3 ranks above every other option added here.
            if (C.FoodSupply(party) < daily * (C.IsMergedIntoArmy(party) ? 0.5 : 1.5) &&
                C.MilitaryAvailableTreasury(record, clan) > 0L &&
                C.MilitaryFoodBudgetRemaining(record) > 0L)
            {
                Settlement market = MilitaryFriendlySettlements(party)
                    .Where(s => C.SettlementFood(s) > 0 && C.MilitaryFoodPurchaseBudget(record, clan, s) > 0L)
                    .OrderBy(s => Vec2.Distance(party.Position, s.Position))
                    .ThenBy(s => s.Id, StringComparer.Ordinal)
                    .FirstOrDefault();
                if (market != null)
                {
                    options.Add(new Campaign.AiOption
                    {
                        Task = "Supply at " + market.Name, Score = 3,
                        Detail = "buy existing food from clan funds",
                        Apply = () => MilitaryGoOrWait(party, market, "military supply")
                    });
                }
            }

            // An unfit captain overrides the directive: the party only heads for the recall
            // settlement. With a null refuge, MilitaryGoOrWait just clears the order.
            if (!captain.CanFight)
            {
                Settlement refuge = MilitaryRecallSettlement(party, record);
                options.Add(new Campaign.AiOption
                {
                    Task = "Recover captain", Score = 2,
                    Detail = refuge?.Name ?? "No friendly refuge",
                    Apply = () => MilitaryGoOrWait(party, refuge, "captain recovery")
                });
                return;
            }
            // Recall gives a fixed destination, and Follow gives the player's current settlement.
            // At most one of the two is non-null.
            Settlement destination = record.Directive == MilitaryPartyDirective.Recall
                ? MilitaryRecallSettlement(party, record) : null;
            Settlement playerLocation = record.Directive == MilitaryPartyDirective.Follow && player?.State == PartyState.InSettlement
                ? State.Settlements.Get(player.CurrentSettlementId) : null;
            Settlement waitingAt = destination ?? playerLocation;
            // The party is already inside the target. Apply still goes through MilitaryGoOrWait so
            // that arrival resupply and recruitment run and the order is cleared.
            if (waitingAt != null && party.State == PartyState.InSettlement &&
                party.CurrentSettlementId == waitingAt.Id && C.CanEnter(party, waitingAt))
            {
                options.Add(new Campaign.AiOption
                {
                    Task = record.Directive == MilitaryPartyDirective.Recall
                        ? "Await reunion" : "Wait with your warband",
                    Score = 1, Detail = waitingAt.Name,
                    Apply = () => MilitaryGoOrWait(party, waitingAt, "await reunion")
                });
            }
            else if (record.Directive == MilitaryPartyDirective.Recall)
            {
                Settlement home = destination;
                options.Add(new Campaign.AiOption
                {
                    Task = "Return military party", Score = 1,
                    Detail = home?.Name ?? "No friendly holding",
                    Apply = () => MilitaryGoOrWait(party, home, "military recall")
                });
            }
            else if (record.Directive == MilitaryPartyDirective.Follow)
            {
                // Reaching Follow here means the player-availability check passed, so player is
                // non-null.
                if (player.State == PartyState.InSettlement)
                {
                    Settlement location = State.Settlements.Get(player.CurrentSettlementId);
                    if (location != null && C.CanEnter(party, location) &&
                        Nav.SameComponent(party.Position, location.Position))
                    {
                        options.Add(new Campaign.AiOption
                        {
                            Task = "Join your warband", Score = 1, Detail = location.Name,
                            Apply = () => MilitaryGoOrWait(party, location, "follow warband")
                        });
                    }
                    else options.Add(new Campaign.AiOption
                    {
                        Task = "Wait for your warband", Score = 1,
                        Detail = "the destination is inaccessible",
                        Apply = () => C.ClearOrder(party)
                    });
                }
                else options.Add(new Campaign.AiOption
                {
                    Task = "Follow your warband", Score = 1,
                    Detail = "known position of your own party",
                    Apply = () =>
                    {
                        // Re-issues the follow order only when it is not already following the
                        // player, so the existing path is not reset on every think.
                        if (party.Order.Kind != OrderKind.Follow || party.Order.TargetId != player.Id)
                            C.SetMoveOrder(party, OrderKind.Follow, player.Position, player.Id, "military follow");
                    }
                });
            }
            else
            {
            // Reached for Patrol and any other directive. An empty reason string means recruitment
            // is allowed, and a settlement qualifies when the candidate result is non-negative.
            // Score 1.1 puts recruiting just above patrolling.
            if (C.MilitaryRecruitmentBaseReason(record, party).Length == 0)
            {
                Settlement market = MilitaryFriendlySettlements(party)
                    .Where(s => C.MilitaryRecruitCandidate(record, party, s) >= 0)
                    .OrderBy(s => Vec2.Distance(party.Position, s.Position))
                    .ThenBy(s => s.Id, StringComparer.Ordinal)
                    .FirstOrDefault();
                if (market != null)
                {
                    options.Add(new Campaign.AiOption
                    {
                        Task = "Recruit at " + market.Name,
                        Score = 1.1,
                        Detail = "replenish from available recruits within clan budgets",
                        Apply = () => MilitaryGoOrWait(party, market, "military recruitment")
                    });
                }
            }
            Settlement anchor = MilitaryRecallSettlement(party, record);
            options.Add(new Campaign.AiOption
            {
                Task = "Patrol holding", Score = 0.7,
                Detail = anchor?.Name ?? "No friendly holding",
                Apply = () =>
                {
                    // A null anchor leaves the party idle with no order.
                    if (anchor == null) { C.ClearOrder(party); return; }
                    // Re-plans only when there is no patrol path or its goal has drifted beyond
                    // 1.5 × PatrolRadius from the anchor. Example: with a radius of 10, a goal 16
                    // away triggers a new patrol and 14 keeps the current one.
                    if (party.Order.Kind != OrderKind.Patrol || !party.Order.HasPath ||
                        Vec2.Distance(party.Order.PathGoal, anchor.Position) > Rules.PatrolRadius * 1.5)
                    {
                        C.PatrolNear(party, anchor.Position);
                    }
                }
            });
            }
        }

        /// <summary>
        /// A null destination clears the order. Being inside the destination runs arrival handling
        /// and then clears the order. Otherwise it sets a move order unless one to the same
        /// settlement already exists, which keeps the current path.
        /// </summary>
        internal void MilitaryGoOrWait(Party party, Settlement destination, string reason)
        {
            if (destination == null)
            {
                C.ClearOrder(party);
                return;
            }
            if (party.State == PartyState.InSettlement && party.CurrentSettlementId == destination.Id)
            {
                MilitarySettlementArrival(party, destination);
                C.ClearOrder(party);
                return;
            }
            if (party.Order.Kind != OrderKind.GoToSettlement || party.Order.TargetId != destination.Id)
                C.SetMoveOrder(party, OrderKind.GoToSettlement, destination.Position, destination.Id, reason);
        }

        internal void MilitarySettlementArrival(Party party, Settlement settlement)
        {
            // Acts only for a military party that is inside this settlement, within 0.01 of its
            // position and allowed to enter. On success it holds the party for 60 clock minutes.
            if (C.MilitaryPartyFor(party) == null || party.State != PartyState.InSettlement ||
                party.CurrentSettlementId != settlement?.Id ||
                Vec2.Distance(party.Position, settlement.Position) > 0.01 || !C.CanEnter(party, settlement)) return;
            ResupplyMilitaryParty(party, settlement);
            C.RecruitMilitaryParty(party, settlement);
            party.WaitUntilMinute = State.Clock.Minute + 60L;
        }

        internal void ResupplyMilitaryParty(Party party, Settlement settlement)
        {
            Clan clan = State.Clans.Get(party.ClanId);
            MilitaryPartyState record = C.MilitaryPartyFor(party);
            // Any failed guard skips the purchase silently. These include a non-empty budget
            // reason, no clan gold, an uninitialised market or one with negative gold, no stock,
            // non-finite or negative party food, and not being physically at the settlement.
            if (C.MilitaryBudgetPartyReason(record, party).Length > 0 || clan == null || clan.Gold <= 0 ||
                settlement?.Market == null || !settlement.Market.Initialized ||
                !C.CanEnter(party, settlement) || C.SettlementFood(settlement) <= 0 ||
                settlement.Market.Gold < 0 ||
                !Campaign.MilitaryFinite(party.Food) || party.Food < 0 ||
                party.State != PartyState.InSettlement || party.CurrentSettlementId != settlement.Id ||
                Vec2.Distance(party.Position, settlement.Position) > 0.01) return;
            // Tops the party up to four days of food. Example: need 10 and food 12 gives 28.
            double amount = Math.Max(0, C.DailyFoodNeed(party) * 4 - party.Food);
            // Price is floored at 1 so the division below stays bounded.
            double price = Math.Max(1, C.FoodPrice(settlement));
            long budget = C.MilitaryFoodPurchaseBudget(record, clan, settlement);
            if (budget <= 0 || !Campaign.MilitaryFinite(price) ||
                !Campaign.MilitaryFinite(amount) || price > (double)decimal.MaxValue) return;
            // Units the budget affords, truncated to six decimals in decimal arithmetic. Example:
            // budget 100 at price 3 gives 33.333333.
            double spendable = (double)(decimal.Floor((decimal)budget / (decimal)price * 1000000m) / 1000000m);
            // Takes the smallest of need, stock and affordable amount. In the example that is
            // min(28, stock, 33.333333) = 28 when stock allows.
            double requested = Math.Min(amount, Math.Min(C.SettlementFood(settlement), spendable));
            if (requested <= 1e-9 || double.IsInfinity(requested) || double.IsNaN(requested)) return;
            // Cost is rounded up, so 28 × 3 gives 84. The purchase is abandoned if rounding pushes
            // the cost past the budget.
            decimal rawCost = decimal.Ceiling((decimal)requested * (decimal)price);
            if (rawCost <= 0 || rawCost > budget) return;
            long cost = (long)rawCost;
            double after = party.Food + requested;
            // actual is the gain that survives floating-point addition to party.Food. The purchase
            // stops if it is not positive or exceeds the request.
            double actual = after - party.Food;
            if (actual <= 0 || actual > requested + 1e-9) return;
            // Gold leaves the clan ledger and the same amount goes to the market.
            // BeginMilitarySpending runs before FoodSpentToday is increased, and the party
            // receives whatever food TakeSettlementFood returns for the requested amount.
            State.Transact(clan, -cost, LedgerAccount.Food, "Supplies for " + party.Name + " at " + settlement.Name);
            C.BeginMilitarySpending(record);
            record.FoodSpentToday += cost;
            settlement.Market.Gold += cost;
            party.Food += C.TakeSettlementFood(settlement, actual);
            State.Touch();
        }

        public void DailyMilitaryParties()
        {
            // Records are reconciled first, then walked in ordinal id order so the daily results
            // are deterministic.
            C.ReconcileMilitaryParties();
            foreach (MilitaryPartyState record in State.MilitaryParties
                .Where(x => x.IsActive).OrderBy(x => x.Id, StringComparer.Ordinal))
            {
                Party party = State.Parties.Get(record.PartyId);
                // Skips parties that are not in a settlement, are reserved, or are in an
                // encounter.
                if (party?.State != PartyState.InSettlement || C.MilitaryPartyReserved(record.PartyId) ||
                    !string.IsNullOrEmpty(party.EncounterId)) continue;
                Settlement settlement = State.Settlements.Get(party.CurrentSettlementId);
                if (settlement != null && C.CanEnter(party, settlement))
                {
                    ResupplyMilitaryParty(party, settlement);
                    C.RecruitMilitaryParty(party, settlement);
                }
                else
                {
                    // For a settlement the party cannot enter, both timers go to minute zero,
                    // which is already past, so the party rethinks at the next check instead of
                    // waiting there.
                    party.WaitUntilMinute = 0;
                    party.NextThinkMinute = 0;
                }
            }
        }
    }
}
