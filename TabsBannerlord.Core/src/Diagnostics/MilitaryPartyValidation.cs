/*
 * Checks the player clan's military-party records in a CampaignState and returns every problem
 * found as a readable message; an empty list means no problems. One pass over the records checks
 * ids, status, budgets and daily spending counters. Active records are then compared with their
 * party, commander, caravans and governors, and closed records must have an emptied, ended party.
 * Sets shared across the loop catch duplicate ids, parties and commanders, and a running count
 * caps active records at two.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>Structural checks for the campaign-army layer.</summary>
    public static class MilitaryPartyValidation
    {
        /// <summary>
        /// Errors are collected rather than thrown, so one call reports every broken record; a null
        /// MilitaryParties list is treated as empty.
        /// </summary>
        public static List<string> Check(CampaignState state)
        {
            var errors = new List<string>();
            // These sets grow across the loop, so the second record reusing a value is the one
            // flagged; ordinal comparison means ids differing only in case are distinct.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var partyIds = new HashSet<string>(StringComparer.Ordinal);
            var leaders = new HashSet<string>(StringComparer.Ordinal);
            int active = 0;

            foreach (MilitaryPartyState record in state.MilitaryParties ?? new List<MilitaryPartyState>())
            {
                if (record == null) { errors.Add("null military party record"); continue; }
                string label = "military party " + record.Id;
                // A missing id is reported without touching the set, because the short-circuit
                // stops before Add.
                if (string.IsNullOrEmpty(record.Id) || !ids.Add(record.Id))
                    errors.Add(label + " has a duplicate or missing id");
                if (string.IsNullOrEmpty(record.PartyId) || !partyIds.Add(record.PartyId))
                    errors.Add(label + " has a duplicate or missing party");
                if (record.Status != "Active" && record.Status != "Lost"
                    && record.Status != "Disbanded")
                    errors.Add(label + " has an unknown status");
                if (!Enum.IsDefined(typeof(MilitaryPartyDirective), record.Directive))
                    errors.Add(label + " has an unknown directive");
                if (record.StartedMinute < 0 || record.StartedMinute > state.Clock.Minute)
                    errors.Add(label + " has a bad start date");
                // The food budget and wage limit may be -1, while the other budgets must be zero
                // or more; the recruitment target is capped at 1000.
                if (record.RecruitmentTarget < 0 || record.RecruitmentTarget > 1000 || record.DailyRecruitBudget < 0
                    || record.DailyFoodBudget < -1 || record.RecruitmentWageLimit < -1 || record.TreasuryReserve < 0)
                    errors.Add(label + " has invalid recruitment or supply budgets");
                // A SpendingDay of -1 means nothing has been spent yet; any other value must lie
                // between the start day and today. Because && binds tighter than ||, the start-day
                // test applies only when SpendingDay is 0 or more; StartedMinute 2000 gives start
                // day 2000 / 1440 = 1.
                if (record.SpendingDay < -1 || record.SpendingDay > state.Clock.Day || record.SpendingDay >= 0
                    && record.SpendingDay < record.StartedMinute / 1440)
                    errors.Add(label + " has a bad spending date");
                // At most three recruits a day, recruitment money spent implies at least one
                // recruit, and with no spending day all three counters must be zero.
                if (record.RecruitmentSpentToday < 0 || record.FoodSpentToday < 0
                    || record.RecruitsToday < 0 || record.RecruitsToday > 3
                    || record.RecruitmentSpentToday > 0 && record.RecruitsToday == 0
                    || record.SpendingDay == -1 && (record.RecruitmentSpentToday != 0
                        || record.FoodSpentToday != 0 || record.RecruitsToday != 0))
                    errors.Add(label + " daily spending doesn't add up");
                Clan owner = state.Clans.Get(record.OwnerClanId);
                if (owner is null || owner.IsBandit || record.OwnerClanId != state.PlayerClanId)
                    errors.Add(label + " isn't owned by the player clan");
                Settlement home = state.Settlements.Get(record.HomeSettlementId);
                if (home is null || home.Type != SettlementType.Town && home.Type != SettlementType.Castle)
                    errors.Add(label + " has no known home town or castle");
                Hero leader = state.Heroes.Get(record.LeaderHeroId);
                if (leader is null || leader.Occupation != HeroOccupation.Companion)
                    errors.Add(label + " has no known companion commander");

                Party party = state.Parties.Get(record.PartyId);
                if (record.IsActive)
                {
                    active++;
                    // Only active records join this set; a null commander id becomes "", so two
                    // active records with no commander also collide.
                    if (!leaders.Add(record.LeaderHeroId ?? "")) errors.Add(label + " shares its commander with another military party");
                    if (party is null || party.Kind != PartyKind.Lord || party.ClanId != record.OwnerClanId
                        || party.LeaderHeroId != record.LeaderHeroId || party.HomeSettlementId != record.HomeSettlementId)
                        errors.Add(label + " has the wrong party id");
                    if (leader != null && leader.ClanId != record.OwnerClanId)
                        errors.Add(label + " has a commander from another clan");
                    // Placement is checked only while both commander and party are live: the
                    // commander must point at the party, be listed in its troops, and have no
                    // settlement.
                    if (leader != null && leader.State == HeroState.Active && party != null
                        && party.State != PartyState.Destroyed && party.State != PartyState.Disbanded)
                    {
                        if (leader.PartyId != party.Id || !party.Troops.Heroes.Contains(leader.Id)
                            || !string.IsNullOrEmpty(leader.SettlementId))
                                errors.Add(label + " commander is in the wrong place");
                    }
                    // no double-booking across the commander's possible homes
                    if (leader is not null && leader.State == HeroState.Active)
                    {
                        if (!string.IsNullOrEmpty(leader.CaptorPartyId) || !string.IsNullOrEmpty(leader.CaptorSettlementId))
                            errors.Add(label + " has an active commander with a captor");
                        // Counts every listing of the commander across party troop and prisoner
                        // rosters and settlement garrison and prisoner rosters. For example, a
                        // commander in its own party's troops and also in a town's prisoners gives
                        // 2, which is flagged. A live party needs exactly 1, while an ended party
                        // tolerates 0.
                        int memberships = state.Parties.Sum(p => p.Troops.Heroes.Count(id => id == leader!.Id)
                            + p.Prisoners.Heroes.Count(id => id == leader.Id))
                            + state.Settlements.Sum(s => s.Garrison.Heroes.Count(id => id == leader!.Id)
                            + s.Prisoners.Heroes.Count(id => id == leader.Id));
                        if (memberships > 1 || (party != null && party.State != PartyState.Destroyed
                            && party.State != PartyState.Disbanded && memberships != 1))
                            errors.Add(label + " has duplicated or missing commander membership");
                    }
                    // A caravan conflicts when it is active and either uses this party id or is
                    // led by this commander; a null caravan list counts as empty.
                    if ((state.Caravans ?? new List<CaravanState>()).Any(c => c != null && c.IsActive
                        && (c.PartyId == record.PartyId || state.Parties.Get(c.PartyId)?.LeaderHeroId == record.LeaderHeroId)))
                        errors.Add(label + " shares a party or commander with a caravan");
                    if (state.Settlements.Any(s => s.Management?.GovernorHeroId == record.LeaderHeroId))
                        errors.Add(label + " has a commander assigned as governor");
                }
                else if (party != null && (party.State != PartyState.Destroyed && party.State != PartyState.Disbanded
                    || !party.Troops.IsEmpty || !party.Prisoners.IsEmpty || party.Gold != 0 || party.Food != 0
                    || party.Cargo?.Any(g => g.Value != 0) == true || party.Equipment?.Any(item => item.Value != 0) == true))
                    errors.Add(label + " still has a party or money after closure");
            }
            // The count includes every active non-null record, even records that failed other
            // checks.
            if (active > 2) errors.Add("more military parties than the clan can command");
            return errors;
        }
    }
}
