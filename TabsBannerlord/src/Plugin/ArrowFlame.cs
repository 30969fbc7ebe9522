using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Sets a projectile alight for a few seconds.
    ///
    /// TABS has no burning effect, so the flame is the mod's own object — a small core,
    /// a halo and a trail, all drawn with the first of a few built-in shaders that can
    /// be found.
    /// </summary>
    internal sealed class ArrowFlame : MonoBehaviour
    {
        /// <summary>Arrows and bolts only, judged by the projectile's name; names that
        /// point to a special effect of their own are left alone. The answer is cached
        /// per name.</summary>
        public static bool Takes(GameObject projectile)
        {
            // The cache key is the exact name, while matching ignores case: "Arrow(Clone)" and
            // "arrow(Clone)" are cached as two entries.
            var name = projectile.name;
            bool yes;
            if (Known.TryGetValue(name, out yes)) return yes;
            var lower = name.ToLowerInvariant();
            // A plain substring test: "Crossbow Bolt" is taken, "Ice Arrow" is not, because it
            // contains "ice".
            yes = lower.Contains("arrow") || lower.Contains("bolt");
            /* A specialised arrow keeps its effect; a flame would hide it. */
            foreach (var special in NotArrows)
                if (lower.Contains(special)) yes = false;
            Known[name] = yes;
            return yes;
        }

        private const float BurnSeconds = 7f;
        private const float DieSeconds = 1.2f;

        private static Material _fire;
        private static Material _glowMaterial;

        private static readonly string[] NotArrows = { "ice", "frost", "firework", "balloon", "snake", "poison", "cupid", "love", "heal", "light" };
        private static readonly Dictionary<string, bool> Known = new Dictionary<string, bool>();

        private float _lit = -100f;
        private int _litFrame = -1;
        private Transform _core, _glow;
        private TrailRenderer _trail;
        private float _seed;
        private bool _burning;

        public static string ShaderName { get; private set; } = "";

        /// <summary>
        /// Pooled projectiles are disabled rather than destroyed, and this component
        /// holds the flame's state while they sit. A new shot is lit fresh; anything
        /// else returning to the pool is put out, so a fired arrow that lands still
        /// burns until its seven seconds are up and not a moment more.
        /// </summary>
        public static void Light(GameObject projectile)
        {
            // Searches inactive children too, so a pooled arrow reuses its flame instead of
            // gaining a second one.
            var flame = projectile.GetComponentInChildren<ArrowFlame>(true);
            if (flame == null)
            {
                var holder = new GameObject("Arrow flame");
                holder.transform.SetParent(projectile.transform, false);
                // Measured once, on the first shot; a reused flame keeps this position.
                holder.transform.localPosition = Tip(projectile);
                flame = holder.AddComponent<ArrowFlame>();
                // Build ends unlit, and Ignite lights it right away.
                flame.Build();
            }
            flame.Ignite();
        }

        /// <summary>
        /// The arrow's point, in its own space: the front end of its meshes' combined
        /// extent. The flame is a child of the arrow, so it follows it for free.
        /// </summary>
        private static Vector3 Tip(GameObject projectile)
        {
            var self = projectile.transform;
            bool any = false;
            Bounds span = default(Bounds);
            foreach (var mf in projectile.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                var b = mf.sharedMesh.bounds;
                /* All eight corners: a mesh may be rotated or offset inside the arrow. */
                for (int i = 0; i < 8; i++)
                {
                    // Bit 0 of i picks the x sign, bit 1 y, bit 2 z: i = 5 is (+x, -y, +z).
                    var c = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Mesh space to world, then into the projectile's own space.
                    var p = self.InverseTransformPoint(mf.transform.TransformPoint(c));
                    if (any) span.Encapsulate(p);
                    else { span = new Bounds(p, Vector3.zero); any = true; }
                }
            }
            /* No mesh to measure, or one that is implausibly long: fall back to a
             * fixed point just ahead of the centre. */
            if (!any || span.size.z > 4f) return new Vector3(0f, 0f, 0.35f);
            // Sits 0.04 behind the front end, taking +z as the direction the arrow points.
            return new Vector3(span.center.x, span.center.y, span.max.z - 0.04f);
        }

        private void Build()
        {
            // A random offset into the noise, so arrows do not flicker in step.
            _seed = UnityEngine.Random.value * 100f;
            Materials();

            /* The host is scaled with the shaft: counter that, so the flame is the same
             * size on every arrow. */
            var s = transform.lossyScale;
            // Measured only once: a lossy scale of 0.5 gives a local scale of 2, and the floor
            // caps the factor at 100.
            transform.localScale = new Vector3(1f / Mathf.Max(0.01f, Mathf.Abs(s.x)),
                1f / Mathf.Max(0.01f, Mathf.Abs(s.y)), 1f / Mathf.Max(0.01f, Mathf.Abs(s.z)));

            _core = Part("Core", PrimitiveType.Sphere, _fire);
            _core.localScale = new Vector3(0.09f, 0.09f, 0.2f);
            _glow = Part("Glow", PrimitiveType.Quad, _glowMaterial);

            _trail = gameObject.AddComponent<TrailRenderer>();
            _trail.sharedMaterial = _glowMaterial;
            _trail.time = 0.28f;
            _trail.minVertexDistance = 0.12f;
            _trail.widthCurve = new AnimationCurve(new Keyframe(0f, 0.16f), new Keyframe(1f, 0f));
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 0.86f, 0.45f), 0f),
                        new GradientColorKey(new Color(1f, 0.45f, 0.1f), 0.45f),
                        new GradientColorKey(new Color(0.7f, 0.12f, 0.04f), 1f) },
                new[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0.55f, 0.5f), new GradientAlphaKey(0f, 1f) });
            _trail.colorGradient = gradient;
            _trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _trail.receiveShadows = false;
            Douse();
        }

        private Transform Part(string partName, PrimitiveType shape, Material material)
        {
            var go = GameObject.CreatePrimitive(shape);
            go.name = partName;
            var col = go.GetComponent<Collider>();
            // Removed at once rather than at the end of the frame, so it never takes part in a
            // physics step.
            if (col != null) DestroyImmediate(col); /* nothing arrow-sized must catch arrows */
            go.transform.SetParent(transform, false);
            var renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return go.transform;
        }

        /// <summary>
        /// The flame's two materials, made once and shared. The shader is the first
        /// of a few built-in ones that can be found.
        /// </summary>
        private static void Materials()
        {
            // Shared by every flame and made on the first Build.
            if (_fire != null && _glowMaterial != null) return;

            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent")
                      ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            ShaderName = shader != null ? shader.name : "none";

            /* Core and halo share the shader; only the colour and the texture differ. */
            _fire = new Material(shader) { name = "Arrow fire", hideFlags = HideFlags.HideAndDontSave,
                color = new Color(1f, 0.93f, 0.62f) };

            /* The halo is a radial falloff that fades to nothing before the edges. */
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Pixel centres mapped onto -1..1: x = 0 gives about -0.97.
                    float dx = (x + 0.5f) / 32f * 2f - 1f, dy = (y + 0.5f) / 32f * 2f - 1f;
                    // Alpha (1 - d)², so nearly 1 at the centre and 0 from the inscribed circle
                    // outwards, corners included.
                    float r = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    pixels[y * 32 + x] = new Color(1f, 1f, 1f, r * r);
                }
            tex.SetPixels(pixels);
            tex.Apply();
            _glowMaterial = new Material(shader) { name = "Arrow glow", hideFlags = HideFlags.HideAndDontSave,
                color = new Color(1f, 0.6f, 0.2f), mainTexture = tex };
        }

        /// <summary>
        /// A pooled arrow comes back through here. A flame still burning on it is put
        /// out — unless it was lit in this very frame, so a fresh shot lit on a
        /// recycled arrow keeps its fire.
        /// </summary>
        private void OnEnable()
        {
            // _core is null while AddComponent runs OnEnable, before Build has made the parts.
            if (_core != null && _litFrame != UnityEngine.Time.frameCount) Douse();
        }

        private void Ignite()
        {
            _lit = Time.time;
            _litFrame = UnityEngine.Time.frameCount;
            _burning = true;
            _core.gameObject.SetActive(true);
            _glow.gameObject.SetActive(true);
            // Cleared before emitting again, so the trail does not streak from where the arrow
            // last was.
            _trail.Clear();
            _trail.emitting = true;
            _trail.enabled = true;
        }

        private void Douse()
        {
            _burning = false;
            _core.gameObject.SetActive(false);
            _glow.gameObject.SetActive(false);
            _trail.emitting = false;
            _trail.Clear();
            _trail.enabled = false;
        }

        private void LateUpdate()
        {
            if (!_burning) return;
            var age = Time.time - _lit;
            if (age >= BurnSeconds) { Douse(); return; }

            /* Out over the last 1.2 seconds, never a cut. */
            var life = Mathf.Clamp01((BurnSeconds - age) / DieSeconds);
            // About 0.8 to 1.25, so the core runs about 1.06 to 1.15 times its base size and the
            // halo about 0.4 to 0.63 across at full life.
            var flicker = 0.8f + 0.45f * Mathf.PerlinNoise(_seed, Time.time * 14f);
            _core.localScale = new Vector3(0.09f, 0.09f, 0.2f) * (life * (0.9f + 0.2f * flicker));
            var glow = 0.5f * life * flicker;
            _glow.localScale = new Vector3(glow, glow, glow);

            /* Billboarded towards the main camera. */
            var cam = Camera.main;
            // Copying the camera's rotation turns the quad to face the screen.
            if (cam != null) _glow.rotation = cam.transform.rotation;

            // No new trail once the fade begins; what is already drawn fades out over its 0.28
            // seconds.
            if (life < 1f) _trail.emitting = false;
        }
    }
}
