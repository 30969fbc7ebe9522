/*
 * Holds fixed riding data: tuning constants, a perk table, breed and coat catalogues and a foal
 * name list. Alongside it are pure functions that turn a horse's age, experience, stamina, injury,
 * temperament and terrain into multipliers and labels. No method keeps state of its own: each
 * takes plain numbers, a breed or a HorseState and returns a value, so callers can use them in any
 * order. The lookups search static lists built once by field initialisers. Several formulas reuse
 * the named tuning constants as bare numbers, so editing a constant can shift formulas that look
 * unrelated to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Content
{
    /// <summary>Fixed data behind the riding and horse husbandry feature: the skill, the 20 perks
    /// bought with Riding experience, the breed catalogue, foal naming and the small ages-and-stages
    /// formulas the map layer applies.</summary>
    public static class Horses
    {
        /// <summary>
        /// Stamped as the Skill of every perk built by Perk, so all twenty perks in Perks belong to
        /// this one skill.
        /// </summary>
        public const string Skill = "riding";
        public const string HorseIdPrefix = "horse.";

        /// <summary>
        /// Length of a game year in days; AgeYears divides elapsed days by it, so 168 days old is
        /// 2.0 years.
        /// </summary>
        public const int YearDays = 84;
        public const int NameMaximumLength = 24;
        public const int StartingRiding = 15;
        public const int LegacyRiding = 15;

        public const string NimbleRider = "perk.riding.nimble_rider";
        public const string SteadySeat = "perk.riding.steady_seat";
        public const string HorseWhisperer = "perk.riding.horse_whisperer";
        public const string Groom = "perk.riding.groom";
        public const string TrailRider = "perk.riding.trail_rider";
        public const string Packmaster = "perk.riding.packmaster";
        public const string Cavalier = "perk.riding.cavalier";
        public const string Lancer = "perk.riding.lancer";
        public const string HorseTrader = "perk.riding.horse_trader";
        public const string Breeder = "perk.riding.breeder";
        public const string RoughRider = "perk.riding.rough_rider";
        public const string Forager = "perk.riding.forager";
        public const string Trainer = "perk.riding.trainer";
        public const string Remount = "perk.riding.remount";
        public const string WarRider = "perk.riding.war_rider";
        public const string Endurance = "perk.riding.endurance";
        public const string StudMaster = "perk.riding.stud_master";
        public const string Veterinarian = "perk.riding.veterinarian";
        public const string Centaur = "perk.riding.centaur";
        public const string BornInTheSaddle = "perk.riding.born_in_the_saddle";

        /// <summary>
        /// Several of these tuning values also serve as bare numbers in the formulas below.
        /// BondDecayPerDay (0.2) appears in AgeFactor, Difficulty and HerdingFactor, and
        /// StableTownGrazing (0.6) in AgeFactor and ConditionFactor. HorseTraderDiscount (0.9)
        /// appears in ConditionFactor and MapSpeedFactor, and HorseTraderSaleShare (0.7) in
        /// ConditionFactor and Grazing. BondPerRiddenHour (0.4) is used in Grazing, and MaximumBond
        /// (100) is a clamp in Difficulty and FatiguePerHour. Changing one of these retunes all of
        /// those formulas.
        /// </summary>
        public const double MaximumBond = 100.0;
        public const double BondPerRiddenHour = 0.4;
        public const double BondPerBattle = 4.0;
        public const double BondDecayPerDay = 0.2;
        public const double HorseXpPerRiddenHour = 1.0;
        public const double HorseXpPerBattle = 25.0;
        public const double HorseXpPerStudDay = 2.0;
        public const double RidingXpPerRiddenHour = 1.5;
        public const double RidingXpDailyTravelCap = 40.0;
        public const double RidingXpPerBattle = 30.0;
        public const double RidingXpPerVictory = 15.0;
        public const double FatigueRecoveryPerHour = 0.06;
        public const int StudFarmCapacity = 6;
        /// <summary>
        /// Extra stud places with the Stud Master perk, matching the "four more horses" in its
        /// description; that description is plain text and will not follow a change here.
        /// </summary>
        public const int StudMasterCapacity = 4;
        public const long StudFarmPrice = 4000;
        public const long StudFarmUpkeep = 15;
        public const long StudUpkeepPerHorse = 2;
        public const int GestationDays = 77;
        public const int FoalingRestDays = 30;
        public const double StableTownGrazing = 0.6;
        /// <summary>
        /// A sale returns 55% of value normally and 70% with Horse Trader, which also buys at 90%
        /// of price; the Horse Trader perk text repeats these figures separately.
        /// </summary>
        public const double SaleShare = 0.55;
        public const double HorseTraderSaleShare = 0.7;
        public const double HorseTraderDiscount = 0.9;
        public const int MarketPeriodDays = 7;

        /// <summary>A breed by ID, or null.</summary>
        public static HorseBreedDef Breed(string id)
        {
            // Linear search of Breeds by exact ID; the first match wins, and an unknown or null id
            // yields null, so callers must check.
            return Breeds.FirstOrDefault(b => b.Id == id);
        }

        /// <summary>
        /// Builds one catalogue entry from positional stats (speed, manoeuvre, charge, hit points,
        /// stamina, temperament, difficulty, price, size) plus optional extras. Without a coat list
        /// it gets coat indices 0 to 2. A positive pack value is used as given, otherwise Pack
        /// kinds get 15 and others 0, so Draught Horse carries 20. Desert and snow grazing default
        /// to a neutral 1.0.
        /// </summary>
        private static HorseBreedDef Breed(string id, string name, HorseKind kind, string[] cultures,
            double speed, double manoeuvre, double charge, double hp, double stamina, int temperament, int difficulty,
            long price, double size, string description, bool heavy = false, int[] coats = null, double pack = 0.0,
            double feed = 0.08, double desert = 1.0, double snow = 1.0)
        {
            return new HorseBreedDef
            {
                Id = id, Name = name, Kind = kind, Cultures = cultures,
                Speed = speed, Manoeuvre = manoeuvre, Charge = charge, HitPoints = hp, Stamina = stamina,
                Temperament = temperament, Difficulty = difficulty, BasePrice = price, Size = size, Description = description,
                Heavy = heavy, Coats = coats ?? new[] { 0, 1, 2 },
                PackCapacity = pack > 0.0 ? pack : kind == HorseKind.Pack ? 15 : 0, Feed = feed,
                DesertGrazing = desert, SnowGrazing = snow
            };
        }

        private static HorseCoatDef Coat(string name, string color)
        {
            return new HorseCoatDef { Name = name, Color = color };
        }

        /// <summary>The display name of a coat index.</summary>
        public static string CoatName(int coat)
        {
            // Any index outside Coats, negatives included, reads as "Bay" rather than throwing.
            return coat >= 0 && coat < Coats.Length ? Coats[coat].Name : "Bay";
        }

        /// <summary>A random foal name from the recognisable paddock names.</summary>
        public static string RandomName(RandomStream rng)
        {
            // Picks from Names by an index the caller's stream draws over the array's length.
            return Names[rng.Range(0, Names.Length)];
        }

        private static HeroPerkDef Perk(string id, string name, int skill, string group, string description)
        {
            // The number passed in becomes the Riding level the perk requires; the perk's Skill is
            // always the riding constant.
            return new HeroPerkDef { Id = id, Name = name, Skill = Skill, RequiredSkill = skill, Group = group, Description = description };
        }

        /// <summary>Age in game years (84-day years) of a horse, 0 for a null horse.</summary>
        public static double AgeYears(HorseState horse, long today)
        {
            // Elapsed days over YearDays, floored at zero so a BornDay later than today gives age
            // 0; a horse 252 days old is 3.0 years.
            return horse == null ? 0.0 : Math.Max(0.0, (today - horse.BornDay) / (double)YearDays);
        }

        /// <summary>A horse's speed, manoeuvre and staying power as a fraction of its prime: foals,
        /// yearlings and old horses are slower.</summary>
        public static double AgeFactor(double years)
        {
            // Up to two years the curve rises 0.2 a year, from 0.4 at birth to 0.6 at one and 0.8
            // at two, using BondDecayPerDay and StableTownGrazing for those numbers. It then rises
            // 0.1 a year to full strength at four, with no jumps between pieces.
            if (years < 1.0) return 0.4 + BondDecayPerDay * years;
            if (years < 2.0) return StableTownGrazing + BondDecayPerDay * (years - 1.0);
            if (years < 4.0) return 0.8 + 0.1 * (years - 2.0);
            // Full strength from four to twelve inclusive, then it loses 0.025 a year to 0.85 at
            // eighteen and 0.035 a year to about 0.605 at twenty-five. Beyond that it holds at
            // StableTownGrazing's 0.6.
            if (years <= 12.0) return 1.0;
            if (years <= 18.0) return 1.0 - 0.025 * (years - 12.0);
            if (years <= 25.0) return 0.85 - 0.035 * (years - 18.0);
            return StableTownGrazing;
        }

        /// <summary>The growth stage a horse is in.</summary>
        public static string AgeStage(double years)
        {
            // Boundaries match AgeFactor's pieces: a horse of exactly 12.0 years is still Prime,
            // and one of 18.5 is Old.
            return years < 1.0 ? "Foal" : years < 2.0 ? "Yearling" : years < 4.0 ? "Young" : years <= 12.0 ? "Prime" : years <= 18.0 ? "Mature" : "Old";
        }

        /// <summary>The age at which a breed is accustomed to its work: war horses at three, riding
        /// and pack breeds at two.</summary>
        public static double WorkingAge(HorseKind kind)
        {
            // Every kind other than War, Pack included, counts as working at two.
            return kind == HorseKind.War ? 3.0 : 2.0;
        }

        /// <summary>The daily chance a horse this old dies of old age.</summary>
        public static double OldAgeDeathChance(double years)
        {
            // Zero up to and including year twenty, then 0.0008 for each year over it, capped at
            // 0.02 a day, which is reached at 45 years; a 30-year-old has 0.008.
            return years <= 20.0 ? 0.0 : Math.Min(0.02, (years - 20.0) * 0.0008);
        }

        /// <summary>The training level reached at an experience total.</summary>
        public static int TrainingLevel(double experience)
        {
            // Keeps the highest index whose threshold is met. Because thresholds ascend, 350
            // experience gives level 2 ("Seasoned" in TrainingNames) and negative experience stays
            // at 0.
            var level = 0;
            for (var i = 1; i < TrainingThresholds.Length; i++)
            {
                if (experience >= TrainingThresholds[i]) level = i;
            }
            return level;
        }

        /// <summary>The performance multiplier at a training level.</summary>
        public static double TrainingBonus(int level)
        {
            // Adds 3% per level, with negative levels treated as 0, so the top level 4 gives 1.12.
            return 1.0 + 0.03 * Math.Max(0, level);
        }

        /// <summary>Hourly fatigue while a party rides, less for a horse of higher stamina.</summary>
        public static double FatiguePerHour(double stamina)
        {
            // Stamina is clamped to 0–100 (MaximumBond is the cap) and divided by 140, so even top
            // stamina leaves some fatigue. The hourly rate is 0.03 at stamina 0, 0.015 at 70 and
            // about 0.0086 at 100.
            return 0.03 * (1.0 - Math.Max(0.0, Math.Min(MaximumBond, stamina)) / 140.0);
        }

        /// <summary>The multiplier on a horse's sale price for condition and lameness: a fresh,
        /// sound horse sells for more than a tired, lame one.</summary>
        public static double ConditionFactor(double condition, HorseInjury injury)
        {
            // Sound horses keep full value, bruised ones 90% (HorseTraderDiscount) and any other
            // injury 60% (StableTownGrazing).
            var soundness = injury == HorseInjury.None ? 1.0 : injury == HorseInjury.Bruised
                ? HorseTraderDiscount : StableTownGrazing;
            // Condition clamped to 0–1 lifts the base from 0.7 to 1.0; condition 0.5 with Lame
            // gives 0.85 × 0.6 = 0.51.
            return (HorseTraderSaleShare + 0.30 * Math.Max(0.0, Math.Min(1.0, condition))) * soundness;
        }

        /// <summary>Whether a horse's injury will carry a rider (a gravely hurt horse must be mended).</summary>
        public static bool Rideable(HorseInjury injury)
        {
            // Only None and Bruised pass; Lame, Grave or any other value means the horse can't be
            // ridden.
            return injury == HorseInjury.None || injury == HorseInjury.Bruised;
        }

        /// <summary>The display name of a horse injury.</summary>
        public static string InjuryName(HorseInjury injury)
        {
            switch (injury)
            {
                case HorseInjury.Grave: return "Gravely hurt";
                case HorseInjury.Lame: return "Lame";
                case HorseInjury.Bruised: return "Bruised";
                // Covers None and any value not listed above.
                default: return "Sound";
            }
        }

        /// <summary>How hard a horse is to hold, 0 (calm hunter) to 300 (nightmare), shifted by how
        /// highly strung and how settled it is with its rider, its training and a steady seat.</summary>
        public static int Difficulty(HorseBreedDef breed, int temperament, int trainingLevel, double bond, bool steadySeat)
        {
            // A null breed or any pack breed scores 0, whatever the other inputs.
            if (breed == null || breed.Kind == HorseKind.Pack) return 0;
            // Starts at the breed's difficulty and adds 0.6 per point of temperament above the
            // breed's own (subtracting below it), plus 0.3 per point over 50. It then removes 6
            // per training level, 0.2 per point of bond clamped to 0–100, and 15 for a steady
            // seat. Example: a Destrier (85, breed temperament 70) with temperament 80, level 2
            // and bond 50 gives 85 + 6 + 9 − 12 − 10 = 78.
            var raw = breed.Difficulty + (temperament - breed.Temperament) * 0.6 + Math.Max(0, temperament - 50) * 0.3
                - trainingLevel * 6 - Math.Max(0.0, Math.Min(MaximumBond, bond)) * BondDecayPerDay - (steadySeat ? 15 : 0);
            // Rounded to the nearest integer, then clamped to 0–300 so large bonuses can't push
            // the score below zero.
            return Math.Max(0, Math.Min(300, (int)Math.Round(raw)));
        }

        /// <summary>The multiplier on a party's speed for its mount's speed and stamina: swifter
        /// horses cover the map quicker, a winded horse less.</summary>
        public static double MapSpeedFactor(double speed, double fatigue)
        {
            // Speed maps to 1 + (speed − 36) / 120, clamped to 0.9–1.3, with the limits reached at
            // speeds 24 and 72. Fatigue, clamped to 0–1, then cuts up to 30%. Speed 48 with
            // fatigue 0.5 gives 1.1 × 0.85 = 0.935.
            return Math.Max(HorseTraderDiscount, Math.Min(1.3, 1.0 + (speed - 36.0) / 120.0)) * (1.0 - 0.3 * Math.Max(0.0, Math.Min(1.0, fatigue)));
        }

        /// <summary>The word for how a horse compares with its breed average: a ratio of 1 is typical,
        /// above is good, below is poor.</summary>
        public static string QualityName(double ratio)
        {
            // Each lower bound is inclusive: a ratio of exactly 1.02 is Fine, while 0.959 is Poor.
            return ratio >= 1.12 ? "Exceptional" : ratio >= 1.06 ? "Superb" : ratio >= 1.02 ? "Fine" : ratio >= 0.96 ? "Common" : "Poor";
        }

        /// <summary>How much pasture a kind of terrain gives a grazing horse, 0 (none) to 1 (plentiful),
        /// with a breed's own desert and snow grazing.</summary>
        public static double Grazing(TerrainType terrain, HorseBreedDef breed)
        {
            double grazing;

            // Base pasture per terrain. Only Desert and Snow are scaled by the breed's own
            // grazing, and a null breed counts as 1.0 there.
            switch (terrain)
            {
                case TerrainType.Plains: grazing = 1.0; break;
                case TerrainType.Hills: grazing = 0.8; break;
                case TerrainType.Road: grazing = 0.75; break;
                case TerrainType.River:
                case TerrainType.Ford:
                // 0.7, the value of HorseTraderSaleShare.
                case TerrainType.Bridge: grazing = HorseTraderSaleShare; break;
                case TerrainType.Forest: grazing = 0.5; break;
                // 0.4, the value of BondPerRiddenHour.
                case TerrainType.Swamp: grazing = BondPerRiddenHour; break;
                case TerrainType.Mountains:
                case TerrainType.Beach: grazing = 0.3; break;
                // A breed multiplier above 1 raises these: Sun-runner's desert 3.0 gives 0.45, and
                // Frost Pony's snow 3.0 gives 0.3.
                case TerrainType.Desert: grazing = 0.15 * (breed != null ? breed.DesertGrazing : 1.0); break;
                case TerrainType.Snow: grazing = 0.1 * (breed != null ? breed.SnowGrazing : 1.0); break;
                // Terrain types not listed give no pasture.
                default: grazing = 0.0; break;
            }

            // Clamp keeps large breed multipliers from pushing the result past 1.
            return Math.Max(0.0, Math.Min(1.0, grazing));
        }

        /// <summary>The multiplier on grazing for loose (spare) animals left to forage beside the party:
        /// a few hands to herd them safely cost little, many animals and few men cost more.</summary>
        public static double HerdingFactor(int looseAnimals, int people)
        {
            // No penalty when people at least match loose animals, or when there are no people at
            // all. Otherwise each surplus animal per person costs 0.2, floored at 0.8: 6 animals
            // and 5 people give 0.96, and 10 animals and 5 people give 0.8.
            return looseAnimals <= people || people <= 0 ? 1.0 : Math.Max(0.8, 1.0 - BondDecayPerDay * (looseAnimals - people) / Math.Max(1, people));
        }

        /// <summary>Every horse breed of the realm. Breeds without a culture list are sold from any market.</summary>
        public static readonly List<HorseBreedDef> Breeds = new List<HorseBreedDef>
        {
            Breed("breed.destrier", "Destrier", HorseKind.War, new[] { "medieval", "renaissance" }, 42, 38, 30, 300, 55, 70, 85, 2400, 1.12, "A great-hearted war horse bred to carry armour into a charge. Slow to turn and hard to master.", true, new[] { 0, 2, 3, 9 }, 0.0, 0.11),
            Breed("breed.courser", "Courser", HorseKind.War, new[] { "medieval", "renaissance", "fantasygood" }, 52, 48, 18, 210, 62, 60, 45, 1300, 1.03, "Fast and light, the knight's horse for pursuit and the flanking charge.", false, new[] { 0, 1, 2, 3 }, 0.0, 0.09),
            Breed("breed.rouncey", "Rouncey", HorseKind.Riding, new[] { "medieval", "farmer", "renaissance", "pirate" }, 44, 44, 12, 170, 65, 35, 5, 450, 1.0, "An honest all-rounder: cheap, sound and willing.", false, new[] { 0, 1, 2, 5, 7 }),
            Breed("breed.palfrey", "Palfrey", HorseKind.Riding, new[] { "medieval", "renaissance", "fantasygood", "farmer" }, 47, 52, 8, 150, 72, 20, 0, 700, 0.98, "A smooth-gaited travelling horse. It tires little and its rider learns quickly.", false, new[] { 3, 4, 6, 9 }),
            Breed("breed.fjordpony", "Frost Pony", HorseKind.Riding, new[] { "viking" }, 40, 50, 10, 165, 88, 30, 5, 380, 0.9, "A stocky northern pony that forages under snow and never seems to tire.", false, new[] { 5, 10, 3 }, 0.0, 0.07, 1.0, 3.0), Breed("breed.northwar", "Northland Warhorse", HorseKind.War, new[] { "viking" }, 41, 40, 26, 270, 72, 55, 65, 1800, 1.08, "A heavy-boned warhorse of the cold coasts, as hardy as its riders.", true, new[] { 2, 5, 8 }, 0.0, 0.1, 1.0, 2.0),
            Breed("breed.highland", "Highland Pony", HorseKind.Riding, new[] { "tribal", "viking", "farmer" }, 41, 55, 9, 150, 80, 35, 10, 350, 0.88, "Sure-footed in hill and bog, small enough to slip through the trees.", false, new[] { 5, 0, 8, 10 }, 0.0, 0.07),
            Breed("breed.steppe", "Steppe Horse", HorseKind.Riding, new[] { "tribal", "dynasty" }, 49, 56, 12, 170, 90, 50, 30, 650, 0.95, "Tough and quick, raised in great herds on open grassland. A horse archer's mount.", false, new[] { 5, 0, 1, 7, 10 }, 0.0, 0.07),
            Breed("breed.jade", "Jade Charger", HorseKind.War, new[] { "dynasty" }, 50, 50, 22, 230, 70, 65, 70, 1900, 1.02, "A proud charger of the eastern courts, fast and strong but famously temperamental.", false, new[] { 1, 6, 4, 9 }),
            Breed("breed.sunrunner", "Sun-runner", HorseKind.Riding, new[] { "ancient", "wildwest", "pirate" }, 55, 60, 12, 165, 76, 75, 60, 1500, 0.97, "A fine-boned desert horse of legendary speed that finds forage where others starve.", false, new[] { 3, 4, 1, 9 }, 0.0, 0.08, 3.0, 1.0),
            Breed("breed.marble", "Marble Charger", HorseKind.War, new[] { "ancient" }, 45, 42, 24, 250, 62, 50, 60, 1600, 1.06, "A powerful horse bred for chariot and charge on the old empire's roads.", false, new[] { 4, 3, 9 }),
            Breed("breed.draught", "Draught Horse", HorseKind.Pack, new[] { "farmer", "medieval" }, 34, 30, 20, 320, 72, 10, 10, 500, 1.2, "A gentle giant for the plough and the wagon. It carries a heavy load.", false, new[] { 1, 2, 0 }, 20, 0.12),
            Breed("breed.mustang", "Mustang", HorseKind.Riding, new[] { "wildwest" }, 50, 58, 12, 175, 86, 82, 45, 600, 0.96, "A wild-caught horse of the frontier: cheap, tireless and barely broken.", false, new[] { 7, 5, 10, 8, 1 }, 0.0, 0.08, 2.0, 1.0),
            Breed("breed.ranch", "Ranch Horse", HorseKind.Riding, new[] { "wildwest", "farmer" }, 51, 62, 14, 180, 72, 40, 25, 900, 1.0, "Quick off the mark and nimble, bred for working cattle.", false, new[] { 0, 1, 10, 6, 7 }),
            Breed("breed.cob", "Harbour Cob", HorseKind.Riding, new[] { "pirate", "farmer" }, 40, 42, 12, 175, 70, 30, 10, 400, 0.95, "A sturdy dock horse, unbothered by gulls, cannon or crowds.", false, new[] { 7, 2, 8 }),
            Breed("breed.gravesteed", "Gravesteed", HorseKind.War, new[] { "spooky" }, 47, 45, 24, 240, 100, 85, 90, 2200, 1.05, "A gaunt black horse that never tires and is never quite still.", true, new[] { 11, 2 }, 0.0, 0.08, 1.5, 1.5),
            Breed("breed.dawn", "Dawn Charger", HorseKind.War, new[] { "fantasygood" }, 54, 55, 24, 250, 80, 45, 70, 2800, 1.06, "A shining charger of the white citadels, bold and wise.", true, new[] { 12, 4, 3 }),
            Breed("breed.ember", "Ember Steed", HorseKind.War, new[] { "fantasyevil" }, 52, 48, 28, 260, 75, 90, 105, 2600, 1.07, "A smouldering, savage war horse. Only the boldest riders stay in its saddle.", true, new[] { 13, 2 }, 0.0, 0.08, 2.0, 1.0),
            Breed("breed.sumpter", "Sumpter Horse", HorseKind.Pack, new string[0], 38, 38, 6, 150, 70, 25, 0, 200, 0.95, "A plain pack horse. Sold everywhere.", false, new[] { 0, 1, 5, 8 }, 18, 0.07),
            Breed("breed.mule", "Mule", HorseKind.Pack, new string[0], 34, 36, 4, 150, 95, 50, 0, 250, 0.9, "Stubborn and strong, the best pack animal there is.", false, new[] { 1, 0, 2 }, 25, 0.06, 1.5, 1.0)
        };

        /// <summary>
        /// The coat lists in Breeds are indices into this array, so its order must stay fixed.
        /// Entries 11 to 13 appear only in the Gravesteed, Dawn Charger and Ember Steed lists.
        /// </summary>
        public static readonly HorseCoatDef[] Coats =
        {
            Coat("Bay", "#7A4426"), Coat("Chestnut", "#9A5328"), Coat("Black", "#2A2522"), Coat("Grey", "#9C9A96"), Coat("White", "#E8E4DC"),
            Coat("Dun", "#B89A68"), Coat("Palomino", "#D7B46A"), Coat("Piebald", "#D9D4CC"), Coat("Roan", "#8D6E66"), Coat("Dapple grey", "#B5B3AE"),
            Coat("Buckskin", "#C49A5A"), Coat("Ashen", "#5E5B5F"), Coat("Gilded", "#E3C76E"), Coat("Ember", "#5A1E14")
        };

        /// <summary>
        /// Pool for RandomName; each entry is well under NameMaximumLength.
        /// </summary>
        private static readonly string[] Names = { "Ash", "Bramble", "Cinder", "Dancer", "Ember", "Fable", "Gale", "Hazel", "Iron", "Juniper", "Kestrel", "Lark", "Maple", "Nettle", "Oakheart", "Pepper", "Quill", "Raven", "Saffron", "Thistle", "Umber", "Vesper", "Willow", "Yarrow", "Zephyr", "Acorn", "Blaze", "Clover", "Dusk", "Echo", "Flint", "Ginger", "Hawthorn", "Indigo", "Jasper", "Kingfisher", "Lantern", "Marigold", "Nimbus", "Onyx", "Pippin", "Quarry", "Rowan", "Sorrel", "Tempest", "Valour", "Warden", "Bracken", "Comet", "Drummer", "Falcon", "Granite", "Harrier", "Islay", "Jubilee", "Kindle", "Lodestar", "Merlin", "Nightjar", "Orion", "Pilgrim", "Rook", "Sable", "Tansy", "Thunder", "Wren", "Banner", "Cobble", "Duchess", "Fennel", "Gauntlet", "Heron", "Ivory", "Jester", "Larkspur", "Mistral", "Nutmeg", "Pebble", "Ranger", "Sparrow", "Tinder", "Whisper", "Bastion", "Chalice", "Drift", "Fortune", "Glimmer", "Hollow", "Marshal", "Oriel", "Puzzle", "Rampart", "Solstice", "Tallow", "Vagabond", "Wanderer", "Bellows", "Copper", "Dapple" };

        /// <summary>
        /// Two perks sit at each of ten Riding levels from 25 to 275, and the two share a group
        /// name. Figures in the descriptions, such as 15 points, 10%, 70%/55% and four more horses,
        /// mirror constants like HorseTraderSaleShare and StudMasterCapacity but are only text.
        /// </summary>
        public static readonly List<HeroPerkDef> Perks = new List<HeroPerkDef>
        {
            Perk(NimbleRider, "Nimble Rider", 25, "ride25", "+5% speed and manoeuvre for this hero's horse in battle."),
            Perk(SteadySeat, "Steady Seat", 25, "ride25", "Every horse is 15 points easier for this hero to ride."),
            Perk(HorseWhisperer, "Horse Whisperer", 50, "ride50", "This hero bonds with horses half again as fast."),
            Perk(Groom, "Groom", 50, "ride50", "Horses travelling with this hero recover from injury and fatigue 30% faster."),
            Perk(TrailRider, "Trail Rider", 75, "ride75", "+3% party map speed while this hero rides with your party."),
            Perk(Packmaster, "Packmaster", 75, "ride75", "+20% capacity from your party's pack animals while this hero travels with it."),
            Perk(Cavalier, "Cavalier", 100, "ride100", "+10% hit points for this hero's horse in battle."),
            Perk(Lancer, "Lancer", 100, "ride100", "+15% charge (impact) for this hero's horse in battle."),
            Perk(HorseTrader, "Horse Trader", 125, "ride125", "Horses cost 10% less to buy and sell for 70% of their value instead of 55%."),
            Perk(Breeder, "Breeder", 125, "ride125", "Foals born at your stud farms inherit 4% better qualities on average."),
            Perk(RoughRider, "Rough Rider", 150, "ride150", "Battles fought mounted teach this hero twice the Riding experience."),
            Perk(Forager, "Forager", 150, "ride150", "Your party's horses need 30% less feed while this hero travels with it."),
            Perk(Trainer, "Trainer", 175, "ride175", "Horses this hero rides, and horses at your stud farms, gain experience 50% faster."),
            Perk(Remount, "Remount", 175, "ride175", "Footmen riding spare horses add half as much again to party speed while this hero travels with it."),
            Perk(WarRider, "War Rider", 200, "ride200", "+10% speed and manoeuvre for this hero's horse in battle."),
            Perk(Endurance, "Endurance", 200, "ride200", "The horse this hero rides does not tire on the map."),
            Perk(StudMaster, "Stud Master", 250, "ride250", "Stud farms hold four more horses and pregnancies are a quarter shorter."),
            Perk(Veterinarian, "Veterinarian", 250, "ride250", "Gravely hurt horses in your care never die of their wounds, and all injuries heal twice as fast."),
            Perk(Centaur, "Centaur", 275, "ride275", "+10% hit points for this hero in battle while mounted."),
            Perk(BornInTheSaddle, "Born in the Saddle", 275, "ride275", "This hero can ride any horse, whatever its difficulty, and bonds twice as fast."),
        };

        /// <summary>
        /// Indexed by TrainingLevel's result; both arrays have five entries, so levels run 0 to 4.
        /// </summary>
        public static readonly string[] TrainingNames = { "Green", "Trained", "Seasoned", "Veteran", "War-proven" };
        /// <summary>
        /// Must stay ascending with 0 first, since TrainingLevel skips index 0 and keeps the last
        /// threshold met.
        /// </summary>
        public static readonly int[] TrainingThresholds = { 0, 100, 300, 700, 1500 };
    }
}
