/*
 * Draws the stable screen in Unity's immediate-mode GUI, so every method here runs again on each
 * frame. All view state lives on the host CampaignUi: the open flag, tab, selected horse, rename
 * text and scroll positions. The private properties read that state, and every change is written
 * back through Ui. DrawStablePanel is the per-frame entry point. It checks whether the party
 * stands in a settlement with a usable horse market and whether that place is a ranch, picks the
 * horse list for the open tab, then draws the list, the selected horse, the herd summary and
 * feedback. Each action pairs a Campaign "…Reason" check, where an empty string means allowed,
 * with the command itself, whose result goes to Ui.CommandFeedback.
 */
namespace TabsBannerlord.Plugin;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

/// <summary>
///     The stable: the party's own horses, the horse market at a town or horse ranch, and the player's stud farms for
///     resting, training and breeding.
/// </summary>
internal sealed class StablePanel
{
    /// <summary>
    /// Host screen that owns every piece of stable view state, so selection, tab and scroll
    /// positions persist between frames and outlive this panel's own calls.
    /// </summary>
    private readonly CampaignUi Ui;

    /// <summary>
    /// Creates the stable panel for the given campaign screen.
    /// </summary>
    internal StablePanel(CampaignUi host)
    {
        // Kept as the only field; every property below reads through it on each access, so any
        // change the host makes is seen immediately.
        Ui = host;
    }

    /// <summary>
    /// Gets the current campaign from the host screen.
    /// </summary>
    private Campaign C => Ui.C;

    /// <summary>
    /// Gets the text field style of the host screen.
    /// </summary>
    private GUIStyle _field => Ui._field;

    /// <summary>
    /// Gets the heading style of the host screen.
    /// </summary>
    private GUIStyle _heading => Ui._heading;

    /// <summary>
    /// Gets the label style of the host screen.
    /// </summary>
    private GUIStyle _label => Ui._label;

    /// <summary>
    /// Gets the muted text style of the host screen.
    /// </summary>
    private GUIStyle _muted => Ui._muted;

    /// <summary>
    /// Gets the small text style of the host screen.
    /// </summary>
    private GUIStyle _small => Ui._small;

    /// <summary>
    /// Gets the hero the stable was opened for.
    /// </summary>
    private string _stableHeroId => Ui._stableHeroId;

    /// <summary>
    /// Gets the selected horse.
    /// </summary>
    private string _stableHorseId => Ui._stableHorseId;

    /// <summary>
    /// Gets the name being typed for the selected horse.
    /// </summary>
    private string _stableRename => Ui._stableRename;

    /// <summary>
    /// Gets the horse the rename text belongs to.
    /// </summary>
    private string _stableRenameFor => Ui._stableRenameFor;

    /// <summary>
    /// Gets the open stable tab.
    /// </summary>
    private CampaignUi.StableTab _stableTab => Ui._stableTab;

    /// <summary>
    /// Opens the stable on the herd tab, selecting the given hero's mount.
    /// </summary>
    internal void OpenStable(string heroId = "")
    {
        // Opening always starts on the herd tab, whichever tab was used last time.
        Ui._stableOpen = true;
        Ui._stableTab = CampaignUi.StableTab.Herd;
        // A null hero id is stored as an empty string, so later lookups and comparisons always get
        // a string.
        Ui._stableHeroId = heroId ?? "";
        // With no campaign or an unknown hero the lookup yields null and the selection becomes
        // empty; DrawStablePanel then falls back to the first horse in the list.
        var hero = C?.State.Heroes.Get(_stableHeroId);
        Ui._stableHorseId = hero?.MountId ?? "";
        // Chained assignment resets both the list and detail scroll positions to the top.
        Ui._stableListScroll = Ui._stableDetailScroll = Vector2.zero;
        // Clears any leftover feedback message and its expiry so that no message from earlier
        // shows when the stable opens.
        Ui._panelFeedback = "";
        Ui._panelFeedbackUntil = 0f;
    }

    /// <summary>
    /// Closes the stable and clears its view state.
    /// </summary>
    internal void ResetStableView()
    {
        Ui._stableOpen = false;
        Ui._stableTab = CampaignUi.StableTab.Herd;
        // Clearing the rename owner as well means DrawHorseActions refills the name field from the
        // horse's current name the next time a horse is shown.
        Ui._stableHorseId = Ui._stableHeroId = Ui._stableRename = Ui._stableRenameFor = "";
        Ui._stableListScroll = Ui._stableDetailScroll = Vector2.zero;
    }

    /// <summary>
    /// Returns the settlement the player's party is in, or null when it is not in one.
    /// </summary>
    internal Settlement? StableSettlement()
    {
        var party = C.State.PlayerParty;
        // Any party state other than InSettlement counts as not being in a settlement, even when a
        // current settlement id is set.
        if ((party == null) || (party.State != PartyState.InSettlement))
        {
            return null;
        }

        return C.State.Settlements.Get(party.CurrentSettlementId);
    }

    /// <summary>
    /// Builds one coat colour for the stable: the horse's coat colour where it has one, gold leaf otherwise.
    /// </summary>
    internal static Color CoatColor(int coat)
    {
        // The index is range-checked before the array is read, and a colour string that fails to
        // parse also falls back to gold leaf; for example, coat -1 or a coat past the end of the
        // table gives UiSkin.GoldLeaf.
        return coat >= 0 && coat < Horses.Coats.Length && ColorUtility.TryParseHtmlString(Horses.Coats[coat].Color, out
            var c)
            ? c
            : UiSkin.GoldLeaf;
    }

    /// <summary>
    /// Builds one temper name for the stable.
    /// </summary>
    internal static string TemperName(int temperament)
    {
        // Bands of 25: 0–24 Calm, 25–49 Steady, 50–74 Spirited, 75 and above Fiery; for example,
        // 50 gives "Spirited". Negative values also read as Calm.
        return temperament < 25 ? "Calm" : temperament < 50 ? "Steady" : temperament < 75 ? "Spirited" : "Fiery";
    }

    /// <summary>
    /// Builds one sex name for the stable.
    /// </summary>
    internal static string SexName(HorseSex sex)
    {
        // Any sex value other than Stallion or Mare is shown as "Gelding".
        return sex == HorseSex.Stallion ? "Stallion" : sex == HorseSex.Mare ? "Mare" : "Gelding";
    }

    /// <summary>
    /// Draws the stable panel with its tabs, horse list, selected horse and herd summary.
    /// </summary>
    internal void DrawStablePanel(float w, float h)
    {
        // Dims the whole screen and centres a fixed 1180 × 820 panel drawn as a ledger page.
        Ui.Dim(w, h);
        var panel = Ui.Center(w, h, 1180f, 820f);
        Ui.Document(panel, PaperKind.Ledger);
        var place = StableSettlement();
        // A market counts only when the settlement exists, has a horse market and the campaign
        // gives no reason against trading there. Ranch implies market, so place is non-null
        // whenever ranch is true.
        var market = place != null && Campaign.HasHorseMarket(place) && (C.HorseMarketReason().Length == 0);
        var ranch = market && Campaign.IsHorseRanch(place!);
        // If the party leaves town, or the market closes, while the Market or Stud tab is open,
        // the tab falls back to Herd on this frame. Because of this, the later place! uses on
        // those two tabs only run when place exists.
        if (_stableTab == CampaignUi.StableTab.Market && !market)
        {
            Ui._stableTab = CampaignUi.StableTab.Herd;
        }

        if (_stableTab == CampaignUi.StableTab.Stud && !ranch)
        {
            Ui._stableTab = CampaignUi.StableTab.Herd;
        }

        // The subtitle calls a market "Horse market" in towns and "Ranch" in any other settlement
        // type.
        var sub = _stableTab == CampaignUi.StableTab.Market
            ? (place!.Type == SettlementType.Town ? "Horse market · " : "Ranch · ") + place.Name
            : _stableTab == CampaignUi.StableTab.Stud
                ? "Stud farm · " + place!.Name
                : "Your herd";
        Ui.PanelHeading(panel, "Stable", sub);
        // Closing resets the view and returns at once, so nothing else is drawn on this frame.
        if (Ui.IconButton(new Rect(panel.xMax - 56f, panel.y + 14f, 36f, 36f), UiIcon.Close, "", "Close the stable. [Escape / J]"))
        {
            ResetStableView();
            return;
        }

        // Treasury figure formatted with thousands separators, for example 12,500.
        Ui.IconValue(
            new Rect(panel.xMax - 250f, panel.y + 52f, 180f, 26f),
            UiIcon.Gold,
            C.State.PlayerClan.Gold.ToString("N0"),
            "Your clan treasury.");
        var tabY = panel.y + 88f;
        var tabX = panel.x + 24f;
        // Each tab button resets the list scroll and clears the selection, so the first horse of
        // the new list is picked automatically below.
        if (Ui.TabButton(
                new Rect(tabX, tabY, 170f, 34f),
            UiIcon.Horse,
            "Herd",
            "Horses travelling with you.",
            true,
            _stableTab == CampaignUi.StableTab.Herd))
        {
            Ui._stableTab = CampaignUi.StableTab.Herd;
            Ui._stableListScroll = Vector2.zero;
            Ui._stableHorseId = "";
        }

        // The availability flag passed in is market, and the tooltip switches to explaining where
        // horses can be bought when the tab is unavailable.
        if (Ui.TabButton(
                new Rect(tabX + 180f, tabY, 170f, 34f),
            UiIcon.Trade,
            "Market",
            market ? "Horses for sale this week at " + place!.Name + "." : "Buy and sell horses in a friendly town or horse-ranch village.",
            market,
            _stableTab == CampaignUi.StableTab.Market))
        {
            Ui._stableTab = CampaignUi.StableTab.Market;
            Ui._stableListScroll = Vector2.zero;
            Ui._stableHorseId = "";
        }

        // The stud tab is available only at a ranch; its tooltip differs depending on whether the
        // player already owns a farm there.
        if (Ui.TabButton(
                new Rect(tabX + 360f, tabY, 170f, 34f),
            UiIcon.Village,
            "Stud farm",
            ranch ? (C.StudFarm(place!.Id) != null ? "Your stud farm here: rest, train and breed horses." : "Buy a stud farm here to rest, train and breed horses.") :
                "Stud farms are kept at horse-ranch villages.",
            ranch,
            _stableTab == CampaignUi.StableTab.Stud))
        {
            Ui._stableTab = CampaignUi.StableTab.Stud;
            Ui._stableListScroll = Vector2.zero;
            Ui._stableHorseId = "";
        }

        // Layout: the body sits 46 below the tabs and leaves 100 at the bottom for the summary and
        // feedback rows. The list is a fixed 470 wide and the detail pane takes the rest after a
        // 16 gap; a 1180 panel gives a 1132 body and a 646-wide detail pane.
        const
            float footer = 100f;
        var body = new Rect(panel.x + 24f, tabY + 46f, panel.width - 48f, panel.height - 134f - footer);
        var listPanel = new Rect(body.x, body.y, 470f, body.height);
        var detailPanel = new Rect(listPanel.xMax + 16f, body.y, body.xMax - listPanel.xMax - 16f, body.height);
        List<HorseState> horses;
        if (_stableTab == CampaignUi.StableTab.Market)
        {
            horses = C.MarketHorses(place!.Id);
        }
        else if (_stableTab == CampaignUi.StableTab.Stud)
        {
            // Stud horses are sorted by name with ordinal comparison, so the order does not depend
            // on culture.
            horses = C.StudHorses(place!.Id).OrderBy(x => x.Name, StringComparer.Ordinal).ToList();
        }
        else
        {
            // Sorting on a bool puts false first, so ridden horses come before spares. Name and
            // then id break ties, which keeps rows from swapping places between frames.
            horses = C.PartyHorses(C.State.PlayerParty).OrderBy(x => C.HorseRider(x) == null).ThenBy(
                    x => x.Name,
                    StringComparer.Ordinal).ThenBy(x => x.Id, StringComparer.Ordinal)
                .ToList();
        }

        // On the stud tab without an owned farm, the purchase offer replaces the horse list.
        if ((_stableTab == CampaignUi.StableTab.Stud) && (C.StudFarm(place!.Id) == null))
        {
            DrawStudPurchase(listPanel, place);
        }
        else
        {
            DrawStableList(listPanel, horses);
        }

        // The stored selection is checked against the list for this tab; an id that is no longer
        // present (sold, moved, other tab) matches nothing.
        var selected = horses.FirstOrDefault(x => x.Id == _stableHorseId);
        if ((selected == null) && (horses.Count > 0))
        {
            // Falls back to the first horse and stores it, so the list outline follows the
            // selection. A settlement with no farm of the player's is skipped, leaving the detail
            // pane on its placeholder.
            if ((_stableTab != CampaignUi.StableTab.Stud) || (C.StudFarm(place!.Id) != null))
            {
                selected = horses[0];
                Ui._stableHorseId = selected.Id;
            }
        }

        if (selected != null)
        {
            DrawHorseDetail(detailPanel, selected, place!);
        }
        else
        {
            // Placeholder pane with a horse icon and a message chosen by tab.
            Ui.Surface(detailPanel);
            Ui.Icon(
                new Rect(detailPanel.center.x - 30f, detailPanel.center.y - 60f, 60f, 60f),
                UiIcon.Horse,
                Ui.Muted);
            GUI.Label(
                new Rect(detailPanel.x + 30f, detailPanel.center.y + 10f, detailPanel.width - 60f, 60f),
                _stableTab == CampaignUi.StableTab.Market ? "Nothing for sale this week." :
                _stableTab == CampaignUi.StableTab.Stud
                    ? "Leave horses here from your herd."
                    : "You have no horses yet. Buy one at a town's horse market or a horse ranch.",
                _muted);
        }

        // The summary and feedback rows occupy the footer reserved above and are drawn whatever
        // tab is open.
        DrawHerdSummary(new Rect(panel.x + 24f, panel.yMax - 92f, panel.width - 48f, 30f));
        Ui.PanelFeedback(new Rect(panel.x + 24f, panel.yMax - 52f, panel.width - 48f, 30f));
    }

    /// <summary>
    /// Draws the scrollable list of horses; clicking a row selects that horse.
    /// </summary>
    internal void DrawStableList(Rect r, List<HorseState> horses)
    {
        Ui.Surface(r);
        // Inset viewport; the content width is 20 narrower to leave room for the vertical
        // scrollbar.
        var view = new Rect(r.x + 6f, r.y + 6f, r.width - 12f, r.height - 12f);
        var w = view.width - 20f;
        // Content height is 70 per row (a 64 row plus a 6 gap), but never less than the viewport;
        // 10 horses need 700.
        Ui._stableListScroll = GUI.BeginScrollView(
            view,
            Ui._stableListScroll,
            new Rect(0, 0, w, Math.Max(view.height, horses.Count * 70f)));
        for (var i = 0; i < horses.Count; i++)
        {
            var horse = horses[i];
            // Row coordinates are relative to the scroll content, starting at 0.
            var row = new Rect(0, i * 70f, w, 64f);
            var selected = horse.Id == _stableHorseId;
            Ui.Surface(row);
            // An invisible button covering the whole row is drawn before the labels. Clicking it
            // selects the horse and sends the detail pane back to the top.
            if (Ui.UiButton(row, GUIContent.none, GUIStyle.none))
            {
                Ui._stableHorseId = horse.Id;
                Ui._stableDetailScroll = Vector2.zero;
            }

            if (selected)
            {
                // The outline is drawn after the button so that it appears on top of the row
                // background.
                Ui.Outline(row, Ui.Brass);
            }

            Ui.Icon(new Rect(10f, row.y + 14f, 34f, 34f), UiIcon.Horse, CoatColor(horse.Coat));
            var breed = Campaign.BreedOf(horse);
            GUI.Label(new Rect(54f, row.y + 6f, w - 200f, 24f), horse.Name, _label);
            GUI.Label(
                new Rect(54f, row.y + 33f, w - 170f, 22f),
                C.BreedName(horse) + " · " + SexName(horse.Sex).ToLowerInvariant() + " · " +
                C.HorseAge(horse).ToString("0", CultureInfo.InvariantCulture) + " yrs · " + Campaign.HorseQuality(
                    horse),
                _small);
            // Status priority: a market horse shows its buy price. Otherwise a lame or gravely
            // hurt horse shows the injury, then "In foal", then the rider's name with "(walks)"
            // when dismounted, then "Pack" for pack breeds, else "Spare". A lame mare in foal
            // therefore shows the injury.
            var status = horse.Place == HorsePlace.Market ? C.HorseBuyPrice(horse).ToString("N0") + " d" :
                (horse.Injury == HorseInjury.Lame) || (horse.Injury == HorseInjury.Grave) ? Horses.InjuryName(
                    horse.Injury) :
                horse.PregnantSinceDay >= 0 ? "In foal" :
                C.HorseRider(horse) is { } rider
                    ? rider.Name + (rider.Dismounted ? " (walks)" : "")
                    : (breed?.Kind == HorseKind.Pack) ? "Pack" : "Spare";
            GUI.Label(new Rect(w - 140f, row.y + 6f, 130f, 24f), status, _small);
            // When the breed is unknown the description part is null, and string concatenation
            // turns it into nothing, leaving just the name line.
            Ui.Hint(row, horse.Name + " · " + C.BreedName(horse) + "\n" + breed?.Description);
        }

        // Message drawn inside the scroll view when the list is empty; it names the herd only on
        // the herd tab.
        if (horses.Count == 0)
        {
            GUI.Label(
                new Rect(16f, 20f, w - 32f, 60f),
                _stableTab == CampaignUi.StableTab.Herd ? "No horses in your herd." : "None here.",
                _small);
        }

        // Must pair with BeginScrollView above, or IMGUI's layout stack is left unbalanced.
        GUI.EndScrollView();
    }

    /// <summary>
    /// Draws the offer to buy a stud farm at the given settlement.
    /// </summary>
    internal void DrawStudPurchase(Rect r, Settlement place)
    {
        Ui.Surface(r);
        var innerX = r.x + 18f;
        var innerW = r.width - 36f;
        var y = r.y + 18f;
        GUI.Label(new Rect(innerX, y, innerW, 28f), "Stud farm", _heading);
        y += 36f;
        // Capacity and gestation length come from the campaign, while the price, daily upkeep and
        // per-horse cost are written directly into this text.
        GUI.Label(
            new Rect(innerX, y, innerW, 150f),
            "Keep up to " + C.StudCapacity() + " horses at " + place.Name +
            ". Horses here rest, recover from injuries twice as fast and train every day. Put a mare and a stallion together to breed: the foal is born after about " +
            C.GestationDays() + " days and inherits from both parents.\n\nCosts " +
            4000L.ToString("N0") + " denars, then " + 15 +
            " a day plus " + 2 +
            " per horse. Raiders may drive off horses when the village is raided.",
            _small);
        y += 170f;
        // One reason string serves three purposes: an empty string makes the button usable, and
        // otherwise the text is both the tooltip and the extra line below.
        var why = C.BuyStudFarmReason();
        if (Ui.IconButton(
            new Rect(innerX, y, 260f, 40f),
            UiIcon.Gold,
            "Buy the stud farm",
            why.Length > 0 ? why : "Pay " + 4000L.ToString("N0") + " denars.",
            why.Length == 0,
            true))
        {
            // Whatever message the purchase returns is handed to the host's feedback line.
            Ui.CommandFeedback(C.BuyStudFarm());
        }

        if (why.Length > 0)
        {
            GUI.Label(new Rect(innerX, y + 48f, innerW, 40f), why, _small);
        }
    }

    /// <summary>
    /// Draws one stat bar showing today's value against the horse's potential.
    /// </summary>
    internal void StatBar(Rect r, string label, double now, double potential, double scale, string tip)
    {
        GUI.Label(new Rect(r.x, r.y, 110f, r.height), label, _small);
        // The track leaves 112 on the left for the label and 110 on the right for the numbers, and
        // is a 10-high bar centred vertically in the row.
        var track = new Rect(r.x + 112f, r.y + r.height / 2f - 5f, r.width - 112f - 110f, 10f);
        Ui.Fill(track, new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, 0.25f));
        Ui.Outline(track, new Color(Ui.Edge.r, Ui.Edge.g, Ui.Edge.b, 0.5f));
        // Potential is drawn first as a faint bar, then today's value solid on top. Both are
        // clamped to the scale, so speed 35 against potential 49 on scale 70 fills 50% solid over
        // 70% faint. Values above the scale fill the bar, while the numbers still show the real
        // figures.
        Ui.Fill(
            new Rect(track.x, track.y, track.width * Mathf.Clamp01((float)(potential / scale)), track.height),
            new Color(Ui.Brass.r, Ui.Brass.g, Ui.Brass.b, 0.35f));
        Ui.Fill(
            new Rect(track.x, track.y, track.width * Mathf.Clamp01((float)(now / scale)), track.height),
            Ui.Brass);
        GUI.Label(
            new Rect(r.xMax - 104f, r.y, 104f, r.height),
            now.ToString("0", CultureInfo.InvariantCulture) + " / " + potential.ToString("0", CultureInfo.InvariantCulture),
            _label);
        Ui.Hint(r, tip);
    }

    /// <summary>
    /// Draws the details of the selected horse in a scroll view, followed by its action buttons.
    /// </summary>
    internal void DrawHorseDetail(Rect r, HorseState horse, Settlement place)
    {
        Ui.Surface(r);
        var breed = Campaign.BreedOf(horse);
        var innerX = r.x + 18f;
        var innerW = r.width - 36f;
        // True for horses in the party or at a stud; only market horses are "not here".
        var atHere = horse.Place != HorsePlace.Market;
        var viewport = new Rect(r.x, r.y + 4f, r.width, r.height - 64f);
        // The content height estimate follows the sections drawn below: 640 base, plus 34 per
        // rider and 40 for the header for a party horse, plus 40 per stallion and 40 for a mare at
        // stud. A party horse with 3 riders needs 640 + 102 + 40 = 782.
        var needed = 640f + (atHere && (horse.Place == HorsePlace.Party) ? PresentRiders().Count * 34f + 40f : 0f) +
                     (horse.Place == HorsePlace.Stud && (horse.Sex == HorseSex.Mare)
                         ? C.StudHorses(horse.PlaceId).Count(h => h.Sex == HorseSex.Stallion) * 40f + 40f
                         : 0f);
        Ui._stableDetailScroll = GUI.BeginScrollView(
            viewport,
            Ui._stableDetailScroll,
            new Rect(0, 0, r.width - 20f, Math.Max(viewport.height, needed)));
        // Inside the scroll view, coordinates start at the content origin, so x is reset and the
        // width shrinks by 20 more for the scrollbar.
        innerX = 18f;
        innerW = r.width - 56f;
        float y = 10f;
        Ui.Icon(new Rect(innerX, y + 2f, 40f, 40f), UiIcon.Horse, CoatColor(horse.Coat));
        Ui.Title(new Rect(innerX + 52f, y, innerW - 52f, 34f), horse.Name);
        y += 40f;
        GUI.Label(
            new Rect(innerX + 52f, y, innerW - 52f, 22f),
            C.BreedName(horse) + " · " + SexName(horse.Sex) + " · " + Horses.CoatName(horse.Coat) + " · " +
            Campaign.HorseQuality(horse) + " · " + (breed?.Kind == HorseKind.Pack ? "pack animal" :
                breed?.Kind == HorseKind.War ? "war horse" : "riding horse"),
            _small);
        y += 30f;
        if (breed != null)
        {
            GUI.Label(new Rect(innerX, y, innerW, 40f), breed.Description, _small);
            y += 44f;
        }

        // Current stats are compared with the horse's own fields, which serve as its potential.
        var now = C.HorseCurrentStats(horse);
        Ui.SectionLabel(new Rect(innerX, y, innerW, 18f), "Today / potential");
        y += 24f;
        // Each bar's scale is the value that fills the track, for example 70 for speed and 400 for
        // hit points.
        StatBar(
            new Rect(innerX, y, innerW, 24f),
            "Speed",
            now.Speed,
            horse.Speed,
            70.0,
            "How fast it carries a rider, in battle and on the march.");
        StatBar(
            new Rect(innerX, y + 28f, innerW, 24f),
            "Manoeuvre",
            now.Manoeuvre,
            horse.Manoeuvre,
            80.0,
            "How quickly it turns in battle.");
        StatBar(
            new Rect(innerX, y + 56f, innerW, 24f),
            "Charge",
            now.Charge,
            horse.Charge,
            45.0,
            "Weight and drive behind a charge: how hard it knocks enemies aside.");
        StatBar(
            new Rect(innerX, y + 84f, innerW, 24f),
            "Hit points",
            now.HitPoints,
            horse.HitPoints,
            400.0,
            "How much punishment it takes in battle.");
        StatBar(
            new Rect(innerX, y + 112f, innerW, 24f),
            "Stamina",
            now.Stamina,
            horse.Stamina,
            100.0,
            "How slowly it tires on the march.");
        // Five bars spaced 28 apart take 140, plus 6 of padding.
        y += 146f;
        var age = C.HorseAge(horse);
        var lvl = C.HorseLevel(horse);
        // Two columns of half width each, the left one 8 narrower as a gap.
        var col = innerW / 2f;
        Ui.IconValue(
            new Rect(innerX, y, col - 8f, 24f),
            UiIcon.Clock,
            age.ToString("0.#", CultureInfo.InvariantCulture) + " years · " + Horses.AgeStage(age),
            "A horse year is " + 84 +
            " days. Horses mature by four, are at their best until twelve and decline after.");
        Ui.IconValue(
            new Rect(innerX + col, y, col, 24f),
            UiIcon.Morale,
            TemperName(horse.Temperament) + " (" + horse.Temperament + ")",
            "Temper: fiery horses are harder to ride. Training, a close bond and the Steady Seat perk make any horse easier.");
        y += 30f;
        // Shows experience against the threshold of the next level, and nothing once there is no
        // next level. At level 1 with experience 130 it reads "130 / " followed by the level 2
        // threshold.
        var next = (lvl + 1 < Horses.TrainingThresholds.Length
            ? " · " + horse.Experience.ToString("0", CultureInfo.InvariantCulture) + " / " +
              Horses.TrainingThresholds[lvl + 1]
            : "");
        Ui.IconValue(
            new Rect(innerX, y, col - 8f, 24f),
            UiIcon.Upgrade,
            Horses.TrainingNames[lvl] + next,
            "Training: +3% speed, manoeuvre and charge per level and 6 points easier to ride. Horses learn from the march, from battle and at stud farms.");
        Ui.IconValue(
            new Rect(innerX + col, y, col, 24f),
            UiIcon.Health,
            Horses.InjuryName(horse.Injury) + (horse.InjuryDays > 0 ? " (" + horse.InjuryDays + " days)" : ""),
            "Bruised horses can be ridden at reduced strength. Lame and gravely hurt horses cannot be ridden, and grave wounds can kill.");
        y += 30f;
        Ui.IconValue(
            new Rect(innerX, y, col - 8f, 24f),
            UiIcon.Food,
            "Condition " + (horse.Condition * 100.0).ToString("0", CultureInfo.InvariantCulture) + "%",
            "Feeding and care. Hungry horses lose condition and get it back when fed or rested at a stud farm.");
        Ui.IconValue(
            new Rect(innerX + col, y, col, 24f),
            UiIcon.Speed,
            "Fatigue " + (horse.Fatigue * 100.0).ToString("0", CultureInfo.InvariantCulture) + "%",
            "Tired from carrying a rider (up to 30% slower). Rest brings it back.");
        y += 30f;
        Ui.IconValue(
            new Rect(innerX, y, col - 8f, 24f),
            UiIcon.Sword,
            horse.Battles + " battle" + (horse.Battles == 1 ? "" : "s"),
            "Battles this horse has carried a hero through.");
        Ui.IconValue(new Rect(innerX + col, y, col, 24f), UiIcon.Gold, "Worth " + C.HorseValue(horse).ToString("N0"), "Its value, before a trader's margin.");
        y += 30f;
        // Parentage is given only when at least one parent name is known, with "?" for the missing
        // one, and is followed by the horse's origin text.
        var origin = (horse.SireName.Length > 0 || horse.DamName.Length > 0
            ? "By " + (horse.SireName.Length > 0 ? horse.SireName : "?") + " out of " +
              (horse.DamName.Length > 0 ? horse.DamName : "?") + ". "
            : "") + horse.Origin;
        if (horse.PregnantSinceDay >= 0)
        {
            // Days remaining are the gestation length minus the days since conception, floored at
            // 0. With gestation 100, conception on day 40 and today day 70, that gives 70.
            origin += ". In foal to " + horse.FoalSireName + " (due in " +
                      Math.Max(0, C.GestationDays() - (C.State.Clock.Day - horse.PregnantSinceDay)) + " days).";
        }

        // Skipped when there is no parentage, no origin and no pregnancy, so no empty 44-high gap
        // is left.
        if (origin.Length > 0)
        {
            GUI.Label(new Rect(innerX, y, innerW, 40f), origin, _small);
            y += 44f;
        }

        if (atHere && (horse.Place == HorsePlace.Party))
        {
            y = DrawHorseRiders(innerX, y, innerW, horse);
        }

        if ((horse.Place == HorsePlace.Stud) && (horse.Sex == HorseSex.Mare))
        {
            y = DrawBreedingChoices(innerX, y, innerW, horse);
        }

        GUI.EndScrollView();
        // Action buttons are drawn outside the scroll view in a fixed strip at the bottom, in the
        // 64 taken off the viewport height.
        DrawHorseActions(new Rect(r.x + 18f, r.yMax - 54f, r.width - 36f, 40f), horse, place);
    }

    /// <summary>
    /// Returns the active heroes of the player's clan in the party who can be given a horse: the player and
    /// wanderers.
    /// </summary>
    internal List<Hero> PresentRiders()
    {
        var party = C.State.PlayerParty;
        // With no party the result is an empty list. Otherwise hero ids are resolved and kept only
        // if they are active, in the player's clan, and either the player or a companion.
        return
            party == null
                ? []
                :
                party.Troops.Heroes.Select(id => C.State.Heroes.Get(id)).Where(
                    h => (h != null) && (h.State == HeroState.Active) &&
                         (h.ClanId == C.State.PlayerClanId) &&
                         (h.IsPlayer || (h.Occupation == HeroOccupation.Companion))).ToList();
    }

    /// <summary>
    /// Draws one row per rider with the buttons to ride, walk, unseat or give the horse, and returns the next y
    /// position.
    /// </summary>
    internal float DrawHorseRiders(float x, float y, float width, HorseState horse)
    {
        Ui.SectionLabel(new Rect(x, y + 4f, width, 18f), "Riders");
        y += 28f;
        foreach (var h in PresentRiders())
        {
            var mounted = h.MountId == horse.Id;
            // Difficulty depends on both horse and hero, so each rider row shows its own
            // requirement.
            var need = C.HorseDifficulty(horse, h);
            // A hero qualifies if their Riding meets the difficulty or they have the
            // born-in-the-saddle perk. The flag only changes the label style: _label, the more
            // prominent one, marks a shortfall.
            var ok = (h.Skill("riding") >= need) || C.HasHeroPerk(h, "perk.riding.born_in_the_saddle");
            var row = new Rect(x, y, width, 30f);
            // Highlights the row of the hero the stable was opened for.
            if (h.Id == _stableHeroId)
            {
                Ui.Fill(row, new Color(Ui.Brass.r, Ui.Brass.g, Ui.Brass.b, 0.12f));
            }

            GUI.Label(
                new Rect(row.x + 6f, row.y + 4f, 220f, 24f),
                h.Name + (mounted ? h.Dismounted ? " · walks" : " · rides" : ""),
                mounted ? _label : _small);
            GUI.Label(
                new Rect(row.x + 230f, row.y + 4f, 170f, 24f),
                "Riding " + h.Skill("riding") + " / " + need,
                ok ? _small : _label);
            Ui.Hint(
                new Rect(row.x + 230f, row.y + 4f, 170f, 24f),
                "This hero's Riding / the Riding needed for " + horse.Name + ". Training, bond and Steady Seat lower it.");
            if (mounted)
            {
                // The check and the command both receive the hero's current Dismounted value. The
                // button reads "Ride" while the hero walks and "Walk" while they ride.
                var stance = C.SetRidingReason(h.Id, h.Dismounted);
                if (Ui.IconButton(
                    new Rect(row.xMax - 214f, row.y, 100f, 30f),
                    h.Dismounted ? UiIcon.Speed : UiIcon.ShieldRound,
                    h.Dismounted ? "Ride" : "Walk",
                    stance.Length > 0 ? stance :
                    h.Dismounted ? h.Name + " rides " + horse.Name + " in battle and on the march." :
                    h.Name + " keeps " + horse.Name + " but fights and travels on foot.",
                    stance.Length == 0))
                {
                    Ui.CommandFeedback(C.SetHeroRiding(h.Id, h.Dismounted));
                }

                // Unseating is offered only to the hero who currently rides this horse.
                var unseat = C.UnassignMountReason(h.Id);
                if (Ui.IconButton(
                    new Rect(row.xMax - 106f, row.y, 106f, 30f),
                    UiIcon.Back,
                    "Unseat",
                    unseat.Length > 0 ? unseat : "Return " + horse.Name + " to the herd.",
                    unseat.Length == 0))
                {
                    Ui.CommandFeedback(C.UnassignMount(h.Id));
                }
            }
            else
            {
                // Heroes without this horse get "Give"; if they already have another mount, the
                // label becomes "Give instead" and the tooltip names the horse being replaced.
                var give = C.AssignMountReason(h.Id, horse.Id);
                var current = C.Horse(h.MountId);
                if (Ui.IconButton(
                    new Rect(row.xMax - 140f, row.y, 140f, 30f),
                    UiIcon.Horse,
                    "Give " + (current == null ? "horse" : "instead"),
                    give.Length > 0 ? give : h.Name + " will ride " + horse.Name + (current != null ? " instead of " + current.Name : "") + ".",
                    give.Length == 0))
                {
                    Ui.CommandFeedback(C.AssignMount(h.Id, horse.Id));
                }
            }

            // Rows advance by 34, matching the per-rider allowance in DrawHorseDetail's height
            // estimate.
            y += 34f;
        }

        // 6 of padding below the last row.
        return y + 6f;
    }

    /// <summary>
    /// Draws the stallions at the mare's stud farm with a button to breed each, and returns the next y position.
    /// </summary>
    internal float DrawBreedingChoices(float x, float y, float width, HorseState mare)
    {
        Ui.SectionLabel(new Rect(x, y + 4f, width, 18f), "Breed " + mare.Name);
        y += 28f;
        // Only stallions at the same farm as the mare are listed, found through her PlaceId.
        var stallions = C.StudHorses(mare.PlaceId).Where(h => h.Sex == HorseSex.Stallion).ToList();
        // With no stallion present, a hint is drawn and the position advances by 30.
        if (stallions.Count == 0)
        {
            GUI.Label(new Rect(x, y, width, 24f), "Leave a stallion at this stud farm to breed her.", _small);
            return y + 30f;
        }

        foreach (var sire in stallions)
        {
            // Each pairing is checked separately, so one sire may be available while another is
            // refused with its own reason.
            var why = C.BreedReason(mare.Id, sire.Id);
            GUI.Label(
                new Rect(x + 6f, y + 6f, width - 200f, 24f),
                sire.Name + " · " + C.BreedName(sire) + " · " + Campaign.HorseQuality(sire),
                _small);
            if (Ui.IconButton(
                new Rect(x + width - 180f, y, 180f, 34f),
                UiIcon.Horse,
                "Breed",
                why.Length > 0 ? why : "Put " + mare.Name + " in foal to " + sire.Name + ". The foal is born here in about " + C.GestationDays() + " days.",
                why.Length == 0,
                true))
            {
                Ui.CommandFeedback(C.BreedHorses(mare.Id, sire.Id));
            }

            // Rows advance by 40, matching the per-stallion allowance in DrawHorseDetail.
            y += 40f;
        }

        return y;
    }

    /// <summary>
    /// Draws the action buttons for the selected horse: buy, rename, geld, sell, move to or from a stud farm and sell
    /// the farm.
    /// </summary>
    internal void DrawHorseActions(Rect r, HorseState horse, Settlement? place)
    {
        var x = r.x;
        // A market horse only offers purchase at the quoted total; the early return skips rename
        // and every other action.
        if (horse.Place == HorsePlace.Market)
        {
            var q = C.QuoteHorsePurchase(horse.Id);
            if (Ui.IconButton(
                new Rect(x, r.y, 260f, r.height),
                UiIcon.Gold,
                "Buy for " + q.Total.ToString("N0"),
                q.Ok ? "Buy " + horse.Name + " for your herd." : q.Reason,
                q.Ok,
                true))
            {
                Ui.CommandFeedback(C.BuyHorse(horse.Id));
            }

            return;
        }

        // The rename buffer is refilled from the horse's name only when the selection changes, so
        // text typed into it survives from one frame to the next.
        if (_stableRenameFor != horse.Id)
        {
            Ui._stableRenameFor = horse.Id;
            Ui._stableRename = horse.Name;
        }

        // The name lets IMGUI's focus calls refer to this field; the text is capped at 24
        // characters.
        GUI.SetNextControlName("StableHorseName");
        Ui._stableRename = GUI.TextField(new Rect(x, r.y + 4f, 170f, r.height - 8f), _stableRename ?? "", 24, _field);
        var renameWhy = C.RenameHorseReason(horse.Id, _stableRename);
        if (Ui.IconButton(
            new Rect(x + 176f, r.y, 106f, r.height),
            UiIcon.Chronicle,
            "Rename",
            renameWhy.Length > 0 ? renameWhy : "Rename " + horse.Name + ".",
            renameWhy.Length == 0))
        {
            Ui.CommandFeedback(C.RenameHorse(horse.Id, _stableRename));
        }

        // A fixed 290 advance clears the name field and the rename button; each later button moves
        // x by its width plus 8.
        x += 290f;
        // Gelding is offered only for stallions.
        if (horse.Sex == HorseSex.Stallion)
        {
            var geldWhy = C.GeldReason(horse.Id);
            if (Ui.IconButton(
                new Rect(x, r.y, 96f, r.height),
                UiIcon.Health,
                "Geld",
                geldWhy.Length > 0 ? geldWhy : "A gelding is calmer (temper −15) but can no longer sire foals.",
                geldWhy.Length == 0))
            {
                Ui.CommandFeedback(C.GeldHorse(horse.Id));
            }

            x += 104f;
        }

        // A party horse can be sold wherever the settlement has a horse market, and left at a stud
        // only where the player owns a farm in this settlement.
        if (horse.Place == HorsePlace.Party)
        {
            if ((place != null) && Campaign.HasHorseMarket(place))
            {
                var q = C.QuoteHorseSale(horse.Id);
                if (Ui.IconButton(
                    new Rect(x, r.y, 170f, r.height),
                    UiIcon.Gold,
                    "Sell " + q.Total.ToString("N0"),
                    q.Ok ? "Sell " + horse.Name + " here." : q.Reason,
                    q.Ok))
                {
                    Ui.CommandFeedback(C.SellHorse(horse.Id));
                }

                x += 178f;
            }

            if ((place != null) && (C.StudFarm(place.Id) != null))
            {
                var why = C.StableAtStudReason(horse.Id);
                if (Ui.IconButton(
                    new Rect(x, r.y, 140f, r.height),
                    UiIcon.Village,
                    "To stud",
                    why.Length > 0 ? why : "Leave " + horse.Name + " at your stud farm here.",
                    why.Length == 0))
                {
                    Ui.CommandFeedback(C.StableAtStud(horse.Id));
                }
            }
        }
        else if (horse.Place == HorsePlace.Stud)
        {
            var why = C.TakeFromStudReason(horse.Id);
            if (Ui.IconButton(
                new Rect(x, r.y, 160f, r.height),
                UiIcon.Party,
                "Take along",
                why.Length > 0 ? why : horse.Name + " joins your party's herd.",
                why.Length == 0))
            {
                Ui.CommandFeedback(C.TakeFromStud(horse.Id));
            }

            x += 168f;
            var sellFarm = C.SellStudFarmReason(horse.PlaceId);
            if (Ui.IconButton(
                new Rect(x, r.y, 150f, r.height),
                UiIcon.Gold,
                "Sell farm",
                sellFarm.Length > 0 ? sellFarm : "Sell the stud farm back for half its price.",
                sellFarm.Length == 0))
            {
                Ui.CommandFeedback(C.SellStudFarm(horse.PlaceId));
            }
        }
    }

    /// <summary>
    /// Draws the herd summary row: horses, riders, speed, cargo capacity, feed and stud farms.
    /// </summary>
    internal void DrawHerdSummary(Rect r)
    {
        var party = C.State.PlayerParty;
        var herd = C.Herd(party);
        // Six equal columns, each drawn 8 narrower to leave a gap.
        float x = r.x, w = r.width / 6f;
        Ui.IconValue(
            new Rect(x, r.y, w - 8f, r.height),
            UiIcon.Horse,
            herd.Horses + " horses",
            "Horses with you, pack animals included.");
        // Counts come from the campaign's herd calculation for the player's party.
        Ui.IconValue(
            new Rect(x + w, r.y, w - 8f, r.height),
            UiIcon.Hero,
            herd.Riders + " riding · " + herd.Remounted + " remounted",
            "Heroes riding their own horses, and footmen carried by spare riding horses (fastest first). Both speed the party up.");
        // The herding multiplier is shown only when it is below 1, meaning loose animals are
        // slowing the party.
        Ui.IconValue(
            new Rect(x + w * 2f, r.y, w - 8f, r.height),
            UiIcon.Speed,
            "Speed ×" + herd.SpeedFactor.ToString("0.00", CultureInfo.InvariantCulture) +
            (herd.HerdingFactor < 1.0 ? " · herding ×" + herd.HerdingFactor.ToString("0.00", CultureInfo.InvariantCulture) : ""),
            "Map speed from riders and remounts. A herd with more loose animals than people slows the party (up to 20%).");
        Ui.IconValue(
            new Rect(x + w * 3f, r.y, w - 8f, r.height),
            UiIcon.Quartermaster,
            "+" + herd.PackCapacity.ToString("0", CultureInfo.InvariantCulture) + " capacity",
            "Cargo capacity from sound pack animals (and a little from each spare riding horse).");
        // The label shows feed taken from party food; the tooltip adds the total need and the
        // share from grazing.
        Ui.IconValue(
            new Rect(x + w * 4f, r.y, w - 8f, r.height),
            UiIcon.Food,
            herd.FeedFromFood.ToString("0.00", CultureInfo.InvariantCulture) + " food / day",
            "Feed the herd needs: " + herd.FeedNeed.ToString("0.00", CultureInfo.InvariantCulture) +
            " a day, " + (herd.Grazing * 100.0).ToString("0", CultureInfo.InvariantCulture) +
            "% from grazing here; the rest comes out of your party's food after the soldiers eat.");
        // The tooltip lists each farm on its own line as settlement name (or the raw id when the
        // lookup fails), then horses present over capacity.
        Ui.IconValue(
            new Rect(x + w * 5f, r.y, w - 8f, r.height),
            UiIcon.Village,
            C.State.Horses.StudFarms.Count + " stud farm" + (C.State.Horses.StudFarms.Count == 1 ? "" : "s"),
            string.Join(
                "\n",
                C.State.Horses.StudFarms.Select(
                    f => (C.State.Settlements.Get(f.SettlementId)?.Name ?? f.SettlementId) + ": " +
                         C.StudHorses(f.SettlementId).Count() + " / " + C.StudCapacity() + " horses").ToArray()));
    }
}
