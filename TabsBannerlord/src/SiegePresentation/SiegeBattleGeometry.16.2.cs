/*
 * TimberKeepHall builds a whole timber hall from an outer rectangle and a ridge height. It
 * publishes the hall's rectangles, entrance points and door half-width in shared fields, then
 * fills the passed batches with walls, thatched roof, gables, door, frame and furnishings, and
 * adds box colliders alongside. Smaller builders supply the fittings. KeepDoorLeaves makes a
 * separate child object for each gate leaf and keeps its transform in _keepDoorLeft or
 * _keepDoorRight. HallLight adds a light to KeepLights and its starting intensity to KeepLightBase
 * at the same index. The static helpers, Rug, Torch, Flame and Fanlight, only append geometry to a
 * batch.
 */
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : System.IDisposable
    {
        // The timber keep hall: log walls under a thatched roof, a gated south
        // wall with two swinging leaves, and the hall fitted out with hearth,
        // dais, throne, tables and lights. Local space of KeepRoot.
        void TimberKeepHall(Batch b, Batch hall, Batch cloth, Batch flames, SiegeRect r, float height)
        {
            float cx = r.CenterX;
            float cz = r.CenterZ;
            float width = r.MaxX - r.MinX;
            float depth = r.MaxZ - r.MinZ;
            // Height of the ridge above the 5.4 wall top, so the peak lands at height +
            // StoneDoorHalf; with height 9 the rise is 3.6 + StoneDoorHalf.
            float rise = height - 5.4f + StoneDoorHalf;
            // Horizontal run of each roof slope: half the depth plus 0.32, which puts the eave
            // lines at r.MinZ - 0.32 and r.MaxZ + 0.32, as the rafters below expect.
            float run = depth * 0.5f + 0.32f;

            // Height of the roof line at a given z, linear between 5.4 at the eave lines and 5.4 +
            // rise at cz; at cz ± run/2 it gives 5.4 + rise/2, and past the eaves it drops below
            // 5.4.
            float RoofY(float at)
            {
                return 5.4f + rise * (1f - Mathf.Abs(at - cz) / run);
            }

            void Boards(Vector3 from, Vector3 to, float y0, float y1)
            {
                // Both faces share the same corners with opposite normals, so the lining is
                // visible from inside and out.
                Vector3 normal = Vector3.Cross(Vector3.up, to - from).normalized;
                Face(b, SiegeMat.DoorWood, normal, from + V(0f, y0, 0f), to + V(0f, y0, 0f), to + V(0f, y1, 0f), from + V(0f, y1, 0f));
                Face(b, SiegeMat.DoorWood, -normal, from + V(0f, y0, 0f), to + V(0f, y0, 0f), to + V(0f, y1, 0f), from + V(0f, y1, 0f));
            }

            float pitch = rise / run;
            // Interior floor area, inset 0.36 from every outer edge; a rectangle narrower than
            // 0.72 would come out inverted.
            SiegeRect inner = new SiegeRect(r.MinX + 0.35999998f, r.MaxX - 0.35999998f, r.MinZ + 0.35999998f, r.MaxZ - 0.35999998f);
            // Shared fields read outside this method; KeepDoorHalf must match the 1.3 doorway
            // half-width used for the colliders, boards and leaves below.
            KeepHallRect = inner;
            KeepEntrance = V(cx, 0f, inner.MinZ + 2.6f);
            KeepDoorFront = V(cx, 0f, r.MinZ - 2.4f);
            KeepOuterRect = r;
            KeepDoorHalf = 1.3f;
            LogWalls(b, r, 5.4f, 0.32f, 0.5f, 0.2f, true, pitch, 1.52f, StoneDoorSpring, false, SiegeMat.Beam, SiegeMat.BeamEnd, SiegeMat.Beam);

            // Vertical drop of the roof over the 0.88 eaves overhang, i.e. 0.88 × rise / run; with
            // rise 4 and run 5 it is 0.704.
            float eavesDrop = 0.88000005f * rise / run;
            RoofOn(b, new RoofSpec
            {
                Cover = RoofCover.Thatch,
                HalfSpan = run,
                Length = width,
                Rise = rise,
                Eaves = 0.88000005f,
                EndsMin = StoneDoorHalf,
                EndsMax = StoneDoorHalf,
                Gable = SiegeMat.Boards,
                WindowRing = SiegeMat.Beam,
                GableMin = true,
                GableMax = true
            }, V(cx, 5.4f, cz), true, TownSeed(321));

            // Gable infill and crossed bargeboards at both ends.
            foreach (float side in new[] { -1f, 1f })
            {
                float x = side < 0f ? r.MinX : r.MaxX;
                // Triangle from both eave corners up to the peak, set 0.03 inside the wall plane
                // and facing into the hall.
                Face(hall, SiegeMat.Boards, V(-side, 0f, 0f), V(x - side * 0.03f, 5.4f, r.MinZ - 0.32f), V(x - side * 0.03f, 5.4f, r.MaxZ + 0.32f), V(x - side * 0.03f, height + StoneDoorHalf, cz), null);
                // Crossing point of the bargeboards, StoneDoorHalf beyond the wall end and
                // StoneKeepWall above the given height.
                Vector3 apex = V(side < 0f ? r.MinX - StoneDoorHalf : r.MaxX + StoneDoorHalf, height + StoneKeepWall, cz);
                // The two timbers start 2.4 to either side of the apex and 2.6 below it, then run
                // 1.1 past it, so they cross in an X above the ridge.
                Timber(b, SiegeMat.Beam, apex + V(0f, -2.6f, -2.4f), apex + V(0f, 1.1f, 1.1f), 0.38f, 0.28f, V(side, 0f, 0f), 2, SiegeMat.BeamEnd);
                Timber(b, SiegeMat.Beam, apex + V(0f, -2.6f, 2.4f), apex + V(0f, 1.1f, -1.1f), 0.38f, 0.28f, V(side, 0f, 0f), 2, SiegeMat.BeamEnd);
            }

            // Equals 5.1 - 0.13 × rise / run. The banners hang 0.13 outside the eave line, where
            // the roof line has dropped to 5.4 - 0.13 × pitch, so each banner top stays 0.3 below
            // the roof line.
            float bannerTop = 5.1f - eavesDrop * 0.13f / 0.88000005f;
            Banner(b, V(cx + 4f, bannerTop, r.MinZ - 0.45f), StairGuardFootClear, StoneDoorSpring, Vector3.back);
            Banner(b, V(cx - 4f, bannerTop, r.MinZ - 0.45f), StairGuardFootClear, StoneDoorSpring, Vector3.back);

            // Wall colliders are 0.64 thick, centred on the outer edge lines; the back one is
            // widened by 1 to close the corners.
            BoxCollider("Keep wall", V(cx, 2.7f, r.MaxZ), V(width + 1f, 5.4f, 0.64f), null);
            BoxCollider("Keep wall", V(r.MinX, 2.7f, cz), V(0.64f, 5.4f, depth), null);
            BoxCollider("Keep wall", V(r.MaxX, 2.7f, cz), V(0.64f, 5.4f, depth), null);
            // Front wall colliders stop at cx ± 1.3 to leave the doorway open; with r.MinX 0 and
            // cx 10, leftRun is 9.2, centred at 4.1, covering -0.5 to 8.7.
            float leftRun = cx - 1.3f - (r.MinX - 0.5f);
            float rightRun = r.MaxX + 0.5f - (cx + 1.3f);
            BoxCollider("Keep wall", V(r.MinX - 0.5f + leftRun * 0.5f, 2.7f, r.MinZ), V(leftRun, 5.4f, 0.64f), null);
            BoxCollider("Keep wall", V(r.MaxX + 0.5f - rightRun * 0.5f, 2.7f, r.MinZ), V(rightRun, 5.4f, 0.64f), null);
            // Covers heights 3.3 to 5.4 above the gap, so the only opening left is below 3.3, just
            // over the 3.28-tall leaves.
            BoxCollider("Keep lintel", V(cx, 4.35f, r.MinZ), V(2.6f, 2.1000001f, 0.64f), null);

            // Each roof slab is one rafter long, centred halfway down its slope and tilted by the
            // pitch; with rise 3 and run 4 that is 36.87° and 5 long. The front slope needs the
            // negative angle because it rises toward +Z.
            float slope = Mathf.Atan2(rise, run) * Mathf.Rad2Deg;
            float rafter = Mathf.Sqrt(rise * rise + run * run);
            RotatedBoxCollider("Keep roof", V(cx, 5.4f + rise * 0.5f - 0.2f, cz - run * 0.5f), V(width, 0.3f, rafter), Quaternion.Euler(-slope, 0f, 0f), null);
            RotatedBoxCollider("Keep roof", V(cx, 5.4f + rise * 0.5f - 0.2f, cz + run * 0.5f), V(width, 0.3f, rafter), Quaternion.Euler(slope, 0f, 0f), null);

            Boards(V(r.MinX, 0f, r.MaxZ), V(r.MaxX, 0f, r.MaxZ), 0f, 5.4f);
            Boards(V(r.MinX, 0f, r.MinZ), V(r.MinX, 0f, r.MaxZ), 0f, 5.4f);
            Boards(V(r.MaxX, 0f, r.MinZ), V(r.MaxX, 0f, r.MaxZ), 0f, 5.4f);
            Boards(V(r.MinX, 0f, r.MinZ), V(cx - 1.3f - 0.22f, 0f, r.MinZ), 0f, 5.4f);
            Boards(V(cx + 1.3f + 0.22f, 0f, r.MinZ), V(r.MaxX, 0f, r.MinZ), 0f, 5.4f);
            Boards(V(cx - 1.3f - 0.22f, 0f, r.MinZ), V(cx + 1.3f + 0.22f, 0f, r.MinZ), StoneDoorSpring, 5.4f);

            // Door jambs, lintel, threshold and the two leaves.
            foreach (float side in new[] { -1f, 1f })
            {
                Timber(b, SiegeMat.Beam, V(cx + side * 1.43f, 0f, r.MinZ), V(cx + side * 1.43f, StoneDoorSpring, r.MinZ), 0.3f, 0.79999995f, Vector3.back, 1, null);
            }
            Timber(b, SiegeMat.Beam, V(cx - 1.3f - 0.55f, 3.48f, r.MinZ), V(cx + 1.3f + 0.55f, 3.48f, r.MinZ), 0.4f, 0.84f, Vector3.back, 2, SiegeMat.BeamEnd);
            Block(b, SiegeMat.Boards, V(cx - 1.3f, 0f, r.MinZ - 0.32f - 0.3f), V(cx + 1.3f, 0.05f, r.MinZ + 0.32f), false);
            // Leaves are 3.28 tall and hang 0.08 inside the wall's inner face at r.MinZ + 0.32.
            KeepDoorLeaves(cx, 1.3f, 3.28f, r.MinZ + 0.32f - 0.08f, 0.1f);
            foreach (float side in new[] { -1f, 1f })
            {
                Torch(b, flames, V(cx + side * 2.3f, 2.6f, r.MinZ - 0.32f), Vector3.back);
            }

            // Floor, rafters and ridge.
            Face(hall, SiegeMat.Planks, Vector3.up, V(inner.MinX, 0.03f, inner.MinZ), V(inner.MaxX, 0.03f, inner.MinZ), V(inner.MaxX, 0.03f, inner.MaxZ), V(inner.MinX, 0.03f, inner.MaxZ));
            // Rafters run from the eave lines at 5.26 up to 0.16 below the peak at cz, one pair
            // per step along the hall.
            for (float x = inner.MinX + ScaffoldHeight; x < inner.MaxX - 0.4f; x += StairGuardFootClear)
            {
                foreach (float side in new[] { -1f, 1f })
                {
                    float eaveZ = side < 0f ? r.MinZ - 0.32f : r.MaxZ + 0.32f;
                    Beam(hall, SiegeMat.Timber, V(x, 5.26f, eaveZ), V(x, 5.4f + rise - 0.16f, cz), 0.16f, 0.12f);
                }
            }
            float ridge = 5.4f + rise;
            // Ridge log set 0.35 below the peak so its 0.2-radius section sits under the thatch.
            Log(hall, SiegeMat.Timber, V(inner.MinX, ridge - 0.35f, cz), V(inner.MaxX, ridge - 0.35f, cz), 0.2f, 8, false, null);

            // Aisle posts carrying the purlins.
            float aisle = Mathf.Min(4.6f, depth * 0.26f);
            // Four post lines mirrored about cx, at 18.5% and 36.5% of the width.
            float[] postXs = { -width * 0.365f, -width * 0.185f, width * 0.185f, width * 0.365f };
            foreach (float side in new[] { -1f, 1f })
            {
                float z = cz + side * aisle;
                // Purlin height follows the roof line at the aisle, lowered 0.25; with rise 4, run
                // 7.32 and aisle 3.64 it is 5.4 + 4 × (1 - 3.64/7.32) - 0.25 ≈ 7.16.
                float plateY = RoofY(z) - 0.25f;
                Log(hall, SiegeMat.Timber, V(inner.MinX, plateY, z), V(inner.MaxX, plateY, z), 0.17f, 8, false, null);
                foreach (float px in postXs)
                {
                    Log(hall, SiegeMat.Timber, V(cx + px, 0f, z), V(cx + px, plateY, z), 0.2f, 8, false, null);
                    Frustum(hall, SiegeMat.Bark, V(cx + px, 0f, z), 0.26f, 0.21f, 0.35f, 8, false, false, 0f);
                    // Collider spans the post from floor to purlin.
                    BoxCollider("Keep post", V(cx + px, plateY * 0.5f, z), V(0.5f, plateY, 0.5f), null);
                }
            }
            foreach (float px in postXs)
            {
                // Tie beam at 4.4 linking each pair of posts across the hall.
                Beam(hall, SiegeMat.Timber, V(cx + px, 4.4f, cz - aisle), V(cx + px, 4.4f, cz + aisle), 0.2f, 0.24f);
            }

            // Hearth, dais and throne.
            float hearthHalf = Mathf.Min(3f, width * 0.11f);
            LongHearth(hall, flames, V(cx, 0f, cz), hearthHalf);
            HallLight(V(cx, StoneDoorHalf, cz), 12f, 1.6f);
            // The dais fills the back 2.6 of the interior.
            float daisFront = inner.MaxZ - 2.6f;
            float daisHalf = Mathf.Min(3.4f, width * 0.13f);
            // A step of 0.24 takes Dais's single-block branch with a timber nosing.
            Dais(hall, cx, daisHalf, daisFront, inner.MaxZ, 0.24f, SiegeMat.Planks);
            // Hide is not the default rug material, so Rug draws only the base face, without gold
            // edging.
            Rug(hall, V(cx - StoneDoorHalf, 0.255f, daisFront + 0.5f), V(cx + StoneDoorHalf, 0.255f, inner.MaxZ - 0.25f), SiegeMat.Hide);
            Throne(hall, cloth, V(cx, 0.24f, inner.MaxZ - 0.95f), true);
            Banner(cloth, V(cx, 5f, inner.MaxZ - 0.05f), 2.4f, 4f, Vector3.back);
            foreach (float side in new[] { -1f, 1f })
            {
                Brazier(hall, flames, V(cx + side * (daisHalf - 0.6f), 0.24f, daisFront + 0.95f));
            }
            HallLight(V(cx, 2.6f, daisFront + ScaffoldHeight), 8.5f, HallDado);

            // Long tables either side of the hearth.
            float tableStart = inner.MinX + StoneKeepWall;
            float tableEnd = cx - hearthHalf - 2f;
            foreach (float side in new[] { -1f, 1f })
            {
                Vector3 tableCentre = V(side < 0f ? (tableStart + tableEnd) * 0.5f : 2f * cx - (tableStart + tableEnd) * 0.5f, 0f, cz);
                // With inner.MinX 0.36, cx 10, hearthHalf 2.2 and StoneKeepWall s, the table
                // length is 5.44 - s.
                LongTable(hall, flames, tableCentre, tableEnd - tableStart, false, side < 0f ? 11 : 13);
                HangingLamp(hall, flames, tableCentre + V(0f, 3.3f, 0f), ridge - 0.5f);
                HallLight(tableCentre + V(0f, 2.9f, 0f), 7.5f, 0.95f);
            }

            // Shields along the front and back walls.
            for (float x = cx - 1.3f - 2.6f; x > inner.MinX + 1f; x -= 3.4f)
            {
                foreach (float side in new[] { -1f, 1f })
                {
                    // The flag alternates on the integer part of |x|; with cx 10 the first x is
                    // 6.1, which gives true at the front and false at the back.
                    WallShield(hall, V(cx + (x - cx) * side, 3f, inner.MinZ + 0.1f), Vector3.forward, (int)Mathf.Abs(x) % 2 == 0);
                    // Back-wall shields are skipped where the dais and throne stand.
                    if (Mathf.Abs(x - cx) > daisHalf + StoneKeepWall)
                    {
                        WallShield(hall, V(cx + (x - cx) * side, 3f, inner.MaxZ - 0.1f), Vector3.back, (int)Mathf.Abs(x) % 2 == 1);
                    }
                }
            }

            // Hides on the side walls and inner torches by the door.
            foreach (float side in new[] { -1f, 1f })
            {
                float wallX = side < 0f ? inner.MinX : inner.MaxX;
                // Puts hides at cz - 3, cz and cz + 3; the 3.1 bound keeps the last one despite
                // float accumulation.
                for (float z = cz - 3f; z <= cz + 3.1f; z += 3f)
                {
                    // Min and Max order the corners for either wall, so each hide is a 0.05-thick
                    // block on the inner face.
                    Block(hall, SiegeMat.Hide, V(Mathf.Min(wallX, wallX - side * 0.05f), StoneKeepWall, z - 0.6f), V(Mathf.Max(wallX, wallX - side * 0.05f), 3.2f, z + 0.6f), false);
                }
                Torch(hall, flames, V(cx + side * 2.3f, 2.5f, inner.MinZ), Vector3.forward);
            }

            // Standing posts for characters with facing vectors: throne, nobles around dais,
            // hearth and tables, steward, and four guards at the door and dais.
            Post(TownPostKind.Throne, V(cx, 0f, inner.MaxZ - 1.95f), Vector3.back);
            Post(TownPostKind.Noble, V(cx - 2.3f, 0f, daisFront - 1f), V(0.35f, 0f, -1f));
            Post(TownPostKind.Noble, V(cx - hearthHalf - 1.1f, 0f, cz - StoneDoorHalf), V(0.6f, 0f, 0.45f));
            Post(TownPostKind.Noble, V(cx + hearthHalf + 1.1f, 0f, cz + StoneDoorHalf), V(-0.6f, 0f, -0.45f));
            Post(TownPostKind.Noble, V((tableStart + tableEnd) * 0.5f, 0f, cz + 2.3f), V(0.2f, 0f, -1f));
            Post(TownPostKind.Noble, V(2f * cx - (tableStart + tableEnd) * 0.5f, 0f, cz - 2.3f), V(-0.2f, 0f, 1f));
            Post(TownPostKind.Steward, V(cx + 2.3f, 0f, daisFront - 1f), V(-0.35f, 0f, -1f));
            foreach (float side in new[] { -1f, 1f })
            {
                Post(TownPostKind.KeepGuard, V(cx + side * 2.1999998f, 0f, inner.MinZ + 0.9f), V(-side * 0.6f, 0f, 1f));
                Post(TownPostKind.KeepGuard, V(cx + side * (daisHalf + 0.6f), 0f, daisFront - 0.25f), Vector3.back);
            }
        }

        // The two panelled leaves of the keep gate. Each leaf transform sits at
        // its hanging edge, so a rotation about Y swings it on the jamb.
        void KeepDoorLeaves(float cx, float hw, float height, float z, float thick)
        {
            foreach (float side in new[] { -1f, 1f })
            {
                // Each leaf is its own child object, so it can be rotated separately from the
                // static batches.
                GameObject leaf = Child(side < 0f ? "Keep door left" : "Keep door right", Root.transform);
                // Origin at the hinge, cx ± hw, the outer edge of the doorway.
                leaf.transform.localPosition = V(cx + side * hw, 0f, z);
                Batch batch = new Batch();
                // The leaf spans from 0.02 off the hinge toward the centre line; for the left leaf
                // with hw 1.3 this is 0.02 to 1.3, and Min/Max keep the corners ordered for both
                // sides.
                float minX = Mathf.Min(-side * 0.02f, -side * hw);
                float maxX = Mathf.Max(-side * 0.02f, -side * hw);
                Block(batch, SiegeMat.DoorWood, V(minX, 0.02f, -thick * 0.5f), V(maxX, height, thick * 0.5f), false);
                // Three iron straps near the foot, at mid-height and near the top, inset 0.04 and
                // standing 0.025 proud of both faces.
                foreach (float bandY in new[] { 0.55f, height * 0.5f, height - 0.55f })
                {
                    Block(batch, SiegeMat.Iron, V(minX + 0.04f, bandY - 0.06f, -thick * 0.5f - 0.025f), V(maxX - 0.04f, bandY + 0.06f, thick * 0.5f + 0.025f), false);
                }
                // Ring handle 0.28 from the meeting edge, at 46% of the height.
                float ringX = -side * (hw - 0.28f);
                Box(batch, SiegeMat.Iron, V(ringX, height * 0.46f, 0f), V(0.16f, 0.16f, thick + 0.12f), false);
                Emit("Keep door leaf", batch, leaf.transform, true, false);
                // The collider is in leaf-local space, so it follows the leaf as it swings.
                UnityEngine.BoxCollider collider = leaf.AddComponent<UnityEngine.BoxCollider>();
                collider.center = V((minX + maxX) * 0.5f, height * 0.5f, 0f);
                collider.size = V(maxX - minX, height, thick + 0.06f);
                if (side < 0f)
                {
                    // Kept so the leaves can be rotated later; the left and right fields are each
                    // written once per call.
                    _keepDoorLeft = leaf.transform;
                }
                else
                {
                    _keepDoorRight = leaf.transform;
                }
            }
        }

        // A half-round timber fanlight with iron spokes.
        static void Fanlight(Batch b, Vector3 centre, float radius)
        {
            // Ten wedges cover angles 0 to π, the upper half circle, each drawn as front and back
            // faces 0.08 apart.
            for (int i = 0; i < 10; i++)
            {
                float a0 = Mathf.PI * i / 10f;
                float a1 = Mathf.PI * (i + 1) / 10f;
                Vector3 p0 = centre + V(Mathf.Cos(a0) * radius, Mathf.Sin(a0) * radius, 0f);
                Vector3 p1 = centre + V(Mathf.Cos(a1) * radius, Mathf.Sin(a1) * radius, 0f);
                Face(b, SiegeMat.DoorWood, Vector3.back, centre + V(0f, 0f, -0.04f), p0 + V(0f, 0f, -0.04f), p1 + V(0f, 0f, -0.04f), null);
                Face(b, SiegeMat.DoorWood, Vector3.forward, centre + V(0f, 0f, 0.04f), p0 + V(0f, 0f, 0.04f), p1 + V(0f, 0f, 0.04f), null);
            }
            // Three spokes at 45°, 90° and 135°, each doubled at ±0.06 in depth.
            for (int i = 1; i < 4; i++)
            {
                float angle = Mathf.PI * i / 4f;
                foreach (float offset in new[] { -0.06f, 0.06f })
                {
                    Beam(b, SiegeMat.Iron, centre + V(0f, 0f, offset), centre + V(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, offset), 0.05f, 0.02f);
                }
            }
        }

        /// <summary>
        /// Stone column with a 0.92-square, 0.36-tall plinth, a tapering shaft up to ceiling - 0.9
        /// and a capital block ending 0.52 below the ceiling. The collider covers the full height.
        /// </summary>
        void Pillar(Batch b, Vector3 foot, float ceiling)
        {
            Block(b, SiegeMat.StoneLight, foot + V(-0.46f, 0f, -0.46f), foot + V(0.46f, 0.36f, 0.46f), false);
            Frustum(b, SiegeMat.StoneLight, foot + V(0f, 0.36f, 0f), 0.31f, 0.27f, ceiling - 0.36f - 0.9f, 12, false, false, 0f);
            Block(b, SiegeMat.StoneLight, foot + V(-0.4f, ceiling - 0.9f, -0.4f), foot + V(0.4f, ceiling - 0.52f, 0.4f), false);
            BoxCollider("Keep pillar", foot + V(0f, ceiling * 0.5f, 0f), V(ScaffoldHeight, ceiling, ScaffoldHeight), null);
        }

        // A floor covering; a proper rug gets gold edging down both sides.
        static void Rug(Batch b, Vector3 min, Vector3 max, SiegeMat m = SiegeMat.Rug)
        {
            Face(b, m, Vector3.up, V(min.x, min.y, min.z), V(max.x, min.y, min.z), V(max.x, min.y, max.z), V(min.x, min.y, max.z));
            if (m != SiegeMat.Rug)
            {
                return;
            }
            // Edging is lifted 0.004 above the rug and runs 0.12 wide along the full z length of
            // both x edges.
            float y = min.y + 0.004f;
            Face(b, SiegeMat.Gold, Vector3.up, V(min.x, y, min.z), V(min.x + 0.12f, y, min.z), V(min.x + 0.12f, y, max.z), V(min.x, y, max.z));
            Face(b, SiegeMat.Gold, Vector3.up, V(max.x - 0.12f, y, min.z), V(max.x, y, min.z), V(max.x, y, max.z), V(max.x - 0.12f, y, max.z));
        }

        void Dais(Batch b, float cx, float half, float front, float back, float step, SiegeMat m = SiegeMat.StoneLight)
        {
            // A step below 0.24 gives two tiers: the lower block to the step height, and an upper
            // block inset 0.45 at the sides and front up to 0.24. Otherwise the top is 0.24
            // whatever the step.
            if (step < 0.24f)
            {
                Block(b, m, V(cx - half, 0f, front), V(cx + half, step, back), false);
                Block(b, m, V(cx - half + 0.45f, step, front + 0.45f), V(cx + half - 0.45f, 0.24f, back), false);
            }
            else
            {
                Block(b, m, V(cx - half, 0f, front), V(cx + half, 0.24f, back), false);
                Block(b, SiegeMat.Timber, V(cx - half - 0.05f, 0.16f, front - 0.05f), V(cx + half + 0.05f, 0.25f, front + 0.1f), false);
            }
            // The ramp collider rises 0.24 over 1.1, from 0.35 in front of the dais edge to 0.75
            // behind it; 0.0576 is 0.24², so the length is √1.2676 ≈ 1.126 and the tilt is about
            // 12.3°.
            float rampStart = front - 0.35f;
            float rampEnd = front + 0.75f;
            float rampLength = Mathf.Sqrt((rampEnd - rampStart) * (rampEnd - rampStart) + 0.0576f);
            Quaternion tilt = Quaternion.Euler(-(Mathf.Atan2(0.24f, rampEnd - rampStart) * Mathf.Rad2Deg), 0f, 0f);
            // Lowered by 0.05 along the tilted up axis, half the 0.1 thickness, so the slab's top
            // surface lies on the ramp line.
            RotatedBoxCollider("Keep dais ramp", V(cx, 0.12f, (rampStart + rampEnd) * 0.5f) - tilt * Vector3.up * 0.05f, V(half * 2f, 0.1f, rampLength), tilt, null);
            // The flat collider covers from the ramp's top to the back, ignoring the step height
            // and the tier inset.
            BoxCollider("Keep dais", V(cx, 0.12f, (rampEnd + back) * 0.5f), V(half * 2f, 0.24f, back - rampEnd), null);
        }

        void Throne(Batch b, Batch cloth, Vector3 foot, bool northern)
        {
            float x = foot.x;
            float y = foot.y;
            float z = foot.z;
            // Seat box, tall back panel, then one arm block per side; northern adds hide covers
            // and tall timber posts with finials, otherwise cloth padding and gold knobs.
            Block(b, SiegeMat.Timber, V(x - 0.48f, y, z - 0.32f), V(x + 0.48f, y + 0.48f, z + 0.32f), false);
            Block(b, SiegeMat.Timber, V(x - 0.56f, y + 0.48f, z + 0.2f), V(x + 0.56f, y + 2.25f, z + 0.36f), false);
            foreach (float side in new[] { -1f, 1f })
            {
                Block(b, SiegeMat.Timber, V(Mathf.Min(x + side * 0.43f, x + side * 0.58f), y + 0.48f, z - 0.3f), V(Mathf.Max(x + side * 0.43f, x + side * 0.58f), y + 0.84f, z + 0.22f), false);
            }
            if (!northern)
            {
                Block(cloth, SiegeMat.Cloth, V(x - 0.4f, y + 0.48f, z - 0.27f), V(x + 0.4f, y + 0.58f, z + 0.2f), false);
                Face(cloth, SiegeMat.Cloth, Vector3.back, V(x - 0.4f, y + 0.66f, z + 0.195f), V(x + 0.4f, y + 0.66f, z + 0.195f), V(x + 0.4f, y + 1.92f, z + 0.195f), V(x - 0.4f, y + 1.92f, z + 0.195f));
                foreach (float side in new[] { -1f, 1f })
                {
                    Frustum(b, SiegeMat.Gold, V(x + side * 0.5f, y + 2.25f, z + 0.28f), 0.07f, 0.02f, 0.32f, 8, false, false, 0f);
                    Frustum(b, SiegeMat.Gold, V(x + side * 0.5f, y + 0.84f, z - 0.26f), 0.05f, 0.02f, 0.16f, 8, false, false, 0f);
                }
                Disc(b, SiegeMat.Gold, SiegeMat.Gold, V(x, y + 2.05f, z + 0.17f), Vector3.back, 0.2f, 10);
            }
            else
            {
                Block(b, SiegeMat.Hide, V(x - 0.5f, y + 0.48f, z - 0.36f), V(x + 0.5f, y + 0.55f, z + 0.2f), false);
                Block(b, SiegeMat.Hide, V(x - 0.44f, y + 0.55f, z + 0.14f), V(x + 0.44f, y + 1.75f, z + 0.2f), false);
                foreach (float side in new[] { -1f, 1f })
                {
                    Log(b, SiegeMat.Timber, V(x + side * 0.58f, y, z + 0.28f), V(x + side * 0.58f, y + 2.7f, z + 0.28f), 0.09f, 7, true, null);
                    Frustum(b, SiegeMat.Timber, V(x + side * 0.58f, y + 2.7f, z + 0.28f), 0.13f, 0.02f, 0.3f, 7, false, false, 0f);
                }
            }
            BoxCollider("Keep throne", V(x, y + 1.15f, z + 0.02f), V(1.2f, 2.3f, 0.75f), null);
        }

        // An iron tripod brazier with a cluster of flames in its bowl.
        void Brazier(Batch b, Batch flames, Vector3 foot)
        {
            // Three legs at 120° spacing, leaning in from radius 0.34 at the floor to 0.2 at 0.86.
            for (int i = 0; i < 3; i++)
            {
                float angle = i * Mathf.PI * 2f / 3f;
                Beam(b, SiegeMat.Iron, foot + V(Mathf.Cos(angle) * 0.34f, 0f, Mathf.Sin(angle) * 0.34f), foot + V(Mathf.Cos(angle) * 0.2f, 0.86f, Mathf.Sin(angle) * 0.2f), 0.05f, 0.05f);
            }
            // Bowl widens from 0.2 to 0.42; a dark disc at 1.06 fills its top, and the flames sit
            // on it.
            Frustum(b, SiegeMat.Iron, foot + V(0f, ScaffoldHeight, 0f), 0.2f, 0.42f, 0.3f, 12, false, true, 0f);
            Frustum(b, SiegeMat.Shadow, foot + V(0f, 1.06f, 0f), 0.38f, 0.36f, 0.03f, 12, true, false, 0f);
            for (int i = 0; i < 5; i++)
            {
                // The first flame is central and taller; the others sit at 0.17 radius with
                // 1.9-radian steps, so they spread unevenly.
                float angle = i * 1.9f;
                Vector3 seat = foot + V(i == 0 ? 0f : Mathf.Cos(angle) * 0.17f, 1.08f, i == 0 ? 0f : Mathf.Sin(angle) * 0.17f);
                Flame(flames, seat, i == 0 ? 0.55f : 0.34f, i == 0 ? 0.17f : 0.12f);
            }
            BoxCollider("Keep brazier", foot + V(0f, 0.6f, 0f), V(ScaffoldHeight, 1.2f, ScaffoldHeight), null);
        }

        // A wall bracket holding a burning torch.
        static void Torch(Batch b, Batch flames, Vector3 wall, Vector3 outward)
        {
            Vector3 dir = outward.normalized;
            // Horizontal arm plus a brace from 0.28 below the wall point up to near the arm's end.
            Beam(b, SiegeMat.Iron, wall, wall + dir * 0.3f, 0.05f, 0.05f);
            Beam(b, SiegeMat.Iron, wall + V(0f, -0.28f, 0f), wall + dir * 0.28f, 0.035f, 0.035f);
            Vector3 butt = wall + dir * 0.3f + V(0f, -0.16f, 0f);
            // The torch shaft leans 0.07 outward over its 0.55 length; a dark collar sits just
            // under the head, where the flame starts.
            Vector3 head = butt + V(0f, 0.55f, 0f) + dir * 0.07f;
            Log(b, SiegeMat.Timber, butt, head, 0.04f, 6, true, null);
            Frustum(b, SiegeMat.Shadow, head - V(0f, 0.12f, 0f), 0.065f, 0.075f, 0.12f, 6, true, false, 0f);
            Flame(flames, head, 0.34f, 0.1f);
        }

        // Three crossed, double-sided sheets of the shared flame outline.
        static void Flame(Batch b, Vector3 bottom, float height, float width)
        {
            // Hub at 36% of the height; each outline edge is fanned to it as a triangle.
            Vector3 hub = bottom + Vector3.up * height * 0.36f;
            for (int i = 0; i < 3; i++)
            {
                // Sheets at 0°, 60° and 120°; outline x scales across the sheet by width, y up by
                // height.
                float angle = i * Mathf.PI / 3f;
                Vector3 across = V(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * width;
                for (int k = 0; k < FlameOutline.Length; k++)
                {
                    Vector2 from = FlameOutline[k];
                    Vector2 to = FlameOutline[(k + 1) % FlameOutline.Length];
                    Vector3 p0 = bottom + across * from.x + Vector3.up * height * from.y;
                    Vector3 p1 = bottom + across * to.x + Vector3.up * height * to.y;
                    b.Tri(SiegeMat.Flame, hub, p0, p1);
                    // The reversed winding makes each sheet visible from both sides, giving 6 ×
                    // FlameOutline.Length triangles per flame.
                    b.Tri(SiegeMat.Flame, hub, p1, p0);
                }
            }
        }

        // A warm point light in the hall, registered with its base intensity.
        void HallLight(Vector3 local, float range, float intensity)
        {
            GameObject holder = Child("Keep light", Root.transform);
            holder.transform.localPosition = local;
            Light light = holder.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = HallLightColour;
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            // Both lists grow together, so a light's index matches its base intensity.
            KeepLights.Add(light);
            KeepLightBase.Add(intensity);
        }
    }
}
