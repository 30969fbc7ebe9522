/*
 * Runs the player's caravans from launch to removal, and drives the trade planning that merchant
 * and clan caravans also use. Each command has a matching reason method that returns an empty
 * string when the action is allowed or a message when it is not, and the command runs that check
 * again before changing any state. A CaravanState record is linked to its Party by PartyId, and
 * its CargoCosts map holds what the current cargo cost to buy, so a later sale can work out
 * profit. The AI chooses recall, continue or plan-route options; planning buys cargo and sets a
 * move order, and arrival sells the cargo, restocks food and sets a wait. A daily pass reconciles
 * lost caravans, restocks food and trims old records; changes end with State.Touch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Has no state beyond the host reference, so any caravan data it changes lives in the shared
    /// campaign state.
    /// </summary>
    internal sealed class CaravansSystem
    {
        /// <summary>
        /// Set once from the constructor argument; Nav and State below read through it.
        /// </summary>
        private readonly Campaign C;
        internal CaravansSystem(Campaign host) { C = host; }
        private NavGrid Nav { get { return C.Nav; } }
        private CampaignState State { get { return C.State; } }

        // ---------- caravans ----------

        public void EnsureCaravanFields()
        {
            // Repairs state that has no caravan list or no per-caravan cost maps, so later code
            // can iterate and index them without null checks. Touch is called only when something
            // had to be created.
            bool changed = false;
            if (State.Caravans == null)
            {
                State.Caravans = new List<CaravanState>();
                changed = true;
            }
            foreach (CaravanState c in State.Caravans)
            {
                if (c.CargoCosts == null)
                {
                    // The ordinal comparer keeps key order stable across cultures, which keeps
                    // iteration over cost entries the same every time.
                    c.CargoCosts = new SortedDictionary<string, long>(StringComparer.Ordinal);
                    changed = true;
                }
            }
            if (changed) State.Touch();
        }

        /// <summary>
        /// Only an active record matches. A null party compares against a null PartyId instead of
        /// throwing.
        /// </summary>
        internal CaravanState CaravanFor(Party p) { return State.Caravans.FirstOrDefault(c => c.PartyId == (p == null ? null : p.Id) && c.IsActive); }
        internal string CaravanCommandReason() { return C.CargoCommandReason(); }
        /// <summary>
        /// Trade skill used in caravan price quotes. It is 0 for a non-caravan, a merchant caravan,
        /// or a leader who is missing, inactive or not present. Player-clan caravans add the clan
        /// perk, with a negative perk treated as 0, and the total is clamped to 0..300. For
        /// example, skill 120 with perk 14.6 gives 120 + 15 = 135.
        /// </summary>
        public int CaravanTradeSkill(Party p)
        {
            if (p == null || p.Kind != PartyKind.Caravan || C.IsMerchantCaravan(p)) return 0;
            Hero leader = State.Heroes.Get(p.LeaderHeroId ?? "");
            if (leader == null || leader.State != HeroState.Active || !Campaign.IsPresentPartyHero(p, leader)) return 0;
            double perk = p.ClanId == State.PlayerClanId ? C.ClanPerk(State.PlayerClan, PerkEffect.CaravanTrade) : 0;
            return Math.Max(0, Math.Min(300, leader.Skill("trade") + (int)Math.Round(Math.Max(0.0, perk))));
        }

        /// <summary>
        /// The player counts as meeting a town only inside an enterable town, within 0.01 of its
        /// position. Otherwise the result is null.
        /// </summary>
        internal Settlement CaravanMeetingTown()
        {
            Settlement s = C.CurrentSettlement();
            return s != null && s.Type == SettlementType.Town && C.CanEnter(State.PlayerParty, s) && Vec2.Distance(State.PlayerParty.Position, s.Position) <= 0.01 ? s : null;
        }

        /// <summary>
        /// The checks run in order and the first failure wins. The cargo-command reason comes
        /// first, then the town, then the limit of two active non-merchant caravans owned by the
        /// player clan, then the companion, escort, gold and market.
        /// </summary>
        public string LaunchCaravanReason(string companionId, string unitId)
        {
            string cargoReason = CaravanCommandReason();
            if (cargoReason.Length > 0) return cargoReason;
            Settlement town = CaravanMeetingTown();
            if (town == null) return "Caravans set out from friendly towns.";
            if (State.Caravans.Count(c => c.OwnerClanId == State.PlayerClanId && c.IsActive && !c.Merchant) >= 2) return "Two caravans is the limit.";
            Hero leader = State.Heroes.Get(companionId);
            if (!C.IsOwnedCompanion(leader) || !leader.CanFight || !Campaign.IsPresentPartyHero(State.PlayerParty, leader)) return "Pick a healthy companion who's with you.";
            if (State.Parties.Any(p => p.LeaderHeroId == leader.Id && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded)) return "This companion already leads a party.";
            // The escort must be five healthy troops of a single known unit type from the player's
            // own roster.
            if (C.UnitDef(unitId) == null || State.PlayerParty.Troops.Healthy(unitId) < 5) return "The escort is five healthy soldiers of one type.";
            if (State.PlayerClan.Gold < 1000) return "A caravan needs 1000 denars to start with.";
            if (town.Market == null || town.Market.Stock == null || !town.Market.Initialized) return "The market here is closed.";
            return "";
        }

        public CommandResult LaunchCaravan(string companionId, string unitId)
        {
            // The check runs again here, so the lookups below can use Require and Find without
            // null handling.
            string reason = LaunchCaravanReason(companionId, unitId); if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero leader = State.Heroes.Require(companionId); Settlement town = CaravanMeetingTown(); Party playerParty = State.PlayerParty;
            // The escort's XP is the stack's XP before removal minus whatever remains afterwards.
            // For example, 500 before and 300 after gives the escort 200. If the stack vanishes
            // entirely, it takes all the XP.
            int xp = playerParty.Troops.Find(unitId).Xp;
            playerParty.Troops.RemoveHealthy(unitId, 5);
            int escortXp = xp - (playerParty.Troops.Find(unitId) == null ? 0 : playerParty.Troops.Find(unitId).Xp);
            // The party starts inside the town with the 1000 denars deducted below, and it is due
            // to think at once.
            Party party = new Party { Id = State.Ids.Allocate("party"), Name = leader.Name + "'s Caravan", Kind = PartyKind.Caravan, ClanId = State.PlayerClanId, LeaderHeroId = leader.Id, HomeSettlementId = town.Id, State = PartyState.InSettlement, CurrentSettlementId = town.Id, Position = town.Position, Gold = 1000, CreatedAtMinute = State.Clock.Minute, NextThinkMinute = State.Clock.Minute };
            party.Troops.Add(unitId, 5, 0, escortXp);
            party.Troops.Heroes.Add(leader.Id);
            // Role assignments are cleared before the hero leaves the player party, so no role
            // points at a hero who is no longer there. The hero's settlement link is emptied
            // because the hero now travels with the caravan.
            C.ClearHeroRoleAssignments(leader.Id);
            playerParty.Troops.Heroes.Remove(leader.Id);
            leader.PartyId = party.Id; leader.SettlementId = "";
            C.HorseFollows(leader, playerParty, party);
            CaravanState caravan = new CaravanState { Id = State.Ids.Allocate("caravan"), PartyId = party.Id, OwnerClanId = party.ClanId, HomeSettlementId = town.Id, StartedMinute = State.Clock.Minute };
            State.Parties.Add(party); State.Caravans.Add(caravan);
            // The ledger debit mirrors the 1000 gold put into the party above.
            State.Transact(State.PlayerClan, -1000, LedgerAccount.Trade, "Funded " + party.Name);
            // Food is bought with the caravan's own starting gold, which reduces what it has left
            // for cargo.
            ResupplyCaravan(party, town);
            State.AddLog(LogCategory.Economy, party.Name + " formed at " + town.Name + ".", party.Id, town.Id);
            State.Touch();
            return CommandResult.Success(party.Name + " is ready to trade.");
        }

        /// <summary>
        /// A recall is allowed from anywhere. Fund, withdraw and disband also need the player and
        /// the caravan to be in the same friendly town. The amount is used only by fund and
        /// withdraw.
        /// </summary>
        public string CaravanActionReason(string id, string action, long amount = 0)
        {
            string cargoReason = CaravanCommandReason(); if (cargoReason.Length > 0) return cargoReason;
            CaravanState caravan = State.Caravans.FirstOrDefault(x => x.Id == id); Party party = State.Parties.Get(caravan == null ? "" : caravan.PartyId);
            // Merchant records, records from other clans and records whose party no longer matches
            // them all count as gone, so none of the commands can reach them.
            if (caravan == null || !caravan.IsActive || caravan.Merchant || caravan.OwnerClanId != State.PlayerClanId || party == null || party.ClanId != caravan.OwnerClanId || party.Kind != PartyKind.Caravan || party.State == PartyState.Destroyed || party.State == PartyState.Disbanded) return "That caravan is gone.";
            Hero leader = State.Heroes.Get(party.LeaderHeroId); if (leader == null || leader.State != HeroState.Active || !Campaign.IsPresentPartyHero(party, leader)) return "This caravan has lost its leader.";
            if (action == "recall") return caravan.RecallRequested ? "It's already heading back." : "";
            if (action != "fund" && action != "withdraw" && action != "disband") return "Unknown caravan action.";
            // Both parties must be inside the same town and within 0.01 of it, and the caravan
            // itself must be able to enter it.
            Settlement town = CaravanMeetingTown(); if (town == null || party.State != PartyState.InSettlement || party.CurrentSettlementId != town.Id || Vec2.Distance(party.Position, town.Position) > 0.01 || !C.CanEnter(party, town)) return "Meet the caravan at a friendly town first.";
            if (action == "fund" || action == "withdraw")
            {
                if (amount <= 0) return "Choose a positive amount.";
                // The overflow checks compare against long.MaxValue minus the amount, so the
                // additions in TransferCaravanFunds cannot wrap.
                if (action == "fund" && (State.PlayerClan.Gold < amount || party.Gold > long.MaxValue - amount)) return "Not enough money, or the caravan can't take it.";
                if (action == "withdraw" && (party.Gold < amount || State.PlayerClan.Gold > long.MaxValue - amount)) return "The caravan hasn't got it, or your treasury can't take it.";
            }
            else
            {
                Party player = State.PlayerParty;
                // Disbanding allows extra cargo space of 2 per guard who fits in the player party
                // and 10 per caravan hero. For example, capacity 100 with 3 joining guards and 1
                // hero gives 116. The small epsilon absorbs floating-point error.
                double capacity = C.CargoCapacity(player) + CaravanGuardsJoining(party) * 2 + party.Troops.Heroes.Count * 10;
                if (C.CargoWeight(player) + C.CargoWeight(party) > capacity + 1e-9) return "No room for the caravan's cargo."; 
                string equipmentReason = C.EquipmentReunionReason(party, player); if (equipmentReason.Length > 0) return equipmentReason;
                if (State.PlayerClan.Gold > long.MaxValue - party.Gold) return "Your treasury can't hold that much.";
                // Merged stacks add their XP together, so any sum above int.MaxValue blocks the
                // disband before anything moves.
                foreach (TroopStack stack in party.Troops.Stacks) { TroopStack receiving = player.Troops.Find(stack.UnitId); if (receiving == null) continue; long combinedXp = receiving.Xp + (long)stack.Xp; if (combinedXp > int.MaxValue) return "Your troops cannot hold more training experience."; }
                foreach (TroopStack stack in party.Prisoners.Stacks) { TroopStack receiving = player.Prisoners.Find(stack.UnitId); if (receiving == null) continue; long combinedXp = receiving.Xp + (long)stack.Xp; if (combinedXp > int.MaxValue) return "Your prisoner roster cannot hold more training experience."; }
            }
            return "";
        }

        public CommandResult RecallCaravan(string id)
        {
            string reason = CaravanActionReason(id, "recall"); if (reason.Length > 0) return CommandResult.Fail(reason);
            CaravanState caravan = State.Caravans.First(x => x.Id == id); Party p = State.Parties.Require(caravan.PartyId);
            // Setting both the think and wait minutes to now makes the AI reconsider at once and
            // pick the return option.
            caravan.RecallRequested = true; caravan.Status = "Returning"; p.NextThinkMinute = State.Clock.Minute; p.WaitUntilMinute = State.Clock.Minute;
            // An engagement or a flee is left running. Any other order is cleared so the recall
            // can replace it.
            if (p.State != PartyState.Engaged && p.Order.Kind != OrderKind.Flee) C.ClearOrder(p);
            State.AddLog(LogCategory.Economy, p.Name + " has been recalled to a friendly town.", p.Id); State.Touch();
            return CommandResult.Success("Caravan recalled.");
        }
        public CommandResult FundCaravan(string id, long amount) { return TransferCaravanFunds(id, amount, true); }
        public CommandResult WithdrawCaravan(string id, long amount) { return TransferCaravanFunds(id, amount, false); }
        /// <summary>
        /// The party and the clan treasury move by the same amount in opposite directions. The
        /// reason check has already ruled out overflow and missing funds.
        /// </summary>
        internal CommandResult TransferCaravanFunds(string id, long amount, bool funding)
        {
            string reason = CaravanActionReason(id, funding ? "fund" : "withdraw", amount); if (reason.Length > 0) return CommandResult.Fail(reason);
            CaravanState caravan = State.Caravans.First(c => c.Id == id); Party p = State.Parties.Require(caravan.PartyId);
            p.Gold += funding ? amount : -amount;
            State.Transact(State.PlayerClan, funding ? -amount : amount, LedgerAccount.Trade, (funding ? "Funded " : "Withdrew from ") + p.Name);
            State.Touch(); return CommandResult.Success("Transferred " + amount + " denars.");
        }
        public CommandResult DisbandCaravan(string id)
        {
            string reason = CaravanActionReason(id, "disband"); if (reason.Length > 0) return CommandResult.Fail(reason);
            CaravanState caravan = State.Caravans.First(x => x.Id == id); Party p = State.Parties.Require(caravan.PartyId); Party player = State.PlayerParty;
            // Only guards who fit in the player party's free room join. The rest are counted as
            // left so the log can report them.
            int joiningGuards = CaravanGuardsJoining(p), left = p.Troops.TotalTroops - joiningGuards, joining = joiningGuards;
            // The highest tiers are taken first, with ties broken by UnitId, so the best troops
            // fill the limited room and the choice is the same every time.
            foreach (TroopStack stack in p.Troops.Stacks.OrderByDescending(st => { UnitDef d = C.UnitDef(st.UnitId); return d == null ? 0 : d.Tier; }).ThenBy(st => st.UnitId, StringComparer.Ordinal).ToList())
            {
                // Healthy troops fill the quota before wounded ones.
                int healthy = Math.Min(stack.Healthy, joiningGuards), wounded = Math.Min(stack.Wounded, joiningGuards - healthy);
                joiningGuards -= healthy + wounded;
                if (healthy + wounded != 0)
                {
                    // XP moves in proportion to the troops taken. For example, 4 of 10 troops
                    // holding 1000 XP carry 400. The multiplication is done in long to avoid
                    // overflow.
                    int xp = stack.Total == 0 ? 0 : (int)((long)stack.Xp * (healthy + wounded) / stack.Total);
                    player.Troops.Add(stack.UnitId, healthy, wounded, xp);
                }
            }
            // Guards who did not fit are dropped here rather than kept with the party.
            p.Troops.Stacks.Clear();
            // Names are collected before the heroes move, for use in the log text.
            string names = string.Join(" and ", p.Troops.Heroes.Select(heroId => State.Heroes.Get(heroId)?.Name).Where(n => !string.IsNullOrEmpty(n)).ToArray());
            foreach (string heroId in p.Troops.Heroes.ToList()) C.JoinCompanionToPlayerParty(State.Heroes.Require(heroId));
            p.Troops.Heroes.Clear();
            // The joining guards are already in the player roster at this point, so 0 is passed as
            // the number of extra guards.
            int joiningPrisoners = CaravanPrisonersJoining(p, 0), leftPrisoners = p.Prisoners.TotalTroops - joiningPrisoners;
            foreach (TroopStack stack in p.Prisoners.Stacks.ToList())
            {
                int healthy = Math.Min(stack.Healthy, joiningPrisoners), wounded = Math.Min(stack.Wounded, joiningPrisoners - healthy);
                joiningPrisoners -= healthy + wounded;
                if (healthy + wounded != 0)
                {
                    int xp = stack.Total == 0 ? 0 : (int)((long)stack.Xp * (healthy + wounded) / stack.Total);
                    player.Prisoners.Add(stack.UnitId, healthy, wounded, xp);
                    // Prisoner recruitment progress is carried over in full, not in proportion to
                    // the prisoners taken.
                    player.Prisoners.Find(stack.UnitId).PrisonerRecruitment += stack.PrisonerRecruitment;
                }
            }
            p.Prisoners.Stacks.Clear();
            // Captive heroes move to the player party and record it as their captor.
            foreach (string heroId in p.Prisoners.Heroes)
            {
                player.Prisoners.Heroes.Add(heroId);
                State.Heroes.Require(heroId).CaptorPartyId = player.Id;
            }
            p.Prisoners.Heroes.Clear();
            // Cargo is merged good by good into the player's hold. Before this, the reason check
            // confirmed that the combined weight fits.
            foreach (TradeGoodDef good in TradeGoods.All) { int amount = C.CargoCount(p, good.Id); if (amount > 0) player.Cargo[good.Id] = C.CargoCount(player, good.Id) + amount; }
            p.Cargo.Clear();
            C.ReuniteEquipment(p, player);
            C.ReuniteHorses(p, player);
            // The cost basis is discarded because the goods now belong to the player.
            caravan.CargoCosts.Clear();
            player.Food += p.Food; p.Food = 0;
            // The remaining gold goes back through the ledger, and the party's gold is then
            // zeroed.
            State.Transact(State.PlayerClan, p.Gold, LedgerAccount.Trade, "Closed " + p.Name); p.Gold = 0;
            // The party is left disbanded and emptied of leader, roles, settlement and order, so
            // TrimCaravanHistory can later remove it.
            p.State = PartyState.Disbanded; p.LeaderHeroId = ""; p.RoleAssignments.Clear(); p.CurrentSettlementId = ""; C.ClearOrder(p);
            caravan.Status = "Disbanded";
            // The notes report guards left behind and prisoners freed. A single guard is written
            // as "1 guard".
            string notes = (left > 0 ? "; " + left + (left == 1 ? " guard" : " guards") + " didn't fit in your party and went home" : "") + (leftPrisoners > 0 ? "; " + leftPrisoners + " prisoners you had no room for were set free" : "");
            // For example: "X's Caravan disbanded. Ana rejoins you, bringing its cargo and money
            // and 3 guards; 2 guards didn't fit in your party and went home."
            string log = p.Name + " disbanded. " + (names.Length > 0 ? names + " rejoins you, bringing" : "You take back") + " its cargo and money" + (joining > 0 ? " and " + joining + (joining == 1 ? " guard" : " guards") : "") + notes + ".";
            State.AddLog(LogCategory.Economy, log, p.Id);
            TrimCaravanHistory();
            State.Touch(); return CommandResult.Success(log);
        }
        /// <summary>
        /// The result is the player party's free room, capped at the caravan's troop count and
        /// never negative. For example, limit 120, 110 present and 25 in the caravan gives 10.
        /// </summary>
        internal int CaravanGuardsJoining(Party caravan)
        {
            Party player = State.PlayerParty;
            return Math.Max(0, Math.Min(caravan.Troops.TotalTroops, C.PartySizeLimit(player) - player.Troops.TotalTroops));
        }
        /// <summary>
        /// Extra prisoner room is one for each multiple of four troops the new guards cross. For
        /// example, 38 troops plus 5 guards gives 43/4 - 38/4 = 10 - 9 = 1. The room is the limit
        /// plus that gain minus the prisoners already held.
        /// </summary>
        private int CaravanPrisonersJoining(Party caravan, int joiningGuards)
        {
            Party player = State.PlayerParty;
            int currentGuards = player.Troops.TotalTroops;
            int gained = (currentGuards + joiningGuards) / 4 - currentGuards / 4;
            int room = Math.Max(0, C.PrisonerLimit(player) + gained - player.Prisoners.TotalTroops);
            return Math.Max(0, Math.Min(caravan.Prisoners.TotalTroops, room));
        }
        /// <summary>
        /// Preview of what a disband would lose, as guards left behind and prisoners freed. The
        /// player roster has not changed yet, so the joining guards are passed to the prisoner
        /// calculation. The result is (0, 0) when the caravan or party cannot be found.
        /// </summary>
        public (int, int) CaravanDisbandLosses(string id)
        {
            CaravanState caravan = State.Caravans.FirstOrDefault(x => x.Id == id);
            Party p = State.Parties.Get(caravan == null ? "" : caravan.PartyId);
            if (p == null) return (0, 0);
            int joiningGuards = CaravanGuardsJoining(p);
            return (p.Troops.TotalTroops - joiningGuards, p.Prisoners.TotalTroops - CaravanPrisonersJoining(p, joiningGuards));
        }

        private void CaravanArrivedForRecall(Party p, CaravanState c, Settlement town)
        {
            // The "Recalled" status marks that the caravan has arrived. The message is raised only
            // the first time, and only when a town is known.
            bool firstArrival = c.Status != "Recalled"; c.Status = "Recalled";
            if (!firstArrival || town == null) return;
            Hero leader = State.Heroes.Get(p.LeaderHeroId ?? "");
            string text = p.Name + " is waiting for you at " + town.Name + ". Meet it there and disband it to take " + (leader == null ? "its captain" : leader.Name) + " and its guards back.";
            State.AddLog(LogCategory.Economy, text, town.Id); C.Raise(CampaignEventKind.Info, text, false, town.Id);
        }

        /// <summary>
        /// Candidate markets are towns, plus castles for non-merchant caravans. Each must have an
        /// initialized, stocked market, be enterable and sit in the same navigation component as
        /// the party. Ordering by Id makes later first-best scans deterministic.
        /// </summary>
        internal IEnumerable<Settlement> CaravanMarkets(Party p)
        {
            return State.Settlements.Where(s =>
                (s.Type == SettlementType.Town || (s.Type == SettlementType.Castle && !C.IsMerchantCaravan(p))) &&
                s.Market != null && s.Market.Stock != null && s.Market.Initialized && C.CanEnter(p, s) &&
                Nav.SameComponent(p.Position, s.Position)).OrderBy(s => s.Id, StringComparer.Ordinal);
        }

        internal Settlement CaravanRecallTown(Party p, CaravanState c)
        {
            // The home town wins when it is still a valid town market. Otherwise the nearest one
            // is chosen, with ties broken by Id. The result is null when no town qualifies.
            List<Settlement> markets = CaravanMarkets(p).Where(s => s.Type == SettlementType.Town).ToList();
            Settlement chosen = markets.FirstOrDefault(s => s.Id == c.HomeSettlementId);
            if (chosen == null) chosen = markets.OrderBy(s => Vec2.Distance(p.Position, s.Position)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
            return chosen;
        }

        internal void CaravanOptions(Party p, double strength, List<(Party, double, double)> hostiles, List<Campaign.AiOption> options)
        {
            // Flee or fight options are always added first. Exactly one caravan task follows them,
            // and a recall scores 0.9, above the 0.8 trade options.
            CaravanState c = CaravanFor(p); if (c == null) return;
            C.AddFleeOrFight(p, strength, hostiles, options, false);
            if (c.RecallRequested)
            {
                Settlement chosen = CaravanRecallTown(p, c);
                // The town is chosen now and captured by the delegate. Applying it waits when
                // there is no town, handles arrival when already inside, and otherwise issues a
                // move order only if it differs from the current one.
                options.Add(new Campaign.AiOption { Task = "Return caravan", Score = 0.9, Detail = chosen == null ? "No safe town" : chosen.Name, Apply = delegate
                {
                    if (chosen == null) { c.Status = "Waiting"; C.ClearOrder(p); return; }
                    if (p.State == PartyState.InSettlement && p.CurrentSettlementId == chosen.Id) { CaravanArrivedForRecall(p, c, chosen); C.ClearOrder(p); return; }
                    c.Status = "Returning";
                    if (p.Order.Kind != OrderKind.GoToSettlement || p.Order.TargetId != chosen.Id) C.SetMoveOrder(p, OrderKind.GoToSettlement, chosen.Position, chosen.Id, "caravan recall");
                } }); return;
            }
            Settlement current = State.Settlements.Get(p.Order.TargetId);
            // A valid trip already under way gets an option with no Apply, so choosing it leaves
            // the current order running.
            if (p.Order.Kind == OrderKind.GoToSettlement && current != null && C.CanEnter(p, current) && Nav.SameComponent(p.Position, current.Position)) { options.Add(new Campaign.AiOption { Task = "Trade at " + current.Name, Score = 0.8, Detail = "carrying goods" }); return; }
            options.Add(new Campaign.AiOption { Task = "Plan caravan route", Score = 0.8, Detail = "compare market prices", Apply = delegate { PlanCaravanDeparture(p, c); } });
        }

        /// <summary>
        /// Picks the next destination and, when the hold is empty, may buy one kind of cargo for
        /// it. Accounts are settled first, when a merchant is at its merchant town or a clan
        /// caravan is at home.
        /// </summary>
        internal void PlanCaravanDeparture(Party p, CaravanState c)
        {
            Settlement current = p.State == PartyState.InSettlement ? State.Settlements.Get(p.CurrentSettlementId) : null;
            bool merchant = C.IsMerchantCaravan(p); int tradeSkill = CaravanTradeSkill(p);
            if (merchant && current != null && current.Id == p.MerchantTownId && C.CanEnter(p, current)) C.SettleMerchantAccounts(p, current);
            if (c.ClanCaravan && current != null && current.Id == c.HomeSettlementId && C.CanEnter(p, current)) C.SettleClanCaravan(p, c, current);
            List<Settlement> markets = CaravanMarkets(p).Where(s => s.Id != (current == null ? null : current.Id)).ToList();
            // When the caravan should go home, the candidates shrink to the home market alone. If
            // home is not a valid market, the result is null and the normal candidates stay.
            Settlement returnHome = merchant && current != null && C.MerchantCaravanShouldGoHome(p) ? markets.FirstOrDefault(s => s.Id == p.MerchantTownId) : (c.ClanCaravan && current != null && C.ClanCaravanShouldGoHome(p) ? markets.FirstOrDefault(s => s.Id == c.HomeSettlementId) : null);
            if (returnHome != null) markets = new List<Settlement> { returnHome };
            Settlement destination = null; double bestScore = 0; string cargoGoodId = ""; int cargoAmount = 0; long cargoCost = 0;
            // Goods in the hold mean selling comes first. Each market scores its sale quote
            // divided by (10 + distance); for example, 600 at distance 20 gives 20. Only a score
            // above 0 can be chosen.
            if (TradeGoods.All.Any(good => C.CargoCount(p, good.Id) > 0))
            {
                foreach (Settlement s in markets)
                {
                    double score = CaravanSaleQuote(p, s) / (10 + Vec2.Distance(p.Position, s.Position));
                    if (score > bestScore) { bestScore = score; destination = s; }
                }
            }
            else if (current != null && C.CanEnter(p, current))
            {
                ResupplyCaravan(p, current);
                foreach (TradeGoodDef good in TradeGoods.All)
                {
                    // Space is the free weight divided by the good's weight, rounded down.
                    // Purchases are capped at 20 units for merchant caravans and 10 otherwise.
                    int stock = C.MarketStock(current, good.Id), space = (int)Math.Max(0, Math.Floor((C.CargoCapacity(p) - C.CargoWeight(p)) / good.Weight));
                    int max = Math.Min(C.IsMerchantCaravan(p) ? 20 : 10, Math.Min(stock, space)); if (max <= 0) continue;
                    long[] costs = new long[max + 1];
                    // The costs array is a running total, where costs[k] is the price of buying k
                    // units. Each unit is priced at the stock level just before it leaves the
                    // market.
                    for (int amount = 1; amount <= max; amount++) costs[amount] = costs[amount - 1] + C.CommodityPrice(current, good.Id, true, stock - amount + 1, tradeSkill);
                    foreach (Settlement s in markets)
                    {
                        int otherStock = C.MarketStock(s, good.Id); double meet = 10 + Vec2.Distance(current.Position, s.Position);
                        long total = 0;
                        // Each extra unit raises the buying market's stock, and the loop stops
                        // where that stock would pass 500.
                        for (int amount = 1; amount <= max && otherStock + amount <= 500; amount++)
                        {
                            long itemCost = costs[amount], salePrice = C.CommodityPrice(s, good.Id, false, otherStock + amount, tradeSkill);
                            // Buying stops at the first unit that would sell for no more than it
                            // cost.
                            if (salePrice <= costs[amount] - costs[amount - 1]) break;
                            total += salePrice;
                            // The caravan keeps 200 gold back. The buying market must be able to
                            // pay the total, and the selling market's gold must not overflow.
                            if (itemCost > Math.Max(0L, p.Gold - 200L) || total > s.Market.Gold || current.Market.Gold > long.MaxValue - itemCost) break;
                            // Value is profit per unit of distance. For example, buying 5 for 300
                            // and selling for 420 over distance 30 gives 120 / 40 = 3.
                            double value = (total - itemCost) / meet;
                            if (value > bestScore) { bestScore = value; destination = s; cargoGoodId = good.Id; cargoAmount = amount; cargoCost = itemCost; }
                        }
                    }
                }
            }
            // Fallbacks in order: the home market, then a merchant source town when the hold is
            // empty, then the nearest market only if the current place cannot be stayed in.
            if (destination == null && returnHome != null) destination = returnHome;
            if (destination == null && merchant && current != null && C.CanEnter(p, current) && !TradeGoods.All.Any(good => C.CargoCount(p, good.Id) > 0)) destination = C.MerchantSourceTown(p, current, markets);
            if (destination == null) destination = current != null && C.CanEnter(p, current) ? null : markets.OrderBy(s => Vec2.Distance(p.Position, s.Position)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
            // With nowhere to go, the caravan waits 720 minutes as a merchant or 360 otherwise.
            if (destination == null) { c.Status = "Waiting"; C.ClearOrder(p); p.WaitUntilMinute = State.Clock.Minute + (merchant ? 720 : 360); return; }
            // An unreachable destination also means waiting, but without a wait time, so it is
            // reconsidered at the next think.
            if (!Nav.FindPath(p.Position, destination.Position).Success) { c.Status = "Waiting"; C.ClearOrder(p); return; }
            // The purchase is committed only after the path is confirmed. This branch means the
            // hold was empty, so old costs are cleared and the purchase becomes the whole cost
            // basis.
            if (cargoAmount > 0)
            {
                c.CargoCosts.Clear(); current.Market.Stock[cargoGoodId] -= cargoAmount;
                C.PayMarket(p, current.Market, cargoCost);
                p.Gold -= cargoCost;
                p.Cargo[cargoGoodId] = C.CargoCount(p, cargoGoodId) + cargoAmount; c.CargoCosts[cargoGoodId] = cargoCost;
            }
            // Clearing the last arrival lets CaravanTradeArrival run at the destination even if
            // the caravan traded there before.
            c.Status = "Trading"; p.DestinationSettlementId = destination.Id; c.LastArrivalSettlementId = "";
            C.SetMoveOrder(p, OrderKind.GoToSettlement, destination.Position, destination.Id, "caravan trade"); State.Touch();
        }

        /// <summary>
        /// Simulates selling the whole cargo without changing anything. Stock rises with each unit
        /// up to 500, and income across all goods is capped by the market's gold.
        /// </summary>
        internal long CaravanSaleQuote(Party p, Settlement s)
        {
            long income = 0; int tradeSkill = CaravanTradeSkill(p);
            foreach (TradeGoodDef good in TradeGoods.All)
            {
                int stock = C.MarketStock(s, good.Id), amount = C.CargoCount(p, good.Id);
                for (int i = 0; i < amount && stock + i < 500; i++)
                {
                    long price = C.CommodityPrice(s, good.Id, false, stock + i + 1, tradeSkill);
                    if (price > s.Market.Gold - income) break;
                    income += price;
                }
            }
            return income;
        }

        public void CaravanTradeArrival(Party p, Settlement s)
        {
            // Arrival counts only for the live party object, inside the settlement, in range,
            // enterable and with a working market. Anything else is ignored.
            CaravanState c = CaravanFor(p); if (c == null || s == null || !ReferenceEquals(State.Parties.Get(p.Id), p) || p.Kind != PartyKind.Caravan || p.State != PartyState.InSettlement || p.CurrentSettlementId != s.Id || Vec2.Distance(p.Position, s.Position) > 0.01 || !C.CanEnter(p, s) || s.Market == null || s.Market.Stock == null || !s.Market.Initialized) return;
            // Only one sale runs per arrival; the planner clears this field when it sets the next
            // trip.
            if (c.LastArrivalSettlementId == s.Id) return;
            c.LastArrivalMinute = State.Clock.Minute; c.LastArrivalSettlementId = s.Id; decimal trade = 0;
            int tradeSkill = CaravanTradeSkill(p);
            foreach (TradeGoodDef good in TradeGoods.All)
            {
                int amount = C.CargoCount(p, good.Id), sold = 0, stock = C.MarketStock(s, good.Id); long income = 0;
                // The same limits as the quote apply, plus a guard that keeps the caravan's gold
                // from overflowing.
                while (sold < amount && stock + sold < 500)
                {
                    long price = C.CommodityPrice(s, good.Id, false, stock + sold + 1, tradeSkill);
                    if (price > s.Market.Gold - income) break;
                    if (p.Gold > long.MaxValue - income - price) break;
                    income += price; sold++;
                }
                if (sold == 0) continue;
                // Cost basis is spread in proportion to what was sold, rounded down, and a good
                // with no recorded cost counts as free. For example, 10 units costing 300 with 4
                // sold allocates 120 and leaves 180.
                long total = c.CargoCosts.TryGetValue(good.Id, out long known) ? known : 0;
                long cost = sold == amount ? total : (long)decimal.Floor((decimal)total * sold / amount);
                // Profit is summed in decimal, then clamped to the long range when stored.
                trade += (decimal)income - cost;
                if (sold == amount) { p.Cargo.Remove(good.Id); c.CargoCosts.Remove(good.Id); }
                else { p.Cargo[good.Id] = amount - sold; c.CargoCosts[good.Id] = total - cost; }
                s.Market.Stock[good.Id] = stock + sold; s.Market.Gold -= income; p.Gold += income;
            }
            c.LastTradeProfit = (long)Math.Max(long.MinValue, Math.Min(long.MaxValue, trade));
            c.TotalTradeProfit = (long)Math.Max(long.MinValue, Math.Min(long.MaxValue, (decimal)c.TotalTradeProfit + trade));
            // Player-clan leaders of non-merchant caravans gain trade experience from profit only,
            // at a tenth of it.
            if (!c.Merchant && trade > 0)
            {
                Hero leader = State.Heroes.Get(p.LeaderHeroId ?? "");
                if (leader != null && leader.ClanId == State.PlayerClanId && Campaign.IsPresentPartyHero(p, leader)) C.GrantDailySkillExperience(leader, "trade", (double)trade * 0.1, 100);
            }
            // After selling, the caravan buys food and waits one hour before thinking again.
            ResupplyCaravan(p, s); p.WaitUntilMinute = State.Clock.Minute + 60;
            // During a recall, reaching the chosen recall town counts as arrival. Otherwise the
            // status follows the recall flag.
            if (c.RecallRequested && CaravanRecallTown(p, c)?.Id == s.Id) CaravanArrivedForRecall(p, c, s); else c.Status = c.RecallRequested ? "Returning" : "Trading"; State.Touch();
        }

        /// <summary>
        /// Tops food up to four days' need. The price is at least 1, and the amount is limited by
        /// the settlement's food, the caravan's gold and the market's gold headroom. For example, a
        /// need of 3 per day and 5 held gives 7; at price 2.3 that costs ceil(16.1) = 17.
        /// </summary>
        internal void ResupplyCaravan(Party p, Settlement s)
        {
            if (s.Market == null || !C.CanEnter(p, s) || p.Gold <= 0 || C.SettlementFood(s) <= 0) return;
            double target = Math.Max(0, C.DailyFoodNeed(p) * 4 - p.Food);
            double price = Math.Max(1, C.FoodPrice(s));
            double amount = Math.Min(target, Math.Min(C.SettlementFood(s), Math.Min(p.Gold, long.MaxValue - s.Market.Gold) / price));
            long cost = (long)Math.Ceiling(amount * price);
            // Rounding the cost up can push it past what the caravan can pay, so the purchase is
            // checked again before anything moves.
            if (amount <= 0 || cost > p.Gold || cost > long.MaxValue - s.Market.Gold) return;
            p.Food += C.TakeSettlementFood(s, amount);
            p.Gold -= cost;
            C.PayMarket(p, s.Market, cost);
        }

        public void DailyCaravans()
        {
            // Reconciling first marks lost caravans inactive, so the loop below skips them.
            ReconcileCaravans();
            C.DailyMerchantCaravans(); C.DailyClanCaravans();
            foreach (CaravanState c in State.Caravans.Where(x => x.IsActive))
            {
                Party p = State.Parties.Get(c.PartyId); if (p == null || p.State != PartyState.InSettlement) continue;
                Settlement s = State.Settlements.Get(p.CurrentSettlementId);
                // A caravan in a missing or hostile settlement has its wait and think times
                // zeroed, so the AI moves it on at once.
                if (s != null && C.CanEnter(p, s)) ResupplyCaravan(p, s); else { p.WaitUntilMinute = 0; p.NextThinkMinute = 0; }
            }
        }

        /// <summary>
        /// Merchant and clan caravans are handed to their own reconcilers. For player caravans,
        /// cost entries for goods no longer carried are pruned. A caravan whose party or leader is
        /// no longer valid is destroyed and marked lost.
        /// </summary>
        public void ReconcileCaravans()
        {
            bool changed = false;
            foreach (CaravanState c in State.Caravans.Where(x => x.IsActive).ToList())
            {
                if (c.Merchant) { if (C.ReconcileMerchantCaravan(c)) changed = true; continue; }
                if (c.ClanCaravan) { if (C.ReconcileClanCaravan(c)) changed = true; continue; }
                Party p = State.Parties.Get(c.PartyId);
                Hero leader = State.Heroes.Get(p == null ? "" : p.LeaderHeroId ?? "");
                foreach (string id in c.CargoCosts.Keys.Where(id => C.CargoCount(p, id) == 0).ToList()) { c.CargoCosts.Remove(id); changed = true; }
                if (p == null || p.Kind != PartyKind.Caravan || p.ClanId != c.OwnerClanId || p.State == PartyState.Destroyed || p.State == PartyState.Disbanded || leader == null || leader.State != HeroState.Active || !Campaign.IsPresentPartyHero(p, leader))
                {
                    if (p != null && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded)
                    {
                        // Troops are counted before the stacks are cleared, so the log can report
                        // how many scattered.
                        int lost = p.Troops.TotalTroops; p.Troops.Stacks.Clear(); OutcomeCommitter.DestroyParty(C, p, "caravan leader lost");
                        if (lost > 0) State.AddLog(LogCategory.Battle, lost + " troops of " + p.Name + " scattered after losing their leader.", p.Id);
                    }
                    c.Status = "Lost"; c.CargoCosts.Clear(); string text = (p == null ? "Caravan" : p.Name) + " was lost."; if (leader != null && leader.State == HeroState.Captive) text += " " + leader.Name + " is captive.";
                    State.AddLog(LogCategory.Economy, text, c.PartyId);
                    // Only the player's own caravans raise a warning event; the log entry is
                    // written for every lost caravan.
                    if (c.OwnerClanId == State.PlayerClanId) C.Raise(CampaignEventKind.Warning, text, false, c.PartyId, leader == null ? "" : leader.Id);
                    changed = true;
                }
            }
            if (TrimCaravanHistory()) changed = true;
            if (changed) State.Touch();
        }

        internal bool TrimCaravanHistory()
        {
            // The 30 newest inactive player caravan records are kept, newest first by start minute
            // and then by Id. Every inactive merchant or clan record becomes a removal candidate.
            List<CaravanState> inactive = State.Caravans.Where(c => !c.IsActive && !c.Merchant && !c.ClanCaravan).OrderByDescending(c => c.StartedMinute).ThenByDescending(c => c.Id, StringComparer.Ordinal).Skip(30).ToList();
            List<CaravanState> stale = State.Caravans.Where(c => !c.IsActive && (c.Merchant || c.ClanCaravan)).Concat(inactive).ToList();
            bool removed = false;
            foreach (CaravanState c in stale)
            {
                Party p = State.Parties.Get(c.PartyId);
                // A record is kept while any unfinished encounter or any hero, as a party member
                // or captive, still points to its party.
                if (State.Encounters.Any(e => e.Phase != EncounterPhase.Committed && e.Phase != EncounterPhase.Cancelled && (e.InitiatorPartyId == c.PartyId || e.AllParties.Contains(c.PartyId))) || State.Heroes.Any(h => h.PartyId == c.PartyId || h.CaptorPartyId == c.PartyId)) continue;
                if (p != null)
                {
                    // The party itself is removed only if it is a destroyed or disbanded caravan
                    // with nothing left in it. Otherwise the whole record stays for a later pass.
                    if (p.Kind != PartyKind.Caravan || (p.State != PartyState.Destroyed && p.State != PartyState.Disbanded) || !p.Troops.IsEmpty || !p.Prisoners.IsEmpty || p.Gold != 0 || p.Food != 0 || p.Cargo.Count != 0 || (p.Equipment != null && p.Equipment.Count > 0)) continue;
                    State.Parties.Remove(p.Id);
                }
                // A record whose party no longer exists is dropped along with its sighting entry.
                State.PlayerSightings.Remove(c.PartyId); State.Caravans.Remove(c); removed = true;
            }
            return removed;
        }
    }
}
