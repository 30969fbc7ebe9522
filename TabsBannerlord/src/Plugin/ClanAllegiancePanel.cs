/*
 * Draws the clan allegiance part of the campaign council screen: the per-clan Recruit or Expel
 * button, the clan tooltip text, and the confirmation page that follows a click. The panel keeps
 * no state of its own and reads and writes review fields on its CampaignUi host. A click starts a
 * council action and records the terms shown: a recruitment quote, or a snapshot string of the
 * clan's kingdom, leader and holdings. Each time the confirmation page draws, it recomputes those
 * terms and blocks submission with a warning if they differ. Confirming calls RecruitClan or
 * ProposeClanExpulsion on the campaign, and the action is cleared only when that succeeds.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    internal sealed class ClanAllegiancePanel
    {
        /// <summary>
        /// Host UI that owns the review fields; the read-only properties below forward to it, and
        /// writes go through Ui directly.
        /// </summary>
        private readonly CampaignUi Ui;
        internal ClanAllegiancePanel(CampaignUi host)
        {
            Ui = host;
        }

        private TabsBannerlord.Core.Campaign.Campaign C => Ui.C;

        private string _clanAllegianceReview => Ui._clanAllegianceReview;

        private ClanRecruitmentQuote _clanRecruitmentReview => Ui._clanRecruitmentReview;

        private CampaignUi.CouncilAction _councilAction => Ui._councilAction;

        private int _councilReviewInfluence => Ui._councilReviewInfluence;

        private string _councilReviewKingdom => Ui._councilReviewKingdom;

        private string _councilReviewPlayer => Ui._councilReviewPlayer;

        private string _councilReviewTarget => Ui._councilReviewTarget;

        private GUIStyle _heading => Ui._heading;

        /// <summary>
        /// The action line is chosen in this order: independent clan, ruling clan, the given
        /// defection reason, then a default. The lock line is added only for a positive cooldown.
        /// defectionReason must not be null, because its Length is read.
        /// </summary>
        internal string ClanAllegianceTooltip(Clan clan, string defectionReason, long cooldown)
        {
            var home = C.State.Kingdoms.Get(clan.KingdomId);
            var status = home != null ? "Relation with the ruling clan: " + C.ClanRelation(clan.Id, home.RulerClanId) + "." : "Independent clan.";
            var action = home == null ? "Only a kingdom ruler with a funded offer can recruit them." : home.RulerClanId == clan.Id ? "Ruling clan." : defectionReason.Length > 0 ? defectionReason : "Could leave its ruler at the next political update.";
            return status + "\n" + action + (cooldown > 0 ? "\nAllegiance locked for another " + cooldown + " days." : "");
        }

        /// <summary>
        /// Builds a comparison key from id, kingdom, leader and the sorted ids of owned non-village
        /// settlements, for example "c1|k2|h5|s3,s7". Sorting means a different settlement order
        /// alone never makes two keys differ. An unknown clan gives "".
        /// </summary>
        internal string ClanAllegianceSnapshot(string clanId)
        {
            var clan = C.State.Clans.Get(clanId);
            if (clan == null) return "";
            return clan.Id + "|" + clan.KingdomId + "|" + clan.LeaderHeroId + "|" + string.Join(",", C.State.Settlements.Where(s => s.Type != SettlementType.Village && s.OwnerClanId == clanId).Select(s => s.Id).OrderBy(id => id));
        }

        /// <summary>
        /// Joins every quote term that matters, with holding ids sorted, so two quotes with equal
        /// terms give equal strings. A null quote gives "".
        /// </summary>
        internal string ClanRecruitmentSnapshot(ClanRecruitmentQuote quote)
        {
            if (quote == null) return "";
            return string.Join("|", new[] { quote.ClanId, quote.LeaderHeroId, quote.SponsorClanId, quote.FromKingdomId, quote.ToKingdomId, quote.GoldCost.ToString(), quote.InfluenceCost.ToString(), quote.RequiredRelation.ToString(), quote.StartsWar.ToString(), quote.EndsWar.ToString(), string.Join(",", quote.HoldingIds.OrderBy(id => id)) });
        }

        internal void DrawClanAllegianceAction(Rect r, Clan clan)
        {
            // The button offers expulsion only when the clan shares the player's non-empty
            // kingdom. Otherwise, including when the player has no kingdom, it offers recruitment.
            var expelling = !string.IsNullOrEmpty(C.State.PlayerClan.KingdomId) && clan.KingdomId == C.State.PlayerClan.KingdomId;
            if (expelling)
            {
                var blocked = C.ProposeClanExpulsionReason(clan.Id);
                // An empty blocking reason enables the button. A non-empty reason both disables it
                // and becomes its tooltip.
                if (Ui.IconButton(r, UiIcon.Retreat, "Expel", blocked.Length == 0 ? "Look over an expulsion vote. The clan keeps its holdings, and if it has land it goes to war with you." : blocked, blocked.Length == 0))
                {
                    Ui.BeginCouncilAction(CampaignUi.CouncilAction.Expel, clan.Id);
                    // The snapshot and fee are taken at click time, so the confirmation page can
                    // detect a change and show the fee that was quoted.
                    Ui._clanAllegianceReview = ClanAllegianceSnapshot(clan.Id);
                    Ui._councilReviewInfluence = C.PlayerProposalCost();
                }
            }
            else
            {
                var quote = C.QuoteClanRecruitment(clan.Id);
                if (Ui.IconButton(r, UiIcon.Recruit, "Recruit", quote.Reason.Length > 0 ? quote.Reason : "Review recruitment for " + quote.GoldCost.ToString("N0") + " denars and " + quote.InfluenceCost + " influence. The clan brings its holdings.", quote.Reason.Length == 0))
                {
                    Ui.BeginCouncilAction(CampaignUi.CouncilAction.Recruit, clan.Id);
                    // The quote is kept exactly as shown. Later it is compared with a fresh quote
                    // and passed to RecruitClan.
                    Ui._clanRecruitmentReview = quote;
                }
            }
        }

        internal string ClanHoldingsNames(string clanId)
        {
            // Villages are left out here, as in the snapshot and the landless check, so all three
            // views count the same settlements as holdings.
            var held = C.State.Settlements.Where(s => s.Type != SettlementType.Village && s.OwnerClanId == clanId).OrderBy(s => s.Name).ToList();
            if (held.Count == 0) return "No holdings";
            return string.Join(", ", held.Select(s => s.Name));
        }

        internal void DrawClanExpulsionConsequence(Rect r, float y, string clanId)
        {
            // A clan with no non-village settlement becomes independent without a war. This choice
            // sets both the icon and the wording.
            bool landless = !C.State.Settlements.Any(s => s.Type != SettlementType.Village && s.OwnerClanId == clanId);
            Ui.RealmConfirmationFact(r, y, landless ? UiIcon.Flag : UiIcon.War, landless ? "Becomes independent · keeps its assets" : "Retains all holdings · war with your kingdom", "If passed: " + ClanHoldingsNames(clanId) + ". It keeps its troops, treasury, enterprises, garrisons, prisoners and governors, but loses its kingdom influence. " + (landless ? "No war is declared for this landless clan. " : "All clans in your kingdom enter war with it. ") + "Ruler–target relation −30; other vassals' relation with the ruler −5. The clan can't switch sides again for seven days.");
        }

        internal void DrawClanAllegianceConfirmation(Rect r)
        {
            var recruiting = _councilAction == CampaignUi.CouncilAction.Recruit;
            // The target clan may no longer exist, so a fallback name keeps the heading drawable.
            var target = C.State.Clans.Get(_councilReviewTarget)?.Name ?? "Unavailable clan";
            var heading = (recruiting ? "Recruit " : "Propose expulsion of ") + target;
            Ui.Icon(new Rect(r.x + 4f, r.y + 3f, 28f, 28f), recruiting ? UiIcon.Recruit : UiIcon.Retreat, Ui.Brass);
            GUI.Label(new Rect(r.x + 46f, r.y, r.width - 58f, 34f), new GUIContent(CampaignUi.Trim(heading, 82), heading), _heading);
            string review;
            if (recruiting)
            {
                var shown = _clanRecruitmentReview;
                // The quote is recomputed every frame. The review starts as the fresh quote's
                // blocking reason, and is replaced by a change warning if no quote was stored or
                // if the terms differ.
                var current = C.QuoteClanRecruitment(_councilReviewTarget);
                review = current.Reason;
                if (shown == null || ClanRecruitmentSnapshot(shown) != ClanRecruitmentSnapshot(current)) review = "The offer changed. Go back and check the new terms.";
                // The facts come from the stored quote, so the player sees the terms they chose.
                // Only the current relation in the last fact is live.
                if (shown != null)
                {
                    Ui.RealmConfirmationFact(r, 48f, UiIcon.Gold, shown.GoldCost.ToString("N0") + " denars · " + shown.InfluenceCost + " influence", "Paid straight from your treasury to the clan. Your influence is spent, and theirs from the old kingdom is lost.");
                    var oldKingdom = C.State.Kingdoms.Get(shown.FromKingdomId)?.Name ?? "Independent";
                    var newKingdom = C.State.Kingdoms.Get(shown.ToKingdomId)?.Name ?? "Unavailable kingdom";
                    Ui.RealmConfirmationFact(r, 88f, UiIcon.Flag, oldKingdom + " → " + newKingdom, target + " joins as a permanent member clan. Leader: " + (C.State.Heroes.Get(shown.LeaderHeroId)?.Name ?? "Unavailable leader") + ". Relation with your clan rises by up to 10." + (string.IsNullOrEmpty(shown.FromKingdomId) ? "" : " Relation with its former ruler falls by up to 20."));
                    var held = shown.HoldingIds.Count == 0 ? "No holdings" : string.Join(", ", shown.HoldingIds.Select(id => C.State.Settlements.Get(id)?.Name ?? id));
                    Ui.RealmConfirmationFact(r, 128f, UiIcon.Castle, "Brings: " + held, held + ". Its holdings stay its own; you get no fiefs.");
                    // The war can carry on only when the clan leaves a kingdom that is already at
                    // war with the one it joins. In that case the icon shows war even though
                    // StartsWar is false.
                    var warContinues = !string.IsNullOrEmpty(shown.FromKingdomId) && C.State.AtWar(shown.FromKingdomId, shown.ToKingdomId);
                    Ui.RealmConfirmationFact(r, 168f, shown.StartsWar || warContinues ? UiIcon.War : UiIcon.Peace, shown.StartsWar ? "War with " + oldKingdom : shown.EndsWar ? "Ends this clan's war with your kingdom" : warContinues ? "War with " + oldKingdom + " continues" : "No new war", shown.StartsWar ? "The clan keeps its lands. Your whole kingdom goes to war with its old one." : shown.EndsWar ? "Makes peace between this clan and everyone in your kingdom. It keeps any prisoners it holds." : warContinues ? "The war with its old kingdom goes on, but now the clan fights for you." : "Recruitment does not declare a new war.");
                    Ui.RealmConfirmationFact(r, 208f, UiIcon.Party, "Assets retained · prior influence forfeited · 7-day allegiance lock", "The clan keeps its troops, treasury, fiefs, garrisons, dungeons, governors, projects and businesses. Its old influence is lost. Relation needed: " + shown.RequiredRelation + "; current: " + current.Relation + ".");
                }
            }
            else
            {
                review = C.ProposeClanExpulsionReason(_councilReviewTarget);
                // A changed kingdom, leader or holdings set replaces any blocking reason with a
                // change warning.
                if (ClanAllegianceSnapshot(_councilReviewTarget) != _clanAllegianceReview) review = "The clan's allegiance or holdings changed. Go back and check again.";
                Ui.RealmConfirmationFact(r, 48f, UiIcon.Diplomacy, _councilReviewInfluence + " influence · 48-hour council vote", "The fee is paid now and not refunded. You still vote separately, and the clan gets a vote too. It will vote against.");
                Ui.RealmConfirmationFact(r, 88f, UiIcon.Castle, "Keeps: " + ClanHoldingsNames(_councilReviewTarget), "The expelled clan keeps everything. You get no land, troops or money.");
                DrawClanExpulsionConsequence(r, 128f, _councilReviewTarget);
                Ui.RealmConfirmationFact(r, 168f, UiIcon.Diplomacy, "−30 relation with target · −5 with other vassals", "These penalties hit the ruling clan only if the expulsion passes.");
                Ui.RealmConfirmationFact(r, 208f, UiIcon.Clock, "Prior influence forfeited · 7-day allegiance lock", "If expelled, the clan goes independent, keeps its assets and prisoners, and can't switch sides for seven days.");
            }
            // This check runs last, so a change of player clan or kingdom overrides every other
            // message on either path.
            if (_councilReviewPlayer != C.State.PlayerClanId || _councilReviewKingdom != C.State.PlayerClan.KingdomId) review = "Your allegiance changed. Go back and check again.";
            // The warning sits below the five facts, which are placed 40 units apart from 48 to
            // 208.
            if (review.Length > 0) Ui.RealmConfirmationFact(r, 254f, UiIcon.Warning, review, review);
            // Returning here skips the confirm button for this frame, after the action has been
            // cleared.
            if (Ui.IconButton(new Rect(r.x, r.yMax - 42f, 224f, 42f), UiIcon.Back, "Go back", "Change nothing. [Escape]")) { Ui.ClearCouncilAction(); return; }
            if (Ui.IconButton(new Rect(r.xMax - 324f, r.yMax - 42f, 324f, 42f), recruiting ? UiIcon.Recruit : UiIcon.Propose, recruiting ? "Recruit clan" : "Submit proposal", review.Length > 0 ? review : "Confirm the displayed terms.", review.Length == 0))
            {
                // Recruitment sends the stored quote, not the fresh one, so the campaign can check
                // that the terms the player saw still hold.
                var result = recruiting ? C.RecruitClan(_councilReviewTarget, _clanRecruitmentReview) : C.ProposeClanExpulsion(_councilReviewTarget);
                Ui.CommandFeedback(result);
                // State is cleared only on success; on failure the page stays open with the
                // feedback. An expulsion also sends the council view back to tab 0.
                if (result.Ok) { Ui.ClearCouncilAction(); Ui._councilScroll = Vector2.zero; if (!recruiting) Ui._councilTab = 0; }
            }
        }
    }
}
