/*
 * Tracks which companion governs each settlement, pays that governor's wage each day, and ties a
 * tax and loyalty bonus to the payment. Assignment and recall are player commands that first build
 * a refusal message, where an empty string means allowed, and then move the hero between the
 * player party and the settlement's management record. Once a day, the code releases governors who
 * no longer meet the stationing rules, then charges each remaining governor's clan and stamps
 * GovernorPaidDay with today. GovernorActive compares that stamp against the clock, so the bonuses
 * hold only on days the wage was actually paid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>Settlement governors — one companion stationed at a fief, paid a daily wage by their clan. While stationed and paid, a governor grants the settlement a small taxation/loyalty boost.</summary>
    internal sealed class GovernorsSystem
    {
        /// <summary>
        /// Host campaign, passed in through the constructor; State is read through it on every
        /// access rather than stored here.
        /// </summary>
        private readonly Campaign C;
        internal GovernorsSystem(Campaign host) { C = host; }
        private CampaignState State => C.State;

        /// <summary>Which fief, if any, a companion currently governs.</summary>
        public Settlement GovernorAssignedSettlement(string heroId)
        {
            if (string.IsNullOrEmpty(heroId)) return null;
            // Settlements with no Management record are skipped by the null-conditional. If two
            // settlements named the same hero, only the first would be returned;
            // IsStationedGovernor rejects that case by counting matches.
            return State.Settlements.FirstOrDefault(s => s.Management?.GovernorHeroId == heroId);
        }

        /// <summary>The companion currently governing a settlement, or null if nobody does.</summary>
        public Hero SettlementGovernor(Settlement settlement) => State.Heroes.Get(settlement?.Management?.GovernorHeroId ?? "");

        /// <summary>Companions eligible for a governorship: owned, healthy, currently with you, not already governing, and not leading a party.</summary>
        public IEnumerable<Hero> GovernorCandidates() => State.Heroes.Where(h => C.IsOwnedCompanion(h) && h.CanFight && Campaign.IsPresentPartyHero(State.PlayerParty, h) && GovernorAssignedSettlement(h.Id) == null && !State.Parties.Any(p => p.LeaderHeroId == h.Id && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded)).OrderBy(h => h.Name, StringComparer.Ordinal).ThenBy(h => h.Id, StringComparer.Ordinal).ToList();

        /// <summary>The rules that make (or keep) a settlement's governor earning: it's a governed settlement, the governor is stationed there (same clan, alive, at the settlement, no party/captivity), and they govern exactly one settlement.</summary>
        internal bool IsStationedGovernor(Settlement settlement, Hero hero)
        {
            // Checks the hero's own fields before the scans of all settlements and parties below.
            // The empty-ClanId test keeps a clanless hero from matching a settlement whose owner
            // clan is also empty.
            if (!C.IsGovernedSettlement(settlement) || hero == null || hero.Occupation != HeroOccupation.Companion || hero.State != HeroState.Active || hero.ClanId != settlement.OwnerClanId || string.IsNullOrEmpty(hero.ClanId) || hero.SettlementId != settlement.Id || !string.IsNullOrEmpty(hero.PartyId) || !string.IsNullOrEmpty(hero.CaptorPartyId) || !string.IsNullOrEmpty(hero.CaptorSettlementId)) return false;
            // One governor, one place.
            if (State.Settlements.Count(s => s.Management?.GovernorHeroId == hero.Id) != 1) return false;
            // An empty PartyId is not enough on its own: the hero must also be absent from every
            // party's troop and prisoner rosters, and must not lead a party that still exists.
            if (State.Parties.Any(p => p.Troops.Heroes.Contains(hero.Id) || p.Prisoners.Heroes.Contains(hero.Id) || (p.LeaderHeroId == hero.Id && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded))) return false;
            // Also rejects a hero listed in any garrison or settlement prison, this settlement's
            // included.
            return !State.Settlements.Any(s => s.Garrison.Heroes.Contains(hero.Id) || s.Prisoners.Heroes.Contains(hero.Id));
        }

        /// <summary>A governor's stationed duties are in force: present this dawn with wages paid. One missed payday suspends the bonuses until the wages are current again.</summary>
        public bool GovernorActive(Settlement settlement)
        {
            Hero governor = SettlementGovernor(settlement);
            // CanFight is required here but not in IsStationedGovernor, so a wounded but stationed
            // governor still draws wages while granting no bonus. Example: assigned on day 5, the
            // paid day is -1, and the daily pass skips day 5; the first wage is charged on day 6,
            // and bonuses start then if the clan can pay.
            return IsStationedGovernor(settlement, governor) && governor.CanFight && settlement.Management.GovernorPaidDay == State.Clock.Day;
        }

        /// <summary>Tax multiplier while an effective governor serves: +10% taxation.</summary>
        public double GovernorTaxFactor(Settlement settlement)
        {
            // Returns 1.0 otherwise, so the result leaves whatever it multiplies unchanged.
            if (GovernorActive(settlement)) return 1.10;
            return 1.0;
        }

        /// <summary>Loyalty pressure added by an effective governor: +0.5/day.</summary>
        public double GovernorLoyaltyBonus(Settlement settlement)
        {
            // Returns 0.0 otherwise, a neutral value to add.
            if (GovernorActive(settlement)) return 0.5;
            return 0.0;
        }

        /// <summary>What the governor's wages cost per day — the stationed governor only.</summary>
        public double GovernorDailyWages(Settlement settlement)
        {
            Hero governor = SettlementGovernor(settlement);
            // A negative DailyWage is clamped to 0. The wage is reported for any stationed
            // governor, whether or not they can fight or were paid today, which matches what
            // DailyGovernors charges.
            return IsStationedGovernor(settlement, governor) ? Math.Max(0, governor.DailyWage) : 0;
        }

        /// <summary>
        /// Returns the first rule that fails, as a player-facing message. Settlement-level checks
        /// come before the vacancy check, and both come before the checks on the hero.
        /// </summary>
        public string GovernorAssignmentReason(string heroId)
        {
            string place = C.SettlementManagementReason();
            if (place.Length > 0) return place;
            if (!string.IsNullOrEmpty(C.CurrentSettlement().Management.GovernorHeroId)) return "Recall the current governor first.";
            Hero hero = State.Heroes.Get(heroId);
            if (!C.IsOwnedCompanion(hero) || !hero.CanFight || !Campaign.IsPresentPartyHero(State.PlayerParty, hero)) return "Pick a healthy companion who's with you.";
            if (GovernorAssignedSettlement(hero.Id) != null) return "Already governing somewhere.";
            if (State.Parties.Any(p => p.LeaderHeroId == hero.Id && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded)) return "A party leader has to give up command first.";
            return "";
        }

        public CommandResult AssignGovernor(string heroId)
        {
            // Rechecks the same rules, so the command cannot be used to skip them.
            string reason = GovernorAssignmentReason(heroId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Settlement settlement = C.CurrentSettlement();
            Hero hero = State.Heroes.Require(heroId);
            C.SyncSettlementManagementOwner(settlement);
            // Clears any other roles the hero holds, so they are not holding another role while
            // stationed away from the party.
            C.ClearHeroRoleAssignments(hero.Id);
            State.PlayerParty.Troops.Heroes.Remove(hero.Id);
            hero.PartyId = "";
            hero.SettlementId = settlement.Id;
            settlement.Management.GovernorHeroId = hero.Id;
            // Stamping today makes DailyGovernors skip this settlement until the next day.
            // Resetting the paid day keeps the bonuses off until the first paid dawn, which
            // matches the logged message.
            settlement.Management.LastGovernorDay = State.Clock.Day;
            settlement.Management.GovernorPaidDay = -1;
            State.AddLog(LogCategory.Economy, hero.Name + " now governs " + settlement.Name + ". Pay and duties start next dawn (" + Math.Max(0, hero.DailyWage) + " denars/day).", hero.Id, settlement.Id);
            State.Touch();
            return CommandResult.Success(hero.Name + " stays on as governor. Duties start next dawn.");
        }

        public string GovernorRecallReason()
        {
            string denied = C.CargoCommandReason();
            if (denied.Length > 0) return denied;
            Settlement settlement = C.CurrentSettlement();
            // The player party must be within 0.01 of the settlement's position and must be
            // allowed to enter it.
            if (!C.IsGovernedSettlement(settlement) || Vec2.Distance(State.PlayerParty.Position, settlement.Position) > 0.01 || !C.CanEnter(State.PlayerParty, settlement)) return "Meet the governor where they govern.";
            Hero hero = SettlementGovernor(settlement);
            // A governor who is assigned but no longer stationed gets this message; the cleanup
            // pass would release them anyway.
            if (!C.IsOwnedCompanion(hero) || !IsStationedGovernor(settlement, hero)) return "Your governor isn't here.";
            return "";
        }

        public CommandResult RecallGovernor()
        {
            string reason = GovernorRecallReason();
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Settlement settlement = C.CurrentSettlement();
            Hero hero = SettlementGovernor(settlement);
            // The record is cleared before the hero joins the party, so from then on they no
            // longer count as this settlement's governor.
            settlement.Management.GovernorHeroId = "";
            settlement.Management.GovernorPaidDay = -1;
            C.JoinCompanionToPlayerParty(hero);
            State.AddLog(LogCategory.Economy, hero.Name + " left the governorship of " + settlement.Name + " and rejoined your party.", hero.Id, settlement.Id);
            State.Touch();
            return CommandResult.Success(hero.Name + " rejoins your party. Nobody governs there now.");
        }

        /// <summary>
        /// Clears every settlement that names the hero, not just the first one, and does not move
        /// the hero. State is touched only if some record changed.
        /// </summary>
        public void ClearHeroGovernorAssignments(string heroId)
        {
            if (string.IsNullOrEmpty(heroId)) return;
            bool changed = false;
            foreach (Settlement settlement in State.Settlements.Where(s => s.Management?.GovernorHeroId == heroId))
            {
                settlement.Management.GovernorHeroId = "";
                settlement.Management.GovernorPaidDay = -1;
                changed = true;
            }
            if (changed) State.Touch();
        }

        public void ReleaseSettlementGovernor(Settlement settlement, string reason)
        {
            // The record is cleared before deciding what happens to the hero, so the settlement is
            // vacant either way.
            if (settlement?.Management == null || string.IsNullOrEmpty(settlement.Management.GovernorHeroId)) return;
            Hero governor = SettlementGovernor(settlement);
            settlement.Management.GovernorHeroId = "";
            settlement.Management.GovernorPaidDay = -1;
            // The hero is sheltered only if they are still free, physically present and
            // unrostered, yet belong to a clan other than the new owner, which is the
            // changed-hands case. Any other governor, including a missing one, just gets a log
            // entry.
            if (governor != null && governor.State == HeroState.Active && governor.SettlementId == settlement.Id && string.IsNullOrEmpty(governor.PartyId) && string.IsNullOrEmpty(governor.CaptorPartyId) && string.IsNullOrEmpty(governor.CaptorSettlementId) && !State.Parties.Any(p => p.Troops.Heroes.Contains(governor.Id) || p.Prisoners.Heroes.Contains(governor.Id)) && !State.Settlements.Any(s => s.Garrison.Heroes.Contains(governor.Id) || s.Prisoners.Heroes.Contains(governor.Id)) && governor.ClanId != settlement.OwnerClanId)
            {
                C.ShelterCompanion(governor, settlement.Position, reason);
            }
            else
            {
                State.AddLog(LogCategory.Economy, (governor?.Name ?? "The governor") + " no longer governs " + settlement.Name + " (" + reason + ").", governor?.Id ?? "", settlement.Id);
            }
            State.Touch();
        }

        public void CleanupGovernors()
        {
            foreach (Settlement settlement in State.Settlements.Where(s => !string.IsNullOrEmpty(s.Management?.GovernorHeroId)))
            {
                Hero governor = SettlementGovernor(settlement);
                // A non-null governor whose clan differs from the owner clan gets the
                // changed-hands reason; every other failure, including a missing hero, is reported
                // as unavailable.
                if (!IsStationedGovernor(settlement, governor)) ReleaseSettlementGovernor(settlement, governor != null && governor.ClanId != settlement.OwnerClanId ? "the settlement changed hands" : "the governor became unavailable");
            }
        }

        public void DailyGovernors()
        {
            // Runs the cleanup first, so wages are not charged to governors who are about to be
            // released.
            CleanupGovernors();
            bool changed = false;
            foreach (Settlement settlement in State.Settlements)
            {
                Hero governor = SettlementGovernor(settlement);
                if (!IsStationedGovernor(settlement, governor)) continue;
                SettlementManagementState management = settlement.Management;
                // Acts as a once-per-day guard: a settlement already processed today, or assigned
                // today, is skipped.
                if (management.LastGovernorDay >= State.Clock.Day) continue;
                management.LastGovernorDay = State.Clock.Day;
                // The paid stamp is reset before payment is tried, so a failed payment leaves the
                // bonuses off for the whole day.
                management.GovernorPaidDay = -1;
                changed = true;
                Clan clan = State.Clans.Get(governor.ClanId);
                long wages = Math.Max(0, governor.DailyWage);
                // Example: a wage of 30 against 25 gold charges nothing and gives no bonus today.
                // LastGovernorDay is already set, so the payment is not retried until the next
                // day.
                if (clan == null || clan.Gold < wages)
                {
                    State.AddLog(LogCategory.Warning, "The salary for " + governor.Name + " at " + settlement.Name + " couldn't be paid; no governor bonuses today.", governor.Id, settlement.Id);
                    continue;
                }
                // A zero wage skips the ledger entry but still marks the governor as paid, so the
                // bonuses apply.
                if (wages > 0) State.Transact(clan, -wages, LedgerAccount.Wages, "Governor salary: " + governor.Name + " at " + settlement.Name, false);
                management.GovernorPaidDay = State.Clock.Day;
            }
            // State is touched once after the loop, and only if some settlement was processed.
            if (changed) State.Touch();
        }
    }
}
