/*
 * Turns each siege unit's task into a per-frame direction and speed, and picks or refreshes
 * defender jobs (sorties, heavy reserve spots, slot assignment) plus the crew counts reported to
 * the engines. SiegeLook and SiegeSpeed both call Steer, which caches one SiegeSteer per actor per
 * frame, so the second caller in a frame reuses the first result. Steer dispatches on the job to
 * Station, MoveTo, Engage or Defend. EngageNearby and Defend leave their chosen enemy in the
 * shared _engageEnemy field, which Engage reads right after, so those calls must stay paired.
 * MoveTo rebuilds navigation waypoints under a shared budget of four per frame, and StairAssist
 * overrides waypoints when the goal is on another level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.SiegePresentation;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class BattleSession
    {
        // Send defenders out to fight attackers in front of the walls
        private void FightOutside(List<SiegeUnitInfo> ai)
        {
            // Built lazily on the first eligible defender, so the attacker query only runs when
            // some defender can sally.
            List<SiegeUnitInfo> sortie = null;
            // With a gate open, a breach, or any ladder raised, defenders only sally at attackers
            // within 30 units; otherwise the nearest attacker at any distance qualifies.
            bool lure = SiegeGateOpen || _siegeLayout.LeftBreach || _siegeLayout.RightBreach;
            if (!lure)
            {
                for (int ladderIndex = 0; ladderIndex < SiegeLayout.LadderXs.Length; ladderIndex++)
                {
                    if (_siegeEngines.Ladders[ladderIndex].State == LadderState.Raised)
                    {
                        lure = true;
                        break;
                    }
                }
            }
            // Walks backward because claimed defenders are removed with RemoveAt, which would
            // otherwise skip the following entry.
            for (int unitIndex = ai.Count - 1; unitIndex >= 0; unitIndex--)
            {
                SiegeUnitInfo info = ai[unitIndex];
                // Only defenders outside, on the ground, not flying, not climbing and at local z
                // of -3 or lower are considered.
                if (info.Inside || info.OnWall || info.Flies || info.Local.z > -3f || _siegeClimbing.Contains(info.U.GetInstanceID())) continue;
                // Targets are outside, off the wall, at local z below -2.5, reachable and not
                // climbing.
                sortie ??= _siegeAttackers.Where(a => !a.Inside && !a.OnWall && a.Local.z < -2.5f && !Unreachable(a) && !_siegeClimbing.Contains(a.U.GetInstanceID())).ToList();
                // With no targets, the remaining defenders stay in ai for the caller.
                if (sortie.Count == 0) return;
                SiegeTask task = TaskOf(info.C);
                SiegeUnitInfo target = null;
                // A defender already sallying keeps its locked target while that target still
                // qualifies, so it does not switch targets every frame.
                if (task.Job == SiegeJob.Sally && _siegeInfoByCombatant.TryGetValue(task.Target, out SiegeUnitInfo locked) && sortie.Contains(locked)) target = locked;
                if (target == null)
                {
                    // With a lure, 30f * 30f caps the squared distance at 900: an attacker 35
                    // units away gives 1225, so no target is picked and the defender stays in ai.
                    float best = lure ? 30f * 30f : float.MaxValue;
                    foreach (SiegeUnitInfo candidate in sortie)
                    {
                        float d = (candidate.P - info.P).sqrMagnitude;
                        if (d < best) { best = d; target = candidate; }
                    }
                }
                if (target == null) continue;
                // SetJob is only called when the job or target changes.
                if (task.Job != SiegeJob.Sally || task.Target != target.C.Id) SetJob(info, SiegeJob.Sally, target.C.Id, 0);
                // The caller's list loses this defender, so whatever the caller does next with ai
                // no longer includes it.
                ai.RemoveAt(unitIndex);
            }
        }


        // Waiting spots for large defenders, sorted by distance from the openings
        private List<Vector3> HeavySpots()
        {
            // Computed on the first call and returned from the cache afterwards, using the
            // openings present at that first call.
            if (_heavySpots != null) return _heavySpots;
            // Openings are local x positions: the gate at 0 and each breached side at ±42.
            List<float> openings = new List<float> { 0f };
            foreach (int side in new[] { -1, 1 }) if (_siegeLayout.HasBreach(side)) openings.Add(side * 42f);
            List<Vector3> spots = new List<Vector3>();
            // Candidate rows are z = 14, 25, 36, 47 and columns x = -60 to 60 in steps of 12, so
            // 44 candidates before filtering.
            for (float z = 14f; z <= 47f; z += 11f)
                for (float x = -60f; x <= 60f; x += 12f)
                {
                    // Skips the central band where |x| is within MinimumSiegeShotRange and z lies
                    // between ShoutRange and 36.
                    if (Math.Abs(x) <= MinimumSiegeShotRange && z >= ShoutRange && z <= 36f) continue;
                    // Only the z = 14 row is affected: spots within 11 of the centre or of an
                    // opening are skipped; with a right breach, x = 36 and x = 48 both fall within
                    // 11 of 42.
                    if (z <= 22f && (Math.Abs(x) <= 11f || openings.Any(o => Math.Abs(x - o) <= 11f))) continue;
                    Vector3 spot = SiegeWorld(x, 0f, z);
                    // Without navigation, or where the spot is not walkable within 5, nothing is
                    // added, and AssignHeavySpots then returns early on an empty list.
                    if (_siegeNavigation != null && _siegeNavigation.IsWalkable(spot, 5f)) spots.Add(spot);
                }
            // Sorted by flat squared distance to the nearest opening, measured at offset (o, 10)
            // from SiegeOrigin, so spots nearest an opening come first.
            _heavySpots = spots
                .OrderBy(p => openings.Min(o => new Vector2(p.x - SiegeOrigin.x - o, p.z - SiegeOrigin.z - 10f).sqrMagnitude))
                .ToList();
            _plugin.Log.LogInfo("[siege] " + _heavySpots.Count + " waiting spots for large defenders.");
            return _heavySpots;
        }

        /// <summary>
        /// Gives every unit a CourtyardReserve job with target 4 and a slot index into HeavySpots.
        /// A unit keeps its slot if that slot is still in range and not already claimed; taken.Add
        /// returning false marks a duplicate, so the second claimant is reassigned.
        /// </summary>
        private void AssignHeavySpots(List<SiegeUnitInfo> units)
        {
            List<Vector3> spots = HeavySpots();
            if (units.Count == 0 || spots.Count == 0) return;
            HashSet<int> taken = new HashSet<int>();
            List<SiegeUnitInfo> free = new List<SiegeUnitInfo>();
            foreach (SiegeUnitInfo u in units)
            {
                SiegeTask t = TaskOf(u.C);
                if (t.Job == SiegeJob.CourtyardReserve && t.Target == 4 && t.Slot < spots.Count && taken.Add(t.Slot))
                    continue;
                free.Add(u);
            }
            // Spots are filled in sorted order, each taking the closest remaining free unit, so
            // spots nearest the openings fill first.
            for (int i = 0; i < spots.Count && free.Count > 0; i++)
            {
                if (taken.Contains(i)) continue;
                SiegeUnitInfo u = free.OrderBy(x => (x.P - spots[i]).sqrMagnitude).First();
                free.Remove(u);
                taken.Add(i);
                SetJob(u, SiegeJob.CourtyardReserve, 4, i);
            }
            // Extra units share spots by index: with 10 spots, 3 leftovers get slots 0, 1 and 2.
            // Dividing by spots.Count is safe because the early return rules out zero.
            for (int i = 0; i < free.Count; i++)
                SetJob(free[i], SiegeJob.CourtyardReserve, 4, i % spots.Count);
        }

        // Spots in the mobile front row
        private List<Vector3> MobileSpots(int opening)
        {
            // Opening 3 maps to x = 42, 2 to -42, anything else to 0; the grid spans ox ± 6 in
            // steps of 3 and z 11 to 17 in steps of 3, giving 15 spots.
            float ox = MobileOpeningX(opening);
            return Grid(ox - 6f, ox + 6f, 3f, 11f, 17f, 3f, 0f);
        }

        // Horizontal breach position
        private static float MobileOpeningX(int opening) => opening == 3 ? 42f : opening == 2 ? -42f : 0f;

        // Spots over an x/z grid
        private List<Vector3> Grid(float x0, float x1, float dx, float z0, float z1, float dz, float y = 0f)
        {
            // Bounds are inclusive with a 0.01 tolerance for float accumulation; z is the outer
            // loop, so spots are listed row by row.
            List<Vector3> list = new List<Vector3>();
            for (float z = z0; z <= z1 + 0.01f; z += dz)
                for (float x = x0; x <= x1 + 0.01f; x += dx)
                    list.Add(SiegeWorld(x, y, z));
            return list;
        }

        // Keep each soldier on one nearby free spot
        private void AssignSpots(List<SiegeUnitInfo> units, SiegeJob job, int target, List<Vector3> spots)
        {
            // Keeps each unit's valid, unclaimed slot, then gives every other unit its nearest
            // untaken spot.
            if (spots.Count == 0) return;
            HashSet<int> taken = new HashSet<int>();
            List<SiegeUnitInfo> free = new List<SiegeUnitInfo>();
            foreach (SiegeUnitInfo u in units)
            {
                SiegeTask t = TaskOf(u.C);
                if (t.Job == job && t.Target == target && t.Slot < spots.Count && taken.Add(t.Slot))
                    continue;
                free.Add(u);
            }
            foreach (SiegeUnitInfo u in free)
            {
                int slot = -1;
                float best = float.MaxValue;
                for (int i = 0; i < spots.Count; i++)
                {
                    if (taken.Contains(i)) continue;
                    float d = (spots[i] - u.P).sqrMagnitude;
                    if (d < best) { best = d; slot = i; }
                }
                // Once all spots are taken, taken.Count no longer grows, so every overflow unit
                // gets the same slot: with 6 spots and 8 units, both extras get slot 0.
                if (slot < 0) slot = taken.Count % spots.Count;
                else taken.Add(slot);
                SetJob(u, job, target, slot);
            }
        }

        // Flat distance check with a height limit
        private static bool Near(Vector3 a, Vector3 b, float radius) =>
            (a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z) < radius * radius
            && Math.Abs(a.y - b.y) < Touching;

        // Count attackers on the work spot
        private int GateCrewAtGate()
        {
            // The work spot sits 4.4 units in front of the gate centre; any attacker with Ai false
            // is counted whatever its job.
            Vector3 spot = SiegeWorld(0f, 0f, -4.4f);
            int n = 0;
            foreach (SiegeUnitInfo u in _siegeAttackers)
                if ((TaskOf(u.C).Job == SiegeJob.GateCrew || !u.Ai) && Near(u.P, spot, TalkReach)) n++;
            return n;
        }

        // Tell the engines who is at them: the crews on their ram and tower slots, and who stands
        // at each ladder's foot and landing
        private void ReportEnginePresence()
        {
            // Crew slot indexes are clamped to the last slot; a crew member counts only within 2
            // units flat of its slot.
            int ram = 0;
            // Index 0 collects tower targets below 0 and index 1 collects targets of 0 or above,
            // matching the -1 and 1 calls below.
            int[] towers = new int[2];
            foreach (SiegeUnitInfo u in _siegeAttackers)
            {
                SiegeTask t = TaskOf(u.C);
                if (t.Job == SiegeJob.RamCrew && _siegeEngines.HasRam
                    && Near(u.P, _siegeEngines.RamWorld(SiegeLayout.RamCrewSlots[Math.Min(t.Slot, SiegeLayout.RamCrewSlots.Length - 1)]), 2f)) ram++;
                else if (t.Job == SiegeJob.TowerCrew && _siegeEngines.TowerOn(t.Target).Present
                    && Near(u.P, _siegeEngines.TowerWorld(t.Target, SiegeLayout.TowerCrewSlots[Math.Min(t.Slot, SiegeLayout.TowerCrewSlots.Length - 1)]), 2f)) towers[t.Target >= 0 ? 1 : 0]++;
            }
            _siegeEngines.SetRamCrew(ram);
            _siegeEngines.SetTowerCrew(-1, towers[0]);
            _siegeEngines.SetTowerCrew(1, towers[1]);
            // For each ladder: attackers within 3 of the foot, then defenders and attackers within
            // 3 of the landing.
            for (int i = 0; i < _siegeEngines.Ladders.Length; i++)
            {
                Vector3 foot = _siegeEngines.RouteFootWorld(i), landing = _siegeEngines.RouteLandingWorld(i);
                _siegeEngines.SetLadderPresence(i, _siegeAttackers.Count(u => Near(u.P, foot, 3f)),
                    _siegeDefenders.Count(u => Near(u.P, landing, 3f)), _siegeAttackers.Count(u => Near(u.P, landing, 3f)));
            }
        }

        // Count defenders contesting the gate
        private int DefendersContestingGate()
        {
            // Measured from the ram's origin when a ram exists, otherwise from the gate work spot.
            Vector3 spot = _siegeEngines.HasRam ? _siegeEngines.RamWorld(Vector3.zero) : SiegeWorld(0f, 0f, -4.4f);
            int n = 0;
            foreach (SiegeUnitInfo u in _siegeDefenders)
                if (u.Local.z < -3f && u.Local.y < 3f && Near(u.P, spot, 7f)) n++;
            return n;
        }

        // Face the siege steering direction
        internal bool SiegeLook(UnitAPI api, ref Vector3 direction)
        {
            // Returning false leaves the caller's direction untouched.
            SiegeSteer steer = Steer(api);
            if (steer == null || !steer.Handled) return false;
            // A zero direction, as when holding or standing to shoot, keeps the caller's facing
            // but still returns true.
            if (steer.Steer && steer.Direction.sqrMagnitude > 0.01f) direction = steer.Direction;
            return true;
        }

        // Apply siege speed
        internal bool SiegeSpeed(UnitAPI api, ref float speed)
        {
            SiegeSteer result = Steer(api);
            if (result == null || !result.Handled) return false;
            // A holding unit gets speed 0 here.
            if (result.Steer) speed = result.Speed;
            return true;
        }

        // Solve siege movement
        private SiegeSteer Steer(UnitAPI api)
        {
            // A null result makes both callers return false.
            if (_siegeEngines == null || api == null || !Fighting) return null;
            // Resolves the API object to an actor id, then to its unit and owning combatant; any
            // miss leaves the unit unsteered.
            if (!_siegeApiActors.TryGetValue(api.GetInstanceID(), out int actorId) || !_actors.TryGetValue(actorId, out Unit unit) || !_actorOwners.TryGetValue(actorId, out Combatant c)) return null;
            // NextPath starts at a random 0 to 1 seconds so the first path rebuilds of many units
            // are staggered.
            if (!_siegeSteer.TryGetValue(actorId, out SiegeSteer st)) _siegeSteer[actorId] = st = new SiegeSteer { NextPath = UnityEngine.Random.value };
            // The per-frame cache also means task.Engaging and the path budget are touched once
            // per unit per frame.
            if (st.Frame == Time.frameCount) return st;
            st.Frame = Time.frameCount;
            // Any early return after this leaves Handled false, so SiegeLook and SiegeSpeed return
            // false.
            st.Handled = false; st.Steer = false;
            // A climbing unit stands still and faces the ladder.
            if (_siegeEngines.IsClimbing(actorId)) { st.Handled = st.Steer = true; st.Speed = 0f; st.Direction = _siegeEngines.ClimbFacing(actorId); return st; }
            if (api.IsPossessed || Orders.HasOverride(api) || !_siegeTasks.TryGetValue(c.Id, out SiegeTask task)) return st;
            Vector3 p = SiegePosition(unit, c.Id);
            _siegeInfoByCombatant.TryGetValue(c.Id, out SiegeUnitInfo info);
            // Workload 3 or more counts as large and is passed on to navigation.
            bool large = c.Workload >= 3;
            switch (task.Job)
            {
                case SiegeJob.Native: return st;
                case SiegeJob.RamCrew:
                    // Crew head for their clamped ram slot; a docked ram reports speed 0.
                    return Station(st, unit, p, _siegeEngines.RamWorld(SiegeLayout.RamCrewSlots[Math.Min(task.Slot, SiegeLayout.RamCrewSlots.Length - 1)]), _siegeEngines.RamDocked ? 0f : _siegeEngines.RamSpeed, large);
                case SiegeJob.TowerCrew:
                    Vector3 towerCrewSlot = SiegeLayout.TowerCrewSlots[Math.Min(task.Slot, SiegeLayout.TowerCrewSlots.Length - 1)]; SiegeEngines.Tower towerCrewDepot = _siegeEngines.TowerOn(task.Target);
                    // Tower-local coordinates decide whether the crew member is on the platform,
                    // on the ramp, or beside the tower.
                    Vector3 towerCrewLocal = towerCrewDepot.Rig.Root.InverseTransformPoint(p);
                    const float defenderClearance = HoldFireDefence;
                    const float frontClearance = HoldFireDefence;
                    bool towerCrewOnPlatform = Math.Abs(towerCrewLocal.x) < defenderClearance - 0.25f && towerCrewLocal.z < frontClearance - 0.3f && towerCrewLocal.z > -frontClearance - 0.2f;
                    bool towerCrewOnRamp = towerCrewLocal.z < -frontClearance - 0.4f;
                    if (!towerCrewOnPlatform && !towerCrewOnRamp)
                    {
                        // A unit exactly on the centre line goes to the +x side.
                        float side = Math.Abs(towerCrewLocal.x) < 0.01f ? 1f : Math.Sign(towerCrewLocal.x);
                        // Beside the tower, aim 1.4 outside its side and at least 1.8 behind the
                        // front clearance; already behind, aim at the slot's x behind the ramp.
                        Vector3 towerCrewSpot = towerCrewLocal.z > -frontClearance
                            ? new Vector3(side * (defenderClearance + 1.4f), 0f, Math.Min(towerCrewLocal.z, -frontClearance - 1.8f))
                            : new Vector3(towerCrewSlot.x, 0f, -frontClearance - 1.8f);
                        // Close beside the tower, step out sideways first
                        if (Math.Abs(towerCrewLocal.x) < defenderClearance + 1f && towerCrewLocal.z > -frontClearance)
                            towerCrewSpot = new Vector3(side * (defenderClearance + 1.4f), 0f, towerCrewLocal.z - 1f);
                        // The unit walks round to the rear before Station takes over.
                        return MoveTo(st, p, _siegeEngines.TowerWorld(task.Target, towerCrewSpot), LiftThreshold, large, false);
                    }
                    return Station(st, unit, p, _siegeEngines.TowerWorld(task.Target, towerCrewSlot), towerCrewDepot.Speed, large);
                case SiegeJob.GateCrew:
                    // Slot 1 stands at the centre, slot 0 one Touching to the left, slot 2 one
                    // Touching to the right, all 4.4 in front of the gate.
                    return MoveTo(st, p, SiegeWorld((task.Slot - 1) * Touching, 0f, -4.4f), 1f, large, true);
                case SiegeJob.TowerEscort:
                {
                    SiegeEngines.Tower tower = _siegeEngines.TowerOn(task.Target);
                    if (!tower.Present) return st;
                    // Nearby defenders within 5 take priority over escorting.
                    if (EngageNearby(task, info, c.Side, 5f)) return Engage(st, unit, p, large);
                    if (tower.BridgeDown)
                        return MoveTo(st, p, _siegeEngines.RouteFootWorld(SiegeEngines.TowerRoute(task.Target)), 0.9f, large, false);
                    // Wait in a small block behind the tower
                    int ring = c.Id % 12;
                    Vector3 spot = new Vector3(((ring % 4) - 1.5f) * 1.6f, 0f, -6.7f - (ring / 4) * 1.7f);
                    return MoveTo(st, p, _siegeEngines.TowerWorld(task.Target, spot), 1.4f, large, true);
                }
                case SiegeJob.Ladder:
                    if (EngageNearby(task, info, c.Side, 4.5f)) return Engage(st, unit, p, large);
                    return MoveTo(st, p, _siegeEngines.RouteFootWorld(task.Target), 0.8f, large, false);
                case SiegeJob.Breach:
                    if (EngageNearby(task, info, c.Side, 7f)) return Engage(st, unit, p, large);
                    // Five columns 2.6 apart centred on the breach x; Id 23 gives ring 8, column
                    // 3, x offset +2.6, row 1 at z = 7 + LockpickReach.
                    int breachRing = c.Id % 15;
                    return MoveTo(st, p, SiegeWorld(task.Target * 42f + ((breachRing % 5) - 2) * 2.6f, 0f, 7f + (breachRing / 5) * LockpickReach), WedgedSeconds, large, false);
                case SiegeJob.Gate:
                    if (EngageNearby(task, info, c.Side, 7f)) return Engage(st, unit, p, large);
                    // A 4 by 3 block centred on x = 0, starting 8 units behind the gate.
                    int gateRing = c.Id % 12;
                    return MoveTo(st, p, SiegeWorld((gateRing % 4 - 1.5f) * LockpickReach, 0f, 8f + (gateRing / 4) * LockpickReach), WedgedSeconds, large, false);
                case SiegeJob.FiringLine:
                    if (EngageNearby(task, info, c.Side, 6f)) return Engage(st, unit, p, large);
                    // An empty firing line makes the goal the unit's own position, so it holds
                    // where it is.
                    return MoveTo(st, p, _attackerFiringLine.Count == 0 ? p : _attackerFiringLine[Math.Min(task.Slot, _attackerFiringLine.Count - 1)], ReachHeight, large, true);
                case SiegeJob.Reserve:
                    if (EngageNearby(task, info, c.Side, 9f)) return Engage(st, unit, p, large);
                    // Ten columns 3 apart, even slots shifted 22 left and odd slots 22 right, a
                    // new row every 10 slots; slot 13 gives x = 17.5, z = -52.
                    return MoveTo(st, p, SiegeWorld((task.Slot % 10 - 4.5f) * 3f + (task.Slot % 2 == 0 ? -22 : 22), 0f, -48f - (task.Slot / 10) * 4f), WedgedSeconds, large, true);
                case SiegeJob.Sally:
                case SiegeJob.Hunt:
                    // Without prey or info the unit is left to native control.
                    if (!_siegeInfoByCombatant.TryGetValue(task.Target, out SiegeUnitInfo prey) || info == null) return st;
                    Vector3 gap = prey.P - p;
                    // An attacker standing at a ladder top steps 3.6 along the wall to clear the
                    // landing; ladders beyond |60| send it inward, others toward the prey's side.
                    if (c.Side == BattleSide.Attacker && info.OnWall)
                    {
                        Vector3 localWall = SiegeLocal(p);
                        foreach (float ladder in SiegeLayout.LadderXs)
                            if (Math.Abs(localWall.x - ladder) < 2.2f && localWall.z < 1.2f)
                            {
                                float sideways = Math.Abs(ladder) > 60f ? -Math.Sign(ladder) : SiegeLocal(prey.P).x >= ladder ? 1f : -1f;
                                return MoveTo(st, p, SiegeWorld(ladder + sideways * 3.6f, 8f, 0.7f), 0.8f, large, false);
                            }
                    }
                    // A ranged unit within 24 units flat of its prey stands still so it can shoot.
                    if (info.Ranged && new Vector2(gap.x, gap.z).sqrMagnitude < 24f * 24f)
                    {
                        st.Handled = st.Steer = true; st.Speed = 0f; st.Direction = Vector3.zero;
                        return st;
                    }
                    bool nativeClose = NativeTargetClose(unit);
                    // When the native target is near and at similar height, native control takes
                    // over within 6 units, widened to 9 once engaging.
                    if (nativeClose && Math.Abs(gap.y) < 1.2f)
                    {
                        if (new Vector2(gap.x, gap.z).sqrMagnitude < (task.Engaging ? 9f * 9f : 6f * 6f))
                        {
                            task.Engaging = true;
                            return st;
                        }
                    }
                    task.Engaging = false;
                    // Another reachable enemy nearby also hands control to native melee.
                    if (nativeClose && EngageNearby(task, info, c.Side, HoldFireDefence)) return st;
                    return MoveTo(st, p, prey.P, WedgedSeconds, large, false);
                // Every other job is a defence post.
                default: return Defend(st, task, info, p, large);
            }
        }

        // Hold station at an engine slot
        private SiegeSteer Station(SiegeSteer st, Unit unit, Vector3 p, Vector3 slot, float engineSpeed, bool large)
        {
            // Beyond 6 units the unit paths to its slot; closer, it steers straight.
            Vector3 gap = slot - p; gap.y = 0f;
            float dist = gap.magnitude;
            if (dist > 6f) return MoveTo(st, p, slot, 0.5f, large, false);
            st.Handled = st.Steer = true;
            Vector3 south = _siegeRoot != null ? _siegeRoot.transform.forward : Vector3.forward;
            // Inside TalkCone it faces the siege root's forward direction and creeps at 0.25 only
            // while the engine moves.
            if (dist < TalkCone)
            {
                st.Direction = south;
                st.Speed = engineSpeed > 0f ? 0.25f : 0f;
            }
            else
            {
                st.Direction = gap / dist;
                // Speed scales with distance: 1 unit away gives 0.8, 2 or more gives 1, with 0.2
                // as the floor.
                st.Speed = Mathf.Clamp(dist * 0.8f, 0.2f, 1f);
            }
            return st;
        }

        // Walk toward a goal along the navigation path
        private SiegeSteer MoveTo(SiegeSteer st, Vector3 p, Vector3 goal, float arrive, bool large, bool holdOnArrival)
        {
            st.Handled = true;
            Vector3 gap = goal - p; gap.y = 0f;
            // A holding unit's arrival radius widens by 0.9, so it does not flicker between
            // holding and walking; the height gap must also be under LockpickSeconds.
            if (gap.magnitude < (holdOnArrival && st.Holding ? arrive + 0.9f : arrive) && Math.Abs(goal.y - p.y) < LockpickSeconds)
            {
                st.Holding = holdOnArrival; st.Steer = true; st.Speed = 0f; st.Direction = Vector3.zero;
                return st;
            }
            st.Holding = false;
            float goalMove = (st.Goal - goal).sqrMagnitude;
            float goalDistance = gap.sqrMagnitude;
            // Rebuilds when the goal moved more than max(1, 4% of squared distance): a goal 20
            // units away tolerates 4 units of drift. The timer expiring or the waypoint being
            // nearly reached also triggers a rebuild.
            bool retarget = goalMove > Math.Max(1f, goalDistance * 0.04f)
                || BattleSeconds >= st.NextPath
                || (st.Waypoint - p).sqrMagnitude < ReachHeight;
            // Rebuild at most four routes per frame
            if (retarget && _pathBudgetFrame != Time.frameCount) { _pathBudgetFrame = Time.frameCount; _pathBudget = 4; }
            // The budget fields are shared by all units; an unserved unit keeps its old waypoint
            // and, with retarget still true, tries again next frame.
            if (retarget && _pathBudget > 0)
            {
                _pathBudget--;
                st.Goal = goal;
                // The next timed rebuild comes 1.3 to 1.9 seconds later.
                st.NextPath = BattleSeconds + 1.3f + UnityEngine.Random.value * 0.6f;
                long perf = BattlePerf.Start();
                // On failure PathValid is false and the unit steers straight at the goal.
                st.PathValid = _siegeNavigation.TryWaypoint(p, goal, large, out st.Waypoint);
                BattlePerf.Stop(BattlePerf.Part.Paths, perf);
            }
            st.Steer = true;
            Vector3 step = StairAssist(p, goal, st.PathValid ? st.Waypoint : goal) - p; step.y = 0f;
            if (step.sqrMagnitude < 0.01f)
            {
                st.Speed = 0f;
                st.Direction = Vector3.zero;
                return st;
            }
            st.Direction = step.normalized;
            // Within 3 units of the goal the speed drops to LiftThreshold.
            st.Speed = gap.magnitude < 3f ? LiftThreshold : 1f;
            return st;
        }

        // Steer through the stairs when the goal is on another level
        private Vector3 StairAssist(Vector3 p, Vector3 goal, Vector3 waypoint)
        {
            // No level change: keep the baked path
            Vector3 local = SiegeLocal(p), landing = SiegeLocal(waypoint), ziel = SiegeLocal(goal);
            // top is the local height minus 1.1; values under 0.6 count as the bottom level and
            // above 7.4 as the top.
            float top = local.y - 1.1f;
            bool up = ziel.y > local.y + 2.5f, down = ziel.y < local.y - 2.5f;
            if (!up && !down) return waypoint;
            const float half = 1.9f;
            foreach (float entry in SiegeLayout.StairXs)
            {
                float lateral = local.x - entry;
                // The baked path points at the landing of the same stair
                bool waypointOwns = Math.Abs(landing.x - entry) < half + 2.5f && landing.z > 0f && landing.z < 23.5f;
                // Top landing and foot of this stair
                Vector3 option = SiegeWorld(entry, 8f, 1.2f), foot = SiegeWorld(entry, 0f, 22.1f);
                // mayLeave means within 1.2 of the stair's centre line; mustLeave means on the
                // stair run itself, between z 2.3 and 20.8.
                bool mayLeave = Math.Abs(lateral) < half - 0.7f, mustLeave = Math.Abs(lateral) < half + 0.15f && local.z > 2.3f && local.z < 20.8f;
                // Partway up the run, the unit keeps going to the top landing or down to the foot.
                bool over = mustLeave && top > 0.35f && top < 7.6f;
                if (over) return up ? option : foot;
                // Stairs the unit is not on, and that the waypoint does not point at, are skipped.
                if (!waypointOwns && !mustLeave) continue;
                if (up && top < 0.6f)
                {
                    // At ground level beside the run, walk round its side edge to z 22.4 near the
                    // foot.
                    if (Math.Abs(lateral) >= half - 0.1f && Math.Abs(lateral) < half + 7f && local.z > 2.5f && local.z < 21.7f) return SiegeWorld(entry + Math.Sign(lateral) * (half + 1.1f), 0f, 22.4f);
                    // Near the foot, an aligned unit before z 22.9 heads for the top; otherwise it
                    // lines up at the foot first.
                    if (Math.Abs(lateral) < 8f && local.z >= 20f && local.z < 29.5f) return mayLeave && local.z < 22.9f ? option : foot;
                }
                // At the top going down, an aligned unit past z 0.4 heads for the foot; otherwise
                // it goes to the top landing first.
                if (down && top > 7.4f && Math.Abs(lateral) < 8f && local.z > -1.8f) return mayLeave && local.z > 0.4f ? foot : option;
            }
            return waypoint;
        }

        private static bool NativeTargetClose(Unit unit)
        {
            // Uses the native AI's current target rig; with none, nothing is close.
            Rigidbody rig = unit != null && unit.data != null ? unit.data.targetMainRig : null;
            if (rig == null) return false;
            Vector3 gap = rig.position - TabsAdapter.Position(unit);
            // Close means within 10 units flat (100 = 10²) and a height gap under LockpickSeconds.
            return Math.Abs(gap.y) < LockpickSeconds && gap.x * gap.x + gap.z * gap.z < 100f;
        }

        private bool EngageNearby(SiegeTask task, SiegeUnitInfo info, BattleSide side, float radius)
        {
            if (info == null) return false;
            List<SiegeUnitInfo> candidates = side == BattleSide.Attacker ? _siegeDefenders : _siegeAttackers;
            // The radius widens by 3 while engaging, so a unit does not drop a fight at the edge.
            float hysteresis = task.Engaging ? radius + 3f : radius;
            float engageRange = hysteresis * hysteresis;
            _engageEnemy = null;
            foreach (SiegeUnitInfo candidate in candidates)
            {
                // Enemies on another level (height gap of ReachHeight or more) or unreachable ones
                // are ignored.
                if (Math.Abs(candidate.P.y - info.P.y) >= ReachHeight || Unreachable(candidate)) continue;
                float d = (candidate.P - info.P).sqrMagnitude;
                if (d < engageRange)
                {
                    engageRange = d;
                    _engageEnemy = candidate;
                }
            }
            // The nearest match stays in _engageEnemy for Engage to read.
            task.Engaging = _engageEnemy != null;
            return task.Engaging;
        }

        // Move until native soldiers begin the exchange
        private SiegeSteer Engage(SiegeSteer st, Unit unit, Vector3 p, bool large)
        {
            SiegeUnitInfo enemy = _engageEnemy;
            // Returning st with Handled still false hands the unit to native control.
            if (enemy == null || NativeTargetClose(unit)) return st; // Native melee owns the exchange
            Vector3 gap = enemy.P - p; gap.y = 0f;
            // Within 3 units flat, native melee also takes over.
            if (gap.sqrMagnitude < 9f) return st;
            return MoveTo(st, p, enemy.P, 1f, large, false);
        }

        // Defend the assigned post
        private SiegeSteer Defend(SiegeSteer st, SiegeTask task, SiegeUnitInfo info, Vector3 p, bool large)
        {
            Vector3 spot; float engage, leash;
            switch (task.Job)
            {
                case SiegeJob.WallPost:
                    // Target 1 uses the rear wall list, anything else the front list; the slot is
                    // clamped to the last entry.
                    List<Vector3> current = task.Target == 1 ? _wallRear : _wallFront;
                    spot = current.Count == 0 ? p : current[Math.Min(task.Slot, current.Count - 1)];
                    engage = HoldFireDefence; leash = 6f;
                    break;
                case SiegeJob.LadderGuard:
                case SiegeJob.TowerGuard:
                case SiegeJob.GateGuard:
                case SiegeJob.BreachGuard:
                    spot = DefenceSpot(task);
                    // Gate and breach guards engage within 10 and 12 and roam 17; ladder and tower
                    // guards engage within 7 and roam 12.
                    engage = task.Job == SiegeJob.GateGuard ? 10f : task.Job == SiegeJob.BreachGuard ? 12f : 7f;
                    leash = task.Job == SiegeJob.GateGuard || task.Job == SiegeJob.BreachGuard ? 17f : 12f;
                    break;
                case SiegeJob.Keep:
                    // Nine columns 2 apart from x = -58, rows 2 apart from z = 50: slot 20 gives x
                    // = -54, z = 46.
                    spot = SiegeWorld(-58 + (task.Slot % 9) * 2, 0f, 50f - (task.Slot / 9) * 2f);
                    engage = 6f; leash = 10f;
                    break;
                default:
                    spot = DefenceSpot(task);
                    // Target 4 is the courtyard reserve set by AssignHeavySpots, with a much wider
                    // range.
                    if (task.Target == 4) { engage = 30f; leash = 40f; }
                    else { engage = 14f; leash = 25f; }
                    break;
            }
            if (info != null)
            {
                float leashDistance = new Vector2(spot.x - p.x, spot.z - p.z).sqrMagnitude;
                // Returning starts beyond the leash and ends inside 0.6 of it (0.36 = 0.6²): with
                // leash 12, beyond 12 and back inside 7.2.
                if (leashDistance > leash * leash) task.Returning = true;
                else if (leashDistance < leash * leash * 0.36f) task.Returning = false;
                // A height gap over 3 also suppresses engaging until the unit is back.
                bool overLeash = task.Returning || Math.Abs(spot.y - p.y) > 3f;
                float engageDistance = task.Engaging ? engage + 3f : engage;
                // Wall, ladder and tower jobs skip the 1.2 height check; Reachable already limits
                // them to attackers above 4.5.
                bool verticalCheck = task.Job != SiegeJob.WallPost && task.Job != SiegeJob.LadderGuard && task.Job != SiegeJob.TowerGuard;
                float nearest = engageDistance * engageDistance;
                _engageEnemy = null;
                if (!overLeash)
                    foreach (SiegeUnitInfo a in _siegeAttackers)
                    {
                        float d = (a.P - p).sqrMagnitude;
                        if (d < nearest && Reachable(task.Job, a) && !(verticalCheck && Math.Abs(a.P.y - p.y) >= 1.2f)) { nearest = d; _engageEnemy = a; }
                    }
                task.Engaging = _engageEnemy != null;
                if (task.Engaging) return Engage(st, info.U, p, large);
            }
            // A wall post on its own level steps precisely onto its spot
            if (task.Job == SiegeJob.WallPost && Math.Abs(SiegeLocal(p).y - 1.1f - (spot.y - SiegeOrigin.y)) < 1f)
            {
                Vector3 gap = spot - p; gap.y = 0f;
                float dist = gap.magnitude;
                if (dist < 4f)
                {
                    st.Handled = st.Steer = true;
                    // Stops within 0.35 and only moves again beyond 1.1; speed is 0.9 per unit of
                    // distance, kept between 0.3 and 0.8.
                    if (dist < (st.Holding ? 1.1f : 0.35f)) { st.Holding = true; st.Speed = 0f; st.Direction = Vector3.zero; }
                    else { st.Holding = false; st.Direction = gap / dist; st.Speed = Mathf.Clamp(dist * 0.9f, 0.3f, 0.8f); }
                    return st;
                }
            }
            // Wall posts arrive within 0.7, other posts within 1.1, and hold once arrived.
            return MoveTo(st, p, spot, task.Job == SiegeJob.WallPost ? 0.7f : 1.1f, large, true);
        }

        // Whether the combatant has a route from where it stands to the point
        private bool CanReach(Combatant c, Vector3 point)
        {
            // Returns false without navigation or a known position for the combatant.
            if (_siegeNavigation == null || !_siegeInfoByCombatant.TryGetValue(c.Id, out SiegeUnitInfo info)) return false;
            long perf = BattlePerf.Start();
            bool reachable = _siegeNavigation.Reachable(info.P, point, c.Workload >= 3);
            BattlePerf.Stop(BattlePerf.Part.Paths, perf);
            return reachable;
        }

        // Which attackers a defence job may engage
        private bool Reachable(SiegeJob job, SiegeUnitInfo attacker)
        {
            Vector3 local = attacker.Local;
            switch (job)
            {
                case SiegeJob.WallPost:
                case SiegeJob.LadderGuard:
                case SiegeJob.TowerGuard:
                    // Wall, ladder and tower guards only fight attackers above local height 4.5
                    // and at local z above -4.
                    return local.y > 4.5f && local.z > -4f;
                // With the gate open, gate guards reach out to z -13; closed, only attackers
                // already past z 2.5.
                case SiegeJob.GateGuard: return SiegeGateOpen ? local.z > -13f : local.z > 2.5f;
                // Breach guards take ground-level attackers past z -12.5.
                case SiegeJob.BreachGuard: return local.z > -12.5f && local.y < 3f;
                default: return attacker.Inside || (local.y < 3f && InOpening(local)); // Inside, or at ground level in an opening
            }
        }
    }
}
