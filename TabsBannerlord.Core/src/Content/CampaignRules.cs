namespace TabsBannerlord.Core.Content
{
    /// <summary>
    /// The balancing numbers for the whole campaign simulation, kept as plain data.
    /// </summary>
    public sealed class CampaignRules
    {
        // ---- time ----
        public bool HeroesCanDie;
        /// <summary>Length of one discrete campaign step, in in-game minutes.</summary>
        public int StepMinutes = 10;
        /// <summary>
        /// How many in-game hours pass in one real second at the slowest
        /// non-paused speed.
        /// </summary>
        public double NormalHoursPerSecond = 1.0;
        /// <summary>
        /// Fast and captive rates share the unit of NormalHoursPerSecond: at 4.0, one real second
        /// advances four in-game hours.
        /// </summary>
        public double FastHoursPerSecond = 4.0;
        /// <summary>
        /// Captivity runs at 24 hours a second, one in-game day per real second.
        /// </summary>
        public double CaptiveHoursPerSecond = 24.0;
        /// <summary>Upper bound on simulation steps executed per rendered frame.</summary>
        public int MaxStepsPerFrame = 48;
        /// <summary>
        /// Simulation backlog above this many in-game hours is folded into a
        /// single jump, so that time acceleration can never build a spiral.
        /// </summary>
        public double MaxBacklogHours = 6.0;

        // ---- movement ----
        /// <summary>Base overland speed unit: about five map units per in-game day.</summary>
        public double BaseSpeed = 5.0;
        /// <summary>
        /// Final speed is clamped between MinSpeed and MaxSpeed after all bonuses and penalties.
        /// </summary>
        public double MinSpeed = 1.0;
        public double MaxSpeed = 9.0;
        public double SmallPartyBonus = 0.06;         // + up to 6% for tiny parties
        public double SizePenaltyMax = 0.30;          // − up to 30% for very large parties
        /// <summary>
        /// Half of SizePenaltyMax, a 15% slowdown, is reached at a party size of 60.
        /// </summary>
        public double SizePenaltyHalfSize = 60.0;     // penalty reaches half of max here
        /// <summary>
        /// With slowest pace 3, mean 4 and spread 1.5, pace is 3 + 1.5 × 1 = 4.5.
        /// </summary>
        public double TroopPaceSpread = 1.5;          // pace = slowest troops + this * (mean - slowest)
        public double WoundedPenaltyMax = 0.25;
        public double PrisonerPenaltyMax = 0.20;
        public double MountedBonusMax = 0.25;
        public double StarvingPenalty = 0.25;
        public double LowMoralePenalty = 0.15;

        // ---- perception ----
        public double ContactRadius = 0.60;           // extra meet radius added to both sight radii
        /// <summary>
        /// Smaller than ContactRadius, so parties meet before they count as inside.
        /// </summary>
        public double SettlementEnterRadius = 0.35;   // units at which a party is "inside" a settlement
        public double BaseSightRange = 7.0;
        public double SightingExpiryHours = 24.0;
        /// <summary>
        /// Contact persists three in-game hours after sight is lost.
        /// </summary>
        public double DisengageHours = 3.0;           // how long contact survives after losing line of sight
        public double RepathDistance = 1.0;           // re-plan tracking when the goal moved this far
        public double JoinBattleRadius = 3.0;         // automatic join looks this far for a battle

        // ---- logistics ----
        public double FoodPerTroopPerDay = 0.05;
        /// <summary>
        /// Prisoners eat half a troop's ration: 20 prisoners need 20 × 0.05 × 0.5 = 0.5 food a day.
        /// </summary>
        public double PrisonerFoodFactor = 0.5;
        public double FoodPrice = 12.0;                // per unit of food
        public int StarvationGraceDays = 2;
        /// <summary>
        /// With 100 troops and one missing day of food, 4 desert that day.
        /// </summary>
        public double StarvationDesertionRate = 0.04;  // daily share of troops gone per missing day of food
        public int UnpaidGraceDays = 2;
        public double UnpaidDesertionRate = 0.05;
        public double DailyHealFraction = 0.12;       // wounded mend at this daily rate in the open
        /// <summary>
        /// Healing inside a settlement doubles the open-field rate to 24% a day.
        /// </summary>
        public double SettlementHealMultiplier = 2.0;
        public double HeroDailyHeal = 0.12;
        public double BaseMorale = 50.0;
        public double MoraleDriftPerDay = 4.0;        // drift toward the composition/supply target
        public double RecruitRefillChancePerDay = 0.35;

        // ---- settlements ----
        public double VillageDailyTax = 14.0;
        public double TownDailyTax = 60.0;
        public double CastleDailyTax = 30.0;
        /// <summary>
        /// A fief pays 40% of garrison wages; the remaining 60% stays with the party.
        /// </summary>
        public double GarrisonWageFactor = 0.4;       // share of a party's wages a fief covers for garrisoned troops

        // ---- encounters ----
        public double RansomPerTier = 25.0;

        // ---- strength limits ----
        public int PartyBaseSize = 30;
        /// <summary>
        /// Party size limit adds 5 per 100 renown: 400 renown gives 30 + 20 = 50.
        /// </summary>
        public int PartySizePerRenown100 = 5;
        public int PrisonerBaseLimit = 10;
        public int CompanionBaseLimit = 3;
        public int CompanionMaxLimit = 8;

        // ---- bandits ----
        public int MaxBanditsPerHideout = 3;
        public double BanditSpawnChancePerDay = 0.5;
        public int BanditPartyMinSize = 8;
        public int BanditPartyMaxSize = 28;

        // ---- AI ----
        public double AiThinkIntervalHours = 1.0;
        public double EngageStrengthRatio = 1.2;       // own strength ratio needed before attacking
        /// <summary>
        /// Engage and flee ratios leave a band from 0.8 to 1.2 where a party neither attacks nor
        /// runs.
        /// </summary>
        public double FleeStrengthRatio = 0.8;
        public int LordRecruitThreshold = 12;          // below this, a passing lord fills up
        public int LordEmergencyLevy = 6;               // leader's personal levy only
        public double PatrolRadius = 10.0;

        // ---- render budget ----
        /// <summary>Soft cap on simultaneously materialised agents.</summary>
        public int ActiveUnitBudget = 120;
        /// <summary>Neither side of a materialised encounter may drop below this share.</summary>
        public double MinSideShare = 0.3;
        public double ReinforcementIntervalSeconds = 8.0;
        /// <summary>How long a reinforcement carries the banner behind the hill before
        /// it is deployed.</summary>
        public double ArrivalCountdownSeconds = 3.0;
        public int MinReinforcementBatch = 6;
        public int MaxSpawnPerFrame = 4;
        /// <summary>Materialisation stops adding when the engine schedules this
        /// many times more units than the site budget — enough to keep one
        /// melee target engaged without building an unbounded pile on the
        /// spawn tile.</summary>
        public double WorkloadBudgetFactor = 1.6;
        /// <summary>How long a materialised unit may sit where the engine has no
        /// work for it — the interior door, or behind a friend's formation —
        /// before it is retired.</summary>
        public double EntryBlockedTimeoutSeconds = 30.0;
        /// <summary>How long a unit may wait for a spawn slot before it is
        /// spawned even over the per-frame cap. Without this, a band spawning
        /// through the gate — which already serialises its own arrivals —
        /// could wait for slots the rest of a crowded battle keeps taking.</summary>
        public double QueueAgingSeconds = 20.0;
        /// <summary>Chance that a vanquished hero is only wounded. The rest die.</summary>
        public double BaseWoundSurvival = 0.55;
        /// <summary>XP from the reserves is discounted: their troops did not do the fighting.</summary>
        public double ReserveXpFactor = 0.25;

        // ---- rewards ----
        public double XpPerEnemyTier = 12.0;
        public double LootPerEnemyTier = 6.0;
        public double RenownPerEnemyTier = 0.4;
        /// <summary>
        /// Caps auto-resolve so a stalemate cannot loop forever.
        /// </summary>
        public int AutoResolveMaxRounds = 400;

        // ---- captivity ----
        public double EscapeChancePerDay = 0.06;
        /// <summary>
        /// Escape chance grows daily: 6% on day one, 9% on day two, 12% on day three.
        /// </summary>
        public double EscapeChanceGrowthPerDay = 0.03;
        public int BanditMaxCaptivityDays = 4;
        public int LordMaxCaptivityDays = 12;
        public double PrisonerRecruitmentBaseDays = 2.0;
        public double PrisonerRecruitmentMoraleCost = 2.0;
        public double PrisonerRecruitmentMinMorale = 20.0;
        public int DungeonPrisonerLimit = 100;

        /// <summary>A copy to change; every member is a plain value.</summary>
        public CampaignRules Copy() => (CampaignRules)MemberwiseClone();
    }
}
