/*
 * Builds the siege map's scenery as batched meshes under Root: a terrain grid and scattered
 * woodland and undergrowth around the yard, the buildings inside the walls, and the besiegers'
 * camp outside them. BuildBackdrop samples heights into a grid, drops cells whose centre lies in
 * the yard rectangle, and splits the rest into near hills (which also get a collider) and distant
 * hills. BuildCourtyard and BuildCamp read the same SiegeLayout list and split it on footprint
 * MinZ, so each building lands in exactly one of them. All variation comes from Hash on integer
 * seeds, so a given layout rebuilds identically.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    /// <summary>
    /// The siege map's scenery: the hills around the yard with their woodland and undergrowth, the keep,
    /// houses, well and stores inside the walls, and the besiegers' camp outside them.
    /// </summary>
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        /// <summary>
        /// Cells go to one of two batches by OutsideDistance, so only the nearer ring carries
        /// collision; trees, scrub and the flank trees are then collected into three more batches
        /// and emitted by palette.
        /// </summary>
        private void BuildBackdrop()
        {
            // The ground beyond the yard is one grid, its lines densest beside the walls and coarser
            // towards the horizon.
            var xs = GridLines(-82f, 82f);
            var zs = GridLines(-96f, 88f);
            // Filled in full before any triangle is made, because Point reads heights for every
            // corner.
            var heights = new float[xs.Length, zs.Length];
            Vector3 Point(int i, int j) { return V(xs[i], heights[i, j], zs[j]); }
            Vector3 Norm(int i, int j) { return TerrainNormal(xs[i], zs[j]); }
            // UVs come from world position over PaintMetres, so the ground texture keeps one scale
            // whether a cell is 8 m or 30 m wide.
            Vector2 Uv(int i, int j) { return new Vector2(xs[i] / PaintMetres, zs[j] / PaintMetres); }
            for (var i = 0; i < xs.Length; i++)
            for (var j = 0; j < zs.Length; j++)
                heights[i, j] = BackdropHeight(xs[i], zs[j]);

            var lows = new Batch();
            var highs = new Batch();
            for (var i = 0; i + 1 < xs.Length; i++)
            for (var j = 0; j + 1 < zs.Length; j++)
            {
                // The cell's centre decides whether it is drawn. With x lines -85 and -82 the
                // centre is -83.5, outside the yard, so that cell is kept; the next cell, -82 to
                // -74, centres on -78 and is skipped.
                var mx = (xs[i] + xs[i + 1]) * 0.5f;
                var mz = (zs[j] + zs[j + 1]) * 0.5f;
                if (mx > -82f && mx < 82f && mz > -96f && mz < 88f) continue;
                var batch = OutsideDistance(mx, mz) < 70f ? lows : highs;
                // Each cell is split along its diagonal into two triangles, both listing corners
                // in the same turning order so they face the same way.
                foreach (var c in new[]
                    {
                        new[] {i, j, i, j + 1, i + 1, j + 1},
                        new[] {i, j, i + 1, j + 1, i + 1, j},
                    })
                {
                    // Snow and rock take the high ground, their lines jittered per triangle.
                    var cy = (heights[c[0], c[1]] + heights[c[2], c[3]] + heights[c[4], c[5]]) / 3f;
                    // The jitter is hashed from corner indices that differ between the two
                    // triangles, so each one gets its own offset, up to 25 either way if Hash
                    // gives a 0 to 1 fraction; the snow and rock edges come out ragged instead of
                    // following a contour.
                    var z = (Hash(c[0] * 131 + c[1], c[2] * 17 + c[5]) - 0.5f) * 50f;
                    // Snow is tested before rock, so a triangle above both lines is snow; anything
                    // below RockLine keeps the ground material.
                    batch.Tri(cy + z > SnowLine ? SiegeMat.Snow : cy + z > RockLine ? SiegeMat.Rock : _ground, Point(c[0], c[1]), Point(c[2], c[3]), Point(c[4], c[5]),
                        Norm(c[0], c[1]), Norm(c[2], c[3]), Norm(c[4], c[5]), Uv(c[0], c[1]), Uv(c[2], c[3]), Uv(c[4], c[5]));
                }
            }
            Retint(Emit("Surrounding hills", lows, Root.transform, false, false), lows, GroundPaint);
            // Only the near batch gets a mesh collider; the distant hills are visual only.
            GroundColliders.Add(MeshColliderFrom("Surrounding hills collision", lows));
            Retint(Emit("Distant hills", highs, Root.transform, false, false), highs, GroundPaint);

            var woods = new Batch();
            var thick = new Batch();
            var scrub = new Batch();
            // Counted before each planting and tested against the cap, so dense noise cannot grow
            // the forest without bound.
            var trees = 0;
            for (float x = -424f; x < BackdropExtent; x += 11f)
            for (float z = -424f; z < BackdropExtent; z += 11f)
            {
                // One jittered candidate per 11 m cell, planted where the noise vein allows it, up to a cap.
                var cx = Mathf.RoundToInt(x);
                var cz = Mathf.RoundToInt(z);
                // Each candidate moves up to 4.5 m off its cell corner, using the hash with its
                // arguments swapped for the second axis so x and z jitter differ.
                var px = x + (Hash(cx, cz) - 0.5f) * 9f;
                var pz = z + (Hash(cz, cx) - 0.5f) * 9f;
                var range = OutsideDistance(px, pz);
                // Trees stand only between 9 m and 300 m by OutsideDistance.
                if (range < 9f || range > 300f) continue;
                // Keep the approaches in line with the gates clear.
                if (Mathf.Abs(px) < 9f && (pz < -96f || pz > 88f)) continue;
                // Offsetting by 600 and dividing by 1200 maps world coordinates from -600 to 600
                // into the 0 to 1 noise range.
                var vein = SiegeTextures.Fbm((px + 600f) / 1200f, (pz + 600f) / 1200f, 6, 3, 911);
                // Two ramps multiplied: distance fades in from 0 at 9 m to 1 at 49 m, and the vein
                // from 0 at 0.38 to 1 near 0.69. At range 29 and vein 0.5 the mask is 0.5 × 0.384
                // ≈ 0.19, so roughly one cell in five there plants a tree.
                var mask = Mathf.Clamp01((range - 9f) / 40f) * Mathf.Clamp01((vein - 0.38f) * 3.2f);

                // A separate hash from the jitter ones is compared to the mask, so placement and
                // offset do not correlate.
                if (Hash(cx + 7, cz - 3) <= mask && trees <= 1500)
                {
                    trees++;
                    var q = V(px, BackdropHeight(px, pz), pz);
                    // Trees within 90 m go to the woodland batch, farther ones to the distant
                    // batch; height runs 7 to 14, and the last argument steps 2, 1, 0 across the
                    // 35 m and 90 m bands.
                    TabsTree(range < 90f ? woods : thick, q,
                        7f + Hash(cx, cz + 9) * 7f, cx * 31 + cz, range < 35f ? 2 : range < 90f ? 1 : 0);
                }
            }
            var tuft = Pal(_colors.Tuft);
            var tuftAlt = Pal(_colors.TuftAlt);
            var stone = Pal(_colors.Rock);
            // A fixed 1500 candidates scattered over the yard rectangle's margins; the tests below
            // discard most of them, so the count placed is smaller.
            for (var n = 0; n < 1500; n++)
            {
                var x = Mathf.Lerp(-80f, 80f, Hash(n, 971));
                var z = Mathf.Lerp(-94f, 86f, Hash(n, 972));
                // Tufts and boulders along the wall margins, clear of the inner yard, the middle axis
                // and the band across the field.
                if (x > -76f && x < 76f && z > -11.5f && z < 83f) continue;
                // Also rejects a 14 m wide lane down the middle and the band from z -14.5 to 9.5.
                if (Mathf.Abs(x) < 7f || Mathf.Abs(z + 2.5f) < 12f) continue;
                var at = V(x, 0f, z);
                // About nine in ten survivors become grass clumps, the rest boulders.
                if (Hash(n, 973) < 0.9f)
                {
                    // Sunk 5 cm so the clump's base does not float over the ground.
                    GrassClump(scrub, Hash(n, 975) < 0.5f ? tuft : tuftAlt, at + V(0f, -0.05f, 0f), 0.75f + Hash(n, 974) * 0.5f, n, 5);
                }
                else
                {
                    Boulder(scrub, stone, at + V(0f, 0.08f, 0f),
                        V(0.35f + Hash(n, 977) * 0.5f, 0.22f + Hash(n, 978) * 0.25f, 0.35f + Hash(n, 979) * 0.4f), n);
                }
            }

            // Four trees on each flank just outside the walls.
            foreach (var side in new[] {-1f, 1f})
            for (var k = 0; k < 4; k++) TabsTree(woods, V(side * (79.5f + (k % 2)), 0f, 10 + k * 19), 7 + (k % 3), (k * 13) + (int)side, 2);

            EmitPalette("Woodland", woods, true, 120f);
            EmitPalette("Distant woodland", thick, false, 180f);
            EmitPalette("Undergrowth", scrub, false, 80f);
        }

        /// <summary>
        /// Returns axis lines that tighten toward the yard: 30 m from -900 to -450, 15 m from -430
        /// up to min, 8 m across min to max, 15 m out to BackdropExtent, then 30 m from 460 to 900.
        /// The 8 m run ends on max only when the span is a multiple of 8: -96 to 88 ends at 88,
        /// while -82 to 82 ends at 78 and the next line is 97.
        /// </summary>
        private static float[] GridLines(float min, float max)
        {
            var lines = new List<float>();
            for (var v = -900f; v < -431f; v += 30f) lines.Add(v);
            for (var v = -430f; v < min - 1f; v += 15f) lines.Add(v);
            for (var v = min; v <= max + 0.01f; v += 8f) lines.Add(v);
            for (var v = max + 15f; v <= BackdropExtent; v += 15f) lines.Add(v);
            for (var v = 460f; v <= 900.01f; v += 30f) lines.Add(v);
            return lines.ToArray();
        }

        /// <summary>
        /// Each of the seven blades sits in its own seventh of the circle with a hashed twist
        /// inside it; two triangles with opposite winding make it visible from both sides, and it
        /// is 0.09 wide at the foot.
        /// </summary>
        private static void GrassTuft(Batch b, Vector3 p, float height, int seed, SiegeMat m)
        {
            // Seven two-sided blades fanned around the foot.
            for (var blade = 0; blade < 7; blade++)
            {
                var angle = (blade + Hash(blade, seed)) * Mathf.PI * 2f / 7f;
                var dir = V(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var side = Vector3.Cross(Vector3.up, dir) * 0.045f;
                var foot = p + dir * (0.05f + Hash(blade, seed + 1) * 0.12f);
                var tip = foot + dir * height * (0.25f + 0.3f * Hash(blade, seed + 2)) + Vector3.up * height * (0.7f + 0.3f * Hash(blade, seed + 3));
                b.Tri(m, foot - side, tip, foot + side);
                b.Tri(m, foot + side, tip, foot - side);
            }
        }

        /// <summary>
        /// Central differences of BackdropHeight, with the step widening with distance: at least 2
        /// m, or 4% of OutsideDistance, so 4 m at 100 m out. The vector (-dx, 2·step, -dz) is the
        /// surface normal for slopes dx/(2·step) and dz/(2·step).
        /// </summary>
        private static Vector3 TerrainNormal(float x, float z)
        {
            var step = Mathf.Max(2f, OutsideDistance(x, z) * 0.04f);
            var dx = BackdropHeight(x + step, z) - BackdropHeight(x - step, z);
            var dz = BackdropHeight(x, z + step) - BackdropHeight(x, z - step);
            return V(-dx, 2f * step, -dz).normalized;
        }

        private void PlantTree(Batch b, Vector3 p, float height, int seed)
        {
            // Snowy maps make about 85% of trees conifers, others about 45%; conifers are drawn
            // 25% taller.
            if (_options.Snow ? Hash(seed, 931) < 0.85f : Hash(seed, 931) < 0.45f)
            {
                ConiferTree(b, p, height * 1.25f, seed, SiegeMat.Conifer, _options.Snow);
                return;
            }
            DeciduousTree(b, p, height, seed, _options.Snow ? SiegeMat.SnowFoliage : SiegeMat.Foliage);
        }

        // ---- the courtyard ----

        private void BuildCourtyard()
        {
            var houses = new Batch();
            var stores = new Batch();
            foreach (var f in SiegeLayout.Buildings(_options.Style))
            {
                // Footprints starting south of z 0 are left to BuildCamp, which takes exactly
                // those.
                if (f.Rect.MinZ < 0f) continue;
                // The collider is centred at half height so it stands on the ground and spans the
                // full footprint.
                BoxCollider(f.Name, V(f.Rect.CenterX, f.Height * 0.5f, f.Rect.CenterZ),
                    V(f.Rect.MaxX - f.Rect.MinX, f.Height, f.Rect.MaxZ - f.Rect.MinZ));
                // Chosen by name; ordinary houses get a seed from the name's hash masked to 0 to
                // 255.
                if (f.Name == "Keep") Keep(houses, f.Rect, f.Height);
                else if (f.Name == "Well") Well(houses, f.Rect);
                else House(houses, f.Rect, f.Height, f.Name.GetHashCode() & 255);
            }
            CourtyardProps(stores);
            Emit("Keep and town houses", houses, Root.transform, true, true);
            Emit("Courtyard stores", stores, Root.transform, true, false);
        }

        private void Keep(Batch b, SiegeRect r, float height)
        {
            var cx = r.CenterX;
            var cz = r.CenterZ;
            var width = r.MaxX - r.MinX;
            var depth = r.MaxZ - r.MinZ;
            if (Stone)
            {
                // A stone block with steps up to an arched door flanked by lanterns.
                Block(b, SiegeMat.CastleStone, V(r.MinX, 0f, r.MinZ), V(r.MaxX, height, r.MaxZ), false);
                KeepDressing(b, r, height, 1.3f, 501);
                // Four steps, each 0.7 m deep and 0.4 m taller than the last; the top one reaches
                // 1.6 m, the height the arch door starts at.
                for (var step = 0; step < 4; step++)
                    Block(b, SiegeMat.Fieldstone, V(cx - 2f, 0f, r.MinZ - 2.8f + step * 0.7f), V(cx + 2f, 0.4f + step * 0.4f, r.MinZ), false);
                ArchDoor(b, V(cx, 1.6f, r.MinZ), Vector3.right, Vector3.up, Vector3.back, 2.6f, 1.7f, 503);
                foreach (var side in new[] {-1f, 1f})
                    Lantern(b, V(cx + side * 2.55f, 4f, r.MinZ), Vector3.back);
                return;
            }

            // A log hall under a thatched gable roof, braced at both ends, with banners over the door.
            var wallTop = 5.4f;
            // The roof rises from 1.5 m below wallTop to the footprint height, over a half span
            // that includes the log radius; rise/halfSpan is the slope LogWalls uses to trim the
            // gable logs.
            var rise = height - wallTop + 1.5f;
            var halfSpan = depth * 0.5f + 0.32f;
            LogWalls(b, r, wallTop, 0.32f, 0.5f, 0.2f, true, rise / halfSpan, 0f, 0f, true, SiegeMat.Beam, SiegeMat.BeamEnd, SiegeMat.Beam);
            // A solid inset block fills the hall so its interior is not open to view.
            Block(b, SiegeMat.DoorWood, V(r.MinX + 0.3f, 0f, r.MinZ + 0.3f), V(r.MaxX - 0.3f, wallTop, r.MaxZ - 0.3f), false);
            var eaves = 0.88000005f;
            // How far the eaves hang below the wall top at the same slope. For height 10 and depth
            // 12: rise 6.1, halfSpan 6.32, drop ≈ 0.85.
            var drop = eaves * rise / halfSpan;
            RoofOn(b, new RoofSpec
            {
                Cover = RoofCover.Thatch, HalfSpan = halfSpan, Length = width, Rise = rise, Eaves = eaves,
                EndsMin = 1.5f, EndsMax = 1.5f, Gable = SiegeMat.Boards, WindowRing = SiegeMat.Beam,
                GableMin = true, GableMax = true,
            }, V(cx, wallTop, cz), true, 505);
            foreach (var side in new[] {-1f, 1f})
            {
                // One pair of crossed braces at each gable end, 1.5 m out from the walls.
                var q = V(side < 0f ? r.MinX - 1.5f : r.MaxX + 1.5f, height + 1.4f, cz);
                Timber(b, SiegeMat.Beam, q + V(0f, -2.6f, -2.4f), q + V(0f, 1.1f, 1.1f), 0.38f, 0.28f, V(side, 0f, 0f), 2, SiegeMat.BeamEnd);
                Timber(b, SiegeMat.Beam, q + V(0f, -2.6f, 2.4f), q + V(0f, 1.1f, -1.1f), 0.38f, 0.28f, V(side, 0f, 0f), 2, SiegeMat.BeamEnd);
            }
            Door(b, V(cx, 0f, r.MinZ - 0.32f), Vector3.right, Vector3.up, Vector3.back, 2.4f, 3.2f, true);
            foreach (var side in new[] {-1f, 1f})
                Lantern(b, V(cx + side * 2.1f, 2.8f, r.MinZ - 0.32f), Vector3.back);
            // Reduces to wallTop - 0.3 - 0.13·rise/halfSpan, so steeper roofs hang the banners
            // lower; in the example above, about 4.97.
            var bannerTop = wallTop - 0.3f - drop * 0.13f / eaves;
            Banner(b, V(cx + 4f, bannerTop, r.MinZ - 0.45f), 2.2f, 3.6f, Vector3.back);
            Banner(b, V(cx - 4f, bannerTop, r.MinZ - 0.45f), 2.2f, 3.6f, Vector3.back);
        }

        /// <summary>
        /// A roof with its ridge along X is built along Z in a scratch batch and turned 90 degrees,
        /// so GableRoof only has to handle one orientation.
        /// </summary>
        private static void Roof(Batch b, SiegeMat m, Vector3 bottom, float sizeX, float sizeZ, float height, bool ridgeAlongX, SiegeMat? snow, bool soffit = true)
        {
            if (!ridgeAlongX)
            {
                GableRoof(b, m, bottom, sizeX, sizeZ, height, snow, soffit);
                return;
            }
            // Built with its ridge along Z, then turned a quarter.
            var local = new Batch();
            GableRoof(local, m, Vector3.zero, sizeZ, sizeX, height, snow, soffit);
            EmitRotated(b, local, bottom, Quaternion.Euler(0f, 90f, 0f));
        }

        /// <summary>Puts a gable roof on a wall top, carrying the slope past the walls by the eaves; returns how far the eaves drop.</summary>
        private static float RoofOnWalls(Batch b, SiegeMat m, Vector3 wallTop, float width, float depth, float eaves, float ends, float rise, bool ridgeAlongX, SiegeMat? snow)
        {
            // Half span is measured across the ridge. The roof is lowered by drop and made rise +
            // drop tall, which keeps the pitch: depth 6, rise 2, eaves 0.6 gives drop 0.4 and a
            // 2.4 m rise over 3.6 m, still 2/3.
            var halfSpan = (ridgeAlongX ? depth : width) * 0.5f;
            var drop = eaves * rise / halfSpan;
            var sizeX = width + 2f * (ridgeAlongX ? ends : eaves);
            var sizeZ = depth + 2f * (ridgeAlongX ? eaves : ends);
            Roof(b, m, wallTop - V(0f, drop, 0f), sizeX, sizeZ, rise + drop, ridgeAlongX, snow, false);
            return drop;
        }

        /// <summary>
        /// Interleaved log courses up to the wall top, the gable walls' logs shortened to the roof slope,
        /// with an optional door gap in the front wall and a ceiling either whole or as a rim.
        /// </summary>
        private static void LogWalls(Batch b, SiegeRect r, float top, float radius, float ext, float stagger, bool ridgeAlongX, float slope,
            float doorHalf = 0f, float doorTop = 0f, bool fullCeiling = true, SiegeMat logMat = SiegeMat.Logs, SiegeMat? capMat = null, SiegeMat ceiling = SiegeMat.Timber)
        {
            // Courses start 0.3 up and rise 0.6; the walls along Z sit 0.3 above those along X, so
            // the corners interlock.
            var y = 0.3f;
            var course = 0f;
            while (y < top)
            {
                // Alternate courses shift by stagger, applied in opposite directions on front and
                // back, so log ends do not line up.
                var shift = course % 2f * stagger;
                foreach (var alongX in new[] {true, false})
                {
                    var ly = alongX ? y : y + 0.3f;
                    // Walls across the ridge are the gable ends; only they may not poke above the
                    // wall top, while the others may reach half a radius over it.
                    var gabled = alongX != ridgeAlongX;
                    if (ly + radius > top + (gabled ? 0f : radius * 0.5f) + 0.001f) continue;
                    // Caps how far a gable log runs past the corners, shrinking near the top. With
                    // radius 0.32, top 5.4 and slope 1, a log at 4.5 may reach 0.9, so ext 0.5
                    // wins; at 5.08 the cap is 0.32.
                    var reach = gabled ? radius + (top - ly - radius) / slope : float.MaxValue;
                    if (alongX)
                    {
                        foreach (var face in new[] {1f, -1f})
                        {
                            var z = face > 0f ? r.MinZ : r.MaxZ;
                            var offset = face * shift;
                            var x0 = r.MinX - Mathf.Min(ext - offset, reach);
                            var x1 = r.MaxX + Mathf.Min(ext + offset, reach);
                            // The door gap is cut only in the MinZ wall, and only in courses whose
                            // bottom is below doorTop; doorHalf 0 means no gap.
                            if (face > 0f && doorHalf > 0f && ly - radius < doorTop)
                            {
                                Log(b, logMat, V(x0, ly, z), V(r.CenterX - doorHalf, ly, z), radius, 6, true, capMat);
                                Log(b, logMat, V(r.CenterX + doorHalf, ly, z), V(x1, ly, z), radius, 6, true, capMat);
                            }
                            else
                            {
                                Log(b, logMat, V(x0, ly, z), V(x1, ly, z), radius, 6, true, capMat);
                            }
                        }
                    }
                    else
                    {
                        foreach (var x in new[] {r.MinX, r.MaxX})
                            Log(b, logMat, V(x, ly, r.MinZ - Mathf.Min(ext, reach)), V(x, ly, r.MaxZ + Mathf.Min(ext, reach)), radius, 6, true, capMat);
                    }
                }
                y += 0.6f;
                course++;
            }
            // A whole ceiling covers the footprint out to the logs' outer edge, facing down.
            if (fullCeiling)
            {
                Face(b, ceiling, Vector3.down, V(r.MinX - radius, top, r.MinZ - radius), V(r.MaxX + radius, top, r.MinZ - radius),
                    V(r.MaxX + radius, top, r.MaxZ + radius), V(r.MinX - radius, top, r.MaxZ + radius));
                return;
            }
            // Otherwise four strips form a rim reaching 1.15 radii inside the walls, leaving the
            // middle open.
            var rim = radius * 1.15f;
            Face(b, SiegeMat.Timber, Vector3.down, V(r.MinX - radius, top, r.MinZ - radius), V(r.MaxX + radius, top, r.MinZ - radius),
                V(r.MaxX + radius, top, r.MinZ + rim), V(r.MinX - radius, top, r.MinZ + rim));
            Face(b, SiegeMat.Timber, Vector3.down, V(r.MinX - radius, top, r.MaxZ - rim), V(r.MaxX + radius, top, r.MaxZ - rim),
                V(r.MaxX + radius, top, r.MaxZ + radius), V(r.MinX - radius, top, r.MaxZ + radius));
            Face(b, SiegeMat.Timber, Vector3.down, V(r.MinX - radius, top, r.MinZ + rim), V(r.MinX + rim, top, r.MinZ + rim),
                V(r.MinX + rim, top, r.MaxZ - rim), V(r.MinX - radius, top, r.MaxZ - rim));
            Face(b, SiegeMat.Timber, Vector3.down, V(r.MaxX - rim, top, r.MinZ + rim), V(r.MaxX + radius, top, r.MinZ + rim),
                V(r.MaxX + radius, top, r.MaxZ - rim), V(r.MaxX - rim, top, r.MaxZ - rim));
        }

        private void Well(Batch b, SiegeRect r)
        {
            var c = V(r.CenterX, 0f, r.CenterZ);
            var wall = Stone ? SiegeMat.CastleStone : SiegeMat.Logs;
            // The outer wall narrows from 1.5 to 1.4 m radius over 1.1 m; the loop adds the inner
            // side at 1.1 m radius.
            Frustum(b, wall, c, 1.5f, 1.4f, 1.1f, 12, false, false, 0f);
            for (var s = 0; s < 12; s++)
            {
                var a0 = s * Mathf.PI * 2f / 12f;
                var a1 = (s + 1) * Mathf.PI * 2f / 12f;
                // Sine for x and cosine for z, so segment 0 starts toward +z.
                var d0 = V(Mathf.Sin(a0), 0f, Mathf.Cos(a0));
                var d1 = V(Mathf.Sin(a1), 0f, Mathf.Cos(a1));
                var in0 = c + d0 * 1.1f;
                var in1 = c + d1 * 1.1f;
                // Inner wall, coping ring and the dark water surface.
                Face(b, wall, -(d0 + d1), in0 + V(0f, 0.45f, 0f), in1 + V(0f, 0.45f, 0f), in1 + V(0f, 1.1f, 0f), in0 + V(0f, 1.1f, 0f));
                Face(b, Stone ? SiegeMat.Fieldstone : SiegeMat.Timber, Vector3.up, in0 + V(0f, 1.1f, 0f), in1 + V(0f, 1.1f, 0f),
                    c + d1 * 1.4f + V(0f, 1.1f, 0f), c + d0 * 1.4f + V(0f, 1.1f, 0f));
                // A fan triangle with no fourth corner; twelve of them make a dark disc 0.5 m up.
                Face(b, SiegeMat.Shadow, Vector3.up, c + V(0f, 0.5f, 0f), in0 + V(0f, 0.5f, 0f), in1 + V(0f, 0.5f, 0f), null);
            }
            foreach (var side in new[] {-1f, 1f})
                Beam(b, SiegeMat.Timber, c + V(side * 1.25f, 0.8f, 0f), c + V(side * 1.25f, 3.1f, 0f), 0.18f, 0.18f);
            Log(b, SiegeMat.Timber, c + V(-1.4f, 2.7f, 0f), c + V(1.4f, 2.7f, 0f), 0.1f, 6, false, null);
            Roof(b, Stone ? SiegeMat.Tiles : SiegeMat.Thatch, c + V(0f, 3.05f, 0f), 3.4f, 2.4f, 1.1f, true, RoofSnow);
        }

        private void CourtyardProps(Batch b)
        {
            var spots = new[]
            {
                V(-36f, 0f, 64f), V(-33f, 0f, 63.5f), V(-27f, 0f, 65.5f), V(16f, 0f, 64.5f), V(31f, 0f, 65.5f),
                V(45f, 0f, 65f), V(60f, 0f, 63.5f), V(-71f, 0f, 30f), V(-71f, 0f, 36f), V(71f, 0f, 28f),
                V(71f, 0f, 40f), V(-70f, 0f, 62f), V(70f, 0f, 55f), V(-25f, 0f, 9f), V(25f, 0f, 9.5f),
                V(-11.8f, 0f, 74f), V(11.8f, 0f, 74f),
            };
            // Props cycle through five kinds by index; the 17 spots give four barrel groups, four
            // crate stacks and three each of hay, wood and carts.
            for (var n = 0; n < spots.Length; n++)
            {
                var at = spots[n];
                switch (n % 5)
                {
                    case 0: Barrels(b, at, n); break;
                    case 1: Crates(b, at, n); break;
                    case 2: HayStack(b, at, n); break;
                    case 3: WoodPile(b, at, n); break;
                    default: Cart(b, at, n); break;
                }
            }

            // A market stall: four posts, a sloping cloth awning, a counter with crates on it.
            var stall = V(-22f, 0f, 52f);
            // Front posts are 2.6 m tall and back ones 2.2 m, giving the awning its slope; the
            // cloth is drawn twice, facing up and down, 2 cm apart.
            foreach (var x in new[] {-1.8f, 1.8f})
            foreach (var z in new[] {-1.2f, 1.2f})
                Beam(b, SiegeMat.Timber, stall + V(x, 0f, z), stall + V(x, z < 0f ? 2.6f : 2.2f, z), 0.14f, 0.14f);
            Face(b, SiegeMat.Cloth, Vector3.up, stall + V(-2.1f, 2.62f, -1.5f), stall + V(-2.1f, 2.22f, 1.5f), stall + V(2.1f, 2.22f, 1.5f), stall + V(2.1f, 2.62f, -1.5f));
            Face(b, SiegeMat.Cloth, Vector3.down, stall + V(-2.1f, 2.6f, -1.5f), stall + V(-2.1f, 2.2f, 1.5f), stall + V(2.1f, 2.2f, 1.5f), stall + V(2.1f, 2.6f, -1.5f));
            Block(b, SiegeMat.Planks, stall + V(-1.7f, 0.9f, -1.1f), stall + V(1.7f, 1.05f, 0.2f), false);
            // Seed 99 is odd, so this stack gets no third crate on top.
            Crates(b, stall + V(0.6f, 1.05f, -0.5f), 99);

            // A rack of poles leaning on a rail.
            var rack = V(10.5f, 0f, 9f);
            Beam(b, SiegeMat.Timber, rack + V(-1.5f, 1.1f, 0f), rack + V(1.5f, 1.1f, 0f), 0.12f, 0.12f);
            // Six poles at 0.5 m spacing, each leaning from z 0.25 at the foot to -0.1 at 2.4 m,
            // crossing the rail at z 0.
            for (var k = 0; k < 6; k++)
                Beam(b, SiegeMat.Timber, rack + V(-1.3f + k * 0.5f, 0f, 0.25f), rack + V(-1.3f + k * 0.5f, 2.4f, -0.1f), 0.05f, 0.05f);
        }

        private static void Barrels(Batch b, Vector3 p, int seed)
        {
            for (var k = 0; k < 3; k++)
            {
                // Three barrels 0.85 m apart, each pushed back by a hashed amount up to 0.4 m.
                var c = p + V((k - 1) * 0.85f, 0f, Hash(k, seed) * 0.4f);
                // Two frustums meeting at 0.5 m give the bulge, widest at 0.42 m; the iron hoops
                // sit at 0.18 and 0.8 m.
                Frustum(b, SiegeMat.Planks, c, 0.38f, 0.42f, 0.5f, 10, false, false, 0f);
                Frustum(b, SiegeMat.Planks, c + V(0f, 0.5f, 0f), 0.42f, 0.38f, 0.5f, 10, true, false, 0f);
                Frustum(b, SiegeMat.Iron, c + V(0f, 0.18f, 0f), 0.4f, 0.41f, 0.07f, 10, false, false, 0f);
                Frustum(b, SiegeMat.Iron, c + V(0f, 0.8f, 0f), 0.41f, 0.39f, 0.07f, 10, false, false, 0f);
            }
        }

        private static void Crates(Batch b, Vector3 p, int seed)
        {
            Box(b, SiegeMat.Planks, p + V(0f, 0.45f, 0f), V(0.9f, 0.9f, 0.9f), false);
            Box(b, SiegeMat.Planks, p + V(0.95f, 0.35f, 0.1f), V(0.7f, 0.7f, 0.7f), false);
            // Even seeds add a third crate on top, turned 25 degrees.
            if (seed % 2 == 0)
                RotatedBox(b, SiegeMat.Planks, p + V(0.2f, 1.2f, 0f), V(0.6f, 0.6f, 0.6f), Quaternion.Euler(0f, 25f, 0f));
        }

        private static void HayStack(Batch b, Vector3 p, int seed)
        {
            Rock(b, SiegeMat.Hay, p + V(0f, 0.5f, 0f), V(1.3f, 1.1f, 1.1f), seed);
        }

        private static void WoodPile(Batch b, Vector3 p, int seed)
        {
            // Rows of 4, 3 and 2 logs, nine in all.
            for (var row = 0; row < 3; row++)
            for (var k = 0; k < 4 - row; k++)
            {
                var y = 0.2f + row * 0.34f;
                // Each row is centred on p, so upper logs fall between the ones below; row 0 spans
                // -0.57 to 0.57, row 2 sits at ±0.19, and rows rise 0.34, one log diameter.
                var z = (k - (3 - row) * 0.5f) * 0.38f;
                Log(b, SiegeMat.Logs, p + V(-0.8f, y, z), p + V(0.8f, y, z), 0.17f, 6, true, null);
            }
        }

        private static void Cart(Batch b, Vector3 p, int seed)
        {
            Block(b, SiegeMat.Planks, p + V(-0.8f, 0.7f, -1.4f), p + V(0.8f, 0.85f, 1.2f), false);
            foreach (var side in new[] {-1f, 1f})
            {
                Block(b, SiegeMat.Planks, p + V(side * 0.8f - 0.05f, 0.85f, -1.4f), p + V(side * 0.8f + 0.05f, 1.3f, 1.2f), false);
                Wheel(b, p + V(side * 0.95f, 0.55f, 0f), 0.55f, 0.12f, SiegeMat.Timber);
            }
            // Two shafts run from the bed's front down to 0.2 m at z -3.
            Beam(b, SiegeMat.Timber, p + V(-0.3f, 0.75f, -1.4f), p + V(-0.3f, 0.2f, -3f), 0.1f, 0.1f);
            Beam(b, SiegeMat.Timber, p + V(0.3f, 0.75f, -1.4f), p + V(0.3f, 0.2f, -3f), 0.1f, 0.1f);
            HayStack(b, p + V(0f, 0.6f, 0f), seed);
        }


        // ---- the grounds around the stronghold ----

        /// <summary>
        /// The besiegers' ground in front of the walls: the tent and stake barricades from the layout,
        /// flags, campfires, stores and rocks on both flanks, and the artillery pieces.
        /// </summary>
        private void BuildCamp()
        {
            var b = new Batch();
            foreach (var f in SiegeLayout.Buildings(_options.Style))
            {
                // Only the footprints outside the walls belong to the camp; each gets a collider.
                if (f.Rect.MinZ >= 0) continue;
                BoxCollider(f.Name, V(f.Rect.CenterX, f.Height * 0.5f, f.Rect.CenterZ),
                    V(f.Rect.MaxX - f.Rect.MinX, f.Height, f.Rect.MaxZ - f.Rect.MinZ));
                if (f.Name == "Tent") Tent(b, V(f.Rect.CenterX, 0f, f.Rect.CenterZ), f.Rect.CenterX);
                else StakeBarricade(b, f.Rect);
            }

            // Everything on the flanks is mirrored across x = 0 by side.
            foreach (var side in new float[] {-1f, 1f})
            {
                FlagPole(b, V(side * 66f, 0f, -84f), height: 7f, banner: 1.6f, hang: Vector3.forward);
                Campfire(b, V(side * 68.5f, 0f, -43f), side > 0f ? 1 : -1);
                Barrels(b, V(side * 68.5f, 0f, -58f), 5 + (int)side);
                Crates(b, V(side * 69f, 0f, -33f), 3);
                for (var i = 0; i < 6; i++)
                    Rock(b, SiegeMat.Rock, V(side * (80.5f + Hash(i, 951)), 0.2f, -88 + i * 15), V(1.6f, 1.1f, 1.4f), i);
            }
            // A piece with a model is placed as that model; otherwise it is built from geometry.
            for (var i = 0; i < SiegeLayout.ArtilleryPositions.Length && i < _options.Artillery.Length; i++)
            {
                var kind = _options.Artillery[i];
                string model;
                switch (kind)
                {
                    case 1: model = "siege.ballista"; break;
                    case 2: model = "siege.catapult"; break;
                    case 3: model = "siege.trebuchet"; break;
                    default: model = ""; break;
                }
                // Kinds 1 to 3 name a model; any other kind, or a PlaceModel call that gives null,
                // builds the piece from geometry instead.
                if (model.Length == 0 || PlaceModel(model, Root.transform, SiegeLayout.ArtilleryPositions[i]) == null)
                    Artillery(b, SiegeLayout.ArtilleryPositions[i], kind);
            }
            Emit("Siege camp", b, Root.transform, true, true);
        }
    }
}
