using System.Collections.Generic;

namespace TabsBannerlord.Core.Content
{
    /// <summary>The state of one piece on the anvil: its heat, where each strike landed and the quench.</summary>
    public sealed class ForgingWork
    {
        /// <summary>
        /// Plain mutable fields with no range checks here; whatever runs the session decides what
        /// values they may hold.
        /// </summary>
        public double Heat;
        public List<double> StrikeOffsets = new List<double>();
        /// <summary>
        /// Starts at 1 rather than 0, so a piece that was never quenched does not begin with a zero
        /// offset.
        /// </summary>
        public double QuenchOffset = 1;
    }

    /// <summary>The numbers one forging session runs on.</summary>
    public sealed class ForgingSetup
    {
        public int Margin;
        public int Strikes;
        public double Window;
        public double Perfect;
        public double Speed;
        public double HeatLow;
        public double HeatHigh;
        public double Cooling;
        public double HeatSeconds;
        public double QuenchCentre;
        public double QuenchWindow;
        public double QuenchSpeed;
        public double Bonus;
        public WeaponQuality Ceiling;
        public double AutoScore;
        public WeaponQuality AutoQuality;
    }
}
