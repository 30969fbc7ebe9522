using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using UnityEngine;

namespace TabsBannerlord.Plugin;

internal sealed class OrderSystem {
    public static readonly string[] Groups = { "infantry", "ranged", "cavalry", "support", "monsters", "siege" };
    public const float StepDistance = 10f;
    // Charging troops within this distance of an enemy are left to the engine's own melee.
    const float ChargeRelease = 4f;
    const float FaceRelease = 6f;
    const float FollowDistance = 4.5f;
    readonly BattleSession _battle;
    readonly Dictionary<string, GroupState> _groups = new();
    readonly Dictionary<int, UnitOrder> _byUnit = new();
    readonly Dictionary<int, GroupState> _combatantOrders = new();
    readonly Dictionary<int, string> _combatantGroups = new();
    readonly Dictionary<string, FireOrder> _fire = new();
    readonly Dictionary<string, string> _focus = new();
    readonly Dictionary<string, SiegeRoutes> _routes = new();
    int _nextRevision;
    int _leaderCombatant = -1;

    public readonly HashSet<string> Selected = new();
    // Where a retreating unit counts as having reached safety.
    public float RetreatExitRadius = 6f;

    // Memoised per frame: the panel calls these many times a frame and each call would
    // otherwise rescan the whole unit map.
    int _statsFrame = -1;
    readonly Dictionary<string, int> _countIn = new();
    readonly Dictionary<string, int> _rangedIn = new();
    readonly Dictionary<string, string> _summaryOf = new();
    readonly HashSet<int> _seen = new();
    readonly HashSet<int> _seenRanged = new();

    public OrderSystem(BattleSession battle) {
        _battle = battle;
        foreach (var group in Groups)
            _groups[group] = new GroupState { MarkerKey = "group-" + group };
    }

    public static string OrderName(GroupOrder order) => order switch {
        GroupOrder.Native => "Attack",
        GroupOrder.FallBack => "Fall back",
        GroupOrder.Follow => "Follow",
        GroupOrder.Face => "Face",
        _ => order.ToString()
    };

    // Named as the player thinks of them, instead of the phalanx component they configure.
    public static string FormationName(DeploymentFormation formation) => formation switch {
        DeploymentFormation.ShieldWall => "Shield wall",
        _ => formation.ToString()
    };

    // Orders that lay out an arrival slot for each unit.
    static bool Marches(GroupOrder order) =>
        order is GroupOrder.Move or GroupOrder.Advance or GroupOrder.FallBack;

    static bool UsesSlots(GroupOrder order) => Marches(order) || order is GroupOrder.Hold or GroupOrder.Face or GroupOrder.Follow;

    public GroupOrder OrderOf(string group) => _groups.TryGetValue(group, out var gs) ? gs.Order : GroupOrder.Native;

    public string OrderSummaryOf(string group) {
        RefreshStats();
        return group != null && _summaryOf.TryGetValue(group, out var summary)
            ? summary : OrderName(GroupOrder.Native);
    }

    public GroupOrder OrderOfCombatant(Combatant c) => c == null
        ? GroupOrder.Native
        : _combatantOrders.TryGetValue(c.Id, out var own) ? own.Order
        : c.Group != null && _groups.TryGetValue(c.Group, out var gs) ? gs.Order
        : GroupOrder.Native;

    // What the player last ordered, not what the ranks have happened to settle into mid-march.
    public DeploymentFormation? FormationOf(string group) => group != null && _groups.TryGetValue(group, out var gs) && gs.Formed
        ? gs.Formation : null;

    public FireOrder FireOf(string group) => group != null && _fire.TryGetValue(group, out var fire) ? fire : FireOrder.AtWill;

    public string FocusOf(string group) => group != null && _focus.TryGetValue(group, out var focus) ? focus : null;

    public SiegeRoutes RoutesOf(string group) => group != null && _routes.TryGetValue(group, out var routes) ? routes : SiegeRoutes.All;

    // Current state for one group's settled move, so the crew can draw the target it marches
    // to. Hard-failed while the group has no surviving members or is not marching.
    public bool TryGetMoveTarget(string group, out Vector3 target, out int revision) {
        target = Vector3.zero;
        revision = 0;
        if (group == null || !_groups.TryGetValue(group, out var gs)) return false;
        if (!Marches(gs.Order)) return false;
        if (!_byUnit.Values.Any(u => u.Group == group && !_combatantOrders.ContainsKey(u.CombatantId)
                && !TabsAdapter.IsDown(u.Unit))) return false;
        target = gs.Target;
        revision = gs.MoveRevision;
        return true;
    }

    public IEnumerable<MoveOrderTarget> GetMoveTargets() {
        var seen = new HashSet<GroupState>();
        foreach (var unit in _byUnit.Values) {
            if (TabsAdapter.IsDown(unit.Unit)) continue;
            var gs = StateFor(unit);
            if (!Marches(gs.Order) || !seen.Add(gs)) continue;
            yield return new MoveOrderTarget(gs.MarkerKey, gs.Target, gs.MoveRevision);
        }
    }

    public bool HasOverride(UnitAPI api) => TryGet(api, out _, out _);

    // Whether this unit holds an order the player gave explicitly.
    public bool HasExplicitOrder(UnitAPI api) => api != null
        && _byUnit.TryGetValue(api.GetInstanceID(), out var uo) && !TabsAdapter.IsDown(uo.Unit) && StateFor(uo).Explicit;

    public void Track(Unit unit, Combatant c) {
        Invalidate();
        if (unit == null || !_battle.IsCommandable(c) || string.IsNullOrEmpty(c.Group)
            || !_groups.ContainsKey(c.Group)) return;
        var actorId = unit.GetInstanceID();
        _combatantGroups[c.Id] = c.Group;
        var liveId = unit.api != null ? unit.api.GetInstanceID() : actorId;
        // The unit is found by its actor id because the key it was stored under can change once
        // the unit's api exists; the old key is dropped so one actor never sits under two keys.
        var entry = _byUnit.FirstOrDefault(kv => kv.Value.ActorId == actorId);
        var uo = entry.Value;
        if (uo != null) {
            if (entry.Key != liveId) _byUnit.Remove(entry.Key);
            uo.Unit = unit;
            _byUnit[liveId] = uo;
            // Same combatant and group as before: the slots already laid out stay, and nothing is
            // reassigned.
            if (uo.CombatantId == c.Id && uo.Group == c.Group) return;
        } else {
            uo = new UnitOrder { Unit = unit, ActorId = actorId };
        }
        uo.CombatantId = c.Id;
        uo.Group = c.Group;
        _byUnit[liveId] = uo;
        var state = StateFor(uo);
        // A unit joining mid-order is fitted in at once. Under a per-unit order only its own
        // combatant is re-slotted; otherwise the whole group is re-laid so the grid or formation
        // takes it in.
        if (UsesSlots(state.Order)) {
            if (_combatantOrders.ContainsKey(c.Id)) AssignCombatantSlots(c.Id, state);
            else AssignSlots(c.Group);
        }
    }

    public void Untrack(Unit unit) {
        Invalidate();
        if (unit is null) return;
        UntrackActor(unit.GetInstanceID());
    }

    public void UntrackActor(int actorId) {
        Invalidate();
        foreach (var key in _byUnit.Where(kv => kv.Value.ActorId == actorId).Select(kv => kv.Key).ToList())
            _byUnit.Remove(key);
    }

    public void Clear() {
        Invalidate();
        _byUnit.Clear();
        _combatantOrders.Clear();
        _combatantGroups.Clear();
        _fire.Clear();
        _focus.Clear();
        _routes.Clear();
        _leaderCombatant = -1;
        Selected.Clear();
        foreach (var group in Groups)
            _groups[group] = new GroupState { MarkerKey = "group-" + group };
    }

    // Every count below derives from _byUnit, which mutates once per spawn or despawn.
    void Invalidate() => _statsFrame = -1;

    void RefreshStats() {
        // Counts and summaries are rebuilt at most once per frame. Invalidate resets the frame
        // stamp, so any change to the unit map forces a rebuild on the next read.
        if (_statsFrame == Time.frameCount) return;
        _statsFrame = Time.frameCount;
        foreach (var group in Groups) {
            _seen.Clear();
            _seenRanged.Clear();
            // The first live member's order is the summary candidate; any second distinct
            // order anywhere in the group collapses it to "Mixed". Cheaper than enumerating
            // a distinct set per group and allocation-free.
            GroupOrder first = GroupOrder.Native;
            int distinct = 0;
            foreach (var u in _byUnit.Values) {
                if (u.Group != group || TabsAdapter.IsDown(u.Unit)) continue;
                // Counted by combatant, not by unit: several live units of one combatant count
                // once.
                _seen.Add(u.CombatantId);
                if (u.Unit.api != null && u.Unit.api.IsRangedUnit) _seenRanged.Add(u.CombatantId);
                var order = StateFor(u).Order;
                if (distinct == 0) { first = order; distinct = 1; }
                else if (order != first) distinct = 2;
            }
            _countIn[group] = _seen.Count;
            _rangedIn[group] = _seenRanged.Count;
            // A group with no live members shows the group's own standing order, so an order given
            // to an empty group is still named.
            _summaryOf[group] = distinct > 1 ? "Mixed" : OrderName(distinct == 1 ? first : OrderOf(group));
        }
    }

    public int CountIn(string group) {
        RefreshStats();
        return group != null && _countIn.TryGetValue(group, out var n) ? n : 0;
    }

    public int RangedIn(string group) {
        RefreshStats();
        return group != null && _rangedIn.TryGetValue(group, out var n) ? n : 0;
    }

    public bool AnyRetreat {
        get {
            foreach (var gs in _groups.Values) if (gs.Order == GroupOrder.Retreat) return true;
            foreach (var gs in _combatantOrders.Values) if (gs.Order == GroupOrder.Retreat) return true;
            return false;
        }
    }

    // ------------------------------------------------------------------ commands

    public void ToggleGroup(string group) {
        if (group == null || !_groups.ContainsKey(group)) return;
        if (!Selected.Remove(group)) Selected.Add(group);
    }

    public void SelectAll() {
        Selected.Clear();
        foreach (var group in Groups)
            if (CountIn(group) > 0) Selected.Add(group);
    }

    public List<string> TargetGroups() => Groups.Where(g => CountIn(g) > 0 && (Selected.Count == 0 || Selected.Contains(g))).ToList();

    /// <summary>
    /// With a selection, Hold, Attack and Retreat still reach empty selected groups so later
    /// arrivals inherit them. Other orders skip groups with no troops. With nothing selected, only
    /// groups with troops are ordered.
    /// </summary>
    IEnumerable<string> Targets(GroupOrder order) => Groups.Where(g =>
        Selected.Count == 0
            ? CountIn(g) > 0
            : Selected.Contains(g) && (order == GroupOrder.Hold || order == GroupOrder.Native
                || order == GroupOrder.Retreat || CountIn(g) > 0)).ToList();

    // Applies an order to the selection. `point` is required for Move and Face and optional elsewhere.
    // Returns whether anything was commanded, so the caller can say why not.
    public bool Command(GroupOrder order, Vector3? point) => Command(order, point, out _);

    public bool Command(GroupOrder order, Vector3? point, out string refusal) {
        Invalidate();
        refusal = "";
        // A UI caller could hand in any raw int, and an absent point would NaN the move slots.
        if (!Enum.IsDefined(typeof(GroupOrder), order)
            || ((order == GroupOrder.Move || order == GroupOrder.Face) && (point == null || !Finite(point.Value)))) return false;
        Unit leader = null;
        if (order == GroupOrder.Follow) {
            leader = _battle.FollowLeader();
            if (leader == null) {
                refusal = "Your hero is not on the field to follow.";
                return false;
            }
            // The hero's combatant id is remembered so the hero is left out of the follow slots
            // and keeps its own control.
            _leaderCombatant = CombatantOf(leader);
        }
        bool any = false;
        foreach (var group in Targets(order)) {
            var gs = _groups[group];
            var centroid = Centroid(group);
            var target = gs.Target;
            var facing = gs.Facing;
            switch (order) {
                case GroupOrder.Move:
                    target = point!.Value;
                    var to = target - centroid; to.y = 0f;
                    // A target within 1 m of the centroid gives no usable direction, so the old
                    // facing is kept.
                    if (to.sqrMagnitude > 1f) facing = to.normalized;
                    break;
                case GroupOrder.Hold:
                    target = centroid;
                    // A formed group faces the enemy; otherwise it keeps the deployment zone's forward.
                    facing = gs.Formed ? _battle.EnemyDirectionFrom(centroid)
                        : _battle.PlayerZoneForward;
                    break;
                case GroupOrder.Face:
                    target = centroid;
                    var toward = point!.Value - centroid; toward.y = 0f;
                    // 0.25 is 0.5 m squared. Nearer than that the direction is too unstable to
                    // use. Only this group is skipped; the others are still ordered, and the last
                    // refusal message wins.
                    if (toward.sqrMagnitude < 0.25f) {
                        refusal = "Point further from the troops to show which way to face.";
                        continue;
                    }
                    facing = toward.normalized;
                    break;
                case GroupOrder.Advance:
                case GroupOrder.FallBack:
                    facing = _battle.EnemyDirectionFrom(centroid);
                    if (!TryStep(centroid, order == GroupOrder.Advance ? facing : -facing, out target)) {
                        refusal = "There is no open ground to " + (order == GroupOrder.Advance
                            ? "advance onto." : "fall back to.");
                        continue;
                    }
                    break;
                case GroupOrder.Follow:
                    FollowSpot(leader, out target, out facing, out gs.LeaderAt, out gs.LeaderFacing);
                    gs.NextFollow = 0f;
                    break;
            }
            // A new group order supersedes commands that had been given to single units.
            foreach (var cid in _combatantGroups.Where(pair => pair.Value == group).Select(pair => pair.Key).ToList())
                _combatantOrders.Remove(cid);
            gs.Order = order;
            gs.Explicit = true;
            gs.Target = target;
            gs.Facing = facing;
            // Only marching orders bump the revision, so a drawn move marker is replaced only when
            // a new march target is set.
            if (Marches(order)) gs.MoveRevision = ++_nextRevision;
            if (UsesSlots(order)) AssignSlots(group);
            if (order == GroupOrder.Retreat) _battle.OnGroupRetreat(group);
            any = true;
        }
        return any;
    }

    // Reforms the selection. A group already on a slot order keeps it, Follow included.
    public bool CommandFormation(DeploymentFormation formation) {
        Invalidate();
        if (!Enum.IsDefined(typeof(DeploymentFormation), formation)) return false;
        var any = false;
        foreach (var group in TargetGroups()) {
            var gs = _groups[group];
            gs.Formation = formation;
            gs.Formed = true;
            // A group with no slot order, or with units under orders of their own, is gathered
            // back into one body that holds where it stands, facing the enemy.
            if (!UsesSlots(gs.Order) || _combatantGroups.Any(pair => pair.Value == group && _combatantOrders.ContainsKey(pair.Key))) {
                foreach (var cid in _combatantGroups.Where(pair => pair.Value == group).Select(pair => pair.Key).ToList())
                    _combatantOrders.Remove(cid);
                var centroid = Centroid(group);
                gs.Order = GroupOrder.Hold;
                gs.Explicit = true;
                gs.Target = centroid;
                gs.Facing = _battle.EnemyDirectionFrom(centroid);
            }
            AssignSlots(group);
            any = true;
        }
        return any;
    }

    // Applies to the selection (or every group with troops when nothing is selected).
    // Like formation, this leaves the order the groups are executing untouched.
    public bool CommandFire(FireOrder fire, string focusGroup, IEnumerable<string> groups = null) {
        if (!Enum.IsDefined(typeof(FireOrder), fire) || (fire == FireOrder.Focus && string.IsNullOrEmpty(focusGroup))) return false;
        var any = false;
        foreach (var group in (groups ?? TargetGroups()).Where(g => _groups.ContainsKey(g)).Distinct()) {
            _fire[group] = fire;
            if (fire == FireOrder.Focus) _focus[group] = focusGroup;
            else _focus.Remove(group);
            any = true;
        }
        return any;
    }

    // Routes are set one toggle at a time; every targeted group gains or loses it together.
    public bool SetRoute(SiegeRoutes route, bool allowed, IEnumerable<string> groups = null) {
        var any = false;
        foreach (var group in (groups ?? TargetGroups()).Where(g => _groups.ContainsKey(g)).Distinct()) {
            var current = RoutesOf(group);
            // Routes are flags: allowing ORs the bit in, forbidding masks it out, and other routes
            // are left as they were.
            _routes[group] = allowed ? current | route : current & ~route;
            any = true;
        }
        return any;
    }

    public bool RouteAllowed(SiegeRoutes route, IEnumerable<string> groups = null) {
        var targets = (groups ?? TargetGroups()).ToList();
        // With no groups to ask, the answer is what the default of all routes would allow.
        return targets.Count == 0 ? ((SiegeRoutes.All & route) == route)
            : targets.All(g => (RoutesOf(g) & route) == route);
    }

    // Null means the selection agrees on nothing, so no mode is shown as active.
    public FireOrder? CommonFire(IEnumerable<string> groups = null, string focusGroup = null) {
        var list = (groups ?? TargetGroups()).ToList();
        if (list.Count == 0) return null;
        var fire = FireOf(list[0]);
        if (list.Any(g => FireOf(g) != fire)) return null;
        // Two groups both on Focus agree only if they focus the same group.
        return fire == FireOrder.Focus && list.Any(g => FocusOf(g) != FocusOf(list[0])) ? null : fire;
    }

    // Null means the selection has no one agreed formation (the Hold strip shows neither).
    public DeploymentFormation? CommonFormation() {
        var targets = TargetGroups();
        if (targets.Count == 0) return null;
        var first = FormationOf(targets[0]);
        return first != null && targets.All(g => FormationOf(g) == first) ? first : null;
    }

    // What far targets and units will do: the unique order the selection shares, or null
    // when the groups disagree (or match no named button). Order names and combatant
    // summaries share one vocabulary, so this uses that bridge instead of a second encoding.
    public GroupOrder? CommonOrder() {
        var targets = TargetGroups();
        if (targets.Count == 0) return null;
        // Agreement is judged on the shown summaries, so a group reading "Mixed" never matches a
        // single order.
        var names = targets.Select(OrderSummaryOf).Distinct().ToList();
        if (names.Count != 1) return null;
        foreach (GroupOrder order in Enum.GetValues(typeof(GroupOrder)))
            if (OrderName(order) == names[0]) return order;
        return null;
    }

    // Orders specific units without changing the rest of any group. Combatant ids are the
    // handles far targets hand over. Assignment and loss cleanup stay per combatant.
    public bool CommandCombatants(IEnumerable<int> ids, GroupOrder order, Vector3? point) {
        Invalidate();
        if (ids == null || !Enum.IsDefined(typeof(GroupOrder), order)
            || ((order == GroupOrder.Move || order == GroupOrder.Face) && (point == null || !Finite(point.Value)))) return false;
        var requested = new HashSet<int>(ids);
        var units = _byUnit.Values.Where(u => requested.Contains(u.CombatantId) && !TabsAdapter.IsDown(u.Unit)).ToList();
        if (units.Count == 0 || units.Any(u => !Finite(TabsAdapter.Position(u.Unit)))) return false;
        var centroid = MeanPosition(units);
        // One state object is shared by every combatant in this command. Its marker key is made
        // unique by the revision, so separate selections never share a marker.
        var gs = new GroupState {
            Order = order, Explicit = true, Target = order == GroupOrder.Move ? point.Value : centroid,
            Facing = _battle.PlayerZoneForward, MoveRevision = ++_nextRevision,
            MarkerKey = "selection-" + _nextRevision,
        };
        switch (order) {
            case GroupOrder.Face:
                var toward = point!.Value - centroid; toward.y = 0f;
                // Unlike the group command, too close a point is not refused here: the facing
                // stays the deployment zone's forward.
                if (toward.sqrMagnitude > 0.25f) gs.Facing = toward.normalized;
                break;
            case GroupOrder.Advance:
            case GroupOrder.FallBack:
                gs.Facing = _battle.EnemyDirectionFrom(centroid);
                if (!TryStep(centroid, order == GroupOrder.Advance ? gs.Facing : -gs.Facing, out gs.Target))
                    gs.Order = GroupOrder.Hold;
                break;
            case GroupOrder.Follow:
                var leader = _battle.FollowLeader();
                if (leader == null) gs.Order = GroupOrder.Hold;
                else {
                    _leaderCombatant = CombatantOf(leader);
                    FollowSpot(leader, out gs.Target, out gs.Facing, out gs.LeaderAt, out gs.LeaderFacing);
                }
                break;
        }
        foreach (var byCombatant in units.GroupBy(u => u.CombatantId)) {
            // Each combatant keeps its offset from the selection's centre, so the selection
            // arrives in the shape it had when ordered.
            gs.CombatantOffsets[byCombatant.Key] = MeanPosition(byCombatant) - centroid;
            _combatantOrders[byCombatant.Key] = gs;
        }
        foreach (var cid in gs.CombatantOffsets.Keys.ToList()) AssignCombatantSlots(cid, gs);
        return true;
    }

    public void Tick(float battleSeconds) {
        bool following = false;
        foreach (var group in Groups) if (_groups[group].Order == GroupOrder.Follow) { following = true; break; }
        if (!following) foreach (var gs in _combatantOrders.Values) if (gs.Order == GroupOrder.Follow) { following = true; break; }
        if (!following) {
            _leaderCombatant = -1;
            return;
        }
        var leader = _battle.FollowLeader();
        _leaderCombatant = CombatantOf(leader);
        if (leader == null) return;
        foreach (var group in Groups) {
            var gs = _groups[group];
            // Re-forming is checked at most every 0.4 s of battle time, about 2.5 times a second,
            // whatever the frame rate.
            if (gs.Order != GroupOrder.Follow || battleSeconds < gs.NextFollow) continue;
            gs.NextFollow = battleSeconds + 0.4f;
            if (!LeaderMoved(gs, leader)) continue;
            FollowSpot(leader, out gs.Target, out gs.Facing, out gs.LeaderAt, out gs.LeaderFacing);
            AssignSlots(group);
        }
        // Distinct is needed because one shared state can belong to many combatants; without it
        // that state would be re-formed once per combatant.
        foreach (var gs in _combatantOrders.Values.Where(s => s.Order == GroupOrder.Follow).Distinct().ToList()) {
            if (battleSeconds < gs.NextFollow) continue;
            gs.NextFollow = battleSeconds + 0.4f;
            if (!LeaderMoved(gs, leader)) continue;
            FollowSpot(leader, out gs.Target, out gs.Facing, out gs.LeaderAt, out gs.LeaderFacing);
            foreach (var cid in _combatantOrders.Where(pair => pair.Value == gs).Select(pair => pair.Key).ToList())
                AssignCombatantSlots(cid, gs);
        }
    }

    int CombatantOf(Unit unit) => unit != null && _byUnit.TryGetValue(unit.GetInstanceID(), out var u) ? u.CombatantId : -1;

    // Following re-forms the ranks when the hero moves a step or turns.
    static bool LeaderMoved(GroupState gs, Unit leader) {
        var moved = TabsAdapter.Position(leader) - gs.LeaderAt; moved.y = 0f;
        var turned = Vector3.Angle(LeaderForward(leader), gs.LeaderFacing);
        // 2.25 is 1.5 m squared. The ranks re-form after the hero walks 1.5 m on the ground or
        // turns more than 30 degrees.
        return moved.sqrMagnitude > 2.25f || turned > 30f;
    }

    // The hero's flat facing, read from its forward object, then its rig, then the unit itself.
    static Vector3 LeaderForward(Unit leader) {
        var d = leader.data;
        var f = d != null && d.characterForwardObject != null ? d.characterForwardObject.forward
            : d != null && d.mainRig != null ? d.mainRig.transform.forward : leader.transform.forward;
        f.y = 0f;
        // A near-vertical or zero forward has no flat direction, so world forward is used.
        return f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward;
    }

    void FollowSpot(Unit leader, out Vector3 target, out Vector3 facing,
        out Vector3 leaderAt, out Vector3 leaderFacing) {
        leaderAt = TabsAdapter.Position(leader);
        leaderFacing = LeaderForward(leader);
        facing = leaderFacing;
        // The follow spot is 4.5 m behind the hero along its facing. If that ground cannot be
        // ordered, the hero's own position is used.
        var spot = leaderAt - leaderFacing * FollowDistance;
        target = _battle.TryOrderGround(spot, out var usable) ? usable : leaderAt;
    }

    // Walks back from a preferred depth until a drawn point still rests on the walkable ground,
    // so a position behind a wall or off the arena edge still orders the nearest reachable spot.
    bool TryStep(Vector3 from, Vector3 direction, out Vector3 target) {
        target = from;
        if (direction.sqrMagnitude < 0.01f) return false;
        // Tries 10 m, then 6 m, then 3 m, and takes the first depth that lands on orderable
        // ground.
        foreach (var distance in new[] { StepDistance, StepDistance * 0.6f, StepDistance * 0.3f })
            if (_battle.TryOrderGround(from + direction.normalized * distance, out var usable)) {
                target = usable;
                return true;
            }
        return false;
    }

    GroupState StateFor(UnitOrder unit) => _combatantOrders.TryGetValue(unit.CombatantId, out var own) ? own : _groups[unit.Group];

    static Vector3 MeanPosition(IEnumerable<UnitOrder> members) {
        var sum = Vector3.zero;
        var n = 0;
        foreach (var member in members) { sum += TabsAdapter.Position(member.Unit); n++; }
        return n > 0 ? sum / n : Vector3.zero;
    }

    void AssignCombatantSlots(int combatantId, GroupState state) {
        var members = _byUnit.Values.Where(u => u.CombatantId == combatantId && !TabsAdapter.IsDown(u.Unit)).ToList();
        var centroid = MeanPosition(members);
        if (!state.CombatantOffsets.TryGetValue(combatantId, out var offset)) offset = Vector3.zero;
        // Follow re-forms on the hero's facing, so each offset turns with the hero.
        if (state.Order == GroupOrder.Follow) offset = Quaternion.FromToRotation(_battle.PlayerZoneForward, state.Facing) * offset;
        foreach (var member in members) {
            // Each unit keeps its place relative to its combatant's centre, so a combatant's units
            // move as one block.
            member.Slot = state.Target + offset + TabsAdapter.Position(member.Unit) - centroid;
            member.Arrived = false;
        }
    }

    static bool Finite(Vector3 point) => !(float.IsNaN(point.x) || float.IsInfinity(point.x)
        || float.IsNaN(point.y) || float.IsInfinity(point.y)
        || float.IsNaN(point.z) || float.IsInfinity(point.z));

    void AssignSlots(string group) {
        var gs = _groups[group];
        // The sort by combatant and then actor gives the same slot order on every call, so units
        // don't swap slots when the group is re-laid. While following, the hero is left out.
        var members = _byUnit.Values
            .Where(u => u.Group == group && !_combatantOrders.ContainsKey(u.CombatantId) && !TabsAdapter.IsDown(u.Unit)
                && !(gs.Order == GroupOrder.Follow && u.CombatantId == _leaderCombatant)).OrderBy(u => u.CombatantId).ThenBy(u => u.ActorId).ToList();
        if (members.Count == 0) return;
        // If the formation cannot be placed, the group falls back to the plain grid below.
        if (gs.Formed && FormationSlots(gs, members)) return;
        var right = Vector3.Cross(Vector3.up, gs.Facing);
        // Roughly a block three times wider than deep, clamped to 4–16 columns. For example, 12
        // members give ceil(sqrt 36) = 6 columns, 2 members give 3, raised to 4, and 100 members
        // give 18, capped at 16.
        var columns = Math.Max(4, Math.Min(16, (int)Math.Ceiling(Math.Sqrt(members.Count * 3d))));
        for (var i = 0; i < members.Count; i++) {
            var row = i / columns;
            var col = i % columns;
            // Slots are 2.2 m apart and centred on the target across the facing. With 4 columns
            // the side offsets are -3.3, -1.1, 1.1 and 3.3 m, and rows step back 2.2 m.
            members[i].Slot = gs.Target - gs.Facing * (row * 2.2f) + right * ((col - (columns - 1) * 0.5f) * 2.2f);
            members[i].Arrived = false;
        }
    }

    // Combatants keep their whole ranks together: TryForm places each combatant's centre,
    // and every unit keeps its own offset from that centre.
    bool FormationSlots(GroupState gs, List<UnitOrder> members) {
        var ranks = members.GroupBy(m => m.CombatantId).OrderBy(t => t.Key).ToList();
        var centroids = new Dictionary<int, Vector3>();
        var placements = new List<DeploymentPlacement>(ranks.Count);
        foreach (var rank in ranks) {
            var centroid = MeanPosition(rank);
            centroids[rank.Key] = centroid;
            placements.Add(new DeploymentPlacement(rank.Key, new Vec2(centroid.x, centroid.z), 0d,
                _battle.FormationRadius(rank.Key)));
        }
        // Heading is in degrees, clockwise from +z: a facing of (1,0,0) gives 90 and (0,0,1) gives
        // 0.
        var heading = Math.Atan2(gs.Facing.x, gs.Facing.z) * 180d / Math.PI;
        DeploymentLayout.TryForm(placements, ranks.Select(t => t.Key),
            new Vec2(gs.Target.x, gs.Target.z), heading, gs.Formation, 0, 1d, null,
            out var placed, out _);
        if (placed == null) return false;
        var anchors = placed.ToDictionary(p => p.CombatantId, p => p.Position);
        foreach (var rank in ranks) {
            // Any combatant left unplaced fails the whole layout, and the group falls back to the
            // grid. Units already given slots here are overwritten by the grid.
            if (!anchors.TryGetValue(rank.Key, out var anchor)) return false;
            var target = new Vector3((float)anchor.X, gs.Target.y, (float)anchor.Y);
            foreach (var member in rank) {
                member.Slot = target + TabsAdapter.Position(member.Unit) - centroids[rank.Key];
                member.Arrived = false;
            }
        }
        return true;
    }

    Vector3 Centroid(string group) {
        var points = new List<Vector3>();
        foreach (var u in _byUnit.Values)
            if (u.Group == group && !TabsAdapter.IsDown(u.Unit)) points.Add(TabsAdapter.Position(u.Unit));
        // A group with no live units uses the retreat point as its centre.
        if (points.Count == 0) return RetreatPoint;
        var sum = Vector3.zero;
        foreach (var p in points) sum += p;
        return sum / points.Count;
    }

    // Where a retreating group is fleeing, set by the host.
    public Vector3 RetreatPoint;

    bool TryGet(UnitAPI api, out UnitOrder uo, out GroupState gs) {
        uo = null;
        gs = null;
        // Possessed units and charging units in a siege battle get no override and stay under the
        // engine's control.
        if (api == null || !_byUnit.TryGetValue(api.GetInstanceID(), out uo) || TabsAdapter.IsDown(uo.Unit)
            || api.IsPossessed
            || (StateFor(uo).Order == GroupOrder.Charge && _battle.IsSiegeBattle)) return false;
        gs = StateFor(uo);
        // The standing Attack order is left to the engine, and so is the hero under Follow.
        return gs.Order != GroupOrder.Native && !(gs.Order == GroupOrder.Follow && uo.CombatantId == _leaderCombatant);
    }

    public bool FireFor(UnitAPI api, out FireOrder fire, out string focus, out Unit unit) {
        fire = FireOrder.AtWill;
        focus = null;
        unit = null;
        if (api == null || api.IsPossessed || !_byUnit.TryGetValue(api.GetInstanceID(), out var uo) || TabsAdapter.IsDown(uo.Unit)) return false;
        unit = uo.Unit;
        fire = FireOf(uo.Group);
        focus = fire == FireOrder.Focus ? FocusOf(uo.Group) : null;
        return true;
    }

    public void OverrideLook(UnitAPI api, ref Vector3 direction) {
        if (!TryGet(api, out var uo, out var gs)) return;
        var at = api.transform.position;
        var unit = uo.Unit;
        if (unit != null) at = TabsAdapter.Position(unit);
        if (gs.Order == GroupOrder.Charge) {
            if (!_battle.NearestEnemy(at, null, out var threat)) return;
            // Up on top of its quarry: the normal melee system owns the turning from here.
            var closing = threat - at;
            closing.y = 0f;
            // Within 4 m the look is not overridden.
            if (closing.magnitude <= ChargeRelease) return;
            // From across the moat a straight charge runs into the escarpment and stalls.
            if (!_battle.TrySiegeOrderWaypoint(unit, at, threat, out var way)) return;
            closing = way - at; closing.y = 0f;
            if (closing.sqrMagnitude > 0.01f) direction = closing.normalized;
            return;
        }
        var target = gs.Order == GroupOrder.Retreat ? RetreatPoint : uo.Slot;
        var toward = target - at;
        toward.y = 0f;
        // Small slot drift is left alone.
        if (gs.Order == GroupOrder.Hold && toward.magnitude < 2.5f) return;
        if (gs.Order == GroupOrder.Face && toward.magnitude < 2.5f) {
            // Stay turned while the facing is clear; once a foe closes in, hand the troop
            // back to the engine so it defends rather than holding a photo-worthy stare.
            if (_battle.NearestEnemy(at, null, out var close) && (close - at).sqrMagnitude < FaceRelease * FaceRelease)
                return;
            direction = gs.Facing;
            return;
        }
        // Once any of the group has reached its ground, hold the line rather than
        // converging on the central point and bunching up.
        if ((Marches(gs.Order) || gs.Order == GroupOrder.Follow) && (toward.magnitude < 1.5f
            || uo.Arrived && toward.magnitude <= 2.5f)) {
            uo.Arrived = true;
            return;
        }
        // A 3D hover "above the castle" clips into the curtain wall and the nav snaps it back
        // every frame, so the march stalled outside the doors. The pathfinding model is what
        // the unit can actually walk to (it climbs the stairs and crosses the bridge), so aim
        // there rather than at a point floating above it.
        if (!_battle.TrySiegeOrderWaypoint(unit, at, target, out var waypoint)) return;
        toward = waypoint - at;
        toward.y = 0f;
        if (toward.sqrMagnitude > 0.01f) direction = toward.normalized;
    }

    public void OverrideSpeed(UnitAPI api, ref float speed) {
        if (!TryGet(api, out var uo, out var gs)) return;
        var unit = uo.Unit;
        var pos = unit != null ? TabsAdapter.Position(unit) : api.transform.position;
        if (gs.Order == GroupOrder.Charge) {
            if (_battle.NearestEnemy(pos, null, out var threat)) {
                var closing = threat - pos;
                closing.y = 0f;
                // Beyond 4 m charging troops run at full pace; nearer, the engine's speed stands.
                if (closing.magnitude > ChargeRelease) speed = 1f;
            }
            return;
        }
        var target = gs.Order == GroupOrder.Retreat ? RetreatPoint : uo.Slot;
        var toward = target - pos;
        toward.y = 0f;
        var distance = toward.magnitude;
        // With no walkable waypoint to the target, the unit stops rather than pushing into a wall.
        if (!_battle.TrySiegeOrderWaypoint(unit, pos, target, out _)) {
            speed = 0f;
            return;
        }
        if (gs.Order == GroupOrder.Retreat) {
            speed = 1f;
            return;
        }
        if (Marches(gs.Order) || gs.Order == GroupOrder.Follow) {
            // Arrived troops only move again when pushed well off their slot.
            speed = uo.Arrived || distance < 1.5f ? distance > 2.5f ? 1f : 0f : 1f;
            return;
        }
        if (gs.Order == GroupOrder.Hold || gs.Order == GroupOrder.Face) speed = distance > 2.5f ? 1f : 0f;
    }

    // Combatants whose live units are all retreating and have reached the marker. The host removes them.
    public List<int> RetreatedOut() {
        var gone = new List<int>();
        foreach (var byCombatant in _byUnit.Values.Where(u => !TabsAdapter.IsDown(u.Unit))
                     .GroupBy(u => u.CombatantId)) {
            var all = true;
            foreach (var unit in byCombatant) {
                if (StateFor(unit).Order != GroupOrder.Retreat) { all = false; break; }
                var d = TabsAdapter.Position(unit.Unit) - RetreatPoint;
                d.y = 0f;
                // Written as a negation so a NaN distance also counts as not arrived.
                if (!(d.magnitude <= RetreatExitRadius)) { all = false; break; }
            }
            if (all) gone.Add(byCombatant.Key);
        }
        return gone;
    }

    public void RetreatEverything() {
        Invalidate();
        Selected.Clear();
        // With the per-unit orders cleared, every unit resolves to its group's Retreat.
        _combatantOrders.Clear();
        foreach (var group in Groups) {
            _groups[group].Order = GroupOrder.Retreat;
            _groups[group].Explicit = true;
        }
    }

    sealed class GroupState {
        public GroupOrder Order;
        public bool Explicit;
        public Vector3 Target;
        public Vector3 Facing = Vector3.forward;
        public int MoveRevision;
        public string MarkerKey;
        public DeploymentFormation Formation;
        public bool Formed;
        public readonly Dictionary<int, Vector3> CombatantOffsets = new();
        // Where the hero stood and faced when the ranks were last set, so the ranks re-form
        // only once the hero has moved on. NextFollow rations the re-forming to a few a
        // second whatever the frame rate.
        public Vector3 LeaderAt;
        public Vector3 LeaderFacing;
        public float NextFollow;
    }

    sealed class UnitOrder {
        public Unit Unit;
        public int ActorId;
        public int CombatantId;
        public string Group;
        public Vector3 Slot;
        public bool Arrived;
    }
}
