/*
 * Exposes garrison, governance, governor, hero bond, hero development, hideout, herd, horse
 * market, horse registry and keep operations as members of Campaign. Nearly every member passes
 * its arguments unchanged to a like-named member of a subsystem object and returns that result.
 * The one exception is UnitWeaponSkill, which first resolves a unit definition. This part of the
 * class holds no fields, so all reads and writes happen inside the subsystems. Many operations
 * come as a string-returning member and a CommandResult-returning member with the same parameters.
 * Void Daily and Hourly members take no arguments, so whatever schedule calls them decides when
 * those subsystems advance.
 */
namespace TabsBannerlord.Core.Campaign
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using TabsBannerlord.Core.Assets;
    using TabsBannerlord.Core.Battle;
    using TabsBannerlord.Core.Common;
    using TabsBannerlord.Core.Content;
    using TabsBannerlord.Core.State;

    public sealed partial class Campaign
    {
        /// <summary>
        /// Each element pairs a garrison record with its Party, so a caller reads both from one
        /// sequence instead of matching them up itself.
        /// </summary>
        public IEnumerable<(GarrisonPartyState Rec, Party Party)> GarrisonPartiesFrom(Settlement s)
        {
            return GarrisonsSystem.PartiesFrom(s);
        }

        /// <summary>
        /// Takes the record itself, not an id, so the caller must already hold one, for example
        /// from GarrisonPartiesFrom.
        /// </summary>
        public string DescribeGarrisonParty(GarrisonPartyState r)
        {
            return GarrisonsSystem.Describe(r);
        }

        /// <summary>
        /// Wages are returned as a double, so any rounding to whole coins is left to the caller.
        /// </summary>
        public double GarrisonPartyWages(Party p)
        {
            return GarrisonsSystem.FieldWages(p);
        }

        public IEnumerable<Settlement> GarrisonTransferDestinations(Settlement from)
        {
            return GarrisonsSystem.TransferDestinations(from);
        }

        /// <summary>
        /// Takes no arguments, unlike the other garrison checks, so the string it returns cannot
        /// depend on a particular settlement or size passed in here.
        /// </summary>
        public string GarrisonOrdersReason()
        {
            return GarrisonsSystem.FiefReason();
        }

        /// <summary>
        /// Training, auto-upgrade and prisoner recruitment share one SetFlag entry and are told
        /// apart only by the literal key, so that string alone selects which flag changes.
        /// </summary>
        public CommandResult SetGarrisonTraining(bool on)
        {
            return GarrisonsSystem.SetFlag("training", on);
        }

        public CommandResult SetGarrisonAutoUpgrade(bool on)
        {
            return GarrisonsSystem.SetFlag("upgrade", on);
        }

        public CommandResult SetGarrisonRecruitPrisoners(bool on)
        {
            return GarrisonsSystem.SetFlag("prisoners", on);
        }

        /// <summary>
        /// The tier is passed without any check, so zero or negative values reach SetTierCap
        /// exactly as given.
        /// </summary>
        public CommandResult SetGarrisonTierCap(int tier)
        {
            return GarrisonsSystem.SetTierCap(tier);
        }

        /// <summary>
        /// As with the tier cap, no bounds are applied to size before it is forwarded.
        /// </summary>
        public CommandResult SetGarrisonTarget(int size)
        {
            return GarrisonsSystem.SetTarget(size);
        }

        /// <summary>
        /// Both ids go through untouched, null included; any check that the pair forms a valid
        /// upgrade happens in the subsystem.
        /// </summary>
        public CommandResult SetGarrisonUpgradePath(string unitId, string toUnitId)
        {
            return GarrisonsSystem.SetUpgradePath(unitId, toUnitId);
        }

        /// <summary>
        /// Shares its single size parameter with FormGarrisonGuards, so passing the same value to
        /// both gives the check and the action for one request.
        /// </summary>
        public string FormGarrisonGuardsReason(int size)
        {
            return GarrisonsSystem.FormGuardsReason(size);
        }

        public CommandResult FormGarrisonGuards(int size)
        {
            return GarrisonsSystem.FormGuards(size);
        }

        /// <summary>
        /// Takes the same three arguments in the same order as SendGarrisonTroops, so a check and
        /// its command can be built from one set of values.
        /// </summary>
        public string SendGarrisonTroopsReason(string destinationId, string unitId, int count)
        {
            return GarrisonsSystem.SendTroopsReason(destinationId, unitId, count);
        }

        public CommandResult SendGarrisonTroops(string destinationId, string unitId, int count)
        {
            return GarrisonsSystem.SendTroops(destinationId, unitId, count);
        }

        /// <summary>
        /// When omitted, targetId is the empty string, not null, and that empty string is what
        /// OrderReason receives. SetGarrisonPartyOrder uses the same default, so an omitted target
        /// means the same thing to both.
        /// </summary>
        public string GarrisonPartyOrderReason(string id, GarrisonPartyOrder order, string targetId = "")
        {
            return GarrisonsSystem.OrderReason(id, order, targetId);
        }

        public CommandResult SetGarrisonPartyOrder(string id, GarrisonPartyOrder order, string targetId = "")
        {
            return GarrisonsSystem.SetOrder(id, order, targetId);
        }

        /// <summary>
        /// Returns nothing, so its whole effect lies in state held by GarrisonsSystem.
        /// </summary>
        public void DailyGarrisonParties()
        {
            GarrisonsSystem.DailyParties();
        }

        /// <summary>
        /// Has no input or result; whatever it sets up lives inside GovernanceSystem.
        /// </summary>
        public void EnsureGovernanceFields()
        {
            GovernanceSystem.EnsureGovernanceFields();
        }

        /// <summary>
        /// Static, so it can be called without a Campaign instance, which means the
        /// GovernanceSystem member it reaches must be static as well.
        /// </summary>
        public static bool IsSettlementProject(string id)
        {
            return GovernanceSystem.IsSettlementProject(id);
        }

        public string ProjectName(string id)
        {
            return GovernanceSystem.ProjectName(id);
        }

        /// <summary>
        /// Cost comes back as a long, while the timber and tools amounts below are int; callers
        /// should not narrow the cost to int.
        /// </summary>
        public long ProjectCost(string id)
        {
            return GovernanceSystem.ProjectCost(id);
        }

        public int ProjectTimber(string id)
        {
            return GovernanceSystem.ProjectTimber(id);
        }

        public int ProjectTools(string id)
        {
            return GovernanceSystem.ProjectTools(id);
        }

        /// <summary>
        /// Unlike cost, timber and tools, the duration is static and can be read without a campaign
        /// instance.
        /// </summary>
        public static int ProjectDays(string id)
        {
            return GovernanceSystem.ProjectDays(id);
        }

        /// <summary>
        /// Needs both the settlement and the project id, since a level belongs to one project at
        /// one settlement.
        /// </summary>
        public int ProjectLevel(Settlement settlement, string id)
        {
            return GovernanceSystem.ProjectLevel(settlement, id);
        }

        /// <summary>
        /// Internal, so only code in this assembly can ask whether a settlement is governed.
        /// </summary>
        internal bool IsGovernedSettlement(Settlement settlement)
        {
            return GovernanceSystem.IsGovernedSettlement(settlement);
        }

        public double GovernanceTaxFactor(Settlement settlement)
        {
            return GovernanceSystem.GovernanceTaxFactor(settlement);
        }

        /// <summary>
        /// The caller computes baseConsumption and passes it in; nothing is added to it here, so
        /// any change to the base comes from GovernanceSystem.
        /// </summary>
        public double SettlementFoodConsumption(Settlement settlement, double baseConsumption)
        {
            return GovernanceSystem.SettlementFoodConsumption(settlement, baseConsumption);
        }

        public double SettlementSecurityChange(Settlement settlement)
        {
            return GovernanceSystem.SettlementSecurityChange(settlement);
        }

        public double SettlementLoyaltyChange(Settlement settlement)
        {
            return GovernanceSystem.SettlementLoyaltyChange(settlement);
        }

        /// <summary>
        /// Returns a StatForecast rather than the plain double from SettlementLoyaltyChange, so a
        /// caller needing only the number should use that member.
        /// </summary>
        public StatForecast SettlementLoyaltyForecast(Settlement settlement)
        {
            return GovernanceSystem.SettlementLoyaltyForecast(settlement);
        }

        internal string SettlementManagementReason()
        {
            return GovernanceSystem.SettlementManagementReason();
        }

        /// <summary>
        /// Takes the policy the caller is considering, so the returned string can differ from one
        /// TaxPolicy value to another.
        /// </summary>
        public string SettlementPolicyReason(TaxPolicy policy)
        {
            return GovernanceSystem.SettlementPolicyReason(policy);
        }

        public CommandResult SetSettlementPolicy(TaxPolicy policy)
        {
            return GovernanceSystem.SetSettlementPolicy(policy);
        }

        public string ProjectStartReason(string id)
        {
            return GovernanceSystem.ProjectStartReason(id);
        }

        public CommandResult StartSettlementProject(string id)
        {
            return GovernanceSystem.StartSettlementProject(id);
        }

        /// <summary>
        /// Internal and void; the good id and count pass through unchanged, so a zero or negative
        /// count reaches the subsystem as given.
        /// </summary>
        internal void ConsumeProjectCargo(string goodId, int count)
        {
            GovernanceSystem.ConsumeProjectCargo(goodId, count);
        }

        /// <summary>
        /// Takes no id, unlike ProjectStartReason; the project to cancel is chosen inside
        /// GovernanceSystem, not by the caller.
        /// </summary>
        public string CancelSettlementProjectReason()
        {
            return GovernanceSystem.CancelSettlementProjectReason();
        }

        public CommandResult CancelSettlementProject()
        {
            return GovernanceSystem.CancelSettlementProject();
        }

        /// <summary>
        /// The bool comes straight from the subsystem; this wrapper neither inspects it nor acts on
        /// it.
        /// </summary>
        internal bool SyncSettlementManagementOwner(Settlement settlement)
        {
            return GovernanceSystem.SyncSettlementManagementOwner(settlement);
        }

        public void DailyGovernance()
        {
            GovernanceSystem.DailyGovernance();
        }

        /// <summary>
        /// Maps a hero id to a Settlement, the reverse direction of SettlementGovernor, which maps
        /// a settlement to a Hero.
        /// </summary>
        public Settlement GovernorAssignedSettlement(string heroId)
        {
            return GovernorsSystem.GovernorAssignedSettlement(heroId);
        }

        public Hero SettlementGovernor(Settlement settlement)
        {
            return GovernorsSystem.SettlementGovernor(settlement);
        }

        public IEnumerable<Hero> GovernorCandidates()
        {
            return GovernorsSystem.GovernorCandidates();
        }

        /// <summary>
        /// Internal check that takes both objects, so the caller names the hero as well as the
        /// settlement being tested.
        /// </summary>
        internal bool IsStationedGovernor(Settlement settlement, Hero hero)
        {
            return GovernorsSystem.IsStationedGovernor(settlement, hero);
        }

        public bool GovernorActive(Settlement settlement)
        {
            return GovernorsSystem.GovernorActive(settlement);
        }

        /// <summary>
        /// GovernorTaxFactor and GovernanceTaxFactor are separate members on separate subsystems,
        /// so a caller wanting both must call each.
        /// </summary>
        public double GovernorTaxFactor(Settlement settlement)
        {
            return GovernorsSystem.GovernorTaxFactor(settlement);
        }

        public double GovernorLoyaltyBonus(Settlement settlement)
        {
            return GovernorsSystem.GovernorLoyaltyBonus(settlement);
        }

        public double GovernorDailyWages(Settlement settlement)
        {
            return GovernorsSystem.GovernorDailyWages(settlement);
        }

        public string GovernorAssignmentReason(string heroId)
        {
            return GovernorsSystem.GovernorAssignmentReason(heroId);
        }

        /// <summary>
        /// Takes only a hero id; the settlement the hero is assigned to is not a parameter here and
        /// is settled inside GovernorsSystem.
        /// </summary>
        public CommandResult AssignGovernor(string heroId)
        {
            return GovernorsSystem.AssignGovernor(heroId);
        }

        public string GovernorRecallReason()
        {
            return GovernorsSystem.GovernorRecallReason();
        }

        public CommandResult RecallGovernor()
        {
            return GovernorsSystem.RecallGovernor();
        }

        /// <summary>
        /// Keyed by hero id, while ReleaseSettlementGovernor is keyed by settlement; choose the one
        /// matching what the caller holds.
        /// </summary>
        public void ClearHeroGovernorAssignments(string heroId)
        {
            GovernorsSystem.ClearHeroGovernorAssignments(heroId);
        }

        /// <summary>
        /// The reason string is passed on as given, null or empty included.
        /// </summary>
        public void ReleaseSettlementGovernor(Settlement settlement, string reason)
        {
            GovernorsSystem.ReleaseSettlementGovernor(settlement, reason);
        }

        public void CleanupGovernors()
        {
            GovernorsSystem.CleanupGovernors();
        }

        public void DailyGovernors()
        {
            GovernorsSystem.DailyGovernors();
        }

        /// <summary>
        /// When omitted, detail is the empty string; kind and detail are forwarded unchanged
        /// alongside the hero.
        /// </summary>
        public void RememberHero(Hero h, string kind, string detail = "")
        {
            HeroBondsSystem.RememberHero(h, kind, detail);
        }

        /// <summary>
        /// Returns a read-only list type, so callers cannot add or remove memories through it.
        /// </summary>
        public IReadOnlyList<HeroMemoryState> MemoriesOf(string heroId)
        {
            return HeroBondsSystem.MemoriesOf(heroId);
        }

        /// <summary>
        /// Both booleans are forwarded as given, so playerWon reaches the subsystem even when
        /// decided is false. How the pair is read is left to HeroBondsSystem.
        /// </summary>
        internal void RememberBattle(Encounter enc, List<(string id, BattleSide side, string kind)> leaders, bool playerWon, bool decided)
        {
            HeroBondsSystem.RememberBattle(enc, leaders, playerWon, decided);
        }

        /// <summary>
        /// The caller supplies the Random; nothing here creates or reseeds a generator, so the
        /// caller controls which instance the remark draws on.
        /// </summary>
        internal string MemoryRemark(Hero h, Random r)
        {
            return HeroBondsSystem.MemoryRemark(h, r);
        }

        internal string RenownRemark(Random r)
        {
            return HeroBondsSystem.RenownRemark(r);
        }

        internal List<string> OpinionLines(Hero h, Random r)
        {
            return HeroBondsSystem.OpinionLines(h, r);
        }

        /// <summary>
        /// Takes a Hero object, while GiftReason and GiveGift take a hero id, so a caller moving
        /// from quote to action must pass the matching id.
        /// </summary>
        public long GiftCost(Hero h)
        {
            return HeroBondsSystem.GiftCost(h);
        }

        public string GiftReason(string heroId)
        {
            return HeroBondsSystem.GiftReason(heroId);
        }

        public CommandResult GiveGift(string heroId)
        {
            return HeroBondsSystem.GiveGift(heroId);
        }

        public string FavourReason(string heroId)
        {
            return HeroBondsSystem.FavourReason(heroId);
        }

        /// <summary>
        /// Like FavourPurse below, this takes a Hero rather than an id, unlike the reason and ask
        /// members around it.
        /// </summary>
        public int FavourTroopCount(Hero h)
        {
            return HeroBondsSystem.FavourTroopCount(h);
        }

        public string FavourTroopsReason(string heroId)
        {
            return HeroBondsSystem.FavourTroopsReason(heroId);
        }

        public CommandResult AskFavourTroops(string heroId)
        {
            return HeroBondsSystem.AskFavourTroops(heroId);
        }

        public long FavourPurse(Hero h)
        {
            return HeroBondsSystem.FavourPurse(h);
        }

        public string FavourPurseReason(string heroId)
        {
            return HeroBondsSystem.FavourPurseReason(heroId);
        }

        public CommandResult AskFavourPurse(string heroId)
        {
            return HeroBondsSystem.AskFavourPurse(heroId);
        }

        public string FavourWordReason(string heroId)
        {
            return HeroBondsSystem.FavourWordReason(heroId);
        }

        public CommandResult AskFavourWord(string heroId)
        {
            return HeroBondsSystem.AskFavourWord(heroId);
        }

        public string SparReason(string heroId)
        {
            return HeroBondsSystem.SparReason(heroId);
        }

        /// <summary>
        /// Spar and SparReason take the same id, so the check and the action concern the same hero.
        /// </summary>
        public CommandResult Spar(string heroId)
        {
            return HeroBondsSystem.Spar(heroId);
        }

        /// <summary>
        /// Returns a skill name as a string, which TakeLesson does not receive; the lesson's skill
        /// is decided inside the subsystem.
        /// </summary>
        public string LessonSkill(Hero h)
        {
            return HeroBondsSystem.LessonSkill(h);
        }

        public string LessonReason(string heroId)
        {
            return HeroBondsSystem.LessonReason(heroId);
        }

        public CommandResult TakeLesson(string heroId)
        {
            return HeroBondsSystem.TakeLesson(heroId);
        }

        /// <summary>
        /// Approval is an int taken from HeroBondsSystem unchanged.
        /// </summary>
        public int Approval(Hero h)
        {
            return HeroBondsSystem.Approval(h);
        }

        /// <summary>
        /// The companion reaction members are internal and void, so only this assembly triggers
        /// them and each one's effect is kept in HeroBondsSystem.
        /// </summary>
        internal void CompanionsReactToBattle(bool won)
        {
            HeroBondsSystem.CompanionsReactToBattle(won);
        }

        internal void CompanionsReactToRaid(Settlement village)
        {
            HeroBondsSystem.CompanionsReactToRaid(village);
        }

        internal void CompanionsReactToExecution(Hero victim)
        {
            HeroBondsSystem.CompanionsReactToExecution(victim);
        }

        /// <summary>
        /// Takes the freed Hero object itself, not an id, as does the execution reaction above.
        /// </summary>
        internal void CompanionsReactToRelease(Hero freed)
        {
            HeroBondsSystem.CompanionsReactToRelease(freed);
        }

        internal void CompanionsReactToHardship()
        {
            HeroBondsSystem.CompanionsReactToHardship();
        }

        public string CompanionGiftReason(string heroId)
        {
            return HeroBondsSystem.CompanionGiftReason(heroId);
        }

        public CommandResult GiveCompanionGift(string heroId)
        {
            return HeroBondsSystem.GiveCompanionGift(heroId);
        }

        /// <summary>
        /// Returns the request state object, while DescribeRequest turns such an object into text,
        /// so the two are used in that order.
        /// </summary>
        public CompanionRequestState CompanionRequest(Hero h)
        {
            return HeroBondsSystem.CompanionRequest(h);
        }

        public string DescribeRequest(CompanionRequestState q)
        {
            return HeroBondsSystem.DescribeRequest(q);
        }

        /// <summary>
        /// Unlike most companion actions, this returns a plain string, not a CommandResult.
        /// </summary>
        public string AskCompanionWants(Hero h)
        {
            return HeroBondsSystem.AskCompanionWants(h);
        }

        /// <summary>
        /// The sequence is handed on as it is, so if it is lazily built it is enumerated by
        /// HeroBondsSystem, not here.
        /// </summary>
        internal void NoteCompanionTournament(IEnumerable<string> heroIds)
        {
            HeroBondsSystem.NoteCompanionTournament(heroIds);
        }

        internal void DailyHeroBonds()
        {
            HeroBondsSystem.DailyHeroBonds();
        }

        internal List<string> CompanionOpinion(Hero h, Random r)
        {
            return HeroBondsSystem.CompanionOpinion(h, r);
        }

        /// <summary>
        /// Static and depends only on the level, so it can be computed with no hero or campaign.
        /// </summary>
        public static int HeroFocusPointsForLevel(int level)
        {
            return HeroDevelopmentSystem.HeroFocusPointsForLevel(level);
        }

        public int HeroFocusBudget(Hero hero)
        {
            return HeroDevelopmentSystem.HeroFocusBudget(hero);
        }

        /// <summary>
        /// Static although it takes a Hero, so it runs without a Campaign instance.
        /// </summary>
        public static int ExtraFocus(Hero hero)
        {
            return HeroDevelopmentSystem.ExtraFocus(hero);
        }

        public int HeroFocusAvailable(Hero hero)
        {
            return HeroDevelopmentSystem.HeroFocusAvailable(hero);
        }

        public int HeroSkillFocus(Hero hero, string skill)
        {
            return HeroDevelopmentSystem.HeroSkillFocus(hero, skill);
        }

        public double HeroLearningRate(Hero hero, string skill)
        {
            return HeroDevelopmentSystem.HeroLearningRate(hero, skill);
        }

        public int HeroLearningLimit(Hero hero, string skill)
        {
            return HeroDevelopmentSystem.HeroLearningLimit(hero, skill);
        }

        /// <summary>
        /// Static, like ExtraFocus, so attribute values can be read without a campaign instance.
        /// </summary>
        public static int HeroAttribute(Hero hero, string attribute)
        {
            return HeroDevelopmentSystem.HeroAttribute(hero, attribute);
        }

        public int HeroAttributeBudget(Hero hero)
        {
            return HeroDevelopmentSystem.HeroAttributeBudget(hero);
        }

        public int HeroAttributePointsAvailable(Hero hero)
        {
            return HeroDevelopmentSystem.HeroAttributePointsAvailable(hero);
        }

        public string HeroAttributeChoiceReason(string heroId, string attribute)
        {
            return HeroDevelopmentSystem.HeroAttributeChoiceReason(heroId, attribute);
        }

        public CommandResult InvestHeroAttribute(string heroId, string attribute)
        {
            return HeroDevelopmentSystem.InvestHeroAttribute(heroId, attribute);
        }

        public string MainWeaponSkill(Hero hero)
        {
            return HeroDevelopmentSystem.MainWeaponSkill(hero);
        }

        /// <summary>
        /// The one member that does work before forwarding: a null unitId becomes "" and is looked
        /// up with UnitDef first. For example, UnitWeaponSkill(null) calls UnitDef(""), and
        /// whatever that returns is what HeroDevelopmentSystem.UnitWeaponSkill receives.
        /// </summary>
        public string UnitWeaponSkill(string unitId)
        {
            return HeroDevelopmentSystem.UnitWeaponSkill(UnitDef(unitId ?? ""));
        }

        public string HeroFocusChoiceReason(string heroId, string skill)
        {
            return HeroDevelopmentSystem.HeroFocusChoiceReason(heroId, skill);
        }

        public CommandResult InvestHeroFocus(string heroId, string skill)
        {
            return HeroDevelopmentSystem.InvestHeroFocus(heroId, skill);
        }

        /// <summary>
        /// Produces a quote only; RetrainHero is the separate call that acts.
        /// </summary>
        public HeroRetrainingQuote QuoteHeroRetraining(string heroId)
        {
            return HeroDevelopmentSystem.QuoteHeroRetraining(heroId);
        }

        /// <summary>
        /// expectedRevision is passed through untouched; this wrapper does not compare it with
        /// anything.
        /// </summary>
        public CommandResult RetrainHero(string heroId, long expectedRevision)
        {
            return HeroDevelopmentSystem.RetrainHero(heroId, expectedRevision);
        }

        // --------------------------------------------------------------------
        // Hideouts & camps
        // --------------------------------------------------------------------
        public void EnsureHideoutFields()
        {
            // Void and argument-free, so its effect is entirely on state inside HideoutsSystem.
            HideoutsSystem.EnsureHideoutFields();
        }

        public HideoutRecord Hideout(string settlementId)
        {
            return HideoutsSystem.Hideout(settlementId);
        }

        public bool HideoutKnown(Settlement s)
        {
            return HideoutsSystem.HideoutKnown(s);
        }

        internal void HourlyHideouts()
        {
            HideoutsSystem.HourlyHideouts();
        }

        /// <summary>
        /// Returns a CommandResult like the other commands, so callers can report its outcome the
        /// same way.
        /// </summary>
        public CommandResult DeveloperRevealHideouts()
        {
            return HideoutsSystem.DeveloperRevealHideouts();
        }

        public int HideoutSquadLimit()
        {
            return HideoutsSystem.HideoutSquadLimit();
        }

        /// <summary>
        /// Returns a Settlement chosen inside HideoutsSystem from campaign state, since the caller
        /// passes no location.
        /// </summary>
        public Settlement HideoutHere()
        {
            return HideoutsSystem.HideoutHere();
        }

        public string HideoutAssaultReason(string settlementId)
        {
            return HideoutsSystem.HideoutAssaultReason(settlementId);
        }

        public string HideoutGangEstimate(string settlementId)
        {
            return HideoutsSystem.HideoutGangEstimate(settlementId);
        }

        /// <summary>
        /// C# requires the callee to assign both out parameters before returning. Since
        /// SortedDictionary implements IDictionary and List implements IList, the suggested squad
        /// can be passed straight to HideoutSquadReason and StartHideoutAssault.
        /// </summary>
        public void SuggestHideoutSquad(
            out SortedDictionary<string, int> troops,
            out List<string> heroes)
        {
            HideoutsSystem.SuggestHideoutSquad(out troops, out heroes);
        }

        public string HideoutSquadReason(
            IDictionary<string, int> troops,
            IList<string> heroes)
        {
            return HideoutsSystem.HideoutSquadReason(troops, heroes);
        }

        /// <summary>
        /// Takes the same troops and heroes shapes as HideoutSquadReason plus a settlement id, so a
        /// squad checked there can be sent here unchanged.
        /// </summary>
        public CommandResult StartHideoutAssault(
            string settlementId,
            IDictionary<string, int> troops,
            IList<string> heroes)
        {
            return HideoutsSystem.StartHideoutAssault(settlementId, troops, heroes);
        }

        internal void CancelHideoutEncounter(Encounter enc)
        {
            HideoutsSystem.CancelHideoutEncounter(enc);
        }

        internal void CompleteHideoutRaid(
            Encounter enc, BattleResult result, BattleReport report)
        {
            HideoutsSystem.CompleteHideoutRaid(enc, result, report);
        }

        /// <summary>
        /// Read-only and uncached: each get reads HideoutsSystem again, so two reads can differ if
        /// that state changes in between.
        /// </summary>
        public string HideoutChiefPending
        {
            get { return HideoutsSystem.HideoutChiefPending; }
        }

        public StoryPrompt HideoutPrompt(string settlementId)
        {
            return HideoutsSystem.HideoutPrompt(settlementId);
        }

        /// <summary>
        /// The option is a free string passed through untouched; which options exist is decided by
        /// HideoutsSystem.
        /// </summary>
        public CommandResult ChooseHideoutOption(string settlementId, string option)
        {
            return HideoutsSystem.ChooseHideoutOption(settlementId, option);
        }

        internal void DailyHideouts()
        {
            HideoutsSystem.DailyHideouts();
        }

        // --------------------------------------------------------------------
        // Herds
        // --------------------------------------------------------------------
        public HerdSummary Herd(Party p)
        {
            return HorseLifeSystem.Herd(p);
        }

        /// <summary>
        /// Results come back through the factor callback rather than a return value, so the
        /// callback may be invoked any number of times, including none.
        /// </summary>
        internal void HorseSpeedFactors(Party p, Action<string, double> factor)
        {
            HorseLifeSystem.HorseSpeedFactors(p, factor);
        }

        public double HorseCargoCapacity(Party p)
        {
            return HorseLifeSystem.HorseCargoCapacity(p);
        }

        internal void HourlyHorses()
        {
            HorseLifeSystem.HourlyHorses();
        }

        internal void DailyHorses()
        {
            HorseLifeSystem.DailyHorses();
        }

        internal void RaidStudFarm(Settlement village)
        {
            HorseLifeSystem.RaidStudFarm(village);
        }

        /// <summary>
        /// When keptRiders is omitted, null is forwarded, not an empty collection.
        /// </summary>
        internal string SeizeHerd(
            Party source, ICollection<string> keptRiders = null)
        {
            return HorseLifeSystem.SeizeHerd(source, keptRiders);
        }

        public MountSpec MountForBattle(Hero hero)
        {
            return HorseLifeSystem.MountForBattle(hero);
        }

        /// <summary>
        /// All ten arguments are forwarded in the same order. The lines list is the caller's own
        /// object, so anything the callee adds to it is visible to the caller afterwards. captor
        /// defaults to null when omitted.
        /// </summary>
        internal void ApplyHorseBattleOutcome(
            Combatant c,
            CombatOutcome heroOutcome,
            CombatOutcome mountOutcome,
            bool heroCaptured,
            bool heroDied,
            bool won,
            bool simulated,
            RandomStream rng,
            List<string> lines,
            Party captor = null)
        {
            HorseLifeSystem.ApplyHorseBattleOutcome(
                c, heroOutcome, mountOutcome, heroCaptured, heroDied, won, simulated, rng, lines, captor);
        }

        internal void HorseFollows(Hero hero, Party from, Party to)
        {
            HorseLifeSystem.HorseFollows(hero, from, to);
        }

        /// <summary>
        /// Takes source before target, matching the from and to order of HorseFollows above.
        /// </summary>
        internal void ReuniteHorses(Party source, Party target)
        {
            HorseLifeSystem.ReuniteHorses(source, target);
        }

        // --------------------------------------------------------------------
        // Horse markets
        // --------------------------------------------------------------------
        public static bool IsHorseRanch(Settlement s)
        {
            // Static, like HasHorseMarket, so either can be tested on a settlement without a
            // campaign instance.
            return HorseMarketsSystem.IsHorseRanch(s);
        }

        public static bool HasHorseMarket(Settlement s)
        {
            return HorseMarketsSystem.HasHorseMarket(s);
        }

        public int HorseMarketSize(Settlement s)
        {
            return HorseMarketsSystem.HorseMarketSize(s);
        }

        public List<HorseState> MarketHorses(string settlementId)
        {
            return HorseMarketsSystem.MarketHorses(settlementId);
        }

        internal void PruneHorseMarkets()
        {
            HorseMarketsSystem.PruneHorseMarkets();
        }

        public string HorseMarketReason()
        {
            return HorseMarketsSystem.HorseMarketReason();
        }

        public long HorseBuyPrice(HorseState horse)
        {
            return HorseMarketsSystem.HorseBuyPrice(horse);
        }

        /// <summary>
        /// Purchase and sale each have a quote member returning HorseTradeQuote and an action
        /// member returning CommandResult, all keyed by horse id.
        /// </summary>
        public HorseTradeQuote QuoteHorsePurchase(string horseId)
        {
            return HorseMarketsSystem.QuoteHorsePurchase(horseId);
        }

        public CommandResult BuyHorse(string horseId)
        {
            return HorseMarketsSystem.BuyHorse(horseId);
        }

        public HorseTradeQuote QuoteHorseSale(string horseId)
        {
            return HorseMarketsSystem.QuoteHorseSale(horseId);
        }

        public CommandResult SellHorse(string horseId)
        {
            return HorseMarketsSystem.SellHorse(horseId);
        }

        public StudFarmState StudFarm(string settlementId)
        {
            return HorseMarketsSystem.StudFarm(settlementId);
        }

        /// <summary>
        /// Takes no settlement, so the capacity returned here does not vary by stud farm through
        /// this call.
        /// </summary>
        public int StudCapacity()
        {
            return HorseMarketsSystem.StudCapacity();
        }

        public IEnumerable<HorseState> StudHorses(string settlementId)
        {
            return HorseMarketsSystem.StudHorses(settlementId);
        }

        internal string StudVisitReason(string settlementId)
        {
            return HorseMarketsSystem.StudVisitReason(settlementId);
        }

        public string BuyStudFarmReason()
        {
            return HorseMarketsSystem.BuyStudFarmReason();
        }

        /// <summary>
        /// Takes no arguments, while SellStudFarm needs a settlement id; the farm bought is chosen
        /// inside HorseMarketsSystem.
        /// </summary>
        public CommandResult BuyStudFarm()
        {
            return HorseMarketsSystem.BuyStudFarm();
        }

        public string SellStudFarmReason(string settlementId)
        {
            return HorseMarketsSystem.SellStudFarmReason(settlementId);
        }

        public CommandResult SellStudFarm(string settlementId)
        {
            return HorseMarketsSystem.SellStudFarm(settlementId);
        }

        public string StableAtStudReason(string horseId)
        {
            return HorseMarketsSystem.StableAtStudReason(horseId);
        }

        public CommandResult StableAtStud(string horseId)
        {
            return HorseMarketsSystem.StableAtStud(horseId);
        }

        public string TakeFromStudReason(string horseId)
        {
            return HorseMarketsSystem.TakeFromStudReason(horseId);
        }

        public CommandResult TakeFromStud(string horseId)
        {
            return HorseMarketsSystem.TakeFromStud(horseId);
        }

        public int GestationDays()
        {
            return HorseMarketsSystem.GestationDays();
        }

        /// <summary>
        /// Both ids are passed in mare then stallion order, matching BreedHorses.
        /// </summary>
        public string BreedReason(string mareId, string stallionId)
        {
            return HorseMarketsSystem.BreedReason(mareId, stallionId);
        }

        public CommandResult BreedHorses(string mareId, string stallionId)
        {
            return HorseMarketsSystem.BreedHorses(mareId, stallionId);
        }

        /// <summary>
        /// Internal, so only this assembly can create a foal directly.
        /// </summary>
        internal HorseState Foal(HorseState mare, Settlement stud)
        {
            return HorseMarketsSystem.Foal(mare, stud);
        }

        // --------------------------------------------------------------------
        // Horse registry, display and riding
        // --------------------------------------------------------------------
        public void EnsureHorseFields()
        {
            HorsesSystem.EnsureHorseFields();
        }

        public HorseState Horse(string id)
        {
            return HorsesSystem.Horse(id);
        }

        /// <summary>
        /// Static, as is HorseQuality, so both work on a HorseState without a campaign instance.
        /// </summary>
        public static HorseBreedDef BreedOf(HorseState horse)
        {
            return HorsesSystem.BreedOf(horse);
        }

        public string BreedName(HorseState horse)
        {
            return HorsesSystem.BreedName(horse);
        }

        public double HorseAge(HorseState horse)
        {
            return HorsesSystem.HorseAge(horse);
        }

        public int HorseLevel(HorseState horse)
        {
            return HorsesSystem.HorseLevel(horse);
        }

        public double HorseBond(HorseState horse, string heroId)
        {
            return HorsesSystem.HorseBond(horse, heroId);
        }

        public static string HorseQuality(HorseState horse)
        {
            return HorsesSystem.HorseQuality(horse);
        }

        public HorseStats HorseCurrentStats(HorseState horse)
        {
            return HorsesSystem.HorseCurrentStats(horse);
        }

        /// <summary>
        /// Depends on both the horse and the rider, so the same horse can give different values for
        /// different heroes.
        /// </summary>
        public int HorseDifficulty(HorseState horse, Hero rider)
        {
            return HorsesSystem.HorseDifficulty(horse, rider);
        }

        public Hero HorseRider(HorseState horse)
        {
            return HorsesSystem.HorseRider(horse);
        }

        public IEnumerable<HorseState> PartyHorses(Party party)
        {
            return HorsesSystem.PartyHorses(party);
        }

        public IEnumerable<HorseState> ClanHorses()
        {
            return HorsesSystem.ClanHorses();
        }

        public HorseState HeroMount(Hero hero)
        {
            return HorsesSystem.HeroMount(hero);
        }

        public string HorseRideReason(HorseState horse, Hero hero)
        {
            return HorsesSystem.HorseRideReason(horse, hero);
        }

        public bool HeroRides(Hero hero)
        {
            return HorsesSystem.HeroRides(hero);
        }

        /// <summary>
        /// Internal check on a single horse; the result comes from HorsesSystem unchanged.
        /// </summary>
        internal bool SpareRidingHorse(HorseState horse)
        {
            return HorsesSystem.SpareRidingHorse(horse);
        }

        public long HorseValue(HorseState horse)
        {
            return HorsesSystem.HorseValue(horse);
        }

        internal IEnumerable<Hero> PresentClanHeroes(Party party)
        {
            return HorsesSystem.PresentClanHeroes(party);
        }

        public bool PartyHasRidingPerk(Party party, string perk)
        {
            return HorsesSystem.PartyHasRidingPerk(party, perk);
        }

        public bool ClanHasRidingPerk(string perk)
        {
            return HorsesSystem.ClanHasRidingPerk(perk);
        }

        public string AssignMountReason(string heroId, string horseId)
        {
            return HorsesSystem.AssignMountReason(heroId, horseId);
        }

        public CommandResult AssignMount(string heroId, string horseId)
        {
            return HorsesSystem.AssignMount(heroId, horseId);
        }

        public string UnassignMountReason(string heroId)
        {
            return HorsesSystem.UnassignMountReason(heroId);
        }

        public CommandResult UnassignMount(string heroId)
        {
            return HorsesSystem.UnassignMount(heroId);
        }

        /// <summary>
        /// Shares its heroId and ride arguments with SetHeroRiding, so one pair of values serves
        /// both the check and the change.
        /// </summary>
        public string SetRidingReason(string heroId, bool ride)
        {
            return HorsesSystem.SetRidingReason(heroId, ride);
        }

        public CommandResult SetHeroRiding(string heroId, bool ride)
        {
            return HorsesSystem.SetHeroRiding(heroId, ride);
        }

        public string RenameHorseReason(string horseId, string name)
        {
            return HorsesSystem.RenameHorseReason(horseId, name);
        }

        public CommandResult RenameHorse(string horseId, string name)
        {
            return HorsesSystem.RenameHorse(horseId, name);
        }

        public string GeldReason(string horseId)
        {
            return HorsesSystem.GeldReason(horseId);
        }

        public CommandResult GeldHorse(string horseId)
        {
            return HorsesSystem.GeldHorse(horseId);
        }

        internal string NewHorseId()
        {
            return HorsesSystem.NewHorseId();
        }

        /// <summary>
        /// Static and draws from the RandomStream the caller passes, so no generator is made here.
        /// </summary>
        internal static double Gaussian(RandomStream rng)
        {
            return HorsesSystem.Gaussian(rng);
        }

        /// <summary>
        /// When omitted, assignId is true, and the caller's value is otherwise forwarded as given
        /// along with the other five arguments.
        /// </summary>
        internal HorseState CreateHorse(
            HorseBreedDef breed,
            RandomStream rng,
            double ageYears,
            double qualityBias,
            string origin,
            bool assignId = true)
        {
            return HorsesSystem.CreateHorse(breed, rng, ageYears, qualityBias, origin, assignId);
        }

        /// <summary>
        /// Static, so it can be tested on a settlement without a campaign instance, unlike
        /// KeepFreeAccessReason below.
        /// </summary>
        public static bool HasKeep(Settlement s)
        {
            return KeepSystem.HasKeep(s);
        }

        public string KeepFreeAccessReason(Settlement s)
        {
            return KeepSystem.KeepFreeAccessReason(s);
        }
    }
}
