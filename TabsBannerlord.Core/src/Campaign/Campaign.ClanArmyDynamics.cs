/*
 * Runs the player clan's army day by day: it decides which parties may serve, which are gathered
 * with the leader, moves food between gathered parties, forecasts unpaid wages and updates
 * cohesion. The class keeps only a reference to the host Campaign and reads and writes everything
 * through it and its State. DailyClanArmy drives the rest: it reconciles the army and ticks
 * kingdom support, then stamps the day. It shares food among assembled parties and counts absent
 * and miserable parties to move cohesion, ending the army when cohesion reaches zero. Availability
 * feeds the gathering check, and the gathering check feeds AssembledArmyParties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class ClanArmyDynamicsSystem
    {
        readonly Campaign C;

        internal ClanArmyDynamicsSystem(Campaign host)
        {
            C = host;
        }

        bool IsBattleFrozen => C.IsBattleFrozen;
        TabsBannerlord.Core.World.NavGrid Nav => C.Nav;
        TabsBannerlord.Core.State.CampaignState State => C.State;

        internal bool ArmyPartyAvailable(TabsBannerlord.Core.State.Party party)
        {
            // A party qualifies only if it belongs to the player clan or is a kingdom army party,
            // is active or inside a settlement, is not reserved and is not in an encounter.
            if (party == null
                || (party.ClanId != State.PlayerClanId && !C.IsKingdomArmyParty(party))
                || (party.State != PartyState.Active && party.State != PartyState.InSettlement)
                || C.MilitaryPartyReserved(party.Id) || !string.IsNullOrEmpty(party.EncounterId))
            {
                return false;
            }
            var leader = State.Heroes.Get(party.LeaderHeroId);
            // The leader hero must also be active, belong to the party's clan and be present with
            // the party.
            return leader != null && leader.State == HeroState.Active && leader.ClanId == party.ClanId
                && Campaign.IsPresentPartyHero(party, leader);
        }
        internal Settlement ArmyRestingPlace(TabsBannerlord.Core.State.Party party)
        {
            // Only a party that has settled in with no order left (entering clears it) counts as resting.
            if (!ArmyPartyAvailable(party)
                || party.State != PartyState.InSettlement || party.Order.Kind != OrderKind.None) { return null; }
            var settlement = State.Settlements.Get(party.CurrentSettlementId);
            // A missing owner clan makes the null-conditional yield null, which is not false, so
            // the settlement is rejected. The 0.01 distance requires the party to stand on the
            // settlement itself.
            if (settlement == null || (settlement.Type != SettlementType.Town && settlement.Type != SettlementType.Castle)
                || !(State.Clans.Get(settlement.OwnerClanId)?.IsEliminated == false)
                || !C.CanEnter(party, settlement)
                || !(Vec2.Distance(party.Position, settlement.Position) <= 0.01)) { return null; }
            return settlement;
        }

        public bool ArmyPartyGathered(TabsBannerlord.Core.State.Party party)
        {
            var army = State.ClanArmy;
            // Nothing counts as gathered while the player is captive or battle is frozen, so
            // cohesion and food sharing treat everyone as apart.
            if (army == null || !army.Active || party == null || !C.ClanArmyContains(party.Id)
                || State.Player.Activity == PlayerActivity.Captive || IsBattleFrozen) { return false; }
            var leader = State.Parties.Get(army.LeaderPartyId);
            if (!ArmyPartyAvailable(leader) || !ArmyPartyAvailable(party)
                // Besides the leader itself, only the player's military parties and kingdom army
                // parties can be gathered with the army.
                || (party.Id != leader.Id && !C.IsPlayerMilitaryParty(party)
                    && !C.IsKingdomArmyParty(party)))
            { return false; }
            // When both parties are inside the same settlement, they gather only if that
            // settlement is usable by both and both stand on it.
            if (leader.State == PartyState.InSettlement && party.State == PartyState.InSettlement && leader.CurrentSettlementId == party.CurrentSettlementId)
            {
                var town = State.Settlements.Get(leader.CurrentSettlementId);
                return town != null && town.Type != SettlementType.Hideout
                    && State.Clans.Get(town.OwnerClanId)?.IsEliminated == false
                    && C.CanEnter(leader, town) && C.CanEnter(party, town)
                    && Nav.IsPassable(town.Position)
                    && Vec2.Distance(leader.Position, town.Position) <= 0.01 && Vec2.Distance(party.Position, town.Position) <= 0.01;
            }
            // Otherwise both must be on the map with a walkable straight line between them. For
            // example, a leader at (0,0) and a party at (1,0.5) are about 1.118 apart, which is
            // within 1.25. If one party is in a settlement and the other is not, the result is
            // false.
            return leader.State == PartyState.Active && party.State == PartyState.Active
                && Vec2.Distance(leader.Position, party.Position) <= 1.25 && Nav.LineWalkable(leader.Position, party.Position);
        }

        public IEnumerable<TabsBannerlord.Core.State.Party> AssembledArmyParties()
        {
            var army = State.ClanArmy;
            if (army == null || !army.Active) { return Enumerable.Empty<TabsBannerlord.Core.State.Party>(); }
            // The leader comes first, then ordinal id order, so food transfers run in a fixed
            // order.
            return C.ClanArmyParties().Where(ArmyPartyGathered)
                .OrderBy(p => p.Id == army.LeaderPartyId ? 0 : 1).ThenBy(p => p.Id, StringComparer.Ordinal).ToList();
        }

        internal void ShareArmyFood(List<TabsBannerlord.Core.State.Party> assembled)
        {
            ShareArmyFood(assembled, 1d, 1d);
        }
        internal void ShareArmyFood(List<TabsBannerlord.Core.State.Party> assembled, double targetDays, double keepDays)
        {
            // ToDictionary throws if the list holds two parties with the same id.
            var needs = assembled.ToDictionary(p => p.Id, C.DailyFoodNeed);
            // Only parties with finite, non-negative food and a positive finite need take part, as
            // either receivers or donors.
            var donors0 = assembled.Where(p => Campaign.MilitaryFinite(p.Food) && p.Food >= 0d
                && Campaign.MilitaryFinite(needs[p.Id]) && needs[p.Id] > 0d).ToList();
            // Receivers are the parties short of targetDays of supply, worst first by days on
            // hand. For example, need 4 with supply 2 is 0.5 days and comes before need 10 with
            // supply 8, which is 0.8 days.
            var needy = donors0.Where(p => C.FoodSupply(p) < needs[p.Id] * targetDays - 1e-9)
                .OrderBy(p => C.FoodSupply(p) / needs[p.Id]).ThenBy(p => p.Id, StringComparer.Ordinal).ToList();
            // A party can appear in both lists only if keepDays is below targetDays; the id check
            // below stops self-transfer.
            var donors = donors0.Where(p => C.FoodSupply(p) > needs[p.Id] * keepDays + 1e-9)
                .OrderBy(p => p.Id, StringComparer.Ordinal).ToList();
            foreach (var receiver in needy)
            {
                foreach (var donor in donors)
                {
                    if (donor.Id == receiver.Id) { continue; }
                    // The amount is recomputed each time because earlier transfers change
                    // supplies. For example, a receiver with need 4 and supply 1 lacks 3, and a
                    // donor with need 5 and supply 7 has 2 spare, so 2 moves.
                    var transfer = Math.Min(needs[receiver.Id] * targetDays - C.FoodSupply(receiver),
                        C.FoodSupply(donor) - needs[donor.Id] * keepDays);
                    if (transfer <= 1e-9) { continue; }
                    // When Provisions covers the transfer, it moves directly between Food fields.
                    // Otherwise TakeFood decides how much leaves the donor, and the receiver gains
                    // exactly that.
                    if (Campaign.Provisions(donor) >= transfer)
                    {
                        var remainingDonor = donor.Food - transfer;
                        var oldDonor = donor.Food;
                        var removed = oldDonor - remainingDonor;
                        var newReceiver = receiver.Food + removed;
                        var pooledReceiver = newReceiver - receiver.Food;
                        // The transfer is skipped if rounding would make the donor's loss differ
                        // from the receiver's gain, or if either result is not finite.
                        if (!Campaign.MilitaryFinite(remainingDonor) || !Campaign.MilitaryFinite(newReceiver) || removed <= 0d
                            || removed > transfer + 1e-9 || pooledReceiver != removed)
                        { continue; }
                        donor.Food = remainingDonor;
                        receiver.Food = newReceiver;
                    }
                    else
                    {
                        var amount = C.TakeFood(donor, transfer);
                        var receiverAfter = receiver.Food + amount;
                        if (!Campaign.MilitaryFinite(receiverAfter) || amount <= 0d) { continue; }
                        receiver.Food = receiverAfter;
                    }
                    // Touch runs only after a transfer actually happens.
                    State.Touch();
                }
            }
        }

        // Each supporting clan's gold pays its parties' wages in turn; a party whose wage no
        // longer fits in what is left of its clan's gold is forecast as unpaid.
        internal HashSet<string> ArmyUnpaidForecast()
        {
            var unpaid = new HashSet<string>(StringComparer.Ordinal);
            var supporting = new HashSet<string>(C.ClanArmyParties().Select(p => p.ClanId), StringComparer.Ordinal);
            // Each clan's budget is its gold floored at zero; an unknown clan counts as zero.
            var kitty = supporting.ToDictionary(id => id, id => Math.Max(0L, State.Clans.Get(id)?.Gold ?? 0L), StringComparer.Ordinal);
            // Parties are paid in State order, so that order decides who goes unpaid. For example,
            // with gold 100 and wages 60 then 50, the first party is paid, leaving 40, and the
            // second is unpaid.
            foreach (var p in State.Parties)
            {
                if (!supporting.Contains(p.ClanId) || p.Kind == PartyKind.Caravan || !C.UsesLogistics(p)
                    || (p.State != PartyState.Active && p.State != PartyState.InSettlement)) { continue; }
                var rawOwed = Math.Ceiling(C.DailyWages(p));
                // A non-finite or overflowing wage marks the party unpaid and empties its clan's
                // budget, so any later party of that clan with a positive wage is also unpaid.
                if (!Campaign.MilitaryFinite(rawOwed) || rawOwed >= (double)long.MaxValue)
                {
                    unpaid.Add(p.Id);
                    kitty[p.ClanId] = 0L;
                    continue;
                }
                var owed = (long)Math.Max(0d, rawOwed);
                if (owed > kitty[p.ClanId]) { unpaid.Add(p.Id); }
                kitty[p.ClanId] -= Math.Min(kitty[p.ClanId], owed);
            }
            return unpaid;
        }
        // Runs at most once per campaign day; the day stamp makes a repeated call a no-op.
        public void DailyClanArmy()
        {
            var army = State.ClanArmy;
            if (army == null || army.LastDailyDay >= State.Clock.Day) { return; }
            // These early returns leave the day unstamped, so a later call on the same day tries
            // again.
            if (C.ClanArmyBattleReserved() || IsBattleFrozen || C.MilitaryPartyReserved(State.PlayerPartyId)
                || !string.IsNullOrEmpty(State.PlayerParty?.EncounterId))
            {
                return;
            }
            C.ReconcileClanArmy();
            // Kingdom army support is ticked before the day stamp is written.
            C.DailyKingdomArmySupport();
            // The army is read again because reconciling may have replaced or cleared it.
            army = State.ClanArmy;
            if (army == null) { return; }
            army.LastDailyDay = State.Clock.Day;
            if (!army.Active)
            {
                // An inactive army regains 15 cohesion, up to 100, only while the free player
                // party rests in a town or castle.
                if (State.Player.Activity != PlayerActivity.Captive && ArmyRestingPlace(State.PlayerParty) != null) { army.Cohesion = Math.Min(100, army.Cohesion + 15); }
                State.Touch();
                return;
            }
            // Food moves only among assembled parties, but misery is counted over every army
            // party.
            var sharing = C.ClanArmyParties().ToList();
            var assembled = AssembledArmyParties().ToList();
            ShareArmyFood(assembled);
            var gathered = new HashSet<string>(assembled.Select(p => p.Id), StringComparer.Ordinal);
            // A null member list counts as no absentees.
            var absent = army.Members?.Count(m => !gathered.Contains(m.PartyId)) ?? 0;
            var unpaid = ArmyUnpaidForecast();
            // Food is checked after sharing; a party below one day's need or forecast unpaid
            // counts as miserable.
            var miserable = sharing.Count(p => !Campaign.MilitaryFinite(p.Food) || p.Food + 1e-9 < C.DailyFoodNeed(p) || unpaid.Contains(p.Id));
            var rest = ArmyRestingPlace(State.Parties.Get(army.LeaderPartyId));
            // Resting together at the leader's friendly town restores cohesion; otherwise it erodes,
            // faster for every absent or miserable band.
            var delta = rest != null && absent == 0 && sharing.All(p => ArmyRestingPlace(p)?.Id == rest.Id) && miserable == 0 ? 15 : -10 - absent * 5 - miserable * 5;
            // For example, 2 absent and 1 miserable give -10 - 10 - 5 = -25, taking cohesion from
            // 30 to 5; the result is clamped to 0 through 100.
            army.Cohesion = Math.Max(0, Math.Min(100, army.Cohesion + delta));
            State.Touch();
            // The army ends only once the clamped cohesion has reached zero.
            if (army.Cohesion <= 0) { C.EndClanArmy("Cohesion's gone; the warbands are going back to their own orders.", true); }
        }
    }
}
