/*
 * Declares plain, mutable data holders for horse coats and breeds, with no logic; any field left
 * unset keeps the default declared here.
 */
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Content
{
    /// <summary>A named horse coat and its colour.</summary>
    public sealed class HorseCoatDef
    {
        public string Name = "";
        /// <summary>
        /// Defaults to white, written as a hex colour string.
        /// </summary>
        public string Color = "#FFFFFF";
    }

    /// <summary>A horse breed: its stats, price, coats and grazing.</summary>
    public sealed class HorseBreedDef
    {
        public string Id = "";
        public string Name = "";
        public string Description = "";
        /// <summary>
        /// An empty array rather than null, so iterating an unset breed's cultures does nothing.
        /// </summary>
        public string[] Cultures = new string[0];
        public HorseKind Kind;
        public double Speed;
        public double Manoeuvre;
        public double Charge;
        public double HitPoints;
        public double Stamina;
        public int Temperament;
        public int Difficulty;
        public double PackCapacity;
        public double Spread = 0.07;
        public double Size = 1.0;
        public double Feed = 0.08;
        public long BasePrice;
        /// <summary>
        /// Each new breed gets its own three-element array, so changing one breed's coats leaves
        /// the others untouched.
        /// </summary>
        public int[] Coats =
        {
            0,
            1,
            2,
        };

        public double DesertGrazing = 1.0;
        public double SnowGrazing = 1.0;
        public bool Heavy;
    }
}
