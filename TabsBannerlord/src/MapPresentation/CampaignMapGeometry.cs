/*
 * Builds the campaign map's Unity meshes from a WorldDef. The constructor samples the world's
 * heights onto a grid of cell corners. Build turns that grid into a vertex-coloured terrain mesh
 * and adds settlement discs or mod-supplied models. HeightAt and Position map any map point onto
 * that same surface so everything sits on the ground. Each frame, ClearEffects, the Add methods
 * and UploadEffects rebuild the contents of the two effect meshes the caller passes in. Meshes,
 * materials and GameObjects created here are tracked in _owned, and Dispose destroys them.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace TabsBannerlord.MapPresentation
{
    /// <summary>
    /// The campaign world as one terrain mesh. Map (x, y) becomes local (x, height, -y); heights are
    /// the world's own (ProceduralWorld.HeightAt) averaged onto the cell corners, and HeightAt reads
    /// the same triangles back. Raids, hideouts and sieges are drawn into two effect meshes that
    /// the caller owns: one lit, one self-lit (flames).
    /// </summary>
    public sealed class CampaignMapGeometry : IDisposable
    {
        /// <summary>A mod's model for a settlement, by its id, then by its type; a miss keeps the disc.</summary>
        public static Func<string[], GameObject> ModelOverride;

        private readonly WorldDef _world;
        private readonly ulong _seed;
        private readonly int _columns, _rows;
        private readonly float _cell;
        /// <summary>
        /// The grid is indexed [corner column, corner row] and has one more entry than the cell
        /// count in each direction.
        /// </summary>
        private readonly float[,] _heights;
        /// <summary>
        /// Everything Dispose destroys lives here: materials, meshes, created GameObjects and
        /// instantiated models.
        /// </summary>
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// _fx holds lit effect triangles and _glow holds flame triangles, three vertices per
        /// triangle. Each colour list runs parallel to its vertex list, one entry per vertex.
        /// </summary>
        private readonly List<Vector3> _fx = new List<Vector3>(), _glow = new List<Vector3>();
        private readonly List<Color> _fxColours = new List<Color>(), _glowColours = new List<Color>();
        /// <summary>
        /// This starts as white, so SetTint(Color.white) reports no change.
        /// </summary>
        private Color _tint = Color.white;

        public float MinHeight { get; }
        public float MaxHeight { get; }
        public Material SceneryMaterial { get; private set; }
        public Material GlowMaterial { get; private set; }
        public bool EffectsEmpty => _fx.Count == 0 && _glow.Count == 0;
        public bool GlowEmpty => _glow.Count == 0;

        public CampaignMapGeometry(WorldDef world, ulong seed)
        {
            // The column count comes from the first row alone; Cell reads a missing character in a
            // shorter row as '.'.
            if (world == null || world.Rows.Count == 0) throw new ArgumentException("The world has no map rows.");
            _world = world;
            _seed = seed;
            _columns = world.Rows[0].Length;
            _rows = world.Rows.Count;
            _cell = (float)world.CellSize;
            _heights = new float[_columns + 1, _rows + 1];
            float min = float.MaxValue, max = float.MinValue;
            for (int i = 0; i <= _columns; i++)
                for (int j = 0; j <= _rows; j++)
                {
                    // A corner takes the mean of the (up to) four cells around it; the world's
                    // lookup clamps to the edge cells.
                    float h = 0f;
                    // The low bit of k picks the x offset and the high bit the y offset. Corner
                    // (0, 0) samples the four cell centres at (-0.5, -0.5), (0.5, -0.5), (-0.5,
                    // 0.5) and (0.5, 0.5) cell widths.
                    for (int k = 0; k < 4; k++)
                        h += (float)ProceduralWorld.HeightAt(world, (i - 0.5 + (k & 1)) * _cell, (j - 0.5 + (k >> 1)) * _cell);
                    _heights[i, j] = h * 0.25f;
                    // MinHeight and MaxHeight cover the corner grid, which is what the mesh is
                    // built from.
                    min = Mathf.Min(min, _heights[i, j]);
                    max = Mathf.Max(max, _heights[i, j]);
                }
            MinHeight = min;
            MaxHeight = max;
        }

        public void Build(Transform parent, Shader shader)
        {
            // A caller-supplied shader wins; otherwise the first of these built-in shaders that
            // Shader.Find returns is used.
            shader = shader ?? Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
            SceneryMaterial = Own(new Material(shader) { name = "Campaign map" });
            GlowMaterial = Own(new Material(shader) { name = "Campaign map flames" });
            // The flames glow only when the shader has an emission colour; otherwise they use the
            // plain shader colour.
            if (GlowMaterial.HasProperty("_EmissionColor"))
            {
                GlowMaterial.EnableKeyword("_EMISSION");
                GlowMaterial.SetColor("_EmissionColor", new Color(1.6f, 0.8f, 0.3f));
            }
            var vertices = new Vector3[(_columns + 1) * (_rows + 1)];
            var colours = new Color[vertices.Length];
            for (int j = 0; j <= _rows; j++)
                for (int i = 0; i <= _columns; i++)
                {
                    // Vertices are stored row-major, one row of _columns + 1 corners per map row.
                    int v = j * (_columns + 1) + i;
                    // The map's y axis runs toward -z, so row j sits at z = -j × cell.
                    vertices[v] = new Vector3(i * _cell, _heights[i, j], -j * _cell);
                    Color c = new Color(0f, 0f, 0f, 0f);
                    for (int k = 0; k < 4; k++)
                        c += TerrainColour(Cell(i - 1 + (k & 1), j - 1 + (k >> 1)), _heights[i, j]);
                    colours[v] = c * 0.25f;
                }
            var triangles = new int[_columns * _rows * 6];
            for (int j = 0, t = 0; j < _rows; j++)
                for (int i = 0; i < _columns; i++, t += 6)
                {
                    // a is a cell's top-left corner, b the next corner along the row, c the one
                    // below a and d the diagonal one. Both triangles share the b–c edge, the same
                    // split HeightAt assumes, so changing it here means changing HeightAt too.
                    int a = j * (_columns + 1) + i, b = a + 1, c = a + _columns + 1, d = c + 1;
                    triangles[t] = a; triangles[t + 1] = b; triangles[t + 2] = c;
                    triangles[t + 3] = b; triangles[t + 4] = d; triangles[t + 5] = c;
                }
            // 16-bit indices reach only 65535 vertices, so larger grids switch to 32-bit.
            var mesh = Own(new Mesh { name = "Campaign terrain", indexFormat = vertices.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 });
            mesh.vertices = vertices;
            mesh.colors = colours;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            Part(parent, "Campaign terrain", mesh, SceneryMaterial);

            // Settlements: a mod's model where one answers, else a disc in the type's colour.
            var discs = new List<Vector3>();
            var discColours = new List<Color>();
            foreach (var location in _world.Locations)
            {
                // The small lift keeps the disc just above the terrain surface.
                Vector3 at = Position(new Vec2(location.X, location.Y), 0.04f);
                // The most specific key comes first: a town is looked up by its id, then by
                // "map.town".
                GameObject model = ModelOverride?.Invoke(new[] { location.Id, "map." + location.Type.ToString().ToLowerInvariant() });
                if (model != null)
                {
                    var copy = UnityEngine.Object.Instantiate(model, parent, false);
                    copy.name = "Map model " + location.Id;
                    copy.transform.localPosition = at;
                    copy.SetActive(true);
                    // Every child, inactive ones included, gets the parent's layer, or layer 0
                    // without a parent, so the whole model renders with the map.
                    foreach (var child in copy.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = parent != null ? parent.gameObject.layer : 0;
                    _owned.Add(copy);
                    continue;
                }
                // With a 1-unit cell, a town disc has radius 1.3, a castle 1 and any other
                // settlement 0.7.
                float radius = _cell * (location.Type == SettlementType.Town ? 1.3f : location.Type == SettlementType.Castle ? 1f : 0.7f);
                Disc(discs, discColours, at, radius, SettlementColour(location.Type), 12);
            }
            if (discs.Count > 0)
            {
                // Fill resets the index format from the vertex count.
                var discMesh = Own(new Mesh { name = "Campaign settlements", indexFormat = IndexFormat.UInt32 });
                Fill(discMesh, discs, discColours);
                Part(parent, "Campaign settlements", discMesh, SceneryMaterial);
            }
        }

        /// <summary>Map point to local position, lifted above the ground.</summary>
        public Vector3 Position(Vec2 point, float lift)
        {
            float x = (float)point.X, y = (float)point.Y;
            return new Vector3(x, HeightAt(x, y) + lift, -y);
        }

        /// <summary>Ground height under map (x, y), on the mesh's own triangles.</summary>
        public float HeightAt(float x, float y)
        {
            // The clamp keeps i + 1 and j + 1 inside the grid. For example, x / cell = 2.3 and y /
            // cell = 4.6 give i = 2, j = 4, fx = 0.3 and fy = 0.6. Their sum 0.9 is at most 1, so
            // the first triangle's plane is used.
            float gx = Mathf.Clamp(x / _cell, 0f, _columns - 0.0001f), gy = Mathf.Clamp(y / _cell, 0f, _rows - 0.0001f);
            int i = (int)gx, j = (int)gy;
            float fx = gx - i, fy = gy - j;
            float h00 = _heights[i, j], h10 = _heights[i + 1, j], h01 = _heights[i, j + 1], h11 = _heights[i + 1, j + 1];
            // Each cell is split along its (1,0)-(0,1) diagonal, as Build lays its triangles.
            return fx + fy <= 1f
                ? h00 + (h10 - h00) * fx + (h01 - h00) * fy
                : h11 + (h01 - h11) * (1f - fx) + (h10 - h11) * (1f - fy);
        }

        /// <summary>
        /// Where a besieging army camps: about two cells from the walls on dry, passable ground, the
        /// first free bearing from one that the seed and the settlement fix.
        /// </summary>
        public Vec2 SiegeCampPoint(LocationDef location)
        {
            // Hash gives a value from 0 to 1, so the starting bearing is fixed by seed and id. The
            // same settlement always gets the same camp within one seed.
            float start = Hash(location.Id) * Mathf.PI * 2f;
            // Twelve bearings 30 degrees apart are tried in turn, each 2.2 cells out.
            for (int k = 0; k < 12; k++)
            {
                float a = start + k * Mathf.PI / 6f;
                var p = new Vec2(location.X + Mathf.Cos(a) * _cell * 2.2f, location.Y + Mathf.Sin(a) * _cell * 2.2f);
                // Cell clamps indices, so a point off the map would read an edge cell; the bounds
                // test that follows rejects such points anyway.
                TerrainDef t = Cell((int)Math.Floor(p.X / _cell), (int)Math.Floor(p.Y / _cell));
                // A cell with no matching terrain counts as passable, and the height test keeps
                // the camp on ground higher than 0.2.
                if (p.X >= 0 && p.Y >= 0 && p.X <= _columns * _cell && p.Y <= _rows * _cell && (t == null || t.Passable) && HeightAt((float)p.X, (float)p.Y) > 0.2f)
                    return p;
            }
            // When every bearing fails, the camp falls back to the settlement itself.
            return new Vec2(location.X, location.Y);
        }

        /// <summary>Multiplies the scenery by the light's colour; false when nothing changes.</summary>
        public bool SetTint(Color tint)
        {
            // Before Build there is no material, so nothing is tinted and this returns false.
            if (SceneryMaterial == null || tint == _tint) return false;
            _tint = tint;
            SceneryMaterial.color = tint;
            // The base colour is set too on shaders that expose _BaseColor.
            if (SceneryMaterial.HasProperty("_BaseColor")) SceneryMaterial.SetColor("_BaseColor", tint);
            return true;
        }

        public void ClearEffects()
        {
            // Effect triangles build up across Add calls until this empties them, so a per-frame
            // caller clears before adding.
            _fx.Clear(); _fxColours.Clear(); _glow.Clear(); _glowColours.Clear();
        }

        /// <summary>A village being raided: scorched ground that darkens with damage, and flames while raiding.</summary>
        public void AddRaid(LocationDef location, float time, bool raiding, float damage)
        {
            Vector3 at = Position(new Vec2(location.X, location.Y), 0.06f);
            // Damage is clamped to 0–1 and blends the scorch from brown toward near-black; a
            // damage of 0.5 gives the midway colour.
            Disc(_fx, _fxColours, at, _cell * 1.1f, Color.Lerp(new Color(0.42f, 0.34f, 0.22f), new Color(0.12f, 0.1f, 0.09f), Mathf.Clamp01(damage)), 10);
            if (raiding)
                for (int k = 0; k < 4; k++)
                {
                    // The four flames sit a quarter turn apart, starting from the settlement's
                    // hashed bearing. Their phase offsets keep them from flickering in step.
                    float a = Hash(location.Id) * 6.283f + k * 1.571f;
                    Flame(at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * _cell * 0.6f, _cell * 0.5f, time * 7f + k * 1.9f);
                }
        }

        /// <summary>A hideout: a dark mound, with a campfire while bandits hold it.</summary>
        public void AddHideout(LocationDef location, float time, bool occupied)
        {
            Vector3 at = Position(new Vec2(location.X, location.Y), 0.02f);
            Cone(_fx, _fxColours, at, _cell * 0.8f, _cell * 0.6f, new Color(0.24f, 0.2f, 0.17f), 8);
            // The campfire sits one cell along +x from the mound.
            if (occupied) Flame(at + new Vector3(_cell, 0f, 0f), _cell * 0.3f, time * 9f);
        }

        /// <summary>
        /// A siege: the attackers' tents in their banner colour at the camp point, each engine as a
        /// frame that rises as it is built, and fire on the walls once the assault begins or a side
        /// is damaged.
        /// </summary>
        public void AddSiege(SiegeVisual siege, float time)
        {
            if (siege?.Location == null || siege.Stage == SiegeStage.Ended) return;
            var location = siege.Location;
            Vec2 camp = SiegeCampPoint(location);
            // town and centre are both on the ground, so toward lies flat. side is toward turned a
            // quarter turn, across the line of approach.
            Vector3 town = Position(new Vec2(location.X, location.Y), 0f), centre = Position(camp, 0f);
            // If the camp fell back to the settlement, this vector is zero, so the tents and
            // engines all collapse onto the town.
            Vector3 toward = new Vector3(town.x - centre.x, 0f, town.z - centre.z).normalized;
            Vector3 side = new Vector3(-toward.z, 0f, toward.x);
            int tents = siege.Stage == SiegeStage.Marching ? 1 : 3;
            for (int k = 0; k < tents; k++)
                Cone(_fx, _fxColours, Position(camp, 0f) + side * (k - (tents - 1) * 0.5f) * _cell * 0.7f, _cell * 0.3f, _cell * 0.5f, siege.Banner, 6);
            // Attacking engines stand 45% of the way from camp to town, and defending engines at
            // 85%, near the walls.
            EngineFrames(siege.Attackers, Vector3.Lerp(centre, town, 0.45f), side, new Color(0.45f, 0.32f, 0.2f));
            EngineFrames(siege.Defenders, Vector3.Lerp(centre, town, 0.85f), side, new Color(0.5f, 0.5f, 0.52f));
            // Preparation rings the town with a trench that closes as it nears completion.
            float ring = Mathf.Clamp01(siege.Preparation);
            // Preparation 0.5 gives 8 of 16 trench segments, 22.5 degrees apart, which makes a
            // half ring 1.8 cells out.
            for (int k = 0; k < Mathf.CeilToInt(ring * 16f); k++)
            {
                float a = k * Mathf.PI / 8f;
                Vector3 p = town + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * _cell * 1.8f;
                // Local z is −y, so HeightAt takes −p.z to read the ground under the segment.
                Disc(_fx, _fxColours, new Vector3(p.x, HeightAt(p.x, -p.z) + 0.05f, p.z), _cell * 0.18f, new Color(0.3f, 0.24f, 0.16f), 6);
            }
            // Each side burns on its own once its damage passes 0.5, and both burn during the
            // assault.
            if (siege.Stage == SiegeStage.Assault || siege.LeftDamage > 0.5f)
                Flame(town - side * _cell * 0.8f, _cell * 0.45f, time * 8f);
            if (siege.Stage == SiegeStage.Assault || siege.RightDamage > 0.5f)
                Flame(town + side * _cell * 0.8f, _cell * 0.45f, time * 8f + 2.3f);
        }

        public void UploadEffects(Mesh effects, Mesh glow)
        {
            // A null mesh is skipped, and the lists are kept, so the same effects can be uploaded
            // again.
            if (effects != null) Fill(effects, _fx, _fxColours);
            if (glow != null) Fill(glow, _glow, _glowColours);
        }

        public void Dispose()
        {
            // Only objects created here are destroyed; the effect meshes passed to UploadEffects
            // stay with the caller.
            foreach (var o in _owned)
                if (o != null) UnityEngine.Object.Destroy(o);
            _owned.Clear();
            SceneryMaterial = null;
            GlowMaterial = null;
        }

        // ----------------------------------------------------------------- helpers

        private void EngineFrames(List<SiegeEngineVisual> engines, Vector3 line, Vector3 side, Color colour)
        {
            for (int k = 0; k < engines.Count; k++)
            {
                var e = engines[k];
                // Destroyed engines and empty slots are not drawn.
                if (e.Destroyed || e.Kind == SiegeEngineKind.None) continue;
                // Slots 0 to 3 sit at −1.5, −0.5, 0.5 and 1.5 steps of 0.45 cells along side,
                // centred on the line.
                Vector3 p = line + side * (e.Slot - 1.5f) * _cell * 0.45f;
                p.y = HeightAt(p.x, -p.z);
                // Towers and trebuchets stand 0.9 cells tall when built and other engines 0.45
                // cells. The 0.15 floor keeps a just-started engine visible.
                float tall = _cell * (e.Kind == SiegeEngineKind.SiegeTower || e.Kind == SiegeEngineKind.Trebuchet ? 0.9f : 0.45f) * Mathf.Max(0.15f, Mathf.Clamp01(e.Built));
                Cone(_fx, _fxColours, p, _cell * 0.16f, tall, colour, 4);
            }
        }

        private void Flame(Vector3 foot, float size, float phase)
        {
            // Two crossed cards whose tips sway and flicker with the phase.
            float h = size * (1.2f + 0.3f * Mathf.Sin(phase) + 0.15f * Mathf.Sin(phase * 2.7f));
            // The flame's height pulses with two sine waves, and its tip sways only along x.
            Vector3 tip = foot + new Vector3(Mathf.Sin(phase * 1.3f) * size * 0.2f, h, 0f);
            foreach (var across in new[] { Vector3.right, Vector3.forward })
            {
                // Each card is added twice with reversed vertex order, so it has a face on each
                // side.
                Tri(_glow, _glowColours, foot - across * size * 0.4f, tip, foot + across * size * 0.4f, new Color(1f, 0.55f, 0.15f));
                Tri(_glow, _glowColours, foot + across * size * 0.4f, tip, foot - across * size * 0.4f, new Color(1f, 0.55f, 0.15f));
            }
        }

        private static void Disc(List<Vector3> v, List<Color> c, Vector3 at, float radius, Color colour, int sides)
        {
            for (int k = 0; k < sides; k++)
            {
                // The fan runs through negative angles, which sets the winding order of each
                // triangle.
                float a0 = -k * Mathf.PI * 2f / sides, a1 = -(k + 1) * Mathf.PI * 2f / sides;
                Tri(v, c, at, at + new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * radius, at + new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * radius, colour);
            }
        }

        private static void Cone(List<Vector3> v, List<Color> c, Vector3 at, float radius, float height, Color colour, int sides)
        {
            Vector3 tip = at + Vector3.up * height;
            for (int k = 0; k < sides; k++)
            {
                float a0 = -k * Mathf.PI * 2f / sides, a1 = -(k + 1) * Mathf.PI * 2f / sides;
                // Colours are scaled by 0.8 to 1.0 with the angle, so each cone's faces differ in
                // shade without relying on lighting.
                Tri(v, c, tip, at + new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * radius, at + new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * radius, colour * (0.8f + 0.2f * Mathf.Cos(a0)));
            }
        }

        private static void Tri(List<Vector3> v, List<Color> c, Vector3 a, Vector3 b, Vector3 d, Color colour)
        {
            v.Add(a); v.Add(b); v.Add(d);
            // Alpha is forced to 1, whatever the caller's colour.
            colour.a = 1f;
            c.Add(colour); c.Add(colour); c.Add(colour);
        }

        private static void Fill(Mesh mesh, List<Vector3> v, List<Color> c)
        {
            // Clearing first lets the index format and the array sizes change between uploads.
            mesh.Clear();
            mesh.indexFormat = v.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(v);
            mesh.SetColors(c);
            // The mesh is not indexed, since vertex i is index i. With no shared vertices,
            // RecalculateNormals gives each triangle flat shading.
            var triangles = new int[v.Count];
            for (int i = 0; i < triangles.Length; i++) triangles[i] = i;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
        }

        private void Part(Transform parent, string name, Mesh mesh, Material material)
        {
            // A null parent leaves the object at the scene root on the default layer.
            var go = new GameObject(name);
            if (parent != null)
            {
                go.layer = parent.gameObject.layer;
                go.transform.SetParent(parent, false);
            }
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            _owned.Add(go);
        }

        private T Own<T>(T o) where T : UnityEngine.Object
        {
            // HideAndDontSave keeps the object out of the hierarchy and the saved scene, so only
            // Dispose cleans it up.
            o.hideFlags = HideFlags.HideAndDontSave;
            _owned.Add(o);
            return o;
        }

        private TerrainDef Cell(int i, int j)
        {
            // Out-of-range indices clamp to the edge cells, which is how the corner sampling in
            // Build reads past the border.
            i = Mathf.Clamp(i, 0, _columns - 1);
            j = Mathf.Clamp(j, 0, _rows - 1);
            string row = _world.Rows[j];
            char symbol = i < row.Length ? row[i] : '.';
            // The result is the first terrain whose symbol starts with that character, or null
            // when none matches.
            return _world.Terrain.Find(t => t.Symbol.Length > 0 && t.Symbol[0] == symbol);
        }

        private Color TerrainColour(TerrainDef terrain, float height)
        {
            // A null terrain counts as Plains, which falls to the default green.
            switch (terrain?.Type ?? TerrainType.Plains)
            {
                case TerrainType.Forest: return new Color(0.2f, 0.38f, 0.18f);
                case TerrainType.Hills: return new Color(0.48f, 0.52f, 0.3f);
                // Peaks whiten above nine cells.
                case TerrainType.Mountains: return Color.Lerp(new Color(0.5f, 0.47f, 0.44f), new Color(0.92f, 0.93f, 0.96f), Mathf.InverseLerp(8f, 11f, height / _cell));
                case TerrainType.Water: return new Color(0.18f, 0.36f, 0.55f);
                case TerrainType.River: case TerrainType.Ford: return new Color(0.24f, 0.44f, 0.6f);
                case TerrainType.Road: return new Color(0.62f, 0.54f, 0.38f);
                case TerrainType.Bridge: return new Color(0.45f, 0.33f, 0.22f);
                case TerrainType.Swamp: return new Color(0.3f, 0.34f, 0.22f);
                case TerrainType.Snow: return new Color(0.88f, 0.9f, 0.94f);
                case TerrainType.Desert: return new Color(0.82f, 0.7f, 0.45f);
                case TerrainType.Beach: return new Color(0.86f, 0.8f, 0.6f);
                default: return new Color(0.42f, 0.58f, 0.28f);
            }
        }

        /// <summary>
        /// Villages and any other type use the last, default colour.
        /// </summary>
        private static Color SettlementColour(SettlementType type) => type switch
        {
            SettlementType.Town => new Color(0.8f, 0.74f, 0.62f),
            SettlementType.Castle => new Color(0.6f, 0.6f, 0.64f),
            SettlementType.Hideout => new Color(0.25f, 0.2f, 0.18f),
            _ => new Color(0.7f, 0.56f, 0.36f),
        };

        private float Hash(string id)
        {
            // The seed is mixed in first, then each character of the id. A null id hashes like an
            // empty one.
            ulong h = _seed ^ 1469598103934665603UL;
            foreach (char ch in id ?? "") h = (h ^ ch) * 1099511628211UL;
            // The top 53 bits are scaled into roughly the range 0 to 1.
            return (h >> 11) * (1f / 9007199254740992f);
        }
    }
}
