/*
 * Draws a settlement's statistics in IMGUI in three forms: a full-screen ledger panel, the
 * scrollable body that panel and other callers share, and a compact pair of values for a selection
 * panel. All state lives on the CampaignUi host: the open settlement id, two scroll positions and
 * the cached right-aligned style. This class reads and writes those host fields and keeps no state
 * of its own. Prosperity, militia and food forecasts from the Campaign are drawn both as itemised
 * rows and as tooltip text built by StatBreakdown. Setting the id opens the panel, and clearing it
 * to empty closes it; Close, Show on map, the scouts route and a missing target all close it that
 * way. A village's body shows the fief it is bound to, and a town or castle's body lists its bound
 * villages, with buttons that reopen the panel on the other settlement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

/// <summary>
/// The settlement statistics panel: the reason behind every number a settlement shows, in full.
/// </summary>
internal sealed class SettlementStatsPanel
{
    // CampaignUi's drawing primitives and service, read through its own fields and properties.
    private readonly CampaignUi Ui;

    // GuiStyle is the IMGUI skin the panel draws with, so these are accessors onto CampaignUi's
    // styles rather than copies of them. StatRight builds _statRight lazily and stores it on CampaignUi.
    private TabsBannerlord.Core.Campaign.Campaign C => Ui.C;
    private GUIStyle _eyebrow => Ui._eyebrow;
    private GUIStyle _heading => Ui._heading;
    private GUIStyle _italic => Ui._italic;
    private GUIStyle _muted => Ui._muted;
    private GUIStyle _small => Ui._small;
    private GUIStyle _statRight => Ui._statRight;
    private GUIStyle _statRightSource => Ui._statRightSource;
    /// <summary>
    /// Read-only here; every write goes straight to Ui._statsSettlementId, so the host field is the
    /// single source of which settlement is open.
    /// </summary>
    private string _statsSettlementId => Ui._statsSettlementId;

    internal SettlementStatsPanel(CampaignUi host) => Ui = host;

    /// <summary>Whether a settlement's statistics panel is open.</summary>
    internal bool SettlementStatsOpen => !string.IsNullOrEmpty(_statsSettlementId);

    /// <summary>Open the statistics panel for a settlement.</summary>
    internal void OpenSettlementStats(string id)
    {
        // A null id is stored as empty, which SettlementStatsOpen reads as closed, so passing null
        // closes the panel instead of opening it.
        Ui._statsSettlementId = id ?? "";
        // Resetting the scroll makes each newly opened settlement start at the top, including when
        // a Details or Info button inside the panel switches to another settlement.
        Ui._statsPanelScroll = Vector2.zero;
    }

    /// <summary>
    /// A right-aligned, non-wrapping copy of _small, used for the signed values at the right edge
    /// of stat rows.
    /// </summary>
    internal GUIStyle StatRight
    {
        get
        {
            // The style is rebuilt when none exists yet or when _small is now a different instance
            // from the one it was copied from, so a replaced skin is picked up on the next read.
            if (_statRight == null || _statRightSource != _small)
            {
                Ui._statRightSource = _small;
                Ui._statRight = new GUIStyle(_small)
                {
                    alignment = TextAnchor.MiddleRight,
                    wordWrap = false
                };
            }
            return _statRight;
        }
    }

    /// <summary>
    /// Values within 0.005 of zero print as a bare "0"; any other value gets "+" or a Unicode minus
    /// before its magnitude, e.g. −1.237 gives "−1.24", while 0.4 with format "0" gives "+0".
    /// </summary>
    internal static string StatSigned(double value, string format = "0.##")
        => Math.Abs(value) < 0.005 ? "0" : (value > 0 ? "+" : "−") + Math.Abs(value).ToString(format);

    /// <summary>
    /// Builds multi-line tooltip text: the heading, one "Label: ±value" line per forecast line,
    /// then the total as given (it is not summed here), e.g. lines Fields 1.5 and Raid −2 with
    /// total −0.5 end "Raid: −2\nTomorrow: −0.5".
    /// </summary>
    internal static string StatBreakdown(string heading, IEnumerable<StatLine> lines, double total)
    {
        var parts = new List<string> { heading };
        parts.AddRange(lines.Select(l => l.Label + ": " + StatSigned(l.Value)));
        parts.Add("Tomorrow: " + StatSigned(total));
        return string.Join("\n", parts);
    }

    /// <summary>
    /// Returns the first status that applies, in this order: raided, recovering, fief besieged, not
    /// supplying the fief, then Working. A null fief skips the two fief checks.
    /// </summary>
    internal string VillageStatus(Settlement village, Settlement? fief)
    {
        if (C.IsVillageBeingRaided(village)) return "Being raided";
        int recovery = C.VillageRecoveryDays(village);
        // The day count picks its own plural, so 1 gives "Recovering · 1 day" and 3 gives
        // "Recovering · 3 days".
        if (recovery > 0) return "Recovering · " + recovery + (recovery == 1 ? " day" : " days");
        if (fief != null && C.IsSettlementBesieged(fief)) return "Cut off by the siege";
        if (fief != null && !C.VillageSuppliesFief(village, fief)) return "Hostile to its town";
        return "Working";
    }

    /// <summary>The full-screen statistics panel for a settlement.</summary>
    internal void DrawSettlementStatsPanel(float w, float h)
    {
        var target = C.State.Settlements.Get(_statsSettlementId);
        // A missing settlement or a hideout closes the panel, so the next frame does not try to
        // draw it again.
        if (target == null || target.Type == SettlementType.Hideout)
        {
            Ui._statsSettlementId = "";
            return;
        }

        Ui.Dim(w, h);
        var panel = Ui.Center(w, h, 1100f, 760f);
        Ui.Document(panel, PaperKind.Ledger);
        Clan? owner = C.State.Clans.Get(target.OwnerClanId);
        // Any type other than Town or Castle gets the village icon.
        UiIcon kind = target.Type == SettlementType.Town ? UiIcon.Town
            : target.Type == SettlementType.Castle ? UiIcon.Castle : UiIcon.Village;
        Ui.DocTitle(new Rect(panel.x + 74f, panel.y + 16f, 820f, 40f), target.Name, kind, null, 50f);
        // A settlement with no owner clan on record reads "Independent".
        GUI.Label(new Rect(panel.x + 74f, panel.y + 57f, 820f, 24f),
            target.Type + " · " + (owner?.Name ?? "Independent"), _italic);

        // The body sits 96 px below the panel top for the title and stops 100 px above the bottom
        // for the footer buttons. It scrolls with _statsPanelScroll, kept apart from the
        // _statsScroll used by the embedded body.
        DrawSettlementStats(new Rect(panel.x + 24f, panel.y + 96f, 1052f, panel.height - 196f),
            target, ref Ui._statsPanelScroll);

        Ui.PanelFooter(panel);
        // Close only clears the id, so the rest of this frame still draws, and the panel is gone
        // from the next frame on.
        if (Ui.IconButton(new Rect(panel.x + 24f, panel.yMax - 64f, 190f, 44f), UiIcon.Back, "Close",
            "Close the settlement statistics. [Escape]"))
            Ui._statsSettlementId = "";
        // Show on map is enabled only when the host can focus this target; focusing also closes
        // the panel so the map is visible.
        if (Ui.IconButton(new Rect(panel.x + 226f, panel.yMax - 64f, 190f, 44f), UiIcon.Center, "Show on map",
            "Centre the map on " + target.Name + ".", Ui.CanFocusEconomyTarget(target.Id)))
        {
            Ui.FocusEconomyTarget(target.Id);
            Ui._statsSettlementId = "";
        }
    }

    /// <summary>
    /// Overload for the body drawn outside the full-screen panel, which scrolls with its own
    /// position, _statsScroll.
    /// </summary>
    internal void DrawSettlementStats(Rect r, Settlement s)
    {
        DrawSettlementStats(r, s, ref Ui._statsScroll);
    }

    internal void DrawSettlementStats(Rect r, Settlement s, ref Vector2 scroll)
    {
        // Content is 24 px narrower than the view, and every column below is laid out within this
        // inner width.
        float inner = r.width - 24f;
        bool village = s.Type == SettlementType.Village;
        // A village gets its fief and no villages; a town or castle gets the reverse. The list is
        // built once because it is both counted for the height estimate and iterated below.
        Settlement? fief = village ? C.BoundFief(s) : null;
        IEnumerable<Settlement> villages = village ? Enumerable.Empty<Settlement>() : C.BoundVillages(s);
        var villageList = village ? new List<Settlement>() : villages.ToList();
        StatForecast prosperity = C.SettlementProsperityForecast(s);
        StatForecast militia = C.SettlementMilitiaForecast(s);
        // Only towns and castles have a food forecast, so later code may use food unchecked only
        // on non-village paths.
        FoodForecast? food = village ? null : C.SettlementFoodForecast(s);
        // Estimated scroll height. Example: a town with 3 prosperity, 2 militia and 4 food lines
        // and 2 villages gives 220 + 142 + 116 + 198 + 216 = 892. With no villages, one 70 px row
        // is still reserved for the empty notice.
        float contentHeight = 220f
            + LinesHeight(prosperity.Lines.Count)
            + LinesHeight(militia.Lines.Count)
            + (food == null ? 150f : LinesHeight(food.Lines.Count) + 30f)
            + (village ? 0f : 76f + Math.Max(1, villageList.Count) * 70f);
        // The content is at least as tall as the view, so short content still fills it.
        scroll = GUI.BeginScrollView(r, scroll, new Rect(0, 0, inner, Math.Max(r.height, contentHeight)));

        // Four cards share the row with three 12 px gaps; for an inner width of 1028 each card is
        // 248 px wide.
        float card = (inner - 36f) / 4f;
        float y = 0f;
        // A village's Prosperity value is presented as hearths, so only the heading and label
        // change with the type.
        string hearthsBreakdown = StatBreakdown(village
            ? "Hearths: the village's households. More hearths produce more and pay more tax."
            : "Prosperity: the town's wealth and population. It raises taxes and militia, and townsfolk eat more.",
            prosperity.Lines, prosperity.Change);
        Ui.IconStatCard(new Rect(0f, y, card, 76f), village ? UiIcon.Village : UiIcon.Town,
            s.Prosperity.ToString("N0"), (village ? "Hearths " : "Prosperity ") + StatSigned(prosperity.Change, "0.#"), hearthsBreakdown);
        if (village)
        {
            // A village with no product shows "—" and "Produce", and the tooltip says it has no
            // specialised product.
            VillageProductDef? product = C.VillageProduct(s);
            TradeGoodDef? good = product == null ? null : TradeGoods.Get(product.GoodId);
            Ui.IconStatCard(new Rect(card + 12f, y, card, 76f), CampaignUi.EconomyGoodIcon(product?.GoodId),
                good?.Name ?? "—", product?.Name ?? "Produce",
                product == null
                    ? "This village has no specialised product."
                    : product.Name + ": " + product.GoodsPerDay + " " + (good?.Name.ToLowerInvariant()) +
                      " a day at full output, sold in its market and carried by villagers to " + (fief?.Name ?? "its town") + ".");
            // Food sent is counted only when a fief exists and the village supplies it; otherwise
            // the card shows "0".
            double foodToFief = fief != null && C.VillageSuppliesFief(s, fief) ? C.VillageFoodToFief(s) : 0f;
            Ui.IconStatCard(new Rect(2 * (card + 12f), y, card, 76f), UiIcon.Food, StatSigned(foodToFief, "0.#"),
                "Food to " + CampaignUi.Trim(fief?.Name ?? "fief", 14),
                "Food this village sends to " + (fief?.Name ?? "its town or castle") + " each day. It grows with hearths and stops while the village is raided, recovering, cut off by a siege or hostile.");
        }
        else
        {
            // The days-left line is added only when DaysLeft is finite.
            string foodBreakdown = StatBreakdown("Food: the food goods in the market (" + C.SettlementFoodBreakdown(s) + "). Townsfolk, the garrison and the militia eat them every day, cheapest first; the fields and villages bring more, up to the stores' capacity.",
                food.Lines, food.Change) +
                (double.IsInfinity(food.DaysLeft) ? "" : "\nDays of food left: " + food.DaysLeft.ToString("0"));
            Ui.IconStatCard(new Rect(card + 12f, y, card, 76f), UiIcon.Food,
                food.Stock.ToString("0") + " / " + food.Capacity.ToString("0"),
                "Food " + StatSigned(food.Change, "0.#") + " / day", foodBreakdown);
            // The wall level and the health of each wall section.
            double wallHealth = SiegeWorksRules.WallMaxHealthFor(C.WallLevel(s));
            // Per-section wall health comes from SiegeWorksRules for the settlement's current wall
            // level.
            Ui.IconStatCard(new Rect(2 * (card + 12f), y, card, 76f), UiIcon.Castle,
                "Level " + C.WallLevel(s), "Walls",
                "Wall level " + C.WallLevel(s) + " of " + 3 + ". Each siege wall section has " +
                wallHealth.ToString("N0") + " health; higher walls take longer to breach. " +
                "The owner can raise them with a Walls project.");
        }
        // The militia card is the same for every type. The wounded count appears in the tooltip
        // only when above zero.
        Ui.IconStatCard(new Rect(3 * (card + 12f), y, card, 76f), UiIcon.Recruit, s.Militia.ToString(),
            "Militia " + StatSigned(militia.Change, "0"),
            "Militia defend the settlement in sieges and raids. They grow by one a day towards " +
            C.MilitiaTarget(s).ToString("0") + " (set by " + (village ? "hearths" : "prosperity") +
            ") and fall while the stores are empty." +
            (s.WoundedMilitia > 0 ? "\nWounded: " + s.WoundedMilitia : ""));
        // Moves past the 76 px cards plus a 12 px gap.
        y += 88f;

        // Same quarter width as the cards. The four value columns start at 4, half + 16, 2 * (half
        // + 12) + 4 and 3 * (half + 12) + 4.
        float half = (inner - 36f) / 4f;
        Ui.IconValue(new Rect(4f, y, half, 28f), UiIcon.Shield,
            s.Security.ToString("0.#") + "  " + StatSigned(C.SettlementSecurityChange(s), "0.#"), "Security / 100 and tomorrow's change");
        Ui.IconValue(new Rect(half + 16, y, half, 28f), UiIcon.Morale,
            s.Loyalty.ToString("0.#") + "  " + StatSigned(C.SettlementLoyaltyChange(s), "0.#"), "Loyalty / 100 and tomorrow's change");
        if (village)
        {
            Ui.IconValue(new Rect(2 * (half + 12f) + 4f, y, half, 28f), UiIcon.Castle,
                CampaignUi.Trim(fief?.Name ?? "No town", 20), "The town or castle this village belongs to and feeds");
            // The warning icon shows when the village has recorded raid damage or is being raided
            // now; otherwise it shows a check.
            Ui.IconValue(new Rect(3 * (half + 12f) + 4f, y, half, 28f),
                s.VillageRecovery?.Damage > 0 || C.IsVillageBeingRaided(s) ? UiIcon.Warning : UiIcon.Check,
                VillageStatus(s, fief), "Raids stop production; the village recovers over a few days.");
        }
        else
        {
            Ui.IconValue(new Rect(2 * (half + 12f) + 4f, y, half, 28f), UiIcon.Party, s.Garrison.TotalTroops.ToString(), "Garrison troops");
            Ui.IconValue(new Rect(3 * (half + 12f) + 4f, y, half, 28f), UiIcon.Gold,
                C.SettlementDailyTax(s).ToString("0") + " / day", "Daily tax income for the owner");
            // Only towns and castles get the second row, for unrest and rebellion.
            y += 36f;
            // Unrest and the rebellion it can lead to; a rebellion that has happened stays here
            // afterwards. The right-hand card reads differently for a held fort, where it is the
            // rebels' own story.
            const double riseAfterDays = 7d;
            // An empty reason is read as nothing holding a rising back; it drives "May rise at
            // dawn", the warning icon and brass colouring below.
            string risk = C.RebellionRiskReason(s);
            // The unrest value is flagged once any unrest has built up or no reason holds the
            // people back.
            bool stirring = s.Unrest > 0 || risk.Length == 0;
            // Spans two value columns, 2 * half + 12 px wide.
            Ui.IconValue(new Rect(4f, y, 2 * half + 12f, 28f), stirring ? UiIcon.Warning : UiIcon.Check,
                "Unrest " + s.Unrest.ToString("0.#") + " / " + riseAfterDays.ToString("0") + " days",
                "Unrest builds by a day for each day loyalty stays below " + 25d.ToString("0") +
                " (half as fast under Bailiffs) and calms by two a day above it. After " + riseAfterDays.ToString("0") +
                " days of it the people may rise: unless a lord of the realm is inside, or the garrison is a match for the militia.",
                stirring ? Ui.Brass : Ui.Muted);
            // Looked up by the owner clan's id. Any record switches the icon to Patrol, but only
            // the Holding outcome replaces the text; other records fall back to the risk text.
            RebellionRecord? held = C.RebellionOf(s.OwnerClanId);
            Ui.IconValue(new Rect(2 * (half + 12f) + 4f, y, 2 * half + 12f, 28f),
                held != null ? UiIcon.Patrol : risk.Length == 0 ? UiIcon.Warning : UiIcon.Shield,
                held != null && held.Outcome == RebellionOutcome.Holding
                    ? "Held by rebels since day " + (held.RoseDay + 1)
                    : risk.Length == 0 ? "May rise at dawn" : CampaignUi.Trim(risk, 34),
                held != null && held.Outcome == RebellionOutcome.Holding
                    ? "The rebels rose on day " + (held.RoseDay + 1) + ". Hold out " +
                      30 + " days and they may join a kingdom of their own people; " +
                      60 +
                      " and their old realm may recognise them. Retake the fort and the rebellion is crushed."
                    : risk.Length == 0 ? "Disloyal, restless and unguarded: it may rise at any dawn."
                    : risk,
                risk.Length == 0 ? Ui.Brass : Ui.Muted);
        }
        // Clears the value rows before the itemised forecast blocks.
        y += 44f;

        if (food != null)
        {
            // An infinite DaysLeft means no run-out date: a besieged settlement says it gets no
            // supplies, any other says its stores are not falling.
            string runOut = double.IsInfinity(food.DaysLeft)
                ? (food.Besieged ? "No supplies during the siege" : "Stores are not falling")
                : food.DaysLeft.ToString("0") + " days of food left";
            // Starvation replaces the run-out note with a warning line.
            y = DrawStatLines(y, inner, "Food · tomorrow", food.Lines, food.Change, runOut,
                food.Starving ? "The people are starving." : "");
        }
        // Each DrawStatLines call returns the y below its block, and the blocks chain in order:
        // food, prosperity, militia.
        y = DrawStatLines(y, inner, (village ? "Hearths" : "Prosperity") + " · tomorrow", prosperity.Lines, prosperity.Change, "");
        y = DrawStatLines(y, inner, "Militia · tomorrow", militia.Lines, militia.Change, "Settles towards " + C.MilitiaTarget(s).ToString("0"));

        // The Bound to card appears only for a village that has a fief.
        if (village && fief != null)
        {
            FoodForecast fiefFood = C.SettlementFoodForecast(fief);
            Ui.SectionLabel(new Rect(0, y, inner, 22f), "Bound to");
            y += 28f;
            Ui.Surface(new Rect(0, y, inner, 60f));
            Ui.Icon(new Rect(14f, y + 16f, 28f, 28f), fief.Type == SettlementType.Town ? UiIcon.Town : UiIcon.Castle, Ui.Brass);
            GUI.Label(new Rect(56f, y + 8f, 420f, 26f), fief.Name, _heading);
            GUI.Label(new Rect(56f, y + 34f, 420f, 22f), fief.Type + " · prosperity " + fief.Prosperity.ToString("N0"), _small);
            // When the fief is concealed, the scouts' report replaces its own food figures and
            // tooltip, and the right-hand button leads to the scouts instead of the fief's
            // statistics.
            bool townHidden = Ui.ScoutsPanel.Concealed(fief);
            Ui.IconValue(new Rect(500f, y + 16f, 260f, 28f), UiIcon.Food,
                townHidden ? Ui.ScoutsPanel.ReportFood(fief)
                    : (fiefFood.Stock.ToString("0") + " / " + fiefFood.Capacity.ToString("0")) +
                      "  " + StatSigned(fiefFood.Change, "0.#"),
                townHidden ? "Food stores\n" + Ui.ScoutsPanel.ReportNote(fief) : "The food in the town's market and tomorrow's change");
            // A hostile neighbour's own figures are not the owner's to read; route the player to scouts.
            if (townHidden)
            {
                if (Ui.IconButton(new Rect(inner - 176f, y + 10f, 162f, 40f), UiIcon.Scout, "Scouts",
                    "Scouts' reports on " + fief.Name + ". Its own figures are hidden while it's hostile."))
                {
                    // The stats panel is closed before the scouts panel opens, so the two do not
                    // show at once.
                    Ui._statsSettlementId = "";
                    Ui.ScoutsPanel.Open(fief.Id);
                }
            }
            else if (Ui.IconButton(new Rect(inner - 176f, y + 10f, 162f, 40f), UiIcon.Info, "Details", "Open " + fief.Name + "'s statistics"))
                OpenSettlementStats(fief.Id);
            // Advances past the 60 px card plus a 12 px gap.
            y += 72f;
        }

        if (!village)
        {
            Ui.SectionLabel(new Rect(0, y, inner, 22f), "Bound villages");
            y += 28f;
            // An empty list gets a notice in the row the height estimate reserved; the loop below
            // then draws nothing.
            if (villageList.Count == 0)
            {
                Ui.Surface(new Rect(0, y, inner, 60f));
                GUI.Label(new Rect(16f, y + 18f, inner - 32f, 26f), "No villages are bound to this " + s.Type.ToString().ToLowerInvariant() + ".", _muted);
            }
            foreach (Settlement v in villageList)
            {
                VillageProductDef? product = C.VillageProduct(v);
                // A village counts as feeding only when it supplies this settlement and its output
                // factor is above zero. This one flag sets the colours, the status icon and
                // whether food is shown as sent.
                bool feeding = C.VillageSuppliesFief(v, s) && C.VillageOutputFactor(v) > 0d;
                Ui.Surface(new Rect(0, y, inner, 60f));
                Ui.Icon(new Rect(14f, y + 16f, 28f, 28f), CampaignUi.EconomyGoodIcon(product?.GoodId), feeding ? Ui.Brass : Ui.Muted, product?.Name);
                // Names longer than 30 characters are trimmed, and the full name is kept as the
                // tooltip.
                GUI.Label(new Rect(56f, y + 8f, 330f, 26f), new GUIContent(CampaignUi.Trim(v.Name, 30), v.Name), _heading);
                GUI.Label(new Rect(56f, y + 34f, 330f, 22f), (product?.Name ?? "Village") + " · " + (TradeGoods.Get(product?.GoodId ?? "")?.Name ?? "—"), _small);
                Ui.IconValue(new Rect(400f, y + 16f, 150f, 28f), UiIcon.Village, v.Prosperity.ToString("N0"), "Hearths");
                Ui.IconValue(new Rect(560f, y + 16f, 150f, 28f), UiIcon.Food,
                    StatSigned(feeding ? C.VillageFoodToFief(v) : 0f, "0.#") + " / day", "Food sent to " + s.Name + " each day");
                Ui.IconValue(new Rect(720f, y + 16f, 210f, 28f), feeding ? UiIcon.Check : UiIcon.Warning,
                    VillageStatus(v, s), "Raided, recovering or cut-off villages send nothing.", feeding ? Ui.Brass : Ui.Muted);
                // Reopens the panel on the village, which resets the panel's scroll position.
                if (Ui.IconButton(new Rect(inner - 74f, y + 12f, 60f, 36f), UiIcon.Info, "", "Open " + v.Name + "'s statistics"))
                    OpenSettlementStats(v.Id);
                y += 70f;
            }
        }

        // Closes the scroll view opened above; the method has no early return, so every path
        // reaches it.
        GUI.EndScrollView();
    }

    /// <summary>
    /// Estimated height of one forecast block, counting at least one row: 3 lines give 64 + 78 =
    /// 142.
    /// </summary>
    internal static float LinesHeight(int lines) => 64f + Math.Max(1, lines) * 26f;

    /// <summary>
    /// Draws a titled block with one row per forecast line and a footer row holding the note or
    /// warning and the total. Returns the y below it plus a 14 px gap, e.g. 2 lines from y = 0
    /// return 28 + 82 + 14 = 124.
    /// </summary>
    internal float DrawStatLines(float y, float width, string title, List<StatLine> lines, double total, string note, string warning = "")
    {
        Ui.SectionLabel(new Rect(0, y, width, 22f), title);
        y += 28f;
        // At least one row is kept so the "No change" line fits when the list is empty.
        float height = 30f + Math.Max(1, lines.Count) * 26f;
        Ui.Surface(new Rect(0, y, width, height));
        float row = y + 8f;
        if (lines.Count == 0)
        {
            GUI.Label(new Rect(16f, row, width - 220f, 24f), "No change", _small);
            row += 26f;
        }
        foreach (StatLine line in lines)
        {
            GUI.Label(new Rect(16f, row, width - 220f, 24f), line.Label, _small);
            // A line with a value of about zero keeps its label but has no value cell.
            if (Math.Abs(line.Value) > 1e-9)
                GUI.Label(new Rect(width - 196f, row, 180f, 24f), StatSigned(line.Value), StatRight);
            row += 26f;
        }
        Ui.Divider(16f, row, width - 32f);
        // A non-empty warning replaces the note and is drawn in the eyebrow style.
        GUI.Label(new Rect(16f, row + 2f, width - 220f, 22f), warning.Length > 0 ? warning : note, warning.Length > 0 ? _eyebrow : _small);
        GUI.Label(new Rect(width - 196f, row + 2f, 180f, 22f), "Total " + StatSigned(total), StatRight);
        return y + height + 14f;
    }

    /// <summary>
    /// Draws two values side by side with a 36 px button at the right edge of width bw, and returns
    /// the y 34 px lower for the caller's next row.
    /// </summary>
    internal float DrawSelectionStats(Settlement s, float x, float y, float bw)
    {
        // Subtracting 52 px leaves an 8 px gap between the two values plus room for the button and
        // its margin.
        float half = (bw - 52f) / 2f;
        bool village = s.Type == SettlementType.Village;
        StatForecast prosperity = C.SettlementProsperityForecast(s);
        Ui.IconValue(new Rect(x, y, half, 28f),
            village ? UiIcon.Village : UiIcon.Town, s.Prosperity.ToString("N0"),
            StatBreakdown(village ? "Hearths" : "Prosperity", prosperity.Lines, prosperity.Change));
        // A rival's own figures are not the player's to read: the food is concealed until scouts,
        // and the open-statistics button below routes to them instead of the ledger.
        if (village)
        {
            VillageProductDef? product = C.VillageProduct(s);
            // For a village the second value is its product's good, and the tooltip names the fief
            // it is bound to.
            Ui.IconValue(new Rect(x + half + 8f, y, half, 28f), CampaignUi.EconomyGoodIcon(product?.GoodId),
                TradeGoods.Get(product?.GoodId ?? "")?.Name ?? "—", (product?.Name ?? "Village") + " bound to " + (C.BoundFief(s)?.Name ?? "no town"));
        }
        else if (Ui.ScoutsPanel.Concealed(s))
        {
            // A concealed town or castle shows only the scouts' food report.
            Ui.IconValue(new Rect(x + half + 8f, y, half, 28f), UiIcon.Food,
                Ui.ScoutsPanel.ReportFood(s), "Food stores\n" + Ui.ScoutsPanel.ReportNote(s));
        }
        else
        {
            FoodForecast food = C.SettlementFoodForecast(s);
            Ui.IconValue(new Rect(x + half + 8f, y, half, 28f), UiIcon.Food, food.Stock.ToString("0") + " " + StatSigned(food.Change, "0.#"),
                StatBreakdown("Food in the market " + food.Stock.ToString("0") + " / " + food.Capacity.ToString("0"), food.Lines, food.Change));
        }
        // Concealment is checked again for every type, villages included, to choose between the
        // scouts button and the statistics button.
        if (Ui.ScoutsPanel.Concealed(s))
        {
            if (Ui.IconButton(new Rect(x + bw - 36f, y - 2f, 36f, 32f), UiIcon.Scout, "",
                "Scouts' reports on " + s.Name + ". Its own figures are hidden while it's hostile."))
                Ui.ScoutsPanel.Open(s.Id);
        }
        else if (Ui.IconButton(new Rect(x + bw - 36f, y - 2f, 36f, 32f), UiIcon.Info, "",
            "Settlement statistics: food, prosperity, militia, walls and bound villages"))
            OpenSettlementStats(s.Id);
        // Fixed 34 px advance, the 28 px row plus spacing.
        return y + 34f;
    }
}
