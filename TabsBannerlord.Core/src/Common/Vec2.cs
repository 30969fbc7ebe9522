/*
 * Holds two doubles as a value type with vector arithmetic, length, normalizing, interpolation and
 * a capped step toward a target; every operation returns a new value and leaves its operands
 * unchanged. Equality compares X and Y exactly, with no tolerance.
 */
using System;
using System.Globalization;

namespace TabsBannerlord.Core.Common
{
    // A point or direction on the campaign map, in map units. Saved as {X, Y}.
    public struct Vec2 : IEquatable<Vec2>
    {
        public double X;
        public double Y;

        public Vec2(double x, double y) { X = x; Y = y; }

        public static Vec2 Zero => new Vec2(0, 0);

        public double LengthSquared => X * X + Y * Y;
        public double Length => Math.Sqrt(LengthSquared);
        public Vec2 Normalized
        {
            get
            {
                double len = Length;
                // Lengths under 1e-12 give Zero, so nothing is divided by a near-zero length; (3,
                // 4) has length 5 and becomes (0.6, 0.8).
                return len < 1e-12 ? Zero : new Vec2(X / len, Y / len);
            }
        }

        public static double Distance(Vec2 a, Vec2 b) => (a - b).Length;
        public static double Dot(Vec2 a, Vec2 b) => a.X * b.X + a.Y * b.Y;
        /// <summary>
        /// t is not clamped, so 0 gives a, 1 gives b, and values outside 0..1 extend the line
        /// beyond them.
        /// </summary>
        public static Vec2 Lerp(Vec2 a, Vec2 b, double t) => new Vec2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

        // Moves from toward target by at most maxStep, never past it.
        public static Vec2 MoveTowards(Vec2 from, Vec2 target, double maxStep)
        {
            Vec2 d = target - from;
            double len = d.Length;
            // A near-zero gap returns target before the division below; otherwise a step from (0,
            // 0) toward (3, 4) with maxStep 1 ends at (0.6, 0.8).
            if (len <= maxStep || len < 1e-12) return target;
            return from + d * (maxStep / len);
        }

        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.X + b.X, a.Y + b.Y);
        public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.X - b.X, a.Y - b.Y);
        public static Vec2 operator -(Vec2 a) => new Vec2(-a.X, -a.Y);
        public static Vec2 operator *(Vec2 a, double k) => new Vec2(a.X * k, a.Y * k);
        public static Vec2 operator *(double k, Vec2 a) => new Vec2(a.X * k, a.Y * k);
        public static Vec2 operator *(Vec2 a, int k) => new Vec2(a.X * k, a.Y * k);
        public static Vec2 operator *(int k, Vec2 a) => new Vec2(a.X * k, a.Y * k);
        public static Vec2 operator /(Vec2 a, double k) => new Vec2(a.X / k, a.Y / k);
        public static bool operator ==(Vec2 a, Vec2 b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vec2 a, Vec2 b) => !(a == b);

        public bool Equals(Vec2 other) => this == other;
        public override bool Equals(object obj) => obj is Vec2 v && this == v;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        /// <summary>
        /// Uses invariant culture and at most two decimals, so (1.234, 2) prints as (1.23, 2).
        /// </summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##})", X, Y);
    }
}
