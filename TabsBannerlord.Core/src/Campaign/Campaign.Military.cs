/*
 * Routes campaign operations on heroes, families, prisoners, workshops, caravans, armies,
 * progression, rebellions and developer tools to separate system objects held by Campaign, so
 * outside code works through one object. Each member passes its arguments unchanged to exactly one
 * system and returns that system's result. None adds checks, caching or state of its own, so any
 * rules on call order, nulls or ranges are kept by the systems. Static members call a static
 * member on the system type and need no Campaign instance.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        /// <summary>
        /// Internal, so only code in this assembly can record a battle. The leaders list is handed
        /// over as the same instance, with its named tuple fields heroId, side and unit.
        /// </summary>
        internal void RememberBattle(Encounter enc, List<(string heroId, BattleSide side, string unit)> leaders,
            bool playerWon, bool decided)
        {
            this.HeroBondsSystem.RememberBattle(enc, leaders, playerWon, decided);
        }

        /// <summary>
        /// The caller's Random is used rather than one owned here, so the caller controls the
        /// sequence. Two calls sharing one Random draw consecutive values from it.
        /// </summary>
        internal string MemoryRemark(Hero h, Random r)
        {
            return this.HeroBondsSystem.MemoryRemark(h, r);
        }

        /// <summary>
        /// Takes no hero, unlike MemoryRemark. The result depends only on the system and the
        /// supplied Random.
        /// </summary>
        internal string RenownRemark(Random r)
        {
            return this.HeroBondsSystem.RenownRemark(r);
        }

        /// <summary>
        /// Returns the system's list directly, with no copy made here. A caller that changes it
        /// changes whatever object the system handed back.
        /// </summary>
        internal List<string> OpinionLines(Hero h, Random r)
        {
            return this.HeroBondsSystem.OpinionLines(h, r);
        }

        /// <summary>
        /// Takes a Hero object, while GiveGift below takes an id string. A caller holding only an
        /// id must resolve the Hero itself before asking the cost.
        /// </summary>
        public long GiftCost(Hero h)
        {
            return this.HeroBondsSystem.GiftCost(h);
        }

        /// <summary>
        /// Takes the same heroId argument as GiveGift and returns a string rather than a
        /// CommandResult.
        /// </summary>
        public string GiftReason(string heroId)
        {
            return this.HeroBondsSystem.GiftReason(heroId);
        }

        /// <summary>
        /// The CommandResult comes straight from the system. No status or message is added or
        /// altered here.
        /// </summary>
        public CommandResult GiveGift(string heroId)
        {
            return this.HeroBondsSystem.GiveGift(heroId);
        }

        public string FavourReason(string heroId)
        {
            return this.HeroBondsSystem.FavourReason(heroId);
        }

        /// <summary>
        /// Returns an int count and takes a Hero, while the matching command AskFavourTroops is
        /// keyed by heroId.
        /// </summary>
        public int FavourTroopCount(Hero h)
        {
            return this.HeroBondsSystem.FavourTroopCount(h);
        }

        public string FavourTroopsReason(string heroId)
        {
            return this.HeroBondsSystem.FavourTroopsReason(heroId);
        }

        public CommandResult AskFavourTroops(string heroId)
        {
            return this.HeroBondsSystem.AskFavourTroops(heroId);
        }

        /// <summary>
        /// The purse amount is a long, matching the long used by GiftCost and the workshop amounts.
        /// </summary>
        public long FavourPurse(Hero h)
        {
            return this.HeroBondsSystem.FavourPurse(h);
        }

        public string FavourPurseReason(string heroId)
        {
            return this.HeroBondsSystem.FavourPurseReason(heroId);
        }

        public CommandResult AskFavourPurse(string heroId)
        {
            return this.HeroBondsSystem.AskFavourPurse(heroId);
        }

        /// <summary>
        /// Unlike troops and purse, the word favour has no Hero-based amount query alongside it,
        /// only this string and the command below.
        /// </summary>
        public string FavourWordReason(string heroId)
        {
            return this.HeroBondsSystem.FavourWordReason(heroId);
        }

        public CommandResult AskFavourWord(string heroId)
        {
            return this.HeroBondsSystem.AskFavourWord(heroId);
        }

        /// <summary>
        /// Spar and its string query both take the hero id. Neither takes a Random, so any
        /// randomness is chosen inside the system.
        /// </summary>
        public string SparReason(string heroId)
        {
            return this.HeroBondsSystem.SparReason(heroId);
        }

        public CommandResult Spar(string heroId)
        {
            return this.HeroBondsSystem.Spar(heroId);
        }

        /// <summary>
        /// Returns a string rather than an object. The skill is identified by whatever text the
        /// system uses for skills.
        /// </summary>
        public string LessonSkill(Hero h)
        {
            return this.HeroBondsSystem.LessonSkill(h);
        }

        public string LessonReason(string heroId)
        {
            return this.HeroBondsSystem.LessonReason(heroId);
        }

        public CommandResult TakeLesson(string heroId)
        {
            return this.HeroBondsSystem.TakeLesson(heroId);
        }

        /// <summary>
        /// Returns an int from the system. No clamping or scaling is applied here.
        /// </summary>
        public int Approval(Hero h)
        {
            return this.HeroBondsSystem.Approval(h);
        }

        /// <summary>
        /// Internal and void. Any effect of these reaction hooks is in state the system holds or
        /// reaches, since nothing is returned to the caller.
        /// </summary>
        internal void CompanionsReactToBattle(bool won)
        {
            this.HeroBondsSystem.CompanionsReactToBattle(won);
        }

        /// <summary>
        /// Receives the raided Settlement object itself, not its id.
        /// </summary>
        internal void CompanionsReactToRaid(Settlement village)
        {
            this.HeroBondsSystem.CompanionsReactToRaid(village);
        }

        internal void CompanionsReactToExecution(Hero victim)
        {
            this.HeroBondsSystem.CompanionsReactToExecution(victim);
        }

        internal void CompanionsReactToRelease(Hero freed)
        {
            this.HeroBondsSystem.CompanionsReactToRelease(freed);
        }

        /// <summary>
        /// Takes no arguments, so the system must draw whatever it needs from its own state.
        /// </summary>
        internal void CompanionsReactToHardship()
        {
            this.HeroBondsSystem.CompanionsReactToHardship();
        }

        public string CompanionGiftReason(string heroId)
        {
            return this.HeroBondsSystem.CompanionGiftReason(heroId);
        }

        public CommandResult GiveCompanionGift(string heroId)
        {
            return this.HeroBondsSystem.GiveCompanionGift(heroId);
        }

        /// <summary>
        /// Returns the system's CompanionRequestState object for the hero. DescribeRequest below
        /// accepts that same type back.
        /// </summary>
        public CompanionRequestState CompanionRequest(Hero h)
        {
            return this.HeroBondsSystem.CompanionRequest(h);
        }

        public string DescribeRequest(CompanionRequestState q)
        {
            return this.HeroBondsSystem.DescribeRequest(q);
        }

        /// <summary>
        /// Public and returns a plain string. Unlike CompanionOpinion it takes no Random.
        /// </summary>
        public string AskCompanionWants(Hero h)
        {
            return this.HeroBondsSystem.AskCompanionWants(h);
        }

        /// <summary>
        /// The heroIds sequence is passed through unenumerated. If it is lazy, it is evaluated
        /// inside the system, not here.
        /// </summary>
        internal void NoteCompanionTournament(IEnumerable<string> heroIds)
        {
            this.HeroBondsSystem.NoteCompanionTournament(heroIds);
        }

        /// <summary>
        /// Internal and parameterless, like the other Daily hooks in this class. When and how often
        /// it runs is decided by its callers.
        /// </summary>
        internal void DailyHeroBonds()
        {
            this.HeroBondsSystem.DailyHeroBonds();
        }

        internal List<string> CompanionOpinion(Hero h, Random r)
        {
            return this.HeroBondsSystem.CompanionOpinion(h, r);
        }

        /// <summary>
        /// Public, so code outside the assembly can trigger the legend system's field setup.
        /// </summary>
        public void EnsureLegendFields()
        {
            this.LegendsSystem.EnsureLegendFields();
        }

        internal void DailyLegendSites()
        {
            this.LegendsSystem.DailyLegendSites();
        }

        /// <summary>
        /// Produces a StoryPrompt for a site. ChooseLegendSite takes the site, the prompt and an
        /// option string together.
        /// </summary>
        internal StoryPrompt LegendSitePrompt(DiscoverySite s)
        {
            return this.LegendsSystem.LegendSitePrompt(s);
        }

        internal CommandResult ChooseLegendSite(DiscoverySite s, StoryPrompt prompt, string option)
        {
            return this.LegendsSystem.ChooseLegendSite(s, prompt, option);
        }

        public string LegendSiteSummary(string siteId)
        {
            return this.LegendsSystem.LegendSiteSummary(siteId);
        }

        /// <summary>
        /// Static, so it goes through the LegendsSystem type. It can be called without any Campaign
        /// instance.
        /// </summary>
        internal static IEnumerable<QuestTemplate> LegendQuestTemplates()
        {
            return LegendsSystem.LegendQuestTemplates();
        }

        /// <summary>
        /// The siege members take SiegeState or Encounter objects directly, not ids. The caller
        /// must already hold the live object.
        /// </summary>
        public CommandResult BeginSiegeAssault(SiegeState siege)
        {
            return this.SiegeBattlesSystem.BeginSiegeAssault(siege);
        }

        public CommandResult SurrenderSiegeDefenders(SiegeState siege)
        {
            return this.SiegeBattlesSystem.SurrenderSiegeDefenders(siege);
        }

        /// <summary>
        /// Returns a string for an Encounter. It is the only query here whose name ends in
        /// Validation rather than Reason.
        /// </summary>
        public string SiegeBattleValidation(Encounter enc)
        {
            return this.SiegeBattlesSystem.SiegeBattleValidation(enc);
        }

        public void CancelSiegeBattle(Encounter enc)
        {
            this.SiegeBattlesSystem.CancelSiegeBattle(enc);
        }

        /// <summary>
        /// Passes both the BattleResult and the BattleReport to the siege system in one call.
        /// Neither is inspected here.
        /// </summary>
        public void CompleteSiegeBattle(Encounter enc, BattleResult result, BattleReport report)
        {
            this.SiegeBattlesSystem.CompleteSiegeBattle(enc, result, report);
        }

        public void EnsureEnterpriseFields()
        {
            this.EnterprisesSystem.EnsureEnterpriseFields();
        }

        public string BuyWorkshopReason(string typeId)
        {
            return this.EnterprisesSystem.BuyWorkshopReason(typeId);
        }

        public CommandResult BuyWorkshop(string typeId)
        {
            return this.EnterprisesSystem.BuyWorkshop(typeId);
        }

        /// <summary>
        /// The amount parameter defaults to zero here, and that default is passed explicitly. The
        /// system therefore always receives a value even when the caller omits it.
        /// </summary>
        public string WorkshopActionReason(string id, string action, long amount = 0L)
        {
            return this.EnterprisesSystem.WorkshopActionReason(id, action, amount);
        }

        /// <summary>
        /// Enabling and disabling share one entry point, with the bool choosing the direction.
        /// </summary>
        public CommandResult SetWorkshopEnabled(string id, bool enabled)
        {
            return this.EnterprisesSystem.SetWorkshopEnabled(id, enabled);
        }

        /// <summary>
        /// Fund and withdraw both take a long amount. No sign check is made here, so negative or
        /// zero amounts reach the system as given.
        /// </summary>
        public CommandResult FundWorkshop(string id, long amount)
        {
            return this.EnterprisesSystem.FundWorkshop(id, amount);
        }

        public CommandResult WithdrawWorkshop(string id, long amount)
        {
            return this.EnterprisesSystem.WithdrawWorkshop(id, amount);
        }

        public CommandResult SellWorkshop(string id)
        {
            return this.EnterprisesSystem.SellWorkshop(id);
        }

        public string AbandonWorkshopReason(string id)
        {
            return this.EnterprisesSystem.AbandonWorkshopReason(id);
        }

        public CommandResult AbandonWorkshop(string id)
        {
            return this.EnterprisesSystem.AbandonWorkshop(id);
        }

        public string RecharterWorkshopReason(string id)
        {
            return this.EnterprisesSystem.RecharterWorkshopReason(id);
        }

        public CommandResult RecharterWorkshop(string id)
        {
            return this.EnterprisesSystem.RecharterWorkshop(id);
        }

        /// <summary>
        /// Public, unlike several other Daily hooks in this class that are internal. Code outside
        /// the assembly can drive the workshop step.
        /// </summary>
        public void DailyEnterprises()
        {
            this.EnterprisesSystem.DailyEnterprises();
        }

        /// <summary>
        /// Returns a double number of days for a unit id. Fractional values pass through unrounded.
        /// </summary>
        public double PrisonerRecruitmentDays(string unitId)
        {
            return this.PrisonersSystem.PrisonerRecruitmentDays(unitId);
        }

        /// <summary>
        /// Works on a single TroopStack object rather than a unit id.
        /// </summary>
        public int PrisonerReadyCount(TroopStack stack)
        {
            return this.PrisonersSystem.PrisonerReadyCount(stack);
        }

        internal string PrisonerCommandReason()
        {
            return this.PrisonersSystem.PrisonerCommandReason();
        }

        /// <summary>
        /// Internal and takes an explicit roster, unlike the public prisoner queries that take only
        /// a unit id and count.
        /// </summary>
        internal string PrisonerStackReason(TroopRoster roster, string unitId, int count)
        {
            return this.PrisonersSystem.PrisonerStackReason(roster, unitId, count);
        }

        public string PrisonerRecruitmentReason(string unitId, int count)
        {
            return this.PrisonersSystem.PrisonerRecruitmentReason(unitId, count);
        }

        public CommandResult RecruitPrisoners(string unitId, int count)
        {
            return this.PrisonersSystem.RecruitPrisoners(unitId, count);
        }

        public string PrisonerReleaseReason(string unitId, int count)
        {
            return this.PrisonersSystem.PrisonerReleaseReason(unitId, count);
        }

        public CommandResult ReleasePrisoners(string unitId, int count)
        {
            return this.PrisonersSystem.ReleasePrisoners(unitId, count);
        }

        public string PrisonerHeroReleaseReason(string heroId)
        {
            return this.PrisonersSystem.PrisonerHeroReleaseReason(heroId);
        }

        /// <summary>
        /// This one-argument overload goes to the prisoners system. The two-argument
        /// ReleasePrisonerHero further down goes to the named custody system, so the argument count
        /// alone picks the system that handles the release.
        /// </summary>
        public CommandResult ReleasePrisonerHero(string heroId)
        {
            return this.PrisonersSystem.ReleasePrisonerHero(heroId);
        }

        /// <summary>
        /// Returns a Settlement object from the prisoner system, not an id.
        /// </summary>
        public Settlement PrisonerDungeon()
        {
            return this.PrisonersSystem.PrisonerDungeon();
        }

        public string PrisonerTransferReason(string unitId, int count, bool toDungeon)
        {
            return this.PrisonersSystem.PrisonerTransferReason(unitId, count, toDungeon);
        }

        /// <summary>
        /// The toDungeon flag chooses the direction of the transfer in one call. The same flag is
        /// accepted by PrisonerTransferReason.
        /// </summary>
        public CommandResult TransferPrisoners(string unitId, int count, bool toDungeon)
        {
            return this.PrisonersSystem.TransferPrisoners(unitId, count, toDungeon);
        }

        public string PrisonerRansomReason()
        {
            return this.PrisonersSystem.PrisonerRansomReason();
        }

        public void DailyPrisonerCare()
        {
            this.PrisonersSystem.DailyPrisonerCare();
        }

        /// <summary>
        /// HeroAge returns a double while HeroYears returns an int. Callers needing whole years
        /// should use HeroYears rather than truncate this value themselves.
        /// </summary>
        public double HeroAge(Hero h)
        {
            return this.FamiliesSystem.HeroAge(h);
        }

        public int HeroYears(Hero h)
        {
            return this.FamiliesSystem.HeroYears(h);
        }

        public bool IsChild(Hero h)
        {
            return this.FamiliesSystem.IsChild(h);
        }

        public bool IsGrown(Hero h)
        {
            return this.FamiliesSystem.IsGrown(h);
        }

        /// <summary>
        /// Returns a Hero, or whatever the system returns when there is no spouse. No null handling
        /// is added here.
        /// </summary>
        public Hero SpouseOf(Hero h)
        {
            return this.FamiliesSystem.SpouseOf(h);
        }

        /// <summary>
        /// These relative queries return IEnumerable and may be lazy. Enumerating more than once
        /// can re-run the system's query.
        /// </summary>
        public IEnumerable<Hero> ChildrenOf(Hero h)
        {
            return this.FamiliesSystem.ChildrenOf(h);
        }

        public IEnumerable<Hero> ParentsOf(Hero h)
        {
            return this.FamiliesSystem.ParentsOf(h);
        }

        public IEnumerable<Hero> SiblingsOf(Hero h)
        {
            return this.FamiliesSystem.SiblingsOf(h);
        }

        /// <summary>
        /// Takes two Hero objects and returns a string. Marry below is internal and additionally
        /// takes a mover.
        /// </summary>
        public string MarriageReason(Hero a, Hero b)
        {
            return this.FamiliesSystem.MarriageReason(a, b);
        }

        public int LordPartyLimit(Clan clan)
        {
            return this.FamiliesSystem.LordPartyLimit(clan);
        }

        public Settlement ClanHome(Clan clan)
        {
            return this.FamiliesSystem.ClanHome(clan);
        }

        public string ClanSurname(Clan clan)
        {
            return this.FamiliesSystem.ClanSurname(clan);
        }

        public List<Hero> LivingClanMembers(Clan clan)
        {
            return this.FamiliesSystem.LivingClanMembers(clan);
        }

        /// <summary>
        /// Read through FamiliesSystem on every access, so it always reflects the object the system
        /// currently holds. No value is cached on Campaign.
        /// </summary>
        public CampaignSettings Settings => this.FamiliesSystem.Settings;

        public void EnsureFamilyFields()
        {
            this.FamiliesSystem.EnsureFamilyFields();
        }

        /// <summary>
        /// StartFamilies and EnsureFamilyFields are both public and parameterless. Any order they
        /// require between them is kept by the system.
        /// </summary>
        public void StartFamilies()
        {
            this.FamiliesSystem.StartFamilies();
        }

        internal bool GiveIdentity(Hero h)
        {
            return this.FamiliesSystem.GiveIdentity(h);
        }

        /// <summary>
        /// The taken collection and the rng are the caller's own instances, so anything the system
        /// does to them is visible afterwards. The cultureId default of null is forwarded
        /// explicitly.
        /// </summary>
        internal Hero NewKin(Clan clan, HeroSex sex, double age, Settlement home, RandomStream rng,
            ICollection<string> taken, bool grown, string cultureId = null)
        {
            return this.FamiliesSystem.NewKin(clan, sex, age, home, rng, taken, grown, cultureId);
        }

        internal void DailyFamilies()
        {
            this.FamiliesSystem.DailyFamilies();
        }

        public string EducationReason(string childId, string stageId, string choiceId)
        {
            return this.FamiliesSystem.EducationReason(childId, stageId, choiceId);
        }

        public CommandResult ChooseEducation(string childId, string stageId, string choiceId)
        {
            return this.FamiliesSystem.ChooseEducation(childId, stageId, choiceId);
        }

        /// <summary>
        /// Returns tuples with unnamed elements, so callers read them as Item1 for the hero and
        /// Item2 for the stage definition.
        /// </summary>
        public List<(Hero, EducationStageDef)> EducationDue()
        {
            return this.FamiliesSystem.EducationDue();
        }

        internal void Marry(Hero a, Hero b, Hero mover)
        {
            this.FamiliesSystem.Marry(a, b, mover);
        }

        /// <summary>
        /// Internal, and takes the reason as a free string passed through unchanged.
        /// </summary>
        internal void DisbandLordParty(Party p, string reason)
        {
            this.FamiliesSystem.DisbandLordParty(p, reason);
        }

        internal bool HeroBusy(Hero h)
        {
            return this.FamiliesSystem.HeroBusy(h);
        }

        /// <summary>
        /// The public death entry and the internal AfterHeroDeath both go to the family system with
        /// the same hero and cause arguments.
        /// </summary>
        public void HeroDies(Hero h, string cause)
        {
            this.FamiliesSystem.HeroDies(h, cause);
        }

        internal void AfterHeroDeath(Hero h, string cause)
        {
            this.FamiliesSystem.AfterHeroDeath(h, cause);
        }

        /// <summary>
        /// Internal and void. It sits alongside public developer queries that return strings and
        /// commands that return CommandResult.
        /// </summary>
        internal void EnsureDeveloperChoice()
        {
            this.DeveloperSystem.EnsureDeveloperChoice();
        }

        public string DeveloperCampaignReason()
        {
            return this.DeveloperSystem.DeveloperCampaignReason();
        }

        internal string DeveloperFreeReason()
        {
            return this.DeveloperSystem.DeveloperFreeReason();
        }

        public List<Hero> DeveloperHeroes()
        {
            return this.DeveloperSystem.DeveloperHeroes();
        }

        /// <summary>
        /// The developer commands take raw ints, longs and doubles. Nothing here bounds them, so
        /// the developer system receives the values as the caller gave them.
        /// </summary>
        public CommandResult DeveloperAddYears(string heroId, int years)
        {
            return this.DeveloperSystem.DeveloperAddYears(heroId, years);
        }

        public CommandResult DeveloperAddGold(long amount)
        {
            return this.DeveloperSystem.DeveloperAddGold(amount);
        }

        public CommandResult DeveloperSetSkill(string heroId, string skill, int level)
        {
            return this.DeveloperSystem.DeveloperSetSkill(heroId, skill, level);
        }

        public CommandResult DeveloperSetAllSkills(string heroId, int level)
        {
            return this.DeveloperSystem.DeveloperSetAllSkills(heroId, level);
        }

        /// <summary>
        /// Static, reached through the DeveloperSystem type. Skill names can be formatted without a
        /// Campaign instance.
        /// </summary>
        public static string SkillName(string skill)
        {
            return DeveloperSystem.SkillName(skill);
        }

        public CommandResult DeveloperSetHeroLevel(string heroId, int level)
        {
            return this.DeveloperSystem.DeveloperSetHeroLevel(heroId, level);
        }

        public CommandResult DeveloperAddFocus(string heroId, int points)
        {
            return this.DeveloperSystem.DeveloperAddFocus(heroId, points);
        }

        public CommandResult DeveloperClearFocus(string heroId)
        {
            return this.DeveloperSystem.DeveloperClearFocus(heroId);
        }

        public CommandResult DeveloperClearPerks(string heroId)
        {
            return this.DeveloperSystem.DeveloperClearPerks(heroId);
        }

        public CommandResult DeveloperAddRenown(double amount)
        {
            return this.DeveloperSystem.DeveloperAddRenown(amount);
        }

        /// <summary>
        /// Returns a double amount rather than a tier index.
        /// </summary>
        public double DeveloperRenownToNextTier()
        {
            return this.DeveloperSystem.DeveloperRenownToNextTier();
        }

        public CommandResult DeveloperAddInfluence(double amount)
        {
            return this.DeveloperSystem.DeveloperAddInfluence(amount);
        }

        public CommandResult DeveloperHealParty()
        {
            return this.DeveloperSystem.DeveloperHealParty();
        }

        public CommandResult DeveloperAddFood(double amount)
        {
            return this.DeveloperSystem.DeveloperAddFood(amount);
        }

        public CommandResult DeveloperAddHorse(string breedId)
        {
            return this.DeveloperSystem.DeveloperAddHorse(breedId);
        }

        public CommandResult DeveloperRestoreHorse(string horseId)
        {
            return this.DeveloperSystem.DeveloperRestoreHorse(horseId);
        }

        public CommandResult DeveloperTrainHorse(string horseId)
        {
            return this.DeveloperSystem.DeveloperTrainHorse(horseId);
        }

        /// <summary>
        /// The list comes straight from the developer system, with no copy made here.
        /// </summary>
        public List<UnitDef> DeveloperUnits()
        {
            return this.DeveloperSystem.DeveloperUnits();
        }

        public CommandResult DeveloperAddTroops(string unitId, int count)
        {
            return this.DeveloperSystem.DeveloperAddTroops(unitId, count);
        }

        public CommandResult DeveloperClearTroops()
        {
            return this.DeveloperSystem.DeveloperClearTroops();
        }

        public string DeveloperTimeReason()
        {
            return this.DeveloperSystem.DeveloperTimeReason();
        }

        /// <summary>
        /// Returns a DeveloperSkipResult with its minutes and step limit passed through.
        /// DeveloperSkipFinished takes minutes and a stopped string separately.
        /// </summary>
        public DeveloperSkipResult DeveloperSkipTime(int minutes, int maxSteps)
        {
            return this.DeveloperSystem.DeveloperSkipTime(minutes, maxSteps);
        }

        public void DeveloperSkipFinished(int minutes, string stopped)
        {
            this.DeveloperSystem.DeveloperSkipFinished(minutes, stopped);
        }

        /// <summary>
        /// Static, like SkillName. It turns a minute count into text through the DeveloperSystem
        /// type.
        /// </summary>
        public static string FormatDuration(int minutes)
        {
            return DeveloperSystem.FormatDuration(minutes);
        }

        public CommandResult DeveloperTeleport(string settlementId)
        {
            return this.DeveloperSystem.DeveloperTeleport(settlementId);
        }

        public List<Kingdom> DeveloperKingdoms()
        {
            return this.DeveloperSystem.DeveloperKingdoms();
        }

        public CommandResult DeveloperSetWar(string kingdomId, bool war)
        {
            return this.DeveloperSystem.DeveloperSetWar(kingdomId, war);
        }

        public CommandResult DeveloperAddCrime(string settlementId, double amount)
        {
            return this.DeveloperSystem.DeveloperAddCrime(settlementId, amount);
        }

        /// <summary>
        /// Takes a kingdom id string, as do the other developer kingdom commands.
        /// </summary>
        public CommandResult DeveloperRuleKingdom(string kingdomId)
        {
            return this.DeveloperSystem.DeveloperRuleKingdom(kingdomId);
        }

        public CommandResult DeveloperCaptureLord()
        {
            return this.DeveloperSystem.DeveloperCaptureLord();
        }

        public CommandResult DeveloperJailLord(string settlementId)
        {
            return this.DeveloperSystem.DeveloperJailLord(settlementId);
        }

        public List<Clan> DeveloperClans()
        {
            return this.DeveloperSystem.DeveloperClans();
        }

        /// <summary>
        /// The delta is signed, so one call can raise or lower the value.
        /// </summary>
        public CommandResult DeveloperAdjustRelation(string clanId, int delta)
        {
            return this.DeveloperSystem.DeveloperAdjustRelation(clanId, delta);
        }

        /// <summary>
        /// The caravan queries take either a Party or a town id string, depending on the member.
        /// </summary>
        public bool IsMerchantCaravan(Party p)
        {
            return this.MerchantCaravansSystem.IsMerchantCaravan(p);
        }

        public CaravanState MerchantCaravanOf(string townId)
        {
            return this.MerchantCaravansSystem.MerchantCaravanOf(townId);
        }

        public void EnsureMerchantCaravans()
        {
            this.MerchantCaravansSystem.EnsureMerchantCaravans();
        }

        public void StartMerchantCaravans()
        {
            this.MerchantCaravansSystem.StartMerchantCaravans();
        }

        /// <summary>
        /// Internal, so outside code cannot list towns through this class even though the caravan
        /// system provides them.
        /// </summary>
        internal IEnumerable<Settlement> Towns()
        {
            return this.MerchantCaravansSystem.Towns();
        }

        public string MerchantCaravanReason(Settlement town)
        {
            return this.MerchantCaravansSystem.MerchantCaravanReason(town);
        }

        /// <summary>
        /// Returns unnamed string and int pairs for a culture and size.
        /// </summary>
        public List<(string, int)> MerchantCaravanEscort(string cultureId, int size)
        {
            return this.MerchantCaravansSystem.MerchantCaravanEscort(cultureId, size);
        }

        public int MerchantCaravanSizeFor(Settlement town)
        {
            return this.MerchantCaravansSystem.MerchantCaravanSizeFor(town);
        }

        internal void DailyMerchantCaravans()
        {
            this.MerchantCaravansSystem.DailyMerchantCaravans();
        }

        internal bool MerchantCaravanShouldGoHome(Party p)
        {
            return this.MerchantCaravansSystem.MerchantCaravanShouldGoHome(p);
        }

        internal void SettleMerchantAccounts(Party p, Settlement home)
        {
            this.MerchantCaravansSystem.SettleMerchantAccounts(p, home);
        }

        /// <summary>
        /// Internal. The amount is a long and is not validated here.
        /// </summary>
        internal void PayMarket(Party p, MarketState market, long amount)
        {
            this.MerchantCaravansSystem.PayMarket(p, market, amount);
        }

        /// <summary>
        /// The markets list is passed as the caller's own instance.
        /// </summary>
        internal Settlement MerchantSourceTown(Party p, Settlement current, List<Settlement> markets)
        {
            return this.MerchantCaravansSystem.MerchantSourceTown(p, current, markets);
        }

        /// <summary>
        /// Returns a bool from the caravan system for one CaravanState.
        /// </summary>
        internal bool ReconcileMerchantCaravan(CaravanState c)
        {
            return this.MerchantCaravansSystem.ReconcileMerchantCaravan(c);
        }

        public void EnsureMilitaryPartyFields()
        {
            this.MilitaryPartiesSystem.EnsureMilitaryPartyFields();
        }

        public MilitaryPartyState MilitaryPartyFor(Party party)
        {
            return this.MilitaryPartiesSystem.MilitaryPartyFor(party);
        }

        public bool IsPlayerMilitaryParty(Party party)
        {
            return this.MilitaryPartiesSystem.IsPlayerMilitaryParty(party);
        }

        /// <summary>
        /// Static helper from the military parties type. It takes a double and returns a bool with
        /// no Campaign state involved.
        /// </summary>
        internal static bool MilitaryFinite(double value)
        {
            return MilitaryPartiesSystem.MilitaryFinite(value);
        }

        /// <summary>
        /// Static and returns a long, which the roster count here does not narrow to int.
        /// </summary>
        internal static long MilitaryTroopCount(TroopRoster roster)
        {
            return MilitaryPartiesSystem.MilitaryTroopCount(roster);
        }

        public string LaunchMilitaryPartyReason(string heroId, string unitId)
        {
            return this.MilitaryPartiesSystem.LaunchMilitaryPartyReason(heroId, unitId);
        }

        public CommandResult LaunchMilitaryParty(string heroId, string unitId)
        {
            return this.MilitaryPartiesSystem.LaunchMilitaryParty(heroId, unitId);
        }

        /// <summary>
        /// Internal. The prisoners flag is forwarded as given, with source and destination rosters
        /// in that order.
        /// </summary>
        internal string MilitaryRosterMergeReason(TroopRoster source, TroopRoster destination, bool prisoners)
        {
            return this.MilitaryPartiesSystem.MilitaryRosterMergeReason(source, destination, prisoners);
        }

        public string MilitaryPartyActionReason(string id, string action)
        {
            return this.MilitaryPartiesSystem.MilitaryPartyActionReason(id, action);
        }

        /// <summary>
        /// Takes the directive as a MilitaryPartyDirective value, not a string.
        /// </summary>
        public CommandResult SetMilitaryPartyDirective(string id, MilitaryPartyDirective directive)
        {
            return this.MilitaryPartiesSystem.SetMilitaryPartyDirective(id, directive);
        }

        public CommandResult DisbandMilitaryParty(string id)
        {
            return this.MilitaryPartiesSystem.DisbandMilitaryParty(id);
        }

        /// <summary>
        /// Returns a SortedSet, so iteration follows the set's comparer order.
        /// </summary>
        public SortedSet<string> CreationClothing(string cultureId)
        {
            return this.CreationLooksSystem.CreationClothing(cultureId);
        }

        public CommandResult ApplyCreationLooks(HeroEquipmentState looks)
        {
            return this.CreationLooksSystem.ApplyCreationLooks(looks);
        }

        /// <summary>
        /// Every army query takes a Party and returns a plain value. UpdateArmyMerges is the only
        /// internal member of this group.
        /// </summary>
        public bool IsMergedIntoArmy(Party p)
        {
            return this.ArmyMergeSystem.IsMergedIntoArmy(p);
        }

        public Party ArmyHead(Party p)
        {
            return this.ArmyMergeSystem.ArmyHead(p);
        }

        public IEnumerable<Party> MergedMembers(Party leader)
        {
            return this.ArmyMergeSystem.MergedMembers(leader);
        }

        /// <summary>
        /// Returns a double strength, while MapCombatants and MapPartyCount return int counts for
        /// the same Party.
        /// </summary>
        public double MapStrength(Party p)
        {
            return this.ArmyMergeSystem.MapStrength(p);
        }

        public int MapCombatants(Party p)
        {
            return this.ArmyMergeSystem.MapCombatants(p);
        }

        public bool HiddenOnMap(Party p)
        {
            return this.ArmyMergeSystem.HiddenOnMap(p);
        }

        public int MapPartyCount(Party p)
        {
            return this.ArmyMergeSystem.MapPartyCount(p);
        }

        public bool ShownAsArmy(Party p)
        {
            return this.ArmyMergeSystem.ShownAsArmy(p);
        }

        internal void UpdateArmyMerges()
        {
            this.ArmyMergeSystem.UpdateArmyMerges();
        }

        public string NamedCustodyIntegrityReason(string heroId)
        {
            return this.NamedCustodySystem.NamedCustodyIntegrityReason(heroId);
        }

        /// <summary>
        /// Returns a Clan from the named custody system.
        /// </summary>
        public Clan HeroCaptorClan(Hero hero)
        {
            return this.NamedCustodySystem.HeroCaptorClan(hero);
        }

        internal bool NamedCustodyPartyReserved(string partyId)
        {
            return this.NamedCustodySystem.NamedCustodyPartyReserved(partyId);
        }

        /// <summary>
        /// The public form takes a Hero, while the internal NamedCustodyPartyReserved takes a party
        /// id string.
        /// </summary>
        public bool NamedCustodyReserved(Hero hero)
        {
            return this.NamedCustodySystem.NamedCustodyReserved(hero);
        }

        public string NamedPrisonerActionReason(string heroId, bool inDungeon)
        {
            return this.NamedCustodySystem.NamedPrisonerActionReason(heroId, inDungeon);
        }

        public string PrisonerHeroTransferReason(string heroId, bool toDungeon)
        {
            return this.NamedCustodySystem.PrisonerHeroTransferReason(heroId, toDungeon);
        }

        public CommandResult TransferPrisonerHero(string heroId, bool toDungeon)
        {
            return this.NamedCustodySystem.TransferPrisonerHero(heroId, toDungeon);
        }

        /// <summary>
        /// This two-argument overload goes to the named custody system. It is distinct from the
        /// one-argument ReleasePrisonerHero on the prisoner system.
        /// </summary>
        public CommandResult ReleasePrisonerHero(string heroId, bool inDungeon)
        {
            return this.NamedCustodySystem.ReleasePrisonerHero(heroId, inDungeon);
        }

        public void EnsureHeroProgressionFields()
        {
            this.ProgressionSystem.EnsureHeroProgressionFields();
        }

        /// <summary>
        /// Static, like HeroLevelForXp below. Both convert between level and experience through the
        /// ProgressionSystem type without an instance.
        /// </summary>
        public static long HeroXpForLevel(int level)
        {
            return ProgressionSystem.HeroXpForLevel(level);
        }

        public static int HeroLevelForXp(long xp)
        {
            return ProgressionSystem.HeroLevelForXp(xp);
        }

        public double HeroBattleHealthBonus(string heroId)
        {
            return this.ProgressionSystem.HeroBattleHealthBonus(heroId);
        }

        public int HeroLevel(Hero hero)
        {
            return this.ProgressionSystem.HeroLevel(hero);
        }

        /// <summary>
        /// Hero experience is an int here, while GrantSkillExperience takes a double amount.
        /// </summary>
        public void GrantHeroExperience(Hero hero, int xp)
        {
            this.ProgressionSystem.GrantHeroExperience(hero, xp);
        }

        /// <summary>
        /// The grantHeroXp default of true is filled in here and passed explicitly, so the
        /// progression system always receives a value.
        /// </summary>
        public void GrantSkillExperience(Hero hero, string skill, double xp, bool grantHeroXp = true)
        {
            this.ProgressionSystem.GrantSkillExperience(hero, skill, xp, grantHeroXp);
        }

        /// <summary>
        /// Forwards the party, role, worker and work amount unchanged.
        /// </summary>
        public void ApplyRoleTraining(Party party, PartyRole role, Hero worker, double work)
        {
            this.ProgressionSystem.ApplyRoleTraining(party, role, worker, work);
        }

        /// <summary>
        /// Forwards both the amount and the limit unchanged. Any capping against the limit is done
        /// by the progression system.
        /// </summary>
        public void GrantDailySkillExperience(Hero hero, string skill, double xp, double limit)
        {
            this.ProgressionSystem.GrantDailySkillExperience(hero, skill, xp, limit);
        }

        public string HeroPerkChoiceReason(string heroId, string perkId)
        {
            return this.ProgressionSystem.HeroPerkChoiceReason(heroId, perkId);
        }

        public bool HasPerkToChoose(string heroId)
        {
            return this.ProgressionSystem.HasPerkToChoose(heroId);
        }

        public CommandResult ChooseHeroPerk(string heroId, string perkId)
        {
            return this.ProgressionSystem.ChooseHeroPerk(heroId, perkId);
        }

        /// <summary>
        /// Queried by party and role rather than by hero.
        /// </summary>
        public bool HasRolePerk(Party party, PartyRole role, string perkId)
        {
            return this.ProgressionSystem.HasRolePerk(party, role, perkId);
        }

        public void EnsureRebellionFields()
        {
            this.RebellionsSystem.EnsureRebellionFields();
        }

        /// <summary>
        /// Read from the rebellions system on every access, with no caching here.
        /// </summary>
        public bool RebellionsEnabled => this.RebellionsSystem.RebellionsEnabled;

        public CommandResult SetRebellionsEnabled(bool on)
        {
            return this.RebellionsSystem.SetRebellionsEnabled(on);
        }

        /// <summary>
        /// Returns a double rate for a Settlement object.
        /// </summary>
        public double UnrestRate(Settlement s)
        {
            return this.RebellionsSystem.UnrestRate(s);
        }

        public RebellionRecord RebellionOf(string clanId)
        {
            return this.RebellionsSystem.RebellionOf(clanId);
        }

        public bool IsRebelClan(string clanId)
        {
            return this.RebellionsSystem.IsRebelClan(clanId);
        }

        public string RebellionRiskReason(Settlement s)
        {
            return this.RebellionsSystem.RebellionRiskReason(s);
        }

        internal void DailyRebellions()
        {
            this.RebellionsSystem.DailyRebellions();
        }

        /// <summary>
        /// This developer command is routed to the rebellions system, not to the developer system
        /// like the other Developer members.
        /// </summary>
        public CommandResult DeveloperStartRebellion(string settlementId)
        {
            return this.RebellionsSystem.DeveloperStartRebellion(settlementId);
        }
    }
}
