// Stand-in for the A* pathfinding package the game uses (Pathfinding, Pathfinding.Serialization and
// its AstarPath scene object): navmesh graphs scanned from a mesh into triangle nodes joined across
// shared edges, nearest-node queries, navmesh linecasts, and A* searches honouring walkability,
// tags and penalties. Paths are calculated at once when started.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Pathfinding;
using Pathfinding.Serialization;
using UnityEngine;

namespace Pathfinding.Serialization
{
    public class SerializeSettings
    {
        public bool nodes = true;
    }
}

namespace Pathfinding
{
    /// <summary>A position in millimetres.</summary>
    public struct Int3
    {
        public int x, y, z;
        public Int3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static explicit operator Vector3(Int3 p) => new Vector3(p.x * 0.001f, p.y * 0.001f, p.z * 0.001f);
        public static explicit operator Int3(Vector3 p) => new Int3(Mathf.RoundToInt(p.x * 1000f), Mathf.RoundToInt(p.y * 1000f), Mathf.RoundToInt(p.z * 1000f));
    }

    public delegate void OnPathDelegate(Path p);
    public enum PathCompleteState { NotCalculated, Error, Complete }

    public struct AstarWorkItem
    {
        internal readonly Action Work;
        public AstarWorkItem(Action update) { Work = update; }
    }

    public class NNConstraint
    {
        public int graphMask = -1;
        public bool constrainWalkability = true;
        public bool walkable = true;
        /// <summary>
        /// Only walkability is tested here. The package's constraint can also reject nodes by tag
        /// and area, and its graph mask is honoured in this stub only by AstarPath.GetNearest.
        /// </summary>
        public bool Suitable(GraphNode node) => !constrainWalkability || node.Walkable == walkable;
    }

    public struct NNInfo
    {
        public GraphNode node;
        public Vector3 position;
    }

    public struct NNInfoInternal
    {
        public GraphNode node, constrainedNode;
        public Vector3 clampedPosition, constClampedPosition;
    }

    public abstract class GraphNode
    {
        public Int3 position;
        internal readonly List<GraphNode> Connections = new List<GraphNode>();
        public bool Walkable { get; set; } = true;
        public uint Tag { get; set; }
        public uint Penalty { get; set; }
        public bool Destroyed { get; internal set; }
        public void GetConnections(Action<GraphNode> action) { foreach (var other in Connections.ToArray()) action(other); }
        public void RemoveConnection(GraphNode node) { Connections.Remove(node); }
    }

    public abstract class MeshNode : GraphNode
    {
        public abstract int GetVertexCount();
        public abstract Int3 GetVertex(int i);
        public abstract Vector3 ClosestPointOnNode(Vector3 p);
    }

    public class TriangleMeshNode : MeshNode
    {
        internal Vector3 A, B, C;
        internal NavmeshBase Graph;
        internal TriangleMeshNode(Vector3 a, Vector3 b, Vector3 c) { A = a; B = b; C = c; position = (Int3)((a + b + c) / 3f); }
        public override int GetVertexCount() => 3;
        public override Int3 GetVertex(int i) => (Int3)(i == 0 ? A : i == 1 ? B : C);

        /// <summary>The point of the triangle closest to p (by its regions: vertices, edges, face).</summary>
        public override Vector3 ClosestPointOnNode(Vector3 p)
        {
            Vector3 ab = B - A, ac = C - A, ap = p - A;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return A;
            Vector3 bp = p - B;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return B;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return A + ab * (d1 / (d1 - d3));
            Vector3 cp = p - C;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return C;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return A + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return B + (C - B) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float denominator = 1f / (va + vb + vc);
            return A + ab * (vb * denominator) + ac * (vc * denominator);
        }

        /// <summary>Whether p lies over or under the triangle (seen from above), and the triangle's height there.</summary>
        internal bool ContainsXZ(Vector3 p, out float height)
        {
            float det = (B.z - C.z) * (A.x - C.x) + (C.x - B.x) * (A.z - C.z);
            height = 0f;
            if (Mathf.Abs(det) < 1e-9f) return false;
            float u = ((B.z - C.z) * (p.x - C.x) + (C.x - B.x) * (p.z - C.z)) / det;
            float v = ((C.z - A.z) * (p.x - C.x) + (A.x - C.x) * (p.z - C.z)) / det;
            height = u * A.y + v * B.y + (1f - u - v) * C.y;
            return u >= -1e-4f && v >= -1e-4f && u + v <= 1.0001f;
        }
    }

    public abstract class NavGraph
    {
        public uint graphIndex;
        public string name;
        public abstract void GetNodes(Action<GraphNode> action);
        public int CountNodes() { int count = 0; GetNodes(_ => count++); return count; }
        internal abstract void ScanInternal();
        internal abstract void Clear();
    }

    public abstract class NavmeshBase : NavGraph
    {
        public bool enableNavmeshCutting = true;
        internal readonly List<TriangleMeshNode> Nodes = new List<TriangleMeshNode>();

        public override void GetNodes(Action<GraphNode> action) { foreach (var node in Nodes.ToArray()) action(node); }

        internal override void Clear()
        {
            foreach (var node in Nodes) node.Destroyed = true;
            Nodes.Clear();
        }

        /// <summary>The nearest node the constraint accepts, and its closest point to position.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NNInfoInternal GetNearest(Vector3 position, NNConstraint constraint)
        {
            var found = new NNInfoInternal();
            float best = float.PositiveInfinity;
            foreach (var node in Nodes)
            {
                if (constraint != null && !constraint.Suitable(node)) continue;
                Vector3 point = node.ClosestPointOnNode(position);
                float distance = (point - position).sqrMagnitude;
                if (distance >= best) continue;
                best = distance;
                found.node = found.constrainedNode = node;
                found.clampedPosition = found.constClampedPosition = point;
            }
            return found;
        }

        /// <summary>True when the straight line between the points leaves the walkable navmesh somewhere.</summary>
        public bool Linecast(Vector3 origin, Vector3 end)
        {
            // Samples the line every half metre. A point counts as on the mesh when any walkable
            // triangle lies within 1.5 m above or below it, so a gap between two samples can be
            // missed. The package traces the line exactly across triangle edges.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(origin, end) / 0.5f));
            for (int i = 0; i <= steps; i++)
            {
                Vector3 p = Vector3.Lerp(origin, end, i / (float)steps);
                if (!Nodes.Any(n => n.Walkable && n.ContainsXZ(p, out float h) && Mathf.Abs(h - p.y) < 1.5f)) return true;
            }
            return false;
        }
    }

    /// <summary>A navmesh read from a mesh: one node per triangle, placed by offset, rotation (degrees) and scale.</summary>
    public class NavMeshGraph : NavmeshBase
    {
        public Mesh sourceMesh;
        public Vector3 offset, rotation;
        public float scale = 1f;

        internal override void ScanInternal()
        {
            Clear();
            if (sourceMesh == null) return;
            Vector3[] vertices = sourceMesh.vertices;
            int[] triangles = sourceMesh.triangles;
            Quaternion turn = Quaternion.Euler(rotation);
            var world = vertices.Select(v => offset + turn * (v * scale)).ToArray();
            var byEdge = new Dictionary<(int, int), TriangleMeshNode>();
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                var node = new TriangleMeshNode(world[triangles[t]], world[triangles[t + 1]], world[triangles[t + 2]]) { Graph = this };
                Nodes.Add(node);
                for (int e = 0; e < 3; e++)
                {
                    int a = triangles[t + e], b = triangles[t + (e + 1) % 3];
                    var key = a < b ? (a, b) : (b, a);
                    if (byEdge.TryGetValue(key, out var other)) { node.Connections.Add(other); other.Connections.Add(node); }
                    else byEdge[key] = node;
                }
            }
        }
    }

    public class Path
    {
        public NNConstraint nnConstraint = new NNConstraint();
        public int enabledTags = -1;
        public List<GraphNode> path;
        public List<Vector3> vectorPath;
        public PathCompleteState CompleteState { get; protected set; }
        public bool error => CompleteState == PathCompleteState.Error;
        public string errorLog { get; protected set; } = "";
        /// <summary>
        /// Claim and Release do nothing here. In the package they keep a count of holders so that a
        /// pooled path is not recycled while it is still in use.
        /// </summary>
        public void Claim(object o) { }
        public void Release(object o, bool silent = false) { }
        internal virtual void Calculate(AstarPath astar) { }
        protected void Fail(string why) { CompleteState = PathCompleteState.Error; errorLog = why; }
        internal bool Allowed(GraphNode node) => !node.Destroyed && node.Walkable && (enabledTags >> (int)node.Tag & 1) != 0;
    }

    public class ABPath : Path
    {
        public Vector3 startPoint, endPoint;
        public GraphNode startNode, endNode;
        private OnPathDelegate _callback;

        public static ABPath Construct(Vector3 start, Vector3 end, OnPathDelegate callback = null)
            => new ABPath { startPoint = start, endPoint = end, _callback = callback };

        /// <summary>A* from the node nearest the start to the node nearest the end; costs are metres plus penalties (1000 = 1 m).</summary>
        internal override void Calculate(AstarPath astar)
        {
            if (astar == null) { Fail("No AstarPath object in the scene."); _callback?.Invoke(this); return; }
            NNInfo start = astar.GetNearest(startPoint, nnConstraint), end = astar.GetNearest(endPoint, nnConstraint);
            startNode = start.node; endNode = end.node;
            if (startNode == null || endNode == null) { Fail("No node near the " + (startNode == null ? "start" : "end") + "."); _callback?.Invoke(this); return; }
            startPoint = start.position; endPoint = end.position;
            var cost = new Dictionary<GraphNode, float> { [startNode] = 0f };
            var from = new Dictionary<GraphNode, GraphNode>();
            var open = new PriorityQueue<GraphNode, float>();
            open.Enqueue(startNode, 0f);
            Vector3 goal = (Vector3)endNode.position;
            while (open.Count > 0)
            {
                var node = open.Dequeue();
                if (node == endNode) break;
                foreach (var next in node.Connections)
                {
                    if (!Allowed(next)) continue;
                    float g = cost[node] + Vector3.Distance((Vector3)node.position, (Vector3)next.position) + next.Penalty * 0.001f;
                    if (cost.TryGetValue(next, out float known) && known <= g) continue;
                    cost[next] = g; from[next] = node;
                    open.Enqueue(next, g + Vector3.Distance((Vector3)next.position, goal));
                }
            }
            if (!cost.ContainsKey(endNode)) { Fail("No path from the start to the end node."); _callback?.Invoke(this); return; }
            path = new List<GraphNode> { endNode };
            while (path[0] != startNode) path.Insert(0, from[path[0]]);
            vectorPath = new List<Vector3> { startPoint };
            vectorPath.AddRange(path.Skip(1).Take(path.Count - 2).Select(n => (Vector3)n.position));
            vectorPath.Add(endPoint);
            CompleteState = PathCompleteState.Complete;
            _callback?.Invoke(this);
        }
    }

    public class AstarData
    {
        public NavGraph[] graphs = new NavGraph[0];

        /// <summary>A new graph of that type in the first free slot; graphIndex is its slot.</summary>
        public NavGraph AddGraph(Type type)
        {
            var graph = (NavGraph)Activator.CreateInstance(type);
            int slot = Array.IndexOf(graphs, null);
            if (slot < 0) { slot = graphs.Length; Array.Resize(ref graphs, slot + 1); }
            graphs[slot] = graph; graph.graphIndex = (uint)slot;
            return graph;
        }

        public bool RemoveGraph(NavGraph graph)
        {
            int slot = Array.IndexOf(graphs, graph);
            if (slot < 0) return false;
            graph.Clear(); graphs[slot] = null;
            return true;
        }

        /// <summary>The navmesh graphs (their meshes and placement) and, with nodes, each node's walkability, tag and penalty.</summary>
        public byte[] SerializeGraphs(SerializeSettings settings)
        {
            // Writes a binary layout of its own that only DeserializeGraphs reads back. The
            // package stores graphs as a zip of JSON settings and node data, so neither can read
            // the other's bytes.
            var stream = new System.IO.MemoryStream();
            using (var w = new System.IO.BinaryWriter(stream))
            {
                w.Write(graphs.Length);
                foreach (var graph in graphs)
                {
                    w.Write(graph is NavMeshGraph);
                    if (!(graph is NavMeshGraph g)) continue;
                    w.Write(g.name ?? "");
                    foreach (var v in new[] { g.offset, g.rotation }) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
                    w.Write(g.scale);
                    var vertices = g.sourceMesh != null ? g.sourceMesh.vertices : new Vector3[0];
                    var triangles = g.sourceMesh != null ? g.sourceMesh.triangles : new int[0];
                    w.Write(vertices.Length);
                    foreach (var v in vertices) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
                    w.Write(triangles.Length);
                    foreach (int i in triangles) w.Write(i);
                    w.Write(settings.nodes ? g.Nodes.Count : 0);
                    if (settings.nodes) foreach (var n in g.Nodes) { w.Write(n.Walkable); w.Write(n.Tag); w.Write(n.Penalty); }
                }
            }
            return stream.ToArray();
        }

        public void DeserializeGraphs(byte[] bytes)
        {
            foreach (var graph in graphs) graph?.Clear();
            using var r = new System.IO.BinaryReader(new System.IO.MemoryStream(bytes));
            graphs = new NavGraph[r.ReadInt32()];
            for (int slot = 0; slot < graphs.Length; slot++)
            {
                if (!r.ReadBoolean()) continue;
                var g = new NavMeshGraph { graphIndex = (uint)slot, name = r.ReadString() };
                g.offset = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                g.rotation = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                g.scale = r.ReadSingle();
                var vertices = new Vector3[r.ReadInt32()];
                for (int i = 0; i < vertices.Length; i++) vertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                var triangles = new int[r.ReadInt32()];
                for (int i = 0; i < triangles.Length; i++) triangles[i] = r.ReadInt32();
                g.sourceMesh = new Mesh { vertices = vertices, triangles = triangles };
                g.ScanInternal();
                int saved = r.ReadInt32();
                for (int i = 0; i < saved; i++)
                {
                    bool walkable = r.ReadBoolean(); uint tag = r.ReadUInt32(), penalty = r.ReadUInt32();
                    if (i < g.Nodes.Count) { g.Nodes[i].Walkable = walkable; g.Nodes[i].Tag = tag; g.Nodes[i].Penalty = penalty; }
                }
                graphs[slot] = g;
            }
        }
    }

    /// <summary>Straightens a found path: each corner is kept only where a straight line to the next one would leave the navmesh.</summary>
    public class FunnelModifier : MonoBehaviour
    {
        /// <summary>
        /// Drops corners by linecasts against the graph. The package's funnel modifier instead
        /// pulls the path taut through the shared edges of the triangles it crosses, so the corners
        /// kept can differ.
        /// </summary>
        internal void Apply(Path path)
        {
            var points = path.vectorPath;
            var graph = (path.path?.FirstOrDefault() as TriangleMeshNode)?.Graph;
            if (graph == null || points == null || points.Count < 3) return;
            var kept = new List<Vector3> { points[0] };
            for (int i = 1; i < points.Count - 1; i++)
                if (graph.Linecast(kept[kept.Count - 1], points[i + 1])) kept.Add(points[i]);
            kept.Add(points[points.Count - 1]);
            path.vectorPath = kept;
        }
    }

    public class Seeker : MonoBehaviour
    {
        /// <summary>Runs the path modifiers on this object over a found path.</summary>
        public void PostProcess(Path path)
        {
            if (path != null && !path.error) foreach (var modifier in GetComponents<FunnelModifier>()) modifier.Apply(path);
        }
    }
}

/// <summary>The scene's pathfinding: its graphs, the queued graph updates, and path searches.</summary>
public class AstarPath : MonoBehaviour
{
    public static AstarPath active;
    public AstarData data = new AstarData();
    public bool scanOnStartup = true;
    private readonly Queue<AstarWorkItem> _work = new Queue<AstarWorkItem>();

    private void Awake() { active = this; }
    private void Start() { if (scanOnStartup) Scan(data.graphs); }
    private void Update() { FlushWorkItems(); }
    private void OnDestroy() { if (active == this) active = null; }

    public void AddWorkItem(AstarWorkItem item) { _work.Enqueue(item); }
    public void AddWorkItem(Action action) { AddWorkItem(new AstarWorkItem(action)); }
    public void FlushWorkItems() { while (_work.Count > 0) _work.Dequeue().Work?.Invoke(); }

    public void Scan(NavGraph[] graphs)
    {
        FlushWorkItems();
        foreach (var graph in graphs ?? data.graphs) graph?.ScanInternal();
    }

    /// <summary>The nearest suitable node over the graphs in the constraint's mask.</summary>
    public NNInfo GetNearest(Vector3 position, NNConstraint constraint)
    {
        // Any suitable node counts here, however far it lies from the position. The package skips
        // nodes further away than AstarPath.maxNearestNodeDistance.
        var found = new NNInfo();
        float best = float.PositiveInfinity;
        for (int i = 0; i < data.graphs.Length; i++)
        {
            if (!(data.graphs[i] is NavmeshBase graph) || constraint != null && (constraint.graphMask >> i & 1) == 0) continue;
            NNInfoInternal near = graph.GetNearest(position, constraint);
            if (near.constrainedNode == null) continue;
            float distance = (near.constClampedPosition - position).sqrMagnitude;
            if (distance < best) { best = distance; found.node = near.constrainedNode; found.position = near.constClampedPosition; }
        }
        return found;
    }

    /// <summary>Calculates the path at once, on the active AstarPath.</summary>
    public static void StartPath(Path path, bool pushToFront = false) { active?.FlushWorkItems(); path.Calculate(active); }
    /// <summary>
    /// Empty because StartPath has already finished the path. In the package this call makes the
    /// caller wait until a queued path has been calculated.
    /// </summary>
    public static void BlockUntilCalculated(Path path) { }
}
