/*
 * Runs a campaign mode inside the game as one plugin component. Awake binds the settings, loads
 * content and mod additions, checks by reflection that every game member the patches touch exists,
 * and applies the Harmony patches only when nothing is missing. Each frame, Update sends control
 * to the intro, the running battle session or the campaign clock, followed by events and
 * autosaves. OnGUI draws whichever of these is active. Campaign, ActiveBattle, ActiveSlot,
 * ModeEntered and Notice are the shared state: launch methods fill ActiveBattle and start its Run
 * coroutine, and ReturnFromBattle clears it. Developer and practice tests swap in a disposable
 * campaign and keep the real one and its slot aside until RestoreDeveloperCampaign puts them back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.Services;
using Landfall.TABS.UnitPlacement;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Diagnostics;
using TabsBannerlord.Core.Persistence;
using TabsBannerlord.Core.Serialization;
using TabsBannerlord.Core.State;
using TabsBannerlord.MapPresentation;
using TabsBannerlord.SiegePresentation;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// One component instance holds all runtime state. Awake publishes it through Instance and
    /// OnDestroy clears it.
    /// </summary>
    [BepInPlugin(Guid, "TABS Bannerlord", Version)]
    public sealed class BannerlordPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same id serves as the BepInEx plugin id and the Harmony instance id, so UnpatchSelf
        /// in Awake and OnDestroy removes only patches made under this id.
        /// </summary>
        public const string Guid = "jdoe.tabsbannerlord";
        public const string Version = "0.1.0";

        internal static BannerlordPlugin Instance;

        /// <summary>
        /// Null when LoadContent threw, with ContentError holding the message. Enabled stays false
        /// whenever this is null.
        /// </summary>
        internal ContentDatabase Content;
        internal string ContentError = "";
        internal SaveSystem Saves;
        /// <summary>
        /// Empty while a disposable test campaign is active. SaveCampaign writes to "campaign" when
        /// handed an empty slot.
        /// </summary>
        internal string ActiveSlot = "";
        /// <summary>
        /// Filled by Require, RequireField and a failed PatchAll. Any entry at all keeps Awake from
        /// patching, and the list goes into the runtime audit and the log.
        /// </summary>
        internal readonly List<string> CompatibilityProblems = new List<string>();

        internal Campaign Campaign;
        /// <summary>
        /// Set by EnterMode and cleared by ExitMode. While false, Update, FixedUpdate and OnGUI
        /// skip all campaign and battle work.
        /// </summary>
        internal bool ModeEntered;
        /// <summary>
        /// Non-null from a successful launch until ReturnFromBattle or a failed launch clears it.
        /// While it is set, the campaign does not tick and the load, save-swap and new-campaign
        /// paths refuse.
        /// </summary>
        internal BattleSession ActiveBattle;
        /// <summary>
        /// The message shown to the player. Refusals overwrite it, and successful starts reset it
        /// to empty.
        /// </summary>
        internal string Notice = "";
        /// <summary>
        /// True only when patching succeeded and content loaded. While false, Update does nothing
        /// except install the menu button.
        /// </summary>
        internal bool Enabled;

        private Harmony _harmony;
        private GameObject _menuButton;
        /// <summary>
        /// The CanvasGroup that hides the menu. Null means nothing is hidden. The three fields
        /// after it hold the values it had before hiding, which RestoreMainMenu writes back.
        /// </summary>
        private CanvasGroup _hiddenMenu;
        private float _oldAlpha;
        private bool _oldInteractable;
        private bool _oldRaycasts;
        /// <summary>
        /// The unscaled time before which ScanMainMenu returns at once, which limits it to one
        /// search a second.
        /// </summary>
        private float _nextMenuScan;
        internal string PluginDir = "";
        /// <summary>
        /// Makes the content inventory and weapon dump run once, on the first frame the unit
        /// database reports ready.
        /// </summary>
        private bool _inventoryDone;
        internal ConfigEntry<int> CfgBudget;
        internal ConfigEntry<float> CfgUiScale;
        internal ConfigEntry<float> CfgCampaignPace;
        internal ConfigEntry<KeyCode> CfgSlowMotion;
        internal ConfigEntry<KeyCode> CfgRetreatAll;
        internal ConfigEntry<KeyCode> CfgPerfOverlay;
        internal ConfigEntry<bool> CfgHudCache;
        internal ConfigEntry<bool> CfgFastPhysics;
        /// <summary>
        /// Toggled by the performance overlay key during battles and handed to BattlePerf.Frame
        /// every frame.
        /// </summary>
        internal bool ShowPerfOverlay;
        internal ConfigEntry<KeyCode> CfgTalk;
        internal ConfigEntry<KeyCode> CfgReturnToHero;
        internal ConfigEntry<bool> CfgDeveloper;
        internal ConfigEntry<int> CfgPartyFigures;
        internal ConfigEntry<bool> CfgDeveloperTools;
        internal ConfigEntry<float> CfgMusicVolume;
        internal ConfigEntry<float> CfgUiSoundVolume;
        internal ConfigEntry<bool> CfgTutorialNeverAsk;
        private MusicPlayer _music;
        internal UiSoundPlayer UiAudio;
        internal IntroPlayer Intro;
        private bool _musicErrorLogged;
        /// <summary>
        /// Every EventSystem disabled by KeepInputForCampaign. RestoreInput re-enables each one
        /// that still exists and empties the list.
        /// </summary>
        private readonly List<EventSystem> _suspendedEvents = new List<EventSystem>();
        /// <summary>
        /// Id of the last pending Ironman encounter already autosaved, so each encounter is written
        /// once rather than on every frame it stays pending.
        /// </summary>
        private string _ironmanEncounterSaved = "";
        private CampaignUi _ui;
        /// <summary>
        /// Throttles the full EventSystem search to once a second. RestoreInput resets it to zero
        /// so that the next suspension searches at once.
        /// </summary>
        private float _nextEventScan;
        /// <summary>
        /// The campaign whose wardrobe and abilities were last imported. Update compares it with
        /// Campaign, so a loaded or swapped-in campaign is imported once the database is ready.
        /// </summary>
        private Campaign _wardrobeCampaign;
        /// <summary>
        /// True while any disposable test is in place of the real campaign, practice battles
        /// included.
        /// </summary>
        private bool _developerSiegeActive;
        /// <summary>
        /// True only for camp-only siege tests. It lets Update keep ticking the test campaign,
        /// which is otherwise frozen.
        /// </summary>
        private bool _developerSiegeCampaignTime;
        /// <summary>
        /// The real campaign and slot held aside during a test, restored by
        /// RestoreDeveloperCampaign.
        /// </summary>
        private Campaign _developerReturnCampaign;
        private string _developerReturnSlot = "";
        /// <summary>
        /// Shown in notices. IsDeveloperFieldTest also compares it exactly with "Battlefield test",
        /// so this text drives behaviour.
        /// </summary>
        internal string DeveloperTestLabel { get; private set; } = "Siege test";
        /// <summary>
        /// "siege" or "battle" during a tutorial practice and empty for developer tests. IsPractice
        /// and the tutorial signal both depend on it.
        /// </summary>
        private string _practiceKind = "";

        internal BepInEx.Logging.ManualLogSource Log { get { return Logger; } }
        /// <summary>
        /// Null until UpdateMusic has created the music player.
        /// </summary>
        internal UnityEngine.Audio.AudioMixerGroup MusicGroup
        {
            get { return _music == null ? null : _music.MusicGroup; }
        }

        /// <summary>
        /// Every config entry is bound before the guarded block, so the entries exist even when
        /// content loading or patching fails.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            useGUILayout = false;
            // GetDirectoryName returns null for a root or empty location, and then the BepInEx
            // plugin folder is used instead.
            PluginDir = Path.GetDirectoryName(typeof(BannerlordPlugin).Assembly.Location) ?? Paths.PluginPath;
            // Zero means no override. The developer tests pass the value on only when it is above
            // zero, and pass null otherwise.
            CfgBudget = Config.Bind("Battles", "ActiveUnitBudgetOverride", 0,
                "0 = use the campaign's own setting (chosen at New campaign). Set a value (e.g. 30, 100, 150) to override the combined active units for BOTH sides, for benchmarking or to test reinforcements.");
            CfgUiScale = Config.Bind("Interface", "UiScale", 1f,
                "Campaign interface scale (0.6 to 1). Larger configured values are capped to keep every panel on screen.");
            // BepInEx limits this to 0.05 to 2. Update clamps it again and replaces NaN or
            // infinity with 0.25 before using it.
            CfgCampaignPace = Config.Bind("Campaign", "MapTimeMultiplier", 0.25f,
                new ConfigDescription(
                    "Campaign map playback speed for every party and the campaign clock. 0.25 = quarter of the original pace; 1 = original pace. Fast-forward remains four times normal. Does not affect battles or distance travelled per campaign hour.",
                    new AcceptableValueRange<float>(0.05f, 2f)));
            CfgSlowMotion = Config.Bind("Battles", "SlowMotionKey", KeyCode.T, "Toggle slow motion during campaign battles (there is no tactical pause).");
            CfgRetreatAll = Config.Bind("Battles", "RetreatAllKey", KeyCode.Backspace, "Order your whole side to retreat.");
            CfgReturnToHero = Config.Bind("Battles", "ReturnToHeroKey", KeyCode.H, "Take control of your own hero again after controlling another soldier.");
            CfgFastPhysics = Config.Bind("Battles", "FastPhysicsQueries", true,
                "While a campaign battle is fought, turn off Unity's per-query transform sync (TABS leaves it on). Much faster with fliers (vampires, Valkyries) and spinning weapons; turn off if physics ever looks wrong in battles.");
            CfgHudCache = Config.Bind("Battles", "CacheBattleHud", true,
                "Draw the battle HUD's boards from an image refreshed twice a second instead of every frame (much faster). Turn off if the HUD ever looks wrong.");
            CfgPerfOverlay = Config.Bind("Battles", "PerformanceOverlayKey", KeyCode.BackQuote, "Show or hide the battle performance overlay (frame time by part; the same report goes to the log every 20 seconds).");
            CfgTalk = Config.Bind("Towns", "TalkKey", KeyCode.F, "Talk to the person in front of you while walking round a town or castle.");
            CfgPartyFigures = Config.Bind("Interface", "MapPartyFigures", 16, "How many other parties walk the campaign map as figures (the nearest to the middle of the view); 0 shows markers only.");
            CfgDeveloper = Config.Bind("Developer", "ShowInspector", false, "Show the AI/encounter inspector button on the campaign map.");
            CfgDeveloperTools = Config.Bind("Developer", "EnableTools", false, "Enable the developer tools screen (F8) and disposable siege tests. Siege tests never overwrite campaign saves.");
            CfgMusicVolume = Config.Bind("Audio", "MusicVolume", 0.8f,
                new ConfigDescription("Volume of the mod's own music on the campaign map and in its battles (0 = silent). TABS's own music volume setting applies on top. TABS's music is muted while the Bannerlord mode is open.",
                    new AcceptableValueRange<float>(0f, 1f)));
            CfgUiSoundVolume = Config.Bind("Audio", "UiSoundVolume", 0.8f,
                new ConfigDescription("Volume of the campaign interface's sound effects: button clicks, confirmations, refusals and panels opening or closing (0 = silent). TABS's own volume settings apply on top.",
                    new AcceptableValueRange<float>(0f, 1f)));
            CfgTutorialNeverAsk = Config.Bind("Tutorial", "NeverAsk", false,
                "Don't ask about the tutorial when a new campaign begins. It can still be started from the Escape menu or the start screen.");
            try
            {
                // Saves live under the BepInEx config folder, beside the runtime audit written
                // below.
                Saves = new SaveSystem(Path.Combine(Path.Combine(Paths.ConfigPath, "TabsBannerlord"), "saves"));
                // Content is loaded before the checks, so a failed load leaves Enabled false even
                // when every game member is found.
                LoadContent();
                RunCompatibilityChecks();
                if (CompatibilityProblems.Count == 0)
                {
                    _harmony = new Harmony(Guid);
                    // If patching throws partway, UnpatchSelf removes whatever was already
                    // applied, so the game never runs with only some patches in place.
                    try { _harmony.PatchAll(typeof(BannerlordPlugin).Assembly); Enabled = Content != null; }
                    catch (Exception exception) { CompatibilityProblems.Add("Harmony patching failed: " + exception.Message); _harmony.UnpatchSelf(); Enabled = false; }
                }
                // The audit is written in every outcome, including when the plugin stays disabled,
                // so compatibility problems are recorded on disk.
                WriteRuntimeAudit();
                Logger.LogInfo("TABS Bannerlord " + Version
                    + " loaded. Enabled=" + Enabled
                    + ". Content=" + (Content == null ? "missing: " + ContentError : Content.Pack.Id + " v" + Content.Pack.Version)
                    + ". Saves: " + Saves.Directory);
                foreach (string problem in CompatibilityProblems) Logger.LogError("Compatibility: " + problem);
            }
            catch (Exception exception)
            {
                // Any other failure in setup leaves the plugin disabled with the message recorded.
                // Update still installs the menu button in this state but does nothing else.
                Enabled = false;
                CompatibilityProblems.Add(exception.Message);
                Logger.LogError(exception);
            }
        }

        /// <summary>
        /// Reads every JSON file in the content folder together with mod additions, then points the
        /// map and siege geometry at mod-supplied models. Any exception, including a missing
        /// folder, leaves Content null.
        /// </summary>
        private void LoadContent()
        {
            string contentDir = Path.Combine(PluginDir, "content");
            try
            {
                // Ask every installed mod for what it wants to add before content is read, so
                // its own files are part of this campaign's content hash and save compatibility.
                ModRegistry.Discover(Logger.LogInfo);

                // Files are keyed by file name with ordinal comparison, so names that differ only
                // in letter case count as different files.
                Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (string path in Directory.GetFiles(contentDir, "*.json"))
                    files[Path.GetFileName(path)] = File.ReadAllText(path, System.Text.Encoding.UTF8);
                List<ModLoadResult> results;
                // Each mod gets its own result. A mod whose content fails is left out and logged,
                // and loading continues with the rest.
                Content = ContentDatabase.LoadWithMods(files, ModRegistry.Content(), out results);
                ModRegistry.ContentResults(results);
                foreach (ModLoadResult result in results)
                    if (result.Loaded) Logger.LogInfo("[mods] content of " + result.Id + " loaded.");
                    else Logger.LogError("[mods] content of " + result.Id + " left out: " + result.Error);

                // Assets are read only after content loaded. The static hooks on Campaign and the
                // two geometry classes are then set to answer from the mod registry.
                ModRegistry.ReadAssets(message => Logger.LogWarning(message));
                Campaign.BattleSceneAvailable = ModRegistry.HasModel;
                CampaignMapGeometry.ModelOverride = parts => ModRegistry.Model(parts);
                SiegeBattleGeometry.ModelOverride = parts => ModRegistry.Model(parts);
            }
            catch (Exception exception)
            {
                // Null content is the signal Awake uses to keep Enabled false, and ContentError
                // carries the reason into the startup log.
                Content = null;
                ContentError = exception.Message;
                Logger.LogError("Campaign content failed to load from " + contentDir + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Checks every game method and field the patches and reflection rely on. Each miss adds
        /// its own entry instead of stopping, so one run lists everything absent from the installed
        /// game.
        /// </summary>
        private void RunCompatibilityChecks()
        {
            Type game = typeof(BaseGameMode);
            Require(game, "DecideWinner"); Require(game, "StartGame"); Require(game, "UpdateForEnterExitBattle"); Require(game, "PlacementStateUpdate"); Require(game, "OnWinnerDecided");
            Require(typeof(GameStateManager), "EnterBattleState"); Require(typeof(PlacementUI), "StartBattle"); Require(typeof(TimeService), "Pause"); Require(typeof(TimeService), "SetState", typeof(float), typeof(float), typeof(bool));
            Require(typeof(CameraAbilityPossess), "EnterUnit"); Require(typeof(CameraAbilityPossess), "ExitUnit");
            Require(typeof(HealthHandler), "TakeDamage", typeof(float), typeof(Vector3), typeof(Unit), typeof(DamageType)); Require(typeof(HealthHandler), "Die", typeof(Unit)); RequireField(typeof(HealthHandler), "unit");
            Require(typeof(WeaponHandler), "Attack");
            Require(typeof(ConditionalEvent), "CheckConditionsUpdate"); Require(typeof(ConditionalEvent), "CheckConditions");
            Require(typeof(ProjectileHit), "Hit");
            Require(typeof(Landfall.TABS.AI.UnitAPI), "SetLookDirection"); Require(typeof(Landfall.TABS.AI.UnitAPI), "SetMovementSpeed");
            Require(typeof(UnitPlacementBrush), "PlaceUnitInternal"); Require(typeof(UnitPlacementBrush), "RemoveUnitInternal"); Require(typeof(UnitPlacementBrush), "ShouldUpdate", typeof(bool)); Require(typeof(UnitPlacementBrush), "Update");
            RequireField(typeof(UnitPlacementBrush), "m_shouldUpdate");
            Require(typeof(SandboxPlacementCamera), "AllowMovement", typeof(bool));
            RequireField(typeof(SandboxPlacementCamera), "m_AllowMovement"); RequireField(typeof(SandboxPlacementCamera), "m_cameraMovement"); RequireField(typeof(SandboxPlacementCamera), "m_PlacementCameraForce");
            Require(typeof(CameraMovement), "ApplyVelocityRaw", typeof(Vector3));
            RequireField(typeof(BaseGameMode), "PlacementUI");
            Require(typeof(Landfall.TABS.Budget.BattleBudget), "GetBudget", typeof(Team)); Require(typeof(Landfall.TABS.Budget.BattleBudget), "SetBudget", typeof(Team), typeof(int));
            Require(typeof(UnitBlueprint), "Spawn", typeof(Vector3), typeof(Quaternion), typeof(Team), typeof(float), typeof(TFBGames.UnitPoolInfo?));
            Require(typeof(UnitSpawner), "Spawn");
            Require(typeof(TransferPossession), "Transfer", typeof(GameObject));
            Require(typeof(CopySelf), "DoEffect"); Require(typeof(MeleeWeaponCopySelf), "DoEffect", typeof(Transform), typeof(Collision)); Require(typeof(MeleeWeaponCopySelf), "OnSpawnedUnit", typeof(Unit), typeof(GameObject), typeof(Vector3), typeof(bool));
            Require(typeof(TeamHolder), "AddTeamHolder", typeof(GameObject), typeof(Unit), typeof(TeamHolder)); Require(typeof(TeamHolder), "AddTeamHolder", typeof(GameObject), typeof(GameObject));
            Require(typeof(TeamHolder), "InitializeOnSpawn"); Require(typeof(TeamHolder), "Release");
            Require(typeof(RangeWeapon), "SetTeamHolder", typeof(GameObject), typeof(Rigidbody));
            Require(typeof(ProjectileHit), "Spawn", typeof(ObjectToSpawn), typeof(HitData)); Require(typeof(ProjectileHit), "ResetTeam");
            RequireField(typeof(ProjectileHit), "teamHolder"); RequireField(typeof(TeamHolder), "rootTeam"); RequireField(typeof(UnitSpawner), "rootUnit"); RequireField(typeof(UnitSpawner), "teamHolder"); RequireField(typeof(CopySelf), "done"); RequireField(typeof(Unit), "spawnedObjects"); RequireField(typeof(RiderHolder), "riders"); RequireField(typeof(TeamHolder), "spawner");
            Require(typeof(TABSSceneManager), "LoadMap");
            RequireField(typeof(Unit), "dead"); RequireField(typeof(Unit), "api"); RequireField(typeof(DataHandler), "health"); RequireField(typeof(DataHandler), "allRigs"); RequireField(typeof(DataHandler), "mainRig"); RequireField(typeof(DataHandler), "cantFallForSeconds");
            Require(typeof(Landfall.TABS.AI.UnitAPI), "SetLookDirection", typeof(Vector3), typeof(bool)); Require(typeof(Landfall.TABS.AI.UnitAPI), "SetMovementSpeed", typeof(float), typeof(bool));
        }

        /// <summary>
        /// With no argument types, any overload with the name is enough. With types given, only
        /// that exact parameter list counts.
        /// </summary>
        private void Require(Type type, string name, params Type[] args)
        {
            bool exists = args.Length == 0 ? AccessTools.Method(type, name) != null : AccessTools.Method(type, name, args) != null;
            if (!exists) CompatibilityProblems.Add("Missing " + type.Name + "." + name);
        }

        /// <summary>
        /// Accepts either a field or a property with the name, so a member that changes between the
        /// two still passes.
        /// </summary>
        private void RequireField(Type type, string name)
        {
            if (AccessTools.Field(type, name) == null && AccessTools.Property(type, name) == null)
                CompatibilityProblems.Add("Missing " + type.Name + "." + name);
        }

        /// <summary>
        /// Runs at physics rate only while a campaign battle is live. An exception goes to the
        /// session's Crash handler instead of escaping Unity's loop, and the step is timed as
        /// PhysicsStep.
        /// </summary>
        private void FixedUpdate()
        {
            if (!Enabled || !ModeEntered || ActiveBattle == null) return;
            long started = BattlePerf.Start();
            try { ActiveBattle.FixedUpdate(); }
            catch (Exception exception) { ActiveBattle.Crash(exception); }
            BattlePerf.Stop(BattlePerf.Part.PhysicsStep, started);
        }

        /// <summary>
        /// Per-frame dispatcher. The intro blocks everything after it, and a live battle returns
        /// before the campaign clock, so at most one of the intro, battle or campaign-tick paths
        /// runs in a frame.
        /// </summary>
        private void Update()
        {
            if (!Enabled) { ScanMainMenu(); return; }
            ScanMainMenu();
            Modding.BannerlordApi.Tick();
            UpdateMusic();
            if (!_inventoryDone && TabsAdapter.DatabaseReady)
            {
                _inventoryDone = true;
                try { ContentInventory.Export(this); }
                catch (Exception exception) { Logger.LogWarning("Content inventory failed: " + exception.Message); }
                // The dump is rewritten on every start when developer tools are on, and otherwise
                // only when the file is absent.
                if (CfgDeveloperTools.Value || !File.Exists(Path.Combine(Paths.BepInExRootPath, "TabsBannerlord-weapon-dump.txt")))
                    WeaponPrefabDump.Write(id => Content?.Units.FirstOrDefault(u => u.Id == id)?.TabsUnitId);
            }
            if (Campaign != null && _wardrobeCampaign != Campaign && TabsAdapter.DatabaseReady) ImportWardrobe(Campaign);
            // A finished intro is dropped before the check below, so the frame it ends already
            // runs the normal path.
            if (Intro != null && Intro.Finished) Intro = null;
            if (Intro != null)
            {
                // Input stays suspended during the intro only when the mode is open. An intro
                // playing outside the mode leaves the game's input alone.
                if (ModeEntered) KeepInputForCampaign();
                Intro.Update();
                return;
            }
            // New intros are polled only outside battles and while the look sheet is not running.
            // If one starts, the rest of this frame is skipped.
            if (ActiveBattle == null && !LookSheet.Running) Intro = IntroPlayer.Poll(this);
            if (Intro != null) return;
            // Only campaign-map frames count for PerfMonitor, and BattlePerf gets the session only
            // while the mode is open.
            PerfMonitor.Frame(ModeEntered && ActiveBattle == null && Campaign != null && Ui.Screen == UiScreen.Map, Logger);
            BattlePerf.Frame(ModeEntered ? ActiveBattle : null, ShowPerfOverlay, Logger);
            // Called every frame with the current condition, so fast physics switches off as soon
            // as fighting ends or a town visit begins.
            FastPhysics.Update(CfgFastPhysics.Value && ModeEntered && ActiveBattle != null
                && ActiveBattle.Phase == BattlePhase.Fighting && !ActiveBattle.IsTownVisit);
            LookSheet.Poll(this);
            LookStarters.Poll(this);
            if (!ModeEntered) return;
            KeepInputForCampaign();

            // During a battle the campaign never ticks. Session update, the overlay toggle and
            // battle keys all share one guard that sends failures to Crash.
            if (ActiveBattle != null)
            {
                try
                {
                    long battleUpdate = BattlePerf.Start();
                    ActiveBattle.Update();
                    BattlePerf.Stop(BattlePerf.Part.BattleUpdate, battleUpdate);
                    if (Input.GetKeyDown(CfgPerfOverlay.Value)) ShowPerfOverlay = !ShowPerfOverlay;
                    UpdateBattleInput();
                }
                catch (Exception exception) { ActiveBattle.Crash(exception); }
                return;
            }

            // The game-settings and developer screens take the frame themselves, which also leaves
            // the campaign clock paused while they are open.
            if (Ui.Screen == UiScreen.GameSettings) { Ui.UpdateGameSettings(); return; }
            if (Ui.Screen == UiScreen.Developer) { Ui.UpdateDeveloperSkip(); return; }
            RecoverStrandedEncounter();
            // A disposable test freezes campaign time unless it is a camp-only siege.
            if (IsDeveloperSiege && !_developerSiegeCampaignTime) return;
            if (Campaign != null)
            {
                float configuredPace = CfgCampaignPace.Value;
                if (float.IsNaN(configuredPace) || float.IsInfinity(configuredPace)) configuredPace = 0.25f;
                long simulationStarted = PerfMonitor.Start();
                // Real seconds are scaled by the pace. At 0.25 a 0.016 s frame advances 0.004 s of
                // campaign time, and a configured 5 is clamped to 2. The modal flag lets the
                // campaign treat an open dialog differently.
                Campaign.Tick(Time.unscaledDeltaTime * Mathf.Clamp(configuredPace, 0.05f, 2f), Ui.IsModalOpen);
                PerfMonitor.Stop(PerfMonitor.Part.Simulation, simulationStarted);
                // Events are drained into notifications and autosaves run only after the tick that
                // produced them.
                HandleCampaignEvents();
                MaybeAutosave();
            }
        }

        /// <summary>
        /// Picks a music scene from the mode and battle phase, then feeds the cue to the lazily
        /// created music and UI sound players. Outside the mode the scene stays None.
        /// </summary>
        private void UpdateMusic()
        {
            try
            {
                if (_music == null) _music = new MusicPlayer(this, Path.Combine(PluginDir, "music"));
                MusicScene scene = MusicScene.None;
                bool battleOver = false, battleWon = false;
                BattleSession session = ActiveBattle;
                if (ModeEntered && session == null)
                {
                    scene = MusicScene.CampaignMap;
                }
                else if (ModeEntered && session.IsTownVisit)
                {
                    // A town visit plays the preparation cue while loading and the town cue
                    // afterwards.
                    scene = session.Phase == BattlePhase.Loading ? MusicScene.BattlePreparation : MusicScene.Town;
                }
                else if (ModeEntered)
                {
                    // Set for sieges and keep battles in every phase, not only at results. A siege
                    // at Results whose commit succeeded plays VictoryArea with battleWon taken
                    // from the report.
                    battleOver = session.IsSiegeBattle || session.IsKeepBattle;
                    switch (session.Phase)
                    {
                        case BattlePhase.Loading: scene = MusicScene.BattlePreparation; break;
                        case BattlePhase.Placing:
                        case BattlePhase.Deploying:
                        case BattlePhase.Fighting:
                            scene = session.IsTournament ? MusicScene.Tournament : MusicScene.Battle; break;
                        case BattlePhase.Results:
                            scene = session.Commit != null && session.Commit.Success ? MusicScene.VictoryArea : MusicScene.DefeatAftermath;
                            battleWon = session.Commit != null && session.Commit.Report != null && session.Commit.Report.PlayerWon; break;
                        default: scene = MusicScene.DefeatAftermath; break;
                    }
                }
                // A running intro overrides every scene with the overture.
                MusicCue cue = Intro != null ? MusicCue.Overture : MusicCues.Choose(scene, battleOver, battleWon);
                _music.Update(cue, ModeEntered, CfgMusicVolume.Value);
                if (UiAudio == null) UiAudio = new UiSoundPlayer(this, Path.Combine(PluginDir, "sounds"));
                UiAudio.Update(ModeEntered, CfgUiSoundVolume.Value, _music.MusicGroup);
            }
            catch (Exception exception)
            {
                // Only the first failure is logged. Later exceptions are swallowed silently so a
                // broken audio setup cannot flood the log each frame.
                if (!_musicErrorLogged) { _musicErrorLogged = true; Logger.LogWarning("[music] " + exception); }
            }
        }

        /// <summary>
        /// Unity calls this once per GUI event, several times a frame. The import drawer always
        /// draws, and a playing intro draws alone.
        /// </summary>
        private void OnGUI()
        {
            UnitCreatorImport.Draw(this);
            if (Intro != null) { Intro.OnGUI(); return; }
            if (!ModeEntered) return;
            long interfaceStarted = PerfMonitor.Start();
            long battleInterface = BattlePerf.Start();
            bool repaint = Event.current.type == EventType.Repaint;
            Ui.Draw();
            PerfMonitor.Stop(PerfMonitor.Part.Interface, interfaceStarted);
            // The same start stamp is stopped twice: once as the interface total, and once filed
            // as paint or layout depending on the event type.
            BattlePerf.Stop(BattlePerf.Part.Interface, battleInterface);
            BattlePerf.Stop(repaint ? BattlePerf.Part.InterfacePaint : BattlePerf.Part.InterfaceLayout, battleInterface);
        }

        /// <summary>
        /// Shutdown order: fast physics off, a final autosave only for a real campaign outside
        /// battle, battle equipment released, audio disposed, input and menu restored, then patches
        /// removed. Each risky step has its own guard so one failure does not skip the rest.
        /// </summary>
        private void OnDestroy()
        {
            FastPhysics.Update(false);
            try { if (!IsDeveloperSiege && Campaign != null && ActiveBattle == null) SaveCampaign(ActiveSlot, SaveKind.Autosave, "game closed"); } catch (Exception) { }
            try { if (ActiveBattle != null) ActiveBattle.ReleaseEquipment(); } catch (Exception exception) { Logger.LogWarning("[battle] equipment cleanup: " + exception.Message); }
            try { if (Intro != null) Intro.Dispose(); } catch (Exception) { }
            try { if (_music != null) _music.Dispose(); if (UiAudio != null) UiAudio.Dispose(); } catch (Exception exception) { Logger.LogWarning("[music] cleanup: " + exception.Message); }
            RestoreInput();
            RestoreMainMenu();
            if (_ui != null) _ui.Dispose();
            if (_menuButton != null) Destroy(_menuButton);
            if (_harmony != null) _harmony.UnpatchSelf();
            Instance = null;
        }

        /// <summary>
        /// Created on first access. ExitMode and OnDestroy read _ui directly so they do not create
        /// an interface just to dispose of it.
        /// </summary>
        internal CampaignUi Ui { get { return _ui ?? (_ui = new CampaignUi(this)); } }

        /// <summary>
        /// Clones the game's campaign button into the main menu once a second until a clone exists.
        /// Reuses a clone already in the group under the expected name instead of adding a second.
        /// </summary>
        private void ScanMainMenu()
        {
            if (Time.unscaledTime < _nextMenuScan) return;
            _nextMenuScan = Time.unscaledTime + 1f;
            if (!TABSSceneManager.IsInMainMenuScene() || _menuButton != null) return;

            GameObject source = GameObject.Find("Canvas/TitleSafe/SafeSpace/Main/Group/CampaignButton");
            // Fallback when the fixed path fails. FindObjectsOfTypeAll also returns inactive
            // objects and assets, so the valid-scene filter keeps only buttons that are in a
            // loaded scene.
            if (source == null)
                source = Resources.FindObjectsOfTypeAll<Button>()
                    .Where(x => x.gameObject.scene.IsValid() && x.name == "CampaignButton")
                    .Select(x => x.gameObject).FirstOrDefault();
            if (source == null) return;

            Transform group = source.transform.parent;
            Transform existing = group.Find("TabsBannerlordButton");
            if (existing != null) { _menuButton = existing.gameObject; return; }

            _menuButton = Instantiate(source, group);
            _menuButton.name = "TabsBannerlordButton";
            _menuButton.transform.SetSiblingIndex(source.transform.GetSiblingIndex() + 1);
            var button = _menuButton.GetComponent<Button>();
            // The clone's click event is replaced rather than added to, so the copied campaign
            // listeners do not fire alongside EnterMode.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(EnterMode);
            button.interactable = true;
            // The localisation flag and id are changed on every LocalizeText, and then every text
            // object is given the fixed label.
            foreach (LocalizeText text in _menuButton.GetComponentsInChildren<LocalizeText>(true))
            { text.Localized = false; text.LocaleID = "BANNERLORD"; }
            foreach (TMPro.TextMeshProUGUI text in _menuButton.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true))
                text.text = "BANNERLORD";
            _menuButton.SetActive(true);
            if (MainMenuButtons.Instance != null)
            {
                // The private navigation rebuild is called through reflection, and the step is
                // skipped if the method is not found.
                MethodInfo rebuild = typeof(MainMenuButtons).GetMethod("RebuildNavigation", BindingFlags.Instance | BindingFlags.NonPublic);
                if (rebuild != null) rebuild.Invoke(MainMenuButtons.Instance, null);
            }
            // Forces the group layout now so the clone is positioned in this frame rather than the
            // next.
            LayoutRebuilder.ForceRebuildLayoutImmediate(group as RectTransform);
            Logger.LogInfo("Bannerlord main-menu button installed.");
        }

        internal void EnterMode()
        {
            ModeEntered = true;
            HideMainMenu();
            Ui.OpenStartScreen();
        }

        /// <summary>
        /// Refused during a battle. A disposable test returns to the real campaign instead of
        /// leaving the mode. Otherwise the campaign is autosaved, and the game's menu and input are
        /// handed back.
        /// </summary>
        internal void ExitMode()
        {
            if (ActiveBattle != null) return;
            if (IsDeveloperSiege) { ReturnFromDeveloperSiege(); return; }
            if (Campaign != null) SaveCampaign(ActiveSlot, SaveKind.Autosave, "left the campaign");
            if (_ui != null) _ui.SuspendMap();
            ModeEntered = false; Campaign = null; RestoreInput(); RestoreMainMenu();
            if (!TABSSceneManager.IsInMainMenuScene()) TABSSceneManager.LoadMainMenu();
        }

        /// <summary>
        /// Does nothing without the button or when already hidden, so the saved values are never
        /// replaced by the hidden ones. The menu group gets a CanvasGroup if it has none.
        /// </summary>
        private void HideMainMenu()
        {
            if (_menuButton == null || _hiddenMenu != null) return;
            GameObject group = _menuButton.transform.parent.gameObject;
            _hiddenMenu = group.GetComponent<CanvasGroup>() ?? group.AddComponent<CanvasGroup>();
            _oldAlpha = _hiddenMenu.alpha; _oldInteractable = _hiddenMenu.interactable; _oldRaycasts = _hiddenMenu.blocksRaycasts;
            _hiddenMenu.alpha = 0f; _hiddenMenu.interactable = false; _hiddenMenu.blocksRaycasts = false;
        }

        /// <summary>
        /// Safe to call repeatedly. After the first call _hiddenMenu is null and nothing is
        /// written.
        /// </summary>
        private void RestoreMainMenu()
        {
            if (_hiddenMenu != null) { _hiddenMenu.alpha = _oldAlpha; _hiddenMenu.interactable = _oldInteractable; _hiddenMenu.blocksRaycasts = _oldRaycasts; }
            _hiddenMenu = null;
        }

        /// <summary>
        /// Keeps the game's UI from taking clicks while campaign screens are shown. While fighting,
        /// or on the game-settings screen, input is handed back instead.
        /// </summary>
        private void KeepInputForCampaign()
        {
            if (ActiveBattle != null && ActiveBattle.Phase == BattlePhase.Fighting) { RestoreInput(); return; }
            if (Ui.Screen == UiScreen.GameSettings) { RestoreInput(); Cursor.lockState = CursorLockMode.None; Cursor.visible = true; return; }
            // Disabling the current EventSystem may make another one current, so the loop keeps
            // going until the current one stays the same or none is left, capped at eight passes.
            for (int safety = 0;
                 safety < 8 && EventSystem.current != null && EventSystem.current.enabled;
                 safety++)
            {
                EventSystem current = EventSystem.current;
                _suspendedEvents.Add(current);
                current.enabled = false;
                if (EventSystem.current == current) break;
            }
            // Once a second every enabled EventSystem is also disabled, catching ones created
            // after the loop above, for example by a scene load.
            if (Time.unscaledTime >= _nextEventScan)
            {
                _nextEventScan = Time.unscaledTime + 1f;
                foreach (EventSystem events in FindObjectsOfType<EventSystem>())
                    if (events.enabled) { _suspendedEvents.Add(events); events.enabled = false; }
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Rehides the menu when a scene load or RestoreMainMenu has left it visible in the
            // main menu scene.
            if (TABSSceneManager.IsInMainMenuScene() && _hiddenMenu == null) HideMainMenu();
        }

        private void RestoreInput()
        {
            _nextEventScan = 0f;
            foreach (EventSystem events in _suspendedEvents)
                if (events != null) events.enabled = true;
            _suspendedEvents.Clear();
        }

        /// <summary>
        /// Appends -2, -3 and so on to the sanitised stem until no file with that name exists. With
        /// "hero" and "hero-2" taken, it returns "hero-3".
        /// </summary>
        internal string NewCampaignSlot(string stem)
        {
            string slot = SaveSystem.SanitizeSlot(stem);
            string candidate = slot;
            int number = 2;
            while (NewCampaignSlotExists(candidate)) candidate = slot + "-" + number++;
            return candidate;
        }

        /// <summary>
        /// A slot counts as taken if the save itself or its .bak, .gen or .tmp companion exists as
        /// a file or a directory.
        /// </summary>
        private bool NewCampaignSlotExists(string slot)
        {
            string path = Saves.PathFor(slot);
            foreach (string file in new[] { path, path + ".bak", path + ".gen", path + ".tmp" })
                if (File.Exists(file) || Directory.Exists(file)) return true;
            return false;
        }

        /// <summary>
        /// Validates, builds, dresses and checks a new campaign, then saves it to a fresh slot.
        /// Campaign and ActiveSlot are set only after that first save succeeds, so every refusal
        /// leaves the previous state in place.
        /// </summary>
        internal void StartNewCampaign(NewCampaignOptions options, string slot)
        {
            if (IsDeveloperSiege || ActiveBattle != null)
            {
                Notice = "Finish the battle and leave the siege test before creating a campaign.";
                return;
            }
            List<string> problems = CampaignFactory.ValidateOptions(Content, options);
            if (problems.Count > 0) { Notice = string.Join(" ", problems); return; }
            try
            {
                Campaign campaign = CampaignFactory.Create(Content, options);
                UnitDef archetype = Content.Units.Get(campaign.State.PlayerHero.UnitId);
                // The hero's unit must resolve to a game blueprint, which needs the unit database
                // to be loaded.
                if (!TabsAdapter.DatabaseReady || archetype == null || TabsAdapter.Blueprint(archetype.TabsUnitId) == null)
                {
                    Notice = "This character's TABS archetype is unavailable. Choose another archetype or wait for the unit database to finish loading.";
                    return;
                }
                ImportWardrobe(campaign);
                // Looks that fail to apply are only logged, and the campaign still starts.
                CommandResult dress = campaign.ApplyCreationLooks(options.Looks);
                if (!dress.Ok) Logger.LogWarning("[wardrobe] creator looks not applied: " + dress.Message);
                else if (dress.Message.Length > 0) Logger.LogInfo("[wardrobe] " + dress.Message);
                List<string> invalid = InvariantChecker.Check(campaign);
                if (invalid.Count > 0)
                {
                    // At most three invariant problems are shown, to keep the notice short.
                    Notice = "This character could not start a valid campaign: " + string.Join(" ", invalid.Take(3));
                    return;
                }
                slot = SaveSystem.SanitizeSlot(slot);
                // The slot is checked again here because files could have appeared since
                // NewCampaignSlot chose it.
                if (NewCampaignSlotExists(slot))
                { Notice = "That save slot is already in use. Begin again to choose a fresh slot."; return; }
                var result = Saves.Save(campaign.State, slot, SaveKind.Manual, "new campaign");
                if (!result.Success) { Notice = result.Error; return; }
                Campaign = campaign; ActiveSlot = slot; Notice = "";
                Ui.OpenMap();
                // The intro starts over the freshly opened map, and the tutorial question waits
                // until it ends.
                Intro = IntroPlayer.Play(this, campaign, null);
                Ui.AskTutorialAfterIntro = true;
            }
            catch (Exception exception)
            { Logger.LogError("Character creation failed: " + exception); Notice = "Could not create this character: " + exception.Message; }
        }

        /// <summary>
        /// _wardrobeCampaign is set before anything can fail, so a failed read is not retried every
        /// frame by Update. Clothing and abilities are imported in separate guards, so one failing
        /// does not block the other.
        /// </summary>
        private void ImportWardrobe(Campaign c)
        {
            _wardrobeCampaign = c;
            try
            {
                WardrobeCatalogue catalogue = WardrobeCatalogueReader.Read(Content);
                int added = c.ImportWardrobe(catalogue);
                Logger.LogInfo("[wardrobe] " + catalogue.Pieces.Count + " TABS clothing pieces (" + added + " new to this campaign); "
                    + catalogue.UnitPieces.Count + " campaign troops' outfits read.");
            }
            catch (Exception exception)
            {
                Logger.LogWarning("[wardrobe] could not read the game's clothing: " + exception.Message);
            }
            try
            {
                var abilities = AbilityCatalogueReader.Read();
                int added = c.ImportAbilities(abilities);
                Logger.LogInfo("[abilities] " + abilities.Count + " TABS special abilities (" + added + " new to this campaign); "
                    + c.ActiveTournaments.Count() + " tournaments announced.");
            }
            catch (Exception exception)
            {
                Logger.LogWarning("[abilities] could not read the game's special abilities: " + exception.Message);
                // When abilities cannot be read, tournaments are still ensured, which the
                // successful path only reports on.
                try { c.EnsureTournaments(); }
                catch (Exception inner) { Logger.LogWarning("[tournaments] " + inner.Message); }
            }
        }

        internal bool LoadCampaign(string slot)
        {
            if (IsDeveloperSiege || ActiveBattle != null)
            {
                Notice = "Finish the battle and leave the siege test before loading a campaign.";
                return false;
            }
            // Ironman has one slot and no way out but the button, so the run in hand is put
            // on disk before anything is read. If that fails nothing is loaded, and the
            // failure is said aloud instead of losing what has been played since.
            if (Campaign != null && Campaign.IsIronman)
            {
                WriteResult safety = SaveCampaign(ActiveSlot, SaveKind.Autosave, "before loading");
                if (!safety.Success)
                {
                    Notice = "Ironman: this campaign could not be saved, so nothing was loaded. " + safety.Error;
                    return false;
                }
            }
            LoadResult loaded = Saves.Load(slot, Content);
            if (!loaded.Success) { Notice = loaded.Error; return false; }
            // A loaded game recovers any encounter the save was left in, then starts paused. The
            // slot comes from the save header when it has one, and falls back to the requested
            // name.
            Campaign campaign = new Campaign(Content, loaded.State);
            campaign.RecoverPlayerEncounter("the game closed during the battle");
            campaign.ForcePause("Loaded");
            Campaign = campaign;
            ActiveSlot = loaded.Header?.Slot ?? slot;
            Notice = string.Join(" ", loaded.Notices);
            // Invariant problems after a load are logged only and do not stop the campaign from
            // opening.
            foreach (var problem in InvariantChecker.Check(campaign)) Logger.LogWarning("Invariant after load: " + problem);
            Ui.OpenMap();
            return true;
        }

        /// <summary>
        /// Refuses for disposable tests and when no campaign exists. Invariant problems are logged
        /// but never block the write, and a failure is both logged and shown in Notice.
        /// </summary>
        internal WriteResult SaveCampaign(string slot, SaveKind kind, string description)
        {
            if (IsDeveloperSiege) return new WriteResult { Error = "Developer battle tests are disposable and cannot be saved." };
            if (Campaign == null) return new WriteResult { Error = "No campaign" };
            foreach (var problem in InvariantChecker.Check(Campaign)) Logger.LogWarning("Invariant before save: " + problem);
            WriteResult result = Saves.Save(Campaign.State, string.IsNullOrEmpty(slot) ? "campaign" : slot, kind, description);
            if (!result.Success) { Notice = result.Error; Logger.LogError(result.Error); }
            return result;
        }

        /// <summary>
        /// Called only from Update when a campaign exists. Day is minute / 1440, so minute 4400 is
        /// day 3. With LastAutosaveDay 1 and an interval of 2, the difference 2 meets the interval
        /// and a save runs. An interval below 1 is treated as 1, and nothing is saved while a
        /// battle has frozen the campaign.
        /// </summary>
        private void MaybeAutosave()
        {
            if (IsDeveloperSiege) return;
            CampaignState s = Campaign.State;
            long day = s.Clock.Minute / (24L * 60L);
            if (day - s.Player.LastAutosaveDay >= Math.Max(1L, s.Settings.AutosaveIntervalDays) && !Campaign.IsBattleFrozen)
            {
                s.Player.LastAutosaveDay = day;
                // Ironman always writes its one slot. Other campaigns take the next slot in the
                // rotation that NextAutosaveSlot picks.
                SaveCampaign(Campaign.IsIronman ? ActiveSlot : Saves.NextAutosaveSlot(s.Settings.AutosaveSlots, ActiveSlot), SaveKind.Autosave, "daily autosave");
            }

            // An encounter waiting for a decision is durable recovery state.
            Encounter pending = Campaign.IsIronman ? Campaign.PendingPlayerEncounter : null;
            // Each pending encounter is saved once, when its id first differs from the last one
            // saved.
            if (pending != null && pending.Id != _ironmanEncounterSaved)
            {
                _ironmanEncounterSaved = pending.Id;
                SaveCampaign(ActiveSlot, SaveKind.Autosave, "encounter");
            }
        }

        internal void SaveAfterBattle()
        {
            if (IsDeveloperSiege) return;
            SaveCampaign(ActiveSlot, SaveKind.AfterBattle, "after battle");
        }

        private void HandleCampaignEvents()
        {
            foreach (CampaignEvent evt in Campaign.DrainEvents())
                Ui.PushNotification(evt);
        }

        /// <summary>
        /// Checks the player's opening selection, then marks the battle started in the campaign,
        /// saves before battle (except in tests), and runs the session as a coroutine on this
        /// component. A failed start closes the session and returns the player to the encounter
        /// decision.
        /// </summary>
        internal bool LaunchBattle(BattlePlan plan, IList<int> playerInitial)
        {
            if (plan == null || playerInitial == null) { Notice = "No battle is being prepared."; return false; }
            string refused = Campaign.ValidateInitialSelection(plan, playerInitial);
            if (!string.IsNullOrEmpty(refused)) { Notice = refused; return false; }
            try
            {
                Logger.LogInfo("[battle] launching: " + plan.Manifest.Combatants.Count + " combatants, budget " + plan.Budget
                    + ", opening " + playerInitial.Count + " of ours, map " + (plan.Map == null ? "none" : plan.Map.Id) + ".");
                // BeginBattle returns the attempt id the session is created with, and it runs
                // before the pre-battle save so the save records the battle as begun.
                string startupId = Campaign.BeginBattle();
                if (!IsDeveloperSiege) SaveCampaign(ActiveSlot, SaveKind.BeforeBattle, "before battle");
                RestoreMainMenu();
                ActiveBattle = new BattleSession(this, Campaign, plan, startupId, playerInitial);
                Ui.OpenBattleHud();
                StartCoroutine(ActiveBattle.Run());
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogError("[battle] launch failed: " + exception);
                // Close may itself throw on a half-built session, so it has its own guard, and
                // ActiveBattle is cleared either way.
                try { if (ActiveBattle != null) ActiveBattle.Close(); } catch (Exception cleanup) { Logger.LogWarning("[battle] failed launch cleanup: " + cleanup.Message); }
                ActiveBattle = null;
                Campaign.RecoverPlayerEncounter("the battle could not start");
                Notice = "The battle could not start (" + exception.Message + "). You are back at the encounter decision. Details: BepInEx\\LogOutput.log";
                Ui.OpenMap();
                return false;
            }
        }

        /// <summary>
        /// An empty reason string means the match is allowed. Spectating and fighting have separate
        /// checks.
        /// </summary>
        internal bool LaunchTournamentMatch()
        {
            if (Campaign == null || ActiveBattle != null || IsDeveloperSiege) return false;
            string wanted = Campaign.PlayerTournament?.Run?.Spectating == true
                ? Campaign.TournamentWatchReason() : Campaign.TournamentFightReason();
            if (wanted.Length > 0) { Notice = wanted; return false; }
            if (!TabsAdapter.DatabaseReady) { Notice = "The unit database is still loading."; return false; }
            try
            {
                BattlePlan plan = Campaign.PrepareTournamentMatch();
                Logger.LogInfo("[tournament] launching " + plan.Encounter.Id + ": " + plan.PlayerSideAllowance + " vs " + plan.EnemySideAllowance + ".");
                string startupId = Campaign.BeginTournamentMatch(plan);
                SaveCampaign(ActiveSlot, SaveKind.BeforeBattle, "before a tournament match");
                RestoreMainMenu();
                ActiveBattle = new BattleSession(this, Campaign, plan, startupId, plan.SuggestedInitial);
                Ui.OpenBattleHud();
                StartCoroutine(ActiveBattle.Run());
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogError("[tournament] launch failed: " + exception);
                try { if (ActiveBattle != null) ActiveBattle.Close(); } catch (Exception cleanup) { Logger.LogWarning("[tournament] failed launch cleanup: " + cleanup.Message); }
                ActiveBattle = null;
                // A failed start aborts the match in the campaign instead of recovering an
                // encounter.
                Campaign.AbortTournamentMatch("the match could not start");
                Notice = "The match could not start (" + exception.Message + "). Details: BepInEx\\LogOutput.log";
                Ui.OpenMap();
                return false;
            }
        }

        /// <summary>
        /// Unlike battles and matches, walking into a settlement writes no save first. The session
        /// reuses the encounter's current attempt id and starts at the given place.
        /// </summary>
        internal bool LaunchTownVisit(TownStart start = TownStart.Gate)
        {
            if (Campaign == null || ActiveBattle != null || IsDeveloperSiege) return false;
            string wanted = Campaign.TownVisitReason();
            if (wanted.Length > 0) { Notice = wanted; return false; }
            if (!TabsAdapter.DatabaseReady) { Notice = "The unit database is still loading."; return false; }
            try
            {
                BattlePlan plan = Campaign.PrepareTownVisit();
                Logger.LogInfo("[town] walking into " + Campaign.State.PlayerParty.CurrentSettlementId
                    + " (" + start + ").");
                RestoreMainMenu();
                ActiveBattle = new BattleSession(this, Campaign, plan, plan.Encounter.CurrentAttemptId, plan.SuggestedInitial)
                { TownStartAt = start };
                Ui.OpenBattleHud();
                StartCoroutine(ActiveBattle.Run());
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogError("[town] visit failed to start: " + exception);
                try { if (ActiveBattle != null) ActiveBattle.Close(); }
                catch (Exception cleanup) { Logger.LogWarning("[town] failed visit cleanup: " + cleanup.Message); }
                ActiveBattle = null;
                Notice = "You could not walk in (" + exception.Message + "). Details: BepInEx\\LogOutput.log";
                Ui.OpenMap();
                return false;
            }
        }

        /// <summary>
        /// The caller supplies the plan builder. Its exceptions are caught below with the rest of
        /// the start, so nothing is left half-launched.
        /// </summary>
        internal bool LaunchCrimeMission(Func<BattlePlan> prepare)
        {
            if (Campaign == null || ActiveBattle != null || IsDeveloperSiege) return false;
            if (!TabsAdapter.DatabaseReady) { Notice = "The unit database is still loading."; return false; }
            try
            {
                BattlePlan plan = prepare();
                Logger.LogInfo("[crime] " + plan.Encounter.Mission + " in "
                    + Campaign.State.PlayerParty.CurrentSettlementId + ".");
                RestoreMainMenu();
                ActiveBattle = new BattleSession(this, Campaign, plan, plan.Encounter.CurrentAttemptId,
                    plan.SuggestedInitial);
                Ui.OpenBattleHud();
                StartCoroutine(ActiveBattle.Run());
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogError("[crime] the night's work failed to start: " + exception);
                try { if (ActiveBattle != null) ActiveBattle.Close(); }
                catch (Exception cleanup) { Logger.LogWarning("[crime] failed start cleanup: " + cleanup.Message); }
                ActiveBattle = null;
                Notice = "It could not begin (" + exception.Message + "). Details: BepInEx\\LogOutput.log";
                Ui.OpenMap();
                return false;
            }
        }

        /// <summary>
        /// Runs on every map frame. RecoverPlayerEncounter returns true only when it actually put
        /// an encounter back, and an existing Notice is not overwritten.
        /// </summary>
        private void RecoverStrandedEncounter()
        {
            if (Campaign == null || ActiveBattle != null || Ui.Screen != UiScreen.Map) return;
            if (!Campaign.RecoverPlayerEncounter("the battle could not continue")) return;
            Logger.LogWarning("[battle] recovered an encounter that was left mid-preparation or mid-battle.");
            if (string.IsNullOrEmpty(Notice))
                Notice = "The battle did not start. You are back at the encounter decision.";
        }

        /// <summary>
        /// Ends the active session. A crime mission's outcome is recorded before the session
        /// closes, because it reads the session's result. Cleanup failures fall back to releasing
        /// equipment and loading the main menu, and ActiveBattle is cleared in every case.
        /// </summary>
        internal void ReturnFromBattle()
        {
            if (ActiveBattle == null) return;
            // A test cannot be ended while its scene is still loading or before deployment has
            // begun.
            if (IsDeveloperSiege && !CanEndDeveloperSiege)
            {
                Notice = "Wait for the TABS scene to finish loading before ending the " + DeveloperTestLabel.ToLowerInvariant() + ".";
                return;
            }
            BattleSession session = ActiveBattle;
            // The session's failure reason is kept only for failed disposable tests, where it goes
            // into the closing notice.
            string error = IsDeveloperSiege && session.Phase == BattlePhase.Failed ? session.FailureReason : "";
            string missionText = "";
            // A crime outcome is recorded only if the mission reached fighting, or was an
            // execution, in any phase.
            if (Campaign != null && session.IsCrimeMission
                && (session.Phase == BattlePhase.Fighting || session.IsExecution))
            {
                try
                {
                    CommandResult done = Campaign.CompleteCrimeMission(session.Mission,
                        session.MissionResult());
                    missionText = done.Message ?? "";
                    Logger.LogInfo("[crime] " + session.Mission + ": " + missionText);
                }
                catch (Exception exception)
                {
                    Logger.LogError("[crime] the mission's outcome could not be recorded: " + exception);
                }
            }
            try { session.Close(); }
            catch (Exception exception)
            {
                Logger.LogError("[battle] returning after a cleanup failure: " + exception);
                error = "Battle cleanup reported an error. Details: BepInEx\\LogOutput.log";
                try { session.ReleaseEquipment(); } catch (Exception cleanup) { Logger.LogWarning("[battle] fallback cleanup: " + cleanup.Message); }
                try { if (!TABSSceneManager.IsInMainMenuScene()) TABSSceneManager.LoadMainMenu(); }
                catch (Exception cleanup) { Logger.LogWarning("[battle] return to main menu: " + cleanup.Message); }
            }
            finally { ActiveBattle = null; }

            if (IsDeveloperSiege)
            {
                Notice = string.IsNullOrEmpty(error) ? DeveloperTestLabel + " ended. Your campaign is unchanged." : DeveloperTestLabel + " stopped: " + error;
                ReturnFromDeveloperSiege();
                return;
            }
            // A battle left while the player is still intercepted is autosaved, so the
            // interruption survives a restart.
            if (Campaign != null && Campaign.State.Player.Activity == PlayerActivity.Intercepted)
                SaveCampaign(ActiveSlot, SaveKind.Autosave, "battle interrupted");
            Ui.OpenMap();
            if (missionText.Length > 0) Ui.Announce(missionText);
        }

        /// <summary>
        /// Reads battle keys by phase. Deployment has its own handler, results and failure wait for
        /// Tab or Return, town visits allow only talking and leaving, and tournaments take no
        /// commands. Order keys work only while fighting.
        /// </summary>
        private void UpdateBattleInput()
        {
            BattleSession session = ActiveBattle;
            // F9 ends a disposable test in any phase that CanEndDeveloperSiege accepts.
            if (CanEndDeveloperSiege && Input.GetKeyDown(KeyCode.F9))
            { ReturnFromBattle(); return; }
            if (session.Phase == BattlePhase.Deploying)
            {
                session.UpdateDeploymentInput(Ui.DeploymentPointerOverUi());
                return;
            }
            if (session.Phase == BattlePhase.Results || session.Phase == BattlePhase.Failed)
            {
                if (Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.Return)) ReturnFromBattle();
                return;
            }
            if (session.Phase != BattlePhase.Fighting) return;
            if (session.IsTownVisit)
            {
                // Leaving the town, whether requested or by Tab, ends any conversation before
                // closing the session.
                if (session.LeaveTownRequested || Input.GetKeyDown(KeyCode.Tab))
                {
                    // Walking away ends the conversation too, so neither the panel nor its
                    // picture is left standing with no-one to listen to.
                    Ui.EndConversation();
                    ReturnFromBattle();
                    return;
                }
                // While a conversation is open the cursor is freed each frame and the talk key is
                // ignored.
                if (Ui.ConversationOpen)
                {
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                    return;
                }
                if (Input.GetKeyDown(CfgTalk.Value)) session.BeginTownTalk(Ui);
                return;
            }
            if (session.IsTournament) return;

            // Records the frame on which a recognised battle hotkey was pressed, for the interface
            // to read. The anyKeyDown test skips the long chain on frames with no key press.
            if (Input.anyKeyDown && (Input.GetKeyDown(CfgSlowMotion.Value) || Input.GetKeyDown(CfgRetreatAll.Value)
                || Input.GetKeyDown(KeyCode.Alpha0) || Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Alpha2)
                || Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Alpha4) || Input.GetKeyDown(KeyCode.Alpha5)
                || Input.GetKeyDown(KeyCode.Alpha6) || Input.GetKeyDown(KeyCode.Alpha7) || Input.GetKeyDown(KeyCode.Alpha8)
                || Input.GetKeyDown(KeyCode.Alpha9) || Input.GetKeyDown(KeyCode.F1) || Input.GetKeyDown(KeyCode.F2)
                || Input.GetKeyDown(KeyCode.F3) || Input.GetKeyDown(KeyCode.F4) || Input.GetKeyDown(KeyCode.F5)
                || Input.GetKeyDown(KeyCode.F6) || Input.GetKeyDown(KeyCode.F7) || Input.GetKeyDown(KeyCode.F8)
                || Input.GetKeyDown(KeyCode.F11) || Input.GetKeyDown(KeyCode.Escape)))
                Ui._hudInputFrame = Time.frameCount;
            if (Input.GetKeyDown(CfgSlowMotion.Value)) session.ToggleSlowMotion();
            if (Input.GetKeyDown(CfgRetreatAll.Value)) session.RetreatAll();
            if (Input.GetKeyDown(CfgReturnToHero.Value)) session.ReturnToHero();

            // Number keys map to groups in order: with i = 2, Alpha3 toggles the third group.
            // Alpha0 selects every group.
            for (int i = 0; i < OrderSystem.Groups.Length; i++)
                if (Input.GetKeyDown(KeyCode.Alpha1 + i)) session.Orders.ToggleGroup(OrderSystem.Groups[i]);
            if (Input.GetKeyDown(KeyCode.Alpha0)) session.Orders.SelectAll();

            // Orders aimed at the cursor (F3 move, F11 face) are ignored while the pointer is over
            // the HUD. The other orders apply regardless.
            bool over = Ui.BattlePointerOverUi();
            if (Input.GetKeyDown(KeyCode.F1)) session.CommandOrder(GroupOrder.Hold);
            if (Input.GetKeyDown(KeyCode.F2)) session.CommandOrder(GroupOrder.Native);
            if (Input.GetKeyDown(KeyCode.F3) && !over) session.CommandAtCursor(GroupOrder.Move);
            if (Input.GetKeyDown(KeyCode.F4)) session.CommandOrder(GroupOrder.Retreat);
            if (Input.GetKeyDown(KeyCode.F5)) session.CommandOrder(GroupOrder.Charge);
            if (Input.GetKeyDown(KeyCode.F6)) session.CommandOrder(GroupOrder.Advance);
            if (Input.GetKeyDown(KeyCode.F7)) session.CommandOrder(GroupOrder.FallBack);
            if (Input.GetKeyDown(KeyCode.F8)) session.CommandOrder(GroupOrder.Follow);
            if (Input.GetKeyDown(KeyCode.F11) && !over) session.CommandAtCursor(GroupOrder.Face);
            session.UpdateOrderTargeting(over);
        }

        /// <summary>
        /// Writes a JSON snapshot of the plugin, Unity, BepInEx and Harmony versions, the game
        /// assembly's write time, the content pack and hash, compatibility problems and the other
        /// loaded plugins. Failures only log a warning.
        /// </summary>
        private void WriteRuntimeAudit()
        {
            try
            {
                string directory = Path.Combine(Paths.ConfigPath, "TabsBannerlord");
                Directory.CreateDirectory(directory);
                JsonObject audit = new JsonObject();
                audit["plugin"] = Version;
                audit["unity"] = Application.unityVersion;
                audit["bepinex"] = typeof(BaseUnityPlugin).Assembly.GetName().Version.ToString();
                audit["harmony"] = typeof(Harmony).Assembly.GetName().Version.ToString();
                // The write time is in UTC and formatted as an ISO 8601 round-trip string.
                audit["assemblyCSharpWrite"] = File.GetLastWriteTimeUtc(typeof(Unit).Assembly.Location).ToString("o");
                audit["enabled"] = Enabled;
                audit["contentPack"] = Content == null ? "missing" : Content.Pack.Id + " v" + Content.Pack.Version + " " + Content.Manifest.Hash;
                JsonArray problems = new JsonArray();
                foreach (string problem in CompatibilityProblems) problems.Add(problem);
                audit["compatibilityProblems"] = problems;
                JsonArray others = new JsonArray();
                foreach (var plugin in BepInEx.Bootstrap.Chainloader.PluginInfos)
                    others.Add(plugin.Key + " " + plugin.Value.Metadata.Version);
                audit["otherPlugins"] = others;
                File.WriteAllText(Path.Combine(directory, "runtime-audit.json"), audit.ToJson(true));
            }
            catch (Exception exception) { Logger.LogWarning("Runtime audit failed: " + exception.Message); }
        }

        /// <summary>
        /// True only for the field test, including the practice battle, and identified by the exact
        /// label text.
        /// </summary>
        internal bool IsDeveloperFieldTest { get { return _developerSiegeActive && DeveloperTestLabel == "Battlefield test"; } }
        internal bool IsPractice { get { return _developerSiegeActive && _practiceKind.Length > 0; } }
        internal string TestReturnLabel { get { return IsPractice ? "Return to the campaign" : "Return to test tools"; } }
        /// <summary>
        /// True for every disposable test, field tests and practice included, not only sieges.
        /// </summary>
        internal bool IsDeveloperSiege { get { return _developerSiegeActive; } }
        /// <summary>
        /// Tests start only from the main menu scene once no scene is loading.
        /// </summary>
        internal bool DeveloperSceneReady { get { return !TABSSceneManager.IsLoading && TABSSceneManager.IsInMainMenuScene(); } }
        /// <summary>
        /// Ending is allowed only after loading and deployment have begun, so a session is never
        /// torn down in the middle of scene setup.
        /// </summary>
        internal bool CanEndDeveloperSiege
        {
            get
            {
                return IsDeveloperSiege && ActiveBattle != null && !TABSSceneManager.IsLoading
                    && (ActiveBattle.Phase == BattlePhase.Deploying || ActiveBattle.Phase == BattlePhase.Fighting
                        || ActiveBattle.Phase == BattlePhase.Results || ActiveBattle.Phase == BattlePhase.Failed);
            }
        }

        /// <summary>
        /// Builds a disposable siege campaign and swaps it in for the real one. Practice runs skip
        /// the developer-tools setting. Troops are checked before the scenario is built and again
        /// after the battle is planned, since planning can add units.
        /// </summary>
        internal bool StartDeveloperSiege(DeveloperSiegeSetup setup, int hour = 12, bool practice = false)
        {
            if (!practice && (CfgDeveloperTools == null || !CfgDeveloperTools.Value))
                { Notice = "Enable developer tools before starting a siege test."; return false; }
            if (!Enabled || !ModeEntered || Content == null)
            { Notice = "Open Bannerlord with valid campaign content before starting a siege test."; return false; }
            if (ActiveBattle != null)
            { Notice = "Finish or cancel the current battle before starting another siege test."; return false; }
            if (!DeveloperSceneReady)
            { Notice = "Waiting for TABS to return to the main menu…"; return false; }
            if (!TabsAdapter.DatabaseReady)
            { Notice = "The TABS unit database is still loading. Try the siege test again in a moment."; return false; }
            // Any earlier test left in place is restored first, so the real campaign, not a test,
            // is what gets remembered below.
            RestoreDeveloperCampaign();
            try
            {
                bool campOnly = setup.CampOnly;
                bool defend = setup.Defend;
                foreach (string id in setup.Player.Troops.Keys.Concat(setup.Enemy.Troops.Keys))
                {
                    UnitDef unit = Content.Units.Get(id);
                    if (unit == null || TabsAdapter.Blueprint(unit.TabsUnitId) == null)
                        throw new InvalidOperationException("The siege test troop '" + (unit?.Name ?? id) + "' is unavailable in this TABS installation.");
                }
                var test = DeveloperSiegeScenario.Create(Content, setup);
                AdvanceToHour(test, hour);
                var problems = InvariantChecker.Check(test);
                if (problems.Count > 0) throw new InvalidOperationException("Invalid siege test: " + string.Join(" ", problems.Take(3)));
                // A camp-only test plans no battle, so the second troop check runs over an empty
                // list.
                BattlePlan fightPlan = campOnly ? null : test.PrepareBattle(CfgBudget.Value > 0 ? (int?)CfgBudget.Value : null);
                foreach (string id in fightPlan == null ? Enumerable.Empty<string>() : fightPlan.Manifest.Combatants.Select(c => c.UnitId).Distinct())
                {
                    UnitDef unit = Content.Units.Get(id);
                    if (unit == null || TabsAdapter.Blueprint(unit.TabsUnitId) == null)
                        throw new InvalidOperationException("The siege test troop '" + id + "' is unavailable in this TABS installation.");
                }
                // The real campaign and slot are stored before the swap, and ActiveSlot is emptied
                // so nothing can save the test.
                _developerReturnCampaign = Campaign; _developerReturnSlot = ActiveSlot;
                _developerSiegeActive = true; _developerSiegeCampaignTime = campOnly;
                DeveloperTestLabel = practice ? "Practice siege" : "Siege test";
                _practiceKind = practice ? "siege" : "";
                Campaign = test;
                ActiveSlot = "";
                Notice = "";
                Logger.LogInfo("[developer] disposable siege: " + (campOnly ? "construction camp" : (defend ? "defend" : "attack"))
                    + "; you: " + setup.Player.ClanId + " with " + setup.Player.Total + " troops ("
                    + string.Join(", ", setup.Player.Troops.Select(t => t.Value + " " + t.Key).ToArray()) + "); enemy: " + setup.Enemy.ClanId
                    + " with " + setup.Enemy.Total + " troops (" + string.Join(", ", setup.Enemy.Troops.Select(t => t.Value + " " + t.Key).ToArray())
                    + "); " + hour.ToString("00") + ":00; campaign saves disabled.");
                // Camp-only tests open the map with campaign time running. If the battle launch
                // fails, the real campaign is restored before returning false.
                if (campOnly) { Ui.OpenMap(); return true; }
                if (LaunchBattle(fightPlan, fightPlan.SuggestedInitial)) return true;
                ReturnFromDeveloperSiege();
                return false;
            }
            catch (Exception exception)
            {
                Logger.LogError("[developer] siege test could not start: " + exception);
                Notice = "The siege test could not start: " + exception.Message;
                // The real campaign is restored only when no battle started, since restoring is
                // refused while one runs.
                if (ActiveBattle == null) { RestoreDeveloperCampaign(); if (practice) Ui.OpenMap(); else Ui.OpenDeveloperTools(); }
                return false;
            }
        }

        /// <summary>
        /// Moves the clock forward to the next occurrence of the hour, clamped to 0 to 23, without
        /// ever going back. From minute 840 (day 0, 14:00) to hour 12, the target 720 minus 840 is
        /// -120, and adding 1440 gives 1320, so the clock moves to minute 2160, day 1 12:00. If the
        /// clock is already exactly on the hour, it does not move.
        /// </summary>
        private static void AdvanceToHour(Campaign test, int hour)
        {
            ClockState clock = test.State.Clock;
            int wanted = Math.Max(0, Math.Min(23, hour)) * 60;
            clock.Minute += ((wanted - (int)(clock.Minute % (24L * 60L))) % (24L * 60L) + (24L * 60L))
                % (24L * 60L);
            // The hour and day boundaries are recomputed from the new minute. At 2160 the next
            // hour is 2220 and the next day is 2880.
            clock.NextHourMinute = (clock.Minute / 60L + 1L) * 60L;
            clock.NextDayMinute = (clock.Minute / (24L * 60L) + 1L) * (24L * 60L);
        }

        /// <summary>
        /// Same steps as the siege test, for an open battlefield. The test always goes to battle
        /// and never runs campaign time.
        /// </summary>
        internal bool StartDeveloperField(DeveloperFieldSetup setup, int hour = 12, bool practice = false)
        {
            if (!practice && (CfgDeveloperTools == null || !CfgDeveloperTools.Value))
                { Notice = "Enable developer tools before starting a battlefield test."; return false; }
            if (!Enabled || !ModeEntered || Content == null)
            { Notice = "Open Bannerlord with valid campaign content before starting a battlefield test."; return false; }
            if (ActiveBattle != null)
            { Notice = "Finish or cancel the current battle before starting another test."; return false; }
            if (!DeveloperSceneReady)
            { Notice = "Waiting for TABS to return to the main menu…"; return false; }
            if (!TabsAdapter.DatabaseReady)
            { Notice = "The TABS unit database is still loading. Try again in a moment."; return false; }
            RestoreDeveloperCampaign();
            try
            {
                foreach (string id in setup.Player.Troops.Keys.Concat(setup.Enemy.Troops.Keys))
                {
                    UnitDef unit = Content.Units.Get(id);
                    if (unit == null || TabsAdapter.Blueprint(unit.TabsUnitId) == null)
                        throw new InvalidOperationException("The test troop '" + (unit?.Name ?? id) + "' is unavailable in this TABS installation.");
                }
                var field = DeveloperFieldScenario.Create(Content, setup);
                AdvanceToHour(field, hour);
                BattlePlan plan = field.PrepareBattle(CfgBudget.Value > 0 ? (int?)CfgBudget.Value : null);
                foreach (string id in plan.Manifest.Combatants.Select(c => c.UnitId).Distinct())
                {
                    UnitDef unit = Content.Units.Get(id);
                    if (unit == null || TabsAdapter.Blueprint(unit.TabsUnitId) == null)
                        throw new InvalidOperationException("The test troop '" + id + "' is unavailable in this TABS installation.");
                }
                _developerReturnCampaign = Campaign; _developerReturnSlot = ActiveSlot;
                _developerSiegeActive = true; _developerSiegeCampaignTime = false; DeveloperTestLabel = practice ? "Practice battle" : "Battlefield test";
                _practiceKind = practice ? "battle" : "";
                Campaign = field;
                ActiveSlot = "";
                Notice = "";
                var site = field.FieldSiteOverride;
                Logger.LogInfo("[developer] disposable battlefield: " + site.Name + " (seed " + site.Seed
                    + ", " + site.Ground + (site.Flavor.Length > 0 ? ", " + site.Flavor : "")
                    + ", relief " + site.Relief + ", trees " + site.Trees + ", rocks " + site.Rocks + ", "
                    + hour.ToString("00") + ":00); you " + (setup.Defend ? "defend" : "attack")
                    + " with " + setup.Player.Total + " troops against " + setup.Enemy.Total + "; campaign saves disabled.");
                if (LaunchBattle(plan, plan.SuggestedInitial)) return true;
                ReturnFromDeveloperSiege();
                return false;
            }
            catch (Exception exception)
            {
                Logger.LogError("[developer] battlefield test could not start: " + exception);
                Notice = "The battlefield test could not start: " + exception.Message;
                if (ActiveBattle == null) { RestoreDeveloperCampaign(); if (practice) Ui.OpenMap(); else Ui.OpenDeveloperTools(); }
                return false;
            }
        }

        /// <summary>
        /// The label and practice kind are read before RestoreDeveloperCampaign resets them.
        /// Practice returns to the map with a tutorial signal, and developer tests return to the
        /// tools, opening the field tab after a field test.
        /// </summary>
        internal bool ReturnFromDeveloperSiege()
        {
            if (ActiveBattle != null)
            { Notice = "Finish or cancel the current battle before leaving the " + DeveloperTestLabel.ToLowerInvariant() + "."; return false; }
            bool wasField = IsDeveloperFieldTest;
            string wasKind = DeveloperTestLabel;
            string practiceKind = _practiceKind;
            if (!RestoreDeveloperCampaign()) return false;
            if (practiceKind.Length > 0)
            {
                Notice = "";
                Ui.OpenMap();
                Campaign?.TutorialSignal("practice-" + practiceKind);
                Ui.Announce(wasKind + " over. Your campaign is just as you left it.");
                return true;
            }
            if (string.IsNullOrEmpty(Notice)) Notice = wasKind + " ended. Your campaign is unchanged.";
            if (wasField) Ui._developerTab = CampaignUi.DeveloperTab.Field;
            Ui.OpenDeveloperTools();
            return true;
        }

        /// <summary>The tutorial's test battle, through the very same launch a
        /// campaign battle uses. It runs as a disposable siege test, so leaving it (however
        /// the battle ends) puts back the campaign and its save slot.
        /// Campaign time is frozen while it is being watched.</summary>
        internal bool StartPractice(string kind)
        {
            // Needs a real campaign to return to, and refuses while any test or battle is running.
            if (Campaign == null || IsDeveloperSiege || ActiveBattle != null) return false;
            if (kind == "siege")
                return StartDeveloperSiege(DeveloperSiegeScenario.DefaultSetup(Content, false, 24, 913, false),
                    11, true);
            DeveloperFieldSetup setup = DeveloperFieldScenario.DefaultSetup(Content, 20);
            setup.Site.Seed = 7;
            return StartDeveloperField(setup, 10, true);
        }

        /// <summary>
        /// Returns false and changes nothing when no test is active or a battle is still running.
        /// Callers treat false as "nothing was restored".
        /// </summary>
        private bool RestoreDeveloperCampaign()
        {
            if (!_developerSiegeActive || ActiveBattle != null) return false;
            Campaign = _developerReturnCampaign; ActiveSlot = _developerReturnSlot;
            _developerReturnCampaign = null; _developerReturnSlot = "";
            _developerSiegeActive = false;
            _developerSiegeCampaignTime = false;
            _practiceKind = "";
            return true;
        }
    }
}
