/*
 * Lists every other surviving kingdom as a card, lets the player start a war or peace proposal
 * against one, and draws the confirmation page that submits that proposal or casts a ballot on an
 * existing war or peace vote. All review state lives on the host CampaignUi and is read through
 * forwarding properties. BeginCouncilDiplomacyProposal writes the gold, influence and a snapshot
 * string. DrawCouncilDiplomacyConfirmation rebuilds the snapshot each frame and disables the
 * action if it no longer matches. A successful command clears the action and returns to the first
 * council tab.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // Diplomacy inside the council. A diplomatic proposal is itself a 48-hour
    // council vote, so it is laid out, previewed and confirmed here.
    //
    // Reuses the campaign UI's layout and icons through small bridges rather
    // than duplicating windowing, scrolling or the icon button.
    internal sealed class CouncilDiplomacyPanel
    {
        /// <summary>
        /// The host owns all council review fields, the scroll position and the tab index; this
        /// panel reads them through the properties below and writes a few of them directly on the
        /// host.
        /// </summary>
        private readonly CampaignUi Ui;

        internal CouncilDiplomacyPanel(CampaignUi host)
        {
            Ui = host;
        }

        /// <summary>
        /// These forwarders are get-only, so every assignment in this class goes through Ui
        /// explicitly.
        /// </summary>
        private Campaign C => Ui.C;
        private CampaignUi.CouncilAction _councilAction => Ui._councilAction;
        private string _councilDiplomacyReview => Ui._councilDiplomacyReview;
        private string _councilReviewDecision => Ui._councilReviewDecision;
        private long _councilReviewGold => Ui._councilReviewGold;
        private int _councilReviewInfluence => Ui._councilReviewInfluence;
        private string _councilReviewKingdom => Ui._councilReviewKingdom;
        private string _councilReviewPlayer => Ui._councilReviewPlayer;
        private bool _councilReviewSupport => Ui._councilReviewSupport;
        private string _councilReviewTarget => Ui._councilReviewTarget;

        private GUIStyle _heading => Ui._heading;

        /// <summary>
        /// A null decision counts as non-diplomatic, and only the two kinds checked here qualify.
        /// </summary>
        internal bool CouncilDiplomacyDecision(KingdomDecision decision)
        {
            return decision != null && (decision.Kind == KingdomDecisionKind.DeclareWar ||
                                        decision.Kind == KingdomDecisionKind.MakePeace);
        }

        /// <summary>
        /// The decision is dereferenced without a null check; kinds not listed fall back to the
        /// flag icon.
        /// </summary>
        internal UiIcon CouncilDecisionIcon(KingdomDecision decision)
        {
            if (decision.Kind == KingdomDecisionKind.DeclareWar) return UiIcon.Sword;
            if (decision.Kind == KingdomDecisionKind.MakePeace) return UiIcon.Diplomacy;
            if (decision.Kind == KingdomDecisionKind.Policy) return UiIcon.Castle;
            if (decision.Kind == KingdomDecisionKind.ClanExpulsion) return UiIcon.Party;
            return UiIcon.Flag;
        }

        /// <summary>
        /// The result is a "|"-joined fingerprint of both rulers, their elimination flags, the
        /// payment, the stance and the active truces between the pair, compared ordinally later to
        /// detect changes. A missing kingdom or stance gives empty fields, and a missing stance
        /// time gives -1. For example, one truce signed on day 10 and ending on day 17 contributes
        /// "10:17" as the last field.
        /// </summary>
        internal string CouncilDiplomacySnapshot(string kingdomId, string targetId, long payment)
        {
            Kingdom kingdom = C.State.Kingdoms.Get(kingdomId);
            Kingdom target = C.State.Kingdoms.Get(targetId);
            StanceRecord relation = C.State.FindStance(kingdomId, targetId);
            // A truce matches in either A/B order and only while it ends after today. Sorting by
            // end day keeps the string stable, and the query runs lazily inside the join below.
            var pairTruces = C.State.Diplomacy.Truces
                .Where(t => t.EndsDay > C.State.Clock.Day &&
                    ((t.A == kingdomId && t.B == targetId) ||
                     (t.B == kingdomId && t.A == targetId)))
                .OrderBy(t => t.EndsDay);
            return string.Join("|",
                kingdomId,
                kingdom?.RulerClanId ?? "",
                kingdom?.IsEliminated.ToString() ?? "",
                targetId,
                target?.RulerClanId ?? "",
                target?.IsEliminated.ToString() ?? "",
                payment.ToString(),
                relation?.Stance.ToString() ?? "",
                (relation?.SinceMinute ?? -1).ToString(),
                string.Join(",", pairTruces.Select(t => t.SignedDay + ":" + t.EndsDay)));
        }

        /// <summary>
        /// Only DeclareWar gets the war text; any other kind is described with peace-treaty terms.
        /// </summary>
        internal string CouncilDiplomacyConsequenceTooltip(KingdomDecision decision)
        {
            if (decision.Kind == KingdomDecisionKind.DeclareWar)
            {
                return "If it passes, the whole kingdom goes to war. Not possible " +
                    "during a truce. Nobody's holdings or prisoners change hands.";
            }
            // Clan names come from the clan ids stored on the decision, with generic wording when
            // a clan is not found.
            string payer = C.State.Clans.Get(decision.RulerClanId)?.Name ?? "your kingdom's ruling clan";
            string payee = C.State.Clans.Get(decision.TargetRulerClanId)?.Name ?? "the target's ruling clan";
            return "A passed vote pays " + decision.TreatyPayment.ToString("N0") + " denars from " + payer +
                " to " + payee + " and signs a " + 7 +
                "-day truce for every clan on both sides. Nothing is paid if the vote fails. " +
                "Holdings and prisoners stay where they are.";
        }

        /// <summary>
        /// Peace proposals carry a fixed 1000-denar payment and war proposals carry none. The
        /// snapshot is taken after the gold is set, so the payment it records equals the value the
        /// confirmation page later passes back in.
        /// </summary>
        internal void BeginCouncilDiplomacyProposal(string targetId, bool peace)
        {
            Ui.BeginCouncilAction(peace ? CampaignUi.CouncilAction.ProposePeace : CampaignUi.CouncilAction.ProposeWar, targetId);
            Ui._councilReviewGold = peace ? 1000L : 0L;
            Ui._councilReviewInfluence = C.PlayerProposalCost();
            Ui._councilDiplomacyReview = CouncilDiplomacySnapshot(_councilReviewKingdom, targetId, _councilReviewGold);
        }

        internal void DrawCouncilDiplomacy(Rect r, string kingdomId)
        {
            // The kingdom doing the proposing and eliminated kingdoms are excluded, and sorting by
            // name then id gives a stable card order.
            var targets = C.State.Kingdoms.Where(k => !k.IsEliminated && k.Id != kingdomId)
                .OrderBy(k => k.Name).ThenBy(k => k.Id).ToList();
            // Cards sit in two columns with a 14-pixel gap. Content height is rows times 174,
            // which is the 162 card plus 12 spacing, with rows rounded up by (count + 1) / 2. Five
            // targets give 3 rows and a height of 522, unless the view is taller.
            float w = r.width - 24f, colW = (w - 14f) / 2f;
            Ui._councilScroll = GUI.BeginScrollView(r, Ui._councilScroll, new Rect(0f, 0f, w, Math.Max(r.height, ((targets.Count + 1) / 2) * 174f)));
            const float rowH = 162f;
            if (targets.Count == 0)
            {
                // With no targets the loop below does nothing, so this message is the only
                // content.
                Ui.EconomyEmpty(w, UiIcon.Diplomacy, "No other kingdoms");
            }
            for (int i = 0; i < targets.Count; i++)
            {
                Kingdom target = targets[i];
                Clan ruler = C.ServiceRuler(target.Id);
                Hero leader = C.State.Heroes.Get(ruler?.LeaderHeroId ?? "");
                bool war = C.State.AtWar(kingdomId, target.Id);
                long truceDays = C.TruceDaysRemaining(kingdomId, target.Id);
                StanceRecord relation = C.State.FindStance(kingdomId, target.Id);
                // Whole days are counted by flooring minutes at war divided by 1440, clamped to
                // zero. For example, 4000 minutes gives 2 days. With no stance record the current
                // minute is used, giving 0.
                long warDays = war ? Math.Max(0L, (C.State.Clock.Minute - (relation?.SinceMinute ?? C.State.Clock.Minute)) / 1440L) : 0L;
                // Even indices go left and odd indices go right, so index 3 lands in column 1, row
                // 1.
                float x = (i % 2) * (colW + 14f), y = (i / 2) * (rowH + 12f);
                var card = new Rect(x, y, colW, rowH);
                Ui.Surface(card, false);
                Ui.Icon(new Rect(x + 14f, y + 14f, 30f, 30f), war ? UiIcon.Sword : UiIcon.Diplomacy, CampaignUi.Hex(target.Color), war ? "At war" : "At peace");
                Ui.LabelLink(new Rect(x + 56f, y + 10f, colW - 72f, 30f), new GUIContent(CampaignUi.Trim(target.Name, 34), target.Name), _heading, target.Name, NameLinksPanel.KingdomLink(target.Id));
                Ui.IconValueLink(new Rect(x + 16f, y + 49f, colW - 32f, 25f), UiIcon.Party, CampaignUi.Trim(ruler?.Name ?? "No ruling clan", 42), "Ruling clan: " + (ruler?.Name ?? "Unavailable") + "\nLeader: " + (leader?.Name ?? "Unavailable"), Ui.Muted, ruler?.Name ?? "", NameLinksPanel.ClanLink(ruler?.Id));
                // The label gives war priority over a truce, while the icon on the next line shows
                // the clock whenever truce days remain.
                string relationLabel = war ? "War · " + warDays + " days" : truceDays > 0L ? "Truce · " + truceDays + " days" : "At peace";
                Ui.IconValue(new Rect(x + 16f, y + 81f, colW - 32f, 25f), truceDays > 0L ? UiIcon.Time : war ? UiIcon.Sword : UiIcon.Diplomacy, relationLabel, war ? "War has lasted " + warDays + " complete campaign days." : truceDays > 0L ? "War cannot be proposed during the remaining " + truceDays + " days of this truce." : "If it passes, your whole kingdom goes to war.", Ui.Muted);
                // A kingdom already at war shows the 1000-denar peace payment; otherwise it shows
                // the influence fee for proposing war.
                Ui.IconValue(new Rect(x + 16f, y + 121f, 170f, 26f), war ? UiIcon.Dream : UiIcon.Influence, war ? 1000L.ToString("N0") : C.PlayerProposalCost() + " influence", war ? "If passed, your ruling clan pays " + 1000L.ToString("N0") + " denars to " + (ruler?.Name ?? "the target's ruling clan") + ". Proposing separately costs " + C.PlayerProposalCost() + " influence." : "The fee is paid now, not refunded. War costs no gold.");
                // An empty reason means the proposal is allowed. Any text is shown as the tooltip
                // and disables the button.
                string why = war ? C.ProposeKingdomPeaceReason(target.Id) : C.ProposeKingdomWarReason(target.Id);
                if (Ui.IconButton(new Rect(x + 196f, y + 117f, colW - 210f, 32f), war ? UiIcon.Influence : UiIcon.Sword, war ? "Propose peace" : "Propose war", why.Length > 0 ? why : "Review a 48-hour council vote for " + C.PlayerProposalCost() + " influence.", why.Length == 0))
                {
                    // The war flag is passed as the peace argument, because being at war means the
                    // available proposal is peace.
                    BeginCouncilDiplomacyProposal(target.Id, war);
                }
            }
            GUI.EndScrollView();
        }

        internal void DrawCouncilDiplomacyConfirmation(Rect r, KingdomDecision decision)
        {
            // Vote means the player is casting a ballot on an existing decision, and terms come
            // from that decision. Any other action is a new proposal built from the stored review
            // fields.
            bool existing = _councilAction == CampaignUi.CouncilAction.Vote;
            bool peace = existing ? decision != null && decision.Kind == KingdomDecisionKind.MakePeace
                                  : _councilAction == CampaignUi.CouncilAction.ProposePeace;
            string kingdomId = existing ? decision?.KingdomId ?? _councilReviewKingdom : _councilReviewKingdom;
            string targetId = existing ? decision?.TargetKingdomId ?? "" : _councilReviewTarget;
            Kingdom target = C.State.Kingdoms.Get(targetId);
            // For a vote the paying clan is the one recorded on the decision. For a new proposal
            // it is the current ruler of the reviewing kingdom.
            Clan ruler = C.State.Clans.Get(existing ? decision?.RulerClanId ?? "" : C.State.Kingdoms.Get(kingdomId)?.RulerClanId ?? "");
            Clan targetRuler = C.State.Clans.Get(existing ? decision?.TargetRulerClanId ?? "" : target?.RulerClanId ?? "");
            long gold = existing ? decision?.TreatyPayment ?? 0L : _councilReviewGold;
            string subject = existing ? (_councilReviewSupport ? "Support: " : "Oppose: ") : "Propose ";
            string type = peace ? "peace with " : "war with ";
            string value = type + (target?.Name ?? "Unavailable kingdom");
            UiIcon icon = peace ? UiIcon.Influence : UiIcon.Sword;
            Ui.Icon(new Rect(r.x + 4f, r.y + 3f, 28f, 28f), icon, Ui.Brass);
            GUI.Label(new Rect(r.x + 46f, r.y, r.width - 58f, 34f), new GUIContent(CampaignUi.Trim(subject + value, 82), subject + value), _heading);
            string reason = existing ? C.CouncilVoteReason(_councilReviewTarget, _councilReviewSupport, _councilReviewInfluence) : peace ? C.ProposeKingdomPeaceReason(targetId) : C.ProposeKingdomWarReason(targetId);
            // These overrides replace the game's reason, so the submit button stays disabled. A
            // change of clan or kingdom is checked first. After that, a vote must match both the
            // stored decision snapshot and the diplomacy snapshot, while a proposal only needs the
            // diplomacy snapshot.
            if (_councilReviewPlayer != C.State.PlayerClanId || _councilReviewKingdom != C.State.PlayerClan.KingdomId)
                reason = "Your allegiance changed. Go back and check again.";
            else if ((existing && Ui.CouncilDecisionSnapshot(decision) != _councilReviewDecision) ||
                !string.Equals(CouncilDiplomacySnapshot(kingdomId, targetId, gold), _councilDiplomacyReview, StringComparison.Ordinal))
                reason = "The rulers or terms changed. Go back and check again.";
            // Influence of 30 maps to weight 4, 10 to weight 2, and any other amount to 1.
            int voteWeight = _councilReviewInfluence == 30 ? 4 : _councilReviewInfluence == 10 ? 2 : 1;
            Ui.RealmConfirmationFact(r, 48f, existing ? (_councilReviewSupport ? UiIcon.Approve : UiIcon.Decline) : UiIcon.Influence,
                existing ? voteWeight + " vote weight · " + _councilReviewInfluence + " influence · " + (decision == null ? "Unavailable" : Ui.CouncilTimeLeft(decision)) :
                         _councilReviewInfluence + " influence · " + 48 + "-hour council vote",
                existing ? "The influence goes at once. No changing your ballot, and no refund if the vote fails or falls through." :
                        "The fee is paid now, not refunded. You still have to vote. Needs a majority; a tie fails.");
            Ui.RealmConfirmationFact(r, 88f, icon, peace ? "Peace for every clan on both sides" : "Your whole kingdom goes to war",
                peace ? "If it passes: no more fighting, raids or sieges between them." : "If it passes, every clan on both sides is at war, parties and settlements included.");
            Ui.RealmConfirmationFact(r, 128f, UiIcon.Dream, peace ? (gold > 0L ? gold.ToString("N0") + " from " + (ruler?.Name ?? "your ruler") + " → " + (targetRuler?.Name ?? "the target's ruler") : "No gold payment") : "War costs no gold",
                peace ? "Paid only if it passes, from your ruler's treasury to theirs. A vassal proposing it pays only the influence. If a ruler changes or the money isn't there, it's cancelled and the influence is lost." : "War costs no gold. Influence spent on it is lost even if the vote fails.");
            Ui.RealmConfirmationFact(r, 168f, peace ? UiIcon.Time : UiIcon.Diplomacy, peace ? 7 + "-day truce from the agreement" : "Existing truces must be honoured",
                peace ? "Neither side can declare war until it ends. It starts when the agreement passes." : "You can't declare war through a truce. If the terms change, the proposal is cancelled and the influence lost.");
            Ui.RealmConfirmationFact(r, 208f, UiIcon.Castle, "Holdings, troops and prisoners stay with their owners", "No land, garrisons, troops or prisoners change hands. Ransoms are a separate deal. Any fight already under way finishes first.");
            // When the action is blocked, the warning row repeats the blocking reason instead of
            // the refund notice.
            Ui.RealmConfirmationFact(r, 254f, UiIcon.Warning, reason.Length > 0 ? reason : "Influence is not refunded if rejected or cancelled", reason.Length > 0 ? reason : "A new ruler, a change in diplomacy or a peace nobody can pay for cancels the vote. The influence is still lost.");
            // Returning right after clearing skips the submit button for this frame, because the
            // review state has just been reset.
            if (Ui.IconButton(new Rect(r.x, r.yMax - 42f, 224f, 42f), UiIcon.Back, "Go back", "Change nothing. [Escape]"))
            {
                Ui.ClearCouncilAction();
                return;
            }
            // The button is enabled only when no reason blocks it. A vote reuses the stored
            // target, support and influence, and a proposal dispatches on the peace flag.
            if (Ui.IconButton(new Rect(r.xMax - 324f, r.yMax - 42f, 324f, 42f), existing ? UiIcon.Diplomacy : icon, existing ? "Cast " + (_councilReviewSupport ? "support" : "opposition") : "Submit proposal", reason.Length > 0 ? reason : "Confirm the displayed terms.", reason.Length == 0))
            {
                CommandResult result = existing
                    ? C.VoteCouncil(_councilReviewTarget, _councilReviewSupport, _councilReviewInfluence)
                    : peace ? C.ProposeKingdomPeace(targetId) : C.ProposeKingdomWar(targetId);
                Ui.CommandFeedback(result);
                // On failure the page stays open with feedback, so the player can read it or go
                // back. On success the action is cleared and the scroll and tab are reset.
                if (result.Ok)
                {
                    Ui.ClearCouncilAction();
                    Ui._councilScroll = Vector2.zero;
                    Ui._councilTab = 0;
                }
            }
        }
    }
}
