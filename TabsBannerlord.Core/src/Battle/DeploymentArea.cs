/*
 * Tests whether a circular footprint lies wholly inside a rectangular deployment zone. The zone is
 * built from a centre and a facing, and it sits behind the centre, between FrontGap and BackDepth
 * along the reversed facing.
 */
using System;
using TabsBannerlord.Core.Common;

namespace TabsBannerlord.Core.Battle
{
    public sealed class DeploymentArea
    {
        public Vec2 Center { get; private set; }
        public Vec2 Forward { get; private set; }
        /// <summary>
        /// Forward turned a quarter clockwise: facing (0,1) gives (1,0).
        /// </summary>
        public Vec2 Right { get { return new Vec2(Forward.Y, -Forward.X); } }
        public double HalfWidth { get; private set; }
        public double BackDepth { get; private set; }
        public double FrontGap { get; private set; }

        public DeploymentArea(Vec2 center, Vec2 forward, double halfWidth, double backDepth, double frontGap)
        {
            if (!DeploymentLayout.IsFinite(center) || !DeploymentLayout.IsFinite(forward))
                throw new ArgumentException("Deployment directions and positions must be finite.");
            if (!DeploymentLayout.IsFinite(halfWidth) || halfWidth <= 0.0 ||
                !DeploymentLayout.IsFinite(backDepth) || !DeploymentLayout.IsFinite(frontGap) ||
                frontGap < 0.0 || backDepth <= frontGap)
                throw new ArgumentException("Deployment dimensions must describe a non-empty rectangle.");

            // Dividing by the larger component before taking the length keeps the squares from
            // overflowing for huge inputs: (3,4) becomes (0.75,1), length 1.25, then (0.6,0.8).
            double scale = Math.Max(Math.Abs(forward.X), Math.Abs(forward.Y));
            if (scale <= 0.0) throw new ArgumentException("Deployment forward direction cannot be zero.");
            var normalized = forward / scale;
            Forward = normalized / normalized.Length;
            Center = center;
            HalfWidth = halfWidth;
            BackDepth = backDepth;
            FrontGap = frontGap;
        }

        public bool Contains(Vec2 position, double radius)
        {
            if (!DeploymentLayout.IsFinite(position) || !DeploymentLayout.IsFinite(radius) || radius <= 0.0) return false;
            var relative = position - Center;
            double side = Vec2.Dot(relative, Right);
            double ahead = Vec2.Dot(relative, Forward);
            // With centre (0,0), facing (0,1), FrontGap 5, BackDepth 20 and radius 1, y must lie
            // in [-19,-6]. The tiny slack lets circles touch an edge.
            return DeploymentLayout.IsFinite(side) && DeploymentLayout.IsFinite(ahead)
                && Math.Abs(side) + radius <= HalfWidth + 0.0000001
                && ahead - radius >= -BackDepth - 0.0000001
                && ahead + radius <= -FrontGap + 0.0000001;
        }
    }
}
