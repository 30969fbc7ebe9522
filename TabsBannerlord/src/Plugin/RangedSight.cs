using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Unity.Mathematics;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Keeps archers and mages from shooting into the scenery between themselves and their target,
    /// and walks a held one towards a way round.
    ///
    /// The test is a ray from the archer's eye to the target against the colliders under the
    /// scenery's root (on its layer). When one of them is in the way, the target is out of range
    /// and unseen as far as TABS's targeting knows, the shot itself is held, and the archer faces
    /// and walks towards a way round the wall while one is known.
    /// </summary>
    internal static class RangedSight
    {
        private const float Lob = 1f;
        private const float Melee = 2.5f;
        // How far past a wall's bounds a way round goes.
        private const float Corner = 1.4f;
        // The farthest a way round may be from the soldier.
        private const float FarthestWay = 30f;

        private sealed class State
        {
            public Unit Unit;
            public bool Ranged;
            public bool Large;
            public bool High;           // soldier or target up high: not tested
            public float HighUntil;
            public float Until;         // next test for this archer
            public float Seen;          // when the last test was asked for
            public bool Blocked;        // what the last test found
            public bool HasWay;
            public Vector3 Way;         // where to walk to, until WayUntil
            public float WayUntil;
        }

        /// <summary>
        /// Keyed by the UnitAPI's instance ID.
        /// </summary>
        private static readonly Dictionary<int, State> States = new Dictionary<int, State>();
        /// <summary>
        /// Caches each WeaponHandler's unit API, a null one included, so GetComponentInParent runs
        /// once per handler.
        /// </summary>
        private static readonly Dictionary<int, UnitAPI> HandlerApis = new Dictionary<int, UnitAPI>();
        /// <summary>
        /// RaycastNonAlloc reports no more hits than the buffer holds; past 128, some hits go
        /// unseen.
        /// </summary>
        private static readonly RaycastHit[] HitBuffer = new RaycastHit[128];

        // The scenery being tested against, and the path helper for it.
        private static Transform _root;
        private static ISightPaths _paths;

        // Healthcheck: how often the test ran, how often sight was denied, how often someone was
        // walked, how often a shot was held, how often a way was planned, and the last thing the eye
        // could not see.
        internal static int Checks, Hidden, Steered, HeldShots, Plans;
        internal static string LastHidden = "";
        internal static int Soldiers { get { return States.Count; } }

        public static void Apply(UnitAPI api, float3 targetPos, ref TargetData target, ref bool canSee, ref bool startAttack, Transform root, ISightPaths paths = null)
        {
            if (root == null || api == null || api.IsPossessed) return;
            // Use comes before StateOf, so a new root clears the states before one is looked up.
            Use(root, paths);

            var state = StateOf(api);
            if (state == null || !state.Ranged) return;

            if (target.TargetInAttackRange == 0 && !startAttack)
            {
                state.Blocked = false;
                state.HasWay = false;   // not in range: nothing to hold, nowhere to walk
                // Until = 0 makes the next in-range call test at once rather than waiting out the
                // beat.
                state.Until = 0f;
                return;
            }

            var at = new Vector3(targetPos.x, targetPos.y, targetPos.z);
            if (Exempt(state, at)) return;
            Refresh(state, at, root);
            // Seen is stamped on every call, even when Refresh skipped its test. Walking needs it
            // within 0.6 s, so steering stops soon after TABS stops asking.
            state.Seen = Time.time;
            if (!state.Blocked) return;

            // Hidden: out of range as far as TABS knows, not seen, and no attack started.
            target.TargetInAttackRange = 0;
            target.TargetInPreferredRange = 0;
            canSee = false;
            startAttack = false;
        }

        // The shot itself: false holds it while the target is behind the scenery.
        public static bool MayShoot(WeaponHandler handler, Vector3 at, Transform root, ISightPaths paths = null)
        {
            if (root == null || handler == null) return true;
            var hid = handler.GetInstanceID();
            UnitAPI api;
            if (!HandlerApis.TryGetValue(hid, out api))
            {
                // Cleared whole past 4000 entries to bound its size; entries are rebuilt on
                // demand.
                if (HandlerApis.Count > 4000) HandlerApis.Clear();
                var unit = handler.GetComponentInParent<Unit>();
                HandlerApis[hid] = api = unit != null ? unit.api : null;
            }
            if (api == null || api.IsPossessed) return true;
            Use(root, paths);

            var state = StateOf(api);
            if (state == null || !state.Ranged) return true;
            if (Exempt(state, at)) return true;

            Refresh(state, at, root);
            state.Seen = Time.time;
            if (!state.Blocked) return true;
            HeldShots++;
            return false;
        }

        // From SetLookDirection: a held archer with a way round faces along it.
        public static bool SteerLook(UnitAPI api, ref Vector3 direction)
        {
            State state;
            Vector3 to;
            if (!Walking(api, out state, out to)) return false;
            // to has y = 0, so the soldier is turned on the horizontal only.
            direction = to.normalized;
            Steered++;
            return true;
        }

        // From SetMovementSpeed: a held archer with a way round walks towards it at full speed.
        public static bool SteerSpeed(UnitAPI api, ref float speed)
        {
            State state;
            Vector3 to;
            if (!Walking(api, out state, out to)) return false;
            speed = 1f;
            return true;
        }

        public static bool IsHidden(UnitAPI api)
        {
            State state;
            // Reports the last test's result however old it is, unlike Walking.
            return api != null && States.TryGetValue(api.GetInstanceID(), out state) && state.Blocked;
        }

        private static bool Walking(UnitAPI api, out State s, out Vector3 to)
        {
            to = Vector3.zero;
            s = null;
            if (api == null || api.IsPossessed) return false;
            if (!States.TryGetValue(api.GetInstanceID(), out s)) return false;
            // Only while a test no older than 0.6 s found the target hidden and a way round.
            if (!s.Blocked || !s.HasWay || Time.time - s.Seen > 0.6f || s.Unit == null) return false;
            to = s.Way - TabsAdapter.Position(s.Unit);
            to.y = 0f;
            // Within 0.8 m of the way point counts as arrived. Nothing is steered then, and
            // Refresh plans anew with the same threshold.
            return to.sqrMagnitude > 0.8f * 0.8f;
        }

        // A soldier or target standing high isn't tested. The flag is refreshed on a slow beat;
        // while it holds, Blocked and Way are cleared.
        private static bool Exempt(State s, Vector3 at)
        {
            // Without a path helper nobody is exempt.
            if (_paths == null) return false;
            var now = Time.time;
            if (now >= s.HighUntil)
            {
                // Staggers retests by the low three bits of the instance ID, so soldiers don't all
                // test in one frame. Example: bits 101 give 0.25 + 5 × 0.02 = 0.35 s.
                s.HighUntil = now + 0.25f + (s.Unit.GetInstanceID() & 7) * 0.02f;
                s.High = _paths.High(TabsAdapter.Position(s.Unit)) || _paths.High(at);
            }
            if (!s.High) return false;
            s.Blocked = false;
            s.HasWay = false;
            return true;
        }

        // One per soldier, keyed on its UnitAPI. Ranged when TABS says so or the unit carries a
        // RangeWeapon anywhere below it; large above a size of 1.6.
        private static State StateOf(UnitAPI api)
        {
            var id = api.GetInstanceID();
            State existing;
            // A state whose Unit has been destroyed compares equal to null in Unity and is
            // rebuilt.
            if (States.TryGetValue(id, out existing) && existing.Unit != null) return existing;
            if (States.Count > 4000) States.Clear();
            var unit = api.GetComponentInParent<Unit>();
            if (unit == null) return null;
            bool ranged;
            // Any exception while asking is taken as not ranged.
            try { ranged = api.IsRangedUnit || unit.GetComponentInChildren<RangeWeapon>(true) != null; }
            catch (Exception) { ranged = false; }
            bool large;
            try { large = unit.unitBlueprint != null && unit.unitBlueprint.sizeMultiplier > 1.6f; }
            catch (Exception) { large = false; }
            // Ranged and Large are fixed when the state is made and are not looked at again.
            return States[id] = new State { Unit = unit, Ranged = ranged, Large = large };
        }

        // Up to two ray casts and, sometimes, a way round, a quarter of a second or more apart per
        // soldier.
        private static void Refresh(State s, Vector3 to, Transform root)
        {
            var now = Time.time;
            if (now < s.Until) return;
            var id = s.Unit.GetInstanceID();
            // The same ID-based stagger as in Exempt, from 0.25 s to 0.39 s.
            s.Until = now + 0.25f + (id & 7) * 0.02f;

            var eye = Eye(s.Unit);
            // The target is looked at no more than 6 m below the eye.
            if (to.y < eye.y - 6f) to.y = eye.y - 6f;
            Checks++;
            var blocker = Blocker(eye, to, root);
            s.Blocked = blocker != null;
            // Clear sight drops any way round at once.
            if (!s.Blocked) { s.HasWay = false; return; }
            Hidden++;
            LastHidden = blocker.name;
            var from = TabsAdapter.Position(s.Unit);
            var step = s.Way - from;
            step.y = 0f;
            // Plans again when there is no way, it has expired, or the soldier is within 0.8 m of
            // it.
            if (!s.HasWay || now >= s.WayUntil || step.sqrMagnitude < 0.8f * 0.8f)
            {
                // Ways from the path helper last 1 s, corners of the wall 1.5 s. Both are planned
                // towards the target point after the 6 m clamp.
                if (_paths != null) { s.HasWay = _paths.Waypoint(from, to, s.Large, out s.Way); s.WayUntil = now + 1f; }
                else { s.HasWay = WayRound(eye, to, blocker, root, out s.Way); s.WayUntil = now + 1.5f; }
                Plans++;
            }
        }

        private static Vector3 Eye(Unit unit)
        {
            // 0.35 m above the torso, or above the unit's position when there is no torso.
            return (unit.data != null && unit.data.torso != null ? unit.data.torso.position : TabsAdapter.Position(unit))
                + Vector3.up * 0.35f;
        }

        // The first of the scenery's colliders across the way, or null.
        private static Collider Blocker(Vector3 from, Vector3 to, Transform root)
        {
            var flat = to - from;
            flat.y = 0f;
            if (flat.sqrMagnitude < 2.5f * 2.5f) return null; // nothing is tested that close
            var col = FirstHit(from, to, root);
            if (col == null) return null;
            // Clear a metre higher: what was hit is low, not a wall.
            if (FirstHit(from + Vector3.up * 1f, to + Vector3.up * 1f, root) == null) return null;
            return col;
        }

        private static Collider FirstHit(Vector3 from, Vector3 to, Transform root)
        {
            var delta = to - from;
            var dist = delta.magnitude;
            if (dist < 0.01f) return null;
            // Only the root's own layer is cast against; colliders under the root on other layers
            // are never hit.
            var mask = 1 << root.gameObject.layer;
            // The hits come back in no set order, so the loop keeps the nearest.
            var n = Physics.RaycastNonAlloc(from, delta / dist, HitBuffer, dist, mask, QueryTriggerInteraction.Ignore);
            Collider best = null;
            var bestDist = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var h = HitBuffer[i];
                var col = h.collider;
                // A normal with y above 0.7 (within about 46° of straight up) is floor or slope,
                // not a wall.
                if (col == null || h.normal.y > 0.7f || h.distance >= bestDist) continue;
                var rb = col.attachedRigidbody;
                // Colliders on a moving, non-kinematic rigidbody don't block. Kinematic ones and
                // those with no rigidbody do.
                if (rb != null && !rb.isKinematic) continue;
                // Colliders on the same layer outside the scenery root don't count.
                if (!col.transform.IsChildOf(root)) continue;
                best = col;
                bestDist = h.distance;
            }
            return best;
        }

        // Round the ends of a wall: the candidates are the corners of its bounds, Corner out. One
        // farther than FarthestWay, one whose way from here crosses the wall, or one that lies back
        // away from the target is left out; of the rest the nearest with a clear view of the target
        // wins, and failing that the nearest of all.
        private static bool WayRound(Vector3 from, Vector3 to, Collider blocker, Transform root, out Vector3 way)
        {
            // way stays at from when false is returned.
            way = from;
            // The bounds are axis-aligned. Example: a wall spanning x 10 to 12 gets corners at x
            // 8.6 and 13.4.
            var b = blocker.bounds;
            var minX = b.min.x - Corner;
            var maxX = b.max.x + Corner;
            var minZ = b.min.z - Corner;
            var maxZ = b.max.z + Corner;
            var corners = new Vector3[]
            {
                new Vector3(minX, from.y, minZ), new Vector3(maxX, from.y, minZ),
                new Vector3(minX, from.y, maxZ), new Vector3(maxX, from.y, maxZ),
            };
            var aim = to;
            aim.y = from.y;
            var best = float.MaxValue;                  // among corners with a clear view of the target
            var backup = float.MaxValue;                // nearest of all the corners kept
            var bestCorner = from;
            var backupCorner = from;
            foreach (var c in corners)
            {
                var oneway = c - from;
                oneway.y = 0f;
                var dist = oneway.magnitude;
                if (dist > FarthestWay) continue;
                // A corner across the wall is no way round at all: stepping to it walks back across
                // the wall rather than past it.
                if (SegmentCrosses(from, c, b.min.x - 0.2f, b.max.x + 0.2f, b.min.z - 0.2f, b.max.z + 0.2f)) continue;
                // Nor is one that lies back away from the target.
                var one = aim - from;
                var fromDist = one.magnitude;
                // A cosine below -0.3 means the corner is more than about 107° away from the
                // direction of the target.
                if (dist > 0.1f && fromDist > 0.1f && Vector3.Dot(oneway, one) / (dist * fromDist) < -0.3f) continue;
                if (dist < backup) { backup = dist; backupCorner = c; }
                // Blocker returns null within 2.5 m, so a corner that close to the target always
                // counts as having a clear view.
                if (dist < best && Blocker(c, to, root) == null) { best = dist; bestCorner = c; }
            }
            if (best < float.MaxValue) { way = bestCorner; return true; }
            if (backup < float.MaxValue) { way = backupCorner; return true; }
            return false;
        }

        private static bool SegmentCrosses(Vector3 a, Vector3 b, float minX, float maxX, float minZ, float maxZ)
        {
            // Clips the segment against the box, which is grown 0.2 m by the caller, so a line
            // that grazes the wall counts as crossing.
            float t0 = 0f, t1 = 1f;
            var dx = b.x - a.x;
            var dz = b.z - a.z;
            return Clip(-dx, a.x - minX, ref t0, ref t1) && Clip(dx, maxX - a.x, ref t0, ref t1)
                && Clip(-dz, a.z - minZ, ref t0, ref t1) && Clip(dz, maxZ - a.z, ref t0, ref t1)
                && t1 > t0 + 1e-4f;
        }

        private static bool Clip(float p, float q, ref float t0, ref float t1)
        {
            // The segment runs parallel to this edge, so it is inside only if its start is on the
            // inner side.
            if (Mathf.Abs(p) < 1e-6f) return q >= 0f;
            var t = q / p;
            // p < 0 is where the segment enters the box, which raises t0; otherwise it leaves,
            // which lowers t1.
            if (p < 0f) { if (t > t1) return false; if (t > t0) t0 = t; }
            else { if (t < t0) return false; if (t < t1) t1 = t; }
            return true;
        }

        // A new scenery root starts the counts over and gets its stats object.
        private static void Use(Transform root, ISightPaths paths)
        {
            // The path helper is replaced on every call, even for the same root.
            _paths = paths;
            if (root == _root) return;
            Clear();
            _root = root;
            Show(root);
        }

        public static void Clear()
        {
            States.Clear();
            HandlerApis.Clear();
            Checks = Hidden = Steered = HeldShots = Plans = 0;
            LastHidden = "";
        }

        internal static void Show(Transform root)
        {
            // Find looks only at direct children by name, so each root gets at most one stats
            // object.
            if (root == null || root.Find("Bannerlord ranged sight") != null) return;
            var stats = new GameObject("Bannerlord ranged sight");
            stats.transform.SetParent(root, false);
            stats.AddComponent<RangedSightStats>();
        }
    }

    /// <summary>RangedSight's counts, where an inspector can see them.</summary>
    internal sealed class RangedSightStats : MonoBehaviour
    {
        public int checks;
        public int hidden;
        public int steered;
        public int heldShots;
        public int plans;
        public int soldiers;
        public int layer;
        public string lastHidden = "";

        private void Update()
        {
            checks = RangedSight.Checks;
            hidden = RangedSight.Hidden;
            steered = RangedSight.Steered;
            heldShots = RangedSight.HeldShots;
            plans = RangedSight.Plans;
            lastHidden = RangedSight.LastHidden;
            soldiers = RangedSight.Soldiers;
            // Shows the layer the raycasts use, that of the root.
            layer = transform.parent != null ? transform.parent.gameObject.layer : -1;
        }
    }

    [HarmonyPatch(typeof(UnitAPI), "SetAttackTarget")]
    internal static class SandboxSightPatch
    {
        /// <summary>
        /// Arguments are taken by position: __0 is the target's position, __3 its TargetData, __4
        /// canSee, __5 startAttack.
        /// </summary>
        private static void Prefix(UnitAPI __instance, ref float3 __0, ref Rigidbody __1, ref DataHandler __2, ref TargetData __3, ref bool __4, ref bool __5)
        {
            var root = SandboxScene.SightRoot;
            if (root == null) return;
            RangedSight.Apply(__instance, __0, ref __3, ref __4, ref __5, root, SandboxScene.SightPaths);
        }
    }

    [HarmonyPatch(typeof(WeaponHandler), "Attack")]
    internal static class SandboxSightShotPatch
    {
        private static bool Prefix(WeaponHandler __instance, Vector3 __0)
        {
            var root = SandboxScene.SightRoot;
            // A Harmony prefix that returns false skips Attack itself.
            return root == null || RangedSight.MayShoot(__instance, __0, root, SandboxScene.SightPaths);
        }
    }

    [HarmonyPatch(typeof(UnitAPI), "SetLookDirection")]
    internal static class SandboxSightLookPatch
    {
        private static void Prefix(UnitAPI __instance, ref Vector3 __0)
        {
            // The return value is not needed; the direction is changed through the ref.
            if (SandboxScene.SightRoot != null) RangedSight.SteerLook(__instance, ref __0);
        }
    }

    [HarmonyPatch(typeof(UnitAPI), "SetMovementSpeed")]
    internal static class SandboxSightSpeedPatch
    {
        private static void Prefix(UnitAPI __instance, ref float __0)
        {
            if (SandboxScene.SightRoot != null) RangedSight.SteerSpeed(__instance, ref __0);
        }
    }
}
