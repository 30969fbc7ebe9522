/*
 * Draws the map's side panel for the settlement or party whose id the host CampaignUi holds as its
 * selection, and turns the panel's button presses into campaign commands. DrawSidePanel drops a
 * selection whose target is gone or unknown, frames the panel, then hands off to
 * DrawSettlementInfo or DrawPartyInfo. Those lay out rows top-down by passing a y coordinate
 * through SelectionHeading, SelectionValue and stat cards, each of which moves y past its own row.
 * Command results go to NotifyCommand, which queues a toast on the host's shared toast list. The
 * panel keeps no state of its own beyond the host reference; selection, toasts and open windows
 * all live on the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

internal sealed class SelectionPanel
{
    private readonly CampaignUi Ui;
    internal SelectionPanel(CampaignUi host) { Ui = host; }
    private Campaign C => Ui.C;

    private GUIStyle _heading => Ui._heading;
    /// <summary>
    /// Read-only view of the host's selection, so clearing it has to assign Ui._selected directly,
    /// as DrawSidePanel does.
    /// </summary>
    private string _selected => Ui._selected;
    private List<(string text, float show, string cmd)> _toasts => Ui._toasts;

        internal void DrawSidePanel(float w, float h)
    {
        // An empty id means nothing is selected, and no panel is drawn.
        if (string.IsNullOrEmpty(_selected)) return;
        var settlement = C.State.Settlements.Get(_selected);
        var party = C.State.Parties.Get(_selected);
        // A settlement id never counts as gone. A party id does when the party is missing,
        // destroyed, disbanded or not known to the player.
        bool vanished = settlement == null
            && (party == null || party.State == PartyState.Destroyed || party.State == PartyState.Disbanded || !C.IsKnownToPlayer(party));
        // Clearing the id makes the next frame stop at the empty check above.
        if (vanished) { Ui._selected = ""; return; }

        var rect = Ui.MapSelectionRect;
        Ui.Document(rect, PaperKind.Note);
        float x = rect.x + 16f;
        float bw = rect.width - 32f;
        // The label is 72 narrower so it stays clear of the two 30-wide icon buttons placed at
        // xMax-84 and xMax-48.
        Ui.SectionLabel(new Rect(x, rect.y + 18f, bw - 72f, 18f), "Selection");
        string entryRef = SelectionEncyclopediaLink(settlement, party);
        // The book button is only offered when a link exists. Returning after opening the page
        // skips the rest of the panel for this frame.
        if (entryRef.Length > 0 && Ui.IconButton(new Rect(rect.xMax - 84f, rect.y + 12f, 30f, 30f),
            UiIcon.Book, "", "Open its encyclopedia page (N)"))
        { Ui.OpenEncyclopedia(entryRef); return; }
        if (Ui.IconButton(new Rect(rect.xMax - 48f, rect.y + 12f, 30f, 30f), UiIcon.Close, "", "Clear selection"))
        { Ui._selected = ""; return; }
        Ui.Divider(x, rect.y + 44f, bw);


        // Reaching the else means party is non-null, because a null party with no settlement would
        // have been treated as gone above.
        if (settlement != null) DrawSettlementInfo(settlement, x, rect.y + 56f, bw);
        else DrawPartyInfo(party, x, rect.y + 56f, bw);
    }

    /// <summary>
    /// Link precedence is the settlement's page first, then the party leader's hero page if that
    /// hero exists, then the party clan's page if that clan exists. An empty string means there is
    /// no page, and DrawSidePanel hides the book button in that case.
    /// </summary>
    internal string SelectionEncyclopediaLink(Settlement settlement, Party party)
    {
        if (settlement != null)
            return EncyclopediaLinks.For(EncyclopediaCategory.Settlements, settlement.Id);
        if (party == null) return "";
        if (!string.IsNullOrEmpty(party.LeaderHeroId) && C.State.Heroes.Contains(party.LeaderHeroId))
            return EncyclopediaLinks.For(EncyclopediaCategory.Heroes, party.LeaderHeroId);
        if (!C.State.Clans.Contains(party.ClanId)) return "";
        return EncyclopediaLinks.For(EncyclopediaCategory.Clans, party.ClanId);
    }

    internal void NotifyCommand(CommandResult result)
    {
        // Empty messages add no toast. The toast's expiry uses unscaled time, so five seconds pass
        // even while the game clock is paused or sped up. The null command slot means the toast
        // carries no action.
        if (!string.IsNullOrEmpty(result.Message)) _toasts.Add((result.Message, Time.unscaledTime + 5f, null));

    }

    /// <summary>
    /// Each row is 28 high, and y advances by 34 to leave a 6-pixel gap.
    /// </summary>
    internal void SelectionValue(float x, ref float y, float width, UiIcon icon, string value, string tooltip)
    {
        Ui.IconValue(new Rect(x, y, width, 28f), icon, value, tooltip);
        y += 34f;
    }

    /// <summary>
    /// Towns and any other type not listed fall back to the town icon.
    /// </summary>
    internal static UiIcon SelectionSettlementIcon(SettlementType type) => type switch
    {
        SettlementType.Village => UiIcon.Village,
        SettlementType.Castle => UiIcon.Castle,
        SettlementType.Hideout => UiIcon.Hideout,
        _ => UiIcon.Town,
    };

    /// <summary>
    /// A 40-pixel framed icon sits on the left and the name fills the rest in heading style. The
    /// hint repeats the name over the label. y then moves 58 down.
    /// </summary>
    internal void SelectionHeading(float x, ref float y, float width, UiIcon icon, string name, string tooltip)
    {
        Ui.Surface(new Rect(x, y + 4f, 40f, 40f));
        Ui.Icon(new Rect(x + 6f, y + 10f, 28f, 28f), icon, Ui.Brass, tooltip);
        GUI.Label(new Rect(x + 52f, y + 2f, width - 52f, 48f), name, _heading);
        Ui.Hint(new Rect(x + 52f, y + 2f, width - 52f, 48f), name);
        y += 58f;
    }

        /// <summary>
        /// Returns the y just below the last element drawn, so callers can stack more below it.
        /// Kingdom is found through the owning clan, so a settlement with no owner clan has
        /// neither.
        /// </summary>
        internal float DrawSettlementInfo(Settlement s, float x, float y, float bw)
    {
        var clan = C.State.Clans.Get(s.OwnerClanId);
        var kingdom = clan == null ? null : C.State.Kingdoms.Get(clan.KingdomId);
        var culture = C.Content.Cultures.Get(s.CultureId);
        // Settlements with no owner clan are never hostile.
        bool hostile = clan != null && C.State.AreHostile(C.State.PlayerClan, clan);
        SelectionHeading(x, ref y, bw, SelectionSettlementIcon(s.Type), s.Name, s.Type.ToString());
        bool hideout = s.Type == SettlementType.Hideout;
        // Status precedence is hideout, then hostile, then the player's own clan, then open.
        SelectionValue(x, ref y, bw, hideout || hostile ? UiIcon.Sword : UiIcon.Shield,
            hideout ? "Bandit refuge" : hostile ? "Hostile" : s.OwnerClanId == C.State.PlayerClanId ? "Your holding" : "Open to visitors",
            hideout ? "Bandits shelter here. Watch for roaming parties nearby." : hostile ? "You cannot enter a hostile settlement." : "You can go in.");
        // The kingdom name wins over the clan name, and "Independent" is shown when neither
        // exists.
        SelectionValue(x, ref y, bw, UiIcon.Heraldry, kingdom?.Name ?? clan?.Name ?? "Independent", "Allegiance: " + (kingdom?.Name ?? clan?.Name ?? "Independent"));
        var me = C.State.PlayerParty;
        // Only villages set origin. They pack culture and distance into one row split 57% and 41%
        // with a 2% gap, where other settlements use two full rows.
        bool origin = s.Type == SettlementType.Village;
        if (origin)
        {
            Ui.IconValue(new Rect(x, y, bw * 0.57f, 28f), UiIcon.Banner, culture?.Name ?? "Unknown", "Settlement culture: " + (culture?.Name ?? "Unknown"));
            Ui.IconValue(new Rect(x + bw * 0.59f, y, bw * 0.41f, 28f), UiIcon.Map, $"{Core.Common.Vec2.Distance(me.Position, s.Position):0.0} km",
                "As the crow flies. The road may be longer.");
            y += 34f;
        }
        else
        {
            SelectionValue(x, ref y, bw, UiIcon.Banner, culture?.Name ?? "Unknown", "Settlement culture");
            SelectionValue(x, ref y, bw, UiIcon.Map, $"{Core.Common.Vec2.Distance(me.Position, s.Position):0.0} km",
                "As the crow flies. The road may be longer.");
        }
        // A tournament running here, if any.
        var tournament = s.Type == SettlementType.Town ? C.TournamentAt(s.Id) : null;
        // Only towns are checked for a tournament. The remaining time is the tournament's end
        // minute minus the current clock minute.
        if (tournament != null)
            SelectionValue(x, ref y, bw, UiIcon.Crown, "Tournament · held " + CampaignUi.Days(tournament.EndMinute - C.State.Clock.Minute),
                "This town is holding a tournament. Prize: " + tournament.Prize.Name + ".\nEnter it at the town's arena.");
        // A bandit hideout carries lair figures instead of village figures.
        if (hideout) return Ui.DrawHideoutSelection(s, x, y, bw);
        if (!hideout) y = Ui.DrawSelectionStats(s, x, y, bw);
        if (!hideout)
        {
        // Two cards share each row with an 8-pixel gap between them.
        float statWidth = (bw - 8f) / 2f;
        // Volunteers are zero when hostile, or for a village that has a recruitment block reason.
        // Otherwise only available slots with no relation block are counted, so 3 available slots
        // with one relation-blocked gives 2.
        int availableRecruits = hostile || (origin && C.VillageRecruitmentReason(s).Length > 0)
            ? 0 : s.Recruits.Count(a => a.Available && C.RecruitSlotRelationReason(s, a, C.State.PlayerClanId).Length == 0);
        // Hostile towns and castles show siege figures. When the scouts panel reports them as
        // concealed, the figures come from its report and its note is added to both tooltips.
        if (hostile && (s.Type == SettlementType.Town || s.Type == SettlementType.Castle))
        {
            bool concealed = Ui.ScoutsPanel.Concealed(s);
            string note = concealed ? "\n" + Ui.ScoutsPanel.ReportNote(s) : "";
            Ui.IconStatCard(new Rect(x, y, statWidth, 76f), UiIcon.Shield, concealed ? Ui.ScoutsPanel.ReportDefenders(s) : C.SiegeDefenders(s).ToString(), "Defenders", "Fit garrison, militia and defending parties inside." + note);
            Ui.IconStatCard(new Rect(x + statWidth + 8f, y, statWidth, 76f), UiIcon.Food, concealed ? Ui.ScoutsPanel.ReportFood(s) : C.SettlementFood(s).ToString("0"), "Food stores", "Food in the market. In a siege, it's what the defenders live on." + note);
        }
        else if (origin && hostile)
        {
            // Hostile villages show raid resistance instead of siege defenders.
            Ui.IconStatCard(new Rect(x, y, statWidth, 76f), UiIcon.Shield, C.RaidDefenders(s).ToString(), "Resistance", Ui.RaidStakes(s));
            Ui.IconStatCard(new Rect(x + statWidth + 8f, y, statWidth, 76f), UiIcon.Food, C.SettlementFood(s).ToString("0"), "Food stores", "Food in the village market. A raid can only take what's here and what you can carry.");
        }
        else
        {
            // The tooltip shows the village's block reason when there is one, which explains a
            // count of zero.
            Ui.IconStatCard(new Rect(x, y, statWidth, 76f), UiIcon.Recruit, availableRecruits.ToString(), "Volunteers", origin && C.VillageRecruitmentReason(s).Length > 0 ? C.VillageRecruitmentReason(s) : "Volunteers who'll join you, by relation or because you own the place");
            Ui.IconStatCard(new Rect(x + statWidth + 8f, y, statWidth, 76f), UiIcon.Food, C.SettlementFood(s).ToString("0"), "Food", $"Food in the market: {C.SettlementFoodBreakdown(s)}. The cheapest costs {C.FoodPrice(s):0} denars a unit.");
        }
        // The cards are 76 high, and 86 leaves a 10-pixel gap below them.
        y += 86f;
        // The recovery summary appears only for villages that are damaged or being raided right
        // now.
        if (origin && ((s.VillageRecovery?.Damage ?? 0) > 0 || C.IsVillageBeingRaided(s)))
        {
            Ui.DrawVillageRecoverySummary(new Rect(x, y, bw, 42f), s, hostile);
            y += 50f;
        }
        // War-party aid on an open war's sides, shared by sieges and raids.
        if (C.AidOffered(s.Id)) y = DrawAidButtons(s, x, y, bw);
        // Each of the following action branches returns, so at most one main action button is
        // drawn. The raid button is disabled while a reason is set, and that reason comes first in
        // its tooltip.
        if (origin && hostile)
        {
            string raid = C.RaidReason(s.Id);
            bool raided = Ui.IconButton(new Rect(x, y, bw, 38f), UiIcon.Sword, "Raid village", raid.Length == 0 ? Ui.RaidStakes(s) : raid + "\n" + Ui.RaidStakes(s), raid.Length == 0, true);
            if (raided) NotifyCommand(C.RaidVillage(s.Id));
            return y + 50f;
        }
        // The label reads "Under siege" when a siege exists, but pressing always sends the besiege
        // command. Whether the button is enabled depends only on the siege reason.
        if (hostile && (s.Type == SettlementType.Town || s.Type == SettlementType.Castle))
        {
            var siege = C.SiegeForSettlement(s.Id);
            string siegeReason = C.SiegeReason(s.Id);
            bool pressed = Ui.IconButton(new Rect(x, y, bw, 38f), UiIcon.Siege, siege == null ? "Besiege" : "Under siege", siegeReason.Length > 0 ? siegeReason + "\n" + Ui.SiegeStakes(s) : Ui.SiegeStakes(s), siegeReason.Length == 0, true);
            if (pressed) NotifyCommand(C.BesiegeSettlement(s.Id));
            return y + 50f;
        }
        bool inSettlement = me.CurrentSettlementId == s.Id;
        // Break-in is offered only for a non-hostile settlement the player is outside of, that is
        // besieged against the player's side, and that lies within the join-battle radius.
        if (!hostile && !inSettlement && C.BesiegedAgainst(me, s) && Core.Common.Vec2.Distance(me.Position, s.Position) <= C.Rules.JoinBattleRadius)
        {
            string breakIn = C.BreakInReason(s.Id);
            bool stormed = Ui.IconButton(new Rect(x, y, bw, 38f), UiIcon.Sword, "Break in", breakIn.Length > 0 ? breakIn : "Fight through the besiegers' pickets and into " + s.Name + ".", breakIn.Length == 0, true);
            if (stormed) NotifyCommand(C.BreakIntoSettlement(s.Id));
            return y + 50f;
        }
        // The fallback button is disabled for hostile owners. It enters the settlement when the
        // player is inside and travels there otherwise.
        bool openHere = Ui.IconButton(new Rect(x, y, bw, 38f), hostile ? UiIcon.Sword : (inSettlement ? SelectionSettlementIcon(s.Type) : UiIcon.Travel), hostile ? "Hostile territory" : inSettlement ? "Enter settlement" : "Travel here", hostile ? "Closed to you while its owner is hostile." : (inSettlement ? "Open " + s.Name : "Travel to " + s.Name + (C.BesiegedAgainst(me, s) ? ". It's under siege: you'll have to break in." : "")), !hostile, true);
        if (openHere)
        {
            // Already inside: a wait there is stopped first, as the toolbar's button does, and clearing
            // the dismissed flag lets the settlement screen show again; no travel order is issued.
            if (inSettlement) { if (C.WaitingInSettlement) C.Stop(); Ui._settlementDismissed = false; }
            else NotifyCommand(C.GoToSettlement(s.Id));
        }

        // After the main button, the nearest free guard group is offered to guard this settlement.
        // The group is pressed for its own order and sits 44 below the main button.
        var (pickedGuard, guardGroup) = Ui.NearestGuards(s.Position, GarrisonPartyOrder.Guard, s.Id);
        if (guardGroup != null)
        {
            if (Ui.IconButton(new Rect(x, y + 44f, bw, 34f), UiIcon.Shield, "Guard with guards",
                $"Send {guardGroup.Name} (the nearest guards free to go) to guard {s.Name} against raiders, besiegers, outlaws and enemies.", true))
                NotifyCommand(C.SetGarrisonPartyOrder(pickedGuard.Id, GarrisonPartyOrder.Guard, s.Id));
            // 90 covers the 34-high guard button at y+44 plus a gap.
            return y + 90f;
        }
        }
        // Reached when no guard group is available, leaving room only for the main button.
        return y + 50f;
    }

    /// <summary>Take a side in the selected settlement's siege or raid.</summary>
    private float DrawAidButtons(Settlement s, float x, float y, float bw)
    {
        // With no siege or raid here, nothing is drawn and y comes back unchanged.
        var situation = C.AidSituationAt(s.Id);
        if (situation == null) return y;
        // The side the player already holds is only queried for sieges, so raids never show a
        // held-side row.
        AidSide? holding = situation.IsSiege ? C.AidingSiege(s.Id) : null;
        if (holding is { } held)
        {
            SelectionValue(x, ref y, bw, held == AidSide.Attackers ? UiIcon.Siege : UiIcon.Shield,
                held == AidSide.Attackers ? "You're with the besiegers" : "You stand with the defenders",
                held == AidSide.Attackers ? $"Stay within reach of {s.Name}: when {situation.Attacker.Name} storms the walls, you fight beside them." : $"When {s.Name}'s walls are stormed, you fight for it. Break in if you're still outside.");
        }
        string prompt = situation.IsSiege ? $"{situation.AttackerName} besieges {s.Name}. Take a side?" : $"{situation.AttackerName} is raiding {s.Name}. Take a side?";
        var label = new GUIContent(prompt);
        // The prompt's height is measured with the text wrapped to the panel width, with a minimum
        // of 20.
        float labelHeight = Mathf.Max(20f, Ui._small.CalcHeight(label, bw));
        GUI.Label(new Rect(x, y, bw, labelHeight), label, Ui._small);
        y += labelHeight + 2f;
        float buttonWidth = (bw - 8f) / 2f;
        string[] names = situation.IsSiege ? new[] { "Aid the defenders", "Aid the besiegers" } : new[] { "Aid the village", "Aid the raiders" };
        // Index 0 is the defenders and index 1 the attackers, matching the order of names.
        for (int i = 0; i < 2; i++)
        {
            var side = i == 0 ? AidSide.Defenders : AidSide.Attackers;
            string reason = C.AidReason(s.Id, side);
            string tip = (reason.Length > 0 ? reason + "\n" : "") + C.AidDescription(s.Id, side);
            // A side is disabled while its reason is non-empty, and that reason leads its tooltip.
            bool pressed = Ui.IconButton(new Rect(x + i * (buttonWidth + 8f), y, buttonWidth, 36f),
                i == 0 ? UiIcon.Shield : UiIcon.Sword, names[i], tip, reason.Length == 0);
            if (pressed) NotifyCommand(C.TakeAidSide(s.Id, side));
        }
        return y + 46f;
    }

        /// <summary>
        /// Returns the y below the last element drawn. Sight stays null for a party the player has
        /// never sighted.
        /// </summary>
        internal float DrawPartyInfo(Party p, float x, float y, float bw)
    {
        var clan = C.State.Clans.Get(p.ClanId);
        C.State.PlayerSightings.TryGetValue(p.Id, out var sight);
        bool isMine = p.Id == C.State.PlayerPartyId;
        bool isCaravan = C.IsPlayerCaravan(p);
        bool isMilitary = C.IsPlayerMilitaryParty(p);
        GarrisonPartyState garrisonParty = C.IsPlayerGarrisonParty(p) ? C.GarrisonPartyFor(p) : null;
        // Own, caravan, clan military and garrison parties show exact figures. All others rely on
        // the sighting record.
        bool sighted = isMine || isCaravan || isMilitary || garrisonParty != null;
        // The player's own party is never hostile.
        bool hostile = !isMine && C.State.AreHostile(C.State.PlayerParty, p);
        SelectionHeading(x, ref y, bw, hostile ? UiIcon.Sword : UiIcon.Party, p.Name, "Campaign party");
        SelectionValue(x, ref y, bw, isMine ? UiIcon.Banner : isCaravan ? UiIcon.Trade : hostile ? UiIcon.Sword : UiIcon.Shield,
            isMine ? "Your warband" : isCaravan ? "Your caravan" : isMilitary ? "Your clan party" : garrisonParty != null ? "Your garrison's soldiers" : hostile ? "Hostile party" : "Non-hostile party",
            "Relationship to your warband");
        SelectionValue(x, ref y, bw, UiIcon.Heraldry, clan?.Name ?? "Unaffiliated", "Party clan");
        if (C.IsMerchantCaravan(p))
            SelectionValue(x, ref y, bw, UiIcon.Trade, "Merchants of " + (C.State.Settlements.Get(p.MerchantTownId)?.Name ?? "a town"),
                "A merchant caravan, trading between towns under the colours of whoever holds its home.");
        string state = sighted ? "Known" : sight != null && sight.CurrentlyVisible ? "In sight" : "Last seen";
        float statWidth = (bw - 8f) / 2f;
        // With no sighting record, the estimate shows as "~0".
        Ui.IconStatCard(new Rect(x, y, statWidth, 76f), UiIcon.Party, sighted ? C.PartyCombatants(p).ToString() : $"~{sight?.EstimatedStrength ?? 0}", "Fighters", sighted ? "Healthy troops and heroes who can fight" : "Scouting estimate. Actual strength may differ.");
        Ui.IconStatCard(new Rect(x + statWidth + 8f, y, statWidth, 76f), UiIcon.Scout, state, "Scouting", sighted ? "Exact knowledge of your own party" : "Only an estimate, even in plain sight.");
        y += 86f;
        // The last-seen time is shown only for estimated parties that are out of view.
        if (!sighted && sight != null && !sight.CurrentlyVisible)
            SelectionValue(x, ref y, bw, UiIcon.Clock, C.FormatTime(sight.SeenAtMinute), "Last seen here. It may have moved.");

        // Each condition is checked before its IconButton call, so a party draws only the button
        // for its own kind.
        if (isMine && Ui.IconButton(new Rect(x, y, bw, 38f), UiIcon.Party, "Manage party", "Open troops and prisoners (P)", true, true))
        {
            Ui._partyOpen = true;
        }
        else if (isCaravan && Ui.IconButton(new Rect(x, y, bw, 38f), UiIcon.Trade, "Manage caravan", "Open caravan finances and recall controls", true, true))
        {
            Ui.OpenEconomy(4);
        }
        else if (isMilitary && Ui.IconButton(new Rect(x, y, bw, 38f), UiIcon.Shield, "Manage clan party", "Open military party orders and local reunion", true, true))
        {
            Ui.OpenMilitaryParties();
        }
        else if (garrisonParty != null)
        {
            // Garrison parties show their orders and order controls, then return early, which
            // skips the escort offer below.
            SelectionValue(x, ref y, bw, UiIcon.Castle, CampaignUi.CapitalFirst(C.DescribeGarrisonParty(garrisonParty)),
                "Their orders. Select a village, castle or town of your realm to have guards guard it, or a party of your clan to have them escort it.");
            Ui.DrawGarrisonPartyOrders(new Rect(x, y, bw, 36f), garrisonParty);
            return y + 46f;
        }
        else if (!isMine && !isCaravan && !isMilitary)
        {
            // Non-hostile parties are approached at their displayed position rather than engaged.
            if (Ui.IconButton(new Rect(x, y, bw, 38f), hostile ? UiIcon.Sword : UiIcon.Travel, hostile ? "Intercept" : "Travel to sighting", hostile ? "Intercept " + p.Name : "Travel to this party's last known position", true, true))
                NotifyCommand(hostile ? C.EngageParty(p.Id) : C.MoveTo(Ui.PartyDisplayPosition(p)));
        }

        // Moves past the 38-high action button row.
        y += 50f;
        // Escort is offered for the player's other clan parties that are not prisoners.
        if (!isMine && p.ClanId == C.State.PlayerClanId && p.State != PartyState.Destroyed)
        {
            var (pickedGuard, guardGroup) = Ui.NearestGuards(p.Position, GarrisonPartyOrder.Escort, p.Id);
            // The button sits 4 above y to close the gap. y grows by 40 whenever a guard group
            // exists, pressed or not.
            if (guardGroup != null && Ui.IconButton(new Rect(x, y - 4f, bw, 34f), UiIcon.Shield, "Escort with guards",
                $"Send {guardGroup.Name} (the nearest guards free to go) to escort {p.Name}."))
                NotifyCommand(C.SetGarrisonPartyOrder(pickedGuard.Id, GarrisonPartyOrder.Escort, p.Id));
            if (guardGroup != null) y += 40f;
        }
        return y;
    }
}
