/*
 * Declares the internal enums for battle phase, fire and group orders, siege routes and town
 * starting points.
 */
using System;

namespace TabsBannerlord.Plugin
{
    internal enum BattlePhase
    {
        Loading,
        Placing,
        Deploying,
        Fighting,
        Results,
        Failed,
        Closed
    }

    internal enum FireOrder
    {
        AtWill,
        HoldFire,
        Focus
    }

    internal enum GroupOrder
    {
        Native,
        Move,
        Hold,
        Retreat,
        Charge,
        Advance,
        FallBack,
        Follow,
        Face
    }

    [Flags]
    internal enum SiegeRoutes
    {
        /// <summary>
        /// Each route owns one bit, so several combine with |; All sets all six, 1+2+4+8+16+32 =
        /// 63.
        /// </summary>
        None = 0, Ram = 1, LeftTower = 2, RightTower = 4,
        Ladders = 8, Breaches = 16, Gate = 32, All = 63
    }

    internal enum TownStart
    {
        Gate,
        KeepDoor,
        Keep
    }
}
