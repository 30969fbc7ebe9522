/*
 * Builds the rear curtain walls with their gate towers, the stair ramps, the rubble at breaches
 * and procedurally varied houses for the siege scene. Each method adds visible geometry to the
 * Batch objects it is given, and several also register named colliders. The Stone flag picks the
 * stone build, and the timber build goes to separate Timber* methods. House reads every random
 * choice from H with its own salt, so a house follows from its seed, footprint, height and Stone.
 * It picks Cabin, Loft or a plinth-and-storey build, Storey lays the walls, and RoofOn places a
 * roof made by ChunkyRoof.
 */
using System;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        /// <summary>
        /// s works as a side sign. A negative s builds the western segment and a positive s the
        /// eastern one, and (int)s shifts every stone seed so the two sides differ.
        /// </summary>
        private void RearSegment(Batch walls, Batch details, float s)
        {
            // Min and Max keep inner below outer for either sign. With s = -1, inner = -76 and
            // outer = -10. With s = 1, inner = 10 and outer = 76. The collider spans that range
            // across z 78 to 82, 8 high.
            float inner = Mathf.Min(s * 10f, s * 76f);
            float outer = Mathf.Max(s * 10f, s * 76f);
            float front = 78f;
            float back = 82f;
            BoxCollider(
                s < 0f ? "Rear west curtain" : "Rear east curtain",
                V((inner + outer) * 0.5f, 4f, (front + back) * 0.5f),
                V(outer - inner, 8f, back - front));
            float postX = s * 12.2f;
            if (Stone)
            {
                // The 2-unit trim always falls at the |x| = 76 end. For s = -1 the block runs from
                // -74 to -10, and for s = 1 it runs from 10 to 74, so the two sides mirror each
                // other.
                Block(walls, SiegeMat.Stone, V(s < 0f ? inner + 2f : inner, 0f, front),
                    V(s < 0f ? outer : outer - 2f, 8f, back), false);
                // Blocks stand on the back edge of the wall top, 2 apart, starting 0.8 past the
                // trimmed end and stopping StairGuardFootClear short of outer.
                for (float x = inner + 2.8f; x < outer - StairGuardFootClear; x += 2f)
                {
                    Box(details, SiegeMat.StoneLight, V(x, 8.65f, back - 0.35f), V(1f, 1.3f, 0.7f), false);
                }
                Frustum(walls, SiegeMat.Stone, V(postX, 0f, 80f), 3f, 3f, 11f, 14, true);
                float wallIn = s < 0f ? inner + 2f : inner;
                float wallOut = s < 0f ? outer : outer - 2f;
                // The predicate is true within 3.6 of the tower axis in plan. Both wall faces pass
                // the same one to WallStones.
                Func<Vector3, bool> notch = p => new Vector2(p.x - postX, p.z - 80f).magnitude < 3.6f;
                // The back face (z = 82) runs from wallOut towards -x with a forward normal, and
                // the front face (z = 78) runs from wallIn towards +x with a back normal. With s =
                // -1 the seeds are 7999 and 8099, and with s = 1 they are 8001 and 8101.
                WallStones(walls, V(wallOut, 0.4f, back), Vector3.left, Vector3.up, Vector3.forward,
                    wallOut - wallIn, 7.2f, 8000 + (int)s, 0.42f, notch, 0.3f, 1.3f);
                WallStones(walls, V(wallIn, 0.4f, front), Vector3.right, Vector3.up, Vector3.back,
                    wallOut - wallIn, 7.2f, 8100 + (int)s, 0.42f, notch, 0.3f, 1.3f);
                // The predicate selects the band near z = 80, on the side of the post away from
                // the centre line (the sign of p.x - postX equals s), below y 9.6. That is where
                // the curtain meets the tower.
                TowerStones(walls, V(postX, 0f, 80f), 3f, 14, 0.5f, 10.4f, 8200 + (int)s, 0.42f,
                    p => Mathf.Abs(p.z - 80f) < 2.5f && Mathf.Abs(p.x) > 10.66f
                        && Mathf.Sign(p.x - postX) == s && p.y < 9.6f);
                // Eight blocks ring the tower top at 45° steps, 2.9 from the axis at y 11.6, each
                // turned to face outward. For example, a = 2 gives angle π/2 and n = (1, 0, 0).
                for (int a = 0; a < 8; a++)
                {
                    float angle = a * Mathf.PI / 4f;
                    Vector3 n = V(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                    RotatedBox(details, SiegeMat.StoneLight,
                        V(postX, 11.6f, 80f) + n * 2.9f, V(1.1f, 1.2f, 0.5f),
                        Quaternion.LookRotation(n));
                }
                FlagPole(details, V(postX, 11f, 80f), 4f, 1.3f, Vector3.back);
            }
            else
            {
                TimberRearSegment(walls, details, s, inner, outer, front, back, postX);
            }
            // The tower collider uses half-width 3 for the stone build and StairGuardFootClear for
            // the timber build, and it is 11 high.
            float footHalf = Stone ? 3f : StairGuardFootClear;
            BoxCollider(
                "Rear gate tower " + s.ToString(),
                V(postX, KeepYard, 80f),
                V(footHalf * 2f, 11f, footHalf * 2f));
        }

        /// <summary>
        /// The ramp batch is never drawn. It only feeds the walkable mesh collider, a slope from y
        /// 8 at z 2.5 down to 0 at z 20.5 (8 down over 18), 3.8 wide and centred on x. The visible
        /// steps are drawn separately.
        /// </summary>
        private void Stairs(Batch details, float x)
        {
            float half = 1.9f;
            float z0 = 2.5f;
            float z1 = 20.5f;
            const float top = 8f;
            Batch ramp = new Batch();
            Vector3 t0 = V(x - half, top, z0);
            Vector3 t1 = V(x + half, top, z0);
            Vector3 b1 = V(x + half, 0f, z1);
            Vector3 b0 = V(x - half, 0f, z1);
            // Three faces make the sloped top and the two triangular sides.
            Face(ramp, SiegeMat.Stone, Vector3.up, t0, t1, b1, b0);
            Face(ramp, SiegeMat.Stone, Vector3.left, V(x - half, 0f, z0), t0, b0);
            Face(ramp, SiegeMat.Stone, Vector3.right, V(x + half, 0f, z0), t1, b1);
            MeshColliderFrom("Stair ramp " + x.ToString(), ramp);
            // The collider is built before this branch, so the timber build walks the same ramp
            // and only draws its own visuals.
            if (!Stone)
            {
                TimberStairs(details, x);
                return;
            }
            // Each of the 18 blocks covers one unit of z. Its height is the mean of
            // SiegeLayout.StairHeight at its two ends. For example, i = 0 spans z 2.5 to 3.5.
            // Blocks sit 0.35 in from each side, leaving room for the kerbs, and their material
            // alternates.
            const int steps = 18;
            for (int i = 0; i < steps; i++)
            {
                float a = Mathf.Lerp(z0, z1, i / (float)steps);
                float c = Mathf.Lerp(z0, z1, (i + 1f) / steps);
                float y = (SiegeLayout.StairHeight(a) + SiegeLayout.StairHeight(c)) * 0.5f;
                Block(
                    details,
                    i % 2 == 0 ? SiegeMat.StoneDark : SiegeMat.Stone,
                    V(x - half + 0.35f, 0f, a),
                    V(x + half - 0.35f, y, c),
                    false);
            }
            // Each kerb is 0.34 thick, and its outer face is flush with the ramp side at x ± 1.9.
            // Its top runs 0.9 above the ramp line, from 8.9 at z0 to 0.9 at z1.
            foreach (float side in new[] { -1f, 1f })
            {
                float kx = x + side * (half - 0.17f);
                Batch kerb = new Batch();
                Vector3 in0 = V(kx - 0.17f, 0f, z0), in1 = V(kx + 0.17f, 0f, z0);
                Vector3 tin0 = V(kx - 0.17f, top + 0.9f, z0), tin1 = V(kx + 0.17f, top + 0.9f, z0);
                Vector3 out0 = V(kx - 0.17f, 0f, z1), out1 = V(kx + 0.17f, 0f, z1);
                Vector3 tout0 = V(kx - 0.17f, 0.9f, z1), tout1 = V(kx + 0.17f, 0.9f, z1);
                Face(details, SiegeMat.Stone, Vector3.left, in0, tin0, tout0, out0);
                Face(details, SiegeMat.Stone, Vector3.right, in1, tin1, tout1, out1);
                Face(details, SiegeMat.StoneLight, Vector3.up, tin0, tin1, tout1, tout0);
                Face(details, SiegeMat.Stone, Vector3.forward, out0, tout0, tout1, out1);
                // The collider copy leaves out the end face at z1 that the visible kerb has.
                Face(kerb, SiegeMat.Stone, Vector3.left, in0, tin0, tout0, out0);
                Face(kerb, SiegeMat.Stone, Vector3.right, in1, tin1, tout1, out1);
                Face(kerb, SiegeMat.Stone, Vector3.up, tin0, tin1, tout1, tout0);
                MeshColliderFrom("Stair kerb", kerb);
            }
        }

        /// <summary>
        /// side is used as a sign. The rubble spans x from side*42 - 8 to side*42 + 8, so side = 1
        /// gives 34 to 50 and side = -1 gives -50 to -34.
        /// </summary>
        private void Breach(Batch details, int side)
        {
            if (!Stone)
            {
                TimberBreach(details, side);
                return;
            }
            float inner = side * 42f - 8f;
            float outer = side * 42f + 8f;
            for (int i = 0; i < 26; i++)
            {
                // The 26 large blocks alternate ends: even i sit at inner and push towards +x, odd
                // i sit at outer and push towards -x.
                bool innerEnd = i % 2 == 0;
                float zEdge = innerEnd ? inner : outer;
                float dir = innerEnd ? 1f : -1f;
                // One roll sets both offset and height. With rolls in 0..1, a block moves 0.2 to
                // 1.3 in from its edge, and its height cap of 7 shrinks by up to 60%. For example,
                // lean = 0.5 gives an offset of 0.75 and a cap of 4.9.
                float lean = Hash(i, side + 70);
                Vector3 c = V(
                    zEdge + dir * (0.2f + lean * 1.1f),
                    Hash(i, side + 71) * 7f * (1f - lean * 0.6f),
                    -2.5f + Hash(i, side + 72) * 5f);
                Vector3 he = V(0.9f + Hash(i, side + 73), 0.7f + Hash(i, side + 74) * 0.8f, 0.9f + Hash(i, side + 75));
                // The rotation salts 76 to 78 leave out side, so the same i is turned the same way
                // at both breaches, while positions and sizes use salts offset by side.
                RotatedBox(details, i % 3 == 0 ? SiegeMat.StoneLight : SiegeMat.Stone,
                    c, he,
                    Quaternion.Euler(Hash(i, 76) * 30f, Hash(i, 77) * 90f, Hash(i, 78) * 30f));
            }
            // 40 small rocks lie at y 0.1, spread over the span inset by 1 and over z -12 to 9.
            // Their size salts leave out side, so sizes repeat between breaches.
            for (int i = 0; i < 40; i++)
            {
                Vector3 c = V(
                    Mathf.Lerp(inner + 1f, outer - 1f, Hash(i, side + 80)),
                    0.1f,
                    Mathf.Lerp(-12f, 9f, Hash(i, side + 81)));
                Rock(details, i % 2 == 0 ? SiegeMat.Stone : SiegeMat.StoneLight,
                    c, V(0.25f + Hash(i, 82) * 0.45f, 0.12f + Hash(i, 83) * 0.15f, 0.25f + Hash(i, 84) * 0.4f), i);
            }
        }

        // --- Houses ----------------------------------------------------------

        private static float H(int seed, int salt) { return SiegeTextures.Hash(seed, salt, 4421); }

        private void House(Batch b, SiegeRect r, float height, int seed)
        {
            float sx = r.MaxX - r.MinX, sz = r.MaxZ - r.MinZ;
            // The ridge runs along X when the footprint is clearly longer in X (more than 1.08
            // times its depth). Near-square plots, within 0.92 to 1.08, toss a coin. For example,
            // 6×5 gives X, and 5×5 gives the coin.
            bool ridgeAlongX = sx > sz * 1.08f || (sx > sz * 0.92f && H(seed, 1) < 0.5f);
            // In the timber build half of all houses become cabins and return before any other
            // roll.
            if (!Stone && H(seed, 2) < 0.5f) { Cabin(b, r, height, ridgeAlongX, seed); return; }

            SiegeMat[] walls = Stone ? TownPlaster : VillagePlaster;
            // A lean house is low (under 3.3) or small (under 22 square units, e.g. 4×5 = 20). It
            // gets board walls, no lantern, loft or jetty, a 0.3 footing, no gable timbers and no
            // chimney.
            bool lean = height < 3.3f || sx * sz < 22f;
            float heightRoll = H(seed, 4);
            // The modulo keeps the wall index in range even if the roll times the length reaches
            // the length. The roll from salt 4 picks windows: below 0.4 round, below 0.62 square,
            // otherwise paned.
            HouseStyle st = new HouseStyle
            {
                Seed = seed,
                Wall = lean ? SiegeMat.Boards : walls[(int)(H(seed, 3) * walls.Length) % walls.Length],
                Windows = heightRoll < 0.4f ? WindowKind.Round
                        : heightRoll < 0.62f ? WindowKind.Square : WindowKind.SquarePaned,
                Shutters = H(seed, 5) < 0.45f,
                ShutterMat = H(seed, 6) < 0.4f ? SiegeMat.OilPaintRed : SiegeMat.PaintedBlue,
                Boxes = H(seed, 7) < 0.35f,
                Lantern = !lean && H(seed, 8) < 0.6f,
            };
            // The cover is rolled before the loft check, so Loft receives it and then swaps tiles
            // and slate for planks.
            RoofCover cover = PickCover(seed);

            // Now and then a deep, narrow house gets a loft with an open deck
            // instead.
            if (!lean && !ridgeAlongX && sz >= 5.4f && sx >= 4.6f && height >= StoneDoorSpring
                && H(seed, 9) < 0.3f)
            {
                Loft(b, r, height, st, cover, seed);
                return;
            }

            // Taller houses get a jettied upper storey.
            bool jetty = !lean && height >= 5.1f;
            // The plinth is 0.4 to 0.6 high.
            float plinthH = 0.4f + 0.2f * H(seed, 10);
            float wallTop;
            SiegeRect top;

            if (jetty)
            {
                // A height of 5.1 or more makes height - 2.6 at least 2.5, so this clamp range
                // never inverts. For example, height 6 gives h1 = 3, and height 5.1 gives h1 =
                // 2.5.
                float h1 = Mathf.Clamp(height * 0.5f, 2.5f, Mathf.Min(3.3f, height - 2.6f));
                // There is an 80% chance of a 0.3 to 0.6 overhang towards -z, and otherwise none.
                float overhang = H(seed, 11) < 0.8f ? 0.3f + 0.3f * H(seed, 12) : 0f;
                // Some stone-town houses build the ground storey in stone with quoins.
                bool quoins = Stone && H(seed, 13) < 0.5f;
                HouseStyle lower = st;
                // Cream plaster becomes WallStone and every other wall becomes CastleStone.
                if (quoins) lower.Wall = st.Wall == SiegeMat.PlasterCream ? SiegeMat.WallStone : SiegeMat.CastleStone;
                Foundation(b, r, plinthH, seed);
                // A stone ground storey passes frame = false, so it gets no corner posts. Quoins
                // sit at the four corners instead, each with its own corner signs and seed.
                Storey(b, r, 0f, r, h1, lower, true, !quoins);
                if (quoins)
                {
                    Quoins(b, V(r.MinX, 0f, r.MinZ), -1f, -1f, plinthH, h1, seed);
                    Quoins(b, V(r.MaxX, 0f, r.MinZ), 1f, -1f, plinthH, h1, seed + 1);
                    Quoins(b, V(r.MaxX, 0f, r.MaxZ), 1f, 1f, plinthH, h1, seed + 2);
                    Quoins(b, V(r.MinX, 0f, r.MaxZ), -1f, 1f, plinthH, h1, seed + 3);
                }
                // The front jetty extends past the storey below, with the floor
                // beams running under it.
                float jz0 = r.MinZ - overhang - 0.12f, faceZ = r.MaxZ + 0.1f;
                // One floor beam spans the full width at h1 + 0.15, running from jz0 at the front
                // (-z) to just past MaxZ.
                Timber(b, SiegeMat.Beam, V(r.MinX - 0.12f, h1 + 0.15f, (jz0 + faceZ) * 0.5f),
                    V(r.MaxX + 0.12f, h1 + 0.15f, (jz0 + faceZ) * 0.5f), faceZ - jz0, 0.3f, Vector3.up, 2);
                // Every nonzero overhang is at least 0.3, so this test only skips houses with no
                // overhang. Joists are spaced 0.95 apart and run out to the jettied front.
                if (overhang > 0.2f)
                    for (float x = r.MinX + 0.45f; x < r.MaxX - 0.3f; x += 0.95f)
                        Timber(b, SiegeMat.Beam, V(x, h1 - 0.1f, r.MinZ + 0.02f),
                            V(x, h1 - 0.1f, jz0 - StoneGap), 0.2f, 0.2f, Vector3.up, 1, SiegeMat.BeamEnd);
                // The storey above tapers in towards its top.
                float taper = 0.15f + 0.13f * H(seed, 14);
                // The upper footprint is moved forward by the overhang at MinZ only, and it starts
                // at h1 + 0.3, above the floor beam.
                SiegeRect upper = new SiegeRect(r.MinX, r.MaxX, r.MinZ - overhang, r.MaxZ);
                // The upper storey narrows by 0.15 to 0.28 on each side.
                top = Taper(upper, taper, seed);
                wallTop = height;
                Storey(b, upper, h1 + 0.3f, top, wallTop, st, false, true);
            }
            else
            {
                // A single storey on a footing, tapering slightly.
                wallTop = lean ? height : Mathf.Min(height, StoneDoorSpring);
                // A single storey reuses salt 14, so its taper (0.1 to 0.2) follows the same roll
                // as a jetty's.
                Foundation(b, r, lean ? 0.3f : plinthH, seed);
                top = Taper(r, 0.1f + 0.1f * H(seed, 14), seed);
                Storey(b, r, 0f, top, wallTop, st, true, true);
            }

            // The roof is sized from the tapered top. halfSpan is half the side across the ridge.
            // For example, a 6 × 4.6 top with the ridge along X gives halfSpan 2.3 and Length 6,
            // and Tiles with a roll of 0.5 gives Rise 2.3 × 0.88 ≈ 2.02.
            float topX = top.MaxX - top.MinX, topZ = top.MaxZ - top.MinZ;
            float halfSpan = ((ridgeAlongX ? topZ : topX) * 0.5f);
            RoofSpec spec = new RoofSpec
            {
                Cover = cover,
                HalfSpan = halfSpan,
                Length = ridgeAlongX ? topX : topZ,
                Rise = halfSpan * RiseFactor(cover, seed),
                Eaves = 0.5f + 0.2f * H(seed, 15),
                EndsMin = 0.4f + 0.15f * H(seed, 16),
                EndsMax = 0.4f + 0.15f * H(seed, 17),
                Gable = st.Wall,
                WindowRing = SiegeMat.Beam,
                GableMin = true,
                GableMax = true,
                GableTimbers = !lean,
                Chimney = !lean && H(seed, 18) < (Stone ? 0.5f : 0.35f),
            };
            // Only jettied houses with the ridge along X, a tall roof and enough length may get a
            // dormer. DormerAt shifts it up to 15% of Length either way, e.g. Length 6 and roll
            // 0.9 give 0.72.
            spec.Dormer = jetty && ridgeAlongX && spec.Rise >= 3.9f && spec.Length >= 4.5f
                && H(seed, 19) < 0.5f;
            spec.DormerAt = (H(seed, 20) - 0.5f) * spec.Length * 0.3f;
            // The roof's base sits on wallTop at the centre of the tapered top.
            RoofOn(b, spec, V(top.CenterX, wallTop, top.CenterZ), ridgeAlongX, seed);
        }

        /// <summary>
        /// Roll bands for stone towns: planks below 0.4, painted planks up to 0.48, logs up to
        /// 0.58, tiles up to 0.85, slate above. Villages: planks below 0.45, logs up to 0.6, thatch
        /// above.
        /// </summary>
        private RoofCover PickCover(int seed)
        {
            float roll = H(seed, 30);
            if (Stone)
            {
                return roll < 0.4f ? RoofCover.Planks
                     : roll < 0.48f ? RoofCover.PaintedPlanks
                     : roll < 0.58f ? RoofCover.Logs
                     : roll < 0.85f ? RoofCover.Tiles : RoofCover.Slate;
            }
            return roll < 0.45f ? RoofCover.Planks : (roll < 0.6f ? RoofCover.Logs : RoofCover.Thatch);
        }

        /// <summary>
        /// Rise over half-span ranges: tiles 0.78 to 0.98, slate 0.9 to 1.15, thatch 1.1 to 1.4,
        /// and other covers 1.0 to 1.35.
        /// </summary>
        private static float RiseFactor(RoofCover cover, int seed)
        {
            float r = H(seed, 31);
            if (cover == RoofCover.Tiles) return 0.78f + 0.2f * r;
            if (cover == RoofCover.Slate) return 0.9f + 0.25f * r;
            if (cover == RoofCover.Thatch) return 1.1f + 0.3f * r;
            return 1.0f + 0.35f * r;
        }

        /// <summary>
        /// Every side shrinks by taper, and X also shifts by up to ±0.9 × taper. For example, taper
        /// 0.2 and a roll of 1 give skew 0.18, so MinX moves in 0.38 and MaxX moves in 0.02.
        /// </summary>
        private static SiegeRect Taper(SiegeRect r, float taper, int seed)
        {
            float skew = (H(seed, 32) - 0.5f) * 1.8f * taper;
            return new SiegeRect(r.MinX + taper + skew, r.MaxX - taper + skew, r.MinZ + taper, r.MaxZ - taper);
        }

        /// <summary>
        /// ChunkyRoof builds the roof in a scratch batch with its ridge along Z. The copy is turned
        /// 90° about Y when the ridge runs along X, then placed at the given point.
        /// </summary>
        private void RoofOn(Batch b, RoofSpec spec, Vector3 at, bool ridgeAlongX, int seed)
        {
            Batch m = new Batch();
            ChunkyRoof(m, spec, seed);
            EmitRotated(b, m, at, ridgeAlongX ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity);
        }

        // A gabled house whose roof covers only the back of the footprint:
        // floor beams run out past the front wall, and a railed deck sits on
        // the wall top in front of the roof's front gable.
        private void Loft(Batch b, SiegeRect r, float height, HouseStyle st, RoofCover cover, int seed)
        {
            float sx = r.MaxX - r.MinX;
            // The walls are 2.6 to 3.1 high, and the deck lies 0.3 above them on the floor beam.
            float walls = Mathf.Clamp(height * 0.62f, 2.6f, 3.1f);
            float top = walls + 0.3f;
            Foundation(b, r, 0.4f + 0.2f * H(seed, 10), seed);
            Storey(b, r, 0f, r, walls, st, true, true);
            // The beam's front edge gf sits 0.55 ahead of the front wall, and the joists reach a
            // further StoneBevel.
            float gf = r.MinZ - 0.45f - 0.1f;
            float back = r.MaxZ + 0.12f;
            Timber(b, SiegeMat.Beam, V(r.MinX - 0.2f, walls + 0.15f, (gf + back) * 0.5f),
                V(r.MaxX + 0.2f, walls + 0.15f, (gf + back) * 0.5f), back - gf, 0.3f, Vector3.up, 2);
            for (float x = r.MinX + 0.45f; x < r.MaxX - 0.3f; x += 0.95f)
                Timber(b, SiegeMat.Beam, V(x, walls - 0.1f, r.MinZ + 0.02f),
                    V(x, walls - 0.1f, gf - StoneBevel), 0.2f, 0.2f, Vector3.up, 1, SiegeMat.BeamEnd);
            // Roof on the back part of the footprint with a steep pitch and a
            // door in its front gable.
            float gableZ = r.MinZ + 1.2f + 0.35f * H(seed, 50);
            // Tiles and slate are swapped for planks here.
            if (cover == RoofCover.Tiles || cover == RoofCover.Slate) cover = RoofCover.Planks;
            // Rise is 1.45 to 1.75 times the half-span, steeper than RiseFactor gives.
            // DoorInMinGable puts the door in the gable facing the deck.
            float half = sx * 0.5f + 0.2f;
            RoofSpec spec = new RoofSpec
            {
                Cover = cover,
                HalfSpan = half,
                Length = r.MaxZ - gableZ,
                Rise = half * (1.45f + 0.3f * H(seed, 51)),
                Eaves = 0.45f,
                EndsMin = ArchRing,
                EndsMax = 0.5f,
                Gable = st.Wall,
                WindowRing = SiegeMat.Beam,
                GableMin = true,
                GableMax = true,
                GableTimbers = true,
                DoorInMinGable = true,
                Chimney = H(seed, 52) < 0.4f,
            };
            // The roof is centred between gableZ and the back wall. The ridge here always runs
            // along Z, so there is no turn.
            RoofOn(b, spec, V(r.CenterX, top, (gableZ + r.MaxZ) * 0.5f), false, seed);
            // The deck rail runs along the front and back along both sides to
            // the roof's gable.
            float deckZ = gf + StoneBevel;
            // The deck stops 0.12 short of where the roof's front end reaches.
            float deckEnd = gableZ - spec.EndsMin - 0.12f;
            float py = top;
            // The front rail runs along the deck edge, inset by StoneGap. Side rails are added
            // only when the deck is more than 0.5 deep, each with its own seed offset.
            TwigRail(b, V(r.MinX - 0.2f + StoneGap, py, deckZ),
                V(r.MaxX + 0.2f - StoneGap, py, deckZ), 0.95f, seed);
            if (deckEnd - deckZ > 0.5f)
            {
                TwigRail(b, V(r.MinX - 0.2f + StoneGap, py, deckZ),
                    V(r.MinX - 0.2f + StoneGap, py, deckEnd), 0.95f, seed + 11);
                TwigRail(b, V(r.MaxX + 0.2f - StoneGap, py, deckZ),
                    V(r.MaxX + 0.2f - StoneGap, py, deckEnd), 0.95f, seed + 23);
            }
        }

        // A one-room log cabin: log walls, a batten door with its frame,
        // windows on some walls, and a ridge that may run either way.
        private void Cabin(
            Batch b, SiegeRect r, float height, bool ridgeAlongX, int seed)
        {
            float sx = r.MaxX - r.MinX, sz = r.MaxZ - r.MinZ;
            float cx = r.CenterX, gz = r.MinZ;
            // The wall top is capped at 3.3 to 3.8 whatever the height passed in, and the roof
            // reaches 0.3 past the walls.
            float top = Mathf.Min(height, 3.3f + 0.5f * H(seed, 60));
            float halfSpan = (ridgeAlongX ? sz : sx) * 0.5f + 0.3f;
            float roll = H(seed, 61);
            // Roll bands: planks below 0.4, thatch up to 0.75, logs above.
            RoofCover cover = roll < 0.4f ? RoofCover.Planks
                            : (roll < 0.75f ? RoofCover.Thatch : RoofCover.Logs);
            float rise = halfSpan * (cover == RoofCover.Thatch
                ? 1.15f + 0.2f * H(seed, 62) : 1.05f + 0.3f * H(seed, 62));

            // LogWalls receives the roof pitch as rise / halfSpan.
            LogWalls(b, r, top, 0.3f, 0.45f, 0.15f, ridgeAlongX, rise / halfSpan,
                0.62f, StairGuardFootClear, true, SiegeMat.Beam, SiegeMat.BeamEnd, SiegeMat.Beam);
            // A door-wood block fills the inside, inset 0.3 from the footprint, up to the wall
            // top.
            Block(b, SiegeMat.DoorWood, V(r.MinX + 0.3f, 0f, r.MinZ + 0.3f), V(r.MaxX - 0.3f, top, r.MaxZ - 0.3f));

            // Batten door in the front wall.
            OBox(b, SiegeMat.DoorWood, V(cx, 1.2f, gz + 0.1f), Vector3.right, Vector3.up, Vector3.back,
                V(1.14f, 2.4f, 0.08f), true);
            // Three battens cross the door, at heights 0.45, 1.25 and 2.05.
            foreach (float y in new[] { 0.45f, 1.25f, 2.05f })
            {
                OBox(b, SiegeMat.Beam, V(cx, y, gz + 0.03f), Vector3.right, Vector3.up, Vector3.back,
                    V(1.04f, 0.13f, StoneBevel), true);
            }
            // Latch, door posts and lintel.
            OBox(b, SiegeMat.Iron, V(cx + 0.62f - 0.25f, 1.15f, gz), Vector3.right, Vector3.up, Vector3.back,
                V(0.08f, 0.1f, StoneBevel), true);
            // Door posts stand at ±0.64 from the door centre, and the lintel above spans ±1.0.
            foreach (float side in new[] { -1f, 1f })
            {
                Timber(b, SiegeMat.Beam, V(cx + side * 0.64f, 0f, gz), V(cx + side * 0.64f, 2.45f, gz),
                    0.2f, 0.7f, Vector3.back, 0);
            }
            Timber(b, SiegeMat.Beam, V(cx - 0.62f - 0.38f, 2.52f, gz), V(cx + 0.62f + 0.38f, 2.52f, gz),
                0.24f, 0.74f, Vector3.back, 2, SiegeMat.BeamEnd);
            // Stone step before the door.
            OBox(b, SiegeMat.Fieldstone, V(cx, StoneBevel, gz - ArchRing), Vector3.right, Vector3.up, Vector3.back,
                V(1.7f, 0.12f, ArchRing), false);

            // Windows on some walls; a wide front gets one either side of the door.
            WallFace[] faces = new[]
            {
                MakeFace(V(r.MinX, 0f, gz - 0.3f), V(r.MaxX, 0f, gz - 0.3f),
                    V(r.MinX, top, gz - 0.3f), V(r.MaxX, top, gz - 0.3f), Vector3.back),
                MakeFace(V(r.MaxX + 0.3f, 0f, r.MinZ), V(r.MaxX + 0.3f, 0f, r.MaxZ),
                    V(r.MaxX + 0.3f, top, r.MinZ), V(r.MaxX + 0.3f, top, r.MaxZ), Vector3.right),
                MakeFace(V(r.MaxX, 0f, r.MaxZ + 0.3f), V(r.MinX, 0f, r.MaxZ + 0.3f),
                    V(r.MaxX, top, r.MaxZ + 0.3f), V(r.MinX, top, r.MaxZ + 0.3f), Vector3.forward),
                MakeFace(V(r.MinX - 0.3f, 0f, r.MaxZ), V(r.MinX - 0.3f, 0f, r.MinZ),
                    V(r.MinX - 0.3f, top, r.MaxZ), V(r.MinX - 0.3f, top, r.MinZ), Vector3.left),
            };
            // The window style and shutters are rolled once, so every window on a cabin matches.
            bool round = H(seed, 64) < 0.4f, shutters = H(seed, 65) < 0.5f;
            for (int i = 0; i < 4; i++)
            {
                WallFace f = faces[i];
                float wide = (f.B1 - f.B0).magnitude;
                // The front wall (index 0) gets windows only if it is at least 5.2 wide. They sit
                // 1.6 from the centre, each with an 85% chance. For example, width 5.8 puts them
                // at fractions 0.5 ± 0.276.
                if (i == 0)
                {
                    if (wide >= 5.2f)
                    {
                        foreach (float s in new[] { -1f, 1f })
                        {
                            if (H(seed, 66 + (int)s) < 0.85f)
                                CabinWindow(b, f, 0.5f + s * 1.6f / wide, 1.45f, round, shutters, seed + i * 7 + (int)s);
                        }
                    }
                    continue;
                }
                // The back wall (i = 2) gets a centred window 60% of the time, and each side wall
                // 40%.
                if (H(seed, 70 + i) >= (i == 2 ? 0.6f : 0.4f)) continue;
                CabinWindow(b, f, 0.5f, 1.45f, round, shutters, seed + i * 7);
            }

            // 60% of cabins wider than 3.6 get a lantern 1.17 to one side of the door, on the
            // wall's outer face.
            if (H(seed, 75) < 0.6f && sx > 3.6f)
            {
                // A lantern beside the door.
                Vector3 n = Vector3.back;
                float s = H(seed, 76) < 0.5f ? -1f : 1f;
                Lantern(b, V(cx + s * 1.17f, StairGuardFootClear, gz - 0.3f), n);
            }

            // Ridge may run either way across the footprint.
            RoofSpec spec = new RoofSpec
            {
                Cover = cover,
                HalfSpan = halfSpan,
                Length = ridgeAlongX ? sx : sz,
                Rise = rise,
                Eaves = 0.55f,
                EndsMin = 0.95f,
                EndsMax = 0.95f,
                Gable = SiegeMat.Boards,
                WindowRing = SiegeMat.Beam,
                GableMin = true,
                GableMax = true,
                Chimney = H(seed, 63) < 0.35f,
            };
            // The roof sits on the capped wall top at the footprint centre, with board gables and
            // 0.95 ends.
            RoofOn(b, spec, V(cx, top, r.CenterZ), ridgeAlongX, seed);
        }

        /// <summary>
        /// s is a fraction along the face and y a height. Both window kinds use the face's
        /// along-wall, up and normal vectors.
        /// </summary>
        private static void CabinWindow(Batch b, WallFace f, float s, float y,
            bool round, bool shutters, int seed)
        {
            Vector3 c = f.AtY(s, y);
            Vector3 up = f.Up(s);
            if (round)
            {
                RoundWindow(b, c, f.X, up, f.N, 0.34f, SiegeMat.Beam, seed);
                return;
            }
            SquareWindow(b, c, f.X, up, f.N, 0.78f, ArchDepth, seed, shutters,
                SiegeMat.DoorWood, false);
        }

        /// <summary>
        /// X runs along the bottom edge, and N is the cross product of X with the rising edge,
        /// flipped to agree with outward. For example, a MinZ wall from MinX to MaxX gives X = +x
        /// and up = +y, so the cross product is +z, which flips to -z.
        /// </summary>
        private static WallFace MakeFace(Vector3 b0, Vector3 b1, Vector3 t0, Vector3 t1, Vector3 outward)
        {
            WallFace f = new WallFace();
            f.B0 = b0;
            f.B1 = b1;
            f.T0 = t0;
            f.T1 = t1;
            f.X = (b1 - b0).normalized;
            Vector3 n = Vector3.Cross(f.X, t0 - b0).normalized;
            f.N = Vector3.Dot(n, outward) < 0f ? -n : n;
            return f;
        }

        // One storey of walls between two footprints.
        private void Storey(
            Batch b, SiegeRect bottom, float y0, SiegeRect top, float y1,
            HouseStyle st, bool ground, bool frame)
        {
            // The corners go MinZ edge first, then MaxX, MaxZ and MinX, so wall i runs from corner
            // i to corner i+1 and outward[i] is that wall's normal.
            Vector3[] bCorner = new[]
            {
                V(bottom.MinX, y0, bottom.MinZ), V(bottom.MaxX, y0, bottom.MinZ),
                V(bottom.MaxX, y0, bottom.MaxZ), V(bottom.MinX, y0, bottom.MaxZ),
            };
            Vector3[] tCorner = new[]
            {
                V(top.MinX, y1, top.MinZ), V(top.MaxX, y1, top.MinZ),
                V(top.MaxX, y1, top.MaxZ), V(top.MinX, y1, top.MaxZ),
            };
            Vector3[] outward = new[] { -Vector3.forward, Vector3.right, Vector3.forward, -Vector3.right };

            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4;
                WallFace f = MakeFace(bCorner[i], bCorner[j], tCorner[i], tCorner[j], outward[i]);
                Face(b, st.Wall, f.N, bCorner[i], bCorner[j], tCorner[j], tCorner[i]);
                WallDetails(b, f, i, y0, y1, st, ground, frame);
            }
            if (!frame) return;
            // Corner posts set just outside the faces, stopping short of the top.
            float back = 1f - 0.42f / (y1 - y0);
            for (int i = 0; i < 4; i++)
            {
                // skin adds the normals of the two walls meeting at corner i, so the post moves
                // 0.1 out in both X and Z. For example, corner 0 moves by (-0.1, 0, -0.1).
                Vector3 skin = (outward[i] + outward[(i + 3) % 4]) * 0.1f;
                Timber(b, SiegeMat.Beam, bCorner[i] + skin, Vector3.Lerp(bCorner[i], tCorner[i], back) + skin,
                    0.38f, 0.38f, outward[i], 0);
            }
        }
    }
}
