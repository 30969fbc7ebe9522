/*
 * Builds the meshes, colliders, lights and layout data for a castle keep hall, plus small props
 * (sacks, buckets, pots, brooms, knobs, pebbles) made from lathes, balls, rings and ropes.
 * KeepHall reserves the footprint, hands geometry batches to the stone or timber builder, and then
 * emits them. The stone builder records the hall rectangles, entrance points and navigation rects
 * that InsideKeep, WallOffFromKeep and later navigation rely on. _keepDecor is live only while
 * KeepHall runs, so helpers that write into it must be called from inside the builders. Door and
 * light state are changed afterwards through SetKeepDoor, AnimateKeepLights and
 * SetKeepLightsEnabled.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : System.IDisposable
    {
        static void PropSack(Batch b, Vector3 foot, float scale, int seed)
        {
            // Seeded random tilt: a pitch centred on zero by subtracting 0.5 (a spread of 16
            // degrees) and a free yaw, so the same seed always leans a sack the same way.
            var tilt = Quaternion.Euler((Hash(seed, 3) - 0.5f) * 16f, Hash(seed, 4) * 360f, 0f);
            Ball(b, SiegeMat.Canvas, foot + Vector3.up * 0.3f * scale, new Vector3(0.34f, 0.32f, 0.3f) * scale, 6, 10, tilt, 0.05f, seed);
            // The neck point follows the tilted up axis, so the tie and the lathe neck stay on the
            // sack's leaning axis rather than straight up.
            var neck = foot + tilt * Vector3.up * 0.62f * scale;
            Lathe(b, SiegeMat.Canvas, neck - tilt * Vector3.up * 0.06f * scale, tilt * Vector3.up,
                  new[] { new Vector2(0.09f, 0f), new Vector2(0.05f, 0.06f), new Vector2(0.08f, 0.13f), new Vector2(0.06f, 0.17f) }, 8, false, true);
            Ring(b, SiegeMat.Hide, neck, tilt * Vector3.up, 0.055f * scale, 0.016f * scale, 10, 4, 1f);
        }

        static void PropBucket(Batch b, Vector3 foot, float scale)
        {
            // Closed profile: outer wall from radius 0.17 at the base to 0.22 at the rim, a small
            // lip, then back down the inside to a floor at 0.06. Scaled gives the bucket wall
            // thickness.
            Lathe(b, SiegeMat.Beam, foot, Vector3.up, IntroShapeExtensions.Scaled(new[]
            {
                new Vector2(0.17f, 0f), new Vector2(0.22f, 0.34f), new Vector2(0.223f, 0.352f), new Vector2(0.211f, 0.36f),
                new Vector2(0.199f, 0.352f), new Vector2(0.165f, 0.06f), new Vector2(0f, 0.06f)
            }, scale), 12, true, false);
            // Dark disc of radius 0.2 just under the rim at 0.3, covering the bucket's interior.
            Lathe(b, SiegeMat.Shadow, foot + Vector3.up * 0.3f * scale, Vector3.up,
                  IntroShapeExtensions.Scaled(new[] { new Vector2(0.2f, 0f), new Vector2(0f, 0f) }, scale), 12, false, false);
            foreach (float h in new[] { 0.07f, 0.27f })
                Ring(b, SiegeMat.Iron, foot + Vector3.up * h * scale, Vector3.up, (0.18f + 0.05f * h / 0.34f) * scale + 0.006f, 0.012f * scale, 14, 4, 1.5f);
            var handle = new List<Vector3>();
            // Nine points on a half circle in the x–y plane: from x = +0.22 at rim height 0.34, up
            // to 0.54 at the top, and down to x = -0.22.
            for (int i = 0; i <= 8; i++)
            {
                float t = Mathf.PI * i / 8f;
                handle.Add(foot + new Vector3(Mathf.Cos(t) * 0.22f, 0.34f + Mathf.Sin(t) * 0.2f, 0f) * scale);
            }
            Rope(b, SiegeMat.Iron, handle, 0.01f * scale, 4);
        }

        static void PropFlowerPot(Batch b, Vector3 foot, float scale, int seed)
        {
            Lathe(b, SiegeMat.Brick, foot, Vector3.up, IntroShapeExtensions.Scaled(new[]
            {
                new Vector2(0.1f, 0f), new Vector2(0.13f, 0.16f), new Vector2(0.15f, 0.18f), new Vector2(0.14f, 0.2f)
            }, scale), 10, true, true);
            for (int i = 0; i < 5; i++)
            {
                // Each cluster steps 1.3 radians round the pot, jittered by the seed, and sits
                // 0.07 from the centre at a height of 0.26 to 0.31 times scale.
                float ang = i * 1.3f + Hash(seed, i);
                var at = foot + new Vector3(Mathf.Cos(ang) * 0.07f, 0.26f + 0.05f * Hash(seed, i + 9), Mathf.Sin(ang) * 0.07f) * scale;
                Ball(b, SiegeMat.Foliage, at, new Vector3(0.08f, 0.06f, 0.08f) * scale, 3, 6);
                // Even clusters get red flowers and odd ones yellow, so five clusters give three
                // red and two yellow.
                Ball(b, i % 2 == 0 ? SiegeMat.FlowerRed : SiegeMat.FlowerYellow, at + Vector3.up * 0.05f * scale, Vector3.one * 0.03f * scale, 3, 5);
            }
        }

        static void PropBroom(Batch b, Vector3 foot, Vector3 lean)
        {
            // The lean vector's length sets the handle length. The handle starts 0.3 along it,
            // inside the straw head, which is 0.34 long and bound at 0.27.
            var top = foot + lean;
            var dir = lean.normalized;
            Log(b, SiegeMat.Beam, foot + dir * 0.3f, top, 0.022f, 6, true, SiegeMat.BeamEnd);
            Lathe(b, SiegeMat.Straw, foot, dir, new[] { new Vector2(0.11f, 0f), new Vector2(0.09f, 0.2f), new Vector2(0.04f, 0.34f) }, 8, true, false);
            Ring(b, SiegeMat.Hide, foot + dir * 0.27f, dir, 0.05f, 0.014f, 10, 4, 1f);
        }

        static void GoldKnob(Batch b, Vector3 at, float r)
        {
            // A short gold cone under a ball whose centre sits 1.4 r above the base.
            Lathe(b, SiegeMat.Gold, at, Vector3.up, new[] { new Vector2(r * 0.7f, 0f), new Vector2(r * 0.4f, r * 0.5f) }, 8, false, false);
            Ball(b, SiegeMat.Gold, at + Vector3.up * r * 1.4f, Vector3.one * r, 5, 9);
        }

        static void Pebble(Batch b, SiegeMat m, Vector3 centre, Vector3 radii, int seed)
        {
            // Seeded rotation up to 40 degrees on x and z and free on y, with seeded surface
            // noise, so pebbles with different seeds look distinct.
            Ball(b, m, centre, radii, 5, 9, Quaternion.Euler(Hash(seed, 1) * 40f, Hash(seed, 2) * 360f, Hash(seed, 3) * 40f), 0.14f, seed);
        }

        public bool HasKeepHall { get; private set; }
        public SiegeRect KeepHallRect { get; private set; }
        public SiegeRect KeepOuterRect { get; private set; }
        public float KeepDoorHalf { get; private set; }
        public Vector3 KeepEntrance { get; private set; }
        public Vector3 KeepDoorFront { get; private set; }
        /// <summary>
        /// Tests a point against the inner hall rectangle with 0.3 of slack on three sides and 0.8
        /// on the MinZ side, where the door is. The result is false whenever HasKeepHall is unset.
        /// </summary>
        public bool InsideKeep(Vector3 local) => HasKeepHall
            && local.x > KeepHallRect.MinX - 0.3f && local.x < KeepHallRect.MaxX + 0.3f
            && local.z > KeepHallRect.MinZ - 0.8f && local.z < KeepHallRect.MaxZ + 0.3f;

        public void SetKeepDoor(float open)
        {
            // Open is clamped to 0..1. The left leaf turns up to -100 degrees and the right by
            // KeepDoorSwing; either leaf may be absent, so each is null-checked.
            KeepDoorOpen = Mathf.Clamp01(open);
            if (_keepDoorLeft != null) _keepDoorLeft.localRotation = Quaternion.Euler(0f, -100f * KeepDoorOpen, 0f);
            if (_keepDoorRight != null) _keepDoorRight.localRotation = Quaternion.Euler(0f, KeepDoorSwing * KeepDoorOpen, 0f);
        }
        public void AnimateKeepLights(float time)
        {
            for (int i = 0; i < KeepLights.Count; i++)
            {
                var l = KeepLights[i];
                if (l == null) continue;
                // Each light's factor is ArchDepth plus two sine ripples with amplitudes 0.07 and
                // 0.04. Index-based phases keep the lights out of step. KeepLightBase must have an
                // entry for every index of KeepLights.
                float f = ArchDepth + 0.07f * Mathf.Sin(time * 7.3f + i * 1.7f) + 0.04f * Mathf.Sin(time * 13.1f + i * 4.1f);
                l.intensity = KeepLightBase[i] * f;
            }
        }
        public void SetKeepLightsEnabled(bool on)
        {
            foreach (var l in KeepLights)
                if (l != null && l.enabled != on) l.enabled = on;
        }

        void KeepHall(Batch outside, SiegeRect r, float height)
        {
            // Blocks the hall footprint and the yard around it, widened by KeepYard, before any
            // geometry is laid.
            Block(r); Block(r.Expanded(KeepYard));
            _townSolids.Add(r);
            var b = new Batch(); var cloth = new Batch(); var flames = new Batch();
            // Builders write floor, dresser and wall shields into _keepDecor. It is emitted and
            // cleared right after, so those helpers only work during this call.
            _keepDecor = new Batch();
            if (Stone) StoneKeepHall(outside, b, cloth, flames, r, height);
            else TimberKeepHall(outside, b, cloth, flames, r, height);
            // Must follow the builder call, because the builder is what sets KeepHallRect.
            _navHalls.Add(KeepHallRect);
            EmitPalette("Keep hall decor", _keepDecor, true);
            _keepDecor = null;
            Emit("Keep hall", b, Root.transform, true);
            Emit("Keep hall cloth", cloth, Root.transform, true, true);
            Emit("Keep hall flames", flames, Root.transform, false);

            // Set only after everything is emitted, so WallOffFromKeep returns early if it runs
            // before the hall exists. The door starts fully open.
            HasKeepHall = true;
            SetKeepDoor(1f);
        }

        // Low walls closing the lane between the keep and a neighbouring block.
        void WallOffFromKeep(Batch b, SiegeRect other)
        {
            // Walls are built only when the other block lies wholly to the east or west of the
            // keep's outer rectangle; any overlap in x returns.
            if (!HasKeepHall) return;
            var keep = KeepOuterRect;
            float x0, x1;
            if (other.MinX >= keep.MaxX) { x0 = keep.MaxX; x1 = other.MinX; }
            else if (other.MaxX <= keep.MinX) { x0 = other.MaxX; x1 = keep.MinX; }
            else return;
            float z0 = Mathf.Max(keep.MinZ, other.MinZ), z1 = Mathf.Min(keep.MaxZ, other.MaxZ);
            // Skips lanes as wide as KeepYard or wider, and z overlaps shorter than 1. Example:
            // keep MaxX 20, other MinX 22, z overlap 0..10 gives two walls from x 19.85 to 22.15
            // at z 0.35 and 9.65.
            if (x1 - x0 >= KeepYard || z1 - z0 < 1f) return;
            foreach (float z in new[] { z0 + 0.35f, z1 - 0.35f })
            {
                Block(b, SiegeMat.CastleStone, V(x0 - 0.15f, 0f, z - 0.35f), V(x1 + 0.15f, 2.8f, z + 0.35f));
                Block(b, SiegeMat.Fieldstone, V(x0 - 0.1f, 2.8f, z - 0.35f - 0.08f), V(x1 + 0.1f, 3.05f, z + 0.35f + 0.08f));
                // The collider's width x1 - x0 + 0.3 matches the 0.15 overhang the masonry block
                // has on each side.
                BoxCollider("Keep lane wall", V((x0 + x1) * 0.5f, 1.4f, z), V(x1 - x0 + 0.3f, 2.8f, 0.7f));
            }
        }

        // ---- Noble keep hall (stone masonry) ------------------------------------
        void StoneKeepHall(Batch b, Batch hall, Batch cloth, Batch flames, SiegeRect r, float height)
        {
            // The crown of the arched door is 3.6 + 1.5 = 5.1.
            const float wall = 1.4f;
            const float doorHalf = 1.5f;
            const float doorSpring = 3.6f;
            const float doorCrown = doorSpring + doorHalf;
            float cx = r.CenterX, ceiling = 7.2f;
            // Inside the walls, not flush with them: the masonry outline is what the
            // camera sees and the hall begins a pace behind it.
            var inner = new SiegeRect(r.MinX + wall, r.MaxX - wall, r.MinZ + wall, r.MaxZ - wall);
            KeepHallRect = inner;
            // Interior standing point 2.6 past the inner face of the front wall, and an exterior
            // point 2.4 in front of it.
            KeepEntrance = V(cx, 0f, inner.MinZ + 2.6f);
            KeepDoorFront = V(cx, 0f, r.MinZ - 2.4f);
            KeepOuterRect = r; KeepDoorHalf = doorHalf;
            // Door nav zone: the opening widened by 1.5 on each side, from 2.5 outside the wall to
            // 2.5 past its inner face.
            _navDoors.Add(new SiegeRect(cx - doorHalf - 1.5f, cx + doorHalf + 1.5f, r.MinZ - 2.5f, r.MinZ + wall + 2.5f));

            // The walls are laid out so the solid front wall, on the MinZ side, is split at the
            // doorway into two pieces.
            Block(b, SiegeMat.CastleStone, V(r.MinX, 0f, r.MaxZ - wall), V(r.MaxX, height, r.MaxZ));
            Block(b, SiegeMat.CastleStone, V(r.MinX, 0f, r.MinZ + wall), V(r.MinX + wall, height, r.MaxZ - wall));
            Block(b, SiegeMat.CastleStone, V(r.MaxX - wall, 0f, r.MinZ + wall), V(r.MaxX, height, r.MaxZ - wall));
            Block(b, SiegeMat.CastleStone, V(r.MinX, 0f, r.MinZ), V(cx - doorHalf, height, r.MinZ + wall));     // west gable, cut clean
            Block(b, SiegeMat.CastleStone, V(cx + doorHalf, 0f, r.MinZ), V(r.MaxX, height, r.MinZ + wall));
            int rocks = 14;
            for (int a = 0; a < rocks; a++)
            {
                // Fills the space above the doorway in 14 strips whose undersides follow a
                // semicircle on the springing line. Strip 0 has mid ≈ -1.39 and underside ≈ 3.6 +
                // 0.56 = 4.16; strip 7 has mid ≈ 0.11 and underside ≈ 5.10. Max(0, …) keeps the
                // square root non-negative at the edges.
                float u = cx - doorHalf + 2 * doorHalf * a / rocks;
                float v = cx - doorHalf + 2 * doorHalf * (a + 1) / rocks;
                float mid = (u + v) * 0.5f - cx;
                float crown = doorSpring + Mathf.Sqrt(Mathf.Max(0f, doorHalf * doorHalf - mid * mid));
                Block(b, SiegeMat.CastleStone, V(u, crown, r.MinZ), V(v, height, r.MinZ + wall), true);  // sharp curved edge: the opening
            }
            // Roof slab over the hall interior, 0.6 thick at the top of the wall.
            Block(b, SiegeMat.CastleStone, V(inner.MinX, height - 0.6f, inner.MinZ), V(inner.MaxX, height, inner.MaxZ));

            float leftGap = cx - doorHalf - r.MinX, rightGap = r.MaxX - (cx + doorHalf);
            BoxCollider("Keep wall", V(r.CenterX, height * 0.5f, r.MaxZ - wall * 0.5f), V(r.MaxX - r.MinX, height, wall));
            BoxCollider("Keep wall", V(r.MinX + wall * 0.5f, height * 0.5f, r.CenterZ), V(wall, height, r.MaxZ - r.MinZ));
            BoxCollider("Keep wall", V(r.MaxX - wall * 0.5f, height * 0.5f, r.CenterZ), V(wall, height, r.MaxZ - r.MinZ));
            BoxCollider("Keep wall", V(r.MinX + leftGap * 0.5f, height * 0.5f, r.MinZ + wall * 0.5f), V(leftGap, height, wall));
            BoxCollider("Keep wall", V(r.MaxX - rightGap * 0.5f, height * 0.5f, r.MinZ + wall * 0.5f), V(rightGap, height, wall));
            // The lintel collider starts at the springing height, so the walkable opening is a 3 ×
            // 3.6 rectangle, lower than the visible arch crown.
            BoxCollider("Keep lintel", V(cx, (doorSpring + height) * 0.5f, r.MinZ + wall * 0.5f), V(2 * doorHalf, height - doorSpring, wall));
            BoxCollider("Keep ceiling", V(inner.CenterX, ceiling + 0.15f, inner.CenterZ), V(inner.MaxX - inner.MinX, 0.3f, inner.MaxZ - inner.MinZ));

            KeepDressing(b, r, height, doorHalf, TownSeed(301));

            // — gate treatment ---------------------------------------------------
            ArchStones(b, SiegeMat.Fieldstone, V(cx, doorSpring, r.MinZ), Vector3.right, Vector3.up,
                       -Vector3.forward, doorHalf + 0.02f, 0.62f, 8, TownSeed(311));
            Jambs(b, V(cx, 0f, r.MinZ), Vector3.right, Vector3.up, -Vector3.forward,
                  doorHalf, doorSpring, 0.62f, 0.42f, 0.22f);
            Block(b, SiegeMat.Fieldstone, V(cx - doorHalf - 0.2f, 0f, r.MinZ - 0.45f), V(cx + doorHalf + 0.2f, 0.08f, r.MinZ + wall));
            // The door face lies 0.10 outside the inner rectangle. The beam, door leaves and
            // fanlight are all placed against it.
            float faceZ = inner.MinZ - 0.10f;
            Block(b, SiegeMat.Beam, V(cx - doorHalf, doorSpring - 0.14f, faceZ - 0.09f), V(cx + doorHalf, doorSpring + 0.04f, faceZ + 0.09f));
            Fanlight(b, V(cx, doorSpring, faceZ), doorHalf);          // iron rays through the tympanum
            KeepDoorLeaves(cx, doorHalf, doorSpring - 0.14f, faceZ, 0.12f);
            // Standing torches, one either side of the gate.
            foreach (float s in new[] { -1f, 1f })
                Torch(b, flames, V(cx + s * (doorHalf + 1.45f), 2.9f, r.MinZ - 0.02f), -Vector3.forward);

            TabsStoneFloor(_keepDecor, inner, TownSeed(321));

            StoneHallLining(hall, inner, ceiling, cx, doorHalf, doorCrown);
            Face(hall, SiegeMat.Planks, Vector3.down, V(inner.MinX, ceiling, inner.MinZ), V(inner.MaxX, ceiling, inner.MinZ),
                 V(inner.MaxX, ceiling, inner.MaxZ), V(inner.MinX, ceiling, inner.MaxZ));
            // Ceiling beams every 2.5 from 1.3 past the front until 0.6 short of the back. Each
            // rests on stone corbels reaching 0.4 into the room from both side walls.
            for (float z = inner.MinZ + 1.3f; z < inner.MaxZ - 0.6f; z += 2.5f)
            {
                Block(hall, SiegeMat.Timber, V(inner.MinX, ceiling - 0.42f, z - 0.17f), V(inner.MaxX, ceiling, z + 0.17f));
                foreach (float s in new[] { -1f, 1f })
                {
                    float inner2 = s < 0f ? inner.MinX : inner.MaxX;
                    // Min and Max order the corners, so one expression works whether the corbel
                    // points in from the MinX wall or the MaxX wall.
                    Block(hall, SiegeMat.StoneLight, V(Mathf.Min(inner2, inner2 - s * 0.4f), ceiling - 0.84f, z - 0.22f),
                          V(Mathf.Max(inner2, inner2 - s * 0.4f), ceiling - 0.42f, z + 0.22f));
                }
            }

            // Pillar rows sit stride from the centre line: 38% of the half-width, capped at 4.4.
            // pilZ is an x offset, stride less 0.35 and at most 4, used for the dais, banners and
            // braziers.
            float stride = Mathf.Min(4.4f, (inner.MaxX - cx) * 0.38f);
            float pillarZ = inner.MaxZ - 3f, pilZ = Mathf.Min(4f, stride - 0.35f);
            float warmL = inner.MaxX - cx;
            float zStart = inner.MinZ + 3.2f, plinthEnd = pillarZ - 1.2f;
            var zs = new List<float>();
            // At least two pillars per row, so nP - 1 is never zero, spaced about 3.4 apart.
            // Example: inner z 0..20 gives zStart 3.2, plinthEnd 15.8, and round(3.7) + 1 = 5
            // pillars at 3.2, 6.35, 9.5, 12.65 and 15.8.
            int nP = Mathf.Max(2, Mathf.RoundToInt((plinthEnd - zStart) / 3.4f) + 1);
            for (int i = 0; i < nP; i++) zs.Add(Mathf.Lerp(zStart, plinthEnd, i / (float)(nP - 1)));
            foreach (float s in new[] { -1f, 1f })
            {
                float wx = cx + s * stride;
                foreach (var z in zs) Pillar(hall, V(wx, 0f, z), ceiling);
                Block(hall, SiegeMat.Timber, V(wx - 0.22f, ceiling - 0.52f, inner.MinZ), V(wx + 0.22f, ceiling - 0.02f, inner.MaxZ));
                // The banner hangs on the last pillar and the torch on the first, each turned to
                // face the centre line.
                Banner(cloth, V(wx - s * 0.36f, 5.7f, zs[zs.Count - 1]), ArchDepth, 2.3f, V(-s, 0f, 0f));
                Torch(hall, flames, V(wx - s * 0.3f, 2.5f, zs[0]), V(-s, 0f, 0f));
                Torch(hall, flames, V(cx + s * (doorHalf + 1.1f), 2.6f, inner.MinZ), Vector3.forward);
            }
            Rug(hall, V(cx - 1.3f, 0.045f, inner.MinZ + 0.7f), V(cx + 1.3f, 0.045f, pillarZ - 0.05f), SiegeMat.Rug);

            // — The high table at the head, behind and clear of the pillars.
            Dais(hall, cx, pilZ, pillarZ, inner.MaxZ, 0.12f, SiegeMat.StoneLight);
            Rug(hall, V(cx - 1.6f, 0.255f, pillarZ + 0.65f), V(cx + 1.6f, 0.255f, inner.MaxZ - 0.25f), SiegeMat.Rug);
            Throne(hall, cloth, V(cx, 0.24f, inner.MaxZ - 1f), false);
            Banner(cloth, V(cx, ceiling - 0.45f, inner.MaxZ - 0.08f), 2.4f, 4.2f, Vector3.back);   // throne back, below the beam
            foreach (float s in new[] { -1f, 1f })
            {
                Banner(cloth, V(cx + s * (pilZ + ArchDepth), ceiling - 0.7f, inner.MaxZ - 0.08f), 1.2f, 2.8f, Vector3.back);
                Brazier(hall, flames, V(cx + s * (pilZ - 0.7f), 0.24f, pillarZ + 1.05f));
            }
            HallLight(V(cx, 2.8f, pillarZ + ArchDepth), 9.5f, 1.35f);

            // Each table runs from 1 before the first pillar to 0.4 past the last. tepitz, halfway
            // between the pillar row and the side wall, centres it across.
            float tLen = (zs[zs.Count - 1] + 0.4f) - (zs[0] - 1f);
            float tepitz = (stride + warmL) * 0.5f;
            foreach (float s in new[] { -1f, 1f })
            {
                var c = V(cx + s * tepitz, 0f, (zs[0] - 1f + zs[zs.Count - 1] + 0.4f) * 0.5f);
                // Different seeds, 3 on the left and 7 on the right, so the two tables are not
                // dressed alike.
                LongTable(hall, flames, c, tLen, true, s < 0f ? 3 : 7);
                // Chandelier over this table, and its own small light.
                Chandelier(hall, flames, c + V(0f, ceiling - 1.75f, 0f), 0.85f, ceiling);
                HallLight(c + V(0f, ceiling - ArchRise, 0f), 8.5f, 1.05f);
            }

            Fireplace(hall, flames, cx - tepitz, inner.MaxZ, ceiling);
            TabsDresser(_keepDecor, V(cx + tepitz - 0.5f, 0f, inner.MaxZ - 0.11f), Vector3.back, 5);
            // The dresser collider is set 0.31 further from the back wall than the dresser mesh.
            BoxCollider("Keep dresser", V(cx + tepitz - 0.5f, 1.03f, inner.MaxZ - 0.42f), V(ArchRise, 2.07f, 0.62f));
            Barrels(hall, V(cx + tepitz + wall, 0f, inner.MaxZ - 1.6f), 5);
            BoxCollider("Keep casks", V(cx + tepitz + wall, 0.5f, inner.MaxZ - wall), V(2.6f, 1f, 1.2f));

            for (int i = 0; i < zs.Count; i++)
                foreach (float s in new[] { -1f, 1f })
                {
                    float innerX = s < 0f ? inner.MinX : inner.MaxX;
                    // The shield choice alternates along each wall and is offset by one between
                    // the two sides, so facing shields differ. Banners hang midway between
                    // consecutive pillar positions, which is why the last index gets none.
                    TabsWallShield(_keepDecor, V(innerX - s * 0.1f, 3.4f, zs[i]), V(-s, 0f, 0f), ((i + (s < 0f ? 0 : 1)) % 2 == 0));
                    if (i < zs.Count - 1)
                        Banner(cloth, V(innerX - s * 0.07f, 6.3f, (zs[i] + zs[i + 1]) * 0.5f), 1.2f, 2.6f, V(-s, 0f, 0f));
                }

            // Posts with facing vectors: the throne faces the door; the nobles and steward stand
            // round the dais and tables; guards pair up at the door and at the head of the
            // pillars.
            Post(TownPostKind.Throne, V(cx, 0f, inner.MaxZ - 2.05f), Vector3.back);
            Post(TownPostKind.Noble, V(cx - 2.5f, 0f, pillarZ - 1.1f), new Vector3(0.35f, 0f, -1f));
            Post(TownPostKind.Noble, V(cx - tepitz - 1f, 0f, inner.MaxZ - 2.25f), new Vector3(0.8f, 0f, 0.45f));
            Post(TownPostKind.Noble, V(cx - tepitz + 1.1f, 0f, inner.MaxZ - 2.45f), new Vector3(-0.8f, 0f, 0.4f));
            Post(TownPostKind.Noble, V(cx + tepitz, 0f, zs[0] - 2f), new Vector3(-0.5f, 0f, -1f));
            Post(TownPostKind.Noble, V(cx - tepitz, 0f, zs[0] - 2f), new Vector3(0.5f, 0f, -1f));
            Post(TownPostKind.Steward, V(cx + 2.5f, 0f, pillarZ - 1.1f), new Vector3(-0.35f, 0f, -1f));
            foreach (float s in new[] { -1f, 1f })
            {
                Post(TownPostKind.KeepGuard, V(cx + s * (doorHalf + ArchDepth), 0f, inner.MinZ + ArchDepth), new Vector3(-s * 0.6f, 0f, 1f));
                Post(TownPostKind.KeepGuard, V(cx + s * (pilZ + 0.6f), 0f, pillarZ - 0.25f), -Vector3.forward);
            }
        }

        // Dark-stained wooden wainscot and white plaster for the stone keep.
        void StoneHallLining(Batch b, SiegeRect inner, float ceiling, float cx, float doorHalf, float doorCrown)
        {
            var wood = new Batch();
            int walls = 0;
            // Each panelled wall gets a wainscot with its own running index. Plaster starts above
            // the 1.35 wainscot, or above the arch crown plus 0.12 over the doorway, and goes up
            // to the ceiling.
            void Wall(Vector3 a, Vector3 c, Vector3 n, bool panelled)
            {
                if (panelled)    // bare palasade-wall faces stay white plaster
                    TabsWainscot(wood, a, c, n, 1.25f, walls++);
                // Moves the plaster 0.012 along the wall normal so it sits just in front of the
                // masonry face.
                var into = n * 0.012f;
                float crown = panelled ? 1.35f : doorCrown + 0.12f;
                Face(b, SiegeMat.Plaster, n,
                     a + into + V(0f, crown, 0f), c + into + V(0f, crown, 0f),
                     c + into + V(0f, ceiling, 0f), a + into + V(0f, ceiling, 0f));
            }
            Wall(V(inner.MinX, 0f, inner.MaxZ), V(inner.MaxX, 0f, inner.MaxZ), Vector3.back, true);
            Wall(V(inner.MinX, 0f, inner.MinZ), V(inner.MinX, 0f, inner.MaxZ), Vector3.right, true);
            Wall(V(inner.MaxX, 0f, inner.MinZ), V(inner.MaxX, 0f, inner.MaxZ), Vector3.left, true);
            Wall(V(inner.MinX, 0f, inner.MinZ), V(cx - doorHalf, 0f, inner.MinZ), Vector3.forward, true);
            Wall(V(cx + doorHalf, 0f, inner.MinZ), V(inner.MaxX, 0f, inner.MinZ), Vector3.forward, true);
            // The span over the doorway has no wainscot, only the plaster above the arch.
            Wall(V(cx - doorHalf, 0f, inner.MinZ), V(cx + doorHalf, 0f, inner.MinZ), Vector3.forward, false);
            // Wood panelling goes into its own batch, emitted separately from the plaster in b.
            EmitPalette("Keep hall wainscot", wood, true);
        }

    }
}
