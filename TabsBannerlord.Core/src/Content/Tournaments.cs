using System;
using System.Linq;
using TabsBannerlord.Core.Common;

namespace TabsBannerlord.Core.Content
{
    /// <summary>
    /// Local tournaments in the settlements' arenas. Numbers meant to be edited: who takes
    /// part, how the festival runs, what betting looks like and what winning the open
    /// prize is worth.
    /// </summary>
    public static class Tournaments
    {
        public const int Fighters = 16;
        /// <summary>
        /// One entry per round, in playing order; its length also fixes how many rounds are played.
        /// </summary>
        public static readonly int[] TeamSize = { 2, 2, 2, 1 };
        /// <summary>
        /// Must keep the same length and order as TeamSize, since both are read per round.
        /// </summary>
        public static readonly string[] RoundNames = { "First round", "Second round", "Semi-final", "Final" };

        /// <summary>Per settlement per day once a festival is over but the next is not yet set.</summary>
        public const double DailyStartChance = 0.025;
        /// <summary>Two weeks.</summary>
        public const int DurationDays = 14;
        /// <summary>The headline share of the prize.</summary>
        public const double InitialShare = 0.25;
        public const long MaximumBet = 150;
        public const double MinimumOdds = 1.1;
        public const double MaximumOdds = 4.0;
        /// <summary>A featured fighter gains renown for taking the prize.</summary>
        public const double WinRenown = 3;
        /// <summary>How many boosts one fighter may carry in.</summary>
        public const int MaximumActiveAbilities = 5;
        /// <summary>Id prefix for tournament abilities.</summary>
        public const string AbilityPrefix = "ability.";
        /// <summary>Tiers above this may not be chosen as local fighters.</summary>
        public const int MaximumLocalTier = 4;

        /// <summary>
        /// Adding or removing an entry in TeamSize changes the round count, so RoundNames must
        /// change with it.
        /// </summary>
        public static int Rounds => TeamSize.Length;

        public static bool IsAbilityId(string id)
        {
            // A bare prefix with nothing after it is not an id, and the ordinal comparison keeps
            // culture settings from affecting the check.
            return id != null && id.StartsWith(AbilityPrefix, StringComparison.Ordinal) && id.Length > AbilityPrefix.Length;
        }

        /// <summary>
        /// A foot soldier, archer or support troop: one slot, one body, not mounted.
        /// </summary>
        public static bool CanFight(UnitDef unit)
        {
            // This is the same eligibility filter Wanderers.Bodies uses, minus the culture and
            // tier limits; change both together.
            return unit != null
                && unit.Slots == 1
                && !unit.Mounted
                && !string.IsNullOrEmpty(unit.TabsUnitId)
                && (unit.Role == TroopRole.Infantry || unit.Role == TroopRole.Ranged || unit.Role == TroopRole.Support)
                && unit.Workload <= 2.0;
        }

        /// <summary>How strongly a local fighter of the given tier is favoured in the draw.</summary>
        public static double LocalTierWeight(int tier)
        {
            // Tiers at or below 1 all share one weight, so a zero or negative tier still gets
            // drawn.
            if (tier <= 1) return 2;
            switch (tier)
            {
                case 2: return 3;
                case 3: return 3;
                case 4: return 1;
                // Tiers above 4 get weight 0 and are never drawn, which matches MaximumLocalTier.
                default: return 0;
            }
        }

        /// <summary>Bradley-Terry: relative sporting strength decides the match.</summary>
        public static double WinChance(double strengthA, double strengthB)
        {
            // Without this check, two non-positive strengths would divide zero by zero; an even
            // match is returned instead.
            if (strengthA <= 0 && strengthB <= 0) return 0.5;
            // A negative strength counts as zero, so a side with strength 0 against a positive one
            // has no chance at all.
            double a = Math.Max(0, strengthA);
            double b = Math.Max(0, strengthB);
            return a / (a + b);
        }

        /// <summary>House odds for a decimal book: 90% of the fair price, clamped and rounded to one place.</summary>
        public static double Odds(double chance)
        {
            // A chance of zero or less would divide by zero, so it goes straight to the longest
            // odds.
            double odds = chance <= 0 ? MaximumOdds : 0.9 / chance;
            // Example: a chance of 0.5 gives 0.9 / 0.5 = 1.8; a chance of 0.1 gives 9.0, which is
            // clamped down to 4.0.
            return Math.Round(Math.Max(MinimumOdds, Math.Min(MaximumOdds, odds)), 1);
        }

        /// <summary>A random name for a local fighter.</summary>
        public static string LocalName(RandomStream rng)
        {
            // Each Range call is assumed to give an index from 0 up to, but not including, the
            // length; with 30 × 15 × 15 choices there are 6750 possible names, and repeats are
            // allowed.
            return Given[rng.Range(0, Given.Length)] + " " + SurnameStart[rng.Range(0, SurnameStart.Length)] + SurnameEnd[rng.Range(0, SurnameEnd.Length)];
        }

        static readonly string[] Given = {
            "Bram", "Tilda", "Osk", "Merry", "Gorm", "Pip", "Ulla", "Rolf", "Wren", "Dag",
            "Hilde", "Tam", "Nessa", "Brock", "Ida", "Fenn", "Odo", "Runa", "Cob", "Signe",
            "Basil", "Greta", "Hux", "Lotte", "Mags", "Ned", "Petra", "Quill", "Sten", "Vala"
        };
        static readonly string[] SurnameStart = {
            "Iron", "Mud", "Oak", "Bram", "Stone", "Thistle", "Copper", "Barrel", "Quick", "Grim",
            "Kettle", "Hay", "Wolf", "Ash", "Turnip"
        };
        static readonly string[] SurnameEnd = {
            "knee", "boot", "fist", "shank", "brow", "helm", "beard", "jaw", "back", "toe",
            "hand", "belly", "nose", "chin", "heel"
        };
    }
}
