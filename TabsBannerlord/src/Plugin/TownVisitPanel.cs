/*
 * Draws the settlement-panel buttons that launch a live town or keep visit, and the per-frame HUD
 * shown while that visit runs. Styles, the campaign, the plugin and the current conversation are
 * all read through the host CampaignUi rather than held here. A launch picks its start point
 * (gate, keep hall or keep door) from keep access, and a failed launch shows the plugin's Notice
 * as failed command feedback. During a visit, executions get their own HUD, the Leave button ends
 * any conversation before returning, and an open conversation takes the place of the door notice
 * and the talk prompt.
 */
using System;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // The <walk in> / <walk to keep> buttons on a town or castle screen that start a live town visit,
    // and the HUD shown during a town or keep visit (strip, conversations and talk prompts).
    internal sealed class TownVisitPanel
    {
        /// <summary>
        /// Host UI that supplies every style, the campaign, the plugin and the live conversation.
        /// </summary>
        private readonly CampaignUi Ui;

        internal TownVisitPanel(CampaignUi host) { Ui = host; }

        /// <summary>
        /// Each forwarder reads the host on every access, so a conversation started or ended
        /// elsewhere shows up on the next frame.
        /// </summary>
        private Campaign C => Ui.C;
        private GUIStyle _eyebrow => Ui._eyebrow;
        private GUIStyle _heading => Ui._heading;
        private GUIStyle _label => Ui._label;
        private BannerlordPlugin _p => Ui._p;
        private Conversation _talk => Ui._talk;

        // "Walk in <X>" / "Walk to keep" — the buttons that start a live town visit.
        internal void DrawTownVisitButton(Rect panel, Settlement s)
        {
            // Villages and any other settlement type get no buttons.
            if (s.Type != SettlementType.Town && s.Type != SettlementType.Castle) return;
            // An empty reason means a visit is allowed; otherwise the reason replaces both
            // buttons' descriptions and false is passed as the flag after the text.
            var reason = C.TownVisitReason();
            string noun = s.Type == SettlementType.Town ? "town" : "castle";
            // Anchored 24px in from the panel's right edge; a failed launch with an empty Notice
            // shows no feedback.
            if (Ui.IconButton(new Rect(panel.xMax - 224f, panel.y + 22f, 200f, 44f), UiIcon.Hero,
                "Walk in " + noun, reason.Length > 0 ? reason : "Walk round the " + noun + " in person as your character, just for fun. You can't fight anyone there. " +
                    "Walk out through the gate or press Tab to come back. Time stands still while you walk.", reason.Length == 0, false))
                if (!_p.LaunchTownVisit(TownStart.Gate) && !string.IsNullOrEmpty(_p.Notice)) Ui.CommandFeedback(CommandResult.Fail(_p.Notice));
            // Keep access picks both the label and the start point: inside the hall, or outside
            // the shut door.
            bool atKeep = C.HasKeepAccess(s);
            // Spans xMax-424 to xMax-234, leaving a 10px gap before the first button at xMax-224.
            if (Ui.IconButton(new Rect(panel.xMax - 424f, panel.y + 22f, 190f, 44f), UiIcon.Castle,
                atKeep ? "Walk into keep" : "Walk to keep", reason.Length > 0 ? reason :
                    atKeep ? "Step into the keep's hall in person: talk to the lords and ladies staying there, the steward and the guards. Walk out of the door to see the rest of the " + noun + "."
                           : "Walk up to the keep's door in person. The guards keep it shut to strangers: talk to them (a bribe opens it), or walk round the " + noun + ".", reason.Length == 0, false))
                if (!_p.LaunchTownVisit(atKeep ? TownStart.Keep : TownStart.KeepDoor) && !string.IsNullOrEmpty(_p.Notice)) Ui.CommandFeedback(CommandResult.Fail(_p.Notice));
        }

        // The top strip of a town or keep visit, and the conversation HUD while you're talking.
        internal void DrawTownVisitHud(BattleSession b, float w, float h)
        {
            // An execution wears the execution HUD instead of the town HUD.
            if (b.IsExecution) { Ui.DrawExecutionHud(b, w, h); return; }

            // A 600px strip centred on the screen: for w = 1920 it starts at x = 660.
            var stripRect = new Rect(w / 2f - 300f, 8f, 600f, 56f);
            Ui.Board(stripRect, true);
            GUI.Label(new Rect(stripRect.x + 16f, stripRect.y + 4f, 400f, 22f), b.InKeep ? "Keep" : (b.TownIsCastle ? "Castle" : "Town"), _eyebrow);
            GUI.Label(new Rect(stripRect.x + 16f, stripRect.y + 24f, 400f, 28f),
                b.InKeep ? "The hall of " + b.TownName : b.TownName, _label);
            // Ending the conversation before returning keeps it from staying open after the visit
            // closes; the return skips the rest of this frame's drawing.
            if (Ui.IconButton(new Rect(stripRect.xMax - 176f, stripRect.y + 8f, 164f, 40f), UiIcon.Back,
                b.IsCrimeMission ? "Give up (Tab)" : "Leave (Tab)",
                b.IsCrimeMission ? "Slip away and leave it for tonight. If the alarm is up, it still counts against you."
                                 : "Walk back to your party. Conversations you had here count; nothing else changes.", true, true))
            { Ui.EndConversation(); _p.ReturnFromBattle(); return; }
            // The crime HUD is drawn even while talking, since the conversation check comes after
            // it.
            if (b.IsCrimeMission) Ui.DrawCrimeMissionHud(b, stripRect, w, h);

            if (_talk != null) { Ui.DrawConversation(w, h, true); return; }
            // Shown only when no talk target is in range, because the talk prompt uses the same
            // spot at 62% of screen height.
            if (b.TownTalkTargetName.Length == 0 && b.AtShutKeepDoor)
            {
                var doorRect = new Rect(w / 2f - 230f, h * 0.62f, 460f, 44f);
                Ui.Board(doorRect, false);
                GUI.Label(new Rect(doorRect.x + 14f, doorRect.y + 11f, doorRect.width - 28f, 24f),
                    "The keep's door is barred to you. Talk to the guards.", _label);
            }
            if (b.TownTalkTargetName.Length > 0)
            {
                // The configured talk key is shown in brackets so the prompt names the key to
                // press.
                string needed = _p.CfgTalk.Value.ToString();
                var promptRect = new Rect(w / 2f - 170f, h * 0.62f, 340f, 44f);
                Ui.Board(promptRect, false);
                GUI.Label(new Rect(promptRect.x + 14f, promptRect.y + 6f, 44f, 32f), "[" + needed + "]", _heading);
                GUI.Label(new Rect(promptRect.x + 62f, promptRect.y + 11f, promptRect.width - 74f, 24f), b.TownTalkPrompt, _label);
            }
        }
    }
}
