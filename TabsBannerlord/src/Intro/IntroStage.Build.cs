/*
 * Builds the intro's whole scene in stages. Build is an iterator that makes a hidden root with one
 * holder per set, then yields a label before each heavy step, so a caller can spread the work over
 * frames and show progress. Ready turns true only when the enumeration reaches its end. The props
 * come first because their geometry object supplies the materials and banner templates that the
 * map banners, fires and smoke reuse. The geometry probes TopAt, SurfaceAt and OuterReach read the
 * stripped siege meshes to find where the banner pole stands and how far the tower reaches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.MapPresentation;
using TabsBannerlord.SiegePresentation;
using UnityEngine;

namespace TabsBannerlord.Intro
{
    /// <summary>The staged presentation behind the intro movie: space, the campaign map,
    /// the start town, the props and the siege, built step by step.</summary>
    public sealed partial class IntroStage : IDisposable
    {
        private Transform _space, _mapSet, _townSet, _props, _siegeSet, _actorsRoot;
        /// <summary>
        /// Three separate geometry builders, one for each of the props, town and siege sets, each
        /// keeping its own root.
        /// </summary>
        private SiegeBattleGeometry _propsGeometry, _townGeometry, _siegeGeometry;
        private IntroProps _p;
        /// <summary>
        /// Null when Options.World is null or the continent build threw, and MapPoint checks for
        /// this.
        /// </summary>
        private CampaignMapGeometry _map;
        private Light _sun, _glow;
        private float _fogDensity;
        private bool _fog;
        private IntroActor _hero, _rags, _young, _parent;
        private Material _black, _smoke, _dust;
        /// <summary>Where the raising pole is planted, in siege coordinates.</summary>
        private Vector3 _bannerFoot;
        /// <summary>
        /// Lowest z that OuterReach found near the tower drum, or zero if no vertex qualified.
        /// </summary>
        private float _towerReach;
        private const float MapBannerScale = 2.6f;
        /// <summary>
        /// Puffs per smoke column; BuildSmoke makes three columns, 66 puffs in all.
        /// </summary>
        private const int SmokePuffs = 22;
        private const float HeadPropsFit = 0.104f;
        private List<Light> _foreign;
        private const float MenuTrebuchetEvery = 9f;
        private const float MenuClimbEvery = 7f;
        private const float MenuRunEvery = 16f;
        private const float MenuRunSpeed = 7.5f;
        private const float MenuRamEvery = 1.9f;
        private List<float> _menuPosts;
        /// <summary>
        /// The grid bounds span 172 units in x and 90 in z, so at 0.75 per cell that is about 229
        /// by 120 cells.
        /// </summary>
        private const float GridMinX = -86f;
        private const float GridMaxX = 86f;
        private const float GridMinZ = -96f;
        private const float GridMaxZ = -6f;
        private const float GridCell = 0.75f;
        private const float GridMargin = 0.8f;
        private bool[,] _menuBlocked;
        private bool _grey;
        private const int LadderIndex = 2;
        private List<float> _crenels;
        private float[] _wallPosts;
        private float[] _impactPosts;
        private const float PlayerPoleFoot = 0.4f;

        public GameObject Root { get; private set; }
        public Camera Camera { get; private set; }
        public IntroOptions Options { get; private set; }
        public float Length => 128f;
        /// <summary>
        /// Set only in Build's final step, after the actors, so a caller that stops enumerating
        /// early never sees it true.
        /// </summary>
        public bool Ready { get; private set; }

        /// <summary>
        /// Runs lazily: nothing, not even Options, is set until the first MoveNext, and each
        /// yielded string names the work the next MoveNext performs.
        /// </summary>
        public IEnumerable<string> Build(Transform parent, IntroOptions options)
        {
            // A null options argument falls back to a default IntroOptions.
            Options = options ?? new IntroOptions();
            // DontSave keeps the generated stage out of saved scenes.
            Root = new GameObject("Bannerlord intro stage") { layer = Options.Layer, hideFlags = HideFlags.DontSave };
            if (parent != null) Root.transform.SetParent(parent, false);
            Root.transform.position = Options.Offset;
            // The root stays inactive for the whole build, so half-built sets never render.
            Root.SetActive(false);
            // Only an unparented root needs to survive scene loads; a parented one follows its
            // parent.
            if (Application.isPlaying && parent == null) UnityEngine.Object.DontDestroyOnLoad(Root);
            // One holder per set under Root; the town and actors sit at Root's own origin.
            _space = Holder("Space", SpaceAt);
            _mapSet = Holder("Continent", MapAt);
            _townSet = Holder("Start town", Vector3.zero);
            _props = Holder("Props", PropsAt);
            _siegeSet = Holder("Siege", SiegeAt);
            _actorsRoot = Holder("Actors", Vector3.zero);

            yield return "props";
            _propsGeometry = new SiegeBattleGeometry();
            // This must run before the later steps, which take materials from _propsGeometry and
            // templates from _p.Banners.
            _p = _propsGeometry.BuildIntroProps(_props, Options.Shader, new SiegeBuildOptions
            {
                Style = Options.Style,
                BannerColor = Options.TownBanner,
            });
            // Props come from a battle builder, so their physics parts and lights are removed
            // before they are posed as scenery.
            Strip(_p.Root);
            PlaceProps();
            BuildCameraAndLights();

            yield return "space";
            BuildSpace();

            yield return "the continent";
            // With no world, the map step is skipped entirely, leaving _map null and no map
            // banners or fires.
            if (Options.World != null)
            {
                // The try holds no yield because C# forbids yield inside a try that has a catch
                // clause.
                try
                {
                    // The map takes the world's own seed, so the same world gives the same
                    // continent.
                    _map = new CampaignMapGeometry(Options.World, Options.World.GenerationSeed);
                    _map.Build(_mapSet, Options.MapShader);
                    Strip(_mapSet.gameObject);
                    BuildMapBanners();
                    BuildMapFire();
                }
                catch (Exception ex)
                {
                    // The failure is recorded rather than thrown, so the town, siege and actors
                    // are still built; _map is dropped so MapPoint falls back to zero.
                    Error = "the continent could not be built: " + ex.Message;
                    _map?.Dispose();
                    _map = null;
                }
            }

            yield return "the start town";
            _townGeometry = new SiegeBattleGeometry();
            _townGeometry.BuildTown(_townSet, Options.Shader, new TownBuildOptions
            {
                Style = Options.Style,
                Snow = Options.Snow,
                Castle = Options.Castle,
                Seed = Options.TownSeed,
                BannerColor = Options.TownBanner,
            });
            Strip(_townGeometry.Root);

            yield return "the siege";
            _siegeGeometry = new SiegeBattleGeometry();
            // The siege is intact, with no breach, both towers and the ram, and it flies the enemy
            // colour.
            _siegeGeometry.Build(_siegeSet, Options.Shader, new SiegeBuildOptions
            {
                Style = Options.Style,
                Snow = false,
                LeftBreach = false,
                RightBreach = false,
                LeftTower = true,
                RightTower = true,
                HasRam = true,
                BannerColor = Options.EnemyColor,
            });
            Strip(_siegeGeometry.Root);
            // PlaceWarProps probes the siege meshes, so it must follow the siege build and Strip.
            PlaceWarProps();

            // The grey-texture steps are forwarded under a prefix so progress labels stay
            // distinct.
            foreach (var step in SiegeBattleGeometry.PrepareGreyTextures()) yield return "grey " + step;
            yield return "the actors";
            foreach (var step in BuildActors()) yield return step;
            Ready = true;
            yield return "ready";
        }

        /// <summary>
        /// Makes an empty child of Root on the stage layer at a local offset; Root must already
        /// exist.
        /// </summary>
        private Transform Holder(string name, Vector3 at)
        {
            var go = new GameObject(name) { layer = Options.Layer };
            go.transform.SetParent(Root.transform, false);
            go.transform.localPosition = at;
            return go.transform;
        }

        /// <summary>
        /// Turns built geometry into inert scenery, doing nothing for a null root.
        /// </summary>
        private static void Strip(GameObject root)
        {
            if (root == null) return;
            // Joints go before rigidbodies because Unity's joints require a Rigidbody, and
            // removing that body first would fail.
            foreach (var j in root.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(j);
            foreach (var r in root.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(r);
            foreach (var c in root.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            // Lights are disabled rather than destroyed, which keeps the stage's own lighting in
            // control.
            foreach (var l in root.GetComponentsInChildren<Light>(true)) l.enabled = false;
            // Every descendant takes the root's own layer, not Options.Layer.
            foreach (var t in root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = root.layer;
        }

        private void SetLayer(GameObject go)
        {
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Options.Layer;
        }

        /// <summary>
        /// Records a material in _owned, the same list that the meshes built here go into, and
        /// returns it so the call can wrap a creation expression.
        /// </summary>
        private Material Own(Material m)
        {
            _owned.Add(m);
            return m;
        }

        /// <summary>
        /// Only slots that hold the shared canvas material are swapped, and the colour is
        /// brightened by 1.2; a null renderer is ignored, which covers a banner with no cloth.
        /// </summary>
        private void Tint(Renderer cloth, Color colour)
        {
            if (cloth == null) return;
            var src = _propsGeometry.MaterialFor(SiegeMat.Canvas);
            var tinted = _propsGeometry.TintedMaterial(SiegeMat.Canvas, colour * 1.2f, "banner");
            var mats = cloth.sharedMaterials;
            // Unity returns a copy of sharedMaterials, so the edited array has to be assigned
            // back.
            for (int i = 0; i < mats.Length; i++) if (mats[i] == src) mats[i] = tinted;
            cloth.sharedMaterials = mats;
        }

        /// <summary>
        /// Takes the kingdoms' colours and pads them with generated hues up to count; it never
        /// trims a longer list.
        /// </summary>
        private List<Color> KingdomColours(int count)
        {
            var colours = Options.Kingdoms.Select(k => k.Color).ToList();
            while (colours.Count < count) colours.Add(Color.HSVToRGB((colours.Count * 0.137f + 0.05f) % 1f, 0.7f, 0.75f));
            return colours;
        }

        /// <summary>Tints the standards and cloths and places the dream, doorstep, steps,
        /// fire and alley sets.</summary>
        private void PlaceProps()
        {
            // Sized by the banner count so that every banner index has a colour.
            var colours = KingdomColours(_p.Banners.Count);
            for (int i = 0; i < _p.Banners.Count; i++) Tint(_p.BannerCloths[i], colours[i]);
            _p.Hill.localPosition = DreamAt;
            // The throne sits on the hill's top, which is HillTop above the dream point.
            _p.Throne.localPosition = DreamAt + new Vector3(0, _p.HillTop, 0);
            _p.Sun.localPosition = DreamAt + new Vector3(0, 13, 46);
            _p.Sun.localScale = Vector3.one * 0.55f;

            _p.Doorstep.localPosition = DoorstepAt;
            _p.Steps.localPosition = StepsAt;
            _p.FireSet.localPosition = FireAt;
            _p.Alley.localPosition = AlleyAt;
            Tint(_p.PlayerCloth, Options.PlayerColor);
            Tint(_p.EnemyCloth, Options.EnemyColor);

            // These props start hidden under the actors.
            foreach (var t in new[] { _p.Crown, _p.Purse, _p.Bundle, _p.Bandage, _p.Stick, _p.Coin })
            {
                // Reparented without keeping the world position, so each prop keeps its local pose
                // under the actors' holder.
                t.SetParent(_actorsRoot, false);
                t.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Moves the war props into the siege set; Boulders must have at least as many entries as
        /// Trebuchets because it is read by the same index.
        /// </summary>
        private void PlaceWarProps()
        {
            for (int i = 0; i < _p.Trebuchets.Count; i++)
            {
                _p.Trebuchets[i].SetParent(_siegeSet, false);
                _p.Trebuchets[i].localPosition = TrebuchetAt(i);
                _p.Boulders[i].SetParent(_siegeSet, false);
            }
            foreach (var s in _p.Splinters) s.SetParent(_siegeSet, false);
            foreach (var c in _p.Chunks) c.SetParent(_siegeSet, false);
            _p.EnemyBanner.SetParent(_siegeSet, false);
            _p.PlayerBanner.SetParent(_siegeSet, false);
            _p.Mound.SetParent(_siegeSet, false);
            _p.Mound.localPosition = MoundAt;

            // Deck height is the highest siege vertex within 4.7 units of the third drum's x at z
            // -5.5.
            float deckY = TopAt(_siegeGeometry.Root, new Vector2(SiegeLayout.DrumXs[2], -5.5f), 4.7f);
            _bannerFoot = new Vector3(SiegeLayout.DrumXs[2], deckY, -9.45f);
            if (Options.Style == SiegeStyle.TimberFort)
                _bannerFoot.y = SurfaceAt(_siegeGeometry.Root, new Vector2(_bannerFoot.x, _bannerFoot.z)) - 0.12f;
            // Forward reach of non-siege-engine meshes within 3.5 units of the same drum.
            _towerReach = OuterReach(_siegeGeometry.Root, SiegeLayout.DrumXs[2], 3.5f);
            BuildSmoke();
            BuildCrater();
        }

        /// <summary>Highest mesh vertex within the radius around xz, or zero.</summary>
        private static float TopAt(GameObject root, Vector2 xz, float radius)
        {
            float y = 0f;
            var toRoot = root.transform.parent.worldToLocalMatrix;
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                var m = toRoot * mf.transform.localToWorldMatrix;
                var c = mf.sharedMesh.bounds;
                var wc = m.MultiplyPoint3x4(c.center);
                // A mesh is skipped only when it is far in both x and z, so one that is far in
                // just one axis is still scanned.
                if (Mathf.Abs(wc.x - xz.x) > c.extents.magnitude + radius + 40f && Mathf.Abs(wc.z - xz.y) > c.extents.magnitude + radius + 40f) continue;
                foreach (var v in mf.sharedMesh.vertices)
                {
                    var w = m.MultiplyPoint3x4(v);
                    // Squared distances are compared, which avoids a square root per vertex.
                    if ((w.x - xz.x) * (w.x - xz.x) + (w.z - xz.y) * (w.z - xz.y) < radius * radius && w.y > y) y = w.y;
                }
            }
            return y;
        }

        /// <summary>The highest triangle surface straight below xz, the ram, towers and
        /// ladders excepted, or zero.</summary>
        private float SurfaceAt(GameObject root, Vector2 xz)
        {
            float y = 0f;
            var toRoot = root.transform.parent.worldToLocalMatrix;
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                var mesh = mf.sharedMesh;
                if (mesh == null) continue;
                // The ram, towers and ladders are skipped so the pole lands on the wall itself and
                // not on a siege engine.
                if (_siegeGeometry.RamRoot != null && mf.transform.IsChildOf(_siegeGeometry.RamRoot.transform)) continue;
                if (_siegeGeometry.Towers.Any(t => t != null && mf.transform.IsChildOf(t.Root))) continue;
                if (_siegeGeometry.Ladders.Any(l => l != null && mf.transform.IsChildOf(l))) continue;
                var m = toRoot * mf.transform.localToWorldMatrix;
                var c = mesh.bounds;
                var wc = m.MultiplyPoint3x4(c.center);
                // This is a generous cull radius; at unit scale lossyScale.magnitude is √3, about
                // 1.73.
                float wr = c.extents.magnitude * m.lossyScale.magnitude;
                if (new Vector2(wc.x - xz.x, wc.z - xz.y).sqrMagnitude > wr * wr) continue;
                var verts = mesh.vertices;
                var tris = mesh.triangles;
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    var a = m.MultiplyPoint3x4(verts[tris[t]]);
                    var b = m.MultiplyPoint3x4(verts[tris[t + 1]]);
                    var c3 = m.MultiplyPoint3x4(verts[tris[t + 2]]);
                    // Barycentric weights in the xz plane; a triangle that is edge-on when seen
                    // from above has a zero denominator and is skipped.
                    float den = (b.z - c3.z) * (a.x - c3.x) + (c3.x - b.x) * (a.z - c3.z);
                    if (Mathf.Abs(den) < 1e-8f) continue;
                    float u = ((b.z - c3.z) * (xz.x - c3.x) + (c3.x - b.x) * (xz.y - c3.z)) / den;
                    float v = ((c3.z - a.z) * (xz.x - c3.x) + (a.x - c3.x) * (xz.y - c3.z)) / den;
                    float w = 1 - u - v;
                    // The point lies inside only when all three weights are non-negative; at
                    // vertex c3, u = v = 0 and w = 1, giving h = c3.y.
                    if (u < 0 || v < 0 || w < 0) continue;
                    float h = u * a.y + v * b.y + w * c3.y;
                    if (h > y) y = h;
                }
            }
            return y;
        }

        /// <summary>The most forward reach (lowest z, above -30) of any raised mesh within
        /// halfWidth of x, the ram, towers and ladders excepted.</summary>
        private float OuterReach(GameObject root, float x, float halfWidth)
        {
            float reach = 0f;
            var toRoot = root.transform.parent.worldToLocalMatrix;
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                // When RamRoot is null the second test is false, so nothing is skipped here.
                if (mf.transform.IsChildOf(_siegeGeometry.RamRoot ?? root.transform) && _siegeGeometry.RamRoot != null) continue;
                if (_siegeGeometry.Towers.Any(t => t != null && mf.transform.IsChildOf(t.Root))) continue;
                if (_siegeGeometry.Ladders.Any(l => l != null && mf.transform.IsChildOf(l))) continue;
                var m = toRoot * mf.transform.localToWorldMatrix;
                foreach (var v in mf.sharedMesh.vertices)
                {
                    var w = m.MultiplyPoint3x4(v);
                    if (Mathf.Abs(w.x - x) < halfWidth && w.y > 0.3f && w.z > -30f && w.z < reach) reach = w.z;
                }
            }
            return reach;
        }

        /// <summary>
        /// Maps world xy onto the continent surface, with lift passed through; without a map it
        /// returns the origin.
        /// </summary>
        private Vector3 MapPoint(Vector2 world, float lift = 0)
        {
            return _map != null ? _map.Position(new Vec2(world.x, world.y), lift) : Vector3.zero;
        }

        // ------------------------------------------------------------ the map ---

        /// <summary>Copies of the standards on the map, one per kingdom at its seat.</summary>
        private void BuildMapBanners()
        {
            var colours = KingdomColours(Options.Kingdoms.Count);
            for (int i = 0; i < Options.Kingdoms.Count; i++)
            {
                var b = UnityEngine.Object.Instantiate(_p.Banners[i % _p.Banners.Count].gameObject, _mapSet, false).transform;
                b.name = "Map banner " + i;
                // Offset from the seat so the banner stands beside the settlement marker.
                b.localPosition = MapPoint(Options.Kingdoms[i].Seat) + new Vector3(1.6f, -0.1f, -1.2f);
                b.localRotation = Quaternion.identity;
                b.localScale = Vector3.one * 2.6f;
                // The first child renderer whose name contains "cloth" is tinted; if none is
                // found, Tint receives null and does nothing.
                Tint(b.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r => r.name.Contains("cloth")), colours[i]);
                SetLayer(b.gameObject);
                // The copy is activated explicitly, whatever state its template was in.
                b.gameObject.SetActive(true);
                _mapBanners.Add(b);
            }
        }

        /// <summary>Fires over the land, nearest the start point first, split into rings of
        /// one mesh each; each fire a fan of crossed cards.</summary>
        private void BuildMapFire()
        {
            const int Rings = 12;
            var world = Options.World;
            float w = (float)(world.Rows[0].Length * world.CellSize), h = (float)(world.Rows.Count * world.CellSize);
            // A fixed seed repeats the layout; sizes and phases draw from the same generator, so
            // changing the candidate count changes them too.
            var rng = new System.Random(77);
            // Points scattered around each location, then across the whole map; only land
            // is kept.
            var candidates = new List<Vector2>();
            foreach (var l in world.Locations)
                for (int i = 0; i < 9; i++)
                    candidates.Add(new Vector2((float)l.X + (float)(rng.NextDouble() - 0.5) * 9, (float)l.Y + (float)(rng.NextDouble() - 0.5) * 9));
            for (int i = 0; i < 1400; i++) candidates.Add(new Vector2((float)rng.NextDouble() * w, (float)rng.NextDouble() * h));
            // Only points inside the map and higher than 0.2 survive; _map is non-null here
            // because this runs inside the try after the build.
            candidates = candidates.Where(s => s.x > 0 && s.y > 0 && s.x < w && s.y < h && _map.HeightAt(s.x, s.y) > 0.2f).ToList();
            candidates.Sort((a, b) => (a - Options.StartPoint).sqrMagnitude.CompareTo((b - Options.StartPoint).sqrMagnitude));
            var flameShared = _propsGeometry.MaterialFor(SiegeMat.Flame);
            for (int ring = 0; ring < Rings; ring++)
            {
                var vs = new List<Vector3>();
                var uv = new List<Vector2>();
                var tris = new List<int>();
                // Integer slicing covers every candidate once; with 1000 candidates, ring 0 takes
                // 0 to 82 and ring 1 takes 83 to 165.
                for (int n = candidates.Count * ring / Rings, e = candidates.Count * (ring + 1) / Rings; n < e; n++)
                {
                    var at = MapPoint(candidates[n], -0.05f);
                    float size = 1.4f + (float)rng.NextDouble() * 2.6f;
                    float phase = (float)rng.NextDouble() * Mathf.PI;
                    // Three cards at 60° steps; each is a five-vertex fan of three triangles,
                    // written twice with opposite winding, so one fire is 30 vertices and 18
                    // triangles.
                    for (int k = 0; k < 3; k++)
                    {
                        float a = phase + k * Mathf.PI / 3f;
                        var across = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * size * 0.5f;
                        var crown = at + Vector3.up * size * 1.9f + across * 0.12f;
                        var mid = at + Vector3.up * size * 0.55f;
                        for (int sides = 0; sides < 2; sides++)
                        {
                            int b = vs.Count;
                            vs.Add(at - across * 0.55f); vs.Add(mid - across); vs.Add(crown); vs.Add(mid + across); vs.Add(at + across * 0.55f);
                            uv.Add(new Vector2(0.2f, 0)); uv.Add(new Vector2(0, 0.3f)); uv.Add(new Vector2(0.5f, 1)); uv.Add(new Vector2(1, 0.3f)); uv.Add(new Vector2(0.8f, 0));
                            if (sides == 0) tris.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3, b, b + 3, b + 4 });
                            else tris.AddRange(new[] { b, b + 2, b + 1, b, b + 3, b + 2, b, b + 4, b + 3 });
                        }
                    }
                }
                var m = new Mesh { name = "Intro fire " + ring };
                // The default 16-bit index cannot address more than 65535 vertices, so large rings
                // switch to 32-bit.
                if (vs.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m.SetVertices(vs);
                m.SetUVs(0, uv);
                m.SetTriangles(tris, 0);
                m.RecalculateNormals();
                m.RecalculateBounds();
                _owned.Add(m);
                var go = new GameObject("Fire " + ring) { layer = Options.Layer };
                go.transform.SetParent(_mapSet, false);
                go.AddComponent<MeshFilter>().sharedMesh = m;
                var mr = (Renderer)go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = flameShared;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Fires start hidden and are added in ring order, nearest first.
                go.SetActive(false);
                _flames.Add(go.transform);
            }
        }

        // ------------------------------------------------------- the siege ---

        private const int FireRings = 12;
        private Transform _crater, _planet, _ocean, _stars;

        private void BuildSmoke()
        {
            // Smoke and dust reuse the snow material with new tints, so no new texture is needed.
            _smoke = _propsGeometry.TintedMaterial(SiegeMat.Snow, new Color(0.66f, 0.63f, 0.60f), "smoke", new Color(0.10f, 0.095f, 0.09f));
            _dust = _propsGeometry.TintedMaterial(SiegeMat.Snow, new Color(0.86f, 0.8f, 0.7f), "dust", new Color(0.12f, 0.11f, 0.1f));
            // Three columns spread along the wall, each a clump of puffs.
            foreach (var at in new[] { new Vector3(-24f, 6f, 26f), new Vector3(16, 8, 38), new Vector3(50, 5, 20) })
            {
                var holder = new GameObject("Smoke column") { layer = Options.Layer }.transform;
                holder.SetParent(_siegeSet, false);
                holder.localPosition = at;
                _smokeColumns.Add(holder);
                for (int i = 0; i < SmokePuffs; i++)
                {
                    // The running puff count serves as a seed, so no two puffs across the columns
                    // share a noise offset.
                    int seed = _smokePuffs.Count;
                    // The lambda returns 0.82 plus up to 0.3 of Perlin noise keyed by the
                    // direction and the seed.
                    var puff = Sphere("Smoke puff", holder, 1f, _smoke, 1, d => 0.82f + 0.3f * Mathf.PerlinNoise(d.x * 2.1f + seed * 1.37f, d.y * 2.3f + d.z * 1.9f + seed * 0.71f), false);
                    puff.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    _smokePuffs.Add(puff);
                }
            }
            // Dust puffs, hidden until used.
            for (int i = 0; i < 10; i++)
            {
                var puff = Sphere("Dust puff", _siegeSet, 1f, _dust, 2, null, true);
                puff.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                puff.gameObject.SetActive(false);
                _dustPuffs.Add(puff);
            }
        }

        /// <summary>The ground at the impact, scorched and broken where the round came down.</summary>
        private void BuildCrater()
        {
            var shared = _propsGeometry.TintedMaterial(SiegeMat.StoneDark, new Color(0.45f, 0.43f, 0.42f), "crater");
            // A fixed seed keeps the crater's outline the same on each build.
            var rng = new System.Random(5);
            var mesh = new Mesh { name = "Intro crater" };
            // Index 0 is reserved for the centre; it is placed at z 0.35 once the rim exists.
            var vs = new List<Vector3> { Vector3.zero };
            var uv = new List<Vector2> { new Vector2(0.5f, 0.5f) };
            var tris = new List<int>();
            for (int i = 0; i < 14; i++)
            {
                // Fourteen rim points at radii from 1.2 to 2.1, squashed to 0.8 in y, lying just
                // behind the plane at z -0.02.
                float a = i * Mathf.PI * 2f / 14, rad = 1.2f + 0.9f * (float)rng.NextDouble();
                vs.Add(new Vector3(Mathf.Cos(a) * rad, Mathf.Sin(a) * rad * 0.8f, -0.02f));
                uv.Add(new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f));
            }
            vs[0] = new Vector3(0, 0, 0.35f);
            // A fan from the centre; the modulo closes it, so i = 13 gives the triangle 0, 1, 14.
            for (int i = 0; i < 14; i++) tris.AddRange(new[] { 0, 1 + (i + 1) % 14, 1 + i });
            mesh.SetVertices(vs); mesh.SetUVs(0, uv); mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            _owned.Add(mesh);
            var go = new GameObject("Intro crater") { layer = Options.Layer };
            go.transform.SetParent(_siegeSet, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = shared;
            // Hidden at the impact point and nudged back 0.02 in z, like the rim.
            go.transform.localPosition = ImpactAt + new Vector3(0, 0, -0.02f);
            go.SetActive(false);
            _crater = go.transform;
        }
    }
}
