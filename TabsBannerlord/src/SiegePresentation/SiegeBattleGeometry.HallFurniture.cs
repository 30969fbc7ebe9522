/*
 * Builds a timber keep hall inside a given rectangle, with the exterior walls, thatched roof,
 * door, interior framing, furnishings, lights, colliders and character posts. TimberKeepHall is
 * the driver. It first publishes the keep layout fields (hall rectangle, entrance, door front,
 * door half-width) and a navigation door rectangle. It then writes exterior geometry into batch b,
 * interior geometry into hall, and fire into flames. The helpers below add mesh pieces to batches,
 * create child GameObjects under Root for the door leaves and point lights, add BoxColliders, and
 * place Post markers that fix where and which way characters stand.
 */
using System;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        /// <summary>
        /// The front of the hall is the MinZ side, where the door sits. Walls run from the ground
        /// up to the eave height roof, and the ridge reaches height + StoneDoorHalf above the
        /// centre line cz.
        /// </summary>
        private void TimberKeepHall(Batch b, Batch hall, Batch cloth, Batch flames,
            SiegeRect r, float height)
        {
            // doorSpring is the top of the door opening: jambs stop there and the board panel
            // above the door starts there. roof is the eave height used by the walls and their
            // colliders.
            const float doorSpring = 3.6f,
                doorHalf = 1.3f,
                stoneThickness = 0.64f,
                roof = 5.4f;
            // rise is the ridge height above the eaves, so the apex roof + rise equals height +
            // StoneDoorHalf, the same apex the gable triangles use below.
            float cx = r.CenterX,
                cz = r.CenterZ,
                length = r.MaxX - r.MinX,
                span = r.MaxZ - r.MinZ,
                rise = height - roof + StoneDoorHalf;
            // Half the roof width, reaching 0.32 past each long wall, the same overhang the gable
            // triangles use. For a span of 10, run is 5.32, and rafter is the length of one slope.
            float run = span * 0.5f + 0.32f;
            float rafter = Mathf.Sqrt(rise * rise + run * run);
            // Underside roof height at depth at: roof + rise at cz, falling linearly to roof at cz
            // ± run. With run 5.32, a point 2.66 from cz gives roof + rise/2.
            float RoofY(float at) => roof + rise * (1f - Mathf.Abs(at - cz) / run);

            // Two quads with opposite normals cover the same strip from y0 to y1, so each board
            // wall can be seen from inside and outside. s is the horizontal normal to the
            // a→endpoint line.
            void Boards(Vector3 a, Vector3 endpoint, float y0, float y1)
            {
                Vector3 s = Vector3.Cross(Vector3.up, endpoint - a).normalized;
                Face(b, SiegeMat.DoorWood, s, a + V(0f, y0, 0f), endpoint + V(0f, y0, 0f),
                    endpoint + V(0f, y1, 0f), a + V(0f, y1, 0f));
                Face(b, SiegeMat.DoorWood, -s, a + V(0f, y0, 0f), endpoint + V(0f, y0, 0f),
                    endpoint + V(0f, y1, 0f), a + V(0f, y1, 0f));
            }

            // Roof slope as height per unit of run, handed to LogWalls.
            float pitch = rise / run;
            // Interior footprint, inset 0.36 from the outer rectangle. The floor, dais, rafters
            // and furniture are laid out against it.
            var hallRect = new SiegeRect(r.MinX + 0.36f, r.MaxX - 0.36f,
                r.MinZ + 0.36f, r.MaxZ - 0.36f);
            // Layout state read elsewhere: the entrance point is 2.6 inside the hall's front edge,
            // and the door front is 2.4 outside the front wall.
            KeepHallRect = hallRect;
            KeepEntrance = V(cx, 0f, hallRect.MinZ + 2.6f);
            KeepDoorFront = V(cx, 0f, r.MinZ - 2.4f);
            KeepOuterRect = r;
            KeepDoorHalf = doorHalf;
            // The navigation door covers the door width plus StoneDoorHalf on each side, and runs
            // 2.5 either side of the front wall.
            _navDoors.Add(new SiegeRect(cx - doorHalf - StoneDoorHalf, cx + doorHalf + StoneDoorHalf,
                r.MinZ - 2.5f, r.MinZ + 2.5f));
            LogWalls(b, r, roof, 0.32f, 0.5f, 0.2f, true, pitch, 1.52f, doorSpring, false, SiegeMat.Beam, SiegeMat.BeamEnd, SiegeMat.Beam);
            float ridge = 0.88f * rise / run;
            // The roof origin sits on the wall tops at the hall centre, with board gables at both
            // X ends and a fixed town seed for variation.
            RoofOn(b, new RoofSpec
            {
                Cover = RoofCover.Thatch,
                HalfSpan = run,
                Length = length,
                Rise = rise,
                Eaves = 0.88f,
                EndsMin = StoneDoorHalf,
                EndsMax = StoneDoorHalf,
                Gable = SiegeMat.Boards,
                WindowRing = SiegeMat.Beam,
                GableMin = true,
                GableMax = true
            }, V(cx, roof, cz), true, TownSeed(321));
            // Declared up front and assigned further down.
            float sillY, eaveShort, eaveTall, lean, gableOffset;
            // -1 is the MinX gable end and +1 is the MaxX end.
            foreach (float gableEnd in new[] { -1f, 1f })
            {
                float open = gableEnd < 0f ? r.MinX : r.MaxX;
                // Triangular board infill from the two eave corners up to the apex, set 0.03
                // inside the end wall and facing inward.
                Face(hall, SiegeMat.Boards, V(-gableEnd, 0f, 0f), V(open - gableEnd * 0.03f, roof, r.MinZ - 0.32f),
                    V(open - gableEnd * 0.03f, roof, r.MaxZ + 0.32f), V(open - gableEnd * 0.03f, height + StoneDoorHalf, cz));
                // Anchor just beyond the gable end, above the apex. The two timbers run from low
                // at opposite sides and cross above it.
                Vector3 t = V(gableEnd < 0f ? r.MinX - StoneDoorHalf : r.MaxX + StoneDoorHalf, height + StoneKeepWall, cz);
                Timber(b, SiegeMat.Beam, t + V(0f, -2.6f, -2.4f), t + V(0f, 1.1f, 1.1f), 0.38f, 0.28f, V(gableEnd, 0f, 0f), 2, SiegeMat.BeamEnd);
                Timber(b, SiegeMat.Beam, t + V(0f, -2.6f, 2.4f), t + V(0f, 1.1f, -1.1f), 0.38f, 0.28f, V(gableEnd, 0f, 0f), 2, SiegeMat.BeamEnd);
            }

            sillY = 5.1f - ridge * 0.13f / 0.88f;
            Banner(b, V(cx + 4f, sillY, r.MinZ - 0.45f), StairGuardFootClear, doorSpring, Vector3.back);
            Banner(b, V(cx - 4f, sillY, r.MinZ - 0.45f), StairGuardFootClear, doorSpring, Vector3.back);
            // Back and side wall colliders fill the eave height; the back one is 1 longer so it
            // reaches 0.5 past each corner.
            BoxCollider("Keep wall", V(cx, roof / 2f, r.MaxZ), V(length + 1f, roof, stoneThickness));
            BoxCollider("Keep wall", V(r.MinX, roof / 2f, cz), V(stoneThickness, roof, span));
            BoxCollider("Keep wall", V(r.MaxX, roof / 2f, cz), V(stoneThickness, roof, span));
            // The front wall collider is split around the door opening cx ± doorHalf. With MinX 0,
            // cx 10 and doorHalf 1.3, eaveShort is 9.2, centred at 4.1, covering −0.5 to 8.7.
            eaveShort = cx - doorHalf - (r.MinX - 0.5f);
            eaveTall = r.MaxX + 0.5f - (cx + doorHalf);
            BoxCollider("Keep wall", V(r.MinX - 0.5f + eaveShort * 0.5f, roof / 2f, r.MinZ),
                V(eaveShort, roof, stoneThickness));
            BoxCollider("Keep wall", V(r.MaxX + 0.5f - eaveTall * 0.5f, roof / 2f, r.MinZ),
                V(eaveTall, roof, stoneThickness));
            // Blocks the wall above the opening: centred at doorSpring + 0.75 with height 2.1, it
            // spans doorSpring − 0.3 to doorSpring + 1.8.
            BoxCollider("Keep lintel", V(cx, doorSpring + 0.75f, r.MinZ), V(doorHalf * 2f, 2.1f, stoneThickness));
            // Roof slope angle in degrees. Each slab below is a rafter long, centred halfway up
            // its slope and lowered by 0.2. The front slab uses −lean so its +Z edge rises toward
            // the ridge, and the back slab mirrors it.
            lean = Mathf.Atan2(rise, run) * Mathf.Rad2Deg;
            RotatedBoxCollider("Keep roof", V(cx, roof + rise * 0.5f - 0.2f, cz - run * 0.5f),
                V(length, 0.3f, rafter), Quaternion.Euler(-lean, 0f, 0f));
            RotatedBoxCollider("Keep roof", V(cx, roof + rise * 0.5f - 0.2f, cz + run * 0.5f),
                V(length, 0.3f, rafter), Quaternion.Euler(lean, 0f, 0f));
            // The board door gap is widened by 0.22 on each side of the opening, leaving room for
            // the jamb timbers at doorHalf + 0.13.
            gableOffset = 0.22f;
            // Back wall, both side walls, the two front sections beside the door, then the panel
            // above the door from doorSpring up to the eaves.
            Boards(V(r.MinX, 0f, r.MaxZ), V(r.MaxX, 0f, r.MaxZ), 0f, roof);
            Boards(V(r.MinX, 0f, r.MinZ), V(r.MinX, 0f, r.MaxZ), 0f, roof);
            Boards(V(r.MaxX, 0f, r.MinZ), V(r.MaxX, 0f, r.MaxZ), 0f, roof);
            Boards(V(r.MinX, 0f, r.MinZ), V(cx - doorHalf - gableOffset, 0f, r.MinZ), 0f, roof);
            Boards(V(cx + doorHalf + gableOffset, 0f, r.MinZ), V(r.MaxX, 0f, r.MinZ), 0f, roof);
            Boards(V(cx - doorHalf - gableOffset, 0f, r.MinZ), V(cx + doorHalf + gableOffset, 0f, r.MinZ), doorSpring, roof);
            // Jamb posts from the ground to doorSpring, with a lintel just below doorSpring that
            // overhangs by ArchRing on each side.
            foreach (float jamb in new[] { -1f, 1f })
                Timber(b, SiegeMat.Beam, V(cx + jamb * (doorHalf + 0.13f), 0f, r.MinZ), V(cx + jamb * (doorHalf + 0.13f), doorSpring, r.MinZ), 0.3f, 0.8f, Vector3.back, 1);
            Timber(b, SiegeMat.Beam, V(cx - doorHalf - ArchRing, doorSpring - 0.12f, r.MinZ),
                V(cx + doorHalf + ArchRing, doorSpring - 0.12f, r.MinZ), 0.4f, 0.84f, Vector3.back, 2, SiegeMat.BeamEnd);
            // Threshold runs through the wall depth, from 0.62 outside the front face to 0.32
            // inside it.
            Block(b, SiegeMat.Boards, V(cx - doorHalf, 0f, r.MinZ - 0.32f - 0.3f), V(cx + doorHalf, 0.05f, r.MinZ + 0.32f));
            // Leaves stop 0.32 below the lintel and sit just behind the wall's inner face, 0.1
            // thick.
            KeepDoorLeaves(cx, doorHalf, doorSpring - 0.32f, r.MinZ + 0.32f - 0.08f, 0.1f);
            foreach (float jamb in new[] { -1f, 1f })
                Torch(b, flames, V(cx + jamb * 2.3f, 2.6f, r.MinZ - 0.32f), Vector3.back);
            // Plank floor raised 0.03 over the hall footprint.
            Face(hall, SiegeMat.Planks, Vector3.up, V(hallRect.MinX, 0.03f, hallRect.MinZ),
                V(hallRect.MaxX, 0.03f, hallRect.MinZ), V(hallRect.MaxX, 0.03f, hallRect.MaxZ),
                V(hallRect.MinX, 0.03f, hallRect.MaxZ));
            // Rafter pairs every 2.2 along X, each running from an eave edge up to the ridge line.
            // For hallRect X 0.36–19.64 the pairs sit at 1.16, 3.36 … 18.76, nine in all.
            for (float x = hallRect.MinX + 0.8f; x < hallRect.MaxX - 0.4f; x += 2.2f)
                foreach (float side in new[] { -1f, 1f })
                {
                    float edge = side < 0f ? r.MinZ - 0.32f : r.MaxZ + 0.32f;
                    Beam(hall, SiegeMat.Timber, V(x, roof - 0.14f, edge), V(x, roof + rise - 0.16f, cz), 0.16f, 0.12f);
                }

            // Ridge log hung 0.35 below the apex.
            const float ceilingLift = 0.35f;
            float apexY = roof + rise;
            Log(hall, SiegeMat.Timber, V(hallRect.MinX, apexY - ceilingLift, cz),
                V(hallRect.MaxX, apexY - ceilingLift, cz), 0.2f);
            // Two rows of aisle posts sit bayOffset either side of cz, capped at 4.6; a span of 12
            // gives 3.12.
            float bayOffset = Mathf.Min(4.6f, span * 0.26f);
            // Four symmetric post positions along X, with none at the middle where the hearth
            // goes.
            var bayX = new[] { -length * 0.365f, -length * 0.185f, length * 0.185f, length * 0.365f };
            foreach (float side in new[] { -1f, 1f })
            {
                // Posts and wall plates stop 0.25 under the roof slope at their row's depth, taken
                // from RoofY.
                float bayZ = cz + side * bayOffset,
                    ceilY = RoofY(bayZ) - 0.25f;
                Log(hall, SiegeMat.Timber, V(hallRect.MinX, ceilY, bayZ), V(hallRect.MaxX, ceilY, bayZ), 0.17f);
                foreach (float leanX in bayX)
                {
                    // Each post gets a bark foot and a collider of its full height.
                    Log(hall, SiegeMat.Timber, V(cx + leanX, 0f, bayZ), V(cx + leanX, ceilY, bayZ), 0.2f);
                    Frustum(hall, SiegeMat.Bark, V(cx + leanX, 0f, bayZ), 0.26f, 0.21f, 0.35f, 8);
                    BoxCollider("Keep post", V(cx + leanX, ceilY / 2f, bayZ), V(0.5f, ceilY, 0.5f));
                }
            }

            // Tie beams at 4.4 join the two post rows across the hall.
            foreach (float leanX in bayX)
                Beam(hall, SiegeMat.Timber, V(cx + leanX, 4.4f, cz - bayOffset), V(cx + leanX, 4.4f, cz + bayOffset), 0.2f, 0.24f);
            // Hearth half-length, dais front line (2.6 in from the back) and dais half-width, each
            // capped. A length of 20 gives pitInside 2.2 and dais 2.6.
            float pitInside = Mathf.Min(3f, length * 0.11f),
                front = hallRect.MaxZ - 2.6f,
                dais = Mathf.Min(3.4f, length * 0.13f);
            LongHearth(hall, flames, V(cx, 0f, cz), pitInside);
            HallLight(V(cx, StoneDoorHalf, cz), 12f, 1.6f);
            // Step 0.24 takes Dais's single-block branch with the timber edge trim.
            Dais(hall, cx, dais, front, hallRect.MaxZ, 0.24f, SiegeMat.Planks);
            // The rug lies at 0.255 on top of the dais, so Rug picks its raised height; Hide makes
            // it a pelt.
            Rug(hall, V(cx - StoneDoorHalf, 0.255f, front + 0.5f),
                V(cx + StoneDoorHalf, 0.255f, hallRect.MaxZ - 0.25f), SiegeMat.Hide);
            // Throne sits on the dais top, 0.95 from the back of the hall.
            Throne(hall, cloth, V(cx, 0.24f, hallRect.MaxZ - 0.95f), true);
            Banner(cloth, V(cx, 5f, hallRect.MaxZ - 0.05f), 2.4f, 4f, Vector3.back);
            foreach (float side in new[] { -1f, 1f })
                Brazier(hall, flames, V(cx + side * (dais - 0.6f), 0.24f, front + 0.95f));
            HallLight(V(cx, 2.6f, front + 0.8f), 8.5f, HallDado);
            // The tables fill the space between the hearth (with 2 clearance) and the side walls
            // inset by StoneKeepWall. midA is the left table's centre and midB mirrors it across
            // cx; cx 10 and midA 3 give midB 17.
            float gap = pitInside + 2f,
                wallInset = hallRect.MinX + StoneKeepWall,
                innerGuest = cx - gap,
                midA = (wallInset + innerGuest) * 0.5f,
                midB = 2f * cx - midA;
            foreach (float side in new[] { -1f, 1f })
            {
                Vector3 t = V(side < 0f ? midA : midB, 0f, cz);
                // Tables run along X, and each side gets its own seed so the table dressing
                // differs.
                LongTable(hall, flames, t, innerGuest - wallInset, false, side < 0f ? 11 : 13);
                // Lamp 3.3 above the table, hung from 0.5 below the apex.
                HangingLamp(hall, flames, t + V(0f, 3.3f, 0f), apexY - 0.5f);
                HallLight(t + V(0f, 2.9f, 0f), 7.5f, 0.95f);
            }

            // Shield columns start 2.6 beyond the door edge and step 3.4 toward MinX, each
            // mirrored across cx. With cx 10 and doorHalf 1.3, the columns are 6.1 and 2.7, giving
            // x 6.1, 13.9, 2.7 and 17.3.
            for (float column = cx - doorHalf - 2.6f; column > hallRect.MinX + 1f; column -= 3.4f)
                foreach (float mirror in new[] { -1f, 1f })
                {
                    // Shield style alternates with the parity of the truncated column; back-wall
                    // shields use the opposite parity.
                    TabsWallShield(_keepDecor, V(cx + (column - cx) * mirror, 3.0f, hallRect.MinZ + 0.1f), Vector3.forward,
                        (int)Mathf.Abs(column) % 2 == 0);
                    // Back-wall shields are skipped near the centre so they stay clear of the dais
                    // and throne.
                    if (Mathf.Abs(column - cx) > dais + StoneKeepWall)
                        TabsWallShield(_keepDecor, V(cx + (column - cx) * mirror, 3.0f, hallRect.MaxZ - 0.1f), Vector3.back,
                            (int)Mathf.Abs(column) % 2 == 1);
                }

            foreach (float side in new[] { -1f, 1f })
            {
                // Hides hang on each side wall at cz − 3, cz and cz + 3. The 3.1 bound keeps the
                // third despite float drift, and Min/Max keeps the block corners ordered for
                // either side.
                float gallery = side < 0f ? hallRect.MinX : hallRect.MaxX;
                for (float z = cz - 3f; z <= cz + 3.1f; z += 3f)
                    Block(hall, SiegeMat.Hide,
                        V(Mathf.Min(gallery, gallery - side * 0.05f), StoneKeepWall, z - 0.6f),
                        V(Mathf.Max(gallery, gallery - side * 0.05f), 3.2f, z + 0.6f));
                // Interior torches on the front wall face into the hall.
                Torch(hall, flames, V(cx + side * 2.3f, 2.5f, hallRect.MinZ),
                    Vector3.forward);
            }

            // Character stand points and facings: the throne seat is 1 in front of the throne,
            // nobles stand by the dais, hearth and tables, and the steward mirrors the left noble
            // at the dais.
            Post(TownPostKind.Throne, V(cx, 0f, hallRect.MaxZ - 1.95f), Vector3.back);
            Post(TownPostKind.Noble, V(cx - 2.3f, 0f, front - 1f), new Vector3(0.35f, 0f, -1f));
            Post(TownPostKind.Noble, V(cx - pitInside - 1.1f, 0f, cz - 1.5f), new Vector3(0.6f, 0f, 0.45f));
            Post(TownPostKind.Noble, V(cx + pitInside + 1.1f, 0f, cz + 1.5f), new Vector3(-0.6f, 0f, -0.45f));
            Post(TownPostKind.Noble, V(midA, 0f, cz + 2.3f), new Vector3(0.2f, 0f, -1f));
            Post(TownPostKind.Noble, V(midB, 0f, cz - 2.3f), new Vector3(-0.2f, 0f, 1f));
            Post(TownPostKind.Steward, V(cx + 2.3f, 0f, front - 1f), new Vector3(-0.35f, 0f, -1f));
            foreach (float jamb in new[] { -1f, 1f })
            {
                // Entrance guards angle toward the centre line; the dais guards flank it and face
                // the door.
                Post(TownPostKind.KeepGuard, V(cx + jamb * 2.2f, 0f, hallRect.MinZ + ArchDepth),
                    new Vector3(-jamb * 0.6f, 0f, 1f));
                Post(TownPostKind.KeepGuard, V(cx + jamb * (dais + 0.6f), 0f, front - 0.25f), Vector3.back);
            }
        }

        /// <summary>
        /// Each leaf is a child of Root with its origin on a jamb edge, at cx ± hw. Its mesh spans
        /// from that edge to 0.02 short of the centre, so turning the stored transform swings the
        /// leaf about its jamb.
        /// </summary>
        private void KeepDoorLeaves(float cx, float hw, float height, float z, float thick)
        {
            for (int sign = -1; sign <= 1; sign += 2)
            {
                var leaf = Child(sign < 0 ? "Keep door left" : "Keep door right", Root.transform);
                leaf.transform.localPosition = V(cx + sign * hw, 0f, z);
                var batch = new Batch();
                // The sign flips the span, so Min/Max orders it. For sign −1 and hw 1.3 the span
                // is 0.02 to 1.3.
                float leafMin = Mathf.Min(-sign * 0.02f, -sign * hw),
                    leafMax = Mathf.Max(-sign * 0.02f, -sign * hw);
                Block(batch, SiegeMat.DoorWood, V(leafMin, 0.02f, -thick * 0.5f),
                    V(leafMax, height, thick * 0.5f));
                // Three iron straps, at 0.55 from the bottom, mid-height and 0.55 from the top,
                // standing 0.025 proud of each face.
                foreach (float ribY in new[] { 0.55f, height * 0.5f, height - 0.55f })
                    Block(batch, SiegeMat.Iron,
                        V(leafMin + 0.04f, ribY - 0.06f, -thick * 0.5f - 0.025f),
                        V(leafMax - 0.04f, ribY + 0.06f, thick * 0.5f + 0.025f));
                // The handle sits 0.28 back from the meeting edge at the hall centre.
                float handleX = -sign * (hw - 0.28f);
                Box(batch, SiegeMat.Iron, V(handleX, height * 0.46f, 0f),
                    V(0.16f, 0.16f, thick + 0.12f));
                Emit("Keep door leaf", batch, leaf.transform, true, false);
                // The collider is on the leaf object itself, so it moves with the leaf. It is 0.06
                // thicker to cover the straps.
                var collider = leaf.AddComponent<BoxCollider>();
                collider.center = V((leafMin + leafMax) * 0.5f, height * 0.5f, 0f);
                collider.size = V(leafMax - leafMin, height, thick + 0.06f);
                if (sign < 0)
                    _keepDoorLeft = leaf.transform;
                else
                    _keepDoorRight = leaf.transform;
            }
        }

        /// <summary>
        /// Upright half-disc of ten wedges over 0 to π, with a face at each side 0.04 off centre,
        /// plus iron spokes at 45°, 90° and 135° on both faces.
        /// </summary>
        private static void Fanlight(Batch b, Vector3 centre, float radius)
        {
            const int sides = 10;
            for (int i = 0; i < sides; i++)
            {
                float a0 = Mathf.PI * i / sides, a1 = Mathf.PI * (i + 1) / sides;
                Vector3 p0 = centre + V(Mathf.Cos(a0) * radius, Mathf.Sin(a0) * radius, 0f),
                    p1 = centre + V(Mathf.Cos(a1) * radius, Mathf.Sin(a1) * radius, 0f);
                Face(b, SiegeMat.DoorWood, Vector3.back, centre + V(0f, 0f, -0.04f), p0 + V(0f, 0f, -0.04f), p1 + V(0f, 0f, -0.04f));
                Face(b, SiegeMat.DoorWood, Vector3.forward, centre + V(0f, 0f, 0.04f), p0 + V(0f, 0f, 0.04f), p1 + V(0f, 0f, 0.04f));
            }

            for (int i = 1; i < 4; i++)
            {
                float a = Mathf.PI * i / 4f;
                foreach (float off in new[] { -0.06f, 0.06f })
                    Beam(b, SiegeMat.Iron, centre + V(0f, 0f, off),
                        centre + V(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, off), 0.05f, 0.02f);
            }
        }

        /// <summary>
        /// Stone base 0.36 tall, tapered shaft up to ceiling − ArchDepth, and capital block. The
        /// collider covers the full height at 0.8 square.
        /// </summary>
        private void Pillar(Batch b, Vector3 foot, float ceiling)
        {
            Block(b, SiegeMat.StoneLight, foot + V(-0.46f, 0f, -0.46f), foot + V(0.46f, 0.36f, 0.46f));
            Frustum(b, SiegeMat.StoneLight, foot + V(0f, 0.36f, 0f), 0.31f, 0.27f,
                ceiling - 0.36f - ArchDepth, 12);
            Block(b, SiegeMat.StoneLight, foot + V(-0.4f, ceiling - ArchDepth, -0.4f),
                foot + V(0.4f, ceiling - 0.52f, 0.4f));
            BoxCollider("Keep pillar", foot + V(0f, ceiling / 2f, 0f), V(0.8f, ceiling, 0.8f));
        }

        private void Rug(Batch b, Vector3 min, Vector3 max, SiegeMat m = SiegeMat.Rug)
        {
            // A start below 0.1 counts as floor level; anything higher is treated as a raised
            // surface such as the dais.
            float height = min.y < 0.1f ? 0.048f : 0.242f;
            // Both kinds go to the keep decor; pelts use a fixed town seed.
            if (m == SiegeMat.Hide)
            {
                TabsPelt(_keepDecor, min.x, max.x, min.z, max.z, height, TownSeed(331));
                return;
            }

            TabsRug(_keepDecor, min.x, max.x, min.z, max.z, height);
        }

        private void Dais(Batch b, float cx, float half, float front, float back, float step,
            SiegeMat m = SiegeMat.StoneLight)
        {
            // A step lower than 0.24 makes two tiers, with the upper one inset 0.45. Otherwise
            // there is one 0.24 block with a timber nosing on the front edge.
            if (step < 0.24f)
            {
                Block(b, m, V(cx - half, 0f, front), V(cx + half, step, back));
                Block(b, m, V(cx - half + 0.45f, step, front + 0.45f), V(cx + half - 0.45f, 0.24f, back));
            }
            else
            {
                Block(b, m, V(cx - half, 0f, front), V(cx + half, 0.24f, back));
                Block(b, SiegeMat.Timber, V(cx - half - 0.05f, 0.16f, front - 0.05f),
                    V(cx + half + 0.05f, 0.25f, front + 0.1f));
            }
            // The ramp collider climbs 0.24 over 1.1, from 0.35 in front of the dais to 0.75 onto
            // it, so walkers can step up. That gives length ≈ 1.126 and pitch ≈ 12.3°.
            float start = front - 0.35f,
                end = front + 0.75f;
            float length = Mathf.Sqrt((end - start) * (end - start) + 0.24f * 0.24f),
                pitch = Mathf.Atan2(0.24f, (end - start)) * Mathf.Rad2Deg;
            var ramp = Quaternion.Euler(-pitch, 0f, 0f);
            // Shifting down by half the slab thickness along the tilted up axis puts the
            // collider's top surface on the incline.
            RotatedBoxCollider("Keep dais ramp", V(cx, 0.12f, (start + end) * 0.5f) - ramp * Vector3.up * 0.05f,
                V(half * 2f, 0.1f, length), ramp);
            // The flat top collider covers the rest of the dais, from the ramp's end to the back.
            BoxCollider("Keep dais", V(cx, 0.12f, (end + back) * 0.5f), V(half * 2f, 0.24f, back - end));
        }

        private void Throne(Batch b, Batch cloth, Vector3 foot, bool northern)
        {
            float x = foot.x,
                y = foot.y,
                z = foot.z;
            // The visual comes from TabsThrone; the collider is 1.2 × 2.3 × 0.75, standing on the
            // foot.
            TabsThrone(_keepDecor, foot, northern);
            BoxCollider("Keep throne", V(x, y + 1.15f, z + 0.02f), V(1.2f, 2.3f, 0.75f));
        }

        private void Brazier(Batch b, Batch flames, Vector3 foot)
        {
            // Three legs splay from radius 0.34 at the floor to 0.2 at 0.86 high.
            for (int leg = 0; leg < 3; leg++)
            {
                float a = leg * Mathf.PI * 2f / 3f;
                Beam(b, SiegeMat.Iron, foot + V(Mathf.Cos(a) * 0.34f, 0f, Mathf.Sin(a) * 0.34f),
                    foot + V(Mathf.Cos(a) * 0.2f, 0.86f, Mathf.Sin(a) * 0.2f), 0.05f, 0.05f);
            }
            // The bowl widens from 0.2 to 0.42 and is capped with a dark coal disc.
            Frustum(b, SiegeMat.Iron, foot + V(0f, 0.8f, 0f), 0.2f, 0.42f, 0.3f, 12, bottomCap: true);
            Frustum(b, SiegeMat.Shadow, foot + V(0f, 1.06f, 0f), 0.38f, 0.36f, 0.03f, 12, topCap: true);
            // One tall central flame, then four smaller ones at radius 0.17 spaced 1.9 radians
            // apart.
            for (int i = 0; i < 5; i++)
            {
                float a = i * 1.9f;
                Vector3 at = foot + V(i == 0 ? 0f : Mathf.Cos(a) * 0.17f, 1.08f,
                    i == 0 ? 0f : Mathf.Sin(a) * 0.17f);
                Flame(flames, at, i == 0 ? 0.55f : 0.34f, i == 0 ? 0.17f : 0.12f);
            }
            BoxCollider("Keep brazier", foot + V(0f, 0.6f, 0f), V(0.8f, 1.2f, 0.8f));
        }

        /// <summary>
        /// Wall bracket and strut from the wall point outward, then a handle leaning out by
        /// StoneGap with a socket and a flame at its top.
        /// </summary>
        private static void Torch(Batch b, Batch flames, Vector3 wall, Vector3 outward)
        {
            Vector3 o = outward.normalized;
            Beam(b, SiegeMat.Iron, wall, wall + o * 0.3f, 0.05f, 0.05f);
            Beam(b, SiegeMat.Iron, wall + V(0f, -0.28f, 0f), wall + o * 0.28f, 0.035f, 0.035f);
            Vector3 center = wall + o * 0.3f + V(0f, -0.16f, 0f);
            Vector3 top = center + V(0f, 0.55f, 0f) + o * StoneGap;
            Log(b, SiegeMat.Timber, center, top, 0.04f, 6, caps: true);
            Frustum(b, SiegeMat.Shadow, top - V(0f, 0.12f, 0f), 0.065f, 0.075f, 0.12f, 6, true);
            Flame(flames, top, 0.34f, 0.1f);
        }

        private static void Flame(Batch b, Vector3 bottom, float height, float width)
        {
            // Every triangle shares a tip at 36% of the flame height.
            Vector3 tip = bottom + Vector3.up * height * 0.36f;
            // Three vertical cards at 0°, 60° and 120°. Each traces FlameOutline scaled by width
            // across and by height up, with the index wrapping to close the loop.
            for (int strand = 0; strand < 3; strand++)
            {
                float a = strand * Mathf.PI / 3f;
                Vector3 outward = V(Mathf.Cos(a), 0f, Mathf.Sin(a)) * width;
                for (int i = 0; i < FlameOutline.Length; i++)
                {
                    var p0 = FlameOutline[i];
                    var p1 = FlameOutline[(i + 1) % FlameOutline.Length];
                    Vector3 a0 = bottom + outward * p0.x + Vector3.up * height * p0.y,
                        b0 = bottom + outward * p1.x + Vector3.up * height * p1.y;
                    // Both windings are emitted so each card shows from either side.
                    b.Tri(SiegeMat.Flame, tip, a0, b0);
                    b.Tri(SiegeMat.Flame, tip, b0, a0);
                }
            }
        }

        /// <summary>
        /// Point light without shadows, placed as a child of Root.
        /// </summary>
        private void HallLight(Vector3 local, float range, float intensity)
        {
            var lightObject = Child("Keep light", Root.transform);
            lightObject.transform.localPosition = local;
            var light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = HallLightColour;
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            // KeepLights and KeepLightBase are parallel lists, so each light's base intensity sits
            // at the same index.
            KeepLights.Add(light);
            KeepLightBase.Add(intensity);
        }

        private void LongTable(Batch b, Batch flames, Vector3 centre, float length, bool alongZ, int seed)
        {
            // Swaps the run axis into Z for tables along Z, or into X otherwise.
            Vector3 Size(float run, float depth, float wide) => alongZ
                ? V(wide, depth, run) : V(run, depth, wide);
            Vector3 axis = alongZ ? Vector3.forward : Vector3.right;
            Vector3 across = alongZ ? Vector3.right : Vector3.forward;
            TabsTableAndBenches(centre, length, alongZ, seed);
            // Bench colliders 0.98 either side of the table line, 0.48 tall.
            foreach (float s in new[] { -1f, 1f })
                BoxCollider("Keep bench", centre + across * s * 0.98f + V(0f, 0.24f, 0f),
                    Size(length, 0.48f, 0.42f));

            BoxCollider("Keep table", centre + V(0f, 0.42f, 0f), Size(length, 0.84f, 1.05f));
            {
                // At least two guest seats per side, evenly spread at cell centres StoneDoorHalf
                // from the axis and facing the table. A length of 6 with three seats gives along
                // −2, 0 and 2.
                int seats = Mathf.Max(2, Mathf.FloorToInt(length / StoneDoorHalf));
                for (int i = 0; i < seats; i++)
                {
                    float along = -length * 0.5f + (i + 0.5f) * length / seats;
                    foreach (float s in new[] { -1f, 1f })
                        Post(TownPostKind.Guest, centre + axis * along + across * s * StoneDoorHalf, -across * s);
                }
            }

            // Place settings: at least two, about one per 1.1. A length of 6 gives five, each with
            // a plate 0.3 either side and a cup when the hash exceeds 0.3.
            int spotterCount = Mathf.Max(2, Mathf.FloorToInt(length / 1.1f));
            for (int spotter = 0; spotter < spotterCount; spotter++)
            {
                float along = -length * 0.5f + (spotter + 0.5f) * length / spotterCount;
                foreach (float s in new[] { -1f, 1f })
                {
                    var at = centre + axis * along + across * s * 0.3f + V(0f, 0.83f, 0f);
                    Frustum(b, SiegeMat.Iron, at, 0.15f, 0.19f, 0.025f, 10, topCap: true);
                    if (Hash(spotter * 2 + (s < 0f ? 0 : 1), seed) > 0.3f)
                        Frustum(b, SiegeMat.Gold, at + axis * 0.27f + across * s * 0.05f, 0.04f, 0.055f, 0.15f, 8, topCap: true);
                }

                var stand = centre + axis * along + V(0f, 0.83f, 0f);
                // Even settings get a candle; odd ones get a hay heap or a brick vessel, picked by
                // hash.
                if (spotter % 2 == 0)
                {
                    Frustum(b, SiegeMat.Iron, stand, 0.08f, 0.05f, 0.05f, 8, topCap: true);
                    Frustum(b, SiegeMat.Plaster, stand + V(0f, 0.05f, 0f), 0.035f, 0.035f, 0.2f, 6, topCap: true);
                    Flame(flames, stand + V(0f, 0.25f, 0f), 0.1f, 0.035f);
                }
                else if (Hash(spotter, seed + 5) > 0.5f)
                    Rock(b, SiegeMat.Hay, stand + V(0f, 0.06f, 0f), alongZ
                        ? V(0.18f, 0.12f, 0.3f) : V(0.3f, 0.12f, 0.18f), seed + spotter);
                else
                    Frustum(b, SiegeMat.Brick, stand, 0.09f, StoneGap, 0.26f, 8, topCap: true);
            }
        }

        /// <summary>
        /// Iron ring of 12 segments, three chains up to the ceiling, and eight candles offset half
        /// a step from the chain points.
        /// </summary>
        private static void Chandelier(Batch b, Batch flames, Vector3 centre, float radius, float ceiling)
        {
            const int sides = 12;
            for (int i = 0; i < sides; i++)
            {
                float a0 = i * Mathf.PI * 2f / sides, a1 = (i + 1) * Mathf.PI * 2f / sides;
                Beam(b, SiegeMat.Iron, centre + V(Mathf.Cos(a0) * radius, 0f, Mathf.Sin(a0) * radius),
                    centre + V(Mathf.Cos(a1) * radius, 0f, Mathf.Sin(a1) * radius), StoneGap, 0.09f);
            }

            for (int leg = 0; leg < 3; leg++)
            {
                float a = leg * Mathf.PI * 2f / 3f;
                Beam(b, SiegeMat.Iron, centre + V(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius),
                    V(centre.x, ceiling, centre.z), 0.025f, 0.025f);
            }

            for (int i = 0; i < 8; i++)
            {
                float a = (i + 0.5f) * Mathf.PI * 2f / 8f;
                Vector3 at = centre + V(Mathf.Cos(a) * radius, 0.045f, Mathf.Sin(a) * radius);
                Frustum(b, SiegeMat.Plaster, at, 0.035f, 0.035f, 0.18f, 6, topCap: true);
                Flame(flames, at + V(0f, 0.18f, 0f), 0.1f, 0.035f);
            }
        }

        private static void HangingLamp(Batch b, Batch flames, Vector3 at, float hookY)
        {
            // Chain from just above the bowl up to hookY, then the bowl widening upward, a dark
            // fill and a flame.
            Beam(b, SiegeMat.Iron, at + V(0f, 0.2f, 0f), V(at.x, hookY, at.z), 0.03f, 0.03f);
            Frustum(b, SiegeMat.Iron, at, 0.12f, 0.3f, 0.2f, 10, bottomCap: true);
            Frustum(b, SiegeMat.Shadow, at + V(0f, 0.18f, 0f), 0.28f, 0.27f, 0.02f, 10, topCap: true);
            Flame(flames, at + V(0f, 0.2f, 0f), 0.22f, StoneGap);
        }
    }
}
