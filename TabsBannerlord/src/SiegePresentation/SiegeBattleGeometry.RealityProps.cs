/*
 * Builds the meshes for several intro scenes: a back street with a drain, three small hand-held
 * props, a doorstep house with a door and shutter that can swing, and a walled stair down to a
 * lane. Each Build method takes an IntroProps object. It fills geometry through Piece delegates
 * that add primitives to a Batch, and it writes anchor values such as drain size, hinge points and
 * stair sizes into fields that other code can read. The door and shutter are separate pieces that
 * are parented to the doorstep piece and placed at their hinge, so their local origin is the
 * pivot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        /// <summary>
        /// Writes the drain's centre, half-width, depth and gap positions into p before building
        /// the street, so code that reads them never depends on the mesh.
        /// </summary>
        void BuildAlley(IntroProps p)
        {
            var d = V(0.85f, 0f, 3.4f);
            // DrainHalf 0.32 matches h inside the delegate and DrainDepth 1.6 matches the -1.6
            // floor of the shaft; change them together.
            p.DrainAt = d; p.DrainHalf = 0.32f; p.DrainDepth = 1.6f;
            var slots = new List<float>();
            var bars = new List<float>();
            // Five bars 0.12 apart, centred on d.x (0.61, 0.73, 0.85, 0.97, 1.09), and four slots
            // midway between neighbouring bars (0.67, 0.79, 0.91, 1.03).
            for (int i = 0; i < 5; i++)
            {
                bars.Add(d.x - 0.24f + i * 0.12f);
                if (i < 4) slots.Add(d.x - 0.18f + i * 0.12f);
            }
            p.DrainSlotXs = slots.ToArray();
            // The delegate captures d and bars, so both must be filled before this call.
            p.Alley = Piece("Intro back street", delegate (Batch b)
            {
                var h = 0.32f;                                       // opening half; the stone lip is 0.08 wider
                // The outer edges of the stone lip around the opening; with d = (0.85, 3.4) they
                // are l = 0.45, r = 1.25, fr = 3.0, bk = 3.8.
                float l = d.x - h - 0.08f, r = d.x + h + 0.08f, fr = d.z - h - 0.08f, bk = d.z + h + 0.08f;
                var span = new PaveSpan { b = b };
                // Eight rectangles tile the street (x ±2.6, z -9 to 16) around the drain: two for
                // the full width before and after the lip, two for the sides, and four for the lip
                // ring, which leaves the d ± h opening unpaved. The shared span is passed by ref
                // through every call.
                PaveRect(-2.6f, 2.6f, -9f, fr, ref span);
                PaveRect(-2.6f, 2.6f, bk, 16f, ref span);
                PaveRect(-2.6f, l, fr, bk, ref span);
                PaveRect(r, 2.6f, fr, bk, ref span);
                PaveRect(l, r, fr, d.z - h, ref span);
                PaveRect(l, r, d.z + h, bk, ref span);
                PaveRect(l, d.x - h, d.z - h, d.z + h, ref span);
                PaveRect(d.x + h, r, d.z - h, d.z + h, ref span);
                var sh = SiegeMat.Shadow;
                // Shaft walls run from -0.16 down to the floor at -1.6, and each normal points
                // into the shaft.
                Face(b, sh, Vector3.right, V(d.x - h, -0.16f, d.z - h), V(d.x - h, -0.16f, d.z + h), V(d.x - h, -1.6f, d.z + h), V(d.x - h, -1.6f, d.z - h));
                Face(b, sh, Vector3.left, V(d.x + h, -0.16f, d.z - h), V(d.x + h, -0.16f, d.z + h), V(d.x + h, -1.6f, d.z + h), V(d.x + h, -1.6f, d.z - h));
                Face(b, sh, Vector3.forward, V(d.x - h, -0.16f, d.z - h), V(d.x + h, -0.16f, d.z - h), V(d.x + h, -1.6f, d.z - h), V(d.x - h, -1.6f, d.z - h));
                Face(b, sh, Vector3.back, V(d.x - h, -0.16f, d.z + h), V(d.x + h, -0.16f, d.z + h), V(d.x + h, -1.6f, d.z + h), V(d.x - h, -1.6f, d.z + h));
                Face(b, sh, Vector3.up, V(d.x - h, -1.6f, d.z - h), V(d.x + h, -1.6f, d.z - h), V(d.x + h, -1.6f, d.z + h), V(d.x - h, -1.6f, d.z + h));
                foreach (float sd in new[] { -1f, 1f })
                {
                    // The top 0.16 of each shaft wall is fieldstone, so the lip reads as stone
                    // above the dark shaft; -sd gives the inward normal on each side.
                    Face(b, SiegeMat.Fieldstone, -sd * Vector3.right, V(d.x + sd * h, 0f, d.z - h), V(d.x + sd * h, 0f, d.z + h), V(d.x + sd * h, -0.16f, d.z + h), V(d.x + sd * h, -0.16f, d.z - h));
                    Face(b, SiegeMat.Fieldstone, -sd * Vector3.forward, V(d.x - h, 0f, d.z + sd * h), V(d.x + h, 0f, d.z + sd * h), V(d.x + h, -0.16f, d.z + sd * h), V(d.x - h, -0.16f, d.z + sd * h));
                }
                // Five iron grate bars and two end frames across the drain mouth.
                float x0 = d.x - h + 0.006f, x1 = d.x + h - 0.006f;
                float z0 = d.z - h + 0.006f, z1 = d.z + h - 0.006f;
                // Each bar is 0.035 wide and stops 0.05 short of each end so it butts against the
                // two end frames below.
                foreach (var bx in bars)
                    Block(b, SiegeMat.Iron, V(bx - 0.0175f, -0.07f, z0 + 0.05f), V(bx + 0.0175f, -0.006f, z1 - 0.05f), true);
                Block(b, SiegeMat.Iron, V(x0, -0.075f, z0), V(x1, -0.006f, z0 + 0.05f), true);
                Block(b, SiegeMat.Iron, V(x0, -0.075f, z1 - 0.05f), V(x1, -0.006f, z1), true);
                // Raised kerbs along both sides of the street, topped with a fieldstone walk.
                foreach (float s in new[] { -1f, 1f })
                {
                    // wx is the street edge at ±2.6. Min/Max sort the corners because, for s = -1,
                    // the 0.35 offset lies on the negative side.
                    float wx = s * 2.6f;
                    Block(b, SiegeMat.CastleStone, V(Mathf.Min(wx, wx + s * 0.35f), 0f, -9f), V(Mathf.Max(wx, wx + s * 0.35f), 0.14f, 16f), false);
                    // A walk from 0.35 to 1.6 beyond the kerb edge, at the kerb's 0.14 height.
                    Face(b, SiegeMat.Fieldstone, Vector3.up, V(wx + s * 0.35f, 0.14f, -9f), V(wx + s * 1.6f, 0.14f, -9f), V(wx + s * 1.6f, 0.14f, 16f), V(wx + s * 0.35f, 0.14f, 16f));
                }
                // Four houses on each side facing the street, their eaves varied.
                for (int w = 0; w < 4; w++)
                    foreach (float s in new[] { -1f, 1f })
                        HouseAt(b, V(s * 7.4f, 0.14f, -5.8f + w * 6.6f), RingHouseDepth, 6.4f, 5.4f + H(w, s > 0 ? 71 : 72) * 2.2f, V(-s, 0f, 0f), 9100 + w + (s > 0 ? 10 : 0));
                // The street paving stops at z 16; this house at z 19.4, facing back, closes that
                // end.
                HouseAt(b, V(0f, 0f, 19.4f), 7f, 6.6f, 7f, Vector3.back, 9130);
                IntroBarrels(b, V(-1.6f, 0f, 9.5f), 9131);
                IntroCrates(b, V(1.5f, 0f, -5.5f), 9132);
                // Props at y 0.14 stand on the raised walk; those at y 0 stand on the street.
                PropSack(b, V(-3.7f, 0.14f, 2.45f), 1f, 9133);
                PropSack(b, V(-3.9f, 0.14f, 3f), 0.85f, 9134);
                PropBucket(b, V(3.7f, 0.14f, 9.5f), 1f);
                PropBroom(b, V(3.75f, 0.14f, 4.6f), new Vector3(0.35f, 1.3f, 0.25f));
                PropCrate(b, V(-3.8f, 0.14f, -2.6f), 0.75f, 12f);
            });
        }
        /// <summary>
        /// Builds the purse, coin and bandage as three independent pieces.
        /// </summary>
        void BuildRealityProps(IntroProps p)
        {
            p.Purse = Piece("Intro purse", delegate (Batch b)
            {
                // A small drawstring purse: a rounded leather body, a cord round
                // the neck ending in a gold tag, and a linen knot.
                Lathe(b, SiegeMat.Hide, V(0, -0.25f, 0), Vector3.up, new[]
                {
                    new Vector2(0, 0), new Vector2(0.08f, 0.01f), new Vector2(0.128f, 0.05f), new Vector2(0.142f, 0.1f),
                    new Vector2(0.128f, 0.16f), new Vector2(0.08f, 0.205f), new Vector2(0.046f, 0.225f),
                    new Vector2(0.05f, 0.245f), new Vector2(0.078f, 0.275f), new Vector2(0.072f, 0.285f)
                }, 12);
                // A shadowed cone set in the purse mouth. The body profile starts at -0.25 and
                // rises about 0.285, so its top lies near y 0.03.
                Lathe(b, SiegeMat.Shadow, V(0, 0.03f, 0), Vector3.up, new[] { new Vector2(0.07f, 0), new Vector2(0, -0.025f) }, 12);
                // At y -0.03, which is 0.22 above the body base, the cord ring of radius 0.05
                // wraps the neck, whose narrowest radius is 0.046.
                Ring(b, SiegeMat.Hide, V(0, -0.03f, 0), Vector3.up, 0.05f, 0.012f, 12);
                // The cord leaves the ring's outer edge at x 0.05 and hangs down to the gold tag
                // placed at its last point.
                Rope(b, SiegeMat.Hide, new[] { V(0.05f, -0.03f, 0), V(0.08f, -0.07f, -0.02f), V(0.085f, -0.12f, -0.03f) }, 0.007f, 4);
                Ball(b, SiegeMat.Gold, V(0.085f, -0.125f, -0.03f), Vector3.one * 0.014f, 3, 6);
                Ball(b, SiegeMat.Canvas, V(0, -0.15f, -0.135f), new Vector3(0.05f, 0.045f, 0.012f), 3, 8);
            });
            p.Coin = Piece("Intro coin", delegate (Batch b)
            {
                // A thick round coin turned edge on: the rimmed drum and a low
                // boss on each face.
                var batch = new Batch();
                // The coin is built upright in its own batch. The drum starts at -0.012 and is
                // 0.024 tall, so it is centred on the origin, with a 0.004 chamfer from radius
                // 0.049 to 0.055 at each rim.
                Lathe(batch, SiegeMat.Gold, V(0, -0.012f, 0), Vector3.up,
                    new[] { new Vector2(0, 0), new Vector2(0.049f, 0), new Vector2(0.055f, 0.004f), new Vector2(0.055f, 0.02f), new Vector2(0.049f, 0.024f), new Vector2(0, 0.024f) }, 18);
                // One boss sits on each flat face: the up boss at +0.012, and the down boss on a
                // downward axis at -0.012.
                Lathe(batch, SiegeMat.Gold, V(0, 0.012f, 0), Vector3.up, new[] { new Vector2(0.03f, 0), new Vector2(0.026f, 0.003f), new Vector2(0, 0.004f) }, 12);
                Lathe(batch, SiegeMat.Gold, V(0, -0.012f, 0), Vector3.down, new[] { new Vector2(0.03f, 0), new Vector2(0.026f, 0.003f), new Vector2(0, 0.004f) }, 12);
                // Rotating 90° about z turns the axis onto x, so the coin stands edge on. Because
                // the drum is centred, it turns about its own middle.
                EmitTransformed(b, batch, Vector3.zero, Quaternion.Euler(0, 0, 90f), 1f);
            });
            p.Bandage = Piece("Intro bandage", delegate (Batch b)
            {
                // A rolled linen bandage: two nested bands and a small crossed
                // tie on the side.
                Frustum(b, SiegeMat.Canvas, V(0, -0.05f, 0), 0.2f, 0.19f, 0.1f, 12);
                // A second band slightly narrower than the first (0.195/0.185 against 0.2/0.19)
                // with the same height.
                Frustum(b, SiegeMat.Canvas, V(0, -0.05f, 0), 0.195f, 0.185f, 0.1f, 12);
                // Two boxes share a centre with their width and height swapped, 0.09×0.03 and
                // 0.03×0.09, forming a cross at z -0.19, just outside the roll's radius.
                OBox(b, SiegeMat.Canvas, V(0.08f, 0.02f, -0.19f), Vector3.right, Vector3.up, Vector3.forward, new Vector3(0.09f, 0.03f, 0.02f), true);
                OBox(b, SiegeMat.Canvas, V(0.08f, 0.02f, -0.19f), Vector3.right, Vector3.up, Vector3.forward, new Vector3(0.03f, 0.09f, 0.02f), true);
            });
        }
        /// <summary>
        /// Builds the house, then a roof emitted as a child of it, then the door and shutter as
        /// child pieces placed at their hinges.
        /// </summary>
        void BuildDoorstep(IntroProps p)
        {
            p.Doorstep = Piece("Intro doorstep house", delegate (Batch b)
            {
                // Footprint x -3.5 to 3.5, z 0 to 6; the street front is MinZ.
                var w = new SiegeRect(-3.5f, 3.5f, 0f, 6f);
                // Masonry shell: plastered walls with the doorway and porch cut out.
                Block(b, SiegeMat.PlasterCream, V(w.MinX, 0, w.MinZ), V(-0.55f, 6.4f, w.MinZ + 0.3f), false);
                Block(b, SiegeMat.PlasterCream, V(ArchRing, 0, w.MinZ), V(w.MaxX, 6.4f, w.MinZ + 0.3f), false);
                Block(b, SiegeMat.PlasterCream, V(-0.55f, 2.15f, w.MinZ), V(ArchRing, 6.4f, w.MinZ + 0.3f), false);
                // Behind the front wall, the solid body starts 1.6 back. The next three blocks
                // enclose a porch ±ArchDepth wide and 2.6 tall between depths 0.3 and 1.6.
                Block(b, SiegeMat.PlasterCream, V(w.MinX, 0, w.MinZ + 1.6f), V(w.MaxX, 6.4f, w.MaxZ), false);
                Block(b, SiegeMat.PlasterCream, V(w.MinX, 0, w.MinZ + 0.3f), V(-ArchDepth, 6.4f, w.MinZ + 1.6f), false);
                Block(b, SiegeMat.PlasterCream, V(ArchDepth, 0, w.MinZ + 0.3f), V(w.MaxX, 6.4f, w.MinZ + 1.6f), false);
                Block(b, SiegeMat.PlasterCream, V(-ArchDepth, 2.6f, w.MinZ + 0.3f), V(ArchDepth, 6.4f, w.MinZ + 1.6f), false);
                // Pulled 0.01 forward so the dark back face does not lie on the block face at MinZ
                // + 1.6.
                Face(b, SiegeMat.Shadow, Vector3.back, V(-ArchDepth, 0, w.MinZ + 1.6f - 0.01f), V(ArchDepth, 0, w.MinZ + 1.6f - 0.01f), V(ArchDepth, 2.6f, w.MinZ + 1.6f - 0.01f), V(-ArchDepth, 2.6f, w.MinZ + 1.6f - 0.01f));
                Face(b, SiegeMat.Shadow, Vector3.down, V(-ArchDepth, 2.59f, w.MinZ + 0.3f), V(ArchDepth, 2.59f, w.MinZ + 0.3f), V(ArchDepth, 2.59f, w.MinZ + 1.6f), V(-ArchDepth, 2.59f, w.MinZ + 1.6f));
                // A plank floor 0.01 above ground, running through both the doorway and the porch.
                Face(b, SiegeMat.Planks, Vector3.up, V(-ArchDepth, 0.01f, w.MinZ), V(ArchDepth, 0.01f, w.MinZ), V(ArchDepth, 0.01f, w.MinZ + 1.6f), V(-ArchDepth, 0.01f, w.MinZ + 1.6f));
                // Shadowed reveals of the doorway and the porch behind it.
                foreach (float sd in new[] { -1f, 1f })
                {
                    // Normals of -sd·right point into the opening on each side.
                    Face(b, SiegeMat.Shadow, -sd * Vector3.right, V(sd * ArchRing, 0, w.MinZ), V(sd * ArchRing, 0, w.MinZ + 0.3f), V(sd * ArchRing, 2.15f, w.MinZ + 0.3f), V(sd * ArchRing, 2.15f, w.MinZ));
                    Face(b, SiegeMat.Shadow, -sd * Vector3.right, V(sd * ArchDepth, 0, w.MinZ + 0.3f), V(sd * ArchDepth, 0, w.MinZ + 1.6f), V(sd * ArchDepth, 2.6f, w.MinZ + 1.6f), V(sd * ArchDepth, 2.6f, w.MinZ + 0.3f));
                }
                Face(b, SiegeMat.Shadow, Vector3.down, V(-ArchRing, 2.14f, w.MinZ), V(ArchRing, 2.14f, w.MinZ), V(ArchRing, 2.14f, w.MinZ + 0.3f), V(-ArchRing, 2.14f, w.MinZ + 0.3f));
                // Timber framing: floor beam, corner and wall posts, eaves beam,
                // a brace, door posts and lintel.
                Timber(b, SiegeMat.Beam, V(w.MinX - 0.14f, 3.25f, (w.MinZ - 0.2f + w.MaxZ) * 0.5f), V(w.MaxX + 0.14f, 3.25f, (w.MinZ - 0.2f + w.MaxZ) * 0.5f), 6.3f, 0.3f, Vector3.up, 2);
                foreach (float dx in new[] { w.MinX, w.MaxX })
                    Timber(b, SiegeMat.Beam, V(dx, 0, w.MinZ - 0.1f), V(dx, 6f, w.MinZ - 0.1f), 0.38f, 0.38f, Vector3.back);
                // The wall posts rise to 3.1, just under the floor beam.
                foreach (float ux in new[] { -2f, 2.7f })
                    Timber(b, SiegeMat.Beam, V(ux, 0, w.MinZ - 0.06f), V(ux, 3.1f, w.MinZ - 0.06f), 0.27f, 0.16f, Vector3.back);
                Timber(b, SiegeMat.Beam, V(w.MinX, 6.1f, w.MinZ - 0.08f), V(w.MaxX, 6.1f, w.MinZ - 0.08f), 0.24f, 0.18f, Vector3.back);
                Timber(b, SiegeMat.Beam, V(w.MinX + 0.3f, StoneDoorSpring, w.MinZ - 0.1f), V(w.MinX + 1.9f, 6f, w.MinZ - 0.1f), 0.2f, 0.14f, Vector3.back);
                foreach (float s in new[] { -1f, 1f })
                    Timber(b, SiegeMat.Beam, V(s * 0.65f, 0, w.MinZ - 0.09f), V(s * 0.65f, 2.23f, w.MinZ - 0.09f), 0.2f, 0.2f, Vector3.back);
                // The lintel at 2.31 spans ±0.87 and rests above the door posts, which stop at
                // 2.23.
                Timber(b, SiegeMat.Beam, V(-0.87f, 2.31f, w.MinZ - 0.11f), V(0.87f, 2.31f, w.MinZ - 0.11f), 0.24f, 0.26f, Vector3.back, 2, SiegeMat.BeamEnd);
                // A stone doorstep slab before the door.
                OBox(b, SiegeMat.Fieldstone, V(0, 0.09f, w.MinZ - 0.5f), Vector3.right, Vector3.up, Vector3.back, new Vector3(2f, 0.18f, 0.8f));
                // Upper window on the right: dark opening, side posts, head beam and sill.
                var win = V(1.6f, 4.55f, w.MinZ);
                Face(b, SiegeMat.Shadow, Vector3.back, win + V(-0.42f, -0.48f, -0.02f), win + V(0.42f, -0.48f, -0.02f), win + V(0.42f, 0.48f, -0.02f), win + V(-0.42f, 0.48f, -0.02f));
                foreach (float ex in new[] { -0.5f, 0.5f })
                    Timber(b, SiegeMat.Beam, win + V(ex, -0.55f, -0.07f), win + V(ex, 0.6f, -0.07f), 0.16f, 0.17f, Vector3.back);
                Timber(b, SiegeMat.Beam, win + V(-0.72f, 0.66f, -0.08f), win + V(0.72f, 0.66f, -0.08f), 0.19f, 0.2f, Vector3.back, 2);
                Timber(b, SiegeMat.Beam, win + V(-0.74f, -0.6f, -0.13f), win + V(0.74f, -0.6f, -0.13f), 0.13f, 0.3f, Vector3.back, 2, SiegeMat.BeamEnd);
                // A shuttered square window to the left and a small round window low down.
                SquareWindow(b, V(-1.6f, 4.55f, w.MinZ), Vector3.right, Vector3.up, Vector3.back, 0.82f, ArchDepth, 4243, true, SiegeMat.PaintedBlue, true);
                RoundWindow(b, V(-1.25f, 1.5f, w.MinZ), Vector3.right, Vector3.up, Vector3.back, 0.36f, SiegeMat.Fieldstone, 4244);
                Lantern(b, V(HallDado, 2.2f, w.MinZ - 0.03f), Vector3.back);
                PropFlowerPot(b, V(-1.55f, 0, w.MinZ - 0.3f), 1.3f, 1);
                PropFlowerPot(b, V(-2f, 0, w.MinZ - 0.28f), 1.1f, 2);
                PropBucket(b, V(2.15f, 0, w.MinZ - 0.38f), 1f);
                PropBroom(b, V(-2.6f, 0, w.MinZ - 0.5f), new Vector3(0.12f, 1.3f, 0.4f));
                PropBarrel(b, V(3f, 0, w.MinZ - ArchRing), 0.95f, 4246, null);
                // Paving in front of the house, with a neighbouring house to either side.
                Face(b, SiegeMat.Paving, Vector3.up, V(-14f, 0.005f, -12f), V(14f, 0.005f, -12f), V(14f, 0.005f, w.MinZ), V(-14f, 0.005f, w.MinZ));
                foreach (float s in new[] { -1f, 1f })
                    HouseAt(b, V(s * 6.8f, 0, 3f), 6.4f, RingHouseDepth, 5.6f + (s > 0 ? 1.2f : 0f), Vector3.back, 4250 + (s > 0 ? 1 : 0));
            });
            var doorRoof = new Batch();
            // The roof sits on the wall tops at 6.4, centred at z 3 in the 0..6 footprint; Length
            // 7 and HalfSpan 3 fit the 7 by 6 plan.
            RoofOn(doorRoof, new RoofSpec
            {
                Cover = RoofCover.Planks, HalfSpan = 3f, Length = 7f, Rise = 3.4f, Eaves = 0.7f,
                EndsMin = 0.5f, EndsMax = 0.5f,
                Gable = SiegeMat.PlasterCream, WindowRing = SiegeMat.Beam, GableMin = true, GableMax = true
            }, V(0, 6.4f, 3f), true, 4245);
            // The roof is emitted from its own batch with p.Doorstep as its parent.
            Emit("Intro doorstep roof", doorRoof, p.Doorstep, true, false);
            // Door leaf hinged at the left jamb, just proud of the wall: planks,
            // three rails, a diagonal brace and an iron lock plate.
            p.DoorHinge = V(-ArchRing, 0, 0.02f);
            p.Door = Piece("Intro door", delegate (Batch b)
            {
                // The leaf is 1.1 wide, and its centre lies ArchRing to the right of the hinge at
                // -ArchRing, which puts it at doorstep x 0. Everything here is local to the hinge,
                // so rotating p.Door swings the leaf about that jamb.
                OBox(b, SiegeMat.DoorWood, V(ArchRing, 1.07f, 0f), Vector3.right, Vector3.up, Vector3.back, new Vector3(1.1f, 2.14f, 0.08f), true);
                foreach (float y in new[] { 0.4f, 1.1f, 1.85f })
                    OBox(b, SiegeMat.Beam, V(ArchRing, y, -0.06f), Vector3.right, Vector3.up, Vector3.back, new Vector3(1f, 0.13f, 0.05f));
                // A diagonal brace from (0.15, 0.5) to (0.95, 1.05) across the rails, toward the
                // lock side.
                Timber(b, SiegeMat.Beam, V(0.15f, 0.5f, -0.06f), V(0.95f, 1.05f, -0.06f), 0.11f, 0.05f, Vector3.back);
                OBox(b, SiegeMat.Iron, V(0.92f, 1f, -0.1f), Vector3.right, Vector3.up, Vector3.back, new Vector3(0.08f, 0.1f, 0.06f));
            });
            // Parent first, then set localPosition, so the hinge value is read in the doorstep's
            // space.
            p.Door.SetParent(p.Doorstep, false);
            p.Door.localPosition = p.DoorHinge;
            // Shutter for the upper window, hinged on its left side.
            p.WindowCentre = V(1.6f, 4.55f, 0f);
            // The hinge x is 1.18, which is 1.6 - 0.42, the left edge of the window opening. The
            // shutter box is centred 0.42 from it, so it covers 1.18 to 2.02, exactly 1.6 ± 0.42.
            p.ShutterHinge = V(1.18f, 4.55f, -0.1f);
            p.Shutter = Piece("Intro shutter", delegate (Batch b)
            {
                OBox(b, SiegeMat.DoorWood, V(0.42f, 0f, 0f), Vector3.right, Vector3.up, Vector3.back, new Vector3(0.84f, 0.96f, 0.06f), true);
                foreach (float y in new[] { -0.28f, 0.28f })
                    OBox(b, SiegeMat.Beam, V(0.42f, y, -0.04f), Vector3.right, Vector3.up, Vector3.back, new Vector3(0.78f, 0.08f, 0.04f));
            });
            // Same order as the door: parent, then place at the hinge.
            p.Shutter.SetParent(p.Doorstep, false);
            p.Shutter.localPosition = p.ShutterHinge;
            p.Stick = Piece("Intro stick", delegate (Batch b)
            {
                // Four points spanning 1.24 along x with slight kinks in y and z; the ends lie
                // exactly on the axis.
                var end = new[] { V(-0.62f, 0, 0), V(-0.2f, 0.012f, 0.006f), V(0.2f, 0.012f, -0.004f), V(0.62f, 0, 0) };
                Rope(b, SiegeMat.Bark, end, 0.03f, 6);
                // Only the first and last points get a rounded cap.
                foreach (var pt in new[] { end[0], end[end.Length - 1] })
                    Ball(b, SiegeMat.Bark, pt, new Vector3(0.03f, 0.03f, 0.03f), 3, 6);
            });
            p.Bundle = Piece("Intro bundle", delegate (Batch b)
            {
                // A cloth bundle with a smaller one against it, tied at the top
                // in a knot with two ears.
                Ball(b, SiegeMat.Canvas, V(0, -0.25f, 0), new Vector3(0.22f, 0.17f, 0.2f), 6, 12, lump: 0.09f, seed: 77);
                Ball(b, SiegeMat.Canvas, V(0.07f, -0.3f, -0.06f), new Vector3(0.13f, 0.1f, 0.12f), 4, 9, seed: 78, lump: 0.1f);
                Ball(b, SiegeMat.Rug, V(0, -0.06f, 0), new Vector3(StoneBevel, 0.05f, StoneBevel), 4, 8);
                // Two ears at x ±0.065, tilted ±35° about z, make the knot symmetric.
                foreach (float sx in new[] { -1f, 1f })
                    Ball(b, SiegeMat.Rug, V(sx * 0.065f, -0.01f, 0), new Vector3(0.07f, 0.025f, 0.04f), 3, 8, rotation: Quaternion.Euler(0, 0, sx * 35f));
            });
        }
        /// <summary>
        /// Writes the stair dimensions into p, then builds the stair, its walls and the houses
        /// beside it.
        /// </summary>
        void BuildSteps(IntroProps p)
        {
            // Nine treads down from the upper paving to the lane, walled on both sides.
            const int StepCount = 9;
            const float TreadRise = 0.36f;
            // 9 × 0.36 gives the upper paving a height of 3.24.
            float topY = StepCount * TreadRise;
            const float z0 = 0f;                       // top edge of the stair
            // The run of each tread is ScaffoldHeight, so the lane begins nine runs forward;
            // p.StepRun stores the same value.
            const float z1 = StepCount * ScaffoldHeight;  // the doorstep lane
            p.StepCount = StepCount;
            p.StepRise = TreadRise;
            p.StepRun = ScaffoldHeight;
            // The top point lies 0.5 behind the first edge and the bottom point 0.6 past the foot.
            p.StepTop = V(0, topY, z0 - 0.5f);
            p.StepBottom = V(0, 0, z1 + 0.6f);
            p.Steps = Piece("Intro steps", delegate (Batch b)
            {
                Block(b, SiegeMat.Paving, V(-2.4f, 0f, z0 - 10f), V(2.4f, topY, z0), false);
                for (int i = 0; i < StepCount; i++)
                {
                    // Tread i has its top at topY - (i + 1)·0.36: tread 0 is at 2.88 and tread 8
                    // at 0, level with the lane. Its front edge is at i runs.
                    float top = topY - (i + 1) * TreadRise, fz = z0 + i * ScaffoldHeight;
                    Block(b, SiegeMat.Fieldstone, V(-2.4f, 0, fz), V(2.4f, top + 0.0072f, fz + ScaffoldHeight), false);
                    // A stone nosing along the front of each tread.
                    OBox(b, SiegeMat.CastleStone, V(0, top - 0.02f, fz + StoneBevel), Vector3.right, Vector3.up, Vector3.forward, new Vector3(4.8f, 0.1f, 0.16f));
                }
                Face(b, SiegeMat.Paving, Vector3.up, V(-2.4f, 0.01f, z1), V(2.4f, 0.01f, z1), V(2.4f, 0.01f, z1 + 14f), V(-2.4f, 0.01f, z1 + 14f));
                foreach (float s in new[] { -1f, 1f })
                {
                    float x = s * 2.8f;
                    // The side walls are 0.8 thick at x ±2.8. Beside the upper paving they stand
                    // ArchDepth above its surface, and along the lane they are ArchDepth tall.
                    Block(b, SiegeMat.CastleStone, V(Mathf.Min(x - 0.4f, x + 0.4f), 0, z0 - 10f), V(Mathf.Max(x - 0.4f, x + 0.4f), topY + ArchDepth, z0 + 0.2f), false);
                    Block(b, SiegeMat.CastleStone, V(Mathf.Min(x - 0.4f, x + 0.4f), 0, z0 + 0.2f), V(Mathf.Max(x - 0.4f, x + 0.4f), ArchDepth, z1 + 14f), false);
                    // Segment k rises to topY - k·0.36 + ArchDepth, one rise plus ArchDepth above
                    // its tread. For k = 0 that is 3.24 + ArchDepth against a tread at 2.88.
                    for (int k = 0; k < StepCount; k++)
                        Block(b, SiegeMat.CastleStone, V(Mathf.Min(x - 0.4f, x + 0.4f), 0, z0 + k * ScaffoldHeight),
                            V(Mathf.Max(x - 0.4f, x + 0.4f), topY - k * TreadRise + ArchDepth, z0 + (k + 1) * ScaffoldHeight), false);
                    // Houses on each side face the stair centre.
                    var inward = V(-s, 0f, 0f);
                    float zx = s * 6.6f;
                    for (int k = 0; k < 2; k++)
                    {
                        // Upper houses at x ±6.6 and z -2.6 and -9.2 stand on 6.8 by 6.4 plinths
                        // raised to the upper wall top.
                        var q = V(zx, topY + ArchDepth, z0 - 2.6f - k * 6.6f);
                        Block(b, SiegeMat.CastleStone, V(q.x - 3.4f, 0, q.z - 3.2f), V(q.x + 3.4f, q.y, q.z + 3.2f), false);
                        HouseAt(b, q, RingHouseDepth, 6.4f, 5.6f + k * 1.3f, inward, 8800 + k + (s > 0 ? 10 : 0));
                    }
                    // Houses along the lane at the foot of the stair.
                    for (int k = 0; k < 2; k++)
                    {
                        // Lower houses at z1 + 3.4 and z1 + 10.2 stand on plinths ArchDepth high.
                        var q = V(zx, ArchDepth, z1 + 3.4f + k * 6.8f);
                        Block(b, SiegeMat.CastleStone, V(q.x - 3.4f, 0, q.z - 3.3f), V(q.x + 3.4f, q.y, q.z + 3.3f), false);
                        HouseAt(b, q, 6.4f, 6.4f, RingHouseDepth - k * ScaffoldHeight, inward, 8820 + k + (s > 0 ? 10 : 0));
                    }
                }
                // The lane paving ends at z1 + 14; this house, facing back, closes it.
                HouseAt(b, V(0f, 0f, z1 + 14f + 3.4f), 8f, 6.6f, 7f, Vector3.back, 8840);
                IntroBarrels(b, V(-1.5f, 0f, z1 + 9f), 8841);
                PropSack(b, V(1.6f, 0f, z1 + 4f), 1f, 8842);
                PropSack(b, V(1.9f, 0f, z1 + 4.6f), ScaffoldHeight, 8843);
                PropBucket(b, V(1.7f, 0f, z1 + 10.5f), 1f);
            });
        }
    }
}
