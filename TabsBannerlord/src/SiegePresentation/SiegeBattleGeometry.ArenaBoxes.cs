/*
 * Builds the tournament arena's two viewing boxes, the town, trees, hills and pavilions around the
 * arena, the movable siege engines, and the entry point for open-field battlefields. Geometry is
 * gathered into Batch objects and emitted as named children of Root. Seating spots go into
 * ArenaSeats and baked spectator meshes into ArenaCrowd. Engines get box colliders and a kinematic
 * Rigidbody, and their moving parts sit on their own transforms, kept in RamRoot, RamBeam, Ladders
 * and Towers. BuildField needs a Root that is not yet built; it runs its field steps in a fixed
 * order and disposes everything if any step throws.
 */
namespace TabsBannerlord.SiegePresentation {
    using System;
    using UnityEngine;
    using static ArenaLayout;
    using static SiegeLayout;

    public sealed partial class SiegeBattleGeometry : IDisposable {
        /// <summary>
        /// Converts SiegeLayout.LadderLean from radians to degrees.
        /// </summary>
        public static float LadderRaisedAngle => SiegeLayout.LadderLean * Mathf.Rad2Deg;

        /// <summary>
        /// Builds one box on an arc centred on angle centre. Walls, decks and end caps go into
        /// body; posts, thrones and benches into details; roofs, drapes and banners into canopy.
        /// Each batch is emitted as its own object, and the spectators are emitted apart and added
        /// to ArenaCrowd.
        /// </summary>
        private void BuildArenaBox(float centre, bool royal) {
            var body = new Batch();
            var details = new Batch();
            var canopy = new Batch();
            // Half-width of the arc in radians, π/16, so the box covers π/8 (22.5 degrees) from
            // lowAngle to highAngle.
            var peak = 0.19634955f;
            var lowAngle = centre - peak;
            var highAngle = centre + peak;
            var facing = 5.6f;
            // The second coordinate passed to A and the Arena helpers runs from parapet at the
            // front to floor at the back, which is 0.6 less than RowD(8).
            var floor = RowD(8) - 0.6f;
            var parapet = -0.6f;
            // Height of the canopy eaves: 12.2 for the royal box, 10.0 for the judges' box.
            var wallTop = facing + (royal ? 6.6f : 4.4f);
            // Six equal panels of π/48 each; for i = 0, a0 is lowAngle and a1 is lowAngle + π/48.
            for (int i = 0; i < 6; i++) {
                var a0 = Mathf.Lerp(lowAngle, highAngle, i / 6f);
                var a1 = Mathf.Lerp(lowAngle, highAngle, (i + 1f) / 6f);
                // Seeds step by 5 per panel so that panelSeed + 1, used by the back boards, never
                // equals the next panel's seed: royal panels use 8800, 8805 and so on.
                var panelSeed = (royal ? 8800 : 8900) + i * 5;
                // Stone selects masonry bands; otherwise the deck and back wall are built from
                // boards seeded per panel.
                if (Stone) ArenaBand(body, _seatMat, a0, a1, parapet, floor, facing, true);
                else ArenaDeck(body, a0, a1, parapet, floor, facing, panelSeed);
                ArenaWall(body, _trimMat, a0, a1, parapet, 3.85f, facing, false);
                ArenaBand(body, _wallMat, a0, a1, parapet, 0f, 3.85f);
                ArenaWall(body, _trimMat, a0, a1, parapet, facing, facing + 1.1f, false);
                ArenaWall(body, _trimMat, a0, a1, parapet + 0.3f, facing, facing + 1.1f, true);
                ArenaBand(body, royal ? SiegeMat.Gold : _trimMat, a0, a1, parapet - 0.06f, parapet + 0.36f, facing + 1.1f, true);
                if (royal) {
                    ArenaWall(canopy, SiegeMat.Cloth, a0, a1, parapet - 0.05f, facing - 1f, facing + 1.06f, false);
                    ArenaWall(canopy, SiegeMat.Gold, a0, a1, parapet - 0.06f, facing - 1.2f, facing - 1f, false);
                }
                if (Stone) ArenaWall(body, _wallMat, a0, a1, floor, facing, wallTop + 0.6f, false);
                else ArenaBoards(body, a0, a1, floor, facing, wallTop + 0.6f, false, 0.12f, panelSeed + 1);
                // Canopy ridge profile: the front eave sits at height wallTop, the back eave 0.6
                // higher, and the ridge 1.9 above wallTop, midway between parapet and floor.
                var fl = A(a0, parapet - 0.4f, wallTop);
                var fr = A(a1, parapet - 0.4f, wallTop);
                var s0 = A(a0, floor + 0.2f, wallTop + 0.6f);
                var s1 = A(a1, floor + 0.2f, wallTop + 0.6f);
                var apex = A(a0, (parapet + floor) * 0.5f, wallTop + 1.9f);
                var apex1 = A(a1, (parapet + floor) * 0.5f, wallTop + 1.9f);
                // Both roof slopes are drawn twice with opposite normals so they show from above
                // and below; the normal is first flipped to point up so the pair is ordered the
                // same on both slopes.
                foreach (var (lf, rf) in new[] { (fl, fr), (s0, s1) }) {
                    var n = Vector3.Cross(apex - lf, rf - lf).normalized;
                    if (n.y < 0f) n = -n;
                    Face(canopy, SiegeMat.Cloth, n, lf, apex, apex1, rf);
                    Face(canopy, SiegeMat.Cloth, -n, lf, apex, apex1, rf);
                }
                // Three scalloped valance triangles per panel hang 0.55 below the front eave,
                // again double-sided.
                for (int j = 0; j < 3; j++) {
                    var q = Vector3.Lerp(fl, fr, j / 3f);
                    var s = Vector3.Lerp(fl, fr, (j + 1f) / 3f);
                    var mid = (q + s) * 0.5f + Vector3.down * 0.55f;
                    Face(canopy, SiegeMat.Cloth, -Out(centre, 0f), q, mid, s);
                    Face(canopy, SiegeMat.Cloth, Out(centre, 0f), q, mid, s);
                }
            }
            // Closes both ends of the arc; the side normal's sign flips between the low and high
            // ends so the two caps mirror each other.
            foreach (var a in new[] { lowAngle, highAngle }) {
                var n = Vector3.Cross(Vector3.up, Out(centre, 0f)) * (a < centre ? -1f : 1f);
                if (Stone) {
                    Face(body, _wallMat, n, A(a, parapet, 4.2f), A(a, parapet, wallTop + 0.6f), A(a, floor, wallTop + 0.6f), A(a, floor, 4.2f));
                    Face(body, _wallMat, -n, A(a, parapet, 4.2f), A(a, parapet, wallTop + 0.6f), A(a, floor, wallTop + 0.6f), A(a, floor, 4.2f));
                }
                else {
                    // The timber cap is a board wall centred halfway along the cap and halfway up
                    // its height ch; for the royal box, ch = 12.2 + 0.6 - 4.2 = 8.6. Seeds are
                    // 8980/8981 royal or 8990/8991 judges, by end.
                    var ci = A(a, parapet, 4.2f);
                    var co = A(a, floor, 4.2f);
                    var run = (co - ci).normalized;
                    var outw = Vector3.ProjectOnPlane(n, run).normalized;
                    var ch = wallTop + 0.6f - 4.2f;
                    TimberBoardWall(body, (ci + co) * 0.5f + Vector3.up * (ch * 0.5f), run, outw, Vector3.Distance(ci, co), ch, 0.2f,
                        (royal ? 8980 : 8990) + (a < centre ? 0 : 1), 0f);
                }
            }
            // Five posts at quarter steps, both arc ends included. Each has a 0.3 base, a shaft of
            // wallTop - facing - 0.6 (6.0 royal, 3.8 judges) and a 0.3 capital, so the capital's
            // top lands at height wallTop.
            for (int i = 0; i <= 4; i++) {
                var bottom = A(Mathf.Lerp(lowAngle, highAngle, i / 4f), parapet + 0.15f, facing);
                Frustum(details, _trimMat, bottom, 0.28f, 0.28f, 0.3f, 10, true);
                Frustum(details, _trimMat, bottom + V(0f, 0.3f, 0f), 0.2f, 0.17f, wallTop - facing - 0.6f, 10);
                Frustum(details, royal ? SiegeMat.Gold : _trimMat, bottom + V(0f, wallTop - facing - 0.3f, 0f), 0.2f, 0.3f, 0.3f, 10, true);
            }
            // doorOut points opposite Out at the box centre; boxRot faces along it and orients
            // thrones, benches, guards and every seat added here.
            var doorOut = -Out(centre, 0f);
            var boxRot = Quaternion.LookRotation(doorOut);
            if (royal) {
                var cloth = new Batch();
                // Two thrones 1.1 to each side of the box axis, 1.4 in front of floor on the deck
                // height.
                var frontCol = A(centre, floor - 1.4f, facing);
                foreach (var x in new[] { -1f, 1f }) {
                    var cp = frontCol + boxRot * V(x * 1.1f, 0f, 0f);
                    RotatedBox(details, SiegeMat.Gold, cp + V(0f, 0.3f, 0f), V(1f, 0.6f, 0.9f), boxRot);
                    RotatedBox(details, SiegeMat.Cloth, cp + V(0f, 0.64f, 0f), V(0.86f, 0.1f, 0.8f), boxRot);
                    RotatedBox(details, SiegeMat.Gold, cp + V(0f, 1.2f, 0f) - doorOut * 0.4f, V(1f, 1.8f, 0.14f), boxRot);
                    Frustum(details, SiegeMat.Gold, cp + V(0f, 2.1f, 0f) - doorOut * 0.4f, 0.14f, 0f, 0.4f, 6);
                    var seat = cp + V(0f, 0.69f, 0f);
                    // Throne seats use Row -2, with Seed 0 on the left and 1 on the right; Edge
                    // lies 0.45 along doorOut from the seat.
                    ArenaSeats.Add(new ArenaSeat { Spot = seat, Edge = seat + doorOut * 0.45f, Facing = boxRot, Below = facing, Row = -2, Seed = x < 0f ? 0 : 1, CanSit = true });
                    // The two seated figures are baked into the cloth batch and differ only in the
                    // height of their gold headpiece, 0.16 against 0.09.
                    RotatedBox(cloth, SiegeMat.Cloth, seat + V(0f, 0.36f, 0f) - doorOut * 0.12f, V(0.52f, 0.72f, 0.36f), boxRot);
                    RotatedBox(cloth, SiegeMat.Cloth, seat + V(0f, 0.12f, 0f) + doorOut * 0.2f, V(0.48f, 0.24f, 0.5f), boxRot);
                    RotatedBox(cloth, SiegeMat.Hide, seat + V(0f, -0.36f, 0f) + doorOut * 0.42f, V(0.42f, 0.62f, 0.2f), boxRot);
                    RotatedBox(cloth, SiegeMat.Skin, seat + V(0f, 0.88f, 0f) - doorOut * 0.12f, V(0.27f, 0.3f, 0.27f), boxRot);
                    Frustum(cloth, SiegeMat.Gold, seat + V(0f, 1.02f, 0f) - doorOut * 0.12f, 0.16f, 0.19f, x < 0f ? 0.16f : 0.09f, 8);
                }
                ArenaCrowd.Add(Emit("Lord and lady", cloth, Root.transform, true, true));
                // Flat cloth ceiling over the throne area, spanning the box depth less 1.2.
                var roofC = A(centre, (parapet + floor) * 0.5f, facing + 0.02f);
                RotatedBox(canopy, SiegeMat.Cloth, roofC, V(1.4f, 0.02f, floor - parapet - 1.2f), boxRot);
                var boxSide = boxRot * Vector3.right;
                {
                    // Above the front eave, a gable 5.4 wide and 3.4 tall stands between two gold
                    // posts and carries a disc and a five-point crown, with spikes 72 degrees
                    // apart on a 0.34 circle.
                    var beamBase = A(centre, parapet - 0.45f, wallTop);
                    var beamTop = beamBase + Vector3.up * 3.4f;
                    Face(body, _trimMat, doorOut, beamBase - boxSide * 2.7f, beamTop, beamBase + boxSide * 2.7f);
                    Face(body, _trimMat, -doorOut, beamBase - boxSide * 2.7f, beamTop, beamBase + boxSide * 2.7f);
                    foreach (var x in new[] { -1f, 1f })
                        Beam(details, SiegeMat.Gold, beamBase + boxSide * x * 2.95f + Vector3.down * 0.08f, beamTop + Vector3.up * 0.2f, 0.2f, 0.22f);
                    Disc(canopy, SiegeMat.Cloth, SiegeMat.Gold, beamBase + Vector3.up * 1.25f + doorOut * 0.04f, doorOut, 0.78f, 12);
                    Frustum(details, SiegeMat.Gold, beamTop + V(0f, 0.1f, 0f), 0.32f, 0.42f, 0.45f, 10, true, true);
                    for (int j = 0; j < 5; j++) {
                        var a = j * Mathf.PI * 2f / 5f;
                        Frustum(details, SiegeMat.Gold, beamTop + V(Mathf.Sin(a) * 0.34f, 0.55f, Mathf.Cos(a) * 0.34f), 0.08f, 0f, 0.32f, 4);
                    }
                }
                // Guard is given the guards batch for both parts, so armour and tunic are emitted
                // together as one object.
                var guards = new Batch();
                var i_ = 0;
                foreach (var ga in new[] { lowAngle, highAngle }) {
                    FlagPole(canopy, A(ga, parapet + 0.3f, wallTop + 0.6f), 5f, 1.3f, doorOut);
                    // Each guard is nudged 0.03 radians inward from its arc end; guard spots use
                    // Row -3, CanSit false, and Seeds 0 and 1 in end order.
                    var foot = A(ga + (ga < centre ? 0.03f : -0.03f), parapet + 0.9f, facing);
                    Guard(guards, guards, foot, doorOut);
                    ArenaSeats.Add(new ArenaSeat { Spot = foot, Edge = foot - doorOut * 0.3f, Facing = boxRot, Below = facing, Row = -3, Seed = i_++, CanSit = false });
                }
                ArenaCrowd.Add(Emit("Royal guards", guards, Root.transform, true, false));
            }
            else {
                // Judges' box: three benches stepping back 1.6 apart from floor - 1.2. The front
                // bench (j = 0) gets no seats.
                var side = boxRot * Vector3.right;
                var fwd = boxRot * Vector3.forward;
                var crowd = new Batch();
                for (int j = 0; j < 3; j++) {
                    var bench = A(centre, floor - 1.2f - j * 1.6f, facing + 0.25f);
                    RotatedBox(details, SiegeMat.Planks, bench, V(7.5f, 0.5f, 0.5f), boxRot);
                    if (j != 0)
                        for (int k = 0; k < 4; k++) {
                            // Four seats 1.7 apart centred on the box axis, with the middle bench
                            // shifted 0.5 sideways so rows stagger. Seeds run 7307 to 7310 on
                            // bench 1 and 7314 to 7317 on bench 2.
                            var seat = bench + V(0f, 0.25f, 0f) + side * ((k - 1.5f) * 1.7f + (j == 1 ? 0.5f : 0f));
                            ArenaSeats.Add(new ArenaSeat { Spot = seat, Edge = seat + fwd * 0.25f, Facing = boxRot, Below = facing, Row = -1, Seed = 7300 + j * 7 + k, CanSit = true });
                            Spectator(crowd, seat, boxRot, false, 7300 + j * 7 + k);
                        }
                }
                ArenaCrowd.Add(Emit("Judges", crowd, Root.transform, true, false));
            }
            // Three banners at 20, 50 and 80 percent of the arc, each facing against Out at its
            // own angle.
            foreach (var t in new[] { 0.2f, 0.5f, 0.8f }) {
                var a = Mathf.Lerp(lowAngle, highAngle, t);
                var foot = A(a, parapet - (royal ? 0.14f : 0.08f), facing + 0.9f);
                Banner(canopy, foot, royal ? 1.7f : 1.3f, royal ? 4.2f : 2.8f, -Out(a, 0f));
            }
            Emit(royal ? "Royal box" : "Judges' box", body, Root.transform, true, false);
            Emit(royal ? "Royal box details" : "Judges' box details", details, Root.transform, true, false);
            Emit(royal ? "Royal box canopy" : "Judges' box canopy", canopy, Root.transform, true, true);
        }

        /// <summary>
        /// Builds a standing guard upward from foot: legs, tunic (in cloth), shoulders, head and
        /// cone helmet. The spear sits 0.38 to the right and 0.1 forward in the facing frame, with
        /// a shaft from 0.05 to 2.8 above the foot and a 0.35 iron tip.
        /// </summary>
        private static void Guard(Batch b, Batch cloth, Vector3 foot, Vector3 facing) {
            var lr = Quaternion.LookRotation(facing);
            RotatedBox(b, SiegeMat.Iron, foot + V(0f, 0.45f, 0f), V(0.42f, 0.9f, 0.26f), lr);
            RotatedBox(cloth, SiegeMat.Cloth, foot + V(0f, 1.25f, 0f), V(0.56f, 0.75f, 0.34f), lr);
            RotatedBox(b, SiegeMat.Iron, foot + V(0f, 1.66f, 0f), V(0.64f, 0.14f, 0.38f), lr);
            RotatedBox(b, SiegeMat.Skin, foot + V(0f, 1.82f, 0f), V(0.28f, 0.3f, 0.28f), lr);
            Frustum(b, SiegeMat.Iron, foot + V(0f, 1.88f, 0f), 0.2f, 0.02f, 0.4f, 8, false, true);
            var h = foot + V(0f, 1.2f, 0f) + lr * V(0.38f, 0f, 0.1f);
            Log(b, SiegeMat.Timber, h + V(0f, -1.15f, 0f), h + V(0f, 1.6f, 0f), 0.035f, 5);
            Frustum(b, SiegeMat.Iron, h + V(0f, 1.6f, 0f), 0.07f, 0f, 0.35f, 4);
        }
        private void BuildArenaSurroundings() {
            var houses = new Batch();
            var trees = new Batch();
            var land = new Batch();
            // Town features are placed by angle and radius through A, measured out from keepEdge,
            // 18 beyond FacadeOuter.
            var keepEdge = FacadeOuter + 18f;
            // 160 trees at hashed angles and radii from keepEdge + 34 to keepEdge + 204. Any tree
            // within 4 degrees of 0 or 180 degrees is skipped, and those inside keepEdge + 110
            // pass 1 as the last argument.
            for (int i = 0; i < 160; i++) {
                var a = Hash(i, 551) * Mathf.PI * 2f;
                var r = keepEdge + 34f + Hash(i, 552) * 170f;
                if (Mathf.Min(Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, 0f)), Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, 180f))) < 4f) continue;
                TabsTree(trees, A(a, r), 6f + Hash(i, 553) * 8f, 560 + i, r < keepEdge + 110f ? 1 : 0);
            }
            // 40 sectors of 9 degrees centred at 4.5, 13.5 and so on; sectors within 9 degrees of
            // 0 or 180 degrees are skipped, so i = 0 at 4.5 is dropped and i = 1 at 13.5 kept.
            for (int i = 0; i < 40; i++) {
                var centre = (i + 0.5f) / 40f * Mathf.PI * 2f;
                if (Mathf.Min(Mathf.Abs(Mathf.DeltaAngle(centre * Mathf.Rad2Deg, 0f)), Mathf.Abs(Mathf.DeltaAngle(centre * Mathf.Rad2Deg, 180f))) < 9f) continue;
                for (int k = 0; k < 2; k++) {
                    // The outer ring (k = 1) sits 13 further out and is left empty in a sector
                    // when that sector's hash is below 0.35.
                    if (k == 1 && Hash(i, 535) < 0.35f) continue;
                    var spot = A(centre + (Hash(i, 536 + k) - 0.5f) * 0.05f, keepEdge + 3f + k * 13f + Hash(i, 531 + k) * 5f);
                    var w = 5f + Hash(i, 532 + k) * 4f;
                    var d = 5f + Hash(i, 533 + k) * 3f;
                    // The footprint is passed as an x range then a z range around spot: width 5 to
                    // 9, depth 5 to 8, height 3.4 to 6.0.
                    House(houses, new SiegeRect(spot.x - w / 2f, spot.x + w / 2f, spot.z - d / 2f, spot.z + d / 2f),
                        3.4f + Hash(i, 534 + k) * 2.6f, 540 + i * 3 + k);
                }
            }
            // 44 distant rocks, one per slot, each jittered within its own slot, at radius 300 to
            // 390 and height 45 to 100. The rock centre is raised 0.2 h, and a smaller snow cap at
            // 0.55 h is added only when _options.Snow is set.
            for (int i = 0; i < 44; i++) {
                var a = (i + Hash(i, 571)) / 44f * Mathf.PI * 2f;
                var r = 300f + Hash(i, 572) * 90f;
                var rock = A(a, r);
                var h = 45f + Hash(i, 573) * 55f;
                Rock(land, SiegeMat.Mountain, rock + V(0f, h * 0.2f, 0f), V(h, h * (0.45f + Hash(i, 574) * 0.35f), h * 0.8f), 580 + i);
                if (_options.Snow) Rock(land, SiegeMat.Snow, rock + V(0f, h * 0.55f, 0f), V(h * 0.45f, h * 0.22f, h * 0.36f), 680 + i);
            }
            var pavilions = new Batch();
            // 20 pavilions in 18-degree slots with small jitter, a ring just outside FacadeOuter;
            // slots within 20 degrees of 0 or 180 degrees stay empty, and doors face against Out.
            for (int i = 0; i < 20; i++) {
                var a = (i + 0.5f) / 20f * Mathf.PI * 2f + (Hash(i, 581) - 0.5f) * 0.06f;
                if (Mathf.Min(Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, 0f)), Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, 180f))) < 20f) continue;
                var r = FacadeOuter + 7.5f + Hash(i, 582) * 2f;
                Pavilion(pavilions, A(a, r), 2.3f + Hash(i, 583) * 0.9f, -Out(a, r));
            }
            Emit("Town houses", houses, Root.transform, true);
            EmitPalette("Town trees", trees, true);
            Emit("Tournament pavilions", pavilions, Root.transform, true, true);
            Emit("Distant hills", land, Root.transform, false);
        }

        /// <summary>
        /// Builds a twelve-sided tent of 30-degree segments, with segment 0 centred on the door
        /// direction; Atan2(x, z) gives the angle whose Sin and Cos reproduce door.
        /// </summary>
        private static void Pavilion(Batch b, Vector3 foot, float radius, Vector3 door) {
            var rise = 2.1f;
            var apex = rise + radius * 1.1f;
            var step = Mathf.PI / 6f;
            var apexP = foot + V(0f, apex, 0f);
            var center = Mathf.Atan2(door.x, door.z);
            for (int i = 0; i < 12; i++) {
                var a0 = center + (i - 0.5f) * step;
                var a1 = center + (i + 0.5f) * step;
                var p0 = V(Mathf.Sin(a0), 0f, Mathf.Cos(a0));
                var p1 = V(Mathf.Sin(a1), 0f, Mathf.Cos(a1));
                var n = (p0 + p1).normalized;
                var mat = i % 2 == 0 ? SiegeMat.Cloth : SiegeMat.BannerCloth;
                // Wall quad of height rise; segments alternate between Cloth and BannerCloth.
                Face(b, mat, n, foot + p0 * radius, foot + p0 * radius + V(0f, rise, 0f), foot + p1 * radius + V(0f, rise, 0f), foot + p1 * radius);
                // The roof cone starts 0.3 outside the wall and 0.05 below its top, and rises to
                // apexP at rise + 1.1 radius; it is drawn with both normals.
                var o0 = foot + p0 * (radius + 0.3f) + V(0f, rise - 0.05f, 0f);
                var o1 = foot + p1 * (radius + 0.3f) + V(0f, rise - 0.05f, 0f);
                Face(b, mat, (n + Vector3.up).normalized, o0, apexP, o1);
                Face(b, mat, -(n + Vector3.up).normalized, o0, apexP, o1);
                // A hanging flap in the segment's other material drops 0.6 below the eave at the
                // segment middle.
                Face(b, mat == SiegeMat.Cloth ? SiegeMat.BannerCloth : SiegeMat.Cloth, n, o0, o1, foot + n * (radius + 0.32f) + V(0f, rise - 0.6f, 0f));
            }
            var pd = door.normalized;
            var ps = Vector3.Cross(Vector3.up, pd);
            // The door sits at the flat face of segment 0, r·cos(15°) from the centre, plus 0.03
            // so it stays just outside the wall; it is 0.9 wide and 1.75 tall.
            var edge = foot + pd * (radius * Mathf.Cos(step * 0.5f) + 0.03f);
            Face(b, SiegeMat.Shadow, pd, edge - ps * 0.45f, edge - ps * 0.45f + V(0f, 1.75f, 0f), edge + ps * 0.45f + V(0f, 1.75f, 0f), edge + ps * 0.45f);
            // A pole above the apex carries a double-sided triangular pennant pointing along ps.
            Log(b, SiegeMat.Timber, apexP - V(0f, 0.2f, 0f), apexP + V(0f, 1.4f, 0f), 0.05f, 5);
            var base_ = apexP + V(0f, 1.35f, 0f);
            Face(b, SiegeMat.Cloth, pd, base_, base_ + ps * 0.9f + V(0f, -0.2f, 0f), base_ + V(0f, -0.45f, 0f));
            Face(b, SiegeMat.Cloth, -pd, base_, base_ + ps * 0.9f + V(0f, -0.2f, 0f), base_ + V(0f, -0.45f, 0f));
        }

        /// <summary>
        /// Kinematic and gravity-free, so code moves the object and its colliders instead of
        /// physics. Interpolation smooths the motion between physics steps.
        /// </summary>
        private Rigidbody KinematicBody(GameObject go) {
            var r = go.AddComponent<Rigidbody>();
            r.isKinematic = true;
            r.useGravity = false;
            r.interpolation = RigidbodyInterpolation.Interpolate;
            return r;
        }
        /// <summary>
        /// Does nothing before a build. An existing ram is only shown or hidden; a missing ram is
        /// built and the palette finished only when present is true.
        /// </summary>
        public void SetRam(bool present) {
            if (Root == null) return;
            if (RamRoot != null) { RamRoot.gameObject.SetActive(present); return; }
            if (present) { BuildRam(true); FinishPalette(); }
        }
        private void BuildRam(bool present) {
            if (!present) return;
            var ram = Child("Battering ram", Root.transform);
            // The ram is placed 64.7 units back along z from Root.
            ram.transform.localPosition = V(0f, 0f, -64.7f);
            var body = new Batch();
            TabsRamShed(body);
            Retint(Emit("Ram shed", body, ram.transform, true), body, m => PaletteMaterial);

            var beamGO = Child("Ram beam", ram.transform);
            // The beam sits on its own child 2.15 up so it can swing apart from the shed.
            beamGO.transform.localPosition = V(0f, 2.15f, 0f);
            var beamBody = new Batch();
            TabsRamBeam(beamBody);
            Retint(Emit("Ram beam", beamBody, beamGO.transform, true), beamBody, m => PaletteMaterial);

            RamRoot = ram.transform;
            RamBeam = beamGO.transform;
            // When PlaceModel returns a model, every renderer under the ram outside that model is
            // turned off, hiding the built meshes while the colliders below stay. RamBeam then
            // moves to the model's "Beam" child if it has one.
            var model = PlaceModel("siege.ram", ram.transform, Vector3.zero);
            if (model != null) {
                foreach (var r in ram.GetComponentsInChildren<Renderer>(true))
                    if (!r.transform.IsChildOf(model.transform)) r.enabled = false;
                var swung = FindChild(model.transform, "Beam");
                if (swung != null) RamBeam = swung;
            }
            BoxCollider("Ram roof", V(0f, 3.95f, 0f), V(5f, 1.3f, 9.8f), ram.transform);
            // Six posts: two sides at x = ±1.95, each with posts at z = -4.2, 0 and 4.2.
            foreach (var side in new[] { -1f, 1f })
                foreach (var z in new[] { -4.2f, 0f, 4.2f })
                    BoxCollider("Ram post", V(side * 1.95f, 2.1f, z), V(0.34f, 2.7f, 0.34f), ram.transform);
            KinematicBody(ram);
        }
        private void BuildLadder(int index) {
            var lean = Child("Siege ladder " + index, Root.transform);
            // Starts lying at LadderLyingAngle, lifted 0.07 off its foot point; the mesh is 0.25
            // longer than LadderLength.
            lean.transform.localPosition = LadderFoot(index) + V(0f, 0.07f, 0f);
            lean.transform.localRotation = Quaternion.Euler(LadderLyingAngle, 0f, 0f);
            var body = new Batch();
            Ladder(body, SiegeLayout.LadderLength + 0.25f, 0.45f);
            Emit("Ladder rails", body, lean.transform, true);
            Ladders[index] = lean.transform;
        }

        /// <summary>
        /// A flank siege tower at the start of its lane (side -1 left, 1 right), for SiegeEngines to
        /// roll to the wall: the frame, the drop bridge upright on the deck's front edge, and four
        /// wheels on their own transforms so the rig can turn them.
        /// </summary>
        private void BuildSiegeTower(int side) {
            var tower = Child(side < 0 ? "Siege tower left" : "Siege tower right", Root.transform);
            tower.transform.localPosition = V(TowerLaneX(side), 0f, TowerStartCenter);
            var body = new Batch();
            var flag = new Batch();
            TabsTowerFrame(body, flag);
            Retint(Emit("Tower frame", body, tower.transform, true), body, m => PaletteMaterial);
            Emit("Tower flag", flag, tower.transform, true, true);
            // The bridge swings forward about its foot, from upright to lying on the wall walk.
            var bridge = Child("Tower bridge", tower.transform);
            // The bridge pivot sits at platform height on the deck's front edge, half the tower
            // depth forward.
            bridge.transform.localPosition = V(0f, TowerPlatformY, TowerDepth * 0.5f);
            var boards = new Batch();
            TabsTowerBridge(boards);
            Retint(Emit("Tower bridge boards", boards, bridge.transform, true), boards, m => PaletteMaterial);
            // The deck collider runs along the bridge's local y from the pivot, so it matches the
            // upright bridge and turns with it.
            BoxCollider("Tower bridge deck", V(0f, BridgeLength * 0.5f, 0.125f), V(5f, BridgeLength, 0.25f), bridge.transform);
            const float radius = 0.85f;
            var wheels = new Transform[4];
            for (int k = 0; k < 4; k++) {
                var wheel = Child("Tower wheel " + k, tower.transform);
                // Wheels 0 and 1 sit on the left and 2 and 3 on the right; even indices sit at z =
                // -2.4, odd at 2.4. Centring them at y = radius rests them on the ground.
                wheel.transform.localPosition = V((k < 2 ? -1f : 1f) * (TowerHalfWidth + 0.2f), radius, k % 2 == 0 ? -2.4f : 2.4f);
                var w = new Batch();
                TabsWheel(w, Vector3.zero, radius, 0.3f);
                Retint(Emit("Tower wheel", w, wheel.transform, true), w, m => PaletteMaterial);
                wheels[k] = wheel.transform;
            }
            BoxCollider("Tower deck", V(0f, TowerPlatformY - 0.1f, 0f), V(TowerHalfWidth * 2f, 0.2f, TowerDepth), tower.transform);
            KinematicBody(tower);
            // Side -1 fills slot 0 and any other side fills slot 1.
            Towers[side < 0 ? 0 : 1] = new SiegeTowerRig {
                Root = tower.transform, Bridge = bridge.transform, Wheels = wheels, WheelRadius = radius, Side = side
            };
        }

        /// <summary>
        /// True once BuildField has stored field options.
        /// </summary>
        public bool IsField => _field != null;
        public FieldBuildOptions FieldOptions => _field;

        /// <summary>
        /// Builds a field battlefield under parent in place of a siege, throwing if Root already
        /// exists; null options fall back to defaults.
        /// </summary>
        public GameObject BuildField(Transform parent, Shader shader, FieldBuildOptions options) {
            if (Root != null) throw new InvalidOperationException("Battlefield geometry is already built.");
            _field = options ?? new FieldBuildOptions();
            // Field seeds fold into 0 to 99999: -123456 % 100000 is -23456, and Abs gives 23456.
            _fieldSeed = Mathf.Abs(_field.Seed % 100000);
            // The field options are copied into siege options, so shared builders see the snow,
            // style and banner colour.
            _options = new SiegeBuildOptions { Snow = _field.Ground == FieldGround.Snow, Style = _field.Style, BannerColor = _field.BannerColor };
            _ground = FieldBaseMat;
            // Reset so the report counts only this build's triangles.
            TriangleCount = 0;
            Root = new GameObject("Bannerlord field battlefield");
            Root.transform.SetParent(parent, false);
            // The root takes the parent's layer, or layer 0 without a parent.
            Root.layer = parent == null ? 0 : parent.gameObject.layer;
            try {
                // Materials come first, then PlanField, then the terrain and feature passes;
                // FinishPalette runs after all meshes exist.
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
                // Reads like "Field: Snow, river ford, village; 1200 triangles, 14 obstacles.",
                // leaving out the flavor when it is None and the bridge or ford when there is no
                // river.
                FieldReport = "Field: " + _field.Ground +
                    (_field.Flavor != FieldFlavor.None ? " (" + _field.Flavor + ")" : "") + (_field.River ? ", river" +
                    (_field.Bridge ? " bridge" : "") + (_field.Ford ? " ford" : "") : "") +
                    (_field.Road ? ", road" : "") + (_field.Coast ? ", shore" : "") + (_field.Hill ? ", hill" : "") +
                    (_field.Village ? ", village" : "") + (_field.Camp ? ", camp" : "") + (_field.Ruins ? ", ruins" : "") +
                    "; " + TriangleCount + " triangles, " + _fieldBlocks.Count + " obstacles.";
                return Root;
            }
            catch {
                // A failed build is torn down before the exception is rethrown, so the object
                // never holds half-built geometry.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Ash ground uses the Mountain material; any ground other than Snow, Sand or Ash uses
        /// Grass.
        /// </summary>
        private SiegeMat FieldBaseMat => _field.Ground == FieldGround.Snow ? SiegeMat.Snow
            : _field.Ground == FieldGround.Sand ? SiegeMat.Sand : _field.Ground == FieldGround.Ash ? SiegeMat.Mountain
            : SiegeMat.Grass;

        /// <summary>
        /// Hashes the field seed together with a salt and the fixed input 6151.
        /// </summary>
        private float FR(int salt) => SiegeTextures.Hash(_fieldSeed, salt, 6151);
    }
}
