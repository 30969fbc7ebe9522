using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Measures a battlefield map for the depth sort and hands the game a navigation mesh
    /// drawn from it: ground, obstacles and unit markers all come from the scene itself.
    /// </summary>
    internal sealed class ModBattleScene : IDisposable
    {
        /// Vertex budget for the navigation mesh's grid.
        private const int MaxVertices = 4095;
        /// <summary>
        /// The grid reaches at most 200 either side of the root.
        /// </summary>
        private const float MaxHalf = 200f;

        private readonly Transform _root;
        private readonly Transform _scene;
        private readonly HashSet<Collider> _ground = new HashSet<Collider>();
        private readonly List<Collider> _obstacles = new List<Collider>();
        private int _groundLayer;
        private int _walkLayer;
        private Bounds _bounds;

        public string Report { get; private set; } = "";

        public ModBattleScene(Transform root, Transform scene)
        {
            _root = root;
            _scene = scene;
        }

        /// <summary>
        /// The scene's colliders become ground and obstacles, with mesh colliders built
        /// from the model's own meshes when the scene carries no collider at all.
        /// </summary>
        public void Prepare(int groundLayer, int walkLayer)
        {
            _groundLayer = Math.Max(0, groundLayer);
            _walkLayer = Math.Max(0, walkLayer);
            // Every object goes to the ground layer first. Ground colliders then move to the walk
            // layer, so only obstacles remain on the ground layer, which the capsule test at 653
            // relies on.
            foreach (var t in _scene.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = _groundLayer;

            var colliders = _scene.GetComponentsInChildren<Collider>(true)
                .Where(c => !c.isTrigger).ToList();
            // Mesh colliders are added only when the scene has no solid collider at all; a scene
            // with neither colliders nor meshes fails below.
            if (colliders.Count == 0)
            {
                /* A scene with meshes but no colliders: give every mesh one. */
                foreach (var mf in _scene.GetComponentsInChildren<MeshFilter>(true))
                    if (mf.sharedMesh != null)
                        colliders.Add(mf.gameObject.AddComponent<MeshCollider>());
            }

            /* Colliders on or under an object named "Ground" are the ground; when the
             * scene names none, every collider is. Everything else is an obstacle. */
            var grounds = _scene.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name.Equals("Ground", StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var c in colliders)
            {
                // The name test ignores case, and a collider on a "Ground" object or anywhere
                // beneath it counts.
                if (grounds.Count == 0 || grounds.Any(g => c.transform == g || c.transform.IsChildOf(g)))
                {
                    _ground.Add(c);
                    /* Unit placement fires rays on the units' own layer, so the ground
                     * goes on the walk layer. */
                    c.gameObject.layer = _walkLayer;
                    continue;
                }
                _obstacles.Add(c);
            }
            if (_ground.Count == 0)
                throw new InvalidOperationException("The mod's battle scene has no ground to stand on.");

            // Makes the colliders' bounds and later raycasts reflect the transforms and colliders
            // set up above right away.
            Physics.SyncTransforms();
            // Seeded from a real collider, so the world origin does not enter the bounds.
            _bounds = _ground.First().bounds;
            foreach (var c in _ground) _bounds.Encapsulate(c.bounds);
            Report = "mod scene: " + _ground.Count + " ground and " + _obstacles.Count
                + " obstacle colliders, " + _bounds.size.x.ToString("0") + " × " + _bounds.size.z.ToString("0") + " m.";
        }

        private int CastMask { get { return (1 << _groundLayer) | (1 << _walkLayer); } }

        /// <summary>
        /// The markers the scene uses to say where foot soldiers stand, sorted so the
        /// same scene deploys the same way every time.
        /// </summary>
        public List<Transform> Markers(string prefix)
        {
            // Ordinal sort: "Marker10" comes before "Marker2".
            return _scene.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .OrderBy(t => t.name, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// The nearest ground below a point, looking straight down from above the scene;
        /// the scene's middle height when no ground is hit.
        /// </summary>
        public Vector3 GroundAt(Vector3 p)
        {
            // The ray starts 10 above the ground's top and ends 10 below its bottom: ground
            // spanning 0 to 30 casts from 40 over 50.
            var top = _bounds.max.y + 10f;
            foreach (var h in Physics.RaycastAll(new Vector3(p.x, top, p.z), Vector3.down,
                top - _bounds.min.y + 20f, CastMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                // Obstacles in the way are passed over; the topmost ground hit wins.
                if (_ground.Contains(h.collider)) return h.point;
            }
            return new Vector3(p.x, _bounds.center.y, p.z);
        }

        /// <summary>
        /// The height of the ground and whether the point is open to the sky, looking
        /// straight down from above the scene.
        /// </summary>
        private float Height(float x, float z, out bool open)
        {
            var top = _bounds.max.y + 10f;
            open = false;
            RaycastHit hit;
            if (!Physics.Raycast(new Vector3(x, top, z), Vector3.down, out hit,
                top - _bounds.min.y + 20f, CastMask, QueryTriggerInteraction.Ignore)) return float.NaN;
            // Open only when the first thing hit is ground with a slope under about 53°; an
            // obstacle above the ground closes the point.
            open = _ground.Contains(hit.collider) && hit.normal.y > 0.6f;
            return hit.point.y;
        }

        /// <summary>
        /// A mesh of the walkable ground, in the root's space: a grid sampled from
        /// above, keeping only cells whose corners all hit open, gently sloped ground
        /// and that leave room to stand clear of obstacles. Null when nothing is walkable.
        /// </summary>
        public Mesh NavMesh(float margin)
        {
            var origin = _root.position;
            // Measured from the root rather than the bounds' centre, so the grid is centred on the
            // root.
            var half = Mathf.Min(MaxHalf, Mathf.Max(Mathf.Abs(_bounds.min.x - origin.x), Mathf.Abs(_bounds.max.x - origin.x)));
            var halfz = Mathf.Min(MaxHalf, Mathf.Max(Mathf.Abs(_bounds.min.z - origin.z), Mathf.Abs(_bounds.max.z - origin.z)));
            // floor(√4095) - 1 = 62 cells, so at most 63 × 63 = 3969 vertices, within 16-bit mesh
            // indices.
            int cells = (int)Math.Floor(Math.Sqrt((double)MaxVertices)) - 1;
            // At least 2 apart: a half-width of 200 gives 400 / 62 ≈ 6.45, and one of 50 gives 2.
            var step = Mathf.Max(2f, Mathf.Max(half, halfz) * 2f / cells);
            int nx = Mathf.Max(1, Mathf.FloorToInt(half * 2f / step));
            int nz = Mathf.Max(1, Mathf.FloorToInt(halfz * 2f / step));
            var x0 = origin.x - nx * step * 0.5f;
            var z0 = origin.z - nz * step * 0.5f;

            var height = new float[nx + 1, nz + 1];
            var open = new bool[nx + 1, nz + 1];
            for (int x = 0; x <= nx; x++)
                for (int z = 0; z <= nz; z++)
                    height[x, z] = Height(x0 + x * step, z0 + z * step, out open[x, z]);

            // Vertices are made only for corners a kept cell uses, and neighbouring cells share
            // them.
            var index = new int[nx + 1, nz + 1];
            for (int x = 0; x <= nx; x++)
                for (int z = 0; z <= nz; z++) index[x, z] = -1;
            var vertices = new List<Vector3>();
            Func<int, int, int> At = (x, z) =>
            {
                if (index[x, z] < 0)
                {
                    index[x, z] = vertices.Count;
                    // Offset by the root's position only; its rotation and scale are not applied.
                    vertices.Add(new Vector3(x0 + x * step, height[x, z], z0 + z * step) - origin);
                }
                return index[x, z];
            };

            var tris = new List<int>();
            var groundMask = 1 << _groundLayer;
            for (int x = 0; x < nx; x++)
                for (int z = 0; z < nz; z++)
                {
                    if (!open[x, z] || !open[x + 1, z] || !open[x, z + 1] || !open[x + 1, z + 1]) continue;
                    var lo = Mathf.Min(Mathf.Min(height[x, z], height[x + 1, z]),
                        Mathf.Min(height[x, z + 1], height[x + 1, z + 1]));
                    var hi = Mathf.Max(Mathf.Max(height[x, z], height[x + 1, z]),
                        Mathf.Max(height[x, z + 1], height[x + 1, z + 1]));
                    // Cells whose corners differ by more than 2.4 in height are left out.
                    if (hi - lo > 2.4f) continue;

                    /* Stand-on room: a capsule of the margin's radius, from just above the
                     * ground up to standing height, must not touch an obstacle. */
                    var centre = new Vector3(x0 + (x + 0.5f) * step, (lo + hi) * 0.5f, z0 + (z + 0.5f) * step);
                    var radius = Mathf.Max(0.3f, margin);
                    // Masked to the ground layer, where only obstacles remain, so the ground under
                    // the capsule never counts. The capsule spans from 0.4 above the cell's mid
                    // height to 1.8 + 2 × radius above it.
                    if (_obstacles.Count > 0 && Physics.CheckCapsule(
                        centre + Vector3.up * (radius + 0.4f), centre + Vector3.up * (1.8f + radius),
                        radius, groundMask, QueryTriggerInteraction.Ignore)) continue;

                    int a = At(x, z), b = At(x + 1, z), c = At(x + 1, z + 1), d = At(x, z + 1);
                    // Clockwise when seen from above, so both triangles face up.
                    tris.Add(a); tris.Add(d); tris.Add(c);
                    tris.Add(a); tris.Add(c); tris.Add(b);
                }

            if (tris.Count == 0) return null;
            var mesh = new Mesh { name = "Bannerlord mod battlefield walkable ground (margin " + margin.ToString("0.0") + ")" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        public void Dispose()
        {
            // Only forgets the colliders; the layers and mesh colliders Prepare put on the scene
            // stay.
            _ground.Clear();
            _obstacles.Clear();
        }
    }
}
