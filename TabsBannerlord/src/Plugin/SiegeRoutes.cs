using System;

namespace TabsBannerlord.Plugin
{
    // Routes the attack may use, as bit flags.
    [Flags]
    internal enum SiegeRoutes
    {
        None = 0,
        Ram = 1 << 0,
        LeftTower = 1 << 1,
        RightTower = 1 << 2,
        Ladders = 1 << 3,
        Breaches = 1 << 4,
        Gate = 1 << 5,
        /// <summary>
        /// All must list every route flag. A flag added above but left out here is not part of All.
        /// </summary>
        All = Ram | LeftTower | RightTower | Ladders | Breaches | Gate
    }
}
