/*
 * Holds the family and dynasty rule set: tuning constants, closed-form chance curves, skill rolls
 * for a grown heir, and name handling. The chance helpers are pure and return yearly figures,
 * which DailyChance turns into per-day odds over an 84-day year. GrownSkills rolls base skills
 * from a RandomStream and adds the bonuses of the education choices recorded for each stage.
 * Naming splits names on spaces and checks the first word against title lists and per-culture name
 * pools. Name draws from those pools, and SexOfName and SurnameOf read names back, with the lazily
 * built KnownNames table mapping each pool name to a sex.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Content
{
    /// <summary>An education stage and the age at which it applies.</summary>
    public sealed class EducationStageDef
    {
        /// <summary>
        /// Age in years at which the stage applies; the three stages in EducationStages use 5, 10
        /// and 15.
        /// </summary>
        public int Age;
        /// <summary>
        /// Key into the education map passed to GrownSkills and into CharacterCreation's life-stage
        /// choices; it defaults to empty rather than null.
        /// </summary>
        public string StageId = "";
    }

    /// <summary>
    /// The dynasty rules: coming of age at 18, pregnancies, education,
    /// courtship and marriage, naming.
    /// </summary>
    public static class Families
    {
        /// <summary>
        /// DailyChance divides a yearly chance by this number, so a year here is 84 days, not 365.
        /// </summary>
        public const int YearDays = 84;
        /// <summary>
        /// Below this age YearlyChildChance returns 0.
        /// </summary>
        public const int AdultAge = 18;
        public const int PregnancyDays = 36;
        public const int MaxChildrenPerCouple = 5;
        /// <summary>
        /// CrowdingFactor scales against this cap: 6 or fewer members give 1.0, 9 members give 2 ×
        /// (1 − 9/12) = 0.5, and 12 or more give 0.
        /// </summary>
        public const int MaxClanMembers = 12;
        public const int LordPartiesPerClan = 2;
        public const int MinimumGrownMembers = 2;
        public const int RelativeIntervalDays = 28;
        public const double LordMatchChancePerDay = 0.005;
        public const int LordMarryingAge = 55;
        public const int MaxAgeGap = 12;
        public const int CourtshipTalksNeeded = 3;
        public const int CourtshipPatience = 3;
        public const int CourtshipTalkDays = 2;
        public const int CourtshipRetryDays = 28;
        public const int CourtRelation = -10;
        public const int MarryRelation = 0;
        public const int MarriageRelation = 15;
        public const int DivorceRelation = 20;
        public const double CourtshipDiplomacyXp = 15.0;

        /// <summary>The early stages a raised hero walks.</summary>
        public static readonly EducationStageDef[] EducationStages =
        {
            new EducationStageDef { StageId = "stage.childhood", Age = 5 },
            new EducationStageDef { StageId = "stage.adolescence", Age = 10 },
            new EducationStageDef { StageId = "stage.youth", Age = 15 },
        };

        /// <summary>Crowding factor: full up to half the clan cap, zero at the cap.</summary>
        public static double CrowdingFactor(int members)
            => Math.Max(0.0, Math.Min(1.0,
                2.0 * (1.0 - members / (double)MaxClanMembers)));

        /// <summary>The marriage gift by clan tier.</summary>
        public static long MarriageGift(int clanTier) => 500L + 500L * Math.Max(0, clanTier);
        /// <summary>
        /// Computes 0.5 plus charm/400 plus relation/200, clamped to 0.2..0.9. Negative charm
        /// counts as 0, but a negative relation lowers the chance. Examples: charm 100 and relation
        /// −10 give 0.5 + 0.25 − 0.05 = 0.7; charm 200 and relation 20 give 1.1, capped at 0.9;
        /// relation −100 with no charm gives 0.0, raised to the 0.2 floor.
        /// </summary>
        public static double CourtshipChance(int charm, int relation)

            => Math.Max(0.2, Math.Min(0.9, 0.5 + Math.Max(0, charm) / 400.0 + relation / 200.0));

        /// <summary>Biological yearly child chance by mother's age.</summary>
        public static double YearlyChildChance(double motherAge)
        {
            // Bands are checked upward with strict less-than, so each boundary age falls into the
            // next band: exactly 30.0 gives 0.22, not 0.3, while a mother aged 44.9 still gets
            // 0.04.
            if (motherAge < AdultAge)
            {
                return 0.0;
            }

            if (motherAge < 30.0)
            {
                return 0.3;
            }

            if (motherAge < 35.0)
            {
                return 0.22;
            }

            if (motherAge < 40.0)
            {
                return 0.12;
            }

            if (motherAge < 45.0)
            {
                return 0.04;
            }

            // Ages of 45 and over end here with no chance, as does a NaN age, since NaN fails
            // every comparison above.
            return 0.0;
        }

        /// <summary>Yearly death chance from age 50.</summary>
        public static double YearlyDeathChance(double age)
            => age < 50.0 ? 0.0
                : Math.Min(1.0, 0.005 * Math.Exp(0.12 * (age - 50.0)));

        /// <summary>
        /// Clamps the yearly figure to 0..1, then spreads it evenly over the 84-day year, so 0.3
        /// becomes about 0.00357 a day. Drawing that daily chance 84 times succeeds slightly less
        /// often than the yearly figure: 1 − (1 − 0.3/84)^84 ≈ 0.26.
        /// </summary>
        public static double DailyChance(double yearly)
            => Math.Max(0.0, Math.Min(1.0, yearly)) / YearDays;

        /// <summary>
        /// Looks a stage id up in CharacterCreation.LifeStages by exact Id, returning the first
        /// match or the default value when none matches.
        /// </summary>
        public static LifeStageDef EducationStage(string stageId)
            => CharacterCreation.LifeStages.FirstOrDefault(stage => stage.Id == stageId);

        /// <summary>
        /// Builds a fresh skill map in three steps: one random roll per original skill, a riding
        /// floor, then the bonuses of each recorded education choice. The rng advances once per id
        /// in SkillIds.Original, in that order, so the same seed and skill list give the same
        /// rolls.
        /// </summary>
        public static SortedDictionary<string, int> GrownSkills(IDictionary<string, string> education, RandomStream rng)
        {
            // Ordinal ordering keeps the map's key order independent of the current culture.
            SortedDictionary<string, int> skills = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (string id in SkillIds.Original)
            {
                // Each base skill is 5 plus rng.Range(0, 11).
                skills[id] = 5 + rng.Range(0, 11);
            }

            // Raises riding to at least 10 after the roll. The indexer read needs "riding" among
            // SkillIds.Original, because it throws on a missing key.
            skills["riding"] = Math.Max(10, skills["riding"]);
            // Stages are applied in array order, childhood to youth; bonuses add, so two stages
            // that boost the same skill stack.
            foreach (EducationStageDef stage in EducationStages)
            {
                string choiceId;
                // A null education map, or one with no entry for this stage, skips the stage and
                // leaves the rolled values as they are.
                if (education == null || !education.TryGetValue(stage.StageId, out choiceId))
                {
                    continue;
                }

                // When no choice is found for the stage and choice ids, the stage adds nothing.
                CharacterChoiceDef choice = CharacterCreation.LifeStageChoice(stage.StageId, choiceId);
                if (choice == null)
                {
                    continue;
                }

                foreach (KeyValuePair<string, int> bonus in choice.SkillBonuses)
                {
                    int current;
                    // A bonus for a skill missing from the rolled set starts from 0, so the result
                    // can hold keys beyond SkillIds.Original.
                    skills[bonus.Key] = (skills.TryGetValue(bonus.Key, out current) ? current : 0) + bonus.Value;
                }
            }

            return skills;
        }

        /// <summary>Sex from a name: a leading title, else a known first name.</summary>
        public static HeroSex SexOfName(string name)
        {
            // Splitting on spaces with empty entries removed treats null, empty and all-space
            // names alike, and collapses runs of spaces.
            string[] parts = (name ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return HeroSex.Unspecified;
            }

            // Titles are tested before first names and case-insensitively, so "Jarl Astrid" is
            // Male and "lady Ragnar" is Female.
            if (MaleTitles.Contains(parts[0], StringComparer.OrdinalIgnoreCase))
            {
                return HeroSex.Male;
            }

            if (FemaleTitles.Contains(parts[0], StringComparer.OrdinalIgnoreCase))
            {
                return HeroSex.Female;
            }

            HeroSex sex;
            // Only the first word is looked up, so "Helga Ragnarsdottir" is Female. A first word
            // that appears in no pool gives Unspecified.
            return KnownNames.Value.TryGetValue(parts[0], out sex) ? sex : HeroSex.Unspecified;
        }

        /// <summary>A culture's first names for a sex (name pools; any-name fallback).</summary>
        public static IList<string> FirstNames(string cultureId, HeroSex sex)
        {
            string[] pool;
            // A null culture becomes the empty key, which no pool has. Unspecified and Male both
            // read the male pools.
            if (!(sex == HeroSex.Female ? FemaleNames : MaleNames).TryGetValue(cultureId ?? "", out pool))
            {
                // An unknown culture falls back to the eight-name pools shared by all cultures.
                return sex == HeroSex.Female ? AnyFemale : AnyMale;
            }
            return pool;
        }

        /// <summary>First name + surname, never colliding with a taken name (the
        /// numbering fallback makes this infallible).</summary>
        public static string Name(string cultureId, HeroSex sex, string surname, RandomStream rng, ICollection<string> taken)
        {
            IList<string> firsts = FirstNames(cultureId, sex);
            // A blank or whitespace-only surname gives no tail; otherwise the surname is trimmed
            // and joined with one space, as in " Stone".
            string tail = string.IsNullOrWhiteSpace(surname) ? "" : " " + surname.Trim();
            // Makes up to 30 random draws of first name plus tail; a draw may repeat an earlier
            // one.
            for (int attempt = 0; attempt < 30; attempt++)
            {
                string candidate = rng.Pick(firsts) + tail;
                // taken is only read, never updated, so a caller naming several heroes must add
                // each result before the next call to avoid duplicates.
                if (!taken.Contains(candidate))
                {
                    return candidate;
                }
            }

            // When all 30 draws collide, a number from 2 upward is appended, e.g. "Erik Stone 2",
            // then "Leif Stone 3", and each attempt also redraws the first name. The loop ends at
            // the first free string, which exists whenever taken is finite.
            int number = 2;
            while (true)
            {
                string numbered = rng.Pick(firsts) + tail + " " + number.ToString(CultureInfo.InvariantCulture);
                if (!taken.Contains(numbered))
                {
                    return numbered;
                }

                number++;
            }
        }

        /// <summary>The world's hero-naming rule: the last word of a two-or-more
        /// word name; a title followed by a single word carries none.</summary>
        public static string SurnameOf(string name)
        {
            // Uses the same splitting as SexOfName, so single-word, empty and null names have no
            // surname.
            string[] parts = (name ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                return "";
            }

            string last = parts[parts.Length - 1];
            // The last word must be at least three characters and start with an upper-case letter.
            // So "Cedric of" gives "", and numbered names from Name lose their surname: "Erik
            // Stone 2" ends in "2" and gives "".
            if (last.Length < 3 || char.IsDigit(last[0]) || !char.IsUpper(last[0]))
            {
                return "";
            }

            // Under a title the surname needs a third word: "Sir Cedric" gives "", while "Sir
            // Cedric Vane" gives "Vane".
            if (MaleTitles.Contains(parts[0], StringComparer.OrdinalIgnoreCase)
                || FemaleTitles.Contains(parts[0], StringComparer.OrdinalIgnoreCase))
            {
                return parts.Length > 2 ? last : "";
            }

            // Without a title, any qualifying last word counts, even in a longer name: "Anne Mary
            // Bonny" gives "Bonny".
            return last;
        }

        /// <summary>Sex-gated noun: son/daughter, brother/sister, and neutral
        /// summary phrases.</summary>
        public static string Noun(HeroSex sex, string male, string female, string unknown)
            => sex == HeroSex.Male ? male : sex == HeroSex.Female ? female : unknown;

        // Leading words that mark a title, by sex.
        private static readonly string[] MaleTitles = { "Sir", "Lord", "King", "Jarl", "Prince", "Duke", "Count", "Baron", "Chief", "Master" };
        /// <summary>
        /// SexOfName and SurnameOf compare these case-insensitively against the first word only.
        /// </summary>
        private static readonly string[] FemaleTitles = { "Lady", "Dame", "Queen", "Princess", "Duchess", "Countess", "Baroness", "Mistress" };

        /// <summary>
        /// Culture pools use case-sensitive ordinal keys, so "Viking" finds no pool and falls back
        /// to AnyMale.
        /// </summary>
        private static readonly Dictionary<string, string[]> MaleNames = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["medieval"] = new[] { "Bertram", "Cedric", "Godfrey", "Jory", "Osric", "Wat", "Aldric", "Baldwin", "Edmund", "Gilbert", "Hugh", "Ranulf", "Tobias", "Walter" },
            ["viking"] = new[] { "Arne", "Egil", "Gunnar", "Ivar", "Kari", "Leif", "Sten", "Bjarni", "Erik", "Harald", "Knut", "Olaf", "Ragnar", "Thorvald", "Bjorn", "Ulf" },
            ["tribal"] = new[] { "Ugg", "Mog", "Thud", "Nub", "Brak", "Pok", "Hoot", "Grug", "Bonk", "Krag", "Dug", "Thog" },
            ["farmer"] = new[] { "Barley", "Clem", "Fen", "Hob", "Ned", "Rowan", "Dob", "Alfie", "Bert", "Jem", "Seth", "Tam", "Will", "Gus" },
            ["ancient"] = new[] { "Castor", "Galen", "Leander", "Nikos", "Theron", "Cleon", "Aristo", "Darius", "Linus", "Marcus", "Philo", "Silvanus", "Titus", "Xeno" },
            ["dynasty"] = new[] { "Akio", "Bao", "Jin", "Kenta", "Ren", "Tao", "Shen", "Chen", "Hiro", "Kai", "Long", "Ming", "Wei", "Yong" },
            ["renaissance"] = new[] { "Carlo", "Dante", "Fabio", "Lorenzo", "Marco", "Silvio", "Alessio", "Bruno", "Cosimo", "Enzo", "Matteo", "Paolo", "Piero", "Tommaso" },
            ["pirate"] = new[] { "Barnaby", "Calico", "Davy", "Flint", "Jonah", "Silas", "Morgan", "Bart", "Hector", "Jack", "Toby", "Jasper", "Rufus", "Quint" },
            ["spooky"] = new[] { "Bones", "Clatter", "Ebon", "Grimsby", "Hollis", "Mortimer", "Ossie", "Rattle", "Barnabas", "Crispin", "Igor", "Vlad", "Edgar", "Ambrose" },
            ["wildwest"] = new[] { "Abner", "Cassidy", "Dusty", "Eli", "Jeb", "Lou", "Rusty", "Wyatt", "Zeke", "Amos", "Cody", "Hank", "Jesse", "Virgil" },
            ["fantasygood"] = new[] { "Aurel", "Gideon", "Lumen", "Orin", "Caelan", "Seraph", "Alaric", "Cedran", "Eldric", "Faelan", "Lucian", "Soren", "Theo", "Corin" },
            ["fantasyevil"] = new[] { "Ash", "Drav", "Grisk", "Nox", "Scorch", "Vile", "Rusk", "Bane", "Gorth", "Kragg", "Malek", "Mordrin", "Skarn", "Vorn" },
        };

        /// <summary>
        /// Uses the same culture keys as the male pools; a culture missing here falls back to
        /// AnyFemale even if it has male names.
        /// </summary>
        private static readonly Dictionary<string, string[]> FemaleNames = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["medieval"] = new[] { "Alda", "Edda", "Hilde", "Maud", "Rowena", "Tamsin", "Agnes", "Beatrix", "Cecily", "Elinor", "Joan", "Margery", "Matilda", "Sybil" },
            ["viking"] = new[] { "Brynja", "Dagny", "Halla", "Runa", "Tova", "Astrid", "Freya", "Gudrun", "Helga", "Ingrid", "Sigrid", "Solveig", "Thora", "Ylva" },
            ["tribal"] = new[] { "Rokka", "Garra", "Okka", "Zuzu", "Grunna", "Ooga", "Mabba", "Lulla", "Tikka", "Wunna", "Ruga", "Zogga" },
            ["farmer"] = new[] { "Daisy", "Marigold", "Poppy", "Tilly", "Hazel", "Clover", "Hetty", "Lettie", "Mabel", "Primrose", "Rosie", "Winnie", "Elsie", "Dot" },
            ["ancient"] = new[] { "Aelia", "Daphne", "Iona", "Myra", "Phoebe", "Thalia", "Cassia", "Doria", "Helena", "Livia", "Lydia", "Octavia", "Selene", "Zoe" },
            ["dynasty"] = new[] { "Hana", "Lian", "Mei", "Suki", "Yuna", "Ai", "Fei", "Jia", "Lan", "Lin", "Rin", "Xiu", "Yan", "Yue" },
            ["renaissance"] = new[] { "Beatrice", "Elena", "Giulia", "Paola", "Rosa", "Vera", "Bianca", "Caterina", "Chiara", "Isabella", "Lucia", "Marta", "Nora", "Sofia" },
            ["pirate"] = new[] { "Anne", "Grace", "Mags", "Peg", "Bess", "Ada", "Jenny", "Kate", "Mary", "Molly", "Polly", "Sadie", "Tess", "Bonny" },
            ["spooky"] = new[] { "Nell", "Mab", "Shade", "Wisp", "Agatha", "Drusilla", "Elvira", "Hester", "Lenore", "Ophelia", "Raven", "Wilhelmina", "Winifred", "Gloom" },
            ["wildwest"] = new[] { "Belle", "Hattie", "Clara", "Annie", "Dolly", "Etta", "Ida", "Josie", "Lottie", "Mae", "Opal", "Pearl", "Ruby", "Calamity" },
            ["fantasygood"] = new[] { "Celestine", "Elara", "Ilys", "Talia", "Vesper", "Isolde", "Aria", "Elowen", "Liora", "Lyra", "Mirelle", "Seraphine", "Sylva", "Yvaine" },
            ["fantasyevil"] = new[] { "Cinder", "Ember", "Hex", "Morda", "Sable", "Ashka", "Draxa", "Malva", "Nyx", "Raxa", "Sevra", "Thessa", "Vexa", "Zora" },
        };

        /// <summary>
        /// Fallback pools that FirstNames uses for unknown cultures; they also feed KnownNames.
        /// </summary>
        private static readonly string[] AnyMale = { "Bram", "Dell", "Finn", "Hal", "Jasper", "Kit", "Pip", "Rolf" };
        private static readonly string[] AnyFemale = { "Ada", "Cora", "Emry", "Gwen", "Ines", "Lark", "Wren", "Ivy" };

        /// <summary>
        /// The table is built on first use of Value, after the static name arrays already exist.
        /// Lazy's default mode runs the factory only once, even when threads race.
        /// </summary>
        private static readonly Lazy<Dictionary<string, HeroSex>> KnownNames = new Lazy<Dictionary<string, HeroSex>>(() =>
        {
            // Case-insensitive, so "ASTRID" maps the same as "Astrid".
            Dictionary<string, HeroSex> sexes = new Dictionary<string, HeroSex>(StringComparer.OrdinalIgnoreCase);
            foreach (string[] list in MaleNames.Values.Concat(new[] { AnyMale }))
            {
                foreach (string name in list)
                {
                    sexes[name] = HeroSex.Male;
                }
            }

            // Female lists are written after the male ones, so a name present in both would end up
            // Female.
            foreach (string[] list in FemaleNames.Values.Concat(new[] { AnyFemale }))
            {
                foreach (string name in list)
                {
                    sexes[name] = HeroSex.Female;
                }
            }

            return sexes;
        });
    }
}
