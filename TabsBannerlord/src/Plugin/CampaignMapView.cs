/*
 * Renders a campaign map into an off-screen texture and converts between screen points and map
 * coordinates. The constructor builds the terrain under a hidden root placed far below the scene,
 * and Configure sizes the texture and aims an orthographic camera that is only drawn through
 * Render, when something is marked dirty. Callers refresh party markers between BeginParties and
 * EndParties, and map effects between BeginEffects and EndEffects. Project, GroundEllipse, TryPick
 * and PanDelta use the camera pose from the last Configure, so Configure must run before them. Map
 * point (x, y) becomes local (x, height, -y) under the root.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Content;
using TabsBannerlord.MapPresentation;
using UnityEngine;
using UnityEngine.Rendering;

namespace TabsBannerlord.Plugin
{
    using Core = TabsBannerlord.Core.Common;

    internal sealed class CampaignMapView : IDisposable
    {
        /// <summary>
        /// Background colour before lighting; SetLighting multiplies it channel by channel with the
        /// tint.
        /// </summary>
        private static readonly Color Sky = new Color(0.65f, 0.83f, 0.84f, 1f);
        /// <summary>
        /// Downward tilt of the camera, in degrees about its local x axis.
        /// </summary>
        private const float Pitch = 53f;
        private readonly GameObject _root;
        private readonly Camera _camera;
        private readonly CampaignMapGeometry _geometry;
        private readonly float _width;
        private readonly float _height;
        private readonly float _cell;
        private RenderTexture _texture;
        private Vector2 _size;
        private float _focusHeight;
        /// <summary>
        /// A value of -1 means nothing has been drawn into the current texture, so NeedsRender is
        /// true even when the view is not dirty.
        /// </summary>
        private int _renderedFrame = -1;
        private bool _dirty = true;
        private bool _disposed;

        public Texture Texture => _texture;
        /// <summary>
        /// Zoom is measured in screen units per map unit, because Configure sets the orthographic
        /// size to size.y / (2 * zoom).
        /// </summary>
        public float MaximumZoom => 65f;
        public Color Tint => _tint;

        public void SetLighting(Color tint)
        {
            // Alpha is forced to 1. When the geometry reports that the tint was not applied, the
            // camera and pawn colours stay unchanged.
            if (_disposed)
                return;
            tint.a = 1f;
            if (!_geometry.SetTint(tint))
                return;
            _tint = tint;
            _camera.backgroundColor = new Color(Sky.r * tint.r, Sky.g * tint.g, Sky.b * tint.b, 1f);
            // Keys are the untinted pawn colours, so a new tint is applied to the base colour and
            // never stacks on an earlier tint.
            foreach (KeyValuePair<Color, Material> item in _pawnMaterials)
                TintPawnMaterial(item.Value, item.Key);
            _dirty = true;
        }

        private void TintPawnMaterial(Material material, Color color)
        {
            // Alpha is taken from the base colour, not the tint. "_BaseColor" is set as well, for
            // shaders that read that property instead of the main colour.
            Color tinted = new Color(color.r * _tint.r, color.g * _tint.g, color.b * _tint.b, color.a);
            material.color = tinted;
            if (material.HasProperty("_BaseColor"))
                material.SetColor("_BaseColor", tinted);
        }

        /// <summary>
        /// Returns the half-width and half-height on screen of the box around a ground circle of
        /// the given radius. The radius is projected along local x and z as two screen vectors a
        /// and b. The circle's image is a·cosθ + b·sinθ, so its widest horizontal reach is
        /// sqrt(a.x² + b.x²), and the same holds vertically. Before Configure has set a size, the
        /// result is zero.
        /// </summary>
        public Vector2 GroundEllipse(Core.Vec2 centre, float radius)
        {
            if (_disposed || _size.x <= 0f)
                return Vector2.zero;
            Vector3 anchor = _geometry.Position(centre, 0f);
            Func<Vector3, Vector2> project = delegate(Vector3 local)
            {
                Vector3 viewport = _camera.WorldToViewportPoint(_root.transform.TransformPoint(local));
                // Viewport y grows upward, so it is flipped to get a y that grows downward from
                // the top of the view.
                return new Vector2(viewport.x * _size.x, (1f - viewport.y) * _size.y);
            };
            Vector2 origin = project(anchor);
            Vector2 x = project(anchor + new Vector3(radius, 0f, 0f)) - origin;
            Vector2 z = project(anchor + new Vector3(0f, 0f, radius)) - origin;
            return new Vector2(Mathf.Sqrt(x.x * x.x + z.x * z.x), Mathf.Sqrt(x.y * x.y + z.y * z.y));
        }

        public CampaignMapView(WorldDef world)
        {
            // The map width comes from the first row, so every row is taken to be as long as the
            // first.
            if (world == null || world.Rows.Count == 0)
                throw new ArgumentException("The campaign has no map geography.");
            _width = (float)(world.Rows[0].Length * world.CellSize);
            _height = (float)(world.Rows.Count * world.CellSize);
            _cell = (float)world.CellSize;
            _root = new GameObject("Bannerlord private campaign map")
            {
                hideFlags = HideFlags.HideAndDontSave,
                layer = 31
            };
            // The root sits far below the scene, stays inactive and uses layer 31, so normal
            // cameras never draw its contents; Render switches it on only while it draws.
            _root.transform.position = new Vector3(0f, -20000f, 0f);
            _root.SetActive(false);
            if (Application.isPlaying)
                UnityEngine.Object.DontDestroyOnLoad(_root);
            try
            {
                // If any step in this block throws, Dispose tears down what was built so far
                // before the exception propagates. This is why Dispose checks each field for null.
                _geometry = new CampaignMapGeometry(world, world.GenerationSeed);
                _geometry.Build(_root.transform, null);
                GameObject cameraObject = new GameObject("Campaign map camera")
                {
                    hideFlags = HideFlags.HideAndDontSave,
                    layer = 31
                };
                cameraObject.transform.SetParent(_root.transform, false);
                _camera = cameraObject.AddComponent<Camera>();
                // The camera is disabled so that it draws only when Render calls it.
                _camera.enabled = false;
                _camera.orthographic = true;
                _camera.clearFlags = CameraClearFlags.SolidColor;
                _camera.backgroundColor = Sky;
                // The mask -1 << 30 keeps only layers 30 and 31, so this camera ignores everything
                // else in the scene.
                _camera.cullingMask = -1 << 30;
                _camera.useOcclusionCulling = false;
                _camera.allowHDR = false;
                _camera.allowMSAA = false;
                _camera.nearClipPlane = 0.1f;
                // The camera sits about twice the map's largest side away from its target (see
                // Configure), so the far plane of five times that side plus a margin covers the
                // whole map.
                _camera.farClipPlane = Mathf.Max(_width, _height) * 5f + 200f;
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// The zoom is the smaller of the fits for width and for 80% of the height, scaled by 0.58,
        /// and never below 0.25. Example: a 200 by 150 map in a 1600 by 900 view gives min(8, 900 /
        /// 120 = 7.5) × 0.58 = 4.35.
        /// </summary>
        public float MinimumZoom(Vector2 size)
        {
            return Mathf.Max(0.25f, Mathf.Min(size.x / _width, size.y / (_height * 0.8f)) * 0.58f);
        }

        public Vector2 ClampFocus(Vector2 focus)
        {
            return new Vector2(
                Mathf.Clamp(focus.x, 0f, _width),
                Mathf.Clamp(focus.y, 0f, _height));
        }

        public void Configure(Vector2 focus, float zoom, float yaw, Vector2 size, float pixelScale)
        {
            if (_disposed)
                return;
            // The size is kept at least 1 by 1 so that later divisions by it are never by zero.
            _size = new Vector2(Mathf.Max(1f, size.x), Mathf.Max(1f, size.y));
            // The pixel scale is capped so that the longest texture side stays near 2304. Example:
            // a 1600 by 900 view at pixelScale 2 is capped to scale 1.44 and gives a 2304 by 1296
            // texture.
            float scale = Mathf.Min(Mathf.Max(0.1f, pixelScale), 2304f / Mathf.Max(_size.x, _size.y));
            int width = Mathf.Max(32, Mathf.RoundToInt(_size.x * scale));
            int height = Mathf.Max(32, Mathf.RoundToInt(_size.y * scale));
            // The texture is recreated only when it is missing, was lost by the device, or no
            // longer matches the size; otherwise it is reused.
            if (_texture == null || !_texture.IsCreated() || _texture.width != width || _texture.height != height)
            {
                ReleaseTexture();
                _texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
                {
                    name = "Bannerlord campaign map",
                    hideFlags = HideFlags.HideAndDontSave,
                    antiAliasing = 1
                };
                _texture.filterMode = FilterMode.Bilinear;
                _texture.wrapMode = TextureWrapMode.Clamp;
                if (!_texture.Create())
                    throw new InvalidOperationException("The graphics device could not create the campaign map image.");
                _camera.targetTexture = _texture;
                _dirty = true;
            }

            focus = ClampFocus(focus);
            // Example: a view 900 high at zoom 10 gives an orthographic size of 45, so 90 map
            // units fill the height. Zoom is clamped with the unclamped size argument, not _size.
            float orthographicSize = _size.y / (2f * Mathf.Clamp(zoom, MinimumZoom(size), MaximumZoom));
            Quaternion rotation = Quaternion.Euler(Pitch, yaw, 0f);
            // The focus point sits on the terrain surface at the focus. PanDelta later intersects
            // rays with a plane at this same height.
            _focusHeight = _geometry.HeightAt(focus.x, focus.y);
            Vector3 targetPoint = new Vector3(focus.x, _focusHeight, -focus.y);
            // The camera is pulled back along its view direction by more than the map's largest
            // side, so no terrain lies between it and the near plane.
            float distance = Mathf.Max(_width, _height) * 2f + 50f;
            Vector3 position = targetPoint - (rotation * Vector3.forward) * distance;
            // The camera pose is compared before it is assigned, so an unchanged view leaves the
            // current image in place.
            if (_camera.transform.localPosition != position || _camera.transform.localRotation != rotation ||
                _camera.orthographicSize != orthographicSize)
                _dirty = true;
            _camera.orthographicSize = orthographicSize;
            _camera.aspect = _size.x / _size.y;
            _camera.transform.localPosition = position;
            _camera.transform.localRotation = rotation;
        }

        public event Action BeforeRender;

        /// <summary>
        /// Uses the same condition as the early return in Render.
        /// </summary>
        public bool NeedsRender => !_disposed && _texture != null && (_dirty || _renderedFrame < 0);

        public void Render()
        {
            if (_disposed || _texture == null || (!_dirty && _renderedFrame >= 0))
                return;
            // The active render target is saved here and restored in finally, because drawing the
            // camera can change it.
            RenderTexture previous = RenderTexture.active;
            try
            {
                _root.SetActive(true);
                if (BeforeRender != null)
                {
                    try
                    {
                        // BeforeRender runs while the root is active. Any exception from it is
                        // logged and drawing still goes ahead.
                        BeforeRender();
                    }
                    catch (Exception exception)
                    {
                        BannerlordPlugin.Instance?.Log.LogWarning("[map] figure update failed: " + exception.Message);
                    }
                }
                _camera.Render();
                _renderedFrame = Time.frameCount;
                _dirty = false;
            }
            finally
            {
                // The root is switched off again even if drawing throws, so other cameras never
                // see the map.
                _root.SetActive(false);
                RenderTexture.active = previous;
            }
        }

        /// <summary>
        /// Gives a screen point in the same units as the size passed to Configure. When disposed,
        /// or when the point is behind the camera, it returns (-100000, -100000), far off any view.
        /// </summary>
        public Vector2 Project(Core.Vec2 point, float lift = 0.12f)
        {
            if (_disposed)
                return new Vector2(-100000f, -100000f);
            Vector3 viewport = _camera.WorldToViewportPoint(_root.transform.TransformPoint(_geometry.Position(point, lift)));
            return viewport.z <= 0f ? new Vector2(-100000f, -100000f) : new Vector2(viewport.x * _size.x, (1f - viewport.y) * _size.y);
        }

        /// <summary>
        /// Created on first use as a child of the hidden root, so anything attached to it is shown
        /// and hidden together with the map.
        /// </summary>
        public Transform FigureMount
        {
            get
            {
                if (_figureMount == null)
                {
                    GameObject mount = new GameObject("Map figures")
                    {
                        hideFlags = HideFlags.HideAndDontSave,
                        layer = 31
                    };
                    mount.transform.SetParent(_root.transform, false);
                    _figureMount = mount.transform;
                }
                return _figureMount;
            }
        }

        public GameObject PrivateWorld => _root;

        /// <summary>
        /// Returns coordinates local to the map root, not scene coordinates.
        /// </summary>
        public Vector3 MapPoint(Core.Vec2 point, float lift = 0f)
        {
            return _geometry.Position(point, lift);
        }

        public void MarkDirty() { _dirty = true; }

        public Core.Vec2 SiegeCampPoint(LocationDef location)
        {
            // When disposed or given a null location, the default Vec2 is returned.
            return _disposed || location == null ? new Core.Vec2() : _geometry.SiegeCampPoint(location);
        }

        /// <summary>
        /// Starts a new pass of party updates. ShowParty stamps each party it shows with this
        /// counter, and EndParties removes every pawn that was not stamped.
        /// </summary>
        public void BeginParties()
        {
            _pawnEpoch++;
        }

        public void ShowParty(string id, Core.Vec2 point, Color color, bool isPlayer, bool currentlyVisible)
        {
            if (_disposed)
                return;
            Vector2 projected = Project(point);
            // Parties more than 40 units outside the view are skipped without stamping, so
            // EndParties destroys their pawns and re-creates them when they come back into view.
            if (projected.x < -40f || projected.x > _size.x + 40f || projected.y < -40f || projected.y > _size.y + 40f)
                return;
            MapPawn pawn;
            if (!_pawns.TryGetValue(id, out pawn))
            {
                // No new pawns are created beyond 160; existing pawns still update.
                if (_pawns.Count >= 160)
                    return;
                EnsurePawnMeshes();
                GameObject root = new GameObject("Warband " + id)
                {
                    hideFlags = HideFlags.HideAndDontSave,
                    layer = 31
                };
                root.transform.SetParent(_root.transform, false);
                // Every body shares one fixed dark colour, which EndParties always keeps in its
                // set of colours in use.
                AddPawnPart(root.transform, "Traveller", _bodyMesh,
                    PawnMaterial(new Color(0.28f, 0.24f, 0.23f)));
                pawn = new MapPawn
                {
                    Root = root,
                    Banner = AddPawnPart(root.transform, "Banner", _bannerMesh, PawnMaterial(color))
                };
                _pawns.Add(id, pawn);
                _dirty = true;
            }
            pawn.Epoch = _pawnEpoch;
            Vector3 position = _geometry.Position(point, 0.06f);
            float scale = isPlayer ? 1.2f : 1f;
            // Parties not currently seen are drawn with a colour moved 70% toward grey-green.
            color = currentlyVisible ? color : Color.Lerp(color, new Color(0.55f, 0.6f, 0.6f), 0.7f);
            // Only the x scale is checked, because the scale is always uniform.
            if (pawn.Root.transform.localPosition != position || pawn.Root.transform.localScale.x != scale ||
                pawn.Color != color || !pawn.Root.activeSelf)
                _dirty = true;
            pawn.Root.transform.localPosition = position;
            pawn.Root.transform.localScale = Vector3.one * scale;
            pawn.Root.SetActive(true);
            // Materials are shared per colour through the cache, so the banner's material is
            // swapped rather than edited.
            if (pawn.Color != color)
                pawn.Banner.sharedMaterial = PawnMaterial(color);
            pawn.Color = color;
        }

        public void EndParties()
        {
            var remove = new List<string>();
            foreach (var item in _pawns)
            {
                if (item.Value.Epoch != _pawnEpoch)
                {
                    // The pawn is deactivated first because Destroy in play mode happens later,
                    // and a render before then would still draw it.
                    item.Value.Root.SetActive(false);
                    DestroyMapObject(item.Value.Root);
                    remove.Add(item.Key);
                    _dirty = true;
                }
            }
            foreach (string id in remove)
                _pawns.Remove(id);
            // After stale pawns are removed, cached materials whose colour no pawn uses are
            // destroyed, which keeps the cache from growing with every colour ever shown.
            var used = new HashSet<Color> { new Color(0.28f, 0.24f, 0.23f) };
            foreach (MapPawn pawn in _pawns.Values)
                used.Add(pawn.Color);
            var unused = new List<Color>();
            foreach (Color color in _pawnMaterials.Keys)
            {
                if (!used.Contains(color))
                    unused.Add(color);
            }
            foreach (Color color in unused)
            {
                DestroyMapObject(_pawnMaterials[color]);
                _pawnMaterials.Remove(color);
            }
        }

        private Material PawnMaterial(Color color)
        {
            Material material;
            if (_pawnMaterials.TryGetValue(color, out material))
                return material;
            // Chooses the unlit shader of the Universal Render Pipeline when a pipeline asset is
            // set, and the built-in unlit colour shader otherwise.
            Shader shader = GraphicsSettings.renderPipelineAsset != null
                ? Shader.Find("Universal Render Pipeline/Unlit")
                : Shader.Find("Unlit/Color");
            if (shader == null)
                throw new InvalidOperationException("No supported campaign marker shader is available.");
            material = new Material(shader)
            {
                name = "Campaign warband",
                hideFlags = HideFlags.HideAndDontSave,
                color = color
            };
            // The material is cached under its untinted colour, while its shown colour includes
            // the current lighting tint.
            TintPawnMaterial(material, color);
            _pawnMaterials.Add(color, material);
            return material;
        }

        private static MeshRenderer AddPawnPart(Transform parent, string name, Mesh mesh, Material material)
        {
            GameObject part = new GameObject(name)
            {
                hideFlags = HideFlags.HideAndDontSave,
                layer = 31
            };
            part.transform.SetParent(parent, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return renderer;
        }

        /// <summary>
        /// Both meshes are built once and shared by every pawn. A non-null body mesh shows that
        /// both already exist.
        /// </summary>
        private void EnsurePawnMeshes()
        {
            if (_bodyMesh != null)
                return;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // The body is made of four pieces: a tapered six-sided base 0.9 high, a four-sided
            // pyramid on top of it, an inverted pyramid below the pyramid's base, and a thin pole
            // 1.9 high offset to x = 0.39.
            AddFrustum(vertices, triangles, Vector3.zero, 0.3f, 0.21f, 0.9f, 6);
            AddFrustum(vertices, triangles, new Vector3(0f, 0.9f, 0f), 0.17f, 0f, 0.34f, 4);
            AddFrustum(vertices, triangles, new Vector3(0f, 0.75f, 0f), 0f, 0.17f, 0.15f, 4);
            AddFrustum(vertices, triangles, new Vector3(0.39f, 0f, 0f), 0.035f, 0.035f, 1.9f, 4);
            _bodyMesh = new Mesh { name = "Campaign traveller", hideFlags = HideFlags.HideAndDontSave };
            _bodyMesh.SetVertices(vertices);
            _bodyMesh.SetTriangles(triangles, 0);
            _bodyMesh.RecalculateNormals();
            _bodyMesh.RecalculateBounds();

            _bannerMesh = new Mesh { name = "Campaign banner", hideFlags = HideFlags.HideAndDontSave };
            _bannerMesh.vertices = new[]
            {
                new Vector3(0.42f, 1.85f, 0f), new Vector3(1.05f, 1.78f, 0.09f),
                new Vector3(0.95f, 1.24f, 0.06f), new Vector3(0.42f, 1.34f, 0f)
            };
            // Each triangle is listed in both windings, so the banner can be seen from either side
            // with culling on.
            _bannerMesh.triangles = new[] { 0, 1, 2, 0, 2, 3, 2, 1, 0, 3, 2, 0 };
            _bannerMesh.RecalculateNormals();
            _bannerMesh.RecalculateBounds();
        }

        /// <summary>
        /// Adds the side walls of a truncated cone with no end caps. Each side gets its own four
        /// vertices, so RecalculateNormals gives every face flat shading.
        /// </summary>
        private static void AddFrustum(List<Vector3> vertices, List<int> triangles, Vector3 start,
            float bottom, float top, float height, int sides)
        {
            for (int i = 0; i < sides; ++i)
            {
                float a = i * Mathf.PI * 2f / sides;
                float b = (i + 1) * Mathf.PI * 2f / sides;
                int offset = vertices.Count;
                vertices.Add(start + new Vector3(Mathf.Cos(a) * bottom, 0f, Mathf.Sin(a) * bottom));
                vertices.Add(start + new Vector3(Mathf.Cos(b) * bottom, 0f, Mathf.Sin(b) * bottom));
                vertices.Add(start + new Vector3(Mathf.Cos(b) * top, height, Mathf.Sin(b) * top));
                vertices.Add(start + new Vector3(Mathf.Cos(a) * top, height, Mathf.Sin(a) * top));
                triangles.AddRange(new[] { offset, offset + 2, offset + 1, offset, offset + 3, offset + 2 });
            }
        }

        private Ray LocalRay(Vector2 point)
        {
            // The screen point is converted to a viewport point with y flipped, and the ray is
            // then moved into the root's local space to match the geometry's coordinates.
            Ray world = _camera.ViewportPointToRay(new Vector3(point.x / _size.x, 1f - point.y / _size.y, 0f));
            return new Ray(_root.transform.InverseTransformPoint(world.origin),
                _root.transform.InverseTransformDirection(world.direction));
        }

        /// <summary>
        /// Intersects the rays through the view centre and through the centre plus the drag with
        /// the plane at the focus height. The difference is returned in map axes and points the
        /// opposite way to the drag, so adding it to the focus keeps the ground under the cursor.
        /// </summary>
        public Vector2 PanDelta(Vector2 screenDrag)
        {
            Ray from = LocalRay(_size * 0.5f);
            Ray to = LocalRay(_size * 0.5f + screenDrag);
            Vector3 first = from.GetPoint((_focusHeight - from.origin.y) / from.direction.y);
            Vector3 second = to.GetPoint((_focusHeight - to.origin.y) / to.direction.y);
            return new Vector2(first.x - second.x, second.z - first.z);
        }

        public bool TryPick(Vector2 point, out Core.Vec2 world)
        {
            world = new Core.Vec2();
            if (_disposed || _size.x <= 0f || _size.y <= 0f)
                return false;
            Ray ray = LocalRay(point);
            // The ray is first clipped to the box that holds the terrain: x from 0 to width, local
            // z from -height to 0, and y between the lowest and highest heights with a small
            // margin. A ray that misses this box cannot hit the terrain.
            float enter = 0f, leave = _camera.farClipPlane;
            if (!Clip(ray.origin.x, ray.direction.x, 0f, _width, ref enter, ref leave) ||
                !Clip(ray.origin.z, ray.direction.z, -_height, 0f, ref enter, ref leave) ||
                !Clip(ray.origin.y, ray.direction.y, _geometry.MinHeight - 0.05f, _geometry.MaxHeight + 0.05f, ref enter, ref leave))
                return false;
            // The ray is sampled in steps of 18% of a cell, never shorter than 0.025, until a
            // sample that is above the terrain is followed by one at or below it.
            float step = Mathf.Max(0.025f, _cell * 0.18f);
            float a = enter;
            Vector3 pa = ray.GetPoint(a);
            float da = pa.y - _geometry.HeightAt(pa.x, -pa.z);
            // The loop bound goes one step past the exit point, and b is clamped to it, so the
            // final sample lands exactly on the exit.
            for (float t = enter + step; t <= leave + step; t += step)
            {
                float b = Mathf.Min(t, leave);
                Vector3 pb = ray.GetPoint(b);
                float db = pb.y - _geometry.HeightAt(pb.x, -pb.z);
                if (da >= 0f && db <= 0f)
                {
                    float lo = a, hi = b;
                    // After 14 halvings the hit is located to 1/16384 of one sampling step.
                    for (int i = 0; i < 14; ++i)
                    {
                        float mid = (lo + hi) * 0.5f;
                        Vector3 pm = ray.GetPoint(mid);
                        if (pm.y > _geometry.HeightAt(pm.x, -pm.z)) lo = mid; else hi = mid;
                    }
                    Vector3 hit = ray.GetPoint((lo + hi) * 0.5f);
                    // Local -z is converted back to map y. The result is clamped to just inside
                    // the map so that later lookups stay in range.
                    world = new Core.Vec2(Mathf.Clamp(hit.x, 0f, _width - 0.001f), Mathf.Clamp(-hit.z, 0f, _height - 0.001f));
                    return true;
                }
                if (b >= leave)
                    break;
                a = b;
                da = db;
            }
            return false;
        }

        /// <summary>
        /// Clips the ray's parameter range against one axis-aligned slab and narrows enter and
        /// leave to the overlap. A ray nearly parallel to the slab does not narrow the range; it
        /// passes only if its origin lies inside the slab.
        /// </summary>
        private static bool Clip(float origin, float direction, float min, float max, ref float enter, ref float leave)
        {
            if (Mathf.Abs(direction) < 0.000001f)
                return origin >= min && origin <= max;
            float a = (min - origin) / direction;
            float b = (max - origin) / direction;
            if (a > b)
            {
                float t = a;
                a = b;
                b = t;
            }
            enter = Mathf.Max(enter, a);
            leave = Mathf.Min(leave, b);
            return leave >= enter;
        }

        /// <summary>
        /// Frees the GPU texture but keeps the geometry; the next Configure recreates the texture
        /// and forces a fresh render.
        /// </summary>
        public void Suspend()
        {
            if (_root != null)
                _root.SetActive(false);
            ReleaseTexture();
        }

        private void ReleaseTexture()
        {
            if (_camera != null)
                _camera.targetTexture = null;
            if (_texture == null)
                return;
            _texture.Release();
            DestroyMapObject(_texture);
            _texture = null;
            _dirty = true;
            // Resetting the rendered frame makes NeedsRender report true as soon as a new texture
            // exists.
            _renderedFrame = -1;
        }

        private Transform _figureMount;
        private GameObject _effectObject;
        private GameObject _glowObject;
        private Mesh _effectMesh;
        private Mesh _glowMesh;

        public void BeginEffects()
        {
            if (!_disposed)
                _geometry.ClearEffects();
        }

        public void ShowRaid(LocationDef location, float time, bool raiding, float damage)
        {
            if (!_disposed)
                _geometry.AddRaid(location, time, raiding, damage);
        }

        public void ShowHideout(LocationDef location, float time, bool occupied)
        {
            if (!_disposed)
                _geometry.AddHideout(location, time, occupied);
        }

        public void ShowSiege(SiegeVisual siege, float time)
        {
            if (!_disposed)
                _geometry.AddSiege(siege, time);
        }

        /// <summary>
        /// The two effect objects are created on first use. The view is marked dirty when effects
        /// exist now or existed before the upload, so effects that were cleared also get redrawn.
        /// </summary>
        public void EndEffects()
        {
            if (_disposed)
                return;
            if (_effectMesh == null)
            {
                _effectObject = EffectObject("Map effects", _geometry.SceneryMaterial, out _effectMesh);
                // Flames use the glow material when the geometry provides one, and the scenery
                // material otherwise.
                _glowObject = EffectObject("Map flames", _geometry.GlowMaterial ?? _geometry.SceneryMaterial, out _glowMesh);
            }
            bool hadEffects = _effectObject.activeSelf && _effectMesh.vertexCount > 0 ||
                _glowObject.activeSelf && _glowMesh.vertexCount > 0;
            _geometry.UploadEffects(_effectMesh, _glowMesh);
            bool hasEffects = !_geometry.EffectsEmpty;
            _effectObject.SetActive(_effectMesh.vertexCount > 0);
            _glowObject.SetActive(!_geometry.GlowEmpty);
            if (hasEffects || hadEffects)
                _dirty = true;
        }

        private GameObject EffectObject(string name, Material material, out Mesh mesh)
        {
            mesh = new Mesh
            {
                name = name,
                hideFlags = HideFlags.HideAndDontSave
            };
            // The mesh is flagged for frequent updates, because EndEffects uploads new data into
            // it on every pass.
            mesh.MarkDynamic();
            GameObject result = new GameObject(name)
            {
                hideFlags = HideFlags.HideAndDontSave,
                layer = 31
            };
            result.transform.SetParent(_root.transform, false);
            result.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = result.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return result;
        }

        private int _pawnEpoch;

        /// <summary>
        /// Epoch holds the pass in which the pawn was last shown. Color holds its last displayed
        /// colour, with dimming, which also serves as the key of its banner material.
        /// </summary>
        private sealed class MapPawn
        {
            public GameObject Root;
            public MeshRenderer Banner;
            public int Epoch;
            public Color Color;
        }

        private readonly Dictionary<string, MapPawn> _pawns =
            new Dictionary<string, MapPawn>(StringComparer.Ordinal);
        private readonly Dictionary<Color, Material> _pawnMaterials = new Dictionary<Color, Material>();
        private Mesh _bodyMesh;
        private Mesh _bannerMesh;
        private Color _tint = Color.white;

        /// <summary>
        /// Can be called more than once, and also runs from the constructor when it fails, which is
        /// why each field is checked before use. The root is destroyed last, which also removes the
        /// pawns, the figure mount and the effect objects under it.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            if (_root != null)
                _root.SetActive(false);
            ReleaseTexture();
            if (_geometry != null)
                _geometry.Dispose();
            if (_bodyMesh != null)
                DestroyMapObject(_bodyMesh);
            if (_bannerMesh != null)
                DestroyMapObject(_bannerMesh);
            if (_effectMesh != null)
                DestroyMapObject(_effectMesh);
            if (_glowMesh != null)
                DestroyMapObject(_glowMesh);
            foreach (Material material in _pawnMaterials.Values)
            {
                if (material != null)
                    DestroyMapObject(material);
            }
            _pawnMaterials.Clear();
            _pawns.Clear();
            if (_root != null)
                DestroyMapObject(_root);
        }

        /// <summary>
        /// In play mode Unity defers Destroy until later in the frame; outside play mode
        /// DestroyImmediate is needed.
        /// </summary>
        private static void DestroyMapObject(UnityEngine.Object obj)
        {
            if (Application.isPlaying)
                UnityEngine.Object.Destroy(obj);
            else
                UnityEngine.Object.DestroyImmediate(obj);
        }
    }
}
