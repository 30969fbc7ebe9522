/*
 * Manages hireable companion heroes for the player's clan. It seeds them from the scenario
 * definition, checks whether hiring, dismissal, rejoining and party-role changes are allowed, and
 * applies those changes to the shared CampaignState through the host campaign. Each public command
 * first calls its matching reason method, which returns an empty string when the action is
 * allowed, and every command that changes state ends with State.Touch. Every reason method
 * consults CompanionCommandReason, so a player who isn't free, has no clan or isn't active is
 * blocked from all companion actions. Role lookups use an explicit assignment if one is valid, and
 * otherwise fall back to the party leader, or for engineering to the engineer found by the
 * skill-training system.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>Recruitable companions: custom heroes waiting in friendly towns who can be hired
    /// into the player's clan and party, dismissed, taken back, and given party roles.</summary>
    internal sealed class CompanionsSystem
    {
        /// <summary>
        /// Host campaign that supplies content, rules and state, plus the cross-system helpers
        /// (identity, wanderers, governors, delegated quests).
        /// </summary>
        readonly TabsBannerlord.Core.Campaign.Campaign C;
        internal CompanionsSystem(TabsBannerlord.Core.Campaign.Campaign host) { C = host; }
        ContentDatabase Content => C.Content;
        CampaignRules Rules => C.Rules;
        CampaignState State => C.State;

        /// <summary>
        /// Safe to call repeatedly: only missing companions are created, only null role maps are
        /// filled, and state is touched only if something changed.
        /// </summary>
        public void EnsureCompanions()
        {
            var def = Content.Scenarios.Get(State.ScenarioId);
            var changed = false;
            foreach (var companion in def?.Companions ?? new List<CompanionDef>())
            {
                // Skips companions already in state, so hired or moved heroes are never recreated.
                // Also skips any whose home settlement isn't in this campaign.
                if (State.Heroes.Contains(companion.Id) || !State.Settlements.Contains(companion.Settlement)) continue;
                // Skills are copied into a new ordinal-sorted dictionary, so the hero never shares
                // the scenario definition's dictionary and iterates in a fixed order.
                var hero = new Hero
                {
                    Id = companion.Id, Name = companion.Name, Description = companion.Description,
                    CultureId = companion.Culture, UnitId = companion.Unit,
                    Occupation = HeroOccupation.Companion, SettlementId = companion.Settlement,
                    HireCost = companion.HireCost, DailyWage = companion.DailyWage,
                    Skills = new SortedDictionary<string, int>(companion.Skills, StringComparer.Ordinal)
                };
                State.Heroes.Add(hero);
                // Development is initialised before identity is given, and identity is given only
                // once the family system has started.
                C.HeroDevelopmentSystem.InitialiseHero(hero);
                if (State.Families?.Started == true) C.GiveIdentity(hero);
                changed = true;
            }
            foreach (var party in State.Parties)
            {
                // Backfills parties whose role map is null so later role code can read it without
                // null checks.
                if (party.RoleAssignments != null) continue;
                party.RoleAssignments = new Dictionary<PartyRole, string>();
                changed = true;
            }
            if (changed) State.Touch();
        }

        #region Companion management
        /// <summary>
        /// Counts living, non-family companions of the player's clan, whether they are in the party
        /// or waiting elsewhere.
        /// </summary>
        public int CompanionCount() => State.Heroes.Count(h =>
            h.Occupation == HeroOccupation.Companion && h.ClanId == State.PlayerClanId &&
            h.State != HeroState.Dead && !h.IsFamily);

        /// <summary>
        /// Negative or missing renown counts as zero. For example, with a base limit of 3 and a
        /// maximum of 10, renown 250 adds floor(2.5) = 2, giving 5, and renown 2000 would give 23
        /// but is capped at 10.
        /// </summary>
        public int CompanionLimit() =>
            (int)Math.Min(Rules.CompanionMaxLimit,
                Rules.CompanionBaseLimit + Math.Floor(Math.Max(0, State.PlayerClan?.Renown ?? 0) / 100.0));

        public IEnumerable<Hero> AvailableCompanions()
        {
            // Returns nothing unless the player stands in a friendly town and may manage
            // companions. Results are sorted by name then id for a stable order.
            var town = CompanionMeetingSettlement(true);
            if (town == null || !string.IsNullOrEmpty(CompanionCommandReason())) return Enumerable.Empty<Hero>();
            return State.Heroes.Where(h =>
                    h.Occupation == HeroOccupation.Companion && string.IsNullOrEmpty(h.ClanId) &&
                    IsWaitingCompanion(h, town))
                .OrderBy(h => h.Name, StringComparer.Ordinal).ThenBy(h => h.Id, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Checks run in order and the first failure's message is returned, so disguise problems
        /// take priority over every other reason.
        /// </summary>
        public string CompanionRecruitmentReason(string heroId)
        {
            var disguise = C.DisguiseBlockReason();
            if (disguise.Length > 0) return disguise;
            var reason = CompanionCommandReason();
            if (!string.IsNullOrEmpty(reason)) return reason;
            var town = CompanionMeetingSettlement(true);
            if (town == null) return "Companions are hired in friendly towns.";
            var hero = State.Heroes.Get(heroId);
            if (hero == null || hero.Occupation != HeroOccupation.Companion)
                return "That person isn't for hire.";
            if (!string.IsNullOrEmpty(hero.ClanId)) return "Already sworn to a clan.";
            if (!IsWaitingCompanion(hero, town)) return "Not in this town.";
            if (CompanionCount() >= CompanionLimit())
                return $"You can have {CompanionLimit()} companions; every 100 renown adds one, up to {Rules.CompanionMaxLimit}.";
            // PlayerClan is non-null here because CompanionCommandReason already rejected a
            // missing clan.
            if (State.PlayerClan.Gold < hero.HireCost)
                return $"You need {hero.HireCost} denars to hire {hero.Name}.";
            return "";
        }

        /// <summary>Hire a companion from a town square: one-time fee, joins the player's party.</summary>
        public CommandResult RecruitCompanion(string heroId)
        {
            var reason = CompanionRecruitmentReason(heroId);
            if (!string.IsNullOrEmpty(reason)) return CommandResult.Fail(reason);
            var hero = State.Heroes.Require(heroId);
            // Non-null because the reason check already found this town with the same arguments.
            var town = CompanionMeetingSettlement(true)!;
            // Deducts the one-time fee. The daily wage quoted in the log is not charged here.
            State.Transact(State.PlayerClan, -hero.HireCost, LedgerAccount.CompanionHire,
                "Hired " + hero.Name + " at " + town.Name);
            hero.ClanId = State.PlayerClanId;
            JoinCompanionToPlayerParty(hero);
            // A hired hero drops any pending wanderer plan so it won't act on them.
            State.Wanderers?.Plans?.Remove(hero.Id);
            State.AddLog(LogCategory.Recruitment,
                $"{hero.Name} joined your clan at {town.Name} for {hero.HireCost} denars ({hero.DailyWage}/day while with the party).",
                hero.Id, town.Id);
            State.Touch();
            return CommandResult.Success(hero.Name + " joins your party.");
        }

        public string CompanionDismissalReason(string heroId)
        {
            var reason = CompanionCommandReason();
            if (!string.IsNullOrEmpty(reason)) return reason;
            // Dismissal, like hiring, needs a town. Rejoining accepts any friendly settlement.
            if (CompanionMeetingSettlement(true) == null) return "Companions can only be let go in a friendly town.";
            var hero = State.Heroes.Get(heroId);
            if (!IsOwnedCompanion(hero)) return "That isn't one of your companions.";
            // The hero is non-null because IsOwnedCompanion passed.
            if (hero!.IsFamily) return hero.Name + " is family, not hired help.";
            if (hero.State != HeroState.Active || !IsPresentPartyHero(State.PlayerParty, hero))
                return "They have to be with you to be dismissed.";
            // Leaders of any party that is neither destroyed nor disbanded are refused, not only
            // leaders of the player party.
            if (State.Parties.Any(p => p.LeaderHeroId == hero.Id &&
                    p.State != PartyState.Destroyed && p.State != PartyState.Disbanded))
                return "A party leader can't be dismissed while running a party.";
            return "";
        }

        /// <summary>Dismiss a companion in a friendly town — no refund, and they stay where they
        /// are instead of vanishing from the scenario.</summary>
        public CommandResult DismissCompanion(string heroId)
        {
            var reason = CompanionDismissalReason(heroId);
            if (!string.IsNullOrEmpty(reason)) return CommandResult.Fail(reason);
            var hero = State.Heroes.Require(heroId);
            var town = CompanionMeetingSettlement(true)!;
            // Roles are cleared first so no party keeps an assignment pointing at a hero who has
            // left.
            ClearHeroRoleAssignments(hero.Id);
            State.PlayerParty.Troops.Heroes.Remove(hero.Id);
            // Clearing clan and party and setting the town makes the hero satisfy
            // IsWaitingCompanion, so they can be hired again for the full fee.
            hero.ClanId = "";
            hero.PartyId = "";
            hero.SettlementId = town.Id;
            C.NoteNewWanderer(hero);
            State.AddLog(LogCategory.Recruitment,
                hero.Name + " left your clan and is staying at " + town.Name + ". No refund.",
                hero.Id, town.Id);
            State.Touch();
            return CommandResult.Success(hero.Name + " stays at " + town.Name + ". No refund.");
        }

        /// <summary>Why a companion of the player's clan waiting at a friendly settlement can't
        /// be taken back into the party; empty when they can.</summary>
        public string CompanionRejoinReason(string heroId)
        {
            var reason = CompanionCommandReason();
            if (!string.IsNullOrEmpty(reason)) return reason;
            // Passing false accepts castles and other friendly settlement types, not only towns.
            var town = CompanionMeetingSettlement(false);
            if (town == null) return "Meet them at a friendly settlement to take them back.";
            var hero = State.Heroes.Get(heroId);
            if (!IsOwnedCompanion(hero)) return "That isn't one of your companions.";
            if (C.GovernorAssignedSettlement(heroId) != null)
                return "Recall this governor from the settlement first.";
            var delegated = C.DelegatedQuestOf(heroId);
            if (delegated != null)
                return "They're away on a task (" + delegated.Title + "), back about day " +
                       (delegated.DelegateDueMinute / 1440L + 1) + ".";
            // The hero is non-null because IsOwnedCompanion passed.
            if (!IsWaitingCompanion(hero!, town)) return "They're not waiting here.";
            return "";
        }

        public CommandResult RejoinCompanion(string heroId)
        {
            var reason = CompanionRejoinReason(heroId);
            if (!string.IsNullOrEmpty(reason)) return CommandResult.Fail(reason);
            var hero = State.Heroes.Require(heroId);
            // The settlement is captured before JoinCompanionToPlayerParty clears it, so the log
            // can still name it.
            var from = hero.SettlementId;
            JoinCompanionToPlayerParty(hero);
            State.AddLog(LogCategory.Recruitment, hero.Name + " rejoined your party.", hero.Id, from);
            State.Touch();
            return CommandResult.Success(hero.Name + " rejoins your party. No new fee.");
        }
        #endregion

        #region Party roles
        public string PartyRoleAssignmentReason(PartyRole role, string? heroId)
        {
            var reason = CompanionCommandReason();
            if (!string.IsNullOrEmpty(reason)) return reason;
            // Rejects integer values cast to PartyRole that match no member.
            if (!Enum.IsDefined(typeof(PartyRole), role)) return "Unknown party role.";
            // A null or empty hero id means clearing the role, which needs no hero checks.
            if (string.IsNullOrEmpty(heroId)) return "";
            var party = State.PlayerParty;
            var hero = State.Heroes.Get(heroId);
            if (!IsEligibleRoleHero(party, hero))
                return "Pick a healthy hero who's in your party.";
            // A hero may hold only one role. Reassigning them to the role they already hold is
            // allowed.
            if (party.RoleAssignments != null &&
                party.RoleAssignments.Any(a => a.Key != role && a.Value == hero!.Id))
                return "This hero already has a role. Clear it first.";
            return "";
        }

        /// <summary>Explicit player-party officer assignment. Roles fall back to the party leader
        /// when the assigned officer is unavailable; engineering falls back to the party's
        /// engineer instead.</summary>
        public CommandResult AssignPartyRole(PartyRole role, string? heroId)
        {
            var reason = PartyRoleAssignmentReason(role, heroId);
            if (!string.IsNullOrEmpty(reason)) return CommandResult.Fail(reason);
            var party = State.PlayerParty;
            party.RoleAssignments ??= new Dictionary<PartyRole, string>();
            if (string.IsNullOrEmpty(heroId)) party.RoleAssignments.Remove(role);
            else party.RoleAssignments[role] = heroId!;
            // The holder is read after the change, so a cleared role reports whoever now covers it
            // by fallback.
            var holder = RoleHolder(party, role);
            var message = string.IsNullOrEmpty(heroId)
                ? $"{role} assignment cleared; {(holder == null ? "no healthy leader is available" : $"{holder.Name} covers the role")}."
                : $"{holder!.Name} is now your {role.ToString().ToLowerInvariant()}.";
            State.AddLog(LogCategory.Info, message, heroId!, party.Id);
            State.Touch();
            return CommandResult.Success(message);
        }

        /// <summary>
        /// Returns null for missing, destroyed or disbanded parties and for undefined roles.
        /// </summary>
        public Hero? RoleHolder(Party? party, PartyRole role)
        {
            if (party == null || !Enum.IsDefined(typeof(PartyRole), role) ||
                party.State == PartyState.Destroyed || party.State == PartyState.Disbanded) return null;
            if (party.RoleAssignments != null &&
                party.RoleAssignments.TryGetValue(role, out var assignedHeroId))
            {
                var assigned = State.Heroes.Get(assignedHeroId);
                // An assignment counts only if that hero appears once in the map. If one id holds
                // both Scout and Surgeon, both roles ignore it and fall back.
                if (IsEligibleRoleHero(party, assigned) &&
                    party.RoleAssignments.Count(a => a.Value == assignedHeroId) == 1) return assigned;
            }
            // Engineering never falls back to the leader. If the party engineer isn't eligible,
            // the role has no holder.
            if (role == PartyRole.Engineer)
            {
                var engineer = C.SkillTrainingSystem.PartyEngineer(party);
                return IsEligibleRoleHero(party, engineer) ? engineer : null;
            }
            var leader = State.Heroes.Get(party.LeaderHeroId);
            return IsEligibleRoleHero(party, leader) ? leader : null;
        }

        /// <summary>
        /// Each role not listed here, including future ones, maps to stewardship.
        /// </summary>
        public static string RoleSkillId(PartyRole role) => role switch
        {
            PartyRole.Scout => "scouting",
            PartyRole.Surgeon => "medicine",
            PartyRole.Engineer => "engineering",
            _ => "stewardship",
        };

        /// <summary>
        /// Clamps the holder's skill to 0–300. With no holder the result is 0.
        /// </summary>
        public int RoleSkill(Party? party, PartyRole role) =>
            Math.Max(0, Math.Min(300, RoleHolder(party, role)?.Skill(RoleSkillId(role)) ?? 0));

        public void ClearHeroRoleAssignments(string heroId)
        {
            foreach (var party in State.Parties)
            {
                if (party.RoleAssignments == null) continue;
                // The matching keys are copied to a list first, because removing entries while
                // enumerating the dictionary would throw. Every party is scanned, not only the
                // player's.
                foreach (var role in party.RoleAssignments
                    .Where(a => a.Value == heroId)
                    .Select(a => a.Key)
                    .ToList()) party.RoleAssignments.Remove(role);
            }
        }
        #endregion

        #region Helpers
        internal string CompanionCommandReason()
        {
            // The general free-to-act check runs first, and its message wins.
            var free = C.RequireFree();
            if (!free.Ok) return free.Message;
            if (State.PlayerClan == null) return "You have no clan.";
            if (State.PlayerParty.State != PartyState.Active &&
                State.PlayerParty.State != PartyState.InSettlement)
                return "Can't manage companions right now.";
            if (State.PlayerHero == null || State.PlayerHero.State != HeroState.Active)
                return "You're not free to manage companions.";
            return "";
        }

        internal Settlement? CompanionMeetingSettlement(bool townOnly)
        {
            var settlement = C.CurrentSettlement();
            var player = State.PlayerParty;
            // Requires a current, enterable settlement and, when townOnly is true, a town.
            if (settlement == null || (townOnly && settlement.Type != SettlementType.Town) || !C.CanEnter(player, settlement)) return null;
            // The 0.01 margin keeps a party parked exactly on the entry radius from failing the
            // test through floating-point rounding.
            return Vec2.Distance(player.Position, settlement.Position) <= Rules.SettlementEnterRadius + 0.01
                ? settlement : null;
        }

        internal bool IsOwnedCompanion(Hero? hero) =>
            hero != null && hero.Occupation == HeroOccupation.Companion && hero.ClanId == State.PlayerClanId;

        /// <summary>
        /// A waiting hero is active, located here and has no party or captor. They also appear in
        /// no party's troops or prisoners and no settlement's garrison or prisoners. The check
        /// scans every party and settlement.
        /// </summary>
        internal bool IsWaitingCompanion(Hero hero, Settlement settlement) =>
            hero.State == HeroState.Active && hero.SettlementId == settlement.Id &&
            string.IsNullOrEmpty(hero.PartyId) &&
            string.IsNullOrEmpty(hero.CaptorPartyId) && string.IsNullOrEmpty(hero.CaptorSettlementId) &&
            !State.Parties.Any(p => p.Troops.Heroes.Contains(hero.Id) || p.Prisoners.Heroes.Contains(hero.Id)) &&
            !State.Settlements.Any(s => s.Garrison.Heroes.Contains(hero.Id) || s.Prisoners.Heroes.Contains(hero.Id));

        /// <summary>
        /// Requires both the hero's PartyId and the party's troop roster to agree, and the hero to
        /// be free of any captor.
        /// </summary>
        internal static bool IsPresentPartyHero(Party? party, Hero? hero) =>
            party != null && hero != null && hero.PartyId == party.Id &&
            party.Troops.Heroes.Contains(hero.Id) &&
            string.IsNullOrEmpty(hero.CaptorPartyId) && string.IsNullOrEmpty(hero.CaptorSettlementId);

        /// <summary>
        /// The party is non-null because IsPresentPartyHero passed. In the player's party only the
        /// player hero and owned companions qualify, while other parties accept any fighting hero
        /// of their clan.
        /// </summary>
        internal bool IsEligibleRoleHero(Party? party, Hero? hero) =>
            hero != null && hero.CanFight && IsPresentPartyHero(party, hero) &&
            hero.ClanId == party!.ClanId &&
            (party.Id != State.PlayerPartyId || hero.Id == State.PlayerHeroId || IsOwnedCompanion(hero));

        internal void JoinCompanionToPlayerParty(Hero hero)
        {
            // Old role assignments are dropped before joining, so stale roles from another party
            // can't carry over. The settlement is cleared because the hero now travels with the
            // party.
            ClearHeroRoleAssignments(hero.Id);
            hero.PartyId = State.PlayerPartyId;
            hero.SettlementId = "";
            State.PlayerParty.Troops.Heroes.Add(hero.Id);
        }

        #endregion
    }
}
