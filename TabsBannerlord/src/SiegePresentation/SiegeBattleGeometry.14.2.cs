/*
 * Procedurally builds triangle meshes for a siege scene into a Batch, grouped by SiegeMat. The
 * low-level shapes (an ellipsoid, a torus, a chamfered box, a beam between two points, a flat
 * tapered blade and a jointed rope) turn parametric grids into triangles through TriN and Face.
 * Each shape scales its texture coordinates by the inverse of SiegeTextures.UvScale for its
 * material. The model methods stack those shapes at fixed offsets to assemble weapons, a shield, a
 * helmet, barrels, crates and a wheel. Every method is static and writes only to the Batch passed
 * in, and EmitTransformed copies an already built Batch into another with an offset, rotation and
 * scale.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        /// <summary>
        /// Ellipsoid on a latitude/longitude grid: j runs from the +Y pole (j = 0) to the -Y pole
        /// (j = rings), and i runs around the sides. Radii scale the unit sphere before rotation.
        /// With the defaults, 6 rings × 10 sides give 100 triangles, because the two pole bands
        /// emit only one triangle per quad.
        /// </summary>
        private static void Ball(Batch b, SiegeMat m, Vector3 centre, Vector3 radii, int rings = 6, int sides = 10, Quaternion? rotation = null, float lump = 0f, int seed = 0)
        {
            Quaternion q = rotation ?? Quaternion.identity;
            float uvs = 1.0f / SiegeTextures.UvScale(m);
            // The largest of the three radii, not an average, sets the texture spacing in both U
            // and V.
            float meanRadii = Mathf.Max(radii.x, Mathf.Max(radii.y, radii.z));
            Vector3 Dir(int i, int j)
            {
                float th = Mathf.PI * j / rings;
                float ph = 2f * Mathf.PI * i / sides;
                return new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph));
            }
            // Scales the radius of each non-pole vertex by 1 + lump·(2·Hash − 1), so lump 0.1 with
            // a Hash of 0.75 gives 1.05. The poles stay at 1 so that all slices still meet at one
            // point. Using i % sides makes column `sides` hash like column 0, which keeps the seam
            // closed.
            float Bump(int i, int j) => lump <= 0f || j == 0 || j == rings ? 1f : 1f + lump * (Hash(((i % sides) + (j * 31)), seed + 11) - 0.5f) * 2f;
            Vector3 P(int i, int j) { Vector3 d = Dir(i, j); return centre + q * Vector3.Scale(d, radii) * Bump(i, j); }
            // Dividing the direction by the radii gives the ellipsoid's surface gradient, so
            // stretched balls shade correctly. The normal ignores Bump, so lumpy balls keep smooth
            // shading.
            Vector3 N(int i, int j) { Vector3 d = Dir(i, j); return (q * new Vector3(d.x / radii.x, d.y / radii.y, d.z / radii.z)).normalized; }
            // U walks a full circumference of 2π·r across the sides, and V walks half of it from
            // pole to pole, both measured in world units times uvs.
            Vector2 U(int i, int j) => new Vector2(i * meanRadii * 2f * Mathf.PI / sides * uvs, j * meanRadii * Mathf.PI / rings * uvs);
            for (int j = 0; j < rings; j++)
                for (int i = 0; i < sides; i++)
                {
                    // In the top band, P(i, 0) and P(i+1, 0) are both the pole, so this triangle
                    // would have zero area and is skipped.
                    if (j > 0) TriN(b, m, P(i, j), P(i + 1, j), P(i + 1, j + 1), N(i, j), N(i + 1, j), N(i + 1, j + 1), U(i, j), U(i + 1, j), U(i + 1, j + 1));
                    // In the last band, P(i, rings) and P(i+1, rings) coincide at the bottom pole,
                    // so this triangle is skipped for the same reason.
                    if (j < rings - 1) TriN(b, m, P(i, j), P(i + 1, j + 1), P(i, j + 1), N(i, j), N(i + 1, j + 1), N(i, j + 1), U(i, j), U(i + 1, j + 1), U(i, j + 1));
                }
        }

        /// <summary>
        /// Torus around axis. radius reaches the tube centre and thickness is the tube diameter, so
        /// the outer edge lies at radius + thickness/2. The ring is swept in the x–z plane from
        /// Basis, and the tube bulges along up. yScale stretches the tube along up only.
        /// </summary>
        private static void Ring(Batch b, SiegeMat m, Vector3 centre, Vector3 axis, float radius, float thickness, int segments = 16, int sides = 6, float yScale = 1f)
        {
            Basis(axis, out Vector3 up, out Vector3 x, out Vector3 z);
            float uvs = 1.0f / SiegeTextures.UvScale(m);
            Vector3 P(int i, int j, out Vector3 n)
            {
                float th = i * 2f * Mathf.PI / segments, ph = j * 2f * Mathf.PI / sides;
                // ph = 0 is the outer equator of the tube (rr = radius + thickness/2), and ph = π
                // is the inner one.
                float rr = radius + thickness * 0.5f * Mathf.Cos(ph);
                Vector3 rad = (x * Mathf.Cos(th) + z * Mathf.Sin(th));
                // The normal leaves out yScale, so a band flattened or stretched with yScale 1.6
                // still shades like a round tube.
                n = rad * Mathf.Cos(ph) + up * Mathf.Sin(ph);
                return centre + rad * rr + up * (Mathf.Sin(ph) * thickness * 0.5f * yScale);
            }
            float r = radius;
            for (int i = 0; i < segments; i++)
                for (int j = 0; j < sides; j++)
                {
                    // Index i + 1 = segments and j + 1 = sides land on the same angles as index 0,
                    // which closes the torus in both directions.
                    Vector3 p00 = P(i, j, out Vector3 n00), p10 = P(i + 1, j, out Vector3 n10), p01 = P(i, j + 1, out Vector3 n01), p11 = P(i + 1, j + 1, out Vector3 n11);
                    // U advances radius·0.4 per segment whatever the segment count, and V advances
                    // thickness per tube step.
                    Vector2 u00 = new Vector2(i * r * 0.4f * uvs, j * thickness * uvs);
                    Vector2 u10 = new Vector2((i + 1) * r * 0.4f * uvs, j * thickness * uvs);
                    Vector2 u01 = new Vector2(i * r * 0.4f * uvs, (j + 1) * thickness * uvs);
                    Vector2 u11 = new Vector2((i + 1) * r * 0.4f * uvs, (j + 1) * thickness * uvs);
                    TriN(b, m, p00, p10, p11, n00, n10, n11, u00, u10, u11);
                    TriN(b, m, p00, p11, p01, n00, n11, n01, u00, u11, u01);
                }
        }

        /// <summary>
        /// Box of full size, centred and rotated, with every edge and corner cut by a flat chamfer
        /// of width bevel. It emits 6 inset faces in m, then 12 edge strips and 8 corner pieces in
        /// edgeMat, or in m when edgeMat is null.
        /// </summary>
        private static void BevelBox(Batch b, SiegeMat m, Vector3 centre, Quaternion rotation, Vector3 size, float bevel, SiegeMat? edgeMat = null)
        {
            Vector3 h = size * 0.5f;
            // Capping the bevel at 90% of the smallest half extent keeps inner positive, so faces
            // never cross over. For example, the sword crossguard (0.036 × 0.26 × 0.05) caps at
            // 0.0162, so its 0.010 passes unchanged.
            bevel = Mathf.Min(bevel, Mathf.Min(h.x, Mathf.Min(h.y, h.z)) * 0.9f);
            Vector3 inner = h - Vector3.one * bevel;
            // corner = signed half-extents minus bevel chamfer
            Vector3 C(int sx, int sy, int sz, int axis)
            {
                Vector3 c = new Vector3(sx * inner.x, sy * inner.y, sz * inner.z);
                // Each box corner yields three points, one per axis, each pushed back out by bevel
                // along that axis; every face meeting at that corner uses the point for its own
                // axis.
                if (axis == 0) c.x += sx * bevel; else if (axis == 1) c.y += sy * bevel; else c.z += sz * bevel;
                return centre + rotation * c;
            }
            Vector3 R(Vector3 lp) => rotation * lp;
            SiegeMat lm = edgeMat ?? m;
            foreach (int s in new[] { -1, 1 })
            {
                // Each main face takes the points pushed along its own axis, so it lies at the
                // full half extent but stops bevel short of each edge.
                Face(b, m, R(new Vector3(s, 0, 0)), C(s, -1, -1, 0), C(s, 1, -1, 0), C(s, 1, 1, 0), C(s, -1, 1, 0));
                Face(b, m, R(new Vector3(0, s, 0)), C(-1, s, -1, 1), C(1, s, -1, 1), C(1, s, 1, 1), C(-1, s, 1, 1));
                Face(b, m, R(new Vector3(0, 0, s)), C(-1, -1, s, 2), C(1, -1, s, 2), C(1, 1, s, 2), C(-1, 1, s, 2));
            }
            // With no bevel, the main faces already meet, and the strips and corners would have no
            // area.
            if (bevel <= 1e-4f) return;
            foreach (int s in new[] { -1, 1 })
                foreach (int t in new[] { -1, 1 })
                {
                    // Strip along X at y = s, z = t joins the Y-face points to the Z-face points
                    // of the same two corners. The next two lines do the same for the edges along
                    // Y and along Z.
                    Face(b, lm, R(new Vector3(0, s, t)), C(-1, s, t, 1), C(1, s, t, 1), C(1, s, t, 2), C(-1, s, t, 2));
                    Face(b, lm, R(new Vector3(s, 0, t)), C(s, -1, t, 0), C(s, 1, t, 0), C(s, 1, t, 2), C(s, -1, t, 2));
                    Face(b, lm, R(new Vector3(s, t, 0)), C(s, t, -1, 0), C(s, t, 1, 0), C(s, t, 1, 1), C(s, t, -1, 1));
                }
            // Closes the small gap where three strips meet, using the three pushed points of that
            // corner with the fourth corner left null.
            foreach (int sx in new[] { -1, 1 })
                foreach (int sy in new[] { -1, 1 })
                    foreach (int sz in new[] { -1, 1 })
                        Face(b, lm, R(new Vector3(sx, sy, sz)), C(sx, sy, sz, 0), C(sx, sy, sz, 1), C(sx, sy, sz, 2), null);
        }

        /// <summary>
        /// Box spanning from → to: width across, the segment length along it, and depth toward
        /// facing projected square to the segment. A segment shorter than 1e-3 emits nothing.
        /// </summary>
        private static void BevelBeam(Batch b, SiegeMat m, Vector3 from, Vector3 to, float width, float depth, Vector3 facing, float bevel, SiegeMat? edgeMat = null)
        {
            Vector3 d = to - from;
            float length = d.magnitude;
            if (length < 1e-3f) return;
            d /= length;
            Vector3 up = Vector3.ProjectOnPlane(facing, d);
            // When facing is parallel to the beam, the code falls back to world up, or to world
            // forward if the beam is near vertical, so that LookRotation gets a usable direction.
            if (up.sqrMagnitude < 1e-6f) up = Vector3.ProjectOnPlane(Mathf.Abs(d.y) > 0.9f ? Vector3.forward : Vector3.up, d);
            // up is already square to d, so local Z points along up and local Y exactly along d.
            // The size (width, length, depth) therefore maps to across, along and toward facing.
            Quaternion rot = Quaternion.LookRotation(up.normalized, d);
            BevelBox(b, m, (from + to) * 0.5f, rot, new Vector3(width, length, depth), bevel, edgeMat);
        }

        private static void Blade(Batch b, SiegeMat m, Vector3 origin, Vector3 ax, Vector3 ay, Vector2[] outline, Vector2 hub, float thickness, float edge)
        {
            // Extruded flat blade in its own plane: both faces taper from `thickness` at the hub to `edge` at the rim.
            Vector3 normal = Vector3.Cross(ax, ay).normalized;
            // The outline is a polygon in the ax/ay plane, closed from its last point back to its
            // first. Each face is a fan from the hub, so every outline edge must be seen from the
            // hub for the fan to cover it without overlap.
            Vector3 P(Vector2 pt, float side, float t)
            {
                Vector3 lp = origin + ax * pt.x + ay * pt.y + normal * side * t * 0.5f;
                return lp;
            }
            int n = outline.Length;
            foreach (float side in new[] { -1f, 1f })
            {
                // The hub point lies thickness/2 off the plane and every rim point edge/2 off it;
                // on the sword this is 0.012 against 0.002.
                Vector3 thick = P(hub, side, thickness);
                for (int i = 0; i < n; i++)
                    Face(b, m, normal * side, thick, P(outline[i], side, edge), P(outline[(i + 1) % n], side, edge), null);
            }
            // Rim strips close the gap between the two faces only when the edge has real width;
            // below 5e-4 the faces meet at the rim.
            if (edge > 5e-4f)
                for (int i = 0; i < n; i++)
                {
                    Vector2 a = outline[i], c = outline[(i + 1) % n];
                    Vector2 mid = (a + c) * 0.5f - hub;
                    // The rim normal points in the blade plane from the hub toward the midpoint of
                    // this outline edge, which is outward when the hub lies inside the outline.
                    Vector3 rim = (ax * mid.x + ay * mid.y).normalized;
                    Face(b, m, rim, P(a, -1f, edge), P(c, -1f, edge), P(c, 1f, edge), P(a, 1f, edge));
                }
        }

        /// <summary>
        /// Draws one Log per consecutive pair of points and a small ball at every interior point to
        /// fill the bend. For example, 4 points give 3 logs and 2 balls, while fewer than two
        /// points give nothing.
        /// </summary>
        private static void Rope(Batch b, SiegeMat m, IList<Vector3> points, float radius, int sides = 5)
        {
            for (int i = 0; i < points.Count - 1; i++)
                Log(b, m, points[i], points[i + 1], radius, sides);
            for (int i = 1; i < points.Count - 1; i++)
                Ball(b, m, points[i], Vector3.one * radius, 3, sides);
        }

        /// <summary>
        /// Copies each triangle of source into target under the same material, since part index i
        /// is cast back to SiegeMat. Vertices are stored three per triangle alongside matching
        /// normals and UVs. Positions are scaled, then rotated, then offset; normals are only
        /// rotated, and UVs are copied as they are.
        /// </summary>
        private static void EmitTransformed(Batch target, Batch source, Vector3 offset, Quaternion rotation, float scale = 1f)
        {
            for (int i = 0; i < source.Parts.Length; i++)
            {
                Part p = source.Parts[i];
                // Materials that source never used have no part.
                if (p == null) continue;
                for (int t = 0; t < p.Vertices.Count; t += 3)
                    target.Tri((SiegeMat)i,
                        offset + rotation * (p.Vertices[t] * scale), offset + rotation * (p.Vertices[t + 1] * scale), offset + rotation * (p.Vertices[t + 2] * scale),
                        rotation * p.Normals[t], rotation * p.Normals[t + 1], rotation * p.Normals[t + 2], p.Uvs[t], p.Uvs[t + 1], p.Uvs[t + 2]);
            }
        }

        /// <summary>
        /// Built along +Y from the pommel at -0.135 to the blade tip at 0.99, with the crossguard
        /// at 0.105. The blade outline starts at 0.125, just above the guard, and its hub is at
        /// 0.5.
        /// </summary>
        private static void SwordModel(Batch b)
        {
            // pommel
            Ball(b, SiegeMat.Gold, V(0, -0.135f, 0), V(0.036f, 0.034f, 0.036f), 5, 8);
            // grip (leather) with gold rings at both ends
            Lathe(b, SiegeMat.Hide, V(0, -0.11f, 0), Vector3.up,
                new[] { new Vector2(0.022f, 0f), new Vector2(0.026f, 0.1f), new Vector2(0.022f, 0.2f) }, 7, false);
            // Rings at -0.105 and 0.085 sit at the two ends of the grip, which starts at -0.11.
            foreach (float y in new[] { -0.105f, 0.085f })
                Ring(b, SiegeMat.Gold, V(0, y, 0), Vector3.up, 0.024f, 0.008f, 10, 4);
            // crossguard bar, blades face forward so the bar's wide axis is depth
            BevelBeam(b, SiegeMat.Iron, V(-0.13f, 0.105f, 0), V(0.13f, 0.105f, 0), 0.036f, 0.05f, Vector3.forward, 0.010f);
            // Iron balls at ±0.14 cap the bar just past its ±0.13 ends.
            foreach (float s in new[] { -1f, 1f })
                Ball(b, SiegeMat.Iron, V(s * 0.14f, 0.11f, 0), Vector3.one * 0.026f, 4, 7);
            // ricasso, sunken into the crossguard
            Lathe(b, SiegeMat.Iron, V(0, 0.12f, 0), Vector3.up,
                new[] { new Vector2(0.03f, 0f), new Vector2(0.022f, 0.04f) }, 6, false);
            // spatulate single-handed blade
            Blade(b, SiegeMat.Iron, V(0, 0, 0), Vector3.right, Vector3.up, new[] {
                new Vector2(-0.034f, 0.125f), new Vector2(0.034f, 0.125f), new Vector2(0.030f, 0.84f),
                new Vector2(0f, 0.99f), new Vector2(-0.030f, 0.84f) }, new Vector2(0, 0.50f), 0.024f, 0.004f);
        }

        /// <summary>
        /// The haft runs from -0.28 to 0.78, with the butt ball at -0.29. The head cap box spans y
        /// 0.54 to 0.74 over wings spanning 0.41 to 0.79, and the spike lies on the -X side.
        /// </summary>
        private static void AxeModel(Batch b)
        {
            // smooth ash haft with a flat butt cap
            Log(b, SiegeMat.Beam, V(0, -0.28f, 0), V(0, 0.78f, 0), 0.024f, 7, true, SiegeMat.BeamEnd);
            Ball(b, SiegeMat.Beam, V(0, -0.29f, 0), Vector3.one * 0.030f, 4, 7);
            // rawhide binding over the taper and at the head collar
            foreach (float y in new[] { -0.10f, 0.02f })
                Ring(b, SiegeMat.Hide, V(0, y, 0), Vector3.up, 0.026f, 0.009f, 10, 4);
            // steel head cap over flat-ground steel wings: belly follows the curve of the cutting edge
            BevelBox(b, SiegeMat.Iron, V(-0.005f, 0.64f, 0), Quaternion.identity, V(0.07f, 0.2f, 0.06f), 0.012f);
            // The hub (0.12, 0.62) lies inside the wing outline, so the fan covers it and the rim
            // normals point outward.
            Blade(b, SiegeMat.Iron, V(0, 0, 0), Vector3.right, Vector3.up, new[] {
                new Vector2(0.020f, 0.56f), new Vector2(0.12f, 0.50f), new Vector2(0.20f, 0.41f),
                new Vector2(0.26f, 0.46f), new Vector2(0.28f, 0.62f), new Vector2(0.26f, 0.76f),
                new Vector2(0.19f, 0.79f), new Vector2(0.10f, 0.73f), new Vector2(0.02f, 0.73f) },
                new Vector2(0.12f, 0.62f), 0.05f, 0.006f);
            // short spike behind the head
            Blade(b, SiegeMat.Iron, V(0, 0, 0), Vector3.right, Vector3.up, new[] {
                new Vector2(-0.02f, 0.60f), new Vector2(-0.02f, 0.68f), new Vector2(-0.09f, 0.64f) },
                new Vector2(-0.04f, 0.64f), 0.04f, 0.008f);
        }

        /// <summary>
        /// The shaft runs from -0.68 to 1.56, with the butt spike starting at -0.76 and the socket
        /// at 1.5. The rawhide rings sit at 1.45 and 1.42, and the head runs from 1.64 to its tip
        /// at 2.04 around a hub at 1.82.
        /// </summary>
        private static void SpearModel(Batch b)
        {
            // shaft with steel butt spike, a steel socket and rawhide binding below the head
            Log(b, SiegeMat.Beam, V(0, -0.68f, 0), V(0, 1.56f, 0), 0.024f, 7);
            Lathe(b, SiegeMat.Iron, V(0, -0.76f, 0), Vector3.up,
                new[] { new Vector2(0f, 0f), new Vector2(0.022f, 0.03f), new Vector2(0.028f, 0.09f) }, 7, false);
            Lathe(b, SiegeMat.Iron, V(0, 1.5f, 0), Vector3.up,
                new[] { new Vector2(0.030f, 0f), new Vector2(0.026f, 0.10f), new Vector2(0.016f, 0.17f) }, 7, true);
            foreach (float y in new[] { 1.45f, 1.42f })
                Ring(b, SiegeMat.Hide, V(0, y, 0), Vector3.up, 0.027f, 0.010f, 10, 4);
            // leaf-shaped head
            Blade(b, SiegeMat.Iron, V(0, 0, 0), Vector3.right, Vector3.up, new[] {
                new Vector2(0f, 1.64f), new Vector2(0.05f, 1.74f), new Vector2(0.055f, 1.84f),
                new Vector2(0f, 2.04f), new Vector2(-0.055f, 1.84f), new Vector2(-0.05f, 1.74f) },
                new Vector2(0f, 1.82f), 0.03f, 0.004f);
        }

        /// <summary>
        /// Arc(u) for u in [-1, 1] runs y from -0.82 to 0.82 and bows back to z = -0.16 at the grip
        /// (u = 0), with both tips at z = 0.
        /// </summary>
        private static void BowModel(Batch b)
        {
            // recurve limb stave, thick through the grip and tapering to the nocked tips
            Vector3 Arc(float u) { return V(0, u * 0.82f, -0.16f * (1f - u * u)); }
            const int steps = 10;
            for (int i = 0; i < steps; i++)
            {
                float u0 = -1f + 2f * i / steps, u1 = -1f + 2f * (i + 1) / steps;
                // The segment radius comes from the midpoint u and falls from 0.026 at the grip
                // toward 0.012 at the tips. For i = 0, u0 = -1 and u1 = -0.8 give a midpoint of
                // -0.9, so the radius is 0.012 + 0.014·0.1 = 0.0134.
                float r0 = 0.012f + 0.014f * (1f - Mathf.Abs((u0 + u1) * 0.5f));
                Log(b, SiegeMat.Beam, Arc(u0), Arc(u1), r0, 6);
                // Joint balls at interior u0 fill the bends, and their radius uses u0 itself. For
                // u0 = -0.8 this gives 0.0148, between the neighbouring segment radii of 0.0134
                // and 0.0162.
                if (i > 0) Ball(b, SiegeMat.Beam, Arc(u0), Vector3.one * (0.012f + 0.014f * (1f - Mathf.Abs(u0))), 3, 6);
            }
            foreach (float u in new[] { -1f, 1f })
                Ball(b, SiegeMat.BeamEnd, Arc(u), Vector3.one * 0.017f, 3, 6);
            // rawhide grip
            Lathe(b, SiegeMat.Hide, Arc(0f) - V(0, 0.08f, 0), Vector3.up,
                new[] { new Vector2(0.030f, 0f), new Vector2(0.033f, 0.08f), new Vector2(0.030f, 0.16f) }, 7, false);
            // string straight between the tips
            Log(b, SiegeMat.Canvas, Arc(-1f), Arc(1f), 0.0045f, 4);
        }

        /// <summary>
        /// Disc facing +Z. The painted dish builds along +Z and the plank backing along -Z, both
        /// from z = -0.02.
        /// </summary>
        private static void ShieldModel(Batch b, float r = 0.37f, SiegeMat paint = SiegeMat.PaintedBlue)
        {
            // Convex painted dish with a plank backing.
            Lathe(b, paint, V(0, 0, -0.02f), Vector3.forward,
                new[] { new Vector2(r, 0f), new Vector2(r * 0.96f, 0.03f), new Vector2(r * 0.6f, 0.05f), new Vector2(0f, 0.058f) }, 18, false);
            Lathe(b, SiegeMat.Planks, V(0, 0, -0.02f), -Vector3.forward,
                new[] { new Vector2(r, 0f), new Vector2(r * 0.9f, 0.012f), new Vector2(0f, 0.016f) }, 18, false);
            // steel rim band
            Ring(b, SiegeMat.Iron, V(0, 0, -0.005f), Vector3.forward, r, 0.022f, 22, 5, 1.3f);
            // boss dome, then a circle of rivets
            Lathe(b, SiegeMat.Iron, V(0, 0, 0.03f), Vector3.forward,
                new[] { new Vector2(0.10f, 0f), new Vector2(0.09f, 0.02f), new Vector2(0.06f, 0.05f), new Vector2(0f, 0.065f) }, 12, false);
            // Eight rivets every 45° on a circle of 0.8·r, which is 0.296 with the default r.
            for (int i = 0; i < 8; i++)
            {
                float ang = i * Mathf.PI / 4;
                Ball(b, SiegeMat.Iron, V(Mathf.Cos(ang) * r * 0.8f, Mathf.Sin(ang) * r * 0.8f, 0.022f), Vector3.one * 0.014f, 3, 5);
            }
            // gilded bars either side of the boss
            BevelBeam(b, SiegeMat.Gold, V(-r * 0.93f, 0, 0.044f), V(-0.1f, 0, 0.052f), 0.07f, 0.012f, Vector3.forward, 0.004f);
            BevelBeam(b, SiegeMat.Gold, V(0.1f, 0, 0.052f), V(r * 0.93f, 0, 0.044f), 0.07f, 0.012f, Vector3.forward, 0.004f);
        }

        /// <summary>
        /// The dome profile is a quarter ellipse of 7 points at 15° steps, from (0.15, 0) to (0,
        /// 0.17). A ring at radius 0.15 trims its base, and a gold knob at 0.175 sits just above
        /// the crown. A box at z = -0.155, just outside the 0.15 radius on the -Z side, hangs from
        /// y 0.02 down to -0.10.
        /// </summary>
        private static void HelmetModel(Batch b)
        {
            List<Vector2> nasal = new List<Vector2>();
            for (int i = 0; i <= 6; i++)
            {
                float ang = Mathf.PI / 2f * i / 6f;
                nasal.Add(new Vector2(0.15f * Mathf.Cos(ang), 0.17f * Mathf.Sin(ang)));
            }
            Lathe(b, SiegeMat.Iron, V(0, 0, 0), Vector3.up, nasal.ToArray(), 12, false);
            Ring(b, SiegeMat.Iron, V(0, 0.01f, 0), Vector3.up, 0.15f, 0.014f, 14, 4);
            Ball(b, SiegeMat.Gold, V(0, 0.175f, 0), Vector3.one * 0.020f, 3, 6);
            BevelBox(b, SiegeMat.Iron, V(0, -0.04f, -0.155f), Quaternion.identity, V(0.030f, 0.12f, 0.020f), 0.006f);
        }

        /// <summary>
        /// foot is the bottom centre, and scale sets a height of 1·scale with the widest radius
        /// 0.4·scale at mid-height. tilt only changes the axis the barrel is built along.
        /// </summary>
        private static void PropBarrel(Batch b, Vector3 foot, float scale, int seed, Quaternion? tilt = null)
        {
            Vector3 axis = (tilt ?? Quaternion.identity) * Vector3.up;
            float rw = 0.40f * scale, height = 1.0f * scale;
            Vector2[] outline =
            {
                new Vector2(rw * 0.82f, 0f), new Vector2(rw * 0.93f, height * 0.15f), new Vector2(rw, height * 0.5f),
                new Vector2(rw * 0.93f, height * 0.85f), new Vector2(rw * 0.82f, height),
            };
            // Hash(seed, 1) passes a per-barrel value into Lathe.
            Lathe(b, SiegeMat.Beam, foot, axis, outline, 14, true, false, Hash(seed, 1));
            // The lid is sunk 0.03·scale below the top of the staves.
            Lathe(b, SiegeMat.BeamEnd, foot + axis * (height - 0.03f * scale), axis,
                new[] { new Vector2(rw * 0.82f, 0.03f * scale), new Vector2(rw * 0.78f, 0f), new Vector2(0f, 0f) }, 14, false);
            // iron bands at the girths, riding the curve with a clear gap to the stave
            foreach (float t in new[] { 0.1f, 0.3f, 0.7f, 0.9f })
            {
                // The band radius goes linearly from 0.86·rw at the ends to rw at the middle, plus
                // 0.012·scale of clearance. At t = 0.1 and scale 1, the weight 0.2 gives 0.344 +
                // 0.0112 + 0.012 = 0.3672.
                float bulge = Mathf.Lerp(rw * 0.86f, rw, 1f - Mathf.Abs(t - 0.5f) * 2f) + 0.012f * scale;
                Ring(b, SiegeMat.Iron, foot + axis * height * t, axis, bulge, 0.022f * scale, 16, 4, 1.6f);
            }
        }

        /// <summary>
        /// foot is the bottom centre, side the edge length and yaw a rotation in degrees about Y. A
        /// panel box 0.94·side wide sits inside frame beams lh = 0.09·side thick.
        /// </summary>
        private static void PropCrate(Batch b, Vector3 foot, float side, float yaw)
        {
            Quaternion rot = Quaternion.Euler(0, yaw, 0);
            Vector3 c = foot + Vector3.up * side * 0.5f;
            BevelBox(b, SiegeMat.Planks, c, rot, Vector3.one * side * 0.94f, side * 0.03f);
            float hh = side * 0.5f, lh = side * 0.09f;
            // beveled frame beams along all twelve edges
            foreach (int a in new[] { -1, 1 })
                foreach (int t in new[] { -1, 1 })
                {
                    // Centres at hh − lh/2 put each beam flush with the outer faces. Vertical
                    // posts run the full side, while horizontal beams are side − 2·lh long so they
                    // end against the posts; the 4 loop passes × 3 beams give the twelve edges.
                    // For side 0.9, lh is 0.081, the offset 0.4095 and the horizontal length
                    // 0.738.
                    BevelBox(b, SiegeMat.Beam, c + rot * new Vector3(a * (hh - lh * 0.5f), 0, t * (hh - lh * 0.5f)), rot, new Vector3(lh, side, lh), lh * 0.25f);
                    BevelBox(b, SiegeMat.Beam, c + rot * new Vector3(0, a * (hh - lh * 0.5f), t * (hh - lh * 0.5f)), rot, new Vector3(side - 2 * lh, lh, lh), lh * 0.25f);
                    BevelBox(b, SiegeMat.Beam, c + rot * new Vector3(a * (hh - lh * 0.5f), t * (hh - lh * 0.5f), 0), rot, new Vector3(lh, lh, side - 2 * lh), lh * 0.25f);
                }
            // diagonal brace across the front and back faces
            foreach (int face in new[] { -1, 1 })
            {
                // Facing lz puts the brace depth along the face normal, and its ends are inset by
                // lh so they stay inside the frame.
                Vector3 lz = rot * new Vector3(0, 0, face);
                BevelBeam(b, SiegeMat.Beam, c + rot * new Vector3(-hh + lh, -hh + lh, face * (hh - 0.01f)), c + rot * new Vector3(hh - lh, hh - lh, face * (hh - 0.01f)), lh * 0.8f, lh * 0.5f, lz, lh * 0.15f);
            }
        }

        private static void IntroWheel(Batch b, Vector3 centre, float radius, float width)
        {
            // facing +X; machinery wheel with a heavy rim and a hub drum through the axle
            Ring(b, SiegeMat.Beam, centre, Vector3.right, radius - 0.07f, 0.07f, 20, 6, width * 0.5f / 0.07f * 0.8f);
            Ring(b, SiegeMat.Iron, centre, Vector3.right, radius - 0.01f, 0.03f, 20, 4, width * 0.5f / 0.03f * 0.9f);
            // Six spokes every 60° in the YZ plane run from 0.12 out to radius − 0.10, just
            // reaching into the rim, whose inner edge is at radius − 0.105.
            for (int i = 0; i < 6; i++)
            {
                float ang = i * Mathf.PI / 3;
                Vector3 dir = V(0, Mathf.Sin(ang), Mathf.Cos(ang));
                BevelBeam(b, SiegeMat.Beam, centre + dir * 0.12f, centre + dir * (radius - 0.10f), 0.07f, 0.07f, Vector3.right, 0.015f);
            }
            // The hub drum starts 0.7·width on the -X side with a profile 1.4·width long, so it is
            // centred. The iron cap at +0.72·width sits just past its far end.
            Lathe(b, SiegeMat.Beam, centre - V(width * 0.7f, 0, 0), Vector3.right,
                new[] { new Vector2(0.10f, 0f), new Vector2(0.16f, width * 0.35f), new Vector2(0.16f, width * 1.05f), new Vector2(0.10f, width * 1.4f) },
                10, true, true, 0f, SiegeMat.BeamEnd);
            Ball(b, SiegeMat.Iron, centre + V(width * 0.72f, 0, 0), V(0.04f, 0.07f, 0.07f), 3, 7);
        }

        /// <summary>
        /// Three barrels stand 0.85 apart along X, shifted in Z by Hash·0.4 and scaled by 1 +
        /// 0.06·(Hash − 0.5). A yaw about Y leaves a barrel's axis vertical, so only the third
        /// barrel, rolled -4° about Z, leans.
        /// </summary>
        private static void IntroBarrels(Batch b, Vector3 p, int seed)
        {
            for (int i = 0; i < 3; i++)
            {
                Vector3 at = p + V((i - 1) * 0.85f, 0, Hash(i, seed) * 0.4f);
                Quaternion tilt = i == 2 ? Quaternion.Euler(0, 0, -4) : Quaternion.Euler(0, Hash(i, seed + 1) * 360, 0);
                PropBarrel(b, at, 1f + 0.06f * (Hash(i, seed + 2) - 0.5f), seed + i, tilt);
            }
        }

        /// <summary>
        /// Two crates stand on the ground, and a third item sits at y 0.90, the height of the first
        /// 0.9 crate. An even seed puts a smaller crate there; any odd seed, including a negative
        /// one whose remainder is -1, gives a sack.
        /// </summary>
        private static void IntroCrates(Batch b, Vector3 p, int seed)
        {
            PropCrate(b, p, 0.9f, 4f);
            PropCrate(b, p + V(0.95f, 0, 0.10f), 0.7f, -6f);
            if (seed % 2 == 0)
                PropCrate(b, p + V(0.2f, 0.90f, 0), 0.6f, 25f);
            else
                PropSack(b, p + V(0.1f, 0.9f, 0), 0.8f, seed);
        }
    }
}
