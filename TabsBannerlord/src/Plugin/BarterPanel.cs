/*
 * Draws the barter screen for a conversation: two scrolling ledgers of what the player and the
 * other side can put on the table, a balance gauge, and buttons to offer, balance, clear or call
 * off. Each row reads its count from the session's Offer list and changes it only through
 * Campaign.SetBarterCount, so the campaign owns the offer and the panel keeps only the two scroll
 * positions. The ledgers are drawn before EvaluateBarter runs, so the gauge and tooltips already
 * reflect edits made earlier in the same frame.
 */
using System;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Pathfinding;
using TabsBannerlord.Core;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;

namespace TabsBannerlord.Plugin
{
    internal sealed class BarterPanel
    {
        readonly CampaignUi Ui;
        internal BarterPanel(CampaignUi host) => Ui = host;

        Campaign C => Ui.C;

        /// <summary>
        /// Scroll offsets for the two ledgers, kept in fields because the IMGUI panel is rebuilt
        /// every frame and a local would reset them.
        /// </summary>
        Vector2 _mine, _theirs;
        // ---------------- Barter ----------------
        internal void Draw(Rect r, Conversation talk)
        {
            var s = talk.Barter;
            // A conversation with no barter session has nothing to show, so the whole panel is
            // skipped.
            if (s == null) return;
            Ui.Document(r, PaperKind.Ledger);

            float left = r.x + 32, w = r.width - 64;
            Ui.DocTitle(new Rect(left, r.y + 12, w - 60, 40), "Bargaining with " + s.Counterparty, UiIcon.Trade);
            if (s.Deal.Length > 0)
                GUI.Label(new Rect(left, r.y + 56, w, 26), "The deal: " + s.Deal, Ui._label);

            // Two ledgers side by side: what you give, and what they give.
            float tableTop = r.y + 92, tableBottom = r.yMax - 150;
            // Two equal ledgers with a 24 px gutter between them; the right one starts at left +
            // panelW + 24.
            float panelW = (w - 24) / 2;
            DrawSide(new Rect(left, tableTop, panelW, tableBottom - tableTop), s, mine: true, ref _mine);
            DrawSide(new Rect(left + panelW + 24, tableTop, panelW, tableBottom - tableTop), s, mine: false, ref _theirs);

            var ev = C.EvaluateBarter(s);
            float gap = tableBottom + 12;
            var gauge = new Rect(left, gap + 26, w, 20);
            Ui.Fill(gauge, new Color(0.20f, 0.16f, 0.12f));
            // Gauge scale: span is twice the larger of |Balance| and Needed, never below 200, so
            // the bar and a non-negative Needed mark both fit in a half-width. For example,
            // Balance -300 and Needed 100 give span 600, so the bar reaches a quarter of the gauge
            // width left of centre.
            long span = Math.Max(200, Math.Max(Math.Abs(ev.Balance), ev.Needed) * 2);
            float zero = gauge.x + gauge.width / 2;
            // Clamping keeps the bar inside the gauge; a negative balance puts end left of zero,
            // which the Min and Abs below turn into a rect growing leftward.
            float end = Mathf.Clamp(zero + gauge.width / 2 * ev.Balance / span, gauge.x, gauge.xMax);
            Ui.Fill(new Rect(Mathf.Min(zero, end), gauge.y + 2, Mathf.Abs(end - zero), gauge.height - 4),
                ev.Acceptable ? new Color(0.45f, 0.62f, 0.40f) : new Color(0.72f, 0.36f, 0.26f));
            // Brass tick marking how far right the balance must reach to be acceptable, drawn
            // taller than the gauge so it stands out.
            float need = zero + gauge.width / 2 * ev.Needed / span;
            Ui.Fill(new Rect(need - 1, gauge.y - 6, 2, gauge.height + 12), Ui.Brass);
            Ui.Fill(new Rect(zero - 1, gauge.y, 2, gauge.height), new Color(1f, 1f, 1f, 0.5f));
            Ui.Outline(gauge, Ui.Edge, 1f);
            GUI.Label(new Rect(left, gap, w, 22), ev.Acceptable ? "They would accept." : ev.Why, Ui._small);

            float by = r.yMax - 64;
            if (Ui.IconButton(new Rect(left, by, 260, 44), UiIcon.Check, "Make the offer",
                    ev.Acceptable ? "They would accept this." : ev.Why, true, true)) {
                var result = C.OfferBarter(s);
                Ui.PlayUi(result.Ok ? UiSound.Confirm : UiSound.Deny);
                Ui.CommandFeedback(result);
                // The barter closes after a successful offer, or after a failed one that left the
                // session Finished; otherwise the player can keep adjusting.
                if (result.Ok || s.Finished)
                    C.CloseBarter(talk);
                // Returning here skips the remaining buttons on the frame the barter may have been
                // closed.
                return;
            }
            if (Ui.IconButton(new Rect(left + 276, by, 260, 44), UiIcon.Gold, "What would it take?",
                    "Make up the difference with your gold, or ask for less of theirs."))
                Ui.CommandFeedback(C.BalanceBarter(s));
            if (Ui.IconButton(new Rect(left + 552, by, 200, 44), UiIcon.Minus, "Clear",
                    "Take everything off the table.", s.Offer.Count > 0))
                s.Offer.Clear();
            if (Ui.IconButton(new Rect(r.xMax - 252, by, 220, 44), UiIcon.Close, "Call it off",
                    "Walk away from the bargain. [Escape]")) {
                // Result is emptied before closing, so walking away leaves no outcome text on the
                // session.
                s.Result = "";
                C.CloseBarter(talk);
            }
        }

        /// <summary>
        /// Draws one ledger for the player's side or the other side: the stock comes from
        /// BarterStock, and each row shows the name, value and a control that suits the item kind.
        /// </summary>
        void DrawSide(Rect r, BarterSession s, bool mine, ref Vector2 scroll)
        {
            Ui.Surface(r);
            Ui.SectionLabel(new Rect(r.x + 14, r.y + 10, r.width - 28, 20), mine ? "You give" : "They give");
            var stock = C.BarterStock(s, mine);
            var list = new Rect(r.x + 8, r.y + 38, r.width - 16, r.height - 46);
            if (stock.Count == 0) {
                GUI.Label(new Rect(list.x + 6, list.y, list.width - 12, 48),
                    mine ? "You have nothing to offer here." : "They have nothing to give for this.", Ui._muted);
                return;
            }
            float rowH = 48, width = list.width - 18;
            scroll = GUI.BeginScrollView(list, scroll, new Rect(0, 0, width, Math.Max(list.height, stock.Count * rowH)));
            for (int i = 0; i < stock.Count; i++) {
                var it = stock[i];
                // An item is on the table when the Offer holds an entry with the same Key; if
                // there is none, count is 0.
                var on = s.Offer.FirstOrDefault(o => o.Key == it.Key);
                int count = on?.Count ?? 0;
                var rowR = new Rect(0, i * rowH, width, rowH - 4);
                if (count > 0) Ui.Fill(rowR, new Color(1f, 0.85f, 0.45f, 0.16f));

                // Items on the table are valued as their whole Offer entry; items off the table
                // are valued as a one-unit probe, which is why the text reads "worth" or "each".
                // The shown value is made positive with Math.Abs.
                long value = count > 0 ? C.BarterItemValue(s, on) : C.BarterItemValue(s, new BarterItem { Kind = it.Kind, Id = it.Id, FromPlayer = it.FromPlayer, Count = 1 });
                string valText = (count > 0 ? "worth " : "each ") + Math.Abs(value).ToString("N0", CultureInfo.InvariantCulture) + " to them";
                GUI.Label(new Rect(8, rowR.y + 2, width * 0.5f, 24), it.Name, Ui._label);
                GUI.Label(new Rect(8, rowR.y + 24, width * 0.5f, 20),
                    it.Max > 1 ? "have " + it.Max.ToString("N0", CultureInfo.InvariantCulture) + " · " + valText : valText, Ui._small);

                float cx = width * 0.52f, row = width - cx - 6;
                if (it.Kind == BarterItemKind.Gold) {
                    // The slider snaps to coarser steps for larger amounts: Max 6000 gives 100,
                    // Max 800 gives 50, and Max 300 gives 10. For example, a slider value of 237
                    // with step 10 becomes 240.
                    int step = it.Max >= 5000 ? 100 : it.Max >= 500 ? 50 : 10;
                    float v = GUI.HorizontalSlider(new Rect(cx, rowR.y + 8, row - 112, 20), count, 0, it.Max);
                    // Pulling the slider to its end sets exactly Max, even when Max is not a
                    // multiple of the step.
                    int snapped = v >= it.Max ? it.Max : (int)(Mathf.Round(v / step) * step);
                    // The count is only set when the slider moved and the snapped value changes,
                    // so an idle slider never sends an update (nor re-snaps an exact count that
                    // "What would it take?" set).
                    if (v != count && snapped != count) C.SetBarterCount(s, it.Kind, it.Id, it.FromPlayer, snapped);
                    GUI.Label(new Rect(cx + row - 104, rowR.y + 4, 104, 26), count.ToString("N0", CultureInfo.InvariantCulture), Ui._label);
                } else if (it.Max == 1) {
                    if (Ui.Button(new Rect(cx + row - 140, rowR.y + 4, 140, 36), count > 0 ? "On the table" : "Add", true, count > 0))
                        C.SetBarterCount(s, it.Kind, it.Id, it.FromPlayer, count > 0 ? 0 : 1);
                } else {
                    // Shift changes the count by ten. The value is passed on as computed, so near
                    // the ends it can fall below 0 or go above Max.
                    if (Ui.IconButton(new Rect(cx + row - 200, rowR.y + 4, 40, 36), UiIcon.Minus, "", "One fewer (Shift: ten).", count > 0))
                        C.SetBarterCount(s, it.Kind, it.Id, it.FromPlayer, count - (Event.current.shift ? 10 : 1));
                    GUI.Label(new Rect(cx + row - 154, rowR.y + 8, 64, 26), count.ToString(CultureInfo.InvariantCulture), Ui._label);
                    if (Ui.IconButton(new Rect(cx + row - 92, rowR.y + 4, 40, 36), UiIcon.Plus, "", "One more (Shift: ten).", count < it.Max))
                        C.SetBarterCount(s, it.Kind, it.Id, it.FromPlayer, count + (Event.current.shift ? 10 : 1));
                    if (Ui.Button(new Rect(cx + row - 46, rowR.y + 4, 46, 36), "All", count < it.Max))
                        C.SetBarterCount(s, it.Kind, it.Id, it.FromPlayer, it.Max);
                }
            }
            GUI.EndScrollView();
        }
    }
}
