/*
 * Holds one part of the Campaign class: a long block of tuning constants and lazily filled system
 * fields, then a thin layer of members that pass each call to a matching feature system
 * (abilities, AI parties, AI armies, allegiance, army merging, barter, caravans, cargo seizure and
 * clan allegiance) and return its answer. These members add no checks of their own, so validation,
 * state changes and results all come from the called system. Most arguments go through unchanged;
 * BarterItemValue is the exception, since it adds the item's count. The only accessor defined here
 * is BarterSystem, which builds its object from this Campaign on first use and keeps it, so every
 * later barter call shares that one instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Combat;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        /// <summary>
        /// The values from here on are compile-time constants. A public const is copied into each
        /// assembly that reads it when that assembly is compiled, so after changing one, rebuild
        /// every dependent assembly as well as this one, or the old value stays in use there.
        /// </summary>
        public const int AiArmyInfluence = 20;
        public const int AiArmyMembers = 5;
        public const double AiArmyCohesionPerDay = 4.0;
        public const int AiArmyGatherDays = 2;
        public const int AiArmyFormIntervalDays = 3;
        public const double AiArmyJoinInfluencePerDay = 0.5;
        public const long TownFiefWorth = 14000;
        public const long CastleFiefWorth = 9000;
        public const int BarterPassageHours = 8;
        /// <summary>
        /// Starts out null and is set only by the BarterSystem property below on its first read;
        /// after that it always holds the same instance.
        /// </summary>
        private BarterSystem _barterSystem;
        public const long CaravanLaunchCapital = 1000;
        public const int CaravanEscortSize = 5;
        public const int CaravanLimit = 2;
        public const double CaravanTradeXpPerDenar = 0.1;
        public const double CaravanTradeXpDailyLimit = 100;
        public const int ClanRecruitmentInfluence = 20;
        public const int ClanAllegianceCooldownDays = 7;
        public const int ClanDefectionIntervalDays = 7;
        public const int ClanDefectionRelation = -40;
        public const double ClanArmyMinimumCohesion = 20;
        public const double ArmyGatherRadius = 1.25;
        public const int ClanCaravanSize = 16;
        public const long ClanCaravanCapital = 1500;
        public const long ClanCaravanReserve = 5000;
        public const long ClanCaravanRichGold = 30000;
        public const int ClanCaravanIntervalDays = 10;
        public const int ClanCaravanLossDays = 20;
        public const string ClanCaravanStream = "clancaravans";
        private ClanCaravansSystem _clanCaravansSystem;
        /// <summary>
        /// Being internal, this message text can only be read inside this assembly, unlike the
        /// public string constants around it.
        /// </summary>
        internal const string ExpiredContractReason = "This contract expired.";
        public const string ConversationStream = "conversations";
        public const int SmallTalkRelation = 1;
        public const double SmallTalkDiplomacyXp = 4;
        public const int CouncilProposalCost = 10;
        public const long CouncilDurationMinutes = 2880;
        public const int CouncilHistoryLimit = 24;
        /// <summary>
        /// Internal and mutable, so any code in this assembly can read or set it directly. It
        /// starts as false, and nothing in this part of the class changes it.
        /// </summary>
        internal bool _processingCouncil;
        /// <summary>
        /// The four crime thresholds rise in order: 30, 60, 90 and the cap of 150.
        /// </summary>
        public const double WantedCrime = 30;
        public const double OutlawCrime = 60;
        public const double HuntedCrime = 90;
        public const double MaxCrime = 150;
        public const double CrimeDecayPerDay = 0.6;
        public const string CrimeStream = "crime";
        public const double CrimeRaid = 18;
        public const double CrimeAttackCivilians = 8;
        public const double CrimePrisonBreak = 25;
        public const double CrimePrisonAlarm = 12;
        public const double CrimeGuardDowned = 3;
        public const double CrimeCaughtSneaking = 6;
        public const double CrimeExecution = 40;
        private AbilitiesSystem _abilitiesSystem;
        private AiSystem _aiSystem;
        private AiArmiesSystem _aiArmiesSystem;
        private AllegianceSystem _allegianceSystem;
        private ArmyMergeSystem _armyMergeSystem;
        private CaravansSystem _caravansSystem;
        private CargoConsequencesSystem _cargoConsequencesSystem;
        private ClanAllegianceSystem _clanAllegianceSystem;
        private ClanArmySystem _clanArmySystem;
        private ClanArmyDynamicsSystem _clanArmyDynamicsSystem;
        private CompanionRecoverySystem _companionRecoverySystem;
        private CompanionsSystem _companionsSystem;
        private ContractsSystem _contractsSystem;
        private ConversationsSystem _conversationsSystem;
        private CouncilSystem _councilSystem;
        private CouncilDiplomacySystem _councilDiplomacySystem;
        private CourtshipSystem _courtshipSystem;
        private CreationLooksSystem _creationLooksSystem;
        private CrimeSystem _crimeSystem;
        private DailySystem _dailySystem;
        private DeveloperSystem _developerSystem;
        private DeveloperDiplomacySystem _developerDiplomacySystem;
        private DiplomacySystem _diplomacySystem;
        private DiplomacyConsequencesSystem _diplomacyConsequencesSystem;
        private DiscoveriesSystem _discoveriesSystem;
        private EconomySystem _economySystem;
        private ElectionsSystem _electionsSystem;
        private EncountersSystem _encountersSystem;
        private EncyclopediaSystem _encyclopediaSystem;
        private EnterprisesSystem _enterprisesSystem;
        private EquipmentSystem _equipmentSystem;
        private EquipmentBattlesSystem _equipmentBattlesSystem;
        private FamiliesSystem _familiesSystem;
        private GovernanceSystem _governanceSystem;
        private GovernorsSystem _governorsSystem;
        private HeroBondsSystem _heroBondsSystem;
        private HeroDevelopmentSystem _heroDevelopmentSystem;
        private HideoutsSystem _hideoutsSystem;
        private HorseLifeSystem _horseLifeSystem;
        private HorseMarketsSystem _horseMarketsSystem;
        private HorsesSystem _horsesSystem;
        private KeepSystem _keepSystem;
        private KingdomArmySystem _kingdomArmySystem;
        private KingdomArmyAiSystem _kingdomArmyAiSystem;
        private KingdomsSystem _kingdomsSystem;
        private LegendsSystem _legendsSystem;
        private MerchantCaravansSystem _merchantCaravansSystem;
        private MilitaryAiSystem _militaryAiSystem;
        private MilitaryBudgetsSystem _militaryBudgetsSystem;
        private MilitaryPartiesSystem _militaryPartiesSystem;
        private MilitaryRecoverySystem _militaryRecoverySystem;
        private MilitaryTransfersSystem _militaryTransfersSystem;
        private MovementSystem _movementSystem;
        private NamedCustodySystem _namedCustodySystem;
        private NotablesSystem _notablesSystem;
        private PactsSystem _pactsSystem;
        private PartyFoodSystem _partyFoodSystem;
        private PartySizesSystem _partySizesSystem;
        private PlayerSystem _playerSystem;
        private PoliciesSystem _policiesSystem;
        private PoliticsSystem _politicsSystem;
        private PrisonerRansomsSystem _prisonerRansomsSystem;
        private PrisonersSystem _prisonersSystem;
        private ProgressionSystem _progressionSystem;
        private QuestChainsSystem _questChainsSystem;
        private QuestsSystem _questsSystem;
        private QuestsLordSystem _questsLordSystem;
        private RaidAiSystem _raidAiSystem;
        private RaidsSystem _raidsSystem;
        private RebellionsSystem _rebellionsSystem;
        private RescuedTroopsSystem _rescuedTroopsSystem;
        private ServiceSystem _serviceSystem;
        private SettlementFoodSystem _settlementFoodSystem;
        private SettlementStatsSystem _settlementStatsSystem;
        private SiegeAiSystem _siegeAiSystem;
        private SiegeBattlesSystem _siegeBattlesSystem;
        private SiegeCaptureSystem _siegeCaptureSystem;
        private SiegeWorksSystem _siegeWorksSystem;
        private SiegesSystem _siegesSystem;
        private SkillTrainingSystem _skillTrainingSystem;
        private SmithingSystem _smithingSystem;
        private SmithingDeveloperSystem _smithingDeveloperSystem;
        private StoryEventsSystem _storyEventsSystem;
        private SuccessionSystem _successionSystem;
        private TutorialSystem _tutorialSystem;
        private TournamentsSystem _tournamentsSystem;
        private ScoutingSystem _scoutingSystem;
        private TownVisitSystem _townVisitSystem;
        private UnderworldSystem _underworldSystem;
        private VillageRecoverySystem _villageRecoverySystem;
        private WanderersSystem _wanderersSystem;
        private WardrobeSystem _wardrobeSystem;
        /// <summary>
        /// These four readonly fields can only be assigned in a constructor or initializer. After
        /// that the reference stays fixed, but the objects they point to can still change.
        /// </summary>
        public readonly ContentDatabase Content;
        public readonly CampaignRules Rules;
        public readonly NavGrid Nav;
        public readonly WorldDef World;
        /// <summary>
        /// Developer limits sit next to the developer-tools message below; each is a plain constant
        /// with no range check in this part of the class.
        /// </summary>
        public const long DeveloperGoldLimit = 1000000000;
        public const int DeveloperTroopLimit = 1000;
        public const double DeveloperFoodLimit = 100000;
        public const double DeveloperRenownLimit = 100000;
        public const int DeveloperSkipLimitHours = 2016;
        /// <summary>
        /// A fixed message stored as a public constant, so callers get the same text wherever it
        /// appears.
        /// </summary>
        public const string DeveloperToolsOffReason = "Developer tools were not enabled when this campaign was created.";
        public const int DiplomacyTruceDays = 7;
        public const long PeacePayment = 1000;
        public const int DiplomacyAiIntervalDays = 7;
        public const int DiplomacyMinWarDays = 21;
        public const int DiplomacyMinPeaceDays = 14;
        public const string DiscoveryStream = "discoveries";
        public const double SiteReach = 1.6;
        public const int MarketStockLimit = 500;
        public const long MarketGoldLimit = 5000;
        public const double BaseBuyMarkup = 1.1;
        public const double BaseSellMarkdown = 0.8;
        public const double TradeBuyReduction = 0.08;
        public const double TradeSellIncrease = 0.12;
        public const double MarketTradeXpPerDenar = 0.1;
        public const double MarketTradeXpDailyLimit = 100;
        public const int MaxEncyclopediaBookmarks = 60;
        public const long WorkshopRecharterFee = 250;
        public const string FamilyStream = "families";
        private FamilyLawSystem _familyLawSystem;
        public const int GarrisonTrainingXp = 5;
        public const int GarrisonRecruitPartyMin = 5;
        public const int GarrisonGuardPartyLimit = 2;
        public const int GarrisonGuardMin = 5;
        public const double GarrisonPrisonerSlowness = 2;
        public const double GarrisonFieldPay = 1.5;
        private GarrisonsSystem _garrisonsSystem;
        public const string GranaryProject = "project.granary";
        public const string WatchtowerProject = "project.watchtower";
        public const string WallsProject = "project.walls";
        public const int WallsProjectDays = 10;
        public const int SettlementProjectDays = 3;
        public const int SettlementProjectMaxLevel = 3;
        public const double GovernorTaxBonus = 0.1;
        public const double GovernorDailyLoyaltyBonus = 0.5;
        public const string HeroBondsStream = "herobonds";
        public const int MemoryLimit = 6;
        public const int GiftCooldownDays = 14;
        public const int FavourCooldownDays = 20;
        public const int LessonCooldownDays = 10;
        public const int FavourRelation = 15;
        public const int LessonRelation = 10;
        public const int LessonXp = 60;
        public const int CompanionGiftCost = 100;
        public const int RequestDays = 60;
        public const int ApprovalWarn = -60;
        public const int ApprovalLeave = -80;
        public const int MaximumSkillFocus = 5;
        public const long HeroRetrainingCost = 500;
        public const int MaximumBonusFocus = 100;
        public const double HideoutReach = 2;
        /// <summary>
        /// The minimum (12) is below the maximum (22) here, and the same ordering holds for the
        /// resettle days just below it (28 and 42).
        /// </summary>
        public const int HideoutGangMin = 12;
        public const int HideoutGangMax = 22;
        public const int HideoutResettleMinDays = 28;
        public const int HideoutResettleMaxDays = 42;
        public const double LegendChiefChance = 0.55;
        public const int KingdomArmyGuestLimit = 3;
        public const int ClanArmyMemberLimit = 5;
        public const int KingdomArmyCallInfluence = 20;
        public const int KingdomArmyDailyInfluence = 2;
        public const int KingdomArmyServiceDays = 7;
        public const int ArmyRallyInfluence = 10;
        public const int ArmyRallyCohesion = 20;
        public const long KingdomFoundingCost = 1000;
        public const int KingdomFoundingRenown = 200;
        public const int EnclaveRestockDays = 14;
        public const int EnclaveStockMax = 3;
        public const double LegendQuestChance = 0.2;
        public const int LordRemountDays = 14;
        public const double LordHorseRetireAge = 18;
        public const string LordHorsesStream = "lordhorses";
        private LordHorsesSystem _lordHorsesSystem;
        public const int MerchantCaravanSize = 30;
        public const long MerchantCaravanCapital = 2000;
        public const int MerchantCaravanReplacementDays = 14;
        public const int MerchantCaravanBatch = 20;
        public const int MilitaryRecruitDailyLimit = 3;
        public const int MilitaryRecruitTargetLimit = 1000;
        public const int MilitaryPartyLimit = 2;
        public const int MilitaryEscortSize = 10;
        public const double MilitaryLaunchFood = 2;
        public const string ModSceneHostMap = "00_simulation_day";
        /// <summary>
        /// Static, so one delegate is shared by every Campaign instance in the process. It stays
        /// null until some code assigns it, and invoking it while null throws a
        /// NullReferenceException.
        /// </summary>
        public static Func<string, bool> BattleSceneAvailable;
        public const int AllianceDays = 84;
        public const int TradeAgreementDays = 84;
        public const int TributeDays = 28;
        public const int MaxAlliances = 2;
        public const int CallToWarAnswerDays = 5;
        public const int CallToWarRepeatDays = 14;
        public const int TributeMissedLimit = 3;
        public const double TradeAgreementProsperity = 0.2;
        public const int PactAiIntervalDays = 7;
        public const int AiLordBaseSize = 20;
        public const int AiLordSizePerTier = 15;
        public const int AiClanLeaderBonus = 10;
        public const int AiRulerBonus = 25;
        public const int AiSizePerFief = 5;
        public const int AiMaximumFiefBonus = 4;
        public const double AiPeaceRecruitShare = 0.6;
        private PerksSystem _perksSystem;
        public const double WeaponSkillDamageBonus = 0.15;
        internal const string PerkRandomStream = "perks";
        public const int PersuasionRecruitBarDays = 10;
        public const int PersuasionFreeBarDays = 7;
        public const int RecruitPersuadedDays = 3;
        public const double PersuasionSkillXp = 6;
        private PersuasionSystem _persuasionSystem;
        public const double MeetingRange = 1;
        /// <summary>
        /// The em dash is part of the literal, so any comparison against this message has to match
        /// that exact character.
        /// </summary>
        public const string IronmanMustFightReason = "Ironman: you've started this battle, so it has to be settled — fight, auto-resolve or surrender.";
        public const int LawFirstProposalDays = 10;
        public const int LawProposalIntervalDays = 7;
        public const double LawProposalInterest = 1.5;
        public const int TrialByJuryInfluence = 30;
        public const double DebasementGoldPerFief = 20;
        public const double ForeignRuleLoyalty = -0.75;
        public const double PoliticalInfluenceLimit = 1000;
        public const long NamedHeroRansomPrice = 300;
        public const int MaximumHeroLevel = 50;
        public const int MaximumHeroSkill = 300;
        public const double HeroHealthPerLevel = 0.02;
        private QuestDelegationSystem _questDelegationSystem;
        public const int MaxActiveQuests = 4;
        public const int QuestHistoryKept = 40;
        public const string QuestStream = "quests";
        public const int QuestFailureRelation = 3;
        public const double EscortSpeedFactor = 0.85;
        public const int RaidBaseMinutes = 360;
        public const int RaidMinimumCombatants = 5;
        public const double RebellionLoyalty = 25;
        public const double UnrestToRise = 7;
        public const double UnrestCap = 30;
        public const double RebellionChancePerDay = 0.35;
        public const int RebelsJoinKingdomDays = 30;
        public const int RebelsRecognisedDays = 60;
        public const string RebellionStream = "rebellions";
        public const double ScoutSpeed = 7;
        public const long MercenaryRetainer = 50;
        public const int MercenaryTermDays = 7;
        public const int VassalRenown = 100;
        public const int MaxQueuedProjects = 3;
        public const int GarrisonRecruitsPerDay = 4;
        public const double GovernorFoodDays = 10;
        public const double ReliefDenarsPerHardship = 4;
        /// <summary>
        /// The hardship bands rise evenly in steps of 25 (25, 50, 75), while the daily rise of 5 is
        /// larger than the daily ease of 3.
        /// </summary>
        public const double HardshipStrained = 25;
        public const double HardshipSuffering = 50;
        public const double HardshipDesperate = 75;
        public const double HardshipRisePerDay = 5;
        public const double HardshipEasePerDay = 3;
        public const double RiotLoyalty = 50;
        public const double RiotChancePerDay = 0.2;
        public const int RiotIntervalDays = 7;
        public const string HardshipStream = "hardship";
        private SettlementBudgetsSystem _settlementBudgetsSystem;
        public const double TownOpeningFood = 450;
        public const double CastleOpeningFood = 200;
        public const double VillageOpeningFood = 120;
        public const double VillageFoodCapacity = 200;
        public const double VillageSubsistenceFood = 6;
        public const double TownFieldFood = 4;
        public const double CastleFieldFood = 2;
        public const double TownFoodCapacity = 600;
        public const double GranaryFoodCapacity = 120;
        public const double CastleFoodCapacity = 300;
        public const double TownCivilianFood = 3;
        public const double TownCivilianProsperity = 900;
        public const double CastleCivilianFood = 1;
        public const double StarvationProsperityLoss = 10;
        public const double BesiegedProsperityLoss = 2;
        public const double RaidedVillageProsperityLoss = 2;
        public const double VillageTradeProsperity = 0.25;
        /// <summary>
        /// Each floor sits below its ceiling: prosperity runs from 100 to 10000 and hearths from
        /// 100 to 2000.
        /// </summary>
        public const double ProsperityFloor = 100;
        public const double ProsperityCeiling = 10000;
        public const double HearthFloor = 100;
        public const double HearthCeiling = 2000;
        public const double TownProsperityPerMilitia = 10;
        public const double CastleProsperityPerMilitia = 9;
        public const double VillageHearthsPerMilitia = 40;
        /// <summary>
        /// The minimum wall level is 1, not 0, and the maximum is 3, matching
        /// SettlementProjectMaxLevel above.
        /// </summary>
        public const int MinimumWallLevel = 1;
        public const int MaximumWallLevel = 3;
        public const double AiSiegeFoodDays = 5;
        public const double AiSiegeAdvantage = 1.35;
        public const double AiArmySiegeAdvantage = 1.25;
        public const int SiegePreparationMinutes = 360;
        public const int SiegeMinimumCombatants = 5;
        private SiegeSortiesSystem _siegeSortiesSystem;
        public const double AthleticsXpPerDistance = 3;
        public const double AthleticsDailyLimit = 60;
        public const double WeaponXpPerBattle = 10;
        public const double WeaponXpPerEnemyTier = 2;
        public const double WeaponXpBattleCap = 60;
        public const double AthleticsXpPerBattle = 8;
        public const double AthleticsXpPerEnemyTier = 1;
        public const double AthleticsXpBattleCap = 40;
        public const double WeaponXpPerKillTier = 12;
        public const double WeaponXpPerDamage = 0.05;
        public const double CreditXpBattleCap = 400;
        public const double RogueryXpSneak = 20;
        public const double RogueryXpPrisonBreak = 60;
        public const double RogueryXpMission = 40;
        public const double RogueryXpRaid = 40;
        public const double RogueryXpPerPrisonerSold = 2;
        public const double RogueryXpSaleCap = 60;
        public const double CharmXpPerRelation = 6;
        public const double CharmDailyLimit = 80;
        public const double EngineeringXpPerBuildHour = 5;
        public const double EngineeringXpPerEngine = 40;
        public const double DiplomacyXpProposal = 50;
        public const double DiplomacyXpBallot = 20;
        public const double DiplomacyXpPerBallotInfluence = 0.5;
        public const double DiplomacyXpWar = 60;
        public const double DiplomacyXpPeace = 80;
        public const double DiplomacyXpService = 40;
        public const double DiplomacyXpKingdom = 100;
        public const double DiplomacyXpHeroRansom = 40;
        public const double DiplomacyXpPerRansomedTroop = 2;
        public const double DiplomacyXpRansomCap = 40;
        public const int DeveloperMaterialBatch = 10;
        public const string StoryEventStream = "events.story";
        public const int EventGapMinDays = 10;
        public const int EventGapMaxDays = 18;
        public const int EventCooldownDays = 120;
        public const int EventHistoryKept = 40;
        public const int AftermathMinutes = 360;
        public const int PlayerFighterId = 1;
        internal const string TournamentStream = "tournaments";
        public const int TownVisitNobles = 6;
        public const int TownVisitCompanions = 3;
        public const int AlleysPerTown = 3;
        public const int VillageRecoveryPerDay = 20;
        public const int VillageAidRepair = 25;
        public const int VillageAidTimber = 3;
        public const int VillageAidTools = 1;
        public const int VillageAidTrust = 3;
        public const int VillageRaidTrustCooldownDays = 7;
        public const double VillagerReplacementChance = 0.14285714285714285;
        public const string WandererStream = "wanderers";

        /// <summary>
        /// Takes no arguments and returns nothing, so anything it does happens inside
        /// AbilitiesSystem.EnsureAbilityFields.
        /// </summary>
        public void EnsureAbilityFields()
        {
            AbilitiesSystem.EnsureAbilityFields();
        }

        /// <summary>
        /// Looks up an ability by id through AbilitiesSystem. What comes back for an unknown, null
        /// or duplicated id is decided there, not here.
        /// </summary>
        public AbilityDef Ability(string id)
        {
            return AbilitiesSystem.Ability(id);
        }

        /// <summary>
        /// Read from AbilitiesSystem again on each access, because this getter keeps no copy of the
        /// sequence. A caller that enumerates it twice with an import in between gets whatever the
        /// system holds at each moment.
        /// </summary>
        public IEnumerable<AbilityDef> KnownAbilities
        {
            get { return AbilitiesSystem.KnownAbilities; }
        }

        public string AbilityName(string id)
        {
            return AbilitiesSystem.AbilityName(id);
        }

        /// <summary>
        /// Passes the incoming sequence straight on and returns the system's integer. This wrapper
        /// does not check the sequence for null, empty or repeated entries.
        /// </summary>
        public int ImportAbilities(IEnumerable<AbilityDef> abilities)
        {
            return AbilitiesSystem.ImportAbilities(abilities);
        }

        /// <summary>
        /// HeroKnowsAbility and AbilityActive are two separate questions, both answered by
        /// AbilitiesSystem. Both take a Hero object, while the reason and toggle methods further
        /// down take hero ids as strings.
        /// </summary>
        public bool HeroKnowsAbility(Hero hero, string abilityId)
        {
            return AbilitiesSystem.HeroKnowsAbility(hero, abilityId);
        }

        public bool AbilityActive(Hero hero, string abilityId)
        {
            return AbilitiesSystem.AbilityActive(hero, abilityId);
        }

        public int ActiveAbilityCount(Hero hero)
        {
            return AbilitiesSystem.ActiveAbilityCount(hero);
        }

        /// <summary>
        /// Returns nothing, so the caller gets no success or failure signal from this wrapper. The
        /// reason-and-command methods below return text and a CommandResult instead.
        /// </summary>
        public void LearnAbility(Hero hero, string abilityId)
        {
            AbilitiesSystem.LearnAbility(hero, abilityId);
        }

        public string AbilityHeroReason(string heroId)
        {
            return AbilitiesSystem.AbilityHeroReason(heroId);
        }

        /// <summary>
        /// Takes the same heroId, abilityId and on arguments as SetAbilityActive, which lets a
        /// caller read the reason text before issuing the command.
        /// </summary>
        public string AbilityToggleReason(string heroId, string abilityId, bool on)
        {
            return AbilitiesSystem.AbilityToggleReason(heroId, abilityId, on);
        }

        public CommandResult SetAbilityActive(string heroId, string abilityId, bool on)
        {
            return AbilitiesSystem.SetAbilityActive(heroId, abilityId, on);
        }

        /// <summary>
        /// Internal, so only code in this assembly can trigger the AI pass. It returns nothing; any
        /// effect lands in state that AiSystem changes.
        /// </summary>
        internal void RunAi()
        {
            AiSystem.RunAi();
        }

        /// <summary>
        /// The options list is a reference type, so AiSystem works on the caller's own list object,
        /// and anything it adds stays visible to the caller afterwards. The hostiles tuples and the
        /// canEngage flag are passed as they are.
        /// </summary>
        internal void AddFleeOrFight(Party p, double myStrength, List<(Party, double, double)> hostiles, List<AiOption> options, bool canEngage)
        {
            AiSystem.AddFleeOrFight(p, myStrength, hostiles, options, canEngage);
        }

        /// <summary>
        /// The party and its anchor point go straight to AiSystem.PatrolNear; this wrapper does no
        /// distance or null checks.
        /// </summary>
        internal void PatrolNear(Party p, Vec2 anchor)
        {
            AiSystem.PatrolNear(p, anchor);
        }

        /// <summary>
        /// Forwards the party and settlement pair to AiSystem, unchanged, at the point this method
        /// is called.
        /// </summary>
        internal void OnAiEnteredSettlement(Party p, Settlement s)
        {
            AiSystem.OnAiEnteredSettlement(p, s);
        }

        #region AI Kingdom Armies
        /// <summary>
        /// Same shape as EnsureAbilityFields, but for AI army state held by AiArmiesSystem.
        /// </summary>
        public void EnsureKingdomArmyFields()
        {
            AiArmiesSystem.EnsureKingdomArmyFields();
        }

        /// <summary>
        /// Returns the List that AiArmiesSystem.AiArmies gives back. Whether callers can change the
        /// system's own list through it depends on that property.
        /// </summary>
        public List<AiArmy> AiArmies
        {
            get { return AiArmiesSystem.AiArmies; }
        }

        /// <summary>
        /// Maps a party to its AI army through AiArmiesSystem. What is returned for a party outside
        /// every army is decided there.
        /// </summary>
        public AiArmy AiArmyOf(Party p)
        {
            return AiArmiesSystem.AiArmyOf(p);
        }

        /// <summary>
        /// Written on one line but, like the other members, a pure pass-through to AiArmiesSystem.
        /// </summary>
        public AiArmy PlayerAiArmy { get { return AiArmiesSystem.PlayerAiArmy; } }

        /// <summary>
        /// Takes both the marching party and a leader party. PlayerMarchesWith below takes only one
        /// party, so the other side of that check is supplied inside AiArmiesSystem.
        /// </summary>
        internal bool MarchesWithAiArmy(Party p, Party leader)
        {
            return AiArmiesSystem.MarchesWithAiArmy(p, leader);
        }

        internal bool PlayerMarchesWith(Party p) { return AiArmiesSystem.PlayerMarchesWith(p); }

        public double AiArmyStrength(AiArmy army)
        {
            return AiArmiesSystem.AiArmyStrength(army);
        }

        /// <summary>
        /// Internal and returns nothing. How often it runs is set by whatever code calls it, not
        /// here.
        /// </summary>
        internal void DailyKingdomArmies()
        {
            AiArmiesSystem.DailyKingdomArmies();
        }

        /// <summary>
        /// The force flag goes through untouched, and the int returned is
        /// AiArmiesSystem.FormAiArmies's own result.
        /// </summary>
        internal int FormAiArmies(bool force)
        {
            return AiArmiesSystem.FormAiArmies(force);
        }

        /// <summary>
        /// Like AddFleeOrFight, this hands over the caller's options list to be filled in place,
        /// and also returns a bool from AiArmiesSystem.
        /// </summary>
        internal bool AiArmyOptions(Party p, double strength, List<AiOption> options)
        {
            return AiArmiesSystem.AiArmyOptions(p, strength, options);
        }

        /// <summary>
        /// JoinAiArmyReason and JoinAiArmy take the same armyId, so the text check can be shown
        /// before the command runs. LeaveAiArmy takes no id at all.
        /// </summary>
        public string JoinAiArmyReason(string armyId)
        {
            return AiArmiesSystem.JoinAiArmyReason(armyId);
        }

        public CommandResult JoinAiArmy(string armyId)
        {
            return AiArmiesSystem.JoinAiArmy(armyId);
        }

        public CommandResult LeaveAiArmy()
        {
            return AiArmiesSystem.LeaveAiArmy();
        }

        /// <summary>
        /// Internal and returns nothing; keeping the player's party with its army is done entirely
        /// inside AiArmiesSystem.
        /// </summary>
        internal void MaintainPlayerArmyFollow()
        {
            AiArmiesSystem.MaintainPlayerArmyFollow();
        }

        /// <summary>
        /// Takes no arguments, unlike the other reason methods in this group, so it reads
        /// everything it needs from the state held by AiArmiesSystem.
        /// </summary>
        internal string MarchingWithArmyReason()
        {
            return AiArmiesSystem.MarchingWithArmyReason();
        }
        #endregion
        /// <summary>
        /// Returns a double forecast from AllegianceSystem. Nothing here rounds or clamps it.
        /// </summary>
        public double ServiceRetainerForecast()
        {
            return AllegianceSystem.ServiceRetainerForecast();
        }

        /// <summary>
        /// Passes the settlement and ownerClanId straight on. This wrapper does not check that the
        /// clan id exists or differs from the current owner.
        /// </summary>
        public void ChangeSettlementOwner(Settlement settlement, string ownerClanId)
        {
            AllegianceSystem.ChangeSettlementOwner(settlement, ownerClanId);
        }

        /// <summary>
        /// A parameterless notification. Any follow-up work on a change of allegiance happens
        /// inside AllegianceSystem.
        /// </summary>
        public void OnPlayerAllegianceChanged()
        {
            AllegianceSystem.OnPlayerAllegianceChanged();
        }

        /// <summary>
        /// From here down to ShownAsArmy, each member takes one Party and returns a value from
        /// ArmyMergeSystem. UpdateArmyMerges is the only member of this group that returns nothing.
        /// </summary>
        public bool IsMergedIntoArmy(Party p)
        {
            return ArmyMergeSystem.IsMergedIntoArmy(p);
        }

        public Party ArmyHead(Party p)
        {
            return ArmyMergeSystem.ArmyHead(p);
        }

        public IEnumerable<Party> MergedMembers(Party leader)
        {
            return ArmyMergeSystem.MergedMembers(leader);
        }

        public double MapStrength(Party p)
        {
            return ArmyMergeSystem.MapStrength(p);
        }

        public int MapCombatants(Party p)
        {
            return ArmyMergeSystem.MapCombatants(p);
        }

        public bool HiddenOnMap(Party p)
        {
            return ArmyMergeSystem.HiddenOnMap(p);
        }

        public int MapPartyCount(Party p)
        {
            return ArmyMergeSystem.MapPartyCount(p);
        }

        public bool ShownAsArmy(Party p)
        {
            return ArmyMergeSystem.ShownAsArmy(p);
        }

        /// <summary>
        /// Internal, so only code in this assembly can run the merge update through this wrapper.
        /// </summary>
        internal void UpdateArmyMerges()
        {
            ArmyMergeSystem.UpdateArmyMerges();
        }

        /// <summary>
        /// The ?? operator creates a BarterSystem bound to this Campaign only when the field is
        /// still null, stores it and returns it. Every later read skips construction and returns
        /// that stored instance, so all the barter methods below act on one shared object.
        /// </summary>
        internal BarterSystem BarterSystem
        {
            get { return _barterSystem ?? (_barterSystem = new BarterSystem(this)); }
        }

        /// <summary>
        /// Renamed on the way through: BarterReason calls BarterSystem.Reason. The default partyId
        /// is written into each call site at compile time, so changing it here needs callers
        /// recompiled too.
        /// </summary>
        public string BarterReason(BarterKind kind, string heroId, string partyId = "")
        {
            return BarterSystem.Reason(kind, heroId, partyId);
        }

        /// <summary>
        /// Calls BarterSystem.Start with the same kind, heroId and partyId as BarterReason, so a
        /// reason check and a start for one offer use the same arguments.
        /// </summary>
        public BarterSession StartBarter(BarterKind kind, string heroId, string partyId = "")
        {
            return BarterSystem.Start(kind, heroId, partyId);
        }

        /// <summary>
        /// The session and the playerSide flag go through unchanged. Which stock comes back for
        /// each side is decided by BarterSystem.Stock.
        /// </summary>
        public List<BarterItem> BarterStock(BarterSession s, bool playerSide)
        {
            return BarterSystem.Stock(s, playerSide);
        }

        /// <summary>
        /// Calls BarterSystem.SetCount with every argument in the same order, including the
        /// fromPlayer flag and the requested count. Any limit on count is enforced there.
        /// </summary>
        public CommandResult SetBarterCount(BarterSession s, BarterItemKind kind, string id, bool fromPlayer, int count)
        {
            return BarterSystem.SetCount(s, kind, id, fromPlayer, count);
        }

        public BarterEvaluation EvaluateBarter(BarterSession s)
        {
            return BarterSystem.Evaluate(s);
        }

        /// <summary>
        /// Adds item.Count as the third argument. For example, an item with Count 3 becomes
        /// ItemValue(s, item, 3), which prices the whole stack. A null item throws when Count is
        /// read, before BarterSystem is reached.
        /// </summary>
        public long BarterItemValue(BarterSession s, BarterItem item)
        {
            return BarterSystem.ItemValue(s, item, item.Count);
        }

        /// <summary>
        /// BalanceBarter and OfferBarter both take only the session and return a CommandResult from
        /// BarterSystem, using whatever the session holds at the time of the call.
        /// </summary>
        public CommandResult BalanceBarter(BarterSession s)
        {
            return BarterSystem.Balance(s);
        }

        public CommandResult OfferBarter(BarterSession s)
        {
            return BarterSystem.Offer(s);
        }

        /// <summary>
        /// Returns a long worth for the hero, straight from BarterSystem.HeroWorth.
        /// </summary>
        public long HeroWorth(Hero hero)
        {
            return BarterSystem.HeroWorth(hero);
        }

        /// <summary>
        /// Takes no arguments, so the ransom conversation is built entirely from state inside
        /// BarterSystem.
        /// </summary>
        public Conversation StartRansomTalk()
        {
            return BarterSystem.StartRansomTalk();
        }

        /// <summary>
        /// Same shape as the other Ensure methods, here for caravan state kept by CaravansSystem.
        /// </summary>
        public void EnsureCaravanFields()
        {
            CaravansSystem.EnsureCaravanFields();
        }

        public int CaravanTradeSkill(Party p)
        {
            return CaravansSystem.CaravanTradeSkill(p);
        }

        /// <summary>
        /// LaunchCaravanReason and LaunchCaravan take the same companionId and unitId, so the text
        /// check can be made before the command runs.
        /// </summary>
        public string LaunchCaravanReason(string companionId, string unitId)
        {
            return CaravansSystem.LaunchCaravanReason(companionId, unitId);
        }

        public CommandResult LaunchCaravan(string companionId, string unitId)
        {
            return CaravansSystem.LaunchCaravan(companionId, unitId);
        }

        /// <summary>
        /// One reason method, keyed by an action string and an optional amount, stands next to four
        /// separate command methods. Which action strings it accepts is decided in CaravansSystem,
        /// and the default amount of 0 is written into callers at compile time.
        /// </summary>
        public string CaravanActionReason(string id, string action, long amount = 0)
        {
            return CaravansSystem.CaravanActionReason(id, action, amount);
        }

        public CommandResult RecallCaravan(string id)
        {
            return CaravansSystem.RecallCaravan(id);
        }

        /// <summary>
        /// FundCaravan and WithdrawCaravan pass a long amount straight on. This wrapper does not
        /// check its sign or size.
        /// </summary>
        public CommandResult FundCaravan(string id, long amount)
        {
            return CaravansSystem.FundCaravan(id, amount);
        }

        public CommandResult WithdrawCaravan(string id, long amount)
        {
            return CaravansSystem.WithdrawCaravan(id, amount);
        }

        public CommandResult DisbandCaravan(string id)
        {
            return CaravansSystem.DisbandCaravan(id);
        }

        /// <summary>
        /// Returns CaravansSystem's two-int tuple without naming or changing its elements.
        /// </summary>
        public (int, int) CaravanDisbandLosses(string id)
        {
            return CaravansSystem.CaravanDisbandLosses(id);
        }

        /// <summary>
        /// Fills the caller's options list in place, in the same way as AddFleeOrFight, using the
        /// caravan party, its strength and the hostiles list.
        /// </summary>
        internal void CaravanOptions(Party p, double strength, List<(Party, double, double)> hostiles, List<AiOption> options)
        {
            CaravansSystem.CaravanOptions(p, strength, hostiles, options);
        }

        /// <summary>
        /// Public, while ResupplyCaravan below is internal, even though both take a caravan party
        /// and a settlement.
        /// </summary>
        public void CaravanTradeArrival(Party p, Settlement s)
        {
            CaravansSystem.CaravanTradeArrival(p, s);
        }

        internal void ResupplyCaravan(Party p, Settlement s)
        {
            CaravansSystem.ResupplyCaravan(p, s);
        }

        /// <summary>
        /// DailyCaravans and ReconcileCaravans both return nothing and take no arguments; any
        /// effect comes from CaravansSystem.
        /// </summary>
        public void DailyCaravans()
        {
            CaravansSystem.DailyCaravans();
        }

        public void ReconcileCaravans()
        {
            CaravansSystem.ReconcileCaravans();
        }

        /// <summary>
        /// Passes the source and captor parties in that order and returns CargoConsequencesSystem's
        /// string. Swapping the arguments would swap the two roles.
        /// </summary>
        public string SeizeCargo(Party source, Party captor)
        {
            return CargoConsequencesSystem.SeizeCargo(source, captor);
        }

        public void EnsureClanAllegianceFields()
        {
            ClanAllegianceSystem.EnsureClanAllegianceFields();
        }

        /// <summary>
        /// Returns a long from ClanAllegianceSystem for the given clan id. Its unit is not set
        /// here.
        /// </summary>
        public long ClanAllegianceCooldown(string clanId)
        {
            return ClanAllegianceSystem.ClanAllegianceCooldown(clanId);
        }

        public ClanRecruitmentQuote QuoteClanRecruitment(string targetClanId)
        {
            return ClanAllegianceSystem.QuoteClanRecruitment(targetClanId);
        }

        /// <summary>
        /// expectedQuote defaults to null. A caller can pass back the quote it got from
        /// QuoteClanRecruitment; how that quote is used is up to ClanAllegianceSystem.
        /// </summary>
        public CommandResult RecruitClan(string targetClanId, ClanRecruitmentQuote expectedQuote = null)
        {
            return ClanAllegianceSystem.RecruitClan(targetClanId, expectedQuote);
        }

        internal void ClearClanIndependentDiplomacy(string clanId)
        {
            ClanAllegianceSystem.ClearClanIndependentDiplomacy(clanId);
        }

        /// <summary>
        /// The payment default of 0 is written into each call site. All other arguments, including
        /// both former and sponsor ids, go through unchanged.
        /// </summary>
        internal void RecordClanAllegiance(Clan clan, string former, string sponsor, ClanAllegianceChange kind, long payment = 0)
        {
            ClanAllegianceSystem.RecordClanAllegiance(clan, former, sponsor, kind, payment);
        }

        /// <summary>
        /// ClanExpulsionStaleReason and CouncilExpulsionReason take the same clan and kingdom ids.
        /// ApplyCouncilExpulsion takes a KingdomDecision object instead.
        /// </summary>
        public string ClanExpulsionStaleReason(string targetClanId, string kingdomId)
        {
            return ClanAllegianceSystem.ClanExpulsionStaleReason(targetClanId, kingdomId);
        }

        public string CouncilExpulsionReason(string targetClanId, string kingdomId)
        {
            return ClanAllegianceSystem.CouncilExpulsionReason(targetClanId, kingdomId);
        }

        public CommandResult ApplyCouncilExpulsion(KingdomDecision decision)
        {
            return ClanAllegianceSystem.ApplyCouncilExpulsion(decision);
        }

        /// <summary>
        /// The last forwarder in this part of the class, handing the clan id to
        /// ClanAllegianceSystem and returning its text unchanged.
        /// </summary>
        public string ClanDefectionReason(string clanId)
        {
            return ClanAllegianceSystem.ClanDefectionReason(clanId);
        }
    }
}
