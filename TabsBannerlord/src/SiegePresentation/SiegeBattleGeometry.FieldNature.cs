/*
 * Scatters the field's natural dressing (clustered groves, boulders, grass, reeds and river
 * fringes) into three batches that are emitted as separate palette meshes. It also holds the
 * helpers that dressing and later field code lean on. These cover building and pool proximity
 * tests, procedural dead and palm trees, tinted material copies, per-tile mesh splitting with
 * retinting, a walkable-ground grid mesh for navigation, lamp and formation spots, and the
 * per-ground colour table. Arena trees and boulders add colliders and footprints to _fieldBlocks,
 * which FieldWalkable and the navigation mesh read afterwards, so dressing must be built before
 * the walkable ground is queried.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TabsBannerlord.SiegePresentation {
    public sealed partial class SiegeBattleGeometry : IDisposable {
        /// <summary>
        /// Placement is deterministic for a given _fieldSeed: every random choice comes from Hash
        /// or FR with fixed offsets, so rebuilding the same field puts every trunk, rock and tuft
        /// in the same spot.
        /// </summary>
        private void BuildFieldNature() {
            // Near trees and rocks share one batch, trees beyond PaintMetres go to a separate
            // distant batch, and grass and pebbles go to the undergrowth batch.
            var trees = new Batch(); var shrubs = new Batch(); var undergrowth = new Batch();
            var c = _colors; bool desert = _field.Ground == FieldGround.Sand;
            float trees0 = Mathf.Clamp01(_field.Trees);

            // Groves: noise-clustered so every field reads as a wood with edges, not as
            // sprinkled forest.
            int trunks = 0;
            // A 7.5 m lattice over ±360 m gives 96 × 96 = 9216 candidate trunks, each jittered
            // inside its cell by a hash scaled with ArchDepth.
            for (float gx = -360f; gx < 360f; gx += 7.5f) {
                for (float gz = -360f; gz < 360f; gz += 7.5f) {
                    int ix = Mathf.RoundToInt(gx), iz = Mathf.RoundToInt(gz);
                    float x = gx + (Hash(ix, iz + _fieldSeed) - 0.5f) * 7.5f * ArchDepth;
                    float z = gz + (Hash(iz, ix + _fieldSeed) - 0.5f) * 7.5f * ArchDepth;
                    bool arena = Mathf.Abs(x) < 110f && Mathf.Abs(z) < 110f;
                    // Low-frequency noise decides where woods are, so neighbouring candidates pass
                    // or fail together and groves get edges instead of an even sprinkle.
                    float patch = SiegeTextures.Fbm((x + HorizonExtent) / 1800f, (z + HorizonExtent) / 1800f, 14, 3, 911 + _fieldSeed % 31);
                    // Outside the arena the density is raised by StoneKeepWall and a 0.25 floor,
                    // so the horizon stays wooded even when the battle area is sparse.
                    float keep = arena ? trees0 : Mathf.Min(1f, trees0 * StoneKeepWall + 0.25f);
                    // Worked case: trees0 = 0.5 inside the arena with patch = 0.6 gives (0.6 −
                    // 0.31 − 0.18) × 3.2 = 0.352, so a candidate survives when its hash is at most
                    // 0.352. Sand ground multiplies the threshold by 0.15.
                    float thresh = Mathf.Clamp01((patch - (1f - keep) * 0.62f - 0.18f) * 3.2f) * (desert ? 0.15f : 1f);
                    // The cap is tested before the increment, so at most 2601 trunks are placed.
                    if (Hash(ix + 7, iz - 3 + _fieldSeed) > thresh || trunks > 2600) continue;
                    // Clearings, river banks, the sea and ground deeper than about −1.1 m stay
                    // free of trees.
                    if (InClearArea(x, z, 3f) || NearRiver(x, z, 2.5f) || OnCoastSea(x, z)
                        || FieldHeight(x, z) < -1.0999999f) continue;
                    if (_fieldRoad.Length > 1 && RoadDistance(x, z) < 5f) continue;
                    if (BlockedByBuilding(x, z, 2f) || InCrops(x, z, 2.5f)) continue;
                    bool inPool = false;
                    // Pools are stored with the radius in y; trees keep 2 m clear of the water's
                    // edge.
                    foreach (var pool in _fieldPools)
                        if (new Vector2(x - pool.x, z - pool.z).magnitude < pool.y + 2f) inPool = true;
                    if (inPool) continue;
                    float r = Mathf.Max(Mathf.Abs(x), Mathf.Abs(z));
                    // The square radius r (the larger of |x| and |z|) trims the wood to a 340 m
                    // square and keeps trees off ground higher than 60 m.
                    if (r > 340f || FieldHeight(x, z) > 60f) continue;
                    // Beyond the road the grove is three times sparser.
                    bool beyondRoad = r > 220f;
                    // The lattice indices are summed and tested mod 3, so only one in three
                    // surviving cells is kept past 220 m. The indices are derived from gx and gz
                    // rather than the jittered x and z, so the pattern stays regular.
                    if (beyondRoad && (Mathf.RoundToInt((gx + 360f) / 7.5f) + Mathf.RoundToInt((gz + 360f) / 7.5f)) % 3 != 0) continue;
                    ++trunks;
                    var at = OnField(x, z, 0f);
                    bool paint = r < PaintMetres;
                    // Heights run from 7 to 14 m from the hash, and distant trees are scaled by
                    // StoneKeepWall.
                    float height = (7f + Hash(ix, iz + 9) * 7f) * (beyondRoad ? StoneKeepWall : 1f);
                    // The last argument picks 2 for arena trees, 1 for other painted trees and 0
                    // for distant ones. The seed ix * 31 + iz varies per lattice point.
                    TabsTree(paint ? trees : shrubs, at, height, ix * 31 + iz, arena ? 2 : (paint ? 1 : 0));
                    // Only arena trees block units. Their 0.5 m footprint is small enough that
                    // BlockedByBuilding ignores it (it skips HalfX ≤ 1), but FieldWalkable still
                    // carves it out of the walkable ground.
                    if (arena) { BoxCollider("Tree", at + V(0f, 2f, 0f), V(ScaffoldHeight, 4f, ScaffoldHeight), null); _fieldBlocks.Add(new FieldFootprint(x, z, 0.5f, 0.5f)); }
                }
            }

            // Pal turns each colour into a palette UV, so rocks reuse a few cells of the shared
            // palette texture.
            var rockN = Pal(c.Rock); var rockDark = Pal(c.RockDark); var rockLight = Pal(c.RockLight);
            var snowCap = Pal(C(0.95f, 0.97f, 1f));
            // Boulders; only the big ones inside the arena get colliders.
            int rocks = Mathf.RoundToInt(6f + 55f * Mathf.Clamp01(_field.Rocks));
            // Boulder candidates fall inside a ±170 m square, tighter than the tree lattice.
            for (int i = 0; i < rocks * 3 && rocks > 0; ++i) {
                float x = (FR(1300 + i) - 0.5f) * 2f * 170f, z = (FR(1700 + i) - 0.5f) * 2f * 170f;
                bool arena = Mathf.Abs(x) < 110f && Mathf.Abs(z) < 110f;
                // Arena boulders draw their size spread from StairGuardFootClear, while outside
                // ones use a fixed 4 m spread added to ArchDepth.
                float r = ArchDepth + FR(2100 + i) * (arena ? StairGuardFootClear : 4f);
                if (InClearArea(x, z, r + 1f) || NearRiver(x, z, r + 1f) || OnCoastSea(x, z) || InCrops(x, z, r + 1f)) continue; // rivers, the sea and tilled ground aren't stony
                // Buildings and the road keep a clearance only inside the arena; outside it rocks
                // may touch them.
                if (arena && (BlockedByBuilding(x, z, r + 2f) || _fieldRoad.Length > 1 && RoadDistance(x, z) < r + 4f)) continue;
                // The boulder is raised by 20% of its radius, and the collider is offset the same
                // way.
                var at = OnField(x, z, r * 0.2f);
                var size = V(r, r * (0.6f + FR(2500 + i) * 0.4f), r * (0.75f + FR(2900 + i) * 0.35f));
                // The i % 3 index cycles light, dark and normal rock so neighbouring boulders
                // differ in tone.
                Boulder(trees, i % 3 == 0 ? rockLight : (i % 3 == 1 ? rockDark : rockN), at, size, i * 17);
                // Every even boulder gets a smaller companion (0.45 scale) offset to one side and
                // partly sunk, which reads as a cluster.
                if (i % 2 == 0) Boulder(trees, rockN, at + V(size.x * ScaffoldHeight, -size.y * 0.3f, size.z * 0.3f), size * 0.45f, i * 17 + 5);
                // On snow a flattened white blob sits at 62% of the boulder's height as a cap.
                if (_field.Ground == FieldGround.Snow) Blob(trees, snowCap, at + V(0f, size.y * 0.62f, 0f), V(size.x * 0.7f, size.y * 0.25f, size.z * 0.65f), i * 17 + 3, false, 0.1f);
                // Only arena boulders wider than 1.1 m collide. Their footprint (0.75r by 0.65r)
                // exceeds 1 m once r > 1.33, after which BlockedByBuilding also treats them as
                // obstacles.
                if (arena && r > 1.1f) {
                    BoxCollider("Boulder", at + V(0f, r * 0.2f, 0f), V(r * 1.3f, r * 1.1f, r * 1.1f), null);
                    _fieldBlocks.Add(new FieldFootprint(x, z, r * 0.75f, r * 0.65f));
                }
            }

            // Grass: tufts, tall reeds along the water, and a scattering of pebbles.
            var tuft = Pal(c.Tuft); var tuftAlt = Pal(c.TuftAlt);
            var reed = Pal(_field.Ground == FieldGround.Snow ? C(0.78f, 0.7f, 0.48f) : C(0.62f, 0.7f, 0.34f));
            // Desert fields get far less grass (600) and snow fields 1800, against 7000 elsewhere.
            int grasses = desert ? 600 : _field.Ground == FieldGround.Snow ? 1800 : 7000;
            for (int i = 0; i < grasses; ++i) {
                // Grass covers ±140 m only, just past the ±110 m arena.
                float x = (FR(3000 + i) - 0.5f) * 2f * 140f, z = (FR(4400 + i) - 0.5f) * 2f * 140f;
                // Points inside the river band are dropped when the ground lies 0.35 m or more
                // below the water, except in the 6 m window around a ford, where tufts may grow on
                // the crossing.
                if (NearRiver(x, z, 4f) && !(_field.Ford && Mathf.Abs(x - _fordX) < 6f)
                    && FieldHeight(x, z) < RiverWater(x) - 0.35f) continue; // bed: hold nothing below the water
                bool inPool = false;
                // Here the test uses the pool radius minus 0.5 m, so tufts may grow right up to
                // and just inside the pool rim, unlike trees.
                foreach (var pool in _fieldPools) if (new Vector2(x - pool.x, z - pool.z).magnitude < pool.y - 0.5f) inPool = true;
                if (inPool || OnCoastSea(x, z) || FieldHeight(x, z) < -1.8f) continue;
                if (_fieldRoad.Length > 1 && RoadDistance(x, z) < 3f) continue;
                if (InCrops(x, z, 0.5f)) continue;
                var at = OnField(x, z, -0.05f);
                // Shore points (within 5 m of the river or in the band PoolEdge reports) get the
                // reed colour, taller clumps of 1.3–2.0 m, and 7 instead of 5 as the last
                // argument.
                bool shore = NearRiver(x, z, 5f) || PoolEdge(x, z);
                // About 6% of the surviving points become small pebbles instead of grass clumps.
                if (Hash(i, 973) < 0.94f)
                    GrassClump(undergrowth, shore ? reed : (Hash(i, 975) < 0.5f ? tuft : tuftAlt),
                        at, shore ? 1.3f + Hash(i, 974) * 0.7f : ScaffoldHeight + Hash(i, 974) * 0.5f, i, shore ? 7 : 5);
                else
                    Boulder(undergrowth, rockN, at + V(0f, 0.08f, 0f), V(0.3f + Hash(i, 977) * 0.4f, 0.2f + Hash(i, 978) * 0.2f, 0.3f + Hash(i, 979) * 0.35f), i);
            }
            // A ring of reeds around every pool.
            int ring = 0;
            foreach (var pool in _fieldPools) {
                // The ring counter runs across all pools, so every reed in every ring gets a
                // distinct seed from 7000 upward.
                for (int i = 0; i < 26; ++i, ++ring) {
                    // Each of the 26 reeds sits in its own 1/26 slice of the circle with a hashed
                    // angle inside it. For hash values in 0–1 the distance varies from 0.75 m
                    // inside to 1.75 m outside the pool radius.
                    float a = (i + Hash(i, ring)) * Mathf.PI * 2f / 26f, reach = pool.y + (Hash(ring, 41) - 0.3f) * 2.5f;
                    var at = OnField(pool.x + Mathf.Cos(a) * reach, pool.z + Mathf.Sin(a) * reach, -0.05f);
                    GrassClump(undergrowth, reed, at, StoneKeepWall + Hash(ring, 42) * ArchDepth, 7000 + ring, 7);
                }
            }
            // Tall grass fringes both banks along the river.
            if (_field.River) {
                // Of 260 candidates spread along ±PaintMetres of river, each goes to a random
                // bank.
                for (int i = 0; i < 260; ++i) {
                    float x = (FR(5000 + i) - 0.5f) * 2f * PaintMetres;
                    float side = FR(5300 + i) < 0.5f ? -1 : 1;
                    // The ford window is wider here (8 m) than the 6 m used for grass, so the
                    // approach to the crossing stays open too.
                    if (_field.Ford && Mathf.Abs(x - _fordX) < 8f) continue; // the crossing is open ground
                    if (_field.Bridge && Mathf.Abs(x - _bridgeX) < 5f) continue; // under the bridge
                    // The clumps start 2.5 m past the river's half width and spread outward by up
                    // to StairGuardFootClear, following RiverZ so they bend with the river.
                    float z = RiverZ(x) + side * (_riverHalf + 2.5f + FR(5600 + i) * StairGuardFootClear);
                    var at = OnField(x, z, -0.05f);
                    GrassClump(undergrowth, i % 3 == 0 ? tuftAlt : reed, at, 1.2f + FR(5900 + i) * ScaffoldHeight, 8000 + i, 7);
                }
            }

            // Only the near woodland is emitted with shadows enabled; the distant and undergrowth
            // batches are not.
            EmitPalette("Woodland", trees, true, 120f);
            EmitPalette("Distant woodland", shrubs, false, 180f);
            EmitPalette("Undergrowth", undergrowth, false, 80f);
        }

        // ----------------------------------------------------------------- headway

        /// Splits a batch into square tiles of the given size, one mesh each, and
        /// retints every tile through <paramref name="pick"/> when one is given.
        private void EmitTiles(string name, Batch batch, float tile, bool shadows, Func<SiegeMat, Material> pick = null) {
            // An empty batch creates no child object at all.
            if (batch.VertexCount == 0 && batch.Props.Count == 0) return;
            var group = Child(name, Root.transform);
            // Props are placed once under the group; only the triangle geometry is split into
            // tiles.
            PlaceProps(batch, group.transform, shadows);
            var byTile = new Dictionary<long, Batch>();
            // The part index doubles as the SiegeMat value, so each tile batch keeps the material
            // split of the source.
            for (int p = 0; p < batch.Parts.Length; ++p) { var part = batch.Parts[p]; if (part == null) continue;
                // Vertices are read in threes as independent triangles. Any leftover vertices past
                // the last full triple are skipped.
                for (int t = 0; t + 2 < part.Vertices.Count; t += 3) {
                    var centroid = (part.Vertices[t] + part.Vertices[t + 1] + part.Vertices[t + 2]) / 3f;
                    // Each triangle goes to the tile holding its centroid, so triangles are never
                    // cut at tile borders. Example with tile = 60: a centroid at x = −5, z = 130
                    // gives floor indices −1 and 2, and key (−1 << 32) ^ 2. The z index is cast to
                    // uint so its sign bits cannot spill into the high half.
                    long key = ((long)Mathf.FloorToInt(centroid.x / tile) << 32) ^ (uint)Mathf.FloorToInt(centroid.z / tile);
                    if (!byTile.TryGetValue(key, out var b)) byTile[key] = b = new Batch();
                    b.Tri((SiegeMat)p, part.Vertices[t], part.Vertices[t + 1], part.Vertices[t + 2], part.Normals[t], part.Normals[t + 1], part.Normals[t + 2], part.Uvs[t], part.Uvs[t + 1], part.Uvs[t + 2]); } }
            {
                // Tile objects are named with a running counter in dictionary order, not by their
                // grid position.
                int row = 0; foreach (var b in byTile.Values) { var go = Emit(name + " " + row++, b, group.transform, shadows, false); if (pick != null) Retint(go, b, pick); }
            }
        }

        /// <summary>
        /// PoolEdge reports a band from 0.5 m inside to 2.5 m outside any pool's radius, which is
        /// the strip BuildFieldNature treats as shore for reeds.
        /// </summary>
        private bool PoolEdge(float x, float z) {
            foreach (var pool in _fieldPools) {
                float d = new Vector2(x - pool.x, z - pool.z).magnitude;
                if (d > pool.y - 0.5f && d < pool.y + 2.5f) return true;
            }
            return false;
        }

        /// <summary>
        /// Footprints with HalfX of 1 or less (arena trees, small boulders) are ignored here, so
        /// only buildings and large blocks push other dressing away. Pads are tested as circles,
        /// blocks as axis-aligned rectangles, each grown by the margin.
        /// </summary>
        private bool BlockedByBuilding(float x, float z, float margin) {
            foreach (var b in _fieldBlocks)
                if (b.HalfX > 1f && Mathf.Abs(b.X - x) < b.HalfX + margin && Mathf.Abs(b.Z - z) < b.HalfZ + margin) return true;
            foreach (var pad in _fieldPads)
                if (new Vector2(pad.X - x, pad.Z - z).magnitude < pad.Radius + margin) return true;
            return false;
        }

        /// <summary>
        /// The trunk starts 0.3 m underground so it never shows a gap on sloped ground, and it
        /// leans up to ±0.3 m at three quarters of the full height.
        /// </summary>
        private static void DeadTree(Batch b, Vector3 p, float height, int seed) {
            Log(b, SiegeMat.Bark, p + V(0f, -0.3f, 0f), p + V((Hash(seed, 1) - 0.5f) * 0.6f, height * 0.75f, (Hash(seed, 2) - 0.5f) * 0.6f), 0.2f + height * 0.012f, 6, false, null);
            // The four branches leave at 35%, 47%, 59% and 71% of the height, roughly a quarter
            // turn apart with a hashed offset. Their thickness steps down from StoneGap + 0.06 to
            // StoneGap.
            for (int i = 0; i < 4; ++i) {
                float a = (i + Hash(i, seed)) * Mathf.PI * 0.5f;
                float y = height * (0.35f + 0.12f * i);
                var from = p + V(0f, y, 0f);
                var to = from + V(Mathf.Cos(a) * height * 0.28f, height * (0.12f + 0.1f * Hash(i, seed + 4)), Mathf.Sin(a) * height * 0.28f);
                Log(b, SiegeMat.Bark, from, to, StoneGap + 0.02f * (3 - i), 5, false, null);
            }
        }

        private static void PalmTree(Batch b, Vector3 p, float height, int seed) {
            // The lean direction is normalised and then scaled to 18% of the height, so every palm
            // bends by the same amount whatever its hash.
            var lean = V((Hash(seed, 1) - 0.5f) * 2f, 0f, (Hash(seed, 2) - 0.5f) * 2f).normalized * height * 0.18f;
            var top = p + V(0f, -0.3f, 0f);
            for (int s = 1; s <= 4; ++s) {
                float t = s / 4f;
                // The offset grows with t², so the trunk starts upright and curves more toward the
                // crown. The radius tapers from 0.2 toward 0.08 across the four segments.
                var next = p + V(0f, height * t, 0f) + lean * t * t;
                Log(b, SiegeMat.Bark, top, next, 0.2f - 0.03f * t, 6, false, null);
                top = next;
            }
            // Fronds, two-sided.
            for (int i = 0; i < 7; ++i) {
                float a = (i + Hash(i, seed)) * Mathf.PI * 2f / 7f;
                var dir = V(Mathf.Cos(a), 0f, Mathf.Sin(a));
                var side = Vector3.Cross(Vector3.up, dir) * ArchRing;
                var mid = top + dir * 1.8f + V(0f, 0.35f, 0f);
                var tip = top + dir * 3.4f + V(0f, -0.9f, 0f);
                b.Tri(SiegeMat.Foliage, top, mid + side, mid - side);
                b.Tri(SiegeMat.Foliage, top, mid - side, mid + side);
                b.Tri(SiegeMat.Foliage, mid - side, mid + side, tip);
                b.Tri(SiegeMat.Foliage, mid + side, mid - side, tip);
            }
        }

        /// <summary>
        /// Returns a new material rather than editing the shared one, so tinting one field never
        /// changes the base SiegeMat materials. Every copy is recorded in _fieldMaterials, and
        /// DisposeField destroys them.
        /// </summary>
        private Material FieldTint(SiegeMat mat, Color tint, float smoothness, bool reflections = true) {
            var shader = _fieldShader;
            var source = _materials[(int)mat];
            // If no field shader is set, the copy falls back to the source material's shader.
            if (shader == null && source != null) shader = source.shader;
            var m = new Material(shader) { name = "Field " + mat + " tint", hideFlags = HideFlags.DontSave };
            // The texture is read from whichever of _MainTex or _BaseMap the source has, then
            // written under both names below. This lets a built-in style shader and a URP style
            // shader both pick it up.
            Texture tex = source != null && source.HasProperty("_MainTex") ? source.GetTexture("_MainTex")
                : source != null && source.HasProperty("_BaseMap") ? source.GetTexture("_BaseMap") : null;
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tint);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            // Reflections are switched off through both the float properties and the keywords,
            // which covers shaders that use either mechanism.
            if (!reflections) {
                if (m.HasProperty("_GlossyReflections")) m.SetFloat("_GlossyReflections", 0f);
                if (m.HasProperty("_EnvironmentReflections")) m.SetFloat("_EnvironmentReflections", 0f);
                m.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
                m.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
            }
            _fieldMaterials.Add(m);
            return m;
        }

        private static void Retint(GameObject go, Batch batch, Func<SiegeMat, Material> pick) {
            var renderer = go == null ? null : go.GetComponent<MeshRenderer>();
            if (renderer == null) return;
            // Material slots are counted only for parts with vertices, in SiegeMat order, so the
            // slots must match the non-empty parts of the batch one to one. A null from pick
            // leaves that slot's material in place.
            var materials = renderer.sharedMaterials;
            for (int slot = 0, p = 0; p < batch.Parts.Length && slot < materials.Length; ++p) {
                var part = batch.Parts[p];
                if (part == null || part.Vertices.Count == 0) continue;
                var m = pick((SiegeMat)p);
                if (m != null) materials[slot] = m;
                ++slot;
            }
            // The edited array is assigned back, because changing the array read from
            // sharedMaterials does not by itself update the renderer.
            renderer.sharedMaterials = materials;
        }

        /// The field's walkable ground as a grid mesh: cells that are walkable with the
        /// given margin and not too steep.
        public Mesh FieldNavMesh(float margin, out int cells) {
            float half = 116f;
            float step = 3.75f;
            // With half = 116 and step = 3.75, n = floor(232 / 3.75) = 61 cells per side, and x0 =
            // −114.375.
            int n = Mathf.FloorToInt(half * 2f / step);
            float x0 = -n * step * 0.5f;
            if (_field.Bridge) {
                // Line a column of cell centres up with the bridge.
                float shift = Mathf.Repeat(_bridgeX - (x0 + step * 0.5f), step);
                if (shift > step * 0.5f) shift -= step;
                x0 += shift;
            }
            float z0 = -n * step * 0.5f;
            var heights = new float[n + 1, n + 1];
            for (int ix = 0; ix <= n; ++ix)
                for (int iz = 0; iz <= n; ++iz) {
                    float x = x0 + ix * step, z = z0 + iz * step;
                    // Corners over the bridge take the deck height plus its rise, measured from
                    // the river centre at the bridge, instead of the terrain under the water.
                    heights[ix, iz] = OnBridge(x, z, 0f) ? _deckY + BridgeRise(z - RiverZ(_bridgeX)) : FieldHeight(x, z);
                }
            var index = new int[n + 1, n + 1];
            for (int ix = 0; ix <= n; ++ix)
                for (int iz = 0; iz <= n; ++iz) index[ix, iz] = -1;
            var vertices = new List<Vector3>();
            // Vertices are created lazily and indexed once, so only corners of accepted cells
            // enter the mesh and neighbouring cells share them.
            int At(int ix, int iz) {
                if (index[ix, iz] < 0) {
                    index[ix, iz] = vertices.Count;
                    vertices.Add(V(x0 + ix * step, heights[ix, iz], z0 + iz * step));
                }
                return index[ix, iz];
            }
            var triangles = new List<int>();
            cells = 0;
            for (int ix = 0; ix < n; ++ix)
                for (int iz = 0; iz < n; ++iz) {
                    float cx = x0 + (ix + 0.5f) * step, cz = z0 + (iz + 0.5f) * step;
                    // Walkability is tested at the cell centre only, with the caller's margin.
                    if (!FieldWalkable(cx, cz, margin)) continue;
                    float low = Mathf.Min(Mathf.Min(heights[ix, iz], heights[ix + 1, iz]), Mathf.Min(heights[ix, iz + 1], heights[ix + 1, iz + 1]));
                    float high = Mathf.Max(Mathf.Max(heights[ix, iz], heights[ix + 1, iz]), Mathf.Max(heights[ix, iz + 1], heights[ix + 1, iz + 1]));
                    // A cell is dropped when its four corners differ by more than 2.4 m, a spread
                    // of 0.64 m per metre over the 3.75 m cell.
                    if (high - low > 2.4f) continue;
                    int a = At(ix, iz), b = At(ix + 1, iz), c = At(ix + 1, iz + 1), d = At(ix, iz + 1);
                    // The two triangles per cell are wound so that, seen from above, they run
                    // clockwise, which is Unity's front-face order, so the mesh faces up.
                    triangles.Add(a); triangles.Add(d); triangles.Add(c);
                    triangles.Add(a); triangles.Add(c); triangles.Add(b);
                    ++cells;
                }
            // The vertex count is checked after the whole grid is built and throws rather than
            // trimming, so callers need a larger margin or fewer walkable cells to stay under
            // 4095.
            if (vertices.Count > 4095)
                throw new InvalidOperationException("Field navigation has " + vertices.Count + " vertices; TABS's pathfinding holds at most " + 4095 + " in one tile.");
            var mesh = new Mesh { name = "Bannerlord field walkable ground (margin " + margin.ToString("0.0") + ")" };
            if (vertices.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        private bool OnBridge(float x, float z, float margin) {
            // The deck width is shrunk by 0.4 m plus the margin, and the deck runs 3 m past the
            // bridge half-length at both ends to reach the banks.
            return _field.Bridge && Mathf.Abs(x - _bridgeX) < BridgeInnerHalf - 0.4f - margin && Mathf.Abs(z - RiverZ(_bridgeX)) < _bridgeHalf + 3f;
        }

        /// True where a unit can stand on the field, keeping the given margin.
        public bool FieldWalkable(float x, float z, float margin) {
            // The deck test comes first because the deck lies inside the river band and the
            // parapet box, both of which would otherwise reject it.
            if (OnBridge(x, z, margin)) return true;
            if (_field.Bridge && Mathf.Abs(x - _bridgeX) < BridgeOuterHalf + 0.3f + margin && Mathf.Abs(z - RiverZ(_bridgeX)) < _bridgeHalf + 0.5f + margin) return false; // the parapets' structure is on both sides
            // The river band widens by only half the margin. Inside a ford the band is open, but
            // the 7 m window shrinks as the margin grows.
            if (_field.River && Mathf.Abs(z - RiverZ(x)) < _riverHalf + 1f + margin * 0.5f && !(_field.Ford && Mathf.Abs(x - _fordX) < 7f - margin)) return false;
            if (_field.Coast && FieldHeight(x, z) < -1.7499999f) return false;
            // Unlike BlockedByBuilding, every footprint counts here, including small tree and
            // boulder ones, each grown by the margin plus 0.6 m.
            foreach (var b in _fieldBlocks) if (Mathf.Abs(b.X - x) < b.HalfX + margin + 0.6f && Mathf.Abs(b.Z - z) < b.HalfZ + margin + 0.6f) return false;
            return true;
        }

        // ----------------------------------------------------------------- field

        /// Destroys the field's materials and clears everything built for it.
        private void DisposeField() {
            // Materials are destroyed before the list is cleared, since the list holds the only
            // record of the copies FieldTint made.
            foreach (var material in _fieldMaterials) DestroyOwned(material);
            _fieldMaterials.Clear();
            DisposeFieldStyle();
            _fieldBlocks.Clear(); _fieldPads.Clear(); _fieldPools.Clear(); _fieldHouses.Clear(); _fieldWalls.Clear(); _fieldCrops.Clear();
            // Setting _field to null is what makes FieldLampSpots return an empty list after
            // disposal.
            _field = null;
        }

        /// Where the field's lamps go: beside every house and above the camp.
        public List<Vector3> FieldLampSpots() {
            var spots = new List<Vector3>();
            if (_field == null) return spots;
            // Each lamp sits beside its house on the side away from h.Side, half the house depth
            // plus 1.2 m out, raised StairGuardFootClear above the ground.
            foreach (var h in _fieldHouses) spots.Add(V(h.X - h.Side * (h.D * 0.5f + 1.2f), FieldHeight(h.X, h.Z) + StairGuardFootClear, h.Z));
            // _campAt stores the camp's ground position with z in its y component.
            if (_field.Camp) spots.Add(V(_campAt.x, FieldHeight(_campAt.x, _campAt.y) + StoneKeepWall, _campAt.y));
            return spots;
        }

        /// Where each side forms up on the field.
        public Vector3 FieldZoneCenter(bool attacker) {
            // The attacking side forms up 46 m toward −z and the defending side 46 m toward +z, at
            // ground height on the centre line.
            float z = attacker ? -46f : 46f;
            return V(0f, FieldHeight(0f, z), z);
        }

        // -------------------------------------------------------------------

        private void UseSiegeLook() {
            // The siege look only chooses between snow and grass ground; the other ground types
            // are not reached from here.
            _look = new FieldBuildOptions { Ground = _options.Snow ? FieldGround.Snow : FieldGround.Grass, Style = _options.Style };
            _colors = ColorsFor(_look);
        }

        private static Color C(float r, float g, float b) { return new Color(r, g, b, 1); }

        /// The field's hues by its ground and flavour.
        private FieldColors ColorsFor(FieldBuildOptions o) {
            // The grass palette is the default. The ground switch overrides only some fields, so
            // anything it leaves alone keeps the grass colour (snow rocks, for example, stay the
            // grass rock colours).
            var f = new FieldColors {
                Ground = C(0.56f, 0.72f, 0.31f), GroundAlt = C(0.63f, 0.77f, 0.35f), Tuft = C(0.68f, 0.84f, 0.39f), TuftAlt = C(0.61f, 0.78f, 0.35f),
                Leaves = C(0.63f, 0.77f, 0.35f), LeavesDark = C(ArchRing, 0.7f, 0.31f), LeavesLight = C(0.72f, 0.83f, 0.41f), Trunk = C(0.52f, 0.36f, 0.25f),
                Conifer = C(0.48f, 0.63f, 0.33f), Rock = C(0.6f, 0.61f, 0.73f), RockDark = C(0.53f, 0.54f, 0.66f), RockLight = C(0.68f, 0.69f, ScaffoldHeight),
                Road = C(0.7f, 0.52f, 0.33f), RoadAlt = C(0.66f, 0.49f, 0.31f), Water = C(0.4f, 0.82f, 0.84f)
            };
            switch (o.Ground) {
            case FieldGround.Snow:
                f.Ground = C(TabsBridgeRise, 0.95f, 0.99f); f.GroundAlt = C(0.86f, 0.89f, 0.97f); f.Tuft = C(0.82f, 0.73f, 0.5f); f.TuftAlt = C(0.74f, 0.66f, 0.46f);
                f.Conifer = C(0.36f, 0.52f, 0.4f); f.Leaves = C(0.52f, 0.64f, 0.4f); f.LeavesDark = C(0.44f, 0.57f, 0.36f); f.LeavesLight = C(0.6f, 0.7f, 0.46f);
                f.Road = C(0.64f, 0.54f, 0.44f); f.RoadAlt = C(0.58f, 0.49f, 0.4f); f.Water = C(0.42f, 0.74f, 0.86f);
                break;
            case FieldGround.Sand:
                f.Ground = C(TabsBridgeRise, 0.81f, 0.56f); f.GroundAlt = C(0.89f, 0.75f, 0.49f); f.Tuft = C(0.78f, 0.72f, 0.42f); f.TuftAlt = C(0.7f, 0.64f, 0.36f);
                f.Rock = C(ScaffoldHeight, 0.67f, 0.52f); f.RockDark = C(0.72f, 0.59f, 0.45f); f.RockLight = C(0.86f, 0.74f, 0.58f);
                f.Road = C(ScaffoldHeight, 0.64f, 0.42f); f.RoadAlt = C(0.76f, 0.6f, 0.4f);
                f.Leaves = C(0.52f, 0.68f, 0.3f);
                break;
            case FieldGround.Swamp:
                f.Ground = C(0.46f, 0.59f, 0.31f); f.GroundAlt = C(0.53f, 0.63f, 0.33f); f.Tuft = C(0.56f, 0.67f, 0.34f); f.TuftAlt = C(0.48f, 0.6f, 0.3f);
                f.Water = C(0.4f, 0.64f, 0.56f); f.Leaves = C(0.5f, 0.62f, 0.3f); f.LeavesDark = C(0.42f, ArchRing, 0.27f);
                break;
            case FieldGround.Ash:
                f.Ground = C(0.39f, 0.36f, 0.39f); f.GroundAlt = C(0.45f, 0.41f, 0.43f); f.Tuft = C(0.58f, 0.5f, 0.38f); f.TuftAlt = C(0.5f, 0.43f, 0.34f);
                f.Rock = C(0.31f, 0.29f, 0.34f); f.RockDark = C(0.26f, 0.24f, 0.29f); f.RockLight = C(0.37f, 0.35f, 0.4f);
                f.Trunk = C(0.3f, 0.25f, 0.23f); f.Road = C(0.52f, 0.44f, 0.4f); f.RoadAlt = C(0.47f, 0.4f, 0.37f);
                break;
            }
            // Flavour is applied after ground. Golden and Autumn recolour only grass fields, while
            // Sakura always changes leaves and trunk and touches the ground colours only on grass.
            switch (o.Flavor) {
            case FieldFlavor.Golden:
                if (o.Ground == FieldGround.Grass) {
                    f.Ground = C(0.79f, 0.74f, 0.4f); f.GroundAlt = C(0.85f, 0.79f, 0.46f);
                    f.Tuft = C(0.91f, ScaffoldHeight, 0.44f); f.TuftAlt = C(0.83f, 0.72f, 0.38f);
                    f.Leaves = C(0.63f, 0.71f, 0.34f); f.LeavesDark = C(ArchRing, 0.64f, 0.3f); f.LeavesLight = C(0.71f, 0.77f, 0.39f);
                    f.Conifer = C(0.5f, 0.6f, 0.31f);
                }
                break;
            case FieldFlavor.Autumn:
                if (o.Ground == FieldGround.Grass) {
                    f.Ground = C(0.76f, 0.72f, 0.38f); f.GroundAlt = C(0.82f, 0.75f, 0.41f);
                    f.Tuft = C(ArchDepth, 0.64f, 0.3f); f.TuftAlt = C(0.84f, ArchRing, 0.27f);
                    f.Leaves = C(0.96f, 0.56f, 0.28f); f.LeavesDark = C(ArchDepth, 0.4f, 0.26f); f.LeavesLight = C(0.98f, 0.76f, 0.35f);
                    f.Trunk = C(TabsBridgeRise, 0.91f, 0.88f);
                }
                break;
            case FieldFlavor.Sakura:
                f.Leaves = C(0.87f, 0.73f, TabsBridgeRise); f.LeavesDark = C(ScaffoldHeight, 0.66f, ArchDepth); f.LeavesLight = C(TabsBridgeRise, ScaffoldHeight, 0.95f);
                f.Trunk = C(0.47f, 0.32f, 0.24f);
                if (o.Ground == FieldGround.Grass) {
                    f.Ground = C(ArchRing, 0.75f, 0.36f);
                    f.GroundAlt = C(0.63f, ScaffoldHeight, 0.41f);
                    f.Tuft = C(0.62f, 0.84f, 0.42f); f.TuftAlt = C(0.54f, 0.76f, 0.37f);
                }
                break;
            }
            return f;
        }

        private Vector2 Pal(Color c) {
            // The colour is keyed by its 8-bit RGB, so colours that round to the same bytes share
            // one palette cell.
            Color32 c32 = c; int key = (c32.r << 16) | (c32.g << 8) | c32.b;
            if (!_paletteIndex.TryGetValue(key, out int i)) {
                // When the palette is full, new colours are not stored and map to the last cell,
                // taking whatever colour that cell already holds.
                i = Mathf.Min(_paletteColors.Count, _paletteSide * _paletteSide - 1);
                if (_paletteColors.Count < _paletteSide * _paletteSide) { _paletteColors.Add(c); _paletteIndex[key] = i; }
            }
            // Returns the centre of cell i in a _paletteSide × _paletteSide grid. Example with
            // side 8 and i = 10: u = (2 + 0.5) / 8 = 0.3125 and v = (1 + 0.5) / 8 = 0.1875.
            return new Vector2((i % _paletteSide + 0.5f) / _paletteSide, (i / _paletteSide + 0.5f) / _paletteSide);
        }
    }
}
