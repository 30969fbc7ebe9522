using TabsBannerlord.Core.Common;

namespace TabsBannerlord.Core.State
{
    /// <summary>
    /// One unit's line in a party's roster. Healthy and wounded troops are counted
    /// separately. Xp is unspent experience points.
    /// </summary>
    public sealed class TroopStack
    {
        public string UnitId = "";
        public int Healthy;
        public int Wounded;
        /// <summary>
        /// Spent as units upgrade.
        /// </summary>
        public int Xp;
        /// <summary>Chance (0..1) the unit joins the player's lot when a prisoner.</summary>
        public double PrisonerRecruitment;

        /// <summary>
        /// Counts wounded troops too, so it can be larger than the number able to fight.
        /// </summary>
        public int Total { get { return Healthy + Wounded; } }
    }
}
