/*
 * Builds the scenery of an open battlefield (crop plots, an outlaw camp, ruined walls, woods,
 * boulders, grass and reeds) into batches emitted as meshes, and answers walkability queries and
 * builds a walkable-ground mesh for pathfinding. Placement steps record what they lay down in
 * shared lists (_fieldBlocks, _fieldCrops, _fieldPools, _fieldPads), and later steps read them
 * through BlockedByBuilding, InCrops, PoolEdge and FieldWalkable to keep clear. Anything recorded
 * after a step has run is not avoided by that step. Materials made by FieldTint are kept in
 * _fieldMaterials until DisposeField destroys them and clears every list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        /// <summary>
        /// Lays a mud patch one metre wider than the crop on each side, fills it with a grid of
        /// crop clumps, and fences the two sides facing along x with stakes and a rail. The
        /// enlarged rectangle is recorded so later scatter can keep out of it.
        /// </summary>
        private void CropField(Batch b, Batch crop, float x, float z, float hx, float hz, int seed)
        {
            // Stored as (centre x, centre z, half x, half z), with the same one-metre margin as
            // the mud patch.
            _fieldCrops.Add(new Vector4(x, z, hx + 1f, hz + 1f));
            FieldPatch(b, SiegeMat.Mud, x, z, hx + 1f, hz + 1f, 1200 + seed);
            // Snow fields use one straw colour; otherwise even seeds give golden wheat and odd
            // seeds a greener crop, so plots with consecutive seeds alternate.
            Color wheat = _field.Ground == FieldGround.Snow ? C(0.8f, 0.7f, 0.48f)
                : seed % 2 == 0 ? C(0.95f, 0.8f, 0.42f) : C(0.66f, 0.78f, 0.36f);
            Vector2 cropColor = Pal(wheat);
            // Clumps sit 1.1 m apart in x and 1.3 m apart in z; for hx = 5 the columns run x-5,
            // x-3.9, … up to x+4.9, about ten in all.
            for (float px = x - hx; px <= x + hx; px += 1.1f)
            {
                for (float pz = z - hz; pz <= z + hz; pz += 1.3f)
                {
                    // Height is 0.8 plus up to 0.3 times a hash of the position quantised to a
                    // third of a metre, so the same plot always grows the same way. The clump is
                    // sunk 0.05 m into the ground.
                    GrassClump(crop, cropColor, OnField(px, pz, -0.05f),
                        0.8f + Hash((int)(px * 3f), (int)(pz * 3f)) * 0.3f, (int)(px * 7f + pz * 13f), 6);
                }
            }
            // Palisade stakes down both sides of the crop, with rails tying them together.
            foreach (float side in new[] { -1f, 1f })
            {
                // Stakes stand 0.8 m outside the crop edge, 1.1 m tall, every 2.2 m, starting 0.6
                // m before the plot's near end.
                for (float pz = z - hz - 0.6f; pz <= z + hz + 0.6f; pz += 2.2f)
                {
                    Beam(b, SiegeMat.Timber, OnField(x + side * (hx + 0.8f), pz, 0f),
                        OnField(x + side * (hx + 0.8f), pz, 1.1f), 0.1f, 0.1f);
                }
                // One rail at 0.85 m runs the full length of each stake row.
                Beam(b, SiegeMat.Timber, OnField(x + side * (hx + 0.8f), z - hz - 0.6f, 0.85f),
                    OnField(x + side * (hx + 0.8f), z + hz + 0.6f, 0.85f), 0.07f, 0.09f);
            }
        }
        /// <summary>
        /// Places the camp at _campAt, whose y component holds the world z. Every piece stands at
        /// the ground height of the camp centre, not at its own spot.
        /// </summary>
        private void BuildFieldCamp()
        {
            float ax = _campAt.x, az = _campAt.y;
            float gy = FieldHeight(ax, az);
            Batch b = new Batch();
            Campfire(b, V(ax, gy, az), 3);
            int tents = 4 + (int)(FR(951) * 3f);
            for (int i = 0; i < tents; i++)
            {
                // Spreads the tents over an arc from -0.1π to 1.1π. With 4 tents the angles are
                // -0.1π, 0.3π, 0.7π and 1.1π. Max(1, …) keeps a single tent from dividing by zero.
                float a = Mathf.PI * (-0.1f + 1.2f * i / Mathf.Max(1, tents - 1));
                // The arc is an ellipse 15 m wide in x and 10 m deep in z, shifted 1 m toward +z.
                float tx = ax + Mathf.Cos(a) * 15f, tz = az + Mathf.Sin(a) * 10f + 1f;
                Batch t = new Batch();
                // Built at the origin in its own batch so EmitRotated can turn the whole tent
                // before adding it to the camp.
                Tent(t, Vector3.zero, -1f);
                // Bearing from the tent to the camp centre in degrees; the tent is turned half a
                // turn beyond it.
                float face = Mathf.Atan2(ax - tx, az - tz) * Mathf.Rad2Deg;
                EmitRotated(b, t, V(tx, gy, tz), Quaternion.Euler(0f, face + 180f, 0f));
                // The collider is raised by half its 3.2 m height so its base rests on the ground.
                BoxCollider("Tent", V(tx, gy + 1.6f, tz), V(5.2f, 3.2f, 5.2f), null);
                // A 3.4 m half footprint is wider than the collider's 2.6 m half width, and with
                // HalfX above 1 it counts in BlockedByBuilding.
                _fieldBlocks.Add(new FieldFootprint(tx, tz, 3.4f, 3.4f));
            }
            Barrels(b, V(ax - 6f, gy, az - 3f), 7);
            Crates(b, V(ax + 6f, gy, az - 2.5f), 8);
            WoodPile(b, V(ax + 2f, gy, az + 6f), 9);
            FlagPole(b, V(ax, gy, az + 11f), 6.5f, 1.4f, Vector3.back);
            foreach (float side in new[] { -1f, 1f })
            {
                // Two stake rows, 8 m long, 21 m to either side of the centre and 6 m toward -z.
                SiegeRect row = new SiegeRect(ax + side * 21f - 4f, ax + side * 21f + 4f, az - 7f, az - 5f);
                Batch s = new Batch();
                // Built around the origin so it can be yawed by ±20° when emitted.
                StakeBarricade(s, new SiegeRect(-4f, 4f, -1f, 1f));
                EmitRotated(b, s, V(row.CenterX, gy, row.CenterZ),
                    Quaternion.Euler(0f, side * 20f, 0f));
                BoxCollider("Stakes", V(row.CenterX, gy + 0.9f, row.CenterZ), V(8f, 1.8f, 1.6f), null);
                _fieldBlocks.Add(new FieldFootprint(row.CenterX, row.CenterZ, 4.2f, 1.2f));
            }
            Emit("Outlaw camp", b, Root.transform, true, true);
        }
        /// <summary>
        /// Turns each recorded wall into stacked 0.5 m courses that shorten unevenly toward the
        /// top, a collider over its full height, and four fieldstones at its foot. With no walls
        /// nothing is emitted.
        /// </summary>
        private void BuildFieldRuins()
        {
            if (_fieldWalls.Count == 0)
            {
                return;
            }
            Batch b = new Batch();
            foreach (FieldWall w in _fieldWalls)
            {
                float x = w.X, z = w.Z, len = w.Length, height = w.Height;
                bool ax = w.AlongX;
                int seed = w.Index;
                // Walls are 0.9 m thick; AlongX decides which axis gets the length.
                float hx = ax ? len * 0.5f : 0.45f, hz = ax ? 0.45f : len * 0.5f;
                // The base sits 0.3 m below the lower of the two corner heights so the wall does
                // not float on a slope.
                float bottom = Mathf.Min(FieldHeight(x - hx, z - hz), FieldHeight(x + hx, z + hz)) - 0.3f;
                // Rubble: blocks fall away along the wall with gaps.
                int blocks = Mathf.CeilToInt(height / 0.5f);
                for (int i = 0; i < blocks; i++)
                {
                    // A signed trim scaled by i / blocks: course 0 always keeps its full length,
                    // and higher courses can lose more. A positive value cuts the start, a
                    // negative one the end.
                    float half = (FR(1030 + seed * 7 + i) - 0.5f) * len * 0.5f * i / blocks;
                    float a = -len * 0.5f + Mathf.Max(0f, half);
                    float b2 = len * 0.5f + Mathf.Min(0f, half);
                    Vector3 p1 = ax ? V(x + a, bottom + i * 0.5f, z - 0.45f) : V(x - 0.45f, bottom + i * 0.5f, z + a);
                    Vector3 p2 = ax ? V(x + b2, bottom + i * 0.5f + 0.5f, z + 0.45f) : V(x + 0.45f, bottom + i * 0.5f + 0.5f, z + b2);
                    // Courses alternate between the two stone shades.
                    Block(b, i % 2 == 0 ? SiegeMat.Stone : SiegeMat.StoneDark, p1, p2, false);
                }
                // The collider spans the nominal length and height even where the courses are
                // trimmed.
                BoxCollider("Ruined wall", V(x, bottom + height * 0.5f, z), V(hx * 2f, height, hz * 2f), null);
                // Fallen blocks at its foot.
                for (int i = 0; i < 4; i++)
                {
                    Rock(b, SiegeMat.Fieldstone,
                        OnField(x + (FR(1100 + seed * 5 + i) - 0.5f) * len, z + (FR(1150 + seed * 5 + i) - 0.5f) * 3f, 0.1f),
                        V(0.35f, 0.22f, 0.3f), seed * 9 + i);
                }
            }
            Emit("Ruins", b, Root.transform, true, false);
        }
        /// <summary>
        /// Three batches carry the results: tall holds trees inside PaintMetres and all boulders,
        /// near holds farther trees, low holds grass, reeds and small stones. They are emitted with
        /// different settings at the end.
        /// </summary>
        private void BuildFieldNature()
        {
            Batch tall = new Batch(), near = new Batch(), low = new Batch();
            FieldColors c = _colors;
            bool sand = _field.Ground == FieldGround.Sand;
            float density = Mathf.Clamp01(_field.Trees);
            int cap = 0;
            // A 7.5 m lattice over a 720 m square, each point jittered to break up the rows.
            for (float cx = -360f; cx < 360f; cx += 7.5f)
            {
                for (float cz = -360f; cz < 360f; cz += 7.5f)
                {
                    int ix = Mathf.RoundToInt(cx), iz = Mathf.RoundToInt(cz);
                    // The jitter is the hash minus 0.5, times 0.9 of a cell. Both axes use the
                    // seed, so a different field seed moves every tree.
                    float x = cx + (Hash(ix, iz + _fieldSeed) - 0.5f) * 7.5f * 0.9f;
                    float z = cz + (Hash(iz, ix + _fieldSeed) - 0.5f) * 7.5f * 0.9f;
                    bool playable = Mathf.Abs(x) < 110f && Mathf.Abs(z) < 110f;
                    // Slow noise over the whole area groups trees into woods and clearings.
                    float forest = SiegeTextures.Fbm((x + 900f) / 1800f, (z + 900f) / 1800f, 14, 3, 911 + _fieldSeed % 31);
                    // Inside the playing field the density setting holds; the horizon band fills in
                    // denser behind it, so a zero density means a treeless field rather than an empty horizon.
                    float chance = playable ? density : Mathf.Min(1f, density * 1.4f + 0.25f);
                    // Example: chance 0.5 and forest 0.6 give (0.6 - 0.31 - 0.18) × 3.2 = 0.352.
                    // Sand ground cuts this to 15 %.
                    float keep = Mathf.Clamp01((forest - (1f - chance) * 0.62f - 0.18f) * 3.2f) * (sand ? 0.15f : 1f);
                    // cap is checked before it is incremented, so at most 2601 trees are placed in
                    // all.
                    if (Hash(ix + 7, iz - 3 + _fieldSeed) > keep || cap > 2600) { continue; }
                    if (InClearArea(x, z, 3f) || NearRiver(x, z, 2.5f) || OnCoastSea(x, z) || FieldHeight(x, z) < -1.0999999f) { continue; }
                    if (_fieldRoad.Length > 1 && RoadDistance(x, z) < 5f) { continue; }
                    if (BlockedByBuilding(x, z, 2f) || InCrops(x, z, 2.5f)) { continue; }
                    // Each pool is stored as centre (x, z) with its radius in y. Trees keep 2 m
                    // clear of the water.
                    bool pooled = false;
                    foreach (Vector3 pl in _fieldPools)
                    {
                        if (new Vector2(x - pl.x, z - pl.z).magnitude < pl.y + 2f) { pooled = true; }
                    }
                    if (pooled) { continue; }
                    float d = Mathf.Max(Mathf.Abs(x), Mathf.Abs(z));
                    // Distances are square (Chebyshev). playRing is inside the painted ground,
                    // horizon lies beyond 220 m, and nothing is placed past 340 m.
                    bool playRing = d < PaintMetres, horizon = d > 220f;
                    if (d > 340f) { continue; }
                    if (FieldHeight(x, z) > 60f) { continue; }
                    // The horizon band keeps only lattice points whose index sum is divisible by
                    // 3, about one in three.
                    if (horizon && (Mathf.RoundToInt((cx + 360f) / 7.5f) + Mathf.RoundToInt((cz + 360f) / 7.5f)) % 3 != 0) { continue; }
                    ++cap;
                    Vector3 at = OnField(x, z, 0f);
                    bool big = playRing;
                    float height = (7f + Hash(ix, iz + 9) * 7f) * (horizon ? 1.4f : 1f);
                    TabsTree(big ? tall : near, at, height, ix * 31 + iz,
                        playable ? 2 : big ? 1 : 0);
                    // Only trees in the 220 m playable square get colliders and footprints. Their
                    // 0.5 m half size is ignored by BlockedByBuilding but still blocks
                    // FieldWalkable.
                    if (playable)
                    {
                        BoxCollider("Tree", at + V(0f, 2f, 0f), V(0.8f, 4f, 0.8f), null);
                        _fieldBlocks.Add(new FieldFootprint(x, z, 0.5f, 0.5f));
                    }
                }
            }
            // Boulders and rocky mounds.
            Vector2 rockC = Pal(c.Rock), rockD = Pal(c.RockDark), rockL = Pal(c.RockLight);
            Vector2 snowC = Pal(C(0.95f, 0.97f, 1f));
            // Between 6 and 61 boulders from the Rocks setting; the loop makes three times that
            // many attempts, since many are rejected.
            int rocks = Mathf.RoundToInt(6f + 55f * Mathf.Clamp01(_field.Rocks));
            for (int i = 0; i < rocks * 3 && rocks > 0; i++)
            {
                float x = (FR(1300 + i) - 0.5f) * 2f * 170f;
                float z = (FR(1700 + i) - 0.5f) * 2f * 170f;
                bool playable = Mathf.Abs(x) < 110f && Mathf.Abs(z) < 110f;
                // Boulders inside the playable square stay smaller so they block less of the
                // battle.
                float size = 0.9f + FR(2100 + i) * (playable ? 2.2f : 4f);
                if (InClearArea(x, z, size + 1f) || NearRiver(x, z, size + 1f) || OnCoastSea(x, z) || InCrops(x, z, size + 1f)) { continue; }
                if (playable && (BlockedByBuilding(x, z, size + 2f) || (_fieldRoad.Length > 1 && RoadDistance(x, z) < size + 4f))) { continue; }
                Vector3 centre = OnField(x, z, size * 0.2f);
                Vector3 ext = V(size, size * (0.6f + FR(2500 + i) * 0.4f), size * (0.75f + FR(2900 + i) * 0.35f));
                Boulder(tall, i % 3 == 0 ? rockL : i % 3 == 1 ? rockD : rockC, centre, ext, i * 17);
                // Every even attempt adds a smaller companion stone partly sunk beside the main
                // one.
                if (i % 2 == 0)
                {
                    Boulder(tall, rockC, centre + V(ext.x * 0.8f, -ext.y * 0.3f, ext.z * 0.3f), ext * 0.45f, i * 17 + 5);
                }
                if (_field.Ground == FieldGround.Snow)
                {
                    Blob(tall, snowC, centre + V(0f, ext.y * 0.62f, 0f), V(ext.x * 0.7f, ext.y * 0.25f, ext.z * 0.65f), i * 17 + 3, false, 0.1f);
                }
                // Only playable boulders larger than 1.1 get colliders and footprints.
                if (playable && size > 1.1f)
                {
                    BoxCollider("Boulder", centre + V(0f, size * 0.2f, 0f), V(size * 1.3f, size * 1.1f, size * 1.1f), null);
                    _fieldBlocks.Add(new FieldFootprint(x, z, size * 0.75f, size * 0.65f));
                }
            }
            Vector2 tufts = Pal(c.Tuft), tuftsAlt = Pal(c.TuftAlt);
            Vector2 wheat = Pal(_field.Ground == FieldGround.Snow ? C(0.78f, 0.7f, 0.48f) : C(0.62f, 0.7f, 0.34f));
            // Grass counts: 600 on sand, 1800 on snow, 7000 otherwise, each over a ±140 m square.
            int total = sand ? 600 : _field.Ground == FieldGround.Snow ? 1800 : 7000;
            for (int i = 0; i < total; i++)
            {
                float x = (FR(3000 + i) - 0.5f) * 2f * 140f;
                float z = (FR(4400 + i) - 0.5f) * 2f * 140f;
                // Water is skipped, except within 6 m of a ford, where grass may grow in the
                // shallows.
                if (NearRiver(x, z, -1f) && !(_field.Ford && Mathf.Abs(x - _fordX) < 6f)) { continue; }
                bool pooled = false;
                foreach (Vector3 pl in _fieldPools)
                {
                    // Grass is only kept out of the inner pool, 0.5 m inside the rim, so it
                    // reaches the water's edge.
                    if (new Vector2(x - pl.x, z - pl.z).magnitude < pl.y - 0.5f) { pooled = true; }
                }
                if (pooled || OnCoastSea(x, z) || FieldHeight(x, z) < -1.8f) { continue; }
                if (_fieldRoad.Length > 1 && RoadDistance(x, z) < 3f) { continue; }
                if (InCrops(x, z, 0.5f)) { continue; }
                Vector3 at = OnField(x, z, -0.05f);
                // Near the river or a pool rim the clump becomes a taller reed in the wheat
                // colour.
                bool reeds = NearRiver(x, z, 3f) || PoolEdge(x, z);
                // About 94 % of the points become clumps; the rest become small stones.
                if (Hash(i, 973) < 0.94f)
                {
                    GrassClump(low, reeds ? wheat : Hash(i, 975) < 0.5f ? tufts : tuftsAlt, at,
                        reeds ? 1.3f + Hash(i, 974) * 0.7f : 0.8f + Hash(i, 974) * 0.5f, i, reeds ? 7 : 5);
                }
                else
                {
                    Boulder(low, rockC, at + V(0f, 0.08f, 0f), V(0.3f + Hash(i, 977) * 0.4f, 0.2f + Hash(i, 978) * 0.2f, 0.3f + Hash(i, 979) * 0.35f), i);
                }
            }
            // Reed stands in every pond, then along the water's edge.
            int pool = 0;
            foreach (Vector3 pl in _fieldPools)
            {
                for (int i = 0; i < 26; i++)
                {
                    // pool advances once per reed, not once per pond, so the ring radius and
                    // height vary reed by reed, 26 reeds around each pond.
                    float a = (i + Hash(i, pool)) * Mathf.PI * 2f / 26f;
                    float rw = pl.y + (Hash(pool, 41) - 0.3f) * 2.5f;
                    GrassClump(low, wheat, OnField(pl.x + Mathf.Cos(a) * rw, pl.z + Mathf.Sin(a) * rw, -0.05f),
                        1.4f + Hash(pool, 42) * 0.9f, 7000 + pool, 7);
                    ++pool;
                }
            }
            if (_field.River)
            {
                for (int i = 0; i < 260; i++)
                {
                    // 260 attempts along the river within the painted area, skipping 8 m around a
                    // ford and 5 m around a bridge.
                    float u = (FR(5000 + i) - 0.5f) * 2f * PaintMetres;
                    int side = FR(5300 + i) < 0.5f ? -1 : 1;
                    if (_field.Ford && Mathf.Abs(u - _fordX) < 8f) { continue; }
                    if (_field.Bridge && Mathf.Abs(u - _bridgeX) < 5f) { continue; }
                    // Here x holds the across-river coordinate and is passed to OnField as z.
                    // Reeds stand 0.5 to 3 m beyond the water's half width.
                    float x = RiverZ(u) + side * (_riverHalf + 0.5f + FR(5600 + i) * 2.5f);
                    GrassClump(low, i % 3 == 0 ? tuftsAlt : wheat, OnField(u, x, -0.05f), 1.2f + FR(5900 + i) * 0.8f, 8000 + i, 7);
                }
            }
            EmitPalette("Woodland", tall, true, 120f);
            EmitPalette("Distant woodland", near, false, 180f);
            EmitPalette("Undergrowth", low, false, 80f);
        }
        // A batch cut into ground-laid pieces instead of one mesh per material, so culling can
        // skip the far side of the field: the cull is per renderer.
        private void EmitTiles(string name, Batch batch, float tile, bool shadows,
            Func<SiegeMat, Material> pick = null)
        {
            // An empty batch creates no parent object at all.
            if (batch.VertexCount == 0) { return; }
            Dictionary<long, Batch> cells = new Dictionary<long, Batch>();
            // Walks all 51 material slots, so cells keep per-material parts.
            for (int m = 0; m < 51; m++)
            {
                Part p = batch.Parts[m];
                if (p == null) { continue; }
                // Whole triangles are assigned by centroid and never split, so a tile's mesh can
                // overhang its cell slightly.
                for (int t = 0; t + 2 < p.Vertices.Count; t += 3)
                {
                    Vector3 centroid = (p.Vertices[t] + p.Vertices[t + 1] + p.Vertices[t + 2]) / 3f;
                    // Packs the x cell into the high 32 bits and the z cell into the low ones; the
                    // uint cast stops a negative z cell from sign-extending over x. With tile 20
                    // and centroid (-5, 30), x cell -1 and z cell 1 give (-1L << 32) ^ 1.
                    long key = ((long)Mathf.FloorToInt(centroid.x / tile) << 32)
                               ^ (uint)Mathf.FloorToInt(centroid.z / tile);
                    if (!cells.TryGetValue(key, out Batch cell)) { cells[key] = cell = new Batch(); }
                    cell.Tri((SiegeMat)m, p.Vertices[t], p.Vertices[t + 1], p.Vertices[t + 2],
                        p.Normals[t], p.Normals[t + 1], p.Normals[t + 2],
                        p.Uvs[t], p.Uvs[t + 1], p.Uvs[t + 2]);
                }
            }
            GameObject root = Child(name, Root.transform);
            int count = 0;
            foreach (Batch cell in cells.Values)
            {
                // Children are numbered in dictionary order, which has no spatial meaning.
                GameObject go = Emit(name + " " + count++, cell, root.transform, shadows);
                if (pick != null) { Retint(go, cell, pick); }
            }
        }
        /// <summary>
        /// True in a ring from 0.5 m inside a pool's radius to 2.5 m outside it, where reeds grow.
        /// </summary>
        private bool PoolEdge(float x, float z)
        {
            foreach (Vector3 pl in _fieldPools)
            {
                float d = new Vector2(x - pl.x, z - pl.z).magnitude;
                if (d > pl.y - 0.5f && d < pl.y + 2.5f) { return true; }
            }
            return false;
        }
        /// <summary>
        /// Only footprints with HalfX above 1 count, so trees and small boulders do not push
        /// scenery away; pads are tested as circles.
        /// </summary>
        private bool BlockedByBuilding(float x, float z, float margin)
        {
            foreach (FieldFootprint f in _fieldBlocks)
            {
                if (f.HalfX > 1f && Mathf.Abs(f.X - x) < f.HalfX + margin && Mathf.Abs(f.Z - z) < f.HalfZ + margin) { return true; }
            }
            foreach (FieldPad pad in _fieldPads)
            {
                if (new Vector2(pad.X - x, pad.Z - z).magnitude < pad.Radius + margin) { return true; }
            }
            return false;
        }
        /// <summary>
        /// A slanted bare trunk reaching three quarters of the height, with four branches a quarter
        /// turn apart that climb and thin toward the top.
        /// </summary>
        private static void DeadTree(Batch b, Vector3 p, float height, int seed)
        {
            Log(b, SiegeMat.Bark, p + V(0f, -0.3f, 0f), p + V((Hash(seed, 1) - 0.5f) * 0.6f, height * 0.75f, (Hash(seed, 2) - 0.5f) * 0.6f), 0.2f + height * 0.012f, 6, false);
            for (int i = 0; i < 4; i++)
            {
                float a = (i + Hash(i, seed)) * Mathf.PI * 0.5f;
                float y = height * (0.35f + 0.12f * i);
                Vector3 at = p + V(0f, y, 0f);
                Vector3 to = at + V(Mathf.Cos(a) * height * 0.28f, height * (0.12f + 0.1f * Hash(i, seed + 4)), Mathf.Sin(a) * height * 0.28f);
                Log(b, SiegeMat.Bark, at, to, 0.07f + 0.02f * (3 - i), 5, false);
            }
        }
        /// <summary>
        /// The trunk rises in four segments that bend toward a random lean growing with the square
        /// of the height fraction, then seven fronds spread from its top.
        /// </summary>
        private static void PalmTree(Batch b, Vector3 p, float height, int seed)
        {
            Vector3 lean = V((Hash(seed, 1) - 0.5f) * 2f, 0f, (Hash(seed, 2) - 0.5f) * 2f).normalized * height * 0.18f;
            Vector3 cur = p + V(0f, -0.3f, 0f);
            for (int s2 = 1; s2 <= 4; s2++)
            {
                // Each frond rises to a tip 1.8 m out, then droops to a point 3.4 m out and 0.9 m
                // below the crown.
                float f = s2 / 4f;
                Vector3 next = p + V(0f, height * f, 0f) + lean * f * f;
                Log(b, SiegeMat.Bark, cur, next, 0.2f - 0.03f * f, 6, false);
                cur = next;
            }
            for (int i = 0; i < 7; i++)
            {
                float a = (i + Hash(i, seed)) * Mathf.PI * 2f / 7f;
                Vector3 dir = V(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Vector3 side = Vector3.Cross(Vector3.up, dir) * 0.55f;
                Vector3 tip = cur + dir * 1.8f + V(0f, 0.35f, 0f);
                Vector3 far = cur + dir * 3.4f + V(0f, -0.9f, 0f);
                // A V of crossed leaves, drawn from both sides.
                b.Tri(SiegeMat.Foliage, cur, tip + side, tip - side);
                // Each triangle is repeated with the opposite winding so it shows from both sides.
                b.Tri(SiegeMat.Foliage, cur, tip - side, tip + side);
                b.Tri(SiegeMat.Foliage, tip - side, tip + side, far);
                b.Tri(SiegeMat.Foliage, tip + side, tip - side, far);
            }
        }
        /// <summary>
        /// Makes a new material each call from the field shader, or from the base material's shader
        /// when there is none. It is added to _fieldMaterials so DisposeField can destroy it.
        /// </summary>
        private Material FieldTint(SiegeMat mat, Color tint, float smoothness, bool reflections = true)
        {
            Shader shader = _fieldShader;
            if (shader == null && _materials[(int)mat] != null) { shader = _materials[(int)mat].shader; }
            Material m = new Material(shader) { name = "Field " + mat + " tint", hideFlags = HideFlags.DontSave };
            // TABS's ground and trunk shaders keep their base map under different property names.
            Texture tex = _materials[(int)mat] != null && _materials[(int)mat].HasProperty("_MainTex") ? _materials[(int)mat].GetTexture("_MainTex")
                : _materials[(int)mat] != null && _materials[(int)mat].HasProperty("_BaseMap") ? _materials[(int)mat].GetTexture("_BaseMap") : null;
            // Both naming conventions are set, so the tint works whichever property set the shader
            // exposes.
            if (m.HasProperty("_MainTex")) { m.SetTexture("_MainTex", tex); }
            if (m.HasProperty("_BaseMap")) { m.SetTexture("_BaseMap", tex); }
            if (m.HasProperty("_Color")) { m.SetColor("_Color", tint); }
            if (m.HasProperty("_BaseColor")) { m.SetColor("_BaseColor", tint); }
            if (m.HasProperty("_Glossiness")) { m.SetFloat("_Glossiness", smoothness); }
            if (m.HasProperty("_Smoothness")) { m.SetFloat("_Smoothness", smoothness); }
            if (m.HasProperty("_Metallic")) { m.SetFloat("_Metallic", 0f); }
            if (!reflections)
            {
                if (m.HasProperty("_GlossyReflections")) { m.SetFloat("_GlossyReflections", 0f); }
                if (m.HasProperty("_EnvironmentReflections")) { m.SetFloat("_EnvironmentReflections", 0f); }
                // Keywords are enabled as well as the floats, for shaders that switch reflections
                // by keyword.
                m.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
                m.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
            }
            _fieldMaterials.Add(m);
            return m;
        }
        /// <summary>
        /// Assumes the renderer has one material per non-empty part, in slot order; index walks
        /// only those parts. A null from pick keeps the existing material.
        /// </summary>
        private static void Retint(GameObject go, Batch batch, Func<SiegeMat, Material> pick)
        {
            if (go == null) { return; }
            MeshRenderer r = go.GetComponent<MeshRenderer>();
            if (r == null) { return; }
            Material[] mats = r.sharedMaterials;
            for (int m = 0, index = 0; m < 51 && index < mats.Length; m++)
            {
                Part p = batch.Parts[m];
                if (p == null || p.Vertices.Count == 0) { continue; }
                Material replacement = pick((SiegeMat)m);
                if (replacement != null) { mats[index] = replacement; }
                index++;
            }
            r.sharedMaterials = mats;
        }
        /// <summary>
        /// Builds a lattice mesh of walkable 3.75 m cells over about ±116 m; cells returns the
        /// number of quads kept.
        /// </summary>
        public Mesh FieldNavMesh(float margin, out int cells)
        {
            float extent = 116f;
            const float step = 3.75f;
            // floor(232 / 3.75) = 61 cells per side, so x0 = -114.375 before any bridge shift.
            int n = Mathf.FloorToInt(extent * 2f / step);
            float x0 = -n * step * 0.5f;
            if (_field.Bridge)
            {
                // Shifts the lattice so a cell centre falls exactly on the bridge, with k in
                // (-step/2, step/2]. For _bridgeX 10: Repeat(122.5, 3.75) = 2.5 > 1.875, so k =
                // -1.25 and cell 33 centres on 10.
                float k = Mathf.Repeat(_bridgeX - (x0 + step * 0.5f), step);
                if (k > step * 0.5f) { k -= step; }
                x0 += k;
            }
            float z0 = -n * step * 0.5f;
            float[,] heights = new float[n + 1, n + 1];
            for (int gx = 0; gx <= n; gx++)
            {
                for (int gz = 0; gz <= n; gz++)
                {
                    float x = x0 + gx * step, z = z0 + gz * step;
                    // Lattice points on the bridge take the deck height, so the mesh crosses the
                    // river instead of dipping into it.
                    heights[gx, gz] = OnBridge(x, z, 0f) ? _deckY : FieldHeight(x, z);
                }
            }
            // One shared vertex per lattice point beside a walkable cell, so the ground is joined.
            int[,] index = new int[n + 1, n + 1];
            for (int gx = 0; gx <= n; gx++) { for (int gz = 0; gz <= n; gz++) { index[gx, gz] = -1; } }
            List<Vector3> vertices = new List<Vector3>();
            // Creates each lattice vertex the first time a walkable cell needs it, so neighbouring
            // cells share edges and unused points add no vertices.
            int At(int gx, int gz)
            {
                if (index[gx, gz] < 0)
                {
                    index[gx, gz] = vertices.Count;
                    vertices.Add(V(x0 + gx * step, heights[gx, gz], z0 + gz * step));
                }
                return index[gx, gz];
            }
            List<int> tris = new List<int>();
            cells = 0;
            for (int gx = 0; gx < n; gx++)
            {
                for (int gz = 0; gz < n; gz++)
                {
                    float x = x0 + (gx + 0.5f) * step, z = z0 + (gz + 0.5f) * step;
                    // Walkability is tested only at the cell centre.
                    if (!FieldWalkable(x, z, margin)) { continue; }
                    float low = Mathf.Min(Mathf.Min(heights[gx, gz], heights[gx + 1, gz]), Mathf.Min(heights[gx, gz + 1], heights[gx + 1, gz + 1]));
                    float high = Mathf.Max(Mathf.Max(heights[gx, gz], heights[gx + 1, gz]), Mathf.Max(heights[gx, gz + 1], heights[gx + 1, gz + 1]));
                    // Cells whose corners differ by more than 2.4 m are too steep and are dropped.
                    if (high - low > 2.4f) { continue; }
                    int a = At(gx, gz), b = At(gx + 1, gz), c = At(gx + 1, gz + 1), e = At(gx, gz + 1);
                    // Two triangles per quad, wound a-e-c and a-c-b.
                    tris.Add(a); tris.Add(e); tris.Add(c);
                    tris.Add(a); tris.Add(c); tris.Add(b);
                    cells++;
                }
            }
            // Throws rather than returning a mesh the pathfinding could not hold in one tile.
            if (vertices.Count > 4095)
            {
                // A single TABS pathfinding tile holds at most 4095 vertices and indices.
                throw new InvalidOperationException("Field navigation has " + vertices.Count + " vertices; TABS's pathfinding holds at most " + 4095 + " in one tile.");
            }
            Mesh mesh = new Mesh { name = "Bannerlord field walkable ground (margin " + margin.ToString("0.0") + ")" };
            if (vertices.Count > 65000) { mesh.indexFormat = IndexFormat.UInt32; }
            mesh.SetVertices(vertices);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
        private float BridgeRailHalf
        {
            get { return _riverHalf + 2.5f; }
        }
        /// <summary>
        /// The deck is a strip 2.6 m either side of the bridge x, reaching 6.5 m past the water's
        /// half width. A larger margin narrows it.
        /// </summary>
        private bool OnBridge(float x, float z, float margin)
        {
            return _field.Bridge && Mathf.Abs(x - _bridgeX) < 2.6f - margin
                && Mathf.Abs(z - RiverZ(_bridgeX)) < _riverHalf + 6.5f;
        }
        public bool FieldWalkable(float x, float z, float margin)
        {
            // The deck is checked first so it overrides the rail band and river tests below.
            if (OnBridge(x, z, margin)) { return true; }
            // The rails and abutments around the deck are unwalkable, which keeps paths on the
            // deck itself.
            if (_field.Bridge && Mathf.Abs(x - _bridgeX) < 3.4f + margin && Mathf.Abs(z - RiverZ(_bridgeX)) < BridgeRailHalf + 0.5f + margin) { return false; }
            if (_field.River && Mathf.Abs(z - RiverZ(x)) < _riverHalf + 1f + margin * 0.5f)
            {
                // A river band is blocked unless it lies within a ford, whose usable width shrinks
                // with the margin.
                if (!(_field.Ford && Mathf.Abs(x - _fordX) < 7f - margin)) { return false; }
            }
            if (_field.Coast && FieldHeight(x, z) < -1.7499999f) { return false; }
            // Unlike BlockedByBuilding, every footprint counts here, trees included, with an extra
            // 0.6 m.
            foreach (FieldFootprint f in _fieldBlocks)
            {
                if (Mathf.Abs(f.X - x) < f.HalfX + margin + 0.6f && Mathf.Abs(f.Z - z) < f.HalfZ + margin + 0.6f) { return false; }
            }
            return true;
        }
        /// <summary>
        /// After this, FieldLampSpots returns an empty list, because _field is null.
        /// </summary>
        private void DisposeField()
        {
            foreach (Material m in _fieldMaterials) { DestroyOwned(m); }
            _fieldMaterials.Clear();
            DisposeFieldStyle();
            _fieldBlocks.Clear();
            _fieldPads.Clear();
            _fieldPools.Clear();
            _fieldHouses.Clear();
            _fieldWalls.Clear();
            _fieldCrops.Clear();
            _field = null;
        }
        public List<Vector3> FieldLampSpots()
        {
            List<Vector3> spots = new List<Vector3>();
            if (_field == null) { return spots; }
            foreach (FieldHouse h in _fieldHouses)
            {
                // One lamp per house, 1.2 m beyond half its depth on the side opposite h.Side, 2.2
                // m above the ground at the house centre.
                spots.Add(V(h.X - h.Side * (h.D * 0.5f + 1.2f), FieldHeight(h.X, h.Z) + 2.2f, h.Z));
            }
            if (_field.Camp)
            {
                // A light over the campfire, 1.4 m up.
                spots.Add(V(_campAt.x, FieldHeight(_campAt.x, _campAt.y) + 1.4f, _campAt.y));
            }
            return spots;
        }
        public Vector3 FieldZoneCenter(bool attacker)
        {
            // The two zones lie 46 m either side of the centre along z on x = 0; true picks the -z
            // zone.
            float z = attacker ? -46f : 46f;
            return V(0f, FieldHeight(0f, z), z);
        }
        private void UseSiegeLook()
        {
            // Siege battles take only the snow flag and style from their options, and the field
            // colours are derived from them.
            _look = new FieldBuildOptions { Ground = _options.Snow ? FieldGround.Snow : FieldGround.Grass, Style = _options.Style };
            _colors = ColorsFor(_look);
        }
        /// <summary>
        /// Opaque colour shorthand.
        /// </summary>
        private static Color C(float r, float g, float b) { return new Color(r, g, b, 1f); }
    }
}
