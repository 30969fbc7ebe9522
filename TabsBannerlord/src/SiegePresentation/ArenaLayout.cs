/*
 * Computes the geometry of an elliptical arena from fixed dimensions. Each seating row is placed
 * by its offset d outside the floor ellipse and by its height, and At and Out turn an angle and
 * offset into a point and an outward normal. Angles run from the +Z axis toward +X, so the two
 * gates sit on the ±Z axis and the two boxes sit on the ±X axis. The clearance tests build on At
 * and Out, and SeatClear combines them to reject seats that would reach into a gate passage or a
 * box side wall.
 */
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    // Elliptical arena: floor, podium, seating rows, facade, gates and boxes.
    public static class ArenaLayout
    {
        public const float FloorRx = 30f;
        public const float FloorRz = 40f;
        public const float PodiumHeight = 4.2f;
        public const float PodiumDepth = 2.2f;
        public const float BarrierHeight = 6.5f;
        public const float BarrierDepth = 1.1f;
        /// <summary>
        /// Rows 0 to 7 make up the lower tier and rows 8 to 15 the upper tier, which RowD and
        /// RowTop push back and up.
        /// </summary>
        public const int Rows = 16;
        public const int LowerRows = 8;
        /// <summary>
        /// SideAngle splits the full turn into this many equal steps of about 3.75 degrees each.
        /// </summary>
        public const int Sides = 96;
        public const float RowDepth = 0.85f;
        public const float RowRise = 0.55f;
        public const float Walkway = 1.4f;
        public const float UpperStep = 0.9f;
        public const float FacadeThickness = 1.6f;
        public const float FacadeHeight = 19f;
        public const float AtticHeight = 2.6f;
        public const float GateHalfAngle = 0.2f;
        public const float BoxHalfAngle = 0.19634955f;
        public const float StartZ = 16f;
        public const float SeatClearance = 0.6f;
        public const float ArchClearance = 1f;

        // Distance of a seating row from the floor edge; upper rows sit behind the walkway.
        public static float RowD(int row)
        {
            // Row 0 sits 2.2 m out and row 7 sits at 8.15 m, but row 8 jumps to 10.4 m because the
            // 1.4 m walkway is added once the upper tier starts.
            return PodiumDepth + row * RowDepth + (row >= LowerRows ? Walkway : 0f);
        }

        public static float RowTop(int row)
        {
            // Height of a row's top: row 0 is at 4.75 m and row 8 at 10.05 m, which includes the
            // 0.9 m step up to the upper tier.
            return PodiumHeight + RowRise * (row + 1) + (row >= LowerRows ? UpperStep : 0f);
        }

        /// <summary>
        /// Back edge of the last row, 17.2 m out with the current constants, which puts the
        /// facade's outer face at 18.8 m.
        /// </summary>
        public static float CaveaOuter { get { return RowD(Rows - 1) + RowDepth; } }
        public static float FacadeOuter { get { return CaveaOuter + FacadeThickness; } }

        public static float SideAngle(int i)
        {
            return i * Mathf.PI * 2f / Sides;
        }

        // Point at angle a, a distance d outside the floor ellipse.
        public static Vector3 At(float a, float d, float y = 0f)
        {
            // The offset is added to both radii, so a = 0 gives (0, y, 40 + d) and a = π/2 gives
            // (30 + d, y, 0).
            return new Vector3(Mathf.Sin(a) * (FloorRx + d), y, Mathf.Cos(a) * (FloorRz + d));
        }

        // Outward normal of the ellipse at angle a, offset d.
        public static Vector3 Out(float a, float d)
        {
            // This is the gradient of x²/(Rx+d)² + z²/(Rz+d)² at the point At returns, so it is
            // perpendicular to that offset ellipse even where it is not radial.
            return new Vector3(Mathf.Sin(a) / (FloorRx + d), 0f, Mathf.Cos(a) / (FloorRz + d)).normalized;
        }

        public static bool InGate(float a)
        {
            float deg = a * Mathf.Rad2Deg;
            // DeltaAngle wraps, so 359 degrees still counts as inside the gate at 0; the half
            // width of 0.2 rad is about 11.5 degrees on each side of +Z and -Z.
            return Mathf.Abs(Mathf.DeltaAngle(deg, 0f)) < GateHalfAngle * Mathf.Rad2Deg
                || Mathf.Abs(Mathf.DeltaAngle(deg, 180f)) < GateHalfAngle * Mathf.Rad2Deg;
        }

        public static bool InBox(float a)
        {
            float deg = a * Mathf.Rad2Deg;
            // Uses the same wrap-around test as InGate, centred on +X and -X.
            return Mathf.Abs(Mathf.DeltaAngle(deg, 90f)) < BoxHalfAngle * Mathf.Rad2Deg
                || Mathf.Abs(Mathf.DeltaAngle(deg, 270f)) < BoxHalfAngle * Mathf.Rad2Deg;
        }

        public static float GateInnerZ { get { return 39.4f; } }
        /// <summary>
        /// With the current constants this is 59.6 m along the gate axis: the 40 m floor radius
        /// plus 18.8 m to the facade's outer face plus 0.8 m.
        /// </summary>
        public static float GateOuterZ { get { return FloorRz + FacadeOuter + 0.8f; } }
        public static float GateInnerHalf { get { return 29.6f * Mathf.Sin(GateHalfAngle) + 0.25f; } }
        /// <summary>
        /// With the current constants the passage half-width grows from about 6.13 m at the inner
        /// end to about 10.15 m at the outer end.
        /// </summary>
        public static float GateOuterHalf { get { return (FloorRx + FacadeOuter + 0.8f) * Mathf.Sin(GateHalfAngle) + 0.3f; } }

        // Lateral clearance from the tapered walls of either gate passage.
        public static float GateClearance(Vector3 p)
        {
            float best = float.MaxValue;
            for (int gate = 0; gate < 2; gate++)
            {
                // Gate 0 gives the axis +Z and gate 1 gives -Z (up to rounding of sin π), so
                // lateral is the x coordinate for both gates.
                Vector3 axis = Out(gate * Mathf.PI, 0f);
                Vector3 across = Vector3.Cross(Vector3.up, axis);
                float lateral = Vector3.Dot(p, across);
                float along = Vector3.Dot(p, axis);
                // Points more than 1 m past either end of the passage are ignored, and if neither
                // gate applies the result stays float.MaxValue.
                if (along < GateInnerZ - 1f || along > GateOuterZ + 1f) continue;
                float t = Mathf.Clamp01((along - GateInnerZ) / (GateOuterZ - GateInnerZ));
                // The value is negative inside the tapered passage and positive outside it: p =
                // (8, 0, 39.4) has t = 0 and a clearance of 8 − 6.13 ≈ 1.87.
                best = Mathf.Min(best, Mathf.Abs(lateral) - Mathf.Lerp(GateInnerHalf, GateOuterHalf, t));
            }
            return best;
        }

        // Distance to the side walls of the two boxes, only within the lower tier.
        public static float BoxWallClearance(float a, float d)
        {
            // Beyond RowD(LowerRows) − 0.3 = 10.1 m, which is past the lower tier, no box wall
            // applies.
            if (d > RowD(LowerRows) - 0.3f) return float.MaxValue;
            float best = float.MaxValue;
            foreach (float centre in new float[] { Mathf.PI * 0.5f, Mathf.PI * 1.5f })
                foreach (float edge in new float[] { centre - BoxHalfAngle, centre + BoxHalfAngle })
                    best = Mathf.Min(best, Vector3.Distance(At(a, d), At(edge, d)));
            return best;
        }

        public static bool SeatClear(float a, float d)
        {
            // Both tests are taken 0.42 m further out than d, and each must leave at least 0.6 m;
            // a point outside both zones gets float.MaxValue and passes.
            return GateClearance(At(a, d + 0.42f)) >= SeatClearance && BoxWallClearance(a, d + 0.42f) >= SeatClearance;
        }

        public static bool OnFloor(float x, float z, float margin = 0f)
        {
            float rx = FloorRx - margin, rz = FloorRz - margin;
            // The margin shrinks both radii, so a margin of 30 m or more leaves no floor and
            // returns false; points exactly on the shrunken edge count as inside.
            return rx > 0f && rz > 0f && x * x / (rx * rx) + z * z / (rz * rz) <= 1f;
        }
    }
}
