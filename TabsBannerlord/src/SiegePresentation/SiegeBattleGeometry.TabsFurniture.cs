/*
 * Builds procedural meshes for a dresser, stone paving, a throne, a rug, a pelt and a market stall
 * from bevelled boxes, lathed profiles, slabs and single triangles. Colours are turned into
 * palette tones by Pal before use. Where a seed is taken, it is fed to SiegeTextures.Hash together
 * with an index and a fixed per-feature salt number, so the same seed always rebuilds the same
 * layout. Five of the methods add to a Batch the caller supplies; the market stall fills its own
 * Batch and passes it to EmitPalette at the end. Quad and Diamond split flat shapes into two
 * Facing triangles for the rug.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : System.IDisposable
    {
        /// <summary>A kitchen dresser against a wall: plinth, cupboard with two panelled doors
        /// and knobs, counter top, back board, side cheeks, two shelves and a cornice. Plates
        /// lean on the counter and shelves, with pots in some places, and a jug and two cups
        /// stand on the counter. The seed picks the counter's board tone and the pots.</summary>
        void TabsDresser(Batch b, Vector3 wallFoot, Vector3 facing, int seed)
        {
            // The frame is right along the wall, world up, and n out from the wall. If facing has
            // no horizontal part, the cross product with up is zero and right degenerates.
            var n = facing.normalized;
            var right = Vector3.Cross(Vector3.up, n).normalized;
            Vector3 up = Vector3.up;
            var wood = Pal(C(0.64f, 0.42f, 0.26f));
            var woodLight = Pal(C(0.72f, 0.48f, 0.3f));
            // The hash scaled by the array length picks a board tone. The modulo keeps the index
            // below Length even if the product reaches Length.
            var plank = Pal(BoardTones[(int)(SiegeTextures.Hash(seed, 1, 91) * BoardTones.Length) % BoardTones.Length]);
            var ironFrame = Pal(FrameTone);
            var ironDark = Pal(FrameToneDark);
            var stone = Pal(C(0.4f, 0.41f, 0.47f));

            // Maps dresser-local coordinates to world space: u sideways along the wall, lift
            // upward, out0 outward. For example, At(0.49, 0.5, 0.555) lies 0.49 right, 0.5 up and
            // 0.555 out from wallFoot.
            Vector3 At(float u, float lift, float out0) => wallFoot + right * u + up * lift + n * out0;

            // Every dresser part is a bevelled box centred at At(u, lift, out0) and aligned to the
            // wall frame, with the given half-sizes.
            void Line(Vector2 tone, float u, float lift, float out0, float halfW, float halfH, float halfD, float bevel)
            {
                BevelBox(b, tone, At(u, lift, out0), right, up, n, V(halfW, halfH, halfD), bevel);
            }

            Line(ironDark, 0f, 0.05f, 0.26f, 0.98f, 0.05f, 0.25f, 0.015f); // plinth
            // The body's centre height of 0.5 and half-height of 0.4 give a span of 0.1–0.9, so it
            // sits on the plinth top (0.05 + 0.05). The counter's half-height of 0.025 then
            // carries it from 0.9 to 0.95.
            Line(wood, 0f, 0.5f, 0.275f, 1f, 0.4f, 0.275f, 0.02f); // cupboard body
            Line(plank, 0f, 0.925f, 0.3f, 1.05f, 0.025f, 0.3f, 0.015f); // counter top
            foreach (float sg in new[] { -1f, 1f })
            {
                // The body's front face is at 0.55. Each door (out 0.555 ± 0.02) straddles that
                // face, and the raised panel in front of it reaches 0.587. The knobs sit at u =
                // ±0.09, just beside the centre stile.
                Line(woodLight, sg * 0.49f, 0.5f, 0.555f, 0.44f, 0.33f, 0.02f, 0.014f); // door
                Line(wood, sg * 0.49f, 0.5f, 0.575f, 0.32f, 0.22f, 0.012f, 0.01f);
                Line(stone, sg * 0.09f, 0.56f, 0.59f, 0.03f, 0.03f, 0.025f, 0.01f); // knob
            }

            Line(ironFrame, 0f, 0.5f, 0.56f, 0.02f, 0.36f, 0.02f, 0.008f); // center stile
            // The back board spans 0.94–2.0 in height, rising from the counter top to under the
            // cornice. It stays 0.03 deep against the wall.
            Line(ironDark, 0f, 1.47f, 0.015f, 0.96f, 0.53f, 0.015f, 0.006f); // back board
            foreach (float sg in new[] { -1f, 1f })
                Line(wood, sg * 0.98f, 1.47f, 0.16f, 0.03f, 0.53f, 0.16f, 0.012f); // side cheeks
            // The shelf tops land at 1.35 and 1.72, which are the heights the plates and pots
            // below use.
            foreach (float lift in new[] { 1.33f, 1.7f })
                Line(plank, 0f, lift, 0.16f, 0.96f, 0.02f, 0.16f, 0.008f); // shelves
            Line(wood, 0f, 2.03f, 0.18f, 1.06f, 0.04f, 0.2f, 0.02f); // cornice
            // A thin rail at 1.97 runs along the front under the cornice, which spans 1.99–2.07.
            Line(ironFrame, 0f, 1.97f, 0.3f, 1f, 0.02f, 0.02f, 0.008f);

            var stoneLight = Pal(C(0.9f, 0.91f, 0.94f));
            var stoneSeam = Pal(C(0.28f, 0.4f, 0.74f));
            var stoneDark = Pal(C(0.8f, 0.46f, 0.3f));
            var brick = Pal(C(0.66f, 0.36f, 0.24f));
            // Tilting the outward normal upward by 0.22 before normalising gives the plates a lean
            // back toward the wall.
            var lineN = n + up * 0.22f;
            var leanNormal = lineN.normalized;
            // These are the top surfaces of the counter (0.95) and the two shelves (1.35, 1.72).
            // Index 0 is the counter.
            var testLift = new[] { 0.95f, 1.35f, 1.72f };
            for (int course = 0; course < testLift.Length; course++)
            {
                // The counter holds 3 items spaced 0.5 apart, and each shelf holds 4 spaced 0.44
                // apart, centred on u = 0. For count 4 the offsets are -0.66, -0.22, 0.22, 0.66;
                // for count 3 they are -0.5, 0, 0.5.
                int count = course == 0 ? 3 : 4;
                for (int k = 0; k < count; k++)
                {
                    float u = (k - (count - 1) * 0.5f) * (course == 0 ? 0.5f : 0.44f);
                    // The ternary wraps the whole sum: counter plates get a fixed 0.16, while
                    // shelf plates get 0.12 plus up to 0.02 from the hash.
                    float bulge = course == 0 ? 0.16f : 0.12f + SiegeTextures.Hash(k, course + seed, 92) * 0.02f;
                    // Only shelf slots can hold a pot, when the salt-93 hash falls under 0.3. The
                    // counter always gets plates, which leaves room for the jug and cups.
                    if (course > 0 && SiegeTextures.Hash(k, course + seed, 93) < 0.3f) // a pot in place of a plate
                    {
                        // A dark item uses the taller four-point profile in stoneDark. Otherwise
                        // it is the short two-point brick profile also used for the counter cups.
                        bool dark = SiegeTextures.Hash(k, course + seed, 94) < 0.5f;
                        Lathe(b, dark ? stoneDark : brick, At(u, testLift[course], 0.15f),
                            up, dark
                                ? new[] { new Vector2(0.07f, 0f), new Vector2(0.09f, 0.1f),
                                    new Vector2(0.06f, 0.2f), new Vector2(0.05f, 0.24f) }
                                : new[] { new Vector2(0.045f, 0f), new Vector2(0.055f, 0.11f) }, 10);
                    }
                    else
                        Plate(b, stoneLight, stoneSeam,
                            At(u, testLift[course] + bulge + 0.005f, 0.06f + bulge * 0.22f),
                            leanNormal, bulge);
                }
            }

            // The jug stands at u = -0.55 on the counter top (0.95), 0.38 out, in front of the
            // plates at u = -0.5.
            Lathe(b, stoneDark, At(-0.55f, 0.95f, 0.38f),
                up, new[] { new Vector2(0.08f, 0f), new Vector2(0.1f, 0.12f), new Vector2(0.07f, 0.24f),
                    new Vector2(0.055f, 0.29f) }, 10);
            // The two cups stand at u = 0.35 and 0.55, in front of the counter plate at u = 0.5.
            foreach (float insetRing in new[] { 0.35f, 0.55f })
                Lathe(b, brick, At(insetRing, 0.95f, 0.4f), up,
                    new[] { new Vector2(0.045f, 0f), new Vector2(0.055f, 0.11f) }, 10);
        }

        /// <summary>Stone paving over a grout bed: courses of random depth, each laid as blocks of
        /// random length from a random offset, trimmed to the footprint.</summary>
        void TabsStoneFloor(Batch b, SiegeRect r, int seed, float y = 0f, Color[] tones = null, Color? groutTone = null)
        {
            // The grout bed sits at y + 0.022, just under the slab base at y + 0.023.
            Vector3 P(float x, float z) => V(x, y + 0.022f, z);
            Vector2 grout = Pal(groutTone ?? C(0.44f, 0.41f, 0.4f));
            // These two triangles cover the whole footprint as one grout rectangle under the
            // blocks.
            Facing(b, grout, P(r.MinX, r.MinZ), P(r.MaxX, r.MinZ), P(r.MaxX, r.MaxZ), Vector3.up);
            Facing(b, grout, P(r.MinX, r.MinZ), P(r.MaxX, r.MaxZ), P(r.MinX, r.MaxZ), Vector3.up);
            // The default tones are used only when the caller passes none.
            tones ??= new[] { C(0.82f, 0.78f, 0.72f), C(0.78f, 0.74f, 0.69f), C(0.85f, 0.81f, 0.75f),
                C(0.75f, 0.72f, 0.68f), C(0.8f, 0.77f, 0.73f) };
            // blockId keeps counting across rows, so every block in the floor gets its own width,
            // tone and thickness hashes.
            int row = 0, blockId = 0;
            // Rows advance along Z until less than 0.05 remains. Each pass adds more than 0.05, so
            // the loop ends.
            for (float v0 = r.MinZ; v0 < r.MaxZ - 0.05f;)
            {
                // A course is 0.55–0.9 deep, limited to the depth still left.
                float h = Mathf.Min(r.MaxZ - v0, 0.55f + SiegeTextures.Hash(row, seed, 101) * 0.35f);
                // A leftover under 0.3 is folded into this course so no thin sliver remains. With
                // 1.1 left and h = 0.9, the 0.2 remainder makes h = 1.1.
                if (r.MaxZ - (v0 + h) < 0.3f) h = r.MaxZ - v0;
                float u0 = r.MinX - SiegeTextures.Hash(row, seed, 102) * 0.9f;
                for (; u0 < r.MaxX - 0.05f; blockId++)
                {
                    // Block lengths run from 0.7 to 1.5, so u0 always advances and the inner loop
                    // ends.
                    float w = 0.7f + SiegeTextures.Hash(blockId, seed, 103) * 0.8f;
                    float a = Mathf.Max(u0, r.MinX), c = Mathf.Min(u0 + w, r.MaxX);
                    // A gap under 0.25 before MaxX is absorbed by stretching this block to the
                    // edge.
                    if (r.MaxX - c < 0.25f) c = r.MaxX;
                    // A clipped piece 0.1 wide or less is skipped, but u0 still advances past it.
                    if (c - a > 0.1f)
                    {
                        var quad = new List<Vector2>
                        {
                            new Vector2(a, v0), new Vector2(c, v0),
                            new Vector2(c, v0 + h), new Vector2(a, v0 + h),
                        };
                        var tone = Pal(tones[(int)(SiegeTextures.Hash(blockId, seed, 104) * tones.Length) % tones.Length]);
                        // Each slab is 0.018–0.024 thick, so neighbouring blocks stand at slightly
                        // different heights.
                        Slab(b, quad, y + 0.023f, 0.018f + SiegeTextures.Hash(blockId, seed, 105) * 0.006f,
                            tone, 0.05f, 0.03f);
                    }
                    u0 = c;
                }
                v0 += h;
                row++;
            }
        }

        /// <summary>A throne: base, seat, cushion, high back with a cloth, and arms. The southern
        /// one is red and gilt, with gilt finials, gilt-topped posts flanking the back, a cross
        /// rail and an emblem; the northern one has turned posts and a cross rail.</summary>
        void TabsThrone(Batch b, Vector3 foot, bool northern)
        {
            // The northern throne gets lighter wood and a tan cloth. The southern one gets darker
            // wood and red cloth.
            var wood = Pal(northern ? C(0.66f, 0.48f, 0.32f) : C(0.5f, 0.29f, 0.21f));
            var woodDark = Pal(northern ? C(0.54f, 0.38f, 0.26f) : C(0.4f, 0.22f, 0.17f));
            var mantle = Pal(northern ? C(0.72f, 0.6f, 0.46f) : C(0.78f, 0.18f, 0.22f));
            var mantleDark = Pal(northern ? C(0.6f, 0.48f, 0.36f) : C(0.62f, 0.12f, 0.16f));
            var gold = Pal(C(0.95f, 0.74f, 0.3f));
            // The throne uses world axes and is not rotated. Its back is toward +Z and its front
            // toward -Z.
            var X = Vector3.right;
            var Y = Vector3.up;
            var Zz = Vector3.forward;
            BevelBox(b, woodDark, foot + Y * 0.04f - Zz * 0.01f, X, Y, Zz, V(0.52f, 0.04f, 0.35f), 0.02f);
            // The base spans 0–0.08 and the seat 0.04–0.44. The cushion above spans 0.44–0.58,
            // pulled 0.04 toward the front.
            BevelBox(b, wood, foot + Y * 0.24f, X, Y, Zz, V(0.48f, 0.2f, 0.32f), 0.03f); // seat
            if (!northern)
                BevelBox(b, gold, foot + Y * 0.4f - Zz * 0.325f, X, Y, Zz, V(0.4f, 0.022f, 0.012f), 0.008f); // gilt trim on the seat front
            BevelBox(b, mantle, foot + Y * 0.51f - Zz * 0.04f, X, Y, Zz, V(0.42f, 0.07f, 0.29f), 0.05f); // cushion
            // The back rises from 0.44 to 2.1, centred at z = 0.28, with its front face at 0.2.
            BevelBox(b, wood, foot + Y * 1.27f + Zz * 0.28f, X, Y, Zz, V(0.46f, 0.83f, 0.08f), 0.03f); // back
            // The cloth (z 0.12–0.22) covers the back's front face, and the darker panel at z =
            // 0.125 lies on the cloth.
            BevelBox(b, mantle, foot + Y * 1.25f + Zz * 0.17f, X, Y, Zz, V(0.36f, 0.6f, 0.05f), 0.045f); // mantle
            BevelBox(b, mantleDark, foot + Y * 1.25f + Zz * 0.125f, X, Y, Zz, V(0.26f, 0.5f, 0.012f), 0.01f);
            foreach (float s in new[] { -1f, 1f })
            {
                // arms
                BevelBox(b, wood, foot + X * (s * 0.5f) + Y * 0.64f - Zz * 0.04f, X, Y, Zz,
                    V(0.06f, 0.2f, 0.28f), 0.025f);
                // The cap rests on each arm, which spans 0.44–0.84 in height at x = ±0.5.
                BevelBox(b, mantle, foot + X * (s * 0.5f) + Y * 0.855f - Zz * 0.04f, X, Y, Zz,
                    V(0.08f, 0.025f, 0.3f), 0.02f);
                if (!northern)
                    // gilt finials at the arm ends
                    Blob(b, gold, foot + X * (s * 0.5f) + Y * 0.9f - Zz * 0.36f, V(0.06f, 0.06f, 0.06f), 7, true, 0f);
                else
                    BevelBox(b, woodDark, foot + X * (s * 0.5f) + Y * 0.88f - Zz * 0.36f, X, Y, Zz, V(0.07f, 0.03f, 0.05f), 0.015f);
            }
            if (!northern)
            {
                // gilt-topped posts flanking the back
                foreach (float s in new[] { -1f, 1f })
                {
                    // Each post spans 0–2.28 in height at x = ±0.52, just outside the back. The
                    // gilt ball is placed above it at 2.37.
                    BevelBox(b, woodDark, foot + X * (s * 0.52f) + Y * 1.14f + Zz * 0.28f, X, Y, Zz,
                        V(0.07f, 1.14f, 0.09f), 0.025f);
                    Blob(b, gold, foot + X * (s * 0.52f) + Y * 2.37f + Zz * 0.28f, V(0.09f, 0.09f, 0.09f), 11, true, 0f);
                }
                BevelBox(b, woodDark, foot + Y * 2.2f + Zz * 0.28f, X, Y, Zz, V(0.45f, 0.09f, 0.07f), 0.025f); // cross rail
                // The emblem is lathed along Vector3.back so it faces the front. Its centre is at
                // z = 0.2, on the back's front face.
                Lathe(b, gold, foot + Y * 2.05f + Zz * 0.2f, Vector3.back,
                    new[] { new Vector2(0.2f, 0f), new Vector2(0.19f, 0.035f), new Vector2(0.12f, 0.07f),
                        new Vector2(0.05f, 0.085f) }, 14); // emblem
            }
            else
            {
                // turned posts carrying a cross rail
                foreach (float s in new[] { -1f, 1f })
                    Lathe(b, woodDark, foot + X * (s * 0.58f) + Zz * 0.28f, Vector3.up,
                        new[] { new Vector2(0.1f, 0f), new Vector2(0.09f, 2.5f), new Vector2(0.12f, 2.55f),
                            new Vector2(0.12f, 2.65f), new Vector2(0.02f, 2.95f) }, 8);
                BevelBox(b, woodDark, foot + Y * 2.15f + Zz * 0.28f, X, Y, Zz,
                    V(0.5f, 0.08f, 0.07f), 0.025f);
            }
        }

        /// <summary>Wool rug spanning a floor band: a bevelled pile body, a gold border, dark
        /// inner bands and two long strips, a row of nested gold diamonds down the middle and
        /// tassels along both ends.</summary>
        void TabsRug(Batch b, float x0, float x1, float z0, float z1, float y)
        {
            var wool = Pal(C(0.7f, 0.16f, 0.2f));
            var woolDark = Pal(C(0.46f, 0.1f, 0.14f));
            var gold = Pal(C(0.94f, 0.73f, 0.3f));
            var lattice = Pal(C(0.94f, 0.89f, 0.77f));
            // The rug's centre and half-extents come from the band edges. For x0 = 0, x1 = 3 they
            // give cx = 1.5, ex = 1.5.
            var cx = (x0 + x1) * 0.5f;
            var cz = (z0 + z1) * 0.5f;
            var ex = (x1 - x0) * 0.5f;
            var ez = (z1 - z0) * 0.5f;
            // a pile rug with real thickness, the patterns laid flat just above the nap
            BevelBox(b, wool, V(cx, y + 0.0125f, cz), Vector3.right, Vector3.up, Vector3.forward,
                V(ex, 0.0125f, ez), 0.012f);
            // top is the upper face of the 0.025-thick pile box. Every pattern layer sits a few
            // thousandths above it.
            float top = y + 0.025f;
            // Flat draws an axis-aligned rectangle from corner (ax, az) to (bx, bz), lifted above
            // the pile.
            void Flat(Vector2 tone, float ax, float az, float bx, float bz, float lift)
            {
                Quad(b, tone, V(ax, top + lift, az), V(bx, top + lift, az),
                    V(bx, top + lift, bz), V(ax, top + lift, bz));
            }
            // gold border
            Flat(gold, x0 + 0.07f, z0 + 0.07f, x0 + 0.17f, z1 - 0.07f, 0.002f);
            Flat(gold, x1 - 0.17f, z0 + 0.07f, x1 - 0.07f, z1 - 0.07f, 0.002f);
            Flat(gold, x0 + 0.17f, z0 + 0.07f, x1 - 0.17f, z0 + 0.17f, 0.002f);
            Flat(gold, x0 + 0.17f, z1 - 0.17f, x1 - 0.17f, z1 - 0.07f, 0.002f);
            // inner band
            const float bandIn = 0.22f; // inset of the inner band from the rug's edge
            Flat(woolDark, x0 + bandIn, z0 + bandIn, x0 + bandIn + 0.04f, z1 - bandIn, 0.002f);
            Flat(woolDark, x1 - bandIn - 0.04f, z0 + bandIn, x1 - bandIn, z1 - bandIn, 0.002f);
            Flat(woolDark, x0 + bandIn + 0.04f, z0 + bandIn, x1 - bandIn - 0.04f, z0 + bandIn + 0.04f, 0.002f);
            Flat(woolDark, x0 + bandIn + 0.04f, z1 - bandIn - 0.04f, x1 - bandIn - 0.04f, z1 - bandIn, 0.002f);
            // ix0 is an inset of 0.31, but ix1 is an absolute x (x1 - 0.31). The strips therefore
            // run from x0 + 0.31 to x1 - 0.31.
            float ix0 = bandIn + 0.04f + 0.05f, ix1 = x1 - ix0;
            const float strip = 0.14f; // the longitudinal strips' depth
            Flat(woolDark, x0 + ix0, z0 + ix0, ix1, z0 + ix0 + strip, 0.002f);
            Flat(woolDark, x0 + ix0, z1 - ix0 - strip, ix1, z1 - ix0, 0.002f);
            // the field between the longitudinal strips: a row of nested gold diamonds down the middle
            float fz0 = z0 + ix0 + 0.3f, fz1 = z1 - ix0 - 0.3f;
            float txe = Mathf.Min((fz1 - fz0) * 0.5f, 0.45f);              // diamond half-depth
            float tye = Mathf.Min(ex - ix0 - 0.1f, 0.38f);                 // diamond half-width
            // There is about one diamond per 1.5 of field, and at least one. For a 4-deep rug the
            // field is 2.78, the count rounds to 2, and the centres fall at 1/4 and 3/4 of it.
            int count = Mathf.Max(1, Mathf.RoundToInt((fz1 - fz0) / 1.5f));
            for (int i = 0; i < count; i++)
            {
                float pz = Mathf.Lerp(fz0, fz1, (i + 0.5f) / count);
                // The three layers shrink to 0.55 and 0.18 of the full size. Each is placed 0.001
                // higher, so the smaller layers lie over the larger.
                Diamond(b, gold, V(cx, top + 0.003f, pz), tye, txe);
                Diamond(b, wool, V(cx, top + 0.004f, pz), tye * 0.55f, txe * 0.55f);
                Diamond(b, gold, V(cx, top + 0.005f, pz), tye * 0.18f, txe * 0.18f);
            }
            // tassels along both ends
            int n = Mathf.Max(4, Mathf.RoundToInt((x1 - x0 - 0.1f) / 0.11f));
            for (int i = 0; i < n; i++)
            {
                // Despite its name, tz is an x position, spread evenly from x0 + 0.07 to x1 -
                // 0.07.
                float tz = Mathf.Lerp(x0 + 0.07f, x1 - 0.07f, i / (float)(n - 1));
                foreach (float s in new[] { -1f, 1f })
                {
                    // Tassels lie 0.04 beyond each end of the rug at floor level, outside its
                    // footprint.
                    float lz = s < 0 ? z0 - 0.04f : z1 + 0.04f;
                    BevelBox(b, lattice, V(tz, y + 0.006f, lz), Vector3.right, Vector3.up, Vector3.forward,
                        V(0.022f, 0.006f, 0.05f), 0.004f);
                }
            }
        }

        /// <summary>An animal pelt on a floor band: a rounded, slightly scalloped hide with four
        /// legs stretched toward the corners and a few darker spots.</summary>
        void TabsPelt(Batch b, float x0, float x1, float z0, float z1, float y, int seed)
        {
            var fur = Pal(C(0.66f, 0.52f, 0.38f));
            var edge = Pal(C(0.52f, 0.4f, 0.29f));
            var cx = (x0 + x1) * 0.5f;
            var cz = (z0 + z1) * 0.5f;
            var ex = (x1 - x0) * 0.5f;
            var ez = (z1 - z0) * 0.5f;
            var outline = new List<Vector2>();
            // The 16 outline points use |cos|^0.7 and |sin|^0.7 in place of cos and sin, which
            // pushes the shape toward a rounded rectangle. At 45° the factor is about 0.785 rather
            // than 0.707, so that point lands near 0.61 ex instead of 0.55 ex.
            for (int i = 0; i < 16; i++)
            {
                float a = i * Mathf.PI * 2f / 16f;
                // The scallop varies each point's radius by up to ±4% around 1.
                float scallop = 1f + (SiegeTextures.Hash(i, seed, 111) - 0.5f) * 0.08f;
                float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                float px = ex * 0.78f * scallop * Mathf.Pow(Mathf.Abs(cos), 0.7f) * Mathf.Sign(cos);
                float pz = ez * 0.8f * scallop * Mathf.Pow(Mathf.Abs(sin), 0.7f) * Mathf.Sign(sin);
                outline.Add(new Vector2(cx + px, cz + pz));
            }
            Slab(b, outline, y, 0.03f, fur, 0f, 0.02f);
            foreach (float sx in new[] { -1f, 1f }) // legs stretched toward the corners
                foreach (float sz in new[] { -1f, 1f })
                {
                    // Each leg runs from 55%/50% of the half-extents out to 98%/92%, toward one
                    // corner of the band.
                    var p0 = new Vector2(cx + sx * ex * 0.55f, cz + sz * ez * 0.5f);
                    var p1 = new Vector2(cx + sx * ex * 0.98f, cz + sz * ez * 0.92f);
                    var dir = (p1 - p0).normalized;
                    // nrm is perpendicular to the leg with length 0.11. The five-point outline is
                    // 0.154 wide each side at the body, narrows to 0.066 at the paw, and ends in a
                    // tip 0.05 beyond p1.
                    var nrm = new Vector2(-dir.y, dir.x) * 0.11f;
                    Slab(b, new List<Vector2>
                    {
                        p0 - nrm * 1.4f, p1 - nrm * 0.6f, p1 + dir * 0.05f, p1 + nrm * 0.6f, p0 + nrm * 1.4f,
                    }, y, 0.022f, fur, 0f, 0.015f);
                }
            for (int i = 0; i < 5; i++) // darker spots
            {
                // Spot centres stay within 35% of ex and 40% of ez of the middle, and their radii
                // run 0.1–0.2.
                var s0 = new Vector2(cx + (SiegeTextures.Hash(i, seed, 112) - 0.5f) * ex * 0.7f,
                    cz + (SiegeTextures.Hash(i, seed, 113) - 0.5f) * ez * 0.8f);
                float rr = 0.1f + SiegeTextures.Hash(i, seed, 114) * 0.1f;
                var pts = new List<Vector2>();
                for (int k = 0; k < 7; k++)
                {
                    float a = k * Mathf.PI * 2f / 7f;
                    // Each of the 7 rim points is jittered to 0.8–1.2 of the radius.
                    pts.Add(s0 + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rr
                        * (0.8f + SiegeTextures.Hash(k, i + seed, 115) * 0.4f));
                }
                // The spot is filled as a fan from pts[0], giving 5 triangles for 7 points. They
                // lie at y + 0.032, just above the 0.03-thick hide slab.
                for (int k = 1; k + 1 < pts.Count; k++)
                    Facing(b, edge, V(pts[0].x, y + 0.032f, pts[0].y),
                        V(pts[k].x, y + 0.032f, pts[k].y), V(pts[k + 1].x, y + 0.032f, pts[k + 1].y), Vector3.up);
            }
        }

        static void Quad(Batch b, Vector2 uv, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
        {
            // The two triangles' cross products are summed into one normal for both, then flipped
            // to point upward whichever way the corners wind.
            var normal = Vector3.Cross(p1 - p0, p2 - p0) + Vector3.Cross(p2 - p0, p3 - p0);
            if (Vector3.Dot(normal, Vector3.up) < 0) normal = -normal;
            Facing(b, uv, p0, p1, p2, normal);
            Facing(b, uv, p0, p2, p3, normal);
        }

        static void Diamond(Batch b, Vector2 uv, Vector3 c, float dx, float dz)
        {
            // The left-front-right and left-right-back triangles form a diamond with half-size dx
            // along X and dz along Z, both facing up.
            Facing(b, uv, c + V(-dx, 0, 0), c + V(0, 0, dz), c + V(dx, 0, 0), Vector3.up);
            Facing(b, uv, c + V(-dx, 0, 0), c + V(dx, 0, 0), c + V(0, 0, -dz), Vector3.up);
        }

        /// <summary>A market stall: a boarded back wall and sides, a three-board counter, a post
        /// frame carrying a sloped awning in two alternating stripes with a pointed valance, and
        /// four lots of wares along the counter, each chosen by the seed — a fruit basket, a
        /// sack, cloth bolts, pots or cheese wheels.</summary>
        void TabsMarketStall(Vector3 at, Quaternion rotation, int seed)
        {
            // The stall fills its own Batch, which EmitPalette receives at the end.
            var b = new Batch();
            // Only X and Z follow the rotation; Y stays world up whatever the rotation is.
            var X = rotation * Vector3.right;
            var Y = Vector3.up;
            var Z = rotation * Vector3.forward;
            var wood = Pal(FrameTone);
            var woodDark = Pal(FrameToneDark);

            Vector3 At(float x, float y, float z) => at + X * x + Y * y + Z * z;

            void Board(Vector2 tone, float x, float y, float z, float hx, float hy, float hz, float bevel)
            {
                BevelBox(b, tone, At(x, y, z), X, Y, Z, V(hx, hy, hz), bevel);
            }

            // the back wall: eleven upright boards
            for (int k = 0; k < 11; k++)
            {
                // The 11 board slots of 3.5/11 ≈ 0.318 span -1.75 to 1.75. The half-width of
                // 0.1511 is under the 0.159 half-slot, leaving a gap of about 0.016 between
                // boards.
                float x = -1.75f + (k + 0.5f) * 3.5f / 11f;
                Board(Pal(WallBoardTones[(int)(SiegeTextures.Hash(k, seed, 121) * WallBoardTones.Length) % WallBoardTones.Length]),
                    x, 0.45f, 0.73f, 0.1510909f, 0.45f, 0.03f, 0.012f);
            }

            foreach (var sideN in new[] { -1f, 1f }) // the side walls
                Board(wood, sideN * 1.72f, 0.45f, 0.2f, 0.03f, 0.45f, 0.5f, 0.012f);
            // A low dark board runs along the foot of the back wall, just in front of it at z =
            // 0.72.
            Board(woodDark, 0f, 0.1f, 0.72f, 1.76f, 0.04f, 0.045f, 0.012f);

            // the counter: three boards
            for (int k = 0; k < 3; k++)
                Board(Pal(BoardTones[(int)(SiegeTextures.Hash(k, seed, 122) * BoardTones.Length) % BoardTones.Length]),
                    0f, 0.95f + (SiegeTextures.Hash(k, seed, 123) - 0.5f) * 0.006f, -0.4f + (k + 0.5f) * 1.2f / 3f,
                    1.8f, 0.045f, 0.194f, 0.02f);

            // the frame: corner posts, side rafters and the two cross beams
            foreach (float x in new[] { -1.7f, 1.7f })
            {
                // The posts at z = 0.82 reach 2.62, and those at z = -1.6 reach 2.92. The side
                // rafters run from 2.86 at z = -1.65 down to 2.55 at z = 0.9.
                BevelLeg(b, woodDark, At(x, 0f, 0.82f), At(x, 2.62f, 0.82f), 0.13f, Z, 0.025f);
                BevelLeg(b, woodDark, At(x, 0f, -1.6f), At(x, 2.92f, -1.6f), 0.13f, Z, 0.025f);
                BevelLeg(b, wood, At(x, 2.86f, -1.65f), At(x, 2.55f, 0.9f), 0.09f, X, 0.02f);
            }
            BevelLeg(b, wood, At(-1.78f, 2.86f, -1.6f), At(1.78f, 2.86f, -1.6f), 0.09f, Y, 0.02f);
            BevelLeg(b, wood, At(-1.78f, 2.56f, 0.82f), At(1.78f, 2.56f, 0.82f), 0.09f, Y, 0.02f);

            // the awning: six stripes in two alternating tones, each ending in a pointed flap
            var stripes = new[]
            {
                new[] { C(0.86f, 0.22f, 0.25f), C(0.96f, 0.92f, 0.8f) },
                new[] { C(0.25f, 0.42f, 0.78f), C(0.96f, 0.92f, 0.8f) },
                new[] { C(0.3f, 0.62f, 0.32f), C(0.96f, 0.92f, 0.8f) },
                new[] { C(0.95f, 0.74f, 0.26f), C(0.8f, 0.24f, 0.22f) },
                new[] { C(0.52f, 0.3f, 0.64f), C(0.95f, 0.82f, 0.4f) },
            };
            // The double modulo keeps the index non-negative for negative seeds. For example, seed
            // -1 gives (-1 % 5 + 5) % 5 = 4.
            var stripe = stripes[(seed % stripes.Length + stripes.Length) % stripes.Length];
            // The awning plane runs from 2.99 at z = -1.85 down to 2.6 at z = 1.25, reaching past
            // both beams.
            var eaveBack = At(0f, 2.99f, -1.85f);
            var eaveFront = At(0f, 2.6f, 1.25f);
            var slope = (eaveFront - eaveBack).normalized;
            // The cross product with X gives the awning's normal, which is flipped if needed so it
            // points upward.
            var awningUp = Vector3.Cross(slope, X).normalized;
            if (Vector3.Dot(awningUp, Y) < 0f) awningUp = -awningUp;
            float awningLength = (eaveFront - eaveBack).magnitude;
            // The six stripes are 0.65 wide and cover -1.95 to 1.95. The half-width of 0.323
            // leaves a hairline between them, and the colours alternate by k % 2.
            for (int k = 0; k < 6; k++)
            {
                float u0 = -1.95f + k * 0.65f;
                float u1 = u0 + 0.65f;
                float um = (u0 + u1) * 0.5f;
                var tone = Pal(stripe[k % 2]);
                BevelBox(b, tone, (eaveBack + eaveFront) * 0.5f + X * um, X, awningUp, slope,
                    V(0.323f, 0.018f, awningLength * 0.5f), 0.008f);
                // The flap's top edge sits at the awning's underside along eaveFront, and its
                // point hangs 0.38 straight down from the stripe's middle.
                var p0 = eaveFront + X * u0 - awningUp * 0.018f;
                var p1 = eaveFront + X * u1 - awningUp * 0.018f;
                var tip = eaveFront + X * um + Vector3.down * 0.38f;
                // The flap triangle is emitted twice, once with normal Z and once with -Z.
                Facing(b, tone, p0, p1, tip, Z);
                Facing(b, tone, p0, p1, tip, -Z);
            }

            // the wares on the counter
            const float counterTop = 1f;
            var basket = Pal(C(0.72f, 0.53f, 0.31f));
            var fruitTones = new[] { C(0.86f, 0.2f, 0.18f), C(0.56f, 0.76f, 0.26f), C(0.96f, 0.58f, 0.16f) };
            var clothTones = new[] { C(0.28f, 0.4f, 0.76f), C(0.6f, 0.26f, 0.58f), C(0.82f, 0.24f, 0.24f), C(0.3f, 0.6f, 0.34f) };
            var pottery = Pal(C(0.8f, 0.46f, 0.3f));
            var cheese = Pal(C(0.96f, 0.8f, 0.36f));
            var sacking = Pal(C(0.82f, 0.72f, 0.54f));
            // The four slots sit at x = -1.2, -0.4, 0.4 and 1.2, 0.2 along Z on the counter.
            for (int slot = 0; slot < 4; slot++)
            {
                float x = -1.2f + slot * 0.8f;
                // Consecutive values mod 5 never repeat within four steps, so the four slots
                // always show four different kinds. Seed 3 gives kinds 3, 4, 0, 1: pots, cheese,
                // fruit, sack.
                int kind = ((seed + slot) % 5 + 5) % 5;
                var spot = At(x, counterTop, 0.2f);
                switch (kind)
                {
                    case 0: // a basket of fruit
                        Lathe(b, basket, spot, Y, new[] { new Vector2(0.17f, 0f), new Vector2(0.22f, 0.13f),
                            new Vector2(0.23f, 0.15f) }, 12);
                        for (int f = 0; f < 6; f++)
                        {
                            // Fruits 0–4 form a ring of radius 0.1 at 72° steps, turned by seed
                            // radians, and fruit 5 sits on top at 0.2.
                            float a = f * Mathf.PI * 2f / 5f + seed;
                            var fruitAt = f == 5
                                ? spot + Y * 0.2f
                                : spot + Y * 0.15f + X * Mathf.Cos(a) * 0.1f + Z * Mathf.Sin(a) * 0.1f;
                            // The tone depends only on seed + slot, so every fruit in one basket
                            // shares a colour.
                            var fruit = Pal(fruitTones[((seed + slot) % fruitTones.Length + fruitTones.Length) % fruitTones.Length]);
                            Blob(b, fruit, fruitAt, V(0.07f, 0.065f, 0.07f), seed + f, false, 0.05f);
                        }
                        break;
                    case 1: // a tied sack
                        Blob(b, sacking, spot + Y * 0.2f, V(0.2f, 0.21f, 0.18f), seed + slot, true, 0.08f);
                        // The neck starts at 0.37 on the sack body, and the tie band sits at 0.4.
                        Lathe(b, sacking, spot + Y * 0.37f, Y, new[] { new Vector2(0.06f, 0f), new Vector2(0.04f, 0.06f),
                            new Vector2(0.08f, 0.12f) }, 8);
                        Lathe(b, Pal(C(0.56f, 0.4f, 0.26f)), spot + Y * 0.4f, Y, new[] { new Vector2(0.055f, 0f),
                            new Vector2(0.055f, 0.025f) }, 8);
                        break;
                    case 2: // stacked cloth bolts
                        for (int bolt = 0; bolt < 3; bolt++)
                        {
                            var cloth = Pal(clothTones[((seed + slot + bolt) % clothTones.Length + clothTones.Length) % clothTones.Length]);
                            // Two bolts lie side by side at Z = ±0.1, and the third rests on them
                            // at 0.23. Each is lathed 0.48 along X from 0.24 left of the spot, so
                            // it is centred on the slot.
                            var boltAt = bolt < 2
                                ? spot + Y * 0.08f + Z * (bolt == 0 ? -0.1f : 0.1f)
                                : spot + Y * 0.23f;
                            Lathe(b, cloth, boltAt - X * 0.24f, X, new[] { new Vector2(0.08f, 0f),
                                new Vector2(0.08f, 0.48f) }, 10);
                        }
                        break;
                    case 3: // pots
                        Lathe(b, pottery, spot - X * 0.12f, Y, new[] { new Vector2(0.09f, 0f), new Vector2(0.12f, 0.12f),
                            new Vector2(0.08f, 0.26f), new Vector2(0.06f, 0.31f) }, 10);
                        Lathe(b, Pal(C(0.66f, 0.36f, 0.24f)), spot + X * 0.15f, Y, new[] { new Vector2(0.07f, 0f),
                            new Vector2(0.09f, 0.1f), new Vector2(0.06f, 0.2f) }, 10);
                        break;
                    default: // cheese wheels
                        // The second wheel is raised by 0.11, just over the first wheel's 0.1
                        // profile height, and shifted 0.03 along X.
                        for (int w = 0; w < 2; w++)
                            Lathe(b, cheese, spot + Y * (w * 0.11f) + X * (w * 0.03f), Y, new[] { new Vector2(0.17f, 0f),
                                new Vector2(0.18f, 0.05f), new Vector2(0.17f, 0.1f) }, 12);
                        break;
                }
            }
            EmitPalette("Market stall", b, true, 0f);
        }
    }
}
