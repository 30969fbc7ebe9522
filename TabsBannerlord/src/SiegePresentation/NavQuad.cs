using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    /// <summary>
    /// The floor of the display world, as one mesh of correctly-winding triangles, built from an adaptive quadtree.
    /// This type only subdivides, emits and welds; the caller supplies the classifier and the limits.
    /// </summary>
    internal static class NavQuad
    {
        /// <summary>
        /// Builds the floor mesh. <paramref name="classify"/> answers Blocked, Free under one fine cell,
        /// or Mixed for a cell of any size; <paramref name="minLevel"/> forces subdivision from above;
        /// <paramref name="centre"/> decides, once a mixed cell is small enough, whether its centre stands.
        /// <paramref name="cells"/> receives the number of cells the mesh actually arrived at.
        /// </summary>
        public static Mesh Build(string name, float half, float fine, int maxLevel, Func<float, float, float, float, int> minLevel, Func<float, float, float, float, Cell> classify, Func<float, float, float, bool, bool> centre, int maxVertices, out int cells)
        {
            cells = 0;

            // Enough levels to cover the square. It must be a power of two of fine cells across, or the
            // square's border could not be tiled evenly, and that is checked rather than assumed.
            int rootLevel = 0;
            // Finds the smallest level whose cell spans the square. With half 64 and fine 1 the
            // width is 128, reached at level 7 (1 << 7 = 128). The cap of 20 keeps the shift, and
            // the 28-bit key coordinates, in range.
            while (rootLevel < 20 && fine * (1 << rootLevel) < half * 2f - 0.001f)
            {
                rootLevel++;
            }
            // Half 50 with fine 1 also stops at level 7, but 128 is not 100, so it throws.
            if (Mathf.Abs(fine * (1 << rootLevel) - half * 2f) > 0.001f)
            {
                throw new ArgumentException("The square must be a power of two fine cells across.");
            }

            // Both dictionaries serve as sets of cell keys, and the stored bool is never read. A
            // cell is in rejected when it reached its floor and its centre failed.
            Dictionary<long, bool> leaves = new Dictionary<long, bool>();
            Dictionary<long, bool> rejected = new Dictionary<long, bool>();
            // Every Subdivide call shares this stack and drains it before returning.
            Stack<(int, int, int)> stack = new Stack<(int, int, int)>();
            // The -1 means no forced floor, so minLevel sets each region's floor.
            Subdivide(rootLevel, 0, 0, -1);

            // Refinement is paced over up to four passes. Each rejected cell claims the pieces its
            // neighbours stand in; a pass that grants nothing ends the loop rather than spinning it.
            for (int pass = 0; pass < 4 && rejected.Count > 0; pass++)
            {
                Dictionary<long, int> piece = Pieces(leaves, rootLevel);

                // A rejected cell's standing neighbours, recomputed every pass because the leaves change.
                Dictionary<long, HashSet<int>> near = new Dictionary<long, HashSet<int>>();
                foreach (long key in rejected.Keys)
                {
                    HashSet<int> holders = new HashSet<int>();
                    foreach (long beside in Neighbours(leaves, key, rootLevel))
                    {
                        // Every key that Neighbours returns from leaves is a leaf, so this lookup
                        // always finds a piece.
                        holders.Add(piece[beside]);
                    }
                    near[key] = holders;
                }

                // The rejected cells each rejected cell is joined to, computed once per pass and read by
                // every spreading sweep.
                Dictionary<long, List<long>> joined = new Dictionary<long, List<long>>();
                foreach (long key in rejected.Keys)
                {
                    joined[key] = Neighbours(rejected, key, rootLevel);
                }

                // Spreading. A rejected cell that sees fewer than two pieces takes on what the rejected
                // cells it is joined to see, sweep after sweep.
                for (int sweep = 0; sweep < 3; sweep++)
                {
                    // Each sweep reads only the previous sweep's sets. A piece therefore travels
                    // one rejected cell further per sweep, three cells at most.
                    Dictionary<long, HashSet<int>> grown = new Dictionary<long, HashSet<int>>();
                    foreach (KeyValuePair<long, HashSet<int>> cell in near)
                    {
                        HashSet<int> own = new HashSet<int>(cell.Value);
                        // A cell that already sees two pieces stops growing, but it still passes
                        // its pieces on to the cells that read it.
                        if (own.Count < 2)
                        {
                            foreach (long beside in joined[cell.Key])
                            {
                                own.UnionWith(near[beside]);
                            }
                        }
                        grown[cell.Key] = own;
                    }
                    near = grown;
                }

                // A rejected cell beside two separate pieces spans a gap: refining it joins them.
                List<long> joining = new List<long>();
                foreach (KeyValuePair<long, HashSet<int>> cell in near)
                {
                    if (cell.Value.Count >= 2)
                    {
                        joining.Add(cell.Key);
                    }
                }
                if (joining.Count == 0)
                {
                    break;
                }

                foreach (long key in joining)
                {
                    // The key is removed before refining. A child lands back in rejected, under
                    // its own key one level down, only if its own centre fails.
                    rejected.Remove(key);
                    Unkey(key, out int level, out int i, out int j);
                    for (int child = 0; child < 4; child++)
                    {
                        // The forced floor stops a mixed child after this one split, and its
                        // centre is then judged with the forced flag set.
                        Subdivide(level - 1, i * 2 + (child & 1), j * 2 + (child >> 1), level - 1);
                    }
                }
            }

            Dictionary<long, int> index = new Dictionary<long, int>();
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            List<int> ring = new List<int>();
            foreach (KeyValuePair<long, bool> cell in leaves)
            {
                Unkey(cell.Key, out int level, out int i, out int j);
                int size = 1 << level;
                int x = i * size;
                int z = j * size;
                cells++;

                // A fine cell cannot have a smaller neighbour, so its sides carry no seam
                // vertices.
                if (level == 0)
                {
                    int c00 = Vertex(x, z);
                    int c01 = Vertex(x, z + 1);
                    int c11 = Vertex(x + 1, z + 1);
                    int c10 = Vertex(x + 1, z);
                    Triangle(c00, c01, c11);
                    Triangle(c00, c11, c10);

                    // Vertices are tallied per cell so a budget that cannot be met is noticed while
                    // the mesh is being built.
                    if (vertices.Count > maxVertices)
                    {
                        // Null tells the caller the budget was exceeded, and the partial mesh is
                        // dropped.
                        return null;
                    }
                    continue;
                }

                // A larger cell's boundary carries a vertex wherever a smaller neighbour's corner meets it,
                // so the sheet stays welded along the seams.
                //
                // Ordered walk, counter-clockwise seen from above, starting at the south-west corner.
                ring.Clear();
                // Holds the ring index of each corner: south-west, south-east, north-east,
                // north-west. The sides between them can then be measured.
                int[] seamAt = new int[4];
                seamAt[0] = ring.Count;
                ring.Add(Vertex(x, z));
                // The south side looks one row below, the east side at column x + size, the north
                // side at row z + size, and the west side one column left. North and west are
                // walked upward in x or z and then reversed, so the ring keeps turning one way.
                Along(leaves, rootLevel, level, x, z, 1, 0, 0, -1, size, ring, Vertex, false);
                seamAt[1] = ring.Count;
                ring.Add(Vertex(x + size, z));
                Along(leaves, rootLevel, level, x + size, z, 0, 1, 0, 0, size, ring, Vertex, false);
                seamAt[2] = ring.Count;
                ring.Add(Vertex(x + size, z + size));
                Along(leaves, rootLevel, level, x, z + size, 1, 0, 0, 0, size, ring, Vertex, true);
                seamAt[3] = ring.Count;
                ring.Add(Vertex(x, z + size));
                Along(leaves, rootLevel, level, x, z, 0, 1, -1, 0, size, ring, Vertex, true);

                // A cell with no seam vertices is two triangles.
                int n = ring.Count;
                if (n == 4)
                {
                    Triangle(ring[0], ring[3], ring[2]);
                    Triangle(ring[0], ring[2], ring[1]);
                }
                else
                {
                    // Fan from a corner whose two sides carry no seam vertices, so that no triangle of
                    // the fan lies flat along one of its sides.
                    int cut = -1;
                    for (int seam = 0; seam < 4 && cut < 0; seam++)
                    {
                        int upper = seamAt[seam];
                        int lower = seamAt[(seam + 3) % 4];
                        // A corner qualifies when the next corner follows it directly and it
                        // directly follows the previous one, so neither of its sides holds a seam
                        // vertex. The indices wrap through n, so the west side is checked against
                        // seamAt[0] = 0.
                        bool single = (upper + 1) % n == seamAt[(seam + 1) % 4] && (lower + 1) % n == upper;
                        if (single)
                        {
                            cut = upper;
                        }
                    }

                    if (cut >= 0)
                    {
                        // This makes n - 2 triangles. With one seam vertex on the south side, n is
                        // 5, the north-east corner qualifies, and the fan gives three.
                        for (int step = 1; step < n - 1; step++)
                        {
                            Triangle(ring[cut], ring[(cut + step) % n], ring[(cut + step + 1) % n]);
                        }
                    }
                    else
                    {
                        // No such corner: fan from a vertex at the cell's centre instead.
                        int hub = Vertex(x + size / 2, z + size / 2);
                        for (int step = 0; step < n; step++)
                        {
                            Triangle(hub, ring[step], ring[(step + 1) % n]);
                        }
                    }
                }

                // This is also checked after every larger cell, since seam vertices and hubs add
                // to the count.
                if (vertices.Count > maxVertices)
                {
                    return null;
                }
            }

            // An all-blocked square has no leaves, and it gets no mesh rather than an empty one.
            if (cells == 0)
            {
                return null;
            }

            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();

            return mesh;

            // Classifies the cell and everything under it, keeping free cells as leaves, splitting mixed
            // ones down to their floor, and there keeping or rejecting them by their centre.
            void Subdivide(int topLevel, int ti, int tj, int forcedFloor)
            {
                stack.Push((topLevel, ti, tj));
                while (stack.Count > 0)
                {
                    (int cellLevel, int ci, int cj) = stack.Pop();
                    float cellSize = fine * (1 << cellLevel);
                    float x0 = -half + ci * cellSize;
                    float z0 = -half + cj * cellSize;
                    Cell kind = classify(x0, z0, x0 + cellSize, z0 + cellSize);
                    if (kind == Cell.Blocked)
                    {
                        continue;
                    }

                    // A forced floor from refinement overrides minLevel, and minLevel's answer is
                    // clamped to 0..rootLevel.
                    int floor = forcedFloor >= 0 ? forcedFloor : Mathf.Clamp(minLevel(x0, z0, x0 + cellSize, z0 + cellSize), 0, rootLevel);
                    // A free cell is kept whole only at or below maxLevel. A larger free cell
                    // falls through to the floor test or is split.
                    if (kind == Cell.Free && cellLevel <= maxLevel)
                    {
                        leaves[Key(cellLevel, ci, cj)] = true;
                    }
                    else if (cellLevel <= floor)
                    {
                        // The last argument tells centre whether this floor was forced by
                        // refinement.
                        if (centre(x0 + cellSize * 0.5f, z0 + cellSize * 0.5f, cellSize, forcedFloor >= 0))
                        {
                            leaves[Key(cellLevel, ci, cj)] = true;
                        }
                        else if (cellLevel > 0)
                        {
                            // A fine cell cannot be split again, so a failed one is dropped rather
                            // than recorded for refinement.
                            rejected[Key(cellLevel, ci, cj)] = true;
                        }
                    }
                    else
                    {
                        for (int quarter = 0; quarter < 4; quarter++)
                        {
                            // Quarters 0 to 3 are south-west, south-east, north-west and
                            // north-east.
                            stack.Push((cellLevel - 1, ci * 2 + (quarter & 1), cj * 2 + (quarter >> 1)));
                        }
                    }
                }
            }

            // The vertex at a fine grid corner, created once and shared by every cell that touches it.
            int Vertex(int xi, int zi)
            {
                // Corners are packed with x high and z low. The key is independent of level, so
                // cells of different sizes share corner vertices.
                long corner = ((long)xi << 32) | (uint)zi;
                if (!index.TryGetValue(corner, out int at))
                {
                    at = vertices.Count;
                    index[corner] = at;
                    vertices.Add(new Vector3(-half + xi * fine, 0f, -half + zi * fine));
                }
                return at;
            }

            // Adds a triangle, wound so that it faces up whatever order its corners came in.
            void Triangle(int a, int b, int c)
            {
                Vector3 pa = vertices[a];
                Vector3 pb = vertices[b];
                Vector3 pc = vertices[c];
                // This is the y part of (b - a) × (c - a), and a positive value means a, b, c
                // already face up. For a = (0,0), b = (0,1), c = (1,1) in x, z it is 1, so c00,
                // c01, c11 is kept as given. A zero result takes the swapped order.
                if ((pb.z - pa.z) * (pc.x - pa.x) - (pb.x - pa.x) * (pc.z - pa.z) > 0f)
                {
                    triangles.Add(a);
                    triangles.Add(b);
                    triangles.Add(c);
                    return;
                }
                triangles.Add(a);
                triangles.Add(c);
                triangles.Add(b);
            }
        }

        /// <summary>
        /// Adds the seam vertices along one side of a cell, without its corners. Here x, z is the
        /// side's start, dx, dz its direction, ox, oz the offset into the neighbouring row or
        /// column, and length the side in fine steps.
        /// </summary>
        private static void Along(Dictionary<long, bool> leaves, int rootLevel, int level, int x, int z, int dx, int dz, int ox, int oz, int length, List<int> ring, Func<int, int, int> vertex, bool reverse)
        {
            int mark = ring.Count;
            int u = 0;
            while (u < length)
            {
                long key = Find(leaves, x + dx * u + ox, z + dz * u + oz, rootLevel);
                // Nothing stands beside this fine step: move on by one.
                if (key < 0L)
                {
                    u++;
                    continue;
                }
                Unkey(key, out int found, out _, out _);
                // A neighbour as large as this cell or larger covers the whole side, so the side
                // has no seams.
                if (found >= level)
                {
                    break;
                }
                if (u > 0)
                {
                    int assigned = vertex(x + dx * u, z + dz * u);
                    // This neighbour's start is usually the last neighbour's end, already added
                    // below, so it is added only when it differs.
                    if (ring.Count == mark || ring[ring.Count - 1] != assigned)
                    {
                        ring.Add(assigned);
                    }
                }
                // This jumps to the neighbour's far end, which is a seam vertex unless it is the
                // side's own end corner.
                u += 1 << found;
                if (u < length)
                {
                    ring.Add(vertex(x + dx * u, z + dz * u));
                }
            }
            if (reverse)
            {
                ring.Reverse(mark, ring.Count - mark);
            }
        }

        /// <summary>
        /// Every cell's connected piece of the sheet, by flood fill across edge neighbours.
        /// </summary>
        private static Dictionary<long, int> Pieces(Dictionary<long, bool> leaves, int rootLevel)
        {
            Dictionary<long, int> piece = new Dictionary<long, int>(leaves.Count);
            Queue<long> queue = new Queue<long>();
            int pieces = 0;

            foreach (long start in leaves.Keys)
            {
                if (piece.ContainsKey(start))
                {
                    continue;
                }

                // Piece numbers run 0, 1, 2 in the order that starting cells are met, so they mean
                // something only within one call.
                piece[start] = pieces;
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    foreach (long key in Neighbours(leaves, queue.Dequeue(), rootLevel))
                    {
                        if (!piece.ContainsKey(key))
                        {
                            piece[key] = pieces;
                            queue.Enqueue(key);
                        }
                    }
                }

                pieces++;
            }

            return piece;
        }

        /// <summary>The keys of the cells edge-adjacent to this one, in any set stored by key.</summary>
        private static List<long> Neighbours(Dictionary<long, bool> set, long key, int rootLevel)
        {
            List<long> beside = new List<long>();
            Unkey(key, out int level, out int i, out int j);
            int size = 1 << level;
            int x = i * size;
            int z = j * size;
            (int, int, int, int)[] runs = { (x, z - 1, 1, 0), (x + size, z, 0, 1), (x, z + size, 1, 0), (x - 1, z, 0, 1) };
            foreach ((int ax, int az, int dx, int dz) in runs)
            {
                int u = 0;
                while (u < size)
                {
                    long found = Find(set, ax + dx * u, az + dz * u, rootLevel);
                    // A cell not in this set and not contained by any cell in it is not the end of the
                    // run. Stepping by one keeps looking along the rest of the edge.
                    if (found < 0L)
                    {
                        u++;
                        continue;
                    }
                    if (!beside.Contains(found))
                    {
                        beside.Add(found);
                    }
                    Unkey(found, out int fl, out int fi, out int fj);
                    // Addition binds tighter than shift, so this is (fi + 1) << fl, the fine
                    // coordinate just past the found cell. A level-1 cell at fi 3 ends at 8, so
                    // with x at 6 the walk resumes at u 2.
                    u = (dx != 0 ? fi + 1 << fl : fj + 1 << fl) - (dx != 0 ? x : z);
                }
            }
            return beside;
        }

        /// <summary>
        /// Returns the smallest cell in the set that contains fine cell x, z, searching upward from
        /// level 0. It returns -1 when none does.
        /// </summary>
        private static long Find(Dictionary<long, bool> leaves, int x, int z, int rootLevel)
        {
            if (x < 0 || z < 0)
            {
                return -1L;
            }
            for (int level = 0; level <= rootLevel; level++)
            {
                long key = Key(level, x >> level, z >> level);
                if (leaves.ContainsKey(key))
                {
                    return key;
                }
            }
            return -1L;
        }

        // A quadtree cell packed into one long: level in the top byte, its coordinates below in 28 bits each.
        private static long Key(int level, int i, int j)
        {
            // Coordinates must stay below 2^28, which the root level cap of 20 ensures. The level
            // stays far under 128, so keys are never negative and never equal -1.
            return ((long)level << 56) | ((long)(uint)i << 28) | (uint)j;
        }

        private static void Unkey(long key, out int level, out int i, out int j)
        {
            level = (int)(key >> 56);
            i = (int)((key >> 28) & 0x0fffffffL);
            j = (int)(key & 0x0fffffffL);
        }

        public enum Cell
        {
            Free,
            Blocked,
            Mixed
        }
    }
}
