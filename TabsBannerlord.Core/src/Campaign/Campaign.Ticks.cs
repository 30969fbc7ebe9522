/*
 * Turns real seconds into fixed-size campaign steps and runs each step's world update in a set
 * order. It also holds the formulas for party strength, size, prisoner, food, wage and price
 * values, and thin forwarders into the subsystem objects. Tick adds real time to
 * State.Clock.PendingMinutes, caps that backlog, and then calls Step repeatedly up to a per-frame
 * limit. Each Step moves the clock by Rules.StepMinutes and runs movement, encounters, sieges,
 * raids, visibility and AI. After that it fires HourlyTick and DailyTick once for each hour or day
 * mark the clock has passed. The clock fields Minute, PendingMinutes, NextHourMinute and
 * NextDayMinute are the shared state that ties these methods together.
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
    /// <summary>
    /// The campaign root: owns world state and content DB, advances time.
    /// Time does not advance while modal UI (battle, menus, dialog, input prompts) is open.
    /// </summary>
    public sealed partial class Campaign
    {
        /// <summary>
        /// Returns how many steps ran this frame. Real time that does not fill a whole step stays
        /// in PendingMinutes and is used on a later frame.
        /// </summary>
        public int Tick(double realSeconds, bool modalUiOpen = false)
        {
            // This runs before the early return, so even a frame with a modal open drops Rapid
            // back to Fast once the player is no longer captive.
            if (State.Clock.Speed == TimeSpeed.Rapid
                && State.Player.Activity != PlayerActivity.Captive)
                SetSpeed(TimeSpeed.Fast); // rapid speed only while captive
            // Nothing accumulates while a modal is open, while time is stopped, or when the
            // elapsed time is zero or negative. The pending backlog is left as it was.
            if (modalUiOpen || !IsTimeFlowing || realSeconds <= 0) return 0;
            // Chooses the in-game hours that pass per real second for the current speed. Rapid
            // uses the captive rate.
            double waitSpeed = State.Clock.Speed == TimeSpeed.Rapid ? Rules.CaptiveHoursPerSecond
                : State.Clock.Speed == TimeSpeed.Fast ? Rules.FastHoursPerSecond
                : Rules.NormalHoursPerSecond;
            // Converts hours to minutes. For example, 0.5 real seconds at 2 hours per second adds
            // 0.5 * 2 * 60 = 60 pending minutes.
            State.Clock.PendingMinutes += realSeconds * waitSpeed * 60;
            // Caps the backlog at MaxBacklogHours. In Rapid the cap is raised to one second's
            // worth of captive time if that is larger, so the faster rate is not cut short. For
            // example, a 2-hour backlog cap allows 120 pending minutes.
            double maxPending = Math.Max(Rules.MaxBacklogHours,
                State.Clock.Speed == TimeSpeed.Rapid ? Rules.CaptiveHoursPerSecond : 0) * 60;
            // Any excess above the cap is dropped, so a long frame stall cannot queue an unbounded
            // run of steps.
            if (State.Clock.PendingMinutes > maxPending)
                State.Clock.PendingMinutes = maxPending;
            int steps = 0;
            // Stops when less than one step remains, when MaxStepsPerFrame is reached, or when
            // time stops flowing during a step. Minutes left over when the frame limit is hit
            // carry into the next frame.
            while (State.Clock.PendingMinutes >= Rules.StepMinutes && steps < Rules.MaxStepsPerFrame && IsTimeFlowing)
            {
                // Pending minutes are used up and the step is counted even when Step returns at
                // once because the campaign is frozen.
                State.Clock.PendingMinutes -= Rules.StepMinutes;
                Step();
                steps++;
            }
            // If a step stopped time, the leftover backlog is thrown away. Without this, resuming
            // would burst through the queued steps.
            if (!IsTimeFlowing) State.Clock.PendingMinutes = 0;
            return steps;
        }

        /// <summary>Deterministic stepping for tests and sims.</summary>
        public void RunSteps(int steps) { for (int i = 0; i < steps; i++) Step(); }

        /// <summary>
        /// Advances the world by exactly one Rules.StepMinutes. Callers are Tick and the
        /// deterministic RunSteps loop.
        /// </summary>
        public void Step()
        {
            var clock = State.Clock;
            // While an heir is awaited or the line has ended, nothing changes, not even the clock.
            if (AwaitingHeir || LineEnded) return; // wait: frozen
            // Calls EnsureTournaments on every step until the tournament state exists and reports
            // Started.
            if (State.Tournaments?.Started != true) EnsureTournaments(); // adopt old saves
            // The clock moves first, so the day-mark checks below compare against this step's new
            // minute.
            clock.Minute += Rules.StepMinutes;
            double hours = Rules.StepMinutes / 60.0;
            // When this step reaches the day mark, these services run once, before movement and
            // before DailyTick. This happens only once even if several days were crossed.
            if (clock.Minute >= clock.NextDayMinute) { DailyService(); DailyDiplomacy(); DailyClanAllegiance(); DailyPoliticalInfluence(); }
            // Runs on every step, not only at the day mark.
            DailyCouncil();

            // Military parties are reconciled before the day-mark clan army call and before any
            // movement.
            ReconcileMilitaryParties();
            // DailyTick calls DailyClanArmy again in this same step; the day's stamp makes that a
            // retry of a day skipped here, not a second run.
            if (clock.Minute >= clock.NextDayMinute) DailyClanArmy();

            // Player time states update first, so the movement and encounter checks below see the
            // current player activity.
            UpdatePlayerTimeStates();
            // Sieges are updated twice per step: once here before movement, and once with true
            // after encounters.
            UpdateSieges(false);
            // The path segments returned by movement are passed to encounter detection, so
            // contacts along the step's path can be found and not only at end points.
            var movedSegments = MoveParties(hours);
            UpdateArmyMerges();
            // Runs after the first merge pass, so parties that joined an army are checked as part
            // of it.
            DetectEncounters(movedSegments);
            UpdateSieges(true);
            // Raids are updated only in the post-movement pass.
            UpdateRaids(true);
            UpdateVisibility();
            // AI decisions come after encounters and visibility, so they react to this step's
            // contacts and sightings.
            RunAi();
            MaintainPlayerArmyFollow();
            // This second merge pass is needed because RunAi and the follow logic can bring
            // parties together after the first pass.
            UpdateArmyMerges(); // merge parties moved by the AI
            // A while loop, so a step that crosses more than one hour mark fires HourlyTick once
            // for each. Hourly work runs before daily work within a step.
            while (clock.Minute >= clock.NextHourMinute) { HourlyTick(); clock.NextHourMinute += 60; }
            // One DailyTick runs per 1440-minute day crossed. NextDayMinute moves forward only
            // after the tick, so the day-mark checks earlier in the step have already seen the old
            // value.
            while (clock.Minute >= clock.NextDayMinute) { DailyTick(); clock.NextDayMinute += 1440; }
            // Touch is called once per step, after every update, including the hourly and daily
            // ticks.
            State.Touch();
        }

        /// <summary>
        /// Runs once per in-game hour from Step. HourPassed fires last, after every hourly update.
        /// </summary>
        private void HourlyTick()
        {
            ExpireSightings();
            HourlySmithing();
            HourlyHorses();
            HourlyWanderers();
            HourlyQuests();
            HourlyHideouts();
            HourlyStoryEvents();
            HourlyScouting();
            HourPassed?.Invoke(this);
        }

        /// <summary>
        /// Runs once per in-game day, after that step's movement, AI and hourly ticks. The order of
        /// the calls fixes which daily system sees which other system's results for the same day.
        /// </summary>
        private void DailyTick()
        {
            DailyClanArmy();
            DailyLogistics();
            DailyHorses();
            DailyLordHorses();
            DailyPrisonerCare();
            DailyGovernors();
            DailyGovernance();
            DailyVillageRecovery();
            DailySettlements();
            DailySettlementStats();
            DailyRebellions();
            DailySieges();
            DailyMarkets();
            DailyCaravans();
            DailyMilitaryParties();
            DailyGarrisonParties();
            // Kingdom armies are handled after the military and garrison parties have had their
            // daily update.
            DailyKingdomArmies();
            DailyEnterprises();
            DailyContracts();
            DailyQuests();
            DailySmithingOrders();
            DailyCaptivity();
            DailyBanditSpawns();
            DailyHideouts();
            DailyLegendSites();
            DailyTournaments();
            DailyWanderers();
            DailyFamilies();
            DailyFeasts();
            DailyCrime();
            DailyHeroBonds();
            DayPassed?.Invoke(this); // last, so the sim probe sees the day's finished state
        }

        /// <summary>After each in-game hour's mechanical updates, before daily (simulation probe hook).</summary>
        public event Action<Campaign> HourPassed;

        /// <summary>After each in-game day's mechanical updates (simulation probe hook).</summary>
        public event Action<Campaign> DayPassed;
        /// <summary>
        /// Handlers receive the campaign and the event.
        /// </summary>
        public event Action<Campaign, CampaignEvent> EventRaised;

        /// <summary>
        /// Looks up a unit in the content database by id.
        /// </summary>
        public UnitDef UnitDef(string id) => Content.Units.Get(id);

        /// <summary>
        /// Turns an absolute campaign minute into text with a 1-based day number. For example,
        /// minute 0 gives "Day 1, 00:00" and minute 1530 gives "Day 2, 01:30".
        /// </summary>
        public string FormatTime(long minute)
        {
            long day = minute / 1440 + 1;
            int h = (int)(minute % 1440 / 60), m = (int)(minute % 60);
            return $"Day {day}, {h:00}:{m:00}";
        }

        /// <summary>
        /// A unit's power is (0.6 * Attack + 0.4 * Defense) * Health. For example, attack 10,
        /// defense 5 and health 100 gives 800. An unknown unit id counts as 1.
        /// </summary>
        public double UnitPower(string unitId)
        { var d = UnitDef(unitId); return d == null ? 1 : (d.Attack * 0.6 + d.Defense * 0.4) * d.Health; }

        /// <summary>
        /// A null hero or one that cannot fight counts 0. Otherwise equipment-adjusted stats are
        /// weighted like units, multiplied by 1.5, and scaled by the hero's current Health value.
        /// </summary>
        public double HeroPower(Hero h)
        {
            if (h == null || !h.CanFight) return 0;
            var stats = HeroEquipmentStats(h);
            return (stats.Attack * 0.6 + stats.Defense * 0.4) * stats.Health * 1.5 * h.Health;
        }

        /// <summary>
        /// Only healthy troops count toward strength. Hero ids that resolve to nothing add 0
        /// through HeroPower.
        /// </summary>
        public double PartyStrength(Party p)
        {
            double s = 0;
            foreach (var st in p.Troops.Stacks) s += st.Healthy * UnitPower(st.UnitId);
            foreach (var hid in p.Troops.Heroes) s += HeroPower(State.Heroes.Get(hid));
            return s;
        }

        /// <summary>
        /// Counts healthy troops plus heroes that exist and can fight. Wounded troops and missing
        /// heroes are left out.
        /// </summary>
        public int PartyCombatants(Party p)
            => p.Troops.TotalHealthy + p.Troops.Heroes.Count(h => State.Heroes.Get(h)?.CanFight == true);

        /// <summary>
        /// AI lord parties use their own base limit. Other parties use base size, plus the renown
        /// term, plus leadership / 5 with integer division (for example, leadership 47 adds 9).
        /// </summary>
        public int PartySizeLimit(Party p)
        {
            // realm law scales the size; perk bonus is added after
            double law = LawPartySizeFactor(p);
            // The perk bonus is rounded on its own and added after law scaling, so law never
            // scales it.
            int crew = (int)Math.Round(PartyPerk(p, PerkEffect.PartySize));
            if (IsAiLordParty(p)) return (int)Math.Round(AiLordPartySizeLimit(p) * law) + crew;
            var clan = State.Clans.Get(p.ClanId);
            var leader = State.Heroes.Get(p.LeaderHeroId);
            // The renown and leadership terms are truncated to whole numbers before law scaling
            // and rounding.
            int limit = Rules.PartyBaseSize + (int)((clan?.Renown ?? 0) / 100 * Rules.PartySizePerRenown100)
                     + (leader?.Skill("leadership") ?? 0) / 5;
            return (int)Math.Round(limit * law) + crew;
        }
        /// <summary>
        /// The limit adds up base, leadership / 4, total troops / 4 and a rounded perk bonus. The
        /// two quarter terms are integer divisions, so 7 troops add 1.
        /// </summary>
        public int PrisonerLimit(Party p)
        {
            var leader = State.Heroes.Get(p.LeaderHeroId);
            return Rules.PrisonerBaseLimit + (leader?.Skill("leadership") ?? 0) / 4 + p.Troops.TotalTroops / 4
                + (int)Math.Round(PartyPerk(p, PerkEffect.PrisonerLimit));
        }

        /// <summary>
        /// Food need is counted per head across all troops, wounded included. Unit FoodUse weights
        /// each stack and defaults to 1.0 for unknown units.
        /// </summary>
        public double DailyFoodNeed(Party p)
        {
            double troops = 0;
            foreach (var st in p.Troops.Stacks) troops += st.Total * (UnitDef(st.UnitId)?.FoodUse ?? 1.0);
            // Each listed hero id adds 1 eater, whatever the hero's state.
            troops += p.Troops.Heroes.Count;                       // named companions eat too
            // Prisoners eat at a reduced rate set by PrisonerFoodFactor.
            troops += p.Prisoners.TotalTroops * Rules.PrisonerFoodFactor;
            // quartermaster skill cuts food need by up to 25%
            double quartermasterSkill = RoleSkill(p, PartyRole.Quartermaster);
            // The reduction grows with the quartermaster's skill relative to
            // PoliticalInfluenceLimit and is capped at 0.25. Any skill of a quarter of that limit
            // or more gives the full 25%.
            double qAuthority = Math.Min(0.25, quartermasterSkill / PoliticalInfluenceLimit);
            // The reductions multiply together. The frugal perk takes a further 10% off, then
            // party perks (which lose at most 50%) and realm law apply.
            return troops * Rules.FoodPerTroopPerDay * (1.0 - qAuthority) * (HasRolePerk(p, PartyRole.Quartermaster, "perk.quartermaster.frugal") ? 0.9 : 1.0)
                * PerkReduction(p, PerkEffect.FoodUse) * LawFoodFactor(p);
        }

        /// <summary>
        /// Wages count every troop, wounded included, at each unit's DailyWage. Unknown units cost
        /// nothing.
        /// </summary>
        public double DailyWages(Party p)
        {
            double w = 0;
            foreach (var st in p.Troops.Stacks) w += st.Total * (UnitDef(st.UnitId)?.DailyWage ?? 0.0);
            // Distinct pays a hero listed twice only once.
            foreach (var hid in p.Troops.Heroes.Distinct())
            {
                // active companions of this party's own clan draw their wage
                var h = State.Heroes.Get(hid);
                // A companion is paid only if active, attached to this party, and in the party's
                // clan. A negative wage counts as 0.
                if (h != null && h.Occupation == HeroOccupation.Companion && h.State == HeroState.Active
                    && h.PartyId == p.Id && h.ClanId == p.ClanId) w += Math.Max(0, h.DailyWage);
            }
            // The paymaster perk takes off 10%, then the shared perk reduction applies.
            return w * (HasRolePerk(p, PartyRole.Quartermaster, "perk.quartermaster.paymaster") ? 0.9 : 1.0)
                * PerkReduction(p, PerkEffect.Wages);
        }

        /// <summary>
        /// A null unit costs 0. Negative costs are treated as 0 before the perk discount, and the
        /// rounded result is never negative.
        /// </summary>
        public long RecruitPrice(Party p, Content.UnitDef unit) =>
            unit == null ? 0 : Math.Max(0, (long)Math.Round(Math.Max(0, unit.RecruitCost) * PerkReduction(p, PerkEffect.RecruitCost)));
        /// <summary>
        /// Works like RecruitPrice: negative gold becomes 0, then the perk discount is applied and
        /// the result rounded.
        /// </summary>
        public long UpgradePrice(Party p, int gold) =>
            Math.Max(0, (long)Math.Round(Math.Max(0, gold) * PerkReduction(p, PerkEffect.UpgradeCost)));

        /// <summary>Collective perk cost/upkeep reduction of a party, capped at 50%.</summary>
        internal double PerkReduction(Party p, PerkEffect effect)
            => 1.0 - Math.Max(0, Math.Min(0.5, PartyPerk(p, effect)));

        /// <summary>
        /// Draws from the generator that State.Random returns for the named stream. Min is
        /// inclusive and maxExclusive is not.
        /// </summary>
        public int RandomInt(string stream, int min, int maxExclusive) => State.Random.Get(stream).Range(min, maxExclusive);

        /// <summary>
        /// The army members below forward to AiArmiesSystem. RunAi and the follow logic are called
        /// from every Step.
        /// </summary>
        public void EnsureKingdomArmyFields() => AiArmiesSystem.EnsureKingdomArmyFields();
        public List<AiArmy> AiArmies => AiArmiesSystem.AiArmies;
        public AiArmy AiArmyOf(Party p) => AiArmiesSystem.AiArmyOf(p);
        public AiArmy PlayerAiArmy => AiArmiesSystem.PlayerAiArmy;
        internal bool MarchesWithAiArmy(Party p, Party leader) => AiArmiesSystem.MarchesWithAiArmy(p, leader);
        internal bool PlayerMarchesWith(Party p) => AiArmiesSystem.PlayerMarchesWith(p);
        public double AiArmyStrength(AiArmy army) => AiArmiesSystem.AiArmyStrength(army);
        internal void DailyKingdomArmies() => AiArmiesSystem.DailyKingdomArmies();
        internal int FormAiArmies(bool force) => AiArmiesSystem.FormAiArmies(force);
        internal bool AiArmyOptions(Party p, double strength, List<AiOption> options) => AiArmiesSystem.AiArmyOptions(p, strength, options);
        public string JoinAiArmyReason(string armyId) => AiArmiesSystem.JoinAiArmyReason(armyId);

        public CommandResult JoinAiArmy(string armyId) => AiArmiesSystem.JoinAiArmy(armyId);
        public CommandResult LeaveAiArmy() => AiArmiesSystem.LeaveAiArmy();
        internal void MaintainPlayerArmyFollow() => AiArmiesSystem.MaintainPlayerArmyFollow();
        internal string MarchingWithArmyReason() => AiArmiesSystem.MarchingWithArmyReason();
        /// <summary>
        /// Called once per Step, after visibility and before the player follows the army and the
        /// second merge pass.
        /// </summary>
        internal void RunAi() => AiSystem.RunAi();

        /// <summary>Adds flee or fight options for a party facing hostiles.</summary>
        internal void AddFleeOrFight(Party p, double myStrength, List<(Party hostile, double dist, double strength)> hostiles, List<AiOption> options, bool canEngage)
            => AiSystem.AddFleeOrFight(p, myStrength, hostiles, options, canEngage);

        /// <summary>Lets a party with nothing pressing wander around an anchor.</summary>
        internal void PatrolNear(Party p, Vec2 anchor) => AiSystem.PatrolNear(p, anchor);

        /// <summary>Called when an AI party enters a settlement.</summary>
        internal void OnAiEnteredSettlement(Party p, Settlement s) => AiSystem.OnAiEnteredSettlement(p, s);

        // Cargo of a captured party passes to its captor; returns the report text.
        public string SeizeCargo(Party source, Party captor) => CargoConsequencesSystem.SeizeCargo(source, captor);

        /// <summary>Captures a besieged settlement after a won assault.</summary>
        internal void CaptureSiegeSettlement(SiegeState siege, BattleReport report) => SiegeCaptureSystem.CaptureSiegeSettlement(siege, report);

        /// <summary>
        /// Kingdom founding and secession forward to KingdomsSystem. Each command has a paired
        /// reason query.
        /// </summary>
        internal string KingdomCourtReason() => KingdomsSystem.KingdomCourtReason();

        // ---------------- declare independence: found a new kingdom --------------
        public string FoundKingdomReason(string name) => KingdomsSystem.FoundKingdomReason(name);
        public CommandResult FoundKingdom(string name) => KingdomsSystem.FoundKingdom(name);

        public string SecedeKingdomReason() => KingdomsSystem.SecedeKingdomReason();
        public CommandResult SecedeKingdom() => KingdomsSystem.SecedeKingdom();

        // ---------------------------------------------------------------------
        // WAR DIPLOMACY: trade agreements, alliances, call-to-war, tribute and negotiated peace.
        // ---------------------------------------------------------------------
        internal void EnsurePactFields(ref bool changed) => PactsSystem.EnsurePactFields(ref changed);
        /// <summary>
        /// Static, so it can be called without a campaign instance. The pact members below forward
        /// to PactsSystem.
        /// </summary>
        internal static bool Pair(DiplomaticAgreement x, string a, string b) => PactsSystem.Pair(x, a, b);
        public bool Allied(string a, string b) => PactsSystem.Allied(a, b);
        public bool HasTradeAgreement(string a, string b) => PactsSystem.HasTradeAgreement(a, b);
        public DiplomaticAgreement TributeBetween(string a, string b) => PactsSystem.TributeBetween(a, b);
        public List<DiplomaticAgreement> AgreementsOf(string faction) => PactsSystem.AgreementsOf(faction);
        public List<CallToWarRequest> PendingCallsTo(string faction) => PactsSystem.PendingCallsTo(faction);
        public double WarAdvantage(string a, string b) => PactsSystem.WarAdvantage(a, b);
        internal void RecordWarCapture(string captorFaction, string loserFaction, string settlementId)
            => PactsSystem.RecordWarCapture(captorFaction, loserFaction, settlementId);
        internal long TributeFor(double advantage) => PactsSystem.TributeFor(advantage);
        public List<PeaceOffer> PeaceOffers(string targetKingdomId) => PactsSystem.PeaceOffers(targetKingdomId);
        public CommandResult NegotiatePeace(string targetKingdomId, PeaceTermKind kind) => PactsSystem.NegotiatePeace(targetKingdomId, kind);
        internal string MakeNegotiatedPeace(string a, string b, string payer, long dailyTribute)
            => PactsSystem.MakeNegotiatedPeace(a, b, payer, dailyTribute);
        internal DiplomaticAgreement AddAgreement(AgreementKind kind, string a, string b, int days, string payer = "", string recipient = "", long daily = 0)
            => PactsSystem.AddAgreement(kind, a, b, days, payer, recipient, daily);
        public PactQuote QuoteAlliance(string targetKingdomId) => PactsSystem.QuoteAlliance(targetKingdomId);
        public CommandResult ProposeAlliance(string targetKingdomId) => PactsSystem.ProposeAlliance(targetKingdomId);
        public PactQuote QuoteTradeAgreement(string targetKingdomId) => PactsSystem.QuoteTradeAgreement(targetKingdomId);
        public CommandResult ProposeTradeAgreement(string targetKingdomId) => PactsSystem.ProposeTradeAgreement(targetKingdomId);
        internal void AddPactProsperity(StatForecast f, Settlement s) => PactsSystem.AddPactProsperity(f, s);
        public PactQuote QuoteCallToWar(string allyId, string enemyId, long payment) => PactsSystem.QuoteCallToWar(allyId, enemyId, payment);
        public CommandResult CallAllyToWar(string allyId, string enemyId, long payment) => PactsSystem.CallAllyToWar(allyId, enemyId, payment);
        internal CallToWarRequest NewCall(string caller, string ally, string enemy, long payment) => PactsSystem.NewCall(caller, ally, enemy, payment);
        public string AnswerCallToWarReason(string callId, bool accept) => PactsSystem.AnswerCallToWarReason(callId, accept);
        public CommandResult AnswerCallToWar(string callId, bool accept) => PactsSystem.AnswerCallToWar(callId, accept);
        internal void DailyPacts() => PactsSystem.DailyPacts();
        internal void AiPacts() => PactsSystem.AiPacts();

        /// <summary>
        /// The council members forward to CouncilSystem. Each player command has a matching reason
        /// query.
        /// </summary>
        internal static bool CouncilIsLive(KingdomDecision decision) => CouncilSystem.CouncilIsLive(decision);
        internal bool CouncilMember(string kingdomId, string clanId) => CouncilSystem.CouncilMember(kingdomId, clanId);
        internal string NewCouncilProposalReason() => CouncilSystem.NewCouncilProposalReason();
        public string ProposePolicyReason(RealmPolicy policy) => CouncilSystem.ProposePolicyReason(policy);
        public CommandResult ProposeRealmPolicy(RealmPolicy policy) => CouncilSystem.ProposeRealmPolicy(policy);
        public string ProposeFiefGrantReason(string settlementId, string recipientClanId)
            => CouncilSystem.ProposeFiefGrantReason(settlementId, recipientClanId);
        public CommandResult ProposeFiefGrant(string settlementId, string recipientClanId)
            => CouncilSystem.ProposeFiefGrant(settlementId, recipientClanId);
        public string ProposeClanExpulsionReason(string targetClanId) => CouncilSystem.ProposeClanExpulsionReason(targetClanId);
        public CommandResult ProposeClanExpulsion(string targetClanId) => CouncilSystem.ProposeClanExpulsion(targetClanId);
        internal KingdomDecision NewCouncilDecision(string kingdomId, string proposer, KingdomDecisionKind kind)
            => CouncilSystem.NewCouncilDecision(kingdomId, proposer, kind);
        internal void OpenCouncilDecision(KingdomDecision decision) => CouncilSystem.OpenCouncilDecision(decision);
        public string CouncilVoteReason(string decisionId, bool support, int influence)
            => CouncilSystem.CouncilVoteReason(decisionId, support, influence);
        public CommandResult VoteCouncil(string decisionId, bool support, int influence)
            => CouncilSystem.VoteCouncil(decisionId, support, influence);
        public int CouncilSupportWeight(KingdomDecision decision, bool support) => CouncilSystem.CouncilSupportWeight(decision, support);
        public bool CouncilPreference(KingdomDecision decision, Clan clan) => CouncilSystem.CouncilPreference(decision, clan);
        public string CouncilPreferenceReason(KingdomDecision decision, Clan clan) => CouncilSystem.CouncilPreferenceReason(decision, clan);
        public void QueueCapturedFiefCouncil(SiegeState siege, Clan captor, Settlement settlement)
            => CouncilSystem.QueueCapturedFiefCouncil(siege, captor, settlement);
        internal string CouncilStaleReason(KingdomDecision decision) => CouncilSystem.CouncilStaleReason(decision);

        /// <summary>Why the player may or may not act in the realm council.</summary>
        public string PlayerCouncilReason() => PoliticsSystem.PlayerCouncilReason();

/// <summary>
/// Forwards to CouncilSystem with no checks of its own.
/// </summary>
public void ReconcileCouncil() => CouncilSystem.ReconcileCouncil();

/// <summary>
/// Step calls this on every step, not only once a day.
/// </summary>
public void DailyCouncil() => CouncilSystem.DailyCouncil();

        // ---------------- wanderers --------------
        public bool IsWanderer(Hero h) => WanderersSystem.IsWanderer(h);
        /// <summary>
        /// The wanderer queries forward to WanderersSystem. Its hourly and daily hooks run from
        /// HourlyTick and DailyTick.
        /// </summary>
        public IEnumerable<Hero> WanderingHeroes => WanderersSystem.WanderingHeroes;
        public int WandererTarget => WanderersSystem.WandererTarget;
        public WandererPlan WandererPlan(string heroId) => WanderersSystem.WandererPlan(heroId);
        public void EnsureWandererFields() => WanderersSystem.EnsureWandererFields();
        internal void NoteNewWanderer(Hero hero) => WanderersSystem.NoteNewWanderer(hero);
        internal void DailyWanderers() => WanderersSystem.DailyWanderers();
        internal void HourlyWanderers() => WanderersSystem.HourlyWanderers();

        // ---------------- clan army --------------
        public void EnsureClanArmyFields() => ClanArmySystem.EnsureClanArmyFields();
        /// <summary>
        /// The clan army members forward to ClanArmySystem. DailyClanArmy runs both at the day mark
        /// in Step and first in DailyTick.
        /// </summary>
        public bool ClanArmyContains(string partyId) => ClanArmySystem.ClanArmyContains(partyId);
        public IEnumerable<Party> ClanArmyParties() => ClanArmySystem.ClanArmyParties();
        internal static bool ClanArmyLiveParty(Party party, string clanId) => ClanArmySystem.ClanArmyLiveParty(party, clanId);
        internal bool ClanArmyPartyReserved(string partyId) => ClanArmySystem.ClanArmyPartyReserved(partyId);
        internal bool ClanArmyBattleReserved() => ClanArmySystem.ClanArmyBattleReserved();
        internal bool ClanArmyPlayerAvailable() => ClanArmySystem.ClanArmyPlayerAvailable();
        public string ClanArmyActionReason(string militaryId, string action) => ClanArmySystem.ClanArmyActionReason(militaryId, action);
        internal void WakeClanArmyParty(Party party) => ClanArmySystem.WakeClanArmyParty(party);
        public CommandResult FormClanArmy(string militaryId) => ClanArmySystem.FormClanArmy(militaryId);
        public CommandResult AddClanArmyParty(string militaryId) => ClanArmySystem.AddClanArmyParty(militaryId);
        internal void RestoreClanArmyMember(ClanArmyMember member) => ClanArmySystem.RestoreClanArmyMember(member);
        public CommandResult ReleaseClanArmyParty(string militaryId) => ClanArmySystem.ReleaseClanArmyParty(militaryId);
        public CommandResult DisbandClanArmy() => ClanArmySystem.DisbandClanArmy();
        public void EndClanArmy(string reason, bool notify = true) => ClanArmySystem.EndClanArmy(reason, notify);
        public void ReconcileClanArmy() => ClanArmySystem.ReconcileClanArmy();

        // ---------------- horses --------------
        internal LordHorsesSystem LordHorsesSystem => _lordHorsesSystem ?? (_lordHorsesSystem = new LordHorsesSystem(this));
        /// <summary>
        /// LordHorsesSystem is built on first access and then reused from its cached field.
        /// </summary>
        public bool RidingArchetype(Hero hero) => HorsesSystem.RidingArchetype(hero);
        public bool KeepsLordHorse(Hero h) => LordHorsesSystem.KeepsLordHorse(h);
        public HorseState LordHorse(Hero h) => LordHorsesSystem.LordHorse(h);
        public void EnsureLordHorses() => LordHorsesSystem.EnsureLordHorses();

        /// <summary>On load, seeds lord horses only for saves that never had them.</summary>
        public void EnsureLordHorsesOnLoad()
        {
            // Does nothing without horse state. Seeding happens only when no lord horses are
            // stored and LordHorsesDay is negative.
            if (State.Horses == null) return;
            if ((State.Horses.LordHorses == null || State.Horses.LordHorses.Count == 0)
                && State.Horses.LordHorsesDay < 0)
                EnsureLordHorses();
        }
        internal void DailyLordHorses() => LordHorsesSystem.DailyLordHorses();
        public MountSpec LordMountForBattle(Hero hero) => LordHorsesSystem.LordMountForBattle(hero);
        internal void BringLordHorseIntoClan(Hero h) => LordHorsesSystem.BringLordHorseIntoClan(h);
        internal void ForgetLordHorse(Hero h) => LordHorsesSystem.ForgetLordHorse(h);

        // ---------------- succession --------------
        public bool AwaitingHeir => SuccessionSystem.AwaitingHeir;
        /// <summary>
        /// Step checks this and AwaitingHeir, and freezes the campaign while either is true.
        /// </summary>
        public bool LineEnded => SuccessionSystem.LineEnded;
        public Hero DeceasedPlayer => SuccessionSystem.DeceasedPlayer;
        internal void BeginSuccession(Hero deceased) => SuccessionSystem.BeginSuccession(deceased);
        public List<Hero> HeirCandidates() => SuccessionSystem.HeirCandidates();
        public string HeirReason(string heroId) => SuccessionSystem.HeirReason(heroId);
        public CommandResult ChooseHeir(string heroId) => SuccessionSystem.ChooseHeir(heroId);

        // ---------------- politics --------------
        public void EnsurePoliticsFields() => PoliticsSystem.EnsurePoliticsFields();
        /// <summary>
        /// The politics members forward to PoliticsSystem. DailyPoliticalInfluence is called from
        /// Step at each day mark.
        /// </summary>
        internal bool LivingPoliticalClan(Clan clan) => PoliticsSystem.LivingPoliticalClan(clan);
        public IEnumerable<Clan> CouncilMembers(string kingdomId) => PoliticsSystem.CouncilMembers(kingdomId);
        public void AddPoliticalInfluence(Clan clan, double amount) => PoliticsSystem.AddPoliticalInfluence(clan, amount);
        public void DailyPoliticalInfluence() => PoliticsSystem.DailyPoliticalInfluence();
        public void RecordPoliticalBattleInfluence(Encounter encounter, BattleResult result, BattleReport report)
            => PoliticsSystem.RecordPoliticalBattleInfluence(encounter, result, report);
        public int ClanRelation(string a, string b) => PoliticsSystem.ClanRelation(a, b);
        public void AdjustClanRelation(string a, string b, int delta) => PoliticsSystem.AdjustClanRelation(a, b, delta);
        public string ClanGiftReason(string targetClanId, long amount) => PoliticsSystem.ClanGiftReason(targetClanId, amount);
        public CommandResult GiveClanGift(string targetClanId, long amount) => PoliticsSystem.GiveClanGift(targetClanId, amount);
        public RealmPolicy RealmPolicyFor(string kingdomId) => PoliticsSystem.RealmPolicyFor(kingdomId);
        internal RealmPolicy RealmPolicyAt(Settlement settlement) => PoliticsSystem.RealmPolicyAt(settlement);
        public double RealmPolicyTaxFactor(Settlement settlement) => PoliticsSystem.RealmPolicyTaxFactor(settlement);
        public double RealmPolicyLoyaltyChange(Settlement settlement) => PoliticsSystem.RealmPolicyLoyaltyChange(settlement);
    }
}
