/*
 * Shapes and dresses the open-field battle map. BaseHeight layers seeded noise, a flattened
 * middle, an optional river valley, hill and coast, and rising mountains toward the edges.
 * FieldHeight cuts the river bed and pools into that height and levels the settlement pads. The
 * terrain, water, bridge, road, patches, village and crop fields all sample these two functions,
 * so they sit on the same ground. The planning methods fill the shared lists _fieldPads,
 * _fieldBlocks and _fieldWalls, so they must run before the build methods, which read those lists
 * for heights and free spots.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry
    {
    #region Open field

        void PlanFieldCamp()
        {
            // The pad's level is taken from BaseHeight, not FieldHeight, so the pad does not
            // flatten toward itself. FieldHeight then blends the ground to this height within 19
            // units of the centre and over a 7-unit rim around it.
            _campAt = new Vector2((FR(950) - 0.5f) * 20f, 76f);
            _fieldPads.Add(new FieldPad(_campAt.x, _campAt.y, 19f, BaseHeight(_campAt.x, _campAt.y)));
        }

        void PlanFieldRuins()
        {
            // The ruins' centre lies 56 to 80 units along x, on a side picked by a coin flip. The
            // walls then scatter up to ±13 in x and ±15 in z around it.
            float cx = (FR(970) < 0.5f ? -1f : 1f) * (56f + FR(971) * 24f);
            float cz = (FR(972) - 0.5f) * 40f;
            // The loop tries at most nine candidates and stops once _fieldWalls holds five,
            // counting walls already in the list. A rejected candidate still uses up its index i,
            // so the Index values of kept walls can have gaps.
            for (int i = 0; i < 9 && _fieldWalls.Count < 5; i++)
            {
                float x = cx + (FR(980 + i) - 0.5f) * 26f;
                float z = cz + (FR(990 + i) - 0.5f) * 30f;
                var along = FR(1000 + i) < 0.5f;
                float len = 4f + FR(1010 + i) * 6f;
                float h = 1f + FR(1020 + i) * 2.4f;
                float halfX = along ? len * 0.5f : 0.45f;
                float halfZ = along ? 0.45f : len * 0.5f;
                var wall = new FieldWall { X = x, Z = z, Length = len, Height = h, AlongX = along, Index = i };
                // The free-spot test uses the longer half-extent as a radius. The footprint that
                // is kept is the actual thin box, padded by 0.2 on each side, and later
                // FieldSpotFree calls test against it.
                if (!FieldSpotFree(x, z, Mathf.Max(halfX, halfZ))) continue;
                _fieldBlocks.Add(new FieldFootprint(x, z, halfX + 0.2f, halfZ + 0.2f));
                _fieldWalls.Add(wall);
            }
        }

        /// <summary>
        /// The river centre line is a sine wave in z along x, around _riverZ0. Every river test in
        /// this file measures the z distance from this curve at the same x.
        /// </summary>
        float RiverZ(float x) => _riverZ0 + _riverAmp * Mathf.Sin(x * _riverK + _riverPhase);

        bool NearRiver(float x, float z, float margin)
        {
            // This is always false on a map without a river, so callers need no separate
            // _field.River check.
            return _field.River && Mathf.Abs(z - RiverZ(x)) < _riverHalf + margin;
        }

        static bool InClearArea(float x, float z, float margin)
        {
            // The clear area is two slabs on either side of the z axis: |x| < 42 and 9 < |z| < 96.
            // A positive margin grows both slabs, which also narrows the central gap. For example,
            // margin 5 gives |x| < 47 and 4 < |z| < 101.
            return Mathf.Abs(x) < 42f + margin && Mathf.Abs(z) > 9f - margin && Mathf.Abs(z) < 96f + margin;
        }

        float RoadDistance(float x, float z)
        {
            // If the road has fewer than two points the loop never runs and 9999 is returned.
            // Callers guard with _fieldRoad.Length > 1 anyway.
            float best = 9999f;
            for (int i = 0; i + 1 < _fieldRoad.Length; i++)
            {
                var a = _fieldRoad[i];
                var b = _fieldRoad[i + 1];
                var p = new Vector2(x, z);
                var ab = b - a;
                // The point is projected onto each segment, and t is clamped so the nearest point
                // stays between the two ends. The 0.001 floor stops a division by zero when two
                // road points coincide.
                float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(0.001f, ab.sqrMagnitude));
                best = Mathf.Min(best, (a + ab * t - p).magnitude);
            }
            return best;
        }

        bool OnCoastSea(float x, float z)
        {
            // CoastSide's sign picks the sea's side of the map, and the sea begins 102 units out
            // along x on that side.
            return _field.Coast && _field.CoastSide * x > 102f;
        }

        /// <summary>The hills and plains shared by the terrain mesh and everything sitting on
        /// the ground, so buildings, crops and props follow the same land.</summary>
        float BaseHeight(float x, float z)
        {
            float relief = Mathf.Clamp01(_field.Relief);
            // The mapping sends x and z from -3000..3000 to 0..1 noise coordinates. Neighbouring
            // metres then read nearby noise, and every later Fbm call in this method shares these
            // coordinates.
            float u = (x + 3000f) / 6000f;
            float v = (z + 3000f) / 6000f;
            // The centred noise is scaled by 6 at relief 0 and by 40 at relief 1. The seed adds
            // _fieldSeed % 97, so different fields get different hills.
            float h = (SiegeTextures.Fbm(u, v, 36, 3, 700 + _fieldSeed % 97) - 0.5f) * (6f + 34f * relief);
            if (_field.Ground == FieldGround.Sand)
                h += (SiegeTextures.Fbm(u * 1.7f + 0.3f, v * 0.6f, 48, 2, 760) - 0.5f) * 16f * relief;
            float ox = Mathf.Max(0f, Mathf.Abs(x) - 42f);
            float oz = Mathf.Max(0f, Mathf.Max(9f - Mathf.Abs(z), Mathf.Abs(z) - 96f));
            // ox and oz are the distances outside the clear area, and side falls from 1 inside it
            // to 0 at 22 units out. For example, 11 units out gives a clamped ratio of 0.5, side
            // 0.5 and a height factor of 0.66. Inside, the relief is cut to 32%.
            float side = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Sqrt(ox * ox + oz * oz) / 22f));
            h *= Mathf.Lerp(1f, 0.32f, side);

            // The relief is cut to 35% at the river's edge and comes back to full 30 units beyond
            // it, which leaves a gentle valley floor.
            if (_field.River)
                h *= Mathf.Lerp(0.35f, 1f,
                    Mathf.Clamp01((Mathf.Abs(z - RiverZ(x)) - _riverHalf) / 30f));

            if (_field.Hill)
            {
                float a = x - _hillX;
                float b = z - _hillZ;
                // r is the squared distance over the squared hill radius, so the Gaussian gives 1
                // at the centre and exp(-1.2), about 0.30, at _hillR. The noise factor takes up to
                // a quarter off the bump's height.
                float r = (a * a + b * b) / (_hillR * _hillR);
                h += _hillH * Mathf.Exp(-r * 1.2f) *
                     (1f - 0.25f * SiegeTextures.Fbm(u * 3f, v * 3f, 20, 2, 771));
            }

            // Past the flat middle the ground rises toward the edge of the map.
            float useX = Mathf.Max(0f, Mathf.Abs(x) - 110f);
            float useZ = Mathf.Max(0f, Mathf.Abs(z) - 110f);
            // On the coast side the rise from x is dropped, so the land only climbs along z there
            // and does not form a wall between the land and the sea.
            if (_field.Coast && _field.CoastSide * x > 0f) useX = 0f;
            float use = Mathf.Sqrt(useX * useX + useZ * useZ);
            if (use > 0f)
            {
                // A river carves its own valley, so far from it the ground is rolling ridges
                // again instead of one unbroken slope running till it sweeps the map's edge.
                float span = _field.River
                    ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Mathf.Abs(z - RiverZ(x)) - _riverHalf - 6f) / 60f))
                    : 1f;
                // The rise eases in between 2 and 82 units past the 110 line. For example, at use
                // 100 with relief 0.5, up is 1 and the base lift is 2.5 + 100 × 0.11 = 13.5,
                // before the roll factor (0.45 to 1.55 of that).
                float up = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((use - 2f) / 80f)) * span;
                float roll = SiegeTextures.Fbm(u, v, 30, 4, 801 + _fieldSeed % 13);
                h += up * (2.5f + Mathf.Min(use, 360f) * (0.07f + 0.08f * relief))
                     * (0.45f + roll * 1.1f);
                // Further out the ground turns into mountain ridges (flat toward a coast edge).
                // Near the river the ridges are lowered too, so the land levels off where the
                // river runs rather than carrying on out past it.
                float dist = Mathf.Sqrt(x * x + z * z);
                // The ridges fade in between 380 and 660 units from the map centre. Near the
                // river, span shrinks them to 35%.
                float ridge = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((dist - 380f) / 280f))
                            * Mathf.Lerp(0.35f, 1f, span);
                // Folding the noise with 1 - |2f - 1| gives sharp crests where the noise crosses
                // its middle value. Squaring it below sharpens the crests further, on a base of 20
                // plus up to 120.
                float ridges = 1f - Mathf.Abs(SiegeTextures.Fbm(u, v, 5, 4, 803) * 2f - 1f);
                // seaward goes from 0 at CoastSide·x = -80 to 1 at 180. The ridges then shrink to
                // a tenth toward the coast edge.
                float seaward = !_field.Coast ? 0f
                    : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_field.CoastSide * x + 80f) / 260f));
                h += ridge * (20f + 120f * ridges * ridges) * Mathf.Lerp(1f, 0.1f, seaward);
            }

            if (_field.Coast)
            {
                float away = _field.CoastSide * x;
                // From 70 to 115 units out, the weight pulls h toward -3.2, and past 110 the floor
                // slopes down by 0.05 per unit. For example, at away = 130 the weight is 1, so h
                // becomes -3.2 - 1.0 = -4.2 whatever the land height was.
                h -= Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((away - 70f) / 45f)) * (h + 3.2f)
                     + Mathf.Max(0f, away - 110f) * 0.05f;
            }
            return h;
        }

        /// <summary>The ground height with the river bed, the pools and the levelled pads cut
        /// in; everything built on the ground sits on this.</summary>
        public float FieldHeight(float x, float z)
        {
            float h = BaseHeight(x, z);
            if (_field.River)
            {
                float dist = Mathf.Abs(z - RiverZ(x));
                // ford is 1 within 6 units of _fordX and 0 from 12 units on. The bed there is only
                // 0.62 deep instead of 2.3, so units can wade across.
                float ford = _field.Ford
                    ? 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Mathf.Abs(x - _fordX) - 6f) / 6f))
                    : 0f;
                float depth = Mathf.Lerp(2.3f, 0.62f, ford);
                // The cut is full up to 1.5 inside the river's half-width and fades to nothing 5
                // units outside the bank, which gives sloped banks.
                float cut = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((dist - _riverHalf + 1.5f) / 6.5f));
                h -= depth * cut;
            }
            foreach (var pool in _fieldPools)
            {
                float dx = x - pool.x, dz = z - pool.z, r = pool.y;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                // Pools sink 0.55 up to 1.5 inside their radius (pool.y) and blend back to the
                // base height at 3 units outside it.
                if (dist < r + 3f)
                    h -= 0.55f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((dist - r + 1.5f) / 4.5f)));
            }
            // The made ground a settlement stands on is levelled flat up to its wall,
            // rather than keeping the hill it grew out of.
            foreach (var pad in _fieldPads)
            {
                float dx = x - pad.X, dz = z - pad.Z;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                // Pads are applied last, so they override the river cut and pools under them.
                // Where two pads overlap, the later one in the list wins.
                if (dist > pad.Radius + 7f) continue;
                h = Mathf.Lerp(h, pad.Height,
                    1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((dist - pad.Radius) / 7f)));
            }
            return h;
        }

        float RiverWater(float x)
        {
            // The surface uses BaseHeight, not FieldHeight, so the river's own cut does not lower
            // the water. The water stays 0.45 under the unbroken ground at the centre line.
            return BaseHeight(x, RiverZ(x)) - 0.45f;
        }

        Vector3 FieldNormal(float x, float z, float e = 1.2f)
        {
            float x0 = FieldHeight(x - e, z), x1 = FieldHeight(x + e, z);
            float z0 = FieldHeight(x, z - e), z1 = FieldHeight(x, z + e);
            // This is a central-difference normal: each component is the height drop across 2e,
            // with 2e as the up part. A larger e averages out small bumps.
            return V(x0 - x1, 2f * e, z0 - z1).normalized;
        }

        Vector3 OnField(float x, float z, float lift = 0f)
        {
            return V(x, FieldHeight(x, z) + lift, z);
        }

        /// <summary>
        /// These are the grid line positions used for both x and z. The spacing is 2.5 within about
        /// ±124, 7 in the middle bands, and 25 out to ±720. That gives 157 lines in total, so about
        /// 24,600 vertices.
        /// </summary>
        static float[] FieldLines()
        {
            var xs = new List<float>();
            for (float x = -720f; x < -170f; x += 25f) xs.Add(x);
            for (float x = -170f; x < -124f; x += 7f) xs.Add(x);
            for (float x = -124f; x <= 124f + 0.01f; x += 2.5f) xs.Add(x);
            for (float x = 131f; x <= 170f; x += 7f) xs.Add(x);
            for (float x = 195f; x <= 720f + 0.01f; x += 25f) xs.Add(x);
            return xs.ToArray();
        }

        /// <summary>The ground mesh, near and distant, with its collider, the road and the
        /// bare patches.</summary>
        void BuildFieldTerrain()
        {
            // The UVs are planar world coordinates divided by PaintMetres, so the ground paint
            // tiles at the same scale on every triangle.
            Vector2 U(Vector3 bp) => new Vector2(bp.x / PaintMetres, bp.z / PaintMetres);

            var lines = FieldLines();
            int n = lines.Length;
            var heights = new float[n, n];
            var normals = new Vector3[n, n];
            // Heights and normals are computed once per grid vertex. Shared vertices then get
            // identical values, so neighbouring triangles meet without seams in position or
            // shading.
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    heights[i, j] = FieldHeight(lines[i], lines[j]);
                    // Beyond 170 units, where cells are 25 wide, the normal is sampled 8 units
                    // apart instead of 1.4. Fine detail would otherwise shade the coarse
                    // triangles.
                    float e = Mathf.Abs(lines[i]) > 170f || Mathf.Abs(lines[j]) > 170f ? 8f : 1.4f;
                    normals[i, j] = FieldNormal(lines[i], lines[j], e);
                }

            Vector3 wr(int i, int j) => V(lines[i], heights[i, j], lines[j]);

            var hills = new Batch();
            var far = new Batch();

            for (int i = 0; i + 1 < n; i++)
                for (int j = 0; j + 1 < n; j++)
                {
                    float x0 = (lines[i] + lines[i + 1]) * 0.5f;
                    float z0 = (lines[j] + lines[j + 1]) * 0.5f;
                    // A cell counts as near by its centre, so the 175 boundary falls between the
                    // 170 and 195 lines on the negative side. A cell goes wholly into one batch or
                    // the other.
                    bool near = Mathf.Abs(x0) < 175f && Mathf.Abs(z0) < 175f;
                    var quad = new[] { i, j, i, j + 1, i + 1, j + 1,
                                       i, j, i + 1, j + 1, i + 1, j };
                    for (int q = 0; q < quad.Length; q += 6)
                    {
                        var p0 = wr(quad[q], quad[q + 1]);
                        var p1 = wr(quad[q + 2], quad[q + 3]);
                        var p2 = wr(quad[q + 4], quad[q + 5]);
                        float h = (p0.y + p1.y + p2.y) / 3f;
                        var fn = Vector3.Cross(p1 - p0, p2 - p0).normalized;
                        // The winding of the second triangle gives a downward cross product.
                        // Flipping it keeps fn.y a usable steepness for FieldGroundMat.
                        if (fn.y < 0f) fn = -fn;
                        // Coarse breakup of the ground materials, so their edges don't
                        // follow the mesh grid.
                        float breakup = SiegeTextures.Fbm((x0 + 2000f) / 4000f, (z0 + 2000f) / 4000f,
                                            40, 3, 951) - 0.5f;
                        // The material is chosen per triangle from the cell centre, the triangle's
                        // mean height and its upward slope. A cell's two halves can therefore
                        // differ on a slope.
                        var mat = FieldGroundMat(x0, z0, h, fn.y, breakup);
                        (near ? hills : far).Tri(mat, p0, p1, p2,
                            normals[quad[q], quad[q + 1]], normals[quad[q + 2], quad[q + 3]],
                            normals[quad[q + 4], quad[q + 5]],
                            U(p0), U(p1), U(p2));
                    }
                }

            // Split into tiles, so the camera can cull the ground piece by piece.
            EmitTiles("Field ground", hills, 120f, false, GroundPaint);
            EmitTiles("Distant hills", far, 360f, false, GroundPaint);

            // The ground collider covers the middle of the map.
            var flat = new Batch();
            for (int i = 0; i + 1 < n; i++)
                for (int j = 0; j + 1 < n; j++)
                {
                    float x0 = (lines[i] + lines[i + 1]) * 0.5f;
                    float z0 = (lines[j] + lines[j + 1]) * 0.5f;
                    // Only cells with a centre within 200 units get collision, and they use the
                    // same triangles as the visible ground. The far hills have no collider.
                    if (Mathf.Abs(x0) > 200f || Mathf.Abs(z0) > 200f) continue;
                    var a = wr(i, j);
                    var b = wr(i, j + 1);
                    var c = wr(i + 1, j + 1);
                    var d = wr(i + 1, j);
                    flat.Tri(SiegeMat.Grass, a, b, c);
                    flat.Tri(SiegeMat.Grass, a, c, d);
                }
            GroundColliders.Add(MeshColliderFrom("Field ground collision", flat, null));

            // The road and the patches of bare ground.
            var roads = new Batch();
            if (_fieldRoad.Length > 1)
                FieldRibbon(roads, SiegeMat.Dirt, _fieldRoad, 6.5f, 31, true);
            // Only swamp fields get patches: 22 candidates within ±104 units, with every third one
            // mud. Candidates on the river or the sea are dropped rather than moved, so fewer may
            // appear.
            int pool = _field.Ground == FieldGround.Swamp ? 22 : 0;
            for (int i = 0; i < pool; i++)
            {
                float x = (FR(200 + i) - 0.5f) * 2f * 104f;
                float z = (FR(260 + i) - 0.5f) * 2f * 104f;
                if (NearRiver(x, z, 3f) || OnCoastSea(x, z)) continue;
                var mat = i % 3 == 0 ? SiegeMat.Mud : SiegeMat.Grass;
                FieldPatch(roads, mat, x, z, 8f + FR(320 + i) * 12f,
                           6f + FR(380 + i) * 10f, 400 + i);
            }
            PaintUvs(roads);
            Retint(Emit("Field tracks and patches", roads, Root.transform, false, false), roads, GroundPaint);
        }

        SiegeMat FieldGroundMat(float x, float z, float h, float up, float jitter)
        {
            // Far out, the high ground turns to snow and the middling or steep ground to
            // bare mountain.
            float reach = Mathf.Max(Mathf.Abs(x), Mathf.Abs(z));
            if (reach > 140f)
            {
                // jitter × 90 moves the snow line by up to tens of units, so the snow edge wanders
                // instead of following a contour.
                if (h + jitter * 90f > RockLine)
                    return SiegeMat.Snow;
                if (h + jitter * 90f > 55f || up < 0.62f)
                    return SiegeMat.Mountain;
            }
            // The checks run in order and the first match wins. For example, a steep, far, high
            // triangle is snow or mountain before the coast, river, pool and slope checks are
            // reached.
            if (_field.Coast && _field.CoastSide * x > 62f && h < 0.9f + jitter)
                return SiegeMat.Sand;
            // A triangle counts as river bed if it lies within 1.2 of the bank and sits below the
            // water level plus 0.5. It is dirt within 9 units of the ford's x, and mud elsewhere.
            if (_field.River && NearRiver(x, z, 1.2f) && h < RiverWater(x) + 0.5f)
                return Mathf.Abs(x - _fordX) < 9f ? SiegeMat.Dirt : SiegeMat.Mud;
            foreach (var pool in _fieldPools)
                if (new Vector2(x - pool.x, z - pool.z).magnitude < pool.y + 0.5f)
                    return SiegeMat.Mud;
            // This slope threshold is looser than the far-mountain one (0.78 against 0.62). For
            // example, up = 0.7 with no jitter gives snow on Snow ground and rock on most other
            // grounds.
            if (up < 0.78f + jitter * 0.1f)
                return _field.Ground == FieldGround.Sand ? SiegeMat.Sand
                     : _field.Ground == FieldGround.Snow && up > 0.7f ? SiegeMat.Snow
                     : SiegeMat.Rock;
            if (_field.Ground == FieldGround.Ash) return SiegeMat.Mountain;
            if (_field.Ground == FieldGround.Swamp) return SiegeMat.Grass;
            return FieldBaseMat;
        }

        /// <summary>Lays a strip of ground along a line in short steps with ragged edges, so
        /// a road follows the ground; it leaves gaps at the river and the bridge.</summary>
        void FieldRibbon(Batch b, SiegeMat m, Vector2[] points, float width, int seed, bool skipRiver)
        {
            var left = new List<Vector3>();
            var right = new List<Vector3>();
            var used = new List<bool>();
            for (int i = 0; i + 1 < points.Length; i++)
            {
                float len = (points[i + 1] - points[i]).magnitude;
                // Each segment is cut into steps of at most 2.5 units. For example, a 10-unit
                // segment gives 4 samples at 0, 2.5, 5 and 7.5 along it. The next segment's first
                // sample covers its end.
                int steps = Mathf.Max(1, Mathf.CeilToInt(len / 2.5f));
                for (int s = 0; s < steps; s++)
                {
                    var p = Vector2.Lerp(points[i], points[i + 1], s / (float)steps);
                    var dir = (points[i + 1] - points[i]).normalized;
                    var across = new Vector2(dir.y, -dir.x);
                    int idx = left.Count;
                    // Each edge's half-width is varied per sample by Hash, keyed on the sample
                    // index. The left uses seed and the right seed + 1, so the two edges are
                    // ragged independently.
                    float wl = width * (0.42f + 0.16f * Hash(idx, seed));
                    float wr = width * (0.42f + 0.16f * Hash(idx, seed + 1));
                    var pl = p - across * wl;
                    var pr = p + across * wr;
                    left.Add(OnField(pl.x, pl.y, 0.06f));
                    right.Add(OnField(pr.x, pr.y, 0.06f));
                    bool bridge = _field.Bridge && Mathf.Abs(p.x - _bridgeX) < 6f
                        && NearRiver(p.x, p.y, 7f);
                    // A sample is kept only within 300 units of the centre, off the river when
                    // skipRiver is set, and away from the bridge. The gap lets the bridge deck
                    // carry the road.
                    used.Add(Mathf.Max(Mathf.Abs(p.x), Mathf.Abs(p.y)) < 300f
                        && !(skipRiver && NearRiver(p.x, p.y, 1f)) && !bridge);
                }
            }
            for (int i = 0; i + 1 < left.Count; i++)
            {
                // A quad needs both of its end samples kept, so each dropped sample removes the
                // quads on both sides of it.
                if (!used[i] || !used[i + 1]) continue;
                Face(b, m, Vector3.up, left[i], left[i + 1], right[i + 1], right[i]);
            }
        }

        /// <summary>A patch of ground with a ragged edge, laid as a centre fan and an outer
        /// band.</summary>
        void FieldPatch(Batch b, SiegeMat m, float x, float z, float rx, float rz, int seed)
        {
            Vector3 P(float ang, float rr, float t)
            {
                float px = x + Mathf.Cos(ang) * rx * rr * t;
                float pz = z + Mathf.Sin(ang) * rz * rr * t;
                // The 0.003 lift step from seed % 5 puts overlapping patches at slightly different
                // heights, so they do not share one plane.
                return OnField(px, pz, 0.05f + seed % 5 * 0.003f);
            }
            var centre = OnField(x, z, 0.05f + seed % 5 * 0.003f);
            const int sides = 14;
            for (int i = 0; i < sides; i++)
            {
                float a0 = i * Mathf.PI * 2f / sides;
                float a1 = (i + 1) * Mathf.PI * 2f / sides;
                float f0 = 0.7f + 0.3f * Hash(i, seed);
                // The wrap to (i + 1) % sides makes the last sector's outer corner reuse the first
                // sector's radius, so the ragged outline closes.
                float f1 = 0.7f + 0.3f * Hash((i + 1) % sides, seed);
                for (int band = 0; band < 2; band++)
                {
                    // Band 0 is a triangle fan from the centre out to half the radius. Band 1 is a
                    // quad ring from half the radius to the full ragged edge.
                    float t = band * 0.5f;
                    float t1 = t + 0.5f;
                    if (band == 0)
                        Face(b, m, Vector3.up, centre, P(a0, f0, t1), P(a1, f1, t1), default(Vector3?));
                    else
                        Face(b, m, Vector3.up, P(a0, f0, t), P(a0, f0, t1), P(a1, f1, t1), P(a1, f1, t));
                }
            }
        }

        void BuildFieldWater()
        {
            var b = new Batch();
            if (_field.River)
            {
                // The water is 2.5 wider than the river's half-width, so its edges run under the
                // sloped banks and no gap shows at the shore.
                float hw = _riverHalf + 2.5f;
                float step = 3f;
                float x0 = -396f;
                for (float x = x0 + step; x <= 396f + 0.01f; x += step)
                {
                    float z0 = RiverZ(x0), z1 = RiverZ(x);
                    // Each quad spans 3 units of x, from the previous x0 to x, following the curve
                    // and the water level at both ends.
                    float y0 = RiverWater(x0), y1 = RiverWater(x);
                    // Where the ford comes down to it, the water is gone and the river bed
                    // is exposed for walking across, instead of being covered flat.
                    bool drynow = _field.Ford && Mathf.Abs((x0 + x) * 0.5f - _fordX) < 6.5f;
                    if (!drynow)
                        Face(b, SiegeMat.Snow, Vector3.up, V(x0, y0, z0 - hw), V(x0, y0, z0 + hw),
                             V(x, y1, z1 + hw), V(x, y1, z1 - hw));
                    x0 = x;
                }
                if (_field.Ford)
                {
                    var fordStones = new Batch();
                    var palette = Pal(_colors.Rock);
                    var palette2 = Pal(_colors.RockLight);
                    for (int i = 0; i < 40; i++)
                    {
                        float x = _fordX + (FR(6000 + i) - 0.5f) * 11f;
                        // The stones spread ±5.5 in x around the ford and across the river's full
                        // width plus 1. Each stone is set into the ground at 15% of its size.
                        float z = RiverZ(x) + (FR(6100 + i) - 0.5f) * 2f * (_riverHalf + 1f);
                        float s = 0.25f + FR(6200 + i) * 0.45f;
                        Boulder(fordStones, i % 3 == 0 ? palette2 : palette,
                                OnField(x, z, s * 0.15f), V(s, s * 0.45f, s * 0.8f), 6300 + i);
                    }
                    EmitPalette("Ford stones", fordStones, false, 0f);
                }
            }
            foreach (var pool in _fieldPools)
            {
                // The disc sits 0.30 under the base height, which is 0.25 above the pool's 0.55
                // dip. It reaches 1 unit past the pool radius to cover the blended rim.
                float y = BaseHeight(pool.x, pool.z) - 0.30f;
                const int sides = 16;
                for (int i = 0; i < sides; i++)
                {
                    float a0 = i * Mathf.PI * 2f / sides;
                    float a1 = (i + 1) * Mathf.PI * 2f / sides;
                    float rad = pool.y + 1f;
                    Face(b, SiegeMat.Snow, Vector3.up, V(pool.x, y, pool.z),
                         V(pool.x + Mathf.Cos(a0) * rad, y, pool.z + Mathf.Sin(a0) * rad),
                         V(pool.x + Mathf.Cos(a1) * rad, y, pool.z + Mathf.Sin(a1) * rad));
                }
            }
            if (_field.Coast)
            {
                float s = _field.CoastSide;
                float edge = 60f;
                for (float z = -720f; z < 720f; z += 40f)
                {
                    // The sea is laid as 40-unit strips from 60 units out to 1008 units on the
                    // coast side at SeaLevel. It starts inland of where BaseHeight drops the
                    // ground below the surface.
                    Face(b, SiegeMat.Snow, Vector3.up, V(s * edge, SeaLevel, z), V(s * edge, SeaLevel, z + 40f),
                         V(s * 720f * 1.4f, SeaLevel, z + 40f), V(s * 720f * 1.4f, SeaLevel, z));
                }
            }
            if (b.VertexCount == 0) return;
            var water = FlatMaterial("Field water", Texture2D.whiteTexture, _colors.Water, 0.25f);
            // Every face in the batch is mapped to the one water material here, whatever SiegeMat
            // it was tagged with.
            Retint(Emit("Water", b, Root.transform, false, false), b, m => water);
        }

        void BuildFieldCrossings()
        {
            if (!_field.Bridge) return;

            var b = new Batch();
            float cz = RiverZ(_bridgeX);
            // The deck runs 6.5 units past each bank so that its ends rest on the ground beyond
            // the river cut.
            float halfLen = _riverHalf + 6.5f;
            float halfW = 2.8f;
            if (Stone)
            {
                Block(b, SiegeMat.Fieldstone, V(_bridgeX - halfW, _deckY - 0.7f, cz - halfLen),
                      V(_bridgeX + halfW, _deckY, cz + halfLen), false);
                // Each rail is 0.5 thick and sits inside the deck edge. For s = -1 it spans from
                // the left edge inward, and for s = 1 from the right edge inward.
                foreach (float s in new float[] { -1, 1 })
                    Block(b, SiegeMat.StoneLight,
                        V(_bridgeX + s * halfW - (s > 0 ? 0.5f : 0f), _deckY, cz - BridgeRailHalf),
                        V(_bridgeX + s * halfW + (s < 0 ? 0.5f : 0f), _deckY + 0.9f, cz + BridgeRailHalf), false);
                // The piers run from 1 unit inside one bank to 1 unit inside the other, with a
                // step of max(3, riverHalf - 1). For example, riverHalf 7 gives piers at -6, 0 and
                // 6 from the centre, and riverHalf 3 gives piers at -2 and 1.
                for (float z = cz - _riverHalf + 1.0f; z <= cz + _riverHalf - 1.0f + 0.01f;
                     z += Mathf.Max(3f, (_riverHalf * 2f - 2f) / 2f))
                    Block(b, SiegeMat.Stone, V(_bridgeX - halfW + 0.2f, _deckY - 4.5f, z - 0.9f),
                          V(_bridgeX + halfW - 0.2f, _deckY - 0.7f, z + 0.9f), false);
            }
            else
            {
                // The planks are 0.58 long every 0.6, which leaves 0.02 gaps. The last plank is
                // clipped so it ends at the deck's end.
                for (float z = cz - halfLen; z < cz + halfLen - 0.01f; z += 0.6f)
                    Block(b, SiegeMat.Planks, V(_bridgeX - halfW, _deckY - 0.22f, z),
                          V(_bridgeX + halfW, _deckY, Mathf.Min(cz + halfLen, z + 0.58f)), false);
                foreach (float s in new[] { -1f, 1f })
                {
                    Log(b, SiegeMat.Logs, V(_bridgeX + s * (halfW - 0.2f), _deckY - 0.4f, cz - halfLen),
                        V(_bridgeX + s * (halfW - 0.2f), _deckY - 0.4f, cz + halfLen), 0.28f, 7, true);
                    // At least two posts per side are spread evenly over the rail length. For
                    // example, BridgeRailHalf 6 gives round(12 / 2.4) + 1 = 6 posts, 2.4 apart.
                    for (int i = 0, n = Mathf.Max(2, Mathf.RoundToInt((BridgeRailHalf * 2f) / 2.4f) + 1); i < n; i++)
                    {
                        float z = Mathf.Lerp(cz - BridgeRailHalf, cz + BridgeRailHalf, i / (float)(n - 1));
                        Beam(b, SiegeMat.Timber, V(_bridgeX + s * (halfW - 0.1f), _deckY, z),
                             V(_bridgeX + s * (halfW - 0.1f), _deckY + 1.05f, z), 0.16f, 0.16f);
                    }
                    Beam(b, SiegeMat.Timber,
                         V(_bridgeX + s * (halfW - 0.1f), _deckY + 1.0f, cz - BridgeRailHalf),
                         V(_bridgeX + s * (halfW - 0.1f), _deckY + 1.0f, cz + BridgeRailHalf), 0.12f, 0.14f);
                }
                for (float z = cz - _riverHalf + 1.0f; z <= cz + _riverHalf - 1.0f + 0.01f;
                     z += Mathf.Max(3f, (_riverHalf * 2f - 2f) / 2f))
                    foreach (float s in new[] { -1f, 1f })
                        Log(b, SiegeMat.Logs, V(_bridgeX + s * 1.6f, _deckY - 4.5f, z),
                            V(_bridgeX + s * 1.6f, _deckY - 0.3f, z), 0.26f, 7, false);
            }

            Emit("Bridge", b, Root.transform, true, false);
            // The box is 0.6 tall and centred 0.3 under _deckY, so its top is the deck surface.
            var deck = BoxCollider("Bridge deck",
                V(_bridgeX, _deckY - 0.30f, cz), V(halfW * 2f, 0.6f, halfLen * 2f));
            // Only the deck joins GroundColliders. The rail boxes are made but not added to that
            // list.
            GroundColliders.Add(deck);
            foreach (float s in new float[] { -1, 1 })
                BoxCollider("Bridge rail", V(_bridgeX + s * (halfW - 0.1f), _deckY + 0.55f, cz),
                    V(0.25f, 1.1f, BridgeRailHalf * 2f));
        }

    #endregion

    #region Settlement and camp

        void BuildFieldSettlement()
        {
            // These are two independent flags, so one field can hold both a village and a camp.
            if (_field.Village) BuildFieldVillage();
            if (_field.Camp) BuildFieldCamp();
        }

        bool FieldSpotFree(float x, float z, float radius)
        {
            // A spot is refused in the clear area grown by the radius, within radius + 3 of the
            // river, and on the sea.
            if (InClearArea(x, z, radius) || NearRiver(x, z, radius + 3f) || OnCoastSea(x, z))
                return false;
            if (_fieldRoad.Length > 1 && RoadDistance(x, z) < radius + 4f)
                return false;
            if (Mathf.Abs(x) > 106f || Mathf.Abs(z) > 106f)
                return false;
            // This is a box test against every footprint placed so far, with a 2-unit gap. Each
            // piece placed after a successful check adds its own footprint, so placement order
            // matters.
            foreach (var f in _fieldBlocks)
                if (Mathf.Abs(f.X - x) < f.HalfX + radius + 2f && Mathf.Abs(f.Z - z) < f.HalfZ + radius + 2f)
                    return false;
            foreach (var pad in _fieldPads)
                if (new Vector2(pad.X - x, pad.Z - z).magnitude < pad.Radius + radius + 3f)
                    return false;
            return true;
        }

        void BuildFieldVillage()
        {
            var houses = new Batch();
            var stores = new Batch();
            var fields = new Batch();
            var crops = new Batch();

            foreach (var props in _fieldHouses)
            {
                float x = props.X;
                float z = props.Z;
                float w = props.W;
                float d = props.D;
                float h = props.Height;
                float side = props.Side;
                int i = props.Index;
                float ground = FieldHeight(x, z);
                var b = new Batch();
                // The house is built around the origin in its own batch, then turned ±90° about y
                // to face its side and moved to the ground height at its centre. The ground is not
                // levelled under it.
                House(b, new SiegeRect(-w * 0.5f, w * 0.5f, -d * 0.5f, d * 0.5f), h, 900 + i);
                EmitRotated(houses, b, V(x, ground, z),
                            Quaternion.Euler(0f, side > 0f ? 90f : -90f, 0f));
                // The collider's x and z sizes are d and w, swapped from the house rectangle,
                // because the quarter turn swaps its width and depth.
                BoxCollider("House", V(x, ground + h * 0.5f, z), V(d, h, w));

                // The yard is 2.2 units beyond the house's side face. Its store kind cycles with
                // the index: hay, wood, then barrels.
                var yard = V(x + side * (d * 0.5f + 2.2f), ground, z + (FR(800 + i) - 0.5f) * 3f);
                if (i % 3 == 0) HayStack(stores, yard, i);
                else if (i % 3 == 1) WoodPile(stores, yard, i);
                else Barrels(stores, yard, i);

                float cw = 5f + FR(880 + i) * 3f;
                float cd = 4f + FR(890 + i) * 3f;
                float cx = x + side * (d * 0.5f + 6f + cw + FR(860 + i) * 3f);
                float cz = z + (FR(870 + i) - 0.5f) * 10f;
                // The crop field is only laid within |x| < 102, at least 6 from the river, and
                // clear of other houses and the road. Otherwise it is skipped, not moved.
                if (Mathf.Abs(cx) < 102f && !NearRiver(cx, cz, 6f)
                    && CropSpotFree(cx, cz, cw + 1f, cd + 1f, props))
                    CropField(fields, crops, cx, cz, cw, cd, i);
            }

            Emit("Village houses", houses, Root.transform, true, true);
            Emit("Village stores", stores, Root.transform, true, false);
            PaintUvs(fields, SiegeMat.Mud);
            // Only mud faces get the ground paint. Every other material's mapping returns null.
            Retint(Emit("Village fields", fields, Root.transform, false, false), fields,
                   m => m == SiegeMat.Mud ? GroundPaint(m) : null);
            EmitPalette("Village crops", crops);
        }

        bool CropSpotFree(float x, float z, float hx, float hz, FieldHouse own)
        {
            foreach (var props in _fieldHouses)
            {
                // The owning house is skipped by Index, so a field may sit right beside its own
                // house. A house's D is tested along x and its W along z, which matches the
                // quarter turn its model gets.
                if (props.Index == own.Index) continue;
                if (Mathf.Abs(props.X - x) < hx + props.D * 0.5f + 4f
                    && Mathf.Abs(props.Z - z) < hz + props.W * 0.5f + 4f)
                    return false;
            }
            // With no road, only the house test applies. With a road, the field's larger
            // half-extent plus 2 must clear it.
            return _fieldRoad.Length <= 1
                   || RoadDistance(x, z) >= Mathf.Max(hx, hz) + 2f;
        }

        bool InCrops(float x, float z, float margin)
        {
            // Each entry's x and y give the centre in world x and z, and its z and w give the
            // half-extents. margin widens both.
            foreach (var c in _fieldCrops)
                if (Mathf.Abs(x - c.x) < c.z + margin && Mathf.Abs(z - c.y) < c.w + margin)
                    return true;
            return false;
        }

    #endregion
    }
}
