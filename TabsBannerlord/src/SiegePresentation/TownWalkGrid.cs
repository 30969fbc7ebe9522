/*
 * Answers walkability questions on a flat square of ground. The blocked-cell array marks
 * obstacles, and point and line tests sample it. Connect builds a lattice of nodes every 2 m
 * joined by clear segments, and it must run before Nearest or Route give anything, since both read
 * Nodes and Links. Route tries a straight line first. Otherwise it runs A* between the nodes
 * nearest each end, then drops every waypoint that a clear line can skip.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    // Where a body can walk in a town: a square grid of blocked cells over the settlement's flat
    // ground, and a route graph laid over its free part.
    //
    // A straight line is free once every sample along it, a quarter metre apart, falls in a clear
    // cell; sampling along the segment is what stops a line between two rows of buildings from
    // passing through a building it is pinched against.
    public sealed class TownWalkGrid
    {
        public const float CellSize = 0.5f;
        // The spacing of the route nodes.
        public const float NodeSpacing = 2f;

        /// <summary>
        /// X and Z of the grid's first cell edge. The grid spans from -extent for cells × CellSize
        /// on both axes.
        /// </summary>
        readonly float _min;
        readonly int _cells;
        /// <summary>
        /// Row-major flags: cell (ix, iz) is at iz × _cells + ix, and true means blocked.
        /// </summary>
        readonly bool[] _blocked;

        // The free part of the grid, as route nodes joined along unobstructed segments, kept only
        // if they can be reached from the start given to Connect.
        public readonly List<Vector3> Nodes = new List<Vector3>();
        /// <summary>
        /// Links[i] lists the node indices joined to Nodes[i]; each link appears in both nodes'
        /// lists.
        /// </summary>
        public readonly List<List<int>> Links = new List<List<int>>();

        internal TownWalkGrid(float extent, int cells, bool[] blocked)
        {
            _min = -extent;
            _cells = cells;
            _blocked = blocked;
        }

        bool CellClear(int ix, int iz)
        {
            // Anything outside the grid counts as blocked.
            return ix >= 0 && iz >= 0 && ix < _cells && iz < _cells && !_blocked[iz * _cells + ix];
        }

        public bool Clear(Vector3 p)
        {
            // Height is ignored, and the point is floored to the cell that contains it.
            return CellClear(Mathf.FloorToInt((p.x - _min) / CellSize), Mathf.FloorToInt((p.z - _min) / CellSize));
        }

        public bool LineClear(Vector3 a, Vector3 b)
        {
            Vector3 delta = b - a;
            delta.y = 0f;
            // A 3 m line takes 12 intervals and 13 samples, both ends included; a zero-length line
            // still checks its point.
            int samples = Mathf.Max(1, Mathf.CeilToInt(delta.magnitude / (CellSize * 0.5f)));
            for (int i = 0; i <= samples; i++)
            {
                if (!Clear(a + delta * ((float)i / samples)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Each call appends to Nodes and Links.
        /// </summary>
        internal void Connect(Vector3 start)
        {
            var points = new List<Vector3>();
            var pointAt = new Dictionary<long, int>();
            // Lattice steps across the span. With extent 80, steps is 80, giving 81 × 81 candidate
            // points from -80 to 80.
            int steps = Mathf.FloorToInt(-_min * 2f / NodeSpacing);

            for (int gz = 0; gz <= steps; gz++)
            {
                for (int gx = 0; gx <= steps; gx++)
                {
                    var point = new Vector3(_min + gx * NodeSpacing, 0f, _min + gz * NodeSpacing);
                    if (Clear(point))
                    {
                        // pointAt maps lattice coordinates to the index in points of each clear
                        // lattice point.
                        pointAt[Key(gx, gz)] = points.Count;
                        points.Add(point);
                    }
                }
            }

            var links = new List<List<int>>();
            for (int i = 0; i < points.Count; i++)
                links.Add(new List<int>());

            // Right, up and the two upward diagonals. With links stored both ways, these four
            // cover all eight neighbours, and each pair is tested once.
            int[][] offsets = { new[] { 1, 0 }, new[] { 0, 1 }, new[] { 1, 1 }, new[] { -1, 1 } };
            for (int gz = 0; gz <= steps; gz++)
            {
                for (int gx = 0; gx <= steps; gx++)
                {
                    if (!pointAt.TryGetValue(Key(gx, gz), out int from))
                        continue;
                    foreach (int[] offset in offsets)
                    {
                        // A neighbour that is off the lattice or blocked has no entry and is
                        // skipped, and the segment between the two points must also be clear.
                        if (pointAt.TryGetValue(Key(gx + offset[0], gz + offset[1]), out int to) && LineClear(points[from], points[to]))
                        {
                            links[from].Add(to);
                            links[to].Add(from);
                        }
                    }
                }
            }

            // The linked point nearest the start seeds the walk.
            int seed = -1;
            float best = float.MaxValue;
            for (int i = 0; i < points.Count; i++)
            {
                float distance = (points[i] - start).sqrMagnitude;
                // Isolated points are passed over so the walk starts from a linked point.
                if (distance < best && links[i].Count > 0)
                {
                    best = distance;
                    seed = i;
                }
            }
            // With no linked point, the graph stays empty and Nearest returns -1.
            if (seed < 0)
                return;

            // remap first marks visits during the breadth-first walk (-1 means unseen), then holds
            // each kept point's new index.
            int[] remap = new int[points.Count];
            for (int i = 0; i < remap.Length; i++)
                remap[i] = -1;

            var queue = new Queue<int>();
            var reached = new List<int> { seed };
            queue.Enqueue(seed);
            remap[seed] = 0;
            while (queue.Count > 0)
            {
                int current = queue.Dequeue();
                foreach (int next in links[current])
                {
                    if (remap[next] < 0)
                    {
                        remap[next] = 0;
                        reached.Add(next);
                        queue.Enqueue(next);
                    }
                }
            }

            // Kept points are numbered in the order they were reached, so the seed becomes node 0.
            for (int i = 0; i < reached.Count; i++)
                remap[reached[i]] = i;

            foreach (int old in reached)
            {
                Nodes.Add(points[old]);
                var kept = new List<int>();
                foreach (int next in links[old])
                {
                    // Each link is rewritten to the new numbering.
                    if (remap[next] >= 0)
                        kept.Add(remap[next]);
                }
                Links.Add(kept);
            }
        }

        static long Key(int gx, int gz)
        {
            // gx fills the high 32 bits and gz the low; casting gz to uint stops its sign bits
            // from overwriting gx.
            return (long)gx << 32 | (uint)gz;
        }

        // The nearest node in a straight, clear line within 8 m, or else the nearest node at all.
        public int Nearest(Vector3 p)
        {
            int nearest = -1;
            int nearestVisible = -1;
            float nearestDistance = float.MaxValue;
            float visibleDistance = float.MaxValue;
            for (int i = 0; i < Nodes.Count; i++)
            {
                Vector3 delta = Nodes[i] - p;
                delta.y = 0f;
                // Horizontal squared distance; 64 is 8 m squared.
                float distance = delta.sqrMagnitude;
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = i;
                }
                if (distance < visibleDistance && distance < 64f && LineClear(p, Nodes[i]))
                {
                    visibleDistance = distance;
                    nearestVisible = i;
                }
            }
            // A visible node wins even when a hidden one is closer.
            return nearestVisible < 0 ? nearest : nearestVisible;
        }

        // Waypoints from one point to another, ending at the target; empty if there is no way.
        public List<Vector3> Route(Vector3 from, Vector3 to)
        {
            var result = new List<Vector3>();
            if (Nodes.Count == 0)
                return result;
            // A clear straight line needs no graph, so the route is just the target.
            if (LineClear(from, to))
            {
                result.Add(to);
                return result;
            }

            int startNode = Nearest(from);
            int goalNode = Nearest(to);
            if (startNode < 0 || goalNode < 0)
                return result;

            // A* search: cost holds the best distance found from startNode and previous holds the
            // node it came from. Each heap priority adds the straight distance to the goal.
            int[] previous = new int[Nodes.Count];
            float[] cost = new float[Nodes.Count];
            for (int i = 0; i < cost.Length; i++)
            {
                cost[i] = float.MaxValue;
                previous[i] = -1;
            }

            var open = new MinHeap();
            cost[startNode] = 0f;
            open.Push(startNode, Vector3.Distance(Nodes[startNode], Nodes[goalNode]));
            while (open.Count > 0)
            {
                int current = open.Pop();
                // Stops when the goal is popped. Stale heap entries for improved nodes still get
                // popped, but worse costs never overwrite better ones.
                if (current == goalNode)
                    break;
                foreach (int next in Links[current])
                {
                    float nextCost = cost[current] + Vector3.Distance(Nodes[current], Nodes[next]);
                    if (nextCost >= cost[next])
                        continue;
                    cost[next] = nextCost;
                    previous[next] = current;
                    open.Push(next, nextCost + Vector3.Distance(Nodes[next], Nodes[goalNode]));
                }
            }

            // If the goal was never reached, there is no route.
            if (startNode != goalNode && previous[goalNode] < 0)
                return result;

            var path = new List<Vector3>();
            // Walks back from the goal through previous, stopping after startNode, so a start
            // equal to the goal gives one waypoint.
            for (int node = goalNode; node >= 0; node = node == startNode ? -1 : previous[node])
                path.Add(Nodes[node]);
            path.Reverse();
            // The target itself ends the list, after the last node.
            path.Add(to);

            // Skip every waypoint that a straight, clear line can pass over.
            Vector3 here = from;
            int index = 0;
            while (index < path.Count)
            {
                // Greedy shortening: from the current point, jump to the furthest waypoint in
                // clear sight. If none is visible, take the next one anyway.
                int reach = index;
                for (int i = path.Count - 1; i > index; i--)
                {
                    if (LineClear(here, path[i]))
                    {
                        reach = i;
                        break;
                    }
                }
                here = path[reach];
                result.Add(here);
                index = reach + 1;
            }
            return result;
        }

        /// <summary>
        /// Binary min-heap of (priority, node) pairs kept in a list; a node can be pushed more than
        /// once.
        /// </summary>
        sealed class MinHeap
        {
            readonly List<KeyValuePair<float, int>> _items = new List<KeyValuePair<float, int>>();

            public int Count
            {
                get { return _items.Count; }
            }

            public void Push(int value, float priority)
            {
                // Sift up by swapping with the parent while the parent's priority is larger.
                _items.Add(new KeyValuePair<float, int>(priority, value));
                int index = _items.Count - 1;
                while (index > 0)
                {
                    int parent = (index - 1) / 2;
                    if (_items[parent].Key <= _items[index].Key)
                        break;
                    KeyValuePair<float, int> swap = _items[parent];
                    _items[parent] = _items[index];
                    _items[index] = swap;
                    index = parent;
                }
            }

            public int Pop()
            {
                // Needs a non-empty heap. Moves the last entry to the root and sifts it down
                // toward the smaller child.
                int top = _items[0].Value;
                KeyValuePair<float, int> last = _items[_items.Count - 1];
                _items.RemoveAt(_items.Count - 1);
                if (_items.Count > 0)
                {
                    _items[0] = last;
                    int index = 0;
                    while (true)
                    {
                        int left = index * 2 + 1;
                        int right = left + 1;
                        int smallest = index;
                        if (left < _items.Count && _items[left].Key < _items[smallest].Key)
                            smallest = left;
                        if (right < _items.Count && _items[right].Key < _items[smallest].Key)
                            smallest = right;
                        if (smallest == index)
                            break;
                        KeyValuePair<float, int> swap = _items[smallest];
                        _items[smallest] = _items[index];
                        _items[index] = swap;
                        index = smallest;
                    }
                }
                return top;
            }
        }
    }
}
