/*
 * Runs one battle as a coroutine, from loading the map to the start of combat. Its fields hold
 * per-battle state for units, deployment, sieges, keeps, towns and projectiles, and the other
 * parts of the partial class share them. The constructor builds the order system and the
 * reinforcement scheduler, then picks each side's opening troops. Run wraps RunSteps in a guard
 * that turns any thrown exception into Crash. RunSteps loads the TABS map and waits for its
 * placement state. It then builds the entry zones for the battle kind, places the opening troops
 * through PlaceInitial and NextSlot, runs deployment, and retries the native start until TABS
 * reports its battle state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.AI;
using Landfall.TABS.GameState;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TMPro;
using Unity.Entities;
using MapDef = TabsBannerlord.Core.Content.BattleMapDef;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/* The battle, end to end. */
namespace TabsBannerlord.Plugin
{
    internal sealed partial class BattleSession
    {
        public float LockpickProgress { get; private set; } = -1;
        public string PrisonerName { get; private set; } = "";
        public string MissionTitle { get; private set; } = "";
        readonly BattleActorRegistry _actorRegistry = new BattleActorRegistry();
        readonly Dictionary<int, Unit> _actors = new Dictionary<int, Unit>();
        readonly Dictionary<int, Combatant> _actorOwners = new Dictionary<int, Combatant>();
        readonly List<NativeSpawnTicket> _nativeSpawns = new List<NativeSpawnTicket>();
        readonly HashSet<int> _handoffSources = new HashSet<int>();
        float _finishCandidateSince = -1;
        readonly List<int> _downActors = new List<int>();
        readonly List<SiegeGun> _siegeGuns = new List<SiegeGun>();
        readonly List<SiegeShot> _siegeShots = new List<SiegeShot>();
        /// <summary>
        /// Seeded with a fixed value, so the siege guns draw the same random sequence in every
        /// session.
        /// </summary>
        readonly System.Random _gunRandom = new System.Random(1777);
        readonly List<Corpse> _corpses = new List<Corpse>();
        /// <summary>
        /// Ordinal comparison matches hero keys by exact characters, case-sensitively and
        /// independent of culture.
        /// </summary>
        readonly Dictionary<string, HeroBattleCredit> _credits = new Dictionary<string, HeroBattleCredit>(StringComparer.Ordinal);
        readonly HashSet<int> _creditedVictims = new HashSet<int>();
        readonly Dictionary<int, float> _dealtMultiplier = new Dictionary<int, float>();
        readonly Dictionary<int, float> _takenMultiplier = new Dictionary<int, float>();
        string _prisonerHeroId = "";
        int _alleyIndex = -1;
        float _alarmAt = -1;
        float _heroDownAt = -1;
        readonly Dictionary<int, TownPerson> _peopleByHandler = new Dictionary<int, TownPerson>();
        readonly Dictionary<int, bool> _heroHandlers = new Dictionary<int, bool>();

        public UnityEngine.Vector3 PlayerZoneForward = UnityEngine.Vector3.forward;
        string _lastCrash = "";
        readonly Dictionary<int, DeploymentPlacement> _deployment = new Dictionary<int, DeploymentPlacement>();
        readonly Dictionary<int, DeploymentPlacement> _openingDeployment = new Dictionary<int, DeploymentPlacement>();
        readonly Dictionary<int, UnityEngine.Vector3> _deploymentPreview = new Dictionary<int, UnityEngine.Vector3>();
        readonly List<UnityEngine.Vector3> _deploymentBoundary = new List<UnityEngine.Vector3>();
        public readonly HashSet<int> DeploymentSelection = new HashSet<int>();
        public string DeploymentFeedback { get; private set; } = "";
        readonly Dictionary<string, DeploymentFormationSettings> _deploymentFormationSettings = new Dictionary<string, DeploymentFormationSettings>();
        readonly Dictionary<int, double> _deploymentFormationHeadings = new Dictionary<int, double>();
        readonly Dictionary<int, QueuedDeploymentOrder> _queuedDeploymentOrders = new Dictionary<int, QueuedDeploymentOrder>();
        public string CondemnedName { get; private set; } = "";
        public string ExecutionCaption { get; private set; } = "";
        string _condemnedHeroId = "";
        float _deadAt = -1;
        readonly Dictionary<int, bool> _executionerHandlers = new Dictionary<int, bool>();
        readonly Dictionary<int, UnityEngine.Vector3> _keepSpawnPoints = new Dictionary<int, UnityEngine.Vector3>();
        readonly Dictionary<int, int> _keepApiActors = new Dictionary<int, int>();
        readonly Dictionary<int, KeepSteer> _keepSteer = new Dictionary<int, KeepSteer>();
        /// <summary>
        /// Two separate point lists, one per index, each created here so callers can add to it
        /// without a null check.
        /// </summary>
        readonly List<UnityEngine.Vector3>[] _keepSides = { new List<UnityEngine.Vector3>(), new List<UnityEngine.Vector3>() };
        public string LightingReport { get; private set; } = "";
        readonly Dictionary<int, MountedHero> _mountedHeroes = new Dictionary<int, MountedHero>();
        readonly List<EnemyBody> _enemyBodies = new List<EnemyBody>();
        int _enemyFrame = -1;
        readonly Dictionary<int, UnitAPI> _handlerApis = new Dictionary<int, UnitAPI>();
        string _orderFeedback = "";
        readonly Dictionary<int, ProjectileOwner> _projectileOwners = new Dictionary<int, ProjectileOwner>();
        /// <summary>
        /// Lookups use the given NativeReferenceComparer for key equality instead of the default
        /// GameObject comparer.
        /// </summary>
        readonly Dictionary<GameObject, Combatant> _projectileSources = new Dictionary<GameObject, Combatant>(new NativeReferenceComparer<GameObject>());
        readonly Dictionary<int, UnityEngine.Vector3> _siegeSpawnPoints = new Dictionary<int, UnityEngine.Vector3>();
        readonly Dictionary<string, float> _blueprintShotRanges = new Dictionary<string, float>();
        int _arrowSillLayer = -1;
        readonly HashSet<int> _siegeClimbing = new HashSet<int>();
        readonly Dictionary<int, SiegeOrderRoute> _siegeOrderRoutes = new Dictionary<int, SiegeOrderRoute>();
        readonly Dictionary<int, SiegeTask> _siegeTasks = new Dictionary<int, SiegeTask>();
        readonly List<SiegeUnitInfo> _siegeAttackers = new List<SiegeUnitInfo>();
        readonly List<SiegeUnitInfo> _siegeDefenders = new List<SiegeUnitInfo>();
        readonly Dictionary<int, SiegeUnitInfo> _siegeInfoByCombatant = new Dictionary<int, SiegeUnitInfo>();
        readonly Dictionary<int, int> _siegeApiActors = new Dictionary<int, int>();
        readonly Dictionary<int, SiegeSteer> _siegeSteer = new Dictionary<int, SiegeSteer>();
        List<UnityEngine.Vector3> _wallFront = new List<UnityEngine.Vector3>();
        List<UnityEngine.Vector3> _wallRear = new List<UnityEngine.Vector3>();
        public string SiegeDefenceSummary { get; private set; } = "";
        readonly Dictionary<int, SiegeUnitInfo> _siegeInfoPool = new Dictionary<int, SiegeUnitInfo>();
        readonly Dictionary<int, SiegeBody> _siegeBodies = new Dictionary<int, SiegeBody>();
        readonly HashSet<string> _siegeLiftLogged = new HashSet<string>();
        readonly HashSet<string> _siegeBodyLogged = new HashSet<string>();
        List<UnityEngine.Vector3> _attackerFiringLine = new List<UnityEngine.Vector3>();
        /// <summary>
        /// Holds exactly two counts, one per index.
        /// </summary>
        readonly int[] _towerCrewCounts = new int[2];
        readonly Dictionary<int, StuckWatch> _stuckWatch = new Dictionary<int, StuckWatch>();
        public string TournamentSummary = "";
        readonly Dictionary<int, TownPerson> _townPeople = new Dictionary<int, TownPerson>();
        readonly Dictionary<int, TownPerson> _townPeopleByApi = new Dictionary<int, TownPerson>();
        public string TownTalkTargetName { get; private set; } = "";
        public string TownTalkPrompt { get; private set; } = "";
        public string TownName = "";

        /// <summary>
        /// The scheduler starts with no entry zones; RegisterZones supplies them once the field is
        /// built. Its name lookup falls back to the raw unit id when the campaign returns no
        /// definition or a null Name. The player side picks its opening troops from playerInitial
        /// within PlayerSideAllowance. The other side picks from the plan's EnemyInitial within
        /// EnemySideAllowance.
        /// </summary>
        public BattleSession(BannerlordPlugin plugin, TabsBannerlord.Core.Campaign.Campaign campaign, BattlePlan plan, string attemptId,
                             IList<int> playerInitial)
        {
            _plugin = plugin; _campaign = campaign; _equipment = new HeroEquipmentBlueprints(campaign);
            Plan = plan; AttemptId = attemptId;
            Orders = new OrderSystem(this);

            Scheduler = new ReinforcementScheduler(plan.Manifest, plan.Config,
                new List<EntryZoneState>(), u => campaign.UnitDef(u)?.Name ?? u);
            BattleSide otherSide = plan.PlayerSide == BattleSide.Attacker ? BattleSide.Defender : BattleSide.Attacker;
            Scheduler.SelectInitial(plan.PlayerSide, playerInitial, plan.PlayerSideAllowance);
            Scheduler.SelectInitial(otherSide, plan.EnemyInitial, plan.EnemySideAllowance);
        }

        /* This session's Unit for a combatant. */
        public Unit UnitOf(int combatantId) => _units.TryGetValue(combatantId, out Unit u) ? u : null;

        /* You command only men of your own party, unless the whole side is in full retreat. */
        public bool IsCommandable(Combatant c) => !IsTournament && !IsTownVisit
            && c != null && c.Side == Plan.PlayerSide
            && (c.PartyId == _campaign.State.PlayerPartyId || FullRetreat);

        /// <summary>
        /// Whichever side the player is on maps to PlayerTeam and the other to EnemyTeam, so a
        /// defending player still gets PlayerTeam.
        /// </summary>
        Team TeamOf(BattleSide side) => side == Plan.PlayerSide ? PlayerTeam : EnemyTeam;

        void Log(string text)
        {
            // Every line goes both to the on-screen Feed and to the plugin log. Feed drops its
            // oldest entry as soon as it passes eight, so it never holds more than eight.
            Feed.Add(text);
            if (Feed.Count > 8) Feed.RemoveAt(0);      // keep the tail
            _plugin.Log.LogInfo("[battle] " + text);
        }
        public string Status = "Preparing the battlefield…";
        public string FailureReason = "";
        public readonly List<string> Feed = new List<string>();

        public string ZoneReport = "";
        public string MapName = "";

        /// <summary>
        /// Callers start Run rather than RunSteps, so every step runs inside Guarded.
        /// </summary>
        public IEnumerator Run() => Guarded(RunSteps());

        /* Any exception a step throws stops the battle instead of escaping the coroutine. */
        IEnumerator Guarded(IEnumerator inner)
        {
            // Each pass advances the inner enumerator once inside the try and yields its value
            // outside it, because C# forbids yield return inside a try block that has a catch.
            while (true)
            {
                object current = null;
                bool more;
                try
                {
                    // Once the phase is Failed or Closed, the coroutine ends before the next step,
                    // without calling MoveNext again.
                    more = Phase != BattlePhase.Failed && Phase != BattlePhase.Closed && inner.MoveNext();
                    if (more) current = inner.Current;
                }
                catch (Exception e)
                {
                    Crash(e);
                    more = false;
                }
                if (!more) yield break;
                yield return current;
            }
        }

        public void Crash(Exception ex)
        {
            // Repeated crashes with the same message are logged once. A new message replaces the
            // remembered one and is logged in full, stack trace included.
            if (_lastCrash != ex.Message)
            {
                _lastCrash = ex.Message;
                _plugin.Log.LogError("[battle] internal error: " + ex);
            }
            // Only a battle that is loading, placing, deploying or fighting is interrupted; in any
            // other phase the error is only logged. Status then shows FailureReason as it stands
            // after Interrupt.
            if (Phase == BattlePhase.Loading || Phase == BattlePhase.Placing
                || Phase == BattlePhase.Deploying || Phase == BattlePhase.Fighting)
            {
                Interrupt("an internal error stopped the battle (" + ex.GetType().Name + ": " + ex.Message + ")");
                Status = FailureReason;
            }
        }

        IEnumerator RunSteps()
        {
            _equipment.Prepare(Manifest);
            MapDef mapDef = Plan.Map;
            _plugin.Log.LogInfo("[battle] start: map def '" + mapDef?.Id + "', attempt " + AttemptId + ".");
            // A missing map definition leaves map null without any lookup.
            MapAsset map = mapDef == null ? null : TabsAdapter.FindMap(mapDef.TabsMapMatch);
            // Only an ordinary field battle falls back to the first content map marked
            // GenericStandIn. Sieges, keeps, tournaments and town visits fail instead when their
            // map is not found.
            if (map == null && !IsSiegeBattle && !IsKeepBattle && !IsTournament && !IsTownVisit)
            {
                MapDef standIn = _campaign.Content.BattleMaps.FirstOrDefault(m => m.GenericStandIn);
                map = standIn == null ? null : TabsAdapter.FindMap(standIn.TabsMapMatch);
                if (map != null)
                    Log("Map for '" + mapDef?.Name + "' not found; using the generic stand-in '" + standIn.Name + "'.");
            }
            if (map == null)
            {
                Fail("No registered battle map is installed.", null);
                yield break;
            }

            MapName = map.MapName;
            Status = "Loading " + map.MapName + "…";
            // The time service is unpaused only when the current mode is already a sandbox mode,
            // before the sandbox mode is set and the map loaded.
            if (TabsAdapter.Mode is SandboxGameMode)
                TabsAdapter.Mode.TimeService.UnPause();
            CampaignPlayerDataHolder.StartedPlayingSandbox();
            ServiceLocator.GetService<GameModeService>().SetGameMode<SandboxGameMode>();
            TABSSceneManager.LoadMap(map, true);

            // Loading gets 90 seconds of unscaled time, so a paused or slowed game clock does not
            // stretch the deadline.
            float deadline = Time.unscaledTime + 90f;
            yield return null;
            // A null Brush also keeps the loop waiting, since null compares unequal to false.
            while (TABSSceneManager.IsLoading || !TABSSceneManager.IsInGameScene() || !TabsAdapter.InPlacement
                   || TabsAdapter.Mode.Brush?.IsRunningPlacementRoutine != false)
            {
                if (Time.unscaledTime > deadline)
                {
                    Fail("The battle map took too long to load.", null);
                    yield break;
                }
                yield return null;
            }
            // A further half second of real time passes before the field is touched.
            yield return new WaitForSecondsRealtime(0.5f);

            // The active scene's handle is taken once the map is in placement, before any troops
            // exist.
            _sceneHandle = SceneManager.GetActiveScene().handle;
            Phase = BattlePhase.Placing;
            Status = "Deploying troops…";

            /* Nothing may be yielded inside the catch, so a failure is carried out of it. */
            Exception placementError = null;
            try
            {
                // The field is cleared before the zones are built and troops are placed.
                TabsAdapter.ClearField();
                string report;
                // Each special battle kind builds its own field and leaves its report in
                // ZoneReport. Only a plain map battle searches the map with ZoneFinder, which
                // hands its report back through the out parameter.
                if (IsSiegeBattle) { _zones = BuildSiegeField(); report = ZoneReport; }
                else if (IsKeepBattle) { _zones = BuildKeepField(); report = ZoneReport; }
                else if (IsTournament) { _zones = BuildArenaField(); report = ZoneReport; }
                else if (IsTownVisit) { _zones = BuildTownField(); report = ZoneReport; }
                else if (IsBuiltField) { _zones = BuildFieldBattlefield(); report = ZoneReport; }
                else if (IsModScene) { _zones = BuildModScene(); report = ZoneReport; }
                else _zones = ZoneFinder.Find(mapDef, Plan.PlayerSide, out report);
                ZoneReport = report;
                ApplyBattleLighting();
                _plugin.Log.LogInfo("[battle] " + report + " "
                    + string.Join("; ", _zones.Select(z => $"{z.Id} {z.Center} facing {z.Forward}")));

                // Both sides need at least one zone. A throw here reaches the catch below and
                // becomes a failure with this message.
                if (!_zones.Any(z => z.Side == BattleSide.Attacker) || !_zones.Any(z => z.Side == BattleSide.Defender))
                    throw new InvalidOperationException("Could not find clear ground for both armies on " + map.MapName + ".");

                // The player's home is the first zone on their side, and its facing becomes
                // PlayerZoneForward.
                FieldZone home = _zones.First(z => z.Side == Plan.PlayerSide);
                PlayerZoneForward = home.Forward;
                // The retreat point starts 18 m behind the home center, against its facing. A
                // center at (0,0,0) facing +z gives (0,0,-18) before grounding, and if Ground
                // finds nothing there the point falls back to the center. Sieges and keeps then
                // replace it. A siege puts it 86 m toward -z from SiegeOrigin for an attacker or
                // 70 m toward +z for a defender, raised 0.05 m.
                Orders.RetreatPoint = home.Center - home.Forward * 18f;
                Orders.RetreatPoint = TabsAdapter.Ground(Orders.RetreatPoint, out UnityEngine.Vector3 ground) ? ground : home.Center;
                if (IsSiegeBattle)
                    Orders.RetreatPoint = SiegeOrigin + new UnityEngine.Vector3(0f, 0.05f, Plan.PlayerSide == BattleSide.Attacker ? -86f : 70f);
                if (IsKeepBattle)
                    Orders.RetreatPoint = KeepRetreatPoint();

                // Zones must reach the scheduler before TakeInitialSpawns, which hands out the
                // opening spawns chosen in the constructor.
                RegisterZones();
                foreach (SpawnRequest req in Scheduler.TakeInitialSpawns())
                    PlaceInitial(req);

                // Counts come from the units actually bound, so men with a missing blueprint or a
                // failed placement are left out. A side with no one placed aborts the battle.
                int ours = _units.Keys.Count(id => Manifest.Get(id).Side == Plan.PlayerSide);
                int theirs = _units.Count - ours;
                _plugin.Log.LogInfo($"[battle] placed {ours} of our troops and {theirs} enemies.");
                if (ours == 0)
                    throw new InvalidOperationException("None of your troops could be placed on the battlefield (see the log for missing TABS units).");
                if (theirs == 0)
                    throw new InvalidOperationException("None of the enemy troops could be placed on the battlefield (see the log for missing TABS units).");
            }
            catch (Exception e)
            {
                placementError = e;
            }
            if (placementError != null)
            {
                Fail(placementError.Message, placementError);
                yield break;
            }

            // One frame and 0.3 s of real time pass before the camera is framed.
            yield return null;
            yield return new WaitForSecondsRealtime(0.3f);
            // These three framing calls run for every battle kind, ahead of the kind-specific
            // framing below.
            FrameSiegeCamera();
            FrameFieldCamera();
            FrameModSceneCamera();
            // Tournaments, keep battles and town visits set _deploymentStartRequested themselves
            // and skip deployment. Every other battle opens deployment and waits, frame by frame
            // with no deadline, until something else sets the flag.
            if (IsTournament)
            {
                FrameArenaCamera();
                _deploymentStartRequested = true;
                Status = "The fighters take their places…";
            }
            else if (IsKeepBattle)
            {
                FrameKeepCamera();
                _deploymentStartRequested = true;
                Status = Plan.PlayerSide == BattleSide.Attacker ? "Your men gather before the keep door…" : "The keep guard bars the hall…";
            }
            else if (IsTownVisit)
            {
                FrameTownCamera();
                _deploymentStartRequested = true;
                Status = IsExecution ? "The crowd gathers before the scaffold…"
                       : IsCrimeMission ? "Night falls over the town…"
                       : TownStartAt == TownStart.Keep ? "You step into the keep…"
                       : TownStartAt == TownStart.KeepDoor ? "You walk up to the keep…"
                       : "You walk in through the gate…";
            }
            else
            {
                BeginDeployment();
                while (!_deploymentStartRequested)
                    yield return null;
            }

            yield return null;
            yield return new WaitForSecondsRealtime(0.3f);

            /* TABS may refuse a start while its placement state is still settling, so it is asked again each second. */
            deadline = Time.unscaledTime + 15f;
            // The retry loop gives up after 15 seconds of real time and reports StartDiagnostics.
            // A start is tried only while TABS is in placement, at most once a second.
            float nextTry = 0f;
            int tries = 0;
            while (!(TabsAdapter.Mode is null) && TabsAdapter.Mode.GameStateManager.GameState != GameState.BattleState)
            {
                if (Time.unscaledTime > deadline)
                {
                    Fail("TABS did not start the battle (" + StartDiagnostics() + ").", null);
                    yield break;
                }
                if (Time.unscaledTime >= nextTry && TabsAdapter.InPlacement)
                {
                    nextTry = Time.unscaledTime + 1f;
                    tries++;
                    try
                    {
                        // Each try ends deployment first. StartingNativeBattle is true only while
                        // StartGame runs, and finally clears it even if StartGame throws; such an
                        // exception then reaches Guarded.
                        EndDeployment();
                        StartingNativeBattle = true;
                        TabsAdapter.Mode.StartGame();
                    }
                    finally
                    {
                        StartingNativeBattle = false;
                    }
                    // If the try did not reach the battle state, deployment controls are taken up
                    // again, so the next try a second later can end them once more.
                    if (TabsAdapter.Mode.GameStateManager.GameState != GameState.BattleState)
                    {
                        _deploymentControls = DeploymentNativeControl.Enter();
                        _plugin.Log.LogWarning($"[battle] start attempt {tries} did not begin the battle: {StartDiagnostics()}");
                    }
                }
                if (!(TabsAdapter.Mode is null) && TabsAdapter.Mode.GameStateManager.GameState == GameState.BattleState)
                    break;
                yield return null;
            }
            // The loop also ends when the game mode disappears, and that case fails instead of
            // starting combat.
            if (TabsAdapter.Mode is null)
            {
                Fail("The battle scene closed while starting.", null);
                yield break;
            }

            // The scheduler starts combat and the phase becomes Fighting before queued deployment
            // orders and hero possession are applied.
            Scheduler.StartCombat();
            Phase = BattlePhase.Fighting;
            ApplyQueuedDeploymentOrders();
            MaintainHeroPossession();
            Status = "";
            _lastCasualtyTime = 0f;
            if (IsTownVisit)
                Log("You walk into " + TownName + ".");
            else
                Log($"Battle on {MapName}: {Manifest.OnSide(Plan.PlayerSide).Count()} vs "
                    + $"{Manifest.Combatants.Count - Manifest.OnSide(Plan.PlayerSide).Count()} troops, {Plan.Config.Budget} active slots.");
        }

        /* What TABS' own start state looked like, for the failure message and the log. */
        string StartDiagnostics()
        {
            // Parts are added in turn, so if a read throws, the result still lists what was
            // gathered before it, followed by the failure text.
            var parts = new List<string>();
            try
            {
                BaseGameMode mode = TabsAdapter.Mode;
                if (mode is null) return "no game mode";
                parts.Add("state " + mode.GameStateManager.GameState);
                parts.Add("inputBlocked " + UIScreenInputBlocker.BlockInput);
                parts.Add("placementRoutine " + (mode.Brush?.IsRunningPlacementRoutine == true));
                // The sequencer's running flag is read by reflection from a BaseGameMode field. If
                // the field or its IsRunning property cannot be found, the part reads "?".
                object sequencer = AccessTools.Field(typeof(BaseGameMode), "m_enterPlacementStateSequencer")?.GetValue(mode);
                object running = sequencer == null ? null : AccessTools.Property(sequencer.GetType(), "IsRunning")?.GetValue(sequencer, null);
                parts.Add("placementSequencer " + (running ?? "?"));
                parts.Add("redLayout " + mode.TeamLayouts.TeamLayoutHasUnits(Team.Red));
                parts.Add("blueLayout " + mode.TeamLayouts.TeamLayoutHasUnits(Team.Blue));
                parts.Add("units " + _units.Count);
            }
            catch (Exception e)
            {
                parts.Add("diagnostics failed: " + e.Message);
            }
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Only each zone's id, side and direction pass to the scheduler.
        /// </summary>
        void RegisterZones()
            => Scheduler.SetZones(_zones.Select(z => new EntryZoneState { Id = z.Id, Side = z.Side, Direction = z.Direction }));

        /* In the town and the keep a man comes as a person, not in his battle kit. */
        UnitBlueprint BlueprintFor(Combatant c)
        {
            UnitBlueprint bp = _equipment.Get(c);
            return IsTownVisit || IsKeepBattle ? HeroEquipmentBlueprints.PersonOf(bp) : bp;
        }

        /* Who is here.  One Unit per combatant, whichever team TABS put it on. */
        readonly Dictionary<int, Unit> _units = new Dictionary<int, Unit>();

        /* Where the men stand, all found up front. */
        List<FieldZone> _zones = new List<FieldZone>();
        /// <summary>
        /// Cursors are keyed by zone id, with "-heavy" appended for mounted men, so mounted and
        /// other men fill separate rows of the same zone.
        /// </summary>
        readonly Dictionary<string, int> _zoneSlotCursor = new Dictionary<string, int>();

        readonly HashSet<int> _claimedSpots = new HashSet<int>();

        /* How far apart men stand, by how heavy they are: mounted 6 m, foot 3 m, the rest 2 m. */
        float Spacing(Combatant c)
            => c.Workload >= 3 ? 6f
             : c.Workload >= 1.5 ? 3f
             : 2f;

        UnityEngine.Vector3 NextSlot(FieldZone zone, Combatant c, bool reinforcement)
        {
            // Special battle kinds use their own slot layouts; the code below lays out open-field
            // ranks.
            if (IsSiegeBattle) return SiegeSlot(zone, c, reinforcement);
            if (IsKeepBattle) return KeepSlot(zone, c, reinforcement);
            if (IsTournament) return ArenaSlot(zone, c);
            if (IsTownVisit) return TownSlot(zone, c);
            // Workload 3 or more counts as mounted, the same threshold that gives the 6 m spacing.
            bool mounted = c.Workload >= 3;
            string key = zone.Id + (mounted ? "-heavy" : "");
            // Strength is the side's allowance, never below 10.
            int strength = Math.Max(10, c.Side == Plan.PlayerSide ? Plan.PlayerSideAllowance : Plan.EnemySideAllowance);

            // Mounted men ride four abreast. Others get ceil(sqrt(strength × 2.5)) per line,
            // clamped to 6–16. An allowance of 40 gives sqrt(100) = 10 per line. An allowance of 5
            // is raised to 10 and gives 5, which is raised to 6. An allowance of 200 gives
            // ceil(22.4) = 23, cut to 16.
            int perLine = mounted ? 4
                        : Math.Max(6, Math.Min(16, (int)Math.Ceiling(Math.Sqrt(strength * 2.5))));

            _zoneSlotCursor.TryGetValue(key, out int raw);
            // Reinforcements wrap into the first three lines: with 10 per line, a raw cursor of 47
            // becomes 47 % 30 = 17. The stored cursor is the wrapped value plus one, so later
            // reinforcements carry on from there, while opening placements keep counting upward.
            int cursor = reinforcement ? raw % (perLine * 3) : raw;

            float spacing = Spacing(c);
            /* Mounted men are held back behind the line, by as many rows as the side may field. */
            float depth = mounted ? 8f + (float)Math.Ceiling(strength / (double)perLine) * 2f : 0f;

            // With strength 40 and four to a mounted line, depth is 8 + ceil(40/4) × 2 = 28 m;
            // other men get depth 0. Only one slot is asked for, at the cursor.
            var candidates = ZoneFinder.Slots(zone, 1, spacing, cursor, perLine, depth);
            _zoneSlotCursor[key] = cursor + 1;
            // If ZoneFinder returns no slot, the man goes to the zone center pushed back by depth,
            // against the zone's facing.
            return candidates.Count > 0 ? candidates[0] : zone.Center - zone.Forward * depth;
        }

        /* Put one man down where he starts the battle, facing where he fights. */
        void PlaceInitial(SpawnRequest req)
        {
            Combatant c = Manifest.Get(req.CombatantId);
            UnitBlueprint bp = BlueprintFor(c);
            // A missing blueprint is reported to the scheduler and logged, and no placement is
            // attempted.
            if (bp == null)
            {
                Scheduler.OnSpawnFailed(c.Id, "blueprint missing");
                Log("No TABS unit for " + c.UnitId + ".");
                return;
            }

            // Each man starts in the first zone of his own side, at that zone's next slot.
            FieldZone zone = _zones.First(z => z.Side == c.Side);
            var pos = NextSlot(zone, c, false);
            UnityEngine.Quaternion rot = UnityEngine.Quaternion.LookRotation(zone.Forward);

            /* In the town a man takes the facing of his own spawn point. */
            if (IsTownVisit && TownSpawn(c, out UnityEngine.Vector3 to, out UnityEngine.Quaternion towards))
                rot = towards;

            /* Placement can fail; a failure is logged and the man reported as not spawned,
               except for an equipped hero, whose loss cancels the battle. */
            Unit unit = null;
            // RetainSpawned runs in finally, so it follows a successful placement, a null result
            // and a thrown exception alike.
            try { unit = TabsAdapter.Place(bp, TeamOf(c.Side), pos, rot); }
            catch (Exception e) { _plugin.Log.LogWarning("[battle] placement failed: " + e.Message); }
            finally { _equipment.RetainSpawned(c); }
            // This throw leaves PlaceInitial and reaches the catch in RunSteps, which turns it
            // into Fail with this message.
            if (unit == null && HeroEquipmentBlueprints.HasEquipment(c))
                    throw new InvalidOperationException("The equipped hero could not be placed. The battle has been cancelled.");
            if (unit == null) { Scheduler.OnSpawnFailed(c.Id, "placement failed"); return; }
            Bind(c, unit);
            // The opening placement is recorded with the zone's facing, even in a town, where the
            // unit itself was turned to its spawn point's facing.
            RememberOpeningPlacement(c, pos, UnityEngine.Quaternion.LookRotation(zone.Forward));
        }

        void Bind(Combatant c, Unit unit)
        {
            // A second Bind for the same combatant replaces the earlier unit. The scheduler hears
            // of the spawn only after the unit is recorded.
            _units[c.Id] = unit;
            Scheduler.OnSpawned(c.Id);
            BindBodies(c, unit);
        }
    }
}
