using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>One signed line of the forecast.</summary>
    public sealed class StatLine
    {
        public string Label = "";
        public double Value;
    }

    /// <summary>The "Change" / "Next Number" block of a statistic, in one place so every row draws
    /// the same arithmetic: signed lines add up to the change, and <see cref="Bound"/> keeps the
    /// next value between a floor and a ceiling the caller supplies.</summary>
    public sealed class StatForecast
    {
        public readonly List<StatLine> Lines = new List<StatLine>();
        public double Current;
        public double Change;
        public double Next => Current + Change;

        internal void Add(string label, double value)
        {
            // Zero and NaN values leave no line, so the lines always sum to Change.
            if (double.IsNaN(value) || Math.Abs(value) < 1e-9) return;
            Lines.Add(new StatLine { Label = label, Value = value });
            Change += value;
        }

        /// <summary>Clamp the result into [<paramref name="low"/>, <paramref name="high"/>]. A bound line appears
        /// only when it actually moves Change.</summary>
        internal void Bound(double low, double high)
        {
            // The added line is the amount needed to land exactly on the bound. Example: Current
            // 5, Change -8, low 0 gives Min(0, -5) + 8 = 3, so Next becomes 0. If Current is
            // already below low, Change becomes 0 and the value is not raised.
            if (Change < 0 && Current + Change < low) Add("Lower limit", Math.Min(0, low - Current) - Change);
            else if (Change > 0 && Current + Change > high) Add("Upper limit", Math.Max(0, high - Current) - Change);
        }
    }

    public sealed class FoodSource
    {
        public double Amount;
        public string Label = "";
        public string GoodId = "";
    }
}
