/*
 * Manages hero companions and authored quest hooks for a hosting Campaign, holding no state of its
 * own and reading content, rules and the campaign state through it on every call. Each companion
 * command (recruit, dismiss, rejoin, assign a role) first runs a matching Reason method, where an
 * empty string means allowed and any other text is the refusal. Only then does it change heroes,
 * rosters and role assignments, write a log entry and call State.Touch. RoleHolder settles who
 * actually fills a party role, falling back from an invalid assignment to the party engineer or
 * leader. The quest hooks place quest sites, mint named crafted weapons and pick reward soldiers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Companions: recruiting hero companions, dismissing and rejoining them,
    /// and the roles heroes hold in a party.
    /// </summary>
    internal sealed class CompanionsSystem
    {
        /// <summary>
        /// Host campaign; the three properties below fetch from it on each access, so a replaced
        /// State or Content is picked up at once.
        /// </summary>
        private readonly Campaign C;
        internal CompanionsSystem(Campaign host) { C = host; }

        private ContentDatabase Content { get { return C.Content; } }
        private CampaignRules Rules { get { return C.Rules; } }
        private CampaignState State { get { return C.State; } }

        // ------------------------------------------------------------ bootstrapping

        public void EnsureCompanions()
        {
            // A missing scenario or companion list adds no heroes, but the role-assignment repair
            // below still runs.
            ScenarioDef s = Content.Scenarios.Get(State.ScenarioId);
            var changed = false;
            // Add every scenario companion the save is missing. Existing heroes are
            // never replaced or reordered here.
            var companions = s == null ? null : s.Companions;
            if (companions == null) companions = new List<CompanionDef>();
            foreach (var c in companions)
            {
                // Skips any id already in the save, and any companion whose settlement id isn't
                // among the state's settlements, so that companion is never created.
                if (State.Heroes.Contains(c.Id) || !State.Settlements.Contains(c.Settlement)) continue;
                var h = new Hero
                {
                    Id = c.Id, Name = c.Name, Description = c.Description,
                    CultureId = c.Culture, UnitId = c.Unit,
                    Occupation = HeroOccupation.Companion,
                    SettlementId = c.Settlement,
                    HireCost = c.HireCost, DailyWage = c.DailyWage,
                    Skills = new SortedDictionary<string, int>(c.Skills, StringComparer.Ordinal),
                };
                State.Heroes.Add(h);
                // The hero is added to the state before it is initialised and given an identity;
                // identity is only given once families have started.
                C.HeroDevelopmentSystem.InitialiseHero(h);
                if ((State.Families != null && State.Families.Started)) C.GiveIdentity(h);
                changed = true;
            }
            // Party role assignments can be missing on games that predate them.
            foreach (Party party in State.Parties)
            {
                if (party.RoleAssignments == null)
                {
                    party.RoleAssignments = new Dictionary<PartyRole, string>();
                    changed = true;
                }
            }
            // Touch runs only when a hero was added or a role dictionary was created, so an
            // up-to-date save stays unmarked.
            if (changed) State.Touch();
        }

        /// <summary>Companions the clan already has.</summary>
        public int CompanionCount()
        {
            // Counts living, non-family companions in the player clan; companions with IsFamily
            // set never use up a slot.
            return State.Heroes.Count(h => h.Occupation == HeroOccupation.Companion
                && h.ClanId == State.PlayerClanId && h.State != HeroState.Dead && !h.IsFamily);
        }

        /// <summary>How many companions a clan can keep. Renown buys more.</summary>
        public int CompanionLimit()
        {
            // Each full 100 renown adds one slot: renown 250 gives base + 2, capped at
            // CompanionMaxLimit. Negative renown counts as 0, and no clan gives the base limit.
            double renown = (State.PlayerClan == null ? 0 : State.PlayerClan.Renown);
            return (int)Math.Min(Rules.CompanionMaxLimit,
                Rules.CompanionBaseLimit + Math.Floor(Math.Max(0, renown) / 100.0));
        }

        /// <summary>Only heroes actually available to recruit right now.</summary>
        public System.Collections.Generic.IEnumerable<Hero> AvailableCompanions()
        {
            // shown only where they can actually be recruited — never a list you
            // can't act on
            Settlement town = CompanionMeetingSettlement(true);
            // Empty unless the player stands in an enterable town and the general command checks
            // pass.
            if (town == null || !string.IsNullOrEmpty(CompanionCommandReason()))
                return Enumerable.Empty<Hero>();
            // Only clanless companions waiting in this town, sorted by name and then id so the
            // order is stable; ToList fixes the result at call time.
            return State.Heroes.Where(h => h.Occupation == HeroOccupation.Companion && string.IsNullOrEmpty(h.ClanId) && IsWaitingCompanion(h, town))
                .OrderBy(h => h.Name, StringComparer.Ordinal).ThenBy(h => h.Id, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Checks run from broadest to narrowest and the first failure is returned. The disguise
        /// reason is read with .Length, so a null result would throw.
        /// </summary>
        public string CompanionRecruitmentReason(string heroId)
        {
            string disguise = C.DisguiseBlockReason(); if (disguise.Length > 0) return disguise;
            string why = CompanionCommandReason();
            if (!string.IsNullOrEmpty(why)) return why;
            Settlement town = CompanionMeetingSettlement(true);
            if (town == null) return "Companions are hired in friendly towns.";
            Hero h = State.Heroes.Get(heroId);
            if (h == null || h.Occupation != HeroOccupation.Companion) return "That person isn't for hire.";
            if (!string.IsNullOrEmpty(h.ClanId)) return "Already sworn to a clan.";
            if (!IsWaitingCompanion(h, town)) return "Not in this town.";
            // The message repeats the current limit, e.g. base 3 with 250 renown reads "You can
            // have 5 companions".
            if (CompanionCount() >= CompanionLimit())
                return string.Format("You can have {0} companions; every 100 renown adds one, up to {1}.",
                    CompanionLimit(), Rules.CompanionMaxLimit);
            // PlayerClan is non-null here because CompanionCommandReason already refused when it
            // was missing.
            if (State.PlayerClan.Gold < h.HireCost) return string.Format("You need {0} denars to hire {1}.", h.HireCost, h.Name);
            return "";
        }

        /// <summary>
        /// Repeats every recruitment check, so Require and the later steps only run on a hero that
        /// passed them.
        /// </summary>
        public CommandResult RecruitCompanion(string heroId)
        {
            string refusal = CompanionRecruitmentReason(heroId);
            if (!string.IsNullOrEmpty(refusal)) return CommandResult.Fail(refusal);
            Hero h = State.Heroes.Require(heroId);
            Settlement town = CompanionMeetingSettlement(true);
            State.Transact(State.PlayerClan, -h.HireCost, LedgerAccount.CompanionHire,
                "Hired " + h.Name + " at " + town.Name, false);
            // The clan is set before the hero joins, since role eligibility checks ClanId against
            // the party's clan.
            h.ClanId = State.PlayerClanId;             // now yours
            JoinCompanionToPlayerParty(h);
            // Null-conditional so saves without wanderer data still recruit.
            State.Wanderers?.Plans?.Remove(h.Id); // used to be a wanderer, no longer
            State.AddLog(LogCategory.Recruitment, string.Format("{0} joined your clan at {1} for {2} denars ({3}/day while with the party).",
                h.Name, town.Name, h.HireCost, h.DailyWage), h.Id, town.Id);
            State.Touch();
            return CommandResult.Success(h.Name + " joins your party.");
        }

        /// <summary>
        /// Dismissal needs a town, an owned non-family companion who is active and present in the
        /// player party, and who leads no live party.
        /// </summary>
        public string CompanionDismissalReason(string heroId)
        {
            string why = CompanionCommandReason();
            if (!string.IsNullOrEmpty(why)) return why;
            if (CompanionMeetingSettlement(true) == null) return "Companions can only be let go in a friendly town.";
            Hero h = State.Heroes.Get(heroId);
            if (!IsOwnedCompanion(h)) return "That isn't one of your companions.";
            if (h.IsFamily) return h.Name + " is family, not hired help.";
            if (h.State != HeroState.Active || !IsPresentPartyHero(State.PlayerParty, h))
                return "They have to be with you to be dismissed.";
            if (State.Parties.Any(p => p.LeaderHeroId == h.Id && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded))
                return "A party leader can't be dismissed while running a party.";
            return "";
        }

        public CommandResult DismissCompanion(string heroId)
        {
            string refusal = CompanionDismissalReason(heroId);
            if (!string.IsNullOrEmpty(refusal)) return CommandResult.Fail(refusal);
            Hero h = State.Heroes.Require(heroId);
            Settlement town = CompanionMeetingSettlement(true);
            // Roles are cleared first so no party keeps an assignment for a hero who has left the
            // clan.
            ClearHeroRoleAssignments(h.Id);
            State.PlayerParty.Troops.Heroes.Remove(h.Id);
            h.ClanId = "";
            h.PartyId = "";
            h.SettlementId = town.Id;
            // The hire cost is not returned; the hero stays in the town and is handed to the
            // wanderer tracking.
            C.NoteNewWanderer(h);
            State.AddLog(LogCategory.Recruitment, h.Name + " left your clan and is staying at " + town.Name + ". No refund.",
                h.Id, town.Id);
            State.Touch();
            return CommandResult.Success(h.Name + " stays at " + town.Name + ". No refund.");
        }

        /// <summary>
        /// Unlike hiring, any enterable settlement will do, not just towns.
        /// </summary>
        public string CompanionRejoinReason(string heroId)
        {
            string why = CompanionCommandReason();
            if (!string.IsNullOrEmpty(why)) return why;
            Settlement town = CompanionMeetingSettlement(false);
            if (town == null) return "Meet them at a friendly settlement to take them back.";
            Hero h = State.Heroes.Get(heroId);
            if (!IsOwnedCompanion(h)) return "That isn't one of your companions.";
            if (C.GovernorAssignedSettlement(heroId) != null) return "Recall this governor from the settlement first.";
            QuestState delegated = C.DelegatedQuestOf(heroId);
            // 1440 minutes make a day and days count from 1: a due minute of 3000 gives 3000 /
            // 1440 + 1 = day 3 with integer division.
            if (delegated != null)
                return "They're away on a task (" + delegated.Title + "), back about day "
                    + (delegated.DelegateDueMinute / 1440 + 1) + ".";
            // Also requires the hero to be at this exact settlement, free of parties and
            // captivity.
            if (!IsWaitingCompanion(h, town)) return "They're not waiting here.";
            return "";
        }

        public CommandResult RejoinCompanion(string heroId)
        {
            string refusal = CompanionRejoinReason(heroId);
            if (!string.IsNullOrEmpty(refusal)) return CommandResult.Fail(refusal);
            Hero h = State.Heroes.Require(heroId);
            // Captured before the join clears SettlementId, so the log can still name where they
            // rejoined.
            string settlement = h.SettlementId;
            JoinCompanionToPlayerParty(h);
            State.AddLog(LogCategory.Recruitment, h.Name + " rejoined your party.", h.Id, settlement);
            State.Touch();
            return CommandResult.Success(h.Name + " rejoins your party. No new fee.");
        }

        // ------------------------------------------------------------ roles

        public string PartyRoleAssignmentReason(PartyRole role, string heroId)
        {
            // An empty heroId means clearing the role and is allowed once the general checks and
            // role check pass. IsDefined stops out-of-range casts of the enum.
            string why = CompanionCommandReason();
            if (!string.IsNullOrEmpty(why)) return why;
            if (!Enum.IsDefined(typeof(PartyRole), role)) return "Unknown party role.";
            if (string.IsNullOrEmpty(heroId)) return "";
            Party p = State.PlayerParty;
            Hero h = State.Heroes.Get(heroId);
            if (!IsEligibleRoleHero(p, h)) return "Pick a healthy hero who's in your party.";
            // A hero may hold only one role; giving their current role to them again passes
            // because that role's own entry is excluded.
            if (p.RoleAssignments != null && p.RoleAssignments.Any(a => a.Key != role && a.Value == h.Id))
                return "This hero already has a role. Clear it first.";
            return "";
        }

        public CommandResult AssignPartyRole(PartyRole role, string heroId)
        {
            string refusal = PartyRoleAssignmentReason(role, heroId);
            if (!string.IsNullOrEmpty(refusal)) return CommandResult.Fail(refusal);
            Party p = State.PlayerParty;
            // Creates the dictionary if missing, so assigning never depends on EnsureCompanions
            // having run.
            if (p.RoleAssignments == null) p.RoleAssignments = new Dictionary<PartyRole, string>();
            if (string.IsNullOrEmpty(heroId)) p.RoleAssignments.Remove(role);
            else p.RoleAssignments[role] = heroId;
            // After clearing, the message reports the fallback holder from RoleHolder, not the
            // removed hero.
            Hero holder = RoleHolder(p, role);
            string message = string.IsNullOrEmpty(heroId)
                ? string.Format("{0} assignment cleared; {1}.", role,
                    holder == null ? "no healthy leader is available" : holder.Name + " covers the role")
                : holder.Name + " is now your " + role.ToString().ToLowerInvariant() + ".";
            State.AddLog(LogCategory.Info, message, heroId, p.Id);
            State.Touch();
            return CommandResult.Success(message);
        }

        /// <summary>
        /// Destroyed or disbanded parties and undefined roles have no holder.
        /// </summary>
        public Hero RoleHolder(Party party, PartyRole role)
        {
            if (party == null || !Enum.IsDefined(typeof(PartyRole), role)
                || party.State == PartyState.Destroyed || party.State == PartyState.Disbanded) return null;
            string heroId;
            if (party.RoleAssignments != null && party.RoleAssignments.TryGetValue(role, out heroId))
            {
                Hero assigned = State.Heroes.Get(heroId);
                // An assigned hero counts only while eligible and holding exactly one role in this
                // party. A captured or wounded assignee is passed over and the fallback applies.
                if (IsEligibleRoleHero(party, assigned) && party.RoleAssignments.Count(a => a.Value == heroId) == 1)
                    return assigned;
            }
            // without a valid assignment the engineer falls back to the party's
            // engineer, every other role to the party leader
            if (role == PartyRole.Engineer)
            {
                Hero eng = C.SkillTrainingSystem.PartyEngineer(party);
                return IsEligibleRoleHero(party, eng) ? eng : null;
            }
            Hero leader = State.Heroes.Get(party.LeaderHeroId);
            return IsEligibleRoleHero(party, leader) ? leader : null;
        }

        public static string RoleSkillId(PartyRole role)
        {
            // Every role not listed here, including any added to the enum later, maps to
            // stewardship.
            switch (role)
            {
                case PartyRole.Scout: return "scouting";
                case PartyRole.Surgeon: return "medicine";
                case PartyRole.Engineer: return "engineering";
                default: return "stewardship";
            }
        }

        public int RoleSkill(Party party, PartyRole role)
        {
            Hero holder = RoleHolder(party, role);
            // Clamped to 0–300; with no holder the skill is 0.
            return Math.Max(0, Math.Min(300, holder == null ? 0 : holder.Skill(RoleSkillId(role))));
        }

        public void ClearHeroRoleAssignments(string heroId)
        {
            // Matching roles are copied with ToList before removal, because removing keys while
            // enumerating the dictionary would throw. All parties are searched, not just the
            // player's.
            foreach (Party party in State.Parties)
                if (party.RoleAssignments != null)
                    foreach (PartyRole role in party.RoleAssignments
                        .Where(a => a.Value == heroId).Select(a => a.Key).ToList())
                        party.RoleAssignments.Remove(role);
        }

        // ------------------------------------------------------------ helpers

        internal string CompanionCommandReason()
        {
            // Shared gate for all companion commands: the campaign must be free, and the clan,
            // party state and player hero must allow action.
            CommandResult busy = C.RequireFree();
            if (!busy.Ok) return busy.Message;
            if (State.PlayerClan == null) return "You have no clan.";
            if (State.PlayerParty.State != PartyState.Active && State.PlayerParty.State != PartyState.InSettlement)
                return "Can't manage companions right now.";
            if (State.PlayerHero == null || State.PlayerHero.State != HeroState.Active)
                return "You're not free to manage companions.";
            return "";
        }

        internal Settlement CompanionMeetingSettlement(bool townOnly)
        {
            Settlement current = C.CurrentSettlement(); Party party = State.PlayerParty;
            // A town-only caller gets null in villages or castles. The 0.01 slack lets a party
            // resting exactly on the enter radius count as inside despite floating-point rounding.
            if (current == null || (townOnly && current.Type != SettlementType.Town) || !C.CanEnter(party, current)) return null;
            return Vec2.Distance(party.Position, current.Position) <= Rules.SettlementEnterRadius + 0.01 ? current : null;
        }

        internal bool IsOwnedCompanion(Hero hero)
        {
            return hero != null && hero.Occupation == HeroOccupation.Companion && hero.ClanId == State.PlayerClanId;
        }

        internal bool IsWaitingCompanion(Hero hero, Settlement settlement)
        {
            // Scans every party and settlement roster, so a hero listed in any troop, garrison or
            // prisoner roster is not waiting, even if their own fields look free.
            return hero.State == HeroState.Active && hero.SettlementId == settlement.Id
                && string.IsNullOrEmpty(hero.PartyId) && string.IsNullOrEmpty(hero.CaptorPartyId)
                && string.IsNullOrEmpty(hero.CaptorSettlementId)
                && !State.Parties.Any(p => p.Troops.Heroes.Contains(hero.Id) || p.Prisoners.Heroes.Contains(hero.Id))
                && !State.Settlements.Any(s => s.Garrison.Heroes.Contains(hero.Id) || s.Prisoners.Heroes.Contains(hero.Id));
        }

        internal static bool IsPresentPartyHero(Party party, Hero hero)
        {
            // Both the hero's PartyId and the party's troop roster must agree, and the hero must
            // not be held captive.
            return party != null && hero != null && hero.PartyId == party.Id && party.Troops.Heroes.Contains(hero.Id)
                && string.IsNullOrEmpty(hero.CaptorPartyId) && string.IsNullOrEmpty(hero.CaptorSettlementId);
        }

        internal bool IsEligibleRoleHero(Party party, Hero hero)
        {
            // Other parties accept any fighting clan hero present. In the player party, only the
            // player hero or an owned companion qualifies.
            return hero != null && hero.CanFight && IsPresentPartyHero(party, hero) && hero.ClanId == party.ClanId
                && (party.Id != State.PlayerPartyId || hero.Id == State.PlayerHeroId || IsOwnedCompanion(hero));
        }

        internal void JoinCompanionToPlayerParty(Hero hero)
        {
            // Role assignments are dropped first so a role held elsewhere doesn't carry over.
            // Clearing SettlementId keeps the hero from also counting as waiting in a town.
            ClearHeroRoleAssignments(hero.Id);
            hero.PartyId = State.PlayerPartyId;
            hero.SettlementId = "";
            State.PlayerParty.Troops.Heroes.Add(hero.Id);
        }
    }

    // ------------------------------------------------------------ linked quests

    /// <summary>
    /// The hooks authored story quests use to reach the rest of the campaign.
    /// </summary>
    internal sealed class QuestChainsSystem
    {
        /// <summary>
        /// Host campaign; like the companion system, all state is read through it.
        /// </summary>
        private readonly Campaign C;
        internal QuestChainsSystem(Campaign host) { C = host; }

        private ContentDatabase Content { get { return C.Content; } }
        private CampaignState State { get { return C.State; } }

        /// <summary>Put a special quest's site near the given point, tied to the closest settlement.</summary>
        internal DiscoverySite NewQuestSite(QuestState q, SiteKind kind, string name, Vec2 near,
            double min, double max, RandomStream rng)
        {
            // Region is the nearest non-hideout settlement to the chosen spot, with ties broken by
            // id; it is an empty string when there is none.
            Vec2   spot   = C.QuestSpotNear(near, min, max, rng);
            Settlement region = State.Settlements.Where(s => s.Type != SettlementType.Hideout)
                .OrderBy(s => Vec2.Distance(s.Position, spot)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
            DiscoverySite site = new DiscoverySite
            {
                Id = "site." + q.Id + "." + (State.Quests.Sites.Count(x => x.QuestId == q.Id) + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), Kind = kind, Name = name,
                Position = spot, RegionSettlementId = region == null ? "" : region.Id,
                QuestId = q.Id, Found = true, FoundMinute = State.Clock.Minute,
            };
            State.Quests.Sites.Add(site);
            return site;
        }

        /// <summary>
        /// Make a weapon, give it the name asked for, and put it in the player
        /// party's equipment.
        /// </summary>
        internal string GiveRelicWeapon(string name, RandomStream rng)
        {
            // Smithing fields are ensured before State.Smithing is read or written.
            C.EnsureSmithingFields();
            CraftedWeaponState w = C.WeaponPrize(rng).Weapon;
            if (!string.IsNullOrEmpty(name)) w.Name = name;
            // The counter is post-incremented, so each relic takes a fresh number and overrides
            // whatever id the prize carried.
            w.Id = "crafted." + (State.Smithing.NextWeaponNumber++).ToString(System.Globalization.CultureInfo.InvariantCulture);
            State.Smithing.Weapons[w.Id] = w;
            SortedDictionary<string, int> equipment = State.PlayerParty.Equipment;
            int count;
            // Adds one to any existing count of this id, starting from zero.
            equipment[w.Id] = (equipment.TryGetValue(w.Id, out count) ? count : 0) + 1;
            return OwnedItems.CraftedName(w);
        }

        /// <summary>
        /// A soldier of this culture for a reward — rare or elite if asked, the
        /// highest tier within the cap, on foot and taking a single slot. None if
        /// the culture has no such soldier at all.
        /// </summary>
        internal UnitDef CultureSoldier(string cultureId, int maxTier, bool rare)
        {
            // Rare also accepts Elite. The highest tier within the cap wins, with ties broken by
            // id; the result is null when no foot soldier with one slot or fewer fits.
            return Content.Units.Where(u => u.Culture == cultureId && u.Tier <= maxTier && !u.Mounted
                    && u.Slots <= 1 && (!rare || u.Rarity == UnitRarity.Rare || u.Rarity == UnitRarity.Elite))
                .OrderByDescending(u => u.Tier).ThenBy(u => u.Id, StringComparer.Ordinal).FirstOrDefault();
        }
    }
}
