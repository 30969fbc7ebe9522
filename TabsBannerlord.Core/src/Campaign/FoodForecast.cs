/*
 * Holds one day's food figures for a place and derives from them whether it starves and how many
 * days its stock lasts; Add records only meaningful labelled lines.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // The daily food pipeline.
    public sealed class FoodForecast
    {
        public double Stock, Capacity, Supply, Consumption, SupplyStored, CivilianConsumption, Change;
        public bool Besieged;
        public readonly List<StatLine> Lines = new List<StatLine>();
        public readonly List<FoodSource> Sources = new List<FoodSource>();

        /// <summary>
        /// With stock 5, supply 2 and consumption 7 the remainder is 0, which counts as starving
        /// under siege (at most 1e-06) but not otherwise (needs -1e-09 or less).
        /// </summary>
        public bool Starving { get { return Consumption > 0 && Stock + Supply - Consumption <= (Besieged ? 1e-06 : -1e-09); } }
        /// <summary>
        /// Stock 30 with Change -6 gives 5 days; a change that is not negative gives infinity.
        /// </summary>
        public double DaysLeft { get { return Change >= -1e-09 ? double.PositiveInfinity : Stock / -Change; } }

        internal void Add(string label, double value)
        {
            if (double.IsNaN(value) || Math.Abs(value) < 1e-09) return; // no padding
            Lines.Add(new StatLine { Label = label, Value = value });
        }
    }
}
