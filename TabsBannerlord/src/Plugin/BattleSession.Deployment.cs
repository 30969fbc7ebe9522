/*
 * Moves, rotates, resets and re-forms the player's soldiers while the battle is in the deploying
 * phase, and keeps each group's formation plan and facing. Each request builds a proposed list of
 * placements, checks it against the deployment area and the terrain, then hands it to
 * ApplyDeployment. ApplyDeployment spawns every replacement unit before it removes any old one,
 * and rolls back if a spawn fails. A formation that cannot stand where it was planned is kept as a
 * pending formation, keyed by the sorted ids of the selection. Rotation, layout queries and the
 * formation properties use that pending plan while the same soldiers stay selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Battle;

namespace TabsBannerlord.Plugin;

internal sealed partial class BattleSession
{
    /// <summary>
    /// Checks every selected placement and records a world position for each one, even a failing
    /// one, so the preview can still draw it. The loop never exits early, so reason holds the
    /// message of the last failing placement. Placements that are not selected are ignored, and an
    /// empty selection returns true with an empty reason.
    /// </summary>
    bool DeploymentGround(IEnumerable<DeploymentPlacement> layout, ICollection<int> selected,
        Dictionary<int, Vector3> positions, out string reason)
    {
        bool locationValid = true;
        reason = "";
        foreach (var p in layout.Where(p => selected.Contains(p.CombatantId)))
        {
            // Use the projected ground where there is one; otherwise keep the
            // planned point so the preview still has a position.
            var unprojected = new Vector3((float)p.Position.X, _zones[0].Center.y,
                (float)p.Position.Y);
            // The plan's 2D X and Y become world x and z. The first zone's centre height is only
            // the starting height for the ground probe.
            var clear = TabsAdapter.Ground(unprojected, out var ground);
            // In a siege every placement must stay close to the level of the siege origin.
            if (clear && IsSiegeBattle && Math.Abs(ground.y - SiegeOrigin.y) > 0.3f)
                clear = false;
            positions[p.CombatantId] = clear ? ground : unprojected;
            var r = (float)p.Radius;
            // Each side is sampled one radius from the centre; a radius of 1.5 probes 1.5 units
            // forward, back, left and right. A missing hit, or a height step larger than
            // ReachHeight from the centre ground, rejects the placement.
            foreach (var offset in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
            {
                if (!clear) break;
                if (!TabsAdapter.Ground(unprojected + offset * r, out var sampled) ||
                    Math.Abs(sampled.y - ground.y) > ReachHeight)
                    clear = false;
            }
            // The box sits 0.95 above the ground, with horizontal half-extents of 0.9 of the
            // radius. Trigger colliders and anything under a Unit are ignored, so soldiers never
            // block each other here.
            if (clear)
            {
                // Only obstacles that are not units and rise above knee height
                // block the placement.
                clear = !Physics.OverlapBox(ground + Vector3.up * 0.95f,
                        new Vector3(r * 0.9f, LiftThreshold, r * 0.9f), Quaternion.identity,
                        Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                    .Any(c => c != null && c.GetComponentInParent<Unit>() == null &&
                              c.bounds.max.y > ground.y + 0.7f);
            }
            // The siege lane check runs only on ground that already passed the physical checks, so
            // each placement gets at most one of the two messages.
            if (clear && IsSiegeBattle && _siegeNavigation != null &&
                !_siegeNavigation.IsFlatDeploymentGround(ground, r))
            {
                locationValid = false;
                reason = "Keep the ram's and siege towers' lanes clear.";
            }
            else if (!clear)
            {
                locationValid = false;
                reason = "Choose clear, level ground away from cliffs and obstacles.";
            }
        }
        return locationValid;
    }

    /// <summary>Rotate the awaiting prototype, or every deployed formation behind it.</summary>
    public void RotateDeployment(float degrees)
    {
        // Rotation does nothing outside deployment or with nothing selected.
        if (Phase != BattlePhase.Deploying || DeploymentSelection.Count == 0) return;
        // On failure the selection check has already written its own feedback.
        if (!TryDeploymentFormationSelection(out var selected)) return;
        // Uncommitted companies share one pivot. That keeps pressure-and-rotate
        // groups coherent instead of making the second prototype orbit its own core.
        if (RotatePendingFormation(degrees)) return;
        // Rotate all selected groups around their combined centre; rotating each
        // company about its own point would split a multi-column cohort.
        TabsBannerlord.Core.Common.Vec2 pivot = TabsBannerlord.Core.Battle.DeploymentLayout.Centroid(
            _deployment.Values.Where(p => DeploymentSelection.Contains(p.CombatantId)).ToList());
        // A rejected rotation leaves every unit where it was and only shows the reason.
        if (ProposeDeployment(pivot, degrees, out var proposed, out var positions, out var reason))
        {
            // Headings advance only once the new units are actually in place, so a failed spawn
            // leaves the stored facing matching the units still on the field.
            if (ApplyDeployment(proposed, positions, selected))
                foreach (var id in selected)
                    _deploymentFormationHeadings[id] = TabsBannerlord.Core.Battle.DeploymentLayout
                        .NormalizeDegrees(DeploymentHeading(id) + degrees);
        }
        else DeploymentFeedback = reason;
    }

    /// <summary>Return every selected unit to its generated level-field station.</summary>
    public void ResetDeployment()
    {
        if (Phase != BattlePhase.Deploying) return;
        // Reset acts on every deployable troop, not only the current selection.
        var selected = DeployableTroops.Select(c => c.Id).ToArray();
        var positions = new Dictionary<int, Vector3>();
        // Those troops take their opening placements back; every other placement is carried over
        // unchanged.
        var proposed = _deployment.Values.Select(p => selected.Contains(p.CombatantId)
            ? _openingDeployment[p.CombatantId] : p).ToList();
        // Both the layout check and the ground check must pass; reason comes from whichever one
        // failed first.
        if (!TabsBannerlord.Core.Battle.DeploymentLayout.TryValidate(proposed, selected,
                _deploymentArea, out var reason) || !DeploymentGround(proposed, selected, positions, out reason))
        { DeploymentFeedback = reason; return; }
        // A successful reset also drops queued orders, the pending plan and every saved formation
        // plan, and restores each soldier's opening facing.
        if (ApplyDeployment(proposed, positions, selected))
        {
            ClearQueuedDeploymentOrders();
            _pendingFormation = null;
            _deploymentFormationSettings.Clear();
            foreach (var id in selected)
                _deploymentFormationHeadings[id] = _openingDeployment[id].YawDegrees;
        }
    }

    /// <summary>
    /// Works in two phases: it first spawns a new unit for each selected placement, and only once
    /// all of them exist does it swap them in for the old units. Callers must pass a positions map
    /// with an entry for every selected id, which DeploymentGround provides.
    /// </summary>
    bool ApplyDeployment(List<DeploymentPlacement> proposed, Dictionary<int, Vector3> positions, int[] selected)
    {
        // Only the player's own commandable troops may be placed.
        if (Phase != BattlePhase.Deploying || selected.Length == 0 || selected.Any(id => !IsCommandable(Manifest.Get(id))))
            return false;

        var created = new Dictionary<int, Unit>();
        // Records which units existed before this call, so a rollback removes only the units
        // spawned here.
        var before = new HashSet<int>(UnityEngine.Object.FindObjectsOfType<Unit>().Select(u => u.GetInstanceID()));
        try
        {
            // Prevalidated placements spawn before any live state is replaced.
            foreach (var p in proposed.Where(p => selected.Contains(p.CombatantId)))
            {
                var honours = Manifest.Get(p.CombatantId);
                var blueprint = BlueprintFor(honours);
                if (blueprint == null) throw new InvalidOperationException("The unit blueprint is unavailable.");
                Unit candidate;
                try
                {
                    // The finally block runs RetainSpawned for this soldier whether Place returns
                    // or throws.
                    candidate = TabsAdapter.Place(blueprint, TeamOf(honours.Side), positions[honours.Id],
                        UnityEngine.Quaternion.Euler(0f, (float)p.YawDegrees, 0f));
                }
                finally { _equipment.RetainSpawned(honours); }
                if (candidate == null) throw new InvalidOperationException("TABS could not place the formation there.");
                created.Add(honours.Id, candidate);
            }
        }
        catch (Exception ex)
        {
            // Removes each non-rider unit that was not in the snapshot, so soldiers placed earlier
            // in this loop do not survive a later failure.
            foreach (var u in UnityEngine.Object.FindObjectsOfType<Unit>().Where(u => !u.IsRider && !before.Contains(u.GetInstanceID())).ToArray())
                DeploymentNativeControl.RemoveUnit(u);
            DeploymentFeedback = "Placement failed; your previous positions were kept.";
            _plugin.Log.LogWarning("[deployment] rolled back: " + ex);
            return false;
        }

        // From here on the live state is being replaced. A failure cannot be rolled back and goes
        // to Crash instead.
        try
        {
            foreach (var pair in created)
            {
                // The new formation has fully succeeded; only now remove its predecessors.
                var old = UnitOf(pair.Key);
                // Each of the combatant's actors is removed from the registry, the actor list, the
                // owner map and order tracking before the old unit itself is removed.
                foreach (var actor in _actorRegistry.GetActors(pair.Key))
                {
                    _actorRegistry.RemoveActor(actor, out _, out _);
                    _actors.Remove(actor);
                    _actorOwners.Remove(actor);
                    Orders.UntrackActor(actor);
                }
                DeploymentNativeControl.RemoveUnit(old);
                _units[pair.Key] = pair.Value;
                BindBodies(Manifest.Get(pair.Key), pair.Value);
            }
            // Every proposed placement is committed, including those of unselected soldiers.
            foreach (var p in proposed) _deployment[p.CombatantId] = p;
            // Saved plans for other groups that share any of these soldiers no longer describe the
            // field, so they are dropped.
            InvalidateOverlappingDeploymentFormations(selected);
            DeploymentFeedback = "";
            _deploymentPreview.Clear();
            _nextDeploymentPreview = 0f;
            return true;
        }
        catch (Exception ex) { Crash(ex); return false; }
    }

    /// <summary>
    /// A pending plan belongs only to the exact same set of soldiers; any other selection gets
    /// null.
    /// </summary>
    PendingDeploymentFormation PendingFormationFor(IEnumerable<int> selected)
    {
        var pending = _pendingFormation;
        return pending != null && pending.Key == DeploymentSelectionKey(selected) ? pending : null;
    }

    void ForgetPendingFormationIfSelectionChanged()
    {
        if (_pendingFormation != null && _pendingFormation.Key != DeploymentSelectionKey(DeploymentSelection))
            _pendingFormation = null;
    }

    /// <summary>
    /// Turns the matching pending plan into saved settings and gives each soldier its heading;
    /// without a matching plan nothing changes.
    /// </summary>
    void CommitPendingFormation(int[] selected)
    {
        var pending = PendingFormationFor(selected);
        if (pending == null) return;
        _pendingFormation = null;
        _deploymentFormationSettings[pending.Key] = pending.Settings;
        foreach (var id in selected) _deploymentFormationHeadings[id] = pending.Heading;
    }

    /// <summary>
    /// Replaces the selected soldiers' committed placements with the pending shape, so later checks
    /// see the planned formation.
    /// </summary>
    List<DeploymentPlacement> DeploymentLayoutForSelection()
    {
        var layout = _deployment.Values.ToList();
        var pending = PendingFormationFor(DeploymentSelection);
        return pending == null ? layout
            : layout.Where(p => !DeploymentSelection.Contains(p.CombatantId)).Concat(pending.Shape).ToList();
    }

    /// <summary>
    /// Turns the uncommitted shape about its own centroid, adding the degrees to each soldier's yaw
    /// and to the plan's heading. It returns false when there is no pending plan for this
    /// selection.
    /// </summary>
    bool RotatePendingFormation(float degrees)
    {
        var pending = PendingFormationFor(DeploymentSelection);
        if (pending == null) return false;
        var pivot = TabsBannerlord.Core.Battle.DeploymentLayout.Centroid(pending.Shape);
        pending.Shape = pending.Shape.Select(p => new DeploymentPlacement(p.CombatantId,
            pivot + TabsBannerlord.Core.Battle.DeploymentLayout.Rotate(p.Position - pivot, degrees),
            TabsBannerlord.Core.Battle.DeploymentLayout.NormalizeDegrees(p.YawDegrees + degrees),
            p.Radius)).ToList();
        pending.Heading = TabsBannerlord.Core.Battle.DeploymentLayout.NormalizeDegrees(pending.Heading + degrees);
        // Zeroes the preview timer, the same value ApplyDeployment leaves after a commit.
        _nextDeploymentPreview = 0f;
        return true;
    }
    /// <summary>
    /// Sorted ids joined by commas: a selection of 7, 3 and 12 gives "3,7,12" in any selection
    /// order.
    /// </summary>
    static string DeploymentSelectionKey(IEnumerable<int> selected) => string.Join(",", selected.OrderBy(id => id));

    /// <summary>
    /// A pending plan takes precedence over a saved one; with neither, the result is null.
    /// </summary>
    DeploymentFormationSettings SelectedDeploymentFormation
    {
        get
        {
            var pending = PendingFormationFor(DeploymentSelection);
            if (pending != null) return pending.Settings;
            _deploymentFormationSettings.TryGetValue(DeploymentSelectionKey(DeploymentSelection), out var settings);
            return settings;
        }
    }

    /// <summary>The shared plan under the selected column, if any.</summary>
    public DeploymentFormation? CurrentDeploymentFormation => SelectedDeploymentFormation?.Formation;
    /// <summary>
    /// Without a plan, the width is the default for a column of the selected count, or 0 when
    /// nothing is selected.
    /// </summary>
    public int DeploymentFormationColumns => SelectedDeploymentFormation?.Columns
        ?? (DeploymentSelection.Count == 0 ? 0 : DeploymentLayout.DefaultColumns(DeploymentFormation.Column, DeploymentSelection.Count));
    public double DeploymentFormationSpacing => SelectedDeploymentFormation?.Spacing ?? 1;
    /// <summary>
    /// Line, shield wall and circle have a fixed frontage. A group without a plan counts as a
    /// column, so its width can change.
    /// </summary>
    public bool DeploymentFormationCanChangeWidth
    {
        get
        {
            var formation = CurrentDeploymentFormation ?? DeploymentFormation.Column;
            return DeploymentSelection.Count > 0 && formation != DeploymentFormation.Line &&
                   formation != DeploymentFormation.ShieldWall && formation != DeploymentFormation.Circle;
        }
    }

    /// <summary>Change the named plan and its default frontage; spacing remains separate.</summary>
    public bool ApplyDeploymentFormation(DeploymentFormation formation)
    {
        if (!TryDeploymentFormationSelection(out var selected)) return false;
        // Rejects integer values cast to the enum that match no named formation.
        if (!Enum.IsDefined(typeof(DeploymentFormation), formation)) { DeploymentFeedback = "Choose an available formation."; return false; }
        var current = SelectedDeploymentFormation;
        // Choosing the same formation again keeps its width and spacing; a new formation starts at
        // its default width with spacing 1.
        var columns = current != null && current.Formation == formation
            ? current.Columns : DeploymentLayout.DefaultColumns(formation, selected.Length);
        var spacing = current != null && current.Formation == formation ? current.Spacing : 1;
        return ReformatDeployment(selected, formation, columns, spacing);
    }

    /// <summary>Narrow or widen the active plan without altering close-order spacing.</summary>
    public bool ChangeDeploymentFormationWidth(int delta)
    {
        if (!TryDeploymentFormationSelection(out var selected)) return false;
        if (!DeploymentFormationCanChangeWidth) { DeploymentFeedback = "Use spacing to resize this formation."; return false; }
        var formation = CurrentDeploymentFormation ?? DeploymentFormation.Column;
        // The width is clamped to between 1 and the selected count, in long so a huge delta cannot
        // overflow. With 10 soldiers and 4 columns, +8 gives 10 and -9 gives 1.
        var columns = Math.Max(1L, Math.Min(selected.Length, (long)DeploymentFormationColumns + delta));
        // An unchanged width is a no-op only when a plan already exists; otherwise the call goes
        // on and creates one.
        if (columns == DeploymentFormationColumns && CurrentDeploymentFormation != null) return false;
        return ReformatDeployment(selected, formation, (int)columns, DeploymentFormationSpacing);
    }

    /// <summary>Expand or compress the current plan without choosing a new one.</summary>
    public bool AdjustDeploymentFormationSpacing(double delta)
    {
        if (!TryDeploymentFormationSelection(out var selected)) return false;
        // Rejects NaN and infinities before they reach the clamp.
        if (!DeploymentLayout.IsFinite(delta)) { DeploymentFeedback = "Choose valid formation spacing."; return false; }
        // Spacing is held between 0.75 and 2; for example, 1.9 plus 0.25 gives 2.
        var spacing = Math.Max(0.75, Math.Min(2d, DeploymentFormationSpacing + delta));
        if (Math.Abs(spacing - DeploymentFormationSpacing) < 1e-8 && CurrentDeploymentFormation != null) return false;
        return ReformatDeployment(selected, CurrentDeploymentFormation ?? DeploymentFormation.Column,
            DeploymentFormationColumns, spacing);
    }

    /// <summary>
    /// Forms the selected soldiers about their current centroid and average heading, checks the
    /// result, and then either commits it or keeps it as a pending plan.
    /// </summary>
    bool ReformatDeployment(int[] selected, DeploymentFormation formation, int columns, double spacing)
    {
        var selection = new HashSet<int>(selected);
        var selectedPlacements = _deployment.Values.Where(p => selection.Contains(p.CombatantId)).ToList();
        var heading = DeploymentSelectionHeading(selected);
        var pivot = TabsBannerlord.Core.Battle.DeploymentLayout.Centroid(selectedPlacements);
        // Reformatting is one command to the selected companies, using the
        // whole deployment area and preserving their collective centre of mass.
        string reason;
        var ok = TabsBannerlord.Core.Battle.DeploymentLayout.TryForm(_deployment.Values.ToList(),
            selected, pivot, heading, formation, columns, spacing, _deploymentArea, out var proposed, out reason);
        // If the first shape spills outside the area but is small enough to fit, it is formed
        // again at the shifted pivot. The result of the second attempt replaces the first.
        if (proposed != null && TryFitDeploymentFormation(proposed, selection, out var shift))
            ok = TabsBannerlord.Core.Battle.DeploymentLayout.TryForm(_deployment.Values.ToList(), selected,
                pivot + shift, heading, formation, columns, spacing, _deploymentArea, out proposed, out reason);
        var positions = new Dictionary<int, Vector3>();
        if (proposed != null)
        {
            // The ground check runs even on a plan the layout rejected. A layout reason takes
            // precedence over a ground reason.
            var okGround = DeploymentGround(proposed, selected, positions, out var groundReason);
            if (ok && !okGround) reason = groundReason;
            ok &= okGround;
        }
        // A plan without legal ground is still shown as a pending formation,
        // with its reason kept on screen.
        DeploymentPreviewValid = ok;
        // The preview is refilled from the ground positions even when the plan failed, so the
        // player sees where it would stand.
        _deploymentPreview.Clear();
        foreach (var pair in positions)
            _deploymentPreview[pair.Key] = pair.Value;
        var selectedFormation = new DeploymentFormationSettings
        { Selected = selected, Formation = formation, Columns = columns, Spacing = spacing };
        if (!ok)
        {
            DeploymentFeedback = reason;
            // With no shape at all there is nothing to keep pending.
            if (proposed == null) return false;
            _pendingFormation = new PendingDeploymentFormation
            { Key = DeploymentSelectionKey(selected), Shape = proposed.Where(p => selection.Contains(p.CombatantId)).ToList(),
                Settings = selectedFormation, Heading = heading };
            // Unlike a commit, the preview timer is pushed LiftThreshold seconds past the current
            // unscaled time.
            _nextDeploymentPreview = UnityEngine.Time.unscaledTime + LiftThreshold;
            DeploymentFeedback = reason + " Right-click clear ground to form up there.";
            return false;
        }
        // If the commit fails after all checks passed, the preview is marked invalid as well.
        if (!ApplyDeployment(proposed, positions, selected)) { DeploymentPreviewValid = false; return false; }
        if (PendingFormationFor(selected) != null) _pendingFormation = null;
        _deploymentFormationSettings[DeploymentSelectionKey(selected)] = selectedFormation;
        foreach (var id in selected) _deploymentFormationHeadings[id] = heading;
        return true;
    }

    /// <summary>
    /// Measures the selected shape in the area's own frame, with Right as x and Forward as z from
    /// the centre, and widens each extent by the soldier's radius. Allowed x runs from -HalfWidth
    /// to HalfWidth, and allowed z from -BackDepth to -FrontGap. With HalfWidth 10 and an extent
    /// from -12 to 6, dx is 2, moving the shape right. It returns false when there is no area, when
    /// the shape is wider or deeper than the allowed band, or when no shift is needed. An empty
    /// selection therefore returns false with a zero shift.
    /// </summary>
    bool TryFitDeploymentFormation(List<DeploymentPlacement> proposed, HashSet<int> selected, out Vec2 shift)
    {
        shift = Vec2.Zero;
        if (_deploymentArea == null) return false;
        var left = double.PositiveInfinity; var right = double.NegativeInfinity;
        var back = double.PositiveInfinity; var front = double.NegativeInfinity;
        foreach (var p in proposed.Where(p => selected.Contains(p.CombatantId)))
        {
            var local = p.Position - _deploymentArea.Center;
            var x = Vec2.Dot(local, _deploymentArea.Right);
            var z = Vec2.Dot(local, _deploymentArea.Forward);
            left = Math.Min(left, x - p.Radius); right = Math.Max(right, x + p.Radius);
            back = Math.Min(back, z - p.Radius); front = Math.Max(front, z + p.Radius);
        }
        if (right - left > _deploymentArea.HalfWidth * 2 + 1e-7 ||
            front - back > _deploymentArea.BackDepth - _deploymentArea.FrontGap + 1e-7) return false;
        var dx = left < -_deploymentArea.HalfWidth ? -_deploymentArea.HalfWidth - left
            : right > _deploymentArea.HalfWidth ? _deploymentArea.HalfWidth - right : 0;
        var dz = back < -_deploymentArea.BackDepth ? -_deploymentArea.BackDepth - back
            : front > -_deploymentArea.FrontGap ? -_deploymentArea.FrontGap - front : 0;
        shift = _deploymentArea.Right * dx + _deploymentArea.Forward * dz;
        return Math.Abs(dx) + Math.Abs(dz) > 1e-7;
    }

    bool TryDeploymentFormationSelection(out int[] selected)
    {
        // The ids are sorted, and the out value is set before any check, so callers always receive
        // an array.
        selected = DeploymentSelection.OrderBy(id => id).ToArray();
        if (Phase != BattlePhase.Deploying) return false;
        if (selected.Length == 0) { DeploymentFeedback = "Select the soldiers to form up."; return false; }
        // Every soldier must be commandable, already have a placement and have a live unit.
        if (selected.Any(id => !IsCommandable(Manifest.Get(id)) || !_deployment.ContainsKey(id) || UnitOf(id) == null))
        { DeploymentFeedback = "Only your deployed soldiers can change formation."; return false; }
        return true;
    }

    /// <summary>
    /// The stored formation heading wins; otherwise the placement's own yaw is used.
    /// </summary>
    double DeploymentHeading(int id) => _deploymentFormationHeadings.TryGetValue(id, out var heading)
        ? heading : _deployment[id].YawDegrees;

    /// <summary>Average direction, preserving a squad's current directed facing.</summary>
    double DeploymentSelectionHeading(int[] selected)
    {
        double x = 0;
        double z = 0;
        foreach (var id in selected)
        {
            // Headings are averaged as unit vectors, with x = sin and z = cos, so 0° points along
            // +z. This way 350° and 10° average to 0° rather than 180°.
            var radians = DeploymentHeading(id) * Math.PI / 180;
            x += Math.Sin(radians);
            z += Math.Cos(radians);
        }
        // Opposite facings such as 90° and 270° cancel out, so the area's forward direction is
        // used instead.
        if (Math.Abs(x) + Math.Abs(z) < 1e-7) { x = _deploymentArea.Forward.X; z = _deploymentArea.Forward.Y; }
        return TabsBannerlord.Core.Battle.DeploymentLayout.NormalizeDegrees(Math.Atan2(x, z) * 180 / Math.PI);
    }

    void InvalidateOverlappingDeploymentFormations(int[] selected)
    {
        var key = DeploymentSelectionKey(selected); var ids = new HashSet<int>(selected);
        // Removes every other saved plan that includes any of these soldiers; the plan under this
        // exact key is kept.
        foreach (var id in _deploymentFormationSettings.Where(p => p.Key != key && p.Value.Selected.Any(ids.Contains)).Select(p => p.Key).ToArray())
            _deploymentFormationSettings.Remove(id);
    }
    /// <summary>Number of selected soldiers with a deliberate field order.</summary>
    public int QueuedDeploymentOrderCount => _queuedDeploymentOrders.Count;
    /// <summary>
    /// Set by ArmDeploymentMove and cleared by CancelDeploymentMove.
    /// </summary>
    public bool DeploymentMoveTargeting { get; private set; }
    public GroupOrder? GetDeploymentQueuedOrder(int id) => _queuedDeploymentOrders.TryGetValue(id, out var queued) ? queued.Order : (GroupOrder?)null;
    public bool ArmDeploymentMove()
    {
        if (!TryDeploymentOrderSelection(out _)) return false;
        // The preview is cleared while a destination is being picked.
        DeploymentMoveTargeting = true; _deploymentPreview.Clear();
        DeploymentFeedback = "Choose move destination: click the ground. Right-click or Escape cancels.";
        return true;
    }
    public void CancelDeploymentMove() { DeploymentMoveTargeting = false; DeploymentFeedback = ""; }
    public string DeploymentOrderSummary
    {
        get
        {
            if (DeploymentSelection.Count == 0) return "Select troops";
            // A soldier without a queued order counts as "Default AI". If all the names match,
            // that name is shown; otherwise the summary reads "Mixed orders".
            var distinct = DeploymentSelection.Select(id => _queuedDeploymentOrders.TryGetValue(id, out var q) ? DeploymentOrderName(q.Order) : "Default AI").Distinct().ToArray();
            return distinct.Length == 1 ? distinct[0] : "Mixed orders";
        }
    }
    static string DeploymentOrderName(GroupOrder order) => OrderSystem.OrderName(order);
}
