/*
 * Private helper types for building siege geometry. Footprint is an oriented rectangle on the
 * ground plane, used for distance, containment, segment-crossing and overlap tests. Batch gathers
 * triangles into one Part per material and keeps a running vertex count next to its prop
 * placements. Each triangle gets a flat normal and planar UVs unless the caller passes its own.
 * MeshCopy snapshots a mesh's arrays, and the remaining structs and enums carry house, wall and
 * roof parameters.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation;

public sealed partial class SiegeBattleGeometry : IDisposable
{
    /// <summary>An oriented rectangle on the XZ plane.</summary>
    private struct Footprint
    {
        public Vector2 C;
        public Vector2 U;
        public float HalfU;
        public float HalfV;

        /// <summary>
        /// Drops the Y of both vectors and normalizes the direction, so along needs a non-zero XZ
        /// part. The sizes are full lengths and are halved here; for example, sizeU 6 gives HalfU
        /// 3.
        /// </summary>
        public Footprint(Vector3 centre, Vector3 along, float sizeU, float sizeV)
        {
            C = new Vector2(centre.x, centre.z);
            U = new Vector2(along.x, along.z).normalized;
            HalfU = sizeU * 0.5f;
            HalfV = sizeV * 0.5f;
        }

        /// <summary>
        /// Axis-aligned form: U is +X, so the second axis is +Z and the half extents come straight
        /// from the rectangle's bounds.
        /// </summary>
        public Footprint(SiegeRect r)
        {
            C = new Vector2(r.CenterX, r.CenterZ);
            U = new Vector2(1f, 0f);
            HalfU = (r.MaxX - r.MinX) * 0.5f;
            HalfV = (r.MaxZ - r.MinZ) * 0.5f;
        }

        /// <summary>
        /// U turned 90 degrees counter-clockwise, the rectangle's second axis; with U = (1, 0) it
        /// is (0, 1).
        /// </summary>
        private Vector2 V2 => new Vector2(-U.y, U.x);

        /// <summary>
        /// Distance from q to the rectangle, zero inside: each local coordinate's overshoot past
        /// its half extent is clamped at zero. With C at the origin, U = (1, 0), HalfU 2, HalfV 1
        /// and q = (5, 3), du = 3, dv = 2 and the result is about 3.61.
        /// </summary>
        public float Distance(Vector2 q)
        {
            var d = q - C;
            var du = Mathf.Max(0f, Mathf.Abs(Vector2.Dot(d, U)) - HalfU);
            var dv = Mathf.Max(0f, Mathf.Abs(Vector2.Dot(d, V2)) - HalfV);
            return Mathf.Sqrt(du * du + dv * dv);
        }

        /// <summary>True when the segment a-b passes through the footprint shrunk by <paramref name="shrink"/>.</summary>
        public bool Crosses(Vector2 a, Vector2 b, float shrink)
        {
            var hu = HalfU - shrink;
            var hv = HalfV - shrink;
            // A shrink as large as either half extent leaves nothing to cross.
            if (hu <= 0f || hv <= 0f) return false;
            var v = V2;
            // Works in the rectangle's own frame: p is where a sits and d is the change to b. The
            // segment is a + t(b - a) for t from 0 to 1, and that range is narrowed slab by slab.
            var pu = Vector2.Dot(a - C, U);
            var pv = Vector2.Dot(a - C, v);
            var du = Vector2.Dot(b - C, U) - pu;
            var dv = Vector2.Dot(b - C, v) - pv;
            var t0 = 0f;
            var t1 = 1f;
            if (!Clip(pu, du, hu, ref t0, ref t1) || !Clip(pv, dv, hv, ref t0, ref t1)) return false;
            return t0 <= t1;
        }

        /// <summary>
        /// Intersects the t range with one slab |p + t d| &lt;= h. A direction near zero means the
        /// segment runs parallel to the slab, so it is wholly in or wholly out. Otherwise the two
        /// boundary crossings are ordered and the range narrowed; an empty range means no crossing.
        /// </summary>
        private static bool Clip(float p, float d, float h, ref float t0, ref float t1)
        {
            if (Mathf.Abs(d) < 1e-07f) return Mathf.Abs(p) <= h;
            var lo = (-h - p) / d;
            var hi = (h - p) / d;
            if (lo > hi)
            {
                var swap = lo;
                lo = hi;
                hi = swap;
            }
            t0 = Mathf.Max(t0, lo);
            t1 = Mathf.Min(t1, hi);
            return t0 <= t1;
        }

        /// <summary>
        /// Boundary points count as inside.
        /// </summary>
        public bool Holds(float x, float z)
        {
            var d = new Vector2(x, z) - C;
            return Mathf.Abs(Vector2.Dot(d, U)) <= HalfU && Mathf.Abs(Vector2.Dot(d, V2)) <= HalfV;
        }

        /// <summary>
        /// Half the rectangle's projected width onto axis, as used by the separating-axis test.
        /// </summary>
        private float Reach(Vector2 axis) =>
            HalfU * Mathf.Abs(Vector2.Dot(U, axis)) + HalfV * Mathf.Abs(Vector2.Dot(V2, axis));

        /// <summary>Separating-axis test; touching edges do not count as overlap.</summary>
        public static bool Overlap(Footprint a, Footprint b)
        {
            var between = b.C - a.C;
            // Only the two rectangles' own axes need checking. A gap on any of them, or contact
            // within 0.001, separates them.
            foreach (var axis in new[] { a.U, a.V2, b.U, b.V2 })
            {
                if (Mathf.Abs(Vector2.Dot(between, axis)) >= a.Reach(axis) + b.Reach(axis) - 0.001f) return false;
            }
            return true;
        }
    }

    private sealed class Part
    {
        /// <summary>
        /// Parallel lists: entry i of each describes the same vertex.
        /// </summary>
        public readonly List<Vector3> Vertices = new List<Vector3>();
        public readonly List<Vector3> Normals = new List<Vector3>();
        public readonly List<Vector2> Uvs = new List<Vector2>();
    }

    private sealed class Batch
    {
        /// <summary>
        /// Total across all parts, three per kept triangle.
        /// </summary>
        public int VertexCount;
        /// <summary>
        /// Indexed by (int)SiegeMat, one slot per material. Slots stay null until a
        /// material gets its first triangle.
        /// </summary>
        public readonly Part[] Parts = new Part[SiegeTextures.Count];
        public readonly List<PropPlacement> Props = new List<PropPlacement>();

        public void Tri(SiegeMat m, Vector3 a, Vector3 b, Vector3 c)
        {
            // Face normal follows the winding a, b, c. Near-degenerate triangles are skipped
            // outright and add nothing to VertexCount.
            var n = Vector3.Cross(b - a, c - a);
            if (n.sqrMagnitude < 1e-12f) return;
            n.Normalize();
            // UVs are world positions divided by the material's UvScale; for example, UvScale 2
            // maps x = 4 to u = 2.
            var s = 1f / SiegeTextures.UvScale(m);
            Tri(m, a, b, c, n, n, n, Project(a, n, s), Project(b, n, s), Project(c, n, s));
        }

        public void Tri(SiegeMat m, Vector3 a, Vector3 b, Vector3 c,
            Vector3 na, Vector3 nb, Vector3 nc, Vector2 ua, Vector2 ub, Vector2 uc)
        {
            // Creates a material's Part on its first triangle. Vertices are never shared, so each
            // triangle adds three entries to every list.
            var part = Parts[(int)m] ?? (Parts[(int)m] = new Part());
            part.Vertices.Add(a);
            part.Vertices.Add(b);
            part.Vertices.Add(c);
            part.Normals.Add(na);
            part.Normals.Add(nb);
            part.Normals.Add(nc);
            part.Uvs.Add(ua);
            part.Uvs.Add(ub);
            part.Uvs.Add(uc);
            VertexCount += 3;
        }

        /// <summary>
        /// Splits along the diagonal a-c, so the corners must run in order around the quad. Each
        /// half gets its own flat normal, so a non-planar quad shows a crease.
        /// </summary>
        public void Quad(SiegeMat m, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            Tri(m, a, b, c);
            Tri(m, a, c, d);
        }

        /// <summary>Planar UV along the dominant axis of the normal.</summary>
        private static Vector2 Project(Vector3 p, Vector3 n, float s)
        {
            var ax = Mathf.Abs(n.x);
            var ay = Mathf.Abs(n.y);
            var az = Mathf.Abs(n.z);
            // Ties favour Y, then X, so a slope at exactly 45 degrees between up and +X projects
            // onto XZ.
            if (ay >= ax && ay >= az) return new Vector2(p.x * s, p.z * s);
            if (ax >= az) return new Vector2(p.z * s, p.y * s);
            return new Vector2(p.x * s, p.y * s);
        }
    }

    private sealed class PropPlacement
    {
        public SceneryProp Kind;
        public int Variant;
        public Vector3 Position;
        public int Seed;
        public bool HasUv;
        public Vector2 Uv;
        public float Size;
        public SiegeMat Mat;
        public Vector3 Extent;
        public Quaternion Rotation = Quaternion.identity;
        public float Scale = 1f;
        public Vector3 Stretch = Vector3.one;
    }

    private sealed class MergePart
    {
        public Matrix4x4 Place;
        public Matrix4x4 Part;
        public Mesh Mesh;
    }

    private sealed class MeshCopy
    {
        public readonly Vector3[] Vertices;
        public readonly Vector3[] Normals;
        public readonly Vector2[] Uv;
        public readonly int[] Triangles;

        /// <summary>
        /// Unity's array properties return copies, so later edits to the mesh do not reach this
        /// snapshot; only submesh 0's triangles are taken.
        /// </summary>
        public MeshCopy(Mesh mesh)
        {
            Vertices = mesh.vertices;
            Normals = mesh.normals;
            Uv = mesh.uv;
            Triangles = mesh.GetTriangles(0);
        }
    }

    private struct FieldHouse
    {
        public float X;
        public float Z;
        public float W;
        public float D;
        public float Height;
        public float Side;
        public int Index;
    }

    private struct FieldWall
    {
        public float X;
        public float Z;
        public float Length;
        public float Height;
        public bool AlongX;
        public int Index;
    }

    private struct HouseStyle
    {
        public int Seed;
        public SiegeMat Wall;
        public WindowKind Windows;
        public bool Shutters;
        public bool Boxes;
        public bool Lantern;
        public SiegeMat ShutterMat;
    }

    private enum RoofCover
    {
        Planks = 0,
        PaintedPlanks = 1,
        Logs = 2,
        Tiles = 3,
        Slate = 4,
        Thatch = 5,
    }

    private struct RoofSpec
    {
        public RoofCover Cover;
        public float HalfSpan;
        public float Length;
        public float Rise;
        public float Eaves;
        public float EndsMin;
        public float EndsMax;
        public SiegeMat Gable;
        public SiegeMat WindowRing;
        public bool GableMin;
        public bool GableMax;
        public bool GableTimbers;
        public bool DoorInMinGable;
        public bool Dormer;
        public bool Chimney;
        public bool Small;
        public float DormerAt;
    }

    private enum WindowKind
    {
        Square = 0,
        Round = 1,
        Mixed = 2,
        SquarePaned = 3,
    }
}
