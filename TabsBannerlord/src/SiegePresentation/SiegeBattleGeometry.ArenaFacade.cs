/*
 * Builds the solid arena geometry of the siege scene: the ring façade around the arena, the
 * gatehouse at one gate angle, and the small shapes they use. BuildArenaFacade walks 96 perimeter
 * sides and skips sides that lie in a gate. It appends faces for each remaining side to several
 * Batch objects, then emits each batch as its own named mesh under Root. BuildArenaGate does the
 * same for a single gate angle and also adds a collider, towers, heralds and statues. Stone and
 * timber variants are chosen per call. The helper methods only append geometry to the batch they
 * are given; nothing is visible until Emit runs.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TabsBannerlord.SiegePresentation
{
    /// <summary>Solid siege scene geometry: the arena façade, its gates, gate towers and door statues.</summary>
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        // ---------------------------------------------------------- Clan Arena: façade
        private void BuildArenaFacade()
        {
            // A side carries a mast only when its index is a multiple of 3 and its midpoint is not
            // inside a gate. This matches the mast rule in the side loop, so pennant ropes hang
            // between existing poles.
            bool Mast(int side) => side % 3 == 0 && !ArenaLayout.InGate((ArenaLayout.SideAngle(side) + ArenaLayout.SideAngle(side + 1)) * .5f);
            // Each batch becomes a separate mesh so the emits at the end can pass different flags:
            // walls, arch shadows, awnings, masts and bunting.
            Batch wall = new Batch(), detail = new Batch(), roof = new Batch(), supports = new Batch();
            // The local stone flag comes only from the StoneCastle style. It chooses stone courses
            // and arches over stakes and logs from the second branch onward.
            bool stone = _options.Style == SiegeStyle.StoneCastle;
            float propRadius = ArenaLayout.FacadeOuter, stoneOuter = ArenaLayout.FacadeOuter;
            const float stoneTop = 19f;
            const float fasciaY = stoneTop + 2.6f;
            // These are three masonry courses: 0–6.3, 6.3–12.6 and 12.6–19. The course loop pairs
            // each entry with the next one.
            float[] courseTops = { 0, 6.3f, 12.6f, stoneTop };
            const int n = 96;
            for (int i = 0; i < n; i++)
            {
                // Gate sides are built in BuildArenaGate.
                float a0 = ArenaLayout.SideAngle(i), a1 = ArenaLayout.SideAngle(i + 1), mid = (a0 + a1) *.5f;
                // A side whose midpoint falls in a gate gets nothing at all here: no wall, mast or
                // awning.
                if (ArenaLayout.InGate(mid)) continue;
                // The rotation faces outward at the side's midpoint, so the arches and shadow
                // panels built below face away from the arena.
                Quaternion rot = Quaternion.LookRotation(ArenaLayout.Out(mid, propRadius));
                float span;
                // The stone shell is an outer wall from the ground to the fascia height, an inner
                // wall at the cavea radius from stoneTop up, a band that caps the gap between
                // them, and a thin trim strip along the top.
                if (Stone)
                {
                    ArenaWall(wall, _wallMat, a0, a1, stoneOuter, 0, fasciaY, true);
                    ArenaWall(wall, _wallMat, a0, a1, ArenaLayout.CaveaOuter, stoneTop, fasciaY, false);
                    ArenaBand(wall, _trimMat, a0, a1, ArenaLayout.CaveaOuter, stoneOuter + .2f, fasciaY);
                    ArenaWall(wall, _trimMat, a0, a1, stoneOuter + .2f, fasciaY - .3f, fasciaY, true);
                }
                else
                {
                    // The timber shell is a single shadow-coloured face on the chord, plus a deck
                    // whose seed 7600 + i differs for every side.
                    ArenaChord(a0, a1, stoneOuter, true, out Vector3 perimeterA, out Vector3 perimeterB, out Vector3 _, out Vector3 outward);
                    PFace(wall, Pal(FortShadow), outward, perimeterA, perimeterA + Vector3.up * fasciaY, perimeterB + Vector3.up * fasciaY, perimeterB);
                    ArenaDeck(wall, a0, a1, ArenaLayout.CaveaOuter + .14f, stoneOuter + .2f, fasciaY, 7600 + i);
                }
                // Span is the straight chord length of the side at the façade radius. Arch widths
                // are 62% of it.
                span = Vector3.Distance(A(a0, stoneOuter), A(a1, stoneOuter));
                if (stone)
                {
                    for (int c = 0; c + 1 < courseTops.Length; c++)
                    {
                        float y0 = courseTops[c], y1 = courseTops[c + 1];
                        // The first course's arch starts at the ground and uses 78% of the course
                        // height. Upper arches start 1.1 higher and use 62%. For the middle course
                        // (6.3 to 12.6), the arch bottom is at 7.4 and its height is 6.3 × 0.62 ≈
                        // 3.9.
                        if (ArchClear(mid, stoneOuter + .03f, span * .62f))
                        {
                            ArchOpening(supports, A(mid, stoneOuter + .03f, y0 + (c == 0 ? 0 : 1.1f)), rot, span * .62f,
                                (y1 - y0) * (c == 0 ? .78f : .62f), SiegeMat.Shadow);
                        }
                        // A pilaster on the a0 edge spans the full course, and two trim bands form
                        // a ledge at the top of each course.
                        RotatedBox(wall, _trimMat, A(a0, stoneOuter + .14f, (y0 + y1) * .5f), V(ArchRing, y1 - y0, .28f),
                            Quaternion.LookRotation(ArenaLayout.Out(a0, stoneOuter)));
                        ArenaWall(wall, _trimMat, a0, a1, stoneOuter + .3f, y1 - .35f, y1, true);
                        ArenaBand(wall, _trimMat, a0, a1, stoneOuter, stoneOuter + .3f, y1);
                        ArenaBand(wall, _trimMat, a0, a1, stoneOuter, stoneOuter + .3f, y1 - .35f, false);
                    }
                    // Every other side gets a shadow panel above the stone top.
                    if (i % 2 == 0)
                    {
                        RotatedBox(supports, SiegeMat.Shadow, A(mid, stoneOuter + .03f, stoneTop + 1.2f), V(ScaffoldHeight, ScaffoldHeight, .05f), rot);
                    }
                }
                else
                {
                    // Five stakes sit at u = 0.1, 0.3 … 0.9 along the side. Hash shifts each
                    // height by at most ±0.2 around fasciaY + 0.2.
                    for (int j = 0; j < 5; j++)
                    {
                        float u = (j + .5f) / 5f;
                        Vector3 listWall = A(Mathf.Lerp(a0, a1, u), stoneOuter + .25f, -.2f);
                        TabsStake(wall, listWall, fasciaY + .2f + (Hash(i * 5 + j, 7701) - .5f) * .4f, .33f, .75f, 7700 + i * 5 + j);
                    }
                    // A second chord is pushed 0.72 further out. The log at height 10 is extended
                    // by 0.05 along d at each end, so adjacent sides' logs overlap.
                    ArenaChord(a0, a1, stoneOuter + .72f, true, out Vector3 c0, out Vector3 c1, out Vector3 d, out _);
                    TabsLog(wall, c0 - d * .05f + Vector3.up * 10, c1 + d * .05f + Vector3.up * 10, .14f, 7800 + i, 8);
                    if (i % 2 == 0)
                    {
                        RotatedBox(supports, SiegeMat.Shadow, A(mid, stoneOuter + .64f, KeepYard), V(1.1f, StoneKeepWall, .05f), rot);
                    }
                }
                // Every third side gets a pole at its a0 corner, running from 1 below to 5.2 above
                // the fascia, with a gold cone on top.
                if (i % 3 == 0)
                {
                    Vector3 pole = A(a0, stoneOuter - .5f, fasciaY);
                    if (Stone) Log(detail, SiegeMat.Timber, pole - V(0, 1, 0), pole + V(0, 5.2f, 0), .16f, 6);
                    else TabsLog(detail, pole - V(0, 1, 0), pole + V(0, 5.2f, 0), .16f, 7850 + i, 8);
                    Frustum(detail, SiegeMat.Gold, pole + V(0, 5.2f, 0), .18f, 0, .4f, 6);
                }
                // Awnings are left off the box sides and off every side with i % 8 == 7, which
                // leaves regular gaps.
                if (!ArenaLayout.InBox(mid) && i % 8 != 7)
                {
                    float railY = ArenaLayout.RowD(10);
                    Vector3 l0 = A(a0, stoneOuter - .5f, fasciaY + 4.6f), l1 = A(a1, stoneOuter - .5f, fasciaY + 4.6f);
                    Vector3 r0 = A(a0, railY, stoneTop + ScaffoldHeight), r1 = A(a1, railY, stoneTop + ScaffoldHeight);
                    SiegeMat awning = i % 2 == 0 ? SiegeMat.Cloth : SiegeMat.Green;
                    // The awning normal comes from the cross product and is flipped to point
                    // upward. The same quad is then added with both normals so it can be seen from
                    // above and below.
                    Vector3 span2 = Vector3.Cross(r0 - l0, l1 - l0);
                    Vector3 n2 = span2.normalized;
                    if (n2.y < 0) n2 = -n2;
                    Face(roof, awning, n2, l0, r0, r1, l1);
                    Face(roof, awning, -n2, l0, r0, r1, l1);
                    // A hide line runs from near the mast top to the awning's outer corner.
                    Beam(detail, SiegeMat.Hide, A(a0, stoneOuter - .5f, fasciaY + 5f), r0, .04f, .04f);
                }
            }
            // Coloured bunting on chord rope; the wooden arena keeps it too.
            Batch rope = new Batch();
            // The rope ring sits at 21.6 + 2.4 = 24.
            const float ringY = fasciaY + 2.4f;
            // Ring traces an ellipse about the origin with half-axes 10 along x and 13 along z.
            Vector3 Ring(float angle) { return V(Mathf.Sin(angle) * 10f, ringY, Mathf.Cos(angle) * 13f); }
            for (int i = 0; i < n; i += 3)
            {
                if (!Mast(i)) continue;
                float a0 = ArenaLayout.SideAngle(i);
                Vector3 mast = A(a0, stoneOuter - .5f, fasciaY + 4.9f);
                // The modulo wraps the last mast back to side 0, so the bunting closes around the
                // ring. Every sixth side also sends a rope inward to the ellipse.
                int next = (i + 3) % n;
                if (Mast(next)) Pennants(rope, mast, A(ArenaLayout.SideAngle(next), stoneOuter - .5f, fasciaY + 4.9f), 1.1f, StoneDoorHalf, 900 + i);
                if (i % 6 == 0) Pennants(rope, mast, Ring(a0), 2.6f, 2.3f, 950 + i);
            }
            // There are 24 straight segments around the ellipse. The last one ends at 2π, which is
            // the start point, so the loop closes.
            for (int i = 0; i < 24; i++) Log(detail, SiegeMat.Hide, Ring(i * Mathf.PI * 2f / 24), Ring((i + 1) * Mathf.PI * 2f / 24), StoneGap, 6);

            Emit("Arena facade", wall, Root.transform);
            Emit("Arena arches", supports, Root.transform, false);
            Emit("Arena awning", roof, Root.transform, true, true);
            Emit("Arena masts", detail, Root.transform);
            Emit("Arena bunting", rope, Root.transform, false, true);
        }

        /// <summary>A flat arched opening: a rectangle topped by a half-disc of eight segments.</summary>
        private static void ArchOpening(Batch b, Vector3 bottom, Quaternion rotation, float width, float height, SiegeMat m = SiegeMat.Shadow)
        {
            // Side is half the width along the rotation's right axis. Outward is the face normal.
            Vector3 side = rotation * Vector3.right * width * .5f, up = Vector3.up, outward = rotation * Vector3.forward;
            // The arch top is rise + width/2. With width 4 and height 5, rise is 3 and the top is
            // at 5. With height 2, the floor of 0.2 lifts the top to 2.2.
            float rise = Mathf.Max(.2f, height - width * .5f);
            Face(b, m, outward, bottom - side, bottom - side + up * rise, bottom + side + up * rise, bottom + side);
            Vector3 centre = bottom + up * rise;
            // The half-disc is a fan of eight triangles from the centre. Angle 0 gives centre −
            // side and π gives centre + side, so it sweeps from left to right over the top.
            for (int i = 0; i < 8; i++)
            {
                float a = Mathf.PI * i / 8, b2 = Mathf.PI * (i + 1) / 8;
                Vector3 pa = centre - side * Mathf.Cos(a) + up * Mathf.Sin(a) * width * .5f;
                Vector3 pb = centre - side * Mathf.Cos(b2) + up * Mathf.Sin(b2) * width * .5f;
                Face(b, m, outward, centre, pa, pb);
            }
        }
        /// <summary>A sagging chord rope with bunting triangles hung along it.</summary>
        private static void Pennants(Batch b, Vector3 p, Vector3 q, float sag, float spacing, int seed)
        {
            // The sag is 4·sag·t(1−t): zero at both ends and the full sag at t = 0.5.
            Vector3 On(float t) { return Vector3.Lerp(p, q, t) + Vector3.down * sag * 4f * t * (1f - t); }
            const int segs = 8;
            for (int i = 0; i < segs; i++) Beam(b, SiegeMat.Hide, On(i / (float)segs), On((i + 1) / (float)segs), .045f, .045f);
            Vector3 along = q - p; float length = along.magnitude;
            along.y = 0;
            // When the ends are almost vertically aligned or less than 1 apart, only the rope is
            // drawn and no tabs are added.
            if (along.sqrMagnitude < 1e-4f || length < 1) return;
            Vector3 side = Vector3.Cross(Vector3.up, along.normalized);
            // For example, length 10 with spacing 2.6 gives 3 tabs, centred at t = 1/6, 1/2 and
            // 5/6.
            int count = Mathf.Max(1, Mathf.FloorToInt(length / spacing));
            const float drop = .42f;
            // HalfHeight is in curve-parameter units, so each tab's top edge covers about 0.84 of
            // the rope's length.
            float halfHeight = drop / length;
            for (int i = 0; i < count; i++)
            {
                float along01 = (i + .5f) / count;
                Vector3 tabTop = On(along01 - halfHeight), tabBottom = On(along01 + halfHeight);
                Vector3 tabMid = (tabTop + tabBottom) * .5f + Vector3.down * 1.05f;
                // Roughly a fifth of the tabs, chosen by Hash, are gold. The rest alternate
                // between cloth and green by index. Each tab is added with both normals so it
                // shows from either side.
                SiegeMat panel = Hash(i, seed) < .2f ? SiegeMat.Gold : i % 2 == 0 ? SiegeMat.Cloth : SiegeMat.Green;
                Face(b, panel, side, tabTop, tabMid, tabBottom);
                Face(b, panel, -side, tabTop, tabMid, tabBottom);
            }
        }
        // ---------------------------------------------------------- Clan Arena: palace gate
        private void BuildArenaGate(float gate)
        {
            Batch wall = new Batch(), detail = new Batch(), cloth = new Batch();
            const float gateGap = .2f;
            // The ±0.2 angles are used only to place the statues just outside the gate.
            float a0 = gate - gateGap, a1 = gate + gateGap;
            const float h = 25f;
            Vector3 o = ArenaLayout.Out(gate, 0);
            Vector3 r = Vector3.Cross(Vector3.up, o);
            float zi = ArenaLayout.GateInnerZ, zo = ArenaLayout.GateOuterZ, wi = ArenaLayout.GateInnerHalf, wo = ArenaLayout.GateOuterHalf;
            Vector3 P(float side, float x, float z) { return r * side + Vector3.up * x + o * z; }
            Vector3 I(float side, float y) { return P(side * wi, y, zi); }
            Vector3 O(float side, float y) { return P(side * wo, y, zo); }
            Quaternion rot = Quaternion.LookRotation(o);
            // The collider spans the passage width from the ground to 6.5. Along o it runs from zi
            // to 41.1 and is centred halfway. It is named north when gate < 1 and south otherwise.
            RotatedBoxCollider("Arena gate " + (gate < 1 ? "north" : "south"), P(0, 3.25f, (zi + 40f + 1.1f) * .5f),
                V(wi * 2, 6.5f, 41.1f - zi), rot);
            const float gap = .02f;
            // The seeds are 8000 or 8500, so the two gates get different log patterns.
            int gateCourseSeed = 8000 + (gate < 1 ? 0 : 500);
            if (Stone)
            {
                Face(wall, _wallMat, -o, I(-1, 0), I(-1, h), I(1, h), I(1, 0));
                Face(wall, _wallMat, o, O(-1, 0), O(-1, h), O(1, h), O(1, 0));
            }
            else
            {
                // The timber gatehouse is log courses laid around the quad footprint: inner left,
                // inner right, outer right, outer left.
                TabsLogCourses(wall, new[] { I(-1, 0), I(1, 0), O(1, 0), O(-1, 0) }, h, .31f, gateCourseSeed, .58f, .35f, true);
            }
            // The roof is a single trim face across the footprint at the full height of 25.
            Face(wall, _trimMat, Vector3.up, I(-1, h), O(-1, h), O(1, h), I(1, h));
            foreach (float side in new[] { -1f, 1f })
            {
                if (Stone) Face(wall, _wallMat, r * side, I(side, 0), I(side, h), O(side, h), O(side, 0));
                Quaternion sideOrient = Quaternion.LookRotation(r * side);
                // Eight merlons run along each long edge at g/9 of its length, set 0.3 inward. The
                // timber seeds are offset by 40 between the two sides.
                for (int g = 1; g < 9; g++)
                {
                    Vector3 thinly = Vector3.Lerp(I(side, h), O(side, h), g / 9f) - r * side * .3f + Vector3.up * ArchRing;
                    if (Stone) RotatedBox(detail, _wallMat, thinly, V(1.1f, 1.1f, .6f), sideOrient);
                    else StakeMerlon(detail, thinly, 1.1f, 1.1f, sideOrient, gateCourseSeed + 200 + g * 2 + (side < 0 ? 0 : 40));
                }
            }
            // There are trim bands at 12.6, the same height as the façade's second course top, and
            // at 23.4. They sit ±0.11 outside the inner and outer faces.
            foreach (float stoneTrim in new[] { 12.6f, h - 1.6f })
            {
                ArenaBox(wall, _trimMat, P(0, stoneTrim + .2f, zi - .11f), V(wi * 2, .4f, .22f), rot);
                ArenaBox(wall, _trimMat, P(0, stoneTrim + .2f, zo + .11f), V(wo * 2, .4f, .22f), rot);
            }
            // Merlons step across the inner face. The timber seed includes the truncated x·3, so
            // each stake varies.
            for (float x = -wi + .7f; x <= wi - .6f; x += StairGuardFootClear)
            {
                if (Stone) RotatedBox(detail, _wallMat, P(x, h + ArchRing, zi + .3f), V(1.1f, 1.1f, .6f), rot);
                else StakeMerlon(detail, P(x, h + ArchRing, zi + .3f), 1.1f, 1.1f, rot, gateCourseSeed + 300 + (int)(x * 3));
            }
            for (float x = -wo + .7f; x <= wo - .6f; x += StairGuardFootClear)
            {
                if (Stone) RotatedBox(detail, _wallMat, P(x, h + ArchRing, zo - .3f), V(1.1f, 1.1f, .6f), rot);
                else StakeMerlon(detail, P(x, h + ArchRing, zo - .3f), 1.1f, 1.1f, rot, gateCourseSeed + 350 + (int)(x * 3));
            }
            // Inner arch spanning the slot, with an iron portcullis grid.
            Vector3 slotTowardInside = -o;
            Quaternion inside = Quaternion.LookRotation(slotTowardInside);
            Vector3 inwardsX = inside * Vector3.right;
            Vector3 railJamb = P(0, 0, zi - StoneBevel);
            ArchOpening(detail, P(0, 0, zi - gap), inside, ArchSpring + 1.2f, 8.3f, _trimMat);
            ArchOpening(detail, railJamb, inside, 7f, StoneHallCeiling, SiegeMat.Shadow);
            // There are eleven vertical bars from −3.2 to 3.2. The 3.21 bound keeps the last one
            // despite float drift. Each bar is 3.3 + 0.75·√(3.5² − rx²) tall, so the centre bar is
            // about 5.93 and the outer bars about 4.36, giving an elliptical top.
            for (float rx = -3.2f; rx <= 3.21f; rx += .64f)
                Beam(detail, SiegeMat.Iron, railJamb + inwardsX * rx + slotTowardInside * .12f, railJamb + inwardsX * rx + slotTowardInside * .12f + Vector3.up * Mathf.Sqrt(Mathf.Max(0, 3.5f * 3.5f - rx * rx)) * .75f + Vector3.up * 3.3f, .09f, .09f);
            for (float ry = .6f; ry < 6.4f; ry += .7f)
            {
                // Rows run from 0.6 to 6.2 in steps of 0.7. Below 3.7 they are 3.3 half-wide.
                // Above 3.7 they follow the same ellipse: at ry = 5.5 the half-width is √(12.25 −
                // 2.4²) ≈ 2.55.
                float rowHalf = ry < 3.7f ? 3.3f : Mathf.Sqrt(Mathf.Max(0, 3.5f * 3.5f - (ry - 3.7f) * (ry - 3.7f) / (.75f * .75f)));
                Beam(detail, SiegeMat.Iron, railJamb - inwardsX * rowHalf + slotTowardInside * .16f + Vector3.up * ry,
                    railJamb + inwardsX * rowHalf + slotTowardInside * .16f + Vector3.up * ry, StoneGap, StoneGap);
            }

            // Outer arch of the gate passage.
            Vector3 exitForward = rot * Vector3.right;
            ArchOpening(detail, P(0, 0, zo + gap), rot, ArchSpring, 8.4f, _trimMat);
            ArchOpening(detail, P(0, 0, zo + StoneBevel), rot, 6f, 7.5f, SiegeMat.Shadow);
            foreach (float hinge in new[] { -1f, 1f })
            {
                // Hinge cones with gold caps sit ±5 across the inner face. The bridge hinges sit
                // ±TabsBridgeHalf across the outer face at height 3.8.
                Vector3 slotHinge = railJamb + inwardsX * hinge * 5f + slotTowardInside * .25f + Vector3.up * StoneDoorSpring;
                Frustum(detail, SiegeMat.Iron, slotHinge, .1f, .2f, .5f, 6, false, true);
                Frustum(detail, SiegeMat.Gold, slotHinge + V(0, .5f, 0), .2f, 0, .6f, 6);
                Vector3 bridgeHinge = P(0, 3.8f, zo + .25f) + exitForward * hinge * TabsBridgeHalf;
                Frustum(detail, SiegeMat.Iron, bridgeHinge, .1f, .2f, .5f, 6, false, true);
                Frustum(detail, SiegeMat.Gold, bridgeHinge + V(0, .5f, 0), .2f, 0, .6f, 6);
                // Shadow slits go high on the inner face at 17.6, and small arched windows go at
                // 14.2 on the outer face.
                RotatedBox(detail, SiegeMat.Shadow, railJamb + inwardsX * hinge * 4.1f + Vector3.up * 17.6f, V(.4f, 1.8f, StoneBevel), inside);
                ArchOpening(detail, P(0, 14.2f, zo + StoneBevel) + exitForward * hinge * 4.6f, rot, StoneKeepWall, 2.6f, SiegeMat.Shadow);
            }
            Banner(cloth, railJamb + slotTowardInside * .3f + Vector3.up * 22f, 4f, 7f, slotTowardInside);
            Banner(cloth, P(0, 22, zo + .3f), StoneDoorSpring, 6f, o);

            // Gallery over the inner arch: a trimmed balcony on corbels, a hanging cloth and two heralds.
            float galleryY = 9.7f;
            // The balcony is 9.7 above the inner jamb. Four corbels sit under its deck, a front
            // rail is at 1.72 inward, and end rails are at ±3.72.
            Vector3 gallery = railJamb + Vector3.up * galleryY;
            ArenaBox(detail, _trimMat, gallery + slotTowardInside * ArchDepth, V(ArchSpring, .35f, 1.8f), inside);
            foreach (float corbel in new[] { -3f, -1f, 1f, 3f })
                ArenaBox(detail, _wallMat, gallery + inwardsX * corbel + slotTowardInside * ArchRing + Vector3.down * .62f, V(.45f, ArchDepth, 1.1f), inside);
            ArenaBox(detail, _trimMat, gallery + slotTowardInside * 1.72f + Vector3.up * .62f, V(ArchSpring, ArchDepth, .16f), inside);
            foreach (float side in new[] { -1f, 1f })
                ArenaBox(detail, _trimMat, gallery + inwardsX * side * 3.72f + slotTowardInside * ArchDepth + Vector3.up * .62f, V(.16f, ArchDepth, 1.8f), inside);
            Vector3 hangLeft = gallery + slotTowardInside * 1.84f - inwardsX * StoneDoorSpring;
            Vector3 hangRight = gallery + slotTowardInside * 1.84f + inwardsX * StoneDoorSpring;
            // The hanging cloth runs from 1.08 above to 1.1 below the gallery, with a gold fringe
            // strip from 1.1 to 1.3 below.
            Face(cloth, SiegeMat.Cloth, slotTowardInside, hangLeft + Vector3.up * 1.08f, hangRight + Vector3.up * 1.08f, hangRight + Vector3.down * 1.1f, hangLeft + Vector3.down * 1.1f);
            Face(cloth, SiegeMat.Gold, slotTowardInside, hangLeft + Vector3.down * 1.1f, hangRight + Vector3.down * 1.1f, hangRight + Vector3.down * 1.3f, hangLeft + Vector3.down * 1.3f);
            foreach (float side in new[] { -1f, 1f })
                Herald(cloth, gallery + slotTowardInside * ScaffoldHeight + inwardsX * side * 1.8f + Vector3.up * .175f, slotTowardInside, inwardsX * side);

            // Towers flanking the outer mouth and flag poles along the gatehouse roof.
            foreach (float side in new[] { -1f, 1f })
                ArenaTower(wall, detail, cloth, P(side * (wo - .6f), 0, zo - 3.1f), rot, h + 6f, slotTowardInside);
            // Three flag poles at −4, 0 and 4 stand on the roof midline between the inner and
            // outer faces.
            foreach (float x in new[] { -4f, 0f, 4f })
                FlagPole(cloth, P(x, h, (zi + zo) * .5f), 6f, 1.6f, slotTowardInside);

            // Statues flank each gate on the arena side.
            foreach (float zoneSide in new[] { a0 - .045f, a1 + .045f })
            {
                // The statues sit at gate ± 0.245 and face inward along −Out. The seed is the
                // truncated gate·10 + zoneSide·KeepDoorSwing, so each position differs.
                ArenaStatue(detail, A(zoneSide, 1.04f, 4.2f), -ArenaLayout.Out(zoneSide, 0), (int)(gate * 10 + zoneSide * KeepDoorSwing));
            }

            Emit("Arena gatehouse", wall, Root.transform);
            Emit("Arena gate details", detail, Root.transform);
            Emit("Arena gate banners", cloth, Root.transform, true, true);
        }

        /// <summary>A small sword-carrying herald figure standing in the gate gallery.</summary>
        private static void Herald(Batch b, Vector3 foot, Vector3 facing, Vector3 aside)
        {
            // The figure is stacked boxes: legs at 0.45, the body at HallDado, the head at 1.78
            // and a cap at 1.98, all turned to the facing.
            Vector3 outward = facing.normalized;
            Quaternion rot = Quaternion.LookRotation(outward);
            RotatedBox(b, SiegeMat.Hide, foot + V(0, .45f, 0), V(.42f, ArchDepth, .26f), rot);
            RotatedBox(b, SiegeMat.Cloth, foot + V(0, HallDado, 0), V(.56f, .75f, .34f), rot);
            RotatedBox(b, SiegeMat.Skin, foot + V(0, 1.78f, 0), V(.28f, .3f, .28f), rot);
            RotatedBox(b, SiegeMat.Cloth, foot + V(0, 1.98f, 0), V(.34f, .12f, .34f), rot);
            Vector3 hiltAt = foot + V(0, 1.74f, 0) + outward * .16f;
            // The blade leans mostly forward, tipped upward and slightly to the aside direction.
            // It is drawn thin for 1.35, then as a wider piece.
            Vector3 sword = (outward * .85f + Vector3.up * .45f + aside.normalized * .25f).normalized;
            Log(b, SiegeMat.Gold, hiltAt, hiltAt + sword * 1.35f, .03f, 5);
            Log(b, SiegeMat.Gold, hiltAt + sword * 1.35f, hiltAt + sword * StoneDoorHalf, .13f, 8, true);
            Beam(b, SiegeMat.Cloth, foot + V(0, 1.45f, 0) + aside.normalized * .3f, hiltAt + sword * .45f, .1f, .1f);
            Vector3 shoulderKnot = hiltAt + sword * .4f, pommel = hiltAt + sword * 1.05f;
            // The shoulder cloth hangs from the blade. It is added with both normals so it shows
            // from either side.
            Vector3 knotFace = Vector3.Cross(Vector3.up, sword).normalized;
            Face(b, SiegeMat.Cloth, knotFace, shoulderKnot, pommel, pommel + Vector3.down * .5f, shoulderKnot + Vector3.down * ArchRing);
            Face(b, SiegeMat.Cloth, -knotFace, shoulderKnot, pommel, pommel + Vector3.down * .5f, shoulderKnot + Vector3.down * ArchRing);
        }

        /// <summary>A square tower flanking the gate: shaft, cornice, merlons, a pyramid roof and a flag pole.</summary>
        private void ArenaTower(Batch walls, Batch details, Batch flags, Vector3 foot, Quaternion rotation, float height, Vector3 facing)
        {
            // Corner returns the corners of a 6.4 square around the foot, in the tower's rotation.
            Vector3 Corner(float x, float z) { return foot + rotation * V(x * 6.4f * .5f, 0, z * 6.4f * .5f); }
            // The seed comes from the foot position, so the two towers at one gate get different
            // courses.
            int courseSeed = 8600 + (int)(foot.x * 7 + foot.z * 3);
            if (Stone) RotatedBox(walls, _wallMat, foot + V(0, height * .5f, 0), V(6.4f, height, 6.4f), rotation);
            else TabsLogCourses(walls, new[] { Corner(-1, -1), Corner(1, -1), Corner(1, 1), Corner(-1, 1) }, height, .31f, courseSeed, .58f, .35f, true);
            // The cornice is 7.0 wide, overhanging the 6.4 shaft by 0.3 on each side.
            ArenaBox(walls, _trimMat, foot + V(0, height - .3f, 0), V(7.0f, .6f, 7.0f), rotation);
            for (int i = 0; i < 4; i++)
            {
                // Each of the four faces is reached by adding i·90° of yaw. Stone merlons sit at
                // −2.3, 0 and 2.3 across, with the face at 3.2.
                Quaternion side = rotation * Quaternion.Euler(0, i * 90, 0);
                if (Stone)
                {
                    for (int g = -1; g <= 1; g++) RotatedBox(details, _wallMat, foot + side * V(g * 2.3f, height + ArchRing, 3.2f), V(1.1f, 1.1f, .6f), side);
                }
                // Shadow slits are placed at 42% and 70% of the height, 0.02 proud of the face.
                foreach (float stakeHeight in new[] { height * .42f, height * .7f })
                    RotatedBox(details, SiegeMat.Shadow, foot + side * V(0, stakeHeight, 3.22f), V(.38f, 1.7f, .05f), side);
            }
            // The roof's twist is the tower yaw plus a quarter of π.
            float tiltRadians = rotation.eulerAngles.y * Mathf.Deg2Rad + Mathf.PI * .25f;
            const float m = 3.8178f, s = 8f;
            Vector3 summit = foot + V(0, height, 0);
            if (Stone)
            {
                Frustum(walls, SiegeMat.Slate, summit, m, 0, s, 4, false, true, tiltRadians);
                // The snow cap covers the upper half of the roof: it starts at s/2 and uses half
                // the base radius plus 0.1.
                if (_options.Snow)
                    Frustum(walls, SiegeMat.Snow, summit + V(0, s * .5f, 0), m * .5f + .1f, 0, s * .5f + .05f, 4, false, false, tiltRadians);
            }
            else
            {
                TabsThatchPyramid(walls, summit, 3.9f, s, courseSeed + 300, rotation * Vector3.right, rotation * Vector3.forward);
            }
            FlagPole(flags, summit + V(0, s - .2f, 0), 4.5f, StoneKeepWall, facing);
        }
        // ---------------------------------------------------------- Arena statue
        // A statue on a plinth: legs, body, shoulders, head, shield and spear.
        private void DrawArenaStatue(Batch b, Vector3 foot, Vector3 facing, int seed)
        {
            // The default style value gives teal statues; any other style gives the pennant
            // colour.
            SiegeMat stoneColour = _options.Style == default(SiegeStyle) ? SiegeMat.Teal : SiegeMat.Pennant;
            Quaternion rot = Quaternion.LookRotation(facing);
            // At places parts in the statue's own frame, so x runs across, y up and z toward the
            // facing.
            Vector3 At(float x, float y, float z) { return foot + rot * V(x, y, z); }
            RotatedBox(b, _trimMat, At(0, .6f, 0), V(StoneDoorHalf, 1.2f, StoneDoorHalf), rot);
            ArenaBox(b, _wallMat, At(0, 1.28f, 0), V(1.7f, .16f, 1.7f), rot);
            // Legs are 0.28 off centre and tilted ±3° about z.
            foreach (float x in new[] { -1f, 1f })
                RotatedBox(b, stoneColour, At(x * .28f, 2.25f, 0), V(.34f, 1.8f, .38f), rot * Quaternion.Euler(0, 0, x * 3));
            RotatedBox(b, stoneColour, At(0, 3.75f, 0), V(1.05f, 1.35f, ArchRing), rot);
            RotatedBox(b, stoneColour, At(0, 4.5f, 0), V(1.3f, .32f, .6f), rot);
            Frustum(b, stoneColour, At(0, 4.66f, 0), .26f, .3f, ArchRing, 8, true);
            Frustum(b, stoneColour, At(0, 5.2f, 0), .36f, .06f, .45f, 8);
            // The shield sits on the left at x −0.8 with a trim boss in front. The spear on the
            // right runs from 1.3 to 6.4 and has a cone tip. The arm box is tilted −20°.
            RotatedBox(b, stoneColour, At(-.8f, 3.55f, .32f), V(.95f, 1.35f, .14f), rot);
            RotatedBox(b, _trimMat, At(-.8f, 3.55f, .41f), V(.22f, .22f, .06f), rot);
            Log(b, stoneColour, At(.72f, 1.3f, .15f), At(.72f, 6.4f, .15f), .06f, 5);
            Frustum(b, stoneColour, At(.72f, 6.4f, .15f), .14f, 0, .5f, 5);
            RotatedBox(b, stoneColour, At(.6f, 3.4f, .1f), V(.3f, ArchDepth, .3f), rot * Quaternion.Euler(0, 0, -20f));
        }
    }
}
