/*
 * Exposes the campaign's player commands and queries as one facade, and most members pass their
 * arguments straight to a subsystem object that does the work: kingdom armies, keeps, hero
 * development, persuasion, caravans, the player's own party, siege works, contracts, raids,
 * cut-scenes, notables, elections and horses. The persuasion, clan caravan and cut-scene systems
 * are built on first use and keep a reference to this campaign. A few members carry logic of their
 * own. The weapon sheet compares a hero's stats before and after a hypothetical equip. The
 * settings setters and the difficulty commands call State.Touch only after a setting has been
 * written. The health multiplier turns the damage-taken settings into health scaling.
 */
#nullable disable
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
        /// The kingdom-army members down to RallyArmy hand their arguments unchanged to
        /// KingdomArmySystem, so their results for unknown ids or null arguments are decided there,
        /// not here.
        /// </summary>
        internal string KingdomArmyDepartureReason(Party party, ClanArmyMember member)
        {
            return this.KingdomArmySystem.KingdomArmyDepartureReason(party, member);
        }

        public KingdomArmyCallQuote QuoteKingdomArmyCall(string partyId)
        {
            return this.KingdomArmySystem.QuoteKingdomArmyCall(partyId);
        }

        /// <summary>
        /// The optional quote is forwarded exactly as given, null included; QuoteKingdomArmyCall is
        /// a separate public call whose result can be passed back in here.
        /// </summary>
        public CommandResult CallKingdomArmyParty(string partyId, KingdomArmyCallQuote expectedQuote = null)
        {
            return this.KingdomArmySystem.CallKingdomArmyParty(partyId, expectedQuote);
        }

        public string KingdomArmyReleaseReason(string partyId)
        {
            return this.KingdomArmySystem.KingdomArmyReleaseReason(partyId);
        }

        public CommandResult ReleaseKingdomArmyParty(string partyId)
        {
            return this.KingdomArmySystem.ReleaseKingdomArmyParty(partyId);
        }

        public void DailyKingdomArmySupport()
        {
            this.KingdomArmySystem.DailyKingdomArmySupport();
        }

        public string RallyArmyReason()
        {
            return this.KingdomArmySystem.RallyArmyReason();
        }

        public CommandResult RallyArmy()
        {
            return this.KingdomArmySystem.RallyArmy();
        }

        /// <summary>Breakdown of a weapon; crafted pieces resolve through their crafted data, others through the catalog.</summary>
        public WeaponSheet WeaponSheet(string itemId, Hero forHero = null)
        {
            // ItemInfo may yield null, and the null-conditional below then treats the item as not
            // crafted, so unknown or unowned ids fall through to the catalog lookup.
            var owned = ItemInfo(itemId);
            // Crafted data wins whenever the owned item has it; otherwise the catalog entry is
            // used, with UnitDef passed as a method group for the sheet builder to call.
            WeaponSheet sheet = owned?.Crafted != null
                ? WeaponSheets.For(owned.Crafted)
                : WeaponSheets.For(EquipmentCatalog.Find(itemId), UnitDef);
            // With no sheet there is nothing to annotate, so null goes back to the caller and no
            // hero comparison is attempted.
            if (sheet == null) return null;
            // The per-hero comparison is only built when a hero is given and the sheet has a
            // weapon class; in every other case the plain sheet is returned as it came from
            // WeaponSheets.
            if (forHero == null || !sheet.Class.HasValue) return sheet;
            // The item must map to an equipment slot to be placed in the hypothetical loadout;
            // without one the plain sheet is returned.
            var slot = EquipmentSlotOf(itemId);
            if (slot == null) return sheet;
            // The baseline is computed with a null loadout argument, while the comparison below
            // passes the hypothetical loadout, so both figures come from the same stat routine.
            var before = HeroEquipmentStats(forHero, null);
            // The hypothetical starts from the result of Loadout.Copy(), or from a new empty
            // HeroEquipmentState when the hero has no loadout, and SetItem below is applied to
            // that object rather than to forHero.Loadout.
            var hypothetical = forHero.Loadout?.Copy() ?? new HeroEquipmentState();
            hypothetical.SetItem(slot.Value, itemId);
            var after = HeroEquipmentStats(forHero, hypothetical);
            // The verdict stays empty when the weapon has no role or its role equals the role of
            // the hero's unit. If the unit lookup yields null, the lifted comparison is false, so
            // a weapon with a role always gets the "doesn't suit them" note in that case.
            var suits = WeaponRole(itemId);
            var verdict = !suits.HasValue || suits.Value == UnitDef(forHero.UnitId)?.Role
                ? "" : $" (it doesn't suit them: {suits.Value.ToString().ToLowerInvariant()} weapon)";
            // Each delta uses the three-part format "+0.##;-0.##;0": for example attack 10 before
            // and 12.5 after prints "attack 12.5 (+2.5)", a drop of 1 prints "(-1)", and no change
            // prints "(0)". The line is appended to the sheet's Notes, and the same sheet is
            // returned.
            sheet.Notes.Add($"For {forHero.Name}{verdict}: attack {after.Attack:0.##} ({after.Attack - before.Attack:+0.##;-0.##;0}), defence {after.Defense:0.##} ({after.Defense - before.Defense:+0.##;-0.##;0}), ranged {after.Ranged:0.##} ({after.Ranged - before.Ranged:+0.##;-0.##;0}) in simulated battles.");
            return sheet;
        }

        /// <summary>
        /// HasKeep is static and calls KeepSystem.HasKeep in a static context, where the name can
        /// only bind to the type; the other keep members go through this campaign's KeepSystem
        /// instance.
        /// </summary>
        public static bool HasKeep(Settlement s) => KeepSystem.HasKeep(s);
        public string KeepFreeAccessReason(Settlement s) => this.KeepSystem.KeepFreeAccessReason(s);
        public bool HasKeepAccess(Settlement s) => this.KeepSystem.HasKeepAccess(s);
        public long KeepBribeCost(Settlement s) => this.KeepSystem.KeepBribeCost(s);
        public string KeepBribeReason() => this.KeepSystem.KeepBribeReason();
        public CommandResult BribeKeepGuards() => this.KeepSystem.BribeKeepGuards();

        /// <summary>
        /// The static hero-development members call static members through the type name
        /// HeroDevelopmentSystem, while the instance members reach the same name through this, so
        /// both refer to the same subsystem.
        /// </summary>
        public static int HeroFocusPointsForLevel(int level) => HeroDevelopmentSystem.HeroFocusPointsForLevel(level);
        public int HeroFocusBudget(Hero hero) => this.HeroDevelopmentSystem.HeroFocusBudget(hero);
        public static int ExtraFocus(Hero hero) => HeroDevelopmentSystem.ExtraFocus(hero);
        public int HeroFocusAvailable(Hero hero) => this.HeroDevelopmentSystem.HeroFocusAvailable(hero);
        public int HeroSkillFocus(Hero hero, string skill) => this.HeroDevelopmentSystem.HeroSkillFocus(hero, skill);
        public double HeroLearningRate(Hero hero, string skill) => this.HeroDevelopmentSystem.HeroLearningRate(hero, skill);
        public int HeroLearningLimit(Hero hero, string skill) => this.HeroDevelopmentSystem.HeroLearningLimit(hero, skill);
        public static int HeroAttribute(Hero hero, string attribute) => HeroDevelopmentSystem.HeroAttribute(hero, attribute);
        public int HeroAttributeBudget(Hero hero) => this.HeroDevelopmentSystem.HeroAttributeBudget(hero);
        public int HeroAttributePointsAvailable(Hero hero) => this.HeroDevelopmentSystem.HeroAttributePointsAvailable(hero);
        public string HeroAttributeChoiceReason(string heroId, string attribute) => this.HeroDevelopmentSystem.HeroAttributeChoiceReason(heroId, attribute);
        public CommandResult InvestHeroAttribute(string heroId, string attribute) => this.HeroDevelopmentSystem.InvestHeroAttribute(heroId, attribute);
        public string MainWeaponSkill(Hero hero) => this.HeroDevelopmentSystem.MainWeaponSkill(hero);
        /// <summary>
        /// A null unit id is turned into an empty string before the UnitDef lookup, so UnitDef is
        /// never handed null from here; the resulting definition, possibly null, goes straight to
        /// UnitWeaponSkill.
        /// </summary>
        public string UnitWeaponSkill(string unitId) => HeroDevelopmentSystem.UnitWeaponSkill(UnitDef(unitId ?? ""));
        public string HeroFocusChoiceReason(string heroId, string skill) => this.HeroDevelopmentSystem.HeroFocusChoiceReason(heroId, skill);
        public CommandResult InvestHeroFocus(string heroId, string skill) => this.HeroDevelopmentSystem.InvestHeroFocus(heroId, skill);
        public HeroRetrainingQuote QuoteHeroRetraining(string heroId) => this.HeroDevelopmentSystem.QuoteHeroRetraining(heroId);
        /// <summary>
        /// The revision number is forwarded untouched; QuoteHeroRetraining is the separate call
        /// exposed alongside it.
        /// </summary>
        public CommandResult RetrainHero(string heroId, long expectedRevision) => this.HeroDevelopmentSystem.RetrainHero(heroId, expectedRevision);

        /// <summary>
        /// Created on first access through the null-coalescing assignment and reused afterwards, so
        /// every persuasion call shares one instance and its state.
        /// </summary>
        internal PersuasionSystem PersuasionSystem => _persuasionSystem ??= new PersuasionSystem(this);
        public string PersuasionReason(PersuasionGoal goal, string heroId, string targetId = "", string partyId = "") => this.PersuasionSystem.Reason(goal, heroId, targetId, partyId);
        public PersuasionSession StartPersuasion(PersuasionGoal goal, string heroId, string targetId = "", string partyId = "") => this.PersuasionSystem.Start(goal, heroId, targetId, partyId);
        public PersuasionOutcome Argue(PersuasionSession s, string argumentId) => this.PersuasionSystem.Argue(s, argumentId);
        /// <summary>
        /// Abandoning goes through the same Finish path used for other endings, with its two flags
        /// fixed to false and true.
        /// </summary>
        public void AbandonPersuasion(PersuasionSession s) => this.PersuasionSystem.Finish(s, false, true);
        public bool RecruitPersuaded(string clanId) => this.PersuasionSystem.RecruitPersuaded(clanId);
        public List<Hero> CaptivesToPlead(Hero lord) => this.PersuasionSystem.CaptivesToPlead(lord);
        /// <summary>
        /// Built lazily like the persuasion system, on the first clan caravan call, and kept for
        /// the rest of this campaign's life.
        /// </summary>
        internal ClanCaravansSystem ClanCaravansSystem => _clanCaravansSystem ??= new ClanCaravansSystem(this);
        /// <summary>
        /// CaravanFor sits among the clan caravan members but is answered by CaravansSystem, the
        /// same system the general caravan members below use.
        /// </summary>
        internal CaravanState CaravanFor(Party p) => this.CaravansSystem.CaravanFor(p);
        public void EnsureClanCaravanFields() => this.ClanCaravansSystem.EnsureClanCaravanFields();
        public bool IsClanCaravan(Party p) => this.ClanCaravansSystem.IsClanCaravan(p);
        public IEnumerable<CaravanState> ClanCaravans(string clanId) => this.ClanCaravansSystem.ClanCaravans(clanId);
        public int ClanCaravanLimit(Clan clan) => this.ClanCaravansSystem.ClanCaravanLimit(clan);
        public Settlement ClanCaravanHome(Clan clan) => this.ClanCaravansSystem.ClanCaravanHome(clan);
        public string ClanCaravanReason(Clan clan) => this.ClanCaravansSystem.ClanCaravanReason(clan);
        internal Party FormClanCaravan(Clan clan) => this.ClanCaravansSystem.FormClanCaravan(clan);
        internal bool ClanCaravanShouldGoHome(Party p) => this.ClanCaravansSystem.ClanCaravanShouldGoHome(p);
        internal void SettleClanCaravan(Party p, CaravanState c, Settlement home) => this.ClanCaravansSystem.SettleClanCaravan(p, c, home);
        internal bool ReconcileClanCaravan(CaravanState c) => this.ClanCaravansSystem.ReconcileClanCaravan(c);
        internal void DailyClanCaravans() => this.ClanCaravansSystem.DailyClanCaravans();

        // --- Player commands ---
        public void UpdatePlayerTimeStates() => PlayerSystem.UpdatePlayerTimeStates();
        /// <summary>
        /// RequireFree returns a CommandResult rather than a bool, so callers can hand its failure
        /// straight back as their own result.
        /// </summary>
        internal CommandResult RequireFree() => PlayerSystem.RequireFree();
        /// <summary>
        /// The player commands from here on are passed to PlayerSystem without this., and each
        /// returns whatever result that system builds.
        /// </summary>
        public CommandResult MoveTo(Vec2 point) => PlayerSystem.MoveTo(point);
        public CommandResult GoToSettlement(string settlementId) => PlayerSystem.GoToSettlement(settlementId);
        public CommandResult EngageParty(string partyId) => PlayerSystem.EngageParty(partyId);
        public CommandResult FollowParty(string partyId) => PlayerSystem.FollowParty(partyId);
        public string MeetPartyReason(string partyId) => PlayerSystem.MeetPartyReason(partyId);
        public Party PartyOfHero(string heroId) => PlayerSystem.PartyOfHero(heroId);
        public CommandResult Stop() => PlayerSystem.Stop();
        public CommandResult Wait(double hours) => PlayerSystem.Wait(hours);
        public CommandResult WaitInSettlement() => PlayerSystem.WaitInSettlement();
        public CommandResult WaitHere() => PlayerSystem.WaitHere();
        /// <summary>
        /// True only when the activity is Waiting and a current settlement exists; waiting out in
        /// the field gives false.
        /// </summary>
        public bool WaitingInSettlement => State.Player.Activity == PlayerActivity.Waiting && PlayerSystem.CurrentSettlement() != null;
        public CommandResult LeaveSettlement() => PlayerSystem.LeaveSettlement();
        internal Settlement CurrentSettlement() => PlayerSystem.CurrentSettlement();
        public CommandResult Recruit(int slotIndex) => PlayerSystem.Recruit(slotIndex);
        public CommandResult SellPrisoners() => PlayerSystem.SellPrisoners();
        public CommandResult UpgradeTroops(string fromUnit, string toUnit, int count) => PlayerSystem.UpgradeTroops(fromUnit, toUnit, count);
        public CommandResult TransferToGarrison(string unitId, int count) => PlayerSystem.TransferToGarrison(unitId, count);
        public string TroopReleaseReason(string unitId, int count) => PlayerSystem.TroopReleaseReason(unitId, count);
        public CommandResult ReleaseTroops(string unitId, int count) => PlayerSystem.ReleaseTroops(unitId, count);
        public CommandResult TakeFromGarrison(string unitId, int count) => PlayerSystem.TakeFromGarrison(unitId, count);
        public void AcknowledgeReport() => PlayerSystem.AcknowledgeReport();
        public bool IsIronman => PlayerSystem.IsIronman;

        public bool FireArrows => Settings.FireArrows;
        public void SetFireArrows(bool on)
        {
            // Returning early when the value is unchanged keeps State.Touch from running for a
            // no-op toggle.
            if (Settings.FireArrows == on) return;
            Settings.FireArrows = on;
            State.Touch();
        }

        public EncounterOptions GetEncounterOptions() => PlayerSystem.GetEncounterOptions();
        public CommandResult ChooseLeave() => PlayerSystem.ChooseLeave();
        public CommandResult ChooseSacrifice() => PlayerSystem.ChooseSacrifice();
        public CommandResult ChooseSurrender() => PlayerSystem.ChooseSurrender();
        /// <summary>
        /// Auto-resolve returns a CommitResult, the same type SubmitBattleResult returns, rather
        /// than the CommandResult used by the other encounter choices.
        /// </summary>
        public CommitResult ChooseAutoResolve() => PlayerSystem.ChooseAutoResolve();
        /// <summary>
        /// Internal entry that takes an explicit encounter and troop budget; the public
        /// PrepareBattle takes only an optional budget override.
        /// </summary>
        internal BattleManifest BeginAttempt(Encounter enc, int budget) => PlayerSystem.BeginAttempt(enc, budget);

        /// <summary>
        /// Build the battle to be fought from the current encounter.
        /// </summary>
        public BattlePlan PrepareBattle(int? budgetOverride = null) => PlayerSystem.PrepareBattle(budgetOverride);
        /// <summary>
        /// The check returns a string for the given plan and choice; it changes nothing here.
        /// </summary>
        public string ValidateInitialSelection(BattlePlan plan, IList<int> playerChoice) => PlayerSystem.ValidateInitialSelection(plan, playerChoice);
        public CommandResult CancelPreparation() => PlayerSystem.CancelPreparation();

        /// <summary>Hand over to the battle mode. Returns the scene name to hand to it.</summary>
        public string BeginBattle() => PlayerSystem.BeginBattle();
        /// <summary>
        /// The result is forwarded as a whole; AbortBattle and RecoverPlayerEncounter take only a
        /// reason string instead.
        /// </summary>
        public CommitResult SubmitBattleResult(BattleResult result) => PlayerSystem.SubmitBattleResult(result);
        public void AbortBattle(string reason) => PlayerSystem.AbortBattle(reason);
        public bool RecoverPlayerEncounter(string reason) => PlayerSystem.RecoverPlayerEncounter(reason);

        /// <summary>
        /// The scene for a battle, and whether it was substituted for the one the encounter was made on.
        /// </summary>
        public (BattleMapDef map, bool substituted) SelectBattleMap(Encounter enc) => PlayerSystem.SelectBattleMap(enc);

        // --- Difficulty settings ---
        public string DifficultyPreset => Difficulty.PresetOf(Settings);
        /// <summary>
        /// Presets are checked before Apply, so an unknown name fails without changing settings,
        /// writing a log entry or touching state.
        /// </summary>
        public CommandResult SetDifficultyPreset(string preset)
        {
            if (!Difficulty.Presets.Contains(preset)) return CommandResult.Fail("Unknown difficulty.");
            // A valid preset is applied first, then logged, then the state is touched, and only
            // after that is success reported.
            Difficulty.Apply(Settings, preset);
            State.AddLog(LogCategory.Info, $"Difficulty set to {preset}.");
            State.Touch();
            return CommandResult.Success($"Difficulty: {preset}.");
        }
        public CommandResult SetDifficultyOption(string optionId, int index)
        {
            // Options are looked up by exact id; with duplicate ids FirstOrDefault picks the first
            // one listed.
            var option = Difficulty.Options.FirstOrDefault(o => o.Id == optionId);
            // Index must lie in 0 to Values.Length - 1: with three values, 0, 1 and 2 pass, while
            // -1 and 3 fail without any change.
            if (option == null || index < 0 || index >= option.Values.Length) return CommandResult.Fail("Unknown difficulty setting.");
            Difficulty.SetOption(Settings, option, index);
            State.Touch();
            // Labels is read with the same index that was checked against Values, so it needs an
            // entry for each value; unlike a preset change, no log entry is written.
            return CommandResult.Success($"{option.Name}: {option.Labels[index]}.");
        }

        /// <summary>
        /// Health multiplier from the difficulty settings: the player's hero follows the player's
        /// damage-taken setting, the player's party troops the troops' one; everyone else is unchanged.
        /// </summary>
        public double DifficultyHealthMultiplier(Combatant c)
        {
            // A null combatant gets the neutral multiplier 1.0.
            if (c == null) return 1.0;
            var s = Settings;
            // Health scales inversely with damage taken, with the setting clamped to at least 0.1:
            // 0.5 gives 2.0 times health, 2.0 gives 0.5, and 0 or less gives the cap of 10. The
            // hero test comes first, so the player's hero uses this setting even though it also
            // belongs to the player's party.
            if (c.IsHero && c.HeroId == State.PlayerHeroId) return 1.0 / Math.Max(0.1, s.PlayerDamageTaken);
            // The length check means an empty party id never matches, even when the player party
            // id is empty too.
            if (c.PartyId.Length > 0 && c.PartyId == State.PlayerPartyId) return 1.0 / Math.Max(0.1, s.TroopDamageTaken);
            return 1.0;
        }

        /// <summary>True while an escort quest is at its escort stage and not delegated.</summary>
        internal bool EscortingWagons()
        {
            // Template id and stage are compared as exact strings; a matching quest that is
            // delegated does not count.
            return ActiveQuests.Any(q => q.TemplateId == "notable.escort"
                && q.Stage == "escort" && !IsDelegatedQuest(q));
        }

        /// <summary>
        /// Siege-work members forward to SiegeWorksSystem; advancing takes the elapsed time from
        /// the caller, so this class keeps no clock of its own.
        /// </summary>
        public int SiegeEngineering(SiegeState siege) => this.SiegeWorksSystem.SiegeEngineering(siege);
        public double SiegeBuildRate(SiegeState siege) => this.SiegeWorksSystem.SiegeBuildRate(siege);
        public string SiegeBuildReason(int slot, SiegeEngineKind kind) => this.SiegeWorksSystem.SiegeBuildReason(slot, kind);
        public CommandResult BuildSiegeEngine(int slot, SiegeEngineKind kind) => this.SiegeWorksSystem.BuildSiegeEngine(slot, kind);
        public CommandResult ClearSiegeEngine(int slot) => this.SiegeWorksSystem.ClearSiegeEngine(slot);
        internal void AdvanceSiegeWorks(SiegeState siege, double elapsed) => this.SiegeWorksSystem.AdvanceSiegeWorks(siege, elapsed);
        internal void PlanAiSiegeWorks(SiegeState siege) => this.SiegeWorksSystem.PlanAiSiegeWorks(siege);
        internal bool AiSiegeWorksReady(SiegeState siege) => this.SiegeWorksSystem.AiSiegeWorksReady(siege);
        // --- Town visits ---
        public string TownVisitReason() => this.TownVisitSystem.TownVisitReason();
        /// <summary>
        /// PrepareTownVisit returns a BattlePlan, the same type as PrepareBattle and
        /// PrepareCeremonyScene.
        /// </summary>
        public BattlePlan PrepareTownVisit() => this.TownVisitSystem.PrepareTownVisit();
        public Hero KeepHolderHere(Settlement s, IList<Hero> staying) => this.TownVisitSystem.KeepHolderHere(s, staying);
        /// <summary>
        /// Static, and called through the type name TownVisitSystem because no instance is
        /// available in a static member.
        /// </summary>
        internal static bool WalksTheStreets(UnitDef u) => TownVisitSystem.WalksTheStreets(u);
        internal UnitDef TownVisitLocal(Settlement s, UnitDef fallback) => this.TownVisitSystem.TownVisitLocal(s, fallback);
        // --- Contracts ---
        public void EnsureContractFields() => this.ContractsSystem.EnsureContractFields();
        /// <summary>
        /// The contract members below forward to ContractsSystem; IsCargoContract is the static one
        /// and is called through the type name.
        /// </summary>
        public void RefreshContractOffers() => this.ContractsSystem.RefreshContractOffers();
        public IEnumerable<ContractState> CurrentContractOffers() => this.ContractsSystem.CurrentContractOffers();
        internal bool ContractFriendlySettlement(Settlement settlement) => this.ContractsSystem.ContractFriendlySettlement(settlement);
        public static bool IsCargoContract(ContractState contract) => ContractsSystem.IsCargoContract(contract);
        public string ContractAcceptReason(string id) => this.ContractsSystem.ContractAcceptReason(id);
        public CommandResult AcceptContract(string id) => this.ContractsSystem.AcceptContract(id);
        public string ContractCompleteReason(string id) => this.ContractsSystem.ContractCompleteReason(id);
        public CommandResult CompleteContract(string id) => this.ContractsSystem.CompleteContract(id);
        public string ContractAbandonReason(string id) => this.ContractsSystem.ContractAbandonReason(id);
        public CommandResult AbandonContract(string id) => this.ContractsSystem.AbandonContract(id);
        public void DailyContracts() => this.ContractsSystem.DailyContracts();
        /// <summary>
        /// Takes the encounter, result and report as separate arguments and forwards all three
        /// unchanged.
        /// </summary>
        public void RecordContractBattle(Encounter encounter, BattleResult result, BattleReport report) => this.ContractsSystem.RecordContractBattle(encounter, result, report);
        // --- Raids ---
        public int RaidDefenders(Settlement settlement) => this.RaidsSystem.RaidDefenders(settlement);
        /// <summary>
        /// Raid members forward to RaidsSystem; CancelRaid notifies by default and UpdateRaids
        /// advances progress by default unless false is passed.
        /// </summary>
        public int RaidDurationMinutes(Party party, Settlement settlement) => this.RaidsSystem.RaidDurationMinutes(party, settlement);
        public bool IsVillageBeingRaided(Settlement settlement) => this.RaidsSystem.IsVillageBeingRaided(settlement);
        public string RaidOrderReason(Party party, Settlement settlement) => this.RaidsSystem.RaidOrderReason(party, settlement);
        public string RaidReason(string settlementId) => this.RaidsSystem.RaidReason(settlementId);
        public CommandResult RaidVillage(string settlementId) => this.RaidsSystem.RaidVillage(settlementId);
        public CommandResult TryStartRaid(Party party, Settlement settlement) => this.RaidsSystem.TryStartRaid(party, settlement);
        public void CancelRaid(Party party, string reason, bool notify = true) => this.RaidsSystem.CancelRaid(party, reason, notify);
        public void UpdateRaids(bool advanceProgress = true) => this.RaidsSystem.UpdateRaids(advanceProgress);

        // --- Cut-scenes ---
        internal CutScenesSystem CutScenesSystem => _cutScenesSystem ??= new CutScenesSystem(this);
        /// <summary>
        /// Reads the pending request from the lazily built cut-scene system; the first read builds
        /// that system.
        /// </summary>
        public CutSceneRequest PendingCutScene => this.CutScenesSystem.Pending;
        public void DismissCutScene(CutSceneRequest request) => this.CutScenesSystem.Dismiss(request);
        public string CeremonyReason(CutSceneRequest request) => this.CutScenesSystem.CeremonyReason(request);
        public BattlePlan PrepareCeremonyScene(CutSceneRequest request) => this.CutScenesSystem.PrepareCeremonyScene(request);
        public bool CutScenes => Settings.CutScenes;
        public void SetCutScenes(bool on)
        {
            // An unchanged value returns at once, so neither Dismiss nor State.Touch runs.
            if (Settings.CutScenes == on) return;
            Settings.CutScenes = on;
            // Turning cut-scenes off also calls Dismiss with a null request before the state is
            // touched; turning them on dismisses nothing.
            if (!on) CutScenesSystem.Dismiss(null);
            State.Touch();
        }

        // --- Developer diplomacy ---
        public CommandResult DeveloperAlliance(string kingdomId, bool on) => this.DeveloperDiplomacySystem.DeveloperAlliance(kingdomId, on);
        /// <summary>
        /// The developer diplomacy commands forward to DeveloperDiplomacySystem, and each returns
        /// that system's CommandResult.
        /// </summary>
        public CommandResult DeveloperTradeAgreement(string kingdomId, bool on) => this.DeveloperDiplomacySystem.DeveloperTradeAgreement(kingdomId, on);
        public CommandResult DeveloperTributePeace(string kingdomId, bool theyPay) => this.DeveloperDiplomacySystem.DeveloperTributePeace(kingdomId, theyPay);
        public CommandResult DeveloperAllyCallsYou(string kingdomId) => this.DeveloperDiplomacySystem.DeveloperAllyCallsYou(kingdomId);
        public CommandResult DeveloperWeakenKingdom(string kingdomId) => this.DeveloperDiplomacySystem.DeveloperWeakenKingdom(kingdomId);
        public CommandResult DeveloperRulerDies(string kingdomId) => this.DeveloperDiplomacySystem.DeveloperRulerDies(kingdomId);
        public CommandResult DeveloperCloseCouncilVotes() => this.DeveloperDiplomacySystem.DeveloperCloseCouncilVotes();
        public CommandResult DeveloperRunAiDiplomacy() => this.DeveloperDiplomacySystem.DeveloperRunAiDiplomacy();
        public CommandResult DeveloperGatherArmies() => this.DeveloperDiplomacySystem.DeveloperGatherArmies();
        public CommandResult DeveloperGoToArmy() => this.DeveloperDiplomacySystem.DeveloperGoToArmy();
        // --- Notables ---
        public void EnsureNotableFields() => this.NotablesSystem.EnsureNotableFields();
        /// <summary>
        /// Notable lookups, relation changes and recruitment reasons forward to NotablesSystem,
        /// with ids and deltas passed through as given.
        /// </summary>
        public NotableState SettlementNotable(string settlementId) => this.NotablesSystem.SettlementNotable(settlementId);
        public int NotableRelationFor(string clanId, NotableState notable) => this.NotablesSystem.NotableRelationFor(clanId, notable);
        public void AdjustNotableRelation(string notableId, int delta, string reason) => this.NotablesSystem.AdjustNotableRelation(notableId, delta, reason);
        public void ReplaceUnavailableNotables() => this.NotablesSystem.ReplaceUnavailableNotables();
        public bool TryBeginRecruitPoolRecovery(Settlement settlement) => this.NotablesSystem.TryBeginRecruitPoolRecovery(settlement);
        public string RecruitSlotRelationReason(Settlement settlement, RecruitSlot slot, string clanId) => this.NotablesSystem.RecruitSlotRelationReason(settlement, slot, clanId);
        public string RecruitmentReason(int slotIndex) => this.NotablesSystem.RecruitmentReason(slotIndex);
        // --- Caravans ---
        public void EnsureCaravanFields() => this.CaravansSystem.EnsureCaravanFields();
        /// <summary>The trading skill a caravan party carries.</summary>
        public int CaravanTradeSkill(Party p) => this.CaravansSystem.CaravanTradeSkill(p);
        /// <summary>
        /// Caravan commands forward to CaravansSystem; CaravanActionReason defaults the amount to 0
        /// for actions that take none.
        /// </summary>
        public string LaunchCaravanReason(string companionId, string unitId) => this.CaravansSystem.LaunchCaravanReason(companionId, unitId);
        public CommandResult LaunchCaravan(string companionId, string unitId) => this.CaravansSystem.LaunchCaravan(companionId, unitId);
        public string CaravanActionReason(string id, string action, long amount = 0) => this.CaravansSystem.CaravanActionReason(id, action, amount);
        public CommandResult RecallCaravan(string id) => this.CaravansSystem.RecallCaravan(id);
        public CommandResult FundCaravan(string id, long amount) => this.CaravansSystem.FundCaravan(id, amount);
        public CommandResult WithdrawCaravan(string id, long amount) => this.CaravansSystem.WithdrawCaravan(id, amount);
        public CommandResult DisbandCaravan(string id) => this.CaravansSystem.DisbandCaravan(id);
        /// <summary>
        /// The disband losses come back as a named pair, deserters and parted, for the given
        /// caravan id.
        /// </summary>
        public (int deserters, int parted) CaravanDisbandLosses(string id) => this.CaravansSystem.CaravanDisbandLosses(id);
        /// <summary>Caravan options added to a party's daily choice.</summary>
        internal void CaravanOptions(Party p, double strength, List<(Party party, double d, double f)> hostiles, List<AiOption> options) => this.CaravansSystem.CaravanOptions(p, strength, hostiles, options);
        /// <summary>A caravan entering a trading town.</summary>
        public void CaravanTradeArrival(Party p, Settlement s) => this.CaravansSystem.CaravanTradeArrival(p, s);
        internal void ResupplyCaravan(Party p, Settlement s) => this.CaravansSystem.ResupplyCaravan(p, s);
        public void DailyCaravans() => this.CaravansSystem.DailyCaravans();
        public void ReconcileCaravans() => this.CaravansSystem.ReconcileCaravans();
        // --- Elections ---
        public double ClaimScore(Clan clan) => this.ElectionsSystem.ClaimScore(clan);
        /// <summary>
        /// Election and abdication members forward to ElectionsSystem.
        /// </summary>
        internal void NoteRulerDeath(Hero h) => this.ElectionsSystem.NoteRulerDeath(h);
        internal void DailyElections() => this.ElectionsSystem.DailyElections();
        // --- Abdication ---
        /// <summary>Why the player cannot abdicate right now.</summary>
        public string AbdicateReason() => this.ElectionsSystem.AbdicateReason();
        public CommandResult Abdicate() => this.ElectionsSystem.Abdicate();
        /// <summary>Why an election decision is stale.</summary>
        internal string ElectionStaleReason(KingdomDecision decision) => this.ElectionsSystem.ElectionStaleReason(decision);
        /// <summary>
        /// The reason comes back through an out parameter alongside the boolean, so the caller gets
        /// both from one call.
        /// </summary>
        internal bool CouncilElectionPreference(KingdomDecision decision, Clan clan, out string reason) => this.ElectionsSystem.CouncilElectionPreference(decision, clan, out reason);
        /// <summary>
        /// The effect text comes back through an out parameter; the method itself returns nothing.
        /// </summary>
        internal void ApplyElection(KingdomDecision decision, out string effect) => this.ElectionsSystem.ApplyElection(decision, out effect);
        // --- Horses ---
        public HerdSummary Herd(Party p) => this.HorseLifeSystem.Herd(p);
        /// <summary>
        /// Speed factors are delivered through the callback, a label and a number for each, rather
        /// than as a return value, so the caller decides how to collect or combine them.
        /// </summary>
        internal void HorseSpeedFactors(Party p, Action<string, double> factor) => this.HorseLifeSystem.HorseSpeedFactors(p, factor);
    }
}
