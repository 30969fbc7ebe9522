/*
 * Builds procedural scene geometry for a siege battle: varied trees, cones, boulders and grass
 * clumps, plus the front fortification of curtain walls, parapets, palisades and the colliders
 * along the wall-walk. Shape code appends triangles, quads and boxes to Batch objects, and
 * BuildFortification collects two batches (walls and details) before handing them to Emit. Layout
 * positions come from SiegeLayout, and the static tests (InTowerDrum, InStairHead, NearestLadder,
 * OutsideStairHeads) keep stones, beams, logs and guards out of tower drums, stair heads and
 * ladder spots. DisposeFieldStyle destroys the field textures and clears the palette and look
 * state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        /// <summary>
        /// Picks one tree form from the field look and seed, adds it to the batch, and returns from
        /// that branch, so the first matching test wins: burnt, sand, snowy tiers, autumn, sakura,
        /// a tiered-blob form, and finally the default clustered crown. detail 2 makes the blobs
        /// dense and detail 0 sets _treeSimple and trims blob counts. The same seed and look always
        /// give the same tree.
        /// </summary>
        private void TabsTree(Batch b, Vector3 p, float height, int seed, int detail)
        {
            bool dense = detail == 2;
            // Set before any branch runs, so every shape call below sees the current detail level.
            _treeSimple = detail == 0;
            FieldColors c = _colors;
            bool snow = _look.Ground == FieldGround.Snow;
            bool sand = _look.Ground == FieldGround.Sand;
            // Swamp ground counts as burnt only for some seeds (H3 below 0.5), so a swamp gets a
            // mix of bare and leafy trees.
            bool burnt     = _look.Ground == FieldGround.Ash ||
                             _look.Flavor == FieldFlavor.Volcanic ||
                             (_look.Ground == FieldGround.Swamp && H3(seed, 0, 9) < 0.5f);
            Vector2 trunk = Pal(c.Trunk);
            Vector2[] crowns = { Pal(c.Leaves), Pal(c.LeavesDark), Pal(c.LeavesLight) };
            if (burnt)
            {
                // Each TrunkAt call here and in the sakura branch comes after a Trunk call in the
                // same branch.
                Trunk(b, trunk, p, height * 0.8f, 0.22f + height * 0.015f, seed, 0.1f);
                // Four bare limbs, one per quarter turn offset by up to one quarter (a = (i + H3)
                // * π/2), climbing the trunk from 0.45 to 0.9 of its length.
                for (int i = 0; i < 4; i++)
                {
                    float a = (i + H3(seed, i, 3)) * Mathf.PI * 0.5f;
                    Vector3 branch = TrunkAt(0.45f + 0.15f * i);
                    Limb(b, trunk, branch, branch + new Vector3(
                        Mathf.Cos(a) * height * 0.25f, height * (0.12f + 0.1f * H3(seed, i, 4)),
                        Mathf.Sin(a) * height * 0.25f), 0.12f, 0.03f, 4);
                }
                return;
            }
            if (sand)
            {
                // The lean direction is flattened to the ground plane and scaled to 0.2 of the
                // height, and it is applied in proportion to u², so the trunk bends more toward
                // the top: at u = 0.5 only a quarter of the lean is added.
                Vector3 lean = new Vector3(H3(seed, 1, 5) - 0.5f, 0, H3(seed, 2, 5) - 0.5f).normalized *
                               (height * 0.2f);
                Vector3 near = p + Vector3.down * 0.3f;
                // Four stacked segments, each starting where the last ended (near = far), with the
                // radius shrinking by 0.03 per unit of u.
                for (int i = 1; i <= 4; i++)
                {
                    float u = i / 4f;
                    Vector3 far = p + Vector3.up * height * u + lean * u * u;
                    Limb(b, Pal(C(0.72f, 0.56f, 0.38f)), near, far, 0.22f - 0.03f * u,
                        0.2f - 0.03f * u, 6);
                    near = far;
                }
                Vector2 fr = Pal(C(0.5f, 0.68f, 0.3f));
                // Seven fronds spaced about 2π/7 apart. Each one is a flat fan from the trunk top
                // out to 1.9 m, then drooping to 3.5 m and 0.9 m lower. Each triangle is emitted
                // twice with reversed winding, so the frond has a face on both sides.
                for (int i = 0; i < 7; i++)
                {
                    float a = (i + H3(seed, i, 6)) * Mathf.PI * 2 / 7;
                    Vector3 dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                    Vector3 side = Vector3.Cross(Vector3.up, dir) * 0.6f;
                    Vector3 start = near + dir * 1.9f + Vector3.up * 0.35f;
                    Vector3 end = near + dir * 3.5f + Vector3.down * 0.9f;
                    PTri(b, fr, near, start + side, start - side);
                    PTri(b, fr, near, start - side, start + side);
                    PTri(b, fr, start - side, start + side, end);
                    PTri(b, fr, start + side, start - side, end);
                }
                return;
            }
            if (snow && H3(seed, 0, 7) < 0.8f)
            {
                Limb(b, trunk, p + Vector3.down * 0.3f, p + Vector3.up * height * 0.35f,
                    0.2f + height * 0.01f, 0.14f, 6);
                Vector2 tierGreen = Pal(c.Conifer);
                Vector2 tierWhite = Pal(C(0.95f, 0.97f, 1f));
                // Three tiers, each higher, narrower and shorter: base at 0.2, 0.44 and 0.68 of
                // the height, radius at 0.26, 0.195 and 0.13, rise at 0.4, 0.35 and 0.3. A white
                // cone half as wide caps the upper half of each tier and uses the same phase, so
                // its sides line up with the green cone.
                for (int i = 0; i < 3; i++)
                {
                    float baseY = height * (0.2f + i * 0.24f);
                    float radius = height * 0.26f * (1f - i * 0.25f);
                    float rise = height * (0.4f - i * 0.05f);
                    Cone(b, tierGreen, p + Vector3.up * baseY, radius, rise, 7, H3(seed, i, 8) * 3f);
                    Cone(b, tierWhite, p + Vector3.up * (baseY + rise * 0.5f), radius * 0.52f,
                        rise * 0.5f + 0.02f, 7, H3(seed, i, 8) * 3f);
                }
                return;
            }
            if (_look.Flavor == FieldFlavor.Autumn && _look.Ground == FieldGround.Green)
            {
                Vector2 dry = Pal(c.Trunk);
                // The apex is shifted up to 0.4 m sideways on each axis, so the single stem leans.
                Vector3 apex = p + Vector3.up * height * 0.82f +
                               new Vector3((H3(seed, 1, 10) - 0.5f) * 0.8f, 0,
                                   (H3(seed, 2, 10) - 0.5f) * 0.8f);
                Limb(b, dry, p + Vector3.down * 0.3f, apex, 0.14f, 0.09f, 5);
                // The % 3 folds an index of 3 back to 0, so the pick stays within the three crown
                // colours.
                Vector2 bare = crowns[(int)(H3(seed, 3, 10) * 3f) % 3];
                float mass = height * (0.2f + 0.06f * H3(seed, 4, 10));
                Blob(b, bare, apex + Vector3.up * mass * 0.55f,
                    new Vector3(mass, mass * 1.05f, mass), seed, dense, 0.06f);
                // A second twig and smaller blob are added only when H3(seed, 5, 10) is below 0.4.
                // It starts 60% of the way up the stem and ends 0.18 of the height below the apex.
                if (H3(seed, 5, 10) < 0.4f)
                {
                    Vector3 twig = apex + new Vector3((H3(seed, 6, 10) - 0.5f) * mass * 2f, -height * 0.18f,
                        (H3(seed, 7, 10) - 0.5f) * mass * 2f);
                    Limb(b, dry, Vector3.Lerp(p, apex, 0.6f), twig, 0.07f, 0.05f, 4);
                    Blob(b, crowns[(int)(H3(seed, 8, 10) * 3f) % 3], twig + Vector3.up * mass * 0.4f,
                        new Vector3(mass * 0.7f, mass * 0.72f, mass * 0.7f), seed + 3, dense, 0.06f);
                }
                return;
            }
            if (_look.Flavor == FieldFlavor.Sakura)
            {
                Vector3 crown = Trunk(b, trunk, p, height * 0.6f, 0.26f + height * 0.02f, seed, 0.16f);
                // At detail 0 two flat domes stand in for the branch structure; otherwise three
                // limbs spread about 120° apart, each capped by a wide, low dome, with one more
                // dome on the crown.
                if (detail == 0)
                {
                    Blob(b, crowns[0], crown + Vector3.up * height * 0.1f, new Vector3(height * 0.34f,
                        height * 0.17f, height * 0.32f), seed, false, 0.12f);
                    Blob(b, crowns[2], crown + new Vector3(height * 0.12f, height * 0.2f, -height * 0.06f),
                        new Vector3(height * 0.2f, height * 0.12f, height * 0.2f), seed + 21, false, 0.12f);
                }
                else
                {
                    for (int i = 0; i < 3; i++)
                    {
                        float a = (i + H3(seed, i, 11)) * Mathf.PI * 2 / 3;
                        Vector3 branch = crown + new Vector3(Mathf.Cos(a) * height * 0.28f,
                            height * (0.05f + 0.1f * H3(seed, i, 12)), Mathf.Sin(a) * height * 0.28f);
                        Limb(b, trunk, TrunkAt(0.8f), branch, 0.14f, 0.07f, 5);
                        float domeHeight = height * (0.15f + 0.05f * H3(seed, i, 13));
                        Blob(b, crowns[i % 3], branch + Vector3.up * domeHeight * 0.3f, new Vector3(domeHeight * 1.3f,
                            domeHeight * 0.75f, domeHeight * 1.2f), seed + i * 5, dense, 0.12f);
                    }
                    Blob(b, crowns[1], crown + Vector3.up * height * 0.14f, new Vector3(height * 0.2f,
                        height * 0.13f, height * 0.2f), seed + 21, dense, 0.12f);
                }
                return;
            }
            // The threshold is lower on snow (0.2 against 0.25), since most snowy seeds already
            // took the tier branch above.
            if (H3(seed, 0, 14) < (snow ? 0.2f : 0.25f))
            {
                Vector3 apex = p + Vector3.up * height * 1.1f;
                Limb(b, trunk, p + Vector3.down * 0.3f, apex, 0.16f, 0.08f, 5);
                Vector2 lets = Pal(c.Conifer);
                // The step is 2 at detail 0, so only tiers 0 and 2 are built. Tier bases sit at
                // 0.42, 0.62, 0.82 and 1.02 of the height, and the spans shrink by 0.025 of the
                // height per tier.
                for (int i = 0; i < 4; i += detail == 0 ? 2 : 1)
                {
                    float baseY = height * (0.42f + i * 0.2f);
                    float span = height * (0.17f - i * 0.025f);
                    Vector3 center = p + Vector3.up * baseY + new Vector3((H3(seed, i, 15) - 0.5f) * span * 0.6f,
                        0, (H3(seed, i, 16) - 0.5f) * span * 0.6f);
                    Blob(b, lets, center, new Vector3(span, span * 1.15f, span), seed + i * 7,
                        dense, 0.12f);
                }
                return;
            }
            Vector3 stem = Trunk(b, trunk, p, height * 0.62f, 0.24f + height * 0.02f, seed, 0.07f);
            float clus = height * 0.27f;
            // Detail 0 gives a fixed 2 blobs. Otherwise a factor of 0 gives 3 and a factor just
            // under 1 gives 5, since 2.99 keeps the product below 3.
            int blobCount = detail == 0 ? 2 : (int)(3 + H3(seed, 1, 17) * 2.99f);
            Blob(b, crowns[0], stem + Vector3.up * clus * 0.55f, new Vector3(clus, clus * 0.85f, clus),
                seed, dense, 0.12f);
            // Blob 0 is the central crown. The others sit on a ring of 0.75 crown radius, spread
            // over blobCount − 1 slots: with 2 blobs the single side blob gets a full 2π step.
            for (int i = 1; i < blobCount; i++)
            {
                float a = (i + H3(seed, i, 18)) * Mathf.PI * 2 / (blobCount - 1);
                float ell = clus * (0.62f + 0.25f * H3(seed, i, 19));
                Vector3 center = stem + new Vector3(Mathf.Cos(a) * clus * 0.75f,
                    clus * (0.1f + 0.7f * H3(seed, i, 20)), Mathf.Sin(a) * clus * 0.75f);
                Blob(b, crowns[i % 3], center, new Vector3(ell, ell * 0.85f, ell),
                    seed + i * 11, dense, 0.12f);
            }
        }

        /// <summary>
        /// Builds an open-sided cone as a fan of sides. Each slice adds one side triangle to the
        /// apex and one base triangle to the bottom centre with reversed winding, so the base faces
        /// the other way. phase turns the whole ring; with 7 sides each slice spans about 0.898
        /// rad.
        /// </summary>
        private static void Cone(Batch b, Vector2 uv, Vector3 bottom, float r, float h, int sides, float phase)
        {
            Vector3 apex = bottom + Vector3.up * h;
            for (int s = 0; s < sides; s++)
            {
                float a0 = phase + s * Mathf.PI * 2 / sides;
                float a1 = phase + (s + 1) * Mathf.PI * 2 / sides;
                Vector3 p0 = bottom + new Vector3(Mathf.Sin(a0), 0, Mathf.Cos(a0)) * r;
                Vector3 p1 = bottom + new Vector3(Mathf.Sin(a1), 0, Mathf.Cos(a1)) * r;
                PTri(b, uv, p0, p1, apex);
                PTri(b, uv, p1, p0, bottom);
            }
        }

        /// <summary>
        /// A boulder is a blob that is never dense, with a fixed roughness argument of 0.22.
        /// </summary>
        private static void Boulder(Batch b, Vector2 uv, Vector3 center, Vector3 size, int seed)
        {
            Blob(b, uv, center, size, seed, false, 0.22f);
        }

        /// <summary>
        /// Each blade is a thin triangle leaning outward from a slightly offset root, with a random
        /// width, lean and height between 0.75 and 1.05 of height. It is emitted with both windings
        /// so it shows from either side. Blade angles are jittered by up to 0.8 of a slot.
        /// </summary>
        private static void GrassClump(Batch b, Vector2 uv, Vector3 p, float height,
            int seed, int blades = 5)
        {
            for (int i = 0; i < blades; i++)
            {
                float a = (i + H3(seed, i, 21) * 0.8f) * Mathf.PI * 2 / blades;
                Vector3 radial = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                Vector3 flat = Vector3.Cross(Vector3.up, radial) * (0.1f + 0.06f * H3(seed, i, 22));
                Vector3 start = p + radial * (0.04f + 0.1f * H3(seed, i, 23));
                Vector3 end = start + radial * height * (0.25f + 0.25f * H3(seed, i, 24)) +
                              Vector3.up * height * (0.75f + 0.3f * H3(seed, i, 25));
                PTri(b, uv, start - flat, end, start + flat);
                PTri(b, uv, start + flat, end, start - flat);
            }
        }

        /// <summary>
        /// Textures are destroyed before the list is cleared, since clearing first would drop the
        /// only references. The palette texture and material are only dereferenced here, not passed
        /// to DestroyOwned.
        /// </summary>
        private void DisposeFieldStyle()
        {
            foreach (Texture2D t in _fieldTextures)
            {
                DestroyOwned(t);
            }
            _fieldTextures.Clear();
            _paints.Clear();
            _paletteColors.Clear();
            _paletteIndex.Clear();
            _paletteTexture = null;
            _paletteMaterial = null;
            _colors = null;
            _look = null;
        }

        // ----- shared building blocks -------------------------------------

        private bool Stone => _options.Style == SiegeStyle.StoneCastle;
        /// <summary>
        /// Null when the snow option is off, so callers get no roof-snow material.
        /// </summary>
        private SiegeMat? RoofSnow => _options.Snow ? SiegeMat.Snow : default(SiegeMat?);

        /// <summary>
        /// Every structure adds into the same two batches, and both Emit calls come after all
        /// geometry is added. WalkGuards, stairs and breaches must therefore run before them or
        /// their details would be left out. The two Emit calls differ only in name, content and
        /// last flag. BuildGate runs last, after the wall meshes exist.
        /// </summary>
        private void BuildFortification()
        {
            var walls = new Batch();
            var details = new Batch();
            foreach (Vector2 span in SiegeLayout.CurtainSpans(_options.LeftBreach, _options.RightBreach))
                Curtain(walls, details, span.x, span.y);
            foreach (Vector3 tower in SiegeLayout.FlankTowers())
                FlankTower(walls, details, tower);
            Gatehouse(walls, details);
            SideAndRearWalls(walls, details);
            foreach (float x in SiegeLayout.StairXs)
                Stairs(details, x);
            WalkGuards();
            if (_options.LeftBreach) Breach(details, -1);
            if (_options.RightBreach) Breach(details, 1);
            Emit("Curtain walls and towers", walls, Root.transform, true, false);
            Emit("Battlements, stairs and heraldry", details, Root.transform, true, true);
            BuildGate();
        }

        // ----- curtain walls, flank towers, ramparts and walk --------------

        private bool InBridgeGap(float x) =>
            _leftTower && Mathf.Abs(x + 42f) < BridgeGapHalf ||
            _rightTower && Mathf.Abs(x - 42f) < BridgeGapHalf;

        private List<Vector2> ParapetPieces(float x0, float x1) =>
            SiegeLayout.ParapetPieces(x0, x1, HasTower(-1), HasTower(1));

        /// <summary>
        /// Tracks the signed offset to the closest ladder and returns its size. With no ladders it
        /// returns float.MaxValue.
        /// </summary>
        private static float NearestLadder(float x)
        {
            float best = float.MaxValue;
            foreach (var s in SiegeLayout.LadderXs)
            {
                if (Mathf.Abs(x - s) < Mathf.Abs(best)) best = x - s;
            }
            return Mathf.Abs(best);
        }

        /// <summary>
        /// Builds one front curtain span from x0 to x1, about 8 m high between z −2.5 and 2.5, with
        /// one collider for the whole span. The stone style returns after its parapets; the rest of
        /// the method is the timber and palisade style.
        /// </summary>
        private void Curtain(Batch walls, Batch details, float x0, float x1)
        {
            float width = x1 - x0;
            float centre = (x0 + x1) * 0.5f;

            BoxCollider($"Front curtain {x0}", V(centre, 4f, 0f),
                V(width, 8f, 5f));

            if (Stone)
            {
                Block(walls, SiegeMat.Stone, V(x0, 0, -2.5f), V(x1, 8f, 2.5f));
                // External talus scarp rising from a plinth.
                Vector3 base0 = V(x0, 1.9f, -2.5f), base1 = V(x1, 1.9f, -2.5f);
                // The scarp runs from z −3.5 at the ground up to the wall face at 1.9 m, and the
                // two triangles close its ends.
                Vector3 out0 = V(x0, 0f, -3.5f), out1 = V(x1, 0f, -3.5f);
                walls.Quad(SiegeMat.StoneDark, out0, base0, base1, out1);
                walls.Tri(SiegeMat.StoneDark, out0, V(x0, 0f, -2.5f), base0);
                walls.Tri(SiegeMat.StoneDark, out1, base1, V(x1, 0f, -2.5f));
                // Mortised string course at the wall-walk front edge.
                Box(details, SiegeMat.StoneLight, V(centre, 7.35f, -2.64f), V(width, 0.34f, 0.32f));

                Box(details, SiegeMat.Paving, V(centre, 8.02f, 0.35f), V(width - 0.02f, 0.05f, 4.28f));
                // Shadow slits every 9.5 m from x0 + 4, stopping 3 m before x1.
                for (float x = x0 + 4f; x < x1 - 3f; x += 9.5f)
                {
                    Box(details, SiegeMat.Shadow, V(x, 4.6f, -2.52f), V(0.22f, StoneDoorHalf, 0.06f));
                }
                float phase = x0 + 4f;
                // The predicate is true at the same slots as the shadow loop above. For x0 = −40,
                // phase = −36 and p.x = −36, Repeat(4.75, 9.5) − 4.75 = 0 < 0.75. The x1 − 3 +
                // 0.75 bound matches the loop limit. && binds first, so tower drums count along
                // every span. The seed offsets keep the front, inner, scarp and parapet stones
                // from repeating one another.
                WallStones(walls, V(x0, 2.1f, -2.5f), Vector3.right, Vector3.up,
                    Vector3.back, width, 5f, 7100 + (int)x0, 0.42f,
                    p => Mathf.Abs(Mathf.Repeat(p.x - phase + 4.75f, 9.5f) - 4.75f) < 0.75f &&
                         p.x < x1 - 3f + 0.75f || InTowerDrum(p),
                    0.3f, 1.3f, SiegeMat.WallStone);
                // On the inner face the predicate covers the stair heads, the tower drums and the
                // band |x| < 14.5.
                WallStones(walls, V(x0, 0.3f, 2.5f), Vector3.right, Vector3.up, Vector3.forward, width,
                    InnerRingDepth, 7300 + (int)x0, 0.42f,
                    p => InStairHead(p.x, 0.9f) || InTowerDrum(p) || Mathf.Abs(p.x) < 14.5f,
                    0.3f, 1.3f, SiegeMat.WallStone);
                // The scarp stones are laid in the sloped plane: the slope direction is the second
                // axis and its cross with right is the outward third axis.
                Vector3 slope = base0 - out0;
                Vector3 normal = slope.normalized;
                WallStones(walls, out0, Vector3.right, normal, Vector3.Cross(normal, Vector3.right), width,
                    (base0 - out0).magnitude, 7200 + (int)x0, 0.3f,
                    p => InTowerDrum(p), 0.25f, 1.3f, SiegeMat.WallStone);

                foreach (Vector2 span in ParapetPieces(x0, x1))
                {
                    float w = span.y - span.x;
                    float mid = (span.x + span.y) * 0.5f;
                    // Pieces narrower than 5 cm are skipped, so no zero-width blocks or colliders
                    // are made.
                    if (w < 0.05f) continue;
                    Block(details, SiegeMat.Stone, V(span.x, 8f, -2.5f), V(span.y, 8.88f, -1.8f));
                    Block(details, SiegeMat.StoneLight, V(span.x, 8.88f, -2.56f), V(span.y, 9f, -1.74f));
                    WallStones(details, V(span.x, 7.52f, -2.5f), Vector3.right, Vector3.up,
                        Vector3.back, w, 1.36f, 7400 + (int)(span.x * 3f), 0.55f,
                        p => InTowerDrum(p) || NearestLadder(p.x) < 1f, 0.2f, 1.3f, SiegeMat.WallStone);
                    // The collider covers 8.0–8.55 m, the same box PalisadeCollider(…, 8.55f)
                    // would give: centre 8.275, height 0.55.
                    BoxCollider($"Parapet {span.x}", V(mid, 8.275f, -2.15f),
                        V(w, 0.55f, 0.7f));
                    ArrowSill(span.x, span.y, 9f);

                    foreach (float m in SiegeLayout.MerlonCentres(span.x, span.y))
                    {
                        Vector3 mc = V(m, 9.65f, -2.15f);
                        Vector3 ms = V(1f, 1.3f, 0.7f);
                        Box(details, SiegeMat.StoneLight, mc, ms);
                        BoxCollider("Merlon", mc, ms);
                        WallStones(details, V(m - 0.5f, 9f, -2.5f), Vector3.right, Vector3.up,
                            Vector3.back, 1f, 1.3f,
                            7600 + (int)(m * 7f), 0.45f, null, 0.1f, 0.8f, SiegeMat.WallStone);
                    }
                }
                return;
            }

            // The timber style has no outer face quad. The outer side is the palisade of logs at z
            // −2.17.
            walls.Quad(SiegeMat.Planks, V(x1, 0, 2.5f), V(x1, 8f, 2.5f), V(x0, 8f, 2.5f),
                V(x0, 0, 2.5f));                                       // inner face
            walls.Quad(SiegeMat.Planks, V(x0, 8f, -1.8f), V(x0, 8f, 2.5f),
                V(x1, 8f, 2.5f), V(x1, 8f, -1.8f));                    // wall-walk deck
            Face(walls, SiegeMat.Mud, Vector3.left, V(x0, 0, -2.5f), V(x0, 8f, -2.5f),
                V(x0, 8f, 2.5f), V(x0, 0, 2.5f));
            Face(walls, SiegeMat.Mud, Vector3.right, V(x1, 0, 2.5f), V(x1, 8f, 2.5f),
                V(x1, 8f, -2.5f), V(x1, 0, -2.5f));

            // Uprights go every 3.1 m, skipping stair heads with a 0.3 margin. A diagonal brace to
            // the next upright is added only if that upright is still before x1 and neither end
            // nor the midpoint touches a stair head.
            for (float x = x0 + 0.4f; x < x1; x += 3.1f)
            {
                if (!InStairHead(x, 0.3f))
                    Beam(details, SiegeMat.Timber, V(x, 0, 2.68f), V(x, 9.1f, 2.68f), 0.32f, 0.32f);
                if (x + 3.1f >= x1) continue;
                if (InStairHead(x, 0.3f) || InStairHead(x + 3.1f, 0.3f) || InStairHead(x + 1.55f, 0.3f)) continue;
                Beam(details, SiegeMat.Timber, V(x, 0.4f, 2.7f), V(x + 3.1f, 7.6f, 2.7f),
                    0.18f, 0.18f);
            }
            // The top rail spans only the gaps between stair heads, so stair openings stay clear.
            foreach (Vector2 span in OutsideStairHeads(x0, x1))
                Beam(details, SiegeMat.Timber, V(span.x, 9.05f, 2.68f), V(span.y, 9.05f, 2.68f),
                    0.14f, 0.14f);
            Beam(details, SiegeMat.Timber, V(x0, 7.8f, 2.7f), V(x1, 7.8f, 2.7f), 0.3f, 0.3f);

            foreach (Vector2 span in ParapetPieces(x0, x1))
            {
                List<float> merlons = SiegeLayout.MerlonCentres(span.x, span.y);
                // Logs are 0.66 apart, starting half a spacing in. The +0.01 lets the last log fit
                // despite float drift in the running sum.
                for (float x = span.x + 0.33f; x <= span.y - 0.33f + 0.01f; x += 0.66f)
                {
                    // Near a ladder the log is cut flat at 9 m. Beside a merlon centre it reaches
                    // PalisadeTop less a small jitter, with a 0.75 point. Elsewhere it stands at 9
                    // m plus up to a small jitter, with a 0.25 point.
                    bool step = NearestLadder(x) < 0.75f;
                    bool cut = !step &&
                               merlons.Exists(m => Mathf.Abs(x - m) < 0.5f);
                    float top = step ? 9f : cut ? PalisadeTop - 0.2f *
                        Hash((int)(x * 10f), 4) : 9f + 0.1f *
                        Hash((int)(x * 10f), 7);
                    const float face = -2.17f;
                    Log(walls, SiegeMat.Logs, V(x, -0.2f, face), V(x, top, face),
                        0.33f, 6, false);
                    Frustum(walls, SiegeMat.Logs, V(x, top, face), 0.33f, 0f,
                        cut ? 0.75f : 0.25f, 6, false, false);
                }
                PalisadeCollider(span.x, span.y, 8.55f);
                ArrowSill(span.x, span.y, 9f);
                foreach (float m in merlons)
                {
                    BoxCollider("Palisade group", V(m, 9.8f, -2.15f), V(1f, 1.6f, 0.7f));
                }
            }

            // Fills each tower's bridge gap with flat-topped logs up to 8.05 m. This runs only
            // when that tower exists and its x (±42) lies strictly inside this span.
            foreach (int side in new[] { -1, 1 })
            {
                if (!HasTower(side)) continue;
                float tx = side * 42f;
                if (tx <= x0 || tx >= x1) continue;
                for (float x = tx - BridgeGapHalf + 0.33f;
                     x < tx + BridgeGapHalf; x += 0.66f)
                    Log(walls, SiegeMat.Logs, V(x, -0.2f, -2.17f), V(x, 8.05f, -2.17f),
                        0.33f, 6, true);
            }
        }

        /// <summary>
        /// True inside any of three boxes, mirrored on x by Abs: the curtain band, the flank around
        /// |x| = 76, and the gate block. For example, p = (76, 5, 0) passes the flank test, since
        /// |76 − 76| &lt; 2.4, z &gt; −0.4 and y &lt; 9.8.
        /// </summary>
        private static bool InCurtainJoinOutside(Vector3 p)
        {
            bool curtain = p.z > -2.9f && p.z < 2.9f &&
                           p.y < InnerMargin && Mathf.Abs(p.x) < 76.5f;
            bool flank = Mathf.Abs(Mathf.Abs(p.x) - 76f) <
                         2.4f && p.z > -0.4f && p.y < 9.8f;
            bool gate = Mathf.Abs(p.x) < 14.4f && p.z > -2.9f &&
                        p.z < 3.4f && p.y < 15.1f;
            return curtain || flank || gate;
        }

        /// <summary>
        /// The tower's y holds its radius here: a point within radius + 0.6 m on the ground plane
        /// counts as inside, whatever its height.
        /// </summary>
        private static bool InTowerDrum(Vector3 p)
        {
            foreach (Vector3 t in SiegeLayout.FlankTowers())
            {
                float d = new Vector2(p.x - t.x, p.z - t.z).magnitude;
                if (d < t.y + 0.6f) return true;
            }
            return false;
        }

        /// <summary>
        /// A stair head is 1.9 m either side of each stair x, widened by margin.
        /// </summary>
        private static bool InStairHead(float x, float margin)
        {
            foreach (float s in SiegeLayout.StairXs)
                if (Mathf.Abs(x - s) < 1.9f + margin) return true;
            return false;
        }

        /// <summary>
        /// Returns the parts of [x0, x1] not covered by stair heads (1.9 m plus 0.05 clearance each
        /// side). Sorting a copy allows a single left-to-right sweep, and Max merges overlapping
        /// heads. Example: x0 = 0, x1 = 20 and a stair at 10 give [0, 8.05] and [11.95, 20].
        /// </summary>
        private static List<Vector2> OutsideStairHeads(float x0, float x1)
        {
            const float clearance = 0.05f;
            var result = new List<Vector2>();
            float left = x0;
            var starts = new List<float>(SiegeLayout.StairXs);
            starts.Sort();
            foreach (float s in starts)
            {
                float a = s - 1.9f - clearance, b = s + 1.9f + clearance;
                if (b <= left || a >= x1) continue;
                if (a > left) result.Add(new Vector2(left, a));
                left = Mathf.Max(left, b);
            }
            if (x1 > left) result.Add(new Vector2(left, x1));
            return result;
        }

        // ----- wall-walk guard rails and stair guards ---------------------

        private void WalkGuards()
        {
            foreach (Vector2 span in SiegeLayout.CurtainSpans(_options.LeftBreach, _options.RightBreach))
            {
                foreach (Vector2 head in OutsideStairHeads(span.x, span.y))
                {
                    // Gaps of 0.1 m or less get no guard.
                    if (head.y - head.x <= 0.1f) continue;
                    BoxCollider("Wall-walk guard", V((head.x + head.y) * 0.5f, 8.625f, 2.4f),
                        V(head.y - head.x, HallDado, 0.2f));
                }
                // Each edge of a breach gets a short end guard.
                foreach (int side in new[] { -1, 1 })
                {
                    if (!(side < 0 ? _options.LeftBreach : _options.RightBreach)) continue;
                    // The breach edges are at side·42 ± 8. Only a span end that matches one within
                    // 0.01 gets a guard. The inset moves it 0.1 m back onto the wall: a span
                    // ending at a shifts down and a span starting at b shifts up.
                    float a = side * 42f - 8f;
                    float b = side * 42f + 8f;
                    foreach (float edge in new[] { span.x, span.y })
                    {
                        if (Mathf.Abs(edge - a) > 0.01f && Mathf.Abs(edge - b) > 0.01f) continue;
                        float inset = edge + (Mathf.Abs(edge - a) < 0.01f ? -0.1f : 0.1f);
                        BoxCollider("Breach-end guard", V(inset, 8.625f, 0.35f),
                            V(0.2f, HallDado, 4.3f));
                    }
                }
            }
            // Two slanted guard rails per flight, matching the stair pitch
            // (8 m rise over a horizontal run of 18 m).
            const float run = 18f;
            // slope = √(18² + 8²) ≈ 19.70 and the tilt is atan2(8, 18) ≈ 23.96° about x. The rail
            // covers z from 18.3 to 2.5, so guardLength ≈ 19.70 × 15.8 / 18 ≈ 17.29 m.
            float slope = Mathf.Sqrt(run * run + 8f * 8f);
            Quaternion tilt = Quaternion.Euler(Mathf.Atan2(8f, run) * Mathf.Rad2Deg, 0f, 0f);
            Vector3 normal = tilt * Vector3.up;
            float z0 = 18.3f, z1 = 2.5f;
            float guardLength = slope * (z0 - z1) / run;
            foreach (float x in SiegeLayout.StairXs)
            {
                foreach (float sign in new[] { -1f, 1f })
                {
                    // Each rail is centred at the middle of the run, 2 m to either side of the
                    // stair x, at the stair height there. It is raised 0.625 m along the tilted
                    // up-axis so it sits above the treads.
                    float z = (z0 + z1) * 0.5f;
                    Vector3 centre = V(x + sign * 2f,
                        SiegeLayout.StairHeight(z), z) + normal * 0.625f;
                    RotatedBoxCollider("Stair guard", centre,
                        new Vector3(0.2f, HallDado, guardLength), tilt);
                }
            }
        }

        /// <summary>
        /// Fills the gap from 8.55 m up to top over the parapet and records the collider in
        /// ArrowSills. It is skipped when the piece is under 5 cm or top is at or below 8.55 m.
        /// With top = 9 the box is 0.45 m high, centred at 8.775.
        /// </summary>
        private void ArrowSill(float x0, float x1, float top)
        {
            if (x1 - x0 < 0.05f || top <= 8.55f) return;
            ArrowSills.Add(BoxCollider($"Arrow sill {x0}", V((x0 + x1) * 0.5f, (8.55f + top) * 0.5f, -2.15f),
                V(x1 - x0, top - 8.55f, 0.7f)));
        }

        /// <summary>
        /// Fills from the deck at 8 m up to top. With 8.55 the box is 0.55 m high, centred at
        /// 8.275, the same as the stone parapet collider.
        /// </summary>
        private void PalisadeCollider(float x0, float x1, float top)
        {
            if (x1 - x0 < 0.05f) return;
            BoxCollider($"Palisade {x0}", V((x0 + x1) * 0.5f, (8f + top) * 0.5f, -2.15f),
                V(x1 - x0, top - 8f, 0.7f));
        }
    }
}
