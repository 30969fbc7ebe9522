/*
 * Draws the prisoner screen for the player's warband and, when a prisoner dungeon exists, for that
 * dungeon too. It shows summary cards, a scrolling list of troop stacks and a list of named
 * captives with their action buttons. The panel keeps no state of its own: the view toggle, both
 * scroll positions and the ransom quantity live on the host CampaignUi. Before drawing a button it
 * asks Campaign for a reason string or a quote. An empty reason or an Ok quote enables the button,
 * and a click runs the matching Campaign command and passes its result to CommandFeedback.
 */
using System;
using System.Linq;
using UnityEngine;
using UiIcon = global::TabsBannerlord.Plugin.CampaignUi.UiIcon;
using Campaign = TabsBannerlord.Core.Campaign.Campaign;
using TradeQuote = TabsBannerlord.Core.Campaign.TradeQuote;
using Content = TabsBannerlord.Core.Content;
using Settlement = TabsBannerlord.Core.State.Settlement;
using State = TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The properties below only read host fields, so any write to view state goes through Ui
    /// directly.
    /// </summary>
    internal sealed class PrisonersPanel
    {
        private readonly CampaignUi Ui;
        internal PrisonersPanel(CampaignUi host) { Ui = host; }
        private Campaign C { get { return Ui.C; } }
        private GUIStyle _heading { get { return Ui._heading; } }
        private bool _prisonerDungeon { get { return Ui._prisonerDungeon; } }
        private int _prisonerRansomQuantity { get { return Ui._prisonerRansomQuantity; } }

        /// <summary>
        /// Returns to the warband tab, moves both scroll views back to the top and sets the ransom
        /// quantity to 1, which is the first step of its 1/5/10 cycle.
        /// </summary>
        internal void ResetPrisonerView() {
            Ui._partyPrisoners = Ui._prisonerDungeon = false;
            Ui._prisonerPartyScroll = Ui._prisonerDungeonScroll = Vector2.zero;
            Ui._prisonerRansomQuantity = 1;
        }
        internal void OpenPrisoners() {
            Ui._partyOpen = Ui._partyPrisoners = true;
            // Closing every other overlay leaves only the party panel, in prisoner mode, on
            // screen.
            Ui._charactersOpen = Ui._saveOpen = Ui._inspectorOpen = Ui._helpOpen = Ui._historyOpen = Ui._economyOpen = Ui._realmOpen = false;
            var party = C.State.PlayerParty;
            // Opens on the dungeon tab only when the warband holds nothing and a dungeon exists.
            // For example, 0 troops, 0 heroes and a dungeon give the dungeon tab, while 3 troops
            // give the warband tab.
            Ui._prisonerDungeon = party.Prisoners.TotalTroops + party.Prisoners.Heroes.Count == 0 && C.PrisonerDungeon() != null;
            Ui._panelFeedback = ""; Ui._panelFeedbackUntil = 0f;
        }
        internal void DrawPrisonerSummary(Rect r, State.Party party) {
            // The dungeon can disappear between frames. Dropping the toggle here keeps the next
            // line from reading Prisoners on a null dungeon.
            var dungeon = C.PrisonerDungeon(); if (dungeon == null) Ui._prisonerDungeon = false;
            var roster = _prisonerDungeon ? dungeon.Prisoners : party.Prisoners;
            int cap = _prisonerDungeon ? C.Rules.DungeonPrisonerLimit : C.PrisonerLimit(party);
            // Capacity compares TotalTroops only, so named captives in Heroes never use up space.
            Ui.IconStatCard(new Rect(r.x + 24, r.y + 126, 271, 88), _prisonerDungeon ? UiIcon.Castle : UiIcon.Prisoners, string.Format("{0} / {1}", roster.TotalTroops, cap), "Capacity", "Prisoners / capacity. Named captives don't count.");
            Ui.IconStatCard(new Rect(r.x + 311, r.y + 126, 271, 88), UiIcon.Health, string.Format("{0} / {1}", roster.TotalHealthy, roster.TotalWounded), "Healthy / wounded", "Healthy / wounded prisoners.");
            // This card changes meaning with the view: in the dungeon it counts named captives,
            // and in the warband it sums PrisonerReadyCount over every stack.
            Ui.IconStatCard(new Rect(r.x + 598, r.y + 126, 271, 88), _prisonerDungeon ? UiIcon.Hero : UiIcon.Recruit, _prisonerDungeon ? roster.Heroes.Count.ToString() : roster.Stacks.Sum(stack => C.PrisonerReadyCount(stack)).ToString(), _prisonerDungeon ? "Named captives" : "Ready to join", _prisonerDungeon ? "Named captives held here; deal with each one below. They take no prisoner space." : "Healthy prisoners ready to join you. You need a free place and enough morale.");
            // Morale always comes from the party, even on the dungeon view, because recruiting
            // spends party morale.
            Ui.IconStatCard(new Rect(r.x + 885, r.y + 126, 271, 88), UiIcon.Morale, string.Format("{0:0}", party.Morale), "Morale", string.Format("Each prisoner recruited costs {0:0.#} morale. You can't drop below {1:0.#}.", C.Rules.PrisonerRecruitmentMoraleCost, C.Rules.PrisonerRecruitmentMinMorale));
        }
        internal void DrawPrisonerRoster(Rect r, State.Party party) {
            // This repeats the dungeon check from the summary, because the roster can be drawn
            // without the summary having run first this frame.
            var dungeon = C.PrisonerDungeon(); if (dungeon == null) Ui._prisonerDungeon = false;
            if (Ui.TabButton(new Rect(r.x + 410, r.y + 234, 160, 38), UiIcon.Party, "Warband", "Prisoners travelling with your party.", true, !_prisonerDungeon)) Ui._prisonerDungeon = false;
            // The && short-circuit means the Dungeon tab is never drawn, and dungeon.Name is never
            // read, when no dungeon exists.
            if (dungeon != null && Ui.TabButton(new Rect(r.x + 580, r.y + 234, 218, 38), UiIcon.Castle, "Dungeon", dungeon.Name + " · Prisoners rest here without gaining willingness to join.", true, _prisonerDungeon)) Ui._prisonerDungeon = true;
            // Ransom all appears only on the warband view. When the quote fails, the tooltip shows
            // the quote's Reason and the button is disabled.
            if (!_prisonerDungeon) { var quote = C.QuoteAllPrisonerRansom(); var reason = quote.Ok ? "Sell all your ordinary prisoners to the town for " + string.Format("{0:N0} denars. Named captives stay with you.", quote.Total) : quote.Reason; if (Ui.IconButton(new Rect(r.xMax - 210, r.y + 234, 186, 38), UiIcon.Gold, "Ransom all", reason, quote.Ok)) Ui.CommandFeedback(C.SellPrisoners()); }
            var roster = _prisonerDungeon ? dungeon.Prisoners : party.Prisoners;
            // Stacks with a Total of zero are hidden.
            var rows = roster.Stacks.Where(stack => stack.Total > 0).ToList();
            var heroes = roster.Heroes.ToList();
            // Each stack row takes 98 plus an 8 gap, and the captive section takes a 38 header
            // plus 108 per hero. For example, 2 stacks and 1 hero give 212 + 146 = 358. That is
            // more than the 346 view, so the list scrolls.
            float contentHeight = rows.Count * 106 + (heroes.Count > 0 ? 38 + heroes.Count * 108 : 0);
            // Each view has its own scroll position, so switching tabs keeps the place in each
            // list.
            var scroll = _prisonerDungeon ? Ui._prisonerDungeonScroll : Ui._prisonerPartyScroll;
            // Math.Max keeps the inner area at least as tall as the viewport, even for short
            // lists.
            scroll = GUI.BeginScrollView(new Rect(r.x + 24, r.y + 290, 1132, 346), scroll, new Rect(0, 0, 1108, Math.Max(346, contentHeight)));
            if (rows.Count == 0 && heroes.Count == 0) { Ui.Icon(new Rect(510, 76, 64, 64), _prisonerDungeon ? UiIcon.Castle : UiIcon.Prisoners, Ui.Muted); GUI.Label(new Rect(360, 162, 388, 34), _prisonerDungeon ? "Dungeon empty" : "No prisoners", _heading); }
            float yy = 0;
            // The y offset steps in the same amounts that contentHeight assumes, so the last row
            // ends where the scroll area ends.
            foreach (var stack in rows) { DrawPrisonerRow(new Rect(0, yy, 1108, 98), stack, party, dungeon, _prisonerDungeon); yy += 106; }
            if (heroes.Count > 0) { Ui.SectionLabel(new Rect(16, yy + 6, 1076, 24), "NAMED CAPTIVES"); yy += 38; foreach (var heroId in heroes) { DrawNamedPrisonerRow(new Rect(0, yy, 1108, 100), heroId, dungeon, _prisonerDungeon); yy += 108; } }
            GUI.EndScrollView();
            // Vector2 is a struct, so the new scroll position must be copied back to the field for
            // the view that was drawn.
            if (_prisonerDungeon) Ui._prisonerDungeonScroll = scroll; else Ui._prisonerPartyScroll = scroll;
        }
        /// <summary>
        /// The hero may be missing from State.Heroes. In that case the id serves as both label and
        /// tooltip, and no health is shown.
        /// </summary>
        internal void DrawNamedPrisonerRow(Rect r, string heroId, Settlement dungeon, bool inDungeon) {
            var hero = C.State.Heroes.Get(heroId); Ui.Surface(r);
            Ui.Icon(new Rect(r.x + 16, r.y + 12, 28, 28), UiIcon.Hero, Ui.Brass);
            GUI.Label(new Rect(r.x + 62, r.y + 10, 780, 28), new GUIContent(hero?.Name ?? heroId, hero == null ? heroId : "Named captive. Can't be recruited as a troop."), _heading);
            if (hero != null) Ui.IconValue(new Rect(r.x + 904, r.y + 12, 188, 26), UiIcon.Health, hero.Health.ToString("P0"), "Captive health");
            float buttonY = r.y + 50;
            // An empty reason means Release is allowed, and the same string becomes the tooltip
            // when it is not.
            string releaseReason = C.NamedPrisonerActionReason(heroId, inDungeon);
            if (Ui.IconButton(new Rect(r.x + 16, buttonY, 160, 38), UiIcon.Retreat, "Release", releaseReason.Length > 0 ? releaseReason : "Let them go for nothing. They head back to their refuge.", releaseReason.Length == 0)) Ui.CommandFeedback(C.ReleasePrisonerHero(heroId, inDungeon));
            // Ransom availability, hint and the button label's amount come from this quote.
            var ransom = C.HeroRansomQuote(heroId, false, inDungeon);
            string ransomReason = ransom.Ok ? "Release them for " + string.Format("{0:N0} denars from their clan, through a friendly town.", ransom.Total) : ransom.Reason;
            if (Ui.IconButton(new Rect(r.x + 188, buttonY, 220, 38), UiIcon.Gold, string.Format("Ransom {0:N0}", ransom.Total), ransomReason, ransom.Ok)) Ui.CommandFeedback(C.RansomPrisonerHero(heroId, inDungeon));
            if (dungeon != null) {
                // The argument is the destination, so !inDungeon means a warband captive goes to
                // the dungeon and a dungeon captive comes back.
                string transferReason = C.PrisonerHeroTransferReason(heroId, !inDungeon);
                string transferHint = transferReason.Length > 0 ? transferReason : "Move this captive to " + (inDungeon ? "your warband" : dungeon.Name + "'s dungeon") + ". They take no prisoner space.";
                if (Ui.IconButton(new Rect(r.x + 420, buttonY, 238, 38), inDungeon ? UiIcon.Party : UiIcon.Castle, inDungeon ? "Take" : "To dungeon", transferHint, transferReason.Length == 0)) Ui.CommandFeedback(C.TransferPrisonerHero(heroId, !inDungeon));
            }
            // The host draws the execute button and decides whether it is enabled.
            Ui.DrawExecuteButton(new Rect(r.x + 670, buttonY, 210, 38), heroId, inDungeon);
        }
        internal void DrawPrisonerRow(Rect r, State.TroopStack stack, State.Party party, Settlement dungeon, bool inDungeon) {
            Ui.Surface(r); var def = C.UnitDef(stack.UnitId); int readyCount = C.PrisonerReadyCount(stack);
            Ui.Icon(new Rect(r.x + 16, r.y + 12, 30, 30), Ui.UnitIcon(stack.UnitId), Ui.Brass, "Tier " + (def?.Tier ?? 0));
            GUI.Label(new Rect(r.x + 62, r.y + 10, 354, 28), def?.Name ?? stack.UnitId, _heading);
            Ui.IconValue(new Rect(r.x + 438, r.y + 12, 100, 26), UiIcon.Shield, stack.Healthy.ToString(), "Healthy prisoners");
            Ui.IconValue(new Rect(r.x + 558, r.y + 12, 100, 26), UiIcon.Health, stack.Wounded.ToString(), "Wounded. They have to heal before they can join.");
            Ui.IconValue(new Rect(r.x + 678, r.y + 12, 130, 26), inDungeon ? UiIcon.Clock : UiIcon.Recruit, inDungeon ? stack.Total.ToString() : readyCount.ToString(), inDungeon ? "Prisoners held. Their willingness holds but doesn't grow here." : "Healthy prisoners ready to join");
            // Fills the bar with the stack's willingness over its total number of prisoners.
            // Math.Max(1, …) avoids dividing by zero on an empty stack.
            var willingnessBar = new Rect(r.x + 844, r.y + 22, 248, 7); Ui.ProgressBar(willingnessBar, (float)(stack.PrisonerRecruitment / Math.Max(1, stack.Total)), Ui.Brass);
            Ui.Hint(new Rect(willingnessBar.x, willingnessBar.y - 9, willingnessBar.width, 26), string.Format("Willingness: {0:0.##} / {1}. ", stack.PrisonerRecruitment, stack.Total) + (inDungeon ? "Take them with you to keep winning them over." : string.Format("Each healthy prisoner gains 1 / {0:0.#} willingness a day while your party is fed. One willingness, one recruit. The wounded keep their progress while they heal.", C.PrisonerRecruitmentDays(stack.UnitId))));
            float yy = r.y + 50;
            // Recruiting and releasing are offered only for warband stacks.
            if (!inDungeon) {
                string reason = C.PrisonerRecruitmentReason(stack.UnitId, 1);
                if (Ui.IconButton(new Rect(r.x + 16, yy, 174, 36), UiIcon.Recruit, "Recruit 1", reason.Length > 0 ? reason : string.Format("Recruit one healthy prisoner. Costs {0:0.#} morale.", C.Rules.PrisonerRecruitmentMoraleCost), reason.Length == 0)) Ui.CommandFeedback(C.RecruitPrisoners(stack.UnitId, 1));
                string releaseReason = C.PrisonerReleaseReason(stack.UnitId, 1);
                if (Ui.IconButton(new Rect(r.x + 200, yy, 174, 36), UiIcon.Retreat, "Release 1", releaseReason.Length > 0 ? releaseReason : "Release one prisoner without ransom.", releaseReason.Length == 0)) Ui.CommandFeedback(C.ReleasePrisoners(stack.UnitId, 1));
            }
            if (dungeon != null) {
                // Free room is measured at the destination and clamped at zero. A dungeon stack
                // moves into the warband's free space, and a warband stack moves into the
                // dungeon's.
                int room = inDungeon ? Math.Max(0, C.PrisonerLimit(party) - party.Prisoners.TotalTroops) : Math.Max(0, C.Rules.DungeonPrisonerLimit - dungeon.Prisoners.TotalTroops);
                // The batch is at most 5, limited by the stack size and the free room. For
                // example, a stack of 12 with room 3 gives 3, a stack of 2 with room 40 gives 2,
                // and room 0 gives 0.
                int amount = Math.Min(5, Math.Min(stack.Total, room));
                // This asks about at least one prisoner even when amount is 0. The button still
                // stays disabled at 0 through the amount > 0 check below.
                string transferReason = C.PrisonerTransferReason(stack.UnitId, Math.Max(1, amount), !inDungeon);
                string transferHint = transferReason.Length > 0 ? transferReason : "Move " + amount + " prisoners to " + (inDungeon ? "your warband" : dungeon.Name + "'s dungeon") + ". They keep their wounds and their progress.";
                // Dungeon rows have no Recruit or Release buttons, so the transfer button moves to
                // the left slot. A dash replaces the count when nothing fits.
                if (Ui.IconButton(new Rect(r.x + (inDungeon ? 16 : 384), yy, 196, 36), inDungeon ? UiIcon.Party : UiIcon.Castle, (inDungeon ? "Take " : "Send ") + (amount > 0 ? amount.ToString() : "—"), transferHint, amount > 0 && transferReason.Length == 0)) Ui.CommandFeedback(C.TransferPrisoners(stack.UnitId, amount, !inDungeon));
            }
            // The morale cost is shown only when at least one prisoner in the stack is ready to
            // join.
            if (!inDungeon && readyCount > 0) Ui.IconValue(new Rect(r.x + 900, yy + 5, 190, 25), UiIcon.Morale, "−" + C.Rules.PrisonerRecruitmentMoraleCost.ToString("0.#"), "Morale lost for each prisoner recruited", Ui.Muted);
            if (!inDungeon) {
                // The quantity cycles 1 → 5 → 10 → 1. It is a single host field, so every row
                // shares it and clicking in one row changes them all.
                if (Ui.IconButton(new Rect(r.x + 600, yy, 96, 36), UiIcon.Prisoners, "×" + _prisonerRansomQuantity, "How many to ransom. Click to cycle 1 / 5 / 10.")) Ui._prisonerRansomQuantity = _prisonerRansomQuantity == 1 ? 5 : _prisonerRansomQuantity == 5 ? 10 : 1;
                // The quote is taken for this stack at the current quantity. Its Ok flag enables
                // the button and its Total or Reason fills the tooltip.
                var quote = C.QuotePrisonerRansom(stack.UnitId, _prisonerRansomQuantity);
                var reason = quote.Ok ? "Sell " + _prisonerRansomQuantity + " " + (def?.Name ?? stack.UnitId) + " to the town for " + string.Format("{0:N0} denars.", quote.Total) : quote.Reason;
                if (Ui.IconButton(new Rect(r.x + 706, yy, 184, 36), UiIcon.Gold, "Ransom", reason, quote.Ok)) Ui.CommandFeedback(C.RansomPrisoners(stack.UnitId, _prisonerRansomQuantity));
            }
        }
    }
}
