using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Diagnostics;
using TabsBannerlord.Core.Persistence;
using TabsBannerlord.Core.State;
using TabsBannerlord.MapPresentation;

namespace TabsBannerlord.Plugin
{
    /// <summary>Strategy campaign screens: the campaign map, settlement and party panels,
    /// battle planning and deployment, the siege assault, and the big save/load, history
    /// and diagnostics tabs.</summary>
    internal sealed partial class CampaignUi
    {
        // ---- Council: votes, fiefs, laws and policies ----
        internal int _councilTab;
        internal int _councilVoteInfluence;
        internal float _abdicateArmedUntil;
        internal Vector2 _councilScroll, _councilRecipientScroll;
        internal string _councilFiefId;
        internal CouncilAction _councilAction;
        internal string _councilReviewTarget, _councilReviewRecipient, _councilReviewOwner, _councilReviewKingdom, _councilReviewPlayer, _councilReviewDecision;
        internal RealmPolicy _councilReviewPolicy;
        internal KingdomLaw _councilReviewLaw;
        internal bool _councilReviewRepeal, _councilReviewSupport;
        internal int _councilReviewInfluence;
        /// <summary>
        /// Gold is held as a long because an int tops out at 2,147,483,647.
        /// </summary>
        internal long _councilReviewGold;

        // ---- Wardrobe ----
        internal string _wardrobeHeroId = "";
        internal ClothingSlot _wardrobeSlot;
        internal int _wardrobeLayer;
        internal bool _wardrobeBase, _wardrobeShop;
        internal int _wardrobeChannel;
        internal double _wardrobeSizeDrag;
        internal Vector2 _wardrobeListScroll, _wardrobePaletteScroll;
        internal HeroPreview _heroPreview;
        internal static readonly UiIcon[] SlotIcons;

        // ---- Panels ----
        AnvilPanel _anvilPanel;
        BattleDeploymentPanel _battleDeploymentPanel;
        BattleOrdersPanel _battleOrdersPanel;
        CaravansPanel _caravansPanel;
        CharacterBannerPanel _characterBannerPanel;
        CharacterCreationPanel _characterCreationPanel;
        CharacterDevelopmentPanel _characterDevelopmentPanel;
        CharactersPanel _charactersPanel;
        ClanAllegiancePanel _clanAllegiancePanel;
        ClanArmyPanel _clanArmyPanel;
        ConversationPanel _conversationPanel;
        CouncilPanel _councilPanel;
        CouncilDiplomacyPanel _councilDiplomacyPanel;
        CreationLifePanel _creationLifePanel;
        CreationLooksPanel _creationLooksPanel;
        CreationStartPanel _creationStartPanel;
        CrimePanel _crimePanel;
        DayNightPanel _dayNightPanel;
        DeploymentFormationsPanel _deploymentFormationsPanel;
        DeploymentOrdersPanel _deploymentOrdersPanel;
        DeveloperPanel _developerPanel;
        DeveloperCampaignPanel _developerCampaignPanel;
        DeveloperDiplomacyPanel _developerDiplomacyPanel;
        DeveloperSiegePanel _developerSiegePanel;
        DiplomacyPanel _diplomacyPanel;
        EconomyPanel _economyPanel;
        EncyclopediaPanel _encyclopediaPanel;
        EquipmentPanel _equipmentPanel;
        FamilyPanel _familyPanel;
        GameSettingsPanel _gameSettingsPanel;
        HereMarkerPanel _hereMarkerPanel;
        HideoutsPanel _hideoutsPanel;
        HudCachePanel _hudCachePanel;
        IconsPanel _iconsPanel;
        JournalPanel _journalPanel;
        KingdomArmyPanel _kingdomArmyPanel;
        MapEffectsPanel _mapEffectsPanel;
        MilitaryBudgetsPanel _militaryBudgetsPanel;
        MilitaryPartiesPanel _militaryPartiesPanel;
        NameLinksPanel _nameLinksPanel;
        NavigationPanel _navigationPanel;
        ObjectivesPanel _objectivesPanel;
        PactsPanel _pactsPanel;
        PanelsPanel _panelsPanel;
        PrisonersPanel _prisonersPanel;
        RaidsPanel _raidsPanel;
        RealmPanel _realmPanel;
        RescuedTroopsPanel _rescuedTroopsPanel;
        SelectionPanel _selectionPanel;
        SettlementDetailsPanel _settlementDetailsPanel;
        SettlementStatsPanel _settlementStatsPanel;
        SiegeWorksPanel _siegeWorksPanel;
        SiegesPanel _siegesPanel;
        SmithingPanel _smithingPanel;
        StablePanel _stablePanel;
        StoryPanel _storyPanel;
        ThemePanel _themePanel;
        TournamentsPanel _tournamentsPanel;
        ScoutsPanel _scoutsPanel;
        ModsPanel _modsPanel;
        internal bool _scoutsOpen;
        TownVisitPanel _townVisitPanel;
        VillageProductsPanel _villageProductsPanel;
        WarPanel _warPanel;
        WardrobePanel _wardrobePanel;

        /// <summary>
        /// Readonly, so it can only be assigned in a constructor.
        /// </summary>
        internal readonly BannerlordPlugin _p;

        // ---- Scaling (campaign UI is authored at 1600×900 and scaled to the screen) ----
        const float RefW = 1600f, RefH = 900f;
        internal float _scale = 1f;
        TabsBannerlord.Core.Campaign.Campaign _viewCampaign;

        // ---- Campaign map ----
        internal CampaignMapView _mapView;
        string _mapError;     // build-time error, shown instead of the map when present
        internal Vector2 _pan; // map center in map coordinates
        /// <summary>
        /// At the default of 36, a span of 10 map units covers 360 screen pixels. The default is
        /// also above VillageMarkerZoom (14).
        /// </summary>
        internal float _zoom = 36f; // screen pixels per map unit
        float _mapYaw;       // site facing, survives rebuilding the view
        /// <summary>
        /// One string holds either kind of id. A party and a settlement must not share an id, or
        /// the selection can't tell them apart.
        /// </summary>
        internal string _selected; // selected partyId/settlementId
        internal Rect _mapRect;
        // True while a floating window (map filters, signpost list) sits over the map; the
        // map backdrop refuses the pointer then, so the icon and label under it don't light up.
        internal bool _mapPointerOverUi;
        bool _dragging;
        internal bool _partyOpen, _charactersOpen, _saveOpen, _inspectorOpen, _settlementDismissed, _helpOpen, _smithyOpen;
        internal string _saveName;
        /// <summary>
        /// Readonly, so it is always the same list; entries are added and removed in place.
        /// </summary>
        internal readonly List<(string text, float expire, string link)> _toasts = new();
        // Styles patched onto the stock BUTTON/LABEL/... skin in Styles().
        internal GUIStyle _box, _panel, _title, _label, _small, _button, _accentButton, _mapLabel, _toast, _bar;
        Texture2D _white;
        string _lastUiError;

        // Toasts and the captivity overlay sit inside a whole-screen area that passes
        // clicks through everywhere else; their own rects (absolute screen coords) say
        // where the buttons actually are, so press/drag handling can still tell a
        // button from going through the UI to the map. -1 = not drawn this frame.
        Rect _toastArea = new(-1f, -1f, -1f, -1f);
        Rect _captivityArea = new(-1f, -1f, -1f, -1f);
        internal readonly HashSet<GUIStyle> _fixedStyles = new();
        internal FieldInfo[] _styleFields;

        int _lastPanelMask;
        readonly Dictionary<string, Color> _hexColors = new();
        readonly Dictionary<string, float> _mapLabelWidths = new();
        /// <summary>
        /// A gap of 0.3 seconds between right-clicks is inside this window; a gap of 0.5 is not.
        /// </summary>
        const float DoubleClickSeconds = 0.4f;
        /// <summary>
        /// Starts ten seconds in the past, so any clock reading of zero or more is at least 10
        /// seconds after it, far beyond DoubleClickSeconds. A click at t = 0.2 is 10.2 seconds
        /// after it and can't pair with it.
        /// </summary>
        float _lastRightClickTime = -10f;
        Vector2 _lastRightClickAt;

        // ---- Hero marker (a small runner on the map) ----
        internal MapHeroFigure _mapHero;
        bool _heroOnMap;
        const float VillageMarkerZoom = 14f; // below this settlements show only as small banners

        // ---- Resource bar ----
        static readonly UiIcon[] ResourceIcons =
        {
            UiIcon.Coin, UiIcon.Meat, UiIcon.Wheat, UiIcon.Wood, UiIcon.Tools, UiIcon.Rope,
            UiIcon.Clay, UiIcon.Iron, UiIcon.Salt, UiIcon.Works, UiIcon.Crowns
        };
        /// <summary>
        /// Sized from ResourceIcons, which is static and so already built before any instance field
        /// runs. The three arrays are parallel to it: slot i holds the value text, the detail text
        /// and the warning flag for ResourceIcons[i]. Adding an icon there grows all three.
        /// </summary>
        readonly string[] _resourceValues = new string[ResourceIcons.Length];
        readonly string[] _resourceDetails = new string[ResourceIcons.Length];
        readonly bool[] _resourceWarnings = new bool[ResourceIcons.Length];
        // Building these strings allocates dozens of times a second; the OnGUI pass reads
        // the Bank every mouse event that reaches it, so the cost was invisible to Stopwatch.
        long _resourceRevision = -1;
        float _resourceTime;
        GUIStyle _mapCompass;

        // ---- History ----
        Vector2 _logScroll;
        internal bool _historyOpen;
        int _lastLogCount;

        // ---- Sieges: the backdrop drawing the player's assault on a settlement ----
        internal float _effectClock;       // campaign clock of the last screen effect request
        internal float _effectBuiltClock;  // clock the screen effects were last built at
        internal int _effectSignature;
        internal Dictionary<string, LocationDef> _effectLocations;
        internal WorldDef _effectWorld;
        internal readonly Dictionary<string, SiegeVisual> _siegeVisuals = new();

        // Garrison detail: scroll for the manage tab's garrison block, and the selected
        // men for the next Send.
        internal Vector2 _garrisonScroll;
        int _garrisonSendIndex;

        // ---- Talking: a conversation from the camp menu or a visibly-talking party ----
        internal Conversation _talk;
        internal HeroPreview _talkPreview;
        internal string _talkPreviewHeroId;
        internal GUIStyle _talkOption;
        internal GUIStyle _talkLine;
        internal GUIStyle _talkPlayer;

        // ---- Settlement details (Tab overlay) ----
        internal string _settlementDetailsId;
        internal Campaign _settlementDetailsCampaign;
        internal int _settlementTab;
        internal Vector2 _settlementLocalScroll;
        internal Vector2 _settlementManageScroll;

        // ---- The management HUD: the panels are the same screens at readable size,
        // drawn through CampaignUi at a larger scale. ----
        internal readonly Dictionary<string, HudPanel> _hudPanels = new();
        internal RenderTexture _hudTexture;
        internal bool _hudFlip;
        internal bool _hudCalibrated;
        internal bool _hudBroken;
        /// <summary>
        /// Unity frame counts are never negative, so -1 matches no frame until a real one is
        /// stored.
        /// </summary>
        internal int _hudInputFrame = -1; // frame the off-screen panel is being driven for
        internal float _hudScale = 1f;

        // ---- Settings: difficulty ----
        internal bool _difficultyOpen;
        internal string _newDifficulty;
        /// <summary>
        /// For example, a 120-step skip finishes in 10 frames at 12 steps per frame.
        /// </summary>
        internal const int DeveloperSkipStepsPerFrame = 12;

        // ---- Developer tools (campaign UI) ----
        internal string _devHeroId, _devUnitId, _devBreedId, _devHorseId, _devSettlementId;
        internal string _devUnitFilter, _devSettlementFilter, _devClanFilter;
        internal Vector2 _devUnitScroll, _devBreedScroll, _devHorseScroll, _devSettlementScroll, _devKingdomScroll, _devClanScroll;
        internal int _devSkipLeft, _devSkipDone; // day-skip progress readout
        internal GUIStyle _devRowLabel;

        // ---- Character creation: the realm builder and its page-by-page review ----
        internal string _creationPlace = ""; // geography filter on the page places pick from
        internal Vector2 _creationPlaceScroll;
        internal WorldDef _creationWorld;
        internal string _creationWorldKey;
        // The generator runs on a worker; the result lands in _creationWorldResult.
        internal readonly object _creationWorldLock = new();
        internal WorldDef _creationWorldResult;
        internal string _creationWorldResultKey, _creationWorldError = "";
        internal bool _creationWorldRunning;
        internal Texture2D _creationMapTexture;
        internal WorldDef _creationMapWorld;
        internal string _creationOwnersScenario;
        internal readonly Dictionary<string, string> _creationOwners = new();
        /// <summary>
        /// DeploymentFormations, DeploymentFormationIcons, DeploymentFormationNames and
        /// DeploymentFormationHints are parallel arrays of 11 entries each, and index i in all four
        /// describes the same formation. Adding, removing or moving an entry in one means doing the
        /// same in the other three, or names, icons and hints drift onto the wrong formation.
        /// </summary>
        internal static readonly DeploymentFormation[] DeploymentFormations;  // the table is assigned in the static constructor (CampaignUi.Tables.cs)
        /// <summary>
        /// Icons repeat: Bow stands for Skirmish, Archer and Horse archer, and Cavalry for both
        /// Cavalry and Horse skirmish. An icon therefore doesn't identify a formation; go from the
        /// formation's index to its icon, never the other way.
        /// </summary>
        internal static readonly UiIcon[] DeploymentFormationIcons =
        {
            UiIcon.Focus, UiIcon.Block, UiIcon.Shield, UiIcon.Spear,
            UiIcon.Bow, UiIcon.Bow, UiIcon.Bow, UiIcon.Cavalry, UiIcon.Cavalry, UiIcon.Charge, UiIcon.Heal
        };
        internal static readonly string[] DeploymentFormationNames =
        {
            "Auto", "Line", "Shield", "Spear", "Skirmish", "Archer", "Horse archer",
            "Cavalry", "Horse skirmish", "Light cavalry", "Healer"
        };
        internal static readonly string[] DeploymentFormationHints =
        {
            "Let the game pick a sensible layout and an ordinary, medium-stiff line.",
            "Heavy infantry, archers and healers hold a line.",
            "The front rank covers and guards; other infantry stands behind it.",
            "The front rank keeps others back with two-handed spears; other infantry stands at reach.",
            "The front rank fights with javelins; behind it two-handed and ranged troops.",
            "Archers and crossbowmen charge the opening line.",
            "Archers and crossbowmen follow the opening line on horseback.",
            "Heavy and armoured cavalry charge the opening line.",
            "Light cavalry and lancers follow the opening line on horseback.",
            "Unarmoured and light cavalry charge the opening line.",
            "Healers hold one step behind the opening line, safe from anyone who reaches it (only if they can take you off the field)."
        };

        // ---- Journal (quests) ---------------------------------------------------
        internal bool _journalOpen;
        internal int _journalTab;
        internal string _journalSelected;
        internal Vector2 _journalListScroll, _journalDetailScroll;
        internal int _journalDevTemplate;
        internal string _journalAbandon;
        internal GUIStyle _journalEmptyStyle;
        // A common-clan recruitment asking price, held for review before it becomes a standing offer.
        internal ClanRecruitmentQuote _clanRecruitmentReview;
        internal string _clanAllegianceReview;
        // The player's own hideout assault: the partyId under attack, and the troops the player picks to send,
        // keyed by unit id with the number sent.
        internal string _hideoutAssaultId = "";
        /// <summary>
        /// Sorted with the default string comparer, which follows the current culture, unlike the
        /// ordinal _shoppingList.
        /// </summary>
        internal readonly System.Collections.Generic.SortedDictionary<string, int> _hideoutSquad = new();
        internal readonly System.Collections.Generic.List<string> _hideoutHeroes = new();
        internal Vector2 _hideoutScroll;
        internal static readonly Color WarRed = new(0.78f, 0.36f, 0.30f, 1f);
        internal GUIStyle _mapEnemyTag;
        internal string _meetPartyId = "";

        internal string _meetingPartyId = "";
        MeetingPanel _meetingPanel;

        // ---- Sieges ------------------------------------
        internal string _councilDiplomacyReview = "";
        internal CampaignUi.SiegeReviewAction _siegeReviewAction;
        internal SiegeCapturePolicy _siegeReviewPolicy;
        internal string _siegeReviewId, _siegeReviewSettlement, _siegeReviewOwner;
        // Parties in play on the map.
        const int MaxPartyFigures = 16;
        const float PartyFigureForget = 10f; // seconds a gone party's figure is kept
        internal readonly Dictionary<string, MapHeroFigure> _partyFigures = new();
        readonly Dictionary<string, float> _partyFigureSeen = new();
        readonly HashSet<string> _partyFiguresShown = new();

        internal string _caravanCompanionId, _caravanGuardId;
        internal Vector2 _caravanScroll;
        internal string _peaceTarget = "", _callAlly = "", _callEnemy = "";
        internal long _callPayment;
        internal bool _realmArmiesView;
        internal GUIStyle _centeredHeading, _centeredSmall;

        internal List<string> _creationRealms;
        internal List<CustomFactionDef> _creationFactions;
        internal string _creationFactionsProblem;
        internal Vector2 _creationRealmScroll;
        internal RealmPlan _creationPlan;
        internal string _creationPlanKey, _creationPlanError;
        CreationRealmsPanel _creationRealmsPanel;

        // ---- Day and night on the map (view only) -----------------------
        internal static readonly Color NightLight = new(0.40f, 0.46f, 0.66f, 1f);
        internal static readonly Color DuskGlow = new(0.96f, 0.58f, 0.32f, 1f);
        internal static readonly Color DawnGlow = new(0.70f, 0.54f, 0.80f, 1f);
        internal static readonly Color NightShade = new(0.13f, 0.15f, 0.25f, 1f);
        /// <summary>How dark unseen ground is at full night, as a 0..1 share.</summary>
        internal const float BeyondSightShade = 0.45f;
        // The tint of the whole campaign map, baked into vertex colours. Vertex colours
        // multiply into sprites and transparent sheets alike, so no label, signpost or
        // effect keeps its own colours at night.
        internal Color _mapLight = Color.white;
        internal float _mapNight;          // eased lighting blend (1 night .. 0 day) the tint follows
        /// <summary>
        /// Starts at -1, outside the 0..1 range of _mapNight. It matches no real blend, so it marks
        /// the tint as never applied.
        /// </summary>
        internal float _mapLightApplied = -1f;
        internal CampaignMapView _mapLightView;
        internal Campaign _mapLightCampaign;
        // The map's sight underlay.
        internal Texture2D _sightTexture;
        internal const float SightEdge = 0.82f;

        // ---- Culture ----------------------------------------------------
        internal readonly Dictionary<string, Texture2D> _bannerEmblems = new();

        // ---- Per-culture appearance editor -------
        internal bool _cultureOpen;
        Vector2 _cultureScroll;
        string _cultureConfirm;
        List<CustomFactionDef> _cultureFactions;
        string _cultureFactionProblem;

        // ---- Executions --------------------------------------------------
        internal string _executeArmed;
        internal float _executeArmedUntil;
        internal Vector2 _underworldScroll;

        // ---- Encyclopedia -------------------------------------------------
        internal string _namePromptLink = "";
        internal string _namePromptName;
        internal bool _encyclopediaReturnsToCharacters;
        internal bool _encyclopediaReturnRecruitment;
        internal bool _encyclopediaReturnsToRealm;
        internal int _encyclopediaReturnRealmTab;
        internal Vector2 _namePromptAt;
        internal int _namePromptFrame;

        // ---- Story conversations ------------------------------------------
        internal string _storyKind = "";
        internal string _storyId;
        internal string _storyResult = "";
        internal string _storyResultTitle;
        internal Vector2 _storyScroll;
        internal GUIStyle _storyOption;
        internal GUIStyle _storyLine;

        /// <summary>
        /// Created with the instance, so the siege panels start with a setup rather than null.
        /// </summary>
        internal DeveloperSiegeSetup _siegeSetup = new DeveloperSiegeSetup();
        internal SiegeTestMode _siegeMode;
        internal int _developerTroops;
        internal string _siegeBrowserCulture;
        internal readonly Vector2[] _siegeClanScroll = new Vector2[2]; // faction tab, browser list
        internal readonly Vector2[] _siegeRosterScroll = new Vector2[4]; // attacker, defender, prisoners, test defenders
        internal Vector2 _siegeUnitScroll;
        internal GUIStyle _siegeCount;

        // ---- Styling ------------------------------------------------------
        internal UiSkin _skin;
        internal InkTone _tone;
        internal PaperKind _docKind;

        // Ink texts swap to the cream ink over scene art at night; paper tints warmest there.
        internal bool _onPaper;
        internal static readonly Color Night = new(0.04f, 0.07f, 0.12f, 1f);
        internal static readonly Color Daylight = new(1f, 0.97f, 0.90f, 1f);
        internal readonly List<Texture2D> _uiTextures = new();
        internal GUIStyle _heading, _muted, _field, _eyebrow, _value, _mapTag, _tooltipStyle, _battleFeedLabel, _italic, _tabText, _toastText;
        internal GUISkin _guiSkin;             // the style a UI's stock controls draw with
        internal readonly List<StyleRole> _styleRoles = new();
        internal readonly HashSet<GUIStyle> _registeredStyles = new();
        internal TabsBannerlord.Core.State.HeroEquipmentState _creationLooks;
        internal TabsBannerlord.Core.Content.ClothingSlot _creationLooksSlot;
        internal int _creationLooksChannel;
        internal double _creationSizeDrag;
        internal Vector2 _creationLooksScroll;
        internal Vector2 _creationPaletteScroll;
        internal string _creationLooksCulture;
        internal readonly Dictionary<string, List<WardrobeCatalogue.Piece>> _creationPieces = new();
        internal TabsBannerlord.Core.Campaign.HeroRetrainingQuote _heroRetrainingReview;
        internal string _heroRetrainingName;

        // ---- Character creation ------------------------------------------
        internal GUIStyle _startTitle, _startSub;
        internal string _newName = "";
        internal int _newStart;
        internal int _newBudget;
        internal bool _newPeopleAge, _newOldAgeDeaths, _newBirths, _newLordsMarry, _newRebellions, _newRandomEvents;
        internal bool _newIronman, _newDeveloperTools, _newAiGarrisons, _newFireArrows;
        internal string _newSeed;

        // ---- Main menu (Delete requires a second press) -------------------
        internal string _deleteSlot;
        internal float _deleteAsked;

        // ---- Panels (campaign) ---------------------------------------------
        internal Vector2 _loadScroll, _settlementScroll, _partyScroll, _deployScroll, _enemyScroll, _reportScroll, _inspectorScroll;
        internal string _rosterFilter = "";
        internal string _panelFeedback;
        internal float _panelFeedbackUntil;
        internal List<SaveInfo> _saveList;
        internal float _saveListRefreshAt;
        internal BattlePlan _plan;
        internal readonly Dictionary<string, int> _deployCounts = new();
        internal ReservePriority _priority;
        /// <summary>
        /// Spans x 36 to 496 and y 780 to 822.
        /// </summary>
        internal static readonly Rect SiegeBarRect = new(36f, 780f, 460f, 42f);
        internal const string DiscordInvite = "https://community.example/invite/example";
        internal const string DiscordTip = "Join the TABS: Bannerlord Discord server (opens in your browser).";
        internal static readonly UiIcon[] BattleGroupIcons =
        {
            UiIcon.Group, UiIcon.Shield, UiIcon.Bow, UiIcon.HorseArcher,
            UiIcon.Cavalry, UiIcon.Healer, UiIcon.Wall, UiIcon.Spear
        };
        /// <summary>
        /// The widths add up to 572 before spacing. The labels differ from the order names: Retreat
        /// shows "Fall back" and Attack shows "Pick target".
        /// </summary>
        internal static readonly (GroupOrder Order, UiIcon Icon, string Label, float W, string Hint)[] BattleMovementOrders;  // the table is assigned in the static constructor (CampaignUi.Tables.cs)
        /// <summary>
        /// The widths add up to 500 before spacing. Assailant and Defender share the 184 width.
        /// </summary>
        internal static readonly (SiegeRoutes Route, UiIcon Icon, string Label, float W, string Hint)[] BattleSiegeRoutes;  // the table is assigned in the static constructor (CampaignUi.Tables.cs)

        // Wrapped-text heights; several panels ask for them every frame, so wrap once.
        internal readonly Dictionary<string, float> _feedHeights = new();

        // ---- Performance readout ----
        internal GUIStyle _perfText, _perfBase;
        internal string _perfSource, _perfShown = "";
        internal float _perfHeight;
        internal const float PerfWidth = 560f;

        // ---- Prisoners ----
        internal bool _partyPrisoners, _prisonerDungeon;
        internal Vector2 _prisonerPartyScroll, _prisonerDungeonScroll;
        internal int _prisonerRansomQuantity;

        internal static readonly UiIcon[] DeploymentGroupIcons;

        // ---- Battle deployment ------------------------------------------------
        // The dark plate behind a strip's squad name.
        internal GUIStyle _stripLabel, _stripLabelBase;


        // ---- Hero equipment screen ---------------------------------------------------
        internal EquipmentSlot _equipmentSlot = EquipmentSlot.Weapon;
        internal bool _equipmentShop;
        internal bool _gearAbilities, _gearRole;
        internal string _equipmentPreviewId;
        internal Vector2 _equipmentBagScroll, _equipmentShopScroll;
        internal Vector2 _abilityScroll, _roleScroll;

        // ---- Economy and workshops ------------------------------------------------------
        internal bool _economyOpen;
        internal int _economyTab, _contractView, _tradeQuantity;
        internal Vector2 _workshopScroll, _contractScroll, _ledgerScroll;
        // The settlement being shopped and the quantities collected for every listed item.
        internal Vector2 _shoppingScroll;
        /// <summary>
        /// Ordinal comparison sorts by character code, so the list comes out in the same order
        /// under every system culture.
        /// </summary>
        internal readonly SortedDictionary<string, int> _shoppingList = new SortedDictionary<string, int>(StringComparer.Ordinal);
        internal string _shoppingSettlementId;
        internal bool _shoppingReview;

        // Buy and sell side by side: the stock on one side, the player on the other, so
        // nothing hides behind tabs while an order is being built.
        internal Vector2 _shopScroll, _bagScroll;
        internal int _shopSort, _bagSort;
        internal bool _shopSortDown, _bagSortDown;

        // ---- In-game developer tools -------------------------------------
        internal DeveloperTab _developerTab = DeveloperTab.Clan;
        /// <summary>
        /// Starts non-null, like _siegeSetup.
        /// </summary>
        internal DeveloperFieldSetup _fieldSetup = new DeveloperFieldSetup();
        /// <summary>True while the monitor's battle browser shows the fields, not the sieges.</summary>
        internal bool _fieldArmiesView;
        internal int _fieldMapGround, _fieldHour, _siegeHour;
        DeveloperFieldPanel _developerFieldPanel;

        // ---- Character identity --------------------------------------------------------
        internal bool _characterRecruitment, _characterPerks, _characterOrigin, _characterGear;
        internal string _selectedCharacterId;
        internal string _selectedRecruitId;
        internal Vector2 _characterListScroll, _characterProfileScroll;
        internal Vector2 _companionRecruitScroll, _companionProfileScroll;
        internal static readonly PartyRole[] CharacterRoles;  // the table is assigned in the static constructor (CampaignUi.Tables.cs)
        internal string _characterPerkSkill;
        internal bool _tournamentOpen;
        internal bool _tournamentWithdrawConfirm;
        internal Vector2 _tournamentScroll;

        // ---- Here marker ----
        internal static readonly Color HereGold;
        static readonly Color HereLight;

        // ---- Character creation ---------------------------------------------
        internal bool _creationInitialized, _creationClanEdited, _creationCultureEdited;

        // ---- New game creation ----------------------------------------------------
        internal const int CreationEmblemsPerPage = 8;
        internal int _creationPage, _creationFurthest;
        internal int _creationScenario, _creationEmblemPage;
        internal string _creationClan;
        internal string _creationCulture;
        internal string _creationArchetype;
        internal string _creationStartId;
        internal string _creationColor;
        internal string _creationSymbol;
        internal string _creationEmblemColor = "";
        internal HeroSex _creationSex = HeroSex.Male;
        internal Vector2 _creationCultureScroll, _creationArchetypeScroll;
        internal HeroPreview _creationPreview;
        /// <summary>
        /// Readonly, so after construction the reference stays fixed and every creation page works
        /// on this one Hero.
        /// </summary>
        internal readonly Hero _creationHero = new Hero();
        /// <summary>
        /// Six pages. CreationPageIcons must keep the same length and order, and the
        /// Creation...Page constants below index both arrays. For example, CreationBannerPage = 4
        /// picks "Banner" and UiIcon.Banner.
        /// </summary>
        internal static readonly string[] CreationPages =
            {"Realm", "Identity", "Life", "Looks", "Banner", "New game"};
        internal static readonly UiIcon[] CreationPageIcons =
            {UiIcon.Home, UiIcon.Hero, UiIcon.Book, UiIcon.Looks, UiIcon.Banner, UiIcon.Flag};
        /// <summary>
        /// These numbers are positions in CreationPages and CreationPageIcons. Moving a page there
        /// means renumbering here.
        /// </summary>
        internal const int CreationRealmsPage = 0, CreationIdentityPage = 1, CreationLifePage = 2,
            CreationLooksPage = 3, CreationBannerPage = 4, CreationStartPage = 5;
        // Monochrome UI glyphs, stroked at 64p in the initial theme colour so the same
        // asset reads on dark panels now and on paper later. Grouped by section below.
        internal static readonly Dictionary<UiIcon, string> IconArt = new()
        {
            // Portraits and population
            [UiIcon.Hero] = "u_hero", [UiIcon.Heroes] = "u_heroes", [UiIcon.Family] = "u_family",
            [UiIcon.Commander] = "u_commander", [UiIcon.Merchant] = "u_merchant", [UiIcon.Notables] = "u_notable",
            [UiIcon.Apprentice] = "u_apprentice", [UiIcon.Educator] = "u_educator", [UiIcon.Official] = "u_official",
            // Gear
            [UiIcon.Sword] = "u_sword", [UiIcon.Shield] = "u_shield", [UiIcon.Bow] = "u_bow", [UiIcon.Spear] = "u_spear",
            [UiIcon.Horse] = "u_horse", [UiIcon.Cavalry] = "u_cavalry", [UiIcon.HorseArcher] = "u_horse_archer",
            [UiIcon.Armor] = "u_armor", [UiIcon.Body] = "u_body", [UiIcon.Backpack] = "u_backpack",
            [UiIcon.Mount] = "u_horse", [UiIcon.Harness] = "u_harness", [UiIcon.Axe] = "u_axe",
            [UiIcon.Head] = "u_head", [UiIcon.Cape] = "u_cape", [UiIcon.Hands] = "u_hands",
            [UiIcon.Weapon] = "u_weapon", [UiIcon.Equipment] = "u_equipment", [UiIcon.Forge] = "u_forge",
            [UiIcon.Equip] = "u_equip",
            // Territory and buildings
            [UiIcon.Town] = "u_town", [UiIcon.City] = "u_city", [UiIcon.Fort] = "u_fort", [UiIcon.Home] = "u_home",
            [UiIcon.Visit] = "u_visit", [UiIcon.Village] = "u_village", [UiIcon.Wall] = "u_wall", [UiIcon.Castle] = "u_castle",
            [UiIcon.Estate] = "u_estate", [UiIcon.Manor] = "u_manor", [UiIcon.Keep] = "u_keep",
            [UiIcon.Banner] = "u_banner", [UiIcon.Flag] = "u_flag", [UiIcon.Signpost] = "u_signpost",
            // Parties and raids
            [UiIcon.Escort] = "u_escort", [UiIcon.Raid] = "u_raid", [UiIcon.Siege] = "u_siege",
            [UiIcon.Tax] = "u_tax", [UiIcon.Recruit] = "u_recruit", [UiIcon.Food] = "u_food",
            // Commodities (mirroring the resource bar)
            [UiIcon.Meat] = "u_meat", [UiIcon.Grain] = "u_grain", [UiIcon.Lumber] = "u_lumber",
            [UiIcon.Tools] = "u_tools", [UiIcon.Rope] = "u_rope", [UiIcon.Clay] = "u_clay",
            [UiIcon.Iron] = "u_iron", [UiIcon.Salt] = "u_salt", [UiIcon.Goods] = "u_goods",
            // Health
            [UiIcon.Heal] = "u_heal", [UiIcon.Illness] = "u_illness",
            // Money
            [UiIcon.Coin] = "u_coin", [UiIcon.Gold] = "u_gold", [UiIcon.Pay] = "u_pay", [UiIcon.Purse] = "u_purse",
            // Diplomacy
            [UiIcon.Civil] = "u_civil", [UiIcon.Peace] = "u_peace", [UiIcon.War] = "u_war",
            [UiIcon.Defeat] = "u_defeat", [UiIcon.Victory] = "u_victory", [UiIcon.Ally] = "u_ally", [UiIcon.Enemy] = "u_enemy",
            [UiIcon.Happy] = "u_happy", [UiIcon.Wanted] = "u_wanted",
            // Condition
            [UiIcon.Loyalty] = "u_loyalty", [UiIcon.Favor] = "u_favor", [UiIcon.Relation] = "u_relation",
            [UiIcon.Gift] = "u_gift", [UiIcon.Trust] = "u_trust", [UiIcon.Prestige] = "u_prestige",
            [UiIcon.Heart] = "u_heart", [UiIcon.Intrigue] = "u_intrigue", [UiIcon.Skill] = "u_skill",
            // Battle
            [UiIcon.Block] = "u_block", [UiIcon.Order] = "u_order", [UiIcon.Run] = "u_run",
            [UiIcon.Charge] = "u_charge", [UiIcon.Group] = "u_group", [UiIcon.Follow] = "u_follow", [UiIcon.Fire] = "u_fire",
            // Tournament
            [UiIcon.Tournament] = "u_tournament", [UiIcon.Crown] = "u_crown", [UiIcon.Quest] = "u_quest",
            // Party management
            [UiIcon.Roster] = "u_roster", [UiIcon.Prisoner] = "u_prisoner", [UiIcon.Back] = "u_back", [UiIcon.Clan] = "u_clan",
            // Looks
            [UiIcon.Looks] = "u_looks", [UiIcon.Blood] = "u_blood", [UiIcon.Last] = "u_last", [UiIcon.Training] = "u_training"
        };
        internal readonly Dictionary<UiIcon, Texture2D> _icons = new();
        // Icon with label and coin tone as one label (for example in _shoppingReview).
        internal GUIStyle _iconText, _iconNumber, _iconCaption, _tabStyle;
        internal bool _stableOpen;
        internal StableTab _stableTab;
        internal string _stableHorseId;
        internal string _stableHeroId;
        internal string _stableRename;
        internal string _stableRenameFor;
        internal Vector2 _stableListScroll;
        internal Vector2 _stableDetailScroll;

        // ---- Weapons and siege engines ------------------------------------
        internal SmithyTab _smithyTab;
        internal string _smithHeroId;
        internal string _smithName = "";
        internal string _smithOrderId = "";
        internal string _smithSmeltId;
        internal WeaponClass _smithClass = WeaponClass.OneHandedSword;
        internal PartSlot _smithPartSlot;
        /// <summary>
        /// A fixed seven entries, all null at construction.
        /// </summary>
        internal readonly string[] _smithParts = new string[7];
        internal bool _smithChooseClass;
        internal bool _smithShowLocked;
        internal Vector2 _smithBodyScroll, _smithPartScroll, _smithRecipeScroll, _smithSmeltScroll, _smithOrderScroll;
        // The forge's hero model and the walk-in backdrop.
        internal const float SmithModelHeight = 150f;
        internal WeaponPreview _weaponPreview;
        internal MenuBackdrop _menuBackdrop;
        // The forge panel's height last frame and the window's, so the page can scroll within view.
        internal int _weaponPreviewFrame = -1;
        internal float _smithForgeHeight, _smithVisibleHeight;

        // ---- Realm, diplomacy, kingdoms, and call to arms ----
        internal bool _realmOpen;
        internal bool _realmLeaveConfirmation;
        internal int _realmTab;
        internal Vector2 _realmScroll, _realmHoldingsScroll;
        internal string _devDiplomacyKingdom;
        internal Vector2 _devDiplomacyScroll;
        internal Vector2 _kingdomArmyScroll;
        internal KingdomArmyCallQuote _kingdomArmyReview;
        internal BattleReport _displayedReport;
        internal string _reportEncounterId;
        internal int _reportTab;
        internal int _rescuedTroopQuantity;
        internal Vector2 _rescuedTroopScroll;

        // Sandbox options for starting a new campaign on the main menu.
        internal SandboxMapOptions _sandboxOptions = new SandboxMapOptions();
        static readonly (SandboxMapKind Kind, UiIcon Icon, string Label)[] SandboxKinds;  // the table is assigned in the static constructor (CampaignUi.Tables.cs)
        SandboxMapPreview _sandboxPreview;

        // ---- Options menu --------------------------------------------------
        // The Settings page's tabbed body lives in BannerlordPlugin.cs (SettingsPage);
        // the fields it edits do too.
        internal UiScreen _settingsReturn = UiScreen.Start;

        // ---- What's new note ------------------------------------------------
        List<WhatsNew.Release> _whatsNew;
        Vector2 _whatsNewScroll;
        bool _whatsNewAsked;

        // ---- Settlement details and public stats -------------------------
        internal string _statsSettlementId;
        internal Vector2 _statsScroll, _statsPanelScroll;
        internal GUIStyle _statRight, _statRightSource;

        // ---- Kingdoms: founding, war, peace --------------------------------
        internal RealmAction _realmAction;
        internal bool _realmFoundingOpen;
        internal string _realmKingdomName = "", _realmActionTarget, _realmActionFaction, _realmActionRuler;
        internal long _realmActionCost;
        internal Vector2 _realmDiplomacyScroll;
        // What the deployment queue buttons set: an order, an optional movement target, and lines
        // for the toast.
        internal static readonly (GroupOrder Order, UiIcon Icon, string Label, float W, string Hint)[] DeploymentQueueOrders;  // the table is assigned in the static constructor (CampaignUi.Tables.cs)
        /// <summary>
        /// The F-keys named here match the Hint prefixes in DeploymentQueueOrders; change both
        /// together.
        /// </summary>
        internal const string DeploymentControls = "Right-click to position · F1–F5, F8 queue starting orders · Q / E rotate · F free camera · Enter begins";
        internal const string DeploymentLookControls = "Free camera: WASD flies · cross: click selects, right-click places · hold Alt for the pointer · F leaves";
        internal const string DeploymentPointerControls = "Pointer: click troops, ground and the formation buttons · let go of Alt to look around again";
        /// <summary>
        /// Each \n starts a new line of the drawn help, so keep one instruction per segment.
        /// </summary>
        internal const string DeploymentHelp = "Click a troop or its badge to select it; Shift adds or removes.\n1–6 select a formation; 0 selects all. Shift adds another formation.\nPick a layout from the formation symbols. Frontage sets men per rank, spacing the gaps.\nA formation that won't fit slides inward as a whole. Obstacles still block it.\nLayouts only set where troops start and which way they face. Once the fighting starts it's TABS AI and your orders.\nRight-click inside the gold boundary to place them.\nF1 Hold, F2 Attack, F3 Move, F4 Retreat, F5 Charge, F8 Follow: queue orders for the selection. Nobody moves until Begin battle.\nFire and siege orders apply to each selected troop's whole group (all groups if nothing's selected) and carry into battle.\nPoint at ground and press F3, or click F3 Move then click the ground. Escape/right-click cancels targeting.\nMove targets can be outside your starting area. Reserves keep their usual orders.\nQ / E rotate the selection. Reset restores the opening formation.\nWASD moves the camera; the wheel zooms. F switches to the free camera and back: fly anywhere, look with the mouse.\nIn the free camera the cross in the middle does what the pointer does: click selects, right-click places, F3 orders a move.\nHold Alt in the free camera to bring the pointer back and hold the view, for the formation and order buttons.\nEnter starts the battle. Only the opening force can be placed; reserves come later.";

        // ---- Encyclopedia (browser) ----------------------------------------
        internal const string EncListPrefix = "list:";
        /// <summary>
        /// Names for IMGUI keyboard focus. The two must stay distinct, or focus can land in the
        /// wrong search field.
        /// </summary>
        internal const string EncSearchControl = "EncSearch";
        internal const string EncListSearchControl = "EncListSearch";
        internal bool _encyclopediaOpen;
        internal string _encAt = "";
        /// <summary>
        /// Readonly, like _encForward below, so the history lists are cleared in place rather than
        /// replaced.
        /// </summary>
        internal readonly List<string> _encBack = new();
        internal readonly List<string> _encForward = new();
        internal readonly Dictionary<EncyclopediaCategory, EncyclopediaQuery> _encQueries = new();
        internal string _encSearch = "";
        internal Vector2 _encBodyScroll, _encFilterScroll, _encHomeScroll;
        internal GUIStyle _encLink, _encCell, _encCellMuted, _encRowTitle, _encValue, _encValueLink, _encRowLabel;
        internal long _encRevision;
        internal EncyclopediaCategory? _encListCategory;
        internal string _encListKey;
        internal List<EncyclopediaEntry> _encEntries;
        internal List<EncyclopediaEntry> _encShown;
        internal SortedDictionary<string, List<string>> _encFacets;
        internal readonly Dictionary<EncyclopediaCategory, int> _encCounts = new();
        internal string _encSearchKey;
        internal readonly Dictionary<string, EncyclopediaPage> _encPages = new();
        internal readonly Dictionary<string, int> _encFacetCounts = new();
        internal List<EncyclopediaEntry> _encSearchResults;
        internal HeroPreview _encPreview;
        internal string _encPreviewHeroId;

        // ---- Tutorial ------------------------------------------------------
        internal bool _tutorialPromptOpen;
        internal bool _tutorialChooserOpen;
        internal bool AskTutorialAfterIntro;
        internal List<string> PendingTutorialChapters;
        readonly HashSet<string> _tutorialPicks = new();
        float _tutorialDoneSeen;
        float _tutorialNextCheck;
        bool _practiceHintsHidden;
        Rect _tutorialCardRect;
        GUIStyle _tutorialLine, _tutorialSmallLine, _tutorialHeadingLine;
        readonly Dictionary<string, string> _fitLines = new();

        // ---- Siege works ---------------------------------------------------
        internal bool _siegeWorksExpanded;
        internal int _siegeBuildSlot;
        internal string _siegeWorksId;
        internal static readonly Color SiegeSoundHealth;
        internal static readonly Color SiegeDamagedHealth;
        internal static readonly SiegeEngineKind[] SiegeArtilleryChoices;

        // ---- Family --------------------------------------------------------
        internal bool _familyOpen;
        internal Vector2 _familyListScroll, _familySideScroll, _noblesScroll;
        internal string _familyEducationChildId = "", _familyEducationStageId;
        internal string _matchFor = "";
        internal FamilyOrigin _familyOrigin;
        internal Vector2 _heirScroll;

        // ---- Military parties ----------------------------------------------
        internal string _militaryLeaderId, _militaryGuardId, _militaryTransferPartyId, _militaryTransferUnitId, _militaryBudgetPartyId;
        internal int _militaryTroopAmount, _militaryFoodAmount;
        internal Vector2 _militaryPartyScroll;

        // ---- Anvil ---------------------------------------------------------
        internal AnvilWork _anvil;
        /// <summary>
        /// Kept as one instance rather than made per use. On .NET Framework a new System.Random
        /// seeds itself from the clock, so instances created within the same tick produce the same
        /// sequence. The System prefix is required: UnityEngine is also imported, and a bare Random
        /// would be ambiguous and not compile.
        /// </summary>
        internal readonly System.Random _anvilRandom = new System.Random();
        internal static readonly Color AnvilDark;
        internal static readonly Color AnvilLight;
        internal static readonly Color AnvilMiss;
        internal static readonly Color AnvilGold;
        internal string _weaponSheetId, _weaponSheetHeroId;

        // ---- Clan army -----------------------------------------------------
        internal Vector2 _clanArmyScroll;
        internal int _clanArmyTab;

        // ---- Character creation: life stages -------------------------------
        internal int _creationStage;
        internal int _creationAge;
        /// <summary>
        /// Default string comparer: key order here, and in _creationFocus below, follows the
        /// current culture and can differ between machines.
        /// </summary>
        internal readonly SortedDictionary<string, string> _creationStages = new();
        internal readonly SortedDictionary<string, int> _creationFocus = new();
    }
}
