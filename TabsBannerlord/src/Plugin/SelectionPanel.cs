/*
 * Draws the campaign map's side panel for whatever the host UI has selected, a settlement or a
 * party, with immediate-mode Unity GUI calls made every frame. DrawSidePanel looks the selected id
 * up among both settlements and parties, drops a selection that can no longer be shown, frames a
 * note and hands off to DrawSettlementInfo or DrawPartyInfo. Both layout methods pass a running y
 * coordinate through SelectionHeading and SelectionValue, which advance it by fixed steps, and
 * return the final y. Buttons issue campaign commands, and NotifyCommand turns any message they
 * return into a five-second toast. The selection, heading style and toast list all live on the
 * host CampaignUi; this class keeps only a reference to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

internal sealed class SelectionPanel
{
    /// <summary>
    /// The host owns all shared state; the panel reads it through the shortcuts below and writes
    /// the selection and open flags back onto the host directly.
    /// </summary>
    private readonly CampaignUi Ui;
    internal SelectionPanel(CampaignUi host) => Ui = host;
    private Campaign C => Ui.C;
    private GUIStyle _heading => Ui._heading;
    /// <summary>
    /// Getter only, so clearing the selection goes through Ui._selected.
    /// </summary>
    private string _selected => Ui._selected;
    private List<(string Text, float Until, string Go)> _toasts => Ui._toasts;

    internal void DrawSidePanel(float w, float h)
    {
        if (string.IsNullOrEmpty(_selected))
            return;
        // The same id is tried as both a settlement and a party; if both resolve, the settlement
        // wins in the dispatch at the end.
        var settlement = C.State.Settlements.Get(_selected);
        var party = C.State.Parties.Get(_selected);
        // A party inside a settlement, gone, or unknown to the player clears the selection.
        if (settlement == null && (party == null || party.State is
            PartyState.GarrisonedInSettlement or PartyState.Destroyed || !C.IsKnownToPlayer(party)))
        {
            // Clearing to "" works with the IsNullOrEmpty check above, so the panel draws nothing
            // from the next frame on.
            Ui._selected = "";
            return;
        }
        var pr = Ui.MapSelectionRect;
        Ui.Document(pr, PaperKind.Note);
        // A 16-pixel inset on each side, so the content width is the panel width minus 32.
        float x = pr.x + 16, bw = pr.width - 32;
        // The label is 72 pixels narrower to leave room for the two 30-pixel buttons placed at
        // xMax-84 and xMax-48.
        Ui.SectionLabel(new Rect(x, pr.y + 18, bw - 72, 18), "Selection");
        string encyclopedia = SelectionEncyclopediaLink(settlement, party);
        // The encyclopedia page of the selection.
        if (encyclopedia.Length > 0 && Ui.IconButton(
            new Rect(pr.xMax - 84, pr.y + 12, 30, 30), UiIcon.Book, "", "Open its encyclopedia page (N)", true, false))
        {
            Ui.OpenEncyclopedia(encyclopedia);
            // Returning stops drawing the rest of the panel for this frame once the page has been
            // opened.
            return;
        }
        if (Ui.IconButton(new Rect(pr.xMax - 48, pr.y + 12, 30, 30), UiIcon.Close, "", "Clear selection", true, false))
        {
            // Same clearing as above, here chosen by the player.
            Ui._selected = "";
            return;
        }
        Ui.Divider(x, pr.y + 44, bw);
        if (settlement != null)
            DrawSettlementInfo(settlement, x, pr.y + 56, bw);
        else if (party != null)
            DrawPartyInfo(party, x, pr.y + 56, bw);
    }

    // The encyclopedia page of the selected thing, or "" if it has none.
    internal string SelectionEncyclopediaLink(Settlement settlement, Party party)
    {
        // Lookup order is settlement, then the party's leader if that hero exists in state, then
        // the party's clan; a party with neither gets "", which hides the book button.
        if (settlement != null)
            return EncyclopediaLinks.For(EncyclopediaCategory.Settlements, settlement.Id);
        if (party == null)
            return "";
        if (!string.IsNullOrEmpty(party.LeaderHeroId) && C.State.Heroes.Contains(party.LeaderHeroId))
            return EncyclopediaLinks.For(EncyclopediaCategory.Heroes, party.LeaderHeroId);
        return C.State.Clans.Contains(party.ClanId)
            ? EncyclopediaLinks.For(EncyclopediaCategory.Clans, party.ClanId) : "";
    }

    // Toast the command's message, if it has one.
    internal void NotifyCommand(CommandResult result)
    {
        if (!string.IsNullOrEmpty(result.Message))
            _toasts.Add((result.Message, Time.unscaledTime + 5f, null));
    }

    internal void SelectionValue(float x, ref float y, float width, UiIcon icon, string value, string tooltip)
    {
        Ui.IconValue(new Rect(x, y, width, 28), icon, value, tooltip);
        // A 28-pixel row plus a 6-pixel gap.
        y += 34;
    }

    /// <summary>
    /// Towns and every other type not listed fall through to the town icon.
    /// </summary>
    internal static UiIcon SelectionSettlementIcon(SettlementType type) => type switch
    {
        SettlementType.Village => UiIcon.Village,
        SettlementType.Castle => UiIcon.Castle,
        SettlementType.Hideout => UiIcon.Hideout,
        _ => UiIcon.Town,
    };

    // A portrait-style header: icon in a brass plate beside the name, so the
    // side panel opens with a framed block instead of a bare caption.
    internal void SelectionHeading(float x, ref float y, float width, UiIcon icon, string name, string tooltip)
    {
        // A 40x40 sunken plate with the icon inset by 6 pixels, the name to its right, and y
        // advanced by 58 to clear the 48-pixel label.
        Ui.Surface(new Rect(x, y + 4, 40, 40), raised: false);
        Ui.Icon(new Rect(x + 6, y + 10, 28, 28), icon, Ui.Brass, tooltip);
        GUI.Label(new Rect(x + 52, y + 2, width - 52, 48), name, _heading);
        Ui.Hint(new Rect(x + 52, y + 2, width - 52, 48), name);
        y += 58;
    }

    internal float DrawSettlementInfo(Settlement s, float x, float y, float bw)
    {
        var own = C.State.Clans.Get(s.OwnerClanId);
        var kingdom = own == null ? null : C.State.Kingdoms.Get(own.KingdomId);
        var cul = C.Content.Cultures.Get(s.CultureId);
        // An unowned settlement (owner clan not found) never counts as hostile.
        bool enemy = own != null && C.State.AreHostile(C.State.PlayerClan, own);
        SelectionHeading(x, ref y, bw, SelectionSettlementIcon(s.Type), s.Name, s.Type.ToString());
        bool hideout = s.Type == SettlementType.Hideout;
        // Hideout is tested first, so a hideout shows as a bandit refuge even when its owner is
        // hostile.
        SelectionValue(x, ref y, bw, hideout || enemy ? UiIcon.Enemy : UiIcon.Ally,
            hideout ? "Bandit refuge" : enemy ? "Hostile" : s.OwnerClanId == C.State.PlayerClanId ? "Your holding" : "Open to visitors",
            hideout ? "Bandits shelter here. Watch for roaming parties nearby." : enemy ? "You cannot enter a hostile settlement."
            : "You can go in.");
        // Allegiance falls back from kingdom to owning clan to "Independent".
        SelectionValue(x, ref y, bw, UiIcon.Clan, kingdom?.Name ?? own?.Name ?? "Independent",
            "Allegiance: " + (kingdom?.Name ?? own?.Name ?? "Independent"));
        var player = C.State.PlayerParty;
        // Villages fit culture and distance on one row at 57% and 41% of the width with a 2% gap,
        // advancing y by 34 instead of the 68 two rows would take.
        if (s.Type == SettlementType.Village)
        {
            Ui.IconValue(new Rect(x, y, bw * 0.57f, 28), UiIcon.Culture, cul?.Name ?? "Unknown",
                "Settlement culture: " + (cul?.Name ?? "Unknown"));
            Ui.IconValue(new Rect(x + bw * 0.59f, y, bw * 0.41f, 28), UiIcon.Map,
                $"{Vec2.Distance(player.Position, s.Position):0.0} km",
                "As the crow flies. The road may be longer.");
            y += 34;
        }
        else
        {
            SelectionValue(x, ref y, bw, UiIcon.Culture, cul?.Name ?? "Unknown", "Settlement culture");
            SelectionValue(x, ref y, bw, UiIcon.Map, $"{Vec2.Distance(player.Position, s.Position):0.0} km",
                "As the crow flies. The road may be longer.");
        }
        // Only towns are asked about tournaments.
        var tournament = s.Type == SettlementType.Town ? C.TournamentAt(s.Id) : null;
        if (tournament != null)
            SelectionValue(x, ref y, bw, UiIcon.Crown,
                "Tournament · held " + CampaignUi.Days(tournament.EndMinute - C.State.Clock.Minute),
                "This town is holding a tournament. Prize: " + tournament.Prize.Name + ".\nEnter it at the town's arena.");
        // Hideouts return here, with the host drawing their remaining layout and returning the
        // final y.
        if (hideout)
            return Ui.DrawHideoutSelection(s, x, y, bw);
        if (!hideout)
            y = Ui.DrawSelectionStats(s, x, y, bw);
        // Two stat cards per row with an 8-pixel gap; with bw 300 each card is 146 pixels wide.
        float col = (bw - 8) / 2;
        // An empty reason string means allowed: volunteers are zero when hostile or when a village
        // refuses recruitment, otherwise they count available slots whose relation check gives no
        // reason.
        int volunteers = enemy || (s.Type == SettlementType.Village && C.VillageRecruitmentReason(s).Length > 0)
            ? 0 : s.Recruits.Count(a => a.Available && C.RecruitSlotRelationReason(s, a, C.State.PlayerClanId).Length == 0);
        if (enemy && s.Type is SettlementType.Town or SettlementType.Castle)
        {
            // When scouting conceals the settlement, exact numbers are replaced by the scouts'
            // report strings and their note is added to both tooltips.
            bool concealed = Ui.ScoutsPanel.Concealed(s);
            string note = concealed ? "\n" + Ui.ScoutsPanel.ReportNote(s) : "";
            Ui.IconStatCard(new Rect(x, y, col, 76), UiIcon.Shield,
                concealed ? Ui.ScoutsPanel.ReportDefenders(s) : C.SiegeDefenders(s).ToString(), "Defenders",
                "Fit garrison, militia and defending parties inside." + note);
            Ui.IconStatCard(new Rect(x + col + 8, y, col, 76), UiIcon.Food,
                concealed ? Ui.ScoutsPanel.ReportFood(s) : C.SettlementFood(s).ToString("0"), "Food stores",
                "Food in the market. In a siege, it's what the defenders live on." + note);
        }
        else if (enemy && s.Type is not (SettlementType.Town or SettlementType.Castle))
        {
            Ui.IconStatCard(new Rect(x, y, col, 76), UiIcon.Shield, C.RaidDefenders(s).ToString(), "Resistance",
                Ui.RaidStakes(s));
            Ui.IconStatCard(new Rect(x + col + 8, y, col, 76), UiIcon.Food,
                C.SettlementFood(s).ToString("0"), "Food stores",
                "Food in the village market. A raid can only take what's here and what you can carry.");
        }
        else
        {
            // A village that refuses recruitment shows its reason as the tooltip instead of the
            // general text.
            Ui.IconStatCard(new Rect(x, y, col, 76), UiIcon.Recruit, volunteers.ToString(), "Volunteers",
                s.Type == SettlementType.Village && C.VillageRecruitmentReason(s).Length > 0
                    ? C.VillageRecruitmentReason(s) : "Volunteers who'll join you, by relation or because you own the place");
            Ui.IconStatCard(new Rect(x + col + 8, y, col, 76), UiIcon.Food,
                C.SettlementFood(s).ToString("0"), "Food",
                $"Food in the market: {C.SettlementFoodBreakdown(s)}. The cheapest costs {C.FoodPrice(s):0} denars a unit.");
        }
        // The 76-pixel cards plus a 10-pixel gap.
        y += 86;
        if (s.Type == SettlementType.Village)
        {
            // A missing recovery record counts as zero damage, so the summary shows only for a
            // damaged village or one being raided right now.
            if ((s.VillageRecovery?.Damage ?? 0) > 0 || C.IsVillageBeingRaided(s))
            {
                Ui.DrawVillageRecoverySummary(new Rect(x, y, bw, 42), s, enemy);
                y += 50;
            }
        }
        if (s.Type == SettlementType.Village && enemy)
        {
            // The raid button is disabled while a reason exists, and the reason is placed above
            // the stakes in its tooltip.
            string blocked = C.RaidReason(s.Id);
            if (Ui.IconButton(new Rect(x, y, bw, 38), UiIcon.Sword, "Raid village",
                    blocked.Length == 0 ? Ui.RaidStakes(s) : blocked + "\n" + Ui.RaidStakes(s),
                    blocked.Length == 0, true))
                NotifyCommand(C.RaidVillage(s.Id));
            // Hostile villages end here, so they never get the travel or guard buttons.
            return y + 50;
        }
        if (enemy)
        {
            if (s.Type is SettlementType.Town or SettlementType.Castle)
            {
                var siege = C.SiegeForSettlement(s.Id);
                string blocked = C.SiegeReason(s.Id);
                // The label shows "Under siege" once a siege exists, but the button still issues
                // BesiegeSettlement.
                if (Ui.IconButton(new Rect(x, y, bw, 38), UiIcon.Siege,
                        siege == null ? "Besiege" : "Under siege",
                        blocked.Length > 0 ? blocked + "\n" + Ui.SiegeStakes(s) : Ui.SiegeStakes(s),
                        blocked.Length == 0, true))
                    NotifyCommand(C.BesiegeSettlement(s.Id));
                return y + 50;
            }
        }
        // Inside means the player party's current settlement is this one.
        bool inside = player.CurrentSettlementId == s.Id;
        // Near a friendly settlement besieged by the player's enemies: fight
        // through the besiegers rather than travelling there peacefully.
        if (!enemy && !inside && C.BesiegedAgainst(player, s) &&
            Vec2.Distance(player.Position, s.Position) <= C.Rules.JoinBattleRadius)
        {
            string blocked = C.BreakInReason(s.Id);
            if (Ui.IconButton(new Rect(x, y, bw, 38), UiIcon.Sword, "Break in",
                blocked.Length > 0 ? blocked : "Fight through the besiegers' pickets and into " + s.Name + ".",
                blocked.Length == 0, true))
                NotifyCommand(C.BreakIntoSettlement(s.Id));
            // Returning here replaces the travel button with break-in while the player is close
            // enough.
            return y + 50;
        }
        // For a hostile settlement the button is drawn disabled; otherwise it enters when inside
        // and travels when not.
        if (Ui.IconButton(new Rect(x, y, bw, 38), enemy ? UiIcon.Enemy : inside ? SelectionSettlementIcon(s.Type) : UiIcon.Travel,
                enemy ? "Hostile territory" : inside ? "Enter settlement" : "Travel here",
                enemy ? "Closed to you while its owner is hostile."
                      : inside ? "Open " + s.Name
                               : "Travel to " + s.Name + (C.BesiegedAgainst(player, s) ? ". It's under siege: you'll have to break in." : ""),
                !enemy, true))
        {
            if (inside)
                Ui._settlementDismissed = false;
            else
                NotifyCommand(C.GoToSettlement(s.Id));
        }
        // Any village, castle or town can be guarded by the nearest free guards.
        var nearestGuards = Ui.NearestGuards(s.Position, GarrisonPartyOrder.GuardSettlement, s.Id);
        if (nearestGuards.Party != null &&
            Ui.IconButton(new Rect(x, y + 44, bw, 34), UiIcon.Shield, "Guard with guards",
                "Send " + nearestGuards.Party.Name + " (the nearest guards free to go) to guard " + s.Name +
                " against raiders, besiegers, outlaws and enemies.", true, false))
            NotifyCommand(C.SetGarrisonPartyOrder(nearestGuards.State.Id, GarrisonPartyOrder.GuardSettlement, s.Id));
        // The guard button sits at y+44 and is 34 high, so 90 clears it; without guards only the
        // 50 for the main button is added.
        return y + (nearestGuards.Party != null ? 90 : 50);
    }

    internal float DrawPartyInfo(Party p, float x, float y, float bw)
    {
        var clan = C.State.Clans.Get(p.ClanId);
        // A party never sighted leaves sight null, so the estimate below reads "~0" and no
        // last-seen row is drawn.
        C.State.PlayerSightings.TryGetValue(p.Id, out var sight);
        bool own = p.Id == C.State.PlayerPartyId, merchant = C.IsPlayerCaravan(p),
            military = C.IsPlayerMilitaryParty(p);
        var garrison = C.IsPlayerGarrisonParty(p) ? C.GarrisonPartyFor(p) : null;
        // Walking up to a party is how you find out exactly how big it is.
        bool known = own || merchant || military || garrison != null;
        // The player's own party is never treated as hostile.
        bool hostile = !own && C.State.AreHostile(C.State.PlayerParty, p);
        SelectionHeading(x, ref y, bw, hostile ? UiIcon.Enemy : UiIcon.Party, p.Name, "Campaign party");
        string tone = own ? "Your warband" : merchant ? "Your caravan" : military ? "Your clan party"
            : garrison != null ? "Your garrison's soldiers" : hostile ? "Hostile party" : "Non-hostile party";
        SelectionValue(x, ref y, bw, own ? UiIcon.Culture : merchant ? UiIcon.Trade
            : hostile ? UiIcon.Enemy : UiIcon.Ally, tone, "Relationship to your warband");
        SelectionValue(x, ref y, bw, UiIcon.Clan, clan?.Name ?? "Unaffiliated", "Party clan");
        if (C.IsMerchantCaravan(p))
            SelectionValue(x, ref y, bw, UiIcon.Trade,
                "Merchants of " + (C.State.Settlements.Get(p.MerchantTownId)?.Name ?? "a town"),
                "A merchant caravan, trading between towns under the colours of whoever holds its home.");
        // Status is "Known" for the player's own parties, otherwise "In sight" or "Last seen" from
        // the sighting record.
        string status = known ? "Known" : sight?.CurrentlyVisible == true ? "In sight" : "Last seen";
        float col = (bw - 8) / 2;
        Ui.IconStatCard(new Rect(x, y, col, 76), UiIcon.Party,
            known ? C.PartyCombatants(p).ToString() : $"~{sight?.EstimatedStrength ?? 0}", "Fighters",
            known ? "Healthy troops and heroes who can fight" : "Scouting estimate. Actual strength may differ.");
        Ui.IconStatCard(new Rect(x + col + 8, y, col, 76), UiIcon.Scout,
            status, "Scouting", known ? "Exact knowledge of your own party" : "Only an estimate, even in plain sight.");
        y += 86;
        // The last-seen time shows only for an unknown party that has been sighted but is out of
        // view now.
        if (!known && sight != null && !sight.CurrentlyVisible)
            SelectionValue(x, ref y, bw, UiIcon.Clock, C.FormatTime(sight.SeenAtMinute), "Last seen here. It may have moved.");
        // Each click is part of its branch's condition, so an unclicked button lets later branches
        // still be tested; the last branch repeats the own, caravan and clan-party checks to stop
        // those parties from also getting Intercept or Travel.
        if (own && Ui.IconButton(new Rect(x, y, bw, 38), UiIcon.Party, "Manage party", "Open troops and prisoners (P)", true, true))
            Ui._partyOpen = true;
        else if (merchant && Ui.IconButton(new Rect(x, y, bw, 38), UiIcon.Trade, "Manage caravan", "Open caravan finances and recall controls", true, true))
            Ui.OpenEconomy(4);
        else if (military && Ui.IconButton(new Rect(x, y, bw, 38), UiIcon.Shield, "Manage clan party", "Open military party orders and local reunion", true, true))
            Ui.OpenMilitaryParties();
        else if (garrison != null)
        {
            // Garrison soldiers show their current orders and the order controls, then return
            // before the escort offer below.
            SelectionValue(x, ref y, bw, UiIcon.Castle, CampaignUi.CapitalFirst(C.DescribeGarrisonParty(garrison)),
                "Their orders. Select a village, castle or town of your realm to have guards guard it, or a party of your clan to have them escort it.");
            Ui.DrawGarrisonPartyOrders(new Rect(x, y, bw, 36), garrison);
            return y + 46;
        }
        else if (!own && !merchant && !military)
        {
            if (Ui.IconButton(new Rect(x, y, bw, 38), hostile ? UiIcon.Enemy : UiIcon.Travel,
                    hostile ? "Intercept" : "Travel to sighting", hostile ? "Intercept " + p.Name : "Travel to this party's last known position", true, true))
                NotifyCommand(hostile ? C.EngageParty(p.Id) : C.MoveTo(Ui.PartyDisplayPosition(p)));
        }
        y += 50;
        // Escort is offered only for the player's clan parties other than the warband itself, and
        // only while they are not garrisoned in a settlement.
        if (!own && p.ClanId == C.State.PlayerClanId && p.State != PartyState.GarrisonedInSettlement)
        {
            // Garrison parties in the field role are never offered an escort.
            if (garrison == null || garrison.Role != GarrisonRole.Field)
            {
                var nearestGuards = Ui.NearestGuards(p.Position, GarrisonPartyOrder.EscortParty, p.Id);
                // Drawn 4 pixels above y, and y moves on by 40 only when guards were found.
                if (nearestGuards.Party != null && Ui.IconButton(new Rect(x, y - 4, bw, 34), UiIcon.Shield,
                        "Escort with guards",
                        "Send " + nearestGuards.Party.Name + " (the nearest guards free to go) to escort " + p.Name + ".", true, false))
                    NotifyCommand(C.SetGarrisonPartyOrder(nearestGuards.State.Id, GarrisonPartyOrder.EscortParty, p.Id));
                if (nearestGuards.Party != null)
                    y += 40;
            }
        }
        return y;
    }
}
