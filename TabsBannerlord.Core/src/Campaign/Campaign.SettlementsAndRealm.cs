/*
 * Gathers the campaign's settlement, realm and side features on the partial Campaign class, where
 * nearly every member passes its arguments to one subsystem and returns that subsystem's result
 * unchanged. Most features come as a Reason method returning a string next to a command returning
 * CommandResult, and trades or peace add a Quote call before the command. Daily and hourly members
 * take no arguments and return nothing, so they act only on state the subsystems reach themselves.
 * The work actually done here is limited to the militia formulas, the role perk lookup, the
 * relation bonus rounding, the health multiplier product and the lazily built family law and perks
 * subsystems.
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
        #region Tournaments
        /// <summary>
        /// The members in this file only forward to the subsystem that owns each feature. Rules,
        /// checks and state changes live in those subsystems, not here.
        /// </summary>
        public CommandResult PlaceTournamentBet(long amount) => TournamentsSystem.PlaceTournamentBet(amount);
        /// <summary>
        /// The run comes from the caller and is not looked up here, so the match returned belongs
        /// to whatever run state is passed in.
        /// </summary>
        public TournamentMatchState NextSpectatorMatch(TournamentRunState run) => TournamentsSystem.NextSpectatorMatch(run);
        public string TournamentWatchReason() => TournamentsSystem.TournamentWatchReason();
        public CommandResult SkipSpectatorMatch() => TournamentsSystem.SkipSpectatorMatch();
        /// <summary>
        /// attemptId and teamAWon go through as given; the campaign records no open attempt, so any
        /// check that the id matches a started match can only happen in the subsystem.
        /// </summary>
        public CommandResult CompleteSpectatorMatch(string attemptId, bool teamAWon) => TournamentsSystem.CompleteSpectatorMatch(attemptId, teamAWon);
        public string TournamentFightReason() => TournamentsSystem.TournamentFightReason();
        /// <summary>
        /// Nothing here keeps the returned plan, so the plan a caller later hands to
        /// BeginTournamentMatch is the only link between the two calls.
        /// </summary>
        public BattlePlan PrepareTournamentMatch() => TournamentsSystem.PrepareTournamentMatch();
        /// <summary>
        /// Returns a string instead of a CommandResult, unlike the other tournament commands.
        /// </summary>
        public string BeginTournamentMatch(BattlePlan plan) => TournamentsSystem.BeginTournamentMatch(plan);
        /// <summary>
        /// Returns nothing, so the caller gets no result back from an abort.
        /// </summary>
        public void AbortTournamentMatch(string reason) => TournamentsSystem.AbortTournamentMatch(reason);
        /// <summary>
        /// Both outcome flags pass through separately, so a team win with the player knocked out
        /// reaches the subsystem as true and true.
        /// </summary>
        public CommandResult CompleteTournamentMatch(string attemptId, bool playerTeamWon, bool playerKnockedOut) => TournamentsSystem.CompleteTournamentMatch(attemptId, playerTeamWon, playerKnockedOut);
        public string TournamentWithdrawReason() => TournamentsSystem.TournamentWithdrawReason();
        public CommandResult WithdrawFromTournament() => TournamentsSystem.WithdrawFromTournament();
        public void MarkTournamentResultSeen() => TournamentsSystem.MarkTournamentResultSeen();
        #endregion Tournaments

        #region Settlements
        /// <summary>
        /// Per-settlement militia factor, fixed by the settlement id alone, so every call and every
        /// reload gives the same value without storing it. The "militia|" prefix keeps this hash
        /// separate from any other hash taken of the same id. The remainder lies in 0..1000, so the
        /// factor starts at 0.75 and rises by at most 0.5.
        /// </summary>
        public static double MilitiaTradition(string settlementId)
            => .75 + .5 * (StableHash.Fnv1a64("militia|" + settlementId) % 1001) / 1000.0;
        /// <summary>
        /// Villages always start with 10 militia, and types other than town, castle or village
        /// start with 30. Towns get prosperity / 10 and castles prosperity / 9, each scaled by
        /// MilitiaTradition. Negative prosperity counts as zero. For example, a town at 3000
        /// prosperity with a tradition of 1.1 gives 3000 / 10 * 1.1 = 330. Math.Round sends exact
        /// halves to the even integer.
        /// </summary>
        public static int StartingMilitia(SettlementType type, string settlementId, double prosperity) => type switch
        {
            SettlementType.Village => 10,
            SettlementType.Town or SettlementType.Castle => (int)Math.Round(Math.Max(0, prosperity) / (type == SettlementType.Town ? 10 : 9) * MilitiaTradition(settlementId)),
            _ => 30
        };

        /// <summary>
        /// Goes from a fief to its villages, while BoundFief goes from a village back to one fief;
        /// the enumerable is handed on as the subsystem returns it.
        /// </summary>
        public IEnumerable<Settlement> BoundVillages(Settlement fief) => SettlementStatsSystem.BoundVillages(fief);
        public Settlement BoundFief(Settlement village) => SettlementStatsSystem.BoundFief(village);
        public VillageProductDef VillageProduct(Settlement village) => SettlementStatsSystem.VillageProduct(village);
        public double VillageFoodToFief(Settlement village) => SettlementStatsSystem.VillageFoodToFief(village);
        /// <summary>
        /// Takes the fief explicitly and does not call BoundFief, so a caller can test any pair of
        /// village and fief.
        /// </summary>
        public bool VillageSuppliesFief(Settlement village, Settlement fief) => SettlementStatsSystem.VillageSuppliesFief(village, fief);
        public double FoodCapacity(Settlement s) => SettlementStatsSystem.FoodCapacity(s);
        public double CivilianFoodBase(Settlement s) => SettlementStatsSystem.CivilianFoodBase(s);
        public double SettlementCivilianFood(Settlement s) => SettlementStatsSystem.SettlementCivilianFood(s);
        public double SettlementMouths(Settlement s) => SettlementStatsSystem.SettlementMouths(s);
        public double SoldierFood(Settlement s) => SettlementStatsSystem.SoldierFood(s);
        /// <summary>
        /// SettlementFoodNeed and the food figures above are separate calls; the campaign does not
        /// add them together itself.
        /// </summary>
        public double SettlementFoodNeed(Settlement s) => SettlementStatsSystem.SettlementFoodNeed(s);
        /// <summary>
        /// None of the forecasts is cached on the campaign, so each call goes to the subsystem
        /// again.
        /// </summary>
        public FoodForecast SettlementFoodForecast(Settlement s) => SettlementStatsSystem.SettlementFoodForecast(s);
        public StatForecast SettlementProsperityForecast(Settlement s) => SettlementStatsSystem.SettlementProsperityForecast(s);
        public StatForecast VillageHearthForecast(Settlement village) => SettlementStatsSystem.VillageHearthForecast(village);
        /// <summary>
        /// Differs from StartingMilitia above: that one is static and needs only type, id and
        /// prosperity, while this one goes through the subsystem with the whole settlement.
        /// </summary>
        public double MilitiaTarget(Settlement s) => SettlementStatsSystem.MilitiaTarget(s);
        public StatForecast SettlementMilitiaForecast(Settlement s) => SettlementStatsSystem.SettlementMilitiaForecast(s);
        public int WallLevel(Settlement s) => SettlementStatsSystem.WallLevel(s);
        /// <summary>
        /// Takes a SiegeState rather than a Settlement, unlike the other members in this region.
        /// </summary>
        public double SiegeWallMaxHealth(SiegeState siege) => SettlementStatsSystem.SiegeWallMaxHealth(siege);
        /// <summary>
        /// Takes no settlement, so the daily update covers whatever settlements the subsystem
        /// reaches, not one chosen by the caller.
        /// </summary>
        public void DailySettlementStats() => SettlementStatsSystem.DailySettlementStats();

        #endregion Settlements

        #region Raids and patrols
        /// <summary>
        /// Returns nothing, so anything it produces can only come back through the hostiles and
        /// options lists the caller passes in, or through campaign state; the caller owns both
        /// lists.
        /// </summary>
        internal void LordRaidOptions(Party party, Clan clan, double myStrength,
            List<(Party, double, double)> hostiles, List<AiOption> options)
            => RaidAiSystem.LordRaidOptions(party, clan, myStrength, hostiles, options);
        #endregion Raids and patrols

        #region Horse markets

        /// <summary>
        /// IsHorseRanch and HasHorseMarket are static and can be called without a campaign, while
        /// HorseMarketSize takes the same kind of settlement through the instance.
        /// </summary>
        public static bool IsHorseRanch(Settlement s) => HorseMarketsSystem.IsHorseRanch(s);
        public static bool HasHorseMarket(Settlement s) => HorseMarketsSystem.HasHorseMarket(s);
        public int HorseMarketSize(Settlement s) => HorseMarketsSystem.HorseMarketSize(s);
        /// <summary>
        /// Keyed by settlement id, while HorseMarketSize takes the Settlement itself.
        /// </summary>
        public List<HorseState> MarketHorses(string settlementId) => HorseMarketsSystem.MarketHorses(settlementId);
        internal void PruneHorseMarkets() => HorseMarketsSystem.PruneHorseMarkets();

        public string HorseMarketReason() => HorseMarketsSystem.HorseMarketReason();
        public long HorseBuyPrice(HorseState horse) => HorseMarketsSystem.HorseBuyPrice(horse);
        /// <summary>
        /// The quote and BuyHorse take the same horse id; nothing here carries a quote into the
        /// purchase, so BuyHorse works from the id alone.
        /// </summary>
        public HorseTradeQuote QuoteHorsePurchase(string horseId) => HorseMarketsSystem.QuoteHorsePurchase(horseId);
        public CommandResult BuyHorse(string horseId) => HorseMarketsSystem.BuyHorse(horseId);
        /// <summary>
        /// Sales follow the same split: the quote and SellHorse both take only the horse id.
        /// </summary>
        public HorseTradeQuote QuoteHorseSale(string horseId) => HorseMarketsSystem.QuoteHorseSale(horseId);
        public CommandResult SellHorse(string horseId) => HorseMarketsSystem.SellHorse(horseId);

        public StudFarmState StudFarm(string settlementId) => HorseMarketsSystem.StudFarm(settlementId);
        /// <summary>
        /// Takes no settlement id, so it gives a single figure that is not tied to any one stud
        /// farm.
        /// </summary>
        public int StudCapacity() => HorseMarketsSystem.StudCapacity();
        public IEnumerable<HorseState> StudHorses(string settlementId) => HorseMarketsSystem.StudHorses(settlementId);
        /// <summary>
        /// Internal, unlike the other stud reason methods, so only code in the same assembly can
        /// ask for it.
        /// </summary>
        internal string StudVisitReason(string settlementId) => HorseMarketsSystem.StudVisitReason(settlementId);
        public string BuyStudFarmReason() => HorseMarketsSystem.BuyStudFarmReason();
        public CommandResult BuyStudFarm() => HorseMarketsSystem.BuyStudFarm();
        public string SellStudFarmReason(string settlementId) => HorseMarketsSystem.SellStudFarmReason(settlementId);
        public CommandResult SellStudFarm(string settlementId) => HorseMarketsSystem.SellStudFarm(settlementId);
        public string StableAtStudReason(string horseId) => HorseMarketsSystem.StableAtStudReason(horseId);
        public CommandResult StableAtStud(string horseId) => HorseMarketsSystem.StableAtStud(horseId);
        public string TakeFromStudReason(string horseId) => HorseMarketsSystem.TakeFromStudReason(horseId);
        public CommandResult TakeFromStud(string horseId) => HorseMarketsSystem.TakeFromStud(horseId);
        public int GestationDays() => HorseMarketsSystem.GestationDays();
        /// <summary>
        /// BreedReason and BreedHorses both take the mare id first and the stallion id second;
        /// swapping them puts each horse into the other parameter.
        /// </summary>
        public string BreedReason(string mareId, string stallionId) => HorseMarketsSystem.BreedReason(mareId, stallionId);
        public CommandResult BreedHorses(string mareId, string stallionId) => HorseMarketsSystem.BreedHorses(mareId, stallionId);
        /// <summary>
        /// Takes the mare as a HorseState and the stud as a Settlement, not as ids, so the caller
        /// has already resolved both.
        /// </summary>
        internal HorseState Foal(HorseState mare, Settlement stud) => HorseMarketsSystem.Foal(mare, stud);
        #endregion Horse markets

        #region Discoveries
        internal void PlaceDiscoverySites() => DiscoveriesSystem.PlaceDiscoverySites();

        /// <summary>
        /// Static, so a site kind can be named without a campaign.
        /// </summary>
        public static string SiteKindName(SiteKind kind) => DiscoveriesSystem.SiteKindName(kind);
        public List<DiscoverySite> KnownSites() => DiscoveriesSystem.KnownSites();
        public DiscoverySite Site(string id) => DiscoveriesSystem.Site(id);
        /// <summary>
        /// SiteHere returns the site object and SiteHereId below returns its id; both ask the
        /// subsystem again on every call.
        /// </summary>
        internal DiscoverySite SiteHere() => DiscoveriesSystem.SiteHere();
        /// <summary>
        /// An expression-bodied property, so each read calls the subsystem and nothing is stored on
        /// the campaign.
        /// </summary>
        public string SiteHereId => DiscoveriesSystem.SiteHereId;

        /// <summary>
        /// Takes no arguments, so the hourly pass works on whatever state the subsystem reaches.
        /// </summary>
        internal void HourlyDiscoveries() => DiscoveriesSystem.HourlyDiscoveries();
        internal int BestScout() => DiscoveriesSystem.BestScout();
        public StoryPrompt SitePrompt(string siteId) => DiscoveriesSystem.SitePrompt(siteId);
        /// <summary>
        /// siteId is the same id that SitePrompt takes, and the option string goes through
        /// unchanged.
        /// </summary>
        public CommandResult ExploreSite(string siteId, string option) => DiscoveriesSystem.ExploreSite(siteId, option);
        #endregion Discoveries

        #region Settlement management

        public void EnsureGovernanceFields() => GovernanceSystem.EnsureGovernanceFields();
        /// <summary>
        /// IsSettlementProject and ProjectDays are static, so a project id can be checked and its
        /// length read without a campaign, while its name, cost, timber and tools go through the
        /// instance.
        /// </summary>
        public static bool IsSettlementProject(string id) => GovernanceSystem.IsSettlementProject(id);
        public string ProjectName(string id) => GovernanceSystem.ProjectName(id);
        public long ProjectCost(string id) => GovernanceSystem.ProjectCost(id);
        public int ProjectTimber(string id) => GovernanceSystem.ProjectTimber(id);
        public int ProjectTools(string id) => GovernanceSystem.ProjectTools(id);
        public static int ProjectDays(string id) => GovernanceSystem.ProjectDays(id);
        /// <summary>
        /// The level is looked up per settlement, so the same project id can return different
        /// levels for different settlements.
        /// </summary>
        public int ProjectLevel(Settlement settlement, string id) => GovernanceSystem.ProjectLevel(settlement, id);
        internal bool IsGovernedSettlement(Settlement settlement) => GovernanceSystem.IsGovernedSettlement(settlement);
        public double GovernanceTaxFactor(Settlement settlement) => GovernanceSystem.GovernanceTaxFactor(settlement);
        /// <summary>
        /// The caller supplies baseConsumption, and the subsystem returns this settlement's figure
        /// from it.
        /// </summary>
        public double SettlementFoodConsumption(Settlement settlement, double baseConsumption)
            => GovernanceSystem.SettlementFoodConsumption(settlement, baseConsumption);
        public double SettlementSecurityChange(Settlement settlement) => GovernanceSystem.SettlementSecurityChange(settlement);
        public double SettlementLoyaltyChange(Settlement settlement) => GovernanceSystem.SettlementLoyaltyChange(settlement);
        public StatForecast SettlementLoyaltyForecast(Settlement settlement) => GovernanceSystem.SettlementLoyaltyForecast(settlement);
        internal string SettlementManagementReason() => GovernanceSystem.SettlementManagementReason();
        public string SettlementPolicyReason(TaxPolicy policy) => GovernanceSystem.SettlementPolicyReason(policy);
        /// <summary>
        /// The policy check and the change are separate calls taking the same TaxPolicy.
        /// </summary>
        public CommandResult SetSettlementPolicy(TaxPolicy policy) => GovernanceSystem.SetSettlementPolicy(policy);
        public string ProjectStartReason(string id) => GovernanceSystem.ProjectStartReason(id);
        public CommandResult StartSettlementProject(string id) => GovernanceSystem.StartSettlementProject(id);
        internal void ConsumeProjectCargo(string goodId, int count) => GovernanceSystem.ConsumeProjectCargo(goodId, count);
        public string CancelSettlementProjectReason() => GovernanceSystem.CancelSettlementProjectReason();
        public CommandResult CancelSettlementProject() => GovernanceSystem.CancelSettlementProject();
        internal bool SyncSettlementManagementOwner(Settlement settlement) => GovernanceSystem.SyncSettlementManagementOwner(settlement);
        /// <summary>
        /// DailyGovernance and DailySettlementStats are separate calls with no arguments; neither
        /// one runs the other here.
        /// </summary>
        public void DailyGovernance() => GovernanceSystem.DailyGovernance();
        #endregion Settlement management

        #region Smithing developer

        /// <summary>
        /// heroId is optional and is passed on as null when left out.
        /// </summary>
        public string DeveloperSmithingReason(string heroId = null) => SmithingDeveloperSystem.DeveloperSmithingReason(heroId);
        public CommandResult DeveloperAddSmithingMaterials() => SmithingDeveloperSystem.DeveloperAddSmithingMaterials();
        public CommandResult DeveloperClearSmithingMaterials() => SmithingDeveloperSystem.DeveloperClearSmithingMaterials();
        /// <summary>
        /// The level goes through with no range check on the campaign.
        /// </summary>
        public CommandResult DeveloperSetSmithingSkill(string heroId, int level) => SmithingDeveloperSystem.DeveloperSetSmithingSkill(heroId, level);
        public CommandResult DeveloperRestoreSmithingStamina(string heroId) => SmithingDeveloperSystem.DeveloperRestoreSmithingStamina(heroId);
        public CommandResult DeveloperLearnAllSmithingParts() => SmithingDeveloperSystem.DeveloperLearnAllSmithingParts();
        public CommandResult DeveloperNewSmithingOrders() => SmithingDeveloperSystem.DeveloperNewSmithingOrders();
        /// <summary>
        /// link defaults to null when left out.
        /// </summary>
        internal CommandResult DeveloperDone(string message, string link = null) => SmithingDeveloperSystem.DeveloperDone(message, link);
        #endregion Smithing developer

        #region Underworld and alleys
        internal void EnsureAlleys() => UnderworldSystem.EnsureAlleys();
        /// <summary>
        /// Takes a Settlement, while Alley below takes an alley id; both return the subsystem's
        /// AlleyState objects.
        /// </summary>
        public List<AlleyState> AlleysOf(Settlement s) => UnderworldSystem.AlleysOf(s);
        public AlleyState Alley(string id) => UnderworldSystem.Alley(id);
        public bool OwnsAlley(AlleyState a) => UnderworldSystem.OwnsAlley(a);
        /// <summary>
        /// Income comes back as a long, like ProjectCost and HorseBuyPrice.
        /// </summary>
        public long AlleyIncome(AlleyState a) => UnderworldSystem.AlleyIncome(a);
        internal void DailyAlleys() => UnderworldSystem.DailyAlleys();
        /// <summary>
        /// The overseer check and command both take the alley id first and the hero id second,
        /// while recall needs only the alley id.
        /// </summary>
        public string AssignOverseerReason(string alleyId, string heroId) => UnderworldSystem.AssignOverseerReason(alleyId, heroId);
        public CommandResult AssignOverseer(string alleyId, string heroId) => UnderworldSystem.AssignOverseer(alleyId, heroId);
        public string RecallOverseerReason(string alleyId) => UnderworldSystem.RecallOverseerReason(alleyId);
        public CommandResult RecallOverseer(string alleyId) => UnderworldSystem.RecallOverseer(alleyId);
        public List<Hero> DungeonPrisonersHere() => UnderworldSystem.DungeonPrisonersHere();
        public string PrisonBreakReason(string heroId) => UnderworldSystem.PrisonBreakReason(heroId);
        public string AlleyFightReason(string alleyId) => UnderworldSystem.AlleyFightReason(alleyId);
        /// <summary>
        /// PreparePrisonBreak and PrepareAlleyFight return a BattlePlan, as PrepareTournamentMatch
        /// does, and the mission is later closed through CompleteCrimeMission with a mission string
        /// and a CrimeMissionResult.
        /// </summary>
        public BattlePlan PreparePrisonBreak(string heroId) => UnderworldSystem.PreparePrisonBreak(heroId);
        public BattlePlan PrepareAlleyFight(string alleyId) => UnderworldSystem.PrepareAlleyFight(alleyId);
        /// <summary>
        /// inDungeon passes through as given; the campaign does not check where the prisoner is
        /// held.
        /// </summary>
        public BattlePlan PrepareExecutionScene(string heroId, bool inDungeon) => UnderworldSystem.PrepareExecutionScene(heroId, inDungeon);
        public CommandResult CompleteCrimeMission(string mission, CrimeMissionResult r) => UnderworldSystem.CompleteCrimeMission(mission, r);

        #endregion Underworld and alleys

        #region Diplomacy

        public void EnsureDiplomacyFields() => DiplomacySystem.EnsureDiplomacyFields();
        /// <summary>
        /// Takes two faction ids and returns a whole number of days as a long.
        /// </summary>
        public long TruceDaysRemaining(string a, string b) => DiplomacySystem.TruceDaysRemaining(a, b);
        internal bool DiplomacyFactionReserved(string factionId) => DiplomacySystem.DiplomacyFactionReserved(factionId);
        internal bool KnownDiplomacyFaction(string factionId) => DiplomacySystem.KnownDiplomacyFaction(factionId);
        internal bool HasIndependentDiplomacyObligations() => DiplomacySystem.HasIndependentDiplomacyObligations();
        internal Clan LivingDiplomacyRuler(string kingdomId) => DiplomacySystem.LivingDiplomacyRuler(kingdomId);
        internal string PlayerDiplomacyReason(string targetKingdomId) => DiplomacySystem.PlayerDiplomacyReason(targetKingdomId);
        /// <summary>
        /// The war check and the declaration take the same kingdom id; peace has a quote returning
        /// a TradeQuote before MakeKingdomPeace.
        /// </summary>
        public string DeclareKingdomWarReason(string targetKingdomId) => DiplomacySystem.DeclareKingdomWarReason(targetKingdomId);
        public CommandResult DeclareKingdomWar(string targetKingdomId) => DiplomacySystem.DeclareKingdomWar(targetKingdomId);
        public TradeQuote QuoteKingdomPeace(string targetKingdomId) => DiplomacySystem.QuoteKingdomPeace(targetKingdomId);
        public CommandResult MakeKingdomPeace(string targetKingdomId) => DiplomacySystem.MakeKingdomPeace(targetKingdomId);
        /// <summary>
        /// With the default arguments this records a truce with a payment of 0.
        /// </summary>
        internal void AddDiplomacyTruce(string a, string b, string payer = "", string recipient = "", long payment = 0)
            => DiplomacySystem.AddDiplomacyTruce(a, b, payer, recipient, payment);
        internal string DiplomacyFactionName(string id) => DiplomacySystem.DiplomacyFactionName(id);
        /// <summary>
        /// Takes both faction ids and a message, and returns nothing.
        /// </summary>
        internal void FinishDiplomacyChange(string a, string b, string message) => DiplomacySystem.FinishDiplomacyChange(a, b, message);
        internal void RemoveExpiredPairTruces(string a, string b) => DiplomacySystem.RemoveExpiredPairTruces(a, b);
        internal void MigrateIndependentDiplomacy(string oldFactionId, string newFactionId) => DiplomacySystem.MigrateIndependentDiplomacy(oldFactionId, newFactionId);
        public double KingdomMilitaryStrength(string kingdomId) => DiplomacySystem.KingdomMilitaryStrength(kingdomId);
        internal bool DiplomacyFrontier(string a, string b) => DiplomacySystem.DiplomacyFrontier(a, b);
        /// <summary>
        /// Like the other daily members, it takes no arguments and returns nothing.
        /// </summary>
        public void DailyDiplomacy() => DiplomacySystem.DailyDiplomacy();
        #endregion Diplomacy

        #region Family policies and inheritance

        /// <summary>
        /// The subsystem is built on first access, with this campaign as its owner, and the same
        /// instance is reused after that. The check and the assignment are not done as a single
        /// atomic step.
        /// </summary>
        internal FamilyLawSystem FamilyLawSystem
            => _familyLawSystem ?? (_familyLawSystem = new FamilyLawSystem(this));
        /// <summary>
        /// IsNoble and MoveHeroToClan go to FamiliesSystem, while the clan line and divorce members
        /// below go to FamilyLawSystem.
        /// </summary>
        public bool IsNoble(Hero h) => FamiliesSystem.IsNoble(h);
        /// <summary>
        /// The campaign-level name differs from the subsystem call, MoveToClan, but the arguments
        /// pass through unchanged.
        /// </summary>
        internal void MoveHeroToClan(Hero h, Clan to) => FamiliesSystem.MoveToClan(h, to);
        /// <summary>
        /// Any member from here down to Divorce can be the one that first builds FamilyLawSystem;
        /// ClanLineEnded forwards to LineEnded, whose name differs.
        /// </summary>
        public bool ClanLineEnded(Clan clan) => FamilyLawSystem.LineEnded(clan);
        public Hero ClanHeir(Clan clan) => FamilyLawSystem.ClanHeir(clan);
        internal void InheritExtinctClans() => FamilyLawSystem.InheritExtinctClans();
        public Clan DivorceDestination(Hero spouse) => FamilyLawSystem.DivorceDestination(spouse);
        /// <summary>
        /// DivorceReason and Divorce take no hero, so no spouse is passed in from here.
        /// </summary>
        public string DivorceReason() => FamilyLawSystem.DivorceReason();
        public CommandResult Divorce() => FamilyLawSystem.Divorce();
        #endregion Family policies and inheritance

        #region Settlement food

        /// <summary>
        /// IsFoodGood and OpeningFood are static, so they read nothing from this campaign;
        /// OpeningFood still takes a Settlement.
        /// </summary>
        public static bool IsFoodGood(string goodId) => SettlementFoodSystem.IsFoodGood(goodId);
        public double SettlementFood(Settlement s) => SettlementFoodSystem.SettlementFood(s);
        public string SettlementFoodBreakdown(Settlement s) => SettlementFoodSystem.SettlementFoodBreakdown(s);
        public string VillageFoodGood(Settlement village) => SettlementFoodSystem.VillageFoodGood(village);
        public List<string> HomeFoods(Settlement s) => SettlementFoodSystem.HomeFoods(s);
        public static double OpeningFood(Settlement s) => SettlementFoodSystem.OpeningFood(s);
        internal double AddSettlementFood(Settlement s, string goodId, double amount) => SettlementFoodSystem.AddSettlementFood(s, goodId, amount);
        /// <summary>
        /// This overload also reports the value of the food taken through value. The overload below
        /// takes the same food without reporting it.
        /// </summary>
        internal double TakeSettlementFood(Settlement s, double amount, out long value) => SettlementFoodSystem.TakeSettlementFood(s, amount, out value);
        internal double TakeSettlementFood(Settlement s, double amount) => SettlementFoodSystem.TakeSettlementFood(s, amount);
        public double FoodPrice(Settlement s) => SettlementFoodSystem.FoodPrice(s);
        /// <summary>
        /// The amount goes through with no check here on its sign or size.
        /// </summary>
        public void SetSettlementFood(Settlement s, double amount) => SettlementFoodSystem.SetSettlementFood(s, amount);
        /// <summary>
        /// Returns a bool, unlike EnsureGovernanceFields and EnsureDiplomacyFields, which return
        /// nothing.
        /// </summary>
        internal bool EnsureSettlementFood() => SettlementFoodSystem.EnsureSettlementFood();
    #endregion Settlement food

        #region Perks

        /// <summary>
        /// Built on first access and reused afterwards, the same way as FamilyLawSystem above.
        /// </summary>
        internal PerksSystem PerksSystem
            => _perksSystem ?? (_perksSystem = new PerksSystem(this));

        /// <summary>
        /// This member is static, so it calls IsActive on the PerksSystem type and never builds the
        /// lazy instance below.
        /// </summary>
        public static bool IsPerkActive(Hero hero, HeroPerkDef perk) => PerksSystem.IsActive(hero, perk);

        /// <summary>
        /// target defaults to null when left out, and PartyPerk below takes the same optional
        /// target.
        /// </summary>
        public double PersonalPerk(Hero hero, PerkEffect effect, string target = null)
            => PerksSystem.PersonalPerk(hero, effect, target);

        public double PartyPerk(Party party, PerkEffect effect, string target = null)
            => PerksSystem.PartyPerk(party, effect, target);

        /// <summary>
        /// Static and answered by CompanionsSystem, not PerksSystem, although it sits among the
        /// perk members.
        /// </summary>
        public static string RoleSkillId(PartyRole role) => CompanionsSystem.RoleSkillId(role);

        /// <summary>
        /// Only parties of the player's clan get a role-based perk. A null party, a party of
        /// another clan, or a role with no holder all give 0. The holder's value is looked up under
        /// the scope that belongs to the role, so the same hero can give different values in
        /// different roles.
        /// </summary>
        public double PartyPerkFrom(Party party, PartyRole role, PerkEffect effect)
        {
            // The null test comes first, so ClanId is never read from a null party; the clan
            // comparison uses State.PlayerClanId as it stands at the time of the call.
            if (party == null || party.ClanId != State.PlayerClanId) return 0;
            // A null holder ends the lookup with 0 before HeroValue is reached.
            var holder = RoleHolder(party, role);
            return holder == null ? 0
                : PerksSystem.HeroValue(holder, effect, PerksSystem.RoleScope(role));
        }

        /// <summary>
        /// ClanPerk and SettlementPerk take no hero or target; only the clan or settlement and the
        /// effect go through.
        /// </summary>
        public double ClanPerk(Clan clan, PerkEffect effect) => PerksSystem.ClanPerk(clan, effect);
        public double SettlementPerk(Settlement settlement, PerkEffect effect)
            => PerksSystem.SettlementPerk(settlement, effect);

        /// <summary>
        /// Negative perk totals are treated as no bonus. The rest is rounded to the nearest
        /// integer, and exact halves go to the even one: 2.5 gives 2, 3.5 gives 4.
        /// </summary>
        internal int RelationPerkBonus()
            => (int)Math.Round(Math.Max(0, PersonalPerk(State.PlayerHero, PerkEffect.RelationBonus)));

        /// <summary>
        /// The damage members forward to DamageMultiplier and DamageTakenMultiplier, whose names
        /// differ from the campaign members.
        /// </summary>
        public string CombatantWeaponSkill(Combatant c) => PerksSystem.CombatantWeaponSkill(c);
        public double CombatantDamageMultiplier(Combatant c) => PerksSystem.DamageMultiplier(c);
        public double CombatantDamageTakenMultiplier(Combatant c) => PerksSystem.DamageTakenMultiplier(c);
        /// <summary>
        /// The difficulty and perk factors multiply. For example, 0.8 from difficulty and 1.1 from
        /// perks give 0.88 of base health.
        /// </summary>
        public double BattleHealthMultiplier(Combatant c)
            => DifficultyHealthMultiplier(c) * PerksSystem.TroopHealthMultiplier(c);
        #endregion Perks

        #region Marriage and courtship

        public Settlement MeetingPlace() => CourtshipSystem.MeetingPlace();
        public List<Hero> NoblesHere() => CourtshipSystem.NoblesHere();
        public CourtshipState CourtshipOf(string heroId) => CourtshipSystem.CourtshipOf(heroId);
        public List<CourtshipState> PlayerCourtships() => CourtshipSystem.PlayerCourtships();
        public long MarriageGiftFor(Hero noble) => CourtshipSystem.MarriageGiftFor(noble);
        /// <summary>
        /// Courting, proposing and arranging each pair a string check with a command taking the
        /// same ids; ArrangeReason and ArrangeMarriage take the family member id first and the
        /// noble id second.
        /// </summary>
        public string CourtReason(string heroId) => CourtshipSystem.CourtReason(heroId);
        public CommandResult Court(string heroId) => CourtshipSystem.Court(heroId);
        public string ProposeReason(string heroId) => CourtshipSystem.ProposeReason(heroId);
        public CommandResult Propose(string heroId) => CourtshipSystem.Propose(heroId);
        public List<Hero> MarriageableFamily() => CourtshipSystem.MarriageableFamily();
        public string ArrangeReason(string memberId, string nobleId) => CourtshipSystem.ArrangeReason(memberId, nobleId);
        public CommandResult ArrangeMarriage(string memberId, string nobleId) => CourtshipSystem.ArrangeMarriage(memberId, nobleId);
        /// <summary>
        /// Read through on every access; the campaign keeps no copy of the flag.
        /// </summary>
        public bool PlayerSexChoiceNeeded => CourtshipSystem.PlayerSexChoiceNeeded;
        public CommandResult SetPlayerSex(HeroSex sex) => CourtshipSystem.SetPlayerSex(sex);
        /// <summary>
        /// The rule is named by a free string and switched on or off; the name is not checked here.
        /// </summary>
        public CommandResult SetFamilyRule(string rule, bool on) => CourtshipSystem.SetFamilyRule(rule, on);

        #endregion Marriage and courtship

        #region Feasts

        /// <summary>
        /// FeastAt looks a feast up by settlement id, while the other feast members take the
        /// FeastState or Settlement the caller already holds.
        /// </summary>
        public FeastState FeastAt(string settlementId) => FeastsSystem.FeastAt(settlementId);
        /// <summary>
        /// FeastHeld, FeastGuestsHere, FeastCandidates and FeastCourtshipBonusFor forward to Held,
        /// GuestsHere, Candidates and CourtshipBonus, which have shorter names in the subsystem.
        /// </summary>
        public bool FeastHeld(FeastState f) => FeastsSystem.Held(f);
        public List<Hero> FeastGuestsHere(FeastState f) => FeastsSystem.GuestsHere(f);
        public List<Hero> FeastCandidates(Settlement s, Clan hostClan) => FeastsSystem.Candidates(s, hostClan);
        public double FeastCourtshipBonusFor(Hero noble) => FeastsSystem.CourtshipBonus(noble);
        public string HostFeastReason() => FeastsSystem.HostFeastReason();
        public CommandResult HostFeast() => FeastsSystem.HostFeast();
        /// <summary>
        /// FeastCost and FeastFoodPerDay are static and take only a head count, so they can be
        /// worked out before any feast exists.
        /// </summary>
        public static long FeastCost(int invited) => FeastsSystem.FeastCost(invited);
        public static double FeastFoodPerDay(int guests) => FeastsSystem.FeastFoodPerDay(guests);
        internal void DailyFeasts() => FeastsSystem.DailyFeasts();
        /// <summary>
        /// Like LordRaidOptions, it returns nothing and can only hand options back through the list
        /// the caller passes in.
        /// </summary>
        internal void FeastAiOptions(Party p, List<AiOption> options) => FeastsSystem.FeastAiOptions(p, options);
        internal void FeastArrival(Party p, Settlement s) => FeastsSystem.FeastArrival(p, s);

        #endregion Feasts

        #region Lord quests

        internal void AddQuestTalkOptions(Conversation c, Hero h) => QuestsLordSystem.AddQuestTalkOptions(c, h);
        internal void BuildQuestTalkOptions(Conversation c, string questId) => QuestsLordSystem.BuildQuestTalkOptions(c, questId);
        /// <summary>
        /// The bool comes straight from the subsystem; the campaign does not look at it.
        /// </summary>
        internal bool AnswerQuestTalk(Conversation c, Hero h, string id) => QuestsLordSystem.AnswerQuestTalk(c, h, id);

        #endregion Lord quests

        #region Military management

        /// <summary>
        /// The check and the transfer take the same id, unit, count and toMilitary flag, so they
        /// describe the same move only when given identical arguments.
        /// </summary>
        public string MilitaryTroopTransferReason(string id, string unitId, int count, bool toMilitary)
            => MilitaryTransfersSystem.MilitaryTroopTransferReason(id, unitId, count, toMilitary);
        public CommandResult TransferMilitaryTroops(string id, string unitId, int count, bool toMilitary)
            => MilitaryTransfersSystem.TransferMilitaryTroops(id, unitId, count, toMilitary);
        /// <summary>
        /// Food amounts are doubles, while troop counts are ints.
        /// </summary>
        public string MilitaryFoodTransferReason(string id, double amount, bool toMilitary)
            => MilitaryTransfersSystem.MilitaryFoodTransferReason(id, amount, toMilitary);
        public CommandResult TransferMilitaryFood(string id, double amount, bool toMilitary)
            => MilitaryTransfersSystem.TransferMilitaryFood(id, amount, toMilitary);
        #endregion Military management

        #region Kingdom armies

        internal bool KingdomArmyMemberAvailable(Party party, ClanArmyMember member) => KingdomArmySystem.KingdomArmyMemberAvailable(party, member);
        public bool IsKingdomArmyParty(Party party) => KingdomArmySystem.IsKingdomArmyParty(party);
        /// <summary>
        /// Influence comes back as an int, while days served is a long looked up by party id rather
        /// than by Party.
        /// </summary>
        public int KingdomArmyGuestInfluence(Party party) => KingdomArmySystem.KingdomArmyGuestInfluence(party);
        public long KingdomArmyDaysServed(string partyId) => KingdomArmySystem.KingdomArmyDaysServed(partyId);

        #endregion Kingdom armies
    }
}
