/*
 * Draws the HUD for the deployment phase of a battle: troop badges placed over their units, the
 * dotted gold boundary and placement preview in screen space, a header bar, a feedback strip, and
 * the command panel for selection, layouts, rotation, reset, queued orders, fire and siege
 * toggles. Every position is in UI units, which are screen pixels divided by the UI scale.
 * DeploymentPointerOverUi rebuilds the same static rects and badge placement as the drawing code,
 * so input handling can tell whether the pointer is over this UI rather than the battlefield.
 * Button presses call BattleSession methods directly, and the panel keeps no state of its own.
 */
using System;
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
    internal sealed class BattleDeploymentPanel
    {
        readonly CampaignUi Ui;
        internal BattleDeploymentPanel(CampaignUi host) => Ui = host;

        Campaign C => Ui.C;
        static UiIcon[] DeploymentGroupIcons => CampaignUi.DeploymentGroupIcons;

        UiScreen Screen => Ui.Screen;

        GUIStyle _battleFeedLabel => Ui._battleFeedLabel;

        BannerlordPlugin _p => Ui._p;

        float _scale => Ui._scale;

        GUIStyle _stripLabel => Ui._stripLabel;

        GUIStyle _stripLabelBase => Ui._stripLabelBase;
        /// <summary>
        /// Header bar: 640 units wide, centred, 12 units from the top.
        /// </summary>
        internal static Rect DeploymentHeaderRect(float w) => new Rect(w / 2f - 320f, 12f, 640f, 46f);

        /// <summary>
        /// Feedback strip: 860 units wide, centred, just below the header (12 + 46 + 4 gap).
        /// </summary>
        internal static Rect DeploymentFeedbackRect(float w) => new Rect(w / 2f - 430f, 62f, 860f, 26f);

        /// <summary>
        /// Siege toggles are offered only when the player attacks in a siege battle.
        /// </summary>
        internal static bool DeploymentSiegeOrders(BattleSession battle) =>
            battle.IsSiegeBattle && battle.Plan.PlayerSide == BattleSide.Attacker;

        /// <summary>
        /// Command panel: 1260 units wide, centred, ending 10 units above the bottom edge.
        /// </summary>
        internal static Rect DeploymentPanelRect(BattleSession battle, float w, float h) =>
            new Rect(w / 2f - 630f, h - 124f, 1260f, 114f);

        /// <summary>
        /// Returns true only on the battle HUD while deploying, and only when the pointer is over
        /// the header, the feedback strip, the panel or a visible troop badge.
        /// </summary>
        internal bool DeploymentPointerOverUi()
        {
            BattleSession battle = _p.ActiveBattle;
            if (Screen != UiScreen.BattleHud || battle == null || battle.Phase != BattlePhase.Deploying)
                return false;

            // The scale has a floor of 0.1 so the divisions stay finite. Input.mousePosition
            // counts y from the bottom but GUI counts from the top, so y is flipped before
            // scaling.
            float scale = Mathf.Max(0.1f, _scale), w = UnityEngine.Screen.width / scale, h = UnityEngine.Screen.height / scale;
            Vector2 pointer = new Vector2(Input.mousePosition.x / scale,
                (UnityEngine.Screen.height - Input.mousePosition.y) / scale);
            if (DeploymentHeaderRect(w).Contains(pointer) ||
                DeploymentFeedbackRect(w).Contains(pointer) ||
                DeploymentPanelRect(battle, w, h).Contains(pointer))
                return true;

            // With no camera no badge can be placed, so only the fixed bars count.
            Camera camera = Camera.main;
            if (camera == null)
                return false;
            foreach (var troop in battle.DeployableTroops) {
                Rect badge;
                if (DeploymentBadge(battle, troop, camera, w, h, out badge) && badge.Contains(pointer))
                    return true;
            }
            return false;
        }

        internal void DrawBattleDeployment(BattleSession battle, float w, float h)
        {
            // The troops are copied into a list once, because the method enumerates them several
            // times.
            var troops = battle.DeployableTroops.ToList();
            var header = DeploymentHeaderRect(w);
            var panel = DeploymentPanelRect(battle, w, h);

            // World overlays and badges need a camera; without one the header, strip and panel are
            // still drawn.
            var camera = Camera.main;
            if (camera != null) {
                DrawDeploymentBoundary(battle, camera, w, h);
                DrawDeploymentPreview(battle, camera, w, h);
                foreach (var troop in troops) {
                    Rect badge;
                    if (!DeploymentBadge(battle, troop, camera, w, h, out badge))
                        continue;

                    bool selected = battle.DeploymentSelection.Contains(troop.Id);
                    string unitName = C?.UnitDef(troop.UnitId)?.Name ?? troop.UnitId;
                    var queuedOrder = battle.GetDeploymentQueuedOrder(troop.Id);
                    string tip = (troop.IsHero ? "Hero · " : "") + unitName +
                                 "\nClick to select; Shift-click to add or remove." +
                                 (queuedOrder.HasValue
                                     ? "\nAt battle start: " + OrderSystem.OrderName(queuedOrder.Value)
                                     : "");
                    if (Ui.IconButton(badge, troop.IsHero ? UiIcon.Hero : Ui.UnitIcon(troop.UnitId), "",
                            tip, true, selected)) {
                        // Shift held during the click adds or removes this troop instead of
                        // replacing the selection.
                        battle.SelectDeploymentUnit(troop.Id, additive: Event.current.shift);
                    }
                    if (selected)
                        Ui.Outline(new Rect(badge.x - 2, badge.y - 2, badge.width + 4, badge.height + 4), Ui.Brass, 1f);
                }
            }

            int selectedCount = troops.Count(t => battle.DeploymentSelection.Contains(t.Id));

            Ui.Board(header); // command bar at the top edge
            Ui.Icon(new Rect(header.x + 12, header.y + 10, 26, 26),
                battle.IsSiegeBattle ? UiIcon.Siege : UiIcon.Battle);
            Ui.Title(new Rect(header.x + 48, header.y + 9, 150, 28), "Deployment");
            Ui.IconValue(new Rect(header.x + 206, header.y + 10, 168, 26), UiIcon.Party,
                troops.Count + " on the field", "Your opening force. Reserves come on during the battle.");
            Ui.IconValue(new Rect(header.x + 380, header.y + 10, 124, 26), UiIcon.Check,
                selectedCount + " selected", "The selected troops move and rotate together.", selectedCount > 0 ? Ui.Brass : Ui.Muted);
            if (battle.QueuedDeploymentOrderCount > 0)
                Ui.IconValue(new Rect(header.x + 506, header.y + 10, 88, 26), UiIcon.Clock,
                    battle.QueuedDeploymentOrderCount.ToString(),
                    "Troops with an order waiting for Begin battle. " + battle.DeploymentOrderSummary);
            Ui.Icon(new Rect(header.xMax - 38, header.y + 11, 24, 24), UiIcon.Help, tint: Ui.Muted,
                tooltip: "Click a troop or its badge to select it; Shift adds or removes.\n" +
                         "1–6 select a formation; 0 selects all. Shift adds another formation.\n" +
                         "Pick a layout from the formation symbols. Frontage sets men per rank, spacing the gaps.\n" +
                         "A formation that won't fit slides inward as a whole. Obstacles still block it.\n" +
                         "Layouts only set where troops start and which way they face. Once the fighting starts it's TABS AI and your orders.\n" +
                         "Right-click inside the gold boundary to place them.\n" +
                         "F1 Hold, F2 Attack, F3 Move, F4 Retreat, F5 Charge, F8 Follow: queue orders for the selection. Nobody moves until Begin battle.\n" +
                         "Fire and siege orders apply to each selected troop's whole group (all groups if nothing's selected) and carry into battle.\n" +
                         "Point at ground and press F3, or click F3 Move then click the ground. Escape/right-click cancels targeting.\n" +
                         "Move targets can be outside your starting area. Reserves keep their usual orders.\n" +
                         "Q / E rotate the selection. Reset restores the opening formation.\n" +
                         "WASD moves the camera; the wheel zooms.\n" +
                         "Enter starts the battle. Only the opening force can be placed; reserves come later." +
                         (battle.IsSiegeBattle
                             ? "\nSiege: attackers deploy on or behind the engine line, out of the engine lanes. Troops on Attack crew the ram and towers, climb ladders and storm breaches; archers hold a firing line.\n" +
                               "Siege orders shut a group out of an engine or way in, so it uses the others. A group with no way left waits in reserve.\n" +
                               "Defenders man the walls, ladder tops and gate by themselves. Hold, Move and Retreat always win."
                             : ""));
            var status = DeploymentFeedbackRect(w);
            Ui.Board(status);
            string feedback = string.IsNullOrEmpty(battle.DeploymentFeedback)
                ? "Right-click to position · F1–F5, F8 queue starting orders · Q / E rotate · Enter begins"
                // Deployment error text wins over the persistent hint.
                : battle.DeploymentFeedback;
            // Same centred style as in-battle feedback.
            if (_stripLabelBase != _battleFeedLabel) {
                // The base style reference is stored so the centred copy is rebuilt only when the
                // battle feed style object changes, not on every frame.
                Ui._stripLabelBase = _battleFeedLabel;
                Ui._stripLabel = new GUIStyle(_battleFeedLabel) { alignment = TextAnchor.MiddleCenter };
            }
            GUI.Label(new Rect(status.x + 12, status.y + 2, status.width - 24, status.height - 4),
                new GUIContent(feedback, "Click a troop or its badge to select it; Shift adds or removes.\n" +
                    "1–6 select a formation; 0 selects all. Shift adds another formation.\n" +
                    "Pick a layout from the formation symbols. Frontage sets men per rank, spacing the gaps.\n" +
                    "A formation that won't fit slides inward as a whole. Obstacles still block it.\n" +
                    "Layouts only set where troops start and which way they face. Once the fighting starts it's TABS AI and your orders.\n" +
                    "Right-click inside the gold boundary to place them.\n" +
                    "F1 Hold, F2 Attack, F3 Move, F4 Retreat, F5 Charge, F8 Follow: queue orders for the selection. Nobody moves until Begin battle.\n" +
                    "Fire and siege orders apply to each selected troop's whole group (all groups if nothing's selected) and carry into battle.\n" +
                    "Point at ground and press F3, or click F3 Move then click the ground. Escape/right-click cancels targeting.\n" +
                    "Move targets can be outside your starting area. Reserves keep their usual orders.\n" +
                    "Q / E rotate the selection. Reset restores the opening formation.\n" +
                    "WASD moves the camera; the wheel zooms.\n" +
                    "Enter starts the battle. Only the opening force can be placed; reserves come later."),
                _stripLabel);

            // Commands read top to bottom: who you're issuing them to, how they stand, with what, then what kind of fight.
            Ui.Board(panel);
            float x = panel.x + 12, row = panel.y + 8;
            // allSelected is false for an empty force, so the button is not shown as active when
            // there is nothing to select.
            bool allSelected = troops.Count > 0 && troops.All(t => battle.DeploymentSelection.Contains(t.Id));
            if (Ui.IconButton(new Rect(x, row, 92, 30), UiIcon.Party, "0 · All",
                "Select every troop in your opening force. [0]", troops.Count > 0, allSelected))
                battle.SelectAllDeployment();
            // Group g gets a button 96 units apart after the All button, shows number key g + 1,
            // and uses DeploymentGroupIcons[g], so that array must be at least as long as
            // OrderSystem.Groups.
            for (int g = 0; g < OrderSystem.Groups.Length; g++) {
                string group = OrderSystem.Groups[g];
                var members = troops.Where(t => t.Group == group).ToList();
                bool groupSelected = members.Count > 0 && members.All(t => battle.DeploymentSelection.Contains(t.Id));
                // The first letter is capitalised with Substring, which needs every group name to
                // be non-empty.
                string title = group.Substring(0, 1).ToUpperInvariant() + group.Substring(1) + ": " +
                               members.Count + " troops. [" + (g + 1) + "]\nShift-click adds this formation.";
                if (Ui.IconButton(new Rect(x + 96 + g * 96, row, 92, 30), DeploymentGroupIcons[g],
                    (g + 1) + " · " + members.Count, title, members.Count > 0, groupSelected))
                    battle.SelectDeploymentGroup(group, additive: Event.current.shift);
            }
            // The formation controls start after seven 96-unit columns (All plus the group
            // buttons) and a 12-unit gap.
            Ui.DrawDeploymentFormations(battle, x + 96 * 7 + 12, row, selectedCount);
            row += 34;
            if (Ui.IconButton(new Rect(x, row, 64, 30), UiIcon.Back, "Q",
                "Turn the selection 15 degrees left. [Q]", selectedCount > 0))
                battle.RotateDeployment(-15f);
            if (Ui.IconButton(new Rect(x + 68, row, 60, 30), UiIcon.Play, "E",
                "Turn the selection 15 degrees right. [E]", selectedCount > 0))
                battle.RotateDeployment(15f);
            if (Ui.IconButton(new Rect(x + 132, row, 88, 30), UiIcon.Tactics, "Reset",
                "Back to the opening positions and facing. Clears queued orders.", troops.Count > 0))
                battle.ResetDeployment();
            Ui.DrawDeploymentQueue(battle, x + 232, row, selectedCount);
            // Cancel is disabled only in a developer siege that cannot end yet. The method returns
            // right after ReturnFromBattle so nothing more is drawn for the battle being left.
            if (Ui.IconButton(new Rect(panel.xMax - 256, row, 98, 30), UiIcon.Back, "Cancel",
                _p.IsPractice ? "End the practice and go back to your campaign. [F9]"
                              : _p.IsDeveloperSiege ? "End this test and return to the developer tools. [F9]"
                              : "Back to the encounter without fighting.",
                !_p.IsDeveloperSiege || _p.CanEndDeveloperSiege)) { _p.ReturnFromBattle(); return; }
            // The button only requests the start; BattleSession decides when the battle actually
            // begins.
            if (Ui.IconButton(new Rect(panel.xMax - 152, row, 140, 30), UiIcon.Sword, "Begin battle",
                "Start the battle with these positions. [Enter]", true, true))
                battle.RequestBattleStart();

            // Fire command: only meaningful when a group contains archers, but always shown so it's discoverable.
            row = panel.y + 76;
            var appliesTo = battle.DeploymentOrderGroups();
            string scope = CampaignUi.AppliesTo(appliesTo) +
                " (The groups of the selected troops, or every group when nothing is selected; carried into the battle.)";
            // The value DrawFireButtons returns, plus 16, is used as the x position of the siege
            // toggles on the same row.
            float fireW = Ui.DrawFireButtons(battle, x, row, appliesTo, scope);
            if (DeploymentSiegeOrders(battle))
                Ui.DrawSiegeToggles(battle, fireW + 16, row, appliesTo, scope);
        }

    /// <summary>
    /// Places a 30×30 badge centred over the point 2.5 units above the troop's unit, with its
    /// bottom edge at that point. It returns false when the unit is missing or behind the camera,
    /// when the badge comes within 2 units of the screen edge, or when it overlaps any of the three
    /// bars. The hover test and the drawing code therefore hide the same badges.
    /// </summary>
    internal bool DeploymentBadge(BattleSession battle, Combatant troop, Camera camera, float w, float h, out Rect badge)
    {
        badge = default(Rect);
        var unit = battle.UnitOf(troop.Id);
        Vector2 p;
        if (unit == null || !DeploymentProject(camera, TabsAdapter.Position(unit) + Vector3.up * 2.5f, out p))
            return false;
        badge = new Rect(p.x - 15, p.y - 30, 30, 30);
        return badge.x >= 2 && badge.y >= 2 && badge.xMax <= w - 2 && badge.yMax <= h - 2 &&
               !badge.Overlaps(DeploymentHeaderRect(w)) && !badge.Overlaps(DeploymentFeedbackRect(w)) &&
               !badge.Overlaps(DeploymentPanelRect(battle, w, h));
    }

    /// <summary>
    /// WorldToScreenPoint gives pixels with y measured from the bottom; these are converted to
    /// top-down UI units. A point counts only if it lies beyond the near clip plane, which rejects
    /// points behind the camera, and if its coordinates are finite.
    /// </summary>
    internal bool DeploymentProject(Camera camera, Vector3 position, out Vector2 point)
    {
        var screen = camera.WorldToScreenPoint(position);
        point = new Vector2(screen.x / _scale, (UnityEngine.Screen.height - screen.y) / _scale);
        return screen.z > camera.nearClipPlane && !float.IsNaN(point.x) && !float.IsNaN(point.y) &&
               !float.IsInfinity(point.x) && !float.IsInfinity(point.y);
    }

    /// <summary>
    /// Marks each previewed placement with a small outlined box and centre dot, green when the
    /// preview is valid and red when not. Points within 8 units of the screen edge are skipped.
    /// </summary>
    internal void DrawDeploymentPreview(BattleSession battle, Camera camera, float w, float h)
    {
        var preview = battle.DeploymentPreview;
        if (preview == null || preview.Count == 0) return;
        Color color = battle.DeploymentPreviewValid
            ? new Color(0.53f, 0.90f, 0.63f, 0.95f)
            : new Color(1f, 0.38f, 0.28f, 0.95f);
        foreach (var value in preview.Values) {
            Vector2 point;
            if (!DeploymentProject(camera, value + Vector3.up * 0.2f, out point) ||
                point.x < 8 || point.y < 8 || point.x > w - 8 || point.y > h - 8)
                continue;
            Ui.Outline(new Rect(point.x - 7, point.y - 5, 14, 10), color, 2f);
            Ui.Fill(new Rect(point.x - 1, point.y - 1, 2, 2), color);
        }
    }

    /// <summary>
    /// Draws the boundary as a closed dotted loop; (i + 1) % Count joins the last point back to the
    /// first. It draws only during Repaint events, and each edge is clipped to the screen before
    /// dots are placed.
    /// </summary>
    internal void DrawDeploymentBoundary(BattleSession battle, Camera camera, float w, float h)
    {
        var loop = battle.DeploymentBoundary;
        if (loop == null || loop.Count < 2 || Event.current.type != EventType.Repaint) return;
        Rect screen = new Rect(2, 2, w - 4, h - 4);
        for (int i = 0; i < loop.Count; i++) {
            Vector2 from, to;
            if (!DeploymentProject(camera, loop[i] + Vector3.up * 0.2f, out from) ||
                !DeploymentProject(camera, loop[(i + 1) % loop.Count] + Vector3.up * 0.2f, out to) ||
                !ClipDeploymentLine(screen, ref from, ref to))
                continue;

            float length = Vector2.Distance(from, to);
            // Edges under one unit long are skipped, which also keeps step / length from dividing
            // by zero.
            if (length < 1f) continue;
            // Dots are 3 units square and 8 units apart; for example, a 20-unit edge gets dots at
            // 0, 8 and 16.
            for (float step = 0; step <= length; step += 8f) {
                Vector2 point = Vector2.Lerp(from, to, step / length);
                Ui.Fill(new Rect(point.x - 1.5f, point.y - 1.5f, 3, 3), Ui.Brass);
            }
        }
    }

    /// <summary>
    /// Clips the segment to bounds with the parametric method: start and end bound t along from→to,
    /// and each edge test narrows that interval. It returns false when nothing is left inside. For
    /// example, with bounds x 0 to 100, from.x -50 and to.x 50, the left edge gives start 0.5, so
    /// from.x becomes 0.
    /// </summary>
    internal static bool ClipDeploymentLine(Rect bounds, ref Vector2 from, ref Vector2 to)
    {
        Vector2 delta = to - from;
        float start = 0, end = 1;
        if (!ClipDeploymentEdge(-delta.x, from.x - bounds.xMin, ref start, ref end) ||
            !ClipDeploymentEdge(delta.x, bounds.xMax - from.x, ref start, ref end) ||
            !ClipDeploymentEdge(-delta.y, from.y - bounds.yMin, ref start, ref end) ||
            !ClipDeploymentEdge(delta.y, bounds.yMax - from.y, ref start, ref end))
            return false;

        // The clipped end is computed before from is moved, because both results are measured from
        // the original from.
        Vector2 clippedEnd = from + end * delta;
        from += start * delta;
        to = clippedEnd;
        return true;
    }

    /// <summary>
    /// Tests one edge. A direction near zero means the segment runs parallel to the edge, so it
    /// survives only if offset is not negative. A negative direction means the segment enters the
    /// bounds across this edge, so the crossing raises start; a positive direction means it leaves,
    /// so the crossing lowers end.
    /// </summary>
    internal static bool ClipDeploymentEdge(float direction, float offset, ref float start, ref float end)
    {
        if (Math.Abs(direction) < 0.0001f)
            return offset >= 0;

        float crossing = offset / direction;
        if (direction < 0)
            start = Math.Max(start, crossing);
        else
            end = Math.Min(end, crossing);
        return start <= end;
    }
    }
}
