/*
 * Developer cheat commands for the player's campaign, driven from a menu. Every method returning a
 * CommandResult first asks a Reason method and fails with its message before changing anything. A
 * Reason method returns an empty string when the action is allowed. DeveloperCampaignReason is the
 * base gate, and the free, hero, horse and time gates each run it first and then add their own
 * checks. Commands clamp their input to fixed developer limits, change CampaignState reached
 * through the host Campaign, and report a CommandResult, many of them through the host's
 * DeveloperDone. List methods give ordinal-sorted menu choices, and time skipping is split into a
 * stepping call and a separate logging call.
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
    /// <summary>The developer menu.</summary>
    internal sealed class DeveloperSystem
    {
        /// <summary>
        /// Host campaign handed in by the constructor. Content, rules, state and every helper call
        /// are reached through it, so this class keeps no state of its own.
        /// </summary>
        private readonly Campaign C;
        internal DeveloperSystem(Campaign host) { C = host; }

        /// <summary>
        /// These shortcuts read the host's current values on each access rather than caching them.
        /// A state the host swaps in later is therefore still seen.
        /// </summary>
        private static int[] ClanTierRenown => Campaign.ClanTierRenown;
        private TabsBannerlord.Core.Content.ContentDatabase Content => C.Content;
        private TabsBannerlord.Core.Content.CampaignRules Rules => C.Rules;
        private TabsBannerlord.Core.State.CampaignState State => C.State;

        /// <summary>
        /// Decides the developer-tools flag once per campaign. The first call turns tools on and
        /// marks the choice as made. Every later call returns at once, so a value that has already
        /// been decided is never overwritten.
        /// </summary>
        internal void EnsureDeveloperChoice()
        {
            if (State.DeveloperToolsDecided) return;
            State.DeveloperTools = true;
            State.DeveloperToolsDecided = true;
            State.Touch();
        }

        /// <summary>
        /// Base gate for every command. Empty means allowed. Callers test Length &gt; 0, so the
        /// non-empty texts are shown to the player as they are. The null checks come before the
        /// Activity check, and the later gates rely on PlayerParty being non-null after this
        /// passes.
        /// </summary>
        public string DeveloperCampaignReason()
        {
            if (!State.DeveloperTools)
                return "Developer tools were not enabled when this campaign was created.";
            if (State.PlayerParty == null || State.PlayerClan == null || State.PlayerHero == null)
                return "This campaign has no player party.";
            if (State.Player.Activity == PlayerActivity.InBattle) return "A battle is in progress.";
            return "";
        }

        /// <summary>
        /// Stricter gate for commands that move or restock the party. It needs the base gate, the
        /// host's RequireFree result, and no pending or attached encounter and no reservation on
        /// the player's party. The first failing check's message wins.
        /// </summary>
        internal string DeveloperFreeReason()
        {
            var campaign = DeveloperCampaignReason();
            if (campaign.Length > 0) return campaign;
            var free = C.RequireFree();
            if (!free.Ok) return free.Message;
            if (!string.IsNullOrEmpty(State.Player.PendingEncounterId) ||
                !string.IsNullOrEmpty(State.PlayerParty.EncounterId) ||
                C.MilitaryPartyReserved(State.PlayerPartyId))
                return "Resolve the current encounter first.";
            return "";
        }

        /// <summary>
        /// Heroes a developer may edit: the living player hero and the owned companions of the
        /// player clan. The first key sorts the player hero (0) ahead of companions (1), which then
        /// sort by ordinal name with the id breaking ties.
        /// </summary>
        public List<Hero> DeveloperHeroes() => State.Heroes
            .Where(h => h.State != HeroState.Dead && h.ClanId == State.PlayerClanId &&
                (h.Id == State.PlayerHeroId || C.IsOwnedCompanion(h)))
            .OrderBy(h => h.Id != State.PlayerHeroId ? 1 : 0)
            .ThenBy(h => h.Name, StringComparer.Ordinal)
            .ThenBy(h => h.Id, StringComparer.Ordinal).ToList();

        /// <summary>
        /// Mirrors the filter in DeveloperHeroes, so any id offered by that list passes here. A
        /// null id is looked up as the empty string instead of being passed on.
        /// </summary>
        internal string DeveloperHeroReason(string heroId)
        {
            var campaign = DeveloperCampaignReason();
            if (campaign.Length > 0) return campaign;
            var hero = State.Heroes.Get(heroId ?? "");
            if (hero == null || hero.State == HeroState.Dead || hero.ClanId != State.PlayerClanId ||
                (hero.Id != State.PlayerHeroId && !C.IsOwnedCompanion(hero)))
                return "Choose your character or one of your companions.";
            return "";
        }

        /// <summary>
        /// Each year moves BornDay back by years * 84, computed in long so a large count cannot
        /// overflow int. A negative count moves the birth day forward. It is rejected if the birth
        /// day would land after the current day; for example, a hero born on day 100 on day 150
        /// cannot take -1 years, because 100 + 84 = 184.
        /// </summary>
        public CommandResult DeveloperAddYears(string heroId, int years)
        {
            var blocked = DeveloperHeroReason(heroId);
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var hero = State.Heroes.Require(heroId);
            if (hero.Sex == HeroSex.Unspecified) return CommandResult.Fail(hero.Name + " has no age yet.");
            var bornDay = hero.BornDay - years * 84L;
            if (bornDay > State.Clock.Day) return CommandResult.Fail("Nobody can be younger than a newborn.");
            hero.BornDay = bornDay;
            // This command marks the state changed itself and returns Success directly instead of
            // going through DeveloperDone.
            State.Touch();
            return CommandResult.Success(hero.Name + " is now " + C.HeroYears(hero) + ".");
        }

        /// <summary>
        /// Moves the clan's gold toward amount while keeping the result between 0 and
        /// 1,000,000,000. For a positive amount the comparison is made before adding, so Gold +
        /// amount is never computed past the cap. For example, gold 999,999,000 plus 5,000 stops at
        /// the cap with a delta of 1,000, while gold 300 minus 500 becomes 0 with a delta of -300.
        /// </summary>
        public CommandResult DeveloperAddGold(long amount)
        {
            var blocked = DeveloperCampaignReason();
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var clan = State.PlayerClan;
            long target = Math.Max(0, Math.Min(1_000_000_000L,
                amount >= 0 ? (clan.Gold > 1_000_000_000L - amount ? 1_000_000_000L : clan.Gold + amount)
                            : clan.Gold + amount));
            long delta = target - clan.Gold;
            if (delta == 0) return CommandResult.Fail(amount >= 0 ? "Your treasury is already at the developer limit." : "Your treasury is already empty.");
            // Only the clamped delta is booked. The change goes through the ledger under the
            // Developer account instead of a direct write to Gold.
            State.Transact(clan, delta, LedgerAccount.Developer, "Developer tools");
            return C.DeveloperDone("Developer: " + (delta > 0 ? "added " : "removed ") + Math.Abs(delta).ToString("N0", CultureInfo.InvariantCulture) + " denars. Your clan has " + clan.Gold.ToString("N0", CultureInfo.InvariantCulture) + ".");
        }

        /// <summary>
        /// Sets one skill after clamping to 0..300, so a request for 450 stores 300. The stored XP
        /// and XP remainder for that skill are dropped with null-conditional calls, because either
        /// dictionary may be absent. A level equal to the current one fails instead of reporting a
        /// change.
        /// </summary>
        public CommandResult DeveloperSetSkill(string heroId, string skill, int level)
        {
            var blocked = DeveloperHeroReason(heroId);
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            if (!SkillIds.All.Contains(skill)) return CommandResult.Fail("Unknown skill.");
            var hero = State.Heroes.Require(heroId);
            level = Math.Max(0, Math.Min(300, level));
            if (hero.Skill(skill) == level)
                return CommandResult.Fail(hero.Name + " already has " + level + " " + SkillName(skill) + ".");
            hero.Skills[skill] = level;
            hero.SkillXp?.Remove(skill);
            hero.SkillXpRemainders?.Remove(skill);
            return C.DeveloperDone("Developer: " + hero.Name + "'s " + SkillName(skill) + " is now " + level + ".", hero.Id);
        }

        /// <summary>
        /// Same clamp and XP reset as DeveloperSetSkill, applied to every id in SkillIds.All. It
        /// fails only when all of them already sit at the clamped level, so a single differing
        /// skill is enough to run the loop.
        /// </summary>
        public CommandResult DeveloperSetAllSkills(string heroId, int level)
        {
            var blocked = DeveloperHeroReason(heroId);
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var hero = State.Heroes.Require(heroId);
            level = Math.Max(0, Math.Min(300, level));
            bool unchanged = SkillIds.All.All(s => hero.Skill(s) == level);
            if (unchanged) return CommandResult.Fail("Every skill of " + hero.Name + " is already " + level + ".");
            foreach (var skill in SkillIds.All)
            {
                hero.Skills[skill] = level;
                hero.SkillXp?.Remove(skill);
                hero.SkillXpRemainders?.Remove(skill);
            }
            return C.DeveloperDone("Developer: every skill of " + hero.Name + " is now " + level + ".", hero.Id);
        }

        public static string SkillName(string skill) =>
            TabsBannerlord.Core.Content.Skills.Name(skill);

        /// <summary>
        /// Clamps to 1..50. The command counts as unchanged only when both the level matches and Xp
        /// sits exactly at that level's threshold, so a hero partway through a level can still be
        /// reset to its start. Xp and Level are written together so the two stay consistent.
        /// </summary>
        public CommandResult DeveloperSetHeroLevel(string heroId, int level)
        {
            var blocked = DeveloperHeroReason(heroId);
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var hero = State.Heroes.Require(heroId);
            level = Math.Max(1, Math.Min(50, level));
            if (C.HeroLevel(hero) == level && hero.Xp == Campaign.HeroXpForLevel(level))
                return CommandResult.Fail(hero.Name + " is already level " + level + ".");
            // Focus already spent is compared with what the target level grants plus the hero's
            // extra focus. Lowering the level below what the spent points need is refused rather
            // than leaving the hero over budget.
            int spent = hero.SkillFocus?.Values.Sum() ?? 0;
            int allowed = Campaign.HeroFocusPointsForLevel(level) + Campaign.ExtraFocus(hero);
            // A level cannot be lower than the loaded focus allows; clear focus first.
            if (spent > allowed)
                return CommandResult.Fail(hero.Name + " has spent " + spent + " focus points; level " + level +
                    " allows " + allowed + ". Clear their focus first.");
            hero.Xp = Campaign.HeroXpForLevel(level);
            hero.Level = level;
            return C.DeveloperDone("Developer: " + hero.Name + " is now level " + level + ".", hero.Id);
        }

        /// <summary>
        /// BonusFocus moves by points, clamped to 0..100. For example, 95 plus 10 stores 100, and a
        /// call that leaves the value where it was fails. The result message reports the points
        /// available to spend, as computed by the host.
        /// </summary>
        public CommandResult DeveloperAddFocus(string heroId, int points)
        {
            var blocked = DeveloperHeroReason(heroId);
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var hero = State.Heroes.Require(heroId);
            int bonus = Math.Max(0, Math.Min(100, hero.BonusFocus + points));
            if (bonus == hero.BonusFocus)
                return CommandResult.Fail(hero.Name + " already has the most extra focus points (" + 100 + ").");
            hero.BonusFocus = bonus;
            return C.DeveloperDone("Developer: " + hero.Name + " has " + C.HeroFocusAvailable(hero) + " focus points to spend.", hero.Id);
        }

        /// <summary>
        /// Empties the focus map without changing level or bonus. A missing map or one whose values
        /// sum to zero is treated as nothing to clear.
        /// </summary>
        public CommandResult DeveloperClearFocus(string heroId)
        {
            var blocked = DeveloperHeroReason(heroId);
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var hero = State.Heroes.Require(heroId);
            if (hero.SkillFocus == null || hero.SkillFocus.Values.Sum() == 0)
                return CommandResult.Fail(hero.Name + " has no focus spent.");
            hero.SkillFocus.Clear();
            return C.DeveloperDone("Developer: " + hero.Name + "'s focus was cleared (" + C.HeroFocusAvailable(hero) + " points to spend).", hero.Id);
        }

        /// <summary>
        /// The count is read before Clear so the message can name how many perks were removed,
        /// using the singular form for exactly one.
        /// </summary>
        public CommandResult DeveloperClearPerks(string heroId)
        {
            var blocked = DeveloperHeroReason(heroId);
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var hero = State.Heroes.Require(heroId);
            if (hero.Perks == null || hero.Perks.Count == 0) return CommandResult.Fail(hero.Name + " has no perks chosen.");
            int count = hero.Perks.Count;
            hero.Perks.Clear();
            return C.DeveloperDone("Developer: cleared " + count + " perk" + (count == 1 ? "" : "s") + " of " + hero.Name + ".", hero.Id);
        }

        /// <summary>
        /// A NaN or infinite stored renown counts as 0. The new value is clamped to 0..100,000. A
        /// change smaller than 1e-9 is treated as none, so repeated calls at a bound fail instead
        /// of rewriting the same value. The message reports the clan tier after the change.
        /// </summary>
        public CommandResult DeveloperAddRenown(double amount)
        {
            var blocked = DeveloperCampaignReason();
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var clan = State.PlayerClan;
            double current = double.IsNaN(clan.Renown) || double.IsInfinity(clan.Renown) ? 0 : clan.Renown;
            double renown = Math.Max(0, Math.Min(100_000, current + amount));
            if (Math.Abs(renown - current) < 0.000000001)
                return CommandResult.Fail(amount >= 0
                    ? "Your renown is already at the developer limit."
                    : "Your clan has no renown.");
            clan.Renown = renown;
            return C.DeveloperDone("Developer: your clan has " +
                renown.ToString("0", CultureInfo.InvariantCulture) +
                " renown (tier " + Campaign.ClanTier(clan) + ").");
        }

        /// <summary>
        /// Renown still needed for the next tier, read from the tier threshold array. For example,
        /// at tier 2 with 700 renown and a threshold of 900 at index 3, it returns 200. At the top
        /// tier, or without a clan, it returns 0, and it never goes negative.
        /// </summary>
        public double DeveloperRenownToNextTier()
        {
            var clan = State.PlayerClan; var tier = Campaign.ClanTier(clan);
            return clan != null && tier + 1 < ClanTierRenown.Length
                ? Math.Max(0, ClanTierRenown[tier + 1] - clan.Renown) : 0;
        }

        /// <summary>
        /// Same sanitise, clamp and epsilon pattern as renown, but with a ceiling of 1000
        /// influence.
        /// </summary>
        public CommandResult DeveloperAddInfluence(double amount)
        {
            var blocked = DeveloperCampaignReason();
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var clan = State.PlayerClan;
            double current = double.IsNaN(clan.Influence) || double.IsInfinity(clan.Influence) ? 0 : clan.Influence;
            double influence = Math.Max(0, Math.Min(1000, current + amount));
            if (Math.Abs(influence - current) < 0.000000001)
                return CommandResult.Fail(amount >= 0
                    ? "Your influence is already at its limit (" + 1000d.ToString("0", CultureInfo.InvariantCulture) + ")."
                    : "Your clan has no influence.");
            clan.Influence = influence;
            return C.DeveloperDone("Developer: your clan has " +
                influence.ToString("0", CultureInfo.InvariantCulture) + " influence.");
        }

        /// <summary>
        /// Counts heroes and troops healed separately for the message. A hero is healed when it is
        /// active and its Health is not at least 1. Writing the test as !(Health &gt;= 1) also
        /// catches NaN, because every comparison with NaN is false.
        /// </summary>
        public CommandResult DeveloperHealParty()
        {
            var blocked = DeveloperCampaignReason();
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var party = State.PlayerParty;
            int heroes = 0, troops = 0;
            foreach (var heroId in party.Troops.Heroes)
            {
                var hero = State.Heroes.Get(heroId);
                if (hero != null && hero.State == HeroState.Active && !(hero.Health >= 1))
                {
                    hero.Health = 1; heroes++;
                }
            }
            // The loop walks a copy of the stacks, so the Heal calls can change the stack list
            // without breaking the enumeration. The troop count adds up whatever each Heal call
            // returns.
            foreach (var stack in party.Troops.Stacks.ToList())
                if (stack.Wounded > 0) troops += party.Troops.Heal(stack.UnitId, stack.Wounded);
            if (heroes == 0 && troops == 0) return CommandResult.Fail("Nobody in your party is wounded.");
            return C.DeveloperDone("Developer: healed " + heroes + " hero" + (heroes == 1 ? "" : "es") +
                " and " + troops + " troop" + (troops == 1 ? "" : "s") + ".");
        }

        /// <summary>
        /// Food can only rise. A negative amount counts as 0 and a bad stored value counts as 0,
        /// and the total is capped at 100,000. Any successful change also resets StarvingDays. An
        /// amount of 0, or food already at the cap, reports the limit message.
        /// </summary>
        public CommandResult DeveloperAddFood(double amount)
        {
            var blocked = DeveloperCampaignReason();
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var party = State.PlayerParty;
            double current = double.IsNaN(party.Food) || double.IsInfinity(party.Food)
                ? 0 : Math.Max(0, party.Food);
            double food = Math.Min(100_000, current + Math.Max(0, amount));
            if (food <= current) return CommandResult.Fail("Your party already carries the developer limit of food.");
            party.Food = food; party.StarvingDays = 0;
            return C.DeveloperDone("Developer: your party has " +
                food.ToString("0", CultureInfo.InvariantCulture) + " food.");
        }

        /// <summary>
        /// Unknown or null breed ids fail before EnsureHorseFields runs. The random stream is keyed
        /// by the current NextHorseNumber plus the campaign seed, so each new horse number gets its
        /// own stream.
        /// </summary>
        public CommandResult DeveloperAddHorse(string breedId)
        {
            var blocked = DeveloperCampaignReason();
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var breed = Horses.Breed(breedId ?? "");
            if (breed == null) return CommandResult.Fail("Unknown breed.");
            C.EnsureHorseFields();
            var random = new RandomStream("developer.horse." +
                State.Horses.NextHorseNumber.ToString(CultureInfo.InvariantCulture),
                State.Random.Seed);
            var horse = C.CreateHorse(breed, random, 6, 0, "Developer tools", true);
            // The new horse is placed with the player party and stored under its own id. A horse
            // with the same id already in the dictionary would be replaced.
            horse.Place = HorsePlace.Party;
            horse.PlaceId = State.PlayerPartyId;
            State.Horses.Horses[horse.Id] = horse;
            return C.DeveloperDone("Developer: " + horse.Name + ", a " + breed.Name.ToLowerInvariant() +
                " " + horse.Sex.ToString().ToLowerInvariant() + ", joined your herd.");
        }

        /// <summary>
        /// Any existing horse that is not on the market counts as one of the player's.
        /// </summary>
        internal string DeveloperHorseReason(string horseId)
        {
            var campaign = DeveloperCampaignReason();
            if (campaign.Length > 0) return campaign;
            var horse = C.Horse(horseId);
            return horse != null && horse.Place != HorsePlace.Market ? "" : "Choose one of your horses.";
        }

        /// <summary>
        /// Resets injury, injury days, condition and fatigue together. It fails only when all four
        /// are already at those values.
        /// </summary>
        public CommandResult DeveloperRestoreHorse(string horseId)
        {
            var blocked = DeveloperHorseReason(horseId);
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var horse = C.Horse(horseId);
            if (horse.Injury == HorseInjury.None && horse.InjuryDays == 0 && horse.Condition >= 1 && horse.Fatigue <= 0)
                return CommandResult.Fail(horse.Name + " is already sound, fed and rested.");
            horse.Injury = HorseInjury.None; horse.InjuryDays = 0; horse.Condition = 1; horse.Fatigue = 0;
            return C.DeveloperDone("Developer: " + horse.Name + " is sound, fed and rested.");
        }

        public CommandResult DeveloperTrainHorse(string horseId)
        {
            var blocked = DeveloperHorseReason(horseId);
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var horse = C.Horse(horseId);
            // The last threshold is taken as full training, and the last training name labels it
            // in both messages. Experience is raised straight to that threshold, never lowered.
            double maximum = Horses.TrainingThresholds[Horses.TrainingThresholds.Length - 1];
            if (horse.Experience >= maximum)
                return CommandResult.Fail(horse.Name + " is already " +
                    Horses.TrainingNames[Horses.TrainingNames.Length - 1] + ".");
            horse.Experience = maximum;
            return C.DeveloperDone("Developer: " + horse.Name + " is now " +
                Horses.TrainingNames[Horses.TrainingNames.Length - 1] + ".");
        }

        /// <summary>
        /// Units sorted by culture, then tier, then ordinal name and id, so the menu order is
        /// stable.
        /// </summary>
        public List<UnitDef> DeveloperUnits() => Content.Units
            .OrderBy(u => u.Culture, StringComparer.Ordinal)
            .ThenBy(u => u.Tier).ThenBy(u => u.Name, StringComparer.Ordinal)
            .ThenBy(u => u.Id, StringComparer.Ordinal).ToList();

        /// <summary>
        /// Uses the stricter free gate. Non-positive counts fail before any capacity math. The
        /// count is then cut to the room left under 1000 total troops; for example, 950 present and
        /// 100 requested adds 50.
        /// </summary>
        public CommandResult DeveloperAddTroops(string unitId, int count)
        {
            var blocked = DeveloperFreeReason();
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var unit = C.UnitDef(unitId ?? "");
            if (unit == null) return CommandResult.Fail("Unknown unit.");
            if (count <= 0) return CommandResult.Fail("Choose how many to add.");
            var party = State.PlayerParty;
            int room = 1000 - party.Troops.TotalTroops;
            count = Math.Min(count, room);
            if (count <= 0) return CommandResult.Fail("Your party already has " + 1000 + " troops, the developer limit.");
            party.Troops.Add(unit.Id, count);
            // For a count of exactly 1 the unit name stands alone; any other count appends "
            // troops".
            return C.DeveloperDone("Developer: " + count + " " + unit.Name + (count == 1 ? "" : " troops") +
                " joined your party.");
        }

        /// <summary>
        /// The total is read before clearing so it can be reported. Only the Stacks list is
        /// emptied, and the party's Heroes list is left as it is.
        /// </summary>
        public CommandResult DeveloperClearTroops()
        {
            var blocked = DeveloperFreeReason();
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var party = State.PlayerParty;
            int removed = party.Troops.TotalTroops;
            if (removed == 0) return CommandResult.Fail("Your party has no troops.");
            party.Troops.Stacks.Clear();
            return C.DeveloperDone("Developer: removed all " + removed + " troops from your party.");
        }

        /// <summary>
        /// Gate for skipping time. It builds on the base gate and blocks while an heir must be
        /// chosen, after the line has ended, or while any encounter is active, pending or reserved.
        /// </summary>
        public string DeveloperTimeReason()
        {
            var blocked = DeveloperCampaignReason();
            if (blocked.Length > 0) return blocked;
            if (C.AwaitingHeir) return "Choose your heir first.";
            if (C.LineEnded) return "Your line has ended.";
            if (State.Player.Activity == PlayerActivity.InEncounter ||
                !string.IsNullOrEmpty(State.Player.PendingEncounterId) ||
                !string.IsNullOrEmpty(State.PlayerParty.EncounterId) ||
                C.MilitaryPartyReserved(State.PlayerPartyId))
                return "Resolve the current encounter first.";
            return "";
        }

        /// <summary>
        /// The request is clamped to 0..120960 minutes and turned into steps by ceiling division.
        /// For example, with StepMinutes of 10, 95 minutes gives 10 steps, and maxSteps can cut
        /// that further. The gate is checked again after every step, so something that starts
        /// during the skip stops it, and the reason is stored in Stopped.
        /// </summary>
        public DeveloperSkipResult DeveloperSkipTime(int minutes, int maxSteps)
        {
            var result = new DeveloperSkipResult();
            var blocked = DeveloperTimeReason();
            if (blocked.Length > 0) { result.Stopped = blocked; return result; }
            minutes = Math.Max(0, Math.Min(120960, minutes));
            int limit = Math.Max(0, maxSteps);
            int requested = (minutes + Rules.StepMinutes - 1) / Rules.StepMinutes;
            int count = Math.Min(limit, requested);
            for (int i = 0; i < count; i++)
            {
                C.Step();
                // Minutes are counted per whole step, so the total can exceed the request when it
                // was not a multiple of StepMinutes.
                result.Minutes += Rules.StepMinutes;
                var reason = DeveloperTimeReason();
                if (reason.Length > 0) { result.Stopped = reason; break; }
            }
            // PendingMinutes is cleared after the loop, whether the skip ran fully or stopped
            // early.
            State.Clock.PendingMinutes = 0;
            State.Touch();
            return result;
        }

        /// <summary>
        /// Writes one log entry for a completed skip and nothing for zero or negative minutes. A
        /// non-empty stop reason is added in parentheses.
        /// </summary>
        public void DeveloperSkipFinished(int minutes, string stopped)
        {
            if (minutes <= 0) return;
            State.AddLog(LogCategory.Info, "Developer: skipped " + FormatDuration(minutes) +
                (string.IsNullOrEmpty(stopped) ? "" : " (stopped early: " + stopped + ")") + ".");
            State.Touch();
        }

        /// <summary>
        /// Below one day it shows hours and any leftover minutes, so 90 gives "1 h 30 min". From
        /// one day on, minutes are dropped, so 1530 gives "1 day 1 h" and 2880 gives "2 days". A
        /// negative input becomes "0 h".
        /// </summary>
        public static string FormatDuration(int minutes)
        {
            int days = minutes / 1440;
            int hours = (minutes % 1440) / 60;
            if (days <= 0) return Math.Max(0, minutes) / 60 + " h" + (minutes % 60 > 0 ? " " + (minutes % 60) + " min" : "");
            return days + (days == 1 ? " day" : " days") + (hours > 0 ? " " + hours + " h" : "");
        }

        /// <summary>
        /// Uses the free gate and refuses during the player's siege or raid, or when the party is
        /// already inside the target. Once past those checks the party first leaves its settlement
        /// and drops its order and both waits. Only then is it moved onto the settlement's position
        /// and tries to enter.
        /// </summary>
        public CommandResult DeveloperTeleport(string settlementId)
        {
            var blocked = DeveloperFreeReason();
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var settlement = State.Settlements.Get(settlementId ?? "");
            if (settlement == null) return CommandResult.Fail("Unknown settlement.");
            var party = State.PlayerParty;
            if (C.PlayerSiege != null) return CommandResult.Fail("Lift your siege first.");
            if (party.ActiveRaid != null) return CommandResult.Fail("Stop your raid first.");
            if (party.State == PartyState.InSettlement && party.CurrentSettlementId == settlement.Id)
                return CommandResult.Fail("You are already in " + settlement.Name + ".");
            C.LeaveSettlementInternal(party);
            C.ClearOrder(party);
            party.WaitUntilMinute = 0;
            State.Player.WaitUntilMinute = 0;
            party.Position = settlement.Position;
            // Entry is attempted only when CanEnter allows it. Otherwise the party stays at the
            // settlement's position outside, and the message says so.
            bool admitted = C.CanEnter(party, settlement);
            if (admitted) C.TryEnterSettlement(party, settlement);
            // Time states and visibility are refreshed after the position and entry changes, so
            // they reflect where the party ended up.
            C.UpdatePlayerTimeStates();
            C.UpdateVisibility();
            return C.DeveloperDone("Developer: your party " + (admitted
                ? "is now in " + settlement.Name
                : "stands outside " + settlement.Name + ", which will not let you in") + ".", settlement.Id);
        }

        /// <summary>
        /// Living kingdoms other than the player clan's own faction, sorted by ordinal name.
        /// </summary>
        public List<Kingdom> DeveloperKingdoms()
        {
            string own = State.FactionOf(State.PlayerClan);
            return State.Kingdoms.Where(k => !k.IsEliminated && k.Id != own)
                .OrderBy(k => k.Name, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Sets war or peace between the player's faction and a kingdom. It fails if the stance
        /// already matches, or while either faction has a diplomacy reservation.
        /// </summary>
        public CommandResult DeveloperSetWar(string kingdomId, bool war)
        {
            var blocked = DeveloperFreeReason();
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var kingdom = State.Kingdoms.Get(kingdomId ?? "");
            string faction = State.FactionOf(State.PlayerClan);
            if (kingdom == null || kingdom.IsEliminated) return CommandResult.Fail("Choose a living kingdom.");
            if (kingdom.Id == faction) return CommandResult.Fail("That is your own kingdom.");
            if (State.AtWar(faction, kingdom.Id) == war)
                return CommandResult.Fail((war ? "You are already at war with " : "You are already at peace with ") + kingdom.Name + ".");
            if (C.DiplomacyFactionReserved(faction) || C.DiplomacyFactionReserved(kingdom.Id))
                return CommandResult.Fail("Resolve the involved factions' encounters first.");
            // Because && binds tighter than ||, this removes truces between the two factions
            // stored in either order. This happens before SetStance, so no leftover truce stands
            // beside the new stance.
            if (State.Diplomacy?.Truces != null)
                State.Diplomacy.Truces.RemoveAll(t => t.A == faction && t.B == kingdom.Id || t.A == kingdom.Id && t.B == faction);
            State.SetStance(faction, kingdom.Id, war ? Stance.War : Stance.Peace);
            var note = "Developer: " + C.DiplomacyFactionName(faction) + (war ? " is now at war with "
                : " made peace with ") + kingdom.Name + ".";
            C.FinishDiplomacyChange(faction, kingdom.Id, note);
            return CommandResult.Success(note);
        }

        /// <summary>
        /// Any settlement not owned by the player clan is accepted. The amount is passed to
        /// AddCrime as given, and the reply reads back the resulting rating and its tier name from
        /// the host.
        /// </summary>
        public CommandResult DeveloperAddCrime(string settlementId, double amount)
        {
            var blocked = DeveloperCampaignReason();
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var settlement = State.Settlements.Get(settlementId ?? "");
            if (settlement == null || settlement.OwnerClanId == State.PlayerClanId)
                return CommandResult.Fail("Choose a settlement of another realm.");
            string faction = C.CrimeFactionOf(settlement);
            C.AddCrime(faction, amount, "developer tools", new[] { settlement.Id });
            return CommandResult.Success("Developer: criminal rating with " + C.CrimeFactionName(faction) +
                " is now " + C.CrimeRating(faction).ToString("0") + " (" +
                Campaign.CrimeTierName(Campaign.CrimeTierOf(C.CrimeRating(faction))) + ").");
        }

        /// <summary>
        /// Makes the player clan ruler of a living kingdom. It fails if the clan already rules a
        /// different living kingdom, or while either side has a diplomacy reservation.
        /// </summary>
        public CommandResult DeveloperRuleKingdom(string kingdomId)
        {
            var blocked = DeveloperCampaignReason();
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var kingdom = State.Kingdoms.Get(kingdomId);
            if (kingdom == null || kingdom.IsEliminated) return CommandResult.Fail("Choose a living kingdom.");
            if (State.Kingdoms.Any(k => k.Id != kingdomId && !k.IsEliminated && k.RulerClanId == State.PlayerClanId))
                return CommandResult.Fail("You already rule another kingdom.");
            if (C.DiplomacyFactionReserved(kingdomId) || C.DiplomacyFactionReserved(State.FactionOf(State.PlayerClan)))
                return CommandResult.Fail("Wait for the battles to finish.");
            var clan = State.PlayerClan;
            // Stances filed under the clan's own id are dropped only when the clan actually
            // changes kingdom. Ruling the kingdom it is already in leaves them in place.
            if (clan.KingdomId != kingdomId)
            {
                State.Stances.RemoveAll(s => s.A == clan.Id || s.B == clan.Id);
                clan.KingdomId = kingdomId;
            }
            kingdom.RulerClanId = clan.Id;
            var service = State.ClanService;
            // The clan service record is rewritten as rulership of this kingdom, starting and last
            // paid today.
            service.Kind = ClanServiceKind.Ruler; service.KingdomId = kingdomId;
            service.StartedDay = State.Clock.Day; service.LastPaidDay = State.Clock.Day;
            service.EndsDay = -1;   // rulership is not time-bound
            // Influence is raised to at least 100 and never lowered.
            clan.Influence = Math.Max(clan.Influence, 100);
            C.OnDiplomacyChanged();
            State.Touch();
            return CommandResult.Success("Developer: you rule " + kingdom.Name + ".");
        }

        /// <summary>
        /// The lord picked must be an active, grown lord outside the player clan whose clan exists
        /// and is not bandit; the == false test rejects a missing clan. The lord must also not lead
        /// any party that is still live.
        /// </summary>
        public CommandResult DeveloperCaptureLord()
        {
            var blocked = DeveloperCampaignReason();
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var party = State.PlayerParty;
            if (party == null || party.State == PartyState.Destroyed || party.State == PartyState.Disbanded)
                return CommandResult.Fail("You have no party.");
            var lord = State.Heroes.Where(h =>
                h.Occupation == HeroOccupation.Lord && h.State == HeroState.Active &&
                h.ClanId != State.PlayerClanId && C.IsGrown(h) &&
                State.Clans.Get(h.ClanId)?.IsBandit == false &&
                !State.Parties.Any(p => p.LeaderHeroId == h.Id &&
                    p.State != PartyState.Destroyed && p.State != PartyState.Disbanded))
                .OrderBy(h => party.Prisoners.Heroes.Count + h.Name.Length * 7 % 13)
                .ThenBy(h => h.Name, StringComparer.Ordinal).FirstOrDefault();
            if (lord == null) return CommandResult.Fail("No free lord or lady to take.");
            // The lord is removed from every party's hero list and from role assignments before
            // the captive fields are set, so no party keeps it as a member. The Contains check
            // stops a duplicate prisoner entry.
            foreach (var toParty in State.Parties) toParty.Troops.Heroes.Remove(lord.Id);
            C.ClearHeroRoleAssignments(lord.Id);
            lord.PartyId = ""; lord.SettlementId = "";
            lord.State = HeroState.Captive; lord.CaptorPartyId = party.Id; lord.CaptorSettlementId = "";
            lord.CaptiveSinceMinute = State.Clock.Minute;
            if (!party.Prisoners.Heroes.Contains(lord.Id)) party.Prisoners.Heroes.Add(lord.Id);
            State.Touch();
            return CommandResult.Success("Developer: " + lord.Name + " of " +
                (State.Clans.Get(lord.ClanId)?.Name ?? "no clan") + " is now your prisoner.");
        }

        /// <summary>
        /// Precedence makes the check "null, or neither town nor castle". The lord filter matches
        /// DeveloperCaptureLord and also excludes the clan that owns the chosen settlement. Ties
        /// are broken by ordinal name alone.
        /// </summary>
        public CommandResult DeveloperJailLord(string settlementId)
        {
            var blocked = DeveloperCampaignReason();
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var settlement = State.Settlements.Get(settlementId ?? "");
            if (settlement == null || settlement.Type != SettlementType.Town && settlement.Type != SettlementType.Castle)
                return CommandResult.Fail("Choose a town or castle.");
            var lord = State.Heroes.Where(h =>
                h.Occupation == HeroOccupation.Lord && h.State == HeroState.Active &&
                h.ClanId != State.PlayerClanId && h.ClanId != settlement.OwnerClanId && C.IsGrown(h) &&
                State.Clans.Get(h.ClanId)?.IsBandit == false &&
                !State.Parties.Any(p => p.LeaderHeroId == h.Id &&
                    p.State != PartyState.Destroyed && p.State != PartyState.Disbanded))
                .OrderBy(h => h.Name, StringComparer.Ordinal).FirstOrDefault();
            if (lord == null) return CommandResult.Fail("No free lord or lady to jail.");
            foreach (var party in State.Parties) party.Troops.Heroes.Remove(lord.Id);
            C.ClearHeroRoleAssignments(lord.Id);
            lord.PartyId = ""; lord.SettlementId = "";
            // The captive is held by the settlement, not a party, so CaptorPartyId is cleared and
            // the lord is added once to the settlement's prisoner list.
            lord.State = HeroState.Captive; lord.CaptorPartyId = ""; lord.CaptorSettlementId = settlement.Id;
            lord.CaptiveSinceMinute = State.Clock.Minute;
            if (!settlement.Prisoners.Heroes.Contains(lord.Id)) settlement.Prisoners.Heroes.Add(lord.Id);
            State.Touch();
            return CommandResult.Success("Developer: " + lord.Name + " is now held in " + settlement.Name + "'s dungeon.");
        }

        /// <summary>
        /// Other clans that the host counts as living political clans, sorted by ordinal name. The
        /// same test guards DeveloperAdjustRelation.
        /// </summary>
        public List<Clan> DeveloperClans() => State.Clans
            .Where(c => c.Id != State.PlayerClanId && C.LivingPoliticalClan(c))
            .OrderBy(c => c.Name, StringComparer.Ordinal).ToList();

        /// <summary>
        /// Change is detected by reading the relation before and after AdjustClanRelation rather
        /// than from delta. A call that leaves it unchanged, such as a delta of 0, fails with the
        /// current value.
        /// </summary>
        public CommandResult DeveloperAdjustRelation(string clanId, int delta)
        {
            var blocked = DeveloperCampaignReason();
            if (blocked.Length > 0) return CommandResult.Fail(blocked);
            var other = State.Clans.Get(clanId ?? "");
            if (other == null || other.Id == State.PlayerClanId || !C.LivingPoliticalClan(other))
                return CommandResult.Fail("Choose another living noble clan.");
            if (State.Politics?.Relations == null) return CommandResult.Fail("Clan relations are unavailable.");
            int before = C.ClanRelation(State.PlayerClanId, other.Id);
            C.AdjustClanRelation(State.PlayerClanId, other.Id, delta);
            int after = C.ClanRelation(State.PlayerClanId, other.Id);
            if (after == before)
                return CommandResult.Fail("Your relation with " + other.Name + " is already " + after + ".");
            return C.DeveloperDone("Developer: your relation with " + other.Name + " is now " + after + ".", other.Id);
        }
    }
}
