/*
 * Builds the siege battlefield as a tree of GameObjects under Root and tears it down again. Build
 * sets the options, creates one material per SiegeMat, then runs the scene builders in a fixed
 * order. Those builders add triangles to Batch objects per material; Emit turns each Batch into
 * one multi-submesh mesh, and the collider helpers add boxes or mesh colliders that are also
 * recorded as obstacles. Every mesh and material made here is tracked, so Dispose can destroy them
 * and clear all references, after which Build may run again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace TabsBannerlord.SiegePresentation
{
    /// <summary>Shared high-detail Bannerlord siege-scene geometry and strict colliders.</summary>
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        private void BuildArenaSurroundings()
        {
            // Houses, trees and hills go into separate batches so each becomes its own mesh, and
            // the hills can be emitted without shadows.
            Batch walls = new Batch(), trees = new Batch(), hills = new Batch();
            // Radius of the first ring of houses, 18 units beyond the outer facade.
            float ring = ArenaLayout.FacadeOuter + 18f;
            // 40 evenly spaced house slots; each slot holds up to two houses, one behind the
            // other.
            for (int k = 0; k < 40; k++)
            {
                // Slot centres sit half a step in, so slot 0 lies at 4.5 degrees and slot 1 at
                // 13.5 degrees.
                float angle = ((k + 0.5f) / 40f) * Mathf.PI * 2f;
                // Slots within 9 degrees of 0 or 180 degrees are left empty; slot 0 at 4.5 degrees
                // is dropped and slot 1 at 13.5 degrees is kept.
                if (Mathf.Min(Mathf.Abs(Mathf.DeltaAngle(angle * Mathf.Rad2Deg, 0f)),
                    Mathf.Abs(Mathf.DeltaAngle(angle * Mathf.Rad2Deg, 180f))) < 9f) continue;
                for (int h = 0; h < 2; h++)
                {
                    // The rear house is left out wherever this slot's hash falls below 0.35, which
                    // breaks up the second row.
                    if (h == 1 && Hash(k, 535) < 0.35f) continue;
                    // A small jitter in angle and a depth of ring+3 (front) or ring+16 (rear),
                    // plus up to 5, keeps the houses from lining up.
                    Vector3 c = Polar(angle + (Hash(k, 536 + h) - 0.5f) * 0.05f,
                        ring + 3f + h * 13f + Hash(k, 531 + h) * 5f, 0f);
                    // Footprint width runs 5 to 9 and depth 5 to 8 as the hash moves from 0 to 1;
                    // the rectangle is centred on c.
                    float w = 5f + Hash(k, 532 + h) * 4f, d = 5f + Hash(k, 533 + h) * 3f;
                    House(walls, new SiegeRect(c.x - w / 2, c.x + w / 2, c.z - d / 2, c.z + d / 2),
                        3.4f + Hash(k, 534 + h) * 2.6f, 540 + k * 3 + h);
                }
            }
            // 160 trees at hashed angles, 34 to 204 units beyond the house ring; only a 4 degree
            // gap around 0 and 180 degrees is kept clear of them.
            for (int n = 0; n < 160; n++)
            {
                float angle = Hash(n, 551) * Mathf.PI * 2f;
                float distance = ring + 34f + Hash(n, 552) * 170f;
                if (Mathf.Min(Mathf.Abs(Mathf.DeltaAngle(angle * Mathf.Rad2Deg, 0f)),
                    Mathf.Abs(Mathf.DeltaAngle(angle * Mathf.Rad2Deg, 180f))) < 4f) continue;
                PlantTree(trees, Polar(angle, distance, 0f), 6f + Hash(n, 553) * 8f, 560 + n);
            }
            // 44 hills, one in each equal sector, shifted within its sector by the hash and placed
            // 300 to 390 units out.
            for (int n = 0; n < 44; n++)
            {
                float angle = (n + Hash(n, 571)) / 44f * Mathf.PI * 2f;
                float distance = 300f + Hash(n, 572) * 90f;
                Vector3 foot = Polar(angle, distance, 0f);
                // Hill size runs 45 to 100; the rock is raised by a fifth of its size and
                // flattened to between 0.45 and 0.8 of it in height.
                float size = 45f + Hash(n, 573) * 55f;
                Rock(hills, SiegeMat.Mountain, foot + new Vector3(0f, size * 0.2f, 0f),
                    new Vector3(size, size * (0.45f + Hash(n, 574) * 0.35f), size * 0.8f), 580 + n);
                // With snow on, a smaller snow rock sits higher on each hill as a cap.
                if (Options.Snow)
                    Rock(hills, SiegeMat.Snow, foot + new Vector3(0f, size * 0.55f, 0f),
                        new Vector3(size * 0.45f, size * 0.22f, size * 0.36f), 680 + n);
            }
            Batch pavilions = new Batch();
            // 20 pavilions just outside the facade, kept 20 degrees clear of 0 and 180 degrees,
            // which is wider than the gaps for houses and trees.
            for (int k = 0; k < 20; k++)
            {
                float angle = (k + 0.5f) / 20f * Mathf.PI * 2f + (Hash(k, 581) - 0.5f) * 0.06f;
                if (Mathf.Min(Mathf.Abs(Mathf.DeltaAngle(angle * Mathf.Rad2Deg, 0f)),
                    Mathf.Abs(Mathf.DeltaAngle(angle * Mathf.Rad2Deg, 180f))) < 20f) continue;
                float distance = ArenaLayout.FacadeOuter + 7.5f + Hash(k, 582) * 2f;
                // The door vector is the negated ArenaLayout.Out for this spot, so each pavilion's
                // door points away from that direction.
                Pavilion(pavilions, Polar(angle, distance, 0f), 2.3f + Hash(k, 583) * 0.9f,
                    -ArenaLayout.Out(angle, distance));
            }
            Emit("Town houses", walls, Root.transform);
            Emit("Town trees", trees, Root.transform);
            // Pavilion cloth is emitted with the banner material in place of plain Cloth.
            Emit("Tournament pavilions", pavilions, Root.transform, true, true);
            // Hills cast no shadows.
            Emit("Distant hills", hills, Root.transform, false);
        }

        /// <summary>
        /// A twelve-sided tent: cloth wall panels, a conical roof drawn from both sides, a dark
        /// hanging flap under each eave, a dark door panel and a pole with a pennant.
        /// </summary>
        private static void Pavilion(Batch b, Vector3 foot, float radius, Vector3 door)
        {
            // The roof apex rises 1.1 times the radius above the 2.1 wall height; radius 2.5 puts
            // the apex at 4.85.
            float wallH = 2.1f, peak = wallH + radius * 1.1f;
            float segment = Mathf.PI * 2f / 12f;
            Vector3 apex = foot + new Vector3(0f, peak, 0f);
            // Atan2 of (x, z) matches the Sin/Cos used for l and r below, so panel 0 is centred on
            // the door direction.
            float facing = Mathf.Atan2(door.x, door.z);
            for (int k = 0; k < 12; k++)
            {
                float left = facing + (k - 0.5f) * segment, right = facing + (k + 0.5f) * segment;
                Vector3 l = new Vector3(Mathf.Sin(left), 0f, Mathf.Cos(left));
                Vector3 r = new Vector3(Mathf.Sin(right), 0f, Mathf.Cos(right));
                // The panel's outward normal is the mean of its two edge directions, which is the
                // direction of the panel's midpoint.
                Vector3 outward = (l + r).normalized;
                SiegeMat panel = k % 2 == 0 ? SiegeMat.Cloth : SiegeMat.ClothDark;
                Face(b, panel, outward, foot + l * radius, foot + l * radius + Vector3.up * wallH,
                    foot + r * radius + Vector3.up * wallH, foot + r * radius);
                // The eave ring sits 0.3 beyond the wall and a little below its top, so the roof
                // overhangs the wall panels.
                Vector3 eaveL = foot + l * (radius + 0.3f) + Vector3.up * (wallH - 0.05f);
                Vector3 eaveR = foot + r * (radius + 0.3f) + Vector3.up * (wallH - 0.05f);
                // Each roof triangle is added twice with opposite normals so it also shows from
                // below and inside.
                Face(b, panel, (outward + Vector3.up).normalized, eaveL, apex, eaveR);
                Face(b, panel, -(outward + Vector3.up).normalized, eaveL, apex, eaveR);
                // The flap uses the other cloth shade from its panel and hangs to a point 0.6
                // below the eave.
                Face(b, k % 2 == 0 ? SiegeMat.ClothDark : SiegeMat.Cloth, outward,
                    eaveL, eaveR, foot + outward * (radius + 0.32f) + Vector3.up * (wallH - 0.6f));
            }
            Vector3 facingOut = door.normalized, forward = Vector3.Cross(Vector3.up, facingOut);
            // Flat panels lie closer in than the radius, at radius times cos of half a segment;
            // the extra 0.03 keeps the door in front of the door-facing panel.
            Vector3 frame = foot + facingOut * (radius * Mathf.Cos(segment * 0.5f) + 0.03f);
            Face(b, SiegeMat.Shadow, facingOut, frame - forward * 0.45f,
                frame - forward * 0.45f + Vector3.up * 1.75f,
                frame + forward * 0.45f + Vector3.up * 1.75f,
                frame + forward * 0.45f);
            // The pole runs from just under the apex to 1.4 above it; the pennant is a two-sided
            // triangle hung from near its top.
            Log(b, SiegeMat.Timber, apex - Vector3.up * 0.2f, apex + Vector3.up * 1.4f, 0.05f, 5);
            Vector3 beam = apex + Vector3.up * 1.35f;
            Face(b, SiegeMat.Cloth, facingOut, beam, beam + forward * 0.9f - Vector3.up * 0.2f, beam - Vector3.up * 0.45f);
            Face(b, SiegeMat.Cloth, -facingOut, beam, beam + forward * 0.9f - Vector3.up * 0.2f, beam - Vector3.up * 0.45f);
        }

        public GameObject Root { get; private set; }
        /// <summary>
        /// Asks ModelOverride for a replacement model by key; returns null when there is no
        /// override or it yields nothing, so the caller can build its own geometry.
        /// </summary>
        private GameObject PlaceModel(string key, Transform parent, Vector3 localPosition)
        {
            GameObject scene = ModelOverride?.Invoke(new[] { key });
            if (scene == null) return null;
            // Instantiated with worldPositionStays false, so localPosition below is relative to
            // parent.
            GameObject prop = Object.Instantiate(scene, parent, false);
            prop.name = "Model " + key;
            prop.transform.localPosition = localPosition;
            prop.SetActive(true);
            // Every descendant, inactive ones too, takes Root's layer so the prop renders and
            // collides like the built geometry.
            foreach (var t in prop.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Root.layer;
            return prop;
        }
        /// <summary>
        /// Depth-first search that includes inactive objects and root itself; returns the first
        /// exact name match, or null.
        /// </summary>
        private static Transform FindChild(Transform root, string name)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }
        public int TriangleCount { get; private set; }
        public bool GateOpen { get; private set; }
        public SiegeBuildOptions Options { get { return _options; } }
        public Transform RamRoot { get; private set; }
        public Transform RamBeam { get; private set; }

        /// <summary>
        /// Convenience overload that packs the flags into a SiegeBuildOptions; the snow option and
        /// banner colour keep their defaults.
        /// </summary>
        public GameObject Build(Transform parent, Shader shader = null, bool leftBreach = true,
            bool rightBreach = true, bool leftTower = false, bool rightTower = false, bool hasRam = true)
        {
            return Build(parent, shader, new SiegeBuildOptions { LeftBreach = leftBreach, RightBreach = rightBreach,
                LeftTower = leftTower, RightTower = rightTower, HasRam = hasRam });
        }

        public GameObject Build(Transform parent, Shader shader, SiegeBuildOptions options)
        {
            // Only one scene per instance; call Dispose before building again.
            if (Root != null) throw new InvalidOperationException("Siege geometry is already built.");
            _options = options ?? new SiegeBuildOptions();
            TriangleCount = 0; GateOpen = false;
            // A tower is built on a side only when that side has no breach, even if the option
            // asks for one.
            _leftTower = _options.LeftTower && !_options.LeftBreach;
            _rightTower = _options.RightTower && !_options.RightBreach;
            _ground = _options.Snow ? SiegeMat.Snow : SiegeMat.Grass;
            Root = new GameObject("Bannerlord siege battlefield v" + 2);
            Root.transform.SetParent(parent, false);
            // Without a parent the scene uses layer 0; otherwise it takes the parent's layer, and
            // Child copies it to every object below.
            Root.layer = parent == null ? 0 : parent.gameObject.layer;

            try
            {
                // Materials must exist before any Emit, which reads _materials and
                // _bannerMaterial.
                BuildMaterials(shader);
                _fieldShader = shader;
                UseSiegeLook();
                BuildGround();
                BuildBackdrop();
                BuildFortification();
                BuildCourtyard();
                BuildCamp();
                BuildRam(_options.HasRam);
                if (_leftTower) BuildSiegeTower(-1);
                if (_rightTower) BuildSiegeTower(1);
                // One ladder for each entry in SiegeLayout.LadderXs.
                for (int i = 0; i < SiegeLayout.LadderXs.Length; i++) BuildLadder(i);
                FinishPalette();
                return Root;
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Negative side means left; zero and positive both mean right.
        /// </summary>
        public bool HasTower(int side) { return side < 0 ? _leftTower : _rightTower; }

        /// <summary>
        /// Swaps the intact and broken gate objects; either may be absent, and GateOpen is recorded
        /// anyway.
        /// </summary>
        public void SetGateOpen(bool open)
        {
            GateOpen = open;
            if (_gate != null) _gate.SetActive(!open);
            if (_brokenGate != null) _brokenGate.SetActive(open);
        }

        public void SetRamProgress(float progress, bool working)
        {
            if (RamBeam == null) return;
            // While working the beam swings with a period of about 1.5 seconds; idle it rests at
            // zero swing.
            float swing = working ? Mathf.Sin(Time.time * 4.2f) : 0f;
            // Each swing moves the beam up to 0.7 forward and back and lifts it up to 0.12 at both
            // ends of its arc.
            RamBeam.localPosition = new Vector3(0f, 2.15f + Mathf.Abs(swing) * 0.12f, swing * 0.7f);
        }

        // ── materials ──────────────────────────────────────────────────────
        private void BuildMaterials(Shader shader)
        {
            // With a scriptable pipeline asset in use, the URP shaders are tried first; otherwise
            // the built-in ones.
            bool pipeline = GraphicsSettings.renderPipelineAsset != null;
            if (shader == null && pipeline)
                shader = Shader.Find("Universal Render Pipeline/Lit")
                    ?? Shader.Find("Universal Render Pipeline/Simple Lit");
            // A caller shader is used as is; if none is given or found, Standard, then legacy
            // Diffuse, then Unlit/Texture are tried.
            shader = shader ?? Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse")
                ?? Shader.Find("Unlit/Texture");
            if (shader == null) throw new InvalidOperationException("No compatible siege scenery shader is available.");

            // One material per SiegeMat value, 0 to 50; the index doubles as the enum value.
            for (int t = 0; t < 51; t++)
            {
                SiegeMat mat = (SiegeMat)t;
                // Textures are made only when their slot is empty, so a later build reuses them;
                // HideAndDontSave keeps them out of the hierarchy and the saved scene.
                if (SharedTextures[t] == null)
                {
                    SharedTextures[t] = SiegeTextures.Create(mat);
                    SharedTextures[t].hideFlags = HideFlags.HideAndDontSave;
                }
                _materials[t] = NewMaterial(shader, SharedTextures[t], "Siege " + mat,
                    SiegeTextures.Smoothness(mat), mat == SiegeMat.Iron ? 0.35f : 0f, Color.white);
                if (mat == SiegeMat.Flame) Glow(_materials[t], SharedTextures[t], new Color(1.0f, 0.62f, 0.25f) * 1.6f);
                if (mat == SiegeMat.Glow) Glow(_materials[t], SharedTextures[t], new Color(1.0f, 0.70f, 0.32f) * 1.15f);
            }
            // The banner material reuses the dark cloth texture, tinted with the banner colour.
            _bannerMaterial = NewMaterial(shader, SharedTextures[(int)SiegeMat.ClothDark],
                "Siege banner", 0.05f, 0f, _options.BannerColor * HallDado);
        }

        private static void Glow(Material material, Texture texture, Color colour)
        {
            // The emission keyword and realtime emissive flag are both set so the glow shows
            // whether or not the shader has these properties.
            material.EnableKeyword("_EMISSION");
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", colour);
            if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", texture);
            material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
        }

        /// <summary>
        /// Sets both built-in and URP property names, each only if the shader has it, so one
        /// routine serves either pipeline.
        /// </summary>
        private static Material NewMaterial(Shader shader, Texture texture, string name, float smoothness,
            float metallic, Color tint)
        {
            Material m = new Material(shader) { name = name, hideFlags = HideFlags.DontSave };
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", texture);
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", texture);
            if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tint);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            if (m.HasProperty("_SpecColor")) m.SetColor("_SpecColor", new Color(0.08f, 0.08f, 0.08f));
            return m;
        }

        /// <summary>
        /// Turns a Batch into one mesh with a submesh per material that has vertices; an empty
        /// batch still yields its empty holder object.
        /// </summary>
        private GameObject Emit(string name, Batch batch, Transform parent, bool shadows = true, bool bannerCloth = false)
        {
            GameObject holder = Child(name, parent);
            if (batch.VertexCount == 0) return holder;

            List<Vector3> vertices = new List<Vector3>(batch.VertexCount);
            List<Vector3> normals = new List<Vector3>(batch.VertexCount);
            List<Vector2> uvs = new List<Vector2>(batch.VertexCount);
            List<List<int>> submeshes = new List<List<int>>();
            List<Material> materials = new List<Material>();
            for (int t = 0; t < 51; t++)
            {
                Part part = batch.Parts[t];
                if (part == null || part.Vertices.Count == 0) continue;
                List<int> indices = new List<int>(part.Vertices.Count);
                // Vertices are not shared, so indices simply run on from the vertex count so far;
                // a Cloth part of 6 vertices then a Timber part of 3 gives indices 0 to 5 and 6 to
                // 8.
                for (int k = 0; k < part.Vertices.Count; k++) indices.Add(vertices.Count + k);
                vertices.AddRange(part.Vertices);
                normals.AddRange(part.Normals);
                uvs.AddRange(part.Uvs);
                submeshes.Add(indices);
                // In banner batches the Cloth submesh takes the banner material.
                materials.Add(bannerCloth && t == (int)SiegeMat.Cloth ? _bannerMaterial : _materials[t]);
            }

            Mesh mesh = new Mesh { name = name };
            // Above 65000 vertices 16-bit indices cannot address every vertex, so 32-bit indices
            // are switched on.
            if (vertices.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = submeshes.Count;
            for (int m = 0; m < submeshes.Count; m++) mesh.SetTriangles(submeshes[m], m);
            mesh.RecalculateBounds();
            _meshes.Add(mesh);
            // Three vertices per triangle, since nothing is shared; 9 vertices add 3 triangles.
            TriangleCount += vertices.Count / 3;

            MeshFilter filter = holder.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            Renderer renderer = holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = materials.ToArray();
            renderer.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            return holder;
        }

        /// <summary>
        /// The child sits at the parent's origin and the offset goes into collider.center, so the
        /// recorded obstacle has no rotation.
        /// </summary>
        private BoxCollider BoxCollider(string name, Vector3 center, Vector3 size, Transform parent = null)
        {
            GameObject box = Child(name, parent ?? Root.transform);
            BoxCollider collider = box.AddComponent<BoxCollider>();
            collider.center = center;
            collider.size = size;
            RecordObstacle(name, center, size, Quaternion.identity);
            return collider;
        }

        /// <summary>
        /// Here the child's transform carries the position and rotation, and the collider is
        /// centred on it.
        /// </summary>
        private BoxCollider RotatedBoxCollider(string name, Vector3 center, Vector3 size, Quaternion rotation,
            Transform parent = null)
        {
            RecordObstacle(name, center, size, rotation);
            GameObject box = Child(name, parent ?? Root.transform);
            box.transform.localPosition = center;
            box.transform.localRotation = rotation;
            BoxCollider collider = box.AddComponent<BoxCollider>();
            collider.size = size;
            return collider;
        }

        /// <summary>
        /// Merges every part's vertices, whatever their material, into one triangle list with
        /// sequential indices; no normals or UVs are set, as a collider needs none.
        /// </summary>
        private MeshCollider MeshColliderFrom(string name, Batch batch, Transform parent = null)
        {
            List<Vector3> vertices = new List<Vector3>();
            foreach (Part part in batch.Parts)
                if (part != null) vertices.AddRange(part.Vertices);
            int[] indices = new int[vertices.Count];
            for (int k = 0; k < indices.Length; k++) indices[k] = k;
            Mesh mesh = new Mesh { name = name + " collision" };
            if (vertices.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(vertices);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();
            _meshes.Add(mesh);
            GameObject obj = Child(name, parent ?? Root.transform);
            MeshCollider collider = obj.AddComponent<MeshCollider>();
            collider.sharedMesh = mesh;
            return collider;
        }

        private GameObject Child(string name, Transform parent)
        {
            // The layer is set before parenting, so every object built here shares Root's layer.
            GameObject child = new GameObject(name) { layer = Root.layer };
            child.transform.SetParent(parent, false);
            return child;
        }

        public void Dispose()
        {
            // Root is hidden first because Destroy in play mode only takes effect at the end of
            // the frame.
            if (Root != null) Root.SetActive(false);
            DestroyOwned(Root);
            // Every reference is cleared so the geometry holds nothing destroyed and Build's
            // already-built check passes again.
            Root = null; _gate = null; _brokenGate = null; RamRoot = null; RamBeam = null;
            KeepLights.Clear(); KeepLightBase.Clear(); _keepDoorLeft = null; _keepDoorRight = null;
            HasKeepHall = false;
            GaolLights.Clear(); AlleyLights.Clear(); TownAlleys.Clear(); _gaolCellDoor = null;
            HasGaol = false;
            for (int i = 0; i < Towers.Length; i++) Towers[i] = null;
            for (int i = 0; i < Ladders.Length; i++) Ladders[i] = null;
            ArrowSills.Clear();
            foreach (Mesh mesh in _meshes) DestroyOwned(mesh);
            _meshes.Clear();
            // Materials and meshes are destroyed here; the shared textures are left in place for
            // reuse.
            for (int t = 0; t < _materials.Length; t++) { DestroyOwned(_materials[t]); _materials[t] = null; }
            DestroyOwned(_bannerMaterial); _bannerMaterial = null;
            DisposeField();
            TriangleCount = 0; GateOpen = false;
        }

        /// <summary>
        /// Play mode needs the deferred Destroy; in the editor only DestroyImmediate removes the
        /// object.
        /// </summary>
        private static void DestroyOwned(UnityEngine.Object value)
        {
            if (value == null) return;
            if (Application.isPlaying) Object.Destroy(value);
            else Object.DestroyImmediate(value);
        }

        // ── geometry helpers ───────────────────────────────────────────────
        private static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z); }
        /// <summary>
        /// All scene hashes use the fixed third argument 977, so the layout is the same on every
        /// build.
        /// </summary>
        private static float Hash(int x, int y) { return SiegeTextures.Hash(x, y, 977); }

        private static void Box(Batch b, SiegeMat m, Vector3 center, Vector3 size, bool bottom = false)
        {
            Vector3 h = size * 0.5f;
            // The four bottom corners: a0 at (-x,-z), d0 at (+x,-z), b0 at (+x,+z), c0 at (-x,+z);
            // sides are added in that order around the box.
            Vector3 a0 = center + V(-h.x, -h.y, -h.z), b0 = center + V(h.x, -h.y, h.z);
            Vector3 c0 = center + V(-h.x, -h.y, h.z), d0 = center + V(h.x, -h.y, -h.z);
            Vector3 up = V(0f, size.y, 0f);
            b.Quad(m, a0, a0 + up, d0 + up, d0);
            b.Quad(m, d0, d0 + up, b0 + up, b0);
            b.Quad(m, b0, b0 + up, c0 + up, c0);
            b.Quad(m, c0, c0 + up, a0 + up, a0);
            b.Quad(m, a0 + up, c0 + up, b0 + up, d0 + up);
            // The bottom face is optional, as most boxes stand on the ground.
            if (bottom) b.Quad(m, c0, a0, d0, b0);
        }

        /// <summary>A triangular/quad face wound so the normal agrees with <paramref name="outward"/>.</summary>
        private static void Face(Batch b, SiegeMat m, Vector3 outward, Vector3 p0, Vector3 p1, Vector3 p2, Vector3? p3 = null)
        {
            // If the normal given by the order p0, p1, p2 points away from outward, the vertex
            // order is reversed.
            bool flip = Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), outward) < 0f;
            if (p3 == null)
            {
                if (flip) b.Tri(m, p0, p2, p1); else b.Tri(m, p0, p1, p2);
            }
            else
            {
                if (flip) b.Quad(m, p3.Value, p2, p1, p0); else b.Quad(m, p0, p1, p2, p3.Value);
            }
        }

        /// <summary>Partition a wall face cell into 1–3 ashlars. Each cell has a native dressed
        /// course height and the courses break at slightly different lengths — so the joints read
        /// as running bond, never one unbroken vertical crack.</summary>
        private static List<Rect> StoneCluster(float cx, float cy, float cw, float ch, int i, int j, int seed)
        {
            List<Rect> stones = new List<Rect>();
            // Stone width is 0.44 to 0.62 and height 0.5 to 0.58 of that; kind is the hashed
            // pattern of the cell.
            float w = 0.44f + 0.18f * SiegeTextures.Hash(i, j, seed + 1);
            float h = w * (0.50f + 0.08f * SiegeTextures.Hash(i, j, seed + 2));
            int kind = (int)(SiegeTextures.Hash(i, j, seed + 5) * 5f);
            while (true)
            {
                // Cluster footprints: kinds 1 and 4 are two stones plus a 0.07 joint wide, kind 2
                // is 1.5 stones wide; kinds 2 to 4 are two courses tall.
                float cluster = kind == 1 || kind == 4 ? w * 2f + 0.07f : (kind == 2 ? w * 1.5f : w);
                float height = kind >= 2 ? h * 2f + 0.07f : h;
                // A pattern is taken once it fits the cell with 0.04 to spare; kind 0 is always
                // taken, shrunk if needed.
                if ((cluster <= cw - 0.04f && height <= ch - 0.04f) || kind == 0)
                {
                    if (kind == 0 && (w > cw - 0.04f || h > ch - 0.04f))
                    {
                        // Uniform scaling keeps the stone's proportions; a 0.5 by 0.27 stone in a
                        // 0.4 by 0.8 cell is scaled by 0.72.
                        float s = Mathf.Min((cw - 0.04f) / w, (ch - 0.04f) / h); w *= s; h *= s;
                        cluster = w; height = h;
                    }
                    // The cluster is placed at a hashed spot within the free space of its cell.
                    float x = cx + (cw - cluster) * SiegeTextures.Hash(i, j, seed + 3);
                    float y = cy + (ch - height) * SiegeTextures.Hash(i, j, seed + 4);
                    // Kinds 1 and 3 may use this narrower stone, capped at the full width w.
                    float tall = w * (ScaffoldHeight + 0.25f * SiegeTextures.Hash(i, j, seed + 6));
                    switch (kind)
                    {
                        case 0: stones.Add(new Rect(x, y, w, h)); break;
                        case 1: stones.Add(new Rect(x, y, w, h)); stones.Add(new Rect(x + w + 0.07f, y, Mathf.Min(tall, w), h)); break;
                        case 2: stones.Add(new Rect(x, y, w, h)); stones.Add(new Rect(x + w * 0.5f, y + h + 0.07f, w, h)); break;
                        case 3: stones.Add(new Rect(x, y, w, h)); stones.Add(new Rect(x + (w - Mathf.Min(tall, w)) * 0.5f, y + h + 0.07f, Mathf.Min(tall, w), h)); break;
                        default: stones.Add(new Rect(x, y, w, h)); stones.Add(new Rect(x + w + 0.07f, y, w, h)); stones.Add(new Rect(x + w * 0.5f + 0.035f, y + h + 0.07f, w, h)); break;
                    }
                    return stones;
                }
                // A pattern that does not fit falls back one kind at a time until kind 0.
                kind = kind == 0 ? 0 : kind - 1;
            }
        }

        /// <summary>Coursed ashlar with staggered joints over one wall face. <paramref name="skip"/>
        /// omits stones whose centre lies in a door/gate/balcony opening.</summary>
        private static void WallStones(Batch b, Vector3 origin, Vector3 along, Vector3 up, Vector3 outward,
            float length, float height, int seed, float chance = 0.42f, Func<Vector3, bool> skip = null,
            float margin = 0.3f, float cell = 1.3f, SiegeMat m = SiegeMat.WallStone)
        {
            // A margin is kept clear on every side; faces too small for one course get no stones.
            float innerLength = length - margin * 2f, innerHeight = height - margin * 2f;
            if (innerLength < 0.5f || innerHeight < 0.26f) return;
            // Cells aim at 1.3 wide and 0.806 tall; a 6 by 4 face gives 4 columns of 1.35 and 4
            // rows of 0.85.
            int cols = Mathf.Max(1, Mathf.RoundToInt(innerLength / cell));
            int rows = Mathf.Max(1, Mathf.RoundToInt(innerHeight / (cell * 0.62f)));
            float cw = innerLength / cols, ch = innerHeight / rows;
            Quaternion wall = Quaternion.LookRotation(outward, up);
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                {
                    // Only cells whose hash is at most chance get stones, so most of the face
                    // stays plain.
                    if (SiegeTextures.Hash(j, i, seed) > chance) continue;
                    int idx = 0;
                    foreach (Rect r in StoneCluster(margin + j * cw, margin + i * ch, cw, ch, j, i, seed))
                    {
                        Vector3 c = origin + along * r.center.x + up * r.center.y;
                        // idx counts before the skip test, so each stone's hashes stay the same
                        // whether or not an earlier stone was dropped.
                        idx++;
                        if (skip != null && skip(c)) continue;
                        float protrude = 0.1f + 0.05f * SiegeTextures.Hash(j * 4 + idx, i, seed + 7);
                        Quaternion q = Quaternion.AngleAxis((SiegeTextures.Hash(j * 5 + idx, i, seed + 8) - 0.5f) * 3f, outward);
                        // The box is depth protrude+0.04 and centred so its front stands protrude
                        // out and its back sits 0.04 inside the wall; it is rolled up to 1.5
                        // degrees about the wall normal.
                        BevelBox(b, m, c + outward * (protrude - 0.04f) * 0.5f, q * wall,
                            V(r.width, r.height, protrude + 0.04f), 0.028f);
                    }
                }
        }

        /// <summary>Coursed ashlar over a tower drum's outside. Stones lay radially and lean to lie
        /// flat against the curved shell (a dressed ring), stepping at the skip opening. The lean is
        /// baked into each stone's base so they meet radially yet bevel square and never overlap.</summary>
        private static void TowerStones(Batch b, Vector3 basePoint, float r, int sides, float y0, float y1,
            int seed, float chance = 0.42f, Func<Vector3, bool> skip = null, float taper = 0f, SiegeMat m = SiegeMat.WallStone)
        {
            // A 0.3 band is left at the top and bottom; rows use the wall's 0.806 course height.
            float circumference = r * Mathf.PI * 2f, height = y1 - y0 - 0.6f;
            if (height < 0.26f) return;
            int cols = Mathf.Max(3, Mathf.RoundToInt(circumference / 1.3f));
            int rows = Mathf.Max(1, Mathf.RoundToInt(height / 0.806f));
            float cw = circumference / cols, ch = height / rows;
            // The gap between a polygon side's midpoint and the circle; with r 4 and 16 sides it
            // is about 0.077.
            float halfChord = r * (1f - Mathf.Cos(Mathf.PI / sides));
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                {
                    if (SiegeTextures.Hash(j, i, seed) > chance) continue;
                    int idx = 0;
                    foreach (Rect stone in StoneCluster(j * cw, 0.3f + i * ch, cw, ch, j, i, seed))
                    {
                        idx++;
                        // taper narrows the drum with height, so a stone higher up sits on a
                        // smaller radius.
                        float wy = y0 + stone.center.y, radius = r - taper * (wy - y0);
                        // The cell x is arc length, so dividing by r gives the angle around the
                        // drum.
                        float ang = stone.center.x / r;
                        Vector3 outDir = V(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                        Vector3 c = basePoint + outDir * radius + Vector3.up * wy;
                        if (skip != null && skip(c)) continue;
                        // The bow of the curve across the stone's width; a 0.5 wide stone on
                        // radius 4 bows about 0.008.
                        float lean = (stone.width * stone.width) / (8f * radius);
                        float protrude = 0.1f + 0.05f * SiegeTextures.Hash(j * 4 + idx, i, seed + 7);
                        // Depth covers the protrusion, both curve gaps and 0.04, so the back of
                        // each stone reaches behind the flat facets of the drum.
                        float depth = protrude + halfChord + lean + 0.04f;
                        // The centre is set so the front face stands protrude outside the radius.
                        Vector3 at = c + outDir * (protrude - depth * 0.5f);
                        BevelBox(b, m, at, Quaternion.LookRotation(outDir), V(stone.width, stone.height, depth), 0.028f);
                    }
                }
        }

        /// <summary>
        /// Box given by two opposite corners instead of a centre and size.
        /// </summary>
        private static void Block(Batch b, SiegeMat m, Vector3 min, Vector3 max, bool bottom = false)
        {
            Box(b, m, (min + max) * 0.5f, max - min, bottom);
        }
    }
}
