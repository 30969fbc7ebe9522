using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Entities;
using UnityEngine;
using TabsBannerlord.Core;
using TabsBannerlord.SiegePresentation;

namespace TabsBannerlord.Plugin {
	internal sealed partial class BattleSession {
		/// Gives each defender under AI control a post: archers on the walls, men on foot at
		/// the gate, the breaches, the towers and the ladders, and the large and the mounted
		/// in packs behind them. The defenders sally out when they outnumber the attackers
		/// well enough, and fall back when the walls are overrun.
		private void PlanDefenders() {
			// The wall layout is built once and cached; later calls reuse it.
			if (_wallFront.Count == 0) {
				// The crenels nearest a ladder, a tower lane or the gate are manned first;
				// the archers waiting behind them stand on the inner edge of the walk.
				var threatsX = new List<float>(SiegeLayout.LadderXs) { 0f };
				foreach (int side in new[] { -1, 1 })
					if (_siegeLayout.HasTower(side)) threatsX.Add(SiegeLayout.TowerLaneX(side));
				var crenelXs = SiegeLayout.CrenelCentres(_siegeLayout.LeftBreach, _siegeLayout.RightBreach,
					_siegeLayout.HasTower(-1), _siegeLayout.HasTower(1));
				var frontXs = SiegeLayout.ArcherWaitingXs(
					crenelXs.OrderBy(x => threatsX.Min(t => Math.Abs(t - x))).ToList());
				_wallFront = crenelXs.OrderBy(x => threatsX.Min(t => Math.Abs(t - x))).Select(x => SiegeWorld(x, 8f, -1.3f)).ToList();
				_wallRear = frontXs.Select(x => SiegeWorld(x, 8f, 1.6f)).ToList();
			}

			var alive = _siegeDefenders.Where(u => u.Ai).ToList();
			// Defenders not under AI control lose any post, so they are never counted as holding
			// one.
			foreach (var u in _siegeDefenders.Where(u => !u.Ai)) {
				_siegeTasks.Remove(u.C.Id);
			}
			FightOutside(alive);

			// Walls overrun: at least six attackers inside or up on the wall, and more than
			// half again as many as there are defenders.
			int upOnTheWall = _siegeAttackers.Count(u => u.Inside || u.OnWall);
			int heavyHere = _siegeDefenders.Count;
			// Example: 12 attackers inside against 7 defenders is overrun (12 > 10.5); against 8
			// it is not (12 = 12).
			_siegeOverrun = upOnTheWall >= 6 && upOnTheWall > heavyHere * 1.5f;

			int nextSpot = 0;

			if (_siegeOverrun) {
				foreach (var u in alive)
					if (u.Ranged) SetJob(u, SiegeJob.Keep, 0, nextSpot++);
					else AssignHunt(u, _siegeAttackers);
				SiegeDefenceSummary = "Walls overrun · falling back";
				return;
			}

			var e = _siegeEngines;

			// Archers on foot man the crenels: those already posted keep their spots, the
			// nearest of the rest fill the gaps, the next ones wait behind them and any left
			// over go to the keep.
			var wall = alive
				.Where(u => u.Ranged && !u.Large && !u.Cavalry)
				.ToList();
			// A crenel slot at or past the current front count is treated as stale, so that archer
			// joins the reserve and is placed again.
			var atWall0 = wall.Where(u => { var t = TaskOf(u.C); return t.Job == SiegeJob.WallPost && t.Target == 0 && t.Slot < _wallFront.Count; }).ToList();
			var reserve = wall.Except(atWall0).ToList();
			int freeSpots = Math.Max(0, _wallFront.Count - atWall0.Count);
			// Only as many of the rest as there are free crenels are taken, nearest first; when
			// none are free the sort over every crenel is skipped.
			var forWall = freeSpots == 0 ? new List<SiegeUnitInfo>() : reserve.OrderBy(u => _wallFront.Min(f => (f - u.P).sqrMagnitude)).Take(freeSpots).ToList();
			AssignSpots(atWall0.Concat(forWall).ToList(), SiegeJob.WallPost, 0, _wallFront);
			var wall2 = reserve.Except(forWall).ToList();
			AssignSpots(wall2.Take(_wallRear.Count).ToList(), SiegeJob.WallPost, 1, _wallRear);
			foreach (var u in wall2.Skip(_wallRear.Count)) SetJob(u, SiegeJob.Keep, 0, nextSpot++);

			// Every site the attackers can come through, with how many men it needs and
			// the spots to stand on.
			var sites = new List<(SiegeJob, int, float, List<Vector3>)>();
			// A shut gate needs about 1.2 men when whole and 5.2 when broken, two more with the
			// ram docked; an open gate always needs 8.
			float gateNeed = SiegeGateOpen ? 8f : (1.2f + 4f * (float)(1 - SiegeGateIntegrity) + (e.RamDocked ? 2 : 0));
			sites.Add((SiegeJob.GateGuard, 0, gateNeed, Grid(-3.2f, 3.2f, 1.6f, 5f, 9f, 1.8f)));
			foreach (int side in new[] { -1, 1 })
				if (_siegeLayout.HasBreach(side))
					sites.Add((SiegeJob.BreachGuard, side, 6f, Grid(side * 42 - 6f, side * 42 + 6f, 2f, 4.5f, 8.5f, 2f)));
			foreach (var t in e.Towers) {
				if (!t.Present) continue;
				float laneX = SiegeLayout.TowerLaneX(t.Side);
				sites.Add((SiegeJob.TowerGuard, t.Side, t.BridgeDown ? 6 : 1 + 4 * t.Progress,
					new List<Vector3> {
						SiegeWorld(laneX - 2.4f, 8f, 0.9f),
						SiegeWorld(laneX - 0.8f, 8f, 0.9f),
						SiegeWorld(laneX + 0.8f, 8f, 0.9f),
						SiegeWorld(laneX + 2.4f, 8f, 0.9f),
						SiegeWorld(laneX - 1.6f, 8f, 1.6f),
						SiegeWorld(laneX + 1.6f, 8f, 1.6f),
					}));
			}
			for (int i = 0; i < SiegeLayout.LadderXs.Length; i++) {
				var lad = e.Ladders[i];
				// A ladder with attackers near its foot needs more men than one left alone.
				var foot = SiegeWorld(SiegeLayout.LadderXs[i], 0f, -5.7f);
				// 196 is fourteen squared, so this means any attacker within 14 units of the foot.
				bool pressed = _siegeAttackers.Any(a => (a.P - foot).sqrMagnitude < 196f);
				float w = SiegeLayout.LadderXs[i];
				sites.Add((SiegeJob.LadderGuard, i,
					lad.State == LadderState.Raised ? 3 : pressed ? 2 : LiftThreshold,
					new List<Vector3> { SiegeWorld(w, 8f, 0.2f), SiegeWorld(w - 1.5f, 8f, 0.7f),
						SiegeWorld(w + 1.5f, 8f, 0.7f), SiegeWorld(w, 8f, 1.4f) }));
			}

			// Whoever is not placed elsewhere holds the courtyard.
			var courtyardKeep = Grid(-10f, 10f, 2.5f, 21f, 31f, 2.5f);
			var fighters = alive.Where(u => !u.Ranged || u.Large || u.Cavalry).ToList();
			var heavies = fighters.Where(u => u.Large || u.Cavalry).ToList();
			var troops = fighters.Where(u => !u.Large && !u.Cavalry).ToList();
			// Fliers that are not large go after the attackers inside or on the wall, and
			// after those outside that are not climbing when there is a way out.
			bool wayOut = SiegeGateOpen || _siegeLayout.LeftBreach || _siegeLayout.RightBreach;
			var threats = _siegeAttackers.Where(a => a.Inside || a.OnWall || (wayOut && !_siegeClimbing.Contains(a.U.GetInstanceID()))).ToList();
			if (threats.Count > 0) {
				var aloft = heavies.Where(u => u.Flies && !u.Large).ToList();
				foreach (var u in aloft) AssignHunt(u, threats);
				heavies = heavies.Except(aloft).ToList();
			}

			// A sally needs a way out and men to spare: three for every attacker on foot
			// who is pressing, and one and a half for every other one on foot.
			int onFoot = _siegeAttackers.Count(a => !a.Ranged && Pressing(a));
			int shooters = _siegeAttackers.Count(a => !a.Ranged) - onFoot;
			int left = troops.Count + heavies.Count;
			int sallyable = 0;
			if (wayOut && _siegeAttackers.Count > 0 && left > 0) {
				// Example: 20 men left, 3 pressing and 5 others on foot gives 20 - 9 - 8 = 3,
				// enough to start a sally.
				int extra = left - 3 * onFoot - (shooters * 3 + 1) / 2;
				// Starting a sally takes a surplus of three, keeping one going takes only one, so
				// the defenders do not flip between sallying and holding every plan.
				if (extra >= (_siegeSally ? 1 : 3) || (extra > 0 && onFoot + shooters == 0)) sallyable = extra;
			}
			_siegeSally = sallyable > 0;

			if (_siegeSally) {
				// Those already sallying go first, then whoever stands nearest an opening.
				var exits = Openings();
				// Openings() can be empty, in which case distance adds nothing to the order.
				var sorties = troops.Concat(heavies).OrderBy(u => TaskOf(u.C).Job == SiegeJob.Sally ? 0 : 1).ThenBy(u => exits.Count == 0 ? 0 : exits.Min(x => (x - u.P).sqrMagnitude)).Take(sallyable).ToList();
				foreach (var u in sorties) {
					var t = TaskOf(u.C);
					// A sally whose target is still known is kept rather than retargeted.
					if (t.Job == SiegeJob.Sally && _siegeInfoByCombatant.ContainsKey(t.Target)) continue;
					// Adding 400 to men on foot makes each new sortie go after attacking archers
					// first.
					var target = _siegeAttackers.OrderBy(a => HuntScore(u, a) + (a.Ranged ? 0 : 400)).First();
					SetJob(u, SiegeJob.Sally, target.C.Id, 0);
				}
				troops = troops.Except(sorties).ToList();
				heavies = heavies.Except(sorties).ToList();
			}

			// The men on foot are shared out over the sites by need, the neediest first;
			// those already posted at a site keep it.
			float total = sites.Sum(s => s.Item3) + 1.5f;   // a little slack is worth keeping
			var poolF = new List<SiegeUnitInfo>(troops);
			// The neediest sites go first, so when men run short the small sites are the ones left
			// empty.
			foreach (var (p, source, tk, sp) in sites.OrderByDescending(s => s.Item3)) {
				// Each site gets its share of all the men on foot, capped by its spots; rounding
				// can give out more or fewer than there are, and whoever is left over goes to the
				// courtyard.
				int n = Math.Min(sp.Count, Mathf.RoundToInt(troops.Count * tk / total));
				var group = poolF.Where(u => TaskOf(u.C).Job == p && TaskOf(u.C).Target == source).Take(n).ToList();
				foreach (var u in poolF.Where(u => !group.Contains(u)).OrderBy(u => (u.P - sp[0]).sqrMagnitude).Take(n - group.Count)) group.Add(u);
				AssignSpots(group, p, source, sp);
				poolF = poolF.Except(group).ToList();
			}
			AssignSpots(poolF, SiegeJob.CourtyardReserve, 0, courtyardKeep);

			// The large ones take the heavy spots; the rest form packs behind the gate and
			// the breaches, sized by what each site needs.
			var heavyGuard = heavies.Where(u => u.Large).ToList();
			AssignHeavySpots(heavyGuard);
			heavies = heavies.Except(heavyGuard).ToList();

			var mobSpots = new List<(int, float)> { (1, gateNeed) };
			foreach (int side in new[] { -1, 1 })
				if (_siegeLayout.HasBreach(side)) mobSpots.Add((side < 0 ? 2 : 3, 6f));
			float mobTotal = mobSpots.Sum(o => o.Item2);
			var pool = new List<SiegeUnitInfo>(heavies);
			var packs = new Dictionary<int, List<SiegeUnitInfo>>();
			foreach (var (src, ra) in mobSpots.OrderByDescending(o => o.Item2)) {
				// Each pack gathers around spot 7 of its mobile spots, so MobileSpots must return
				// at least eight.
				var centre = MobileSpots(src)[7];
				int n = Math.Min(pool.Count, Mathf.RoundToInt(heavies.Count * ra / mobTotal));
				var group = pool.Where(u => TaskOf(u.C).Job == SiegeJob.CourtyardReserve && TaskOf(u.C).Target == src).Take(n).ToList();
				foreach (var u in pool.Where(u => !group.Contains(u)).OrderBy(u => (u.P - centre).sqrMagnitude).Take(n - group.Count)) group.Add(u);
				packs[src] = group;
				pool = pool.Except(group).ToList();
			}
			// Men left over by rounding join the gate pack, which always exists since the gate is
			// always listed.
			packs[1].AddRange(pool);
			// The courtyard spots follow the pack spots so a pack bigger than its own spots still
			// has room.
			foreach (var pk in packs) AssignSpots(pk.Value, SiegeJob.CourtyardReserve, pk.Key, MobileSpots(pk.Key).Concat(courtyardKeep).ToList());

			int onWall = _siegeTasks.Values.Count(t => t.Job == SiegeJob.WallPost || t.Job == SiegeJob.LadderGuard || t.Job == SiegeJob.TowerGuard);
			int sallying = _siegeDefenders.Count(u => u.Ai && TaskOf(u.C).Job == SiegeJob.Sally);
			SiegeDefenceSummary = $"{onWall} on the walls · {_siegeTasks.Values.Count(t => t.Job == SiegeJob.GateGuard)} at the gate" + (sallying > 0 ? $" · {sallying} sallying out" : "");
		}
	}
}
