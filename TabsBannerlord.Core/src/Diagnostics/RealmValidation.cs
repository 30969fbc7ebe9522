/*
 * Checks the player's clan service and every settlement governor against the rest of the campaign
 * state, and returns one message per broken rule. The clan service section runs first and only
 * when a service record exists. It first checks fields that apply whether or not the service
 * started, then either the unstarted defaults or the rules for started contracts. The governor
 * loop follows, sharing one set of hero ids across all settlements so that a hero appointed twice
 * is caught. Dates are bounded by the clock's current day, read once at the start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>
    /// Plausibility checks over the player's clan service and settlement governors.
    /// They return the violated invariants and never repair them.
    /// </summary>
    public static class RealmValidation
    {
        /// <summary>
        /// Messages are appended in check order, and an empty list means no rule fired; several
        /// messages can come from one record.
        /// </summary>
        public static List<string> Check(CampaignState state)
        {
            List<string> errors = new List<string>();
            ClanServiceState service = state.ClanService;
            long day = state.Clock.Day;

            if (service != null)
            {
                // Enum.IsDefined catches an integer cast into the enum that matches no named
                // member.
                if (!Enum.IsDefined(typeof(ClanServiceKind), service.Kind)) errors.Add("clan service has an unknown kind");
                if (service.LastPayment < 0 || service.LastPayment > 50)
                    errors.Add("clan service has an invalid last payment");
                // -1 is the only negative paid day allowed, and it is the value an unstarted
                // service must hold; every date must also not lie after today.
                if (service.StartedDay < 0 || service.StartedDay > day
                    || service.LastPaidDay < -1 || service.LastPaidDay > day)
                    errors.Add("clan service has a bad accounting day");

                // Unstarted means exactly the defaults: Independent, no kingdom, StartedDay 0,
                // EndsDay -1, LastPaidDay -1 and LastPayment 0.
                if (!service.Initialized)
                {
                    // A service that never began carries nothing.
                    if (service.Kind != ClanServiceKind.Independent || !string.IsNullOrEmpty(service.KingdomId)
                        || service.StartedDay != 0 || service.EndsDay != -1
                        || service.LastPaidDay != -1 || service.LastPayment != 0)
                        errors.Add("clan service was never started but has a contract");
                }
                else
                {
                    // Since StartedDay is already bounded at zero or more, a started service still
                    // holding LastPaidDay -1 is reported here; StartedDay 10 with LastPaidDay 9
                    // also fails.
                    if (service.LastPaidDay < service.StartedDay)
                        errors.Add("clan service accounts start before the service does");

                    // The string comparison treats null and empty as different, so a null kingdom
                    // on one side and an empty one on the other count as a mismatch.
                    if (state.PlayerClan == null)
                        errors.Add("clan service has no player clan");
                    else if (service.KingdomId != state.PlayerClan.KingdomId)
                        errors.Add("clan service does not match the player's allegiance");

                    // Independent service must name no kingdom, while every other kind must name
                    // one that exists in state.Kingdoms.
                    if (service.Kind == ClanServiceKind.Independent)
                    {
                        if (!string.IsNullOrEmpty(service.KingdomId))
                            errors.Add("independent clan service names a kingdom");
                    }
                    else if (string.IsNullOrEmpty(service.KingdomId) || !state.Kingdoms.Contains(service.KingdomId))
                        errors.Add("clan service names an unknown kingdom");

                    // A missing kingdom gives a null RulerClanId through ?., which fails unless
                    // PlayerClanId is null too; the missing kingdom itself was already reported
                    // above.
                    if (service.Kind == ClanServiceKind.Ruler)
                    {
                        Kingdom kingdom = state.Kingdoms.Get(service.KingdomId);
                        if (kingdom?.RulerClanId != state.PlayerClanId)
                            errors.Add("ruler service does not belong to the kingdom's ruling clan");
                    }

                    // The mercenary term is exactly seven days from its start: StartedDay 12
                    // requires EndsDay 19.
                    if (service.Kind == ClanServiceKind.Mercenary)
                    {
                        if (service.EndsDay != service.StartedDay + 7)
                            errors.Add("mercenary service has an invalid term");
                    }
                    else
                    {
                        // Every non-mercenary kind keeps the unstarted values for its deadline and
                        // payment.
                        if (service.EndsDay != -1 || service.LastPayment != 0)
                            errors.Add("non-mercenary service still has a payment or deadline");
                    }
                }
            }

            // Ordinal set shared by the whole loop; the first settlement naming a hero claims it,
            // and any later one is reported.
            HashSet<string> governors = new HashSet<string>(StringComparer.Ordinal);
            foreach (Settlement settlement in state.Settlements)
            {
                SettlementManagementState management = settlement.Management;
                // Settlements without management data are skipped entirely.
                if (management == null) continue;
                string here = "governor at " + settlement.Id;

                // Required order is -1 ≤ GovernorPaidDay ≤ LastGovernorDay ≤ day; with day 30,
                // LastGovernorDay 25 and GovernorPaidDay 26 this reports.
                if (management.LastGovernorDay < -1 || management.LastGovernorDay > day
                    || management.GovernorPaidDay < -1 || management.GovernorPaidDay > management.LastGovernorDay)
                    errors.Add(here + " has invalid payroll days");

                // An empty post may only have GovernorPaidDay -1, and the continue keeps such
                // settlements out of the governor set and hero checks.
                if (string.IsNullOrEmpty(management.GovernorHeroId))
                {
                    if (management.GovernorPaidDay != -1)
                        errors.Add(here + " has salary credited to an empty appointment");
                    continue;
                }

                // A filled post needs management set up and an appointment day of zero or more.
                if (!management.Initialized || management.LastGovernorDay < 0)
                    errors.Add(here + " has no appointment set up");
                if (settlement.Type != SettlementType.Town && settlement.Type != SettlementType.Castle)
                    errors.Add(here + " is outside a town or castle");
                // HashSet.Add returns false when the id is already there, which happens from the
                // second settlement on.
                if (!governors.Add(management.GovernorHeroId))
                    errors.Add(here + " is appointed to several settlements");

                Hero hero = state.Heroes.Get(management.GovernorHeroId);
                // The remaining checks read hero fields, so an unknown hero stops the checks for
                // this settlement.
                if (hero == null) { errors.Add(here + " names an unknown hero"); continue; }
                if (hero.Occupation != HeroOccupation.Companion) errors.Add(here + " is not a companion");
                // The hero's clan must exist and be either the settlement's owner or the owner
                // recorded on its management.
                if (string.IsNullOrEmpty(hero.ClanId) || !state.Clans.Contains(hero.ClanId)
                    || (hero.ClanId != settlement.OwnerClanId && hero.ClanId != management.OwnerClanId))
                    errors.Add(here + " has no owning clan affiliation");
                // Dead and captive governors are exempt; anyone else must be active, sitting at
                // this settlement and held by no party or captor.
                if (hero.State != HeroState.Dead && hero.State != HeroState.Captive
                    && (hero.State != HeroState.Active || hero.SettlementId != settlement.Id
                        || !string.IsNullOrEmpty(hero.PartyId) || !string.IsNullOrEmpty(hero.CaptorPartyId)
                        || !string.IsNullOrEmpty(hero.CaptorSettlementId)))
                    errors.Add(here + " is not resident and free at the settlement");
                // Every party and settlement is scanned for each governor. Any troop or prisoner
                // roster entry counts regardless of party state, while leading a party counts only
                // if the party is neither destroyed nor disbanded.
                if (hero.State != HeroState.Dead && hero.State != HeroState.Captive
                    && (state.Parties.Any(p => p.Troops.Heroes.Contains(hero.Id) || p.Prisoners.Heroes.Contains(hero.Id)
                            || (p.LeaderHeroId == hero.Id && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded))
                        || state.Settlements.Any(s => s.Garrison.Heroes.Contains(hero.Id)
                            || s.Prisoners.Heroes.Contains(hero.Id))))
                    errors.Add(here + " is also assigned to a roster or party command");
            }

            return errors;
        }
    }
}
