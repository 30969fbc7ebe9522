/*
 * Runs the mode inside TABS as a BepInEx plugin. At load it binds its settings, reads campaign
 * content, and checks by name the TABS methods and fields listed in RunCompatibilityChecks;
 * Harmony patches go in only when none of them is missing. Each frame, Update adds two buttons to
 * the TABS main menu and then drives the intro, music, sandbox maps, and either the live
 * BattleSession or the campaign clock with its autosaves and cut scenes, while OnGUI draws the
 * campaign interface. Every part reads the shared state held here: Campaign, ActiveSlot,
 * ActiveBattle and Notice, the one-line message shown to the player. Battles, tournament rounds,
 * town visits, crime missions and ceremonies all start a BattleSession coroutine and end through
 * ReturnFromBattle, while developer and practice tests swap in a disposable campaign and later put
 * the player's own back.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Persistence;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The same GUID also names the Harmony instance created in Awake, and OnDestroy and the
    /// failed-patch path both unpatch by that id, so only patches owned by this plugin are removed.
    /// </summary>
    [BepInPlugin(MainGuid, "TABS Bannerlord", Version)]
    public sealed class BannerlordPlugin : BaseUnityPlugin
    {
        public const string MainGuid = "modauthor.tabsbannerlord";
        public const string Guid = MainGuid;
        internal const bool MapsOnly = false;
        public const string Version = "0.3.0";
        /// <summary>
        /// Static handle to the running plugin. It is set first in Awake and set back to null at
        /// the very end of OnDestroy.
        /// </summary>
        internal static BannerlordPlugin Instance;
        /// <summary>
        /// True only for a non-practice battlefield test, because StartDeveloperField is the only
        /// place the label becomes "Battlefield test". A practice battle carries the label
        /// "Practice battle", so it counts as practice here and not as a field test.
        /// </summary>
        internal bool IsDeveloperFieldTest => _developerSiegeActive && DeveloperTestLabel == "Battlefield test";
        /// <summary>
        /// A test counts as practice while a test is active and _practiceKind holds "siege" or
        /// "battle". RestoreDeveloperCampaign empties _practiceKind again, which ends the practice
        /// state.
        /// </summary>
        internal bool IsPractice => _developerSiegeActive && _practiceKind.Length > 0;
        internal string TestReturnLabel => IsPractice ? "Return to the campaign" : "Return to test tools";
        internal bool IsDeveloperSiege => _developerSiegeActive;
        internal TabsBannerlord.Core.Content.ContentDatabase Content;
        internal SaveSystem Saves;
        internal TabsBannerlord.Core.Campaign.Campaign Campaign;
        /// <summary>
        /// True while the mode's own interface owns the screen. EnterMode and EnterSandboxMaps set
        /// it; ExitMode and LaunchSandbox clear it. FixedUpdate, most of Update and all of OnGUI
        /// past the intro do nothing while it is false.
        /// </summary>
        internal bool ModeEntered;
        /// <summary>
        /// The single battle, town visit, crime mission or ceremony in progress. While it is
        /// non-null, no other one can start, no campaign can be loaded or created, and the mode
        /// cannot be left. ReturnFromBattle and the failed-launch paths are what set it back to
        /// null.
        /// </summary>
        internal BattleSession ActiveBattle;
        /// <summary>
        /// True only once Harmony patching succeeded and content loaded. While false, Update does
        /// nothing but keep the main-menu buttons in place.
        /// </summary>
        internal bool Enabled;
        private Harmony _harmony;
        private GameObject _menuButton;
        private GameObject _mapsButton;
        internal SandboxScene Sandbox;
        /// <summary>
        /// CanvasGroup on the main menu's button column that HideMainMenu fades out. The three
        /// fields below keep its earlier alpha, interactable and raycast settings so
        /// RestoreMainMenu can put them back exactly.
        /// </summary>
        private CanvasGroup _hiddenMenu;
        private float _oldAlpha;
        private bool _oldInteractable;
        private bool _oldRaycasts;
        /// <summary>
        /// Slot of the player's campaign, parked here while a test replaces ActiveSlot with an
        /// empty string.
        /// </summary>
        private string _developerReturnSlot = "";
        /// <summary>
        /// Unscaled time before which ScanMainMenu skips its search, which keeps the object search
        /// to about once a second.
        /// </summary>
        private float _nextMenuScan;
        /// <summary>
        /// Set the first frame the TABS unit database is ready, so the content inventory export and
        /// the weapon dump run at most once per session.
        /// </summary>
        private bool _inventoryDone;
        /// <summary>
        /// Tests start only here: TABS must be in its main menu scene and not in the middle of
        /// loading a scene.
        /// </summary>
        internal bool DeveloperSceneReady => !TABSSceneManager.IsLoading && TABSSceneManager.IsInMainMenuScene();
        /// <summary>
        /// A value of 0 or less sends null to PrepareBattle, which leaves the budget to the
        /// campaign's own setting. Any positive value is passed through unchanged as the override.
        /// </summary>
        internal ConfigEntry<int> CfgBudget;
        internal ConfigEntry<float> CfgUiScale;
        internal ConfigEntry<float> CfgCampaignPace;
        internal ConfigEntry<KeyCode> CfgSlowMotion;
        internal ConfigEntry<KeyCode> CfgRetreatAll;
        internal ConfigEntry<KeyCode> CfgPerfOverlay;
        internal ConfigEntry<bool> CfgHudCache;
        internal ConfigEntry<bool> CfgFastPhysics;
        /// <summary>
        /// Toggled by the performance-overlay key, which is read only inside the battle branch of
        /// Update. BattlePerf.Frame receives it every frame.
        /// </summary>
        internal bool ShowPerfOverlay;
        internal ConfigEntry<KeyCode> CfgTalk;
        internal ConfigEntry<KeyCode> CfgReturnToHero;
        internal ConfigEntry<bool> CfgFarCountry;
        internal ConfigEntry<string> CfgLastSeenVersion;
        internal ConfigEntry<bool> CfgDeveloper;
        internal ConfigEntry<int> CfgPartyFigures;
        /// <summary>
        /// Label shown and logged for the current test. It is set only by the two test starters and
        /// is also compared in IsDeveloperFieldTest.
        /// </summary>
        internal string DeveloperTestLabel { get; private set; } = "Siege test";
        private string _practiceKind = "";
        internal ConfigEntry<bool> CfgDeveloperTools;
        internal FrameCapture Capture;
        /// <summary>
        /// Empty while a test runs, so nothing addresses the player's slot. SaveCampaign maps an
        /// empty slot to "campaign".
        /// </summary>
        internal string ActiveSlot = "";
        /// <summary>
        /// Filled by Req, ReqField, a failed patch or an exception in Awake. Any entry here leaves
        /// the plugin disabled.
        /// </summary>
        internal readonly List<string> CompatibilityProblems = new();
        /// <summary>
        /// Single message line for the interface. Refusals and failures overwrite it, and
        /// successful actions usually clear it.
        /// </summary>
        internal string Notice = "";
        /// <summary>
        /// A test can be ended only once its scene has loaded and the battle has reached
        /// deployment, fighting, results or failure. During loading or placement it cannot be
        /// ended, and neither F9 nor ReturnFromBattle will end it.
        /// </summary>
        internal bool CanEndDeveloperSiege => IsDeveloperSiege && ActiveBattle != null && !TABSSceneManager.IsLoading && (ActiveBattle.Phase == BattlePhase.Deploying || ActiveBattle.Phase == BattlePhase.Fighting || ActiveBattle.Phase == BattlePhase.Results || ActiveBattle.Phase == BattlePhase.Failed);
        /// <summary>
        /// Each refusal returns false and sets Notice. The checks run in a fixed order: developer
        /// tools enabled (practice skips this), mode entered with content, no battle running, main
        /// menu ready, unit database ready. Only when all pass is the player's campaign swapped for
        /// a disposable one.
        /// </summary>
        internal bool StartDeveloperSiege(TabsBannerlord.Core.Diagnostics.DeveloperSiegeSetup setup, int hour = 12, bool practice = false)
        {
            if (!practice && (CfgDeveloperTools is null || !CfgDeveloperTools.Value)) { Notice = "Enable developer tools before starting a siege test."; return false; }
            if (!Enabled || !ModeEntered || Content is null) { Notice = "Open Bannerlord with valid campaign content before starting a siege test."; return false; }
            if (ActiveBattle is not null) { Notice = "Finish or cancel the current battle before starting another siege test."; return false; }
            if (!DeveloperSceneReady) { Notice = "Waiting for TABS to return to the main menu…"; return false; }
            if (!TabsAdapter.DatabaseReady) { Notice = "The TABS unit database is still loading. Try the siege test again in a moment."; return false; }
            // Clears any earlier test still parked, so _developerReturnCampaign below captures the
            // player's real campaign rather than a previous test campaign. With no battle running
            // here, the call can only succeed or find nothing to undo.
            RestoreDeveloperCampaign();
            try
            {
                bool campOnly = setup.CampOnly;
                bool defend = setup.Defend;
                // Every requested troop id on both sides must have a content entry and a TABS
                // blueprint. The first one that fails aborts the start, naming the unit when its
                // content entry exists and otherwise giving the raw id.
                foreach (string id in setup.Player.Troops.Keys.Concat(setup.Enemy.Troops.Keys))
                {
                    var unit = Content.Units.Get(id);
                    if (unit is null || TabsAdapter.Blueprint(unit.TabsUnitId) == null)
                        throw new System.InvalidOperationException("The siege test troop '" + (unit?.Name ?? id) + "' is unavailable in this TABS installation.");
                }
                // The test campaign is built and its clock moved before the invariant check, so
                // the check sees the state the battle will use. Only the first three invariant
                // messages reach the exception text.
                var test = TabsBannerlord.Core.Diagnostics.DeveloperSiegeScenario.Create(Content, setup);
                AdvanceToHour(test, hour);
                var invariants = TabsBannerlord.Core.Diagnostics.InvariantChecker.Check(test);
                if (invariants.Count > 0) throw new System.InvalidOperationException("Invalid siege test: " + string.Join(" ", invariants.Take(3)));
                // A camp-only test builds no battle plan at all and opens the map instead.
                var plan = campOnly ? null : test.PrepareBattle(CfgBudget.Value > 0 ? CfgBudget.Value : null);
                // A second check runs against the units the plan actually fields, which are not
                // necessarily the requested ids. With no plan the sequence is empty and this loop
                // checks nothing.
                foreach (string id in (plan is null ? null : plan.Manifest.Combatants.Select(c => c.UnitId).Distinct()) ?? System.Linq.Enumerable.Empty<string>())
                {
                    var unit = Content.Units.Get(id);
                    if (unit is null || TabsAdapter.Blueprint(unit.TabsUnitId) == null)
                        throw new System.InvalidOperationException("The siege test troop '" + id + "' is unavailable in this TABS installation.");
                }
                // From here the swap is committed. The player's campaign and slot are parked, and
                // Campaign now points at the test with an empty slot, so saves made during the
                // test cannot reach the player's file.
                _developerReturnCampaign = Campaign;
                _developerReturnSlot = ActiveSlot;
                _developerSiegeActive = true;
                // Only a camp-only test lets the campaign clock run. When this flag is false,
                // Update returns before Campaign.Tick, which freezes the test's time.
                _developerSiegeCampaignTime = campOnly;
                DeveloperTestLabel = practice ? "Practice siege" : "Siege test";
                _practiceKind = practice ? "siege" : "";
                Campaign = test;
                ActiveSlot = "";
                Notice = "";
                Log.LogInfo("[developer] disposable siege: " + (campOnly ? "construction camp" : defend ? "defend" : "attack") + "; you: " + setup.Player.ClanId + " with " + setup.Player.Total + " troops (" + string.Join(", ", setup.Player.Troops.Select(t => t.Value + " " + t.Key)) + "); enemy: " + setup.Enemy.ClanId + " with " + setup.Enemy.Total + " troops (" + string.Join(", ", setup.Enemy.Troops.Select(t => t.Value + " " + t.Key)) + "); " + hour.ToString("00") + ":00; campaign saves disabled.");
                if (campOnly) { Ui.OpenMap(); return true; }
                // A launch that returns false never leaves a session behind. ActiveBattle is null
                // at that point, so ReturnFromDeveloperSiege can restore the player's campaign.
                if (LaunchBattle(plan, plan.SuggestedInitial)) return true;
                ReturnFromDeveloperSiege();
                return false;
            }
            catch (System.Exception e)
            {
                // The test is undone and the player sent back only when no battle session exists:
                // practice returns to the map, other tests to the developer tools. The failure
                // text stays in Notice.
                Log.LogError("[developer] siege test could not start: " + e);
                Notice = "The siege test could not start: " + e.Message;
                if (ActiveBattle is null) { RestoreDeveloperCampaign(); if (practice) Ui.OpenMap(); else Ui.OpenDeveloperTools(); }
                return false;
            }
        }
        // Moves the test's clock forward to the start of the given hour (0-23).
        private static void AdvanceToHour(TabsBannerlord.Core.Campaign.Campaign test, int hour)
        {
            var clock = test.State.Clock;
            // Clamps the hour to 0–23 and converts it to minutes of the day. For example, 25
            // becomes 23 × 60 = 1380, and −3 becomes 0.
            int target = System.Math.Max(0, System.Math.Min(23, hour)) * 60;
            // Adds the forward distance to the target minute of the day, so the clock never goes
            // back. For example, Minute 2000 is minute 560 of day 1 and target 720 adds 160,
            // giving 2160. From minute 1000 (16:40), C#'s signed remainder gives −280; adding 1440
            // makes 1160, so the clock lands on the next day's 12:00. Already at the target adds
            // 0.
            clock.Minute += ((target - (int)(clock.Minute % 1440)) % 1440 + 1440) % 1440;
            // Recomputes the next hour and day boundaries from the new minute using integer
            // division. For example, Minute 2160 gives NextHourMinute (36 + 1) × 60 = 2220 and
            // NextDayMinute (1 + 1) × 1440 = 2880.
            clock.NextHourMinute = (clock.Minute / 60 + 1) * 60;
            clock.NextDayMinute = (clock.Minute / 1440 + 1) * 1440;
        }
        // Disposable open-field battle with the same return path as a siege test.
        internal bool StartDeveloperField(TabsBannerlord.Core.Diagnostics.DeveloperFieldSetup setup, int hour = 12, bool practice = false)
        {
            if (!practice && (CfgDeveloperTools is null || !CfgDeveloperTools.Value)) { Notice = "Enable developer tools before starting a battlefield test."; return false; }
            if (!Enabled || !ModeEntered || Content is null) { Notice = "Open Bannerlord with valid campaign content before starting a battlefield test."; return false; }
            if (ActiveBattle is not null) { Notice = "Finish or cancel the current battle before starting another test."; return false; }
            if (!DeveloperSceneReady) { Notice = "Waiting for TABS to return to the main menu…"; return false; }
            if (!TabsAdapter.DatabaseReady) { Notice = "The TABS unit database is still loading. Try again in a moment."; return false; }
            RestoreDeveloperCampaign();
            try
            {
                foreach (string id in setup.Player.Troops.Keys.Concat(setup.Enemy.Troops.Keys))
                {
                    var unit = Content.Units.Get(id);
                    if (unit is null || TabsAdapter.Blueprint(unit.TabsUnitId) == null)
                        throw new System.InvalidOperationException("The test troop '" + (unit?.Name ?? id) + "' is unavailable in this TABS installation.");
                }
                // Unlike a siege test, a field test always builds a plan. There is no invariant
                // check before PrepareBattle here.
                var test = TabsBannerlord.Core.Diagnostics.DeveloperFieldScenario.Create(Content, setup);
                AdvanceToHour(test, hour);
                var plan = test.PrepareBattle(CfgBudget.Value > 0 ? CfgBudget.Value : null);
                foreach (string id in plan.Manifest.Combatants.Select(c => c.UnitId).Distinct())
                {
                    var unit = Content.Units.Get(id);
                    if (unit is null || TabsAdapter.Blueprint(unit.TabsUnitId) == null)
                        throw new System.InvalidOperationException("The test troop '" + id + "' is unavailable in this TABS installation.");
                }
                _developerReturnCampaign = Campaign;
                _developerReturnSlot = ActiveSlot;
                _developerSiegeActive = true;
                // A field test keeps the campaign clock frozen for its whole length.
                _developerSiegeCampaignTime = false;
                DeveloperTestLabel = practice ? "Practice battle" : "Battlefield test";
                _practiceKind = practice ? "battle" : "";
                Campaign = test;
                ActiveSlot = "";
                Notice = "";
                // The null-forgiving operator assumes DeveloperFieldScenario.Create always sets
                // the site. The site's fields feed only the log line below.
                var site = test.FieldSiteOverride!;
                Log.LogInfo("[developer] disposable battlefield: " + site.Name + " (seed " + site.Seed + ", " + site.Ground + (site.Flavor.Length > 0 ? ", " + site.Flavor : "") + ", relief " + site.Relief + ", trees " + site.Trees + ", rocks " + site.Rocks + ", " + hour.ToString("00") + ":00); you " + (setup.Defend ? "defend" : "attack") + " with " + setup.Player.Total + " troops against " + setup.Enemy.Total + "; campaign saves disabled.");
                if (LaunchBattle(plan, plan.SuggestedInitial)) return true;
                ReturnFromDeveloperSiege();
                return false;
            }
            catch (System.Exception e)
            {
                Log.LogError("[developer] battlefield test could not start: " + e);
                Notice = "The battlefield test could not start: " + e.Message;
                if (ActiveBattle is null) { RestoreDeveloperCampaign(); if (practice) Ui.OpenMap(); else Ui.OpenDeveloperTools(); }
                return false;
            }
        }
        internal bool ReturnFromDeveloperSiege()
        {
            // Leaving is refused while a session is still open, because RestoreDeveloperCampaign
            // would refuse too and the test campaign would stay in place.
            if (ActiveBattle is not null) { Notice = "Finish or cancel the current battle before leaving the " + DeveloperTestLabel.ToLowerInvariant() + "."; return false; }
            // The label, the field flag and the practice kind are read before the restore, because
            // RestoreDeveloperCampaign clears the state they depend on.
            bool wasField = IsDeveloperFieldTest;
            string label = DeveloperTestLabel;
            string practice = _practiceKind;
            // Returns false when no test is active, and nothing else changes in that case.
            if (!RestoreDeveloperCampaign()) return false;
            // Practice returns to the player's map, sends the campaign a tutorial signal named
            // after the kind (for example "practice-siege"), and announces the end instead of
            // using Notice.
            if (practice.Length > 0) { Notice = ""; Ui.OpenMap(); Campaign?.TutorialSignal("practice-" + practice); Ui.Announce(label + " over. Your campaign is just as you left it."); return true; }
            // A Notice already set, such as the failure text ReturnFromBattle writes, is kept
            // rather than overwritten.
            if (string.IsNullOrEmpty(Notice)) Notice = label + " ended. Your campaign is unchanged.";
            // A battlefield test reopens the developer tools on the Field tab, where it was
            // started.
            if (wasField) Ui._developerTab = CampaignUi.DeveloperTab.Field;
            Ui.OpenDeveloperTools();
            return true;
        }

        // Optional battle warm-ups from the world map. Only offered on an ordinary
        // map of your own campaign: a siege test or a live battle has no practice.
        internal bool StartPractice(string kind)
        {
            // Practice is refused on a test campaign, during a battle, or with no campaign loaded.
            // Refusals here return false without setting Notice.
            if (Campaign is null || IsDeveloperSiege || ActiveBattle is not null) return false;
            // Only the exact kind "siege" starts a siege practice at hour 11. Any other kind
            // starts a field practice at hour 10.
            if (kind == "siege")
                return StartDeveloperSiege(TabsBannerlord.Core.Diagnostics.DeveloperSiegeScenario.DefaultSetup(
                    Content, false, 24, 913, false), 11, true);
            var setup = TabsBannerlord.Core.Diagnostics.DeveloperFieldScenario.DefaultSetup(Content, 20);
            // Fixes the practice battlefield's site seed before it is launched.
            setup.Site.Seed = 7;
            return StartDeveloperField(setup, 10, true);
        }
        /// <summary>
        /// Undoes the swap made by the two test starters. It returns false while no test is active
        /// or a battle session is still open, so the campaign a running session uses is never
        /// swapped out under it.
        /// </summary>
        private bool RestoreDeveloperCampaign()
        {
            if (!_developerSiegeActive || ActiveBattle is not null) return false;
            Campaign = _developerReturnCampaign;
            ActiveSlot = _developerReturnSlot;
            _developerReturnCampaign = null;
            _developerReturnSlot = "";
            _developerSiegeActive = false;
            _developerSiegeCampaignTime = false;
            _practiceKind = "";
            return true;
        }
        /// <summary>
        /// True from the swap in a test starter until RestoreDeveloperCampaign clears it.
        /// IsDeveloperSiege exposes it for every kind of test, not only sieges.
        /// </summary>
        private bool _developerSiegeActive;
        private bool _developerSiegeCampaignTime;
        private TabsBannerlord.Core.Campaign.Campaign _developerReturnCampaign;

        internal BepInEx.Logging.ManualLogSource Log => Logger;
        /// <summary>
        /// Null until UpdateMusic has created the music player.
        /// </summary>
        internal AudioMixerGroup MusicGroup => _music?.MusicGroup;
        private void Awake()
        {
            // Instance is assigned before anything else, so code running later in Awake can
            // already reach the plugin through it.
            Instance = this;
            // With this false, Unity sends this script's OnGUI no Layout event, so that pass is
            // skipped every GUI frame.
            useGUILayout = false;
            // Content, music and sounds are looked up beside this plugin's assembly. When the
            // directory cannot be determined, BepInEx's plugin folder is used instead.
            PluginDir = Path.GetDirectoryName(typeof(BannerlordPlugin).Assembly.Location) ?? Paths.PluginPath;
            var cfg = Config;
            // The override counts units for both sides combined. Update and the test starters read
            // it when a battle plan is built, not only at load time.
            CfgBudget = cfg.Bind("Battles", "ActiveUnitBudgetOverride", 0,
                "0 = use the campaign's own setting (chosen at New campaign). Set a value (e.g. 30, 100, 150) to override the combined active units for BOTH sides, for benchmarking or to test reinforcements.");
            CfgUiScale = Config.Bind("Interface", "UiScale", 1f,
                "Campaign interface scale (0.6 to 1). Larger configured values are capped to keep every panel on screen.");
            // The range is declared on the entry, and Update additionally clamps the value to
            // 0.05–2 and replaces NaN or infinity with 0.25.
            CfgCampaignPace = cfg.Bind("Campaign", "MapTimeMultiplier", 0.25f,
                new ConfigDescription("Campaign map playback speed for every party and the campaign clock. 0.25 = quarter of the original pace; 1 = original pace. Fast-forward remains four times normal. Does not affect battles or distance travelled per campaign hour.", new AcceptableValueRange<float>(0.05f, 2f)));
            CfgSlowMotion = cfg.Bind("Battles", "SlowMotionKey", KeyCode.T, "Toggle slow motion during campaign battles (there is no tactical pause).");
            CfgRetreatAll = cfg.Bind("Battles", "RetreatAllKey", KeyCode.Backspace, "Order your whole side to retreat.");
            CfgFarCountry = Config.Bind("Battles", "FarCountry", true, "Distant mountains, hills, castles and villages round field battles and sieges.");
            CfgNightVisibility = cfg.Bind("Battles", "NightVisibility", 0f,
                new ConfigDescription("How much brighter battles are at dusk and night (0 = the mod's own night, 1 = as light as it goes: a strong moon, lighter shadows and brighter torches). Takes effect from the next battle.", new AcceptableValueRange<float>(0f, 1f)));
            CfgReturnToHero = cfg.Bind("Battles", "ReturnToHeroKey", KeyCode.H, "Take control of your own hero again after controlling another soldier.");
            CfgFastPhysics = cfg.Bind("Battles", "FastPhysicsQueries", true, "While a campaign battle is fought, turn off Unity's per-query transform sync (TABS leaves it on). Much faster with fliers (vampires, Valkyries) and spinning weapons; turn off if physics ever looks wrong in battles.");
            CfgHudCache = cfg.Bind("Battles", "CacheBattleHud", true, "Draw the battle HUD's boards from an image refreshed twice a second instead of every frame (much faster). Turn off if the HUD ever looks wrong.");
            CfgPerfOverlay = cfg.Bind("Battles", "PerformanceOverlayKey", KeyCode.BackQuote, "Show or hide the battle performance overlay (frame time by part; the same report goes to the log every 20 seconds).");
            CfgTalk = cfg.Bind("Towns", "TalkKey", KeyCode.F, "Talk to the person in front of you while walking round a town or castle.");
            CfgPartyFigures = cfg.Bind("Interface", "MapPartyFigures", 16, "How many other parties walk the campaign map as figures (the nearest to the middle of the view); 0 shows markers only.");
            CfgDeveloper = cfg.Bind("Developer", "ShowInspector", false, "Show the AI/encounter inspector button on the campaign map.");
            CfgLastSeenVersion = cfg.Bind("General", "LastSeenVersion", "",
                "The mod version whose \"What's new\" window was last closed. Clear it to see the window again.");
            CfgDeveloperTools = cfg.Bind("Developer", "EnableTools", false,
                "Enable the developer tools screen (F8) and disposable siege tests. Siege tests never overwrite campaign saves.");
            CfgMusicVolume = cfg.Bind("Audio", "MusicVolume", 0.8f,
                new ConfigDescription("Volume of the mod's own music on the campaign map and in its battles (0 = silent). TABS's own music volume setting applies on top. TABS's music is muted while the Bannerlord mode is open.", new AcceptableValueRange<float>(0f, 1f)));
            CfgUiSoundVolume = Config.Bind("Audio", "UiSoundVolume", 0.8f,
                new ConfigDescription("Volume of the campaign interface's sound effects: button clicks, confirmations, refusals and panels opening or closing (0 = silent). TABS's own volume settings apply on top.", new AcceptableValueRange<float>(0f, 1f)));
            CfgTutorialNeverAsk = cfg.Bind("Tutorial", "NeverAsk", false, "Don't ask about the tutorial when a new campaign begins. It can still be started from the Escape menu or the start screen.");
            // Any exception during load disables the plugin and becomes a compatibility problem,
            // so Awake itself does not throw.
            try
            {
                // Saves live under BepInEx's config folder, in TabsBannerlord/saves, not beside
                // the plugin.
                Saves = new SaveSystem(Path.Combine(Paths.ConfigPath, "TabsBannerlord", "saves"));
                // Content loads before the checks, so the Enabled assignment below can require it.
                LoadContent();
                RunCompatibilityChecks();
                // Harmony patches are applied only when no checked member is missing. A single
                // problem leaves the game unpatched and Enabled false.
                if (CompatibilityProblems.Count == 0)
                {
                    _harmony = new Harmony(MainGuid);
                    // Patching can succeed while content is missing, and the plugin still stays
                    // disabled in that case.
                    try { _harmony.PatchAll(typeof(BannerlordPlugin).Assembly); Enabled = Content is not null; }
                    catch (System.Exception e) { CompatibilityProblems.Add("Harmony patching failed: " + e.Message); _harmony.UnpatchAll(_harmony.Id); Enabled = false; }
                }
                // The audit is written whether or not the plugin ended up enabled, so a disabled
                // load still leaves its problem list on disk.
                WriteRuntimeAudit();
                Logger.LogInfo($"TABS Bannerlord {Version} loaded. Enabled={Enabled}. Content={(Content is null ? "missing: " + ContentError : Content.Pack.Id + " v" + Content.Pack.Version)}. Saves: {Saves.Directory}");
                foreach (string problem in CompatibilityProblems) Logger.LogError("Compatibility: " + problem);
            }
            catch (System.Exception e) { Enabled = false; CompatibilityProblems.Add(e.Message); Logger.LogError(e); }
        }

        /// <summary>
        /// Message from the last content load failure, shown in the load log line when Content is
        /// null.
        /// </summary>
        internal string ContentError = "";

        private void LoadContent()
        {
            // Every *.json file in the content folder is read as UTF-8 and keyed by its file name.
            // Mod packages are discovered first, so their content can be merged in by
            // LoadWithMods.
            string dir = Path.Combine(PluginDir, "content");
            try
            {
                ModRegistry.Discover(Log.LogInfo);
                var files = new Dictionary<string, string>();
                foreach (string path in Directory.GetFiles(dir, "*.json")) files[Path.GetFileName(path)] = File.ReadAllText(path, System.Text.Encoding.UTF8);
                Content = TabsBannerlord.Core.Content.ContentDatabase.LoadWithMods(files, ModRegistry.Content(), out var results);
                // Per-mod results go back to the registry and into the log. A mod whose content
                // fails is logged as left out while the rest still load.
                ModRegistry.ContentResults(results);
                foreach (var r in results) if (r.Loaded) Log.LogInfo("[mods] content of " + r.Id + " loaded."); else Log.LogError("[mods] content of " + r.Id + " left out: " + r.Error);
                ModRegistry.ReadAssets(Log.LogWarning);
                // Battle scenes are available only when some mod supplied a model, and that model
                // overrides the map and siege geometry.
                TabsBannerlord.Core.Campaign.Campaign.BattleSceneAvailable = ModRegistry.HasModel;
                TabsBannerlord.MapPresentation.CampaignMapGeometry.ModelOverride = ModRegistry.Model;
                TabsBannerlord.SiegePresentation.SiegeBattleGeometry.ModelOverride = ModRegistry.Model;
            }
            catch (System.Exception e)
            {
                // Any failure leaves Content null. Awake then keeps the plugin disabled, and the
                // load log shows ContentError.
                Content = null;
                ContentError = e.Message;
                Logger.LogError("Campaign content failed to load from " + dir + ": " + e.Message);
            }
        }

        /// <summary>
        /// Looks up a fixed list of TABS methods and fields by name through Harmony's AccessTools.
        /// Each miss adds one "Missing Type.member" entry, and any entry at all stops Awake from
        /// patching.
        /// </summary>
        private void RunCompatibilityChecks()
        {
            Req(typeof(Landfall.TABS.GameMode.BaseGameMode), nameof(Landfall.TABS.GameMode.BaseGameMode.DecideWinner));
            Req(typeof(Landfall.TABS.GameMode.BaseGameMode), nameof(Landfall.TABS.GameMode.BaseGameMode.StartGame));
            Req(typeof(Landfall.TABS.GameMode.BaseGameMode), nameof(Landfall.TABS.GameMode.BaseGameMode.UpdateForEnterExitBattle));
            Req(typeof(Landfall.TABS.GameMode.BaseGameMode), nameof(Landfall.TABS.GameMode.BaseGameMode.PlacementStateUpdate));
            Req(typeof(Landfall.TABS.GameMode.BaseGameMode), nameof(Landfall.TABS.GameMode.BaseGameMode.OnWinnerDecided));
            Req(typeof(Landfall.TABS.GameState.GameStateManager), nameof(Landfall.TABS.GameState.GameStateManager.EnterBattleState));
            Req(typeof(Landfall.TABS.PlacementUI), nameof(Landfall.TABS.PlacementUI.StartBattle));
            Req(typeof(Landfall.TABS.Services.TimeService), nameof(Landfall.TABS.Services.TimeService.Pause));
            // Passing parameter types pins the lookup to that exact overload, so a signature
            // change counts as missing even when the name remains.
            Req(typeof(Landfall.TABS.Services.TimeService), nameof(Landfall.TABS.Services.TimeService.SetState), typeof(float), typeof(float), typeof(bool));
            Req(typeof(CameraAbilityPossess), nameof(CameraAbilityPossess.EnterUnit));
            Req(typeof(CameraAbilityPossess), nameof(CameraAbilityPossess.ExitUnit));
            Req(typeof(HealthHandler), nameof(HealthHandler.TakeDamage), typeof(float), typeof(Vector3), typeof(Landfall.TABS.Unit), typeof(DamageType));
            Req(typeof(HealthHandler), nameof(HealthHandler.Die), typeof(Landfall.TABS.Unit));
            ReqField(typeof(HealthHandler), "unit");
            Req(typeof(WeaponHandler), nameof(WeaponHandler.Attack));
            Req(typeof(ConditionalEvent), nameof(ConditionalEvent.CheckConditionsUpdate));
            Req(typeof(ConditionalEvent), nameof(ConditionalEvent.CheckConditions));
            Req(typeof(ProjectileHit), nameof(ProjectileHit.Hit));
            Req(typeof(Landfall.TABS.AI.UnitAPI), nameof(Landfall.TABS.AI.UnitAPI.SetLookDirection));
            Req(typeof(Landfall.TABS.AI.UnitAPI), nameof(Landfall.TABS.AI.UnitAPI.SetMovementSpeed));
            Req(typeof(Landfall.TABS.UnitPlacement.UnitPlacementBrush), nameof(Landfall.TABS.UnitPlacement.UnitPlacementBrush.PlaceUnitInternal));
            Req(typeof(Landfall.TABS.UnitPlacement.UnitPlacementBrush), nameof(Landfall.TABS.UnitPlacement.UnitPlacementBrush.RemoveUnitInternal));
            Req(typeof(Landfall.TABS.UnitPlacement.UnitPlacementBrush), nameof(Landfall.TABS.UnitPlacement.UnitPlacementBrush.ShouldUpdate), typeof(bool));
            Req(typeof(Landfall.TABS.UnitPlacement.UnitPlacementBrush), nameof(Landfall.TABS.UnitPlacement.UnitPlacementBrush.Update));
            ReqField(typeof(Landfall.TABS.UnitPlacement.UnitPlacementBrush), "m_shouldUpdate");
            Req(typeof(Landfall.TABS.SandboxPlacementCamera), nameof(Landfall.TABS.SandboxPlacementCamera.AllowMovement), typeof(bool));
            ReqField(typeof(Landfall.TABS.SandboxPlacementCamera), "m_AllowMovement");
            ReqField(typeof(Landfall.TABS.SandboxPlacementCamera), "m_cameraMovement");
            ReqField(typeof(Landfall.TABS.SandboxPlacementCamera), "m_PlacementCameraForce");
            Req(typeof(CameraMovement), nameof(CameraMovement.ApplyVelocityRaw), typeof(Vector3));
            ReqField(typeof(Landfall.TABS.GameMode.BaseGameMode), "PlacementUI");

            Req(typeof(Landfall.TABS.Budget.BattleBudget), nameof(Landfall.TABS.Budget.BattleBudget.GetBudget), typeof(Landfall.TABS.Team));
            Req(typeof(Landfall.TABS.Budget.BattleBudget), nameof(Landfall.TABS.Budget.BattleBudget.SetBudget), typeof(Landfall.TABS.Team), typeof(int));
            Req(typeof(Landfall.TABS.UnitBlueprint), nameof(Landfall.TABS.UnitBlueprint.Spawn), typeof(Vector3), typeof(Quaternion), typeof(Landfall.TABS.Team), typeof(float), typeof(TFBGames.UnitPoolInfo?));
            Req(typeof(Landfall.TABS.UnitSpawner), nameof(Landfall.TABS.UnitSpawner.Spawn));
            Req(typeof(TransferPossession), nameof(TransferPossession.Transfer), typeof(GameObject));
            Req(typeof(CopySelf), nameof(CopySelf.DoEffect));
            Req(typeof(MeleeWeaponCopySelf), nameof(MeleeWeaponCopySelf.DoEffect), typeof(Transform), typeof(Collision));
            Req(typeof(MeleeWeaponCopySelf), nameof(MeleeWeaponCopySelf.OnSpawnedUnit), typeof(Landfall.TABS.Unit), typeof(GameObject), typeof(Vector3), typeof(bool));
            Req(typeof(TeamHolder), nameof(TeamHolder.AddTeamHolder), typeof(GameObject), typeof(Landfall.TABS.Unit), typeof(TeamHolder));
            Req(typeof(TeamHolder), nameof(TeamHolder.AddTeamHolder), typeof(GameObject), typeof(GameObject));
            Req(typeof(TeamHolder), nameof(TeamHolder.InitializeOnSpawn));
            Req(typeof(TeamHolder), nameof(TeamHolder.Release));
            Req(typeof(RangeWeapon), nameof(RangeWeapon.SetTeamHolder), typeof(GameObject), typeof(Rigidbody));
            Req(typeof(ProjectileHit), nameof(ProjectileHit.Spawn), typeof(ObjectToSpawn), typeof(HitData));
            Req(typeof(ProjectileHit), nameof(ProjectileHit.ResetTeam));
            ReqField(typeof(ProjectileHit), "teamHolder");
            ReqField(typeof(TeamHolder), "rootTeam");
            ReqField(typeof(Landfall.TABS.UnitSpawner), "rootUnit");
            ReqField(typeof(Landfall.TABS.UnitSpawner), "teamHolder");
            ReqField(typeof(CopySelf), "done");
            ReqField(typeof(Landfall.TABS.Unit), "spawnedObjects");
            ReqField(typeof(RiderHolder), "riders");
            ReqField(typeof(TeamHolder), "spawner");
            Req(typeof(TABSSceneManager), nameof(TABSSceneManager.LoadMap));
            ReqField(typeof(Landfall.TABS.Unit), "dead");
            ReqField(typeof(Landfall.TABS.Unit), "api");
            ReqField(typeof(DataHandler), "health");
            ReqField(typeof(DataHandler), "allRigs");
            ReqField(typeof(DataHandler), "mainRig");
            ReqField(typeof(DataHandler), "cantFallForSeconds");
            Req(typeof(Landfall.TABS.AI.UnitAPI), nameof(Landfall.TABS.AI.UnitAPI.SetLookDirection), typeof(Vector3), typeof(bool));
            Req(typeof(Landfall.TABS.AI.UnitAPI), nameof(Landfall.TABS.AI.UnitAPI.SetMovementSpeed), typeof(float), typeof(bool));
        }

        /// <summary>
        /// With no argument types the lookup matches by name alone; with types it must match that
        /// exact parameter list.
        /// </summary>
        private void Req(System.Type type, string name, params System.Type[] args)
        {
            var method = args.Length == 0 ? AccessTools.Method(type, name) : AccessTools.Method(type, name, args);
            if (method == null) CompatibilityProblems.Add("Missing " + type.Name + "." + name);
        }

        /// <summary>
        /// Accepts either a field or a property of that name, so a field turned into a property
        /// still passes.
        /// </summary>
        private void ReqField(System.Type type, string name)
        {
            if (AccessTools.Field(type, name) == null && AccessTools.Property(type, name) == null)
                CompatibilityProblems.Add("Missing " + type.Name + "." + name);
        }

        private void FixedUpdate()
        {
            // Physics work runs only during a battle inside the mode. Each step's time is recorded
            // as PhysicsStep.
            if (!Enabled || !ModeEntered || ActiveBattle is null) return;
            long t = BattlePerf.Start();
            // An exception from the battle's physics step goes to the session's Crash instead of
            // escaping Unity's callback.
            try { ActiveBattle.FixedUpdate(); } catch (System.Exception e) { ActiveBattle.Crash(e); }
            BattlePerf.Stop(BattlePerf.Part.PhysicsStep, t);
        }

        private void Update()
        {
            // A disabled plugin still keeps its main-menu buttons in place. EnterMode can then set
            // ModeEntered, and OnGUI, which does not check Enabled, draws the interface.
            if (!Enabled) { ScanMainMenu(); return; }
            // The frame capture helper is created on the first enabled frame and updated before
            // everything else.
            if (Capture is null) Capture = new FrameCapture(this);
            Capture.Update();
            ScanMainMenu();
            TabsBannerlord.Modding.BannerlordApi.Tick();
            UpdateMusic();
            // Once the TABS unit database is ready, the content inventory is exported a single
            // time. The weapon dump is written too when developer tools are on or when the dump
            // file does not exist yet.
            if (!_inventoryDone && TabsAdapter.DatabaseReady)
            {
                _inventoryDone = true;
                try { ContentInventory.Export(this); } catch (System.Exception e) { Logger.LogWarning("Content inventory failed: " + e.Message); }
                if (CfgDeveloperTools.Value || !File.Exists(Path.Combine(Paths.BepInExRootPath, "TabsBannerlord-weapon-dump.txt")))
                    WeaponPrefabDump.Write(id => Content?.Units.FirstOrDefault(u => u.Id == id)?.TabsUnitId);
            }
            // Each campaign object gets its wardrobe and abilities imported once, when it becomes
            // Campaign and the database is ready. Test campaigns and newly loaded campaigns are
            // included.
            if (Campaign is not null && !ReferenceEquals(_wardrobeCampaign, Campaign) && TabsAdapter.DatabaseReady) ImportWardrobe(Campaign);
            if (Intro is not null && Intro.Finished) Intro = null;
            // While an intro plays it takes the frame: nothing below runs, though input stays held
            // for the campaign if the mode is entered.
            if (Intro is not null)
            {
                if (ModeEntered) KeepInputForCampaign();
                Intro.Update();
                return;
            }
            // A new intro is polled for only with no battle running and no look sheet open. If one
            // starts, this frame ends here.
            if (ActiveBattle is null && !LookSheet.Running) Intro = IntroPlayer.Poll(this);
            if (Intro is not null) return;
            PerfMonitor.Frame(ModeEntered && ActiveBattle is null && Campaign is not null && Ui.Screen == UiScreen.Map, Log);
            BattlePerf.Frame(ModeEntered ? ActiveBattle : null, ShowPerfOverlay, Log);
            // Fast physics is on only when the setting is enabled and a real battle is in its
            // fighting phase. Town visits are excluded, and every other frame switches it back
            // off.
            FastPhysics.Update(CfgFastPhysics.Value && ModeEntered && ActiveBattle is not null && ActiveBattle.Phase == BattlePhase.Fighting && !ActiveBattle.IsTownVisit);
            LookSheet.Poll(this);
            LookStarters.Poll(this);
            // Sandbox maps are updated before the ModeEntered gate, because LaunchSandbox leaves
            // the mode. A throwing scene is logged and disposed, and it is dropped once it reports
            // Finished.
            if (Sandbox is not null)
            {
                try { Sandbox.Update(); }
                catch (System.Exception e) { Log.LogError("[sandbox] " + e); Sandbox.Dispose(); }
                if (Sandbox.Finished) Sandbox = null;
            }
            if (!ModeEntered) return;
            KeepInputForCampaign();
            // With a battle running, only the battle and its input are updated, and the campaign
            // does not tick. The performance-overlay key is read only here, and any exception goes
            // to the battle's Crash.
            if (ActiveBattle is not null)
            {
                try { long t = BattlePerf.Start(); ActiveBattle.Update(); BattlePerf.Stop(BattlePerf.Part.BattleUpdate, t);
                    if (Input.GetKeyDown(CfgPerfOverlay.Value)) ShowPerfOverlay = !ShowPerfOverlay;
                    UpdateBattleInput(); }
                catch (System.Exception e) { ActiveBattle.Crash(e); }
                return;
            }
            // The game settings and developer screens stop the campaign entirely: no recovery, cut
            // scene, tick or autosave runs while they are open.
            if (Ui.Screen == UiScreen.GameSettings) { Ui.UpdateGameSettings(); return; }
            if (Ui.Screen == UiScreen.Developer) { Ui.UpdateDeveloperSkip(); return; }
            RecoverStrandedEncounter();
            PlayPendingCutScene();
            // A test that does not run campaign time stops here, before the tick and autosave.
            if (IsDeveloperSiege && !_developerSiegeCampaignTime) return;
            if (Campaign is not null)
            {
                float pace = CfgCampaignPace.Value;
                // A configured pace of NaN or infinity falls back to 0.25. Anything else is
                // clamped, so a frame of 0.016 s at pace 0.25 advances the campaign by 0.004 s,
                // and a pace of 5 is treated as 2.
                if (float.IsNaN(pace) || float.IsInfinity(pace)) pace = 0.25f;
                long t = PerfMonitor.Start();
                // Unscaled time keeps the campaign clock independent of Unity's time scale. The
                // modal flag is passed so the campaign knows a window is open.
                Campaign.Tick(Time.unscaledDeltaTime * Mathf.Clamp(pace, 0.05f, 2f), Ui.IsModalOpen);
                PerfMonitor.Stop(PerfMonitor.Part.Simulation, t);
                // Events raised by this tick become notifications before the autosave check runs.
                HandleCampaignEvents();
                MaybeAutosave();
            }
        }

        private void UpdateMusic()
        {
            try
            {
                // The music and UI sound players are created the first time this runs, from the
                // music and sounds folders beside the plugin.
                if (_music is null) _music = new MusicPlayer(this, Path.Combine(PluginDir, "music"));
                TabsBannerlord.Core.Audio.MusicScene scene = TabsBannerlord.Core.Audio.MusicScene.Outside;
                bool critical = false; bool won = false;
                BattleSession battle = ActiveBattle;
                // Outside the mode the scene stays Outside. On the map it is CampaignMap. A town
                // visit is BattleLoading until its scene has loaded and TownVisit after that.
                if (!ModeEntered) scene = TabsBannerlord.Core.Audio.MusicScene.Outside;
                else if (battle is null) scene = TabsBannerlord.Core.Audio.MusicScene.CampaignMap;
                else if (battle.IsTownVisit)
                    scene = battle.Phase == BattlePhase.Loading ? TabsBannerlord.Core.Audio.MusicScene.BattleLoading : TabsBannerlord.Core.Audio.MusicScene.TownVisit;
                else
                {
                    // Siege and keep battles are flagged critical, which is passed to
                    // MusicCues.Choose.
                    critical = battle.IsSiegeBattle || battle.IsKeepBattle;
                    switch (battle.Phase)
                    {
                        case BattlePhase.Loading: scene = TabsBannerlord.Core.Audio.MusicScene.BattleLoading; break;
                        case BattlePhase.Placing:
                        case BattlePhase.Deploying:
                        case BattlePhase.Fighting: scene = battle.IsTournament ? TabsBannerlord.Core.Audio.MusicScene.ArenaField : TabsBannerlord.Core.Audio.MusicScene.BattleField; break;
                        // A result counts as won only when the commit exists, succeeded, has a
                        // report and the report says the player won. Any missing piece falls back
                        // to the losing cue.
                        case BattlePhase.Results: scene = TabsBannerlord.Core.Audio.MusicScene.BattleResults; won = battle.Commit is not null && battle.Commit.Success && battle.Commit.Report is not null && battle.Commit.Report.PlayerWon; break;
                        default: scene = TabsBannerlord.Core.Audio.MusicScene.BattleResults; break; // won stays false: a battle that never finished: the mod's own music, not the game's
                    }
                }
                // While an intro plays, no cue is chosen.
                var cue = Intro is null ? TabsBannerlord.Core.Audio.MusicCues.Choose(scene, critical, won) : TabsBannerlord.Core.Audio.MusicCue.None;
                _music.Update(cue, ModeEntered, CfgMusicVolume.Value);
                if (UiAudio is null) UiAudio = new UiSoundPlayer(this, Path.Combine(PluginDir, "sounds"));
                UiAudio.Update(ModeEntered, CfgUiSoundVolume.Value, _music.MusicGroup);
            }
            catch (System.Exception e) { if (!_musicErrorLogged) { _musicErrorLogged = true; Log.LogWarning("[music] " + e); } }
        }
        private bool _musicErrorLogged;

        private void OnGUI()
        {
            // This import draw runs before every other check, even outside the mode and during an
            // intro.
            UnitCreatorImport.Draw(this);
            // An intro draws alone; the campaign interface is skipped that frame.
            if (Intro != null) { Intro.OnGUI(); return; }
            if (!ModeEntered) return;
            // While a frame capture hides the interface, nothing this mod draws is shown.
            if (FrameCapture.Active && Capture.HideInterface && Ui.Screen != UiScreen.Start) return;
            long t = PerfMonitor.Start();
            long bt = BattlePerf.Start();
            // The event type is read before Ui.Draw, so the time is split by repaint versus input
            // events.
            bool repaint = UnityEngine.Event.current.type == EventType.Repaint;
            Ui.Draw();
            PerfMonitor.Stop(PerfMonitor.Part.Interface, t);
            BattlePerf.Stop(BattlePerf.Part.Interface, bt);
            // The same start time is stopped twice, so the interval counts under both Interface
            // and the repaint or input part.
            BattlePerf.Stop(repaint ? BattlePerf.Part.GuiRepaint : BattlePerf.Part.GuiInput, bt);
        }

        private void OnDestroy()
        {
            // Fast physics is switched off first, whatever state the game is in when the plugin is
            // destroyed.
            FastPhysics.Update(false); // leave the physics settings as TABS expects them
            // The plugin autosaves on close only outside tests and battles. Any save error is
            // ignored here.
            try { if (!IsDeveloperSiege && Campaign is not null && ActiveBattle is null) SaveCampaign(ActiveSlot, SaveKind.Autosave, "game closed"); } catch (System.Exception) { }
            try { ActiveBattle?.ReleaseEquipment(); } catch (System.Exception e) { Logger.LogWarning("[battle] equipment cleanup: " + e.Message); }
            try { Intro?.Dispose(); } catch (System.Exception) { }
            try { _music?.Dispose(); UiAudio?.Dispose(); } catch (System.Exception e) { Logger.LogWarning("[music] cleanup: " + e.Message); }
            RestoreInput();
            RestoreMainMenu();
            if (_ui is not null) _ui.Dispose();
            if (_menuButton != null) Object.Destroy(_menuButton);
            if (_mapsButton != null) Object.Destroy(_mapsButton);
            // Patches are removed after the UI and buttons have been cleaned up, and the static
            // handle is cleared last.
            if (_harmony is not null) _harmony.UnpatchAll(_harmony.Id);
            Instance = null;
        }

        /// <summary>
        /// The campaign interface is created on first use.
        /// </summary>
        internal CampaignUi Ui => _ui ??= new CampaignUi(this);
        internal string PluginDir = "";
        internal IntroPlayer Intro;
        private MusicPlayer _music;
        internal UiSoundPlayer UiAudio;
        internal ConfigEntry<float> CfgMusicVolume;
        internal ConfigEntry<float> CfgNightVisibility;
        internal ConfigEntry<float> CfgUiSoundVolume;
        internal ConfigEntry<bool> CfgTutorialNeverAsk;
        private CampaignUi _ui;
        private void ScanMainMenu()
        {
            // Runs at most once per unscaled second. It stops searching once both buttons exist,
            // and runs again after a scene change destroys them.
            if (Time.unscaledTime < _nextMenuScan) return;
            _nextMenuScan = Time.unscaledTime + 1f;
            if (!TABSSceneManager.IsInMainMenuScene() || _menuButton != null && _mapsButton != null) return;
            // Finds TABS's campaign button by its scene path first. If that fails, it takes any
            // loaded button named CampaignButton; the scene check excludes prefabs and assets that
            // FindObjectsOfTypeAll also returns.
            var original = GameObject.Find("Canvas/TitleSafe/SafeSpace/Main/Group/CampaignButton")
                ?? Resources.FindObjectsOfTypeAll<UnityEngine.UI.Button>()
                    .Where(x => x.gameObject.scene.IsValid() && x.name == "CampaignButton").Select(x => x.gameObject).FirstOrDefault();
            if (original == null) return;
            var buttonParent = original.transform.parent;
            if (_menuButton == null)
            {
                // A button already present under that name is reused, so losing the reference does
                // not create a duplicate.
                var existingButton = buttonParent.Find("TabsBannerlordButton");
                _menuButton = existingButton != null ? existingButton.gameObject : MenuButton(original, "TabsBannerlordButton", "BANNERLORD", original.transform.GetSiblingIndex() + 1, EnterMode);
            }
            if (_mapsButton == null)
            {
                var existingMapsButton = buttonParent.Find("TabsBannerlordMapsButton");
                // The maps button goes right after the mode's own button, or after the campaign
                // button if the first could not be made.
                _mapsButton = existingMapsButton != null ? existingMapsButton.gameObject : MenuButton(original, "TabsBannerlordMapsButton", "BANNERLORD MAPS", (_menuButton ?? original).transform.GetSiblingIndex() + 1, EnterSandboxMaps);
            }
            if (MainMenuButtons.Instance != null)
            {
                // The main menu's private RebuildNavigation is called by reflection so keyboard
                // and controller navigation includes the new buttons. If the method is missing,
                // nothing is called.
                var rebuild = typeof(MainMenuButtons).GetMethod("RebuildNavigation",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                rebuild?.Invoke(MainMenuButtons.Instance, null);
            }
            // Forces the button column to lay out again at once with the added children.
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(buttonParent as RectTransform);
            Logger.LogInfo("Bannerlord main-menu button installed.");
        }

        private static GameObject MenuButton(GameObject original, string name, string text, int index, UnityEngine.Events.UnityAction click)
        {
            // The clone copies the campaign button's look and components. It is placed at the
            // given index among its siblings.
            var button = Object.Instantiate(original, original.transform.parent);
            button.name = name; button.transform.SetSiblingIndex(index);
            var component = button.GetComponent<UnityEngine.UI.Button>();
            // A fresh onClick event drops the listeners copied from the original, so the clone
            // runs only the given action.
            component.onClick = new(); component.onClick.AddListener(click); component.interactable = true;
            // Localization on every child label is switched off before the text is set, so the
            // label keeps the given text.
            foreach (var localized in button.GetComponentsInChildren<LocalizeText>(true)) { localized.Localized = false; localized.LocaleID = text; }
            foreach (var label in button.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true)) label.text = text;
            button.SetActive(true); return button;
        }

        /// <summary>
        /// Opens the sandbox map list without loading a campaign, hiding the TABS menu behind it.
        /// </summary>
        internal void EnterSandboxMaps() { ModeEntered = true; HideMainMenu(); Notice = ""; Ui.OpenSandboxMaps(); }
        internal void LaunchSandbox(SandboxMapOptions options)
        {
            // Sandbox maps refuse to start while a campaign or battle is loaded.
            if (Campaign is not null || ActiveBattle is not null) { Notice = "Leave the campaign first."; return; }
            if (Sandbox is not null) { Sandbox.Dispose(); Sandbox = null; }
            // The scene receives a clone, so later edits to the options in the interface do not
            // reach the running scene.
            var toLaunch = (SandboxMapOptions)options.Clone();
            Sandbox = SandboxScene.Launch(this, toLaunch, out var error);
            if (Sandbox is null) { Notice = error; return; }
            // A launched sandbox leaves the mode: the map preview and map are suspended, and TABS
            // gets back its input and main menu while the scene runs.
            Notice = ""; _ui?.DisposeSandboxPreview(); _ui?.SuspendMap(); ModeEntered = false; RestoreInput(); RestoreMainMenu();
        }
        internal void EnterMode() { ModeEntered = true; HideMainMenu(); Ui.OpenStartScreen(); }
        internal void ExitMode()
        {
            // Leaving the mode is refused while a battle runs. During a test it only returns to
            // the player's campaign and stays in the mode.
            if (ActiveBattle is not null) return;
            if (IsDeveloperSiege) { ReturnFromDeveloperSiege(); return; }
            // Leaving autosaves the campaign first, then drops it. TABS's main menu is reloaded if
            // the game is elsewhere.
            if (Campaign is not null) SaveCampaign(ActiveSlot, SaveKind.Autosave, "left the campaign");
            _ui?.DisposeSandboxPreview();
            _ui?.SuspendMap();
            ModeEntered = false; Campaign = null; RestoreInput(); RestoreMainMenu();
            if (!TABSSceneManager.IsInMainMenuScene()) TABSSceneManager.LoadMainMenu();
        }

        private void HideMainMenu()
        {
            var original = _menuButton ?? _mapsButton;
            // Nothing happens when neither button exists yet or the menu is already hidden, so the
            // saved settings are never overwritten by the hidden ones.
            if (original == null || _hiddenMenu != null) return;
            // The CanvasGroup sits on the buttons' parent, the whole menu column. An existing
            // group is reused, otherwise one is added.
            var group = original.transform.parent.gameObject; _hiddenMenu = group.GetComponent<CanvasGroup>() ?? group.AddComponent<CanvasGroup>();
            _oldAlpha = _hiddenMenu.alpha; _oldInteractable = _hiddenMenu.interactable; _oldRaycasts = _hiddenMenu.blocksRaycasts;
            _hiddenMenu.alpha = 0; _hiddenMenu.interactable = false; _hiddenMenu.blocksRaycasts = false;
        }
        private void RestoreMainMenu()
        {
            // Restores the three saved settings and forgets the group, so a later HideMainMenu
            // saves afresh.
            if (_hiddenMenu != null) { _hiddenMenu.alpha = _oldAlpha; _hiddenMenu.interactable = _oldInteractable; _hiddenMenu.blocksRaycasts = _oldRaycasts; }
            _hiddenMenu = null;
        }
        private void KeepInputForCampaign()
        {
            // During fighting TABS gets its event systems back. The rest of this method holds
            // input only outside the fight.
            if (ActiveBattle is not null && ActiveBattle.Phase == BattlePhase.Fighting) { RestoreInput(); return; }
            // The game settings screen gives TABS its input back and frees the cursor.
            if (Ui.Screen == UiScreen.GameSettings)
            {
                RestoreInput();
                Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
                return;
            }
            // Disables the current event system. If that makes EventSystem.current report another
            // enabled system, that one is taken too, up to eight. Each disabled system is kept for
            // RestoreInput.
            for (int i = 0; i < 8 && EventSystem.current != null && EventSystem.current.enabled; i++)
            {
                var current = EventSystem.current;
                _suspendedEvents.Add(current);
                current.enabled = false;
                if (EventSystem.current == current) break;
            }
            // About once a second, every enabled event system in the scene is disabled as well,
            // which catches systems created after the loop above.
            if (Time.unscaledTime >= _nextEventScan)
            {
                _nextEventScan = Time.unscaledTime + 1f;
                foreach (var events in Object.FindObjectsOfType<EventSystem>())
                    if (events.enabled) { _suspendedEvents.Add(events); events.enabled = false; }
            }
            // Deployment aiming locks and hides the cursor; otherwise the cursor stays free and
            // visible for the interface.
            bool aiming = ActiveBattle is not null && ActiveBattle.DeploymentAiming;
            Cursor.lockState = aiming ? CursorLockMode.Locked : CursorLockMode.None; Cursor.visible = !aiming;
            // Rehides TABS's main menu when its scene is showing without the menu hidden, for
            // example after LaunchBattle restored it.
            if (TABSSceneManager.IsInMainMenuScene() && _hiddenMenu == null) HideMainMenu();
        }
        private void RestoreInput()
        {
            // Resetting the scan time makes the next KeepInputForCampaign sweep the scene at once.
            _nextEventScan = 0f;
            foreach (var eventSystem in _suspendedEvents)
                if (eventSystem != null) eventSystem.enabled = true;
            _suspendedEvents.Clear();
        }

        internal string NewCampaignSlot(string stem)
        {
            // Adds a numeric suffix until the name is free. If the sanitized stem "x" is taken, it
            // tries "x-2", then "x-3", and so on.
            string baseSlot = SaveSystem.SanitizeSlot(stem);
            string result = baseSlot; int suffix = 2;
            while (NewCampaignSlotExists(result)) result = baseSlot + "-" + suffix++;
            return result;
        }

        private readonly List<EventSystem> _suspendedEvents = new();
        private float _nextEventScan;
        /// <summary>
        /// A slot counts as taken when its save path, or that path with .bak, .gen or .tmp added,
        /// exists as a file or a directory.
        /// </summary>
        private bool NewCampaignSlotExists(string slot)
        {
            string path = Saves.PathFor(slot);
            return new[] { path, path + ".bak", path + ".gen", path + ".tmp" }.Any(file => File.Exists(file) || Directory.Exists(file));
        }

        internal void StartNewCampaign(NewCampaignOptions options, string slot)
        {
            // New campaigns are refused during a test or battle, which keeps a test campaign from
            // becoming the player's.
            if (IsDeveloperSiege || ActiveBattle is not null) { Notice = "Finish the battle and leave the siege test before creating a campaign."; return; }
            var setupErrors = CampaignFactory.ValidateOptions(Content, options);
            if (setupErrors.Count > 0) { Notice = string.Join(" ", setupErrors); return; }
            try
            {
                // The new campaign is fully built and checked before anything is written or
                // assigned. Any refusal leaves the current Campaign untouched.
                var state = CampaignFactory.Create(Content, options);
                var archetype = Content.Units.Get(state.State.PlayerHero.UnitId);
                // The hero's TABS unit must exist in the loaded database; otherwise the creation
                // stops with a notice and nothing is saved.
                if (!TabsAdapter.DatabaseReady || archetype is null || TabsAdapter.Blueprint(archetype.TabsUnitId) == null)
                {
                    Notice = "This character's TABS archetype is unavailable. Choose another archetype or wait for the unit database to finish loading.";
                    return;
                }
                // Wardrobe and abilities are imported into the new state before the creator's
                // looks are applied. ImportWardrobe also records this object, so Update does not
                // import it again once it becomes Campaign.
                ImportWardrobe(state);
                var lookResult = state.ApplyCreationLooks(options.Looks);
                if (!lookResult.Ok) Logger.LogWarning("[wardrobe] creator looks not applied: " + lookResult.Message);
                else if (lookResult.Message.Length > 0) Logger.LogInfo("[wardrobe] " + lookResult.Message);
                var errors = TabsBannerlord.Core.Diagnostics.InvariantChecker.Check(state);
                if (errors.Count > 0) { Notice = "This character could not start a valid campaign: " + string.Join(" ", errors.Take(3)); return; }
                // The slot is sanitized and checked again just before writing, so an existing slot
                // is never overwritten by a new campaign.
                slot = SaveSystem.SanitizeSlot(slot);
                if (NewCampaignSlotExists(slot))
                {
                    Notice = "That save slot is already in use. Begin again to choose a fresh slot.";
                    return;
                }
                // The first save is written before Campaign changes. A failed write leaves the
                // previous campaign in place, with the error shown.
                var write = Saves.Save(state.State, slot, SaveKind.Manual, "new campaign");
                if (!write.Success) { Notice = write.Error; return; }
                Campaign = state; ActiveSlot = slot; Notice = "";
                Ui.OpenMap();
                // The intro starts after the map opens, and the tutorial question is set to follow
                // it.
                Intro = IntroPlayer.Play(this, state);
                Ui.AskTutorialAfterIntro = true;
            }
            catch (System.Exception e) { Logger.LogError("Character creation failed: " + e); Notice = "Could not create this character: " + e.Message; }
        }
        private void ImportWardrobe(TabsBannerlord.Core.Campaign.Campaign c)
        {
            // The campaign is recorded before reading, so a read that fails is not retried every
            // frame by Update.
            _wardrobeCampaign = c;
            try { var catalogue = WardrobeCatalogueReader.Read(Content);
                // Only pieces new to this campaign are counted as added, so reimporting into a
                // campaign that already has the catalogue adds nothing.
                int added = c.ImportWardrobe(catalogue);
                Logger.LogInfo("[wardrobe] " + catalogue.Pieces.Count + " TABS clothing pieces (" + added + " new to this campaign); " + catalogue.UnitPieces.Count + " campaign troops' outfits read.");
            }
            catch (System.Exception e) { Logger.LogWarning("[wardrobe] could not read the game's clothing: " + e.Message); }
            // The same for fighting: the special abilities the game defines. If the
            // catalogue cannot be read the campaign still starts and every troop keeps
            // its ordinary attacks.
            try { var abilities = AbilityCatalogueReader.Read(); int added = c.ImportAbilities(abilities);
                Logger.LogInfo("[abilities] " + abilities.Count + " TABS special abilities (" + added + " new to this campaign); " + c.ActiveTournaments.Count() + " tournaments announced.");
            }
            catch (System.Exception e)
            {
                Logger.LogWarning("[abilities] could not read the game's special abilities: " + e.Message);
                // When the abilities cannot be read, tournaments are still set up. A failure there
                // is only logged.
                try { c.EnsureTournaments(); } catch (System.Exception tournamentError) { Logger.LogWarning("[tournaments] " + tournamentError.Message); }
            }
        }
        private TabsBannerlord.Core.Campaign.Campaign _wardrobeCampaign;
        // The background playing now (a ceremony or other cut scene), for the UI to
        // show while it runs. Null between scenes.
        internal CutSceneRequest ActiveCutScene;

        internal bool LoadCampaign(string slot)
        {
            if (IsDeveloperSiege || ActiveBattle is not null) { Notice = "Finish the battle and leave the siege test before loading a campaign."; return false; }
            // Ironman is enforced at the file, not in a menu: the character that is
            // already being played goes to disk first, and if that fails nothing
            // else is loaded. No choice can discard the record in between.
            if (Campaign is not null && Campaign.IsIronman)
            {
                var kept = SaveCampaign(ActiveSlot, SaveKind.Autosave, "before loading");
                if (!kept.Success) { Notice = "Ironman: this campaign could not be saved, so nothing was loaded. " + kept.Error; return false; }
            }
            // The slot is read against the current content. A failed read changes nothing except
            // Notice.
            var read = Saves.Load(slot, Content);
            if (!read.Success) { Notice = read.Error; return false; }
            var state = new TabsBannerlord.Core.Campaign.Campaign(Content, read.State!);
            // A campaign saved mid-battle is a record of an account the player never
            // finished: closed or refused, the battle does not resume and does not
            // count. Resolve it now, before the world is drawn, so reopening the
            // game lands on the map instead of on a "defeat" nobody watched.
            state.RecoverPlayerEncounter("the game closed during the battle");
            // A loaded campaign starts paused.
            state.ForcePause("Loaded");
            // The header's slot name wins over the requested one when present. Notices from the
            // read are shown joined.
            Campaign = state; ActiveSlot = read.Header?.Slot ?? slot; Notice = string.Join(" ", read.Notices);
            // Invariant problems after load are only logged, and the campaign still opens.
            foreach (var problem in TabsBannerlord.Core.Diagnostics.InvariantChecker.Check(state)) Logger.LogWarning("Invariant after load: " + problem);
            Ui.OpenMap();
            return true;
        }
        internal WriteResult SaveCampaign(string slot, SaveKind kind, string description)
        {
            // Tests are refused before anything is touched, so a test campaign cannot reach a save
            // file.
            if (IsDeveloperSiege) return new WriteResult { Error = "Developer battle tests are disposable and cannot be saved." };
            if (Campaign is null) return new WriteResult { Error = "No campaign" };
            // Invariant problems are logged but do not block the save.
            foreach (var problem in TabsBannerlord.Core.Diagnostics.InvariantChecker.Check(Campaign)) Logger.LogWarning("Invariant before save: " + problem);
            // An empty slot is written as "campaign". On failure the error becomes the Notice and
            // is logged.
            var result = Saves.Save(Campaign.State, string.IsNullOrEmpty(slot) ? "campaign" : slot, kind, description);
            if (!result.Success) { Notice = result.Error; Logger.LogError(result.Error); }
            return result;
        }

        /// <summary>
        /// Id of the last encounter an ironman campaign was saved for, so each encounter is saved
        /// once, not every frame.
        /// </summary>
        private string _ironmanEncounterSaved = "";
        /// <summary>
        /// Unscaled time since which the map has been free for a cut scene, or −1 while it is not.
        /// </summary>
        private float _mapQuietSince = -1f;
        private void MaybeAutosave()
        {
            if (IsDeveloperSiege) return;
            // The day is the clock's minute divided by 1440. Minute 4400 is day 3, and with the
            // last autosave on day 1 and an interval of 2, 3 − 1 = 2 reaches the interval and
            // saves.
            var state = Campaign.State; long day = state.Clock.Minute / 1440;
            // An interval below 1 day is treated as 1. No daily save is made while the campaign is
            // frozen for a battle, and the check runs again on a later frame.
            if (day - state.Player.LastAutosaveDay >= System.Math.Max(1, state.Settings.AutosaveIntervalDays) && !Campaign.IsBattleFrozen)
            {
                state.Player.LastAutosaveDay = day;
                // Ironman always saves into its own slot. Other campaigns rotate through the
                // autosave slots the save system hands out.
                SaveCampaign(Campaign.IsIronman ? ActiveSlot : Saves.NextAutosaveSlot(state.Settings.AutosaveSlots, ActiveSlot), SaveKind.Autosave, "daily autosave");
            }
            // Ironman also saves the moment an encounter is put in front of the
            // player, before it is answered.
            var pendingEncounter = Campaign.IsIronman ? Campaign.PendingPlayerEncounter : null;
            // Only ironman campaigns make this save, and only when the pending encounter's id
            // differs from the last one saved.
            if (pendingEncounter is not null && pendingEncounter.Id != _ironmanEncounterSaved)
            {
                _ironmanEncounterSaved = pendingEncounter.Id;
                SaveCampaign(ActiveSlot, SaveKind.Autosave, "encounter");
            }
        }
        internal void SaveAfterBattle() { if (IsDeveloperSiege) return; SaveCampaign(ActiveSlot, SaveKind.PostBattle, "after battle"); }

        private void HandleCampaignEvents()
        {
            // Every event drained this frame becomes one notification.
            foreach (var ev in Campaign.DrainEvents()) Ui.PushNotification(ev);
        }

        internal bool LaunchBattle(TabsBannerlord.Core.Campaign.BattlePlan plan, System.Collections.Generic.IList<int> playerInitial)
        {
            // A null plan or selection is refused before the campaign is asked to validate it.
            if (plan is null || playerInitial is null) { Notice = "No battle is being prepared."; return false; }
            string selectionError = Campaign.ValidateInitialSelection(plan, playerInitial);
            if (!string.IsNullOrEmpty(selectionError)) { Notice = selectionError; return false; }
            try
            {
                Log.LogInfo($"[battle] launching: {plan.Manifest.Combatants.Count} combatants, budget {plan.Budget}, opening {playerInitial.Count} of ours, map {(plan.Map is null ? "none" : plan.Map.Id)}.");
                // The attempt id comes from BeginBattle. The pre-battle save follows it, except
                // during tests, and is made before any session exists.
                string attempt = Campaign.BeginBattle();
                if (!IsDeveloperSiege) SaveCampaign(ActiveSlot, SaveKind.PreBattle, "before battle");
                // TABS's main menu is restored for the session. KeepInputForCampaign hides it
                // again outside the fighting phase.
                RestoreMainMenu();
                ActiveBattle = new BattleSession(this, Campaign, plan, attempt, playerInitial);
                Ui.OpenBattleHud();
                // The session runs as a coroutine on this plugin. Update and FixedUpdate also
                // drive it each frame.
                StartCoroutine(ActiveBattle.Run());
                return true; // ActiveBattle persists until the battle results screen is left.
            }
            catch (System.Exception e)
            {
                Log.LogError("[battle] launch failed: " + e);
                // A failed launch closes any partly built session, clears ActiveBattle, and puts
                // the encounter back to its decision before the map reopens.
                try { ActiveBattle?.Close(); } catch (System.Exception cleanup) { Log.LogWarning("[battle] failed launch cleanup: " + cleanup.Message); }
                ActiveBattle = null;
                Campaign.RecoverPlayerEncounter("the battle could not start");
                Notice = "The battle could not start (" + e.Message + "). You are back at the encounter decision. Details: BepInEx\\LogOutput.log";
                Ui.OpenMap();
                return false;
            }
        }

        // One round of the player's tournament, launched, saved and returned from
        // like every other battle the campaign knows.
        internal bool LaunchTournamentMatch()
        {
            // Refused with no campaign, during a battle, or during a test, without setting Notice.
            if (Campaign is null || ActiveBattle is not null || IsDeveloperSiege) return false;
            // Watching and fighting a round have different refusals.
            string refusal = Campaign.PlayerTournament?.Run?.Spectating == true
                ? Campaign.TournamentWatchReason() : Campaign.TournamentFightReason();
            // A non-empty reason from the campaign refuses the round and becomes the Notice.
            if (refusal.Length > 0) { Notice = refusal; return false; }
            if (!TabsAdapter.DatabaseReady) { Notice = "The unit database is still loading."; return false; }
            try
            {
                var plan = Campaign.PrepareTournamentMatch();
                Log.LogInfo($"[tournament] launching {plan.Encounter.Id}: {plan.PlayerSideAllowance} vs {plan.EnemySideAllowance}.");
                // The round is begun on the campaign and saved as pre-battle before the session is
                // created.
                string attempt = Campaign.BeginTournamentMatch(plan);
                SaveCampaign(ActiveSlot, SaveKind.PreBattle, "before a tournament match");
                RestoreMainMenu();
                ActiveBattle = new BattleSession(this, Campaign, plan, attempt, plan.SuggestedInitial);
                Ui.OpenBattleHud();
                StartCoroutine(ActiveBattle.Run());
                return true;
            }
            catch (System.Exception e)
            {
                Log.LogError("[tournament] launch failed: " + e);
                try { ActiveBattle?.Close(); } catch (System.Exception cleanup) { Log.LogWarning("[tournament] failed launch cleanup: " + cleanup.Message); }
                ActiveBattle = null;
                // A failed round is aborted on the campaign with a reason, not recovered like an
                // ordinary encounter.
                Campaign.AbortTournamentMatch("the match could not start");
                Notice = "The match could not start (" + e.Message + "). Details: BepInEx\\LogOutput.log";
                Ui.OpenMap();
                return false;
            }
        }
        internal bool LaunchTownVisit(TownStart start = TownStart.Gate)
        {
            if (Campaign is null || ActiveBattle is not null || IsDeveloperSiege) return false;
            // The campaign supplies the refusal. An empty string means the visit may start.
            string refusal = Campaign.TownVisitReason();
            if (refusal.Length > 0) { Notice = refusal; return false; }
            if (!TabsAdapter.DatabaseReady) { Notice = "The unit database is still loading."; return false; }
            try
            {
                var plan = Campaign.PrepareTownVisit();
                Log.LogInfo($"[town] walking into {Campaign.State.PlayerParty.CurrentSettlementId} ({start}).");
                RestoreMainMenu();
                // A town visit neither begins a battle attempt nor saves. It reuses the
                // encounter's current attempt id, and the start point is set before Run starts.
                ActiveBattle = new BattleSession(this, Campaign, plan, plan.Encounter.CurrentAttemptId, plan.SuggestedInitial)
                {
                    TownStartAt = start
                };
                Ui.OpenBattleHud();
                StartCoroutine(ActiveBattle.Run());
                return true;
            }
            catch (System.Exception e)
            {
                Log.LogError("[town] visit failed to start: " + e);
                try { ActiveBattle?.Close(); } catch (System.Exception cleanup) { Log.LogWarning("[town] failed visit cleanup: " + cleanup.Message); }
                ActiveBattle = null;
                Notice = "You could not walk in (" + e.Message + "). Details: BepInEx\\LogOutput.log";
                Ui.OpenMap();
                return false;
            }
        }
        internal bool LaunchCrimeMission(System.Func<TabsBannerlord.Core.Campaign.BattlePlan> prepare)
        {
            if (Campaign is null || ActiveBattle is not null || IsDeveloperSiege) return false;
            if (!TabsAdapter.DatabaseReady) { Notice = "The unit database is still loading."; return false; }
            try
            {
                // The plan is prepared inside the try, so a throwing preparation is reported like
                // a failed start.
                var plan = prepare();
                Log.LogInfo($"[crime] {plan.Encounter.Mission} in {Campaign.State.PlayerParty.CurrentSettlementId}.");
                RestoreMainMenu();
                // Crime missions and ceremonies also skip BeginBattle and the pre-battle save,
                // using the encounter's current attempt id.
                ActiveBattle = new BattleSession(this, Campaign, plan, plan.Encounter.CurrentAttemptId, plan.SuggestedInitial);
                Ui.OpenBattleHud();
                StartCoroutine(ActiveBattle.Run());
                return true;
            }
            catch (System.Exception e)
            {
                Log.LogError("[crime] the night's work failed to start: " + e);
                try { ActiveBattle?.Close(); } catch (System.Exception cleanup) { Log.LogWarning("[crime] failed start cleanup: " + cleanup.Message); }
                ActiveBattle = null;
                Notice = "It could not begin (" + e.Message + "). Details: BepInEx\\LogOutput.log";
                Ui.OpenMap();
                return false;
            }
        }

        private void PlayPendingCutScene()
        {
            // Cut scenes need TABS's main menu scene with no scene loading. Test campaigns never
            // supply a request.
            bool menu = !TABSSceneManager.IsLoading && TABSSceneManager.IsInMainMenuScene();
            var request = Campaign is not null && !IsDeveloperSiege ? Campaign.PendingCutScene : null;
            // A cut scene may close the map's ordinary windows, but not a story,
            // meeting or other prompt that is waiting for an answer.
            bool interrupting = request != null && menu && request.Kind != CutSceneKind.None && ActiveBattle is null
                && Ui.Screen == UiScreen.Map && TabsAdapter.DatabaseReady
                && Campaign.State.Player.Activity != TabsBannerlord.Core.State.PlayerActivity.InBattle
                && !Campaign.EventPending && !Ui.StoryOpen && !Ui.MeetingOpen && !Ui.SuccessionOpen && !Ui.PlayerSexPromptOpen && !Ui.CrimeGateOpen && !Ui.HideoutAssaultOpen && string.IsNullOrEmpty(Campaign.HideoutChiefPending);
            // Closing windows for an interrupting cut scene backdates the quiet time by 2 s. The
            // 1.5 s wait below is then already over, and the scene starts this same frame.
            if (interrupting) { Ui.CloseWindowsForCutScene(); _mapQuietSince = Time.unscaledTime - 2f; }
            // Any unsuitable state resets the quiet time to −1, so the wait starts over once the
            // map is free again.
            if (Campaign is null || IsDeveloperSiege || !menu || ActiveBattle is not null || Ui.Screen != UiScreen.Map || (Ui.IsModalOpen && !interrupting)
                || Campaign.State.Player.Activity == TabsBannerlord.Core.State.PlayerActivity.InBattle || !TabsAdapter.DatabaseReady)
            { _mapQuietSince = -1f; return; }
            // Not the same frame a dialogue closes: let the player settle on the map
            // before a background scene starts on it. (An interrupting cut scene has
            // already taken the map back above, so this is not what holds it up.)
            if (_mapQuietSince < 0) { _mapQuietSince = Time.unscaledTime; return; }
            // From the recorded time, the map must stay free for 1.5 s. For example, recorded at
            // 10.0 s, the scene can start at 11.5 s.
            if (Time.unscaledTime - _mapQuietSince < 1.5f) return;
            // The request is read again, because it may have changed since the check above.
            var r = Campaign.PendingCutScene;
            if (r == null) return;
            // Take the request off the queue, then check it still applies at the
            // moment of starting; if not, it is dropped.
            Campaign.DismissCutScene(r);
            string refusal = Campaign.CeremonyReason(r);
            // A request that no longer applies is already off the queue, so it is logged and never
            // retried.
            if (refusal.Length > 0) { Log.LogInfo("[cut scene] " + r.Kind + " skipped: " + refusal); return; }
            ActiveCutScene = r; _mapQuietSince = -1f;
            Log.LogInfo("[cut scene] " + r.Kind + " at " + r.SettlementId + ".");
            // Ceremonies run through the crime mission launcher. If the launch fails, the scene is
            // forgotten and the launch failure's notice is cleared.
            if (!LaunchCrimeMission(() => Campaign.PrepareCeremonyScene(r))) { ActiveCutScene = null; Notice = ""; }
        }

        // Put an encounter left mid-preparation or mid-battle back to its decision.
        private void RecoverStrandedEncounter()
        {
            // Recovery runs only on the map with no session open.
            if (Campaign is null || ActiveBattle is not null || Ui.Screen != UiScreen.Map) return;
            // Nothing is logged or shown unless the campaign reports that it recovered an
            // encounter.
            if (!Campaign.RecoverPlayerEncounter("the battle could not continue")) return;
            Log.LogWarning("[battle] recovered an encounter that was left mid-preparation or mid-battle.");
            // An existing Notice, such as a launch failure message, is kept.
            if (string.IsNullOrEmpty(Notice)) Notice = "The battle did not start. You are back at the encounter decision.";
        }

        internal void ReturnFromBattle()
        {
            if (ActiveBattle is null) return;
            // A test in its loading or placing phase cannot be ended yet.
            if (IsDeveloperSiege && !CanEndDeveloperSiege) { Notice = "Wait for the TABS scene to finish loading before ending the " + DeveloperTestLabel.ToLowerInvariant() + "."; return; }
            var battle = ActiveBattle;
            // The failure reason is read before Close, while the session still holds it.
            string developerFailure = IsDeveloperSiege && battle.Phase == BattlePhase.Failed ? battle.FailureReason : "";
            // A ceremony ends with its closing text and records no crime outcome.
            string crimeMessage = ActiveCutScene?.Closing ?? "";
            // A crime mission's outcome counts only once it was fought (or is an
            // execution); cancelling it at deployment does not.
            if (Campaign is not null && ActiveCutScene is null && battle.IsCrimeMission && (battle.Phase == BattlePhase.Fighting || battle.IsExecution))
                try { crimeMessage = Campaign.CompleteCrimeMission(battle.Mission, battle.MissionResult()).Message ?? ""; Log.LogInfo("[crime] " + battle.Mission + ": " + crimeMessage); }
                catch (System.Exception e) { Log.LogError("[crime] the mission's outcome could not be recorded: " + e); }
            // If Close throws, equipment is released separately and TABS is sent back to its main
            // menu, and the test's message is replaced with the cleanup error.
            try { battle.Close(); }
            catch (System.Exception e)
            {
                Log.LogError("[battle] returning after a cleanup failure: " + e);
                developerFailure = "Battle cleanup reported an error. Details: BepInEx\\LogOutput.log";
                try { battle.ReleaseEquipment(); } catch (System.Exception fallback) { Log.LogWarning("[battle] fallback cleanup: " + fallback.Message); }
                try { if (!TABSSceneManager.IsInMainMenuScene()) TABSSceneManager.LoadMainMenu(); }
                catch (System.Exception returnError) { Log.LogWarning("[battle] return to main menu: " + returnError.Message); }
            }
            finally { ActiveBattle = null; ActiveCutScene = null; }
            // A test ends by returning to the player's campaign, with a Notice that says whether
            // it ended or stopped and why.
            if (IsDeveloperSiege)
            {
                Notice = string.IsNullOrEmpty(developerFailure) ? DeveloperTestLabel + " ended. Your campaign is unchanged." : DeveloperTestLabel + " stopped: " + developerFailure;
                ReturnFromDeveloperSiege();
                return;
            }
            // If the campaign still marks the player as in battle after the session closed, that
            // state is autosaved.
            if (Campaign is not null && Campaign.State.Player.Activity == TabsBannerlord.Core.State.PlayerActivity.InBattle)
                SaveCampaign(ActiveSlot, SaveKind.Autosave, "battle interrupted");
            // The map opens first, then the crime outcome or ceremony closing text is announced
            // when there is one.
            Ui.OpenMap(); if (crimeMessage.Length > 0) Ui.Announce(crimeMessage);
        }

        private void UpdateBattleInput()
        {
            var battle = ActiveBattle;
            // F9 ends a test at any phase CanEndDeveloperSiege allows, before any other key is
            // read.
            if (CanEndDeveloperSiege && Input.GetKeyDown(KeyCode.F9)) { ReturnFromBattle(); return; }
            if (battle.Phase == BattlePhase.Deploying)
            {
                // During deployment only deployment input is handled. It is told whether the
                // pointer is over the interface and whether the battle HUD is the screen.
                battle.UpdateDeploymentInput(Ui.DeploymentPointerOverUi(), Ui.Screen == UiScreen.BattleHud);
                return;
            }
            if (battle.Phase == BattlePhase.Results || battle.Phase == BattlePhase.Failed)
            {
                // Tab or Return leaves the results screen.
                if (Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.Return)) ReturnFromBattle();
                return;
            }
            // Placing and loading phases take no battle keys.
            if (battle.Phase != BattlePhase.Fighting) return;
            // Town visits use their own keys.
            if (battle.IsTownVisit)
            {
                // A town visit ends on request or with Tab, at any time.
                if (battle.LeaveTownRequested || Input.GetKeyDown(KeyCode.Tab)) { Ui.EndConversation(); ReturnFromBattle(); return; }
                // Talking takes the cursor for the conversation.
                if (Ui.ConversationOpen)
                {
                    Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
                    return;
                }
                // The talk key speaks to the person in front.
                if (Input.GetKeyDown(CfgTalk.Value)) battle.BeginTownTalk(Ui);
                return;
            }
            // Tournament rounds take none of the order keys below.
            if (battle.IsTournament) return;
            // Note the frame of any battle key, so the HUD knows the keyboard was used.
            if (Input.anyKeyDown)
            {
                if (Input.GetKeyDown(CfgSlowMotion.Value) || Input.GetKeyDown(CfgRetreatAll.Value) ||
                    Input.GetKeyDown(KeyCode.Alpha0) || Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Alpha2) ||
                    Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Alpha4) || Input.GetKeyDown(KeyCode.Alpha5) ||
                    Input.GetKeyDown(KeyCode.Alpha6) || Input.GetKeyDown(KeyCode.Alpha7) || Input.GetKeyDown(KeyCode.Alpha8) ||
                    Input.GetKeyDown(KeyCode.Alpha9) ||
                    Input.GetKeyDown(KeyCode.F1) || Input.GetKeyDown(KeyCode.F2) || Input.GetKeyDown(KeyCode.F3) ||
                    Input.GetKeyDown(KeyCode.F4) || Input.GetKeyDown(KeyCode.F5) || Input.GetKeyDown(KeyCode.F6) ||
                    Input.GetKeyDown(KeyCode.F7) || Input.GetKeyDown(KeyCode.F8) || Input.GetKeyDown(KeyCode.F11) ||
                    Input.GetKeyDown(KeyCode.Escape))
                    Ui._hudInputFrame = Time.frameCount;
            }
            // Slow motion, retreat and return-to-hero are read every fighting frame, whether or
            // not the HUD has focus.
            if (Input.GetKeyDown(CfgSlowMotion.Value)) battle.ToggleSlowMotion();
            if (Input.GetKeyDown(CfgRetreatAll.Value)) battle.RetreatAll();
            if (Input.GetKeyDown(CfgReturnToHero.Value)) battle.ReturnToHero();
            // Bannerlord numbering: 1-8 = the eight groups, 0 = all of them.
            for (int i = 0; i < OrderSystem.Groups.Length; i++)
                if (Input.GetKeyDown(KeyCode.Alpha1 + i)) battle.Orders.ToggleGroup(OrderSystem.Groups[i]);
            if (Input.GetKeyDown(KeyCode.Alpha0)) battle.Orders.SelectAll();
            // Orders that target the cursor (F3 move, F11 face) are skipped while the pointer is
            // over the HUD, so a click on a panel is not taken as a ground target.
            bool overUi = Ui.BattlePointerOverUi();
            if (Input.GetKeyDown(KeyCode.F1)) battle.CommandOrder(GroupOrder.Hold);
            if (Input.GetKeyDown(KeyCode.F2)) battle.CommandOrder(GroupOrder.Native);
            if (Input.GetKeyDown(KeyCode.F3) && !overUi) battle.CommandAtCursor(GroupOrder.Move);
            if (Input.GetKeyDown(KeyCode.F4)) battle.CommandOrder(GroupOrder.Retreat);
            if (Input.GetKeyDown(KeyCode.F5)) battle.CommandOrder(GroupOrder.Charge);
            if (Input.GetKeyDown(KeyCode.F6)) battle.CommandOrder(GroupOrder.Advance);
            if (Input.GetKeyDown(KeyCode.F7)) battle.CommandOrder(GroupOrder.FallBack);
            if (Input.GetKeyDown(KeyCode.F8)) battle.CommandOrder(GroupOrder.Follow);
            if (Input.GetKeyDown(KeyCode.F11) && !overUi) battle.CommandAtCursor(GroupOrder.Face);
            // Order targeting is updated every fighting frame with the same pointer test.
            battle.UpdateOrderTargeting(overUi);
        }

        private void WriteRuntimeAudit()
        {
            try
            {
                // The audit goes to runtime-audit.json under BepInEx's config folder, in the
                // TabsBannerlord directory created if needed.
                string directory = Path.Combine(Paths.ConfigPath, "TabsBannerlord");
                Directory.CreateDirectory(directory);
                var audit = new TabsBannerlord.Core.Serialization.JsonObject
                {
                    ["plugin"] = Version,
                    ["unity"] = Application.unityVersion,
                    ["bepinex"] = typeof(BaseUnityPlugin).Assembly.GetName().Version.ToString(),
                    ["harmony"] = typeof(Harmony).Assembly.GetName().Version.ToString(),
                    ["assemblyCSharpWrite"] = System.IO.File.GetLastWriteTimeUtc(typeof(Landfall.TABS.Unit).Assembly.Location).ToString("o"),
                    ["enabled"] = Enabled,
                    ["contentPack"] = Content is null ? "missing" : Content.Pack.Id + " v" + Content.Pack.Version + " " + Content.Manifest.Hash,
                };
                var problems = new TabsBannerlord.Core.Serialization.JsonArray();
                foreach (string problem in CompatibilityProblems) problems.Add(problem);
                audit["compatibilityProblems"] = problems;
                var plugins = new TabsBannerlord.Core.Serialization.JsonArray();
                // Every plugin BepInEx loaded, this one included, is listed by GUID and version.
                foreach (var pair in BepInEx.Bootstrap.Chainloader.PluginInfos)
                    plugins.Add(pair.Key + " " + pair.Value.Metadata.Version);
                audit["otherPlugins"] = plugins;
                System.IO.File.WriteAllText(System.IO.Path.Combine(directory, "runtime-audit.json"), audit.ToJson(true));
            }
            catch (System.Exception e) { Logger.LogWarning("Runtime audit failed: " + e.Message); }
        }
    }
}
