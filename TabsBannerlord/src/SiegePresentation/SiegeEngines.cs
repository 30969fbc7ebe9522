/*
 * Runs the assault engines. The session feeds in crew counts and ladder presence. FixedTick moves
 * the ram and towers toward their docks and steers climbers, while Tick animates ladders, tower
 * bridges and the ram beam. A tower becomes a climbable route only after FixedTick docks it and
 * Tick has then lowered its bridge, and a ladder is a route only while Raised. Climbers are bodies
 * registered through TryStartClimb; they are pushed along a world-space path until they reach its
 * end, stall or lose their route. Events report ladders rising and falling, bridges coming down
 * and the ram reaching the gate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    // The engines of the assault: the battering ram, the two siege towers and the four scaling
    // ladders. Their geometry is SiegeBattleGeometry's, and this class decides nothing about which
    // side owns what or how crews arrive. The session does those, and calls into here.
    //
    // Routes 0 to 3 are the ladders; 10 and 11 are the left and right towers.
    public sealed partial class SiegeEngines
    {
        /// <summary>
        /// Ladder timings in seconds. Raise is how long attackers at the foot take to lift it,
        /// Swing is the rise to upright and Fall is the drop back. Push is a lone defender's
        /// push-off time, and two defenders halve it. Grace is how long a raised ladder is safe
        /// from pushing, and Reraise is the wait before it can be lifted again.
        /// </summary>
        public const float LadderRaiseSeconds = 2.2f;
        public const float LadderSwingSeconds = 1.4f;
        public const float LadderFallSeconds = 1.1f;
        public const float LadderPushSeconds = 3.5f;
        public const float LadderGraceSeconds = 4f;
        public const float LadderReraiseDelay = 3f;
        /// <summary>
        /// Seconds for a docked tower's bridge to swing down through 90 degrees.
        /// </summary>
        public const float BridgeSeconds = 1.8f;
        /// <summary>
        /// Climber speeds in metres per second along a path; OverSpeed applies only on the final
        /// segment.
        /// </summary>
        public const float ClimbSpeed = 2.1f;
        public const float OverSpeed = 2.4f;
        /// <summary>
        /// A new climb is refused once this many bodies are on one route.
        /// </summary>
        public const int MaxClimbersPerRoute = 3;

        readonly Transform _arena;
        readonly SiegeBattleGeometry _geometry;
        readonly Rigidbody _ramBody;
        /// <summary>
        /// Seconds the beam has been striking. It resets to zero whenever striking stops, so each
        /// bout of blows starts from rest.
        /// </summary>
        float _ramStroke;

        /// <summary>
        /// Raised with the ladder index, and true when the ladder stands or false when it is pushed
        /// off.
        /// </summary>
        public event Action<int, bool> LadderChanged;
        /// <summary>
        /// Raised with the tower's side once its bridge is fully down.
        /// </summary>
        public event Action<int> TowerDocked;
        /// <summary>
        /// Raised once, when the ram reaches RamDockZ.
        /// </summary>
        public event Action RamArrived;

        // Arena Z of the ram.
        public float RamZ { get; private set; } = -64.7f;

        public int RamCrew { get; private set; }
        public float RamSpeed { get; private set; }

        /// <summary>
        /// 0 at the ram's start Z of -64.7 and 1 at SiegeLayout.RamDockZ, clamped outside that
        /// span; it falls again while the ram backs off to park.
        /// </summary>
        public float RamProgress
        {
            get { return Mathf.Clamp01((RamZ - -64.7f) / (SiegeLayout.RamDockZ - -64.7f)); }
        }

        // Tower 0 is on side -1, tower 1 on side 1.
        public readonly Tower[] Towers = new Tower[2];
        // Side 0 or more is the right tower, as in TowerRoute.
        public Tower TowerOn(int side) => Towers[side >= 0 ? 1 : 0];
        public readonly Ladder[] Ladders = new Ladder[4];

        /// <summary>
        /// Bodies on routes, keyed by the id the session passes to TryStartClimb.
        /// </summary>
        readonly Dictionary<int, Climber> _climbers = new Dictionary<int, Climber>();
        /// <summary>
        /// Scratch list of ids to remove after iterating _climbers, since the dictionary can't
        /// change mid-enumeration. DropClimbers and TickClimbers share it, and each clears it
        /// first.
        /// </summary>
        readonly List<int> _finished = new List<int>();

        /// <summary>
        /// True until ParkRam turns off the ram's colliders, so that happens only once.
        /// </summary>
        bool _ramSolid = true;

        public bool HasRam { get; }
        public bool RamDocked { get; private set; }
        public bool RamParked { get; private set; }

        /// <summary>
        /// A missing ram root leaves HasRam false with no ram body. A missing tower rig gives a
        /// tower with Present false and no body, which the movement, bridge and route code skips.
        /// Ladder rigs may be null too.
        /// </summary>
        public SiegeEngines(SiegeBattleGeometry geometry)
        {
            _geometry = geometry ?? throw new ArgumentNullException(nameof(geometry));
            _arena = geometry.Root.transform;
            HasRam = geometry.RamRoot != null;
            if (HasRam)
                _ramBody = geometry.RamRoot.GetComponent<Rigidbody>();

            for (int i = 0; i < 2; i++)
            {
                SiegeTowerRig rig = geometry.Towers[i];
                Towers[i] = new Tower
                {
                    Side = i == 0 ? -1 : 1,
                    Present = rig != null,
                    Z = SiegeLayout.TowerStartCenter,
                    Rig = rig,
                    Body = rig != null ? rig.Root.GetComponent<Rigidbody>() : null
                };
            }

            for (int i = 0; i < Ladders.Length; i++)
                Ladders[i] = new Ladder { Rig = geometry.Ladders[i] };
        }

        /// <summary>
        /// Maps a side to its tower's route number, matching TowerOn: 0 or above gives 11, below 0
        /// gives 10.
        /// </summary>
        public static int TowerRoute(int side)
        {
            return side >= 0 ? 11 : 10;
        }

        public void SetRamCrew(int crew)
        {
            // Negative crews are clamped to zero, which halts the ram.
            RamCrew = Math.Max(0, crew);
        }

        public void SetTowerCrew(int side, int crew)
        {
            TowerOn(side).Crew = Math.Max(0, crew);
        }

        /// <summary>
        /// Counts are stored as given. TickLadder reads them to raise a lying ladder and to decide
        /// whether defenders can push a raised one. The index must be 0 to 3.
        /// </summary>
        public void SetLadderPresence(int index, int attackersAtFoot, int defendersAtTop, int attackersAtTop)
        {
            Ladder ladder = Ladders[index];
            ladder.AttackersAtFoot = attackersAtFoot;
            ladder.DefendersAtTop = defendersAtTop;
            ladder.AttackersAtTop = attackersAtTop;
        }

        /// <summary>
        /// Zero crew stops the ram. One crew gives 0.45 m/s, rising linearly to 1.15 m/s at four or
        /// more, so two crew give 0.45 + 0.7/3 ≈ 0.68 m/s.
        /// </summary>
        public static float RamSpeedFor(int crew)
        {
            if (crew <= 0)
                return 0f;
            return Mathf.Lerp(0.45f, 1.15f, Mathf.Clamp01((crew - 1) / 3f));
        }

        /// <summary>
        /// Same shape as the ram's curve but slower: 0.28 m/s for one crew, up to 0.8 m/s at four
        /// or more.
        /// </summary>
        public static float TowerSpeedFor(int crew)
        {
            if (crew <= 0)
                return 0f;
            return Mathf.Lerp(0.28f, 0.8f, Mathf.Clamp01((crew - 1) / 3f));
        }

        /// <summary>
        /// Per-frame animation of ladder state machines, tower bridges and the ram beam's swing.
        /// Engines and climbers are moved in FixedTick.
        /// </summary>
        public void Tick(float dt, bool gateOpen, bool ramWorking)
        {
            if (dt <= 0f || float.IsNaN(dt))
                return;
            // Caps how far one long frame can advance ladders and bridges.
            dt = Mathf.Min(dt, 0.25f);

            for (int i = 0; i < Ladders.Length; i++)
                TickLadder(i, dt);

            foreach (Tower tower in Towers)
            {
                // Only docked towers whose bridge is still lowering are animated. Once BridgeDown
                // is set the bridge is left alone, so TowerDocked fires once per tower.
                if (!tower.Present || !tower.Docked || tower.BridgeDown)
                    continue;
                tower.Bridge = Mathf.Min(1f, tower.Bridge + dt / BridgeSeconds);
                // Smoothstep eases the bridge from 0 to 90 degrees about its X axis.
                tower.Rig.Bridge.localRotation = Quaternion.Euler(90f * Smooth(tower.Bridge), 0f, 0f);
                if (tower.Bridge >= 1f)
                {
                    tower.BridgeDown = true;
                    TowerDocked?.Invoke(tower.Side);
                }
            }

            if (HasRam && _geometry.RamBeam != null)
            {
                // The beam swings only while the session reports the ram at work and the gate is
                // still closed.
                bool striking = ramWorking && !gateOpen;
                _ramStroke = striking ? _ramStroke + dt : 0f;
                // Sine at 4.2 rad/s gives a full back-and-forth about every 1.5 s. The beam lifts
                // up to 0.12 m at each extreme and travels 0.7 m along Z either way.
                float swing = striking ? Mathf.Sin(_ramStroke * 4.2f) : 0f;
                _geometry.RamBeam.localPosition = new Vector3(0f, 2.15f + Mathf.Abs(swing) * 0.12f, swing * 0.7f);
            }
        }

        /// <summary>
        /// Physics-step movement: the ram advances or parks, towers roll toward their docks, then
        /// climbers are steered. Unlike Tick, dt is not clamped here.
        /// </summary>
        public void FixedTick(float dt, bool gateOpen)
        {
            if (dt <= 0f)
                return;

            if (HasRam)
            {
                // An open gate sends the ram to its park. Once it is parked, or docked with the
                // gate closed, it drops to the last branch and stands still.
                if (gateOpen && !RamParked)
                {
                    ParkRam(dt);
                }
                else if (!RamDocked && !gateOpen)
                {
                    RamSpeed = RamSpeedFor(RamCrew);
                    // Speed is recomputed each step from the current crew, so a crew change takes
                    // effect at once; the ram runs along arena Z on the centre line.
                    RamZ = Mathf.MoveTowards(RamZ, SiegeLayout.RamDockZ, RamSpeed * dt);
                    _ramBody.MovePosition(_arena.TransformPoint(new Vector3(0f, 0f, RamZ)));
                    // MoveTowards stops exactly at the dock, and the 0.01 m tolerance absorbs
                    // float drift.
                    if (RamZ >= SiegeLayout.RamDockZ - 0.01f)
                    {
                        RamDocked = true;
                        RamSpeed = 0f;
                        RamArrived?.Invoke();
                    }
                }
                else
                {
                    RamSpeed = 0f;
                }
            }

            foreach (Tower tower in Towers)
            {
                if (!tower.Present)
                    continue;
                if (tower.Docked)
                {
                    // A docked tower stays put; Tick lowers its bridge from here.
                    tower.Speed = 0f;
                    continue;
                }
                tower.Speed = TowerSpeedFor(tower.Crew);
                tower.Z = Mathf.MoveTowards(tower.Z, SiegeLayout.TowerDockCenter, tower.Speed * dt);
                // Towers travel along their side's lane X, and Roll animates the rig from the new
                // Z.
                tower.Body.MovePosition(_arena.TransformPoint(new Vector3(SiegeLayout.TowerLaneX(tower.Side), 0f, tower.Z)));
                tower.Rig?.Roll(tower.Z);
                if (tower.Z >= SiegeLayout.TowerDockCenter - 0.01f)
                {
                    tower.Docked = true;
                    tower.Speed = 0f;
                }
            }

            // Climbers are steered after the engines have moved, every physics step.
            TickClimbers(dt);
        }

        // Once the gate is open the ram stops colliding and rolls off to its park, backing out along
        // its own line before it moves aside.
        void ParkRam(float dt)
        {
            if (_ramSolid)
            {
                _ramSolid = false;
                // Inactive children are included, so every collider under the ram is disabled
                // while it backs away.
                foreach (Collider collider in _ramBody.GetComponentsInChildren<Collider>(true))
                    collider.enabled = false;
            }

            Vector3 current = _arena.InverseTransformPoint(_ramBody.position);
            Vector3 park = SiegeLayout.RamParkPosition;
            // If the ram is off the park's X by more than 0.05 m and still beyond the park's Z, it
            // first reverses straight back to the park's Z. Once X matches or it is level with the
            // park, it heads straight for the park.
            Vector3 target = Mathf.Abs(current.x - park.x) > 0.05f && current.z > park.z + 0.05f
                ? new Vector3(current.x, 0f, park.z)
                : park;
            // 1.6 m/s toward the current target, in arena space.
            Vector3 next = Vector3.MoveTowards(current, target, 1.6f * dt);
            _ramBody.MovePosition(_arena.TransformPoint(next));
            // RamZ follows the park move, so RamProgress tracks the ram as it backs off.
            RamZ = next.z;
            // Parked once within 0.02 m of the park; 0.02 squared is 0.0004.
            if ((next - park).sqrMagnitude < 0.0004f)
                RamParked = true;
        }

        /// <summary>
        /// Advances one ladder's state machine. Lying builds raise progress, Raising swings the
        /// ladder upright, Raised can be pushed off, and Falling drops it back to Lying with a
        /// cooldown.
        /// </summary>
        void TickLadder(int index, float dt)
        {
            Ladder ladder = Ladders[index];
            // The cooldown runs down in every state but is only read while Lying.
            ladder.Cooldown = Mathf.Max(0f, ladder.Cooldown - dt);
            switch (ladder.State)
            {
                case LadderState.Lying:
                {
                    // Attackers at the foot build progress over 2.2 s. Without them, or during
                    // cooldown, it drains at the same rate.
                    if (ladder.AttackersAtFoot > 0 && ladder.Cooldown <= 0f)
                        ladder.RaiseProgress += dt / LadderRaiseSeconds;
                    else
                        ladder.RaiseProgress = Mathf.Max(0f, ladder.RaiseProgress - dt / LadderRaiseSeconds);
                    // Lifts only the first 35% of the way. At full progress Smooth gives 1 and the
                    // angle is -89.3 + 19.3 × 0.35 = -82.545, exactly where Raising starts, so the
                    // hand-off has no jump.
                    SetLadderAngle(ladder, Mathf.Lerp(-89.3f, -70f, Smooth(ladder.RaiseProgress) * 0.35f));
                    if (ladder.RaiseProgress >= 1f)
                    {
                        ladder.State = LadderState.Raising;
                        ladder.Timer = 0f;
                    }
                    break;
                }
                case LadderState.Raising:
                {
                    ladder.Timer += dt;
                    float swing = Smooth(Mathf.Clamp01(ladder.Timer / LadderSwingSeconds));
                    SetLadderAngle(ladder, Mathf.Lerp(-82.545f, SiegeBattleGeometry.LadderRaisedAngle, swing));
                    if (ladder.Timer >= LadderSwingSeconds)
                    {
                        ladder.State = LadderState.Raised;
                        // Raised counts up from zero for the grace period, and the progress fields
                        // restart from zero for the next cycle.
                        ladder.Raised = 0f;
                        ladder.PushProgress = 0f;
                        ladder.RaiseProgress = 0f;
                        LadderChanged?.Invoke(index, true);
                    }
                    break;
                }
                case LadderState.Raised:
                {
                    ladder.Raised += dt;
                    // Attackers at the top, or anyone climbing, hold the ladder and block any
                    // push.
                    bool held = ladder.AttackersAtTop > 0 || ClimbersOn(index) > 0;
                    // Defenders push only after the 4 s grace, with at most two counted: two need
                    // 1.75 s and one needs 3.5 s. Otherwise push progress drains back.
                    if (ladder.Raised > LadderGraceSeconds && !held && ladder.DefendersAtTop > 0)
                        ladder.PushProgress += dt * Mathf.Min(2, ladder.DefendersAtTop) / LadderPushSeconds;
                    else
                        ladder.PushProgress = Mathf.Max(0f, ladder.PushProgress - dt / LadderPushSeconds);
                    // A full push tilts the ladder 9 degrees back from upright, which is the angle
                    // Falling starts from.
                    SetLadderAngle(ladder, SiegeBattleGeometry.LadderRaisedAngle - ladder.PushProgress * 9f);
                    if (ladder.PushProgress >= 1f)
                    {
                        ladder.State = LadderState.Falling;
                        ladder.Timer = 0f;
                        ladder.PushProgress = 0f;
                        // Climbers on a ladder that is pushed off are let go at once, before
                        // listeners hear that it fell.
                        DropClimbers(index);
                        LadderChanged?.Invoke(index, false);
                    }
                    break;
                }
                case LadderState.Falling:
                {
                    ladder.Timer += dt;
                    float fall = Mathf.Clamp01(ladder.Timer / LadderFallSeconds);
                    // Squaring the fraction makes the drop accelerate, reaching -89.3, the lying
                    // angle, after 1.1 s.
                    SetLadderAngle(ladder, Mathf.Lerp(SiegeBattleGeometry.LadderRaisedAngle - 9f, -89.3f, fall * fall));
                    if (fall >= 1f)
                    {
                        ladder.State = LadderState.Lying;
                        // Attackers must wait 3 s before they can start lifting the ladder again.
                        ladder.Cooldown = LadderReraiseDelay;
                        ladder.RaiseProgress = 0f;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Angle is kept even with no rig, so a ladder without a transform still tracks its tilt.
        /// </summary>
        static void SetLadderAngle(Ladder ladder, float angle)
        {
            ladder.Angle = angle;
            if (ladder.Rig != null)
                ladder.Rig.localRotation = Quaternion.Euler(angle, 0f, 0f);
        }

        /// <summary>
        /// Smoothstep: 0 at 0, 0.5 at 0.5 and 1 at 1, with zero slope at both ends.
        /// </summary>
        static float Smooth(float t)
        {
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// A ladder route is open only while its ladder is Raised. A tower route is open only when
        /// the tower is present with its bridge fully down. Any other number is closed.
        /// </summary>
        public bool RouteOpen(int route)
        {
            if (route >= 0 && route < Ladders.Length)
                return Ladders[route].State == LadderState.Raised;
            if (route == 10 || route == 11)
            {
                Tower tower = Towers[route - 10];
                return tower.Present && tower.BridgeDown;
            }
            return false;
        }

        public Vector3 RouteFootWorld(int route)
        {
            // First point of the route's climb path, converted to world space.
            return _arena.TransformPoint(RoutePath(route)[0]);
        }

        public Vector3 RouteLandingWorld(int route)
        {
            // Routes below 10 are ladders. Route 10 takes the left tower's landing, and any higher
            // number takes the right tower's.
            return _arena.TransformPoint(route < 10 ? SiegeLayout.LadderLanding(route) : SiegeLayout.TowerLanding(route == 10 ? -1 : 1));
        }

        /// <summary>
        /// Arena-space path. Route 10 gives the left tower, any other route from 10 up gives the
        /// right tower, and lower numbers give the ladder of that index.
        /// </summary>
        static Vector3[] RoutePath(int route)
        {
            if (route >= 10)
                return SiegeLayout.TowerClimbPath(route == 10 ? -1 : 1);
            return SiegeLayout.LadderClimbPath(route);
        }

        /// <summary>
        /// Counts by scanning every climber; TickLadder uses it to hold a raised ladder against
        /// defenders.
        /// </summary>
        public int ClimbersOn(int route)
        {
            int count = 0;
            foreach (Climber climber in _climbers.Values)
            {
                if (climber.Route == route)
                    count++;
            }
            return count;
        }

        public bool IsClimbing(int id)
        {
            return _climbers.ContainsKey(id);
        }

        // A body at the foot of an open route starts up it, unless the route is full or the last
        // one on it is still less than 2.6 m up.
        public bool TryStartClimb(int id, Rigidbody main, Rigidbody[] rigs, int route)
        {
            // Rejects null bodies, a body that is already climbing and a route that is not open.
            if (main == null || rigs == null || _climbers.ContainsKey(id) || !RouteOpen(route))
                return false;

            Vector3[] path = RoutePath(route);
            Vector3 foot = _arena.TransformPoint(path[0]);
            Vector3 offset = main.position - foot;
            offset.y = 0f;
            // The body must stand within 1.6 m of the foot horizontally and within 2 m vertically.
            if (offset.sqrMagnitude > 1.6f * 1.6f || Mathf.Abs(main.position.y - foot.y) > 2f)
                return false;

            float lowest = float.MaxValue;
            int count = 0;
            foreach (Climber climber in _climbers.Values)
            {
                if (climber.Route != route)
                    continue;
                count++;
                // A climber whose main body is gone counts toward the limit but never blocks the
                // spacing check.
                lowest = Mathf.Min(lowest, climber.Main == null ? float.MaxValue : climber.Main.position.y - foot.y);
            }
            // With one climber 2 m up, the climb is refused; at 3 m up, a second may start. With
            // three on the route, no one may.
            if (count >= MaxClimbersPerRoute || count > 0 && lowest < 2.6f)
                return false;

            // The body's own position comes first, so the first segment draws it to the foot. The
            // whole path is fixed in world space when the climb starts.
            var worldPath = new Vector3[path.Length + 1];
            worldPath[0] = main.position;
            for (int i = 0; i < path.Length; i++)
                worldPath[i + 1] = _arena.TransformPoint(path[i]);

            _climbers[id] = new Climber { Id = id, Route = route, Main = main, Rigs = rigs, Path = worldPath };
            return true;
        }

        /// <summary>
        /// Removing an id that is not climbing does nothing.
        /// </summary>
        public void Release(int id)
        {
            _climbers.Remove(id);
        }

        public Vector3 ClimbFacing(int id)
        {
            if (!_climbers.TryGetValue(id, out Climber climber))
                return Vector3.zero;
            // Horizontal direction from the foot to the route's end, skipping the body's start
            // point. If that is under 0.1 m, the arena's forward is used instead.
            Vector3 direction = climber.Path[climber.Path.Length - 1] - climber.Path[1];
            direction.y = 0f;
            return direction.sqrMagnitude > 0.01f ? direction.normalized : _arena.forward;
        }

        void DropClimbers(int route)
        {
            _finished.Clear();
            foreach (Climber climber in _climbers.Values)
            {
                if (climber.Route == route)
                    _finished.Add(climber.Id);
            }
            foreach (int id in _finished)
                _climbers.Remove(id);
        }

        // Each climber is drawn along its path; one that falls behind its mark for too long, loses
        // its route or reaches the end is let go.
        void TickClimbers(float dt)
        {
            _finished.Clear();
            foreach (Climber climber in _climbers.Values)
            {
                // A destroyed body or a route that has closed ends the climb.
                if (climber.Main == null || !RouteOpen(climber.Route))
                {
                    _finished.Add(climber.Id);
                    continue;
                }

                Vector3 from = climber.Path[climber.Segment];
                Vector3 to = climber.Path[climber.Segment + 1];
                float length = Mathf.Max(0.01f, (to - from).magnitude);
                // The final segment, from the top onto the landing, uses OverSpeed.
                float speed = climber.Segment >= climber.Path.Length - 2 ? OverSpeed : ClimbSpeed;
                // The mark is the point Along metres into the current segment, which the body
                // chases.
                Vector3 mark = Vector3.Lerp(from, to, climber.Along / length);

                // The mark advances only while the body keeps within 1.1 m of it, so it waits for
                // a body that is held back. Stuck counts the time spent further off.
                if ((mark - climber.Main.position).magnitude < 1.1f)
                {
                    climber.Along += speed * dt;
                    climber.Stuck = 0f;
                }
                else
                {
                    climber.Stuck += dt;
                }

                // More than 1.6 s away from the mark ends the climb.
                if (climber.Stuck > 1.6f)
                {
                    _finished.Add(climber.Id);
                    continue;
                }

                // Leftover distance carries into the next segment. Stepping past the last segment
                // means the body has arrived.
                if (climber.Along >= length)
                {
                    climber.Along -= length;
                    climber.Segment++;
                    if (climber.Segment >= climber.Path.Length - 1)
                    {
                        _finished.Add(climber.Id);
                        continue;
                    }
                    from = climber.Path[climber.Segment];
                    to = climber.Path[climber.Segment + 1];
                    length = Mathf.Max(0.01f, (to - from).magnitude);
                    mark = Vector3.Lerp(from, to, climber.Along / length);
                }

                // Segment direction at climb speed, plus a pull toward the mark of six times the
                // gap, capped at 5 m/s. For example, 0.5 m behind adds 3 m/s.
                Vector3 velocity = (to - from).normalized * speed + Vector3.ClampMagnitude((mark - climber.Main.position) * 6f, 5f);
                // Subtracting one step of gravity offsets what the physics step adds, so the set
                // velocity holds.
                velocity -= Physics.gravity * dt;
                foreach (Rigidbody rig in climber.Rigs)
                {
                    if (rig == null || rig.isKinematic)
                        continue;
                    // Every non-kinematic part of the body gets the same velocity so it moves as
                    // one, and its spin is halved each step.
                    SetVelocity(rig, velocity);
                    rig.angularVelocity *= 0.5f;
                }
            }

            // Removals wait until after the loop because _climbers can't change while it is being
            // enumerated.
            foreach (int id in _finished)
                _climbers.Remove(id);
        }

        /// <summary>
        /// Thin wrappers for writing and reading a body's velocity.
        /// </summary>
        public static void SetVelocity(Rigidbody rig, Vector3 velocity)
        {
            rig.velocity = velocity;
        }

        public static Vector3 GetVelocity(Rigidbody rig)
        {
            return rig.velocity;
        }

        /// <summary>
        /// Without a ram, offsets are measured from the dock point on the arena centre line, with
        /// the height dropped. With a ram, they follow the ram's own transform.
        /// </summary>
        public Vector3 RamWorld(Vector3 local)
        {
            if (!HasRam)
                return _arena.TransformPoint(new Vector3(local.x, 0f, SiegeLayout.RamDockZ + local.z));
            return _geometry.RamRoot.TransformPoint(local);
        }

        /// <summary>
        /// Returns zero for an absent tower. Otherwise local is read in the tower rig's frame, so
        /// the point moves with the tower.
        /// </summary>
        public Vector3 TowerWorld(int side, Vector3 local)
        {
            if (!TowerOn(side).Present)
                return Vector3.zero;
            return TowerOn(side).Rig.Root.TransformPoint(local);
        }

        /// <summary>
        /// Per-tower state, changed in place by Tick and FixedTick.
        /// </summary>
        public sealed class Tower
        {
            public int Side;
            public bool Present;
            public bool Docked;
            public bool BridgeDown;
            /// <summary>
            /// Arena Z of the tower's centre.
            /// </summary>
            public float Z;
            /// <summary>
            /// Bridge lowering fraction, from 0 to 1.
            /// </summary>
            public float Bridge;
            public float Speed;
            public int Crew;
            public Rigidbody Body;
            public SiegeTowerRig Rig;

            public float Progress
            {
                // 0 at SiegeLayout.TowerStartCenter and 1 at TowerDockCenter, clamped outside that
                // span.
                get { return Mathf.Clamp01((Z - SiegeLayout.TowerStartCenter) / (SiegeLayout.TowerDockCenter - SiegeLayout.TowerStartCenter)); }
            }
        }

        /// <summary>
        /// Per-ladder state. The counts come from SetLadderPresence, and TickLadder drives the
        /// rest.
        /// </summary>
        public sealed class Ladder
        {
            public LadderState State;
            /// <summary>
            /// Seconds into the Raising or Falling stage.
            /// </summary>
            public float Timer;
            public float RaiseProgress;
            public float PushProgress;
            public float Cooldown;
            /// <summary>
            /// Seconds since the ladder stood up, compared against the grace period.
            /// </summary>
            public float Raised;
            public int AttackersAtFoot;
            public int DefendersAtTop;
            public int AttackersAtTop;
            public Transform Rig;
            /// <summary>
            /// Starts at the lying angle that Lying also uses.
            /// </summary>
            public float Angle = -89.3f;
        }

        /// <summary>
        /// A body being drawn up a route. Segment indexes Path, Along is metres into that segment,
        /// and Stuck is seconds spent away from the mark.
        /// </summary>
        sealed class Climber
        {
            public int Id;
            public int Route;
            public int Segment;
            public Rigidbody Main;
            public Rigidbody[] Rigs;
            public Vector3[] Path;
            public float Along;
            public float Stuck;
        }
    }
}
