/*
 * Draws the economy caravans view, which has a dispatch strip on top and a scrolling list of the
 * player clan's own caravans below it. Selection and scroll state live on the host CampaignUi.
 * Forwarding properties read those fields back, so a value written during a frame is seen by later
 * reads in the same frame. Each draw rebuilds the eligible companion and guard lists and snaps the
 * stored selection back onto them. Every action asks Campaign for a reason string first: an empty
 * string means allowed, and any other text becomes the tooltip while the button's flag is false.
 */
using System;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;
using Party = TabsBannerlord.Core.State.Party;
using PartyState = TabsBannerlord.Core.State.PartyState;
using Settlement = TabsBannerlord.Core.State.Settlement;

namespace TabsBannerlord.Plugin
{
    internal sealed class CaravansPanel
    {
        /// <summary>
        /// Host whose fields hold all selection and scroll state that this panel reads and writes.
        /// </summary>
        private readonly CampaignUi Ui;

        internal CaravansPanel(CampaignUi host)
        {
            Ui = host;
        }

        private Campaign C => Ui.C;
        /// <summary>
        /// These getters read the host fields on every access, so a cycle click earlier in the same
        /// draw is already reflected when the launch reason is computed.
        /// </summary>
        private string _caravanCompanionId => Ui._caravanCompanionId;
        private string _caravanGuardId => Ui._caravanGuardId;
        private GUIStyle _heading => Ui._heading;

        /// <summary>
        /// Clearing both ids makes the next draw fall back to the first eligible companion and
        /// guard type.
        /// </summary>
        internal void ResetCaravanView()
        {
            Ui._caravanCompanionId = Ui._caravanGuardId = "";
            Ui._caravanScroll = Vector2.zero;
        }

        internal void DrawEconomyCaravans(Rect r)
        {
            var p = C.State.PlayerParty;
            // A companion qualifies only if it belongs to the player clan, can fight, and appears
            // both under the party id and in the party's hero list. Sorting by name and then id
            // keeps the cycling order stable between frames.
            var availableHeroes = C.State.Heroes
                .Where(hero => hero.Occupation == HeroOccupation.Companion
                    && hero.ClanId == C.State.PlayerClanId
                    && hero.CanFight
                    && hero.PartyId == p.Id
                    && p.Troops.Heroes.Contains(hero.Id))
                .OrderBy(hero => hero.Name).ThenBy(hero => hero.Id).ToList();
            // Only stacks with at least five healthy troops qualify, because dispatch sends
            // exactly five. They are ordered by display name, falling back to the unit id.
            var availableGuards = p.Troops.Stacks
                .Where(stack => stack.Healthy >= 5)
                .OrderBy(stack => C.UnitDef(stack.UnitId)?.Name ?? stack.UnitId)
                .ThenBy(stack => stack.UnitId).ToList();

            int heroIndex = availableHeroes.FindIndex(hero => hero.Id == _caravanCompanionId);
            int guardIndex = availableGuards.FindIndex(stack => stack.UnitId == _caravanGuardId);
            // A stored id that is empty or no longer eligible falls back to the first entry. It
            // becomes -1 only when the list is empty.
            if (heroIndex < 0) heroIndex = availableHeroes.Count > 0 ? 0 : -1;
            if (guardIndex < 0) guardIndex = availableGuards.Count > 0 ? 0 : -1;
            Hero companion = heroIndex >= 0 ? availableHeroes[heroIndex] : null;
            TroopStack guardStack = guardIndex >= 0 ? availableGuards[guardIndex] : null;
            // Writing the resolved ids back keeps the stored selection equal to what is displayed.
            Ui._caravanCompanionId = companion?.Id ?? "";
            Ui._caravanGuardId = guardStack?.UnitId ?? "";

            Ui.Surface(new Rect(r.x, r.y, r.width - 24, 104));
            string launchCompanion = companion == null
                ? "You need a healthy, free companion here to lead a caravan."
                : companion.Name + " will leave your party to lead this caravan."
                    + $" Click to cycle available companions ({heroIndex + 1} / {availableHeroes.Count}).";
            if (companion != null && p.RoleAssignments.Values.Contains(companion.Id)) launchCompanion += " Their current party role will be cleared.";
            // A click advances to the next entry and wraps around. For example, with 3 companions
            // at index 2, (2+1)%3 gives 0.
            if (Ui.IconButton(new Rect(r.x + 14, r.y + 12, 360, 40), UiIcon.Hero,
                    companion == null ? "No companion" : CampaignUi.Trim(companion.Name, 28) + (availableHeroes.Count > 1 ? " ›" : ""),
                    launchCompanion, availableHeroes.Count > 0))
                Ui._caravanCompanionId = availableHeroes[(heroIndex + 1) % availableHeroes.Count].Id;
            string guardName = guardStack == null ? "" : C.UnitDef(guardStack.UnitId)?.Name ?? guardStack.UnitId;
            string launchGuards = guardStack == null
                ? "Bring at least 5 healthy troops of one type to escort the caravan."
                : $"Send 5 {guardName}; {guardStack.Healthy} healthy available."
                    + $" Click to cycle guard types ({guardIndex + 1} / {availableGuards.Count}).";
            if (Ui.IconButton(new Rect(r.x + 388, r.y + 12, 380, 40), UiIcon.Shield,
                    guardStack == null ? "Need 5 guards" : "5 " + CampaignUi.Trim(guardName, 25) + (availableGuards.Count > 1 ? " ›" : ""),
                    launchGuards, availableGuards.Count > 0))
                Ui._caravanGuardId = availableGuards[(guardIndex + 1) % availableGuards.Count].UnitId;
            // Reads the ids after any cycle click this frame, so the reason matches the newly
            // chosen pair.
            string launchReason = C.LaunchCaravanReason(_caravanCompanionId, _caravanGuardId);
            if (Ui.IconButton(new Rect(r.x + 784, r.y + 12, 308, 40), UiIcon.Horse, "Dispatch",
                    launchReason.Length > 0 ? launchReason : "Send them off to trade between towns. The caravan carries its own capital and can be attacked on the road.",
                    launchReason.Length == 0))
            {
                Ui.CommandFeedback(C.LaunchCaravan(_caravanCompanionId, _caravanGuardId));
                // Clearing the ids after dispatch lets the next draw pick from the reduced party.
                Ui._caravanCompanionId = Ui._caravanGuardId = "";
            }
            Ui.IconValue(new Rect(r.x + 16, r.y + 64, 736, 26), launchReason.Length > 0 ? UiIcon.Warning : UiIcon.Check,
                launchReason.Length > 0 ? CampaignUi.Trim(launchReason.TrimEnd('.'), 62) : "Ready to depart",
                launchReason.Length > 0 ? launchReason : "It trades real market goods, and pays its guards and food out of its own capital.", Ui.Muted);
            // The capital figure shown is a fixed 1000 and is not read from Campaign.
            Ui.IconValue(new Rect(r.x + 800, r.y + 64, 292, 26), UiIcon.Gold, 1000L.ToString("N0"),
                "Operating capital transferred from your treasury. The companion and 5 guards also leave your party.");

            // Merchant caravans are excluded. Active caravans come first, then the most recently
            // started, with the id breaking ties.
            var caravans = C.State.Caravans
                .Where(caravan => caravan.OwnerClanId == C.State.PlayerClanId && !caravan.Merchant)
                .OrderByDescending(caravan => caravan.IsActive)
                .ThenByDescending(caravan => caravan.StartedMinute)
                .ThenBy(caravan => caravan.Id).ToList();
            // The list begins 120 pixels below the strip. Content height is 170 per caravan but
            // never less than the viewport, so 5 caravans give 850.
            var viewport = new Rect(r.x, r.y + 120, r.width, r.height - 120);
            float width = r.width - 24;
            Ui._caravanScroll = GUI.BeginScrollView(
                viewport,
                Ui._caravanScroll,
                new Rect(0, 0, width, Math.Max(viewport.height, caravans.Count * 170)));
            if (caravans.Count == 0) Ui.EconomyEmpty(width, UiIcon.Horse, "No caravans dispatched");
            for (int index = 0; index < caravans.Count; index++)
            {
                var caravan = caravans[index];
                var caravanParty = C.State.Parties.Get(caravan.PartyId);
                // Missing parties or orders fall back to an empty id for the lookup.
                var captain = C.State.Heroes.Get(caravanParty?.LeaderHeroId ?? "");
                var home = C.State.Settlements.Get(caravan.HomeSettlementId);
                var current = C.State.Settlements.Get(caravanParty?.CurrentSettlementId ?? "");
                // A settlement target is resolved only when the party's order is GoToSettlement.
                var guidedTarget = C.State.Settlements.Get(caravanParty?.Order?.Kind == OrderKind.GoToSettlement
                    ? caravanParty.Order.TargetId : "");
                // Cards are 158 tall on a 170 stride, which leaves a 12 pixel gap.
                float y = index * 170;
                Ui.Surface(new Rect(0, y, width, 158), false);
                // Icons and colours change by state: a horse for active, a warning for "Lost",
                // otherwise a back arrow.
                Ui.Icon(new Rect(14, y + 10, 30, 30),
                    caravan.IsActive ? UiIcon.Horse : caravan.Status == "Lost" ? UiIcon.Warning : UiIcon.Back,
                    caravan.IsActive ? Ui.Brass : Ui.Muted);
                Rect header = new Rect(58, y + 10, 518, 28);
                GUI.Label(header, new GUIContent(CampaignUi.Trim(caravanParty?.Name ?? "Caravan", 43),
                    "Captain: " + (captain?.Name ?? "Unavailable")
                    + CaravanTradeLine(caravanParty)
                    + "\nHome: " + (home?.Name ?? "Unknown")
                    + "\nDispatched: " + CampaignUi.EconomyDate(caravan.StartedMinute)), _heading);
                Ui.IconValue(new Rect(592, y + 12, 438, 26),
                    caravan.RecallRequested ? UiIcon.Return : caravan.IsActive ? UiIcon.Navigation : UiIcon.Warning,
                    caravan.Status, "Current caravan status", caravan.IsActive ? Ui.Paper : Ui.Muted);
                if (Ui.IconButton(new Rect(1056, y + 8, 36, 34), UiIcon.Center, "",
                        "Show where this caravan was last seen.",
                        caravan.IsActive && Ui.CanFocusEconomyTarget(caravan.PartyId)))
                    Ui.FocusEconomyTarget(caravan.PartyId);
                // Active caravans show their current settlement or "On the road". Finished ones
                // show their home town.
                string location = caravan.IsActive ? current?.Name ?? "On the road" : home?.Name ?? "Unknown home";
                Ui.IconValue(new Rect(16, y + 46, 494, 24), UiIcon.Town, CampaignUi.Trim(location, 41),
                    caravan.IsActive ? "Where it is now" : "Caravan's home town", Ui.Muted);
                // For active caravans the priority is a guided target, then battle, fleeing,
                // "Recalled" (naming the current town if there is one), "Waiting", and finally
                // "Choosing route". Inactive caravans show their raw status.
                string route = caravan.IsActive
                    ? guidedTarget?.Name ?? (caravanParty?.State == PartyState.Engaged
                        ? "In battle" : caravanParty?.Order?.Kind == OrderKind.Flee ? "Evading danger"
                        : caravan.Status == "Recalled" ? "Waiting for you" + (current != null ? " at " + current.Name : "")
                        : caravan.Status == "Waiting" ? "Awaiting trade" : "Choosing route")
                    : caravan.Status;
                Ui.IconValue(new Rect(534, y + 46, 558, 24), UiIcon.Map, caravan.IsActive ? CampaignUi.Trim(route, 44) : caravan.Status,
                    "Destination. Routes change with market stock and danger.", Ui.Muted);
                string finance = "Capital. Wages and food come out of this.";
                // Wages are rounded up to whole denars, while food shows one optional decimal.
                if (caravanParty != null)
                    finance += string.Format("\nWages: {0:N0} / day\nFood: {1:0.#} carried; {2:0.#} / day",
                        Math.Ceiling(C.DailyWages(caravanParty)), caravanParty.Food, C.DailyFoodNeed(caravanParty));
                Ui.IconValue(new Rect(16, y + 80, 192, 24), UiIcon.Gold, (caravanParty?.Gold ?? 0).ToString("N0"), finance);
                // "No cargo" appears only when the dictionary is empty. If every entry is zero or
                // negative, the filtered join yields an empty list instead. Names come from
                // TradeGoods.All, falling back to the raw key.
                string cargo = caravanParty == null || caravanParty.Cargo.Count == 0 ? "No cargo" :
                    string.Join("\n", caravanParty.Cargo.Where(item => item.Value > 0)
                        .Select(item => (TradeGoods.All.FirstOrDefault(good => good.Id == item.Key)?.Name
                            ?? item.Key) + ": " + item.Value));
                Ui.IconValue(new Rect(228, y + 80, 192, 24), UiIcon.Quartermaster,
                    caravanParty == null ? "—" : C.CargoWeight(caravanParty).ToString("0.#") + " / " + C.CargoCapacity(caravanParty).ToString("0.#"),
                    "Cargo weight / capacity\n" + cargo);
                Ui.IconValue(new Rect(440, y + 80, 192, 24), UiIcon.Shield,
                    caravanParty == null ? "—" : caravanParty.Troops.TotalHealthy + " / " + caravanParty.Troops.TotalWounded,
                    "Healthy / wounded guards; the captain is counted separately.");
                Ui.IconValue(new Rect(652, y + 80, 206, 24), UiIcon.Trade, CampaignUi.EconomySigned(caravan.LastTradeProfit),
                    "Margin at the last market, before wages and food.");
                Ui.IconValue(new Rect(878, y + 80, 214, 24), UiIcon.Chronicle, CampaignUi.EconomySigned(caravan.TotalTradeProfit),
                    "Lifetime trade margin, before wages and food.");
                if (caravan.IsActive)
                {
                    // Reasons are requested every frame per caravan, and the amount 100 matches
                    // the fund and withdraw buttons below.
                    string recall = C.CaravanActionReason(caravan.Id, "recall");
                    string fund = C.CaravanActionReason(caravan.Id, "fund", 100);
                    string withdraw = C.CaravanActionReason(caravan.Id, "withdraw", 100);
                    string disburse = C.CaravanActionReason(caravan.Id, "disband");
                    if (Ui.IconButton(new Rect(14, y + 114, 242, 34), UiIcon.Back, "Recall",
                            recall.Length > 0 ? recall : "Send it to wait at its home town (or another friendly town if home is closed to it).", recall.Length == 0))
                        Ui.CommandFeedback(C.RecallCaravan(caravan.Id));
                    if (Ui.IconButton(new Rect(270, y + 114, 242, 34), UiIcon.Plus, "Fund 100",
                            fund.Length > 0 ? fund : "Transfer 100 denars from your treasury to this caravan.", fund.Length == 0))
                        Ui.CommandFeedback(C.FundCaravan(caravan.Id, 100));
                    if (Ui.IconButton(new Rect(526, y + 114, 242, 34), UiIcon.Gold, "Withdraw 100",
                            withdraw.Length > 0 ? withdraw : "Transfer 100 denars from this caravan to your treasury.", withdraw.Length == 0))
                        Ui.CommandFeedback(C.WithdrawCaravan(caravan.Id, 100));
                    (int wounded, int prisoners) disbandLosses = C.CaravanDisbandLosses(caravan.Id);
                    // When disbanding is refused, the reason is shown, and a reason starting with
                    // "Meet" also names the caravan's current town. When allowed, the tooltip
                    // lists what returns and uses singular or plural by count: 1 gives "1 guard
                    // doesn't fit", 3 gives "3 guards don't fit".
                    string disbandTip = disburse.Length > 0 ? disburse + (current != null && disburse.StartsWith("Meet", StringComparison.Ordinal) ? " It is at " + current.Name + "." : "")
                        : $"Take back {captain?.Name ?? "the captain"}, the guards, cargo and whatever capital is left."
                            + (disbandLosses.wounded > 0 ? $"\n{disbandLosses.wounded} guard{(disbandLosses.wounded == 1 ? " doesn't" : "s don't")} fit in your party and will go home." : "")
                            + (disbandLosses.prisoners > 0 ? $"\n{disbandLosses.prisoners} prisoners you have no room for will be set free." : "");
                    // Recalled caravans get a personalised label, and the extra flag is true only
                    // when recalled and allowed.
                    if (Ui.IconButton(new Rect(782, y + 114, 310, 34), UiIcon.Departure, caravan.Status == "Recalled" ? "Disband: take " + CampaignUi.Trim(captain?.Name ?? "captain", 12) + " back" : "Disband", disbandTip,
                            disburse.Length == 0, caravan.Status == "Recalled" && disburse.Length == 0))
                        Ui.CommandFeedback(C.DisbandCaravan(caravan.Id));
                }
            }
            // Must pair with BeginScrollView above; no path between them returns early.
            GUI.EndScrollView();
        }

        /// <summary>
        /// Returns an empty string for a null party. Otherwise the text starts with a newline
        /// because it is appended inside the header tooltip. Buy and sell rates for the captain's
        /// Trade skill are formatted as percentages with one decimal.
        /// </summary>
        internal string CaravanTradeLine(Party party)
        {
            if (party == null) return "";
            int trade = C.CaravanTradeSkill(party);
            return $"\nCaptain's Trade {trade}: buys at {Campaign.TradeRate(true, trade):P1}, sells at {Campaign.TradeRate(false, trade):P1} of market value. The captain learns Trade from the caravan's margins.";
        }
    }
}
