/*
 * Builds the geometry of one house into a batch from its rectangular footprint, height and seed.
 * House chooses one of three forms: a log cabin (only when Stone is false), a lofted hall, or a
 * plastered or boarded house of one or two storeys. It then lays footing stones, builds walls
 * through Storey and WallDetails, and adds a roof through RoofOn. Each optional choice compares an
 * H(seed, k) value against a threshold, using its own k, and helpers derive their own seeds from
 * the house seed. Walls become WallFace values, and doors, windows and lanterns are placed by
 * fraction along them.
 */
using System;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        // One house on a footprint: kind, plan, cover, openings and rigging.
        private void House(Batch b, SiegeRect r, float height, int seed)
        {
            float width = r.MaxX - r.MinX, depth = r.MaxZ - r.MinZ;
            // The ridge runs along x when the plan is more than 8% wider than deep. Within ±8% of
            // square, H(seed, 1) decides. A 6×5 plan gives x (6 > 5.4). A 5×5 plan is decided by H
            // (5 > 4.6 but not > 5.4). A 4.5×5 plan runs along z.
            bool ridgeAlongX = width > depth * 1.08f ||
                (width > depth * 0.92f && H(seed, 1) < 0.5f);
            // Villages put about half of their houses up as log cabins.
            bool village = !Stone && H(seed, 2) < 0.5f;
            // The cabin builds its own walls, door, windows and roof, so none of the steps below
            // run for it.
            if (village) { Cabin(b, r, height, ridgeAlongX, seed); return; }

            SiegeMat[] palette = Stone ? TownPlaster : VillagePlaster;
            // Low or small buildings are plainly boarded.
            bool small = height < 3.3f || width * depth < 22f;
            // The wall index scales H(seed, 3) by the palette length, and the modulo keeps it
            // inside the array. Windows reads H(seed, 4) twice: below 0.4 gives square, 0.4 to
            // 0.62 gives round, and higher gives mixed. WallDetails consumes these fields for
            // every wall.
            HouseStyle st = new HouseStyle
            {
                Seed = seed,
                Wall = small ? SiegeMat.Boards : palette[(int)(H(seed, 3) * palette.Length) % palette.Length],
                Windows = H(seed, 4) < 0.4f ? WindowKind.Square : H(seed, 4) < 0.62f ? WindowKind.Round : WindowKind.Mixed,
                Shutters = H(seed, 5) < 0.45f,
                ShutterMat = H(seed, 6) < 0.4f ? SiegeMat.Rust : SiegeMat.PlasterBrown,
                Boxes = H(seed, 7) < 0.35f,
                // Larger houses may hang a lantern beside the door.
                Lantern = !small && H(seed, 8) < 0.6f
            };
            // The cover is chosen before the loft test because Loft also takes it, though Loft
            // swaps tile and slate for planks.
            RoofCover cover = PickCover(seed);
            // Some deep, narrow houses become a lofted hall instead.
            if (!small && !ridgeAlongX && depth >= 5.4f && width >= 4.6f &&
                height >= StoneDoorSpring && H(seed, 9) < 0.3f)
            {
                // Reached only by a house that is not small, has its ridge along z, is at least
                // 5.4 deep and 4.6 wide, is at least StoneDoorSpring tall, and has H(seed, 9)
                // below 0.3. Loft lays its own foundation, storey, gallery and roof.
                Loft(b, r, height, st, cover, seed);
                return;
            }
            // Cottages stand on a low plinth; taller houses continue into a
            // smaller second storey.
            bool two = !small && height >= 5.1f;
            // Plinth height lies between 0.4 and 0.6. The single-storey branch uses it only for
            // houses that are not small; small ones get a fixed 0.3.
            float plinth = 0.4f + 0.2f * H(seed, 10);
            // Both branches assign storeyTop and topRect. The roof below is sized on topRect and
            // seated at storeyTop.
            float storeyTop;
            SiegeRect topRect;
            if (two)
            {
                // This is the ground-storey height: half the house height, kept between 2.5 and
                // the smaller of 3.3 and height − 2.6. Height 6 gives Clamp(3, 2.5, 3.3) = 3.
                // Height 5.1 makes both bounds 2.5, so it gives 2.5.
                float eaveLow = Mathf.Clamp(height * 0.5f, 2.5f, Mathf.Min(3.3f, height - 2.6f));
                // This is the jetty overhang. When H(seed, 11) is below 0.8 it is 0.3 to 0.6;
                // otherwise it is 0 and the upper storey stands flush.
                float projU = H(seed, 11) < 0.8f ? 0.3f + 0.3f * H(seed, 12) : 0f;
                // Stone towns sometimes raise an unframed ground floor with
                // dressed corner stones instead of a timber frame.
                bool frame = Stone && H(seed, 13) < 0.5f;
                HouseStyle ss = st;
                // When frame is true, the ground storey is built without timbers (Storey gets
                // !frame) and gets quoins instead. Its wall becomes LogEnd if the palette gave
                // PlasterCream, and Planks otherwise.
                if (frame) ss.Wall = st.Wall == SiegeMat.PlasterCream ? SiegeMat.LogEnd : SiegeMat.Planks;
                Foundation(b, r, plinth, seed);
                // The ground storey uses the same rectangle at top and bottom, so its walls stand
                // upright from 0 to eaveLow.
                Storey(b, r, 0f, r, eaveLow, ss, true, !frame);
                if (frame)
                {
                    // sx and sz point away from the footprint at each corner, so every quoin stack
                    // reaches inward along both walls. Each stack starts on the plinth and has its
                    // own seed.
                    Quoins(b, V(r.MinX, 0f, r.MinZ), -1f, -1f, plinth, eaveLow, seed);
                    Quoins(b, V(r.MaxX, 0f, r.MinZ), 1f, -1f, plinth, eaveLow, seed + 1);
                    Quoins(b, V(r.MaxX, 0f, r.MaxZ), 1f, 1f, plinth, eaveLow, seed + 2);
                    Quoins(b, V(r.MinX, 0f, r.MaxZ), -1f, 1f, plinth, eaveLow, seed + 3);
                }
                // A floor beam along the eave line carries the upper storey,
                // jettied out over the front on bracket joists.
                float frontZ = r.MinZ - projU - 0.12f;
                float backZ = r.MaxZ + 0.1f;
                float galleryY = eaveLow + 0.15f;
                // The beam crosses x, 0.12 past each side, centred midway between frontZ and
                // backZ, and is passed their full gap. For example, projU 0.45 on a 5-deep plot
                // gives 5 + 0.45 + 0.12 + 0.1 = 5.67.
                Timber(b, SiegeMat.Beam, V(r.MinX - 0.12f, galleryY, (frontZ + backZ) * 0.5f),
                    V(r.MaxX + 0.12f, galleryY, (frontZ + backZ) * 0.5f),
                    backZ - frontZ, 0.3f, Vector3.up, 2);
                // projU is either 0 or at least 0.3, so this test only separates the no-jetty
                // case.
                if (projU > 0.2f)
                {
                    // Joists are set every 0.95 from 0.45 inside MinX while short of 0.3 before
                    // MaxX. Each runs from the wall front out past the jetty edge. A 4-wide plan
                    // gets joists at 0.45, 1.4, 2.35 and 3.3.
                    for (float px = r.MinX + 0.45f; px < r.MaxX - 0.3f; px += 0.95f)
                        Timber(b, SiegeMat.Beam, V(px, eaveLow - 0.1f, r.MinZ + 0.02f),
                            V(px, eaveLow - 0.1f, frontZ - 0.07f), 0.2f, 0.2f, Vector3.up, 1, SiegeMat.BeamEnd);
                }
                // The upper storey's base reaches forward by projU so that it sits over the jetty.
                var aisleRect = new SiegeRect(r.MinX, r.MaxX, r.MinZ - projU, r.MaxZ);
                // The upper walls lean in by 0.15 to 0.28 on each side.
                topRect = Taper(aisleRect, 0.15f + 0.13f * H(seed, 14), seed);
                storeyTop = height;
                // The upper storey starts 0.3 above eaveLow, on top of the floor beam. Passing
                // false for ground keeps the door and plinth-level details off it.
                Storey(b, aisleRect, eaveLow + 0.3f, topRect, storeyTop, st, false, true);
            }
            else
            {
                // Small houses take their full height. Other one-storey houses are capped at
                // StoneDoorSpring, and the roof sits there even when height is greater.
                storeyTop = small ? height : Mathf.Min(height, StoneDoorSpring);
                Foundation(b, r, small ? 0.3f : plinth, seed);
                // The walls lean in by 0.1 to 0.2 on each side.
                topRect = Taper(r, 0.1f + 0.1f * H(seed, 14), seed);
                Storey(b, r, 0f, topRect, storeyTop, st, true, true);
            }

            float w = topRect.MaxX - topRect.MinX, d = topRect.MaxZ - topRect.MinZ;
            // The half span is taken across the ridge and Length along it. A 4.6 × 5.6 top
            // rectangle with its ridge along x gives half 2.8 and length 4.6.
            float half = (ridgeAlongX ? d : w) * 0.5f;
            // EndsMin and EndsMax are drawn separately, each between 0.4 and 0.55. A chimney
            // appears when H(seed, 18) is below 0.5 in stone towns and below 0.35 elsewhere.
            var spec = new RoofSpec
            {
                Cover = cover,
                HalfSpan = half,
                Length = ridgeAlongX ? w : d,
                Rise = half * RiseFactor(cover, seed),
                Eaves = 0.5f + 0.2f * H(seed, 15),
                EndsMin = 0.4f + 0.15f * H(seed, 16),
                EndsMax = 0.4f + 0.15f * H(seed, 17),
                Gable = st.Wall,
                WindowRing = SiegeMat.Beam,
                GableMin = true, GableMax = true,
                GableTimbers = !small,
                Chimney = !small && H(seed, 18) < (Stone ? 0.5f : 0.35f)
            };
            // Over a two-storey house, sometimes a dormer in the slope.
            spec.Dormer = two && ridgeAlongX && spec.Rise >= 3.9f && spec.Length >= 4.5f && H(seed, 19) < 0.5f;
            // The dormer offset along the ridge lies within ±15% of the roof length. It is
            // computed even when Dormer is false.
            spec.DormerAt = (H(seed, 20) - 0.5f) * spec.Length * 0.3f;
            // The roof is seated at the centre of the top rectangle, at the storey's top.
            RoofOn(b, spec, V(topRect.CenterX, storeyTop, topRect.CenterZ), ridgeAlongX, seed);
        }

        /// <summary>
        /// For a stone town, H(seed, 30) below 0.4 gives planks, up to 0.48 painted planks, up to
        /// 0.58 logs, up to 0.85 tiles, and above that slate. Elsewhere, below 0.45 gives planks,
        /// up to 0.6 logs, and above that thatch.
        /// </summary>
        private RoofCover PickCover(int seed)
        {
            float k = H(seed, 30);
            if (Stone)
            {
                return k < 0.4f ? RoofCover.Planks
                    : k < 0.48f ? RoofCover.PaintedPlanks
                    : k < 0.58f ? RoofCover.Logs
                    : k < 0.85f ? RoofCover.Tiles : RoofCover.Slate;
            }
            return k < 0.45f ? RoofCover.Planks : k < 0.6f ? RoofCover.Logs : RoofCover.Thatch;
        }

        /// <summary>
        /// Returns rise per unit of half span. Tiles are lowest at 0.78 to 0.98, slate 0.9 to 1.15,
        /// and thatch steepest at 1.1 to 1.4. Planks, logs and any other cover share 1.0 to 1.35.
        /// For example, tiles with k = 0.5 over half 2.5 rise 0.88 × 2.5 = 2.2.
        /// </summary>
        private static float RiseFactor(RoofCover cover, int seed)
        {
            float k = H(seed, 31);
            switch (cover)
            {
                case RoofCover.Planks: return 1.0f + 0.35f * k;
                case RoofCover.Logs: return 1.0f + 0.35f * k;
                case RoofCover.Thatch: return 1.1f + 0.3f * k;
                case RoofCover.Slate: return 0.9f + 0.25f * k;
                case RoofCover.Tiles: return 0.78f + 0.2f * k;
                default: return 1.0f + 0.35f * k;
            }
        }

        /// <summary>
        /// The rectangle is inset by taper on every side, so width and depth each shrink by twice
        /// taper. Only x is then shifted, by up to ±0.9 × taper. With taper 0.2 and an H of 1, skew
        /// is 0.18: MinX moves in 0.38 and MaxX moves in 0.02.
        /// </summary>
        private static SiegeRect Taper(SiegeRect r, float taper, int seed)
        {
            float skew = (H(seed, 32) - 0.5f) * 1.8f * taper;
            return new SiegeRect(r.MinX + taper + skew, r.MaxX - taper + skew,
                r.MinZ + taper, r.MaxZ - taper);
        }

        // A roof resting on the eave line at a point, ridge along one axis.
        private void RoofOn(Batch b, RoofSpec spec, Vector3 at, bool ridgeAlongX, int seed)
        {
            // The roof is built in its own batch around the origin, then emitted at the seat.
            // Turning 90° about y for an x ridge means ChunkyRoof lays its ridge along z, which
            // matches Loft's false call with Length measured in z.
            var roof = new Batch();
            ChunkyRoof(roof, spec, seed);
            EmitRotated(b, roof, at, ridgeAlongX
                ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity);
        }

        // A framed hall under a steep roof, with a railed loft gallery
        // jettied out across the front on bracket joists.
        private void Loft(Batch b, SiegeRect r, float height, HouseStyle st, RoofCover cover, int seed)
        {
            float wd = r.MaxX - r.MinX;
            // The hall's eave sits at 0.62 of the height, clamped between 2.6 and 3.1. The loft
            // floor lies 0.3 higher, on the floor beam.
            float nave = Mathf.Clamp(height * 0.62f, 2.6f, 3.1f), loft = nave + 0.3f;
            Foundation(b, r, 0.4f + 0.2f * H(seed, 10), seed);
            Storey(b, r, 0f, r, nave, st, true, true);
            // The gallery floor projects 0.55 in front of the wall and 0.12 behind it.
            float frontZ = r.MinZ - 0.45f - 0.1f, backZ = r.MaxZ + 0.12f;
            Timber(b, SiegeMat.Beam, V(r.MinX - 0.2f, nave + 0.15f, (frontZ + backZ) * 0.5f),
                V(r.MaxX + 0.2f, nave + 0.15f, (frontZ + backZ) * 0.5f), backZ - frontZ, 0.3f, Vector3.up, 2);
            // These joists use the same spacing as the two-storey jetty joists.
            for (float px = r.MinX + 0.45f; px < r.MaxX - 0.3f; px += 0.95f)
                Timber(b, SiegeMat.Beam, V(px, nave - 0.1f, r.MinZ + 0.02f),
                    V(px, nave - 0.1f, frontZ - 0.06f), 0.2f, 0.2f, Vector3.up, 1, SiegeMat.BeamEnd);
            // The roof begins 1.2 to 1.55 behind the front wall, which leaves that strip of the
            // loft floor open as the gallery.
            float hallZ = r.MinZ + 1.2f + 0.35f * H(seed, 50);
            // A lofted hall under tile or slate wears plank instead.
            if (cover == RoofCover.Tiles || cover == RoofCover.Slate) cover = RoofCover.Planks;
            // The roof overhangs 0.2 beyond each side wall. Its rise of 1.45 to 1.75 times the
            // half span makes it steeper than any cover in RiseFactor.
            float half = wd * 0.5f + 0.2f;
            var spec = new RoofSpec
            {
                Cover = cover, HalfSpan = half, Length = r.MaxZ - hallZ,
                Rise = half * (1.45f + 0.3f * H(seed, 51)),
                Eaves = 0.45f, EndsMin = 0.55f, EndsMax = 0.5f, Gable = st.Wall,
                WindowRing = SiegeMat.Beam, GableMin = true, GableMax = true,
                GableTimbers = true, DoorInMinGable = true,
                Chimney = H(seed, 52) < 0.4f
            };
            // The roof is centred between hallZ and the back wall, at loft height. Its length is
            // that same stretch.
            RoofOn(b, spec, V(r.CenterX, loft, (hallZ + r.MaxZ) * 0.5f), false, seed);
            // Rails along the gallery's front edge and, where there is room,
            // back along its sides to the roof.
            float outerZ = frontZ + 0.06f;
            // The side rails stop 0.12 short of the roof's near overhang, EndsMin.
            float endZ = hallZ - spec.EndsMin - 0.12f;
            // The front rail runs the full beam width, inset 0.07 from each end.
            TwigRail(b, V(r.MinX - 0.2f + 0.07f, loft, outerZ), V(r.MaxX + 0.2f - 0.07f, loft, outerZ), 0.95f, seed);
            // With MinZ 0 and H(seed, 50) at 0, outerZ is −0.49 and endZ is 0.53, a gap of 1.02.
            if (endZ - outerZ > 0.5f)
            {
                TwigRail(b, V(r.MinX - 0.2f + 0.07f, loft, outerZ), V(r.MinX - 0.2f + 0.07f, loft, endZ), 0.95f, seed + 11);
                TwigRail(b, V(r.MaxX + 0.2f - 0.07f, loft, outerZ), V(r.MaxX + 0.2f - 0.07f, loft, endZ), 0.95f, seed + 23);
            }
        }

        // A log cabin: low log walls under a steep roof, the door framed by
        // posts and a lintel in the front wall.
        private void Cabin(Batch b, SiegeRect r, float height, bool ridgeAlongX, int seed)
        {
            float wd = r.MaxX - r.MinX, dp = r.MaxZ - r.MinZ;
            float cx = r.CenterX, frontZ = r.MinZ;
            // The log walls rise 3.3 to 3.8, but never above the given height.
            float wallTop = Mathf.Min(height, 3.3f + 0.5f * H(seed, 60));
            // The half span includes a 0.3 overhang beyond the footprint, matching the 0.3
            // thickness given to LogWalls.
            float half = (ridgeAlongX ? dp : wd) * 0.5f + 0.3f;
            float k = H(seed, 61);
            // H(seed, 61) below 0.4 gives thatch, up to 0.75 planks, and above that logs.
            RoofCover cover = k < 0.4f ? RoofCover.Thatch : k < 0.75f ? RoofCover.Planks : RoofCover.Logs;
            // Thatch rises 1.15 to 1.35 times the half span, and other covers 1.05 to 1.35.
            // LogWalls receives this pitch as rise / half.
            float rise = half * (cover == RoofCover.Thatch ? 1.15f + 0.2f * H(seed, 62) : 1.05f + 0.3f * H(seed, 62));
            LogWalls(b, r, wallTop, 0.3f, 0.45f, 0.15f, ridgeAlongX,
                rise / half, 0.62f, StairGuardFootClear, true, SiegeMat.Beam,
                SiegeMat.BeamEnd, SiegeMat.Beam);
            // The solid core inside the log walls.
            Block(b, SiegeMat.DoorWood, V(r.MinX + 0.3f, 0f, r.MinZ + 0.3f),
                V(r.MaxX - 0.3f, wallTop, r.MaxZ - 0.3f), false);
            // The wooden door leaf hung in the doorway, best side out.
            OBox(b, SiegeMat.DoorWood, V(cx, 1.2f, frontZ + 0.1f),
                Vector3.right, Vector3.up, Vector3.back, V(1.14f, 2.4f, 0.08f), true);
            // Battens across the leaf and an iron latch beside them.
            foreach (float cy in new float[] { 0.45f, 1.25f, 2.05f })
                OBox(b, SiegeMat.Beam, V(cx, cy, frontZ + 0.03f), Vector3.right, Vector3.up, Vector3.back,
                    V(1.04f, 0.13f, 0.06f), true);
            // The latch sits 0.37 right of the door's centre, inside the leaf's 0.57 half-width.
            OBox(b, SiegeMat.Iron, V(cx + 0.62f - 0.25f, 1.15f, frontZ), Vector3.right, Vector3.up, Vector3.back,
                V(0.08f, 0.1f, 0.06f), true);
            // Door posts either side with a log lintel laid across them.
            foreach (float s in new[] { -1f, 1f })
            {
                // The posts stand at ±0.64, just outside the 1.14-wide leaf.
                Timber(b, SiegeMat.Beam, V(cx + s * 0.64f, 0f, frontZ),
                    V(cx + s * 0.64f, 2.45f, frontZ), 0.2f, 0.7f, Vector3.back);
            }
            // The lintel reaches 1.0 either side of centre and sits just above the 2.45 posts.
            Timber(b, SiegeMat.Beam, V(cx - 0.62f - 0.38f, 2.52f, frontZ),
                V(cx + 0.62f + 0.38f, 2.52f, frontZ), 0.24f, 0.74f, Vector3.back, 2, SiegeMat.BeamEnd);
            // A stone step before the door.
            OBox(b, SiegeMat.Fieldstone, V(cx, 0.06f, frontZ - 0.55f), Vector3.right, Vector3.up, Vector3.back,
                V(1.7f, 0.12f, 0.55f), false);
            // The faces lie 0.3 outside the footprint, on the outer log surface. They are ordered
            // front, right, back, left, which is the u order used in the loop below.
            var faces = new[] {
                MakeFace(V(r.MinX, 0f, frontZ - 0.3f), V(r.MaxX, 0f, frontZ - 0.3f),
                    V(r.MinX, wallTop, frontZ - 0.3f), V(r.MaxX, wallTop, frontZ - 0.3f), Vector3.back),
                MakeFace(V(r.MaxX + 0.3f, 0f, r.MinZ), V(r.MaxX + 0.3f, 0f, r.MaxZ),
                    V(r.MaxX + 0.3f, wallTop, r.MinZ), V(r.MaxX + 0.3f, wallTop, r.MaxZ), Vector3.right),
                MakeFace(V(r.MaxX, 0f, r.MaxZ + 0.3f), V(r.MinX, 0f, r.MaxZ + 0.3f),
                    V(r.MaxX, wallTop, r.MaxZ + 0.3f), V(r.MinX, wallTop, r.MaxZ + 0.3f), Vector3.forward),
                MakeFace(V(r.MinX - 0.3f, 0f, r.MaxZ), V(r.MinX - 0.3f, 0f, r.MinZ),
                    V(r.MinX - 0.3f, wallTop, r.MaxZ), V(r.MinX - 0.3f, wallTop, r.MinZ), Vector3.left)
            };
            // Up to two windows either side of the door on a long enough front
            // and at most one in each other wall; whether they are round and
            // whether square ones get shutters is rolled once per cabin.
            bool bears = H(seed, 64) < 0.4f;
            bool shutters = H(seed, 65) < 0.5f;
            // Face 0 is the front. Index 2 is the back, and 1 and 3 are the sides.
            for (int u = 0; u < 4; u++)
            {
                WallFace face = faces[u];
                float len = (face.B1 - face.B0).magnitude;
                if (u == 0)
                {
                    // Front windows sit 1.6 from the door's centre, as a fraction of the face. A
                    // length of 6 gives s = 0.5 ± 0.267. Each window has its own chance below 0.85
                    // and its own seed, seed ± 1.
                    if (len >= 5.2f)
                        foreach (float sgn in new[] { -1f, 1f })
                        {
                            if (H(seed, 66 + (int)sgn) < 0.85f)
                                CabinWindow(b, face, 0.5f + sgn * 1.6f / len, 1.45f, bears, shutters, seed + (int)sgn);
                        }
                }
                else if (H(seed, 70 + u) < (u == 2 ? 0.6f : 0.4f))
                    CabinWindow(b, face, 0.5f, 1.45f, bears, shutters, seed + u * 7);
            }
            // Wider cabins hang a lantern beside the door.
            if (H(seed, 75) < 0.6f && wd > StoneDoorSpring)
                Lantern(b, V(cx + (H(seed, 76) < 0.5f ? -1f : 1f) * (0.62f + 0.55f),
                    StairGuardFootClear, frontZ - 0.3f), Vector3.back);
            // Cabin roofs have boarded gables without gable timbers, a fixed 0.95 overhang at both
            // ends, and no dormer.
            var spec = new RoofSpec
            {
                Cover = cover, HalfSpan = half,
                Length = ridgeAlongX ? wd : dp, Rise = rise,
                Eaves = 0.55f, EndsMin = 0.95f, EndsMax = 0.95f, Gable = SiegeMat.Boards,
                WindowRing = SiegeMat.Beam, GableMin = true, GableMax = true,
                Chimney = H(seed, 63) < 0.35f
            };
            // The roof is seated on the wall top, at the footprint centre.
            RoofOn(b, spec, V(cx, wallTop, r.CenterZ), ridgeAlongX, seed);
        }

        // A cabin window: round, or square with optional shutters.
        private static void CabinWindow(Batch b, WallFace f, float s, float y,
            bool round, bool shutters, int seed)
        {
            // Callers pass s as a fraction along the face, with 0.5 at its middle.
            Vector3 at = f.AtY(s, y), up = f.Up(s);
            if (round)
                RoundWindow(b, at, f.X, up, f.N, 0.34f, SiegeMat.Beam, seed);
            else
                SquareWindow(b, at, f.X, up, f.N, 0.78f, 0.9f, seed,
                    shutters, SiegeMat.DoorWood);
        }

        // An outer wall face from its four corners (given base-a, base-b,
        // top-a, top-b) and the direction it looks off the settlement.
        private static WallFace MakeFace(Vector3 b0, Vector3 b1, Vector3 t0, Vector3 t1, Vector3 outward)
        {
            // X is the unit direction from base corner b0 to b1.
            var f = new WallFace { B0 = b0, B1 = b1, T0 = t0, T1 = t1, X = (b1 - b0).normalized };
            // The normal comes from crossing X with the rising edge. It is then flipped to agree
            // with outward, so the corner order does not decide which way the face looks. For the
            // front face, X is +x and the edge is +y, giving +z; that opposes back, so it becomes
            // −z.
            Vector3 n = Vector3.Cross(f.X, t0 - b0).normalized;
            f.N = Vector3.Dot(n, outward) < 0f ? -n : n;
            return f;
        }

        private void Storey(Batch b, SiegeRect bottom, float y0, SiegeRect top, float y1,
            HouseStyle st, bool ground, bool frame)
        {
            // Corners go MinZ front, MaxX right, MaxZ back, MinX left. Wall i spans corner i to
            // corner i+1, and WallDetails treats index 0 as the front and 2 as the back.
            var bottoms = new[] {
                V(bottom.MinX, y0, bottom.MinZ), V(bottom.MaxX, y0, bottom.MinZ),
                V(bottom.MaxX, y0, bottom.MaxZ), V(bottom.MinX, y0, bottom.MaxZ) };
            var tops = new[] {
                V(top.MinX, y1, top.MinZ), V(top.MaxX, y1, top.MinZ),
                V(top.MaxX, y1, top.MaxZ), V(top.MinX, y1, top.MaxZ) };
            var outward = new[] { Vector3.back, Vector3.right, Vector3.forward, Vector3.left };
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4;
                WallFace f = MakeFace(bottoms[i], bottoms[j], tops[i], tops[j], outward[i]);
                // A top rectangle that differs from the bottom makes each wall lean.
                Face(b, st.Wall, f.N, bottoms[i], bottoms[j], tops[j], tops[i]);
                WallDetails(b, f, i, y0, y1, st, ground, frame);
            }
            // An unframed storey gets no corner posts.
            if (!frame) return;
            // Corner posts set just proud of the wall, stopping short of the
            // storey's top.
            float postTop = 1f - 0.42f / (y1 - y0);
            for (int i = 0; i < 4; i++)
            {
                // The push sums the outward directions of the two walls meeting at the corner.
                // Corner 0 (MinX, MinZ) moves by (−0.1, 0, −0.1).
                Vector3 push = (outward[i] + outward[(i + 3) % 4]) * 0.1f;
                Timber(b, SiegeMat.Beam, bottoms[i] + push,
                    Vector3.Lerp(bottoms[i], tops[i], postTop) + push, 0.38f, 0.38f, outward[i]);
            }
        }

        private static void WallDetails(Batch b, WallFace f, int index,
            float y0, float y1, HouseStyle st, bool ground, bool frame)
        {
            float span = (f.B1 - f.B0).magnitude;
            float storey = y1 - y0;
            bool front = index == 0, back = index == 2;
            // Each wall gets a different seed from its index, and upper storeys add 61, so stacked
            // walls vary apart.
            int seed = st.Seed * 7 + index * 131 + (ground ? 0 : 61);
            // Framed walls carry a sill beam under the eaves; upper storeys add
            // a cap at the floor and, when tall, a second cap higher up.
            bool upper = !ground && storey > 3.5f;
            // The sill sits 0.3 below the storey top when framed, and 0.42 below when not.
            float sillTop = y1 - (frame ? 0.3f : 0.42f);
            // Upper storeys start their brace zone 0.6 up, above the floor cap. Tall upper storeys
            // end it at the second cap, 2.05 up.
            float capLow = ground ? y0 : y0 + 0.6f;
            float capTop = upper ? y0 + 2.05f : sillTop;
            const float clapX = 0.07f;
            const float webX = 0.07f;
            if (frame)
            {
                Timber(b, SiegeMat.Beam, f.AtY(0f, sillTop) + f.N * 0.08f,
                    f.AtY(1f, sillTop) + f.N * 0.08f, 0.24f, 0.18f, f.N);
                if (!ground)
                    Timber(b, SiegeMat.Beam, f.AtY(0f, capLow) + f.N * clapX,
                        f.AtY(1f, capLow) + f.N * clapX, 0.2f, 0.16f, f.N);
                if (upper)
                    Timber(b, SiegeMat.Beam, f.AtY(0f, capTop) + f.N * clapX,
                        f.AtY(1f, capTop) + f.N * clapX, 0.2f, 0.16f, f.N);
            }

            // The wall is split into panels by studs: the ground-floor front
            // by its width, every other wall about one panel per 2.2 m.
            int studs = ground && front
                ? (span < 4.3f ? 1 : (span > 9.5f ? 5 : 3))
                : Mathf.Max(1, Mathf.RoundToInt(span / StairGuardFootClear));
            // Only interior studs are drawn, at i/studs. The corner posts from Storey stand at the
            // ends.
            if (frame)
                for (int i = 1; i < studs; i++)
                {
                    float t = (float)i / studs;
                    Timber(b, SiegeMat.Beam, f.AtY(t, y0) + f.N * webX,
                        f.AtY(t, sillTop) + f.N * webX, 0.27f, 0.16f, f.N);
                }
            // The ground-floor front always has an odd stud count (1, 3 or 5), so studs / 2 is its
            // middle panel. A span of 6 gives three 2-wide panels, with the door in panel 1.
            float panel = span / studs;
            // This is the height of a window's centre above the storey floor.
            float frameTop = ground ? y0 + 1.45f : y0 + 1.2f;
            for (int i = 0; i < studs; i++)
            {
                float s0 = (float)i / studs, s1 = (float)(i + 1) / studs;
                float ss = (s0 + s1) * 0.5f;
                // The door stands in the middle panel of the ground-floor front.
                if (ground && front && i == studs / 2)
                {
                    // The door is 1.1 wide and at most 2.15 tall, kept 0.45 below the storey top.
                    // It gets a hood when H(seed, 1) is below 0.55.
                    Door(b, f.AtY(ss, y0), f.X, f.Up(ss), f.N, 1.1f, Mathf.Min(2.15f, storey - 0.45f), H(seed, 1) < 0.55f);
                    // A lantern beside the door, on either side.
                    if (st.Lantern && span > 3.2f)
                    {
                        // The lantern stands 1.05 to one side of the door, turned into a fraction
                        // of the span. A span of 6 moves it ±0.175.
                        float ls = ss + (H(seed, 2) < 0.5f ? -1f : 1f) * 1.05f / span;
                        Lantern(b, f.AtY(ls, y0 + Mathf.Min(StairGuardFootClear, storey - 0.55f)) + f.N * 0.03f, f.N);
                    }
                }
                else
                {
                    // A window needs a panel wider than 1.25 and a storey taller than 2.3 (ground)
                    // or 1.85 (upper). Its chance is below 0.88 on the front, 0.5 on the back, and
                    // 0.35 on the sides.
                    bool window = panel > 1.25f && storey > (ground ? 2.3f : 1.85f)
                        && H(seed, 10 + i) < (front ? 0.88f : back ? 0.5f : 0.35f);
                    if (window)
                    {
                        Vector3 wc = f.AtY(ss, frameTop);
                        Vector3 wup = f.Up(ss);
                        // Round and square styles are fixed for the house. Mixed decides each
                        // panel through H(seed, 20 + i).
                        WindowKind kind = st.Windows == WindowKind.Round ? WindowKind.Round
                            : st.Windows == WindowKind.Mixed && H(seed, 20 + i) < 0.5f ? WindowKind.Round
                            : WindowKind.Square;
                        if (kind == WindowKind.Round)
                            RoundWindow(b, wc, f.X, wup, f.N, 0.36f, SiegeMat.Fieldstone, seed + i);
                        else
                            SquareWindow(b, wc, f.X, wup, f.N,
                                Mathf.Min(0.82f, panel - 0.55f), ground ? 0.95f : 0.9f, seed + i,
                                st.Shutters && panel > 1.9f && H(seed, 30 + i) < 0.7f, st.ShutterMat,
                                st.Boxes && H(seed, 40 + i) < 0.5f);
                    }
                    else if (frame && panel > 1f && capTop - capLow > 1.2f)
                    {
                        // A diagonal brace across an empty panel, leaning
                        // alternately left and right.
                        bool leftSplay = i % 2 == 1;
                        // An odd panel's brace runs from near its right edge at the bottom to 30%
                        // in from its left edge at the top. An even panel's brace is the mirror
                        // image.
                        float ks = leftSplay ? s1 - 0.03f : s0 + 0.03f;
                        float fs = leftSplay ? s0 + (s1 - s0) * 0.3f : s1 - (s1 - s0) * 0.3f;
                        Timber(b, SiegeMat.Beam, f.AtY(ks, capLow + 0.1f) + f.N * 0.06f,
                            f.AtY(fs, capTop - 0.1f) + f.N * 0.06f, 0.2f, 0.14f, f.N);
                    }
                    // Tall upper fronts and backs may add a small round window 0.75 above the
                    // second cap.
                    if (upper && panel > 1.1f && (front || back) && H(seed, 50 + i) < 0.55f)
                        RoundWindow(b, f.AtY(ss, capTop + 0.75f), f.X, f.Up(ss), f.N, 0.3f, SiegeMat.Beam, seed + 90 + i);
                }
            }
        }

        // Footing stones around a footprint, the front left open at the door
        // and the flanks set lower.
        private static void Foundation(Batch b, SiegeRect r, float height, int seed)
        {
            float cx = r.CenterX;
            // The front is split around a 1.7-wide gap centred on the door. The front and back
            // runs extend 0.06 past the corners, and the side stones stand at 0.8 of the height.
            FootStones(b, V(r.MinX - 0.06f, 0f, r.MinZ), V(cx - 0.85f, 0f, r.MinZ), Vector3.back, height, seed);
            FootStones(b, V(cx + 0.85f, 0f, r.MinZ), V(r.MaxX + 0.06f, 0f, r.MinZ), Vector3.back, height, seed + 1);
            FootStones(b, V(r.MaxX, 0f, r.MinZ), V(r.MaxX, 0f, r.MaxZ), Vector3.right, height * 0.8f, seed + 2);
            FootStones(b, V(r.MaxX + 0.06f, 0f, r.MaxZ), V(r.MinX - 0.06f, 0f, r.MaxZ), Vector3.forward, height, seed + 3);
            FootStones(b, V(r.MinX, 0f, r.MaxZ), V(r.MinX, 0f, r.MinZ), Vector3.left, height * 0.8f, seed + 4);
        }

        // A row of rough stones along one wall foot, each a little skewed and
        // of its own length and height; a short remainder joins the last one.
        private static void FootStones(Batch b, Vector3 from, Vector3 to, Vector3 outward, float height, int seed)
        {
            Vector3 dir = to - from;
            float len = dir.magnitude;
            // Runs shorter than 0.3 get no stones.
            if (len < 0.3f) return;
            dir /= len;
            int n = 0;
            for (float at = 0f; at < len - 0.1f; n++)
            {
                float stone = 0.5f + 0.5f * H(seed, 400 + n);
                // If less than 0.35 would be left after this stone, it takes the rest of the run.
                // For a run of 1.2: a 0.8 stone leaves 0.4 and is kept, then the next stone is cut
                // to 0.4.
                if (len - at - stone < 0.35f) stone = len - at;
                // Each stone stands 0.75 to 1.15 times the given height.
                float tall = height * (0.75f + 0.4f * H(seed, 450 + n));
                float proud = 0.06f + 0.1f * H(seed, 500 + n);
                float thick = proud + 0.25f;
                float skew = (H(seed, 550 + n) - 0.5f) * 0.12f;
                // The skew turns the stone about y by up to ±0.06 radians. along and face stay
                // perpendicular.
                Vector3 along = dir * Mathf.Cos(skew) + outward * Mathf.Sin(skew);
                Vector3 face = outward * Mathf.Cos(skew) - dir * Mathf.Sin(skew);
                // The outer face stands proud of the wall line by proud, and the stone reaches
                // 0.25 behind it. It is sunk 0.05 into the ground.
                Vector3 centre = from + dir * (at + stone * 0.5f) + outward * (proud - thick * 0.5f)
                    + Vector3.up * (tall * 0.5f - 0.05f);
                // Each stone is 0.05 shorter than its slot, which leaves a joint.
                OBox(b, SiegeMat.Fieldstone, centre, along, Vector3.up, face, V(stone - 0.05f, tall, thick), false);
                at += stone;
            }
        }

        // Dressed corner stones up one corner, long and short faces
        // alternating course by course.
        private static void Quoins(Batch b, Vector3 corner, float sx, float sz, float y0, float y1, int seed)
        {
            int course = 0;
            // Courses are laid every 0.5, each 0.42 tall after a 0.04 joint. They stop once fewer
            // than 0.2 remain below y1, and the last course is cut to y1.
            for (float y = y0; y < y1 - 0.2f; y += 0.5f, course++)
            {
                float top = Mathf.Min(y + 0.46f, y1);
                // Long and short faces swap between courses, so each wall alternates 0.8 and 0.48
                // stones.
                float lx = course % 2 == 0 ? 0.8f : 0.48f;
                float lz = course % 2 == 0 ? 0.48f : 0.8f;
                float jx = (H(seed, 600 + course) - 0.5f) * 0.08f;
                float jz = (H(seed, 620 + course) - 0.5f) * 0.08f;
                // Each stone stands 0.09 proud of the corner and reaches inward. At a MaxX corner
                // with lx 0.8, it spans from corner − 0.71 to corner + 0.09, plus up to ±0.04 of
                // jitter.
                Vector3 centre = V(corner.x + sx * (0.09f - lx * 0.5f + jx), (y + top) * 0.5f,
                    corner.z + sz * (0.09f - lz * 0.5f + jz));
                Box(b, SiegeMat.Fieldstone, centre, V(lx, top - y - 0.04f, lz), false);
            }
        }

        // A battened door with a brace and latch, posts and a lintel, a step
        // stone, and optionally a slanted hood on two struts.
        private static void Door(Batch b, Vector3 foot, Vector3 x, Vector3 y, Vector3 n,
            float dw, float dh, bool hood)
        {
            OBox(b, SiegeMat.DoorWood, foot + y * dh * 0.5f + n * 0.04f, x, y, n, V(dw, dh, 0.08f), false);
            foreach (float t in new[] { 0.2f, 0.55f, 0.88f })
                OBox(b, SiegeMat.Beam, foot + y * (dh * t) + n * 0.1f, x, y, n, V(dw - 0.1f, 0.13f, 0.05f), false);
            // A diagonal brace crosses the leaf, rising from 22% to 53% of the door's height.
            Timber(b, SiegeMat.Beam, foot + x * (-dw * 0.5f + 0.15f) + y * (dh * 0.22f) + n * 0.1f,
                foot + x * (dw * 0.5f - 0.15f) + y * (dh * 0.53f) + n * 0.1f, 0.11f, 0.05f, n);
            OBox(b, SiegeMat.Iron, foot + x * (dw * 0.5f - 0.18f) + y * (dh * 0.45f) + n * 0.15f,
                x, y, n, V(0.08f, 0.1f, 0.06f), false);
            // The posts stand 0.1 outside the leaf's edges and rise 0.08 above it.
            foreach (float s in new[] { -1f, 1f })
                Timber(b, SiegeMat.Beam, foot + x * s * (dw * 0.5f + 0.1f) + n * 0.09f,
                    foot + x * s * (dw * 0.5f + 0.1f) + y * (dh + 0.08f) + n * 0.09f, 0.2f, 0.2f, n);
            // The lintel overhangs each post by 0.22.
            Timber(b, SiegeMat.Beam, foot - x * (dw * 0.5f + 0.32f) + y * (dh + 0.16f) + n * 0.11f,
                foot + x * (dw * 0.5f + 0.32f) + y * (dh + 0.16f) + n * 0.11f, 0.24f, 0.26f, n, 2, SiegeMat.BeamEnd);
            // The step stone lies 0.3 out from the wall and 0.5 wider than the door.
            OBox(b, SiegeMat.Fieldstone, foot + n * 0.3f + y * 0.06f, x, y, n, V(dw + 0.5f, 0.12f, 0.55f), false);
            if (!hood) return;
            // The hood plate is tilted 24°, so it slopes down and away from the wall.
            float tilt = 24f * Mathf.Deg2Rad;
            Vector3 hoodUp = (y * Mathf.Cos(tilt) + n * Mathf.Sin(tilt)).normalized;
            Vector3 hoodOut = (n * Mathf.Cos(tilt) - y * Mathf.Sin(tilt)).normalized;
            OBox(b, SiegeMat.Beam, foot + y * (dh + 0.52f) + n * 0.36f, x, hoodUp, hoodOut,
                V(dw + 0.8f, 0.1f, 0.72f), true);
            // The struts run from the lintel up and out to the underside of the hood.
            foreach (float s in new[] { -1f, 1f })
                Timber(b, SiegeMat.Beam, foot + x * s * (dw * 0.5f + 0.2f) + y * (dh + 0.02f) + n * 0.06f,
                    foot + x * s * (dw * 0.5f + 0.2f) + y * (dh + 0.42f) + n * 0.56f, 0.09f, 0.09f, x);
        }
    }
}
