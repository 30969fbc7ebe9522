// Stand-in for the game engine: colliders, rigidbodies and the physics queries. Rays are tested against the
// box, sphere, capsule and mesh colliders of active objects; overlaps use the colliders' world boxes. Nothing is simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public struct LayerMask
    {
        // Layer names of the game's project settings.
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Ground", "Map" };
        public int value { get; set; }
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName) is int i && i >= 0 && layerName != "" ? i : -1;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> Made = new List<Collider>();
        public Collider() { Made.Add(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.one);

        /// <summary>World-space box around the collider.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds l = LocalBox;
                Matrix4x4 m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(l.center), Vector3.zero);
                Vector3 e = l.extents;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(l.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }

        // Ray against the collider in its local space; distances are converted back to world units.
        internal bool Raycast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Matrix4x4 toLocal = transform.worldToLocalMatrix, toWorld = transform.localToWorldMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(ray.origin), d = toLocal.MultiplyVector(ray.direction);
            if (!LocalRaycast(o, d, out float t, out Vector3 n)) return false;
            Vector3 p = toWorld.MultiplyPoint3x4(o + d * t);
            float dist = Vector3.Distance(ray.origin, p);
            if (dist > maxDistance) return false;
            Vector3 wn = toLocal.transpose.MultiplyVector(n).normalized;
            hit = new RaycastHit { collider = this, point = p, normal = wn, distance = dist };
            return true;
        }

        internal virtual bool LocalRaycast(Vector3 o, Vector3 d, out float t, out Vector3 n) => BoxHit(LocalBox, o, d, out t, out n);

        internal static bool BoxHit(Bounds b, Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            float tmin = 0f, tmax = float.MaxValue;
            n = Vector3.zero; t = 0f;
            Vector3 lo = b.min, hi = b.max, axisN = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-9f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > tmin) { tmin = t1; axisN = Vector3.zero; axisN[i] = sign; }
                tmax = MathF.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (axisN == Vector3.zero) return false; // the ray starts inside
            t = tmin; n = axisN;
            return true;
        }

        internal static bool SphereHit(Vector3 c, float r, Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            Vector3 m = o - c;
            float a = Vector3.Dot(d, d), b = Vector3.Dot(m, d), k = Vector3.Dot(m, m) - r * r;
            t = 0f; n = Vector3.zero;
            if (k < 0f) return false;
            float disc = b * b - a * k;
            if (disc < 0f || b > 0f) return false;
            t = (-b - MathF.Sqrt(disc)) / a;
            n = (o + d * t - c).normalized;
            return true;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * radius * 2f);
        internal override bool LocalRaycast(Vector3 o, Vector3 d, out float t, out Vector3 n) => SphereHit(center, radius, o, d, out t, out n);
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        Vector3 Axis { get { var a = Vector3.zero; a[direction] = 1f; return a; } }
        float Half => MathF.Max(0f, height * 0.5f - radius);

        internal override Bounds LocalBox
        {
            get { Vector3 s = Vector3.one * radius * 2f; s[direction] = MathF.Max(height, radius * 2f); return new Bounds(center, s); }
        }

        // The nearest of the two end spheres and the side of the cylinder between them.
        internal override bool LocalRaycast(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            Vector3 axis = Axis, a = center - axis * Half, b = center + axis * Half;
            bool any = false; t = float.MaxValue; n = Vector3.zero;
            foreach (var c in new[] { a, b })
                if (SphereHit(c, radius, o, d, out float ts, out Vector3 ns) && ts < t) { t = ts; n = ns; any = true; }
            Vector3 dp = d - axis * Vector3.Dot(d, axis), op = (o - a) - axis * Vector3.Dot(o - a, axis);
            float qa = Vector3.Dot(dp, dp), qb = Vector3.Dot(op, dp), qc = Vector3.Dot(op, op) - radius * radius;
            float disc = qb * qb - qa * qc;
            if (qa > 1e-12f && disc >= 0f && qc >= 0f)
            {
                float tc = (-qb - MathF.Sqrt(disc)) / qa;
                float along = Vector3.Dot(o + d * tc - a, axis);
                if (tc >= 0f && along >= 0f && along <= Half * 2f && tc < t) { t = tc; n = (op + dp * tc).normalized; any = true; }
            }
            return any;
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : default;

        internal override bool LocalRaycast(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            t = float.MaxValue; n = Vector3.zero;
            if (sharedMesh == null) return false;
            Bounds box = LocalBox;
            Vector3 lo = box.min - Vector3.one * 1e-4f, hi = box.max + Vector3.one * 1e-4f;
            bool inside = o.x >= lo.x && o.y >= lo.y && o.z >= lo.z && o.x <= hi.x && o.y <= hi.y && o.z <= hi.z;
            if (!inside && !BoxHit(new Bounds(box.center, hi - lo), o, d, out _, out _)) return false;
            bool any = false;
            foreach (var (a, b, c) in sharedMesh.Triangles())
            {
                // Moller-Trumbore; triangles are hit from their front (clockwise) side.
                Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (MathF.Abs(det) < 1e-12f) continue;
                Vector3 s = o - a;
                float u = Vector3.Dot(s, p) / det;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float v = Vector3.Dot(d, q) / det;
                if (v < 0f || u + v > 1f) continue;
                float th = Vector3.Dot(e2, q) / det;
                if (th < 0f || th >= t) continue;
                Vector3 fn = Vector3.Cross(e1, e2);
                if (Vector3.Dot(fn, d) > 0f) continue;
                t = th; n = fn.normalized; any = true;
            }
            return any;
        }
    }

    public class Joint : Component { }

    public sealed class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        bool _asleep;

        /// <summary>
        /// Moves the transform at once in this stub, unlike Unity, which moves the body during the
        /// next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => this.position = position;
        public void Sleep() { _asleep = true; velocity = Vector3.zero; angularVelocity = Vector3.zero; }
        public bool IsSleeping() => _asleep;

        /// <summary>
        /// Unity adds the force during the next physics step; this stub changes velocity at once by
        /// what one fixed step would give, e.g. Force mode with force 10, mass 2 and fixedDeltaTime
        /// 0.02 adds 10 / 2 × 0.02 = 0.1.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            _asleep = false;
            float m = MathF.Max(mass, 1e-6f), dt = Time.fixedDeltaTime;
            velocity += mode switch
            {
                ForceMode.VelocityChange => force,
                ForceMode.Impulse => force / m,
                ForceMode.Acceleration => force * dt,
                _ => force / m * dt,
            };
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool autoSyncTransforms { get; set; }
        /// <summary>
        /// Does nothing in this stub; Unity pushes transform changes into the physics scene, while
        /// every query here reads the transform matrices directly.
        /// </summary>
        public static void SyncTransforms() { }
        /// <summary>
        /// Always false in this stub, unlike Unity, which answers from the layer collision
        /// settings.
        /// </summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => false;

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            Collider.Made.RemoveAll(c => !c);
            foreach (Collider c in Collider.Made.ToArray())
                if (c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore))
                    yield return c;
        }

        static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, q))
                if (c.Raycast(ray, maxDistance, out var h)) hits.Add(h);
            // Hits come back nearest first in this stub, while Unity leaves the order of
            // RaycastAll and RaycastNonAlloc results undefined, so callers that need the nearest
            // hit should not rely on this order.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, Vector3.Distance(start, end), layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(ray, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(ray, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastNonAlloc(new Ray(origin, direction), results, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// Unity tests the colliders' real shapes; here a sphere, capsule or mesh collider counts
        /// as soon as its world box meets the query box, so results can hold colliders Unity would
        /// leave out.
        /// </summary>
        static List<Collider> Overlapping(Bounds box, int layerMask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            foreach (var c in Candidates(layerMask, q))
            {
                Bounds b = c.bounds;
                if (b.min.x <= box.max.x && b.max.x >= box.min.x && b.min.y <= box.max.y && b.max.y >= box.min.y && b.min.z <= box.max.z && b.max.z >= box.min.z)
                    found.Add(c);
            }
            return found;
        }

        static Bounds CapsuleBox(Vector3 p0, Vector3 p1, float radius)
        {
            var b = new Bounds(p0, Vector3.one * radius * 2f);
            b.Encapsulate(new Bounds(p1, Vector3.one * radius * 2f));
            return b;
        }

        /// <summary>Colliders whose world boxes meet the rotated box's world box.</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0 && orientation.y == 0 && orientation.z == 0 && orientation.w == 0) orientation = Quaternion.identity;
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(center + orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z));
            return Overlapping(box, layerMask, queryTriggerInteraction).ToArray();
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlapping(CapsuleBox(start, end, radius), layerMask, queryTriggerInteraction).Count > 0;

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = Overlapping(CapsuleBox(point0, point1, radius), layerMask, queryTriggerInteraction);
            int n = Math.Min(found.Count, results.Length);
            found.CopyTo(0, results, 0, n);
            return n;
        }
    }
}
