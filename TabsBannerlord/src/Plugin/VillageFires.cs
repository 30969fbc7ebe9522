/*
 * Create makes a holder object, and Build copies and sorts the houses, schedules when each
 * ignites, makes two dynamic meshes that share one static material, and makes a small pool of
 * point lights. Every LateUpdate rebuilds both meshes from scratch using the time since _start.
 * The flame pass runs first and uploads its mesh, then the smoke pass reuses the same scratch
 * lists. Only the ignition jitter depends on the seed; flame placement, flicker phase and spark
 * offsets come from Hash, so they stay the same from frame to frame. Burning reports how many
 * houses were alight on the last frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Burning of a captured village: houses catch fire one after another, each with
    /// flickering flame cones, climbing sparks, a point light and a rising column of
    /// dark smoke that drifts with the wind.
    /// </summary>
    internal sealed class VillageFires : MonoBehaviour
    {
        /// <summary>
        /// FirstSpread is the delay in seconds before the first later house ignites, and Spread is
        /// the gap between the ones after it. RampSeconds is how long a fire takes to reach full
        /// strength, and SmokeHeight is how far the smoke climbs, in world units.
        /// </summary>
        private const float FirstSpread = 18f, Spread = 22f, RampSeconds = 5f, SmokeHeight = 20f;
        private const int MaxLights = 6;

        /// <summary>
        /// Drift per unit of climb, added to sparks and smoke so both lean the same way.
        /// </summary>
        private static readonly Vector3 Wind = new Vector3(0.55f, 0f, 0.3f);
        private static readonly Color Orange = new Color(0.980f, 0.470f, 0.120f);
        private static readonly Color Yellow = new Color(1.000f, 0.840f, 0.340f);
        private static readonly Color Red = new Color(0.860f, 0.250f, 0.090f);

        /// <summary>
        /// Base is in the holder's space, and Height is where the flames start above it.
        /// </summary>
        internal struct House
        {
            public Vector3 Base;
            public float SizeX, SizeZ, Height;
        }

        /// <summary>
        /// Shared by every instance and created once; OnDestroy leaves it alone.
        /// </summary>
        private static Material _material;

        /// <summary>
        /// Counts the houses whose ignition time has passed, and is set at the end of each
        /// LateUpdate.
        /// </summary>
        public int Burning { get; private set; }

        private readonly List<House> _houses = new List<House>();
        private float[] _litAt; // seconds after _start; > 1e9 = never
        private Light[] _lights;
        private float _start;
        private Mesh _flameMesh, _smokeMesh;
        /// <summary>
        /// Scratch vertex, colour and index lists, filled by Triangle and emptied before each mesh
        /// pass.
        /// </summary>
        private readonly List<Vector3> _v = new List<Vector3>();
        private readonly List<Color> _c = new List<Color>();
        private readonly List<int> _t = new List<int>();

        // ---------------------------------------------------------- creation

        public static VillageFires Create(Transform parent, IList<House> houses, int seed)
        {
            // Callers must handle a null result when there are no houses.
            if (houses == null || houses.Count == 0) return null;
            var holder = new GameObject("Village fires");
            holder.transform.SetParent(parent, false);
            holder.transform.position = Vector3.zero;
            holder.transform.rotation = Quaternion.identity; // houses are in this root's space
            holder.layer = 0;
            var fires = holder.AddComponent<VillageFires>();
            fires.Build(houses, seed);
            return fires;
        }

        private void Build(IList<House> houses, int seed)
        {
            // House is a struct, so the values are copied and sorting does not reorder the
            // caller's list.
            _houses.AddRange(houses);
            // Houses catch fire front to back, a few at a time; a quarter never burn.
            _houses.Sort((a, b) => a.Base.z.CompareTo(b.Base.z));
            int n = _houses.Count;
            // For example, 5 houses gives ceil(3.75) = 4 that burn and 1 that never does, and 1
            // house gives 1 that burns.
            int burnt = Mathf.Max(1, Mathf.CeilToInt(n * 0.75f));
            _litAt = new float[n];
            var rng = new System.Random(seed);
            for (int i = 0; i < n; i++)
            {
                if (i >= burnt) { _litAt[i] = float.MaxValue; continue; }
                int group = n >= 4 ? 2 : 1; // a few ignite at once, the rest follow in turn
                // With n = 5, group is 2, so houses 0 and 1 start 5 and 10 seconds old, already
                // past RampSeconds and at full strength. House 2 lights between 18 and 26 s, house
                // 3 between 40 and 48 s, and house 4 never lights. The random draw only happens in
                // this branch, so the sequence depends on the house count.
                _litAt[i] = i < group
                    ? -5f * (1 + i) // already burning at the start
                    : FirstSpread + (i - group) * Spread + (float)rng.NextDouble() * 8f;
            }

            // This must run before MeshObject, which assigns _material to each renderer.
            Materials();
            _flameMesh = MeshObject("Village flames");
            _smokeMesh = MeshObject("Village smoke");

            // One light per burning house, up to MaxLights. They are handed out in sorted order by
            // LateUpdate.
            _lights = new Light[Mathf.Min(MaxLights, n)];
            for (int i = 0; i < _lights.Length; i++)
            {
                var l = new GameObject("Village fire light");
                l.transform.SetParent(transform, false);
                var light = l.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1.0f, 0.58f, 0.25f);
                light.range = 15f;
                light.intensity = 0f;
                light.shadows = LightShadows.None;
                light.enabled = false;
                _lights[i] = light;
            }
            // Ignition times are relative to this moment.
            _start = Time.time;
        }

        /// <summary>
        /// Makes a child holding a renderer and returns only its mesh. MarkDynamic suits a mesh
        /// that is rewritten every frame.
        /// </summary>
        private Mesh MeshObject(string name)
        {
            var o = new GameObject(name);
            o.transform.SetParent(transform, false);
            o.layer = 0;
            var mesh = new Mesh { name = name };
            mesh.MarkDynamic();
            o.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = o.AddComponent<MeshRenderer>();
            r.sharedMaterial = _material;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return mesh;
        }

        private static void Materials()
        {
            if (_material != null) return;
            // Shader.Find returns null for a missing shader, so this falls through to the next
            // candidate.
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent")
                ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            _material = new Material(shader)
            {
                name = "Village fire",
                hideFlags = HideFlags.HideAndDontSave,
                color = Color.white
            };
        }

        private void LateUpdate()
        {
            float t = Time.time - _start;
            _v.Clear(); _c.Clear(); _t.Clear();
            int burning = 0, lights = 0;
            for (int i = 0; i < _houses.Count; i++)
            {
                // A house that never burns has float.MaxValue here, so its age stays negative and
                // it is skipped.
                float age = t - _litAt[i];
                if (age < 0f) continue;
                burning++;
                // Intensity grows linearly over RampSeconds, so an age of 2.5 s gives 0.5.
                float intensity = Mathf.Clamp01(age / RampSeconds);
                House h = _houses[i];
                // For a 4 by 6 house, scale is 1.8, and centre sits 0.81 above the roof height.
                float scale = 0.45f * Mathf.Min(h.SizeX, h.SizeZ);
                Vector3 centre = h.Base + Vector3.up * (h.Height + scale * 0.45f);
                for (int k = 0; k < 5; k++)
                {
                    // Hash is keyed by house, tongue and channel, so each of the five tongues
                    // keeps a fixed offset within ±30% of the house size.
                    float jitter = (Hash(i, k, 1) - 0.5f) * h.SizeX * 0.6f,
                          jitterZ = (Hash(i, k, 2) - 0.5f) * h.SizeZ * 0.6f;
                    // The flicker ranges from 0.4 to 1.0. Each tongue has its own frequency and
                    // each house its own phase.
                    float flicker = 0.70f + 0.30f * Mathf.Sin(t * (9f + k * 2.3f) + i * 1.7f + k);
                    float height = (0.55f + 0.45f * Hash(i, k, 3)) * intensity;
                    Vector3 origin = centre + new Vector3(jitter, scale * 0.2f * Hash(i, k, 4), jitterZ);
                    // Stacked red, orange and yellow cones give the flame depth.
                    Cone(origin, 0.75f * height, 2.4f * height * flicker, Red, t * 1.3f + k);
                    Cone(origin + Vector3.up * 0.1f, 0.5f * height, 1.8f * height * flicker, Orange, t * 1.9f + k + 1f);
                    Cone(origin + Vector3.up * 0.2f, 0.28f * height, 1.1f * height * flicker, Yellow, t * 2.6f + k + 2f);
                }
                // A few sparks climbing the column, dying as they go.
                for (int s = 0; s < 4; s++)
                {
                    // u climbs from 0 to 1 at 0.45 per second, so it wraps about every 2.2 s. The
                    // s/4 term spreads the four sparks evenly along the column.
                    float u = Mathf.Repeat(t * 0.45f + s / 4f + Hash(i, s, 5), 1f);
                    Vector3 sp = centre + Vector3.up * (1f + 5f * u) +
                                 new Vector3(Mathf.Sin(u * 9f + s), 0f, Mathf.Cos(u * 7f + s)) * 0.8f + Wind * (u * 3f);
                    // Sparks shrink to nothing as u rises and are not drawn past 0.85. They are
                    // yellow in the lower part of the climb and orange above it.
                    if (u < 0.85f) Puff(sp, 0.09f * (1f - u) * intensity, u < 0.4f ? Yellow : Orange);
                }
                if (lights < _lights.Length)
                {
                    var l = _lights[lights++];
                    l.enabled = true;
                    l.transform.position = centre + Vector3.up * 1.5f;
                    // The light is about 1.4 to 1.9 times the fire intensity, with Perlin noise
                    // giving a smooth flicker.
                    l.intensity = intensity * (1.4f + 0.5f * Mathf.PerlinNoise(i * 3.1f, t * 6f));
                }
            }
            // Lights with no burning house left are switched off.
            for (int i = lights; i < _lights.Length; i++) _lights[i].enabled = false;
            // The flame mesh has to be uploaded before the lists are cleared for the smoke pass.
            Upload(_flameMesh);

            // Smoke: a column of dark puffs climbing and fanning with the wind.
            _v.Clear(); _c.Clear(); _t.Clear();
            for (int i = 0; i < _houses.Count; i++)
            {
                float age = t - _litAt[i];
                if (age < 0f) continue;
                House h = _houses[i];
                // The smoke column takes 10 seconds to reach full width after ignition.
                float rise = Mathf.Clamp01(age / 10f);
                Vector3 top = h.Base + Vector3.up * (h.Height + 0.45f * Mathf.Min(h.SizeX, h.SizeZ));
                const int per = 9;
                for (int p = 0; p < per; p++)
                {
                    // Each puff loops every 7 seconds, and the nine puffs are spread evenly with a
                    // small per-house offset.
                    float u = Mathf.Repeat(t / 7f + p / (float)per + Hash(i, p, 6) * 0.1f, 1f);
                    // The wind drift grows with u squared, so the column bends more as it rises.
                    // At u = 1 it is Wind times 14.
                    Vector3 pos = top + Vector3.up * (u * SmokeHeight) + Wind * (u * u * SmokeHeight * 0.7f) +
                                  new Vector3(Mathf.Sin(u * 6f + i), 0f, Mathf.Cos(u * 5f + i * 0.7f)) * 0.6f;
                    // A puff grows over the first 10% of its climb and fades over the last 30%, so
                    // at u = 0.85 its alpha is halved.
                    float grow = u < 0.1f ? u / 0.1f : 1f,
                          fade = u < 0.7f ? 1f : Mathf.Max(0f, 1f - (u - 0.7f) / 0.3f);
                    float radius = Mathf.Lerp(0.9f, 3.6f, u) * grow * rise;
                    Color color = Color.Lerp(new Color(0.160f, 0.150f, 0.150f), new Color(0.500f, 0.490f, 0.470f), u);
                    color.a = 0.85f * fade;
                    // Puffs too small or too transparent to see add no triangles.
                    if (radius > 0.05f && color.a > 0.02f) Puff(pos, radius, color);
                }
            }
            Upload(_smokeMesh);
            Burning = burning;
        }

        private void Upload(Mesh mesh)
        {
            mesh.Clear();
            // When nothing burns, the mesh is left empty after Clear.
            if (_v.Count == 0) return;
            // Vertices are set before the triangles that index them. Triangle keeps the colour
            // count equal to the vertex count.
            mesh.SetVertices(_v);
            mesh.SetColors(_c);
            mesh.SetTriangles(_t, 0);
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Mixes three ints into a repeatable value from 0 to 1 using the low 16 bits. It relies on
        /// unchecked integer multiplication wrapping around.
        /// </summary>
        private static float Hash(int a, int b, int c)
        {
            int h = a * 73856093 ^ b * 19349663 ^ c * 83492791;
            h = (h ^ (int)((uint)h >> 13)) * 1540483477;
            h ^= (int)((uint)h >> 15);
            return (h & 0xffff) / 65535f;
        }

        /// <summary>
        /// Each triangle gets its own three vertices, so the colour is flat per face. The index
        /// base is read before the vertices are added.
        /// </summary>
        private void Triangle(Vector3 a, Vector3 b, Vector3 c, Color color)
        {
            int v = _v.Count;
            _v.Add(a); _v.Add(b); _v.Add(c);
            _c.Add(color); _c.Add(color); _c.Add(color);
            _t.Add(v); _t.Add(v + 1); _t.Add(v + 2);
        }

        // An open-ended cone: a body tapering to a point above.
        private void Cone(Vector3 basePosition, float radius, float height, Color color, float turn)
        {
            // Cones with near-zero radius or height add nothing.
            if (radius <= 0.01f || height <= 0.01f) return;
            Vector3 apex = basePosition + Vector3.up * height;
            const int sides = 5;
            for (int s = 0; s < sides; s++)
            {
                // turn rotates the five-sided ring, so a turn that changes over time makes the
                // cone spin. The base is left open.
                float a1 = s * Mathf.PI * 2f / sides + turn, a2 = (s + 1) * Mathf.PI * 2f / sides + turn;
                Vector3 p1 = basePosition + new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * radius;
                Vector3 p2 = basePosition + new Vector3(Mathf.Cos(a2), 0f, Mathf.Sin(a2)) * radius;
                // Every other face is darkened to 0.88, so the facets show.
                Triangle(p1, apex, p2, s % 2 == 0 ? color : color * 0.88f);
            }
        }

        // A blob: an octahedron around a point, for the soft puffs of smoke.
        private void Puff(Vector3 p, float r, Color color)
        {
            // The top and bottom tips sit at 0.85 of the radius, which flattens the puff slightly.
            Vector3 top = p + Vector3.up * r * 0.85f, bottom = p - Vector3.up * r * 0.85f;
            Vector3[] ring = {
                p + Vector3.right * r, p + Vector3.forward * r, p - Vector3.right * r, p - Vector3.forward * r };
            // The lower faces are 15% darker but keep the same alpha.
            Color side = new Color(color.r * 0.85f, color.g * 0.85f, color.b * 0.85f, color.a);
            for (int s = 0; s < 4; s++)
            {
                Vector3 p1 = ring[s], p2 = ring[(s + 1) % 4];
                Triangle(p1, top, p2, color);
                // The vertex order is reversed so the lower faces wind the opposite way to the
                // upper ones.
                Triangle(p2, bottom, p1, side);
            }
        }

        /// <summary>
        /// Only the meshes made by Build are destroyed here; the shared material is kept.
        /// </summary>
        private void OnDestroy()
        {
            if (_flameMesh != null) Destroy(_flameMesh);
            if (_smokeMesh != null) Destroy(_smokeMesh);
        }
    }
}
