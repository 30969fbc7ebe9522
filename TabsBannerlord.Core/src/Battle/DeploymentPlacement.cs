/*
 * Immutable record of one combatant's deployment spot: its id, centre, facing in degrees and the
 * footprint radius that the overlap and area checks read.
 */
using TabsBannerlord.Core.Common;

namespace TabsBannerlord.Core.Battle
{
    public readonly struct DeploymentPlacement
    {
        public readonly int CombatantId;
        public readonly Vec2 Position;
        public readonly double YawDegrees;
        public readonly double Radius;

        public DeploymentPlacement(int combatantId, Vec2 position, double yawDegrees, double radius)
        {
            CombatantId = combatantId;
            Position = position;
            YawDegrees = yawDegrees;
            Radius = radius;
        }
    }
}
