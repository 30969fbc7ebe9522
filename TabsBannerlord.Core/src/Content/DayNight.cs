/*
 * Maps an absolute minute count to a time of day, a daylight level from 0 to 1 and a phase name,
 * and combines daylight with scouting into a sight multiplier.
 */
using System;

namespace TabsBannerlord.Core.Content
{
    public static class DayNight
    {
        public const int MinutesPerDay = 1440;
        public const int DawnStart = 300;
        public const int DawnEnd = 420;
        public const int DuskStart = 1080;
        public const int DuskEnd = 1200;
        public const double NightSightPenalty = .5;
        public const double PenaltyReductionPerScouting = .0015;
        public const double MinimumNightSightPenalty = .1;
        /// <summary>
        /// Negatives wrap too: minute -60 gives 1380.
        /// </summary>
        public static int TimeOfDay(long minute) { long r = minute % MinutesPerDay; return (int)(r < 0 ? r + MinutesPerDay : r); }
        public static double Daylight(long minute)
        {
            int value = TimeOfDay(minute);
            if (value >= DawnEnd && value < DuskStart) return 1;
            if (value >= DuskEnd || value < DawnStart) return 0;
            // Dawn and dusk each last 120 minutes along t²(3 − 2t): minute 360 gives t = 0.5 and
            // daylight 0.5.
            double t = value < DawnEnd ? (value - DawnStart) / 120.0 : 1 - (value - DuskStart) / 120.0;
            return t * t * (3 - 2 * t);
        }
        public static string Phase(long minute)
        {
            int value = TimeOfDay(minute);
            if (value >= DawnEnd && value < DuskStart) return "Day";
            if (value >= DuskStart && value < DuskEnd) return "Dusk";
            if (value >= DawnStart && value < DawnEnd) return "Dawn";
            return "Night";
        }
        /// <summary>
        /// Each scouting point removes 0.0015 from the 0.5 penalty, down to 0.1: scouting 200 gives
        /// 0.2, and from about 267 on it stays 0.1; negative scouting counts as zero.
        /// </summary>
        public static double NightPenalty(int scouting) { return Math.Max(MinimumNightSightPenalty, NightSightPenalty - Math.Max(0, scouting) * PenaltyReductionPerScouting); }
        /// <summary>
        /// At full night with scouting 0 sight is 0.5; in full day it is 1.
        /// </summary>
        public static double SightFactor(long minute, int scouting) { return 1 - NightPenalty(scouting) * (1 - Daylight(minute)); }
    }
}
