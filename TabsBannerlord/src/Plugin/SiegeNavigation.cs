/*
 * Builds two navmesh graphs over the siege arena, one for ordinary units and one for large units,
 * and installs them in the scene's A* path object or in a private one. Create runs Prepare, which
 * goes through BuildMesh and BuildWalkableSurface, scans the graphs, then ClassifyNodes and
 * OneWayClimbs, sets climb penalties, runs ValidateRoutes, sets the starting link states and calls
 * RefreshNativeSystems. Triangles are grouped by link id, and SetLink switches the gate, ladder
 * and tower nodes between walkable and blocked. The runtime queries TryWaypoint, Reachable,
 * IsWalkable and SurfaceHeight read both the scanned graphs and the same patch geometry the meshes
 * came from. Dispose restores the borrowed graphs and native references and destroys every object
 * this instance created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS.AI.Systems;
using Pathfinding;
using Pathfinding.Serialization;
using TabsBannerlord.SiegePresentation;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
// Siege navigation: one navmesh graph for ordinary units and one for large
// units, built from rectangles over the arena. The gate, ladders and towers
// are links whose nodes can be opened and closed.
    internal sealed class SiegeNavigation : IDisposable
    {
        /// <summary>
        /// World position of the arena's local origin. Every patch, obstacle and lane rectangle is
        /// in coordinates relative to it.
        /// </summary>
        private readonly Vector3 _origin;
        private readonly SiegeNavLayout _layout;

		/// <summary>
		/// The AstarPath and Seeker that all graph and path calls use. They are either the scene's
		/// own or ones created in Prepare.
		/// </summary>
		private AstarPath _path;
		private Seeker _seeker;
		/// <summary>
		/// The scene's own AstarPath and Seeker, or null if the scene had none. Dispose hands these
		/// back to the native systems.
		/// </summary>
		private AstarPath _originalPath;
		private Seeker _originalSeeker;
		/// <summary>
		/// Created only when the scene had no AstarPath or Seeker. Dispose destroys them.
		/// </summary>
		private GameObject _ownedPathRoot;
		private GameObject _ownedSeekerRoot;
		/// <summary>
		/// Set only when Prepare added the funnel, so Dispose never removes a funnel that was
		/// already there.
		/// </summary>
		private FunnelModifier _addedFunnel;
		/// <summary>
		/// Serialized node data of the borrowed AstarPath's graphs. Dispose deserializes it back.
		/// </summary>
		private byte[] _originalGraphs;
		/// <summary>
		/// Index 0 is the ordinary-unit graph and index 1 the large-unit graph. The native system
		/// and the graphMask bits both depend on this order.
		/// </summary>
		private NavMeshGraph[] _graphs;
		/// <summary>
		/// Meshes created by BuildMesh. Dispose destroys them.
		/// </summary>
		private readonly List<Mesh> _meshes = new List<Mesh>();
		/// <summary>
		/// Last requested state of each link. A link with no entry counts as open (see IsOpen).
		/// </summary>
		private readonly Dictionary<int, bool> _linkOpen = new Dictionary<int, bool>();
		/// <summary>
		/// One map per graph, from link id to the nodes whose triangle centroids fell on that link.
		/// Static ground (link 0) is never stored.
		/// </summary>
		private readonly Dictionary<int, List<GraphNode>>[] _linkNodes = new[]
		{
			new Dictionary<int, List<GraphNode>>(),
			new Dictionary<int, List<GraphNode>>(),
		};
		/// <summary>
		/// Link id to the climb nodes that are entered from lower, non-climb nodes. Only these
		/// nodes receive the climb penalty.
		/// </summary>
		private readonly Dictionary<int, List<GraphNode>> _climbEntries = new Dictionary<int, List<GraphNode>>();
		private bool _disposed;
		/// <summary>
		/// Set before any graph is removed, so Dispose restores graphs even if Prepare failed
		/// partway.
		/// </summary>
		private bool _graphsReplaced;

		public string Report { get; private set; } = "";
		/// <summary>
		/// Set by the caller before Dispose when the scene is unloading. Dispose then skips graph
		/// restoration and only repoints the native systems and destroys objects.
		/// </summary>
		public bool SceneClosing;
		public List<string> RouteWarnings { get; private set; } = new List<string>();

		/// <summary>
		/// BuildMesh throws when a mesh has more vertices than this.
		/// </summary>
		internal const int MaxTileVertices = 4095;
		/// <summary>
		/// Tag given to ladder and tower-shaft nodes. TryWaypoint's tag mask -3 clears bit 1, which
		/// excludes exactly this tag.
		/// </summary>
		public const uint ClimbTag = 1;
		/// <summary>
		/// In metres. SetClimbPenalty multiplies it by 1000, so the default entry penalty is 15000.
		/// </summary>
		public const float ClimbPenalty = 15f;
		/// <summary>
		/// Longest side allowed for a merged mesh cell. It is also the largest clearance
		/// BuildWalkableSurface accepts.
		/// </summary>
		internal const float MaxCell = 6f;
		/// <summary>
		/// Private fields of the native path system, reached by reflection. Each is null if the
		/// field is absent, and Prepare then refuses to run.
		/// </summary>
		private static readonly FieldInfo NativePath = AccessTools.Field(
		    typeof(CalculateNavPathSystem), "m_pathObject");
		private static readonly FieldInfo NativeSeeker = AccessTools.Field(
		    typeof(CalculateNavPathSystem), "m_seeker");
		private static readonly FieldInfo NativeHasMesh = AccessTools.Field(
		    typeof(CalculateNavPathSystem), "m_hasNavmesh");
		private static readonly FieldInfo NativeHasLargeMesh = AccessTools.Field(
		    typeof(CalculateNavPathSystem), "m_hasLargeUnitNavmesh");

		private SiegeNavigation(Vector3 origin, SiegeNavLayout layout)
		{
			_origin = origin;
			_layout = layout;
		}

		/// <summary>
		/// Rejects a NaN or infinite origin. If Prepare throws, Dispose runs first so borrowed
		/// graphs and native references are put back, and then the exception is rethrown.
		/// </summary>
		public static SiegeNavigation Create(Vector3 origin, SiegeNavLayout layout)
		{
			if (!Finite(origin.x) || !Finite(origin.y) || !Finite(origin.z))
				throw new ArgumentException("Invalid siege arena origin.", nameof(origin));
			var result = new SiegeNavigation(origin, layout ?? new SiegeNavLayout());
			try
			{
				result.Prepare();
				return result;
			}
			catch
			{
				result.Dispose();
				throw;
			}
		}

		private void Prepare()
		{
			// All four reflected fields must exist. Otherwise nothing is borrowed or changed.
			if (NativePath == null || NativeSeeker == null || NativeHasMesh == null ||
			    NativeHasLargeMesh == null)
			{
				throw new InvalidOperationException(
				    "The installed TABS pathfinding API is not supported.");
			}

			// Borrow the scene's AstarPath and Seeker when there are any;
			// otherwise create private ones.
			_originalPath = UnityEngine.Object.FindObjectOfType<AstarPath>();
			_originalSeeker = UnityEngine.Object.FindObjectOfType<Seeker>();
			_path = _originalPath;
			_seeker = _originalSeeker;
			if (_path == null)
			{
				// The object starts inactive so that scanOnStartup is already false when Unity
				// runs the component's Awake on activation.
				_ownedPathRoot = new GameObject("Bannerlord siege pathfinding");
				_ownedPathRoot.SetActive(false);
				_path = _ownedPathRoot.AddComponent<AstarPath>();
				_path.scanOnStartup = false;
				_ownedPathRoot.SetActive(true);
			}
			if (_seeker == null)
			{
				_ownedSeekerRoot = new GameObject("Bannerlord siege path modifiers");
				_seeker = _ownedSeekerRoot.AddComponent<Seeker>();
			}
			// The seeker needs a funnel. Add one only if it has none, and
			// remove exactly that instance on dispose.
			if (_seeker.GetComponent<FunnelModifier>() == null)
				_addedFunnel = _seeker.gameObject.AddComponent<FunnelModifier>();

			// With a borrowed AstarPath, save its graphs so they can be
			// restored on dispose. The native path system expects graph 0 for
			// ordinary units and graph 1 for large units.
			if (_originalPath != null)
			{
				_originalGraphs = _path.data.SerializeGraphs(
				    new SerializeSettings { nodes = true });
			}
			if (_path.data.graphs != null)
			{
				// Each graph is removed one at a time from a copied array. The flag is set before
				// the first removal so a failure still leads to restoration.
				foreach (var graph in _path.data.graphs.Where(g => g != null).ToArray())
				{
					_graphsReplaced = true;
					_path.data.RemoveGraph(graph);
				}
			}
			_graphsReplaced = true;
			// The two graphs are added to an emptied graph list, so they are expected to receive
			// indices 0 and 1. This is checked next.
			_graphs = new[]
			{
				(NavMeshGraph)_path.data.AddGraph(typeof(NavMeshGraph)),
				(NavMeshGraph)_path.data.AddGraph(typeof(NavMeshGraph)),
			};
			if (_graphs[0] == null || _graphs[1] == null ||
			    _graphs[0].graphIndex != 0 || _graphs[1].graphIndex != 1)
			{
				throw new InvalidOperationException(
				    "Could not allocate both native siege navigation graphs.");
			}
			_graphs[0].name = "Bannerlord siege — ordinary units";
			_graphs[1].name = "Bannerlord siege — large units";

			var builtTags = new int[2][];
			for (var i = 0; i < 2; i++)
			{
				var graph = _graphs[i];
				graph.offset = _origin;
				graph.rotation = Vector3.zero;
				graph.scale = 1f;
				graph.enableNavmeshCutting = false;
				// Ordinary units use a clearance of 1 m with every patch. Large units use 3 m with
				// the ground patch only.
				graph.sourceMesh = BuildMesh(i == 0 ? 1f : 3f, i == 1, out builtTags[i]);
			}
			// Both graphs are scanned from their source meshes in one call. A graph with zero
			// nodes means the layout left nothing walkable.
			_path.Scan(_graphs);
			if (_graphs.Any(g => g.CountNodes() == 0))
				throw new InvalidOperationException("Siege navigation produced no walkable nodes.");
			// Node classification must come before OneWayClimbs, which depends on the climb tags
			// and the link lists filled here.
			for (var i = 0; i < 2; i++) ClassifyNodes(i, builtTags[i]);
			OneWayClimbs();

			// Every climb entry starts with the default climb penalty.
			foreach (var link in _climbEntries.Keys.ToList())
				SetClimbPenalty(link, ClimbPenalty);
			_path.FlushWorkItems();
			// Routes are checked before the links below are closed. Every node is still walkable
			// at that point, so the check covers the gate, ladders and towers as if open.
			ValidateRoutes();
			// Start with the gate, ladders and tower links closed and the
			// tower footprints open.
			SetLink(Links.Gate, false);
			for (var i = 0; i < SiegeLayout.LadderXs.Length; i++)
				SetLink(Links.LadderOf(i), false);
			foreach (var side in new[] { -1, 1 })
			{
				SetLink(Links.TowerLinkOf(side), false);
				SetLink(Links.TowerFootprintOf(side), true);
			}
			RefreshNativeSystems();
			// Ladder links are counted as keys in [Links.Ladder, Links.TowerLink), and tower links
			// as keys in [Links.TowerLink, Links.TowerFootprint), both in graph 0 only.
			Report = $"Siege paths: {_graphs[0].CountNodes()} ordinary / " +
			    $"{_graphs[1].CountNodes()} large nodes; " +
			    $"{_linkNodes[0].Count(kv => kv.Key is >= Links.Ladder and < Links.TowerLink)} ladder and " +
			    $"{_linkNodes[0].Count(kv => kv.Key is >= Links.TowerLink and < Links.TowerFootprint)} tower links; " +
			    $"climbs one way ({ClimbCuts} connections down cut, {_climbEntries.Sum(kv => kv.Value.Count)} entry nodes)." +
			    (RouteWarnings.Count == 0
			         ? " Route checks passed."
			         : $" Route warnings: {RouteWarnings.Count} (see log).");
		}

		/// <summary>
		/// Builds the local-space surface for one clearance and turns it into a Unity mesh. The
		/// graph's offset places that mesh at the origin.
		/// </summary>
		private Mesh BuildMesh(float clearance, bool large, out int[] tags)
		{
			BuildWalkableSurface(clearance, large, _layout,
			    out var vertices, out var indices, out tags);
		    if (vertices.Length > MaxTileVertices)
		        throw new InvalidOperationException(
		            $"Siege navigation mesh has {vertices.Length} vertices; the native limit is " +
		            $"{MaxTileVertices}.");
			var mesh = new Mesh { name = "Bannerlord siege walkable surface " + clearance };
		    if (vertices.Length > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
			// The mesh is recorded before its data is assigned, so Dispose destroys it even if an
			// assignment throws.
			_meshes.Add(mesh);
			mesh.vertices = vertices;
			mesh.triangles = indices;
			mesh.RecalculateBounds();
		    return mesh;
		}

		/// <summary>
		/// Packs a position into one key after rounding each coordinate to a 0.05 step and
		/// offsetting it. Positions that round to the same step share a key and therefore a vertex.
		/// Example: (1, 0, 2) gives x 100020, y 10000 and z 100040, so the key is 100020·10^10 +
		/// 10000·10^6 + 100040.
		/// </summary>
		private static long CentroidKey(Vector3 local) =>
		    (Mathf.RoundToInt(local.x * 20) + 100000L) * 10000000000L +
		    (Mathf.RoundToInt(local.y * 20) + 10000L) * 1000000L +
		    (Mathf.RoundToInt(local.z * 20) + 100000);

		/// <summary>
		/// Each triangle's centroid is matched against patches rebuilt with the same clearance and
		/// large flag as the mesh, so each centroid falls inside the patch its triangle came from.
		/// </summary>
		private void ClassifyNodes(int graphIndex, int[] tags)
		{
			var clearance = graphIndex == 0 ? 1f : 3f;
			var patches = Patches(clearance, graphIndex == 1, _layout).ToList();
			var lists = _linkNodes[graphIndex];
			_graphs[graphIndex].GetNodes(node =>
			{
				// Nodes are read as triangles, and any other shape is skipped. The centroid is
				// converted back to arena-local space by subtracting the origin.
				if (node is not MeshNode mesh || mesh.GetVertexCount() != 3) return;
				var c = ((Vector3)mesh.GetVertex(0) + (Vector3)mesh.GetVertex(1) +
				    (Vector3)mesh.GetVertex(2)) / 3f - _origin;
				var link = LinkAt(patches, c, clearance, _layout, out var level);
				// The climb tag depends only on the level, so a climb triangle is tagged even when
				// its link is 0.
				if (level is Level.Ladder or Level.TowerShaft) node.Tag = ClimbTag;
				if (link == 0) return;
				if (!lists.TryGetValue(link, out var nodes))
					lists[link] = nodes = new List<GraphNode>();
				nodes.Add(node);
			});
		}

		// Climbs are one way: connections that step down onto a climb node
		// are cut. Climb nodes entered from below are recorded with their
		// link so the penalty of that climb can be set. The cuts run as an
		// A* work item so the graph is not changed while it is searched.
		private void OneWayClimbs()
		{
			// Reverse index from node to link across both graphs. Entry nodes with no link are not
			// recorded.
			var linkOf = new Dictionary<GraphNode, int>();
			foreach (var a in _linkNodes) foreach (var l in a)
				foreach (var n in l.Value) linkOf[n] = l.Key;
			var cuts = new List<KeyValuePair<GraphNode, GraphNode>>();
			var entries = new HashSet<GraphNode>();
			foreach (var graph in _graphs)
				graph.GetNodes(node => node.GetConnections(other =>
				{
					// Only connections that lead into a climb node matter. GetConnections visits
					// the outgoing edges of node.
					if (other.Tag != ClimbTag) return;
					// This is the rise from node to other, in the graph's integer position units,
					// where 1000 is one metre. The threshold of 100 is therefore 0.1 m. A negative
					// rise means stepping down onto the climb, and that edge is cut. A positive
					// rise from a non-climb node makes other an entry point.
					var drop = other.position.y - node.position.y;
					if (drop < -100)
						cuts.Add(new KeyValuePair<GraphNode, GraphNode>(node, other));
					else if (drop > 100 && node.Tag != ClimbTag)
						entries.Add(other);
				}));
			// Only the edge from node to other is removed. The reverse connection from the climb
			// back up stays, so units can still leave the climb at its top.
			_path.AddWorkItem(new AstarWorkItem(() =>
			{
				foreach (var edge in cuts) edge.Key.RemoveConnection(edge.Value);
			}));
			// The cuts are applied at once, so the entry bookkeeping and the penalties that follow
			// see the final connections.
			_path.FlushWorkItems();
			foreach (var node in entries)
			{
				if (!linkOf.TryGetValue(node, out var link)) continue;
				if (!_climbEntries.TryGetValue(link, out var nodes))
					_climbEntries[link] = nodes = new List<GraphNode>();
				nodes.Add(node);
			}
			ClimbCuts = cuts.Count;
		}

		public int ClimbCuts { get; private set; }

		/// <summary>
		/// Does nothing after Dispose or for a link with no recorded entries. The work item is
		/// queued but not flushed here. Prepare flushes after setting defaults, and later calls
		/// take effect at the next work-item update.
		/// </summary>
		public void SetClimbPenalty(int link, float metres)
		{
			if (_disposed || !_climbEntries.TryGetValue(link, out var nodes)) return;
			// Metres become penalty units at 1000 per metre and are clamped to 0..1000000. For
			// example, 15 gives 15000, and -2 gives 0.
			var penalty = (uint)Mathf.Clamp(metres * 1000f, 0, 1000000);
			_path.AddWorkItem(new AstarWorkItem(() =>
			{
				foreach (var node in nodes)
					if (!node.Destroyed) node.Penalty = penalty;
			}));
		}

		private static int LinkAt(List<Patch> patches, Vector3 local,
		    float clearance, SiegeNavLayout layout)
			=> LinkAt(patches, local, clearance, layout, out _);

		/// <summary>
		/// Returns the link of the first patch, in Patches order, that contains the point in x–z
		/// and whose height is within tolerance of its y. The ground patch comes first and covers
		/// the whole arena, so a point near ground height resolves to a ground link before any
		/// raised patch is tried. Level stays Ground when no raised patch matches.
		/// </summary>
		private static int LinkAt(List<Patch> patches, Vector3 local,
		    float clearance, SiegeNavLayout layout, out Level level)
		{
			level = Level.Ground;
			foreach (var patch in patches)
			{
				if (!patch.Area.Contains(local.x, local.z)) continue;
				// Ladder and tower-shaft patches accept a vertical distance of up to 2.5 m. Every
				// other patch accepts 0.35 m.
				var tolerance = patch.Level is Level.Ladder or Level.TowerShaft
				    ? 2.5f
				    : .35f;
				if (Math.Abs(Height(patch, local.x, local.z) - local.y) > tolerance) continue;
				// Ground points take their link from GroundLink, which returns gate, tower
				// footprint or static, instead of from the patch's own link.
				if (patch.Level == Level.Ground)
				{
					if (local.y >= .35f) continue;
					return GroundLink(local.x, local.z, clearance, layout);
				}
				level = patch.Level;
				return patch.Link;
			}
			return 0;
		}

		/// <summary>
		/// Unknown links, including Links.Static, count as open.
		/// </summary>
		public bool IsOpen(int link) =>
		    !_linkOpen.TryGetValue(link, out var open) || open;

		/// <summary>
		/// Throws after Dispose. Repeating the current state does nothing. The state is recorded
		/// even for a link with no nodes, which affects IsOpen, IsWalkable and SurfaceHeight.
		/// </summary>
		public void SetLink(int link, bool open)
		{
			if (_disposed) throw new ObjectDisposedException(nameof(SiegeNavigation));
		    if (_linkOpen.TryGetValue(link, out var current) && current == open) return;
		    _linkOpen[link] = open;
			var nodes = new List<GraphNode>();
			foreach (var graphLinks in _linkNodes)
				if (graphLinks.TryGetValue(link, out var graphNodes)) nodes.AddRange(graphNodes);
			// The state change is applied to the matching nodes in both graphs. The flush makes
			// the next path query see it.
			if (nodes.Count == 0) return;
			_path.AddWorkItem(new AstarWorkItem(() =>
			{
				foreach (var node in nodes)
					if (!node.Destroyed) node.Walkable = open;
			}));
			_path.FlushWorkItems();
		}

		public bool GateOpen => IsOpen(Links.Gate);

		public void SetGateOpen(bool open) => SetLink(Links.Gate, open);

		/// <summary>
		/// The index is added to Links.Ladder with no range check.
		/// </summary>
		public void SetLadderRaised(int index, bool raised) =>
		    SetLink(Links.LadderOf(index), raised);

		public void SetTowerDocked(int side, bool docked)
		{
			SetLink(Links.TowerLinkOf(side), docked);
			// The ground under a docked tower is closed; it opens again when
			// the tower is not docked.
			SetLink(Links.TowerFootprintOf(side), !docked);
		}

		// Points the native path systems at this navigation's graphs and seeker.
		public void RefreshNativeSystems()
		{
			// ownedOnly is false, so every existing CalculateNavPathSystem is pointed at this
			// instance, with both navmesh flags set to true.
			if (_disposed || _path == null || _seeker == null) return;
			SetNativeReferences(_path, _seeker, true, true, false);
		}

		/// <summary>
		/// On failure, waypoint is from. Both points are first snapped to the patch surface nearest
		/// their own height, so only x and z need to be finite.
		/// </summary>
		public bool TryWaypoint(Vector3 from, Vector3 goal, bool large, out Vector3 waypoint)
		{
			waypoint = from;
			if (_disposed || _path == null || _graphs == null || !Finite(from.x) ||
			    !Finite(from.z) || !Finite(goal.x) || !Finite(goal.z)) return false;
			from.y = SurfaceHeight(from);
			goal.y = SurfaceHeight(goal);
			var index = large ? 1 : 0;
			// A direct move is used only when the two heights differ by less than 1.2 m, both
			// points are on or both off the ground level (within 0.1 m of the origin), and the
			// graph linecast finds nothing in the way. Example: from on the ground and goal on the
			// wall-walk at 8 m gives a difference of 8 m, so the pathfinder is used.
			if (Math.Abs(from.y - goal.y) < 1.2f &&
			    (Math.Abs(from.y - _origin.y) < .1f) == (Math.Abs(goal.y - _origin.y) < .1f) &&
			    !_graphs[index].Linecast(from, goal))
			{
				waypoint = goal;
				return true;
			}
			// Above the ground, first try a route that avoids climb nodes. If
			// there is none, route on only when standing on a climb.
			if (from.y - _origin.y > 1.5f)
			{
				// A tag mask of -3 enables every tag except ClimbTag, so this finds a route off
				// the height that avoids ladders and shafts.
				if (TryRoute(from, goal, index, -3, out waypoint)) return true;
				var constraint = new NNConstraint
				{
					graphMask = 1 << index,
					constrainWalkability = true,
					walkable = true,
				};
				var start = _path.GetNearest(from, constraint).node;
				// Standing off the ground but not on a climb node, with no climb-free route, gives
				// no waypoint at all.
				if (start == null || start.Tag != ClimbTag) return false;
			}
			// A tag mask of -1 enables every tag, climbs included.
			return TryRoute(from, goal, index, -1, out waypoint);
		}

		/// <summary>
		/// Runs one path synchronously and returns the furthest useful point along it. The path is
		/// claimed and released so the pool can reuse it.
		/// </summary>
		private bool TryRoute(Vector3 from, Vector3 goal, int index, int tags,
		    out Vector3 waypoint)
		{
			waypoint = from;
			var path = ABPath.Construct(from, goal, null);
			path.Claim(this);
			try
			{
				path.nnConstraint = new NNConstraint
				{
					graphMask = 1 << index,
					constrainWalkability = true,
					walkable = true,
				};
				path.enabledTags = tags;
				AstarPath.StartPath(path, false);
				// Blocks the caller until the path is done, so this method can return its result
				// directly.
				AstarPath.BlockUntilCalculated(path);
				if (path.error || path.CompleteState != PathCompleteState.Complete)
					return false;
				// The seeker's modifiers, including the funnel ensured in Prepare, straighten the
				// corner list before it is read.
				_seeker.PostProcess(path);
				if (path.vectorPath == null || path.vectorPath.Count == 0) return false;
				// vectorPath[0] is the start, so [1] is the first point to head for. Example: with
				// points at heights 0, 0, 0 and 4 and a clear line, the loop advances to index 2
				// and stops at index 3 because its height differs by more than 0.6 m.
				waypoint = path.vectorPath.Count > 1 ? path.vectorPath[1] : path.vectorPath[0];
				// Skip ahead to the furthest point that stays level with the
				// start and can be reached in a straight line.
				for (var i = 2; i < path.vectorPath.Count; i++)
				{
					if (Math.Abs(path.vectorPath[i].y - from.y) > .6f ||
					    _graphs[index].Linecast(from, path.vectorPath[i])) break;
					waypoint = path.vectorPath[i];
				}
				return true;
			}
			finally
			{
				path.Release(this, false);
			}
		}

		public bool Reachable(Vector3 from, Vector3 goal, bool large)
			=> Reachable(from, goal, large, out _);

		/// <summary>
		/// A path only counts as reaching the goal if it completes, ends on its end node, and its
		/// end point lies within 3 m of the goal (squared distance under 9). Nearest-node snapping
		/// alone is not enough.
		/// </summary>
		private bool Reachable(Vector3 from, Vector3 goal, bool large, out string detail)
		{
			detail = "";
			if (_disposed || _graphs == null) { detail = "navigation disposed"; return false; }
			var path = ABPath.Construct(from, goal, null);
			path.Claim(this);
			try
			{
				path.nnConstraint = new NNConstraint
				{
					graphMask = 1 << (large ? 1 : 0),
					constrainWalkability = true,
					walkable = true,
				};
				AstarPath.StartPath(path, false);
				AstarPath.BlockUntilCalculated(path);
				var ok = !path.error && path.CompleteState == PathCompleteState.Complete &&
				    path.path != null && path.path.Count > 0 &&
				    path.path[path.path.Count - 1] == path.endNode &&
				    (path.endPoint - goal).sqrMagnitude < 9f;
				// The failure detail shows positions relative to the origin. ValidateRoutes writes
				// it into its warnings.
				if (!ok) detail = $"error={path.error} state={path.CompleteState} nodes={path.path?.Count ?? 0} end={path.endPoint - _origin} goal={goal - _origin} log={path.errorLog}";
				return ok;
			}
			finally
			{
				path.Release(this, false);
			}
		}
		public bool IsWalkable(Vector3 world, float clearance = 1f)
		{
			var local = world - _origin;
			if (!Finite(local.x) || !Finite(local.y) || !Finite(local.z) ||
			    !Finite(clearance) || clearance < 0f) return false;
			var best = float.MaxValue;
			var walkable = false;
			// Clearances of 2.5 m and above use only the ground patch. A clearance of 0 is raised
			// to 0.01 for the ground bounds but is still used as given for obstacles and ground
			// links.
			foreach (var patch in Patches(Math.Max(clearance, .01f), clearance >= 2.5f, _layout))
			{
				// Patches on a closed link are skipped.
				if (!patch.Area.Contains(local.x, local.z) || patch.Link != 0 && !IsOpen(patch.Link)) continue;
				var height = Height(patch, local.x, local.z);
				var distance = Math.Abs(local.y - height);
				// Of the patches within 2 m vertically, the one nearest in height decides. A
				// raised patch is walkable outright. A ground point must also be clear of
				// obstacles and on an open ground link.
				if (distance > 2f || distance >= best) continue;
				best = distance;
				walkable = patch.Level != Level.Ground || !Blocked(local.x, local.z, clearance, _layout) &&
				    IsOpen(GroundLink(local.x, local.z, clearance, _layout));
			}
			return walkable;
		}

		public float SurfaceHeight(Vector3 world)
		{
			var local = world - _origin;
			var height = 0f;
			var distance = float.MaxValue;
			// All patches at minimum clearance. Raised patches on closed links are skipped, but
			// the ground patch has link 0 and is never skipped.
			foreach (var patch in Patches(.01f, false, _layout))
			{
				if (!patch.Area.Contains(local.x, local.z) ||
				    patch.Link != 0 && patch.Level != Level.Ground && !IsOpen(patch.Link)) continue;
				var value = Height(patch, local.x, local.z);
				if (Math.Abs(local.y - value) >= distance) continue;
				distance = Math.Abs(local.y - value);
				height = value;
			}
			// Outside every patch, the height stays 0 and the origin's y is returned. Example: at
			// y = 7 over an open ladder where the ramp is at 4, the ladder wins (distance 3
			// against 7 for the ground). If that ladder is closed, the result is the ground.
			return _origin.y + height;
		}

		// Deployment ground is flat only outside the lanes the siege engines use.
		public bool IsFlatDeploymentGround(Vector3 world, float radius) =>
		    FlatDeploymentGround(world.x - _origin.x, world.z - _origin.z, radius, _layout);

		/// <summary>
		/// Returns false for non-finite input, a negative radius, or a point inside any engine lane
		/// grown by the radius.
		/// </summary>
		internal static bool FlatDeploymentGround(float x, float z, float radius,
		    SiegeNavLayout layout)
		{
			if (!Finite(x) || !Finite(z) || !Finite(radius) || radius < 0f) return false;
			foreach (var lane in EngineLanes(layout))
				if (lane.Expanded(radius).Contains(x, z)) return false;
			return true;
		}

		// The lanes of the siege engines in arena coordinates: the centre lane
		// and one lane for each tower.
		internal static IEnumerable<SiegeRect> EngineLanes(SiegeNavLayout layout)
		{
			// The centre lane spans x ±3.4 and z from -73.7 to -4. Tower lanes are added only for
			// sides that have a tower.
			yield return new SiegeRect(-3.4f, 3.4f, -73.7f, -4f);
			foreach (var side in new[] { -1, 1 })
				if (layout.HasTower(side))
				{
					var x = SiegeLayout.TowerLaneX(side);
					yield return new SiegeRect(x - 3.5f - 1.5f, x + 3.5f + 1.5f,
					    -71f, -4f);
				}
		}

		/// <summary>
		/// Surface height of a patch at a local x, z. The ladder rises linearly from 0 at z = -5.7
		/// to 8 at z = -2.5 and stays at 8 up to the wall. The tower shaft rises from 0 at its
		/// Param z to 8, 2.8 m further along. Stairs are left to SiegeLayout.StairHeight.
		/// </summary>
		private static float Height(Patch patch, float x, float z) =>
		    patch.Level switch
		    {
		        Level.Walk => 8f,
		        Level.Stair => SiegeLayout.StairHeight(z),
		        Level.Ladder => z < -2.5f
		            ? 8f * Mathf.Clamp01((z + 5.7f) / (5.7f - 2.5f))
		            : 8f,
		        Level.TowerShaft => 8f *
		            Mathf.Clamp01((z - patch.Param) / 2.8f),
		        Level.TowerDeck => 8f,
		        _ => 0f,
		    };

		/// <summary>
		/// Order matters: LinkAt returns the first patch that matches, so the ground patch must
		/// come first.
		/// </summary>
		private static IEnumerable<Patch> Patches(float clearance, bool large,
		    SiegeNavLayout layout)
		{
			// The arena bounds are shrunk by the clearance on every side. At clearance 1 this
			// gives x -81..81 and z -95..87.
			yield return new Patch
			{
				Area = new SiegeRect(
			        -82f + clearance,
			        82f - clearance,
			        -96f + clearance,
			        88f - clearance),
				Level = Level.Ground,
			};
			// Large units only use the ground.
			if (large) yield break;
			// Wall-walk patches are inset 1.2 m at each end of every curtain span and run from z
			// -1 to 1.9. They do not depend on clearance.
			foreach (var span in SiegeLayout.CurtainSpans(layout.LeftBreach, layout.RightBreach))
				yield return new Patch
				{
				    Area = new SiegeRect(span.x + 1.2f, span.y - 1.2f, -1f, 1.9f),
				    Level = Level.Walk,
				};
			// Each stair patch is 2 m wide around its x and runs from z 1.9 to 20.5.
			foreach (var x in SiegeLayout.StairXs)
				yield return new Patch
				{
					Area = new SiegeRect(
						x - 1.9f + .9f,
						x + 1.9f - .9f,
						1.9f,
						20.5f),
					Level = Level.Stair,
				};
			// Each ladder is a ramp up to the wall-walk on its own link.
			for (var i = 0; i < SiegeLayout.LadderXs.Length; i++)
				yield return new Patch
			{
				Area = new SiegeRect(SiegeLayout.LadderXs[i] - .6f,
				    SiegeLayout.LadderXs[i] + .6f, -5.7f, -1f),
				Level = Level.Ladder,
				Link = Links.LadderOf(i),
			};
			// Each tower has a climbing shaft at its rear and a deck that
			// leads onto the wall, both on the tower's link.
			foreach (var side in new[] { -1, 1 })
				if (layout.HasTower(side))
				{
					var x = SiegeLayout.TowerLaneX(side);
					// The shaft starts 2 m behind rear, and Param holds that start so Height ramps
					// across the full 2.8 m depth of the shaft.
					var rear = -9.75f;
					yield return new Patch
					{
						Area = new SiegeRect(x - 1.2f, x + 1.2f, rear - 2f, rear + .8f),
						Level = Level.TowerShaft, Param = rear - 2f,
					    Link = Links.TowerLinkOf(side),
					};
					yield return new Patch
					{
						Area = new SiegeRect(x - 2.4f, x + 2.4f, rear + .8f, -1f),
						Level = Level.TowerDeck, Link = Links.TowerLinkOf(side),
					};
				}
		}

		/// <summary>
		/// True when any clearance-grown ground obstacle contains the point.
		/// </summary>
		private static bool Blocked(float x, float z, float clearance,
		    SiegeNavLayout layout)
		{
			foreach (var rect in GroundObstacles(clearance, layout))
				if (rect.Contains(x, z)) return true;
			return false;
		}

		// Ground obstacles expanded by the clearance: the fortress, breach
		// rubble, the stairs and the buildings of the layout's style.
		private static IEnumerable<SiegeRect> GroundObstacles(float clearance,
		    SiegeNavLayout layout)
		{
			foreach (var rect in SiegeLayout.FortressObstacles(true,
			    layout.LeftBreach, layout.RightBreach))
				yield return rect.Expanded(clearance);
			foreach (var side in new[] { -1, 1 })
				if (layout.HasBreach(side))
					foreach (var rubble in SiegeLayout.BreachRubble(side))
						yield return rubble.Expanded(clearance);
			// Stair obstacles are grown by the clearance on both sides in x and on their low-z
			// side, but not past their high-z edge.
			foreach (var x in SiegeLayout.StairXs)
			{
				var stair = SiegeLayout.StairRect(x);
				yield return new SiegeRect(stair.MinX - clearance, stair.MaxX + clearance,
				    stair.MinZ - clearance, stair.MaxZ);
			}
			foreach (var building in SiegeLayout.Buildings(layout.Style))
				yield return building.Rect.Expanded(clearance);
		}

		// The link of a ground cell: the gate leaf, a tower footprint or static.
		private static int GroundLink(float x, float z, float clearance,
		    SiegeNavLayout layout)
		{
			// The gate leaf is checked first, so a cell inside both the grown gate and a tower
			// footprint belongs to the gate.
			var leaf = SiegeLayout.GateLeaf;
			leaf = leaf.Expanded(clearance);
			if (leaf.Contains(x, z)) return Links.Gate;
			foreach (var side in new[] { -1, 1 })
				if (layout.HasTower(side))
				{
					var foreX = SiegeLayout.TowerLaneX(side);
					var rear = -9.75f;
					// The footprint spans the tower lane ±(3.5 m + clearance) and runs from rear
					// to -2.75 + clearance.
					var footprint = new SiegeRect(foreX - 3.5f - clearance,
					    foreX + 3.5f + clearance, rear, -2.75f + clearance);
					if (footprint.Contains(x, z)) return Links.TowerFootprintOf(side);
				}
			return Links.Static;
		}

		// Builds the walkable surface in local space from the patches, cut
		// into cells along every patch and obstacle edge.
		internal static void BuildWalkableSurface(float clearance, bool large,
		    SiegeNavLayout layout,
		    out Vector3[] vertices, out int[] indices, out int[] triangleLinks)
		{
			// Clearance must be finite and within (0, MaxCell]. Every returned index and vertex is
			// in arena-local space, and there is one triangleLinks entry per triangle.
			if (!Finite(clearance) || clearance <= 0f || clearance > MaxCell)
				throw new ArgumentOutOfRangeException(nameof(clearance));
			layout = layout ?? new SiegeNavLayout();
			var patches = Patches(clearance, large, layout).ToList();
			var obstacles = GroundObstacles(clearance, layout).ToList();

			// Cut lines: every patch edge and every obstacle edge, the gate
			// leaf, the tower footprints and the wall line.
			var xs = new List<float>();
			var zs = new List<float>();
			foreach (var p in patches)
			{
				xs.Add(p.Area.MinX); xs.Add(p.Area.MaxX);
				zs.Add(p.Area.MinZ); zs.Add(p.Area.MaxZ);
			}
			foreach (var o in obstacles)
			{
				xs.Add(o.MinX); xs.Add(o.MaxX); zs.Add(o.MinZ); zs.Add(o.MaxZ);
			}
			// The gate and both tower footprints are cut even on sides without a tower, so the
			// cell grid does not depend on which links exist.
			var gate = SiegeLayout.GateLeaf.Expanded(clearance);
			xs.Add(gate.MinX); xs.Add(gate.MaxX); zs.Add(gate.MinZ); zs.Add(gate.MaxZ);
			foreach (var side in new[] { -1, 1 })
			{
				var x = SiegeLayout.TowerLaneX(side);
				xs.Add(x - 3.5f - clearance); xs.Add(x + 3.5f + clearance);
				zs.Add(-9.75f);
				zs.Add(-2.75f + clearance);
			}
			zs.Add(-2.5f); zs.Add(2.5f);
			// Each axis is cut along every collected edge inside the shrunk ground bounds, with no
			// cell longer than MaxCell.
			var cutsX = Cuts(-82f + clearance,
			    82f - clearance, xs, MaxCell);
			var cutsZ = Cuts(-96f + clearance,
			    88f - clearance, zs, MaxCell);

			// Ground cells under a ladder or shaft are left out only up to z -2.5, so the ground
			// does not overlap the climb's lower ramp.
			var shaftRects = large
			    ? new List<SiegeRect>()
			    : patches.Where(p => p.Level is Level.Ladder or Level.TowerShaft)
			        // The ground is cut out below the climbs, up to the wall line.
			        .Select(p => new SiegeRect(p.Area.MinX, p.Area.MaxX, p.Area.MinZ,
			            Math.Min(p.Area.MaxZ, -2.5f))).ToList();
			var cover = new int[patches.Count][,];
			for (var i = 0; i < patches.Count; i++)
			{
				var patch = patches[i];
				// Each cell holds link + 1, so 0 marks a cell this patch does not cover and static
				// ground is stored as 1. A cell belongs to the patch when its centre lies inside
				// the patch.
				var grid = cover[i] = new int[cutsZ.Count - 1, cutsX.Count - 1];
				for (var z = 0; z + 1 < cutsZ.Count; z++)
					for (var x = 0; x + 1 < cutsX.Count; x++)
					{
						var cx = (cutsX[x] + cutsX[x + 1]) / 2;
						var cz = (cutsZ[z] + cutsZ[z + 1]) / 2;
						if (!patch.Area.Contains(cx, cz)) continue;
						var link = patch.Link;
						if (patch.Level == Level.Ground)
						{
							if (shaftRects.Any(o => o.Contains(cx, cz)) ||
							    obstacles.Any(o => o.Contains(cx, cz))) continue;
							// Ground cells that are inside an obstacle or under a climb stay 0.
							// The rest take their link from GroundLink, so gate and footprint
							// cells merge only with cells of the same link.
							link = GroundLink(cx, cz, clearance, layout);
						}
						grid[z, x] = link + 1;
					}
			}

			// Merge equal cells into rectangles no longer than MaxCell along
			// either axis.
			var rects = new List<(int patch, int link, int x0, int x1, int z0, int z1)>();
			for (var i = 0; i < patches.Count; i++)
			{
				// Stairs, ladders and tower shafts merge only along x, so
				// their slope keeps the grid resolution.
				var merge = patches[i].Level is Level.Stair or Level.Ladder or Level.TowerShaft;
				var grid = cover[i];
				// Greedy merge: a run grows along x over cells that are equal and not yet used
				// while its total width stays within MaxCell, then grows row by row along z while
				// the whole x-run matches. Example: cuts at 0, 2, 4, 6 and 8 of equal cells merge
				// 0–6 and then 6–8.
				var done = new bool[grid.GetLength(0), grid.GetLength(1)];
				for (var z = 0; z + 1 < cutsZ.Count; z++)
					for (var x = 0; x + 1 < cutsX.Count; x++)
					{
						var link = grid[z, x];
						if (link == 0 || done[z, x]) continue;
						var x1 = x;
						while (x1 + 1 < cutsX.Count - 1 && grid[z, x1 + 1] == link &&
						    !done[z, x1 + 1] && cutsX[x1 + 2] - cutsX[x] <= MaxCell + .01f) x1++;
						var z1 = z;
						while (!merge && z1 + 1 < cutsZ.Count - 1 && cutsZ[z1 + 2] - cutsZ[z] <= MaxCell + .01f)
						{
							var ok = true;
							for (var c = x; c <= x1 && ok; c++)
								ok = grid[z1 + 1, c] == link && !done[z1 + 1, c];
							if (!ok) break;
							z1++;
						}
						for (var z2 = z; z2 <= z1; z2++)
							for (var x2 = x; x2 <= x1; x2++) done[z2, x2] = true;
						// The stored x and z are cut indices with an exclusive end, and link is
						// converted back from link + 1.
						rects.Add((i, link - 1, x, x1 + 1, z, z1 + 1));
					}
			}

		    // Vertices are shared by position. Each rectangle also takes the
		    // corners of other rectangles that lie on its edges, so adjacent
		    // rectangles connect; a rectangle with more than four corners
		    // becomes a fan around its centre.
		    var vertices_ = new Dictionary<long, int>();
		    var verts = new List<Vector3>();
		    // Returns the index of the vertex that shares v's CentroidKey, adding a new one if
		    // none does.
		    int vertex(Vector3 v)
		    {
		        var k = CentroidKey(v);
		        if (!vertices_.TryGetValue(k, out var i)) { i = verts.Count; vertices_[k] = i; verts.Add(v); }
		        return i;
		    }
		    var tris = new List<int>();
		    var links = new List<int>();
		    // Corner positions of all rectangles, keyed by x cut index and by z cut index, so each
		    // rectangle can find other corners lying on its own edges.
		    var rectOfPatch = new Dictionary<int, List<Vector3>>();
		    var rectOfPatchZ = new Dictionary<int, List<Vector3>>();
		    foreach (var k in rects)
		        foreach (var px in new[] { k.x0, k.x1 })
		            foreach (var pz in new[] { k.z0, k.z1 })
		            {
		                var v = new Vector3(cutsX[px], Height(patches[k.patch], cutsX[px], cutsZ[pz]), cutsZ[pz]);
		                if (!rectOfPatch.TryGetValue(px, out var a)) rectOfPatch[px] = a = new List<Vector3>();
		                if (!rectOfPatchZ.TryGetValue(pz, out var b)) rectOfPatchZ[pz] = b = new List<Vector3>();
		                a.Add(v); b.Add(v);
		            }
		    // Each rectangle's outline is walked along z0 by rising x, along x1 by rising z, along
		    // z1 by falling x, and along x0 by falling z, taking in corners of neighbouring
		    // rectangles that lie strictly between its own corners.
		    foreach (var k in rects)
			{
				var patch = patches[k.patch];
				var x0 = cutsX[k.x0]; var x1 = cutsX[k.x1];
				var z0 = cutsZ[k.z0]; var z1 = cutsZ[k.z1];
				Vector3 at(float x, float z) => new Vector3(x, Height(patch, x, z), z);
				// A neighbouring corner is taken only if it lies within 2 cm of this patch's own
				// height. Ground rectangles therefore do not join wall-walk corners 8 m above
				// them.
				bool onSurf(Vector3 v) => Math.Abs(v.y - Height(patch, v.x, v.z)) < .02f;
				var corners = new List<int> { vertex(at(x0, z0)) };
				foreach (var p in rectOfPatchZ[k.z0].Where(v => v.x > x0 + .01f && v.x < x1 - .01f && onSurf(v)).OrderBy(v => v.x))
				    corners.Add(vertex(p));
				corners.Add(vertex(at(x1, z0)));
				foreach (var p in rectOfPatch[k.x1].Where(v => v.z > z0 + .01f && v.z < z1 - .01f && onSurf(v)).OrderBy(v => v.z))
				    corners.Add(vertex(p));
				corners.Add(vertex(at(x1, z1)));
				foreach (var p in rectOfPatchZ[k.z1].Where(v => v.x > x0 + .01f && v.x < x1 - .01f && onSurf(v)).OrderByDescending(v => v.x))
				    corners.Add(vertex(p));
				corners.Add(vertex(at(x0, z1)));
				foreach (var p in rectOfPatch[k.x0].Where(v => v.z > z0 + .01f && v.z < z1 - .01f && onSurf(v)).OrderByDescending(v => v.z))
				    corners.Add(vertex(p));
				// Repeated corners in a row are one vertex.
				var c = new List<int>();
				foreach (var i in corners)
					if (c.Count == 0 || c[c.Count - 1] != i) c.Add(i);
				// The wrap-around duplicate is removed as well, so every vertex appears once
				// around the outline.
				if (c.Count > 1 && c[0] == c[c.Count - 1]) c.RemoveAt(c.Count - 1);
				// A plain quad becomes two triangles. Any other outline becomes a fan around a new
				// centre vertex. Both cases wind opposite to the outline order.
				if (c.Count == 4)
				{
					tris.Add(c[0]); tris.Add(c[3]); tris.Add(c[1]); links.Add(k.link);
					tris.Add(c[1]); tris.Add(c[3]); tris.Add(c[2]); links.Add(k.link);
				}
				else
				{
					var center = vertex(at((x0 + x1) / 2, (z0 + z1) / 2));
					for (var i = 0; i < c.Count; i++)
					{
						tris.Add(center); tris.Add(c[(i + 1) % c.Count]); tris.Add(c[i]);
						links.Add(k.link);
					}
				}
			}
			vertices = verts.ToArray();
			indices = tris.ToArray();
			triangleLinks = links.ToArray();
		}

		/// <summary>
		/// Returns sorted cut positions from min to max. Edges within 1 cm of either end are
		/// ignored, and the rest are rounded to the millimetre.
		/// </summary>
		private static List<float> Cuts(float min, float max, IEnumerable<float> edges,
		    float longest)
		{
			var sorted = new SortedSet<float> { min, max };
			foreach (var e in edges) if (e > min + .01f && e < max - .01f)
				sorted.Add((float)Math.Round(e, 3));
			// Drop any cut within five centimetres of the previous one, but
			// always keep the maximum...
			var compact = new List<float>();
			foreach (var c in sorted)
				if (compact.Count == 0 || c - compact[compact.Count - 1] > .05f || c == max)
					compact.Add(c);
			// ...and split any stretch longer than the longest cell.
			var result = new List<float>();
			for (var i = 0; i < compact.Count; i++)
			{
				if (i > 0)
				{
					float prev = compact[i - 1], next = compact[i];
					// A gap is split into n equal parts, with n = ceil(gap / longest − 0.001).
					// Example: a 13 m gap with longest 6 gives n = 3 and cuts at 4.333 and 8.667.
					// A gap of exactly 12 m gives n = 2, because the 0.001 keeps exact multiples
					// from gaining an extra cut.
					for (int n = Mathf.CeilToInt((next - prev) / longest - .001f), k = 1; k < n; k++)
						result.Add((float)Math.Round(prev + (next - prev) * k / n, 3));
				}
				result.Add(compact[i]);
			}
			return result;
		}

		// Checks that the courtyard can be reached from the field, and each
		// wall-walk span from both, and logs a warning for every failure.
		private void ValidateRoutes()
		{
			var warnings = new List<string>();
			// The field point lies 60 m before the origin and the courtyard point 40 m behind it,
			// both at ground height. Both graphs are checked between them.
			var field = _origin + new Vector3(0, 0, -60);
			var yard = _origin + new Vector3(0, 0, 40);
			for (var large = 0; large < 2; large++)
			    if (!Reachable(field, yard, large == 1, out var why))
				    warnings.Add($"field to courtyard ({(large == 0 ? "ordinary" : "large")}): {why}");
			foreach (var s in SiegeLayout.CurtainSpans(_layout.LeftBreach, _layout.RightBreach))
			{
				// Each wall-walk goal is the middle of its span at 8 m and z 0.4. It is checked
				// only on the ordinary graph, since the large graph has no wall-walk.
				var goal = _origin + new Vector3((s.x + s.y) / 2, 8f, .4f);
				if (!Reachable(yard, goal, false, out var why))
					warnings.Add($"courtyard to wall-walk x={s.x}: {why}");
				if (!Reachable(field, goal, false, out var why2))
					warnings.Add($"field to wall-walk x={s.x}: {why2}");
			}
			RouteWarnings = warnings;
			foreach (var w in warnings)
				UnityEngine.Debug.LogWarning("[Bannerlord siege] Route check: " + w);
		}

		/// <summary>
		/// Writes the given path, seeker and flags into the CalculateNavPathSystem of every created
		/// ECS world. With ownedOnly, only systems whose path is currently this instance's _path
		/// are changed.
		/// </summary>
		private void SetNativeReferences(AstarPath path, Seeker seeker, bool hasMesh,
		    bool hasLarge, bool ownedOnly)
		{
			foreach (var world in Unity.Entities.World.AllWorlds)
			{
				if (!world.IsCreated) continue;
				var system = world.GetExistingManager<CalculateNavPathSystem>();
				if (system == null) continue;
				if (ownedOnly && !ReferenceEquals(NativePath.GetValue(system), _path)) continue;
				NativePath.SetValue(system, path);
				NativeSeeker.SetValue(system, seeker);
				NativeHasMesh.SetValue(system, hasMesh);
				NativeHasLargeMesh.SetValue(system, hasLarge);
			}
		}

		public void Dispose()
		{
			// Dispose runs only once. Setting the flag first makes later SetLink calls throw and
			// makes the other public methods do nothing.
			if (_disposed) return;
			_disposed = true;
			try
			{
				// Restore the borrowed graphs, or remove ours, unless the scene
				// is closing or the AstarPath is no longer the active one.
				if (!SceneClosing && _path != null && AstarPath.active == _path &&
				    _graphsReplaced)
				{
					// Pending work items run before the graphs are swapped, so none of them act on
					// the restored graphs.
					_path.FlushWorkItems();
				    // Restoring node data brings the borrowed graphs back. An owned AstarPath just
				    // has its graphs removed.
				    if (_originalPath != null && _originalGraphs != null)
				        _path.data.DeserializeGraphs(_originalGraphs);
				    else if (_path.data.graphs != null)
				        foreach (var graph in _path.data.graphs.Where(g => g != null).ToArray())
				            _path.data.RemoveGraph(graph);
				}
				// Point the native path systems that still use this AstarPath
				// back at what was there before.
				if (NativePath != null && NativeSeeker != null && NativeHasMesh != null &&
				    NativeHasLargeMesh != null)
					SetNativeReferences(_originalPath, _originalSeeker,
					    _originalPath != null,
					    _originalPath != null && _originalPath.data.graphs != null &&
					        _originalPath.data.graphs.Length > 1, true);
			}
			catch (Exception ex)
			{
				// A failure here is logged and not rethrown, so the cleanup below always runs.
				Debug.LogError("[Bannerlord siege] Navigation restoration failed: " + ex);
			}
			finally
			{
				// Object.Destroy is deferred to the end of the frame, so the funnel is disabled
				// first to keep it out of any path processed before then.
				if (_addedFunnel != null) { _addedFunnel.enabled = false; UnityEngine.Object.Destroy(_addedFunnel); }
				if (_ownedSeekerRoot != null) UnityEngine.Object.Destroy(_ownedSeekerRoot);
				if (_ownedPathRoot != null) UnityEngine.Object.Destroy(_ownedPathRoot);
				foreach (var mesh in _meshes) if (mesh != null) UnityEngine.Object.Destroy(mesh);
				_meshes.Clear();
				foreach (var map in _linkNodes) map.Clear();
				_graphs = null;
			}
		}

		private enum Level { Ground, Walk, Stair, Ladder, TowerShaft, TowerDeck }

		// Link ids of the nodes that can be opened and closed.
		internal static class Links { public const int Static = 0, Gate = 1, Ladder = 10, TowerLink = 20, TowerFootprint = 30;
			/// <summary>
			/// Ladder ids count up from 10 by index. Report treats ids from 10 to 19 as ladders.
			/// </summary>
			public static int LadderOf(int index) => Ladder + index;
			/// <summary>
			/// Sides 0 and above map to 21 and negative sides to 20. Footprints use 31 and 30 in
			/// the same way.
			/// </summary>
			public static int TowerLinkOf(int side) => TowerLink + (side >= 0 ? 1 : 0);
			public static int TowerFootprintOf(int side) => TowerFootprint + (side >= 0 ? 1 : 0); }

		/// <summary>
		/// Param is read only by the TowerShaft height, where it is the z at which the ramp starts.
		/// Link is 0 for static patches.
		/// </summary>
		private struct Patch { public SiegeRect Area; public Level Level; public float Param; public int Link; }

		/// <summary>
		/// Rejects NaN and both infinities. Every public coordinate check goes through it.
		/// </summary>
		private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
	}
}
