/*
 * Routes the campaign's rebellion, rescued-troop, scouting, kingdom-service, settlement budget,
 * food and stats, siege, sortie, siege-works, skill-training and smithing calls to separate
 * subsystem objects, most of them as one-line forwards with unchanged arguments. The budgets and
 * sorties systems are created lazily on first access and cached in private fields. The other
 * systems are get-only properties, so they can only be assigned during construction. Only a few
 * members compute anything here: the militia tradition and starting militia figures, and the
 * experience grants for marching, roguery, charm and battle, which read the player clan and hero
 * from State.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        /// <summary>
        /// Readonly, so it can be assigned only during construction and the reference cannot be
        /// swapped afterwards.
        /// </summary>
        public readonly Content.ContentDatabase Content;
        /// <summary>
        /// A public const, so any assembly that references it compiles the value 1000 into its own
        /// code; changing it means rebuilding those callers.
        /// </summary>
        public const double PoliticalInfluenceLimit = 1000.0;
        /// <summary>
        /// Null until the SettlementBudgetsSystem property is first read. That property then
        /// creates the system with this campaign and keeps it here, so later reads reuse the same
        /// instance.
        /// </summary>
        private SettlementBudgetsSystem _settlementBudgetsSystem;
        /// <summary>
        /// Lazily filled backing field for the sorties system, created on first access in the same
        /// way as the budgets system.
        /// </summary>
        private SiegeSortiesSystem _siegeSortiesSystem;

        /// <summary>
        /// Converts credited damage into weapon experience in TrainBattleSkills. For example, 200
        /// damage gives 200 * 0.05 = 10 XP.
        /// </summary>
        public const double WeaponXpPerDamage = 0.05;
        /// <summary>
        /// Upper limit on the credit-based weapon XP that one TrainBattleSkills call can grant,
        /// whatever the kills and damage were.
        /// </summary>
        public const double CreditXpBattleCap = 400.0;

        /// <summary>
        /// These get-only properties can only be set in a constructor. Unlike the budgets and
        /// sorties systems, they are not created on demand.
        /// </summary>
        internal RebellionsSystem RebellionsSystem { get; }
        internal RescuedTroopsSystem RescuedTroopsSystem { get; }
        internal ServiceSystem ServiceSystem { get; }
        internal SettlementFoodSystem SettlementFoodSystem { get; }
        internal SettlementStatsSystem SettlementStatsSystem { get; }
        internal SiegeAiSystem SiegeAiSystem { get; }
        internal SiegeBattlesSystem SiegeBattlesSystem { get; }
        internal SiegeCaptureSystem SiegeCaptureSystem { get; }
        internal SiegeWorksSystem SiegeWorksSystem { get; }
        internal SiegesSystem SiegesSystem { get; }
        internal SkillTrainingSystem SkillTrainingSystem { get; }
        internal SmithingSystem SmithingSystem { get; }
        internal ScoutingSystem ScoutingSystem { get; }

        // ---------------------------------------------------------------------
        // Rebellions
        // ---------------------------------------------------------------------

        public CommandResult SetRebellionsEnabled(bool on) => RebellionsSystem.SetRebellionsEnabled(on);
        /// <summary>
        /// Most members below forward straight to their subsystem, so any rule about ranges or
        /// refusals lives in that subsystem and not in this class.
        /// </summary>
        public double UnrestRate(Settlement s) => RebellionsSystem.UnrestRate(s);
        public RebellionRecord RebellionOf(string clanId) => RebellionsSystem.RebellionOf(clanId);
        public bool IsRebelClan(string clanId) => RebellionsSystem.IsRebelClan(clanId);
        public string RebellionRiskReason(Settlement s) => RebellionsSystem.RebellionRiskReason(s);
        /// <summary>
        /// Internal daily tick, reachable only from inside this assembly, unlike the public
        /// rebellion queries around it.
        /// </summary>
        internal void DailyRebellions() => RebellionsSystem.DailyRebellions();
        public CommandResult DeveloperStartRebellion(string settlementId) => RebellionsSystem.DeveloperStartRebellion(settlementId);

        // ------------------------------------------------------------------
        // Rescued troops - recruiting or releasing them
        // ------------------------------------------------------------------
        public string RescuedTroopRecruitmentReason(string encounterId, string unitId, int count) =>
            RescuedTroopsSystem.RescuedTroopRecruitmentReason(encounterId, unitId, count);
        /// <summary>
        /// Takes the same encounter, unit and count arguments as the reason check just above it, so
        /// a caller can ask first and then run the command with identical values.
        /// </summary>
        public CommandResult RecruitRescuedTroops(string encounterId, string unitId, int count) =>
            RescuedTroopsSystem.RecruitRescuedTroops(encounterId, unitId, count);
        public string RescuedTroopReleaseReason(string encounterId, string unitId, int count) =>
            RescuedTroopsSystem.RescuedTroopReleaseReason(encounterId, unitId, count);
        /// <summary>
        /// Mirrors the recruit pair: the release reason check and the release command share one
        /// argument list.
        /// </summary>
        public CommandResult ReleaseRescuedTroops(string encounterId, string unitId, int count) =>
            RescuedTroopsSystem.ReleaseRescuedTroops(encounterId, unitId, count);

        // ------------------------------------------------------------------
        // Scouting - hired scouts and their reports
        // ------------------------------------------------------------------

        public void EnsureScoutingFields() => ScoutingSystem.EnsureScoutingFields();

        /// <summary>
        /// Returns a concrete List, so a caller receives a mutable collection rather than a
        /// read-only view.
        /// </summary>
        public System.Collections.Generic.List<ScoutOffer> ScoutOffers(Settlement town) =>
            ScoutingSystem.ScoutOffers(town);

        public System.Collections.Generic.IEnumerable<Settlement> ScoutTargets() =>
            ScoutingSystem.ScoutTargets();

        /// <summary>
        /// The offer index and target id are the same two values that HireScout takes below.
        /// </summary>
        public string ScoutHireReason(int index, string targetId) =>
            ScoutingSystem.ScoutHireReason(index, targetId);

        public CommandResult HireScout(int index, string targetId) =>
            ScoutingSystem.HireScout(index, targetId);

        public long ScoutTravelMinutes(Settlement from, Settlement target) =>
            ScoutingSystem.ScoutTravelMinutes(from, target);

        public ScoutReportState ScoutReport(string settlementId) =>
            ScoutingSystem.ScoutReport(settlementId);

        /// <summary>
        /// Reads the mission list straight from State.Scouting rather than going through
        /// ScoutingSystem, and exposes it only through the read-only list interface.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<ScoutMissionState> ScoutMissions
            => State.Scouting.Missions;
        /// <summary>
        /// Inside a static member, the name ScoutingSystem binds to the type rather than to the
        /// instance property. Range is therefore a static member of that type, and this helper
        /// needs no campaign instance.
        /// </summary>
        public static string ScoutRange(int low, int high) => ScoutingSystem.Range(low, high);

        /// <summary>
        /// Internal hourly tick for scouting missions.
        /// </summary>
        internal void HourlyScouting() => ScoutingSystem.HourlyScouting();

        // ------------------------------------------------------------------
        // Service - joining a kingdom
        // ------------------------------------------------------------------

        public void EnsureServiceFields() => ServiceSystem.EnsureServiceFields();

        public Clan ServiceRuler(string kingdomId) => ServiceSystem.ServiceRuler(kingdomId);

        public IEnumerable<Settlement> ServiceHoldings() => ServiceSystem.ServiceHoldings();

        /// <summary>
        /// The asVassal flag is passed unchanged to both the join check and JoinKingdomService, so
        /// both see the same mode.
        /// </summary>
        public string ServiceJoinReason(string kingdomId, bool asVassal) => ServiceSystem.ServiceJoinReason(kingdomId, asVassal);

        public CommandResult JoinKingdomService(string kingdomId, bool asVassal) => ServiceSystem.JoinKingdomService(kingdomId, asVassal);

        /// <summary>
        /// The relinquishFiefs choice is shared in the same way between the leave check and
        /// LeaveService.
        /// </summary>
        public string LeaveServiceReason(bool relinquishFiefs) => ServiceSystem.LeaveServiceReason(relinquishFiefs);

        public CommandResult LeaveService(bool relinquishFiefs) => ServiceSystem.LeaveService(relinquishFiefs);

        /// <summary>
        /// Internal, so only code in this assembly can make the player's clan independent through
        /// this path.
        /// </summary>
        internal void BecomeIndependent() => ServiceSystem.BecomeIndependent();

        /// <summary>
        /// Public, unlike the internal daily and hourly ticks for rebellions, scouting and
        /// smithing.
        /// </summary>
        public void DailyService() => ServiceSystem.DailyService();

        // ------------------------------------------------------------------
        // Settlement budgets, construction queue and hardship
        // ------------------------------------------------------------------
        internal SettlementBudgetsSystem SettlementBudgetsSystem =>
            _settlementBudgetsSystem ?? (_settlementBudgetsSystem = new SettlementBudgetsSystem(this));

        /// <summary>
        /// Reading SettlementBudgetsSystem here, or in any member below, creates the budgets system
        /// on first use.
        /// </summary>
        public void EnsureBudgetFields() => SettlementBudgetsSystem.EnsureBudgetFields();
        /// <summary>
        /// Static, so the name binds to the SettlementBudgetsSystem type, and ProjectMaxLevel needs
        /// no campaign or lazily created instance.
        /// </summary>
        public static int ProjectMaxLevel(string id) => SettlementBudgetsSystem.ProjectMaxLevel(id);
        public int PlannedProjectLevel(Settlement s, string id) => SettlementBudgetsSystem.PlannedProjectLevel(s, id);
        public string QueueProjectReason(string id) => SettlementBudgetsSystem.QueueProjectReason(id);
        public CommandResult QueueSettlementProject(string id) => SettlementBudgetsSystem.QueueSettlementProject(id);
        public string RemoveQueuedProjectReason(int index) => SettlementBudgetsSystem.RemoveQueuedProjectReason(index);
        public CommandResult RemoveQueuedProject(int index) => SettlementBudgetsSystem.RemoveQueuedProject(index);
        public long QueuedProjectCost(Settlement s, string id) => SettlementBudgetsSystem.QueuedProjectCost(s, id);
        /// <summary>
        /// Forwards to MaterialsCost under a project-specific name. The good id and count go
        /// through unchanged.
        /// </summary>
        public long ProjectMaterialsCost(Settlement s, string goodId, int count) =>
            SettlementBudgetsSystem.MaterialsCost(s, goodId, count);
        /// <summary>
        /// Returns the budgets system's bool for whether a queued project was started for the
        /// settlement.
        /// </summary>
        internal bool StartNextQueuedProject(Settlement s) => SettlementBudgetsSystem.StartNextQueuedProject(s);
        /// <summary>
        /// Static properties that hand back the type's own step arrays, WageLimitSteps and
        /// GovernorBudgetSteps, each time they are read.
        /// </summary>
        public static long[] GarrisonWageLimitSteps => SettlementBudgetsSystem.WageLimitSteps;
        public static long[] GovernorBudgetSteps => SettlementBudgetsSystem.GovernorBudgetSteps;
        public string SettlementBudgetReason() => SettlementBudgetsSystem.BudgetReason();
        public CommandResult SetGarrisonWageLimit(long limit) => SettlementBudgetsSystem.SetGarrisonWageLimit(limit);
        public string GarrisonAutoRecruitReason(bool on) => SettlementBudgetsSystem.GarrisonAutoRecruitReason(on);
        public CommandResult SetGarrisonAutoRecruit(bool on) => SettlementBudgetsSystem.SetGarrisonAutoRecruit(on);
        public CommandResult SetGovernorBudget(long budget) => SettlementBudgetsSystem.SetGovernorBudget(budget);
        public long ImportedFoodPrice() => SettlementBudgetsSystem.ImportedFoodPrice();
        /// <summary>
        /// Static label and effect-text helpers that take a raw hardship value and so need no
        /// settlement.
        /// </summary>
        public static string HardshipTier(double hardship) => SettlementBudgetsSystem.HardshipTier(hardship);
        public static string HardshipEffects(double hardship) => SettlementBudgetsSystem.HardshipEffects(hardship);
        public StatForecast HardshipPressure(Settlement s) => SettlementBudgetsSystem.HardshipPressure(s);
        public double HardshipChange(Settlement s) => SettlementBudgetsSystem.HardshipChange(s);
        public double HardshipTaxFactor(Settlement s) => SettlementBudgetsSystem.HardshipTaxFactor(s);
        /// <summary>
        /// Internal hardship modifiers for loyalty, prosperity and security, reachable only inside
        /// this assembly.
        /// </summary>
        internal double HardshipLoyalty(Settlement s) => SettlementBudgetsSystem.HardshipLoyalty(s);
        internal double HardshipProsperity(Settlement s) => SettlementBudgetsSystem.HardshipProsperity(s);
        internal double HardshipSecurity(Settlement s) => SettlementBudgetsSystem.HardshipSecurity(s);
        /// <summary>
        /// Per-settlement daily budget step. Unlike the whole-campaign daily ticks, it takes the
        /// settlement as an argument.
        /// </summary>
        internal void DailySettlementBudgets(Settlement s) => SettlementBudgetsSystem.DailyBudgets(s);

        // ------------------------------------------------------------------
        // Local food - the settlement's own granary
        // ------------------------------------------------------------------
        public static bool IsFoodGood(string goodId) => SettlementFoodSystem.IsFoodGood(goodId);
        public double SettlementFood(Settlement s) => SettlementFoodSystem.SettlementFood(s);
        public string SettlementFoodBreakdown(Settlement s) => SettlementFoodSystem.SettlementFoodBreakdown(s);
        public string VillageFoodGood(Settlement village) => SettlementFoodSystem.VillageFoodGood(village);
        public List<string> HomeFoods(Settlement s) => SettlementFoodSystem.HomeFoods(s);
        public static double OpeningFood(Settlement s) => SettlementFoodSystem.OpeningFood(s);
        /// <summary>
        /// Returns a double from the food system, not void.
        /// </summary>
        internal double AddSettlementFood(Settlement s, string goodId, double amount) => SettlementFoodSystem.AddSettlementFood(s, goodId, amount);
        /// <summary>
        /// Two overloads: this one also reports a long value through the out parameter, and the
        /// next one omits it.
        /// </summary>
        internal double TakeSettlementFood(Settlement s, double amount, out long value) => SettlementFoodSystem.TakeSettlementFood(s, amount, out value);
        internal double TakeSettlementFood(Settlement s, double amount) => SettlementFoodSystem.TakeSettlementFood(s, amount);
        public double FoodPrice(Settlement s) => SettlementFoodSystem.FoodPrice(s);
        public void SetSettlementFood(Settlement s, double amount) => SettlementFoodSystem.SetSettlementFood(s, amount);
        internal bool EnsureSettlementFood() => SettlementFoodSystem.EnsureSettlementFood();

        /// <summary>
        /// Gives each settlement id a fixed multiplier from a hash of the prefix and the id, so the
        /// same id always gets the same tradition. When the hash is non-negative, the remainder
        /// falls between 0 and 1000, and the result lies between 0.75 and 1.25. For example, a
        /// remainder of 500 gives 0.75 + 0.5 * 500 / 1000 = 1.0.
        /// </summary>
        public static double MilitiaTradition(string settlementId)
        {
            return 0.75 + 0.5 * (StableHash.Fnv1a64("militia|" + settlementId) % 1001) / 1000.0;
        }

        /// <summary>
        /// Only towns and castles scale with prosperity and tradition. Every other settlement type
        /// gets a fixed count.
        /// </summary>
        public static int StartingMilitia(SettlementType type, string settlementId, double prosperity)
        {
            // Negative prosperity is clamped to 0 first. A town divides by 10 and a castle by 9.
            // For example, a town with prosperity 3000 and tradition 1.0 gets 300, and a castle
            // with 900 and tradition 1.25 gets 100 * 1.25 = 125. Math.Round uses banker's rounding
            // by default, so 12.5 rounds to 12.
            if (type == SettlementType.Town || type == SettlementType.Castle)
                return (int)Math.Round(Math.Max(0.0, prosperity)
                    / (type == SettlementType.Town ? 10.0 : 9.0)
                    * MilitiaTradition(settlementId));
            // Villages start with 10 militia. Any other type that is neither town, castle nor
            // village starts with 30.
            return type == SettlementType.Village ? 10 : 30;
        }

        /// <summary>
        /// The village-to-fief links and the food, prosperity, hearth and militia forecasts all
        /// come from the stats system.
        /// </summary>
        public IEnumerable<Settlement> BoundVillages(Settlement fief) => SettlementStatsSystem.BoundVillages(fief);
        public Settlement BoundFief(Settlement village) => SettlementStatsSystem.BoundFief(village);
        public VillageProductDef VillageProduct(Settlement village) => SettlementStatsSystem.VillageProduct(village);
        public double VillageFoodToFief(Settlement village) => SettlementStatsSystem.VillageFoodToFief(village);
        public bool VillageSuppliesFief(Settlement village, Settlement fief) => SettlementStatsSystem.VillageSuppliesFief(village, fief);
        public double FoodCapacity(Settlement s) => SettlementStatsSystem.FoodCapacity(s);
        public double CivilianFoodBase(Settlement s) => SettlementStatsSystem.CivilianFoodBase(s);
        public double SettlementCivilianFood(Settlement s) => SettlementStatsSystem.SettlementCivilianFood(s);
        public double SettlementMouths(Settlement s) => SettlementStatsSystem.SettlementMouths(s);
        public double SoldierFood(Settlement s) => SettlementStatsSystem.SoldierFood(s);
        public double SettlementFoodNeed(Settlement s) => SettlementStatsSystem.SettlementFoodNeed(s);
        public FoodForecast SettlementFoodForecast(Settlement s) => SettlementStatsSystem.SettlementFoodForecast(s);
        public StatForecast SettlementProsperityForecast(Settlement s) => SettlementStatsSystem.SettlementProsperityForecast(s);
        public StatForecast VillageHearthForecast(Settlement village) => SettlementStatsSystem.VillageHearthForecast(village);
        public double MilitiaTarget(Settlement s) => SettlementStatsSystem.MilitiaTarget(s);
        public StatForecast SettlementMilitiaForecast(Settlement s) => SettlementStatsSystem.SettlementMilitiaForecast(s);
        public int WallLevel(Settlement s) => SettlementStatsSystem.WallLevel(s);
        public double SiegeWallMaxHealth(SiegeState siege) => SettlementStatsSystem.SiegeWallMaxHealth(siege);
        public void DailySettlementStats() => SettlementStatsSystem.DailySettlementStats();
        /// <summary>
        /// Each hostile entry is a tuple of a party with two doubles, labelled d and s. The options
        /// list passed in is handed to the siege AI unchanged.
        /// </summary>
        internal void LordSiegeOptions(Party party, Clan clan, double strength,
            List<(Party o, double d, double s)> hostiles,
            List<AiOption> options) =>
            SiegeAiSystem.LordSiegeOptions(party, clan, strength, hostiles, options);
        /// <summary>
        /// Siege battle commands go to the battles system, and capturing a settlement goes to the
        /// capture system.
        /// </summary>
        public CommandResult BeginSiegeAssault(SiegeState siege) => SiegeBattlesSystem.BeginSiegeAssault(siege);
        public CommandResult SurrenderSiegeDefenders(SiegeState siege) => SiegeBattlesSystem.SurrenderSiegeDefenders(siege);
        public string SiegeBattleValidation(Encounter enc) => SiegeBattlesSystem.SiegeBattleValidation(enc);
        public void CancelSiegeBattle(Encounter enc) => SiegeBattlesSystem.CancelSiegeBattle(enc);
        /// <summary>
        /// Receives both the battle result and the report for the finished siege encounter.
        /// </summary>
        public void CompleteSiegeBattle(Encounter enc, BattleResult result, BattleReport report) =>
            SiegeBattlesSystem.CompleteSiegeBattle(enc, result, report);
        internal void CaptureSiegeSettlement(SiegeState siege, BattleReport report) =>
            SiegeCaptureSystem.CaptureSiegeSettlement(siege, report);
        /// <summary>
        /// A read-only pass-through to the player's current siege as the sieges system holds it.
        /// </summary>
        public SiegeState PlayerSiege => SiegesSystem.PlayerSiege;

        public SiegeState SiegeForSettlement(string id) => SiegesSystem.SiegeForSettlement(id);

        public bool IsSettlementBesieged(Settlement settlement) =>
            SiegesSystem.IsSettlementBesieged(settlement);

        public void EnsureSiegeFields() => SiegesSystem.EnsureSiegeFields();

        public IEnumerable<Party> SiegeResidentDefenders(Settlement settlement) =>
            SiegesSystem.SiegeResidentDefenders(settlement);

        public int SiegeDefenders(Settlement settlement) => SiegesSystem.SiegeDefenders(settlement);

        public double SiegeDefenderStrength(Settlement settlement) => SiegesSystem.SiegeDefenderStrength(settlement);

        /// <summary>
        /// Returns nested pairs: a string key with two ints. The healthy and wounded counts passed
        /// in go to SiegesSystem unchanged.
        /// </summary>
        public List<KeyValuePair<string, KeyValuePair<int, int>>> MilitiaTroops(Settlement settlement, int healthy, int wounded) =>
            SiegesSystem.MilitiaTroops(settlement, healthy, wounded);

        public string SiegeOrderReason(Party party, Settlement settlement) =>
            SiegesSystem.SiegeOrderReason(party, settlement);

        public string SiegeReason(string settlementId) => SiegesSystem.SiegeReason(settlementId);

        public CommandResult BesiegeSettlement(string settlementId) => SiegesSystem.BesiegeSettlement(settlementId);

        public CommandResult OrderSiege(Party party, Settlement settlement) =>
            SiegesSystem.OrderSiege(party, settlement);

        /// <summary>
        /// Internal camp checks, separate from the public SiegeAssaultReason and
        /// SiegeSurrenderReason below.
        /// </summary>
        internal string SiegeCampReason(SiegeState siege, bool ready) => SiegesSystem.SiegeCampReason(siege, ready);

        public string SiegeAssaultReason() => SiegesSystem.SiegeAssaultReason();

        /// <summary>
        /// The capture policy chosen by the caller is passed through to the assault.
        /// DemandSiegeSurrender takes the same policy type.
        /// </summary>
        public CommandResult AssaultSettlement(SiegeCapturePolicy policy) =>
            SiegesSystem.AssaultSettlement(policy);

        internal string SurrenderCampReason(SiegeState siege) => SiegesSystem.SurrenderCampReason(siege);

        public string SiegeSurrenderReason() => SiegesSystem.SiegeSurrenderReason();

        public CommandResult DemandSiegeSurrender(SiegeCapturePolicy policy) =>
            SiegesSystem.DemandSiegeSurrender(policy);

        public CommandResult AbandonSiege() => SiegesSystem.AbandonSiege();

        public void EndPartySiege(Party party, string reason) => SiegesSystem.EndPartySiege(party, reason);

        public void EndSiege(SiegeState siege, string reason) => SiegesSystem.EndSiege(siege, reason);

        /// <summary>
        /// Defaults to advancing siege progress. Passing false forwards the update with progress
        /// disabled.
        /// </summary>
        public void UpdateSieges(bool advanceProgress = true) => SiegesSystem.UpdateSieges(advanceProgress);

        public void DailySieges() => SiegesSystem.DailySieges();
        /// <summary>
        /// Created on first access and cached in its backing field, so every sortie member below
        /// shares one instance.
        /// </summary>
        internal SiegeSortiesSystem SiegeSortiesSystem =>
            _siegeSortiesSystem ?? (_siegeSortiesSystem = new SiegeSortiesSystem(this));

        public string SallyReason() => SiegeSortiesSystem.SallyReason();
        public CommandResult SallyOut() => SiegeSortiesSystem.SallyOut();
        public string BreakOutReason() => SiegeSortiesSystem.BreakOutReason();
        public CommandResult BreakOutOfSettlement() => SiegeSortiesSystem.BreakOutOfSettlement();
        public string BreakInReason(string settlementId) => SiegeSortiesSystem.BreakInReason(settlementId);
        public CommandResult BreakIntoSettlement(string settlementId) => SiegeSortiesSystem.BreakIntoSettlement(settlementId);
        /// <summary>
        /// The public name BesiegedAgainst forwards to the sorties system's ShutOut with the same
        /// party and settlement.
        /// </summary>
        public bool BesiegedAgainst(Party p, Settlement s) => SiegeSortiesSystem.ShutOut(p, s);
        /// <summary>
        /// A null encounter, or an encounter whose Sortie is null, both give an empty string, so
        /// callers never receive null here.
        /// </summary>
        public string SortieOf(Encounter enc) => enc?.Sortie ?? "";
        /// <summary>
        /// Internal completion and cancellation hooks for sortie encounters.
        /// </summary>
        internal void CompleteSiegeSortie(Encounter enc, BattleResult result, BattleReport report) =>
            SiegeSortiesSystem.Complete(enc, result, report);
        internal void CancelSiegeSortie(Encounter enc) => SiegeSortiesSystem.Cancel(enc);
        /// <summary>
        /// Internal trigger that asks the sorties system to start any pending keep battles.
        /// </summary>
        internal void StartPendingKeepBattles() => SiegeSortiesSystem.StartPendingKeepBattles();
        /// <summary>
        /// Engine building, clearing and the AI siege-works planning all forward to the siege works
        /// system.
        /// </summary>
        public int SiegeEngineering(SiegeState siege) => SiegeWorksSystem.SiegeEngineering(siege);
        public double SiegeBuildRate(SiegeState siege) => SiegeWorksSystem.SiegeBuildRate(siege);
        public string SiegeBuildReason(int slot, SiegeEngineKind kind) => SiegeWorksSystem.SiegeBuildReason(slot, kind);
        public CommandResult BuildSiegeEngine(int slot, SiegeEngineKind kind) => SiegeWorksSystem.BuildSiegeEngine(slot, kind);
        public CommandResult ClearSiegeEngine(int slot) => SiegeWorksSystem.ClearSiegeEngine(slot);
        /// <summary>
        /// The elapsed amount is passed through unchanged to advance the works of one siege.
        /// </summary>
        internal void AdvanceSiegeWorks(SiegeState siege, double elapsed) => SiegeWorksSystem.AdvanceSiegeWorks(siege, elapsed);
        internal void PlanAiSiegeWorks(SiegeState siege) => SiegeWorksSystem.PlanAiSiegeWorks(siege);
        internal bool AiSiegeWorksReady(SiegeState siege) => SiegeWorksSystem.AiSiegeWorksReady(siege);

        // ------------------------------------------------------------------
        // Training - athletics, roguery, charm, battle skills, engineering, diplomacy
        // ------------------------------------------------------------------

        /// Athletics while travelling overland, for the player's heroes present in the party who do not ride.
        internal void TrainAthleticsOnTheMarch(Party p, double travelled)
        {
            // Does nothing for a null party, for no distance or negative distance, for parties
            // outside the player clan, and for player-clan parties that are neither the main party
            // nor a player military party.
            if (p == null || travelled <= 0 || p.ClanId != State.PlayerClanId
                || (p.Kind != PartyKind.MainParty && !IsPlayerMilitaryParty(p)))
                return;
            // Hero ids are looked up in State.Heroes. Missing, inactive or absent heroes are
            // dropped, and the query is turned into a list before any experience is granted.
            foreach (var h in p.Troops.Heroes.Select(id => State.Heroes.Get(id))
                .Where(h => h != null && h.State == HeroState.Active && IsPresentPartyHero(p, h))
                .ToList())
                if (!HeroRides(h))
                    GrantDailySkillExperience(h, "athletics", travelled * 3.0, 60.0);
        }

        /// <summary>
        /// Always targets the player hero with the flag set to true, whatever the source of the
        /// roguery.
        /// </summary>
        internal void TrainRoguery(double xp) => GrantSkillExperience(State.PlayerHero, "roguery", xp, true);

        internal void TrainCharm(int relationGained)
        {
            // A zero or negative relation change, or no player hero, grants nothing.
            if (relationGained <= 0 || State.PlayerHero == null) return;
            // Grants 6 XP per relation point, so a gain of 5 gives 30 charm XP. The value 80 is
            // passed along as the last argument.
            GrantDailySkillExperience(State.PlayerHero, "charm", relationGained * 6.0, 80.0);
        }

        /// <summary>
        /// Grants up to three awards: weapon XP for taking part, athletics XP for fighting
        /// unmounted, and credit XP for kills and damage.
        /// </summary>
        internal void TrainBattleSkills(Combatant fighter, Hero hero, double enemyTierDowned, HeroBattleCredit credit,
            bool participated = true)
        {
            // A null hero or a dead hero gets nothing from the battle.
            if (hero == null || hero.State == HeroState.Dead) return;
            // Uses the credited weapon skill only when it appears in SkillIds.Weapons. Otherwise
            // it falls back to the hero's main weapon skill, which is also used when there is no
            // credit.
            var wep = credit != null && SkillIds.Weapons.Contains(credit.WeaponSkill) ? credit.WeaponSkill : MainWeaponSkill(hero);
            if (participated)
                GrantSkillExperience(hero, wep, Math.Min(60, 10 + 2 * enemyTierDowned), false);
            // A null fighter counts as unmounted here, because fighter?.Mount is then null.
            if (participated && fighter?.Mount == null)
                GrantSkillExperience(hero, "athletics", Math.Min(40, 8 + 1 * enemyTierDowned), false);
            // Applies even when participated is false, as long as the credit shows kill tiers or
            // positive damage.
            if (credit != null && (credit.KilledTiers > 0 || credit.Damage > 0))
                GrantSkillExperience(hero, wep,
                    Math.Min(CreditXpBattleCap, credit.KilledTiers * 12.0 + Math.Max(0.0, credit.Damage) * WeaponXpPerDamage),
                    true);
        }

        /// <summary>
        /// Passes the hours and both sides' built flags and finished counts through to the training
        /// system as they are.
        /// </summary>
        internal void TrainSiegeEngineers(SiegeState siege, double hours,
            bool attackersBuilt, int attackersFinished, bool defendersBuilt, int defendersFinished)
        {
            SkillTrainingSystem.TrainSiegeEngineers(siege, hours, attackersBuilt, attackersFinished, defendersBuilt, defendersFinished);
        }

        /// <summary>
        /// Diplomacy training has a plain XP form and a ransom form that takes a troop count.
        /// </summary>
        internal void TrainDiplomacy(double xp) => SkillTrainingSystem.TrainDiplomacy(xp);

        internal void TrainDiplomacyForRansom(long troops) => SkillTrainingSystem.TrainDiplomacyForRansom(troops);

        // ------------------------------------------------------------------
        // Smithing - the smithy, heroes' stamina, refining, smelting, forging
        // ------------------------------------------------------------------

        public void EnsureSmithingFields() => SmithingSystem.EnsureSmithingFields();

        /// <summary>
        /// The smithing members forward to the smithing system: party smiths, stamina, materials,
        /// refining, smelting, research, forging and crafting orders.
        /// </summary>
        public IEnumerable<Hero> PartySmiths() => SmithingSystem.PartySmiths();

        public bool HasHeroPerk(Hero hero, string perkId) => SmithingSystem.HasHeroPerk(hero, perkId);

        public double SmithingMaxStamina(Hero hero) => SmithingSystem.SmithingMaxStamina(hero);

        public double SmithingStamina(Hero hero) => SmithingSystem.SmithingStamina(hero);

        /// <summary>
        /// Internal hourly tick, called alongside the other hourly hooks.
        /// </summary>
        internal void HourlySmithing() => SmithingSystem.HourlySmithing();

        public string SmithyReason() => SmithingSystem.SmithyReason();

        public string SmithReason(string heroId) => SmithingSystem.SmithReason(heroId);

        public int MaterialCount(Party party, SmithingMaterial m) => SmithingSystem.MaterialCount(party, m);

        /// <summary>
        /// Internal material change by a signed delta for one party and material.
        /// </summary>
        internal void AddMaterial(Party party, SmithingMaterial m, int delta) => SmithingSystem.AddMaterial(party, m, delta);

        public IEnumerable<RefiningRecipe> KnownRecipes(Hero smith) => SmithingSystem.KnownRecipes(smith);

        public string RefineReason(string heroId, string recipeId) => SmithingSystem.RefineReason(heroId, recipeId);

        public CommandResult Refine(string heroId, string recipeId) => SmithingSystem.Refine(heroId, recipeId);

        /// <summary>
        /// Returns a SortedDictionary, so the preview's materials come back in key order.
        /// </summary>
        public SortedDictionary<SmithingMaterial, int> SmeltingPreview(string itemId) => SmithingSystem.SmeltingPreview(itemId);

        public bool CanSmelt(string itemId) => SmithingSystem.CanSmelt(itemId);

        public string SmeltReason(string heroId, string itemId) => SmithingSystem.SmeltReason(heroId, itemId);

        public CommandResult Smelt(string heroId, string itemId) => SmithingSystem.Smelt(heroId, itemId);

        public bool PartUnlocked(string partId) => SmithingSystem.PartUnlocked(partId);

        public int ResearchPoints(WeaponClass c) => SmithingSystem.ResearchPoints(c);

        public int ResearchNeeded(WeaponClass c) => SmithingSystem.ResearchNeeded(c);

        /// <summary>
        /// Returns the list of strings that the smithing system produces when research points are
        /// added to a weapon class.
        /// </summary>
        internal List<string> AddResearch(WeaponClass c, int points) => SmithingSystem.AddResearch(c, points);

        /// <summary>
        /// forOrder defaults to false, so a plain preview is made unless the caller asks for the
        /// order variant.
        /// </summary>
        public WeaponDesignPreview PreviewWeapon(string heroId, WeaponClass c, IList<string> partIds, bool forOrder = false) => SmithingSystem.PreviewWeapon(heroId, c, partIds, forOrder);

        /// <summary>
        /// work defaults to null when no ForgingWork is supplied.
        /// </summary>
        public CommandResult Forge(string heroId, WeaponClass c, IList<string> partIds, string name, ForgingWork work = null) => SmithingSystem.Forge(heroId, c, partIds, name, work);

        public IEnumerable<CraftingOrderState> OrdersAt(string settlementId) => SmithingSystem.OrdersAt(settlementId);

        public CraftingOrderState Order(string orderId) => SmithingSystem.Order(orderId);

        /// <summary>
        /// Takes the caller's RandomStream, so order creation draws from the random source it is
        /// given.
        /// </summary>
        internal CraftingOrderState CreateOrder(Settlement town, int slot, RandomStream rng) => SmithingSystem.CreateOrder(town, slot, rng);

        internal void DailySmithingOrders() => SmithingSystem.DailySmithingOrders();

        /// <summary>
        /// Static, so the name binds to the SmithingSystem type, and orders can be scored without a
        /// campaign instance.
        /// </summary>
        public static OrderEvaluation EvaluateOrder(CraftingOrderState order, WeaponStats delivered, long deliveredValue) => SmithingSystem.EvaluateOrder(order, delivered, deliveredValue);

        /// <summary>
        /// Takes the same hero and part ids as PreviewWeapon and Forge, plus the order id.
        /// </summary>
        public string OrderReason(string heroId, string orderId, IList<string> partIds) => SmithingSystem.OrderReason(heroId, orderId, partIds);
    }
}
