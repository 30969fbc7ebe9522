/*
 * Holds a fixed catalogue of legendary units and how each one is obtained. The catalogue is built
 * once as a static array from four factory helpers, and each helper sets the route and the fields
 * that route uses. Site and Enclave entries both use the Site route and differ in uniqueness, clan
 * tier and the Enclave name. Chief entries carry only a unit and a story, while Quest entries
 * carry giver, title, task, good and join values. The unit lookup, the chief subset and the
 * distinct place names are all computed from that one array each time they are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsBannerlord.Core.Content
{
    /// Named places: sites where a named unit can be found, and enclave camps whose
    /// members can be recruited.
    public static class Legends
    {
        /// <summary>
        /// Each camp name is shared by several Enclave entries below (five for this one). Places
        /// merges them into one value only because the strings are identical under ordinal
        /// comparison.
        /// </summary>
        public const string LegionCamp = "the Old Legion Camp";
        public const string PoachersHollow = "Poachers' Hollow";
        public const string RaptorValley = "Raptor Valley";
        public const string BalloonField = "the Balloon Field";

        /// <summary>
        /// Builds a one-of-a-kind site legend: Unique is true and the clan tier gate comes from the
        /// caller, e.g. the Thunder Stones entry passes tier 3. Enclave is left at whatever
        /// LegendDef gives it by default.
        /// </summary>
        private static LegendDef Site(string unit, string place, string culture, int tier, string story)
        {
            return new LegendDef
            {
                Unit = unit,
                Route = LegendRoute.Site,
                Unique = true,
                Place = place,
                Culture = culture,
                MinClanTier = tier,
                Story = story,
            };
        }

        /// <summary>
        /// Builds a camp member that can be recruited. It shares the Site route with Site(), so the
        /// two are told apart by Unique being false, by Enclave holding the same string as Place,
        /// and by MinClanTier being fixed at 0.
        /// </summary>
        private static LegendDef Enclave(string unit, string enclave, string culture, string story)
        {
            return new LegendDef
            {
                Unit = unit,
                Route = LegendRoute.Site,
                Unique = false,
                Place = enclave,
                Enclave = enclave,
                Culture = culture,
                MinClanTier = 0,
                Story = story,
            };
        }

        /// <summary>
        /// Builds a chief legend from only a unit and a story. Place, Culture, tier and the quest
        /// fields keep LegendDef's defaults, and Places skips these entries because their route is
        /// Chief.
        /// </summary>
        private static LegendDef Chief(string unit, string story)
        {
            return new LegendDef
            {
                Unit = unit,
                Route = LegendRoute.Chief,
                Unique = true,
                Story = story,
            };
        }

        /// <summary>
        /// Builds a quest-reward legend with Unique false and no Place or tier set. In the table
        /// below, "hunt" tasks pass an empty good while "deliver" tasks name a good id. Join runs
        /// from 1 to 3, e.g. 1 for The Great Gun and 3 for the cavalry quest.
        /// </summary>
        private static LegendDef Quest(
            string unit, string giver, string title, string task, string good, int join, string story)
        {
            return new LegendDef
            {
                Unit = unit,
                Route = LegendRoute.Quest,
                Unique = false,
                QuestGiver = giver,
                QuestTitle = title,
                QuestTask = task,
                QuestGood = good,
                QuestJoin = join,
                Story = story,
            };
        }

        /// <summary>
        /// These unit identifiers use a different form from the Unit ids in All, and none of them
        /// appears there, so For finds no entry for any of them.
        /// </summary>
        public static readonly string[] LeftOut =
        {
            "UNIT_LEGACY_LEG_TANK",
            "UNIT_LEGACY_LEG_SUPERBOXER",
            "UNIT_LEGACY_LEG_DARKP",
            "UNIT_LEGACY_LEG_SUPERPEASANT",
        };

        /// <summary>
        /// Entries run in order: sites, then enclave camps, then chiefs, then quests. For returns
        /// the first entry whose Unit matches, so a unit id listed twice would only ever resolve to
        /// its earlier entry; in this table every Unit id is distinct. The raptor camp entries pass
        /// an empty Culture string through unchanged.
        /// </summary>
        public static readonly LegendDef[] All =
        {
            Site("legacy.thor", "the Thunder Stones", "viking", 3,
                "Thunder rolls out of a clear sky. On the tallest stone sits a very large man with a hammer, eating a whole goose."),
            Site("legacy.pharaoh", "the Sunken Pyramid", "ancient", 2,
                "Sand pours off the steps of a buried pyramid. A pharaoh in faded gold waits on a throne for someone worth commanding."),
            Site("legacy.wizard", "the Leaning Tower of Hm", "medieval", 2,
                "Smoke of six colours from the chimney. The wizard inside has been waiting for an apprentice for ninety years and will settle for a warlord."),
            Site("secret.icemage", "the Ice Cave", "viking", 2,
                "Icicles like spears, and in the middle of the cave a mage sculpting snowmen that move."),
            Site("secret.witch", "the Witch's Hut", "spooky", 2,
                "A hut on chicken legs, which sits down as you approach. A broom leans by the door, humming."),
            Site("secret.banshee", "the Wailing Barrow", "spooky", 3,
                "A scream from inside the barrow loud enough to curdle the milk in the next village."),
            Site("secret.necromancer", "the Bone Crypt", "spooky", 3,
                "Neatly stacked bones, labelled. A man in black is teaching a skeleton to wave."),
            Site("secret.solararchitect", "the Sun Temple", "ancient", 3,
                "Mirrors on every pillar, all turned to one spot on the floor, which is on fire."),
            Site("secret.vlad", "Castle Dracul", "spooky", 3,
                "A ruined castle that is somehow always in shadow. Its lord invites you in for dinner. He does not eat."),
            Site("secret.samuraigiant", "the Giant's Shrine", "dynasty", 4,
                "A shrine built for someone four times your height. Its keeper fits it exactly."),
            Site("secret.ullr", "the Frozen Lodge", "viking", 3,
                "Skis by the door and a bow taller than a man. The hunter inside has not missed a shot in four hundred years."),
            Site("secret.redjade", "the Jade Pavilion", "dynasty", 4,
                "A pavilion of green stone. A swordswoman in red practises alone, and the leaves never reach the ground."),
            Site("secret.sensei", "the Mountain Dojo", "dynasty", 4,
                "Ten thousand steps up a mountain. At the top, an old master sweeping a floor that is already clean."),
            Site("secret.shogun", "the Silent Fortress", "dynasty", 4,
                "A fortress with no guards, because nobody has dared to try the gate. The shogun inside is bored."),
            Site("secret.artemis", "the Moonlit Grove", "ancient", 4,
                "Silver trees and a silver deer. A huntress watches you over an arrow she has not yet decided to loose."),

            Enclave("legacy.pike", LegionCamp, "medieval",
                "Veterans of wars nobody remembers, still drilling in a camp nobody remembers either."),
            Enclave("legacy.boxer", LegionCamp, "medieval",
                "Old soldiers of a forgotten war, still keeping watches nobody asked for."),
            Enclave("legacy.barrelroller", LegionCamp, "medieval",
                "A camp of greybeards who drill at dawn as if the enemy were over the next hill. It never is."),
            Enclave("legacy.bannerbearer", LegionCamp, "medieval",
                "Veterans who never got word the war was over, and wouldn't believe it if they did."),
            Enclave("legacy.flagbearer", LegionCamp, "medieval",
                "An old company, still polishing kit for a campaign that ended before their grandchildren were born."),
            Enclave("legacy.poacher", PoachersHollow, "tribal",
                "A hollow full of snares, smoke and men who know exactly where your deer went."),
            Enclave("legacy.blowdart", PoachersHollow, "tribal",
                "Woodsmen who can follow a deer for three days and a bandit for a week."),
            Enclave("secret.raptor", RaptorValley, "",
                "A valley of ferns and very fast lizards, and the people brave or silly enough to ride them."),
            Enclave("secret.raptorrider", RaptorValley, "",
                "Lizard riders, mostly still in one piece. Mostly."),
            Enclave("secret.ballooner", BalloonField, "renaissance",
                "Patched balloons tethered in a field, and archers in the baskets practising on crows."),

            Chief("secret.ballandchain", "a brute swinging an iron ball on a chain"),
            Chief("secret.executioner", "a hooded executioner who misses his old job"),
            Chief("secret.shouter", "a chief who gives his orders at a volume that knocks men over"),
            Chief("secret.taekwondo", "a master of kicks who learned them on other people"),
            Chief("secret.macespinner", "a whirlwind of maces"),
            Chief("secret.infernalwhip", "a chief with a burning whip and a worse temper"),
            Chief("secret.skeletongiant", "a giant skeleton nobody can remember hiring"),
            Chief("secret.blackbeard", "Blackbeard himself, run aground and running a gang on land"),
            Chief("secret.treegiant", "a walking tree that has taken up banditry"),
            Chief("secret.icegiant", "an ice giant who came down from the mountains for the plunder"),

            Quest("secret.teacher", "village", "The Village School", "deliver", "good.tools", 2,
                "The schoolteacher will teach your soldiers to read, or at least to stand in straight lines."),
            Quest("secret.jester", "castle", "A Fool for the Castle", "hunt", "", 2,
                "The castle's jesters were taken by bandits. Get them back and two will follow you, juggling."),
            Quest("secret.cheerleader", "town", "The Big Match", "deliver", "good.velvet", 2,
                "The town's cheering squad needs new costumes for the big match. They cheer for whoever pays."),
            Quest("secret.cupid", "town", "A Matter of the Heart", "deliver", "good.jewelry", 2,
                "Two winged archers have lost their way and their arrows. Help them home and they will follow you."),
            Quest("secret.clamthrower", "village", "The Clam Beds", "hunt", "", 2,
                "Wreckers are raiding the clam beds. The clam throwers will throw clams at whoever you point at."),
            Quest("secret.presentthrower", "town", "The Midwinter Feast", "deliver", "good.wine", 2,
                "The feast needs wine. Its gift-givers throw their presents hard enough to stun an ox."),
            Quest("secret.safethrower", "town", "The Bank Job", "hunt", "", 2,
                "Thieves cracked the town's safe and ran. The safe throwers would like a word with them, and then with your enemies."),
            Quest("secret.fanbearer", "lord", "A Summer Court", "deliver", "good.velvet", 2,
                "A lady's court wants silk for its fans; her fan bearers blow men off their feet."),
            Quest("secret.chukonu", "lord", "Repeating Crossbows", "deliver", "good.tools", 3,
                "A lord's armoury makes repeating crossbows and needs tools. The crossbowmen come with the order."),
            Quest("secret.bombonastick", "tavern", "Too Much Gunpowder", "hunt", "", 3,
                "Some lunatics with bombs on sticks want to blow up the bandits who stole their sticks."),
            Quest("secret.firewheelbarrow", "village", "The Burning Barrows", "deliver", "good.timber", 2,
                "The farmers set their wheelbarrows on fire to scare the wolves. They need timber, and then they need a war."),
            Quest("secret.bombcannon", "castle", "The Great Gun", "deliver", "good.ore", 1,
                "The castellan's gunners built a cannon that fires bombs. They need ore to cast another."),
            Quest("secret.gatlinggun", "lord", "The Turning Gun", "deliver", "good.ore", 1,
                "A lord's engineers built a gun that never stops firing. Bring them iron and they will build you one."),
            Quest("secret.cavalry", "lord", "Horses for the Cavalry", "deliver", "good.horses", 3,
                "A company of old cavalry lost its mounts. Bring horses and the troopers ride with you."),
            Quest("legacy.chariot", "lord", "The Charioteers", "hunt", "", 2,
                "Charioteers from an older war have lost their wheels to bandits. Recover them and the chariots roll for you."),
        };

        /// <summary>
        /// Does a linear scan with case-sensitive string equality and returns the default value of
        /// LegendDef when nothing matches, so callers must check the result. For example,
        /// For("legacy.thor") finds the tier-3 site, while For("Legacy.Thor") finds nothing.
        /// </summary>
        public static LegendDef For(string unitId)
        {
            return All.FirstOrDefault(l => l.Unit == unitId);
        }

        /// <summary>
        /// This is a deferred query: each enumeration re-scans All and yields the Chief-route
        /// entries in table order.
        /// </summary>
        public static IEnumerable<LegendDef> Chiefs
        {
            get { return All.Where(l => l.Route == LegendRoute.Chief); }
        }

        public static IEnumerable<string> Places
        {
            get
            {
                // Filters on the Site route, so both Site() and Enclave() entries contribute their
                // Place, while Chief and Quest entries are excluded. Distinct with ordinal
                // comparison folds repeated camp names into one. The fifteen site places plus four
                // camp names give nineteen strings, and the five Old Legion Camp entries produce a
                // single value. The query re-runs on every enumeration.
                return All.Where(l => l.Route == LegendRoute.Site).Select(l => l.Place)
                    .Distinct(StringComparer.Ordinal);
            }
        }
    }
}
