/*
 * Derives the fortress geometry from fixed constants: curtain spans, battlement positions,
 * obstacle and building footprints, and the climb paths for ladders and siege towers. The
 * battlements come from a chain of calls: CurtainSpans, then ParapetPieces to cut gaps for docked
 * siege towers, then MerlonCentres, and finally CrenelCentres, whose output ArcherWaitingXs
 * filters. FortressObstacles also reuses CurtainSpans and FlankTowers, so the breach flags decide
 * both where walls block movement and where crenels appear. Every method recomputes its result on
 * each call, and the enumerators yield fresh values each time they are walked.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    // Fortress layout in world metres. Wall along Z=0; battle front -Z;
    // flanks along +/-X.
    public static class SiegeLayout
    {
        public const int Version = 2;

        /// <summary>
        /// MaxX also serves as the far Z limit of the side and rear wall obstacles in
        /// FortressObstacles.
        /// </summary>
        public const float MinX = -82f, MaxX = 82f, MinZ = -96f, MaxZ = 88f;
        public const float WallFront = -2.5f, WallBack = 2.5f;   // curtain thickness ~5 m
        /// <summary>
        /// StairHeight uses a literal 8 m for the top of the stair, which equals this walk height.
        /// </summary>
        public const float WalkY = 8f;
        public const float ParapetBack = -1.8f;
        public const float ParapetSill = 9f;
        public const float MerlonTop = 10.3f;
        public const float WalkNavFront = -1f;
        public const float WalkNavBack = 1.9f;

        // Curtain spans: stone wall between the gatehouse and the flanks.
        public const float CurtainInnerEnd = 14f;
        /// <summary>
        /// CurtainSpans uses a literal 14 m for the gate-side end of each span, which equals
        /// CurtainInnerEnd.
        /// </summary>
        public const float CurtainOuterEnd = 72f;

        // Gatehouse dimensions.
        public const float GateHalfWidth = 5f;
        public const float GateHeight = 10f;
        public const float GateLeafZ = -3f;
        public const float GateLeafHalfDepth = 0.35f;
        public const float GatehouseHalfWidth = 14f;
        public const float GatehouseBack = 3f;
        public const float GatehouseTop = 13.5f;

        public const float TowerRadius = 4.5f;
        public const float TowerZ = -5.5f;
        public const float CornerX = 76f, CornerZ = -3f, CornerRadius = 5f;

        // Breaches in the curtain, one per side at x = +/-42.
        public const float BreachCenter = 42f;
        public const float BreachHalfWidth = 8f;
        /// <summary>
        /// Hypotenuse of the 9 m rise and the 3.2 m run from LadderFootZ to WallFront, about 9.55
        /// m.
        /// </summary>
        public static float LadderLength { get { return Mathf.Sqrt(LadderTopY * LadderTopY + (WallFront - LadderFootZ) * (WallFront - LadderFootZ)); } }
        /// <summary>
        /// Tilt from vertical in radians: atan2(3.2, 9) ≈ 0.342, about 19.6 degrees.
        /// </summary>
        public static float LadderLean { get { return Mathf.Atan2(WallFront - LadderFootZ, LadderTopY); } }
        public const float LadderFootZ = -5.7f;
        public const float LadderTopY = 9f;
        public const float LadderHalfWidth = 0.45f;
        public const float EmbrasureHalfWidth = 0.7f;

        // Keep-side stairs down from the wall walk.
        public const float StairHalfWidth = 1.9f;
        public const float StairFootZ = 20.5f;

        public const float SideWallX = 76f, SideWallHalf = 2f, SideWallEndZ = 80f;
        public const float RearWallZ = 80f, RearWallHalf = 2f;
        public const float RearGateHalfWidth = 10f;

        // Siege tower dimensions and lanes.
        public const float TowerHalfWidth = 3.5f;
        public const float TowerDepth = 7f;
        public const float TowerPlatformY = 8f;
        public const float TowerTopY = 12.2f;
        public const float TowerDockFront = -2.75f;
        /// <summary>
        /// Centre of the tower once its front face reaches TowerDockFront: −2.75 − 3.5 = −6.25.
        /// </summary>
        public static float TowerDockCenter { get { return TowerDockFront - TowerDepth / 2f; } }
        /// <summary>
        /// Centre of the tower at the start, with its rear at −66: −62.5, so the tower rolls 56.25
        /// m to reach the dock.
        /// </summary>
        public static float TowerStartCenter { get { return TowerStartRear + TowerDepth / 2f; } }
        public const float TowerStartRear = -66f;
        public const float BridgeLength = 2.6f;
        public const float EngineLineZ = -59f;

        // Battering ram dimensions.
        public const float RamHalfWidth = 2.2f;
        public const float RamHalfLength = 4.5f;
        public const float RamHeadReach = 5.7f;
        public const float RamStartZ = -64.7f;
        /// <summary>
        /// The ram travels from RamStartZ at −64.7 to here, a distance of 55.5 m.
        /// </summary>
        public static float RamDockZ { get { return -9.2f; } }

        // Battlements.
        public const float MerlonWidth = 1f;
        public const float MerlonPitch = 2f;
        /// <summary>
        /// Half of the 5.5 m opening that ParapetPieces cuts into the parapet around each tower
        /// lane at x = ±42.
        /// </summary>
        public const float BridgeGapHalf = 2.75f;  // siege-bridge clear gap

        // Archer posts on the wall walk.
        public const float ArcherPostZ = -1.3f;
        public const float SillSolidTop = 8.55f;
        public const float ArcherRearZ = 1.6f;

        // Ladder centres, tower lane centres, and stair centres.
        public static readonly float[] GateTowerXs = new float[] { -9.5f, 9.5f };
        public static readonly float[] DrumXs = new float[] { -54.5f, -29.5f, 29.5f, 54.5f };
        /// <summary>
        /// MerlonCentres and CrenelCentres keep the battlements clear of these ladder positions.
        /// </summary>
        public static readonly float[] LadderXs = new float[] { -68f, -21f, 21f, 68f };
        /// <summary>
        /// ArcherWaitingXs drops any archer spot within 2.5 m of one of these x values, and
        /// StairRect builds a stair around each of them.
        /// </summary>
        public static readonly float[] StairXs = new float[] { -65f, -17f, 17f, 65f };

        // Battering ram parked outside the gate facing the door along -Z.
        public static readonly Vector3 RamParkPosition = new Vector3(-9.6f, 0, -15.5f);
        /// <summary>
        /// Two emplacements on each flank, at x = ±74.
        /// </summary>
        public static readonly Vector3[] ArtilleryPositions = new Vector3[] {
            new Vector3(-74, 0, -76), new Vector3(-74, 0, -90),
            new Vector3(74, 0, -76), new Vector3(74, 0, -90)
        };

        // Crew stations relative to the engine.
        public static readonly Vector3[] RamCrewSlots = new Vector3[] {
            new Vector3(-1.2f, 0, -1.6f), new Vector3(1.2f, 0, -1.6f),
            new Vector3(-1.2f, 0, -3.8f), new Vector3(1.2f, 0, -3.8f),
            new Vector3(-1.2f, 0, 0.6f), new Vector3(1.2f, 0, 0.6f) };
        /// <summary>
        /// Six stations, the same as RamCrewSlots, set in mirrored pairs across the engine's centre
        /// line.
        /// </summary>
        public static readonly Vector3[] TowerCrewSlots = new Vector3[] {
            new Vector3(-2.3f, 0, -2.2f), new Vector3(2.3f, 0, -2.2f),
            new Vector3(-2.3f, 0, -0.4f), new Vector3(2.3f, 0, -0.4f),
            new Vector3(-1.1f, 0, -4.4f), new Vector3(1.1f, 0, -4.4f) };

        public static bool IsLeft(float x)
        {
            // x = 0 counts as right.
            return x < 0f;
        }

        // The curtain spans on each side; a breach splits its side into two.
        public static List<Vector2> CurtainSpans(bool leftBreach, bool rightBreach)
        {
            List<Vector2> self = new List<Vector2>();
            foreach (float side in new float[] { -1f, 1f })
            {
                bool breach = side < 0f ? leftBreach : rightBreach;
                // The left side gives (−72, −14) and the right side (14, 72); Min and Max keep
                // each span ordered from low to high whatever the sign.
                float gateside = side * 14f, flankside = side * CurtainOuterEnd;
                float a = Mathf.Min(gateside, flankside), b = Mathf.Max(gateside, flankside);
                if (!breach) { self.Add(new Vector2(a, b)); continue; }
                // Subtracting the half width from the signed centre gives the lower x on both
                // sides: the right breach runs from 34 to 50 and the left from −50 to −34, so a
                // breached right side yields (14, 34) and (50, 72).
                float breachNear = side * BreachCenter - BreachHalfWidth;
                float breachFar = side * BreachCenter + BreachHalfWidth;
                self.Add(new Vector2(a, breachNear));
                self.Add(new Vector2(breachFar, b));
            }
            // Sorting puts the spans in left-to-right order; there are between two and four of
            // them.
            self.Sort((p, q) => p.x.CompareTo(q.x));
            return self;
        }

        // Archer waiting positions behind the battlements, one per crenel,
        // skipping those near a stair head.
        public static List<float> ArcherWaitingXs(List<float> crenels)
        {
            List<float> waiting = new List<float>();
            foreach (float opening in crenels)
            {
                // Each waiting spot sits 1 m toward +X from its crenel centre.
                float cx = opening + 1f;
                bool onStairTerminal = false;
                foreach (float sx in StairXs)
                    if (Math.Abs(cx - sx) < 2.5f) onStairTerminal = true;
                if (!onStairTerminal) waiting.Add(cx);
            }
            return waiting;
        }

        public static List<Vector2> ParapetPieces(float x0, float x1, bool leftTower, bool rightTower)
        {
            List<Vector2> pieces = new List<Vector2> { new Vector2(x0, x1) };
            foreach (int s in new int[] { -1, 1 })
            {
                // A gap is cut only on a side whose tower flag is set.
                if ((s < 0 ? !leftTower : !rightTower)) continue;
                // The gap on the right runs from 39.25 to 44.75, and the one on the left from
                // −44.75 to −39.25.
                float gn = s * BreachCenter - BridgeGapHalf, gf = s * BreachCenter + BridgeGapHalf;
                List<Vector2> next = new List<Vector2>();
                foreach (Vector2 p in pieces)
                {
                    // Pieces that end before the gap or start after it are kept whole; overlapping
                    // pieces are split around the gap, and any part that would be empty is
                    // dropped, so a piece lying wholly inside the gap disappears.
                    if (gf <= p.x || gn >= p.y) { next.Add(p); continue; }
                    if (gn > p.x) next.Add(new Vector2(p.x, gn));
                    if (gf < p.y) next.Add(new Vector2(gf, p.y));
                }
                // Example: an unbreached right span (14, 72) becomes (14, 39.25) and (44.75, 72);
                // with a breach the spans end at 34 and start at 50, so the gap falls inside the
                // breach and nothing is cut.
                pieces = next;
            }
            return pieces;
        }

        public static List<float> MerlonCentres(float x0, float x1)
        {
            List<float> centres = new List<float>();
            // The first merlon centre sits 0.75 m in from the segment start, and the 0.01 m
            // tolerance lets a merlon end exactly at x1 despite float rounding.
            float c = x0 + 0.75f;
            while (c + MerlonWidth / 2f <= x1 + 0.01f)
            {
                bool nearLadder = false;
                foreach (float lx in LadderXs) if (Math.Abs(c - lx) < 1.2f)
                    {
                        // Jumps past the ladder's embrasure to lx + 1.22 and tests again without
                        // adding a merlon. c grows on every pass, either by MerlonPitch or by this
                        // jump, which lands beyond lx + 1.2, so the loop always ends.
                        c = lx + EmbrasureHalfWidth + MerlonWidth / 2f + 0.02f;
                        nearLadder = true;
                        break;
                    }
                // Example from x0 = 14: centres at 14.75, 16.75 and 18.75; then 20.75 is within
                // 1.2 m of the ladder at 21, so the next centre is 22.22 and the pitch continues
                // from there.
                if (!nearLadder) { centres.Add(c); c += MerlonPitch; }
            }
            return centres;
        }

        // Crenel centres along the curtain, skipping ladders and flank towers.
        public static List<float> CrenelCentres(bool leftBreach, bool rightBreach, bool leftTower, bool rightTower)
        {
            List<float> all = new List<float>();
            foreach (Vector2 span in CurtainSpans(leftBreach, rightBreach))
            foreach (Vector2 seg in ParapetPieces(span.x, span.y, leftTower, rightTower))
            {
                float prev = seg.x;
                List<float> marks = MerlonCentres(seg.x, seg.y);
                // A sentinel merlon whose left edge lies exactly at seg.y closes the last opening
                // at the end of the segment; the sentinel itself never becomes a crenel.
                marks.Add(seg.y + MerlonWidth / 2f);
                foreach (float mc in marks)
                {
                    // Each opening runs from the previous merlon's right edge, or from seg.x for
                    // the first one, to the current merlon's left edge.
                    float opening0 = prev, opening1 = mc - MerlonWidth / 2f;
                    float cx = (opening0 + opening1) / 2f; prev = mc + MerlonWidth / 2f;
                    // Openings narrower than 0.8 m or wider than RamHalfWidth (2.2 m) are dropped.
                    // Starting from seg.x = 14, the first opening, 14 to 14.25, is too narrow, and
                    // the next, 15.25 to 16.25, gives a crenel at 15.75.
                    if (opening1 - opening0 < 0.8f || opening1 - opening0 > RamHalfWidth) continue;
                    bool nearLadder = false, inGatehouse = false;
                    // Example: the opening from 19.25 to 20.25, centred at 19.75, lies 1.25 m from
                    // the ladder at 21 and is skipped.
                    foreach (float lx in LadderXs) if (Math.Abs(cx - lx) < 1.7f) nearLadder = true;
                    // With the current constants every flank tower passes both z tests, so this
                    // flags any opening within the tower radius plus 0.7 m of a tower's x, whether
                    // or not it is a gate tower; for example, the gate tower at 9.5 blocks crenels
                    // closer than 5.2 m to it.
                    foreach (Vector3 t in FlankTowers()) if (t.z - t.y < WallFront && t.z + t.y > -1.9f && Math.Abs(cx - t.x) < t.y + EmbrasureHalfWidth) inGatehouse = true;
                    if (!nearLadder && !inGatehouse) all.Add(cx);
                }
            }
            return all;
        }

        // Flank towers as (x, radius, z).
        public static IEnumerable<Vector3> FlankTowers()
        {
            // Eight towers in total: two gate towers, four drums and two corner towers.
            foreach (float tx in GateTowerXs) yield return new Vector3(tx, TowerRadius, TowerZ);
            foreach (float tx in DrumXs) yield return new Vector3(tx, TowerRadius, TowerZ);
            yield return new Vector3(-CornerX, CornerRadius, CornerZ);
            yield return new Vector3(CornerX, CornerRadius, CornerZ);
        }

        public static SiegeRect TowerFootprint(Vector3 tower)
        { return new SiegeRect(tower.x - tower.y, tower.x + tower.y, tower.z - tower.y, tower.z + tower.y); }

        // Solid obstacle footprints of the fortress.
        public static IEnumerable<SiegeRect> FortressObstacles(bool gateOpen, bool leftBreach, bool rightBreach)
        {
            foreach (Vector2 span in CurtainSpans(leftBreach, rightBreach))
                yield return new SiegeRect(span.x, span.y, WallFront, WallBack);
            foreach (Vector3 tower in FlankTowers()) yield return TowerFootprint(tower);
            // The two gatehouse blocks leave a 10 m opening between x = −5 and 5, the same width
            // as GateLeaf.
            yield return new SiegeRect(-14, -5, WallFront, 3);   // gatehouse
            yield return new SiegeRect(5, 14, WallFront, 3);
            // The gate leaf blocks the opening only while the gate is closed.
            if (!gateOpen) yield return GateLeaf;
            // Side walls (SideWallX +-2); the rear wall runs between them
            // with a 20 m gate.
            yield return new SiegeRect(-SideWallX - SideWallHalf, -SideWallX + SideWallHalf, 0f, MaxX);
            yield return new SiegeRect(SideWallX - SideWallHalf, SideWallX + SideWallHalf, 0f, MaxX);
            yield return new SiegeRect(-SideWallX, -RearGateHalfWidth, RearWallZ - RearWallHalf, MaxX);
            yield return new SiegeRect(RearGateHalfWidth, SideWallX, RearWallZ - RearWallHalf, MaxX);
        }

        // The rubble piled at both edges of the breach on one side (-1 or 1): the fallen blocks
        // lie up to 2.5 m in from each edge, across the wall line.
        public static IEnumerable<SiegeRect> BreachRubble(int side)
        {
            float near = side * BreachCenter - BreachHalfWidth, far = side * BreachCenter + BreachHalfWidth;
            // For side 1 the breach runs from 34 to 50, giving rubble from 33.5 to 36.5 and from
            // 47.5 to 50.5; each block reaches 1.5 m past both wall faces, from z = −4 to 4.
            yield return new SiegeRect(near - 0.5f, near + 2.5f, WallFront - 1.5f, WallBack + 1.5f);
            yield return new SiegeRect(far - 2.5f, far + 0.5f, WallFront - 1.5f, WallBack + 1.5f);
        }

        /// <summary>
        /// A thin slab 10 m wide centred at z = −3, just in front of the wall face at −2.5.
        /// </summary>
        public static SiegeRect GateLeaf { get { return new SiegeRect(-GateHalfWidth, GateHalfWidth, GateLeafZ - GateLeafHalfDepth, GateLeafZ + GateLeafHalfDepth); } }

        // Keep-side stair: from the wall walk (z=2.5, 8 m up) down to the courtyard (z=20.5).
        public static SiegeRect StairRect(float x) { return new SiegeRect(x - StairHalfWidth, x + StairHalfWidth, WallBack, StairFootZ); }
        public static float StairHeight(float z)
        {
            if (z <= WallBack) return 8f;
            if (z >= StairFootZ) return 0f;
            // A linear ramp between the two ends, clamped outside them; z = 11.5 gives 4 m.
            return 8f * (StairFootZ - z) / (StairFootZ - WallBack);
        }

        // Courtyard buildings and the besiegers' camp as footprints.
        public static List<SiegeFootprint> Buildings(SiegeStyle style)
        {
            List<SiegeFootprint> f = new List<SiegeFootprint> {
        new SiegeFootprint("Keep", new SiegeRect(-58, -42, 57, 71), style == SiegeStyle.StoneCastle ? 19 : 13),
        new SiegeFootprint("House west 1", new SiegeRect(-31, -21, 68, 76), 6f),
        new SiegeFootprint("House west 2", new SiegeRect(-68, -61, 46, 54), 5.5f),
        new SiegeFootprint("House east 1", new SiegeRect(19, 29, 68, 76), 6f),
        new SiegeFootprint("House east 2", new SiegeRect(33, 43, 68, 76), 7f),
        new SiegeFootprint("House east 3", new SiegeRect(47, 58, 67, 76), 8f),
        new SiegeFootprint("House east 4", new SiegeRect(62, 70, 66, 74), 5f),
        new SiegeFootprint("Stables", new SiegeRect(-71, EngineLineZ, 25, 37), 4.5f),
        new SiegeFootprint("Barracks", new SiegeRect(58, 71, 24, 37), 6f),
        new SiegeFootprint("Smithy", new SiegeRect(38, 47, 48, 56), 4.5f),
        new SiegeFootprint("Chapel", new SiegeRect(-37, -27, 31, 45), 8f),
        new SiegeFootprint("Granary", new SiegeRect(14, 22, 52, 58), 5f),
        new SiegeFootprint("Well", new SiegeRect(28.5f, 31.5f, 44.5f, 47.5f), 1.1f) };
            // The removal matches on the name strings above, so renaming one of these entries
            // would keep it in timber forts.
            if (style == SiegeStyle.TimberFort) f.RemoveAll(b => b.Name == "Chapel" || b.Name == "Stables" || b.Name == "Barracks");
            // Tent lines and a stake barricade on each flank outside the wall.
            foreach (float s in new float[] { -1f, 1f })
            {
                for (int i = 0; i < 4; i++)
                {
                    // Tents stand at z = −30, −43, −56 and −69, each a 6.8 m square centred at x =
                    // ±74.
                    float z = -30 - i * 13;   // 13 m pitch, 6.8 m long tents
                    f.Add(new SiegeFootprint("Tent", new SiegeRect(s * 74 - 3.4f, s * 74 + 3.4f, z - 3.4f, z + 3.4f), 4.5f));
                }
                // Min and Max keep the rectangle ordered on the left side, giving x from −80 to
                // −70 there and 70 to 80 on the right, 1.2 m deep around z = −22.
                f.Add(new SiegeFootprint("Stake barricade", new SiegeRect(Mathf.Min(s * 70f, s * 80f), Mathf.Max(s * 70f, s * 80f), -22f - 0.6f, -22f + 0.6f), 1.6f));
            }
            // The list holds 13 courtyard entries plus 10 camp footprints, or 10 plus 10 for
            // TimberFort.
            return f;
        }

        public static float TowerLaneX(int side)
        {
            // Side 0 counts as right; the lane lines up with the breach centre and with the
            // parapet gap that ParapetPieces cuts.
            return side >= 0 ? BreachCenter : -BreachCenter;
        }
        public static Vector3 LadderFoot(int index)
        {
            // index picks one of the four LadderXs, and any value outside 0 to 3 throws.
            return new Vector3(LadderXs[index], 0, LadderFootZ);
        }
        public static Vector3 LadderLanding(int index)
        {
            return new Vector3(LadderXs[index], WalkY, -0.2f);
        }
        public static Vector3[] LadderClimbPath(int index)
        {
            // Three waypoints: the foot of the ladder, its top, and then onto the wall walk at
            // WalkY + 1.55.
            float x = LadderXs[index];
            return new Vector3[] {
        new Vector3(x, 1.15f, -6.25f),
        new Vector3(x, 10.45f, -3.15f),
        new Vector3(x, WalkY + 1.55f, -0.3f) };
        }
        public static Vector3[] TowerClimbPath(int side)
        {
            // platformZ = −2.75 − 7 = −9.75, the rear face of the docked tower.
            float x = TowerLaneX(side), platformZ = TowerDockFront - TowerDepth;
            // The path climbs straight up at z = −9.0 to the platform and then moves 2.15 m
            // forward to z = −6.85.
            return new Vector3[] {
        new Vector3(x, 1.15f, platformZ + 0.75f),
        new Vector3(x, TowerPlatformY + 1.75f, platformZ + 0.75f),
        new Vector3(x, TowerPlatformY + 1.45f, platformZ + 2.9f) };
        }
        /// <summary>
        /// Lands at walk height, 0.2 m behind the wall's centre line, in the tower's lane.
        /// </summary>
        public static Vector3 TowerLanding(int side) { return new Vector3(TowerLaneX(side), TowerPlatformY, 0.2f); }
    }
}
