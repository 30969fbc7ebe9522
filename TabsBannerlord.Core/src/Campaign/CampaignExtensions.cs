/*
 * Plain data carriers for the campaign layer. They cover quotes that pair a cost with a Reason
 * string, where an empty Reason means the action may go ahead, along with conversation and
 * persuasion state, map events, speed and herd summaries, and the parts of encyclopedia pages.
 * Difficulty holds the main logic: each DifficultyOption reads and writes one CampaignSettings
 * field through its Get and Set delegates. PresetValues lists one value per option in the same
 * order, so Apply, PresetOf and Normalise pair presets with options purely by array index.
 * EncyclopediaLinks turns a category and id into a prefixed text link and parses it back, and
 * EncyclopediaPage gathers the links placed in its section rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    public sealed class ClanRecruitmentQuote
    {
        /// <summary>
        /// True exactly when Reason is null or empty; any non-empty Reason blocks the recruitment
        /// and is the text that explains why.
        /// </summary>
        public bool Ok { get { return string.IsNullOrEmpty(Reason); } }
        public string Reason = "";
        public string ClanId = "", LeaderHeroId = "";
        public string SponsorClanId = "";
        public string FromKingdomId = "", ToKingdomId = "";
        public int InfluenceCost = 20;
        public long GoldCost;
        public long CooldownDays;
        public int RequiredRelation;
        public int Relation;
        public bool StartsWar;
        public bool EndsWar;
        public List<string> HoldingIds = new List<string>();
    }

    public sealed class ConversationOption
    {
        /// <summary>
        /// Reads Reason.Length, so Reason must stay non-null; the option counts as usable exactly
        /// when Reason is the empty string.
        /// </summary>
        public bool Enabled { get { return Reason.Length == 0; } }
        public string Id = "";
        public string Text = "";
        /// <summary>Why the option is unavailable, rather than silence.</summary>
        public string Reason = "";
    }

    public sealed class Conversation
    {
        public bool Ended;
        public PersuasionSession Persuasion;
        public BarterSession Barter;
        internal int Seed, Turn;
        internal string Topic = "root";
        public string HeroId = "";
        public string Role = "";
        public string Name = "";
        public string Title = "";
        public string SettlementId = "", PlayerLine = "";
        public List<string> Lines = new List<string>();
        public string Note = "";
        public List<ConversationOption> Options = new List<ConversationOption>();
        public string EncounterId = "";
        public string PartyId = "";
    }

    public sealed class CampaignEvent
    {
        public CampaignEventKind Kind;
        public bool ForcesPause;
        public string Text = "";
        public List<string> Links = new List<string>();
    }

    public sealed class SpeedFactor
    {
        public string Label = "";
        public double Multiplier = 1;
    }

    public sealed class SpeedBreakdown
    {
        public double Speed;
        public List<SpeedFactor> Factors = new List<SpeedFactor>();
    }

    public sealed class DeveloperSkipResult
    {
        public int Minutes;
        public string Stopped = "";
    }

    public sealed class DifficultyOption
    {
        public string Id = "";
        public string Name = "";
        public string Help = "";
        public double[] Values = new double[0];
        public string[] Labels = new string[0];
        public Func<CampaignSettings, double> Get;
        public Action<CampaignSettings, double> Set;

        /// <summary>
        /// Maps the current setting to the nearest entry in Values, so a value saved between steps
        /// still selects a label. For example, a player-damage value of 0.7 is 0.367 from 1/3 and
        /// 0.033 from 2/3, so it returns index 1. With an empty Values array it returns 0.
        /// </summary>
        public int IndexOf(CampaignSettings s)
        {
            var v = Get(s);
            var best = 0;
            // The strict less-than keeps the earlier index when two distances are equal.
            for (var i = 1; i < Values.Length; i++) if (Math.Abs(Values[i] - v) < Math.Abs(Values[best] - v)) best = i;
            return best;
        }
    }

    public static class Difficulty
    {
        /// <summary>
        /// nameof makes each constant equal to its own name, for example "Hard". The same strings
        /// serve as dictionary keys, as the stored Difficulty, and as label text in some options
        /// below.
        /// </summary>
        public const string Easy = nameof(Easy), Normal = nameof(Normal), Hard = nameof(Hard), Realistic = nameof(Realistic), Custom = nameof(Custom);
        /// <summary>
        /// The order here is the order PresetOf tries presets in. Custom is left out, so Apply
        /// rejects it because it has no row in PresetValues.
        /// </summary>
        public static readonly string[] Presets = { Easy, Normal, Hard, Realistic };

        /// <summary>
        /// Apply, PresetOf and Normalise address these options by position, so reordering, adding
        /// or removing one requires the same change to every row of PresetValues.
        /// </summary>
        public static readonly DifficultyOption[] Options =
        {
            new DifficultyOption
                {
                    Id = "player-damage", Name = "You take damage",
                    Help = "How much of each blow you take in battle, and in battles resolved without you fighting.",
                    Values = new[] { 1 / 3.0, 2 / 3.0, 1.0 }, Labels = new[] { "1/3", "2/3", "Full" },
                    Get = s => s.PlayerDamageTaken, Set = (s, v) => s.PlayerDamageTaken = v
                },
            new DifficultyOption
                {
                    Id = "troop-damage", Name = "Your troops take damage",
                    Help = "The same for the troops and companions in your own party. Mounted troops on TABS horses take full damage.",
                    Values = new[] { 0.5, 0.75, 1.0 }, Labels = new[] { "1/2", "3/4", "Full" },
                    Get = s => s.TroopDamageTaken, Set = (s, v) => s.TroopDamageTaken = v
                },
            new DifficultyOption
                {
                    Id = "persuasion", Name = "Persuasion",
                    Help = "Added to the chance of every argument you make when persuading someone.",
                    Values = new[] { 0.2, 0.1, 0.0, -0.1 }, Labels = new[] { "Easy (+20%)", "Fair (+10%)", Hard, "Stubborn (−10%)" },
                    Get = s => s.PersuasionEase, Set = (s, v) => s.PersuasionEase = v
                },
            new DifficultyOption
                {
                    Id = "map-speed", Name = "Your speed on the map",
                    Help = "A bonus to your party's speed on the campaign map.",
                    Values = new[] { 0.1, 0.05, 0.0 }, Labels = new[] { "+10%", "+5%", Normal },
                    Get = s => s.PlayerMapSpeedBonus, Set = (s, v) => s.PlayerMapSpeedBonus = v
                },
            new DifficultyOption
                {
                    Id = "disguise", Name = "Guards and disguises",
                    Help = "How readily guards see through a disguise, at the gate and each day you stay.",
                    Values = new[] { 0.6, 0.8, 1.0, 1.25 }, Labels = new[] { "Easily fooled", "Lax", "Watchful", "Sharp-eyed" },
                    Get = s => s.DisguiseDetection, Set = (s, v) => s.DisguiseDetection = v
                },
            new DifficultyOption
                {
                    Id = "ai-lords", Name = "Other lords' parties",
                    Help = "How many troops other lords can lead. They still need the money to pay them.",
                    Values = new[] { 0.85, 1.0, 1.15 }, Labels = new[] { "Smaller", Normal, "Larger" },
                    Get = s => s.AiLordStrength, Set = (s, v) => s.AiLordStrength = v
                }
        };

        /// <summary>
        /// Each row holds one value per option, in the order of Options: player damage, troop
        /// damage, persuasion, map speed, disguise detection and lord strength. Every value also
        /// appears in that option's Values, so a preset lines up with a label.
        /// </summary>
        static readonly Dictionary<string, double[]> PresetValues = new Dictionary<string, double[]>(StringComparer.Ordinal)
        {
            { Easy, new[] { 1 / 3.0, 0.5, 0.2, 0.1, 0.6, 0.85 } },
            { Normal, new[] { 2 / 3.0, 0.75, 0.1, 0.05, 0.8, 1.0 } },
            { Hard, new[] { 1.0, 1.0, 0.0, 0.0, 1.0, 1.0 } },
            { Realistic, new[] { 1.0, 1.0, -0.1, 0.0, 1.25, 1.15 } }
        };

        /// <summary>
        /// Any string other than the four presets, including Custom, gets the generic "own mix"
        /// text.
        /// </summary>
        public static string Describe(string preset) { switch (preset) { case Easy: return "You and your troops are hard to kill, persuasion comes easily and other lords field smaller parties."; case Normal: return "You take two-thirds damage and your troops three-quarters; a little help with persuasion and speed."; case Hard: return "No help: you and your troops take full damage."; case Realistic: return "Full damage, stubborn people, sharp-eyed guards and larger enemy parties."; default: return "Your own mix of settings."; } }

        public static void Apply(CampaignSettings s, string preset)
        {
            double[] v;
            // A null preset is looked up as the empty string, which has no row, so null and
            // unknown names both throw ArgumentException.
            if (!PresetValues.TryGetValue(preset ?? "", out v)) throw new ArgumentException("Unknown difficulty " + preset + ".");
            // All six settings are written before the name is stored, so Difficulty always names a
            // preset whose values are fully in place.
            for (var i = 0; i < Options.Length; i++) Options[i].Set(s, v[i]);
            s.Difficulty = preset;
        }

        /// <summary>The preset every option matches, or custom.</summary>
        public static string PresetOf(CampaignSettings s)
        {
            // The first preset whose values all match wins. The four rows differ in at least one
            // column, so at most one can match.
            foreach (var preset in Presets)
            {
                var values = PresetValues[preset];
                // The 1e-6 tolerance absorbs rounding in values such as 1/3 and 2/3 after they are
                // stored and read back.
                if (Options.Select((o, i) => Math.Abs(o.Get(s) - values[i]) < 1e-6).All(x => x)) return preset;
            }
            return Custom;
        }

        public static void SetOption(CampaignSettings s, DifficultyOption option, int index)
        {
            // Only indices into this option's Values are accepted, so a setting can only be set to
            // one of its listed steps.
            if (index < 0 || index >= option.Values.Length) throw new ArgumentOutOfRangeException("index");
            option.Set(s, option.Values[index]);
            // Recomputes the name after every change. Moving options one by one back to a preset's
            // exact values turns Custom into that preset again, and any mismatch turns it into
            // Custom.
            s.Difficulty = PresetOf(s);
        }

        /// <summary>Keep settings sane: a value that is not a number or lies outside an option's range is replaced by the Hard value.</summary>
        public static void Normalise(CampaignSettings s)
        {
            // Hard is the fallback because its values lie inside every option's range, including
            // 0.0 for persuasion and map speed.
            var hard = PresetValues[Hard];
            // A value is replaced if it is NaN, infinite, or more than 1e-6 outside the span of
            // the option's Values. For example, a map-speed bonus of 0.2 exceeds the maximum of
            // 0.1 and becomes 0.0. A value inside the span but between steps, such as 0.07, is
            // kept.
            for (var i = 0; i < Options.Length; i++)
                if (double.IsNaN(Options[i].Get(s)) || double.IsInfinity(Options[i].Get(s)) || Options[i].Get(s) < Options[i].Values.Min() - 1e-6 || Options[i].Get(s) > Options[i].Values.Max() + 1e-6)
                    Options[i].Set(s, hard[i]);
            // Recomputed last, so a stored Difficulty name that disagrees with the actual values
            // is corrected to the matching preset or to Custom.
            s.Difficulty = PresetOf(s);
        }
    }

    public sealed class TradeQuote
    {
        public bool Ok { get { return Reason.Length == 0; } }
        public string Reason = "";
        public long Total;
    }

    public sealed class ShoppingLine
    {
        public string GoodId = "";
        public string Name = "";
        public int Count;
        public long Total;
        public double Weight;
        public string Reason = "";
        /// <summary>
        /// Rounds Total divided by Count, and gives 0 when Count is zero or negative. For example,
        /// Total 10 over Count 3 gives 3. Math.Round defaults to rounding halves to even, so Total
        /// 5 over Count 2 gives 2.
        /// </summary>
        public long AveragePrice { get { return Count <= 0 ? 0 : (long)Math.Round(Total / (double)Count); } }
    }

    public sealed class ShoppingQuote
    {
        /// <summary>
        /// A quote also fails with an empty Reason if it has no lines, so an empty basket can never
        /// be confirmed.
        /// </summary>
        public bool Ok { get { return Reason.Length == 0 && Lines.Count > 0; } }
        public string Reason = "";
        public long Total;
        public double Weight;
        public List<ShoppingLine> Lines = new List<ShoppingLine>();
    }

    /// <summary>
    /// A small link scheme for encyclopedia references. Links carry their category as a prefix in the text.
    /// </summary>
    public static class EncyclopediaLinks
    {
        /// <summary>
        /// The position of each prefix is the integer value of the EncyclopediaCategory it stands
        /// for, as For and TryParse both cast between index and category.
        /// </summary>
        static readonly string[] Prefixes = { "hero:", "clan:", "kingdom:", "settlement:", "unit:", "concept:" };

        /// <summary>
        /// Indexes Prefixes by the category's integer value, so a category outside the array's six
        /// entries throws IndexOutOfRangeException.
        /// </summary>
        public static string For(EncyclopediaCategory category, string id) { return Prefixes[(int)category] + id; }

        public static bool TryParse(string link, out EncyclopediaCategory category, out string id)
        {
            // On failure the outputs are Heroes and an empty id, so callers should act on the
            // returned bool and not on the outputs.
            category = EncyclopediaCategory.Heroes; id = "";
            if (string.IsNullOrEmpty(link)) return false;
            // A link must carry a known prefix and at least one character after it. For example,
            // "clan:x1" yields category 1 and id "x1", while a bare "clan:" returns false. The
            // comparison is ordinal, so "Clan:" does not match.
            for (var i = 0; i < Prefixes.Length; i++)
                if (link.StartsWith(Prefixes[i], StringComparison.Ordinal) && link.Length > Prefixes[i].Length)
                { category = (EncyclopediaCategory)i; id = link.Substring(Prefixes[i].Length); return true; }
            return false;
        }
    }

    public sealed class EncyclopediaEntry
    {
        public EncyclopediaCategory Category;
        public bool Yours;
        public string Link = "";
        public string Title = "";
        public string Subtitle = "";
        /// <summary>
        /// Ordinal sorting gives facets and numbers a fixed, culture-independent order when they
        /// are listed.
        /// </summary>
        public readonly SortedDictionary<string, string> Facets = new SortedDictionary<string, string>(StringComparer.Ordinal);
        public readonly SortedDictionary<string, double> Numbers = new SortedDictionary<string, double>(StringComparer.Ordinal);
        public string Color = "";
        public string Symbol = "";
        public string EmblemColor = "";
    }

    public sealed class EncyclopediaQuery
    {
        public const string ByName = "Name";
        public string Search = "";
        /// <summary>Facet group to ticked values; unticked groups do not filter.</summary>
        public readonly SortedDictionary<string, SortedSet<string>> Filters = new SortedDictionary<string, SortedSet<string>>(StringComparer.Ordinal);
        public string Sort = ByName;
        public bool Descending;

        /// <summary>
        /// A group that has never been ticked simply reports false instead of throwing.
        /// </summary>
        public bool IsTicked(string group, string value) { SortedSet<string> set; return Filters.TryGetValue(group, out set) && set.Contains(value); }

        public void Toggle(string group, string value)
        {
            SortedSet<string> set;
            // The group's set is created on first use with ordinal comparison, matching the outer
            // dictionary.
            if (!Filters.TryGetValue(group, out set)) Filters[group] = set = new SortedSet<string>(StringComparer.Ordinal);
            // Remove reports whether the value was present, so one call both unticks a ticked
            // value and ticks an unticked one.
            if (!set.Remove(value)) set.Add(value);
            // An emptied group is dropped, which keeps the rule that only groups with ticked
            // values appear in Filters and filter results.
            if (set.Count == 0) Filters.Remove(group);
        }
    }

    public sealed class EncyclopediaRow
    {
        public int Indent;
        public string Label = "";
        public string Value = "";
        public string Link = "";
        public string Tip = "";
    }

    public sealed class EncyclopediaSection
    {
        public string Title = "";
        public string Text = "";
        public readonly List<EncyclopediaRow> Rows = new List<EncyclopediaRow>();

        public EncyclopediaSection Row(string label, string value, string link = "", string tip = "", int indent = 0)
        {
            // Nulls become empty strings so later checks such as Link.Length work on every row.
            // Returning the section lets calls be chained.
            Rows.Add(new EncyclopediaRow { Label = label ?? "", Value = value ?? "", Link = link ?? "", Tip = tip ?? "", Indent = indent });
            return this;
        }
    }

    public sealed class EncyclopediaPage
    {
        public EncyclopediaCategory Category;
        public string Link = "";
        public string Title = "", Subtitle = "", Color = "", Symbol = "", EmblemColor = "";
        public string Summary = "";
        public readonly List<EncyclopediaSection> Sections = new List<EncyclopediaSection>();
        public string MapTarget = "";

        /// <summary>
        /// Adds the new section before returning it, so rows chained onto the result appear on the
        /// page.
        /// </summary>
        public EncyclopediaSection Section(string title, string text = "") { var s = new EncyclopediaSection { Title = title, Text = text ?? "" }; Sections.Add(s); return s; }
        /// <summary>
        /// Yields links lazily in section order and then row order, skipping rows with an empty
        /// Link; duplicates are not removed.
        /// </summary>
        public IEnumerable<string> Links { get { return Sections.SelectMany(s => s.Rows).Where(r => r.Link.Length > 0).Select(r => r.Link); } }
    }

    public sealed class EquipmentTradeQuote
    {
        public bool Ok { get { return string.IsNullOrEmpty(Reason); } }
        public string Reason = "";
        public long Total;
    }

    public sealed class HeroRetrainingQuote
    {
        /// <summary>
        /// Allowed is true exactly when Reason is null or empty.
        /// </summary>
        public bool Allowed { get { return string.IsNullOrEmpty(Reason); } }
        public string Reason = "";
        public string HeroId = "";
        public long Cost;
        public long ExpectedRevision;
    }

    public sealed class HerdSummary
    {
        public int Horses, Riders, Remounted, PackAnimals, Loose, People, Footmen;
        public double PackCapacity, FeedNeed, Grazing, FeedFromFood;
        public double SpeedFactor = 1, HerdingFactor = 1;
    }

    public sealed class HorseTradeQuote
    {
        public bool Ok { get { return string.IsNullOrEmpty(Reason); } }
        public string Reason = "";
        public long Total;
    }

    public sealed class HorseStats
    {
        public double Speed, Manoeuvre, Charge, HitPoints, Stamina;
    }

    public sealed class KingdomArmyCallQuote
    {
        public bool Ok { get { return string.IsNullOrEmpty(Reason); } }
        public string Reason = "";
        public string PartyId = "", OwnerClanId = "", LeaderHeroId = "", KingdomId = "", LeaderPartyId = "";
        /// <summary>
        /// These defaults hold unless whoever builds the quote overwrites them.
        /// </summary>
        public int InfluenceCost = 20;
        public int DailyInfluence = 2;
        public int ServiceDays = 7;
    }

    public sealed class PeaceOffer
    {
        public bool Ok { get { return Reason.Length == 0; } }
        public string Reason = "", Why = "";
        public PeaceTermKind Kind;
        public long DailyTribute;
        public int Days;
        public bool Accepted;
    }

    public sealed class PactQuote
    {
        public bool Ok { get { return Reason.Length == 0; } }
        public string Reason = "", Why = "";
        public bool Accepted;
        public long Payment;
    }

    public sealed class PersuasionArgument
    {
        public string Id = "";
        public string Text = "";
        public string Skill = "";
        public string Trait = "";
        public int Bent;
        public double Chance;
        public double CriticalChance;
        public double BlunderChance;
    }

    public sealed class PersuasionSession
    {
        public PersuasionGoal Goal;
        public string HeroId = "";
        public string PartyId = "";
        public string TargetId = "";
        public string EncounterId = "";
        public string Request = "";
        public List<PersuasionArgument> Arguments = new List<PersuasionArgument>();
        /// <summary>
        /// Keyed by string with ordinal comparison; the int values count per key.
        /// </summary>
        public SortedDictionary<string, int> Uses = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public List<string> History = new List<string>();
        public int Progress, Required;
        public int Round, Rounds;
        /// <summary>
        /// Clamped at zero, so a Round that passes Rounds reports no rounds left instead of a
        /// negative count.
        /// </summary>
        public int RoundsLeft { get { return Math.Max(0, Rounds - Round); } }
        public PersuasionOutcome Last;
        public bool Finished, Won;
        public string Result = "";
    }
}
