/*
 * Proposes new spots for a chosen set of soldiers, either by laying them out in a formation shape
 * (TryForm) or by moving and turning them as one rigid group (TryTransform); TryValidate checks a
 * layout as it stands. All three run ReadSelection over the ids and the whole layout and finish
 * with ValidateSelection. The two moving methods build a full list in which unselected placements
 * keep their values and order. Failures return false with a message for the player, and a proposal
 * is still handed out when only the final check fails.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Common;

namespace TabsBannerlord.Core.Battle
{
    public static class DeploymentLayout
    {
        /// <summary>
        /// Width used when the caller passes zero columns. For 10 soldiers: Column 3, Circle
        /// ceil(10/π)=4, Square 3+1=4, Wedge 4 (smallest k with k(k+1)/2 ≥ 10), ShieldWall
        /// ceil(√20)=5, Scatter 4, others ceil(√30)=6. FormationSlots reads the width only for
        /// rank-and-file shapes.
        /// </summary>
        public static int DefaultColumns(DeploymentFormation formation, int count)
        {
            if (!Enum.IsDefined(typeof(DeploymentFormation), formation)) throw new ArgumentOutOfRangeException("formation");
            if (count <= 0) return 0;
            switch (formation)
            {
                case DeploymentFormation.Column: return Math.Min(3, count);
                case DeploymentFormation.Circle: return Math.Min(count, Math.Max(1, (int)Math.Ceiling(count / Math.PI)));
                case DeploymentFormation.Square: return Math.Min(count, (int)Math.Ceiling(count / 4.0) + 1);
                case DeploymentFormation.Wedge:
                    return Math.Min(count, (int)Math.Ceiling((Math.Sqrt((8.0 * count) + 1.0) - 1.0) / 2.0));
                case DeploymentFormation.ShieldWall: return Math.Min(count, (int)Math.Ceiling(Math.Sqrt(2.0 * count)));
                case DeploymentFormation.Scatter: return Math.Min(count, (int)Math.Ceiling(Math.Sqrt(count)));
                default: return Math.Min(count, (int)Math.Ceiling(Math.Sqrt(3.0 * count)));
            }
        }

        public static bool TryForm(
            IReadOnlyList<DeploymentPlacement> layout,
            IEnumerable<int> selectedIds,
            Vec2 targetCenter,
            double yawDegrees,
            DeploymentFormation formation,
            int columns,
            double spacingScale,
            DeploymentArea area,
            out List<DeploymentPlacement> proposed,
            out string reason)
        {
            proposed = null;
            if (!IsFinite(targetCenter) || !IsFinite(yawDegrees)) { reason = "Pick a spot and a facing."; return false; }
            if (!Enum.IsDefined(typeof(DeploymentFormation), formation)) { reason = "Choose an available formation."; return false; }
            if (!IsFinite(spacingScale) || spacingScale < 0.75 || spacingScale > 2.0) { reason = "Formation spacing must be between 75% and 200%."; return false; }
            HashSet<int> selected;
            if (!ReadSelection(layout, selectedIds, out selected, out reason)) return false;
            // Zero asks for the default width. Selected ids must exist in the layout and layout
            // ids are unique, so selected.Count equals the number of movers.
            if (columns < 0 || columns > selected.Count) { reason = "Too wide for the soldiers you've picked."; return false; }

            var moving = new List<DeploymentPlacement>(selected.Count);
            double footprint = 0.0;
            foreach (var placement in layout)
                if (selected.Contains(placement.CombatantId))
                {
                    moving.Add(placement);
                    // The largest radius among the movers sets the spacing for everyone, so mixed
                    // sizes still clear each other at the closest pitch.
                    footprint = Math.Max(footprint, placement.Radius);
                }
            // Sorting by id makes slot assignment independent of layout order.
            moving.Sort((a, b) => a.CombatantId.CompareTo(b.CombatantId));

            int width = columns == 0 ? DefaultColumns(formation, moving.Count) : columns;
            var slots = FormationSlots(formation, moving, width);
            // Mean of the slots; subtracting it below puts the shape's average point on
            // targetCenter.
            var median = Vec2.Zero;
            for (int i = 0; i < slots.Count; i++) median += slots[i];
            median /= slots.Count;

            double gap;
            switch (formation)
            {
                case DeploymentFormation.Scatter: gap = 1.1; break;
                case DeploymentFormation.Loose: gap = 1.65; break;
                case DeploymentFormation.ShieldWall: gap = 0.08; break;
                default: gap = 0.45; break;
            }
            double edgeToEdge = footprint * 2.0;
            // The outer Max stops low spacing scales from pushing soldiers together. With radius
            // 0.5, a ShieldWall at scale 0.75 gives (1+0.08)*0.75=0.81, which is raised to 1.0;
            // the default gap at scale 1 gives 1.45.
            double pitch = Math.Max(edgeToEdge, (edgeToEdge + gap) * spacingScale);
            double nearest = double.MaxValue;
            for (int i = 0; i < slots.Count; i++)
                for (int j = i + 1; j < slots.Count; j++)
                    nearest = Math.Min(nearest, Vec2.Distance(slots[i], slots[j]));
            // Scaling by pitch/nearest puts the closest pair exactly one pitch apart and every
            // other pair at least that far. A lone soldier has no pair, so the scale stays 1;
            // coinciding slots would give an infinite scale, which the next check rejects.
            double scale = slots.Count == 1 ? 1.0 : pitch / nearest;
            if (!IsFinite(scale) || scale <= 0.0) { reason = "These soldiers won't fit that formation."; return false; }

            double yaw = NormalizeDegrees(yawDegrees);
            var positioned = new Dictionary<int, DeploymentPlacement>();
            for (int i = 0; i < moving.Count; i++)
            {
                var slot = (slots[i] - median) * scale;
                double placementYaw = yaw;
                // Ring and square members face outward. atan2(x, y) measures clockwise from +Y
                // like Rotate, so slot (1,0) adds 90 degrees to the group yaw.
                if (moving.Count > 1 && (formation == DeploymentFormation.Circle || formation == DeploymentFormation.Square))
                    placementYaw = NormalizeDegrees(yaw + Math.Atan2(slot.X, slot.Y) * 180.0 / Math.PI);
                var center = targetCenter + Rotate(slot, yaw);
                // A large target plus a scaled offset can overflow to infinity even from finite
                // inputs.
                if (!IsFinite(center) || !IsFinite(placementYaw)) { reason = "Pick a spot and a facing."; return false; }
                positioned.Add(moving[i].CombatantId, new DeploymentPlacement(
                    moving[i].CombatantId, center, placementYaw, moving[i].Radius));
            }

            var result = new List<DeploymentPlacement>(layout.Count);
            foreach (var placement in layout) result.Add(selected.Contains(placement.CombatantId) ? positioned[placement.CombatantId] : placement);
            // Set before validation so the caller can still show a proposal that failed the area
            // or spacing check.
            proposed = result;
            return ValidateSelection(result, selected, area, out reason);
        }

        /// <summary>
        /// Builds unit-spaced offsets with +Y as the front and ranks stepping toward -Y; TryForm
        /// rescales and rotates them. Entry i belongs to moving[i].
        /// </summary>
        static List<Vec2> FormationSlots(DeploymentFormation formation, List<DeploymentPlacement> moving, int width)
        {
            int n = moving.Count;
            var slots = new List<Vec2>(n);
            if (n == 1) { slots.Add(Vec2.Zero); return slots; }
            if (formation == DeploymentFormation.Circle || formation == DeploymentFormation.Square)
            {
                for (int i = 0; i < n; i++)
                {
                    if (formation == DeploymentFormation.Circle)
                    {
                        // Start facing the target and wind clockwise to the right.
                        var angle = 2.0 * Math.PI * i / n;
                        slots.Add(new Vec2(Math.Sin(angle), Math.Cos(angle)));
                    }
                    else
                    {
                        // side runs from 0 toward 4 around the perimeter: its integer part picks
                        // the top, right, bottom or left edge, and f gives the fraction along it.
                        // For 8 soldiers: (-1,1),(0,1),(1,1),(1,0),(1,-1),(0,-1),(-1,-1),(-1,0).
                        var side = 4.0 * i / n;
                        var edge = (int)side;
                        var f = side - edge;
                        slots.Add(edge == 0 ? new Vec2(-1.0 + 2.0 * f, 1.0)
                            : edge == 1 ? new Vec2(1.0, 1.0 - 2.0 * f)
                            : edge == 2 ? new Vec2(1.0 - 2.0 * f, -1.0)
                            : new Vec2(-1.0, -1.0 + 2.0 * f));
                    }
                }
                return slots;
            }
            if (formation == DeploymentFormation.Wedge)
            {
                int rank = 0, added = 0;
                while (added < n)
                {
                    int count = Math.Min(rank + 1, n - added);
                    // Rank r holds r+1 slots centred on x=0. Rows are √3/2 apart, so neighbours in
                    // adjacent ranks are exactly 1 apart, as from (0,0) to (0.5,-0.866).
                    for (int i = 0; i < count; i++) slots.Add(new Vec2(i - (count - 1) / 2.0, -rank * Math.Sqrt(3.0) / 2.0));
                    added += count;
                    rank++;
                }
                return slots;
            }
            for (int i = 0; i < n; i++)
            {
                // Width 4 with 10 soldiers gives ranks of 4, 4 and 2, and the last rank is centred
                // at x=-0.5 and 0.5.
                int rank = i / width, file = i % width, rankWidth = Math.Min(width, n - rank * width);
                var slot = new Vec2(file - (rankWidth - 1) / 2.0, -rank);
                if (formation == DeploymentFormation.Scatter)
                {
                    // The hash's low and high 16 bits each become an offset within ±0.325 of the
                    // grid point, so scatter looks irregular but repeats for the same id.
                    var hash = FormationHash((uint)moving[i].CombatantId);
                    slot += new Vec2(((hash & 65535u) / 65535.0 - 0.5) * 0.65,
                        ((hash >> 16) / 65535.0 - 0.5) * 0.65);
                }
                slots.Add(slot);
            }
            return slots;
        }

        /// <summary>
        /// Deterministic integer mixing of a combatant id, used for the Scatter jitter.
        /// </summary>
        static uint FormationHash(uint value)
        {
            var hash = value ^ 2654435769u;
            hash ^= hash >> 16; hash *= 2146121005u; hash ^= hash >> 15; hash *= 2221713035u;
            return hash ^ (hash >> 16);
        }

        public static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        public static bool IsFinite(Vec2 value) { return IsFinite(value.X) && IsFinite(value.Y); }

        /// <summary>
        /// C# % keeps the dividend's sign, so -90 stays -90 and is shifted to 270, while 720
        /// becomes 0.
        /// </summary>
        public static double NormalizeDegrees(double degrees)
        {
            if (!IsFinite(degrees)) throw new ArgumentException("Deployment angle must be finite.");
            double value = degrees % 360.0;
            return value < 0 ? value + 360.0 : value;
        }

        public static Vec2 Rotate(Vec2 offset, double yawDegrees)
        {
            // Example: offset (0,1) at yaw 90 becomes (1,0), so the front swings to +X.
            double angle = NormalizeDegrees(yawDegrees) * Math.PI / 180.0;
            double s = Math.Sin(angle), c = Math.Cos(angle);
            // Zero yaw faces +Y; positive yaw turns clockwise.
            return new Vec2(offset.X * c + offset.Y * s, -offset.X * s + offset.Y * c);
        }

        public static Vec2 Centroid(IReadOnlyList<DeploymentPlacement> placements)
        {
            if (placements == null || placements.Count == 0) throw new ArgumentException("Pick at least one soldier.");
            Vec2 sum = Vec2.Zero;
            for (int i = 0; i < placements.Count; i++)
            {
                if (!IsFinite(placements[i].Position)) throw new ArgumentException("Deployment positions must be finite.");
                // Running mean: sum goes p0, then (p0+p1)/2, and so on, which keeps large
                // coordinates from overflowing as a plain total could.
                sum = sum * ((double)i / (i + 1)) + placements[i].Position / (double)(i + 1);
            }
            return sum;
        }

        /// <summary>
        /// Offsets from the selection's centroid are turned by the yaw change and placed around
        /// targetCenter, and each soldier's own facing turns by the same amount.
        /// </summary>
        public static bool TryTransform(
            IReadOnlyList<DeploymentPlacement> layout,
            IEnumerable<int> selectedIds,
            Vec2 targetCenter,
            double yawDeltaDegrees,
            DeploymentArea area,
            out List<DeploymentPlacement> proposed,
            out string reason)
        {
            proposed = null;
            if (!IsFinite(targetCenter) || !IsFinite(yawDeltaDegrees)) { reason = "Pick a spot and a facing."; return false; }
            HashSet<int> selected;
            if (!ReadSelection(layout, selectedIds, out selected, out reason)) return false;

            var moving = new List<DeploymentPlacement>();
            foreach (var placement in layout) if (selected.Contains(placement.CombatantId)) moving.Add(placement);
            // ReadSelection guarantees at least one selected id exists in the layout, so Centroid
            // gets a non-empty list here.
            var median = Centroid(moving);
            double delta = NormalizeDegrees(yawDeltaDegrees);
            var proposal = new List<DeploymentPlacement>(layout.Count);
            foreach (var placement in layout)
            {
                if (!selected.Contains(placement.CombatantId))
                {
                    proposal.Add(placement);
                    continue;
                }
                proposal.Add(new DeploymentPlacement(
                    placement.CombatantId,
                    targetCenter + Rotate(placement.Position - median, delta),
                    NormalizeDegrees(NormalizeDegrees(placement.YawDegrees) + delta),
                    placement.Radius));
            }

            // The offset arithmetic can overflow from finite inputs. Facings stay finite because
            // both of their terms were normalised.
            foreach (var placement in proposal)
                if (!IsFinite(placement.Position))
                {
                    reason = "Pick a spot and a facing.";
                    return false;
                }
            proposed = proposal;
            return ValidateSelection(proposal, selected, area, out reason);
        }

        public static bool TryValidate(
            IReadOnlyList<DeploymentPlacement> layout,
            IEnumerable<int> selectedIds,
            DeploymentArea area,
            out string reason)
        {
            HashSet<int> selected;
            return ReadSelection(layout, selectedIds, out selected, out reason)
                && ValidateSelection(layout, selected, area, out reason);
        }

        static bool ReadSelection(
            IReadOnlyList<DeploymentPlacement> layout,
            IEnumerable<int> selectedIds,
            out HashSet<int> selected,
            out string reason)
        {
            selected = new HashSet<int>();
            // This default reason covers null inputs and an empty selection.
            reason = "Pick at least one soldier.";
            if (layout == null || selectedIds == null) return false;
            foreach (var id in selectedIds)
            {
                // Ids must be positive and appear once; a repeated id rejects the selection rather
                // than being merged.
                if (id <= 0 || !selected.Add(id))
                {
                    reason = "The deployment selection is invalid.";
                    return false;
                }
            }
            if (selected.Count == 0) return false;

            var ids = new HashSet<int>();
            // Every placement is checked, not just the selected ones, because unselected soldiers
            // still take part in the overlap test.
            foreach (var placement in layout)
            {
                if (placement.CombatantId <= 0 || !ids.Add(placement.CombatantId) ||
                    !IsFinite(placement.Position) || !IsFinite(placement.YawDegrees) ||
                    !IsFinite(placement.Radius) || placement.Radius <= 0.0)
                {
                    reason = "A soldier has an invalid deployment footprint.";
                    return false;
                }
            }
            if (!selected.IsSubsetOf(ids))
            {
                reason = "One of the selected soldiers is gone.";
                return false;
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// Selected soldiers must lie fully inside the area, and no pair that includes a selected
        /// soldier may overlap; pairs of two unselected soldiers are skipped. Every pair is
        /// compared, so the cost grows with the square of the layout size.
        /// </summary>
        static bool ValidateSelection(
            IReadOnlyList<DeploymentPlacement> layout,
            HashSet<int> selected,
            DeploymentArea area,
            out string reason)
        {
            reason = "";
            if (area == null)
            {
                reason = "The deployment area is unavailable.";
                return false;
            }
            for (int i = 0; i < layout.Count; i++)
            {
                var left = layout[i];
                if (selected.Contains(left.CombatantId) && !area.Contains(left.Position, left.Radius))
                {
                    reason = "Keep the whole formation inside your deployment area.";
                    return false;
                }
                for (int j = i + 1; j < layout.Count; j++)
                {
                    var right = layout[j];
                    if (!selected.Contains(left.CombatantId) && !selected.Contains(right.CombatantId)) continue;
                    double minimum = left.Radius + right.Radius;
                    // The slack lets footprints touch: radii 0.5 and 0.5 at distance exactly 1
                    // pass.
                    if (Vec2.Distance(left.Position, right.Position) + 0.0000001 < minimum)
                    {
                        reason = "Leave more room between soldiers.";
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
