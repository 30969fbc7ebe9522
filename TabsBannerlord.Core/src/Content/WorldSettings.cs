using System;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Content
{
    // What the world settings mean: how aggressive the AI is, how fast the economy moves, how many
    // bandits there are, how old the lords are, and the year the campaign starts. Zero is the usual
    // setting, so a campaign left alone changes nothing.
    public static class WorldSettings
    {
        public const int MinYear = 1;
        public const int MaxYear = 9999;
        public const int DefaultYear = 1084;

        public static readonly string[] AggressionNames = { "Peaceful", "Normal", "Aggressive" };
        public static readonly string[] EconomyNames = { "Slow", "Normal", "Fast" };
        public static readonly string[] BanditNames = { "Few", "Normal", "Many" };
        public static readonly string[] AgeNames = { "Young", "Settled", "Old" };

        /// <summary>
        /// Any stored value reads as -1, 0 or 1. A 5 counts as 1.
        /// </summary>
        public static int Clamp(int v) => Math.Max(-1, Math.Min(1, v));

        /// <summary>
        /// -1, 0 and 1 pick the first, second and third name.
        /// </summary>
        public static string Name(string[] names, int v) => names[Clamp(v) + 1];

        static double Pick(int v, double low, double normal, double high)
        {
            return Clamp(v) < 0 ? low : Clamp(v) > 0 ? high : normal;
        }

        public static bool IsDefault(CampaignSettings s)
        {
            // A StartYear of zero or less means no year is set.
            return s == null || (Clamp(s.AiAggression) == 0 && Clamp(s.EconomyPace) == 0 && Clamp(s.Bandits) == 0
                                 && Clamp(s.WorldAge) == 0 && s.StartYear <= 0);
        }

        // How much stronger a host must be than what it engages, and how weak before it flees.
        public static double EngageFactor(CampaignSettings s) => Pick(s == null ? 0 : s.AiAggression, 1.25, 1, 0.85);
        public static double FleeFactor(CampaignSettings s) => Pick(s == null ? 0 : s.AiAggression, 1.15, 1, 0.85);

        // The faction AI's scores: how keenly a realm raids, lays siege, or goes to war.
        public static double RaidScoreFactor(CampaignSettings s) => Pick(s == null ? 0 : s.AiAggression, 0.5, 1, 1.4);
        public static double SiegeScoreFactor(CampaignSettings s) => Pick(s == null ? 0 : s.AiAggression, 0.6, 1, 1.3);
        /// <summary>
        /// This is a value in its own right, not a factor: normal is 1.25, not 1.
        /// </summary>
        public static double WarAdvantage(CampaignSettings s) => Pick(s == null ? 0 : s.AiAggression, 1.6, 1.25, 1.1);

        // How long a peace lasts and how long a war.
        public static double PeaceDaysFactor(CampaignSettings s) => Pick(s == null ? 0 : s.AiAggression, 1.5, 1, 0.6);
        public static double WarDaysFactor(CampaignSettings s) => Pick(s == null ? 0 : s.AiAggression, 0.75, 1, 1.4);

        // How fast the economy moves.
        public static double EconomyFactor(CampaignSettings s) => Pick(s == null ? 0 : s.EconomyPace, 0.5, 1, 1.75);

        // How often a bandit troop spawns in a hideout, and how many a hideout may come to hold.
        public static double BanditChanceFactor(CampaignSettings s) => Pick(s == null ? 0 : s.Bandits, 0.5, 1, 1.7);
        public static int MaxBanditsPerHideout(CampaignSettings s, int normal)
        {
            // Few halves the cap but keeps at least 1, so 1 stays 1. Many adds half rounded down,
            // so 5 becomes 7.
            return Clamp(s == null ? 0 : s.Bandits) < 0 ? Math.Max(1, normal / 2)
                 : Clamp(s == null ? 0 : s.Bandits) > 0 ? normal + normal / 2
                 : normal;
        }

        // Years added to the age a leader or lord starts at.
        public static int LeaderAgeOffset(CampaignSettings s) => (int)Pick(s == null ? 0 : s.WorldAge, -10, 0, 12);
        public static int LordAgeOffset(CampaignSettings s) => (int)Pick(s == null ? 0 : s.WorldAge, -4, 0, 8);

        // The rules for this campaign after its settings: a copy, so the given rules are never changed.
        public static CampaignRules RulesFor(CampaignRules rules, CampaignSettings s)
        {
            // With aggression and bandits both normal, the given rules object itself is returned.
            // Economy, age and year do not touch these rules.
            if (rules == null || s == null || (Clamp(s.AiAggression) == 0 && Clamp(s.Bandits) == 0))
                return rules;
            CampaignRules copy = rules.Copy();
            copy.EngageStrengthRatio = rules.EngageStrengthRatio * EngageFactor(s);
            copy.FleeStrengthRatio = rules.FleeStrengthRatio * FleeFactor(s);
            // Capped at 1 because it is a chance per day: 0.7 times 1.7 would be 1.19.
            copy.BanditSpawnChancePerDay = Math.Min(1, rules.BanditSpawnChancePerDay * BanditChanceFactor(s));
            copy.MaxBanditsPerHideout = MaxBanditsPerHideout(s, rules.MaxBanditsPerHideout);
            return copy;
        }

        // The date a campaign shows: the day of the minute, set out against the start year.
        public static string Date(CampaignSettings s, long minute)
        {
            // 1440 minutes to a day and 84 days to a year. Minute 200000 is day 138: "Day 139", or
            // "1085, day 55" from 1084.
            long day = minute / 1440L;
            return s == null || s.StartYear <= 0
                ? "Day " + (day + 1)
                : (s.StartYear + day / 84L) + ", day " + (day % 84L + 1);
        }

        public static void Sanitize(CampaignSettings s)
        {
            if (s == null)
                return;
            s.AiAggression = Clamp(s.AiAggression);
            s.EconomyPace = Clamp(s.EconomyPace);
            s.Bandits = Clamp(s.Bandits);
            s.WorldAge = Clamp(s.WorldAge);
            // Zero or less means no start year, and years above MaxYear are capped.
            s.StartYear = s.StartYear <= 0 ? 0 : Math.Min(MaxYear, s.StartYear);
        }

        public static string Summary(CampaignSettings s)
        {
            if (IsDefault(s))
                return "World: as usual.";
            // Name clamps each value, so settings not yet sanitized still read at the nearest
            // name.
            return "World: " + Name(AggressionNames, s.AiAggression).ToLowerInvariant() + " AI, "
                + Name(EconomyNames, s.EconomyPace).ToLowerInvariant() + " economy, "
                + Name(BanditNames, s.Bandits).ToLowerInvariant() + " bandits, "
                + Name(AgeNames, s.WorldAge).ToLowerInvariant() + " lords"
                + (s.StartYear > 0 ? ", from the year " + s.StartYear : "") + ".";
        }
    }
}
