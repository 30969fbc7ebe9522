using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    // The settlement's plan. The wall runs on the perimeter of a regular polygon of WallSides
    // sides, with its corners half a side off the Z axis so that a side faces each axis.
    public static class TownLayout
    {
        public const int WallSides = 28;
        public const float TownRadius = 70f;
        public const float CastleRadius = 44f;
        public const float WallThickness = 3f;
        public const float StoneWallHeight = 9.5f;
        public const float TimberWallHeight = 8f;

        // The archway spans 6.4 m.
        public const float GateHalfWidth = 3.2f;
        public const float GateHeight = 6.5f;

        public const float MainStreetHalf = 4f;
        public const float CrossStreetHalf = 3.5f;
        public const float SquareRadius = 16f;
        public const int GateEdge = 13;

        // Where bodies that are not in the settlement are kept, far outside it.
        public static readonly Vector3 Pen = new Vector3(0f, 0f, 900f);

        public static float Radius(bool castle)
        {
            return castle ? CastleRadius : TownRadius;
        }

        // The angle one side of the wall spans.
        public static float Step
        {
            get { return 2f * Mathf.PI / WallSides; }
        }

        // Distance from the centre to the middle of a side.
        public static float Apothem(bool castle)
        {
            return Radius(castle) * Mathf.Cos(Step * 0.5f);
        }

        // Corner i of the wall, moved inwards so that both sides meeting there move by inset.
        public static Vector3 Corner(bool castle, int i, float inset = 0f)
        {
            // Corner i sits half a step round from the +Z axis, so with 28 sides a side's middle,
            // not a corner, faces each axis. Dividing by cos(Step/2) turns a perpendicular inset
            // into a distance along the corner's radius.
            float angle = (i + 0.5f) * Step;
            float distance = Radius(castle) - inset / Mathf.Cos(Step * 0.5f);
            return new Vector3(Mathf.Sin(angle) * distance, 0f, Mathf.Cos(angle) * distance);
        }

        // Seven metres inside the southern wall.
        public static Vector3 Arrival(bool castle)
        {
            // The south wall's middle is at -Apothem on Z; adding the wall's thickness and 7 m
            // lands inside its inner face. For a town that is about -69.6 + 3 + 7 = -59.6.
            return new Vector3(0f, 0f, -Apothem(castle) + WallThickness + 7f);
        }

        public static float LeaveDistance(bool castle)
        {
            return Radius(castle) + 6f;
        }

        // Whether a point lies inside the wall's inner face, kept margin away from it.
        public static bool Inside(bool castle, float x, float z, float margin)
        {
            // This gives the angle off the middle of the nearest side, in the range -Step/2 to
            // Step/2. Because corners are offset half a step, adding Step/2 before wrapping lines
            // the sectors up with the sides.
            float offCentre = Mathf.Repeat(Mathf.Atan2(x, z) + Step * 0.5f, Step) - Step * 0.5f;
            // Along that angle the inner face of a flat side is this far out. A larger margin or a
            // thicker wall shrinks it, and it may go negative for a small settlement.
            float limit = (Apothem(castle) - WallThickness - margin) / Mathf.Cos(offCentre);
            return x * x + z * z <= limit * limit;
        }
    }
}
