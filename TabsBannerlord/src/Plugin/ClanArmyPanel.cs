/*
 * Draws the clan army screen as an immediate-mode Unity GUI that is rebuilt every frame from
 * campaign state read through the host CampaignUi. DrawClanArmy first hands over to the
 * kingdom-call confirmation when a review is pending, or to the realm armies view chosen on the
 * view switch. Otherwise it draws a strip of readouts, the Rally and Disband buttons, two tabs and
 * a scrolling list. On the Companions tab, each active military party owned by the player clan
 * becomes a row drawn by DrawClanArmyParty, whose main button sends release, add or form to the
 * campaign. The tab choice, the scroll positions and the pending review are kept on the host, and
 * ResetClanArmyView clears all of them together.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;
using HeroMeta = TabsBannerlord.Core.State.Hero;
using Party = TabsBannerlord.Core.State.Party;
namespace TabsBannerlord.Plugin;

/// <summary>
/// Clan army coordination: one commander, every companion party gathered on a single
/// rally point so their men and supplies advance as one warband.
/// </summary>
internal sealed class ClanArmyPanel
{
    readonly CampaignUi Ui;
    internal ClanArmyPanel(CampaignUi host) { Ui = host; }
    /// <summary>
    /// These are read-only shortcuts onto the host; anything that must change (tab, scroll, review)
    /// is written through Ui directly, because these properties have no setters.
    /// </summary>
    Campaign C => Ui.C;
    int _clanArmyTab => Ui._clanArmyTab;
    GUIStyle _heading => Ui._heading;
    KingdomArmyCallQuote _kingdomArmyReview => Ui._kingdomArmyReview;
    bool _realmArmiesView => Ui._realmArmiesView;

    /// <summary>
    /// Returns the panel to the Companions tab with both lists scrolled to the top. It also drops
    /// any pending kingdom-call review, so the next DrawClanArmy shows the army rather than the
    /// confirmation.
    /// </summary>
    internal void ResetClanArmyView()
    {
        Ui._clanArmyScroll = Ui._kingdomArmyScroll = Vector2.zero;
        Ui._clanArmyTab = 0;
        Ui._kingdomArmyReview = null;
    }

    /// <summary>
    /// Opens the realm screen first, then selects tab index 2 on it.
    /// </summary>
    internal void OpenClanArmy()
    {
        Ui.OpenRealm();
        Ui._realmTab = 2;
    }

    internal void DrawClanArmy(Rect r)
    {
        // A pending kingdom-call review takes over the whole panel; nothing else is drawn in this
        // frame until the review is cleared.
        if (_kingdomArmyReview != null) { Ui.DrawKingdomArmyCallConfirmation(r); return; }
        // DrawArmyViewSwitch returns the space left after the switch, and everything below is laid
        // out inside that smaller rectangle.
        r = Ui.DrawArmyViewSwitch(r);
        if (_realmArmiesView) { Ui.DrawRealmArmies(r); return; }
        ClanArmyState army = C.State.ClanArmy;
        bool formed = army.Active;
        // gathered holds every party in the army, stragglers included, while assembled holds only
        // those together. The party readout shows assembled over gathered, for example 3 / 5 when
        // two parties are still marching in.
        var gathered = C.ClanArmyParties().ToList();
        var assembled = C.AssembledArmyParties().ToList();
        // The 24-pixel-narrower width is shared by the readout strip, the right-aligned buttons
        // and the scroll content, so all of them line up.
        float w = r.width - 24f;
        Ui.Surface(new Rect(r.x, r.y, w, 104f)); // strip behind the readouts
        string cohesionAdvice = "Army cohesion. At dawn: +15 if every party rests together in a friendly "
            + "town or castle, fed and paid; otherwise -10, and -5 more for each straggler and each party "
            + "short of food or pay. At zero the army breaks up. With no army out, resting in a friendly "
            + "town or castle restores 15 a dawn. Re-forming needs 20 and doesn't reset it.";
        // The cohesion value is drawn in brass at 20 or more, the figure the tooltip gives for
        // re-forming; below that it is muted.
        Ui.IconValue(new Rect(r.x + 16f, r.y + 12f, 220f, 28f), UiIcon.Leadership,
            army.Cohesion.ToString("0") + "%", cohesionAdvice,
            army.Cohesion >= 20d ? Ui.Brass : Ui.Muted);
        var cohesionBox = new Rect(r.x + 16f, r.y + 48f, 220f, 5f);
        // The bar fill is cohesion divided by 100, so a cohesion of 45 fills 0.45 of the bar.
        Ui.ProgressBar(cohesionBox, (float)(army.Cohesion / 100d),
            army.Cohesion >= 20d ? Ui.Brass : Ui.Muted);
        Ui.Hint(cohesionBox, cohesionAdvice);
        Ui.IconValue(new Rect(r.x + 250f, r.y + 12f, 138f, 28f), UiIcon.Party,
            formed ? assembled.Count + " / " + gathered.Count : "—",
            "Parties gathered / in the army, yours included. Only parties together can share food.");
        Ui.IconValue(new Rect(r.x + 400f, r.y + 12f, 176f, 28f), UiIcon.Shield,
            formed ? gathered.Sum(party => party.Troops.TotalHealthy) + " / "
                + gathered.Sum(party => party.Troops.TotalWounded) : "—",
            "Healthy / wounded soldiers in the whole army, stragglers included. Heroes are counted separately.");
        // Food and daily need are summed over assembled parties only, because only parties that
        // are together share food. For example, 30 food against 12 needed a day reads "2.5d here".
        double gathering = assembled.Sum(party => party.Food);
        double eating = assembled.Sum(party => C.DailyFoodNeed(party));
        string suppliesAdvice = "Gathered provisions: " + gathering.ToString("0.#") + " food; "
            + eating.ToString("0.#") + " needed a day. At dawn, parties close by share food, hungriest "
            + "first; givers keep a day's ration. Parties further off live on their own.";
        // The readout shows "—" when no army is formed or the need is zero, which also avoids
        // dividing by zero.
        Ui.IconValue(new Rect(r.x + 586f, r.y + 12f, 188f, 28f), UiIcon.Food,
            formed && eating > 0d ? (gathering / eating).ToString("0.#") + "d here" : "—", suppliesAdvice);
        // An empty reason means rallying is allowed. When it is not allowed, the same reason
        // string becomes the tooltip and the button is disabled.
        string rallyReason = C.RallyArmyReason();
        if (Ui.IconButton(new Rect(r.x + w - 316f, r.y + 12f, 140f, 38f), UiIcon.Morale, "Rally",
            string.IsNullOrEmpty(rallyReason) ? "Spend " + 10
                + " influence to restore up to " + 20 + " cohesion. Once a day, even if you "
                + "disband and re-form." : rallyReason, string.IsNullOrEmpty(rallyReason)))
            Ui.CommandFeedback(C.RallyArmy());
        // An empty record id asks about the army as a whole rather than about a single party.
        string disbandReason = C.ClanArmyActionReason("", "disband");
        if (Ui.IconButton(new Rect(r.x + w - 164f, r.y + 12f, 148f, 38f), UiIcon.Stop, "Disband",
            string.IsNullOrEmpty(disbandReason) ? "Break up the army. Companion parties go back to their "
                + "old orders, kingdom warbands to their own business. Everyone keeps their men and supplies."
                : disbandReason, string.IsNullOrEmpty(disbandReason)))
            Ui.CommandFeedback(C.DisbandClanArmy());
        Ui.IconValue(new Rect(r.x + 16f, r.y + 69f, 220f, 24f), formed ? UiIcon.War : UiIcon.Peace,
            formed ? "Army" : "No army",
            formed ? "You lead this army. Each captain still commands their own party." :
            "Free with a companion party. In a war you can spend influence to call a kingdom warband.", Ui.Muted);
        Ui.IconValue(new Rect(r.x + 250f, r.y + 69f, 218f, 24f), UiIcon.Quartermaster,
            formed ? gathered.Sum(party => party.Food).ToString("0.#") + " total food" : "—",
            "Food carried by every party in the army, near or far. It isn't pooled.", Ui.Muted);
        Ui.IconValue(new Rect(r.x + 486f, r.y + 69f, 200f, 24f), UiIcon.Speed,
            formed ? C.ComputeSpeed(C.State.PlayerParty).Speed.ToString("0.0") + " km/h" : "—",
            formed ? "Your warband's speed, held back by the fit parties marching with it. Parties that "
                + "are gathering, resupplying, fleeing or tending a wounded captain move on their own."
                : "Gather companion parties or call kingdom warbands below.", Ui.Muted);
        // Only members flagged KingdomCall use up slots; their count is shown against 3 on the tab
        // row below.
        int callSlots = army.Members.Count(member => member.KingdomCall);
        // The daily influence cost adds up KingdomArmyGuestInfluence for the party behind each
        // called member, looked up by its PartyId.
        Ui.IconValue(new Rect(r.x + 704f, r.y + 69f, w - 720f, 24f), UiIcon.Diplomacy,
            army.Members.Where(member => member.KingdomCall)
                .Sum(member => C.KingdomArmyGuestInfluence(C.State.Parties.Get(member.PartyId))) + " / day",
            "Each called warband costs 2 influence at dawn, or 1 per 25 fit men if it's bigger. Lords stay "
                + "as long as you pay and cohesion holds. If you can't pay for all of them, they all leave and "
                + "you pay nothing. Companions are free.", Ui.Muted);
        // Companions and kingdom warbands travel in the one army, so they're one table with
        // two ways to get to it rather than two tables and two bookmarks.
        if (Ui.TabButton(new Rect(r.x, r.y + 116f, 180f, 32f), UiIcon.Party, "Companions", "Gather your companion parties. Free.", true, _clanArmyTab == 0))
        { Ui._clanArmyTab = 0; Ui._clanArmyScroll = Vector2.zero; }
        // Clicking a tab resets only the scroll of the list that tab shows.
        if (Ui.TabButton(new Rect(r.x + 192f, r.y + 116f, 180f, 32f), UiIcon.Crown, "Kingdom", "Call allied lords during a war. They keep their own men and money.", true, _clanArmyTab == 1))
        { Ui._clanArmyTab = 1; Ui._kingdomArmyScroll = Vector2.zero; }
        Ui.IconValue(new Rect(r.x + 392f, r.y + 118f, w - 408f, 28f), UiIcon.Flag,
            callSlots + " / " + 3,
            "Kingdom warbands called / slots. Companion parties have their own slots.", Ui.Muted);
        // The list fills whatever height is left below the tab row, which starts 160 pixels down.
        var list = new Rect(r.x, r.y + 160f, r.width, r.height - 160f);
        // The Kingdom tab hands the list area to DrawKingdomArmy and skips the companion rows.
        if (_clanArmyTab == 1) { Ui.DrawKingdomArmy(list); return; }
        // Every companion party you own, whether or not it's gathered, as its own row: where it
        // is, who leads it, what it's doing.
        var parties = C.State.MilitaryParties.Where(military =>
            military.IsActive && military.OwnerClanId == C.State.PlayerClanId)
            .OrderByDescending(military => C.ClanArmyContains(military.PartyId))
            .ThenBy(military => military.StartedMinute).ThenBy(military => military.Id).ToList();
        // Rows are ordered with army members first, then by StartedMinute and Id, so their order
        // stays stable between frames. The content height is the larger of 300 (when there are no
        // parties) or the list height, and 144 pixels per row; for example, 4 parties need 576.
        Ui._clanArmyScroll = GUI.BeginScrollView(list, Ui._clanArmyScroll,
            new Rect(0f, 0f, w, Mathf.Max(parties.Count == 0 ? 300f : list.height, parties.Count * (134f + 10f))));
        // With no companion parties, the list shows an empty-state message and a button that opens
        // the Parties screen.
        if (parties.Count == 0)
        {
            Ui.EconomyEmpty(w, UiIcon.Party, "No companion parties");
            if (Ui.IconButton(new Rect(w / 2f - 120f, 246f, 240f, 38f), UiIcon.Recruit,
                "Dispatch a party", "Pick a companion and soldiers under Parties."))
            { Ui.OpenMilitaryParties(); }
        }
        // Each row is 134 pixels tall with a 10-pixel gap, so row i starts at i × 144.
        for (int i = 0; i < parties.Count; i++)
            DrawClanArmyParty(new Rect(0f, i * (134f + 10f), w, 134f), parties[i]);
        // This call must pair with BeginScrollView above, including in the empty case, or the GUI
        // layout is left unbalanced.
        GUI.EndScrollView();
    }

    /// <summary>One companion party in the army: who leads it, where it is, what it's doing.</summary>
    internal void DrawClanArmyParty(Rect r, MilitaryPartyState record)
    {
        // Both lookups may return null. Each readout below then falls back to "—" or "Unavailable"
        // instead of failing.
        Party party = C.State.Parties.Get(record.PartyId);
        HeroMeta leader = C.State.Heroes.Get(record.LeaderHeroId);
        bool in_ = C.ClanArmyContains(record.PartyId);
        // A missing party is never counted as gathered or as in battle.
        bool gathered = party != null && C.ArmyPartyGathered(party);
        bool inBattle = party != null && (party.State == PartyState.Engaged || !string.IsNullOrEmpty(party.EncounterId));
        Ui.Surface(r);
        if (in_) Ui.Outline(r, Ui.Brass);
        Ui.Icon(new Rect(r.x + 14f, r.y + 10f, 30f, 30f), in_ ? UiIcon.War : UiIcon.Party, in_ ? Ui.Brass : Ui.Muted);
        Ui.LabelLink(new Rect(r.x + 58f, r.y + 10f, 562f, 28f),
            new GUIContent(CampaignUi.Trim(party?.Name ?? ((leader?.Name ?? "Companion") + "'s party"), 43),
                "Captain: " + (leader?.Name ?? "Unavailable") + ". The captain and soldiers remain in their own party."),
            _heading, leader?.Name ?? "", NameLinksPanel.HeroLink(leader?.Id));
        // The status label is chosen in order of precedence: in battle first; then, for members,
        // merged into the army, with you, or gathering with its distance; and for non-members, the
        // party's own directive.
        string state = inBattle ? "In battle" : in_
            ? (C.IsMergedIntoArmy(party) ? "In your army"
                : gathered ? "With you" : "Gathering · " + Ui.ArmyDistanceLabel(party, out _))
            : record.Directive.ToString();
        string stateAdvice = inBattle ? "This party is reserved for a battle."
            : in_ ? (gathered
                ? "Close enough to march together and share food at dawn."
                : "On its way to you. Its men and supplies aren't with you yet.")
            : "What it's doing now. Add it and it follows you; release it and it goes back to this.";
        Ui.IconValue(new Rect(r.x + 644f, r.y + 12f, r.width - 716f, 26f),
            inBattle ? UiIcon.Threat : in_ ? gathered ? UiIcon.RecentBattle : UiIcon.Restore : UiIcon.Orders,
            state, stateAdvice, in_ ? Ui.Brass : Ui.Muted);
        // The centre button is enabled only when the host reports the party can be focused on the
        // map.
        if (Ui.IconButton(new Rect(r.xMax - 52f, r.y + 8f, 36f, 34f), UiIcon.Center, "", "Centre the map on this party.",
            Ui.CanFocusEconomyTarget(record.PartyId)))
            Ui.FocusEconomyTarget(record.PartyId);
        Ui.IconValue(new Rect(r.x + 16f, r.y + 49f, 248f, 24f), UiIcon.Shield,
            party == null ? "—" : party.Troops.TotalHealthy + " / " + party.Troops.TotalWounded,
            "Healthy / wounded soldiers; the captain is counted separately.");
        Ui.IconValue(new Rect(r.x + 278f, r.y + 49f, 222f, 24f), UiIcon.Healthy,
            leader == null ? "—" : leader.Health.ToString("P0"),
            "Captain: " + (leader?.Name ?? "Unavailable") + "\n" + (leader?.State.ToString() ?? "Unavailable"));
        // The need is zero without a party, and the readout shows "—" whenever the need is not
        // positive. For example, 18 food against 6 eaten a day reads "3d".
        double need = party == null ? 0 : C.DailyFoodNeed(party);
        Ui.IconValue(new Rect(r.x + 514f, r.y + 49f, 248f, 24f), UiIcon.Food,
            party == null || need <= 0 ? "—" : (party.Food / need).ToString("0.#") + "d",
            party == null ? "Food unavailable" : party.Food.ToString("0.#")
                + " food carried; " + need.ToString("0.#") + " eaten a day. Shared at dawn, only with parties close by.");
        // Daily wages are rounded up, so 12.2 is shown as 13.
        Ui.IconValue(new Rect(r.x + 776f, r.y + 49f, r.width - 792f, 24f), UiIcon.Gold,
            party == null ? "—" : Math.Ceiling(C.DailyWages(party)).ToString("0") + " / day",
            "You still pay the captain and soldiers from the clan treasury.");
        // An empty id is looked up when the party has no current settlement, or, on the next line,
        // when its order is not GoToSettlement.
        Settlement at = C.State.Settlements.Get(party?.CurrentSettlementId ?? "");
        Settlement destination = C.State.Settlements.Get(party?.Order?.Kind == OrderKind.GoToSettlement ? party.Order.TargetId : "");
        string gather = "";
        // ArmyDistanceLabel also fills gather, which is added to the tooltip; both stay empty
        // without a party.
        string travel = party == null ? "" : Ui.ArmyDistanceLabel(party, out gather);
        // The location text falls back from the current settlement to the destination, then to the
        // member status, and finally to the directive.
        string last = at?.Name ?? destination?.Name ?? (in_
            ? gathered ? "With your warband" : "On the march" : record.Directive.ToString());
        Ui.IconValue(new Rect(r.x + 16f, r.y + 98f, 598f, 24f), UiIcon.Map,
            CampaignUi.Trim(last + (party == null ? "" : " · " + travel), 60),
            "Current settlement, destination or task.\n" + party?.Order?.Reason + (party == null ? "" : "\n" + gather), Ui.Muted);
        if (Ui.IconButton(new Rect(r.x + 644f, r.y + 88f, 200f, 34f), UiIcon.Party, "Manage party",
            "Look at this party, supply it here, or give it its own orders once released."))
        {
            Ui.OpenMilitaryParties();
        }
        // The same three-way choice of release, add or form drives the reason check, the button
        // label and the command sent below, so all three stay in step.
        string action = in_ ? "release" : C.State.ClanArmy.Active ? "add" : "form";
        string reason = C.ClanArmyActionReason(record.Id, action);
        string tip = in_ ? "Let this party go. It goes back to its old orders, with its men and supplies."
            : "Call this companion party in. It marches to you, keeps its own men, and only shares supplies once it's close. Free.";
        if (Ui.IconButton(new Rect(r.x + 860f, r.y + 88f, r.width - 876f, 34f),
            in_ ? UiIcon.Retreat : UiIcon.War,
            in_ ? "Release" : C.State.ClanArmy.Active ? "Add to army" : "Form army",
            string.IsNullOrEmpty(reason) ? tip : reason, string.IsNullOrEmpty(reason), !in_ && string.IsNullOrEmpty(reason)))
        {
            // The branches repeat the checks used for the label, so the command always matches
            // what the button said.
            if (in_) Ui.CommandFeedback(C.ReleaseClanArmyParty(record.Id));
            else if (C.State.ClanArmy.Active) Ui.CommandFeedback(C.AddClanArmyParty(record.Id));
            else Ui.CommandFeedback(C.FormClanArmy(record.Id));
        }
    }
}
