/*
 * Forwards the council's diplomacy handling to CouncilDiplomacySystem. That covers decision-type
 * checks, reserved and pending tests, war and peace proposals with matching reason queries,
 * staleness reasons, applying a decision, and per-clan preferences. Nothing is added or changed on
 * the way through.
 */
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign {
    /// <summary>Wrappers around CouncilDiplomacySystem for the council's war and peace decisions.</summary>
    public sealed partial class Campaign {
        /// <summary>
        /// Being static, this binds to a static member of the CouncilDiplomacySystem type, so it
        /// can run without building the cached instance.
        /// </summary>
        internal static bool CouncilDiplomacyDecision(KingdomDecision decision) {
            return CouncilDiplomacySystem.CouncilDiplomacyDecision(decision);
        }

        internal bool CouncilDiplomacyReserved(KingdomDecision decision) {
            return CouncilDiplomacySystem.CouncilDiplomacyReserved(decision);
        }

        internal bool CouncilDiplomacyPending(string a, string b) {
            return CouncilDiplomacySystem.CouncilDiplomacyPending(a, b);
        }

        public string ProposeKingdomWarReason(string targetKingdomId) {
            return CouncilDiplomacySystem.ProposeKingdomWarReason(targetKingdomId);
        }

        public string ProposeKingdomPeaceReason(string targetKingdomId) {
            return CouncilDiplomacySystem.ProposeKingdomPeaceReason(targetKingdomId);
        }

        public CommandResult ProposeKingdomWar(string targetKingdomId) {
            return CouncilDiplomacySystem.ProposeKingdomWar(targetKingdomId);
        }

        public CommandResult ProposeKingdomPeace(string targetKingdomId) {
            return CouncilDiplomacySystem.ProposeKingdomPeace(targetKingdomId);
        }

        internal string CouncilDiplomacyStaleReason(KingdomDecision decision) {
            return CouncilDiplomacySystem.CouncilDiplomacyStaleReason(decision);
        }

        public CommandResult ApplyCouncilDiplomacy(KingdomDecision decision) {
            return CouncilDiplomacySystem.ApplyCouncilDiplomacy(decision);
        }

        /// <summary>
        /// reason is an out parameter set by the inner call, so the caller receives both the bool
        /// preference and its explanation from one call.
        /// </summary>
        internal bool CouncilDiplomacyPreference(KingdomDecision decision, Clan clan, out string reason) {
            return CouncilDiplomacySystem.CouncilDiplomacyPreference(decision, clan, out reason);
        }
    }
}
