/*
 * Runs the campaign's time loop and the shared game queries behind it. The constructor resolves
 * the world and navigation grid from content and saved state, then fills in any missing state
 * fields. Tick turns real seconds into a capped minute backlog and spends it in fixed Step calls.
 * Each Step advances the clock and runs movement, encounters, sieges, raids and AI, then any
 * hourly and daily ticks the clock has reached. Raise queues events and can force a pause, and
 * time only flows again after a resume. The query helpers compute party strength, size, food and
 * wage figures from unit definitions, heroes and perks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Events;
using TabsBannerlord.Core.Simulation;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Campaign
{
    public sealed partial class Campaign
    {
        /// <summary>
        /// Each subsystem below is built on first access with this campaign and cached in its
        /// backing field, so later reads reuse the same instance. The constructor reaches
        /// TutorialSystem this way.
        /// </summary>
        internal KingdomArmyAiSystem KingdomArmyAiSystem
            => _kingdomArmyAiSystem ??= new KingdomArmyAiSystem(this);

        internal KingdomsSystem KingdomsSystem
            => _kingdomsSystem ??= new KingdomsSystem(this);

        internal LegendsSystem LegendsSystem
            => _legendsSystem ??= new LegendsSystem(this);

        internal MerchantCaravansSystem MerchantCaravansSystem
            => _merchantCaravansSystem ??= new MerchantCaravansSystem(this);

        internal MilitaryAiSystem MilitaryAiSystem
            => _militaryAiSystem ??= new MilitaryAiSystem(this);

        internal MilitaryBudgetsSystem MilitaryBudgetsSystem
            => _militaryBudgetsSystem ??= new MilitaryBudgetsSystem(this);

        internal MilitaryPartiesSystem MilitaryPartiesSystem
            => _militaryPartiesSystem ??= new MilitaryPartiesSystem(this);

        internal MilitaryRecoverySystem MilitaryRecoverySystem
            => _militaryRecoverySystem ??= new MilitaryRecoverySystem(this);

        internal MilitaryTransfersSystem MilitaryTransfersSystem
            => _militaryTransfersSystem ??= new MilitaryTransfersSystem(this);

        internal MovementSystem MovementSystem
            => _movementSystem ??= new MovementSystem(this);

        internal NamedCustodySystem NamedCustodySystem
            => _namedCustodySystem ??= new NamedCustodySystem(this);

        internal NotablesSystem NotablesSystem
            => _notablesSystem ??= new NotablesSystem(this);

        internal PactsSystem PactsSystem
            => _pactsSystem ??= new PactsSystem(this);

        internal PartyFoodSystem PartyFoodSystem
            => _partyFoodSystem ??= new PartyFoodSystem(this);

        internal PartySizesSystem PartySizesSystem
            => _partySizesSystem ??= new PartySizesSystem(this);

        internal PlayerSystem PlayerSystem
            => _playerSystem ??= new PlayerSystem(this);

        internal PoliciesSystem PoliciesSystem
            => _policiesSystem ??= new PoliciesSystem(this);

        internal PoliticsSystem PoliticsSystem
            => _politicsSystem ??= new PoliticsSystem(this);

        internal PrisonerRansomsSystem PrisonerRansomsSystem
            => _prisonerRansomsSystem ??= new PrisonerRansomsSystem(this);

        internal PrisonersSystem PrisonersSystem
            => _prisonersSystem ??= new PrisonersSystem(this);

        internal ProgressionSystem ProgressionSystem
            => _progressionSystem ??= new ProgressionSystem(this);

        internal QuestChainsSystem QuestChainsSystem
            => _questChainsSystem ??= new QuestChainsSystem(this);

        internal QuestsSystem QuestsSystem
            => _questsSystem ??= new QuestsSystem(this);

        internal QuestsLordSystem QuestsLordSystem
            => _questsLordSystem ??= new QuestsLordSystem(this);

        internal RaidAiSystem RaidAiSystem
            => _raidAiSystem ??= new RaidAiSystem(this);

        internal RaidsSystem RaidsSystem
            => _raidsSystem ??= new RaidsSystem(this);

        internal RebellionsSystem RebellionsSystem
            => _rebellionsSystem ??= new RebellionsSystem(this);

        internal RescuedTroopsSystem RescuedTroopsSystem
            => _rescuedTroopsSystem ??= new RescuedTroopsSystem(this);

        internal ServiceSystem ServiceSystem
            => _serviceSystem ??= new ServiceSystem(this);

        internal SettlementFoodSystem SettlementFoodSystem
            => _settlementFoodSystem ??= new SettlementFoodSystem(this);

        internal SettlementStatsSystem SettlementStatsSystem
            => _settlementStatsSystem ??= new SettlementStatsSystem(this);

        internal SiegeAiSystem SiegeAiSystem
            => _siegeAiSystem ??= new SiegeAiSystem(this);

        internal SiegeBattlesSystem SiegeBattlesSystem
            => _siegeBattlesSystem ??= new SiegeBattlesSystem(this);

        internal SiegeCaptureSystem SiegeCaptureSystem
            => _siegeCaptureSystem ??= new SiegeCaptureSystem(this);

        internal SiegeWorksSystem SiegeWorksSystem
            => _siegeWorksSystem ??= new SiegeWorksSystem(this);

        internal SiegesSystem SiegesSystem
            => _siegesSystem ??= new SiegesSystem(this);

        internal SkillTrainingSystem SkillTrainingSystem
            => _skillTrainingSystem ??= new SkillTrainingSystem(this);

        internal SmithingSystem SmithingSystem
            => _smithingSystem ??= new SmithingSystem(this);

        internal SmithingDeveloperSystem SmithingDeveloperSystem
            => _smithingDeveloperSystem ??= new SmithingDeveloperSystem(this);

        internal StoryEventsSystem StoryEventsSystem
            => _storyEventsSystem ??= new StoryEventsSystem(this);

        internal SuccessionSystem SuccessionSystem
            => _successionSystem ??= new SuccessionSystem(this);

        internal TutorialSystem TutorialSystem
            => _tutorialSystem ??= new TutorialSystem(this);

        internal TournamentsSystem TournamentsSystem
            => _tournamentsSystem ??= new TournamentsSystem(this);

        internal ScoutingSystem ScoutingSystem
            => _scoutingSystem ??= new ScoutingSystem(this);

        internal TownVisitSystem TownVisitSystem
            => _townVisitSystem ??= new TownVisitSystem(this);

        internal UnderworldSystem UnderworldSystem
            => _underworldSystem ??= new UnderworldSystem(this);

        internal VillageRecoverySystem VillageRecoverySystem
            => _villageRecoverySystem ??= new VillageRecoverySystem(this);

        internal WanderersSystem WanderersSystem
            => _wanderersSystem ??= new WanderersSystem(this);

        internal WardrobeSystem WardrobeSystem
            => _wardrobeSystem ??= new WardrobeSystem(this);
        /// <summary>
        /// Held for the life of the campaign and set only by the constructor. Every Step and query
        /// reads and writes through it.
        /// </summary>
        public CampaignState State { get; private set; }

        /// <summary>
        /// Test hook: when set, overrides the field scene used for combat resolution.
        /// </summary>
        public FieldSite? FieldSiteOverride { get; set; }

        /// <summary>
        /// Apparent range on the face of the world: on the continent map authored ranges
        /// are three times longer, elsewhere they stay as authored.
        /// </summary>
        internal double StrategicRange(double authoredRange)
        {
            return World.Id == "world.continent" ? authoredRange * 3.0 : authoredRange;
        }

        /// <summary>
        /// Shows the minutes Tick has accrued but not yet spent on steps. Tick caps this value and
        /// zeroes it when time stops flowing.
        /// </summary>
        public double BacklogMinutes => State.Clock.PendingMinutes;

        /// <summary>
        /// Raised events wait here in order until DrainEvents hands them out.
        /// </summary>
        private readonly List<CampaignEvent> _events = new List<CampaignEvent>();

        public Campaign(ContentDatabase content, CampaignState state)
        {
            // Both arguments are checked before anything else runs, because every later line reads
            // content or state.
            Content = content ?? throw new ArgumentNullException(nameof(content));
            State = state ?? throw new ArgumentNullException(nameof(state));
            // Custom factions are registered before Rules, World and the field checks read
            // content, so those steps can see the added entries.
            CustomFactions.Register(content, state.CustomContent, true);

            Rules = content.Rules;
            World = ProceduralWorld.Resolve(content, state);
            // The navigation grid is built from World, so World has to be resolved first.
            Nav = new NavGrid(World);
            // Each Ensure call fills in fields a saved state may lack. The call order is kept as
            // it stands, with difficulty settings normalised partway through.
            EnsureCompanions();
            EnsureHeroProgressionFields();
            HeroDevelopmentSystem.EnsureHeroAttributes();
            EnsureEconomyFields();
            EnsureEquipmentFields();
            EnsureWardrobeFields();
            EnsureEnterpriseFields();
            EnsureContractFields();
            EnsureCaravanFields();
            EnsureNotableFields();
            EnsureSmithingFields();
            EnsureHorseFields();
            EnsureGovernanceFields();
            EnsureBudgetFields();
            EnsureServiceFields();
            EnsureDiplomacyFields();
            EnsureDeveloperChoice();
            EnsureSiegeFields();
            EnsurePoliticsFields();
            EnsureClanAllegianceFields();
            EnsureVillageRecoveryFields();
            EnsureMilitaryPartyFields();
            EnsureClanArmyFields();
            EnsureOutlawPartySizes();
            EnsureLordUnitVariety();
            EnsureMerchantCaravans();
            EnsureClanCaravanFields();
            EnsureAbilityFields();
            EnsureTournamentFields();
            EnsureWandererFields();
            EnsureFamilyFields();
            EnsureCrimeFields();
            Difficulty.Normalise(Settings);
            EnsureRebellionFields();
            EnsureKingdomArmyFields();
            EnsureQuestFields();
            EnsureStoryEventFields();
            EnsureHideoutFields();
            EnsureLegendFields();
            EnsureScoutingFields();
            EnsureLordHorsesOnLoad();
            TutorialSystem.EnsureTutorialFields();
            GarrisonsSystem.EnsureGarrisonFields();
            // Runs last, after all the Ensure calls above have filled in state fields. Step calls
            // it again on every step.
            ReconcileMilitaryParties();
        }

        // ============================================================
        // Events & time control
        // ============================================================

        public void Raise(CampaignEventKind kind, string text, bool forcePause, params string[] links)
        {
            var e = new CampaignEvent { Kind = kind, Text = text, ForcesPause = forcePause };
            // Null and empty links are dropped, so only real link ids reach listeners.
            e.Links.AddRange(links.Where(l => !string.IsNullOrEmpty(l)));
            _events.Add(e);
            // The pause comes before listeners are notified, so a handler on EventRaised already
            // sees the paused clock and its reason.
            if (forcePause) ForcePause(text);
            EventRaised?.Invoke(this, e);
        }

        public List<CampaignEvent> DrainEvents()
        {
            // Returns a copy and clears the queue, so each event is handed out only once. A second
            // call with nothing raised in between returns an empty list.
            var r = new List<CampaignEvent>(_events);
            _events.Clear();
            return r;
        }

        public bool IsBattleFrozen =>
            State.Player.Activity == PlayerActivity.InBattle ||
            State.Player.Activity == PlayerActivity.InEncounter;

        public bool IsTimeFlowing
        {
            get
            {
                // Any blocking condition stops time even at a running speed: a pause, a battle or
                // encounter, a succession wait, an ended line, a pending event or a waiting
                // hideout chief.
                if (State.Clock.Speed == TimeSpeed.Paused || IsBattleFrozen || AwaitingHeir || LineEnded ||
                    EventPending || HideoutChiefPending.Length > 0) return false;
                // Beyond those blocks, only the five activities listed here let time run. Any
                // other activity keeps the clock still at any speed.
                var a = State.Player.Activity;
                return a == PlayerActivity.Travelling || a == PlayerActivity.Waiting ||
                       a == PlayerActivity.Captive || a == PlayerActivity.Raiding ||
                       a == PlayerActivity.Besieging;
            }
        }

        public void SetSpeed(TimeSpeed speed)
        {
            // Rapid speed is allowed only while the player is captive. Otherwise it drops to Fast.
            if (speed == TimeSpeed.Rapid && State.Player.Activity != PlayerActivity.Captive)
                speed = TimeSpeed.Fast;
            State.Clock.Speed = speed;
            // A pause leaves LastRunningSpeed as it was, so ResumeIfPaused can return to the speed
            // used before the pause. Setting any running speed also clears the pause reason.
            if (speed != TimeSpeed.Paused)
            {
                State.Clock.LastRunningSpeed = speed;
                State.Clock.PauseReason = "";
            }
        }

        public void ForcePause(string reason)
        {
            // LastRunningSpeed is not touched here, so a later resume restores the speed that was
            // running. A null reason is stored as an empty string.
            State.Clock.Speed = TimeSpeed.Paused;
            State.Clock.PauseReason = reason ?? "";
        }

        /// <summary>Resumes the speed that was running before a pause.</summary>
        internal void ResumeIfPaused()
        {
            // If no running speed was ever recorded, Normal is used. The value passes through
            // SetSpeed, so a stored Rapid becomes Fast once the player is no longer captive.
            if (State.Clock.Speed == TimeSpeed.Paused)
                SetSpeed(State.Clock.LastRunningSpeed == TimeSpeed.Paused ? TimeSpeed.Normal
                    : State.Clock.LastRunningSpeed);
        }

        /// <summary>
        /// Accrues real time into a bounded minute backlog, then processes whole steps.
        /// A pause cancels the remainder (no catch-up buffering).
        /// </summary>
        public int Tick(double realSeconds, bool modalUiOpen = false)
        {
            // Drops a Rapid speed left over from captivity to Fast before this frame's time is
            // worked out.
            if (State.Clock.Speed == TimeSpeed.Rapid && State.Player.Activity != PlayerActivity.Captive)
                SetSpeed(TimeSpeed.Fast);
            // An open modal, stopped time or a non-positive frame adds nothing and returns zero
            // steps. The early return leaves any existing backlog untouched.
            if (modalUiOpen || !IsTimeFlowing || realSeconds <= 0) return 0;
            double hoursPerSecond = State.Clock.Speed == TimeSpeed.Rapid
                ? Rules.CaptiveHoursPerSecond
                : State.Clock.Speed == TimeSpeed.Fast
                    ? Rules.FastHoursPerSecond
                    : Rules.NormalHoursPerSecond;
            // Real seconds become game minutes at the rate for the current speed. For example, 0.5
            // s at 2 hours per second adds 60 minutes.
            State.Clock.PendingMinutes += realSeconds * hoursPerSecond * 60.0;
            // The cap is MaxBacklogHours, raised under Rapid to at least one real second of
            // captive time, so a Rapid frame is not cut short by a smaller cap.
            double maxPending = Math.Max(Rules.MaxBacklogHours,
                State.Clock.Speed == TimeSpeed.Rapid ? Rules.CaptiveHoursPerSecond : 0d) * 60.0;
            if (State.Clock.PendingMinutes > maxPending) State.Clock.PendingMinutes = maxPending;

            int steps = 0;
            // Each pass spends one step's minutes. MaxStepsPerFrame bounds the work per frame, and
            // any unspent backlog carries to the next frame up to the cap. IsTimeFlowing is
            // checked again because a step can raise an event that pauses time.
            while (State.Clock.PendingMinutes >= Rules.StepMinutes &&
                   steps < Rules.MaxStepsPerFrame &&
                   IsTimeFlowing)
            {
                State.Clock.PendingMinutes -= Rules.StepMinutes;
                Step();
                steps++;
            }

            // A pause cancels any remaining backlog — no catch-up after it
            // (and no residue for a later, unrelated pause to have to re-cancel).
            if (!IsTimeFlowing) State.Clock.PendingMinutes = 0;
            // The step count lets the caller see how much simulation this frame ran.
            return steps;
        }

        /// <summary>Deterministic direct stepping for tests/headless.</summary>
        public void RunSteps(int steps)
        {
            // Skips the clock speed, backlog and IsTimeFlowing checks. Step still returns early
            // while an heir is awaited or the line has ended.
            for (int i = 0; i < steps; i++) Step();
        }

        public void Step()
        {
            var c = State.Clock;
            // Nothing advances while succession is unresolved, including the clock itself.
            if (AwaitingHeir || LineEnded) return;
            // Campaigns whose tournaments have not been started yet get them here.
            if (State.Tournaments?.Started != true) EnsureTournaments();
            // The clock moves by one fixed step. deltaHours is that step in hours and drives party
            // movement.
            c.Minute += Rules.StepMinutes;
            double deltaHours = Rules.StepMinutes / 60.0;

            // These daily calls test the day boundary before the loop at the end of Step moves
            // NextDayMinute forward, so they fire in the same step as DailyTick.
            if (c.Minute >= c.NextDayMinute)
            {
                DailyService();
                DailyDiplomacy();
                DailyClanAllegiance();
                DailyPoliticalInfluence();
            }
            // DailyCouncil and ReconcileMilitaryParties run on every step, not only at day
            // boundaries.
            DailyCouncil();
            ReconcileMilitaryParties();

            // Daily clan-army AI.
            if (c.Minute >= c.NextDayMinute) DailyClanArmy();

            UpdatePlayerTimeStates();
            UpdateSieges(false);
            // MoveParties returns the path segments travelled this step, and DetectEncounters uses
            // them to find meetings. Encounter detection must therefore follow movement.
            var segments = MoveParties(deltaHours);
            // Merging runs after movement and again after AI and army following, so changes made
            // by either are merged within the same step.
            UpdateArmyMerges();
            DetectEncounters(segments);
            UpdateSieges(true);
            UpdateRaids(true);
            UpdateVisibility();
            RunAi();
            MaintainPlayerArmyFollow();
            UpdateArmyMerges();

            // These are loops, not single checks, so a step that crosses more than one hour or day
            // boundary fires a tick for each. For example, at minute 1440 with NextDayMinute 1440,
            // one DailyTick runs and the boundary moves to 2880.
            while (c.Minute >= c.NextHourMinute)
            {
                HourlyTick();
                c.NextHourMinute += 60;
            }
            while (c.Minute >= c.NextDayMinute)
            {
                DailyTick();
                c.NextDayMinute += 1440;
            }

            State.Touch();
        }

        private void HourlyTick()
        {
            ExpireSightings();
            HourlySmithing();
            HourlyHorses(); HourlyWanderers(); HourlyQuests(); HourlyHideouts(); HourlyStoryEvents(); HourlyScouting();
            // Listeners are notified once per hour boundary, after all hourly work for that hour
            // is done.
            HourPassed?.Invoke(this);
        }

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
            DailySettlements(); DailySettlementStats();
            DailyRebellions();
            DailySieges();
            DailyMarkets();
            DailyCaravans();
            DailyMilitaryParties();
            DailyGarrisonParties();
            DailyKingdomArmies();
            DailyEnterprises();
            DailyContracts();
            DailyQuests(); DailySmithingOrders(); DailyCaptivity(); DailyBanditSpawns();
            DailyHideouts(); DailyLegendSites(); DailyTournaments(); DailyWanderers(); DailyFamilies(); DailyCrime(); DailyHeroBonds();
            // Raised after all daily work, so subscribers see the finished state for the day.
            DayPassed?.Invoke(this);
        }

        /// <summary>
        /// HourPassed and DayPassed fire from the hourly and daily ticks. EventRaised fires from
        /// Raise after the event is queued and any pause is applied.
        /// </summary>
        public event Action<Campaign>? HourPassed;
        public event Action<Campaign>? DayPassed;
        public event Action<Campaign, CampaignEvent>? EventRaised;

        // ============================================================
        // Queries shared by UI and AI
        // ============================================================

        public UnitDef UnitDef(string id) => Content.Units.Get(id);

        public string FormatTime(long minute)
        {
            // Day numbers start at 1. For example, minute 1530 gives 1530/1440+1 = day 2, 90/60 =
            // 01 hours and 30 minutes, so "Day 2, 01:30".
            long day = minute / 1440 + 1;
            int hh = (int)(minute % 1440 / 60);
            int mm = (int)(minute % 60);
            return string.Format("Day {0}, {1:00}:{2:00}", day, hh, mm);
        }

        public double UnitPower(string unitId)
        {
            var d = UnitDef(unitId);
            // Power is attack weighted 0.6 plus defence weighted 0.4, times health. For example,
            // 10 attack, 5 defence and 100 health give (6+2)*100 = 800. An unknown unit counts as
            // 1.
            return d != null ? (d.Attack * 0.6 + d.Defense * 0.4) * d.Health : 1;
        }

        /// <summary>Heroes are elite: their equipment stats, scaled up and by their health,
        /// make their strength. Heroes who cannot fight count for nothing.</summary>
        public double HeroPower(Hero? h)
        {
            // A missing hero and one who cannot fight both count as zero.
            if (h == null || !h.CanFight) return 0;
            var e = HeroEquipmentStats(h, null);
            // Equipment stats give the same weighted score as a unit, times 1.5, times the hero's
            // own health. So a hero with unit-equal stats at health 1.0 counts as 1.5 units.
            return (e.Attack * 0.6 + e.Defense * 0.4) * e.Health * 1.5 * h.Health;
        }

        /// <summary>A party's strength: its healthy troops and its heroes.</summary>
        public double PartyStrength(Party p)
        {
            double s = 0;
            // Only healthy troops count toward strength. Heroes whose ids no longer resolve add
            // zero through HeroPower.
            foreach (var st in p.Troops.Stacks) s += st.Healthy * UnitPower(st.UnitId);
            foreach (var h in p.Troops.Heroes) s += HeroPower(State.Heroes.Get(h));
            return s;
        }

        public int PartyCombatants(Party p) =>
            p.Troops.TotalHealthy + p.Troops.Heroes.Count(h => State.Heroes.Get(h)?.CanFight == true);

        /// <summary>Troop limit of a party; AI lord parties use their own limit.</summary>
        public int PartySizeLimit(Party p)
        {
            // The law factor scales the computed base limit, while the weekly perk bonus is added
            // after rounding and is not scaled.
            double law = LawPartySizeFactor(p);
            int weekly = (int)Math.Round(PartyPerk(p, PerkEffect.PartySize));
            if (IsAiLordParty(p)) return (int)Math.Round(AiLordPartySizeLimit(p) * law) + weekly;
            var clan = State.Clans.Get(p.ClanId);
            var leader = State.Heroes.Get(p.LeaderHeroId);
            // Renown counts in whole hundreds-worth of PartySizePerRenown100, truncated. For
            // example, renown 250 with a rule value of 10 gives 25. Leadership adds one slot per 5
            // skill, so 47 adds 9.
            int renownPart = (int)((clan?.Renown ?? 0) / 100.0 * Rules.PartySizePerRenown100);
            int skillPart = leader != null ? leader.Skill("leadership") / 5 : 0;
            // For example, base 20 + 25 + 9 at law factor 1.0 gives 54, plus any weekly perk. A
            // missing clan or leader adds nothing.
            return (int)Math.Round((Rules.PartyBaseSize + renownPart + skillPart) * law) + weekly;
        }

        public int PrisonerLimit(Party p)
        {
            var leader = State.Heroes.Get(p.LeaderHeroId);
            // Both parts use integer division. Leadership 47 adds 11, and 30 troops add 7. The
            // perk bonus is rounded and then added.
            int skillPart = leader != null ? leader.Skill("leadership") / 4 : 0;
            int sizePart = p.Troops.TotalTroops / 4;
            return Rules.PrisonerBaseLimit + skillPart + sizePart
                   + (int)Math.Round(PartyPerk(p, PerkEffect.PrisonerLimit));
        }

        /// <summary>Everyone who must be fed: troops + heroes + (reduced) prisoners.</summary>
        public double DailyFoodNeed(Party p)
        {
            double need = 0;
            // Each troop eats its unit's FoodUse. An unknown unit eats 1.0.
            foreach (var s in p.Troops.Stacks) need += s.Total * (UnitDef(s.UnitId)?.FoodUse ?? 1.0);
            need += p.Troops.Heroes.Count; // each hero eats one full food ration
            // Prisoners count at PrisonerFoodFactor each, not as full eaters.
            need += p.Prisoners.TotalTroops * Rules.PrisonerFoodFactor;
            double quartermasterSkill = RoleSkill(p, PartyRole.Quartermaster);
            // The reduction is the smaller of VillageTradeProsperity and the quartermaster's skill
            // divided by PoliticalInfluenceLimit. The need is then multiplied by one minus that
            // value.
            double native = System.Math.Min(VillageTradeProsperity, quartermasterSkill / PoliticalInfluenceLimit);
            bool frugal = HasRolePerk(p, PartyRole.Quartermaster, "perk.quartermaster.frugal");
            // All factors multiply together. For example, a need of 100 with FoodPerTroopPerDay 1,
            // native 0.2, the frugal perk and neutral perk and law factors gives 100*0.8*0.9 = 72.
            return need * Rules.FoodPerTroopPerDay * (1.0 - native) * (frugal ? 0.9 : 1.0) *
                   PerkReduction(p, PerkEffect.FoodUse) * LawFoodFactor(p);
        }

        public double DailyWages(Party p)
        {
            double w = 0;
            foreach (var s in p.Troops.Stacks)
                w += s.Total * (UnitDef(s.UnitId)?.DailyWage ?? 0.0);
            // Only active companions of this party's clan who travel in this party draw a wage.
            var paidCompanions = new HashSet<string>();
            foreach (string hid in p.Troops.Heroes)
            {
                if (!paidCompanions.Add(hid)) continue;
                var h = State.Heroes.Get(hid);
                // A companion is paid only if active, attached to this party and of the party's
                // clan. Negative wages are treated as zero.
                if (h != null && h.Occupation == HeroOccupation.Companion && h.State == HeroState.Active
                    && h.PartyId == p.Id && h.ClanId == p.ClanId) w += Math.Max(0, h.DailyWage);
            }
            // The paymaster perk on the quartermaster cuts total wages by 10 percent, and the wage
            // perk reduction then applies on top.
            double wages = HasRolePerk(p, PartyRole.Quartermaster, "perk.quartermaster.paymaster") ? 0.9 : 1.0;
            return w * wages * PerkReduction(p, PerkEffect.Wages);
        }

        /// <summary>
        /// A missing unit costs nothing. A negative cost is clamped to zero before the perk
        /// reduction and rounding.
        /// </summary>
        public long RecruitPrice(Party p, UnitDef? unit) => unit == null ? 0 : Math.Max(0, (long)Math.Round(Math.Max(0, unit.RecruitCost) * PerkReduction(p, PerkEffect.RecruitCost)));
        public long UpgradePrice(Party p, int gold) => Math.Max(0, (long)Math.Round(Math.Max(0, gold) * PerkReduction(p, PerkEffect.UpgradeCost)));
        /// <summary>
        /// The perk value is clamped to the range 0 to 0.5, so the price multiplier stays between
        /// 0.5 and 1. A perk of 0.8 gives 0.5, and a perk of -0.2 gives 1.0.
        /// </summary>
        internal double PerkReduction(Party p, PerkEffect effect) => 1.0 - Math.Max(0.0, Math.Min(0.5, PartyPerk(p, effect)));
        public int RandomInt(string stream, int min, int maxExclusive)
        {
            // The draw comes from the stream with this name in State.Random, which is part of the
            // campaign state.
            return State.Random.Get(stream).Range(min, maxExclusive);
        }
        /// <summary>
        /// These members forward to DailySystem, which holds the economy, logistics, spawning and
        /// captivity logic.
        /// </summary>
        internal bool UsesLogistics(Party p) => DailySystem.UsesLogistics(p);
        public double SettlementDailyTax(Settlement s) => DailySystem.SettlementDailyTax(s);
        public double GarrisonDailyWages(Settlement s) => DailySystem.GarrisonDailyWages(s);
        public double DailyIncome(string clanId) => DailySystem.DailyIncome(clanId);
        public double DailyExpenses(string clanId) => DailySystem.DailyExpenses(clanId);
        public bool ClanCanAffordUpkeep(Clan clan, double extraDaily) =>
            DailySystem.ClanCanAffordUpkeep(clan, extraDaily);
        internal void DailyLogistics() => DailySystem.DailyLogistics();
        internal void DailySettlements() => DailySystem.DailySettlements();
        internal void DailyBanditSpawns() => DailySystem.DailyBanditSpawns();
        public void EnsureOutlawPartySizes() => DailySystem.EnsureOutlawPartySizes();
        internal Party? SpawnBanditParty(Settlement hideout, Clan clan, RandomStream rng) =>
            DailySystem.SpawnBanditParty(hideout, clan, rng);
        internal Party CreateLordParty(Hero h, Settlement home) => DailySystem.CreateLordParty(h, home);
        internal void DailyCaptivity() => DailySystem.DailyCaptivity();
        internal void OnPlayerReleased(string reason) => DailySystem.OnPlayerReleased(reason);
        internal void OnHeroDied(Hero hero) => DailySystem.OnHeroDied(hero);
        /// <summary>
        /// The developer commands forward to DeveloperSystem. The reason methods there return the
        /// text the caller shows for each developer option.
        /// </summary>
        internal void EnsureDeveloperChoice() => DeveloperSystem.EnsureDeveloperChoice();
        public string DeveloperCampaignReason() => DeveloperSystem.DeveloperCampaignReason();
        internal string DeveloperFreeReason() => DeveloperSystem.DeveloperFreeReason();
        public List<Hero> DeveloperHeroes() => DeveloperSystem.DeveloperHeroes();
        public CommandResult DeveloperAddYears(string heroId, int years) => DeveloperSystem.DeveloperAddYears(heroId, years);
        public CommandResult DeveloperAddGold(long amount) => DeveloperSystem.DeveloperAddGold(amount);
        public CommandResult DeveloperSetSkill(string heroId, string skill, int level) => DeveloperSystem.DeveloperSetSkill(heroId, skill, level);
        public CommandResult DeveloperSetAllSkills(string heroId, int level) => DeveloperSystem.DeveloperSetAllSkills(heroId, level);
        public static string SkillName(string skill) => DeveloperSystem.SkillName(skill);
        public CommandResult DeveloperSetHeroLevel(string heroId, int level) => DeveloperSystem.DeveloperSetHeroLevel(heroId, level);
        public CommandResult DeveloperAddFocus(string heroId, int points) => DeveloperSystem.DeveloperAddFocus(heroId, points);
        public CommandResult DeveloperClearFocus(string heroId) => DeveloperSystem.DeveloperClearFocus(heroId);
        public CommandResult DeveloperClearPerks(string heroId) => DeveloperSystem.DeveloperClearPerks(heroId);
        public CommandResult DeveloperAddRenown(double amount) => DeveloperSystem.DeveloperAddRenown(amount);
        public double DeveloperRenownToNextTier() => DeveloperSystem.DeveloperRenownToNextTier();
        public CommandResult DeveloperAddInfluence(double amount) => DeveloperSystem.DeveloperAddInfluence(amount);
        public CommandResult DeveloperHealParty() => DeveloperSystem.DeveloperHealParty();
        public CommandResult DeveloperAddFood(double amount) => DeveloperSystem.DeveloperAddFood(amount);
        public CommandResult DeveloperAddHorse(string breedId) => DeveloperSystem.DeveloperAddHorse(breedId);
        public CommandResult DeveloperRestoreHorse(string horseId) => DeveloperSystem.DeveloperRestoreHorse(horseId);
        public CommandResult DeveloperTrainHorse(string horseId) => DeveloperSystem.DeveloperTrainHorse(horseId);
        public List<UnitDef> DeveloperUnits() => DeveloperSystem.DeveloperUnits();
        public CommandResult DeveloperAddTroops(string unitId, int count) => DeveloperSystem.DeveloperAddTroops(unitId, count);
        public CommandResult DeveloperClearTroops() => DeveloperSystem.DeveloperClearTroops();
        public string DeveloperTimeReason() => DeveloperSystem.DeveloperTimeReason();
        /// <summary>
        /// The skip is bounded by both a minute count and a step limit. DeveloperSkipFinished
        /// reports the minutes actually skipped and the reason the skip stopped.
        /// </summary>
        public DeveloperSkipResult DeveloperSkipTime(int minutes, int maxSteps) => DeveloperSystem.DeveloperSkipTime(minutes, maxSteps);
        public void DeveloperSkipFinished(int minutes, string stopped) => DeveloperSystem.DeveloperSkipFinished(minutes, stopped);
        public static string FormatDuration(int minutes) => DeveloperSystem.FormatDuration(minutes);
        public CommandResult DeveloperTeleport(string settlementId) => DeveloperSystem.DeveloperTeleport(settlementId);
        public List<Kingdom> DeveloperKingdoms() => DeveloperSystem.DeveloperKingdoms();
        public CommandResult DeveloperSetWar(string kingdomId, bool war) => DeveloperSystem.DeveloperSetWar(kingdomId, war);
        public CommandResult DeveloperAddCrime(string settlementId, double amount) => DeveloperSystem.DeveloperAddCrime(settlementId, amount);
        public CommandResult DeveloperRuleKingdom(string kingdomId) => DeveloperSystem.DeveloperRuleKingdom(kingdomId);
        public CommandResult DeveloperCaptureLord() => DeveloperSystem.DeveloperCaptureLord();
        public CommandResult DeveloperJailLord(string settlementId) => DeveloperSystem.DeveloperJailLord(settlementId);
        public List<Clan> DeveloperClans() => DeveloperSystem.DeveloperClans();
        public CommandResult DeveloperAdjustRelation(string clanId, int delta) => DeveloperSystem.DeveloperAdjustRelation(clanId, delta);
    }
}
