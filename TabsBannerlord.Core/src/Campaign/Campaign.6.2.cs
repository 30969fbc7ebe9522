/*
 * Part of the Campaign partial class. It keeps a stable public and internal API, and most members
 * pass their arguments unchanged to a focused system object and return that system's answer. The
 * systems cover perks, persuasion, player actions, laws, politics, prisoners, progression, quests,
 * raids and rebellions. A few members combine or filter results themselves: role-based party
 * perks, the rounded relation bonus, the battle health multiplier, the settlement-wait flag and
 * the wagon-escort check. The persuasion and quest-delegation systems are built lazily on first
 * use and cached in fields, and campaign State is read directly in a few places.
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
    /// <summary>Campaign facade.  Rules live in focused sibling system classes while this type
    /// retains the stable public command/query API.</summary>
    public sealed partial class Campaign
    {
        /// <summary>
        /// Static, so a perk check needs no Campaign instance; from this static context PerksSystem
        /// can only be reached as a type member.
        /// </summary>
        public static bool IsPerkActive(Hero hero, HeroPerkDef perk) => PerksSystem.IsActive(hero, perk);
        /// <summary>
        /// The optional target defaults to null and is forwarded untouched, so leaving it out and
        /// passing null behave the same.
        /// </summary>
        public double PersonalPerk(Hero hero, PerkEffect effect, string target = null) => PerksSystem.PersonalPerk(hero, effect, target);
        /// <summary>
        /// Same optional-target rule as PersonalPerk, but the whole Party is handed to PerksSystem
        /// instead of one hero.
        /// </summary>
        public double PartyPerk(Party party, PerkEffect effect, string target = null) => PerksSystem.PartyPerk(party, effect, target);

        /// <summary>
        /// Static mapping from a party role to a skill id, answered by CompanionsSystem.
        /// </summary>
        public static string RoleSkillId(PartyRole role) => CompanionsSystem.RoleSkillId(role);

        /// <summary>
        /// Unlike PartyPerk, only the single hero that RoleHolder returns for the given role is
        /// evaluated, using the scope PerksSystem.RoleScope gives that role. A null party, a party
        /// outside the player's clan, or a role with no holder each yield 0.
        /// </summary>
        public double PartyPerkFrom(Party party, PartyRole role, PerkEffect effect)
        {
            // The null test must come before ClanId is read. Parties of any clan other than the
            // player's get 0 here, whatever perks their role holder has.
            if (party == null || party.ClanId != State.PlayerClanId) return 0;
            Hero h = RoleHolder(party, role);
            // Passes a null target, the same value PersonalPerk and PartyPerk use when the caller
            // omits one.
            return h != null ? PerksSystem.HeroValue(h, effect, PerksSystem.RoleScope(role), null) : 0;
        }
        /// <summary>
        /// Clan and settlement perk queries forward straight to PerksSystem, with no player-clan
        /// guard like the one in PartyPerkFrom.
        /// </summary>
        public double ClanPerk(Clan clan, PerkEffect effect) => PerksSystem.ClanPerk(clan, effect);
        public double SettlementPerk(Settlement settlement, PerkEffect effect) => PerksSystem.SettlementPerk(settlement, effect);

        /// <summary>
        /// Turns the player hero's RelationBonus perk value into a whole number. Negatives are
        /// clamped to 0 before rounding, and Math.Round rounds halves to even: 2.5 gives 2, 3.5
        /// gives 4 and -1.2 gives 0.
        /// </summary>
        internal int RelationPerkBonus() => (int)Math.Round(Math.Max(0, PersonalPerk(State.PlayerHero, PerkEffect.RelationBonus)));

        /// <summary>
        /// PerksSystem works out the weapon skill id from the combatant alone.
        /// </summary>
        public string CombatantWeaponSkill(Combatant c) => PerksSystem.CombatantWeaponSkill(c);

        /// <summary>
        /// Damage dealt and damage taken are separate multipliers, each computed by PerksSystem for
        /// the given combatant.
        /// </summary>
        public double CombatantDamageMultiplier(Combatant c) => PerksSystem.DamageMultiplier(c);
        public double CombatantDamageTakenMultiplier(Combatant c) => PerksSystem.DamageTakenMultiplier(c);

        /// <summary>
        /// The difficulty factor and the perk factor stack by multiplication, so 1.2 and 1.1 give
        /// 1.32, not 1.3; a 0 from either side makes the result 0.
        /// </summary>
        public double BattleHealthMultiplier(Combatant c)
            => DifficultyHealthMultiplier(c) * PerksSystem.TroopHealthMultiplier(c);

        /// <summary>
        /// Created on first access, cached in _persuasionSystem and reused afterwards; the new
        /// system is given this campaign. All persuasion members below go through this property, so
        /// each gets an instance without any setup call.
        /// </summary>
        internal PersuasionSystem PersuasionSystem => _persuasionSystem ?? (_persuasionSystem = new PersuasionSystem(this));

        /// <summary>
        /// targetId and partyId default to empty strings, not null, so PersuasionSystem receives ""
        /// when they are omitted; StartPersuasion uses the same defaults.
        /// </summary>
        public string PersuasionReason(PersuasionGoal goal, string heroId, string targetId = "", string partyId = "")
            => PersuasionSystem.Reason(goal, heroId, targetId, partyId);

        /// <summary>
        /// The returned session is what the caller later passes back to Argue or AbandonPersuasion.
        /// </summary>
        public PersuasionSession StartPersuasion(PersuasionGoal goal, string heroId, string targetId = "", string partyId = "")
            => PersuasionSystem.Start(goal, heroId, targetId, partyId);

        /// <summary>
        /// Each call applies one argument id to an existing session and returns PersuasionSystem's
        /// outcome.
        /// </summary>
        public PersuasionOutcome Argue(PersuasionSession s, string argumentId) => PersuasionSystem.Argue(s, argumentId);

        /// <summary>
        /// There is no separate abandon routine: the session is ended through
        /// PersuasionSystem.Finish with the fixed flags false and true.
        /// </summary>
        public void AbandonPersuasion(PersuasionSession s) => PersuasionSystem.Finish(s, false, true);

        /// <summary>
        /// Keyed by clan id, not hero id.
        /// </summary>
        public bool RecruitPersuaded(string clanId) => PersuasionSystem.RecruitPersuaded(clanId);

        /// <summary>
        /// Returns a list built by PersuasionSystem for the given lord.
        /// </summary>
        public List<Hero> CaptivesToPlead(Hero lord) => PersuasionSystem.CaptivesToPlead(lord);

        // =====================================================================
        // SECTION 6 — PLAYER MODE & MOVEMENT
        // =====================================================================

        public void UpdatePlayerTimeStates() => PlayerSystem.UpdatePlayerTimeStates();

        /// <summary>
        /// Internal; returns a CommandResult from PlayerSystem rather than a bool.
        /// </summary>
        internal CommandResult RequireFree() => PlayerSystem.RequireFree();

        /// <summary>
        /// Movement commands each return a CommandResult from PlayerSystem; MoveTo takes a map
        /// point, the others take ids.
        /// </summary>
        public CommandResult MoveTo(Vec2 point) => PlayerSystem.MoveTo(point);

        /// <summary>Travel to a settlement.</summary>
        public CommandResult GoToSettlement(string settlementId) => PlayerSystem.GoToSettlement(settlementId);

        /// <summary>
        /// Engage and follow are separate commands that both take a party id.
        /// </summary>
        public CommandResult EngageParty(string partyId) => PlayerSystem.EngageParty(partyId);
        public CommandResult FollowParty(string partyId) => PlayerSystem.FollowParty(partyId);

        /// <summary>Why the party menu's meet option is unavailable — null when it applies.</summary>
        public string MeetPartyReason(string partyId) => PlayerSystem.MeetPartyReason(partyId);

        /// <summary>
        /// Looks up a party by hero id through PlayerSystem.
        /// </summary>
        public Party PartyOfHero(string heroId) => PlayerSystem.PartyOfHero(heroId);

        /// <summary>
        /// Stop takes no arguments, so PlayerSystem decides which movement or activity it ends.
        /// </summary>
        public CommandResult Stop() => PlayerSystem.Stop();

        /// <summary>
        /// hours is a double, so fractional waits are forwarded unchanged.
        /// </summary>
        public CommandResult Wait(double hours) => PlayerSystem.Wait(hours);

        /// <summary>
        /// Waiting in a settlement and waiting in place are separate commands with no parameters.
        /// </summary>
        public CommandResult WaitInSettlement() => PlayerSystem.WaitInSettlement();

        public CommandResult WaitHere() => PlayerSystem.WaitHere();

        /// <summary>
        /// True only when the player's activity is Waiting and PlayerSystem reports a current
        /// settlement. Waiting on the open map, or being in a settlement while doing anything else,
        /// gives false. The activity test runs first, so CurrentSettlement is only called while the
        /// player is waiting.
        /// </summary>
        public bool WaitingInSettlement => State.Player.Activity == PlayerActivity.Waiting && PlayerSystem.CurrentSettlement() != null;

        /// <summary>Leave a settlement for the open map.</summary>
        public CommandResult LeaveSettlement() => PlayerSystem.LeaveSettlement();

        /// <summary>
        /// The same settlement lookup that WaitingInSettlement relies on, exposed internally.
        /// </summary>
        internal Settlement CurrentSettlement() => PlayerSystem.CurrentSettlement();

        // =====================================================================
        // SECTION 7 — OWN-PARTY POLICIES & MANUAL SETTLEMENT MANAGEMENT
        // =====================================================================

        public CommandResult Recruit(int slotIndex) => PlayerSystem.Recruit(slotIndex);

        /// <summary>
        /// Takes no arguments; which prisoners are sold is left entirely to PlayerSystem.
        /// </summary>
        public CommandResult SellPrisoners() => PlayerSystem.SellPrisoners();

        /// <summary>
        /// Source unit, target unit and count are forwarded in that order.
        /// </summary>
        public CommandResult UpgradeTroops(string fromUnit, string toUnit, int count)
            => PlayerSystem.UpgradeTroops(fromUnit, toUnit, count);

        /// <summary>Move troops from the player to the local garrison.</summary>
        public CommandResult TransferToGarrison(string unitId, int count) => PlayerSystem.TransferToGarrison(unitId, count);

        /// <summary>Why the player cannot release troops yet — null when the command is allowed.</summary>
        public string TroopReleaseReason(string unitId, int count) => PlayerSystem.TroopReleaseReason(unitId, count);

        /// <summary>
        /// Takes the same unit id and count as TroopReleaseReason, so the two can be called with
        /// matching arguments.
        /// </summary>
        public CommandResult ReleaseTroops(string unitId, int count) => PlayerSystem.ReleaseTroops(unitId, count);

        /// <summary>Take troops from the local garrison to the player.</summary>
        public CommandResult TakeFromGarrison(string unitId, int count) => PlayerSystem.TakeFromGarrison(unitId, count);

        /// <summary>
        /// Void; PlayerSystem owns whatever report state this clears.
        /// </summary>
        public void AcknowledgeReport() => PlayerSystem.AcknowledgeReport();

        /// <summary>
        /// Read-through property, re-evaluated by PlayerSystem on every access.
        /// </summary>
        public bool IsIronman => PlayerSystem.IsIronman;

        /// <summary>
        /// Takes no encounter argument; PlayerSystem supplies the current one.
        /// </summary>
        public EncounterOptions GetEncounterOptions() => PlayerSystem.GetEncounterOptions();

        /// <summary>
        /// The leave, sacrifice and surrender choices each return a CommandResult.
        /// </summary>
        public CommandResult ChooseLeave() => PlayerSystem.ChooseLeave();

        public CommandResult ChooseSacrifice() => PlayerSystem.ChooseSacrifice();

        public CommandResult ChooseSurrender() => PlayerSystem.ChooseSurrender();

        /// <summary>
        /// Returns a CommitResult rather than a CommandResult, the same type SubmitBattleResult
        /// returns.
        /// </summary>
        public CommitResult ChooseAutoResolve() => PlayerSystem.ChooseAutoResolve();

        /// <summary>
        /// Internal; the caller provides both the encounter and an explicit troop budget and gets a
        /// BattleManifest back.
        /// </summary>
        internal BattleManifest BeginAttempt(Encounter enc, int budget) => PlayerSystem.BeginAttempt(enc, budget);

        /// <summary>
        /// A null budgetOverride is forwarded as null, so PlayerSystem picks the budget; any given
        /// value passes through unchanged.
        /// </summary>
        public BattlePlan PrepareBattle(int? budgetOverride = null) => PlayerSystem.PrepareBattle(budgetOverride);

        /// <summary>
        /// Returns a string rather than a CommandResult; both the plan and the player's list of
        /// choices come from the caller.
        /// </summary>
        public string ValidateInitialSelection(BattlePlan plan, IList<int> playerChoice)
            => PlayerSystem.ValidateInitialSelection(plan, playerChoice);

        /// <summary>
        /// Cancelling preparation returns a CommandResult, while BeginBattle below returns a
        /// string.
        /// </summary>
        public CommandResult CancelPreparation() => PlayerSystem.CancelPreparation();

        public string BeginBattle() => PlayerSystem.BeginBattle();

        /// <summary>
        /// The finished battle's result goes back through PlayerSystem and returns a CommitResult.
        /// </summary>
        public CommitResult SubmitBattleResult(BattleResult result) => PlayerSystem.SubmitBattleResult(result);

        /// <summary>
        /// Abort and recover both take a caller-supplied reason string; only RecoverPlayerEncounter
        /// reports back, as a bool.
        /// </summary>
        public void AbortBattle(string reason) => PlayerSystem.AbortBattle(reason);

        public bool RecoverPlayerEncounter(string reason) => PlayerSystem.RecoverPlayerEncounter(reason);

        /// <summary>
        /// Returns a ValueTuple of the chosen battle map and a bool, both decided by PlayerSystem
        /// for the given encounter.
        /// </summary>
        public ValueTuple<BattleMapDef, bool> SelectBattleMap(Encounter enc) => PlayerSystem.SelectBattleMap(enc);
        /// <summary>
        /// Law queries here all forward to PoliciesSystem: kingdom-wide ones take a kingdom id,
        /// local ones a Settlement, Party or Clan.
        /// </summary>
        public bool LawInForce(string kingdomId, KingdomLaw law) => PoliciesSystem.LawInForce(kingdomId, law);
        public List<KingdomLaw> LawsInForce(string kingdomId) => PoliciesSystem.LawsInForce(kingdomId);
        /// <summary>
        /// Internal, settlement-based variant of LawInForce.
        /// </summary>
        internal bool LawAt(Settlement s, KingdomLaw law) => PoliciesSystem.LawAt(s, law);
        public double LawTaxFactor(Settlement s) => PoliciesSystem.LawTaxFactor(s);
        /// <summary>
        /// Void, unlike the factor queries around it: the caller's StatForecast is handed to
        /// PoliciesSystem instead of a number being returned. AddLawProsperity works the same way.
        /// </summary>
        internal void AddLawLoyalty(StatForecast f, Settlement s) => PoliciesSystem.AddLawLoyalty(f, s);
        public double LawSecurity(Settlement s) => PoliciesSystem.LawSecurity(s);
        internal void AddLawProsperity(StatForecast f, Settlement s) => PoliciesSystem.AddLawProsperity(f, s);
        public double LawMilitiaFactor(Settlement s) => PoliciesSystem.LawMilitiaFactor(s);
        public double LawGarrisonWageFactor(Settlement s) => PoliciesSystem.LawGarrisonWageFactor(s);
        public double LawPartySizeFactor(Party p) => PoliciesSystem.LawPartySizeFactor(p);
        public double LawFoodFactor(Party p) => PoliciesSystem.LawFoodFactor(p);
        public double LawInfluence(Clan clan, string kingdomId) => PoliciesSystem.LawInfluence(clan, kingdomId);
        public double LawBattleInfluenceFactor(Clan clan) => PoliciesSystem.LawBattleInfluenceFactor(clan);
        /// <summary>
        /// Returns an int multiplier per decision and clan id.
        /// </summary>
        internal int LawBallotMultiplier(KingdomDecision decision, string clanId) => PoliciesSystem.LawBallotMultiplier(decision, clanId);
        public int PlayerProposalCost() => PoliciesSystem.PlayerProposalCost();
        public int ExecutionInfluenceCost(Clan clan) => PoliciesSystem.ExecutionInfluenceCost(clan);

        /// <summary>
        /// Internal daily hook with no arguments.
        /// </summary>
        internal void DailyLawIncome() => PoliciesSystem.DailyLawIncome();

        // ---- Player interface ------------------------------------------------

        /// <summary>Why the player may not propose this law now (null when proposable).</summary>
        public string ProposeLawReason(KingdomLaw law, bool repeal) => PoliciesSystem.ProposeLawReason(law, repeal);
        /// <summary>
        /// Takes the same law and repeal flag as ProposeLawReason.
        /// </summary>
        public CommandResult ProposeLaw(KingdomLaw law, bool repeal) => PoliciesSystem.ProposeLaw(law, repeal);

        /// <summary>
        /// Internal; returns a string for a decision already made.
        /// </summary>
        internal string LawDecisionStaleReason(KingdomDecision decision) => PoliciesSystem.LawDecisionStaleReason(decision);

        /// <summary>
        /// The effect text is produced through the out parameter and handed straight to the caller.
        /// </summary>
        internal void ApplyLawDecision(KingdomDecision decision, out string effect) => PoliciesSystem.ApplyLawDecision(decision, out effect);
        /// <summary>
        /// Returns the preference as a bool and the explanation through the out reason.
        /// </summary>
        internal bool CouncilLawPreference(KingdomDecision decision, Clan clan, out string reason) => PoliciesSystem.CouncilLawPreference(decision, clan, out reason);
        internal void DailyLawProposals() => PoliciesSystem.DailyLawProposals();

        // =====================================================================
        // SECTION 14 — POLITICS
        // =====================================================================

        public void EnsurePoliticsFields() => PoliticsSystem.EnsurePoliticsFields();

        /// <summary>
        /// Internal clan test, followed by public council and player-council queries.
        /// </summary>
        internal bool LivingPoliticalClan(Clan clan) => PoliticsSystem.LivingPoliticalClan(clan);
        public IEnumerable<Clan> CouncilMembers(string kingdomId) => PoliticsSystem.CouncilMembers(kingdomId);

        public string PlayerCouncilReason() => PoliticsSystem.PlayerCouncilReason();

        /// <summary>
        /// Block-bodied but still a single forward; the double amount is passed unchanged, negative
        /// values included.
        /// </summary>
        public void AddPoliticalInfluence(Clan clan, double amount)
        {
            PoliticsSystem.AddPoliticalInfluence(clan, amount);
        }

        public void DailyPoliticalInfluence() => PoliticsSystem.DailyPoliticalInfluence();

        /// <summary>
        /// Battle influence is recorded from the encounter, the result and the report together.
        /// </summary>
        public void RecordPoliticalBattleInfluence(Encounter encounter, BattleResult result, BattleReport report)
        {
            PoliticsSystem.RecordPoliticalBattleInfluence(encounter, result, report);
        }

        /// <summary>
        /// Relation between two clans, looked up by id strings in the order given.
        /// </summary>
        public int ClanRelation(string a, string b) => PoliticsSystem.ClanRelation(a, b);

        /// <summary>
        /// The int delta is forwarded unchanged for the pair of clan ids.
        /// </summary>
        public void AdjustClanRelation(string a, string b, int delta)
        {
            PoliticsSystem.AdjustClanRelation(a, b, delta);
        }

        /// <summary>
        /// Gift amounts are long in both the reason query and the command.
        /// </summary>
        public string ClanGiftReason(string targetClanId, long amount) => PoliticsSystem.ClanGiftReason(targetClanId, amount);

        public CommandResult GiveClanGift(string targetClanId, long amount) => PoliticsSystem.GiveClanGift(targetClanId, amount);

        /// <summary>
        /// Realm policy is available by kingdom id publicly and by settlement internally.
        /// </summary>
        public RealmPolicy RealmPolicyFor(string kingdomId) => PoliticsSystem.RealmPolicyFor(kingdomId);

        internal RealmPolicy RealmPolicyAt(Settlement settlement) => PoliticsSystem.RealmPolicyAt(settlement);

        /// <summary>
        /// Tax factor and loyalty change for a settlement come from PoliticsSystem, separately from
        /// the law-based factors above.
        /// </summary>
        public double RealmPolicyTaxFactor(Settlement settlement) => PoliticsSystem.RealmPolicyTaxFactor(settlement);

        public double RealmPolicyLoyaltyChange(Settlement settlement) => PoliticsSystem.RealmPolicyLoyaltyChange(settlement);

        // =====================================================================
        // SECTION 15 — PRISONERS
        // =====================================================================

        public TradeQuote QuotePrisonerRansom(string unitId, int count) => PrisonerRansomsSystem.QuotePrisonerRansom(unitId, count);
        /// <summary>
        /// The quote for all prisoners takes no arguments, unlike QuotePrisonerRansom, which takes
        /// a unit and count.
        /// </summary>
        public TradeQuote QuoteAllPrisonerRansom() => PrisonerRansomsSystem.QuoteAllPrisonerRansom();

        public CommandResult RansomPrisoners(string unitId, int count) => PrisonerRansomsSystem.RansomPrisoners(unitId, count);

        /// <summary>
        /// Ransoming all ordinary prisoners takes no unit id or count.
        /// </summary>
        public CommandResult RansomAllOrdinaryPrisoners() => PrisonerRansomsSystem.RansomAllOrdinaryPrisoners();

        /// <summary>
        /// buyback and inDungeon are forwarded unchanged; inDungeon defaults to false here and in
        /// RansomPrisonerHero.
        /// </summary>
        public TradeQuote HeroRansomQuote(string heroId, bool buyback, bool inDungeon = false)
            => PrisonerRansomsSystem.HeroRansomQuote(heroId, buyback, inDungeon);

        public CommandResult RansomPrisonerHero(string heroId, bool inDungeon = false) => PrisonerRansomsSystem.RansomPrisonerHero(heroId, inDungeon);

        /// <summary>
        /// Ransoming a clan hero takes only the hero id, with no dungeon flag.
        /// </summary>
        public CommandResult RansomClanHero(string heroId) => PrisonerRansomsSystem.RansomClanHero(heroId);

        // =====================================================================
        // SECTION 34 — PRISONERS AS RECRUITS
        // =====================================================================

        // ---- Parole ----

        public double PrisonerRecruitmentDays(string unitId) => PrisonersSystem.PrisonerRecruitmentDays(unitId);

        /// <summary>
        /// Takes a TroopStack rather than a unit id.
        /// </summary>
        public int PrisonerReadyCount(TroopStack stack) => PrisonersSystem.PrisonerReadyCount(stack);

        // ---- Recruitment ----

        internal string PrisonerCommandReason() => PrisonersSystem.PrisonerCommandReason();
        /// <summary>
        /// Internal check against an explicit roster, unlike the public reason queries that take
        /// only a unit id and count.
        /// </summary>
        internal string PrisonerStackReason(TroopRoster roster, string unitId, int count) => PrisonersSystem.PrisonerStackReason(roster, unitId, count);
        public string PrisonerRecruitmentReason(string unitId, int count) => PrisonersSystem.PrisonerRecruitmentReason(unitId, count);

        /// <summary>
        /// Takes the same unit id and count as PrisonerRecruitmentReason.
        /// </summary>
        public CommandResult RecruitPrisoners(string unitId, int count) => PrisonersSystem.RecruitPrisoners(unitId, count);

        // ---- Release ----

        public string PrisonerReleaseReason(string unitId, int count) => PrisonersSystem.PrisonerReleaseReason(unitId, count);

        /// <summary>
        /// Paired by arguments with PrisonerReleaseReason; the hero variants below take only a hero
        /// id.
        /// </summary>
        public CommandResult ReleasePrisoners(string unitId, int count) => PrisonersSystem.ReleasePrisoners(unitId, count);

        public string PrisonerHeroReleaseReason(string heroId) => PrisonersSystem.PrisonerHeroReleaseReason(heroId);

        public CommandResult ReleasePrisonerHero(string heroId) => PrisonersSystem.ReleasePrisonerHero(heroId);

        // ---- Dungeon ----

        public Settlement PrisonerDungeon() => PrisonersSystem.PrisonerDungeon();

        /// <summary>
        /// toDungeon selects the direction of the transfer in both the reason query and the
        /// command.
        /// </summary>
        public string PrisonerTransferReason(string unitId, int count, bool toDungeon) => PrisonersSystem.PrisonerTransferReason(unitId, count, toDungeon);

        public CommandResult TransferPrisoners(string unitId, int count, bool toDungeon) => PrisonersSystem.TransferPrisoners(unitId, count, toDungeon);

        public string PrisonerRansomReason() => PrisonersSystem.PrisonerRansomReason();

        /// <summary>
        /// Daily hook with no arguments.
        /// </summary>
        public void DailyPrisonerCare() => PrisonersSystem.DailyPrisonerCare();

        // =====================================================================
        // SECTION 16 — CHARACTER PROGRESSION
        // =====================================================================

        public void EnsureHeroProgressionFields() => ProgressionSystem.EnsureHeroProgressionFields();

        /// <summary>
        /// Static, so level and experience conversions need no Campaign instance.
        /// </summary>
        public static long HeroXpForLevel(int level) => ProgressionSystem.HeroXpForLevel(level);
        public static int HeroLevelForXp(long xp) => ProgressionSystem.HeroLevelForXp(xp);

        /// <summary>
        /// Keyed by hero id, whereas HeroLevel takes the Hero object.
        /// </summary>
        public double HeroBattleHealthBonus(string heroId) => ProgressionSystem.HeroBattleHealthBonus(heroId);

        public int HeroLevel(Hero hero) => ProgressionSystem.HeroLevel(hero);

        /// <summary>
        /// Experience here is an int; skill experience below is a double.
        /// </summary>
        public void GrantHeroExperience(Hero hero, int xp) => ProgressionSystem.GrantHeroExperience(hero, xp);

        /// <summary>
        /// grantHeroXp defaults to true and is forwarded as given.
        /// </summary>
        public void GrantSkillExperience(Hero hero, string skill, double xp, bool grantHeroXp = true)
            => ProgressionSystem.GrantSkillExperience(hero, skill, xp, grantHeroXp);

        /// <summary>
        /// The worker hero and the amount of work are passed separately from the party and role.
        /// </summary>
        public void ApplyRoleTraining(Party party, PartyRole role, Hero worker, double work)
            => ProgressionSystem.ApplyRoleTraining(party, role, worker, work);

        /// <summary>
        /// The daily limit is passed alongside the amount, both as doubles.
        /// </summary>
        public void GrantDailySkillExperience(Hero hero, string skill, double xp, double limit)
            => ProgressionSystem.GrantDailySkillExperience(hero, skill, xp, limit);

        /// <summary>
        /// The perk reason query and the ChooseHeroPerk command take the same hero and perk ids.
        /// </summary>
        public string HeroPerkChoiceReason(string heroId, string perkId) => ProgressionSystem.HeroPerkChoiceReason(heroId, perkId);
        public bool HasPerkToChoose(string heroId) => ProgressionSystem.HasPerkToChoose(heroId);
        public CommandResult ChooseHeroPerk(string heroId, string perkId) => ProgressionSystem.ChooseHeroPerk(heroId, perkId);
        /// <summary>
        /// Checks a perk by party role rather than by hero.
        /// </summary>
        public bool HasRolePerk(Party party, PartyRole role, string perkId) => ProgressionSystem.HasRolePerk(party, role, perkId);

        /// <summary>
        /// The caller's RandomStream is used, so site placement draws from whichever stream the
        /// caller owns.
        /// </summary>
        internal DiscoverySite NewQuestSite(QuestState q, SiteKind kind, string name, Vec2 near,
            double min, double max, RandomStream rng)
            => QuestChainsSystem.NewQuestSite(q, kind, name, near, min, max, rng);

        /// <summary>
        /// Relic weapon creation also draws from the caller's stream and returns a string.
        /// </summary>
        internal string GiveRelicWeapon(string name, RandomStream rng)
            => QuestChainsSystem.GiveRelicWeapon(name, rng);

        /// <summary>
        /// Picks a unit by culture id, a maximum tier and a rare flag.
        /// </summary>
        internal UnitDef CultureSoldier(string cultureId, int maxTier, bool rare)
            => QuestChainsSystem.CultureSoldier(cultureId, maxTier, rare);

        // =====================================================================
        // SECTION 31 — QUEST DELEGATION
        // =====================================================================

        internal QuestDelegationSystem QuestDelegationSystem
            => _questDelegationSystem ?? (_questDelegationSystem = new QuestDelegationSystem(this));

        /// <summary>
        /// Goes through the lazily created QuestDelegationSystem property, so the first call here
        /// builds and caches the instance in _questDelegationSystem.
        /// </summary>
        public QuestState DelegatedQuestOf(string heroId) => QuestDelegationSystem.DelegatedQuestOf(heroId);

        /// <summary>
        /// From a static context the name QuestDelegationSystem resolves to the type, so
        /// IsDelegated is reached without creating or touching the cached instance.
        /// </summary>
        public static bool IsDelegatedQuest(QuestState q) => QuestDelegationSystem.IsDelegated(q);

        // =====================================================================
        // SECTION 32 — THE QUEST SYSTEM
        // =====================================================================

        public void EnsureQuestFields() => QuestsSystem.EnsureQuestFields();

        /// <summary>
        /// Expression-bodied, so each read fetches the sequence from QuestsSystem again.
        /// </summary>
        public IEnumerable<QuestState> ActiveQuests => QuestsSystem.ActiveQuests;
        public QuestState Quest(string id) => QuestsSystem.Quest(id);

        /// <summary>
        /// Static list of quest template ids.
        /// </summary>
        public static IEnumerable<string> QuestTemplateIds => QuestsSystem.QuestTemplateIds;

        internal QuestState OpenQuestFrom(string giverId) => QuestsSystem.OpenQuestFrom(giverId);

        public string QuestWorkReason(string giverId) => QuestsSystem.QuestWorkReason(giverId);

        /// <summary>
        /// The developer command passes the new quest id out through questId, as AskForWork does.
        /// </summary>
        public CommandResult DeveloperOfferQuest(string templateId, string giverId, out string questId)
            => QuestsSystem.DeveloperOfferQuest(templateId, giverId, out questId);

        public CommandResult DeveloperRevealSites()
            => QuestsSystem.DeveloperRevealSites();

        public CommandResult AskForWork(string giverId, out string questId)
            => QuestsSystem.AskForWork(giverId, out questId);

        internal string QuestActionReason() => QuestsSystem.QuestActionReason();

        /// <summary>
        /// talkingToHeroId defaults to an empty string, not null, here and in ChooseQuestOption.
        /// </summary>
        public StoryPrompt QuestPrompt(string questId, string talkingToHeroId = "") => QuestsSystem.QuestPrompt(questId, talkingToHeroId);

        public CommandResult ChooseQuestOption(string questId, string optionId, string talkingToHeroId = "") => QuestsSystem.ChooseQuestOption(questId, optionId, talkingToHeroId);

        public CommandResult AbandonQuest(string questId) => QuestsSystem.AbandonQuest(questId);

        public CommandResult TrackQuest(string questId) => QuestsSystem.TrackQuest(questId);

        public QuestState TrackedQuest => QuestsSystem.TrackedQuest;

        internal void QuestLog(QuestState q, string text) => QuestsSystem.QuestLog(q, text);

        /// <summary>
        /// relationPenalty defaults to 0 and is forwarded unchanged.
        /// </summary>
        internal void EndQuest(QuestState q, QuestStatus status, string result, int relationPenalty = 0)
            => QuestsSystem.EndQuest(q, status, result, relationPenalty);

        /// <summary>
        /// Returns whether the escrow hold went through, as reported by QuestsSystem.
        /// </summary>
        internal bool HoldQuestEscrow(QuestState q, long amount, Clan clan, Settlement market)
            => QuestsSystem.HoldQuestEscrow(q, amount, clan, market);

        internal void RefundQuestEscrow(QuestState q) => QuestsSystem.RefundQuestEscrow(q);

        /// <summary>
        /// Returns a long amount from QuestsSystem for the transfer between the two settlements.
        /// </summary>
        internal long MoveMarketGold(Settlement from, Settlement to, long amount) => QuestsSystem.MoveMarketGold(from, to, amount);

        internal bool PlayerPaysMarket(Settlement s, long amount, string reason) => QuestsSystem.PlayerPaysMarket(s, amount, reason);

        /// <summary>
        /// Static helper forwarded to QuestsSystem.
        /// </summary>
        internal static double Clamp100(double v) => QuestsSystem.Clamp100(v);

        /// <summary>
        /// Daily and hourly quest hooks are internal and take no arguments.
        /// </summary>
        internal void DailyQuests() => QuestsSystem.DailyQuests();

        internal void HourlyQuests() => QuestsSystem.HourlyQuests();

        /// <summary>
        /// Block-bodied single forward of the encounter, result and report.
        /// </summary>
        public void RecordQuestBattle(Encounter encounter, BattleResult result, BattleReport report)
        {
            QuestsSystem.RecordQuestBattle(encounter, result, report);
        }

        internal void RecordQuestRaid(Settlement village)
            => QuestsSystem.RecordQuestRaid(village);

        /// <summary>
        /// open is forwarded to choose which journal entries QuestsSystem returns.
        /// </summary>
        public List<JournalEntry> JournalEntries(bool open) => QuestsSystem.JournalEntries(open);

        internal string KnownPartyWhereabouts(string partyId) => QuestsSystem.KnownPartyWhereabouts(partyId);
        public List<string> QuestPlacesFor(string questId) => QuestsSystem.QuestPlacesFor(questId);
        public List<QuestState> QuestsWithDecisionHere() => QuestsSystem.QuestsWithDecisionHere();

        internal Settlement NearestHideout(Vec2 near) => QuestsSystem.NearestHideout(near);

        /// <summary>
        /// The caller's RandomStream and distance bounds are forwarded for picking a spot near the
        /// centre.
        /// </summary>
        internal Vec2 QuestSpotNear(Vec2 centre, double min, double max, RandomStream rng)
            => QuestsSystem.QuestSpotNear(centre, min, max, rng);

        /// <summary>
        /// Band spawning takes a size and a list of unit ids, plus the caller's RandomStream.
        /// </summary>
        internal Party SpawnQuestBand(Vec2 near, string name, int size, List<string> units, RandomStream rng)
            => QuestsSystem.SpawnQuestBand(near, name, size, units, rng);

        /// <summary>
        /// Static; takes the party directly.
        /// </summary>
        internal static bool PartyGone(Party p) => QuestsSystem.PartyGone(p);

        internal int HandableTroops(int minTier) => QuestsSystem.HandableTroops(minTier);

        /// <summary>
        /// Removed troops are placed into the caller's roster, and a list of strings is returned.
        /// </summary>
        internal List<string> TakeTroops(int count, int minTier, TroopRoster into)
            => QuestsSystem.TakeTroops(count, minTier, into);

        /// <summary>
        /// Returns an int from QuestsSystem for the unit id and count.
        /// </summary>
        internal int JoinPlayer(string unitId, int count) => QuestsSystem.JoinPlayer(unitId, count);

        internal int Skill(string skill) => QuestsSystem.Skill(skill);

        internal string PlayerFirstName => QuestsSystem.PlayerFirstName;

        /// <summary>
        /// True when at least one active quest uses the notable.escort template, sits at stage
        /// escort and is not delegated; delegated escorts do not count. Any stops at the first
        /// match, and with no active quests the result is false.
        /// </summary>
        internal bool EscortingWagons() => ActiveQuests.Any(q =>
            q.TemplateId == "notable.escort" && q.Stage == "escort" && !IsDelegatedQuest(q));

        internal void AddQuestTalkOptions(Conversation c, Hero h)
        {
            // Quest conversation hooks go to QuestsLordSystem, not QuestsSystem.
            QuestsLordSystem.AddQuestTalkOptions(c, h);
        }

        internal void BuildQuestTalkOptions(Conversation c, string questId)
        {
            QuestsLordSystem.BuildQuestTalkOptions(c, questId);
        }

        internal bool AnswerQuestTalk(Conversation c, Hero h, string id)
        {
            // Returns QuestsLordSystem's bool for the given answer id.
            return QuestsLordSystem.AnswerQuestTalk(c, h, id);
        }

        /// <summary>
        /// Static rounding helper forwarded to QuestsNotableSystem.
        /// </summary>
        internal static long Round10(double v) => QuestsNotableSystem.Round10(v);

        /// <summary>
        /// Static overload of QuestLog that takes the campaign explicitly and goes to
        /// QuestsNotableSystem, while the instance QuestLog goes to QuestsSystem.
        /// </summary>
        internal static void QuestLog(Campaign c, QuestState q, string text) => QuestsNotableSystem.QuestLog(c, q, text);

        // =====================================================================
        // SECTION 35 — AI CAMPAIGN BEHAVIOURS
        // =====================================================================

        internal void LordRaidOptions(Party party, Clan clan, double myStrength,
            List<(Party P, double Score, double Band)> hostiles, List<AiOption> options)
        {
            // Void: the caller's hostiles list of tuples (party, score, band) and its options list
            // are handed to RaidAiSystem together with the clan and strength.
            RaidAiSystem.LordRaidOptions(party, clan, myStrength, hostiles, options);
        }

        /// <summary>
        /// Raid queries and commands from here on all forward to RaidsSystem.
        /// </summary>
        public int RaidDefenders(Settlement settlement) => RaidsSystem.RaidDefenders(settlement);

        public int RaidDurationMinutes(Party party, Settlement settlement) => RaidsSystem.RaidDurationMinutes(party, settlement);

        public bool IsVillageBeingRaided(Settlement settlement) => RaidsSystem.IsVillageBeingRaided(settlement);

        public string RaidOrderReason(Party party, Settlement settlement) => RaidsSystem.RaidOrderReason(party, settlement);

        public string RaidReason(string settlementId) => RaidsSystem.RaidReason(settlementId);

        public CommandResult RaidVillage(string settlementId) => RaidsSystem.RaidVillage(settlementId);

        /// <summary>
        /// TryStartRaid works on any party, while RaidVillage takes only a settlement id.
        /// </summary>
        public CommandResult TryStartRaid(Party party, Settlement settlement) => RaidsSystem.TryStartRaid(party, settlement);

        /// <summary>
        /// notify defaults to true and is forwarded as given.
        /// </summary>
        public void CancelRaid(Party party, string reason, bool notify = true) => RaidsSystem.CancelRaid(party, reason, notify);

        /// <summary>
        /// advanceProgress defaults to true.
        /// </summary>
        public void UpdateRaids(bool advanceProgress = true) => RaidsSystem.UpdateRaids(advanceProgress);

        // =====================================================================
        // SECTION 36 — REBELLION
        // =====================================================================

        /// <summary>Ensure rebellion fields on loaded states.</summary>
        public void EnsureRebellionFields() => RebellionsSystem.EnsureRebellionFields();

        /// <summary>
        /// Read-through flag, re-evaluated by RebellionsSystem on every access.
        /// </summary>
        public bool RebellionsEnabled => RebellionsSystem.RebellionsEnabled;
    }
}
