/*
 * Tracks the units of a siege battle. ScanSiegeUnits sorts each living unit into an attacker or
 * defender row. Each row holds the unit's position (lowered by any measured lift above the
 * surface), wall and inside flags, and ranged, mounted, large and flying traits, with per-actor
 * body data cached in SiegeBody entries. At most every half second, UpdateSiegeAssignments drops
 * tasks whose combatant the last scan did not see, runs the attacker and defender planners and
 * logs job counts. TrySiegeOrderWaypoint turns an order goal into a cached navigation waypoint.
 * ReleaseSiege tears down scene pieces and navigation and clears all siege and AI state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using TabsBannerlord.SiegePresentation;
using UnityEngine;

namespace TabsBannerlord.Plugin;

internal sealed partial class BattleSession
{
    /// <summary>
    /// True only when the actor's steer entry was written within the last 30 frames, is steering,
    /// is moving and aims more than 6 units above SiegeOrigin; a goal at origin.y + 7 qualifies,
    /// but a 31-frame-old entry does not.
    /// </summary>
    private bool WantsToClimb(int actor) =>
        _siegeSteer.TryGetValue(actor, out SiegeSteer steer)
            && steer.Frame >= Time.frameCount - 30
            && steer.Steer
            && steer.Speed > 0f
            && steer.Goal.y - SiegeOrigin.y > 6f;

    /// <summary>
    /// Units with workload 3 or more (the same threshold that marks a row Large), cavalry and
    /// anything mounted never climb.
    /// </summary>
    private static bool CanClimb(Combatant owner, Landfall.TABS.Unit unit) =>
        owner.Workload < 3 && owner.Role != TroopRole.Cavalry && !IsMounted(unit);

    /// <summary>
    /// Each scene cleanup runs in its own try, so one failing release only logs a warning and the
    /// rest still run.
    /// </summary>
    private void ReleaseSiege()
    {
        ReleaseBattleLighting();
        try { ReleaseArena(); }
        catch (Exception e) { _plugin.Log.LogWarning("[tournament] arena cleanup: " + e.Message); }
        try { ReleaseTown(); }
        catch (Exception e) { _plugin.Log.LogWarning("[town] cleanup: " + e.Message); }
        try { ReleaseField(); }
        catch (Exception e) { _plugin.Log.LogWarning("[field] cleanup: " + e.Message); }
        try { ReleaseModScene(); }
        catch (Exception e) { _plugin.Log.LogWarning("[mod scene] cleanup: " + e.Message); }
        try { ReleaseSiegeArtillery(); }
        catch (Exception e) { _plugin.Log.LogWarning("[siege] engine cleanup: " + e.Message); }
        // The finally block nulls and clears all siege state even if disposing the navigation
        // throws.
        try
        {
            _siegeNavigation?.Dispose();
        }
        finally
        {
            _siegeNavigation = null;
            _siegeSettings?.Dispose();
            _siegeSettings = null;
            _siegeEngines = null;
            _siegeGeometry?.Dispose();
            _siegeGeometry = null;
            if (_siegeRoot != null)
            {
                // Destroy only takes effect at the end of the frame, so the root is deactivated
                // first to hide it at once.
                _siegeRoot.SetActive(false);
                UnityEngine.Object.Destroy(_siegeRoot);
                _siegeRoot = null;
            }
            _siegeAssault = null;
            _siegeSpawnPoints.Clear();
            _siegeOrderRoutes.Clear();
            _siegeClimbing.Clear();
            ResetSiegeAi();
        }
    }

    /// <summary>
    /// Outside siege battles this returns true: keep battles use KeepWaypoint, and other battles
    /// pass the goal through unchanged. It returns false when there is no navigation or unit, or
    /// when the goal is not walkable.
    /// </summary>
    internal bool TrySiegeOrderWaypoint(Landfall.TABS.Unit unit, Vector3 from, Vector3 goal, out Vector3 waypoint)
    {
        waypoint = goal;
        if (IsKeepBattle)
        {
            waypoint = KeepWaypoint(from, goal);
            return true;
        }
        if (!IsSiegeBattle)
            return true;
        if (_siegeNavigation == null || unit == null)
            return false;
        int actor = unit.GetInstanceID();
        bool clearance = _actorOwners.TryGetValue(actor, out Combatant owner) && owner.Workload >= 3;
        // Large units (workload 3+) need a 3-unit walkable radius and a clearance route; others
        // need 1.
        float radius = clearance ? 3f : 1f;
        // The goal is snapped to the surface first, so the walkability test and the cached Goal
        // comparison both use ground height.
        goal.y = _siegeNavigation.SurfaceHeight(goal);
        if (!_siegeNavigation.IsWalkable(goal, radius))
            return false;
        if (!_siegeOrderRoutes.TryGetValue(actor, out SiegeOrderRoute? route))
            _siegeOrderRoutes[actor] = route = new SiegeOrderRoute();
        Vector3 progress = route.Waypoint - from;
        progress.y = 0f;
        // The route is recomputed when the check time has passed, the goal moved more than about
        // 0.32 units, or the gate state changed. It is also recomputed when the unit is within
        // about 1.41 units of the waypoint horizontally and at least 0.15 s have passed. For
        // example, a route computed at t=10 gets NextCheck 10.8, and arriving near its waypoint at
        // t=10.2 recomputes because 10.2 ≥ 10.15.
        if (BattleSeconds >= route.NextCheck
            || (route.Goal - goal).sqrMagnitude > 0.1f
            || route.Open != SiegeGateOpen
            || (progress.sqrMagnitude < 2f && BattleSeconds >= route.NextCheck - 0.65f))
        {
            route.Goal = goal;
            route.Open = SiegeGateOpen;
            route.NextCheck = BattleSeconds + 0.8f;
            route.Valid = _siegeNavigation.TryWaypoint(
                from, goal, clearance, out route.Waypoint);
        }
        // Between recomputes, the cached waypoint and validity are returned unchanged.
        waypoint = route.Waypoint;
        return route.Valid;
    }

    private void ResetSiegeAi()
    {
        _siegeInfoPool.Clear();
        _siegeTasks.Clear();
        _siegeAttackers.Clear();
        _siegeDefenders.Clear();
        _siegeInfoByCombatant.Clear();
        _siegeApiActors.Clear();
        _siegeSteer.Clear();
        _wallFront.Clear();
        _wallRear.Clear();
        // Zeroing _nextSiegeDiagnostics makes the next plan log immediately and then use the short
        // 6 s first interval.
        _nextSiegePlan = 0f;
        _siegeOverrun = false;
        _siegeSally = false;
        _nextSiegeDiagnostics = 0f;
        _siegeBodies.Clear();
        _siegeLiftLogged.Clear();
        _siegeBodyLogged.Clear();
        _heavySpots = null;
        _stuckWatch.Clear();
        SiegeDefenceSummary = "";
    }

    private Vector3 SiegeWorld(float x, float y, float z) => SiegeOrigin + new Vector3(x, y, z);

    private void ScanSiegeUnits()
    {
        _siegeAttackers.Clear();
        _siegeDefenders.Clear();
        _siegeInfoByCombatant.Clear();
        // Maps each UnitAPI instance id back to its actor key; this map is only cleared in
        // ResetSiegeAi, so scans add or overwrite entries.
        foreach (KeyValuePair<int, Landfall.TABS.Unit> actor in _actors)
        {
            Landfall.TABS.AI.UnitAPI? api = actor.Value != null ? actor.Value.api : null;
            if (api != null)
                _siegeApiActors[api.GetInstanceID()] = actor.Key;
        }
        foreach (KeyValuePair<int, Landfall.TABS.Unit> entry in _units)
        {
            Landfall.TABS.Unit unit = entry.Value;
            // Downed units and units with no manifest entry get no row, so the next plan prunes
            // their tasks.
            if (TabsAdapter.IsDown(unit))
                continue;
            Combatant? combatant = Manifest.Get(entry.Key);
            if (combatant == null)
                continue;
            Vector3 position = SiegePosition(unit, entry.Key);
            Vector3 local = SiegeLocal(position);
            SiegeBody body = BodyOf(unit, entry.Key);
            // Mounted state is re-read at most once per second.
            if (BattleSeconds >= body.MountedNext)
            {
                body.MountedNext = BattleSeconds + 1f;
                body.Mounted = IsMounted(unit);
            }
            // Rows are pooled per combatant id and reused across scans, with every field
            // overwritten here.
            if (!_siegeInfoPool.TryGetValue(combatant.Id, out SiegeUnitInfo? row))
                _siegeInfoPool[combatant.Id] = row = new SiegeUnitInfo();
            row.C = combatant;
            row.U = unit;
            row.P = position;
            row.Local = local;
            // Local thresholds relative to SiegeOrigin: OnWall means more than 6.4 above it, and
            // Inside means z between 3 and 80 with |x| under 76. Local (10, 2, 40) is inside but
            // not on the wall.
            row.OnWall = local.y > 6.4f;
            row.Inside = local.z > 3f && Math.Abs(local.x) < 76f && local.z < 80f;
            row.Large = combatant.Workload >= 3;
            row.Cavalry = combatant.Role == TroopRole.Cavalry || body.Mounted;
            row.Flies = body.Flies;
            // A ranged unit with a known short shot range is treated as non-ranged; an unmeasured
            // range of 0 never counts as short.
            row.Ranged = (combatant.Role == TroopRole.Ranged || (unit.api != null && unit.api.IsRangedUnit))
                && !ShortRange(body.ShotRange);
            // Possessed units and units with an order override are not AI-driven; JobCounts
            // reports them as ordered.
            row.Ai = unit.api != null && !unit.api.IsPossessed && !Orders.HasOverride(unit.api);
            (combatant.Side == BattleSide.Attacker ? _siegeAttackers : _siegeDefenders).Add(row);
            _siegeInfoByCombatant[combatant.Id] = row;
        }
    }

    /// <summary>
    /// A unit counts as mounted if it is a rider itself or its RiderHolder holds at least one
    /// non-null rider.
    /// </summary>
    internal static bool IsMounted(Landfall.TABS.Unit unit)
    {
        if (unit == null)
            return false;
        if (unit.IsRider)
            return true;
        RiderHolder holder = unit.GetComponent<RiderHolder>();
        if (holder == null || holder.riders == null)
            return false;
        foreach (GameObject? rider in holder.riders)
            if (rider != null)
                return true;
        return false;
    }

    private Vector3 SiegePosition(Landfall.TABS.Unit unit, int combatantId)
    {
        Vector3 body = TabsAdapter.Position(unit);
        if (unit == null)
            return body;
        int actor = unit.GetInstanceID();
        SiegeBody scan = BodyOf(unit, combatantId);
        if (BattleSeconds >= scan.Next)
        {
            // Lift is re-measured every 0.25–0.35 s, with the random jitter spreading raycasts
            // across frames; climbing actors get lift 0 so their raised height stands.
            scan.Next = BattleSeconds + 0.25f + UnityEngine.Random.value * 0.1f;
            scan.Lift = _siegeClimbing.Contains(actor) ? 0f : MeasureLift(body);
            // LiftStreak counts consecutive lifted measurements; the log fires at exactly 4 and
            // only once per name.
            scan.LiftStreak = scan.Lift > 0f ? scan.LiftStreak + 1 : 0;
            if (scan.LiftStreak == 4)
            {
                string? name = Manifest.Get(combatantId)?.UnitId ?? unit.name;
                if (_siegeLiftLogged.Add(name))
                    _plugin.Log.LogInfo("[siege] " + name + " rides " +
                        (scan.Lift + HipHeight).ToString("0.0") +
                        " m above the surface under it; siege levels use that surface.");
            }
        }
        // Lowering by the lift makes wall and inside tests use the surface under a unit that rides
        // above it.
        if (scan.Lift > 0f)
            body.y -= scan.Lift;
        return body;
    }

    /// <summary>
    /// A range of zero or less means unknown, not short.
    /// </summary>
    private static bool ShortRange(float range) => range > 0f && range < MinimumSiegeShotRange;

    /// <summary>
    /// A body is created once per actor instance, so wing and shot-range detection run only on
    /// first sight.
    /// </summary>
    private SiegeBody BodyOf(Landfall.TABS.Unit unit, int combatantId)
    {
        int actor = unit.GetInstanceID();
        if (_siegeBodies.TryGetValue(actor, out SiegeBody? scan))
            return scan;
        _siegeBodies[actor] = scan = new SiegeBody();
        string tag = (combatantId != 0 ? Manifest.Get(combatantId)?.UnitId : null) ?? unit.name;
        Collider? ground = _siegeGeometry != null
            ? _siegeGeometry.GroundColliders.FirstOrDefault(g => g != null)
            : null;
        // The siege ground layer comes from the first non-null ground collider, falling back to 0;
        // the log reports whether each wing probe mask includes it.
        int groundLayer = ground != null ? ground.gameObject.layer : 0;
        foreach (Wings? wings in unit.GetComponentsInChildren<Wings>(true))
        {
            if (wings == null)
                continue;
            scan.Flies = true;
            if (_siegeBodyLogged.Add("wings " + tag))
                _plugin.Log.LogInfo("[siege] " + tag + " has wings: probe mask 0x" +
                    wings.mask.value.ToString("X") + ", siege ground on layer " + groundLayer +
                    " (" + LayerMask.LayerToName(groundLayer) + "): " +
                    ((wings.mask.value & (1 << groundLayer)) != 0 ? "seen" : "NOT seen") +
                    "; flight " + (wings.useWings ? "on" : "off") + ".");
        }
        Combatant? combatant = combatantId != 0 ? Manifest.Get(combatantId) : null;
        if ((combatant != null && combatant.Role == TroopRole.Ranged)
            || (unit.api != null && unit.api.IsRangedUnit))
        {
            scan.ShotRange = unit.m_AttackDistance;
            if (_siegeBodyLogged.Add("range " + tag))
                _plugin.Log.LogInfo("[siege] " + tag + " shoots " +
                    scan.ShotRange.ToString("0.#") + " m" +
                    (ShortRange(scan.ShotRange) ? ": too short for the walls, fights as infantry." : "."));
        }
        return scan;
    }

    private static float MeasureLift(Vector3 body)
    {
        float surface = float.NegativeInfinity;
        // Casts down over ShoutRange against all layers, ignoring triggers; only as many hits as
        // the shared static LiftHits array holds are seen.
        int hits = Physics.RaycastNonAlloc(body, Vector3.down, LiftHits, ShoutRange, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits; i++)
        {
            RaycastHit hit = LiftHits[i];
            // Keeps the highest upward-facing hit (normal.y ≥ 0.5, about 60° slope or flatter)
            // that is not part of a unit.
            if (hit.collider == null || hit.normal.y < 0.5f || hit.point.y <= surface)
                continue;
            if (hit.collider.GetComponentInParent<Landfall.TABS.Unit>() != null)
                continue;
            surface = hit.point.y;
        }
        if (float.IsNegativeInfinity(surface))
            return 0f;
        // Lift is the height above surface plus hip height, counted only beyond LiftThreshold;
        // when nothing is hit, lift is 0.
        float lift = body.y - surface - HipHeight;
        return lift > LiftThreshold ? lift : 0f;
    }

    private SiegeTask TaskOf(Combatant c)
    {
        if (!_siegeTasks.TryGetValue(c.Id, out SiegeTask? task))
            _siegeTasks[c.Id] = task = new SiegeTask { Job = SiegeJob.Native };
        return task;
    }

    private void SetJob(SiegeUnitInfo u, SiegeJob job, int target = 0, int slot = 0)
    {
        SiegeTask task = TaskOf(u.C);
        // Changing job or target clears Engaging and Returning; a new slot for the same job and
        // target keeps them.
        if (task.Job != job || task.Target != target)
            task.Engaging = task.Returning = false;
        task.Job = job;
        task.Target = target;
        task.Slot = slot;
    }

    private void UpdateSiegeAssignments()
    {
        if (BattleSeconds < _nextSiegePlan)
            return;
        _nextSiegePlan = BattleSeconds + 0.5f;
        // The stale ids are copied to a list first so the dictionary is not modified while being
        // enumerated.
        foreach (int id in _siegeTasks.Keys.Where(id => !_siegeInfoByCombatant.ContainsKey(id)).ToList())
            _siegeTasks.Remove(id);

        PlanAttackers();
        PlanDefenders();
        if (BattleSeconds >= _nextSiegeDiagnostics)
        {
            // The first plan logs immediately, the next log comes 6 s later, and then every 30 s.
            _nextSiegeDiagnostics = BattleSeconds + (_nextSiegeDiagnostics == 0f ? 6f : 30f);
            _plugin.Log.LogInfo("[siege] t=" + BattleSeconds.ToString("0") + "s attackers " + JobCounts(_siegeAttackers)
                + " | defenders " + JobCounts(_siegeDefenders) + " | " + SiegeDefenceSummary
                + (_siegeSally ? " · sally" : "") + (_siegeOverrun ? " · overrun" : ""));
        }
    }

    private string JobCounts(List<SiegeUnitInfo> side)
    {
        int ranged = side.Count(u => u.Ranged);
        int cavalry = side.Count(u => u.Cavalry);
        int large = side.Count(u => u.Large);
        int ordered = side.Count(u => !u.Ai);
        // Totals cover all rows, but job groups cover only AI-driven rows, sorted by enum value; a
        // row with no task counts as Native.
        IEnumerable<string> groups = side.Where(u => u.Ai)
            .GroupBy(u => _siegeTasks.TryGetValue(u.C.Id, out SiegeTask? t) ? t.Job : SiegeJob.Native)
            .OrderBy(g => g.Key)
            .Select(g => g.Key + " " + g.Count());
        return side.Count + " (" + ranged + " ranged, " + cavalry + " mounted, " + large + " large, " + ordered + " ordered): " + string.Join(", ", groups);
    }

    /// <summary>
    /// An attacker counts as past the walls when inside, on the wall, or currently climbing.
    /// </summary>
    private bool AttackerInside(SiegeUnitInfo u) => u.Inside || u.OnWall || _siegeClimbing.Contains(u.U.GetInstanceID());
}
