/*
 * Schedules reinforcement waves for the two sides of a battle under one shared slot budget and one
 * workload budget. Combatants in the manifest move from Reserve to Scheduled, either through
 * SelectInitial before combat or through the waves Tick plans, then to Active when OnSpawned
 * reports them, and to Exited when they leave. Failed spawns go back to Reserve, and retreats move
 * unspawned troops to Withdrawn. Tick advances the clock, recomputes each side's quota, sizes and
 * schedules waves, and turns due arrivals into spawn requests on a queue that the caller drains
 * and answers through the On* callbacks. Temporary reservations count against both budgets
 * alongside active and scheduled combatants.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsBannerlord.Core.Battle
{
    public sealed class ReinforcementScheduler
    {
        public readonly BattleManifest Manifest;
        public readonly ReinforcementConfig Config;

        /// <summary>
        /// Fixed order used by every per-side loop, so the attacker is always handled first, which
        /// decides ties in Evaluate.
        /// </summary>
        private static readonly BattleSide[] Sides = { BattleSide.Attacker, BattleSide.Defender };
        private readonly List<EntryZoneState> _zones;
        private readonly Func<string, string> _unitName;
        /// <summary>
        /// NegativeInfinity means the side has had no wave yet, so the interval check in
        /// DesiredWave cannot hold it back.
        /// </summary>
        private readonly Dictionary<BattleSide, double> _lastArrival = new Dictionary<BattleSide, double>();
        /// <summary>
        /// NaN means the side is not blocked; otherwise it holds the clock time when it first had
        /// no open entry zone, which Evaluate compares against the timeout.
        /// </summary>
        private readonly Dictionary<BattleSide, double> _blockedSince = new Dictionary<BattleSide, double>();
        private readonly Dictionary<BattleSide, DelayReason> _delay = new Dictionary<BattleSide, DelayReason>();
        /// <summary>
        /// Holds the SelectInitial allowance until combat starts, after which each Tick overwrites
        /// it with the allocator's split.
        /// </summary>
        private readonly Dictionary<BattleSide, int> _quota = new Dictionary<BattleSide, int>();
        private readonly HashSet<BattleSide> _retreating = new HashSet<BattleSide>();
        private readonly List<ScheduledArrival> _arrivals = new List<ScheduledArrival>();
        private readonly Queue<SpawnRequest> _pending = new Queue<SpawnRequest>();
        private readonly List<string> _announcements = new List<string>();
        /// <summary>
        /// Keyed by the caller's token, so one token holds at most one reservation.
        /// </summary>
        private readonly Dictionary<int, TemporaryReservation> _temporary = new Dictionary<int, TemporaryReservation>();
        /// <summary>
        /// Starts at 1 and only grows; due arrivals with equal times are dispatched in id order.
        /// </summary>
        private int _nextArrivalId = 1;
        private bool _started;

        public double Now { get; private set; }
        public IReadOnlyList<ScheduledArrival> Arrivals { get { return _arrivals; } }

        public ReinforcementScheduler(BattleManifest manifest, ReinforcementConfig config,
            IEnumerable<EntryZoneState> zones, Func<string, string> unitName = null)
        {
            Manifest = manifest; Config = config;
            // Copies the given zones into a list of its own, so SetZones and the default zones
            // added below never change the caller's collection.
            _zones = zones != null ? zones.ToList() : new List<EntryZoneState>();
            // Without a name lookup, announcements show raw unit ids.
            _unitName = unitName ?? (s => s);
            foreach (BattleSide side in Sides)
            {
                _lastArrival[side] = double.NegativeInfinity;
                _blockedSince[side] = double.NaN;
                _delay[side] = DelayReason.None;
                _quota[side] = 0;
                // Gives each side with no zone a default entry, so ZoneFor can only return null
                // once every zone of that side is blocked.
                if (!_zones.Any(z => z.Side == side))
                    _zones.Add(new EntryZoneState { Id = side + "-default", Side = side,
                        Direction = side == BattleSide.Attacker ? "your edge" : "the enemy edge" });
            }
        }

        /// <summary>
        /// Idempotent per token: a repeat call with the same side, slots and workload returns true
        /// without reserving twice, and a repeat with different values returns false. Both limits
        /// are checked against what all current combatants and reservations already use. Example:
        /// Budget 100 and 96 slots used leaves 4, so a request for 5 slots is refused.
        /// </summary>
        public bool TryReserveTemporary(int token, BattleSide side, int slots, double workload)
        {
            if (token <= 0 || (side != BattleSide.Attacker && side != BattleSide.Defender) || slots <= 0 ||
                workload <= 0 || double.IsNaN(workload) || double.IsInfinity(workload))
                return false;
            TemporaryReservation existing;
            // This check comes before the retreat check, so a token reserved earlier still
            // confirms after its side starts retreating.
            if (_temporary.TryGetValue(token, out existing))
                return existing.Side == side && existing.Slots == slots && existing.Workload == workload;
            if (_retreating.Contains(side)) return false;
            // The long casts keep the subtraction from overflowing, and the 1e-9 tolerance lets a
            // request that exactly fills the workload budget pass despite floating-point rounding.
            if (slots > (long)Config.Budget - (long)UsedSlots() || workload > Config.WorkloadBudget - UsedWorkload() + 1e-9)
                return false;
            _temporary.Add(token, new TemporaryReservation { Side = side, Slots = slots, Workload = workload });
            return true;
        }

        /// <summary>
        /// Returns false when the token holds no reservation.
        /// </summary>
        public bool ReleaseTemporary(int token) { return _temporary.Remove(token); }
        public int CountTemporary(BattleSide side)
        {
            return _temporary.Values.Count(t => t.Side == side);
        }
        public void ClearTemporary(BattleSide? side = null)
        {
            if (side == null) _temporary.Clear();
            else foreach (int token in _temporary.Where(p => p.Value.Side == side.Value).Select(p => p.Key).ToList())
                _temporary.Remove(token);
        }

        /// <summary>
        /// Checks every id before changing any state, so a thrown exception leaves all combatants
        /// and the queue as they were. Example: an allowance of 10 and picks of 4 and 7 slots sum
        /// to 11 and throw. On success the picks become Scheduled and get initial spawn requests,
        /// and the allowance becomes the side's quota until combat starts.
        /// </summary>
        public void SelectInitial(BattleSide side, IEnumerable<int> ids, int allowance)
        {
            if (_started) throw new InvalidOperationException("Initial deployment is already committed.");
            int slots = 0;
            var seen = new HashSet<int>();
            foreach (int id in ids)
            {
                Combatant c = Manifest.Get(id) ?? throw new ArgumentException("Unknown combatant " + id);
                if (c.Side != side) throw new ArgumentException($"Combatant {id} is not on side {side}");
                if (!seen.Add(id)) throw new ArgumentException($"Combatant {id} selected twice");
                if (c.State != DeploymentState.Reserve)
                    throw new ArgumentException($"Combatant {id} is not in reserve");
                slots += c.Slots;
            }
            if (slots > allowance)
                throw new ArgumentException($"Selection uses {slots} slots but the allowance is {allowance}");
            foreach (int id in seen)
            {
                Manifest.Get(id).State = DeploymentState.Scheduled;
                // The zone is chosen now; with every zone of the side blocked the request carries
                // an empty zone id.
                _pending.Enqueue(new SpawnRequest { CombatantId = id, Side = side, Initial = true, ZoneId = ZoneFor(side)?.Id ?? "" });
            }
            _quota[side] = allowance;
        }

        public List<SpawnRequest> TakeInitialSpawns()
        {
            var list = new List<SpawnRequest>();
            while (_pending.Count > 0 && _pending.Peek().Initial) list.Add(_pending.Dequeue());
            return list;
        }

        /// <summary>
        /// Locks initial deployment, since SelectInitial throws from here on, and lets Tick do
        /// scheduling work.
        /// </summary>
        public void StartCombat()
        {
            _started = true;
            foreach (BattleSide side in Sides)
                if (CountActive(side) + CountScheduled(side) > 0)
                    _lastArrival[side] = 0;
        }

        public void OnSpawned(int id)
        {
            Combatant c = Manifest.Get(id);
            // Unknown ids and combatants that are not Scheduled are ignored, so a repeated or late
            // callback does nothing.
            if (c == null || c.State != DeploymentState.Scheduled) return;
            c.State = DeploymentState.Active; c.EverDeployed = true;
        }

        public void OnSpawnFailed(int id, string reason)
        {
            Combatant c = Manifest.Get(id);
            if (c == null || c.State != DeploymentState.Scheduled) return;
            // A combatant whose side is in full retreat is not returned to reserve.
            c.State = _retreating.Contains(c.Side) ? DeploymentState.Withdrawn : DeploymentState.Reserve;
            // Reserves are picked in ascending Priority, so this negative value puts the combatant
            // ahead of any with priority zero or more. Example: id 5 gets -6 and id 3 gets -4, so
            // id 5 comes first.
            c.Priority = -1 - id;
            // Starts the workload aging clock that ScheduleWave checks.
            c.WaitingSince = Now;
            _announcements.Add("Spawn of " + _unitName(c.UnitId) + " failed (" + reason + "); returned to reserve.");
        }

        public void OnExited(int id, CombatOutcome outcome)
        {
            Combatant c = Manifest.Get(id);
            if (c == null || c.State != DeploymentState.Active) return;
            c.State = DeploymentState.Exited;
            // Any outcome other than Fled is recorded as Downed.
            c.Outcome = outcome == CombatOutcome.Fled ? CombatOutcome.Fled : CombatOutcome.Downed;
        }

        /// <summary>
        /// Only a Downed combatant can come back, and only if its slots and workload still fit the
        /// global budgets. Example: Budget 50 with 48 used refuses a 3-slot combatant. Once revived
        /// it is Active again and counts toward both budgets.
        /// </summary>
        public bool OnRevived(int id)
        {
            Combatant c = Manifest.Get(id);
            if (c == null || c.State != DeploymentState.Exited || c.Outcome != CombatOutcome.Downed) return false;
            if (UsedSlots() + c.Slots > Config.Budget) return false;
            if (UsedWorkload() + c.Workload > Config.WorkloadBudget + 1e-9) return false;
            c.State = DeploymentState.Active; c.Outcome = CombatOutcome.Pending;
            return true;
        }

        public void SetZones(IEnumerable<EntryZoneState> zones)
        {
            _zones.Clear(); _zones.AddRange(zones);
            foreach (BattleSide side in Sides)
                if (!_zones.Any(z => z.Side == side))
                    _zones.Add(new EntryZoneState { Id = side + "-default", Side = side,
                        Direction = side == BattleSide.Attacker ? "your edge" : "the enemy edge" });
            // Pending requests whose zone no longer exists move to the side's first unblocked
            // zone, or to an empty id if there is none.
            foreach (SpawnRequest r in _pending)
                if (!_zones.Any(z => z.Id == r.ZoneId))
                    r.ZoneId = ZoneFor(r.Side)?.Id ?? "";
        }

        public void SetZoneBlocked(string zoneId, bool blocked)
        {
            EntryZoneState z = _zones.FirstOrDefault(x => x.Id == zoneId);
            // An unknown zone id is ignored; a blocked zone is skipped by ZoneFor until it is
            // unblocked.
            if (z != null) z.Blocked = blocked;
        }

        /// <summary>
        /// Withdraws only the group's unspawned troops; the side is not marked as retreating, so
        /// its other troops keep being reinforced and the group's active members stay on the field.
        /// </summary>
        public void RetreatGroup(BattleSide side, string group)
        {
            foreach (Combatant c in Manifest.OnSide(side).Where(c => c.Group == group))
                if (c.State == DeploymentState.Reserve || c.State == DeploymentState.Scheduled)
                    c.State = DeploymentState.Withdrawn;
            CleanupArrivals();
            _announcements.Add($"{side} {group} withdrawing; their reinforcements are cancelled.");
        }

        public void RetreatAll(BattleSide side)
        {
            // Marks the side first, so DesiredWave stops scheduling for it and TryReserveTemporary
            // refuses new reservations.
            _retreating.Add(side);
            foreach (Combatant c in Manifest.OnSide(side))
                if (c.State == DeploymentState.Reserve || c.State == DeploymentState.Scheduled)
                    c.State = DeploymentState.Withdrawn;
            CleanupArrivals();
            _announcements.Add($"{side} is retreating from the field.");
        }

        public bool IsRetreating(BattleSide side) { return _retreating.Contains(side); }

        /// <summary>
        /// Has no effect unless RetreatAll ran for the side. It marks remaining active troops as
        /// Fled and drops the side's reservations, which lets Evaluate end the battle as a retreat.
        /// </summary>
        public void CompleteRetreat(BattleSide side)
        {
            if (!_retreating.Contains(side)) return;
            foreach (Combatant c in Manifest.OnSide(side).Where(c => c.State == DeploymentState.Active))
            { c.State = DeploymentState.Exited; c.Outcome = CombatOutcome.Fled; }
            ClearTemporary(side);
        }

        /// <summary>
        /// Removes every combatant that is no longer Scheduled from planned arrivals and from the
        /// spawn queue, drops arrivals left empty, and rebuilds the queue in its old order.
        /// </summary>
        private void CleanupArrivals()
        {
            foreach (ScheduledArrival a in _arrivals)
                a.Combatants.RemoveAll(id => Manifest.Get(id).State != DeploymentState.Scheduled);
            _arrivals.RemoveAll(a => a.Combatants.Count == 0);
            var kept = _pending.Where(r => Manifest.Get(r.CombatantId).State == DeploymentState.Scheduled).ToList();
            _pending.Clear();
            foreach (SpawnRequest r in kept) _pending.Enqueue(r);
        }

        private int CountActive(BattleSide s) { return Manifest.OnSide(s).Count(c => c.State == DeploymentState.Active); }
        private int CountScheduled(BattleSide s) { return Manifest.OnSide(s).Count(c => c.State == DeploymentState.Scheduled); }
        /// <summary>
        /// Slots held by a side: active and scheduled combatants plus its temporary reservations.
        /// </summary>
        private int SlotsInUse(BattleSide s) { return Manifest.OnSide(s).Where(c => c.State == DeploymentState.Active || c.State == DeploymentState.Scheduled).Sum(c => c.Slots) + _temporary.Values.Where(t => t.Side == s).Sum(t => t.Slots); }
        private int ReserveSlots(BattleSide s) { return Manifest.OnSide(s).Where(c => c.State == DeploymentState.Reserve).Sum(c => c.Slots); }
        public int UsedSlots() { return SlotsInUse(BattleSide.Attacker) + SlotsInUse(BattleSide.Defender); }
        /// <summary>
        /// Workload summed over both sides, including temporary reservations.
        /// </summary>
        public double UsedWorkload() { return Manifest.Combatants.Where(c => c.State == DeploymentState.Active || c.State == DeploymentState.Scheduled).Sum(c => c.Workload) + _temporary.Values.Sum(t => t.Workload); }

        private EntryZoneState ZoneFor(BattleSide side)
        {
            // Returns the first unblocked zone of the side in list order, or null.
            return _zones.FirstOrDefault(z => z.Side == side && !z.Blocked);
        }

        public void Tick(double dt)
        {
            // A negative step is clamped so the clock never runs backwards; the clock still
            // advances before combat starts.
            if (dt < 0) dt = 0;
            Now += dt;
            if (!_started) return;

            // Each side's total demand is what it holds now plus its reserve; the allocator splits
            // the budget using these and MinSideShare.
            int a = SlotsInUse(BattleSide.Attacker) + ReserveSlots(BattleSide.Attacker);
            int d = SlotsInUse(BattleSide.Defender) + ReserveSlots(BattleSide.Defender);
            var allocation = SlotAllocator.Allocate(Config.Budget, a, d, Config.MinSideShare);
            _quota[BattleSide.Attacker] = allocation.attackerSlots;
            _quota[BattleSide.Defender] = allocation.defenderSlots;

            var desired = new Dictionary<BattleSide, int>();
            foreach (BattleSide s in Sides)
                desired[s] = DesiredWave(s);

            // Global room left, never negative even when reservations or revivals exceed the
            // budget.
            int remaining = Math.Max(0, Config.Budget - UsedSlots());
            int demand = desired[BattleSide.Attacker] + desired[BattleSide.Defender];
            // When the two waves together exceed the room, both are scaled in proportion. Example:
            // room 7, attacker wants 6 and defender 4, demand 10: attacker gets floor(4.2)=4 and
            // defender floor(2.8)=2, and the 1 spare slot goes to the defender only if it has
            // fewer active plus temporary units, otherwise to the attacker.
            if (demand > remaining)
            {
                int att = demand == 0 ? 0 : (int)Math.Floor(remaining * (double)desired[BattleSide.Attacker] / demand);
                int def = demand == 0 ? 0 : (int)Math.Floor(remaining * (double)desired[BattleSide.Defender] / demand);
                int spare = remaining - att - def;
                if (spare > 0)
                {
                    if (CountActive(BattleSide.Defender) + CountTemporary(BattleSide.Defender) < CountActive(BattleSide.Attacker) + CountTemporary(BattleSide.Attacker)) def += spare;
                    else att += spare;
                }
                desired[BattleSide.Attacker] = Math.Min(desired[BattleSide.Attacker], att);
                desired[BattleSide.Defender] = Math.Min(desired[BattleSide.Defender], def);
                // Only a side cut to zero by the scaling changes reason here; a side that asked
                // for nothing already has its reason from DesiredWave.
                foreach (BattleSide s in Sides) if (desired[s] == 0 && _delay[s] == DelayReason.None) _delay[s] = DelayReason.WaitingForCapacity;
            }
            foreach (BattleSide s in Sides)
                if (desired[s] > 0) ScheduleWave(s, desired[s]);

            // Due arrivals are dispatched in time order, then by id; the 1e-9 tolerance keeps
            // rounding in the summed clock from delaying an arrival by one tick.
            var due = _arrivals.Where(x => !x.Dispatched && x.ArriveAt <= Now + 1e-9)
                .OrderBy(x => x.ArriveAt).ThenBy(x => x.Id).ToList();
            foreach (ScheduledArrival arrival in due)
            {
                arrival.Dispatched = true;
                foreach (int id in arrival.Combatants)
                    if (Manifest.Get(id).State == DeploymentState.Scheduled)
                        _pending.Enqueue(new SpawnRequest { ArrivalId = arrival.Id, CombatantId = id, ZoneId = arrival.ZoneId, Side = arrival.Side });
            }
            // Dispatched arrivals are dropped, so the list only holds arrivals still to come.
            _arrivals.RemoveAll(x => x.Dispatched);
        }

        /// <summary>
        /// Runs its checks in order and stops at the first that fails, recording it as the side's
        /// delay reason. On success it returns all the room left in the side's quota. A side with
        /// nothing active, scheduled or reserved temporarily counts as initial and skips the
        /// interval and batch checks.
        /// </summary>
        private int DesiredWave(BattleSide side)
        {
            if (_retreating.Contains(side)) { _delay[side] = DelayReason.Withdrawn; return 0; }
            var reserves = Manifest.OnSide(side).Where(c => c.State == DeploymentState.Reserve).ToList();
            if (reserves.Count == 0) { _delay[side] = DelayReason.NoReserves; return 0; }
            int room = Math.Max(0, _quota[side] - SlotsInUse(side));
            if (room == 0) { _delay[side] = DelayReason.WaitingForCapacity; return 0; }
            bool initial = CountActive(side) + CountScheduled(side) + CountTemporary(side) == 0;
            if (!initial && Now - _lastArrival[side] < Config.IntervalSeconds)
            { _delay[side] = DelayReason.WaitingForInterval; return 0; }
            bool canFillRoom = reserves.Sum(c => c.Slots) <= room;
            // Example: quota 20 and MinBatch 8 give min(8, max(1, 5)) = 5, so room 3 waits unless
            // the side's whole reserve fits in those 3 slots.
            int batchTarget = Math.Min(Config.MinBatch, Math.Max(1, _quota[side] / 4));
            if (!initial && !canFillRoom && room < batchTarget)
            { _delay[side] = DelayReason.WaitingForBatch; return 0; }
            if (ZoneFor(side) == null)
            {
                _delay[side] = DelayReason.NoEntryZone;
                // Records only the first tick of the blockage, so Evaluate measures how long it
                // has lasted.
                if (double.IsNaN(_blockedSince[side])) _blockedSince[side] = Now;
                return 0;
            }
            _blockedSince[side] = double.NaN;
            _delay[side] = DelayReason.None;
            return room;
        }

        /// <summary>
        /// Picks reserves greedily in priority order, then id order. A combatant too large for the
        /// slots left is skipped, so a smaller one later can still fit.
        /// </summary>
        private void ScheduleWave(BattleSide side, int slotBudget)
        {
            EntryZoneState zone = ZoneFor(side);
            if (zone == null) return;

            var reserves = Manifest.OnSide(side).Where(c => c.State == DeploymentState.Reserve)
                .OrderBy(c => c.Priority).ThenBy(c => c.Id).ToList();

            double workloadBudgetLeft = Config.WorkloadBudget - UsedWorkload();
            bool initial = CountActive(side) + CountScheduled(side) + CountTemporary(side) == 0;
            var pick = new List<Combatant>();
            int usedSlots = 0;
            foreach (Combatant c in reserves)
            {
                if (usedSlots + c.Slots > slotBudget) continue;
                bool fitsWorkload = c.Workload <= workloadBudgetLeft + 1e-9;
                // On an initial wave, the first pick may exceed the workload left as long as there
                // are no temporary reservations and total workload is within budget, so a single
                // heavy unit can still enter an empty side.
                if (!fitsWorkload && initial && pick.Count == 0 && _temporary.Count == 0 && UsedWorkload() <= Config.WorkloadBudget)
                    fitsWorkload = true;
                if (!fitsWorkload)
                {
                    // A zero WaitingSince counts as unset because scheduling resets it to 0.
                    if (double.IsNaN(c.WaitingSince) || c.WaitingSince <= 0) c.WaitingSince = Now;
                    // Once a workload-blocked combatant has waited QueueAgingSeconds the scan
                    // stops, so lighter combatants behind it can no longer go ahead of it.
                    if (Now - c.WaitingSince >= Config.QueueAgingSeconds)
                    {
                        if (pick.Count != 0) break;
                        _delay[side] = DelayReason.WorkloadLimit;
                        break;
                    }
                    continue;
                }
                pick.Add(c);
                usedSlots += c.Slots;
                workloadBudgetLeft -= c.Workload;
                if (usedSlots >= slotBudget) break;
            }
            // WorkloadLimit is set here only if no other reason has been recorded.
            if (pick.Count == 0) { if (_delay[side] == DelayReason.None) _delay[side] = DelayReason.WorkloadLimit; return; }

            var arrival = new ScheduledArrival { Id = _nextArrivalId++, Side = side, ZoneId = zone.Id,
                ScheduledAt = Now, ArriveAt = Now + (initial ? 0 : Config.CountdownSeconds) };
            foreach (Combatant c in pick)
            {
                c.State = DeploymentState.Scheduled; c.WaitingSince = 0;
                arrival.Combatants.Add(c.Id);
            }
            _arrivals.Add(arrival);
            // The interval runs from when a wave is scheduled, not from when it arrives.
            _lastArrival[side] = Now;

            // Groups picks by unit id in ordinal order. Example: two of one unit and one of
            // another read as "2 A, 1 B".
            string names = string.Join(", ", pick.GroupBy(c => c.UnitId).OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => g.Count() + " " + _unitName(g.Key)));
            _announcements.Add($"{side} reinforcements ({names}) arriving from {zone.Direction}" +
                (arrival.ArriveAt > Now ? $" in {arrival.ArriveAt - Now:0}s." : " now."));
        }

        public List<SpawnRequest> TakeSpawnRequests()
        {
            var list = new List<SpawnRequest>();
            while (_pending.Count > 0 && list.Count < Config.MaxSpawnPerFrame) list.Add(_pending.Dequeue());
            return list;
        }
        public int PendingSpawnCount { get { return _pending.Count; } }

        public List<string> DrainAnnouncements()
        {
            // Copies the messages before clearing, so the returned list is unaffected by later
            // announcements.
            var list = new List<string>(_announcements);
            _announcements.Clear();
            return list;
        }

        /// <summary>
        /// Builds a read-only snapshot for display. The candidate preview uses at least MinBatch
        /// slots even when the quota is full and ignores workload. Unlike ScheduleWave, it stops at
        /// the first reserve that does not fit.
        /// </summary>
        public SideStatus Status(BattleSide side)
        {
            var s = new SideStatus { Side = side, Quota = _quota[side], Delay = _delay[side], Retreating = _retreating.Contains(side), Temporary = CountTemporary(side) };
            foreach (Combatant c in Manifest.OnSide(side))
                switch (c.State)
                {
                    case DeploymentState.Active: s.Active++; break;
                    case DeploymentState.Scheduled: s.Incoming++; break;
                    case DeploymentState.Reserve: s.Reserve++; break;
                    case DeploymentState.Exited: s.Resolved++; break;
                    case DeploymentState.Withdrawn: s.Withdrawn++; break;
                }
            // Countdown to the side's soonest undispatched arrival; left unset when none is
            // planned.
            ScheduledArrival next = _arrivals.Where(a => a.Side == side && !a.Dispatched).OrderBy(a => a.ArriveAt).FirstOrDefault();
            if (next != null) s.NextArrivalIn = Math.Max(0, next.ArriveAt - Now);

            int room = Math.Max(Config.MinBatch, _quota[side] - SlotsInUse(side));
            int taken = 0;
            foreach (Combatant c in Manifest.OnSide(side).Where(c => c.State == DeploymentState.Reserve).OrderBy(c => c.Priority).ThenBy(c => c.Id))
            {
                if (taken + c.Slots > room) break;
                int cur;
                s.NextCandidate.TryGetValue(c.UnitId, out cur);
                s.NextCandidate[c.UnitId] = cur + 1;
                taken += c.Slots;
            }
            return s;
        }

        /// <summary>
        /// A side counts as alive while it has active, scheduled or reserve combatants or temporary
        /// reservations. A finished retreat is checked before mutual destruction and victory. If
        /// both sides pass the entry timeout, the defender is reported because the later loop pass
        /// overwrites the attacker.
        /// </summary>
        public BattleEvaluation Evaluate()
        {
            var eval = new BattleEvaluation();
            var alive = new Dictionary<BattleSide, int>();
            foreach (BattleSide s in Sides)
                alive[s] = Manifest.OnSide(s).Count(c => c.State == DeploymentState.Active
                    || c.State == DeploymentState.Scheduled || c.State == DeploymentState.Reserve) + CountTemporary(s);

            foreach (BattleSide s in Sides)
                if (!double.IsNaN(_blockedSince[s]) && Now - _blockedSince[s] >= Config.EntryBlockedTimeoutSeconds)
                { eval.EntryProblem = true; eval.EntryProblemSide = s; }

            foreach (BattleSide retreating in Sides)
            {
                BattleSide other = retreating == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
                // Retreat ends the battle only after the retreating side has nothing active,
                // scheduled or reserved temporarily, which is what CompleteRetreat brings about.
                if (_retreating.Contains(retreating) && CountActive(retreating) == 0 && CountScheduled(retreating) == 0 && CountTemporary(retreating) == 0)
                { eval.Finished = true; eval.EndKind = BattleEndKind.Retreat; eval.LosingSide = retreating;
                  eval.Winner = other == BattleSide.Attacker ? WinnerSide.Attacker : WinnerSide.Defender; return eval; }
            }
            if (alive[BattleSide.Attacker] == 0 && alive[BattleSide.Defender] == 0)
            { eval.Finished = true; eval.EndKind = BattleEndKind.MutualDestruction; eval.Winner = WinnerSide.None; return eval; }
            foreach (BattleSide s in Sides)
                if (alive[s] == 0)
                { eval.Finished = true; eval.EndKind = BattleEndKind.Victory; eval.LosingSide = s;
                  eval.Winner = s == BattleSide.Attacker ? WinnerSide.Defender : WinnerSide.Attacker; return eval; }
            return eval;
        }

        public BattleResult BuildResult(string campaignId, string encounterId, string attemptId,
            long expectedRevision, BattleEvaluation eval, double duration)
        {
            var r = new BattleResult
            {
                CampaignId = campaignId, EncounterId = encounterId, AttemptId = attemptId,
                ExpectedRevision = expectedRevision, EndKind = eval.EndKind, Winner = eval.Winner,
                LosingSide = eval.LosingSide, DurationSeconds = duration
            };
            foreach (Combatant c in Manifest.Combatants)
            {
                // Combatants that never exited, including those still active, in reserve or
                // withdrawn, are reported as Unhurt. On a retreat, the losing side's active troops
                // count as Fled instead.
                CombatOutcome o = c.State == DeploymentState.Exited ? c.Outcome : CombatOutcome.Unhurt;
                if (eval.EndKind == BattleEndKind.Retreat && c.Side == eval.LosingSide && c.State == DeploymentState.Active)
                    o = CombatOutcome.Fled;
                // One entry per manifest combatant, in manifest order.
                r.Outcomes.Add(new CombatantResult { Id = c.Id, Outcome = o });
            }
            return r;
        }

        /// <summary>
        /// Keeps the requested values so a repeated TryReserveTemporary call can be compared
        /// against them.
        /// </summary>
        private sealed class TemporaryReservation
        {
            public BattleSide Side;
            public int Slots;
            public double Workload;
        }
    }
}
