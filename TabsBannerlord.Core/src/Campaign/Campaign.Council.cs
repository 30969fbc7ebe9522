/*
 * Forwards the realm council's work to CouncilSystem. That covers membership and liveness checks,
 * and proposals for policies, fief grants and clan expulsions, each with a reason query. It also
 * covers creating and opening decisions, voting with influence, support weights, clan preferences
 * and their reasons, queuing a council for a captured fief, and the reconcile and daily passes.
 * Every method returns CouncilSystem's result as is.
 */
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign {
    /// <summary>Wrappers around CouncilSystem for the ruling council's decisions.</summary>
    public sealed partial class Campaign {
        /// <summary>
        /// Being static, this has no Campaign instance, so the call binds to a static member of the
        /// CouncilSystem type and leaves the cached instance unbuilt.
        /// </summary>
        internal static bool CouncilIsLive(KingdomDecision decision) {
            return CouncilSystem.CouncilIsLive(decision);
        }

        internal bool CouncilMember(string kingdomId, string clanId) {
            return CouncilSystem.CouncilMember(kingdomId, clanId);
        }

        internal string NewCouncilProposalReason() {
            return CouncilSystem.NewCouncilProposalReason();
        }

        public string ProposePolicyReason(RealmPolicy policy) {
            return CouncilSystem.ProposePolicyReason(policy);
        }

        public CommandResult ProposeRealmPolicy(RealmPolicy policy) {
            return CouncilSystem.ProposeRealmPolicy(policy);
        }

        public string ProposeFiefGrantReason(string settlementId, string recipientClanId) {
            return CouncilSystem.ProposeFiefGrantReason(settlementId, recipientClanId);
        }

        public CommandResult ProposeFiefGrant(string settlementId, string recipientClanId) {
            return CouncilSystem.ProposeFiefGrant(settlementId, recipientClanId);
        }

        public string ProposeClanExpulsionReason(string targetClanId) {
            return CouncilSystem.ProposeClanExpulsionReason(targetClanId);
        }

        public CommandResult ProposeClanExpulsion(string targetClanId) {
            return CouncilSystem.ProposeClanExpulsion(targetClanId);
        }

        /// <summary>
        /// This only builds the decision through CouncilSystem.NewCouncilDecision;
        /// OpenCouncilDecision is a separate wrapper with its own call.
        /// </summary>
        internal KingdomDecision NewCouncilDecision(string kingdomId, string proposer, KingdomDecisionKind kind) {
            return CouncilSystem.NewCouncilDecision(kingdomId, proposer, kind);
        }

        internal void OpenCouncilDecision(KingdomDecision decision) {
            CouncilSystem.OpenCouncilDecision(decision);
        }

        /// <summary>
        /// The reason query and VoteCouncil take the same decisionId, support and influence triple,
        /// so the exact vote can be checked before it is cast.
        /// </summary>
        public string CouncilVoteReason(string decisionId, bool support, int influence) {
            return CouncilSystem.CouncilVoteReason(decisionId, support, influence);
        }

        public CommandResult VoteCouncil(string decisionId, bool support, int influence) {
            return CouncilSystem.VoteCouncil(decisionId, support, influence);
        }

        public int CouncilSupportWeight(KingdomDecision decision, bool support) {
            return CouncilSystem.CouncilSupportWeight(decision, support);
        }

        public bool CouncilPreference(KingdomDecision decision, Clan clan) {
            return CouncilSystem.CouncilPreference(decision, clan);
        }

        public string CouncilPreferenceReason(KingdomDecision decision, Clan clan) {
            return CouncilSystem.CouncilPreferenceReason(decision, clan);
        }

        public void QueueCapturedFiefCouncil(SiegeState siege, Clan captor, Settlement settlement) {
            CouncilSystem.QueueCapturedFiefCouncil(siege, captor, settlement);
        }

        internal string CouncilStaleReason(KingdomDecision decision) {
            return CouncilSystem.CouncilStaleReason(decision);
        }

        /// <summary>
        /// ReconcileCouncil and DailyCouncil are separate entry points, and neither wrapper calls
        /// the other.
        /// </summary>
        public void ReconcileCouncil() {
            CouncilSystem.ReconcileCouncil();
        }

        public void DailyCouncil() {
            CouncilSystem.DailyCouncil();
        }
    }
}
