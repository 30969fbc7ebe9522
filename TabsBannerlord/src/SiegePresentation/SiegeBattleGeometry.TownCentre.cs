/*
 * Lays out the town inside the siege map: a gatehouse on the wall at z equal to minus the layout
 * apothem, then the town centre with its keep hall, temple, tavern, smithy, market square and rows
 * of houses. Each builder fills Batch objects through shared geometry helpers and hands them to
 * Emit under Root, registering colliders, Solid footprints, Post and Spot markers as it goes.
 * BuildTownCentre reserves streets and plazas with the single-argument Block before it calls
 * BuildTownHouses, whose HouseRow loops reject any rectangle that Blocked or InsideTown rules out.
 * The _houses counter, reset in BuildTownHouses, feeds every house seed, so the order of the row
 * calls decides which seed each house gets.
 */
using System;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation;

public sealed partial class SiegeBattleGeometry : IDisposable
{
    /// <summary>
    /// Builds two towers flanking a passage 2 * gw = 6.4 wide, whose outer face is minZ and inner
    /// face maxZ. On stone sites the passage is topped by an arch, otherwise by a timber loft.
    /// Heights key off spring (6.5), where the arch crown and the loft floor sit, and top, which is
    /// WallHeight plus 4.5 on stone or 3.5 on timber. Body, details and torch props go into three
    /// batches that are emitted separately.
    /// </summary>
    void BuildTownGate()
    {
        Batch body = new(), details = new(), props = new();
        // The flag is raised for timber sites only and stays set while the body and details
        // batches are emitted; it is cleared before the torches batch goes out.
        _timberRetint = !Stone;
        float z = -TownLayout.Apothem(Castle), arch = 3f, gw = 3.2f, spring = 6.5f;
        float top = WallHeight + (Stone ? 4.5f : 3.5f);
        // The passage is arch + 3 = 6 deep, starting StoneDoorHalf outside the wall line z; thick
        // is each tower's width across x.
        float height = arch + 3f, thick = 4.5f, minZ = z - StoneDoorHalf, maxZ = minZ + height;
        foreach (float side in new[] { -1f, 1f })
        {
            // For side -1 the tower covers x from -7.7 to -3.2, and for side 1 from 3.2 to 7.7, so
            // both towers meet the passage at ±gw.
            SiegeRect pier = side < 0 ? new SiegeRect(-gw - thick, -gw, minZ, maxZ) : new SiegeRect(gw, gw + thick, minZ, maxZ);
            // One collider covers each whole tower from the ground to top, on either material.
            BoxCollider("Gate tower " + side, V(pier.CenterX, top * 0.5f, pier.CenterZ), V(thick, top, height), null);
            if (Stone)
            {
                Block(body, _wallMat, V(pier.MinX, 0f, pier.MinZ), V(pier.MaxX, top, pier.MaxZ), false);
                // Merlons along the front and back edges of the tower top.
                for (float tx = pier.MinX + 0.6f; tx < pier.MaxX - 0.3f; tx += 2.2f)
                    foreach (float face in new[] { pier.MinZ + 0.3f, pier.MaxZ - 0.3f })
                        Box(details, _wallMat, V(tx, top + 0.6f, face), V(1.1f, 1.2f, 0.6f), false);
                Box(details, SiegeMat.Shadow, V(pier.CenterX, top - 4f, pier.MinZ - 0.05f), V(0.4f, 1.6f, 0.06f), false);
                // Stones go on both long faces. The outer run starts at MinX/MinZ, heading +x with
                // its normal toward -z, and the inner run starts at MaxX/MaxZ, heading -x and
                // facing +z. Seeds are 9199/9201 and 9299/9301, so the two towers differ.
                WallStones(body, V(pier.MinX, 0.5f, pier.MinZ), Vector3.right, Vector3.up, Vector3.back, thick, top - 1.1f, 9200 + (int)side, 0.42f, _ => false, 0.3f, 1.3f, SiegeMat.WallStone);
                WallStones(body, V(pier.MaxX, 0.5f, pier.MaxZ), Vector3.left, Vector3.up, Vector3.forward, thick, top - 1.1f, 9300 + (int)side, 0.42f, _ => false, 0.3f, 1.3f, SiegeMat.WallStone);
            }
            else
            {
                // The four points trace the tower footprint for the stacked log courses; the seed
                // works out to 9650 for side -1 and 9750 for side 1.
                TabsLogCourses(body, new[] { V(pier.MinX, 0f, pier.MinZ), V(pier.MaxX, 0f, pier.MinZ), V(pier.MaxX, 0f, pier.MaxZ), V(pier.MinX, 0f, pier.MaxZ) }, top, 0.30f, 9700 + (int)side * 50, 0.62f, 0.30f, false);
                TabsThatchPyramid(body, V(pier.CenterX, top, pier.CenterZ), height * 0.5f + 0.4f, StoneDoorSpring, 9800 + (int)side);
            }
            // One banner hangs on the outer face and one on the inner face, standing further out
            // on timber towers (0.45) than on stone ones (0.25).
            float off = Stone ? 0.25f : 0.45f;
            Banner(details, V(pier.CenterX, top - 1.2f, pier.MinZ - off), 2.4f, 4.2f, Vector3.back);
            Banner(details, V(pier.CenterX, top - 1.2f, pier.MaxZ + off), 2.4f, 4.2f, Vector3.forward);
            // Each tower gets two torches on its passage side at x = ±3.9: the one at minZ faces
            // outward (back), the one at maxZ faces into town.
            foreach (float fz in new[] { minZ, maxZ })
                Torch(details, props, V(side * (gw + 0.7f), 3.2f, fz), fz < maxZ ? Vector3.back : Vector3.forward);
        }
        // The lintel collider fills the passage width only from spring to top, which leaves the
        // space below spring clear.
        BoxCollider("Gate lintel", V(0f, (spring + top) * 0.5f, (minZ + maxZ) * 0.5f), V(gw * 2f, top - spring, height), null);
        if (Stone)
        {
            Block(body, _wallMat, V(-gw, spring, minZ), V(gw, top, maxZ), true);
            // The arch is a half circle of radius gw centred at height arcLift = 6.5 - 3.2 = 3.3,
            // so its crown reaches exactly spring.
            float arcLift = spring - gw;
            const int steps = 12;
            // Twelve 15° segments run from the left springing (a = 0, x = -gw) to the right one (a
            // = π, x = gw). Each segment fans a triangle from the upper corner of its half, (-gw,
            // spring) for k < 6 and (gw, spring) after, filling the spandrel on the outer face at
            // minZ and on the inner face at minZ + ArchDepth.
            for (int k = 0; k < steps; k++)
            {
                float a0 = Mathf.PI * k / steps, a1 = Mathf.PI * (k + 1) / steps;
                float side = k < steps / 2 ? -gw : gw;
                Vector3 q(float a, float depthZ) => V(-gw * Mathf.Cos(a), arcLift + gw * Mathf.Sin(a), depthZ);
                Face(body, _wallMat, Vector3.back, V(side, spring, minZ), q(a0, minZ), q(a1, minZ), null);
                Face(body, _wallMat, Vector3.forward, V(side, spring, minZ + ArchDepth), q(a0, minZ + ArchDepth), q(a1, minZ + ArchDepth), null);
                // cz points from the arc at the segment's mid angle back toward the arc centre,
                // giving the soffit quad between the two faces an inward normal. At k = 5 the mid
                // angle is 82.5°, so cz points nearly straight down.
                Vector3 cz = V(0f, arcLift, 0f) - V(-gw * Mathf.Cos((a0 + a1) * 0.5f), arcLift + gw * Mathf.Sin((a0 + a1) * 0.5f), 0f);
                Face(body, _wallMat, cz, q(a0, minZ), q(a1, minZ), q(a1, minZ + ArchDepth), q(a0, minZ + ArchDepth));
            }
            ArchStones(details, _trimMat, V(0f, arcLift, minZ), Vector3.left, Vector3.up, Vector3.back, gw, 0.75f, 11, 61);
            // Jamb stones climb each side of the opening in 1.1 steps up to the springing,
            // alternating in width: 0.82 for the course at by = 0 and 0.64 for the one at 1.1.
            foreach (float side in new[] { -1f, 1f })
                for (float by = 0f; by < arcLift - 0.1f; by += 1.1f)
                    OBox(details, _trimMat, V(side * (gw + 0.32f), by + 0.5f, minZ - StoneBevel), Vector3.right, Vector3.up, Vector3.back, V(0.64f + (by % 2.2f < 1f ? 0.18f : 0f), 1f, 0.2f), false);
        }
        else
        {
            // wHt is the board wall height from the loft floor at spring up to one unit below top;
            // the back wall repeats the same value inline.
            float wHt = top - 1f - spring;
            TimberBoardWall(body, V(0f, spring + wHt * 0.5f, minZ), Vector3.right, Vector3.back, gw * 2f, wHt, 0.3f, 9850, 0f);
            TimberBoardWall(body, V(0f, spring + wHt * 0.5f, maxZ), Vector3.right, Vector3.forward, gw * 2f, top - 1f - spring, 0.3f, 9851, 0f);
            // The loft deck sits just above spring, inset 0.15 from both faces, and the dark plane
            // at top - 1.06 closes the loft from above.
            TabsDeck(body, -gw, gw, minZ + 0.15f, maxZ - 0.15f, spring + 0.12f, true, 9852, 0.5f, 0.12f);
            PFace(body, Pal(FrameToneDark), Vector3.up, V(-gw, top - 1.06f, minZ), V(gw, top - 1.06f, minZ), V(gw, top - 1.06f, maxZ), V(-gw, top - 1.06f, maxZ));
            // Logs across the front and back at spring overhang the passage by 0.4 on each side.
            TabsLog(body, V(-gw - 0.4f, spring, minZ - 0.3f), V(gw + 0.4f, spring, minZ - 0.3f), 0.32f, 9853, 8, true, true);
            TabsLog(body, V(-gw - 0.4f, spring, maxZ + 0.3f), V(gw + 0.4f, spring, maxZ + 0.3f), 0.32f, 9854, 8, true, true);
        }
        // Iron portcullis bars just inside the arch.
        for (float lx = -gw + 0.4f; lx < gw - 0.2f; lx += 0.65f)
            Beam(details, SiegeMat.Iron, V(lx, spring - 1.1f, minZ + 1f), V(lx, spring + 0.2f, minZ + 1f), 0.09f, 0.09f);
        // The bars stand at x = -2.8, -2.15 and so on up to 2.4, stepping 0.65 while below 3.0,
        // one unit inside the outer face. This rod runs across the full passage width at that same
        // depth.
        Beam(details, SiegeMat.Iron, V(-gw, spring - ArchDepth, minZ + 1f), V(gw, spring - ArchDepth, minZ + 1f), 0.08f, 0.08f);
        // The inner door leaves at the back of the passage, with iron straps.
        foreach (float side in new[] { -1f, 1f })
        {
            // bolt is the hinge end of each leaf, 0.1 in from the passage wall and 0.2 in front of
            // the inner face. Each leaf runs gw - 0.2 = 3.0 back toward the gate front, so both
            // leaves lie along the side walls, not across the passage. On stone sites the 0.18
            // leaf thickness always extends toward the passage centre.
            Vector3 bolt = V(side * (gw - 0.1f), 0f, maxZ - 0.2f);
            if (Stone)
                Block(details, SiegeMat.Planks, bolt + V(side < 0 ? 0f : -0.18f, 0f, -gw + 0.2f), bolt + V(side < 0 ? 0.18f : 0f, spring - 0.4f, 0f), false);
            else
                TimberBoardWall(details, bolt + V(-side * 0.09f, (spring - 0.4f) * 0.5f, (-gw + 0.2f) * 0.5f), Vector3.forward, V(-side, 0f, 0f), gw - 0.2f, spring - 0.4f, 0.18f, 9860 + (int)side, 0f);
            // Straps start at ScaffoldHeight and repeat every 2 while below spring - 0.6, so if
            // ScaffoldHeight were 5.9 or more no strap would be placed.
            for (float fy = ScaffoldHeight; fy < spring - 0.6f; fy += 2f)
                Box(details, SiegeMat.Iron, bolt + V(-side * 0.1f, fy, -gw * 0.5f), V(0.06f, 0.14f, gw - 0.4f), false);
        }
        // Only the details batch, which holds the banners, is emitted with bannerCloth set.
        Emit("Town gatehouse", body, Root.transform, shadows: true, bannerCloth: false);
        Emit("Town gate details", details, Root.transform, shadows: true, bannerCloth: true);
        _timberRetint = false;
        Emit("Town gate torches", props, Root.transform, shadows: false, bannerCloth: false);
        foreach (float side in new[] { -1f, 1f })
        {
            // Each side posts one guard inside town, 1.6 behind maxZ, facing mostly inward with a
            // slight turn toward the centre line, and one outside, 1.6 before minZ, facing away
            // from the wall.
            Post(TownPostKind.Guard, V(side * (gw + 1.2f), 0f, maxZ + 1.6f), Vector3.forward * 0.3f + Vector3.right * -side * 0.7f);
            Post(TownPostKind.Guard, V(side * (gw + 1.2f), 0f, minZ - 1.6f), Vector3.back);
        }
    }

    /// <summary>
    /// The keep front line; the forecourt, guards, statues and flagpoles are all placed relative to
    /// it.
    /// </summary>
    float KeepFront => 35f;

    /// <summary>
    /// Places the fixed landmarks first, then the generated market, houses and street furniture,
    /// and emits everything in three batches.
    /// </summary>
    void BuildTownCentre()
    {
        Batch tall = new(), cloth = new(), props = new();
        float inner = TownLayout.Apothem(false) - 3f;
        // These reservations come before BuildTownHouses, whose rows skip rectangles Blocked
        // rejects. They cover the main street (9 wide, from the gate plaza to KeepFront), the
        // cross street (8 wide, out to towerEdge), the square around the origin, the forecourt (x
        // ±16, z 25 to 35) and the gate plaza.
        Block(new SiegeRect(-4.5f, 4.5f, -inner - 4f, KeepFront));
        float towerEdge = inner - RingHouseDepth - 0.4f;
        Block(new SiegeRect(-towerEdge, towerEdge, -4, 4));
        Block(RectAt(0f, 0f, 33f, 33f));
        Block(new SiegeRect(-16, 16, KeepFront - 10, KeepFront));
        Block(new SiegeRect(-9, 9, -inner - 4, -inner + 9));
        SiegeRect temple = new(-13f, 13f, KeepFront, KeepFront + 18f);
        // The rect named temple is the keep hall footprint, 26 wide and 18 deep behind KeepFront;
        // the last argument is 18 on stone sites and 9 otherwise.
        KeepHall(tall, temple, Stone ? 18 : 9);
        // The gaol sits on the +x side of the hall rect with a 2.5 gap (13 to 15.5), and
        // WallOffFromKeep then separates the two.
        SiegeRect gaol = new(15.5f, 23.5f, KeepFront + 6f, KeepFront + 16f);
        Gaol(tall, gaol, true);
        WallOffFromKeep(tall, gaol);
        foreach (float side in new[] { -1f, 1f })
        {
            // Both guards stand just outside the keep doorway, clear of the opening.
            Post(TownPostKind.Guard, V(side * (StoneKeepWall + 1.7f), 0f, KeepFront - StoneDoorHalf), Vector3.back);
            // On each side: a flagpole, a statue made solid over a 2 by 2 footprint to height 5,
            // and a spot 2.6 in front of the statue facing it.
            FlagPole(cloth, V(side * 12.5f, 0f, KeepFront - 8.5f), 9f, 2f, Vector3.back);
            ArenaStatue(props, V(side * 8f, 0f, KeepFront - 6f), Vector3.back, 70 + (int)side);
            Solid("Statue " + side, RectAt(side * 8, KeepFront - 6, 2f, 2f), 5f);
            Spot(V(side * 8f, 0f, KeepFront - 8.6f), Vector3.forward, false);
        }
        // The rect named cathedral carries the solid named Temple, west of the square at x -42 to
        // -28, facing -z. The priest stands in front of it, and the two spots there face back
        // toward it.
        SiegeRect cathedral = new(-42f, -28f, 7f, 25f);
        Solid("Temple", cathedral, 10f);
        Temple(tall, cathedral, Vector3.back);
        Post(TownPostKind.Priest, V(-35f, 0f, 5.6f), Vector3.back);
        Spot(V(-37.5f, 0f, 4.9f), Vector3.forward, false);
        Spot(V(-32.5f, 0f, 4.9f), Vector3.forward, false);
        SiegeRect tavern = new(28.5f, 40.5f, 4.6f, 14.6f);
        Solid("Tavern", tavern, 7.5f);
        // Facing -z has no x part, so HouseFacing takes the frontage along x, giving a house 12
        // wide and 10 deep.
        HouseFacing(tall, tavern, 7.5f, Vector3.back, TownSeed(41));
        TavernSign(cloth, V(34.5f, 4.2f, 4.2f));
        // The bard and three companions stand in front of the tavern facing away from it, while
        // the two spots face back toward it.
        Post(TownPostKind.Bard, V(31.5f, 0f, StoneDoorSpring), Vector3.back);
        Post(TownPostKind.Companion, V(39.6f, 0f, 3.4f), new Vector3(-0.5f, 0f, -1f));
        Post(TownPostKind.Companion, V(28.4f, 0f, 2.6f), new Vector3(0.5f, 0f, -1f));
        Post(TownPostKind.Companion, V(35.2f, 0f, 1.2f), Vector3.back);
        Spot(V(37f, 0f, 3.4f), Vector3.forward, false);
        Spot(V(32.5f, 0f, 1.4f), new Vector3(-0.4f, 0f, 1f), false);
        SiegeRect smithy = new(-20f, -9f, -52f, -45f);
        Smithy(tall, props, smithy);
        // The spot sits at x = -6.8, 2.2 beyond the smithy's +x edge (MaxX = -9), facing -x into
        // the shed.
        Spot(V(-6.8f, 0f, smithy.CenterZ + StoneDoorHalf), Vector3.left, false);
        BuildMarket(props, cloth);
        BuildTownHouses(tall, props);
        BuildStreetFurniture(props, cloth);
        Emit("Town buildings", tall, Root.transform, shadows: true, bannerCloth: true);
        Emit("Town cloth", cloth, Root.transform, shadows: true, bannerCloth: true);
        Emit("Town props", props, Root.transform, shadows: true, bannerCloth: false);
    }

    /// <summary>
    /// Converts a world-aligned rect into frontage and depth for HouseAt. When facing points mostly
    /// along x, the frontage is the rect's z length; otherwise it is the x length.
    /// </summary>
    void HouseFacing(Batch b, SiegeRect r, float height, Vector3 facing, int seed)
    {
        bool lengthZ = Mathf.Abs(facing.x) > Mathf.Abs(facing.z);
        float frontage = lengthZ ? r.MaxZ - r.MinZ : r.MaxX - r.MinX, depth = lengthZ ? r.MaxX - r.MinX : r.MaxZ - r.MinZ;
        HouseAt(b, V(r.CenterX, 0f, r.CenterZ), frontage, depth, height, facing, seed);
    }

    /// <summary>
    /// Builds the house in its own batch centred on the origin, frontage along local x and depth
    /// along local z, then merges it into b at centre. LookRotation(-facing) turns local +z toward
    /// -facing, so the house's local -z side ends up pointing along facing.
    /// </summary>
    void HouseAt(Batch b, Vector3 centre, float frontage, float depth, float height, Vector3 facing, int seed)
    {
        Batch local = new();
        House(local, new SiegeRect(-frontage * 0.5f, frontage * 0.5f, -depth * 0.5f, depth * 0.5f), height, seed);
        EmitRotated(b, local, centre, Quaternion.LookRotation(-facing));
    }

    /// <summary>
    /// An iron arm runs 1.4 toward -z from at, with a plank board hanging 0.55 below it near the
    /// end and a gold square on each face of the board (x ±0.05).
    /// </summary>
    static void TavernSign(Batch b, Vector3 at)
    {
        Beam(b, SiegeMat.Iron, at, at + V(0, 0, -1.4f), 0.06f, 0.06f);
        Box(b, SiegeMat.Planks, at + V(0, -0.55f, -1.1f), V(0.08f, 0.8f, 1.1f), false);
        Box(b, SiegeMat.Gold, at + V(0.05f, -0.55f, -1.1f), V(0.03f, 0.4f, 0.4f), false);
        Box(b, SiegeMat.Gold, at + V(-0.05f, -0.55f, -1.1f), V(0.03f, 0.4f, 0.4f), false);
    }

    /// <summary>
    /// Builds an open shed on r: a solid wall on the MinX side, a hearth and chimney beside it, an
    /// anvil near MaxX, and barrels and a tool rack at the z ends. The rect is reserved with Block
    /// and also added to _townSolids directly, and each collider follows one of the pieces drawn
    /// below.
    /// </summary>
    void Smithy(Batch b, Batch props, SiegeRect r)
    {
        float h = 3.8f;
        Block(r); _townSolids.Add(r);
        BoxCollider("Smithy wall", V(r.MinX + 0.75f, h * 0.5f, r.CenterZ), V(0.9f, h, r.MaxZ - r.MinZ - 0.6f), null);
        BoxCollider("Smithy hearth", V(r.MinX + 2.6f, 1.6f, r.CenterZ), V(2.4f, 3.2f, 2.4f), null);
        BoxCollider("Smithy anvil", V(r.MaxX - 2.4f, 0.45f, r.CenterZ), V(0.7f, 0.9f, 1.1f), null);
        BoxCollider("Smithy barrels", V(r.CenterX, 0.5f, r.MaxZ - 1f), V(2.6f, 1f, 1.4f), null);
        BoxCollider("Smithy rack", V(r.CenterX - 0.75f, 0.8f, r.MinZ + 0.7f), V(2f, 1.6f, 0.5f), null);
        Post(TownPostKind.Worker, V(r.MaxX - 1.3f, 0f, r.CenterZ), Vector3.left);
        // Six timber posts: two lines at MinX + 0.3 and MaxX - 0.3, each with posts at both z ends
        // and the middle.
        foreach (float x in new[] { r.MinX + 0.3f, r.MaxX - 0.3f })
            foreach (float z in new[] { r.MinZ + 0.3f, r.CenterZ, r.MaxZ - 0.3f })
            {
                Beam(b, SiegeMat.Timber, V(x, 0f, z), V(x, h, z), 0.28f, 0.28f);
                BoxCollider("Smithy post", V(x, h * 0.5f, z), V(0.3f, h, 0.3f), null);
            }
        // halfSpan is half the width less 0.3, which is 5.2 for the smithy. The seed mixes the
        // rect corner: MinX -20 and MinZ -52 sum to -816, which masks to 208, giving 4308. The
        // mask keeps every seed within 4100 to 5123 whatever the sign.
        ShedRoof(b, r, h, (r.MaxX - r.MinX) * 0.5f - 0.3f, 2.2f, 0.9f, 0.6f, (((int)(r.MinX * 7 + r.MinZ * 13)) & 1023) + 4100);
        if (Stone)
        {
            // The stone slab spans 0.3 to 1.2 from MinX, the same span as the Smithy wall
            // collider; the timber branch centres its log wall on that collider's line at 0.75.
            Block(b, SiegeMat.Stone, V(r.MinX + 0.3f, 0f, r.MinZ + 0.3f), V(r.MinX + 1.2f, h, r.MaxZ - 0.3f), false);
        }
        else
        {
            TabsLogWall(b, V(r.MinX + 0.75f, 0f, r.MinZ + 0.3f), V(r.MinX + 0.75f, 0f, r.MaxZ - 0.3f), h, 0.30f, 9900 + (int)(r.MinZ * 3));
        }
        Vector3 hearth = V(r.MinX + 2.6f, 0f, r.CenterZ);
        Block(b, SiegeMat.StoneDark, hearth + V(-1.2f, 0f, -1.2f), hearth + V(1.2f, 1f, 1.2f), false);
        Frustum(b, SiegeMat.Gold, hearth + V(0f, 1f, 0f), 0.8f, 0.2f, 0.5f, 8, false, false, 0f);
        // The chimney rises from the hearth to h + 3.2 = 7.0, that is 3.2 above h.
        Block(b, SiegeMat.StoneDark, hearth + V(-0.7f, 1f, -0.7f), hearth + V(0.7f, h + 3.2f, 0.7f), false);
        Vector3 anvil = V(r.MaxX - 2.4f, 0f, r.CenterZ);
        // The anvil is a log stump 0.6 high with an iron block on top and a small iron cone at its
        // +z end.
        TabsLog(props, anvil, anvil + V(0f, 0.6f, 0f), 0.38f, 9950, 8, false, true);
        Block(props, SiegeMat.Iron, anvil + V(-0.25f, 0.6f, -0.55f), anvil + V(0.25f, 0.9f, 0.55f), false);
        Frustum(props, SiegeMat.Iron, anvil + V(0f, 0.75f, 0.55f), 0.16f, 0f, 0.01f, 6, false, false, 0f);
        Barrels(props, V(r.CenterX, 0f, r.MaxZ - 1.2f), 5);
        // Four iron rods, 0.5 apart starting at CenterX - 1.5, lean from MinZ + 0.8 at the foot to
        // MinZ + 0.5 at the top, within the Smithy rack collider centred at CenterX - 0.75.
        for (int i = 0; i < 4; i++)
            Beam(props, SiegeMat.Iron, V(r.CenterX - 1.5f + i * 0.5f, 0.1f, r.MinZ + 0.8f), V(r.CenterX - 1.5f + i * 0.5f, 1.6f, r.MinZ + 0.5f), StoneBevel, 0.02f);
    }

    /// <summary>Roof over an open-sided shed: tiles on stone sites, thatch elsewhere.</summary>
    void ShedRoof(Batch b, SiegeRect r, float h, float halfSpan, float rise, float eaves, float ends, int seed)
    {
        RoofCover cover = Stone ? RoofCover.Tiles : RoofCover.Thatch;
        // squash is a layer thickness (0.42 for thatch, 0.20 for tiles) divided by the cosine of
        // the pitch, which is that layer's height measured vertically. For the smithy, halfSpan
        // 5.2 and rise 2.2 give 5.646 / 5.2 ≈ 1.086, so thatch lifts the roof by 0.456 and tiles
        // by 0.217.
        float squash = (cover == RoofCover.Thatch ? 0.42f : 0.20f) * Mathf.Sqrt(halfSpan * halfSpan + rise * rise) / halfSpan;
        // The ridge runs along z for the full rect length, with the same ends value used at both
        // ends.
        RoofOn(b, new RoofSpec { Cover = cover, HalfSpan = halfSpan, Length = r.MaxZ - r.MinZ, Rise = rise, Eaves = eaves, EndsMin = ends, EndsMax = ends, Gable = SiegeMat.Planks, WindowRing = SiegeMat.Beam },
            V(r.CenterX, h + squash, r.CenterZ), false, seed);
    }

    void BuildMarket(Batch props, Batch cloth)
    {
        // The well at the centre of the square, with four standing spots around it.
        SiegeRect wRect = RectAt(0f, 0f, 3.2f, 3.2f);
        Solid("Well", wRect, 3f);
        Well(props, wRect);
        for (int dir = 0; dir < 4; dir++)
        {
            // The four spots lie on the diagonals (45°, 135°, 225°, 315°) at 3.3 from the centre,
            // clear of the 3.2 square well, each facing the well.
            float a = dir * Mathf.PI / 2 + Mathf.PI / 4;
            Vector3 d = V(Mathf.Sin(a), 0f, Mathf.Cos(a));
            Spot(d * 3.3f, -d, true);
        }
        // Eight stalls in a ring around the well, facing it.
        for (int i = 0; i < 8; i++)
        {
            // Stalls are offset half a step, at 22.5°, 67.5° and so on, 11.5 out, each facing the
            // well.
            float a = (i + 0.5f) * Mathf.PI * 2f / 8f;
            Vector3 at = V(Mathf.Sin(a) * 11.5f, 0f, Mathf.Cos(a) * 11.5f);
            Vector3 facing = -at.normalized;
            MarketStall(props, cloth, at, facing, i);
        }
        // Four small groups of standing spots, each facing its own centre.
        for (int i = 0; i < 4; i++)
        {
            // Each group centre lies on a diagonal at RingHouseDepth, turned by (TownHash - 0.5) *
            // 0.4 radians. Its three spots sit 0.9 from that centre at 120° intervals, each facing
            // the centre.
            float a = i * Mathf.PI / 2 + Mathf.PI / 4 + (TownHash(i, 96) - 0.5f) * 0.4f;
            Vector3 cross = V(Mathf.Sin(a) * RingHouseDepth, 0f, Mathf.Cos(a) * RingHouseDepth);
            for (int k = 0; k < 3; k++)
            {
                float ra = k * Mathf.PI * 2f / 3f + a;
                Vector3 off = cross + V(Mathf.Sin(ra), 0f, Mathf.Cos(ra)) * 0.9f;
                Spot(off, cross - off, true);
            }
        }
        // Four trees on the diagonals of the square.
        for (int i = 0; i < 4; i++)
        {
            // Trees stand on the diagonals at 18.5, drawn into _townTrees rather than a batch
            // passed in, each with a 4 high trunk collider.
            float a = (i + 0.5f) * Mathf.PI / 2f;
            Vector3 world = V(Mathf.Sin(a) * 18.5f, 0f, Mathf.Cos(a) * 18.5f);
            TabsTree(_townTrees, world, 6f + TownHash(i, 51) * 2f, TownSeed(52 + i), 2);
            BoxCollider("Square tree " + i, world + V(0f, 2f, 0f), V(0.8f, 4f, 0.8f), null);
        }
    }

    // One market stall: the booth, crates of stock at one end, a merchant behind the counter
    // and a customer spot in front.
    void MarketStall(Batch b, Batch cloth, Vector3 at, Vector3 facing, int seed)
    {
        // Lcl maps stall-local coordinates to world positions with local +z along facing, so the
        // customer side is +z and the merchant and stock sit at -z.
        Quaternion rotation = Quaternion.LookRotation(facing);
        Vector3 Lcl(float x, float y, float z) => at + rotation * V(x, y, z);
        RotatedBoxCollider("Stall " + seed, Lcl(0f, 0.55f, 0.2f), V(3.6f, 1.1f, 1.2f), rotation);
        TabsMarketStall(at, rotation, seed);
        // The stock is two plank cubes without VanillaProp, or two crate props scaled 1.6/1.8 and
        // 1.1/1.8 when it is set. Either way the smaller piece sits on the larger, turned 20°, and
        // the Stall stock collider covers both.
        if (VanillaProp == null)
        {
            RotatedBox(b, SiegeMat.Planks, Lcl(1.1f, 0.4f, -1.05f), V(0.8f, 0.8f, 0.8f), rotation);
            RotatedBox(b, SiegeMat.Planks, Lcl(1.05f, 1.07f, -1.05f), V(0.55f, 0.55f, 0.55f), rotation * Quaternion.Euler(0, 20f, 0));
        }
        else
        {
            AddProp(b, SceneryProp.Crate, 0, Lcl(1.1f, 0f, -1.05f), rotation, 1.6f / 1.8f, 0);
            AddProp(b, SceneryProp.Crate, 0, Lcl(1.05f, 0.8f, -1.05f), rotation * Quaternion.Euler(0, 20f, 0), 1.1f / 1.8f, 1);
        }
        RotatedBoxCollider("Stall stock", Lcl(1.1f, 0.55f, -1.05f), V(0.9f, 1.1f, 0.9f), rotation);
        // Two posts at local x ±1.7 behind the merchant, each 2.8 tall.
        foreach (float s in new[] { -1.7f, 1.7f })
            RotatedBoxCollider("Stall post", Lcl(s, 1.4f, -1.6f), V(0.2f, 2.8f, 0.2f), rotation);
        Post(TownPostKind.Merchant, Lcl(-0.7f, 0f, -1.05f), facing);
        // The customer spot stands 1.75 in front, shifted sideways by TownHash, facing back toward
        // the stall.
        Spot(Lcl(-0.5f + TownHash(seed, 62), 0f, 1.75f), -facing, true);
    }

    /// <summary>
    /// Reserves lane corridors, then places houses in a fixed order: ring houses in two passes,
    /// inner-street rows, rows beside the central lanes, outer rows, and back lots. Each house's
    /// seed comes from the running _houses count, so reordering these calls reseeds every later
    /// house.
    /// </summary>
    void BuildTownHouses(Batch b, Batch props)
    {
        float apothem = TownLayout.Apothem(false) - 3f;
        float houseLimit = apothem - 0.2f - RingHouseDepth - 4f;
        // Each lane line is kept clear in both directions, out to the house limit.
        foreach (float line in TownLanes)
        {
            float end = Mathf.Sqrt(houseLimit * houseLimit - line * line);
            Block(new SiegeRect(line - 2f, line + 2f, -end, end));
            Block(new SiegeRect(-end, end, line - 2f, line + 2f));
        }
        // The ring houses first, then the rows along the inner streets.
        _houses = 0;
        BuildRingHouses(b, props, true);
        BuildRingHouses(b, props, false);
        // The first rows sit on ±16.6, limited to -16.6 to 16.6 along the line. They grow away
        // from the centre, at most 22.9 - 16.6 - 0.4 = 5.9 deep, and face the square.
        float outer = 16.6f, inner = 22.9f, groundOuter = 27.1f, side = 4.6f, sideInner = 4.1f;
        foreach (float sign in new[] { -1f, 1f })
            foreach (bool alongZ in new[] { true, false })
                HouseRow(b, props, alongZ, sign * outer, -sign, inner - outer - 0.4f, 5.6f, apothem, -outer, outer);
        // Rows beside the central lanes.
        foreach (float sign in new[] { -1f, 1f })
        {
            // Rows beside the central lanes, at ±4.6 along z and ±4.1 along x, also grow outward
            // and face the lane, up to 9 deep.
            HouseRow(b, props, true, sign * side, -sign, 9f, 5.4f, apothem);
            HouseRow(b, props, false, sign * sideInner, -sign, 9f, 5.4f, apothem);
        }
        // Outer rows on both faces per quadrant.
        foreach (float sign in new[] { -1f, 1f })
            foreach (bool alongZ in new[] { true, false })
            {
                // At ±22.9 facingSign equals sign, so these houses extend inward from the line and
                // face outward; at ±27.1 they extend outward and face inward.
                HouseRow(b, props, alongZ, sign * inner, sign, 8.8f, 4.4f, apothem);
                HouseRow(b, props, alongZ, sign * groundOuter, -sign, 8.4f, 4.2f, apothem);
            }
        BuildBackLots(b, props, apothem);
    }

    // True when all four corners lie inside the town walls by the given margin.
    bool InsideTown(SiegeRect r, float margin) =>
        TownLayout.Inside(false, r.MinX, r.MinZ, margin) && TownLayout.Inside(false, r.MinX, r.MaxZ, margin)
        && TownLayout.Inside(false, r.MaxX, r.MinZ, margin) && TownLayout.Inside(false, r.MaxX, r.MaxZ, margin);

    /// <summary>Fills a row of houses along a road line. Each house shrinks until it fits inside the walls
    /// and clear of blocked ground, and the row stays within the given range.</summary>
    void HouseRow(Batch b, Batch props, bool alongZ, float line, float facingSign, float maxDepth, float minHeight, float inside, float from = float.MinValue, float to = float.MaxValue)
    {
        const float stride = 1.2f;
        // cursor walks along the line from the larger of -inside and from. Each pass either places
        // one house and jumps past it, or steps on by 1 when nothing fits.
        float cursor = Mathf.Max(-inside, from);
        while (cursor < Mathf.Min(inside, to))
        {
            int seed = TownSeed(1000 + _houses);
            // wanted is 5.4 + 3 × Hash(seed, 5), and depth is capped by maxDepth. With maxDepth
            // 5.9, only thickness 5.9 is tried, since the next value, 4.9, is below 5.
            float wanted = 5.4f + Hash(seed, 5) * 3.0f;
            float depth = Mathf.Min(maxDepth, 6.4f + Hash(seed, 6) * 2.8f);
            bool fits = false;
            float frontage = 0, thickness = 0;
            SiegeRect r = default;
            // Frontage shrinks by 1.2 and thickness by 1, trying the largest frontage first:
            // wanted 7.0 tries 7.0, then 5.8, and stops before 4.6. Any candidate that would pass
            // to is skipped.
            for (frontage = wanted; frontage >= 4.8f && !fits; frontage -= stride)
                for (thickness = depth; thickness >= 5.0f && !fits; thickness -= 1f)
                {
                    if (cursor + frontage > to)
                        continue;
                    // near is the back edge: the house extends thickness from the line on the side
                    // opposite facingSign, so its front lies on the line.
                    float near = line - facingSign * thickness;
                    r = alongZ
                        ? new SiegeRect(Mathf.Min(line, near), Mathf.Max(line, near), cursor, cursor + frontage)
                        : new SiegeRect(cursor, cursor + frontage, Mathf.Min(line, near), Mathf.Max(line, near));
                    fits = InsideTown(r, InnerMargin) && !Blocked(r);
                }
            if (!fits)
            {
                // No house fits here: step on and try again.
                cursor += 1f;
                continue;
            }
            // When a candidate fits, each for loop has already applied one more decrement before
            // its condition ends it. These additions restore the frontage and thickness r was
            // built with.
            frontage += stride;
            thickness += 1f;
            // _houses counts placed houses only, so a failed position retries at the next cursor
            // with the same seed.
            _houses++;
            // across runs along the row. Stores go on the front wall, 1.45 in from one end, only
            // for frontages over 6.8 with Hash(seed, 8) below 0.30. The kind passed is only 0 or
            // 1, so this path never yields the wood pile.
            Vector3 facing = alongZ ? V(facingSign, 0f, 0f) : V(0f, 0f, facingSign), across = alongZ ? Vector3.forward : Vector3.right;
            float height = minHeight + Hash(seed, 7) * 2.6f;
            Solid("House", r, height);
            HouseAt(b, V(r.CenterX, 0f, r.CenterZ), frontage, thickness, height, facing, seed);
            // Some houses keep stock against the wall that faces the road.
            if (Hash(seed, 8) < 0.30f && frontage > 6.8f)
                StoresAgainst(props, V(r.CenterX, 0f, r.CenterZ) + facing * (thickness * 0.5f) + across * (frontage * 0.5f - 1.45f), facing, Hash(seed, 10) < 0.5f ? 0 : 1, seed);
            // The next house starts after this one plus a gap: 2.6 when Hash(seed, 11) is under
            // 0.12, otherwise 0.15 + 0.4 × Hash(seed, 12).
            cursor += frontage + (Hash(seed, 11) < 0.12f ? 2.6f : 0.15f + Hash(seed, 12) * 0.4f);
        }
    }

    /// <summary>Barrels, crates or a firewood stack stood flat against a house wall, clear of the road.</summary>
    void StoresAgainst(Batch props, Vector3 wallPoint, Vector3 outward, int kind, int seed)
    {
        // The pile is built in a local batch with +z pointing away from the wall, and any kind
        // other than 0 or 1 falls through to the wood pile. LookRotation(outward) then maps local
        // +z onto outward at wallPoint.
        Batch local = new();
        if (kind == 0) Barrels(local, V(0f, 0f, 0.48f), seed);
        else if (kind == 1) Crates(local, V(-0.4f, 0f, 0.55f), seed);
        else WoodPile(local, V(0f, 0f, 0.8f), seed);
        Quaternion rotation = Quaternion.LookRotation(outward, Vector3.up);
        EmitRotated(props, local, wallPoint, rotation);
        // The collider box is centred 0.72 out from the wall and 0.6 up, measuring 2.6 along the
        // wall, 1.2 tall and 1.4 deep.
        RotatedBoxCollider("Stores", wallPoint + outward * 0.72f + V(0f, 0.6f, 0f), V(2.6f, 1.2f, 1.4f), rotation);
    }
}
