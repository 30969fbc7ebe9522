/*
 * Builds the stone or timber walls of the siege scene: front curtain spans with batter, parapet
 * and merlons, round flank towers, the gatehouse with its elliptical arch, the gate leaves with a
 * hidden broken copy, and the side walls. Each builder adds render triangles to the shared `walls`
 * and `details` batches and adds the colliders that go with them. When `Stone` is false, each
 * builder hands off to its timber counterpart instead. Static point tests (tower drum, stair head,
 * curtain join) are passed as lambdas to `WallStones` and `TowerStones` to mark regions that get
 * special treatment.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation;

public sealed partial class SiegeBattleGeometry : IDisposable
{
    /// <summary>
    /// Passes whether a tower exists on side -1 and on side 1, so the layout can shape the parapet
    /// runs at each end of the span.
    /// </summary>
    private List<Vector2> ParapetPieces(float x0, float x1) =>
        SiegeLayout.ParapetPieces(x0, x1, HasTower(-1), HasTower(1));

    /// <summary>
    /// Keeps the signed gap to the closest ladder and returns its size. For x = 10 with ladders at
    /// 4 and 12, the gaps are 6 and then -2, so it returns 2. With no ladders it returns
    /// float.MaxValue.
    /// </summary>
    private static float NearestLadder(float x)
    {
        float gap = float.MaxValue;
        foreach (float lx in SiegeLayout.LadderXs) if (Mathf.Abs(x - lx) < Mathf.Abs(gap)) gap = x - lx;
        return Mathf.Abs(gap);
    }

    /// <summary>
    /// One front curtain span from x0 to x1. The 8-high, 5-deep collider is added before the
    /// stone/timber split, so both styles get it.
    /// </summary>
    private void Curtain(Batch walls, Batch details, float x0, float x1)
    {
        float span = x1 - x0;
        float cx = (x0 + x1) * 0.5f;
        BoxCollider("Front curtain " + x0, V(cx, 4f, 0f), V(span, 8f, 5f));
        if (Stone)
        {
            // The core block runs from z -2.5 to 2.5. The quad and two triangles below close a
            // sloping batter wedge, from z -3.5 at the ground up to the rail at y 1.9 on the front
            // face.
            Block(walls, SiegeMat.Stone, V(x0, 0f, -2.5f), V(x1, 8f, 2.5f));
            Vector3 rail = V(x0, 1.9f, -2.5f);
            Vector3 railB = V(x1, 1.9f, -2.5f);
            Vector3 outerBase = V(x0, 0f, -3.5f);
            Vector3 outerBaseB = V(x1, 0f, -3.5f);
            walls.Quad(SiegeMat.StoneDark, outerBase, rail, railB, outerBaseB);
            walls.Tri(SiegeMat.StoneDark, outerBase, V(x0, 0f, -2.5f), rail);
            walls.Tri(SiegeMat.StoneDark, outerBaseB, railB, V(x1, 0f, -2.5f));
            Box(details, SiegeMat.StoneLight, V(cx, 7.35f, -2.64f), V(span, 0.34f, 0.32f));
            // `_walkPaving` must already exist before this runs, because the `!` only silences the
            // nullable warning. The walk rectangle is inset 0.01 at both ends.
            TabsStoneFloor(_walkPaving!, new SiegeRect(x0 + 0.01f, x1 - 0.01f, -1.8f, 2.5f), 7700 + (int)x0, 8f, WalkStoneTones, WalkGrout);

            // Dark slits are placed every 9.5 from x0 + 4 while short of x1 - 3. For x0 = 0 and x1
            // = 30 they land at 4, 13.5 and 23.
            for (float pit = x0 + 4f; pit < x1 - 3f; pit += 9.5f)
                Box(details, SiegeMat.Shadow, V(pit, 4.6f, -2.52f), V(0.22f, StoneDoorHalf, StoneBevel));

            float loop0 = x0 + 4f;
            // Repeat(p.x - loop0 + 4.75, 9.5) - 4.75 is the signed offset to the nearest slit
            // column. For p.x = loop0 + 9.9 that is 0.4, which is inside the 0.75 band. Because &&
            // binds before ||, the x1 - 2.25 limit applies only to the slit test and not to the
            // tower drum test.
            WallStones(walls, V(x0, ArchRise, -2.5f), Vector3.right, Vector3.up, Vector3.back, span, 5f,
                7100 + (int)x0, 0.42f,
                p => Mathf.Abs(Mathf.Repeat(p.x - loop0 + 4.75f, 9.5f) - 4.75f) < 0.75f
                     && p.x < x1 - 3f + 0.75f || InTowerDrum(p),
                0.3f, 1.3f, SiegeMat.WallStone);
            // Inner face at z 2.5. The point test covers stair heads widened by ArchDepth, tower
            // drums, and the band |x| < 14.5 that holds the gatehouse block built in Gatehouse.
            WallStones(walls, V(x0, 0.3f, 2.5f), Vector3.right, Vector3.up, Vector3.forward,
                span, InnerRingDepth,
                7300 + (int)x0, 0.42f, p => InStairHead(p.x, ArchDepth) || InTowerDrum(p) || Mathf.Abs(p.x) < 14.5f,
                0.3f, 1.3f, SiegeMat.WallStone);

            // The batter face axis runs up the slope from the base to the rail. Its third axis is
            // the cross product with +x, and its height is the slope length, sqrt(1 + 1.9²) ≈
            // 2.15.
            Vector3 seaward = (rail - outerBase).normalized;
            WallStones(walls, outerBase, Vector3.right, seaward, Vector3.Cross(seaward, Vector3.right),
                span, (rail - outerBase).magnitude, 7200 + (int)x0, 0.3f,
                p => InTowerDrum(p), 0.25f, 1.3f, SiegeMat.WallStone);

            // Each run stores its start in x and its end in y. Runs under 0.05 wide are skipped.
            var parapet = ParapetPieces(x0, x1);
            foreach (Vector2 run in parapet)
            {
                float runWidth = run.y - run.x;
                float mid = (run.x + run.y) * 0.5f;
                if (runWidth < 0.05f) continue;
                Block(details, SiegeMat.Stone, V(run.x, 8f, -2.5f), V(run.y, 8.88f, -1.8f));
                Block(details, SiegeMat.StoneLight, V(run.x, 8.88f, -2.56f),
                    V(run.y, 9f, -1.74f));
                // Stones within 1 of a ladder are matched by the point test, as well as those in
                // tower drums.
                WallStones(details, V(run.x, 7.52f, -2.5f), Vector3.right, Vector3.up, Vector3.back,
                    runWidth, 1.3600001f,
                    7400 + (int)(run.x * 3f), ArchRing, p => InTowerDrum(p) || NearestLadder(p.x) < 1f, 0.2f, 1.3f, SiegeMat.WallStone);
                // This collider covers y 8 to 8.55. ArrowSill with top 9 then stacks a second
                // collider from 8.55 to 9 on top of it.
                BoxCollider("Parapet " + run.x, V(mid, 8.275f, -2.15f),
                    V(runWidth, 0.5500002f, 0.70000005f));
                ArrowSill(run.x, run.y, 9f);
                // Each merlon spans y 9.0 to 10.3 and sits on the coping top at 9. Each one gets a
                // render box, a collider and its own stone course.
                foreach (float mx in SiegeLayout.MerlonCentres(run.x, run.y))
                {
                    Vector3 center = V(mx, 9.65f, -2.15f);
                    Vector3 size = V(1f, 1.3000002f, 0.70000005f);
                    Box(details, SiegeMat.StoneLight, center, size);
                    BoxCollider("Merlon", center, size);
                    WallStones(details, V(mx - 0.5f, 9f, -2.5f), Vector3.right, Vector3.up, Vector3.back, 1f, 1.3000002f, 7600 + (int)(mx * 7f), 0.45f, null, 0.1f, ScaffoldHeight, SiegeMat.WallStone);
                }
            }
        }
        else
        {
            TimberCurtain(walls, details, x0, x1);
        }
    }

    /// <summary>
    /// True in any of three regions: the front curtain slab (|z| &lt; 2.9, below InnerMargin, |x|
    /// &lt; 76.5), the side walls within 2.4 of |x| = 76 from z -0.4 back and below 9.8, and the
    /// central block (|x| &lt; 14.4, z -2.9 to 3.4, below 15.1).
    /// </summary>
    private static bool InCurtainJoinOutside(Vector3 p)
    {
        bool front = p.z > -2.9f && p.z < 2.9f && p.y < InnerMargin && Mathf.Abs(p.x) < 76.5f;
        bool sides = Mathf.Abs(Mathf.Abs(p.x) - 76f) < 2.4f && p.z > -0.4f && p.y < 9.8f;
        bool hall = Mathf.Abs(p.x) < 14.4f && p.z > -2.9f && p.z < 3.4f && p.y < 15.1f;
        return front || sides || hall;
    }

    /// <summary>
    /// FlankTowers packs the centre into x and z and the radius into y, as FlankTower also reads
    /// it. A point counts as inside when its horizontal distance is within radius + 0.6.
    /// </summary>
    private static bool InTowerDrum(Vector3 p)
    {
        foreach (Vector3 t in SiegeLayout.FlankTowers())
            if (new Vector2(p.x - t.x, p.z - t.z).magnitude < t.y + 0.6f) return true;
        return false;
    }

    /// <summary>
    /// Stair heads are treated as 1.9 either side of each stair x, plus the caller's margin.
    /// </summary>
    private static bool InStairHead(float x, float margin)
    {
        foreach (float sx in SiegeLayout.StairXs)
            if (Mathf.Abs(x - sx) < 1.9f + margin) return true;
        return false;
    }

    /// <summary>Walk-path sub-runs beyond the stair slabs.</summary>
    private static List<Vector2> OutsideStairHeads(float x0, float x1)
    {
        var runs = new List<Vector2>();
        float cursor = x0;
        List<float> heads = [.. SiegeLayout.StairXs];
        heads.Sort();
        foreach (float sx in heads)
        {
            float lo = sx - 1.9f - 0.05f;
            float hi = sx + 1.9f + 0.05f;
            if (hi <= cursor || lo >= x1) continue;
            if (lo > cursor) runs.Add(new Vector2(cursor, lo));
            cursor = Mathf.Max(cursor, hi);
        }
        if (x1 > cursor) runs.Add(new Vector2(cursor, x1));
        return runs;
    }

    /// <summary>Guardrail colliders along the wall walk, at the breach ends and
    /// beside the stair runs.</summary>
    private void WalkGuards()
    {
        float reach = 18f;
        float overall = Mathf.Sqrt(reach * reach + 64f);
        Quaternion tilt = Quaternion.Euler(Mathf.Atan2(8f, reach) * Mathf.Rad2Deg, 0f, 0f);
        Vector3 up = tilt * Vector3.up;
        float openEnd = 18.3f;
        float foot = overall * (openEnd - 2.5f) / reach;   // along the rail, to that column's floor
        // Along each curtain span, the rail guard at z 2.4 is split so it leaves the stair heads
        // open.
        foreach (Vector2 gap in SiegeLayout.CurtainSpans(_options.LeftBreach, _options.RightBreach))
        {
            foreach (Vector2 run in OutsideStairHeads(gap.x, gap.y))
            {
                if (run.y - run.x > 0.1f)
                    BoxCollider("Wall-walk guard", V((run.x + run.y) * 0.5f, 8.625f, 2.4f), V(run.y - run.x, HallDado, 0.2f));
            }
            // On a breached side, a span end lying at side*42 - 8 gets its cross guard 0.1 lower
            // in x, and one at side*42 + 8 gets it 0.1 higher.
            foreach (int side in new[] { -1, 1 })
                if (side < 0 ? _options.LeftBreach : _options.RightBreach)
                {
                    float gate = side * 42f - 8f;
                    float postern = side * 42f + 8f;
                    foreach (float end in new[] { gap.x, gap.y })
                        if (Mathf.Abs(end - gate) <= 0.01f || Mathf.Abs(end - postern) <= 0.01f)
                        {
                            float clear = end + (Mathf.Abs(end - gate) < 0.01f ? -0.1f : 0.1f);
                            BoxCollider("Breach-end guard", V(clear, 8.625f, 0.35000002f), V(0.2f, HallDado, 4.3f));
                        }
                }
        }
        // Two tilted guards flank each stair, 2 either side of its x. Each is centred at z 10.4,
        // halfway between 2.5 and 18.3, and lifted 0.625 along the tilted up axis.
        foreach (float x in SiegeLayout.StairXs)
            foreach (float side in new float[] { -1f, 1f })
            {
                float outer = (2.5f + openEnd) * 0.5f;
                Vector3 at = V(x + side * 2f, SiegeLayout.StairHeight(outer), outer) + up * 0.625f;
                RotatedBoxCollider("Stair guard", at, new(0.2f, HallDado, foot), tilt);
            }
    }

    /// <summary>
    /// Nothing is added for runs under 0.05 wide or for a top at or below 8.55. Sill colliders are
    /// also collected in ArrowSills.
    /// </summary>
    private void ArrowSill(float x0, float x1, float top)
    {
        if (x1 - x0 < 0.05f || top <= 8.55f) return;
        ArrowSills.Add(BoxCollider("Arrow sill " + x0, V((x0 + x1) * 0.5f, (8.55f + top) * 0.5f, -2.15f), V(x1 - x0, top - 8.55f, 0.70000005f)));
    }

    private void PalisadeCollider(float x0, float x1, float top)
    {
        if (x1 - x0 < 0.05f) return;
        BoxCollider("Palisade " + x0, V((x0 + x1) * 0.5f, (8f + top) * 0.5f, -2.15f), V(x1 - x0, top - 8f, 0.70000005f));
    }

    /// <summary>
    /// `tower.y` is the radius. Towers at |x| ≈ 9.5 are 16 high and those at |x| ≈ 76 are 17 high.
    /// Any other tower is 13.5 high.
    /// </summary>
    private void FlankTower(Batch walls, Batch details, Vector3 tower)
    {
        float x = tower.x, r = tower.y, z = tower.z;
        bool keep = Mathf.Abs(Mathf.Abs(x) - 9.5f) < 0.1f;
        bool hall = Mathf.Abs(Mathf.Abs(x) - 76f) < 0.1f;
        float height = keep ? 16f : hall ? 17f : 13.5f;

        if (Stone)
        {
            Frustum(walls, SiegeMat.StoneDark, new(x, 0f, z), r + ScaffoldHeight, r, 2.4f, 18, false, false);
            Frustum(walls, SiegeMat.Stone, new(x, 2.4f, z), r, r, height - 2.4f, 18, false, false);
            foreach (float ringY in new float[] { RingHouseDepth, 11.2f })
                Frustum(details, SiegeMat.Brick, new(x, ringY, z), r + 0.05f, r + 0.05f, ArchRing, 18, false, false);
            bool banner = !hall;
            // Bearing is the angle of a point's outward direction away from -z. The test matches
            // the front quarter at the slit heights 4.5 and 9, the two ring bands, and the banner
            // area on non-hall towers. It also matches any point whose probe, pushed r + 0.5
            // outward, falls inside the curtain join.
            TowerStones(walls, new(x, 0f, z), r, 18, 2.6f, height - 1.2f, 7500 + (int)x, 0.42f, p =>
            {
                Vector2 outward = new Vector2(p.x - x, p.z - z).normalized;
                float bearing = Mathf.Abs(Mathf.DeltaAngle(Mathf.Atan2(outward.x, outward.y) * Mathf.Rad2Deg, 180f));
                bool reveal = bearing < 45f && (Mathf.Abs(p.y - 4.5f) < HallDado || Mathf.Abs(p.y - 9f) < HallDado);
                bool ring = Mathf.Abs(p.y - 6.475f) < 0.6f || Mathf.Abs(p.y - 11.475f) < 0.6f;
                bool hang = banner && bearing < 25f && p.y > height - 6.2f;
                Vector3 seaward = new Vector3(x, 0f, z) + new Vector3(outward.x, 0f, outward.y) * (r + 0.5f) + Vector3.up * p.y;
                return reveal || ring || hang || InCurtainJoinOutside(seaward);
            }, 0f, SiegeMat.WallStone);
            Frustum(details, SiegeMat.StoneLight, new(x, height - 1f, z), r, r + 0.5f, 1f, 18, true, false);
            // Twelve merlons are set 30° apart, each turned to face outward.
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.PI * 2f / 12f;
                Vector3 outward = V(Mathf.Sin(a), 0f, Mathf.Cos(a));
                RotatedBox(details, SiegeMat.StoneLight, new Vector3(x, 0f, z) + outward * (r + 0.2f) + V(0f, height + 0.7f, 0f), V(1.35f, StoneKeepWall, 0.6f), Quaternion.LookRotation(outward));
            }
            float azimuthStep = ArchRing;
            // Shadow slits sit at heights 4.5 and 9, at azimuth π and π ± ArchRing. Since sin π =
            // 0 and cos π = -1, they face -z, matching the `reveal` band left in the stone test
            // above.
            foreach (float ky in new float[] { 4.5f, 9f })
            {
                for (int side = -1; side <= 1; side++)
                {
                    float a = Mathf.PI + side * azimuthStep;
                    Vector3 outward = new(Mathf.Sin(a), 0f, Mathf.Cos(a));
                    RotatedBox(details, SiegeMat.Shadow, new Vector3(x, 0f, z) + outward * (r + 0.01f) + V(0f, ky, 0f), V(0.22f, StoneKeepWall, 0.05f), Quaternion.LookRotation(outward));
                }
            }
            if (hall)
            {
                TabsConeRoof(_towerRoofs!, new Vector3(x, height + 0.05f, z), r - 0.35f, r * StoneDoorHalf + 0.3f, 7900 + (int)x, _options.Snow);
                FlagPole(details, new Vector3(x, height + r * 1.45f, z), 3.2f, 1.2f, Vector3.back);
            }
            else
            {
                Banner(details, new(x, height - 1.6f, z - r - 0.12f), StairGuardFootClear, 4.2f, Vector3.back);
            }
            // A separate 14-sided batch is built only to make the mesh collider and is never added
            // to walls.
            var drum = new Batch();
            Frustum(drum, SiegeMat.Stone, new(x, 0f, z), r, r, height + StoneKeepWall, 14, true, true);
            MeshColliderFrom("Tower " + x, drum);
        }
        else
        {
            TimberFlankTower(walls, details, x, z, r, height, keep || hall);
            FlagPole(details, new Vector3(x, height + (keep || hall ? 5f : 4f), z), 2.6f, 1.1f, Vector3.back);
            BoxCollider("Tower " + x, V(x, height * 0.5f, z), V(r * 2f, height, r * 2f));
        }
    }

    private void Gatehouse(Batch walls, Batch details)
    {
        // The pier colliders span |x| from 5 to 14, centred at 9.5 and 9 wide. The lintel spans y
        // 10 to 13.5 across the 10-wide opening.
        float gw = 5f, opening = 10f, top = 13.5f, front = -2.5f, rear = 3f;

        foreach (float side in new float[] { -1f, 1f })
            BoxCollider("Gatehouse " + side, V(side * (14f + gw) * 0.5f, top * 0.5f, (front + rear) * 0.5f), V(14f - gw, top, rear - front));
        BoxCollider("Gatehouse lintel", V(0f, (opening + top) * 0.5f, (front + rear) * 0.5f), V(gw * 2f, top - opening, rear - front));
        if (Stone)
        {
            foreach (float side in new float[] { -1f, 1f })
                Block(walls, SiegeMat.Stone, V(Mathf.Min(side * gw, side * 14f), 0f, front), V(Mathf.Max(side * gw, side * 14f), top, rear));
            Block(walls, SiegeMat.Stone, V(-gw, opening, front), V(gw, top, rear), true);
            GateArch(walls, details, gw, opening, front);
            foreach (float side in new float[] { -1f, 1f })
                BoxCollider("Gate spandrel", V(side * (gw - 0.6f), 9.2f, front + 0.3f), V(1.2f, 1.6f, 0.6f));
            for (float x = -gw + 0.4f; x < gw; x += ArchRing)
                Beam(details, SiegeMat.Iron, V(x, opening - StoneDoorHalf, -1.4f), V(x, opening - 0.02f, -1.4f), 0.1f, 0.1f);
            Beam(details, SiegeMat.Iron, V(-gw, opening - StoneKeepWall, -1.4f), V(gw, opening - StoneKeepWall, -1.4f), 0.12f, 0.12f);
            Block(details, SiegeMat.StoneLight, V(-gw - 1f, 11.2f, front - 1.1f), V(gw + 1f, 12.6f, front), true);
            // Corbels are spaced 1.2 apart under the block that projects 1.1 in front, from y 11.2
            // to 12.6.
            for (float lx = -gw - 0.6f; lx <= gw + 0.7f; lx += 1.2f)
                Box(details, SiegeMat.StoneLight, V(lx, 10.75f, front - ArchRing), V(0.35f, ArchDepth, 1f));
            foreach (float pz in new float[] { front + 0.3f, rear - 0.3f })
                for (float hx = -13.2f; hx < 14f; hx += 2f)
                    Box(details, SiegeMat.StoneLight, V(hx, top + 0.7f, pz), V(1f, StoneKeepWall, 0.6f));
            foreach (float side in new float[] { -1f, 1f })
                Banner(details, V(side * 2.5f, top - 0.3f, front - HallDado), 1.9f, 3.1f, Vector3.back);
            // Stone courses run 8.5 wide on the front of each pier. The test matches drums and the
            // band y 6.8–8.8 within gw + StoneKeepWall of the centre.
            foreach (float side in new float[] { -1f, 1f })
                WallStones(walls, V(side < 0f ? -14f : gw + 0.5f, 0.4f, front), Vector3.right, Vector3.up, Vector3.back,
                    14f - gw - 0.5f, 9.700001f, 7700 + (int)side, 0.42f,
                    p => InTowerDrum(p) || Mathf.Abs(p.x) < gw + StoneKeepWall && p.y > 6.7999997f && p.y < 8.8f, 0.3f, 1.3f, SiegeMat.WallStone);
        }
        else
        {
            TimberGatehouse(walls, details);
        }
    }

    /// <summary>
    /// Half-ellipse: t = 0 gives (-half, ArchSpring), t = π/2 gives the crown at ArchSpring +
    /// ArchRise, and t = π gives (half, ArchSpring).
    /// </summary>
    private static Vector2 ArchPoint(float half, float t) =>
        new(-half * Mathf.Cos(t), ArchSpring + ArchRise * Mathf.Sin(t));

    private static Vector2 ArchNormal(float half, float t)
    {
        // Gradient of ((x/half)^2 + ((y-ArchSpring)/ArchRise)^2).
        return new Vector2(-Mathf.Cos(t) / half, Mathf.Sin(t) / ArchRise).normalized;
    }

    /// <summary>Gate arch: soffit and faces of the opening, then a ring of voussoirs in front.</summary>
    private void GateArch(Batch walls, Batch details, float gw, float gh, float front)
    {
        const int arcSegments = 48;
        const int samples = 360;
        const int bonds = 13;
        const int cuts = 3;
        float rear = front + ArchDepth;
        Vector3 At(Vector2 c, float z) => V(c.x, c.y, z);
        // For each of the 48 segments, front and rear faces fill from the curve up to height gh.
        // The soffit face uses the negated sum of the two end normals, so it faces into the
        // opening.
        for (int k = 0; k < arcSegments; k++)
        {
            float t = Mathf.PI * k / arcSegments, t2 = Mathf.PI * (k + 1) / arcSegments;
            Vector2 a = ArchPoint(gw, t), b = ArchPoint(gw, t2);
            Vector2 a2 = new(a.x, gh), b2 = new(b.x, gh);
            Face(walls, SiegeMat.Stone, Vector3.back, At(a, front), At(b, front), At(b2, front), At(a2, front));
            Face(walls, SiegeMat.Stone, Vector3.forward, At(a, rear), At(b, rear), At(b2, rear), At(a2, rear));
            Vector2 soffit = -(ArchNormal(gw, t) + ArchNormal(gw, t2));
            Face(walls, SiegeMat.Stone, V(soffit.x, soffit.y, 0), At(a, front), At(b, front), At(b, rear), At(a, rear));
        }
        float[] length = new float[samples + 1];
        // Turns an arc length into an arch parameter. It does a linear scan of the cumulative
        // length table, then interpolates inside the bracketing sample. The full length gives π.
        float ParamAt(float arc)
        {
            arc = Mathf.Clamp(arc, 0f, length[samples]);
            int k = 1;
            while (k < samples && length[k] < arc) k++;
            return Mathf.PI * (k - 1 + Mathf.InverseLerp(length[k - 1], length[k], arc)) / samples;
        }
        Vector3 B(Vector3 p) => V(p.x, p.y, front);
        for (int k = 1; k <= samples; k++)
            length[k] = length[k - 1] + (ArchPoint(gw, Mathf.PI * k / samples) - ArchPoint(gw, Mathf.PI * (k - 1) / samples)).magnitude;
        // The arch is cut into 13 voussoirs of equal arc length. Each begins 0.035 into its slot
        // and spans bond - StoneGap, sampled at four points.
        float bond = length[samples] / bonds;
        var dip = new Vector3[cuts + 1];
        var core = new Vector3[cuts + 1];
        var offsets = new Vector2[cuts + 1];
        for (int b = 0; b < bonds; b++)
        {
            // Bond 6 is the middle of the 13, the keystone. It stands 0.2 proud instead of 0.14,
            // drops 0.08 below the arch line and rises 0.04 higher.
            bool ring = b == 6;
            float face = front - (ring ? 0.2f : 0.14f);
            Vector3 AtFace(Vector3 p) => V(p.x, p.y, face);
            float dipTo = ring ? 0.08f : 0f;
            float riseTo = ArchRing + (ring ? 0.04f : 0f);
            for (int i = 0; i <= cuts; i++)
            {
                float s = ParamAt(b * bond + 0.035f + (bond - StoneGap) * i / cuts);
                Vector2 c = ArchPoint(gw, s);
                Vector2 n = ArchNormal(gw, s);
                offsets[i] = n;
                dip[i] = At(c - n * dipTo, 0f);
                core[i] = At(c + n * riseTo, 0f);
            }
            // For each cut, this emits a front face, an inner face along the dip edge and an outer
            // face along the core edge, each reaching back to z = front through B. The two end
            // faces then close the stone.
            for (int i = 0; i < cuts; i++)
            {
                Vector2 m = offsets[i] + offsets[i + 1];
                Face(details, SiegeMat.StoneLight, Vector3.back, AtFace(dip[i]), AtFace(dip[i + 1]), AtFace(core[i + 1]), AtFace(core[i]));
                Face(details, SiegeMat.StoneLight, V(-m.x, -m.y, 0), AtFace(dip[i]), AtFace(dip[i + 1]), B(dip[i + 1]), B(dip[i]));
                Face(details, SiegeMat.StoneLight, V(m.x, m.y, 0), AtFace(core[i]), AtFace(core[i + 1]), B(core[i + 1]), B(core[i]));
            }
            Face(details, SiegeMat.StoneLight, dip[0] - dip[1], AtFace(dip[0]), AtFace(core[0]), B(core[0]), B(dip[0]));
            Face(details, SiegeMat.StoneLight, dip[cuts] - dip[cuts - 1], AtFace(dip[cuts]), AtFace(core[cuts]), B(core[cuts]), B(dip[cuts]));
        }
        foreach (float side in new float[] { -1f, 1f })
            Box(details, SiegeMat.StoneLight, V(side * (gw + 0.45f), 7.41f, front - 0.08f), V(ArchDepth, 0.34f, 0.16f));
    }

    /// <summary>
    /// Every vertex is rotated about the source origin and then shifted by offset. Normals take the
    /// rotation only.
    /// </summary>
    private static void EmitRotated(Batch target, Batch source, Vector3 offset, Quaternion rotation)
    {
        // The walk-cat part carries its own normals and UVs through.
        for (int index = 0; index < source.Parts.Length; index++)
        {
            Part? part = source.Parts[index];
            if (part is null) continue;
            // Vertices are read in threes, so every part must hold whole triangles. Part indices
            // are SiegeMat values. Only Palette passes its own normals and UVs through.
            for (int i = 0; i < part.Vertices.Count; i += 3)
                if (index == (int)SiegeMat.Palette)
                    target.Tri((SiegeMat)index, offset + rotation * part.Vertices[i], offset + rotation * part.Vertices[i + 1], offset + rotation * part.Vertices[i + 2],
                        rotation * part.Normals[i], rotation * part.Normals[i + 1], rotation * part.Normals[i + 2],
                        part.Uvs[i], part.Uvs[i + 1], part.Uvs[i + 2]);
                else
                    target.Tri((SiegeMat)index, offset + rotation * part.Vertices[i], offset + rotation * part.Vertices[i + 1], offset + rotation * part.Vertices[i + 2]);
        }
        CarryProps(target, source, offset, rotation, 1f);
    }

    private void BuildGate()
    {
        float halfWidth = 5f;
        float gateZ = -3f;
        float thickness = 0.35f;
        // The intact leaves get a box collider 10 wide, 9.75 tall and 0.7 deep, centred at half
        // the leaf height.
        _gate = Child("Gate leaves", Root.transform);
        var leaves = new Batch();
        foreach (float side in new float[] { -1f, 1f })
            TabsGateLeaf(leaves, side, gateZ, thickness, halfWidth, 9.75f);
        Retint(Emit("Oak gate leaves", leaves, _gate.transform, true, false), leaves, _ => PaletteMaterial);
        var collider = _gate.AddComponent<UnityEngine.BoxCollider>();
        collider.center = V(0f, 4.875f, gateZ);
        collider.size = V(halfWidth * 2f, 9.75f, thickness * 2f);
        // The splintered gate is built now but left inactive, so only the intact leaves show.
        _brokenGate = Child("Broken gate", Root.transform);
        var splinters = new Batch();
        TabsBrokenGate(splinters, gateZ);
        Retint(Emit("Splintered gate", splinters, _brokenGate.transform, true, false), splinters, _ => PaletteMaterial);
        _brokenGate.SetActive(false);
    }

    private void SideAndRearWalls(Batch walls, Batch details)
    {
        foreach (float side in new float[] { -1f, 1f })
        {
            // Side walls are 4 thick around x = ±76 and run from z 0 to 82. RearSegment is called
            // in both the stone and timber styles.
            float x0 = side * 76f - 2f;
            float x1 = side * 76f + 2f;
            BoxCollider(side < 0f ? "West curtain" : "East curtain", V(side * 76f, 4f, 41f), V(4f, 8f, 82f));
            RearSegment(walls, details, side);
            if (Stone)
            {
                Block(walls, SiegeMat.Stone, V(x0, 0f, 0f), V(x1, 8f, 82f));
                float outerFace = side * 78f;
                float innerFace = side * 74f;
                // The run direction flips with side, so the along, up and outward axes keep the
                // same handedness as the front faces. Both faces cover z 3 to 78.
                WallStones(walls, V(outerFace, 0.4f, side > 0f ? 3f : 78f), side > 0f ? Vector3.forward : Vector3.back, Vector3.up, V(side, 0f, 0f),
                    75f, StoneHallCeiling, 7800 + (int)side, 0.42f, p => InTowerDrum(p), 0.3f, 1.3f, SiegeMat.WallStone);
                WallStones(walls, V(innerFace, 0.4f, side > 0f ? 78f : 3f), side > 0f ? Vector3.back : Vector3.forward, Vector3.up, V(-side, 0f, 0f),
                    75f, StoneHallCeiling, 7900 + (int)side, 0.42f, p => InTowerDrum(p), 0.3f, 1.3f, SiegeMat.WallStone);
                for (float mz = StoneDoorHalf; mz < 82f; mz += 2f)
                    Box(details, SiegeMat.StoneLight, V(side * 77.65f, 8.65f, mz), V(0.7f, 1.3f, 1f));
                // The loop stops once mx + 0.5 reaches 77.31, which gives two corner merlons at
                // 74.8 and 76.8.
                for (float mx = 74.8f; mx + 0.5f < 77.310005f; mx += 2f)
                    Box(details, SiegeMat.StoneLight, V(side * mx, 8.65f, 81.65f), V(1f, 1.3f, 0.7f));
            }
            else
            {
                TimberSideWall(walls, side);
            }
        }
    }
}
