/*
 * Holds the state of a Unity IMGUI campaign screen as fields of one sealed partial class. This
 * state covers the map camera (pan, zoom and yaw), the selection and pointer, the open and closed
 * flags of its windows, cached GUIStyles and textures, scroll positions, and the choices a player
 * is weighing before confirming them. The static tables in the middle describe deployment
 * formations, queued battle orders and siege approaches. They are parallel arrays or tuple rows
 * read by position, so entries at the same index belong together and their order must stay in
 * step. Most fields are internal, so code elsewhere in the assembly reads and writes them directly
 * rather than through methods.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Persistence;
using TabsBannerlord.Core.Scoring;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.Version;
using UnityEngine;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Diagnostics;
using TabsBannerlord.MapPresentation;

namespace TabsBannerlord.Plugin {
    internal sealed partial class CampaignUi {
        // ---- The anvil ----
        internal AnvilWork _anvil;
        /// <summary>
        /// Readonly, so it can only be set by an initializer or a constructor, and the same
        /// System.Random instance then serves for as long as this object exists.
        /// </summary>
        internal readonly System.Random _anvilRandom;
        internal static readonly Color AnvilDark;
        internal static readonly Color AnvilLight;
        internal static readonly Color AnvilMiss;
        internal static readonly Color AnvilGold;

        /// <summary>
        /// Readonly reference to the plugin, fixed once the object is built; it can never be
        /// swapped for another plugin afterwards.
        /// </summary>
        internal readonly BannerlordPlugin _p;
        /// <summary>
        /// Reference size paired with RefH below. 1600 by 900 is a 16:9 frame, so a 1920 by 1080
        /// screen is exactly 1.2 times it on both axes, while a 1920 by 1200 screen is 1.2 times as
        /// wide but about 1.33 times as tall.
        /// </summary>
        private const float RefW = 1600f;
        private const float RefH = 900f;
        /// <summary>
        /// Starts at 1, the factor that neither enlarges nor shrinks anything.
        /// </summary>
        internal float _scale = 1f;

        // ---- The map ----
        private Campaign _viewCampaign;
        internal CampaignMapView _mapView;
        private string _mapError;
        /// <summary>
        /// Defaults to Vector2.zero, so the view starts with no offset.
        /// </summary>
        internal Vector2 _pan;
        /// <summary>
        /// Starts at 1, well short of VillageMarkerZoom's 14, so a freshly opened map is too far
        /// out for village markers.
        /// </summary>
        internal float _zoom = 1f;
        private float _mapYaw;
        internal string _selected;

        internal Rect _mapRect;         // the map viewport on screen, for picking & wheel
        internal bool _mapPointerOverUi; // the cursor is on the inspector - let it have the wheel
        private bool _dragging;
        internal bool _partyOpen;
        internal bool _charactersOpen;

        /// <summary>
        /// All five flags default to false, so none of these windows is open and no settlement has
        /// been dismissed on a new screen.
        /// </summary>
        internal bool _saveOpen, _inspectorOpen, _settlementDismissed, _helpOpen, _smithyOpen;
        internal string _saveName;
        /// <summary>
        /// Each toast is a tuple of its text, a float time kept as until, and a colour held as a
        /// string. The list is readonly, so it is changed in place and never replaced.
        /// </summary>
        internal readonly List<(string text, float until, string color)> _toasts = new List<(string, float, string)>();

        // ---- Styles ----
        internal GUIStyle _box, _panel, _title, _label, _small, _button, _accentButton, _mapLabel, _toast, _bar;
        private Texture2D _white;
        private string _lastUiError;
        private Rect _toastArea, _captivityArea;
        /// <summary>
        /// Starts at -1 rather than 0, so it already differs from a mask of 0 on the first
        /// comparison.
        /// </summary>
        private int _lastPanelMask = -1;
        /// <summary>
        /// Maps colour text to a parsed Color. The keys compare ordinally and case-sensitively, so
        /// two spellings of the same colour become two separate entries.
        /// </summary>
        private readonly Dictionary<string, Color> _hexColors = new Dictionary<string, Color>();
        /// <summary>
        /// Widths cached per label string. The dictionary is readonly and keeps growing with each
        /// new string added to it, since nothing here limits its size.
        /// </summary>
        private readonly Dictionary<string, float> _mapLabelWidths = new Dictionary<string, float>();

        // Double-click, the map's "go there" gesture, kept as two timestamps.
        private const float DoubleClickSeconds = 0.4f;
        /// <summary>
        /// The time of the previous right click, measured against DoubleClickSeconds. For example,
        /// clicks at 10.0 s and 10.3 s are 0.3 s apart and fall inside the 0.4 s window, while
        /// clicks at 10.0 s and 10.5 s are 0.5 s apart and do not.
        /// </summary>
        private float _lastRightClickTime;
        private Vector2 _lastRightClickAt;

        // ---- Hero on the map ----
        internal MapHeroFigure _mapHero;
        private bool _heroOnMap;   // the hero occupies a map point

        // Village markers appear once the player has zoomed in this far.
        private const float VillageMarkerZoom = 14f;
        /// <summary>
        /// Ten icons for the resource row. The three arrays below are each sized 10 to match, so
        /// slot 2 lines up with Gold and slot 4 with Heart; adding an icon means enlarging all
        /// three arrays too.
        /// </summary>
        private static readonly UiIcon[] ResourceIcons = {
            UiIcon.Party, UiIcon.Clan, UiIcon.Gold, UiIcon.Food, UiIcon.Heart,
            UiIcon.Calendar, UiIcon.Pact, UiIcon.Army, UiIcon.Location, UiIcon.Ambition,
        };
        /// <summary>
        /// Readonly fixed-length arrays, so their elements can change while the arrays themselves
        /// are never replaced.
        /// </summary>
        private readonly string[] _resourceValues = new string[10];
        private readonly string[] _resourceDetails = new string[10];
        private readonly bool[] _resourceWarnings = new bool[10];
        /// <summary>
        /// Both start at -1, a value that no revision count or game time starting from zero can
        /// equal.
        /// </summary>
        private long _resourceRevision = -1;
        private float _resourceTime = -1f;

        private GUIStyle _mapCompass;
        private Vector2 _logScroll;
        internal bool _historyOpen;
        /// <summary>
        /// Starts at -1, so it differs even from an empty log's count of 0.
        /// </summary>
        private int _lastLogCount = -1;
        /// <summary>
        /// A cool tint, with red 0.55 and green 0.6 held below blue 0.85.
        /// </summary>
        internal static readonly Color NightLight = new Color(0.55f, 0.6f, 0.85f);
        // The colours a day passes through, dawn to dusk.
        internal static readonly Color DuskGlow = new Color(1f, 0.74f, 0.52f);
        /// <summary>
        /// DawnGlow leans blue at (0.86, 0.88, 1), while DuskGlow above it leans orange at (1,
        /// 0.74, 0.52).
        /// </summary>
        internal static readonly Color DawnGlow = new Color(0.86f, 0.88f, 1f);

        // What is not in sight is shaded somewhere in between.
        internal static readonly Color NightShade = new Color(0.4f, 0.43f, 0.52f);

        // How much shade is left on what lies past the hero's sight.
        internal const float BeyondSightShade = 0.45f;

        // The world's colour, and how dark it is.
        internal Color _mapLight = Color.white;
        internal float _mapNight;
        internal float _mapLightApplied;
        internal CampaignMapView _mapLightView;
        internal Campaign _mapLightCampaign;
        internal Texture2D _sightTexture;

        // Where the rim of the sight starts to fade.
        internal const float SightEdge = 0.82f;

        /// <summary>
        /// Nine formations, in the same order as the icon, name and hint arrays below. Index 1, for
        /// example, is HollowSquare in the formation array, UiIcon.Deployment in the icon array and
        /// "Hollow Square" in the name array. Adding or reordering a formation therefore means
        /// editing all four arrays together.
        /// </summary>
        internal static readonly DeploymentFormation[] DeploymentFormations = {
            DeploymentFormation.Line, DeploymentFormation.HollowSquare,
            DeploymentFormation.DoubleLine, DeploymentFormation.Skein,
            DeploymentFormation.Mixed, DeploymentFormation.Column, DeploymentFormation.Square,
            DeploymentFormation.Wedge, DeploymentFormation.Circle,
        };
        /// <summary>
        /// Icons repeat here: Shelter at 0 and 6, Deployment at 1 and 2, and Line at 3 and 5. An
        /// icon alone therefore does not identify a formation; only its index does.
        /// </summary>
        internal static readonly UiIcon[] DeploymentFormationIcons = {
            UiIcon.Shelter, UiIcon.Deployment,
            UiIcon.Deployment, UiIcon.Line,
            UiIcon.Grid, UiIcon.Line, UiIcon.Shelter,
            UiIcon.X, UiIcon.Move,
        };
        /// <summary>
        /// Literal display names, aligned by index with DeploymentFormations. They must keep nine
        /// entries in the same order.
        /// </summary>
        internal static readonly string[] DeploymentFormationNames = {
            "Line", "Hollow Square", "Double Line", "Skein", "Mixed", "Column", "Square",
            "Wedge", "Circle",
        };
        /// <summary>
        /// Nine hints aligned with the formations above. As static readonly initializers, they are
        /// evaluated once, when the type is first initialized.
        /// </summary>
        internal static readonly string[] DeploymentFormationHints = {
            D().Line, D().Hollow, D().Double, D().Skein, D().Mixed, D().Column, D().Square,
            D().Wedge, D().Circle,
        };
        internal static readonly UiIcon[] DeploymentGroupIcons;
        /// <summary>
        /// A one-line summary of the deployment keys, with · between items; DeploymentHelp below
        /// spells out the same keys in full.
        /// </summary>
        internal const string DeploymentControls = "Right-click to position · F1–F5, F8 queue starting orders · Q / E rotate · Enter begins";
        /// <summary>
        /// Each \n starts a new line, giving thirteen lines in all. As a const string, the text is
        /// compiled into every place that reads it.
        /// </summary>
        internal const string DeploymentHelp = "Click a troop or its badge to select it; Shift adds or removes.\n1–6 select a formation; 0 selects all. Shift adds another formation.\nPick a layout from the formation symbols. Frontage sets men per rank, spacing the gaps.\nA formation that won't fit slides inward as a whole. Obstacles still block it.\nLayouts only set where troops start and which way they face. Once the fighting starts it's TABS AI and your orders.\nRight-click inside the gold boundary to place them.\nF1 Hold, F2 Attack, F3 Move, F4 Retreat, F5 Charge, F8 Follow: queue orders for the selection. Nobody moves until Begin battle.\nFire and siege orders apply to each selected troop's whole group (all groups if nothing's selected) and carry into battle.\nPoint at ground and press F3, or click F3 Move then click the ground. Escape/right-click cancels targeting.\nMove targets can be outside your starting area. Reserves keep their usual orders.\nQ / E rotate the selection. Reset restores the opening formation.\nWASD moves the camera; the wheel zooms.\nEnter starts the battle. Only the opening force can be placed; reserves come later.";

        // The layout only places troops and faces them; the orders queued here go out
        // once the battle begins.
        internal static readonly (GroupOrder order, UiIcon icon, string label, float morale, string hint)[]
            DeploymentQueueOrders = {
            (GroupOrder.Hold, UiAntiqueIcon.F1, "Hold Position", 100, D().Hold),
            (GroupOrder.Attack, UiAntiqueIcon.F2, "Attack Enemy", Tuning.BattleFleeMorale, D().Attack),
            (GroupOrder.Move, UiAntiqueIcon.F3, "Move", Tuning.BattleFleeMorale, D().Move),
            (GroupOrder.Retreat, UiAntiqueIcon.F4, "Retreat To Reinforce", Tuning.BattleHoldMorale, D().Retreat),
            (GroupOrder.Charge, UiAntiqueIcon.F5, "Full Charge", Tuning.BattleFleeMorale, D().Charge),
            (GroupOrder.Follow, UiAntiqueIcon.F8, "Follow", Tuning.BattleHoldMorale, D().Follow),
        };

        internal GUIStyle _stripLabel;
        internal GUIStyle _stripLabelBase;

        /// <summary>
        /// Three icons: the two antique troop glyphs followed by the equipment icon.
        /// </summary>
        internal static readonly UiIcon[] BattleGroupIcons = {
            UiAntiqueIcon.TroopLeft, UiAntiqueIcon.TroopRight, UiIcon.Equip,
        };
        // The moving half of the strip's queue: where a troop is sent rather than how
        // it fights.
        internal static readonly (GroupOrder order, UiIcon icon, string label, float morale,
                                  string hint)[] BattleMovementOrders = {
            (GroupOrder.Move, UiAntiqueIcon.F3, CampaignText.BattleOrderMove,
                DeploymentQueueOrders[(int)GroupOrder.Move].morale,
                CampaignText.BattleOrderMoveHint),
            (GroupOrder.Follow, UiAntiqueIcon.F8, CampaignText.BattleOrderFollow,
                DeploymentQueueOrders[(int)GroupOrder.Follow].morale,
                CampaignText.BattleOrderFollowHint),
        };
        /// <summary>
        /// Rows follow the same (value, icon, label, morale, hint) shape as DeploymentQueueOrders,
        /// and all three approaches share Tuning.BattleHoldMorale. BattleMovementOrders above reads
        /// DeploymentQueueOrders[(int)GroupOrder.Move] and [(int)GroupOrder.Follow], which reach
        /// rows 2 and 5 only if those enum values equal their row positions. That lookup also
        /// depends on textual order: static initializers in one file run top to bottom, so moving
        /// DeploymentQueueOrders below it would index a null array during type initialization.
        /// </summary>
        internal static readonly (SiegeRoutes routes, UiIcon icon, string label, float morale,
                                  string hint)[] BattleSiegeRoutes = {
            (SiegeRoutes.Wall, UiIcon.Fortification, CampaignText.TacticApproachWall,
                Tuning.BattleHoldMorale, CampaignText.BattleOrderAssaultHint),
            (SiegeRoutes.Gate, UiIcon.Location, CampaignText.TacticApproachGate,
                Tuning.BattleHoldMorale, CampaignText.BattleOrderGateHint),
            (SiegeRoutes.WallAndGate, UiIcon.Move, CampaignText.TacticApproachMixed,
                Tuning.BattleHoldMorale, CampaignText.BattleOrderMixedHint),
        };

        /// <summary>
        /// Heights stored per string key in a readonly dictionary that is reused rather than
        /// replaced.
        /// </summary>
        internal readonly Dictionary<string, float> _feedHeights = new Dictionary<string, float>();

        internal GUIStyle _perfText, _perfBase;
        internal string _perfSource;
        internal string _perfShown;
        internal float _perfHeight;
        /// <summary>
        /// A fixed width of 560, which is 35% of the 1600 reference width.
        /// </summary>
        internal const float PerfWidth = 560f;

        // ---- Caravans ----
        internal string _caravanCompanionId, _caravanGuardId;
        internal Vector2 _caravanScroll;

        // ---- Character creation ----
        // Emblem textures, keyed by emblem id.
        internal readonly Dictionary<string, Texture2D> _bannerEmblems = new Dictionary<string, Texture2D>();

        // Set once the screen's defaults are filled.
        internal bool _creationInitialized;
        // Once a name has been typed, the default name may no longer be pushed into it.
        internal bool _creationClanEdited;
        internal bool _creationCultureEdited;
        /// <summary>
        /// With eight emblems per page, 20 emblems fill three pages holding 8, 8 and 4.
        /// </summary>
        internal const int CreationEmblemsPerPage = 8;
        /// <summary>
        /// Defaults to 0, which is CreationRealmsPage, the first of the page constants below.
        /// </summary>
        internal int _creationPage;
        // The furthest page reached.
        internal int _creationFurthest;
        internal int _creationScenario;
        internal int _creationEmblemPage;
        internal string _creationClan;
        internal string _creationCulture;
        internal string _creationArchetype;
        internal string _creationStartId;   // "" for whichever option comes first
        internal string _creationColor;
        internal string _creationSymbol;
        internal string _creationEmblemColor;
        internal HeroSex _creationSex;
        internal Vector2 _creationCultureScroll, _creationArchetypeScroll;
        internal HeroPreview _creationPreview;
        /// <summary>
        /// Readonly, so this one Hero object is kept for the screen's life and edited in place
        /// rather than replaced.
        /// </summary>
        internal readonly Hero _creationHero = new Hero();
        /// <summary>
        /// Six page titles, aligned by index with CreationPageIcons and with the page constants 0
        /// to 5 below.
        /// </summary>
        internal static readonly string[] CreationPages = { D().Realms, D().Identity, D().Life, D().Looks, D().PageBanner, D().PageStart };
        /// <summary>
        /// Six icons, one for each page title at the same index.
        /// </summary>
        internal static readonly UiIcon[] CreationPageIcons = {
            UiIcon.Crown, UiIcon.Faction, UiIcon.LifeStart, UiIcon.Options,
            UiIcon.Banners, UiIcon.Play,
        };
        /// <summary>
        /// Page numbers used as indexes into CreationPages and CreationPageIcons. They must run 0
        /// to 5 in the same order as those arrays, or a page would show another page's title and
        /// icon.
        /// </summary>
        internal const int CreationRealmsPage = 0;
        internal const int CreationIdentityPage = 1;
        internal const int CreationLifePage = 2;
        internal const int CreationLooksPage = 3;
        internal const int CreationBannerPage = 4;
        internal const int CreationStartPage = 5;

        internal HeroRetrainingQuote _heroRetrainingReview;
        internal string _heroRetrainingName;
        /// <summary>
        /// All four flags default to false.
        /// </summary>
        internal bool _characterRecruitment, _characterPerks, _characterOrigin, _characterGear;
        internal string _selectedCharacterId, _selectedRecruitId;
        internal Vector2 _characterListScroll, _characterProfileScroll,
            _companionRecruitScroll, _companionProfileScroll;
        internal static readonly PartyRole[] CharacterRoles;
        internal string _characterPerkSkill;
        internal ClanRecruitmentQuote _clanRecruitmentReview;
        internal string _clanAllegianceReview;
        internal Vector2 _clanArmyScroll;
        internal int _clanArmyTab;
        internal Conversation _talk;
        internal HeroPreview _talkPreview;
        internal string _talkPreviewHeroId;
        internal GUIStyle _talkOption;
        internal GUIStyle _talkLine;
        internal GUIStyle _talkPlayer;
        internal int _councilTab;
        internal int _councilVoteInfluence;
        internal float _abdicateArmedUntil;
        internal Vector2 _councilScroll, _councilRecipientScroll;
        internal string _councilFiefId;
        internal CouncilAction _councilAction = CouncilAction.TaxPolicy;
        // Invalidates the review when the player changes the request underneath it.
        internal string _councilReviewTarget, _councilReviewRecipient, _councilReviewOwner;
        internal string _councilReviewKingdom;
        internal string _councilReviewPlayer;
        internal string _councilReviewDecision;
        internal RealmPolicy _councilReviewPolicy;
        internal KingdomLaw _councilReviewLaw;
        internal bool _councilReviewRepeal;
        internal bool _councilReviewSupport;
        internal int _councilReviewInfluence;
        internal long _councilReviewGold;
        internal string _councilDiplomacyReview;
        internal int _creationStage;
        internal int _creationAge;
        /// <summary>
        /// Ordinal comparison orders keys by UTF-16 code unit, so enumeration order is the same on
        /// every machine and in every culture; "Z", for example, sorts before "a".
        /// </summary>
        internal readonly SortedDictionary<string, string> _creationStages =
            new SortedDictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Uses the same ordinal ordering as _creationStages, so focus entries enumerate in a fixed
        /// key order.
        /// </summary>
        internal readonly SortedDictionary<string, int> _creationFocus =
            new SortedDictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Defaults to HeroEquipmentState.Vanilla, with the body slot selected on the next line.
        /// </summary>
        internal HeroEquipmentState _creationLooks = HeroEquipmentState.Vanilla;
        internal ClothingSlot _creationLooksSlot = ClothingSlot.Body;
        internal int _creationLooksChannel;
        internal double _creationSizeDrag;
        internal Vector2 _creationLooksScroll, _creationPaletteScroll;
        internal string _creationLooksCulture;
        /// <summary>
        /// One list of wardrobe pieces per string key. The fully qualified List names the same type
        /// as the List imported at the top.
        /// </summary>
        internal readonly Dictionary<string, System.Collections.Generic.List<WardrobeCatalogue.Piece>> _creationPieces =
            new Dictionary<string, System.Collections.Generic.List<WardrobeCatalogue.Piece>>();
        // The faction files read for the realm list.
        internal List<string> _creationRealms;
        internal List<CustomFactionDef> _creationFactions;
        internal string _creationFactionsProblem;
        internal Vector2 _creationRealmScroll;
        internal RealmPlan _creationPlan;
        internal string _creationPlanKey;
        internal string _creationPlanError;
        private CreationRealmsPanel _creationRealmsPanel;
        internal string _creationPlace;
        internal Vector2 _creationPlaceScroll;
        internal WorldDef _creationWorld;
        internal string _creationWorldKey;
        /// <summary>
        /// A private object used only as a lock target. Being readonly, it cannot be replaced, so
        /// every lock statement on it synchronizes on the same instance.
        /// </summary>
        internal readonly object _creationWorldLock = new object();
        internal WorldDef _creationWorldResult;
        internal string _creationWorldResultKey, _creationWorldError;
        internal bool _creationWorldRunning;
        // The map as it is chosen on.
        internal Texture2D _creationMapTexture;
        internal WorldDef _creationMapWorld;
        internal string _creationOwnersScenario;
        internal readonly Dictionary<string, string> _creationOwners = new Dictionary<string, string>();
        internal string _executeArmed;
        internal float _executeArmedUntil;
        internal Vector2 _underworldScroll;
        /// <summary>
        /// These panel fields have no initializers, so each holds null until something assigns it.
        /// </summary>
        private AnvilPanel _anvilPanel;
        private BattleDeploymentPanel _battleDeploymentPanel;
        private BattleOrdersPanel _battleOrdersPanel;
        private CaravansPanel _caravansPanel;
        private CharacterBannerPanel _characterBannerPanel;
        private CharacterCreationPanel _characterCreationPanel;
        private CharacterDevelopmentPanel _characterDevelopmentPanel;
        private CharactersPanel _charactersPanel;
        private ClanAllegiancePanel _clanAllegiancePanel;
        private ClanArmyPanel _clanArmyPanel;
        private ConversationPanel _conversationPanel;
        private CouncilPanel _councilPanel;
        private CouncilDiplomacyPanel _councilDiplomacyPanel;
        private CreationLifePanel _creationLifePanel;
        private CreationLooksPanel _creationLooksPanel;
        private CreationStartPanel _creationStartPanel;
        private CrimePanel _crimePanel;
        private DayNightPanel _dayNightPanel;
        private DeploymentFormationsPanel _deploymentFormationsPanel;
        private DeploymentOrdersPanel _deploymentOrdersPanel;
        private DeveloperPanel _developerPanel;
        private DeveloperCampaignPanel _developerCampaignPanel;
        private DeveloperDiplomacyPanel _developerDiplomacyPanel;
        private DeveloperSiegePanel _developerSiegePanel;
        private DiplomacyPanel _diplomacyPanel;
        private EconomyPanel _economyPanel;
        private EncyclopediaPanel _encyclopediaPanel;
        private EquipmentPanel _equipmentPanel;
        private FamilyPanel _familyPanel;
        private GameSettingsPanel _gameSettingsPanel;
        private HereMarkerPanel _hereMarkerPanel;
        private HideoutsPanel _hideoutsPanel;
        private HudCachePanel _hudCachePanel;
        private IconsPanel _iconsPanel;
        private JournalPanel _journalPanel;
        private KingdomArmyPanel _kingdomArmyPanel;
        private MapEffectsPanel _mapEffectsPanel;
        private MilitaryBudgetsPanel _militaryBudgetsPanel;
        private MilitaryPartiesPanel _militaryPartiesPanel;
        private NameLinksPanel _nameLinksPanel;
        private NavigationPanel _navigationPanel;
        private ObjectivesPanel _objectivesPanel;
        private PactsPanel _pactsPanel;
        private PanelsPanel _panelsPanel;
        private PrisonersPanel _prisonersPanel;
        private RaidsPanel _raidsPanel;
        private RealmPanel _realmPanel;
        private RescuedTroopsPanel _rescuedTroopsPanel;
        private SelectionPanel _selectionPanel;
        private SettlementDetailsPanel _settlementDetailsPanel;
        private SettlementStatsPanel _settlementStatsPanel;
        private SiegeWorksPanel _siegeWorksPanel;
        private SiegesPanel _siegesPanel;
        private SmithingPanel _smithingPanel;
        private StablePanel _stablePanel;
        private StoryPanel _storyPanel;
        private ThemePanel _themePanel;
        private TournamentsPanel _tournamentsPanel;
        private ScoutsPanel _scoutsPanel;
        private ModsPanel _modsPanel;
        internal bool _scoutsOpen;
        private TownVisitPanel _townVisitPanel;
        private VillageProductsPanel _villageProductsPanel;
        private WarPanel _warPanel;
        private WardrobePanel _wardrobePanel;

        // ---- Developer tools ----
        internal DeveloperTab _developerTab;
        internal DeveloperFieldSetup _fieldSetup;
        internal bool _fieldArmiesView;
        internal int _fieldMapGround;
        internal int _fieldHour;
        internal int _siegeHour;
        private DeveloperFieldPanel _developerFieldPanel;
        /// <summary>
        /// At 12 steps per frame, a skip of 100 steps takes nine frames: eight of 12 steps and a
        /// last one of 4.
        /// </summary>
        internal const int DeveloperSkipStepsPerFrame = 12;
        internal string _devHeroId;
        internal string _devUnitId;
        internal string _devBreedId;
        internal string _devHorseId;
        internal string _devSettlementId;
        internal string _devUnitFilter;
        internal string _devSettlementFilter;
        internal string _devClanFilter;
        internal Vector2 _devUnitScroll;
        internal Vector2 _devBreedScroll;
        internal Vector2 _devHorseScroll;
        internal Vector2 _devSettlementScroll;
        internal Vector2 _devKingdomScroll;
        internal Vector2 _devClanScroll;
        internal int _devSkipLeft;
        internal int _devSkipDone;
        internal GUIStyle _devRowLabel;
        internal string _devDiplomacyKingdom;
        internal Vector2 _devDiplomacyScroll;
        internal DeveloperSiegeSetup _siegeSetup;
        internal SiegeTestMode _siegeMode;
        internal int _developerTroops;
        internal string _siegeBrowserCulture;
        /// <summary>
        /// Readonly arrays without initializers can only be created in a constructor; afterwards
        /// their elements change but the arrays do not.
        /// </summary>
        internal readonly Vector2[] _siegeClanScroll;
        internal readonly Vector2[] _siegeRosterScroll;
        internal Vector2 _siegeUnitScroll;
        internal GUIStyle _siegeCount;
        internal bool _difficultyOpen;
        internal string _newDifficulty;

        // ---- Realm ----
        internal RealmAction _realmAction;
        internal bool _realmFoundingOpen;
        internal string _realmKingdomName;
        internal string _realmActionTarget;
        internal string _realmActionFaction;
        internal string _realmActionRuler;
        internal long _realmActionCost;
        internal Vector2 _realmDiplomacyScroll;

        // ---- Economy ----
        internal bool _economyOpen;
        internal int _economyTab;
        internal int _contractView;
        internal int _tradeQuantity;
        internal Vector2 _workshopScroll;
        internal Vector2 _contractScroll;
        internal Vector2 _ledgerScroll;
        internal Vector2 _shoppingScroll;
        /// <summary>
        /// Uses the default string comparer, which is culture-sensitive, unlike the ordinal
        /// dictionaries for character creation, so its enumeration order can differ between
        /// cultures.
        /// </summary>
        internal readonly SortedDictionary<string, int> _shoppingList = new SortedDictionary<string, int>();
        internal string _shoppingSettlementId;
        internal bool _shoppingReview;
        internal Vector2 _shopScroll;
        internal Vector2 _bagScroll;
        internal int _shopSort;
        internal int _bagSort;
        /// <summary>
        /// Both sort directions default to false.
        /// </summary>
        internal bool _shopSortDown;
        internal bool _bagSortDown;

        // ---- Encyclopedia ----
        internal const string EncListPrefix = "list:";
        /// <summary>
        /// IMGUI tells focusable controls apart by such names, so the two search fields need
        /// distinct strings.
        /// </summary>
        internal const string EncSearchControl = "EncSearch";
        internal const string EncListSearchControl = "EncListSearch";
        internal bool _encyclopediaOpen;
        internal string _encAt;
        /// <summary>
        /// Readonly lists, changed in place; neither can be replaced by assignment.
        /// </summary>
        internal readonly List<string> _encBack = new List<string>();
        internal readonly List<string> _encForward = new List<string>();
        /// <summary>
        /// Holds at most one query per category, because a dictionary keeps only one value per key.
        /// </summary>
        internal readonly Dictionary<EncyclopediaCategory, EncyclopediaQuery> _encQueries =
            new Dictionary<EncyclopediaCategory, EncyclopediaQuery>();
        internal string _encSearch;
        internal Vector2 _encBodyScroll;
        internal Vector2 _encFilterScroll;
        internal Vector2 _encHomeScroll;
        internal GUIStyle _encLink;
        internal GUIStyle _encCell;
        internal GUIStyle _encCellMuted;
        internal GUIStyle _encRowTitle;
        internal GUIStyle _encValue;
        internal GUIStyle _encValueLink;
        internal GUIStyle _encRowLabel;
        internal long _encRevision;
        /// <summary>
        /// Nullable, so it defaults to null rather than to the enum's first value.
        /// </summary>
        internal EncyclopediaCategory? _encListCategory;
        internal string _encListKey;
        internal List<EncyclopediaEntry> _encEntries;
        internal List<EncyclopediaEntry> _encShown;
        /// <summary>
        /// Ordered by the culture-sensitive default comparer, like _shoppingList.
        /// </summary>
        internal SortedDictionary<string, List<string>> _encFacets;
        internal readonly Dictionary<EncyclopediaCategory, int> _encCounts =
            new Dictionary<EncyclopediaCategory, int>();
        internal string _encSearchKey;
        /// <summary>
        /// Pages cached per string key; an entry stays until it is removed or the dictionary is
        /// cleared.
        /// </summary>
        internal readonly Dictionary<string, EncyclopediaPage> _encPages = new Dictionary<string, EncyclopediaPage>();
        internal readonly Dictionary<string, int> _encFacetCounts = new Dictionary<string, int>();
        internal List<EncyclopediaEntry> _encSearchResults;
        internal HeroPreview _encPreview;
        internal string _encPreviewHeroId;

        // ---- Equipment ----
        internal EquipmentSlot _equipmentSlot;
        internal bool _equipmentShop;
        internal bool _gearAbilities;
        internal bool _gearRole;
        internal string _equipmentPreviewId;
        internal Vector2 _equipmentBagScroll;
        internal Vector2 _equipmentShopScroll;
        internal Vector2 _abilityScroll;
        internal Vector2 _roleScroll;

        // ---- Family ----
        internal bool _familyOpen;
        internal Vector2 _familyListScroll;
        internal Vector2 _familySideScroll;
        internal Vector2 _noblesScroll;
        internal string _familyEducationChildId;
        internal string _familyEducationStageId;
        internal string _matchFor;
        internal FamilyOrigin _familyOrigin;
        internal Vector2 _heirScroll;
        internal UiScreen _settingsReturn;
        internal Vector2 _garrisonScroll;
        private int _garrisonSendIndex;
        internal static readonly Color HereGold;
        private static readonly Color HereLight;

        // ---- Hideouts ----
        internal string _hideoutAssaultId;
        /// <summary>
        /// Counts per string key, kept in order by the default, culture-sensitive comparer.
        /// </summary>
        internal readonly SortedDictionary<string, int> _hideoutSquad = new SortedDictionary<string, int>();
        internal readonly List<string> _hideoutHeroes = new List<string>();
        internal Vector2 _hideoutScroll;

        // ---- HUD ----
        internal readonly Dictionary<string, HudPanel> _hudPanels = new Dictionary<string, HudPanel>();
        /// <summary>
        /// A RenderTexture holds GPU memory until it is released or destroyed, so overwriting this
        /// reference does not free the old texture.
        /// </summary>
        internal RenderTexture _hudTexture;
        internal bool _hudFlip;
        internal bool _hudCalibrated;
        internal bool _hudBroken;
        internal int _hudInputFrame;
        internal float _hudScale;

        // ---- Icons ----
        internal static readonly Dictionary<UiIcon, string> IconArt;
        /// <summary>
        /// Textures created at runtime stay in memory until destroyed, so removing an entry from
        /// this dictionary does not free its texture.
        /// </summary>
        internal readonly Dictionary<UiIcon, Texture2D> _icons = new Dictionary<UiIcon, Texture2D>();
        internal GUIStyle _iconText;
        internal GUIStyle _iconNumber;
        internal GUIStyle _iconCaption;
        internal GUIStyle _tabStyle;

        // ---- Journal ----
        internal bool _journalOpen;
        internal int _journalTab;
        internal string _journalSelected;
        internal Vector2 _journalListScroll;
        internal Vector2 _journalDetailScroll;
        internal int _journalDevTemplate;
        internal string _journalAbandon;
        internal GUIStyle _journalEmptyStyle;
        internal Vector2 _kingdomArmyScroll;
        internal KingdomArmyCallQuote _kingdomArmyReview;

        // ---- Map effects ----
        internal float _effectClock;
        internal float _effectBuiltClock;
        internal int _effectSignature;
        internal Dictionary<string, LocationDef> _effectLocations;
        internal WorldDef _effectWorld;
        /// <summary>
        /// Siege visuals kept per string key in a readonly dictionary.
        /// </summary>
        internal readonly Dictionary<string, SiegeVisual> _siegeVisuals = new Dictionary<string, SiegeVisual>();
        internal string _meetPartyId;
        internal string _meetingPartyId;
        private MeetingPanel _meetingPanel;

        // ---- Military parties ----
        internal string _militaryLeaderId;
        internal string _militaryGuardId;
        internal string _militaryTransferPartyId;
        internal string _militaryTransferUnitId;
        internal string _militaryBudgetPartyId;
        internal int _militaryTroopAmount;
        internal int _militaryFoodAmount;
        internal Vector2 _militaryPartyScroll;

        // ---- Name links ----
        internal string _namePromptLink;
        internal string _namePromptName;
        internal bool _encyclopediaReturnsToCharacters;
        internal bool _encyclopediaReturnRecruitment;
        internal bool _encyclopediaReturnsToRealm;
        internal int _encyclopediaReturnRealmTab;
        internal Vector2 _namePromptAt;
        internal int _namePromptFrame;

        // ---- Pacts ----
        internal string _peaceTarget;
        internal string _callAlly;
        internal string _callEnemy;
        internal long _callPayment;
        internal bool _realmArmiesView;

        // ---- Panels ----
        internal GUIStyle _centeredHeading;
        internal GUIStyle _centeredSmall;
        internal GUIStyle _startTitle;
        internal GUIStyle _startSub;
        /// <summary>
        /// New-game choices. The bools default to false and the strings to null until something
        /// fills them.
        /// </summary>
        internal string _newName;
        internal int _newStart;
        internal int _newBudget;
        internal bool _newPeopleAge;
        internal bool _newOldAgeDeaths;
        internal bool _newBirths;
        internal bool _newLordsMarry;
        internal bool _newRebellions;
        internal bool _newRandomEvents;
        internal bool _newIronman;
        internal bool _newDeveloperTools;
        internal bool _newAiGarrisons;
        internal string _newSeed;
        internal Vector2 _loadScroll;
        internal Vector2 _settlementScroll;
        internal Vector2 _partyScroll;
        internal Vector2 _deployScroll;
        internal Vector2 _enemyScroll;
        internal Vector2 _reportScroll;
        internal Vector2 _inspectorScroll;
        internal string _rosterFilter;
        internal string _panelFeedback;
        internal float _panelFeedbackUntil;
        internal List<SaveInfo> _saveList;
        internal float _saveListRefreshAt;
        internal BattlePlan _plan;
        internal readonly Dictionary<string, int> _deployCounts = new Dictionary<string, int>();
        internal ReservePriority _priority;
        internal static readonly Rect SiegeBarRect;
        internal const string DiscordInvite = "https://discord.com/invite/EXAMPLE";
        internal const string DiscordTip = "Join the TABS: Bannerlord Discord server (opens in your browser).";

        // ---- Party figures ----
        private const int MaxPartyFigures = 16;
        private const float PartyFigureForget = 10f;
        internal readonly Dictionary<string, MapHeroFigure> _partyFigures = new Dictionary<string, MapHeroFigure>();
        private readonly Dictionary<string, float> _partyFigureSeen = new Dictionary<string, float>();
        /// <summary>
        /// A HashSet, so adding an id that is already present changes nothing.
        /// </summary>
        private readonly HashSet<string> _partyFiguresShown = new HashSet<string>();

        // ---- Prisoners ----
        internal bool _partyPrisoners;
        internal bool _prisonerDungeon;
        internal Vector2 _prisonerPartyScroll;
        internal Vector2 _prisonerDungeonScroll;
        internal int _prisonerRansomQuantity;

        // ---- Realm panel ----
        internal bool _realmOpen;
        internal bool _realmLeaveConfirmation;
        internal int _realmTab;
        internal Vector2 _realmScroll;
        internal Vector2 _realmHoldingsScroll;

        // ---- Battle report ----
        internal BattleReport _displayedReport;
        internal string _reportEncounterId;
        internal int _reportTab;
        internal int _rescuedTroopQuantity;
        internal Vector2 _rescuedTroopScroll;

        // ---- Settlements ----
        internal string _settlementDetailsId;
        internal Campaign _settlementDetailsCampaign;
        internal int _settlementTab;
        internal Vector2 _settlementLocalScroll;
        internal Vector2 _settlementManageScroll;
        internal string _statsSettlementId;
        internal Vector2 _statsScroll;
        internal Vector2 _statsPanelScroll;
        internal GUIStyle _statRight;
        internal GUIStyle _statRightSource;

        // ---- Sieges ----
        internal SiegeReviewAction _siegeReviewAction;
        internal SiegeCapturePolicy _siegeReviewPolicy;
        internal string _siegeReviewId;
        internal string _siegeReviewSettlement;
        internal string _siegeReviewOwner;
        internal bool _siegeWorksExpanded;
        internal int _siegeBuildSlot;
        internal string _siegeWorksId;
        internal static readonly Color SiegeSoundHealth;
        internal static readonly Color SiegeDamagedHealth;
        internal static readonly SiegeEngineKind[] SiegeArtilleryChoices;

        // ---- Smithy ----
        internal SmithyTab _smithyTab;
        internal string _smithHeroId;
        internal string _smithName;
        internal string _smithOrderId;
        internal string _smithSmeltId;
        internal WeaponClass _smithClass;
        internal PartSlot _smithPartSlot;
        /// <summary>
        /// Readonly with no initializer, so the array can only be created in a constructor.
        /// </summary>
        internal readonly string[] _smithParts;
        internal bool _smithChooseClass;
        internal bool _smithShowLocked;
        internal Vector2 _smithBodyScroll;
        internal Vector2 _smithPartScroll;
        internal Vector2 _smithRecipeScroll;
        internal Vector2 _smithSmeltScroll;
        internal Vector2 _smithOrderScroll;
        /// <summary>
        /// A fixed height of 150 for the model, which is one sixth of the 900 reference height.
        /// </summary>
        internal const float SmithModelHeight = 150f;
        internal WeaponPreview _weaponPreview;
        internal MenuBackdrop _menuBackdrop;
        internal int _weaponPreviewFrame;
        internal float _smithForgeHeight;
        internal float _smithVisibleHeight;

        // ---- Stable ----
        internal bool _stableOpen;
        internal StableTab _stableTab;
        internal string _stableHorseId;
        internal string _stableHeroId;
        internal string _stableRename;
        internal string _stableRenameFor;
        internal Vector2 _stableListScroll;
        internal Vector2 _stableDetailScroll;

        // ---- Story ----
        internal string _storyKind;
        internal string _storyId;
        internal string _storyResult;
        internal string _storyResultTitle;
        internal Vector2 _storyScroll;
        internal GUIStyle _storyOption;
        internal GUIStyle _storyLine;

        // ---- Theme ----
        internal UiSkin _skin;
        internal InkTone _tone;
        internal PaperKind _docKind;
        internal bool _onPaper;
        internal static readonly Color Night;
        internal static readonly Color Daylight;
        /// <summary>
        /// Textures listed so they can be found again later; Texture2D objects made at runtime are
        /// only freed when destroyed.
        /// </summary>
        internal readonly List<Texture2D> _uiTextures = new List<Texture2D>();
        internal GUIStyle _heading;
        internal GUIStyle _muted;
        internal GUIStyle _field;
        internal GUIStyle _eyebrow;
        internal GUIStyle _value;
        internal GUIStyle _mapTag;
        internal GUIStyle _tooltipStyle;
        internal GUIStyle _battleFeedLabel;
        internal GUIStyle _italic;
        internal GUIStyle _tabText;
        internal GUIStyle _toastText;
        internal GUISkin _guiSkin;
        internal readonly List<StyleRole> _styleRoles = new List<StyleRole>();
        /// <summary>
        /// HashSets, so registering a style that is already present has no effect.
        /// </summary>
        internal readonly HashSet<GUIStyle> _registeredStyles = new HashSet<GUIStyle>();
        internal readonly HashSet<GUIStyle> _fixedStyles = new HashSet<GUIStyle>();
        internal System.Reflection.FieldInfo[] _styleFields;

        // ---- Tournaments ----
        internal bool _tournamentOpen;
        internal bool _tournamentWithdrawConfirm;
        internal Vector2 _tournamentScroll;

        // ---- Tutorial ----
        internal bool _tutorialPromptOpen;
        internal bool _tutorialChooserOpen;
        internal bool AskTutorialAfterIntro;
        internal List<string> PendingTutorialChapters;
        /// <summary>
        /// A HashSet, so picking the same chapter twice leaves a single entry.
        /// </summary>
        private readonly HashSet<string> _tutorialPicks = new HashSet<string>();
        private float _tutorialDoneSeen;
        private float _tutorialNextCheck;
        private bool _practiceHintsHidden;
        private Rect _tutorialCardRect;
        private GUIStyle _tutorialLine;
        private GUIStyle _tutorialSmallLine;
        private GUIStyle _tutorialHeadingLine;
        /// <summary>
        /// Strings cached per string key in a readonly dictionary.
        /// </summary>
        private readonly Dictionary<string, string> _fitLines = new Dictionary<string, string>();

        // ---- War ----
        internal static readonly Color WarRed;
        internal GUIStyle _mapEnemyTag;

        // ---- Wardrobe ----
        internal string _wardrobeHeroId;
        internal ClothingSlot _wardrobeSlot;
        internal int _wardrobeLayer;
        internal bool _wardrobeBase;
        internal bool _wardrobeShop;
        internal int _wardrobeChannel;
        /// <summary>
        /// A double, unlike most of the float UI values here.
        /// </summary>
        internal double _wardrobeSizeDrag;
        internal Vector2 _wardrobeListScroll;
        internal Vector2 _wardrobePaletteScroll;
        internal HeroPreview _heroPreview;
        /// <summary>
        /// No initializer here, so the array is null unless it is set elsewhere.
        /// </summary>
        internal static readonly UiIcon[] SlotIcons;
        internal string _weaponSheetId;
        internal string _weaponSheetHeroId;
    }
}
