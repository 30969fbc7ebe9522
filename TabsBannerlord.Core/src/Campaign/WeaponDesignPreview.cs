using System.Collections.Generic;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // The price preview for the weapon editor: cost, skill and difficulty before you commit.
    public sealed class WeaponDesignPreview
    {
        public string Reason = "";
        public WeaponStats Stats;
        public int Difficulty, Tier;
        public double TierScore, Stamina;
        public long Value;
        /// <summary>
        /// Sorted so costs list in a stable material order.
        /// </summary>
        public SortedDictionary<SmithingMaterial, int> Cost = new SortedDictionary<SmithingMaterial, int>();
        public string DefaultName = "";

        public ForgingSetup Forging;

        /// <summary>
        /// An empty reason means the design can be made; any text is why it cannot.
        /// </summary>
        public bool Ok { get { return string.IsNullOrEmpty(Reason); } }
    }
}
