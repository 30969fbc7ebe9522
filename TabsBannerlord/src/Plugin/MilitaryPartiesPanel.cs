/*
 * Draws the field-party tab with Unity IMGUI. A top strip picks a companion and a troop stack and
 * dispatches a new party. Below it, a scrollable list shows a card for each of the player clan's
 * parties, with directive buttons and an optional expanded supply or budget section. All selection
 * state (leader, guard unit, expanded party, amounts, scroll) lives on the host CampaignUi, and
 * each draw re-checks it against current campaign state. Campaign methods return a reason string
 * that is empty when an action is allowed; it drives tooltips and button enabling, and command
 * results go to CommandFeedback.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

internal sealed class MilitaryPartiesPanel
{
    /// <summary>
    /// Host UI that owns the shared styles and every piece of selection state this panel reads and
    /// writes.
    /// </summary>
    private readonly CampaignUi Ui;
    internal MilitaryPartiesPanel(CampaignUi host) { Ui = host; }
    /// <summary>
    /// These forwarding properties are read-only getters, so every write below goes through Ui
    /// directly.
    /// </summary>
    private Campaign C => Ui.C;
    private GUIStyle _heading => Ui._heading;
    private string _militaryBudgetPartyId => Ui._militaryBudgetPartyId;
    private int _militaryFoodAmount => Ui._militaryFoodAmount;
    private string _militaryGuardId => Ui._militaryGuardId;
    private string _militaryLeaderId => Ui._militaryLeaderId;
    private string _militaryTransferPartyId => Ui._militaryTransferPartyId;
    private string _militaryTransferUnitId => Ui._militaryTransferUnitId;
    private int _militaryTroopAmount => Ui._militaryTroopAmount;

    /// <summary>
    /// Clears every selection so the next draw re-picks defaults; both amounts return to 1, the
    /// first value of their click cycles.
    /// </summary>
    internal void ResetMilitaryPartyView()
    {
        Ui._militaryLeaderId = Ui._militaryGuardId = "";
        Ui._militaryTransferPartyId = Ui._militaryTransferUnitId = Ui._militaryBudgetPartyId = "";
        Ui._militaryTroopAmount = Ui._militaryFoodAmount = 1;
        Ui._militaryPartyScroll = Vector2.zero;
    }

    /// <summary>
    /// The realm tab index is assigned after OpenRealm is called.
    /// </summary>
    internal void OpenMilitaryParties() { Ui.OpenRealm(); Ui._realmTab = 1; }

    /// <summary>
    /// Draws the dispatch strip (90 px high), then the card list in a scroll view that starts 100
    /// px below the top of r.
    /// </summary>
    internal void DrawMilitaryParties(Rect r)
    {
        var player = C.State.PlayerParty;
        var width = r.width - 24;
        // Eligible leaders are fighting companions of the player clan who are in the player party
        // and listed among its troop heroes; the name-then-id order keeps cycling stable from
        // frame to frame.
        var heroes = C.State.Heroes.Where(hero => hero.Occupation == HeroOccupation.Companion && hero.ClanId == C.State.PlayerClanId
            && hero.CanFight && hero.PartyId == player.Id && player.Troops.Heroes.Contains(hero.Id))
            .OrderBy(hero => hero.Name).ThenBy(hero => hero.Id).ToList();
        // Only stacks with at least 10 healthy men are offered, matching the fixed 10 soldiers a
        // dispatch takes.
        var stacks = player.Troops.Stacks.Where(stack => stack.Healthy >= 10)
            .OrderBy(stack => C.UnitDef(stack.UnitId)?.Name ?? stack.UnitId).ThenBy(stack => stack.UnitId).ToList();
        var leaderIndex = heroes.FindIndex(hero => hero.Id == _militaryLeaderId);
        var guardIndex = stacks.FindIndex(stack => stack.UnitId == _militaryGuardId);
        // A stale or empty stored id falls back to the first entry, or to -1 when the list is
        // empty.
        if (leaderIndex < 0) leaderIndex = heroes.Count > 0 ? 0 : -1;
        if (guardIndex < 0) guardIndex = stacks.Count > 0 ? 0 : -1;
        var leader = leaderIndex < 0 ? null : heroes[leaderIndex];
        var guard = guardIndex < 0 ? null : stacks[guardIndex];
        // Writing the resolved ids back keeps the stored selection equal to what is shown, or
        // empty when nothing is eligible.
        Ui._militaryLeaderId = leader?.Id ?? "";
        Ui._militaryGuardId = guard?.UnitId ?? "";

        Ui.Surface(new Rect(r.x, r.y, width, 90), false);
        var leaderTip = leader == null
            ? "You need a healthy, free companion in a friendly town or castle to lead a field party."
            : leader.Name + " will leave your warband to lead this party. Click to cycle companions ("
              + (leaderIndex + 1) + " / " + heroes.Count + ").";
        if (leader != null && player.RoleAssignments.Values.Contains(leader.Id))
            leaderTip += " Their current party role will be cleared.";
        // Each click advances to the next entry and wraps around; with 3 heroes and index 2
        // selected, (2 + 1) % 3 = 0 goes back to the first.
        if (Ui.IconButton(new Rect(r.x + 14, r.y + 12, 360, 38), UiIcon.Hero,
            leader == null ? "No companion" : CampaignUi.Trim(leader.Name, 28) + (heroes.Count > 1 ? " ›" : ""),
            leaderTip, heroes.Count > 0))
            Ui._militaryLeaderId = heroes[(leaderIndex + 1) % heroes.Count].Id;
        var guardName = guard == null ? "" : C.UnitDef(guard.UnitId)?.Name ?? guard.UnitId;
        var guardTip = guard == null
            ? "Bring " + 10 + " healthy soldiers of one type."
            : "Transfer " + 10 + " " + guardName + " from your warband; " + guard.Healthy
              + " healthy available. Click to cycle troop types (" + (guardIndex + 1) + " / " + stacks.Count + ").";
        if (Ui.IconButton(new Rect(r.x + 388, r.y + 12, 380, 38), UiIcon.Shield,
            guard == null ? "Need " + 10 + " soldiers"
                : 10 + " " + CampaignUi.Trim(guardName, 25) + (stacks.Count > 1 ? " ›" : ""),
            guardTip, stacks.Count > 0))
            Ui._militaryGuardId = stacks[(guardIndex + 1) % stacks.Count].UnitId;
        // An empty reason means the launch is allowed; otherwise the text becomes both the tooltip
        // and the status cell.
        var reason = C.LaunchMilitaryPartyReason(_militaryLeaderId, _militaryGuardId);
        var createTip = "Transfer the selected companion, " + 10 + " soldiers and "
            + 2d.ToString("0.#") + " food to a new field party here. No fee. You pay its wages and food; it can be attacked.";
        if (Ui.IconButton(new Rect(r.x + 784, r.y + 12, 308, 38), UiIcon.Flag, "Dispatch",
            reason.Length == 0 ? createTip : reason, reason.Length == 0))
        {
            Ui.CommandFeedback(C.LaunchMilitaryParty(_militaryLeaderId, _militaryGuardId));
            // Clearing the ids after a dispatch makes the next draw fall back to the first
            // eligible entries.
            Ui._militaryLeaderId = Ui._militaryGuardId = "";
        }
        // Counts only the player clan's active parties; the value is shown against a limit of 2.
        var activeCount = C.State.MilitaryParties.Count(record => record.OwnerClanId == C.State.PlayerClanId && record.IsActive);
        Ui.IconValue(new Rect(r.x + 16, r.y + 59, 220, 24), UiIcon.Party, activeCount + " / " + 2,
            "Field parties out / limit. Caravans are separate.");
        Ui.IconValue(new Rect(r.x + 248, r.y + 59, 176, 24), UiIcon.Food, 2d.ToString("0.#"),
            "Food it takes from your warband.");
        Ui.IconValue(new Rect(r.x + 432, r.y + 59, 216, 24), UiIcon.Shield, 10.ToString(),
            "Healthy soldiers it takes from your warband.");
        // The status cell drops a trailing period and trims the reason to 45 characters.
        Ui.IconValue(new Rect(r.x + 666, r.y + 59, 426, 24), reason.Length == 0 ? UiIcon.Check : UiIcon.Close,
            reason.Length == 0 ? "Ready" : CampaignUi.Trim(reason.TrimEnd('.'), 45),
            reason.Length == 0 ? createTip : reason, Ui.Muted);

        // Active parties come first, then the newest by StartedMinute, with Id as a tiebreak; at
        // most 30 are listed.
        var records = C.State.MilitaryParties.Where(record => record.OwnerClanId == C.State.PlayerClanId)
            .OrderByDescending(record => record.IsActive).ThenByDescending(record => record.StartedMinute)
            .ThenBy(record => record.Id).Take(30).ToList();
        // A transfer or budget selection is dropped unless it names an active party among the
        // listed records, so ended or cut-off parties never stay expanded.
        if (!records.Any(record => record.Id == _militaryTransferPartyId && record.IsActive))
            Ui._militaryTransferPartyId = "";
        if (!records.Any(record => record.Id == _militaryBudgetPartyId && record.IsActive))
            Ui._militaryBudgetPartyId = "";
        var viewport = new Rect(r.x, r.y + 100, r.width, r.height - 100);
        // Each entry is the card height plus an 8 px gap (256 + 8 when expanded, 156 + 8
        // otherwise); two collapsed cards and one expanded card give 164 + 164 + 264 = 592.
        var content = records.Sum(record => MilitaryPartyCardExpanded(record) ? 264f : 164f);
        // Math.Max keeps the content rect at least as tall as the viewport.
        Ui._militaryPartyScroll = GUI.BeginScrollView(viewport, Ui._militaryPartyScroll,
            new Rect(0, 0, width, Math.Max(viewport.height, content)));
        if (records.Count == 0) Ui.EconomyEmpty(width, UiIcon.Party, "No field parties");
        var y = 0f;
        foreach (var record in records)
        {
            // These heights must match the sums used for the content size above, or the scroll
            // range drifts from what is drawn.
            var height = MilitaryPartyCardExpanded(record) ? 256f : 156f;
            DrawMilitaryPartyCard(new Rect(0, y, width, height), record);
            y += height + 8;
        }
        GUI.EndScrollView();
    }

    /// <summary>
    /// Party, captain and home are looked up by id and any of them may be null; live needs both an
    /// active record and an existing party.
    /// </summary>
    internal void DrawMilitaryPartyCard(Rect r, MilitaryPartyState record)
    {
        var party = C.State.Parties.Get(record.PartyId);
        var captain = C.State.Heroes.Get(record.LeaderHeroId);
        var home = C.State.Settlements.Get(record.HomeSettlementId);
        var live = record.IsActive && party != null;
        Ui.Surface(r, false);
        // Active parties get the party icon; ended ones get the lost icon only when Status is
        // exactly "Lost".
        Ui.Icon(new Rect(r.x + 14, r.y + 10, 30, 30), record.IsActive ? UiIcon.Party : record.Status == "Lost" ? UiIcon.Lost : UiIcon.Ended,
            live ? Ui.Brass : Ui.Muted);
        const float toolSize = 36;
        // The title falls back to "<captain>'s party", or to "Companion's party" when the captain
        // is missing, trimmed to 43 characters.
        Ui.LabelLink(new Rect(r.x + 58, r.y + 10, 510, 28), new GUIContent(CampaignUi.Trim(party?.Name
            ?? (captain?.Name ?? "Companion") + "'s party", 43), "Captain: " + (captain?.Name ?? "Unavailable")
                + "\nDispatched: " + CampaignUi.EconomyDate(record.StartedMinute)), _heading, captain?.Name ?? "", NameLinksPanel.HeroLink(captain?.Id));
        var inArmy = C.ClanArmyContains(record.PartyId);
        // Precedence: an ended record shows its Status, then an engaged party shows "In battle",
        // then clan army membership, then the directive name.
        var directiveStatus = !record.IsActive ? record.Status : party != null && party.State == PartyState.Engaged ? "In battle"
            : inArmy ? "Clan army" : record.Directive.ToString();
        // While the party is in the clan army, this slot becomes a button that opens the army view
        // in place of a static value.
        if (inArmy)
        {
            if (Ui.IconButton(new Rect(r.x + 588, r.y + 8, 300, 34), UiIcon.Flag, directiveStatus,
                "Army membership and cohesion. Release it before giving it its own orders.", true))
                Ui.OpenClanArmy();
        }
        else Ui.IconValue(new Rect(r.x + 588, r.y + 12, 432, 26), !record.IsActive ? UiIcon.Ended
            : record.Directive == MilitaryPartyDirective.Recall ? UiIcon.Back : record.Directive == MilitaryPartyDirective.Follow ? UiIcon.Party : UiIcon.Shield,
            directiveStatus, "What it's doing, or how it ended.", live ? Ui.Paper : Ui.Muted);
        if (Ui.IconButton(new Rect(r.xMax - 52, r.y + 8, toolSize, 34), UiIcon.Center, "", "Centre the map on this field party.",
            live && Ui.CanFocusEconomyTarget(record.PartyId))) Ui.FocusEconomyTarget(record.PartyId);
        Ui.IconValueLink(new Rect(r.x + 16, r.y + 45, 496, 24), UiIcon.Home, CampaignUi.Trim(home?.Name ?? "No home", 41),
            "Home: " + (home?.Name ?? "Unavailable") + ". Patrol orders defend this area.", Ui.Muted, home?.Name ?? "", NameLinksPanel.SettlementLink(home?.Id));
        var location = C.State.Settlements.Get(party?.CurrentSettlementId ?? "");
        // The recall stop is computed only for a live party under a Recall directive.
        var recallStop = live && record.Directive == MilitaryPartyDirective.Recall ? C.MilitaryRecallSettlement(party, record) : null;
        // The location falls back in this order: current settlement, GoToSettlement target, recall
        // stop, then a text based on the directive.
        var status = location?.Name ?? (party?.Order is { Kind: OrderKind.GoToSettlement } order ? C.State.Settlements.Get(order.TargetId)?.Name : null) ?? recallStop?.Name
            ?? (record.Directive == MilitaryPartyDirective.Follow ? "With your warband" : "Patrolling");
        // Battle and flee states override the location text, and an ended record overrides
        // everything with the captain's captive or dead state or the record Status.
        if (party != null && party.State == PartyState.Engaged) status = "In battle";
        else if (party?.Order is { Kind: OrderKind.Flee }) status = "Evading danger";
        if (!record.IsActive) status = captain is { State: HeroState.Captive } ? "Captain captured" : captain is { State: HeroState.Dead } ? "Captain fallen" : record.Status;
        Ui.IconValue(new Rect(r.x + 534, r.y + 45, r.width - 550, 24), UiIcon.Map, CampaignUi.Trim(status, 44),
            "Current settlement, destination or task.\n" + (party?.Order?.Reason) + (recallStop == null ? "" : "\nRecall rendezvous: " + recallStop.Name), Ui.Muted);

        Ui.IconValue(new Rect(r.x + 16, r.y + 78, 156, 24), UiIcon.Shield, party == null ? "—" : party.Troops.TotalHealthy + " / " + party.Troops.TotalWounded,
            "Healthy / wounded soldiers. The captain is counted separately.");
        Ui.IconValue(new Rect(r.x + 186, r.y + 78, 140, 24), UiIcon.Health, captain == null ? "—" : captain.Health.ToString("P0"),
            "Captain: " + (captain?.Name ?? "Unavailable") + "\nHealth and status: " + (captain?.State.ToString() ?? "Unavailable"));
        var daily = party == null ? 0 : C.DailyFoodNeed(party);
        // Days of food are food divided by daily need; 12 food at 4 a day shows "3d". A need of
        // zero or less shows a dash, so no division happens.
        Ui.IconValue(new Rect(r.x + 340, r.y + 78, 166, 24), UiIcon.Food, party == null || daily <= 0 ? "—" : (party.Food / daily).ToString("0.#") + "d",
            party == null ? "Food unavailable" : string.Format("{0:0.#} food carried; {1:0.#} eaten a day. You pay for any food it buys.", party.Food, daily));
        Ui.IconValue(new Rect(r.x + 520, r.y + 78, 158, 24), UiIcon.Gold, party == null ? "—" : Math.Ceiling(C.DailyWages(party)).ToString("0") + " / day",
            "Daily wages, out of your treasury.");
        // The detail lists only positive entries and falls back to the raw key when no trade good
        // matches it.
        var cargoDetail = party?.Cargo == null || party.Cargo.Count == 0 ? "No cargo"
            : string.Join("\n", party.Cargo.Where(item => item.Value > 0)
                .Select(item => (TradeGoods.All.FirstOrDefault(good => good.Id == item.Key)?.Name ?? item.Key) + ": " + item.Value));
        // Negative entries count as zero, and the sum is taken as long.
        var cargo = party?.Cargo == null ? 0 : party.Cargo.Sum(item => Math.Max(0, (long)item.Value));
        Ui.IconValue(new Rect(r.x + 692, r.y + 78, 154, 24), UiIcon.Quartermaster, cargo.ToString(), "Cargo units\n" + cargoDetail);
        // The prisoner count adds captive troops and captive heroes, computed as long.
        Ui.IconValue(new Rect(r.x + 860, r.y + 78, r.width - 876, 24), UiIcon.Prisoners, party == null ? "—"
            : ((long)party.Prisoners.TotalTroops + party.Prisoners.Heroes.Count).ToString(), "Prisoners. They come back with the party when you meet up and disband it.");

        // Ended parties show stats only, with no action buttons.
        if (!record.IsActive) return;
        // Six buttons share the row: a 14 px left margin plus five 12 px gaps reach 74, and a
        // matching right margin makes 88. With r.width 1100, each button is about 168.7 px wide.
        var width = (r.width - 88) / 6;
        MilitaryDirectiveButton(new Rect(r.x + 14, r.y + 112, width, 32), record, MilitaryPartyDirective.Patrol, UiIcon.Shield, "Patrol", "patrol",
            "Patrol round home, go after enemies nearby, and resupply when needed.");
        MilitaryDirectiveButton(new Rect(r.x + 26 + width, r.y + 112, width, 32), record, MilitaryPartyDirective.Follow, UiIcon.Party, "Follow", "follow",
            "Follow you. It still has its own captain, men and supplies.");
        MilitaryDirectiveButton(new Rect(r.x + 38 + width * 2, r.y + 112, width, 32), record, MilitaryPartyDirective.Recall, UiIcon.Back, "Recall", "recall",
            "Go home and wait (or at a friendly town or castle if home's closed). It may stop at a market for food on the way.");
        var transferReason = C.MilitaryPartyActionReason(record.Id, "transfer");
        // Supply stays enabled while its section is open, even if the action is now refused, so it
        // can still be closed; the last flag highlights it while open.
        if (Ui.IconButton(new Rect(r.x + 50 + width * 3, r.y + 112, width, 32), UiIcon.Quartermaster, "Supply", transferReason.Length == 0 ? "Transfer healthy soldiers and carried food here. Click to expand." : transferReason, transferReason.Length == 0 || record.Id == _militaryTransferPartyId, record.Id == _militaryTransferPartyId))
        {
            // Toggling opens or closes this card's supply section and clears the unit and budget
            // selection, so at most one section is expanded.
            Ui._militaryTransferPartyId = record.Id == _militaryTransferPartyId ? "" : record.Id;
            Ui._militaryTransferUnitId = ""; Ui._militaryBudgetPartyId = "";
        }
        // Budget is always enabled; opening it closes any open supply section.
        if (Ui.IconButton(new Rect(r.x + 62 + width * 4, r.y + 112, width, 32), UiIcon.Gold, "Budget", "Recruiting, daily spending and a treasury reserve. You can change these from afar when both parties are free.", true, record.Id == _militaryBudgetPartyId))
        {
            Ui._militaryBudgetPartyId = record.Id == _militaryBudgetPartyId ? "" : record.Id;
            Ui._militaryTransferPartyId = Ui._militaryTransferUnitId = "";
        }
        var disbandReason = C.MilitaryPartyActionReason(record.Id, "disband");
        if (Ui.IconButton(new Rect(r.x + 74 + width * 5, r.y + 112, width, 32), UiIcon.Party, "Disband", disbandReason.Length == 0 ? "Meet up here and take back the captain, survivors, prisoners, food and cargo. You need room for all of it." : disbandReason, disbandReason.Length == 0))
            Ui.CommandFeedback(C.DisbandMilitaryParty(record.Id));
        // The section is drawn only when the card was given the expanded height. The transfer
        // section also needs a live party, since it reads that party's troops and food.
        if (live && record.Id == _militaryTransferPartyId && r.height > 156)
            DrawMilitaryTransfers(new Rect(r.x + 14, r.y + 160, r.width - 28, 84), record, party);
        else if (record.IsActive && record.Id == _militaryBudgetPartyId && r.height > 156)
            Ui.DrawMilitaryBudget(new Rect(r.x + 14, r.y + 160, r.width - 28, 84), record);
    }

    /// <summary>
    /// Used both for card heights and for scroll content size, so the two stay consistent.
    /// </summary>
    internal bool MilitaryPartyCardExpanded(MilitaryPartyState record)
        => record.Id == _militaryTransferPartyId || record.Id == _militaryBudgetPartyId;

    /// <summary>
    /// Builds the troop-type picker from healthy stacks in both the player party and the field
    /// party, so a type can be moved in either direction.
    /// </summary>
    internal void DrawMilitaryTransfers(Rect r, MilitaryPartyState record, Party party)
    {
        var player = C.State.PlayerParty;
        var units = player.Troops.Stacks.Concat(party.Troops.Stacks).Where(stack => stack.Healthy > 0)
            .Select(stack => stack.UnitId).Distinct().OrderBy(id => C.UnitDef(id)?.Name ?? id).ThenBy(id => id).ToList();
        // Same fallback as the dispatch picker: a missing id falls back to the first type, or to
        // empty when there are none.
        var unitIndex = units.IndexOf(_militaryTransferUnitId);
        if (unitIndex < 0) unitIndex = units.Count > 0 ? 0 : -1;
        Ui._militaryTransferUnitId = unitIndex < 0 ? "" : units[unitIndex];
        var unitId = _militaryTransferUnitId;
        var name = C.UnitDef(unitId)?.Name ?? "No healthy soldiers";
        if (Ui.IconButton(new Rect(r.x, r.y, 330, 36), UiIcon.Shield, CampaignUi.Trim(name, 25) + (units.Count > 1 ? " ›" : ""),
            "Pick a troop type. Only healthy soldiers move, and they take their share of experience.", units.Count > 0))
            Ui._militaryTransferUnitId = units[(unitIndex + 1) % units.Count];
        Ui.IconValue(new Rect(r.x + 346, r.y + 5, 142, 26), UiIcon.Hero, player.Troops.Healthy(unitId).ToString(), "Healthy ones of this type in your warband.");
        Ui.IconValue(new Rect(r.x + 504, r.y + 5, 142, 26), UiIcon.Party, party.Troops.Healthy(unitId).ToString(), "Healthy selected soldiers in " + party.Name + ".");
        // Cycles 1, 5, 10 and back to 1; any other stored value also resets to 1.
        if (Ui.IconButton(new Rect(r.x + 662, r.y, 90, 36), UiIcon.Recruit, _militaryTroopAmount.ToString(),
            "Soldiers per transfer. Click to cycle 1 / 5 / 10.", true))
            Ui._militaryTroopAmount = _militaryTroopAmount == 1 ? 5 : _militaryTroopAmount == 5 ? 10 : 1;
        // The last argument picks direction: true sends to the field party (Give), false returns
        // to the warband (Take).
        var toReason = C.MilitaryTroopTransferReason(record.Id, unitId, _militaryTroopAmount, true);
        var fromReason = C.MilitaryTroopTransferReason(record.Id, unitId, _militaryTroopAmount, false);
        if (Ui.IconButton(new Rect(r.x + 768, r.y, 142, 36), UiIcon.Plus, "Give", toReason.Length == 0 ? "Send selected soldiers from your warband to " + party.Name + "." : toReason, toReason.Length == 0))
            Ui.CommandFeedback(C.TransferMilitaryTroops(record.Id, unitId, _militaryTroopAmount, true));
        if (Ui.IconButton(new Rect(r.x + 926, r.y, r.width - 926, 36), UiIcon.Minus, "Take", fromReason.Length == 0 ? "Return selected soldiers to your warband." : fromReason, fromReason.Length == 0))
            Ui.CommandFeedback(C.TransferMilitaryTroops(record.Id, unitId, _militaryTroopAmount, false));

        const float secondY = 48;
        Ui.IconValue(new Rect(r.x, r.y + secondY + 5, 330, 26), UiIcon.Food, "Food", "Hand over food you're carrying. Nothing is bought.");
        Ui.IconValue(new Rect(r.x + 346, r.y + secondY + 5, 142, 26), UiIcon.Hero, player.Food.ToString("0.#"), "Food carried by your warband.");
        Ui.IconValue(new Rect(r.x + 504, r.y + secondY + 5, 142, 26), UiIcon.Party, party.Food.ToString("0.#"), "Food carried by " + party.Name + ".");
        // Food amount toggles between 1 and 5; any other value resets to 1.
        if (Ui.IconButton(new Rect(r.x + 662, r.y + secondY, 90, 36), UiIcon.Food, _militaryFoodAmount.ToString(),
            "Food per transfer. Click to cycle 1 / 5.", true))
            Ui._militaryFoodAmount = _militaryFoodAmount == 1 ? 5 : 1;
        toReason = C.MilitaryFoodTransferReason(record.Id, _militaryFoodAmount, true);
        fromReason = C.MilitaryFoodTransferReason(record.Id, _militaryFoodAmount, false);
        if (Ui.IconButton(new Rect(r.x + 768, r.y + secondY, 142, 36), UiIcon.Plus, "Give", toReason.Length == 0 ? "Send carried food to " + party.Name + "." : toReason, toReason.Length == 0))
            Ui.CommandFeedback(C.TransferMilitaryFood(record.Id, _militaryFoodAmount, true));
        if (Ui.IconButton(new Rect(r.x + 926, r.y + secondY, r.width - 926, 36), UiIcon.Minus, "Take", fromReason.Length == 0 ? "Return carried food to your warband." : fromReason, fromReason.Length == 0))
            Ui.CommandFeedback(C.TransferMilitaryFood(record.Id, _militaryFoodAmount, false));
    }

    /// <summary>
    /// One directive button. The action string selects which check MilitaryPartyActionReason runs,
    /// and the button is highlighted while this directive is current.
    /// </summary>
    internal void MilitaryDirectiveButton(Rect r, MilitaryPartyState record, MilitaryPartyDirective directive, UiIcon icon, string label, string action, string tooltip)
    {
        var reason = C.MilitaryPartyActionReason(record.Id, action);
        if (Ui.IconButton(r, icon, label, reason.Length == 0 ? tooltip : reason, reason.Length == 0, record.Directive == directive))
            Ui.CommandFeedback(C.SetMilitaryPartyDirective(record.Id, directive));
    }
}
