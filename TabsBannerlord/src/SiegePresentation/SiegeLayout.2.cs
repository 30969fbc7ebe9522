/*
 * Lays out a siege battlefield on the XZ plane, with Y as height, from fixed constants and static
 * arrays, and derives wall runs, battlements, obstacles, stairs, buildings and climb paths from
 * them. The battlement functions chain together: CrenelCentres takes the spans from CurtainSpans,
 * splits each with ParapetPieces, places merlons with MerlonCentres, then filters the gaps against
 * LadderXs and FlankTowers. ArcherWaitingXs takes that crenel list in turn. Nothing is cached, so
 * each call recomputes from its arguments and the static values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    // Shared siege battlefield geometry: fortress footprint, walls, battlements,
    // siege engines and approach paths.
    // Bump Version whenever a number changes.
    public static class SiegeLayout
    {
        public const int Version = 2;

        // --- Fortress footprint (XZ) -------------------------------------------------
        public const float MinX = -82f;
        public const float MaxX = 82f;
        public const float MinZ = -96f;
        public const float MaxZ = 88f;

        // North curtain front and back faces.
        public const float WallFront = -2.5f;
        public const float WallBack = 2.5f;

        // --- Battlement layout ----------------------------------------------------------
        public const float WalkY = 8f;
        public const float ParapetBack = -1.8f;
        public const float ParapetSill = 9f;
        public const float MerlonTop = 10.3f;
        public const float WalkNavFront = -1f;
        public const float WalkNavBack = 1.9f;

        // --- Curtain spans, gate and towers ---------------------------------------------
        public const float CurtainInnerEnd = 14f;
        public const float CurtainOuterEnd = 72f;

        public const float GateHalfWidth = 5f;
        public const float GateHeight = 10f;
        public const float GateLeafZ = -3f;
        public const float GateLeafHalfDepth = 0.35f;

        public const float GatehouseHalfWidth = 14f;
        public const float GatehouseBack = 3f;
        public const float GatehouseTop = 13.5f;

        public const float TowerRadius = 4.5f;
        public const float TowerZ = -5.5f;
        public const float CornerX = 76f;
        public const float CornerZ = -3f;
        public const float CornerRadius = 5f;

        // --- Breaches, ladders and stairs ------------------------------------------------
        public const float BreachCenter = 42f;
        public const float BreachHalfWidth = 8f;
        /// <summary>
        /// 3.2 in front of the front face, so the foot sits at z -5.7.
        /// </summary>
        public const float LadderFootZ = WallFront - 3.2f;
        public const float LadderTopY = WalkY + 1f;
        public const float LadderHalfWidth = 0.45f;
        public const float EmbrasureHalfWidth = 0.7f;
        public const float StairHalfWidth = 1.9f;
        /// <summary>
        /// The stair foot lies 18 behind the back face, at z 20.5, and StairHeight slopes over that
        /// run.
        /// </summary>
        public const float StairFootZ = WallBack + 18f;

        // --- Flanking and rear walls -------------------------------------------------------
        public const float SideWallX = 76f;
        public const float SideWallHalf = 2f;
        public const float SideWallEndZ = 80f;
        public const float RearWallZ = 80f;
        public const float RearWallHalf = 2f;
        public const float RearGateHalfWidth = 10f;

        // --- Siege towers ----------------------------------------------------------------
        public const float TowerHalfWidth = 3.5f;
        public const float TowerDepth = 7f;
        // Platform level with the walkway, top above the merlons.
        public const float TowerPlatformY = WalkY;
        public const float TowerTopY = TowerPlatformY + 4.2f;
        public const float TowerDockFront = WallFront - 0.25f;
        /// <summary>
        /// Same pattern as EngineLineZ: a base distance pushed 24 further out, giving z -66.
        /// </summary>
        public const float TowerStartRear = -42f - 24f;
        public const float BridgeLength = 2.6f;
        public const float EngineLineZ = -35f - 24f;

        // --- Ram -------------------------------------------------------------------------
        public const float RamHalfWidth = 2.2f;
        public const float RamHalfLength = 4.5f;
        public const float RamHeadReach = RamHalfLength + 1.2f;
        public static float RamDockZ => -9.2f;
        /// <summary>
        /// The ram's centre starts one half-length behind -60.2, at z -64.7.
        /// </summary>
        public const float RamStartZ = -60.2f - RamHalfLength;

        public const float MerlonWidth = 1f;
        public const float MerlonPitch = 2f;
        public const float BridgeGapHalf = 2.75f;
        public const float ArcherPostZ = WallFront + 1.2f;

        /// <summary>
        /// Each gate tower's centre sits one radius outside the gate edge, at x -9.5 and 9.5.
        /// </summary>
        public static readonly float[] GateTowerXs = { -GateHalfWidth - TowerRadius, GateHalfWidth + TowerRadius };
        /// <summary>
        /// Drum towers flank both edges of each breach, one radius outside it, at x -54.5, -29.5,
        /// 29.5 and 54.5.
        /// </summary>
        public static readonly float[] DrumXs = { -BreachCenter - BreachHalfWidth - TowerRadius, -BreachCenter + BreachHalfWidth + TowerRadius, BreachCenter - BreachHalfWidth - TowerRadius, BreachCenter + BreachHalfWidth + TowerRadius };
        /// <summary>
        /// Gives x -68, -21, 21 and 68. MerlonCentres skips merlons at these positions and
        /// CrenelCentres drops crenels near them.
        /// </summary>
        public static readonly float[] LadderXs = { -CurtainOuterEnd + 4f, -21f, 21f, CurtainOuterEnd - 4f };
        public static readonly float[] StairXs = { -65f, -17f, 17f, 65f };
        public const float SillSolidTop = WalkY + 0.55f;
        public const float ArcherRearZ = -WallFront - 0.9f;
        public static readonly Vector3 RamParkPosition = new Vector3(-9.6f, 0f, -15.5f);

        /// <summary>
        /// Straight-line length from the foot to the top: sqrt(9² + 3.2²) = sqrt(91.24), about
        /// 9.55.
        /// </summary>
        public static float LadderLength => Mathf.Sqrt((LadderTopY * LadderTopY) + (WallFront - LadderFootZ) * (WallFront - LadderFootZ));
        /// <summary>
        /// Tilt from vertical in radians, since Mathf.Atan2 returns radians: atan2(3.2, 9) is about
        /// 0.342, or roughly 19.6 degrees.
        /// </summary>
        public static float LadderLean => Mathf.Atan2(WallFront - LadderFootZ, LadderTopY);
        public static readonly Vector3[] ArtilleryPositions = {
            new Vector3(-74f, 0f, -76f),
            new Vector3(-74f, 0f, -90f),
            new Vector3(74f, 0f, -76f),
            new Vector3(74f, 0f, -90f),
        };
        public static readonly Vector3[] RamCrewSlots = {
            new Vector3(-1.2f, 0f, -1.6f),
            new Vector3(1.2f, 0f, -1.6f),
            new Vector3(-1.2f, 0f, -3.8f),
            new Vector3(1.2f, 0f, -3.8f),
            new Vector3(-1.2f, 0f, 0.6f),
            new Vector3(1.2f, 0f, 0.6f),
        };
        public static readonly Vector3[] TowerCrewSlots = {
            new Vector3(-2.3f, 0f, -2.2f),
            new Vector3(2.3f, 0f, -2.2f),
            new Vector3(-2.3f, 0f, -0.4f),
            new Vector3(2.3f, 0f, -0.4f),
            new Vector3(-1.1f, 0f, -4.4f),
            new Vector3(1.1f, 0f, -4.4f),
        };
        /// <summary>
        /// Zero counts as the right side, the same split TowerLaneX uses.
        /// </summary>
        public static bool IsLeft(float x) => x < 0f;

        /// <summary>
        /// Returns the standing north-curtain runs as x intervals, with x as the start and y as the
        /// end, on each side of the gate. Without a breach, a side is one run from ±14 to ±72. With
        /// a breach, the 16-wide gap around ±42 is cut out. A breached right side gives (14, 34)
        /// and (50, 72).
        /// </summary>
        public static List<Vector2> CurtainSpans(bool leftBreach, bool rightBreach)
        {
            var spans = new List<Vector2>();
            foreach (float hand in new[] { -1f, 1f })
            {
                bool breached = hand < 0f ? leftBreach : rightBreach;
                float inner = hand * CurtainInnerEnd, outer = hand * CurtainOuterEnd;
                // Mirroring with hand flips the order on the left, so min and max restore start <
                // end.
                float lo = Mathf.Min(inner, outer), hi = Mathf.Max(inner, outer);
                if (!breached) { spans.Add(new Vector2(lo, hi)); continue; }
                float breachLo = hand * BreachCenter - BreachHalfWidth;
                float breachHi = hand * BreachCenter + BreachHalfWidth;
                spans.Add(new Vector2(lo, breachLo));
                spans.Add(new Vector2(breachHi, hi));
            }
            // The result is ordered by start x from left to right, whichever sides are breached.
            spans.Sort((p, q) => p.x.CompareTo(q.x));
            return spans;
        }

        // Archer waiting spots one step beside each crenel, skipping those next to a stair.
        public static List<float> ArcherWaitingXs(List<float> crenels)
        {
            var waiting = new List<float>();
            foreach (float crenel in crenels)
            {
                // The spot sits one unit to the right of the crenel centre. It is dropped if it
                // lies within 2.5 of any stair, so archers do not wait on a stair head.
                float x = crenel + 1f;
                bool nearStair = false;
                foreach (float stair in StairXs)
                {
                    if (Math.Abs(x - stair) < 2.5f) nearStair = true;
                }
                if (!nearStair) waiting.Add(x);
            }
            return waiting;
        }

        // Splits a parapet run around the bridge gap of each docked siege tower.
        public static List<Vector2> ParapetPieces(float x0, float x1, bool leftTower, bool rightTower)
        {
            // The gap is cut out of every piece it overlaps. A piece with no overlap passes
            // through unchanged, and an empty result is possible if the gap covers the whole run.
            var pieces = new List<Vector2> { new Vector2(x0, x1) };
            foreach (int hand in new[] { -1, 1 })
            {
                bool tower = hand < 0 ? leftTower : rightTower;
                if (!tower) continue;
                float gapLo = hand * BreachCenter - BridgeGapHalf;
                float gapHi = hand * BreachCenter + BridgeGapHalf;
                var cut = new List<Vector2>();
                foreach (var piece in pieces)
                {
                    // Example: piece (14, 72) with a right tower gives the gap (39.25, 44.75) and
                    // the pieces (14, 39.25) and (44.75, 72). Inside a breached span (14, 34), the
                    // gap never touches the piece, so the piece stays whole.
                    if (gapHi <= piece.x || gapLo >= piece.y) { cut.Add(piece); continue; }
                    if (gapLo > piece.x) cut.Add(new Vector2(piece.x, gapLo));
                    if (gapHi < piece.y) cut.Add(new Vector2(gapHi, piece.y));
                }
                pieces = cut;
            }
            return pieces;
        }

        // Merlon centres along a parapet piece, jumping past the embrasure at each ladder.
        public static List<float> MerlonCentres(float x0, float x1)
        {
            var centres = new List<float>();
            // The first merlon is placed 0.75 in from the piece start, which leaves a 0.25 sliver
            // that CrenelCentres later rejects as too narrow.
            float x = x0 + 0.75f;
            // The loop places merlons while each one's right edge fits inside the piece end, with
            // 0.01 of slack for float rounding.
            while (x + MerlonWidth / 2f <= x1 + 0.01f)
            {
                bool skipped = false;
                foreach (float ladder in LadderXs)
                {
                    if (Math.Abs(x - ladder) < 1.2f)
                    {
                        // The jump lands 1.22 past the ladder, beyond the 1.2 test, so the same
                        // ladder cannot trigger again. The loop re-checks the new x without adding
                        // it yet. Example: at 20.75 near ladder 21, x jumps to 22.22.
                        x = ladder + EmbrasureHalfWidth + MerlonWidth / 2f + 0.02f;
                        skipped = true;
                        break;
                    }
                }
                if (skipped) continue;
                centres.Add(x);
                x += MerlonPitch;
            }
            return centres;
        }

        // Centres of the gaps between merlons wide enough for an archer, away from
        // ladders and from towers that project in front of the wall.
        public static List<float> CrenelCentres(bool leftBreach, bool rightBreach, bool leftTower, bool rightTower)
        {
            var crenels = new List<float>();
            foreach (var span in CurtainSpans(leftBreach, rightBreach))
            {
                foreach (var piece in ParapetPieces(span.x, span.y, leftTower, rightTower))
                {
                    float gapStart = piece.x;
                    List<float> merlons = MerlonCentres(piece.x, piece.y);
                    // A sentinel merlon just past the piece end makes the last gap end exactly at
                    // the piece end, so it is measured like the others.
                    merlons.Add(piece.y + MerlonWidth / 2f);
                    foreach (float merlon in merlons)
                    {
                        float lo = gapStart;
                        float hi = merlon - MerlonWidth / 2f;
                        float centre = (lo + hi) * 0.5f;
                        gapStart = merlon + MerlonWidth / 2f;
                        float width = hi - lo;
                        // Only gaps from 0.8 to 2.2 wide count as crenels. The regular pitch gives
                        // width 1. The end slivers and the 0.47 gap beside a ladder jump fail this
                        // test, so both are skipped.
                        if (width < 0.8f || width > 2.2f) continue;
                        bool nearLadder = false;
                        foreach (float ladder in LadderXs)
                        {
                            if (Math.Abs(centre - ladder) < 1.7f) nearLadder = true;
                        }
                        bool inTower = false;
                        foreach (var tower in FlankTowers())
                        {
                            // A crenel is dropped when it falls within radius + 0.7 of a tower
                            // that reaches in front of the wall face and back past -1.9. With the
                            // current constants, every flank tower passes the depth test, so for
                            // example the gate tower at x 9.5 blocks crenels between x 4.3 and
                            // 14.7.
                            if (tower.z - tower.y < WallFront && tower.z + tower.y > -1.9f && Math.Abs(centre - tower.x) < tower.y + EmbrasureHalfWidth) inTower = true;
                        }
                        if (!nearLadder && !inTower) crenels.Add(centre);
                    }
                }
            }
            return crenels;
        }

        /// <summary>
        /// FlankTowers packs each tower as (x, radius, z), so the footprint is a square of side 2r
        /// around the centre.
        /// </summary>
        public static SiegeRect TowerFootprint(Vector3 tower) =>
            new SiegeRect(tower.x - tower.y, tower.x + tower.y, tower.z - tower.y, tower.z + tower.y);

        // Wall, tower, gatehouse, gate and flank/rear wall footprints that block movement.
        public static IEnumerable<SiegeRect> FortressObstacles(bool gateOpen, bool leftBreach, bool rightBreach)
        {
            // This is a lazy iterator, so the rectangles are rebuilt on every enumeration and
            // reflect the arguments given at that time.
            foreach (var span in CurtainSpans(leftBreach, rightBreach))
                yield return new SiegeRect(span.x, span.y, WallFront, WallBack);
            foreach (var tower in FlankTowers())
                yield return TowerFootprint(tower);
            yield return new SiegeRect(-GatehouseHalfWidth, -GateHalfWidth, WallFront, GatehouseBack);
            yield return new SiegeRect(GateHalfWidth, GatehouseHalfWidth, WallFront, GatehouseBack);
            // The gate leaf blocks movement only while the gate is closed. The gateway between the
            // two gatehouse blocks is otherwise left open.
            if (!gateOpen) yield return GateLeaf;
            yield return new SiegeRect(-SideWallX - SideWallHalf, -SideWallX + SideWallHalf, 0f, MaxX);
            yield return new SiegeRect(SideWallX - SideWallHalf, SideWallX + SideWallHalf, 0f, MaxX);
            yield return new SiegeRect(-SideWallX, -RearGateHalfWidth, RearWallZ - RearWallHalf, MaxX);
            yield return new SiegeRect(RearGateHalfWidth, SideWallX, RearWallZ - RearWallHalf, MaxX);
        }

        // The closed gate leaf across the gateway.
        public static SiegeRect GateLeaf => new SiegeRect(-GateHalfWidth, GateHalfWidth, GateLeafZ - GateLeafHalfDepth, GateLeafZ + GateLeafHalfDepth);

        /// <summary>
        /// The stair's footprint runs from the wall's back face to the stair foot, 3.8 wide,
        /// centred on the given x.
        /// </summary>
        public static SiegeRect StairRect(float x) =>
            new SiegeRect(x - StairHalfWidth, x + StairHalfWidth, WallBack, StairFootZ);

        // Stairs descend evenly from walkway height at the wall's back face to the
        // ground at the stair foot.
        public static float StairHeight(float z)
        {
            if (z <= WallBack) return TowerPlatformY;
            if (z >= StairFootZ) return 0f;
            // The height falls linearly from 8 to 0 over the 18-unit run. Example: z 11.5 is
            // halfway, so the height is 8 × 9 / 18 = 4.
            return TowerPlatformY * (StairFootZ - z) / (StairFootZ - WallBack);
        }

        public static IEnumerable<Vector3> FlankTowers()
        {
            // This yields two gate towers, four drums and two corner towers, eight in total, each
            // with its radius in y.
            foreach (float x in GateTowerXs) yield return new Vector3(x, TowerRadius, TowerZ);
            foreach (float x in DrumXs) yield return new Vector3(x, TowerRadius, TowerZ);
            yield return new Vector3(-CornerX, CornerRadius, CornerZ);
            yield return new Vector3(CornerX, CornerRadius, CornerZ);
        }

        // Town buildings and camp footprints with their heights.
        public static List<SiegeFootprint> Buildings(SiegeStyle style)
        {
            // The rectangles use the same argument order as TowerFootprint, and the last argument
            // is the height. The keep is taller in the StoneBastion style.
            var buildings = new List<SiegeFootprint>
            {
                new SiegeFootprint("Keep", new SiegeRect(-58, -42, 57, 71), style == SiegeStyle.StoneBastion ? 19 : 13),
                new SiegeFootprint("House west 1", new SiegeRect(-31, -21, 68, 76), 6),
                new SiegeFootprint("House west 2", new SiegeRect(-68, -61, 46, 54), 5.5f),
                new SiegeFootprint("House east 1", new SiegeRect(19, 29, 68, 76), 6),
                new SiegeFootprint("House east 2", new SiegeRect(33, 43, 68, 76), 7),
                new SiegeFootprint("House east 3", new SiegeRect(47, 58, 67, 76), 8),
                new SiegeFootprint("House east 4", new SiegeRect(62, 70, 66, 74), 5),
                new SiegeFootprint("Stables", new SiegeRect(-71, EngineLineZ, 25, 37), 4.5f),
                new SiegeFootprint("Barracks", new SiegeRect(58, 71, 24, 37), 6),
                new SiegeFootprint("Smithy", new SiegeRect(38, 47, 48, 56), 4.5f),
                new SiegeFootprint("Chapel", new SiegeRect(-37, -27, 31, 45), 8),
                new SiegeFootprint("Granary", new SiegeRect(14, 22, 52, 58), 5),
                new SiegeFootprint("Well", new SiegeRect(28.5f, 31.5f, 44.5f, 47.5f), 1.1f),
            };
            if (style == SiegeStyle.TimberFort)
            {
                // Removal matches exact names, so renaming any of these three entries would keep
                // it in the TimberFort layout.
                buildings.RemoveAll(building => building.Name == "Chapel" || building.Name == "Stables" || building.Name == "Barracks");
            }
            foreach (float hand in new[] { -1f, 1f })
            {
                for (int i = 0; i < 4; i++)
                {
                    // Four tents per side, centred at x ±74 and z -30, -43, -56 and -69, each a
                    // 6.8 square.
                    float z = -30f - (i * 13f);
                    buildings.Add(new SiegeFootprint("Tent", new SiegeRect(hand * 74f - 3.4f, hand * 74f + 3.4f, z - 3.4f, z + 3.4f), 4.5f));
                }
                // The barricade spans x 70 to 80 on each side, with min and max again keeping the
                // bounds ordered when mirrored, and stands 1.2 deep around z -22.
                buildings.Add(new SiegeFootprint("Stake barricade", new SiegeRect(Mathf.Min(hand * 70f, hand * 80f), Mathf.Max(hand * 70f, hand * 80f), -22f - 0.6f, -22f + 0.6f), 1.6f));
            }
            return buildings;
        }
        /// <summary>
        /// A negative side selects the left lane at -42. Zero or any positive side selects the
        /// right lane at 42.
        /// </summary>
        public static float TowerLaneX(int side) => side >= 0 ? BreachCenter : -BreachCenter;

        public static Vector3 LadderFoot(int index) => new Vector3(LadderXs[index], 0f, LadderFootZ);
        public static Vector3 LadderLanding(int index) => new Vector3(LadderXs[index], WalkY, -0.2f);
        /// <summary>
        /// The index must be 0 to 3, because LadderXs is indexed directly. The path runs from just
        /// in front of the ladder foot, up to above the parapet in front of the wall, then down
        /// onto the walkway behind it.
        /// </summary>
        public static Vector3[] LadderClimbPath(int index)
        {
            float x = LadderXs[index];
            return new[]
            {
                new Vector3(x, 1.15f, LadderFootZ - 0.55f),
                new Vector3(x, WalkY + 2.45f, WallFront - 0.65f),
                new Vector3(x, WalkY + 1.55f, -0.3f),
            };
        }

        public static Vector3[] TowerClimbPath(int side)
        {
            float x = TowerLaneX(side);
            // The tower's rear face is 7 behind its docked front: -2.75 - 7 = -9.75. Climbers
            // start 0.75 inside it, go up to the platform, then step 2.15 forward toward the wall.
            float rear = TowerDockFront - TowerDepth;
            return new[]
            {
                new Vector3(x, 1.15f, rear + 0.75f),
                new Vector3(x, WalkY + 1.75f, rear + 0.75f),
                new Vector3(x, WalkY + 1.45f, rear + 2.9f),
            };
        }

        public static Vector3 TowerLanding(int side) => new Vector3(TowerLaneX(side), WalkY, 0.2f);

        /// <summary>
        /// The docked centre is -2.75 - 3.5 = -6.25, and the starting centre is -66 + 3.5 = -62.5,
        /// so the tower travels 56.25 along z.
        /// </summary>
        public static float TowerDockCenter => TowerDockFront - TowerDepth / 2f;
        public static float TowerStartCenter => TowerStartRear + TowerDepth / 2f;
    }
}
