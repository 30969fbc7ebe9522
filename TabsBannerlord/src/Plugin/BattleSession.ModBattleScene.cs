using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class BattleSession
    {
        private enum SiegeJob { Native, RamCrew, GateCrew, TowerCrew, TowerEscort, Ladder, Breach,
            Gate, FiringLine, Reserve, WallPost, LadderGuard, TowerGuard, GateGuard, BreachGuard, CourtyardReserve,
            Keep, Sally, Hunt }
    }

    // The mod's own battle scene: its colliders split into walkable ground and obstacles,
    // ground lookups, named markers and a walkable grid mesh built from raycasts.
    internal sealed class ModBattleScene : IDisposable
    {
        private const int MaxVertices = 4095;
        private const float MaxHalf = 200f;

        private readonly Transform _root;
        private readonly Transform _scene;
        private int _groundLayer;
        private int _walkLayer;
        private Bounds _bounds;
        private readonly HashSet<Collider> _ground = new HashSet<Collider>();
        private readonly List<Collider> _obstacles = new List<Collider>();

        public string Report { get; private set; } = "";

        public ModBattleScene(Transform root, Transform scene)
        {
            _root = root;
            _scene = scene;
        }

        // Every transform of the scene goes onto the ground layer; the solid colliders under
        // an object named "Ground" (or all of them, if there is none) become walkable ground
        // on the walk layer, the others are obstacles.
        public void Prepare(int groundLayer, int walkLayer)
        {
            _groundLayer = Math.Max(0, groundLayer);
            _walkLayer = Math.Max(0, walkLayer);
            foreach (var t in _scene.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = _groundLayer;
            }

            // Trigger colliders are left out, so they are neither ground nor obstacle.
            var colliders = _scene.GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger).ToList();
            if (colliders.Count == 0)
            {
                // A scene without any collider gets mesh colliders on its meshes.
                foreach (var mf in _scene.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh != null)
                    {
                        colliders.Add(mf.gameObject.AddComponent<MeshCollider>());
                    }
                }
            }

            var grounds = _scene.GetComponentsInChildren<Transform>(true)
                .Where(t => string.Equals(t.name, "Ground", StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var c in colliders)
            {
                // With no object named "Ground", every solid collider counts as walkable ground
                // and there are no obstacles.
                if (grounds.Count == 0 || grounds.Any(g => c.transform == g || c.transform.IsChildOf(g)))
                {
                    _ground.Add(c);
                    c.gameObject.layer = _walkLayer;
                }
                else
                {
                    _obstacles.Add(c);
                }
            }

            // Bounds and every height query depend on at least one ground collider, so an empty
            // result stops here.
            if (_ground.Count == 0)
            {
                throw new InvalidOperationException("The mod's battle scene has no ground to stand on.");
            }

            // Pushes pending transform changes and new mesh colliders into physics before their
            // bounds are read.
            Physics.SyncTransforms();
            _bounds = _ground.First().bounds;
            foreach (var c in _ground)
            {
                _bounds.Encapsulate(c.bounds);
            }

            Report = "mod scene: " + _ground.Count + " ground and " + _obstacles.Count
                + " obstacle colliders, " + _bounds.size.x.ToString("0") + " × "
                + _bounds.size.z.ToString("0") + " m.";
        }

        // Ground and obstacles alike.
        private int CastMask { get { return (1 << _groundLayer) | (1 << _walkLayer); } }

        /// <summary>
        /// Ordinal name order keeps marker order stable, e.g. "Spawn01" before "Spawn02", whatever
        /// the hierarchy order.
        /// </summary>
        public List<Transform> Markers(string prefix)
        {
            return _scene.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .OrderBy(t => t.name, StringComparer.Ordinal).ToList();
        }

        // The topmost ground surface at (x, z), or the middle height of the scene if there is none.
        public Vector3 GroundAt(Vector3 p)
        {
            float from = _bounds.max.y + 10f;
            // RaycastAll gives no order, so hits are sorted by distance. This lets the first
            // ground hit win even under an obstacle such as a roof.
            foreach (var hit in Physics.RaycastAll(new Vector3(p.x, from, p.z), Vector3.down,
                from - _bounds.min.y + 20f, CastMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (_ground.Contains(hit.collider))
                {
                    return hit.point;
                }
            }
            // Outside the ground, the point keeps its x and z at the scene's middle height.
            return new Vector3(p.x, _bounds.center.y, p.z);
        }

        // Height of the first surface below a grid point and whether it is open ground.
        private float Height(float x, float z, out bool open)
        {
            float from = _bounds.max.y + 10f;
            open = false;
            RaycastHit hit;
            if (!Physics.Raycast(new Vector3(x, from, z), Vector3.down, out hit,
                from - _bounds.min.y + 20f, CastMask, QueryTriggerInteraction.Ignore))
            {
                // NaN comes with open false, so such a point is never used as a vertex.
                return float.NaN;
            }
            // Only ground facing mostly upwards counts as open.
            open = _ground.Contains(hit.collider) && hit.normal.y > 0.6f;
            return hit.point.y;
        }

        // The walkable surface as a grid mesh, with vertices relative to the root's position.
        public Mesh NavMesh(float margin)
        {
            Vector3 origin = _root.position;
            float halfX = Mathf.Min(MaxHalf, Mathf.Max(
                Mathf.Abs(_bounds.min.x - origin.x), Mathf.Abs(_bounds.max.x - origin.x)));
            float halfZ = Mathf.Min(MaxHalf, Mathf.Max(
                Mathf.Abs(_bounds.min.z - origin.z), Mathf.Abs(_bounds.max.z - origin.z)));
            // floor(sqrt(4095)) - 1 = 62 cells per side, so at most 63 × 63 = 3969 vertices, below
            // MaxVertices.
            int side = (int)Math.Floor(Math.Sqrt(MaxVertices)) - 1;
            // The step is never under 2 m. For a half size of 200 m, step = 400 / 62 ≈ 6.45 m and
            // nx = 62; for 30 m, step stays 2 m and nx = 30.
            float step = Mathf.Max(2f, Mathf.Max(halfX, halfZ) * 2f / side);
            int nx = Mathf.Max(1, Mathf.FloorToInt(halfX * 2f / step));
            int nz = Mathf.Max(1, Mathf.FloorToInt(halfZ * 2f / step));
            // The grid is centred on the root, not on the bounds, and is clamped to 200 m each
            // way.
            float x0 = origin.x - nx * step * 0.5f;
            float z0 = origin.z - nz * step * 0.5f;

            var heights = new float[nx + 1, nz + 1];
            var open = new bool[nx + 1, nz + 1];
            for (int i = 0; i <= nx; i++)
                for (int j = 0; j <= nz; j++)
                    heights[i, j] = Height(x0 + i * step, z0 + j * step, out open[i, j]);

            var index = new int[nx + 1, nz + 1];
            for (int i = 0; i <= nx; i++)
                for (int j = 0; j <= nz; j++)
                    index[i, j] = -1;
            var verts = new List<Vector3>();
            var tris = new List<int>();
            // Vertices are made only for corners of kept squares, and each corner only once, so
            // squares share their vertices.
            int At(int i, int j)
            {
                if (index[i, j] < 0)
                {
                    index[i, j] = verts.Count;
                    verts.Add(new Vector3(x0 + i * step, heights[i, j], z0 + j * step) - origin);
                }
                return index[i, j];
            }

            // Obstacles stay on the ground layer while ground moved to the walk layer. This mask
            // therefore finds obstacles but never the floor under the capsule.
            int open2 = 1 << _groundLayer;
            for (int i = 0; i < nx; i++)
            for (int j = 0; j < nz; j++)
            {
                if (!(open[i, j] && open[i + 1, j] && open[i, j + 1] && open[i + 1, j + 1])) continue;
                // A square whose corners differ too much in height is a step between two
                // levels, not walkable ground.
                float lo = Mathf.Min(Mathf.Min(heights[i, j], heights[i + 1, j]),
                    Mathf.Min(heights[i, j + 1], heights[i + 1, j + 1]));
                float hi = Mathf.Max(Mathf.Max(heights[i, j], heights[i + 1, j]),
                    Mathf.Max(heights[i, j + 1], heights[i + 1, j + 1]));
                // A 2.4 m height spread marks the step between two levels.
                if (hi - lo > 2.4f) continue;

                // A square with an obstacle in the space a standing unit needs above its
                // centre is left out.
                var centre = new Vector3(x0 + (i + 0.5f) * step, (lo + hi) * 0.5f, z0 + (j + 0.5f) * step);
                // The capsule radius is at least 0.3 m. Its lower end sits radius + 0.4 m above
                // the centre, which keeps it clear of the floor.
                float epsilon = Mathf.Max(0.3f, margin);
                if (_obstacles.Count > 0 && Physics.CheckCapsule(centre + Vector3.up * (epsilon + 0.4f),
                    centre + Vector3.up * (1.8f + epsilon), epsilon, open2, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                int a = At(i, j), b = At(i + 1, j), c = At(i + 1, j + 1), d = At(i, j + 1);
                // Seen from above with x to the right and z forward, a-d-c and a-c-b run
                // clockwise, which makes them face upwards in Unity.
                tris.Add(a); tris.Add(d); tris.Add(c);
                tris.Add(a); tris.Add(c); tris.Add(b);
            }
            // No walkable square gives null instead of an empty mesh.
            if (tris.Count == 0) return null;

            var mesh = new Mesh { name = "Bannerlord mod battlefield walkable ground (margin "
                + margin.ToString("0.0") + ")" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        public void Dispose()
        {
            // Only the lists are cleared; the layers and added mesh colliders stay on the scene.
            _ground.Clear();
            _obstacles.Clear();
        }
    }

    // A unit is down when it is missing, dead, or without health.
    internal static class BattleUnitState
    {
        public static bool IsDown(Unit unit)
        {
            // Both the unit's own dead flag and its data's Dead flag count, as does health at or
            // below zero.
            return unit == null || unit.dead || unit.data == null || unit.data.Dead || unit.data.health <= 0f;
        }
    }
}
