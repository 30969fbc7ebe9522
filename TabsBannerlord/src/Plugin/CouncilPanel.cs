/*
 * Draws the kingdom council screen with Unity's immediate-mode GUI, redrawing it every frame from
 * live campaign state. DrawCouncil routes each frame to one tab view, or to the confirmation page
 * while an action is pending. Buttons that change the campaign do not act on click. They call
 * BeginCouncilAction or BeginCouncilVote, which record the action, its parameters and snapshots of
 * the data it depends on. DrawCouncilConfirmation then re-checks that record against live state
 * before it lets the matching Campaign command run. Abdication skips this page and uses a
 * two-click arm instead. All view and review state lives on the host CampaignUi, shared with its
 * other panels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The kingdom council view (tabs: decisions/policies/fiefs/clans/diplomacy), everything it proposes, and the confirmation each proposal, vote or gift needs. Built on
    /// <see cref="CampaignUi"/>'s shared helpers (Surface, Icon, TabButton...); and it shares the selected tab and scroll position with it.
    /// </summary>
    internal sealed class CouncilPanel
    {
        /// <summary>
        /// Host whose fields hold every piece of this panel's state and whose helpers do all the
        /// drawing; the panel keeps nothing of its own.
        /// </summary>
        private readonly CampaignUi Ui;

        internal CouncilPanel(CampaignUi host) => Ui = host;

    /// <summary>
    /// Read-only forwards to the host's fields. Being getters, they cannot be assigned, so every
    /// write in this class goes through Ui directly.
    /// </summary>
    private Campaign C => Ui.C;
    private float _abdicateArmedUntil => Ui._abdicateArmedUntil;
    private string _clanAllegianceReview => Ui._clanAllegianceReview;
    private CampaignUi.CouncilAction _councilAction => Ui._councilAction;
    private string _councilDiplomacyReview => Ui._councilDiplomacyReview;
    private string _councilFiefId => Ui._councilFiefId;
    private string _councilReviewDecision => Ui._councilReviewDecision;
    private long _councilReviewGold => Ui._councilReviewGold;
    private int _councilReviewInfluence => Ui._councilReviewInfluence;
    private string _councilReviewKingdom => Ui._councilReviewKingdom;
    private KingdomLaw _councilReviewLaw => Ui._councilReviewLaw;
    private string _councilReviewOwner => Ui._councilReviewOwner;
    private string _councilReviewPlayer => Ui._councilReviewPlayer;
    private RealmPolicy _councilReviewPolicy => Ui._councilReviewPolicy;
    private string _councilReviewRecipient => Ui._councilReviewRecipient;
    private bool _councilReviewRepeal => Ui._councilReviewRepeal;
    private bool _councilReviewSupport => Ui._councilReviewSupport;
    private string _councilReviewTarget => Ui._councilReviewTarget;
    private int _councilTab => Ui._councilTab;
    private int _councilVoteInfluence => Ui._councilVoteInfluence;
    private GUIStyle _heading => Ui._heading;
    private GUIStyle _muted => Ui._muted;
    private GUIStyle _small => Ui._small;

    /// <summary>
    /// Returns the view to its defaults: the Decisions tab, the 0-influence vote weight, both lists
    /// scrolled to the top, no selected fief, and no pending action.
    /// </summary>
    internal void ResetCouncilView()
    {
        Ui._councilTab = Ui._councilVoteInfluence = 0;
        Ui._councilScroll = Ui._councilRecipientScroll = Vector2.zero;
        Ui._councilFiefId = "";
        ClearCouncilAction();
    }

    /// <summary>
    /// Wipes the pending action and the string, gold and influence fields it recorded. The policy,
    /// law, repeal and support fields are not reset here. Every begin path that later reads one of
    /// them assigns it after calling BeginCouncilAction.
    /// </summary>
    internal void ClearCouncilAction()
    {
        Ui._councilAction = CampaignUi.CouncilAction.None;
        Ui._councilReviewTarget = Ui._councilReviewRecipient = Ui._councilReviewOwner = "";
        Ui._councilReviewKingdom = Ui._councilReviewPlayer = Ui._councilReviewDecision = "";
        Ui._councilReviewGold = 0;
        Ui._councilReviewInfluence = 0;
        Ui._clanRecruitmentReview = null;
        Ui._clanAllegianceReview = "";
        Ui._councilDiplomacyReview = "";
    }

    /// <summary>
    /// Closes an open confirmation and reports whether one was open, so a caller can tell whether
    /// the dismissal consumed its input.
    /// </summary>
    internal bool DismissCouncilConfirmation()
    {
        if (_councilAction == CampaignUi.CouncilAction.None) return false;
        ClearCouncilAction();
        return true;
    }

    /// <summary>
    /// Draws the tab strip and the crown label, then exactly one content view. A pending action
    /// takes precedence over every tab.
    /// </summary>
    internal void DrawCouncil(Rect r)
    {
        // These three arrays are index-aligned, and each index is the _councilTab value for that
        // tab: 0 Decisions, 1 Policies, 2 Fiefs, 3 Clans, 4 Diplomacy.
        string[] names = { "Decisions", "Policies", "Fiefs", "Clans", "Diplomacy" };
        UiIcon[] icons = { UiIcon.Chronicle, UiIcon.Flag, UiIcon.Castle, UiIcon.Party, UiIcon.Diplomacy };
        string[] tips = { "Open ballots and recent council decisions.", "The realm's tax policy and laws. The council votes each one in or out.",
            "Propose giving away a town or castle. Needs a majority.", "Clan relations, recruitment, expulsion and gifts.",
            "Propose war or a funded peace agreement for your kingdom." };
        // Tabs sit 158 px apart and are 146 px wide. Switching tabs resets both scroll positions
        // and drops any pending action, so a review never outlives the tab that started it.
        for (int i = 0; i < names.Length; i++)
            if (Ui.TabButton(new Rect(r.x + i * 158, r.y, 146, 32), icons[i], names[i], tips[i], true, _councilTab == i))
            { Ui._councilTab = i; Ui._councilScroll = Ui._councilRecipientScroll = Vector2.zero; ClearCouncilAction(); }
        // Null for an independent clan, or when the kingdom id is not found; later code treats
        // null the same as an eliminated kingdom.
        Kingdom kingdom = C.State.Kingdoms.Get(C.State.PlayerClan.KingdomId);
        // An empty string means the player holds a council seat; otherwise it explains why not and
        // replaces the default tooltip.
        string seatReason = C.PlayerCouncilReason();
        // Starts at x + 796, just past the fifth tab, which ends at 4 × 158 + 146 = 778.
        Ui.IconValue(new Rect(r.x + 796, r.y + 2, r.width - 796, 28), UiIcon.Crown, CampaignUi.Trim(kingdom?.Name ?? "Independent", 26), seatReason.Length > 0 ? seatReason : "Council member. One ballot per clan; a tie fails. Influence spent on proposals or votes is gone.", Ui.Muted);
        Rect content = new Rect(r.x, r.y + 48, r.width, r.height - 48);
        // While an action is pending, its confirmation page replaces the whole content area,
        // whichever tab is selected.
        if (_councilAction != CampaignUi.CouncilAction.None) { DrawCouncilConfirmation(content); return; }
        // Clans are checked before the kingdom, so independent players can still see clans, give
        // gifts and act on allegiance.
        if (_councilTab == 3) { DrawCouncilClans(content); return; }
        // The remaining tabs need a living kingdom, so this placeholder shows the seat reason
        // instead.
        if (kingdom == null || kingdom.IsEliminated)
        {
            Ui.Icon(new Rect(content.center.x - 28, content.y + 70, 56, 56), UiIcon.Crown, Ui.Muted);
            GUI.Label(new Rect(content.center.x - 240, content.y + 146, 480, 36), "No kingdom council", _heading);
            Ui.IconValue(new Rect(content.x + 80, content.y + 202, content.width - 160, 28), UiIcon.Info, CampaignUi.Trim(seatReason, 88), seatReason, Ui.Muted);
            return;
        }
        if (_councilTab == 1) { DrawCouncilPolicies(content, kingdom.Id); return; }
        if (_councilTab == 2) { DrawCouncilFiefs(content, kingdom.Id); return; }
        if (_councilTab == 4) { Ui.DrawCouncilDiplomacy(content, kingdom.Id); return; }
        DrawCouncilDecisions(content, kingdom.Id);
    }

    /// <summary>
    /// Balanced and any other value fall through to the default arm; the same holds for the effects
    /// text below.
    /// </summary>
    internal string CouncilPolicyName(RealmPolicy policy) => policy switch
    { RealmPolicy.WarLevy => "War levy", RealmPolicy.LocalCharters => "Local charters", _ => "Balanced rule" };

    internal string CouncilPolicyEffects(RealmPolicy policy) => policy switch
    { RealmPolicy.WarLevy => "Settlement taxes +15%; loyalty −0.5 per day.", RealmPolicy.LocalCharters => "Settlement taxes −10%; loyalty +0.5 per day.", _ => "Normal taxes; no effect on loyalty." };

    /// <summary>
    /// Diplomacy decisions are checked first. A kind matched by none of the branches is titled by
    /// its policy. Missing kingdoms, clans or settlements get placeholder names, so titles still
    /// render after their subjects are gone.
    /// </summary>
    internal string CouncilDecisionTitle(KingdomDecision decision)
    {
        if (Ui.CouncilDiplomacyDecision(decision)) return (decision.Kind == KingdomDecisionKind.MakePeace ? "Peace with " : "War with ") + (C.State.Kingdoms.Get(decision.TargetKingdomId)?.Name ?? "Unavailable kingdom");
        if (decision.Kind == KingdomDecisionKind.ClanExpulsion) return "Expel " + (C.State.Clans.Get(decision.TargetClanId)?.Name ?? "Unavailable clan");
        // A ruler election names both contenders, and "?" stands in for either one that no longer
        // exists.
        if (decision.Kind == KingdomDecisionKind.RulerElection) return (decision.Abdication ? "Abdication · " : "The crown · ") + (C.State.Clans.Get(decision.CandidateClanId)?.Name ?? "?") + " or " + (C.State.Clans.Get(decision.RivalClanId)?.Name ?? "?");
        if (decision.Kind == KingdomDecisionKind.FiefGrant) return (C.State.Settlements.Get(decision.SettlementId)?.Name ?? "Unavailable fief") + " → " + (C.State.Clans.Get(decision.RecipientClanId)?.Name ?? "Unavailable clan");
        if (decision.Kind == KingdomDecisionKind.Law) return (decision.Repeal ? "Repeal " : "Enact ") + KingdomLaws.Name(decision.Law);
        return CouncilPolicyName(decision.Policy);
    }

    /// <summary>A law's summary, its effects and the law it cannot stand beside.</summary>
    internal static string CouncilLawEffects(KingdomLaw law)
    {
        KingdomLawDef def = KingdomLaws.Get(law);
        return def == null ? "Unknown policy." : def.Summary + "\n" + def.Effects + (def.Excludes != KingdomLaw.None ? "\nCannot stand beside " + KingdomLaws.Name(def.Excludes) + "." : "");
    }

    /// <summary>A compact snapshot of a decision's fields. Casting a ballot re-checks it, the same way a grant re-checks its settlement's owner.</summary>
    internal string CouncilDecisionSnapshot(KingdomDecision decision)
    {
        // A null decision yields an empty string. So if a reviewed decision disappears, the live
        // snapshot ("") no longer matches the stored one, and the ballot is blocked.
        return decision == null ? "" : string.Join("|", decision.Id, decision.KingdomId, decision.ProposerClanId, decision.RulerClanId, decision.Kind.ToString(),
            decision.SettlementId, decision.OwnerClanId, decision.RecipientClanId, decision.SourceSiegeId, decision.TargetClanId, decision.TargetKingdomId,
            decision.TargetRulerClanId, decision.TreatyPayment.ToString(), decision.TargetStanceSinceMinute.ToString(), decision.Policy.ToString(), decision.Law.ToString(), decision.Repeal.ToString(), decision.OpenedMinute.ToString(), decision.ClosesMinute.ToString());
    }

    /// <summary>
    /// Finished and queued decisions show their status. Open ones show the time left, never
    /// negative, rounded up to whole hours from 60 minutes on. For example, 61 minutes gives (61 +
    /// 59) / 60 = 2, so "2h left"; 60 gives "1h left"; 59 stays "59m left".
    /// </summary>
    internal string CouncilTimeLeft(KingdomDecision decision)
    {
        if (decision.Status == KingdomDecisionStatus.Queued) return "Queued";
        if (decision.Status == KingdomDecisionStatus.Cancelled) return "Cancelled";
        if (decision.Status == KingdomDecisionStatus.Resolved) return decision.Passed ? "Passed" : "Rejected";
        long minutes = Math.Max(0, decision.ClosesMinute - C.State.Clock.Minute);
        return minutes >= 60 ? ((minutes + 59) / 60) + "h left" : minutes + "m left";
    }

    /// <summary>
    /// One line per cast ballot. A clan that can no longer be found is listed by its raw id.
    /// </summary>
    internal string CouncilBallotTooltip(KingdomDecision decision) => "Ballots cast. 0 / 10 / 30 influence buys a weight of 1 / 2 / 4. A clan that leaves before the count loses its vote, and doesn't get the influence back. Once resolved, totals are final.\n" +
        string.Join("\n", decision.Ballots.Select(b => (C.State.Clans.Get(b.ClanId)?.Name ?? b.ClanId) + ": " + (b.Support ? "support" : "oppose") + ", " + b.InfluenceSpent + " influence"));

    /// <summary>
    /// Draws the vote-weight selector, the ruler's abdicate button and one card per decision of
    /// this kingdom. Each card shows live totals, a forecast of the uncast votes and, while voting
    /// is open, the player's ballot buttons.
    /// </summary>
    internal void DrawCouncilDecisions(Rect r, string kingdomId)
    {
        Ui.IconValue(new Rect(r.x, r.y + 2, 182, 28), UiIcon.Diplomacy, "Vote weight", "Choose how much influence to put in, then for or against. One ballot per clan, and no taking it back.", Ui.Muted);
        // Index-aligned pairs, giving 0 → 1, 10 → 2 and 30 → 4. The confirmation page derives the
        // weight from the same mapping.
        int[] amounts = { 0, 10, 30 };
        int[] weights = { 1, 2, 4 };
        for (int i = 0; i < amounts.Length; i++)
            if (Ui.IconButton(new Rect(r.x + 190 + i * 118, r.y, 106, 32), UiIcon.Diplomacy, amounts[i] + " · " + weights[i] + "×", "Spend " + amounts[i] + " influence for a ballot with weight " + weights[i] + ". No refund, even if it fails or is cancelled.", true, _councilVoteInfluence == amounts[i])) Ui._councilVoteInfluence = amounts[i];
        // True only when the player's clan is the serving ruler. A null ruler compares false.
        bool rulerView = C.ServiceRuler(kingdomId)?.Id == C.State.PlayerClanId;
        // The ballot label gives up 200 px to make room for the abdicate button when the player
        // rules.
        Ui.IconValue(new Rect(r.x + 566, r.y + 2, r.width - 566 - (rulerView ? 200 : 0), 28), UiIcon.Clock, "48h ballot", "Other clans vote at the deadline. Until then these are guesses and can change. A tie fails.", Ui.Muted);
        if (rulerView)
        {
            // Armed means a first click happened less than 4 seconds ago. Unscaled time keeps that
            // window running even when the game's time scale is slowed or paused.
            string reason = C.AbdicateReason(); bool armed = _abdicateArmedUntil > Time.unscaledTime;
            // The button is enabled only when AbdicateReason is empty; otherwise that reason
            // becomes its tooltip.
            if (Ui.IconButton(new Rect(r.xMax - 194, r.y, 194, 32), UiIcon.Crown, armed ? "Confirm abdication" : "Abdicate", reason.Length > 0 ? reason : "Give up the crown. The council chooses between the two strongest other clans over two days; you rule until then and stay a vassal after. " + (armed ? "Click again to confirm." : "Click twice to confirm."), reason.Length == 0, armed))
            {
                // A second click inside the window disarms the button and then abdicates. A first
                // click, or any click after the window lapses, only re-arms it.
                if (armed) { Ui._abdicateArmedUntil = 0; Ui.CommandFeedback(C.Abdicate()); }
                else Ui._abdicateArmedUntil = Time.unscaledTime + 4.0f;
            }
        }
        // Orders rows as open ballots, then queued, then resolved or cancelled. Queued rows run
        // oldest first, by ascending creation time, since they open in turn. The others run newest
        // first, through the negated key. Id breaks ties so the order stays stable from frame to
        // frame.
        List<KingdomDecision> rows = C.State.Politics.Decisions
            .Where(d => d.KingdomId == kingdomId).OrderBy(d => d.Status == KingdomDecisionStatus.Voting ? 0 : d.Status == KingdomDecisionStatus.Queued ? 1 : 2).ThenBy(d => d.Status == KingdomDecisionStatus.Queued ? d.CreatedMinute : -d.CreatedMinute).ThenBy(d => d.Id).ToList();
        Rect list = new Rect(r.x, r.y + 44, r.width, r.height - 44);
        float width = r.width - 24;
        // Each row takes 164 px, and the scroll content is never shorter than the viewport.
        Ui._councilScroll = GUI.BeginScrollView(list, Ui._councilScroll, new Rect(0, 0, width, Math.Max(list.height, rows.Count * 164)));
        if (rows.Count == 0) Ui.EconomyEmpty(width, UiIcon.Chronicle, "No council decisions");
        for (int i = 0; i < rows.Count; i++)
        {
            KingdomDecision decision = rows[i]; float y = i * 164;
            Ui.Surface(new Rect(0, y, width, 152));
            // "Selected" means the ballot is open. Those cards get the brass outline and are the
            // only ones where the player can vote.
            bool selected = decision.Status == KingdomDecisionStatus.Voting;
            if (selected) Ui.Outline(new Rect(0, y, width, 152), Ui.Brass);
            Ui.IconValue(new Rect(14, y + 12, width - 228, 30), Ui.CouncilDecisionIcon(decision), CampaignUi.Trim(CouncilDecisionTitle(decision), 74), CouncilDecisionTitle(decision));
            // A clock for open or queued decisions, then a check or a cross for passed or failed
            // ones. The tooltip falls back to a generic line while Result is empty.
            Ui.IconValue(new Rect(width - 208, y + 14, 194, 26), selected || decision.Status == KingdomDecisionStatus.Queued ? UiIcon.Clock : decision.Passed ? UiIcon.Check : UiIcon.Close, CouncilTimeLeft(decision), decision.Result.Length > 0 ? decision.Result : "The council decides at the deadline.", Ui.Muted);
            // Totals from ballots already cast, as the campaign weighs them.
            int support = C.CouncilSupportWeight(decision, true), oppose = C.CouncilSupportWeight(decision, false);
            Ui.IconValue(new Rect(16, y + 54, 206, 26), UiIcon.Check, "For " + support, CouncilBallotTooltip(decision));
            Ui.IconValue(new Rect(230, y + 54, 206, 26), UiIcon.Close, "Against " + oppose, CouncilBallotTooltip(decision), Ui.Muted);
            // Clans still expected to vote: council members other than the player that have not
            // cast a ballot. On an open decision they must also be in its eligible list; on a
            // queued one, every member counts.
            List<Clan> memberClans = C.CouncilMembers(kingdomId).Where(clan => clan.Id != C.State.PlayerClanId && (decision.Status == KingdomDecisionStatus.Queued || decision.EligibleClanIds.Contains(clan.Id)) && decision.Ballots.All(ballot => ballot.ClanId != clan.Id)).ToList();
            // The forecast weight is an estimate: 2 if a clan holds at least 10 influence,
            // otherwise 1. For example, clans with 12 and 4 influence that both lean toward
            // support add +3.
            int memberSupport = memberClans.Where(clan => C.CouncilPreference(decision, clan)).Sum(clan => clan.Influence >= 10 ? 2 : 1);
            int memberOppose = memberClans.Where(clan => !C.CouncilPreference(decision, clan)).Sum(clan => clan.Influence >= 10 ? 2 : 1);
            string preview = "How the other clans look set to vote, by today's influence. It can change before the deadline.\n" + string.Join("\n", memberClans.Select(clan => clan.Name + ": " + (C.CouncilPreference(decision, clan) ? "support" : "oppose") + " (weight " + (clan.Influence >= 10 ? 2 : 1) + ") — " + C.CouncilPreferenceReason(decision, clan)));
            // Open and queued decisions show the forecast with per-clan reasons; finished ones
            // show their result instead.
            Ui.IconValue(new Rect(452, y + 54, width - 468, 26), UiIcon.Scout, selected || decision.Status == KingdomDecisionStatus.Queued ? "Forecast +" + memberSupport + " / −" + memberOppose : CampaignUi.Trim(decision.Result, 55), selected || decision.Status == KingdomDecisionStatus.Queued ? preview : decision.Result, Ui.Muted);
            CouncilBallot playerBallot = decision.Ballots.FirstOrDefault(ballot => ballot.ClanId == C.State.PlayerClanId);
            // Ballot buttons appear only on an open decision the player has not voted on yet. One
            // ballot per clan is enforced by hiding them afterwards.
            if (selected && playerBallot == null)
            {
                string supportReason = C.CouncilVoteReason(decision.Id, true, _councilVoteInfluence), opposeReason = C.CouncilVoteReason(decision.Id, false, _councilVoteInfluence);
                // In a ruler election, support means the candidate clan and opposition means the
                // rival, so the buttons name the two clans.
                bool clanVote = decision.Kind == KingdomDecisionKind.RulerElection;
                string supportLabel = clanVote ? "For " + CampaignUi.Trim(C.State.Clans.Get(decision.CandidateClanId)?.Name ?? "", 20) : "Support", opposeLabel = clanVote ? "For " + CampaignUi.Trim(C.State.Clans.Get(decision.RivalClanId)?.Name ?? "", 20) : "Oppose";
                // A click opens the review page rather than voting. Each button is enabled only
                // when its vote reason is empty at the chosen influence.
                if (Ui.IconButton(new Rect(14, y + 104, 230, 34), clanVote ? UiIcon.Crown : UiIcon.Check, supportLabel, supportReason.Length > 0 ? supportReason : "Review a supporting ballot for " + _councilVoteInfluence + " influence.", supportReason.Length == 0)) BeginCouncilVote(decision, true);
                if (Ui.IconButton(new Rect(256, y + 104, 230, 34), clanVote ? UiIcon.Crown : UiIcon.Close, opposeLabel, opposeReason.Length > 0 ? opposeReason : "Review an opposing ballot for " + _councilVoteInfluence + " influence.", opposeReason.Length == 0)) BeginCouncilVote(decision, false);
            }
            else Ui.IconValue(new Rect(16, y + 108, 470, 26), playerBallot == null ? UiIcon.Info : playerBallot.Support ? UiIcon.Check : UiIcon.Close, playerBallot == null ? (decision.Status == KingdomDecisionStatus.Queued ? "Awaiting a council opening" : "Ballot closed") : "Your ballot: " + (playerBallot.Support ? "support" : "oppose") + " · " + playerBallot.InfluenceSpent, playerBallot == null ? decision.Result : "Your vote is final. " + playerBallot.InfluenceSpent + " influence was spent.", Ui.Muted);
            Clan proposer = C.State.Clans.Get(decision.ProposerClanId);
            // The proposer's tooltip depends on the kind: diplomacy consequences, expulsion terms,
            // or a note on captured fiefs. A missing proposer shows as "Council".
            Ui.IconValueLink(new Rect(510, y + 108, width - 526, 26), UiIcon.Hero, CampaignUi.Trim(proposer?.Name ?? "Council", 42), Ui.CouncilDiplomacyDecision(decision) ? Ui.CouncilDiplomacyConsequenceTooltip(decision) : decision.Kind == KingdomDecisionKind.ClanExpulsion ? "Proposed by the ruler. If expelled, the clan keeps everything, and a landed one goes to war with the kingdom." : "Proposed by this clan. A captured fief stays with whoever took it until a grant passes.", Ui.Muted, proposer?.Name ?? "", NameLinksPanel.ClanLink(proposer?.Id));
        }
        // Must pair with BeginScrollView above, so nothing in this method returns early between
        // the two calls.
        GUI.EndScrollView();
    }

    /// <summary>
    /// Draws three tax-policy cards, then every law grouped by its Group. Each card and law offers
    /// a proposal that goes through the confirmation page.
    /// </summary>
    internal void DrawCouncilPolicies(Rect r, string kingdomId)
    {
        RealmPolicy current = C.RealmPolicyFor(kingdomId);
        RealmPolicy[] policies = { RealmPolicy.Balanced, RealmPolicy.LocalCharters, RealmPolicy.WarLevy };
        // Grouping keeps the order in which KingdomLaws.All lists the groups and their laws;
        // drawing and height both rely on it.
        List<System.Linq.IGrouping<string, KingdomLawDef>> groups = KingdomLaws.All.GroupBy(d => d.Group).ToList();
        float width = r.width - 24;
        // The height is estimated before drawing. 236 covers the policy cards and the laws header,
        // each group adds 34 for its label and 62 per law, and 20 pads the bottom. For example,
        // groups of 3 and 2 laws give 236 + 220 + 158 + 20 = 634 px.
        float listHeight = 236 + System.Linq.Enumerable.Sum(groups, g => 34 + g.Count() * 62) + 20;
        Ui._councilScroll = GUI.BeginScrollView(r, Ui._councilScroll, new Rect(0, 0, width, Math.Max(r.height, listHeight)));
        Ui.SectionLabel(new Rect(0, 0, width, 22), "Realm tax policy · one at a time");
        // Three equal cards with two 14 px gaps. For example, a width of 976 gives (976 − 28) / 3
        // = 316 px per card.
        float gap = 14, cardWidth = (width - gap * 2) / 3;
        for (int i = 0; i < policies.Length; i++)
        {
            RealmPolicy policy = policies[i]; bool selected = policy == current;
            Rect card = new Rect(i * (cardWidth + gap), 28, cardWidth, 156);
            Ui.Surface(card);
            if (selected) Ui.Outline(card, Ui.Brass);
            Ui.Icon(new Rect(card.x + 16, card.y + 14, 28, 28), policy == RealmPolicy.WarLevy ? UiIcon.War : policy == RealmPolicy.LocalCharters ? UiIcon.Star : UiIcon.Flag, Ui.Brass);
            GUI.Label(new Rect(card.x + 56, card.y + 12, cardWidth - 72, 30), CouncilPolicyName(policy), _heading);
            Ui.IconValue(new Rect(card.x + 16, card.y + 54, cardWidth - 32, 26), UiIcon.Gold, policy == RealmPolicy.WarLevy ? "+15% taxes · −0.5 loyalty" : policy == RealmPolicy.LocalCharters ? "−10% taxes · +0.5 loyalty" : "Standard taxes", CouncilPolicyEffects(policy));
            string reason = C.ProposePolicyReason(policy);
            // Disabled for the policy already in force, and whenever ProposePolicyReason returns a
            // reason.
            if (Ui.IconButton(new Rect(card.x + 14, card.y + 102, cardWidth - 28, 40), selected ? UiIcon.Check : UiIcon.Edit, selected ? "Current policy" : "Propose · " + C.PlayerProposalCost(), reason.Length > 0 ? reason : "Review a 48-hour policy vote. " + C.PlayerProposalCost() + " influence. If it passes, it replaces the current policy.", !selected && reason.Length == 0))
            { BeginCouncilAction(CampaignUi.CouncilAction.Policy, ""); Ui._councilReviewPolicy = policy; Ui._councilReviewInfluence = C.PlayerProposalCost(); }
        }
        // Standing policies. A kingdom carries any number of them at once; each goes in or out by its own 48-hour council vote, and clans vote for whatever suits their holdings.
        float y = 196;
        List<KingdomLaw> inForce = C.LawsInForce(kingdomId);
        Ui.IconValue(new Rect(4, y, width - 8, 28), UiIcon.Info, "Kingdom policies · " + inForce.Count + " in force", "Any number of laws can stand at once. Each goes in or out by a 48-hour council vote, and the clans vote for whatever suits their own holdings. Your kingdom's other clans bring proposals of their own about once a week.", Ui.Muted);
        y += 40;
        foreach (System.Linq.IGrouping<string, KingdomLawDef> group in groups)
        {
            Ui.SectionLabel(new Rect(0, y, width, 22), group.Key);
            y += 30;
            foreach (KingdomLawDef def in group)
            {
                // Whether this law is in force decides both its look and whether the button
                // proposes enacting or repealing it.
                bool active = inForce.Contains(def.Law);
                Rect card = new Rect(0, y, width, 54);
                Ui.Surface(card);
                if (active) Ui.Outline(card, Ui.Brass);
                Ui.Icon(new Rect(14, y + 13, 28, 28), active ? UiIcon.Check : UiIcon.Edit, active ? Ui.Brass : Ui.Muted);
                GUI.Label(new Rect(54, y + 4, 300, 26), new GUIContent(def.Name, CouncilLawEffects(def.Law)), _heading);
                GUI.Label(new Rect(54, y + 28, 300, 22), active ? "In force" : "Not in force", _small);
                GUI.Label(new Rect(364, y + 6, width - 364 - 214, 44), new GUIContent(CampaignUi.Trim(def.Effects, 120), CouncilLawEffects(def.Law)), _muted);
                string lawReason = C.ProposeLawReason(def.Law, active);
                if (Ui.IconButton(new Rect(width - 200, y + 8, 186, 38), active ? UiIcon.Close : UiIcon.Plus, (active ? "Repeal · " : "Enact · ") + C.PlayerProposalCost(), lawReason.Length > 0 ? lawReason : "Review a 48-hour vote to " + (active ? "repeal " : "enact ") + def.Name + " for " + C.PlayerProposalCost() + " influence.", lawReason.Length == 0))
                { BeginCouncilAction(CampaignUi.CouncilAction.Law, ""); Ui._councilReviewLaw = def.Law; Ui._councilReviewRepeal = active; Ui._councilReviewInfluence = C.PlayerProposalCost(); }
                y += 62;
            }
        }
        GUI.EndScrollView();
    }

    /// <summary>
    /// Lists every town and castle whose owner clan belongs to this kingdom. For the selected one,
    /// it lists each council clan it could be granted to.
    /// </summary>
    internal void DrawCouncilFiefs(Rect r, string kingdomId)
    {
        // Sorted by name, then id, so equal names keep a fixed order.
        List<Settlement> holdings = C.State.Settlements.Where(s => (s.Type == SettlementType.Town || s.Type == SettlementType.Castle) && C.State.Clans.Get(s.OwnerClanId)?.KingdomId == kingdomId).OrderBy(s => s.Name).ThenBy(s => s.Id).ToList();
        // Keeps the stored selection while that fief is still held, otherwise falls back to the
        // first one. The result is written back, and it is empty when the kingdom holds no fiefs.
        Settlement selected = holdings.FirstOrDefault(s => s.Id == _councilFiefId) ?? holdings.FirstOrDefault(); Ui._councilFiefId = selected?.Id ?? "";
        Rect list = new Rect(r.x, r.y, 422, r.height);
        Ui._councilScroll = GUI.BeginScrollView(list, Ui._councilScroll, new Rect(0, 0, 398, Math.Max(list.height, holdings.Count * 88)));
        if (holdings.Count == 0) Ui.EconomyEmpty(398, UiIcon.Castle, "No kingdom fiefs");
        for (int i = 0; i < holdings.Count; i++)
        {
            Settlement settlement = holdings[i]; float y = i * 88;
            // Choosing another fief scrolls the recipient list back to the top.
            if (Ui.IconButton(new Rect(0, y, 398, 38), CampaignUi.SelectionSettlementIcon(settlement.Type), CampaignUi.Trim(settlement.Name, 30), settlement.Name, true, settlement == selected)) { Ui._councilFiefId = settlement.Id; Ui._councilRecipientScroll = Vector2.zero; }
            Clan owner = C.State.Clans.Get(settlement.OwnerClanId);
            Ui.IconValueLink(new Rect(12, y + 44, 374, 26), UiIcon.Edit, CampaignUi.Trim(owner?.Name ?? "Unowned", 34), "Current owner. Nothing changes hands until the council passes it.", Ui.Muted, owner?.Name ?? "", NameLinksPanel.ClanLink(owner?.Id));
        }
        GUI.EndScrollView();
        // Returns only after EndScrollView, so the scroll view is always closed.
        if (selected == null) return;
        // Every council member is listed, whichever one holds the fief. ProposeFiefGrantReason
        // decides which rows can actually propose.
        List<Clan> recipients = C.CouncilMembers(kingdomId).OrderBy(clan => clan.Name).ThenBy(clan => clan.Id).ToList();
        Rect recipientsArea = new Rect(r.x + 444, r.y, r.width - 444, r.height);
        Ui.IconValue(new Rect(recipientsArea.x, recipientsArea.y, recipientsArea.width, 28), UiIcon.Trade, "Grant " + CampaignUi.Trim(selected.Name, 42), "Only the ruler or the owner can propose a grant. Its villages go with it. Needs a majority.");
        // Advance by the label's width, measured in this style, then trim the name to the room it is actually given.
        Ui.EnsureIconStyles();
        float nameX = recipientsArea.x + 30 + Ui._iconText.CalcSize(new GUIContent("Grant ")).x;
        Ui.NameLink(new Rect(nameX, recipientsArea.y + 2, Mathf.Min(recipientsArea.xMax - nameX, Ui._iconText.CalcSize(new GUIContent(CampaignUi.Trim(selected.Name, 42))).x), 26), selected.Name, NameLinksPanel.SettlementLink(selected.Id));
        Rect scroll = new Rect(recipientsArea.x, recipientsArea.y + 44, recipientsArea.width, recipientsArea.height - 44);
        float width = recipientsArea.width - 24;
        Ui._councilRecipientScroll = GUI.BeginScrollView(scroll, Ui._councilRecipientScroll, new Rect(0, 0, width, Math.Max(scroll.height, recipients.Count * 86)));
        for (int i = 0; i < recipients.Count; i++)
        {
            Clan recipient = recipients[i]; float y = i * 86;
            Ui.Surface(new Rect(0, y, width, 74));
            Ui.IconValueLink(new Rect(12, y + 10, width - 182, 26), UiIcon.Party, CampaignUi.Trim(recipient.Name, 32), recipient.Name, null, recipient.Name, NameLinksPanel.ClanLink(recipient.Id));
            // Counts only towns and castles, the same kinds the fief list uses.
            int holdingCount = C.State.Settlements.Count(s => s.OwnerClanId == recipient.Id && (s.Type == SettlementType.Town || s.Type == SettlementType.Castle));
            Ui.IconValue(new Rect(12, y + 42, width - 182, 24), UiIcon.Castle, holdingCount + " fiefs", "Towns and castles held. Landless clans and relations sway the vote.", Ui.Muted);
            string reason = C.ProposeFiefGrantReason(selected.Id, recipient.Id);
            if (Ui.IconButton(new Rect(width - 164, y + 18, 150, 38), UiIcon.Diplomacy, "Propose", reason.Length > 0 ? reason : "Review a grant to " + recipient.Name + " for " + C.PlayerProposalCost() + " influence.", reason.Length == 0))
            {
                // The owner at click time is stored; the confirmation blocks the grant if the fief
                // has changed hands since.
                BeginCouncilAction(CampaignUi.CouncilAction.Fief, selected.Id); Ui._councilReviewRecipient = recipient.Id; Ui._councilReviewOwner = selected.OwnerClanId; Ui._councilReviewInfluence = C.PlayerProposalCost();
            }
        }
        GUI.EndScrollView();
    }

    /// <summary>
    /// Draws a two-column card for every other non-bandit, active clan. Each card shows relation,
    /// allegiance, fiefs and leader, two gift buttons and the allegiance action.
    /// </summary>
    internal void DrawCouncilClans(Rect r)
    {
        // Clans of the player's own kingdom come first, then the rest by name and id. An
        // independent player's kingdom id matches only clans with the same id.
        List<Clan> clans = C.State.Clans.Where(clan => !clan.IsBandit && !clan.IsEliminated && clan.Id != C.State.PlayerClanId)
            .OrderBy(clan => clan.KingdomId == C.State.PlayerClan.KingdomId ? 0 : 1).ThenBy(clan => clan.Name).ThenBy(clan => clan.Id).ToList();
        float width = r.width - 24, columnWidth = (width - 14) / 2;
        // Rows hold two cards, so the row count rounds up. For example, 5 clans make 3 rows of 182
        // px, which is 546 px.
        Ui._councilScroll = GUI.BeginScrollView(r, Ui._councilScroll, new Rect(0, 0, width, Math.Max(r.height, ((clans.Count + 1) / 2) * 182)));
        if (clans.Count == 0) Ui.EconomyEmpty(width, UiIcon.Party, "No other clans");
        for (int i = 0; i < clans.Count; i++)
        {
            Clan clan = clans[i]; Kingdom kingdom = C.State.Kingdoms.Get(clan.KingdomId);
            // Even indexes go in the left column and odd ones in the right; each pair shares a
            // row.
            float x = (i % 2) * (columnWidth + 14), y = (i / 2) * 182;
            Ui.Surface(new Rect(x, y, columnWidth, 170));
            Ui.IconValueLink(new Rect(x + 14, y + 12, columnWidth - 130, 30), kingdom?.RulerClanId == clan.Id ? UiIcon.Crown : UiIcon.Party, CampaignUi.Trim(clan.Name, 29), clan.Name, null, clan.Name, NameLinksPanel.ClanLink(clan.Id));
            int relation = C.ClanRelation(C.State.PlayerClanId, clan.Id);
            Ui.IconValue(new Rect(x + columnWidth - 108, y + 14, 94, 26), UiIcon.Diplomacy, relation > 0 ? "+" + relation : relation.ToString(), "Relation with your clan. It sways their votes.", relation > 0 ? Ui.Brass : Ui.Muted);
            long cooldown = C.ClanAllegianceCooldown(clan.Id); string defection = C.ClanDefectionReason(clan.Id);
            // Restless means the clan serves a kingdom it does not rule and nothing blocks it from
            // defecting.
            bool restless = kingdom != null && kingdom.RulerClanId != clan.Id && defection.Length == 0;
            Ui.IconValueLink(new Rect(x + 16, y + 52, columnWidth - 162, 26), restless ? UiIcon.Breach : UiIcon.Edit, CampaignUi.Trim(kingdom?.Name ?? "Independent", 29), Ui.ClanAllegianceTooltip(clan, defection, cooldown), restless ? Ui.Brass : Ui.Muted, kingdom?.Name ?? "", NameLinksPanel.KingdomLink(kingdom?.Id));
            // An active allegiance cooldown is shown in place of the unrest warning.
            if (cooldown > 0) Ui.IconValue(new Rect(x + columnWidth - 138, y + 52, 122, 26), UiIcon.Clock, cooldown + "d", "Allegiance changes are locked for another " + cooldown + " days.", Ui.Muted);
            else if (restless) Ui.IconValue(new Rect(x + columnWidth - 138, y + 52, 122, 26), UiIcon.Warning, "Unrest", "This clan is ready to leave its ruler, and may go at the next political update.", Ui.Brass);
            List<Settlement> holdings = C.State.Settlements.Where(s => s.OwnerClanId == clan.Id && (s.Type == SettlementType.Town || s.Type == SettlementType.Castle)).ToList();
            Ui.IconValue(new Rect(x + 16, y + 90, 170, 26), UiIcon.Castle, holdings.Count + " fiefs", string.Join("\n", holdings.Select(s => s.Name)), Ui.Muted);
            Hero leader = C.State.Heroes.Get(clan.LeaderHeroId);
            Ui.IconValueLink(new Rect(x + 202, y + 90, columnWidth - 218, 26), UiIcon.Hero, CampaignUi.Trim(leader?.Name ?? "No leader", 27), "Clan leader.", Ui.Muted, leader?.Name ?? "", NameLinksPanel.HeroLink(leader?.Id));
            // The row is split into three equal slots, with a 12 px gap after each of the first
            // two. The two gifts fill the first two slots and the allegiance action takes the
            // third.
            long[] amounts = { 100, 500 }; float buttonWidth = (columnWidth - 52) / 3;
            for (int a = 0; a < amounts.Length; a++)
            {
                long amount = amounts[a]; string reason = C.ClanGiftReason(clan.Id, amount);
                // The label shows the most relation each gift can add: 2 for 100 denars, and 10
                // for the other amount.
                if (Ui.IconButton(new Rect(x + 14 + a * (buttonWidth + 12), y + 126, buttonWidth, 32), UiIcon.Gold, amount + " · +" + (amount == 100 ? "2" : "10"), reason.Length > 0 ? reason : "Review a gift of " + amount + " denars. Relation rises by up to " + (amount == 100 ? "2" : "10") + ". One gift to this clan per day.", reason.Length == 0)) { BeginCouncilAction(CampaignUi.CouncilAction.Gift, clan.Id); Ui._councilReviewGold = amount; }
            }
            Ui.DrawClanAllegianceAction(new Rect(x + 14 + 2 * (buttonWidth + 12), y + 126, buttonWidth, 32), clan);
        }
        GUI.EndScrollView();
    }

    /// <summary>
    /// Starts a review from a clean slate. It records the player's clan and kingdom so the
    /// confirmation can block the action if either changes before submission.
    /// </summary>
    internal void BeginCouncilAction(CampaignUi.CouncilAction action, string target) { ClearCouncilAction(); Ui._councilAction = action; Ui._councilReviewTarget = target; Ui._councilReviewKingdom = C.State.PlayerClan.KingdomId; Ui._councilReviewPlayer = C.State.PlayerClanId; }
    internal void BeginCouncilVote(KingdomDecision decision, bool support)
    {
        // The decision's snapshot is stored so the confirmation can refuse a ballot whose proposal
        // changed after it was reviewed.
        BeginCouncilAction(CampaignUi.CouncilAction.Vote, decision.Id); Ui._councilReviewSupport = support; Ui._councilReviewInfluence = _councilVoteInfluence; Ui._councilReviewDecision = CouncilDecisionSnapshot(decision);
        // Expulsions also snapshot the target clan's allegiance and holdings.
        if (decision.Kind == KingdomDecisionKind.ClanExpulsion) Ui._clanAllegianceReview = Ui.ClanAllegianceSnapshot(decision.TargetClanId);
        // A non-empty diplomacy snapshot also routes this vote to the diplomacy confirmation page.
        if (Ui.CouncilDiplomacyDecision(decision)) Ui._councilDiplomacyReview = Ui.CouncilDiplomacySnapshot(decision.KingdomId, decision.TargetKingdomId, decision.TreatyPayment);
    }

    /// <summary>
    /// Draws the review page for the pending action. It re-derives the blocking reason every frame
    /// from live state, lists the terms, and runs the command once the player submits.
    /// </summary>
    internal void DrawCouncilConfirmation(Rect r)
    {
        // Recruitment and expulsion have their own confirmation on the host.
        if (_councilAction == CampaignUi.CouncilAction.Recruit || _councilAction == CampaignUi.CouncilAction.Expel) { Ui.DrawClanAllegianceConfirmation(r); return; }
        // Only votes look up a decision. It is null if the decision is gone, and the snapshot
        // check below then blocks the vote.
        KingdomDecision decision = _councilAction == CampaignUi.CouncilAction.Vote ? C.State.Politics.Decisions.FirstOrDefault(d => d.Id == _councilReviewTarget) : null;
        // War and peace proposals, and votes that recorded a diplomacy snapshot, are drawn by the
        // host's diplomacy confirmation.
        if (_councilAction == CampaignUi.CouncilAction.ProposeWar || _councilAction == CampaignUi.CouncilAction.ProposePeace || (_councilAction == CampaignUi.CouncilAction.Vote && _councilDiplomacyReview.Length > 0)) { Ui.DrawCouncilDiplomacyConfirmation(r, decision); return; }
        Settlement settlement = _councilAction == CampaignUi.CouncilAction.Fief ? C.State.Settlements.Get(_councilReviewTarget) : null;
        // For a fief the recipient is a separate field; for a gift the target itself is the clan.
        Clan recipient = C.State.Clans.Get(_councilAction == CampaignUi.CouncilAction.Fief ? _councilReviewRecipient : _councilReviewTarget);
        // Any action not matched here, which leaves only gifts, is titled as a gift.
        string title = _councilAction switch { CampaignUi.CouncilAction.Vote => (_councilReviewSupport ? "Support: " : "Oppose: ") + (decision == null ? "Unavailable decision" : CouncilDecisionTitle(decision)), CampaignUi.CouncilAction.Fief => "Propose grant of " + (settlement?.Name ?? "Unavailable fief"), CampaignUi.CouncilAction.Law => (_councilReviewRepeal ? "Propose repealing " : "Propose enacting ") + KingdomLaws.Name(_councilReviewLaw), CampaignUi.CouncilAction.Policy => "Propose " + CouncilPolicyName(_councilReviewPolicy), _ => "Gift to " + (recipient?.Name ?? "Unavailable clan") };
        Ui.Icon(new Rect(r.x + 4, r.y + 3, 28, 28), _councilAction == CampaignUi.CouncilAction.Gift ? UiIcon.Gold : UiIcon.Plus, Ui.Brass);
        GUI.Label(new Rect(r.x + 46, r.y, r.width - 58, 34), new GUIContent(CampaignUi.Trim(title, 82), title), _heading);
        // The command's own check runs first; each staleness check below overwrites it. When
        // several apply, the last one is the one shown.
        string reason = _councilAction switch { CampaignUi.CouncilAction.Vote => C.CouncilVoteReason(_councilReviewTarget, _councilReviewSupport, _councilReviewInfluence), CampaignUi.CouncilAction.Fief => C.ProposeFiefGrantReason(_councilReviewTarget, _councilReviewRecipient), CampaignUi.CouncilAction.Law => C.ProposeLawReason(_councilReviewLaw, _councilReviewRepeal), CampaignUi.CouncilAction.Policy => C.ProposePolicyReason(_councilReviewPolicy), _ => C.ClanGiftReason(_councilReviewTarget, _councilReviewGold) };
        // The action was recorded for a particular clan and kingdom. If either has changed, the
        // review no longer applies.
        if (_councilReviewPlayer != C.State.PlayerClanId || _councilReviewKingdom != C.State.PlayerClan.KingdomId) reason = "Your allegiance changed. Go back and check again.";
        if (_councilAction == CampaignUi.CouncilAction.Vote && CouncilDecisionSnapshot(decision) != _councilReviewDecision) reason = "The proposal changed. Go back and check the ballot again.";
        if (_councilAction == CampaignUi.CouncilAction.Vote && decision != null && decision.Kind == KingdomDecisionKind.ClanExpulsion && Ui.ClanAllegianceSnapshot(decision.TargetClanId) != _clanAllegianceReview) reason = "The clan's allegiance or holdings changed. Go back and check the ballot again.";
        // A missing fief, or a different owner than the one recorded, blocks the grant.
        if (_councilAction == CampaignUi.CouncilAction.Fief && (settlement == null || settlement.OwnerClanId != _councilReviewOwner)) reason = "The fief's owner changed. Go back and check the grant again.";
        if (_councilAction == CampaignUi.CouncilAction.Vote)
        {
            // Influence amounts other than 10 and 30 map to weight 1, matching the selector's 0 →
            // 1.
            int weight = _councilReviewInfluence == 30 ? 4 : _councilReviewInfluence == 10 ? 2 : 1;
            Ui.RealmConfirmationFact(r, 52, _councilReviewSupport ? UiIcon.Check : UiIcon.Close, weight + " vote weight · " + _councilReviewInfluence + " influence", "The influence goes at once. No changing or withdrawing the ballot.");
            Ui.RealmConfirmationFact(r, 96, UiIcon.Clock, decision == null ? "Unavailable ballot" : CouncilTimeLeft(decision), "The other clans vote at the deadline. A tie fails.");
            Ui.RealmConfirmationFact(r, 140, UiIcon.Warning, "Final ballot · influence is not refunded", "You lose the influence even if the proposal fails or falls through.");
            // A grant whose recipient is already the owner only confirms a captor's hold, so it
            // has its own wording.
            if (decision != null && decision.Kind == KingdomDecisionKind.FiefGrant)
                Ui.RealmConfirmationFact(r, 184, UiIcon.Castle, decision.OwnerClanId == decision.RecipientClanId ? "Confirms the captor's ownership" : "Bound villages follow a passed grant",
                    decision.OwnerClanId == decision.RecipientClanId ? "Whoever took it keeps it, with its garrison, prisoners, governors and projects." : "Only villages the owner still holds go with it. Garrisons and dungeons stay; governors leave and unfinished projects are lost, unrefunded.");
            else if (decision != null && decision.Kind == KingdomDecisionKind.ClanExpulsion) Ui.DrawClanExpulsionConsequence(r, 184, decision.TargetClanId);
            else if (decision != null && decision.Kind == KingdomDecisionKind.Law) Ui.RealmConfirmationFact(r, 184, UiIcon.Flag, CampaignUi.Trim(KingdomLaws.Get(decision.Law)?.Effects ?? "", 90), (decision.Repeal ? "A passed vote repeals this policy: " : "A passed vote puts this policy in force: ") + CouncilLawEffects(decision.Law));
            else if (decision != null) Ui.RealmConfirmationFact(r, 184, UiIcon.Flag, CouncilPolicyEffects(decision.Policy), "If it passes, it replaces the current policy across the realm.");
        }
        else if (_councilAction == CampaignUi.CouncilAction.Policy)
        {
            Ui.RealmConfirmationFact(r, 52, UiIcon.Flag, CouncilPolicyEffects(_councilReviewPolicy), "If it passes, it sets taxes and daily loyalty across your kingdom.");
            Ui.RealmConfirmationFact(r, 96, UiIcon.Diplomacy, _councilReviewInfluence + " influence proposal fee", "Paid now, not refunded. You still have to vote.");
            Ui.RealmConfirmationFact(r, 140, UiIcon.Clock, "48-hour council vote", "One vote at a time. Needs a majority; a tie keeps the current policy.");
            // Names the policy in force in the kingdom recorded for this review.
            Ui.RealmConfirmationFact(r, 184, UiIcon.Flag, "Replaces " + CouncilPolicyName(C.RealmPolicyFor(_councilReviewKingdom)), "Only one at a time. The new one starts when it passes.");
        }
        else if (_councilAction == CampaignUi.CouncilAction.Law)
        {
            Ui.RealmConfirmationFact(r, 52, UiIcon.Flag, CampaignUi.Trim(KingdomLaws.Get(_councilReviewLaw)?.Effects ?? "", 90), CouncilLawEffects(_councilReviewLaw));
            Ui.RealmConfirmationFact(r, 96, UiIcon.Diplomacy, _councilReviewInfluence + " influence proposal fee", "Paid now, not refunded. You still have to vote.");
            Ui.RealmConfirmationFact(r, 140, UiIcon.Clock, "48-hour council vote", "One vote at a time. Needs a majority; a tie changes nothing.");
            Ui.RealmConfirmationFact(r, 184, UiIcon.Flag, _councilReviewRepeal ? "Repeals the policy for the whole kingdom" : "Stands beside the kingdom's other policies", _councilReviewRepeal ? "Its effects end when the council passes the repeal." : "Its effects begin when the council passes it, and last until repealed.");
        }
        else if (_councilAction == CampaignUi.CouncilAction.Fief)
        {
            // Only villages bound to this fief that the recorded owner still holds are listed as
            // going with it. A missing fief lists none.
            Settlement[] tenants = settlement == null ? Array.Empty<Settlement>() : C.State.Settlements.Where(s => s.Type == SettlementType.Village && s.BoundTo == settlement.Id && s.OwnerClanId == _councilReviewOwner).ToArray();
            Ui.RealmConfirmationFact(r, 52, UiIcon.Party, "Recipient: " + (recipient?.Name ?? "Unavailable clan"), "Changes hands only if the grant passes.");
            Ui.RealmConfirmationFact(r, 96, UiIcon.Village, tenants.Length + " bound villages included", string.Join("\n", tenants.Select(s => s.Name)));
            Ui.RealmConfirmationFact(r, 140, UiIcon.Diplomacy, _councilReviewInfluence + " influence · 48-hour vote", "The fee is paid now, not refunded. You still have to vote.");
            Ui.RealmConfirmationFact(r, 184, UiIcon.Warning, "Governors recalled · unfinished projects cancelled", "If it passes, governors leave the fiefs and unfinished projects are lost, unrefunded. Garrisons, prisoners, markets and finished buildings stay put.");
        }
        else
        {
            Ui.RealmConfirmationFact(r, 52, UiIcon.Gold, _councilReviewGold + " denars to " + (recipient?.Name ?? "Unavailable clan"), "Paid at once from your treasury to theirs.");
            Ui.RealmConfirmationFact(r, 96, UiIcon.Diplomacy, "Up to +" + (_councilReviewGold == 100 ? "2" : "10") + " clan relation", "Relations have a cap. Good relations help, but don't buy a vote.");
            Ui.RealmConfirmationFact(r, 140, UiIcon.Clock, "One gift to this clan per day", "The limit is per pair of clans, and it's saved.");
        }
        // Any blocking reason is shown as a warning below the terms.
        if (reason.Length > 0) Ui.RealmConfirmationFact(r, 240, UiIcon.Warning, reason, reason);
        bool cancel = Ui.IconButton(new Rect(r.x, r.yMax - 42, 224, 42), UiIcon.Back, "Go back", "Change nothing. [Escape]");
        // Submit is enabled only while no reason blocks it.
        bool submit = Ui.IconButton(new Rect(r.xMax - 324, r.yMax - 42, 324, 42), _councilAction == CampaignUi.CouncilAction.Gift ? UiIcon.Gold : UiIcon.Plus, _councilAction == CampaignUi.CouncilAction.Gift ? "Send gift" : _councilAction == CampaignUi.CouncilAction.Vote ? "Cast " + (_councilReviewSupport ? "support" : "opposition") : "Submit proposal", reason.Length > 0 ? reason : "Confirm the displayed terms.", reason.Length == 0);
        if (cancel) ClearCouncilAction();
        if (submit)
        {
            // Diplomacy, recruitment and expulsion never reach here, because they returned
            // earlier. Any action not matched here is sent as a gift.
            CommandResult result = _councilAction == CampaignUi.CouncilAction.Law ? C.ProposeLaw(_councilReviewLaw, _councilReviewRepeal) : _councilAction == CampaignUi.CouncilAction.Policy ? C.ProposeRealmPolicy(_councilReviewPolicy) : _councilAction == CampaignUi.CouncilAction.Vote ? C.VoteCouncil(_councilReviewTarget, _councilReviewSupport, _councilReviewInfluence) : _councilAction == CampaignUi.CouncilAction.Fief ? C.ProposeFiefGrant(_councilReviewTarget, _councilReviewRecipient) : C.GiveClanGift(_councilReviewTarget, _councilReviewGold);
            Ui.CommandFeedback(result);
            // On success the review closes. Policy, law and fief proposals switch to the Decisions
            // tab, where the new ballot appears. A failed command leaves the page open, so its
            // reason shows on the next frame.
            if (result.Ok) { bool backToDecisions = _councilAction == CampaignUi.CouncilAction.Policy || _councilAction == CampaignUi.CouncilAction.Fief || _councilAction == CampaignUi.CouncilAction.Law; ClearCouncilAction(); Ui._councilScroll = Vector2.zero; if (backToDecisions) Ui._councilTab = 0; }
        }
    }
    }
}
