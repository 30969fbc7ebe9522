/*
 * Builds three closed ring meshes around a battle origin and keeps their vertex colors blended
 * toward the current fog or ambient sky color. Each ring is a band of quads running from 600 units
 * below the origin up to a randomized ridge line; the two nearer rings also carry flat silhouettes
 * sunk into the ridge. Every vertex stores a base tint and a weight, and Retint mixes the haze
 * color toward that tint by the weight. The owner calls Create, then Update each frame, then
 * Dispose, which puts back the far clip planes saved at creation and destroys every mesh and
 * material made here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TabsBannerlord.Plugin
{
    // The country around the battle: rings of real meshes placed beyond the
    // world geometry (ridges, and a broken skyline on the nearer rings),
    // painted every fraction of a second with the renderer's own haze color
    // and drawn inside an extended far clip plane.
    internal sealed class BattleHorizon : IDisposable
    {
        /// <summary>
        /// Selects the tint for the two nearer rings through LandTint; Grass and any value not
        /// listed there get the default green.
        /// </summary>
        public enum Land
        {
            Grass,
            Snow,
            Sand,
            Swamp,
            Ash,
        }

        /// <summary>
        /// Angular steps per ring: a ring has Segments + 1 columns of two vertices each, and the
        /// last column repeats the first angle.
        /// </summary>
        private const int Segments = 240;
        /// <summary>
        /// Cameras whose far plane is below this are raised to it, which puts even the 3000-unit
        /// outer ring inside the clip range.
        /// </summary>
        private const float FarClip = 3600f;

        /// <summary>
        /// Set once in the constructor, for example "Far country: snow, 3 rings."
        /// </summary>
        public string Report { get; private set; } = "";

        private readonly GameObject _root;
        private readonly List<Ring> _rings = new List<Ring>();
        private readonly Material _material;
        private readonly List<ValueTuple<Camera, float>> _cameras = new List<ValueTuple<Camera, float>>();
        /// <summary>
        /// Last haze that was painted; the red value of -1 makes any real haze differ from it.
        /// </summary>
        private UnityEngine.Color _haze = new UnityEngine.Color(-1, 0, 0);
        /// <summary>
        /// Unscaled time before which Update skips retinting; starting at 0 lets the first Update
        /// run.
        /// </summary>
        private float _nextTint;
        private bool _disposed;

        // Radius of the farthest ring.
        private const float Radius = 3000f;

        /// <summary>
        /// Construction throws InvalidOperationException when neither unlit shader can be found.
        /// </summary>
        public static BattleHorizon Create(Vector3 origin, Transform parent,
                Land land, int seed)
        {
            return new BattleHorizon(origin, parent, land, seed);
        }

        private BattleHorizon(Vector3 origin, Transform parent, Land land,
                int seed)
        {
            _root = new GameObject("Bannerlord far country");
            // Parenting keeps local values, so the world position is set afterwards to place the
            // root at origin.
            _root.transform.SetParent(parent, false);
            _root.transform.position = origin;

            // Sprites/Default is an unlit shader; vertex color alone does
            // the tinting.
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader == null)
            {
                throw new InvalidOperationException("No unlit shader for the far country.");
            }

            // Template only: each ring clones it with its own render queue, and Dispose destroys
            // both the template and the clones.
            _material = new Material(shader)
            {
                name = "Bannerlord far country",
                color = UnityEngine.Color.white,
            };

            // The seed drives the ridge phases, the roughness, and the skyline placement and kind,
            // so the same seed and land give the same shapes.
            var rng = new System.Random(seed);
            UnityEngine.Color tint = LandTint(land);
            var blueRock = new UnityEngine.Color(0.45f, 0.48f, 0.56f);
            // Lower weights leave more haze, so the outer ring (0.26) fades most; queues rise from
            // far to near, so nearer rings draw after farther ones.
            AddRange(rng, Radius, 160, 440, blueRock, 0.26f, true, 2501, false);
            AddRange(rng, 2460, 60, 190, UnityEngine.Color.Lerp(blueRock, tint, 0.5f), 0.34f, false,
                2502, true);
            AddRange(rng, 1920, 24, 80, tint * 0.85f, 0.42f, false, 2503, true);

            // Far clip: the rings lie beyond the cameras' usual far plane,
            // so it is pushed out while the far country shows.
            foreach (Camera cam in Camera.allCameras)
            {
                // Cameras that render to a texture are left alone.
                if (cam == null || cam.targetTexture != null)
                {
                    continue;
                }
                // The original far plane is saved even when it is not raised, and Dispose writes
                // it back.
                _cameras.Add(ValueTuple.Create(cam, cam.farClipPlane));
                if (cam.farClipPlane < FarClip)
                {
                    cam.farClipPlane = FarClip;
                }
            }

            Report = "Far country: " + land.ToString().ToLowerInvariant() + ", "
                + _rings.Count + " rings.";
            // Forced, so the colors are painted once whatever the current haze.
            Retint(true);
        }

        private static UnityEngine.Color LandTint(Land land)
        {
            switch (land)
            {
                case Land.Snow: return new UnityEngine.Color(0.86f, 0.89f, 0.93f);
                case Land.Sand: return new UnityEngine.Color(0.78f, 0.67f, 0.43f);
                case Land.Swamp: return new UnityEngine.Color(0.33f, 0.4f, 0.27f);
                case Land.Ash: return new UnityEngine.Color(0.3f, 0.27f, 0.26f);
                default: return new UnityEngine.Color(0.36f, 0.5f, 0.3f);
            }
        }

        /// <summary>
        /// Fills parallel lists with one tint and one weight per vertex, which Retint reads by
        /// index, and hands them to AddRing as one mesh.
        /// </summary>
        private void AddRange(System.Random rng, float radius, float low, float high,
                UnityEngine.Color tint, float weight, bool snowCaps, int queue,
                bool skyline)
        {
            var verts = new List<Vector3>();
            var tints = new List<UnityEngine.Color>();
            var weights = new List<float>();
            var tris = new List<int>();

            // Heights: rolling ridges, massifs where the same ridge climbs
            // in broad lumps, and some per-vertex roughness.
            float p1 = (float)rng.NextDouble() * 100f;
            float p2 = (float)rng.NextDouble() * 100f;
            var heights = new float[Segments + 1];
            for (int i = 0; i <= Segments; i++)
            {
                float a = i * Mathf.PI * 2f / Segments;
                // The three sines give a ridge of about -0.12 to 1.12, and massif lies in 0 to 1.
                // For example, with ridge 0.5 and massif 0 the mix is 0.375, so on the outer ring
                // the height is 160 + 280 × 0.375 = 265 before the 0.9 to 1.1 roughness.
                float ridge = 0.5f + 0.32f * Mathf.Sin(a * 3f + p1)
                    + 0.18f * Mathf.Sin(a * 7f + p2)
                    + 0.12f * Mathf.Sin(a * 17f + p1 * 0.3f);
                float massif = Mathf.Pow(Mathf.Clamp01(0.5f + 0.5f * Mathf.Sin(a * 11f + p2 * 1.7f)), 3f);
                heights[i] = Mathf.Lerp(low, high, Mathf.Clamp01(ridge * 0.75f + massif * 0.45f))
                    * (0.9f + 0.2f * (float)rng.NextDouble());
            }
            // Closes the seam: the column at angle 2π has the same position as column 0.
            heights[Segments] = heights[0];

            for (int i = 0; i <= Segments; i++)
            {
                float a = i * Mathf.PI * 2f / Segments;
                var outward = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                // Vertex 2i is the foot of the column, far below the origin; vertex 2i + 1 is the
                // ridge top.
                verts.Add(outward * radius + Vector3.up * -600f);
                verts.Add(outward * radius + Vector3.up * heights[i]);
                // Snow caps the high ground.
                float cap = snowCaps && heights[i] > high * 0.72f ? 1 : 0;
                // The foot is darker and has a lower weight, so it sinks further into the haze
                // than the crest.
                tints.Add(tint * 0.82f);
                weights.Add(weight * 0.7f);
                tints.Add(UnityEngine.Color.Lerp(tint, new UnityEngine.Color(0.95f, 0.96f, 1f), cap * 0.8f));
                weights.Add(weight * (1f + cap * 0.6f));
                // Columns 0 to 239 each join to the next column with two triangles; the closing
                // column starts no quad.
                if (i < Segments)
                {
                    int b = i * 2;
                    tris.AddRange(new[] { b, b + 2, b + 1, b + 1, b + 2, b + 3 });
                }
            }

            // Skyline: broken silhouettes standing on the ridge.
            if (skyline)
            {
                // Places 5 to 8 silhouette groups, since Next(4) yields 0 to 3.
                int masts = 5 + rng.Next(4);
                for (int m = 0; m < masts; m++)
                {
                    // Next(Segments) stays below 240, so heights[i + 1] is always valid; the group
                    // is centered between the two columns.
                    int i = rng.Next(Segments);
                    float a = (i + 0.5f) * Mathf.PI * 2f / Segments;
                    var outward = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                    var across = new Vector3(-outward.z, 0, outward.x);
                    // Standing 2 units below the lower of the two crest heights keeps the foot
                    // from floating above the ridge.
                    float baseY = Mathf.Min(heights[i], heights[i + 1]) - 2f;
                    const float span = 1900f;

                    // Scales figure units with the ring radius: 2460 / 1900 ≈ 1.29, so a 26-unit
                    // wall half-width becomes about 34 units.
                    float scale = radius / span;
                    foreach (ValueTuple<float, float, float, float> segment in Skyline(rng.Next(3), rng))
                    {
                        float along = segment.Item1, tail = segment.Item2,
                            waist = segment.Item3, head = segment.Item4;
                        // Set 6 units inside the ridge so the figures stand in front of it; along
                        // and tail run tangent to the ring.
                        var annex = outward * (radius - 6) + across * (along * scale) + Vector3.up * baseY;
                        var annexTail = outward * (radius - 6) + across * (tail * scale) + Vector3.up * baseY;
                        // v is the first index of this figure: the body rectangle takes v to v + 3
                        // and the optional peak takes v + 4 to v + 6.
                        int v = verts.Count;
                        verts.Add(annex);
                        verts.Add(annexTail);
                        verts.Add(annex + Vector3.up * waist * scale);
                        verts.Add(annexTail + Vector3.up * waist * scale);
                        for (int k = 0; k < 4; k++)
                        {
                            tints.Add(tint * 0.7f);
                            weights.Add(weight * 1.15f);
                        }
                        tris.AddRange(new[] { v, v + 1, v + 2, v + 2, v + 1, v + 3 });
                        // The peak has its own three vertices, so it can take a darker tint than
                        // the body; its apex sits above the midpoint at waist + head.
                        if (head > 0)
                        {
                            verts.Add(annex + Vector3.up * waist * scale);
                            verts.Add(annexTail + Vector3.up * waist * scale);
                            verts.Add((annex + annexTail) * 0.5f + Vector3.up * (waist + head) * scale);
                            for (int k = 0; k < 3; k++)
                            {
                                tints.Add(tint * 0.62f);
                                weights.Add(weight * 1.2f);
                            }
                            tris.AddRange(new[] { v + 4, v + 5, v + 6 });
                        }
                    }
                }
            }

            AddRing("Far ridge " + _rings.Count, verts, tints, weights, tris, queue);
        }

        /// <summary>
        /// Kind 0 is a fixed walled layout, kind 1 a random row of dwellings, and any other value
        /// three fixed small towers.
        /// </summary>
        private static List<ValueTuple<float, float, float, float>> Skyline(int kind, System.Random rng)
        {
            // Silhouettes as (ahead, tail, waist, head) spans along the
            // ridge.
            var figures = new List<ValueTuple<float, float, float, float>>();
            if (kind == 0)
            {
                // walled town, dome of a keep
                figures.Add(ValueTuple.Create(-26f, 26f, 14f, 0f));
                figures.Add(ValueTuple.Create(-30f, -20f, 24f, 9f));
                figures.Add(ValueTuple.Create(20f, 30f, 24f, 9f));
                figures.Add(ValueTuple.Create(-8f, 9f, 34f, 11f));
            }
            else if (kind == 1)
            {
                // hill village: narrow dwellings with gabled caps
                float p = -40f;
                // Each step adds len + 1, which is at least 8 and under 16, so the row holds 5 to
                // 10 dwellings; the last one can reach past 34.
                while (p < 34f)
                {
                    float len = 7f + (float)rng.NextDouble() * 8f;
                    figures.Add(ValueTuple.Create(p, p + len,
                        8f + (float)rng.NextDouble() * 7f,
                        5f + (float)rng.NextDouble() * 3f));
                    p += len + 1f;
                }
                figures.Add(ValueTuple.Create(-3f, 3f, 26f, 20f));
            }
            else
            {
                // a few small towers
                figures.Add(ValueTuple.Create(-18f, -9f, 7f, 5f));
                figures.Add(ValueTuple.Create(-6f, 4f, 8f, 5f));
                figures.Add(ValueTuple.Create(8f, 13f, 13f, 6f));
            }
            return figures;
        }

        private void AddRing(string name, List<Vector3> vertices, List<UnityEngine.Color> tints,
                List<float> weights, List<int> tris, int queue)
        {
            var mesh = new Mesh { name = name };
            // 16-bit indices address at most 65535 vertices, so larger meshes switch to 32-bit
            // indices.
            if (vertices.Count > 65000)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            mesh.SetVertices(vertices);
            // Every triangle is kept and also added with its winding reversed, so the ring shows
            // from both sides even with back-face culling; this doubles the triangle count.
            var rev = new List<int>(tris);
            for (int i = 0; i < tris.Count; i += 3)
            {
                rev.AddRange(new[] { tris[i], tris[i + 2], tris[i + 1] });
            }
            mesh.SetTriangles(rev, 0);
            // A fixed cube with a half-size of 3750, centered on the ring origin, holds the
            // 3000-unit ring and keeps the mesh from being culled by a computed bound.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 7500f);

            var go = new GameObject(name);
            go.transform.SetParent(_root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            // Dispose destroys this clone through renderer.sharedMaterial.
            var material = new Material(_material) { renderQueue = queue };
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            _rings.Add(new Ring
            {
                Mesh = mesh,
                Tints = tints.ToArray(),
                Weights = weights.ToArray(),
                Colors = new UnityEngine.Color[vertices.Count],
            });
        }

        /// <summary>
        /// Uses the fog color when fog is on and the ambient sky color otherwise, always with full
        /// alpha.
        /// </summary>
        private static UnityEngine.Color Haze()
        {
            UnityEngine.Color haze = RenderSettings.fog
                ? RenderSettings.fogColor : RenderSettings.ambientSkyColor;
            haze.a = 1;
            return haze;
        }

        public void Update()
        {
            // Unscaled time keeps the half-second check running when the time scale is 0.
            if (_disposed || Time.unscaledTime < _nextTint)
            {
                return;
            }
            _nextTint = Time.unscaledTime + 0.5f;
            Retint(false);
        }

        private void Retint(bool force)
        {
            var haze = Haze();
            // Skips changes whose summed RGB difference is under 0.01; for example, a move from
            // 0.5 to 0.503 on all three channels sums to 0.009 and is skipped.
            if (!force && Mathf.Abs(haze.r - _haze.r) + Mathf.Abs(haze.g - _haze.g)
                    + Mathf.Abs(haze.b - _haze.b) < 0.01f)
            {
                return;
            }
            _haze = haze;
            // A dark haze dims every tint: grayscale 0.2 gives 0.32 and a multiplier of 0.25 +
            // 0.75 × 0.32 = 0.49, while any grayscale of 0.625 or more keeps the full tint.
            float snow = Mathf.Clamp01(haze.grayscale * 1.6f);
            foreach (Ring ring in _rings)
            {
                for (int i = 0; i < ring.Colors.Length; i++)
                {
                    // The weight is the share of the tint, so on the outer ring's crest (0.26)
                    // about 74% of the color is haze.
                    var colored = UnityEngine.Color.Lerp(haze,
                        ring.Tints[i] * UnityEngine.Mathf.Lerp(0.25f, 1f, snow),
                        Mathf.Clamp01(ring.Weights[i]));
                    colored.a = 1;
                    ring.Colors[i] = colored;
                }
                // The reused Colors buffer is pushed to the mesh as a whole on every repaint.
                ring.Mesh.colors = ring.Colors;
            }
        }

        public void Dispose()
        {
            // Repeated calls do nothing after the first.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            foreach (ValueTuple<Camera, float> pair in _cameras)
            {
                // Cameras destroyed since creation are skipped.
                if (pair.Item1 != null)
                {
                    pair.Item1.farClipPlane = pair.Item2;
                }
            }
            _cameras.Clear();
            foreach (Ring ring in _rings)
            {
                if (ring.Mesh != null)
                {
                    UnityEngine.Object.Destroy(ring.Mesh);
                }
            }
            _rings.Clear();
            if (_root != null)
            {
                foreach (var renderer in _root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // The per-ring material clones are destroyed before the root, while the
                    // renderers can still be reached.
                    if (renderer != null && renderer.sharedMaterial != null)
                    {
                        UnityEngine.Object.Destroy(renderer.sharedMaterial);
                    }
                }
                UnityEngine.Object.Destroy(_root);
            }
            if (_material != null)
            {
                UnityEngine.Object.Destroy(_material);
            }
        }

        /// <summary>
        /// Tints and Weights have one entry per mesh vertex, in vertex order; Colors is the buffer
        /// that Retint refills.
        /// </summary>
        private sealed class Ring
        {
            public Mesh Mesh;
            public UnityEngine.Color[] Tints;
            public float[] Weights;
            public UnityEngine.Color[] Colors;
        }
    }
}
