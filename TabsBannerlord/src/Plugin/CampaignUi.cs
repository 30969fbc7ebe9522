/*
 * Declares the state of the campaign interface: GUI styles, scroll positions, open flags,
 * selections, pending confirmations and cached textures for each screen and panel. It also holds
 * fixed tables that pair battle orders, siege routes, formations, creation pages, group slots and
 * resource slots with their icons, labels and tips. No methods appear here; only the field
 * initializers run, when an instance is built, and the drawing code and the panel helper objects
 * read and change the values afterwards. Most fields are internal, so any code in the assembly
 * works on the one set of values held by an instance. Several tables are index-aligned, so an
 * entry added to one must go in at the same position in each of its partners.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Diagnostics;
using TabsBannerlord.Core.Persistence;
using TabsBannerlord.Core.State;
using UnityEngine;
using SiegeVisual = TabsBannerlord.MapPresentation.SiegeVisual;
using EncyclopediaPage = TabsBannerlord.Core.Campaign.EncyclopediaPage;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Campaign start screen and in-campaign menu. Draws straight onto the screen, one layer
    /// on top of the game.
    /// </summary>
    internal sealed partial class CampaignUi
    {
        internal AnvilWork _anvil;
        /// <summary>
        /// Written as System.Random in full because both System and UnityEngine are imported and
        /// each declares a Random, so the bare name would be ambiguous. It is created once with no
        /// seed and kept for the life of the instance, rather than made afresh each time it is
        /// needed.
        /// </summary>
        internal readonly System.Random _anvilRandom = new System.Random();

        /// <summary>
        /// Colours are RGB in the 0–1 range; the three-argument constructor leaves alpha at 1.
        /// AnvilDark has the same components as Daylight further down, but they are separate
        /// fields, so changing one leaves the other as it is.
        /// </summary>
        internal static readonly UnityEngine.Color AnvilDark = new UnityEngine.Color(0.43f, 0.26f, 0.14f);
        internal static readonly UnityEngine.Color AnvilLight = new UnityEngine.Color(0.82f, 0.47f, 0.20f);
        internal static readonly UnityEngine.Color AnvilMiss = new UnityEngine.Color(0.45f, 0.42f, 0.36f);
        internal static readonly UnityEngine.Color AnvilGold = new UnityEngine.Color(1f, 0.78f, 0.24f);
        /// <summary>
        /// Eight group icons. BattleGroupIcons lists the battle-screen icons for the same eight
        /// groups in the same order (Passive, Barrage, Bid, Devour, Rest, Sweep, Assign, Vanguard),
        /// so a given index names the same group in both tables.
        /// </summary>
        internal static readonly UiIcon[] DeploymentGroupIcons =
        {
            UiIcon.PassiveForce, UiIcon.BarrageForce, UiIcon.BidForce, UiIcon.DevourForce,
            UiIcon.RestForce, UiIcon.SweepForce, UiIcon.AssignForce, UiIcon.VanguardForce,
        };

        /// <summary>
        /// Going by their wording, the three hint strips cover the normal pointer, the free camera,
        /// and the free camera while Alt brings the pointer back. They are const, so each is fixed
        /// when the code is built and shared by every instance.
        /// </summary>
        internal const string DeploymentControls = "Right-click to position · F1–F5, F8 queue starting orders · Q / E rotate · F free camera · Enter begins";
        internal const string DeploymentLookControls = "Free camera: WASD flies · cross: click selects, right-click places · hold Alt for the pointer · F leaves";
        internal const string DeploymentPointerControls = "Pointer: click troops, ground and the formation buttons · let go of Alt to look around again";
        /// <summary>
        /// Each sentence ends in \n, so it starts its own line wherever the string is shown.
        /// Because the concatenation joins only literals, the result is itself a constant, which is
        /// what lets the field be const. The key list it gives matches DeploymentQueueOrders, and
        /// its rule that move targets may lie outside the starting area matches that table's Move
        /// tip.
        /// </summary>
        internal const string DeploymentHelp =
            "Click a troop or its badge to select it; Shift adds or removes.\n" +
            "1–6 select a formation; 0 selects all. Shift adds another formation.\n" +
            "Pick a layout from the formation symbols. Frontage sets men per rank, spacing the gaps.\n" +
            "A formation that won't fit slides inward as a whole. Obstacles still block it.\n" +
            "Layouts only set where troops start and which way they face. Once the fighting starts it's TABS AI and your orders.\n" +
            "Right-click inside the gold boundary to place them.\n" +
            "F1 Hold, F2 Attack, F3 Move, F4 Retreat, F5 Charge, F8 Follow: queue orders for the selection. Nobody moves until Begin battle.\n" +
            "Fire and siege orders apply to each selected troop's whole group (all groups if nothing's selected) and carry into battle.\n" +
            "Point at ground and press F3, or click F3 Move then click the ground. Escape/right-click cancels targeting.\n" +
            "Move targets can be outside your starting area. Reserves keep their usual orders.\n" +
            "Q / E rotate the selection. Reset restores the opening formation.\n" +
            "WASD moves the camera; the wheel zooms. F switches to the free camera and back: fly anywhere, look with the mouse.\n" +
            "In the free camera the cross in the middle does what the pointer does: click selects, right-click places, F3 orders a move.\n" +
            "Hold Alt in the free camera to bring the pointer back and hold the view, for the formation and order buttons.\n" +
            "Enter starts the battle. Only the opening force can be placed; reserves come later.";

        internal GUIStyle _stripLabel;
        internal GUIStyle _stripLabelBase;

        internal static readonly UiIcon[] BattleGroupIcons =
        {
            UiIcon.PassiveGroup, UiIcon.BarrageGroup, UiIcon.BidGroup, UiIcon.DevourGroup,
            UiIcon.RestGroup, UiIcon.SweepGroup, UiIcon.AssignGroup, UiIcon.VanguardGroup,
        };

        /// <summary>
        /// Nine battle orders, each paired with its icon, a short label, a rows value and a
        /// tooltip. DeploymentQueueOrders has exactly the same tuple type, so code written against
        /// the named elements (order, icon, hint, rows, tip) can read either table. Reordering
        /// entries changes their sequence in the table but not what each entry means.
        /// </summary>
        internal static readonly (GroupOrder order, UiIcon icon, string hint, float rows, string tip)[] BattleMovementOrders =
        {
            (GroupOrder.Move, UiIcon.Move, "Move", 5.5f, "Walk the targeted group to the chosen ground."),
            (GroupOrder.Attack, UiIcon.Attack, "Attack", 5.5f, "Advance and fight the targeted group."),
            (GroupOrder.Charge, UiIcon.Charge, "Charge", 5.5f, "Cavalry charge; foot troops and archers anchor and fire."),
            (GroupOrder.Defend, UiIcon.Defend, "Defend", 6.5f, "Stand and fight the targeted group from the spot."),
            (GroupOrder.ReturnAssignment, UiIcon.ReturnAssignment, "Return assignment", 6.5f, "Walk back to the position carried into the battle."),
            (GroupOrder.Hold, UiIcon.Hold, "Hold", 4.5f, "Stay put without firing."),
            (GroupOrder.Follow, UiIcon.Follow, "Follow", 6.5f, "Stay with the targeted hero or mounted group."),
            (GroupOrder.Aggressive, UiIcon.Aggressive, "Aggressive", 10f, "From the next round, continuously close on and fight the nearest enemy."),
            (GroupOrder.Retreat, UiIcon.Retreat, "Retreat", 4.5f, "Withdraw to the friendly edge and leave the fight."),
        };

        /// <summary>
        /// Five siege routes in the same layout as the order tables, but keyed by SiegeRoutes
        /// instead of GroupOrder. Four of the tips refer to the selected troop's assigned ladders,
        /// breach, gate passage or crew role. The AutomaticLadders tip speaks instead of any ready
        /// ladder or tower.
        /// </summary>
        internal static readonly (SiegeRoutes route, UiIcon icon, string hint, float rows, string tip)[] BattleSiegeRoutes =
        {
            (SiegeRoutes.AutomaticLadders, UiIcon.ClimbWalls, "Automatic ladders", 9.5f, "At a ready ladder or tower, climb the walls without assembling one wave."),
            (SiegeRoutes.Walls, UiIcon.AssaultWalls, "Walls", 4.5f, "Use the selected troop's assigned wall ladders or tower."),
            (SiegeRoutes.Breach, UiIcon.AssaultCastle, "Breach", 6.5f, "Move to the selected troop's assigned breach."),
            (SiegeRoutes.Postern, UiIcon.AssaultPostern, "Postern", 7.5f, "Use the selected troop's assigned gate passage."),
            (SiegeRoutes.Crew, UiIcon.SiegeCrews, "Crew", 4.5f, "Rejoin the selected troop's assigned crew role."),
        };

        /// <summary>
        /// Ordinal comparison matches keys by character code, so keys that differ only in letter
        /// case stay separate, and a lookup gives the same answer whatever the current culture.
        /// </summary>
        internal readonly Dictionary<string, float> _feedHeights = new(StringComparer.Ordinal);
        internal GUIStyle _perfText;
        internal GUIStyle _perfBase;
        internal string _perfSource;
        internal string _perfShown;
        internal float _perfHeight;
        internal const float PerfWidth = 560f;

        internal string _caravanCompanionId;
        internal string _caravanGuardId;
        internal Vector2 _caravanScroll;

        /// <summary>
        /// Emblem textures cached under exact, case-sensitive string keys.
        /// </summary>
        internal readonly Dictionary<string, Texture2D> _bannerEmblems = new(StringComparer.Ordinal);
        internal bool _creationInitialized;
        internal bool _creationClanEdited;
        internal bool _creationCultureEdited;
        /// <summary>
        /// With 8 emblems per page, 20 emblems fill two pages and leave 4 on a third.
        /// </summary>
        internal const int CreationEmblemsPerPage = 8;

        internal int _creationPage;
        internal int _creationFurthest;
        internal int _creationScenario;
        internal int _creationEmblemPage;
        internal string _creationClan, _creationCulture, _creationArchetype, _creationStartId;
        internal string _creationColor, _creationSymbol, _creationEmblemColor;
        internal HeroSex _creationSex;
        internal Vector2 _creationCultureScroll, _creationArchetypeScroll;
        internal HeroPreview _creationPreview;
        /// <summary>
        /// The field is readonly and built once with Id "player", so it always refers to this one
        /// Hero object. Its members can still be changed in place.
        /// </summary>
        internal readonly Hero _creationHero = new Hero { Id = "player" };

        /// <summary>
        /// Six creation pages. CreationPageIcons gives each page its icon at the same index, and
        /// the Creation…Page constants name the same positions, from Realms at 0 to Start at 5.
        /// Inserting or moving a page means updating all three together.
        /// </summary>
        internal static readonly string[] CreationPages =
        {
            "Realms", "Identity", "Life", "Looks", "Banner", "Start",
        };
        internal static readonly UiIcon[] CreationPageIcons =
        {
            UiIcon.CultureSwap, UiIcon.Rename, UiIcon.PerksSkills, UiIcon.Clothing, UiIcon.Heraldry, UiIcon.Travel,
        };

        /// <summary>
        /// These values must follow the order of CreationPages. For example, CreationBannerPage is
        /// 4 because "Banner" is the fifth entry, counting from 0.
        /// </summary>
        internal const int CreationRealmsPage = 0;
        internal const int CreationIdentityPage = 1;
        internal const int CreationLifePage = 2;
        internal const int CreationLooksPage = 3;
        internal const int CreationBannerPage = 4;
        internal const int CreationStartPage = 5;

        internal HeroRetrainingQuote _heroRetrainingReview;
        internal string _heroRetrainingName;
        internal bool _characterRecruitment;
        internal bool _characterPerks;
        internal bool _characterOrigin;
        internal bool _characterGear;
        internal string _selectedCharacterId;
        internal string _selectedRecruitId;
        internal Vector2 _characterListScroll;
        internal Vector2 _characterProfileScroll;
        internal Vector2 _companionRecruitScroll;
        internal Vector2 _companionProfileScroll;

        internal static readonly PartyRole[] CharacterRoles =
        {
            PartyRole.Companion, PartyRole.Governor, PartyRole.Scout,
            PartyRole.Engineer, PartyRole.Quartermaster, PartyRole.Surgeon,
        };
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
        internal CouncilAction _councilAction;
        internal string _councilReviewTarget, _councilReviewRecipient;
        internal string _councilReviewOwner, _councilReviewKingdom, _councilReviewPlayer;
        internal string _councilReviewDecision;
        internal RealmPolicy _councilReviewPolicy;
        internal KingdomLaw _councilReviewLaw;
        internal bool _councilReviewRepeal, _councilReviewSupport;
        internal int _councilReviewInfluence;
        internal long _councilReviewGold;
        internal string _councilDiplomacyReview;

        internal int _creationStage, _creationAge;
        /// <summary>
        /// A SortedDictionary with the ordinal comparer enumerates its keys in character-code
        /// order, so "Z" comes before "a". The order is therefore the same on every machine, unlike
        /// culture-aware sorting.
        /// </summary>
        internal readonly SortedDictionary<string, string> _creationStages = new(StringComparer.Ordinal);
        internal readonly SortedDictionary<string, int> _creationFocus = new(StringComparer.Ordinal);

        internal HeroEquipmentState _creationLooks;
        internal ClothingSlot _creationLooksSlot = ClothingSlot.FormalWear;
        internal int _creationLooksChannel;
        internal double _creationSizeDrag;
        internal Vector2 _creationLooksScroll, _creationPaletteScroll;
        internal string _creationLooksCulture;
        internal readonly Dictionary<string, List<WardrobeCatalogue.Piece>> _creationPieces =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Starts as an empty list rather than null. _creationFactions below has no initializer, so
        /// it stays null until something assigns it.
        /// </summary>
        internal List<string> _creationRealms = new List<string>();
        internal List<CustomFactionDef> _creationFactions;
        internal string _creationFactionsProblem;
        internal Vector2 _creationRealmScroll;
        internal RealmPlan _creationPlan;
        internal string _creationPlanKey, _creationPlanError;
        private CreationRealmsPanel _creationRealmsPanel;

        internal string _creationPlace;
        internal Vector2 _creationPlaceScroll;
        internal WorldDef _creationWorld;
        internal string _creationWorldKey;
        /// <summary>
        /// A dedicated object for lock statements. It is readonly, so every lock taken on it uses
        /// the same instance for the life of the UI. A lock field that could be replaced would let
        /// two threads each hold a different lock at once.
        /// </summary>
        internal readonly object _creationWorldLock = new object();
        internal WorldDef _creationWorldResult;
        internal string _creationWorldResultKey, _creationWorldError;
        internal bool _creationWorldRunning;
        internal UnityEngine.Texture2D _creationMapTexture;
        internal WorldDef _creationMapWorld;

        internal string _creationOwnersScenario;
        internal readonly Dictionary<string, string> _creationOwners = new(StringComparer.Ordinal);

        internal string _executeArmed;
        internal float _executeArmedUntil;
        internal Vector2 _underworldScroll;

        internal bool _cultureOpen;
        private Vector2 _cultureScroll;
        private string _cultureConfirm;
        private List<CustomFactionDef> _cultureFactions;
        private string _cultureFactionProblem;


        internal static readonly UiIcon[] SlotIcons =
        {
            UiIcon.HelmetSlot, UiIcon.ArmourSlot, UiIcon.FormalSlot,
            UiIcon.GlovesSlot, UiIcon.BootsSlot, UiIcon.CapeSlot,
        };

        internal string _weaponSheetId;
        internal string _weaponSheetHeroId;

        internal static readonly UnityEngine.Color NightLight = new UnityEngine.Color(0.78f, 0.60f, 0.36f);
        internal static readonly UnityEngine.Color DuskGlow = new UnityEngine.Color(1f, 0.74f, 0.52f);
        internal static readonly UnityEngine.Color DawnGlow = new UnityEngine.Color(1f, 0.84f, 0.62f);
        internal static readonly UnityEngine.Color NightShade = new UnityEngine.Color(0.10f, 0.13f, 0.28f);
        internal const float BeyondSightShade = 0.45f;
        internal UnityEngine.Color _mapLight = UnityEngine.Color.white;
        internal float _mapNight, _mapLightApplied;
        internal CampaignMapView _mapLightView;
        internal TabsBannerlord.Core.Campaign.Campaign _mapLightCampaign;

        internal UnityEngine.Texture2D _sightTexture;
        internal const float SightEdge = 0.82f;

        // The field battle screen.

        internal static readonly DeploymentFormation[] DeploymentFormations =
        {
            DeploymentFormation.Line, DeploymentFormation.ShieldWall, DeploymentFormation.Skirmish,
            DeploymentFormation.Column, DeploymentFormation.Wedge, DeploymentFormation.Circle,
        };
        /// <summary>
        /// Index-aligned with DeploymentFormations, DeploymentFormationNames and
        /// DeploymentFormationHints, and all four hold six entries. Index 4, for example, is Wedge,
        /// BattleWedge, "Wedge" and the triangle hint. A formation added or moved must change all
        /// four at the same position.
        /// </summary>
        internal static readonly UiIcon[] DeploymentFormationIcons =
        {
            UiIcon.BattleLine, UiIcon.ShieldWall, UiIcon.BattleSkirmish,
            UiIcon.BattleColumn, UiIcon.BattleWedge, UiIcon.BattleCircle,
        };
        internal static readonly string[] DeploymentFormationNames =
        {
            "Line", "Shield wall", "Skirmish", "Column", "Wedge", "Circle",
        };
        internal static readonly string[] DeploymentFormationHints =
        {
            "A line with shields closed along its frontage.",
            "A close line with its full width of shields.",
            "An open line with room for missiles and charges.",
            "A narrow column with the wall troops at the front and back.",
            "A triangle with the strongest troops at the point.",
            "An all-around formation with its wall troops at the rim.",
        };
        /// <summary>
        /// Listed in the same order as the keys named in DeploymentHelp: F1 Hold, F2 Attack, F3
        /// Move, F4 Retreat, F5 Charge, F8 Follow. The Move tip repeats the rule that targets
        /// beyond the starting area may be ground only.
        /// </summary>
        internal static readonly (GroupOrder order, UiIcon icon, string hint, float rows, string tip)[]
            DeploymentQueueOrders =
        {
            (GroupOrder.Hold, UiIcon.Hold, "Hold", 4.5f, "Stay where placed and let nearby enemies come."),
            (GroupOrder.Attack, UiIcon.Attack, "Attack", 5.5f, "Advance and fight enemies near their start."),
            (GroupOrder.Move, UiIcon.Move, "Move", 5.5f, "Walk to targeted ground. Beyond your starting area: ground only, no enemies."),
            (GroupOrder.Retreat, UiIcon.Retreat, "Retreat", 4.5f, "Withdraw to the friendly edge and leave the fight."),
            (GroupOrder.Charge, UiIcon.Charge, "Charge", 5.5f, "Cavalry charge; foot troops and archers anchor and fire."),
            (GroupOrder.Follow, UiIcon.Follow, "Follow", 6.5f, "Follow a target."),
        };

        internal DeveloperTab _developerTab;
        internal DeveloperFieldSetup _fieldSetup;
        internal bool _fieldArmiesView;
        internal int _fieldMapGround, _fieldHour, _siegeHour;
        private DeveloperFieldPanel _developerFieldPanel;

        /// <summary>
        /// At 12 steps a frame, a skip of 30 steps takes three frames, as 12, 12 and then 6, with
        /// _devSkipLeft and _devSkipDone holding the remaining and completed counts.
        /// </summary>
        internal const int DeveloperSkipStepsPerFrame = 12;
        internal string _devHeroId, _devUnitId, _devBreedId, _devHorseId, _devSettlementId;
        internal string _devUnitFilter, _devSettlementFilter, _devClanFilter;
        internal Vector2 _devUnitScroll, _devBreedScroll, _devHorseScroll, _devSettlementScroll;
        internal Vector2 _devKingdomScroll, _devClanScroll;
        internal int _devSkipLeft, _devSkipDone;
        internal GUIStyle _devRowLabel;
        internal string _devDiplomacyKingdom;
        internal Vector2 _devDiplomacyScroll;
        internal DeveloperSiegeSetup _siegeSetup;
        internal SiegeTestMode _siegeMode;
        internal int _developerTroops;
        internal string _siegeBrowserCulture;
        /// <summary>
        /// Four scroll positions in each array, one per fixed slot. The array references are
        /// readonly, but their elements are not, so each slot's position is replaced in place.
        /// Vector2 is a struct, so a value read out of the array is a copy and must be written back
        /// before a change lasts.
        /// </summary>
        internal readonly Vector2[] _siegeClanScroll = new Vector2[4];
        internal readonly Vector2[] _siegeRosterScroll = new Vector2[4];
        internal Vector2 _siegeUnitScroll;
        internal GUIStyle _siegeCount;

        internal bool _difficultyOpen;
        internal string _newDifficulty;
        internal RealmAction _realmAction;

        internal bool _realmFoundingOpen;
        internal string _realmKingdomName, _realmActionTarget;
        internal string _realmActionFaction, _realmActionRuler;
        internal long _realmActionCost;
        internal Vector2 _realmDiplomacyScroll;

        internal bool _economyOpen;
        internal int _economyTab, _contractView, _tradeQuantity;
        internal Vector2 _workshopScroll, _contractScroll, _ledgerScroll, _shoppingScroll;
        /// <summary>
        /// Counts stored by item key, enumerated in ordinal key order; a key that is absent is a
        /// different state from a key held with a count of zero.
        /// </summary>
        internal readonly SortedDictionary<string, int> _shoppingList = new(StringComparer.Ordinal);
        internal string _shoppingSettlementId;
        internal bool _shoppingReview;

        internal Vector2 _shopScroll;
        internal Vector2 _bagScroll;
        internal int _shopSort, _bagSort;
        internal bool _shopSortDown, _bagSortDown;

        /// <summary>
        /// The two control names are plain strings, so they must match exactly between the place
        /// where a control is named and the place where it is looked up.
        /// </summary>
        internal const string EncListPrefix = "list:";
        internal const string EncSearchControl = "EncSearch";
        internal const string EncListSearchControl = "EncListSearch";

        internal bool _encyclopediaOpen;
        internal string _encAt;
        /// <summary>
        /// Both list references are readonly and are created once. Their contents change, but the
        /// fields never point at new lists.
        /// </summary>
        internal readonly List<string> _encBack = new(), _encForward = new();
        internal readonly Dictionary<EncyclopediaCategory, EncyclopediaQuery> _encQueries = new();
        // Held apart from the remembered query so panning the home page keeps what was typed
        // into the search box.
        internal string _encSearch;
        internal Vector2 _encBodyScroll, _encFilterScroll, _encHomeScroll;
        internal GUIStyle _encLink, _encCell, _encCellMuted;
        internal GUIStyle _encRowTitle, _encValue, _encValueLink, _encRowLabel;
        internal long _encRevision;
        /// <summary>
        /// Nullable, so null means that no list category is set at all, a separate state from every
        /// value of the enum.
        /// </summary>
        internal EncyclopediaCategory? _encListCategory;
        internal string _encListKey;
        internal List<EncyclopediaEntry> _encEntries, _encShown;
        internal SortedDictionary<string, List<string>> _encFacets;
        internal readonly Dictionary<EncyclopediaCategory, int> _encCounts = new();
        internal string _encSearchKey;
        internal readonly Dictionary<string, EncyclopediaPage> _encPages = new(StringComparer.Ordinal);
        internal readonly Dictionary<string, int> _encFacetCounts = new(StringComparer.Ordinal);
        internal List<EncyclopediaEntry> _encSearchResults;
        internal HeroPreview _encPreview;
        internal string _encPreviewHeroId;

        internal EquipmentSlot _equipmentSlot;
        internal bool _equipmentShop, _gearAbilities, _gearRole;
        internal string _equipmentPreviewId;
        internal Vector2 _equipmentBagScroll, _equipmentShopScroll, _abilityScroll, _roleScroll;

        internal bool _familyOpen;
        internal Vector2 _familyListScroll, _familySideScroll, _noblesScroll;
        internal string _familyEducationChildId;
        internal string _familyEducationStageId;
        internal string _matchFor;
        internal FamilyOrigin _familyOrigin;
        internal Vector2 _heirScroll;
        internal UiScreen _settingsReturn;

        internal Vector2 _garrisonScroll;
        private int _garrisonSendIndex;

        internal static readonly UnityEngine.Color HereGold;
        private static readonly UnityEngine.Color HereLight;

        internal string _hideoutAssaultId;
        internal readonly SortedDictionary<string, int> _hideoutSquad = new(StringComparer.Ordinal);
        internal readonly List<string> _hideoutHeroes = new List<string>();
        internal Vector2 _hideoutScroll;

        internal readonly Dictionary<string, HudPanel> _hudPanels = new(StringComparer.Ordinal);
        internal RenderTexture _hudTexture;
        internal bool _hudFlip;
        internal bool _hudCalibrated;
        internal bool _hudBroken;
        internal int _hudInputFrame;
        internal float _hudScale;

        internal bool _journalOpen;
        internal int _journalTab;
        internal string _journalSelected;
        internal Vector2 _journalListScroll, _journalDetailScroll;
        internal int _journalDevTemplate;
        internal string _journalAbandon;
        internal GUIStyle _journalEmptyStyle;

        internal Vector2 _kingdomArmyScroll;
        internal KingdomArmyCallQuote _kingdomArmyReview;

        internal float _effectClock;
        internal float _effectBuiltClock;
        internal int _effectSignature;
        internal Dictionary<string, LocationDef> _effectLocations;
        internal WorldDef _effectWorld;
        /// <summary>
        /// SiegeVisual resolves through the using alias to the MapPresentation type. Visuals are
        /// held one per ordinal string key.
        /// </summary>
        internal readonly Dictionary<string, SiegeVisual> _siegeVisuals = new(StringComparer.Ordinal);

        internal string _meetPartyId;
        internal string _meetingPartyId;
        private MeetingPanel _meetingPanel;
        internal string _militaryLeaderId, _militaryGuardId;
        internal string _militaryTransferPartyId, _militaryTransferUnitId;
        internal string _militaryBudgetPartyId;
        internal int _militaryTroopAmount, _militaryFoodAmount;
        internal Vector2 _militaryPartyScroll;

        internal string _namePromptLink, _namePromptName;
        internal bool _encyclopediaReturnsToCharacters;
        internal bool _encyclopediaReturnRecruitment;
        internal bool _encyclopediaReturnsToRealm;
        internal int _encyclopediaReturnRealmTab;
        internal Vector2 _namePromptAt;
        internal int _namePromptFrame;

        internal string _peaceTarget;
        internal string _callAlly, _callEnemy;
        internal long _callPayment;
        internal bool _realmArmiesView;

        internal GUIStyle _centeredHeading, _centeredSmall, _startTitle, _startSub;
        internal string _newName;
        internal int _newStart, _newBudget;
        /// <summary>
        /// None of these new-campaign flags has an initializer, so each starts false, the default
        /// for a bool. _newSeed and _newName likewise start null, and _newStart and _newBudget
        /// start at 0.
        /// </summary>
        internal bool _newPeopleAge, _newOldAgeDeaths, _newBirths, _newLordsMarry, _newRebellions;
        internal bool _newRandomEvents;
        internal bool _newIronman, _newDeveloperTools, _newAiGarrisons, _newFireArrows;
        internal string _newSeed;
        internal string _deleteSlot;
        internal float _deleteAsked;
        internal Vector2 _loadScroll, _settlementScroll, _partyScroll, _deployScroll, _enemyScroll;
        internal Vector2 _reportScroll, _inspectorScroll;
        internal string _rosterFilter;
        internal string _panelFeedback;
        internal float _panelFeedbackUntil;

        /// <summary>
        /// Starts empty rather than null, so it can be enumerated before any save list has been
        /// read.
        /// </summary>
        internal List<SaveInfo> _saveList = new List<SaveInfo>();
        internal float _saveListRefreshAt;
        /// <summary>
        /// A BattlePlan exists from construction and _priority starts at ByTroopType, so the
        /// deployment fields hold values before any battle is set up.
        /// </summary>
        internal BattlePlan _plan = new BattlePlan();
        /// <summary>
        /// Troop counts by ordinal string key; as with any Dictionary, a missing key is a different
        /// state from a count of zero.
        /// </summary>
        internal readonly Dictionary<string, int> _deployCounts = new(StringComparer.Ordinal);
        internal ReservePriority _priority = ReservePriority.ByTroopType;

        /// <summary>
        /// A fixed rectangle at x 452, y 14, 1036 wide and 72 high. Its right edge falls at 452 +
        /// 1036 = 1488, inside the 1600 reference width RefW.
        /// </summary>
        internal static readonly Rect SiegeBarRect = new Rect(452f, 14f, 1036f, 72f);


        internal const string DiscordInvite = "https://discord.com/invite/EXAMPLE";
        internal const string DiscordTip = "Join the TABS: Bannerlord Discord server (opens in your browser).";

        // How many other leaders the map tracks: Enough that every rebel band and raider party
        // above a couple of hundred men shows when the streams are busy, few enough that a full
        // rebel rising moves a bounded, counted amount each sample.
        private const int MaxPartyFigures = 16;
        // How long a leader is still figured after he's left the map: Generous, so a sample gap
        // never fades a figure and fades it back in a tick later.
        private const float PartyFigureForget = 10f;
        private readonly Dictionary<string, float> _partyFigureSeen = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// A HashSet holds each id at most once, so adding an id that is already present leaves the
        /// set unchanged.
        /// </summary>
        private readonly HashSet<string> _partyFiguresShown = new HashSet<string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, MapHeroFigure> _partyFigures = new(StringComparer.Ordinal);
        internal bool _partyPrisoners, _prisonerDungeon;
        internal Vector2 _prisonerPartyScroll;
        internal Vector2 _prisonerDungeonScroll;
        internal int _prisonerRansomQuantity;
        internal bool _realmOpen;
        internal bool _realmLeaveConfirmation;
        internal int _realmTab;
        internal Vector2 _realmScroll, _realmHoldingsScroll;

        internal BattleReport _displayedReport;
        internal string _reportEncounterId;
        internal int _reportTab;
        internal int _rescuedTroopQuantity;
        internal Vector2 _rescuedTroopScroll;

        internal SandboxMapOptions _sandboxOptions = new SandboxMapOptions();
        /// <summary>
        /// Three sandbox map kinds, each with an icon and a one-line description. The table is
        /// private and static, so a single copy serves every instance.
        /// </summary>
        private static readonly (SandboxMapKind kind, UiIcon icon, string hint)[] SandboxKinds =
        {
            (SandboxMapKind.Procedural, UiIcon.Chronology, "A fresh twelve realm world built from its starting date and seed."),
            (SandboxMapKind.FullCustom, UiIcon.EncycAssignVassals, "Your authored realms and places laid over the base world."),
            (SandboxMapKind.FilteredVanilla, UiIcon.EncyclopediaPeace, "Only the settlements you keep, and the armies they raise."),
        };
        private SandboxMapPreview _sandboxPreview;

        internal string _settlementDetailsId;
        internal Campaign _settlementDetailsCampaign;
        internal int _settlementTab;
        internal Vector2 _settlementLocalScroll, _settlementManageScroll;
        // View state only; the selection lives in SelectionEffects so the controls can be
        // checked from whatever the player has on screen rather than remembered here.
        internal string _statsSettlementId;
        internal Vector2 _statsScroll, _statsPanelScroll;
        internal GUIStyle _statRight, _statRightSource;
        internal bool _siegeWorksExpanded;
        internal int _siegeBuildSlot;
        internal string _siegeWorksId;
        internal static readonly UnityEngine.Color SiegeSoundHealth =
            new UnityEngine.Color(0.30f, 0.62f, 0.34f);
        internal static readonly UnityEngine.Color SiegeDamagedHealth =
            new UnityEngine.Color(0.90f, 0.58f, 0.18f);
        /// <summary>
        /// Only two artillery kinds are offered in this table: Mangonel and Ribauldequin.
        /// </summary>
        internal static readonly SiegeEngineKind[] SiegeArtilleryChoices =
        {
            SiegeEngineKind.Mangonel, SiegeEngineKind.Ribauldequin,
        };

        internal SiegeReviewAction _siegeReviewAction;
        internal SiegeCapturePolicy _siegeReviewPolicy;
        internal string _siegeReviewId;
        internal string _siegeReviewSettlement, _siegeReviewOwner;

        internal SmithyTab _smithyTab;
        internal string _smithHeroId;
        internal string _smithName;
        internal string _smithOrderId, _smithSmeltId;
        internal WeaponClass _smithClass;
        internal PartSlot _smithPartSlot;
        /// <summary>
        /// Holds one part id per part slot. It is sized from RecipeCatalogue.PartSlotCount when the
        /// instance is built, and an array's length never changes afterwards. Every entry starts
        /// null.
        /// </summary>
        internal readonly string[] _smithParts = new string[RecipeCatalogue.PartSlotCount];
        internal bool _smithChooseClass, _smithShowLocked;
        internal Vector2 _smithBodyScroll,
            _smithPartScroll,
            _smithRecipeScroll,
            _smithSmeltScroll,
            _smithOrderScroll;
        // The reserved model row: the same height the closed forge box already holds, so the
        // player neither scrolls to reposition the card nor waits for geometry each frame.
        internal const float SmithModelHeight = 150f;
        internal WeaponPreview _weaponPreview;
        internal MenuBackdrop _menuBackdrop;
        internal int _weaponPreviewFrame;
        internal float _smithForgeHeight, _smithVisibleHeight;

        internal bool _stableOpen;
        internal StableTab _stableTab;
        internal string _stableHorseId, _stableHeroId, _stableRename, _stableRenameFor;
        internal Vector2 _stableListScroll, _stableDetailScroll;

        internal string _storyKind, _storyId, _storyResult, _storyResultTitle;
        internal Vector2 _storyScroll;
        internal GUIStyle _storyOption, _storyLine;

        internal UiSkin _skin = UiSkin.Default;
        internal InkTone _tone = InkTone.Baked;
        internal PaperKind _docKind = PaperKind.None;
        internal bool _onPaper;
        internal static readonly UnityEngine.Color Night = new UnityEngine.Color(0.10f, 0.07f, 0.045f);
        internal static readonly UnityEngine.Color Daylight = new UnityEngine.Color(0.43f, 0.26f, 0.14f);

        internal readonly List<Texture2D> _uiTextures = new();
        internal GUIStyle _heading, _muted, _field, _eyebrow, _value, _mapTag;
        internal GUIStyle _tooltipStyle, _battleFeedLabel;
        internal GUIStyle _italic, _tabText, _toastText;
        internal GUISkin _guiSkin;
        internal readonly List<StyleRole> _styleRoles = new();
        internal readonly HashSet<GUIStyle> _registeredStyles = new();
        internal readonly HashSet<GUIStyle> _fixedStyles = new();
        internal System.Reflection.FieldInfo[] _styleFields;

        internal bool _tournamentOpen;
        internal bool _tournamentWithdrawConfirm;
        internal Vector2 _tournamentScroll;

        internal bool _tutorialPromptOpen;
        internal bool _tutorialChooserOpen;
        internal bool AskTutorialAfterIntro;
        // Bundles the new game queued when they accept the intro. The player has not chosen
        // them yet, and a game starts — advancing every mission at 720 hours a day — the moment
        // the campaign writes its first save. Holding the list until then keeps the world still
        // while they decide, and lets followup() deliver the tutorial NPCs before that first
        // save so reloading the game sees the same NPCs as the player the first time.
        internal List<string> PendingTutorialChapters;
        /// <summary>
        /// Picked ids under ordinal comparison, each held at most once.
        /// </summary>
        private readonly HashSet<string> _tutorialPicks = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// _tutorialDoneSeen starts at -100, far below any time of zero or more, while
        /// _tutorialNextCheck starts at 0.
        /// </summary>
        private float _tutorialDoneSeen = -100f, _tutorialNextCheck;
        private bool _practiceHintsHidden;
        private Rect _tutorialCardRect;
        private GUIStyle _tutorialLine, _tutorialSmallLine, _tutorialHeadingLine;
        private readonly Dictionary<string, string> _fitLines = new(StringComparer.Ordinal);

        internal static readonly UnityEngine.Color WarRed = new UnityEngine.Color(0.49f, 0.18f, 0.12f);
        internal GUIStyle _mapEnemyTag;

        internal string _wardrobeHeroId;
        /// <summary>
        /// Starts on FormalWear, the same slot that _creationLooksSlot starts on.
        /// </summary>
        internal ClothingSlot _wardrobeSlot = ClothingSlot.FormalWear;
        internal int _wardrobeLayer;
        internal bool _wardrobeBase;
        internal bool _wardrobeShop;
        internal int _wardrobeChannel;
        internal double _wardrobeSizeDrag;
        internal Vector2 _wardrobeListScroll, _wardrobePaletteScroll;
        internal HeroPreview _heroPreview;
        /// <summary>
        /// One helper object per panel, all private to CampaignUi. None of these fields has an
        /// initializer, so each is null until it is assigned.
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
        /// <summary>
        /// Readonly, so it can be set only in an initializer or a constructor, and it then refers
        /// to the same plugin for the life of this instance.
        /// </summary>
        internal readonly BannerlordPlugin _p;

        /// <summary>
        /// The reference layout is 1600 by 900, a 16:9 ratio. _scale starts at 1.
        /// </summary>
        private const float RefW = 1600f, RefH = 900f;
        internal float _scale = 1f;

        // Cached so the panel does not rebuild the map every frame.
        private Campaign _viewCampaign;
        internal CampaignMapView _mapView;
        private string _mapError;

        /// <summary>
        /// The map view starts panned to (800, 800) at zoom 1.6, and _mapYaw starts at 0.
        /// </summary>
        internal Vector2 _pan = new Vector2(800f, 800f);
        internal float _zoom = 1.6f;
        private float _mapYaw;
        internal string _selected;
        internal Rect _mapRect;
        internal bool _mapPointerOverUi;
        private bool _dragging;
        internal bool _partyOpen, _charactersOpen, _saveOpen, _inspectorOpen, _settlementDismissed, _helpOpen, _smithyOpen;
        internal string _saveName = "";
        internal readonly List<(string text, float until, string kind)> _toasts = new List<(string, float, string)>();

        internal GUIStyle _box, _panel, _title, _label, _small, _button, _accentButton, _mapLabel, _toast, _bar;
        private Texture2D _white;
        private string _lastUiError;
        private Rect _toastArea, _captivityArea;
        private int _lastPanelMask;
        /// <summary>
        /// Unlike the other string maps here, this one ignores letter case, so "ff8800" and
        /// "FF8800" find the same cached Color. A colour written in a different case never adds a
        /// second entry.
        /// </summary>
        private readonly Dictionary<string, Color> _hexColors = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// No comparer is passed, and a Dictionary with string keys then uses default string
        /// equality, which is ordinal as well.
        /// </summary>
        private readonly Dictionary<string, float> _mapLabelWidths = new();
        internal MapHeroFigure _mapHero;
        private bool _heroOnMap;
        private const float VillageMarkerZoom = 14f;
        /// <summary>
        /// Works with _lastRightClickTime and _lastRightClickAt. Right-clicks at 3.00 and 3.35
        /// seconds are 0.35 apart, inside the 0.4 window, while clicks at 3.00 and 3.45 are not.
        /// </summary>
        private const float DoubleClickSeconds = 0.4f;
        private float _lastRightClickTime;
        private Vector2 _lastRightClickAt;

        internal GUIStyle _tabStyle;

        internal static readonly Dictionary<UiIcon, string> IconArt;
        internal readonly Dictionary<UiIcon, Texture2D> _icons = new();
        internal GUIStyle _iconText, _iconNumber, _iconCaption;

        // The current settlement national resource levels sit in a corner of the map instead
        // of behind the Settlements button. The button is a remembered player choice, so
        // relying on it leaves a player open to entering cold on a plain map.
        private static readonly UiIcon[] ResourceIcons =
        {
            UiIcon.Food, UiIcon.Grain, UiIcon.Gold, UiIcon.Army, UiIcon.Loyalty, UiIcon.Security,
        };
        /// <summary>
        /// Index-aligned with ResourceIcons, so element i of the values, details and warnings
        /// arrays describes ResourceIcons[i]; index 2, for example, is Gold. All three arrays are
        /// sized from ResourceIcons.Length, which is 6. ResourceIcons is static, so it is filled
        /// before any instance field initializer reads its length.
        /// </summary>
        private readonly string[] _resourceValues = new string[ResourceIcons.Length];
        private readonly string[] _resourceDetails = new string[ResourceIcons.Length];
        private readonly bool[] _resourceWarnings = new bool[ResourceIcons.Length];
        private long _resourceRevision = -1;
        private float _resourceTime;
        private GUIStyle _mapCompass;
        private Vector2 _logScroll;
        internal bool _historyOpen;
        private int _lastLogCount;
        private List<WhatsNew.Release> _whatsNew;
        private Vector2 _whatsNewScroll;
        private bool _whatsNewAsked;

        internal bool _creationAdvancedOpen;
        internal int _creationAdvancedTab;
        internal CampaignSettings _newAdvanced;
        internal TroopNaming _newTroopNaming;
        internal CampaignSettings _newHeroNames;
        private string _heroNameCulture;
        private readonly Dictionary<string, string> _heroNameText = new(StringComparer.Ordinal);
        private Vector2 _heroCultureScroll;
        private GUIStyle _advancedArea;
        private Vector2 _advancedMapScroll, _advancedNameScroll;
        private string _advancedFilter;
        private Dictionary<string, bool> _advancedInstalled;
        private string _advancedNamesKey;
        private Dictionary<string, string> _advancedPatternNames;
        private Dictionary<string, string> _advancedNames;
        private string _advancedFullKey;
        private GUIStyle _advancedLine, _advancedSmallLine;
        /// <summary>
        /// Six StartingSetting group keys in a fixed sequence: terrain, realms, factions, player,
        /// history and map.
        /// </summary>
        private static readonly string[] MapGroupOrder =
        {
            StartingSetting.GroupTerrain, StartingSetting.GroupRealms, StartingSetting.GroupFactions,
            StartingSetting.GroupPlayer, StartingSetting.GroupHistory, StartingSetting.GroupMap,
        };
        private string _startYearText;
    }
}
