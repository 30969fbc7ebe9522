/*
 * Builds the intro sets of the siege presentation as part of SiegeBattleGeometry: a back street
 * with an open drain, three small hand props, a doorstep house whose door and shutter swing on
 * hinges, a stick and cloth bundle, and a flight of steps between raised houses. Each Build method
 * takes an IntroProps and shapes its geometry inside Piece callbacks that receive a batch to draw
 * into. It stores the resulting pieces back on the props. For the drain, doorway and steps it also
 * stores the measured anchors, such as sizes, slot positions, hinge points and step counts, so
 * animation can line up with the mesh. BuildDoorstep depends on its own order: the house piece
 * must exist before the roof, door and shutter are attached to it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    // ─────────────────────────────────────────────────────────────────────────
    //  The intro pieces: the back street with its drain, the small hand props,
    //  the doorstep house with its wooden door and shutter, and the staircase
    //  between the houses.  Each stores the pieces its cue animates on the
    //  intro props.
    // ─────────────────────────────────────────────────────────────────────────
    public sealed partial class SiegeBattleGeometry
    {
        /// <summary>
        /// Lays the street along z from -9 to 16 between kerbs at x ±2.6, cuts a square drain into
        /// it, and lines both sides and the far end with houses and clutter. Of the drain values,
        /// only DrainAt, DrainHalf, DrainDepth and DrainSlotXs reach the props; the bar positions
        /// stay local to the mesh.
        /// </summary>
        private void BuildAlley(IntroProps p)
        {
            var drainPos = V(0.85f, 0f, 3.4f);
            // DrainHalf and DrainDepth repeat the 0.32 half-width and 1.6 shaft depth written out
            // in the mesh below, so changing one without the other puts the stored drain out of
            // step with what is drawn.
            p.DrainAt = drainPos; p.DrainHalf = 0.32f; p.DrainDepth = 1.6f;
            var bars = new List<float>();
            // Five grate bars 0.12 apart centred on the drain: with x at 0.85 they sit at 0.61,
            // 0.73, 0.85, 0.97 and 1.09.
            for (int w = 0; w < 5; w++) bars.Add(drainPos.x - 0.24f + w * 0.12f);
            var slots = new List<float>();
            // Four slot centres, each midway between two neighbouring bars (0.67, 0.79, 0.91,
            // 1.03), are what the props keep as DrainSlotXs.
            for (int s = 0; s < 4; s++) slots.Add(drainPos.x - 0.18f + s * 0.12f);
            p.DrainSlotXs = slots.ToArray();
            p.Alley = Piece("Intro back street", b =>
            {
                // Bounds of a 0.08-wide band around the 0.64-square opening: pzn and pzx come from
                // drainPos.x (0.45 and 1.25), pxn and pxx from drainPos.z (3.0 and 3.8).
                float pzn = drainPos.x - 0.32f - 0.08f, pzx = drainPos.x + 0.32f + 0.08f;
                float pxn = drainPos.z - 0.32f - 0.08f, pxx = drainPos.z + 0.32f + 0.08f;
                // The paving is split so the drain stays open: full-width runs before and after
                // the band in z, side pieces left and right of it, then four thin strips that fill
                // the band in to the edge of the hole.
                Slab(b, -2.6f, 2.6f, -9f, pxn);
                Slab(b, -2.6f, 2.6f, pxx, 16f);
                Slab(b, -2.6f, pzn, pxn, pxx);
                Slab(b, pzx, 2.6f, pxn, pxx);
                Slab(b, pzn, pzx, pxn, drainPos.z - 0.32f);
                Slab(b, pzn, pzx, drainPos.z + 0.32f, pxx);
                Slab(b, pzn, drainPos.x - 0.32f, drainPos.z - 0.32f, drainPos.z + 0.32f);
                Slab(b, drainPos.x + 0.32f, pzx, drainPos.z - 0.32f, drainPos.z + 0.32f);
                // the shaft and its iron grate
                var lx = drainPos.x - 0.32f; var hx = drainPos.x + 0.32f;
                var lz = drainPos.z - 0.32f; var hz = drainPos.z + 0.32f;
                // Shaft walls run from 0.16 below the street down to the floor at -1.6, each
                // normal pointing into the shaft so it is seen from above; the top 0.16 is faced
                // in fieldstone by the loop below instead.
                Face(b, SiegeMat.Shadow, Vector3.right, V(lx, -0.16f, lz), V(lx, -0.16f, hz), V(lx, -1.6f, hz), V(lx, -1.6f, lz));
                Face(b, SiegeMat.Shadow, Vector3.left, V(hx, -0.16f, lz), V(hx, -0.16f, hz), V(hx, -1.6f, hz), V(hx, -1.6f, lz));
                Face(b, SiegeMat.Shadow, Vector3.forward, V(lx, -0.16f, lz), V(hx, -0.16f, lz), V(hx, -1.6f, lz), V(lx, -1.6f, lz));
                Face(b, SiegeMat.Shadow, Vector3.back, V(lx, -0.16f, hz), V(hx, -0.16f, hz), V(hx, -1.6f, hz), V(lx, -1.6f, hz));
                Face(b, SiegeMat.Shadow, Vector3.up, V(lx, -1.6f, lz), V(hx, -1.6f, lz), V(hx, -1.6f, hz), V(lx, -1.6f, hz));
                foreach (float side in new[] { -1f, 1f })
                {
                    // Negating side turns each collar face's normal inward, towards the drain's
                    // centre.
                    Face(b, SiegeMat.Fieldstone, new Vector3(-side, 0, 0), V(drainPos.x + side * 0.32f, 0, lz), V(drainPos.x + side * 0.32f, 0, hz), V(drainPos.x + side * 0.32f, -0.16f, hz), V(drainPos.x + side * 0.32f, -0.16f, lz));
                    Face(b, SiegeMat.Fieldstone, new Vector3(0, 0, -side), V(lx, 0, drainPos.z + side * 0.32f), V(hx, 0, drainPos.z + side * 0.32f), V(hx, -0.16f, drainPos.z + side * 0.32f), V(lx, -0.16f, drainPos.z + side * 0.32f));
                }
                // Grate bounds are inset 0.006 from the shaft walls, and the bars and end rails
                // keep their tops at -0.006, so the grate sits just under the street surface.
                float ixn = lx + 0.006f, ixx = hx - 0.006f, izn = lz + 0.006f, izx = hz - 0.006f;
                foreach (float ix in bars)
                {
                    // Each bar is 0.035 wide and runs between the two end rails, which take the
                    // first and last 0.05 in z.
                    Block(b, SiegeMat.Iron, V(ix - 0.0175f, -0.07f, izn + 0.05f), V(ix + 0.0175f, -0.006f, izx - 0.05f),
                        true);
                }
                Block(b, SiegeMat.Iron, V(ixn, -0.075f, izn), V(ixx, -0.006f, izn + 0.05f), true);
                Block(b, SiegeMat.Iron, V(ixn, -0.075f, izx - 0.05f), V(ixx, -0.006f, izx), true);
                foreach (float side in new[] { -1f, 1f })
                {
                    // Kerb at each street edge: Min and Max order the corners so the 0.35-wide
                    // block runs outward from x ±2.6 on either side, and the raised fieldstone
                    // walk on top reaches from 0.35 to 1.6 beyond it.
                    float x = side * 2.6f;
                    Block(b, SiegeMat.CastleStone, V(Mathf.Min(x, x + side * 0.35f), 0f, -9f), V(Mathf.Max(x, x + side * 0.35f), 0.14f, 16f), false);
                    Face(b, SiegeMat.Fieldstone, Vector3.up, V(x + side * 0.35f, 0.14f, -9f), V(x + side * 1.6f, 0.14f, -9f), V(x + side * 1.6f, 0.14f, 16f), V(x + side * 0.35f, 0.14f, 16f));
                }
                // Four houses per side, 6.6 apart in z (-5.8, 0.8, 7.4, 14.0) at x ±7.4, stand at
                // the walk height of 0.14 and face the street. Seeds run 9100 + t on the left and
                // 9110 + t on the right, and the fifth argument adds H of the row and a per-side
                // key, times 2.2, to 5.4.
                for (int t = 0; t < 4; t++)
                {
                    foreach (float side in new[] { -1f, 1f })
                        HouseAt(b, V(side * 7.3999996f, 0.14f, -5.8f + t * 6.6f), RingHouseDepth, 6.4f,
                            5.4f + H(t, side > 0 ? 71 : 72) * 2.2f, new Vector3(-side, 0, 0), 9100 + t + (side > 0 ? 10 : 0));
                }
                // The end house at z 19.4 faces back down the street, beyond the paving's far edge
                // at 16.
                HouseAt(b, V(0, 0f, 19.4f), 7f, 6.6f, 7f, Vector3.back, 9130);
                IntroBarrels(b, V(-1.6f, 0f, 9.5f), 9131);
                IntroCrates(b, V(1.5f, 0f, -5.5f), 9132);
                // odds and ends along the street
                PropSack(b, V(-3.7f, 0.14f, 2.45f), 1f, 9133);
                PropSack(b, V(-3.9f, 0.14f, 3f), 0.85f, 9134);
                PropBucket(b, V(3.7f, 0.14f, 9.5f), 1f);
                PropBroom(b, V(3.75f, 0.14f, 4.6f), new Vector3(0.35f, 1.3f, 0.25f));
                PropCrate(b, V(-3.8f, 0.14f, -2.6f), 0.75f, 12f);
            });
        }

        /// <summary>
        /// Builds three loose hand props, each modelled around its own origin rather than placed in
        /// the scene.
        /// </summary>
        private void BuildRealityProps(IntroProps p)
        {
            // the leather purse, drawn shut on its cord with a gold bead
            p.Purse = Piece("Intro purse", b =>
            {
                // The profile climbs from y -0.25 to about 0.035: a body swelling to 0.142 at its
                // widest, pinched to a 0.046 neck, then flared to a short lip.
                Lathe(b, SiegeMat.Hide, V(0, -0.25f, 0), Vector3.up, new[]
                {
                    new Vector2(0f, 0f), new Vector2(0.08f, 0.01f), new Vector2(0.128f, 0.05f), new Vector2(0.142f, 0.1f),
                    new Vector2(0.128f, 0.16f), new Vector2(0.08f, 0.205f), new Vector2(0.046f, 0.225f), new Vector2(0.05f, 0.245f),
                    new Vector2(0.078f, 0.275f), new Vector2(0.072f, 0.285f)
                }, 12, false, false, 0f, null);
                // A small dark cone just inside the lip, sinking 0.025 from radius 0.07 to the
                // axis, gives the drawn mouth some depth.
                Lathe(b, SiegeMat.Shadow, V(0, 0.03f, 0), Vector3.up, new[] { new Vector2(0.07f, 0f), new Vector2(0f, -0.025f) }, 12, false, false, 0f, null);
                // The cord loop at y -0.03 has a radius of 0.05, a touch wider than the 0.046 neck
                // at y -0.025, so it wraps the pinch; the cord then hangs from the loop's edge at
                // x 0.05 to the gold bead at its end.
                Ring(b, SiegeMat.Hide, V(0, -0.03f, 0), Vector3.up, 0.05f, 0.012f, 12, 4, 1f);
                Rope(b, SiegeMat.Hide, new[] { V(0.05f, -0.03f, 0), V(0.08f, -0.07f, -0.02f), V(0.085f, -0.12f, -0.03f) }, 0.007f, 4);
                Ball(b, SiegeMat.Gold, V(0.085f, -0.125f, -0.03f), Vector3.one * 0.014f, 3, 6);
                // A thin flattened canvas shape at z -0.135, where the body bulges to radius
                // 0.142, so it rides on the front surface.
                Ball(b, SiegeMat.Canvas, V(0, -0.15f, -0.135f), new Vector3(0.05f, 0.045f, 0.012f), 3, 8);
            });
            // a single coin, stood on its edge
            p.Coin = Piece("Intro coin", b =>
            {
                // The coin is built into its own batch so a single rotation can be applied to the
                // rim and both faces together.
                var coin = new Batch();
                Lathe(coin, SiegeMat.Gold, V(0, -0.012f, 0), Vector3.up, new[]
                {
                    new Vector2(0f, 0f), new Vector2(0.049f, 0f), new Vector2(0.055f, 0.004f),
                    new Vector2(0.055f, 0.02f), new Vector2(0.049f, 0.024f), new Vector2(0f, 0.024f)
                }, 18, false, false, 0f, null);
                // Shallow domes 0.004 high on each face: the second uses the down axis from y
                // -0.012, so it bulges below the 0.024-thick disc.
                Lathe(coin, SiegeMat.Gold, V(0, 0.012f, 0), Vector3.up, new[] { new Vector2(0.03f, 0f), new Vector2(0.026f, 0.003f), new Vector2(0f, 0.004f) }, 12, false, false, 0f, null);
                Lathe(coin, SiegeMat.Gold, V(0, -0.012f, 0), Vector3.down, new[] { new Vector2(0.03f, 0f), new Vector2(0.026f, 0.003f), new Vector2(0f, 0.004f) }, 12, false, false, 0f, null);
                // Turning 90 degrees about z tips the disc's up axis sideways, standing the coin
                // on its edge.
                EmitTransformed(b, coin, Vector3.zero, Quaternion.Euler(0, 0, 90f), 1f);
            });
            // the rolled bandage with its cross-tied end
            p.Bandage = Piece("Intro bandage", b =>
            {
                // Two nearly equal tapered shells, 0.1 tall and centred on the origin, give the
                // roll a layered outer edge.
                Frustum(b, SiegeMat.Canvas, V(0, -0.05f, 0), 0.2f, 0.19f, 0.1f, 12, false, false, 0f);
                Frustum(b, SiegeMat.Canvas, V(0, -0.05f, 0), 0.195f, 0.185f, 0.1f, 12, false, false, 0f);
                // Two boxes crossed at right angles form the tie, set at z -0.19 against the
                // roll's outer face.
                OBox(b, SiegeMat.Canvas, V(0.08f, 0.02f, -0.19f), Vector3.right, Vector3.up, Vector3.forward, new Vector3(0.09f, 0.03f, 0.02f), true);
                OBox(b, SiegeMat.Canvas, V(0.08f, 0.02f, -0.19f), Vector3.right, Vector3.up, Vector3.forward, new Vector3(0.03f, 0.09f, 0.02f), true);
            });
        }

        /// <summary>
        /// Builds the doorstep house facing -z with its front at z 0, then its roof, its hinged
        /// door and shutter, and the stick and bundle. The hinge points stored here are local to
        /// the house piece, because the door and shutter are attached to it.
        /// </summary>
        private void BuildDoorstep(IntroProps p)
        {
            p.Doorstep = Piece("Intro doorstep house", b =>
            {
                // The house footprint is 7 wide in x and 6 deep from the front at z 0.
                var yard = new SiegeRect(-3.5f, 3.5f, 0f, 6f);
                // plastered cream walls around the doorway and the passage
                // behind it, the timber posts and wall-plate on the front
                Block(b, SiegeMat.PlasterCream, V(yard.MinX, 0, yard.MinZ), V(-0.55f, 6.4f, yard.MinZ + 0.3f), false);
                // The front wall is 0.3 thick and leaves a doorway 1.1 wide (x ±0.55) and 2.15
                // tall. Behind it, a passage 1.8 wide (x ±0.9), 2.6 tall and 1.3 deep runs back to
                // the solid block that starts at z 1.6.
                Block(b, SiegeMat.PlasterCream, V(0.55f, 0, yard.MinZ), V(yard.MaxX, 6.4f, yard.MinZ + 0.3f), false);
                Block(b, SiegeMat.PlasterCream, V(-0.55f, 2.15f, yard.MinZ), V(0.55f, 6.4f, yard.MinZ + 0.3f), false);
                Block(b, SiegeMat.PlasterCream, V(yard.MinX, 0, yard.MinZ + 1.6f), V(yard.MaxX, 6.4f, yard.MaxZ), false);
                Block(b, SiegeMat.PlasterCream, V(yard.MinX, 0, yard.MinZ + 0.3f), V(-0.9f, 6.4f, yard.MinZ + 1.6f), false);
                Block(b, SiegeMat.PlasterCream, V(0.9f, 0, yard.MinZ + 0.3f), V(yard.MaxX, 6.4f, yard.MinZ + 1.6f), false);
                Block(b, SiegeMat.PlasterCream, V(-0.9f, 2.6f, yard.MinZ + 0.3f), V(0.9f, 6.4f, yard.MinZ + 1.6f), false);
                // Dark faces line the doorway and passage: the back wall, the ceiling and the door
                // head each sit 0.01 off the plaster, so they do not share its plane.
                Face(b, SiegeMat.Shadow, Vector3.back, V(-0.9f, 0, yard.MinZ + 1.6f - 0.01f), V(0.9f, 0, yard.MinZ + 1.6f - 0.01f), V(0.9f, 2.6f, yard.MinZ + 1.6f - 0.01f), V(-0.9f, 2.6f, yard.MinZ + 1.6f - 0.01f));
                Face(b, SiegeMat.Shadow, Vector3.down, V(-0.9f, 2.59f, yard.MinZ + 0.3f), V(0.9f, 2.59f, yard.MinZ + 0.3f),
                    V(0.9f, 2.59f, yard.MinZ + 1.6f), V(-0.9f, 2.59f, yard.MinZ + 1.6f));
                // Plank floor from the front edge through the passage, lifted 0.01 above the
                // ground.
                Face(b, SiegeMat.Planks, Vector3.up, V(-0.9f, 0.01f, yard.MinZ), V(0.9f, 0.01f, yard.MinZ), V(0.9f, 0.01f, yard.MinZ + 1.6f), V(-0.9f, 0.01f, yard.MinZ + 1.6f));
                foreach (float side in new[] { -1f, 1f })
                {
                    float jambX = side * 0.55f, pastX = side * 0.9f;
                    Face(b, SiegeMat.Shadow, new Vector3(-side, 0, 0), V(jambX, 0, yard.MinZ), V(jambX, 0, yard.MinZ + 0.3f),
                        V(jambX, 2.15f, yard.MinZ + 0.3f), V(jambX, 2.15f, yard.MinZ));
                    Face(b, SiegeMat.Shadow, new Vector3(-side, 0, 0), V(pastX, 0, yard.MinZ + 0.3f), V(pastX, 0, yard.MinZ + 1.6f),
                        V(pastX, 2.6f, yard.MinZ + 1.6f), V(pastX, 2.6f, yard.MinZ + 0.3f));
                }
                Face(b, SiegeMat.Shadow, Vector3.down, V(-0.55f, 2.14f, yard.MinZ), V(0.55f, 2.14f, yard.MinZ),
                    V(0.55f, 2.14f, yard.MinZ + 0.3f), V(-0.55f, 2.14f, yard.MinZ + 0.3f));
                // the timber frame: the floor beam through the house, both
                // corner posts, two wall posts, the wall plate, a brace, the
                // door posts, and the lintel with its end blocks
                Timber(b, SiegeMat.Beam, V(yard.MinX - 0.14f, 3.25f, (yard.MinZ - 0.2f + yard.MaxZ) * 0.5f),
                    V(yard.MaxX + 0.14f, 3.25f, (yard.MinZ - 0.2f + yard.MaxZ) * 0.5f), 6.3f, 0.3f, Vector3.up, 2);
                // The floor beam before this loop runs along x at height 3.25, centred at z 2.9,
                // midway between -0.2 and the back wall at 6, and overhangs each side wall by
                // 0.14.
                foreach (float cx in new[] { yard.MinX, yard.MaxX })
                    Timber(b, SiegeMat.Beam, V(cx, 0, yard.MinZ - 0.1f), V(cx, 6f, yard.MinZ - 0.1f), 0.38f, 0.38f, Vector3.back);
                // Front timbers stand proud of the wall at slightly different depths (z -0.06 to
                // -0.13), so where they cross their faces do not coincide.
                foreach (float px in new[] { -2f, 2.7f })
                    Timber(b, SiegeMat.Beam, V(px, 0, yard.MinZ - 0.06f), V(px, 3.1f, yard.MinZ - 0.06f), 0.27f, 0.16f, Vector3.back);
                Timber(b, SiegeMat.Beam, V(yard.MinX, 6.1f, yard.MinZ - 0.08f), V(yard.MaxX, 6.1f, yard.MinZ - 0.08f),
                    0.24f, 0.18f, Vector3.back);
                // The brace climbs from near the left corner at 3.6 to 6, ending just under the
                // wall plate at 6.1.
                Timber(b, SiegeMat.Beam, V(yard.MinX + 0.3f, 3.6f, yard.MinZ - 0.1f), V(yard.MinX + 1.9f, 6f, yard.MinZ - 0.1f), 0.2f, 0.14f, Vector3.back);
                // Door posts at x ±0.65 frame the 1.1-wide opening, and the lintel above them
                // reaches to ±0.87, finished in end-grain material.
                foreach (float side in new[] { -1f, 1f })
                    Timber(b, SiegeMat.Beam, V(side * 0.65f, 0, yard.MinZ - 0.09f), V(side * 0.65f, 2.23f, yard.MinZ - 0.09f), 0.2f, 0.2f, Vector3.back);
                Timber(b, SiegeMat.Beam, V(-0.87f, 2.31f, yard.MinZ - 0.11f), V(0.87f, 2.31f, yard.MinZ - 0.11f),
                    0.24f, 0.26f, Vector3.back, 2, SiegeMat.BeamEnd);
                // the doorstep stone, then the shuttered window's dark opening
                // and its timber frame
                OBox(b, SiegeMat.Fieldstone, V(0, 0.09f, yard.MinZ - 0.5f), Vector3.right, Vector3.up, Vector3.back, new Vector3(2f, 0.18f, 0.8f), false);
                // Centre of the right upper window. Its dark opening is 0.84 by 0.96, the same
                // size as the shutter, and sits 0.02 in front of the wall.
                var frameAt = V(1.6f, 4.55f, yard.MinZ);
                Face(b, SiegeMat.Shadow, Vector3.back, frameAt + V(-0.42f, -0.48f, -0.02f), frameAt + V(0.42f, -0.48f, -0.02f), frameAt + V(0.42f, 0.48f, -0.02f),
                    frameAt + V(-0.42f, 0.48f, -0.02f));
                foreach (float side in new[] { -1f, 1f })
                    Timber(b, SiegeMat.Beam, frameAt + V(side * 0.5f, -0.55f, -0.07f), frameAt + V(side * 0.5f, 0.6f, -0.07f), 0.16f, 0.17f, Vector3.back);
                // A head beam above the window and a deeper sill below it, both wider than the
                // posts.
                Timber(b, SiegeMat.Beam, frameAt + V(-0.72f, 0.66f, -0.08f), frameAt + V(0.72f, 0.66f, -0.08f), 0.19f, 0.2f, Vector3.back, 2);
                Timber(b, SiegeMat.Beam, frameAt + V(-0.74f, -0.6f, -0.13f), frameAt + V(0.74f, -0.6f, -0.13f), 0.13f, 0.3f, Vector3.back, 2, SiegeMat.BeamEnd);
                // the other upper window, the small round one beside the
                // door, a lantern, two flower pots and the yard clutter
                SquareWindow(b, V(-1.6f, 4.55f, yard.MinZ), Vector3.right, Vector3.up, Vector3.back, 0.82f, 0.9f,
                    4243, true, SiegeMat.PaintedBlue, true);
                RoundWindow(b, V(-1.25f, 1.5f, yard.MinZ), Vector3.right, Vector3.up, Vector3.back, 0.36f, SiegeMat.Fieldstone, 4244);
                Lantern(b, V(1.25f, 2.2f, yard.MinZ - 0.03f), Vector3.back);
                PropFlowerPot(b, V(-1.55f, 0, yard.MinZ - 0.3f), 1.3f, 1);
                PropFlowerPot(b, V(-2f, 0, yard.MinZ - 0.28f), 1.1f, 2);
                PropBucket(b, V(2.15f, 0, yard.MinZ - 0.38f), 1f);
                PropBroom(b, V(-2.6f, 0, yard.MinZ - 0.5f), new Vector3(0.12f, 1.3f, 0.4f));
                PropBarrel(b, V(3f, 0, yard.MinZ - 0.55f), 0.95f, 4246);
                // the paved yard in front of the house
                Face(b, SiegeMat.Paving, Vector3.up, V(-14f, 0.005f, -12f), V(14f, 0.005f, -12f), V(14f, 0.005f, yard.MinZ), V(-14f, 0.005f, yard.MinZ));
                // and the neighbours on either side
                foreach (float side in new[] { -1f, 1f })
                    HouseAt(b, V(side * 6.8f, 0, 3f), 6.4f, RingHouseDepth, 5.6f + (side > 0 ? 1.2f : 0f), Vector3.back, 4250 + (side > 0 ? 1 : 0));
            });
            // The doorstep piece is the parent for the roof, door and shutter below, so it must be
            // built first.
            var hinges = p.Doorstep;
            // The roof goes into a separate batch centred on the house at z 3, on top of the 6.4
            // walls. HalfSpan 3 and Length 7 match the 6-deep, 7-wide footprint, and the batch is
            // handed to Emit along with the doorstep piece.
            var squareFrame = new Batch();
            RoofOn(squareFrame, new RoofSpec
            {
                Cover = RoofCover.Planks, HalfSpan = 3f, Length = 7f, Rise = 3.4f, Eaves = 0.7f,
                EndsMin = 0.5f, EndsMax = 0.5f, Gable = SiegeMat.PlasterCream, WindowRing = SiegeMat.Beam,
                GableMin = true, GableMax = true
            }, V(0, 6.4f, 3), true, 4245);
            Emit("Intro doorstep roof", squareFrame, hinges, true, false);
            // The door's pivot sits on the left jamb at x -0.55. The door mesh runs from 0 to 1.1
            // in local x, so placed here it fills the doorway to 0.55, and turning the piece
            // swings it about that edge.
            p.DoorHinge = V(-0.55f, 0, 0.02f);
            p.Door = Piece("Intro door", db =>
            {
                // The leaf is 1.1 by 2.14, leaving 0.01 under the 2.15 head, and 0.08 thick around
                // the hinge's z of 0.02.
                OBox(db, SiegeMat.DoorWood, V(0.55f, 1.07f, 0), Vector3.right, Vector3.up, Vector3.back, new Vector3(1.1f, 2.14f, 0.08f),
                    true);
                foreach (float strapY in new[] { 0.4f, 1.1f, 1.85f })
                    OBox(db, SiegeMat.Beam, V(0.55f, strapY, -0.06f), Vector3.right, Vector3.up, Vector3.back, new Vector3(1f, 0.13f, 0.05f), false);
                // A diagonal brace between the lower and middle straps, and an iron handle at x
                // 0.92, near the free edge.
                Timber(db, SiegeMat.Beam, V(0.15f, 0.5f, -0.06f), V(0.95f, 1.05f, -0.06f), 0.11f, 0.05f, Vector3.back);
                OBox(db, SiegeMat.Iron, V(0.92f, 1f, -0.1f), Vector3.right, Vector3.up, Vector3.back, new Vector3(0.08f, 0.1f, 0.06f), false);
            });
            // With worldPositionStays false the door keeps its local layout, and localPosition
            // then moves its origin onto the hinge.
            p.Door.SetParent(hinges, false); p.Door.localPosition = p.DoorHinge;
            p.WindowCentre = V(1.6f, 4.55f, 0f);
            // The shutter hinge sits on the opening's left edge (1.6 - 0.42 = 1.18), 0.1 in front
            // of the wall. The 0.84-wide panel, centred 0.42 along local x, covers the opening
            // from 1.18 to 2.02 when unturned.
            p.ShutterHinge = V(1.18f, 4.55f, -0.1f);
            p.Shutter = Piece("Intro shutter", sb =>
            {
                OBox(sb, SiegeMat.DoorWood, V(0.42f, 0, 0), Vector3.right, Vector3.up, Vector3.back, new Vector3(0.84f, 0.96f, 0.06f), true);
                foreach (float strapY in new[] { -0.28f, 0.28f })
                    OBox(sb, SiegeMat.Beam, V(0.42f, strapY, -0.04f), Vector3.right, Vector3.up, Vector3.back, new Vector3(0.78f, 0.08f, 0.04f), false);
            });
            p.Shutter.SetParent(hinges, false); p.Shutter.localPosition = p.ShutterHinge;
            // the stick, a slightly bowed length of bark with knobbed ends
            p.Stick = Piece("Intro stick", tb =>
            {
                // Four points 1.24 long, bowed up by 0.012 in the middle; the knobs sit on the
                // first and last point at the rope's 0.03 size.
                var bend = new[] { V(-0.62f, 0, 0), V(-0.2f, 0.012f, 0.006f), V(0.2f, 0.012f, -0.004f), V(0.62f, 0, 0) };
                Rope(tb, SiegeMat.Bark, bend, 0.03f, 6);
                foreach (var end in new[] { bend[0], bend[bend.Length - 1] })
                    Ball(tb, SiegeMat.Bark, end, new Vector3(0.03f, 0.03f, 0.03f), 3, 6);
            });
            // and the cloth bundle with its tied knot
            p.Bundle = Piece("Intro bundle", cb =>
            {
                // Two overlapping lumpy canvas shapes, the second smaller and offset, form the
                // body below the origin; above them sit a rug knot at y -0.06 and two ears tilted
                // ±35 degrees about z.
                Ball(cb, SiegeMat.Canvas, V(0, -0.25f, 0), new Vector3(0.22f, 0.17f, 0.2f), 6, 12, null, 0.09f, 77);
                Ball(cb, SiegeMat.Canvas, V(0.07f, -0.3f, -0.06f), new Vector3(0.13f, 0.1f, 0.12f), 4, 9, null, 0.1f, 78);
                Ball(cb, SiegeMat.Rug, V(0, -0.06f, 0), new Vector3(0.06f, 0.05f, 0.06f), 4, 8);
                foreach (float side in new[] { -1f, 1f })
                    Ball(cb, SiegeMat.Rug, V(side * 0.065f, -0.01f, 0), new Vector3(0.07f, 0.025f, 0.04f), 3, 8, Quaternion.Euler(0, 0, side * 35f));
            });
        }

        /// <summary>
        /// Builds a straight flight from an upper hall floor at z 0 down to street level at z 7.2,
        /// with walls along both sides, houses on plinths at both levels, and a house closing the
        /// foot. The step count, rise, run, and the top and bottom points are stored on the props.
        /// </summary>
        private void BuildSteps(IntroProps p)
        {
            const int stepCount = 9;
            const float StepRise = 0.36f, StepRun = 0.8f;
            // Nine steps of 0.36 give a hall floor at 3.24, and nine runs of 0.8 put the foot at z
            // 7.2.
            float hallFloor = stepCount * StepRise;
            float z0 = 0f, z1 = z0 + StepRun * stepCount;
            p.StepCount = stepCount; p.StepRise = StepRise; p.StepRun = StepRun;
            // StepTop lies 0.5 back onto the hall floor and StepBottom 0.6 past the last tread,
            // both on the centre line.
            p.StepTop = V(0, hallFloor, z0 - 0.5f); p.StepBottom = V(0, 0, z1 + 0.6f);
            p.Steps = Piece("Intro steps", b =>
            {
                // The hall floor is a solid block reaching 10 back from the first step, its top at
                // 3.24.
                Block(b, SiegeMat.Paving, V(-2.4f, 0, z0 - 10f), V(2.4f, hallFloor, z0), false);
                for (int s = 0; s < stepCount; s++)
                {
                    // Step s drops one full rise below the level above it. At s = 0 the tread tops
                    // out at 2.88 over z 0 to 0.8; at s = 8 it sits at 0 over z 6.4 to 7.2, level
                    // with the street. Each tread is lifted by 2% of a rise (0.0072).
                    float y = hallFloor - (s + 1) * StepRise, z = z0 + s * StepRun;
                    Block(b, SiegeMat.Fieldstone, V(-2.4f, 0, z), V(2.4f, y + StepRise * 0.02f, z + StepRun), false);
                    // A stone nosing 0.1 high and 0.16 deep runs across the full 4.8 width at each
                    // step's front edge, its top 0.03 above y.
                    OBox(b, SiegeMat.CastleStone, V(0, y - 0.02f, z + 0.06f), Vector3.right, Vector3.up, Vector3.forward,
                        new Vector3(4.8f, 0.1f, 0.16f), false);
                }
                // Street paving runs 14 out from the foot, just above the ground.
                Face(b, SiegeMat.Paving, Vector3.up, V(-2.4f, 0.01f, z1), V(2.4f, 0.01f, z1), V(2.4f, 0.01f, z1 + 14f), V(-2.4f, 0.01f, z1 + 14f));
                foreach (float side in new[] { -1f, 1f })
                {
                    // Side walls are 0.8 thick, from |x| 2.4 to 3.2; Min and Max keep the corners
                    // ordered on either side.
                    float wallX = side * (2.4f + 0.4f);
                    // Each wall stands 0.9 above the floor beside it: 4.14 along the hall and 0.9
                    // along the street from z 0.2. Over step s the wall rises 0.9 above the level
                    // before that step, so s = 0 gives 4.14 and s = 8 gives 1.26.
                    Block(b, SiegeMat.CastleStone, V(Mathf.Min(wallX - 0.4f, wallX + 0.4f), 0, z0 - 10f), V(Mathf.Max(wallX - 0.4f, wallX + 0.4f), hallFloor + 0.9f, z0 + 0.2f), false);
                    Block(b, SiegeMat.CastleStone, V(Mathf.Min(wallX - 0.4f, wallX + 0.4f), 0, z0 + 0.2f), V(Mathf.Max(wallX - 0.4f, wallX + 0.4f), 0.9f, z1 + 14f), false);
                    for (int s = 0; s < stepCount; s++)
                        Block(b, SiegeMat.CastleStone, V(Mathf.Min(wallX - 0.4f, wallX + 0.4f), 0, z0 + s * StepRun),
                            V(Mathf.Max(wallX - 0.4f, wallX + 0.4f), hallFloor - s * StepRise + 0.9f, z0 + (s + 1) * StepRun), false);
                    var outside = V(-side, 0, 0);
                    // House rows are centred at x ±6.6, so their plinths of ±3.4 run from 3.2 to
                    // 10, against the outer face of the side wall; outside turns each house
                    // towards the stair.
                    float houseX = side * (2.4f + 0.4f + 0.4f + 3.4f);
                    for (int i = 0; i < 2; i++)
                    {
                        // Upper houses stand on plinths level with the wall top at 4.14, at z -2.6
                        // and -9.2 behind the head of the stair.
                        var midLand = V(houseX, hallFloor + 0.9f, z0 - 2.6f - i * 6.6f);
                        Block(b, SiegeMat.CastleStone, V(houseX - 3.4f, 0, midLand.z - 3.2f), V(houseX + 3.4f, midLand.y, midLand.z + 3.2f), false);
                        HouseAt(b, midLand, RingHouseDepth, 6.4f, 5.6f + i * 1.3f, outside, 8800 + i + (side > 0 ? 10 : 0));
                    }
                    for (int i = 0; i < 2; i++)
                    {
                        // Lower houses sit on 0.9 plinths, matching the street wall's height, at z
                        // 10.6 and 17.4 past the foot.
                        var lowLand = V(houseX, 0.9f, z1 + 3.4f + i * 6.8f);
                        Block(b, SiegeMat.CastleStone, V(houseX - 3.4f, 0, lowLand.z - 3.3f), V(houseX + 3.4f, lowLand.y, lowLand.z + 3.3f), false);
                        HouseAt(b, lowLand, 6.4f, 6.4f, RingHouseDepth - i * 0.8f, outside, 8820 + i + (side > 0 ? 10 : 0));
                    }
                }
                // and the back house, closing off the foot of the stair
                HouseAt(b, V(0, 0, z1 + 14f + 3.4f), 8f, 6.6f, 7f, Vector3.back, 8840);
                // odds and ends at the foot of the stair
                IntroBarrels(b, V(-1.5f, 0, z1 + 9f), 8841);
                // Clutter is placed relative to z1, so it moves with the foot if the stair length
                // changes.
                PropSack(b, V(1.6f, 0, z1 + 4f), 1f, 8842);
                PropSack(b, V(1.9f, 0, z1 + 4.6f), 0.8f, 8843);
                PropBucket(b, V(1.7f, 0, z1 + 10.5f), 1f);
            });
        }
    }
}
