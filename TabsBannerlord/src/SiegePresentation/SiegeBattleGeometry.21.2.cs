/*
 * Builds the town's fixed geometry: the corner towers of the curtain wall, the gatehouse on the -Z
 * wall, and the central district with its keep hall, temple, tavern, smithy and market. Each
 * builder fills local Batch objects with meshes, adds box colliders and posts or spots for
 * characters, then hands each batch to Emit under Root.transform. The Stone flag picks between a
 * masonry and a timber version of each piece. BuildTownCentre is the entry for the district and
 * calls BuildMarket, BuildTownHouses and BuildStreetFurniture before it emits its own three
 * batches.
 */
using System;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation;

public sealed partial class SiegeBattleGeometry : IDisposable
{
    /// <summary>
    /// Z of the keep's front edge; the hall starts here, and the forecourt, statues, flag poles and
    /// guards in BuildTownCentre are placed relative to it.
    /// </summary>
    private float KeepFront => 35f;

    /// <summary>
    /// Tests horizontal (XZ) distance only, so height is ignored. The threshold is the style radius
    /// plus a 0.8 margin: stone gives 4.6 + 0.8 = 5.4, timber 3.8 + 0.8 = 4.6.
    /// </summary>
    private bool NearTownTower(Vector3 p)
    {
        float radius = Stone ? 4.6f : 3.8f;
        // Checks corners 0, 4, 8 … 24, which is seven corners; corner 28 is never tested because
        // the loop stops below 28.
        for(int i = 0; i < 28; i += 4)
        {
            Vector3 corner = TownLayout.Corner(Castle, i, 1.5f);
            if(new Vector2(p.x - corner.x, p.z - corner.z).magnitude < radius + 0.8f)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Adds one tower at foot, with a square collider 1.8 × radius wide. Stone builds a plinth,
    /// shaft and trim ring, skips facing stones at wall joins and slits, then adds merlons, slits
    /// and either a cone roof (when seed is a multiple of 8) or a flag on the open top. Timber
    /// stacks log courses under a four-sided thatch pyramid.
    /// </summary>
    private void TownTower(Batch b, Batch details, Vector3 foot, Vector3 outward, float radius, float height, int seed)
    {
        BoxCollider("Town tower " + seed, foot + V(0f, height * 0.5f, 0f), V(radius * 1.8f, height, radius * 1.8f));
        if(Stone)
        {
            // The plinth is 1.6 tall and the shaft starts at 1.6 with height - 1.6, so the shaft
            // top lands exactly at height.
            Frustum(b, _accentMat, foot, radius + 0.3f, radius, 1.6f, 14, false, false, 0f);
            Frustum(b, _wallMat, foot + V(0f, 1.6f, 0f), radius, radius * 0.94f, height - 1.6f, 14, true, false, 0f);
            Frustum(b, _trimMat, foot + V(0f, height - 1.2f, 0f), radius * 0.96f, radius * 1.02f, 0.45f, 14, false, false, 0f);
            // Directions to the neighbouring corners, where the curtain walls join.
            var toPrev = TownLayout.Corner(Castle, seed - 1, 1.5f) - foot;
            var toNext = TownLayout.Corner(Castle, seed + 1, 1.5f) - foot;
            toPrev.y = 0f;
            toNext.y = 0f;
            toPrev.Normalize();
            toNext.Normalize();
            // Half-angle in degrees of the sector, seen from the tower centre, taken up by a
            // 2-unit offset at this radius, plus 6° margin. Radius 4.6 gives asin(0.435) ≈ 25.8° +
            // 6 ≈ 31.8°. Clamp01 keeps the asin argument at most 1, so any radius under 2 gives
            // 96°.
            float joinHalf = Mathf.Asin(Mathf.Clamp01(2f / radius)) * Mathf.Rad2Deg + 6f;
            // Join sectors only suppress stones below this height, so the tower above the wall
            // walk keeps its full ring.
            float wallTop = WallHeight + 1.5f;
            TownStonesFor(b, foot, outward, radius, height, seed, toPrev, toNext, joinHalf, wallTop);
            // Merlons round the top.
            for(int i = 0; i < 10; i++)
            {
                // Ten merlons at 36° steps, each pushed out to 0.92 of the radius and turned to
                // face away from the centre.
                float ang = i * Mathf.PI * 2f / 10f;
                var dir = V(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                RotatedBox(details, _wallMat, foot + dir * (radius * 0.92f) + V(0f, height + 0.6f, 0f),
                    V(1.2f, 1.2f, 0.6f), Quaternion.LookRotation(dir));
            }
            // Arrow slits on the outward face.
            for(int i = 0; i < 3; i++)
            {
                // Slit centres sit at heights 4, 7.2 and 10.4, the same three heights
                // TownStonesFor keeps clear; changing one set without the other leaves stones over
                // the slits.
                var slit = foot + outward * (radius * 0.95f) + V(0f, 4f + i * 3.2f, 0f);
                RotatedBox(details, SiegeMat.Shadow, slit, V(0.35f, 1.5f, 0.1f), Quaternion.LookRotation(outward));
            }
            // Roofed towers put the flag at height + 6.2, near the 6.5-tall cone's apex; the snow
            // cap starts 3.2 up with 0.42 of the radius so it sits on the cone's upper half.
            if(seed % 8 == 0)
            {
                Frustum(b, SiegeMat.Slate, foot + V(0f, height, 0f), radius * 0.82f, 0f, 6.5f, 14, false, true, 0f);
                if(_options.Snow)
                    Frustum(b, SiegeMat.Snow, foot + V(0f, height + 3.2f, 0f), radius * 0.42f, 0f, 3.35f, 14, false, false, 0f);
                FlagPole(details, foot + V(0f, height + 6.2f, 0f), 3.5f, 1.3f, outward);
                // Returns here and below so the stone branch never falls through into the timber
                // code.
                return;
            }
            FlagPole(details, foot + V(0f, height, 0f), 5f, 1.5f, outward);
            return;
        }

        // Timber tower: log courses on four sides under a pyramid of thatch.
        var facing = Quaternion.LookRotation(outward);
        // Each square face is 1.7 × radius wide, and each log runs 0.3 past both ends so the
        // corners overlap. Courses start at 0.3 and step 0.62: a height of 10 gives 16 courses,
        // 0.3 to 9.6.
        float side = radius * 1.7f;
        for(float y = 0.3f; y < height; y += 0.62f)
        {
            for(int face = 0; face < 4; face++)
            {
                // Turns the tower's facing by 90° per face; mid is the centre of that face, half a
                // side out along the turned Z.
                var turn = facing * Quaternion.Euler(0f, face * 90f, 0f);
                var mid = foot + turn * V(0f, y, side * 0.5f);
                Log(b, SiegeMat.Logs, mid - turn * V(side * 0.5f + 0.3f, 0f, 0f),
                    mid + turn * V(side * 0.5f + 0.3f, 0f, 0f), 0.3f, 6, true, null);
            }
        }
        // Tower yaw in radians plus 45°, so the four-sided pyramid's edges line up with the square
        // log walls rather than its corners pointing at them.
        float roofTurn = facing.eulerAngles.y * Mathf.Deg2Rad + Mathf.PI * 0.25f;
        Frustum(b, SiegeMat.Thatch, foot + V(0f, height, 0f), side * 0.82f, 0f, 4.5f, 4, false, true, roofTurn);
        if(_options.Snow)
            Frustum(b, SiegeMat.Snow, foot + V(0f, height + 2.2f, 0f), side * 0.42f, 0f, 2.35f, 4, false, false, roofTurn);
        FlagPole(details, foot + V(0f, height + 4.2f, 0f), 3f, 1.2f, outward);
    }

    /// <summary>
    /// Builds the stone facing for a round tower from 1.9 up to height - 1.5, seeded from 9100 +
    /// seed. The lambda returns true for points that are at a wall join or a slit.
    /// </summary>
    private static void TownStonesFor(Batch b, Vector3 foot, Vector3 outward, float radius, float height, int seed,
        Vector3 c0, Vector3 c1, float joinHalf, float wallTop)
    {
        // Marks where the curtain walls join and where the arrow slits sit.
        TowerStones(b, foot, radius, 14, 1.9f, height - 1.5f, 9100 + seed, 0.42f, p =>
        {
            // Direction flattened to XZ so height does not change the angle comparisons.
            var dir = new Vector3(p.x - foot.x, 0f, p.z - foot.z).normalized;
            // A point is at a join when it is below wallTop and within joinHalf degrees of either
            // neighbour direction.
            bool atJoin = p.y < wallTop
                && (Vector3.Angle(dir, c0) < joinHalf || Vector3.Angle(dir, c1) < joinHalf);
            // A point is at a slit when it is within 22° of outward and within 1.15 of one of the
            // three slit centres at 4, 7.2 and 10.4.
            bool atSlit = Vector3.Angle(dir, outward) < 22f
                && (Mathf.Abs(p.y - 4f) < 1.15f || Mathf.Abs(p.y - 7.2f) < 1.15f || Mathf.Abs(p.y - 10.4f) < 1.15f);
            return atJoin || atSlit;
        }, radius * 0.06f / (height - 1.6f), SiegeMat.WallStone);
    }

    /// <summary>
    /// Builds the gatehouse centred on x = 0 at the wall line: two towers beside a 6.4-wide passage
    /// (2 × gw), a lintel above a 6.5-high opening, a portcullis, open gate leaves, torches and
    /// four guard posts.
    /// </summary>
    private void BuildTownGate()
    {
        var b = new Batch(); var details = new Batch(); var torches = new Batch();
        float wallZ = -TownLayout.Apothem(Castle);
        float curtain = 3f;
        float gw = 3.2f;
        float opening = 6.5f;
        // Gate towers rise 4.5 above the wall for stone and 3.5 for timber.
        float top = WallHeight + (Stone ? 4.5f : 3.5f);
        float towerDepth = curtain + 3f;
        float towerWidth = 4.5f;
        // The towers run from 1.5 outside the wall line to 6 units further in (towerDepth = 3 +
        // 3).
        float outerZ = wallZ - 1.5f;
        float innerZ = outerZ + towerDepth;

        foreach(float side in new[] { -1f, 1f })
        {
            // Left tower spans x -7.7 to -3.2 and right tower 3.2 to 7.7, leaving the 6.4 passage
            // between them.
            var tower = side < 0f
                ? new SiegeRect(-gw - towerWidth, -gw, outerZ, innerZ)
                : new SiegeRect(gw, gw + towerWidth, outerZ, innerZ);
            BoxCollider("Gate tower " + side, V(tower.CenterX, top * 0.5f, tower.CenterZ), V(towerWidth, top, towerDepth));
            if(Stone)
            {
                Block(b, _wallMat, V(tower.MinX, 0f, tower.MinZ), V(tower.MaxX, top, tower.MaxZ), false);
                // Merlons step 2.2 from MinX + 0.6 while below MaxX - 0.3; with width 4.5 that
                // gives offsets 0.6 and 2.8, so two per face.
                for(float x = tower.MinX + 0.6f; x < tower.MaxX - 0.3f; x += 2.2f)
                {
                    foreach(float z in new[] { tower.MinZ + 0.3f, tower.MaxZ - 0.3f })
                        Box(details, _wallMat, V(x, top + 0.6f, z), V(1.1f, 1.2f, 0.6f), false);
                }
                // Slit sits 0.05 in front of the outer face so it does not sink into the block.
                Box(details, SiegeMat.Shadow, V(tower.CenterX, top - 4f, tower.MinZ - 0.05f), V(0.4f, 1.6f, 0.06f), false);
                float towerX = tower.CenterX;
                // Same x the torches use further down, so the stone predicate sees the torch
                // position.
                float torchX = side * (gw + 0.7f);
                Func<Vector3, bool> clear = p => GateStoneClear(p, towerX, torchX, gw, top);
                // Outer face starts at MinX running right with a back normal; inner face starts at
                // MaxX running left with a forward normal. Seeds differ by side: 9199 and 9201
                // outer, 9299 and 9301 inner.
                WallStones(b, V(tower.MinX, 0.5f, tower.MinZ), Vector3.right, Vector3.up, Vector3.back,
                    towerWidth, top - 1.1f, 9200 + (int)side, 0.42f, clear, 0.3f, 1.3f, SiegeMat.WallStone);
                WallStones(b, V(tower.MaxX, 0.5f, tower.MaxZ), Vector3.left, Vector3.up, Vector3.forward,
                    towerWidth, top - 1.1f, 9300 + (int)side, 0.42f, clear, 0.3f, 1.3f, SiegeMat.WallStone);
            }
            else
            {
                // X-running logs sit at y and Z-running logs at y + 0.31, half a course higher, so
                // the two directions interleave at the corners.
                for(float y = 0.3f; y < top; y += 0.62f)
                {
                    Log(b, SiegeMat.Logs, V(tower.MinX - 0.3f, y, tower.MinZ), V(tower.MaxX + 0.3f, y, tower.MinZ), 0.3f, 6, true, null);
                    Log(b, SiegeMat.Logs, V(tower.MinX - 0.3f, y, tower.MaxZ), V(tower.MaxX + 0.3f, y, tower.MaxZ), 0.3f, 6, true, null);
                    Log(b, SiegeMat.Logs, V(tower.MinX, y + 0.31f, tower.MinZ - 0.3f), V(tower.MinX, y + 0.31f, tower.MaxZ + 0.3f), 0.3f, 6, true, null);
                    Log(b, SiegeMat.Logs, V(tower.MaxX, y + 0.31f, tower.MinZ - 0.3f), V(tower.MaxX, y + 0.31f, tower.MaxZ + 0.3f), 0.3f, 6, true, null);
                }
                Frustum(b, SiegeMat.Thatch, V(tower.CenterX, top, tower.CenterZ), towerWidth * 0.95f, 0f, 3.6f, 4, false, true, Mathf.PI * 0.25f);
            }
            // Timber banners hang 0.45 out to clear the 0.3-radius logs; stone faces are flat, so
            // 0.25 is enough.
            float bannerOut = Stone ? 0.25f : 0.45f;
            Banner(details, V(tower.CenterX, top - 1.2f, tower.MinZ - bannerOut), 2.4f, 4.2f, Vector3.back);
            Banner(details, V(tower.CenterX, top - 1.2f, tower.MaxZ + bannerOut), 2.4f, 4.2f, Vector3.forward);
            // The torch at outerZ faces back (outward) and the one at innerZ faces forward (into
            // town).
            foreach(float z in new[] { outerZ, innerZ })
                Torch(details, torches, V(side * (gw + 0.7f), 3.2f, z), z < innerZ ? Vector3.back : Vector3.forward);
        }

        // Collider fills only the wall above the opening, from 6.5 up to top, so the passage stays
        // walkable.
        BoxCollider("Gate lintel", V(0f, (opening + top) * 0.5f, (outerZ + innerZ) * 0.5f), V(gw * 2f, top - opening, towerDepth));
        if(Stone)
        {
            Block(b, _wallMat, V(-gw, opening, outerZ), V(gw, top, innerZ), false);
            // Arch centre height: a semicircle of radius gw around it peaks at exactly opening.
            // ArchPoint(0) is (-gw, spring), ArchPoint(π/2) is (0, opening) and ArchPoint(π) is
            // (gw, spring).
            float spring = opening - gw;
            Vector3 ArchPoint(float ang, float z) => V(-gw * Mathf.Cos(ang), spring + gw * Mathf.Sin(ang), z);
            float thickness = 0.9f;
            // Twelve 15° segments. Each fills the spandrel between the curve and the top corner on
            // its side (left for s < 6, right otherwise) on front and back faces 0.9 apart, plus
            // one underside face.
            for(int s = 0; s < 12; s++)
            {
                float a0 = Mathf.PI * s / 12f;
                float a1 = Mathf.PI * (s + 1) / 12f;
                float cornerX = s < 6 ? -gw : gw;
                Face(b, _wallMat, Vector3.back, V(cornerX, opening, outerZ), ArchPoint(a0, outerZ), ArchPoint(a1, outerZ), null);
                Face(b, _wallMat, Vector3.forward, V(cornerX, opening, outerZ + thickness),
                    ArchPoint(a0, outerZ + thickness), ArchPoint(a1, outerZ + thickness), null);
                float mid = (a0 + a1) * 0.5f;
                // Normal for the arch underside, pointing from the segment midpoint toward the
                // arch centre.
                var inward = V(0f, spring, 0f) - V(-gw * Mathf.Cos(mid), spring + gw * Mathf.Sin(mid), 0f);
                Face(b, _wallMat, inward, ArchPoint(a0, outerZ), ArchPoint(a1, outerZ),
                    ArchPoint(a1, outerZ + thickness), ArchPoint(a0, outerZ + thickness));
            }
            ArchStones(details, _trimMat, V(0f, spring, outerZ), Vector3.left, Vector3.up, Vector3.back, gw, 0.75f, 11, 61);
            foreach(float side in new[] { -1f, 1f })
            {
                // Quoins run from 0 while below spring - 0.1 = 3.2, so y = 0, 1.1, 2.2. Those
                // where y % 2.2 < 1 (0 and 2.2) get 0.18 extra width, alternating the courses.
                for(float y = 0f; y < spring - 0.1f; y += 1.1f)
                {
                    OBox(details, _trimMat, V(side * (gw + 0.32f), y + 0.5f, outerZ - 0.06f),
                        Vector3.right, Vector3.up, Vector3.back,
                        V(0.64f + (y % 2.2f < 1f ? 0.18f : 0f), 1f, 0.2f), false);
                }
            }
        }
        else
        {
            // Timber lintel stops 1 below top, with a log across each face at the opening height.
            Block(b, SiegeMat.Planks, V(-gw, opening, outerZ), V(gw, top - 1f, innerZ), false);
            Log(b, SiegeMat.Timber, V(-gw - 0.4f, opening, outerZ - 0.3f), V(gw + 0.4f, opening, outerZ - 0.3f), 0.32f, 7, true, null);
            Log(b, SiegeMat.Timber, V(-gw - 0.4f, opening, innerZ + 0.3f), V(gw + 0.4f, opening, innerZ + 0.3f), 0.32f, 7, true, null);
        }

        // Portcullis bars under the lintel.
        for(float x = -gw + 0.4f; x < gw - 0.2f; x += 0.65f)
            Beam(details, SiegeMat.Iron, V(x, opening - 1.1f, outerZ + 1f), V(x, opening + 0.2f, outerZ + 1f), 0.09f, 0.09f);
        Beam(details, SiegeMat.Iron, V(-gw, opening - 0.9f, outerZ + 1f), V(gw, opening - 0.9f, outerZ + 1f), 0.08f, 0.08f);

        // The gate leaves, swung open against the passage walls.
        foreach(float side in new[] { -1f, 1f })
        {
            // Each hinge sits just inside the passage near the inner end. The leaf runs gw - 0.2 =
            // 3.0 back toward the outside and is 0.18 thick on the passage side of the hinge.
            var hinge = V(side * (gw - 0.1f), 0f, innerZ - 0.2f);
            Block(details, SiegeMat.Planks, hinge + V(side < 0f ? 0f : -0.18f, 0f, -gw + 0.2f),
                hinge + V(side < 0f ? 0.18f : 0f, opening - 0.4f, 0f), false);
            // Iron straps every 2 units up the leaf, offset to the face that looks into the
            // passage.
            for(float y = 0.8f; y < opening - 0.6f; y += 2f)
                Box(details, SiegeMat.Iron, hinge + V(-side * 0.1f, y, -gw * 0.5f), V(0.06f, 0.14f, gw - 0.4f), false);
        }

        Emit("Town gatehouse", b, Root.transform, true, false);
        Emit("Town gate details", details, Root.transform, true, true);
        Emit("Town gate torches", torches, Root.transform, false, false);

        foreach(float side in new[] { -1f, 1f })
        {
            // Inner guards stand 1.6 inside the gate and look mostly toward the passage centre,
            // with a small forward lean; the outer pair stand 1.6 outside and face out.
            Post(TownPostKind.Guard, V(side * (gw + 1.2f), 0f, innerZ + 1.6f),
                Vector3.forward * 0.3f + Vector3.right * -side * 0.7f);
            Post(TownPostKind.Guard, V(side * (gw + 1.2f), 0f, outerZ - 1.6f), Vector3.back);
        }
    }

    /// <summary>
    /// Passes five rectangles to the one-argument Block before placing anything: the keep avenue, a
    /// cross strip, the 33 × 33 square, the forecourt and the gate-side approach. It then builds
    /// the hall, gaol, statues, temple, tavern and smithy, and calls the market, house and street
    /// builders.
    /// </summary>
    private void BuildTownCentre()
    {
        var b = new Batch(); var details = new Batch(); var props = new Batch();
        // Uses the non-castle apothem regardless of Castle. ringHalf is keepHalf - 6.6.
        float keepHalf = TownLayout.Apothem(false) - 3f;
        Block(new SiegeRect(-4.5f, 4.5f, -keepHalf - 4f, KeepFront));
        float ringHalf = keepHalf - 6.2f - 0.4f;
        Block(new SiegeRect(-ringHalf, ringHalf, -4f, 4f));
        Block(RectAt(0f, 0f, 33f, 33f));
        Block(new SiegeRect(-16f, 16f, KeepFront - 10f, KeepFront));
        Block(new SiegeRect(-9f, 9f, -keepHalf - 4f, -keepHalf + 9f));
        var hall = new SiegeRect(-13f, 13f, KeepFront, KeepFront + 18f);
        KeepHall(b, hall, Stone ? 18 : 9);
        Gaol(b, new SiegeRect(15.5f, 23.5f, KeepFront + 6f, KeepFront + 16f), true);

        // Runs once per side: a guard flanks the hall front, and a flag pole and statue stand
        // further out. Each statue gets a 2 × 2 solid 5 high, with a spot 2.6 in front facing it.
        foreach(float sign in new[] { -1f, 1f })
        {
            Post(TownPostKind.Guard, V(sign * 3.1f, 0f, KeepFront - 1.5f), Vector3.back);
            FlagPole(details, V(sign * 12.5f, 0f, KeepFront - 8.5f), 9f, 2f, Vector3.back);
            ArenaStatue(props, V(sign * 8f, 0f, KeepFront - 6f), Vector3.back, 70 + (int)sign);
            Solid("Statue " + sign, RectAt(sign * 8f, KeepFront - 6f, 2f, 2f), 5f);
            Spot(V(sign * 8f, 0f, KeepFront - 8.6f), Vector3.forward);
        }

        // Temple is 14 × 18; the priest stands at its x centre, 1.4 in front of its near edge.
        var temple = new SiegeRect(-42f, -28f, 7f, 25f);
        Solid("Temple", temple, 10f);
        Temple(b, temple, Vector3.back);
        Post(TownPostKind.Priest, V(-35f, 0f, 5.6f), Vector3.back);
        Spot(V(-37.5f, 0f, 4.9f), Vector3.forward); Spot(V(-32.5f, 0f, 4.9f), Vector3.forward);

        // Tavern faces back, so HouseFacing treats its 12-wide x side as frontage and 10 as depth.
        // The sign hangs at the x centre just in front of the near edge.
        var tavern = new SiegeRect(28.5f, 40.5f, 4.6f, 14.6f);
        Solid("Tavern", tavern, 7.5f);
        HouseFacing(b, tavern, 7.5f, Vector3.back, TownSeed(41));
        TavernSign(details, V(34.5f, 4.2f, 4.2f));
        Post(TownPostKind.Bard, V(31.5f, 0f, 3.6f), Vector3.back);
        Post(TownPostKind.Companion, V(39.6f, 0f, 3.4f), new Vector3(-0.5f, 0f, -1f));
        Post(TownPostKind.Companion, V(28.4f, 0f, 2.6f), new Vector3(0.5f, 0f, -1f));
        Post(TownPostKind.Companion, V(35.2f, 0f, 1.2f), Vector3.back);
        Spot(V(37f, 0f, 3.4f), Vector3.forward); Spot(V(32.5f, 0f, 1.4f), new Vector3(-0.4f, 0f, 1f));

        var smithy = new SiegeRect(-20f, -9f, -52f, -45f);
        Smithy(b, props, smithy);
        Spot(V(-6.8f, 0f, smithy.CenterZ + 1.5f), Vector3.left);

        BuildMarket(props, details);
        BuildTownHouses(b, props);
        BuildStreetFurniture(props, details);

        Emit("Town buildings", b, Root.transform, true, true);
        Emit("Town cloth", details, Root.transform, true, true);
        Emit("Town props", props, Root.transform, true, false);
    }

    /// <summary>
    /// When facing is mostly along X, the front runs along Z, so frontage and depth swap. Facing
    /// back (0, 0, -1) gives frontage = X width.
    /// </summary>
    private void HouseFacing(Batch b, SiegeRect r, float height, Vector3 facing, int seed)
    {
        bool alongZ = Mathf.Abs(facing.x) > Mathf.Abs(facing.z);
        float frontage = alongZ ? r.MaxZ - r.MinZ : r.MaxX - r.MinX;
        float depth = alongZ ? r.MaxX - r.MinX : r.MaxZ - r.MinZ;
        HouseAt(b, V(r.CenterX, 0f, r.CenterZ), frontage, depth, height, facing, seed);
    }

    /// <summary>
    /// Builds the house in its own frame centred on the origin, then rotates and places it into b
    /// at centre.
    /// </summary>
    private void HouseAt(Batch b, Vector3 centre, float frontage, float depth, float height, Vector3 facing, int seed)
    {
        var local = new Batch();
        House(local, new SiegeRect(-frontage * 0.5f, frontage * 0.5f, -depth * 0.5f, depth * 0.5f), height, seed);
        // The grammar faces -Z (the walled side). Aim it at the centre with no
        // roll, or the roof tilts sideways the moment a ring house stops
        // facing a cardinal direction.
        EmitRotated(b, local, centre, Quaternion.LookRotation(-facing));
    }

    /// <summary>
    /// Iron arm runs 1.4 toward -Z. The 0.08-thick board hangs 0.55 below it, 1.1 out, and the two
    /// gold plates at ±0.05 sit just outside its ±0.04 faces.
    /// </summary>
    private static void TavernSign(Batch b, Vector3 at)
    {
        // Hung over the door, lettered board below.
        Beam(b, SiegeMat.Iron, at, at + V(0f, 0f, -1.4f), 0.06f, 0.06f);
        Box(b, SiegeMat.Planks, at + V(0f, -0.55f, -1.1f), V(0.08f, 0.8f, 1.1f));
        Box(b, SiegeMat.Gold, at + V(0.05f, -0.55f, -1.1f), V(0.03f, 0.4f, 0.4f));
        Box(b, SiegeMat.Gold, at + V(-0.05f, -0.55f, -1.1f), V(0.03f, 0.4f, 0.4f));
    }

    /// <summary>
    /// Blocks and records the footprint, then adds colliders that match the visible pieces. For
    /// example, the wall collider at MinX + 0.75, 0.9 wide, covers the back-wall block from MinX +
    /// 0.3 to + 1.2. The geometry is built after that.
    /// </summary>
    private void Smithy(Batch b, Batch props, SiegeRect r)
    {
        float h = 3.8f;
        Block(r);
        _townSolids.Add(r);
        BoxCollider("Smithy wall", V(r.MinX + 0.75f, h * 0.5f, r.CenterZ), V(0.9f, h, r.MaxZ - r.MinZ - 0.6f));
        BoxCollider("Smithy hearth", V(r.MinX + 2.6f, 1.6f, r.CenterZ), V(2.4f, 3.2f, 2.4f));
        BoxCollider("Smithy anvil", V(r.MaxX - 2.4f, 0.45f, r.CenterZ), V(0.7f, 0.9f, 1.1f));
        BoxCollider("Smithy barrels", V(r.CenterX, 0.5f, r.MaxZ - 1f), V(2.6f, 1f, 1.4f));
        BoxCollider("Smithy rack", V(r.CenterX - 0.75f, 0.8f, r.MinZ + 0.7f), V(2f, 1.6f, 0.5f));
        Post(TownPostKind.Worker, V(r.MaxX - 1.3f, 0f, r.CenterZ), Vector3.left);

        // Open shed: posts, a roof, the back wall, the forge and its chimney,
        // the anvil, barrels and a rack of tools.
        foreach(float px in new[] { r.MinX + 0.3f, r.MaxX - 0.3f })
        {
            // Six posts: two rows in x, three in z, each with its own collider.
            foreach(float pz in new[] { r.MinZ + 0.3f, r.CenterZ, r.MaxZ - 0.3f })
            {
                Beam(b, SiegeMat.Timber, V(px, 0f, pz), V(px, h, pz), 0.28f, 0.28f);
                BoxCollider("Smithy post", V(px, h * 0.5f, pz), V(0.3f, h, 0.3f));
            }
        }
        // Roof is 1.2 larger than the footprint in each direction, a 0.6 overhang on every side.
        Roof(b, Stone ? SiegeMat.TileDark : SiegeMat.Thatch, V(r.CenterX, h, r.CenterZ), r.MaxX - r.MinX + 1.2f,
            r.MaxZ - r.MinZ + 1.2f, 2.4f, false, RoofSnow, true);
        Block(b, Stone ? SiegeMat.WallStone : SiegeMat.WallTimber, V(r.MinX + 0.3f, 0f, r.MinZ + 0.3f),
            V(r.MinX + 1.2f, h, r.MaxZ - 0.3f), false);
        var hearth = V(r.MinX + 2.6f, 0f, r.CenterZ);
        Block(b, SiegeMat.StoneDark, hearth + V(-1.2f, 0f, -1.2f), hearth + V(1.2f, 1f, 1.2f));
        Frustum(b, SiegeMat.Gold, hearth + V(0f, 1f, 0f), 0.8f, 0.2f, 0.5f, 8, false, false, 0f);
        // Chimney rises from the hearth top to 3.2 above the eaves.
        Block(b, SiegeMat.StoneDark, hearth + V(-0.7f, 1f, -0.7f), hearth + V(0.7f, h + 3.2f, 0.7f), false);
        var anvil = V(r.MaxX - 2.4f, 0f, r.CenterZ);
        Block(props, SiegeMat.Logs, anvil + V(-0.35f, 0f, -0.35f), anvil + V(0.35f, 0.6f, 0.35f));
        Block(props, SiegeMat.Iron, anvil + V(-0.25f, 0.6f, -0.55f), anvil + V(0.25f, 0.9f, 0.55f));
        Frustum(props, SiegeMat.Iron, anvil + V(0f, 0.75f, 0.55f), 0.16f, 0f, 0.01f, 6, false, false, 0f);
        Barrels(props, V(r.CenterX, 0f, r.MaxZ - 1.2f), 5);
        // Four tools 0.5 apart, each leaning from MinZ + 0.8 at the foot to MinZ + 0.5 at the top
        // and tapering from 0.06 to 0.02.
        for(int i = 0; i < 4; i++)
            Beam(props, SiegeMat.Iron, V(r.CenterX - 1.5f + i * 0.5f, 0.1f, r.MinZ + 0.8f), V(r.CenterX - 1.5f + i * 0.5f, 1.6f, r.MinZ + 0.5f), 0.06f, 0.02f);
    }

    /// <summary>
    /// Well at the origin with four spots on the diagonals, 3.3 out, facing it. Eight stalls sit on
    /// a 11.5 ring at 22.5° + k × 45°, facing the centre. Four jittered groups of three spots stand
    /// at 6.2, and four trees at 18.5 on the diagonals.
    /// </summary>
    private void BuildMarket(Batch props, Batch cloth)
    {
        var well = RectAt(0f, 0f, 3.2f, 3.2f);
        Solid("Well", well, 3f);
        Well(props, well);
        for(int q = 0; q < 4; q++)
        {
            float baseAng = q * Mathf.PI * 0.5f + Mathf.PI * 0.25f;
            var outward = new Vector3(Mathf.Sin(baseAng), 0f, Mathf.Cos(baseAng));
            Spot(outward * 3.3f, -outward, true);
        }
        for(int i = 0; i < 8; i++)
        {
            float ang = (i + 0.5f) * Mathf.PI * 2f / 8f;
            var position = V(Mathf.Sin(ang) * 11.5f, 0f, Mathf.Cos(ang) * 11.5f);
            var facing = -position.normalized;
            MarketStall(props, cloth, position, facing, i);
        }
        for(int q = 0; q < 4; q++)
        {
            // Each group's angle is shifted by (TownHash - 0.5) × 0.4 radians so the groups do not
            // sit on exact diagonals.
            float baseAng = q * Mathf.PI * 0.5f + Mathf.PI * 0.25f
                + (TownHash(q, 96) - 0.5f) * 0.4f;
            var outward = new Vector3(Mathf.Sin(baseAng), 0, Mathf.Cos(baseAng));
            var groupBase = outward * 6.2f;
            for(int p = 0; p < 3; p++)
            {
                float ang = p * Mathf.PI * 2f / 3f + baseAng;
                var position = groupBase
                    + new Vector3(Mathf.Sin(ang), 0, Mathf.Cos(ang)) * 0.9f;
                // Each spot faces its group's centre, so the three stand in a small circle.
                Spot(position, groupBase - position, true);
            }
        }
        for(int n = 0; n < 4; n++)
        {
            float ang = (n + 0.5f) * Mathf.PI * 0.5f;
            var position = V(Mathf.Sin(ang) * 18.5f, 0, Mathf.Cos(ang) * 18.5f);
            PlantTree(props, position, 6f + TownHash(n, 51) * 2f, TownSeed(52 + n));
            // A trunk you can't walk through.
            BoxCollider("Square tree " + n, position + V(0f, 2f, 0f), V(0.8f, 4f, 0.8f));
        }
    }

    /// <summary>
    /// Local frame via P: +Z points along facing toward the customers and -Z is the merchant's
    /// side. The canopy drops from 2.95 at the back to 2.55 at the front.
    /// </summary>
    private void MarketStall(Batch b, Batch cloth, Vector3 at, Vector3 facing, int seed)
    {
        var rotation = Quaternion.LookRotation(facing);
        Vector3 P(float x, float h, float z) => at + rotation * V(x, h, z);
        RotatedBoxCollider("Stall " + seed, P(0f, 0.55f, 0.2f),
            V(3.6f, 1.1f, 1.2f), rotation);
        RotatedBox(b, SiegeMat.Planks, P(0f, 0.95f, 0.2f), V(3.6f, 0.12f, 1.2f), rotation);
        RotatedBox(b, SiegeMat.Planks, P(0f, 0.45f, 0.75f), V(3.6f, 0.9f, 0.08f), rotation);
        // Four corner posts, the back pair taller so the canopy slopes down
        // toward the customers.
        foreach(float px in new[] { -1.7f, 1.7f })
        {
            // Front posts at z 0.75 are 2.6 tall and back posts at -1.6 are 2.9.
            foreach(float pz in new[] { 0.75f, -1.6f })
            {
                Beam(b, SiegeMat.Timber, P(px, 0f, pz), P(px, pz > 0 ? 2.6f : 2.9f, pz), 0.12f, 0.12f);
            }
        }
        // The canopy in alternating stripes, each ending in a pointed flap
        // over the front of the stall.
        for(int v = 0; v < 6; v++)
        {
            // Six 0.65-wide stripes cover x -1.95 to 1.95. The flap tip hangs 0.35 below the front
            // edge midpoint.
            float x0 = -1.95f + v * 0.65f;
            float x1 = x0 + 0.65f;
            var stripe = v % 2 == 0 ? SiegeMat.Cloth : SiegeMat.ClothDark;
            var backLeft = P(x0, 2.95f, -1.8f);
            var backRight = P(x1, 2.95f, -1.8f);
            var frontLeft = P(x0, 2.55f, 1.25f);
            var frontRight = P(x1, 2.55f, 1.25f);
            var tip = (frontLeft + frontRight) * 0.5f + Vector3.down * 0.35f;
            Face(cloth, stripe, Vector3.up, backLeft, frontLeft, frontRight, backRight);
            Face(cloth, stripe, Vector3.down, backLeft, frontLeft, frontRight, backRight);
            Face(cloth, stripe, facing, frontLeft, frontRight, tip, null);
            Face(cloth, stripe, -facing, frontLeft, frontRight, tip, null);
        }
        // Goods on the table, seeded per stall.
        for(int g = 0; g < 4; g++)
        {
            var center = P(-1.2f + g * 0.8f, 1.12f, 0.2f);
            // (seed + g) % 4 cycles through the four cases, so each stall shows all four kinds in
            // a seed-shifted order; seed 1 gives cases 1, 2, default, 0. Case 2 also picks its
            // material by seed parity.
            switch((seed + g) % 4)
            {
                case 0: Box(b, SiegeMat.Hay, center, V(0.5f, 0.22f, 0.5f)); break;
                case 1: Frustum(b, SiegeMat.Canvas, center - V(0, 0.1f, 0), 0.22f, 0.16f, 0.45f, 7, true, false, 0f); break;
                case 2: Box(b, (seed % 2) == 0 ? SiegeMat.Gold : SiegeMat.Shield, center, V(0.5f, 0.18f, 0.4f)); break;
                default: Frustum(b, SiegeMat.Plaster, center - V(0, 0.1f, 0), 0.18f, 0.12f, 0.35f, 8, true, false, 0f); break;
            }
        }
        // Two crates of stock on the merchant's side, the top one turned.
        RotatedBox(b, SiegeMat.Planks,
            P(1.1f, 0.4f, -1.05f), V(0.8f, 0.8f, 0.8f), rotation);
        RotatedBox(b, SiegeMat.Planks,
            P(1.05f, 1.07f, -1.05f), V(0.55f, 0.55f, 0.55f),
            rotation * Quaternion.Euler(0f, 20f, 0f));
        // One collider covers both crates, 1.1 high, centred at 0.55.
        RotatedBoxCollider("Stall stock", P(1.1f, 0.55f, -1.05f),
            V(0.9f, 1.1f, 0.9f), rotation);
        // Only the back posts get colliders; the front posts at z 0.75 already fall inside the
        // stall collider, which spans -0.4 to 0.8.
        foreach(float px in new[] { -1.7f, 1.7f })
            RotatedBoxCollider("Stall post", P(px, 1.4f, -1.6f),
                V(0.2f, 2.8f, 0.2f), rotation);
        Post(TownPostKind.Merchant, P(-0.7f, 0f, -1.05f), facing);
        // Customer spot sits 1.75 in front of the stall, facing it, with x shifted by
        // TownHash(seed, 62) from -0.5.
        Spot(P(-0.5f + TownHash(seed, 62), 0, 1.75f), -facing, true);
    }
}
