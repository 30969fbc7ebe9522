/*
 * Draws the prisoner tab of the party panel for the player's warband and, when one is available,
 * the settlement dungeon. A host flag picks which roster is shown; ResetPrisonerView and
 * OpenPrisoners set it, and the draw methods switch it back to the warband whenever no dungeon
 * exists. DrawPrisonerSummary and DrawPrisonerRoster lay out the stat cards and a scrolling list
 * of troop stacks followed by named captives, drawn by DrawPrisonerRow and DrawNamedPrisonerRow.
 * Each action button asks the campaign for a reason first: an empty string enables the button,
 * while any other text becomes its tooltip and disables it. Clicked actions run a campaign command
 * whose result goes to the host's CommandFeedback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Prisoner administration: the warband's captives and the settlement's dungeon, recruiting, ransoming,
    /// releasing and execution. Extracted from CampaignUi; state stays on the host.
    /// </summary>
    internal sealed class PrisonersPanel
    {
        private readonly CampaignUi Ui; // host UI; every widget, theme colour and helper routes through it
        internal PrisonersPanel(CampaignUi host) { Ui = host; }

        private Campaign C => Ui.C;
        private GUIStyle _heading => Ui._heading; // shared UI theme instances, owned by the host
        /// <summary>
        /// Read live from the host, so when a tab button writes the host flag during a draw, the
        /// rest of that draw already sees the new view.
        /// </summary>
        private bool _prisonerDungeon => Ui._prisonerDungeon;
        private int _prisonerRansomQuantity => Ui._prisonerRansomQuantity;

        internal void ResetPrisonerView()
        {
            // Returns the panel to the warband view, both lists scrolled to the top and the ransom
            // count back to 1.
            Ui._partyPrisoners = Ui._prisonerDungeon = false;
            Ui._prisonerPartyScroll = Ui._prisonerDungeonScroll = Vector2.zero;
            Ui._prisonerRansomQuantity = 1;
        }
        internal void OpenPrisoners()
        {
            // Opens the party panel on its prisoner tab and closes every other host panel.
            Ui._partyOpen = Ui._partyPrisoners = true; Ui._charactersOpen = Ui._saveOpen = Ui._inspectorOpen = Ui._helpOpen = Ui._historyOpen = Ui._economyOpen = Ui._realmOpen = false;
            Party wb = C.State.PlayerParty;
            // Starts on the dungeon only when the warband holds no troops and no named captives
            // and a dungeon is available; otherwise it starts on the warband.
            Ui._prisonerDungeon = wb.Prisoners.TotalTroops + wb.Prisoners.Heroes.Count == 0 && C.PrisonerDungeon() != null;
            Ui._panelFeedback = ""; Ui._panelFeedbackUntil = 0;
        }
        internal void DrawPrisonerSummary(Rect r, Party party)
        {
            Settlement dungeon = C.PrisonerDungeon();
            // Without a dungeon the view is forced back to the warband, which also keeps the
            // dungeon reads below from running on null.
            if (dungeon == null) Ui._prisonerDungeon = false;
            TroopRoster holding = _prisonerDungeon ? dungeon.Prisoners : party.Prisoners;
            int capacity = _prisonerDungeon ? C.Rules.DungeonPrisonerLimit : C.PrisonerLimit(party);

            Ui.IconStatCard(new Rect(r.x + 24, r.y + 126, 271, 88), _prisonerDungeon ? UiIcon.Castle : UiIcon.Prisoners, $"{holding.TotalTroops} / {capacity}", "Capacity", "Prisoners / capacity. Named captives don't count.");
            Ui.IconStatCard(new Rect(r.x + 311, r.y + 126, 271, 88), UiIcon.Health, $"{holding.TotalHealthy} / {holding.TotalWounded}", "Healthy / wounded", "Healthy / wounded prisoners.");
            // In the dungeon the third card counts named captives, since prisoners there don't
            // gain willingness; in the warband it sums the ready count of each stack.
            int ready = _prisonerDungeon ? holding.Heroes.Count : holding.Stacks.Sum(stack => C.PrisonerReadyCount(stack));
            Ui.IconStatCard(new Rect(r.x + 598, r.y + 126, 271, 88), _prisonerDungeon ? UiIcon.Hero : UiIcon.Recruit, ready.ToString(), _prisonerDungeon ? "Named captives" : "Ready to join", _prisonerDungeon ? "Named captives held here; deal with each one below. They take no prisoner space." : "Healthy prisoners ready to join you. You need a free place and enough morale.");
            Ui.IconStatCard(new Rect(r.x + 885, r.y + 126, 271, 88), UiIcon.Morale, $"{party.Morale:0}", "Morale", string.Format("Each prisoner recruited costs {0:0.#} morale. You can't drop below {1:0.#}.", C.Rules.PrisonerRecruitmentMoraleCost, C.Rules.PrisonerRecruitmentMinMorale));
        }
        internal void DrawPrisonerRoster(Rect r, Party party)
        {
            Settlement dungeon = C.PrisonerDungeon();
            // Repeats the dungeon check because the roster can be drawn without the summary in the
            // same frame.
            if (dungeon == null) Ui._prisonerDungeon = false;
            if (Ui.TabButton(new Rect(r.x + 410, r.y + 234, 160, 38), UiIcon.Party, "Warband", "Prisoners travelling with your party.", true, !_prisonerDungeon)) Ui._prisonerDungeon = false;
            if (dungeon != null && Ui.TabButton(new Rect(r.x + 580, r.y + 234, 218, 38), UiIcon.Castle, "Dungeon", dungeon.Name + " · Prisoners rest here without gaining willingness to join.", true, _prisonerDungeon)) Ui._prisonerDungeon = true;
            if (!_prisonerDungeon)
            {
                TradeQuote all = C.QuoteAllPrisonerRansom();
                string why = all.Ok ? string.Format("Sell all your ordinary prisoners to the town for {0:N0} denars. Named captives stay with you.", all.Total) : all.Reason;
                // Ransoming everything is offered only in the warband view; the quote decides
                // whether the button is enabled and supplies the reason shown when it is not.
                if (Ui.IconButton(new Rect(r.xMax - 210, r.y + 234, 186, 38), UiIcon.Gold, "Ransom all", why, all.Ok)) Ui.CommandFeedback(C.SellPrisoners());
            }

            TroopRoster roster = _prisonerDungeon ? dungeon.Prisoners : party.Prisoners;
            // Empty stacks are dropped so they neither take a row nor count toward the scroll
            // height.
            List<TroopStack> stacks = roster.Stacks.Where(stack => stack.Total > 0).ToList();
            List<string> heroes = roster.Heroes.ToList();
            // Each stack row is 98 tall plus an 8 gap, and the named section adds a 38 header plus
            // 108 per captive: 3 stacks and 2 captives give 318 + 38 + 216 = 572. The view is
            // never shorter than its 346 viewport.
            float content = stacks.Count * 106 + (heroes.Count > 0 ? 38 + heroes.Count * 108 : 0);
            // The warband and the dungeon keep separate scroll positions, saved back after the
            // list is drawn.
            Vector2 scroll = _prisonerDungeon ? Ui._prisonerDungeonScroll : Ui._prisonerPartyScroll;
            scroll = GUI.BeginScrollView(new Rect(r.x + 24, r.y + 290, 1132, 346), scroll, new Rect(0, 0, 1108, Math.Max(346, content)));
            if (stacks.Count == 0 && heroes.Count == 0)
            {
                Ui.Icon(new Rect(510, 76, 64, 64), _prisonerDungeon ? UiIcon.Castle : UiIcon.Prisoners, Ui.Muted);
                GUI.Label(new Rect(360, 162, 388, 34), _prisonerDungeon ? "Dungeon empty" : "No prisoners", _heading);
            }
            float y = 0;
            foreach (TroopStack stack in stacks) { DrawPrisonerRow(new Rect(0, y, 1108, 98), stack, party, dungeon, _prisonerDungeon); y += 106; }
            if (heroes.Count > 0)
            {
                Ui.SectionLabel(new Rect(16, y + 6, 1076, 24), "NAMED CAPTIVES");
                y += 38;
                foreach (string heroId in heroes) { DrawNamedPrisonerRow(new Rect(0, y, 1108, 100), heroId, dungeon, _prisonerDungeon); y += 108; }
            }
            GUI.EndScrollView();
            if (_prisonerDungeon) Ui._prisonerDungeonScroll = scroll; else Ui._prisonerPartyScroll = scroll;
        }
        internal void DrawNamedPrisonerRow(Rect r, string heroId, Settlement dungeon, bool inDungeon)
        {
            Hero captive = C.State.Heroes.Get(heroId);
            Ui.Surface(r);
            Ui.Icon(new Rect(r.x + 16, r.y + 12, 28, 28), UiIcon.Hero, Ui.Brass);
            // An unknown hero id still gets a row, showing the raw id as both name and tooltip.
            GUI.Label(new Rect(r.x + 62, r.y + 10, 780, 28), new GUIContent(captive?.Name ?? heroId, captive == null ? heroId : "Named captive. Can't be recruited as a troop."), _heading);
            if (captive != null) Ui.IconValue(new Rect(r.x + 904, r.y + 12, 188, 26), UiIcon.Health, captive.Health.ToString("P0"), "Captive health");

            float y = r.y + 50;
            // The release reason is asked for the same place the captive is held; an empty reason
            // is the only case that enables the button.
            string why = C.NamedPrisonerActionReason(heroId, inDungeon);
            if (Ui.IconButton(new Rect(r.x + 16, y, 160, 38), UiIcon.Retreat, "Release", why.Length > 0 ? why : "Let them go for nothing. They head back to their refuge.", why.Length == 0)) Ui.CommandFeedback(C.ReleasePrisonerHero(heroId, inDungeon));
            TradeQuote hero = C.HeroRansomQuote(heroId, false, inDungeon);
            string heroWhy = hero.Ok ? string.Format("Release them for {0:N0} denars from their clan, through a friendly town.", hero.Total) : hero.Reason;
            // The button label shows the quoted total even when the quote is not Ok; the reason
            // then explains why it is disabled.
            if (Ui.IconButton(new Rect(r.x + 188, y, 220, 38), UiIcon.Gold, string.Format("Ransom {0:N0}", hero.Total), heroWhy, hero.Ok)) Ui.CommandFeedback(C.RansomPrisonerHero(heroId, inDungeon));
            if (dungeon != null)
            {
                // The second argument is the opposite of the current location, so a captive in the
                // warband moves to the dungeon and one in the dungeon moves to the warband.
                string moveWhy = C.PrisonerHeroTransferReason(heroId, !inDungeon);
                string moveTip = moveWhy.Length > 0 ? moveWhy : "Move this captive to " + (inDungeon ? "your warband" : dungeon.Name + "'s dungeon") + ". They take no prisoner space.";
                if (Ui.IconButton(new Rect(r.x + 420, y, 238, 38), inDungeon ? UiIcon.Party : UiIcon.Castle, inDungeon ? "Take" : "To dungeon", moveTip, moveWhy.Length == 0)) Ui.CommandFeedback(C.TransferPrisonerHero(heroId, !inDungeon));
            }
            Ui.DrawExecuteButton(new Rect(r.x + 670, y, 210, 38), heroId, inDungeon);
        }
        internal void DrawPrisonerRow(Rect r, TroopStack stack, Party party, Settlement dungeon, bool inDungeon)
        {
            Ui.Surface(r);
            UnitDef unit = C.UnitDef(stack.UnitId);
            int ready = C.PrisonerReadyCount(stack);
            Ui.Icon(new Rect(r.x + 16, r.y + 12, 30, 30), Ui.UnitIcon(stack.UnitId), Ui.Brass, "Tier " + (unit?.Tier ?? 0));
            GUI.Label(new Rect(r.x + 62, r.y + 10, 354, 28), unit?.Name ?? stack.UnitId, _heading);
            Ui.IconValue(new Rect(r.x + 438, r.y + 12, 100, 26), UiIcon.Shield, stack.Healthy.ToString(), "Healthy prisoners");
            Ui.IconValue(new Rect(r.x + 558, r.y + 12, 100, 26), UiIcon.Health, stack.Wounded.ToString(), "Wounded. They have to heal before they can join.");
            Ui.IconValue(new Rect(r.x + 678, r.y + 12, 130, 26), inDungeon ? UiIcon.Dungeon : UiIcon.Recruit, inDungeon ? stack.Total.ToString() : ready.ToString(), inDungeon ? "Prisoners held. Their willingness holds but doesn't grow here." : "Healthy prisoners ready to join");

            Rect recruitBar = new Rect(r.x + 844, r.y + 22, 248, 7);
            // Willingness is shown as a share of the stack, with the divisor kept at least 1: 2.5
            // willingness on 5 prisoners fills half the bar.
            Ui.ProgressBar(recruitBar, (float)stack.PrisonerRecruitment / Math.Max(1, stack.Total), Ui.Brass);
            Ui.Hint(new Rect(recruitBar.x, recruitBar.y - 9, recruitBar.width, 26), $"Willingness: {stack.PrisonerRecruitment:0.##} / {stack.Total}. " + (inDungeon ? "Take them with you to keep winning them over." : string.Format("Each healthy prisoner gains 1 / {0:0.#} willingness a day while your party is fed. One willingness, one recruit. The wounded keep their progress while they heal.", C.PrisonerRecruitmentDays(stack.UnitId))));

            float y = r.y + 50;
            // Recruiting and single releases are offered only for the warband.
            if (!inDungeon)
            {
                string recruitWhy = C.PrisonerRecruitmentReason(stack.UnitId, 1);
                if (Ui.IconButton(new Rect(r.x + 16, y, 174, 36), UiIcon.Recruit, "Recruit 1", recruitWhy.Length > 0 ? recruitWhy : string.Format("Recruit one healthy prisoner. Costs {0:0.#} morale.", C.Rules.PrisonerRecruitmentMoraleCost), recruitWhy.Length == 0)) Ui.CommandFeedback(C.RecruitPrisoners(stack.UnitId, 1));
                string releaseWhy = C.PrisonerReleaseReason(stack.UnitId, 1);
                if (Ui.IconButton(new Rect(r.x + 200, y, 174, 36), UiIcon.Retreat, "Release 1", releaseWhy.Length > 0 ? releaseWhy : "Release one prisoner without ransom.", releaseWhy.Length == 0)) Ui.CommandFeedback(C.ReleasePrisoners(stack.UnitId, 1));
            }
            if (dungeon != null)
            {
                // Free room is measured at the destination and never goes below zero: the
                // warband's limit when taking from the dungeon, the dungeon limit when sending
                // from the warband.
                int space = inDungeon ? Math.Max(0, C.PrisonerLimit(party) - party.Prisoners.TotalTroops) : Math.Max(0, C.Rules.DungeonPrisonerLimit - dungeon.Prisoners.TotalTroops);
                // Moves at most five at a time: a stack of 12 with 3 free places moves 3, with 40
                // free places it moves 5, and with no room it moves 0.
                int amount = Math.Min(5, Math.Min(stack.Total, space));
                // The reason check always uses a count of at least one, so it runs even when
                // nothing fits; the button still stays disabled while the amount is zero.
                string moveWhy = C.PrisonerTransferReason(stack.UnitId, Math.Max(1, amount), !inDungeon);
                string moveTip = moveWhy.Length > 0 ? moveWhy : string.Format("Move {0} prisoners to ", amount) + (inDungeon ? "your warband" : dungeon.Name + "'s dungeon") + ". They keep their wounds and their progress.";
                // In the dungeon view the move button takes the left slot that recruit and release
                // use in the warband view.
                if (Ui.IconButton(new Rect(r.x + (inDungeon ? 16 : 384), y, 196, 36), inDungeon ? UiIcon.Party : UiIcon.Castle, (inDungeon ? "Take " : "Send ") + (amount > 0 ? amount.ToString() : "—"), moveTip, amount > 0 && moveWhy.Length == 0)) Ui.CommandFeedback(C.TransferPrisoners(stack.UnitId, amount, !inDungeon));
            }
            if (!inDungeon && ready > 0) Ui.IconValue(new Rect(r.x + 900, y + 5, 190, 25), UiIcon.Morale, "−" + C.Rules.PrisonerRecruitmentMoraleCost.ToString("0.#"), "Morale lost for each prisoner recruited", Ui.Muted);
            if (!inDungeon)
            {
                // The ransom quantity is a single host value shared by every row, cycling 1 → 5 →
                // 10 → 1 on each click.
                if (Ui.IconButton(new Rect(r.x + 600, y, 96, 36), UiIcon.Prisoners, "×" + _prisonerRansomQuantity, "How many to ransom. Click to cycle 1 / 5 / 10.", true)) Ui._prisonerRansomQuantity = _prisonerRansomQuantity == 1 ? 5 : _prisonerRansomQuantity == 5 ? 10 : 1;
                TradeQuote quote = C.QuotePrisonerRansom(stack.UnitId, _prisonerRansomQuantity);
                string ransomWhy = quote.Ok ? $"Sell {_prisonerRansomQuantity} {unit?.Name ?? stack.UnitId} to the town for {quote.Total:N0} denars." : quote.Reason;
                if (Ui.IconButton(new Rect(r.x + 706, y, 184, 36), UiIcon.Gold, "Ransom", ransomWhy, quote.Ok)) Ui.CommandFeedback(C.RansomPrisoners(stack.UnitId, _prisonerRansomQuantity));
            }
        }
    }
}
