/*
 * Builds the fortification geometry for a siege scene: flank towers, gatehouse, gate, side and
 * rear curtains, stair ramps and breach rubble, each in a stone or a timber form chosen by Stone.
 * Most methods add triangles to the walls and details batches their caller passes in, and register
 * colliders on their own through BoxCollider or MeshColliderFrom. Some colliders come from private
 * batches that are never drawn (the tower crown, the stair ramp and the kerbs). BuildGate is the
 * exception: it emits its own child objects for the intact and the broken gate and leaves the
 * broken one inactive. SideAndRearWalls calls RearSegment once per side, and all jitter comes from
 * Hash with per-feature seeds and salts.
 */
using System;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    // Fortification layout for the siege presentation: walls, towers, gatehouse, gate, stairs
    // and breaches, built either in stone or in timber.
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        // One flank tower: a stone drum with brick bands, a corbelled cap and merlons, or a
        // timber log tower under a pyramid roof.
        void FlankTower(Batch walls, Batch details, Vector3 tower)
        {
            // The tower vector packs three values: x and z are the centre on the ground, and y is
            // reused as the drum radius.
            float x = tower.x, r = tower.y, z = tower.z;
            // Towers are told apart only by their x position, with a 0.1 tolerance: |x| = 9.5 are
            // the inner flanks (16 high), |x| = 76 the gate posts (17 high), and any other x gets
            // 13.5.
            bool innerFlank = Mathf.Abs(Mathf.Abs(x) - 9.5f) < 0.1f;
            bool gatePost = Mathf.Abs(Mathf.Abs(x) - 76f) < 0.1f;
            float height = innerFlank ? 16f : gatePost ? 17f : 13.5f;
            Vector3 o = V(x, 0f, z);

            if (Stone)
            {
                // A battered plinth whose radius narrows from r + ScaffoldHeight to r over 2.4
                // units; the plain drum starts at 2.4, so the two stack with no gap.
                Frustum(walls, SiegeMat.StoneDark, o, r + ScaffoldHeight, r, 2.4f, 18, false, false, 0f);
                Frustum(walls, SiegeMat.Stone, o + V(0f, 2.4f, 0f),
                    r, r, height - 2.4f, 18, false, false, 0f);
                // Brick bands 0.55 tall at 6.2 and 11.2, standing 0.05 proud of the drum; their
                // centres, 6.2 + 0.275 = 6.475 and 11.475, are the heights the stone mask below
                // tests against.
                foreach (float floor in new[] { 6.2f, 11.2f })
                    Frustum(details, SiegeMat.Brick, o + V(0f, floor, 0f),
                        r + 0.05f, r + 0.05f, 0.55f, 18, false, false, 0f);
                // Stones are left out over the slits, the brick bands, the banner and the
                // curtain joins.
                bool banner = !gatePost;
                // The predicate returns true for stones that must be skipped. The seed is 7500 +
                // (int)x, so each tower gets its own pattern; for example x = -9.5 truncates to -9
                // and gives 7491.
                TowerStones(walls, o, r, 18, 2.6f, height - 1.2f, 7500 + (int)x, 0.42f, p =>
                {
                    // The bearing is the angle from -Z: atan2(x, z) is 180° straight back, so a
                    // bearing of 0 means the stone faces Vector3.back, the side where the slits
                    // and the banner are placed.
                    Vector2 at = new Vector2(p.x - x, p.z - z).normalized;
                    float bearing = Mathf.Abs(Mathf.DeltaAngle(Mathf.Atan2(at.x, at.y) * Mathf.Rad2Deg, 180f));
                    // This keeps the slit boxes clear: they are set at a = π ± 0.55 rad (about
                    // 31.5°, inside the 45° cone) and centred at 4.5 and 9, each with a 1.25
                    // margin.
                    bool slit = bearing < 45f && (Mathf.Abs(p.y - 4.5f) < 1.25f || Mathf.Abs(p.y - 9f) < 1.25f);
                    // The ±0.6 window is a little wider than the band's half height of 0.275, so
                    // no stone overlaps the brick.
                    bool band = Mathf.Abs(p.y - 6.475f) < 0.6f || Mathf.Abs(p.y - 11.475f) < 0.6f;
                    // Only towers that carry a banner clear a 25° strip on the back face over the
                    // top 6.2 units.
                    bool cloth = banner && bearing < 25f && p.y > height - 6.2f;
                    Vector3 point = new Vector3(x, 0f, z) + new Vector3(at.x, 0f, at.y) * (r + 0.5f) + Vector3.up * p.y;
                    // The curtain-join test uses a point pushed out to r + 0.5 at the stone's
                    // height, so stones are also dropped where a curtain wall meets the drum.
                    return slit | band | cloth || InCurtainJoinOutside(point);
                }, 0f, SiegeMat.WallStone);
                // A corbel ring that flares from r to r + 0.5 over the top metre and carries the
                // merlons.
                Frustum(details, SiegeMat.StoneLight, o + V(0f, height - 1f, 0f), r, r + 0.5f, 1f, 18, true, false, 0f);
                // Twelve merlons, one every 30°, each turned by LookRotation to face outward from
                // the centre.
                for (int i = 0; i < 12; i++)
                {
                    float a = i * (float)Math.PI * 2f / 12f;
                    Vector3 d = V(Mathf.Sin(a), 0f, Mathf.Cos(a));
                    RotatedBox(details, SiegeMat.StoneLight, o + d * (r + 0.2f) + V(0f, height + 0.7f, 0f),
                        V(1.35f, 1.4f, 0.6f), Quaternion.LookRotation(d));
                }
                // The dark slit boxes sit 0.01 outside the drum so they do not z-fight with it; a
                // = π + k·0.55 puts the three slits of each floor on the back face.
                foreach (float floor in new[] { 4.5f, 9f })
                {
                    for (int k = -1; k <= 1; k++)
                    {
                        float a = (float)Math.PI + k * 0.55f;
                        Vector3 d = V(Mathf.Sin(a), 0f, Mathf.Cos(a));
                        RotatedBox(details, SiegeMat.Shadow, o + d * (r + 0.01f) + V(0f, floor, 0f),
                            V(0.22f, 1.4f, 0.05f), Quaternion.LookRotation(d));
                    }
                }
                // Gate posts get a slate cone roof of height r·1.5 + 0.3, and the pole starts at
                // height + r·1.45, close to the cone's tip. Every other stone tower hangs a banner
                // on its back face instead.
                if (gatePost)
                {
                    Frustum(details, SiegeMat.Slate, o + V(0f, height + 0.05f, 0f), r - 0.2f, 0f, r * 1.5f + 0.3f, 18, false, true, 0f);
                    FlagPole(details, o + V(0f, height + r * 1.45f, 0f), 3.2f, 1.2f, Vector3.back);
                }
                else
                    Banner(details, V(x, height - 1.6f, z - r - 0.12f), 2.2f, 4.2f, Vector3.back);

                // The crown batch exists only for collision. It has 14 sides and rises to height +
                // 1.4 to cover the merlons, and it is never added to walls or details.
                Batch crown = new Batch();
                Frustum(crown, SiegeMat.Stone, o, r, r, height + 1.4f, 14, true, true, 0f);
                MeshColliderFrom("Tower " + x, crown, null);
            }
            else
            {
                // h is the half-width of the square log tower, set 0.2 inside the radius so the
                // log ends stay near the drum footprint.
                float h = r - 0.2f;
                // Courses are 0.58 apart, starting at 0.3 and stopping below the platform at
                // height - 2.6. The ring counter alternates g between 0 and 0.2.
                for (float s = 0.3f, ring = 0; s < height - 2.6f; s += 0.58f, ring++)
                {
                    // p is the log overhang past each corner. g shifts the front and back logs in
                    // opposite directions on every second course, which breaks up the stacked
                    // look.
                    float p = 0.35f, g = ring % 2 * 0.2f;
                    Log(walls, SiegeMat.Logs, V(x - h - p + g, s, z - h), V(x + h + p + g, s, z - h), 0.31f, 6, true, null);
                    Log(walls, SiegeMat.Logs, V(x - h - p - g, s, z + h), V(x + h + p - g, s, z + h), 0.31f, 6, true, null);
                    // The side logs sit 0.29 higher, half a course, so they interleave with the
                    // front and back logs the way notched corners would.
                    Log(walls, SiegeMat.Logs, V(x - h, s + 0.29f, z - h - p), V(x - h, s + 0.29f, z + h + p), 0.31f, 6, true, null);
                    Log(walls, SiegeMat.Logs, V(x + h, s + 0.29f, z - h - p), V(x + h, s + 0.29f, z + h + p), 0.31f, 6, true, null);
                }
                // The plank platform fills the top 2.6 units and overhangs 0.7 on every side; the
                // diagonal beams below brace its four corners.
                float top = height - 2.6f;
                Block(walls, SiegeMat.Planks, V(x - h - 0.7f, top, z - h - 0.7f), V(x + h + 0.7f, height, z + h + 0.7f), true);
                foreach (float d in new[] { -1f, 1f })
                {
                    Box(details, SiegeMat.Shadow, V(x + d * 1.6f, top + 1.2f, z - h - 0.72f), V(1.2f, 0.8f, 0.05f), false);
                    Box(details, SiegeMat.Shadow, V(x + d * (h + 0.72f), top + 1.2f, z), V(0.05f, 0.8f, 1.2f), false);
                    foreach (float e in new[] { -1f, 1f })
                        Beam(details, SiegeMat.Timber, V(x + d * (h + 0.2f), top - 1.5f, z + e * (h + 0.2f)),
                            V(x + d * (h + 0.7f), top, z + e * (h + 0.7f)), 0.25f, 0.25f);
                }
                // Only inner flanks and gate posts get the taller roof (5.2 against 4.2). The pole
                // base rises by the same step and stays just under the apex.
                bool tall = gatePost | innerFlank;
                PyramidRoof(details, SiegeMat.Thatch, V(x, height, z), (h + 1.3f) * 2f, (h + 1.3f) * 2f, tall ? 5.2f : 4.2f, RoofSnow);
                FlagPole(details, V(x, height + (tall ? 5f : 4f), z), 2.6f, 1.1f, Vector3.back);
                // The timber tower uses a simple box of side 2r centred at half height, in place
                // of a mesh collider.
                BoxCollider("Tower " + x, V(x, height * .5f, z), V(r * 2f, height, r * 2f), null);
            }
        }

        // The gatehouse either side of the gate opening: two piers and a lintel as colliders,
        // then a stone front with an arch, portcullis and crenels, or a timber front under a
        // thatched roof.
        void Gatehouse(Batch walls, Batch details)
        {
            // halfOpen is half the opening's width, spring the top of the opening, eaveY the roof
            // line, and posture and face the front and back z of the block.
            float halfOpen = 5f, spring = 10f, eaveY = 13.5f, posture = -2.5f, face = 3f;
            // Each pier runs from |x| = 5 to 14. For s = 1 the collider centre is (9.5, 6.75,
            // 0.25) and its size is 9 × 13.5 × 5.5.
            foreach (float s in new[] { -1f, 1f })
                BoxCollider("Gatehouse " + s, V(s * (14f + halfOpen) * .5f, eaveY * 0.5f,
                    (posture + face) * .5f), V(14f - halfOpen, eaveY,
                    face - posture), null);
            // The lintel collider closes the opening between heights 10 and 13.5 and spans x from
            // -5 to 5.
            BoxCollider("Gatehouse lintel", V(0f, (spring + eaveY) * .5f, (posture + face) * .5f), V(halfOpen * 2f, eaveY - spring, face - posture), null);
            if (Stone)
            {
                // Min and Max put the lower x first for either sign of s, so Block always gets
                // ordered corners.
                foreach (float s in new[] { -1f, 1f })
                    Block(walls, SiegeMat.Stone, V(Mathf.Min(s * halfOpen, s * 14f), 0f, posture),
                        V(Mathf.Max(s * halfOpen, s * 14f), eaveY, face), false);
                Block(walls, SiegeMat.Stone, V(-halfOpen, spring, posture), V(halfOpen, eaveY, face), true);
                // Voussoirs of the arch over the opening.
                for (int i = 0; i < 11; i++)
                {
                    // Eleven stones at half steps across π. -cos walks them from left to right
                    // over an ellipse centred at y = 7.6, with half-width 4.75 and height 2.25.
                    float a = (float)Math.PI * (i + 0.5f) / 11f;
                    // The roll tilts each stone to follow the curve; the middle stone (i = 5, a =
                    // π/2) gets no roll.
                    Vector3 q = V(-Mathf.Cos(a) * (halfOpen - 0.25f), 7.6f + Mathf.Sin(a) * 2.25f, posture - 0.18f);
                    RotatedBox(details, SiegeMat.StoneLight, q, V(0.9f, 0.55f, 0.4f),
                        Quaternion.Euler(0f, 0f, -Mathf.Rad2Deg * (a - (float)Math.PI * 0.5f)));
                }
                foreach (float s in new[] { -1f, 1f })
                {
                    // A triangle fills the corner between the pier edge, the arch foot at 7.6 and
                    // the spring line, pulled 0.02 in front to avoid z-fighting; each corner also
                    // gets its own small collider.
                    Face(details, SiegeMat.Stone, Vector3.back, V(s * halfOpen, spring, posture - 0.02f), V(s * halfOpen, 7.6f, posture - 0.02f), V(s * (halfOpen - 1.6f), spring, posture - 0.02f), null);
                    BoxCollider("Gate spandrel", V(s * (halfOpen - 0.6f), 9.2f, posture + 0.3f), V(1.2f, 1.6f, 0.6f), null);
                }
                // The raised portcullis.
                for (float x = -halfOpen + 0.4f; x < halfOpen; x += 0.55f)
                    Beam(details, SiegeMat.Iron, V(x, spring - 1.5f, -1.4f), V(x, spring - 0.02f, -1.4f), 0.1f, 0.1f);
                // Bars every 0.55 hang 1.5 below the spring at z = -1.4, inside the opening, and a
                // horizontal bar ties them together.
                Beam(details, SiegeMat.Iron, V(-halfOpen, spring - 1.4f, -1.4f), V(halfOpen, spring - 1.4f, -1.4f), 0.12f, 0.12f);
                // A stone course 1.1 deep projects in front of the face between 11.2 and 12.6,
                // with blocks every 1.2 under it.
                Block(details, SiegeMat.StoneLight, V(-halfOpen - 1f, 11.2f, posture - 1.1f), V(halfOpen + 1f, 12.6f, posture), true);
                for (float x = -halfOpen - 0.6f; x <= halfOpen + 0.7f; x += 1.2f)
                    Box(details, SiegeMat.StoneLight, V(x, 10.75f, posture - 0.55f), V(0.35f, 0.9f, 1f), false);
                // Two rows of merlons, 0.3 in from the front and back edges, every 2 units from x
                // = -13.2.
                foreach (float z in new[] { posture + 0.3f, face - 0.3f })
                    for (float x = -13.2f; x < 14f; x += 2f)
                        Box(details, SiegeMat.StoneLight, V(x, eaveY + 0.7f, z), V(1f, 1.4f, 0.6f), false);
                foreach (float s in new[] { -1f, 1f })
                    Banner(details, V(s * 2.5f, eaveY - 0.3f, posture - 1.25f), 1.9f, 3.1f, Vector3.back);
                // Stone facing runs over each pier only, 8.5 long (14 - 5 - 0.5) and 0.5 clear of
                // the opening. The seeds are 7699 and 7701, and points inside the tower drums are
                // skipped.
                foreach (float s in new[] { -1f, 1f })
                    WallStones(walls, V(s < 0f ? -14f : halfOpen + 0.5f, 0.4f, posture), Vector3.right, Vector3.up, Vector3.back,
                        14f - halfOpen - 0.5f, 9.700001f, 7700 + (int)s, 0.42f, p => InTowerDrum(p), 0.3f, 1.3f, SiegeMat.WallStone);
            }
            else
            {
                foreach (float s in new[] { -1f, 1f })
                {
                    // The same ordered inner and outer x as the stone piers, so one loop covers
                    // both sides.
                    float inner = Mathf.Min(s * halfOpen, s * 14f), outer = Mathf.Max(s * halfOpen, s * 14f);
                    Block(walls, SiegeMat.Planks, V(inner, 0f, posture), V(outer, spring, face), false);
                    // Vertical logs every 0.66 across the pier front, each with a 0.6 cone that
                    // sharpens its top just above the spring.
                    for (float x = inner + 0.33f; x < outer; x += 0.66f)
                    {
                        Log(walls, SiegeMat.Logs, V(x, -0.2f, posture - 0.1f), V(x, spring + 0.4f, posture - 0.1f), 0.33f, 6, false, null);
                        Frustum(walls, SiegeMat.Logs, V(x, spring + 0.4f, posture - 0.1f), .33f, 0f, 0.6f, 6, false, false, 0f);
                    }
                }
                // The upper storey bridges the full width above the opening and sits 0.6 further
                // forward than the piers.
                Block(walls, SiegeMat.Planks, V(-14f, spring, posture - .6f), V(14f, eaveY - 0.4f, face), true);
                for (float x = -12.5f; x < 14f; x += 3f)
                    Box(details, SiegeMat.Shadow, V(x, spring + 1.6f, posture - .62f), V(1.1f, .7f, .05f), false);
                for (float x = -14f; x <= 14.01f; x += 3.5f)
                    Beam(details, SiegeMat.Timber, V(x, 0f, posture - .7f), V(x, eaveY - 0.4f, posture - .7f), 0.4f, 0.4f);
                Block(details, SiegeMat.Planks, V(-14.4f, eaveY - 0.5f, posture - 1.2f), V(14.4f, eaveY - 0.3f, face + 0.6f), true);
                // The gable roof is built at the origin and then turned 90° about Y, so its ridge
                // runs along x. Its 28.8 length matches the ±14.4 eave board.
                SiegeBattleGeometry.Batch ridge = new SiegeBattleGeometry.Batch();
                GableRoof(ridge, SiegeMat.Thatch, V(0f, 0f, 0f), face - posture + 2.4f, 28.8f, 3.6f, RoofSnow, true);
                EmitRotated(details, ridge, V(0f, eaveY - 0.3f, (posture + face) * .5f), Quaternion.Euler(0f, 90f, 0f));
                foreach (float s in new[] { -1f, 1f })
                    Banner(details, V(s * 2.6f, spring + 2.5f, posture - 0.7f), 1.6f, 2.4f, Vector3.back);
            }
        }

        // Copies every triangle of source into target, rotated and then offset.
        static void EmitRotated(Batch target, Batch source, Vector3 offset, Quaternion rotation)
        {
            // Parts are indexed by material, and the index is cast back to SiegeMat, so the array
            // order must match the enum values.
            for (int m = 0; m < source.Parts.Length; m++)
            {
                Part p = source.Parts[m];
                // A null part is skipped and contributes nothing to target.
                if (p == null)
                    continue;
                // Vertices are read three at a time as whole triangles, so each part's count must
                // be a multiple of three.
                for (int i = 0; i < p.Vertices.Count; i += 3)
                    target.Tri((SiegeMat)m, offset + rotation * p.Vertices[i], offset + rotation * p.Vertices[i + 1],
                        offset + rotation * p.Vertices[i + 2]);
            }
        }

        // The shut oak gate with its collider, and the splintered remains that replace it
        // once it is broken.
        void BuildGate()
        {
            // halfOpen matches the gatehouse opening. z = -3 places the leaves just behind the
            // arch face, and thick is half the leaf depth.
            float halfOpen = 5f, z = -3f, thick = 0.35f;
            _gate = Child("Gate leaves", Root.transform);
            Batch leaves = new Batch();
            foreach (float s in new[] { -1f, 1f })
            {
                // Each leaf stops 0.03 from the centre line, leaving a 0.06 seam between the two.
                Block(leaves, SiegeMat.Planks, V(s < 0 ? -halfOpen : 0.03f, 0f, z - thick), V(s < 0 ? -0.03f : halfOpen, 9.75f, z + thick), false);
                foreach (float hy in new[] { 1.4f, 4.6f, 7.8f })
                    Block(leaves, SiegeMat.Iron, V(s < 0 ? -halfOpen + 0.1f : 0.15f, hy, z - thick - 0.05f),
                        V(s < 0 ? -0.15f : halfOpen - 0.1f, hy + 0.28f, z - thick), false);
                // Studs every 0.9 from x = 0.5 sit 0.14 above each strap's lower edge, 0.03
                // further forward than the strap.
                for (float x = 0.5f; x < halfOpen; x += 0.9f)
                    foreach (float hy in new[] { 1.54f, 4.74f, 7.94f })
                        Box(leaves, SiegeMat.Iron, V(s * x, hy, z - thick - 0.08f), V(0.12f, 0.12f, 0.06f), false);
                // Heavy brace across the back of each leaf.
                Beam(leaves, SiegeMat.Timber, V(s * (halfOpen - 0.3f), 0.6f, z - thick - 0.12f), V(s * 0.4f, 8.8f, z - thick - 0.12f), 0.3f, 0.16f);
            }
            // The leaves are a child of _gate, which also holds the collider added next.
            Emit("Oak gate leaves", leaves, _gate.transform, true, false);
            // One box covers both leaves: centre (0, 4.875, -3) and size 10 × 9.75 × 0.7. It lives
            // on _gate itself, so it goes with that object whenever it is deactivated.
            BoxCollider gc = _gate.AddComponent<BoxCollider>();
            gc.center = V(0f, 9.75f * .5f, z);
            gc.size = V(halfOpen * 2f, 9.75f, thick * 2f);

            _brokenGate = Child("Broken gate", Root.transform);
            Batch broken = new Batch();
            for (int i = 0; i < 9; i++)
            {
                // Planks alternate sides. i / 4 is integer division, so heights step 0.12 per
                // group of four: i = 0 to 3 gives 0.18, 4 to 7 gives 0.30, and 8 gives 0.42.
                Vector3 o = V((i % 2 == 0 ? -1 : 1) * (3.3f + Hash(i, 61) * 1.4f), 0.18f + i / 4 * 0.12f,
                    z + 0.5f - Hash(i, 62) * 6.5f);
                RotatedBox(broken, SiegeMat.Planks, o, V(0.7f, 0.25f, 2.4f + Hash(i, 63) * 2f),
                    Quaternion.Euler(Hash(i, 64) * 14f, Hash(i, 65) * 70f - 35f, Hash(i, 66) * 10f));
            }
            // Two large leaning slabs stand for what is left of the leaves, tilted about 64° and
            // -72°.
            RotatedBox(broken, SiegeMat.Planks, V(-4.2f, 1.6f, z + 0.6f), V(4.4f, 0.6f, 0.5f), Quaternion.Euler(0f, 8f, 64f));
            RotatedBox(broken, SiegeMat.Planks, V(4.3f, 1.2f, z + 0.9f), V(3.4f, 0.6f, 0.5f), Quaternion.Euler(0f, -12f, -72f));
            Emit("Splintered gate", broken, _brokenGate.transform, true, false);
            // The wreck starts hidden and is meant to be shown when the intact gate goes away.
            _brokenGate.SetActive(false);
        }

        // The west and east curtains, each together with its half of the rear wall.
        void SideAndRearWalls(Batch walls, Batch details)
        {
            foreach (float s in new[] { -1f, 1f })
            {
                // Despite the names, inner is always the lower x: for s = -1 it is -78 and outer
                // is -74.
                float inner = s * 76f - 2f, outer = s * 76f + 2f;
                // The collider spans z from 0 to 82 and x from 74 to 78, taken from the curtain
                // centre at ±76.
                BoxCollider(s < 0 ? "West curtain" : "East curtain", V(s * 76f, 4f, 41f), V(4f, 8f, 82f), null);
                // The rear half is built first; it uses the same Stone branch and adds its own
                // colliders.
                RearSegment(walls, details, s);
                if (Stone)
                {
                    Block(walls, SiegeMat.Stone, V(inner, 0f, 0f), V(outer, 8f, 82f), false);
                    float outside = s * 78f, inside = s * 74f;
                    // The outside facing at x = ±78 starts at z 3 or 78 and runs forward or back,
                    // so both sides cover z 3 to 78; the normal points outward along s.
                    WallStones(walls, V(outside, 0.4f, s > 0 ? 3f : 78f), s > 0 ? Vector3.forward : Vector3.back, Vector3.up,
                        V(s, 0f, 0f), 75f, StoneHallCeiling, 7800 + (int)s, 0.42f, p => InTowerDrum(p), 0.3f, 1.3f, SiegeMat.WallStone);
                    // The inside facing at ±74 uses mirrored start points and directions with its
                    // normal toward the courtyard; the seeds are 7899 and 7901.
                    WallStones(walls, V(inside, 0.4f, s > 0 ? 78f : 3f),
                        s > 0 ? Vector3.back : Vector3.forward, Vector3.up, V(-s, 0f, 0f), 75f, StoneHallCeiling,
                        7900 + (int)s, 0.42f, p => InTowerDrum(p), 0.3f, 1.3f, SiegeMat.WallStone);
                    // Merlons every 2 from z = 1.5, set on the outer edge of the walk at x =
                    // ±77.65.
                    for (float z = 1.5f; z < 80f; z += 2f)
                        Box(details, SiegeMat.StoneLight, V(s * 77.65f, 8.65f, z), V(0.7f, 1.3f, 1f), false);
                }
                else
                {
                    // In timber only the courtyard face at ±74 is planked, facing inward (-s); the
                    // outside is formed by the palisade logs.
                    float facing = s * 76f - s * 2f;
                    Face(walls, SiegeMat.Planks, V(-s, 0f, 0f), V(facing, 0f, 0f), V(facing, 8f, 0f), V(facing, 8f, 80f), V(facing, 0f, 80f));
                    Block(walls, SiegeMat.Mud, V(inner, 7.7f, 0f), V(outer, 8f, 82f), false);
                    for (float z = 0.4f; z < 82f; z += 0.66f)
                    {
                        Vector3 o2 = V(s * 77.67f, -0.2f, z);
                        // Each log top drops from PalisadeTop by 0.25 times the hash, seeded from
                        // z·7, so the top line is ragged but still tied to position.
                        float t = PalisadeTop - .25f * Hash((int)(z * 7f), 5);
                        Log(walls, SiegeMat.Logs, o2, V(o2.x, t, z), 0.33f, 6, false, null);
                        Frustum(walls, SiegeMat.Logs, V(o2.x, t, z), .33f, 0f, 0.75f, 6, false, false, 0f);
                    }
                }
            }
        }

        // One rear curtain from the gate post out to the corner, with its rear gate tower.
        void RearSegment(Batch walls, Batch details, float s)
        {
            // The segment runs from |x| = 10 out to 76 and from z 78 to 82. The rear gate tower
            // stands at ±12.2.
            float x1 = Mathf.Min(s * 10f, s * 76f), x2 = Mathf.Max(s * 10f, s * 76f), z1 = 78f, z2 = 82f, postX = s * 12.2f;
            // For s = 1 the collider is centred at (43, 4, 80) with size 66 × 8 × 4.
            BoxCollider(s < 0 ? "Rear west curtain" : "Rear east curtain", V((x1 + x2) * .5f, 4f, 80f), V(x2 - x1, 8f, z2 - z1), null);
            if (Stone)
            {
                // The stone block is trimmed by 2 at the corner end, where the side curtain's
                // block (x 74 to 78) already fills. For s = -1 that gives -74 to -10, and for s =
                // 1 it gives 10 to 74.
                float x0 = s < 0 ? x1 + 2f : x1, x4 = s < 0 ? x2 : x2 - 2f;
                Block(walls, SiegeMat.Stone, V(x0, 0f, z1), V(x4, 8f, z2), false);
                // The merlons stop StairGuardFootClear short of the corner.
                for (float x = x1 + 2.8f; x < x2 - StairGuardFootClear; x += 2f)
                    Box(details, SiegeMat.StoneLight, V(x, 8.65f, z2 - 0.35f), V(1f, 1.3f, 0.7f), false);
                Frustum(walls, SiegeMat.Stone, V(postX, 0f, 80f), 3f, 3f, 11f, 14, true, false, 0f);
                // Wall stones within 3.6 of the tower's axis are dropped, so they do not cut into
                // the radius-3 drum.
                Func<Vector3, bool> nearPost = p => new Vector2(p.x - postX, p.z - 80f).magnitude < 3.6f;
                WallStones(walls, V(x4, 0.4f, z2), Vector3.left, Vector3.up, Vector3.forward, x4 - x0, StoneHallCeiling,
                    8000 + (int)s, 0.42f, nearPost, 0.3f, 1.3f, SiegeMat.WallStone);
                WallStones(walls, V(x0, 0.4f, z1), Vector3.right, Vector3.up, Vector3.back, x4 - x0, StoneHallCeiling,
                    8100 + (int)s, 0.42f, nearPost, 0.3f, 1.3f, SiegeMat.WallStone);
                // On the drum, stones are dropped where the curtain joins it: within 2.5 of z =
                // 80, outside |x| = 10.66, on the curtain's side of the post (the sign test) and
                // below 9.6.
                TowerStones(walls, V(postX, 0f, 80f), 3f, 14, 0.5f, 10.4f, 8200 + (int)s, 0.42f,
                    p => Mathf.Abs(p.z - 80f) < 2.5f && Mathf.Abs(p.x) > 10.66f && Mathf.Sign(p.x - postX) == s && p.y < 9.6f,
                    0f, SiegeMat.WallStone);
                // Eight merlons, one every 45°, at radius 2.9 on top of the 11-high drum.
                for (int i = 0; i < 8; i++)
                {
                    float a = i * (float)Math.PI / 4f;
                    Vector3 p = V(Mathf.Sin(a), 0f, Mathf.Cos(a));
                    RotatedBox(details, SiegeMat.StoneLight, V(postX, 11.6f, 80f) + p * 2.9f, V(1.1f, 1.2f, 0.5f), Quaternion.LookRotation(p));
                }
                FlagPole(details, V(postX, 11f, 80f), 4f, 1.3f, Vector3.back);
            }
            else
            {
                walls.Quad(SiegeMat.Planks, V(x1, 0f, z1), V(x1, 8f, z1), V(x2, 8f, z1), V(x2, 0f, z1));
                for (float x = x1 + .33f; x < x2; x += .66f)
                {
                    float t = PalisadeTop - .25f * Hash((int)(x * 7f), 6);
                    Log(walls, SiegeMat.Logs, V(x, -.2f, z2 - .33f), V(x, t, z2 - .33f), 0.33f, 6, false, null);
                    Frustum(walls, SiegeMat.Logs, V(x, t, z2 - .33f), .33f, 0f, 0.75f, 6, false, false, 0f);
                }
                // In timber the rear tower is a solid log block 2·StairGuardFootClear square that
                // spans the whole wall depth.
                Block(walls, SiegeMat.Logs, V(postX - StairGuardFootClear, 0f, 77.8f), V(postX + StairGuardFootClear, 10f, 82.2f), false);
                PyramidRoof(details, SiegeMat.Thatch, V(postX, 10f, 80f), 6f, 6f, 3.4f, RoofSnow);
            }
            // The collider's half-width follows whichever body was drawn: the drum radius 3, or
            // the log block's half-width.
            float half = Stone ? 3f : StairGuardFootClear;
            BoxCollider("Rear gate tower " + s, V(postX, 5.5f, 80f), V(half * 2f, 11f, half * 2f), null);
        }

        // A ramp up to the wall-walk: a collider slope, stepped treads and a kerb on each edge.
        void Stairs(Batch details, float x)
        {
            // The ramp falls from the walk height of 8 at z = 2.5 to the ground at z = 20.5 and is
            // 3.8 wide.
            float half = 1.9f, runStart = 2.5f, runEnd = 20.5f, rise = 8f;
            Batch ld = new SiegeBattleGeometry.Batch();
            // Only the slope and two side triangles go into ld; ld is used for the collider and
            // never drawn.
            Vector3 p1 = V(x - half, rise, runStart), p2 = V(x + half, rise, runStart), p3 = V(x + half, 0f, runEnd), p4 = V(x - half, 0f, runEnd);
            Face(ld, SiegeMat.Stone, Vector3.up, p1, p2, p3, p4);
            Face(ld, SiegeMat.Stone, Vector3.left, V(x - half, 0f, runStart), p1, p4, null);
            Face(ld, SiegeMat.Stone, Vector3.right, V(x + half, 0f, runStart), p2, p3, null);
            MeshColliderFrom("Stair ramp " + x, ld, null);
            int passes = 18;
            for (int i = 0; i < passes; i++)
            {
                // Eighteen treads over 18 units give 1 unit each; fn and tn are a tread's front
                // and back z.
                float fn = Mathf.Lerp(runStart, runEnd, i / (float)passes), tn = Mathf.Lerp(runStart, runEnd, (i + 1f) / passes);
                // Each tread's top height is the average of SiegeLayout.StairHeight at its two
                // ends.
                float topRise = (SiegeLayout.StairHeight(fn) + SiegeLayout.StairHeight(tn)) * .5f;
                if (Stone)
                {
                    // Stone treads are solid blocks from the ground in alternating shades, inset
                    // 0.35 per side to leave room for the kerbs.
                    Block(details, i % 2 == 0 ? SiegeMat.StoneLight : SiegeMat.Stone, V(x - half + .35f, 0f, fn), V(x + half - .35f, topRise, tn), false);
                }
                else
                {
                    // Timber treads are thin 0.3 slabs with a beam laid near each tread's front
                    // edge.
                    Block(details, SiegeMat.Planks, V(x - half + .35f, topRise - .3f, fn), V(x + half - .35f, topRise, tn), false);
                    Beam(details, SiegeMat.Timber, V(x - half + .4f, topRise + .02f, fn + 0.1f), V(x + half - .4f, topRise + .02f, fn + 0.1f), 0.1f, 0.12f);
                }
            }
            foreach (float side in new[] { -1f, 1f })
            {
                // The kerb centre lies 0.17 inside the ramp edge, and the kerb is 0.34 wide, so
                // its outer face sits flush with the ramp side.
                float edge = x + side * (half - 0.17f);
                if (Stone)
                {
                    // The kerb top runs 0.9 above the ramp line, from rise + 0.9 down to 0.9. The
                    // collider batch leaves out the end face that the drawn kerb has.
                    Batch curb = new SiegeBattleGeometry.Batch();
                    Vector3 e1 = V(edge - .17f, 0f, runStart), e2 = V(edge + .17f, 0f, runStart), e3 = V(edge - .17f, rise + .9f, runStart), e4 = V(edge + .17f, rise + .9f, runStart),
                        e5 = V(edge - .17f, 0f, runEnd), e6 = V(edge + .17f, 0f, runEnd), e7 = V(edge - .17f, .9f, runEnd), e8 = V(edge + .17f, .9f, runEnd);
                    Face(details, SiegeMat.Stone, Vector3.left, e1, e3, e7, e5);
                    Face(details, SiegeMat.Stone, Vector3.right, e2, e4, e8, e6);
                    Face(details, SiegeMat.StoneLight, Vector3.up, e3, e4, e8, e7);
                    Face(details, SiegeMat.Stone, Vector3.forward, e5, e7, e8, e6);
                    Face(curb, SiegeMat.Stone, Vector3.left, e1, e3, e7, e5);
                    Face(curb, SiegeMat.Stone, Vector3.right, e2, e4, e8, e6);
                    Face(curb, SiegeMat.Stone, Vector3.up, e3, e4, e8, e7);
                    MeshColliderFrom("Stair kerb", curb, null);
                }
                else
                {
                    // Timber props up to a hand rail, over a stringer along the ramp.
                    for (float z = runStart + 0.4f; z < runEnd; z += 3f)
                        Beam(details, SiegeMat.Timber, V(edge, 0f, z), V(edge, SiegeLayout.StairHeight(z) + 1.1f, z), 0.2f, 0.2f);
                    // The hand rail stays 1.1 above the ramp line along its whole length.
                    Beam(details, SiegeMat.Timber, V(edge, rise + 1.1f, runStart),
                         V(edge, 1.1f, runEnd), 0.12f, 0.12f);
                    // The heavier stringer runs 0.1 under the ramp line and starts 0.2 in from the
                    // top.
                    Beam(details, SiegeMat.Timber, V(edge, rise - .1f, runStart + 0.2f),
                         V(edge, -0.1f, runEnd), 0.3f, 0.3f);
                }
            }
        }

        // Rubble at the two edges of the breach on one side, debris scattered across it and,
        // in timber, the broken stumps of the palisade.
        void Breach(Batch details, int side)
        {
            // The breach is 16 wide, centred at side·42; for side = 1 it runs from x 34 to 50.
            float left = side * 42f - 8f, right = side * 42f + 8f;
            for (int i = 0; i < 26; i++)
            {
                // Even and odd pieces go to the left and right edges, 13 each, and are pushed
                // inward by 0.2 + reach·1.1.
                bool post = i % 2 == 0;
                float edge = post ? left : right;
                float inward = post ? 1 : -1;
                float reach = Hash(i, side + 70);
                // Height scales by (1 - reach·0.6), so pieces pushed farther into the gap sit
                // lower.
                Vector3 o = V(edge + inward * (0.2f + reach * 1.1f), Hash(i, side + 71) * 7f * (1f - reach * 0.6f),
                    -2.5f + Hash(i, side + 72) * 5f);
                Vector3 size = V(0.9f + Hash(i, side + 73), 0.7f + Hash(i, side + 74) * 0.8f, 0.9f + Hash(i, side + 75));
                if (Stone)
                    RotatedBox(details, i % 3 == 0 ? SiegeMat.StoneDark : SiegeMat.Stone, o, size,
                        Quaternion.Euler(Hash(i, 76) * 30f, Hash(i, 77) * 90f, Hash(i, 78) * 30f));
                else
                    Log(details, SiegeMat.Logs, o + V(-inward * 0.2f, 0f, -1f), o + V(inward * (1.2f + reach), 0.3f, 1.4f), 0.3f, 6, true, null);
            }
            for (int i = 0; i < 40; i++)
            {
                // Loose debris is spread across the breach, 1 in from each edge, and from z = -12
                // to 9 in front of and behind the wall line.
                Vector3 p = V(Mathf.Lerp(left + 1f, right - 1f, Hash(i, side + 80)), 0.1f, Mathf.Lerp(-12f, 9f, Hash(i, side + 81)));
                if (Stone)
                    Rock(details, i % 2 == 0 ? SiegeMat.Stone : SiegeMat.StoneDark, p,
                        V(0.25f + Hash(i, 82) * 0.45f, 0.12f + Hash(i, 83) * 0.15f, 0.25f + Hash(i, 84) * 0.4f), i);
                else
                    Log(details, SiegeMat.Logs, p, p + V(Hash(i, 85) * 2.4f - 1.2f, 0f, Hash(i, 86) * 2.4f - 1.2f),
                        0.14f + Hash(i, 87) * 0.1f, 5, true, null);
            }
            // Four stumps, two near each edge, at heights of 2 plus up to four times the hash,
            // seeded from x·3.
            if (!Stone)
            {
                foreach (float x in new[] { left + 0.3f, left + 1f, right - 0.3f, right - 1f })
                {
                    float h = 2f + Hash((int)(x * 3f), 88) * 4f;
                    Log(details, SiegeMat.Logs, V(x, -.2f, -2.17f), V(x, h, -2.17f), 0.33f, 6, true, null);
                }
            }
        }

        /// <summary>
        /// Forwards to SiegeTextures.Hash with a fixed third argument of 4421.
        /// </summary>
        static float H(int seed, int salt)
        {
            return SiegeTextures.Hash(seed, salt, 4421);
        }
    }
}
