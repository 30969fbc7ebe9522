/*
 * Turns a weapon class and a list of catalogue part ids into a flat-shaded Unity mesh. Build, or
 * BuildArms for the shield, bow, crossbow and missile families, looks the parts up and picks a
 * builder. Each builder appends triangles to one shared Geometry through its primitives, tags
 * every triangle with a material role, and records metadata such as the tip, hit box, length, bow
 * string range or shield outline. Shapes are chosen by case-insensitive substring tests on each
 * part's Shape name, so the order of the checks decides between overlapping names. Geometry is
 * laid out with the butt or lower edge at the origin and +Y toward the tip. ToMesh then moves it
 * into the target space and groups roles into submeshes using slots from DefaultSlots or
 * SlotsByName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TabsBannerlord.Core.Content;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// All builders are static and share one Geometry per weapon: they add parts through Geometry's
    /// primitives and set its metadata, and the caller later passes that Geometry to ToMesh.
    /// </summary>
    internal static class CraftedWeaponMesh
    {
        // Submesh roles. Texturing supplies one material per role, so
        // iron, wood, leather, cord, and any painted areas take their
        // natural materials without changing this geometry.
        internal const int Metal = 0;
        internal const int Wood = 1;
        internal const int Leather = 2;
        internal const int Cord = 3;
        internal const int Paint = 4;
        /// <summary>
        /// The role values double as indices into Geometry.Triangles, RoleColours and the
        /// five-entry slot arrays from DefaultSlots and SlotsByName, so they must stay 0 to 4 in
        /// this order.
        /// </summary>
        internal const int RoleCount = 5;

        // Per-vertex material role colours, so a texture generator has an
        // unambiguous role for iron, wood, leather, cord, and painted
        // surfaces.
        private static readonly Color[] RoleColours = new[]
        {
            new Color(0.58f, 0.60f, 0.63f), // metal
            new Color(0.52f, 0.36f, 0.21f), // wood
            new Color(0.40f, 0.26f, 0.15f), // leather
            new Color(0.86f, 0.80f, 0.64f), // cord
            new Color(0.70f, 0.16f, 0.12f), // paint
        };

        // Yaw, then pitch, then roll, built from single-axis rotations.
        private static Quaternion Euler(float x, float y, float z)
        {
            // Builds a unit quaternion for a turn about a unit axis: the vector part is axis ×
            // sin(θ/2) and the scalar is cos(θ/2); for example, 90° about up gives (0, 0.7071, 0,
            // 0.7071).
            Quaternion Axis(Vector3 axis, float degrees)
            {
                float half = degrees * Mathf.Deg2Rad / 2f;
                float s = Mathf.Sin(half);
                return new Quaternion(axis.x * s, axis.y * s, axis.z * s, Mathf.Cos(half));
            }
            // When the product is applied to a vector, the rightmost factor acts first: roll about
            // Z, then pitch about X, then yaw about Y.
            return Axis(Vector3.up, y) * Axis(Vector3.right, x) * Axis(Vector3.forward, z);
        }

        /// <summary>
        /// Accumulates an unindexed, flat-shaded triangle soup. Every triangle owns three fresh
        /// vertices that carry its face normal, so Vertices, Normals and Roles stay the same length
        /// and index-aligned, and Triangles[role] holds indices into them.
        /// </summary>
        internal sealed class Geometry
        {
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<Vector3> Normals = new List<Vector3>();
            // Start and end vertex index of the bowstring, so the draw
            // animation can find it.
            public readonly List<int> Pulled = new List<int>();
            /// <summary>
            /// One index list per material role, indexed by the role constants; ToMesh merges these
            /// lists into submeshes.
            /// </summary>
            public readonly List<int>[] Triangles = new[]
            {
                new List<int>(), new List<int>(), new List<int>(), new List<int>(),
                new List<int>()
            };
            /// <summary>
            /// Role of each vertex, parallel to Vertices; ToMesh picks each vertex colour from this
            /// list.
            /// </summary>
            public readonly List<int> Roles = new List<int>();

            // Shield only: a flattened footprint with the same silhouette as
            // the body, its centre and board thickness.
            public Vector2[] Outline;
            public Vector3 OutlineCentre;
            public float Thickness;

            // Bow only: the string's middle point, its natural length and
            // the grip height.
            public Vector3 StringMiddle;
            public float StringLength;
            public float GripY;

            /// <summary>
            /// Overall extent along +Y, set by each builder.
            /// </summary>
            public float Length;

            // Measured hit area.
            public Vector3 StrikeCentre;
            public Vector3 StrikeHalfSize;

            // Where the weapon's point or head ends (grip at the origin,
            // +Y forward).
            public Vector3 Tip;

            /// <summary>
            /// Adds one triangle with its own three vertices; the face normal follows the a, b, c
            /// winding by the right-hand rule.
            /// </summary>
            public void Tri(Vector3 a, Vector3 b, Vector3 c, int sub)
            {
                var n = Vector3.Cross(b - a, c - a);
                // A near-zero cross product means a degenerate triangle. It is dropped entirely,
                // so a builder cannot count on a fixed number of vertices per call.
                if (n.sqrMagnitude < 1e-14f) return;
                n.Normalize();
                // The index is taken before the vertices are added, so the three new indices refer
                // to this triangle's own vertices.
                int i = Vertices.Count;
                Vertices.Add(a); Vertices.Add(b); Vertices.Add(c);
                Normals.Add(n); Normals.Add(n); Normals.Add(n);
                Roles.Add(sub); Roles.Add(sub); Roles.Add(sub);
                Triangles[sub].Add(i); Triangles[sub].Add(i + 1); Triangles[sub].Add(i + 2);
            }

            /// <summary>
            /// Splits a-b-c-d along the a–c diagonal. The four points must be given in one winding
            /// order, and both halves then face the same way.
            /// </summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, int sub)
            {
                Tri(a, b, c, sub);
                Tri(a, c, d, sub);
            }

            /// <summary>
            /// Plain average of the ring's points. It serves as the fan centre for caps and cones
            /// and as the ring's position along a loft.
            /// </summary>
            private static Vector3 Centroid(Vector3[] ring)
            {
                var sum = Vector3.zero;
                foreach (var p in ring) sum += p;
                return sum / ring.Length;
            }

            /// <summary>
            /// Sums cross products taken about the centroid, which gives twice the ring's area
            /// vector along the right-hand normal of its winding. Only the direction is used, so
            /// the result is not normalised.
            /// </summary>
            private static Vector3 RingNormal(Vector3[] ring)
            {
                var c = Centroid(ring);
                var sum = Vector3.zero;
                for (int i = 0; i < ring.Length; i++)
                    sum += Vector3.Cross(ring[i] - c, ring[(i + 1) % ring.Length] - c);
                return sum;
            }

            /// <summary>
            /// Returns a reversed copy, so the caller's ring array stays untouched.
            /// </summary>
            private static Vector3[] Reversed(Vector3[] ring)
            {
                var copy = (Vector3[])ring.Clone();
                Array.Reverse(copy);
                return copy;
            }

            // A tube along a path: each ring is stitched to the next in the
            // same winding direction rather than being joined as an
            // independent cross-section.
            public void Loft(List<Vector3[]> rings, int sub, bool capStart, bool capEnd)
            {
                // If the first ring winds clockwise when viewed looking along the direction of
                // travel, every ring is reversed, so the side quads below face outward. Only the
                // first ring is tested, so all rings are taken to share one winding.
                if (rings.Count > 1 &&
                    Vector3.Dot(RingNormal(rings[0]), Centroid(rings[1]) - Centroid(rings[0])) < 0)
                    rings = rings.Select(Reversed).ToList();
                // Stitches ring r to ring r+1 point by point, so neighbouring rings must have the
                // same number of points; j wraps around to close the tube.
                for (int r = 0; r + 1 < rings.Count; r++)
                {
                    var a = rings[r];
                    var b = rings[r + 1];
                    for (int i = 0; i < a.Length; i++)
                    {
                        int j = (i + 1) % a.Length;
                        Quad(a[i], a[j], b[j], b[i], sub);
                    }
                }
                // A list with a single ring yields neither sides nor caps.
                if (rings.Count > 1)
                {
                    // The direction from the first ring's centre to the last ring's centre decides
                    // which way each cap must face.
                    var away = Centroid(rings[rings.Count - 1]) - Centroid(rings[0]);
                    if (capStart) Cap(rings[0], sub, -away);
                    if (capEnd) Cap(rings[rings.Count - 1], sub, away);
                }
            }

            /// <summary>
            /// Fans the ring from its centroid, choosing the winding whose normal agrees with
            /// outward.
            /// </summary>
            private void Cap(Vector3[] ring, int sub, Vector3 outward)
            {
                var c = Centroid(ring);
                // A dot product of exactly zero counts as facing outward.
                bool outwardFacing = Vector3.Dot(RingNormal(ring), outward) >= 0;
                for (int i = 0; i < ring.Length; i++)
                {
                    int j = (i + 1) % ring.Length;
                    if (outwardFacing) Tri(c, ring[i], ring[j], sub);
                    else Tri(c, ring[j], ring[i], sub);
                }
            }

            /// <summary>
            /// Fans the ring to an apex, with faces pointing away from the ring's centroid; the
            /// ring itself is not capped.
            /// </summary>
            public void Cone(Vector3[] ring, Vector3 apex, int sub)
            {
                var c = Centroid(ring);
                // The winding is chosen so the apex side is the front. For example, a ring wound
                // counter-clockwise around +Y with the apex above keeps the order ring[i],
                // ring[j], apex.
                bool outwardFacing = Vector3.Dot(RingNormal(ring), apex - c) >= 0;
                for (int i = 0; i < ring.Length; i++)
                {
                    int j = (i + 1) % ring.Length;
                    if (outwardFacing) Tri(ring[i], ring[j], apex, sub);
                    else Tri(ring[j], ring[i], apex, sub);
                }
            }

            // A rectangular plate, oriented: the unit of arms and fittings.
            public void Box(Vector3 centre, Vector3 half, Quaternion rotation, int sub)
            {
                // P maps a corner of the unit cube (each coordinate ±1) to world space: it scales
                // by the half-sizes, rotates, then offsets by the centre.
                Vector3 P(float x, float y, float z) => centre +
                    rotation * new Vector3(x * half.x, y * half.y, z * half.z);
                var v = new[]
                {
                    P(-1,-1,-1), P(1,-1,-1), P(1,1,-1), P(-1,1,-1),
                    P(-1,-1, 1), P(1,-1, 1), P(1,1, 1), P(-1,1, 1),
                };
                // Each face lists its corners so that, with no mirroring in the rotation, its
                // normal points out of the box; for example, the back face v0, v3, v2 gets a
                // normal along local -Z.
                Quad(v[0], v[3], v[2], v[1], sub); // back
                Quad(v[4], v[5], v[6], v[7], sub); // front
                Quad(v[0], v[1], v[5], v[4], sub); // bottom
                Quad(v[3], v[7], v[6], v[2], sub); // top
                Quad(v[0], v[4], v[7], v[3], sub); // left
                Quad(v[1], v[2], v[6], v[5], sub); // right
            }

            // A tapered cylinder from one point to another.
            public void Cylinder(Vector3 from, Vector3 to, float r0, float r1, int sides,
                int sub, bool caps = true)
            {
                // from and to must differ, because their difference gives the axis.
                Vector3 axis = (to - from).normalized;
                // Crossing the axis with a helper that is not nearly parallel to it keeps the
                // cross product from collapsing; axes close to vertical (|y| > 0.9) use right
                // instead of up.
                Vector3 side = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
                Vector3 up = Vector3.Cross(side, axis);
                // Places sides points on a circle of radius r perpendicular to the axis, offset by
                // half a step, so with four sides the flat faces rather than the corners line up
                // with side and up.
                Vector3[] Ring(Vector3 c, float r)
                {
                    var ring = new Vector3[sides];
                    for (int i = 0; i < sides; i++)
                    {
                        float a = (i + 0.5f) * Mathf.PI * 2f / sides;
                        ring[i] = c + (side * Mathf.Cos(a) + up * Mathf.Sin(a)) * r;
                    }
                    return ring;
                }
                // Both rings go through Loft, which fixes their winding; caps closes both ends
                // unless it is false.
                Loft(new List<Vector3[]> { Ring(from, r0), Ring(to, r1) }, sub, caps, caps);
            }

            // A lat--long sphere.
            public void Sphere(Vector3 centre, Vector3 radii, int sub, int rings = 4,
                int segments = 8)
            {
                // Only the interior latitude rings are built, and the poles are closed by cones
                // below. rings must be at least 2, or shell has no ring to take.
                var shell = new List<Vector3[]>();
                for (int r = 1; r < rings; r++)
                {
                    // theta climbs from the bottom pole (y = -radius) upward; with rings = 4 it
                    // takes 45°, 90° and 135°, giving three rings.
                    float theta = Mathf.PI * r / rings;
                    var ring = new Vector3[segments];
                    for (int i = 0; i < segments; i++)
                    {
                        // Odd-numbered rings are turned by half a segment, which staggers the
                        // vertices of neighbouring rings.
                        float phi = (i + (r % 2) * 0.5f) * Mathf.PI * 2f / segments;
                        // Vector3.Scale stretches the unit sphere into an ellipsoid, one radius
                        // per axis.
                        ring[i] = centre + Vector3.Scale(radii, new Vector3(
                            Mathf.Sin(theta) * Mathf.Cos(phi), -Mathf.Cos(theta),
                            Mathf.Sin(theta) * Mathf.Sin(phi)));
                    }
                    shell.Add(ring);
                }
                // No caps are added here, because the pole cones close the first and last rings.
                // With rings = 4 and segments = 8 this gives 32 band triangles plus 16 cone
                // triangles.
                Loft(shell, sub, false, false);
                // The pole apexes lie on a vertical line through the centre, so the ellipsoid is
                // always aligned with Y.
                Cone(shell[0], centre - new Vector3(0, radii.y, 0), sub);
                Cone(shell[shell.Count - 1], centre + new Vector3(0, radii.y, 0), sub);
            }

            // A flat plate extruded through its thickness (up the local Z),
            // the twin face on the far side: blades, axe heads, guard
            // plates, hilts.
            public void Slab(Vector2[] outline, Vector3 origin, float thickness, int sub,
                float edgeThin = 1f)
            {
                // Shoelace sum: twice the signed area, positive for a counter-clockwise outline.
                float area = 0;
                for (int i = 0; i < outline.Length; i++)
                {
                    var p = outline[i];
                    var q = outline[(i + 1) % outline.Length];
                    area += p.x * q.y - q.x * p.y;
                }
                // A clockwise outline is copied and reversed, so the caller's array is untouched
                // and the walls and faces below always face outward.
                if (area < 0)
                {
                    outline = (Vector2[])outline.Clone();
                    Array.Reverse(outline);
                }
                // Optionally taper the slab towards the outline's maximum
                // positive x, e.g. so blades can be assigned a cutting edge.
                var top = new Vector3[outline.Length];
                var bottom = new Vector3[outline.Length];
                // Largest positive x of the outline; it is never below 0, because MaxX starts from
                // 0.
                float width = MaxX(outline);
                for (int i = 0; i < outline.Length; i++)
                {
                    // The half-thickness is full for x ≤ 0 and shrinks linearly to edgeThin times
                    // full at the largest x. For example, with thickness 0.016 and edgeThin 0.35,
                    // a point at the largest x sits 0.0028 from the centre plane instead of 0.008.
                    float half = thickness / 2 * (outline[i].x > 0
                        ? Mathf.Lerp(1f, edgeThin, Mathf.Clamp01(outline[i].x / Mathf.Max(0.0001f, width)))
                        : 1f);
                    top[i] = origin + new Vector3(outline[i].x, outline[i].y, half);
                    bottom[i] = origin + new Vector3(outline[i].x, outline[i].y, -half);
                }
                // Side walls: for a counter-clockwise outline, the order top i, bottom i, bottom
                // j, top j gives quads that face outward.
                for (int i = 0; i < outline.Length; i++)
                {
                    int j = (i + 1) % outline.Length;
                    Quad(top[i], bottom[i], bottom[j], top[j], sub);
                }
                // Each face fans from the plain average of its own points, not from the area
                // centroid of the polygon.
                var ctop = Vector3.zero;
                var cbottom = Vector3.zero;
                for (int i = 0; i < outline.Length; i++)
                {
                    ctop += top[i];
                    cbottom += bottom[i];
                }
                ctop /= outline.Length;
                cbottom /= outline.Length;
                // The top fan faces +Z; the bottom fan, with j and i swapped, faces -Z.
                for (int i = 0; i < outline.Length; i++)
                {
                    int j = (i + 1) % outline.Length;
                    Tri(ctop, top[i], top[j], sub);
                    Tri(cbottom, bottom[j], bottom[i], sub);
                }
            }

            private static float MaxX(Vector2[] outline)
            {
                float max = 0;
                foreach (var p in outline) max = Mathf.Max(max, p.x);
                return max;
            }

            /// <summary>
            /// Stores the hit box as a centre and half-size from two corners; each half-size is at
            /// least 0.01, so a flat box still has volume. For example, min (-0.02, 0.8, -0.02) and
            /// max (0.02, 0.86, 0.02) give centre (0, 0.83, 0) and half-size (0.02, 0.03, 0.02).
            /// </summary>
            public void Strike(Vector3 min, Vector3 max)
            {
                StrikeCentre = (min + max) / 2f;
                StrikeHalfSize = Vector3.Max(
                    (max - min) / 2f, new Vector3(0.01f, 0.01f, 0.01f));
            }
        }

        // Shields, bows, crossbows and missiles: four parts each.
        private static Geometry BuildArms(WeaponClass c, IList<string> partIds)
        {
            // Looks up exactly the first four ids, then rejects the design if any of them returns
            // null.
            var p = Enumerable.Range(0, 4).Select(i => Smithing.Part(partIds[i])).ToArray();
            if (p.Any(x => x == null)) throw new ArgumentException("Incomplete design.");
            var g = new Geometry();
            // Part order per family: shield is board, rim, facing, boss; bow is stave, grip,
            // string, tips; crossbow is prod, lock, stock, string. Any other family is built as a
            // missile in the order head, fletching, shaft, nock.
            switch (Smithing.ClassDef(c).Family)
            {
                case WeaponFamily.Shield: BuildShield(g, p[0], p[1], p[2], p[3]); break;
                case WeaponFamily.Bow: BuildBow(g, p[0], p[1], p[2], p[3]); break;
                case WeaponFamily.Crossbow: BuildCrossbow(g, p[0], p[1], p[2], p[3]); break;
                default: BuildMissile(g, c == WeaponClass.Bolts, p[0], p[1], p[2], p[3]); break;
            }
            return g;
        }

        /// <summary>
        /// Precedence is metal, then hides, then flax cord or wool, then hardwood. A part with any metal
        /// in it is always drawn as metal.
        /// </summary>
        private static int MaterialRole(SmithingPartDef part, int fallback)
        {
            // Only the keys of the part's material map are examined, not their amounts; a part
            // whose keys match none of the tests gets fallback.
            var materials = part.Materials.Keys.ToList();
            if (materials.Any(Smithing.IsMetal)) return Metal;
            if (materials.Contains(SmithingMaterial.Hides)) return Leather;
            if (materials.Contains(SmithingMaterial.Flax) || materials.Contains(SmithingMaterial.Wool)) return Cord;
            if (materials.Contains(SmithingMaterial.Hardwood)) return Wood;
            return fallback;
        }

        /// <summary>
        /// Samples 40 points counter-clockwise, starting at (w/2, 0), and shapes them by the first
        /// matching name group. The result is recentred and rescaled vertically so it spans exactly
        /// h with its middle at y = 0.
        /// </summary>
        private static Vector2[] ShieldOutline(string shape, float w, float h)
        {
            var outline = new List<Vector2>();
            float rx = w / 2, ry = h / 2;
            const int segments = 40;
            for (int i = 0; i < segments; i++)
            {
                float a = i * Mathf.PI * 2 / segments;
                float c = Mathf.Cos(a), s = Mathf.Sin(a);
                Vector2 point;
                // The checks run in order, so a shape that matches several groups takes the first.
                // Anything unmatched falls through to the last two branches.
                if (Has(shape, "Round", "Buckler", "Targe", "Oval"))
                {
                    point = new Vector2(c * rx, s * ry);
                }
                else if (Has(shape, "Tower", "Pavise"))
                {
                    // Raising |cos| and |sin| to a power below 1 pushes points toward the corners
                    // of the bounding box; Pavise's smaller exponent makes it squarer.
                    float p = Has(shape, "Pavise") ? 0.18f : 0.3f;
                    point = new Vector2(Mathf.Sign(c) * Mathf.Pow(Mathf.Abs(c), p) * rx,
                        Mathf.Sign(s) * Mathf.Pow(Mathf.Abs(s), p) * ry);
                }
                else if (Has(shape, "Kite"))
                {
                    // Upper half: a half-ellipse squeezed to 65% of its height and sitting on y =
                    // 0.35 × ry, so its peak is at ry.
                    if (s >= 0)
                    {
                        point = new Vector2(c * rx, ry * 0.35f + s * ry * 0.65f);
                    }
                    else
                    {
                        // u runs from 0 at the sides to 1 at the bottom. The width shrinks as
                        // (1-u)^0.85 while y drops from 0.35 × ry to -ry, which forms the point.
                        float u = Mathf.Clamp01(-s);
                        float x = c * rx * Mathf.Pow(1 - u, 0.85f);
                        point = new Vector2(x, ry * 0.35f - u * ry * 1.35f);
                    }
                }
                else if (s >= 0)
                {
                    // Remaining shapes: squared-off shoulders in the upper half, peaking at ry.
                    point = new Vector2(Mathf.Sign(c) * Mathf.Pow(Mathf.Abs(c), 0.35f) * rx,
                        ry * 0.55f + Mathf.Pow(Mathf.Abs(s), 0.25f) * ry * 0.45f);
                }
                else
                {
                    // Lower half: the width narrows with sqrt(1 - u²) while y falls from 0.55 × ry
                    // to -ry.
                    float u = Mathf.Clamp01(-s);
                    float x = Mathf.Sign(c) * Mathf.Pow(Mathf.Abs(c), 0.35f) * rx
                        * Mathf.Sqrt(Mathf.Max(0, 1 - u * u));
                    point = new Vector2(x, ry * 0.55f - u * ry * 1.55f);
                }
                outline.Add(point);
            }
            // In every branch the sampled extremes come out at about ±ry, so scale is close to 1
            // and shift close to 0; the rescale guarantees the height h either way.
            float minY = outline.Min(p => p.y), maxY = outline.Max(p => p.y);
            float shift = -(minY + maxY) / 2, scale = h / Mathf.Max(0.0001f, maxY - minY);
            return outline.Select(p => new Vector2(p.x, (p.y + shift) * scale)).ToArray();
        }

        // How far a board dishes back towards its edges, by its shape.
        private static float Bend(string shape, float w) =>
            (Has(shape, "Tower", "Pavise") ? 0.22f : Has(shape, "Heater", "Kite") ? 0.12f
            : Has(shape, "Oval") ? 0.08f : 0.05f) * w;

        // A plate dished along x, filled from the centre outwards, with its
        // outer edge closed.
        private static void CurvedPlate(
            Geometry g, Vector2[] outline, Vector3 centre,
            float thickness, float bend, float halfWidth, int role, float scale = 1f)
        {
            // Dishes the plate backward by the square of x over halfWidth: 0 at the centre and
            // -bend at x = ±halfWidth. For example, bend 0.072 with halfWidth 0.3 pushes a point
            // at x = 0.15 back by 0.018.
            float Z(float x) => -bend * (x / Mathf.Max(0.0001f, halfWidth))
                * (x / Mathf.Max(0.0001f, halfWidth));
            // Places an outline point scaled by the ring fraction k and the whole-plate scale,
            // then lifts it onto the dished surface, offset by dz along Z.
            Vector3 P(Vector2 q, float k, float dz)
            {
                var v = q * k * scale;
                return centre + new Vector3(v.x, v.y, Z(v.x) + dz);
            }
            int n = outline.Length;
            // Four concentric bands per face, at fractions 0–¼, ¼–½, ½–¾ and ¾–1, so several rows
            // of facets follow the dish instead of one fan.
            for (int k = 0; k < 4; k++)
            {
                // Lerp(0, 1, x) is just x here, so a and b are k/4 and (k+1)/4.
                float a = Mathf.Lerp(0, 1, k / 4f), b = Mathf.Lerp(0, 1, (k + 1) / 4f);
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    // The innermost band collapses to the centre, so it is built from triangles.
                    // The front face (+thickness/2) and the back face (-thickness/2) use opposite
                    // windings so both face outward.
                    if (k == 0)
                    {
                        g.Tri(
                            P(outline[i], 0, thickness / 2), P(outline[i], b, thickness / 2), P(outline[j], b, thickness / 2), role);
                        g.Tri(
                            P(outline[i], 0, -thickness / 2), P(outline[j], b, -thickness / 2), P(outline[i], b, -thickness / 2), role);
                    }
                    else
                    {
                        g.Quad(
                            P(outline[i], a, thickness / 2), P(outline[i], b, thickness / 2), P(outline[j], b, thickness / 2), P(outline[j], a, thickness / 2), role);
                        g.Quad(
                            P(outline[i], a, -thickness / 2), P(outline[j], a, -thickness / 2), P(outline[j], b, -thickness / 2), P(outline[i], b, -thickness / 2), role);
                    }
                }
            }
            // A single edge band at fraction 1 joins the front and back faces all the way round.
            // With the 40-point shield outline, one plate holds 640 triangles.
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                g.Quad(P(outline[i], 1, thickness / 2), P(outline[i], 1, -thickness / 2), P(outline[j], 1, -thickness / 2), P(outline[j], 1, thickness / 2), role);
            }
        }

        private static void BuildShield(Geometry g, SmithingPartDef board,
            SmithingPartDef rim, SmithingPartDef facing, SmithingPartDef boss)
        {
            var shape = board.Shape;
            // Breadth and Length are divided by 100 to give the board's width and height.
            float w = (float)board.Breadth / 100f, h = (float)board.Length / 100f;
            bool buckler = Has(shape, "Buckler");
            float thickness = buckler ? 0.012f
                : Has(shape, "Pavise", "Tower") ? 0.035f : 0.025f;
            var outline = ShieldOutline(shape, w, h);
            // The board's centre sits at h/2, so the outline spans y = 0 to h with the origin at
            // its bottom edge.
            var centre = new Vector3(0, h / 2, 0);
            float bend = Bend(shape, w);
            // This is the same dish CurvedPlate applies to this board, so rim and lacing points
            // built with A sit on the board's surface.
            float Z(float x) => -bend * (x / (w / 2)) * (x / (w / 2));
            // Scales outline point i radially by grow and places it on the dished surface at depth
            // offset dz.
            Vector3 A(int i, float grow, float dz)
            {
                var v = outline[i] * grow;
                return centre + new Vector3(v.x, v.y, Z(v.x) + dz);
            }
            // A buckler's board is metal and gets no separate facing; every other board is wood
            // and gets a facing plate.
            CurvedPlate(g, outline, centre, thickness, bend, w / 2,
                buckler ? Metal : Wood);
            int plate = facing.Materials.ContainsKey(SmithingMaterial.Hides)
                ? Leather : Paint;
            // The facing is a 0.003-thick plate, 0.002 in front of the board face and shrunk to
            // 96.5%, so its edge stays inside the rim band.
            if (!buckler)
                CurvedPlate(g, outline, centre + new Vector3(0, 0, thickness / 2 + 0.002f),
                    0.003f, bend, w / 2, plate, 0.965f);
            int rimRole = MaterialRole(rim, Metal);
            // Rim height is at least 0.012; for example, a rim Length of 3 gives 0.018.
            float rimHeight = Mathf.Max(0.012f, (float)rim.Length / 100f * 0.6f);
            int n = outline.Length;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // The rim wraps the board edge: a front band, the outer
                // edge and a back band.
                float inner = 1 - rimHeight * 2 / Mathf.Max(w, h);
                float outer = 1 + 0.006f / Mathf.Max(w, h);
                // The front band sits 0.006 ahead of the board's front face and the back band
                // 0.004 behind its back face, so the rim clears both plates.
                float front = thickness / 2 + 0.006f, back = -thickness / 2 - 0.004f;
                // Three quads per edge segment: the front band, the outer wall and the back band,
                // each wound to face away from the board.
                g.Quad(A(i, inner, front), A(i, outer, front), A(j, outer, front), A(j, inner, front), rimRole);
                g.Quad(A(i, outer, front), A(i, outer, back), A(j, outer, back), A(j, outer, front), rimRole);
                g.Quad(A(i, inner, back), A(j, inner, back), A(j, outer, back), A(i, outer, back), rimRole);
                // When the rim shape contains Riveted, a stud sits on every 2nd outline point (20
                // on the 40-point outline); otherwise a Studded rim gets one on every 4th point
                // (10).
                if (Has(rim.Shape, "Studded", "Riveted")
                    && i % (Has(rim.Shape, "Riveted") ? 2 : 4) == 0)
                {
                    var nail = A(i, (inner + outer) / 2, front + 0.004f);
                    g.Sphere(nail, new Vector3(0.009f, 0.009f, 0.006f), Metal, 3, 5);
                }
            }
            // A Laced rim gets a small cord cube on every second outline point, just inside the
            // edge on the board's front surface.
            if (Has(rim.Shape, "Laced"))
                for (int i = 0; i < n; i += 2)
                {
                    var v = outline[i] * 0.97f;
                    g.Box(centre + new Vector3(v.x, v.y, Z(v.x) + thickness / 2 + 0.004f),
                        new Vector3(0.004f, 0.004f, 0.004f), Quaternion.identity, Cord);
                }
            // A boss centred on the board.
            float bossRadius = Mathf.Max(0.05f, (float)boss.Length / 200f)
                * (buckler ? 0.8f : 1f);
            // The boss radius comes from boss Length/200, is at least 0.05, and is 20% smaller on
            // a buckler. The boss is centred on the board front at x = 0, where the dish adds
            // nothing.
            var bossAt = centre + new Vector3(0, 0, thickness / 2);
            int bossRole = MaterialRole(boss, Metal);
            // Conical gives a cone, Flat or Wooden a short cylinder, and anything else a dome: a
            // sphere flattened to 0.7 in depth whose back half lies behind the front face. Spiked
            // adds a separate spike to whichever of these was built.
            if (Has(boss.Shape, "Conical"))
                g.Cone(RingZ(bossAt, bossRadius, 12), bossAt + new Vector3(0, 0, bossRadius * 1.1f), bossRole);
            else if (Has(boss.Shape, "Flat", "Wooden"))
                g.Cylinder(bossAt - new Vector3(0, 0, 0.002f), bossAt + new Vector3(0, 0, bossRadius * 0.35f),
                    bossRadius, bossRadius * 0.9f, 12, bossRole);
            else g.Sphere(bossAt, new Vector3(bossRadius, bossRadius, bossRadius * 0.7f), bossRole, 4, 10);
            if (Has(boss.Shape, "Spiked"))
                g.Cone(RingZ(bossAt + new Vector3(0, 0, bossRadius * 0.55f), bossRadius * 0.3f, 8),
                    bossAt + new Vector3(0, 0, bossRadius * 1.6f), Metal);
            // Grip bar across the back.
            g.Box(centre + new Vector3(0, 0, -thickness / 2 - 0.02f),
                new Vector3(0.06f, 0.012f, 0.012f), Quaternion.identity, Wood);
            // Tip is the top edge centre, and Outline, OutlineCentre and Thickness describe the
            // flat board before dishing.
            g.Length = h;
            g.Tip = new Vector3(0, h, 0);
            g.Outline = outline;
            g.OutlineCentre = centre;
            g.Thickness = thickness;
            // The hit box covers the whole board, from one thickness behind to one thickness plus
            // the boss radius in front.
            g.Strike(new Vector3(-w / 2, 0, -thickness),
                new Vector3(w / 2, h, thickness + bossRadius));
        }

        /// <summary>
        /// Builds the same half-step circle as Ring, but in the XY plane, so it faces ±Z; it is
        /// used for bosses standing out from the board front.
        /// </summary>
        private static Vector3[] RingZ(Vector3 c, float r, int sides)
        {
            var ring = new Vector3[sides];
            for (int i = 0; i < sides; i++)
            {
                float a = (i + 0.5f) * Mathf.PI * 2f / sides;
                ring[i] = c + new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0);
            }
            return ring;
        }

        private static Vector3[] LimbRing(Vector3 c, float thickness, float width)
        {
            float t = thickness / 2, wd = width / 2;
            return new[]
            {
                c + new Vector3(-t, 0, -wd), c + new Vector3(t, 0, -wd),
                c + new Vector3(t * 1.05f, 0, 0), c + new Vector3(t, 0, wd),
                c + new Vector3(-t, 0, wd), c + new Vector3(-t * 1.05f, 0, 0),
            };
        }

        // An eight-point cross-section of the named kind: D, flat, lens
        // or oval.
        private static Vector3[] Section(Vector3 c, Vector3 across, Vector3 depth,
            float thick, float width, string kind)
        {
            var ring = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                // Angles start at 22.5°, so no point lies exactly on either axis; o is the
                // component along depth and s the component along across.
                float a = i * Mathf.PI * 2 / 8 + Mathf.PI / 8;
                float o = Mathf.Cos(a), s = Mathf.Sin(a);
                float dz, dy;
                switch (kind)
                {
                    // D: the +depth half is pushed out toward a flat face at thick/2 and widened
                    // by 5%, while the -depth half stays elliptical.
                    case "D":
                        dz = (o <= 0 ? thick / 2 * o
                            : thick / 2 * Mathf.Min(1f, o * 1.6f)); dy = width / 2 * s
                            * (o > 0 ? 1.05f : 1f);
                        break;
                    // flat: each component is scaled up and clamped to its half-size, which
                    // squares the ellipse into a rounded rectangle; at 22.5°, o × 1.5 ≈ 1.39
                    // clamps to 1.
                    case "flat": dz = thick / 2 * Mathf.Sign(o) * Mathf.Min(1f, Mathf.Abs(o) * 1.5f);
                        dy = width / 2 * Mathf.Sign(s) * Mathf.Min(1f, Mathf.Abs(s) * 1.4f);
                        break;
                    // lens: o × |o| keeps the full thickness in the middle and thins it
                    // quadratically toward the edges.
                    case "lens": dz = thick / 2 * o * Mathf.Abs(o); dy = width / 2 * s;
                        break;
                    // Any other kind, including oval, is a plain ellipse; the switch compares the
                    // strings case-sensitively.
                    default: dz = thick / 2 * o; dy = width / 2 * s; break;
                }
                // depth and across are used as given, without normalising, so each caller passes
                // unit vectors.
                ring[i] = c + depth * dz + across * dy;
            }
            return ring;
        }

        /// <summary>
        /// Holds the cross-section and curve settings for a stave. Section names a Section kind,
        /// and Thick and Width give the untapered size at the grip. TipTaper is the size fraction
        /// at the ends, and Brace is the curve depth as a fraction of stave length. Belly and Back
        /// are the roles of optional strips (-1 means none), and Profile selects the curve in
        /// BuildBow.
        /// </summary>
        private sealed class BowShape
        {
            public string Section = "oval";
            public float Thick = 0.022f, Width = 0.026f, TipTaper = 0.4f;
            public float Brace = 0.11f;
            public int Belly = -1, Back = -1;
            public int Profile;
        }

        /// <summary>
        /// Takes preset values from the first matching word, and a name matching none keeps the
        /// oval, Profile 0 defaults. Because the first match wins, a name containing both Longbow
        /// and Short gets the Longbow preset.
        /// </summary>
        private static BowShape BowShapeOf(string s, double draw)
        {
            var shape = new BowShape();
            // The size factor is the square root of draw/65 clamped to 0.7..1.4; for example, draw
            // 91 gives 1.4, about 1.18, and draw 30 gives 0.7, about 0.84.
            float size = Mathf.Sqrt((float)Math.Max(0.7,
                Math.Min(1.4, draw / 65)));
            if (Has(s, "Longbow"))
            {
                shape.Section = "D";
                shape.Thick = 0.032f;
                shape.Width = 0.027f;
                shape.TipTaper = 0.42f;
            }
            else if (Has(s, "War"))
            {
                shape.Section = "D";
                shape.Thick = 0.036f;
                shape.Width = 0.031f;
                shape.TipTaper = 0.45f;
                shape.Back = Leather;
            }
            else if (Has(s, "Flat"))
            {
                shape.Section = "flat";
                shape.Thick = 0.014f;
                shape.Width = 0.046f;
                shape.TipTaper = 0.35f;
            }
            else if (Has(s, "Hunting"))
            {
                shape.Section = "oval";
                shape.Thick = 0.018f;
                shape.Width = 0.022f;
                shape.TipTaper = 0.45f;
            }
            else if (Has(s, "Recurve"))
            {
                shape.Section = "lens";
                shape.Thick = 0.017f;
                shape.Width = 0.032f;
                shape.Profile = 1;
                shape.Brace = 0.13f;
                shape.Back = Leather;
            }
            else if (Has(s, "Composite"))
            {
                shape.Section = "lens";
                shape.Thick = 0.018f;
                shape.Width = 0.03f;
                shape.Profile = 1;
                shape.Brace = 0.13f;
                shape.Belly = Cord;
                shape.Back = Leather;
            }
            else if (Has(s, "Horn"))
            {
                shape.Section = "lens";
                shape.Thick = 0.02f;
                shape.Width = 0.03f;
                shape.Profile = 1;
                shape.Brace = 0.14f;
                shape.Belly = Cord;
            }
            else if (Has(s, "Scythian"))
            {
                shape.Section = "lens";
                shape.Thick = 0.018f;
                shape.Width = 0.028f;
                shape.Profile = 2;
                shape.Brace = 0.15f;
                shape.Belly = Cord;
                shape.Back = Leather;
            }
            else if (Has(s, "Mongol"))
            {
                shape.Section = "lens";
                shape.Thick = 0.02f;
                shape.Width = 0.032f;
                shape.Profile = 3;
                shape.Brace = 0.14f;
                shape.Belly = Cord;
                shape.Back = Leather;
            }
            else if (Has(s, "Short"))
            {
                shape.Section = "lens";
                shape.Thick = 0.016f;
                shape.Width = 0.026f;
                shape.Profile = 1;
                shape.Brace = 0.13f;
            }
            else if (Has(s, "Yumi"))
            {
                shape.Section = "flat";
                shape.Thick = 0.02f;
                shape.Width = 0.027f;
                shape.Profile = 4;
                shape.Brace = 0.09f;
                shape.Belly = Cord;
            }
            // Only thickness and width scale with draw; brace and taper do not.
            shape.Thick *= size;
            shape.Width *= size;
            return shape;
        }

        // Bow: a curved stave, its ends, the grip panel, and the string.
        private static void BuildBow(Geometry g, SmithingPartDef stave,
            SmithingPartDef grip, SmithingPartDef bowString, SmithingPartDef tips)
        {
            var shape = stave.Shape;
            // Stave length: y runs along the stave from 0 to L, x carries the bend and z the stave
            // width.
            float L = (float)stave.Length / 100f;
            var band = BowShapeOf(shape, stave.Draw);
            // The grip is at the middle of the stave, or 37% of the way up for Profile 4, which
            // makes that stave asymmetric.
            float yg = band.Profile == 4 ? L * 0.37f : L / 2;
            float brace = L * band.Brace;
            // Maps y to 0 at the grip and 1 at either end, scaling each limb separately so both
            // reach 1.
            float Frac(float y) => y < yg ? (yg - y) / yg : (y - yg) / (L - yg);
            // Bend of the centreline toward -x as a function of the limb fraction, by profile. The
            // default is -brace × t^1.7; for example, L 1.2 with Brace 0.11 gives brace 0.132, so
            // the ends sit at x = -0.132 and t = 0.5 at about -0.041.
            float X(float y)
            {
                float t = Mathf.Clamp01(Frac(y));
                switch (band.Profile)
                {
                    // Bends to -1.3 × brace at t = 0.8, then curls back by 0.45 × brace, ending at
                    // -0.85 × brace.
                    case 1:
                        {
                            if (t <= 0.8f)
                            {
                                return -1.3f * brace * Mathf.Pow(t / 0.8f, 1.7f);
                            }
                            return -1.3f * brace + 0.45f * brace * Mathf.Pow(
                                (t - 0.8f) / 0.2f, 2);
                        }

                    // Starts already set back by -0.35 × brace at the grip, fading out by t =
                    // 0.28. It adds -1.15 × brace × t^1.6 and curls back by up to 0.5 × brace
                    // after t = 0.82.
                    case 2:
                        {
                            float value = -0.35f * brace * (1f
                                - Mathf.SmoothStep(0, 1, Mathf.Clamp01(t / 0.28f)))
                                - 1.15f * brace * Mathf.Pow(t, 1.6f);
                            if (t > 0.82f)
                            {
                                value += 0.5f * brace
                                    * Mathf.Pow((t - 0.82f) / 0.18f, 2);
                            }
                            return value;
                        }

                    // Bends to -1.25 × brace at t = 0.7, then runs straight back by 0.95 × brace,
                    // ending at -0.3 × brace.
                    case 3:
                        {
                            if (t <= 0.7f)
                            {
                                return -1.25f * brace * Mathf.Pow(t / 0.7f, 1.6f);
                            }
                            return -1.25f * brace
                                + (t - 0.7f) / 0.3f * 0.95f * brace;
                        }

                    // Like the default but with exponent 1.6, plus a return of 0.25 × brace over
                    // the last 8%.
                    case 4:
                        {
                            return -brace * Mathf.Pow(t, 1.6f)
                                + (t > 0.92f ? 0.25f * brace
                                * (t - 0.92f) / 0.08f : 0);
                        }

                    default:
                        return -brace * Mathf.Pow(t, 1.7f);
                }
            }
            var D = 0.01f;
            Vector3 P(float y) => new Vector3(X(y), y, 0);
            // Returns the in-plane normal of the centreline: the tangent comes from a central
            // difference over ±D, clamped to 0..L at the ends, and is then turned a quarter turn
            // in XY.
            Vector3 Depth(float y)
            {
                var t = (P(Mathf.Min(L, y + D)) - P(Mathf.Max(0, y - D)))
                    .normalized;
                return new Vector3(t.y, -t.x, 0).normalized;
            }
            var back = new List<Vector3[]>();
            var belly = new List<Vector3[]>();
            var spine = new List<Vector3[]>();
            bool cross = band.Profile == 3;
            // 37 stations from y = 0 to L, one every L/36.
            for (int k = 0; k <= 36; k++)
            {
                float y = L * k / 36f;
                float t = Mathf.Clamp01(Frac(y));
                // Profile 3 holds 62% size beyond t = 0.7; the other profiles taper from 1 at the
                // grip to TipTaper at the ends along t^1.25.
                float taper = cross && t > 0.7f ? 0.62f
                    : Mathf.Lerp(1f, band.TipTaper, Mathf.Pow(t, 1.25f));
                // Thickness gets an extra 25% within 12% of the grip, on either limb.
                float thick = band.Thick * taper * (t < 0.12f ? 1.25f : 1);
                float width = band.Width * taper;
                var depth = Depth(y);
                back.Add(Section(P(y), Vector3.forward, depth, thick, width, band.Section));
                // The belly strip is a thin flat band just beyond the -depth face and the back
                // strip just beyond the +depth face; both are slightly narrower than the stave.
                if (band.Belly >= 0)
                    belly.Add(Section(P(y) - depth * (thick / 2 + 0.0016f), Vector3.forward, depth, 0.003f,
                        width * 0.86f, "flat"));
                if (band.Back >= 0)
                    spine.Add(Section(P(y) + depth * (thick / 2 + 0.0012f), Vector3.forward, depth, 0.0024f,
                        width * 0.9f, "flat"));
            }
            g.Loft(back, Wood, true, true);
            // The strips drop two stations at each end, so 33 of the 37 stations are lofted and
            // the strips stop short of the tips.
            if (belly.Count > 0)
                g.Loft(belly.Skip(2).Take(belly.Count - 4).ToList(), band.Belly, true, true);
            if (spine.Count > 0)
                g.Loft(spine.Skip(2).Take(spine.Count - 4).ToList(), band.Back, true, true);
            // Profile 3 gets a cord binding 0.03 long at t = 0.7 on each limb, where its taper
            // switches to the fixed 62%.
            if (cross)
            {
                foreach (float y in new[] { yg + (L - yg) * 0.7f, yg - yg * 0.7f })
                    g.Cylinder(P(y) - new Vector3(0, 0.015f, 0), P(y) + new Vector3(0, 0.015f, 0),
                        band.Width * 0.5f, band.Width * 0.5f, 8, Cord);
            }
            BuildBowGrip(g, grip, P(yg), band, yg);
            // The two tips, each returning where the string attaches.
            var upperTip = BuildBowTip(g, tips, P(0), (P(0) - P(0.03f)).normalized, band.Width);
            // Each tip's direction points outward along the last 0.03 of the stave; the returned
            // points are where the string ends.
            var lowerTip = BuildBowTip(g, tips, P(L), (P(L) - P(L - 0.03f)).normalized, band.Width);
            // Finds the string's point at grip height by linear interpolation between the two
            // string ends. For example, if both ends sit at x = -0.112, it lands at x = -0.112 on
            // the straight braced string.
            var middle = new Vector3(
                Mathf.Lerp(upperTip.x, lowerTip.x,
                    (yg - upperTip.y) / Mathf.Max(0.01f, lowerTip.y - upperTip.y)), yg, 0);
            // The vertex counts before and after the string is built give its range in Pulled: the
            // first index, then one past the last. Everything BuildBowString adds falls inside
            // that range.
            int first = g.Vertices.Count;
            BuildBowString(g, bowString, upperTip, middle, lowerTip);
            g.Pulled.Add(first);
            g.Pulled.Add(g.Vertices.Count);
            g.StringMiddle = middle;
            // Sum of both halves; while middle lies on the straight line between the ends, this
            // equals the end-to-end distance.
            g.StringLength = Vector3.Distance(upperTip, middle) + Vector3.Distance(middle, lowerTip);
            g.GripY = yg;
            g.Length = L;
            g.Tip = lowerTip;
            // The hit box runs from 1.4 × brace behind the grip line to the stave's front, over
            // the full length.
            g.Strike(new Vector3(-brace * 1.4f, 0, -band.Width), new Vector3(band.Thick, L, band.Width));
        }

        // The grip panel over the stave, by the catalogue shape.
        private static void BuildBowGrip(Geometry g, SmithingPartDef grip,
            Vector3 centre, BowShape band, float yg)
        {
            var shape = grip.Shape;
            // The grip length is at least 0.1; At maps 0..1 along it, centred on the grip point.
            float gl = Mathf.Max(0.1f, (float)grip.Length / 100f);
            Vector3 At(float t) => centre + new Vector3(0, (t - 0.5f) * gl, 0);
            // Grip size comes from the stave: w across the bend (x) and d across the width (z),
            // both slightly larger than the stave so the panel covers it.
            float w = band.Thick * 1.3f, d = band.Width * 1.18f;
            var sections = new List<Vector3[]>();
            if (Has(shape, "Riser", "Arrow Shelf"))
            {
                // Solid wood waisted on the arrow side so the shot clears
                // the hand, with an optional raised shooting shelf.
                for (int i = 0; i <= 6; i++)
                {
                    float t = i / 6f;
                    // waist is 0 at both ends and 1 in the middle, where the core shifts 0.35 × w
                    // toward -x and thickens to 1.9 × w.
                    float waist = Mathf.Sin(t * Mathf.PI);
                    sections.Add(Section(At(t) - new Vector3(w * 0.35f * waist, 0, 0), Vector3.forward,
                        Vector3.right, w * (1 + 0.9f * waist), d * (1 + 0.1f * waist), "D"));
                }
                g.Loft(sections, Wood, true, true);
                if (Has(shape, "Arrow Shelf"))
                    g.Box(At(0.78f) + new Vector3(-w * 0.2f, 0, d * 0.62f),
                        new Vector3(w * 0.45f, 0.006f, d * 0.18f), Quaternion.identity, Wood);
                // A leather hand wrap covers 30% to 62% of the riser's length.
                g.Cylinder(At(0.3f), At(0.62f), w * 0.72f, w * 0.72f, 8, Leather);
                return;
            }
            // Bone Plate: a leather core along the whole grip with a thin plate on each z face.
            if (Has(shape, "Bone Plate"))
            {
                g.Cylinder(At(0), At(1), w * 0.6f, w * 0.6f, 8, Leather);
                foreach (float side in new[] { -1f, 1f })
                    g.Box(At(0.5f) + new Vector3(0, 0, side * d * 0.5f),
                        new Vector3(w * 0.55f, gl * 0.45f, 0.003f), Quaternion.identity, Cord);
                return;
            }
            // Felted takes the Paint role ahead of Fur and Leather, and Felted or Fur also gives
            // the thickest wrap.
            float r = Has(shape, "Felted", "Fur") ? 1.35f
                : Has(shape, "Leather") ? 1.1f : 1.05f;
            int role = Has(shape, "Felted") ? Paint
                : Has(shape, "Leather", "Fur") ? Leather : Cord;
            for (int i = 0; i <= 8; i++)
            {
                float t = i / 8f;
                // Fur gives each of the 9 rings a different size, between 82% and 118%.
                float swell = Has(shape, "Fur") ? 1f + 0.18f * Mathf.Sin(i * 2.7f) : 1f;
                sections.Add(Section(At(t), Vector3.forward, Vector3.right,
                    w * r * swell, d * r * swell, "oval"));
            }
            g.Loft(sections, role, true, true);
            // Only the first matching decoration is built: Wrapped adds seven thin cord bands each
            // rolled 14° about Z, Corded adds five thin rings, and Leather adds a lace strip down
            // the +x side.
            if (Has(shape, "Wrapped"))
                for (int i = 0; i < 7; i++)
                    g.Box(At(0.08f + i * 0.14f), new Vector3(w * 0.55f, 0.003f, d * 0.56f),
                        Euler(0, 0, 14), Cord);
            else if (Has(shape, "Corded"))
                for (int i = 0; i < 5; i++)
                    g.Cylinder(At(0.1f + i * 0.2f) - new Vector3(0, 0.004f, 0), At(0.1f + i * 0.2f)
                        + new Vector3(0, 0.004f, 0), w * 0.7f, w * 0.7f, 8, Cord);
            else if (Has(shape, "Leather"))
                g.Box(At(0.5f) + new Vector3(w * 0.55f, 0, 0), new Vector3(0.0015f, gl * 0.48f, 0.002f),
                    Quaternion.identity, Cord);
        }

        // One bow end: returns the point where the string attaches.
        private static Vector3 BuildBowTip(Geometry g, SmithingPartDef tip,
            Vector3 end, Vector3 dir, float width)
        {
            var shape = tip.Shape;
            // The tip length is at least 0.025, and the thickness follows the stave width at its
            // end.
            float L = Mathf.Max(0.025f, (float)tip.Length / 100f);
            float thick = width * 0.32f;
            // This group is tested before Horn and Bone, because those words also occur inside
            // these names.
            if (Has(shape, "Siyah", "Horn Ears", "Bone Ears"))
            {
                // The extension is the stave direction tipped toward +x by 0.3 (0.25 for Bone
                // Ears) and renormalised, so it angles forward of the stave.
                var c = (dir + new Vector3(Has(shape, "Bone Ears") ? 0.25f : 0.3f, 0, 0)).normalized;
                float len = Has(shape, "Bone Ears") ? L * 0.55f : L;
                int material = Has(shape, "Siyah") ? Wood : Cord;
                g.Cylinder(end, end + c * len, thick * 1.1f, thick * 0.6f, 6, material);
                if (Has(shape, "Siyah"))
                    g.Cylinder(end + c * len * 0.2f, end + c * len * 0.45f, thick * 1.25f, thick * 1.25f, 6,
                        Leather);
                g.Box(end - new Vector3(width * 0.45f, 0, 0),
                    new Vector3(width * 0.25f, 0.006f, width * 0.35f), Quaternion.identity, Cord);
                // The string attaches 92% of the way along the extension.
                return end + c * len * 0.92f;
            }
            // Horn: a collar around the end and a cone whose apex is pushed 0.25 × L toward +x;
            // the string sits 0.2 × L past the end.
            if (Has(shape, "Horn"))
            {
                var apex = end + dir * L + new Vector3(L * 0.25f, 0, 0);
                g.Cylinder(end - dir * L * 0.3f, end + dir * L * 0.4f, thick * 1.25f, thick * 1.05f, 6,
                    Cord);
                g.Cone(Ring(end + dir * L * 0.4f, thick * 1.05f, 6), apex, Cord);
                return end + dir * L * 0.2f;
            }
            // Bone, Iron and Carved caps all attach the string at the stave end itself.
            if (Has(shape, "Bone"))
            {
                g.Sphere(end + dir * thick, new Vector3(thick * 1.3f, thick * 1.3f, thick * 1.3f), Cord, 3, 6);
                return end;
            }
            if (Has(shape, "Iron"))
            {
                g.Cylinder(end - dir * L * 0.5f, end + dir * L * 0.2f, thick * 1.2f, thick * 1.2f, 6,
                    Metal);
                g.Cone(Ring(end + dir * L * 0.2f, thick * 1.2f, 6), end + dir * L * 0.7f, Metal);
                return end;
            }
            if (Has(shape, "Carved"))
            {
                g.Sphere(end + dir * thick * 1.2f, new Vector3(thick * 1.6f, thick * 1.4f, thick * 1.6f),
                    Wood, 3, 7);
                g.Cylinder(end - dir * thick, end, thick * 1.2f, thick * 1.4f, 6, Wood);
                return end;
            }
            // Plain.
            g.Cylinder(end - dir * L * 0.4f, end, thick * 1.1f, thick * 0.8f, 6, Wood);
            // Plain: the string seats 0.15 × L inside the end, on the taper.
            return end - dir * L * 0.15f;
        }

        private static void BuildBowString(Geometry g, SmithingPartDef bowString,
            Vector3 lower, Vector3 middle, Vector3 upper)
        {
            var shape = bowString.Shape;
            // Role and radius come from the name: Sinew and Rawhide draw as leather, Silk as paint
            // and thinnest, and Sinew or Hemp as thickest.
            int role = Has(shape, "Sinew", "Rawhide") ? Leather
                : Has(shape, "Silk") ? Paint : Cord;
            float r = Has(shape, "Silk") ? 0.0018f
                : Has(shape, "Sinew", "Hemp") ? 0.0026f : 0.0022f;
            // Endless: two thin four-sided strands 0.0044 apart in z, each in two straight halves
            // that meet at middle.
            if (Has(shape, "Endless"))
            {
                foreach (float z in new[] { -0.0022f, 0.0022f })
                {
                    var d = new Vector3(0, 0, z);
                    g.Cylinder(lower + d, middle + d, 0.0013f, 0.0013f, 4, role);
                    g.Cylinder(middle + d, upper + d, 0.0013f, 0.0013f, 4, role);
                }
            }
            else if (Has(shape, "Rawhide"))
            {
                // Flat tape: one strip for each half of the string.
                foreach (var (start, end) in new[] { (lower, middle), (middle, upper) })
                {
                    var mid = (start + end) / 2;
                    var dir = end - start;
                    // angle is the half's tilt from +Y toward +X. Rolling the box by -angle turns
                    // its long local Y axis onto the half, and a half-length of |dir|/2 makes it
                    // span that half exactly.
                    float angle = Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg;
                    g.Box(
                        mid, new Vector3(0.0012f, dir.magnitude / 2, 0.004f),
                        Euler(0, 0, -angle), role);
                }
            }
            else if (Has(shape, "Flemish"))
            {
                // Thicker towards both ends, even over the middle.
                g.Cylinder(lower, lower + (middle - lower) * 0.12f, r * 1.8f, r, 5, role);
                // Flemish: over the first 12% of each half from its end, the radius tapers from
                // 1.8 × r down to r.
                g.Cylinder(lower + (middle - lower) * 0.12f, middle, r, r, 5, role);
                g.Cylinder(middle, upper - (upper - middle) * 0.12f, r, r, 5, role);
                g.Cylinder(upper - (upper - middle) * 0.12f, upper, r, r * 1.8f, 5, role);
            }
            else
            {
                g.Cylinder(lower, middle, r, r, 5, role);
                g.Cylinder(middle, upper, r, r, 5, role);
            }
            // Knots where the string meets the tips.
            g.Sphere(lower, new Vector3(r * 2.2f, r * 2.2f, r * 2.2f), role, 3, 5);
            // Knot spheres of radius 2.2 × r sit on both string ends.
            g.Sphere(upper, new Vector3(r * 2.2f, r * 2.2f, r * 2.2f), role, 3, 5);
            // Serving around the nocking point.
            float waist = Has(shape, "Waxed", "Flemish", "Endless") ? 0.07f : 0.045f;
            // The serving reaches waist along each half from middle (0.07 for Waxed, Flemish or
            // Endless, otherwise 0.045) at 1.6 × r; waxed serving is coloured as leather.
            g.Cylinder(middle + (lower - middle).normalized * waist, middle + (upper - middle).normalized * waist, r * 1.6f, r * 1.6f, 5,
                Has(shape, "Waxed") ? Leather : Cord);
        }

        // Crossbow: a stock, a prod across its head, the string, and a
        // lock.
        private static void BuildCrossbow(Geometry g, SmithingPartDef prod,
            SmithingPartDef lockPart, SmithingPartDef stock, SmithingPartDef bowString)
        {
            // Stock length and prod span, both divided by 100; the stock runs along +Y from the
            // butt at 0.
            float stockLength = (float)stock.Length / 100f;
            float span = (float)prod.Length / 100f;
            string stockShape = stock.Shape;
            bool arbalest = Has(stockShape, "Arbalest");
            bool carved = Has(stockShape, "Carved");
            float weightScale = arbalest ? 1.2f : Has(stockShape, "Bound") ? 1.05f : 1f;
            // Depth of the stock below its top line, and its width across.
            float Depth(float t)
            {
                // Falls smoothly from 0.105 at the butt to 0.05 by t = 0.38 and rises toward 0.062
                // over the last 14%. A carved stock gains a bump of up to 0.018 in its first 30%,
                // and an arbalest is 20% deeper; for example, t = 0 gives 0.105, or 0.126 on an
                // arbalest.
                float d = Mathf.Lerp(0.105f, 0.05f,
                    Mathf.SmoothStep(0, 1, Mathf.Clamp01(t / 0.38f)));
                if (t > 0.86f) d = Mathf.Lerp(d, 0.062f, (t - 0.86f) / 0.14f);
                if (carved && t < 0.3f) d += 0.018f * Mathf.Sin(t / 0.3f * Mathf.PI);
                return d * (arbalest ? 1.2f : 1f);
            }
            // Width narrows linearly from 0.056 at the butt to 0.042 at the head, scaled by
            // weightScale.
            float Width(float t) => Mathf.Lerp(0.056f, 0.042f, t) * weightScale;
            // Turns a height above the stock's top line into -Z, so the stock body lies on +Z and
            // anything above the top line has negative z.
            Vector3 U(float x, float y, float h) => new Vector3(x, y, -h);
            var sections = new List<Vector3[]>();
            for (int i = 0; i <= 14; i++)
            {
                float t = i / 14f;
                float depth = Depth(t), width = Width(t);
                // Each flat section is centred half a depth below the top line, so it spans from
                // the top line down to the full depth at that t.
                var at = U(0, stockLength * t, -depth / 2);
                sections.Add(Section(at, Vector3.right, Vector3.back, depth, width, "flat"));
            }
            g.Loft(sections, Wood, true, true);
            // An arbalest gets a cheek block on the -x side near the butt.
            if (arbalest)
                g.Box(U(-Width(0.15f) * 0.5f - 0.006f, stockLength * 0.16f, -0.03f),
                    new Vector3(0.008f, stockLength * 0.1f, 0.028f), Quaternion.identity, Wood);
            // A Bound stock gets four metal bands at t = 0.2, 0.4, 0.6 and 0.8, each 0.012 long
            // and 6–8% larger than the stock there.
            if (Has(stockShape, "Bound"))
                for (int i = 0; i < 4; i++)
                {
                    float t = 0.2f + 0.2f * i;
                    var at = U(0, stockLength * t, -Depth(t) / 2);
                    g.Loft(new List<Vector3[]>
                        {
                            Section(at - new Vector3(0, 0.006f, 0), Vector3.right, Vector3.back,
                                Depth(t) * 1.06f, Width(t) * 1.08f, "flat"),
                            Section(at + new Vector3(0, 0.006f, 0), Vector3.right, Vector3.back,
                                Depth(t) * 1.06f, Width(t) * 1.08f, "flat")
                        },
                        Metal, true, true);
                }
            // The throat lies 56% along the stock; the groove, rod, roll, latch, trigger, string
            // and lock are all placed relative to it.
            float throat = stockLength * 0.56f;
            // The bolt groove.
            g.Box(U(0, (throat + stockLength) / 2, 0.0005f),
                new Vector3(0.004f, (stockLength - throat) / 2, 0.0012f), Quaternion.identity, Leather);
            // A slim wooden rod with a metal cone point lies in the groove, running from just past
            // the throat to 0.02 beyond the head; the point adds 0.03 more.
            float py = throat + 0.004f, ph = stockLength + 0.02f;
            g.Cylinder(U(0, py, 0.006f), U(0, ph, 0.006f), 0.005f, 0.005f, 6, Wood);
            g.Cone(Ring(U(0, ph, 0.006f), 0.007f, 6), U(0, ph + 0.03f, 0.006f), Metal);
            // Two painted vanes, one on each side, each drawn with both windings so it shows from
            // either side.
            for (int side = 0; side < 2; side++)
            {
                float f = side == 0 ? -1 : 1;
                g.Quad(U(0, py + 0.006f, 0.008f), U(f * 0.012f, py + 0.012f, 0.014f),
                    U(f * 0.012f, py + 0.05f, 0.014f), U(0, py + 0.055f, 0.008f), Paint);
                g.Quad(U(0, py + 0.006f, 0.008f), U(0, py + 0.055f, 0.008f),
                    U(f * 0.012f, py + 0.05f, 0.014f), U(f * 0.012f, py + 0.012f, 0.014f), Paint);
            }
            // Cross roll and latch at the throat.
            g.Cylinder(U(-Width(0.56f) * 0.38f, throat, -0.004f),
                U(Width(0.56f) * 0.38f, throat, -0.004f), 0.015f, 0.015f, 10, Cord);
            // The roll spans 76% of the stock width at the throat, and a small latch cube stands
            // just ahead of it above the top line.
            g.Box(U(0, throat + 0.004f, 0.012f), new Vector3(0.004f, 0.004f, 0.006f),
                Quaternion.identity, Cord);
            // Trigger lever under the stock, back from the throat.
            var cup = U(0, throat - 0.02f, -Depth(0.54f) * 0.75f);
            // Trigger: a cross pin below the stock behind the throat, a lever running back to 26%
            // of the stock length and 0.05 below it, and a ball on its end.
            g.Cylinder(cup - new Vector3(Width(0.54f) * 0.55f, 0, 0), cup + new Vector3(Width(0.54f) * 0.55f, 0, 0),
                0.004f, 0.004f, 6, Metal);
            g.Cylinder(cup, U(0, stockLength * 0.26f, -Depth(0.3f) - 0.05f), 0.005f, 0.0035f, 6,
                Metal);
            g.Sphere(U(0, stockLength * 0.26f, -Depth(0.3f) - 0.05f),
                new Vector3(0.007f, 0.007f, 0.007f), Metal, 3, 6);
            // The prod itself.
            float py2 = stockLength - 0.045f;
            // The prod counts as steel when any of its materials is a metal, unless its name says
            // Recurved.
            bool steel = prod.Materials.Keys.Any(Smithing.IsMetal)
                && !Has(prod.Shape, "Recurved");
            // Steel prods draw as metal, Composite or Horn prods as leather, and all others as
            // wood.
            int kind = steel ? Metal : Has(prod.Shape, "Composite", "Horn") ? Leather : Wood;
            // The size factor is the square root of draw/300 clamped to 0.7..1.6; for example,
            // draw 300 gives 1 and draw 600 about 1.26.
            float size = Mathf.Sqrt((float)Math.Max(0.7, Math.Min(1.6, prod.Draw / 300)));
            // mass is the prod's thickness along the curve normal and height its size along Z;
            // steel prods are thinner and lower.
            float mass = (steel ? 0.015f : 0.028f) * size, height = (steel ? 0.028f : 0.036f) * size;
            float ph2 = 0.006f;
            // Gives the prod centreline for u from -1 to 1 across the span at py2, bent back
            // toward the butt by 0.12 × span × |u|^1.6. Recurved adds a forward return past |u| =
            // 0.8; for example, with span 0.7 at u = ±1 the offset is -0.084, or -0.035 when
            // recurved.
            Vector3 Q(float u)
            {
                float a = Mathf.Abs(u);
                float bend = -span * 0.12f * Mathf.Pow(a, 1.6f);
                if (Has(prod.Shape, "Recurved") && a > 0.8f)
                    bend += span * 0.07f * Mathf.Pow((a - 0.8f) / 0.2f, 2);
                return U(u * span / 2, py2 + bend, ph2);
            }
            var outline = new List<Vector3[]>();
            // 17 sections, whose size falls from full at the centre to half at the tips; each
            // section's depth axis is the in-plane normal of the curve, taken from a ±0.02
            // difference.
            for (int i = 0; i <= 16; i++)
            {
                float u = -1 + 2f * i / 16;
                var amul = Mathf.Lerp(1f, 0.5f, Mathf.Pow(Mathf.Abs(u), 1.3f));
                var at = Q(u);
                var difference = (Q(Mathf.Min(1, u + 0.02f)) - Q(Mathf.Max(-1, u - 0.02f))).normalized;
                var normal = new Vector3(-difference.y, difference.x, 0).normalized;
                // Steel prods use a lens section, all others a flat one.
                outline.Add(Section(at, Vector3.back, normal, mass * amul, height * amul, steel ? "lens" : "flat"));
            }
            g.Loft(outline, kind, true, true);
            if (Has(prod.Shape, "Composite", "Horn"))
            {
                // A painted backing over the middle of the limbs.
                var backing = new List<Vector3[]>();
                // The backing covers stations 2 to 14 of the 16 steps, stopping short of both
                // tips, and takes Vector3.up as its depth axis instead of the curve normal.
                for (int i = 2; i <= 14; i++)
                {
                    float u = -1 + 2f * i / 16;
                    float amul = Mathf.Lerp(1f, 0.5f, Mathf.Pow(Mathf.Abs(u), 1.3f));
                    backing.Add(Section(Q(u), Vector3.back, Vector3.up,
                        mass * amul * 1.08f, height * amul * 1.08f, "flat"));
                }
                g.Loft(backing, Paint, true, true);
            }
            // Q(-1) and Q(1) are the two prod ends, where the nocks sit and the string attaches.
            var prodTip = Q(-1);
            var prodBase = Q(1);
            int nockRole = steel ? Metal : Cord;
            g.Sphere(prodTip, new Vector3(0.009f, 0.009f, 0.009f), nockRole, 3, 6);
            g.Sphere(prodBase, new Vector3(0.009f, 0.009f, 0.009f), nockRole, 3, 6);
            // Lashing of the prod to the stock.
            for (int i = 0; i < 4; i++)
            {
                // For i = 0..3 the side alternates -1, +1, and the integer i / 2 gives rows 0, 0,
                // 1, 1, 0.024 apart; each lashing box is yawed 20° toward its side.
                float side = i % 2 == 0 ? -1 : 1;
                g.Box(U(side * Width(0.95f) * 0.55f, py2 - 0.012f + (i / 2) * 0.024f, -0.01f),
                    new Vector3(0.006f, 0.006f, 0.042f), Euler(0, side * 20, 0), Cord);
            }
            // A cord wrap across the prod where it meets the stock; steel prods also get a metal
            // plate just behind it.
            g.Box(U(0, py2, ph2), new Vector3(Width(0.95f) * 0.58f, mass * 0.75f, 0.016f),
                Quaternion.identity, Cord);
            if (steel)
                g.Box(
                    U(0, py2 + mass * 0.7f, -0.02f),
                    new Vector3(Width(0.95f) * 0.6f, 0.004f, 0.04f), Quaternion.identity,
                    Metal);
            // The string, from each tip to the throat.
            var throatPoint = U(0, throat, 0.016f);
            // The string runs from each prod end to the throat point. Cord or Sinew strings are
            // thicker, 0.0033 against 0.0025.
            int heavy = Has(bowString.Shape, "Cord", "Sinew") ? 1 : 0;
            float sr = 0.0025f + heavy * 0.0008f;
            int log = Has(bowString.Shape, "Sinew") ? Leather : Cord;
            g.Cylinder(prodTip, throatPoint, sr, sr, 5, log);
            g.Cylinder(throatPoint, prodBase, sr, sr, 5, log);
            // A thicker piece 0.06 across, just behind the throat point, coloured as leather for
            // Waxed strings.
            g.Cylinder(throatPoint + new Vector3(-0.03f, -0.004f, 0), throatPoint + new Vector3(0.03f, -0.004f, 0),
                sr * 1.7f, sr * 1.7f, 5, Has(bowString.Shape, "Waxed") ? Leather : Cord);
            // The lock receives this stock's own Depth, Width and U, so its parts follow the same
            // profile and orientation.
            BuildCrossbowLock(g, lockPart.Shape, stockLength, throat, Depth, Width, U);
            g.Length = stockLength;
            g.Tip = U(0, stockLength, 0);
            // The hit box spans the prod's width and the full stock length.
            g.Strike(new Vector3(-span / 2, 0, -0.06f), new Vector3(span / 2, stockLength, 0.12f));
        }

        // Crossbow lock or spanning aid, by the catalogue shape.
        private static void BuildCrossbowLock(Geometry g, string m, float Ls,
            float nutY, System.Func<float, float> depth, System.Func<float, float> width,
            System.Func<float, float, float, Vector3> U)
        {
            // Stirrup: an iron loop bowed out beyond the head of the stock, with rivets and a
            // tread bar.
            if (Has(m, "Stirrup"))
            {
                // An iron stirrup bowed out beyond the head of the stock.
                float h = -depth(0.95f) * 0.5f;
                // h is passed to U as a height, so -depth/2 puts the stirrup at mid-depth of the
                // stock; side sits just outside the stock's half-width.
                float side = width(0.95f) * 0.5f + 0.0055f;
                // Points: a straight leg on each side running from 0.09 behind the head to just
                // past it, joined by an 11-point half-circle of half-width 0.075 that peaks 0.16
                // beyond the head.
                var pts = new List<Vector3>();
                pts.Add(U(-side, Ls - 0.09f, h));
                pts.Add(U(-side, Ls + 0.005f, h));
                for (int a = 0; a <= 10; a++)
                {
                    float t = Mathf.PI * a / 10f;
                    pts.Add(U(-Mathf.Cos(t) * 0.075f,
                        Ls + 0.03f + Mathf.Sin(t) * 0.13f, h));
                }
                pts.Add(U(side, Ls + 0.005f, h));
                pts.Add(U(side, Ls - 0.09f, h));
                // Consecutive points are joined by cylinders, so the 15 points give 14 segments.
                for (int i = 0; i + 1 < pts.Count; i++)
                    g.Cylinder(pts[i], pts[i + 1], 0.0055f, 0.0055f, 6, Metal);
                foreach (float sx in new[] { -side, side })
                    g.Sphere(U(sx, Ls - 0.07f, h), new Vector3(0.007f, 0.007f, 0.007f), Metal, 3, 5);
                // The tread bar sits 0.155 beyond the head, just under the top of the arc.
                g.Box(U(0, Ls + 0.155f, h), new Vector3(0.05f, 0.006f, 0.012f),
                    Quaternion.identity, Metal);
                return;
            }
            if (Has(m, "Windlass"))
            {
                // A cross axle near the butt with drums and cranks, cords
                // running forward to pulleys by the nut.
                float grip = 0.035f;
                // The axle sits 0.035 from the butt, a little below mid-depth; k is half the stock
                // width there.
                float kz = -depth(0.05f) * 0.45f;
                float k = width(0.03f) * 0.5f;
                g.Cylinder(U(-k - 0.05f, grip, kz), U(k + 0.05f, grip, kz),
                    0.007f, 0.007f, 8, Metal);
                // On each side: a wooden drum, a crank pin running 0.06 toward the butt and
                // outward, a wooden handle, and a cord from the drum forward to a pulley 0.03
                // behind the nut.
                foreach (float sx in new[] { -1f, 1f })
                {
                    g.Cylinder(U(sx * (k + 0.015f), grip, kz), U(sx * (k + 0.04f), grip, kz),
                        0.02f, 0.02f, 10, Wood);
                    var pin = U(sx * (k + 0.05f), grip, kz);
                    var down = pin + new Vector3(0, -0.06f, sx * 0.02f);
                    g.Cylinder(pin, down, 0.005f, 0.005f, 6, Metal);
                    g.Cylinder(down, down + new Vector3(sx * 0.035f, 0, 0),
                        0.007f, 0.007f, 6, Wood);
                    var pawl = U(sx * (k + 0.02f), nutY - 0.03f, 0.02f);
                    g.Cylinder(U(sx * (k + 0.028f), grip, kz), pawl, 0.0018f, 0.0018f, 4, Cord);
                    g.Cylinder(pawl - new Vector3(0, 0.012f, 0), pawl + new Vector3(0, 0.012f, 0),
                        0.012f, 0.012f, 8, Wood);
                }
                // A metal bar across the stock joins the two pulleys.
                g.Box(U(0, nutY - 0.03f, 0.02f), new Vector3(width(0.5f) * 0.5f + 0.02f, 0.008f, 0.006f),
                    Quaternion.identity, Metal);
                return;
            }
            if (Has(m, "Goat"))
            {
                // Goat's-foot lever on an axle just ahead of the nut.
                float axle = nutY + 0.03f;
                // The axle sits 0.03 past the nut toward the head, at mid-depth. The lever is
                // built on the +x side only: down 0.06, then to a hook at 20% of the stock length,
                // plus a short arm angled forward.
                float z = -depth(0.6f) * 0.5f;
                float k = width(0.6f) * 0.5f;
                g.Cylinder(U(-k - 0.02f, axle, z), U(k + 0.02f, axle, z), 0.006f, 0.006f, 8, Metal);
                var arm = U(k + 0.02f, axle, z);
                var hook = U(k + 0.03f, Ls * 0.2f, z - 0.03f);
                g.Cylinder(arm, arm + new Vector3(0, -0.06f, 0), 0.005f, 0.005f, 6, Metal);
                g.Cylinder(arm + new Vector3(0, -0.06f, 0), hook, 0.006f, 0.005f, 6, Metal);
                g.Cylinder(arm, arm + new Vector3(0, 0.05f, -0.03f), 0.0045f, 0.0035f, 6, Metal);
                g.Sphere(hook, new Vector3(0.009f, 0.009f, 0.009f), Metal, 3, 6);
                return;
            }
            if (Has(m, "Belt"))
            {
                // A belt hook under the head of the stock.
                var centre = U(0, Ls - 0.06f, -depth(0.93f) - 0.01f);
                // A metal pin across under the head, a leather strap angled 15° away from it, and
                // two short metal hooks on the strap's end.
                g.Cylinder(centre - new Vector3(0.012f, 0, 0), centre + new Vector3(0.012f, 0, 0),
                    0.007f, 0.007f, 8, Metal);
                var flap = centre + new Vector3(0, -0.02f, 0.07f);
                g.Box((centre + flap) / 2, new Vector3(0.01f, 0.003f, 0.036f),
                    Euler(-15, 0, 0), Leather);
                g.Cylinder(flap, flap + new Vector3(-0.018f, 0, 0.012f), 0.004f, 0.004f, 6, Metal);
                g.Cylinder(flap, flap + new Vector3(0.018f, 0, 0.012f), 0.004f, 0.004f, 6, Metal);
                return;
            }
            // Otherwise a cheek plate on each side of the nut.
            foreach (float cheek in new[] { -1f, 1f })
                g.Box(U(cheek * width(0.56f) * 0.52f, nutY - 0.015f, -0.02f),
                    new Vector3(0.003f, 0.035f, 0.02f), Quaternion.identity, Leather);
        }

        // Arrows and bolts: a nock, a fletched shaft, a point or head.
        private static void BuildMissile(Geometry g, bool bolt, SmithingPartDef head,
            SmithingPartDef fletching, SmithingPartDef shaft, SmithingPartDef nock)
        {
            // Shaft length is measured from the butt at y = 0 and includes the nock; bolts get a
            // thicker shaft than arrows.
            float L = (float)shaft.Length / 100f;
            float r = bolt ? 0.0055f : 0.0042f;
            // The nock is at least 0.012 long, and its role comes from its materials, falling back
            // to wood.
            float nockLen = Mathf.Max(0.012f, (float)nock.Length / 100f);
            g.Cylinder(new Vector3(0, 0, 0), new Vector3(0, nockLen, 0), r * 1.15f, r * 1.1f, 6,
                MaterialRole(nock, Wood));
            g.Cylinder(new Vector3(0, nockLen, 0), new Vector3(0, L, 0), r, r, 6, Wood);
            float fl = Mathf.Max(0.05f, (float)fletching.Length / 100f);
            float vane = bolt ? 0.012f : 0.016f;
            // Three vanes 120° apart around Y, each a quad in a plane through the shaft axis; each
            // starts 0.01 past the nock and runs fl along the shaft.
            for (int k = 0; k < 3; k++)
            {
                var rot = Euler(0, k * 120, 0);
                Vector3 V(float x, float y) => rot * new Vector3(r + x, y, 0);
                float base0 = nockLen + 0.01f;
                bool spin = Has(fletching.Shape, "Spiral");
                var a = V(0, base0);
                var b = V(vane, base0 + fl * 0.15f);
                // Spiral fletching pulls the corner at 75% of the vane's length in to 90% of the
                // vane height.
                var c = V(vane * (spin ? 0.9f : 1), base0 + fl * 0.75f);
                var d = V(0, base0 + fl);
                // Each vane is drawn from both sides.
                g.Quad(a, b, c, d, Paint);
                g.Quad(a, d, c, b, Paint);
            }
            // The head is at least 0.03 long; it starts at the shaft end y = L, and the tip lies
            // head0 beyond it.
            float head0 = Mathf.Max(0.03f, (float)head.Length / 100f);
            string shape = head.Shape;
            Vector3 bot = new Vector3(0, L, 0);
            Vector3 top = new Vector3(0, L + head0, 0);
            if (Has(shape, "Blunt"))
            {
                // Blunt: a flaring cylinder 0.6 × head0 long, widening from 1.3 × r to 2.6 × r.
                g.Cylinder(bot, bot + new Vector3(0, head0 * 0.6f, 0), r * 1.3f, r * 2.6f, 8, Metal);
            }
            else if (Has(shape, "Broad", "Swallowtail", "Crescent", "Fork", "Barbed", "Leaf"))
            {
                // Blade half-width depends on the name and is 10% wider on bolts.
                float w = (Has(shape, "Broad", "Swallowtail", "Fork") ? 0.022f
                    : Has(shape, "Crescent") ? 0.026f : 0.014f) * (bolt ? 1.1f : 1f);
                // Three flat outlines in local (x, y), with y = 0 at the shaft end. Crescent and
                // Fork get two prongs reaching head0 around a notch, Swallowtail and Barbed get a
                // point with barbs trailing back, and the rest get a leaf point; Slab fixes their
                // winding.
                Vector2[] b = Has(shape, "Crescent", "Fork")
                    ? new[]
                    {
                        new Vector2(-w, head0), new Vector2(-w * 0.2f, head0 * 0.55f),
                        new Vector2(0, 0), new Vector2(w * 0.2f, head0 * 0.55f),
                        new Vector2(w, head0), new Vector2(0, head0 * 0.7f)
                    }
                    : Has(shape, "Swallowtail", "Barbed")
                    ? new[]
                    {
                        new Vector2(0, head0), new Vector2(-w, head0 * 0.1f),
                        new Vector2(-w * 0.35f, head0 * 0.3f), new Vector2(0, 0),
                        new Vector2(w * 0.35f, head0 * 0.3f), new Vector2(w, head0 * 0.1f)
                    }
                    : new[]
                    {
                        new Vector2(0, head0), new Vector2(-w * 0.6f, head0 * 0.35f),
                        new Vector2(-r, 0), new Vector2(r, 0), new Vector2(w * 0.6f, head0 * 0.35f)
                    };
                // The head plate is 0.0025 thick and extruded along Z around the shaft end.
                g.Slab(b, bot, 0.0025f, Metal);
                // Socket onto the shaft.
                g.Cylinder(bot - new Vector3(0, 0.01f, 0), bot + new Vector3(0, head0 * 0.3f, 0), r * 1.2f,
                    r * 1.1f, 6, Metal);
            }
            else
            {
                // Other heads: a 4- or 6-sided collar from 0.01 below the shaft end up to 0.2 ×
                // head0, then a pyramid to the tip. The collar's top radius is 1.8 × r for Heavy,
                // 1.1 × r for Needle and 1.4 × r otherwise.
                int sides = Has(shape, "Square", "Heavy") ? 4 : 6;
                float tip = r * (Has(shape, "Heavy") ? 1.8f : Has(shape, "Needle") ? 1.1f : 1.4f);
                g.Cylinder(bot - new Vector3(0, 0.01f, 0), bot + new Vector3(0, head0 * 0.2f, 0), r * 1.2f,
                    tip, sides, Metal);
                g.Cone(Ring(bot + new Vector3(0, head0 * 0.2f, 0), tip, sides), top, Metal);
            }
            g.Length = L + head0;
            g.Tip = top;
            // The hit box covers the head only, reaching 0.02 to either side of the shaft.
            g.Strike(new Vector3(-0.02f, L, -0.02f), new Vector3(0.02f, L + head0, 0.02f));
        }
        /// <summary>
        /// Returns true if the shape contains any of the words, ignoring case. Because it is a
        /// substring test, Horn also matches Horn Ears, so the order of checks in the callers
        /// decides between overlapping names.
        /// </summary>
        private static bool Has(string shape, params string[] words)
        {
            foreach (var word in words)
                if (shape.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }
        /// <summary>
        /// Builds any weapon class: shield, bow, crossbow and missile families are handed to
        /// BuildArms, and hand weapons are stacked along +Y here.
        /// </summary>
        public static Geometry Build(WeaponClass c, IList<string> partIds)
        {
            var g = new Geometry();
            var cls = Smithing.ClassDef(c);
            // Families at or after Shield in the enum's order go to BuildArms; lower families are
            // hand weapons built below.
            if (cls.Family >= WeaponFamily.Shield)
                return BuildArms(c, partIds);
            // Slots: 0 is the blade or head, 1 the guard (read only when the class uses one), 2
            // the grip and 3 the pommel.
            var blade = Smithing.Part(partIds[0]);
            var guard = cls.Uses(PartSlot.Guard) ? Smithing.Part(partIds[1]) : null;
            var grip = Smithing.Part(partIds[2]);
            var pommel = Smithing.Part(partIds[3]);
            // A missing guard is allowed, but the blade, grip and pommel are required.
            if (blade == null || grip == null || pommel == null) throw new ArgumentException("Incomplete weapon design.");
            // Lengths are divided by 100. The stack runs along +Y: pommel from 0, then grip, then
            // guard, then head or blade.
            float bladeLength = (float)blade.Length / 100f;
            float guardLength = (float)(guard?.Length ?? 0) / 100f;
            float gripLength = (float)grip.Length / 100f;
            float pommelLength = (float)pommel.Length / 100f;
            bool twoHanded = cls.TwoHanded;
            bool slender = c == WeaponClass.Dagger || c == WeaponClass.Javelin;
            bool polearm = c == WeaponClass.TwoHandedPolearm || c == WeaponClass.Pike;
            bool headed = c == WeaponClass.OneHandedAxe || c == WeaponClass.TwoHandedAxe
                || c == WeaponClass.Mace || c == WeaponClass.TwoHandedMace;
            // Radius of the grip and shaft, sized to the class.
            float shaftR = slender ? 0.011f
                : polearm ? 0.018f
                : twoHanded ? 0.019f
                : headed ? 0.017f
                : 0.015f;
            // Pommel at the butt.
            BuildPommel(g, pommel, pommelLength, shaftR, slender, polearm);
            // A club head on a heavy mace gets a swelled collar over the
            // top of the haft.
            bool crook = c == WeaponClass.TwoHandedMace
                && Has(blade.Shape, "Club");
            // Grip.
            g.Cylinder(new Vector3(0, pommelLength * 0.6f, 0), new Vector3(0, pommelLength + gripLength, 0), shaftR,
                shaftR * (polearm ? 0.9f : 1), polearm ? 8 : 7, Wood);
            // top tracks the height of the stack. For example, with pommel 4, grip 12, guard 2 and
            // blade 80, the grip runs 0.024..0.16 overlapping the pommel, the guard 0.16..0.18,
            // and the blade 0.18..0.98.
            float top = pommelLength + gripLength;
            // Base blade width by class.
            float bladeWidth = slender ? (c == WeaponClass.Javelin ? 0.022f : 0.032f)
                : twoHanded ? 0.052f : 0.044f;
            // ward is the blade's width at its base. The thickness passed on matches BuildBlade's
            // first ring (22% of that width, at least 0.0035), so the guard block fits around the
            // blade.
            if (guard != null)
            {
                float ward = bladeWidth * (float)blade.Width
                    * BladeWidth(blade.Shape, 0);
                BuildGuard(g, guard, top, guardLength, slender, twoHanded,
                    shaftR, ward, Mathf.Max(0.0035f, ward * 0.22f));
                top += guardLength;
            }
            // Axes and maces go to BuildHead, pikes and two-handed polearms to BuildPolearmHead,
            // and everything else gets a blade; each of these sets Tip.
            if (headed) BuildHead(g, c, blade, top, bladeLength, twoHanded);
            else if (polearm) BuildPolearmHead(g, c, blade, top, bladeLength, shaftR);
            else BuildBlade(g, blade, top, bladeLength, bladeWidth);
            // Length is the higher of the tip and the top of the stack.
            g.Length = Mathf.Max(g.Tip.y, top);
            // The club collar is added after the head. It runs from 60% of the blade length below
            // the top to 30% above, flaring from 1.2 to 2.6 times the shaft radius.
            if (crook)
                g.Cylinder(new Vector3(0, top - bladeLength * 0.6f, 0),
                    new Vector3(0, top + bladeLength * 0.3f, 0),
                    shaftR * 1.2f, shaftR * 2.6f, 7, Wood);
            return g;
        }

        private static void BuildPommel(Geometry g, SmithingPartDef pommel,
            float p, float r, bool small, bool shafted)
        {
            var shape = pommel.Shape;
            // outer is at least 1.25 × r or the fixed minimum for small or normal hilts, then
            // scaled by the part's width, which is taken as at least 0.7. For example, r 0.015 and
            // Width 1 give 0.022.
            float outer = Mathf.Max(r * 1.25f, small ? 0.014f : 0.022f)
                * (float)Math.Max(0.7, pommel.Width);
            // c is the middle of the pommel's length p.
            var c = new Vector3(0, p * 0.5f, 0);
            // Disc kinds: a cylinder lying along Z across the pommel centre, 0.7 × outer thick,
            // with Ring narrowing its radius to 0.8 × outer.
            if (Has(shape, "Wheel", "Disc", "Ring"))
            {
                // A disc across the grip; a ring is narrower.
                float thick = outer * 0.35f;
                g.Cylinder(c - new Vector3(0, 0, thick), c + new Vector3(0, 0, thick), outer * (Has(
                    shape, "Ring") ? 0.8f : 1.1f), outer * (Has(shape, "Ring") ? 0.8f : 1.1f), 8, Metal);
                return;
            }
            // Spike: a collar over the top 45% of the pommel and a cone from there pointing down
            // to 0.3 × p below the butt.
            if (Has(shape, "Spike"))
            {
                g.Cylinder(
                    new Vector3(0, p * 0.55f, 0), new Vector3(0, p, 0), r * 1.1f, r, 6, Metal);
                g.Cone(Ring(new Vector3(0, p * 0.55f, 0), r * 1.1f, 6),
                    new Vector3(0, -p * 0.3f, 0), Metal);
                return;
            }
            if (Has(shape, "Cap", "Plain", "Capped"))
            {
                // A capped cylinder.
                g.Cylinder(
                    new Vector3(0, 0, 0), new Vector3(0, p, 0), r * 1.25f,
                    r * 1.1f, 7, Metal);
                return;
            }
            // Fletched: a thin wooden rod with three thin boxes yawed 0°, 60° and 120°, which
            // gives six fins.
            if (Has(shape, "Fletched"))
            {
                g.Cylinder(
                    new Vector3(0, 0, 0), new Vector3(0, p, 0), r * 0.9f,
                    r * 0.9f, 6, Wood);
                for (int k = 0; k < 3; k++)
                    g.Box(new Vector3(0, p * 0.5f, 0), new Vector3(r * 2.6f, p * 0.5f, 0.002f),
                        Quaternion.Euler(0, k * 60, 0), Wood);
                return;
            }
            // Faceted: a coarse ellipsoid with 3 rings and 6 segments, so its facets stay visible.
            if (Has(shape, "Faceted"))
            {
                g.Sphere(c, new Vector3(outer, Mathf.Max(p * 0.55f, outer * 0.9f), outer), Metal, 3, 6);
                return;
            }
            // Rounded pommels; pear shapes get a finer sphere.
            g.Sphere(c, new Vector3(outer, Mathf.Max(p * 0.6f, outer), outer),
                Metal, Has(shape, "Pear") ? 5 : 4, 8);
        }

        /// <summary>
        /// Builds a circle around Y in the XZ plane, offset by half a step; with 4 sides it is a
        /// square whose flat sides face ±X and ±Z.
        /// </summary>
        private static Vector3[] Ring(Vector3 c, float r, int sides)
        {
            var ring = new Vector3[sides];
            for (int i = 0; i < sides; i++)
            {
                float a = (i + 0.5f) * Mathf.PI * 2f / sides;
                ring[i] = c + new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r);
            }
            return ring;
        }

        private static void BuildGuard(
            Geometry g, SmithingPartDef guard, float y, float length, bool small,
            bool big, float gripRadius, float bladeWidth, float bladeThickness)
        {
            var shape = guard.Shape;
            // arm is the full quillon span across both sides; for example, a normal hilt with
            // Width 1 gets 0.19, which gives a reach of 0.095 per side.
            float arm = (small ? 0.07f : big ? 0.26f : 0.19f)
                * (float)Math.Max(0.6, guard.Width);
            // The plate is at least 0.015 tall; plateY is its mid-height, where the quillons
            // start.
            float plateH = Mathf.Max(length, 0.015f);
            float plateY = y + plateH / 2;
            // gripHalf and bladeHalf are the centre block's half-sizes in x and z, large enough to
            // enclose both the grip and the blade's base.
            float gripHalf = Mathf.Max(gripRadius * 1.3f, bladeWidth * 0.55f);
            float bladeHalf = Mathf.Max(plateH * 0.6f, bladeThickness * 1.15f);
            float arm2 = plateH * 0.42f;        // quillon half-height at its root
            float arm3 = plateH * 0.5f;         // and its depth side to side
            // Disc: a bevelled round plate of radius 0.32 × arm around the grip, built as a
            // four-ring loft.
            if (Has(shape, "Disc"))
            {
                // A round disc guard with a collar above it.
                float halfY = arm * 0.32f;
                g.Loft(
                    new List<Vector3[]>
                    {
                        Ring(new Vector3(0, y, 0), halfY * 0.82f, 14),
                        Ring(new Vector3(0, y + plateH * 0.25f, 0), halfY, 14),
                        Ring(new Vector3(0, y + plateH * 0.75f, 0), halfY, 14),
                        Ring(new Vector3(0, y + plateH, 0), halfY * 0.82f, 14),
                    }, Metal, true, true);
                // The collar above the disc is capped only at its top, because its base sits on
                // the disc.
                g.Loft(new List<Vector3[]>
                    {
                        Ring(new Vector3(0, y + plateH, 0), gripHalf * 1.05f, 8),
                        Ring(new Vector3(0, y + plateH * 1.35f, 0), gripHalf * 0.9f, 8)
                    }, Metal, false, true);
                return;
            }
            // Nub: only a small block just wider than the grip, with no quillons.
            if (Has(shape, "Nub"))
            {
                // A small block just wider than the grip.
                Ecusson(g, y, plateH, gripRadius * 1.6f, gripRadius * 1.35f, 0.2f);
                return;
            }
            // All other guards start with the octagonal block, bevelled more for Broad.
            Ecusson(g, y, plateH, gripHalf, bladeHalf,
                Has(shape, "Broad") ? 0.35f : 0.25f);
            float reach = arm / 2;
            foreach (float side in new[] { -1f, 1f })
            {
                // A quillon from the centre block out to its end, shaped by
                // the guard's kind.
                var path = new List<Vector3>();
                // Eight points run from 70% of gripHalf, inside the block, out to reach, lifted by
                // the guard kind; the first matching kind wins, and Lugged stops at 75% of reach.
                for (int i = 0; i <= 7; i++)
                {
                    float t = i / 7f;
                    float x = gripHalf * 0.7f + (reach - gripHalf * 0.7f) * t;
                    float lift;
                    // For example, with reach 0.095, Curved lifts the end by 0.030 and Winged by
                    // 0.040, while Swept dips about 0.014 below the plate near the middle and ends
                    // 0.029 above it.
                    if (Has(shape, "Curved")) lift = reach * 0.32f * t * t;
                    else if (Has(shape, "Winged")) lift = reach * 0.42f * Mathf.Pow(t, 1.6f);
                    else if (Has(shape, "Swept")) lift = -reach * 0.18f * Mathf.Sin(t * Mathf.PI)
                        + reach * 0.3f * Mathf.Pow(t, 3f);
                    else if (Has(shape, "Lugged"))
                    {
                        x = gripHalf * 0.7f + (reach * 0.75f - gripHalf * 0.7f) * t;
                        lift = 0;
                    }
                    else lift = 0;
                    path.Add(new Vector3(side * x, plateY + lift, 0));
                }
                bool flare = Has(shape, "Winged", "Broad");
                // Flared quillons grow in height toward the end (to 1.4 times the root for Broad,
                // 1.25 for Winged) while thinning to 45% in depth; all others shrink evenly to
                // 55%.
                Quillon(g, path, t =>
                {
                    float taper = 1f - 0.45f * t;
                    return flare
                        ? new Vector2(arm2 * (0.8f + (Has(shape, "Broad") ? 0.6f : 0.45f) * t * t),
                            arm3 * (1f - 0.55f * t))
                        : new Vector2(arm2 * taper, arm3 * taper);
                });
                // d is the direction of the last segment, used to push the knob beyond the
                // quillon's end.
                var tip = path[path.Count - 1];
                var d = (path[path.Count - 1] - path[path.Count - 2]).normalized;
                // A rounded knob on the end of an unflared quillon.
                if (!flare)
                {
                    if (Has(shape, "Curved"))
                        g.Sphere(tip + d * arm2 * 0.35f, new Vector3(arm2 * 0.8f, arm2 * 0.8f, arm3 * 0.8f), Metal, 3, 6);
                    else
                        g.Sphere(tip + d * arm2 * 0.6f, new Vector3(arm2 * 1.15f, arm2 * 1.15f, arm2 * 1.15f), Metal, 4, 8);
                }
                // Ringed: a half ring of 13 points that bows out in z from the block's face on
                // this side and spans ±0.32 × reach in x; with one per side, this makes a front
                // and a back ring.
                if (Has(shape, "Ringed"))
                {
                    // A half ring out from the face of the block.
                    var ring = new List<Vector3>();
                    for (int k = 0; k <= 12; k++)
                    {
                        float a = Mathf.PI * k / 12f;
                        ring.Add(new Vector3(Mathf.Cos(a) * reach * 0.32f,
                            plateY - Mathf.Sin(a) * reach * 0.1f,
                            side * (bladeHalf + Mathf.Sin(a) * reach * 0.3f)));
                    }
                    Quillon(g, ring, t => new Vector2(arm2 * 0.45f, arm2 * 0.45f), Vector3.up);
                }
                // Lugged: a three-point lug from the block's underside down over the grip on each
                // side.
                if (Has(shape, "Lugged"))
                {
                    // A lug hanging down over the grip.
                    var lug = new Vector3(side * gripHalf * 0.75f, y + plateH * 0.1f, 0);
                    Quillon(g, new List<Vector3>
                        {
                            lug,
                            lug + new Vector3(side * gripRadius * 0.3f, -plateH * 0.9f, 0),
                            lug + new Vector3(0, -plateH * 1.6f, 0)
                        }, t => new Vector2(arm2 * (1 - 0.5f * t), arm3 * 0.8f), Vector3.forward);
                }
                // Cross: a second, shorter pair of bars along ±z, each ending in a ball.
                if (Has(shape, "Cross"))
                {
                    // A second pair of bars, front and back.
                    var cross = new List<Vector3>();
                    for (int k = 0; k <= 4; k++)
                    {
                        float t = k / 4f;
                        cross.Add(new Vector3(0, plateY, side * (bladeHalf * 0.7f
                            + (reach * 0.55f - bladeHalf * 0.7f) * t)));
                    }
                    Quillon(g, cross,
                        t => new Vector2(arm2 * (1 - 0.4f * t), arm2 * (1 - 0.4f * t)), Vector3.right);
                    g.Sphere(cross[cross.Count - 1] + new Vector3(0, 0, side * arm2 * 0.5f),
                        Vector3.one * arm2 * 0.95f, Metal, 3, 6);
                }
            }
            // Broad: a pentagonal plate 0.004 thick on each face of the blade, starting 0.8 ×
            // plateH up and rising 2.3 × plateH.
            if (Has(shape, "Broad"))
            {
                // Langets running up each face of the blade.
                foreach (float side in new[] { -1f, 1f })
                    g.Slab(new[]
                    {
                        new Vector2(-gripHalf * 0.95f, 0), new Vector2(gripHalf * 0.95f, 0),
                        new Vector2(gripHalf * 0.35f, plateH * 1.6f), new Vector2(0, plateH * 2.3f),
                        new Vector2(-gripHalf * 0.35f, plateH * 1.6f)
                    }, new Vector3(0, y + plateH * 0.8f, side * (bladeThickness + 0.002f)), 0.004f, Metal);
            }
        }

        // An octagonal centre block with bevelled ends.
        private static void Ecusson(Geometry g, float y, float t,
            float halfX, float halfZ, float bevel)
        {
            // Pushes eight directions out to a rectangle by dividing by the larger of |cos| and
            // |sin|, then pulls them in to 92%. At 22.5° this gives (0.92, 0.381) of the
            // half-sizes, an octagon cut at the rectangle's corners.
            Vector3[] Oct(float yy, float sx, float sz)
            {
                var ring = new Vector3[8];
                for (int i = 0; i < 8; i++)
                {
                    float a = (i + 0.5f) * Mathf.PI / 4;
                    float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                    float k = 1 / Mathf.Max(Mathf.Abs(ca), Mathf.Abs(sa));
                    ring[i] = new Vector3(ca * k * 0.92f * sx, yy, sa * k * 0.92f * sz);
                }
                return ring;
            }
            // Four rings: shrunk by bevel at both ends and full size between, so each end is
            // bevelled over the bevel fraction of the height. For example, bevel 0.25 with halfX
            // 0.02 gives end rings of half-width 0.015.
            g.Loft(new List<Vector3[]>
            {
                Oct(y, halfX * (1 - bevel), halfZ * (1 - bevel)),
                Oct(y + t * bevel, halfX, halfZ),
                Oct(y + t * (1 - bevel), halfX, halfZ),
                Oct(y + t, halfX * (1 - bevel), halfZ * (1 - bevel)),
            }, Metal, true, true);
        }

        // Tube along a path with an elliptical section whose radii may
        // change along the run.
        private static void Quillon(Geometry g, List<Vector3> path,
            Func<float, Vector2> radii, Vector3? depthAxis = null)
        {
            var rings = new List<Vector3[]>();
            var sideAxis = depthAxis ?? Vector3.forward;
            for (int i = 0; i < path.Count; i++)
            {
                // The tangent comes from the neighbouring points, one-sided at the ends of the
                // path.
                var forward = (path[Mathf.Min(path.Count - 1, i + 1)]
                    - path[Mathf.Max(0, i - 1)]).normalized;
                // The section's depth axis is sideAxis with its tangent component removed, which
                // keeps each section perpendicular to the path.
                var depth = Vector3.ProjectOnPlane(sideAxis, forward).normalized;
                if (depth.sqrMagnitude < 1e-6f) depth = Vector3.forward;
                var across = Vector3.Cross(forward, depth).normalized;
                // radii is sampled at t = i/(count-1), so 0 at the first point and 1 at the last.
                var r = radii((float)i / Mathf.Max(1, path.Count - 1));
                var ring = new Vector3[8];
                for (int k = 0; k < 8; k++)
                {
                    float a = (k + 0.5f) * Mathf.PI * 2f / 8;
                    ring[k] = path[i] + across * (Mathf.Cos(a) * r.x)
                        + depth * (Mathf.Sin(a) * r.y);
                }
                rings.Add(ring);
            }
            // The tube is always metal and capped at both ends.
            g.Loft(rings, Metal, true, true);
        }

        private static void BuildBlade(Geometry g, SmithingPartDef blade,
            float y0, float length, float baseWidth)
        {
            var shape = blade.Shape;
            // The part's width multiplier is applied to the class's base width before the per-ring
            // shape factor.
            float width = baseWidth * (float)blade.Width;
            // Notched also counts as falchion, so it gets the fixed back line without the curve.
            bool curved = Has(shape, "Curved", "Falchion");
            bool falchion = Has(shape, "Falchion", "Notched");
            var rings = new List<Vector3[]>();
            // Nine rings at t = 0, 1/9 .. 8/9; the cone below covers the last ninth up to the
            // point at y0 + length.
            for (int k = 0; k < 9; k++)
            {
                float t = k / 9f;
                float w = BladeWidth(shape, t) * width;
                // The ridge half-thickness is 22% of the local width, at least 0.0035; for
                // example, width 0.044 at t = 0 gives 0.00968.
                float hh = Mathf.Max(0.0035f, w * 0.22f);
                // A curved blade sweeps toward +x by 0.12 × length × t².
                float sweep = curved ? length * 0.12f * t * t : 0;
                // Normally the edges sit at ±w/2. A falchion keeps its back fixed at -0.45 × width
                // and puts the edge w forward of it, so only the edge side widens.
                float shear = falchion ? -width * 0.45f : -w / 2;
                float cut = falchion ? shear + w : w / 2;
                // Wavy: four full waves over the length with an amplitude of 8% of the width,
                // moving back and edge in opposite directions.
                float waving = Has(shape, "Wavy")
                    ? Mathf.Sin(t * Mathf.PI * 8) * width * 0.08f : 0;
                float y = y0 + t * length;
                // Ridged diamond every ring, so a blade is a solid edge.
                float mid = (shear + cut) / 2 + sweep;
                rings.Add(new[]
                {
                    new Vector3(shear + sweep - waving, y, 0),
                    new Vector3(mid, y, hh),
                    new Vector3(cut + sweep + waving, y, 0),
                    new Vector3(mid, y, -hh),
                });
            }
            // The point carries the full sweep at t = 1 and, for falchions, a further 0.1 × width
            // toward the edge.
            var point = new Vector3((curved ? length * 0.12f : 0)
                + (falchion ? width * 0.1f : 0), y0 + length, 0);
            // Only the start is capped; the open last ring is closed by the cone instead.
            g.Loft(rings, Metal, true, false);
            // Taper to the point.
            g.Cone(rings[rings.Count - 1], point, Metal);
            g.Tip = point;
            // The hit box spans ±width plus the sweep in x, the blade's length in y, and ±20% of
            // the width in depth.
            g.Strike(new Vector3(-width, y0, -width * 0.2f),
                new Vector3(width + (curved ? length * 0.12f : 0), y0 + length, width * 0.2f));
            // Notched: a small metal block on the back of the blade, 18% of the way up.
            if (Has(shape, "Notched"))
                g.Box(new Vector3(-width * 0.45f, y0 + length * 0.18f, 0),
                    new Vector3(width * 0.1f, length * 0.04f, width * 0.12f), Quaternion.identity,
                    Metal);
        }
        // Where a blade's back edge lies at t along its length.
        private static float BladeBack(string s, float width, float length, float t)
        {
            // Repeats BuildBlade's back-edge x (shear plus sweep minus waving), so fittings land
            // on the back of a blade built from the same shape, width and length.
            bool curved = Has(s, "Curved", "Falchion");
            bool hook = Has(s, "Falchion", "Notched");
            float w = BladeWidth(s, t) * width;
            float sweep = curved ? length * 0.12f * t * t : 0;
            float waving = Has(s, "Wavy") ? Mathf.Sin(t * Mathf.PI * 8) * width * 0.08f : 0;
            return (hook ? -width * 0.45f : -w / 2) + sweep - waving;
        }

        // Width factor along the blade according to its catalogue shape.
        private static float BladeWidth(string s, float t)
        {
            // Returns a width factor from the first matching name; for example, at t = 1 the
            // default gives 0.62, Tapered 0.22, and Falchion 1.3.
            if (Has(s, "Leaf"))
            {
                // Leaf: 0.8 at the base, peaking at 1.15 near t = 0.45, and back to 0.8 from t ≈
                // 0.91 on.
                return 0.8f + 0.35f * Mathf.Sin(
                    Mathf.PI * Mathf.Min(1, t * 1.1f));
            }
            if (Has(s, "Tapered", "Estoc", "Needle", "Spike"))
            {
                return 1f - 0.78f * t;
            }
            if (Has(s, "Broad", "Heavy", "Great"))
            {
                return 1.08f - 0.25f * t * t;
            }
            if (Has(s, "Falchion"))
            {
                return 0.85f + 0.45f * t;
            }
            if (Has(s, "Spatha", "Long", "Bastard"))
            {
                return 1f - 0.3f * t;
            }
            if (Has(s, "Curved"))
            {
                return 1f - 0.4f * t;
            }
            return 1f - 0.38f * t;
        }

        private static void BuildHead(Geometry g, WeaponClass c, SmithingPartDef head,
            float top, float length, bool big)
        {
            var shape = head.Shape;
            // Maces take the hafted branch; the two axe classes take the slab branch.
            bool hafted = c == WeaponClass.Mace || c == WeaponClass.TwoHandedMace;
            // The head scale is 1.35 for two-handed heads, and 1 otherwise.
            float scale = big ? 1.35f : 1f;
            // L is at least 0.06.
            float L = Mathf.Max(length, 0.06f);
            // The axe head's vertical centre lies 45% of L below the top of the stack, so it
            // overlaps the haft.
            var tip = new Vector3(0, top - L * 0.45f, 0);
            if (!hafted)
            {
                // reach sets how far the edge stands from the haft, scaled by the part's width (at
                // least 0.7), and sock is the socket's half-width.
                float reach = 0.11f * scale * (float)Math.Max(0.7, head.Width);
                float sock = 0.024f * scale;
                var host = AxeOutline(shape, L, reach, sock);
                // edgeThin 0.35 thins the slab toward its largest x, which is the edge.
                g.Slab(host, tip, 0.016f * scale, Metal, 0.35f);
                g.Box(tip, new Vector3(sock, L * 0.32f, 0.02f * scale),
                    Quaternion.identity, Metal);
                // Spiked or Hooked adds a triangular spike behind the haft, angled down for
                // Hooked.
                if (Has(shape, "Spiked", "Hooked"))
                    g.Slab(new[]
                    {
                        new Vector2(-sock, L * 0.1f),
                        new Vector2(-sock - reach * 0.45f, Has(shape, "Hooked") ? -L * 0.25f : 0),
                        new Vector2(-sock, -L * 0.12f)
                    }, tip, 0.014f * scale, Metal);
                g.Strike(tip + new Vector3(0, -L * 0.55f, -0.02f),
                    tip + new Vector3(reach, L * 0.5f, 0.02f));
                // The tip is the edge's outermost point at the head's centre height.
                g.Tip = tip + new Vector3(reach, 0, 0);
                return;
            }
            {
                // face is the basic head size, scaled for two-handed heads and by the part's width
                // (at least 0.7).
                float face = 0.042f * scale * (float)Math.Max(0.7, head.Width);
                // The mace head centre sits 20% of L below the top of the stack.
                var origin = new Vector3(0, top - L * 0.2f, 0);
                if (Has(shape, "Club"))
                {
                    g.Cylinder(new Vector3(0, top - L, 0), new Vector3(0, top + L * 0.2f, 0), face * 0.5f, face * 1.1f, 8, Wood);
                    g.Sphere(new Vector3(0, top + L * 0.2f, 0), new Vector3(face * 1.1f, face * 0.6f, face * 1.1f), Wood, 3, 8);
                }
                else if (Has(shape, "Maul"))
                {
                    g.Box(origin, new Vector3(face * 1.9f, L * 0.45f, face * 1.1f), Quaternion.identity, Metal);
                }
                else if (Has(shape, "Ball"))
                {
                    g.Sphere(origin, new Vector3(face, face, face), Metal, 5, 10);
                }
                else
                {
                    // A metal core with flanged, knobbed or spiked fittings.
                    g.Cylinder(origin - new Vector3(0, L * 0.45f, 0),
                        origin + new Vector3(0, L * 0.45f, 0), face * 0.5f, face * 0.45f, 8, Metal);
                    bool spiked = Has(shape, "Spiked", "Starred");
                    bool knobbed = Has(shape, "Knobbed", "Studded");
                    // Fittings are spaced evenly in azimuth around the core: 4 for Winged, 8 for
                    // spiked, and 6 otherwise.
                    int sets = Has(shape, "Winged") ? 4 : spiked ? 8 : knobbed ? 6 : 6;
                    for (int k = 0; k < sets; k++)
                    {
                        float az = k * 360f / sets;
                        var outward = Quaternion.Euler(0, az, 0) * Vector3.right;
                        if (spiked)
                        {
                            // Each spike is a square-based cone: its base square, 0.45 × face out,
                            // is built from up and the yawed Z axis, and its point lies 1.25 ×
                            // face out.
                            var at = origin + outward * face * 0.45f;
                            var square = new[]
                            {
                                at + Vector3.up * face * 0.25f,
                                at + Quaternion.Euler(0, az, 0) * new Vector3(0, 0, face * 0.25f),
                                at - Vector3.up * face * 0.25f,
                                at - Quaternion.Euler(0, az, 0) * new Vector3(0, 0, face * 0.25f)
                            };
                            g.Cone(square, origin + outward * face * 1.25f, Metal);
                        }
                        else if (knobbed)
                        {
                            // Knobs alternate 0.15 × L above and below the centre, because (k % 2)
                            // - 0.5 is -0.5 or 0.5.
                            g.Box(origin + outward * face * 0.55f + Vector3.up
                                * ((k % 2) - 0.5f) * L * 0.3f,
                                new Vector3(face * 0.18f, face * 0.18f, face * 0.18f),
                                Quaternion.Euler(0, az, 0), Metal);
                        }
                        else
                        {
                            // Flanges: thin radial plates standing 0.62 × face out from the axis.
                            g.Box(origin + outward * face * 0.62f,
                                new Vector3(face * 0.4f, L * 0.42f, 0.006f + face * 0.05f),
                                Quaternion.Euler(0, az, 0), Metal);
                        }
                    }
                    // Spiked heads also get a square spike on top.
                    if (spiked)
                    {
                        g.Cone(Ring(origin + Vector3.up * L * 0.4f, face * 0.25f, 4),
                            origin + Vector3.up * (L * 0.4f + face * 0.9f), Metal);
                    }
                    if (knobbed) g.Sphere(origin, new Vector3(face * 0.62f, L * 0.5f, face * 0.62f),
                            Metal, 3, 8);
                }
                // The hit box encloses the head, 1.2 × face to each side.
                g.Strike(origin - new Vector3(face * 1.2f, L * 0.55f, face * 1.2f),
                    origin + new Vector3(face * 1.2f, L * 0.55f, face * 1.2f));
                g.Tip = origin + new Vector3(0, L * 0.5f, 0);
            }
        }

        // An axe head's outline by shape: socket at x = sock, edge near
        // x = reach.
        private static Vector2[] AxeOutline(string s, float H, float reach, float sock)
        {
            // Each outline starts at the upper socket corner and runs over the top and down the
            // edge, which is clockwise, so Slab's area test reverses it.
            if (Has(s, "Bearded", "Long-Bladed"))
                return new[]
                {
                    new Vector2(sock, H * 0.32f), new Vector2(reach * 0.7f, H * 0.42f),
                    new Vector2(reach, H * 0.5f), new Vector2(reach * 1.02f, 0),
                    new Vector2(reach * 0.92f, -H * 0.55f), new Vector2(reach * 0.55f, -H * 0.62f),
                    new Vector2(sock * 1.4f, -H * 0.22f)
                };
            if (Has(s, "Crescent", "Curved"))
                return new[]
                {
                    new Vector2(sock, H * 0.28f), new Vector2(reach * 0.6f, H * 0.48f),
                    new Vector2(reach * 0.95f, H * 0.55f), new Vector2(reach * 1.05f, H * 0.2f),
                    new Vector2(reach * 1.05f, -H * 0.2f), new Vector2(reach * 0.95f, -H * 0.55f),
                    new Vector2(reach * 0.6f, -H * 0.48f), new Vector2(sock, -H * 0.28f)
                };
            if (Has(s, "Broad"))
                return new[]
                {
                    new Vector2(sock, H * 0.3f), new Vector2(reach * 0.9f, H * 0.52f),
                    new Vector2(reach, H * 0.5f), new Vector2(reach, -H * 0.5f),
                    new Vector2(reach * 0.9f, -H * 0.52f), new Vector2(sock, -H * 0.3f)
                };
            if (Has(s, "Narrow", "Small"))
                return new[]
                {
                    new Vector2(sock, H * 0.25f), new Vector2(reach * 0.85f, H * 0.3f),
                    new Vector2(reach, H * 0.25f), new Vector2(reach, -H * 0.25f),
                    new Vector2(reach * 0.85f, -H * 0.3f), new Vector2(sock, -H * 0.25f)
                };
            return new[]
            {
                new Vector2(sock, H * 0.3f), new Vector2(reach * 0.8f, H * 0.42f),
                new Vector2(reach, H * 0.38f), new Vector2(reach, -H * 0.4f),
                new Vector2(reach * 0.75f, -H * 0.45f), new Vector2(sock, -H * 0.28f)
            };
        }

        private static void BuildPolearmHead(Geometry g, WeaponClass c,
            SmithingPartDef head, float top, float length, float shaftRadius)
        {
            // A collared ferrule socket seats the head over the shaft.
            string shape = head.Shape;
            // Base head width: narrower for pikes, scaled by the part's width (at least 0.5).
            float w = (c == WeaponClass.Pike ? 0.034f : 0.06f)
                * (float)Math.Max(0.5, head.Width);
            // The ferrule runs from 0.04 below the shaft top to 12% of the head length above it.
            g.Cylinder(new Vector3(0, top - 0.04f, 0),
                new Vector3(0, top + length * 0.12f, 0),
                shaftRadius * 1.25f, shaftRadius * 0.9f, 6, Metal);
            // The head proper starts 10% of length above the stack top and spans the remaining
            // 90%.
            float at = top + length * 0.1f, len = length * 0.9f;
            // Spike kinds: a single square pyramid, at least as wide as 90% of the shaft.
            if (Has(shape, "Spike", "Awl", "Pyramid", "Needle"))
            {
                g.Cone(Ring(new Vector3(0, at, 0), Mathf.Max(w * 0.35f, shaftRadius * 0.9f), 4),
                    new Vector3(0, at + len, 0), Metal);
                g.Tip = new Vector3(0, at + len, 0);
                g.Strike(new Vector3(-w * 0.4f, at, -w * 0.4f),
                    new Vector3(w * 0.4f, at + len, w * 0.4f));
                return;
            }
            // The shank is a thin bar over the first 76% of len, and the point fills the rest.
            if (Has(shape, "Long Iron"))
            {
                // A long iron shank ending in a small point.
                g.Box(new Vector3(0, at + len * 0.38f, 0),
                    new Vector3(0.004f, len * 0.38f, 0.004f), Quaternion.identity, Metal);
                g.Cone(Ring(new Vector3(0, at + len * 0.76f, 0), w * 0.3f, 4),
                    new Vector3(0, at + len, 0), Metal);
                g.Tip = new Vector3(0, at + len, 0);
                g.Strike(new Vector3(-w * 0.3f, at + len * 0.7f, -w * 0.3f),
                    new Vector3(w * 0.3f, at + len, w * 0.3f));
                return;
            }
            if (Has(shape, "Halberd"))
            {
                float reach = w * 1.9f;
                // Socket, axe blade, back hook and top spike.
                g.Box(new Vector3(0, at + len * 0.265f, 0),
                    new Vector3(shaftRadius * 1.3f, len * 0.295f, shaftRadius * 0.75f),
                    Quaternion.identity, Metal);
                // The Broad outline from AxeOutline is reused at 0.55 × len tall, with a thinning
                // edge.
                g.Slab(AxeOutline("Broad", len * 0.55f, reach, shaftRadius * 1.2f),
                    new Vector3(0, at + len * 0.25f, 0), 0.014f, Metal, 0.35f);
                g.Slab(new[]
                {
                    new Vector2(-shaftRadius, len * 0.1f), new Vector2(-reach * 0.55f, len * 0.02f),
                    new Vector2(-shaftRadius, -len * 0.08f)
                }, new Vector3(0, at + len * 0.25f, 0), 0.012f, Metal);
                g.Cone(Ring(new Vector3(0, at + len * 0.5f, 0), shaftRadius * 0.9f, 4),
                    new Vector3(0, at + len, 0), Metal);
                g.Tip = new Vector3(0, at + len, 0);
                g.Strike(new Vector3(-reach * 0.5f, at, -0.02f),
                    new Vector3(reach, at + len, 0.02f));
                return;
            }
            bool glaive = Has(shape, "Glaive", "Voulge", "Bill");
            // Glaive-like heads reuse the falchion blade. Voulge gets Broad Falchion, which
            // BladeWidth treats as Broad for the width, while BuildBlade still gives it the
            // falchion back line.
            string bladeShape = glaive
                ? (Has(shape, "Voulge") ? "Broad Falchion" : "Falchion")
                : Has(shape, "Partisan", "Broad") ? "Broad" : "Leaf";
            float Back(float t) => BladeBack(bladeShape, w, len, t);
            // A throwaway part with Width 1 makes BuildBlade's width exactly w.
            BuildBlade(g, new SmithingPartDef { Shape = bladeShape, Width = 1 },
                at, len, w);
            // Bill: Back finds the blade's back edge at a given fraction, so the hook's base
            // points sit just forward of it.
            if (Has(shape, "Bill"))
                g.Slab(new[]
                {
                    new Vector2(Back(0.6f) + w * 0.12f, len * 0.05f),
                    new Vector2(Back(0.75f) - w * 0.8f, len * 0.2f),
                    new Vector2(Back(0.5f) + w * 0.12f, -len * 0.05f)
                }, new Vector3(0, at + len * 0.55f, 0), 0.01f, Metal);
            // Partisan or Lugged: a bar across the base of the blade, wider for Partisan.
            if (Has(shape, "Partisan", "Lugged"))
                g.Box(new Vector3(0, at + len * 0.08f, 0),
                    new Vector3(w * (Has(shape, "Partisan") ? 1.4f : 0.9f), len * 0.04f, 0.008f),
                    Quaternion.identity, Metal);
            // Barbed: two small triangles pointing back at the blade's base, one on each side.
            if (Has(shape, "Barbed"))
            {
                g.Slab(new[]
                {
                    new Vector2(w * 0.3f, len * 0.12f), new Vector2(w * 0.9f, -len * 0.05f),
                    new Vector2(w * 0.3f, len * 0.02f)
                }, new Vector3(0, at, 0), 0.006f, Metal);
                g.Slab(new[]
                {
                    new Vector2(-w * 0.3f, len * 0.02f), new Vector2(-w * 0.9f, -len * 0.05f),
                    new Vector2(-w * 0.3f, len * 0.12f)
                }, new Vector3(0, at, 0), 0.006f, Metal);
            }
        }

        // Metal on the first material, every other role on the last.
        public static int[] DefaultSlots(int materialCount)
        {
            // For example, 3 materials give {0, 2, 2, 2, 2}, and 0 or 1 material gives all zeros.
            int last = Mathf.Max(1, materialCount) - 1;
            return new[] { 0, last, last, last, last };
        }

        // Picks a material slot for each role by the materials' names,
        // falling back to related roles and then to the defaults.
        public static int[] SlotsByName(Material[] materials)
        {
            // With no array, or at most one material, every role uses slot 0.
            int n = materials == null ? 0 : materials.Length;
            if (n <= 1) return new int[RoleCount];
            int[] defaults = DefaultSlots(n);
            // Returns the first material, in array order, whose name contains any of the words,
            // ignoring case; null materials count as unnamed, and -1 means no match.
            int Find(params string[] words)
            {
                for (int i = 0; i < n; i++)
                {
                    string name = materials[i] == null ? "" : materials[i].name ?? "";
                    foreach (var word in words)
                        if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                            return i;
                }
                return -1;
            }
            int metal = Find("Metal", "Guard", "Iron", "Steel");
            int wood = Find("Wood", "Handle");
            int leather = Find("Leather", "Strap");
            int cord = Find("Rope", "String", "Cord");
            int paint = Find("TeamColor", "Tabs_Red", "Paint");
            // Fallbacks chain: missing leather uses wood, missing cord uses leather, and missing
            // paint uses wood. For example, materials named IronBlade and WoodHaft give metal 0
            // and wood 1, and leather, cord and paint all 1.
            if (metal < 0) metal = defaults[0];
            if (wood < 0) wood = defaults[1];
            if (leather < 0) leather = wood;
            if (cord < 0) cord = leather;
            if (paint < 0) paint = wood;
            return new[] { metal, wood, leather, cord, paint };
        }

        public static Mesh ToMesh(Geometry g, Matrix4x4 toTarget, int materialCount, string name)
        {
            // Uses all-zero slots for one material (or none), and DefaultSlots otherwise.
            return ToMesh(g, toTarget, materialCount,
                Mathf.Max(1, materialCount) == 1 ? new int[RoleCount] : DefaultSlots(materialCount), name);
        }

        public static Mesh ToMesh(Geometry g, Matrix4x4 toTarget, int materialCount, int[] slots, string name)
        {
            var mesh = new Mesh { name = name };
            // Normals go through the inverse transpose so they stay perpendicular under
            // non-uniform scale, and are renormalised afterwards.
            var normalMatrix = toTarget.inverse.transpose;
            var vertices = new List<Vector3>(g.Vertices.Count);
            var normals = new List<Vector3>(g.Normals.Count);
            var colours = new List<Color>(g.Vertices.Count);
            for (int i = 0; i < g.Vertices.Count; i++)
            {
                // MultiplyPoint3x4 applies rotation, scale and translation but ignores any
                // projective row.
                vertices.Add(toTarget.MultiplyPoint3x4(g.Vertices[i]));
                normals.Add(normalMatrix.MultiplyVector(g.Normals[i]).normalized);
                // Each vertex takes its role's colour; a vertex beyond the Roles list is coloured
                // as wood.
                colours.Add(RoleColours[i < g.Roles.Count ? g.Roles[i] : Wood]);
            }
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetColors(colours);
            // There is one submesh per material, and at least one.
            int count = Mathf.Max(1, materialCount);
            mesh.subMeshCount = count;
            // A mirroring transform flips the winding back.
            bool mirrored = toTarget.determinant < 0;
            var triangles = new List<int>[count];
            for (int s = 0; s < count; s++)
                triangles[s] = new List<int>();
            // Each role's triangles go to its slot, clamped to the available submeshes, and a
            // missing slot entry uses 0. Several roles may share a slot, and their triangles are
            // concatenated in role order.
            for (int role = 0; role < g.Triangles.Length; role++)
            {
                int slot = Mathf.Clamp(slots != null && role < slots.Length ? slots[role] : 0, 0, count - 1);
                var source = g.Triangles[role];
                for (int i = 0; i + 2 < source.Count; i += 3)
                {
                    triangles[slot].Add(source[i]);
                    // Swapping the second and third index reverses the winding.
                    triangles[slot].Add(mirrored ? source[i + 2] : source[i + 1]);
                    triangles[slot].Add(mirrored ? source[i + 1] : source[i + 2]);
                }
            }
            for (int s = 0; s < count; s++)
                mesh.SetTriangles(triangles[s], s);
            // Bounds are recalculated only after all vertices and triangles are set.
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
