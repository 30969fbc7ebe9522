/*
 * Gives the campaign UI access to its many panel objects and switches it between the start screen,
 * the campaign map and the battle HUD. Council and wardrobe calls are passed straight to their
 * panels, and every panel property builds its panel on first read, giving it this instance.
 * Screen, the window flags and the campaign from C together decide IsModalOpen. OpenMap resets map
 * and window state only when C is a different campaign from the last one shown. PushNotification
 * adds toast entries and keeps at most five.
 */
using System.Linq;
using UnityEngine;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.MapPresentation;
using Campaign = TabsBannerlord.Core.Campaign.Campaign;
using CampaignEvent = TabsBannerlord.Core.Campaign.CampaignEvent;
using CampaignEventKind = TabsBannerlord.Core.Campaign.CampaignEventKind;
using TabsBannerlord.Modding;

namespace TabsBannerlord.Plugin
{
    internal sealed partial class CampaignUi
    {
        /// <summary>
        /// Each council call goes through the CouncilPanel property, so the first council call of
        /// any kind is what creates that panel.
        /// </summary>
        internal void ResetCouncilView() => CouncilPanel.ResetCouncilView();
        internal void ClearCouncilAction() => CouncilPanel.ClearCouncilAction();
        internal bool DismissCouncilConfirmation() => CouncilPanel.DismissCouncilConfirmation();
        internal void DrawCouncil(Rect r) => CouncilPanel.DrawCouncil(r);
        internal string CouncilDecisionSnapshot(KingdomDecision decision) => CouncilPanel.CouncilDecisionSnapshot(decision);
        internal string CouncilTimeLeft(KingdomDecision decision) => CouncilPanel.CouncilTimeLeft(decision);
        internal void BeginCouncilAction(CouncilAction action, string target) => CouncilPanel.BeginCouncilAction(action, target);
        /// <summary>
        /// The wardrobe calls work the same way and create WardrobePanel on first use.
        /// </summary>
        internal bool WardrobeOpen => WardrobePanel.WardrobeOpen;
        internal void OpenWardrobe(Hero hero) => WardrobePanel.OpenWardrobe(hero);
        internal void CloseWardrobe() => WardrobePanel.CloseWardrobe();
        internal void DisposeHeroPreview() => WardrobePanel.DisposeHeroPreview();
        internal void DrawWardrobe(float w, float h, Hero hero) => WardrobePanel.DrawWardrobe(w, h, hero);
        internal void PieceIcon(Rect r, string pieceId, ClothingSlot slot) => WardrobePanel.PieceIcon(r, pieceId, slot);
        internal void DrawSwatch(Rect r, Color? color, bool own) => WardrobePanel.DrawSwatch(r, color, own);
        /// <summary>
        /// Because this member is static, WardrobePanel here names the type rather than the lazy
        /// property, so calling it never creates a panel.
        /// </summary>
        internal static double SizeAt(Rect bar, float mouseX) => WardrobePanel.SizeAt(bar, mouseX);
        /// <summary>
        /// Each panel is built on first read through the null-coalescing assignment, then reused
        /// for the life of this CampaignUi. Reading a property only to test a panel therefore
        /// creates it.
        /// </summary>
        internal AnvilPanel AnvilPanel => _anvilPanel ?? (_anvilPanel = new AnvilPanel(this));
        internal BattleDeploymentPanel BattleDeploymentPanel => _battleDeploymentPanel ?? (_battleDeploymentPanel = new BattleDeploymentPanel(this));
        internal BattleOrdersPanel BattleOrdersPanel => _battleOrdersPanel ?? (_battleOrdersPanel = new BattleOrdersPanel(this));
        internal CaravansPanel CaravansPanel => _caravansPanel ?? (_caravansPanel = new CaravansPanel(this));
        internal CharacterBannerPanel CharacterBannerPanel => _characterBannerPanel ?? (_characterBannerPanel = new CharacterBannerPanel(this));
        internal CharacterCreationPanel CharacterCreationPanel => _characterCreationPanel ?? (_characterCreationPanel = new CharacterCreationPanel(this));
        internal CharacterDevelopmentPanel CharacterDevelopmentPanel => _characterDevelopmentPanel ?? (_characterDevelopmentPanel = new CharacterDevelopmentPanel(this));
        internal CharactersPanel CharactersPanel => _charactersPanel ?? (_charactersPanel = new CharactersPanel(this));
        internal ClanAllegiancePanel ClanAllegiancePanel => _clanAllegiancePanel ?? (_clanAllegiancePanel = new ClanAllegiancePanel(this));
        internal ClanArmyPanel ClanArmyPanel => _clanArmyPanel ?? (_clanArmyPanel = new ClanArmyPanel(this));
        internal ConversationPanel ConversationPanel => _conversationPanel ?? (_conversationPanel = new ConversationPanel(this));
        internal CouncilPanel CouncilPanel => _councilPanel ?? (_councilPanel = new CouncilPanel(this));
        internal CouncilDiplomacyPanel CouncilDiplomacyPanel => _councilDiplomacyPanel ?? (_councilDiplomacyPanel = new CouncilDiplomacyPanel(this));
        internal CreationLifePanel CreationLifePanel => _creationLifePanel ?? (_creationLifePanel = new CreationLifePanel(this));
        internal CreationLooksPanel CreationLooksPanel => _creationLooksPanel ?? (_creationLooksPanel = new CreationLooksPanel(this));
        internal CreationStartPanel CreationStartPanel => _creationStartPanel ?? (_creationStartPanel = new CreationStartPanel(this));
        internal CrimePanel CrimePanel => _crimePanel ?? (_crimePanel = new CrimePanel(this));
        internal DayNightPanel DayNightPanel => _dayNightPanel ?? (_dayNightPanel = new DayNightPanel(this));
        internal DeploymentFormationsPanel DeploymentFormationsPanel => _deploymentFormationsPanel ?? (_deploymentFormationsPanel = new DeploymentFormationsPanel(this));
        internal DeploymentOrdersPanel DeploymentOrdersPanel => _deploymentOrdersPanel ?? (_deploymentOrdersPanel = new DeploymentOrdersPanel(this));
        internal DeveloperPanel DeveloperPanel => _developerPanel ?? (_developerPanel = new DeveloperPanel(this));
        internal DeveloperCampaignPanel DeveloperCampaignPanel => _developerCampaignPanel ?? (_developerCampaignPanel = new DeveloperCampaignPanel(this));
        internal DeveloperDiplomacyPanel DeveloperDiplomacyPanel => _developerDiplomacyPanel ?? (_developerDiplomacyPanel = new DeveloperDiplomacyPanel(this));
        internal DeveloperSiegePanel DeveloperSiegePanel => _developerSiegePanel ?? (_developerSiegePanel = new DeveloperSiegePanel(this));
        internal DiplomacyPanel DiplomacyPanel => _diplomacyPanel ?? (_diplomacyPanel = new DiplomacyPanel(this));
        internal EconomyPanel EconomyPanel => _economyPanel ?? (_economyPanel = new EconomyPanel(this));
        internal EncyclopediaPanel EncyclopediaPanel => _encyclopediaPanel ?? (_encyclopediaPanel = new EncyclopediaPanel(this));
        internal EquipmentPanel EquipmentPanel => _equipmentPanel ?? (_equipmentPanel = new EquipmentPanel(this));
        internal FamilyPanel FamilyPanel => _familyPanel ?? (_familyPanel = new FamilyPanel(this));
        internal GameSettingsPanel GameSettingsPanel => _gameSettingsPanel ?? (_gameSettingsPanel = new GameSettingsPanel(this));
        internal HereMarkerPanel HereMarkerPanel => _hereMarkerPanel ?? (_hereMarkerPanel = new HereMarkerPanel(this));
        internal HideoutsPanel HideoutsPanel => _hideoutsPanel ?? (_hideoutsPanel = new HideoutsPanel(this));
        internal HudCachePanel HudCachePanel => _hudCachePanel ?? (_hudCachePanel = new HudCachePanel(this));
        internal IconsPanel IconsPanel => _iconsPanel ?? (_iconsPanel = new IconsPanel(this));
        internal JournalPanel JournalPanel => _journalPanel ?? (_journalPanel = new JournalPanel(this));
        internal KingdomArmyPanel KingdomArmyPanel => _kingdomArmyPanel ?? (_kingdomArmyPanel = new KingdomArmyPanel(this));
        internal MapEffectsPanel MapEffectsPanel => _mapEffectsPanel ?? (_mapEffectsPanel = new MapEffectsPanel(this));
        internal MilitaryBudgetsPanel MilitaryBudgetsPanel => _militaryBudgetsPanel ?? (_militaryBudgetsPanel = new MilitaryBudgetsPanel(this));
        internal MilitaryPartiesPanel MilitaryPartiesPanel => _militaryPartiesPanel ?? (_militaryPartiesPanel = new MilitaryPartiesPanel(this));
        internal NameLinksPanel NameLinksPanel => _nameLinksPanel ?? (_nameLinksPanel = new NameLinksPanel(this));
        internal NavigationPanel NavigationPanel => _navigationPanel ?? (_navigationPanel = new NavigationPanel(this));
        internal ObjectivesPanel ObjectivesPanel => _objectivesPanel ?? (_objectivesPanel = new ObjectivesPanel(this));
        internal PactsPanel PactsPanel => _pactsPanel ?? (_pactsPanel = new PactsPanel(this));
        internal PanelsPanel PanelsPanel => _panelsPanel ?? (_panelsPanel = new PanelsPanel(this));
        internal PrisonersPanel PrisonersPanel => _prisonersPanel ?? (_prisonersPanel = new PrisonersPanel(this));
        internal RaidsPanel RaidsPanel => _raidsPanel ?? (_raidsPanel = new RaidsPanel(this));
        internal RealmPanel RealmPanel => _realmPanel ?? (_realmPanel = new RealmPanel(this));
        internal RescuedTroopsPanel RescuedTroopsPanel => _rescuedTroopsPanel ?? (_rescuedTroopsPanel = new RescuedTroopsPanel(this));
        internal SelectionPanel SelectionPanel => _selectionPanel ?? (_selectionPanel = new SelectionPanel(this));
        internal SettlementDetailsPanel SettlementDetailsPanel => _settlementDetailsPanel ?? (_settlementDetailsPanel = new SettlementDetailsPanel(this));
        internal SettlementStatsPanel SettlementStatsPanel => _settlementStatsPanel ?? (_settlementStatsPanel = new SettlementStatsPanel(this));
        internal SiegeWorksPanel SiegeWorksPanel => _siegeWorksPanel ?? (_siegeWorksPanel = new SiegeWorksPanel(this));
        internal SiegesPanel SiegesPanel => _siegesPanel ?? (_siegesPanel = new SiegesPanel(this));
        internal SmithingPanel SmithingPanel => _smithingPanel ?? (_smithingPanel = new SmithingPanel(this));
        internal StablePanel StablePanel => _stablePanel ?? (_stablePanel = new StablePanel(this));
        internal StoryPanel StoryPanel => _storyPanel ?? (_storyPanel = new StoryPanel(this));
        internal ThemePanel ThemePanel => _themePanel ?? (_themePanel = new ThemePanel(this));
        internal TournamentsPanel TournamentsPanel => _tournamentsPanel ?? (_tournamentsPanel = new TournamentsPanel(this));
        internal ScoutsPanel ScoutsPanel => _scoutsPanel ?? (_scoutsPanel = new ScoutsPanel(this));
        internal ModsPanel ModsPanel => _modsPanel ?? (_modsPanel = new ModsPanel(this));
        internal TownVisitPanel TownVisitPanel => _townVisitPanel ?? (_townVisitPanel = new TownVisitPanel(this));
        internal VillageProductsPanel VillageProductsPanel => _villageProductsPanel ?? (_villageProductsPanel = new VillageProductsPanel(this));
        internal WarPanel WarPanel => _warPanel ?? (_warPanel = new WarPanel(this));
        internal WardrobePanel WardrobePanel => _wardrobePanel ?? (_wardrobePanel = new WardrobePanel(this));

        /// <summary>
        /// OpenStartScreen, OpenMap and OpenBattleHud set this. IsModalOpen counts any value other
        /// than UiScreen.Map as modal.
        /// </summary>
        public UiScreen Screen { get; set; }

        /// <summary>
        /// Read from the plugin on every access rather than stored here, so it can be null. OpenMap
        /// and IsModalOpen check for null before using it.
        /// </summary>
        internal Campaign C => _p.Campaign;

        public CampaignUi(BannerlordPlugin plugin)
        {
            // The plugin is the only thing stored when this is built. Panels and map state are
            // created later, on demand.
            _p = plugin;
        }
        /// <summary>True while a modal owns the campaign map.</summary>
        public bool IsModalOpen => (Screen != UiScreen.Map ||
            _partyOpen || _charactersOpen || _saveOpen || _inspectorOpen || _helpOpen || _historyOpen
            || _economyOpen || _realmOpen || _smithyOpen || _stableOpen || _encyclopediaOpen || SettlementStatsOpen
            || SiegeConfirmationOpen || TournamentPanelOpen || _scoutsOpen || ModWindowOpen || _cultureOpen || _familyOpen || SuccessionOpen
            || PlayerSexPromptOpen || _talk != null
            || CrimeGateOpen || _journalOpen || StoryOpen || MeetingOpen || HideoutAssaultOpen
            || C != null && (C.EventPending || C.HideoutChiefPending.Length > 0 || C.State.Player.Activity == PlayerActivity.InEncounter
            || !C.State.Player.LastReportSeen && C.State.Player.LastReport != null || SettlementMenuOpen));

        /// <summary>True while a mod has a window open.</summary>
        internal bool ModWindowOpen => BannerlordApi.OpenWindow != null;

        /// <summary>True while the player is in a settlement and its menu
        /// has not been dismissed.</summary>
        internal bool SettlementMenuOpen => C != null && C.State.Player.Activity == PlayerActivity.InSettlement && !_settlementDismissed;

        /// <summary>
        /// Leaves the map view suspended but not disposed. A later OpenMap for the same campaign
        /// can then keep using it.
        /// </summary>
        public void OpenStartScreen()
        {
            SuspendMap();
            ClearHeroRetrainingReview();
            Screen = UiScreen.Start;
            // Replaces a null notice with an empty string and keeps any existing text, so the
            // start screen always has a string to read.
            _p.Notice = _p.Notice ?? "";
            // Clears any pending tutorial chapters and the tutorial prompt flags, so a prompt from
            // an earlier session does not appear on the start screen.
            PendingTutorialChapters = null;
            AskTutorialAfterIntro = false;
            _tutorialPromptOpen = false;
        }

        /// <summary>
        /// Screen is always set to Map. The reset below runs only when a campaign is loaded and it
        /// differs from _viewCampaign. Returning to the same campaign keeps the selection, scroll
        /// positions, zoom and pan as they were.
        /// </summary>
        public void OpenMap()
        {
            Screen = UiScreen.Map;
            // When C is null, only the screen changes. _viewCampaign is left as it was, so a later
            // call with a campaign loaded still compares against the last one shown.
            if (C != null && C != _viewCampaign)
            {
                // The old campaign's map view is disposed and left null, and its error text is
                // cleared, so nothing from the previous campaign is drawn.
                if (_mapView != null) { _mapView.Dispose(); }
                _mapView = null; _mapError = "";
                // Recording the campaign here stops later OpenMap calls from running this reset
                // again until a different campaign is loaded.
                _viewCampaign = C;
                _selected = "";
                // Closes the windows of the previous campaign and clears settlement dismissal. Any
                // other panel state is handled by the Reset calls below.
                _partyOpen = _charactersOpen = _saveOpen = _inspectorOpen = _helpOpen = _historyOpen = _settlementDismissed = _smithyOpen = _tournamentOpen = false;
                _journalOpen = _scoutsOpen = _cultureOpen = false;
                CloseHideoutAssault();
                CloseStory(); _statsSettlementId = "";
                ResetCharacterView(); ResetSmithyView(); ResetStableView(); ResetPrisonerView(); ResetEconomyView(); ResetRealmView(); ResetSiegeView(); ResetEncyclopediaView(); ResetEncyclopediaHistory(); ResetFamilyView();
                // Toasts from the previous campaign are dropped. The save name defaults to the
                // plugin's active slot, and the cached save list is cleared so it is built fresh.
                _toasts.Clear(); _rosterFilter = _panelFeedback = ""; _partyScroll = _settlementScroll = _reportScroll = _logScroll = Vector2.zero; _saveName = _p.ActiveSlot; _saveList = null;
                // Worlds with a GenerationVersion above zero start at zoom 28. Version 0 starts at
                // 18. For example, a version 2 world gives 28f. Map rotation is reset to zero.
                _zoom = C.World.GenerationVersion > 0 ? 28f : 18f; _mapYaw = 0f;
                // The pan centres on the player party's position. If there is no player party,
                // _pan keeps whatever value it held before.
                var camera = C.State.PlayerParty; if (camera != null) { _pan = new Vector2((float)camera.Position.X, (float)camera.Position.Y); }
            }
        }
        /// <summary>
        /// Like OpenStartScreen, this suspends the map and clears the retraining review, but it
        /// leaves the tutorial state and the notice alone.
        /// </summary>
        public void OpenBattleHud() { SuspendMap(); ClearHeroRetrainingReview(); Screen = UiScreen.BattleHud; }
        /// <summary>Close every long-form window before a cut scene.</summary>
        internal void CloseWindowsForCutScene()
        {
            // Only these window flags and their confirmation sub-flags are cleared. Screen, the
            // settlement menu and flags such as the siege confirmation are left as they are.
            _partyOpen = _charactersOpen = _saveOpen = _inspectorOpen = _helpOpen = _historyOpen = false;
            _economyOpen = _smithyOpen = _realmOpen = _realmLeaveConfirmation = _realmFoundingOpen = _stableOpen = _encyclopediaOpen = false;
            _familyOpen = _journalOpen = _scoutsOpen = _tournamentOpen = _tournamentWithdrawConfirm = _cultureOpen = false;
            // An open conversation is closed through EndConversation rather than by clearing _talk
            // directly.
            if (_talk != null) { EndConversation(); }
        }
        public void SuspendMap()
        {
            // Dropping the drag flag means a pan that was in progress does not continue once the
            // map is shown again.
            _dragging = false;
            // If no map view has been created yet, only the drag flag changes.
            if (_mapView != null) { _mapView.Suspend(); }
        }
        public void PushNotification(CampaignEvent e)
        {
            // Each toast holds the text, an expiry time in unscaled seconds (not affected by
            // Time.timeScale) and the event's first link, or the default value when it has none.
            // For example, at unscaledTime 100 a pausing event expires at 108 and any other event
            // at 105.
            _toasts.Add((e.Text, Time.unscaledTime + (e.ForcesPause ? 8f : 5f), e.Links.FirstOrDefault()));
            // Keeps the five newest toasts. When a sixth is added, the oldest entry at index 0 is
            // removed.
            if (_toasts.Count > 5) { _toasts.RemoveAt(0); }
            // When a siege ends, settlement dismissal is cleared. SettlementMenuOpen then becomes
            // true again if the player is in a settlement.
            if (e.Kind == CampaignEventKind.SiegeEnded) { _settlementDismissed = false; }
        }
    }
}
