using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // The player's instruments of command on the battle screen: the group-order bar, the feed of commands
    // and deaths, the order prompt, the small performance readout, and the layout rectangles they are drawn at.
    // Styles, caches and shared tables stay on the host CampaignUi; this panel reads them through it.
    internal sealed class BattleOrdersPanel
    {
        private readonly CampaignUi Ui;

        internal BattleOrdersPanel(CampaignUi host) { Ui = host; }

        private static UiIcon[] BattleGroupIcons { get { return CampaignUi.BattleGroupIcons; } }
        private static (GroupOrder, UiIcon, string, float, string)[] BattleMovementOrders { get { return CampaignUi.BattleMovementOrders; } }
        private static string[] DeploymentFormationHints { get { return CampaignUi.DeploymentFormationHints; } }
        private static UiIcon[] DeploymentFormationIcons { get { return CampaignUi.DeploymentFormationIcons; } }
        private static string[] DeploymentFormationNames { get { return CampaignUi.DeploymentFormationNames; } }
        private static TabsBannerlord.Core.Battle.DeploymentFormation[] DeploymentFormations { get { return CampaignUi.DeploymentFormations; } }
        private UiScreen Screen { get { return Ui.Screen; } }
        private GUIStyle _battleFeedLabel { get { return Ui._battleFeedLabel; } }
        private Dictionary<string, float> _feedHeights { get { return Ui._feedHeights; } }
        private BannerlordPlugin _p { get { return Ui._p; } }
        private GUIStyle _perfBase { get { return Ui._perfBase; } }
        private float _perfHeight { get { return Ui._perfHeight; } }
        private string _perfShown { get { return Ui._perfShown; } }
        private string _perfSource { get { return Ui._perfSource; } }
        private GUIStyle _perfText { get { return Ui._perfText; } }
        private float _scale { get { return Ui._scale; } }
        private GUIStyle _small { get { return Ui._small; } }

        /// <summary>
        /// The bar is 114 high and ends 10 above the bottom edge, hence 124.
        /// </summary>
        internal static UnityEngine.Rect BattleOrdersRect(BattleSession b, float h) { return new UnityEngine.Rect(10, h - 124f, 1186, 114f); }
        // The armed order's prompt: 30px above the bar's top edge.
        internal static UnityEngine.Rect BattleOrderFeedbackRect(BattleSession b, float h)
        {
            var bar = BattleOrdersRect(b, h);
            // The prompt starts at the bar's left edge and is 640 wide. It sits 30 above the bar:
            // 26 of height plus a 4 gap.
            return new UnityEngine.Rect(bar.x, bar.y - 30f, 640f, 26f);
        }

        // The prompt shows while an order is armed or a rejection is waiting; the test every reader of the
        // point uses, so that pointer and ground agree about the strip above the order bar.
        internal bool BattleOrderFeedbackShown(BattleSession b) { return b.CursorOrderArmed != null || !string.IsNullOrEmpty(b.OrderFeedback); }

        // Is the pointer on any part of the battle screen that is drawn above the world (the timer strip, the
        // bar, the prompt, the feed, the siege rows)? Always yes outside a fight that awaits no choice.
        internal bool BattlePointerOverUi()
        {
            var b = _p.ActiveBattle;
            // Outside the battle HUD, or with no battle, the whole screen counts as panel, so no
            // click reaches the battlefield. The same holds outside the fighting phase and while
            // an entry or stalemate choice is waiting.
            if (Screen != UiScreen.BattleHud || b == null) return true;
            if (b.Phase == BattlePhase.Deploying) return Ui.DeploymentPointerOverUi();
            if (b.Phase != BattlePhase.Fighting || b.EntryChoicePending || b.StalemateChoicePending) return true;
            // The scale is floored at 0.1 so the divisions below can never divide by zero. The
            // pointer's y is flipped because Input counts from the bottom edge while GUI
            // rectangles count from the top.
            var s = Mathf.Max(0.1f, _scale);
            float w = UnityEngine.Screen.width / s, h = UnityEngine.Screen.height / s;
            var point = new UnityEngine.Vector2(Input.mousePosition.x / s, (UnityEngine.Screen.height - Input.mousePosition.y) / s);
            // This strip is centred: 1040 wide, so it spans from 520 left of the middle to 520
            // right of it.
            if (new UnityEngine.Rect(w / 2f - 520, 8, 1040f, 56f).Contains(point)) return true; // the timer strip
            if (BattleOrdersRect(b, h).Contains(point)) return true; // order bar

            // The prompt's strip counts only while the prompt is drawn, so the ground just above
            // the bar stays clickable otherwise.
            if (BattleOrderFeedbackShown(b) && BattleOrderFeedbackRect(b, h).Contains(point)) return true; // order prompt
            var f = BattleFeedRect(b, w, h); if (f.Contains(point)) return true; // feed
            if (b.IsSiegeBattle && new UnityEngine.Rect(10, 80, 460f, 48f).Contains(point)) return true; // wall toggles
            // In a developer siege, the answer is whatever this row test gives, so the check must
            // stay last.
            if (_p.IsDeveloperSiege) return new UnityEngine.Rect(10, 130, 236f, 36f).Contains(point); // skip-to-arrival row
            return false;
        }

        // Height for one feed line: measured once per distinct string, then served from a table. CalcHeight
        // pushes the text through the engine's font wrapping, which costs far too much to repeat for every
        // line every frame.
        internal float FeedLineHeight(string line)
        {
            // Without the label style there is nothing to measure with, so the tallest allowed
            // height stands in and nothing is cached.
            if (_battleFeedLabel == null) return 42f;
            if (_feedHeights.TryGetValue(line, out var known)) return known;
            // The table is emptied whole once it holds more than 64 strings. This keeps memory
            // bounded as the feed text keeps changing, at the cost of re-measuring lines still on
            // screen.
            if (_feedHeights.Count > 64) _feedHeights.Clear();
            // 336 is the wrap width the text pass uses inside the 360-wide feed. Heights are
            // clamped to 20–42, and 42 is also the fallback above, used before the style exists.
            return _feedHeights[line] = Mathf.Clamp(_battleFeedLabel.CalcHeight(new UnityEngine.GUIContent(line), 336f), 20f, 42f);
        }

        // The feed the panel will draw: the newest lines, three while fighting and two in the results,
        // measured at the label width the text pass uses.
        internal UnityEngine.Rect BattleFeedRect(BattleSession battle, float w, float h)
        {
            var shown = battle.Phase == BattlePhase.Results ? 2 : 3;
            // Math.Max keeps the skip count at zero when the feed holds fewer lines than are
            // shown.
            var lines = battle.Feed.Skip(Math.Max(0, battle.Feed.Count - shown)).ToList();
            if (lines.Count == 0) return new UnityEngine.Rect(0f, 0f, 0f, 0f);
            // The height is 46 of frame plus each line plus a 6 gap between lines. For example,
            // three 20-high lines give 46 + 60 + 12 = 118.
            var html = 46f + lines.Sum(line => FeedLineHeight(line)) + 6 * (lines.Count - 1);
            return new UnityEngine.Rect(w - 376, h - html - 16, 360f, html);
        }

        internal void DrawBattleOrders(BattleSession b, float w, float h)
        {
            var bar = BattleOrdersRect(b, h);
            var orders = b.Orders;
            var targets = orders.TargetGroups();
            var retreatAll = "1–6 select groups · 0 all · " + _p.CfgRetreatAll.Value + ": retreat all · " + _p.CfgSlowMotion.Value
                + ": slow motion · possess any allied soldier with the normal TABS control (it rejoins its group's order when you leave it)";
            Ui.Board(bar, true);
            float x = bar.x + 10f, y = bar.y + 8f, bh = 30f;

            // Row one: hotkey 0 selects every group on the field; the six buttons after it are one
            // hotkey's worth each.
            bool anyOnField = OrderSystem.Groups.Any(g => orders.CountIn(g) > 0);
            // Groups with no troops are ignored, so "all selected" means every group that is
            // present is selected.
            bool allSelected = anyOnField && OrderSystem.Groups.All(g => orders.CountIn(g) == 0 || orders.Selected.Contains(g));
            if (Ui.IconButton(new UnityEngine.Rect(x, y, 92f, bh), UiIcon.Party, "0 · All", "Select every group. [0]\n" + retreatAll, anyOnField, allSelected))
                orders.SelectAll();
            for (int i = 0; i < OrderSystem.Groups.Length; i++)
            {
                var group = OrderSystem.Groups[i];
                int count = orders.CountIn(group);
                var formation = orders.FormationOf(group);
                // Empty groups capitalise their name's first letter, which needs a non-empty group
                // name.
                var label = count != 0
                    ? i + 1 + ": select " + group + " (" + count + " troops). Order: " + orders.OrderSummaryOf(group)
                        + (formation != null ? "; formation: " + OrderSystem.FormationName(formation.Value) : "")
                        + (orders.RangedIn(group) > 0 ? "; fire: " + FireLabel(orders.FireOf(group), orders.FocusOf(group)) : "") + "."
                    : char.ToUpperInvariant(group[0]) + group.Substring(1) + ": none on the field.";
                // Button i sits in slot i+1 after the "All" button. Each slot is 96 apart for a
                // 92-wide button, which leaves a 4-pixel gap.
                if (Ui.IconButton(new UnityEngine.Rect(x + 96 + i * 96, y, 92f, bh), BattleGroupIcons[i], i + 1 + " · " + count, label, count > 0, count > 0 && orders.Selected.Contains(group)))
                    orders.ToggleGroup(group);
            }
            // Re-formation: only the deployment plan's shapes qualify, applied to every group being ordered.
            var shapeX = x + 7 * 96 + 12f;
            var shape = orders.CommonFormation();
            for (int i = 0; i < DeploymentFormations.Length; i++)
                if (Ui.IconButton(new UnityEngine.Rect(shapeX + i * 36, y, 34f, bh), DeploymentFormationIcons[i], "",
                    DeploymentFormationNames[i] + ": " + DeploymentFormationHints[i] + "\nThe group forms up at its destination (or on the spot, if it was attacking) and keeps the shape while it holds, moves or follows.",
                    targets.Count > 0, shape == DeploymentFormations[i]))
                    b.CommandFormation(DeploymentFormations[i]);
            // Each shape button takes 36 pixels, and the selection label begins 8 pixels after the
            // last one.
            var selX = shapeX + DeploymentFormations.Length * 36 + 8f;
            UnityEngine.GUI.Label(new UnityEngine.Rect(selX, y + 5f, bar.xMax - selX - 10f, 22f),
                new UnityEngine.GUIContent(!anyOnField ? "No owned troops on the field" : orders.Selected.Count == 0 ? "To every group" : "To " + string.Join(", ", targets),
                    "Orders go to the selected groups, or to all of them if none is selected.\n" + retreatAll), _battleFeedLabel);

            y = bar.y + 42f;
            var simple = orders.CommonOrder();
            bool followable = b.FollowLeader() != null;
            foreach (var (order, icon, hotkey, buttonWidth, tip) in BattleMovementOrders)
            {
                var r = new UnityEngine.Rect(x, y, buttonWidth, 30f);
                x += buttonWidth + 4f;
                // An order is usable only with at least one target group.
                bool commandable = targets.Count > 0 && // Follow needs the hero on the field.
                    (order != GroupOrder.Follow || followable);
                var line = tip + (order == GroupOrder.Follow && !followable ? "\nYour hero is not on the field." : "");
                if (Ui.IconButton(r, icon, hotkey + " · " + OrderSystem.OrderName(order), line, commandable, order == b.CursorOrderArmed || simple == order))
                    if (order == GroupOrder.Move || order == GroupOrder.Face) b.ArmCursorOrder(order); else b.CommandOrder(order);
            }

            x = bar.x + 10f; y = bar.y + 76f;
            var description = CampaignUi.AppliesTo(targets);
            var formationX = Ui.DrawFireButtons(b, x, y, targets, description);
            // Only a defending side in a siege gets the wall toggles here. Everyone else sees the
            // hotkey hint in that space.
            if (b.IsSiegeBattle && b.Plan.PlayerSide == BattleSide.Defender) Ui.DrawSiegeToggles(b, formationX + 16f, y, targets, description);
            else UnityEngine.GUI.Label(new UnityEngine.Rect(formationX + 16f, y + 5f, bar.xMax - formationX - 26f, 22f), new UnityEngine.GUIContent(retreatAll, retreatAll), _battleFeedLabel);
        }

        // The prompt for the armed order's destination, or the reason the last point was rejected.
        internal void DrawBattleOrderFeedback(BattleSession b, float h)
        {
            if (!BattleOrderFeedbackShown(b)) return;
            var line = BattleOrderFeedbackRect(b, h);
            Ui.Board(line, false);
            // A rejected point's reason outranks the waiting prompt.
            var message = !string.IsNullOrEmpty(b.OrderFeedback) ? b.OrderFeedback
                : "Click the ground to " + (b.CursorOrderArmed == GroupOrder.Face ? "face" : "move") + " there · right-click or Escape cancels";
            UnityEngine.GUI.Label(new UnityEngine.Rect(line.x + 12, line.y + 2f, line.width - 24f, line.height - 4f), message, _battleFeedLabel);
        }

        // The overlay as the GUI layer reads it: the shared style and wrap width, then the cached text,
        // rebuilt only when it, the style or the stats change. Result is measured once with its box.
        internal string PerfOverlayText()
        {
            // When the shared small style changes, the derived style is rebuilt and the source is
            // forgotten, so the text is measured again with the new font.
            if (_perfBase != _small) { Ui._perfBase = _small; Ui._perfText = new UnityEngine.GUIStyle(_small) { wordWrap = true, fontSize = 12 }; Ui._perfSource = null; }
            var raw = BattlePerf.OverlayText;
            // This is a reference comparison, which is cheaper than comparing text. The cached
            // text is reused only while the stats hand back the same string instance and a text
            // has already been built.
            if ((object)raw == _perfSource && _perfShown.Length > 0) return _perfShown;
            Ui._perfSource = raw;
            var body = string.IsNullOrEmpty(raw) ? (BattlePerf.Active ? "Measuring…" : "The performance overlay measures battles while they are being fought.") : raw;
            Ui._perfShown = body + "\n" + _p.CfgPerfOverlay.Value + " hides this. The same report goes to BepInEx\\LogOutput.log every 20 s.";
            // The extra 20 is the 10 of padding above and below that DrawPerfOverlay subtracts
            // again for the label.
            Ui._perfHeight = _perfText.CalcHeight(new UnityEngine.GUIContent(_perfShown), 536f) + 20;
            return _perfShown;
        }

        /// <summary>
        /// The height is the one last measured in PerfOverlayText, so that method must run first in
        /// the frame.
        /// </summary>
        internal UnityEngine.Rect PerfOverlayRect(float w, string text) { return new UnityEngine.Rect(w - 560 - 10, 74f, 560, _perfHeight); }

        internal void DrawPerfOverlay(float w, string text)
        {
            var box = PerfOverlayRect(w, text);
            Ui.Board(box, false);
            UnityEngine.GUI.Label(new UnityEngine.Rect(box.x + 12, box.y + 10f, 536, box.height - 20f), text, _perfText);
        }

        internal static string FireLabel(FireOrder fire, string focus)
        {
            switch (fire)
            {
                case FireOrder.Focus: return "focus " + focus;
                case FireOrder.HoldFire: return "hold fire";
                // Any fire order other than Focus and HoldFire reads as "at will".
                default: return "at will";
            }
        }
    }
}
