/*
 * Manages companion-led warbands for the player clan. It carves a new lord party out of the
 * player's own troops, changes that party's standing directive, and folds it back into the player
 * party on disband. Each command first calls a matching reason method, which returns an empty
 * string when the action is allowed or a player-facing message when it is not. Only then does the
 * command change state, so the changes assume every check has already passed. Warbands are tracked
 * as MilitaryPartyState records alongside their Party entries in CampaignState, and each
 * successful change ends with State.Touch().
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign {
    /// <summary>
    /// Military-party lifecycle: launch, directives, and disband.
    /// </summary>
    internal sealed class MilitaryPartiesSystem
    {
        /// <summary>
        /// Host campaign: the source of CampaignState and of the shared helpers such as limits,
        /// cargo, equipment and orders.
        /// </summary>
        private readonly TabsBannerlord.Core.Campaign.Campaign C;

        internal MilitaryPartiesSystem(TabsBannerlord.Core.Campaign.Campaign host)
        {
            C = host;
        }

        private CampaignState State => C.State;

        /// <summary>
        /// Creates the warband list only when it is missing, and marks state changed only in that
        /// case. Until this runs, launching reports warbands unavailable and every lookup finds no
        /// record.
        /// </summary>
        public void EnsureMilitaryPartyFields()
        {
            if (State.MilitaryParties != null) return;
            State.MilitaryParties = new List<MilitaryPartyState>();
            State.Touch();
        }

        public MilitaryPartyState MilitaryPartyFor(Party party)
        {
            // A null party or a missing list gives null. Inactive records are skipped, so a
            // disbanded warband's record no longer maps to its party.
            return party == null || State.MilitaryParties == null ? null : State.MilitaryParties.FirstOrDefault(record => record.IsActive && record.PartyId == party.Id);
        }

        public bool IsPlayerMilitaryParty(Party party)
        {
            MilitaryPartyState record = MilitaryPartyFor(party);
            // True only when the record belongs to the player clan, the party is still in that
            // clan, is a lord party, and is neither destroyed nor disbanded.
            return record != null && record.OwnerClanId == State.PlayerClanId && party.ClanId == record.OwnerClanId && party.Kind == PartyKind.Lord && party.State != PartyState.Destroyed && party.State != PartyState.Disbanded;
        }

        internal Settlement MilitaryMeetingPlace()
        {
            Settlement settlement = C.CurrentSettlement();
            // The current settlement counts only if it is a town or castle the player may enter
            // and the player stands within 0.01 of its position. Launch, disband and transfer all
            // use this check.
            return settlement == null || settlement.Type != SettlementType.Town && settlement.Type != SettlementType.Castle || !C.CanEnter(State.PlayerParty, settlement) || !(Vec2.Distance(State.PlayerParty.Position, settlement.Position) <= 0.0100000000) ? null : settlement;
        }

        internal static bool MilitaryFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// Adds healthy and wounded as long, so rosters near int limits cannot overflow the total.
        /// </summary>
        internal static long MilitaryTroopCount(TroopRoster roster) { return roster.Stacks.Sum(stack => (long)stack.Healthy + stack.Wounded); }

        /// <summary>
        /// Checks run in order and the first failure's message is returned. At most two active
        /// player-clan warbands may exist at once.
        /// </summary>
        public string LaunchMilitaryPartyReason(string heroId, string unitId)
        {
            string reason = C.CargoCommandReason();
            if (reason.Length > 0) return reason;
            if (MilitaryMeetingPlace() == null) return "Warbands are formed in friendly towns or castles.";
            if (State.MilitaryParties == null) return "Clan warbands are unavailable.";
            if (State.MilitaryParties.Count(record => record.IsActive && record.OwnerClanId == State.PlayerClanId) >= 2) return "Two companion warbands is the limit.";
            Hero hero = State.Heroes.Get(heroId);
            Party party = State.PlayerParty;
            if (!C.IsOwnedCompanion(hero) || !hero.CanFight || !Campaign.IsPresentPartyHero(party, hero)) return "Pick a healthy companion who's with you.";
            if (C.GovernorAssignedSettlement(hero.Id) != null) return "Recall this governor first.";
            if (State.Parties.Any(other => other.LeaderHeroId == hero.Id && other.State != PartyState.Destroyed && other.State != PartyState.Disbanded)) return "This companion already commands a party.";
            if (C.UnitDef(unitId) == null || party.Troops.Healthy(unitId) < 10) return "Pick ten healthy soldiers of one type.";
            // Size limit is checked as if the ten soldiers had already left.
            long remainingTroops = MilitaryTroopCount(party.Troops) - 10;
            if (remainingTroops > C.PartySizeLimit(party)) return "You'd still be over your troop limit.";
            // Prisoner capacity shifts by a quarter of the troop change, with integer division.
            // With 40 troops: 30/4 - 40/4 = 7 - 10, so the limit drops by 3.
            long remainingPrisonerLimit = C.PrisonerLimit(party) + remainingTroops / 4 - MilitaryTroopCount(party.Troops) / 4;
            if (MilitaryTroopCount(party.Prisoners) > remainingPrisonerLimit) return "Keep enough men back to guard your prisoners.";
            // Throwaway party, never added to state, used only to ask what size limit this hero
            // would get as leader.
            Party test = new Party { ClanId = State.PlayerClanId, LeaderHeroId = hero.Id };
            if (10 > C.PartySizeLimit(test)) return "This companion can't command ten men yet.";
            double food = C.FoodSupply(party);
            // Besides needing two food, this rejects amounts so large that subtracting 2 is lost
            // to rounding, so the two food taken later really leaves the player's stock.
            if (!MilitaryFinite(party.Food) || food < 2.0 || Math.Abs(food - (food - 2.0) - 2.0) > 0.000001) return "You need at least two food to send with them.";
            // Neither an active encounter nor a reservation of the player party may be pending.
            if (!String.IsNullOrEmpty(party.EncounterId) || C.MilitaryPartyReserved(party.Id)) return "Deal with the encounter first.";
            return "";
        }

        public CommandResult LaunchMilitaryParty(string heroId, string unitId)
        {
            // Passing the reason check guarantees the hero exists, the meeting place is non-null
            // and the stack has ten healthy soldiers, which the following lines rely on.
            string reason = LaunchMilitaryPartyReason(heroId, unitId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero hero = State.Heroes.Require(heroId);
            Party playerParty = State.PlayerParty;
            Settlement meetingPlace = MilitaryMeetingPlace();
            // Experience is read before and after removing ten soldiers, and the difference moves
            // with them. If Xp goes from 500 to 300, the warband gets 200. If the stack vanishes,
            // the ?? 0 sends all of its Xp.
            int experience = playerParty.Troops.Find(unitId).Xp;
            playerParty.Troops.RemoveHealthy(unitId, 10);
            int transferredExperience = experience - (playerParty.Troops.Find(unitId)?.Xp ?? 0);
            // Starts inside the meeting place with two food and no gold. NextThinkMinute is now,
            // so it acts on the next update.
            Party party = new Party {
                Id = State.Ids.Allocate("party"), Name = hero.Name + "'s Warband", Kind = PartyKind.Lord, ClanId = State.PlayerClanId, LeaderHeroId = hero.Id,
                HomeSettlementId = meetingPlace.Id, Position = meetingPlace.Position, State = PartyState.InSettlement, CurrentSettlementId = meetingPlace.Id,
                Food = 2.0, Gold = 0L, CreatedAtMinute = State.Clock.Minute, NextThinkMinute = State.Clock.Minute
            };
            party.Troops.Add(unitId, 10, 0, transferredExperience);
            party.Troops.Heroes.Add(hero.Id);
            // Takes the same two food from the player that the new party was given.
            C.TakeFood(playerParty, 2.0);
            // The companion loses any roles in the player party, leaves its roster and is linked
            // to the new party, with no settlement of its own.
            C.ClearHeroRoleAssignments(hero.Id);
            playerParty.Troops.Heroes.Remove(hero.Id);
            hero.PartyId = party.Id;
            hero.SettlementId = "";
            C.HorseFollows(hero, playerParty, party);
            MilitaryPartyState military = new MilitaryPartyState {
                Id = State.Ids.Allocate("military"), PartyId = party.Id, OwnerClanId = State.PlayerClanId, LeaderHeroId = hero.Id,
                HomeSettlementId = meetingPlace.Id, StartedMinute = State.Clock.Minute
            };
            // Both entries are added only after being fully built, so a warband never appears
            // half-formed.
            State.Parties.Add(party);
            State.MilitaryParties.Add(military);
            State.AddLog(LogCategory.Recruitment, party.Name + " formed at " + meetingPlace.Name + " with ten soldiers and two food. You pay the wages.", party.Id, hero.Id, meetingPlace.Id);
            State.Touch();
            return CommandResult.Success(party.Name + " is ready to patrol.");
        }

        /// <summary>
        /// Tests whether source can be merged into destination without breaking roster accounting.
        /// Each roster must have one stack per unit, with known units and no negative counts or Xp.
        /// Each stack's recruitment progress must be finite and no more than its headcount.
        /// Combined counts and Xp must fit in int. The prisoners flag changes only the wording.
        /// </summary>
        internal string MilitaryRosterMergeReason(TroopRoster source, TroopRoster destination, bool prisoners)
        {
            if (source.Stacks.Select(stack => stack.UnitId).Distinct().Count() != source.Stacks.Count || destination.Stacks.Select(stack => stack.UnitId).Distinct().Count() != destination.Stacks.Count)
                return "The roster contains duplicate troop stacks.";
            foreach (TroopStack stack in source.Stacks.Concat(destination.Stacks)) {
                if (C.UnitDef(stack.UnitId) == null || stack.Healthy < 0 || stack.Wounded < 0 || stack.Xp < 0 || (long)stack.Healthy + stack.Wounded > int.MaxValue || !MilitaryFinite(stack.PrisonerRecruitment) || stack.PrisonerRecruitment < 0.0 || stack.PrisonerRecruitment > (double)stack.Healthy + stack.Wounded + 0.0000001)
                    return "The roster contains invalid troop accounting.";
            }
            foreach (TroopStack stack in source.Stacks) {
                TroopStack destinationStack = destination.Find(stack.UnitId);
                if ((long)stack.Healthy + (destinationStack?.Healthy ?? 0) + stack.Wounded + (destinationStack?.Wounded ?? 0) > int.MaxValue || (long)stack.Xp + (destinationStack?.Xp ?? 0) > int.MaxValue) return prisoners ? "Your prisoner roster cannot hold more troops or training experience." : "Your roster cannot hold more troops or training experience.";
                if (!MilitaryFinite(stack.PrisonerRecruitment + (destinationStack?.PrisonerRecruitment ?? 0.0))) return "Your prisoner roster cannot hold more recruitment progress.";
            }
            return "";
        }

        /// <summary>
        /// Shared gate for patrol, follow, recall, disband and transfer. First it confirms the
        /// player is free, the action is known and the warband is intact, out of battle and still
        /// led by its companion. Only transfer may act while the warband is in the clan army.
        /// Disband and transfer also need both parties in the same settlement. Transfer stops
        /// there, while disband goes on to prove every part of the merge fits.
        /// </summary>
        public string MilitaryPartyActionReason(string id, string action)
        {
            string reason = C.CargoCommandReason();
            if (reason.Length > 0) return reason;
            if (C.MilitaryPartyReserved(State.PlayerPartyId) || !String.IsNullOrEmpty(State.PlayerParty.EncounterId)) return "Deal with the encounter first.";
            if (action != "patrol" && action != "follow" && action != "recall" && action != "disband" && action != "transfer") return "Unknown warband action.";
            MilitaryPartyState military = State.MilitaryParties?.FirstOrDefault(candidate => candidate.Id == id);
            Party party = State.Parties.Get(military?.PartyId ?? "");
            if (military == null || !military.IsActive || military.OwnerClanId != State.PlayerClanId || party == null || party.Kind != PartyKind.Lord || party.ClanId != military.OwnerClanId || party.State == PartyState.Destroyed || party.State == PartyState.Disbanded) return "That warband's gone.";
            if (C.MilitaryPartyReserved(party.Id) || !String.IsNullOrEmpty(party.EncounterId)) return "Wait until it's finished its battle.";
            if (action != "transfer" && C.ClanArmyContains(party.Id)) return "Release it from your army before giving it its own orders.";
            Hero hero = State.Heroes.Get(military.LeaderHeroId);
            if (!C.IsOwnedCompanion(hero) || hero.State != HeroState.Active || party.LeaderHeroId != hero.Id || !Campaign.IsPresentPartyHero(party, hero)) return "This warband has lost its commander.";
            if ((action == "disband" || action == "transfer")) {
                Settlement meetingPlace = MilitaryMeetingPlace();
                // The warband must be inside the very settlement the player meets it in, within
                // 0.01 of that settlement's position, and allowed to enter it.
                if (meetingPlace == null || party.State != PartyState.InSettlement || party.CurrentSettlementId != meetingPlace.Id || Vec2.Distance(party.Position, meetingPlace.Position) > 0.0100000000 || !C.CanEnter(party, meetingPlace)) return "Meet it in the same friendly town or castle to regroup.";
                if (action == "transfer") return "";
                Party home = State.PlayerParty;
                reason = MilitaryRosterMergeReason(party.Troops, home.Troops, false);
                if (reason.Length > 0) return reason;
                reason = MilitaryRosterMergeReason(party.Prisoners, home.Prisoners, true);
                if (reason.Length > 0) return reason;
                // The same quarter rule as at launch: home 40 plus warband 12 gives 52 survivors,
                // raising the prisoner limit by 13 - 10 = 3.
                long survivors = MilitaryTroopCount(home.Troops) + MilitaryTroopCount(party.Troops);
                if (survivors > C.PartySizeLimit(home)) return "No room for the survivors.";
                long prisonerLimit = C.PrisonerLimit(home) + survivors / 4 - MilitaryTroopCount(home.Troops) / 4;
                if (MilitaryTroopCount(home.Prisoners) + MilitaryTroopCount(party.Prisoners) > prisonerLimit) return "No room for its prisoners.";
                if (party.Troops.Heroes.Distinct().Count() != party.Troops.Heroes.Count || party.Prisoners.Heroes.Distinct().Count() != party.Prisoners.Heroes.Count) return "The warband has duplicate hero records.";
                // Each travelling companion must be active, present in the warband, not already
                // listed in any home roster or among the prisoners, and not a governor.
                foreach (string companionId in party.Troops.Heroes) {
                    Hero companion = State.Heroes.Get(companionId);
                    if (!C.IsOwnedCompanion(companion) || companion.State != HeroState.Active || !Campaign.IsPresentPartyHero(party, companion) || home.Troops.Heroes.Contains(companionId) || home.Prisoners.Heroes.Contains(companionId) || party.Prisoners.Heroes.Contains(companionId) || C.GovernorAssignedSettlement(companionId) != null) return "A travelling companion has an incompatible location.";
                }
                foreach (string prisonerId in party.Prisoners.Heroes) {
                    Hero prisoner = State.Heroes.Get(prisonerId);
                    // A named prisoner must be held by this party directly, not by a settlement or
                    // as a party member, and must not already appear in the home rosters.
                    if (prisoner == null || prisoner.State != HeroState.Captive || prisoner.CaptorPartyId != party.Id || !String.IsNullOrEmpty(prisoner.CaptorSettlementId) || !String.IsNullOrEmpty(prisoner.PartyId) || home.Prisoners.Heroes.Contains(prisonerId) || home.Troops.Heroes.Contains(prisonerId)) return "A named prisoner's custody must be resolved first.";
                }
                foreach (KeyValuePair<string, int> cargo in party.Cargo) {
                    // Only known trade goods with non-negative counts are accepted, and each
                    // merged count must fit in int.
                    if (!TradeGoods.All.Any(good => good.Id == cargo.Key) || cargo.Value < 0 || (long)cargo.Value + C.CargoCount(home, cargo.Key) > int.MaxValue) return "You can't carry that much.";
                }
                string equipmentReason = C.EquipmentReunionReason(party, home);
                if (equipmentReason.Length > 0) return equipmentReason;
                // Capacity for this check is home capacity plus 2 per warband soldier and 10 per
                // warband hero. For example, 12 soldiers and one hero add 34.
                double combinedCapacity = C.CargoCapacity(home) + MilitaryTroopCount(party.Troops) * 2L + party.Troops.Heroes.Count * 10;
                if (C.CargoWeight(home) + C.CargoWeight(party) > combinedCapacity + 0.000000001) return "No room for its cargo.";
                // Warband gold goes to the clan treasury, so the sum must not pass long.MaxValue.
                if (party.Gold < 0L || State.PlayerClan.Gold > long.MaxValue - party.Gold) return "Your treasury can't take that much.";
                double foodTotal = home.Food + party.Food;
                // The summed food must be finite and add up exactly within 1e-6, so no food is
                // lost in the merge.
                if (!MilitaryFinite(home.Food) || !MilitaryFinite(party.Food) || party.Food < 0.0 || !MilitaryFinite(foodTotal) || Math.Abs(foodTotal - home.Food - party.Food) > 0.000001) return "You can't carry that much food.";
                return "";
            }
            // Any action not matched here reaches this line as patrol, because earlier lines
            // rejected unknown actions and returned for disband and transfer.
            MilitaryPartyDirective directive = action == "follow" ? MilitaryPartyDirective.Follow : action == "recall" ? MilitaryPartyDirective.Recall : MilitaryPartyDirective.Patrol;
            return military.Directive == directive ? "It's already doing that." : "";
        }

        /// <summary>
        /// Maps the directive back to an action string so the shared validation covers it. Then it
        /// clears the party's current order and resets its think and wait times to now, so the new
        /// directive is acted on at once.
        /// </summary>
        public CommandResult SetMilitaryPartyDirective(string id, MilitaryPartyDirective directive)
        {
            if (!Enum.IsDefined(typeof(MilitaryPartyDirective), directive)) return CommandResult.Fail("Unknown warband directive.");
            string action = directive == MilitaryPartyDirective.Recall ? "recall" : directive == MilitaryPartyDirective.Follow ? "follow" : "patrol";
            string reason = MilitaryPartyActionReason(id, action);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            MilitaryPartyState military = State.MilitaryParties.First(candidate => candidate.Id == id);
            Party party = State.Parties.Require(military.PartyId);
            military.Directive = directive;
            C.ClearOrder(party);
            party.NextThinkMinute = State.Clock.Minute;
            party.WaitUntilMinute = State.Clock.Minute;
            string result = party.Name + (directive == MilitaryPartyDirective.Recall ? " is heading to a friendly town or castle. Meet it there." : directive == MilitaryPartyDirective.Follow ? " will follow your warband." : " will patrol near its home.");
            State.AddLog(LogCategory.Info, result, party.Id, military.HomeSettlementId);
            State.Touch();
            return CommandResult.Success(result);
        }

        /// <summary>
        /// Moves everything into the player party. The checks in MilitaryPartyActionReason are what
        /// guarantee each merge below fits, so removing one of them can overflow a roster or lose
        /// food or cargo.
        /// </summary>
        public CommandResult DisbandMilitaryParty(string id)
        {
            string reason = MilitaryPartyActionReason(id, "disband");
            if (reason.Length > 0) return CommandResult.Fail(reason);
            MilitaryPartyState military = State.MilitaryParties.First(candidate => candidate.Id == id);
            Party party = State.Parties.Require(military.PartyId);
            Party home = State.PlayerParty;
            foreach (TroopStack stack in party.Troops.Stacks) home.Troops.Add(stack.UnitId, stack.Healthy, stack.Wounded, stack.Xp);
            party.Troops.Stacks.Clear();
            // Iterates a snapshot, so the roster can change during the loop without breaking
            // enumeration. The list is cleared afterwards.
            foreach (string companionId in party.Troops.Heroes.ToList()) C.JoinCompanionToPlayerParty(State.Heroes.Require(companionId));
            party.Troops.Heroes.Clear();
            foreach (TroopStack stack in party.Prisoners.Stacks) {
                home.Prisoners.Add(stack.UnitId, stack.Healthy, stack.Wounded, stack.Xp);
                // Recruitment progress is added after Add, so Find returns the merged home stack.
                home.Prisoners.Find(stack.UnitId).PrisonerRecruitment += stack.PrisonerRecruitment;
            }
            party.Prisoners.Stacks.Clear();
            foreach (string prisonerId in party.Prisoners.Heroes) {
                home.Prisoners.Heroes.Add(prisonerId);
                // Custody of each named prisoner passes to the player party.
                State.Heroes.Require(prisonerId).CaptorPartyId = home.Id;
            }
            party.Prisoners.Heroes.Clear();
            // Only positive cargo counts are added. Zero entries are dropped with the cleared
            // dictionary.
            foreach (KeyValuePair<string, int> cargo in party.Cargo) if (cargo.Value > 0) home.Cargo[cargo.Key] = C.CargoCount(home, cargo.Key) + cargo.Value;
            party.Cargo.Clear();
            C.ReuniteEquipment(party, home);
            C.ReuniteHorses(party, home);
            home.Food += party.Food;
            party.Food = 0.0;
            // Gold is credited to the clan through the ledger, not to the player party.
            State.Transact(State.PlayerClan, party.Gold, LedgerAccount.Other, "Reunited " + party.Name);
            party.Gold = 0L;
            // The party stays in State.Parties as a disbanded shell with no leader, settlement,
            // roles or order. Its record is marked Disbanded and its sighting is removed.
            party.State = PartyState.Disbanded;
            party.LeaderHeroId = "";
            party.CurrentSettlementId = "";
            party.RoleAssignments.Clear();
            C.ClearOrder(party);
            military.Status = "Disbanded";
            State.PlayerSightings.Remove(party.Id);
            State.AddLog(LogCategory.Recruitment, party.Name + " rejoined you with its survivors, prisoners and supplies.", party.Id, military.LeaderHeroId);
            C.TrimMilitaryPartyHistory();
            State.Touch();
            return CommandResult.Success("Warbands reunited.");
        }
    }
}
