/*
 * Gathers the campaign's tuning constants, its private references to the per-topic systems, the
 * readonly world data, and pass-through members for crime, clan army gathering, wardrobe and
 * tournaments. Each pass-through is an expression-bodied member that hands its arguments to the
 * matching member of a system, reached through a capitalized name such as CrimeSystem or
 * WardrobeSystem, and returns that result unchanged. The static pass-throughs call the system type
 * directly, so they need no campaign instance. Most commands that return a CommandResult have a
 * string-returning check beside them that takes the same arguments.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        // ---- Crime -------------------------------------------
        public const double WantedCrime = 30;
        /// <summary>
        /// The three thresholds rise in equal steps of 30 (30, 60, 90), and all of them sit below
        /// MaxCrime at 150. That leaves 60 points above the highest one. These are public const
        /// values, so the compiler copies them into every assembly that reads them. A change here
        /// only reaches those assemblies once they are rebuilt.
        /// </summary>
        public const double OutlawCrime = 60;
        public const double HuntedCrime = 90;
        public const double MaxCrime = 150;
        /// <summary>
        /// Taken as a daily drop, 0.6 brings a rating of 30 down to zero in 50 days. A rating at
        /// the 150 ceiling would need 250 days.
        /// </summary>
        public const double CrimeDecayPerDay = 0.6;
        /// <summary>
        /// Each stream-name string in this class is distinct from the others. The full set is
        /// crime, tournaments, perks, discoveries, events.story, hardship, quests, conversations,
        /// herobonds, families, rebellions, wanderers, lordhorses and clancaravans.
        /// </summary>
        public const string CrimeStream = "crime";

        /// <summary>
        /// The offence amounts run from CrimeGuardDowned at 3 up to CrimeExecution at 40. One
        /// execution (40) alone already passes WantedCrime (30). One raid (18) does not, but two
        /// raid amounts together (36) do.
        /// </summary>
        public const double CrimeRaid = 18;
        public const double CrimeAttackCivilians = 8;
        public const double CrimePrisonBreak = 25;
        public const double CrimePrisonAlarm = 12;
        public const double CrimeGuardDowned = 3;
        public const double CrimeCaughtSneaking = 6;
        public const double CrimeExecution = 40;

        // How close an army member counts as gathered at a rally (map yards).
        public const double ArmyGatherRadius = 1.25;
        public const int PlayerFighterId = 1;
        /// <summary>
        /// This one is internal, so only code in the same assembly can read it, unlike the public
        /// constants around it.
        /// </summary>
        internal const string TournamentStream = "tournaments";

        /// <summary>
        /// None of the members shown in this class reads these underscore fields. The pass-throughs
        /// go through the capitalized names instead.
        /// </summary>
        private FamilyLawSystem _familyLawSystem;

        private PerksSystem _perksSystem;

        /// <summary>
        /// As a fraction, 0.15 is a 15 percent bonus.
        /// </summary>
        public const double WeaponSkillDamageBonus = 0.15;

        internal const string PerkRandomStream = "perks";

        private PersuasionSystem _persuasionSystem;

        private ClanCaravansSystem _clanCaravansSystem;

        // How close a hero has to come to count as reached (map yards).
        public const double MeetingRange = 1.0;
        public const string IronmanMustFightReason =
            "Ironman: you've started this battle, so it has to be settled — fight, auto-resolve or surrender.";

        /// <summary>
        /// Because the value is below 1, using it as a multiplier lowers speed. For example, 0.85 ×
        /// 4 gives 3.4.
        /// </summary>
        public const double EscortSpeedFactor = 0.85;

        /// <summary>
        /// These are head counts, not chances: 6 nobles plus 3 companions makes 9 in total.
        /// </summary>
        public const int TownVisitNobles = 6;
        public const int TownVisitCompanions = 3;

        /// <summary>
        /// This constant is internal, like TournamentStream, so it is visible only inside this
        /// assembly.
        /// </summary>
        internal const string ExpiredContractReason = "This contract expired.";

        // ---- Raids --------------------------------
        public const int RaidBaseMinutes = 360;
        /// <summary>
        /// RaidBaseMinutes is 360 minutes, which is six hours. That equals both AftermathMinutes
        /// and SiegePreparationMinutes. Raids and sieges also share the same minimum of 5
        /// combatants.
        /// </summary>
        public const int RaidMinimumCombatants = 5;

        private CutScenesSystem _cutScenesSystem;

        // ---- The player's enterprises -------------------------
        public const long CaravanLaunchCapital = 1000;
        /// <summary>
        /// Gold amounts in this class, such as CaravanLaunchCapital, are typed long, while head
        /// counts like this one are int.
        /// </summary>
        public const int CaravanEscortSize = 5;
        public const int CaravanLimit = 2;
        /// <summary>
        /// At 0.1 XP per denar, the daily limit of 100 is reached at 1000 denars in one day. That
        /// amount equals CaravanLaunchCapital. The market pair MarketTradeXpPerDenar and
        /// MarketTradeXpDailyLimit use the same 0.1 and 100.
        /// </summary>
        public const double CaravanTradeXpPerDenar = 0.1;
        public const double CaravanTradeXpDailyLimit = 100;

        private CaravansSystem _caravansSystem;

        private CargoConsequencesSystem _cargoConsequencesSystem;

        // ---- Hideouts, ransoms and tribute -------------------------
        public const double HideoutReach = 2;
        /// <summary>
        /// The gang bounds run from 12 to 22. The resettle bounds run from 28 to 42 days, which is
        /// four to six weeks. Each min stays at or below its max.
        /// </summary>
        public const int HideoutGangMin = 12;
        public const int HideoutGangMax = 22;
        public const int HideoutResettleMinDays = 28;
        public const int HideoutResettleMaxDays = 42;
        /// <summary>
        /// This is a probability between 0 and 1, like the other Chance constants here.
        /// </summary>
        public const double LegendChiefChance = 0.55;
        public const long NamedHeroRansomPrice = 300;
        /// <summary>
        /// A town is worth 14000 and a castle 9000, so a town is worth 5000 more.
        /// </summary>
        public const long TownFiefWorth = 14000;
        public const long CastleFiefWorth = 9000;
        public const int BarterPassageHours = 8;
        public const int TributePartyDays = 7;
        public const int TributeClanDays = 2;
        /// <summary>
        /// The value is negative, so it lowers relation rather than raising it.
        /// </summary>
        public const int TributeRelation = -10;
        public const double TributeClanShare = 0.1;
        /// <summary>
        /// TributeShare at 0.6 is six times TributeClanShare at 0.1.
        /// </summary>
        public const double TributeShare = 0.6;
        /// <summary>
        /// Read as a base plus a per-troop amount, a chest for 20 troops would come to 1500 + 20 ×
        /// 50 = 2500.
        /// </summary>
        public const long TributeChestBase = 1500;
        public const long TributeChestPerTroop = 50;

        private BarterSystem _barterSystem;

        // The skill credits.
        public const double AthleticsXpPerDistance = 3;
        public const double AthleticsDailyLimit = 60;
        /// <summary>
        /// Read as a base plus a per-tier amount, a battle against tier-3 enemies gives 10 + 3 × 2
        /// = 16 weapon XP. That is well under the cap of 60, which a base of 10 only meets at tier
        /// 25.
        /// </summary>
        public const double WeaponXpPerBattle = 10;
        public const double WeaponXpPerEnemyTier = 2;
        public const double WeaponXpBattleCap = 60;
        public const double AthleticsXpPerBattle = 8;
        public const double AthleticsXpPerEnemyTier = 1;
        public const double AthleticsXpBattleCap = 40;
        /// <summary>
        /// The d suffix marks a double literal; it has the same value as 12 written without it.
        /// </summary>
        public const double WeaponXpPerKillTier = 12d;
        public const double WeaponXpPerDamage = 0.05d;
        /// <summary>
        /// At 400, this cap is far above the weapon cap (60) and the athletics cap (40).
        /// </summary>
        public const double CreditXpBattleCap = 400;
        public const double RogueryXpSneak = 20;
        public const double RogueryXpPrisonBreak = 60;
        public const double RogueryXpMission = 40;
        public const double RogueryXpRaid = 40;
        /// <summary>
        /// At 2 XP per prisoner sold, the sale cap of 60 is reached at 30 prisoners.
        /// </summary>
        public const double RogueryXpPerPrisonerSold = 2;
        public const double RogueryXpSaleCap = 60;
        public const double CharmXpPerRelation = 6;
        public const double CharmDailyLimit = 80;
        public const double EngineeringXpPerBuildHour = 5d;
        public const double EngineeringXpPerEngine = 40d;
        public const double DiplomacyXpProposal = 50;
        public const double DiplomacyXpBallot = 20;
        public const double DiplomacyXpPerBallotInfluence = 0.5;
        public const double DiplomacyXpWar = 60;
        public const double DiplomacyXpPeace = 80;
        public const double DiplomacyXpService = 40;
        public const double DiplomacyXpKingdom = 100;
        public const double DiplomacyXpHeroRansom = 40;
        /// <summary>
        /// At 2 XP per ransomed troop, the ransom cap of 40 is reached at 20 troops.
        /// </summary>
        public const double DiplomacyXpPerRansomedTroop = 2;
        public const double DiplomacyXpRansomCap = 40;

        /// <summary>
        /// Project ids are plain strings that share the "project." prefix. A typo in one would no
        /// longer match the others at compile time.
        /// </summary>
        public const string GranaryProject = "project.granary";
        public const string WatchtowerProject = "project.watchtower";
        public const string WallsProject = "project.walls";
        /// <summary>
        /// A walls project at 10 days takes more than three times the standard
        /// SettlementProjectDays of 3.
        /// </summary>
        public const int WallsProjectDays = 10;
        public const int SettlementProjectDays = 3;
        /// <summary>
        /// This cap of 3 equals MaximumWallLevel.
        /// </summary>
        public const int SettlementProjectMaxLevel = 3;

        private EconomySystem _economySystem;

        public const int DeveloperMaterialBatch = 10;

        public const int AlleysPerTown = 3;

        public const int DiplomacyTruceDays = 7;
        /// <summary>
        /// The L suffix makes the literal a long, which matches the other gold constants.
        /// </summary>
        public const long PeacePayment = 1000L;
        public const int DiplomacyAiIntervalDays = 7;
        /// <summary>
        /// The minimum war of 21 days is longer than the minimum peace of 14 days. Both are longer
        /// than the 7-day truce.
        /// </summary>
        public const int DiplomacyMinWarDays = 21;
        public const int DiplomacyMinPeaceDays = 14;

        private StoryEventsSystem _storyEventsSystem;

        // ---- Fiefs and food flows -------------------------------
        public const double TownFieldFood = 4;
        public const double CastleFieldFood = 2;
        /// <summary>
        /// The granary's 120 would bring a town to 720 if it is added on top of the 600 base.
        /// </summary>
        public const double TownFoodCapacity = 600;
        public const double GranaryFoodCapacity = 120;
        public const double CastleFoodCapacity = 300;
        /// <summary>
        /// Opening stocks sit below their capacities. Towns start at 450 of 600 (75 percent),
        /// castles at 200 of 300, and villages at 120 of 200 (60 percent).
        /// </summary>
        public const double TownOpeningFood = 450;
        public const double CastleOpeningFood = 200;
        public const double VillageOpeningFood = 120;
        public const double VillageFoodCapacity = 200;
        /// <summary>
        /// At 6 a day, a village that starts with 120 food would use it all up in 20 days.
        /// </summary>
        public const double VillageSubsistenceFood = 6;

        public const double TownCivilianFood = 3;
        /// <summary>
        /// Towns use 3 food against a castle's 1.
        /// </summary>
        public const double TownCivilianProsperity = 900;
        public const double CastleCivilianFood = 1;

        /// <summary>
        /// A starvation loss of 10 is five times the siege and raid losses of 2.
        /// </summary>
        public const double StarvationProsperityLoss = 10;
        public const double BesiegedProsperityLoss = 2;
        public const double RaidedVillageProsperityLoss = 2;
        public const double VillageTradeProsperity = 0.25;
        /// <summary>
        /// Prosperity spans 100 to 10000, and hearths span 100 to 2000. Both ranges share the floor
        /// of 100.
        /// </summary>
        public const double ProsperityFloor = 100;
        public const double ProsperityCeiling = 10000;
        public const double HearthFloor = 100;
        public const double HearthCeiling = 2000;

        /// <summary>
        /// Towns get 10 and castles 9 prosperity per militia. Villages count 40 hearths per
        /// militia.
        /// </summary>
        public const double TownProsperityPerMilitia = 10;
        public const double CastleProsperityPerMilitia = 9;
        public const double VillageHearthsPerMilitia = 40;

        // ---- Walls ---------
        public const int MinimumWallLevel = 1;
        /// <summary>
        /// Walls span levels 1 to 3 inclusive.
        /// </summary>
        public const int MaximumWallLevel = 3;

        public const string DiscoveryStream = "discoveries";

        private SuccessionSystem _successionSystem;

        private KeepSystem _keepSystem;

        private CompanionsSystem _companionsSystem;

        /// <summary>
        /// In map yards, MeetingRange is 1.0, SiteReach is 1.6, HideoutReach is 2 and
        /// ArmyGatherRadius is 1.25.
        /// </summary>
        public const double SiteReach = 1.6;

        /// <summary>
        /// The daily limit of 3 is tiny next to the target limit of 1000.
        /// </summary>
        public const int MilitaryRecruitDailyLimit = 3;
        public const int MilitaryRecruitTargetLimit = 1000;

        /// <summary>
        /// The share is a fraction, so 0.25 is one quarter.
        /// </summary>
        public const double MaxCultureShare = 0.25;
        public const int CultureShareDays = 60;
        /// <summary>
        /// Read as a base plus a per-tier amount, a culture change at tier 2 would cost 5000 + 2 ×
        /// 2500 = 10000.
        /// </summary>
        public const long CultureChangeBase = 5000;
        public const long CultureChangePerTier = 2500;

        public const double ScoutSpeed = 7;

        private HorseLifeSystem _horseLifeSystem;

        /// <summary>
        /// AidGratitude is an int, while AidRaidShare below is a fraction.
        /// </summary>
        public const int AidGratitude = 5;

        public const double AidRaidShare = 0.5;

        private GovernorsSystem _governorsSystem;

        // ---- Governance ------------------------------------------
        public const double GovernorTaxBonus = 0.1;
        /// <summary>
        /// GovernorTaxBonus of 0.1 is ten percent. Loyalty is 0.5 a day, so ten days add 5.
        /// </summary>
        public const double GovernorDailyLoyaltyBonus = 0.5;

        private QuestsSystem _questsSystem;

        // ---- Random story events ---------------------------------
        public const string StoryEventStream = "events.story";
        /// <summary>
        /// The gap between events runs from 10 to 18 days. The cooldown of 120 days is far longer
        /// than any gap.
        /// </summary>
        public const int EventGapMinDays = 10;
        public const int EventGapMaxDays = 18;
        public const int EventCooldownDays = 120;
        public const int EventHistoryKept = 40;
        /// <summary>
        /// 6 * 60 is worked out at compile time to 360.
        /// </summary>
        public const int AftermathMinutes = 6 * 60;

        private QuestDelegationSystem _questDelegationSystem;

        private SiegeSortiesSystem _siegeSortiesSystem;

        public const int SiegePreparationMinutes = 360;
        public const int SiegeMinimumCombatants = 5;
        /// <summary>
        /// The retainer is a long and the term is counted in days.
        /// </summary>
        public const long MercenaryRetainer = 50;
        public const int MercenaryTermDays = 7;
        public const int VassalRenown = 100;
        /// <summary>
        /// At most 3 projects can be queued, which matches SettlementProjectMaxLevel.
        /// </summary>
        public const int MaxQueuedProjects = 3;
        public const int GarrisonRecruitsPerDay = 4;
        /// <summary>
        /// GovernorFoodDays is a double, so fractional days are allowed.
        /// </summary>
        public const double GovernorFoodDays = 10;

        // ---- Hardship and riots ---------------------------------
        public const double ReliefDenarsPerHardship = 4;
        /// <summary>
        /// The hardship bands rise in steps of 25 (25, 50, 75). Read as daily rates, climbing from
        /// 0 to the first band at 5 a day takes 5 days. Falling back from 25 at 3 a day takes just
        /// over 8 days.
        /// </summary>
        public const double HardshipStrained = 25;
        public const double HardshipSuffering = 50;
        public const double HardshipDesperate = 75;
        public const double HardshipRisePerDay = 5;
        public const double HardshipEasePerDay = 3;
        /// <summary>
        /// The riot line at loyalty 50 is twice the rebellion line of 25.
        /// </summary>
        public const double RiotLoyalty = 50;
        /// <summary>
        /// This is a daily probability; 0.2 is one in five.
        /// </summary>
        public const double RiotChancePerDay = 0.2;
        public const int RiotIntervalDays = 7;
        public const string HardshipStream = "hardship";

        private ServiceSystem _serviceSystem;

        /// <summary>
        /// A defection relation of -40 is negative, like ApprovalWarn and ApprovalLeave.
        /// </summary>
        public const int ClanRecruitmentInfluence = 20;
        public const int ClanAllegianceCooldownDays = 7;
        public const int ClanDefectionIntervalDays = 7;
        public const int ClanDefectionRelation = -40;

        /// <summary>
        /// NoticeStep is a fraction, like the other fractional steps here.
        /// </summary>
        public const double RenownNoticeStep = 0.5;
        /// <summary>
        /// These int fields start at 0 on a new Campaign, as C# sets int fields to zero by default.
        /// </summary>
        private int _renownPartySeen;
        private int _renownCompanionsSeen;

        /// <summary>
        /// Read as a base plus a per-tier amount, a tier-3 lord starts from 20 + 3 × 15 = 65. That
        /// is before any clan leader, ruler or fief bonus.
        /// </summary>
        public const int AiLordBaseSize = 20;
        public const int AiLordSizePerTier = 15;
        public const int AiClanLeaderBonus = 10;
        public const int AiRulerBonus = 25;
        public const int AiSizePerFief = 5;
        public const int AiMaximumFiefBonus = 4;
        /// <summary>
        /// 0.6 is a fraction: 60 percent.
        /// </summary>
        public const double AiPeaceRecruitShare = 0.6;

        /// <summary>
        /// MaxActiveQuests at 4 is much smaller than the 40 quests kept in history.
        /// </summary>
        public const int MaxActiveQuests = 4;
        public const int QuestHistoryKept = 40;
        public const string QuestStream = "quests";
        public const int QuestFailureRelation = 3;

        public const int LawFirstProposalDays = 10;
        public const int LawProposalIntervalDays = 7;
        /// <summary>
        /// A value of 1.5 is above 1, so it works as a factor rather than a share.
        /// </summary>
        public const double LawProposalInterest = 1.5;
        public const int TrialByJuryInfluence = 30;
        public const double DebasementGoldPerFief = 20;
        /// <summary>
        /// The value is negative, so it reduces loyalty.
        /// </summary>
        public const double ForeignRuleLoyalty = -0.75;

        public const string ConversationStream = "conversations";
        public const int SmallTalkRelation = 1;
        /// <summary>
        /// This is a double, unlike the int relation above it.
        /// </summary>
        public const double SmallTalkDiplomacyXp = 4;

        public const int MaxEncyclopediaBookmarks = 60;

        private GarrisonsSystem _garrisonsSystem;

        public const int MarketStockLimit = 500;
        public const long MarketGoldLimit = 5000;
        /// <summary>
        /// Taken as straight changes to the two factors, the trade adjustments give 1.10 − 0.08 =
        /// 1.02 and 0.80 + 0.12 = 0.92. Buying stays dearer than selling even at full adjustment.
        /// For an item worth 100, that means 102 against 92.
        /// </summary>
        public const double BaseBuyMarkup = 1.10;
        public const double BaseSellMarkdown = 0.80;
        public const double TradeBuyReduction = 0.08;
        public const double TradeSellIncrease = 0.12;
        public const double MarketTradeXpPerDenar = 0.1;
        public const double MarketTradeXpDailyLimit = 100;
        public const string ModSceneHostMap = "00_simulation_day";

        /// <summary>
        /// This is a public static field, not readonly, so one delegate is shared by every Campaign
        /// object. Any code can replace it at any time. It stays null until something assigns it,
        /// and invoking it while null throws a NullReferenceException.
        /// </summary>
        public static Func<string, bool> BattleSceneAvailable;

        private HeroBondsSystem _heroBondsSystem;

        public const string HeroBondsStream = "herobonds";
        /// <summary>
        /// MemoryLimit is a count; the cooldowns below are in days.
        /// </summary>
        public const int MemoryLimit = 6;
        public const int GiftCooldownDays = 14;
        /// <summary>
        /// Among the cooldowns, the favour wait of 20 days is the longest, ahead of gifts at 14 and
        /// lessons at 10.
        /// </summary>
        public const int FavourCooldownDays = 20;
        public const int LessonCooldownDays = 10;
        public const int FavourRelation = 15;
        public const int LessonRelation = 10;
        public const int LessonXp = 60;
        public const int CompanionGiftCost = 100;
        /// <summary>
        /// RequestDays at 60 is three times FavourCooldownDays.
        /// </summary>
        public const int RequestDays = 60;

        // ---- The village's own security -----------------------
        public const int VillageRecoveryPerDay = 20;
        /// <summary>
        /// These are int amounts, unlike the fractional constants elsewhere.
        /// </summary>
        public const int VillageAidRepair = 25;
        public const int VillageAidTimber = 3;
        public const int VillageAidTools = 1;
        public const int VillageAidTrust = 3;
        public const int VillageRaidTrustCooldownDays = 7;

        /// <summary>
        /// The .0 makes this a floating-point division that gives one seventh, about 0.142857.
        /// Written as 7 / 49 with ints, it would be 0.
        /// </summary>
        public const double VillagerReplacementChance = 7.0 / 49.0;

        public const int GarrisonTrainingXp = 5;
        public const int GarrisonRecruitPartyMin = 5;
        /// <summary>
        /// The guard party limit of 2 matches MilitaryPartyLimit and CaravanLimit.
        /// </summary>
        public const int GarrisonGuardPartyLimit = 2;
        public const int GarrisonGuardMin = 5;
        /// <summary>
        /// GarrisonPrisonerSlowness is 2 and GarrisonFieldPay is 1.5; both are doubles above 1.
        /// </summary>
        public const double GarrisonPrisonerSlowness = 2;
        public const double GarrisonFieldPay = 1.5;

        private ContractsSystem _contractsSystem;

        private DailySystem _dailySystem;

        private DiplomacyConsequencesSystem _diplomacyConsequencesSystem;

        private DiscoveriesSystem _discoveriesSystem;

        private EncountersSystem _encountersSystem;

        private HideoutsSystem _hideoutsSystem;

        private HorseMarketsSystem _horseMarketsSystem;

        private LegendsSystem _legendsSystem;

        private MerchantCaravansSystem _merchantCaravansSystem;

        private PactsSystem _pactsSystem;

        private PartyFoodSystem _partyFoodSystem;

        private PlayerSystem _playerSystem;

        public const int MilitaryPartyLimit = 2;
        /// <summary>
        /// An escort of 10 is twice CaravanEscortSize.
        /// </summary>
        public const int MilitaryEscortSize = 10;

        /// <summary>
        /// This is a double, so launch food can be fractional.
        /// </summary>
        public const double MilitaryLaunchFood = 2;

        /// <summary>
        /// The level cap is 50 and the skill cap (MaximumHeroSkill) is 300.
        /// </summary>
        public const int MaximumHeroLevel = 50;

        public const int MaximumHeroSkill = 300;

        /// <summary>
        /// Leave at -80 lies below warn at -60. A value falling from zero crosses the warning line
        /// first.
        /// </summary>
        public const int ApprovalWarn = -60;
        public const int ApprovalLeave = -80;
        public const int EnclaveRestockDays = 14;
        /// <summary>
        /// The stock maximum is 3, restocked on a 14-day cycle.
        /// </summary>
        public const int EnclaveStockMax = 3;

        /// <summary>
        /// LegendQuestChance is a probability of one in five.
        /// </summary>
        public const double LegendQuestChance = 0.2;
        /// <summary>
        /// The fee is a long, like the other gold amounts.
        /// </summary>
        public const long WorkshopRecharterFee = 250;
        public const string FamilyStream = "families";

        // ---- Developer tools ---------------------------------
        public const long DeveloperGoldLimit = 1000000000L;
        /// <summary>
        /// DeveloperSkipLimitHours is 2016 hours, which is 84 days or twelve weeks. That equals
        /// AllianceDays.
        /// </summary>
        public const int DeveloperTroopLimit = 1000;
        public const double DeveloperFoodLimit = 100000;
        public const double DeveloperRenownLimit = 100000;
        public const int DeveloperSkipLimitHours = 2016;
        /// <summary>
        /// This reason names a setting chosen when the campaign was created.
        /// </summary>
        public const string DeveloperToolsOffReason =
            "Developer tools were not enabled when this campaign was created.";

        // ---- Merchant caravans -----------
        public const int MerchantCaravanSize = 30;
        /// <summary>
        /// Merchant caravans carry 2000, more than the player's 1000 and a clan caravan's 1500.
        /// </summary>
        public const long MerchantCaravanCapital = 2000;
        public const int MerchantCaravanReplacementDays = 14;
        /// <summary>
        /// The batch of 20 is an int count.
        /// </summary>
        public const int MerchantCaravanBatch = 20;

        /// <summary>
        /// Across the 50 levels of MaximumHeroLevel, 0.02 adds up to 1.0.
        /// </summary>
        public const double HeroHealthPerLevel = 0.02;

        // ---- Rebellions ---------------------------------
        public const double RebellionLoyalty = 25;
        /// <summary>
        /// At 7 unrest to rise and a cap of 30, the cap sits more than four times above the rising
        /// point.
        /// </summary>
        public const double UnrestToRise = 7;
        public const double UnrestCap = 30;
        /// <summary>
        /// At 0.35, this is above RiotChancePerDay's 0.2.
        /// </summary>
        public const double RebellionChancePerDay = 0.35;
        public const int RebelsJoinKingdomDays = 30;
        /// <summary>
        /// Recognition at 60 days comes 30 days after rebels join a kingdom at 30 days.
        /// </summary>
        public const int RebelsRecognisedDays = 60;
        public const string RebellionStream = "rebellions";

        /// <summary>
        /// AiSiegeFoodDays is a double.
        /// </summary>
        public const double AiSiegeFoodDays = 5;

        /// <summary>
        /// As factors, 1.35 means 35 percent more strength for a lone lord. An army needs only 25
        /// percent more.
        /// </summary>
        public const double AiSiegeAdvantage = 1.35;
        public const double AiArmySiegeAdvantage = 1.25;

        private AbilitiesSystem _abilitiesSystem;

        private AiSystem _aiSystem;

        private AiArmiesSystem _aiArmiesSystem;

        private AllegianceSystem _allegianceSystem;

        private ArmyMergeSystem _armyMergeSystem;

        private ClanAllegianceSystem _clanAllegianceSystem;

        private ClanArmySystem _clanArmySystem;

        private ClanArmyDynamicsSystem _clanArmyDynamicsSystem;

        private CompanionRecoverySystem _companionRecoverySystem;

        private ConversationsSystem _conversationsSystem;

        private CouncilSystem _councilSystem;

        private CouncilDiplomacySystem _councilDiplomacySystem;

        private CourtshipSystem _courtshipSystem;

        private CreationLooksSystem _creationLooksSystem;

        private CrimeSystem _crimeSystem;

        private DeveloperSystem _developerSystem;

        private DeveloperDiplomacySystem _developerDiplomacySystem;

        private DiplomacySystem _diplomacySystem;

        private ElectionsSystem _electionsSystem;

        private EncyclopediaSystem _encyclopediaSystem;

        private EnterprisesSystem _enterprisesSystem;

        private EquipmentSystem _equipmentSystem;

        private EquipmentBattlesSystem _equipmentBattlesSystem;

        private FamiliesSystem _familiesSystem;
        private FeastsSystem _feastsSystem;

        private GovernanceSystem _governanceSystem;

        private HeroDevelopmentSystem _heroDevelopmentSystem;

        private HorsesSystem _horsesSystem;

        private KingdomArmySystem _kingdomArmySystem;

        private KingdomArmyAiSystem _kingdomArmyAiSystem;

        private KingdomsSystem _kingdomsSystem;

        private MilitaryAiSystem _militaryAiSystem;

        private MilitaryBudgetsSystem _militaryBudgetsSystem;

        private MilitaryPartiesSystem _militaryPartiesSystem;

        private MilitaryRecoverySystem _militaryRecoverySystem;

        private MilitaryTransfersSystem _militaryTransfersSystem;

        private MovementSystem _movementSystem;

        private NamedCustodySystem _namedCustodySystem;

        private NotablesSystem _notablesSystem;

        private PartySizesSystem _partySizesSystem;

        private PoliciesSystem _policiesSystem;

        private PoliticsSystem _politicsSystem;

        private PrisonerRansomsSystem _prisonerRansomsSystem;

        private PrisonersSystem _prisonersSystem;

        private ProgressionSystem _progressionSystem;

        private QuestChainsSystem _questChainsSystem;

        private QuestsLordSystem _questsLordSystem;

        private RaidAiSystem _raidAiSystem;

        private RaidsSystem _raidsSystem;

        private RebellionsSystem _rebellionsSystem;

        private RescuedTroopsSystem _rescuedTroopsSystem;

        private SettlementBudgetsSystem _settlementBudgetsSystem;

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

        private TutorialSystem _tutorialSystem;

        private TournamentsSystem _tournamentsSystem;

        private ScoutingSystem _scoutingSystem;

        private TownVisitSystem _townVisitSystem;

        private UnderworldSystem _underworldSystem;

        private VillageBattlesSystem _villageBattlesSystem;

        private VillageRecoverySystem _villageRecoverySystem;

        private WanderersSystem _wanderersSystem;

        private WardrobeSystem _wardrobeSystem;

        /// <summary>
        /// readonly fields can be assigned only in their declaration or in a constructor. These
        /// four references stay fixed once the object is built, but the objects they point to can
        /// still change.
        /// </summary>
        public readonly ContentDatabase Content;
        public readonly CampaignRules Rules;
        public readonly NavGrid Nav;
        public readonly WorldDef World;

        // ---- AI armies ---------------------------------
        public const int AiArmyInfluence = 20;
        /// <summary>
        /// AiArmyInfluence at 20 equals KingdomArmyCallInfluence.
        /// </summary>
        public const int AiArmyMembers = 5;
        public const double AiArmyCohesionPerDay = 4;
        public const int AiArmyGatherDays = 2;
        public const int AiArmyFormIntervalDays = 3;
        /// <summary>
        /// Read as a daily cost, 0.5 influence over AiArmyGatherDays of 2 comes to 1.
        /// </summary>
        public const double AiArmyJoinInfluencePerDay = 0.5;

        public const long KingdomFoundingCost = 1000;
        /// <summary>
        /// KingdomFoundingRenown is an int; the cost above is a long.
        /// </summary>
        public const int KingdomFoundingRenown = 200;

        // ---- Pacts ---------------------------------
        public const int AllianceDays = 84;
        /// <summary>
        /// Alliances and trade agreements both last 84 days. Tribute lasts 28 days, one third of
        /// that.
        /// </summary>
        public const int TradeAgreementDays = 84;
        public const int TributeDays = 28;
        public const int MaxAlliances = 2;
        public const int CallToWarAnswerDays = 5;
        public const int CallToWarRepeatDays = 14;
        /// <summary>
        /// A limit of 3 counts missed payments, not days.
        /// </summary>
        public const int TributeMissedLimit = 3;
        /// <summary>
        /// This is a fraction of prosperity, 20 percent.
        /// </summary>
        public const double TradeAgreementProsperity = 0.2;
        public const int PactAiIntervalDays = 7;

        // ---- Council ---------------------------------
        public const int CouncilProposalCost = 10;
        /// <summary>
        /// 2880 minutes is 48 hours, or two days.
        /// </summary>
        public const long CouncilDurationMinutes = 2880;
        /// <summary>
        /// The history keeps 24 entries.
        /// </summary>
        public const int CouncilHistoryLimit = 24;
        /// <summary>
        /// This is an internal field, so any code in the assembly can read or set it, not just this
        /// class. Like any bool field, it starts false.
        /// </summary>
        internal bool _processingCouncil;

        public const string WandererStream = "wanderers";

        /// <summary>
        /// A cohesion of 20 equals ArmyRallyCohesion.
        /// </summary>
        public const double ClanArmyMinimumCohesion = 20;

        // ---- Lords' horses ---------------------------------
        public const int LordRemountDays = 14;
        /// <summary>
        /// A retirement age of 18 is a double, so fractional ages compare too.
        /// </summary>
        public const double LordHorseRetireAge = 18;
        public const string LordHorsesStream = "lordhorses";

        private LordHorsesSystem _lordHorsesSystem;

        /// <summary>
        /// PoliticalInfluenceLimit is a double cap of 1000.
        /// </summary>
        public const double PoliticalInfluenceLimit = 1000;

        // ---- Kingdom armies -----------------------
        public const int KingdomArmyGuestLimit = 3;
        /// <summary>
        /// Guest limit 3 and member limit 5 are separate counts.
        /// </summary>
        public const int ClanArmyMemberLimit = 5;

        /// <summary>
        /// Read as a call cost plus a daily cost, a full 7-day KingdomArmyServiceDays term comes to
        /// 20 + 7 × 2 = 34.
        /// </summary>
        public const int KingdomArmyCallInfluence = 20;
        public const int KingdomArmyDailyInfluence = 2;

        public const int KingdomArmyServiceDays = 7;

        // ---- Ruler-called armies ------------------------------
        public const int ArmyRallyInfluence = 10;
        /// <summary>
        /// This cohesion value matches ClanArmyMinimumCohesion.
        /// </summary>
        public const int ArmyRallyCohesion = 20;

        /// <summary>
        /// Skill focus tops out at 5.
        /// </summary>
        public const int MaximumSkillFocus = 5;

        /// <summary>
        /// HeroRetrainingCost is a long gold amount.
        /// </summary>
        public const long HeroRetrainingCost = 500;

        // ---- Named heroes' progression ---------------------
        public const int MaximumBonusFocus = 100;

        // ---- Negotiation: the persuasion quest ---------------
        public const int PersuasionRecruitBarDays = 10;
        /// <summary>
        /// The free bar of 7 days is shorter than the recruit bar of 10.
        /// </summary>
        public const int PersuasionFreeBarDays = 7;
        public const int RecruitPersuadedDays = 3;
        /// <summary>
        /// This XP value is a double.
        /// </summary>
        public const double PersuasionSkillXp = 6;

        // ---- Clan caravans ------------
        public const int ClanCaravanSize = 16;
        /// <summary>
        /// Capital of 1500 plus the 5000 reserve makes 6500, which is still far below
        /// ClanCaravanRichGold of 30000.
        /// </summary>
        public const long ClanCaravanCapital = 1500;
        public const long ClanCaravanReserve = 5000;
        public const long ClanCaravanRichGold = 30000;
        public const int ClanCaravanIntervalDays = 10;
        /// <summary>
        /// The loss window of 20 days is twice ClanCaravanIntervalDays.
        /// </summary>
        public const int ClanCaravanLossDays = 20;
        public const string ClanCaravanStream = "clancaravans";

        // ---- Crime ---------------------------------
        public void EnsureCrimeFields() => CrimeSystem.EnsureCrimeFields();

        /// <summary>
        /// Takes a faction id string and returns a double rating on the same scale as the
        /// thresholds above.
        /// </summary>
        public double CrimeRating(string faction) => CrimeSystem.CrimeRating(faction);

        /// <summary>
        /// This is static: it works from the rating alone and needs no campaign instance. The same
        /// holds for CrimeTierName and CrimeTierEffect.
        /// </summary>
        public static CrimeTier CrimeTierOf(double rating) => CrimeSystem.CrimeTierOf(rating);

        public static string CrimeTierName(CrimeTier tier) => CrimeSystem.CrimeTierName(tier);

        public static string CrimeTierEffect(CrimeTier tier) => CrimeSystem.CrimeTierEffect(tier);

        /// <summary>
        /// Turns a settlement into the faction id string that the other crime methods take.
        /// </summary>
        public string CrimeFactionOf(Settlement s) => CrimeSystem.CrimeFactionOf(s);

        public string CrimeFactionName(string faction) => CrimeSystem.CrimeFactionName(faction);

        /// <summary>
        /// Combines CrimeFactionOf with a tier lookup for one settlement and returns a CrimeTier.
        /// </summary>
        public CrimeTier CrimeTierWith(Settlement s) => CrimeSystem.CrimeTierWith(s);

        /// <summary>
        /// Returns faction-and-rating pairs as a List of KeyValuePair.
        /// </summary>
        public List<KeyValuePair<string, double>> CrimeRecords() => CrimeSystem.CrimeRecords();

        internal void AddCrime(string faction, double amount, string what, params string[] links) =>
            CrimeSystem.AddCrime(faction, amount, what, links);

        /// <summary>
        /// This is internal, so only code in this assembly can drive the daily crime step.
        /// </summary>
        internal void DailyCrime() => CrimeSystem.DailyCrime();

        /// <summary>
        /// The default false for inDisguise is compiled into each call site. Changing it affects
        /// callers only after they are recompiled.
        /// </summary>
        public long CrimeFine(string faction, bool inDisguise = false) => CrimeSystem.CrimeFine(faction, inDisguise);

        /// <summary>
        /// Takes the same settlement as PayCrimeFine, so the check can run against the same target
        /// before the command.
        /// </summary>
        public string PayCrimeFineReason(Settlement s) => CrimeSystem.PayCrimeFineReason(s);

        public CommandResult PayCrimeFine(Settlement s) => CrimeSystem.PayCrimeFine(s);

        /// <summary>
        /// StopAtGate returns a bool for any party. StopPlayerAtGate returns nothing.
        /// </summary>
        internal bool StopAtGate(Party p, Settlement s) => CrimeSystem.StopAtGate(p, s);

        internal void StopPlayerAtGate(Party p, Settlement s) => CrimeSystem.StopPlayerAtGate(p, s);

        /// <summary>
        /// Returns a Settlement. LeaveGate below has no matching reason method.
        /// </summary>
        public Settlement CrimeGate() => CrimeSystem.CrimeGate();

        public CommandResult LeaveGate() => CrimeSystem.LeaveGate();

        /// <summary>
        /// This is a property, so every read asks CrimeSystem again instead of returning a stored
        /// value.
        /// </summary>
        public bool InDisguise => CrimeSystem.InDisguise;

        public string DisguiseBlockReason() => CrimeSystem.DisguiseBlockReason();

        /// <summary>
        /// Returns a double chance for the given settlement. SneakInReason and SneakIn take no
        /// settlement.
        /// </summary>
        public double SneakChance(Settlement s) => CrimeSystem.SneakChance(s);

        public string SneakInReason() => CrimeSystem.SneakInReason();

        public CommandResult SneakIn() => CrimeSystem.SneakIn();

        /// <summary>
        /// The check and ExecutePrisoner take the same hero id and inDungeon flag.
        /// </summary>
        public string ExecuteReason(string heroId, bool inDungeon) => CrimeSystem.ExecuteReason(heroId, inDungeon);

        public CommandResult ExecutePrisoner(string heroId, bool inDungeon) =>
            CrimeSystem.ExecutePrisoner(heroId, inDungeon);

        // ---- Clan army gathering ---------------------------------
        public bool ArmyPartyGathered(Party party) => ClanArmyDynamicsSystem.ArmyPartyGathered(party);

        /// <summary>
        /// Returns the parties as an IEnumerable, so callers get a sequence to walk rather than a
        /// list to edit.
        /// </summary>
        public IEnumerable<Party> AssembledArmyParties() => ClanArmyDynamicsSystem.AssembledArmyParties();

        /// <summary>
        /// This is internal. It takes the assembled list and two day counts: a target and an amount
        /// to keep.
        /// </summary>
        internal void ShareArmyFood(List<Party> assembled, double targetDays, double keepDays) =>
            ClanArmyDynamicsSystem.ShareArmyFood(assembled, targetDays, keepDays);

        /// <summary>
        /// DailyClanArmy is public, while DailyCrime above is internal.
        /// </summary>
        public void DailyClanArmy() => ClanArmyDynamicsSystem.DailyClanArmy();

        // ---- Wardrobe ---------------------------------
        public void EnsureWardrobeFields() => WardrobeSystem.EnsureWardrobeFields();

        /// <summary>
        /// Looks up one clothing piece definition by its id string.
        /// </summary>
        public ClothingPieceDef ClothingPiece(string id) => WardrobeSystem.ClothingPiece(id);

        public IEnumerable<ClothingPieceDef> ClothingPieces => WardrobeSystem.ClothingPieces;

        /// <summary>
        /// Returns an int count from importing a catalogue.
        /// </summary>
        public int ImportWardrobe(WardrobeCatalogue catalogue) => WardrobeSystem.ImportWardrobe(catalogue);

        /// <summary>
        /// Maps each key to a SortedSet, so the values under a key are kept in order and without
        /// duplicates.
        /// </summary>
        public Dictionary<string, SortedSet<string>> ClothingCultures() => WardrobeSystem.ClothingCultures();

        /// <summary>
        /// Layer defaults to 1, the same default used by ClothingColorReason and SetClothingColors.
        /// </summary>
        public WornClothingState WornClothing(Hero hero, ClothingSlot slot, int layer = 1) =>
            WardrobeSystem.WornClothing(hero, slot, layer);

        /// <summary>
        /// Forwards to ExtraLayers, a differently named member of WardrobeSystem. The layers come
        /// back as a list of ints.
        /// </summary>
        public List<int> ExtraClothingLayers(Hero hero, ClothingSlot slot) => WardrobeSystem.ExtraLayers(hero, slot);

        /// <summary>
        /// This is static, so it is decided from the unit definition alone.
        /// </summary>
        public static bool SupportsWardrobe(UnitDef unit) => WardrobeSystem.SupportsWardrobe(unit);

        public string WardrobeHeroReason(string heroId) => WardrobeSystem.WardrobeHeroReason(heroId);

        /// <summary>
        /// onTop defaults to false here and in EquipClothing, so the check and the command agree
        /// when it is left out.
        /// </summary>
        public string ClothingEquipReason(string heroId, string pieceId, bool onTop = false) =>
            WardrobeSystem.ClothingEquipReason(heroId, pieceId, onTop);

        public CommandResult EquipClothing(string heroId, string pieceId, bool onTop = false) =>
            WardrobeSystem.EquipClothing(heroId, pieceId, onTop);

        /// <summary>
        /// Each remove, reset and bare command below follows the same pattern. A Reason check and
        /// its command take the same hero id, slot and, where used, layer.
        /// </summary>
        public string ClothingLayerRemoveReason(string heroId, ClothingSlot slot, int layer) =>
            WardrobeSystem.ClothingLayerRemoveReason(heroId, slot, layer);

        public CommandResult RemoveClothingLayer(string heroId, ClothingSlot slot, int layer) =>
            WardrobeSystem.RemoveClothingLayer(heroId, slot, layer);

        public string ClothingResetReason(string heroId, ClothingSlot slot) =>
            WardrobeSystem.ClothingResetReason(heroId, slot);

        public CommandResult ResetClothing(string heroId, ClothingSlot slot) =>
            WardrobeSystem.ResetClothing(heroId, slot);

        public string ClothingBareReason(string heroId, ClothingSlot slot) =>
            WardrobeSystem.ClothingBareReason(heroId, slot);

        public CommandResult SetClothingBare(string heroId, ClothingSlot slot) =>
            WardrobeSystem.SetClothingBare(heroId, slot);

        /// <summary>
        /// Colors arrive as an IList of ints for one slot and layer.
        /// </summary>
        public string ClothingColorReason(string heroId, ClothingSlot slot, IList<int> colors, int layer = 1) =>
            WardrobeSystem.ClothingColorReason(heroId, slot, colors, layer);

        public CommandResult SetClothingColors(string heroId, ClothingSlot slot, IList<int> colors, int layer = 1) =>
            WardrobeSystem.SetClothingColors(heroId, slot, colors, layer);

        /// <summary>
        /// HeroSize reads a Hero object. HeroSizeReason and SetHeroSize take a hero id string and a
        /// double size.
        /// </summary>
        public double HeroSize(Hero hero) => WardrobeSystem.HeroSize(hero);

        public string HeroSizeReason(string heroId, double size) => WardrobeSystem.HeroSizeReason(heroId, size);

        public CommandResult SetHeroSize(string heroId, double size) => WardrobeSystem.SetHeroSize(heroId, size);

        /// <summary>
        /// This is internal. It takes the player party and the ids of downed units, and returns a
        /// string.
        /// </summary>
        internal string LootClothing(Party player, IEnumerable<string> downedUnitIds) =>
            WardrobeSystem.LootClothing(player, downedUnitIds);

        // ---- Tournaments ---------------------------------
        public void EnsureTournamentFields() => TournamentsSystem.EnsureTournamentFields();

        /// <summary>
        /// ActiveTournaments, HeardTournaments and PlayerTournament are properties, so each read
        /// goes back to TournamentsSystem.
        /// </summary>
        public IEnumerable<TournamentState> ActiveTournaments => TournamentsSystem.ActiveTournaments;

        public TournamentState TournamentAt(string townId) => TournamentsSystem.TournamentAt(townId);

        public IEnumerable<TournamentState> HeardTournaments => TournamentsSystem.HeardTournaments;

        /// <summary>
        /// Internal and keyed by an id string. It returns nothing.
        /// </summary>
        internal void HearOfTournament(string id) => TournamentsSystem.HearOfTournament(id);

        /// <summary>
        /// Pairs each Hero with an int, returned as a list.
        /// </summary>
        public List<KeyValuePair<Hero, int>> TournamentLeaderboard() => TournamentsSystem.TournamentLeaderboard();

        public int TournamentWins(string heroId) => TournamentsSystem.TournamentWins(heroId);

        public TournamentState PlayerTournament => TournamentsSystem.PlayerTournament;

        public string TournamentBusyReason() => TournamentsSystem.TournamentBusyReason();

        /// <summary>
        /// EnsureTournaments is public, while DailyTournaments below is internal.
        /// </summary>
        public void EnsureTournaments() => TournamentsSystem.EnsureTournaments();

        public TournamentState AnnounceTournamentAt(string townId) => TournamentsSystem.AnnounceTournamentAt(townId);

        internal void DailyTournaments() => TournamentsSystem.DailyTournaments();

        /// <summary>
        /// The caller supplies the RandomStream, so the prize is drawn from whatever stream is
        /// passed in.
        /// </summary>
        internal TournamentPrizeState WeaponPrize(RandomStream rng) => TournamentsSystem.WeaponPrize(rng);

        /// <summary>
        /// Looks up a fighter in a run by int id, the same type as PlayerFighterId.
        /// </summary>
        public TournamentFighterState TournamentFighter(TournamentRunState run, int id) =>
            TournamentsSystem.TournamentFighter(run, id);

        public IEnumerable<TournamentMatchState> RoundMatches(TournamentRunState run) =>
            TournamentsSystem.RoundMatches(run);

        public TournamentMatchState PlayerMatch(TournamentRunState run) => TournamentsSystem.PlayerMatch(run);

        /// <summary>
        /// Returns an unnamed pair of ints, read as Item1 and Item2.
        /// </summary>
        public (int, int) TournamentEntrantPreview(string townId) =>
            TournamentsSystem.TournamentEntrantPreview(townId);

        /// <summary>
        /// TournamentJoinReason and JoinTournament take the same town id.
        /// </summary>
        public string TournamentJoinReason(string townId) => TournamentsSystem.TournamentJoinReason(townId);

        public CommandResult JoinTournament(string townId) => TournamentsSystem.JoinTournament(townId);

        /// <summary>
        /// Checks a bet amount given as a long, the type used for gold amounts here.
        /// </summary>
        public string TournamentBetReason(long amount) => TournamentsSystem.TournamentBetReason(amount);
    }
}
