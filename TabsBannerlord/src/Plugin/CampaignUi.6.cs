/*
 * Runs the campaign's immediate-mode interface: it holds the current screen, creates each feature
 * panel on first use with this object as its owner, and draws one frame per Draw call. Draw scales
 * the GUI to a reference resolution, sends the frame to the drawing method for the current screen,
 * and then restores the GUI state it changed. OpenStartScreen, OpenMap and OpenBattleHud switch
 * screens, either suspending the map view or resetting view state for a newly loaded campaign.
 * IsModalOpen combines window flags with campaign state. The button helpers add accept, click and
 * deny sounds around GUI.Button.
 */
namespace TabsBannerlord.Plugin;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Reflection.Emit;
using TabsBannerlord.Modding;
using UnityEngine;
internal sealed partial class CampaignUi
{
    /// <summary>
    /// Owning plugin; the campaign, config, log, notice text, capture settings and UI audio are all
    /// read through it.
    /// </summary>
    BannerlordPlugin _p;
    CreationStartPanel _creationStartPanel;
    /// <summary>
    /// Each panel property builds its panel on first access through ??= and returns that same
    /// instance afterwards, passing this object to the constructor.
    /// </summary>
    internal CreationStartPanel CreationStartPanel => _creationStartPanel ??= new(this);

    CrimePanel _crimePanel;
    internal CrimePanel CrimePanel => _crimePanel ??= new(this);

    DayNightPanel _dayNightPanel;
    internal DayNightPanel DayNightPanel => _dayNightPanel ??= new(this);

    DeploymentFormationsPanel _deploymentFormationsPanel;
    internal DeploymentFormationsPanel DeploymentFormationsPanel => _deploymentFormationsPanel ??= new(this);

    DeploymentOrdersPanel _deploymentOrdersPanel;
    internal DeploymentOrdersPanel DeploymentOrdersPanel => _deploymentOrdersPanel ??= new(this);

    DeveloperPanel _developerPanel;
    internal DeveloperPanel DeveloperPanel => _developerPanel ??= new(this);

    DeveloperCampaignPanel _developerCampaignPanel;
    internal DeveloperCampaignPanel DeveloperCampaignPanel => _developerCampaignPanel ??= new(this);

    DeveloperDiplomacyPanel _developerDiplomacyPanel;
    internal DeveloperDiplomacyPanel DeveloperDiplomacyPanel => _developerDiplomacyPanel ??= new(this);

    DeveloperSiegePanel _developerSiegePanel;
    internal DeveloperSiegePanel DeveloperSiegePanel => _developerSiegePanel ??= new(this);

    DiplomacyPanel _diplomacyPanel;
    internal DiplomacyPanel DiplomacyPanel => _diplomacyPanel ??= new(this);

    EconomyPanel _economyPanel;
    internal EconomyPanel EconomyPanel => _economyPanel ??= new(this);

    EncyclopediaPanel _encyclopediaPanel;
    internal EncyclopediaPanel EncyclopediaPanel => _encyclopediaPanel ??= new(this);

    EquipmentPanel _equipmentPanel;
    internal EquipmentPanel EquipmentPanel => _equipmentPanel ??= new(this);

    FamilyPanel _familyPanel;
    internal FamilyPanel FamilyPanel => _familyPanel ??= new(this);

    GameSettingsPanel _gameSettingsPanel;
    internal GameSettingsPanel GameSettingsPanel => _gameSettingsPanel ??= new(this);

    HereMarkerPanel _hereMarkerPanel;
    internal HereMarkerPanel HereMarkerPanel => _hereMarkerPanel ??= new(this);

    HideoutsPanel _hideoutsPanel;
    internal HideoutsPanel HideoutsPanel => _hideoutsPanel ??= new(this);

    HudCachePanel _hudCachePanel;
    internal HudCachePanel HudCachePanel => _hudCachePanel ??= new(this);

    IconsPanel _iconsPanel;
    internal IconsPanel IconsPanel => _iconsPanel ??= new(this);

    JournalPanel _journalPanel;
    internal JournalPanel JournalPanel => _journalPanel ??= new(this);

    KingdomArmyPanel _kingdomArmyPanel;
    internal KingdomArmyPanel KingdomArmyPanel => _kingdomArmyPanel ??= new(this);

    MapEffectsPanel _mapEffectsPanel;
    internal MapEffectsPanel MapEffectsPanel => _mapEffectsPanel ??= new(this);

    MilitaryBudgetsPanel _militaryBudgetsPanel;
    internal MilitaryBudgetsPanel MilitaryBudgetsPanel => _militaryBudgetsPanel ??= new(this);

    MilitaryPartiesPanel _militaryPartiesPanel;
    internal MilitaryPartiesPanel MilitaryPartiesPanel => _militaryPartiesPanel ??= new(this);

    NameLinksPanel _nameLinksPanel;
    internal NameLinksPanel NameLinksPanel => _nameLinksPanel ??= new(this);

    NavigationPanel _navigationPanel;
    internal NavigationPanel NavigationPanel => _navigationPanel ??= new(this);

    ObjectivesPanel _objectivesPanel;
    internal ObjectivesPanel ObjectivesPanel => _objectivesPanel ??= new(this);

    PactsPanel _pactsPanel;
    internal PactsPanel PactsPanel => _pactsPanel ??= new(this);

    PanelsPanel _panelsPanel;
    internal PanelsPanel PanelsPanel => _panelsPanel ??= new(this);

    PrisonersPanel _prisonersPanel;
    internal PrisonersPanel PrisonersPanel => _prisonersPanel ??= new(this);

    RaidsPanel _raidsPanel;
    internal RaidsPanel RaidsPanel => _raidsPanel ??= new(this);

    RealmPanel _realmPanel;
    internal RealmPanel RealmPanel => _realmPanel ??= new(this);

    RescuedTroopsPanel _rescuedTroopsPanel;
    internal RescuedTroopsPanel RescuedTroopsPanel => _rescuedTroopsPanel ??= new(this);

    SelectionPanel _selectionPanel;
    internal SelectionPanel SelectionPanel => _selectionPanel ??= new(this);

    SettlementDetailsPanel _settlementDetailsPanel;
    internal SettlementDetailsPanel SettlementDetailsPanel => _settlementDetailsPanel ??= new(this);

    SettlementStatsPanel _settlementStatsPanel;
    internal SettlementStatsPanel SettlementStatsPanel => _settlementStatsPanel ??= new(this);

    SiegeWorksPanel _siegeWorksPanel;
    internal SiegeWorksPanel SiegeWorksPanel => _siegeWorksPanel ??= new(this);

    SiegesPanel _siegesPanel;
    internal SiegesPanel SiegesPanel => _siegesPanel ??= new(this);

    SmithingPanel _smithingPanel;
    internal SmithingPanel SmithingPanel => _smithingPanel ??= new(this);

    StablePanel _stablePanel;
    internal StablePanel StablePanel => _stablePanel ??= new(this);

    StoryPanel _storyPanel;
    internal StoryPanel StoryPanel => _storyPanel ??= new(this);

    ThemePanel _themePanel;
    internal ThemePanel ThemePanel => _themePanel ??= new(this);

    TournamentsPanel _tournamentsPanel;
    internal TournamentsPanel TournamentsPanel => _tournamentsPanel ??= new(this);

    ScoutsPanel _scoutsPanel;
    internal ScoutsPanel ScoutsPanel => _scoutsPanel ??= new(this);

    ModsPanel _modsPanel;
    internal ModsPanel ModsPanel => _modsPanel ??= new(this);

    TownVisitPanel _townVisitPanel;
    internal TownVisitPanel TownVisitPanel => _townVisitPanel ??= new(this);

    VillageProductsPanel _villageProductsPanel;
    internal VillageProductsPanel VillageProductsPanel => _villageProductsPanel ??= new(this);

    WarPanel _warPanel;
    internal WarPanel WarPanel => _warPanel ??= new(this);

    WardrobePanel _wardrobePanel;
    internal WardrobePanel WardrobePanel => _wardrobePanel ??= new(this);

    public UiScreen Screen { get; set; }

    /// <summary>
    /// Read from the plugin on every access, so it always follows the plugin's current campaign and
    /// may be null before a game exists.
    /// </summary>
    internal Core.Campaign.Campaign C => _p.Campaign;

    public CampaignUi(BannerlordPlugin plugin)
    {
        _p = plugin;
    }

    /// <summary>True while a modal window hides the map.</summary>
    public bool IsModalOpen
    {
        // Any screen other than Map, or any open window flag, counts as modal without looking at
        // the campaign.
        get
        {
            if (Screen != UiScreen.Map || _partyOpen || _charactersOpen || _saveOpen
                || _inspectorOpen || _helpOpen || _historyOpen || _economyOpen || _realmOpen || _smithyOpen
                || _stableOpen || _encyclopediaOpen
                || SettlementStatsOpen || SiegeConfirmationOpen || TournamentPanelOpen
                || _scoutsOpen || ModWindowOpen || _cultureOpen || _familyOpen || SuccessionOpen || PlayerSexPromptOpen || _talk != null || CrimeGateOpen
                || _journalOpen || StoryOpen || MeetingOpen || HideoutAssaultOpen)
                return true;
            // With no campaign, only the window flags above can make the map modal.
            if (C == null) return false;
            // The map is also hidden while an event is pending, a hideout chief is pending, the
            // player referees a tournament, or a last report exists that has not been seen. An
            // open, undismissed settlement menu hides it as well.
            return !(!C.EventPending && C.HideoutChiefPending.Length <= 0 && C.State.Player.Activity != Core.State.PlayerActivity.RefereeingTournament
                && (C.State.Player.LastReportSeen || C.State.Player.LastReport == null))
                || SettlementMenuOpen;
        }
    }

    /// <summary>True while a window opened by another mod is shown.</summary>
    internal bool ModWindowOpen => BannerlordApi.OpenWindow != null;

    /// <summary>True while the player is in a settlement menu that has not been dismissed.</summary>
    internal bool SettlementMenuOpen => C != null && C.State.Player.Activity == Core.State.PlayerActivity.SettlementMenu && !_settlementDismissed;

    /// <summary>
    /// Besides switching screen, this clears tutorial prompt state and turns a null notice into an
    /// empty string.
    /// </summary>
    public void OpenStartScreen()
    {
        SuspendMap();
        ClearHeroRetrainingReview();
        Screen = UiScreen.Start;
        _p.Notice = _p.Notice ?? "";
        PendingTutorialChapters = null;
        AskTutorialAfterIntro = false;
        _tutorialPromptOpen = false;
    }
    public void OpenMap()
    {
        Screen = UiScreen.Map;
        // View state is rebuilt only when the campaign differs from the one last shown, so
        // returning to the map in the same campaign keeps the camera, selection and windows.
        if (C != null && C != _viewCampaign)
        {
            // The old map view is disposed so that a new one is built for the new campaign.
            _mapView?.Dispose(); _mapView = null; _mapError = "";
            _viewCampaign = C; _selected = ""; _partyOpen = _charactersOpen = _saveOpen = _inspectorOpen = _helpOpen = _historyOpen = _settlementDismissed = _smithyOpen = _tournamentOpen = false; _journalOpen = _scoutsOpen = _cultureOpen = false; CloseHideoutAssault(); CloseStory(); _statsSettlementId = "";
            ResetCharacterView(); ResetSmithyView(); ResetStableView(); ResetPrisonerView(); ResetEconomyView(); ResetRealmView(); ResetSiegeView(); ResetEncyclopediaView(); ResetEncyclopediaHistory(); ResetFamilyView();
            _toasts.Clear(); _rosterFilter = _panelFeedback = ""; _partyScroll = _settlementScroll = _reportScroll = _logScroll = Vector2.zero;
            _saveName = _p.ActiveSlot; _saveList = null;
            // Worlds with a generation version above zero open at zoom 28, older ones at 18, and
            // the yaw is reset.
            _zoom = C.World.GenerationVersion > 0 ? 28 : 18; _mapYaw = 0;
            var pp = C.State.PlayerParty;
            // The camera centres on the player party when there is one; otherwise the previous pan
            // is kept.
            if (pp != null) _pan = new Vector2((float)pp.Position.X, (float)pp.Position.Y);
        }
    }
    public void OpenBattleHud()
    {
        SuspendMap();
        ClearHeroRetrainingReview();
        Screen = UiScreen.BattleHud;
    }

    /// <summary>Close every own-canvas window (used when a cut-scene scene
    /// takes the full screen).</summary>
    internal void CloseWindowsForCutScene()
    {
        // Clears the own-canvas window flags in one chained assignment. An active conversation is
        // closed through EndConversation rather than by dropping _talk.
        _partyOpen = _charactersOpen = _saveOpen
            = _inspectorOpen = _helpOpen = _historyOpen = _economyOpen = _smithyOpen
            = _realmOpen = _realmLeaveConfirmation = _realmFoundingOpen = _stableOpen = _encyclopediaOpen = _familyOpen
            = _journalOpen = _scoutsOpen = _tournamentOpen = _tournamentWithdrawConfirm = _cultureOpen = false;
        if (_talk != null) EndConversation();
    }
    /// <summary>
    /// Stops any drag in progress and suspends the map view if one exists; called whenever the map
    /// is not on screen.
    /// </summary>
    public void SuspendMap()
    {
        _dragging = false;
        _mapView?.Suspend();
    }
    public void PushNotification(TabsBannerlord.Core.Campaign.CampaignEvent e)
    {
        // Toast expiry uses unscaled time, so toasts still time out while game time is paused: 8
        // seconds for events that force a pause, 5 for the rest. Only the event's first link, or
        // the default, is kept.
        _toasts.Add((e.Text, UnityEngine.Time.unscaledTime + (e.ForcesPause ? 8f : 5f), e.Links.FirstOrDefault()));
        // At most five toasts are kept; adding a sixth drops the oldest.
        if (_toasts.Count > 5) _toasts.RemoveAt(0);
        // A battle result lets a dismissed settlement menu show again.
        if (e.Kind == TabsBannerlord.Core.Campaign.CampaignEventKind.BattleResult) _settlementDismissed = false;
    }

    public void Draw()
    {
        // During a battle that is not a town visit, only repaint, mouse-button and scroll events
        // reach the interface, and every other event type returns at once.
        if (Screen == UiScreen.BattleHud
            && _p.ActiveBattle != null
            && !_p.ActiveBattle.IsTownVisit
            && Event.current.type is not (EventType.Repaint or EventType.MouseDown or EventType.MouseUp or EventType.ScrollWheel))
        {
            return;
        }
        // Leaving the map on any other screen keeps its view suspended.
        if (Screen != UiScreen.Map) SuspendMap();
        // Release the sandbox preview once its page is closed.
        if (Screen != UiScreen.SandboxMaps && _sandboxPreview != null) DisposeSandboxPreview();
        // Likewise the creation preview outside the new-game page.
        if (Screen != UiScreen.NewGame && _creationPreview != null) DisposeCreationPreview();
        // The hero retraining review lasts only while the characters window is open on the map.
        if (!_charactersOpen || Screen != UiScreen.Map) ClearHeroRetrainingReview();
        EnsureStyles();
        // GUI matrix, colour, enabled flag and skin are saved here and restored in the finally
        // block, so a drawing error cannot leave them changed.
        var guiSaved = GUI.matrix;
        var savedColor = GUI.color;
        var savedEnabled = GUI.enabled;
        var savedSkin = GUI.skin;
        // Apply the custom skin, then scale the interface to the reference resolution.
        if (_guiSkin != null) GUI.skin = _guiSkin;
        OnWood();
        _docKind = PaperKind.Note;
        // scaleFit is the smaller of the width and height ratios to the reference size. The user
        // scale is clamped to 0.6–2, applied, and then capped at scaleFit, with a floor of 0.1.
        // For example, with scaleFit 1.5, a user scale of 0.8 gives 1.2, while 1.5 gives min(1.5,
        // 2.25) = 1.5.
        var scaleFit = Mathf.Min(UnityEngine.Screen.width / RefW, UnityEngine.Screen.height / RefH);
        _scale = Mathf.Max(0.1f, Mathf.Min(scaleFit, scaleFit * Mathf.Clamp(_p.CfgUiScale.Value, 0.6f, 2f)));
        GUI.matrix = Matrix4x4.TRS(UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity, new UnityEngine.Vector3(_scale, _scale, 1));
        // g and h are the screen size in scaled units, the area every draw method lays out
        // against.
        var g = UnityEngine.Screen.width / _scale;
        var h = UnityEngine.Screen.height / _scale;
        try
        {
            // Developer shortcuts work on every screen.
            HandleDeveloperShortcut();
            switch (Screen)
            {
                case UiScreen.Start:
                    // When the tutorial chooser is open, the start page
                    // stays behind it as a locked backdrop.
                    if (_tutorialChooserOpen)
                    {
                        // The start page is drawn with the GUI disabled so it cannot be clicked
                        // behind the chooser, and the enabled flag is restored before the chooser
                        // draws.
                        var enabled = GUI.enabled;
                        GUI.enabled = false;
                        DrawStart(g, h);
                        GUI.enabled = enabled;
                        DrawTutorialChooser(g, h);
                    }
                    else if (WhatsNewOpen && (!FrameCapture.Active || !_p.Capture.HideInterface))
                    {
                        var enabled = GUI.enabled;
                        GUI.enabled = false;
                        DrawStart(g, h);
                        GUI.enabled = enabled;
                        DrawWhatsNew(g, h);
                    }
                    else DrawStart(g, h);
                    break;
                case UiScreen.NewGame: DrawNewGame(g, h); break;
                case UiScreen.Load: DrawLoad(g, h); break;
                case UiScreen.Map: DrawMapScreen(g, h); break;
                case UiScreen.Deployment: DrawDeployment(g, h); if (_p.IsPractice) DrawPracticeHints(g, h); break;
                case UiScreen.BattleHud: DrawBattleHud(g, h); if (_p.IsPractice) DrawPracticeHints(g, h); break;
                case UiScreen.Developer: DrawDeveloperTools(g, h); break;
                case UiScreen.GameSettings: DrawGameSettingsScreen(g, h); break;
                case UiScreen.Mods: ModsPanel.Draw(g, h); break;
                case UiScreen.SandboxMaps: DrawSandboxMaps(g, h); break;
            }
            DrawTooltip(g, h);
            // Panel sounds are played once per frame, on the repaint event only.
            if (Event.current.type == EventType.Repaint) PlayPanelSounds();
            // The menu backdrop is released as soon as it reports that it is idle.
            if (_menuBackdrop is { Idle: true }) { _menuBackdrop.Dispose(); _menuBackdrop = null; }
        }
        catch (Exception e)
        {
            // Draw runs every frame, so the same failure would repeat on every frame; only a new
            // message is logged and shown as a notice.
            if (_lastUiError != e.Message)
            {
                _lastUiError = e.Message;
                _p.Log.LogError($"[ui] {Screen} screen error: {e}");
                _p.Notice = $"Interface error on the {Screen} screen: {e.GetType().Name} — {e.Message} (details in BepInEx\\LogOutput.log)";
            }
            // If the deployment screen fails before a battle exists, the plan is dropped, the
            // campaign recovers the player's encounter and the map is shown again.
            if (Screen == UiScreen.Deployment && _p.ActiveBattle == null)
            {
                _plan = null;
                C?.RecoverPlayerEncounter("the deployment screen failed");
                Screen = UiScreen.Map;
            }
        }
        finally { GUI.matrix = guiSaved; GUI.color = savedColor; GUI.enabled = savedEnabled; GUI.skin = savedSkin; }
    }
    void EnsureStyles()
    {
        // A non-null _box marks styles as built, so the theme is set up only once.
        if (_box != null) return;
        _white = Solid(Color.white);
        InitializeTheme();
    }

    /// <summary>
    /// Builds a one-pixel texture of the given colour, hidden and not saved with the scene, and
    /// records it in _uiTextures.
    /// </summary>
    Texture2D Solid(Color c) { var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave }; t.SetPixel(0, 0, c); t.Apply(); _uiTextures.Add(t); return t; }

    /// <summary>
    /// A button is disabled when either its own flag or the surrounding GUI.enabled is off.
    /// Clicking a disabled button plays the deny sound, and a hit plays the accept sound for accent
    /// buttons or the plain button sound otherwise.
    /// </summary>
    internal bool Button(Rect r, string text, bool enabled = true, bool accent = false)
    {
        var saved = GUI.enabled;
        DenyIfPressed(r, saved, enabled);
        GUI.enabled = saved && enabled;
        var hit = GUI.Button(r, text, accent ? _accentButton : _button);
        GUI.enabled = saved;
        if (hit) PlayUi(accent ? TabsBannerlord.Core.Audio.UiSound.Accept : TabsBannerlord.Core.Audio.UiSound.Button);
        return hit;
    }

    /// <summary>
    /// Nothing plays when the plugin has no UI audio.
    /// </summary>
    internal void PlayUi(TabsBannerlord.Core.Audio.UiSound sound) => _p.UiAudio?.Request(sound);

    internal bool UiButton(Rect r, GUIContent content, GUIStyle style)
    {
        var hit = GUI.Button(r, content, style);
        if (hit) PlayUi(TabsBannerlord.Core.Audio.UiSound.Button);
        return hit;
    }

    /// <summary>
    /// Plays the deny sound only for a left-button press inside the rectangle on a button that is
    /// itself disabled while its surroundings are enabled, so controls inside an already disabled
    /// area stay silent.
    /// </summary>
    internal void DenyIfPressed(Rect r, bool parentEnabled, bool enabled)
    {
        var e = Event.current;
        if (parentEnabled && !enabled && e != null && e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition))
            PlayUi(TabsBannerlord.Core.Audio.UiSound.Deny);
    }
}
