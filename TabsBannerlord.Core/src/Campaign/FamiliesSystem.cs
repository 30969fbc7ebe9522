/*
 * Runs family life for campaign heroes: ages worked out from birth days, kinship and marriage
 * checks, and a daily cycle of upbringing, conception, birth, matchmaking, old-age death, clan
 * leadership and visiting cousins. EnsureFamilyFields fills in missing containers on loaded state
 * and may call StartFamilies, which runs once: it gives every hero a sex and birth day, then
 * builds a family around each AI clan's head. After that, DailyFamilies runs its stages in a fixed
 * order at most once per game day, all drawing on the "families" random stream. Deaths go through
 * HeroDies and AfterHeroDeath, which undo spouse links, courtships, party membership and clan
 * leadership. All data is read from and written to the shared campaign state and content reached
 * through C.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    internal sealed class FamiliesSystem
    {
        /// <summary>
        /// Set once from the constructor argument; every State and Content lookup in this class
        /// goes through it.
        /// </summary>
        private readonly Campaign C;
        internal FamiliesSystem(Campaign host) { C = host; }

        private ContentDatabase Content { get { return C.Content; } }
        private CampaignState State { get { return C.State; } }

        // ----- ages and kin -----

        public double HeroAge(Hero h)
        {
            // A null hero counts as age 0, so callers can pass lookups that found nothing.
            if (h == null) return 0;
            // A dead hero stops ageing on its DeathDay. A dead hero whose DeathDay is still
            // negative keeps ageing against today.
            long end = h.State == HeroState.Dead && h.DeathDay >= 0 ? h.DeathDay : State.Clock.Day;
            // 84 days make one year of age: a hero born 168 days ago is 2.0. A BornDay later than
            // the end day is clamped to 0 rather than going negative.
            return Math.Max(0, (end - h.BornDay) / 84d);
        }

        /// <summary>Whole years lived.</summary>
        public int HeroYears(Hero h) { return (int)Math.Floor(HeroAge(h) + 1e-9); }

        /// <summary>
        /// A hero whose sex is still Unspecified has not been given an identity yet, so it is never
        /// treated as a child, and IsGrown counts it as grown.
        /// </summary>
        public bool IsChild(Hero h) { return h != null && h.Sex != HeroSex.Unspecified && HeroAge(h) < 18; }
        public bool IsGrown(Hero h) { return h != null && !IsChild(h); }
        public bool IsAlive(Hero h) { return h != null && h.State != HeroState.Dead; }

        public Hero SpouseOf(Hero h)
        {
            // An empty SpouseId returns null without a lookup. The spouse must also point back, so
            // a one-sided link is ignored.
            Hero spouse = h == null || string.IsNullOrEmpty(h.SpouseId) ? null : State.Heroes.Get(h.SpouseId);
            // The spouse == null test comes first, so h.State is not read when h was null.
            if (spouse == null || spouse.State == HeroState.Dead || h.State == HeroState.Dead
                || spouse.SpouseId != h.Id) return null;
            return spouse;
        }

        public IEnumerable<Hero> ChildrenOf(Hero h)
        {
            if (h == null) return Enumerable.Empty<Hero>();
            // Scans every hero, dead children included, so callers filter by State when they need
            // only the living.
            return State.Heroes.Where(c => c.FatherId == h.Id || c.MotherId == h.Id);
        }

        public IEnumerable<Hero> ParentsOf(Hero h)
        {
            if (h == null) yield break;
            // The father comes first, then the mother; a parent id that finds no hero is simply
            // skipped.
            Hero f = State.Heroes.Get(h.FatherId), m = State.Heroes.Get(h.MotherId);
            if (f != null) yield return f;
            if (m != null) yield return m;
        }

        public IEnumerable<Hero> SiblingsOf(Hero h)
        {
            if (h == null) return Enumerable.Empty<Hero>();
            // Half-siblings count, because sharing either parent is enough. An empty parent id
            // never matches, so two heroes who both lack a father are not siblings through that.
            return State.Heroes.Where(o => o.Id != h.Id && ((!string.IsNullOrEmpty(h.FatherId) && o.FatherId == h.FatherId)
                || (!string.IsNullOrEmpty(h.MotherId) && o.MotherId == h.MotherId)));
        }

        internal void AddAncestors(Hero h, int generations, HashSet<string> into)
        {
            if (h == null || generations <= 0) return;
            foreach (Hero p in ParentsOf(h))
            {
                // HashSet.Add returns false for an id already present, so a shared ancestor is
                // walked once. With generations 2 the set gains parents and grandparents.
                if (into.Add(p.Id)) AddAncestors(p, generations - 1, into);
            }
        }

        /// <summary>Two people are too close to wed when one is the other's
        /// parent or grandparent, or they share a parent or grandparent.</summary>
        public bool AreCloseKin(Hero a, Hero b)
        {
            if (a == null || b == null) return false;
            // Each set starts with the person themselves, so a parent or grandparent of the other
            // shows up directly in the overlap.
            var aSet = new HashSet<string>(StringComparer.Ordinal) { a.Id };
            var bSet = new HashSet<string>(StringComparer.Ordinal) { b.Id };
            AddAncestors(a, 2, aSet);
            AddAncestors(b, 2, bSet);
            // Example: if a's grandfather is b's father, both sets hold him, so aunt, uncle and
            // niece are blocked. First cousins share a grandparent and are blocked too. Second
            // cousins share only great-grandparents, who are never added, so they may wed.
            return aSet.Overlaps(bSet);
        }

        // ----- reports -----

        public bool IsNoble(Hero h)
        {
            // Nobles are lords, the player, and companions marked as family, such as kin born into
            // or married into the player's clan.
            return h != null && (h.Occupation == HeroOccupation.Lord
                || h.Occupation == HeroOccupation.Player
                || (h.Occupation == HeroOccupation.Companion && h.IsFamily));
        }

        public string MarriageReason(Hero a, Hero b)
        {
            // Returns "" when the match is allowed; otherwise the message of the first check that
            // fails.
            if (a == null || b == null || a.Id == b.Id) return "Choose two different people.";
            // All of a's checks run before any of b's, so when both fail, the message names a.
            foreach (Hero h in new[] { a, b })
            {
                if (h.State == HeroState.Dead) return h.Name + " has died.";
                // IsChild is false for a hero with Unspecified sex, so such a hero falls through
                // to the family-not-known message below.
                if (IsChild(h)) return h.Name + " is too young to marry.";
                if (h.State != HeroState.Active) return h.Name + " is not free to marry.";
                if (!IsNoble(h)) return h.Name + " is not of a noble family.";
                if (SpouseOf(h) != null) return h.Name + " is already married.";
                if (h.Sex == HeroSex.Unspecified) return h.Name + "'s family is not yet known.";
            }
            // Both sexes are known by this point, because the loop rejects Unspecified.
            if (a.Sex == b.Sex) return "A marriage needs a man and a woman.";
            if (AreCloseKin(a, b)) return a.Name + " and " + b.Name + " are too closely related.";
            return "";
        }

        /// <summary>Parties this clan may have out in the field at once.</summary>
        public int LordPartyLimit(Clan clan)
        {
            int limit;
            // The limit is 2 when there is no clan, no Families block, no LordParties map, or no
            // entry for the clan. StartFamilies stores a value between 1 and 2 per AI clan.
            return clan == null || State.Families?.LordParties == null
                   || !State.Families.LordParties.TryGetValue(clan.Id, out limit)
                ? 2 : limit;
        }

        /// <summary>The settlement a clan keeps at home: its first town or castle, else its first village.</summary>
        public Settlement ClanHome(Clan clan)
        {
            if (clan == null) return null;
            // Hideouts are excluded. Every non-village type sorts before villages, and ties go by
            // ordinal id, so the same clan always gets the same home.
            return State.Settlements.Where(s => s.OwnerClanId == clan.Id && s.Type != SettlementType.Hideout)
                .OrderBy(s => s.Type == SettlementType.Village ? 1 : 0).ThenBy(s => s.Id, StringComparer.Ordinal).FirstOrDefault();
        }

        public string ClanSurname(Clan clan)
        {
            if (clan == null) return "";
            FamiliesState f = State.Families;
            string save;
            // The cached surname is kept in campaign state. An empty cached value counts as
            // missing and is worked out again.
            if (f.ClanSurnames.TryGetValue(clan.Id, out save) && !string.IsNullOrEmpty(save)) return save;
            // This needs State.Families to be non-null, which EnsureFamilyFields makes sure of.
            // The player's clan takes its surname from the player hero's name.
            save = clan.Id == State.PlayerClanId ? Families.SurnameOf(State.PlayerHero?.Name) : "";
            if (string.IsNullOrEmpty(save))
                save = Wanderers.Surname(clan.CultureId, StableHash.Fnv1a64("surname|" + clan.Id));
            // The result is written back, so later calls return it from the cache.
            return f.ClanSurnames[clan.Id] = save;
        }

        /// <summary>Living members of the clan, notables left out.</summary>
        public List<Hero> LivingClanMembers(Clan clan)
        {
            if (clan == null) return new List<Hero>();
            // Inactive children and captives are included; dead heroes and notables are not.
            return State.Heroes.Where(h => h.ClanId == clan.Id && h.State != HeroState.Dead
                   && h.Occupation != HeroOccupation.Notable).ToList();
        }

        public List<Hero> ClanFamily(Clan clan)
        {
            // Narrows the living members to those IsNoble accepts.
            return LivingClanMembers(clan).Where(IsNoble).ToList();
        }


        // ===== families: stage setup =====

        public CampaignSettings Settings { get { return State.Settings ?? (State.Settings = new CampaignSettings()); } }

        /// <summary>A loaded campaign older than this system has neither the block nor
        /// the identity fields; give them once, after which the new mechanics run.</summary>
        public void EnsureFamilyFields()
        {
            // Records whether anything was filled in, so State.Touch is called only when the state
            // actually changed.
            bool changed = false;
            if (State.Families == null) { State.Families = new FamiliesState(); changed = true; }
            FamiliesState f = State.Families;
            // New maps use ordinal keys, so their sorted order does not depend on culture
            // settings.
            if (f.ClanSurnames == null) { f.ClanSurnames = new SortedDictionary<string, string>(StringComparer.Ordinal); changed = true; }
            if (f.Courtships == null) { f.Courtships = new List<CourtshipState>(); changed = true; }
            if (f.RelativeDueDay == null) { f.RelativeDueDay = new SortedDictionary<string, long>(StringComparer.Ordinal); changed = true; }
            if (f.LordParties == null) { f.LordParties = new SortedDictionary<string, int>(StringComparer.Ordinal); changed = true; }

            foreach (Hero h in State.Heroes)
            {
                // Per-hero containers are filled in only where null; existing values are kept.
                if (h.FormerSpouseIds == null) { h.FormerSpouseIds = new List<string>(); changed = true; }
                if (h.DivorcedIds == null) { h.DivorcedIds = new List<string>(); changed = true; }
                if (h.BirthClanId == null) { h.BirthClanId = ""; changed = true; }
                if (h.Education == null) { h.Education = new SortedDictionary<string, string>(StringComparer.Ordinal); changed = true; }
            }

            // Families start here only for a campaign that already has lords. A campaign without
            // lords leaves Started false, and DailyFamilies then does nothing.
            if (!f.Started)
            {
                bool hasLords = State.Heroes.Any(h => h.Occupation == HeroOccupation.Lord);
                if (hasLords)
                {
                    // An old campaign: give every clan its descent and a start.
                    Hero player = State.PlayerHero;
                    // This must come before StartFamilies, because GiveIdentity would give the
                    // player a sex and hide the fact that none was chosen.
                    if (player != null && player.Sex == HeroSex.Unspecified) f.PlayerSexChosen = false;
                    StartFamilies();
                    changed = true;
                }
            }
            if (changed) State.Touch();
        }

        /// <summary>Give every vanilla hero a father, a mother and a line of kin.</summary>
        public void StartFamilies()
        {
            FamiliesState f = State.Families;
            // The Started flag makes setup run once, even if it is called again.
            if (f.Started) return;
            // This is the same named stream DailyFamilies uses, so family randomness stays in one
            // sequence.
            RandomStream r = State.Random.Get("families");

            // Identities first: the bloodline is built around them.
            foreach (Hero h in State.Heroes.ToList()) GiveIdentity(h);

            // Every existing hero name is passed on as taken, and NewKin adds each new name as it
            // goes.
            var taken = new HashSet<string>(State.Heroes.Select(h => h.Name), StringComparer.Ordinal);
            // The player's clan, bandits and eliminated clans get no generated family.
            foreach (Clan c in State.Clans.Where(c => !c.IsBandit && !c.IsEliminated && c.Id != State.PlayerClanId).ToList())
            {
                // The clan may field one party per living lord, between one and two.
                int now = State.Heroes.Count(h => h.ClanId == c.Id && h.Occupation == HeroOccupation.Lord
                                   && h.State != HeroState.Dead);
                // The clamp keeps the limit between 1 and 2: zero living lords gives 1, one gives
                // 1, and three or more give 2.
                f.LordParties[c.Id] = Math.Max(1, Math.Min(2, now));
                FoundClanFamily(c, r, taken);
            }
            // Called for its side effect of caching the player's surname from the player's name.
            if (State.PlayerClan != null) ClanSurname(State.PlayerClan);   // name the player's family now
            f.Started = true;
            // LastDay is set to today, so DailyFamilies skips the day on which setup happened.
            f.LastDay = State.Clock.Day;
            State.Touch();
        }

        /// <summary>Give a hero its sex and birth day if it has none; true if changed.</summary>
        internal bool GiveIdentity(Hero h)
        {
            // Only heroes with Unspecified sex are changed, so each hero gets an identity once and
            // later calls return false.
            if (h == null || h.Sex != HeroSex.Unspecified) return false;
            // The key comes from a hash of the hero id, so sex fallback, age and birth offset are
            // the same on every run.
            ulong key = StableHash.Fnv1a64("identity|" + h.Id);
            HeroSex sex = Families.SexOfName(h.Name);
            if (sex == HeroSex.Unspecified)
                sex = key % 100 < (h.Occupation == HeroOccupation.Lord ? 60UL : 50UL) ? HeroSex.Male : HeroSex.Female;
            h.Sex = sex;

            Clan clan = State.Clans.Get(h.ClanId);
            int years;
            // Ages in years: the player uses their creation age if it is positive, else 30. Clan
            // leaders get 38 to 60, other lords 20 to 44, companions 20 to 45, and everyone else
            // 25 to 50.
            if (h.IsPlayer) years = h.Creation != null && h.Creation.Age > 0 ? h.Creation.Age : 30;
            else if (h.Occupation == HeroOccupation.Lord)
                years = clan != null && clan.LeaderHeroId == h.Id
                    ? 38 + (int)((key / 7) % 23)
                    : 20 + (int)((key / 7) % 25);
            else if (h.Occupation == HeroOccupation.Companion) years = 20 + (int)((key / 7) % 26);
            else years = 25 + (int)((key / 7) % 26);

            // The player is measured from day 0 with no offset, so on day 0 the player is exactly
            // their chosen age. Everyone else is measured from today.
            long birthday = h.IsPlayer ? 0 : State.Clock.Day;
            // Non-players also lose key / 1009 % 84 extra days (0 to 83), which spreads birthdays
            // through the year. Example: today 1000, 30 years, offset 10 gives BornDay 1000 − 2520
            // − 10 = −1530.
            h.BornDay = birthday - years * 84L
                                 - (long)(h.IsPlayer ? 0UL : key / 1009 % 84UL);
            // Lords are flagged as family, which KeepFamiliesAtHome and ChooseClanLeader look at.
            if (h.Occupation == HeroOccupation.Lord) h.IsFamily = true;
            if (h.FormerSpouseIds == null) h.FormerSpouseIds = new List<string>();
            if (h.Education == null) h.Education = new SortedDictionary<string, string>(StringComparer.Ordinal);
            return true;
        }

        /// <summary>Father, mother and kin for one clan: every lord young enough and
        /// with no parents of its own becomes the head's child, and a marriage is made
        /// if the head has none.</summary>
        internal void FoundClanFamily(Clan clan, RandomStream rng, HashSet<string> taken)
        {
            // The leader sorts first. OrderBy keeps the heroes' existing order for ties, so with
            // no living leader among the lords, the first lord in hero order becomes head.
            var members = State.Heroes.Where(h => h.ClanId == clan.Id && h.Occupation == HeroOccupation.Lord
                        && h.State != HeroState.Dead)
                .OrderBy(h => h.Id == clan.LeaderHeroId ? 0 : 1).ToList();
            if (members.Count == 0) return;
            Hero head = members[0];
            double headAge = HeroAge(head);

            // Children of the head already in the world.
            foreach (Hero m in members.Skip(1))
            {
                // A lord at least 20 years younger than the head, with no parents yet, becomes the
                // head's child. SetParent chooses the mother or father slot from the head's sex.
                if (headAge - HeroAge(m) >= 20 && string.IsNullOrEmpty(m.FatherId)
                    && string.IsNullOrEmpty(m.MotherId))
                    SetParent(m, head);
            }
            // Children linked above stay linked even when no spouse is made. Heads who are already
            // married, under 22, or of unknown sex stop here.
            if (SpouseOf(head) != null || headAge < 22 || head.Sex == HeroSex.Unspecified) return;

            Settlement home = ClanHome(clan);
            HeroSex spouseSex = head.Sex == HeroSex.Male ? HeroSex.Female : HeroSex.Male;
            // The spouse's age is the head's whole age plus rng.Range(-6, 5), clamped to 20 to 70.
            int years = Math.Max(20,
                Math.Min(70, (int)headAge + rng.Range(-6, 5)));
            Hero spouse = NewKin(clan, spouseSex, years, home, rng, taken, true);
            spouse.SpouseId = head.Id;
            head.SpouseId = spouse.Id;
            // A child gets the new spouse as its other parent only if the spouse is at least 18
            // years older than the child.
            foreach (Hero child in ChildrenOf(head).ToList())
                if (HeroAge(spouse) - HeroAge(child) >= 18) SetParent(child, spouse);

            // The wife of the couple is the one who bears.
            Hero mother = head.Sex == HeroSex.Female ? head : spouse;
            // A child of age k was born when the mother was her age minus k. The low bound keeps
            // her at most 44 at that birth, and the child at least 1.
            int firstBirthLo = Math.Max(1, (int)Math.Ceiling(HeroAge(mother)) - 44);
            // The high bound keeps her at least 19 at the birth, and the child at most 17.
            // Example: a mother of 30 gives ages 1 to 11; a mother of 40 gives 1 to 17; a mother
            // of 19.5 gives a high bound of 0, and no children are made.
            int firstBirthHi = Math.Min(17, (int)HeroAge(mother) - 19);
            if (firstBirthHi < firstBirthLo) return;
            int children = rng.Range(0, 3);
            for (int i = 0; i < children; i++)
            {
                Hero child = NewKin(clan, rng.Chance(0.5) ? HeroSex.Male : HeroSex.Female,
                    rng.Range(firstBirthLo, firstBirthHi + 1), home, rng, taken, false);
                SetParent(child, head);
                SetParent(child, spouse);
                // Stages the child's age has already passed are filled in at random, so
                // GrowChildren does not ask about them again.
                foreach (EducationStageDef stage in Families.EducationStages.Where(s => HeroAge(child) >= s.Age))
                    child.Education[stage.StageId] = rng.Pick(Families.EducationStage(stage.StageId).Choices).Id;
            }
        }

        internal static void SetParent(Hero child, Hero parent)
        {
            // Any parent who is not female fills the father slot. An earlier value in that slot is
            // overwritten.
            if (parent.Sex == HeroSex.Female) child.MotherId = parent.Id;
            else child.FatherId = parent.Id;
        }

        /// <summary>A kinsman or woman, with a name its people use, unmarried and at home.</summary>
        internal Hero NewKin(Clan clan, HeroSex sex, double age, Settlement home, RandomStream rng,
                             ICollection<string> taken, bool grown, string cultureId = null)
        {
            // A given culture overrides the clan's; BearChild uses this to pass on a parent's
            // culture.
            string culture = string.IsNullOrEmpty(cultureId) ? clan.CultureId : cultureId;
            // Kin of the player's clan become companions; kin of every other clan become lords.
            bool player = clan.Id == State.PlayerClanId;
            var h = new Hero
            {
                Id = State.Ids.Allocate("hero.kin"),
                Name = Families.Name(culture, sex, ClanSurname(clan), rng, taken),
                ClanId = clan.Id,
                CultureId = culture,
                UnitId = KinUnit(clan, culture),
                Occupation = player ? HeroOccupation.Companion : HeroOccupation.Lord,
                IsFamily = true,
                Sex = sex,
                BornDay = State.Clock.Day - (long)Math.Round(age * 84),
                State = grown ? HeroState.Active : HeroState.Inactive,
                SettlementId = home?.Id ?? "",
                Level = grown ? 5 : 1,
            };
            // Only grown kin get starting skills: every original skill is 10 plus a random amount,
            // except smithing and riding, which stay at exactly 10.
            if (grown)
            {
                foreach (string skill in SkillIds.Original)
                    h.Skills[skill] = skill == "smithing" || skill == "riding" ? 10 : 10 + rng.Range(0, 30);
            }
            // A lord unit of the culture, when one exists, takes precedence.
            string unit = Campaign.LordUnitFor(Content, culture, h.Id);
            // The lord unit replaces KinUnit's choice only when its id names a unit present in
            // content.
            if (!string.IsNullOrEmpty(unit) && Content.Units.Get(unit) != null) h.UnitId = unit;
            // The hero is added to State.Heroes before the development system initialises it.
            State.Heroes.Add(h);
            C.HeroDevelopmentSystem.InitialiseHero(h);
            // The new name is marked as taken, so later kin made with the same set in the same
            // batch avoid it.
            taken.Add(h.Name);
            return h;
        }

        /// <summary>A unit for a culture's kin: their own culture's, else the
        /// clan's, else the clan leader's, else the player's.</summary>
        internal string KinUnit(Clan clan, string cultureId)
        {
            // The fallback order is: the given culture's hero unit, if it is a known unit; then
            // the clan culture's; then the clan leader's unit; then the player's unit; else "".
            string id = Content.Cultures.Get(cultureId ?? "")?.HeroUnit;
            if (!string.IsNullOrEmpty(id) && Content.Units.Get(id) != null) return id;
            id = Content.Cultures.Get(clan?.CultureId ?? "")?.HeroUnit;
            if (!string.IsNullOrEmpty(id) && Content.Units.Get(id) != null) return id;
            id = State.Heroes.Get(clan?.LeaderHeroId ?? "")?.UnitId ?? State.PlayerHero?.UnitId ?? "";
            return id;
        }

        /// <summary>Once a day: educate children, bring births, marry lords, send
        /// kin, keep families at home, run natural deaths.</summary>
        internal void DailyFamilies()
        {
            FamiliesState f = State.Families;
            // The daily pass is skipped before families start, and while the line awaits an heir
            // or has ended.
            if (f == null || !f.Started || f.AwaitingHeir || f.LineEnded) return;
            long today = State.Clock.Day;
            // LastDay guards the pass so it runs at most once per game day, however often it is
            // called.
            if (f.LastDay >= today) return;
            f.LastDay = today;
            RandomStream rng = State.Random.Get("families");

            // Anyone put on the map since is someone's child.
            foreach (Hero h in State.Heroes.ToList()) GiveIdentity(h);

            if (!Settings.PeopleAge)
            {
                // Nobody ages: every living hero's birth day moves forward with the day.
                foreach (Hero h in State.Heroes)
                    if (h.State != HeroState.Dead && h.Sex != HeroSex.Unspecified) h.BornDay += 1;
            }

            // Children grow up and babies are delivered before new conceptions. Deaths come last
            // among the life events, and everything after them is skipped if a death ended the
            // line.
            GrowChildren(rng);
            DeliverChildren(rng);
            if (Settings.Births) ConceiveChildren(rng);
            if (Settings.LordsMarry) MatchLords(rng);
            if (Settings.OldAgeDeaths) DeathsOfOldAge(rng);
            if (f.AwaitingHeir || f.LineEnded) return;   // a death above ended the line
            // The clean-up stages then run: homes, leaders, inheritance, and finally new cousins.
            KeepFamiliesAtHome();
            RepairClanLeaders();
            C.InheritExtinctClans();
            SendRelatives(rng);
        }

        // ----- growing up -----

        internal void GrowChildren(RandomStream rng)
        {
            EducationStageDef[] stages = Families.EducationStages;   // ordered by age
            // Only Inactive heroes with a known sex count as children here; ComeOfAge makes them
            // Active, which removes them from later passes.
            foreach (Hero child in State.Heroes.Where(h => h.State == HeroState.Inactive && h.Sex != HeroSex.Unspecified).ToList())
            {
                double age = HeroAge(child);
                bool player = child.ClanId == State.PlayerClanId;
                for (int i = 0; i < stages.Length; i++)
                {
                    EducationStageDef stage = stages[i];
                    if (age < stage.Age || child.Education.ContainsKey(stage.StageId)) continue;
                    // A stage's window runs until the next stage's age, or until 18 for the last
                    // stage.
                    double hi = i + 1 < stages.Length ? stages[i + 1].Age : 18;
                    // Inside the window, a player's child waits for the player to choose.
                    // Non-player children, and player children whose window has passed, get a
                    // random choice.
                    if (player && age < hi)
                    {
                        // Announced on the day they reach the stage; the choice then
                        // waits in the family screen.
                        if (Math.Round(age * 84) == stage.Age * 84) C.Raise(CampaignEventKind.Family,
                            string.Format("{0} is {1}: choose their upbringing in the family screen.", child.Name, stage.Age), forcePause: false, child.Id);
                    }
                    else child.Education[stage.StageId] = rng.Pick(Families.EducationStage(stage.StageId).Choices).Id;
                }
                // From 18 on, the child comes of age during this pass.
                if (age >= 18) ComeOfAge(child, rng);
            }
        }

        internal void ComeOfAge(Hero child, RandomStream rng)
        {
            // Any stage left undecided is picked at random.
            foreach (EducationStageDef stage in Families.EducationStages.Where(s => !child.Education.ContainsKey(s.StageId)))
                child.Education[stage.StageId] = rng.Pick(Families.EducationStage(stage.StageId).Choices).Id;
            // Skills are rebuilt from the completed upbringing and replace any earlier skills.
            child.Skills = Families.GrownSkills(child.Education, rng);
            C.HeroDevelopmentSystem.InitialiseHero(child);
            // Level and health are set after InitialiseHero. The Active state takes the hero out
            // of GrowChildren and EducationDue.
            child.Level = 1;
            child.Health = 1.0;
            child.State = HeroState.Active;

            Clan clan = State.Clans.Get(child.ClanId);
            // The home fallback is: the hero's current settlement, then the clan home, then the
            // town nearest the player's party, or the zero point if there is no party.
            Settlement home = State.Settlements.Get(child.SettlementId) ?? ClanHome(clan)
                ?? NearestTown(State.PlayerParty?.Position ?? Vec2.Zero, clan);
            child.SettlementId = home?.Id ?? "";
            if (child.ClanId == State.PlayerClanId)
            {
                string msg = child.Name + " has come of age" + (home != null
                    ? " and waits for you at " + home.Name + ": meet them there to bring them into your party." : ".");
                State.AddLog(LogCategory.Info, msg, child.Id, home?.Id ?? "");
                C.Raise(CampaignEventKind.Family, msg, forcePause: false, new[] { child.Id, home?.Id ?? "" });
            }
            else State.AddLog(LogCategory.Politics, child.Name + " of " + (clan?.Name ?? "no clan") + " has come of age.", child.Id, clan?.Id ?? "");
        }

        /// <summary>The reason a choice can't be made, "" when it can.</summary>
        public string EducationReason(string childId, string stageId, string choiceId)
        {
            Hero child = State.Heroes.Get(childId);
            // Only Inactive children of the player's clan can have choices made for them.
            if (child == null || child.ClanId != State.PlayerClanId || child.State != HeroState.Inactive)
                return "You can only raise your own clan's children.";
            EducationStageDef stage = Families.EducationStages.FirstOrDefault(s => s.StageId == stageId);
            if (stage == null) return "Unknown step of their upbringing.";
            if (HeroAge(child) < stage.Age) return string.Format("{0} is too young for this yet (at {1}).", child.Name, stage.Age);
            if (child.Education.ContainsKey(stageId)) return "That's already decided.";
            // A choice is valid only if CharacterCreation knows it for that stage.
            if (CharacterCreation.LifeStageChoice(stageId, choiceId) == null) return "Pick one of the paths on offer.";
            return "";
        }

        public CommandResult ChooseEducation(string childId, string stageId, string choiceId)
        {
            // Require runs only after EducationReason has confirmed the child exists, and def is
            // non-null for the same reason.
            string reason = EducationReason(childId, stageId, choiceId);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            Hero child = State.Heroes.Require(childId);
            CharacterChoiceDef def = CharacterCreation.LifeStageChoice(stageId, choiceId);
            child.Education[stageId] = choiceId;
            State.AddLog(LogCategory.Info, child.Name + "'s upbringing: " + def.Name + ".", child.Id);
            State.Touch();
            return CommandResult.Success(child.Name + ": " + def.Name + ".");
        }

        /// <summary>Pending stages of the player's children, for the family screen.</summary>
        public List<(Hero child, EducationStageDef stage)> EducationDue()
        {
            // Each child appears once for every stage they have reached and not yet decided, so a
            // child who skipped two stages yields two entries.
            return State.Heroes
                .Where(h => h.ClanId == State.PlayerClanId && h.State == HeroState.Inactive && h.Sex != HeroSex.Unspecified)
                .SelectMany(h => Families.EducationStages.Where(s => HeroAge(h) >= s.Age && !h.Education.ContainsKey(s.StageId))
                                                         .Select(s => (child: h, stage: s)))
                .ToList();
        }

        /// <summary>True when two people share a party or stand in the same settlement.</summary>
        internal bool Together(Hero a, Hero b)
        {
            Func<Hero, string> place = h =>
            {
                Party party = State.Parties.Get(h.PartyId);
                // A hero in a party counts as at a place only while that party is InSettlement; on
                // the map the place is "". A hero outside any party uses their own SettlementId.
                return party != null ? party.State == PartyState.InSettlement ? party.CurrentSettlementId : ""
                                     : h.SettlementId ?? "";
            };
            if (a == null || b == null) return false;
            // Two heroes in the same party are together wherever that party is.
            if (!string.IsNullOrEmpty(a.PartyId) && a.PartyId == b.PartyId) return true;
            string pa = place(a), pb = place(b);
            // An empty place never matches, so two heroes both out on the map are not together
            // unless they share a party.
            return pa.Length > 0 && pa == pb;
        }

        // ----- births -----

        internal void ConceiveChildren(RandomStream rng)
        {
            var clanSizes = new Dictionary<string, int>(StringComparer.Ordinal);
            // Counts living heroes per clan, children and notables included, for the crowding
            // factor.
            foreach (Hero h in State.Heroes)
                if (h.State != HeroState.Dead && !string.IsNullOrEmpty(h.ClanId))
                    clanSizes[h.ClanId] = (clanSizes.TryGetValue(h.ClanId, out int n) ? n : 0) + 1;

            // Only Active women with no child due can conceive; ChildDueDay is −1 when nothing is
            // pending.
            foreach (Hero mother in State.Heroes.Where(h => h.Sex == HeroSex.Female && h.State == HeroState.Active && h.ChildDueDay < 0).ToList())
            {
                Hero father = SpouseOf(mother);
                // The father must be Active as well, so a captive or Inactive husband stops
                // conception.
                if (father == null || father.State != HeroState.Active) continue;
                double chance = Families.YearlyChildChance(HeroAge(mother));
                if (chance <= 0) continue;
                bool player = mother.ClanId == State.PlayerClanId || father.ClanId == State.PlayerClanId;
                // Couples that touch the player's clan must be together before the roll; other
                // couples are not limited by distance.
                if (player && !Together(mother, father)) continue;   // out of reach: the dice wait
                // A couple stops at five living children they share.
                if (ChildrenOf(mother).Count(c => c.State != HeroState.Dead && (c.FatherId == father.Id || c.MotherId == father.Id)) >= 5) continue;
                double crowding = Families.CrowdingFactor(clanSizes.TryGetValue(mother.ClanId ?? "", out int sz) ? sz : 0);
                if (crowding <= 0) continue;
                // The yearly chance is turned into a daily one and scaled by how crowded the
                // mother's clan is.
                if (rng.Chance(Families.DailyChance(chance) * crowding))
                {
                    // The child is due 36 days later; DeliverChildren picks it up on that day.
                    mother.ChildDueDay = State.Clock.Day + 36;
                    mother.ChildFatherId = father.Id;
                    if (player)
                    {
                        string msg = string.Format("{0} is expecting a child, due in {1} days.", mother.Name, 36);
                        State.AddLog(LogCategory.Info, msg, mother.Id);
                        C.Raise(CampaignEventKind.Family, msg, forcePause: false, mother.Id);
                    }
                }
            }
        }

        internal void DeliverChildren(RandomStream rng)
        {
            // Every mother whose due day has come is handled, including any whose day passed while
            // the pass was skipped.
            foreach (Hero mother in State.Heroes.Where(h => h.ChildDueDay >= 0 && h.ChildDueDay <= State.Clock.Day).ToList())
            {
                // A dead mother's pregnancy is cleared and no child is born.
                if (mother.State == HeroState.Dead) { mother.ChildDueDay = -1; mother.ChildFatherId = ""; continue; }
                BearChild(mother, rng);
            }
        }

        /// <summary>Deliver one child of a mother: clan, place, sex and name chosen,
        /// kin wired in, and the player's clan told of it.</summary>
        internal Hero BearChild(Hero mother, RandomStream rng)
        {
            Hero father = State.Heroes.Get(mother.ChildFatherId);
            // The child joins the player's clan if either parent belongs to it; otherwise the
            // father's clan, or the mother's if his cannot be found.
            Clan clan = mother.ClanId == State.PlayerClanId || father?.ClanId == State.PlayerClanId
                ? State.PlayerClan : State.Clans.Get(father?.ClanId ?? "") ?? State.Clans.Get(mother.ClanId);
            // The pregnancy is cleared before the clan check, so a mother with no clan loses it
            // and no child is made.
            mother.ChildDueDay = -1;
            mother.ChildFatherId = "";
            if (clan == null) return null;
            var taken = new HashSet<string>(State.Heroes.Select(h => h.Name), StringComparer.Ordinal);
            Settlement where = BirthPlace(mother, clan);
            HeroSex sex = rng.Chance(0.5) ? HeroSex.Male : HeroSex.Female;
            // The child takes the father's culture, else the mother's.
            string culture = (father ?? mother).CultureId;
            // Age 0 with grown false gives an Inactive, level 1 child; BornDay is then set exactly
            // to today.
            Hero child = NewKin(clan, sex, 0, where, rng, taken, false, culture);
            child.BornDay = State.Clock.Day;
            child.MotherId = mother.Id;
            child.FatherId = father?.Id ?? "";

            // Whatever the family fights with is what the heir is taught first.
            Hero weaponMaster = new[] { mother, father }.FirstOrDefault(p => p != null && p.ClanId == clan.Id
                && Content.Units.Get(p.UnitId) != null);
            if (clan.Id == State.PlayerClanId && weaponMaster != null) child.UnitId = weaponMaster.UnitId;

            string place = where == null ? "" : " at " + where.Name;
            // Example message: "A and B have a son, C, at D." Without a father it reads "A has a
            // son, C."
            string msg = mother.Name + (father != null ? " and " + father.Name + " have" : " has") + " a "
                         + (sex == HeroSex.Female ? "daughter" : "son") + ", " + child.Name + (place.Length > 0 ? "," + place : "") + ".";
            if (clan.Id == State.PlayerClanId) { State.AddLog(LogCategory.Info, msg, child.Id, where?.Id ?? "");
                C.Raise(CampaignEventKind.Family, msg, forcePause: false, child.Id, where?.Id ?? ""); }
            else State.AddLog(LogCategory.Politics, msg, child.Id, clan.Id);
            return child;
        }

        /// <summary>Where a birth happens: for the player's clan where the mother is,
        /// if it is safe; else the clan's home, else where the mother is if safe,
        /// else the nearest friendly town.</summary>
        internal Settlement BirthPlace(Hero mother, Clan clan)
        {
            Party party = State.Parties.Get(mother.PartyId);
            // A mother in a party is at the party's settlement only when it is InSettlement, and
            // nowhere while on the map; a mother outside a party uses her SettlementId.
            Settlement here = party != null
                ? party.State == PartyState.InSettlement ? State.Settlements.Get(party.CurrentSettlementId) : null
                : State.Settlements.Get(mother.SettlementId);
            // A player's clan birth stays where the mother is, if that place is not a hideout and
            // not owned by a hostile clan.
            if (here != null && here.Type != SettlementType.Hideout && !State.AreHostile(clan, State.Clans.Get(here.OwnerClanId))
                && clan.Id == State.PlayerClanId) return here;
            Settlement home = ClanHome(clan);
            if (home != null) return home;
            // Other clans use the mother's safe location only when they have no home settlement.
            if (here != null && here.Type != SettlementType.Hideout && !State.AreHostile(clan, State.Clans.Get(here.OwnerClanId))) return here;
            // The search point is the party's position, then the mother's settlement, then the
            // player's party, then the zero point.
            Vec2 at = party?.Position ?? State.Settlements.Get(mother.SettlementId)?.Position
                   ?? State.PlayerParty?.Position ?? Vec2.Zero;
            return NearestTown(at, clan);
        }

        internal Settlement NearestTown(Vec2 from, Clan clan)
        {
            var towns = State.Settlements.Where(s => s.Type == SettlementType.Town).ToList();
            // Towns owned by hostile clans are dropped. If every town is hostile, all towns are
            // used, so a town is still returned whenever one exists.
            var usable = towns.Where(s => !State.AreHostile(clan, State.Clans.Get(s.OwnerClanId))).ToList();
            // Ties in distance go by ordinal id. The result is null only when there are no towns.
            return (usable.Count > 0 ? usable : towns).OrderBy(s => Vec2.Distance(from, s.Position)).ThenBy(s => s.Id, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        // ----- marriage -----

        /// <summary>The spouse who changes clans: the woman unless she leads her
        /// clan, else the man unless he leads his; nobody when both lead.</summary>
        internal Hero MarriageMover(Hero a, Hero b)
        {
            // The pair is expected to have one female. When a is not female, b is taken as the
            // woman and a as the man.
            Hero woman = a.Sex == HeroSex.Female ? a : b, man = ReferenceEquals(woman, a) ? b : a;
            bool womanLeads = State.Clans.Get(woman.ClanId)?.LeaderHeroId == woman.Id;
            bool manLeads = State.Clans.Get(man.ClanId)?.LeaderHeroId == man.Id;
            if (!womanLeads) return woman;
            if (!manLeads) return man;
            // Returning null here keeps both in their clans; MatchLords never pairs two clan heads
            // (see below).
            return null;   // two clan heads: each keeps their clan
        }

        internal bool AiNoble(Hero h)
        {
            Clan clan = State.Clans.Get(h.ClanId);
            // Covers lords of living, non-bandit clans other than the player's.
            return h.Occupation == HeroOccupation.Lord && clan != null && !clan.IsBandit && !clan.IsEliminated
                && clan.Id != State.PlayerClanId;
        }

        internal void MatchLords(RandomStream rng)
        {
            // The bachelor list is built once per pass. Its heroes are checked again in the loop,
            // because an earlier seeker may already have married one.
            var bachelors = State.Heroes.Where(h => AiNoble(h) && h.State == HeroState.Active && h.Sex != HeroSex.Unspecified
                                                      && IsGrown(h) && HeroAge(h) <= 55 && SpouseOf(h) == null).ToList();
            foreach (Hero seeker in bachelors)
            {
                if (SpouseOf(seeker) != null || seeker.State != HeroState.Active) continue;
                // Each free seeker has a 0.5% chance per day to look for a match.
                if (!rng.Chance(0.005)) continue;
                if (HeroBusy(seeker)) continue;
                Clan seekerClan = State.Clans.Get(seeker.ClanId);
                double age = HeroAge(seeker);
                var prospects = bachelors.Where(o => o.ClanId != seeker.ClanId && o.Sex != seeker.Sex
                        && SpouseOf(o) == null && o.State == HeroState.Active && Math.Abs(HeroAge(o) - age) <= 12
                        && MarriageReason(seeker, o).Length == 0
                        && !State.AreHostile(seekerClan, State.Clans.Get(o.ClanId))
                        && (MarriageMover(seeker, o) is Hero m ? LivingClanMembers(State.Clans.Get(ReferenceEquals(m, seeker) ? o.ClanId : seeker.ClanId)) : null)?.Count < 12
                        && !HeroBusy(o))
                    .OrderBy(o => State.Clans.Get(o.ClanId)?.KingdomId == seekerClan.KingdomId && !string.IsNullOrEmpty(seekerClan.KingdomId) ? 0 : 1)
                    .ThenBy(o => o.CultureId == seeker.CultureId ? 0 : 1).ThenBy(o => Math.Abs(HeroAge(o) - age))
                    .ThenBy(o => o.Id, StringComparer.Ordinal)
                    .Take(3).ToList();
                if (prospects.Count == 0) continue;
                // One of the top three, or fewer, is chosen at random.
                Hero wife = rng.Pick(prospects);
                Marry(seeker, wife, MarriageMover(seeker, wife));
            }
        }

        internal void Marry(Hero a, Hero b, Hero mover)
        {
            a.SpouseId = b.Id;
            b.SpouseId = a.Id;
            // mover must be a or b; MatchLords always passes a non-null one.
            Hero stay = ReferenceEquals(mover, a) ? b : a;
            Clan from = State.Clans.Get(mover.ClanId), to = State.Clans.Get(stay.ClanId);
            // BirthClanId is set only the first time, so a hero who marries again keeps their clan
            // of birth.
            if (from != null && string.IsNullOrEmpty(mover.BirthClanId)) mover.BirthClanId = from.Id;
            // Nothing moves when both are already in the same clan.
            if (to != null && mover.ClanId != to.Id) MoveToClan(mover, to);
            // An engagement ends once there is a wedding; a courting attempt on
            // either of them, too.
            State.Families.Courtships.RemoveAll(c => c.HeroId == a.Id || c.HeroId == b.Id
                                                     || c.SuitorId == a.Id || c.SuitorId == b.Id);
            // A marriage across two clans raises the relation between those clans by 15.
            if (from != null && to != null && from.Id != to.Id) C.AdjustClanRelation(from.Id, to.Id, 15);
            string msg = a.Name + " and " + b.Name + " are married." + (from != null && to != null && from.Id != to.Id
                         ? " " + mover.Name + " joins " + to.Name + "." : "");
            // Checks both current clans, and the clan the mover left, so a player-clan member
            // marrying out still counts.
            bool involvesPlayer = a.ClanId == State.PlayerClanId || b.ClanId == State.PlayerClanId || from?.Id == State.PlayerClanId;
            State.AddLog(involvesPlayer ? LogCategory.Info : LogCategory.Politics, msg, a.Id, b.Id);
            if (involvesPlayer) C.Raise(CampaignEventKind.Family, msg, forcePause: false, a.Id, b.Id);
        }

        /// <summary>Move a person into another clan: out of their party, to a new
        /// home, and a new leader for the clan they leave if they led it.</summary>
        internal void MoveToClan(Hero h, Clan to)
        {
            Clan from = State.Clans.Get(h.ClanId);
            // Role and governor posts are cleared before the clan changes.
            C.ClearHeroRoleAssignments(h.Id);
            C.ClearHeroGovernorAssignments(h.Id);
            Party party = State.Parties.Get(h.PartyId);
            if (party != null)
            {
                party.Troops.Heroes.Remove(h.Id);
                h.PartyId = "";
                // A lord party the hero led is disbanded, unless it is the player's party, is a
                // military party, or is already destroyed or disbanded.
                if (party.LeaderHeroId == h.Id && party.Kind == PartyKind.Lord && party.Id != State.PlayerPartyId
                    && C.MilitaryPartyFor(party) == null && party.State != PartyState.Destroyed && party.State != PartyState.Disbanded)
                    DisbandLordParty(party, h.Name + " married into " + to.Name);
            }
            // A hero leaving the player's clan hands their gear back to the bag and loses their
            // mount.
            if (from?.Id == State.PlayerClanId) { ReturnGearToBag(h); h.MountId = ""; }
            h.ClanId = to.Id;
            h.IsFamily = true;
            if (to.Id == State.PlayerClanId)
            {
                C.BringLordHorseIntoClan(h);
                h.Occupation = HeroOccupation.Companion;
                h.DailyWage = 0;
                h.HireCost = 0;
                // A hero joining the player's clan becomes an unpaid companion with no settlement.
                h.SettlementId = "";
            }
            else
            {
                h.Occupation = HeroOccupation.Lord;
                // The right side is worked out before the assignment, so the fallback search uses
                // the hero's old settlement position.
                h.SettlementId = ClanHome(to)?.Id
                    ?? (NearestTown(State.Settlements.Get(h.SettlementId)?.Position ?? party?.Position ?? Vec2.Zero, to)?.Id ?? "");
            }
            // h.ClanId already points to the new clan, so the hero is no longer among the old
            // clan's candidates.
            if (from != null && from.LeaderHeroId == h.Id) ChooseClanLeader(from, h);
            C.ReconcileCaravans();
            C.ReconcileMilitaryParties();
        }

        /// <summary>Dissolve a lord's party, garrison its home town if possible.</summary>
        internal void DisbandLordParty(Party p, string reason)
        {
            Settlement home = State.Settlements.Get(p.HomeSettlementId);
            // The party's home is used only while the party's clan still owns it; otherwise the
            // clan's home.
            if (home == null || home.OwnerClanId != p.ClanId) home = ClanHome(State.Clans.Get(p.ClanId));
            int home_count = 0, lost = 0;
            foreach (TroopStack s in p.Troops.Stacks)
            {
                // Troops go into the garrison with their healthy and wounded counts; with no
                // usable home, or a hideout, they are only counted as lost.
                if (home != null && home.Type != SettlementType.Hideout) { home.Garrison.Add(s.UnitId, s.Healthy, s.Wounded, 0); home_count += s.Total; }
                else lost += s.Total;
            }
            if (home != null && home.Type != SettlementType.Hideout)
                foreach (TroopStack s in p.Prisoners.Stacks) home.Prisoners.Add(s.UnitId, s.Healthy, s.Wounded, 0);
            // Both troop rolls are emptied before the party is destroyed, so the troops now live
            // only in the garrison.
            p.Troops.Stacks.Clear();
            p.Prisoners.Stacks.Clear();
            // Example reason: "X died; 40 troops went to Y; 5 troops scattered".
            OutcomeCommitter.DestroyParty(C, p, reason + (home_count > 0 ? $"; {home_count} troops went to {home.Name}" : "")
                                                       + (lost > 0 ? $"; {lost} troops scattered" : ""));
        }

        /// <summary>Strip a hero's gear into the player's bag; when the player's
        /// party is gone, crafted weapons among it are forgotten.</summary>
        internal void ReturnGearToBag(Hero h)
        {
            HeroEquipmentState loadout = h.Loadout;
            // The loadout is taken off the hero before anything else, even when nothing can be
            // stored.
            h.Loadout = null;
            if (loadout == null) return;
            Party p = State.PlayerParty;
            // The player's bag can be reached only while the player's party exists and is neither
            // destroyed nor disbanded.
            bool reachable = p != null && p.State != PartyState.Destroyed && p.State != PartyState.Disbanded;
            var items = loadout.SlotItems().ToList();
            // Clothing pieces are added unless empty or marked Bare.
            if (loadout.Clothing != null)
                items.AddRange(loadout.Clothing.Values.Where(w => w != null && !w.Bare).Select(w => w.PieceId));
            foreach (string id in items.Where(i => !string.IsNullOrEmpty(i)))
            {
                if (reachable)
                {
                    if (p.Equipment == null) p.Equipment = new SortedDictionary<string, int>(StringComparer.Ordinal);
                    // Each item adds one to the party's count for that id.
                    p.Equipment[id] = C.EquipmentCount(p, id) + 1;
                }
                else if (Smithing.IsCraftedId(id)) State.Smithing?.Weapons?.Remove(id);
            }
        }

        /// <summary>True when a hero may not be disposed of until what they're doing
        /// resolves: held in custody, fighting, at the lists, or on campaign.</summary>
        internal bool HeroBusy(Hero h)
        {
            if (h == null) return false;
            if (h.IsPlayer)
            {
                // The player is busy in an encounter, battle, raid or siege, or while a tournament
                // or siege run is active.
                var act = State.Player.Activity;
                if (act == PlayerActivity.InEncounter || act == PlayerActivity.InBattle || act == PlayerActivity.Raiding
                    || act == PlayerActivity.Besieging) return true;
                if (C.PlayerTournament != null || C.PlayerSiege != null) return true;   // held at the lists, or besieging
            }
            if (C.NamedCustodyReserved(h)) return true;
            // A hero entered as a fighter in the player's tournament is busy as well.
            if (C.PlayerTournament?.Run?.Fighters?.Any(x => x.HeroId == h.Id) == true) return true;
            Party p = State.Parties.Get(h.PartyId);
            // Heroes outside any live party are not busy, unless one of the checks above applied.
            if (p == null || p.State == PartyState.Destroyed || p.State == PartyState.Disbanded) return false;
            // Busy also covers an engaged party, an encounter in progress, a reserved military
            // party, an active raid, a besiege or raid order, or membership of a clan army.
            if (p.State == PartyState.Engaged || !string.IsNullOrEmpty(p.EncounterId) || C.MilitaryPartyReserved(p.Id)
                || p.ActiveRaid != null || p.Order.Kind == OrderKind.Besiege || p.Order.Kind == OrderKind.Raid
                || C.ClanArmyContains(p.Id)) return true;
            // Besieging a settlement, or inside one under siege.
            if (State.Sieges != null && State.Sieges.Any(s => s.Stage != SiegeStage.Ended && s.BesiegerPartyId == p.Id)) return true;
            // A party inside a settlement that is under siege counts as busy.
            return p.State == PartyState.InSettlement && C.IsSettlementBesieged(State.Settlements.Get(p.CurrentSettlementId));
        }

        // ----- ageing and deaths -----

        internal void DeathsOfOldAge(RandomStream rng)
        {
            // The list is copied before the loop, because HeroDies changes hero state while the
            // loop runs.
            foreach (Hero h in State.Heroes.Where(x => x.State != HeroState.Dead && x.Sex != HeroSex.Unspecified && x.Occupation != HeroOccupation.Notable).ToList())
            {
                double age = HeroAge(h);
                // Nobody under 50 dies of old age.
                if (age < 50) continue;
                // Heroes in the copy are read again, in case one died earlier in this loop.
                if (h.State == HeroState.Dead) continue;   // gone a moment ago
                if (!rng.Chance(Families.DailyChance(Families.YearlyDeathChance(age)))) continue;
                // The roll comes before the busy check, so a busy hero who rolls a death just
                // lives through that day.
                if (HeroBusy(h)) continue;
                HeroDies(h, "old age");
                // If the player's line ends or needs an heir, the rest of the day's deaths stop.
                if (State.Families.AwaitingHeir || State.Families.LineEnded) return;
            }
        }

        /// <summary>Kill a hero: every side of them goes with them.</summary>
        public void HeroDies(Hero h, string cause)
        {
            // Returns at once for a hero who is already dead, so a second call does nothing.
            if (h == null || h.State == HeroState.Dead) return;
            bool player = h.IsPlayer;
            if (h.State == HeroState.Captive)
            {
                State.Parties.Get(h.CaptorPartyId)?.Prisoners.Heroes.Remove(h.Id);
                State.Settlements.Get(h.CaptorSettlementId)?.Prisoners.Heroes.Remove(h.Id);
                h.CaptorPartyId = ""; h.CaptorSettlementId = "";
            }
            C.ClearHeroRoleAssignments(h.Id);
            C.ClearHeroGovernorAssignments(h.Id);
            // Gear from the player's clan goes back to the bag. For other heroes only crafted
            // weapons are removed from the smithing records.
            if (h.ClanId == State.PlayerClanId) ReturnGearToBag(h);
            else if (h.Loadout != null)
            {
                foreach (string id in h.Loadout.SlotItems().Where(Smithing.IsCraftedId))
                    State.Smithing?.Weapons?.Remove(id);
                h.Loadout = null;
            }
            h.MountId = "";
            C.ForgetLordHorse(h);
            Party party = State.Parties.Get(h.PartyId);
            // Whether the hero led the party is read before the hero is taken off its rolls.
            bool wasLeader = party != null && party.LeaderHeroId == h.Id && party.State != PartyState.Destroyed && party.State != PartyState.Disbanded;
            if (party != null) party.Troops.Heroes.Remove(h.Id);
            // The hero is removed from every party's hero list as well as their own party's.
            foreach (Party anyParty in State.Parties) anyParty.Troops.Heroes.Remove(h.Id);
            h.PartyId = "";
            h.SettlementId = "";
            h.State = HeroState.Dead;
            // The lord party is disbanded only after the hero is marked dead, and only if it is
            // not the player's party and not a military party.
            if (wasLeader && party.Kind == PartyKind.Lord && party.Id != State.PlayerPartyId && C.MilitaryPartyFor(party) == null)
                DisbandLordParty(party, h.Name + " died");

            Clan clan = State.Clans.Get(h.ClanId);
            string msg = h.Name + (clan != null && !clan.IsBandit ? " of " + clan.Name : "") + $" has died of {cause} at {HeroYears(h)}.";
            // For old age the message reads "has died of old age at 67"; for any other cause "died
            // of" becomes "died", so a cause such as "in battle" reads "has died in battle at 34".
            msg = cause == "old age" ? msg : msg.Replace("died of " + cause, "died " + cause);
            bool ofPlayersFamily = h.ClanId == State.PlayerClanId;
            // The player's own death is not logged here.
            if (!player)
            {
                State.AddLog(ofPlayersFamily ? LogCategory.Info : LogCategory.Politics, msg, h.Id);
                if (ofPlayersFamily) C.Raise(CampaignEventKind.Family, msg, forcePause: false, h.Id);
            }

            AfterHeroDeath(h, cause);
            C.ReconcileCaravans();
            C.ReconcileMilitaryParties();
        }

        internal void AfterHeroDeath(Hero h, string cause)
        {
            // A death day or cause already recorded is kept.
            if (h.DeathDay < 0) h.DeathDay = State.Clock.Day;
            if (string.IsNullOrEmpty(h.DeathCause)) h.DeathCause = cause ?? "";
            h.ChildDueDay = -1;
            h.ChildFatherId = "";
            Hero spouse = string.IsNullOrEmpty(h.SpouseId) ? null : State.Heroes.Get(h.SpouseId);
            // The spouse is released only if the link is mutual. The dead hero's id is added to
            // the spouse's former spouses.
            if (spouse != null && spouse.SpouseId == h.Id)
            {
                spouse.SpouseId = "";
                if (spouse.FormerSpouseIds == null) spouse.FormerSpouseIds = new List<string>();
                spouse.FormerSpouseIds.Add(h.Id);
            }
            State.Families?.Courtships?.RemoveAll(c => c.HeroId == h.Id || c.SuitorId == h.Id);
            State.Wanderers?.Plans?.Remove(h.Id);
            C.NoteRulerDeath(h);

            // The player's death starts succession instead of choosing a clan leader here.
            if (h.IsPlayer) { C.BeginSuccession(h); return; }
            Clan clan = State.Clans.Get(h.ClanId);
            // A new leader is chosen only for AI clans the hero led.
            if (clan != null && clan.LeaderHeroId == h.Id && clan.Id != State.PlayerClanId) ChooseClanLeader(clan, h);
        }

        internal void ChooseClanLeader(Clan clan, Hero previous)
        {
            // Candidates are grown, living clan members other than the previous leader who are
            // Active or Captive, and are lords, family, or the player.
            Hero next = LivingClanMembers(clan)
                .Where(h => h.Id != previous?.Id && IsGrown(h)
                            && (h.State == HeroState.Active || h.State == HeroState.Captive)
                            && (h.Occupation == HeroOccupation.Lord || h.IsFamily || h.Occupation == HeroOccupation.Player))
                .OrderBy(h => h.State == HeroState.Captive ? 1 : 0)
                .ThenBy(h => previous != null && (h.FatherId == previous.Id || h.MotherId == previous.Id) ? 0
                    : previous != null && h.Id == previous.SpouseId ? 1
                    : previous != null && SiblingsOf(previous).Any(s => s.Id == h.Id) ? 2 : 3)
                .ThenByDescending(HeroAge).ThenBy(h => h.Id, StringComparer.Ordinal).FirstOrDefault();
            // With no candidate the clan is left with an empty leader id, and the log says so.
            clan.LeaderHeroId = next?.Id ?? "";
            State.AddLog(LogCategory.Politics, next != null ? next.Name + " now leads " + clan.Name + "." : clan.Name + " has no grown member to lead it.", clan.Id, next?.Id ?? "");
        }

        internal void RepairClanLeaders()
        {
            foreach (Clan clan in State.Clans.Where(c => !c.IsBandit && !c.IsEliminated && c.Id != State.PlayerClanId))
            {
                Hero leader = State.Heroes.Get(clan.LeaderHeroId);
                // A leader is replaced when missing, moved to another clan, dead, or not grown,
                // but only when someone eligible exists; otherwise the leader is left as it is.
                if (leader == null || leader.ClanId != clan.Id || leader.State == HeroState.Dead || !IsGrown(leader))
                    if (LivingClanMembers(clan).Any(h => h.Id != leader?.Id && IsGrown(h) && (h.State == HeroState.Active || h.State == HeroState.Captive)))
                        ChooseClanLeader(clan, leader);
            }
        }

        internal void SendRelatives(RandomStream rng)
        {
            // A clan with fewer than two grown nobles gets a cousin at home, at
            // most one every 28 days; the due day is kept in the campaign state.
            FamiliesState f = State.Families;
            // The taken-name set is built only once a clan actually needs a cousin.
            HashSet<string> taken = null;
            foreach (Clan clan in State.Clans.Where(c => !c.IsBandit && !c.IsEliminated && c.Id != State.PlayerClanId).ToList())
            {
                Settlement home = ClanHome(clan);
                if (home == null) continue;
                // A clan with two or more grown nobles who are Active or Captive gets no cousin.
                if (LivingClanMembers(clan).Count(h => IsGrown(h) && IsNoble(h) && (h.State == HeroState.Active || h.State == HeroState.Captive)) >= 2) continue;
                // Clans with no due day recorded yet may get a cousin at once.
                if (f.RelativeDueDay.TryGetValue(clan.Id, out long due) && State.Clock.Day < due) continue;
                if (taken == null) taken = new HashSet<string>(State.Heroes.Select(h => h.Name), StringComparer.Ordinal);
                Hero cousin = NewKin(clan, rng.Chance(0.6) ? HeroSex.Male : HeroSex.Female,
                    rng.Range(20, 35), home, rng, taken, grown: true);
                // The next cousin for this clan can come no sooner than 28 days later.
                f.RelativeDueDay[clan.Id] = State.Clock.Day + 28;
                State.AddLog(LogCategory.Politics, cousin.Name + ", a cousin, has come to " + home.Name + " to serve "
                    + clan.Name + ".", cousin.Id, clan.Id);
                // A cousin arriving in a clan with no leader, or with a dead one, lets a leader be
                // chosen at once.
                if (string.IsNullOrEmpty(clan.LeaderHeroId) || State.Heroes.Get(clan.LeaderHeroId)?.State == HeroState.Dead)
                    ChooseClanLeader(clan, null);
            }
        }

        /// <summary>Keep every clanned hero reachable: anyone outside a party whose
        /// settlement is missing, a hideout or hostile is moved to a safe home.</summary>
        internal void KeepFamiliesAtHome()
        {
            // Only family heroes who are Active or Inactive and not in a party are checked; party
            // members move with their party.
            foreach (Hero h in State.Heroes.Where(x => (x.State == HeroState.Active || x.State == HeroState.Inactive) && x.IsFamily && string.IsNullOrEmpty(x.PartyId)).ToList())
            {
                Clan clan = State.Clans.Get(h.ClanId);
                if (clan == null) continue;
                Settlement held = State.Settlements.Get(h.SettlementId);
                // A hero stays put while their settlement exists, is not a hideout, and is not
                // owned by a hostile clan.
                if (held != null && held.Type != SettlementType.Hideout && !State.AreHostile(clan, State.Clans.Get(held.OwnerClanId))) continue;
                // Heroes of the player's clan skip the clan home and go to the nearest town that
                // is not hostile.
                Settlement home = clan.Id == State.PlayerClanId ? null : ClanHome(clan);
                if (home != null && State.AreHostile(clan, State.Clans.Get(home.OwnerClanId))) home = null;
                // The search starts from the old settlement, then the player's party, then the
                // zero point.
                home ??= NearestTown(held?.Position ?? State.PlayerParty?.Position ?? Vec2.Zero, clan);
                // Nothing is changed or logged when no town exists or the hero is already there.
                if (home == null || home.Id == h.SettlementId) continue;
                h.SettlementId = home.Id;
                State.AddLog(LogCategory.Info, h.Name + " has moved to " + home.Name + ".", h.Id, home.Id);
            }
        }

        public bool IsKin(Hero h) { return h != null && h.IsFamily; }
    }
}
