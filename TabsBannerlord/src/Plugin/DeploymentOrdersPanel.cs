using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
	/// <summary>
	/// The deployment, fire and siege rows of the command bar. Every helper
	/// stays an instance method on <see cref="CampaignUi"/>; this class holds
	/// that instance rather than owning state of its own.
	/// </summary>
	internal sealed class DeploymentOrdersPanel
	{
		private readonly CampaignUi Ui;

		internal DeploymentOrdersPanel(CampaignUi host)
		{
			Ui = host;
		}

		private static (SiegeRoutes Route, UiIcon Icon, string Keys, float Width, string Blurb)[] BattleSiegeRoutes
			=> CampaignUi.BattleSiegeRoutes;

		private static (GroupOrder Order, UiIcon Icon, string Keys, float Width, string Blurb)[] DeploymentQueueOrders
			=> CampaignUi.DeploymentQueueOrders;

		/// <summary>
		/// Selected is what the buttons act on; queued is what the same
		/// selection will be ordered to when the battle starts. With none
		/// selected nothing here can act, so every button is dead and the
		/// row is a legend of what each one will say.
		/// </summary>
		internal float DrawDeploymentQueue(BattleSession battle, float x, float y,
			int selectedCount)
		{
			// With nothing selected no row lights from the queued summary; only an armed Move can
			// still light.
			string queued = selectedCount > 0 ? battle.DeploymentOrderSummary : "";
			bool leader = battle.FollowLeader() != null;
			foreach (var row in DeploymentQueueOrders)
			{
				// Follow needs a hero on the field, so it stays dead without one even when troops
				// are selected.
				var active = selectedCount > 0 && (row.Order != GroupOrder.Follow || leader);
				// && binds tighter than ||: Move lights while its targeting is armed, every other
				// row when the queued summary names it.
				var lit = row.Order == GroupOrder.Move && battle.DeploymentMoveTargeting
					|| queued == OrderSystem.OrderName(row.Order);
				var tip = "Starting order · " + row.Blurb + " [" + row.Keys + "]"
				    + (row.Order == GroupOrder.Follow && !leader
						? "\nYour hero is not on the field." : "");
				var place = new Rect(x, y, row.Width, 30f);
				x += row.Width + 4f;
				if (Ui.IconButton(place, row.Icon, OrderSystem.OrderName(row.Order),
						tip, active, lit))
				{
					// Move arms targeting rather than queueing an order directly.
					if (row.Order == GroupOrder.Move)
					{
						battle.ArmDeploymentMove();
					}
					else
					{
						battle.QueueDeploymentOrder(row.Order);
					}
				}
			}
			// Drops the trailing 4-pixel gap, so this is the last button's right edge; an empty
			// table gives x - 4.
			return x - 4f;
		}

		/// <summary>
		/// The three fire orders for the selected troops; the Focus button
		/// names the first group's current target.
		/// </summary>
		internal float DrawFireButtons(BattleSession battle, float x, float y,
			List<string> groups, string applies)
		{
			var orders = battle.Orders;
			// An empty group list counts as no shooters, which leaves all three buttons dead.
			var ranged = groups.Any(g => orders.RangedIn(g) > 0);
			var common = ranged ? orders.CommonFire(groups, null) : null;
			// Only the first group's target is named, even when several groups are on Focus.
			string focus = common == FireOrder.Focus && groups.Count > 0
				? orders.FocusOf(groups[0]) : null;
			var detail = applies + (ranged ? "" : "\nNone of these troops shoot.");
			Ui.SectionLabel(new Rect(x, y + 7, 50, 16), "Fire");
			if (Ui.IconButton(new Rect(x + 52, y, 100, 30f), UiIcon.FireAtWill,
					"At will", "Fire at will: ranged troops pick their own targets." + detail,
					ranged, common == FireOrder.AtWill))
			{
				battle.CommandFire(FireOrder.AtWill, groups);
			}
			if (Ui.IconButton(new Rect(x + 156, y, 112, 30f), UiIcon.HoldFire,
					"Hold fire", "Hold fire: no shooting until you say so. They'll still "
					+ "fight anyone who gets within arm's reach." + detail,
					ranged, common == FireOrder.HoldFire))
			{
				battle.CommandFire(FireOrder.HoldFire, groups);
			}
			// Focus also needs at least one enemy group on the field.
			if (Ui.IconButton(new Rect(x + 272, y, 160, 30f), UiIcon.Focus,
					focus != null ? "Focus: " + focus : "Focus", "Focus fire: shoot the chosen "
					+ "enemy group whenever it's in range, anyone else when it isn't. "
					+ "Click again for the next group." + detail,
					ranged && battle.EnemyGroupsOnField().Count > 0,
					common == FireOrder.Focus))
			{
				battle.CommandFire(FireOrder.Focus, groups);
			}
			// The row has a fixed width: the Focus button ends at 272 + 160 = 432.
			return x + 432f;
		}

		/// <summary>
		/// One toggle per siege route: whether the selected groups may use it.
		/// </summary>
		internal float DrawSiegeToggles(BattleSession battle, float x, float y,
			List<string> groups, string applies)
		{
			var orders = battle.Orders;
			Ui.SectionLabel(new Rect(x, y + 7, 66, 16), "Siege");
			// 68 is the 66-pixel label plus a 2-pixel gap.
			x += 68;
			foreach (var row in BattleSiegeRoutes)
			{
				var in_use = orders.RouteAllowed(row.Route, groups);
				var place = new Rect(x, y, row.Width, 30f);
				x += row.Width + 4f;
				if (Ui.IconButton(place, row.Icon, row.Keys, row.Blurb + "\n"
						+ (in_use
							? "In use: click to make these groups ignore it."
							: "Ignored: click to let these groups use it again.")
						+ applies + "\nOnly troops on Attack or Charge; the "
						+ "rest of the siege goes on without them.",
						groups.Count > 0, in_use))
				{
					battle.ToggleSiegeRoute(row.Route, groups);
				}
			}
			return x - 4f;
		}

		/// <summary>
		/// Leads with a newline so it can be appended to a tooltip; ["A", "B"] gives "\nApplies to:
		/// A, B.".
		/// </summary>
		internal static string AppliesTo(List<string> groups)
			=> "\nApplies to: " + (groups.Count == 0 ? "no troops"
				: string.Join(", ", groups)) + ".";
	}
}
