/*
 * Runs the crime-mission part of a town visit: placing visitors (prisoner, guards, gang,
 * follower), driving their behaviour each update, tracking suspicion and the alarm, handling
 * lockpicking and the gang fight, and deciding which attacks are allowed. PlaceMissionPerson sets
 * a person's spawn and post once. UpdateMissionPerson then steers each person, calling Notice,
 * which uses Sees and Alert. UpdateMission advances the session-wide state. These methods share
 * _townPeople, AlarmRaised, PrisonerFreed and LockpickProgress, where a negative value means no
 * lock is being worked. Execution missions are sent to separate Execution methods at each entry
 * point, and MissionResult and MissionObjective read the shared state for the outcome and the HUD
 * marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using Object = UnityEngine.Object;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.SiegePresentation;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class BattleSession
    {
        public BattlePhase Phase { get; private set; }
        /// <summary>
        /// True in the Fighting, Placing and Deploying phases and also while Phase still holds its
        /// default value.
        /// </summary>
        public bool SuppressNativeVictory => Phase == BattlePhase.Fighting || Phase == default(BattlePhase) || Phase == BattlePhase.Placing || Phase == BattlePhase.Deploying;
        public bool BlockPause => Phase == BattlePhase.Fighting;
        public bool Fighting => Phase == BattlePhase.Fighting;
        public Team PlayerTeam => Team.Red;
        public Team EnemyTeam => Team.Blue;
        public BattleManifest Manifest => Plan.Manifest;
        public IReadOnlyDictionary<int, Unit> ActiveUnits => _units;

        /// <summary>Place one visitor for a crime mission. Returns true when a spawn point was set.</summary>
        private bool PlaceMissionPerson(BattleSession.TownPerson person, TownWalkGrid walk, System.Collections.Generic.Dictionary<SiegePresentation.TownPostKind, System.Collections.Generic.Queue<SiegePresentation.TownPost>> posts, System.Collections.Generic.List<UnityEngine.Vector3> taken)
        {
            // Execution missions use their own placement and never reach the role switch below.
            if (this.IsExecution)
            {
                return this.PlaceExecutionPerson(person, walk, taken);
            }
            SiegeBattleGeometry sg = this._townGeometry;
            SiegePresentation.TownSpot townSpot;
            UnityEngine.Vector3 gathering;
            UnityEngine.Vector3 post;
            UnityEngine.Vector3 facing;
            switch (person.Role)
            {
                // Prisoners and guards only get their flags here; no spawn point is set for them,
                // and the false return reports that.
                case "visit.prisoner":
                    {
                        person.Prisoner = true;
                        return false;
                    }
                case "visit.gaolguard":
                case "visit.watch":
                    person.Hostile = true;
                    return false;
                // Gang roles leave the switch and fall through to the alley placement after it.
                case "visit.gang":
                case "visit.gangleader":
                    break;
                case "visit.follower":
                    {
                        person.Follower = true;
                        UnityEngine.Vector3 heroStart;
                        // Followers start from the hero's mission start when there is one,
                        // otherwise from the town arrival point.
                        UnityEngine.Vector3 start = this.MissionHeroStart(out heroStart) ? heroStart : SiegePresentation.TownLayout.Arrival(this._townCastle);
                        // Counts spots already taken that lie no more than 0.75 ahead of the start
                        // in z, so followers alternate sides: a count of 0 gives (-1.4, 0, -1.6)
                        // from the start and a count of 1 gives (1.4, 0, -1.6).
                        int alongside = taken.Count((UnityEngine.Vector3 _t) => _t.z <= start.z + 0.75f);
                        UnityEngine.Vector3 spot = start + new UnityEngine.Vector3((float)(alongside % 2 == 0 ? -1 : 1) * 1.4f, 0f, -1.6f);
                        // If the side spot is blocked, the follower is lined up straight behind
                        // instead, for example a count of 2 gives z = -5.4; this fallback spot is
                        // not checked against the grid.
                        if (walk != null && !walk.Clear(spot)) { spot = start + new UnityEngine.Vector3(0f, 0f, -1.8f * (float)(alongside + 1)); }
                        // Taken spots are kept in local town coordinates; TownOrigin is added only
                        // when writing Spawn.
                        taken.Add(spot);
                        person.Spawn = BattleSession.TownOrigin + spot;
                        person.SpawnFacing = UnityEngine.Vector3.forward;
                        return true;
                    }
                default: return false;
            }
            // Gang members are marked hostile before the alley check, so they stay hostile even
            // when no post can be given.
            person.Hostile = true;
            if (sg.TownAlleys.Count == 0 || walk == null) { return false; }
            // The alley index is clamped, so an out-of-range index such as -1 uses the first alley
            // rather than failing.
            townSpot = sg.TownAlleys[UnityEngine.Mathf.Clamp(this._alleyIndex, 0, sg.TownAlleys.Count - 1)];
            // The gathering point sits 1.3 units behind the alley spot, against its facing.
            gathering = townSpot.Position - townSpot.Facing * 1.3f;
            // The leader always stands on the alley spot itself, and a gang member falls back to
            // it if no sample below succeeds.
            post = townSpot.Position;
            if (person.Role == "visit.gang")
            {
                // Tries up to 40 random points in a ring 1.4 to 3.6 units around the gathering
                // point and takes the first that is walkable and at least 1.2 units (the square
                // root of 1.44) from every taken spot.
                for (int k = 0; k < 40; k++)
                {
                    float angle = (float)this._townRandom.NextDouble() * UnityEngine.Mathf.PI * 2f;
                    float radius = 1.4f + (float)this._townRandom.NextDouble() * 2.2f;
                    UnityEngine.Vector3 candidate = gathering + new UnityEngine.Vector3(UnityEngine.Mathf.Sin(angle) * radius, 0f, UnityEngine.Mathf.Cos(angle) * radius);
                    if (walk.Clear(candidate) && !taken.Any((UnityEngine.Vector3 t) => (t - candidate).sqrMagnitude < 1.44f))
                    { post = candidate;
 break; }
                }
            }
            taken.Add(post);
            // Everyone faces the gathering point on the flat; the leader, standing on the alley
            // spot, therefore faces opposite the spot's own facing.
            facing = gathering - post;
            facing.y = 0f;
            // Covers a post that lands almost on the gathering point, where the direction would be
            // close to zero.
            if (facing.sqrMagnitude < 0.01f) { facing = townSpot.Facing; }
            person.HasPost = true;
            person.Post = BattleSession.TownOrigin + post;
            person.PostFacing = facing.normalized;
            // Mission people spawn already standing at their post, facing the same way.
            person.Spawn = person.Post;
            person.SpawnFacing = person.PostFacing;
            return true;
        }

        /// <summary>
        /// Returns true when crime-mission logic handled the person this update, and false for
        /// other missions or for people with none of the hostile, prisoner or follower flags.
        /// </summary>
        private bool UpdateMissionPerson(TownPerson person, Vector3 position, TownWalkGrid walk)
        {
            if (!this.IsCrimeMission) { return false; }
            if (this.IsExecution) { return this.UpdateExecutionPerson(person, position); }
            Unit unit = this.TournamentHeroUnit;
            // When the hero is missing or down, the person's own position stands in for the
            // hero's.
            Vector3 heroAt = (unit != null && !ActorDown(unit)) ? TabsAdapter.Position(unit) : position;
            if (person.Hostile)
            {
                // Once a hostile person is Native, this method stops steering them but still
                // reports them as handled.
                if (person.Native) { return true; }
                if (person.HasPost) { this.KeepPost(person, position, walk); }
                // Idle hostiles glance about every 4 to 9 seconds, turning up to 1.2 radians
                // either side of their post facing for 2 to 4 seconds; 57.29578 converts radians
                // to degrees for Quaternion.Euler.
                if (!person.Walking && this.BattleSeconds >= person.NextGlance)
                {
                    person.NextGlance = this.BattleSeconds + 4f + (float)this._townRandom.NextDouble() * 5f;
                    float glance = ((float)this._townRandom.NextDouble() - 0.5f) * 2.4f;
                    person.Look = Quaternion.Euler(0f, glance * 57.29578f, 0f) * person.PostFacing;
                    person.LookUntil = this.BattleSeconds + 2f + (float)this._townRandom.NextDouble() * 2f;
                }
                // When the glance has expired, the look returns to the post facing.
                if (this.BattleSeconds > person.LookUntil && !person.Walking) { person.Look = person.PostFacing; }
                this.Notice(person, position, heroAt);
                return true;
            }
            if (person.Prisoner)
            {
                // Until the lock is picked, the prisoner stands still facing the way they spawned.
                if (!this.PrisonerFreed)
                {
                    person.Speed = 0f;
                    person.Look = person.SpawnFacing;
                    return true;
                }
                if (person.Native) { return true; }
                // A freed prisoner keeps within 1.8 units of the hero, a little closer than a
                // follower's 2.2.
                this.FollowHero(person, position, heroAt, walk, 1.8f);
                return true;
            }
            if (person.Follower)
            {
                if (person.Native) { return true; }
                // Once the alarm is raised, a follower becomes Native and is no longer steered
                // here.
                if (this.AlarmRaised) { person.Native = true; return true; }
                this.FollowHero(person, position, heroAt, walk, 2.2f);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Suspicion rises by 0.15 on each call where the hero is seen and falls by 0.05 otherwise,
        /// never below zero. Starting from 0, five seen calls in a row give 0.75, which passes the
        /// 0.7 threshold and alerts. The rate is per call, not per second.
        /// </summary>
        private void Notice(TownPerson person, Vector3 position, Vector3 heroAt)
        {
            if (person.Native) { return; }
            bool seen = this.Sees(person, position, heroAt);
            // Anyone who can see the freed prisoner sees the crime.
            if (!seen && this.PrisonerFreed)
            {
                TownPerson townPerson = this._townPeople.Values.FirstOrDefault((TownPerson p) => p.Prisoner);
                // The prisoner only counts as a witness target while their unit exists and is not
                // down.
                if ((townPerson != null ? townPerson.Unit : null) != null && !ActorDown(townPerson.Unit))
                { seen = Sees(person, position, TabsAdapter.Position(townPerson.Unit)); }
            }
            // In an alley fight, anyone close by is a witness.
            if (!seen && this.IsAlleyFight && (heroAt - position).magnitude < 9f) { seen = true; }
            // Suspicion has no upper cap, so a long sighting keeps it above the threshold.
            person.Suspicion = (seen ? (person.Suspicion + 0.15f) : Mathf.Max(0f, person.Suspicion - 0.05f));
            if (person.Suspicion >= 0.7f) { this.Alert(person, this.IsAlleyFight ? "The gang goes for you!" : "You have been seen! The guards are coming."); }
        }

        /// <summary>
        /// Tests in order: touching range always counts as seen, then distance, then view cone,
        /// then line of sight. Distances are horizontal because y is zeroed.
        /// </summary>
        private bool Sees(TownPerson person, Vector3 from, Vector3 target)
        {
            UnityEngine.Vector3 toTarget = target - from;
            toTarget.y = 0f;
            float distance = toTarget.magnitude;
            if (distance < Touching) { return true; }
            bool inGaol = this._townGeometry.InsideGaol(from - BattleSession.TownOrigin);
            // Guards inside the gaol see 6 units; everyone else sees 7.5.
            if (distance > (inGaol ? 6f : 7.5f)) { return false; }
            // A dot product of at least 0.55 means within about 56.6 degrees of the look
            // direction; a zero Look gives a dot of 0 and sees nothing.
            if (UnityEngine.Vector3.Dot(person.Look.normalized, toTarget / distance) < 0.55f) { return false; }
            UnityEngine.Vector3 eye = from + UnityEngine.Vector3.up * 1.6f;
            UnityEngine.Vector3 sightLine = target + UnityEngine.Vector3.up * 1.2f - eye;
            // The ray runs from eye height 1.6 to the target's chest at 1.2. Any collider not
            // under a Unit blocks sight, so other people never hide the hero.
            foreach (RaycastHit raycastHit in Physics.RaycastAll(eye, sightLine.normalized, sightLine.magnitude, -1, QueryTriggerInteraction.Ignore))
            {
                if (raycastHit.collider != null && raycastHit.collider.GetComponentInParent<Unit>() == null) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Makes the person Native and stops them. The first Alert of the mission raises the alarm,
        /// stamps its time and logs the message; later alerts log nothing.
        /// </summary>
        private void Alert(TownPerson person, string why)
        {
            if (person.Native) { return; }
            person.Native = true;
            person.Speed = 0f;
            if (!this.AlarmRaised)
            {
                this.AlarmRaised = true;
                this._alarmAt = this.BattleSeconds;
                this.Log(why);
            }
            UnityEngine.Vector3 alertAt = ((person.Unit != null) ? TabsAdapter.Position(person.Unit) : person.Post);
            // Rouses calm hostiles within 16 units of the alerted person. They are set directly
            // rather than through Alert, so rousing does not chain outward from them.
            foreach (TownPerson townPerson in this._townPeople.Values)
            {
                if (townPerson.Hostile && !townPerson.Native && !(townPerson.Unit == null) && (TabsAdapter.Position(townPerson.Unit) - alertAt).magnitude < 16f)
                {
                    townPerson.Native = true;
                    townPerson.Speed = 0f;
                }
            }
        }

        private void FollowHero(TownPerson person, Vector3 position, Vector3 heroAt, TownWalkGrid walk, float close)
        {
            SiegeBattleGeometry sg = this._townGeometry;
            UnityEngine.Vector3 local = position - BattleSession.TownOrigin;
            // A freed prisoner first walks slowly to the cell exit and only becomes OutOfCell
            // within 0.8 units of it.
            if (person.Prisoner && !person.OutOfCell)
            {
                UnityEngine.Vector3 toExit = BattleSession.TownOrigin + sg.GaolCellExit - position;
                toExit.y = 0f;
                if (toExit.magnitude < 0.8f) { person.OutOfCell = true; }
                else { person.Look = toExit.normalized; person.Speed = 0.7f; return; }
            }
            UnityEngine.Vector3 toHero = heroAt - position;
            toHero.y = 0f;
            float magnitude = toHero.magnitude;
            // Stops within the close distance and turns to face the hero unless they are almost on
            // top of each other.
            if (magnitude < close)
            {
                person.Speed = 0f;
                person.Walking = false;
                if (magnitude > 0.1f) { person.Look = toHero / magnitude; }
                return;
            }
            // Routing is used only when the straight line to the hero is blocked on the walk grid.
            if (walk != null && !walk.LineClear(local, heroAt - BattleSession.TownOrigin))
            {
                // Replans when not already walking, when there has been no progress for 1.5
                // seconds, or when the route is used up.
                if (!person.Walking || this.BattleSeconds - person.ProgressAt > 1.5f || person.RouteIndex >= person.Route.Count)
                {
                    // At most three routes are planned per frame across all people; the rest keep
                    // their old route or walk straight this frame.
                    if (this._routesThisFrame < 3) { this._routesThisFrame++; this.SetRoute(person, position, heroAt, walk); }
                }
                // When FollowRoute reports it steered, the direct approach below is skipped;
                // otherwise it serves as the fallback.
                if (person.Walking && this.FollowRoute(person, position, (magnitude > 8f) ? 1f : 0.8f)) { return; }
            }
            person.Walking = false;
            // The magnitude here is at least the close distance, so the division has a nonzero
            // divisor.
            person.Look = toHero / magnitude;
            // Runs beyond 6 units and walks at 0.75 nearer.
            person.Speed = ((magnitude > 6f) ? 1f : 0.75f);
        }

        private void UpdateMission()
        {
            if (!this.IsCrimeMission) { return; }
            if (this.IsExecution) { this.UpdateExecution(); return; }
            Unit unit = this.TournamentHeroUnit;
            SiegeBattleGeometry sg = this._townGeometry;
            // The hero's fall is logged once. After 3 seconds down, leaving town is requested, and
            // the return skips all other mission updates.
            if (unit != null && ActorDown(unit) && !this.MissionHeroDown)
            {
                this.MissionHeroDown = true;
                this._heroDownAt = this.BattleSeconds;
                this.Log(this.IsPrisonBreak ? "You fall. The guards drag you to the cells…" : "You go down under a rain of blows…");
            }
            if (this.MissionHeroDown)
            {
                if (this.BattleSeconds - this._heroDownAt > 3f && !this.LeaveTownRequested) { this.LeaveTownRequested = true; }
                return;
            }
            // A long-running commotion gets noticed: every guard still calm is roused.
            if (this.AlarmRaised && this.BattleSeconds - this._alarmAt > 6f)
            {
                foreach (TownPerson townPerson in this._townPeople.Values)
                {
                    if (townPerson.Hostile && !townPerson.Native) { townPerson.Native = true; townPerson.Speed = 0f; }
                }
            }
            if (this.IsPrisonBreak)
            {
                TownPerson prisoner = this._townPeople.Values.FirstOrDefault((TownPerson p) => p.Prisoner);
                // The prisoner's fall is logged once, and only after they have been freed.
                if ((prisoner != null ? prisoner.Unit : null) != null && this.PrisonerFreed && !this.PrisonerDown && ActorDown(prisoner.Unit))
                { this.PrisonerDown = true; this.Log(this.PrisonerName + " has fallen. Get out while you can."); }
                // A lock is picked over 2.5 seconds of staying within 2.8 units of the cell exit.
                // Moving farther cancels it, leaving a margin over the 2.4 units needed to start.
                if (this.LockpickProgress >= 0f && unit != null)
                {
                    UnityEngine.Vector3 cellExit = BattleSession.TownOrigin + sg.GaolCellExit;
                    UnityEngine.Vector3 fromExit = TabsAdapter.Position(unit) - cellExit; fromExit.y = 0f;
                    if (fromExit.magnitude > 2.8000002f) { this.LockpickProgress = -1f; this.Log("You leave the lock."); }
                    else
                    {
                        this.LockpickProgress += UnityEngine.Time.deltaTime / 2.5f;
                        if (this.LockpickProgress >= 1f) { this.LockpickProgress = -1f; this.PrisonerFreed = true; this.Log("The lock gives. " + this.PrisonerName + " is free: lead them out through the gate."); }
                    }
                }
                // The cell door opens at 1.2 per second, so it is fully open about 0.83 seconds
                // after the lock gives.
                if (this.PrisonerFreed && sg.GaolCellOpen < 1f) { sg.SetGaolCellDoor(UnityEngine.Mathf.MoveTowards(sg.GaolCellOpen, 1f, UnityEngine.Time.deltaTime * 1.2f)); }
            }
            if (this.IsAlleyFight && !this.GangBeaten)
            {
                List<TownPerson> gang = this._townPeople.Values.Where((TownPerson p) => p.Role == "visit.gang" || p.Role == "visit.gangleader").ToList<TownPerson>();
                // The gang counts as beaten only when every gang member has a unit and all are
                // down; an empty gang or a member without a unit blocks it.
                if (gang.Count > 0 && gang.All((TownPerson p) => p.Unit != null && ActorDown(p.Unit)))
                { this.GangBeaten = true; this.Log("The gang is beaten. The alley is yours: walk away, or press Tab."); }
            }
        }

        private bool LockpickTarget(Vector3 heroAt)
        {
            // Offers the lock only during a prison break, before the prisoner is freed, and while
            // no pick is in progress.
            if (!this.IsPrisonBreak || this.PrisonerFreed || this.LockpickProgress >= 0f) { return false; }
            UnityEngine.Vector3 fromExit = heroAt - (BattleSession.TownOrigin + this._townGeometry.GaolCellExit);
            fromExit.y = 0f;
            return fromExit.magnitude < 2.4f;
        }

        private void StartLockpick() { this.LockpickProgress = 0f; this.Log("You set to work on the lock…"); }

        private float PrisonerDistance(Vector3 heroAt)
        {
            TownPerson prisoner = this._townPeople.Values.FirstOrDefault((TownPerson p) => p.Prisoner);
            // A missing or fallen prisoner reports float.MaxValue, so any distance check against
            // it fails.
            if (((prisoner != null) ? prisoner.Unit : null) == null || ActorDown(prisoner.Unit)) { return float.MaxValue; }
            UnityEngine.Vector3 toPrisoner = TabsAdapter.Position(prisoner.Unit) - heroAt; toPrisoner.y = 0f;
            return toPrisoner.magnitude;
        }

        private bool MissionSucceededOnLeaving(Vector3 heroAt)
        {
            // A prison break succeeds on leaving only with a freed, standing prisoner within 30
            // units of the hero.
            if (this.IsPrisonBreak) { return this.PrisonerFreed && !this.PrisonerDown && this.PrisonerDistance(heroAt) < 30f; }
            return this.GangBeaten;
        }

        public CrimeMissionResult MissionResult()
        {
            // Counts fallen gaol guards and watchmen, but the result reports them only for prison
            // breaks.
            int downed = this._townPeople.Values.Count((TownPerson p) => (p.Role == "visit.gaolguard" || p.Role == "visit.watch") && p.Unit != null && ActorDown(p.Unit));
            // Alley fights need the gang beaten; other missions need the town to have been left.
            // Both require the hero still standing.
            bool success = this.IsAlleyFight
                ? (this.GangBeaten && !this.MissionHeroDown)
                : (this._missionLeftTown && !this.MissionHeroDown);
            return new CrimeMissionResult
            {
                Success = success,
                Alarm = this.AlarmRaised,
                HeroDown = this.MissionHeroDown,
                GuardsDowned = (this.IsPrisonBreak ? downed : 0)
            };
        }

        /// <summary>Where the player should go next - a waypoint for the HUD.</summary>
        public bool MissionObjective(out Vector3 world, out string label)
        {
            world = Vector3.zero; label = "";
            SiegeBattleGeometry sg = this._townGeometry;
            if (!this.IsCrimeMission || sg == null) { return false; }
            if (this.IsPrisonBreak)
            {
                Unit hero = this.TournamentHeroUnit;
                // A missing hero is treated as standing at the local origin for the gaol check.
                UnityEngine.Vector3 heroAt = hero != null ? TabsAdapter.Position(hero) - BattleSession.TownOrigin : UnityEngine.Vector3.zero;
                if (!this.PrisonerFreed)
                {
                    bool inCell = sg.InsideGaol(heroAt);
                    // Inside the gaol the marker points at the cell exit, otherwise at the gaol
                    // door, raised 1.6 units.
                    world = BattleSession.TownOrigin + (inCell ? sg.GaolCellExit : sg.GaolDoorFront) + UnityEngine.Vector3.up * 1.6f;
                    label = inCell ? (this.PrisonerName + "'s cell") : "The gaol";
                }
                else
                {
                    // After the rescue, the marker moves to a point 8 units back from the arrival
                    // point and 2 up.
                    world = BattleSession.TownOrigin + SiegePresentation.TownLayout.Arrival(this._townCastle) + new UnityEngine.Vector3(0f, 2f, -8f);
                    label = "The gate";
                }
                return true;
            }
            if (this._alleyIndex >= 0 && this._alleyIndex < sg.TownAlleys.Count)
            {
                world = BattleSession.TownOrigin + sg.TownAlleys[this._alleyIndex].Position + UnityEngine.Vector3.up * 1.8f;
                // Once the gang is beaten the label is empty, so the method returns false and the
                // HUD loses the marker.
                label = this.GangBeaten ? "" : "The alley";
                return label.Length > 0;
            }
            return false;
        }

        internal bool MayAttack(Component source)
        {
            // Outside a town visit, or outside the Fighting, Placing and Deploying phases, every
            // attack is allowed.
            if (!this.IsTownVisit || (this.Phase != BattlePhase.Fighting && this.Phase != BattlePhase.Placing && this.Phase != BattlePhase.Deploying)) { return true; }
            // Town visits that are not crime missions, crime missions before fighting, and attacks
            // with no source are all blocked.
            if (!this.IsCrimeMission || this.Phase != BattlePhase.Fighting || source == null) { return false; }
            if (this.IsExecution) { return this.ExecutionMayAttack(source); }
            // Whether a source belongs to the hero, and which town person it belongs to, is worked
            // out once per source instance and cached.
            int instanceID = source.GetInstanceID();
            if (!this._heroHandlers.TryGetValue(instanceID, out bool isHero))
            {
                Unit unit = source.GetComponentInParent<Unit>(); Unit heroUnit = this.TournamentHeroUnit;
                isHero = (unit != null && heroUnit != null && unit == heroUnit);
                this._heroHandlers[instanceID] = isHero;
                if (!isHero && unit != null && unit.api != null && this._townPeopleByApi.TryGetValue(unit.api.GetInstanceID(), out TownPerson cached)) { this._peopleByHandler[instanceID] = cached; }
            }
            // Hero attacks are always allowed, but they alert every calm hostile within 4.5 units.
            if (isHero)
            {
                Unit hero = this.TournamentHeroUnit;
                if (hero != null)
                {
                    UnityEngine.Vector3 heroAt = TabsAdapter.Position(hero);
                    foreach (TownPerson townPerson in this._townPeople.Values)
                    {
                        if (townPerson.Hostile && !townPerson.Native && townPerson.Unit != null && (TabsAdapter.Position(townPerson.Unit) - heroAt).magnitude < 4.5f)
                        { this.Alert(townPerson, "You strike! The guards are roused."); }
                    }
                }
                return true;
            }
            // Unknown sources may attack only after the alarm; hostile people may attack once
            // Native, and the prisoner and followers only after the alarm.
            if (!this._peopleByHandler.TryGetValue(instanceID, out BattleSession.TownPerson person)) { return this.AlarmRaised; }
            return person.Hostile ? person.Native : this.AlarmRaised;
        }
    }
}
