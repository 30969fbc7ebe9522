/*
 * Draws the kingdom warbands tab and the confirmation screen for calling one in. DrawKingdomArmy
 * picks and orders the rows, and DrawKingdomArmyParty draws each one. A row's "Review call" button
 * stores that frame's quote in the host's _kingdomArmyReview field. While that field is set,
 * DrawKingdomArmyCallConfirmation asks for a fresh quote, compares it with the stored one through
 * KingdomArmyTermsMatch, and sends the stored quote with the call. The review quote and the scroll
 * position live on the host CampaignUi, so closing the review or resetting the list is a write to
 * those fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The warbands of the other lords of the player's kingdom, for the player clan's leader: call one
    /// in for influence, release it, or review its terms. The view owns nothing: it is drawn by
    /// <see cref="CampaignUi"/> and every command still comes from <see cref="C"/>, where every call
    /// and release is checked again when the player answers.
    /// </summary>
    internal sealed class KingdomArmyPanel
    {
        /// <summary>
        /// Host whose drawing helpers this panel calls and whose _kingdomArmyReview and
        /// _kingdomArmyScroll fields it reads and writes.
        /// </summary>
        private readonly CampaignUi Ui;

        internal KingdomArmyPanel(CampaignUi host)
        {
            Ui = host;
        }

        //The campaign and drawing handles stay on the one CampaignUi that owns the panel.
        private Campaign C => Ui.C;
        private GUIStyle _heading => Ui._heading;
        /// <summary>
        /// This property has no setter, so every write goes to Ui._kingdomArmyReview directly; the
        /// panel never keeps its own copy of the review.
        /// </summary>
        private KingdomArmyCallQuote _kingdomArmyReview => Ui._kingdomArmyReview;

        /// <summary>
        /// True only when the clan army is active and one of its members is marked as a kingdom
        /// call for this party's id. A null party returns false before any state is read, and a
        /// party called more than once still gives a single true.
        /// </summary>
        internal bool HasKingdomArmyCall(Party party)
        {
            return party != null && C.State.ClanArmy.Active && C.State.ClanArmy.Members.Any(member =>
                member.KingdomCall && member.PartyId == party.Id);
        }

        /// <summary>
        /// Returns false and changes nothing when no review is open, so a second call right after a
        /// successful one reports that there was nothing to close.
        /// </summary>
        internal bool DismissKingdomArmyConfirmation()
        {
            if (_kingdomArmyReview == null)
            {
                return false;
            }

            Ui._kingdomArmyReview = null;
            return true;
        }

        internal void DrawKingdomArmy(Rect r)
        {
            string kingdomId = C.State.PlayerClan.KingdomId;
            // A party that is already called is always listed, even if its clan has since left the
            // kingdom or the player has no kingdom. Other rows must be lord parties of another
            // clan, not destroyed or disbanded, whose clan shares the player's non-empty kingdom
            // id. Called parties sort first because true orders above false, then by name, then by
            // id so rows with the same name keep a fixed order between frames.
            List<Party> rows = C.State.Parties
                .Where(party => HasKingdomArmyCall(party)
                    || party.Kind == PartyKind.Lord && party.ClanId != C.State.PlayerClanId
                        && party.State != PartyState.Destroyed && party.State != PartyState.Disbanded
                        && !string.IsNullOrEmpty(kingdomId)
                        && C.State.Clans.Get(party.ClanId)?.KingdomId == kingdomId)
                .OrderByDescending(party => HasKingdomArmyCall(party))
                .ThenBy(party => party.Name)
                .ThenBy(party => party.Id)
                .ToList();
            // Leaves 24 px of the rect's width outside the row content.
            float content = r.width - 24f;
            // The inner height is the larger of rows × 158 and the rect height, or 270 when the
            // list is empty. Example: 3 rows in a 400 px rect give max(400, 474) = 474, so the
            // list scrolls; with no rows the height is max(270, 0) = 270.
            Ui._kingdomArmyScroll = GUI.BeginScrollView(r, Ui._kingdomArmyScroll,
                new Rect(0f, 0f, content, Mathf.Max(rows.Count == 0 ? 270f : r.height, rows.Count * 158f)));
            if (rows.Count == 0)
            {
                Ui.Icon(new Rect(content / 2f - 24f, 30f, 48f, 48f), UiIcon.Crown, Ui.Muted);
                GUI.Label(new Rect(content / 2f - 220f, 94f, 440f, 32f),
                    "No kingdom warbands", _heading);
                string reason = string.IsNullOrEmpty(kingdomId)
                    ? "Become a vassal or ruler to call allied warbands."
                    : "No other lords of your kingdom are out.";
                Ui.IconValue(new Rect(100f, 145f, content - 200f, 28f), UiIcon.Info, reason,
                    reason + " A call needs a war, a willing captain, and influence for the call and every day after.",
                    Ui.Muted);
            }
            for (int i = 0; i < rows.Count; i++)
            {
                // Rows are 158 px apart but only 148 px tall, which leaves a 10 px gap between
                // cards.
                DrawKingdomArmyParty(new Rect(0f, i * 158f, content, 148f), rows[i]);
            }
            GUI.EndScrollView();
        }

        internal void DrawKingdomArmyParty(Rect r, Party party)
        {
            Clan owner = C.State.Clans.Get(party.ClanId);
            Hero leader = C.State.Heroes.Get(party.LeaderHeroId);
            bool member = HasKingdomArmyCall(party);
            bool gathered = member && C.ArmyPartyGathered(party);
            // A party counts as busy when it is engaged or has any encounter id, even if its state
            // says otherwise.
            bool busy = party.State == PartyState.Engaged || !string.IsNullOrEmpty(party.EncounterId);
            // A quote is made on every frame for each row that is not called. For called rows
            // offer stays null, so every later read of offer sits behind a !member check.
            KingdomArmyCallQuote offer = member ? null : C.QuoteKingdomArmyCall(party.Id);
            Ui.Surface(r, false);
            if (member)
            {
                Ui.Outline(r, Ui.Brass);
            }
            Ui.Icon(new Rect(r.x + 14f, r.y + 10f, 30f, 30f),
                member ? UiIcon.Flag : UiIcon.Description, member ? Ui.Brass : Ui.Muted);
            Ui.LabelLink(new Rect(r.x + 58f, r.y + 9f, 492f, 28f),
                new GUIContent(CampaignUi.Trim(party.Name, 38), party.Name), _heading,
                leader?.Name ?? party.Name, NameLinksPanel.HeroLink(leader?.Id));
            Ui.IconValueLink(new Rect(r.x + 566f, r.y + 11f, r.width - 638f, 26f), UiIcon.Shield,
                CampaignUi.Trim(owner?.Name ?? "Unavailable clan", 36),
                "Owning clan: " + (owner?.Name ?? "Unavailable")
                    + ". Its clan still owns the warband and pays its wages.",
                Ui.Muted, owner?.Name ?? "", NameLinksPanel.ClanLink(owner?.Id));
            // The focus button is active only for called parties the host says it can focus.
            if (Ui.IconButton(new Rect(r.xMax - 52f, r.y + 8f, 36f, 34f), UiIcon.Center, "",
                "Show where this party was last seen.", member && Ui.CanFocusEconomyTarget(party.Id)))
            {
                Ui.FocusEconomyTarget(party.Id);
            }
            Ui.IconValueLink(new Rect(r.x + 16f, r.y + 49f, 302f, 24f), UiIcon.Eye,
                CampaignUi.Trim(leader?.Name ?? "Unavailable captain", 23),
                "Captain: " + (leader?.Name ?? "Unavailable")
                    + ". Its soldiers still answer to their own captain.",
                default, leader?.Name ?? "", NameLinksPanel.HeroLink(leader?.Id));
            Ui.IconValue(new Rect(r.x + 332f, r.y + 49f, 208f, 24f), UiIcon.Shield,
                party.Troops.TotalHealthy + " / " + party.Troops.TotalWounded,
                "Healthy / wounded soldiers. Heroes are counted separately. Calling a party "
                + "doesn't give you its troops.");
            Ui.IconValue(new Rect(r.x + 554f, r.y + 49f, 184f, 24f), UiIcon.Wounded,
                leader == null ? "—" : leader.Health.ToString("P0"),
                "Captain's health. " + (leader?.State.ToString() ?? "Unavailable"));
            double need = C.DailyFoodNeed(party);
            // Days of food are supply divided by daily need. Example: 30 food at 12 a day shows
            // "2.5d". A need of zero or less shows a dash instead of dividing.
            Ui.IconValue(new Rect(r.x + 752f, r.y + 49f, r.width - 768f, 24f), UiIcon.Food,
                need <= 0d ? "—" : (C.FoodSupply(party) / need).ToString("0.#") + "d",
                C.FoodSupply(party).ToString("0.#") + " food carried; " + need.ToString("0.#")
                    + " eaten a day. Parties close by share food at dawn; those further off don't.");
            // Serving means the party is still in the member list but no longer counts as a
            // kingdom army party, which the status shows as "Awaiting release".
            bool serving = member && !C.IsKingdomArmyParty(party);
            // Battle takes precedence over everything else, then a call that no longer holds, then
            // the called states from merged through gathered to gathering. A row that is not
            // called reads as callable until the check below.
            string status = busy ? "In battle"
                : serving ? "Awaiting release"
                : member ? (C.IsMergedIntoArmy(party) ? "In your army" : gathered ? "With you" : "Gathering")
                : "Available to call";
            string detail = busy ? "Wait until this party's battle is resolved."
                : member ? (gathered
                    ? "Close enough to march with you and share food at dawn."
                    : "On its way to you.")
                : (offer.Reason.Length > 0 ? offer.Reason : "This warband can answer a kingdom call.");
            // A call that no longer holds gets its own explanation, but only outside battle; in
            // battle the wait message set above stays.
            if (serving && !busy)
            {
                detail = "This call no longer holds. The warband leaves once its battle is over.";
            }
            // A row that is not called, not in battle and has a failing quote is shown as
            // unavailable, while its detail keeps the quote's reason.
            if (!member && !busy && !offer.Ok)
            {
                status = "Unavailable";
            }
            Ui.IconValue(new Rect(r.x + 16f, r.y + 96f, 286f, 28f),
                busy ? UiIcon.Battle : member ? (gathered ? UiIcon.Party : UiIcon.Marker) : UiIcon.Flag,
                status, detail, member ? Ui.Brass : Ui.Muted);
            string reach = Ui.ArmyDistanceLabel(party, out string distanceDetail);
            Ui.IconValue(new Rect(r.x + 316f, r.y + 96f, 222f, 28f),
                member ? UiIcon.Food : UiIcon.Relation,
                member ? reach
                    : C.ClanRelation(C.State.PlayerClanId, party.ClanId).ToString("+0;-0;0")
                        + " · " + reach,
                member
                    ? distanceDetail + "\nServing for " + C.KingdomArmyDaysServed(party.Id)
                        + " days. No fixed term: it stays while you pay and cohesion holds."
                    : "Relation with its clan (a call needs at least 0) and how far off it is.\n"
                        + distanceDetail,
                Ui.Muted);
            int dailyInfluence = C.KingdomArmyGuestInfluence(party);
            Ui.IconValue(new Rect(r.x + 552f, r.y + 96f, 242f, 28f), UiIcon.Diplomacy,
                member ? dailyInfluence + " / day" : offer.InfluenceCost + " + " + offer.DailyInfluence + " / day",
                member
                    ? "Daily influence: 2, or 1 per 25 fit men if it's bigger. If you can't pay for all of them, "
                        + "they all leave and you pay nothing."
                    : "Influence: " + offer.InfluenceCost + " on calling, then " + offer.DailyInfluence
                        + " at each dawn for as long as it serves (2, or 1 per 25 fit men).",
                Ui.Muted);
            // An empty string means the action is allowed. For called parties this is the reason a
            // release is refused; for others it is the quote's reason. The button is active only
            // when it is empty.
            string releaseReason = member ? C.KingdomArmyReleaseReason(party.Id) : offer.Reason;
            if (Ui.IconButton(new Rect(r.x + 818f, r.y + 91f, r.width - 834f, 38f),
                member ? UiIcon.Back : UiIcon.Flag,
                member ? "Release" : "Review call",
                releaseReason.Length > 0
                    ? releaseReason
                    : (member ? "Send it back to its own business. Influence already paid is gone." : "Check the captain, clan, term and cost before calling."),
                releaseReason.Length == 0, !member && releaseReason.Length == 0))
            {
                if (member)
                {
                    // A release runs at once, with no review step, and its result goes straight to
                    // the host's feedback.
                    Ui.CommandFeedback(C.ReleaseKingdomArmyParty(party.Id));
                }
                else
                {
                    // Stores this frame's quote itself, so the confirmation can tell whether the
                    // terms shown here still match when the player answers.
                    Ui._kingdomArmyReview = offer;
                }
            }
        }

        /// <summary>
        /// False if either quote is null. Only ids, costs and service days are compared, not the
        /// reasons, so two quotes that differ only in why a call fails still match, and the fresh
        /// quote's reason is then what the confirmation shows.
        /// </summary>
        internal static bool KingdomArmyTermsMatch(KingdomArmyCallQuote expected,
            KingdomArmyCallQuote current)
        {
            return expected != null && current != null
                && expected.PartyId == current.PartyId && expected.OwnerClanId == current.OwnerClanId
                && expected.LeaderHeroId == current.LeaderHeroId
                && expected.KingdomId == current.KingdomId && expected.LeaderPartyId == current.LeaderPartyId
                && expected.InfluenceCost == current.InfluenceCost && expected.DailyInfluence == current.DailyInfluence
                && expected.ServiceDays == current.ServiceDays;
        }

        internal void DrawKingdomArmyCallConfirmation(Rect r)
        {
            // Needs an open review: with no stored quote, reading offer.PartyId on the next line
            // throws.
            KingdomArmyCallQuote offer = _kingdomArmyReview;
            // Quoted again on every frame, so a change in cost, captain or clan shows up while the
            // screen is open.
            KingdomArmyCallQuote current = C.QuoteKingdomArmyCall(offer.PartyId);
            // The names come from the stored quote's ids, so the screen shows what the player
            // reviewed even if the party has since changed.
            Party party = C.State.Parties.Get(offer.PartyId);
            Hero leader = C.State.Heroes.Get(offer.LeaderHeroId);
            Clan owner = C.State.Clans.Get(offer.OwnerClanId);
            Kingdom kingdom = C.State.Kingdoms.Get(offer.KingdomId);
            string title = "Call " + (party?.Name ?? "Unavailable party");
            Ui.Icon(new Rect(r.x + 4f, r.y + 3f, 28f, 28f), UiIcon.Flag, Ui.Brass);
            GUI.Label(new Rect(r.x + 46f, r.y, r.width - 58f, 32f), new GUIContent(CampaignUi.Trim(title, 82), title), _heading);
            Ui.RealmConfirmationFact(r, 48f, UiIcon.Eye, leader?.Name ?? "Unavailable captain",
                "Exact captain: " + (leader?.Name ?? "Unavailable") + ". The captain keeps their party and their command.");
            Ui.RealmConfirmationFact(r, 88f, UiIcon.Shield,
                (owner?.Name ?? "Unavailable clan") + " · " + (kingdom?.Name ?? "Unavailable kingdom"),
                "This lord party belongs to " + (owner?.Name ?? "its own clan") + ". It joins you while your "
                + "kingdom is at war. Its owner and allegiance stay the same.");
            Ui.RealmConfirmationFact(r, 128f, UiIcon.Diplomacy,
                offer.InfluenceCost + " now · " + offer.DailyInfluence + " per dawn",
                "Calling spends " + offer.InfluenceCost + " influence now, not refunded if you let it go early. "
                + "Each dawn after costs " + offer.DailyInfluence + " more (2, or 1 per 25 fit men if it's bigger) "
                + "while it serves. If you can't pay for all of them, they all leave and you pay nothing.");
            Ui.RealmConfirmationFact(r, 168f, UiIcon.Clock, "No fixed term · " + 3 + " kingdom slots",
                "It stays while you pay and the army holds together (cohesion drops every day away from rest; "
                + "rally it with influence). It leaves when cohesion runs out, the wars end, you release it, "
                + "or something about its allegiance changes. Companion parties have their own free slots.");
            Ui.RealmConfirmationFact(r, 208f, UiIcon.Party, "Own captain & possessions · shared provisions when gathered",
                "Nothing changes hands: its clan keeps its troops and pays its wages. Once it's with you, "
                + "it shares food at dawn and marches at the army's pace.");
            // The reason is empty only when the stored and fresh terms match and the fresh quote
            // has no objection. Any change to the terms blocks the call with a fixed message until
            // the player goes back.
            string reason = KingdomArmyTermsMatch(offer, current) ? current.Reason
                : "The party or terms changed. Go back and check again.";
            if (reason.Length > 0)
            {
                Ui.RealmConfirmationFact(r, 264f, UiIcon.Warning, reason, reason);
            }
            if (Ui.IconButton(new Rect(r.x, r.yMax - 42f, 224f, 42f), UiIcon.Back,
                "Go back", "Back to kingdom warbands without calling. [Escape]"))
            {
                Ui._kingdomArmyReview = null;
                return;
            }
            if (Ui.IconButton(new Rect(r.xMax - 324f, r.yMax - 42f, 324f, 42f), UiIcon.Flag,
                "Call warband", reason.Length > 0 ? reason : "Spend the influence and call it in.",
                reason.Length == 0))
            {
                // Sends the stored quote, not the fresh one, together with the party id.
                CommandResult result = C.CallKingdomArmyParty(offer.PartyId, offer);
                Ui.CommandFeedback(result);
                // On failure the review stays open with its feedback. On success it closes and the
                // list scrolls back to the top, where called parties are sorted.
                if (result.Ok)
                {
                    Ui._kingdomArmyReview = null;
                    Ui._kingdomArmyScroll = Vector2.zero;
                }
            }
        }
    }
}
