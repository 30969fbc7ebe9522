/*
 * Procedural mesh building for a siege and open-field battlefield, kept in a partial class. Static
 * helpers append triangles and quads for beams, logs, cones, roofs, rocks, banners, wheels, trees
 * and ladders to a Batch. The siege-machine builders combine these into a battering ram and
 * ladders parented under Root. BuildField fills the shared field state (options, seed, planned
 * lists and river, hill and road parameters) through PlanField, then runs the terrain, water,
 * crossing, settlement, ruin and nature stages in a fixed order before it reports triangle and
 * obstacle counts.
 */
namespace TabsBannerlord.SiegePresentation
{
    using System.Collections.Generic;
    using UnityEngine;

    public sealed partial class SiegeBattleGeometry : System.IDisposable
    {
        /// <summary>
        /// Multiplies SiegeLayout.LadderLean by 180/π, turning radians into degrees for Euler
        /// rotations; for example, 0.3 radians becomes about 17.19 degrees.
        /// </summary>
        public static float LadderRaisedAngle { get { return SiegeLayout.LadderLean * 57.29578f; } }

        /// <summary>
        /// The body is kinematic with gravity off, so physics never moves it and only transform
        /// changes do. Interpolation smooths its motion between physics steps. BuildRam discards
        /// the return value.
        /// </summary>
        private Rigidbody KinematicBody(GameObject go)
        {
            Rigidbody body = go.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            return body;
        }

        #region Model vocabulary

        /// <summary>
        /// True once BuildField has run, because BuildField replaces null options with a default
        /// object.
        /// </summary>
        public bool IsField { get { return _field != null; } }
        public FieldBuildOptions FieldOptions { get { return _field; } }

        /// <summary>
        /// Builds eight corners by scaling the ±1 unit-cube corners by the half extents, rotating
        /// them about the centre and offsetting them. It then emits one quad per face, six in all.
        /// </summary>
        private static void RotatedBox(Batch b, SiegeMat m, Vector3 center, Vector3 size, Quaternion rotation)
        {
            Vector3 h = size * 0.5f;
            Vector3 P(float x, float y, float z) { return center + rotation * V(x * h.x, y * h.y, z * h.z); }
            Vector3 a = P(-1, -1, -1), bb = P(1, -1, -1), c2 = P(1, -1, 1), d = P(-1, -1, 1);
            Vector3 e = P(-1, 1, -1), f = P(1, 1, -1), g = P(1, 1, 1), i = P(-1, 1, 1);
            b.Quad(m, a, e, f, bb); b.Quad(m, bb, f, g, c2); b.Quad(m, c2, g, i, d);
            b.Quad(m, d, i, e, a); b.Quad(m, e, i, g, f); b.Quad(m, d, a, bb, c2);
        }

        /// <summary>
        /// Width and depth are full extents, halved here into offsets. A segment shorter than 0.01
        /// (squared length under 0.0001) draws nothing. The result is two end caps plus four side
        /// quads.
        /// </summary>
        private static void Beam(Batch b, SiegeMat m, Vector3 from, Vector3 to, float width, float depth)
        {
            Vector3 along = to - from;
            if (along.sqrMagnitude < 0.0001f) return;
            // The cross product uses world up as its reference unless the beam is within about 18°
            // of vertical (|dot| > 0.95). In that case it uses forward, because crossing nearly
            // parallel vectors gives a near-zero side vector.
            Vector3 right = Vector3.Cross(along.normalized, Mathf.Abs(Vector3.Dot(along.normalized, Vector3.up)) > 0.95f ? Vector3.forward : Vector3.up).normalized * (width / 2f);
            Vector3 up = Vector3.Cross(right.normalized, along.normalized) * (depth / 2f);
            Vector3 p = from - right - up, q = from + right - up;
            Vector3 r = from + right + up, s = from - right + up;
            b.Quad(m, p, q, r, s);
            b.Quad(m, p + along, s + along, r + along, q + along);
            b.Quad(m, p, p + along, q + along, q);
            b.Quad(m, q, q + along, r + along, r);
            b.Quad(m, r, r + along, s + along, s);
            b.Quad(m, s, s + along, p + along, p);
        }

        /// <summary>
        /// Draws a cylinder of `sides` faces with per-vertex radial normals, so it shades round. U
        /// runs around the circumference and is scaled by StoneDoorHalf; V runs along the length.
        /// With the default 7 sides it emits 14 side triangles, plus 14 cap triangles when caps is
        /// set. Caps use capMat when given and fall back to m otherwise.
        /// </summary>
        private static void Log(Batch b, SiegeMat m, Vector3 from, Vector3 to, float radius, int sides = 7, bool caps = false, SiegeMat? capMat = null)
        {
            Vector3 along = to - from;
            float length = along.magnitude;
            if (length < 0.001f) return;
            Vector3 axis = along / length;
            // Same reference-axis choice as Beam, so a vertical log still gets a valid
            // perpendicular frame (u, v).
            Vector3 u = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.95f ? Vector3.forward : Vector3.up).normalized;
            Vector3 v = Vector3.Cross(u, axis);
            // Dividing by the material's UV scale measures texture coordinates in world units per
            // tile.
            float uv = 1f / SiegeTextures.UvScale(m);
            for (int i = 0; i < sides; i++)
            {
                float angleA = i * Mathf.PI * 2f / sides, angleB = (i + 1) * Mathf.PI * 2f / sides;
                Vector3 da = u * Mathf.Cos(angleA) + v * Mathf.Sin(angleA);
                Vector3 db = u * Mathf.Cos(angleB) + v * Mathf.Sin(angleB);
                Vector3 p = from + da * radius, q = from + db * radius;
                float u0 = angleA * radius * uv * StoneDoorHalf, u1 = angleB * radius * uv * StoneDoorHalf, vv = length * uv;
                b.Tri(m, p, p + along, q + along, da, da, db, new Vector2(u0, 0), new Vector2(u0, vv), new Vector2(u1, vv));
                b.Tri(m, p, q + along, q, da, db, db, new Vector2(u0, 0), new Vector2(u1, vv), new Vector2(u1, 0));
                if (caps) { b.Tri(capMat.GetValueOrDefault(m), from, p, q); b.Tri(capMat.GetValueOrDefault(m), to, q + along, p + along); }
            }
        }

        /// <summary>
        /// Builds a Y-up frustum with radius r0 at `bottom` and r1 at `bottom + height`. phase
        /// rotates where the first facet starts. When r1 is 0.001 or less the top edge collapses to
        /// the apex, so each facet becomes a single triangle. The first triangle and the top cap
        /// are skipped because they would be degenerate.
        /// </summary>
        private static void Frustum(Batch b, SiegeMat m, Vector3 bottom, float r0, float r1, float height, int sides, bool topCap = false, bool bottomCap = false, float phase = 0f)
        {
            float uv = 1f / SiegeTextures.UvScale(m);
            // Normals are derived from the actual edge slope.
            float slope = (r0 - r1) / Mathf.Max(0.001f, height);
            for (int i = 0; i < sides; i++)
            {
                float angleA = phase + i * Mathf.PI * 2f / sides, angleB = phase + (i + 1) * Mathf.PI * 2f / sides;
                Vector3 da = V(Mathf.Sin(angleA), 0, Mathf.Cos(angleA)), db = V(Mathf.Sin(angleB), 0, Mathf.Cos(angleB));
                Vector3 na = (da + Vector3.up * slope).normalized, nb = (db + Vector3.up * slope).normalized;
                Vector3 lowA = bottom + da * r0, lowB = bottom + db * r0, highA = bottom + da * r1 + Vector3.up * height, highB = bottom + db * r1 + Vector3.up * height;
                float u0 = i * r0 * Mathf.PI * 2f / sides * uv, u1 = (i + 1) * r0 * Mathf.PI * 2f / sides * uv;
                // V comes from world Y rather than from zero at the base, so stacked pieces of the
                // same material line up vertically.
                float v0 = bottom.y * uv, v1 = (bottom.y + height) * uv;
                if (r1 > 0.001f)
                    b.Tri(m, lowA, highB, highA, na, nb, na, new Vector2(u0, v0), new Vector2(u1, v1), new Vector2(u0, v1));
                b.Tri(m, lowA, lowB, r1 > 0.001f ? highB : highA, na, nb, nb, new Vector2(u0, v0), new Vector2(u1, v0), new Vector2(u1, v1));
                if (topCap && r1 > 0.001f) b.Tri(m, bottom + Vector3.up * height, highA, highB);
                if (bottomCap) b.Tri(m, bottom, lowB, lowA);
            }
        }

        /// <summary>A timber gable. Ridge runs along Z.</summary>
        private static void GableRoof(Batch b, SiegeMat m, Vector3 bottom, float width, float depth, float height, SiegeMat? snow = null, bool soffit = true)
        {
            // c1..c4 are the eave corners and the ridge runs from ridgeA to ridgeB at `height`.
            // The first two quads are the outer slopes in m. The next two repeat the slopes with
            // reversed winding in Timber, giving the roof's underside.
            Vector3 c1 = bottom + V(-width / 2, 0, -depth / 2), c2 = bottom + V(width / 2, 0, depth / 2), c3 = bottom + V(-width / 2, 0, depth / 2), c4 = bottom + V(width / 2, 0, -depth / 2);
            Vector3 ridgeA = bottom + V(0, height, -depth / 2), ridgeB = bottom + V(0, height, depth / 2);
            b.Quad(m, c1, c3, ridgeB, ridgeA);
            b.Quad(m, ridgeA, ridgeB, c2, c4);
            b.Quad(SiegeMat.Timber, c1, ridgeA, ridgeB, c3);
            b.Quad(SiegeMat.Timber, ridgeA, c4, c2, ridgeB);
            // The soffit is a flat quad across the eave level that closes the roof from below.
            if (soffit) b.Quad(m, c1, c4, c2, c3);
            // Each snow quad covers the upper 55% of its slope, from the ridge toward the eave,
            // and is raised 0.12 to avoid z-fighting with the roof surface.
            if (snow != null)
            {
                Vector3 lift = V(0, 0.12f, 0);
                b.Quad((SiegeMat)snow, Vector3.Lerp(ridgeA, c1, 0.55f) + lift, Vector3.Lerp(ridgeB, c3, 0.55f) + lift, ridgeB + lift, ridgeA + lift);
                b.Quad((SiegeMat)snow, ridgeA + lift, ridgeB + lift, Vector3.Lerp(ridgeB, c2, 0.55f) + lift, Vector3.Lerp(ridgeA, c4, 0.55f) + lift);
            }
        }

        /// <summary>End walls of a gable (-Z then +Z).</summary>
        private static void Gables(Batch b, SiegeMat m, Vector3 bottom, float width, float depth, float height)
        {
            // One triangle per end at z = ±depth/2. The vertex order flips between the ends, so
            // the two gables face opposite directions.
            foreach (float z in new[] { -1f, 1f })
            {
                Vector3 a = bottom + V(-width / 2, 0, z * depth / 2), c = bottom + V(width / 2, 0, z * depth / 2), peak = bottom + V(0, height, z * depth / 2);
                if (z < 0) b.Tri(m, a, peak, c); else b.Tri(m, c, peak, a);
            }
        }

        /// <summary>A pyramid roof: four flat slopes meeting at a peak.</summary>
        private static void PyramidRoof(Batch b, SiegeMat m, Vector3 bottom, float width, float depth, float height, SiegeMat? snow = null)
        {
            // Four slope triangles meet at the central peak and a base quad closes the bottom.
            // Snow covers the upper half of each slope, raised by 0.1.
            Vector3 c1 = bottom + V(-width / 2, 0, -depth / 2), c2 = bottom + V(width / 2, 0, depth / 2), c3 = bottom + V(-width / 2, 0, depth / 2), c4 = bottom + V(width / 2, 0, -depth / 2);
            Vector3 peak = bottom + V(0, height, 0);
            b.Tri(m, c1, peak, c4);
            b.Tri(m, c4, peak, c2);
            b.Tri(m, c2, peak, c3);
            b.Tri(m, c3, peak, c1);
            b.Quad(m, c1, c4, c2, c3);
            if (snow != null)
            {
                Vector3 lift = V(0, 0.1f, 0), peakSnow = peak + lift;
                Vector3 s1 = Vector3.Lerp(peak, c1, 0.5f) + lift, s2 = Vector3.Lerp(peak, c2, 0.5f) + lift, s3 = Vector3.Lerp(peak, c3, 0.5f) + lift, s4 = Vector3.Lerp(peak, c4, 0.5f) + lift;
                b.Tri((SiegeMat)snow, s1, peakSnow, s4);
                b.Tri((SiegeMat)snow, s4, peakSnow, s2);
                b.Tri((SiegeMat)snow, s2, peakSnow, s3);
                b.Tri((SiegeMat)snow, s3, peakSnow, s1);
            }
        }

        /// <summary>A boulder of faces.</summary>
        private static void Rock(Batch b, SiegeMat m, Vector3 center, Vector3 size, int seed)
        {
            // The top apex is pushed off-centre and the low apex sits 0.6 × size.y below the
            // centre, so the two fans make an uneven boulder. Ring radii and heights come from
            // Hash on the seed, so the same seed always gives the same rock.
            Vector3 top = center + V(0.13f * size.x, size.y, -0.1f * size.z), low = center - V(0, size.y * 0.6f, 0);
            const int sides = 7;
            for (int i = 0; i < sides; i++)
            {
                float a0 = i * Mathf.PI * 2 / sides, a1 = (i + 1) * Mathf.PI * 2 / sides;
                // Wrapping j to 0 on the last side makes the closing segment reuse vertex 0's
                // radius and height. Without it, the ring would leave a gap.
                int j = i + 1 == sides ? 0 : i + 1;
                float r0 = ScaffoldHeight + Hash(i, seed) * 0.25f, r1 = ScaffoldHeight + Hash(j, seed) * 0.25f;
                Vector3 p0 = center + V(Mathf.Cos(a0) * size.x * r0, size.y * (Hash(i, seed + 1) - 0.5f) * 0.4f, Mathf.Sin(a0) * size.z * r0);
                Vector3 p1 = center + V(Mathf.Cos(a1) * size.x * r1, size.y * (Hash(j, seed + 1) - 0.5f) * 0.4f, Mathf.Sin(a1) * size.z * r1);
                b.Tri(m, p0, top, p1);
                b.Tri(m, p1, low, p0);
            }
        }

        /// <summary>A plank of cloth drooped at its foot, with a gold lozenge on each face and a rod along the top.</summary>
        private static void Banner(Batch b, Vector3 top, float width, float height, Vector3 facing)
        {
            // `across` is the horizontal direction perpendicular to `facing`. The two cloth faces
            // are offset ±0.03 along facing. Their sides hang to 82% of `height` and the centre
            // point to the full height, which forms a pointed foot.
            Vector3 across = Vector3.Cross(Vector3.up, facing).normalized;
            Vector3 swell = facing.normalized * 0.03f;
            Vector3 a = top - across * (width / 2f), c = top + across * (width / 2f);
            Vector3 droopA = a + Vector3.down * height * 0.82f, droopC = c + Vector3.down * height * 0.82f, droopB = top + Vector3.down * height;
            // z = 1 builds the front face and z = -1 the back. The winding is reversed for the
            // back so each face shows on its own side.
            foreach (float z in new[] { 1f, -1f })
            {
                Vector3 s = swell * z;
                if (z < 0) { b.Quad(SiegeMat.Cloth, a + s, c + s, droopC + s, droopA + s); b.Tri(SiegeMat.Cloth, droopA + s, droopC + s, droopB + s); }
                else { b.Quad(SiegeMat.Cloth, c + s, a + s, droopA + s, droopC + s); b.Tri(SiegeMat.Cloth, droopC + s, droopA + s, droopB + s); }
                // The lozenge centre sits 42% of the height down and 1.6 times further out than
                // the cloth, so it lies in front of the cloth on each face.
                Vector3 hub = top + Vector3.down * height * 0.42f + s * 1.6f;
                Vector3 vert = Vector3.up * height * 0.17f, horiz = across * width * 0.22f;
                if (z < 0) b.Quad(SiegeMat.Gold, hub + vert, hub + horiz, hub - vert, hub - horiz);
                else b.Quad(SiegeMat.Gold, hub + vert, hub - horiz, hub - vert, hub + horiz);
            }
            // The rod runs 0.15 past each top corner of the cloth.
            Beam(b, SiegeMat.Timber, a - across * 0.15f, c + across * 0.15f, 0.1f, 0.1f);
        }

        private static void FlagPole(Batch b, Vector3 bottom, float height, float bannerWidth, Vector3 facing)
        {
            Log(b, SiegeMat.Timber, bottom, bottom + Vector3.up * height, 0.09f, 6);
            // The banner's top centre sits 0.25 below the pole top and is shifted sideways by half
            // the banner width plus 0.1, so the cloth hangs beside the pole rather than through
            // it. The banner height is bannerWidth × StoneDoorHalf.
            Banner(b, bottom + Vector3.up * (height - 0.25f) + Vector3.Cross(Vector3.up, facing).normalized * (bannerWidth / 2 + 0.1f), bannerWidth, bannerWidth * StoneDoorHalf, facing);
        }

        private static void Wheel(Batch b, Vector3 center, float radius, float width, SiegeMat rim = SiegeMat.Timber)
        {
            // The axle lies along X. Each of the 12 segments adds a rim quad and two plank
            // triangles, one per face, fanned from the face centre. An iron hub 1.2 times the
            // wheel width pokes out on both sides.
            const int sides = 12;
            for (int i = 0; i < sides; i++)
            {
                float a0 = i * Mathf.PI * 2 / sides, a1 = (i + 1) * Mathf.PI * 2 / sides;
                Vector3 p0 = center + V(-width / 2, Mathf.Sin(a0) * radius, Mathf.Cos(a0) * radius);
                Vector3 p1 = center + V(width / 2, Mathf.Sin(a0) * radius, Mathf.Cos(a0) * radius);
                Vector3 p2 = center + V(-width / 2, Mathf.Sin(a1) * radius, Mathf.Cos(a1) * radius);
                Vector3 p3 = center + V(width / 2, Mathf.Sin(a1) * radius, Mathf.Cos(a1) * radius);
                b.Quad(rim, p0, p1, p3, p2);
                b.Tri(SiegeMat.Planks, center + V(-width / 2, 0, 0), p0, p2);
                b.Tri(SiegeMat.Planks, center + V(width / 2, 0, 0), p3, p1);
            }
            Beam(b, SiegeMat.Iron, center + V(-width * 0.6f, 0, 0), center + V(width * 0.6f, 0, 0), 0.22f, 0.22f);
        }

        private static void DeciduousTree(Batch b, Vector3 p, float height, int seed, SiegeMat leaves)
        {
            // The trunk starts 0.3 below p so it sinks into uneven ground, and it reaches 55% of
            // the tree height. Three Rock clumps form the foliage, centred at 60%, 74% and 88% of
            // the height, each narrower than the one below, with horizontal jitter from Hash.
            Log(b, SiegeMat.Bark, p + V(0, -0.3f, 0), p + V(0, height * 0.55f, 0), 0.22f + height * 0.015f, 6);
            float spread = height * 0.32f;
            for (int i = 0; i < 3; i++)
                Rock(b, leaves, p + V((Hash(i, seed) - 0.5f) * spread * ScaffoldHeight, height * (0.6f + 0.14f * i), (Hash(i, seed + 3) - 0.5f) * spread * ScaffoldHeight), V(spread * (1f - i * 0.18f), spread * 0.75f, spread * (0.95f - i * 0.15f)), seed + i * 7);
        }

        private static void ConiferTree(Batch b, Vector3 p, float height, int seed, SiegeMat needles, bool snow)
        {
            Log(b, SiegeMat.Bark, p + V(0, -0.3f, 0), p + V(0, height * 0.3f, 0), 0.18f + height * 0.01f, 5);
            float spread = height * 0.24f;
            for (int i = 0; i < 3; i++)
            {
                // Tier i has its base at (0.18 + 0.25i) × height and is (0.42 − 0.06i) × height
                // tall. So the tiers span 0.18–0.60, 0.43–0.79 and 0.68–0.98 of the height, and
                // they overlap. Their radius shrinks to 1, 0.73 and 0.46 of spread.
                float topY = height * (0.18f + i * 0.25f), half = spread * (1f - i * 0.27f), depth = height * (0.42f - i * 0.06f);
                Frustum(b, needles, p + V(0, topY, 0), half, 0, depth, 7, bottomCap: true, phase: Hash(i, seed) * 3f);
                // The snow cone starts 55% up its tier with 47% of its radius. It shares the
                // tier's phase, so its facets line up with the needles.
                if (snow) Frustum(b, SiegeMat.Snow, p + V(0, topY + depth * 0.55f, 0), half * 0.47f, 0, depth * 0.46f, 7, phase: Hash(i, seed) * 3f);
            }
        }

        /// <summary>Two rails with round rungs.</summary>
        private static void Ladder(Batch b, float length, float halfWidth)
        {
            // Built in local space along +Y from the origin, with rails at ±halfWidth. Rungs start
            // at 0.35, repeat every 0.36 and stop 0.1 short of the top. For a length of 5 this
            // gives 13 rungs, the last at 4.67.
            foreach (float side in new[] { -halfWidth, halfWidth })
                Beam(b, SiegeMat.Timber, V(side, 0, 0), V(side, length, 0), 0.12f, 0.12f);
            for (float y = 0.35f; y < length - 0.1f; y += 0.36f)
                Log(b, SiegeMat.Timber, V(-halfWidth, y, 0), V(halfWidth, y, 0), 0.04f, 5);
        }

        #endregion

        #region Siege machines

        /// <summary>
        /// Does nothing when no ram is present. The static shed and the moving beam go into
        /// separate batches and separate child objects. This lets RamBeam be animated without
        /// moving the frame.
        /// </summary>
        private void BuildRam(bool present)
        {
            if (!present) return;
            GameObject carriage = Child("Battering ram", Root.transform);
            carriage.transform.localPosition = V(0, 0, -64.7f);
            Batch wheels = new Batch();
            foreach (float side in new[] { -1f, 1f })
            {
                Beam(wheels, SiegeMat.Timber, V(side * 1.95f, 0.9f, -4.7f), V(side * 1.95f, 0.9f, 4.7f), 0.36f, 0.36f);
                Beam(wheels, SiegeMat.Timber, V(side * 1.95f, 3.3f, -4.7f), V(side * 1.95f, 3.3f, 4.7f), 0.3f, 0.3f);
                foreach (float z in new[] { -4.2f, 0, 4.2f })
                {
                    Beam(wheels, SiegeMat.Timber, V(side * 1.95f, 0.75f, z), V(side * 1.95f, 3.45f, z), 0.3f, 0.3f);
                    // Only the two end posts get braces. Scaling z by 0.55 leans each brace's top
                    // toward the middle post.
                    if (z != 0) Beam(wheels, SiegeMat.Timber, V(side * 1.95f, 1.1f, z), V(side * 1.95f, 3.1f, z * 0.55f), 0.14f, 0.14f);
                }
                foreach (float z in new[] { -3.1f, 3.1f }) Wheel(wheels, V(side * 2.35f, 0.85f, z), 0.85f, 0.3f);
            }
            foreach (float z in new[] { -4.2f, 0, 4.2f })
                Beam(wheels, SiegeMat.Timber, V(-2f, 0.9f, z), V(2f, 0.9f, z), 0.3f, 0.3f);
            Beam(wheels, SiegeMat.Timber, V(0, 4.65f, -4.8f), V(0, 4.65f, 4.8f), 0.26f, 0.26f);
            GableRoof(wheels, SiegeMat.Hide, V(0, 3.3f, 0), 5f, 9.8f, 1.45f, snow: RoofSnow);
            // The iron hangers run from the ridge area down to y = 2.5. That is about the top of
            // the beam log, whose axis is at 2.15 and whose radius is 0.32.
            foreach (float z in new[] { -2.4f, 2.4f })
                foreach (float x in new[] { -1f, 1f })
                    Beam(wheels, SiegeMat.Iron, V(x * 0.25f, 4.5f, z), V(0, 2.5f, z), 0.06f, 0.06f);
            Emit("Ram shed", wheels, carriage.transform, true, false);

            GameObject beam = Child("Ram beam", carriage.transform);
            beam.transform.localPosition = V(0, 2.15f, 0);
            Batch swinging = new Batch();
            // The log spans z −5.2 to 5.05. The iron head overlaps its +Z end out to 5.6, so the
            // striking end points toward +Z. The two bands sit at the hanger positions, ±2.4.
            Log(swinging, SiegeMat.Logs, V(0, 0, -5.2f), V(0, 0, 5.05f), 0.32f, 8, caps: true);
            Log(swinging, SiegeMat.Iron, V(0, 0, 5.0f), V(0, 0, 5.6f), 0.42f, 8, caps: true);
            foreach (float z in new[] { -2.4f, 2.4f })
                Log(swinging, SiegeMat.Iron, V(0, 0, z - 0.1f), V(0, 0, z + 0.1f), 0.35f, 8, caps: true);
            Emit("Ram beam", swinging, beam.transform, true, false);
            // Both transforms are set to the generated pieces first, so they stay valid when no
            // model is placed.
            RamRoot = carriage.transform;
            RamBeam = beam.transform;

            // A real model may replace the generated piece; the generated renderers are then hidden.
            GameObject model = PlaceModel("siege.ram", carriage.transform, Vector3.zero);
            // Every renderer under the carriage that is not part of the model is disabled. If the
            // model has a child named "Beam", RamBeam moves to it. The colliders below are added
            // either way, so collision keeps the generated dimensions.
            if (model != null)
            {
                foreach (Renderer generated in carriage.GetComponentsInChildren<Renderer>(true))
                    if (!generated.transform.IsChildOf(model.transform)) generated.enabled = false;
                Transform modelBeam = FindChild(model.transform, "Beam");
                if (modelBeam != null) RamBeam = modelBeam;
            }

            BoxCollider("Ram roof", V(0, 3.95f, 0), V(5f, 1.3f, 9.8f), carriage.transform);
            foreach (float x in new[] { -1f, 1f })
                foreach (float z in new[] { -4.2f, 0f, 4.2f })
                    BoxCollider("Ram post", V(x * 1.95f, 2.1f, z), V(0.34f, 2.7f, 0.34f), carriage.transform);
            // A single kinematic body on the carriage makes all its child box colliders move as
            // one rigid unit when the carriage transform changes.
            KinematicBody(carriage);
        }

        private void BuildLadder(int index)
        {
            // The ladder is raised 0.07 above its foot and starts rotated by LadderLyingAngle
            // about X. It is 0.25 longer than SiegeLayout.LadderLength. index must lie within
            // Ladders.
            GameObject root = Child("Siege ladder " + index, Root.transform);
            root.transform.localPosition = SiegeLayout.LadderFoot(index) + V(0f, 0.07f, 0f);
            root.transform.localRotation = Quaternion.Euler(SiegeBattleGeometry.LadderLyingAngle, 0f, 0f);
            Batch b = new Batch();
            Ladder(b, SiegeLayout.LadderLength + 0.25f, 0.45f);
            Emit("Ladder rails", b, root.transform, true, false);
            Ladders[index] = root.transform;
        }

        #endregion

        #region Field build

        /// <summary>
        /// Can run once per instance: it throws if Root already exists. Null options become
        /// defaults, and _field keeps the caller's object, so planning can change it (for example,
        /// by turning Ford on). On any exception the instance is disposed and the exception is
        /// rethrown.
        /// </summary>
        public UnityEngine.GameObject BuildField(UnityEngine.Transform parent, UnityEngine.Shader shader, FieldBuildOptions options)
        {
            if (Root != null) throw new System.InvalidOperationException("Battlefield geometry is already built.");
            _field = options ?? new FieldBuildOptions();
            // Reduces the seed to 0..99999: −123456 % 100000 is −23456, and Abs gives 23456.
            _fieldSeed = Mathf.Abs(_field.Seed % 100000);
            // The siege-style options are derived from the field settings, so shared building code
            // sees the snow, style and banner colour.
            _options = new SiegeBuildOptions { Snow = _field.Ground == FieldGround.Snow, Style = _field.Style, BannerColor = _field.BannerColor };
            _ground = FieldBaseMat;
            TriangleCount = 0;
            Root = new UnityEngine.GameObject("Bannerlord field battlefield");
            Root.transform.SetParent(parent, false);
            // Root takes the parent's layer, or layer 0 when there is no parent.
            Root.layer = parent == null ? 0 : parent.gameObject.layer;
            try
            {
                BuildMaterials(shader);
                _fieldShader = shader;
                _look = _field;
                _colors = ColorsFor(_field);
                PlanField();
                BuildFieldTerrain();
                BuildFieldWater();
                BuildFieldCrossings();
                BuildFieldSettlement();
                BuildFieldRuins();
                BuildFieldNature();
                FinishPalette();
                // The report lists only the features that are on. It names the flavour only when
                // it is not Pastoral, and ends with the triangle and obstacle counts.
                FieldReport = "Field: " + _field.Ground + (_field.Flavor != FieldFlavor.Pastoral ? " (" + _field.Flavor + ")" : "")
                    + (_field.River ? ", river" + (_field.Bridge ? " bridge" : "") + (_field.Ford ? " ford" : "") : "")
                    + (_field.Road ? ", road" : "") + (_field.Coast ? ", shore" : "") + (_field.Hill ? ", hill" : "")
                    + (_field.Village ? ", village" : "") + (_field.Camp ? ", camp" : "") + (_field.Ruins ? ", ruins" : "")
                    + "; " + TriangleCount + " triangles, " + _fieldBlocks.Count + " obstacles.";
                return Root;
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>The ground a battle stands on, in one place.</summary>
        private SiegeMat FieldBaseMat
        {
            get
            {
                // Swamp and every ground type not listed here fall through to Grass.
                if (_field.Ground == FieldGround.Snow) return SiegeMat.Snow;
                if (_field.Ground == FieldGround.Sand) return SiegeMat.Sand;
                if (_field.Ground == FieldGround.Ash) return SiegeMat.Mountain;
                return SiegeMat.Grass;
            }
        }

        /// <summary>
        /// A deterministic value from the field seed and a salt. Each planning draw uses its own
        /// salt, so one seed always reproduces the same layout.
        /// </summary>
        private float FR(int salt) { return SiegeTextures.Hash(_fieldSeed, salt, 6151); }

        private void PlanField()
        {
            // All planning lists are cleared first, so repeated planning starts from an empty
            // layout.
            _fieldBlocks.Clear(); _fieldPads.Clear(); _fieldPools.Clear(); _fieldHouses.Clear(); _fieldWalls.Clear(); _fieldCrops.Clear();
            if (_field.River)
            {
                // The river's centre line is described by a base Z, a sine amplitude, a wavenumber
                // and a phase. _riverHalf is its half-width, from 4.5 to 7.
                _riverZ0 = (FR(1) - 0.5f) * 16f; _riverAmp = 4f + FR(2) * 8f; _riverK = 0.012f + FR(3) * 0.018f;
                _riverPhase = FR(4) * 6.28f; _riverHalf = 4.5f + FR(5) * 2.5f;
                // A river always gets a crossing: with neither a bridge nor a ford, a ford is
                // forced on.
                if (!_field.Bridge && !_field.Ford) _field.Ford = true;
                if (_field.Bridge) _bridgeX = (FR(6) - 0.5f) * 70f;
                // With a bridge present, the ford goes on the opposite side of X, 32 to 66 units
                // out, so the two crossings stay apart.
                if (_field.Ford) _fordX = _field.Bridge ? (_bridgeX > 0 ? -1 : 1) * (32f + FR(7) * 34f) : (FR(7) - 0.5f) * 50f;
            }
            if (_field.Hill)
            {
                // HillSide 0 puts the hill near the centre and scales its height by 0.6. Otherwise
                // the hill sits 58 to 80 units out on the given side. Relief is clamped to 0..1
                // and adds up to 10 to the height.
                _hillX = _field.HillSide == 0 ? (FR(10) - 0.5f) * 30f : _field.HillSide * (58f + FR(11) * 22f);
                _hillZ = (FR(12) - 0.5f) * 30f;
                _hillH = 5f + 10f * Mathf.Clamp01(_field.Relief) + FR(13) * 3f; _hillR = 26f + FR(14) * 14f;
                if (_field.HillSide == 0) _hillH *= 0.6f;
            }
            if (_field.Road || _field.Bridge)
            {
                float bx = _field.Bridge ? _bridgeX : (FR(20) - 0.5f) * 40f;
                List<Vector2> spine = new List<Vector2>();
                float wx = bx + (FR(21) - 0.5f) * 70f, ex = bx + (FR(22) - 0.5f) * 70f;
                // The spine has 25 points, 36 units apart, from z −432 to 432. Its centre eases
                // from wx to bx over the first half and from bx to ex over the second, plus a sine
                // wander of up to 9.
                for (int i = 0; i <= 24; i++)
                {
                    float t = i / 24f, z = Mathf.Lerp(-432.00003f, 432.00003f, t);
                    float wander = Mathf.Sin(t * 6.28f * (1f + FR(23)) + FR(24) * 6f) * 9f;
                    float centre = t < 0.5f ? Mathf.Lerp(wx, bx, Mathf.SmoothStep(0, 1, t * 2)) : Mathf.Lerp(bx, ex, Mathf.SmoothStep(0, 1, (t - 0.5f) * 2));
                    // With a bridge, the wander fades to zero near the river: a point 15 units
                    // from RiverZ(bx) keeps half its wander, and at 30 or more it keeps all of it.
                    float bend = _field.Bridge ? Mathf.Clamp01(Mathf.Abs(z - RiverZ(bx)) / 30f) : 1f;
                    spine.Add(new Vector2(centre + wander * bend, z));
                }
                _fieldRoad = spine.ToArray();
            }
            if (_field.Bridge)
            {
                float rz = RiverZ(_bridgeX), reach = _riverHalf + 6f;
                // The deck sits 0.6 above the higher ground just beyond either bank. A pad at each
                // approach is recorded 0.05 below the deck.
                _deckY = Mathf.Max(BaseHeight(_bridgeX, rz - reach - 2), BaseHeight(_bridgeX, rz + reach + 2)) + 0.6f;
                _fieldPads.Add(new FieldPad(_bridgeX, rz - reach - StoneDoorHalf, 5f, _deckY - 0.05f));
                _fieldPads.Add(new FieldPad(_bridgeX, rz + reach + StoneDoorHalf, 5f, _deckY - 0.05f));
            }
            if (_field.Village) PlanFieldVillage();
            if (_field.Camp) PlanFieldCamp();
            if (_field.Ruins) PlanFieldRuins();
            // A swamp holds a few pools, kept off clear areas, the river and buildings.
            if (_field.Ground == FieldGround.Swamp)
                for (int i = 0; i < 70 && _fieldPools.Count < 18; i++)
                {
                    float x = (FR(1500 + i) - 0.5f) * 220f, z = (FR(1600 + i) - 0.5f) * 220f, r = 5f + FR(1700 + i) * 7f;
                    if (InClearArea(x, z, r + 2) || NearRiver(x, z, r + 4) || BlockedByBuilding(x, z, r + 3)) continue;
                    _fieldPools.Add(new UnityEngine.Vector3(x, r, z));
                }
        }

        private void PlanFieldVillage()
        {
            // Up to 60 attempts are made, keeping at most 8 houses. Attempts alternate sides, with
            // x from ±50 to ±100 and z from 14 to 94.
            for (int i = 0; i < 60 && _fieldHouses.Count < 8; i++)
            {
                float side = i % 2 == 0 ? 1 : -1;
                float x = side * (50f + FR(500 + i) * 50f);
                float z = 14f + FR(560 + i) * 80f;
                float wLand = 5.2f + FR(620 + i) * 2.4f, dLand = 4.4f + FR(680 + i) * 1.8f, height = 3.4f + FR(740 + i) * 1.6f;
                // reach is half the house's larger side plus StoneDoorHalf. The pad reaches 1 unit
                // further, at the ground height there.
                float reach = Mathf.Max(wLand, dLand) * 0.5f + StoneDoorHalf;
                if (!FieldSpotFree(x, z, reach)) continue;
                _fieldPads.Add(new FieldPad(x, z, reach + 1f, BaseHeight(x, z)));
                // The footprint gets a 0.3 margin and takes the half-depth before the half-width,
                // in that order.
                _fieldBlocks.Add(new FieldFootprint(x, z, dLand * 0.5f + 0.3f, wLand * 0.5f + 0.3f));
                // Index stores the attempt number, not the house count, so the indices of kept
                // houses can skip values.
                _fieldHouses.Add(new FieldHouse { X = x, Z = z, W = wLand, D = dLand, Height = height, Side = side, Index = i });
            }
        }

        #endregion
    }
}
