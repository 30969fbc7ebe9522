/*
 * Builds keep and church architecture in stone and timber: fireplaces, long hearths, a stone or
 * timber church, keep walls with their dressing and corner turrets, and the stone courses these
 * share. Each builder appends geometry to the Batch it is given, while flames go to a second batch
 * and turret caps to a batch of their own that is emitted once every turret has been added. Temple
 * chooses between StoneChurch and TimberChurch with the Stone flag, and the wall height it passes
 * down sets where roofs, belfries and banners sit. StoneBand draws a course around four sides by
 * calling StoneRow once per side, and StoneRow sets out the individual stones along a line.
 * Integer seeds are offset for each element and corner so that neighbouring pieces do not share a
 * seed.
 */
using System;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
public sealed partial class SiegeBattleGeometry : IDisposable
{
    /// <summary>
    /// Builds a hearth recessed into a wall whose face is at wallZ; the opening is ArchDepth deep,
    /// so the fire side sits at inner = wallZ - ArchDepth and every piece is placed relative to
    /// inner.
    /// </summary>
    private void Fireplace(Batch b, Batch flames,
                           float fx, float wallZ, float ceiling)
    {
        const float hw = 1.6f;
        float inner = wallZ - ArchDepth;
        // The two jambs run from ±hw in to ±ArchDepth, 1.35 high, leaving an opening 2 × ArchDepth
        // wide between them.
        Block(b, SiegeMat.StoneLight, V(fx - hw, 0f, inner),
              V(fx - ArchDepth, 1.35f, wallZ));
        Block(b, SiegeMat.StoneLight, V(fx + ArchDepth, 0f, inner),
              V(fx + hw, 1.35f, wallZ));
        // The dark fireback fills the opening but starts at inner + ArchRing, so it stands back
        // from the jambs.
        Block(b, SiegeMat.StoneDark, V(fx - ArchDepth, 0f, inner + ArchRing),
              V(fx + ArchDepth, 1.35f, wallZ));
        // The breast above the 1.35 opening runs the full 3.2 width up to the ceiling.
        Block(b, SiegeMat.StoneLight, V(fx - hw, 1.35f, inner), V(fx + hw, ceiling, wallZ),
              true);
        // The mantel beam.
        const float mantelProud = 0.12f;
        // The mantel is 0.24 deep in height (1.35 to 1.59), overhangs each jamb by 0.12 and
        // reaches 0.14 in front of the breast.
        Block(b, SiegeMat.Timber, V(fx - hw - mantelProud, 1.35f, inner - 0.14f),
              V(fx + hw + mantelProud, 1.59f, inner + 0.1f));
        // A cool ash plinth in the firebox.
        Block(b, SiegeMat.StoneDark,
              V(fx - hw - mantelProud, 0f, inner - 0.65f),
              V(fx + hw + mantelProud, 0.08f, inner + ArchRing));
        // zc is the middle of the firebox, 0.275 behind inner, and both logs and flames are placed
        // around it.
        float zc = inner + 0.275f;
        // Two logs are laid across each other with slightly different ends and heights, so they
        // read as a stack rather than one bar.
        Log(b, SiegeMat.Timber, V(fx - 0.6f, 0.16f, zc - 0.12f),
            V(fx + 0.55f, 0.2f, zc + 0.05f), 0.1f, 7);
        Log(b, SiegeMat.Timber, V(fx - 0.5f, 0.2f, zc + 0.12f),
            V(fx + 0.6f, 0.14f, zc - 0.08f), 0.09f, 7);
        // The five flames step across x by 0.25 from fx - 0.5 to fx + 0.5 and alternate z by -0.05
        // and +0.06; the middle one (i == 2) is 0.7 tall, the others 0.45.
        for (int i = 0; i < 5; i++)
            Flame(flames, V(fx - 0.5f + i * 0.25f, 0.2f, zc + (i % 2 == 0 ? -0.05f : 0.06f)),
                  i == 2 ? 0.7f : 0.45f, 0.16f);
        // A fire needs a real light.
        HallLight(V(fx, 0.95f, inner - 0.7f), 9.5f, 1.5f);
        // The collider is centred half-way up the ceiling and half-way between inner and wallZ,
        // and its depth of ArchDepth exactly fills that gap.
        BoxCollider("Keep fireplace", V(fx, ceiling * 0.5f, 0.5f * (inner + wallZ)),
                    new Vector3(hw * 2f, ceiling, ArchDepth));
    }

    /// <summary>
    /// Builds a rectangular fire pit 1.5 deep (2 × half) and 2 × halfLength long, centred on
    /// centre, with a row of logs and flames down its middle.
    /// </summary>
    private void LongHearth(Batch b, Batch flames, Vector3 centre, float halfLength)
    {
        const float half = 0.75f;
        const float logHalf = 0.45f;
        float x0 = centre.x - halfLength;
        float x1 = centre.x + halfLength;
        float z0 = centre.z - half;
        float z1 = centre.z + half;
        // Four kerbs 0.26 thick and 0.3 high: the two long sides run the full length, and the two
        // ends fit between them so the corners do not overlap.
        Block(b, SiegeMat.StoneDark, V(x0, 0f, z0), V(x1, 0.3f, z0 + 0.26f));
        Block(b, SiegeMat.StoneDark, V(x0, 0f, z1 - 0.26f), V(x1, 0.3f, z1));
        Block(b, SiegeMat.StoneDark, V(x0, 0f, z0 + 0.26f), V(x0 + 0.26f, 0.3f, z1 - 0.26f));
        Block(b, SiegeMat.StoneDark, V(x1 - 0.26f, 0f, z0 + 0.26f), V(x1, 0.3f, z1 - 0.26f));
        // The dark floor of the pit lies at 0.12, below the 0.3 kerb tops, and covers the inside
        // of the kerbs.
        Face(b, SiegeMat.Shadow, Vector3.up, V(x0 + 0.26f, 0.12f, z0 + 0.26f),
             V(x1 - 0.26f, 0.12f, z0 + 0.26f), V(x1 - 0.26f, 0.12f, z1 - 0.26f),
             V(x0 + 0.26f, 0.12f, z1 - 0.26f));
        // Logs are 1.1 apart, starting 0.6 in and stopping before 0.5 from the far end; for
        // halfLength 3 they fall at centre.x -2.4, -1.3, -0.2, 0.9 and 2.0, while halfLength 0.55
        // or less leaves no logs at all.
        for (float px = x0 + 0.6f; px < x1 - 0.5f; px += 1.1f)
        {
            Log(b, SiegeMat.Timber, V(px - logHalf, 0.2f, centre.z - 0.15f),
                V(px + logHalf, 0.24f, centre.z + 0.1f), 0.1f, 7);
            // The main flame height is 0.65 plus a variation keyed on px × 10, so each log
            // position gets its own height.
            Flame(flames, V(px, 0.2f, centre.z),
                  0.65f + 0.2f * Hash((int)(px * 10f), 5), 0.2f);
            // A second, smaller flame sits on the +x end of each log, which is logHalf from px.
            Flame(flames, V(px + logHalf, 0.2f, centre.z + 0.12f), 0.4f, 0.14f);
        }
        // The collider covers the whole kerbed footprint from the ground up to 0.4.
        BoxCollider("Keep hearth", V(centre.x, 0.2f, centre.z),
                    new Vector3(x1 - x0, 0.4f, z1 - z0));
    }

    private void Temple(Batch b, SiegeRect r, Vector3 facing)
    {
        // The church seed comes from TownSeed(77), and both church builders derive all their
        // variation from it.
        int seed = TownSeed(77);
        // A stone church always has 8.5 walls; a timber church uses KeepYard as its wall height.
        float wall = Stone ? 8.5f : KeepYard;
        if (Stone) StoneChurch(b, r, wall, seed);
        else TimberChurch(b, r, wall, seed);
        float cx = r.CenterX;
        // Two banners hang 4 to either side of the centre on the MinZ front, 0.5 below the wall
        // top, and face -z.
        Banner(b, V(cx - 4f, wall - 0.5f, r.MinZ - 0.2f), 1.8f, 3.6f, Vector3.back);
        Banner(b, V(cx + 4f, wall - 0.5f, r.MinZ - 0.2f), 1.8f, 3.6f, Vector3.back);
    }

    /// <summary>
    /// The church front is the MinZ end: the tower stands there, the nave runs toward MaxZ, and the
    /// round window sits at the far gable.
    /// </summary>
    private void StoneChurch(Batch b, SiegeRect r, float wall, int seed)
    {
        const float nh = StoneKeepWall;
        float cx = r.CenterX;
        float span = r.MaxX - r.MinX;
        // A single seeded draw picks both the roof cover and the needle material (slate), so spire
        // and nave always match.
        bool redRoof = H(seed, 1) < 0.5f;
        var slate = redRoof ? SiegeMat.RoofTile : SiegeMat.Slate;
        Block(b, SiegeMat.PlasterCream, V(r.MinX, 0f, r.MinZ), V(r.MaxX, wall, r.MaxZ));
        // The front plinth stones stop 2.7 either side of centre, where the 2.6 half-wide tower
        // meets the front; the tower lays its own plinth.
        FootStones(b, V(r.MinX - 0.06f, 0f, r.MinZ), V(cx - 2.6f - 0.1f, 0f, r.MinZ),
                   Vector3.back, 1.1f, seed);
        FootStones(b, V(cx + 2.6f + 0.1f, 0f, r.MinZ), V(r.MaxX + 0.06f, 0f, r.MinZ),
                   Vector3.back, 1.1f, seed + 1);
        // The remaining sides go round from the front-right corner to MaxZ, across the back, and
        // down the left, each with its outward normal and seed.
        FootStones(b, V(r.MaxX, 0f, r.MinZ), V(r.MaxX, 0f, r.MaxZ), Vector3.right, 1.1f, seed + 2);
        FootStones(b, V(r.MaxX + 0.06f, 0f, r.MaxZ), V(r.MinX - 0.06f, 0f, r.MaxZ),
                   Vector3.forward, 1.1f, seed + 3);
        FootStones(b, V(r.MinX, 0f, r.MaxZ), V(r.MinX, 0f, r.MinZ), Vector3.left, 1.1f, seed + 4);
        // The sign pair on each quoin call names the x and z directions in which that corner faces
        // out.
        Quoins(b, V(r.MinX, 0f, r.MinZ), -1f, -1f, 1f, wall, seed);
        Quoins(b, V(r.MaxX, 0f, r.MinZ), 1f, -1f, 1f, wall, seed + 1);
        Quoins(b, V(r.MaxX, 0f, r.MaxZ), 1f, 1f, 1f, wall, seed + 2);
        Quoins(b, V(r.MinX, 0f, r.MaxZ), -1f, 1f, 1f, wall, seed + 3);
        int windowBay = 0;
        // Window bays begin 6.5 back from the front, clear of the tower, and repeat every 3.5; if
        // MaxZ - StoneDoorHalf were 18, bays would fall at 6.5, 10, 13.5 and 17.
        float reachB = r.MinZ + 6.5f;
        while (reachB < r.MaxZ - StoneDoorHalf)
        {
            // An arched lancet in stone on each side, with its buttress.
            foreach (float side in new float[] { -1f, 1f })
            {
                float wx = side < 0f ? r.MinX : r.MaxX;
                Vector3 inward = V(side, 0f, 0f);
                // For each side the normal is (side, 0, 0), pointing away from the nave's centre
                // line, and the window's along axis is (0, 0, -side).
                ArchWindow(b, V(wx, 3.5f, reachB), V(0f, 0f, -side), Vector3.up,
                           inward, 1.1f, 2.9f,
                           seed + windowBay * 7 + (int)side, SiegeMat.Glow);
                // Buttresses sit half a bay (1.75) behind each window, between windows, and are
                // skipped when that point lies within 1.2 of the far end.
                float bz = reachB + 1.75f;
                if (bz < r.MaxZ - 1.2f)
                    Buttress(b, V(wx, 0f, bz), inward, wall,
                             seed + windowBay * 11 + (int)side);
            }
            // windowBay enters the window and buttress seeds with different multipliers (7 and
            // 11), so a window and the buttress in the same bay do not share a seed.
            reachB += 3.5f;
            windowBay++;
        }
        // The round window over the far end.
        RoundWindow(b, V(cx, wall - 2.3f, r.MaxZ), Vector3.left, Vector3.up, Vector3.forward,
                    0.95f, SiegeMat.Fieldstone, seed + 5);
        // The church roof, with eaves that hang over the stone walls and
        // gables at both ends.
        var church = new RoofSpec
        {
            Cover = redRoof ? RoofCover.Tiles : RoofCover.Slate,
            HalfSpan = span * 0.5f,
            Length = r.MaxZ - r.MinZ,
            Rise = Mathf.Max(KeepYard, span * 0.48f),
            Eaves = ScaffoldHeight,
            EndsMin = 0.5f,
            EndsMax = 0.6f,
            Gable = SiegeMat.PlasterCream,
            WindowRing = SiegeMat.Fieldstone,
            GableMin = true, GableMax = true,
        };
        // The roof rests on the wall top, centred on the nave; for a nave 12 wide the rise is 5.76
        // unless KeepYard is larger.
        RoofOn(b, church, V(cx, wall, r.CenterZ), false, seed);
        // The tower centre is 2.5 behind MinZ, so its 2.6 half-width puts its front face 0.1 proud
        // of the nave front.
        var tower = V(cx, 0f, r.MinZ + 2.6f - 0.1f);
        const float spireHalf = 2.6f;
        // belfryTop is 4.2 above the nave walls and ridge is 3.2 higher; everything above the
        // shaft is measured from these two heights.
        float belfryTop = wall + 4.2f;
        float ridge = belfryTop + 3.2f;
        Block(b, SiegeMat.CastleStone, tower + V(-spireHalf, 0f, -spireHalf),
              tower + V(spireHalf, belfryTop, spireHalf));
        // The tower front plinth leaves a gap between x ±1.75 for the door.
        FootStones(b, tower + V(-spireHalf - 0.06f, 0f, -spireHalf), tower + V(-1.75f, 0f, -spireHalf), Vector3.back, 1.3f, seed + 6);
        FootStones(b, tower + V(1.75f, 0f, -spireHalf), tower + V(spireHalf + 0.06f, 0f, -spireHalf), Vector3.back, 1.3f, seed + 7);
        Quoins(b, tower + V(-spireHalf, 0f, -spireHalf), -1f, -1f, 1.2f, belfryTop, seed + 8);
        Quoins(b, tower + V(spireHalf, 0f, -spireHalf), 1f, -1f, 1.2f, belfryTop, seed + 9);
        // The string course under the belfry, and the round window below it.
        StoneBand(b, tower, spireHalf + 0.02f, spireHalf + 0.02f,
                  belfryTop - 0.45f, 0.5f, 0.22f, seed + 10);
        // This window sits at wall + nh on the tower front, below the string course that lies at
        // belfryTop - 0.45.
        RoundWindow(b, tower + V(0f, wall + nh, -spireHalf), Vector3.right, Vector3.up, Vector3.back,
                    0.72f, SiegeMat.Fieldstone, seed + 11);
        // The belfry is four square stone posts, not a box.
        foreach (float px in new float[] { -1f, 1f })
            foreach (float pz in new float[] { -1f, 1f })
                Timber(b, SiegeMat.CastleStone, tower + V(px * ArchRise, belfryTop, pz * ArchRise),
                       tower + V(px * ArchRise, ridge, pz * ArchRise), 1f, 1f,
                       Vector3.forward, 0, null);
        // The four faces are taken in turn as -z, +x, +z, -x; crossing up with each gives the
        // horizontal axis along that face, and each arch is set 2.15 out from the centre, 1.75
        // below ridge.
        for (int a = 0; a < 4; a++)
        {
            Vector3 adjacent = a == 0 ? Vector3.back : a == 1 ? Vector3.right
                : a == 2 ? Vector3.forward : Vector3.left;
            Vector3 outn = Vector3.Cross(Vector3.up, adjacent);
            // An arch of stones across each open face of the belfry.
            ArchStones(b, SiegeMat.Fieldstone,
                       tower + adjacent * 2.15f + V(0f, ridge - 1.75f, 0f),
                       outn, Vector3.up, adjacent, 1.12f, 0.42f, 6, seed + 20 + a);
        }
        // A wide crown sits across the four posts, and the spire rises from
        // its face.
        Block(b, SiegeMat.CastleStone, tower + V(-2.85f, ridge - 0.35f, -2.85f),
              tower + V(2.85f, ridge + 0.45f, 2.85f));
        // The bell on its yoke.
        Timber(b, SiegeMat.Beam, tower + V(-1.7f, belfryTop + 2f, 0f),
               tower + V(1.7f, belfryTop + 2f, 0f), ArchDepth / 3f, ArchDepth / 3f,
               Vector3.up, 2, SiegeMat.BeamEnd);
        // A short iron stem from belfryTop + 1.8 to the yoke at belfryTop + 2 carries the bell.
        Timber(b, SiegeMat.Iron, tower + V(0f, belfryTop + 1.8f, 0f), tower + V(0f, belfryTop + 2f, 0f),
               0.1f, 0.1f, Vector3.forward, 0, null);
        // The gold bell is hung from belfryTop + 0.6, and the dark face at belfryTop + 0.62 faces
        // down to darken its mouth.
        Frustum(b, SiegeMat.Gold, tower + V(0f, belfryTop + 0.6f, 0f),
                ScaffoldHeight, 0.34f, HallDado, 10, true, false, 0f);
        Face(b, SiegeMat.Shadow, Vector3.down, tower + V(-0.55f, belfryTop + 0.62f, -0.55f),
             tower + V(0.55f, belfryTop + 0.62f, -0.55f), tower + V(0.55f, belfryTop + 0.62f, 0.55f),
             tower + V(-0.55f, belfryTop + 0.62f, 0.55f));
        // The spire: a timber eaves course, then the slated needle.
        const float spireRadius = 4.3133097f;
        // The eaves course starts at ridge + 0.45, the top of the crown, and is 0.3 tall, so the
        // needle starts at ridge + 0.75.
        Frustum(b, SiegeMat.Beam, tower + V(0f, ridge + 0.45f, 0f), spireRadius,
                spireRadius - 0.1f, 0.3f, 4, true, true, Mathf.PI * 0.25f);
        // The needle rises 8 to a point at ridge + 8.75 with four facets turned by a quarter of
        // pi, in the material picked with the roof.
        Frustum(b, slate, tower + V(0f, ridge + 0.75f, 0f),
                spireRadius - 0.1f, 0f, 8f, 4, false, true, Mathf.PI * 0.25f);
        // The finial foot at ridge + 8.6 lies just below the needle's apex at ridge + 8.75, so its
        // post is sunk into the point.
        Finial(b, tower + V(0f, ridge + 8.6f, 0f));
        // The steps up to the door.
        for (int v = 0; v < 3; v++)
            OBox(b, SiegeMat.Fieldstone,
                 V(cx, 0.1f * (v + 1), r.MinZ - 0.41f - (2 - v) * ArchRing),
                 Vector3.right, Vector3.up, Vector3.back,
                 V(3.8f - v * 0.3f, 0.2f * (v + 1), 0.62f));
        // The three steps above have box heights 0.2, 0.4 and 0.6 resting on the ground, widths
        // 3.8, 3.5 and 3.2, and the lowest sits farthest out; the door sill at 0.6 matches the top
        // step.
        ArchDoor(b, V(cx, 0.6f, r.MinZ - 0.1f), Vector3.right, Vector3.up, Vector3.back,
                 ArchRise, 2.4f, seed + 30);
        foreach (float side in new float[] { -1f, 1f })
            Lantern(b, V(cx + side * 1.95f, 3.1f, r.MinZ - 0.1f), Vector3.back);
    }

    /// <summary>
    /// Builds a log church: log walls, a roof, crossed gable timbers, a small belfry with a spire,
    /// and a boarded door on the MinZ front.
    /// </summary>
    private void TimberChurch(Batch b, SiegeRect r, float wall, int seed)
    {
        float cx = r.CenterX;
        float span = r.MaxX - r.MinX;
        float length = r.MaxZ - r.MinZ;
        float zMin = r.MinZ;
        // The chapel is the timber hall in miniature: the same log stack, the
        // same paired posts, the same dado.
        float logTop = wall;
        // half adds the 0.32 wall thickness to the half-span; LogWalls also gets rise / half as
        // the gable slope, which for a span of 8 is 6.5 / 4.32 ≈ 1.5.
        float half = span * 0.5f + 0.32f;
        const float rise = 6.5f;
        LogWalls(b, r, logTop, 0.32f, 0.5f, 0.2f, false, rise / half,
                 HallDado, 3f,
                 true, SiegeMat.Beam, SiegeMat.BeamEnd, SiegeMat.Beam);
        // An inner DoorWood block, inset 0.3 from every side, runs to the full wall height.
        Block(b, SiegeMat.DoorWood, V(r.MinX + 0.3f, 0f, r.MinZ + 0.3f),
              V(r.MaxX - 0.3f, logTop, r.MaxZ - 0.3f));
        var roof = new RoofSpec
        {
            Cover = H(seed, 2) < 0.5f ? RoofCover.Thatch : RoofCover.Tiles,
            HalfSpan = half, Length = length, Rise = rise,
            Eaves = 0.68f, EndsMin = 1f, EndsMax = 1f,
            Gable = SiegeMat.Boards, WindowRing = SiegeMat.Beam,
            GableMin = true, GableMax = true,
        };
        // The roof cover is chosen by its own seeded draw, and the belfry cap below reads
        // roof.Cover so both use the same material.
        RoofOn(b, roof, V(cx, logTop, r.CenterZ), false, seed);
        // A pair of crossed timbers at each gable.
        foreach (float gate in new float[] { r.MinZ - 0.95f, r.MaxZ + 0.95f })
        {
            // The two timbers are mirror images, from cx ∓ 2.8 low to cx ± 1.1 high, so they cross
            // on the centre line and their tops stand 1.6 above the ridge at logTop + rise; each
            // pair sits 0.95 beyond its gable.
            Timber(b, SiegeMat.Beam, V(cx - 2.8f, logTop + StoneDoorSpring,
                                       gate), V(cx + 1.1f, logTop + rise + 1.6f, gate),
                   0.36f, 0.26f, Vector3.forward, 2, SiegeMat.BeamEnd); Timber(b, SiegeMat.Beam, V(cx + 2.8f, logTop + StoneDoorSpring, gate),
                       V(cx - 1.1f, logTop + rise + 1.6f, gate),
                       0.36f, 0.26f, Vector3.forward, 2, SiegeMat.BeamEnd);
        }
        // A small boarded belfry on the ridge with an opening on each side,
        // the spire running out of its roof.
        Vector3 ruby = V(cx, 0f, r.MinZ + length * 0.3f);
        // The belfry is set 30% of the length back from the front, and beltNow is 0.4 below the
        // ridge line so its base sinks into the roof.
        var beltNow = logTop + rise - 0.4f;
        OBox(b, SiegeMat.Boards, ruby + V(0f, beltNow + ArchDepth, 0f),
             Vector3.right, Vector3.up, Vector3.forward,
             V(ArchRise - 0.3f, 2.6f, ArchRise - 0.3f));
        for (int side = 0; side < 4; side++)
        {
            Vector3 inward = side == 0 ? Vector3.back : side == 1 ? Vector3.right
                : side == 2 ? Vector3.forward : Vector3.left;
            Vector3 sideAxis = Vector3.Cross(Vector3.up, inward);
            // Each dark opening is 0.8 wide and 0.9 tall, centred 1.35 above beltNow and 0.91 out
            // from the belfry centre on that face's normal.
            Vector3 opening = ruby + V(0f, beltNow + 1.35f, 0f) + inward * 0.91f;
            Face(b, SiegeMat.Shadow, inward, opening - sideAxis * 0.4f - Vector3.up * 0.45f,
                 opening + sideAxis * 0.4f - Vector3.up * 0.45f, opening + sideAxis * 0.4f + Vector3.up * 0.45f,
                 opening - sideAxis * 0.4f + Vector3.up * 0.45f);
        }
        // The cap starts StairGuardFootClear above beltNow: a 0.22 eaves course, then a four-sided
        // needle 2.6 tall turned by a quarter of pi.
        var hangTop = beltNow + StairGuardFootClear;
        Frustum(b, SiegeMat.Beam, ruby + V(0f, hangTop, 0f),
                1.75f, 1.68f, 0.22f, 4, true, true, Mathf.PI * 0.25f);
        Frustum(b, roof.Cover == RoofCover.Thatch ? SiegeMat.Straw : SiegeMat.RoofTile,
                ruby + V(0f, hangTop + 0.22f, 0f), 1.68f, 0f, 2.6f, 4, false, true,
                Mathf.PI * 0.25f);
        Finial(b, ruby + V(0f, beltNow + 5f, 0f));
        // The door: a plain board door on timber stiles, the same frame
        // language as the hall's doorway.
        OBox(b, SiegeMat.DoorWood, V(cx, 1.75f, zMin + 0.1f),
             Vector3.right, Vector3.up, Vector3.back, V(2.4f, 3.5f, 0.08f), true);
        // The three iron bands lie 0.07 in front of the door board at zMin + 0.1, and the vertical
        // strap is set farther out still at zMin - 0.02.
        foreach (float band in new float[] { 0.5f, 1.75f, 3f })
            OBox(b, SiegeMat.Iron, V(cx, band, zMin + 0.03f),
                 Vector3.right, Vector3.up, Vector3.back, V(2.25f, 0.12f, 0.05f));
        OBox(b, SiegeMat.Iron, V(cx, 1.65f, zMin - 0.02f),
             Vector3.right, Vector3.up, Vector3.back, V(0.06f, 3.4f, 0.05f));
        // The stiles stand at ±1.29, just outside the 2.4 board, up to 3.62, and the lintel at
        // 3.72 spans ±(HallDado + 0.5).
        foreach (float side in new float[] { -1f, 1f })
            Timber(b, SiegeMat.Beam, V(cx + side * 1.29f, 0f, zMin),
                   V(cx + side * 1.29f, 3.62f, zMin),
                   0.26f, 0.74f, Vector3.back, 0, null);
        Timber(b, SiegeMat.Beam, V(cx - HallDado - 0.5f, 3.72f, zMin),
               V(cx + HallDado + 0.5f, 3.72f, zMin), 0.3f, 0.78f,
               Vector3.back, 2, SiegeMat.BeamEnd);
        // A 0.14 stone sill runs 0.7 out in front of the door, and the lanterns hang 2.2 to either
        // side.
        OBox(b, SiegeMat.Fieldstone, V(cx, 0.07f, zMin - 0.7f),
             Vector3.right, Vector3.up, Vector3.back, V(3.4f, 0.14f, 0.7f));
        foreach (float side in new float[] { -1f, 1f })
            Lantern(b, V(cx + side * 2.2f, 2.9f, zMin - 0.32f), Vector3.back);
    }

    /// <summary>
    /// Dresses a keep whose walls reach height, with the front on MinZ and a door gap of doorHalf
    /// centred on cx; it adds plinth, string courses, windows, rim belt, merlons, turrets, banner
    /// and flag.
    /// </summary>
    private void KeepDressing(Batch b, SiegeRect r, float height, float doorHalf, int seed)
    {
        // String courses are laid only at storeys more than 2 below the wall head: height 14 keeps
        // 7 but drops 13, since 13 is not below 12.
        float cx = r.CenterX;
        // The plinth: a course of set stone around the foot, broken for the
        // door.
        float clear = doorHalf + 0.7f;
        // The plinth rows begin 0.05 below the ground and are 1.6 tall, and clear leaves 0.7 of
        // wall beside the door on each side before the stones start.
        StoneRow(b, SiegeMat.Fieldstone, V(r.MinX - 0.1f, 0f, r.MinZ),
                 V(cx - clear, 0f, r.MinZ), Vector3.back, -0.05f, 1.6f, 0.35f, 0.3f, seed);
        StoneRow(b, SiegeMat.Fieldstone, V(cx + clear, 0f, r.MinZ),
                 V(r.MaxX + 0.1f, 0f, r.MinZ), Vector3.back, -0.05f, 1.6f, 0.35f, 0.3f, seed + 1);
        StoneRow(b, SiegeMat.Fieldstone, V(r.MaxX, 0f, r.MinZ), V(r.MaxX, 0f, r.MaxZ),
                 Vector3.right, -0.05f, 1.6f, 0.35f, 0.3f, seed + 2);
        StoneRow(b, SiegeMat.Fieldstone, V(r.MaxX + 0.1f, 0f, r.MaxZ),
                 V(r.MinX - 0.1f, 0f, r.MaxZ), Vector3.forward, -0.05f, 1.6f, 0.35f, 0.3f, seed + 3);
        StoneRow(b, SiegeMat.Fieldstone, V(r.MinX, 0f, r.MaxZ), V(r.MinX, 0f, r.MinZ),
                 Vector3.left, -0.05f, 1.6f, 0.35f, 0.3f, seed + 4);
        // String courses at each storey.
        foreach (float band in new float[] { 7f, 13f })
            if (band < height - 2f)
                StoneBand(b, V(cx, 0f, r.CenterZ), r.MaxX - cx, r.MaxZ - r.CenterZ,
                          band, 0.5f, 0.2f, seed + (int)band);
        // The windows: the front first, then both flanks.
        {
            float span = r.MaxX - r.MinX;
            float winZ = r.MaxZ - r.MinZ;
            // Window count is floor((span - 6) / 4.2) + 1, at least 1: span 20 gives 4, and span 4
            // gives 0, which the floor of one raises to 1.
            int perSideUp = Mathf.Max(1, Mathf.FloorToInt((span - 6f) / 4.2f) + 1);
            int upperStack = 0;
            for (int k = 0; k < perSideUp; k++)
            {
                // Windows are spread 4.2 apart and centred on cx; with 4 windows they sit at cx
                // -6.3, -2.1, 2.1 and 6.3.
                float px = cx + (k - (perSideUp - 1) * 0.5f) * 4.2f;
                // No upper window over the stair at the centre of the front.
                if (Mathf.Abs(px - cx) > StairGuardFootClear)
                {
                    // Each storey window is added only if its top (storey + 2.4) stays below
                    // height - 1: height 18 keeps both, height 17 keeps only the window at 9.
                    foreach (float storey in new float[] { 9f, 14.5f })
                        if (storey + 2.4f < height - 1f)
                            ArchWindow(b, V(px, storey, r.MinZ), Vector3.right, Vector3.up,
                                       Vector3.back, ArchDepth, 1.9f,
                                       seed + upperStack * 13 + (int)storey, SiegeMat.Glow);
                }
                // Ground-floor round windows are kept only beyond clear + StoneKeepWall from
                // centre, so none crowd the door.
                if (Mathf.Abs(px - cx) > clear + StoneKeepWall)
                    RoundWindow(b, V(px, 4.6f, r.MinZ), Vector3.right, Vector3.up,
                                Vector3.back, 0.4f, SiegeMat.Fieldstone,
                                seed + upperStack * 17);
                // upperStack keeps counting through the flank loop below, so flank seeds never
                // reuse a front index.
                upperStack++;
            }
            int perSideDown = Mathf.Max(1, Mathf.FloorToInt((winZ - 6f) / 4.2f) + 1);
            for (int k = 0; k < perSideDown; k++)
            {
                foreach (float side in new float[] { -1f, 1f })
                {
                    // Flank windows are centred on CenterZ with the same 4.2 spacing, and each
                    // index places one window on each side wall.
                    float pz = r.CenterZ + (k - (perSideDown - 1) * 0.5f) * 4.2f;
                    Vector3 inward = Vector3.right * side;
                    Vector3 along = V(0f, 0f, -side);
                    float wall = side < 0f ? r.MinX : r.MaxX;
                    // Flanks always get a round window at 4.6, and an arched one at 9 only when
                    // 11.4 < height - 1.
                    RoundWindow(b, V(wall, 4.6f, pz), along, Vector3.up, inward,
                                0.4f, SiegeMat.Fieldstone, seed + 50 + upperStack * 7 + (int)side);
                    if (9f + 2.4f < height - 1f)
                        ArchWindow(b, V(wall, 9f, pz), along, Vector3.up, inward,
                                   ArchDepth, 1.9f, seed + 60 + upperStack * 7 + (int)side,
                                   SiegeMat.Glow);
                }
                upperStack++;
            }
        }
        // The rim belt: a coping course under the wall heads and a stone
        // cornice proud of it, so the merlons stand on a real ledge.
        StoneBand(b, V(cx, 0f, r.CenterZ), r.MaxX - cx, r.MaxZ - r.CenterZ,
                  height - 1.1f, 0.45f, 0.32f, seed + 70);
        // The cornice top is exactly at height (height - 0.62 + 0.62), and it stands 0.2 wider
        // than the coping below it.
        StoneBand(b, V(cx, 0f, r.CenterZ), r.MaxX - cx + 0.2f, r.MaxZ - r.CenterZ + 0.2f,
                  height - 0.62f, 0.62f, 0.2f, seed + 71);
        // The battlements: merlons along every face; the gaps are the
        // crenels.
        {
            int m = 0;
            // Merlons start 2.6 in from each corner, clear of the turret parapets of radius 2.32
            // (2 × 1.16), and are spaced 2 apart; both opposite faces share one seed for each
            // step.
            for (float t = r.MinX + 2.6f; t < r.MaxX - 2f; t += 2f, m++)
                foreach (float sz in new float[] { r.MinZ + 0.1f, r.MaxZ - 0.1f })
                    Merlon(b, V(t, height, sz), Vector3.right, seed + m);
            // m carries on from the front and back rows, so flank merlons get seeds distinct from
            // theirs.
            for (float t = r.MinZ + 2.6f; t < r.MaxZ - 2f; t += 2f, m++)
                foreach (float sx in new float[] { r.MinX + 0.1f, r.MaxX - 0.1f })
                    Merlon(b, V(sx, height, t), Vector3.forward, seed + m);
        }
        // A turret at each corner; their roofs go into a batch of their own.
        bool redCap = H(seed, 90) >= 0.5f;
        // The turret caps collect in this separate batch, and it must be emitted only after every
        // corner turret has been added.
        var turretRoofs = new Batch();
        int turretSeed = 0;
        // One turret stands at each of the four corners, 3.2 taller than the walls, and they share
        // one cap colour.
        foreach (var m in new Vector3[] { V(r.MinX, 0f, r.MinZ), V(r.MinX, 0f, r.MaxZ),
                                          V(r.MaxX, 0f, r.MinZ), V(r.MaxX, 0f, r.MaxZ) })
            Turret(b, turretRoofs, m, 2f, height + 3.2f, redCap, seed * 7 + turretSeed++);
        EmitPalette("Keep turret roofs", turretRoofs, true, 0f);
        Banner(b, V(cx, height - StoneKeepWall, r.MinZ - 0.38f), 3f, 5.2f, Vector3.back);
        // The flag pole stands on the roof at the keep's centre.
        FlagPole(b, V(cx, height, r.CenterZ), 6f, 2.2f, Vector3.back);
    }

    /// <summary>
    /// Builds a 12-sided drum whose caps go to roofs, not to b; height is the drum height, and the
    /// cap starts 0.25 above it.
    /// </summary>
    private void Turret(Batch b, Batch roofs, Vector3 foot, float radius, float height, bool red,
                        int seed)
    {
        // A 12-facet tapering stone drum with a flared parapet course.
        Frustum(b, SiegeMat.CastleStone, foot, radius, radius * 0.9f, height - 0.7f, 12);
        // The flare widens from 0.9 to 1.16 times the radius over 0.5, then a 0.45 ring holds that
        // width, ending at height + 0.25 where the cap begins.
        Frustum(b, SiegeMat.Fieldstone, foot + V(0f, height - 0.7f, 0f), radius * 0.9f,
                radius * 1.16f, 0.5f, 12, false, true);
        Frustum(b, SiegeMat.Fieldstone, foot + V(0f, height - 0.2f, 0f), radius * 1.16f,
                radius * 1.16f, 0.45f, 12, true);
        // The turret's cap goes into the roofs batch.
        TabsTurretRoof(roofs, foot, radius, height + 0.25f, red, seed);
    }

    /// <summary>
    /// The three parts overlap by 0.05 at the collar and end 0.76 above at.
    /// </summary>
    private static void Finial(Batch b, Vector3 at)
    {
        // A gilded post, collar and point.
        Frustum(b, SiegeMat.Gold, at, 0.07f, 0.07f, 0.35f, 6);
        // The collar flares from 0.05 to 0.2 between 0.3 and 0.48, and the point tapers from 0.2
        // to nothing over the next 0.28.
        Frustum(b, SiegeMat.Gold, at + V(0f, 0.3f, 0f), 0.05f, 0.2f, 0.18f, 8);
        Frustum(b, SiegeMat.Gold, at + V(0f, 0.48f, 0f), 0.2f, 0f, 0.28f, 8);
    }

    private static void Merlon(Batch b, Vector3 foot,
                               Vector3 along, int seed)
    {
        // Seeded width and height, so the battlements read as set work
        // rather than a uniform row.
        float width = 0.92f + 0.16f * H(seed, 1);
        // Width starts at 0.92 and height at HallDado, and each is raised by its own seeded
        // amount.
        float crown = HallDado + 0.2f * H(seed, 2);
        // The merlon is 0.85 deep across the wall, along the horizontal normal to along.
        Timber(b, SiegeMat.CastleStone, foot, foot + V(0f, crown, 0f),
               width, 0.85f, Vector3.Cross(Vector3.up, along), 1, null);
    }

    /// <summary>
    /// n is the direction out from the wall, and all four boxes are pushed along it; wall is the
    /// wall height.
    /// </summary>
    private static void Buttress(Batch b, Vector3 foot, Vector3 n, float wall, int seed)
    {
        Vector3 axis = Vector3.Cross(Vector3.up, n);
        float half = wall * 0.5f;
        // The plinth reaches half the wall height and the pier reaches 0.82 of it; for a wall of
        // 8.5 that gives 4.25 and 6.97, leaving a pier 2.72 tall.
        float cap = wall * 0.82f;
        // A plinth up to half the wall with a proud course on it, then a
        // narrower pier rising to a proud cap.
        OBox(b, SiegeMat.CastleStone, foot + n * 0.5f + V(0f, half * 0.5f, 0f), axis, Vector3.up, n,
             V(0.95f, half, 1.1f));
        OBox(b, SiegeMat.Fieldstone, foot + n * 0.58f + V(0f, half + 0.1f, 0f),
             axis, Vector3.up, n, V(1.05f, 0.22f, 1.22f), true);
        // The pier centre sits 0.35 out and it is 0.72 deep, so it runs from just inside the wall
        // face to about 0.71 out.
        OBox(b, SiegeMat.CastleStone,
             foot + n * 0.35f + V(0f, (half + cap) * 0.5f, 0f), axis, Vector3.up, n,
             V(0.8f, cap - half, 0.72f));
        OBox(b, SiegeMat.Fieldstone,
             foot + n * 0.4f + V(0f, cap + 0.1f, 0f),
             axis, Vector3.up, n, V(0.9f, 0.2f, 0.82f), true);
    }

    /// <summary>
    /// Lays a course all round a rectangle centred on centre with half-sizes halfX and halfZ; y is
    /// the course's bottom.
    /// </summary>
    private static void StoneBand(Batch b, Vector3 centre, float halfX, float halfZ,
                                  float y, float height, float proud, int seed)
    {
        Vector3 sw = centre + V(-halfX, 0f, -halfZ), se = centre + V(halfX, 0f, -halfZ);
        Vector3 ne = centre + V(halfX, 0f, halfZ), nw = centre + V(-halfX, 0f, halfZ);
        // bandGain is the jag passed to each row, so course stones vary only a little in height.
        const float bandGain = 0.08f;
        // The front and back rows are extended by proud at each end, so they cover the corners
        // where the side rows, which start at the bare corners, stand out by proud.
        StoneRow(b, SiegeMat.Fieldstone, sw - V(proud, 0f, 0f), se + V(proud, 0f, 0f),
                 Vector3.back, y, height, bandGain, proud, seed);
        StoneRow(b, SiegeMat.Fieldstone, se, ne, Vector3.right, y, height, bandGain, proud, seed + 1);
        StoneRow(b, SiegeMat.Fieldstone, ne + V(proud, 0f, 0f), nw - V(proud, 0f, 0f),
                 Vector3.forward, y, height, bandGain, proud, seed + 2);
        StoneRow(b, SiegeMat.Fieldstone, nw, sw, Vector3.left, y, height, bandGain, proud, seed + 3);
    }

    /// <summary>
    /// Lays stones from a toward e, standing out along outward; y is their bottom, height their
    /// nominal height and proud how far they stand out.
    /// </summary>
    private static void StoneRow(Batch b, SiegeMat m, Vector3 a, Vector3 e,
                                 Vector3 outward, float y, float height,
                                 float jag, float proud, int seed)
    {
        Vector3 along = e - a;
        float length = along.magnitude;
        // Lines shorter than 0.3 get no stones.
        if (length < 0.3f) return;
        along /= length;
        int i = 0;
        // The loop stops once less than 0.1 of the line is left.
        for (float at = 0f; at < length - 0.1f; i++)
        {
            float w = 0.7f + 0.7f * H(seed, 400 + i);
            // If the stone would leave less than 0.45, it takes the rest of the line instead; with
            // length 3, at 2.0 and w 0.9 the remainder is 0.1, so w becomes 1.0.
            if (length - at - w < 0.45f) w = length - at;
            // jag sets how far the seeded factor moves h away from height; with jag 0 every stone
            // is exactly height tall.
            float h = height * (1f - jag + 2f * jag * H(seed, 450 + i));
            float prj = proud * (0.75f + 0.5f * H(seed, 500 + i));
            // Depth is the projection plus 0.3, and the offset prj - depth / 2 puts the outer face
            // prj out and the back 0.3 behind the line.
            float depth = prj + 0.3f;
            // Each stone leans a little out of line with its neighbours.
            float lean = (H(seed, 550 + i) - 0.5f) * 0.08f;
            // along2 and face are along and outward turned together by lean radians about the
            // vertical, and stay at right angles to each other.
            Vector3 along2 = along * Mathf.Cos(lean) + outward * Mathf.Sin(lean);
            Vector3 face = outward * Mathf.Cos(lean) - along * Mathf.Sin(lean);
            Vector3 c = a + along * (at + w * 0.5f) + outward * (prj - depth * 0.5f)
                        + Vector3.up * (y + h * 0.5f);
            // Each box is narrowed by StoneBevel while at still advances by the full w, which
            // leaves a joint between neighbouring stones.
            OBox(b, m, c, along2, Vector3.up, face, V(w - StoneBevel, h, depth), true);
            at += w;
        }
    }
}
}
