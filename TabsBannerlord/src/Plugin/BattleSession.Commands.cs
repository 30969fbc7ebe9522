/*
 * Handles the player's commands during deployment and fighting, plus the battle bookkeeping those
 * commands rely on. Mounted heroes are recorded at spawn and polled so that a fallen rider's
 * actors leave the registries, and the horse's fate is later written into the battle result. An
 * enemy snapshot, rebuilt at most once per frame, feeds nearest-enemy lookups, focus fire, enemy
 * direction and group listings. The fire hooks (FireTarget, MayFire, FocusLook) check each ranged
 * unit's current order, and cursor orders are armed first and then resolved by a raycast on a
 * later click. Projectile caches map TeamHolders and spawner objects back to the combatant who
 * fired them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using Unity.Mathematics;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary> Owns a player battle (or voluntary tournament) provision from deployment to result. </summary>
    internal sealed partial class BattleSession
    {
        /// <summary>
        /// Keep battles count as ordinary fights here, even when the encounter kind is Siege.
        /// </summary>
        public bool IsSiegeBattle => Plan.Encounter.Kind == EncounterKind.Siege && !Plan.Encounter.IsKeepBattle;
        /// <summary>
        /// Without a siege assault, the gate reads as fully intact (1) and every other siege flag
        /// reads false.
        /// </summary>
        public double SiegeGateIntegrity => _siegeAssault?.GateIntegrity ?? 1;
        public bool SiegeGateOpen => _siegeAssault?.GateOpen ?? false;
        public bool SiegeRamWorking => _siegeAssault?.RamWorking ?? false;
        public bool SiegeGateWorking => _siegeAssault?.GateWorking ?? false;
        public bool SiegeHasRam => _siegeAssault?.HasRam ?? false;
        internal SiegePresentation.SiegeEngines SiegeEngineState => _siegeEngines;
        /// <summary>
        /// Only heroes with a positive id, a mount and a spawned rider are tracked. The horse is
        /// the first spawned body other than the rider whose blueprint is the equipped mount.
        /// Failing that, HorseBlueprints.FindMount searches from the rider.
        /// </summary>
        private void TrackMountedHero(Combatant owner, Unit rider, List<Unit> bodies)
        {
            if (owner == null || owner.Id <= 0 || !owner.IsHero || owner.Mount == null || rider == null)
                return;
            var source = _equipment.MountOf(owner.Id);
            if (source == null)
                return;
            var horse = bodies.FirstOrDefault(b => b != null && b != rider && b.unitBlueprint == source)
                ?? HorseBlueprints.FindMount(rider, source);
            // The entry is stored even when no horse was found, so the rider's fall is still
            // handled. A second call for the same id replaces the entry.
            _mountedHeroes[owner.Id] = new MountedHero { Owner = owner, Rider = rider, Horse = horse };
            if (horse != null)
            {
                HorseBlueprints.Tint(horse, owner.Mount.Coat);
                _plugin.Log.LogInfo("[horses] " + owner.HeroId + " rides " + owner.Mount.Name + " into battle.");
            }
            else
                _plugin.Log.LogWarning("[horses] " + owner.HeroId + "'s horse was not found after spawning.");
        }
        /// <summary>
        /// A null or destroyed body counts as down.
        /// </summary>
        private static bool BodyDown(Unit body) => body == null || ActorDown(body);

        /// <summary>
        /// Ended entries are skipped. When a rider falls, the entry ends and all of the owner's
        /// actors leave the registry, the actor map and order tracking. The scheduler then records
        /// the owner as Downed.
        /// </summary>
        private void UpdateMountedHeroes()
        {
            foreach (var m in _mountedHeroes.Values)
            {
                if (m.Ended) continue;
                // Keep loose horse ownership before killing the rider; a mount remains salvageable.
                if (!m.HorseDown && m.Horse != null && BodyDown(m.Horse)) m.HorseDown = true;
                if (!BodyDown(m.Rider)) continue;
                m.Ended = true;
                var actors = _actorRegistry.GetActors(m.Owner.Id);
                // If the owner has no registered actors left, the entry still ends, but no exit or
                // casualty time is recorded here.
                if (actors.Length == 0) continue;
                foreach (int actorId in actors)
                {
                    _actorRegistry.RemoveActor(actorId, out _, out _);
                    _actors.Remove(actorId);
                    Orders.UntrackActor(actorId);
                }
                Scheduler.OnExited(m.Owner.Id, CombatOutcome.Downed);
                _units.Remove(m.Owner.Id);
                _lastCasualtyTime = BattleSeconds;
            }
        }

        /// <summary>
        /// Outcomes with no tracked hero keep their mount outcome unchanged. A hero whose horse was
        /// never found gets the default outcome.
        /// </summary>
        private void ApplyMountOutcomes(BattleResult result)
        {
            if (result?.Outcomes == null) return;
            foreach (var r in result.Outcomes)
            {
                if (!_mountedHeroes.TryGetValue(r.Id, out var m)) continue;
                // Once the rider's entry has ended, only the latched flag counts. A horse that
                // falls after its rider therefore comes out Unhurt, because ended entries are no
                // longer polled.
                bool down = m.HorseDown || (m.Horse != null && !m.Ended && BodyDown(m.Horse));
                r.MountOutcome = m.Horse == null ? default(CombatOutcome) : down ? CombatOutcome.Downed : CombatOutcome.Unhurt;
            }
        }
        /// <summary>
        /// Keyed on Time.frameCount, so repeated queries in one frame share one snapshot. EnemyBody
        /// objects are reused; only the first _enemyCount are valid.
        /// </summary>
        private void RefreshEnemies()
        {
            int frame = Time.frameCount;
            if (_enemyFrame == frame) return;
            _enemyFrame = frame;
            _enemyCount = 0;
            var weightedCentre = Vector3.zero;
            foreach (var kv in _actors)
            {
                // Actors with no known owner, or owned by the player's side, are not enemies.
                if (!_actorOwners.TryGetValue(kv.Key, out var owner) || owner == null || owner.Side == Plan.PlayerSide) continue;
                Unit u = kv.Value;
                if (u == null || ActorDown(u)) continue;
                // The list only grows. Entries past _enemyCount keep stale data from earlier
                // frames.
                if (_enemyCount == _enemyBodies.Count) _enemyBodies.Add(new EnemyBody());
                var body = _enemyBodies[_enemyCount++];
                body.Unit = u; body.P = TabsAdapter.Position(u); body.Group = owner.Group;
                weightedCentre += body.P;
            }
            // The centre is a plain average of the positions. For example, enemies at x=0 and x=10
            // give x=5.
            _enemyCentre = _enemyCount > 0 ? weightedCentre / _enemyCount : Vector3.zero;
        }

        internal bool NearestEnemy(Vector3 from, string group, out Vector3 position) => NearestEnemyBody(from, group, out position, out _);

        /// <summary>
        /// Compares squared horizontal distance, so height differences are ignored. With the strict
        /// comparison, the first body wins a tie. A null group matches any enemy, and false means
        /// none qualified.
        /// </summary>
        private bool NearestEnemyBody(Vector3 from, string group, out Vector3 position, out Unit unit)
        {
            RefreshEnemies();
            position = Vector3.zero;
            unit = null;
            float best = float.MaxValue;
            for (int i = 0; i < _enemyCount; i++)
            {
                var b = _enemyBodies[i];
                if (group != null && b.Group != group) continue;
                var d = b.P - from;
                d.y = 0;
                float s = d.sqrMagnitude;
                if (s >= best) continue;
                best = s;
                position = b.P;
                unit = b.Unit;
            }
            return unit != null;
        }

        internal Vector3 EnemyDirectionFrom(Vector3 from)
        {
            RefreshEnemies();
            // Uses PlayerZoneForward when there are no enemies or when the centre is within 0.5 m
            // horizontally (0.25 squared).
            var direction = _enemyCount > 0 ? _enemyCentre - from : PlayerZoneForward;
            direction.y = 0;
            return direction.sqrMagnitude > 0.25f ? direction.normalized : PlayerZoneForward;
        }

        internal List<string> EnemyGroupsOnField()
        {
            RefreshEnemies();
            var present = new HashSet<string>();
            for (int i = 0; i < _enemyCount; i++)
                if (_enemyBodies[i].Group != null) present.Add(_enemyBodies[i].Group);
            // The result follows the order of OrderSystem.Groups, and any group not in that list
            // is dropped.
            return OrderSystem.Groups.Where(present.Contains).ToList();
        }

        internal Unit FollowLeader()
        {
            // A unit the player possesses comes first, if it is alive and owned by the player's
            // side. Otherwise the tournament hero is used, if alive and on the player's side.
            // Otherwise the result is null.
            var poss = TabsAdapter.Possession;
            if (poss != null && poss.IsPossessing && poss.currentUnit != null
                && !ActorDown(poss.currentUnit)
                && _actorOwners.TryGetValue(poss.currentUnit.GetInstanceID(), out var possessed)
                && possessed.Side == Plan.PlayerSide)
                return poss.currentUnit;
            var leader = TournamentHeroUnit;
            return leader != null && !ActorDown(leader) && TournamentHero.Side == Plan.PlayerSide ? leader : null;
        }

        internal double FormationRadius(int combatantId)
        {
            var c = Manifest.Get(combatantId);
            // Forty percent of the combatant's spacing, or 0.8 for an id the manifest doesn't
            // know.
            return c != null ? Spacing(c) * 0.4 : 0.8;
        }

        internal bool TryOrderGround(Vector3 point, out Vector3 ground) => TryDeploymentOrderGround(point, out ground);

        /// <summary>
        /// Rewrites the native targeting values passed by ref. Units with no order entry, or firing
        /// at will, are left alone.
        /// </summary>
        internal void FireTarget(UnitAPI api, ref float3 targetPos, ref Rigidbody targetRig,
            ref DataHandler targetData, ref TargetData target, ref bool canSee, ref bool startAttack)
        {
            if (!Fighting || IsTownVisit || api == null || !api.IsRangedUnit) return;
            if (!Orders.FireFor(api, out var order, out string focus, out var ownUnit) || order == FireOrder.AtWill) return;

            if (order == FireOrder.HoldFire)
            {
                // Hold fire blocks a new attack only on targets farther than HoldFireDefence, so
                // held troops still strike enemies that come close.
                if (target.DistanceToTarget > HoldFireDefence) startAttack = false;
                return;
            }
            // Focus replaces the target only when an enemy of the focus group is within attack
            // range. It then aims at the torso, or the main rig if there is no torso.
            if (!FocusTarget(api, ownUnit, focus, out Unit enemy, out float distance)) return;
            var data = enemy.data;
            targetPos = data.torso != null ? data.torso.position : data.mainRig.position;
            targetRig = data.mainRig;
            targetData = data;
            target.DistanceToTarget = distance;
            target.TargetInAttackRange = 1;
            target.TargetInPreferredRange = distance <= api.GetPrefferedRange() ? 1 : 0;
            canSee = true;
        }

        /// <summary>
        /// Returns true unless a ranged unit under hold fire aims beyond HoldFireDefence, measured
        /// horizontally from its own unit. The UnitAPI lookup is cached per handler instance id,
        /// and a null result is cached too.
        /// </summary>
        internal bool MayFire(WeaponHandler handler, Vector3 at)
        {
            if (!Fighting || IsTownVisit || handler == null) return true;
            int id = handler.GetInstanceID();
            if (!_handlerApis.TryGetValue(id, out var api))
            {
                var holderUnit = handler.GetComponentInParent<Unit>();
                _handlerApis[id] = api = holderUnit != null ? holderUnit.api : null;
            }
            if (api == null || !api.IsRangedUnit) return true;
            if (!Orders.FireFor(api, out var order, out _, out var own) || order != FireOrder.HoldFire) return true;
            var offset = at - TabsAdapter.Position(own);
            offset.y = 0;
            return offset.sqrMagnitude <= HoldFireDefence * HoldFireDefence;
        }

        /// <summary>
        /// Turns a focus-firing unit toward its focus enemy. A horizontal offset under 0.1 m leaves
        /// the direction unchanged.
        /// </summary>
        internal void FocusLook(UnitAPI api, ref Vector3 direction)
        {
            if (!Fighting || IsTownVisit || api == null || !api.IsRangedUnit) return;
            if (!Orders.FireFor(api, out var order, out string focus, out var own) || order != FireOrder.Focus) return;
            if (!FocusTarget(api, own, focus, out Unit enemy, out _)) return;
            var toward = TabsAdapter.Position(enemy) - TabsAdapter.Position(own);
            toward.y = 0;
            if (toward.sqrMagnitude > 0.01f) direction = toward.normalized;
        }

        /// <summary>
        /// Looks only at the nearest body of the focus group. On false, enemy may still be set when
        /// the failure was range or a missing rig.
        /// </summary>
        private bool FocusTarget(UnitAPI api, Unit self, string group, out Unit enemy, out float distance)
        {
            enemy = null; distance = 0;
            if (self == null || string.IsNullOrEmpty(group)) return false;
            var at = TabsAdapter.Position(self);
            if (!NearestEnemyBody(at, group, out var enemyPosition, out enemy)) return false;
            var toward = enemyPosition - at;
            toward.y = 0;
            distance = toward.magnitude;
            var data = enemy.data;
            return distance <= api.GetAttackRange() && data != null && data.mainRig != null;
        }

        /// <summary>
        /// Without usable ground under the cursor, the order fails with a hint. Otherwise Orders
        /// decides, and its own message is shown when it rejects the order.
        /// </summary>
        internal bool CommandAtCursor(GroupOrder order)
        {
            if (Phase != BattlePhase.Fighting) return false;
            if (!CursorGround(out var point))
            {
                SetOrderFeedback(order == GroupOrder.Face
                    ? "Point at the ground the troops should face."
                    : "Choose clear ground for the move order.");
                return false;
            }
            bool accepted = Orders.Command(order, point, out string message);
            SetOrderFeedback(accepted
                ? order == GroupOrder.Move ? "Move ordered · destination marked on the ground" : "Facing where you pointed"
                : message.Length > 0 ? message : "No selected troops can receive this order.");
            return accepted;
        }

        /// <summary>
        /// An armed order is reported only while fighting.
        /// </summary>
        internal GroupOrder? CursorOrderArmed => Phase == BattlePhase.Fighting ? _cursorOrder : null;

        /// <summary>
        /// Arming the same order again disarms it. The frame is stored so the click that armed the
        /// order is not also used as its target.
        /// </summary>
        internal void ArmCursorOrder(GroupOrder order)
        {
            if (Phase != BattlePhase.Fighting) return;
            if (_cursorOrder == order)
            {
                _cursorOrder = null;
                SetOrderFeedback("Order cancelled");
                return;
            }
            _cursorOrder = order;
            _cursorOrderFrame = Time.frameCount;
            SetOrderFeedback(order == GroupOrder.Face
                ? "Click the ground the troops should face"
                : "Click the ground to march to");
        }

        /// <summary>
        /// Escape or right click cancels. A left click fires the order only on a later frame, off
        /// the UI and with the cursor unlocked. A rejected order stays armed so the player can
        /// click again.
        /// </summary>
        internal void UpdateOrderTargeting(bool pointerOverUi)
        {
            if (!_cursorOrder.HasValue) return;
            if (Phase != BattlePhase.Fighting) { _cursorOrder = null; return; }
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1))
            {
                _cursorOrder = null;
                SetOrderFeedback("Order cancelled");
                return;
            }
            if (Time.frameCount == _cursorOrderFrame || pointerOverUi || !Input.GetMouseButtonDown(0))
                return;
            if (Cursor.lockState != CursorLockMode.None) return;
            if (CommandAtCursor(_cursorOrder.Value)) _cursorOrder = null;
        }

        internal bool CommandOrder(GroupOrder order)
        {
            if (Phase != BattlePhase.Fighting) return false;
            // Move and Face need a point, so they go through the cursor. The other orders are sent
            // with no point.
            if (order == GroupOrder.Move || order == GroupOrder.Face) return CommandAtCursor(order);
            bool ok = Orders.Command(order, null, out string error);
            string text = order switch
            {
                GroupOrder.Charge => IsSiegeBattle ? "Charge! Storming now, archers included" : "Charge! Every soldier runs at the enemy",
                GroupOrder.Advance => "Advancing " + 10f.ToString("0") + " m towards the enemy",
                GroupOrder.FallBack => "Falling back " + 10f.ToString("0") + " m, facing the enemy",
                GroupOrder.Follow => "Following your hero",
                _ => OrderSystem.OrderName(order) + " ordered"
            };
            SetOrderFeedback(ok ? text : error.Length > 0 ? error : "No selected troops can receive this order.");
            return ok;
        }

        internal bool CommandFormation(DeploymentFormation formation)
        {
            if (Phase != BattlePhase.Fighting) return false;
            bool ok = Orders.CommandFormation(formation);
            SetOrderFeedback(ok ? OrderSystem.FormationName(formation) + " · the troops form up" : "No selected troops can form up.");
            return ok;
        }

        /// <summary>
        /// Also works during deployment. Focus cycles through enemy groups on the field. If the
        /// affected groups already share a focus, the next group after the first one's focus is
        /// chosen; otherwise the first group is. Example with [A,B,C]: focus on B gives C, focus on
        /// C gives index (2+1)%3 = 0, which is A, and a focus no longer on the field gives IndexOf
        /// -1 and then A.
        /// </summary>
        internal bool CommandFire(FireOrder fire, IEnumerable<string> groups = null)
        {
            if (Phase != BattlePhase.Deploying && Phase != BattlePhase.Fighting) return false;
            string focus = null;
            if (fire == FireOrder.Focus)
            {
                var enemies = EnemyGroupsOnField();
                if (enemies.Count == 0) { Feedback("There is no enemy to focus on."); return false; }
                var affected = (groups ?? Orders.TargetGroups()).ToList();
                string currentFocus = Orders.CommonFire(affected) == FireOrder.Focus && affected.Count > 0
                    ? Orders.FocusOf(affected[0]) : null;
                int current = currentFocus == null ? -1 : enemies.IndexOf(currentFocus);
                focus = enemies[(current + 1) % enemies.Count];
            }
            bool ok = Orders.CommandFire(fire, focus, groups);
            Feedback(!ok ? "No selected troops can receive this order." :
                fire == FireOrder.Focus ? "Focus fire on the enemy " + focus + " (when in range)" :
                fire == FireOrder.HoldFire ? "Hold fire · ranged troops will not shoot" :
                "Fire at will");
            return ok;
        }

        internal bool ToggleSiegeRoute(SiegeRoutes route, IEnumerable<string> groups = null)
        {
            // Only the attacker in a siege field battle can toggle routes. The new state is the
            // opposite of whether the route is allowed now for the given groups.
            if (!IsSiegeBattle || Plan.PlayerSide != BattleSide.Attacker) return false;
            bool enabled = !Orders.RouteAllowed(route, groups);
            bool ok = Orders.SetRoute(route, enabled, groups);
            if (ok) Feedback(SiegeRouteName(route) + (enabled ? " in use" : " ignored") + " for " + GroupList(groups ?? Orders.TargetGroups()));
            return ok;
        }

        internal static string SiegeRouteName(SiegeRoutes route)
        {
            switch (route)
            {
                case SiegeRoutes.Ram: return "Ram";
                case SiegeRoutes.LeftTower: return "Left tower";
                case SiegeRoutes.RightTower: return "Right tower";
                case SiegeRoutes.Ladders: return "Ladders";
                case SiegeRoutes.Breaches: return "Breaches";
                case SiegeRoutes.Gate: return "Gate";
                default: return route.ToString();
            }
        }

        private static string GroupList(IEnumerable<string> groups)
        {
            var names = groups.ToList();
            // "every group" is chosen by count alone, when the list length equals
            // OrderSystem.Groups.Length.
            return names.Count == 0 ? "no troops" : names.Count == OrderSystem.Groups.Length ? "every group" : string.Join(", ", names);
        }

        private void Feedback(string message)
        {
            // Deployment messages go to DeploymentFeedback; at other times they become timed order
            // feedback.
            if (Phase == BattlePhase.Deploying) DeploymentFeedback = message;
            else SetOrderFeedback(message);
        }

        /// <summary>
        /// Casts up to 1000 units on all layers, ignoring triggers, and takes the nearest hit that
        /// is not part of a unit. Only that first such hit is tested, so a steep wall in front
        /// makes the call fail instead of looking further.
        /// </summary>
        private bool CursorGround(out Vector3 ground)
        {
            ground = default;
            var camera = Camera.main;
            if (camera == null) return false;
            RaycastHit? hit = null;
            foreach (var candidate in Physics.RaycastAll(camera.ScreenPointToRay(Input.mousePosition), 1000f, ~0,
                QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                // The clicked raycast may pass through a warrior standing on hillside, a stair or a bridge edge.
                // Skip unit colliders and walk deeper until the native terrain/map surface is under the pointer.
                if (candidate.collider == null || candidate.collider.GetComponentInParent<Unit>() != null) continue;
                hit = candidate;
                break;
            }
            // Ground whose normal has y below 0.8 (roughly 37 degrees of slope) is too steep for
            // an order.
            if (hit == null || hit.Value.collider == null || hit.Value.normal.y < 0.8f) return false;
            return TryDeploymentOrderGround(hit.Value.point, out ground);
        }

        /// <summary>
        /// Null or non-commandable units may use any route. Tower jobs pick a side by the target's
        /// sign: negative means the left tower, zero or more the right.
        /// </summary>
        private bool SiegeRouteAllowed(SiegeUnitInfo u, SiegeJob job, int target)
        {
            if (u == null || !IsCommandable(u.C)) return true;
            var routes = Orders.RoutesOf(u.C.Group);
            switch (job)
            {
                case SiegeJob.RamCrew: case SiegeJob.GateCrew: return (routes & SiegeRoutes.Ram) != 0;
                case SiegeJob.TowerCrew: case SiegeJob.TowerEscort: return (routes & (target < 0 ? SiegeRoutes.LeftTower : SiegeRoutes.RightTower)) != 0;
                case SiegeJob.Ladder: return (routes & SiegeRoutes.Ladders) != 0;
                case SiegeJob.Breach: return (routes & SiegeRoutes.Breaches) != 0;
                case SiegeJob.Gate: return (routes & SiegeRoutes.Gate) != 0;
                default: return true;
            }
        }

        private bool SiegeCharging(SiegeUnitInfo u) => u != null && IsCommandable(u.C) && Orders.OrderOfCombatant(u.C) == GroupOrder.Charge;

        private void ClearOrderControl()
        {
            // A frame of -1 makes the next enemy query rebuild the snapshot.
            _enemyBodies.Clear(); _enemyCount = 0; _enemyFrame = -1;
            _handlerApis.Clear();
            _cursorOrder = null;
        }
        /// <summary>
        /// Uses unscaled time, so the message lasts the same time when the game is paused or
        /// slowed.
        /// </summary>
        public string OrderFeedback => Time.unscaledTime < _orderFeedbackUntil ? _orderFeedback : "";
        internal bool CommandMoveAtCursor() => CommandAtCursor(GroupOrder.Move);

        private void SetOrderFeedback(string message)
        {
            _orderFeedback = message;
            // HoldFireDefence is reused here as the message lifetime in seconds.
            _orderFeedbackUntil = Time.unscaledTime + HoldFireDefence;
        }

        private void UpdateOrderMarkers()
        {
            // Once markers fail, they stay off for as long as this flag stays set.
            if (_orderMarkersUnavailable) return;
            // Deployment still uses Move as a formulating step, so show the queued point
            // before the first battle clock accepts and applies the same order. The battle
            // source remains authoritative once the player has entered the fight.
            var targets = (Phase == BattlePhase.Deploying ? GetQueuedMoveTargets() : Orders.GetMoveTargets()).ToList();
            // Markers are created only once there is a target to show. After that they are updated
            // even with an empty list, so old markers can be cleared.
            if (_orderMarkers == null && targets.Count == 0) return;
            try
            {
                _orderMarkers ??= new BattleOrderMarkers();
                _orderMarkers.Update(targets);
            }
            catch (Exception error)
            {
                _orderMarkersUnavailable = true;
                _plugin.Log.LogWarning("[battle] move marker unavailable: " + error.Message);
                _orderMarkers?.Dispose();
                _orderMarkers = null;
            }
        }

        private void ReleaseBattleOrders()
        {
            ClearQueuedDeploymentOrders();
            _orderMarkers?.Dispose();
            _orderMarkers = null;
            _orderFeedback = "";
        }
        /// <summary>
        /// Maps a firing unit to its combatant by instance id and remembers its GameObject as a
        /// projectile source.
        /// </summary>
        private Combatant DirectProjectileOwner(Unit source)
        {
            if (source == null || !_actorOwners.TryGetValue(source.GetInstanceID(), out var owner)) return null;
            _projectileSources[source.gameObject] = owner;
            return owner;
        }

        private Combatant ProjectileSourceOwner(GameObject source)
        {
            // The cast to object tests for a real null, so a destroyed spawner can still be found
            // in the dictionary. Only a live one is searched for a parent Unit.
            if ((object)source == null) return null;
            if (_projectileSources.TryGetValue(source, out var owner)) return owner;
            return source ? DirectProjectileOwner(source.GetComponentInParent<Unit>()) : null;
        }

        /// <summary>
        /// Entries are keyed by instance id, and the stored holder must match, so an entry from a
        /// different holder is treated as a miss.
        /// </summary>
        private Combatant CachedProjectileOwner(TeamHolder holder)
        {
            if (holder == null) return null;
            var id = holder.GetInstanceID();
            return _projectileOwners.TryGetValue(id, out var cached) && cached.Holder == holder
                ? cached.Owner
                : null;
        }

        /// <summary>
        /// Tries the holder's own cache entry first, then its spawner, then the TeamHolder on its
        /// transform root. Any owner found is cached on this holder.
        /// </summary>
        internal Combatant ResolveProjectileOwner(TeamHolder holder)
        {
            if (!TrackingNativeSpawns || holder == null) return null;
            var owner = CachedProjectileOwner(holder) ?? ProjectileSourceOwner(holder.spawner);
            if (owner == null)
            {
                var root = holder.transform.root;
                var sourceHolder = root.GetComponent<TeamHolder>();
                if (sourceHolder != null && sourceHolder != holder)
                    owner = CachedProjectileOwner(sourceHolder) ?? ProjectileSourceOwner(sourceHolder.spawner);
            }
            if (owner != null) StoreProjectileOwner(holder, owner);
            return owner;
        }

        /// <summary>
        /// Precedence is the shooting unit, then the source holder, then this holder's spawner.
        /// With no owner, any cached entry for this holder is cleared.
        /// </summary>
        internal void CaptureProjectileOwner(TeamHolder holder, Unit source, TeamHolder sourceHolder)
        {
            if (!TrackingNativeSpawns || holder == null) return;
            var owner = DirectProjectileOwner(source);
            owner ??= ResolveProjectileOwner(sourceHolder);
            owner ??= ProjectileSourceOwner(holder.spawner);
            if (owner == null) { ReleaseProjectileOwner(holder); return; }
            StoreProjectileOwner(holder, owner);
        }

        /// <summary>
        /// Child holders, including inactive ones, take the root's owner. When the root has none,
        /// their cached entries are cleared.
        /// </summary>
        internal void CaptureProjectileBundle(GameObject projectile, Unit source)
        {
            if (!TrackingNativeSpawns || projectile == null) return;
            var root = projectile.GetComponent<TeamHolder>();
            CaptureProjectileOwner(root, source, null);
            var owner = CachedProjectileOwner(root);
            foreach (var holder in projectile.GetComponentsInChildren<TeamHolder>(true))
            {
                if (holder == root) continue;
                if (owner != null) StoreProjectileOwner(holder, owner);
                else ReleaseProjectileOwner(holder);
            }
        }

        /// <summary>
        /// Keeps the spawner mapped to the owner, so later lookups through that spawner can still
        /// find the owner.
        /// </summary>
        internal void PreserveProjectileSource(TeamHolder holder)
        {
            var owner = ResolveProjectileOwner(holder);
            if (owner != null && (object)holder.spawner != null) _projectileSources[holder.spawner] = owner;
        }

        private void StoreProjectileOwner(TeamHolder holder, Combatant owner)
        {
            _projectileOwners[holder.GetInstanceID()] = new ProjectileOwner { Holder = holder, Owner = owner };
            if ((object)holder.spawner != null) _projectileSources[holder.spawner] = owner;
            // Every hundredth store drops entries whose holder has been destroyed. The source map
            // is not pruned here.
            if (++_projectileCaptures % 100 != 0) return;
            foreach (var stale in _projectileOwners.Where(p => p.Value.Holder == null).ToArray())
                _projectileOwners.Remove(stale.Key);
        }

        internal void ReleaseProjectileOwner(TeamHolder holder)
        {
            if (holder == null) return;
            var id = holder.GetInstanceID();
            // The entry is removed only if it belongs to this same holder.
            if (_projectileOwners.TryGetValue(id, out var cached) && cached.Holder == holder)
                _projectileOwners.Remove(id);
        }

        private void ClearProjectileOwners()
        {
            _projectileOwners.Clear();
            _projectileSources.Clear();
            _projectileCaptures = 0;
        }
    }
}
