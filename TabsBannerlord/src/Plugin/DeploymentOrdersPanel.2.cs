/*
 * Draws the deployment starting-order row, the fire-order buttons and the siege route toggles for
 * selected troop groups. Each method reads the current state from the BattleSession and its
 * OrderSystem, sends clicks back to the session, and returns the right edge of what it drew so
 * controls can be chained along one row. AppliesTo builds the tooltip suffix that the fire and
 * siege methods add to every button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Audio = TabsBannerlord.Core.Audio;
using Battle = TabsBannerlord.Core.Battle;
using C = TabsBannerlord.Core.Campaign;
using Content = TabsBannerlord.Core.Content;
using Math = System.Math;
using S = TabsBannerlord.Core.State;
using TabsBannerlord.Core.Common;
using LandfallBattle = Landfall.TABS.Battle.Battle;
using Placement = Landfall.TABS.UnitPlacement;
using TabsCamera = Landfall.TABS.SandboxPlacementCamera;
using TimeService = Landfall.TABS.Service.TimeService;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TabsBannerlord.Plugin;

internal sealed class DeploymentOrdersPanel
{
    private readonly CampaignUi Ui;
    internal DeploymentOrdersPanel(CampaignUi host) { Ui = host; }
    private static (SiegeRoutes Route, UiIcon Icon, string Name, float Width, string Description)[] BattleSiegeRoutes => CampaignUi.BattleSiegeRoutes;
    private static (GroupOrder Order, UiIcon Icon, string Key, float Width, string Description)[] DeploymentQueueOrders => CampaignUi.DeploymentQueueOrders;

    /// <summary>
    /// With nothing selected, the summary is empty and no order shows as selected. Move is
    /// highlighted while targeting is armed, and clicking it arms targeting instead of queuing an
    /// order. The other orders are highlighted when the queued summary equals the order's name.
    /// Follow also needs the hero on the field. The trailing 4px gap is removed from the returned
    /// edge.
    /// </summary>
    internal float DrawDeploymentQueue(BattleSession battle, float x, float y, int selectedCount)
    {
        string queued = selectedCount > 0 ? battle.DeploymentOrderSummary : "";
        bool heroOnField = battle.FollowLeader() != null;
        foreach (var entry in DeploymentQueueOrders) {
            bool enabled = selectedCount > 0 && (entry.Order != GroupOrder.Follow || heroOnField);
            bool selected = (entry.Order == GroupOrder.Move && battle.DeploymentMoveTargeting)
                || queued == OrderSystem.OrderName(entry.Order);
            string tip = "Starting order · " + entry.Description + " [" + entry.Key + "]" +
                (entry.Order == GroupOrder.Follow && !heroOnField ? "\nYour hero is not on the field." : "");
            var slot = new Rect(x, y, entry.Width, 30f);
            x += entry.Width + 4f;
            if (Ui.IconButton(slot, entry.Icon, OrderSystem.OrderName(entry.Order), tip, enabled, selected))
                if (entry.Order == GroupOrder.Move) battle.ArmDeploymentMove();
                else battle.QueueDeploymentOrder(entry.Order);
        }
        return x - 4f;
    }

    /// <summary>
    /// A fire order is offered only if at least one group has ranged troops. shared is the fire
    /// order the groups have in common, and it stays null when none of them shoot. The Focus label
    /// names the first group's target only when all groups share Focus, and Focus also needs an
    /// enemy group on the field. The returned edge, x + 432, is the Focus button's right edge (272
    /// + 160).
    /// </summary>
    internal float DrawFireButtons(BattleSession battle, float x, float y, List<string> groups, string applies)
    {
        OrderSystem o = battle.Orders;
        bool any = groups.Any(g => o.RangedIn(g) > 0);
        FireOrder? shared = any ? o.CommonFire(groups) : null;
        string focusTarget = shared == FireOrder.Focus && groups.Count > 0 ? o.FocusOf(groups[0]) : null;
        string applyTip = applies + (any ? "" : "\nNone of these troops shoot.");
        Ui.SectionLabel(new Rect(x, y + 7, 50, 16f), "Fire");
        if (Ui.IconButton(new Rect(x + 52, y, 100, 30f), UiIcon.Sword, "At will",
            "Fire at will: ranged troops pick their own targets." + applyTip, any, shared == FireOrder.AtWill))
            battle.CommandFire(FireOrder.AtWill, groups);
        if (Ui.IconButton(new Rect(x + 156, y, 112, 30f), UiIcon.Stop, "Hold fire",
            "Hold fire: no shooting until you say so. They'll still fight anyone who gets within arm's reach." + applyTip, any, shared == FireOrder.HoldFire))
            battle.CommandFire(FireOrder.HoldFire, groups);
        if (Ui.IconButton(new Rect(x + 272, y, 160, 30f), UiIcon.Center,
            focusTarget != null ? "Focus: " + focusTarget : "Focus",
            "Focus fire: shoot the chosen enemy group whenever it's in range, anyone else when it isn't. Click again for the next group." + applyTip,
            any && battle.EnemyGroupsOnField().Count > 0, shared == FireOrder.Focus))
            battle.CommandFire(FireOrder.Focus, groups);
        return x + 432;
    }

    /// <summary>
    /// Each route button is highlighted while the route is allowed for the groups. All buttons are
    /// disabled when no group is selected. The returned edge drops the final 4px gap.
    /// </summary>
    internal float DrawSiegeToggles(BattleSession battle, float x, float y, List<string> groups, string applies)
    {
        OrderSystem o = battle.Orders;
        Ui.SectionLabel(new Rect(x, y + 7, 66, 16f), "Siege");
        x += 68f;
        foreach (var route in BattleSiegeRoutes) {
            bool allowed = o.RouteAllowed(route.Route, groups);
            var r = new Rect(x, y, route.Width, 30f);
            x += route.Width + 4f;
            if (Ui.IconButton(r, route.Icon, route.Name,
                route.Description + "\n" + (allowed ? "In use: click to make these groups ignore it."
                    : "Ignored: click to let these groups use it again.") + applies +
                "\nOnly troops on Attack or Charge; the rest of the siege goes on without them.",
                groups.Count > 0, allowed))
                battle.ToggleSiegeRoute(route.Route, groups);
        }
        return x - 4f;
    }

    /// <summary>
    /// For groups ["A", "B"] this gives "\nApplies to: A, B.", and for an empty list it gives
    /// "\nApplies to: no troops.".
    /// </summary>
    internal static string AppliesTo(List<string> groups) =>
        "\nApplies to: " + (groups.Count == 0 ? "no troops" : string.Join(", ", groups)) + ".";
}
