/*
 * Assigns siege jobs to AI-controlled attackers by reading and rewriting each unit's task through
 * TaskOf and SetJob. Hunters and units already inside are settled first. Engine crews are then
 * drawn from plain infantry, and the remaining infantry, plus archers when they charge or join the
 * assault, are spread over breaches, gate, towers and ladders in proportion to capacity. Other
 * archers take firing-line cells, and leftover Native units go to gate, breach or reserve. Crews
 * must be filled before assault lists are built, because crew jobs exclude units from the assault.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;
using UObject = UnityEngine.Object;
using TabsBannerlord;
using TabsBannerlord.SiegePresentation;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class BattleSession
    {
        private void PlanAttackers()
        {
            bool gateOpen = SiegeGateOpen;
            int defendersOnWall = _siegeDefenders.Count(d => d.OnWall);
            var planned = new List<SiegeUnitInfo>();
            var big = _siegeDefenders.Where(d => d.Large).ToList();
            var grounded = _siegeDefenders.Where(d => !d.OnWall).ToList();
            foreach (var u in _siegeAttackers)
            {
                // Units without AI lose their task and are left out of planned, so no later step
                // reassigns them.
                if (!u.Ai) { _siegeTasks.Remove(u.C.Id); continue; }
                var hunting = TaskOf(u.C).Job == SiegeJob.Hunt;
                if (AttackerInside(u) || hunting)
                {
                    // Large attackers only hunt large defenders; the rest hunt defenders who are
                    // off the wall.
                    var pool = u.Large ? big : grounded;
                    if (pool.Count > 0) { AssignHunt(u, pool); continue; }
                    if (AttackerInside(u)) { HoldInside(u, gateOpen); continue; }
                    // An outside hunter with no target is reset and falls through, so it is
                    // planned again in this same pass.
                    if (hunting) SetJob(u, SiegeJob.Native, 0, 0);
                }
                var held = TaskOf(u.C);
                // A job whose route is no longer allowed is cleared to Native before later steps
                // read it.
                if (!SiegeRouteAllowed(u, held.Job, held.Target)) SetJob(u, SiegeJob.Native, 0, 0);
                planned.Add(u);
            }

            // Plain infantry, neither large, mounted nor ranged, form the pool for crews and the
            // assault.
            var unplanned = planned.Where(u => !u.Large && !u.Cavalry && !u.Ranged).ToList();

            // The ram crew of 4 and the gate crew of 3 exclude each other, and both are released
            // once the gate opens.
            if (_siegeEngines.HasRam && !gateOpen) FillCrew(planned, unplanned, SiegeJob.RamCrew, 0, 4, _siegeEngines.RamWorld(Vector3.zero));
            else Unassign(planned, SiegeJob.RamCrew, 0);
            if (!_siegeEngines.HasRam && !gateOpen) FillCrew(planned, unplanned, SiegeJob.GateCrew, 0, 3, SiegeWorld(0f, 0f, -4.5f));
            else Unassign(planned, SiegeJob.GateCrew, 0);
            foreach (var t in _siegeEngines.Towers)
            {
                if (t.Present && !t.Docked) FillCrew(planned, unplanned, SiegeJob.TowerCrew, t.Side, 4, _siegeEngines.TowerWorld(t.Side, Vector3.zero));
                else Unassign(planned, SiegeJob.TowerCrew, t.Side);
            }

            // Capacities act as relative weights; each ladder takes 1.6 against 5 per breach and 6
            // for an open gate.
            var access = new List<(SiegeJob Job, int Target, float Capacity, Vector3 Point)>();
            foreach (int side in new[] { -1, 1 })
                if (_siegeLayout.HasBreach(side))
                    access.Add((SiegeJob.Breach, side, 5f, SiegeWorld(side * 42f, 0f, -6f)));
            if (gateOpen) access.Add((SiegeJob.Gate, 0, 6f, SiegeWorld(0f, 0f, -8f)));
            foreach (var t in _siegeEngines.Towers)
                if (t.Present) access.Add((SiegeJob.TowerEscort, t.Side, 3f, _siegeEngines.TowerWorld(t.Side, Vector3.zero)));
            for (int i = 0; i < SiegeLayout.LadderXs.Length; i++)
                access.Add((SiegeJob.Ladder, i, 1.6f, SiegeWorld(SiegeLayout.LadderXs[i], 0f, -5.7f)));

            var booting = planned.Where(u => u.Ranged && TaskOf(u.C).Job != SiegeJob.Hunt).OrderBy(u => u.P.x).ToList();
            int available = unplanned.Count(u => { var job = TaskOf(u.C).Job; return job != SiegeJob.RamCrew && job != SiegeJob.GateCrew && job != SiegeJob.TowerCrew; });
            // Archers join the assault when no defender is on the wall or infantry runs short;
            // with 40 archers, 5 or fewer free infantry are enough.
            bool archersAssault = booting.Count > 0 && (defendersOnWall == 0 || available <= Math.Max(2, booting.Count / 8));
            var assault = unplanned.Where(u => { var job = TaskOf(u.C).Job; return job != SiegeJob.RamCrew && job != SiegeJob.GateCrew && job != SiegeJob.TowerCrew; }).Concat(archersAssault ? booting : booting.Where(SiegeCharging)).ToList();
            var usable = access.Select(a => a.Capacity > 0 && !(a.Job == SiegeJob.TowerCrew && SiegeGateOpen && a.Target == 0) && !(a.Job == SiegeJob.TowerEscort && SiegeGateOpen && a.Target == 0) && !(a.Job == SiegeJob.Gate && !SiegeGateOpen)).ToArray();
            float total = 0f;
            for (int i = 0; i < access.Count; i++) if (usable[i]) total += access[i].Capacity;
            // Quotas split the assault size over the usable capacity: with total 10 and 20
            // attackers, 0.6×20+2 = 14, so a breach of capacity 5 wants int(5/10×14) = 7.
            var wanted = access.Select((a, i) => !usable[i] ? 0 : (int)(assault.Count == 0 ? a.Capacity : a.Capacity / total * (access.Count == 1 ? assault.Count : Math.Max(2f, assault.Count * 0.6f + 2f)))).ToArray();
            var members = access.Select(a => assault.Where(u => { var t = TaskOf(u.C); return t.Job == a.Job && t.Target == a.Target; }).ToList()).ToArray();
            for (int k = 0; k < access.Count; k++)
            {
                int extra = members[k].Count - Math.Max(wanted[k], 0);
                if (extra <= 0) continue;
                // Over-quota members are released furthest-first.
                foreach (var x in members[k].OrderByDescending(x => (x.P - access[k].Point).magnitude).ToList())
                {
                    if (extra <= 0) break;
                    int from = k;
                    // A unit is released only if another usable non-crew access point has at least
                    // one open place and is reachable; otherwise it stays, over quota.
                    if (!Enumerable.Range(0, access.Count).Any(j => j != from && usable[j] && access[j].Job != SiegeJob.TowerCrew && access[j].Job != SiegeJob.RamCrew && (wanted[j] - members[j].Count) >= 1f && CanReach(x.C, access[j].Point))) continue;
                    members[k].Remove(x);
                    // Resetting to Native and dropping it from members lets the next loop reassign
                    // it.
                    SetJob(x, SiegeJob.Native, 0, 0);
                    extra--;
                }
            }
            int reserve = 0;
            foreach (var u in assault.Where(u => !members.Any(m => m.Contains(u))).OrderBy(u => u.P.x))
            {
                int best = -1; float bestScore = float.MaxValue;
                for (int i = 0; i < access.Count; i++)
                {
                    if (!SiegeRouteAllowed(u, access[i].Job, access[i].Target)) continue;
                    float remaining = wanted[i] - members[i].Count;
                    // With distances under 1000, the 1000 bonus makes any access point with room
                    // beat any full one, and the nearest wins among equals.
                    float score = (u.P - access[i].Point).magnitude - (remaining > 0 ? 1000 : 0);
                    if (score < bestScore) { bestScore = score; best = i; }
                }
                // Reserve slots are numbered in order, and the counter carries into the final
                // loop.
                if (best < 0) { SetJob(u, SiegeJob.Reserve, 0, reserve++); continue; }
                members[best].Add(u);
                SetJob(u, access[best].Job, access[best].Target, 0);
            }
            var assigned = archersAssault ? new List<SiegeUnitInfo>() : booting.Where(u => !assault.Contains(u)).ToList();
            var line = FiringLine(assigned.Count);
            // Archers beyond the number of cells share the last cell.
            for (int i = 0; i < assigned.Count; i++) SetJob(assigned[i], SiegeJob.FiringLine, 0, i < line.Count ? i : line.Count - 1);
            _attackerFiringLine = line;
            _attackerArchersAssault = archersAssault;

            bool breaching = _siegeLayout.LeftBreach || _siegeLayout.RightBreach;
            // Units still Native prefer an open gate, then a breach, then reserve.
            foreach (var u in planned.Where(u => TaskOf(u.C).Job == SiegeJob.Native))
            {
                bool go = breaching && SiegeRouteAllowed(u, SiegeJob.Breach, 0);
                // With one breach every unit takes it; with both, the side follows the unit's x
                // relative to SiegeOrigin.
                if (gateOpen && SiegeRouteAllowed(u, SiegeJob.Gate, 0)) SetJob(u, SiegeJob.Gate, 0, 0);
                else if (go) { int side = !_siegeLayout.LeftBreach ? 1 : !_siegeLayout.RightBreach ? -1 : (u.P.x - SiegeOrigin.x) < 0f ? -1 : 1; SetJob(u, SiegeJob.Breach, side, 0); }
                else SetJob(u, SiegeJob.Reserve, 0, reserve++);
            }
        }

        private void HoldInside(SiegeUnitInfo u, bool gateOpen)
        {
            float x = u.Local.x;
            // The breach on the unit's own side is preferred, then the opposite one, and 0 means
            // none.
            int breach = _siegeLayout.HasBreach(x < 0 ? -1 : 1) ? (x < 0 ? -1 : 1) : _siegeLayout.HasBreach(x < 0 ? 1 : -1) ? (x < 0 ? 1 : -1) : 0;
            // The gate sits at x 0 and breaches at ±42: at x −10 the gate (10) beats the left
            // breach (32), and at x −30 the breach (12) wins.
            if (gateOpen && (breach == 0 || Math.Abs(x) < Math.Abs(x - breach * 42f))) SetJob(u, SiegeJob.Gate, 0, 0);
            else if (breach != 0) SetJob(u, SiegeJob.Breach, breach, 0);
            else SetJob(u, SiegeJob.Native, 0, 0);
        }

        // Staggered firing-line cells in front of the wall, kept clear of the engine lanes.
        private List<Vector3> FiringLine(int count)
        {
            var line = new List<Vector3>();
            // Up to 6 rows of about 48 cells, 2.6 apart; odd rows shift by 1.3 so the rows
            // stagger.
            for (int row = 0; line.Count < count && row < 6; row++)
            {
                for (float x = -62f; x <= 62f && line.Count < count; x += 2.6f)
                {
                    float px = x + (row % 2) * 1.3f;
                    var p = new Vector3(px, 0f, -21f - row * 2.6f);
                    // Cells within 1 unit of an engine lane are skipped.
                    if (!SiegeNavigation.EngineLanes(_siegeLayout).Any(r => r.Expanded(1f).Contains(p.x, p.z))) line.Add(SiegeOrigin + p);
                }
            }
            // A single fallback cell keeps the list from being empty.
            if (line.Count == 0) line.Add(SiegeWorld(0f, 0f, -24f));
            return line;
        }

        private void FillCrew(List<SiegeUnitInfo> free, List<SiegeUnitInfo> infantry, SiegeJob job, int target, int size, Vector3 at)
        {
            // Current crew members keep their seats, and a crew already over size is not trimmed.
            var crew = free.Where(u => { var t = TaskOf(u.C); return t.Job == job && t.Target == target; }).ToList();
            var taken = new HashSet<int>(crew.Select(u => TaskOf(u.C).Slot));
            // Candidates come from infantry, or from any non-large unit when there is none; units
            // on any crew job are skipped, and the nearest come first.
            foreach (var u in (infantry.Count > 0 ? infantry : free.Where(u => !u.Large).ToList()).Where(u => { var t = TaskOf(u.C); return t.Job != SiegeJob.RamCrew && t.Job != SiegeJob.GateCrew && t.Job != SiegeJob.TowerCrew; }).ToList().Where(u => SiegeRouteAllowed(u, job, target)).OrderBy(u => (u.P - at).magnitude))
            {
                if (crew.Count >= size) return;
                // The lowest free seat is taken: with seats 0 and 2 held, the new member gets 1.
                int seat = 0; while (taken.Contains(seat)) seat++;
                taken.Add(seat); crew.Add(u); SetJob(u, job, target, seat);
            }
        }

        private void Unassign(List<SiegeUnitInfo> free, SiegeJob job, int target)
        {
            foreach (var u in free)
            {
                var t = TaskOf(u.C);
                // Matching units return to Native so that later planning can reuse them.
                if (t.Job == job && t.Target == target) SetJob(u, SiegeJob.Native, 0, 0);
            }
        }
    }
}
