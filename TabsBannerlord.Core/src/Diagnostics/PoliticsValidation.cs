/*
 * Validates the politics part of a loaded campaign and returns readable error messages, with an
 * empty list when nothing breaks a rule. Clan influence is checked first, then the check stops
 * early when the politics block is missing or was never initialized. Otherwise it walks realm
 * policies, enacted laws, clan relations and council decisions in turn. Each is compared against
 * the clock, the known kingdoms and clans, and sets of ids already seen. Ballots are then
 * re-weighted to confirm each resolved decision's stored vote totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Diagnostics
{
    /// <summary>Checks saved politics.</summary>
    public static class PoliticsValidation
    {
        /// <summary>
        /// Each broken rule appends one message and checking continues, so a single record can add
        /// several messages.
        /// </summary>
        public static List<string> Check(CampaignState state)
        {
            var errors = new List<string>();
            // Influence must be finite and non-negative; NaN is tested on its own because a NaN
            // compared with < 0 is false and would otherwise pass.
            foreach (var clan in state.Clans)
                if (double.IsNaN(clan.Influence) || double.IsInfinity(clan.Influence) || clan.Influence < 0)
                    errors.Add("politics clan " + clan.Id + " has invalid influence");
            PoliticsState politics = state.Politics;
            // With no politics block, only the clan influence errors are reported.
            if (politics == null)
                return errors;
            if (!politics.Initialized)
            {
                // A never-initialized block must be empty: influence day stays at -1 and the
                // policy, law, decision and relation lists hold nothing, with a null list counting as
                // empty.
                if (politics.LastInfluenceDay != -1 || (politics.Decisions?.Count ?? 0) != 0 ||
                    (politics.KingdomPolicies?.Count ?? 0) != 0 || (politics.Relations?.Count ?? 0) != 0 ||
                    (politics.Laws?.Count ?? 0) != 0)
                    errors.Add("politics was never set up but has data in it");
                // Nothing more is checked here, since the lists were just shown to be empty or
                // null.
                return errors;
            }
            // After initialization the influence day is a real day from 0 up to the current clock
            // day, never in the future.
            if (politics.LastInfluenceDay < 0 || politics.LastInfluenceDay > state.Clock.Day)
                errors.Add("politics has an invalid influence day");

            // Once initialized, every list must exist, unlike the uninitialized case where null
            // counts as empty.
            if (politics.KingdomPolicies == null) errors.Add("politics has no policy list");
            else
            {
                // Holds the kingdoms seen so far, so each kingdom owns at most one policy record;
                // a null id takes the empty-string slot.
                var policyKingdoms = new HashSet<string>(StringComparer.Ordinal);
                foreach (KingdomPolicyState policy in politics.KingdomPolicies)
                {
                    if (policy == null)
                    {
                        errors.Add("politics contains an empty policy"); continue;
                    }
                    if (!state.Kingdoms.Contains(policy.KingdomId) || !policyKingdoms.Add(policy.KingdomId ?? ""))
                        errors.Add("politics has an unknown or duplicate policy kingdom");
                    // Enum.IsDefined rejects integers that are not declared RealmPolicy members,
                    // and the change minute must lie between 0 and the current minute.
                    if (!Enum.IsDefined(typeof(RealmPolicy), policy.Policy) || policy.ChangedMinute < 0 ||
                        policy.ChangedMinute > state.Clock.Minute)
                        errors.Add("politics policy has a bad rule or date");
                }
            }
            if (politics.Laws == null) errors.Add("politics has no kingdom policy list");
            else
            {
                // Keys join the kingdom id and the law name with a newline, e.g. "k1\nX", so one
                // kingdom can hold a law at most once while different kingdoms may share it.
                var policySlots = new HashSet<string>(StringComparer.Ordinal);
                foreach (KingdomLawState law in politics.Laws)
                {
                    if (law == null)
                    {
                        errors.Add("politics contains an empty kingdom policy"); continue;
                    }
                    // None is not accepted as an enacted law; because || short-circuits, a record
                    // with an unknown kingdom or law never adds its key, so the exclusion pass
                    // below cannot match it.
                    if (!state.Kingdoms.Contains(law.KingdomId) || law.Law == KingdomLaw.None ||
                        !Enum.IsDefined(typeof(KingdomLaw), law.Law) ||
                        !policySlots.Add(law.KingdomId + "\n" + law.Law))
                        errors.Add("politics has an unknown or duplicate kingdom policy");
                    if (law.EnactedMinute < 0 || law.EnactedMinute > state.Clock.Minute)
                        errors.Add("politics kingdom policy has a bad date");
                }
                // This second pass runs only after every key is in policySlots, so an exclusion is
                // found whichever of the two laws comes first in the list; two laws that each
                // exclude the other add two messages.
                foreach (KingdomLawState law in politics.Laws.Where((l) => l != null))
                {
                    // A law with no definition, or one that excludes nothing, is skipped here.
                    KingdomLawDef definition = KingdomLaws.Get(law.Law);
                    if (definition != null && definition.Excludes != KingdomLaw.None &&
                        policySlots.Contains(law.KingdomId + "\n" + definition.Excludes))
                        errors.Add("politics has policies in force that rule each other out");
                }
            }
            if (politics.Relations == null) errors.Add("politics has no clan relation list");
            else
            {
                // Holds "A\nB" keys so each clan pair appears once.
                var pairs = new HashSet<string>(StringComparer.Ordinal);
                foreach (ClanRelationState relation in politics.Relations)
                {
                    if (relation == null)
                    {
                        errors.Add("politics contains an empty clan relation"); continue;
                    }
                    // A must sort strictly before B by ordinal comparison, which rejects a clan
                    // paired with itself and the reversed copy of a pair; bandit clans may not
                    // hold relations.
                    if (!state.Clans.Contains(relation.A) || !state.Clans.Contains(relation.B) ||
                        string.CompareOrdinal(relation.A, relation.B) >= 0 ||
                        state.Clans.Get(relation.A)?.IsBandit == true ||
                        state.Clans.Get(relation.B)?.IsBandit == true)
                        errors.Add("politics clan relation has bad clan ids");
                    // The key is added even when the ids failed above, so a bad pair can also be
                    // reported as a duplicate.
                    if (!pairs.Add(relation.A + "\n" + relation.B))
                        errors.Add("politics has duplicate clan relations");
                    // Values span -100 to 100 inclusive, and -1 is the only negative gift day
                    // accepted.
                    if (relation.Value < -100 ||
                        relation.Value > 100 ||
                        relation.LastGiftDay < -1 || relation.LastGiftDay > state.Clock.Day)
                        errors.Add("politics clan relation has invalid value or gift day");
                }
            }

            // Every remaining rule reads decisions, so a missing list ends the check.
            if (politics.Decisions == null)
            {
                errors.Add("politics has no decision list");
                return errors;
            }
            // Shared across all decisions: ids must be unique, each kingdom may hold at most one
            // Voting council, and each source siege id may feed only one decision.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var liveCouncils = new HashSet<string>(StringComparer.Ordinal);
            var namedFiefs = new HashSet<string>(StringComparer.Ordinal);
            int resolvedCount = 0;
            foreach (KingdomDecision decision in politics.Decisions)
            {
                if (decision == null)
                {
                    errors.Add("politics contains an empty decision");
                    continue;
                }
                string where = "council decision " + decision.Id;
                // Resolved and Cancelled both count toward the history cap checked after the loop.
                bool concluded = decision.Status == KingdomDecisionStatus.Resolved ||
                    decision.Status == KingdomDecisionStatus.Cancelled;
                if (concluded) resolvedCount++;
                if (string.IsNullOrEmpty(decision.Id) || !ids.Add(decision.Id))
                    errors.Add(where + " has a duplicate or missing id");
                if (!Enum.IsDefined(typeof(KingdomDecisionKind), decision.Kind) ||
                    !Enum.IsDefined(typeof(KingdomDecisionStatus), decision.Status) ||
                    !Enum.IsDefined(typeof(RealmPolicy), decision.Policy) ||
                    !Enum.IsDefined(typeof(KingdomLaw), decision.Law))
                    errors.Add(where + " has an unknown kind, status or policy");
                // Law proposals need a real law and leave Policy at Balanced; every other kind
                // must carry no law and no Repeal flag.
                if (decision.Kind == KingdomDecisionKind.Law
                        ? decision.Law == KingdomLaw.None || decision.Policy != RealmPolicy.Balanced
                        : decision.Law != KingdomLaw.None || decision.Repeal)
                    errors.Add(where + " terms don't match its kind");
                if (!state.Kingdoms.Contains(decision.KingdomId) || !state.Clans.Contains(decision.ProposerClanId) ||
                    !state.Clans.Contains(decision.RulerClanId))
                    errors.Add(where + " has an unknown realm or clan");
                if (decision.CreatedMinute < 0 || decision.CreatedMinute > state.Clock.Minute)
                    errors.Add(where + " has a bad creation date");
                // OpenedMinute -1 marks a proposal whose voting has not begun; the window, Queued
                // and electorate rules below branch on this.
                bool openStarted = decision.OpenedMinute != -1;
                if (decision.Kind == KingdomDecisionKind.FiefGrant)
                {
                    // Fief grants need a town or castle plus known owner and recipient clans;
                    // every other kind must leave those three fields and the source siege empty.
                    Settlement settlement = state.Settlements.Get(decision.SettlementId);
                    if (settlement == null || (settlement.Type != SettlementType.Town &&
                            settlement.Type != SettlementType.Castle) ||
                        !state.Clans.Contains(decision.OwnerClanId) || !state.Clans.Contains(decision.RecipientClanId))
                        errors.Add(where + " has an unknown fief, owner or recipient");
                }
                else if (!string.IsNullOrEmpty(decision.SettlementId) || !string.IsNullOrEmpty(decision.OwnerClanId) ||
                    !string.IsNullOrEmpty(decision.RecipientClanId) || !string.IsNullOrEmpty(decision.SourceSiegeId))
                    errors.Add(where + " carries fief data in a non-fief proposal");
                if (decision.Kind == KingdomDecisionKind.ClanExpulsion)
                {
                    // Only the ruler may propose an expulsion, so proposer and ruler ids must
                    // match, and the target must be a known non-bandit clan other than both.
                    if (!state.Clans.Contains(decision.TargetClanId) ||
                        state.Clans.Get(decision.TargetClanId)?.IsBandit == true ||
                        decision.TargetClanId == decision.RulerClanId || decision.TargetClanId == decision.ProposerClanId ||
                        decision.ProposerClanId != decision.RulerClanId || decision.Policy != RealmPolicy.Balanced)
                        errors.Add(where + " has a bad expulsion target or proposer");
                }
                else if (!string.IsNullOrEmpty(decision.TargetClanId))
                    errors.Add(where + " carries an expulsion target in another proposal");
                if (decision.Kind == KingdomDecisionKind.DeclareWar || decision.Kind == KingdomDecisionKind.MakePeace)
                {
                    // Peace proposals carry a fixed payment of 1000 and war proposals 0; any other
                    // stored amount is rejected.
                    long terms = decision.Kind == KingdomDecisionKind.MakePeace
                        ? 1000L : 0;
                    if (!state.Kingdoms.Contains(decision.TargetKingdomId) ||
                        decision.TargetKingdomId == decision.KingdomId ||
                        !state.Clans.Contains(decision.TargetRulerClanId) ||
                        state.Clans.Get(decision.TargetRulerClanId)?.IsBandit == true ||
                        decision.TargetRulerClanId == decision.RulerClanId || decision.Policy != RealmPolicy.Balanced)
                        errors.Add(where + " has a bad diplomatic target or ruler");
                    if (decision.TreatyPayment != terms)
                        errors.Add(where + " has an invalid treaty payment");
                    // The stance time is -1 or a minute no later than creation, and for peace it
                    // must be a real minute: e.g. -1 passes for war but fails for peace. Here &&
                    // binds before ||.
                    if (decision.TargetStanceSinceMinute < -1 ||
                        decision.TargetStanceSinceMinute > decision.CreatedMinute ||
                        decision.Kind == KingdomDecisionKind.MakePeace &&
                            decision.TargetStanceSinceMinute < 0)
                        errors.Add(where + " has a bad diplomatic stance date");
                }
                else if (!string.IsNullOrEmpty(decision.TargetKingdomId) ||
                    !string.IsNullOrEmpty(decision.TargetRulerClanId) || decision.TreatyPayment != 0 ||
                    decision.TargetStanceSinceMinute != -1)
                    errors.Add(where + " has diplomatic terms on a non-diplomatic proposal");
                // Only non-empty source siege ids are tracked, so proposals without one never
                // collide.
                if (!string.IsNullOrEmpty(decision.SourceSiegeId) && !namedFiefs.Add(decision.SourceSiegeId))
                    errors.Add(where + " queues the same capture twice");
                // An unopened proposal has no close time, electorate or ballots, and is neither
                // Voting nor Resolved. Once opened, voting starts between creation and now and
                // closes at most 2880 minutes later, e.g. opened at 5000 allows a close from 5000
                // to 7880. The long.MaxValue - 2880 bound keeps OpenedMinute + 2880 from
                // overflowing in the last comparison.
                if (!openStarted)
                {
                    if (decision.ClosesMinute != -1 ||
                        decision.Status == KingdomDecisionStatus.Voting ||
                        decision.Status == KingdomDecisionStatus.Resolved ||
                        (decision.EligibleClanIds?.Count ?? 0) != 0 ||
                        (decision.Ballots?.Count ?? 0) != 0)
                        errors.Add(where + " has votes before it opened");
                }
                else if (decision.OpenedMinute < decision.CreatedMinute ||
                    decision.OpenedMinute > state.Clock.Minute || decision.OpenedMinute > long.MaxValue - 2880 ||
                    decision.ClosesMinute < decision.OpenedMinute || decision.ClosesMinute > decision.OpenedMinute + 2880)
                    errors.Add(where + " has an invalid voting window");
                // Ruler elections need two distinct known claimants and a neutral policy and law;
                // only elections may carry claimants or the Abdication flag.
                if (decision.Kind == KingdomDecisionKind.RulerElection)
                {
                    if (!state.Clans.Contains(decision.CandidateClanId) ||
                        !state.Clans.Contains(decision.RivalClanId) ||
                        decision.CandidateClanId == decision.RivalClanId ||
                        decision.Policy != RealmPolicy.Balanced || decision.Law != KingdomLaw.None)
                        errors.Add(where + " has invalid claimants");
                }
                else if (!string.IsNullOrEmpty(decision.CandidateClanId) ||
                    !string.IsNullOrEmpty(decision.RivalClanId) || decision.Abdication)
                    errors.Add(where + " carries claimants in another proposal");
                // Queued is accepted only for unopened ruler elections or unopened fief grants
                // that name a source siege, e.g. a Queued fief grant without one is rejected.
                if (decision.Status == KingdomDecisionStatus.Queued &&
                    (openStarted || (decision.Kind != KingdomDecisionKind.RulerElection &&
                        (decision.Kind != KingdomDecisionKind.FiefGrant ||
                            string.IsNullOrEmpty(decision.SourceSiegeId)))))
                    errors.Add(where + " isn't a queued capture");
                // At most one Voting council per kingdom; a null kingdom id takes the empty-string
                // slot.
                if (decision.Status == KingdomDecisionStatus.Voting && !liveCouncils.Add(decision.KingdomId ?? ""))
                    errors.Add(where + " duplicates a live council in its kingdom");
                // A concluded proposal resolves no earlier than its creation, its opening and,
                // when Resolved, its close time, and no later than now. A Cancelled one cannot
                // have passed, and one that has not concluded carries no resolution minute, pass
                // flag or result text.
                if (concluded)
                {
                    if (decision.ResolvedMinute < decision.CreatedMinute ||
                        decision.ResolvedMinute > state.Clock.Minute ||
                        (openStarted && decision.ResolvedMinute < decision.OpenedMinute) ||
                        (decision.Status == KingdomDecisionStatus.Resolved &&
                            decision.ResolvedMinute < decision.ClosesMinute))
                        errors.Add(where + " has a bad resolution date");
                    if (decision.Status == KingdomDecisionStatus.Cancelled && decision.Passed)
                        errors.Add(where + " passes a cancelled proposal");
                }
                else if (decision.ResolvedMinute != -1 ||
                    decision.Passed || !string.IsNullOrEmpty(decision.Result))
                    errors.Add(where + " has a result before resolution");
                // Electors must be known, non-bandit and unique; the set stays empty when the list
                // is null, so the ballot checks below then reject every ballot.
                var eligible = new HashSet<string>(StringComparer.Ordinal);
                if (decision.EligibleClanIds == null) errors.Add(where + " has no electorate list");
                else foreach (string clanId in decision.EligibleClanIds)
                    {
                        if (!state.Clans.Contains(clanId) || state.Clans.Get(clanId)?.IsBandit == true || !eligible.Add(clanId ?? ""))
                            errors.Add(where + " has an unknown or duplicate elector");
                    }
                // An opened vote needs at least one elector.
                if (openStarted && eligible.Count == 0)
                    errors.Add(where + " opened without an electorate");
                var voters = new HashSet<string>(StringComparer.Ordinal);
                if (decision.Ballots == null) errors.Add(where + " has no ballot list");
                else foreach (CouncilBallot ballot in decision.Ballots)
                    {
                        if (ballot == null) { errors.Add(where + " contains an empty ballot"); continue; }
                        // A ballot counts only from a listed elector, and only once per clan.
                        if (!eligible.Contains(ballot.ClanId ?? "") || !voters.Add(ballot.ClanId ?? ""))
                            errors.Add(where + " has a duplicate ballot or one from a clan that can't vote");
                        // Influence spent on a ballot is 0, 10 or 30.
                        if (ballot.InfluenceSpent != 0 && ballot.InfluenceSpent != 10 &&
                            ballot.InfluenceSpent != 30)
                            errors.Add(where + " has an invalid influence commitment");
                    }
                if (decision.FinalSupportWeight < 0 || decision.FinalOppositionWeight < 0)
                    errors.Add(where + " has negative vote totals");
                // Only Resolved proposals may carry final vote weights.
                if (decision.Status != KingdomDecisionStatus.Resolved)
                {
                    if (decision.FinalSupportWeight != 0 || decision.FinalOppositionWeight != 0)
                        errors.Add(where + " has vote totals but no result");
                }
                else
                {
                    // Recomputes the highest possible weights from valid ballots: each weighs 1
                    // plus a tenth of its influence, doubled for the ruler clan. E.g. the ruler
                    // spending 30 weighs (1 + 3) * 2 = 8, and another clan spending 10 weighs 2.
                    long support = 0, oppose = 0;
                    foreach (CouncilBallot ballot in decision.Ballots ?? new List<CouncilBallot>())
                        if (ballot != null && (ballot.InfluenceSpent == 0 || ballot.InfluenceSpent == 10 ||
                            ballot.InfluenceSpent == 30))
                        {
                            int weight = (1 + ballot.InfluenceSpent / 10) *
                                (ballot.ClanId == decision.RulerClanId ? 2 : 1);
                            if (ballot.Support) support += weight;
                            else oppose += weight;
                        }
                    // Stored totals may be below the recomputed ones but not above, and Passed
                    // must equal support strictly exceeding opposition, so a tie must not pass.
                    if (decision.FinalSupportWeight > support || decision.FinalOppositionWeight > oppose ||
                        decision.Passed != decision.FinalSupportWeight > decision.FinalOppositionWeight)
                        errors.Add(where + " vote totals don't match its ballots or result");
                }
            }
            // At most 24 concluded decisions may remain in the saved list.
            if (resolvedCount > 24)
                errors.Add("politics contains too much resolved council history");
            return errors;
        }
    }
}
