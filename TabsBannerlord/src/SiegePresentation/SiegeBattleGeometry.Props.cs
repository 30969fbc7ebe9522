/*
 * Builds the siege scene's small props: wheels, trees, ladders, barrels, crates, hay, wells and
 * carts. Each is drawn as procedural geometry into a batch, or, when a VanillaProp factory is set,
 * recorded as a PropPlacement. PlaceProps later turns each placement into a factory model, or
 * draws it through DrawProp when the factory gives nothing, and merges crop models per material. A
 * second path swaps generated renderers for a loaded map. MapRenderers picks which renderers hand
 * over, UseMap disables them, frees their owned meshes and reskins the map with the scene's own
 * materials by name, and DisposeMap undoes what UseMap recorded.
 */
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : System.IDisposable
    {
        /// <summary>
        /// A 12-sided wheel in the YZ plane with its axle along X; each side adds one rim quad
        /// across the width and one fan triangle on each face, then an iron axle sticks out 20%
        /// past each face (width 0.5 gives an axle from -0.3 to 0.3).
        /// </summary>
        private static void Wheel(Batch b, Vector3 center, float radius, float width, SiegeMat rim = SiegeMat.Timber)
        {
            const int sides = 12;
            for (var j = 0; j < sides; ++j)
            {
                // Each side spans 2π/12, that is 30°; Sin feeds Y and Cos feeds Z, so side 0
                // starts at +Z.
                float a0 = j * Mathf.PI * 2f / sides;
                float a1 = (j + 1) * Mathf.PI * 2f / sides;
                Vector3 p0 = center + V(-width / 2f, Mathf.Sin(a0) * radius, Mathf.Cos(a0) * radius);
                Vector3 p1 = center + V(width / 2f, Mathf.Sin(a0) * radius, Mathf.Cos(a0) * radius);
                Vector3 p2 = center + V(-width / 2f, Mathf.Sin(a1) * radius, Mathf.Cos(a1) * radius);
                Vector3 p3 = center + V(width / 2f, Mathf.Sin(a1) * radius, Mathf.Cos(a1) * radius);
                // The order p0, p1, p3, p2 walks the strip's corners as a loop, so the quad is not
                // crossed.
                b.Quad(rim, p0, p1, p3, p2);
                b.Tri(SiegeMat.Planks, center + V(-width / 2f, 0f, 0f), p0, p2);
                // The vertex order is reversed from the opposite face's triangle, so the two caps
                // are wound in opposite directions.
                b.Tri(SiegeMat.Planks, center + V(width / 2f, 0f, 0f), p3, p1);
            }
            Beam(b, SiegeMat.Iron, center + V(-width * 0.6f, 0f, 0f), center + V(width * 0.6f, 0f, 0f), 0.22f, 0.22f);
        }

        /// <summary>
        /// A trunk starting 0.3 below the ground plus three canopy blobs made with Rock; the blobs
        /// sit at 0.6, 0.74 and 0.88 of the height, are jittered sideways by Hash minus 0.5 times
        /// 0.8 canopy, and narrow with each step (height 10 gives canopy 3.2, first blob 3.2 × 2.4
        /// × 3.04, last 2.048 × 2.4 × 2.08).
        /// </summary>
        private static void DeciduousTree(Batch b, Vector3 p, float height, int seed, SiegeMat leaves)
        {
            Log(b, SiegeMat.Bark, p + V(0, -0.3f, 0), p + V(0, height * ArchRing, 0), 0.22f + height * 0.015f, 6);
            float canopy = height * 0.32f;
            for (var i = 0; i < 3; ++i)
            {
                Vector3 c = p + V((Hash(i, seed) - 0.5f) * canopy * 0.8f, height * (0.6f + 0.14f * i),
                    (Hash(i, seed + 3) - 0.5f) * canopy * 0.8f);
                Rock(b, leaves, c, V(canopy * (1f - i * 0.18f), canopy * 0.75f, canopy * (0.95f - i * 0.15f)), seed + i * 7);
            }
        }

        private static void ConiferTree(Batch b, Vector3 p, float height, int seed, SiegeMat needles, bool snow)
        {
            // The trunk radius grows with height: 0.18 + 0.01 × 10 gives 0.28 for a 10-high tree.
            Log(b, SiegeMat.Bark, p + V(0, -0.3f, 0), p + V(0, height * 0.3f, 0), 0.18f + height * 0.010f, 5);
            float radius = height * 0.24f;
            // Three cones with zero top radius, each higher, narrower and shorter; for height 10
            // they start at 1.8, 4.3 and 6.8, with radius 2.4, 1.752 and 1.104 and height 4.2, 3.6
            // and 3.0, so the top tip reaches 9.8.
            for (var i = 0; i < 3; ++i)
            {
                float baseY = height * (0.18f + i * 0.25f);
                float r = radius * (1f - i * 0.27f);
                float h = height * (0.42f - i * 0.06f);
                Frustum(b, needles, p + V(0, baseY, 0), r, 0f, h, 7, topCap: false, bottomCap: true, Hash(i, seed) * 3f);
                // The snow cone starts 55% up its tier and is 46% as tall, so its tip lands at
                // 1.01 of the tier height, just above the needles; it reuses the tier's Hash value
                // as the last argument so it matches the tier it sits on.
                if (snow)
                    Frustum(b, SiegeMat.Snow, p + V(0, baseY + h * 0.55f, 0), r * 0.47f, 0f, h * 0.46f, 7, topCap: false, bottomCap: false, Hash(i, seed) * 3f);
            }
        }

        /// <summary>
        /// Built in local space with its foot at the origin, two rails at ±halfWidth, and rungs
        /// every 0.36 from 0.35 while y stays below length − 0.1; length 3 gives 8 rungs, the last
        /// at 2.87, and a length under 0.45 gives none.
        /// </summary>
        private static void Ladder(Batch b, float length, float halfWidth)
        {
            foreach (float x in new[] { -halfWidth, halfWidth })
                Beam(b, SiegeMat.Timber, V(x, 0f, 0f), V(x, length, 0f), 0.12f, 0.12f);
            for (float y = 0.35f; y < length - 0.1f; y += 0.36f)
                Log(b, SiegeMat.Timber, V(-halfWidth, y, 0f), V(halfWidth, y, 0f), 0.04f, 5);
        }

        /// <summary>
        /// Plain string equality on the renderer or transform name; MapRenderers and UseMap both
        /// use it to keep wall pieces generated when the walls are breached.
        /// </summary>
        private static bool WallsPart(string name) => name == WallsMeshName || name == BattlementsMeshName || name == WalkPavingMeshName;

        /// <summary>
        /// Any style other than TimberFort maps to "stone"; for example (false, TimberFort, true)
        /// gives "maps/siege-timber-winter.glb".
        /// </summary>
        public static string MapFile(bool arena, SiegeStyle style, bool snow)
            => "maps/" + (arena ? "arena" : "siege") + "-" + (style == SiegeStyle.TimberFort ? "timber" : "stone") + (snow ? "-winter" : "") + ".glb";

        /// <summary>
        /// True only when neither breach option is set and both tower flags are false; while false,
        /// the map's wall pieces are not used.
        /// </summary>
        public bool WallsWhole => !_options.LeftBreach && !_options.RightBreach && !_leftTower && !_rightTower;

        public System.Collections.Generic.List<MeshRenderer> MapRenderers()
        {
            // The parts that can change (gate states, ram, towers, ladders, artillery, crowd)
            // keep their own geometry; only renderers outside those subtrees hand over.
            var keep = new System.Collections.Generic.List<Transform>();
            // The keep list is built before Root is checked, but it is only read once Root exists.
            if (_gate != null)
                keep.Add(_gate.transform);
            if (_brokenGate != null)
                keep.Add(_brokenGate.transform);
            if (RamRoot != null)
                keep.Add(RamRoot);
            // Null entries, including Unity objects that have been destroyed, are skipped so they
            // never match a renderer.
            foreach (var tower in Towers) if (tower != null && tower.Root != null)
                keep.Add(tower.Root);
            foreach (var ladder in Ladders) if (ladder != null)
                keep.Add(ladder);
            foreach (var machine in _attackerArtillery) if (machine != null)
                keep.Add(machine.transform);
            foreach (var figure in ArenaCrowd) if (figure != null)
                keep.Add(figure.transform);
            var hand = new System.Collections.Generic.List<MeshRenderer>();
            if (Root == null)
                return hand;
            // Inactive objects are included, so renderers that are currently hidden are still
            // handed over.
            foreach (var renderer in Root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (WallsPart(renderer.name) && !WallsWhole)
                    continue; // breached walls stay generated
                bool ours = false;
                // A renderer belongs to a kept part if it is the keeper itself or anywhere below
                // it; each renderer is tested against every keeper until one matches.
                foreach (var keeper in keep)
                    if (renderer.transform == keeper || renderer.transform.IsChildOf(keeper))
                    {
                        ours = true;
                        break;
                    }
                if (!ours)
                    hand.Add(renderer);
            }
            return hand;
        }

        /// <summary>
        /// Replaces the handed-over generated renderers with the loaded map and returns how many
        /// active map renderers were reskinned; it returns 0, and records nothing, when Root or map
        /// is missing.
        /// </summary>
        public int UseMap(GameObject map, System.Collections.Generic.IEnumerable<Object> made)
        {
            if (Root == null || map == null)
                return 0;
            // These objects are kept so DisposeMap can destroy them later.
            if (made != null)
                _mapMade.AddRange(made);
            // The dictionary is built or taken from the cache before the map is parented under
            // Root, so on a first build it holds the generated scene's materials and not the
            // map's.
            var materials = OwnMaterials();
            var shadows = new System.Collections.Generic.Dictionary<string, UnityEngine.Rendering.ShadowCastingMode>();
            foreach (var renderer in MapRenderers())
            {
                // The shadow mode is keyed by renderer name so a map renderer with the same name
                // can take it over later; when several renderers share a name, the last one wins.
                shadows[renderer.name] = renderer.shadowCastingMode;
                renderer.enabled = false;
                // Meshes of factory prop renderers are left alone; only generated meshes are
                // removed from _meshes and destroyed.
                if (!_vanillaRenderers.Contains(renderer))
                {
                    var filter = renderer.GetComponent<MeshFilter>();
                    if (filter != null && filter.sharedMesh != null)
                    {
                        var mesh = filter.sharedMesh;
                        // The filter is cleared before the mesh is destroyed, so it never points
                        // at a destroyed mesh.
                        filter.sharedMesh = null;
                        _meshes.Remove(mesh);
                        DestroyOwned(mesh);
                    }
                }
            }
            // Passing false keeps the map's local transform values, so its placement is read
            // relative to Root.
            map.transform.SetParent(Root.transform, false);
            foreach (var t in map.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = Root.layer;
                if (WallsPart(t.name) && !WallsWhole)
                    t.gameObject.SetActive(false); // hidden, not deleted
            }
            int count = 0;
            // Inactive objects are excluded, so wall parts hidden above are neither reskinned nor
            // counted.
            foreach (var renderer in map.GetComponentsInChildren<MeshRenderer>(false))
            {
                // The getter hands back an array, so the edited array has to be assigned back
                // below for the change to reach the renderer.
                var shared = renderer.sharedMaterials;
                for (var i = 0; i < shared.Length; ++i)
                {
                    // A map material is swapped only when its name, after suffix stripping,
                    // matches one of the scene's own materials; otherwise the map's material
                    // stays.
                    if (shared[i] != null && materials.TryGetValue(OwnMaterialName(shared[i].name, materials), out var own))
                        shared[i] = own;
                }
                renderer.sharedMaterials = shared;
                if (shadows.TryGetValue(renderer.name, out var mode))
                    renderer.shadowCastingMode = mode;
                ++count;
            }
            return count;
        }

        /// <summary>
        /// Uses the same name lookup as UseMap for a single material; it returns null when Root is
        /// missing or no name matches.
        /// </summary>
        public Material MapMaterial(string name)
        {
            if (Root == null)
                return null;
            var materials = OwnMaterials();
            return materials.TryGetValue(OwnMaterialName(name, materials), out var own) ? own : null;
        }

        /// <summary>
        /// Built lazily with ordinal keys from every renderer under Root, inactive ones included;
        /// the first material seen for a name wins, and the cache stays in place until DisposeMap
        /// clears it.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, Material> OwnMaterials()
        {
            if (_ownMaterials != null)
                return _ownMaterials;
            _ownMaterials = new System.Collections.Generic.Dictionary<string, Material>(System.StringComparer.Ordinal);
            foreach (var renderer in Root.GetComponentsInChildren<Renderer>(true))
                foreach (var material in renderer.sharedMaterials)
                    if (material != null && !_ownMaterials.ContainsKey(material.name))
                        _ownMaterials[material.name] = material;
            return _ownMaterials;
        }

        /// <summary>
        /// Clearing the cache makes the next OwnMaterials call rescan Root.
        /// </summary>
        private void DisposeMap()
        {
            foreach (var made in _mapMade)
                DestroyOwned(made);
            _mapMade.Clear();
            _ownMaterials = null;
        }

        /// <summary>
        /// Maps a material name onto a key of own: exact names pass through, one " (n)" suffix is
        /// stripped ("Stone (12)" gives "Stone"), or else one ".n" or " n" suffix ("Stone.001"
        /// gives "Stone"); other names come back trimmed, and the result may still be missing from
        /// own.
        /// </summary>
        private static string OwnMaterialName(string name, System.Collections.Generic.Dictionary<string, Material> own)
        {
            if (own.ContainsKey(name))
                return name; // exact
            string core = name.TrimEnd(); // a " (n)" clone suffix ...
            if (core.EndsWith(")")
                && core.LastIndexOf(" (", System.StringComparison.Ordinal) is int open && open > 0
                && IsNumber(core.Substring(open + 2, core.Length - open - 3)))
                return core.Substring(0, open);
            // Whichever of the last space or the last dot comes later marks the cut; cut > 0 keeps
            // a leading separator from emptying the name.
            int cut = Mathf.Max(core.LastIndexOf(' '), core.LastIndexOf('.')); // ... or a "name.001" suffix
            return cut > 0 && IsNumber(core.Substring(cut + 1)) ? core.Substring(0, cut) : core;
        }

        /// <summary>
        /// Accepts only ASCII digits, with no sign or decimal point; an empty string is false.
        /// </summary>
        private static bool IsNumber(string s)
        {
            foreach (char c in s)
                if (c < '0' || c > '9')
                    return false;
            return s.Length > 0;
        }

        /// <summary>
        /// PlaceProps adds one for each placement that the factory resolved to a model, crops
        /// included.
        /// </summary>
        public int VanillaPropCount { get; private set; }
        /// <summary>
        /// PlaceProps adds one for each placement that fell back to DrawProp.
        /// </summary>
        public int DrawnPropCount { get; private set; }

        /// <summary>
        /// Records a placement in the batch instead of drawing it; Stretch, Uv, Size, Mat and
        /// Extent keep their defaults.
        /// </summary>
        private static PropPlacement AddProp(Batch b, SceneryProp kind, int variant, Vector3 position, Quaternion rotation, float scale = 1f, int seed = 0)
        {
            var prop = new PropPlacement { Kind = kind, Variant = variant, Position = position, Rotation = rotation, Scale = scale, Seed = seed };
            b.Props.Add(prop);
            return prop;
        }

        /// <summary>
        /// Copies a sub-batch's placements into target, applying scale, then rotation, then offset:
        /// a prop at (1,0,0) with scale 2, a 90° yaw and offset (10,0,0) ends at (10,0,-2); Scale
        /// is multiplied but Stretch is copied as is, and source keeps its own list.
        /// </summary>
        private static void CarryProps(Batch target, Batch source, Vector3 offset, Quaternion rotation, float scale = 1f)
        {
            foreach (var prop in source.Props)
                target.Props.Add(new PropPlacement
                {
                    Kind = prop.Kind, Variant = prop.Variant,
                    Position = offset + rotation * (prop.Position * scale), Rotation = rotation * prop.Rotation,
                    Scale = prop.Scale * scale, Stretch = prop.Stretch, Seed = prop.Seed,
                    HasUv = prop.HasUv, Uv = prop.Uv, Size = prop.Size, Mat = prop.Mat, Extent = prop.Extent
                });
        }

        private void PlaceProps(Batch batch, Transform parent, bool shadows)
        {
            if (batch.Props.Count == 0)
                return;
            // The loop runs over a copy, so the list can be cleared first and anything DrawProp
            // adds to the batch does not disturb the loop.
            var placed = batch.Props.ToArray();
            batch.Props.Clear();
            var grass = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<PropPlacement, GameObject>>();
            foreach (var prop in placed)
            {
                GameObject model = null;
                // A missing factory or one that throws is treated the same as one that returns
                // null, and the prop is drawn instead.
                try { model = VanillaProp?.Invoke(prop.Kind, prop.Variant); } catch (System.Exception) { model = null; }
                if (model == null)
                {
                    DrawProp(batch, prop);
                    DrawnPropCount++;
                    continue;
                }
                VanillaPropCount++;
                // Crop models are gathered for merging instead of being placed one by one.
                if (prop.Kind == SceneryProp.Crop)
                {
                    grass.Add(new System.Collections.Generic.KeyValuePair<PropPlacement, GameObject>(prop, model));
                    continue;
                }
                var t = model.transform;
                t.SetParent(parent, false);
                t.localPosition = prop.Position;
                t.localRotation = prop.Rotation;
                // The final size is the per-axis Stretch times the uniform Scale.
                t.localScale = prop.Stretch * prop.Scale;
                foreach (var child in model.GetComponentsInChildren<Transform>(true))
                    child.gameObject.layer = Root.layer;
                foreach (var renderer in model.GetComponentsInChildren<MeshRenderer>(true))
                {
                    renderer.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = true;
                    // Recorded so UseMap never destroys these renderers' meshes.
                    _vanillaRenderers.Add(renderer);
                }
            }
            if (grass.Count > 0)
                MergeProps(grass, parent, shadows);
        }

        // Crop models are merged into one mesh per material and the vanilla objects destroyed.
        private void MergeProps(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<PropPlacement, GameObject>> models, Transform parent, bool shadows)
        {
            // The order list keeps materials in the order they first appear, so merged objects are
            // built in a stable sequence.
            var perMaterial = new System.Collections.Generic.Dictionary<Material, System.Collections.Generic.List<MergePart>>();
            var order = new System.Collections.Generic.List<Material>();
            foreach (var entry in models)
            {
                var scale = Matrix4x4.TRS(entry.Key.Position, entry.Key.Rotation, entry.Key.Stretch * entry.Key.Scale);
                foreach (var filter in entry.Value.GetComponentsInChildren<MeshFilter>(true))
                {
                    var renderer = filter.GetComponent<MeshRenderer>();
                    var material = renderer == null ? null : renderer.sharedMaterial;
                    if (filter.sharedMesh == null || material == null)
                        continue;
                    if (!perMaterial.TryGetValue(material, out var parts))
                    {
                        perMaterial[material] = parts = new System.Collections.Generic.List<MergePart>();
                        order.Add(material);
                    }
                    // Each vertex later passes through the child's localToWorld matrix as the
                    // model stands, then through the prop's placement matrix.
                    parts.Add(new MergePart { Place = scale, Part = filter.transform.localToWorldMatrix, Mesh = filter.sharedMesh });
                }
            }
            // Only the merged copies remain.
            foreach (var entry in models)
                DestroyOwned(entry.Value);
            // Each source mesh is read once through MeshCopy, even when many crops share it.
            var copies = new System.Collections.Generic.Dictionary<Mesh, MeshCopy>();
            foreach (var material in order)
            {
                var verts = new System.Collections.Generic.List<Vector3>();
                var normalList = new System.Collections.Generic.List<Vector3>();
                var uvList = new System.Collections.Generic.List<Vector2>();
                var tris = new System.Collections.Generic.List<int>();
                foreach (var part in perMaterial[material])
                {
                    if (!copies.TryGetValue(part.Mesh, out var copy))
                        copies[part.Mesh] = copy = new MeshCopy(part.Mesh);
                    // Indices are shifted by the vertices already added: if the first part has 24
                    // vertices, the second part's index 0 becomes 24.
                    int baseIndex = verts.Count;
                    int vertexCount = copy.Vertices.Length;
                    // Normals and UVs are used only when their count matches the vertex count;
                    // otherwise up and zero fill in.
                    bool hasNormals = copy.Normals != null && copy.Normals.Length == vertexCount;
                    bool hasUvs = copy.Uv != null && copy.Uv.Length == vertexCount;
                    for (var i = 0; i < vertexCount; ++i)
                    {
                        verts.Add(part.Place.MultiplyPoint3x4(part.Part.MultiplyPoint3x4(copy.Vertices[i])));
                        normalList.Add(hasNormals ? part.Place.MultiplyVector(part.Part.MultiplyVector(copy.Normals[i])).normalized : Vector3.up);
                        uvList.Add(hasUvs ? copy.Uv[i] : Vector2.zero);
                    }
                    foreach (int t in copy.Triangles)
                        tris.Add(baseIndex + t);
                }
                // A material whose parts added no triangles produces no object.
                if (tris.Count == 0)
                    continue;
                var name = "TABS crops (" + material.name + ")";
                var mesh = new Mesh { name = name };
                // 16-bit indices stop at 65535, so larger merges switch to 32-bit indices.
                if (verts.Count > 65000)
                    mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(verts);
                mesh.SetNormals(normalList);
                mesh.SetUVs(0, uvList);
                mesh.SetTriangles(tris, 0);
                mesh.RecalculateBounds();
                _meshes.Add(mesh);
                // Each merged mesh adds its own triangles to the scene total.
                TriangleCount += tris.Count / 3;
                var holder = Child(name, parent);
                holder.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = holder.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = true;
            }
        }

        private void DrawProp(Batch b, PropPlacement p)
        {
            var local = new Batch();
            // Only the Crop case overrides these two values; every other kind keeps the prop's
            // scale and rotation.
            float scale = p.Scale;
            Quaternion turn = p.Rotation;
            // Each kind is drawn around the origin into a fresh batch, then moved into place by
            // EmitTransformed with the prop's position, rotation and scale; Stretch is not read on
            // this path.
            switch (p.Kind)
            {
                case SceneryProp.Well: DrawWell(local, Vector3.zero); break;
                case SceneryProp.Crate:
                    // Seed 1 marks the stacked crate from Crates; its 25° turn arrives through the
                    // prop's rotation.
                    if (p.Seed == 1) RotatedBox(local, SiegeMat.Planks, V(0, 0.45f, 0), V(ArchDepth, ArchDepth, ArchDepth), Quaternion.identity);
                    else Box(local, SiegeMat.Planks, V(0, 0.45f, 0), V(ArchDepth, ArchDepth, ArchDepth));
                    break;
                case SceneryProp.HayBale: DrawHay(local, Vector3.zero, p.Seed); break;
                case SceneryProp.LogPile: DrawWoodPile(local, Vector3.zero); break;
                case SceneryProp.Cart: DrawCart(local, Vector3.zero); break;
                case SceneryProp.Campfire: DrawCampfire(local, Vector3.zero, p.Seed); break;
                case SceneryProp.Statue: DrawArenaStatue(local, Vector3.zero, Vector3.forward, p.Seed); break;
                case SceneryProp.Bridge: DrawFieldBridge(local, p); break;
                case SceneryProp.Crop:
                    // Crops carry their size in Size or Extent, so scale and rotation are reset to
                    // neutral.
                    scale = 1f;
                    turn = Quaternion.identity;
                    if (p.HasUv)
                        GrassClump(local, p.Uv, V(0f, -0.05f, 0f), p.Size, p.Seed, 6);
                    else
                        Box(local, p.Mat, V(0, 0.2f, 0), p.Extent);
                    break;
                // Barrel and any kind not listed above are drawn as a barrel.
                default: DrawBarrel(local, Vector3.zero); break;
            }
            EmitTransformed(b, local, p.Position, turn, scale);
        }

        // Three loose barrels; the last is sometimes another kind.
        private static void Barrels(Batch b, Vector3 p, int seed)
        {
            // The % 3 keeps the row in 0 to 2 even if the hash product reaches 3; row 2 gives
            // variants 2, 0 and 1 in turn.
            int row = Mathf.FloorToInt(Hash(seed, 71) * 3f) % 3;
            bool mixed = Hash(seed, 73) < 0.35f;
            for (var i = 0; i < 3; ++i)
            {
                // Barrels sit 0.85 apart along X, at −0.85, 0 and 0.85, each jittered along Z.
                var c = p + V((i - 1) * 0.85f, 0f, Hash(i, seed) * 0.4f);
                // Without a factory every barrel is drawn directly, and the mixed choice is never
                // used.
                if (VanillaProp == null)
                { DrawBarrel(b, c); continue; }
                if (mixed && i == 2)
                    AddProp(b, SceneryProp.Barrel, 3, c, Quaternion.Euler(0f, (Hash(seed, 74) < 0.5f ? 0f : 180f) + (Hash(seed, 75) - 0.5f) * 12f, 0f));
                else
                    AddProp(b, SceneryProp.Barrel, (row + i) % 3, c, Quaternion.Euler(0f, Hash(i + 7, seed) * 360f, 0f));
            }
        }

        private static void DrawBarrel(Batch b, Vector3 c)
        {
            // Two 0.5-high sections widen from 0.38 to 0.42 and narrow back, making the bulge;
            // only the top is capped.
            Frustum(b, SiegeMat.Planks, c, 0.38f, 0.42f, 0.5f, 10);
            Frustum(b, SiegeMat.Planks, c + V(0, 0.5f, 0), 0.42f, 0.38f, 0.5f, 10, topCap: true);
            Frustum(b, SiegeMat.Iron, c + V(0, 0.18f, 0), 0.4f, 0.41f, 0.07f, 10);
            Frustum(b, SiegeMat.Iron, c + V(0, ScaffoldHeight, 0), 0.41f, 0.39f, 0.07f, 10);
        }

        private void Well(Batch b, SiegeRect r)
        {
            // The well stands on the ground at the rectangle's center.
            Vector3 c = V(r.CenterX, 0f, r.CenterZ);
            if (VanillaProp != null)
            {
                AddProp(b, SceneryProp.Well, 0, c, Quaternion.identity);
                return;
            }
            DrawWell(b, c);
        }

        /// <summary>
        /// Two builds chosen by Stone: a ring of 12 logs with a thatch roof, or a stone ring with a
        /// tiled roof; both add dark inner faces, a dark disc at 0.5, two posts and a crossbeam.
        /// </summary>
        private void DrawWell(Batch b, Vector3 c)
        {
            if (!Stone)
            {
                const int wellSides = 12;
                for (var i = 0; i < wellSides; ++i)
                {
                    // The half-step offset puts each log on the middle of a side, between the
                    // corners used by the inner faces below.
                    float ang = (i + 0.5f) * Mathf.PI * 2f / wellSides;
                    var p = c + V(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * 1.24f;
                    // Heights cycle 1.1, 1.15 and 1.2 with i % 3; each log gets its own seed 9990
                    // + i.
                    TabsLog(b, p, p + Vector3.up * (1.1f + (i % 3) * 0.05f), 0.33f, 9990 + i, 8, false, false);
                }
                var sh = Pal(FortShadow);
                for (var i = 0; i < wellSides; ++i)
                {
                    float a0 = i * Mathf.PI * 2f / wellSides;
                    float a1 = (i + 1) * Mathf.PI * 2f / wellSides;
                    var o0 = V(Mathf.Sin(a0), 0f, Mathf.Cos(a0));
                    var o1 = V(Mathf.Sin(a1), 0f, Mathf.Cos(a1));
                    // -(o0 + o1) points toward the center, so these faces are the inside of the
                    // ring, from 0.45 up to 1.1.
                    PFace(b, sh, -(o0 + o1),
                        c + o0 * 0.95f + V(0f, 0.45f, 0f), c + o1 * 0.95f + V(0f, 0.45f, 0f), c + o1 * 0.95f + V(0f, 1.1f, 0f), c + o0 * 0.95f + V(0f, 1.1f, 0f));
                    Face(b, SiegeMat.Shadow, Vector3.up,
                        c + V(0f, 0.5f, 0f), c + o0 * 0.95f + V(0f, 0.5f, 0f), c + o1 * 0.95f + V(0f, 0.5f, 0f));
                }
                foreach (float sx in new[] { -1f, 1f })
                    TabsTimber(b, Pal(FrameTone), c + V(sx * HallDado, ScaffoldHeight, 0), c + V(sx * HallDado, 3.1f, 0), 0.18f, 0.18f, Vector3.forward, bevel: 0.03f);
                TabsLog(b, c + V(-1.4f, 2.7f, 0), c + V(StoneKeepWall, 2.7f, 0), 0.1f, 9999, 8, true, true);
                Roof(b, SiegeMat.Thatch, c + V(0, 3.05f, 0), 3.4f, 2.4f, 1.1f, true, RoofSnow);
                return;
            }
            var stone = SiegeMat.Stone;
            Frustum(b, stone, c, StoneDoorHalf, StoneKeepWall, 1.1f, 12);
            const int doorSides = 12;
            for (var i = 0; i < doorSides; ++i)
            {
                float a0 = i * Mathf.PI * 2f / doorSides;
                float a1 = (i + 1) * Mathf.PI * 2f / doorSides;
                var o0 = V(Mathf.Sin(a0), 0f, Mathf.Cos(a0));
                var o1 = V(Mathf.Sin(a1), 0f, Mathf.Cos(a1));
                var p0 = c + o0 * 1.1f;
                var p1 = c + o1 * 1.1f;
                // The inward stone faces sit at radius 1.1, and the lighter faces next cover the
                // top of the rim.
                Face(b, stone, -(o0 + o1),
                    p0 + V(0f, 0.45f, 0f), p1 + V(0f, 0.45f, 0f), p1 + V(0f, 1.1f, 0f), p0 + V(0f, 1.1f, 0f));
                Face(b, SiegeMat.StoneLight, Vector3.up,
                    p0 + V(0f, 1.1f, 0f), p1 + V(0f, 1.1f, 0f), c + o1 * StoneKeepWall + V(0f, 1.1f, 0f), c + o0 * StoneKeepWall + V(0f, 1.1f, 0f));
                Face(b, SiegeMat.Shadow, Vector3.up,
                    c + V(0f, 0.5f, 0f), p0 + V(0f, 0.5f, 0f), p1 + V(0f, 0.5f, 0f));
            }
            // Two posts and a crossbeam under the roof.
            foreach (float sx in new[] { -1f, 1f })
                Beam(b, SiegeMat.Timber, c + V(sx * HallDado, ScaffoldHeight, 0), c + V(sx * HallDado, 3.1f, 0), 0.18f, 0.18f);
            Log(b, SiegeMat.Timber, c + V(-1.4f, 2.7f, 0), c + V(StoneKeepWall, 2.7f, 0), 0.1f, 6);
            Roof(b, SiegeMat.RoofTile, c + V(0, 3.05f, 0), 3.4f, 2.4f, 1.1f, true, RoofSnow);
        }

        private static void Crates(Batch b, Vector3 p, int seed)
        {
            // Without a factory the crates are drawn directly.
            if (VanillaProp == null)
            {
                DrawCrates(b, p, seed);
                return;
            }
            AddProp(b, SceneryProp.Crate, 0, p, Quaternion.identity);
            // The scale factors shrink the factory crate to the smaller sizes used in DrawCrates.
            AddProp(b, SceneryProp.Crate, 0, p + V(0.95f, 0, 0.1f), Quaternion.identity, 0.7777778f);
            // Only even seeds get the third crate; negative odd seeds give a nonzero remainder and
            // are treated as odd.
            if (seed % 2 == 0)
                AddProp(b, SceneryProp.Crate, 0, p + V(0.2f, ArchDepth, 0), Quaternion.Euler(0, 25, 0), 0.6666667f, 1);
        }

        private static void DrawCrates(Batch b, Vector3 p, int seed)
        {
            Box(b, SiegeMat.Planks, p + V(0, 0.45f, 0), V(ArchDepth, ArchDepth, ArchDepth));
            Box(b, SiegeMat.Planks, p + V(0.95f, 0.35f, 0.10f), V(0.7f, 0.7f, 0.7f));
            if (seed % 2 == 0)
                RotatedBox(b, SiegeMat.Planks, p + V(0.2f, 1.2f, 0), V(0.6f, 0.6f, 0.6f), Quaternion.Euler(0, 25, 0));
        }

        /// <summary>
        /// NaN stands for no given yaw, because NaN never compares equal, so float.IsNaN is used.
        /// </summary>
        private static void HayStack(Batch b, Vector3 p, int seed, float yaw = float.NaN)
        {
            if (VanillaProp == null)
            {
                DrawHay(b, p, seed);
                return;
            }
            // A random yaw unless one is given.
            AddProp(b, SceneryProp.HayBale, 0, p, Quaternion.Euler(0f, float.IsNaN(yaw) ? Hash(seed, 77) * 360f : yaw, 0f), 1f, seed);
        }

        private static void DrawHay(Batch b, Vector3 p, int seed)
        {
            // A single seeded blob, 1.3 × 1.1 × 1.1, raised 0.5 above the given point.
            Rock(b, SiegeMat.Hay, p + V(0, 0.5f, 0), V(1.3f, 1.1f, 1.1f), seed);
        }
    }
}
