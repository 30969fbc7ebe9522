/*
 * Plain data types for reinforcement handling: a tuning config built from campaign rules and a
 * troop budget, entry zone state, scheduled arrival batches, per-combatant spawn requests, a
 * per-side status snapshot and a battle outcome record. The only logic is the FromRules factory;
 * everything else is public fields with defaults.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Content;

namespace TabsBannerlord.Core.Battle
{
    public sealed class ReinforcementConfig
    {
        /// <summary>
        /// Defaults apply only when the config is built with new instead of FromRules.
        /// </summary>
        public int Budget = 120;
        public double MinSideShare = 0.30;
        public double IntervalSeconds = 8;
        public double CountdownSeconds = 3;
        public int MinBatch = 6;
        public int MaxSpawnPerFrame = 4;
        public double WorkloadBudget = 192;
        public double EntryBlockedTimeoutSeconds = 30;
        public double QueueAgingSeconds = 20;

        /// <summary>
        /// Copies rule values one to one except WorkloadBudget, which scales with the budget: a
        /// budget of 120 with factor 1.6 gives 192, the same as the field default.
        /// </summary>
        public static ReinforcementConfig FromRules(CampaignRules r, int budget)
        {
            return new ReinforcementConfig
            {
                Budget = budget,
                MinSideShare = r.MinSideShare,
                IntervalSeconds = r.ReinforcementIntervalSeconds,
                CountdownSeconds = r.ArrivalCountdownSeconds,
                MinBatch = r.MinReinforcementBatch,
                MaxSpawnPerFrame = r.MaxSpawnPerFrame,
                WorkloadBudget = budget * r.WorkloadBudgetFactor,
                EntryBlockedTimeoutSeconds = r.EntryBlockedTimeoutSeconds,
                QueueAgingSeconds = r.QueueAgingSeconds
            };
        }
    }

    public sealed class EntryZoneState
    {
        /// <summary>
        /// String fields default to empty rather than null, so instances built without initialisers
        /// still hold non-null strings.
        /// </summary>
        public string Id = "";
        public BattleSide Side;
        public string Direction = "";
        public bool Blocked;
    }

    public sealed class ScheduledArrival
    {
        public int Id;
        public BattleSide Side;
        public double ScheduledAt;
        public double ArriveAt;
        public bool Dispatched;
        /// <summary>
        /// Starts as an empty list, so a new arrival never has a null Combatants.
        /// </summary>
        public List<int> Combatants = new List<int>();
        public string ZoneId = "";
    }

    public sealed class SpawnRequest
    {
        public int ArrivalId;
        public int CombatantId;
        public BattleSide Side;
        public bool Initial;
        public string ZoneId = "";
    }

    public sealed class SideStatus
    {
        public BattleSide Side;
        public int Active;
        public int Temporary;
        public int Incoming;
        public int Reserve;
        public int Resolved;
        public int Withdrawn;
        public int Quota;
        public DelayReason Delay;
        public double? NextArrivalIn;
        public bool Retreating;
        /// <summary>
        /// The ordinal comparer orders keys by character code regardless of culture, so "B" sorts
        /// before "a".
        /// </summary>
        public SortedDictionary<string, int> NextCandidate =
            new SortedDictionary<string, int>(StringComparer.Ordinal);
    }

    public sealed class BattleEvaluation
    {
        public bool Finished;
        public WinnerSide Winner;
        public BattleEndKind EndKind;
        public BattleSide LosingSide;
        public bool EntryProblem;
        public BattleSide EntryProblemSide;
    }
}
