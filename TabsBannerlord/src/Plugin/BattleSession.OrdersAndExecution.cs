/*
 * Handles starting orders, the execution scene and the open-field battlefield build for a running
 * battle. During deployment, QueueDeploymentOrder checks the selection and the order, then stores
 * one shared order record, stamped with a rising revision, under every selected troop id in
 * _queuedDeploymentOrders. Once the phase is Fighting, ApplyQueuedDeploymentOrders issues those
 * records oldest first and empties the queue. The execution is timed by BattleSeconds:
 * PrepareExecution sets the scaffold and _missionStart, PlaceExecutionPerson uses them to place
 * people, and UpdateExecution moves _blowAllowed, _forced and _deadAt forward, which the look,
 * speed, attack and camera methods read; ReleaseExecution restores the main camera.
 * BuildFieldBattlefield turns a planned FieldSite into geometry, navigation and deployment zones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using TabsBannerlord.SiegePresentation;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TabsBannerlord.Plugin
{
    /// <summary>Everything about a running battle that needs unity.</summary>
    internal sealed partial class BattleSession
    {
        /// <summary>
        /// Lists the order groups that the current selection can use, or that all deployable troops
        /// can use when nothing is selected. For example, with an empty selection and troops only
        /// in "Infantry" and "Archers", both names come back.
        /// </summary>
        public List<string> DeploymentOrderGroups()
        {
            List<Combatant> commandable = DeployableTroops.ToList();
            List<Combatant> selected = commandable.Where(t => DeploymentSelection.Contains(t.Id)).ToList();
            // A set of the groups that actually hold a candidate troop, used only for membership
            // tests.
            HashSet<string> available = new(
                (selected.Count > 0 ? selected : commandable).Select(t => t.Group));
            // Filtering OrderSystem.Groups, instead of returning the set, keeps the order system's
            // own group order and leaves out any group name it does not know.
            return OrderSystem.Groups.Where(available.Contains).ToList();
        }

        // ---- starting orders -------------------------------------------
        //
        // Commands are queued during deployment and take effect the instant
        // battle begins.

        public bool QueueDeploymentOrder(GroupOrder order, Vector3? point = null)
        {
            // The checks run in this order, and the first failure decides the result. This phase
            // check is the only failure that leaves DeploymentFeedback unchanged.
            if (Phase != BattlePhase.Deploying)
            {
                return false;
            }

            // Guards against an integer cast to GroupOrder that names no member of the enum.
            if (!Enum.IsDefined(typeof(GroupOrder), order))
            {
                DeploymentFeedback = "Choose an available order.";
                return false;
            }

            // TryDeploymentOrderSelection writes its own feedback when it fails.
            if (!TryDeploymentOrderSelection(out int[] selected))
            {
                return false;
            }

            if (order == GroupOrder.Follow && FollowLeader() == null)
            {
                DeploymentFeedback = "Your hero is not on the field to follow.";
                return false;
            }

            // These orders are accepted only after the battle starts, so they are refused at this
            // stage rather than queued.
            if (order == GroupOrder.Face || order == GroupOrder.Advance || order == GroupOrder.FallBack)
            {
                DeploymentFeedback = "Give that order once the battle has begun.";
                return false;
            }

            // Only Move carries a destination. Every other order is queued with a null Point.
            Vector3? destination = null;
            if (order == GroupOrder.Move)
            {
                if (point == null || !TryDeploymentOrderGround(point.Value, out Vector3 ground))
                {
                    DeploymentFeedback = "Choose clear, level ground for the move order.";
                    return false;
                }
                destination = ground;
            }

            // One record is shared by every troop in this call. Because the revision is
            // pre-incremented, the first queued order gets 1 and each later call gets a larger,
            // unique number. Grouping by this record later keeps a call's troops together and
            // sorts calls by age.
            QueuedDeploymentOrder queued = new()
            {
                Order = order, Point = destination,
                Revision = ++_deploymentOrderRevision,
            };
            // Writing by troop id replaces any order already queued for that troop, so its latest
            // order wins. Troops that are not in this selection keep the orders they had.
            foreach (int id in selected)
            {
                _queuedDeploymentOrders[id] = queued;
            }
            // A successful queue leaves move-targeting mode.
            DeploymentMoveTargeting = false;
            // For example, a Move order for three troops reports that it was queued for 3 troops.
            DeploymentFeedback = $"{DeploymentOrderName(order)} queued for {selected.Length} " +
                                 $"{(selected.Length == 1 ? "troop" : "troops")}. Executes when battle begins.";
            return true;
        }


        /// <summary>
        /// Always fills selected, sorted by id ascending, even when it returns false. The check is
        /// all-or-nothing: one selected id that is not commandable, not deployed or without a unit
        /// rejects the whole selection.
        /// </summary>
        private bool TryDeploymentOrderSelection(out int[] selected)
        {
            selected = DeploymentSelection.OrderBy(id => id).ToArray();
            if (Phase != BattlePhase.Deploying)
            {
                return false;
            }
            if (selected.Length == 0)
            {
                DeploymentFeedback = "Select troops before giving an order.";
                return false;
            }
            if (selected.Any(id => !IsCommandable(Manifest.Get(id)) || !_deployment.ContainsKey(id) || UnitOf(id) == null))
            {
                DeploymentFeedback = "Only your deployed troops can receive starting orders.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// A move target must be finite and must have ground beneath it within ReachHeight of the
        /// picked point. In sieges, that ground must also sit within 0.3 of the siege surface and
        /// be walkable with a 0.7 clearance. On other fields it must be free of tall obstacles.
        /// </summary>
        private bool TryDeploymentOrderGround(Vector3 point, out Vector3 ground)
        {
            ground = default;
            // Finiteness is checked on both the input and the ground result, so a NaN from either
            // side cannot become a destination.
            if (!FiniteDeploymentOrderPoint(point)
                || !TabsAdapter.Ground(point, out ground)
                || !FiniteDeploymentOrderPoint(ground)
                || Math.Abs(ground.y - point.y) > ReachHeight)
            {
                return false;
            }

            if (IsSiegeBattle)
            {
                return _siegeNavigation != null &&
                    Math.Abs(ground.y - _siegeNavigation.SurfaceHeight(ground)) <= 0.3f &&
                    _siegeNavigation.IsWalkable(ground, 0.7f);
            }

            // The box centre is 0.95 above the ground and its half-height is 0.6, so it spans 0.35
            // to 1.55 above the ground and 0.9 across. It searches every layer and ignores
            // triggers. Anything lying wholly below 0.35 is never found.
            Collider[] nearby = Physics.OverlapBox(
                ground + Vector3.up * 0.95f, new Vector3(0.45f, 0.6f, 0.45f),
                Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
            float groundHeight = ground.y;
            // Colliders belonging to units do not block, so troops standing on the spot are
            // ignored. Any other collider whose top rises more than 0.7 above the ground blocks
            // the spot: a crate 1.0 high blocks, while a stone 0.5 high does not.
            return !nearby.Any(c => c != null
                && c.GetComponentInParent<Unit>() == null
                && c.bounds.max.y > groundHeight + 0.7f);
        }

        /// <summary>
        /// Rejects NaN and either infinity on any axis.
        /// </summary>
        private static bool FiniteDeploymentOrderPoint(Vector3 point) =>
            !float.IsNaN(point.x) && !float.IsNaN(point.y) && !float.IsNaN(point.z) &&
            !float.IsInfinity(point.x) && !float.IsInfinity(point.y) && !float.IsInfinity(point.z);

        /// <summary>Named destinations that begin battle.</summary>
        public IEnumerable<MoveOrderTarget> GetQueuedMoveTargets() =>
            _queuedDeploymentOrders.Values
                .Where(o => o.Order == GroupOrder.Move && o.Point != null)
                .Distinct()
                .OrderBy(o => o.Revision)
                .Select(o => new MoveOrderTarget(
                    "queued-" + o.Revision, o.Point.Value, o.Revision))
                .ToArray();

        public void ClearQueuedDeploymentOrders()
        {
            // Also called by ApplyQueuedDeploymentOrders, so queued orders run only once.
            _queuedDeploymentOrders.Clear();
            DeploymentMoveTargeting = false;
        }

        // ---- the execution ----------------------------------------------

        public bool IsExecution =>
            IsTownVisit && Mission.StartsWith("execution:",
                StringComparison.Ordinal);
        /// <summary>
        /// Goes from 0 to 1 only while UpdateExecution runs, at 1.5 per unscaled second, so the
        /// bars are full after about 0.67 s. Nothing here lowers it again.
        /// </summary>
        public float LetterboxAmount { get; private set; }

        /// <summary>
        /// Null when no town person has the condemned role.
        /// </summary>
        private BattleSession.TownPerson Condemned =>
            _townPeople.Values.FirstOrDefault(p => p.Role == "visit.condemned");

        /// <summary>
        /// The tournament hero, when present, takes the executioner's place ahead of any
        /// executioner role. The result can be null.
        /// </summary>
        private Landfall.TABS.Unit ExecutionerUnit =>
            TournamentHeroUnit != null
                ? TournamentHeroUnit
                : _townPeople.Values.FirstOrDefault(p => p.Role == "visit.executioner")?.Unit;

        /// <summary>
        /// Builds the block at the execution ground and sets the sentence
        /// to be read.
        /// </summary>
        private void PrepareExecution()
        {
            // The mission string is split on ':' and the second part is taken as the condemned
            // hero's id. Without that part the id is empty and the name falls back to "the
            // condemned"; any further parts are ignored.
            string[] parts = Mission.Split(':');
            _condemnedHeroId = parts.Length > 1 ? parts[1] : "";
            CondemnedName = _campaign.State.Heroes.Get(_condemnedHeroId)?.Name ?? "the condemned";
            MissionTitle = $"The execution of {CondemnedName}";
            SiegeBattleGeometry g = _townGeometry;
            // _missionStart is stored relative to the town, like the other scaffold points.
            // PlaceExecutionPerson adds TownOrigin to it and uses it as the executioner's spot, so
            // this method must run before people are placed.
            g.BuildScaffold(g.DefaultScaffoldSite(_townCastle), Vector3.back);
            _missionStart = g.ScaffoldPoint(-1.25f, 0.8f, 0.35f);
            _missionStartSet = true;
            string lord = _campaign.State.PlayerHero?.Name ?? "your lord";
            ExecutionCaption = $"By the judgement of {lord}, {CondemnedName} is to be put to death.";
        }

        /// <summary>
        /// Returns true for the condemned, executioner and crowd roles and false for any other
        /// role, leaving that person to the caller.
        /// </summary>
        private bool PlaceExecutionPerson(BattleSession.TownPerson person, TownWalkGrid walk, List<Vector3> taken)
        {
            SiegeBattleGeometry g = _townGeometry;
            switch (person.Role)
            {
                case "visit.condemned":
                    // At the block.
                    person.Spawn = TownOrigin + g.ScaffoldPoint(0f, 0.8f, 0.1f);
                    person.SpawnFacing = g.ScaffoldFacing;
                    return true;
                case "visit.executioner":
                    // Off to one side of the block, facing it.
                    person.Spawn = TownOrigin + _missionStart;
                    person.SpawnFacing = (g.ScaffoldPoint(0f, 0.8f, 0.1f) - _missionStart).normalized;
                    return true;
                case "visit.crowd":
                {
                    // A spread of onlookers, each looking toward the block.
                    g.ScaffoldPoint(0f, 0f, 0f);
                    // The fallback spot, 7 in front of the scaffold, is used if all 80 tries fail;
                    // it can then overlap another onlooker.
                    Vector3 spot = g.ScaffoldPoint(0f, 0f, 7f);
                    for (int tries = 0; tries < 80; tries++)
                    {
                        // side falls in [-1, 1). depth runs from 6.6 to 12.1, plus up to 1.5 for
                        // spots far to the side. The lateral offset widens with depth: with side
                        // 0.5 and a random 0.5, depth is 6.6 + 2.75 + 0.75 = 10.1 and the offset
                        // is 0.5 × (4.5 + 4.545) ≈ 4.52.
                        float side = ((float)_townRandom.NextDouble() - 0.5f) * 2f;
                        float depth = 6.6f + (float)_townRandom.NextDouble() * 5.5f +
                                      Math.Abs(side) * 1.5f;
                        Vector3 candidate = g.ScaffoldPoint(side * (4.5f + depth * 0.45f), 0f, depth);
                        // A null walk grid skips the clearance test.
                        if (walk != null && !walk.Clear(candidate))
                        {
                            continue;
                        }
                        // Onlookers stay at least 1.15 apart, compared with squared distances.
                        if (taken.Any(t => (t - candidate).sqrMagnitude < 1.15f * 1.15f))
                        {
                            continue;
                        }
                        spot = candidate;
                        break;
                    }
                    // The chosen spot, including the fallback, is recorded so that later onlookers
                    // keep clear of it.
                    taken.Add(spot);

                    // The look direction is flattened to the horizontal. PostFacing keeps it as
                    // the base for later glances in UpdateExecutionPerson.
                    Vector3 look = g.ScaffoldPoint(0f, 0f, 0f) - spot;
                    look.y = 0f;
                    person.Spawn = TownOrigin + spot;
                    person.SpawnFacing = look.normalized;
                    person.PostFacing = person.SpawnFacing;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when it has set the person's speed and look for this frame. The victim
        /// position falls back to the scaffold centre when the condemned has no unit.
        /// </summary>
        private bool UpdateExecutionPerson(BattleSession.TownPerson person, Vector3 position)
        {
            if (!IsExecution)
            {
                return false;
            }
            BattleSession.TownPerson condemned = Condemned;
            Vector3 victim = condemned?.Unit != null
                ? TabsAdapter.Position(condemned.Unit) : TownOrigin + _townGeometry.ScaffoldPoint(0f, 0f, 0f);
            switch (person.Role)
            {
                case "visit.condemned":
                    person.Speed = 0f;
                    person.Look = person.SpawnFacing;
                    return true;
                case "visit.executioner":
                    // The executioner is Native only in the window between the blow being allowed
                    // and the death. Outside that window it stands still, facing the victim.
                    person.Native = _blowAllowed && _deadAt < 0f;
                    if (!person.Native)
                    {
                        person.Speed = 0f;
                        person.Look = Flat(victim - position, person.SpawnFacing);
                    }
                    return true;
                case "visit.crowd":
                {
                    person.Speed = 0f;
                    // Each onlooker glances again after LockpickSeconds plus up to 4 random
                    // seconds. The turn is up to ±0.35 rad (about ±20°) from the direction to the
                    // victim: a random 0.9 gives (0.4) × 0.7 = 0.28 rad.
                    if (BattleSeconds >= person.NextGlance)
                    {
                        person.NextGlance = BattleSeconds + LockpickSeconds + (float)_townRandom.NextDouble() * 4f;
                        float turn = ((float)_townRandom.NextDouble() - 0.5f) * 0.7f;
                        person.Look = Quaternion.Euler(0f, turn * Mathf.Rad2Deg, 0f) *
                                      Flat(victim - position, person.PostFacing);
                    }
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the horizontal unit direction, or fallback when the flattened length is under
        /// 0.01.
        /// </summary>
        private static Vector3 Flat(Vector3 v, Vector3 fallback)
        {
            v.y = 0f;
            return v.sqrMagnitude > 0.0001f ? v.normalized : fallback;
        }

        /// <summary>
        /// The hero faces the condemned, except while the blow may be struck.
        /// </summary>
        private bool ExecutionHeroLook(UnitAPI api, ref Vector3 direction)
        {
            // Applies only to the hero's own UnitAPI. Returning true claims the look for this
            // frame.
            Unit hero = TournamentHeroUnit;
            if (!IsExecution || hero == null || api == null || hero.api != api)
            {
                return false;
            }
            // During the blow window the direction is left untouched.
            if (_blowAllowed && _deadAt < 0f)
            {
                return true;
            }
            BattleSession.TownPerson condemned = Condemned;
            if (condemned?.Unit != null)
            {
                // Outside the window the hero is turned toward the condemned. If the two stand at
                // the same spot, the current direction is kept.
                direction = Flat(TabsAdapter.Position(condemned.Unit) - TabsAdapter.Position(hero), direction);
            }
            return true;
        }

        /// <summary>
        /// Same gate as ExecutionHeroLook. The hero is held still except between the blow being
        /// allowed and the death.
        /// </summary>
        private bool ExecutionHeroSpeed(UnitAPI api, ref float speed)
        {
            Unit hero = TournamentHeroUnit;
            if (!IsExecution || hero == null || api == null || hero.api != api)
            {
                return false;
            }
            if (!_blowAllowed || _deadAt >= 0f)
            {
                speed = 0f;
            }
            return true;
        }

        /// <summary>
        /// Does nothing until the battle is Fighting. Orders are grouped by their shared record and
        /// issued oldest revision first. Each troop id is a single key, so no troop is commanded
        /// twice.
        /// </summary>
        public void ApplyQueuedDeploymentOrders()
        {
            if (Phase != BattlePhase.Fighting)
            {
                return;
            }
            foreach (var group in _queuedDeploymentOrders
                .GroupBy(pair => pair.Value)
                .OrderBy(group => group.Key.Revision))
            {
                // Troops that lost commandability or their unit between deployment and the start
                // are dropped. A group that ends up empty is skipped.
                int[] selected = group
                    .Select(pair => pair.Key)
                    .Where(id => IsCommandable(Manifest.Get(id)) && UnitOf(id) != null)
                    .ToArray();
                if (selected.Length == 0)
                {
                    continue;
                }
                Orders.CommandCombatants(selected, group.Key.Order, group.Key.Point);
            }
            ClearQueuedDeploymentOrders();
        }

        /// <summary>
        /// Permits attacks only from a component under the executioner's unit, during the blow
        /// window of the fight. The answer is cached per component instance id, and
        /// ReleaseExecution clears that cache.
        /// </summary>
        private bool ExecutionMayAttack(Component source)
        {
            if (Phase != BattlePhase.Fighting || source == null || !_blowAllowed || _deadAt >= 0f)
            {
                return false;
            }
            int id = source.GetInstanceID();
            if (!_executionerHandlers.TryGetValue(id, out bool executioner))
            {
                Unit owner = source.GetComponentInParent<Unit>();
                executioner = owner != null && owner == ExecutionerUnit;
                _executionerHandlers[id] = executioner;
            }
            return executioner;
        }

        /// <summary>The rising of the blade, the blow, and the letting go.</summary>
        private void UpdateExecution()
        {
            if (!IsExecution || Phase != BattlePhase.Fighting)
            {
                return;
            }
            // Unscaled time keeps the letterbox moving even when game time is slowed.
            LetterboxAmount = Mathf.MoveTowards(LetterboxAmount, 1f, Time.unscaledDeltaTime * 1.5f);
            BattleSession.TownPerson condemned = Condemned;
            // down is read before any forced kill below, so a forced death is recorded on the next
            // update.
            bool down = condemned?.Unit != null && ActorDown(condemned.Unit);
            // The timeline runs as follows: the sentence is read until 4.5 s; the blow is then
            // allowed; at 9.5 s a condemned still standing is killed once; the scene ends 4.5 s
            // after the death, or at 18 s at the latest. For example, a death at 6.2 s sets
            // _deadAt to 6.2, and leaving is requested after 10.7 s.
            if (!_blowAllowed && BattleSeconds >= 4.5f)
            {
                _blowAllowed = true;
                ExecutionCaption = "";
                Log("The sentence is carried out.");
            }
            if (_blowAllowed && !down && !_forced && BattleSeconds >= 9.5f)
            {
                if (condemned?.Unit != null)
                {
                    // _forced is set before the kill, so the kill is tried only once even if it
                    // throws.
                    _forced = true;
                    Kill(condemned.Unit, ExecutionerUnit);
                }
            }
            if (down && _deadAt < 0f)
            {
                _deadAt = BattleSeconds;
                ExecutionCaption = $"{CondemnedName} is dead.";
            }
            if (_deadAt >= 0f && BattleSeconds - _deadAt > 4.5f && !LeaveTownRequested)
            {
                LeaveTownRequested = true;
            }
            // A hard limit, so the scene ends even if no death is ever recorded.
            if (BattleSeconds > 18f && !LeaveTownRequested)
            {
                LeaveTownRequested = true;
            }
            UpdateCutCamera(condemned);
        }

        /// <summary>
        /// Does nothing when the victim has no data or health handler. Any exception is logged as a
        /// warning and not rethrown.
        /// </summary>
        private void Kill(Unit victim, Unit by)
        {
            try
            {
                HealthHandler health = victim.data != null ? victim.data.healthHandler : null;
                if (health != null)
                {
                    health.Die(by);
                }
            }
            catch (Exception ex)
            {
                _plugin.Log.LogWarning("[execution] the blow could not be struck: " + ex.Message);
            }
        }

        /// <summary>
        /// The camera for the execution: the opening swing toward the block,
        /// the blow, and the aftermath.
        /// </summary>
        private void UpdateCutCamera(BattleSession.TownPerson condemned)
        {
            // The camera is made on first use. It copies the main camera and draws above it at
            // depth +10. The main camera's culling mask is set to 0 so it renders nothing, and the
            // old mask is saved for ReleaseExecution.
            if (_cutCamera == null)
            {
                Camera main = Camera.main;
                GameObject cameraObject = new("Bannerlord execution camera");
                _cutCamera = cameraObject.AddComponent<Camera>();
                if (main != null)
                {
                    _cutCamera.CopyFrom(main);
                    _cutCamera.depth = main.depth + 10f;
                    _hiddenMain = main;
                    _hiddenMask = main.cullingMask;
                    main.cullingMask = 0;
                }
                // A null target texture makes the camera render to the screen.
                _cutCamera.targetTexture = null;
                _cutCamera.fieldOfView = 42f;
                _cutCamera.nearClipPlane = 0.1f;
            }
            SiegeBattleGeometry g = _townGeometry;
            // sideAxis is the horizontal direction at right angles to the scaffold's facing.
            Vector3 sideAxis = Vector3.Cross(Vector3.up, g.ScaffoldFacing).normalized;
            Vector3 front = g.ScaffoldFacing;
            Vector3 centre = TownOrigin + g.ScaffoldPoint(0f, 0f, 0f); // the block
            Vector3 criminal = condemned?.Unit != null
                ? TabsAdapter.Position(condemned.Unit)
                : centre + Vector3.up * 0.8f;                   // at the block
            Vector3 lord = ExecutionerUnit != null
                ? TabsAdapter.Position(ExecutionerUnit)
                : criminal - sideAxis * 1.2f;
            float tick = BattleSeconds;
            Vector3 cameraPosition, look;
            // Opening shot: a smooth blend over 4.5 s from 16 in front, 4 aside and 6.5 up to 9.5,
            // 2.2 and 3.6. At 2.25 s the blend is 0.5, so the camera sits at 12.75, 3.1 and 5.05.
            if (!_blowAllowed)
            {
                // Opening: the camera swings in toward the block while the
                // sentence is read.
                float swing = Mathf.SmoothStep(0f, 1f, tick / 4.5f);
                cameraPosition = centre +
                                 Vector3.Lerp(
                                     front * 16f + sideAxis * 4f + Vector3.up * 6.5f,
                                     front * 9.5f + sideAxis * 2.2f + Vector3.up * 3.6f,
                                     swing);
                look = centre + Vector3.up * 2.1f;
            }
            else if (_deadAt < 0f || BattleSeconds - _deadAt < 1.4f)
            {
                // The blow: framed from the side on the lord and the criminal.
                float beat = Mathf.Clamp01((tick - 4.5f) / 5f);
                Vector3 heads = (criminal + lord) * 0.5f;
                cameraPosition = heads
                                 + sideAxis * (4.4f - beat * 0.8f)
                                 + front * LockpickReach
                                 + Vector3.up * 1.5f;
                look = heads + Vector3.up * 1.1f;
            }
            else
            {
                // Aftermath shot: over 4.5 s the camera closes from 8.8 to 7.2 in front, on the
                // side opposite the blow shot.
                float after = Mathf.Clamp01((tick - _deadAt - 1.4f) / 4.5f);
                cameraPosition = centre + front * (8.8f - after * 1.6f) - sideAxis * 2.6f + Vector3.up * 1.7f;
                look = centre + Vector3.up * 1.5f;
            }
            _cutCamera.transform.position = cameraPosition;
            _cutCamera.transform.rotation = Quaternion.LookRotation(look - cameraPosition);
        }

        /// <summary>
        /// Puts back the main camera's mask, destroys the cut camera and clears the attacker cache.
        /// It is harmless when no camera was made.
        /// </summary>
        private void ReleaseExecution()
        {
            if (_hiddenMain != null)
            {
                _hiddenMain.cullingMask = _hiddenMask;
            }
            _hiddenMain = null;
            if (_cutCamera != null)
            {
                UnityEngine.Object.Destroy(_cutCamera.gameObject);
            }
            _cutCamera = null;
            _executionerHandlers.Clear();
        }
        /// <summary>
        /// Set by BuildFieldBattlefield.
        /// </summary>
        public FieldSite FieldSite { get; private set; }

        public bool IsBuiltField =>
            Plan.Map is { Id: "map.bannerlord_field_v1" }
            && FieldBattlefield.Supports(Plan.Encounter.Kind);

        private List<FieldZone> BuildFieldBattlefield()
        {
            // Geometry is built only for content version 1; any other version stops the build with
            // an exception.
            if (Plan.Map.ContentVersion != 1)
            {
                throw new InvalidOperationException(
                    "The open-field battlefield content does not match this build of the mod.");
            }

            FieldSite site = FieldBattlefield.Plan(_campaign, Plan.Encounter);
            FieldSite = site;
            // Ground and flavor names not listed here fall back to Grass and None.
            FieldBuildOptions options = new()
            {
                Seed = site.Seed,
                Ground = site.Ground == "snow" ? FieldGround.Snow
                       : site.Ground == "sand" ? FieldGround.Sand
                       : site.Ground == "swamp" ? FieldGround.Swamp
                       : site.Ground == "ash" ? FieldGround.Ash : FieldGround.Grass,
                Flavor = site.Flavor == "golden" ? FieldFlavor.Golden
                         : site.Flavor == "sakura" ? FieldFlavor.Sakura
                         : site.Flavor == "autumn" ? FieldFlavor.Autumn
                         : site.Flavor == "volcanic" ? FieldFlavor.Volcanic : FieldFlavor.None,
                Relief = (float)site.Relief,
                Trees = (float)site.Trees,
                Rocks = (float)site.Rocks,
                River = site.River,
                Bridge = site.Bridge,
                Ford = site.Ford,
                Road = site.Road,
                Coast = site.Coast,
                Village = site.Village,
                Camp = site.Camp,
                Ruins = site.Ruins,
                Hill = site.Hill,
                HillSide = site.HillSide,
                CoastSide = site.CoastSide,
                Style = site.StoneBuildings ? SiegeStyle.StoneCastle : SiegeStyle.TimberFort,
            };
            // The banner flies in the colour of the defending house.
            Party banner = Plan.Encounter.DefenderParties
                .Select(id => _campaign.State.Parties.Get(id)).FirstOrDefault(p => p != null);
            // The colour comes from the clan of the first defender party that exists. If there is
            // no such clan, or its colour does not parse as an HTML colour, the options keep their
            // default banner colour.
            Clan bannerClan = banner == null ? null : _campaign.State.Clans.Get(banner.ClanId);
            if (bannerClan != null && ColorUtility.TryParseHtmlString(bannerClan.Color, out Color bannerColor))
            {
                options.BannerColor = bannerColor;
            }

            _fieldRoot = new GameObject("Bannerlord field battle");
            _fieldRoot.transform.position = FieldOrigin;
            // The root is put on the Ground layer only when that layer exists.
            int ground = LayerMask.NameToLayer("Ground");
            if (ground >= 0)
            {
                _fieldRoot.layer = ground;
            }
            _fieldGeometry = new SiegeBattleGeometry();
            _fieldGeometry.BuildField(_fieldRoot.transform, null, options);
            // Ground colliders move to the Map layer only when that layer exists and collides with
            // both layer 0 and layer 14. Otherwise they stay where the builder put them.
            int map = LayerMask.NameToLayer("Map");
            if (map >= 0 && !Physics.GetIgnoreLayerCollision(0, map) && !Physics.GetIgnoreLayerCollision(14, map))
            {
                foreach (Collider collider in _fieldGeometry.GroundColliders)
                {
                    if (collider != null)
                    {
                        collider.gameObject.layer = map;
                    }
                }
            }
            // Pushes the moved transforms and layers to physics before the navigation build and
            // the ground probes below.
            Physics.SyncTransforms();
            // The lambda captures this local rather than the field, so it keeps using this
            // geometry.
            SiegeBattleGeometry geometry = _fieldGeometry;
            _fieldNavigation = ArenaNavigation.Create(
                FieldOrigin, margin => geometry.FieldNavMesh(margin, out _), "Field");
            _fieldSettings = SiegeSceneSettings.Create(
                FieldOrigin, _fieldRoot.transform, Plan.PlayerSide == BattleSide.Attacker);
            MapName = site.Name;
            ZoneReport = _fieldGeometry.FieldReport + " " + _fieldNavigation.Report;

            // Each side gets a main zone and up to two flank zones. Attacker zones face +z and are
            // called "the south"; defender zones face -z and are called "the north".
            List<FieldZone> zones = new();
            foreach (BattleSide side in new[] { BattleSide.Attacker, BattleSide.Defender })
            {
                bool friendly = side == BattleSide.Attacker;
                Vector3 forward = friendly ? Vector3.forward : Vector3.back;
                // For the attacker, across is +x, so the left flank sits 18 to the left and 6
                // behind its anchor.
                Vector3 across = Vector3.Cross(Vector3.up, forward);
                string direction = friendly ? "the south" : "the north";
                // The anchor is raised 0.05 above the zone centre.
                Vector3 anchor = FieldOrigin + _fieldGeometry.FieldZoneCenter(friendly)
                                 + new Vector3(0f, 0.05f, 0f);
                zones.Add(new FieldZone
                {
                    Id = side + "-main", Side = side, Center = anchor, Forward = forward,
                    Direction = direction, Searched = false,
                });
                // A flank on either side, where the ground is near the main zone's height.
                foreach (var flank in new[] { ("left", -1f), ("right", 1f) })
                {
                    string id = flank.Item1;
                    float sign = flank.Item2;
                    Vector3 spot = anchor + across * sign * 18f - forward * 6f;
                    // A flank is dropped when no ground is found under it or when the ground
                    // differs by 4 or more in height from the main anchor.
                    if (!TabsAdapter.Ground(spot, out Vector3 found) || Math.Abs(found.y - anchor.y) >= 4f)
                    {
                        continue;
                    }
                    zones.Add(new FieldZone
                    {
                        Id = side + "-" + id, Side = side, Center = found, Forward = forward,
                        Direction = direction + " (" + id + " flank)", Searched = false,
                    });
                }
            }
            // The zone report combines the field's report with the navigation report.
            _plugin.Log.LogInfo($"[field] {site.Name}: {ZoneReport}");
            return zones;
        }
    }
}
