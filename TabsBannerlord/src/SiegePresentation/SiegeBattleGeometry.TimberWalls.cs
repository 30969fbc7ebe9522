/*
 * Builds the timber version of a siege scene's palisade, towers, gatehouse, side and rear walls,
 * stairs and breach by calling mesh primitives such as TabsBoardWall, TabsTimber, TabsStake,
 * TabsLog and Facing. Most builders take two batches: structural pieces go to "walls" and trim,
 * windows and roofs to "details". Thatched roofs come from TabsThatchPyramid and TabsThatchGable,
 * which lay faces with TabsThatchFace and rolls with ThatchRoll. Seeds built from positions are
 * fed to Hash, so the same coordinates give the same variation on every build. Colours are palette
 * coordinates from Pal, and RetintTimber later folds per-material timber parts into the palette
 * part.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        /// <summary>Bundled thatch along a ridge or down a slope, the rolls alternating in tone.</summary>
        private void ThatchRoll(Batch b, Vector3 a, Vector3 c, float radius)
        {
            // Spans shorter than 0.05 draw nothing, which also keeps the division by len on the
            // next steps away from zero.
            Vector3 span = c - a;
            float len = span.magnitude;
            if (len < 0.05f)
            {
                return;
            }
            Vector3 di = span / len;
            // The span is cut into rolls of about 0.7 units. For len 2.0, 2/0.7 rounds to 3 rolls
            // with step 0.667. For len 0.3 the rounding gives 0, and Max raises it to one roll.
            int rolls = Mathf.Max(1, Mathf.RoundToInt(len / 0.7f));
            float step = len / rolls;
            for (int i = 0; i < rolls; i++)
            {
                // Even and odd rolls alternate tone. Under snow both tones come from
                // RoofSnowTones.
                Color tone = _options.Snow ? RoofSnowTones[i % 2] : (i % 2 == 0 ? ThatchRidge : ThatchTones[1]);
                // Odd rolls are 0.015 fatter, so neighbouring bundles read as separate.
                float r = radius + (i % 2) * 0.015f;
                // Each roll starts at i*step and its profile's second coordinate runs 0 to step,
                // so the rolls abut end to end. The first and last points narrow to 0.8r, pinching
                // each joint.
                Lathe(b, Pal(tone), a + di * (i * step), di, new[] { new Vector2(r * 0.8f, 0f), new Vector2(r, 0.06f), new Vector2(r, step - 0.06f), new Vector2(r * 0.8f, step) }, 8);
            }
        }

        /// <summary>Pyramid thatch - a roll up each hip, the apex capped with a bundle of its own.</summary>
        private void TabsThatchPyramid(Batch b, Vector3 foot, float half, float rise, int seed)
        {
            // Uses the world x and z axes as the square's edge directions.
            TabsThatchPyramid(b, foot, half, rise, seed, Vector3.right, Vector3.forward);
        }

        private void TabsThatchPyramid(Batch b, Vector3 foot, float half, float rise, int seed, Vector3 right, Vector3 fwd)
        {
            Vector3 apex = foot + Vector3.up * rise;
            // Corners go round the square in order, so c[f] and c[(f+1)%4] always share an edge.
            Vector3[] c = new[] { foot + right * -half + fwd * -half, foot + right * half + fwd * -half, foot + right * half + fwd * half, foot + right * -half + fwd * half };
            // Slant height from the apex to the middle of an eave edge. With half 3 and rise 4 it
            // is 5.
            float slope = Mathf.Sqrt(half * half + rise * rise);
            for (int f = 0; f < 4; f++)
            {
                Vector3 p = c[f];
                Vector3 q = c[(f + 1) % 4];
                Vector3 mid = (p + q) * 0.5f;
                Vector3 outward = (mid - apex).normalized;
                Vector3 along = (q - p).normalized;
                Vector3 n = Vector3.Cross(along, outward).normalized;
                // The cross product's sign depends on the handedness of right and fwd, so the
                // normal is flipped here until it points away from the foot.
                if (Vector3.Dot(n, mid - foot) < 0f)
                {
                    n = -n;
                }
                // seed*4+f gives each of the four faces its own seed.
                TabsThatchFace(b, apex, along, outward, n, 0f, half, slope, seed * 4 + f);
            }
            Vector2 eave = Pal(FrameToneDark);
            // Two downward-facing triangles close the underside of the square eave.
            Facing(b, eave, c[0], c[1], c[2], Vector3.down);
            Facing(b, eave, c[0], c[2], c[3], Vector3.down);
            foreach (Vector3 p in c)
            {
                Vector3 toward = p - foot;
                toward.y = 0f;
                toward.Normalize();
                // The vector (toward*rise, half*1.414 up) is perpendicular to the hip line, whose
                // horizontal run is half*√2 and rise is rise. Scaling it to 0.15 lifts the hip
                // roll clear of the roof faces.
                Vector3 outward = (toward * rise + Vector3.up * half * 1.414f).normalized * 0.15f;
                // The roll starts 0.12 beyond the corner, away from the apex, so it overhangs the
                // eave corner.
                ThatchRoll(b, p + outward - (apex - p).normalized * 0.12f, apex + outward, 0.17f);
            }
            // The apex cap starts 0.3 below the apex and narrows from 0.45 to a point 0.35 above
            // it.
            Lathe(b, Pal(_options.Snow ? RoofSnowTones[0] : ThatchRidge), apex - Vector3.up * 0.3f, Vector3.up, new[] { new Vector2(0.45f, 0f), new Vector2(0.38f, 0.3f), new Vector2(0f, 0.65f) }, 8);
        }

        /// <summary>Thatch over a gabled roof, timber trim all round. Ridge along +x.</summary>
        private void TabsThatchGable(Batch b, Vector3 foot, float length, float half, float rise, int seed)
        {
            // The ridge is centred on foot, running from -center to +center along x.
            float center = length * 0.5f;
            float slope = Mathf.Sqrt(half * half + rise * rise);
            Vector3 ridge = foot + Vector3.up * rise;
            Vector2 eave = Pal(FrameToneDark);
            foreach (float side in new[] { -1f, 1f })
            {
                // outward runs down the slope from ridge to eave. roofUp is perpendicular to it,
                // since (0,-rise,s*half)·(0,half,s*rise) is zero.
                Vector3 outward = V(0f, -rise, side * half).normalized;
                Vector3 roofUp = V(0f, half, side * rise).normalized;
                // The two slopes get seeds 0 and 7 apart, so their thatch differs.
                TabsThatchFace(b, ridge, Vector3.right, outward, roofUp, center, center, slope, seed + (side < 0 ? 0 : 7));
                Vector3 r0 = ridge + V(-center, 0f, 0f);
                Vector3 r1 = ridge + V(center, 0f, 0f);
                Vector3 e0 = foot + V(-center, 0f, side * half);
                Vector3 e1 = foot + V(center, 0f, side * half);
                // Two triangles facing -roofUp close the underside of each slope between ridge and
                // eave.
                Facing(b, eave, r0, r1, e1, -roofUp);
                Facing(b, eave, r0, e1, e0, -roofUp);
            }
            foreach (float g in new[] { -1f, 1f })
            {
                // The gable triangles sit 0.1 inside the roof ends, under the overhang.
                float wx = g * (center - 0.1f);
                Facing(b, eave, V(wx, ridge.y, ridge.z), foot + V(wx, 0f, -half), foot + V(wx, 0f, half), V(g, 0f, 0f));
                foreach (float s in new[] { -1f, 1f })
                {
                    // Barge timbers run from 0.12 past each eave up to 0.2 above the ridge. The +z
                    // one is shifted 0.015 along x, so the two timbers crossing at the ridge don't
                    // coincide.
                    TabsTimber(b, Pal(FrameTone), foot + V(g * (center + StoneBevel + (s > 0 ? 0.015f : 0f)), 0.05f, s * (half + 0.12f)), ridge + V(g * (center + StoneBevel + (s > 0 ? 0.015f : 0f)), 0.2f, 0f), 0.32f, 0.12f, V(g, 0f, 0f), 0.03f);
                }
            }
            // The ridge roll overhangs each gable by 0.22 and sits 0.14 above the ridge line.
            ThatchRoll(b, ridge + V(-center - 0.22f, 0.14f, 0f), ridge + V(center + 0.22f, 0.14f, 0f), 0.2f);
        }

        /// <summary>
        /// Builds one stretch of timber curtain between x0 and x1. It has a back board wall, a
        /// deck, end walls, posts with diagonal braces, a parapet of stakes with colliders, and
        /// logs across a bridge gap where a tower stands.
        /// </summary>
        private void TimberCurtain(Batch walls, Batch details, float x0, float x1)
        {
            Vector2 timber = Pal(FrameTone);
            Vector2 log = Pal(FrameToneDark);
            // The seed follows x0, so different stretches vary. The cast truncates toward zero: x0
            // = -30 gives 8910.
            int seed = 9000 + (int)(x0 * 3f);
            Vector3 og = Vector3.up;
            Vector3 wd = Vector3.forward;

            // A board wall 7.88 high, centred at 3.94 so it stands on the ground.
            TabsBoardWall(walls, V((x0 + x1) * 0.5f, 3.94f, 2.56f), Vector3.right, wd, x1 - x0, 7.88f, 0.12f, seed);
            TabsDeck(walls, x0, x1, -1.8f, 2.64f, 8f, true, seed + 1, 0.5f, 0.1f);
            foreach (float end in new[] { -1f, 1f })
            {
                float ex = end < 0 ? x0 : x1;
                // Each end wall is pulled StoneBevel inward from its end of the stretch.
                TabsBoardWall(walls, V(ex - end * StoneBevel, 3.9f, 0f), wd, V(end, 0f, 0f), 4.96f, 7.8f, 0.12f, seed + 2 + (int)end);
            }
            // Posts every 3.1 from x0+0.4. A post is dropped near a stair head, and a brace to the
            // next post is drawn only when that post is inside x1 and neither end nor the midpoint
            // is near a stair head. For x0 0 and x1 10, posts stand at 0.4, 3.5, 6.6 and 9.7, with
            // three braces.
            for (float c = x0 + 0.4f; c < x1; c += 3.1f)
            {
                if (!InStairHead(c, 0.3f))
                {
                    TabsTimber(details, timber, V(c, 0f, 2.8f), V(c, PalisadeTop - 1.5f, 2.8f), 0.32f, 0.32f, wd, 0.05f);
                }
                if (c + 3.1f < x1 && !InStairHead(c, 0.3f) && !InStairHead(c + 3.1f, 0.3f) && !InStairHead(c + 1.55f, 0.3f))
                {
                    TabsTimber(details, log, V(c, 0.4f, 2.8f), V(c + 3.1f, ArchSpring, 2.8f), 0.2f, 0.18f, wd, 0.04f);
                }
            }
            // Each segment's x and y are the start and end of a run clear of stair heads. A rail
            // is laid across it.
            foreach (Vector2 seg in OutsideStairHeads(x0, x1))
            {
                TabsTimber(details, log, V(seg.x, PalisadeTop - 1.55f, 2.8f), V(seg.y, PalisadeTop - 1.55f, 2.8f), 0.14f, 0.14f, og, 0.03f);
            }
            TabsTimber(details, timber, V(x0, 7.8f, 2.8f), V(x1, 7.8f, 2.8f), 0.3f, 0.3f, wd, 0.05f);

            foreach (Vector2 seg in ParapetPieces(x0, x1))
            {
                List<float> m = SiegeLayout.MerlonCentres(seg.x, seg.y);
                const float Step = 0.66f;
                float last = seg.y - 0.33f;
                float p = seg.x + 0.33f;
                // Stakes of radius 0.33 are spaced 0.66, so neighbours touch. The 0.01 tolerance
                // absorbs float drift on the last step. For a piece from 0 to 2, stakes fall at
                // 0.33, 0.99 and 1.65, which is within 0.05 of last (1.67), so no extra stake is
                // added.
                for (float u = seg.x + 0.33f; u <= (last + 0.01f); u += Step)
                {
                    ParapetStake(walls, m, u, 0.33f);
                    p = u;
                }
                // For a piece from 0 to 2.2, the loop ends at 1.65 and a closing stake is set at
                // 1.87, so the piece's far end is covered.
                if (last - p > 0.05f)
                {
                    ParapetStake(walls, m, last, 0.33f);
                }
                TabsTimber(walls, log, V(seg.x + 0.1f, PalisadeTop - 1.65f, -1.75f), V(seg.y - 0.1f, PalisadeTop - 1.65f, -1.75f), 0.16f, 0.16f, og, 0.03f);
                PalisadeCollider(seg.x, seg.y, PalisadeTop - 2.05f);
                ArrowSill(seg.x, seg.y, 9f);
                foreach (float mx in m)
                {
                    // One box collider per merlon centre, above the stakes' general height.
                    BoxCollider("Palisade group", V(mx, 9.8f, -2.15f), V(1f, 1.6f, 0.7f), null);
                }
            }
            foreach (int post in new[] { -1, 1 })
            {
                // A post at ±42 counts only if that side has a tower and the post lies strictly
                // inside this stretch.
                if (HasTower(post) && post * 42f > x0 && post * 42f < x1)
                {
                    // Logs at 0.66 spacing fill the bridge gap, BridgeGapHalf either side of the
                    // post.
                    for (float u = post * 42f - BridgeGapHalf + 0.33f; u < post * 42f + BridgeGapHalf; u += 0.66f)
                    {
                        TabsLog(walls, V(u, -0.2f, -2.17f), V(u, PalisadeTop - 2.55f, -2.17f), 0.33f, 9200 + (int)(u * 10f), 8, false, true, null);
                    }
                }
            }
        }

        private void ParapetStake(Batch walls, List<float> merlons, float x, float r)
        {
            // Ladder stakes win over merlons: within 0.75 of a ladder the stake stays at height 9
            // even if a merlon centre is near.
            bool ladder = NearestLadder(x) < 0.75f;
            bool merlon = !ladder && merlons.Exists(m => Mathf.Abs(x - m) < 0.5f);
            // Merlon stakes reach near PalisadeTop, lowered by up to 0.2 times Hash. Other stakes
            // sit at 9 plus 0.1 times Hash. The hash is keyed on x*10, so the same x always gives
            // the same height.
            float hi = ladder ? 9f
                : merlon ? PalisadeTop - 0.2f * Hash((int)(x * 10f), 4)
                : 9f + 0.1f * Hash((int)(x * 10f), 7);
            // The base is set at z -2.5+r, so the stake's back edge lines up at -2.5 whatever the
            // radius.
            TabsStake(walls, V(x, -0.2f, -2.5f + r), hi, r, merlon ? 0.75f : 0.25f, 9100 + (int)(x * 10f), 0f);
        }

        /// <summary>
        /// Builds a flank tower: a log crib shaft up to height-2.6, a floor slab around it, a
        /// boarded upper room with corner posts and windows, brackets under the floor, and a
        /// pyramid thatch roof.
        /// </summary>
        private void TimberFlankTower(Batch walls, Batch details, float x, float z, float r, float height, bool tall)
        {
            float r0 = r - 0.2f;
            float shaft = height - 2.6f;
            // The upper room overhangs the crib by 0.7. With r 3, r0 is 2.8 and washR is 3.5.
            float washR = r0 + 0.7f;
            int seed = 9300 + (int)(x * 3f);
            Vector2 timber = Pal(FrameTone);
            Vector2 log = Pal(FrameToneDark);
            Vector3 og = Vector3.right;
            Vector3 wd = Vector3.up;
            Vector3 zd = Vector3.forward;

            TabsLogCrib(walls, x, z, r0, shaft, 0.31f, seed);
            BevelBox(walls, log, V(x, shaft + 0.1f, z), og, wd, zd, V(washR, 0.1f, washR), 0.03f);
            Vector3[] normal = new[] { Vector3.back, Vector3.right, Vector3.forward, Vector3.left };
            for (int k = 0; k < 4; k++)
            {
                Vector3 n = normal[k];
                // along is horizontal and perpendicular to the face normal n, giving the direction
                // each side wall runs.
                Vector3 along = Vector3.Cross(wd, n);
                // Each side board wall spans from just above the floor slab (shaft+0.2) up to
                // height.
                TabsBoardWall(walls, V(x, (shaft + 0.2f + height) * 0.5f, z) + n * (washR - StoneBevel), along, n, washR * 2f - 0.1f, height - shaft - 0.2f, 0.12f, seed + 10 + k);
                TabsTimber(walls, log, V(x, height - 0.12f, z) + n * (washR + 0.02f) - along * (washR - 0.1f), V(x, height - 0.12f, z) + n * (washR + 0.02f) + along * (washR - 0.1f), 0.18f, 0.14f, wd, 0.03f);
            }
            foreach (float sx in new[] { -1f, 1f })
            {
                foreach (float sz in new[] { -1f, 1f })
                {
                    // Corner posts start 0.25 below the floor so they pass through the slab.
                    TabsTimber(walls, timber, V(x + sx * (washR - 0.1f), shaft - 0.25f, z + sz * (washR - 0.1f)), V(x + sx * (washR - 0.1f), height - 0.02f, z + sz * (washR - 0.1f)), 0.3f, 0.3f, zd, 0.05f);
                }
            }
            foreach (float s in new[] { -1f, 1f })
            {
                FortWindow(details, V(x + s * 1.6f, shaft + 1.2f, z - washR - 0.02f), Vector3.back, 1.2f, ScaffoldHeight);
                FortWindow(details, V(x + s * (washR + 0.02f), shaft + 1.2f, z), V(s, 0f, 0f), 1.2f, ScaffoldHeight);
                foreach (float sz in new[] { -1f, 1f })
                {
                    // Braces run diagonally from near the crib face at shaft-1.5 up and out to
                    // under the overhanging floor.
                    TabsTimber(details, log, V(x + s * (r0 + 0.2f), shaft - 1.5f, z + sz * (r0 + 0.2f)), V(x + s * (r0 + 0.7f), shaft, z + sz * (r0 + 0.7f)), 0.25f, 0.25f, zd, 0.04f);
                }
            }
            // The roof's half width is r0+1.3. With r 3 it is 4.1, which overhangs the 3.5 room by
            // 0.6.
            TabsThatchPyramid(details, V(x, height, z), r0 + 1.3f, tall ? 5.2f : 4.2f, seed + 20);
        }

        private void TimberGatehouse(Batch walls, Batch details)
        {
            // The gatehouse is fixed in place. The passage spans |x| < 5 and the wings run out to
            // |x| = 14. The depth runs from the front wall at z -2.5 to the back at 3.
            float half = 14f;
            float sillY = 10f;
            float top = 13.5f;
            float wall = -2.5f;
            float back = 3f;
            float passHalf = 5f;
            float center = (wall + back) * 0.5f;
            Vector2 timber = Pal(FrameTone);
            Vector2 log = Pal(FrameToneDark);
            Vector3 og = Vector3.right;
            Vector3 wd = Vector3.up;
            Vector3 zd = Vector3.forward;

            foreach (float s in new[] { -1f, 1f })
            {
                // Min and Max order the wing bounds, so the stake loop still counts upward on the
                // negative side: x0 -14, x1 -5.
                float x0 = Mathf.Min(s * passHalf, s * half);
                float x1 = Mathf.Max(s * passHalf, s * half);
                // Three lower walls per wing: one lining the passage, one at the back, and one at
                // the wing's outer end.
                TabsBoardWall(walls, V(s * (passHalf + StoneBevel), sillY * 0.5f, (wall + back - 0.12f) * 0.5f), zd, V(-s, 0f, 0f), back - wall - 0.12f, sillY, 0.12f, 9500 + (int)s);
                TabsBoardWall(walls, V(s * (passHalf + half) * 0.5f, sillY * 0.5f, back - StoneBevel), og, zd, half - passHalf, sillY, 0.12f, 9510 + (int)s);
                TabsBoardWall(walls, V(s * (half - StoneBevel), sillY * 0.5f, (wall + back - 0.12f) * 0.5f), zd, V(s, 0f, 0f), back - wall - 0.12f, sillY, 0.12f, 9520 + (int)s);
                for (float u = x0 + 0.33f; u < x1; u += 0.66f)
                {
                    TabsStake(walls, V(u, -0.2f, wall - 0.1f), sillY + 0.4f, 0.33f, 0.6f, 9530 + (int)(u * 10f), 0f);
                }
                TabsTimber(walls, timber, V(s * (passHalf + 0.2f), 0f, back - 0.2f), V(s * (passHalf + 0.2f), sillY + 0.1f, back - 0.2f), 0.44f, 0.44f, zd, StoneBevel);
            }

            // A lintel beam spans the passage top with 0.45 to spare on each side.
            TabsTimber(walls, timber, V(-passHalf - 0.45f, sillY - 0.26f, back - 0.16f), V(passHalf + 0.45f, sillY - 0.26f, back - 0.16f), 0.4f, 0.4f, zd, StoneBevel);
            float pz0 = wall - 0.6f;
            float pz1 = back;
            float capTop = top - 0.4f;
            // The upper storey's boards fill from 0.2 above the sill to capTop, and board walls
            // take their centre height here.
            float boardTop = (sillY + 0.2f + capTop) * 0.5f;
            float boardH = capTop - sillY - 0.2f;
            BevelBox(walls, log, V(0f, sillY + 0.1f, (pz0 + pz1) * 0.5f), og, wd, zd, V(half, 0.1f, (pz1 - pz0) * 0.5f), 0.03f);
            TabsBoardWall(walls, V(0f, boardTop, pz0 + StoneBevel), og, Vector3.back, half * 2f, boardH, 0.12f, 9540);
            TabsBoardWall(walls, V(0f, boardTop, pz1 - StoneBevel), og, zd, half * 2f, boardH, 0.12f, 9541);
            foreach (float end in new[] { -1f, 1f })
            {
                TabsBoardWall(walls, V(end * (half - StoneBevel), boardTop, (pz0 + pz1) * 0.5f), zd, V(end, 0f, 0f), pz1 - pz0 - 0.24f, boardH, 0.12f, 9542 + (int)end);
            }
            for (float u = -half + StoneDoorHalf; u < half; u += 3f)
            {
                FortWindow(details, V(u, sillY + 1.6f, pz0 - 0.02f), Vector3.back, 1.1f, 0.7f);
            }
            // Front posts every 3.5 from -14 to 14. The 0.01 tolerance lets float drift still
            // reach 14.
            for (float u = -half; u <= half + 0.01f; u += 3.5f)
            {
                // Posts within 5.4 of the centre (-3.5, 0 and 3.5) start at the sill instead of
                // the ground, leaving the passage open, and stand on the beam laid next.
                float sink = Mathf.Abs(u) < passHalf + 0.4f ? sillY + 0.05f : 0f;
                TabsTimber(details, timber, V(u, sink, wall - 0.7f), V(u, capTop, wall - 0.7f), 0.4f, 0.4f, Vector3.back, StoneBevel);
            }
            TabsTimber(details, timber, V(-passHalf - 0.6f, sillY + 0.05f, wall - 0.7f), V(passHalf + 0.6f, sillY + 0.05f, wall - 0.7f), 0.45f, 0.45f, Vector3.back, StoneBevel);
            float ez0 = wall - 1.2f;
            float ez1 = back + 0.6f;
            float tableY = top - 0.4f;
            BevelBox(details, log, V(0f, tableY, (ez0 + ez1) * 0.5f), og, wd, zd, V(half + 0.4f, 0.1f, (ez1 - ez0) * 0.5f), 0.03f);
            // The gable roof is centred over the gatehouse depth at z 0.25. Its half span is
            // (5.5+2.4)/2 = 3.95, and it is ScaffoldHeight longer than the 28-wide building.
            TabsThatchGable(details, V(0f, tableY + 0.1f, center), half * 2f + ScaffoldHeight, (back - wall + 2.4f) * 0.5f, 3.6f, 9550);
            foreach (float s in new[] { -1f, 1f })
            {
                Banner(details, V(s * 1.75f, sillY + 2.5f, wall - 0.7f), 1.6f, 2.4f, Vector3.back);
            }
        }

        private void TimberSideWall(Batch walls, float s)
        {
            // s is the side's sign and mirrors every x. For s 1 the mouth spans 74 to 78. For s -1
            // it spans -78 to -74.
            float mouth0 = s * 76f - 2f;
            float mouth1 = s * 76f + 2f;
            float centerX = s * 74f;
            TabsBoardWall(walls, V(centerX + s * StoneBevel, 3.94f, 40f), Vector3.forward, V(-s, 0f, 0f), 80f, 7.88f, 0.12f, 9600 + (int)s);
            // The deck is trimmed 0.66 on the outer end and 0.02 on the inner one, mirrored by s.
            // For s 1 it runs from 73.98 to 77.34.
            TabsDeck(walls, s < 0 ? mouth0 + 0.66f : mouth0 - 0.02f, s < 0 ? mouth1 + 0.02f : mouth1 - 0.66f, 0f, 82f, 8f, false, 9610 + (int)s, 0.55f, 0.1f);
            float outerX = s * 77.67f;
            for (float z = 0.4f; z < 82f; z += 0.66f)
            {
                // Stakes every 0.66 along z up to 82. The +5000 seed offset on the positive side
                // keeps the two side walls from matching stake for stake.
                TabsStake(walls, V(outerX, -0.2f, z), PalisadeTop - 0.25f * Hash((int)(z * 7f), 5), 0.33f, 0.75f, 9620 + (int)(z * 7f) + (s < 0 ? 0 : 5000), 0f);
            }
            float beamX = s * 77.25f;
            TabsTimber(walls, Pal(FrameToneDark), V(beamX, PalisadeTop - 1.65f, 0.2f), V(beamX, PalisadeTop - 1.65f, 81.7f), 0.16f, 0.16f, Vector3.up, 0.03f);
        }

        /// <summary>
        /// Builds a rear wall run on one side: a board wall from |x| 14.4 to 74, a deck, stakes
        /// along z1, a rail, and a corner log crib at postX with a thatched pyramid.
        /// </summary>
        private void TimberRearSegment(Batch walls, Batch details, float s, float x0, float x1, float z0, float z1, float postX)
        {
            float keep0 = s * 14.4f;
            float keep1 = s * 74f;
            float a = Mathf.Min(keep0, keep1);
            float b = Mathf.Max(keep0, keep1);
            TabsBoardWall(walls, V((a + b) * 0.5f, 3.94f, z0 + StoneBevel), Vector3.right, Vector3.back, b - a, 7.88f, 0.12f, 9700 + (int)s);
            TabsDeck(walls, a, b, z0 - 0.02f, z1 - 0.66f, 8f, true, 9710 + (int)s, 0.55f, 0.1f);
            for (float x = x0 + 0.33f; x < x1; x += 0.66f)
            {
                // Stakes within 2.53 of postX are skipped, leaving room for the corner crib of
                // radius 1.89.
                if (Mathf.Abs(x - postX) < 2.53f) { continue; }
                TabsStake(walls, V(x, -0.2f, z1 - 0.33f), PalisadeTop - 0.25f * Hash((int)(x * 7f), 6), 0.33f, 0.75f, 9720 + (int)(x * 7f), 0f);
            }
            // The loop steps outward by s*0.66 while the signed x stays under 77.35, placing
            // stakes at |x| 76.33 and 76.99 on either side.
            for (float x = s * 76.33f; s * x < 77.35f; x += s * 0.66f)
            {
                TabsStake(walls, V(x, -0.2f, z1 - 0.33f), PalisadeTop - 0.25f * Hash((int)(x * 7f), 6), 0.33f, 0.75f, 9720 + (int)(x * 7f), 0f);
            }
            float railZ = z1 - 0.75f;
            TabsTimber(walls, Pal(FrameToneDark), V(s * 14.6f, PalisadeTop - 1.65f, railZ), V(s * 77.3f, PalisadeTop - 1.65f, railZ), 0.16f, 0.16f, Vector3.up, 0.03f);
            // The corner crib rises to 9.9, the slab sits at 10, and the roof starts just above
            // the slab's top.
            TabsLogCrib(walls, postX, 80f, 1.89f, 9.9f, 0.31f, 9730 + (int)s);
            BevelBox(details, Pal(FrameToneDark), V(postX, 10f, 80f), Vector3.right, Vector3.up, Vector3.forward, V(2.3f, 0.1f, 2.3f), 0.03f);
            TabsThatchPyramid(details, V(postX, 10.1f, 80f), 3f, 3.4f, 9740 + (int)s);
        }

        private void TimberStairs(Batch details, float x)
        {
            float halfW = 1.9f;
            float zn = 2.5f;
            float zt = 20.5f;
            float kLip = 8f;
            Vector2 timber = Pal(FrameTone);
            Vector2 log = Pal(FrameToneDark);
            Vector3 og = Vector3.right;
            Vector3 wd = Vector3.up;
            Vector3 zd = Vector3.forward;

            // 18 treads evenly split z 2.5 to 20.5, each 1.0 deep. Each tread's top is the mean of
            // StairHeight at its two edges.
            for (int i = 0; i < 18; i++)
            {
                float z0 = Mathf.Lerp(zn, zt, i / 18f);
                float z1 = Mathf.Lerp(zn, zt, (i + 1f) / 18f);
                float top = (SiegeLayout.StairHeight(z0) + SiegeLayout.StairHeight(z1)) * 0.5f;
                // A hash of the tread index and x picks the board tone. The modulo keeps the index
                // inside BoardTones if the product reaches the array length.
                Vector2 board = Pal(BoardTones[(int)(Hash(i, 9800 + (int)x) * BoardTones.Length) % BoardTones.Length]);
                BevelBox(details, board, V(x, top - 0.15f, (z0 + z1) * 0.5f), og, wd, zd, V(halfW - 0.35f, 0.15f, (z1 - z0) * 0.5f - 0.01f), 0.03f);
                // A log nosing lies across the front edge of each tread.
                TabsTimber(details, log, V(x - halfW + 0.4f, top + 0.02f, z0 + 0.1f), V(x + halfW - 0.4f, top + 0.02f, z0 + 0.1f), 0.1f, 0.12f, wd, 0.02f);
            }
            foreach (float s in new[] { -1f, 1f })
            {
                float rail = x + s * (halfW - 0.17f);
                // Rail posts every 3 from z 2.9 stand 1.1 above the stair surface at their own z.
                for (float z = zn + 0.4f; z < zt; z += 3f)
                {
                    TabsTimber(details, timber, V(rail, 0f, z), V(rail, SiegeLayout.StairHeight(z) + 1.1f, z), 0.2f, 0.2f, zd, 0.03f);
                }
                // The handrail falls from kLip+1.1 at the start to 1.1 at the far end, following
                // the stair. The stringer below falls the same way from kLip-0.1 to -0.1.
                TabsTimber(details, log, V(rail, kLip + 1.1f, zn), V(rail, 1.1f, zt), 0.12f, 0.12f, wd, 0.02f);
                TabsTimber(details, timber, V(rail, kLip - 0.1f, zn + 0.2f), V(rail, -0.1f, zt), 0.3f, 0.3f, V(s, 0f, 0f), 0.04f);
            }
        }

        private void TimberBreach(Batch details, int side)
        {
            // The breach is a 16-wide gap centred on side*42. edge is its lower-x face and
            // stumpFace the higher-x one.
            float edge = side * 42f - 8f;
            float stumpFace = side * 42f + 8f;
            for (int i = 0; i < 26; i++)
            {
                // Even logs come from edge and odd ones from stumpFace. outward is +1 or -1, so
                // each log points into the gap.
                bool onEdge = i % 2 == 0;
                float x = onEdge ? edge : stumpFace;
                float outward = onEdge ? 1 : -1;
                float k = Hash(i, side + 70);
                // Tip height is Hash*7 scaled down by up to 60 percent as k grows, so logs that
                // reach further into the gap sit lower.
                Vector3 tip = V(x + outward * (0.2f + k * 1.1f), Hash(i, side + 71) * 7f * (1f - k * 0.6f), -2.5f + Hash(i, side + 72) * 5f);
                TabsLog(details, V(x - outward * 0.4f, tip.y, tip.z - 1f), V(x + outward * (ScaffoldHeight + k * 1.6f), tip.y + 0.3f, tip.z + StoneKeepWall), 0.3f, 9900 + i + side * 40, 8, true, true, null);
            }
            for (int i = 0; i < 40; i++)
            {
                // 40 loose logs are scattered on the ground between the two faces (1 in from each)
                // and over z -12 to 9, each with a hashed direction and radius.
                float u = Mathf.Lerp(edge + 1f, stumpFace - 1f, Hash(i, side + 80));
                Vector3 p = V(u, 0.1f, Mathf.Lerp(-12f, 9f, Hash(i, side + 81)));
                TabsLog(details, p, p + V(Hash(i, 85) * 2.4f - 1.2f, 0f, Hash(i, 86) * 2.4f - 1.2f), 0.14f + Hash(i, 87) * 0.1f, 9950 + i + side * 50, 6, true, true, null);
            }
            // Four broken stakes stand at each face, 0.3 and 1 inside the gap, each with a hashed
            // height of 2 plus up to 4 times Hash.
            foreach (float u in new[] { edge + 0.3f, edge + 1f, stumpFace - 0.3f, stumpFace - 1f })
            {
                float h = 2f + Hash((int)(u * 3f), 88) * 4f;
                TabsStake(details, V(u, -0.2f, -2.17f), h, 0.33f, 0.5f, 9990 + (int)(u * 3f), 0.9f);
            }
        }

        private Vector2 TimberTone(SiegeMat m)
        {
            // Any material not listed takes FrameTone.
            switch (m)
            {
                case SiegeMat.Logs:
                    return Pal(LogTone);
                case SiegeMat.Planks:
                    return Pal(BoardTones[0]);
                case SiegeMat.Bark:
                    return Pal(FrameToneDark);
                case SiegeMat.Thatch:
                    return Pal(ThatchTones[0]);
                default:
                    return Pal(FrameTone);
            }
        }

        /// <summary>Moves every timber part into the palette part, each vertex taking its material's tone.</summary>
        private void RetintTimber(Batch b)
        {
            // Empty or missing parts are skipped. The palette part is created only when the first
            // non-empty timber part is found.
            foreach (SiegeMat mat in TimberMats)
            {
                Part src = b.Parts[(int)mat];
                if (src == null || src.Vertices.Count == 0)
                {
                    continue;
                }
                Vector2 tone = TimberTone(mat);
                Part dst = b.Parts[(int)SiegeMat.Palette] ?? (b.Parts[(int)SiegeMat.Palette] = new Part());
                // Vertices and normals are appended in order and get one UV each, the material's
                // single tone, so the three lists stay the same length.
                dst.Vertices.AddRange(src.Vertices);
                dst.Normals.AddRange(src.Normals);
                for (int v = 0; v < src.Vertices.Count; v++)
                {
                    dst.Uvs.Add(tone);
                }
                // The source part is cleared so its geometry is not drawn twice.
                b.Parts[(int)mat] = null;
            }
        }

        private static void PFace(Batch b, Vector2 uv, Vector3 outward, Vector3 p0, Vector3 p1, Vector3 p2, Vector3? p3 = null)
        {
            // Three points give one triangle. A fourth gives a quad split along the p0–p2
            // diagonal.
            Facing(b, uv, p0, p1, p2, outward);
            if (p3.HasValue)
            {
                Facing(b, uv, p0, p2, p3.Value, outward);
            }
        }

        /// <summary>A sharpened log end - an eight-sided cone in the end-grain tone.</summary>
        private void TabsPoint(Batch b, Vector3 at, Vector3 dir, float radius, float length, int seed)
        {
            dir.Normalize();
            Vector2 grain = Pal(LogEnd);
            // The ring is rotated by Hash times a quarter of π, less than one 45° sector, so the
            // facets of different points don't line up.
            Vector3[] ring = LogRing(dir, 8, Hash(seed, 43) * Mathf.PI / 4f);
            Vector3 tip = at + dir * length;
            for (int k = 0; k < 8; k++)
            {
                Vector3 r0 = ring[k];
                Vector3 r1 = ring[(k + 1) % 8];
                Vector3 mid = (r0 + r1).normalized;
                // mid*length + dir*radius is perpendicular to the slant from the ring to the tip,
                // so it is the outward normal of the cone facet.
                Facing(b, grain, at + r0 * radius, at + r1 * radius, tip, mid * length + dir * radius);
            }
        }

        /// <summary>
        /// Fills the inside of a four-cornered footing: side faces run from 0.3 below the ground to
        /// top, and a flat quad caps it at top.
        /// </summary>
        private void LogCore(Batch b, Vector3[] c, float top)
        {
            Vector3 Flat(Vector3 p)
            {
                return new Vector3(p.x, top, p.z);
            }

            Vector2 core = Pal(FrameToneDark);
            Vector3 mid = (c[0] + c[1] + c[2] + c[3]) * 0.25f;
            Vector3 sink = Vector3.up * -0.3f;
            Vector3 lift = Vector3.up * top;
            for (int k = 0; k < 4; k++)
            {
                Vector3 p = c[k];
                Vector3 q = c[(k + 1) % 4];
                // Corners are flattened to the ground, so sink and lift alone set the face
                // heights.
                p.y = q.y = 0f;
                // The outward direction points from the footing centre to the edge midpoint, in
                // the ground plane.
                Vector3 outward = (p + q) * 0.5f - new Vector3(mid.x, 0f, mid.z);
                PFace(b, core, outward, p + sink, q + sink, q + lift, p + lift);
            }
            PFace(b, core, Vector3.up, Flat(c[0]), Flat(c[1]), Flat(c[2]), Flat(c[3]));
        }

        /// <summary>Log courses round a four-cornered footing, the logs of each pair of sides offset half a step.</summary>
        private void TabsLogCourses(Batch b, Vector3[] c, float top, float radius, int seed, float step = 0.58f, float ext = 0.35f, bool inset = false)
        {
            Vector3 mid = (c[0] + c[1] + c[2] + c[3]) * 0.25f;
            Vector3[] at = new Vector3[4];
            Vector3[] dir = new Vector3[4];

            // Intersects side n's line with side s's line in the xz plane and returns the point on
            // side n. Parallel lines (cross near zero) return side n's own start point.
            Vector3 Meet(int n, int s)
            {
                float cross = dir[n].x * dir[s].z - dir[n].z * dir[s].x;
                Vector3 gap = at[s] - at[n];
                float t = Mathf.Abs(cross) < 1e-6f ? 0f : (gap.x * dir[s].z - gap.z * dir[s].x) / cross;
                return at[n] + dir[n] * t;
            }

            for (int k = 0; k < 4; k++)
            {
                Vector3 along = c[(k + 1) % 4] - c[k];
                along.y = 0f;
                along.Normalize();
                Vector3 inward = Vector3.Cross(Vector3.up, along);
                if (Vector3.Dot(inward, mid - c[k]) < 0f)
                {
                    inward = -inward;
                }
                // With inset, each side line moves inward by the log radius, so the logs sit
                // inside the footing instead of centred on its edge.
                at[k] = inset ? c[k] + inward * radius : c[k];
                at[k].y = 0f;
                dir[k] = along;
            }
            Vector3[] start = new Vector3[4];
            Vector3[] end = new Vector3[4];
            for (int k = 0; k < 4; k++)
            {
                // Each side's log runs from where it meets the previous side to where it meets the
                // next one.
                start[k] = Meet(k, (k + 3) % 4);
                end[k] = Meet(k, (k + 1) % 4);
            }
            LogCore(b, start, top - 0.05f);
            // Odd sides get a base log half a step below the first course, since their courses sit
            // half a step higher.
            for (int k = 1; k < 4; k += 2)
            {
                Vector3 lift = Vector3.up * (0.3f - step * 0.5f);
                TabsLog(b, start[k] - dir[k] * ext + lift, end[k] + dir[k] * ext + lift, radius, seed + 997 + k, 8, true, true, null);
            }
            int course = 0;
            // Courses step by step from 0.3 while below top. With top 2 and step 0.58, they fall
            // at 0.3, 0.88 and 1.46: 12 logs plus the two base logs.
            for (float y = 0.3f; y < top; y += step)
            {
                for (int k = 0; k < 4; k++)
                {
                    // On even sides, every other course slides its overhang 0.2 toward the end, so
                    // the corner crossings stagger.
                    float shift = k % 2 == 0 ? course % 2 * 0.2f : 0f;
                    Vector3 lift = Vector3.up * (y + k % 2 * step * 0.5f);
                    TabsLog(b, start[k] - dir[k] * (ext - shift) + lift, end[k] + dir[k] * (ext + shift) + lift, radius, seed + course * 4 + k, 8, true, true, null);
                }
                course++;
            }
        }

        /// <summary>A straight wall of stacked logs from the ground up to the given top.</summary>
        private void TabsLogWall(Batch b, Vector3 from, Vector3 to, float top, float radius, int seed)
        {
            int course = 0;
            // Logs stack 1.9 radii apart from a first centre at radius, and stop once a log's top
            // would pass top+0.05. With radius 0.3 and top 2, centres fall at 0.3, 0.87 and 1.44.
            for (float y = radius; y + radius <= top + 0.05f; y += radius * 1.9f)
            {
                TabsLog(b, from + Vector3.up * y, to + Vector3.up * y, radius, seed + course, 8, true, true, null);
                course++;
            }
        }
    }
}
