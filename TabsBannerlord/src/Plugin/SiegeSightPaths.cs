using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // The siege's sight and path queries, answered by its navigation. A point is high when the
    // walkable surface under it stands more than 1.5 m above the ground (the wall walk, towers,
    // ladders), as SiegeNavigation.TryWaypoint counts it.
    internal sealed class SiegeSightPaths : ISightPaths
    {
        private readonly SiegeNavigation _navigation;
        private readonly float _groundY;

        public SiegeSightPaths(SiegeNavigation navigation, float groundY)
        {
            _navigation = navigation;
            _groundY = groundY;
        }

        public bool High(Vector3 world) => _navigation.SurfaceHeight(world) - _groundY > 1.5f;

        public bool Waypoint(Vector3 from, Vector3 to, bool large, out Vector3 way) =>
            _navigation.TryWaypoint(from, to, large, out way);
    }
}
