/*
 * Swaps the scene's A* pathfinding graphs for two navmesh graphs centred on an arena origin, one
 * for ordinary units and one for large units, and points every live CalculateNavPathSystem at them
 * through reflected private fields. Creation finds or creates an AstarPath and Seeker, snapshots
 * any pre-existing graphs as bytes, removes them, adds and scans the two new graphs, then writes
 * the native references. Dispose reverses this: it restores the snapshot or clears the graphs,
 * hands the systems still using this path object back to the originals, and destroys only the
 * objects, component and meshes this instance created. If creation fails, the half-built instance
 * is disposed before the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pathfinding;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Replaces the base nav grid with a navmesh generated from the arena's own
    /// floor, and restores the original graphs when disposed.
    /// </summary>
    internal sealed class ArenaNavigation : IDisposable
    {
        /// <summary>
        /// Set only after both graphs scan with nodes, so it stays empty if creation fails.
        /// </summary>
        public string Report { get; private set; } = "";

        /// <summary>
        /// Offset applied to both graphs, so floor vertices are relative to it; the radii are disc
        /// semi-axes, used only when no walkable callback is given.
        /// </summary>
        private readonly Vector3 _origin;
        private readonly float _rx, _rz;
        private AstarPath _path;
        /// <summary>
        /// Null when the scene had no pathfinding object; Dispose uses null here to choose between
        /// restoring and clearing.
        /// </summary>
        private AstarPath _originalPath;
        private Seeker _seeker;
        private Seeker _originalSeeker;
        private GameObject _ownedPathRoot;
        private GameObject _ownedSeekerRoot;
        /// <summary>
        /// Set only when the seeker had no funnel of its own, so Dispose never removes a
        /// pre-existing modifier.
        /// </summary>
        private FunnelModifier _addedFunnel;
        private byte[] _originalGraphs;
        private bool _disposed;
        /// <summary>
        /// Tells Dispose that graphs may have changed and must be restored or cleared.
        /// </summary>
        private bool _graphsReplaced;

        /// <summary>
        /// Receives the walkable margin and returns a floor mesh; returned meshes are added to
        /// _meshes and destroyed on Dispose.
        /// </summary>
        private Func<float, Mesh> _walkable;
        private readonly List<Mesh> _meshes = new List<Mesh>();
        private string _label = "Arena";
        /// <summary>
        /// Null when the game's system lacks the named private field; Prepare then refuses to run.
        /// </summary>
        private static readonly System.Reflection.FieldInfo NativePath =
            HarmonyLib.AccessTools.Field(typeof(Landfall.TABS.AI.Systems.CalculateNavPathSystem), "m_pathObject");
        private static readonly System.Reflection.FieldInfo NativeSeeker =
            HarmonyLib.AccessTools.Field(typeof(Landfall.TABS.AI.Systems.CalculateNavPathSystem), "m_seeker");
        private static readonly System.Reflection.FieldInfo NativeHasMesh =
            HarmonyLib.AccessTools.Field(typeof(Landfall.TABS.AI.Systems.CalculateNavPathSystem), "m_hasNavmesh");
        private static readonly System.Reflection.FieldInfo NativeHasLargeMesh =
            HarmonyLib.AccessTools.Field(typeof(Landfall.TABS.AI.Systems.CalculateNavPathSystem), "m_hasLargeUnitNavmesh");

        private ArenaNavigation(Vector3 origin, float rx, float rz) { _origin = origin; _rx = rx; _rz = rz; }

        public static ArenaNavigation Create(Vector3 origin, float rx, float rz)
        {
            return Create(origin, rx, rz, null, "Arena");
        }

        /// <summary>Builds navigation from the real walkable floor rather than a circular approximation.</summary>
        public static ArenaNavigation Create(Vector3 origin, Func<float, Mesh> walkable, string label)
        {
            return Create(origin, 0f, 0f, walkable, label);
        }

        /// <summary>
        /// Any exception from Prepare disposes the partial state first, so earlier steps are undone
        /// before the caller sees the error.
        /// </summary>
        private static ArenaNavigation Create(Vector3 origin, float rx, float rz, Func<float, Mesh> walkable, string label)
        {
            var navigation = new ArenaNavigation(origin, rx, rz) { _walkable = walkable, _label = label ?? "Arena" };
            try
            {
                navigation.Prepare();
                return navigation;
            }
            catch
            {
                navigation.Dispose();
                throw;
            }
        }

        private void Prepare()
        {
            if (NativePath == null || NativeSeeker == null || NativeHasMesh == null || NativeHasLargeMesh == null)
                throw new InvalidOperationException("The installed TABS pathfinding API is not supported.");

            _originalPath = UnityEngine.Object.FindObjectOfType<AstarPath>();
            _originalSeeker = UnityEngine.Object.FindObjectOfType<Seeker>();
            _path = _originalPath;
            _seeker = _originalSeeker;
            if (_path == null)
            {
                _ownedPathRoot = new GameObject("Bannerlord arena pathfinding");
                // Adding the component while inactive defers its Awake until reactivation, so
                // scanOnStartup is already false by then.
                _ownedPathRoot.SetActive(false);
                _path = _ownedPathRoot.AddComponent<AstarPath>();
                _path.scanOnStartup = false;
                _ownedPathRoot.SetActive(true);
            }
            if (_seeker == null)
            {
                _ownedSeekerRoot = new GameObject("Bannerlord arena path modifiers");
                _seeker = _ownedSeekerRoot.AddComponent<Seeker>();
            }
            if (_seeker.GetComponent<FunnelModifier>() == null)
                _addedFunnel = _seeker.gameObject.AddComponent<FunnelModifier>();

            // Nodes are included so the original graphs come back scanned, without a rescan, when
            // restored.
            if (_originalPath != null) _originalGraphs = _path.data.SerializeGraphs(new Pathfinding.Serialization.SerializeSettings { nodes = true });
            if (_path.data.graphs != null)
                foreach (var graph in _path.data.graphs.Where(g => g != null).ToArray()) { _graphsReplaced = true; _path.data.RemoveGraph(graph); }
            // Set even when no graphs existed, so Dispose still clears the two graphs added below.
            _graphsReplaced = true;

            var graphs = new[] { (NavMeshGraph)_path.data.AddGraph(typeof(NavMeshGraph)), (NavMeshGraph)_path.data.AddGraph(typeof(NavMeshGraph)) };
            // Index 0 must be the ordinary graph and index 1 the large one, matching the naming
            // and report order below.
            if (graphs[0] == null || graphs[1] == null || graphs[0].graphIndex != 0 || graphs[1].graphIndex != 1)
                throw new InvalidOperationException("Could not allocate the arena navigation graphs.");
            for (int i = 0; i < 2; i++)
            {
                // With label "Arena" the first graph is named "Bannerlord arena — ordinary units".
                graphs[i].name = "Bannerlord " + _label.ToLowerInvariant() + (i == 0 ? " — ordinary units" : " — large units");
                graphs[i].offset = _origin;
                graphs[i].rotation = Vector3.zero;
                graphs[i].scale = 1f;
                // Do not let the NavMesh system cut its floor with the current swarm.
                graphs[i].enableNavmeshCutting = false;
                // Ordinary units get a small walkable margin; large units get a
                // larger one.
                float margin = i == 0 ? 0.8f : 2.0f;
                // A disc with rx 20 and rz 12 becomes 19.2 by 11.2 for ordinary units and 18 by 10
                // for large units.
                if (_walkable != null)
                {
                    Mesh floor = _walkable(margin);
                    if (floor == null) throw new InvalidOperationException(_label + " navigation has no walkable ground.");
                    _meshes.Add(floor);
                    graphs[i].sourceMesh = floor;
                }
                else
                    graphs[i].sourceMesh = Disc(_rx - margin, _rz - margin);
            }
            _path.Scan(graphs);
            // Either graph being empty aborts creation; the catch in Create then undoes
            // everything.
            if (graphs.Any(g => g.CountNodes() == 0)) throw new InvalidOperationException(_label + " navigation produced no walkable nodes.");
            // Every world's system is retargeted, and both the ordinary and large mesh flags are
            // raised.
            SetNativeReferences(_path, _seeker, true, true, false);
            Report = _label + " paths: " + graphs[0].CountNodes() + " ordinary / " + graphs[1].CountNodes() + " large nodes.";
        }

        /// <summary>A meshed disc: a centre fan and four concentric rings, each
        /// joined to the one inside it by a band of quads.</summary>
        private Mesh Disc(float rx, float rz)
        {
            // The mesh has 1 + 4×40 = 161 vertices and 40 + 3×40×2 = 280 triangles.
            const int ringsOuter = 4, verticesPerRing = 40;
            // Maps a ring (1 to 4) and offset to a vertex index after the centre; the modulo wraps
            // offset 40 back to 0, closing each ring, e.g. At(1,40) = 1 and At(2,0) = 41.
            int At(int ring, int offset) { return 1 + (ring - 1) * verticesPerRing + (offset % verticesPerRing); }
            var vertices = new List<Vector3> { Vector3.zero };
            const float pi = 3.14159265f;
            for (int ring = 1; ring <= ringsOuter; ring++)
            {
                for (int i = 0; i < verticesPerRing; i++)
                {
                    float angle = i * pi * 2f / verticesPerRing;
                    // Rings sit at 25, 50, 75 and 100 percent of the semi-axes.
                    float scale = ring / (float)ringsOuter;
                    // Sine drives x and cosine drives z, so offset 0 lies on the +z axis.
                    vertices.Add(new Vector3(Mathf.Sin(angle) * rx * scale, 0f, Mathf.Cos(angle) * rz * scale));
                }
            }
            var triangles = new List<int>();
            for (int i = 0; i < verticesPerRing; i++) { triangles.Add(0); triangles.Add(At(1, i)); triangles.Add(At(1, i + 1)); }
            for (int ring = 2; ring <= ringsOuter; ring++)
                for (int i = 0; i < verticesPerRing; i++)
                {
                    // Each quad is split along the innerA–outerB diagonal into two triangles wound
                    // the same way as the centre fan.
                    int innerA = At(ring - 1, i), innerB = At(ring - 1, i + 1), outerB = At(ring, i + 1), outerA = At(ring, i);
                    triangles.Add(innerA); triangles.Add(outerA); triangles.Add(outerB);
                    triangles.Add(innerA); triangles.Add(outerB); triangles.Add(innerB);
                }
            // Registered so Dispose destroys it.
            var mesh = new Mesh { name = "Bannerlord arena walkable floor " + rx.ToString("0.0") + " x " + rz.ToString("0.0"), vertices = vertices.ToArray(), triangles = triangles.ToArray() };
            mesh.RecalculateBounds();
            _meshes.Add(mesh);
            return mesh;
        }

        /// <summary>
        /// With ownedOnly, only systems whose path field still holds this instance's path object
        /// are changed, leaving systems retargeted elsewhere untouched.
        /// </summary>
        private void SetNativeReferences(AstarPath path, Seeker seeker, bool hasMesh, bool hasLarge, bool ownedOnly)
        {
            foreach (var world in Unity.Entities.World.AllWorlds)
            {
                if (!world.IsCreated) continue;
                var system = world.GetExistingManager<Landfall.TABS.AI.Systems.CalculateNavPathSystem>();
                if (system == null || (ownedOnly && NativePath.GetValue(system) != (object)_path)) continue;
                NativePath.SetValue(system, path);
                NativeSeeker.SetValue(system, seeker);
                NativeHasMesh.SetValue(system, hasMesh);
                NativeHasLargeMesh.SetValue(system, hasLarge);
            }
        }

        public void Dispose()
        {
            // Repeated calls do nothing.
            if (_disposed) return;
            _disposed = true;
            try
            {
                // Graphs are touched only if this path object is still the active one and Prepare
                // got as far as replacing graphs.
                if (_path != null && AstarPath.active == _path && _graphsReplaced)
                {
                    // Pending work items are finished before the graph set is swapped.
                    _path.FlushWorkItems();
                    if (_originalPath != null && _originalGraphs != null) _path.data.DeserializeGraphs(_originalGraphs);
                    else if (_path.data.graphs != null)
                        foreach (var graph in _path.data.graphs.Where(g => g != null).ToArray()) _path.data.RemoveGraph(graph);
                }
                // The fields can be null when Prepare failed its first check, so restoration is
                // skipped then.
                if (NativePath != null && NativeSeeker != null && NativeHasMesh != null && NativeHasLargeMesh != null)
                    SetNativeReferences(_originalPath, _originalSeeker, _originalPath != null, _originalPath != null && _originalPath.data.graphs != null && _originalPath.data.graphs.Length > 1, true);
            }
            catch (Exception exception)
            {
                // Failures are logged rather than thrown, so Dispose never throws from
                // restoration.
                Debug.LogError("[Bannerlord arena] Navigation restoration failed: " + exception);
            }
            finally
            {
                // Destroy is deferred, so the funnel is disabled at once to stop it acting on
                // paths in the meantime.
                if (_addedFunnel != null) { _addedFunnel.enabled = false; UnityEngine.Object.Destroy(_addedFunnel); }
                if (_ownedSeekerRoot != null) UnityEngine.Object.Destroy(_ownedSeekerRoot);
                if (_ownedPathRoot != null) UnityEngine.Object.Destroy(_ownedPathRoot);
                // This includes meshes returned by the walkable callback, so this instance owns
                // those once created.
                foreach (var mesh in _meshes) if (mesh != null) UnityEngine.Object.Destroy(mesh);
                _meshes.Clear();
            }
        }
    }
}
