/*
 * Runs the battle session once it is live, then ends or tears it down. Update advances the
 * fighting phase by Time.deltaTime. It ticks the scheduler in 0.1 s batches, updates actors,
 * orders, siege and zone blocking, spawns queued reinforcements, and finishes once the scheduler's
 * evaluation is stable. Finish, Interrupt and Close are the three ways out, and they share the
 * same release steps: EndDeployment, ReleaseBattleOrders, ClearActorTracking, disposing equipment
 * and ReleaseSiege. The deployment half builds the player's rectangular deployment area, keeps a
 * selection of troops and turns key and mouse input into selections, previews and queued orders
 * until RequestBattleStart moves the phase on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TabsBannerlord.Plugin;

internal sealed partial class BattleSession
{
    public void Update()
    {
        // While deploying, only order markers refresh, so the battle clock and scheduler stay
        // frozen until the phase becomes Fighting.
        if (Phase == BattlePhase.Deploying)
        {
            // Leaving the scene or dropping out of placement mode during deployment counts as an
            // interruption, not a result.
            if (SceneManager.GetActiveScene().handle != _sceneHandle
                || !TabsAdapter.InPlacement)
            {
                Interrupt("The deployment scene was closed.");
                return;
            }
            UpdateOrderMarkers();
            return;
        }
        // Loading, Placing, Results, Closed and Failed do nothing here, so a finished or failed
        // session stops updating on the next frame.
        if (Phase != BattlePhase.Fighting) return;
        // The fight only continues while the same scene, a sandbox mode and the engine's battle
        // state all hold; anything else interrupts, and Interrupt ignores repeat calls.
        if (SceneManager.GetActiveScene().handle != _sceneHandle ||
            TabsAdapter.Mode is not SandboxGameMode sandbox ||
            sandbox.GameStateManager.GameState != GameState.BattleState)
        {
            Interrupt("The battle scene was closed.");
            return;
        }

        float dt = Time.deltaTime;
        // BattleSeconds follows scaled game time, while the zone check below uses unscaled real
        // time.
        BattleSeconds += dt;
        // Town visits bypass the scheduler, orders, retreat deadline and evaluation entirely, so
        // they never reach Finish from here.
        if (IsTownVisit)
        {
            UpdateTownVisit();
            return;
        }
        // Frame times accumulate and are handed over in one batch once they reach 0.1 s: with 0.03
        // s frames, the fourth frame sums to 0.12, Tick(0.12) runs and the accumulator resets to
        // zero.
        _schedulerDt += dt;
        bool schedulerTick = _schedulerDt >= 0.1f;
        if (schedulerTick)
        {
            Scheduler.Tick(_schedulerDt);
            _schedulerDt = 0f;
        }

        UpdateActors();
        RestCorpses();
        Orders.Tick(BattleSeconds);
        UpdateOrderMarkers();
        UpdateSiege(dt);
        UpdateKeepBattle();
        MaintainHeroPossession();

        // Zone blocking is recomputed at most once per real second, whatever the time scale.
        if (Time.unscaledTime - _lastZoneCheck > 1f)
        {
            _lastZoneCheck = Time.unscaledTime;
            UpdateZoneBlocking();
        }

        // Reinforcements requested by the scheduler spawn in the same frame they are taken, which
        // can be a non-tick frame.
        if (Scheduler.PendingSpawnCount > 0)
        {
            foreach (var req in Scheduler.TakeSpawnRequests())
                SpawnReinforcement(req);
        }

        // Announcements are drained only on frames where the scheduler actually ticked.
        if (schedulerTick)
            foreach (string note in Scheduler.DrainAnnouncements()) Log(note);

        // Any player group that keeps running after its retreat deadline is removed where it stands.
        if (FullRetreat && BattleSeconds - _retreatStarted > 45.0)
        {
            // Tracked actors map to their owning combatants, which are filtered to the player side
            // and de-duplicated. The list is built in full before RemoveGroup runs, so removals
            // work on a fixed set of ids; the deadline is 45 s after RetreatAll stored
            // _retreatStarted.
            foreach (int id in _actors.Keys.Select(id => _actorOwners[id])
                         .Where(c => c is not null && c.Side == Plan.PlayerSide)
                         .Select(c => c.Id).Distinct().ToList())
                RemoveGroup(id, CombatOutcome.Fled);
            Scheduler.CompleteRetreat(Plan.PlayerSide);
        }

        // Evaluation is recomputed on tick frames, and also on the first fighting frame when none
        // exists yet, so the checks below never see a null evaluation.
        if (!schedulerTick && Evaluation is not null) return;
        Evaluation = Scheduler.Evaluate();
        // The entry prompt is raised and logged once; it stays pending until KeepWaiting or
        // RetreatAll clears it.
        if (Evaluation.EntryProblem && !EntryChoicePending)
        {
            EntryChoicePending = true;
            Log("Reinforcements cannot find a safe entry. Choose to keep waiting or withdraw.");
        }
        // Both limits must pass. At 200 s with the last casualty at 40 s, the gap is 160 > 150 and
        // 200 > 180, so the prompt appears. KeepWaiting resets the casualty time, so the next
        // prompt needs another 150 quiet seconds.
        if (!StalemateChoicePending && BattleSeconds - _lastCasualtyTime > 150.0 && BattleSeconds > 180)
        {
            StalemateChoicePending = true;
            Log("No casualties for a long time. You may withdraw or keep fighting.");
        }

        // Finish moves the phase away from Fighting on the non-tournament path, so Update stops at
        // the phase check afterwards.
        if (StableFinish(Evaluation))
            Finish(Evaluation);
    }

    /// <summary>
    /// Each living unit's position is filed under the opposite side, so a zone is marked blocked
    /// when any enemy of that zone's side is within 10 units (squared distance under 100). Units
    /// without an owner or that are down are ignored.
    /// </summary>
    private void UpdateZoneBlocking()
    {
        var living = new Dictionary<BattleSide, List<Vector3>>
        {
            [BattleSide.Attacker] = [], [BattleSide.Defender] = [],
        };
        foreach (var (id, unit) in _actors)
        {
            var c = _actorOwners[id];
            if (c is null || TabsAdapter.IsDown(unit)) continue;
            living[c.Side == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker]
                .Add(TabsAdapter.Position(unit));
        }
        foreach (var z in _zones)
        {
            bool crowded = living[z.Side].Any(p => (p - z.Center).sqrMagnitude < 10 * 10);
            Scheduler.SetZoneBlocked(z.Id, crowded);
        }
    }

    private void SpawnReinforcement(SpawnRequest req)
    {
        // Zone choice prefers the zone named in the request and falls back to the first zone of
        // the combatant's own side; a missing blueprint is reported ahead of a missing zone.
        var c = Manifest.Get(req.CombatantId);
        var bp = BlueprintFor(c);
        var zone = _zones.FirstOrDefault(z => z.Id == req.ZoneId)
                   ?? _zones.FirstOrDefault(z => z.Side == c.Side);
        if (bp == null || zone is null)
        {
            Scheduler.OnSpawnFailed(c.Id, bp == null ? "blueprint missing" : "no zone");
            return;
        }
        Unit? unit = null;
        // Any exception from slot choice or spawning is logged and treated as a null unit;
        // RetainSpawned in finally runs whether the spawn succeeded, failed or threw.
        try
        {
            Vector3 pos = NextSlot(zone, c, reinforcement: true);
            unit = TabsAdapter.SpawnInBattle(bp, TeamOf(c.Side), pos,
                Quaternion.LookRotation(zone.Forward));
        }
        catch (Exception ex) { _plugin.Log.LogWarning("[battle] reinforcement spawn failed: " + ex.Message); }
        finally { _equipment.RetainSpawned(c); }

        // A failed spawn of a hero with equipment throws instead of reporting to the scheduler, so
        // the exception leaves SpawnReinforcement and Update.
        if (unit == null && HeroEquipmentBlueprints.HasEquipment(c))
            throw new InvalidOperationException(
                "The equipped hero could not enter the battle. The battle has been cancelled.");
        if (unit == null) { Scheduler.OnSpawnFailed(c.Id, "spawn failed"); return; }
        // Only a successful spawn is bound to its combatant.
        Bind(c, unit);
    }

    /// <summary>
    /// Group retreats always apply to the player's side.
    /// </summary>
    public void OnGroupRetreat(string group) =>
        Scheduler.RetreatGroup(Plan.PlayerSide, group);

    /// <summary>
    /// Runs once per battle and only while fighting. It records the start of the 45 s deadline
    /// checked in Update and tracks every player-side actor with Orders before RetreatEverything,
    /// so the order covers all of them. Pending prompts are cleared because withdrawal answers
    /// both.
    /// </summary>
    public void RetreatAll()
    {
        if (FullRetreat || Phase != BattlePhase.Fighting) return;
        FullRetreat = true;
        _retreatStarted = BattleSeconds;
        Scheduler.RetreatAll(Plan.PlayerSide);
        foreach (var (id, unit) in _actors)
        {
            var owner = _actorOwners[id];
            if (owner is not null && owner.Side == Plan.PlayerSide) Orders.Track(unit, owner);
        }
        Orders.RetreatEverything();
        EntryChoicePending = StalemateChoicePending = false;
        Log("Full retreat ordered. Troops that reach your edge escape; the fallen are left behind.");
    }

    /// <summary>
    /// Clears both prompts and restarts the stalemate timer from the current battle time.
    /// </summary>
    public void KeepWaiting()
    {
        EntryChoicePending = StalemateChoicePending = false;
        _lastCasualtyTime = BattleSeconds;
    }

    public void ToggleSlowMotion()
    {
        // Slow motion runs at a quarter of normal speed, with a 0.25 s fade either way.
        if (Phase != BattlePhase.Fighting || TabsAdapter.Mode is null) return;
        SlowMotion = !SlowMotion;
        TabsAdapter.Mode.TimeService.SetState(SlowMotion ? 0.25f : 1f, fadeTime: 0.25f, pause: true);
    }

    // --- End -------------------------------------------------------------------------------------

    private void Finish(BattleEvaluation eval)
    {
        // Tournament matches release orders and hand off to FinishTournament without changing the
        // phase or submitting a campaign result here.
        if (IsTournament)
        {
            ReleaseBattleOrders();
            FinishTournament(eval);
            return;
        }
        // Setting Results first makes later Interrupt calls no-ops and stops Update.
        Phase = BattlePhase.Results;
        ReleaseBattleOrders();
        var result = Scheduler.BuildResult(_campaign.State.CampaignId, Plan.Encounter.Id, AttemptId,
            Plan.Encounter.ExpectedRevision, eval, BattleSeconds);
        // Mount outcomes and battle credits are added to the result before submission, so the
        // campaign receives them in one commit.
        ApplyMountOutcomes(result);
        result.Credits.AddRange(BattleCredits());
        Commit = _campaign.SubmitBattleResult(result);
        // A successful commit saves and clears Status; a rejected one keeps the error in Status,
        // which is then shown in place of the encounter summary.
        if (Commit.Success)
        { _plugin.SaveAfterBattle(); Status = ""; }
        else
        {
            _plugin.Log.LogError("[battle] result rejected: " + Commit.Error);
            Status = "The battle result could not be recorded: " + Commit.Error;
        }
        // Engine-side display steps are wrapped so a failure there is only logged and cannot skip
        // the log line or ClearActorTracking below.
        try
        {
            var possession = TabsAdapter.Possession;
            if (possession != null && possession.IsPossessing) possession.ExitUnit();
            if (SlowMotion)
            {
                SlowMotion = false;
                TabsAdapter.Mode!.TimeService.SetState(1f, fadeTime: 0.1f, pause: true);
            }
            // A missing report counts as a loss, so the enemy team is announced as winner.
            bool playerWon = Commit.Report?.PlayerWon == true;
            TabsAdapter.Mode!.OnWinnerDecided(playerWon ? PlayerTeam : EnemyTeam,
                Commit.Success ? Plan.Encounter.ResultSummary : Status);
        }
        catch (Exception ex) { _plugin.Log.LogWarning("[battle] native result display failed: " + ex.Message); }
        Log(Commit.Success ? Plan.Encounter.ResultSummary : Status);
        ClearActorTracking();
    }

    public void Interrupt(string reason)
    {
        // Results, Closed and Failed are final, so a second interruption or one after a result
        // changes nothing.
        if (Phase is BattlePhase.Results or BattlePhase.Closed or BattlePhase.Failed) return;
        // The phase is set to Failed before any cleanup, so calls made during cleanup return at
        // the guard.
        Phase = BattlePhase.Failed;
        EndDeployment();
        ReleaseBattleOrders();
        FailureReason = reason;
        // Tournaments abort the match, ordinary battles abort the battle, and town visits abort
        // nothing on the campaign.
        if (IsTournament)
        {
            _campaign.AbortTournamentMatch(reason);
        }
        else if (!IsTownVisit)
        {
            _campaign.AbortBattle(reason);
        }
        ClearActorTracking();
        _equipment.Dispose();
        ReleaseSiege();
        _plugin.Log.LogWarning("[battle] interrupted: " + reason);
    }

    private void Fail(string reason, Exception? ex = null)
    {
        // Status is set after Interrupt, which leaves Status untouched, so the reason stays
        // visible to the player.
        if (ex is not null) _plugin.Log.LogError(ex);
        Interrupt(reason);
        Status = reason;
    }

    /// <summary>
    /// Performs the same releases as Interrupt without changing the phase or aborting anything on
    /// the campaign.
    /// </summary>
    public void ReleaseEquipment()
    {
        EndDeployment();
        ReleaseBattleOrders();
        ClearActorTracking();
        _equipment.Dispose();
        ReleaseSiege();
    }

    /// <summary>Tear the engine battle down and return to the main menu.</summary>
    public void Close()
    {
        // Close runs at most once.
        if (Phase is BattlePhase.Closed) return;
        // A town visit closed while fighting skips Interrupt, so no failure is recorded. Other
        // active phases are interrupted first, and Results or Failed go straight to Closed.
        if (!(IsTownVisit && Phase == BattlePhase.Fighting))
        {
            if (Phase is BattlePhase.Fighting or BattlePhase.Loading or BattlePhase.Placing or BattlePhase.Deploying)
                Interrupt("Left the battle before it ended.");
        }
        Phase = BattlePhase.Closed;
        EndDeployment();
        ReleaseBattleOrders();
        // Engine state is restored in order: leave possession, return to normal speed unpaused,
        // open any closed curtains and unpause. Errors here are only logged so the rest of the
        // teardown still runs.
        try
        {
            var possession = TabsAdapter.Possession;
            if (possession != null && possession.IsPossessing) possession.ExitUnit();
            var mode = TabsAdapter.Mode;
            if (mode is not null)
            {
                mode.TimeService.SetState(1f, fadeTime: 0f, pause: false);
                if (mode.CurtainController != null && mode.CurtainController.AreCurtainsClosed)
                    mode.CurtainController.OpenCurtains();
                mode.TimeService.UnPause();
            }
        }
        catch (Exception ex) { _plugin.Log.LogWarning("[battle] cleanup: " + ex.Message); }
        _units.Clear();
        ClearActorTracking();
        _equipment.Dispose();
        ReleaseSiege();
        // The main menu is loaded only when it is not already the active scene.
        if (!TABSSceneManager.IsInMainMenuScene())
            TABSSceneManager.LoadMainMenu();
    }

    /// <summary>Whether the pending pre-battle preview can be committed at this point.</summary>
    public bool DeploymentPreviewValid { get; private set; }
    public IReadOnlyDictionary<int, Vector3> DeploymentPreview => _deploymentPreview;
    public IReadOnlyList<Vector3> DeploymentBoundary => _deploymentBoundary;
    /// <summary>True while the deployment camera is in free look with the pointer held, which locks and hides the cursor.</summary>
    public bool DeploymentAiming => _deploymentControls != null && _deploymentControls.Looking && !_deploymentControls.PointerFree;

    /// <summary>
    /// Only commandable combatants that already have a spawned unit in _units can be selected or
    /// moved.
    /// </summary>
    public IEnumerable<Combatant> DeployableTroops => Manifest.Combatants.Where(c =>
        IsCommandable(c) && _units.ContainsKey(c.Id));

    /// <summary>
    /// Yaw comes from the rotated forward vector as atan2(x, z) in degrees, so facing +x gives 90.
    /// The footprint radius is 0.4 of the troop's spacing. The placement is stored as both current
    /// and opening placement, and its heading seeds the formation heading.
    /// </summary>
    private void RememberOpeningPlacement(Combatant troop, Vector3 point, Quaternion rotation)
    {
        Vector3 forward = rotation * Vector3.forward;
        var placement = new DeploymentPlacement(troop.Id, new Vec2(point.x, point.z),
            DeploymentLayout.NormalizeDegrees(Math.Atan2(forward.x, forward.z) * 180 / Math.PI),
            radius: Spacing(troop) * .4);
        _deployment[troop.Id] = placement;
        _openingDeployment[troop.Id] = placement;
        _deploymentFormationHeadings[troop.Id] = placement.YawDegrees;
    }

    private void BeginDeployment()
    {
        // Despite the names, the first zone is always the player's and the second is the
        // opponent's, whichever side attacks.
        var defender = _zones.First(z => z.Side == Plan.PlayerSide);
        var attacker = _zones.First(z => z.Side != Plan.PlayerSide);
        // The area is centred midway between the two zones, with forward pointing from the
        // player's zone toward the opponent's. Right is (forward.Y, -forward.X), so forward (0, 1)
        // gives right (1, 0).
        Vec2 center = new((defender.Center.x + attacker.Center.x) * .5, (defender.Center.z + attacker.Center.z) * .5);
        Vec2 forward = new Vec2(attacker.Center.x - defender.Center.x,
            attacker.Center.z - defender.Center.z).Normalized;
        Vec2 right = new(forward.Y, -forward.X);
        // Half-width starts at 30. Depth behind the centre is at least 45, or the distance to the
        // player's zone plus 35.
        double half = 30, depth = Math.Max(45,
            Vec2.Distance(center, new Vec2(defender.Center.x, defender.Center.z)) + 35);
        // Existing placements widen the area to contain them with 8 units of margin: a placement
        // 40 units to the side with radius 2 raises half to 50.
        foreach (var troop in Manifest.OnSide(Plan.PlayerSide))
        {
            if (_deployment.TryGetValue(troop.Id, out var placement))
            {
                var offset = placement.Position - center;
                half = Math.Max(half, Math.Abs(Vec2.Dot(offset, right)) + placement.Radius + 8);
                depth = Math.Max(depth, -Vec2.Dot(offset, forward) + placement.Radius + 8);
            }
        }
        double safety = 4;
        // Siege battles replace every value, including any widening from existing placements, with
        // fixed extents around the origin along the z axis.
        if (IsSiegeBattle)
        {
            center = Vec2.Zero; forward = new Vec2(0, Plan.PlayerSide == BattleSide.Attacker ? 1 : -1);
            right = new(forward.Y, -forward.X); (half, depth, safety) =
                (65, Plan.PlayerSide == BattleSide.Attacker ? 92 : 66,
                    Plan.PlayerSide == BattleSide.Attacker ? 59f : 18f);
        }
        _deploymentArea = new DeploymentArea(center, forward, half, depth, safety);
        _deploymentBoundary.Clear();
        // The boundary spans from safety to depth behind the centre, so it sits on the player's
        // half and keeps a gap before the midpoint. Each corner is grounded from the player zone's
        // height, or kept raw when grounding fails.
        foreach (var corner in new[] { center - right * half - forward * safety,
                center + right * half - forward * safety,
                center + right * half - forward * depth,
                center - right * half - forward * depth
            })
        {
            Vector3 guide = new((float)corner.X, defender.Center.y, (float)corner.Y);
            _deploymentBoundary.Add(TabsAdapter.Ground(guide, out Vector3 grounded)
                ? grounded : guide);
        }
        _deploymentControls = DeploymentNativeControl.Enter();
        Phase = BattlePhase.Deploying;
        Status = "";
        _plugin.Log.LogInfo("[battle] waiting for player deployment; the reinforcement clock is stopped.");
    }

    public void SelectDeploymentUnit(int id, bool additive)
    {
        // Ids that are not deployable are ignored entirely, leaving the selection unchanged.
        if (Phase != BattlePhase.Deploying || !DeployableTroops.Any(c => c.Id == id)) return;
        DeploymentMoveTargeting = false;
        if (!additive) DeploymentSelection.Clear();
        // Without additive the selection is cleared and the id is added. With additive, Remove
        // succeeds for an id that is already selected, so a second click deselects it and the id
        // is not re-added.
        if (!additive || !DeploymentSelection.Remove(id)) DeploymentSelection.Add(id);
        ForgetPendingFormationIfSelectionChanged();
        DeploymentFeedback = "";
        _deploymentPreview.Clear();
        // A selection change must invalidate the held preview immediately, suppress the timer,
        // and force a fresh evaluation even when the cursor has not moved since the last tick.
        _nextDeploymentPreview = 0;
    }

    public void SelectDeploymentGroup(string group, bool additive = false)
    {
        if (Phase != BattlePhase.Deploying) return;
        DeploymentMoveTargeting = false;
        if (!additive) DeploymentSelection.Clear();
        // The additive group select only adds and never toggles, unlike a single-unit selection.
        foreach (var c in DeployableTroops.Where(c => c.Group == group)) DeploymentSelection.Add(c.Id);
        ForgetPendingFormationIfSelectionChanged();
        DeploymentFeedback = "";
        _deploymentPreview.Clear();
        // A selection change must invalidate the held preview immediately, suppress the timer,
        // and force a fresh evaluation even when the cursor has not moved since the last tick.
        _nextDeploymentPreview = 0;
    }

    public void SelectAllDeployment()
    {
        if (Phase != BattlePhase.Deploying) return;
        DeploymentMoveTargeting = false;
        DeploymentSelection.Clear();
        // Always replaces the selection with every deployable troop.
        foreach (var c in DeployableTroops) DeploymentSelection.Add(c.Id);
        ForgetPendingFormationIfSelectionChanged();
        DeploymentFeedback = "";
        _deploymentPreview.Clear();
        // A selection change must invalidate the held preview immediately, suppress the timer,
        // and force a fresh evaluation even when the cursor has not moved since the last tick.
        _nextDeploymentPreview = 0;
    }

    public bool RequestBattleStart()
    {
        // The flag blocks a second start request even though the phase has already left Deploying.
        if (Phase != BattlePhase.Deploying || _deploymentStartRequested) return false;
        // Nothing has been deployed yet. Fail visibly rather than starting a scene in which
        // the scheduler tries to track units that were never created.
        if (_units.Count == 0 || _units.Values.Any(u => u == null))
        {
            DeploymentFeedback = "A deployed unit is missing. Cancel and prepare the battle again.";
            return false;
        }
        // Placing is a phase that Update ignores, so nothing advances until something else moves
        // the session on to Fighting.
        _deploymentStartRequested = true;
        DeploymentMoveTargeting = false;
        _deploymentPreview.Clear();
        Phase = BattlePhase.Placing;
        Status = "Starting battle…";
        return true;
    }

    /// <summary>
    /// Shared by Interrupt, ReleaseEquipment and Close, so it must be safe to run when deployment
    /// never began or has already ended.
    /// </summary>
    private void EndDeployment()
    {
        _deploymentControls?.Dispose(); _deploymentControls = null;
        DeploymentMoveTargeting = false;
        _deploymentPreview.Clear(); DeploymentSelection.Clear(); _pendingFormation = null;
        _deploymentFormationSettings.Clear();
        _deploymentFormationHeadings.Clear();
    }

    internal void UpdateDeploymentInput(bool pointerOverUi, bool onHud = true)
    {
        if (Phase != BattlePhase.Deploying) return;
        // Off the battle HUD (another screen over the battle) the camera holds still and no
        // deployment key or click acts.
        _deploymentControls?.Tick(onHud && !pointerOverUi);
        if (!onHud) return;
        // Escape and right click cancel move targeting before any other key or click is read, and
        // consume that frame's input.
        if (DeploymentMoveTargeting && Input.GetKeyDown(KeyCode.Escape))
        { CancelDeploymentMove(); return; }
        // Shift (either side) adds to whatever is already selected.
        bool additive = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        // Number keys select a whole group at once; with Shift they join it to the current selection.
        for (int g = 0; g < OrderSystem.Groups.Length; g++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + g)) SelectDeploymentGroup(OrderSystem.Groups[g], additive);
        if (Input.GetKeyDown(KeyCode.Alpha0)) SelectAllDeployment();
        if (Input.GetKeyDown(KeyCode.F1)) QueueDeploymentOrder(GroupOrder.Hold);
        if (Input.GetKeyDown(KeyCode.F2)) QueueDeploymentOrder(GroupOrder.Native);
        if (Input.GetKeyDown(KeyCode.F4)) QueueDeploymentOrder(GroupOrder.Retreat);
        if (Input.GetKeyDown(KeyCode.F5)) QueueDeploymentOrder(GroupOrder.Charge);
        if (Input.GetKeyDown(KeyCode.F8)) QueueDeploymentOrder(GroupOrder.Follow);
        if (Input.GetKeyDown(KeyCode.Q)) RotateDeployment(-15);
        if (Input.GetKeyDown(KeyCode.E)) RotateDeployment(15);
        // Enter tries to start the battle and skips mouse handling for that frame, even when the
        // start is refused.
        if (Input.GetKeyDown(KeyCode.Return))
        {
            RequestBattleStart();
            return;
        }
        if (DeploymentMoveTargeting && Input.GetMouseButtonDown(1))
        {
            CancelDeploymentMove();
            return;
        }
        if (pointerOverUi) return;
        var camera = Camera.main;
        if (camera == null) return;
        // All hits along the cursor ray, triggers excluded, are sorted nearest first. The nearest
        // hit picks units, and the nearest non-unit hit gives the ground point.
        var hits = Physics.RaycastAll(camera.ScreenPointToRay(Input.mousePosition),
                1000f, ~0, QueryTriggerInteraction.Ignore)
            .OrderBy(h => h.distance).ToArray();
        // A move order commits on F3, or on a left click while move targeting.
        bool commit = Input.GetKeyDown(KeyCode.F3)
                      || (DeploymentMoveTargeting && Input.GetMouseButtonDown(0));
        // A left click on empty ground with no Shift clears the selection and any pending
        // formation.
        if (Input.GetMouseButtonDown(0) && !DeploymentMoveTargeting)
        {
            var unit = hits.Length > 0 && hits[0].collider != null
                ? hits[0].collider.GetComponentInParent<Landfall.TABS.Unit>() : null;
            if (unit != null && _actorRegistry.TryGetGroup(unit.GetInstanceID(), out int unitId))
                SelectDeploymentUnit(unitId, additive);
            else if (!additive) { DeploymentSelection.Clear(); _pendingFormation = null; DeploymentFeedback = ""; }
        }
        if (DeploymentSelection.Count == 0)
        {
            _deploymentPreview.Clear();
            if (commit) DeploymentFeedback = "Select troops before giving an order.";
            return;
        }
        var point = hits.FirstOrDefault(h => h.collider != null
            && h.collider.GetComponentInParent<Landfall.TABS.Unit>() == null);
        // Normals with y below 0.8 (slopes steeper than about 37 degrees) and misses reject the
        // target, with feedback only when the player was committing or confirming.
        if (point.collider == null || point.normal.y < .8f)
        {
            _deploymentPreview.Clear();
            if (commit) DeploymentFeedback = "Choose clear, level ground for the move order.";
            else if (Input.GetMouseButtonDown(1))
                DeploymentFeedback = "Choose clear, level ground inside your deployment area.";
            return;
        }
        if (commit)
        {
            QueueDeploymentOrder(GroupOrder.Move, point.point);
            return;
        }
        if (DeploymentMoveTargeting) return;
        bool confirmAim = Input.GetMouseButtonDown(1);
        // The preview is re-evaluated at most every 0.1 s of real time, except on a right click.
        // Selection changes reset the timer to 0, so the next frame always re-evaluates.
        if (!confirmAim && Time.unscaledTime < _nextDeploymentPreview) return;
        _nextDeploymentPreview = Time.unscaledTime + .1f;
        Vec2 target = new(point.point.x, point.point.z);
        // The preview is shown even when the layout is infeasible, so the player sees where troops
        // would end up; DeploymentPreviewValid tells the UI which case it is.
        bool feasible = ProposeDeployment(target, 0, out var proposed, out var previewPositions, out string reason);
        DeploymentPreviewValid = feasible;
        _deploymentPreview.Clear();
        foreach (var (id, position) in previewPositions) _deploymentPreview[id] = position;
        if (confirmAim)
        {
            // A right click confirms the layout. The selection is passed in ascending id order,
            // and the pending formation is committed only after ApplyDeployment succeeds.
            var groupIds = DeploymentSelection.OrderBy(id => id).ToArray();
            if (!feasible) DeploymentFeedback = reason;
            else if (ApplyDeployment(proposed, previewPositions, groupIds))
                CommitPendingFormation(groupIds);
        }
    }

    /// <summary>Preview moving the selection to a target point.</summary>
    private bool ProposeDeployment(Vec2 target, double turn,
        out List<DeploymentPlacement> proposed, out Dictionary<int, Vector3> positions, out string reason)
    {
        // The layout is fitted inside the current deployment area. When the transform fails but
        // still yields placements, ground positions are still computed for the preview.
        bool success = DeploymentLayout.TryTransform(DeploymentLayoutForSelection(),
            DeploymentSelection, target, turn, _deploymentArea, out proposed, out reason);
        positions = [];
        // With no placements there is nothing to show, so positions stay empty and the layout's
        // own reason is returned.
        if (proposed is null) return false;
        string groundReason;
        bool grounded = DeploymentGround(proposed, DeploymentSelection, positions, out groundReason);
        // A layout failure's reason takes precedence; the ground reason is reported only when the
        // layout itself succeeded.
        if (success && !grounded) reason = groundReason;
        return success && grounded;
    }
}
