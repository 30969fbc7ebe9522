/*
 * Checks, proposes, applies and scores council votes on declaring war or making peace between
 * kingdoms. A proposal runs the reason checks, then records a decision that snapshots both rulers,
 * the start minute of the current stance and the treaty payment. When the council has resolved it,
 * ApplyCouncilDiplomacy re-checks the decision against that snapshot before it moves gold, sets
 * the stance and records a truce. Each applied mandate is stored in AppliedEventIds under a
 * prefixed id, so a passed decision takes effect at most once. CouncilDiplomacyPreference decides
 * each clan's vote and gives its stated reason.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Core.Campaign
{
    /// <summary>
    /// Council decisions on peace and war that alter the diplomatic state.
    /// </summary>
    internal sealed class CouncilDiplomacySystem
    {
        /// <summary>
        /// Length of the truce that follows peace; it also bounds the clock check so that the
        /// current day plus these days fits in a long.
        /// </summary>
        private const int TruceDays = 7;
        /// <summary>
        /// Combined with the decision Id to form the key that marks a mandate as used.
        /// </summary>
        private const string CouncilDiplomacyMandate = "politics.diplomacy";

        private readonly Campaign C;
        internal CouncilDiplomacySystem(Campaign host) { C = host; }
        private CampaignState State => C.State;

        /// <summary>
        /// A null decision, or any kind other than war or peace, is false, so other council
        /// decisions never pass the checks here.
        /// </summary>
        internal static bool CouncilDiplomacyDecision(KingdomDecision decision) =>
            decision != null && (decision.Kind == KingdomDecisionKind.DeclareWar ||
                decision.Kind == KingdomDecisionKind.MakePeace);

        /// <summary>
        /// The decision is blocked if either side is reserved; decisions that are not about war or
        /// peace are never reserved here.
        /// </summary>
        internal bool CouncilDiplomacyReserved(KingdomDecision decision) =>
            CouncilDiplomacyDecision(decision) &&
            (C.DiplomacyFactionReserved(decision.KingdomId) ||
             C.DiplomacyFactionReserved(decision.TargetKingdomId));

        /// <summary>
        /// Order-insensitive, so a live vote between A and B also counts as pending for (B, A). A
        /// null Politics or Decisions list gives false through the == true comparison.
        /// </summary>
        internal bool CouncilDiplomacyPending(string a, string b) =>
            State.Politics?.Decisions?.Any(d =>
                Campaign.CouncilIsLive(d) && CouncilDiplomacyDecision(d) &&
                ((d.KingdomId == a && d.TargetKingdomId == b) ||
                 (d.KingdomId == b && d.TargetKingdomId == a))) == true;

        /// <summary>
        /// Returns an empty string when the terms hold; otherwise it returns the first failing
        /// reason, so the order of the checks decides which message the player sees.
        /// </summary>
        internal string CouncilDiplomacyTermsReason(string kingdomId, string targetKingdomId, bool peace)
        {
            if (State.Diplomacy == null || !State.Diplomacy.Initialized)
                return "Diplomacy is unavailable.";
            var proposer = C.LivingDiplomacyRuler(kingdomId);
            var target = C.LivingDiplomacyRuler(targetKingdomId);
            if (proposer == null || target == null)
                return "Both kingdoms need a living ruler.";
            if (kingdomId == targetKingdomId)
                return "Choose another kingdom.";
            // AtWar must equal peace: peace needs a war now, and war needs peace now. For example,
            // peace=true while the kingdoms are not at war returns "already at peace".
            if (State.AtWar(kingdomId, targetKingdomId) != peace)
                return peace ? "These kingdoms are already at peace." : "These kingdoms are already at war.";
            if (!peace)
            {
                if (C.Allied(kingdomId, targetKingdomId))
                    return "These kingdoms are allies.";
                long daysLeft = C.TruceDaysRemaining(kingdomId, targetKingdomId);
                // A truce with zero or fewer days left no longer blocks war.
                return daysLeft <= 0 ? "" : "The truce lasts another " + daysLeft + " days.";
            }

            // The fixed price of peace. The proposal and the stale check both expect exactly this
            // amount.
            const long cost = 1000L;
            if (proposer.Gold < cost)
                return proposer.Name + " needs " + cost + " denars to fund the peace treaty.";
            // Refuses a negative balance, or one where adding the payment would overflow; for
            // example, a gold value of long.MaxValue - 999 is refused.
            if (target.Gold < 0 || target.Gold > long.MaxValue - cost)
                return "The other ruler can't take the payment.";
            // Keeps Clock.Day + TruceDays inside the long range.
            return State.Clock.Day <= long.MaxValue - TruceDays
                ? ""
                : "A truce cannot be recorded at this date.";
        }

        /// <summary>
        /// General council limits come first, then the terms from the player's kingdom, and then a
        /// reservation on the target kingdom.
        /// </summary>
        internal string ProposeCouncilDiplomacyReason(string targetKingdomId, bool peace)
        {
            string reason = C.NewCouncilProposalReason();
            if (reason.Length > 0) return reason;
            reason = CouncilDiplomacyTermsReason(State.PlayerClan.KingdomId, targetKingdomId, peace);
            if (reason.Length > 0) return reason;
            return C.DiplomacyFactionReserved(targetKingdomId)
                ? "Wait for the fighting involving these kingdoms to finish."
                : "";
        }

        public string ProposeKingdomWarReason(string targetKingdomId) =>
            ProposeCouncilDiplomacyReason(targetKingdomId, false);
        public string ProposeKingdomPeaceReason(string targetKingdomId) =>
            ProposeCouncilDiplomacyReason(targetKingdomId, true);
        public CommandResult ProposeKingdomWar(string targetKingdomId) =>
            ProposeCouncilDiplomacy(targetKingdomId, false);
        public CommandResult ProposeKingdomPeace(string targetKingdomId) =>
            ProposeCouncilDiplomacy(targetKingdomId, true);

        internal CommandResult ProposeCouncilDiplomacy(string targetKingdomId, bool peace)
        {
            string reason = ProposeCouncilDiplomacyReason(targetKingdomId, peace);
            if (reason.Length > 0) return CommandResult.Fail(reason);
            string kingdomId = State.PlayerClan.KingdomId;
            const long cost = 1000L;
            var d = C.NewCouncilDecision(kingdomId, State.PlayerClanId,
                peace ? KingdomDecisionKind.MakePeace : KingdomDecisionKind.DeclareWar);
            d.TargetKingdomId = targetKingdomId;
            d.TargetRulerClanId = C.ServiceRuler(targetKingdomId).Id;
            // The current stance's start minute, or -1 when there is no stance record. The stale
            // check compares against it, so any stance change made after the proposal invalidates
            // the decision.
            d.TargetStanceSinceMinute = State.FindStance(kingdomId, targetKingdomId)?.SinceMinute ?? -1L;
            // Only peace carries a payment and war stores zero, which is what the stale check
            // expects for each kind.
            d.TreatyPayment = peace ? cost : 0L;
            // Influence is spent when the proposal is made, whatever the vote; the treaty gold is
            // only moved if the vote passes.
            State.PlayerClan.Influence -= C.PlayerProposalCost();
            State.Politics.Decisions.Add(d);
            C.OpenCouncilDecision(d);
            C.TrainDiplomacy(50.0);
            State.Touch();
            return CommandResult.Success($"{(peace ? "Peace" : "War")} proposed. The council has two days to vote; " +
                $"{(peace ? "the ruler only pays if it passes and the terms still hold." : "the fighting only starts if it passes.")}");
        }

        /// <summary>
        /// Compares the snapshot taken at proposal time with the present state, then re-runs the
        /// terms checks. A decision can therefore also go stale when, for example, the proposer's
        /// gold has dropped below the payment.
        /// </summary>
        internal string CouncilDiplomacyStaleReason(KingdomDecision decision)
        {
            if (C.LivingDiplomacyRuler(decision.KingdomId)?.Id != decision.RulerClanId ||
                C.LivingDiplomacyRuler(decision.TargetKingdomId)?.Id != decision.TargetRulerClanId)
                return "A ruler in the treaty has changed.";
            if (decision.TreatyPayment != (decision.Kind == KingdomDecisionKind.MakePeace ? 1000L : 0L))
                return "The payment no longer matches the terms you saw.";
            if ((State.FindStance(decision.KingdomId, decision.TargetKingdomId)?.SinceMinute ?? -1L) !=
                decision.TargetStanceSinceMinute)
                return "Diplomacy changed after this was proposed.";
            return CouncilDiplomacyTermsReason(decision.KingdomId, decision.TargetKingdomId,
                decision.Kind == KingdomDecisionKind.MakePeace);
        }

        public CommandResult ApplyCouncilDiplomacy(KingdomDecision decision)
        {
            // The decision must be in the politics list, resolved, passed and not yet applied.
            if (!CouncilDiplomacyDecision(decision) ||
                State.Politics?.Decisions?.Contains(decision) != true ||
                decision.Status != KingdomDecisionStatus.Resolved || !decision.Passed ||
                State.AppliedEventIds.Contains(CouncilDiplomacyMandate + ":" + decision.Id))
                return CommandResult.Fail("There is no unused, passed council mandate for this treaty.");
            if (CouncilDiplomacyReserved(decision))
                return CommandResult.Fail("Wait for the fighting involving these kingdoms to finish.");
            // Any non-empty reason from C.CouncilStaleReason aborts the call before any state
            // changes.
            string stale = C.CouncilStaleReason(decision);
            if (stale.Length > 0) return CommandResult.Fail(stale);

            // The mandate is marked as used before the gold and stance change, so a second call
            // with the same decision fails the first check.
            State.AppliedEventIds.Add(CouncilDiplomacyMandate + ":" + decision.Id);
            string proposerId = decision.KingdomId, target = decision.TargetKingdomId;
            string summary;
            if (decision.Kind == KingdomDecisionKind.MakePeace)
            {
                // Looked up by the snapshot ids, which the stale check has just matched against
                // the living rulers.
                var proposer = State.Clans.Require(decision.RulerClanId);
                var targetRuler = State.Clans.Require(decision.TargetRulerClanId);
                summary = C.DiplomacyFactionName(proposerId) + "'s council agreed to peace with " + C.DiplomacyFactionName(target) +
                    ". " + proposer.Name + " paid " + decision.TreatyPayment + " denars to " + targetRuler.Name + " for a " + TruceDays + "-day truce.";
                // Paired transactions. The terms check has ensured that the proposer can pay and
                // that the target's balance will not overflow.
                State.Transact(proposer, -decision.TreatyPayment, LedgerAccount.Other, summary);
                State.Transact(targetRuler, decision.TreatyPayment, LedgerAccount.Other, summary);
                State.SetStance(proposerId, target, Stance.Peace);
                C.AddDiplomacyTruce(proposerId, target, proposer.Id, targetRuler.Id, decision.TreatyPayment);
            }
            else
            {
                // Expired truces for the pair are cleared before the stance flips to war.
                C.RemoveExpiredPairTruces(proposerId, target);
                State.SetStance(proposerId, target, Stance.War);
                summary = C.DiplomacyFactionName(proposerId) + "'s council declared war on " + C.DiplomacyFactionName(target) + ".";
            }
            C.FinishDiplomacyChange(proposerId, target, summary);
            return CommandResult.Success(summary);
        }

        /// <summary>
        /// The first rule that matches decides the vote. The proposer always votes for; then come
        /// friendship with the target ruler, unrest on its own lands, other wars, and finally
        /// strength and gold.
        /// </summary>
        internal bool CouncilDiplomacyPreference(KingdomDecision decision, Clan clan, out string reason)
        {
            bool peace = decision.Kind == KingdomDecisionKind.MakePeace;
            if (clan.Id == decision.ProposerClanId)
            {
                reason = "For: it proposed it.";
                return true;
            }
            // A relation of 20 or more with the target ruler favours peace and opposes war.
            if (C.ClanRelation(clan.Id, decision.TargetRulerClanId) >= 20)
            {
                reason = peace ? "For peace: their ruler's a friend." : "Against attacking a friend.";
                return peace;
            }
            // Any non-hideout settlement the clan owns counts if its loyalty is below 40 or it is
            // under siege.
            bool troubled = State.Settlements.Any(s => s.OwnerClanId == clan.Id &&
                s.Type != SettlementType.Hideout && (s.Loyalty < 40.0 || C.SiegeForSettlement(s.Id) != null));
            if (troubled)
            {
                reason = peace ? "For peace: its own lands are under pressure." : "Against another war while its lands are under pressure.";
                return peace;
            }
            // The proposing kingdom is already at war with a known faction other than the target;
            // both orientations of the stance pair are checked.
            bool heavyConflict = State.Stances.Any(s => s.Stance == Stance.War &&
                ((s.A == decision.KingdomId && s.B != decision.TargetKingdomId && C.KnownDiplomacyFaction(s.B)) ||
                 (s.B == decision.KingdomId && s.A != decision.TargetKingdomId && C.KnownDiplomacyFaction(s.A))));
            if (heavyConflict)
            {
                reason = peace ? "For: too many wars at once." : "Opposes opening another front.";
                return peace;
            }

            double strength = C.KingdomMilitaryStrength(decision.KingdomId);
            double targetStrength = C.KingdomMilitaryStrength(decision.TargetKingdomId);
            if (peace)
            {
                var relation = State.FindStance(decision.KingdomId, decision.TargetKingdomId);
                // For peace the kingdoms are at war, so SinceMinute marks when that war began;
                // 30240 or more minutes since then favours peace.
                if (relation != null && State.Clock.Minute - relation.SinceMinute >= 30240L)
                {
                    reason = "Favours ending a long war.";
                    return true;
                }
                // For example, strength 100 against a target of 95 gives 100 < 104.5, so the clan
                // votes for peace.
                if (strength < targetStrength * 1.1)
                {
                    reason = "For peace: nobody's clearly winning.";
                    return true;
                }
                if (clan.Gold < 1000L)
                {
                    reason = "For peace: its coffers need it.";
                    return true;
                }
                reason = "Against paying for peace while we're winning.";
                return false;
            }
            // A clan with less than 500 gold opposes any war that reaches this point.
            if (clan.Gold < 500L)
            {
                reason = "Against war: its coffers are low.";
                return false;
            }
            // Needs a shared frontier and at least 1.25 times the target's strength. For example,
            // 125 against 100 passes, while any strength of zero never does.
            bool opportunity = C.DiplomacyFrontier(decision.KingdomId, decision.TargetKingdomId) &&
                strength > 0.0 && strength >= targetStrength * 1.25;
            reason = opportunity ? "For war: a rival next door, and we're stronger." : "Against war: no shared border, no clear edge.";
            return opportunity;
        }
    }
}
