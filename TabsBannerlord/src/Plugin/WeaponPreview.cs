using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;

namespace TabsBannerlord.Plugin
{
    // Small offscreen scene for the smithy's measured equipment preview.  It is
    // isolated from the game's own scene and lowered far outside normal gameplay
    // space; content is constructed directly from Campaign data and never reads
    // or writes the user's Mods/TabsUnitCreator/* files.
    internal sealed class WeaponPreview : IDisposable
    {
        /// <summary>
        /// Every preview object, the camera's culling mask and each light's mask use this one
        /// layer, so the camera draws only the preview and the lights fall only on it.
        /// </summary>
        private const int Layer = 31;
        /// <summary>
        /// This is the vertical field of view in degrees. FitDistance works from the tangent of
        /// half of it, about 0.158 before the margin.
        /// </summary>
        private const float FieldOfView = 18f;
        // Clear space between the drawing and the box, so it never touches the
        // edge of the image when you zoom in or swing it around.
        private const float Margin = 1.12f;
        // You look a little down the tip and not straight from the side, so an
        // arrow's flights, a halberd's blade and a glaive's head read at once.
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
        private float _yaw = DefaultYaw;
        private float _roll = DefaultRoll;
        // The camera is backed off along its own line of sight by just enough
        // for the whole drawing to fit across and through points spread over a
        // sphere of directions, so the silhouette never moves as it is turned:
        // it is still, and safe at any angle and aspect ratio.
        private float _distance = 1f;
        /// <summary>
        /// This is the aspect the current _distance was fitted for. -1 matches no real aspect,
        /// since Frame never passes one below 0.2, so it forces a fresh fit.
        /// </summary>
        private float _fitAspect = -1f;
        private Vector3[] _points = new Vector3[0];
        /// <summary>
        /// Shared by every instance and filled on the first fit: 24 spins by 24 leans in 15-degree
        /// steps, 576 turns in all.
        /// </summary>
        private static Quaternion[] _turns;
        private bool _disposed;
        /// <summary>
        /// Set whenever the model, orientation or target texture changes; Render draws only while
        /// it is set.
        /// </summary>
        private bool _dirty = true;

        /// <summary>
        /// Empty when nothing failed, and Ready is false while it holds text. Only Rebuild clears
        /// it, so a texture failure stays reported until the next build.
        /// </summary>
        public string Error { get; private set; } = "";
        public Texture Texture { get { return _texture; } }
        public bool HasModel { get { return _mesh != null; } }
        public bool Ready { get { return _mesh != null && _texture != null && Error.Length == 0; } }

        public WeaponPreview()
        {
            _root = new GameObject("Bannerlord weapon preview") { hideFlags = HideFlags.HideAndDontSave, layer = Layer };
            // Lowered far below the world and kept inactive except during Render, so it is drawn
            // only for the preview.
            _root.transform.position = new Vector3(0f, -28000f, 0f);
            _root.SetActive(false);
            // DontDestroyOnLoad is called only in play mode, where it keeps the preview across
            // scene loads until Dispose.
            if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(_root);

            GameObject pivot = new GameObject("Weapon preview pivot") { hideFlags = HideFlags.HideAndDontSave, layer = Layer };
            pivot.transform.SetParent(_root.transform, false);
            _pivot = pivot.transform;
            GameObject modelObject = new GameObject("Weapon preview model") { hideFlags = HideFlags.HideAndDontSave, layer = Layer };
            modelObject.transform.SetParent(_pivot, false);
            _filter = modelObject.AddComponent<MeshFilter>();
            _renderer = modelObject.AddComponent<MeshRenderer>();
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            // Stays off until Rebuild has a mesh to show.
            _renderer.enabled = false;

            GameObject cameraObject = new GameObject("Weapon preview camera") { hideFlags = HideFlags.HideAndDontSave, layer = Layer };
            cameraObject.transform.SetParent(_root.transform, false);
            _camera = cameraObject.AddComponent<Camera>();
            // Disabled so it never draws on its own each frame; Render calls Camera.Render only
            // when the picture is out of date.
            _camera.enabled = false;
            _camera.fieldOfView = FieldOfView;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color(0.11f, 0.14f, 0.15f, 1f);
            _camera.cullingMask = 1 << Layer;
            _camera.useOcclusionCulling = false;
            _camera.allowHDR = false;
            _camera.nearClipPlane = 0.01f;
            // Replaced in Frame once the fit distance is known.
            _camera.farClipPlane = 50f;

            // The lights hang from the root, not the pivot, so turning the model moves it under
            // fixed light instead of carrying the light round with it.
            AddLight("Weapon preview key light", Quaternion.Euler(18f, 28f, 0f), 1.1f, new Color(1f, 0.96f, 0.9f));
            AddLight("Weapon preview fill light", Quaternion.Euler(12f, -40f, 0f), 0.45f, new Color(0.8f, 0.88f, 1f));
            AddLight("Weapon preview rim light", Quaternion.Euler(25f, 200f, 0f), 0.5f, new Color(1f, 0.95f, 0.85f));
        }

        private void AddLight(string name, Quaternion rotation, float intensity, Color color)
        {
            GameObject lightObject = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave, layer = Layer };
            lightObject.transform.SetParent(_root.transform, false);
            lightObject.transform.localRotation = rotation;
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = intensity;
            light.color = color;
            light.shadows = LightShadows.None;
            light.cullingMask = 1 << Layer;
        }

        public void Show(Campaign campaign, WeaponClass weaponClass, IList<string> parts)
        {
            if (_disposed) return;
            // Class 3 with parts "blade" and "guard" and a ready database gives
            // "3|blade|guard|True". A null list counts as empty and a null part as "". The
            // readiness flag makes a preview built before the database was ready rebuild once it
            // is.
            string signature = ((int)weaponClass) + "|" + string.Join("|", (parts ?? new string[0]).Select(p => p ?? "").ToArray()) + "|" + (campaign != null && TabsAdapter.DatabaseReady);
            // The same inputs keep the current model and view. A failed build is not retried for
            // them either, since its signature is already stored.
            if (signature == _signature) return;
            _signature = signature;
            Rebuild(campaign, weaponClass, parts);
        }

        // Degrees about screen up (spin) and right (lean), cumulative between
        // presses, so it turns the way you expect regardless of the view.
        public void Rotate(float yaw, float roll)
        {
            // Mathf.Repeat keeps each angle in [0, 360): -16 turned by -350 gives 354.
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

        public void Render(int width, int height)
        {
            if (_disposed || _mesh == null) return;
            // This keeps the aspect division away from zero and the texture at most 2048 on a
            // side; a zero-width rect becomes 32.
            width = Mathf.Clamp(width, 32, 2048);
            height = Mathf.Clamp(height, 32, 2048);
            // The texture is also rebuilt when IsCreated reports false, so lost contents get a
            // fresh texture.
            if (_texture == null || !_texture.IsCreated() || _texture.width != width || _texture.height != height)
            {
                ReleaseTexture();
                _texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
                {
                    name = "Bannerlord weapon preview",
                    hideFlags = HideFlags.HideAndDontSave,
                    antiAliasing = 4,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                };
                // On failure the texture is dropped and Error set; the next Render tries to create
                // it again.
                if (!_texture.Create())
                {
                    ReleaseTexture();
                    Error = "The graphics device could not create the preview image.";
                    return;
                }
                _camera.targetTexture = _texture;
                // A fresh texture holds no picture yet, so a draw is forced even without a change.
                _dirty = true;
            }
            // The drawing only changes when the preview is built or re-oriented,
            // so a turned view is a camera frame away rather than a new camera.
            if (!_dirty) return;
            // This is float division: 640 by 360 gives about 1.78.
            Frame((float)width / height);
            // The previous active render texture is put back afterwards, even if the draw throws.
            RenderTexture old = RenderTexture.active;
            try
            {
                // The preview is active only for this one draw; the finally turns it off again.
                _root.SetActive(true);
                _camera.Render();
                // The flag stays set if the draw throws, so the next Render tries again.
                _dirty = false;
            }
            finally
            {
                _root.SetActive(false);
                RenderTexture.active = old;
            }
        }

        private void Rebuild(Campaign campaign, WeaponClass weaponClass, IList<string> parts)
        {
            // The old model goes first, so an invalid design or a failed build leaves nothing
            // stale on screen.
            DestroyMesh();
            Error = "";
            // A design Smithing rejects leaves no model and no Error, only HasModel false.
            if (parts == null || Smithing.DesignReason(weaponClass, parts).Length > 0) return;
            try
            {
                CraftedWeaponMesh.Geometry geometry = CraftedWeaponMesh.Build(weaponClass, parts);
                Material[] material = CraftedWeaponTemplates.PreviewMaterials(campaign, weaponClass);
                if (material == null || material.Length == 0) material = FallbackMaterials();
                // An empty slot takes a fallback: the last of several slots gets wood, and any
                // other slot gets metal. Three slots holding null, a material and null become
                // metal, that material, wood.
                for (int i = 0; i < material.Length; i++)
                    if (material[i] == null) material[i] = FallbackMaterials()[i > 0 && i == material.Length - 1 ? 1 : 0];

                // Whatever shape, the drawing is standing up with its grip at the
                // bottom; what changes between weapons is only the way you look at
                // it, set here for each family.  An arrow or a byrnie is worn along
                // the body instead: the byrnie hangs down the front of a standing
                // figure, and the arrow streams out behind one running full tilt,
                // so each is turned to face you while keeping its own feet down.
                Matrix4x4 axes = default;
                WeaponFamily family = Smithing.ClassDef(weaponClass).Family;
                // Each column is where one mesh axis lands: column 0 for x, 1 for y, 2 for z. The
                // camera looks along +z, so -z points toward it.
                if (family == WeaponFamily.Armor)
                {
                    // Deep at zero, growing out at both sides, flying back to the
                    // hem, so the sleeves hang down the sides of a standing man.
                    axes.SetColumn(0, new Vector4(1f, 0f, 0f, 0f));
                    // Armour: mesh x goes to the right, y up, z toward the camera.
                    axes.SetColumn(1, new Vector4(0f, 1f, 0f, 0f));
                    axes.SetColumn(2, new Vector4(0f, 0f, -1f, 0f));
                }
                else if (family == WeaponFamily.Projectile)
                {
                    // The shaft runs backwards from the point, so it streams out
                    // behind the figure with the fletching up, as an arrow does on
                    // a man running full tilt: the point ahead, the feathers behind.
                    axes.SetColumn(0, new Vector4(0f, 0f, 1f, 0f));
                    // Projectile: mesh x goes away from the camera, y to the right, z down.
                    axes.SetColumn(1, new Vector4(1f, 0f, 0f, 0f));
                    axes.SetColumn(2, new Vector4(0f, -1f, 0f, 0f));
                }
                else
                {
                    // Other weapons: mesh x goes up the screen, y to the right, z toward the
                    // camera.
                    axes.SetColumn(0, new Vector4(0f, 1f, 0f, 0f));
                    axes.SetColumn(1, new Vector4(1f, 0f, 0f, 0f));
                    axes.SetColumn(2, new Vector4(0f, 0f, -1f, 0f));
                }
                // A default matrix is all zeros. This gives the turn no offset yet, so the next
                // step can read where the bounds centre lands.
                axes.SetColumn(3, new Vector4(0, 0, 0, 1));
                // Turn it about its own middle, so a rotated view swings round on
                // the spot instead of sweeping about whatever end sits at the origin.
                Bounds bounds = new Bounds(geometry.Vertices.Count > 0 ? geometry.Vertices[0] : Vector3.zero, Vector3.zero);
                foreach (Vector3 v in geometry.Vertices) bounds.Encapsulate(v);
                Vector3 low = axes.MultiplyPoint3x4(bounds.center);
                // The offset cancels the turned centre: a centre at (0.4, 0, 0) turns to (0, 0.4,
                // 0) under the weapon axes, and the offset (0, -0.4, 0) brings it to the pivot.
                axes.SetColumn(3, new Vector4(-low.x, -low.y, -low.z, 1f));
                // A smith dresses the reinforced parts of a byrnie in a second
                // armour and the rest in the other, so the breastplate and
                // pauldrons take one colour and the sleeves the other.
                _mesh = Smithing.IsArms(weaponClass)
                    ? CraftedWeaponMesh.ToMesh(geometry, axes, material.Length, CraftedWeaponMesh.SlotsByName(material), "Forged weapon preview")
                    : CraftedWeaponMesh.ToMesh(geometry, axes, material.Length, "Forged weapon preview");
                // Hidden and never saved, like every other preview object; DestroyMesh frees it.
                _mesh.hideFlags = HideFlags.HideAndDontSave;
                // What the picture has to fit, set out where it will be seen so a
                // view about any axis at all keeps everything indoors, the edges
                // the carving did not draw included.  Found once, not on every draw.
                _points = geometry.Vertices.Select(v => axes.MultiplyPoint3x4(v)).Distinct().ToArray();
                // The new shape needs a new fit at the next draw.
                _fitAspect = -1f;
                _filter.sharedMesh = _mesh;
                _renderer.sharedMaterials = material;
                _renderer.enabled = true;
                ApplyTransform();
            }
            catch (Exception ex)
            {
                // Frees any partly built mesh, so HasModel and Ready read false.
                DestroyMesh();
                Error = "Preview unavailable: " + ex.Message;
                BannerlordPlugin plugin = BannerlordPlugin.Instance;
                if (plugin != null) plugin.Log.LogWarning("[smithy] weapon preview failed: " + ex);
            }
        }

        private Material[] FallbackMaterials()
        {
            // Built once and shared by every empty slot; destroyed only in Dispose.
            if (_fallback != null) return _fallback;
            // Each shader is tried in turn, falling back when one is not found.
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Unlit/Color");
            Material metal = new Material(shader) { name = "Weapon preview metal", hideFlags = HideFlags.HideAndDontSave, color = new Color(0.72f, 0.74f, 0.78f) };
            Material wood = new Material(shader) { name = "Weapon preview wood", hideFlags = HideFlags.HideAndDontSave, color = new Color(0.45f, 0.30f, 0.19f) };
            // Each property is set only where the shader found has it.
            if (metal.HasProperty("_Metallic")) metal.SetFloat("_Metallic", 0.75f);
            if (metal.HasProperty("_Glossiness")) metal.SetFloat("_Glossiness", 0.55f);
            if (wood.HasProperty("_Glossiness")) wood.SetFloat("_Glossiness", 0.15f);
            _fallback = new[] { metal, wood };
            return _fallback;
        }

        private void ApplyTransform()
        {
            _dirty = true;
            // The lean is applied first and the spin outermost, so the spin stays about the
            // screen's vertical however far the model leans.
            _pivot.localRotation = Quaternion.AngleAxis(_yaw, Vector3.up) * Quaternion.AngleAxis(_roll, Vector3.right);
        }

        private void Frame(float aspect)
        {
            // Clamped sizes can still give 32 by 2048, an aspect of about 0.016. The floor of 0.2
            // bounds how narrow a fit is computed.
            aspect = Mathf.Max(0.2f, aspect);
            // The fit depends only on the shape and the aspect, not on the current orientation, so
            // turning the model never moves the camera.
            if (Math.Abs(aspect - _fitAspect) > 0.0001f)
            {
                _fitAspect = aspect;
                _distance = FitDistance(aspect);
            }
            _camera.aspect = aspect;
            _camera.transform.localPosition = new Vector3(0f, 0f, -_distance);
            _camera.transform.localRotation = Quaternion.identity;
            // The fit puts the camera several times the model's extent away, so twice the distance
            // plus one unit keeps the far side in front of the far plane.
            _camera.farClipPlane = _distance * 2f + 1f;
        }

        // How far back along its own axis the camera has to sit for everything
        // within _points to fit in its larger dimension once turned to any of the
        // directions sampled.  Points are measured in the camera's own frame,
        // where perspective scale depends only on depth, so the size it is
        // framed at is the same for every direction.
        private float FitDistance(float aspect)
        {
            if (_turns == null)
            {
                List<Quaternion> turns = new List<Quaternion>();
                // Spins and leans both go in 15-degree steps, so each fit costs 576 times the
                // number of points.
                for (int y = 0; y < 360; y += 15)
                    for (int x = 0; x < 360; x += 15)
                        turns.Add(Quaternion.AngleAxis(y, Vector3.up) * Quaternion.AngleAxis(x, Vector3.right));
                _turns = turns.ToArray();
            }
            // The view answers the camera's own frame as if the model were pivoted
            // as _pivot is in _root.
            float vTan = Mathf.Tan(FieldOfView * Mathf.Deg2Rad / 2f) / Margin;
            // Unity's field of view is vertical, so the horizontal tangent scales with aspect:
            // 0.141 at aspect 1.5 gives about 0.212.
            float hTan = vTan * aspect;
            // This floor covers an empty or tiny model, keeping the camera off the pivot and
            // beyond the 0.01 near plane.
            float distance = 0.05f;
            foreach (Quaternion turn in _turns)
                foreach (Vector3 p in _points)
                {
                    Vector3 v = turn * p;
                    // A point at depth v.z sits distance + v.z in front of the camera. It fits
                    // when |x| is at most hTan times that, so distance must be at least |x| / hTan
                    // - v.z. A point at (0, 0.5, 0) needs 0.5 / 0.141, about 3.54.
                    distance = Mathf.Max(distance, Mathf.Max(Mathf.Abs(v.x) / hTan, Mathf.Abs(v.y) / vTan) - v.z);
                }
            return distance;
        }

        private void DestroyMesh()
        {
            // Clears the renderer and filter before the mesh is destroyed, and resets the fit so
            // the next model is framed afresh.
            if (_renderer != null) _renderer.enabled = false;
            if (_filter != null) _filter.sharedMesh = null;
            if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            _mesh = null;
            _points = new Vector3[0];
            _fitAspect = -1f;
            _dirty = true;
        }

        private void ReleaseTexture()
        {
            // The texture is detached from the camera before release.
            if (_camera != null) _camera.targetTexture = null;
            if (_texture != null)
            {
                _texture.Release();
                UnityEngine.Object.Destroy(_texture);
            }
            _texture = null;
        }

        public void Dispose()
        {
            // A second call does nothing; Show and Render also return early once disposed.
            if (_disposed) return;
            _disposed = true;
            DestroyMesh();
            ReleaseTexture();
            // Only the fallback materials created here are destroyed here.
            if (_fallback != null) foreach (Material m in _fallback) if (m != null) UnityEngine.Object.Destroy(m);
            _fallback = null;
            // Destroying the root takes the pivot, model, camera and lights with it.
            if (_root != null) UnityEngine.Object.Destroy(_root);
        }
    }
}
