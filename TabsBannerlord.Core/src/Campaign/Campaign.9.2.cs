/*
 * Holds the fixed content tables that the Campaign partial class draws on: landmark names and
 * descriptions, garrison sizes, companion remarks on deeds, quest templates, food good ids, town
 * street and gang names, and a list of small story events. Each story event is a set of callbacks
 * that share one per-event object, p. Prepare, where present, decides whether the event can fire
 * and writes what it found (a settlement, a unit, a site or a rolled number) onto p. Lines,
 * Options and Resolve then read that data back. Resolve takes the chosen option id and a random
 * source, applies the effects through the campaign and returns the outcome text. Because the later
 * callbacks read Prepare's writes, Prepare has to run before them for every event that has one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign;

public sealed partial class Campaign
{
    /// <summary>
    /// Alternative names for the same landmarks.
    /// </summary>
    internal static readonly string[][] SiteNames = new[]
    {
        new[] { "the Tumbled Tower", "the Roofless Hall", "the Old Watch", "the Broken Arches", "the Mossy Keep" },
        new[] { "the Field of Broken Pikes", "the Rusted Meadow", "the Hill of Lost Helmets", "the Muddy Rout", "the Long Ditch" },
        new[] { "the Shrine of the Spoon", "the Weeping Stone", "the Chapel of Saint Grumble", "the Standing Stones", "the Goose Altar" },
        new[] { "the Wreck of the Soggy Biscuit", "the Wreck of the Leaky Duchess", "the Beached Barge", "the Upside-Down Galley", "the Wreck of the Lucky Herring" },
        new[] { "the Grumbling Cave", "the Bat Hole", "the Echoing Hollow", "the Dragon's Burp", "the Damp Grotto" },
        new[] { "an abandoned bandit camp", "a deserted war camp", "a burned-out camp", "a smugglers' hideaway", "an empty siege camp" },
        new[] { "the Barrow of the Unknown King", "the Green Mound", "the Sleeping Chief's Barrow", "the Three Mounds", "the Barrow of the Bent Sword" },
        new[] { "the Wizard's Leaning Tower", "the Signal Tower", "the Tower of Too Many Stairs", "the Hermit's Tower", "the Crooked Spire" },
    };
    /// <summary>
    /// Both this array and SiteNames have eight entries in the same order of kinds: ruin,
    /// battlefield, shrine, wreck, cave, camp, barrow and tower. A kind's row index in SiteNames
    /// therefore matches its sight here. Adding a kind to one array without the other, or
    /// reordering either one, breaks that match.
    /// </summary>
    internal static readonly string[] SiteSights =
    {
        "Fallen stones, ivy, and a doorway that leads down into the dark.",
        "Bones and rusted iron, half sunk in the turf. The crows know this place.",
        "A ring of old stones, a bowl of rainwater, and offerings nobody has touched in years.",
        "Ribs of a hull on the shingle, barnacled and gull-spattered. Something rattles inside.",
        "A cold breath from the cave mouth, and a sound like a giant clearing its throat.",
        "Firepits gone cold, a broken cart, a tent flapping on its last peg.",
        "A grassy mound with a stone door, half dug out by someone who gave up.",
        "A tower leaning at an alarming angle. A bird's nest on the top. A light, once, in the window.",
    };

    /// <summary>
    /// Shared invariant culture, so numbers and text formatted with it come out the same whatever
    /// the machine's locale. For example, it keeps a decimal point rather than a comma.
    /// </summary>
    internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Enum.GetValues returns every defined EncyclopediaCategory, sorted by underlying numeric
    /// value. The result is cast to a typed array and exposed read-only, so a new enum member shows
    /// up here with no other change.
    /// </summary>
    public static readonly IReadOnlyList<EncyclopediaCategory> EncyclopediaCategories =
        (EncyclopediaCategory[])Enum.GetValues(typeof(EncyclopediaCategory));
    /// <summary>
    /// The sizes a garrison can be asked for, in troops.
    /// </summary>
    public static readonly int[] GarrisonTargetSteps = { 0, 20, 40, 60, 80, 100, 150, 200, 250, 300, 400, 500 };
    /// <summary>
    /// How many of a force are left to hold a settlement.
    /// </summary>
    public static readonly int[] GarrisonGuardSizes = { 10, 25, 50 };

    /// <summary>
    /// Remarks about the party's deeds, keyed by the kind of deed, each a handful
    /// of ways it can be phrased. The first band of each list is the approving one,
    /// the second the grudging one.
    /// </summary>
    internal static readonly Dictionary<string, string[][]> DeedRemarks = new(StringComparer.Ordinal)
    {
        ["victory"] = new[]
        {
            new[] { "That is how it's done!", "A good day's work, captain.", "They'll think twice before crossing us again." },
            new[] { "We won, but at what cost?", "A victory. I hope it was worth the blood." },
        },
        ["defeat"] = new[]
        {
            new[] { "We live to fight another day.", "No shame in falling back from a fight like that." },
            new[] { "We should have stood our ground.", "Running again. I did not sign up to run." },
        },
        ["raid"] = new[]
        {
            new[] { "Their loss is our gain.", "Peasants or soldiers, they all pay." },
            new[] { "Burning farms is no work for honest soldiers.", "Those were ordinary folk, captain. I don't like this." },
        },
        ["execute"] = new[]
        {
            new[] { "One less enemy to worry about.", "A hard lesson for their kin." },
            new[] { "Killing a prisoner. That is not who I thought you were.", "That was murder, captain, whatever the law says." },
        },
        ["release"] = new[]
        {
            new[] { "Mercy suits you, captain.", "An honourable thing to do." },
            new[] { "We could have had a fat ransom for that one.", "Letting them go? They'll be back with an army." },
        },
        ["hardship"] = new[]
        {
            new[] { "Tighten our belts and carry on." },
            new[] { "The men are hungry and unpaid. So am I.", "How long do you expect us to go on like this?" },
        },
    };

    /// <summary>
    /// Names for the leaders of outlaw camps.
    /// </summary>
    internal static readonly string[] OutlawChiefNames =
    {
        "Gristle Mag", "Ol' Two-Teeth", "Black Bertil", "Mad Ulla", "Grim Wendel",
        "Lady Knuckles", "Snaggle Tom", "Big Hilde", "One-Boot Jory", "Mother Crow",
        "the Pudding Duke", "Ratface Ansel",
    };
    /// <summary>Clan tier thresholds (renown) for tiers 0..6.</summary>
    public static readonly int[] ClanTierRenown = { 0, 50, 150, 350, 900, 2350, 6150 };
    /// <summary>Every quest template: the generic ones, then the legend ones.</summary>
    internal static readonly QuestTemplate[] AllQuestTemplates =
        new QuestTemplate[]
        {
            new RustlersQuest(),
            new VillageLevyQuest(),
            new StolenLedgerQuest(),
            new DebtQuest(),
            new DrillQuest(),
            new MortarQuest(),
            new LetterQuest(),
            new RaidOrderQuest(),
            new PrisonerOrderQuest(),
            new RecruitsOrderQuest(),
            new RoadsQuest(),
            new HeirloomStory(),
            new FeudStory(),
            new LegionStory(),
            new EscortQuest(),
        }
        .Concat(LegendQuestTemplates())
        .ToArray();

    /// <summary>Food good ids, in ordinal order.</summary>
    public static readonly string[] FoodGoods = TradeGoods.All
        .Where(g => g.Category == GoodCategory.Food)
        .Select(g => g.Id)
        .OrderBy(id => id, StringComparer.Ordinal)
        .ToArray();

    /// <summary>Small events in camp, on the road, in settlements and after battle.</summary>
    internal static readonly List<StoryEventDefinition> StoryEvents = new()
    {
        new StoryEventDefinition
        {
            // Event ids are dotted strings whose prefix names the moment (camp, road, town,
            // village, after), while Context is one of Camp, Road, Settlement or Battle. Both town
            // and village events use Settlement. This event sets no Prepare, so it carries no
            // condition of its own and writes nothing to p.
            Id = "camp.chicken",
            Context = "Camp",
            Title = "General Cluck",
            Lines = (c, p) => L(new[]
            {
                "A chicken wandered into camp at dusk and will not leave. It has inspected the sentries, eaten a bootlace and settled on your saddle.",
                "The men have named it General Cluck. Some of them salute it.",
            }),
            Options = (c, p) => new List<StoryOption>
            {
                Opt("adopt", "Adopt the General. Every army needs a mascot.", "", "Morale +5."),
                Opt("cook", "General Cluck makes a fine supper.", "", "Morale +2, and the cook is happy."),
                Opt("shoo", "Shoo it away.", "", ""),
            },
            Resolve = (c, p, o, r) =>
            {
                // o is the id of the chosen option, compared against the ids passed to Opt in
                // Options. The strings must match exactly; any id that matches no earlier branch
                // falls through to the final return.
                if (o == "adopt")
                {
                    c.AddMorale(5);
                    return "General Cluck now rides at the head of the column. Morale +5.";
                }
                if (o == "cook")
                {
                    c.AddMorale(2);
                    return "Delicious. Some of the men pretend to be sad. Morale +2.";
                }
                // Reached by shoo and by any other id: no morale change, only a closing line.
                return "The General departs with great dignity.";
            },
        },
        new StoryEventDefinition
        {
            Id = "camp.halberd",
            Context = "Camp",
            Title = "The whispering halberd",
            Prepare = (c, p, r) => c.State.PlayerParty.Troops.TotalHealthy >= 8,
            Lines = (c, p) => L(new[]
            {
                "One of your soldiers swears his halberd whispers to him at night. The men near him have started sleeping with one eye open.",
                "He is quite calm about it. That is what worries them.",
            }),
            Options = (c, p) => new List<StoryOption>
            {
                Opt("bless", "Pay a priest to bless it. (30 denars)", c.CantAfford(30), "Morale +4."),
                Opt("listen", "Listen to it yourself.", "", "Scouting experience."),
                Opt("swap", "Take it off him and give him a spear.", "", "He sulks: morale −2."),
            },
            Resolve = (c, p, o, r) =>
            {
                // Options attaches the text from c.CantAfford(30) to this choice as its third
                // argument, while Resolve itself does not check the gold again.
                if (o == "bless")
                {
                    // The 30 denars go to whatever NearestPlace returns within StrategicRange(20).
                    // Null is passed as the settlement type here, while the road events pass
                    // Village or Town.
                    c.PayPlace(c.NearestPlace(null, c.StrategicRange(20)), 30, "A priest's blessing for a halberd");
                    c.AddMorale(4);
                    return "The priest sprinkles it twice to be safe. The whispering stops. Morale +4.";
                }
                if (o == "listen")
                {
                    // Grants 25 scouting experience to the player's hero. The trailing true is
                    // passed the same way in every experience grant in this list.
                    c.GrantSkillExperience(c.State.PlayerHero, "scouting", 25, true);
                    return "You listen half the night. It whispers \"more cabbage\". You learn a great deal about patience.";
                }
                // swap, or any other id, costs 2 morale for taking the halberd away.
                c.AddMorale(-2);
                return "He takes the spear. He keeps glancing back at the halberd. Morale −2.";
            },
        },
        new StoryEventDefinition
        {
            Id = "camp.stew",
            Context = "Camp",
            Title = "The cook's experiment",
            Lines = (c, p) => L(new[]
            {
                "The cook has made a new stew. It is purple. It is bubbling even though it is off the fire.",
                "\"Trust me,\" says the cook. Nobody trusts the cook.",
            }),
            Options = (c, p) => new List<StoryOption>
            {
                Opt("eat", "Eat up, everyone!", "", "Either a feast or a disaster."),
                Opt("taste", "The cook eats first.", "", "Morale +2."),
                Opt("bin", "Throw it out.", c.FoodSupply(c.State.PlayerParty) < 1 ? "You cannot spare the food." : "", "One day's ration for one man, lost."),
            },
            Resolve = (c, p, o, r) =>
            {
                if (o == "taste")
                {
                    c.AddMorale(2);
                    return "The cook eats a bowl, turns briefly green, then declares it perfect. Everyone has bread instead. Morale +2.";
                }
                // bin removes one unit of food from the player party. Options attaches "You cannot
                // spare the food." to this choice when FoodSupply is below 1.
                if (o == "bin")
                {
                    c.TakeFood(c.State.PlayerParty, 1);
                    return "The stew is buried. Something in the ground complains.";
                }
                // eat, or any id other than taste or bin, is a coin flip on r.Chance(0.5). It
                // gives either a feast worth +6 morale or a bad night worth −6 morale plus a
                // possible casualty.
                if (r.Chance(0.5))
                {
                    c.AddMorale(6);
                    return "Astonishingly good. The men ask for seconds. Morale +6.";
                }
                c.AddMorale(-6);
                // The message treats an empty string from WoundOne as nobody wounded and adds the
                // laid-up clause only for a non-empty name. For example, a returned name X gives
                // "Morale −6; a X is laid up."
                string wounded = c.WoundOne(r);
                return $"A long night for everyone. Morale −6{(wounded.Length > 0 ? $"; a {wounded} is laid up" : "")}.";
            },
        },
        new StoryEventDefinition
        {
            Id = "camp.skeleton",
            Context = "Camp",
            Title = "A guest at the fire",
            Prepare = (c, p, r) => c.State.Clock.HourOfDay >= 20 || c.State.Clock.HourOfDay < 5,
            Lines = (c, p) => L(new[]
            {
                "A skeleton has sat down at your campfire. Nobody saw it arrive. It is warming its hands, which do not need warming.",
                "It nods politely at you.",
            }),
            Options = (c, p) => new List<StoryOption>
            {
                Opt("share", "Let it share the fire.", "", "Morale +4, probably."),
                Opt("ask", "Ask it where it is going.", "", "Scouting experience."),
                Opt("chase", "Chase it off with a torch.", "", "Morale +1."),
            },
            Resolve = (c, p, o, r) =>
            {
                // Prepare only accepts hour 20 onward or before hour 5, so the skeleton visits at
                // night. It uses || rather than && because the window wraps past midnight.
                if (o == "share")
                {
                    c.AddMorale(4);
                    return "It tells jokes until dawn. Bone-dry, all of them. The men love it. Morale +4.";
                }
                if (o == "ask")
                {
                    c.GrantSkillExperience(c.State.PlayerHero, "scouting", 20, true);
                    return "It points north, then south, then at your boots. You learn the roads it walked, a century ago.";
                }
                // chase, or any other id, gives +1 morale.
                c.AddMorale(1);
                return "It leaves, looking hurt. Can a skull look hurt? This one manages. Morale +1.";
            },
        },
        new StoryEventDefinition
        {
            Id = "camp.pay",
            Context = "Camp",
            Title = "Grumbling in the ranks",
            Prepare = (c, p, r) => c.State.PlayerParty.Troops.TotalHealthy >= 5
                && (c.State.PlayerParty.UnpaidDays > 0 || c.State.PlayerParty.Morale < 45),
            Lines = (c, p) => L(new[]
            {
                "Voices round the fire, low and sour. The pay is late, the food is dull and the boots leak. A delegation is coming to see you.",
            }),
            Options = (c, p) =>
            {
                // Prepare only offers this event with at least 5 healthy troops and either unpaid
                // days or morale below 45. The bonus is 2 denars per troop, counted over
                // TotalTroops in long arithmetic: 37 troops give 74. Resolve recomputes the same
                // expression instead of reading this value, so the charge equals the label only if
                // the troop count hasn't changed in between.
                long bonus = 2L * c.State.PlayerParty.Troops.TotalTroops;
                return new List<StoryOption>
                {
                    Opt("bonus", $"Pay everyone a bonus. ({c.Gold(bonus)})", c.CantAfford(bonus), "Morale +10."),
                    Opt("speech", $"Make a speech. ({Pct(c.Chance(0.3, "leadership", 200))} chance)", "", "Leadership decides it: morale +6, or −4."),
                    Opt("ignore", "Ignore them.", "", "Morale −5."),
                };
            },
            Resolve = (c, p, o, r) =>
            {
                if (o == "bonus")
                {
                    long bonus = 2L * c.State.PlayerParty.Troops.TotalTroops;
                    // The bonus is booked through State.Transact as a negative Wages entry on the
                    // player clan. It goes straight to the ledger rather than through PayPlace, so
                    // no place is named as the payee.
                    c.State.Transact(c.State.PlayerClan, -bonus, LedgerAccount.Wages, "A bonus for the troops", false);
                    c.AddMorale(10);
                    return "Coins are counted out by firelight. The grumbling becomes singing. Morale +10.";
                }
                if (o == "speech")
                {
                    // Leadership experience is granted before the roll, whether the speech
                    // succeeds or fails. The chance read on the next line is taken after that
                    // grant.
                    c.GrantSkillExperience(c.State.PlayerHero, "leadership", 25, true);
                    if (r.Chance(c.Chance(0.3, "leadership", 200)))
                    {
                        c.AddMorale(6);
                        return "You speak of glory, loot and dry boots. They cheer. Morale +6.";
                    }
                    c.AddMorale(-4);
                    return "Halfway through, someone throws a turnip. Morale −4.";
                }
                // ignore, or any other id, costs 5 morale.
                c.AddMorale(-5);
                return "The delegation goes away. The grumbling does not. Morale −5.";
            },
        },
        new StoryEventDefinition
        {
            Id = "road.recruit",
            Context = "Road",
            Title = "A wobbly volunteer",
            Prepare = (c, p, r) =>
            {
                // Finds the nearest village within StrategicRange(12). Within its Recruits, it
                // takes the first slot that is available and whose unit definition resolves with
                // Tier at most 2. A slot whose UnitDef is null fails the pattern match and is
                // skipped.
                var village = c.NearestPlace(SettlementType.Village, c.StrategicRange(12));
                var slot = village?.Recruits?.FirstOrDefault(s => s.Available && c.UnitDef(s.UnitId) is { } unit && unit.Tier <= 2);
                // The ?. chain already leaves slot null when village is null. Checking both keeps
                // the event from firing without a volunteer and guards the village.Id read below.
                if (village == null || slot == null) { return false; }
                // The village id and unit id stay on p, so Lines, Options and Resolve all refer to
                // the same village and the same kind of recruit.
                p.SettlementId = village.Id;
                p.UnitId = slot.UnitId;
                return true;
            },
            Lines = (c, p) => L(new[]
            {
                $"Someone is jogging after your column, waving a pitchfork and shouting. They are from {c.EventPlace(p)?.Name}, they say, and they want to join you.",
                "They trip over the pitchfork twice while saying so.",
            }),
            Options = (c, p) =>
            {
                var unit = c.UnitDef(p.UnitId);
                var party = c.State.PlayerParty;
                // The party counts as full when troops plus heroes reach PartySizeLimit, for
                // example 58 troops and 2 heroes against a limit of 60. That message takes
                // precedence over the gold message for the take option.
                string full = party.Troops.TotalTroops + party.Troops.Heroes.Count >= c.PartySizeLimit(party) ? "Your party is full." : "";
                // An unknown unit shows a cost of 0 in the label. Resolve checks the unit again
                // and charges nothing when it is missing.
                long cost = unit?.RecruitCost ?? 0;
                return new List<StoryOption>
                {
                    Opt("take", $"Welcome aboard. ({c.Gold(cost)})", full.Length > 0 ? full : c.CantAfford(cost),
                        $"A {unit?.Name} joins you, like any recruit from {c.EventPlace(p)?.Name}."),
                    Opt("coin", "Give them coin for the road home. (20 denars)", c.CantAfford(20), "The village hears of it."),
                    Opt("home", "Send them home.", "", ""),
                };
            },
            Resolve = (c, p, o, r) =>
            {
                var place = c.EventPlace(p);
                // The notable is looked up only when the place exists, so with no place both
                // relation calls below receive a null id.
                var notable = place == null ? null : c.SettlementNotable(place.Id);
                if (o == "take")
                {
                    // The slot is searched again by unit id and availability, because it may have
                    // been used between Prepare and this choice. If none is left, or the unit is
                    // gone, the fallback line returns before any gold is taken.
                    var slot = place?.Recruits?.FirstOrDefault(s => s.Available && s.UnitId == p.UnitId);
                    var unit = c.UnitDef(p.UnitId);
                    if (slot == null || unit == null)
                    {
                        return "By the time you turn round, they have gone home after all.";
                    }
                    // place! holds here: slot can only be non-null when place was non-null, since
                    // slot came from place?.Recruits.
                    c.State.Transact(c.State.PlayerClan, -unit.RecruitCost, LedgerAccount.Recruitment,
                        $"Recruited a {unit.Name} from {place!.Name} on the road", false);
                    // Adds one troop of the unit, then marks the slot unavailable, so the same
                    // slot no longer passes the Available filter used in Prepare and above.
                    c.State.PlayerParty.Troops.Add(unit.Id, 1, 0, 0);
                    slot.Available = false;
                    return $"A {unit.Name} from {place.Name} joins your party, pitchfork and all.";
                }
                if (o == "coin")
                {
                    // The 20 denars go to the volunteer's village, and the village notable's
                    // relation rises by 3.
                    c.PayPlace(place, 20, $"Coin for a volunteer from {place?.Name}");
                    c.AdjustNotableRelation(notable?.Id, 3, "you were kind to one of theirs");
                    return $"They go home richer and happier. {place?.Name} hears of your kindness.";
                }
                // home, or any other id, still earns +1 relation with that notable at no cost.
                c.AdjustNotableRelation(notable?.Id, 1, "you sent one of theirs home safe");
                return "They trudge home. Their mother will be relieved.";
            },
        },
        new StoryEventDefinition
        {
            Id = "road.toll",
            Context = "Road",
            Title = "The bucket toll",
            Lines = (c, p) => L(new[]
            {
                "A man with a bucket on his head blocks the bridge. \"Toll!\" he booms, from inside the bucket. \"Twenty-five denars, or face the wrath of the Bucket Knight!\"",
                "Behind him, a goat chews his cloak.",
            }),
            Options = (c, p) => new List<StoryOption>
            {
                Opt("pay", "Pay the Bucket Knight. (25 denars)", c.CantAfford(25), "Fair's fair."),
                Opt("scare", $"Step aside, or else. ({Pct(c.Chance(0.4, "leadership", 250))} chance)", "", "Leadership: he flees (morale +3), or he doesn't."),
                Opt("round", "Go round by the ford.", "", "Wet boots: morale −2."),
            },
            Resolve = (c, p, o, r) =>
            {
                if (o == "pay")
                {
                    // This event has no Prepare, so the village that receives the 25-denar toll is
                    // found only now: the nearest one within StrategicRange(20).
                    c.PayPlace(c.NearestPlace(SettlementType.Village, c.StrategicRange(20)), 25, "The Bucket Knight's toll");
                    return "He bows so low the bucket falls off. It was the miller all along.";
                }
                if (o == "scare")
                {
                    // Uses the same formula as the label (base 0.4, leadership, 250). On a failed
                    // roll the party still goes round by the ford and takes the same −2 morale as
                    // choosing round.
                    if (r.Chance(c.Chance(0.4, "leadership", 250)))
                    {
                        c.AddMorale(3);
                        return "The Bucket Knight flees, clanging. The goat stays and joins the baggage train. Morale +3.";
                    }
                    c.AddMorale(-2);
                    return "He will not budge. You end up going round by the ford anyway, with the Bucket Knight jeering. Morale −2.";
                }
                // round, or any other id, costs 2 morale.
                c.AddMorale(-2);
                return "Wet boots for everyone. Morale −2.";
            },
        },
        new StoryEventDefinition
        {
            Id = "road.cart",
            Context = "Road",
            Title = "A wheel short",
            Prepare = (c, p, r) =>
            {
                // Requires a town within StrategicRange(25). Its id becomes the merchant's
                // destination, which is named in Lines and Options and used by Resolve to find the
                // notable whose relation rises.
                var town = c.NearestPlace(SettlementType.Town, c.StrategicRange(25));
                if (town == null) { return false; }
                p.SettlementId = town.Id;
                return true;
            },
            Lines = (c, p) => L(new[]
            {
                $"A merchant's cart sits in the ditch, one wheel off and the merchant sitting on it, weeping into his hat. He is bound for {c.EventPlace(p)?.Name}.",
            }),
            Options = (c, p) => new List<StoryOption>
            {
                Opt("help", "Put your men to work and get him moving.", "", $"Trade experience and a friend in {c.EventPlace(p)?.Name}."),
                Opt("pass", "Ride on.", "", ""),
            },
            Resolve = (c, p, o, r) =>
            {
                if (o == "help")
                {
                    // Helping grants 30 trade experience, +2 morale and +3 relation with the
                    // notable of the destination town stored by Prepare.
                    c.GrantSkillExperience(c.State.PlayerHero, "trade", 30, true);
                    c.AddMorale(2);
                    c.AdjustNotableRelation(c.SettlementNotable(p.SettlementId)?.Id, 3, "you helped one of their merchants");
                    return "With much heaving the wheel is back on. The merchant tells you all his prices on the way. Morale +2.";
                }
                // pass, or any other id, has no effect.
                return "His wails follow you for a mile.";
            },
        },
        new StoryEventDefinition
        {
            Id = "road.statue",
            Context = "Road",
            Title = "The pointing statue",
            Prepare = (c, p, r) =>
            {
                var party = c.State.PlayerParty;
                // Picks the nearest site that is not yet found, has a null or empty QuestId, and
                // lies within StrategicRange(30) of the party. Equal distances are broken by
                // ordinal id, so the same state always yields the same site. If Quests or Sites is
                // null, the ?. chain gives null and the event is not offered.
                var site = c.State.Quests?.Sites?
                    .Where(s => !s.Found && string.IsNullOrEmpty(s.QuestId)
                        && Vec2.Distance(s.Position, party.Position) <= c.StrategicRange(30))
                    .OrderBy(s => Vec2.Distance(s.Position, party.Position))
                    .ThenBy(s => s.Id, StringComparer.Ordinal)
                    .FirstOrDefault();
                if (site == null) { return false; }
                // Only the site id is stored. Resolve looks the site up again through c.Site.
                p.SiteId = site.Id;
                return true;
            },
            Lines = (c, p) => L(new[]
            {
                "By the roadside stands an old statue of a man in a toga, pointing dramatically into the distance. Someone has hung a sign on his finger: \"THIS WAY\".",
                "This way to what, it does not say.",
            }),
            Options = (c, p) => new List<StoryOption>
            {
                Opt("follow", "Look where he points.", "", "Something might be out there."),
                Opt("pass", "Ride on.", "", ""),
            },
            Resolve = (c, p, o, r) =>
            {
                // A missing site, or any choice other than follow, leaves the site unfound and
                // returns the statue line.
                var site = c.Site(p.SiteId);
                if (o != "follow" || site == null)
                {
                    return "The statue keeps pointing, to nobody in particular.";
                }
                // Found is set together with FoundMinute, taken from the current clock minute, so
                // the site records when it was discovered. 15 scouting experience follows.
                site.Found = true;
                site.FoundMinute = c.State.Clock.Minute;
                c.GrantSkillExperience(c.State.PlayerHero, "scouting", 15, true);
                return $"Far off, where the finger points: {site.Name}. It is marked on your map.";
            },
        },
        new StoryEventDefinition
        {
            Id = "road.wolves",
            Context = "Road",
            Title = "Wolves",
            Lines = (c, p) => L(new[]
            {
                "Wolves have been trailing the column since noon: grey shapes at the edge of the trees, keeping pace. The horses are nervous.",
            }),
            Options = (c, p) => new List<StoryOption>
            {
                Opt("hunt", "Hunt them down.", "", "Scouting experience and morale +3; someone may be bitten."),
                Opt("torches", "Light torches and keep together.", "", "Morale +1."),
                Opt("press", "Press on.", "", ""),
            },
            Resolve = (c, p, o, r) =>
            {
                if (o == "hunt")
                {
                    c.GrantSkillExperience(c.State.PlayerHero, "scouting", 25, true);
                    c.AddMorale(3);
                    // The bite is a 30% roll, and WoundOne may still return an empty name. The
                    // extra sentence is added only for a non-empty name.
                    string bitten = r.Chance(0.3) ? c.WoundOne(r) : "";
                    return $"The pack scatters. Morale +3.{(bitten.Length > 0 ? $" A {bitten} was bitten and is laid up." : "")}";
                }
                if (o == "torches")
                {
                    c.AddMorale(1);
                    return "The wolves lose interest by nightfall. Morale +1.";
                }
                // press, or any other id, has no effect.
                return "The wolves follow for a while, then lose interest.";
            },
        },
        new StoryEventDefinition
        {
            Id = "town.brawl",
            Context = "Settlement",
            Title = "A brawl at the tavern",
            Prepare = (c, p, r) =>
            {
                // Offered only while the party's CurrentSettlementId resolves to a Town and at
                // least 10 healthy troops are present.
                var town = c.State.Settlements.Get(c.State.PlayerParty.CurrentSettlementId);
                if (town == null || town.Type != SettlementType.Town || c.State.PlayerParty.Troops.TotalHealthy < 10) { return false; }
                p.SettlementId = town.Id;
                return true;
            },
            Lines = (c, p) => L(new[]
            {
                "Your soldiers and the town's dockhands have started a brawl at the tavern over who has the best helmet. Tables are already airborne.",
                "The landlord is looking at you.",
            }),
            Options = (c, p) =>
            {
                // Damages are 3 denars per troop with a floor of 20: 5 troops give 15, raised to
                // 20, while 30 troops give 90. The gate above counts healthy troops, but this uses
                // TotalTroops. Resolve recomputes the amount from the count at that moment.
                long damages = Math.Max(20L, 3L * c.State.PlayerParty.Troops.TotalTroops);
                return new List<StoryOption>
                {
                    Opt("pay", $"Stop it and pay the damages. ({c.Gold(damages)})", c.CantAfford(damages), "The town thinks better of you."),
                    Opt("join", "Roll up your sleeves and join in.", "", "Morale +8; you will feel it in the morning."),
                    Opt("leave", "Slip out quietly.", "", "Morale −3."),
                };
            },
            Resolve = (c, p, o, r) =>
            {
                var town = c.EventPlace(p);
                if (o == "pay")
                {
                    long damages = Math.Max(20L, 3L * c.State.PlayerParty.Troops.TotalTroops);
                    c.PayPlace(town, damages, $"Damages at the tavern of {town?.Name}");
                    // town?.Id ?? "" passes an empty id, never null, to SettlementNotable when
                    // EventPlace finds no town.
                    c.AdjustNotableRelation(c.SettlementNotable(town?.Id ?? "")?.Id, 2, "you paid for the damage");
                    return "Order is restored. The landlord counts the coins twice and smiles.";
                }
                if (o == "join")
                {
                    var hero = c.State.PlayerHero;
                    // Health drops by 0.1 and is then raised to at least 0.3: 0.8 becomes 0.7, and
                    // 0.35 becomes 0.3. The hero also gains 20 leadership experience and the party
                    // +8 morale.
                    hero.Health = Math.Max(0.3, hero.Health - 0.1);
                    c.AddMorale(8);
                    c.GrantSkillExperience(hero, "leadership", 20, true);
                    return "You win the argument about helmets. Your men will tell this story for years. Morale +8; you took a few knocks.";
                }
                // leave, or any other id, costs 3 morale.
                c.AddMorale(-3);
                return "You leave them to it. They notice. Morale −3.";
            },
        },
        new StoryEventDefinition
        {
            Id = "town.bard",
            Context = "Settlement",
            Title = "A song about you",
            Prepare = (c, p, r) =>
            {
                // Offered only while the party is inside a town. Its id is stored so the payment
                // in Resolve reaches that same town.
                var town = c.State.Settlements.Get(c.State.PlayerParty.CurrentSettlementId);
                if (town == null || town.Type != SettlementType.Town) { return false; }
                p.SettlementId = town.Id;
                return true;
            },
            Lines = (c, p) => L(new[]
            {
                "A bard in the square is singing a song about you. It is mostly accurate. You did not, however, wrestle a bear. You would remember that.",
            }),
            Options = (c, p) => new List<StoryOption>
            {
                Opt("pay", "Pay him to keep singing. (30 denars)", c.CantAfford(30), "Renown +2."),
                Opt("correct", "Correct the lyrics.", "", "Diplomacy experience."),
                Opt("ignore", "Let him sing.", "", ""),
            },
            Resolve = (c, p, o, r) =>
            {
                if (o == "pay")
                {
                    c.PayPlace(c.EventPlace(p), 30, "A bard's song");
                    // Renown is added straight to the clan's field, as in the other renown rewards
                    // in this list.
                    c.State.PlayerClan.Renown += 2;
                    return "He adds a second bear. The crowd loves it. Renown +2.";
                }
                if (o == "correct")
                {
                    c.GrantSkillExperience(c.State.PlayerHero, "diplomacy", 15, true);
                    return "You explain about the bear. He changes it to a wolf. A very big wolf.";
                }
                // ignore, or any other id, has no effect.
                return "The song ends. Nobody throws anything. A success, by bardic standards.";
            },
        },
        new StoryEventDefinition
        {
            Id = "village.cabbages",
            Context = "Settlement",
            Title = "The cabbage toss",
            Prepare = (c, p, r) =>
            {
                // Offered only while the party is inside a village. Its id feeds the contest text
                // and the notable lookup in Resolve.
                var village = c.State.Settlements.Get(c.State.PlayerParty.CurrentSettlementId);
                if (village == null || village.Type != SettlementType.Village) { return false; }
                p.SettlementId = village.Id;
                return true;
            },
            Lines = (c, p) => L(new[]
            {
                $"It is the day of {c.EventPlace(p)?.Name}'s famous cabbage toss. Whoever throws a cabbage furthest is Cabbage Lord for a year.",
                "The current Cabbage Lord is an enormous woman named Hilde. She has held the title for nine years.",
            }),
            Options = (c, p) => new List<StoryOption>
            {
                Opt("enter", "Enter the contest.", "", "Win, and the village will never forget it."),
                Opt("sponsor", "Put up a prize. (40 denars)", c.CantAfford(40), "The village is grateful."),
                Opt("watch", "Watch from a safe distance.", "", "Morale +2."),
            },
            Resolve = (c, p, o, r) =>
            {
                // The notable is read once and shared by the enter and sponsor branches. It may be
                // null, in which case a null id reaches AdjustNotableRelation.
                var notable = c.SettlementNotable(p.SettlementId);
                if (o == "enter")
                {
                    // A 35% win gives +1 renown and +4 notable relation. A loss still gives +2
                    // morale.
                    if (r.Chance(0.35))
                    {
                        c.State.PlayerClan.Renown++;
                        c.AdjustNotableRelation(notable?.Id, 4, "you won the cabbage toss");
                        return "Your cabbage sails over the duck pond. Hilde weeps. You are Cabbage Lord. Renown +1.";
                    }
                    c.AddMorale(2);
                    return "Your cabbage lands in the duck pond. Hilde pats you on the head. Your men laugh for a week. Morale +2.";
                }
                if (o == "sponsor")
                {
                    c.PayPlace(c.EventPlace(p), 40, "A prize for the cabbage toss");
                    c.AdjustNotableRelation(notable?.Id, 5, "you put up a prize");
                    return "Hilde wins again, and your prize. She thanks you with a cabbage.";
                }
                // watch, or any other id, gives +2 morale.
                c.AddMorale(2);
                return "A cabbage hits a soldier anyway. Everyone else is delighted. Morale +2.";
            },
        },
        new StoryEventDefinition
        {
            Id = "town.pickpocket",
            Context = "Settlement",
            Title = "Light fingers",
            Prepare = (c, p, r) =>
            {
                var town = c.State.Settlements.Get(c.State.PlayerParty.CurrentSettlementId);
                // Requires the party to be in a town and the clan to hold at least 20 gold, the
                // same figure as the minimum loss in Resolve.
                if (town == null || town.Type != SettlementType.Town || c.State.PlayerClan.Gold < 20) { return false; }
                p.SettlementId = town.Id;
                // The outcome is rolled here, not in Resolve. Number 1 means the thief was caught,
                // with chance c.Chance(0.25, "scouting", 200); 0 means the purse was taken.
                // Storing it on p lets Lines, Options and Resolve branch on one result.
                p.Number = r.Chance(c.Chance(0.25, "scouting", 200)) ? 1 : 0;
                return true;
            },
            Lines = (c, p) => p.Number == 1
                ? L(new[] { "In the crowd at the market a hand slides into your purse. You catch the wrist. It belongs to a boy of about twelve, who grins at you hopefully." })
                : L(new[] { "In the crowd at the market, someone bumps into you. A moment later your purse feels lighter. Much lighter." }),
            Options = (c, p) =>
            {
                // A stolen purse offers only shout or shrug. Resolve takes the same amount of gold
                // for either.
                if (p.Number != 1)
                {
                    return new List<StoryOption>
                    {
                        Opt("shout", "\"Stop, thief!\"", "", "Probably useless."),
                        Opt("shrug", "Shrug. Easy come, easy go.", "", ""),
                    };
                }
                // A caught thief offers the watch or a 5-denar coin. The coin option carries the
                // CantAfford(5) text.
                return new List<StoryOption>
                {
                    Opt("guard", "Hand him to the watch.", "", "Security in the town."),
                    Opt("free", "Let him go with a warning, and a coin.", c.CantAfford(5), "Mercy."),
                };
            },
            Resolve = (c, p, o, r) =>
            {
                var town = c.EventPlace(p);
                if (p.Number == 1)
                {
                    if (o == "guard")
                    {
                        if (town != null)
                        {
                            // Handing the thief to the watch raises the town's Security by 1,
                            // passed through Clamp100, and adds +2 relation with the town notable.
                            town.Security = Clamp100(town.Security + 1);
                        }
                        c.AdjustNotableRelation(c.SettlementNotable(town?.Id ?? "")?.Id, 2, "you caught a thief");
                        return "The watch marches him off. The market applauds.";
                    }
                    // free, or any other id in the caught branch, pays the boy 5 denars.
                    c.PayPlace(town, 5, "A coin for a young thief");
                    return "He bites the coin, bows, and vanishes. You are fairly sure he will be back.";
                }
                long gold = c.State.PlayerClan.Gold;
                // The loss is gold/50, held between 20 and 80, then capped at the gold held. For
                // example, 500 gold loses 20 (10 raised to 20), 3000 loses 60 and 10000 loses 80.
                // If the clan's gold fell to 10 after Prepare, the loss is 10.
                long lost = Math.Min(gold, Math.Max(20L, Math.Min(80L, gold / 50L)));
                c.State.Transact(c.State.PlayerClan, -lost, LedgerAccount.Events, $"Pickpocketed in {town?.Name}", false);
                // The stolen sum leaves the clan as an Events ledger entry. If the town has a
                // market, the same sum is added to the market's gold.
                if (town?.Market != null)
                {
                    town.Market.Gold += lost;
                }
                // The two options differ only in wording. The gold was already taken above.
                if (o != "shout")
                {
                    return $"{c.Gold(lost)} lost to the streets of {town?.Name}.";
                }
                return $"Everybody turns to look at you. The thief, too, presumably, from a safe distance. {c.Gold(lost)} lost.";
            },
        },
        new StoryEventDefinition
        {
            Id = "town.festival",
            Context = "Settlement",
            Title = "The Feast of Saint Spoon",
            Prepare = (c, p, r) =>
            {
                // Offered only while the party is inside a town, whose id names the feast and
                // receives the funding.
                var town = c.State.Settlements.Get(c.State.PlayerParty.CurrentSettlementId);
                if (town == null || town.Type != SettlementType.Town) { return false; }
                p.SettlementId = town.Id;
                return true;
            },
            Lines = (c, p) => L(new[]
            {
                $"{c.EventPlace(p)?.Name} is celebrating the Feast of Saint Spoon, who once fed a besieged city with a single, very large spoon.",
                "The festival committee is passing round a hat.",
            }),
            Options = (c, p) => new List<StoryOption>
            {
                Opt("fund", "Fund the feast. (100 denars)", c.CantAfford(100), "The town grows fond of you; renown +1."),
                Opt("parade", "March your men in the parade.", "", "Morale +5."),
                Opt("pass", "Keep your hands in your pockets.", "", ""),
            },
            Resolve = (c, p, o, r) =>
            {
                var town = c.EventPlace(p);
                if (o == "fund")
                {
                    // Funding pays 100 denars to the town and raises its Loyalty by 2 through
                    // Clamp100. It also adds +6 relation with the town notable and +1 renown.
                    c.PayPlace(town, 100, $"The Feast of Saint Spoon in {town?.Name}");
                    if (town != null)
                    {
                        town.Loyalty = Clamp100(town.Loyalty + 2);
                    }
                    c.AdjustNotableRelation(c.SettlementNotable(town?.Id ?? "")?.Id, 6, "you funded the feast");
                    c.State.PlayerClan.Renown++;
                    return "A spoon-shaped cake is named after you. Renown +1.";
                }
                if (o == "parade")
                {
                    c.AddMorale(5);
                    return "Your men march behind the giant spoon, beaming. Morale +5.";
                }
                // pass, or any other id, has no effect.
                return "The hat passes you by. The committee notes your name.";
            },
        },
        new StoryEventDefinition
        {
            Id = "after.hat",
            Context = "Battle",
            Title = "The fancy hat",
            Prepare = (c, p, r) => c.State.PlayerParty.Troops.TotalHealthy >= 2,
            Lines = (c, p) => L(new[]
            {
                "Two of your soldiers are arguing over a fallen enemy's hat. It has three feathers, a small bell and, somehow, a candle on top.",
                "They have drawn knives. Over the hat.",
            }),
            Options = (c, p) => new List<StoryOption>
            {
                Opt("finder", "Whoever found it keeps it.", "", "Morale +2."),
                Opt("bravest", "It goes to whoever fought bravest today.", "", "Leadership experience, morale +4."),
                Opt("mine", "I'll wear it.", "", "Renown +1, morale −1."),
            },
            Resolve = (c, p, o, r) =>
            {
                // Prepare asks for at least two healthy troops, the two soldiers arguing over the
                // hat.
                if (o == "finder")
                {
                    c.AddMorale(2);
                    return "The finder wears it proudly. The bell rings with every step. Morale +2.";
                }
                if (o == "bravest")
                {
                    c.GrantSkillExperience(c.State.PlayerHero, "leadership", 20, true);
                    c.AddMorale(4);
                    return "The bravest turns out to be the cook. Nobody argues. Morale +4.";
                }
                // mine, or any other id, gives +1 renown and −1 morale.
                c.State.PlayerClan.Renown++;
                c.AddMorale(-1);
                return "You look magnificent. The candle keeps going out. Renown +1, morale −1.";
            },
        },
        new StoryEventDefinition
        {
            Id = "after.banner",
            Context = "Battle",
            Title = "The enemy's banner",
            Lines = (c, p) => L(new[]
            {
                "Your men have taken the enemy's banner. It is muddy, torn and much bigger than it looked from across the field.",
            }),
            Options = (c, p) =>
            {
                // FriendlyLordClan is called here to label the send option, and again in Resolve.
                // When it returns null, the option is given a reason text, and Resolve answers
                // with the fallback line.
                var friend = c.FriendlyLordClan();
                return new List<StoryOption>
                {
                    Opt("hang", "Hang it in camp.", "", "Morale +5."),
                    Opt("send", friend == null ? "Send it to a friendly lord." : $"Send it to {friend.Name} as a gift.",
                        friend == null ? "No friendly lord to send it to." : "", "Relation +3."),
                    Opt("burn", "Burn it.", "", "Morale +2."),
                };
            },
            Resolve = (c, p, o, r) =>
            {
                if (o == "hang")
                {
                    c.AddMorale(5);
                    return "It flaps over the camp, upside down, to general hilarity. Morale +5.";
                }
                if (o == "send")
                {
                    // Looked up again rather than read from p, so the clan that receives the
                    // banner is whatever FriendlyLordClan returns at resolve time.
                    var friend = c.FriendlyLordClan();
                    if (friend == null)
                    {
                        return "Nobody wants a muddy banner.";
                    }
                    // +3 between the player clan and the friend's clan, matching the option hint.
                    c.AdjustClanRelation(c.State.PlayerClanId, friend.Id, 3);
                    return $"{friend.Name} are delighted with the trophy. Relation +3.";
                }
                // burn, or any other id, gives +2 morale.
                c.AddMorale(2);
                return "It burns with a satisfying whoosh. Morale +2.";
            },
        },
        new StoryEventDefinition
        {
            Id = "after.mercy",
            Context = "Battle",
            Title = "A plea for mercy",
            Lines = (c, p) => L(new[]
            {
                "Among the fallen, a wounded enemy soldier raises a hand. \"Mercy,\" he croaks. \"I have a goat at home. She needs me.\"",
            }),
            Options = (c, p) => new List<StoryOption>
            {
                Opt("spare", "Let him go home to his goat.", "", "Renown +1; some of your men grumble (morale −1)."),
                Opt("bind", "Bind his wounds first.", "", "Medicine experience."),
                Opt("leave", "Leave him.", "", "Morale +1."),
            },
            Resolve = (c, p, o, r) =>
            {
                // Sparing trades +1 renown for −1 morale.
                if (o == "spare")
                {
                    c.State.PlayerClan.Renown++;
                    c.AddMorale(-1);
                    return "He limps away, waving. Word of your mercy spreads. Renown +1, morale −1.";
                }
                if (o == "bind")
                {
                    // bind grants 30 medicine experience and changes nothing else.
                    c.GrantSkillExperience(c.State.PlayerHero, "medicine", 30, true);
                    return "You bind his wounds. He tells you the goat's name, Bertha, several times.";
                }
                // leave, or any other id, gives +1 morale.
                c.AddMorale(1);
                return "War is war. Morale +1.";
            },
        },
    };

    /// <summary>Civilian units that walk a town's streets, with their weights.</summary>
    internal static readonly (string, int)[] TownCivilians =
    {
        ("medieval.peasant", 4),
        ("farmer.farmer", 4),
        ("renaissance.painter", 2),
        ("farmer.potionseller", 2),
        ("medieval.bard", 1),
        ("wildwest.miner", 1),
        ("medieval.healer", 1),
        ("dynasty.monk", 1),
    };

    /// <summary>
    /// A one-entry set of unit ids for guards kept apart from the usual ones. The ordinal comparer
    /// means an id must match in exact case to be found.
    /// </summary>
    internal static readonly HashSet<string> OddGuards = new(StringComparer.Ordinal) { "wildwest.cactus" };

    /// <summary>
    /// Twelve street names.
    /// </summary>
    internal static readonly string[] AlleyNames =
    {
        "Tanners' Row", "Rat's Run", "Cutpurse Lane", "Smoke Alley", "Gallows Yard", "Fishgut Lane",
        "Crooked Steps", "Candle Alley", "Mudlark Way", "Bonecutter's Close", "Saltpig Lane", "Widow's Turn",
    };

    /// <summary>
    /// Twelve gang names. GangLeaderNames also has twelve entries.
    /// </summary>
    internal static readonly string[] GangNames =
    {
        "the Black Hands", "the Red Rats", "the Gutter Kings", "the Lantern Boys", "the Grey Cloaks", "the Copper Fists",
        "the Night Crows", "the Mud Dogs", "the Quiet Ones", "the Broken Teeth", "the Tallow Gang", "the Sewer Saints",
    };

    /// <summary>
    /// Twelve leader names, the same count as GangNames.
    /// </summary>
    internal static readonly string[] GangLeaderNames =
    {
        "One-Ear Hob", "Mother Grisel", "Ratcatcher Wil", "Tall Ida", "Grim Osk", "Smiling Bren",
        "Knuckles Marga", "Old Fennick", "Black Jory", "Sly Tamsin", "Fat Ulric", "Needle Sabine",
    };

    /// <summary>
    /// Six unit ids for gang thugs, written in the same dotted form as the ids in TownCivilians.
    /// </summary>
    internal static readonly string[] ThugUnits =
    {
        "viking.brawler", "tribal.clubber", "medieval.peasant", "farmer.farmer", "renaissance.fencer", "farmer.halfling",
    };

    /// <summary>
    /// Five unit ids for gang leaders. renaissance.fencer appears both here and in ThugUnits.
    /// </summary>
    internal static readonly string[] GangLeaderUnits =
    {
        "pirate.captain", "renaissance.fencer", "viking.headbutter", "medieval.squire", "tribal.protector",
    };
}
