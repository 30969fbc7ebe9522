/*
 * Generates the wanderers found in settlements. The archetype table supplies skill lists, roles
 * and description templates. The static helpers turn an archetype, a culture and a RandomStream
 * into a name, candidate troop bodies, a description, skill points and a price. TargetFor sizes
 * the pool from the town count. Skills builds the dictionary that Price reads. The helpers share
 * only read-only name tables, and all randomness comes from the caller's RandomStream, so the
 * order of calls decides which values each one draws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Common;

namespace TabsBannerlord.Core.Content
{
    /// <summary>One kind of wanderer: the skills it is good at, the roles it fights in and how it is described.</summary>
    public sealed class WandererArchetype
    {
        public string Id = "";
        /// <summary>
        /// Order matters: Skills gives the first entry the highest point band, the second the
        /// middle band and the third the lowest.
        /// </summary>
        public string[] Skills = new string[0];
        public TroopRole[] Roles = new TroopRole[0];
        /// <summary>
        /// Templates may contain "{folk}", which Describe replaces with the culture's short name.
        /// </summary>
        public string[] Descriptions = new string[0];
    }

    public static class Wanderers
    {
        // --- settlement wanderers --------------------------------------------
        // Headcount follows the number of towns. Numbers meant to be edited.
        public const double PerTown = 0.6;
        public const int MinStayDays = 5;
        public const int MaxStayDays = 12;
        // Fresh travellers ride in from the nearest towns, 3-7 days apart.
        public const int MinArrivalDays = 3;
        public const int MaxArrivalDays = 7;
        public const int NearestTowns = 5;
        public const double PaceOfParty = 0.8;
        /// <summary>
        /// Riding floor: Skills raises riding to at least this value, and Price does not charge for
        /// riding up to it.
        /// </summary>
        public const int BaseRiding = 15;

        /// <summary>
        /// Ten archetypes, each with exactly three skills and three descriptions, matching the
        /// three point bands in Skills.
        /// </summary>
        public static readonly WandererArchetype[] Archetypes = {
            new WandererArchetype { Id = "scout", Skills = new[] { "scouting", "tactics", "riding" }, Roles = new[] { TroopRole.Ranged, TroopRole.Infantry }, Descriptions = new[] {
                "A {folk} trail guide who reads hoofprints like a ledger and never takes the same road twice.",
                "Once rode ahead of the {folk} army. Knows every ford, short cut and suspicious hedge for miles.",
                "A poacher turned pathfinder, happiest on a ridge with the whole valley spread out below." } },
            new WandererArchetype { Id = "healer", Skills = new[] { "medicine", "stewardship", "leadership" }, Roles = new[] { TroopRole.Support, TroopRole.Ranged, TroopRole.Infantry }, Descriptions = new[] {
                "A {folk} bonesetter with a bag of herbs, a steady hand and strong opinions about running at spears.",
                "Has stitched more cuts than they can remember. Lost very few.",
                "A former temple healer who left to see the world and keeps finding it in need of bandages." } },
            new WandererArchetype { Id = "quartermaster", Skills = new[] { "stewardship", "trade", "leadership" }, Roles = new[] { TroopRole.Infantry, TroopRole.Support }, Descriptions = new[] {
                "A {folk} provisioner who can make a sack of grain last a week and a week's wages last a fortnight.",
                "Used to cook for a camp. Counts every barrel twice and every soldier's appetite three times.",
                "A steward who ran a great house until its lord ran out of money, and never forgot why." } },
            new WandererArchetype { Id = "merchant", Skills = new[] { "trade", "diplomacy", "stewardship" }, Roles = new[] { TroopRole.Infantry, TroopRole.Ranged }, Descriptions = new[] {
                "A {folk} pedlar who knows what every market pays for salt, wool and gossip.",
                "Their last caravan met some bandits. Now they're after a safer purse to carry.",
                "A haggler of some fame who once sold a ruined mill for the price of a castle." } },
            new WandererArchetype { Id = "engineer", Skills = new[] { "engineering", "tactics", "smithing" }, Roles = new[] { TroopRole.Ranged, TroopRole.Infantry }, Descriptions = new[] {
                "A {folk} sapper who has built siege towers out of barns and brought down walls that were meant to stand forever.",
                "A millwright. Decided catapults are just mills that throw things.",
                "A former master of works who can tell you a wall's weak spot by tapping it with a spoon." } },
            new WandererArchetype { Id = "smith", Skills = new[] { "smithing", "engineering", "trade" }, Roles = new[] { TroopRole.Infantry, TroopRole.Support }, Descriptions = new[] {
                "A {folk} blacksmith with scorched eyebrows and a hammer they will not let anyone else carry.",
                "Walking the land to learn every forge's secrets. Might share a few.",
                "An armourer whose blades are prized and whose temper is known to be shorter than their daggers." } },
            new WandererArchetype { Id = "captain", Skills = new[] { "leadership", "tactics", "scouting" }, Roles = new[] { TroopRole.Infantry, TroopRole.Ranged }, Descriptions = new[] {
                "A {folk} sergeant whose voice can turn a rout around and a tavern quiet.",
                "Their company broke up after one battle too many. Looking for a banner worth following.",
                "A veteran drillmaster who believes any rabble becomes an army with enough shouting." } },
            new WandererArchetype { Id = "tactician", Skills = new[] { "tactics", "leadership", "engineering" }, Roles = new[] { TroopRole.Infantry, TroopRole.Ranged }, Descriptions = new[] {
                "A {folk} war-gamer who has fought every famous battle twice on a tavern table with salt cellars.",
                "Was a herald once. Watched so many battles they started to see why people lost them.",
                "A cautious strategist who always knows where the high ground is and where the exit is." } },
            new WandererArchetype { Id = "rider", Skills = new[] { "riding", "scouting", "leadership" }, Roles = new[] { TroopRole.Ranged, TroopRole.Infantry }, Descriptions = new[] {
                "A {folk} horse-breaker who can ride anything with four legs and has tried a few with more.",
                "Has worn out more horses than boots, and knows every stable on the road.",
                "A former tournament rider who still bows to the crowd when there is no crowd." } },
            new WandererArchetype { Id = "envoy", Skills = new[] { "diplomacy", "trade", "leadership" }, Roles = new[] { TroopRole.Support, TroopRole.Infantry }, Descriptions = new[] {
                "A {folk} go-between who has carried messages between lords who would rather have carried swords.",
                "Could talk a toll-keeper into paying them.",
                "Their last embassy ended in a war. Not their fault, they insist." } }
        };

        /// <summary>
        /// Negative town counts clamp to zero. Otherwise the result is 0.6 per town, rounded to the
        /// nearest whole number: 3 towns give 1.8, so 2; 4 towns give 2.4, so 2; 10 towns give 6.
        /// </summary>
        public static int TargetFor(int towns) { return (int)Math.Round(Math.Max(0, towns) * PerTown, MidpointRounding.AwayFromZero); }

        // A first name joined to a surname. Every pair is checked to differ before it is
        // used, so the name that comes out is never the same word twice, and if forty tries
        // all hit names already taken a number is added.
        public static string Name(string cultureId, RandomStream rng, ICollection<string> taken)
        {
            string[] given;
            string[] startsAll;
            // A null culture id becomes "" because Dictionary.TryGetValue throws on a null key.
            // Null and unknown cultures use the Any lists.
            if (!FirstNames.TryGetValue(cultureId ?? "", out given)) given = AnyFirstNames;
            if (!SurnameStarts.TryGetValue(cultureId ?? "", out startsAll)) startsAll = AnySurnameStarts;
            // The 40 tries include rejected pairs, so a culture with many clashing pairs has fewer
            // real chances before the numbered fallback.
            for (int attempt = 0; attempt < 40; attempt++)
            {
                string f = rng.Pick(given);
                string s = rng.Pick(startsAll);
                // Rejects a surname start that matches the first name, ignoring case. For example,
                // in fantasyevil "Ember" is both a first name and a start, so "Ember Ember..." is
                // skipped.
                if (string.Equals(f, s, StringComparison.OrdinalIgnoreCase)) continue;
                // Whether a name counts as taken depends on the equality the taken collection
                // uses.
                string candidate = f + " " + s + rng.Pick(SurnameEnds);
                if (!taken.Contains(candidate)) return candidate;
            }
            // Has no upper bound. Each pass draws a fresh name and appends the next number (2, 3,
            // …), so with a finite taken collection some candidate eventually misses and is
            // returned.
            for (int index = 2; ; index++)
            {
                string candidate = rng.Pick(given) + " " + rng.Pick(startsAll) + rng.Pick(SurnameEnds) + " " + index.ToString(CultureInfo.InvariantCulture);
                if (!taken.Contains(candidate)) return candidate;
            }
        }

        /// <summary>
        /// Deterministic and free of RNG: the start comes from hash modulo the start count, and the
        /// ending from hash/97 modulo 16. For example, hash 200 with "viking" gives 200%8=0 for
        /// "Frost" and 2%16=2 for "beard", so "Frostbeard".
        /// </summary>
        public static string Surname(string cultureId, ulong hash)
        {
            string[] starts;
            if (!SurnameStarts.TryGetValue(cultureId ?? "", out starts)) starts = AnySurnameStarts;
            return starts[(int)(hash % (ulong)starts.Length)] + SurnameEnds[(int)((hash / 97) % (ulong)SurnameEnds.Length)];
        }

        // Troop bodies for wanderers: unmounted one-slot footsoldiers, archers and support
        // troops of the culture, tiers 2-4, lowest tier first.
        public static List<UnitDef> Bodies(IEnumerable<UnitDef> units, string cultureId)
        {
            // The same conditions as Tournaments.CanFight, without its null check, plus a culture
            // match and tiers 2 to 4. Sorting by tier and then by ordinal Id makes the result
            // independent of input order. It is empty when nothing matches.
            return units.Where(u => u.Culture == cultureId && !u.Mounted && u.Slots == 1 && u.Workload <= 2.0 && !String.IsNullOrEmpty(u.TabsUnitId)
                && (u.Role == TroopRole.Infantry || u.Role == TroopRole.Ranged || u.Role == TroopRole.Support)
                && u.Tier >= 2 && u.Tier <= 4).OrderBy(u => u.Tier).ThenBy(u => u.Id, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// For example, a culture named "Imperial (East)" yields folk "Imperial". "A {folk}
        /// bonesetter" becomes "A Imperial bonesetter", then "An Imperial bonesetter". Only
        /// templates that begin exactly with "A {folk}" get the article change. A mid-sentence
        /// "{folk}" is only substituted.
        /// </summary>
        public static string Describe(string template, CultureDef culture)
        {
            string folk = Folk(culture);
            string line = template.Replace("{folk}", folk);
            // The test uses the template, not the substituted line. The folk.Length guard keeps an
            // empty culture name from indexing past the string.
            if (template.StartsWith("A {folk}", StringComparison.Ordinal) && folk.Length > 0 && "AEIOUaeiou".IndexOf(folk[0]) >= 0)
                line = "An" + line.Substring(1);
            return line;
        }

        /// <summary>
        /// Cuts the name at the first " (". A null culture or a null name gives "wandering". When "
        /// (" starts at index 0, the whole name is kept.
        /// </summary>
        public static string Folk(CultureDef culture)
        {
            string name = culture == null ? null : culture.Name;
            if (name == null) name = "wandering";
            int paren = name.IndexOf(" (", StringComparison.Ordinal);
            return paren > 0 ? name.Substring(0, paren) : name;
        }

        // Random points in the archetype's skills, best first, and riding at least the base
        // level so every one of them can keep up with the party.
        public static SortedDictionary<string, int> Skills(WandererArchetype archetype, RandomStream rng)
        {
            // Keys stay in ordinal order, so enumeration, including Price's sum, does not depend
            // on the archetype's skill order.
            var skills = new SortedDictionary<string, int>(StringComparer.Ordinal);
            // Each pair is the lower and upper bound passed to rng.Range for that skill. The
            // middle band's lower bound reuses MaxStayDays, currently 12, so changing how long
            // wanderers stay also shifts this band.
            int[][] points = { new[] { 30, 56 }, new[] { MaxStayDays, 31 }, new[] { 5, 16 } };
            // Stops at whichever is shorter: the archetype's skills or the three bands. A fourth
            // skill would be left out.
            for (int i = 0; i < archetype.Skills.Length && i < points.Length; i++)
                skills[archetype.Skills[i]] = rng.Range(points[i][0], points[i][1]);
            int current;
            // Riding can come from an archetype's third band, for example the scout's. A low draw
            // such as 8 rises to 15, while the rider's first-band value of 30 or more is kept.
            // Archetypes without riding get exactly 15.
            skills["riding"] = skills.TryGetValue("riding", out current) ? Math.Max(current, BaseRiding) : BaseRiding;
            return skills;
        }

        public static void Price(SortedDictionary<string, int> skills, out long hireCost, out int dailyWage)
        {
            // Every point counts except riding up to 15. For example, 40, 20 and 10 plus riding 15
            // give 70 points, while riding 40 would add 25 more.
            int points = skills.Sum(s => s.Key == "riding" ? Math.Max(0, s.Value - BaseRiding) : s.Value);
            // Rounds to the nearest ten, halves away from zero: 70 points give (100+210)/10 = 31,
            // so 310. 5 points give 11.5, which rounds to 12, so 120.
            hireCost = (long)Math.Round((100 + 3 * points) / 10.0, MidpointRounding.AwayFromZero) * 10;
            // Integer division: one extra coin per full 30 points, so 70 points give 2 + 2 = 4.
            dailyWage = 2 + points / 30;
        }

        /// <summary>
        /// Twelve cultures, each with twelve first names. The keys match SurnameStarts, and lookup
        /// is ordinal and case-sensitive.
        /// </summary>
        static readonly Dictionary<string, string[]> FirstNames = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "medieval", new[] { "Alda", "Bertram", "Cedric", "Edda", "Godfrey", "Hilde", "Jory", "Maud", "Osric", "Rowena", "Tamsin", "Wat" } },
            { "viking", new[] { "Arne", "Brynja", "Dagny", "Egil", "Gunnar", "Halla", "Ivar", "Kari", "Leif", "Runa", "Sten", "Tova" } },
            { "tribal", new[] { "Ugg", "Mog", "Rokka", "Thud", "Garra", "Nub", "Okka", "Brak", "Zuzu", "Hoot", "Grunna", "Pok" } },
            { "farmer", new[] { "Barley", "Clem", "Daisy", "Fen", "Hob", "Marigold", "Ned", "Poppy", "Rowan", "Tilly", "Dob", "Hazel" } },
            { "ancient", new[] { "Aelia", "Castor", "Daphne", "Galen", "Iona", "Leander", "Myra", "Nikos", "Phoebe", "Theron", "Cleon", "Thalia" } },
            { "dynasty", new[] { "Akio", "Bao", "Hana", "Jin", "Kenta", "Lian", "Mei", "Ren", "Suki", "Tao", "Yuna", "Shen" } },
            { "renaissance", new[] { "Beatrice", "Carlo", "Dante", "Elena", "Fabio", "Giulia", "Lorenzo", "Marco", "Paola", "Rosa", "Silvio", "Vera" } },
            { "pirate", new[] { "Anne", "Barnaby", "Calico", "Davy", "Flint", "Grace", "Jonah", "Mags", "Peg", "Silas", "Morgan", "Bess" } },
            { "spooky", new[] { "Bones", "Clatter", "Ebon", "Grimsby", "Hollis", "Mortimer", "Nell", "Ossie", "Shade", "Wisp", "Rattle", "Mab" } },
            { "wildwest", new[] { "Abner", "Belle", "Cassidy", "Dusty", "Eli", "Hattie", "Jeb", "Lou", "Rusty", "Wyatt", "Clara", "Zeke" } },
            { "fantasygood", new[] { "Aurel", "Celestine", "Elara", "Gideon", "Ilys", "Lumen", "Orin", "Seraph", "Talia", "Vesper", "Caelan", "Isolde" } },
            { "fantasyevil", new[] { "Ash", "Cinder", "Drav", "Ember", "Grisk", "Hex", "Morda", "Nox", "Scorch", "Vile", "Rusk", "Sable" } }
        };
        static readonly string[] AnyFirstNames = { "Ada", "Bram", "Cora", "Dell", "Emry", "Finn", "Gwen", "Hal", "Ines", "Jasper", "Kit", "Lark" };
        /// <summary>
        /// The same twelve culture keys, each with eight starts. Surname indexes these by hash
        /// modulo their length.
        /// </summary>
        static readonly Dictionary<string, string[]> SurnameStarts = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "medieval", new[] { "Candle", "Thistle", "Copper", "Barley", "Pudding", "Saddle", "Button", "Kettle" } },
            { "viking", new[] { "Frost", "Oar", "Herring", "Rune", "Fjord", "Mead", "Helm", "Snow" } },
            { "tribal", new[] { "Bone", "Mud", "Stone", "Tusk", "Fern", "Club", "Moss", "Rock" } },
            { "farmer", new[] { "Turnip", "Hay", "Plough", "Cabbage", "Clover", "Butter", "Apple", "Barn" } },
            { "ancient", new[] { "Marble", "Olive", "Laurel", "Column", "Amphora", "Scroll", "Bronze", "Myrtle" } },
            { "dynasty", new[] { "Jade", "Lantern", "Silk", "Bamboo", "Lotus", "Ink", "Tea", "Kite" } },
            { "renaissance", new[] { "Gilt", "Brush", "Velvet", "Quill", "Canvas", "Ducat", "Lute", "Fresco" } },
            { "pirate", new[] { "Barrel", "Anchor", "Brine", "Rum", "Tide", "Gull", "Cutlass", "Kraken" } },
            { "spooky", new[] { "Grave", "Wax", "Moth", "Crypt", "Bell", "Raven", "Coffin", "Fog" } },
            { "wildwest", new[] { "Dust", "Cactus", "Boot", "Spur", "Canyon", "Lasso", "Wagon", "Mesa" } },
            { "fantasygood", new[] { "Dawn", "Star", "Halo", "Bright", "Sun", "Silver", "Lark", "Glimmer" } },
            { "fantasyevil", new[] { "Ember", "Soot", "Gloom", "Brimstone", "Thorn", "Shadow", "Cinder", "Hex" } }
        };
        static readonly string[] AnySurnameStarts = { "Pebble", "Puddle", "Bramble", "Nettle", "Pepper", "Mallow", "Tinder", "Wobble" };
        /// <summary>
        /// Shared by every culture. The length, 16, is what Surname's second index wraps on.
        /// </summary>
        static readonly string[] SurnameEnds = { "foot", "back", "beard", "hand", "nose", "belly", "toe", "knee", "whistle", "wobble", "tumble", "grip", "wick", "bottom", "cap", "boots" };
    }
}
