/*
 * Draws the caravan economy panel. A top row lets the player pick a companion and a guard stack,
 * dispatch a caravan, and see its cost. A scroll list below shows the player clan's non-merchant
 * caravans, each with stats and action buttons. The selection and the scroll position live in
 * fields on the host CampaignUi, so they persist between frames, and ResetCaravanView clears them.
 * Each action asks a Campaign "reason" method first, where an empty string means the action is
 * allowed. It then calls the matching Campaign command and passes the result to CommandFeedback.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

/// <summary>
/// Keeps no state of its own and reads and writes everything through the host passed to the
/// constructor.
/// </summary>
internal sealed class CaravansPanel
{
    /// <summary>
    /// A troop stack qualifies as guards only with at least this many healthy men, and the same
    /// number appears in every label and tooltip.
    /// </summary>
    private const int CaravanGuardCount = 5;
    /// <summary>
    /// Used here only as the displayed figure, since LaunchCaravan is called with ids and no
    /// amount.
    /// </summary>
    private const long CaravanStartingCapital = 1000;

    private readonly CampaignUi Ui;

    internal CaravansPanel(CampaignUi host) => Ui = host;

    /// <summary>
    /// These forwarders read the host on each access, so changes the host makes are seen within the
    /// same frame.
    /// </summary>
    private Campaign C => Ui.C;
    private string _caravanCompanionId => Ui._caravanCompanionId;
    private string _caravanGuardId => Ui._caravanGuardId;
    private GUIStyle _heading => Ui._heading;

    internal void ResetCaravanView()
    {
        Ui._caravanCompanionId = Ui._caravanGuardId = "";
        Ui._caravanScroll = Vector2.zero;
    }

    internal void DrawEconomyCaravans(Rect r)
    {
        var player = C.State.PlayerParty;
        // Candidates must be lords of the player clan who can fight, belong to the player party
        // and are listed among its troop heroes. Sorting by name and then id keeps the cycling
        // order stable from frame to frame.
        var companions = C.State.Heroes.Where(hero =>
            hero.Occupation == HeroOccupation.Lord && hero.ClanId == C.State.PlayerClanId && hero.CanFight &&
            hero.PartyId == player.Id &&
            player.Troops.Heroes.Contains(hero.Id)).OrderBy(hero => hero.Name)
            .ThenBy(hero => hero.Id).ToList();
        // Sorting falls back to the unit id when no definition is found, and the id also breaks
        // ties.
        var guards = player.Troops.Stacks.Where(stack => stack.Healthy >= CaravanGuardCount).OrderBy(stack => C.UnitDef(stack.UnitId)?.Name ?? stack.UnitId).ThenBy(stack => stack.UnitId).ToList();
        // The stored ids are looked up again every frame. An id that no longer qualifies, for
        // example after that hero was dispatched, gives -1.
        int companionIndex = companions.FindIndex(hero => hero.Id == _caravanCompanionId);
        int guardIndex = guards.FindIndex(stack => stack.UnitId == _caravanGuardId);
        // A missing selection falls back to the first entry, or stays -1 when the list is empty.
        // For example, with 3 companions and a stale id the index becomes 0.
        if (companionIndex < 0) companionIndex = companions.Count > 0 ? 0 : -1;
        if (guardIndex < 0) guardIndex = guards.Count > 0 ? 0 : -1;
        var companion = companionIndex >= 0 ? companions[companionIndex] : null;
        var guard = guardIndex >= 0 ? guards[guardIndex] : null;
        // Writing the resolved ids back means the stored selection is always a current entry or
        // "".
        Ui._caravanCompanionId = companion?.Id ?? "";
        Ui._caravanGuardId = guard?.UnitId ?? "";
        Ui.Surface(new Rect(r.x, r.y, r.width - 24, 104), false);
        var companionTip = companion == null
            ? "You need a healthy, free companion here to lead a caravan."
            : $"{companion.Name} will leave your party to lead this caravan. Click to cycle available companions ({companionIndex + 1} / {companions.Count}).";
        if (companion != null && player.RoleAssignments.Values.Contains(companion.Id)) companionTip += " Their current party role will be cleared.";
        if (Ui.IconButton(new Rect(r.x + 14, r.y + 12, 360, 40), UiIcon.Hero,
                companion == null ? "No companion" : CampaignUi.Trim(companion.Name, 28) + (companions.Count > 1 ? " ›" : ""),
                companionTip, companions.Count > 0))
            Ui._caravanCompanionId = companions[(companionIndex + 1) % companions.Count].Id;
        string guardName = guard == null ? "" : C.UnitDef(guard.UnitId)?.Name ?? guard.UnitId;
        string guardTip = guard == null
            ? $"Bring at least {CaravanGuardCount} healthy troops of one type to escort the caravan."
            : $"Send {CaravanGuardCount} {guardName}; {guard.Healthy} healthy available. Click to cycle guard types ({guardIndex + 1} / {guards.Count}).";
        if (Ui.IconButton(new Rect(r.x + 388, r.y + 12, 380, 40), UiIcon.Shield,
                guard == null ? $"Need {CaravanGuardCount} guards" : $"{CaravanGuardCount} {CampaignUi.Trim(guardName, 25)}" + (guards.Count > 1 ? " ›" : ""),
                guardTip, guards.Count > 0))
            Ui._caravanGuardId = guards[(guardIndex + 1) % guards.Count].UnitId;
        // The check uses the stored ids, which may have just been changed by a cycle click in this
        // same frame.
        string launchReason = C.LaunchCaravanReason(_caravanCompanionId, _caravanGuardId);
        if (Ui.IconButton(new Rect(r.x + 784, r.y + 12, 308, 40), UiIcon.Horse, "Dispatch",
                launchReason.Length > 0 ? launchReason : $"Send them off to trade between towns. The caravan carries its own capital and can be attacked on the road.",
                launchReason.Length == 0))
        {
            Ui.CommandFeedback(C.LaunchCaravan(_caravanCompanionId, _caravanGuardId));
            // Clearing the selection makes the next frame pick the first entry of the recomputed
            // lists.
            Ui._caravanCompanionId = Ui._caravanGuardId = "";
        }
        Ui.IconValue(new Rect(r.x + 16, r.y + 64, 736, 26), launchReason.Length > 0 ? UiIcon.Alert : UiIcon.Accept,
            launchReason.Length > 0 ? CampaignUi.Trim(launchReason.TrimEnd('.'), 62) : "Ready to depart",
            launchReason.Length > 0 ? launchReason : $"It trades real market goods, and pays its guards and food out of its own capital.", Ui.Muted);
        Ui.IconValue(new Rect(r.x + 800, r.y + 64, 292, 26), UiIcon.Gold, CaravanStartingCapital.ToString("N0"), $"Operating capital transferred from your treasury. The companion and {CaravanGuardCount} guards also leave your party.");
        // Active caravans are listed first, then newer ones by start minute, and the id keeps ties
        // in a fixed order.
        var caravans = C.State.Caravans.Where(caravan => caravan.OwnerClanId == C.State.PlayerClanId && !caravan.Merchant)
            .OrderByDescending(caravan => caravan.IsActive).ThenByDescending(caravan => caravan.StartedMinute).ThenBy(caravan => caravan.Id).ToList();
        var viewport = new Rect(r.x, r.y + 120, r.width, r.height - 120);
        // Each row takes 170 pixels of content height, and the total is never less than the
        // viewport height. For example, 2 caravans give 340 pixels.
        float w = r.width - 24; Ui._caravanScroll = GUI.BeginScrollView(viewport, Ui._caravanScroll, new Rect(0, 0, w, Math.Max(viewport.height, caravans.Count * 170)));
        if (caravans.Count == 0) Ui.EconomyEmpty(w, UiIcon.Horse, "No caravans dispatched");
        for (int i = 0; i < caravans.Count; i++)
        {
            var c = caravans[i]; var p = C.State.Parties.Get(c.PartyId);
            // A missing party or leader is looked up with "", so the lookups yield nulls that the
            // labels below replace with fallback text.
            var captain = C.State.Heroes.Get(p?.LeaderHeroId ?? ""); var home = C.State.Settlements.Get(c.HomeSettlementId);
            var loc = C.State.Settlements.Get(p?.CurrentSettlementId ?? "");
            // A destination exists only while the party's order is GoToSettlement.
            var dest = C.State.Settlements.Get(p?.Order?.Kind == OrderKind.GoToSettlement ? p.Order.TargetId : "");
            float y = i * 170; Ui.Surface(new Rect(0, y, w, 158), false);
            Ui.Icon(new Rect(14, y + 10, 30, 30), c.IsActive ? UiIcon.Muster : (c.Status == "Lost" ? UiIcon.Danger : UiIcon.Party), c.IsActive ? Ui.Brass : Ui.Muted);
            GUI.Label(new Rect(58, y + 10, 518, 28), new GUIContent(CampaignUi.Trim(p?.Name ?? "Caravan", 43),
                "Captain: " + (captain?.Name ?? "Unavailable") + CaravanTradeLine(p) + "\nHome: " + (home?.Name ?? "Unknown") + "\nDispatched: " + CampaignUi.EconomyDate(c.StartedMinute)), _heading);
            Ui.IconValue(new Rect(592, y + 12, 438, 26), c.RecallRequested ? UiIcon.Escape : (c.IsActive ? UiIcon.Trade : UiIcon.Medicine), c.Status, "Current caravan status", c.IsActive ? Ui.Paper : Ui.Muted);
            if (Ui.IconButton(new Rect(1056, y + 8, 36, 34), UiIcon.Center, "", "Show where this caravan was last seen.", c.IsActive && Ui.CanFocusEconomyTarget(c.PartyId))) Ui.FocusEconomyTarget(c.PartyId);
            Ui.IconValue(new Rect(16, y + 46, 494, 24), UiIcon.Town, CampaignUi.Trim(c.IsActive ? loc?.Name ?? "On the road" : home?.Name ?? "Unknown home", 41), c.IsActive ? "Where it is now" : "Caravan's home town", Ui.Muted);
            // The destination name wins. Otherwise the status is chosen in this order: battle,
            // fleeing, recalled (with its location if known), waiting, and finally choosing a
            // route.
            string status = dest?.Name ?? (p?.State == PartyState.InBattle ? "In battle" : p?.Order?.Kind == OrderKind.Flee ? "Evading danger" : c.Status == "Recalled" ? "Waiting for you" + (loc == null ? "" : " at " + loc.Name) : c.Status == "Waiting" ? "Awaiting trade" : "Choosing route");
            Ui.IconValue(new Rect(534, y + 46, 558, 24), UiIcon.Map, c.IsActive ? CampaignUi.Trim(status, 44) : c.Status, "Destination. Routes change with market stock and danger.", Ui.Muted);
            string funds = "Capital. Wages and food come out of this.";
            // Wages are rounded up to whole denars before formatting.
            if (p != null) funds += $"\nWages: {Math.Ceiling(C.DailyWages(p)):N0} / day\nFood: {p.Food:0.#} carried; {C.DailyFoodNeed(p):0.#} / day";
            Ui.IconValue(new Rect(16, y + 80, 192, 24), UiIcon.Gold, (p?.Gold ?? 0).ToString("N0"), funds);
            // Goods whose id has no TradeGoods entry are shown under their raw key.
            string goods = p == null || p.Cargo.Count == 0 ? "No cargo" : string.Join("\n", p.Cargo.Where(item => item.Value > 0).Select(item => (TradeGoods.All.FirstOrDefault(good => good.Id == item.Key)?.Name ?? item.Key) + ": " + item.Value));
            Ui.IconValue(new Rect(228, y + 80, 192, 24), UiIcon.Quartermaster, p == null ? "—" : $"{C.CargoWeight(p):0.#} / {C.CargoCapacity(p):0.#}", "Cargo weight / capacity\n" + goods);
            Ui.IconValue(new Rect(440, y + 80, 192, 24), UiIcon.Shield, p == null ? "—" : $"{p.Troops.TotalHealthy} / {p.Troops.TotalWounded}", "Healthy / wounded guards; the captain is counted separately.");
            Ui.IconValue(new Rect(652, y + 80, 206, 24), UiIcon.Trade, CampaignUi.EconomySigned(c.LastTradeProfit), "Margin at the last market, before wages and food.");
            Ui.IconValue(new Rect(878, y + 80, 214, 24), UiIcon.Chronicle, CampaignUi.EconomySigned(c.TotalTradeProfit), "Lifetime trade margin, before wages and food.");
            if (c.IsActive)
            {
                // The fund and withdraw checks use the same 100-denar amount that their buttons
                // send.
                string recall = C.CaravanActionReason(c.Id, "recall"), fund = C.CaravanActionReason(c.Id, "fund", 100), withdraw = C.CaravanActionReason(c.Id, "withdraw", 100), disband = C.CaravanActionReason(c.Id, "disband");
                if (Ui.IconButton(new Rect(14, y + 114, 242, 34), UiIcon.Back, "Recall", recall.Length > 0 ? recall : "Send it to wait at its home town (or another friendly town if home is closed to it).", recall.Length == 0)) Ui.CommandFeedback(C.RecallCaravan(c.Id));
                if (Ui.IconButton(new Rect(270, y + 114, 242, 34), UiIcon.Plus, "Fund 100", fund.Length > 0 ? fund : "Transfer 100 denars from your treasury to this caravan.", fund.Length == 0)) Ui.CommandFeedback(C.FundCaravan(c.Id, 100));
                if (Ui.IconButton(new Rect(526, y + 114, 242, 34), UiIcon.Gold, "Withdraw 100", withdraw.Length > 0 ? withdraw : "Transfer 100 denars from this caravan to your treasury.", withdraw.Length == 0)) Ui.CommandFeedback(C.WithdrawCaravan(c.Id, 100));
                var loss = C.CaravanDisbandLosses(c.Id);
                // When disband is blocked with a reason starting with "Meet", the caravan's
                // current town is appended. Otherwise the tooltip warns how many guards and
                // prisoners won't fit back into the player's party.
                string tip = disband.Length > 0 ? disband + (loc != null && disband.StartsWith("Meet", StringComparison.Ordinal) ? " It is at " + loc.Name + "." : "")
                    : $"Take back {captain?.Name ?? "the captain"}, the guards, cargo and whatever capital is left.{(loss.Guards > 0 ? "\n" + loss.Guards + (loss.Guards == 1 ? " guard doesn't" : " guards don't") + " fit in your party and will go home." : "")}{(loss.Prisoners > 0 ? "\n" + loss.Prisoners + " prisoners you have no room for will be set free." : "")}";
                // The final flag is true only when the caravan is Recalled and disbanding is
                // allowed.
                if (Ui.IconButton(new Rect(782, y + 114, 310, 34), UiIcon.Settings,
                        c.Status == "Recalled" ? "Disband: take " + CampaignUi.Trim(captain?.Name ?? "captain", 12) + " back" : "Disband",
                        tip, disband.Length == 0, c.Status == "Recalled" && disband.Length == 0))
                    Ui.CommandFeedback(C.DisbandCaravan(c.Id));
            }
        }
        GUI.EndScrollView();
    }

    /// <summary>
    /// Returns "" for a null party. Otherwise the text starts with a newline so it can be appended
    /// directly to the captain tooltip line.
    /// </summary>
    internal string CaravanTradeLine(Party party)
    {
        if (party == null) return "";
        int skill = C.CaravanTradeSkill(party);
        // Both rates are computed with 0 as the third argument and shown as percentages with one
        // decimal place.
        return $"\nCaptain's Trade {skill}: buys at {Campaign.TradeRate(true, skill, 0):P1}, sells at {Campaign.TradeRate(false, skill, 0):P1} of market value. The captain learns Trade from the caravan's margins.";
    }
}
