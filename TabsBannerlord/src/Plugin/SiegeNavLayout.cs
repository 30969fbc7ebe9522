/*
 * Holds per-side tower and breach flags; a negative side means left, and zero or positive means
 * right.
 */
namespace TabsBannerlord.Plugin
{
    internal sealed class SiegeNavLayout
    {
        public bool LeftTower, RightTower;
        public bool LeftBreach = true, RightBreach = true;
        public SiegePresentation.SiegeStyle Style;
        /// <summary>
        /// A side reports a tower only when it has no breach, and breaches default to true.
        /// </summary>
        public bool HasTower(int side) => side >= 0 ? RightTower && !RightBreach : LeftTower && !LeftBreach;
        public bool HasBreach(int side) => side >= 0 ? RightBreach : LeftBreach;
    }
}
