/*
 * Builds the procedural meshes for hand weapons, a helmet and scenery props by appending triangles
 * to a Batch. Each model method lays its parts in local coordinates, with y up for weapons and +z
 * out of the shield face, and adds them through the shape builders here: an ellipsoid, a torus, a
 * chamfered box or beam, a flat blade and a rope, plus the unshown Log and Lathe. The shape
 * builders emit through TriN and Face. Optional seeds reach the shared Hash so a prop's jitter
 * repeats for the same seed. EmitTransformed copies a finished Batch into another under an offset,
 * rotation and uniform scale.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        // An ellipsoid, optionally rotated, whose inner rings can be jittered
        // by a seeded lump factor.
        private static void Ball(Batch b, SiegeMat m, Vector3 centre, Vector3 radii,
            int rings = 6, int sides = 10, Quaternion? rotation = null, float lump = 0, int seed = 0)
        {
            // The optional rotation and the texture scale are resolved once, so the local
            // functions below only index the grid.
            var q = rotation ?? Quaternion.identity;
            float s = 1f / SiegeTextures.UvScale(m);
            // The largest radius sets the UV scale, so the texture density follows the widest axis
            // rather than stretching differently on each axis.
            float mr = Mathf.Max(radii.x, Mathf.Max(radii.y, radii.z));
            Vector3 Dir(int i, int j)
            {
                // Row j runs from the top pole (t = 0, y = +1) to the bottom pole (t = π); column
                // i runs once around the y axis.
                float t = Mathf.PI * j / rings, u = 2 * Mathf.PI * i / sides;
                return new Vector3(Mathf.Sin(t) * Mathf.Cos(u), Mathf.Cos(t), Mathf.Sin(t) * Mathf.Sin(u));
            }
            // Both poles are left unbumped so each stays a single point. Taking i % sides makes
            // column `sides` reuse column 0's hash, so the seam closes without a crack. (Hash −
            // 0.5)·2 centres the jitter on a factor of 1.
            float Bump(int i, int j) => lump <= 0 || j == 0 || j == rings ? 1f
                : 1f + lump * (Hash(i % sides + j * 31, seed + 11) - 0.5f) * 2f;
            // The bump only moves positions; normals stay those of the smooth ellipsoid.
            Vector3 P(int i, int j) => centre + q * Vector3.Scale(Dir(i, j), radii) * Bump(i, j);
            // Dividing the unit direction by the radii, component by component, gives the gradient
            // of the ellipsoid surface at Dir·radii, which is its true normal before rotation.
            Vector3 N(int i, int j) { var d = Dir(i, j); return (q * new Vector3(d.x / radii.x, d.y / radii.y, d.z / radii.z)).normalized; }
            // Along each axis the UVs grow with arc length, so a whole turn spans mr·2π·s and pole
            // to pole spans mr·π·s.
            Vector2 U(int i, int j) => new(i * mr * Mathf.PI * 2 / sides * s, j * mr * Mathf.PI / rings * s);
            for (int j = 0; j < rings; j++)
                for (int i = 0; i < sides; i++)
                {
                    // In row 0 the two top points coincide at the pole, so only the second
                    // triangle is emitted there. In the last row the two bottom points meet at the
                    // lower pole, so only the first is emitted. The pole caps therefore come out
                    // as fans, with no degenerate triangles.
                    if (j > 0)
                        TriN(b, m, P(i, j), P(i + 1, j), P(i + 1, j + 1), N(i, j), N(i + 1, j), N(i + 1, j + 1),
                            U(i, j), U(i + 1, j), U(i + 1, j + 1));
                    if (j < rings - 1)
                        TriN(b, m, P(i, j), P(i + 1, j + 1), P(i, j + 1), N(i, j), N(i + 1, j + 1), N(i, j + 1),
                            U(i, j), U(i + 1, j + 1), U(i, j + 1));
                }
        }

        // A plate rim: a torus in the plane perpendicular to the axis.
        private static void Ring(Batch b, SiegeMat m, Vector3 centre, Vector3 axis,
            float radius, float thickness, int segments = 16, int sides = 6, float yScale = 1f)
        {
            // Basis supplies one vector for the tube's offset (up) and two that sweep the ring's
            // circle (x, z).
            Basis(axis, out var up, out var x, out var z);
            float sv = 1f / SiegeTextures.UvScale(m);
            Vector3 P(int i, int j, out Vector3 n)
            {
                float t = 2 * Mathf.PI * i / segments, u = 2 * Mathf.PI * j / sides;
                Vector3 outward = Mathf.Cos(t) * x + Mathf.Sin(t) * z;
                // The tube cross-section is an ellipse, stretched by yScale along up. Scaling the
                // outward part of the normal by yScale keeps the normal perpendicular to that
                // stretched surface. For example, IntroWheel's rim passes width·0.5/0.07·0.8,
                // which makes the rim 0.8·width thick along the axle.
                n = (Mathf.Cos(u) * yScale * outward + Mathf.Sin(u) * up).normalized;
                return centre + outward * (radius + Mathf.Cos(u) * thickness)
                    + up * (Mathf.Sin(u) * thickness * yScale);
            }
            // The ring's UVs run on past the seam, because i and j reach segments and sides. The
            // last column closes the geometry at angle 2π without jumping back to u = 0.
            Vector2 UV(int i, int j) => new(i * radius * 0.4f * sv, j * thickness * sv);
            for (int i = 0; i < segments; i++)
                for (int j = 0; j < sides; j++)
                {
                    // Each grid cell is split into two triangles that share the p00–p11 diagonal.
                    var p00 = P(i, j, out var n00);
                    var p10 = P(i + 1, j, out var n10);
                    var p01 = P(i, j + 1, out var n01);
                    var p11 = P(i + 1, j + 1, out var n11);
                    TriN(b, m, p00, p10, p11, n00, n10, n11, UV(i, j), UV(i + 1, j), UV(i + 1, j + 1));
                    TriN(b, m, p00, p11, p01, n00, n11, n01, UV(i, j), UV(i + 1, j + 1), UV(i, j + 1));
                }
        }

        /// <summary>
        /// A box with chamfered edges and corners. A non-zero <paramref name="bevel"/>
        /// adds a strip along every edge and a facet at every corner, laid in
        /// <paramref name="edgeMat"/> when one is given; the bevel is capped just
        /// below half the smallest side.
        /// </summary>
        private static void BevelBox(Batch b, SiegeMat m, Vector3 centre, Quaternion rotation, Vector3 size,
            float bevel, SiegeMat? edgeMat = null)
        {
            Vector3 half = size * 0.5f;
            // Capping the bevel at 0.9 of the smallest half-size keeps the inner box positive on
            // every axis, so opposite faces never cross. For the axe socket (0.07, 0.20, 0.06) the
            // cap is 0.027, so a bevel of 0.012 is kept.
            bevel = Mathf.Min(bevel, Mathf.Min(half.x, Mathf.Min(half.y, half.z)) * 0.9f);
            Vector3 inner = half - Vector3.one * bevel;
            Vector3 C(int sx, int sy, int sz, int axis)
            {
                // C is a corner of the inner box, pushed out by the full bevel along one axis.
                // That gives the vertex of the face perpendicular to that axis, so a single corner
                // yields three distinct vertices, one for each face that meets there.
                var v = new Vector3(sx * inner.x, sy * inner.y, sz * inner.z);
                if (axis == 0) v.x += sx * bevel;
                else if (axis == 1) v.y += sy * bevel;
                else v.z += sz * bevel;
                return centre + rotation * v;
            }
            Vector3 R(Vector3 v) => rotation * v;
            var edge = edgeMat ?? m;
            foreach (int sx in new[] { -1, 1 })
            {
                // The six main faces are each inset by the bevel on their two in-plane axes. This
                // leaves gaps along the edges and at the corners for the strips below.
                Face(b, m, R(new Vector3(sx, 0, 0)), C(sx, -1, -1, 0), C(sx, 1, -1, 0), C(sx, 1, 1, 0), C(sx, -1, 1, 0));
                Face(b, m, R(new Vector3(0, sx, 0)), C(-1, sx, -1, 1), C(1, sx, -1, 1), C(1, sx, 1, 1), C(-1, sx, 1, 1));
                Face(b, m, R(new Vector3(0, 0, sx)), C(-1, -1, sx, 2), C(1, -1, sx, 2), C(1, 1, sx, 2), C(-1, 1, sx, 2));
            }
            // With no bevel the six faces already meet, and the strips and facets would have no
            // area.
            if (bevel <= 1e-4f) return;
            foreach (int a in new[] { -1, 1 })
                foreach (int c in new[] { -1, 1 })
                {
                    // Each strip joins the facing edges of two neighbouring faces, using the
                    // vertices pushed along their two axes. Four sign pairs times three axis pairs
                    // give all twelve edges.
                    Face(b, edge, R(new Vector3(0, a, c)), C(-1, a, c, 1), C(1, a, c, 1), C(1, a, c, 2), C(-1, a, c, 2));
                    Face(b, edge, R(new Vector3(a, 0, c)), C(a, -1, c, 0), C(a, 1, c, 0), C(a, 1, c, 2), C(a, -1, c, 2));
                    Face(b, edge, R(new Vector3(a, c, 0)), C(a, c, -1, 0), C(a, c, 1, 0), C(a, c, 1, 1), C(a, c, -1, 1));
                }
            // Each of the eight corners gets one triangle through its three pushed vertices. The
            // fourth point is passed as default.
            foreach (int sx in new[] { -1, 1 })
                foreach (int sy in new[] { -1, 1 })
                    foreach (int sz in new[] { -1, 1 })
                        Face(b, edge, R(new Vector3(sx, sy, sz)), C(sx, sy, sz, 0), C(sx, sy, sz, 1), C(sx, sy, sz, 2), default);
        }

        /// <summary>
        /// A chamfered beam between any two points. The beam's long axis is the
        /// point line; <paramref name="facing"/> is projected onto the plane across
        /// the beam and turns its width (<see cref="BevelBox"/>).
        /// </summary>
        private static void BevelBeam(Batch b, SiegeMat m, Vector3 from, Vector3 to,
            float width, float depth, Vector3 facing, float bevel, SiegeMat? edgeMat = null)
        {
            Vector3 axis = to - from;
            float len = axis.magnitude;
            // A beam shorter than a millimetre is skipped, because it has no usable direction.
            if (len < 1e-3f) return;
            Vector3 d = axis / len;
            Vector3 side = Vector3.ProjectOnPlane(facing, d);
            // When facing runs almost along the beam, its projection vanishes. A fallback of world
            // up is then used, or forward when the beam is near vertical, so LookRotation always
            // gets a usable vector.
            if (side.sqrMagnitude < 1e-6f)
                side = Vector3.ProjectOnPlane(Mathf.Abs(d.y) > 0.9f ? Vector3.forward : Vector3.up, d);
            // LookRotation puts the box's local y along the beam and its local z along the
            // projected facing. Length therefore fills size.y, depth is measured along facing, and
            // width runs across both.
            var rot = Quaternion.LookRotation(side.normalized, d);
            BevelBox(b, m, (from + to) * 0.5f, rot, new Vector3(width, len, depth), bevel, edgeMat);
        }

        /// <summary>One metal blade: on both sides the faces fan from the thicker
        /// <paramref name="hub"/> out to the thin outline, and a strip of
        /// <paramref name="edge"/> width closes the cutting edge.</summary>
        private static void Blade(Batch b, SiegeMat m, Vector3 origin,
            Vector3 ax, Vector3 ay, Vector2[] outline, Vector2 hub, float thickness, float edge)
        {
            Vector3 n = Vector3.Cross(ax, ay).normalized;
            Vector3 P(Vector2 l, float side, float t)
                => origin + ax * l.x + ay * l.y + n * side * t * 0.5f;
            int n2 = outline.Length;
            foreach (float side in new[] { -1f, 1f })
            {
                // Only the hub takes the full thickness, while the outline takes the edge
                // thickness. Each face is then a fan that slopes from a central ridge down to a
                // thin rim.
                var h = P(hub, side, thickness);
                for (int i = 0; i < n2; i++)
                {
                    var a = P(outline[i], side, edge);
                    var c = P(outline[(i + 1) % n2], side, edge);
                    // The modulo closes the outline loop, so the last point joins back to the
                    // first.
                    Face(b, m, n * side, h, a, c, default);
                }
            }
            // Below half a millimetre the two sides nearly touch, so no closing strip is needed.
            if (edge <= 0.0005f) return;
            for (int i = 0; i < n2; i++)
            {
                var a = outline[i];
                var c = outline[(i + 1) % n2];
                var mid = (a + c) * 0.5f - hub;
                // The strip's normal is taken as the direction from the hub to the segment's
                // midpoint in the blade plane. It is an approximation that points outward for
                // outlines wrapped around the hub.
                var dir = (ax * mid.x + ay * mid.y).normalized;
                Face(b, m, dir, P(a, -1, edge), P(c, -1, edge), P(c, 1, edge), P(a, 1, edge));
            }
        }

        // ── Rope ─────────────────────────────────────────────────────────────

        /// <summary>
        /// A rope along a polyline: one log per segment and a ball of the same
        /// <paramref name="radius"/> at every inner joint.
        /// </summary>
        private static void Rope(Batch b, SiegeMat m, IList<Vector3> points,
            float radius, int sides = 5)
        {
            // With fewer than two points neither loop runs and nothing is emitted.
            for (int i = 0; i < points.Count - 1; i++)
                Log(b, m, points[i], points[i + 1], radius, sides, false, null);
            // Balls are placed only at inner joints, where two logs meet at an angle and would
            // otherwise leave a gap.
            for (int i = 1; i < points.Count - 1; i++)
                Ball(b, m, points[i], Vector3.one * radius, 3, sides);
        }

        /// <summary>
        /// Copies every triangle of source into target, in the material slot with the same index,
        /// and then passes the same transform to CarryProps.
        /// </summary>
        private static void EmitTransformed(Batch target, Batch source,
            Vector3 offset, Quaternion rotation, float scale = 1f)
        {
            for (int mi = 0; mi < source.Parts.Length; mi++)
            {
                var part = source.Parts[mi];
                if (part == null) continue;
                // The vertex lists are read three at a time as independent triangles, so each list
                // is expected to hold a multiple of three entries.
                for (int i = 0; i < part.Vertices.Count; i += 3)
                    target.Tri((SiegeMat)mi,
                        offset + rotation * part.Vertices[i] * scale,
                        offset + rotation * part.Vertices[i + 1] * scale,
                        offset + rotation * part.Vertices[i + 2] * scale,
                        rotation * part.Normals[i], rotation * part.Normals[i + 1], rotation * part.Normals[i + 2],
                        part.Uvs[i], part.Uvs[i + 1], part.Uvs[i + 2]);
            }
            CarryProps(target, source, offset, rotation, scale);
        }

        // ── Weapon models ────────────────────────────────────────────────────

        private static void SwordModel(Batch b)
        {
            // Simple round pommel, cross-guard and center spine.
            Ball(b, SiegeMat.Gold, V(0, -0.135f, 0), V(0.036f, 0.034f, 0.036f), 5, 8);
            // The grip runs from y −0.11 to 0.09, between the pommel below and the cross-guard
            // above. The two gold collars at −0.105 and 0.085 cap its ends.
            Lathe(b, SiegeMat.Hide, V(0, -0.11f, 0), Vector3.up,
                new[] { new Vector2(0.022f, 0), new Vector2(0.026f, 0.1f), new Vector2(0.022f, 0.2f) }, 7);
            foreach (float ry in new[] { -0.105f, 0.085f })
            {
                Ring(b, SiegeMat.Gold, V(0, ry, 0), Vector3.up, 0.024f, 0.008f, 10, 4);
            }

            // The cross-guard spans x ±0.13 at y 0.105. The balls at ±0.14 round off its square
            // ends.
            BevelBeam(b, SiegeMat.Iron, V(-0.13f, 0.105f, 0), V(0.13f, 0.105f, 0), 0.036f, 0.05f, Vector3.forward, 0.010f);
            foreach (float tip in new[] { -1f, 1f })
                Ball(b, SiegeMat.Iron, V(tip * 0.14f, 0.11f, 0), Vector3.one * 0.026f, 4, 7);

            // The short tapering socket at y 0.12 bridges the guard and the blade root at 0.125.
            Lathe(b, SiegeMat.Iron, V(0, 0.12f, 0), Vector3.up,
                new[] { new Vector2(0.030f, 0), new Vector2(0.022f, 0.040f) }, 6);
            // Origin is zero, so the outline gives blade coordinates directly. The blade runs from
            // the guard (y 0.125) to the tip (0.99), with its ridge centred at y 0.5.
            Blade(b, SiegeMat.Iron, V(0, 0, 0), Vector3.right, Vector3.up,
                new[]
                {
                    new Vector2(-0.034f, 0.125f), new Vector2(0.034f, 0.125f), new Vector2(0.03f, 0.84f),
                    new Vector2(0f, 0.99f), new Vector2(-0.03f, 0.84f)
                },
                new Vector2(0f, 0.5f), 0.024f, 0.004f);
        }

        /// <summary>
        /// The haft runs from y −0.28 to 0.78 with end-grain caps. The head sits near the top.
        /// </summary>
        private static void AxeModel(Batch b)
        {
            Log(b, SiegeMat.Beam, V(0, -0.28f, 0), V(0, 0.78f, 0), 0.024f, 7, true, SiegeMat.BeamEnd);
            Ball(b, SiegeMat.Beam, V(0, -0.29f, 0), Vector3.one * 0.030f, 4, 7);
            foreach (float ry in new[] { -0.10f, 0.02f })
                Ring(b, SiegeMat.Hide, V(0, ry, 0), Vector3.up, 0.026f, 0.009f, 10, 4);
            // The iron socket box is centred at y 0.64, around the haft, where the bit and the
            // spike both attach.
            BevelBox(b, SiegeMat.Iron, V(-0.005f, 0.64f, 0), Quaternion.identity, V(0.07f, 0.20f, 0.06f), 0.012f);

            // The head is thicker than the sword's blade.
            Blade(b, SiegeMat.Iron, V(0, 0, 0), Vector3.right, Vector3.up,
                new[]
                {
                    new Vector2(0.02f, 0.56f), new Vector2(0.12f, 0.5f), new Vector2(0.2f, 0.41f),
                    new Vector2(0.26f, 0.46f), new Vector2(0.28f, 0.62f), new Vector2(0.26f, 0.76f),
                    new Vector2(0.19f, 0.79f), new Vector2(0.1f, 0.73f), new Vector2(0.02f, 0.73f)
                },
                new Vector2(0.12f, 0.62f), 0.050f, 0.006f);
            // A small spike opposite the bit.
            Blade(b, SiegeMat.Iron, V(0, 0, 0), Vector3.right, Vector3.up,
                new[] { new Vector2(-0.02f, 0.6f), new Vector2(-0.02f, 0.68f), new Vector2(-0.09f, 0.64f) },
                new Vector2(-0.04f, 0.64f), 0.040f, 0.008f);
        }

        /// <summary>
        /// The shaft runs from y −0.68 to 1.56. The head outline starts at 1.64 and ends in the
        /// point at 2.04.
        /// </summary>
        private static void SpearModel(Batch b)
        {
            Log(b, SiegeMat.Beam, V(0, -0.68f, 0), V(0, 1.56f, 0), 0.024f, 7);
            // The butt cap profile starts at radius 0, so the cap closes to a point at y −0.76.
            Lathe(b, SiegeMat.Iron, V(0, -0.76f, 0), Vector3.up,
                new[] { new Vector2(0, 0), new Vector2(0.022f, 0.03f), new Vector2(0.028f, 0.09f) }, 7);
            // The socket rises from y 1.5 to 1.67, overlapping the base of the head at 1.64. The
            // two bindings sit just below it.
            Lathe(b, SiegeMat.Iron, V(0, 1.5f, 0), Vector3.up,
                new[] { new Vector2(0.03f, 0), new Vector2(0.026f, 0.1f), new Vector2(0.016f, 0.17f) }, 7, true);
            Ring(b, SiegeMat.Hide, V(0, 1.45f, 0), Vector3.up, 0.027f, 0.010f, 10, 4);
            Ring(b, SiegeMat.Hide, V(0, 1.42f, 0), Vector3.up, 0.027f, 0.010f, 10, 4);
            Blade(b, SiegeMat.Iron, V(0, 0, 0), Vector3.right, Vector3.up,
                new[]
                {
                    new Vector2(0f, 1.64f), new Vector2(0.05f, 1.74f), new Vector2(0.055f, 1.84f),
                    new Vector2(0f, 2.04f), new Vector2(-0.055f, 1.84f), new Vector2(-0.05f, 1.74f)
                },
                new Vector2(0f, 1.82f), 0.030f, 0.004f);
        }

        private static void BowModel(Batch b)
        {
            // A stave bowed back from the grip, thickest at the middle and
            // tapering towards both tips.
            Vector3 Arc(float u) => V(0f, u * 0.82f, -0.16f * (1f - u * u));
            // Span gives 0.026 at the grip (u = 0) and 0.012 at the tips (u = ±1).
            static float Span(float u) => 0.012f + 0.014f * (1f - Mathf.Abs(u));
            for (int i = 0; i < 10; i++)
            {
                // Ten steps of 0.2 cover u from −1 to 1. For example, i = 0 spans u −1 to −0.8,
                // with radii 0.012 and 0.0148, so the log uses their mean of 0.0134.
                float u0 = -1f + 2f * i / 10, u1 = -1f + 2f * (i + 1) / 10;
                float r0 = Span(u0), r1 = Span(u1);
                // Chamfered riser between each pair of rings: a stave tapers over
                // its real length, not in a stair step.
                Log(b, SiegeMat.Beam, Arc(u0), Arc(u1), (r0 + r1) * 0.5f, 6);
                // Balls fill the bends at the inner joints, as Rope does. None is placed at u =
                // −1, where the tip ball goes.
                if (i > 0) Ball(b, SiegeMat.Beam, Arc(u0), Vector3.one * r0, 3, 6);
            }
            // Arc sets z to −0.16·(1 − u²), so the tips stay at z = 0 while the middle bows back
            // 0.16.
            foreach (float tip in new[] { -1f, 1f })
                Ball(b, SiegeMat.BeamEnd, Arc(tip), Vector3.one * 0.017f, 3, 6);
            Lathe(b, SiegeMat.Hide, Arc(0) - V(0, 0.08f, 0), Vector3.up,
                new[] { new Vector2(0.030f, 0), new Vector2(0.033f, 0.08f), new Vector2(0.030f, 0.16f) }, 7);
            // The string is one straight log from tip to tip, so it stays taut while the stave
            // curves.
            Log(b, SiegeMat.Canvas, Arc(-1), Arc(1), 0.0045f, 4);
        }

        private static void ShieldModel(Batch b, float r = 0.37f, SiegeMat paint = SiegeMat.PaintedBlue)
        {
            // A painted dome over a plank back, an iron rim, a domed iron boss,
            // a ring of studs and a gold bar across the face.
            Lathe(b, paint, V(0, 0, -0.02f), Vector3.forward,
                new[] { new Vector2(r, 0), new Vector2(r * 0.96f, 0.03f), new Vector2(r * 0.6f, 0.05f), new Vector2(0, 0.058f) }, 18);
            // The plank back is turned along the opposite axis from the same base, so it covers
            // the rear of the painted dome.
            Lathe(b, SiegeMat.Planks, V(0, 0, -0.02f), Vector3.back,
                new[] { new Vector2(r, 0), new Vector2(r * 0.9f, 0.012f), new Vector2(0, 0.016f) }, 18);
            // A yScale of 1.3 stretches the rim's tube along the shield axis, so the rim is deeper
            // than it is wide.
            Ring(b, SiegeMat.Iron, V(0, 0, -0.005f), Vector3.forward, r, 0.022f, 22, 5, 1.3f);
            Lathe(b, SiegeMat.Iron, V(0, 0, 0.03f), Vector3.forward,
                new[] { new Vector2(0.1f, 0), new Vector2(0.09f, 0.02f), new Vector2(0.06f, 0.05f), new Vector2(0f, 0.065f) }, 12);
            // Eight studs at 45° steps sit on a circle of 0.8·r, just off the face.
            for (int k = 0; k < 8; k++)
            {
                float a = k * Mathf.PI / 4;
                Ball(b, SiegeMat.Iron, V(Mathf.Cos(a) * r * 0.8f, Mathf.Sin(a) * r * 0.8f, 0.022f),
                    Vector3.one * 0.014f, 3, 5);
            }
            // The gold bar is split into two beams that stop at x = ±0.1, so it ends at the boss.
            // Each half rises from z 0.044 at the edge to 0.052 near the centre to follow the
            // dome.
            BevelBeam(b, SiegeMat.Gold, V(-r * 0.93f, 0, 0.044f), V(-0.1f, 0, 0.052f), 0.07f, 0.012f, Vector3.forward, 0.004f);
            BevelBeam(b, SiegeMat.Gold, V(0.1f, 0, 0.052f), V(r * 0.93f, 0, 0.044f), 0.07f, 0.012f, Vector3.forward, 0.004f);
        }

        // ── Helmet: dome + nasal ─────────────────────────────────────────────

        private static void HelmetModel(Batch b)
        {
            // Plain rim-and-dome helm with a knob on top and a nasal.
            var dome = new List<Vector2>();
            // Seven profile points trace a quarter ellipse, from radius 0.150 at the rim to height
            // 0.17 at the crown.
            for (int i = 0; i <= 6; i++)
            {
                float t = Mathf.PI / 2f * i / 6;
                dome.Add(new Vector2(0.150f * Mathf.Cos(t), 0.17f * Mathf.Sin(t)));
            }
            Lathe(b, SiegeMat.Iron, V(0, 0, 0), Vector3.up, dome.ToArray(), 12);
            Ring(b, SiegeMat.Iron, V(0, 0.01f, 0), Vector3.up, 0.150f, 0.014f, 14, 4);
            // The knob is centred at y 0.175, just above the crown at 0.17.
            Ball(b, SiegeMat.Gold, V(0, 0.175f, 0), Vector3.one * 0.020f, 3, 6);
            // The nasal is centred at z −0.155, just outside the 0.150 rim radius. It spans y
            // −0.10 to 0.02, so it hangs below the rim.
            BevelBox(b, SiegeMat.Iron, V(0, -0.04f, -0.155f), Quaternion.identity,
                V(0.030f, 0.12f, 0.020f), 0.006f);
        }

        private static void PropBarrel(Batch b, Vector3 foot, float scale, int seed, Quaternion? tilt = null)
        {
            // The tilt only changes the barrel's axis. The foot stays the pivot.
            var up = (tilt ?? Quaternion.identity) * Vector3.up;
            float half = 0.4f * scale, height = 1f * scale;
            // The stave profile swells from 0.82·half at both ends to the full half at mid-height.
            var profile = new[]
            {
                new Vector2(half * 0.82f, 0), new Vector2(half * 0.93f, height * 0.15f), new Vector2(half, height * 0.5f),
                new Vector2(half * 0.93f, height * 0.85f), new Vector2(half * 0.82f, height)
            };
            Lathe(b, SiegeMat.Beam, foot, up, profile, 14, true, false, Hash(seed, 1));
            // The lid sits 0.03·scale below the top, inside the stave rim, and its profile closes
            // to radius 0.
            Lathe(b, SiegeMat.BeamEnd, foot + up * (height - 0.03f * scale), up,
                new[] { new Vector2(half * 0.82f, 0.03f * scale), new Vector2(half * 0.78f, 0), new Vector2(0, 0) }, 14);
            foreach (float f in new[] { 0.10f, 0.30f, 0.70f, 0.9f })
            {
                // The hoop radius follows the bulge, plus 0.012·scale so the hoops stand proud of
                // the staves. For f = 0.3 the blend weight is 0.6, giving 0.944·half plus the
                // margin.
                float swell = Mathf.Lerp(half * 0.86f, half, 1f - Mathf.Abs(f - 0.5f) * 2f) + 0.012f * scale;
                Ring(b, SiegeMat.Iron, foot + up * height * f, up, swell, 0.022f * scale, 16, 4, 1.6f);
            }
        }

        private static void PropCrate(Batch b, Vector3 foot, float side, float yaw)
        {
            var rot = Quaternion.Euler(0, yaw, 0);
            // Raising the centre by half a side puts the crate's bottom face on foot. The yaw is
            // in degrees.
            Vector3 centre = foot + Vector3.up * side * 0.5f;
            // The panel box is 6% smaller than the frame, so the beams along its edges stand out
            // from it.
            BevelBox(b, SiegeMat.Planks, centre, rot, Vector3.one * side * 0.94f, side * 0.03f);
            float half = side * 0.5f, beamW = side * 0.09f;
            foreach (int sx in new[] { -1, 1 })
                foreach (int sz in new[] { -1, 1 })
                {
                    // Each sign pair places three beams: a full-height corner post, a beam along x
                    // and a beam along z. The horizontal beams are shortened by 2·beamW so they
                    // fit between the posts. In all this covers the twelve edges.
                    BevelBox(b, SiegeMat.Beam, centre + rot * new Vector3(sx * (half - beamW * 0.5f), 0, sz * (half - beamW * 0.5f)),
                        rot, new Vector3(beamW, side, beamW), beamW * 0.25f);
                    BevelBox(b, SiegeMat.Beam, centre + rot * new Vector3(0, sx * (half - beamW * 0.5f), sz * (half - beamW * 0.5f)),
                        rot, new Vector3(side - 2 * beamW, beamW, beamW), beamW * 0.25f);
                    BevelBox(b, SiegeMat.Beam, centre + rot * new Vector3(sx * (half - beamW * 0.5f), sz * (half - beamW * 0.5f), 0),
                        rot, new Vector3(beamW, beamW, side - 2 * beamW), beamW * 0.25f);
                }

            // One diagonal brace on each of the two z faces runs from the lower corner to the
            // opposite upper corner. It is set 0.01 in from the face plane, and facing n lays its
            // depth along the face normal.
            foreach (int s in new[] { -1, 1 })
            {
                var n = rot * new Vector3(0, 0, s);
                BevelBeam(b, SiegeMat.Beam,
                    centre + rot * new Vector3(-half + beamW, -half + beamW, s * (half - 0.01f)),
                    centre + rot * new Vector3(half - beamW, half - beamW, s * (half - 0.01f)),
                    beamW * 0.8f, beamW * 0.5f, n, beamW * 0.15f);
            }
        }

        private static void IntroWheel(Batch b, Vector3 centre, float r, float width)
        {
            // Wheel: a wooden rim, an iron tyre, six spokes from the hub, a turned
            // hub and an iron axle cap.
            Ring(b, SiegeMat.Beam, centre, Vector3.right, r - 0.07f, 0.07f, 20, 6, width * 0.5f / 0.07f * 0.8f);
            // The rim tube reaches radius r. The tyre is centred at r − 0.01 and reaches r + 0.02,
            // so it wraps over the rim's outer edge.
            Ring(b, SiegeMat.Iron, centre, Vector3.right, r - 0.01f, 0.03f, 20, 4, width * 0.5f / 0.03f * 0.9f);
            for (int k = 0; k < 6; k++)
            {
                // Six spokes 60° apart lie in the y–z plane. They run from 0.12 out to r − 0.1,
                // which keeps them inside the rim.
                float a = k * Mathf.PI / 3;
                var dir = V(0, Mathf.Sin(a), Mathf.Cos(a));
                BevelBeam(b, SiegeMat.Beam, centre + dir * 0.12f, centre + dir * (r - 0.1f), 0.07f, 0.07f, Vector3.right, 0.015f);
            }
            // The hub is turned along x from −0.7·width to +0.7·width. The axle cap ball sits just
            // past its outer end, at 0.72·width.
            Lathe(b, SiegeMat.Beam, centre - V(width * 0.7f, 0, 0), Vector3.right,
                new[] { new Vector2(0.1f, 0), new Vector2(0.16f, width * 0.35f), new Vector2(0.16f, width * 1.05f), new Vector2(0.1f, width * 1.4f) }, 10, true, true, 0, SiegeMat.BeamEnd);
            Ball(b, SiegeMat.Iron, centre + V(width * 0.72f, 0, 0), V(0.04f, 0.07f, 0.07f), 3, 7);
        }

        private static void IntroBarrels(Batch b, Vector3 p, int seed)
        {
            for (int i = 0; i < 3; i++)
            {
                // The three barrels stand at x −0.85, 0 and 0.85, each with a seeded z offset.
                var bp = p + V((i - 1) * 0.85f, 0, Hash(i, seed) * 0.4f);
                // The last barrel gets a fixed 4° lean about z and keeps its yaw. The other two
                // get a seeded yaw and stand upright.
                var tilt = i == 2 ? Quaternion.Euler(0, 0, -4) : Quaternion.Euler(0, Hash(i, seed + 1) * 360, 0);
                // Each barrel's size is 1 plus 0.06·(Hash − 0.5), and each gets its own seed, seed
                // + i, for its stave jitter.
                PropBarrel(b, bp, 1f + 0.06f * (Hash(i, seed + 2) - 0.5f), seed + i, tilt);
            }
        }

        private static void IntroCrates(Batch b, Vector3 p, int seed)
        {
            PropCrate(b, p, 0.9f, 4f);
            PropCrate(b, p + V(0.95f, 0, 0.1f), 0.7f, -6f);
            // The third item sits at height 0.9, on top of the first crate, whose side is 0.9. An
            // even seed gives a crate there and any other seed gives a sack.
            if (seed % 2 == 0)
                PropCrate(b, p + V(0.2f, 0.9f, 0), 0.6f, 25f);
            else
                PropSack(b, p + V(0.1f, 0.9f, 0), 0.8f, seed);
        }
    }
}
