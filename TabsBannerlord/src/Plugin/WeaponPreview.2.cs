using System;
using System.Linq;
using System.Collections.Generic;
using BepInEx.Logging;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using UnityEngine;
using UnityEngine.Rendering;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// A private, offscreen render of the weapon under the cursor.
    ///
    /// It owns its camera, lights and texture, so rendering it never disturbs
    /// the game's own view.
    /// </summary>
    internal sealed class WeaponPreview : IDisposable
    {
        /// <summary>
        /// Layer 31 is given to every object the preview owns, and both the camera and the lights
        /// cull to it alone, so nothing else in the scene shows up in the frame or is lit by these
        /// lights.
        /// </summary>
        private const int Layer = 31;
        // The framing margin is what keeps a long blade
        // comfortably inside the frame rather than just touching its edges.
        private const float FieldOfView = 18f;
        private const float Margin = 1.12f;

        /// <summary>
        /// Degrees. These are the starting turn and also what ResetView goes back to.
        /// </summary>
        public const float DefaultYaw = -16f;
        public const float DefaultRoll = -22f;

        private readonly GameObject _root;
        private readonly Transform _pivot;
        private readonly Camera _camera;
        private readonly MeshFilter _filter;
        private readonly MeshRenderer _renderer;

        private Mesh _mesh;
        private Material[] _fallback;
        private RenderTexture _texture;
        private string _signature;
        /// <summary>
        /// Yaw turns the weapon about the pivot's up axis and roll about its right axis. Rotate
        /// wraps both into [0, 360).
        /// </summary>
        private float _yaw = DefaultYaw;
        private float _roll = DefaultRoll;
        private float _distance = 1f;
        private float _fitAspect = -1f;
        /// <summary>
        /// Distinct vertices in pivot space. This is empty whenever no mesh is shown, and
        /// FitDistance then returns its 0.05 floor.
        /// </summary>
        private Vector3[] _points = new Vector3[0];
        /// <summary>
        /// Static, so the 576 sample turns (24 yaws × 24 pitches, 15° apart) are built once and
        /// shared by every preview.
        /// </summary>
        private static Quaternion[] _turns;
        // Rebuilt displays, turns and framings change the frame; passing time
        // alone never does.
        private bool _dirty = true;
        private bool _disposed;

        public Texture Texture => _texture;
        public bool HasModel => _mesh != null;
        public string Error { get; private set; } = "";
        /// <summary>
        /// False while the last build or texture creation failed, even if an older texture is still
        /// held.
        /// </summary>
        public bool Ready => _mesh != null && _texture != null && Error.Length == 0;

        public WeaponPreview()
        {
            _root = new GameObject("Bannerlord weapon preview");
            // HideAndDontSave keeps these objects out of the hierarchy and out of saved scenes, so
            // only Dispose removes them.
            _root.hideFlags = HideFlags.HideAndDontSave;
            _root.layer = Layer;
            // Far from anything a camera elsewhere could reach, and off until
            // Render is actually being called.
            _root.transform.position = new Vector3(0f, -28000f, 0f);
            _root.SetActive(false);
            // DontDestroyOnLoad is only valid in play mode; calling it in the editor would log an
            // error.
            if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(_root);

            GameObject pivot = new GameObject("Weapon preview pivot");
            pivot.hideFlags = HideFlags.HideAndDontSave;
            pivot.layer = Layer;
            pivot.transform.SetParent(_root.transform, false);
            _pivot = pivot.transform;

            GameObject child = new GameObject("Weapon preview model");
            child.hideFlags = HideFlags.HideAndDontSave;
            child.layer = Layer;
            child.transform.SetParent(_pivot, false);
            _filter = child.AddComponent<MeshFilter>();
            _renderer = child.AddComponent<MeshRenderer>();
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _renderer.enabled = false;

            GameObject cameraObject = new GameObject("Weapon preview camera");
            cameraObject.hideFlags = HideFlags.HideAndDontSave;
            cameraObject.layer = Layer;
            cameraObject.transform.SetParent(_root.transform, false);
            _camera = cameraObject.AddComponent<Camera>();
            _camera.enabled = false;
            _camera.fieldOfView = FieldOfView;
            // The frame resets
            // every pixel, so nothing from an earlier weapon or turn survives.
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color(0.11f, 0.14f, 0.15f, 1f);
            // Nothing the preview does not own may be seen by it.
            _camera.cullingMask = 1 << Layer;
            _camera.useOcclusionCulling = false;
            _camera.allowHDR = false;
            _camera.nearClipPlane = 0.01f;
            _camera.farClipPlane = 50f;

            // A warm key, a cool fill and a soft back rim, none casting shadows.
            AddLight("Weapon preview key light", Quaternion.Euler(18f, 28f, 0f), 1.1f, new Color(1.00f, 0.96f, 0.90f));
            AddLight("Weapon preview fill light", Quaternion.Euler(12f, -40f, 0f), 0.45f, new Color(0.80f, 0.88f, 1.00f));
            AddLight("Weapon preview rim light", Quaternion.Euler(25f, 200f, 0f), 0.50f, new Color(1.00f, 0.95f, 0.85f));
        }

        private void AddLight(string name, Quaternion rotation, float intensity, Color color)
        {
            GameObject lightObject = new GameObject(name);
            lightObject.hideFlags = HideFlags.HideAndDontSave;
            lightObject.layer = Layer;
            lightObject.transform.SetParent(_root.transform, false);
            lightObject.transform.localRotation = rotation;
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = intensity;
            light.color = color;
            light.shadows = LightShadows.None;
            light.cullingMask = 1 << Layer;
        }

        /// <summary>
        /// Swaps the displayed weapon. A composition nobody has finished does
        /// not build, so the caller never needs to gate the call.
        /// </summary>
        public void Show(Campaign campaign, WeaponClass weaponClass, IList<string> parts)
        {
            if (_disposed) return;
            // The signature covers class, parts (a null part counts as empty) and whether the
            // database can be used. A repeat call with the same inputs is free, and the preview
            // rebuilds once the database becomes ready.
            string signature = ((int)weaponClass) + "|" + string.Join("|", (parts == null ? new string[0]
                : parts.Select(p => p ?? "")).ToArray()) + "|" + (campaign != null && TabsAdapter.DatabaseReady);
            if (signature == _signature) return;
            _signature = signature;
            Rebuild(campaign, weaponClass, parts);
        }

        public void Rotate(float yaw, float roll)
        {
            // Repeat keeps the angles bounded however long the user keeps dragging, for example
            // -16 + (-350) becomes 354.
            _yaw = Mathf.Repeat(_yaw + yaw, 360f);
            _roll = Mathf.Repeat(_roll + roll, 360f);
            ApplyTransform();
        }

        public void ResetView()
        {
            _yaw = DefaultYaw;
            _roll = DefaultRoll;
            ApplyTransform();
        }

        /// <summary>
        /// Draws the weapon into <see cref="Texture"/>.
        /// A target the graphics device has lost is recreated.
        /// </summary>
        public void Render(int width, int height)
        {
            if (_disposed || _mesh == null) return;
            // Clamped to 32 to 2048 pixels. This also guards the aspect division below against a
            // zero or negative height.
            width = Mathf.Clamp(width, 32, 2048);
            height = Mathf.Clamp(height, 32, 2048);

            if (_texture == null || !_texture.IsCreated()
                || _texture.width != width || _texture.height != height)
            {
                ReleaseTexture();
                _texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
                _texture.name = "Bannerlord weapon preview";
                _texture.hideFlags = HideFlags.HideAndDontSave;
                _texture.antiAliasing = 4;
                _texture.filterMode = FilterMode.Bilinear;
                _texture.wrapMode = TextureWrapMode.Clamp;
                // If Create fails, the texture is dropped and Error is set, so Ready stays false.
                // The next call tries again because _texture is null.
                if (!_texture.Create())
                {
                    ReleaseTexture();
                    Error = "The graphics device could not create the preview image.";
                    return;
                }
                // Created after the last change, so it still needs this frame.
                _camera.targetTexture = _texture;
                _dirty = true;
            }
            if (!_dirty) return;

            // The distance is only fitted again when the image's shape actually
            // changes. The fit scans every vertex against every orientation,
            // which is far too much to do every frame on the main thread.
            Frame((float)width / height);

            // Rendering can change the active render target, so the previous one is restored even
            // if rendering throws.
            RenderTexture previous = RenderTexture.active;
            try
            {
                // The root is only active for this one render call, so the lights and model never
                // affect other cameras at any other time.
                _root.SetActive(true);
                _camera.Render();
                // Only cleared after a successful render, so a throw leaves the frame to be drawn
                // again on the next call.
                _dirty = false;
            }
            finally
            {
                _root.SetActive(false);
                RenderTexture.active = previous;
            }
        }

        private void Rebuild(Campaign campaign, WeaponClass weaponClass, IList<string> parts)
        {
            // An unfinished composition shows nothing.
            DestroyMesh();
            Error = "";
            // A non-empty DesignReason means the design is incomplete. In that case the preview is
            // left empty with no error.
            if (parts == null || Smithing.DesignReason(weaponClass, parts).Length > 0) return;

            try
            {
                CraftedWeaponMesh.Geometry geometry = CraftedWeaponMesh.Build(weaponClass, parts);
                Material[] materials = CraftedWeaponTemplates.PreviewMaterials(campaign, weaponClass);
                if (materials == null || materials.Length == 0)
                    materials = FallbackMaterials();
                // An empty slot takes metal, except the last of several slots, which takes wood.
                // For 3 slots, slot 2 gets wood and slots 0 and 1 get metal.
                for (int i = 0; i < materials.Length; i++)
                    if (materials[i] == null)
                        materials[i] = FallbackMaterials()[i > 0 && i == materials.Length - 1 ? 1 : 0];

                // Each family's part frame is turned to face the camera, which
                // looks down +Z with Y up.
                Matrix4x4 axes = new Matrix4x4();
                WeaponFamily family = Smithing.ClassDef(weaponClass).Family;
                // Shields only flip Z so their face points at the camera. Every other family swaps
                // X and Y so the length runs vertically, and bows also send part Y along -Z.
                if (family == WeaponFamily.Shield)
                {
                    axes.SetColumn(0, new Vector4(1f, 0f, 0f, 0f));
                    axes.SetColumn(1, new Vector4(0f, 1f, 0f, 0f));
                    axes.SetColumn(2, new Vector4(0f, 0f, -1f, 0f));
                }
                else if (family == WeaponFamily.Bow)
                {
                    axes.SetColumn(0, new Vector4(0f, 0f, 1f, 0f));
                    axes.SetColumn(1, new Vector4(1f, 0f, 0f, 0f));
                    axes.SetColumn(2, new Vector4(0f, -1f, 0f, 0f));
                }
                else
                {
                    axes.SetColumn(0, new Vector4(0f, 1f, 0f, 0f));
                    axes.SetColumn(1, new Vector4(1f, 0f, 0f, 0f));
                    axes.SetColumn(2, new Vector4(0f, 0f, -1f, 0f));
                }
                axes.SetColumn(3, new Vector4(0f, 0f, 0f, 1f));

                // Centred on the part's own bounds, so the turn is about its
                // middle rather than its pommel.
                Bounds box = new Bounds(geometry.Vertices.Count > 0 ? geometry.Vertices[0] : Vector3.zero, Vector3.zero);
                foreach (Vector3 vertex in geometry.Vertices)
                    box.Encapsulate(vertex);
                Vector3 centre = axes.MultiplyPoint3x4(box.center);
                // The translation is set after the rotation, using the rotated centre, so the
                // centre maps to the pivot origin.
                axes.SetColumn(3, new Vector4(-centre.x, -centre.y, -centre.z, 1f));

                // Only arms classes map material slots by name. Other classes use plain slot
                // indices.
                _mesh = Smithing.IsArms(weaponClass)
                    ? CraftedWeaponMesh.ToMesh(geometry, axes, materials.Length,
                        CraftedWeaponMesh.SlotsByName(materials), "Forged weapon preview")
                    : CraftedWeaponMesh.ToMesh(geometry, axes, materials.Length, "Forged weapon preview");
                _mesh.hideFlags = HideFlags.HideAndDontSave;

                // Every distinct vertex, in the pivot's space, for the
                // per-orientation fit below.
                _points = geometry.Vertices.Select(v => axes.MultiplyPoint3x4(v))
                    .Distinct().ToArray();
                // Forces Frame to fit the distance again for the new points, even at the same
                // aspect.
                _fitAspect = -1f;

                _filter.sharedMesh = _mesh;
                _renderer.sharedMaterials = materials;
                _renderer.enabled = true;
                ApplyTransform();
            }
            catch (Exception ex)
            {
                DestroyMesh();
                Error = "Preview unavailable: " + ex.Message;
                // Logging goes through the plugin only if it exists. The error text alone is
                // enough for callers to see the failure.
                if (BannerlordPlugin.Instance != null)
                    BannerlordPlugin.Instance.Log.LogWarning("[smithy] weapon preview failed: " + ex);
            }
        }

        /// <summary>
        /// Plain stand-in materials, metal and wood, for slots no template
        /// supplies.
        /// </summary>
        private Material[] FallbackMaterials()
        {
            if (_fallback != null) return _fallback;
            // This falls back through simpler built-in shaders in turn, in case one is stripped
            // from the build.
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Unlit/Color");
            Material metal = new Material(shader);
            metal.name = "Weapon preview metal";
            metal.hideFlags = HideFlags.HideAndDontSave;
            metal.color = new Color(0.72f, 0.74f, 0.78f);
            Material wood = new Material(shader);
            wood.name = "Weapon preview wood";
            wood.hideFlags = HideFlags.HideAndDontSave;
            wood.color = new Color(0.45f, 0.30f, 0.19f);
            // Set only where the shader has them.
            if (metal.HasProperty("_Metallic"))
            {
                metal.SetFloat("_Metallic", 0.75f);
            }
            if (metal.HasProperty("_Glossiness"))
            {
                metal.SetFloat("_Glossiness", 0.55f);
            }
            if (wood.HasProperty("_Glossiness"))
            {
                wood.SetFloat("_Glossiness", 0.15f);
            }
            // Cached and reused across rebuilds. Dispose is the only place that destroys it.
            _fallback = new[] { metal, wood };
            return _fallback;
        }

        private void ApplyTransform()
        {
            // Any change of turn means the next Render must draw again.
            _dirty = true;
            _pivot.localRotation = Quaternion.AngleAxis(_yaw, Vector3.up)
                * Quaternion.AngleAxis(_roll, Vector3.right);
        }

        /// <summary>
        /// Places the camera so the weapon fits the frame with a margin, and
        /// keeps the far plane beyond the weapon, so nothing in it is clipped.
        /// </summary>
        private void Frame(float aspect)
        {
            // The aspect is floored at 0.2 so a very narrow frame cannot push the distance toward
            // infinity.
            aspect = Mathf.Max(0.2f, aspect);
            if (Math.Abs(aspect - _fitAspect) > 0.0001f)
            {
                _fitAspect = aspect;
                _distance = FitDistance(aspect);
            }
            _camera.aspect = aspect;
            _camera.transform.localPosition = new Vector3(0f, 0f, -_distance);
            _camera.transform.localRotation = Quaternion.identity;
            // The far plane follows the distance. The weapon lies within about _distance of the
            // pivot, so twice that plus one always reaches past it.
            _camera.farClipPlane = _distance * 2f + 1f;
        }

        /// <summary>
        /// The camera distance at which the weapon, turned any of the sampled
        /// ways, fits the margin-widened frame of the given width over height.
        /// </summary>
        private float FitDistance(float aspect)
        {
            if (_turns == null)
            {
                var list = new List<Quaternion>();
                for (int yaw = 0; yaw < 360; yaw += 15)
                    for (int pitch = 0; pitch < 360; pitch += 15)
                        list.Add(Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(pitch, Vector3.right));
                _turns = list.ToArray();
            }
            // Dividing by Margin narrows the usable half-angle. With FOV 18 and Margin 1.12, tan
            // 9° ≈ 0.158 becomes about 0.141.
            float tangent = Mathf.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad) / Margin;
            float halfHeight = tangent;
            float halfWidth = tangent * aspect;
            // A minimum distance for an empty or tiny weapon.
            float distance = 0.05f;
            foreach (Quaternion turn in _turns)
                foreach (Vector3 point in _points)
                {
                    Vector3 p = turn * point;
                    // With the camera at (0,0,-d) looking down +Z, a point's
                    // screen fractions must satisfy |x| <= w(p.z + d) and
                    // |y| <= h(p.z + d); the tightest d over everything is the
                    // fit for this orientation, and the max over orientations
                    // holds for all of them.
                    distance = Mathf.Max(distance, Mathf.Max(Mathf.Abs(p.x) / halfWidth, Mathf.Abs(p.y) / halfHeight) - p.z);
                }
            return distance;
        }

        private void DestroyMesh()
        {
            if (_renderer != null) _renderer.enabled = false;
            if (_filter != null) _filter.sharedMesh = null;
            // Only the generated mesh is destroyed here. Materials are shared with templates,
            // apart from the fallbacks.
            if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            _mesh = null;
            _points = new Vector3[0];
            _fitAspect = -1f;
            _dirty = true;
        }

        private void ReleaseTexture()
        {
            if (_camera != null) _camera.targetTexture = null;
            if (_texture != null)
            {
                // Release frees the GPU memory, and Destroy removes the managed object.
                _texture.Release();
                UnityEngine.Object.Destroy(_texture);
            }
            _texture = null;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            DestroyMesh();
            ReleaseTexture();
            if (_fallback != null)
            {
                foreach (Material material in _fallback)
                    if (material != null)
                        UnityEngine.Object.Destroy(material);
                _fallback = null;
            }
            if (_root != null) UnityEngine.Object.Destroy(_root);
        }
    }
}
