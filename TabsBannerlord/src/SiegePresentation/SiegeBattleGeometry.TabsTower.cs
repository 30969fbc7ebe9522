/*
 * Builds the meshes for siege props into Batch objects: a siege tower's frame and its drop bridge,
 * tiled cone and pitched roofs with ridge rolls, turret roofs, thatch faces, and fort pieces such
 * as logs, stakes, decks, log cribs and windows. Each method composes a few primitives (BevelBox,
 * TabsTimber, BevelLeg, Lathe, Facing) at hand-set offsets, with tones from Pal. Per-piece variety
 * comes from hashes of an index, a seed and a fixed salt, so tone choices depend only on those
 * inputs. Snow is read from _options.Snow in most methods, but TabsRoofTiles and TabsRidgeRoll
 * read RoofSnow instead. TabsTurretRoof calls TabsConeRoof, and the log pieces share FortLog and
 * LogRing.
 */
using System;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry: IDisposable
    {
        /// <summary>
        /// The structural frame of one tower: the corner posts, the sills and
        /// rails, the board walls and hides, the iron studs, the ladder and the flag.
        /// </summary>
        private void TabsTowerFrame(Batch b, Batch flag)
        {
            // e and c are the tower's half-extents in x and z. bd is the top of the corner posts,
            // bc is the deck height and bj (12.2 − 1.6 = 10.6) is the top of the board walls, so
            // the walls stand 2.6 above the deck.
            const float e = 3.5f;
            const float c = 3.5f;
            const float bd = 12.2f;
            const float bc = 8f;
            const float bj = bd - 1.6f;
            // The deck runs from deckStart (−3.5 + 1.6 = −1.9) to the front. This leaves the back
            // 1.6 open, where the ladder at z = −3.15 comes up.
            float deckStart = -c + 1.6f;
            Vector2 frame = Pal(SiegeBattleGeometry.FrameTone);
            Vector2 frameDark = Pal(SiegeBattleGeometry.FrameToneDark);
            Vector2 ironDark = Pal(IronDark);
            Vector2 ironLight = Pal(IronLight);
            Vector3 up = Vector3.up;
            Vector3 right = Vector3.right;
            Vector3 forward = Vector3.forward;
            // Four corner posts. Each is inset by 0.28, half its 0.56 width, so its outer faces
            // line up with x = ±e and z = ±c. A dark cap box sits on each post top just below bd.
            foreach (float sideX in new float[]
                     {
                         -1f,
                         1f,
                     })
            {
                foreach (float sideZ in new float[]
                         {
                             -1f,
                             1f,
                         })
                {
                    Vector3 post = V(sideX * (e - 0.28f), 0f, sideZ * (c - 0.28f));
                    TabsTimber(b, frame, post + V(0f, 0.3f, 0f), post + V(0f, bd - 0.1f, 0f), 0.56f, 0.56f, forward, 0.07f);
                    BevelBox(b, frameDark, post + V(0f, bd - 0.02f, 0f), right, up, forward, V(0.35f, 0.09f, 0.35f), 0.05f);
                }
            }
            // Each side wall (x = −e and x = +e) gets a sill, a board wall, three rails, a dark
            // top rail, two braces, four merlons and two iron bars.
            foreach (float side in new float[]
                     {
                         -1f,
                         1f,
                     })
            {
                Vector3 outward = V(side, 0f, 0f);
                float wallX = side * (e - 0.12f);
                TabsTimber(b, frame, V(side * (e - 0.25f), 0.72f, -c + 0.06f), V(side * (e - 0.25f), 0.72f, c - 0.06f), 0.46f, 0.42f, up, 0.06f);
                // The wall runs from y = 0.9 to bj: its centre is (0.9 + 10.6) / 2 = 5.75 and its
                // height is 9.7. Seeds 831 and 833 keep the two side walls from repeating each
                // other.
                TabsBoardWall(b, V(wallX, (0.9f + bj) * 0.5f, 0f), forward, outward, 6.1f, bj - 0.9f, 0.1f, (side < 0f) ? 831 : 833);
                // The rails sit at 1.15 and 4.4 and at deck height bc. They sit at e − 0.02, just
                // outside the board wall at e − 0.12.
                foreach (float railY in new float[]
                         {
                             1.15f,
                             4.4f,
                             bc,
                         })
                {
                    TabsTimber(b, frame, V(side * (e - 0.02f), railY, -c + 0.4f), V(side * (e - 0.02f), railY, c - 0.4f), 0.28f, 0.26f, outward, 0.06f);
                }
                TabsTimber(b, frameDark, V(wallX, bj + 0.02f, -c + 0.4f), V(wallX, bj + 0.02f, c - 0.4f), 0.36f, 0.18f, up, 0.05f);
                // The two braces form a zigzag. The lower one climbs from the back (1.3) to the
                // front (4.25), and the upper one climbs back from the front (4.55) to the rear
                // just under the deck (bc − 0.15 = 7.85).
                TabsTimber(b, frameDark, V(side * (e - 0.03f), 1.3f, -c + 0.6f), V(side * (e - 0.03f), 4.25f, c - 0.6f), 0.26f, 0.18f, outward, 0.05f);
                TabsTimber(b, frameDark, V(side * (e - 0.03f), 4.55f, c - 0.6f), V(side * (e - 0.03f), bc - 0.15f, -c + 0.6f), 0.26f, 0.18f, outward, 0.05f);
                foreach (float merlonZ in new float[]
                         {
                             -2.35f,
                             -0.05f,
                             1.35f,
                             2.55f,
                         })
                {
                    // Merlons are centred at bj + 0.5 with a half height of 0.4, so they stand
                    // from 10.7 to 11.5, above the dark top rail.
                    BevelBox(b, frame, V(wallX, bj + 0.5f, merlonZ), right, up, forward, V(0.16f, 0.4f, 0.475f), 0.07f);
                }
                foreach (float barZ in new float[]
                         {
                             -2.4f,
                             2.4f,
                         })
                {
                    // The iron bars start inside the wall at e − 0.3 and stick out 0.5 past it, at
                    // the height of the lowest rail.
                    TabsTimber(b, ironDark, V(side * (e - 0.3f), 1.15f, barZ), V(side * (e + 0.5f), 1.15f, barZ), 0.18f, 0.18f, up, 0.03f);
                }
            }
            // The front sill spans the full width. The back sill (below) is split into two pieces
            // ending at x = ±0.75, which leaves a 1.5-wide gap for the ladder, whose legs stand at
            // ±0.42.
            TabsTimber(b, frame, V(-e + 0.06f, 0.82f, c - 0.3f), V(e - 0.06f, 0.82f, c - 0.3f), 0.4f, 0.36f, up, 0.06f);
            foreach (float side in new float[]
                     {
                         -1f,
                         1f,
                     })
            {
                TabsTimber(b, frame, V(side * (e - 0.06f), 0.82f, -c + 0.3f), V(side * 0.75f, 0.82f, -c + 0.3f), 0.4f, 0.36f, up, 0.06f);
            }
            // Hides cover the front face (+z) from 0.9 up to just under the deck (bc − 0.02), so
            // their centre is (0.9 + 7.98) / 2 = 4.44. They are 0.9 narrower than the tower's full
            // 7 width.
            TabsHides(b, V(0f, (0.9f + bc - 0.02f) * 0.5f, c - 0.12f), right, up, forward, e * 2f - 0.9f, bc - 0.02f - 0.9f, 4, 0.1f);
            foreach (float studY in new float[]
                     {
                         2.3f,
                         3.4f,
                         5.5f,
                         6.7f,
                     })
            {
                // Four rows of four studs each, 16 in all. They sit at x = −1.95, −0.65, 0.65 and
                // 1.95, which is 1.3 apart and centred on the front face.
                for (int k = 0; k < 4; k++)
                {
                    BevelBox(b, ironLight, V(-1.95f + (float)k * 1.3f, studY, c - 0.03f), right, up, forward, V(0.075f, 0.075f, 0.04f), 0.025f);
                }
            }
            foreach (float railY in new float[]
                     {
                         1.2f,
                         4.4f,
                         bc - 0.2f,
                     })
            {
                TabsTimber(b, frame, V(-e + 0.4f, railY, c - 0.03f), V(e - 0.4f, railY, c - 0.03f), 0.28f, 0.22f, forward, 0.06f);
            }
            // The back board wall covers only the band between the deck (bc = 8) and the wall top
            // (bj = 10.6): its height is 2.6 and its centre is 9.3. The back below the deck stays
            // open for the ladder.
            TabsBoardWall(b, V(0f, (bc + bj) * 0.5f, -c + 0.12f), right, Vector3.back, e * 2f - 0.9f, bj - bc, 0.1f, 835);
            TabsTimber(b, frameDark, V(-e + 0.4f, bj + 0.02f, -c + 0.12f), V(e - 0.4f, bj + 0.02f, -c + 0.12f), 0.36f, 0.18f, up, 0.05f);
            foreach (float merlonX in new float[]
                     {
                         -1.6f,
                         0f,
                         1.6f,
                     })
            {
                // Three back merlons, with the same size as the side ones but with their x and z
                // half-sizes swapped to face the back.
                BevelBox(b, frame, V(merlonX, bj + 0.5f, -c + 0.12f), right, up, forward, V(0.475f, 0.4f, 0.16f), 0.07f);
            }
            // Deck boards: the width of 6.76 is split into 13 boards of 0.52. The deck runs in z
            // from deckStart (−1.9) to bp (3.47), a half depth of 2.685 centred at 0.785. Its top
            // is at bc, and every odd board is raised by 0.008.
            float bp = c - 0.03f;
            float z = e * 2f - 0.24f;
            float boardWidth = z / 13f;
            for (int l = 0; l < 13; l++)
            {
                // The tone index (l·3 + 1) mod length steps through BoardTones in a fixed pattern
                // rather than by hash, so neighbouring boards differ.
                BevelBox(b, Pal(SiegeBattleGeometry.BoardTones[(l * 3 + 1) % SiegeBattleGeometry.BoardTones.Length]), V(-z * 0.5f + ((float)l + 0.5f) * boardWidth, bc - 0.075f + (float)(l % 2) * 0.008f, (deckStart + bp) * 0.5f), right, up, forward, V(boardWidth * 0.5f - 0.015f, 0.075f, (bp - deckStart) * 0.5f), 0.025f);
            }
            foreach (float side in new float[]
                     {
                         -1f,
                         1f,
                     })
            {
                // Two posts stand at z = −c + 2.55 = −0.95, from just above the wall top to bd.
                // They carry a dark crossbeam that overhangs the tower by 0.05 on each side.
                TabsTimber(b, frame, V(side * (e - 0.12f), bj + 0.1f, -c + 2.55f), V(side * (e - 0.12f), bd - 0.05f, -c + 2.55f), 0.28f, 0.28f, forward, 0.05f);
            }
            TabsTimber(b, frameDark, V(-e - 0.05f, bd - 0.02f, -c + 2.55f), V(e + 0.05f, bd - 0.02f, -c + 2.55f), 0.26f, 0.2f, up, 0.05f);
            // Unlike the front hides, these are given right, forward, up, so they lie flat as a
            // roof of hides over the back 2.9 of the tower top. The roof is centred at z = −2.2
            // and is 7.5 wide.
            TabsHides(b, V(0f, bd + 0.14f, -c + 1.3f), right, forward, up, e * 2f + 0.5f, 2.9f, 3, 0.12f);
            // When snow is on, a thin slab in the snow tone sits 0.13 above the hides, over the
            // same footprint.
            if (_options.Snow)
            {
                BevelBox(b, Pal(SiegeBattleGeometry.SnowTone), V(0f, bd + 0.27f, -c + 1.3f), right, forward, up, V(e + 0.1f, 1.3f, 0.04f), 0.03f);
            }
            // The ladder rises at z = −3.15 inside the open back, with legs at x = ±0.42 up to bc
            // + 0.3.
            float ladderZ = -c + 0.35f;
            foreach (float legX in new float[]
                     {
                         -0.42f,
                         0.42f,
                     })
            {
                BevelLeg(b, frame, V(legX, 0f, ladderZ), V(legX, bc + 0.3f, ladderZ), 0.12f, forward, 0.02f);
            }
            // Rungs are spaced 0.36 apart from 0.35 for as long as they stay below bc + 0.2. For
            // bc = 8 that gives 22 rungs, the last one near 7.91.
            for (float rungY = 0.35f; rungY < bc + 0.2f; rungY += 0.36f)
            {
                TabsTimber(b, frameDark, V(-0.42f, rungY, ladderZ), V(0.42f, rungY, ladderZ), 0.08f, 0.08f, up, 0.015f);
            }
            // The flag pole sits on the back-left corner post (the same x and z as that post) and
            // goes into the separate flag batch.
            FlagPole(flag, V(-e + 0.28f, bd + 0.2f, -c + 0.28f), 2.8f, 1.1f, Vector3.back);
        }

        /// <summary>
        /// <para>The tower's drop bridge: a backing plank and a row of boards, three
        /// posts and two rails behind them, hides over the face and iron studs.</para>
        /// </summary>
        private void TabsTowerBridge(Batch b)
        {
            // In this method e is the bridge's height, not the tower's half width: the bridge is
            // about 5 wide and 2.6 tall.
            const float e = 2.6f;
            Vector2 frame = Pal(FrameTone);
            Vector2 frameDark = Pal(FrameToneDark);
            Vector2 tone = Pal(IronLight);
            Vector3 up = Vector3.up;
            Vector3 right = Vector3.right;
            Vector3 forward = Vector3.forward;
            Vector3 back = Vector3.back;
            // The dark backing plank is 4.96 wide and 2.56 tall, centred at z = 0.125 behind the
            // boards.
            BevelBox(b, frameDark, V(0f, e * 0.5f, 0.125f), right, up, forward, V(2.48f, e * 0.5f - 0.02f, 0.1f), 0.02f);
            // 0.5555556 is 5 / 9, so nine boards exactly fill x from −2.5 to 2.5. Every odd board
            // is set back 0.01 in z.
            float boardWidth = 0.5555556f;
            for (int i = 0; i < 9; i++)
            {
                // The tone comes from Hash(i, 841). The modulo wraps the index back into range
                // when the hash times the length reaches the full length, so a hash of exactly 1
                // still picks a valid tone.
                BevelBox(b, Pal(SiegeBattleGeometry.BoardTones[(int)(Hash(i, 841) * (float)SiegeBattleGeometry.BoardTones.Length) % SiegeBattleGeometry.BoardTones.Length]), V(-2.5f + ((float)i + 0.5f) * boardWidth, e * 0.5f, 0.125f - (float)(i % 2) * 0.01f), right, up, forward, V(boardWidth * 0.5f - 0.014f, e * 0.5f, 0.125f), 0.025f);
            }
            // Posts and rails sit on the −z side of the boards (normal back), while the hides and
            // studs go on the +z face.
            foreach (float postX in new float[]
                     {
                         -2.1f,
                         0f,
                         2.1f,
                     })
            {
                TabsTimber(b, frame, V(postX, 0.06f, -0.06f), V(postX, e - 0.06f, -0.06f), 0.24f, 0.16f, back, 0.03f);
            }
            foreach (float railY in new float[]
                     {
                         0.5f,
                         e - 0.5f,
                     })
            {
                TabsTimber(b, frameDark, V(-2.35f, railY, -0.035f), V(2.35f, railY, -0.035f), 0.2f, 0.17f, back, 0.03f);
            }
            // The hides span y from 0.3 to e − 0.1, so their centre is 1.4 and their height is
            // 2.2. They sit at z = 0.26, in front of the boards.
            TabsHides(b, V(0f, (0.3f + e - 0.1f) * 0.5f, 0.26f), right, up, forward, 5.2f, e - 0.4f, 4, 0.08f);
            // 4 × 2 = 8 studs, at the same x spacing as on the tower front and at y = 0.75 and
            // 2.05, set just proud of the hides at z = 0.33.
            for (int j = 0; j < 4; j++)
            {
                foreach (float studY in new float[]
                         {
                             0.75f,
                             e - 0.55f,
                         })
                {
                    BevelBox(b, tone, V(-1.95f + (float)j * 1.3f, studY, 0.33f), right, up, forward, V(0.07f, 0.07f, 0.04f), 0.025f);
                }
            }
        }

        /// <summary>
        /// The caps, by climate: the slate tones, and the snow tones as well in a
        /// snow map.
        /// </summary>
        private void RoofColours(bool snow)
        {
            // Nothing is drawn here and every return value is dropped, so these calls matter only
            // for Pal's own effect on each colour: under, cap, the slate tones and, in snow, the
            // snow tones, in that order.
            Pal(SiegeBattleGeometry.RoofUnder);
            Pal(SiegeBattleGeometry.RoofCap);
            Color[] roofTones = SiegeBattleGeometry.RoofTones;
            foreach (Color baseColour in roofTones)
            {
                Pal(baseColour);
            }
            if (snow)
            {
                roofTones = SiegeBattleGeometry.RoofSnowTones;
                foreach (Color baseColour2 in roofTones)
                {
                    Pal(baseColour2);
                }
            }
        }

        /// <summary>
        /// <para>A conical course roof on a round house: slate, red tile, or a snow
        /// roof in a snow map. <paramref name="size"/> scales the courses and the
        /// tiles, so a small cap still shows its gaps.</para>
        /// </summary>
        private void TabsConeRoof(Batch b, Vector3 foot, float radius, float height, int seed, bool snow, Color[] tones = null, Color? under = null, Color? cap = null, float size = 1f)
        {
            // At gives the point on the cone at angle a and fraction ch of the height. The radius
            // shrinks linearly to 0 at the tip, so At(a, 1) is the apex.
            Vector3 At(float a, float ch)
            {
                return foot + V(Mathf.Cos(a) * radius * (1f - ch), ch * height, Mathf.Sin(a) * radius * (1f - ch));
            }

            // Out is the cone's outward surface normal. Its dot product with the slant direction
            // (−cos·radius, height, −sin·radius) is −h·r·cos² + r·h − h·r·sin², which is zero.
            Vector3 Out(float a)
            {
                return V(Mathf.Cos(a) * height, radius, Mathf.Sin(a) * height).normalized;
            }

            // Round is the horizontal tangent in the direction of increasing angle. Negating it
            // gives the normal of a tile's start side.
            Vector3 Round(float a)
            {
                return V(-Mathf.Sin(a), 0f, Mathf.Cos(a));
            }

            Color[] foundRoofTones = tones ?? SiegeBattleGeometry.RoofTones;
            // A plain 18-sided cone under the tiles, so the gaps between tiles show the under tone
            // rather than empty space.
            Lathe(b, Pal(under ?? SiegeBattleGeometry.RoofUnder), foot, Vector3.up, new Vector2[]
            {
                new Vector2(radius, 0f),
                new Vector2(0f, height),
            }, 18);
            float tileWidth = 0.62f * size;
            float buttLift = 0.11f * size;
            float headLift = 0.035f * size;
            float tileThick = 0.07f * size;
            float slant = Mathf.Sqrt(radius * radius + height * height);
            // Tiles cover only the lowest 0.88 of the height, and the cap covers the rest.
            // Example: radius 3, height 4, size 1 gives slant 5 and 5·0.88/0.6 ≈ 7.33, so 7
            // courses. At least six courses are always laid.
            int courses = Mathf.Max(6, Mathf.RoundToInt(slant * 0.88f / (0.6f * size)));
            int tileIndex = 0;
            for (int i = 0; i < courses; i++)
            {
                float courseFoot = 0.88f * (float)i / (float)courses;
                float courseTop = 0.88f * (float)(i + 1) / (float)courses;
                // Each course reaches down 35% of its own height to lap over the course below. The
                // first course starts at −0.025 so it hangs just past the eave.
                float courseLow = ((i == 0) ? -0.025f : (courseFoot - (courseTop - courseFoot) * 0.35f));
                float courseRadius = radius * (1f - (courseFoot + courseTop) * 0.5f);
                // Tiles per ring follow the circumference at the course's mid radius. In the
                // example above, course 0 has a mid fraction of 0.0629, a radius of 2.81 and a
                // circumference of 17.66, and 17.66 / 0.62 rounds to 28 tiles. Each ring has at
                // least 6 tiles.
                int tiles = Mathf.Max(6, Mathf.RoundToInt(2f * Mathf.PI * courseRadius / tileWidth));
                float tileAngle = 2f * Mathf.PI / (float)tiles;
                // Odd courses turn by half a tile, so the joints alternate like bonded tiling.
                float stagger = (float)(i % 2) * tileAngle * 0.5f;
                // The gap on each side is about 0.035 of arc length. It is capped at 12% of a
                // tile's angle, and the radius floor of 0.3 stops it growing without bound near
                // the tip.
                float gap = Mathf.Min(tileAngle * 0.12f, 0.035f / Mathf.Max(0.3f, courseRadius));
                // The snow chance is zero for courses whose mid height is below 20% of the cone
                // and reaches 1 at 50%, so snow gathers towards the peak.
                float snowOdds = Mathf.Clamp01(((courseFoot + courseTop) * 0.5f - 0.2f) / 0.3f);
                for (int j = 0; j < tiles; j++)
                {
                    float angleStart = stagger + (float)j * tileAngle + gap;
                    float angleEnd = stagger + (float)(j + 1) * tileAngle - gap;
                    float a = (angleStart + angleEnd) * 0.5f;
                    // tileIndex counts tiles across all courses, so each tile draws its own hash. Salts
                    // 117 and 118 keep the snow draw and the tone draw apart.
                    Color[] palette = ((snow && SiegeTextures.Hash(tileIndex, seed, 117) < snowOdds) ? SiegeBattleGeometry.RoofSnowTones : foundRoofTones);
                    Vector2 tone = Pal(palette[(int)(SiegeTextures.Hash(tileIndex, seed, 118) * (float)palette.Length) % palette.Length]);
                    // The lower edge stands buttLift off the surface and the upper edge headLift, so each
                    // tile tilts out at its butt, and the inner points give it thickness. Only the
                    // face, the butt and the two sides are built; the back lies against the
                    // underlayer.
                    Vector3 buttStart = At(angleStart, courseLow) + Out(angleStart) * buttLift;
                    Vector3 buttEnd = At(angleEnd, courseLow) + Out(angleEnd) * buttLift;
                    Vector3 headStart = At(angleStart, courseTop) + Out(angleStart) * headLift;
                    Vector3 headEnd = At(angleEnd, courseTop) + Out(angleEnd) * headLift;
                    Vector3 innerButtStart = buttStart - Out(angleStart) * tileThick;
                    Vector3 innerButtEnd = buttEnd - Out(angleEnd) * tileThick;
                    // The inner head is pushed back by the same headLift it was raised by, so it
                    // lands exactly on the cone surface. The inner butt stays 0.11 − 0.07 = 0.04
                    // above it.
                    Vector3 innerHeadStart = headStart - Out(angleStart) * headLift;
                    Vector3 innerHeadEnd = headEnd - Out(angleEnd) * headLift;
                    // This vector runs down the slope at the tile's centre angle, so the butt face
                    // looks down and out along the roof.
                    Vector3 buttNormal = (At(a, courseFoot) - At(a, courseTop)).normalized;
                    Facing(b, tone, buttStart, buttEnd, headEnd, Out(a));
                    Facing(b, tone, buttStart, headEnd, headStart, Out(a));
                    Facing(b, tone, innerButtStart, innerButtEnd, buttEnd, buttNormal);
                    Facing(b, tone, innerButtStart, buttEnd, buttStart, buttNormal);
                    Facing(b, tone, buttStart, headStart, innerHeadStart, -Round(angleStart));
                    Facing(b, tone, buttStart, innerHeadStart, innerButtStart, -Round(angleStart));
                    Facing(b, tone, buttEnd, innerButtEnd, innerHeadEnd, Round(angleEnd));
                    Facing(b, tone, buttEnd, innerHeadEnd, headEnd, Round(angleEnd));
                    tileIndex++;
                }
            }
            // The cap starts at 0.85 of the height, below the tiles' top at 0.88, so it overlaps
            // the last course.
            float capFoot = 0.85f;
            float capRadius = radius * (1f - capFoot) + 0.13f * size;
            // The lathe base is 0.05·size below 0.85·height and the profile rises 0.15·height +
            // 0.2·size, so the cap's point ends 0.15·size above the cone tip. In snow the cap uses
            // the first snow tone and ignores the cap argument.
            Lathe(b, Pal(snow ? SiegeBattleGeometry.RoofSnowTones[0] : (cap ?? SiegeBattleGeometry.RoofCap)), foot + Vector3.up * (height * capFoot - 0.05f * size), Vector3.up, new Vector2[]
            {
                new Vector2(capRadius + 0.05f * size, 0f),
                new Vector2(capRadius, 0.12f * size),
                new Vector2(0f, height * (1f - capFoot) + 0.2f * size),
            }, 12);
        }

        /// <summary>
        /// <para>One face of a pitched roof: courses of slate or red tile hung from
        /// the ridge down to the eaves and, in snow, snow-toned tiles that grow
        /// more frequent towards the ridge.</para>
        /// </summary>
        private void TabsRoofTiles(Batch b, Vector3 ridge, Vector3 u, Vector3 v, Vector3 n, float z0, float z1, float down, bool red, bool small, int seed)
        {
            // In P, by runs along u (the ridge), bz runs along v from the ridge (0) down to the
            // eaves (down), and lift runs along n off the underlay.
            Vector3 P(float by, float bz, float lift)
            {
                return ridge + u * by + v * bz + n * lift;
            }

            Color[] roofTones = ((!red) ? SiegeBattleGeometry.RoofTones : SiegeBattleGeometry.TileTones);
            Vector2 under = Pal(red ? SiegeBattleGeometry.TileUnder : SiegeBattleGeometry.RoofUnder);
            // Two triangles form the underlay rectangle from z0 to z1 and from the ridge to the
            // eaves.
            Facing(b, under, P(z0, 0f, 0f), P(z1, 0f, 0f), P(z1, down, 0f), n);
            Facing(b, under, P(z0, 0f, 0f), P(z1, down, 0f), P(z0, down, 0f), n);
            float courseDepth = (small ? 0.4f : 0.55f);
            float tileWidth = (small ? 0.38f : 0.52f);
            float buttLift = (small ? 0.06f : 0.085f);
            float tileThick = (small ? 0.045f : 0.06f);
            bool snowy = RoofSnow.HasValue;
            // Rows are laid over down − 0.12, with at least two of them. Course 0 lies at the
            // eaves, and later courses climb towards the ridge.
            int courses = Mathf.Max(2, Mathf.RoundToInt((down - 0.12f) / courseDepth));
            float courseHeight = (down - 0.12f) / (float)courses;
            float rowStart = z0 + 0.02f;
            float rowEnd = z1 - 0.02f;
            // Example: z0 = 0 and z1 = 4, not small, give a row from 0.02 to 3.98; 3.96 / 0.52 ≈
            // 7.6 rounds to 8 tiles, each with a 0.495 step.
            int tiles = Mathf.Max(1, Mathf.RoundToInt((rowEnd - rowStart) / tileWidth));
            float tileStep = (rowEnd - rowStart) / (float)tiles;
            int tileIndex = 0;
            for (int i = 0; i < courses; i++)
            {
                float rowLow = down - (float)i * courseHeight;
                float rowHigh = rowLow - courseHeight;
                // The eaves course puts its butt 0.06 past the underlay's edge. Later courses
                // reach 30% of a course height below their own low edge, lapping over the course
                // beneath.
                float buttAt = ((i != 0) ? (rowLow + courseHeight * 0.3f) : (down + 0.06f));
                // The position is measured as 1 − mid/down, which is 0 at the eaves and 1 at the
                // ridge. Snow chance is zero in the lowest 20% and full from 55% up.
                float snowOdds = Mathf.Clamp01((1f - (rowLow + rowHigh) * 0.5f / down - 0.2f) / 0.35f);
                float stagger = (float)(i % 2) * tileStep * 0.5f;
                float halfGap = 0.0175f;
                // Starting at j = −1 lets a staggered row begin with a partial tile. Tiles are
                // clipped to the row ends. In the example, an odd row's first tile runs from 0.02
                // to 0.25, while an even row's j = −1 slot would end before it starts.
                for (int j = -1; j < tiles; j++)
                {
                    float tileStart = Mathf.Max(rowStart, rowStart + stagger + (float)j * tileStep + halfGap);
                    float tileEnd = Mathf.Min(rowEnd, rowStart + stagger + (float)(j + 1) * tileStep - halfGap);
                    // Pieces narrower than 0.08 are skipped, but tileIndex still advances below.
                    // This keeps each hash tied to its grid slot rather than to the count of drawn
                    // tiles.
                    if (!(tileEnd - tileStart < 0.08f))
                    {
                        Color[] palette = ((snowy && SiegeTextures.Hash(tileIndex, seed, 131) < snowOdds) ? SiegeBattleGeometry.RoofSnowTones : roofTones);
                        Vector2 tone = Pal(palette[(int)(SiegeTextures.Hash(tileIndex, seed, 132) * (float)palette.Length) % palette.Length]);
                        Vector3 buttStart = P(tileStart, buttAt, buttLift);
                        Vector3 buttEnd = P(tileEnd, buttAt, buttLift);
                        // The head lies at lift 0.025, while the butt sits at buttLift, so each
                        // tile tilts out towards the eaves.
                        Vector3 headStart = P(tileStart, rowHigh, 0.025f);
                        Vector3 headEnd = P(tileEnd, rowHigh, 0.025f);
                        Vector3 innerButtStart = buttStart - n * tileThick;
                        Vector3 innerButtEnd = buttEnd - n * tileThick;
                        Facing(b, tone, buttStart, buttEnd, headEnd, n);
                        Facing(b, tone, buttStart, headEnd, headStart, n);
                        // The butt face is given normal v, which points down the slope towards the
                        // eaves.
                        Facing(b, tone, innerButtStart, innerButtEnd, buttEnd, v);
                        Facing(b, tone, innerButtStart, buttEnd, buttStart, v);
                    }
                    tileIndex++;
                }
            }
        }

        /// <summary>
        /// The capping over the ridge of Tabs tiles: a half-round roll from z0 to z1 at ridgeY, laid
        /// in pieces the size of a tile, each in a tone of the same set (snow tones when RoofSnow is set).
        /// </summary>
        private void TabsRidgeRoll(Batch b, float ridgeY, float z0, float z1, bool red, bool small, int seed)
        {
            // A set RoofSnow takes precedence over red, so in snow every ridge piece is
            // snow-toned.
            Color[] tones = RoofSnow.HasValue ? RoofSnowTones : red ? TileTones : RoofTones;
            float r = small ? 0.14f : 0.19f;
            // Pieces match the tile width. Example: a span of 4 at 0.52 gives 4 / 0.52 ≈ 7.7,
            // which rounds to 8 pieces of 0.5. There is always at least one piece.
            int pieces = Mathf.Max(1, Mathf.RoundToInt((z1 - z0) / (small ? 0.38f : 0.52f)));
            float step = (z1 - z0) / pieces;
            for (int i = 0; i < pieces; i++)
            {
                Vector2 tone = Pal(tones[(int)(SiegeTextures.Hash(i, seed, 133) * tones.Length) % tones.Length]);
                float za = z0 + i * step, zb = za + step;
                // Six facets over the upper half circle, each shading flat.
                for (int k = 0; k < 6; k++)
                {
                    float a0 = Mathf.PI * k / 6f, a1 = Mathf.PI * (k + 1) / 6f;
                    // The roll's axis is fixed at x = 0 and y = ridgeY and runs along world z, so
                    // the ridge must lie on that line in the batch's space. The ends of each piece
                    // are left open.
                    Vector3 p0 = V(Mathf.Cos(a0) * r, ridgeY + Mathf.Sin(a0) * r, 0f), p1 = V(Mathf.Cos(a1) * r, ridgeY + Mathf.Sin(a1) * r, 0f);
                    Vector3 n = V(Mathf.Cos((a0 + a1) * 0.5f), Mathf.Sin((a0 + a1) * 0.5f), 0f);
                    Facing(b, tone, p0 + V(0f, 0f, za), p0 + V(0f, 0f, zb), p1 + V(0f, 0f, zb), n);
                    Facing(b, tone, p0 + V(0f, 0f, za), p1 + V(0f, 0f, zb), p1 + V(0f, 0f, za), n);
                }
            }
        }

        /// <summary>
        /// <para>A round turret's roof: a timber collar on the wall top, a conical
        /// cap over it and a finial at the peak.</para>
        /// </summary>
        private void TabsTurretRoof(Batch b, Vector3 foot, float radius, float top, bool red, int seed)
        {
            // The collar profile rises from 1.36·radius to a height of 0.2, then steps in to
            // 1.3·radius at 0.26. That is exactly the cone's foot radius and height, so the cone
            // sits on the collar's top edge.
            Lathe(b, Pal(SiegeBattleGeometry.FrameToneDark), foot + V(0f, top, 0f), Vector3.up, new Vector2[]
            {
                new Vector2(radius * 1.36f, 0f),
                new Vector2(radius * 1.36f, 0.2f),
                new Vector2(radius * 1.3f, 0.26f),
            }, 16);
            float coneHeight = radius * 2.3f;
            Vector3 coneFoot = foot + V(0f, top + 0.26f, 0f);
            if (red)
            {
                // Red turrets pass the tile set, its underlay and the second tile tone for the
                // cap. The else branch passes nulls, which TabsConeRoof replaces with the slate
                // defaults. Both use size 0.72, so the small cap keeps visible tile gaps.
                TabsConeRoof(b, coneFoot, radius * 1.3f, coneHeight, seed, _options.Snow, SiegeBattleGeometry.TileTones, SiegeBattleGeometry.TileUnder, SiegeBattleGeometry.TileTones[1], 0.72f);
            }
            else
            {
                TabsConeRoof(b, coneFoot, radius * 1.3f, coneHeight, seed, _options.Snow, null, null, null, 0.72f);
            }
            // The finial's base is 0.12 below the cone's tip, which hides the cap's point,
            // 0.72·0.15 ≈ 0.11 above the tip. Its top reaches 0.83 above the tip.
            Lathe(b, Pal(SiegeBattleGeometry.FinialGold), coneFoot + V(0f, coneHeight - 0.12f, 0f), Vector3.up, new Vector2[]
            {
                new Vector2(0.07f, 0f),
                new Vector2(0.07f, 0.25f),
                new Vector2(0.17f, 0.32f),
                new Vector2(0.19f, 0.42f),
                new Vector2(0.12f, 0.52f),
                new Vector2(0.04f, 0.58f),
                new Vector2(0.04f, 0.7f),
                new Vector2(0f, 0.95f),
            }, 8);
        }

        /// <summary>A seeded tone for one log of the fort.</summary>
        private Vector2 FortLog(int seed)
        {
            // Salt 41 keeps this tone draw apart from the turn (43) and the tip offsets (44, 45)
            // drawn from the same seed.
            return Pal(SiegeBattleGeometry.FortLogTones[(int)(Hash(seed, 41) * (float)SiegeBattleGeometry.FortLogTones.Length) % SiegeBattleGeometry.FortLogTones.Length]);
        }

        /// <summary>
        /// Returns sides unit vectors spread around dir, starting at angle spin, for use as the
        /// edge directions of a prism.
        /// </summary>
        private static Vector3[] LogRing(Vector3 dir, int sides, float spin)
        {
            // The helper axis switches to forward when dir is nearly vertical, since crossing with
            // up would give a vector close to zero. Example: for dir = up, axisA = (1, 0, 0) and
            // axisB = (0, 0, 1).
            Vector3 axisA = Vector3.Cross(dir, Mathf.Abs(dir.y) > 0.95f ? Vector3.forward : Vector3.up).normalized;
            // axisA and dir are unit length and perpendicular, so axisB is already unit length and
            // needs no normalising.
            Vector3 axisB = Vector3.Cross(axisA, dir);
            Vector3[] ring = new Vector3[sides];
            for (int i = 0; i < sides; i++)
            {
                float angle = spin + (float)i * 2f * Mathf.PI / (float)sides;
                ring[i] = axisA * Mathf.Cos(angle) + axisB * Mathf.Sin(angle);
            }
            return ring;
        }

        /// <summary>
        /// A log as a many-sided prism between two points, turned by its seed,
        /// with an optional cut end at either side.
        /// </summary>
        private void TabsLog(Batch b, Vector3 from, Vector3 to, float radius, int seed, int sides = 8, bool capFrom = false, bool capTo = false, Vector2? tone = null)
        {
            Vector3 span = to - from;
            float length = span.magnitude;
            // Logs shorter than 0.001 are skipped entirely, which avoids dividing by a near-zero
            // length below.
            if (!(length < 0.001f))
            {
                Vector3 dir = span / length;
                Vector2 bark = tone ?? FortLog(seed);
                // The turn spans at most one facet, because turning by a full facet would give the
                // same prism again.
                Vector3[] ring = LogRing(dir, sides, Hash(seed, 43) * 2f * Mathf.PI / (float)sides);
                for (int i = 0; i < sides; i++)
                {
                    Vector3 edge = ring[i];
                    Vector3 nextEdge = ring[(i + 1) % sides];
                    // The facet's normal is the bisector of its two edge directions, pointing
                    // through the middle of the facet.
                    Vector3 normal = (edge + nextEdge).normalized;
                    Facing(b, bark, from + edge * radius, to + edge * radius, to + nextEdge * radius, normal);
                    Facing(b, bark, from + edge * radius, to + nextEdge * radius, from + nextEdge * radius, normal);
                }
                if (capFrom)
                {
                    // The caps reuse the prism's ring, so the cut end's outline matches the facets
                    // exactly. The from end is given −dir so it faces away from the log.
                    CutLogEnd(b, from, -dir, ring, radius, bark);
                }
                if (capTo)
                {
                    CutLogEnd(b, to, dir, ring, radius, bark);
                }
            }
        }

        /// <summary>One cut surface: the bark disc sitting in the plane, and a
        /// paler disc of the heart just proud of it.</summary>
        private void CutLogEnd(Batch b, Vector3 at, Vector3 outward, Vector3[] ring, float radius, Vector2 bark)
        {
            Vector2 tone = Pal(SiegeBattleGeometry.LogEnd);
            int sides = ring.Length;
            for (int i = 0; i < sides; i++)
            {
                Facing(b, bark, at, at + ring[i] * radius, at + ring[(i + 1) % sides] * radius, outward);
            }
            // The heart is lifted 0.015 off the bark disc to keep the two from fighting for depth,
            // and its 74% radius leaves a ring of bark showing.
            Vector3 heartAt = at + outward * 0.015f;
            float heartRadius = radius * 0.74f;
            for (int j = 0; j < sides; j++)
            {
                Facing(b, tone, heartAt, heartAt + ring[j] * heartRadius, heartAt + ring[(j + 1) % sides] * heartRadius, outward);
            }
        }

        /// <summary>A sharpened stake: an eight-sided post up to its top, then a
        /// point whose tip the seed and <paramref name="split"/> push off centre.</summary>
        private void TabsStake(Batch b, Vector3 foot, float top, float radius, float point, int seed, float split = 0f)
        {
            Vector2 barkTone = FortLog(seed);
            Vector2 secondColour = Pal(SiegeBattleGeometry.LogEnd);
            // A spin of up to π/4 turns the eight-sided ring by at most one facet.
            Vector3[] ring = LogRing(Vector3.up, 8, Hash(seed, 43) * Mathf.PI / 4f);
            Vector3 shoulder = V(foot.x, top, foot.z);
            float tipShift = radius * (0.15f + split);
            // The tip is pushed sideways in x and z independently, by up to ±tipShift for hash
            // values between 0 and 1. A larger split tilts the point further.
            Vector3 tip = shoulder + V((Hash(seed, 44) - 0.5f) * 2f * tipShift, point, (Hash(seed, 45) - 0.5f) * 2f * tipShift);
            for (int i = 0; i < 8; i++)
            {
                Vector3 edge = ring[i];
                Vector3 nextEdge = ring[(i + 1) % 8];
                Vector3 normal = (edge + nextEdge).normalized;
                Facing(b, barkTone, foot + edge * radius, shoulder + edge * radius, shoulder + nextEdge * radius, normal);
                Facing(b, barkTone, foot + edge * radius, shoulder + nextEdge * radius, foot + nextEdge * radius, normal);
                // The point facets use the cut-end tone. Their normal, normal·point + up·radius,
                // is perpendicular to a facet that rises point over a run of radius, and it is
                // left unnormalised here.
                Facing(b, secondColour, shoulder + edge * radius, shoulder + nextEdge * radius, tip, normal * point + Vector3.up * radius);
            }
        }

        /// <summary>
        /// <para>A flat deck: a dark frame under boards in seeded tones, laid
        /// along z or along x.</para>
        /// </summary>
        private void TabsDeck(Batch b, float x0, float x1, float z0, float z1, float y, bool alongZ, int seed, float board = 0.5f, float thick = 0.1f)
        {
            Vector3 right = Vector3.right;
            Vector3 up = Vector3.up;
            Vector3 forward = Vector3.forward;
            // The dark frame spans from y − thick − 0.02 to y − 0.02, 0.02 below the boards, and
            // is inset by 0.03 on each side.
            BevelBox(b, Pal(SiegeBattleGeometry.FrameToneDark), V((x0 + x1) * 0.5f, y - thick * 0.5f - 0.02f, (z0 + z1) * 0.5f), right, up, forward, V((x1 - x0) * 0.5f - 0.03f, thick * 0.5f, (z1 - z0) * 0.5f - 0.03f), 0.02f);
            // alongZ means the boards run along z, so they are counted across the x span. Example:
            // x from 0 to 3 with board 0.5 gives 6 boards, each 0.5 wide, with a 0.024 gap between
            // them.
            float span = (alongZ ? (x1 - x0) : (z1 - z0));
            int boards = Mathf.Max(1, Mathf.RoundToInt(span / board));
            float boardWidth = span / (float)boards;
            for (int i = 0; i < boards; i++)
            {
                // The seed serves as the hash salt with the board index. Board tops reach y, or y
                // + 0.008 on odd boards.
                Vector2 tone = Pal(SiegeBattleGeometry.BoardTones[(int)(Hash(i, seed) * (float)SiegeBattleGeometry.BoardTones.Length) % SiegeBattleGeometry.BoardTones.Length]);
                float rise = (float)(i % 2) * 0.008f;
                if (alongZ)
                {
                    BevelBox(b, tone, V(x0 + ((float)i + 0.5f) * boardWidth, y - thick * 0.5f + rise, (z0 + z1) * 0.5f), right, up, forward, V(boardWidth * 0.5f - 0.012f, thick * 0.5f, (z1 - z0) * 0.5f), 0.025f);
                }
                else
                {
                    BevelBox(b, tone, V((x0 + x1) * 0.5f, y - thick * 0.5f + rise, z0 + ((float)i + 0.5f) * boardWidth), right, up, forward, V((x1 - x0) * 0.5f, thick * 0.5f, boardWidth * 0.5f - 0.012f), 0.025f);
                }
            }
        }

        /// <summary>
        /// <para>The vantage platform's log crib: two sill logs, a solid core, and
        /// courses of logs laid alternately along x and z, their ends running
        /// past the corners.</para>
        /// </summary>
        private void TabsLogCrib(Batch b, float x, float z, float half, float top, float radius, int seed)
        {
            foreach (float side in new float[]
                     {
                         -1f,
                         1f,
                     })
            {
                // The sill logs run along z at x ± half, 0.35 past each end, with both ends cut.
                // Seeds seed + 997 and seed + 998 keep them apart from the course logs.
                TabsLog(b, V(x + side * half, 0.01f, z - half - 0.35f), V(x + side * half, 0.01f, z + half + 0.35f), radius, seed + 997 + ((!(side < 0f)) ? 1 : 0), 8, true, true);
            }
            LogCore(b, new Vector3[]
            {
                V(x - half, 0f, z - half),
                V(x + half, 0f, z - half),
                V(x + half, 0f, z + half),
                V(x - half, 0f, z + half),
            }, top - 0.05f);
            int course = 0;
            // Courses start at 0.3 and are 0.58 apart for as long as they stay below top. Example:
            // top = 2 gives courses at 0.3, 0.88 and 1.46.
            for (float courseY = 0.3f; courseY < top; courseY += 0.58f)
            {
                float overhang = 0.35f;
                // On odd courses the front and back logs shift 0.2 in opposite directions, so
                // their overhanging ends don't line up from course to course.
                float shift = (float)(course % 2) * 0.2f;
                // Each course uses four consecutive seeds, one per log, so no two logs of the crib
                // share a seed.
                int courseSeed = seed + course * 4;
                TabsLog(b, V(x - half - overhang + shift, courseY, z - half), V(x + half + overhang + shift, courseY, z - half), radius, courseSeed, 8, true, true);
                TabsLog(b, V(x - half - overhang - shift, courseY, z + half), V(x + half + overhang - shift, courseY, z + half), radius, courseSeed + 1, 8, true, true);
                // The logs along z sit half a course (0.29) above the logs along x, so the two
                // directions interleave at the corners like notched logs.
                TabsLog(b, V(x - half, courseY + 0.29f, z - half - overhang), V(x - half, courseY + 0.29f, z + half + overhang), radius, courseSeed + 2, 8, true, true);
                TabsLog(b, V(x + half, courseY + 0.29f, z - half - overhang), V(x + half, courseY + 0.29f, z + half + overhang), radius, courseSeed + 3, 8, true, true);
                course++;
            }
        }

        /// <summary>
        /// <para>A window in the panelling: a dark opening with a sill timber
        /// under it.</para>
        /// </summary>
        private void FortWindow(Batch b, Vector3 centre, Vector3 outward, float width, float height)
        {
            // right is horizontal and perpendicular to outward. outward must not be vertical,
            // because the cross product would then be zero.
            Vector3 right = Vector3.Cross(Vector3.up, outward).normalized;
            BevelBox(b, Pal(SiegeBattleGeometry.FortShadow), centre, right, Vector3.up, outward, V(width * 0.5f, height * 0.5f, 0.05f), 0.03f);
            // The sill lies 0.06 below the opening and 0.03 outward of its centre, and it
            // overhangs the opening by 0.12 on each side.
            Vector3 from = centre - Vector3.up * (height * 0.5f + 0.06f) + outward * 0.03f;
            TabsTimber(b, Pal(SiegeBattleGeometry.FrameTone), from - right * (width * 0.5f + 0.12f), from + right * (width * 0.5f + 0.12f), 0.12f, 0.12f, Vector3.up, 0.02f);
        }

        /// <summary>
        /// <para>One face of a thatched roof. Courses run along the face, laid
        /// from the eaves up, and every course is a row of bundles over a brown
        /// undercoat, in a few straw tones, their upper edges jittered by the seed.
        /// In snow, snow-toned bundles grow more frequent towards the ridge.</para>
        /// </summary>
        private void TabsThatchFace(Batch b, Vector3 top, Vector3 u, Vector3 v, Vector3 n, float hwTop, float hwFoot, float down, int seed)
        {
            // Hw is the face's half width at distance bb down the slope, interpolated from hwTop
            // at the ridge to hwFoot at the eaves. This lets the same code draw rectangles,
            // trapezoids and triangles.
            float Hw(float bb)
            {
                return hwTop + (hwFoot - hwTop) * bb / down;
            }

            // In P, bk runs from −1 to 1 across the face and is scaled by the local half width, so
            // every course narrows with the face.
            Vector3 P(float bk, float bp, float lift)
            {
                return top + u * (bk * Hw(bp)) + v * bp + n * lift;
            }

            Vector2 undercoat = Pal(SiegeBattleGeometry.ThatchUnder);
            // When hwTop is about zero the face is a triangle, and the upper undercoat triangle
            // would have no area, so it is skipped.
            if (hwTop > 0.01f)
            {
                Facing(b, undercoat, P(-1f, 0f, 0f), P(1f, 0f, 0f), P(1f, down, 0f), n);
            }
            Facing(b, undercoat, P(-1f, 0f, 0f), P(1f, down, 0f), P(-1f, down, 0f), n);

            var snow = _options.Snow;
            // Courses cover down − 0.25, with at least two, each about 0.55 high, starting at the
            // eaves.
            int courses = Mathf.Max(2, Mathf.RoundToInt((down - 0.25f) / 0.55f));
            float courseHeight = (down - 0.25f) / (float)courses;
            int bundleIndex = 0;
            for (int i = 0; i < courses; i++)
            {
                float courseLow = down - (float)i * courseHeight;
                float courseHigh = courseLow - courseHeight;
                // The eaves course pushes its butt 0.12 past the edge. Later courses reach 35% of
                // a course height below their low edge to lap over the course beneath.
                float buttAt = ((i != 0) ? (courseLow + courseHeight * 0.35f) : (down + 0.12f));
                float halfWidth = Mathf.Max(0.05f, Hw((courseLow + courseHigh) * 0.5f));
                // There is one bundle per about 1.15 units of width, and bundleWidth is a bundle's width
                // on the −1..1 scale. Example: half width 2.3 gives 4 bundles with bundleWidth = 0.5.
                int bundles = Mathf.Max(1, Mathf.RoundToInt(2f * halfWidth / 1.15f));
                float bundleWidth = 2f / (float)bundles;
                float stagger = (float)(i % 2) * bundleWidth * 0.5f;
                // Dividing by halfWidth turns a gap of 0.015 in world units into the −1..1 scale,
                // with half of it taken on each side of a bundle.
                float gap = 0.015f / halfWidth;
                // Snow chance is zero over the lowest 15% of the face and full from 50% of the way
                // up.
                float snowOdds = Mathf.Clamp01((1f - (courseLow + courseHigh) * 0.5f / down - 0.15f) / 0.35f);
                for (int j = -1; j < bundles; j++)
                {
                    float bundleStart = Mathf.Max(-1f, -1f + stagger + (float)j * bundleWidth + gap * 0.5f);
                    float bundleEnd = Mathf.Min(1f, -1f + stagger + (float)(j + 1) * bundleWidth - gap * 0.5f);
                    // Bundles narrower than 0.12 in world width are skipped, while bundleIndex
                    // still advances, so each hash stays tied to its slot.
                    if (!((bundleEnd - bundleStart) * halfWidth < 0.12f))
                    {
                        Color[] palette = ((snow && SiegeTextures.Hash(bundleIndex, seed, 141) < snowOdds) ? SiegeBattleGeometry.RoofSnowTones : SiegeBattleGeometry.ThatchTones);
                        Vector2 tone = Pal(palette[(int)(SiegeTextures.Hash(bundleIndex, seed, 142) * (float)palette.Length) % palette.Length]);
                        // The butt line is jittered by up to ±0.04 on the eaves course and ±0.08
                        // elsewhere, which gives the ragged lower edge of the straw.
                        float jitteredButt = buttAt + (SiegeTextures.Hash(bundleIndex, seed, 143) - 0.5f) * ((i == 0) ? 0.08f : 0.16f);
                        // Butts stand 0.23 off the undercoat and heads 0.05. The inner butt points
                        // are 0.2 back, leaving each bundle 0.2 thick at its lower edge.
                        Vector3 buttStart = P(bundleStart, jitteredButt, 0.23f);
                        Vector3 buttEnd = P(bundleEnd, jitteredButt, 0.23f);
                        Vector3 headStart = P(bundleStart, courseHigh, 0.05f);
                        Vector3 headEnd = P(bundleEnd, courseHigh, 0.05f);
                        Vector3 innerButtStart = buttStart - n * 0.2f;
                        Vector3 innerButtEnd = buttEnd - n * 0.2f;
                        Facing(b, tone, buttStart, buttEnd, headEnd, n);
                        Facing(b, tone, buttStart, headEnd, headStart, n);
                        Facing(b, tone, innerButtStart, innerButtEnd, buttEnd, v);
                        Facing(b, tone, innerButtStart, buttEnd, buttStart, v);
                    }
                    bundleIndex++;
                }
            }
        }
    }
}
