using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;

namespace TabsBannerlord.Core.World
{
    /// <summary>Result of a path request.</summary>
    public sealed class PathResult
    {
        public bool Success;
        public List<Vec2> Points = new List<Vec2>();
        public Vec2 Goal;
        public bool GoalAdjusted;
        public double Cost;
        public string Message = "";
    }

    /// <summary>
    /// Uniform grid over an authored world with fixed terrain per cell (design 2.2).
    ///
    /// Optimisations over the textbook A* for this setting:
    ///  - connected components are labelled once (flood fill) and every request is
    ///    validated against them first, so an unreachable destination fails in O(1)
    ///    instead of expanding the whole map;
    ///  - the open list is a binary heap;
    ///  - g-cost and predecessor arrays are preallocated and invalidated by a search
    ///    stamp, so a query clears O(1) memory rather than O(cells);
    ///  - movement cost is precomputed as an inverse-speed table;
    ///  - cell steps are lifted onto straight segments (any-angle smoothing), which
    ///    removes nearly all of the 8-grid zig-zag.
    /// </summary>
    public sealed class NavGrid
    {
        /// <summary>
        /// The first four entries are the orthogonal steps and the last four are the diagonals. The
        /// `d &gt;= 4` checks in LabelComponents and FindPath depend on this order.
        /// </summary>
        private static readonly int[] Dx = { 1, -1, 0, 0, 1, 1, -1, -1 };
        private static readonly int[] Dy = { 0, 0, 1, -1, 1, -1, 1, -1 };

        public readonly int Width, Height;
        public readonly double CellSize;
        private readonly TerrainDef[] _cells;
        private readonly int[] _component;
        private readonly bool[] _passable;
        private readonly double[] _inverseSpeed;

        // Search scratch space, reused across queries. stamp[i] == _search means "used in the current search".
        private double[] _g;
        private int[] _came, _seen, _closed;
        private int _search;
        private readonly MinHeap _open = new MinHeap();
        private double _maxSpeed = -1.0;

        public double WorldWidth { get { return Width * CellSize; } }
        public double WorldHeight { get { return Height * CellSize; } }

        public NavGrid(WorldDef world)
        {
            Height = world.Rows.Count;
            // Width is taken from the first row only. Every row is expected to be that long, and
            // an empty Rows list throws here.
            Width = world.Rows[0].Length;
            CellSize = world.CellSize;

            var bySymbol = new Dictionary<char, TerrainDef>();
            // Only the first character of each Symbol is the key. A later terrain with the same
            // first character replaces an earlier one.
            foreach (var t in world.Terrain) bySymbol[t.Symbol[0]] = t;

            _cells = new TerrainDef[Width * Height];
            for (var y = 0; y < Height; y++)
                for (var x = 0; x < Width; x++)
                    _cells[y * Width + x] = bySymbol[world.Rows[y][x]];

            _component = new int[Width * Height];
            _passable = new bool[_cells.Length];
            _inverseSpeed = new double[_cells.Length];
            for (var i = 0; i < _cells.Length; i++)
            {
                _passable[i] = _cells[i].Passable;
                // A Speed of zero gives an infinite inverse speed, and any step into that cell
                // then costs infinity.
                _inverseSpeed[i] = 1.0 / _cells[i].Speed;
            }
            // Labelling runs after the passable table is built and before any query, because
            // ComponentAt and SameComponent read these labels.
            LabelComponents();
        }

        // ---------------------------------------------------------------
        // Cell queries
        // ---------------------------------------------------------------

        public bool InBounds(int x, int y)
        {
            return x >= 0 && y >= 0 && x < Width && y < Height;
        }

        public TerrainDef Cell(int x, int y)
        {
            return _cells[y * Width + x];
        }

        public (int x, int y) ToCell(Vec2 p)
        {
            // Points on the far edge are outside [0, width); clamp so a target may sit exactly on the border.
            var cx = (int)Math.Floor(p.X / CellSize);
            var cy = (int)Math.Floor(p.Y / CellSize);
            // Clamping to the border cell lets a point at exactly WorldWidth or WorldHeight map to
            // the last cell instead of falling outside the array.
            return (Math.Max(0, Math.Min(Width - 1, cx)), Math.Max(0, Math.Min(Height - 1, cy)));
        }

        public Vec2 CellCenter(int x, int y)
        {
            return new Vec2((x + 0.5) * CellSize, (y + 0.5) * CellSize);
        }

        public TerrainDef TerrainAt(Vec2 p)
        {
            var (x, y) = ToCell(p);
            return Cell(x, y);
        }

        public bool IsPassable(Vec2 p)
        {
            // The bounds test is explicit because ToCell clamps. Without it, an off-map point
            // would report the terrain of the nearest border cell.
            if (p.X < 0 || p.Y < 0 || p.X >= WorldWidth || p.Y >= WorldHeight) return false;
            return TerrainAt(p).Passable;
        }

        // ---------------------------------------------------------------
        // Components (land masses)
        // ---------------------------------------------------------------

        /// <summary>
        /// 0 for blocked cells; a positive label per 8-connected land mass. Diagonal
        /// moves are only counted when neither orthogonal neighbour is blocked, so a
        /// lone diagonally-touching pocket stays its own component.
        /// </summary>
        public int ComponentAt(Vec2 p)
        {
            var (x, y) = ToCell(p);
            return _component[y * Width + x];
        }

        public bool SameComponent(Vec2 a, Vec2 b)
        {
            var ca = ComponentAt(a);
            var cb = ComponentAt(b);
            // Blocked cells are labelled 0, so two blocked points never count as sharing a
            // component.
            return ca > 0 && ca == cb;
        }

        private void LabelComponents()
        {
            var next = 0;
            var queue = new Queue<int>();
            for (var start = 0; start < _cells.Length; start++)
            {
                if (!_cells[start].Passable || _component[start] != 0) continue;
                next++;
                _component[start] = next;
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    var idx = queue.Dequeue();
                    int x = idx % Width, y = idx / Width;
                    for (var d = 0; d < 8; d++)
                    {
                        var nx = x + Dx[d];
                        var ny = y + Dy[d];
                        if (!InBounds(nx, ny)) continue;
                        var ni = ny * Width + nx;
                        if (!_cells[ni].Passable || _component[ni] != 0) continue;
                        // This is the same corner rule the search uses, so a cell is labelled
                        // reachable exactly when A* can step into it.
                        if (d >= 4 && !DiagonalOpen(x, y, nx, ny)) continue;
                        _component[ni] = next;
                        queue.Enqueue(ni);
                    }
                }
            }
        }

        /// <summary>A diagonal step is only taken when both of the orthogonals it clips past are passable.</summary>
        private bool DiagonalOpen(int x, int y, int nx, int ny)
        {
            return Cell(nx, y).Passable && Cell(x, ny).Passable;
        }

        /// <summary>
        /// Nearest passable spot to <paramref name="target"/> that lies in the
        /// component of <paramref name="from"/> (design 5.8: never silently substitute
        /// a destination).
        /// </summary>
        public bool TryNearestReachable(Vec2 from, Vec2 target, out Vec2 result)
        {
            var wanted = ComponentAt(from);
            result = target;
            if (wanted == 0) return false;
            // This fast path keeps a valid goal where it is, without snapping it to a cell centre.
            if (IsPassable(target) && ComponentAt(target) == wanted) return true;

            var (cx, cy) = ToCell(target);
            var maxRadius = Math.Max(Width, Height);
            for (var r = 1; r <= maxRadius; r++)
            {
                var best = double.MaxValue;
                var found = false;
                for (var y = cy - r; y <= cy + r; y++)
                    for (var x = cx - r; x <= cx + r; x++)
                    {
                        // Only cells on the ring at Chebyshev distance r are scored. Inner cells
                        // were already checked on earlier rings.
                        if (Math.Max(Math.Abs(x - cx), Math.Abs(y - cy)) != r) continue;
                        if (!InBounds(x, y) || _component[y * Width + x] != wanted) continue;
                        var c = CellCenter(x, y);
                        var d = (c - target).LengthSquared;
                        if (d < best)
                        {
                            best = d;
                            result = c;
                            found = true;
                        }
                    }
                // Stop at the first non-empty ring; farther rings cannot be closer.
                if (found) return true;
            }
            return false;
        }

        // ---------------------------------------------------------------
        // Line of movement
        // ---------------------------------------------------------------

        /// <summary>
        /// True when the segment stays on traversable terrain. Walks the grid with an
        /// integer-style DDA that turns at every boundary crossing, so a diagonal
        /// only passes where both orthogonal neighbours are also traversable
        /// (no corner cutting through walls).
        /// </summary>
        public bool LineWalkable(Vec2 a, Vec2 b, out double maxCost)
        {
            maxCost = 0.0;
            if (!IsPassable(a) || !IsPassable(b)) return false;

            var (cx, cy) = ToCell(a);
            var (ex, ey) = ToCell(b);

            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var stepX = dx > 0 ? 1 : (dx < 0 ? -1 : 0);
            var stepY = dy > 0 ? 1 : (dy < 0 ? -1 : 0);

            // Parameter t in segment space where the ray crosses the next x / y boundary.
            double tMaxX, tMaxY, tDeltaX, tDeltaY;
            if (stepX == 0) { tMaxX = double.PositiveInfinity; tDeltaX = double.PositiveInfinity; }
            else
            {
                // This is the first grid line crossed in x. For example, with CellSize 2, cx 3 and
                // movement to the right, the boundary is at 8.
                var boundary = (cx + (stepX > 0 ? 1 : 0)) * CellSize;
                tMaxX = (boundary - a.X) / dx;
                tDeltaX = CellSize / Math.Abs(dx);
            }
            if (stepY == 0) { tMaxY = double.PositiveInfinity; tDeltaY = double.PositiveInfinity; }
            else
            {
                var boundary = (cy + (stepY > 0 ? 1 : 0)) * CellSize;
                tMaxY = (boundary - a.Y) / dy;
                tDeltaY = CellSize / Math.Abs(dy);
            }

            // A segment crosses at most about Width + Height cell boundaries. The guard ends the
            // loop if float drift keeps the walk from landing on the end cell.
            var guard = Width + Height + 4;
            while (guard-- > 0)
            {
                if (!InBounds(cx, cy)) return false;
                var t = Cell(cx, cy);
                if (!t.Passable) return false;
                maxCost = Math.Max(maxCost, 1.0 / t.Speed);
                if (cx == ex && cy == ey) return true;

                // The x and y crossings count as the same corner within 1e-12, so rounding cannot
                // slip the line between two blocked cells.
                if (Math.Abs(tMaxX - tMaxY) < 1e-12)
                {
                    // Crossing a corner diagonally: both neighbours must be passable.
                    if (!InBounds(cx + stepX, cy) || !InBounds(cx, cy + stepY)) return false;
                    if (!Cell(cx + stepX, cy).Passable || !Cell(cx, cy + stepY).Passable) return false;
                    cx += stepX; cy += stepY;
                    tMaxX += tDeltaX; tMaxY += tDeltaY;
                }
                else if (tMaxX < tMaxY)
                {
                    cx += stepX; tMaxX += tDeltaX;
                }
                else
                {
                    cy += stepY; tMaxY += tDeltaY;
                }
            }
            return false;
        }

        public bool LineWalkable(Vec2 a, Vec2 b)
        {
            double cost;
            return LineWalkable(a, b, out cost);
        }

        // ---------------------------------------------------------------
        // Pathfinding
        // ---------------------------------------------------------------

        /// <summary>A* over cell centres, then any-angle smoothing.</summary>
        public PathResult FindPath(Vec2 start, Vec2 goal)
        {
            var r = new PathResult { Goal = goal };

            if (!IsPassable(start))
            {
                Vec2 fixedStart;
                if (!TryNearestPassable(start, out fixedStart))
                {
                    r.Message = "Start position is not on traversable terrain.";
                    return r;
                }
                start = fixedStart;
            }

            // The destination is moved when it is blocked or sits on another land mass.
            // GoalAdjusted and Goal then report the point actually used.
            if (!IsPassable(goal) || !SameComponent(start, goal))
            {
                Vec2 reachable;
                if (!TryNearestReachable(start, goal, out reachable))
                {
                    r.Message = "No reachable position near the destination.";
                    return r;
                }
                r.GoalAdjusted = true;
                // The two messages tell apart a destination that is land but cut off from the
                // start and one that is blocked terrain.
                r.Message = IsPassable(goal) ? "Can't get there by land; heading as close as you can."
                                             : "Can't get there; heading as close as you can.";
                goal = reachable;
                r.Goal = goal;
            }

            var (sx, sy) = ToCell(start);
            var (gx, gy) = ToCell(goal);
            // When start and goal share a cell, the route is just the goal point and Cost stays 0.
            if (sx == gx && sy == gy)
            {
                r.Success = true;
                r.Points.Add(goal);
                return r;
            }

            // Straight-line claim: valid when the terrain between the two points is
            // walkable and its slowest cell is no slower than the faster endpoint.
            double lineCost;
            // If the straight line qualifies, it is returned without running A*, and its cost is
            // length times the slowest inverse speed on the line.
            if (LineWalkable(start, goal, out lineCost) && lineCost <= 1.0 / MinSpeedOnLine(start, goal) + 1e-9)
            {
                r.Success = true;
                r.Points.Add(goal);
                r.Cost = (goal - start).Length * lineCost;
                return r;
            }

            var n = Width * Height;
            if (_g == null)
            {
                _g = new double[n];
                _came = new int[n];
                _seen = new int[n];
                _closed = new int[n];
            }
            // Incrementing the stamp invalidates every entry of the previous search without
            // clearing the arrays.
            var stamp = ++_search;
            // When the counter reaches int.MaxValue, seen and closed are zeroed and counting
            // restarts at 1, so an old stamp can never match the new one. g and came need no
            // clearing because they are only read where seen matches.
            if (_search == int.MaxValue)
            {
                Array.Clear(_seen, 0, n);
                Array.Clear(_closed, 0, n);
                _search = 1;
                stamp = 1;
            }

            var g = _g;
            var came = _came;
            var seen = _seen;
            var closed = _closed;

            var startIdx = sy * Width + sx;
            var goalIdx = gy * Width + gx;

            g[startIdx] = 0.0;
            came[startIdx] = -1;
            seen[startIdx] = stamp;

            var open = _open;
            open.Clear();
            open.Push(startIdx, Heuristic(sx, sy, gx, gy));

            // Insertion order breaks ties deterministically (design 3.3, 5.1).
            long tie = 0;
            while (open.Count > 0)
            {
                var cur = open.Pop();
                // Cells can sit in the heap more than once after their cost improves. Later copies
                // are skipped once the cell is closed.
                if (closed[cur] == stamp) continue;
                closed[cur] = stamp;
                if (cur == goalIdx) break;

                var cx = cur % Width;
                var cy = cur / Width;
                var invSpeedCur = _inverseSpeed[cur];

                for (var d = 0; d < 8; d++)
                {
                    var nx = cx + Dx[d];
                    var ny = cy + Dy[d];
                    if (!InBounds(nx, ny)) continue;
                    var ni = ny * Width + nx;
                    if (!_passable[ni] || closed[ni] == stamp) continue;
                    // A diagonal step is allowed only when both orthogonal cells it passes are
                    // open, the same rule as DiagonalOpen.
                    if (d >= 4 && (!_passable[cy * Width + nx] || !_passable[ny * Width + cx])) continue;

                    // Step cost is the length times the mean inverse speed of the two cells. For
                    // example, with CellSize 1 and an orthogonal step between speeds 1 and 2, the
                    // cost is 0.5 × (1 + 0.5) = 0.75.
                    var step = (d < 4 ? CellSize : CellSize * 1.41421356237) * 0.5 * (_inverseSpeed[ni] + invSpeedCur);
                    var tentative = g[cur] + step;
                    // A g value left over from an earlier search is ignored unless the cell was
                    // seen in this one.
                    var known = seen[ni] == stamp ? g[ni] : double.MaxValue;
                    // The epsilon keeps float noise from re-pushing a cell whose route is only
                    // equal in cost, not better.
                    if (tentative >= known - 1e-12) continue;

                    g[ni] = tentative;
                    came[ni] = cur;
                    seen[ni] = stamp;
                    // Each push adds a growing 1e-9 term, so among equal keys the earlier push
                    // pops first. For example, the fifth push adds 5e-9.
                    open.Push(ni, tentative + Heuristic(nx, ny, gx, gy) + (++tie) * 1e-9);
                }
            }

            if (seen[goalIdx] != stamp || came[goalIdx] == -1)
            {
                r.Message = "No route found.";
                return r;
            }

            var cells = new List<Vec2>();
            // The walk back stops before the start cell. The start point itself is supplied to
            // Smooth separately.
            for (var i = goalIdx; i != startIdx; i = came[i])
                cells.Add(CellCenter(i % Width, i / Width));
            cells.Reverse();
            // The last cell centre is replaced by the exact goal, so the route ends at the
            // requested point and not at the centre of its cell.
            cells[cells.Count - 1] = goal;

            r.Points = Smooth(start, cells);
            // Cost is the grid-route cost from A*, not the length of the smoothed polyline.
            r.Cost = g[goalIdx];
            r.Success = true;
            return r;
        }

        /// <summary>True when <paramref name="goal"/> (or its nearest reachable stand-in within the given tolerance) can be reached.</summary>
        public bool Reaches(Vec2 start, Vec2 goal, double tolerance)
        {
            if (!IsPassable(start))
            {
                Vec2 fixedStart;
                if (!TryNearestPassable(start, out fixedStart)) return false;
                start = fixedStart;
            }
            if (IsPassable(goal) && SameComponent(start, goal)) return true;
            Vec2 alt;
            // A cut-off goal counts as reached when the closest reachable spot lies within the
            // tolerance.
            return TryNearestReachable(start, goal, out alt) && Vec2.Distance(alt, goal) <= tolerance;
        }

        private double MinSpeedOnLine(Vec2 a, Vec2 b)
        {
            return Math.Max(TerrainAt(a).Speed, TerrainAt(b).Speed);
        }

        /// <summary>Finds a nearby passable cell centre when the snapped start cell is not walkable.</summary>
        private bool TryNearestPassable(Vec2 p, out Vec2 result)
        {
            var (cx, cy) = ToCell(p);
            result = p;
            // The scan runs over growing squares and returns the first passable cell in row order.
            // That cell is not necessarily the closest one.
            for (var r = 1; r < Math.Max(Width, Height); r++)
                for (var y = cy - r; y <= cy + r; y++)
                    for (var x = cx - r; x <= cx + r; x++)
                    {
                        if (!InBounds(x, y) || !Cell(x, y).Passable) continue;
                        result = CellCenter(x, y);
                        return true;
                    }
            return false;
        }

        /// <summary>
        /// Octile distance for an 8-connected grid where diagonal steps cost sqrt(2)
        /// — consistent with the search, so A* stays optimal on cell centres (design 5.3).
        /// </summary>
        private double Heuristic(int x, int y, int gx, int gy)
        {
            var dx = Math.Abs(x - gx);
            var dy = Math.Abs(y - gy);
            var diag = Math.Min(dx, dy);
            // This is octile distance in cells. For example, dx 3 and dy 1 give 3 + 1 − 0.586 ≈
            // 3.414 cells. Dividing by the fastest terrain speed keeps the estimate at or below
            // the real cost.
            return (dx + dy + (1.41421356237 - 2.0) * diag) * CellSize / MaxTerrainSpeed;
        }

        private double MaxTerrainSpeed
        {
            get
            {
                if (_maxSpeed < 0)
                {
                    // The maximum starts at 1.0, so the divisor is never below 1 even when every
                    // passable terrain is slower. The value is computed on first use and cached.
                    _maxSpeed = 1.0;
                    foreach (var c in _cells)
                        if (c.Passable) _maxSpeed = Math.Max(_maxSpeed, c.Speed);
                }
                return _maxSpeed;
            }
        }

        /// <summary>
        /// Greedy any-angle pass: keep the longest run of cells that is visible in a
        /// straight line and whose summed movement cost stays within what the cells
        /// already cost individually along that run. Keeps the waypoint set far
        /// smaller than one per cell while never cutting through walls.
        /// </summary>
        private List<Vec2> Smooth(Vec2 start, List<Vec2> cells)
        {
            var result = new List<Vec2>();
            var anchor = start;
            var anchorIndex = 0;
            // Each pass advances anchorIndex by at least one, because best starts at anchorIndex.
            // The loop therefore always ends, and the last waypoint is the goal.
            while (anchorIndex < cells.Count)
            {
                var best = anchorIndex;
                double maxCost = 0;
                for (var i = anchorIndex; i < cells.Count; i++)
                {
                    // The first segment starts at the start point, since cells does not include
                    // the start cell.
                    var prev = i == 0 ? start : cells[i - 1];
                    // maxCost tracks the slowest terrain met along the cell route so far, sampled
                    // at segment midpoints. A shortcut may not cross anything slower than that.
                    maxCost = Math.Max(maxCost, 1.0 / TerrainAt(Vec2.Lerp(prev, cells[i], 0.5)).Speed);

                    double cost;
                    if (!LineWalkable(anchor, cells[i], out cost)) break;
                    // A shortcut that is walkable but crosses slower terrain than the route it
                    // replaces is rejected.
                    if (cost > maxCost + 1e-9) break;
                    best = i;
                }
                result.Add(cells[best]);
                anchor = cells[best];
                anchorIndex = best + 1;
            }
            return result;
        }

        // ---------------------------------------------------------------
        // Binary min-heap keyed on total estimated cost
        // ---------------------------------------------------------------

        /// <summary>Tiny array-backed min-heap of cell indices keyed on cost.</summary>
        private sealed class MinHeap
        {
            private int[] _items = new int[1024];
            private double[] _keys = new double[1024];
            private int _count;

            public int Count { get { return _count; } }

            public void Clear() { _count = 0; }

            public void Push(int item, double key)
            {
                if (_count == _items.Length)
                {
                    // Capacity doubles when the heap is full, so a large search costs only a few
                    // resizes.
                    Array.Resize(ref _items, _count * 2);
                    Array.Resize(ref _keys, _count * 2);
                }
                var i = _count++;
                _items[i] = item;
                _keys[i] = key;
                while (i > 0)
                {
                    var parent = (i - 1) / 2;
                    if (_keys[parent] <= _keys[i]) break;
                    Swap(parent, i);
                    i = parent;
                }
            }

            /// <summary>Removes and returns the cell index with the lowest key.</summary>
            public int Pop()
            {
                // There is no empty check here. Callers test Count before calling Pop.
                var result = _items[0];
                _count--;
                // The last element moves to the root and sifts down, which restores heap order in
                // O(log n).
                _items[0] = _items[_count];
                _keys[0] = _keys[_count];
                var i = 0;
                for (;;)
                {
                    var left = 2 * i + 1;
                    var right = left + 1;
                    var smallest = i;
                    if (left < _count && _keys[left] < _keys[smallest]) smallest = left;
                    if (right < _count && _keys[right] < _keys[smallest]) smallest = right;
                    if (smallest == i) break;
                    Swap(smallest, i);
                    i = smallest;
                }
                return result;
            }

            private void Swap(int a, int b)
            {
                var t = _items[a];
                _items[a] = _items[b];
                _items[b] = t;
                var k = _keys[a];
                _keys[a] = _keys[b];
                _keys[b] = k;
            }
        }
    }
}
