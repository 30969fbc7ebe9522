/*
 * Hero and quest rules for a campaign, split into two helpers that each hold the host Campaign and
 * work on its shared State. On the progression side, role work and daily grants are capped per
 * skill per clock day in the hero's RoleTrainingEarned map. They then pass into skill experience,
 * which levels skills and passes experience on to hero levels. Perk eligibility is worked out once
 * in HeroPerkChoiceReason, and both choosing and listing perks reuse it. The quest helper places
 * found sites near a point, adds crafted relic weapons to the player party's equipment, and picks
 * a culture's foot soldier from content.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // Campaign sub-system component: hero progression, skill XP, training and perks.
    internal sealed class ProgressionSystem
    {
        private readonly Campaign C;

        internal ProgressionSystem(Campaign host) { C = host; }

        private CampaignState State => C.State;

        /// <summary>
        /// Replaces any null progression collection with an empty ordinal-keyed one, and calls
        /// Touch only when at least one hero was actually changed.
        /// </summary>
        public void EnsureHeroProgressionFields()
        {
            bool changed = false;
            foreach (var h in State.Heroes)
            {
                if (h.Perks == null) { h.Perks = new List<string>(); changed = true; }
                if (h.SkillFocus == null) { h.SkillFocus = new SortedDictionary<string, int>(StringComparer.Ordinal); changed = true; }
                if (h.SkillXpRemainders == null) { h.SkillXpRemainders = new SortedDictionary<string, double>(StringComparer.Ordinal); changed = true; }
                if (h.RoleTrainingEarned == null) { h.RoleTrainingEarned = new SortedDictionary<string, double>(StringComparer.Ordinal); changed = true; }
            }
            if (changed) State.Touch();
        }

        /// <summary>
        /// Level is clamped to 1..50 and the cost is 125·L·(L−1), so level 1 needs 0, level 2 needs
        /// 250, level 3 needs 750 and level 50 needs 306250.
        /// </summary>
        public static long HeroXpForLevel(int level)
        {
            int clamped = Math.Max(1, Math.Min(50, level));
            return 125L * clamped * (clamped - 1);
        }

        /// <summary>
        /// Steps up while the next level's threshold is met; for example 800 XP gives level 3,
        /// because 750 ≤ 800 &lt; 1500. Negative XP stays at level 1.
        /// </summary>
        public static int HeroLevelForXp(long xp)
        {
            int level = 1;
            while (level < 50 && xp >= HeroXpForLevel(level + 1)) level++;
            return level;
        }

        public double HeroBattleHealthBonus(string heroId)
        {
            Hero h = string.IsNullOrEmpty(heroId) ? null : State.Heroes.Get(heroId);
            // Each level above 1 adds 0.02, and a negative perk value is ignored, so a level 5
            // hero with no perk gets 0.08.
            return h == null ? 0.0 : (HeroLevel(h) - 1) * 0.02 + Math.Max(0.0, C.PersonalPerk(h, PerkEffect.HeroHealth, null));
        }
        public int HeroLevel(Hero hero)
        {
            // Takes the higher of the XP-derived level and the stored, clamped Level, so a stored
            // level is never lowered by low XP.
            return hero == null ? 1 : Math.Max(HeroLevelForXp(hero.Xp), Math.Max(1, Math.Min(50, hero.Level)));
        }

        public void GrantHeroExperience(Hero hero, int xp)
        {
            if (!CanEarnExperience(hero) || xp <= 0) return;
            long current = Math.Max(0, hero.Xp);
            // Negative stored XP is treated as zero, and the sum saturates at long.MaxValue
            // instead of overflowing.
            hero.Xp = xp > long.MaxValue - current ? long.MaxValue : current + xp;
            hero.Level = HeroLevel(hero);
        }
        public void GrantSkillExperience(Hero hero, string skill, double xp, bool grantHeroXp = true)
        {
            // Only living, active heroes, known skill ids and positive finite amounts count;
            // anything else is dropped silently.
            if (!CanEarnExperience(hero) || !SkillIds.All.Contains(skill) || !PositiveFinite(xp))
                return;
            if (hero.SkillXpRemainders == null) hero.SkillXpRemainders = new SortedDictionary<string, double>(StringComparer.Ordinal);
            int value; hero.Skills.TryGetValue(skill, out value);
            // A skill already at the 300 cap is normalised and its fraction dropped, and no hero
            // XP is granted.
            if (value >= 300) { hero.Skills[skill] = 300; hero.SkillXp[skill] = 0; hero.SkillXpRemainders.Remove(skill); return; }
            double carried; hero.SkillXpRemainders.TryGetValue(skill, out carried);
            // The stored fraction must lie in [0,1); a corrupt value is discarded instead of being
            // added.
            if (double.IsNaN(carried) || double.IsInfinity(carried) || carried < 0 || carried >= 1) carried = 0;
            // Scaled XP is the grant times the learning rate times (1 + Learning perk), capped at
            // int.MaxValue, plus the carried fraction.
            double raw = Math.Min(int.MaxValue, Math.Min(int.MaxValue, xp) * C.HeroLearningRate(hero, skill)
                * (1.0 + Math.Max(0.0, C.PersonalPerk(hero, PerkEffect.Learning, skill)))) + carried;
            double rounded = Math.Round(raw);
            // Snaps values within 1e-9 of a whole number, so 2.9999999999 counts as 3 and not 2.
            if (Math.Abs(raw - rounded) < 1E-09) raw = rounded;
            int applied = (int)Math.Min(int.MaxValue, Math.Floor(raw));
            // The fraction is saved even when nothing is applied, so repeated tiny grants add up
            // to whole points later.
            hero.SkillXpRemainders[skill] = Math.Max(0.0, Math.Min(0.999999999999, raw - applied));
            if (applied <= 0) return;
            int currentXp; hero.SkillXp.TryGetValue(skill, out currentXp);
            long total = (long)Math.Max(0, currentXp) + applied; value = Math.Max(0, value);
            while (value < 300)
            {
                // Each skill point costs 50 + 10 × current value. For example, skill 10 with 100
                // stored XP plus 60 applied reaches 11 with 10 XP left over, and the next point
                // needs 160.
                int needed = 50 + value * 10;
                if (total < needed) break;
                total -= needed; value++;
            }
            hero.Skills[skill] = value;
            hero.SkillXp[skill] = value == 300 ? 0 : (int)total;
            if (value == 300) hero.SkillXpRemainders.Remove(skill);
            // At the cap, the XP left over after reaching 300 is taken off the hero XP grant;
            // below the cap, hero XP equals the skill XP applied.
            int heroXp = value == 300 ? (int)Math.Max(0L, applied - total) : applied;
            if (grantHeroXp) GrantHeroExperience(hero, heroXp);
        }
        public void ApplyRoleTraining(Party party, PartyRole role, Hero worker, double work)
        {
            // Training counts only for the hero who really holds the role in that party.
            if (!PositiveFinite(work) || worker == null || C.RoleHolder(party, role) != worker)
                return;
            // Quartermaster work gives nothing in a party with no troops.
            if (role == PartyRole.Quartermaster && party.Troops.TotalTroops <= 0)
                return;
            string skill; double rate, limit;
            switch (role)
            {
                case PartyRole.Scout: skill = "scouting"; rate = 5.0; limit = 100.0; break;
                case PartyRole.Surgeon: skill = "medicine"; rate = 1.0; limit = 60.0; break;
                case PartyRole.Quartermaster: skill = "stewardship"; rate = 2.0; limit = 60.0; break;
                case PartyRole.Engineer: skill = "engineering"; rate = 1.0; limit = 60.0; break;
                default: return;
            }
            if (worker.RoleTrainingEarned == null) worker.RoleTrainingEarned = new SortedDictionary<string, double>(StringComparer.Ordinal);
            long day = State.Clock.Day;
            // A new day clears the whole map, so every skill's daily budget resets together.
            // GrantDailySkillExperience uses the same map, so both methods draw on one budget per
            // skill.
            if (worker.RoleTrainingDay != day) { worker.RoleTrainingEarned.Clear(); worker.RoleTrainingDay = day; }
            double earned; worker.RoleTrainingEarned.TryGetValue(skill, out earned);
            // A non-finite stored amount counts as the full limit, which blocks further training
            // for the rest of the day.
            if (double.IsNaN(earned) || double.IsInfinity(earned)) earned = limit;
            earned = Math.Max(0.0, Math.Min(limit, earned));
            // Work is scaled by the role's rate and capped by what is left of today's limit. For
            // example, scout work of 30 gives 150, which is cut to 100; later scouting that day
            // gives nothing.
            double applied = Math.Min(limit - earned, work * rate);
            if (applied <= 0) return;
            worker.RoleTrainingEarned[skill] = earned + applied;
            GrantSkillExperience(worker, skill, applied, true);
        }
        /// <summary>
        /// Works like role training but without a rate: the caller passes the amount and the daily
        /// limit, and both must be positive and finite.
        /// </summary>
        public void GrantDailySkillExperience(Hero hero, string skill, double xp, double limit)
        {
            if (!CanEarnExperience(hero) || !PositiveFinite(xp) || !PositiveFinite(limit)) return;
            if (hero.RoleTrainingEarned == null) hero.RoleTrainingEarned = new SortedDictionary<string, double>(StringComparer.Ordinal);
            long day = State.Clock.Day;
            if (hero.RoleTrainingDay != day) { hero.RoleTrainingEarned.Clear(); hero.RoleTrainingDay = day; }
            double earned; hero.RoleTrainingEarned.TryGetValue(skill, out earned);
            if (double.IsNaN(earned) || double.IsInfinity(earned)) earned = limit;
            earned = Math.Max(0.0, Math.Min(limit, earned));
            double applied = Math.Min(limit - earned, xp);
            if (applied <= 0) return;
            hero.RoleTrainingEarned[skill] = earned + applied;
            GrantSkillExperience(hero, skill, applied, true);
        }
        /// <summary>
        /// Runs the checks in order and returns the first failure message; an empty string means
        /// the perk may be chosen.
        /// </summary>
        public string HeroPerkChoiceReason(string heroId, string perkId)
        {
            string companion = C.CompanionCommandReason();
            if (!string.IsNullOrEmpty(companion)) return companion;
            Party party = State.PlayerParty;
            if (party.State != PartyState.Active && party.State != PartyState.InSettlement)
                return "Can't choose perks right now.";
            Hero hero = State.Heroes.Get(heroId ?? "");
            if (hero == null || hero.ClanId != State.PlayerClanId || (hero.Id != State.PlayerHeroId && !C.IsOwnedCompanion(hero)))
                return "Pick yourself or a companion.";
            if (hero.State != HeroState.Active || !Campaign.IsPresentPartyHero(party, hero))
                return "They have to be in your party to choose a perk.";
            HeroPerkDef perk = HeroPerks.All.FirstOrDefault(p => p.Id == perkId);
            if (perk == null) return "Unknown perk.";
            if (hero.Perks != null && hero.Perks.Contains(perkId)) return "Already chosen.";
            // Perks sharing a Group form a pair, and holding any perk of the group blocks the
            // other.
            if (hero.Perks != null && HeroPerks.All.Any(p => p.Group == perk.Group && hero.Perks.Contains(p.Id)))
                return "The other perk of this pair is already chosen.";
            if (hero.Skill(perk.Skill) < perk.RequiredSkill)
                return string.Format("Requires {0} {1}.", perk.RequiredSkill, Skills.Name(perk.Skill));
            return "";
        }

        public bool HasPerkToChoose(string heroId)
        {
            // Runs the full eligibility check for each perk, so it is true only when some perk can
            // be chosen right now.
            return HeroPerks.All.Any(perk => HeroPerkChoiceReason(heroId, perk.Id).Length == 0);
        }

        public CommandResult ChooseHeroPerk(string heroId, string perkId)
        {
            // The choice is checked again before any change; after that, First cannot fail,
            // because the check has already found the perk.
            string reason = HeroPerkChoiceReason(heroId, perkId);
            if (!string.IsNullOrEmpty(reason)) return CommandResult.Fail(reason);
            Hero hero = State.Heroes.Get(heroId);
            HeroPerkDef perk = HeroPerks.All.First(p => p.Id == perkId);
            if (hero.Perks == null) hero.Perks = new List<string>();
            hero.Perks.Add(perk.Id);
            string message = hero.Name + " chose " + perk.Name + ".";
            State.AddLog(LogCategory.Info, message, hero.Id, perk.Id); State.Touch();
            return CommandResult.Success(message);
        }
        public bool HasRolePerk(Party party, PartyRole role, string perkId)
        {
            Hero hero = C.RoleHolder(party, role);
            if (hero == null || hero.Perks == null || !hero.Perks.Contains(perkId)) return false;
            // Only the scout, quartermaster and surgeon roles have perk groups, so any other role
            // always gives false.
            string group = role == PartyRole.Scout ? "scout" : role == PartyRole.Quartermaster ? "quartermaster" : role == PartyRole.Surgeon ? "surgeon" : "";
            if (group.Length == 0) return false;
            HeroPerkDef perk = HeroPerks.All.FirstOrDefault(p => p.Id == perkId && p.Group == group);
            // The perk must belong to the role's group, the holder must still meet its skill
            // requirement, and exactly one perk of that group may be held.
            return perk != null && hero.Skill(perk.Skill) >= perk.RequiredSkill
                && HeroPerks.All.Count(p => p.Group == group && hero.Perks.Contains(p.Id)) == 1;
        }

        internal static bool CanEarnExperience(Hero hero) { return hero != null && hero.State != HeroState.Dead && hero.State != HeroState.Inactive; }
        internal static bool PositiveFinite(double value) { return value > 0 && !double.IsInfinity(value) && !double.IsNaN(value); }

    }

    // Campaign sub-system component: quests and discovery sites.
    internal sealed class QuestChainsSystem
    {
        private readonly Campaign C;

        internal QuestChainsSystem(Campaign host) { C = host; }

        private ContentDatabase Content => C.Content;
        private CampaignState State => C.State;

        internal DiscoverySite NewQuestSite(QuestState q, SiteKind kind, string name, Vec2 near, double min, double max, RandomStream rng)
        {
            // Ties in distance go to the lower settlement id, so the same spot always maps to the
            // same region; hideouts are left out, and with no settlements the region id is empty.
            Vec2 spot = C.QuestSpotNear(near, min, max, rng);
            Settlement nearest = State.Settlements.Where(s => s.Type != SettlementType.Hideout)
                .OrderBy(s => Vec2.Distance(s.Position, spot)).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
            // Site ids are numbered per quest from the count of its existing sites. Sites start
            // found and are stamped with the current minute.
            DiscoverySite site = new DiscoverySite
            {
                Id = "site." + q.Id + "." + (State.Quests.Sites.Count(x => x.QuestId == q.Id) + 1).ToString(CultureInfo.InvariantCulture),
                Kind = kind, Name = name, Position = spot, RegionSettlementId = nearest?.Id ?? "", QuestId = q.Id, Found = true, FoundMinute = State.Clock.Minute
            };
            State.Quests.Sites.Add(site); return site;
        }

        internal string GiveRelicWeapon(string name, RandomStream rng)
        {
            // Smithing fields are filled before use, since the weapon counter and weapon map are
            // read next.
            C.EnsureSmithingFields();
            var crafted = C.WeaponPrize(rng).Weapon;
            if (!string.IsNullOrEmpty(name)) crafted.Name = name;
            // The post-increment uses the current counter value for the id and moves the counter
            // on, so every relic gets a new id.
            crafted.Id = "crafted." + State.Smithing.NextWeaponNumber++.ToString(CultureInfo.InvariantCulture);
            State.Smithing.Weapons[crafted.Id] = crafted;
            // Adds one copy to the player party's equipment count, starting from zero if the item
            // is not listed yet.
            var equipment = State.PlayerParty.Equipment; int count; equipment[crafted.Id] = (equipment.TryGetValue(crafted.Id, out count) ? count : 0) + 1;
            return OwnedItems.CraftedName(crafted);
        }

        internal UnitDef CultureSoldier(string cultureId, int maxTier, bool rare)
        {
            // Picks the highest tier at or below maxTier among unmounted, single-slot units of
            // that culture, breaking ties by id. With rare set, only Rare or Elite units qualify,
            // and null is returned when none match.
            return Content.Units.Where(u => u.Culture == cultureId && u.Tier <= maxTier && !u.Mounted && u.Slots <= 1 &&
                (!rare || u.Rarity == UnitRarity.Rare || u.Rarity == UnitRarity.Elite)).OrderByDescending(u => u.Tier).ThenBy(u => u.Id, StringComparer.Ordinal).FirstOrDefault();
        }
    }
}
