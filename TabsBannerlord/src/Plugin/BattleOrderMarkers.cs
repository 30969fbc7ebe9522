/*
 * Draws a ground ring with arrows and a pennant at each move-order destination, kept in step with
 * the target list passed to Update. Markers are keyed by target key. A new key gets its own object
 * and the next of six colours, and a changed revision or position moves the marker onto the
 * surface below and restarts a short grow-and-settle animation. Keys missing from the list are
 * destroyed. The animation only advances when Update runs again, so it needs repeated calls. The
 * shared mesh and material are created on first use and destroyed by Dispose; if no shader can be
 * found, Update does nothing from then on.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Rendering;

namespace TabsBannerlord.Plugin
{
    internal sealed class BattleOrderMarkers : IDisposable
    {
        /// <summary>
        /// The colour is chosen by creation order, and the same index also sets the marker's size
        /// and height offset.
        /// </summary>
        private static readonly Color[] GroupColors =
        {
            new Color(1f, 0.79f, 0.30f),   // gold
            new Color(0.46f, 0.94f, 0.52f), // green
            new Color(0.32f, 0.81f, 1f),    // cyan
            new Color(0.84f, 0.64f, 1f),    // violet
            new Color(1f, 0.52f, 0.32f),    // orange
            new Color(0.98f, 0.89f, 0.68f)  // cream
        };

        /// <summary>
        /// Revision and Target detect a change, ChangedAt starts the animation, and ColorIndex is
        /// fixed when the marker is created.
        /// </summary>
        private sealed class Marker
        {
            public GameObject Object;
            public MeshRenderer Renderer;
            public int Revision;
            public Vector3 Target;
            public float ChangedAt;
            public int ColorIndex;
        }

        private readonly Dictionary<string, Marker> _markers = new Dictionary<string, Marker>();
        /// <summary>
        /// One block is shared by all renderers and cleared before each use.
        /// </summary>
        private readonly MaterialPropertyBlock _properties = new MaterialPropertyBlock();
        private Mesh _mesh;
        private Material _material;
        private bool _disposed;
        /// <summary>
        /// Set when no shader is found; after that, Update returns at once for good.
        /// </summary>
        private bool _unavailable;
        private int _nextVisualIndex;

        public void Update(IEnumerable<MoveOrderTarget> targets)
        {
            if (_disposed || _unavailable) return;
            // A null list removes every marker.
            if (targets == null)
            {
                Clear();
                return;
            }

            HashSet<string> current = new HashSet<string>();
            foreach (MoveOrderTarget target in targets)
            {
                // Skips null targets, empty keys, non-finite positions and repeated keys; for a
                // repeated key, the first entry wins.
                if (target == null || string.IsNullOrEmpty(target.Key) || !Finite(target.Position) || !current.Add(target.Key)) continue;
                string key = target.Key;
                Vector3 position = target.Position;
                int revision = target.Revision;
                // If assets cannot be made, Update returns before the removal pass.
                if (!EnsureAssets()) return;
                // A marker whose object was destroyed elsewhere fails Unity's null check and is
                // rebuilt.
                if (!_markers.TryGetValue(key, out Marker marker) || marker.Object == null)
                {
                    GameObject gameObject = new GameObject("Bannerlord move destination - " + key)
                    {
                        hideFlags = HideFlags.DontSave,
                        layer = 2 // Ignore Raycast.
                    };
                    MeshFilter filter = gameObject.AddComponent<MeshFilter>();
                    filter.sharedMesh = _mesh;
                    MeshRenderer renderer = gameObject.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = _material;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    renderer.lightProbeUsage = LightProbeUsage.Off;
                    renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                    // Revision - 1 forces the placement branch on the first pass. The colour index
                    // wraps around, so the seventh marker is gold again (6 % 6 = 0).
                    marker = new Marker { Object = gameObject, Renderer = renderer, Revision = revision - 1, ColorIndex = _nextVisualIndex++ % GroupColors.Length };
                    _markers[key] = marker;
                }

                int visualIndex = marker.ColorIndex;
                if (marker.Revision != revision || marker.Target != position)
                {
                    marker.Revision = revision;
                    marker.Target = position;
                    marker.ChangedAt = Time.unscaledTime;
                    Vector3 normal = SurfaceNormal(position);
                    // The lift along the normal grows with the index (0.10 for index 0, 0.13 for
                    // index 5), so markers on the same spot sit at slightly different heights.
                    marker.Object.transform.position = position + normal * (0.10f + visualIndex * 0.006f);
                    marker.Object.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal);
                }
                // Goes from 1 right after a change down to 0 after 0.65 s of unscaled time, e.g.
                // 0.5 at 0.325 s.
                float elapsed = Mathf.Clamp01(1f - (Time.unscaledTime - marker.ChangedAt) / 0.65f);
                // Index 0 starts at radius 1.35 and settles at 1. Index 2 settles at 1.32.
                float radius = (1f + visualIndex * 0.16f) * (1f + 0.35f * elapsed * elapsed);
                marker.Object.transform.localScale = new Vector3(radius, 1f + 0.30f * elapsed, radius);

                Color color = GroupColors[visualIndex];
                color.a = 1f;
                _properties.Clear();
                // Both colour names are set so that either naming convention picks up the colour.
                _properties.SetColor("_Color", color);
                _properties.SetColor("_BaseColor", color);
                marker.Renderer.SetPropertyBlock(_properties);
            }

            // Keys are collected first, because the dictionary cannot be changed while it is being
            // enumerated.
            List<string> expired = new List<string>();
            foreach (string key in _markers.Keys)
                if (!current.Contains(key)) expired.Add(key);
            foreach (string key in expired) Remove(key);
        }

        private static bool Finite(Vector3 point)
        {
            return !float.IsNaN(point.x) && !float.IsInfinity(point.x)
                && !float.IsNaN(point.y) && !float.IsInfinity(point.y)
                && !float.IsNaN(point.z) && !float.IsInfinity(point.z);
        }

        public void Clear()
        {
            foreach (Marker marker in _markers.Values)
            {
                if (marker.Object != null)
                {
                    // Deactivating hides the marker at once, since Destroy only takes effect at
                    // the end of the frame.
                    marker.Object.SetActive(false);
                    UnityEngine.Object.Destroy(marker.Object);
                }
            }
            _markers.Clear();
            // Colour assignment starts again at gold.
            _nextVisualIndex = 0;
        }

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (_disposed) return;
            _disposed = true;
            Clear();
            if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            if (_material != null) UnityEngine.Object.Destroy(_material);
            _mesh = null;
            _material = null;
        }

        private void Remove(string group)
        {
            if (!_markers.TryGetValue(group, out Marker marker)) return;
            if (marker.Object != null)
            {
                marker.Object.SetActive(false);
                UnityEngine.Object.Destroy(marker.Object);
            }
            _markers.Remove(group);
        }

        private bool EnsureAssets()
        {
            if (_mesh != null && _material != null) return true;
            // Tries each shader in turn and uses the first one found.
            Shader shader = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Standard");
            if (shader == null)
            {
                _unavailable = true;
                return false;
            }
            _material = new Material(shader)
            {
                name = "Bannerlord original order marker",
                hideFlags = HideFlags.DontSave
            };
            _material.color = Color.white;
            _material.renderQueue = 2450;
            _mesh = BuildMesh();
            return true;
        }

        private static Vector3 SurfaceNormal(Vector3 target)
        {
            // Casts from 2 units above the target down 4 units, so it covers 2 units either side,
            // on all layers and ignoring triggers.
            RaycastHit[] hits = Physics.RaycastAll(target + Vector3.up * 2f, Vector3.down, 4f, ~0, QueryTriggerInteraction.Ignore);
            Vector3 normal = Vector3.up;
            float bestDistance = 0.5f;
            foreach (RaycastHit hit in hits)
            {
                // Ignores unit colliders and surfaces steeper than about 53° (normal.y < 0.6).
                if (hit.collider == null || hit.collider.GetComponentInParent<Unit>() != null) continue;
                if (hit.normal.y < 0.6f) continue;
                // Takes the hit closest in height to the target, and only within 0.5; otherwise it
                // keeps straight up.
                float distance = Mathf.Abs(hit.point.y - target.y);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    normal = hit.normal;
                }
            }
            return normal;
        }

        private static Mesh BuildMesh()
        {
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            // A ground ring, four inward arrows, and a pennant on two crossed poles.
            for (int i = 0; i < 48; i++)
            {
                // The ring has 48 segments, each a quad between radius 1.53 and 1.70.
                float a = i * Mathf.PI * 2f / 48f;
                float b = (i + 1) * Mathf.PI * 2f / 48f;
                Quad(vertices, triangles,
                    new Vector3(Mathf.Sin(a) * 1.53f, 0f, Mathf.Cos(a) * 1.53f),
                    new Vector3(Mathf.Sin(a) * 1.70f, 0f, Mathf.Cos(a) * 1.70f),
                    new Vector3(Mathf.Sin(b) * 1.70f, 0f, Mathf.Cos(b) * 1.70f),
                    new Vector3(Mathf.Sin(b) * 1.53f, 0f, Mathf.Cos(b) * 1.53f));
            }
            for (int i = 0; i < 4; i++)
            {
                // The four arrows are 90° apart, with the tip at 0.55 pointing inward and a base
                // 0.48 wide at 1.14.
                float angle = i * Mathf.PI * 0.5f;
                Vector3 direction = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                Vector3 sideways = new Vector3(direction.z, 0f, -direction.x);
                Triangle(vertices, triangles, direction * 0.55f, direction * 1.14f + sideways * 0.24f, direction * 1.14f - sideways * 0.24f);
            }
            // Each pole is 0.11 wide and 2.7 tall. Its pennant runs from height 2.03 to 2.65 and
            // reaches 0.92 out.
            for (int axis = 0; axis < 2; axis++)
            {
                Vector3 direction = axis == 0 ? Vector3.right : Vector3.forward;
                Quad(vertices, triangles, direction * -0.055f, direction * 0.055f, direction * 0.055f + Vector3.up * 2.7f, direction * -0.055f + Vector3.up * 2.7f);
                Triangle(vertices, triangles, Vector3.up * 2.65f, direction * 0.92f + Vector3.up * 2.35f, Vector3.up * 2.03f);
            }
            Mesh mesh = new Mesh { name = "Original destination ring and pennant", hideFlags = HideFlags.DontSave };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            // The total is 576 + 24 + 36 = 636 vertices, well inside the default 16-bit index
            // range.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void Triangle(List<Vector3> vertices, List<int> triangles, Vector3 a, Vector3 b, Vector3 c)
        {
            // Each triangle adds six vertices of its own, with none shared.
            int start = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c);
            // Emit both windings so the marker is visible from either side,
            // whatever culling the fallback shader uses.
            vertices.Add(c); vertices.Add(b); vertices.Add(a);
            triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
            triangles.Add(start + 3); triangles.Add(start + 4); triangles.Add(start + 5);
        }

        private static void Quad(List<Vector3> vertices, List<int> triangles, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            // The quad is split along the a–c diagonal, so a, b, c, d must go around the edge in
            // order.
            Triangle(vertices, triangles, a, b, c);
            Triangle(vertices, triangles, a, c, d);
        }
    }
}
