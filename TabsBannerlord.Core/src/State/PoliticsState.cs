/*
 * Kingdom politics state: per-kingdom policies and laws, pairwise clan relation values, council
 * decisions with their clan ballots, and the next day each key may propose a law. Days and minutes
 * that have not happened yet start at -1.
 */
using System;

using System.Collections.Generic;
using TabsBannerlord.Core.Content;

namespace TabsBannerlord.Core.State
{
    public sealed class PoliticsState
    {
        public bool Initialized;
        public long LastInfluenceDay = -1;
        public List<KingdomPolicyState> KingdomPolicies = new List<KingdomPolicyState>();
        /// <summary>
        /// Each record holds one relation value between the two clan ids A and B.
        /// </summary>
        public List<ClanRelationState> Relations = new List<ClanRelationState>();
        public List<KingdomDecision> Decisions = new List<KingdomDecision>();
        public List<KingdomLawState> Laws = new List<KingdomLawState>();
        /// <summary>
        /// Maps a string key to a day number, in ordinal key order.
        /// </summary>
        public SortedDictionary<string, long> NextLawProposalDay =
            new SortedDictionary<string, long>(StringComparer.Ordinal);
    }

    public sealed class KingdomLawState
    {
        public string KingdomId = "";
        public KingdomLaw Law;
        public long EnactedMinute;
    }

    public sealed class KingdomPolicyState
    {
        public string KingdomId = "";
        public RealmPolicy Policy;
        public long ChangedMinute;
    }

    public sealed class ClanRelationState
    {
        public string A = "";
        public string B = "";
        public int Value;
        public long LastGiftDay = -1;
    }

    public sealed class CouncilBallot
    {
        public string ClanId = "";
        public bool Support;
        /// <summary>
        /// Each ballot records one clan's support or opposition and the influence it spent.
        /// </summary>
        public int InfluenceSpent;
    }

    public sealed class KingdomDecision
    {
        public string Id = "";
        public string KingdomId = "";
        public KingdomDecisionKind Kind;
        public string ProposerClanId = "";
        public string RulerClanId = "";
        public string SettlementId = "";
        public string OwnerClanId = "";
        public string RecipientClanId = "";
        public string SourceSiegeId = "";
        public long TreatyPayment;
        public RealmPolicy Policy;
        public KingdomLaw Law;
        public bool Repeal;
        public bool Abdication;
        public string TargetClanId = "";
        public string TargetKingdomId = "";
        public string TargetRulerClanId = "";
        /// <summary>
        /// This and OpenedMinute, ClosesMinute and ResolvedMinute stay at -1 until set.
        /// </summary>
        public long TargetStanceSinceMinute = -1;
        public string CandidateClanId = "";
        public string RivalClanId = "";
        public List<string> EligibleClanIds = new List<string>();
        public List<CouncilBallot> Ballots = new List<CouncilBallot>();
        public long CreatedMinute;
        public long OpenedMinute = -1;
        public long ClosesMinute = -1;
        public long ResolvedMinute = -1;
        public KingdomDecisionStatus Status;
        public string Result = "";
        public bool Passed;
        /// <summary>
        /// The final support and opposition weights sit alongside Passed and Result once the
        /// decision is resolved.
        /// </summary>
        public int FinalSupportWeight;
        public int FinalOppositionWeight;
    }
}
