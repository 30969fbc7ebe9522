using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Pathfinding;
using UnityEngine;
using TabsBannerlord.SiegePresentation;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Keeps a nearest-point search on the soldiers' side of walls. TABS's navmesh search
    /// (<c>NavmeshBase.GetNearest</c>) picks the nearest walkable point by distance alone, which
    /// along a thin wall can be on its far side. For a registered graph, when the point it found lies
    /// across a wall, the nearest node point on this side takes its place if there is one within
    /// reach; otherwise the search's own answer stands.
    /// </summary>
    internal static class NavSnap
    {
        /// <summary>
        /// _tried limits Hook to one attempt, even a failed one. _hooked is true only when at least
        /// one method was patched.
        /// </summary>
        private static bool _tried, _hooked;
        // Added to the distance to the search's own point to bound the nodes looked at.
        private const float Search = 12f;

        public static bool Hooked { get { return _hooked; } }

        /// <summary>origin is the graph's position in scene coordinates.</summary>
        public static void Register(NavGraph graph, Vector3 origin, Func<Vector3, Vector3, bool> blocked)
        {
            if (graph == null || blocked == null) return;
            // Hook runs on the first registration; later calls return at once.
            Hook();
            // Registering the same graph again replaces its entry. Graphs is read inside the
            // patched search, which A* Pathfinding can run on threads other than this one, so
            // every access goes through Gate.
            lock (Gate) Graphs[graph] = new Entry { Origin = origin, Blocked = blocked };
        }

        public static void Unregister(NavGraph graph)
        {
            if (graph == null) return;
            lock (Gate) Graphs.Remove(graph);
        }

        // Patches every GetNearest and GetNearestForce NavmeshBase declares that returns
        // NNInfoInternal and starts with (Vector3, NNConstraint).
        private static void Hook()
        {
            if (_tried) return;
            _tried = true;
            try
            {
                var harmony = new Harmony("example.tabsbannerlord.navsnap");
                var post = new HarmonyMethod(typeof(NavSnap).GetMethod("Postfix",
                    BindingFlags.Static | BindingFlags.NonPublic));
                var patched = 0;
                foreach (var method in typeof(NavmeshBase).GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (method.Name != "GetNearest" && method.Name != "GetNearestForce") continue;
                    // Abstract methods have no body to patch. The return type must match Postfix's
                    // ref NNInfoInternal __result.
                    if (method.IsAbstract || method.ReturnType != typeof(NNInfoInternal)) continue;
                    var parameters = method.GetParameters();
                    // Postfix takes the first two arguments by position (__0, __1), so only
                    // overloads that start with (Vector3, NNConstraint) fit.
                    if (parameters.Length < 2 || parameters[0].ParameterType != typeof(Vector3)
                        || parameters[1].ParameterType != typeof(NNConstraint)) continue;
                    harmony.Patch(method, postfix: post);
                    patched++;
                }
                _hooked = patched > 0;
                BannerlordPlugin.Instance?.Log.LogInfo(_hooked
                    ? "[paths] nearest points kept on the soldier's side of walls (" + patched + " hooks)."
                    : "[paths] couldn't find TABS's nearest-point search; soldiers by thin walls may be placed on their far side.");
            }
            catch (Exception error)
            {
                BannerlordPlugin.Instance?.Log.LogWarning("[paths] nearest points not checked against walls: " + error.Message);
            }
        }

        // Put back to the nearest point that isn't across a wall, when the point the search found is
        // one and there is another node's point on this side. Nothing usable within reach: the
        // search's own result stands.
        private static void Postfix(NavGraph __instance, Vector3 __0, NNConstraint __1, ref NNInfoInternal __result)
        {
            try
            {
                Entry entry;
                lock (Gate)
                {
                    // The entry is used after the lock is released. This holds because Register
                    // swaps in a whole new Entry and never changes an existing one.
                    if (Graphs.Count == 0 || !Graphs.TryGetValue(__instance, out entry)) return;
                }
                if (__result.node == null) return;
                var best = __result.clampedPosition;    // what TABS chose, first of all
                var point = __0;                        // where the question is about
                var dx = best.x - point.x;
                var dz = best.z - point.z;
                // Horizontal only: 0.01 squared means within 0.1 m on x/z.
                if (dx * dx + dz * dz < 0.01f) return;  // already on the unit's spot
                // Blocked takes both points relative to the graph's origin, not in scene
                // coordinates.
                if (!entry.Blocked(point - entry.Origin, best - entry.Origin))
                    return;                             // the closest is on this side

                // Example: the search's point is 3 m away, so reach is 15 m and nodes whose
                // closest point is within 15 m on x/z are collected.
                var reach = Mathf.Sqrt(dx * dx + dz * dz) + Search;
                // Every suitable walkable node whose closest point lies within reach, sorted nearest
                // first; at most 48 of them are tried.
                var near = new List<KeyValuePair<float, KeyValuePair<GraphNode, Vector3>>>();
                // GetNodes visits every node in the graph. That cost is paid only when the first
                // answer was across a wall.
                __instance.GetNodes(delegate (GraphNode n)
                {
                    var tri = n as MeshNode;
                    if (tri == null || !n.Walkable) return;
                    // The caller's constraint still applies, so a replacement is never a node the
                    // search itself would have refused.
                    if (__1 != null && !__1.Suitable(n)) return;
                    var p = tri.ClosestPointOnNode(point);
                    var sq = (p.x - point.x) * (p.x - point.x) + (p.z - point.z) * (p.z - point.z);
                    if (sq < reach * reach) near.Add(new KeyValuePair<float, KeyValuePair<GraphNode, Vector3>>(sq, new KeyValuePair<GraphNode, Vector3>(n, p)));
                });
                near.Sort(delegate (KeyValuePair<float, KeyValuePair<GraphNode, Vector3>> x, KeyValuePair<float, KeyValuePair<GraphNode, Vector3>> y) { return x.Key.CompareTo(y.Key); });
                var tried = 0;
                foreach (var item in near)
                {
                    // Caps the Blocked tests at 48 per query.
                    if (++tried > 48) break;
                    var p = item.Value.Value;
                    if (!entry.Blocked(point - entry.Origin, p - entry.Origin))
                    {
                        // Both the plain and the constrained fields get the same node and point,
                        // so either one a caller reads gives the replacement.
                        __result.node = item.Value.Key;
                        __result.clampedPosition = p;
                        __result.constrainedNode = item.Value.Key;
                        __result.constClampedPosition = p;
                        return;
                    }
                }
            }
            catch (Exception) { }    // a failure must not take the game's scene down with it
        }

        private static readonly Dictionary<NavGraph, Entry> Graphs = new Dictionary<NavGraph, Entry>();
        private static readonly object Gate = new object();

        private sealed class Entry
        {
            public Vector3 Origin;
            public Func<Vector3, Vector3, bool> Blocked;
        }
    }
}
