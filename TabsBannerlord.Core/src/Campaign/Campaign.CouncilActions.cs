/*
 * Runs a kingdom council in which clans propose realm policies, fief grants and clan expulsions,
 * and weighted votes decide them. Each public command first calls its matching Reason method,
 * which returns an empty string when the command would succeed or a message for the player;
 * proposals then spend influence, add a decision and open its two-day vote at once. DailyCouncil
 * drives everything else in a fixed order: it cancels decisions whose premise went stale, lets NPC
 * clans vote and resolves due votes, opens queued decisions one per kingdom, and trims history to
 * the 24 newest finished decisions. Decisions live in State.Politics.Decisions and move from
 * Queued to Voting to Resolved or Cancelled. Law, election and diplomacy decisions share this
 * flow, but their preferences, staleness checks and effects are delegated to the host Campaign
 * through C.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    // The kingdom council: proposals, votes and their resolution.
    //
    // The UI asks why a command would fail, then issues it, and the Core
    // decides. Open votes are resolved, and queued ones opened, once a day.

    internal sealed class CouncilSystem
    {
        /// <summary>
        /// The host campaign; state, rulers, council membership, relations and notifications are
        /// all reached through it.
        /// </summary>
        private readonly Campaign C;

        internal CouncilSystem(Campaign host)
        {
            C = host;
        }


        /// <summary>The facade to read and to write.</summary>
        private CampaignState State { get { return C.State; } }
        /// <summary>
        /// Reads the host's re-entrancy flag; DailyCouncil sets it on C directly and clears it in a
        /// finally block, so a call made while one is running returns at once.
        /// </summary>
        private bool _processingCouncil { get { return C._processingCouncil; } }
        /// <summary>
        /// Queued and Voting count as live; Resolved and Cancelled are terminal. Live decisions
        /// block new proposals in their kingdom and are skipped by PruneCouncilHistory.
        /// </summary>
        internal static bool CouncilIsLive(KingdomDecision decision) => decision != null && (decision.Status == KingdomDecisionStatus.Queued || decision.Status == KingdomDecisionStatus.Voting);

        /// <summary>
        /// Membership test used throughout for proposers, owners, recipients and rulers; true only
        /// when the clan appears in C.CouncilMembers for that kingdom.
        /// </summary>
        internal bool CouncilMember(string kingdomId, string clanId)
            => C.CouncilMembers(kingdomId).Any(clan => clan.Id == clanId);

        /// <summary>
        /// Shared gate for all three player proposals; it returns the first failing reason or an
        /// empty string. The checks run from the player's own eligibility, through council state, a
        /// living ruler, a free council slot and a representable deadline, to affordable influence.
        /// </summary>
        internal string NewCouncilProposalReason()
        {
            string gate = C.PlayerCouncilReason();
            if (gate.Length > 0) return gate;
            if (State.Politics == null || !State.Politics.Initialized || State.Politics.Decisions == null)
                return "The council can't sit right now.";
            // NewCouncilDecision later reads this ruler's Id without a null check, so a proposal
            // must not get past this gate unless the ruler exists and sits on the council.
            Clan ruler = C.ServiceRuler(State.PlayerClan.KingdomId);   // the eligible ruler, or null
            if (ruler == null || !CouncilMember(State.PlayerClan.KingdomId, ruler.Id))
                return "The kingdom needs a living ruler before the council can sit.";
            // Queued decisions count too, so a captured-fief award waiting in the queue blocks a
            // player proposal until it has been voted on.
            if (State.Politics.Decisions.Any(d => CouncilIsLive(d) && d.KingdomId == State.PlayerClan.KingdomId))
                return "The council already has a vote open.";
            if (State.Clock.Minute > long.MaxValue - 2880)  // astronomically far ahead; refuse rather than wrap
                return "A council deadline cannot be recorded at this date.";
            // NaN and positive infinity both fail the less-than test against the cost, so without
            // the explicit checks they would pass as affordable.
            if (double.IsNaN(State.PlayerClan.Influence) || double.IsInfinity(State.PlayerClan.Influence) || State.PlayerClan.Influence < C.PlayerProposalCost())
                return "Proposing a council decision costs " + C.PlayerProposalCost() + " influence.";
            return "";
        }

        // UI question: the exact result of proposing this policy if it were
        // submitted now. Same gates as ProposeRealmPolicy below.
        public string ProposePolicyReason(RealmPolicy policy)
        {
            // Adds policy checks to the shared gate; ProposeRealmPolicy goes ahead only when this
            // returns empty.
            string gate = NewCouncilProposalReason();
            if (gate.Length > 0) return gate;
            // Rejects a value cast from an integer that names no RealmPolicy member.
            if (!Enum.IsDefined(typeof(RealmPolicy), policy))
                return "Unknown realm policy.";
            // Proposing the policy already in force is refused here, and CouncilStaleReason
            // cancels an open policy vote if this becomes true while it runs.
            if (C.RealmPolicyFor(State.PlayerClan.KingdomId) == policy)
                return "Your kingdom already follows this policy.";
            return "";
        }

        /// <summary>
        /// Proposes a policy change and opens its vote at once; the player's proposal cost is
        /// deducted only after the gate passes.
        /// </summary>
        public CommandResult ProposeRealmPolicy(RealmPolicy policy)
        {
            string gate = ProposePolicyReason(policy);
            if (gate.Length > 0) return CommandResult.Fail(gate);
            // The decision is created Queued and opened right away instead of waiting for
            // DailyCouncil; the gate has already ensured that no other decision is live in this
            // kingdom.
            KingdomDecision decision = NewCouncilDecision(State.PlayerClan.KingdomId, State.PlayerClanId, KingdomDecisionKind.Policy);
            decision.Policy = policy;
            // Influence is spent up front; nothing in resolution or cancellation here returns it.
            State.PlayerClan.Influence -= C.PlayerProposalCost();
            State.Politics.Decisions.Add(decision);
            OpenCouncilDecision(decision);
            C.TrainDiplomacy(50);
            State.Touch();
            return CommandResult.Success("Policy proposed. The council has two days to vote; the influence is spent.");
        }

        // UI question: the exact result of proposing this fief handover now.
        public string ProposeFiefGrantReason(string settlementId, string recipientClanId)
        {
            string gate = NewCouncilProposalReason();
            if (gate.Length > 0) return gate;
            // Only towns and castles can be granted; a missing id and a village or hideout get the
            // same message.
            Settlement settlement = State.Settlements.Get(settlementId); if (settlement == null || (settlement.Type != SettlementType.Town && settlement.Type != SettlementType.Castle)) return "Pick a town or castle. Its villages go with it.";
            string kid = State.PlayerClan.KingdomId;
            // The current owner must be a full council member, which also excludes fiefs held by
            // other kingdoms.
            if (!CouncilMember(kid, settlement.OwnerClanId)) return "This fief doesn't belong to a full member of your kingdom.";
            // Two clans may propose: the owner giving its own fief away, or the ruler reassigning
            // a member's fief. ServiceRuler may return null, and the ?. then simply makes the
            // ruler test fail.
            if (State.PlayerClanId != settlement.OwnerClanId && C.ServiceRuler(kid)?.Id != State.PlayerClanId) return "Only the owner or the ruler can propose giving it away.";
            if (!CouncilMember(kid, recipientClanId)) return "Pick a clan of your kingdom to receive the fief.";
            // Unlike captured-fief awards, a player grant cannot name the owner as the recipient.
            if (recipientClanId == settlement.OwnerClanId) return "This clan already owns the fief.";
            // A grant over a besieged fief is refused here; a grant that is already queued or
            // voting when a siege starts is deferred by CouncilDeferred instead.
            if (C.SiegeForSettlement(settlement.Id) != null) return "Finish the siege first.";
            return "";
        }

        /// <summary>
        /// Builds and opens a fief grant after the same checks ProposeFiefGrantReason reports to
        /// the UI.
        /// </summary>
        public CommandResult ProposeFiefGrant(string settlementId, string recipientClanId)
        {
            string gate = ProposeFiefGrantReason(settlementId, recipientClanId);
            if (gate.Length > 0) return CommandResult.Fail(gate);
            // Require cannot fail here, because the gate above already found the settlement.
            Settlement settlement = State.Settlements.Require(settlementId);
            KingdomDecision decision = NewCouncilDecision(State.PlayerClan.KingdomId, State.PlayerClanId, KingdomDecisionKind.FiefGrant);
            decision.SettlementId = settlement.Id;
            // The owner at proposal time is recorded so CouncilStaleReason can cancel the grant if
            // the fief changes hands before resolution.
            decision.OwnerClanId = settlement.OwnerClanId;
            decision.RecipientClanId = recipientClanId;
            State.PlayerClan.Influence -= C.PlayerProposalCost();
            State.Politics.Decisions.Add(decision);
            OpenCouncilDecision(decision);
            C.TrainDiplomacy(50);
            State.Touch();
            return CommandResult.Success("Fief grant proposed. The owner keeps it until the council decides.");
        }

        // ---- Clan expulsion ------------------------------------------------

        // UI question: the exact result of proposing this clan's expulsion
        // now. Who may not be proposed is decided by C.CouncilExpulsionReason.
        public string ProposeClanExpulsionReason(string targetClanId)
        {
            string gate = NewCouncilProposalReason();
            if (gate.Length > 0) return gate;
            string kid = State.PlayerClan.KingdomId;
            // Expulsion is ruler-only; CouncilStaleReason also cancels any expulsion whose
            // proposer is not the ruler recorded on the decision.
            if (C.ServiceRuler(kid)?.Id != State.PlayerClanId) return "Only the ruler can propose an expulsion.";
            // Whether the target may be expelled, and the empty success value, both come from
            // C.CouncilExpulsionReason.
            return C.CouncilExpulsionReason(targetClanId, kid);
        }

        /// <summary>
        /// Proposes the expulsion and opens its vote at once; the target stays a full member until
        /// the decision resolves.
        /// </summary>
        public CommandResult ProposeClanExpulsion(string targetClanId)
        {
            string gate = ProposeClanExpulsionReason(targetClanId);
            if (gate.Length > 0) return CommandResult.Fail(gate);
            KingdomDecision decision = NewCouncilDecision(
                State.PlayerClan.KingdomId, State.PlayerClanId, KingdomDecisionKind.ClanExpulsion);
            // Only the target is stored here; kingdom, proposer and ruler come from
            // NewCouncilDecision.
            decision.TargetClanId = targetClanId;
            State.PlayerClan.Influence -= C.PlayerProposalCost();
            State.Politics.Decisions.Add(decision);
            OpenCouncilDecision(decision);
            C.TrainDiplomacy(50);
            State.Touch();
            return CommandResult.Success("Expulsion proposed. The clan stays a member during the two-day vote; if expelled it keeps everything, and goes to war if it has land.");
        }

        /// <summary>
        /// Builds a Queued decision with a fresh id and records the kingdom's current ruler.
        /// Precondition: ServiceRuler must return a ruler, because its Id is read directly.
        /// CouncilStaleReason compares against this recorded ruler to cancel the vote after a
        /// succession.
        /// </summary>
        internal KingdomDecision NewCouncilDecision(string kingdomId, string proposer, KingdomDecisionKind kind)
        {
            // Allocation repeats until the id matches no decision still in the list; pruned
            // decisions are no longer in it, so only ids in the current history are avoided.
            string id; do { id = State.Ids.Allocate("council"); }
            while (State.Politics.Decisions.Any(d => d.Id == id));
            return new KingdomDecision {
                Id = id, KingdomId = kingdomId, ProposerClanId = proposer,
                RulerClanId = C.ServiceRuler(kingdomId).Id,
                Kind = kind, CreatedMinute = State.Clock.Minute, Status = KingdomDecisionStatus.Queued,
            };
        }

        /// <summary>
        /// Moves a decision to Voting with a 2880-minute window, two days as the log text says, and
        /// freezes the electorate. Clans that join the council afterwards cannot vote on it, and
        /// CouncilSupportWeight drops clans on the snapshot that have since left.
        /// </summary>
        internal void OpenCouncilDecision(KingdomDecision decision)
        {
            decision.Status = KingdomDecisionStatus.Voting;
            decision.OpenedMinute = State.Clock.Minute;
            decision.ClosesMinute = State.Clock.Minute + 2880;
            // Sorted ordinally so the stored list does not depend on the order CouncilMembers
            // returns.
            decision.EligibleClanIds = C.CouncilMembers(decision.KingdomId).Select(c => c.Id).OrderBy(id => id, StringComparer.Ordinal).ToList();
            // Chooses the log subject by kind; any kind not matched earlier falls through to the
            // fief-grant wording, which is the settlement's name.
            string subject = decision.Kind == KingdomDecisionKind.Policy ? "realm policy"
                : decision.Kind == KingdomDecisionKind.RulerElection ? "its ruler: " + (State.Clans.Get(decision.CandidateClanId)?.Name ?? "a claimant") + " or " + (State.Clans.Get(decision.RivalClanId)?.Name ?? "a claimant")
                : decision.Kind == KingdomDecisionKind.Law ? (decision.Repeal ? "repealing " : "enacting ") + KingdomLaws.Name(decision.Law)
                : decision.Kind == KingdomDecisionKind.ClanExpulsion ? "expelling " + (State.Clans.Get(decision.TargetClanId)?.Name ?? "a clan")
                : Campaign.CouncilDiplomacyDecision(decision) ? (decision.Kind == KingdomDecisionKind.MakePeace ? "peace with " : "war against ") + C.DiplomacyFactionName(decision.TargetKingdomId)
                : (State.Settlements.Get(decision.SettlementId)?.Name ?? "a fief");
            State.AddLog(LogCategory.Politics, State.Kingdoms.Require(decision.KingdomId).Name + " opened a two-day council vote on " + subject + ".", decision.KingdomId, decision.Id);
            // The player is notified only when its clan is in the frozen electorate.
            if (decision.EligibleClanIds.Contains(State.PlayerClanId)) C.Raise(CampaignEventKind.Info, "The council is voting, for two days. See Realm → Council.", false, decision.Id);
            State.Touch();
        }

        // UI question: the exact result of casting this vote now. `influence`
        // is 0, 10 or 30 — its weight is 1+influence/10.
        public string CouncilVoteReason(string decisionId, bool support, int influence)
        {
            // Follows the pattern of the proposal gates: an empty result means VoteCouncil will
            // accept exactly these arguments now. Checks run from the player's eligibility and
            // council state down to the ballot itself.
            string gate = C.PlayerCouncilReason();
            if (gate.Length > 0) return gate;
            if (State.Politics == null || !State.Politics.Initialized || State.Politics.Decisions == null)
                return "The council can't sit right now.";
            KingdomDecision decision = State.Politics.Decisions.FirstOrDefault(d => d.Id == decisionId);
            if (decision == null || decision.Status != KingdomDecisionStatus.Voting) return "That vote isn't open.";
            // Eligibility uses the list frozen at opening, so a clan that joined later is refused
            // even if it is a member now.
            if (decision.KingdomId != State.PlayerClan.KingdomId || !decision.EligibleClanIds.Contains(State.PlayerClanId))
                return "Your clan wasn't on the council when this vote opened.";
            // Voting ends when the clock reaches ClosesMinute, and DailyCouncil resolves decisions
            // whose ClosesMinute is at or before the clock, so both use the same boundary.
            if (State.Clock.Minute >= decision.ClosesMinute) return "Too late; voting's closed.";
            if (C.CouncilDiplomacyReserved(decision)) return "Wait for both kingdoms' fighting to finish.";
            // A vote whose premise has gone stale is refused here even before ReconcileCouncil
            // cancels it.
            gate = CouncilStaleReason(decision);
            if (gate.Length > 0) return gate;
            // One ballot per clan. CouncilSupportWeight would count only the first ballot anyway,
            // so this refusal keeps the influence of a second ballot from being spent for nothing.
            if (decision.Ballots.Any(b => b.ClanId == State.PlayerClanId)) return "Your clan has already voted.";
            // The weight is 1 + influence/10 in integer division: 0 gives 1, 10 gives 2, 30 gives
            // 4. Other amounts are refused, so weights stay on these three steps.
            if (influence != 0 && influence != 10 && influence != 30)
                return "Choose 0, 10 or 30 influence, for a weight of 1, 2 or 4.";
            if (double.IsNaN(State.PlayerClan.Influence) || double.IsInfinity(State.PlayerClan.Influence) || State.PlayerClan.Influence < influence)
                return "Not enough influence for that.";
            return "";
        }

        /// <summary>
        /// Casts the player's ballot after the gate passes; the ballot and the influence it spends
        /// are final.
        /// </summary>
        public CommandResult VoteCouncil(string decisionId, bool support, int influence)
        {
            string gate = CouncilVoteReason(decisionId, support, influence);
            if (gate.Length > 0) return CommandResult.Fail(gate);
            // First cannot throw here, because the gate has just found this id.
            KingdomDecision decision = State.Politics.Decisions.First(d => d.Id == decisionId);
            State.PlayerClan.Influence -= influence;
            decision.Ballots.Add(new CouncilBallot { ClanId = State.PlayerClanId, Support = support, InfluenceSpent = influence });
            State.AddLog(LogCategory.Politics, State.PlayerClan.Name + " voted " + (support ? "for" : "against") + " the council proposal, spending " + influence + " influence.", decision.Id, State.PlayerClanId);
            // Training grows with the influence staked: 0 gives 20, 10 gives 25, 30 gives 35.
            C.TrainDiplomacy(20 + influence * 0.5);
            State.Touch();
            return CommandResult.Success("Vote cast. The influence is spent and there's no changing it.");
        }

        // Weight for one side: one ballot per eligible clan; while the vote is
        // live, only clans still on the council count.
        public int CouncilSupportWeight(KingdomDecision decision, bool support)
        {
            // A null ballot list or electorate reads as zero weight, and null entries inside the
            // ballot list are skipped below.
            if (decision?.Ballots == null || decision.EligibleClanIds == null) return 0;
            // Resolved decisions return the weights frozen at resolution, so later membership
            // changes do not alter the recorded tally.
            if (decision.Status == KingdomDecisionStatus.Resolved)
                return support ? decision.FinalSupportWeight : decision.FinalOppositionWeight;
            // A cancelled proposal reads zero on both sides.
            if (decision.Status == KingdomDecisionStatus.Cancelled) return 0;
            var eligible = new HashSet<string>(decision.EligibleClanIds, StringComparer.Ordinal);
            if (CouncilIsLive(decision))
                eligible.IntersectWith(C.CouncilMembers(decision.KingdomId).Select(c => c.Id));
            // Each clan counts once: ballots are grouped by clan and only the first is weighed, at
            // 1 + InfluenceSpent/10 times C.LawBallotMultiplier for that clan. Example with a
            // multiplier of 1: the player spending 30 gives 4, an NPC spending 10 gives 2 and one
            // spending 0 gives 1, for a support weight of 7.
            return decision.Ballots.Where(b => b != null && b.Support == support && eligible.Contains(b.ClanId)).GroupBy(b => b.ClanId, StringComparer.Ordinal).Sum(group => (1 + group.First().InfluenceSpent / 10) * C.LawBallotMultiplier(decision, group.Key));
        }

        /// <summary>
        /// Counts only towns and castles; villages and hideouts do not make a clan land-rich in
        /// fief decisions.
        /// </summary>
        internal int ClanFortCount(string clanId) => State.Settlements.Count(s => s.OwnerClanId == clanId && (s.Type == SettlementType.Town || s.Type == SettlementType.Castle));

        // How a clan votes on a decision. NPC ballots are cast with it, and
        // CouncilPreferenceReason explains it.
        public bool CouncilPreference(KingdomDecision decision, Clan clan)
        {
            if (decision == null || clan == null) return false;
            // Diplomacy, law and election choices are delegated to the host; expulsion and
            // fief-grant preferences are computed here, and every other kind is treated as a
            // policy vote.
            if (Campaign.CouncilDiplomacyDecision(decision)) return C.CouncilDiplomacyPreference(decision, clan, out _);
            if (decision.Kind == KingdomDecisionKind.Law) return C.CouncilLawPreference(decision, clan, out _);
            if (decision.Kind == KingdomDecisionKind.RulerElection) return C.CouncilElectionPreference(decision, clan, out _);

            if (decision.Kind == KingdomDecisionKind.ClanExpulsion)
            {
                // The clan being voted on obviously wants to stay.
                if (clan.Id == decision.TargetClanId) return false;
                // The proposer supports its own proposal.
                if (clan.Id == decision.ProposerClanId) return true;
                // For: a disliked clan feuding with the ruler, or a friend of the
                // proposer voting against a clan it isn't close to.
                int targetRelation = C.ClanRelation(clan.Id, decision.TargetClanId);
                // For example, with the ruler and target at -25 and this clan and target at -5,
                // the vote is for. With the proposer at +30 to this clan and the target at +10, it
                // is also for. A relation of 20 or more with the target defeats both branches.
                return C.ClanRelation(decision.TargetClanId, decision.RulerClanId) <= -20 && targetRelation < 0
                    || C.ClanRelation(clan.Id, decision.ProposerClanId) >= 20 && targetRelation < 20;
            }

            if (decision.Kind == KingdomDecisionKind.FiefGrant)
            {
                // Recipient and owner vote their own interest before any scoring. When they are
                // the same clan, as in a captor award, the recipient test comes first and the clan
                // votes for.
                if (clan.Id == decision.RecipientClanId) return true;
                if (clan.Id == decision.OwnerClanId) return false;
                // The captor keeps its capture: other clans agree if it holds at most one town or
                // castle, counting the fief itself, or if they do not dislike it.
                if (decision.RecipientClanId == decision.OwnerClanId)
                    return ClanFortCount(decision.RecipientClanId) <= 1 || C.ClanRelation(clan.Id, decision.RecipientClanId) >= 0;
                // A positive score means for. Each fort the owner holds beyond the recipient adds
                // 5, relations push toward whichever clan is liked better, and half the relation
                // to the proposer is added. Example: owner with 3 forts and recipient with 1 gives
                // 10; relation 0 to the recipient and 15 to the owner gives -15; a proposer at 10
                // adds 5; the total is 0, so the vote is against.
                return (ClanFortCount(decision.OwnerClanId) - ClanFortCount(decision.RecipientClanId)) * 5
                    + C.ClanRelation(clan.Id, decision.RecipientClanId) - C.ClanRelation(clan.Id, decision.OwnerClanId)
                    + C.ClanRelation(clan.Id, decision.ProposerClanId) / 2 > 0;
            }
            // The remaining kinds are policy votes: a strong tie to the proposer decides first,
            // with 20 or more for and -20 or less against.
            int relation = C.ClanRelation(clan.Id, decision.ProposerClanId);
            if (relation >= 20) return true;
            if (relation <= -20) return false;
            // War counts if any war stance involves the kingdom; distress counts if any of this
            // clan's non-hideout settlements has loyalty below 55.
            bool atWar = State.Stances.Any(s => s.Stance == Stance.War && (s.A == decision.KingdomId || s.B == decision.KingdomId));
            bool distressed = State.Settlements.Any(s => s.OwnerClanId == clan.Id && s.Type != SettlementType.Hideout && s.Loyalty < 55);
            if (decision.Policy == RealmPolicy.LocalCharters) return !atWar || distressed;
            if (decision.Policy == RealmPolicy.WarLevy) return atWar && !distressed;
            // Any other policy is backed in peace or in distress, and also by clans with under
            // 1000 gold while Local Charters is in force. A clan at war, not distressed and
            // holding 1000 gold or more opposes it.
            return (!atWar || distressed) || (C.RealmPolicyFor(decision.KingdomId) == RealmPolicy.LocalCharters && clan.Gold < 1000);
        }

        /// <summary>
        /// Gives the UI a readable reason for a clan's vote. Delegated kinds return the text their
        /// preference call puts out; for the other kinds the branches below repeat
        /// CouncilPreference's conditions so each vote gets its specific explanation.
        /// </summary>
        public string CouncilPreferenceReason(KingdomDecision decision, Clan clan)
        {
            if (decision == null || clan == null) return "No idea how they'll vote.";
            if (Campaign.CouncilDiplomacyDecision(decision)) { C.CouncilDiplomacyPreference(decision, clan, out string why); return why; }
            if (decision.Kind == KingdomDecisionKind.RulerElection) { C.CouncilElectionPreference(decision, clan, out string why); return why; }
            if (decision.Kind == KingdomDecisionKind.Law) { C.CouncilLawPreference(decision, clan, out string why); return why; }
            bool support = CouncilPreference(decision, clan);  // the same model the AI uses, so this can't disagree with how it votes
            if (decision.Kind == KingdomDecisionKind.ClanExpulsion)
            {
                if (clan.Id == decision.TargetClanId) return "Against its own expulsion, naturally.";
                if (clan.Id == decision.ProposerClanId) return "For the expulsion it proposed.";
                // Repeats the first expulsion branch so its reason is chosen when it applies;
                // otherwise support can only have come from the friendship-with-proposer branch.
                if (support && C.ClanRelation(decision.TargetClanId, decision.RulerClanId) <= -20 && C.ClanRelation(clan.Id, decision.TargetClanId) < 0) return "For: it dislikes the clan, and the clan's feuding with the ruler.";
                if (support) return "For: the proposer's a friend, the target isn't.";
                // Opposition is explained by the tie to the target: 20 or more makes the target a
                // friend, and anything lower gets the general wording.
                return C.ClanRelation(clan.Id, decision.TargetClanId) < 20 ? "Against: no feud with the target, no close ties to the proposer." : "Against: the target's a friend.";
            }
            if (decision.Kind == KingdomDecisionKind.FiefGrant)
            {
                if (clan.Id == decision.RecipientClanId) return "For: it's their own claim.";
                if (clan.Id == decision.OwnerClanId) return "Against: it's their fief.";
                // In the captor-keeps case, opposition means the captor holds more than one fort
                // and this clan's relation to it is negative.
                if (decision.RecipientClanId == decision.OwnerClanId)
                { if (!support) return "Against: doesn't want a clan it dislikes getting more land."; return "Happy for the captor to keep it."; }
                return (support ? "Supports" : "Opposes") + " the grant based on current holdings and clan relations.";
            }
            int relation = C.ClanRelation(clan.Id, decision.ProposerClanId);
            // Matches the first policy test: at 20 or more the vote is for and at -20 or less
            // against, so the sign of support picks the text.
            if (Math.Abs(relation) >= 20) return support ? "On friendly terms with the proposer, so leaning for." : "At feud with the proposer, so leaning against.";
            return (support ? "Supports" : "Opposes") + " this policy based on war, treasury and loyalty pressure.";
        }

        // A siege that took a fief queues a council award for it: the fief
        // goes to the council clan with the fewest towns and castles, the
        // captor first on a tie. It is only queued once the siege's assault
        // is committed in battle; until the council decides, the captor
        // holds the fief.
        public void QueueCapturedFiefCouncil(SiegeState siege, Clan captor, Settlement settlement)
        {
            // Every guard returns silently, so a call for a stale siege or an ineligible captor
            // does nothing.
            if (State.Politics == null || !State.Politics.Initialized || siege == null || captor == null || settlement == null) return;
            // The siege must still be the assault on this settlement.
            if (!State.Sieges.Contains(siege) || siege.Stage != SiegeStage.Assault || siege.SettlementId != settlement.Id) return;
            // The fief must still be the captor's, and the captor on the council.
            if (State.Settlements.Get(settlement.Id) != settlement || settlement.OwnerClanId != captor.Id
                || State.Clans.Get(captor.Id) != captor || !CouncilMember(captor.KingdomId, captor.Id)) return;
            if (State.Politics.Decisions.Any(d => d.SourceSiegeId == siege.Id)) return;  // one award per taking
            // The assault must be committed in battle.
            Encounter encounter = State.Encounters.FirstOrDefault(
                e => e.SiegeId == siege.Id && e.Phase == EncounterPhase.Committed);
            // The encounter must be in the Committed phase and also listed in CommittedEncounters;
            // either one alone is not enough.
            if (encounter == null || !State.CommittedEncounters.Contains(encounter.Id)) return;

            // Fewest towns and castles wins, and the captor's count already includes this fief
            // because it is the owner. Example: a captor with 2 and clan B with 1 sends the fief
            // to B; if the captor had 1, it would win the tie and the award becomes a vote on
            // letting it keep the fief.
            Clan recipient = C.CouncilMembers(captor.KingdomId)
                .OrderBy(c => ClanFortCount(c.Id))
                .ThenBy(c => c.Id == captor.Id ? 0 : 1)
                .ThenBy(c => c.Id, StringComparer.Ordinal)
                .FirstOrDefault();
            Clan ruler = C.ServiceRuler(captor.KingdomId);
            // NewCouncilDecision reads the ruler's Id, so no award is queued without a ruler who
            // sits on the council.
            if (recipient == null || ruler == null || !CouncilMember(captor.KingdomId, ruler.Id)) return;
            // Unlike player proposals this costs no influence and stays Queued; DailyCouncil opens
            // it once the kingdom has no vote running.
            KingdomDecision decision = NewCouncilDecision(captor.KingdomId, captor.Id, KingdomDecisionKind.FiefGrant);
            decision.SettlementId = settlement.Id;
            decision.OwnerClanId = captor.Id;
            decision.RecipientClanId = recipient.Id;
            // The duplicate check above looks for this SourceSiegeId.
            decision.SourceSiegeId = siege.Id;
            State.Politics.Decisions.Add(decision);
            State.AddLog(LogCategory.Politics, settlement.Name + " remains under " + captor.Name + " pending the kingdom council's fief award.", decision.Id, settlement.Id);
            State.Touch();
        }

        // A queued or voting decision is void if its premise changed; the
        // reason is empty while it still stands.
        internal string CouncilStaleReason(KingdomDecision decision)
        {
            // Checks run from the kingdom-wide premise to the kind-specific one; the first failure
            // becomes the cancellation text.
            Kingdom k = State.Kingdoms.Get(decision.KingdomId);
            // Any succession voids every live decision of the kingdom, because the ruler recorded
            // at creation no longer matches.
            if (k == null || k.IsEliminated || C.ServiceRuler(decision.KingdomId)?.Id != decision.RulerClanId || !CouncilMember(decision.KingdomId, decision.RulerClanId)) return "The kingdom's ruler has changed.";
            if (!CouncilMember(decision.KingdomId, decision.ProposerClanId)) return "The proposing clan has left the council.";
            if (Campaign.CouncilDiplomacyDecision(decision)) return C.CouncilDiplomacyStaleReason(decision);
            if (decision.Kind == KingdomDecisionKind.Law) return C.LawDecisionStaleReason(decision);
            if (decision.Kind == KingdomDecisionKind.RulerElection) return C.ElectionStaleReason(decision);
            if (decision.Kind == KingdomDecisionKind.Policy)
                return C.RealmPolicyFor(decision.KingdomId) == decision.Policy ? "That policy's already in force." : "";
            // An expulsion stands only while it was proposed by the recorded ruler, and
            // C.ClanExpulsionStaleReason decides whether the target can still be expelled.
            if (decision.Kind == KingdomDecisionKind.ClanExpulsion)
                return decision.ProposerClanId == decision.RulerClanId ? C.ClanExpulsionStaleReason(decision.TargetClanId, decision.KingdomId) : "The expulsion was not proposed by the ruler.";
            // Everything left is a fief grant. It stands only while the fief is still a town or
            // castle with the recorded owner, and while both that owner and the recipient are
            // council members.
            Settlement settlement = State.Settlements.Get(decision.SettlementId);
            if (settlement == null || (settlement.Type != SettlementType.Town && settlement.Type != SettlementType.Castle) || settlement.OwnerClanId != decision.OwnerClanId || !CouncilMember(decision.KingdomId, decision.OwnerClanId)) return "The fief has changed hands or sides.";
            return CouncilMember(decision.KingdomId, decision.RecipientClanId) ? "" : "The chosen clan can no longer receive this fief.";
        }

        // A decision waits while its kingdom is held by diplomacy, and a fief
        // grant also waits while the fief is under siege.
        internal bool CouncilDeferred(KingdomDecision decision)
            => C.DiplomacyFactionReserved(decision.KingdomId) || C.CouncilDiplomacyReserved(decision)
               || (decision.Kind == KingdomDecisionKind.FiefGrant
                   && C.SiegeForSettlement(decision.SettlementId) != null);

        /// <summary>
        /// Cancels each live decision whose premise is stale, leaving its influence spent, then
        /// trims history. The siege part of CouncilDeferred is not checked here, so a stale grant
        /// over a besieged fief is still cancelled.
        /// </summary>
        public void ReconcileCouncil()
        {
            if (State.Politics == null || !State.Politics.Initialized || State.Politics.Decisions == null) return;
            // Iterates a snapshot because statuses change inside the loop.
            foreach (KingdomDecision decision in State.Politics.Decisions.Where(CouncilIsLive).ToList())
            {
                // While the kingdom is held by diplomacy, leave the vote as it
                // is; it is reconciled again once that clears.
                if (C.DiplomacyFactionReserved(decision.KingdomId) || C.CouncilDiplomacyReserved(decision)) continue;
                string stale = CouncilStaleReason(decision);
                if (stale.Length == 0) continue;
                // A cancelled decision keeps no tally and reads zero in CouncilSupportWeight.
                decision.Status = KingdomDecisionStatus.Cancelled;
                decision.ResolvedMinute = State.Clock.Minute;
                decision.Passed = false;
                decision.Result = stale + " The influence isn't refunded.";
                State.AddLog(LogCategory.Politics, "Council decision cancelled: " + decision.Result, decision.Id, decision.KingdomId);
                State.Touch();
            }
            PruneCouncilHistory();
        }

        public void DailyCouncil()
        {
            // A call made while the flag is set returns at once, so the council is never processed
            // twice in the same pass.
            if (_processingCouncil || State.Politics == null || !State.Politics.Initialized || State.Politics.Decisions == null) return;
            C._processingCouncil = true;
            try
            {
            // Stale decisions are cancelled first, so none of them is resolved or holds its
            // kingdom's slot below. Due votes are then resolved in order of closing minute and
            // then id. Each one is checked again against the live list before resolving, and a
            // deferred one stays Voting and is retried the next day.
            ReconcileCouncil();
            // Resolve what's already open before opening new business, so a finished
            // vote frees its kingdom's one council slot first.
            foreach (KingdomDecision decision in State.Politics.Decisions
                .Where(d => d.Status == KingdomDecisionStatus.Voting && d.ClosesMinute <= State.Clock.Minute)
                .OrderBy(d => d.ClosesMinute).ThenBy(d => d.Id, StringComparer.Ordinal).ToList())
            { if (decision.Status == KingdomDecisionStatus.Voting && State.Politics.Decisions.Contains(decision) && !CouncilDeferred(decision)) { CastNpcCouncilBallots(decision); ResolveCouncilDecision(decision); } }
            // Then open waiting ones, at most one per kingdom at a time. Each
            // open claims its slot immediately, so later candidates in the loop
            // below see it and wait their turn.
            foreach (KingdomDecision decision in State.Politics.Decisions
                .Where(d => d.Status == KingdomDecisionStatus.Queued)
                .OrderBy(d => d.CreatedMinute).ThenBy(d => d.Id, StringComparer.Ordinal).ToList())
            {
                // A deferred Voting decision also holds the slot, so queued business in that
                // kingdom waits behind it.
                if (State.Politics.Decisions.Any(d => d.Status == KingdomDecisionStatus.Voting && d.KingdomId == decision.KingdomId)) continue;
                if (State.Clock.Minute > long.MaxValue - 2880) continue;  // beyond the vote's reachable horizon
                if (CouncilDeferred(decision)) continue;  // held by diplomacy or a siege; retry tomorrow
                // Opening here starts a fresh two-day window from today, whatever the decision's
                // CreatedMinute.
                OpenCouncilDecision(decision);
            }
            // Runs again because the resolutions above added terminal decisions.
            PruneCouncilHistory();
            }
            finally { C._processingCouncil = false; }
        }

        /// <summary>
        /// Each eligible non-player council member that has not yet voted casts its
        /// CouncilPreference, in id order. The player never gets an automatic ballot; if it has not
        /// voted, it counts for neither side.
        /// </summary>
        internal void CastNpcCouncilBallots(KingdomDecision decision)
        {
            foreach (Clan clan in C.CouncilMembers(decision.KingdomId)
                .Where(c => c.Id != State.PlayerClanId && decision.EligibleClanIds.Contains(c.Id) && !decision.Ballots.Any(b => b.ClanId == c.Id))
                .OrderBy(c => c.Id, StringComparer.Ordinal))
            {
                // NPCs stake 10 influence when they have it, for a weight of 2, and otherwise 0,
                // for a weight of 1.
                int spent = clan.Influence >= 10 ? 10 : 0;
                clan.Influence -= spent;
                decision.Ballots.Add(new CouncilBallot { ClanId = clan.Id, Support = CouncilPreference(decision, clan), InfluenceSpent = spent });
            }
        }

        /// <summary>
        /// Freezes the tallies, settles the outcome and applies its effect. A strict majority is
        /// needed: 4–4 is recorded as Tied; rejected.
        /// </summary>
        internal void ResolveCouncilDecision(KingdomDecision decision)
        {
            int supportWeight = CouncilSupportWeight(decision, true), oppositionWeight = CouncilSupportWeight(decision, false);
            decision.FinalSupportWeight = supportWeight;
            decision.FinalOppositionWeight = oppositionWeight;
            decision.Passed = supportWeight > oppositionWeight;
            decision.Status = KingdomDecisionStatus.Resolved;
            decision.ResolvedMinute = State.Clock.Minute;
            string effect = "The status quo remains.";
            // Elections are applied whatever the tally, with ApplyElection setting the effect
            // text; every other kind changes something only when passed.
            if (decision.Kind == KingdomDecisionKind.RulerElection) C.ApplyElection(decision, out effect);
            else if (decision.Passed && decision.Kind == KingdomDecisionKind.Policy)
            {
                KingdomPolicyState state = State.Politics.KingdomPolicies.FirstOrDefault(p => p.KingdomId == decision.KingdomId);
                // A kingdom's policy record is created on its first change.
                if (state == null) State.Politics.KingdomPolicies.Add(state = new KingdomPolicyState { KingdomId = decision.KingdomId });
                state.Policy = decision.Policy;
                state.ChangedMinute = State.Clock.Minute;
                effect = decision.Policy + " is now the realm policy.";
            }
            else if (decision.Passed && decision.Kind == KingdomDecisionKind.Law)
                C.ApplyLawDecision(decision, out effect);
            else if (decision.Passed && decision.Kind == KingdomDecisionKind.ClanExpulsion)
            {
                CommandResult xr = C.ApplyCouncilExpulsion(decision);
                // If the effect cannot be applied, the passed decision is turned into a
                // cancellation with zeroed weights and the method returns early, skipping the
                // relation changes and the player notice below.
                if (!xr.Ok)
                {
                    decision.Status = KingdomDecisionStatus.Cancelled; decision.Passed = false;
                    decision.FinalSupportWeight = 0; decision.FinalOppositionWeight = 0;
                    decision.Result = xr.Message + " The influence isn't refunded.";
                    State.AddLog(LogCategory.Politics, "Council decision cancelled: " + decision.Result, decision.Id, decision.KingdomId);
                    State.Touch(); return;
                }
                effect = xr.Message;
            }
            else if (decision.Passed && Campaign.CouncilDiplomacyDecision(decision))
            {
                CommandResult dr = C.ApplyCouncilDiplomacy(decision);
                if (!dr.Ok)
                {
                    decision.Status = KingdomDecisionStatus.Cancelled; decision.Passed = false;
                    decision.FinalSupportWeight = decision.FinalOppositionWeight = 0;
                    decision.Result = dr.Message + " The influence isn't refunded.";
                    State.AddLog(LogCategory.Politics, "Council decision cancelled: " + decision.Result, decision.Id, decision.KingdomId);
                    State.Touch(); return;
                }
                effect = dr.Message;
            }
            else if (decision.Passed && decision.Kind == KingdomDecisionKind.FiefGrant)
            {
                Settlement settlement = State.Settlements.Require(decision.SettlementId);
                Clan recipient = State.Clans.Require(decision.RecipientClanId);
                if (recipient.Id == decision.OwnerClanId) effect = recipient.Name + " retains " + settlement.Name + ".";
                else
                {
                    // The fief moves with its bound villages, but only those still owned by the
                    // old owner; villages held by anyone else stay where they are.
                    var holdings = State.Settlements.Where(s => s.Id == settlement.Id || (s.Type == SettlementType.Village && s.BoundTo == settlement.Id && s.OwnerClanId == decision.OwnerClanId)).ToList();
                    foreach (Settlement holding in holdings) C.ChangeSettlementOwner(holding, recipient.Id);
                    // The proposer gains 10 with the recipient and loses 10 with the old owner, in
                    // addition to the per-ballot changes below.
                    C.AdjustClanRelation(decision.ProposerClanId, recipient.Id, 10); C.AdjustClanRelation(decision.ProposerClanId, decision.OwnerClanId, -10);
                    effect = recipient.Name + " receives " + settlement.Name + (holdings.Count > 1 ? " and its bound villages." : ".");
                    C.OnDiplomacyChanged();
                }
            }
            // Except for expulsions, the proposer's relation with each voter still on the council
            // rises by 2 for a supporter and falls by 2 for an opponent.
            foreach (CouncilBallot ballot in decision.Ballots.Where(b => decision.Kind != KingdomDecisionKind.ClanExpulsion && CouncilMember(decision.KingdomId, b.ClanId))) C.AdjustClanRelation(decision.ProposerClanId, ballot.ClanId, ballot.Support ? 2 : -2);
            // Example: support 5 against opposition 3 on a policy gives "Passed (5–3)." followed
            // by the effect text.
            decision.Result = (decision.Passed ? "Passed" : supportWeight == oppositionWeight ? "Tied; rejected" : "Rejected") + " (" + supportWeight + "–" + oppositionWeight + "). " + effect;
            State.AddLog(LogCategory.Politics, "Council: " + decision.Result, decision.Id, decision.KingdomId);
            if (State.PlayerClan?.KingdomId == decision.KingdomId) C.Raise(CampaignEventKind.Info, "Council: " + decision.Result, false, decision.Id);
            State.Touch();
        }

        /// <summary>
        /// Keeps only the 24 most recently resolved terminal decisions, ordered newest first by
        /// ResolvedMinute and then by id; live decisions are never removed. Touch runs only when
        /// something was dropped.
        /// </summary>
        internal void PruneCouncilHistory()
        {
            var terminal = State.Politics.Decisions.Where(d => !CouncilIsLive(d))
                .OrderByDescending(d => d.ResolvedMinute).ThenByDescending(d => d.Id, StringComparer.Ordinal).Skip(24).ToList();
            foreach (KingdomDecision decision in terminal) State.Politics.Decisions.Remove(decision);
            if (terminal.Count > 0) State.Touch();
        }
    }
}
