/*
 * Routes campaign UI calls to a set of panel objects, each built lazily by a property that stores
 * it in a backing field and passes this CampaignUi to its constructor. The wrapper members add no
 * logic: arguments, optional defaults and return values pass through unchanged, and every instance
 * wrapper reads its panel property, so the first call touching a panel builds it and later calls
 * reuse that instance. Static wrappers call static members of the panel types and never build a
 * panel. Panels can reach shared state back through this instance, chiefly the campaign exposed by
 * C and the current Screen.
 */
using System.Collections.Generic;
using UnityEngine;
using TabsBannerlord.Core;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Logic;

namespace TabsBannerlord.Plugin
{
    // Campaign-side UI: forwards each screen's drawing and actions to its panel, which is created on first use.
    // The plugin's state is reached through _p.
    internal sealed partial class CampaignUi
    {
        /// <summary>
        /// Reading this flag goes through the AnvilPanel property, so even a query builds the anvil
        /// panel if it does not exist yet.
        /// </summary>
        internal bool AnvilOpen => AnvilPanel.AnvilOpen;
        internal void CancelAnvil() => AnvilPanel.CancelAnvil();

        /// <summary>
        /// All four values go straight to the panel, so the anvil session the panel opens is the
        /// one DrawAnvil and CancelAnvil later act on, because both reach the same stored instance.
        /// </summary>
        internal void OpenAnvil(Hero smith, CraftingOrderState order, string title, ForgingSetup setup) =>
            AnvilPanel.OpenAnvil(smith, order, title, setup);

        /// <summary>
        /// Draws into the rectangle the caller lays out; this class does no sizing of its own.
        /// </summary>
        internal void DrawAnvil(Rect r) => AnvilPanel.DrawAnvil(r);

        /// <summary>
        /// The deployment panel alone answers whether the pointer is over deployment UI.
        /// </summary>
        internal bool DeploymentPointerOverUi()
        {
            return BattleDeploymentPanel.DeploymentPointerOverUi();
        }

        /// <summary>
        /// Width and height go through untouched, so the panel lays itself out against the full
        /// size the caller gives.
        /// </summary>
        internal void DrawBattleDeployment(BattleSession battle, float w, float h)
        {
            BattleDeploymentPanel.DrawBattleDeployment(battle, w, h);
        }

        /// <summary>
        /// This wrapper is static, so it calls a static member of the BattleOrdersPanel type rather
        /// than the property, and needs no panel instance. It can therefore be used before any
        /// battle orders panel has been built.
        /// </summary>
        internal static Rect BattleOrdersRect(BattleSession b, float h) => BattleOrdersPanel.BattleOrdersRect(b, h);
        /// <summary>
        /// Instance wrapper: the first call here builds the battle orders panel.
        /// </summary>
        internal bool BattlePointerOverUi() => BattleOrdersPanel.BattlePointerOverUi();
        /// <summary>
        /// Measures one feed line; it goes through the same panel instance that BattleFeedRect and
        /// DrawBattleOrders use.
        /// </summary>
        internal float FeedLineHeight(string line) => BattleOrdersPanel.FeedLineHeight(line);
        /// <summary>
        /// The feed rect depends on both the battle and the screen size, both passed on as given.
        /// </summary>
        internal Rect BattleFeedRect(BattleSession battle, float w, float h) => BattleOrdersPanel.BattleFeedRect(battle, w, h);
        internal void DrawBattleOrders(BattleSession b, float w, float h) => BattleOrdersPanel.DrawBattleOrders(b, w, h);
        /// <summary>
        /// Takes only the height, not the width, exactly as the panel method does.
        /// </summary>
        internal void DrawBattleOrderFeedback(BattleSession b, float h) => BattleOrdersPanel.DrawBattleOrderFeedback(b, h);

        /// <summary>
        /// The overlay text is built once here and then handed to both calls below as a parameter,
        /// so a caller that passes the same string to PerfOverlayRect and DrawPerfOverlay gets a
        /// measured rect that matches what is drawn.
        /// </summary>
        internal string PerfOverlayText() => BattleOrdersPanel.PerfOverlayText();
        /// <summary>
        /// Sizes the overlay from the width and the given text rather than rebuilding the text
        /// itself.
        /// </summary>
        internal Rect PerfOverlayRect(float w, string text) => BattleOrdersPanel.PerfOverlayRect(w, text);
        internal void DrawPerfOverlay(float w, string text) => BattleOrdersPanel.DrawPerfOverlay(w, text);

        /// <summary>
        /// Resetting routes through the property too, so calling it before any caravan drawing
        /// builds the caravans panel just to reset it.
        /// </summary>
        internal void ResetCaravanView() => CaravansPanel.ResetCaravanView();
        internal void DrawEconomyCaravans(Rect r) => CaravansPanel.DrawEconomyCaravans(r);

        /// <summary>
        /// When callers omit emblemColor, the empty default declared here is what the banner panel
        /// receives.
        /// </summary>
        internal void DrawCreationBanner(Rect r, string color, string symbol, string emblemColor = "") =>
            CharacterBannerPanel.DrawCreationBanner(r, color, symbol, emblemColor);

        /// <summary>
        /// Same forwarding as DrawCreationBanner plus an alpha, which defaults to 1f when omitted;
        /// both defaults are fixed here, not in the panel.
        /// </summary>
        internal void DrawClanBanner(Rect r, string color, string symbol, string emblemColor = "", float alpha = 1f) =>
            CharacterBannerPanel.DrawClanBanner(r, color, symbol, emblemColor, alpha);

        /// <summary>
        /// Slot, hex text and shown colour go to the panel unchanged, and the string the panel
        /// returns is returned as is.
        /// </summary>
        internal string DrawColourBars(Rect r, int slot, string hex, Color shown) =>
            CharacterBannerPanel.DrawColourBars(r, slot, hex, shown);

        /// <summary>
        /// Static, so resolving an emblem name needs no banner panel instance.
        /// </summary>
        internal static string CreationEmblemName(string symbol) => CharacterBannerPanel.CreationEmblemName(symbol);

        internal void DrawCreationEmblem(Rect r, string symbol, Color color) =>
            CharacterBannerPanel.DrawCreationEmblem(r, symbol, color);

        /// <summary>
        /// Together with CreationStart, this supplies the scenario list and start definition that
        /// DrawCreationStartPage takes as arguments, so a caller can fetch them once and pass the
        /// same objects to the start page.
        /// </summary>
        internal List<ScenarioDef> CreationScenarios() => CharacterCreationPanel.CreationScenarios();
        internal PlayerStartDef CreationStart(ScenarioDef scenario) => CharacterCreationPanel.CreationStart(scenario);
        /// <summary>
        /// Opening and disposing both reach the one stored creation panel, so disposal acts on the
        /// same instance that opening used.
        /// </summary>
        internal void OpenNewCharacterCreator() => CharacterCreationPanel.OpenNewCharacterCreator();
        /// <summary>
        /// Calling this before any other creation call builds a fresh creation panel only to
        /// dispose its preview.
        /// </summary>
        internal void DisposeCreationPreview() => CharacterCreationPanel.DisposeCreationPreview();
        internal void DrawNewGame(float w, float h) => CharacterCreationPanel.DrawNewGame(w, h);
        /// <summary>
        /// The buttons flag passes through unchanged; the panel decides what it controls.
        /// </summary>
        internal void DrawCreationFigure(Rect view, bool buttons) => CharacterCreationPanel.DrawCreationFigure(view, buttons);

        /// <summary>
        /// The two counts are passed separately, so the panel receives the stage count and the hand
        /// count apart rather than a total.
        /// </summary>
        internal void DrawFocusPips(Rect r, int fromStages, int fromHand) =>
            CharacterCreationPanel.DrawFocusPips(r, fromStages, fromHand);

        /// <summary>
        /// Static: resolving a unit icon does not build the creation panel.
        /// </summary>
        internal static UiIcon CreationUnitIcon(UnitDef unit) => CharacterCreationPanel.CreationUnitIcon(unit);

        /// <summary>
        /// Clearing returns nothing, while dismissing returns the panel's bool as is.
        /// </summary>
        internal void ClearHeroRetrainingReview() => CharacterDevelopmentPanel.ClearHeroRetrainingReview();
        internal bool DismissHeroRetrainingReview() => CharacterDevelopmentPanel.DismissHeroRetrainingReview();

        /// <summary>
        /// The recruitment flag given here and to DrawHeroRetraining reaches the same development
        /// panel instance.
        /// </summary>
        internal void DrawCharacterSkills(Hero hero, float contentWidth, bool recruitment) =>
            CharacterDevelopmentPanel.DrawCharacterSkills(hero, contentWidth, recruitment);

        /// <summary>
        /// Takes no arguments, so the height comes from the panel itself and not from any hero or
        /// width passed to DrawCharacterSkills.
        /// </summary>
        internal float CharacterSkillsHeight() => CharacterDevelopmentPanel.CharacterSkillsHeight();

        /// <summary>
        /// Also takes a y position, so the caller places retraining below content it has already
        /// drawn.
        /// </summary>
        internal void DrawHeroRetraining(Hero hero, float contentWidth, float y, bool recruitment) =>
            CharacterDevelopmentPanel.DrawHeroRetraining(hero, contentWidth, y, recruitment);
        internal void ResetCharacterView() => CharactersPanel.ResetCharacterView();
        /// <summary>
        /// Omitting the argument opens the characters view with recruitment set to false.
        /// </summary>
        internal void OpenCharacters(bool recruitment = false) => CharactersPanel.OpenCharacters(recruitment);
        internal void DrawCharacters(float w, float h) => CharactersPanel.DrawCharacters(w, h);
        internal void PerkWaitingMark(Rect r, string tooltip) => CharactersPanel.PerkWaitingMark(r, tooltip);
        /// <summary>
        /// This and the three skill helpers below are static and call static members of the
        /// CharactersPanel type, so they work without a characters panel instance.
        /// </summary>
        internal static string PerkWaitingTip(Hero hero) => CharactersPanel.PerkWaitingTip(hero);
        internal static UiIcon CharacterSkillIcon(string skill) => CharactersPanel.CharacterSkillIcon(skill);
        internal static string CharacterSkillName(string skill) => CharactersPanel.CharacterSkillName(skill);
        internal static string CharacterSkillEffect(string skill) => CharactersPanel.CharacterSkillEffect(skill);
        /// <summary>
        /// Clan, defection reason and cooldown all pass through as given; any formatting happens in
        /// the panel.
        /// </summary>
        internal string ClanAllegianceTooltip(Clan clan, string defectionReason, long cooldown) =>
            ClanAllegiancePanel.ClanAllegianceTooltip(clan, defectionReason, cooldown);

        /// <summary>
        /// Works from a clan id string rather than a Clan object, unlike the tooltip above.
        /// </summary>
        internal string ClanAllegianceSnapshot(string clanId) =>
            ClanAllegiancePanel.ClanAllegianceSnapshot(clanId);

        internal void DrawClanAllegianceAction(Rect r, Clan clan) =>
            ClanAllegiancePanel.DrawClanAllegianceAction(r, clan);

        /// <summary>
        /// Takes both a rect and a separate y offset, passed on unchanged.
        /// </summary>
        internal void DrawClanExpulsionConsequence(Rect r, float y, string clanId) =>
            ClanAllegiancePanel.DrawClanExpulsionConsequence(r, y, clanId);

        internal void DrawClanAllegianceConfirmation(Rect r) =>
            ClanAllegiancePanel.DrawClanAllegianceConfirmation(r);
        /// <summary>
        /// Reset, open and draw of the clan army view all share one stored panel instance.
        /// </summary>
        internal void ResetClanArmyView() => ClanArmyPanel.ResetClanArmyView();
        internal void OpenClanArmy() => ClanArmyPanel.OpenClanArmy();
        internal void DrawClanArmy(Rect r) => ClanArmyPanel.DrawClanArmy(r);

        /// <summary>
        /// Like AnvilOpen, reading this builds the conversation panel if needed.
        /// </summary>
        internal bool ConversationOpen => ConversationPanel.ConversationOpen;

        /// <summary>
        /// Returns the panel's bool unchanged; a hero-based conversation opens from an id, while a
        /// town conversation below opens from a role and a person index.
        /// </summary>
        internal bool OpenConversation(string heroId) => ConversationPanel.OpenConversation(heroId);
        internal void OpenTownConversation(string role, int person) => ConversationPanel.OpenTownConversation(role, person);
        internal void EndConversation() => ConversationPanel.EndConversation();
        /// <summary>
        /// Disposing the talk preview goes to the same conversation panel that opened the talk.
        /// </summary>
        internal void DisposeTalkPreview() => ConversationPanel.DisposeTalkPreview();
        internal void DrawConversation(float w, float h, bool inPerson) => ConversationPanel.DrawConversation(w, h, inPerson);
        /// <summary>
        /// Council calls are split across two panels: general decisions and council actions go to
        /// CouncilPanel, diplomacy-specific decisions go to CouncilDiplomacyPanel.
        /// </summary>
        internal void ResetCouncilView() => CouncilPanel.ResetCouncilView();
        internal void ClearCouncilAction() => CouncilPanel.ClearCouncilAction();
        internal bool DismissCouncilConfirmation() => CouncilPanel.DismissCouncilConfirmation();
        internal void DrawCouncil(Rect r) => CouncilPanel.DrawCouncil(r);
        internal string CouncilDecisionSnapshot(KingdomDecision decision) => CouncilPanel.CouncilDecisionSnapshot(decision);
        internal string CouncilTimeLeft(KingdomDecision decision) => CouncilPanel.CouncilTimeLeft(decision);
        /// <summary>
        /// Starts an action against a target id; the confirmation that DismissCouncilConfirmation
        /// clears lives in the same panel instance.
        /// </summary>
        internal void BeginCouncilAction(CouncilAction action, string target) => CouncilPanel.BeginCouncilAction(action, target);
        /// <summary>
        /// Returns the diplomacy panel's bool for the given decision without adding a check of its
        /// own.
        /// </summary>
        internal bool CouncilDiplomacyDecision(KingdomDecision decision) => CouncilDiplomacyPanel.CouncilDiplomacyDecision(decision);
        internal UiIcon CouncilDecisionIcon(KingdomDecision decision) => CouncilDiplomacyPanel.CouncilDecisionIcon(decision);
        /// <summary>
        /// Snapshot built from two ids and a payment, all forwarded unchanged.
        /// </summary>
        internal string CouncilDiplomacySnapshot(string kingdomId, string targetId, long payment) => CouncilDiplomacyPanel.CouncilDiplomacySnapshot(kingdomId, targetId, payment);
        internal string CouncilDiplomacyConsequenceTooltip(KingdomDecision decision) => CouncilDiplomacyPanel.CouncilDiplomacyConsequenceTooltip(decision);
        internal void DrawCouncilDiplomacy(Rect r, string kingdomId) => CouncilDiplomacyPanel.DrawCouncilDiplomacy(r, kingdomId);
        internal void DrawCouncilDiplomacyConfirmation(Rect r, KingdomDecision decision) => CouncilDiplomacyPanel.DrawCouncilDiplomacyConfirmation(r, decision);
        /// <summary>
        /// Stage count and stage names are static, so they can be read without building the life
        /// panel.
        /// </summary>
        internal static int CreationStageCount => CreationLifePanel.CreationStageCount;
        internal static string CreationStageName(int index) => CreationLifePanel.CreationStageName(index);
        internal void ResetCreationLife() => CreationLifePanel.ResetCreationLife();
        /// <summary>
        /// These three return whatever sorted dictionaries the life panel produces; this wrapper
        /// makes no copy of its own.
        /// </summary>
        internal SortedDictionary<string, int> CreationPlacedFocus() => CreationLifePanel.CreationPlacedFocus();
        internal SortedDictionary<string, int> CreationStageFocus() => CreationLifePanel.CreationStageFocus();
        internal SortedDictionary<string, int> CreationSkills() => CreationLifePanel.CreationSkills();
        /// <summary>
        /// Static: bonuses are derived from the choice definition alone.
        /// </summary>
        internal static string CreationBonuses(CharacterChoiceDef choice) => CreationLifePanel.CreationBonuses(choice);
        internal void DrawCreationLife(Rect r) => CreationLifePanel.DrawCreationLife(r);
        internal void ResetCreationLooks() => CreationLooksPanel.ResetCreationLooks();
        /// <summary>
        /// Returns the panel's size value as a double, unchanged.
        /// </summary>
        internal double CreationSize() => CreationLooksPanel.CreationSize();
        /// <summary>
        /// Supplies the looks state the panel builds for the new-campaign options.
        /// </summary>
        internal HeroEquipmentState CreationLooksForOptions() => CreationLooksPanel.CreationLooksForOptions();
        internal void DrawCreationLooks(Rect r) => CreationLooksPanel.DrawCreationLooks(r);

        /// <summary>
        /// Declared apart from the other panel properties but built the same lazy way. The wrappers
        /// below rename its members: RealmIds, Plan, CultureAllowed and AddToOptions.
        /// </summary>
        internal CreationRealmsPanel CreationRealmsPanel => _creationRealmsPanel ?? (_creationRealmsPanel = new CreationRealmsPanel(this));
        internal void DrawCreationRealms(Rect left, Rect side) => CreationRealmsPanel.DrawCreationRealms(left, side);
        internal void RefreshCreationFactions() => CreationRealmsPanel.RefreshCreationFactions();
        internal List<string> CreationRealmIds() => CreationRealmsPanel.RealmIds();
        internal RealmPlan CreationRealmPlan() => CreationRealmsPanel.Plan();
        internal bool CreationCultureAllowed(string cultureId) => CreationRealmsPanel.CultureAllowed(cultureId);
        /// <summary>
        /// Hands the new-campaign options object to the realms panel's AddToOptions, which receives
        /// the caller's object itself.
        /// </summary>
        internal void AddCreationRealms(NewCampaignOptions options) => CreationRealmsPanel.AddToOptions(options);

        /// <summary>
        /// Receives the lists and definitions produced by CreationScenarios and CreationStart and
        /// forwards them to the start panel as is.
        /// </summary>
        internal void DrawCreationStartPage(Rect left, Rect side, List<ScenarioDef> scenarios,
            ScenarioDef scenario, PlayerStartDef start) => CreationStartPanel.DrawCreationStartPage(left, side, scenarios, scenario, start);

        /// <summary>
        /// General announcements route through the crime panel, so announcing builds that panel if
        /// it does not exist yet.
        /// </summary>
        internal void Announce(string text) => CrimePanel.Announce(text);
        /// <summary>
        /// Reading the gate flag also builds the crime panel on first use.
        /// </summary>
        internal bool CrimeGateOpen => CrimePanel.CrimeGateOpen;
        internal void DrawCrimeGate(float w, float h) => CrimePanel.DrawCrimeGate(w, h);
        /// <summary>
        /// Draws a settlement's underworld section into the body rect the caller provides.
        /// </summary>
        internal void DrawSettlementUnderworld(Rect body, Settlement s) => CrimePanel.DrawSettlementUnderworld(body, s);
        /// <summary>
        /// The hero id and the dungeon flag both reach the crime panel unchanged.
        /// </summary>
        internal void DrawExecuteButton(Rect r, string heroId, bool inDungeon) =>
            CrimePanel.DrawExecuteButton(r, heroId, inDungeon);
        /// <summary>
        /// Execution and crime mission HUDs share the crime panel, so both draw from one instance
        /// during a battle.
        /// </summary>
        internal void DrawExecutionHud(BattleSession b, float w, float h) => CrimePanel.DrawExecutionHud(b, w, h);
        internal void DrawCrimeMissionHud(BattleSession b, Rect bar, float w, float h) => CrimePanel.DrawCrimeMissionHud(b, bar, w, h);

        /// <summary>
        /// The null-coalescing form assigns the backing field only when it is null, so the
        /// constructor runs on the first read and later reads return the stored instance. Any state
        /// a panel keeps therefore persists across calls and frames for as long as the field holds
        /// it.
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
        /// <summary>
        /// Panels from here on have no wrapper in this class; code reaches them through the
        /// property itself, which still builds them lazily.
        /// </summary>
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
        /// Plain auto-property with no setter logic, so assigning a new screen does not reset or
        /// notify any panel.
        /// </summary>
        public UiScreen Screen { get; set; }

        /// <summary>
        /// Reads the plugin's campaign on every access instead of caching it, so panels always see
        /// whatever campaign _p currently holds, including after it is replaced.
        /// </summary>
        internal TabsBannerlord.Core.Campaign.Campaign C => _p.Campaign;
    }
}
