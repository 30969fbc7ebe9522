/*
 * Builds the furnishing and dressing geometry for a siege scene: a feasting table with benches and
 * place settings, a ring chandelier, a hanging lamp, a wall fireplace, a long hearth pit, a church
 * in stone or timber, and the ornament of a keep. Each method appends primitives to a
 * caller-supplied Batch, and any fire goes into a separate flames Batch. Some methods also
 * register named box colliders or a hall light. Variation comes from seeds fed to Hash and H,
 * offset per element so neighbouring pieces differ. Temple picks StoneChurch or TimberChurch from
 * Stone and then adds the front banners.
 */
using System;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        /// <summary>
        /// Lays out a table centred on centre, running along X, or along Z when alongZ is set. c is
        /// the unit axis along the table and d the axis across it, so the same offsets serve both
        /// orientations.
        /// </summary>
        private void LongTable(Batch b, Batch flames, Vector3 centre, float length, bool alongZ, int seed)
        {
            // Maps a size given as (along, height, across) onto world axes, putting the along
            // extent into z when alongZ is set.
            Vector3 Size(float s, float t, float wide) => alongZ ? V(wide, t, s) : V(s, t, wide);
            Vector3 c = alongZ ? Vector3.forward : Vector3.right;
            Vector3 d = alongZ ? Vector3.right : Vector3.forward;
            Box(b, SiegeMat.Planks, centre + V(0f, 0.76f, 0f), Size(length, 0.07f, 1.05f), false);
            // Three trestles, each inset 0.45 from an end, plus one at the middle; for length 4
            // they sit at -1.55, 0 and 1.55.
            foreach (float along in new[] { -length * 0.5f + 0.45f, 0f, length * 0.5f - 0.45f })
            {
                Box(b, SiegeMat.Timber, centre + c * along + V(0f, 0.04f, 0f), Size(0.16f, 0.76f, 0.82f), false);
                Box(b, SiegeMat.Timber, centre + c * along, Size(0.22f, 0.1f, 0.95f), false);
            }
            // The stretcher's length, length - 0.9, is exactly the distance between the two end
            // trestles, which sit 0.45 in from each end.
            Box(b, SiegeMat.Timber, centre + V(0f, 0.30f, 0f), Size(length - 0.9f, 0.08f, 0.08f), false);
            foreach (float side in new[] { -1f, 1f })
            {
                // Benches sit 0.98 either side of the table's centreline, measured along the
                // across axis d.
                Vector3 bench = centre + d * side * 0.98f;
                Box(b, SiegeMat.Planks, bench + V(0f, 0.42f, 0f), Size(length, 0.06f, 0.36f), false);
                foreach (float along in new[] { -length * 0.5f + 0.35f, length * 0.5f - 0.35f })
                    Box(b, SiegeMat.Timber, bench + c * along, Size(0.08f, 0.42f, 0.3f), false);
                // Each bench gets its own collider, separate from the table's, so the gap between
                // bench and table stays open.
                BoxCollider("Keep bench", bench + V(0f, 0.24f, 0f), Size(length, 0.48f, 0.42f));
            }
            BoxCollider("Keep table", centre + V(0f, 0.42f, 0f), Size(length, 0.84f, 1.05f));
            // One place per 1.1 units of length, with at least two; length 5 gives floor(4.54) = 4
            // places, and length 1.5 is raised from 1 to 2.
            int places = Mathf.Max(2, Mathf.FloorToInt(length / 1.1f));
            for (int i = 0; i < places; i++)
            {
                // Each place sits at the middle of an equal slot; with length 4.4 and 4 places,
                // place 0 lands at -2.2 + 0.5 * 1.1 = -1.65.
                float along = -length * 0.5f + (i + 0.5f) * length / places;
                foreach (float side in new[] { -1f, 1f })
                {
                    // Settings sit 0.30 either side of the centreline at height 0.83, on the
                    // tabletop.
                    Vector3 at = centre + c * along + d * side * 0.30f + V(0f, 0.83f, 0f);
                    // A pewter plate at each place, with a gold cup beside most of them.
                    Frustum(b, SiegeMat.Iron, at, 0.15f, 0.19f, 0.025f, 10);
                    // The key i * 2 + 0 or 1 is distinct for every setting on both sides, so each
                    // cup is decided on its own; a cup appears when the hash exceeds 0.30.
                    if (Hash(i * 2 + (side < 0 ? 0 : 1), seed) > 0.30f)
                        Frustum(b, SiegeMat.Gold, at + c * 0.27f + d * side * 0.05f, 0.04f, 0.055f, 0.15f, 8);
                }
                // Centreline pieces alternate by place. Even places get a candle in an iron dish.
                // Odd places get either a hay rock or a brick frustum, chosen by a hash on seed +
                // 5.
                Vector3 middle = centre + c * along + V(0f, 0.83f, 0f);
                if (i % 2 == 0)
                {
                    // The candle's base sits 0.05 up, and the candle is 0.2 tall, so the flame at
                    // 0.25 starts at its tip.
                    Frustum(b, SiegeMat.Iron, middle, 0.08f, 0.05f, 0.05f, 8);
                    Frustum(b, SiegeMat.Plaster, middle + V(0f, 0.05f, 0f), 0.035f, 0.035f, 0.2f, 6);
                    Flame(flames, middle + V(0f, 0.25f, 0f), 0.10f, 0.035f);
                }
                else if (Hash(i, seed + 5) > 0.5f)
                    Rock(b, SiegeMat.Hay, middle + V(0f, 0.06f, 0f), alongZ ? V(0.18f, 0.12f, 0.30f) : V(0.30f, 0.12f, 0.18f), seed + i);
                else
                    Frustum(b, SiegeMat.Brick, middle, 0.09f, 0.07f, 0.26f, 8);
            }
        }

        /// <summary>
        /// Hangs a ring of the given radius at centre's height. Three rods run from the ring to one
        /// point at ceiling height, and eight candles stand on the ring.
        /// </summary>
        private static void Chandelier(Batch b, Batch flames, Vector3 centre, float radius, float ceiling)
        {
            // Twelve short links make the ring read as a circle, not a hexagon.
            for (int l = 0; l < 12; l++)
            {
                // a and c are the start and end angles of one link; link 11 ends at 2π, which
                // closes the ring back at angle 0.
                float a = l * Mathf.PI * 2f / 12f;
                float c = (l + 1) * Mathf.PI * 2f / 12f;
                Beam(b, SiegeMat.Iron, centre + V(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius),
                    centre + V(Mathf.Cos(c) * radius, 0f, Mathf.Sin(c) * radius), 0.07f, 0.09f);
            }
            // The three rods start 120 degrees apart on the ring and all meet at a single point
            // above centre.
            for (int suspender = 0; suspender < 3; suspender++)
            {
                float a = suspender * Mathf.PI * 2f / 3f;
                Beam(b, SiegeMat.Iron, centre + V(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius),
                    V(centre.x, ceiling, centre.z), 0.025f, 0.025f);
            }
            for (int candle = 0; candle < 8; candle++)
            {
                // The half-step offset puts the candles at 22.5, 67.5 and so on, up to 337.5
                // degrees, so none lands on the rod joints at 0, 120 or 240 degrees.
                float a = (candle + 0.5f) * Mathf.PI * 2f / 8f;
                // The 0.045 lift stands each candle on top of the ring rather than inside it.
                Vector3 at = centre + V(Mathf.Cos(a) * radius, 0.045f, Mathf.Sin(a) * radius);
                Frustum(b, SiegeMat.Plaster, at, 0.035f, 0.035f, 0.18f, 6);
                // The flame starts at the candle's top, 0.18 above its base.
                Flame(flames, at + V(0f, 0.18f, 0f), 0.10f, 0.035f);
            }
        }

        /// <summary>
        /// Builds a lamp at at, hung by a rod that runs from 0.2 above it straight up to height
        /// hookY.
        /// </summary>
        private static void HangingLamp(Batch b, Batch flames, Vector3 at, float hookY)
        {
            Beam(b, SiegeMat.Iron, at + V(0f, 0.2f, 0f), V(at.x, hookY, at.z), 0.03f, 0.03f);
            // An iron shade around the burner.
            Frustum(b, SiegeMat.Iron, at, 0.12f, 0.30f, 0.20f, 10, false, true, 0f);
            // A thin dark disc 0.02 thick near the top of the shade, 0.18 up.
            Frustum(b, SiegeMat.Shadow, at + V(0f, 0.18f, 0f), 0.28f, 0.27f, 0.02f, 10);
            // The flame sits at 0.2, the same height where the rod begins.
            Flame(flames, at + V(0f, 0.2f, 0f), 0.22f, 0.07f);
        }

        /// <summary>
        /// Builds a fireplace against a wall whose face is at z = wallZ, projecting 0.9 toward
        /// lower z and centred on x = fx. Its opening is 1.8 wide and 1.35 high, and a chimney
        /// breast rises above the opening to the ceiling.
        /// </summary>
        private void Fireplace(Batch b, Batch flames, float fx, float wallZ, float ceiling)
        {
            // inner is the fireplace's front face, and everything else is placed relative to it.
            float inner = wallZ - 0.9f;
            Block(b, SiegeMat.StoneLight, V(fx - 1.6f, 0f, inner), V(fx - 0.9f, 1.35f, wallZ), false);
            Block(b, SiegeMat.StoneLight, V(fx + 0.9f, 0f, inner), V(fx + 1.6f, 1.35f, wallZ), false);
            // The firebox back starts 0.55 behind the front face, so the opening is 0.55 deep
            // between the cheeks at fx ± 0.9.
            Block(b, SiegeMat.StoneDark, V(fx - 0.9f, 0f, inner + 0.55f), V(fx + 0.9f, 1.35f, wallZ), false);
            Block(b, SiegeMat.StoneLight, V(fx - 1.6f, 1.35f, inner), V(fx + 1.6f, ceiling, wallZ), true);
            // The mantel overhangs the cheeks by 0.12 on each side and projects 0.14 in front of
            // the face.
            Block(b, SiegeMat.Timber, V(fx - 1.72f, 1.35f, inner - 0.14f), V(fx + 1.72f, 1.59f, inner + 0.1f), false);
            // A dark stone hearth slab under the logs.
            Block(b, SiegeMat.StoneDark, V(fx - 1.72f, 0f, inner - 0.65f), V(fx + 1.72f, 0.08f, inner + 0.55f), false);
            // fireZ is half of the 0.55 opening depth behind the front face, so the logs sit
            // mid-firebox.
            float fireZ = inner + 0.275f;
            // The two logs have different end heights and z offsets, so they cross at slight
            // angles instead of lying parallel.
            Log(b, SiegeMat.Timber, V(fx - 0.6f, 0.16f, fireZ - 0.12f), V(fx + 0.55f, 0.2f, fireZ + 0.05f), 0.10f);
            Log(b, SiegeMat.Timber, V(fx - 0.5f, 0.2f, fireZ + 0.12f), V(fx + 0.6f, 0.14f, fireZ - 0.08f), 0.09f);
            // Five flames at fx - 0.5 to fx + 0.5 in steps of 0.25, alternating back and forward
            // in z; the middle one, flame 2, is the tallest at 0.7.
            for (int flame = 0; flame < 5; flame++)
                Flame(flames, V(fx - 0.5f + flame * 0.25f, 0.2f, fireZ + (flame % 2 == 0 ? -0.05f : 0.06f)),
                    flame == 2 ? 0.7f : 0.45f, 0.16f);
            // The light sits 0.7 in front of the fireplace face, at height 0.95.
            HallLight(V(fx, 0.95f, inner - 0.7f), 9.5f, StoneDoorHalf);
            // A single collider covers the whole stack: 3.2 wide to match the fx ± 1.6 cheeks, the
            // full ceiling height, and 0.9 deep from inner to wallZ.
            BoxCollider("Keep fireplace", V(fx, ceiling * 0.5f, (inner + wallZ) * 0.5f), V(3.2f, ceiling, 0.9f));
        }

        /// <summary>
        /// Builds an open fire pit 1.5 deep in z, running halfLength either side of centre along x.
        /// </summary>
        private void LongHearth(Batch b, Batch flames, Vector3 centre, float halfLength)
        {
            // Only centre's x and z are used, and all heights below are measured from y = 0.
            float lo = centre.x - halfLength, hi = centre.x + halfLength;
            float front = centre.z - 0.75f, back = centre.z + 0.75f;
            // The two long kerbs run the full length, and the end kerbs fit between them, so no
            // two stones overlap at the corners.
            Block(b, SiegeMat.StoneDark, V(lo, 0f, front), V(hi, 0.3f, front + 0.26f), false);
            Block(b, SiegeMat.StoneDark, V(lo, 0f, back - 0.26f), V(hi, 0.3f, back), false);
            Block(b, SiegeMat.StoneDark, V(lo, 0f, front + 0.26f), V(lo + 0.26f, 0.3f, back - 0.26f), false);
            Block(b, SiegeMat.StoneDark, V(hi - 0.26f, 0f, front + 0.26f), V(hi, 0.3f, back - 0.26f), false);
            // The pit is dark against the stone surround so the small fire inside it reads.
            Face(b, SiegeMat.Shadow, Vector3.up, V(lo + 0.26f, 0.12f, front + 0.26f),
                V(hi - 0.26f, 0.12f, front + 0.26f), V(hi - 0.26f, 0.12f, back - 0.26f),
                V(lo + 0.26f, 0.12f, back - 0.26f));
            // Fires start 0.6 in from lo and repeat every 1.1 while staying more than 0.5 short of
            // hi. With lo = -3 and hi = 3 this gives x = -2.4, -1.3, -0.2, 0.9 and 2.0.
            for (float x = lo + 0.6f; x < hi - 0.5f; x += 1.1f)
            {
                Log(b, SiegeMat.Timber, V(x - 0.45f, 0.2f, centre.z - 0.15f), V(x + 0.45f, 0.24f, centre.z + 0.1f), 0.10f);
                // The main flame's height is 0.65 plus 0.2 times a hash keyed on x * 10 truncated
                // to an integer, so fires at different x vary.
                Flame(flames, V(x, 0.2f, centre.z), 0.65f + 0.2f * Hash((int)(x * 10f), 5), 0.20f);
                Flame(flames, V(x + 0.45f, 0.2f, centre.z + 0.12f), 0.4f, 0.14f);
            }
            // The collider covers the full kerb outline and is 0.4 tall, centred at 0.2.
            BoxCollider("Keep hearth", V(centre.x, 0.2f, centre.z), V(hi - lo, 0.4f, back - front));
        }

        /// <summary>
        /// Uses one town-derived seed for both church styles. The wall height is 8.5 when Stone is
        /// set and 5.5 otherwise. The banners go 4 either side of r.CenterX, hanging 0.5 below the
        /// wall top.
        /// </summary>
        private void Temple(SiegeBattleGeometry.Batch b, SiegeRect r, Vector3 facing)
        {
            int seed = TownSeed(77);
            float wall = Stone ? 8.5f : 5.5f;
            if (Stone) StoneChurch(b, r, wall, seed);
            else TimberChurch(b, r, wall, seed);
            float front = r.CenterX;
            // Two banners hang on the front wall, either side of the door.
            float faceZ = r.MinZ - 0.2f;
            Banner(b, V(front - 4f, wall - 0.5f, faceZ), 1.8f, StoneDoorSpring, Vector3.back);
            Banner(b, V(front + 4f, wall - 0.5f, faceZ), 1.8f, StoneDoorSpring, Vector3.back);
        }

        /// <summary>
        /// Builds a plastered nave on r with its front at MinZ. A stone tower with a belfry and a
        /// four-sided spire overlaps the front wall, stone steps lead up to an arched door, and the
        /// roof is gabled at both ends.
        /// </summary>
        private void StoneChurch(SiegeBattleGeometry.Batch b, SiegeRect r, float wall, int seed)
        {
            float cx = r.CenterX, width = r.MaxX - r.MinX;
            // The tower is always built; steeple only switches the spire material between Slate
            // and Beam, and the roof cover between FanSlate and DoubleRow.
            bool steeple = H(seed, 1) < 0.5f;
            SiegeMat cover = steeple ? SiegeMat.Slate : SiegeMat.Beam;
            Block(b, SiegeMat.PlasterCream, V(r.MinX, 0f, r.MinZ), V(r.MaxX, wall, r.MaxZ), false);
            // The front footstones stop 2.7 either side of the centre, leaving room for the tower,
            // whose base spans cx ± 2.6.
            FootStones(b, V(r.MinX - 0.06f, 0f, r.MinZ), V(cx - 2.6f - 0.1f, 0f, r.MinZ), Vector3.back, 1.1f, seed);
            FootStones(b, V(cx + 2.6f + 0.1f, 0f, r.MinZ), V(r.MaxX + 0.06f, 0f, r.MinZ), Vector3.back, 1.1f, seed + 1);
            // The remaining runs go around the right, back and left walls, each with that face's
            // outward direction.
            FootStones(b, V(r.MaxX, 0f, r.MinZ), V(r.MaxX, 0f, r.MaxZ), Vector3.right, 1.1f, seed + 2);
            FootStones(b, V(r.MaxX + 0.06f, 0f, r.MaxZ), V(r.MinX - 0.06f, 0f, r.MaxZ), Vector3.forward, 1.1f, seed + 3);
            FootStones(b, V(r.MinX, 0f, r.MaxZ), V(r.MinX, 0f, r.MinZ), Vector3.left, 1.1f, seed + 4);
            // The sign arguments point each set of corner quoins outward in x and z.
            Quoins(b, V(r.MinX, 0f, r.MinZ), -1f, -1f, 1f, wall, seed);
            Quoins(b, V(r.MaxX, 0f, r.MinZ), 1f, -1f, 1f, wall, seed + 1);
            Quoins(b, V(r.MaxX, 0f, r.MaxZ), 1f, 1f, 1f, wall, seed + 2);
            Quoins(b, V(r.MinX, 0f, r.MaxZ), -1f, 1f, 1f, wall, seed + 3);
            // Arched side windows along both flanks with buttresses between them, and a round
            // window in the back gable.
            int bay = 0;
            // Flank windows start 6.5 behind the front, clear of the tower, which reaches MinZ +
            // 5.1. They repeat every 3.5 until StoneDoorHalf short of the back, and bay counts the
            // steps for seeding.
            for (float z = r.MinZ + 6.5f; z < r.MaxZ - StoneDoorHalf;
                z += 3.5f, bay++)
            {
                foreach (float side in new[] { -1f, 1f })
                {
                    float gx = side < 0f ? r.MinX : r.MaxX;
                    // along is flipped between the two flanks, so each window's frame is oriented
                    // the same way relative to its outward normal.
                    Vector3 outward = V(side, 0f, 0f), along = V(0f, 0f, -side);
                    ArchWindow(b, V(gx, 3.5f, z), along, Vector3.up, outward,
                        1.1f, 2.9f, seed + bay * 7 + (int)side, SiegeMat.Glow);
                    // Buttresses fall halfway between windows, 1.75 being half the 3.5 spacing.
                    // One is skipped if it would land within 1.2 of the back wall.
                    float armZ = z + 1.75f;
                    if (armZ < r.MaxZ - 1.2f)
                        Buttress(b, V(gx, 0f, armZ), outward, wall, seed + bay * 11 + (int)side);
                }
            }
            RoundWindow(b, V(cx, wall - 2.3f, r.MaxZ), Vector3.left, Vector3.up, Vector3.forward,
                0.95f, SiegeMat.Fieldstone, seed + 5);
            // A pitched roof with plastered gable ends; a steeple rises over the threshold.
            SiegeBattleGeometry.RoofSpec church = new SiegeBattleGeometry.RoofSpec();
            church.Cover = steeple ? SiegeBattleGeometry.RoofCover.FanSlate : SiegeBattleGeometry.RoofCover.DoubleRow;
            church.HalfSpan = width * 0.5f;
            church.Length = r.MaxZ - r.MinZ;
            // The roof rise is the larger of 5.5 and 0.48 times the width; width 14 gives 6.72,
            // while width 10 gives 4.8, which is raised to 5.5.
            church.Rise = Mathf.Max(5.5f, width * 0.48f);
            church.Eaves = ScaffoldHeight;
            church.EndsMin = 0.5f;
            church.EndsMax = 0.6f;
            church.Gable = SiegeMat.PlasterCream;
            church.WindowRing = SiegeMat.Fieldstone;
            church.GableMin = true;
            church.GableMax = true;
            RoofOn(b, church, V(cx, wall, r.CenterZ), false, seed);
            // The tower centre is 2.5 behind the front face, so its ±2.6 block stands 0.1 proud of
            // the front wall.
            Vector3 spire = V(cx, 0f, r.MinZ + 2.6f - 0.1f);
            // The solid tower rises to wall + 4.2, and the open belfry adds 3.2 above that.
            float steepleBase = wall + 4.2f, belfry = 3.2f, steepleTop = steepleBase + belfry;
            Block(b, SiegeMat.CastleStone, spire + V(-2.6f, 0f, -2.6f), spire + V(2.6f, steepleBase, 2.6f), false);
            // Tower footstones run only outside x ± 1.75, leaving a 3.5 gap around the door.
            FootStones(b, spire + V(-2.66f, 0f, -2.6f), spire + V(-1.75f, 0f, -2.6f), Vector3.back, 1.3f, seed + 6);
            FootStones(b, spire + V(1.75f, 0f, -2.6f), spire + V(2.66f, 0f, -2.6f), Vector3.back, 1.3f, seed + 7);
            Quoins(b, spire + V(-2.6f, 0f, -2.6f), -1f, -1f, 1.2f, steepleBase, seed + 8);
            Quoins(b, spire + V(2.6f, 0f, -2.6f), 1f, -1f, 1.2f, steepleBase, seed + 9);
            StoneBand(b, spire, 2.62f, 2.62f, steepleBase - 0.45f, 0.5f, 0.22f, seed + 10);
            RoundWindow(b, spire + V(0f, wall + 1.4f, -2.6f), Vector3.right, Vector3.up, Vector3.back,
                0.72f, SiegeMat.Fieldstone, seed + 11);
            // Four corner posts at ±2.1 span the belfry height, leaving open sides between them.
            foreach (float lx in new[] { -1f, 1f })
                foreach (float lz in new[] { -1f, 1f })
                    Timber(b, SiegeMat.CastleStone, spire + V(lx * 2.1f, steepleBase, lz * 2.1f),
                        spire + V(lx * 2.1f, steepleTop, lz * 2.1f), 1f, 1f, Vector3.forward, 0);
            // Arched belfry openings on all four sides.
            for (int side = 0; side < 4; side++)
            {
                // Cycles through the four outward directions in turn. along, found as up crossed
                // with outward, is the horizontal direction lying in that face.
                Vector3 outward = side == 0 ? Vector3.back : side == 1 ? Vector3.right : side == 2 ? Vector3.forward : Vector3.left;
                Vector3 along = Vector3.Cross(Vector3.up, outward);
                ArchStones(b, SiegeMat.Fieldstone, spire + outward * 2.15f + V(0f, steepleTop - 1.75f, 0f),
                    along, Vector3.up, outward, 1.12f, 0.42f, 6, seed + 20 + side);
            }
            // A cap slab overhangs the tower to ±2.85 and straddles steepleTop.
            Block(b, SiegeMat.CastleStone, spire + V(-2.85f, steepleTop - 0.35f, -2.85f), spire + V(2.85f, steepleTop + 0.45f, 2.85f), false);
            // A single bell hung from a crossbeam inside the belfry, dark underneath.
            Timber(b, SiegeMat.Beam, spire + V(-1.7f, steepleBase + 2f, 0f), spire + V(1.7f, steepleBase + 2f, 0f), 0.3f, 0.3f, Vector3.up, 2, SiegeMat.BeamEnd);
            Timber(b, SiegeMat.Iron, spire + V(0f, steepleBase + 1.8f, 0f), spire + V(0f, steepleBase + 2f, 0f), 0.1f, 0.1f, Vector3.forward, 0);
            // The bell runs from steepleBase + 0.6 up to + 1.85, meeting the hanger that comes
            // down from the crossbeam to + 1.8.
            Frustum(b, SiegeMat.Gold, spire + V(0f, steepleBase + 0.6f, 0f), 0.8f, 0.34f, 1.25f, 10);
            // A dark face turned downward at the bell's mouth height.
            Face(b, SiegeMat.Shadow, Vector3.down, spire + V(-0.55f, steepleBase + 0.62f, -0.55f),
                spire + V(0.55f, steepleBase + 0.62f, -0.55f), spire + V(0.55f, steepleBase + 0.62f, 0.55f),
                spire + V(-0.55f, steepleBase + 0.62f, 0.55f));
            // The same radius sizes the eave board, and the spire's base is 0.1 narrower than it.
            float spireRadius = 4.3133097f;
            Frustum(b, SiegeMat.Beam, spire + V(0f, steepleTop + 0.45f, 0f), spireRadius,
                spireRadius - 0.1f, 0.3f, 4, true, true, Mathf.PI * 0.25f);
            // The spire starts at steepleTop + 0.75 and is 8 tall, so its apex is at + 8.75; the
            // finial sits at + 8.6.
            Frustum(b, cover, spire + V(0f, steepleTop + 0.75f, 0f), spireRadius - 0.1f, 0f,
                8f, 4, false, true, Mathf.PI * 0.25f);
            Finial(b, spire + V(0f, steepleTop + 8.6f, 0f));
            // Three stone steps up to the door.
            for (int course = 0; course < 3; course++)
                OBox(b, SiegeMat.Fieldstone, V(cx, 0.1f * (course + 1), r.MinZ - 0.41f - (2 - course) * 0.55f),
                    Vector3.right, Vector3.up, Vector3.back, new Vector3(3.8f - course * 0.3f, 0.2f * (course + 1), 0.62f), false);
            // An arched door with a lantern either side.
            ArchDoor(b, V(cx, 0.6f, r.MinZ - 0.1f), Vector3.right, Vector3.up, Vector3.back, 2.1f, 2.4f, seed + 30);
            // Lanterns hang 1.95 either side of the door, at height 3.1.
            foreach (float side in new[] { -1f, 1f })
                Lantern(b, V(cx + side * 1.95f, 3.1f, r.MinZ - 0.1f), Vector3.back);
        }

        /// <summary>
        /// Builds a log-walled church on r with its front at MinZ. It has a roof gabled at both
        /// ends, crossed timbers beyond each gable, a boarded bell turret on the ridge 30 percent
        /// of the way back, and a strapped plank door.
        /// </summary>
        private void TimberChurch(SiegeBattleGeometry.Batch b, SiegeRect r, float wall, int seed)
        {
            float cx = r.CenterX, width = r.MaxX - r.MinX, length = r.MaxZ - r.MinZ;
            // The half-span hs includes the 0.32 log thickness beyond each wall, and the rise is
            // fixed at 6.5.
            float front = r.MinZ, hs = width * 0.5f + 0.32f, rise = 6.5f;
            // The ratio rise / hs is passed to the log walls; width 8 gives hs 4.32 and a ratio of
            // about 1.5.
            LogWalls(b, r, wall, 0.32f, 0.5f, 0.2f, false, rise / hs, 1.25f, 3f,
                true, SiegeMat.Beam, SiegeMat.BeamEnd, SiegeMat.Beam);
            // A block inset 0.3 from every edge fills the interior up to the wall height.
            Block(b, SiegeMat.DoorWood, V(r.MinX + 0.3f, 0f, r.MinZ + 0.3f), V(r.MaxX - 0.3f, wall, r.MaxZ - 0.3f), false);
            SiegeBattleGeometry.RoofSpec hall = new SiegeBattleGeometry.RoofSpec();
            // The cover choice is kept in hall.Cover and reused later to pick the turret spire's
            // material.
            hall.Cover = H(seed, 2) < 0.5f ? SiegeBattleGeometry.RoofCover.Slate : SiegeBattleGeometry.RoofCover.Thatch;
            hall.HalfSpan = hs;
            hall.Length = length;
            hall.Rise = rise;
            hall.Eaves = 0.68f;
            hall.EndsMin = 1f;
            hall.EndsMax = 1f;
            hall.Gable = SiegeMat.Boards;
            hall.WindowRing = SiegeMat.Beam;
            hall.GableMin = true;
            hall.GableMax = true;
            RoofOn(b, hall, V(cx, wall, r.CenterZ), false, seed);
            // Crossed timbers rise past each gable end.
            foreach (float beamZ in new[] { r.MinZ - 0.95f, r.MaxZ + 0.95f })
            {
                // Each pair of timbers starts 2.8 either side of cx and crosses to 1.1 past the
                // centre, rising 1.6 above the roof rise, 0.95 beyond each gable.
                Timber(b, SiegeMat.Beam, V(cx - 2.8f, wall + StoneDoorSpring, beamZ), V(cx + 1.1f, wall + rise + 1.6f, beamZ), 0.36f,
                    0.26f, Vector3.forward, 2, SiegeMat.BeamEnd);
                Timber(b, SiegeMat.Beam, V(cx + 2.8f, wall + StoneDoorSpring, beamZ), V(cx - 1.1f, wall + rise + 1.6f, beamZ), 0.36f,
                    0.26f, Vector3.forward, 2, SiegeMat.BeamEnd);
            }
            // A boarded bell turret rides the ridge, capped by a spire and finial.
            Vector3 post = V(cx, 0f, r.MinZ + length * 0.3f);
            // The turret's reference height sits 0.4 below the ridge.
            float ridgeY = wall + rise - 0.4f;
            // The turret box is 1.8 square and 2.6 tall, centred 0.9 above ridgeY, so it runs from
            // ridgeY - 0.4 to ridgeY + 2.2.
            OBox(b, SiegeMat.Boards, post + V(0f, ridgeY + 0.9f, 0f), Vector3.right, Vector3.up, Vector3.forward,
                new Vector3(1.8f, 2.6f, 1.8f), false);
            // A dark opening on every face of the turret.
            for (int quarter = 0; quarter < 4; quarter++)
            {
                Vector3 outward = quarter == 0 ? Vector3.back : quarter == 1 ? Vector3.right :
                    quarter == 2 ? Vector3.forward : Vector3.left;
                Vector3 along = Vector3.Cross(Vector3.up, outward);
                // Each opening is centred 0.91 out from the post, just beyond the box's 0.9
                // half-width, and is 0.8 wide by 0.9 tall.
                Vector3 window = post + V(0f, ridgeY + 1.35f, 0f) + outward * 0.91f;
                Face(b, SiegeMat.Shadow, outward, window - along * 0.4f - Vector3.up * 0.45f,
                    window + along * 0.4f - Vector3.up * 0.45f, window + along * 0.4f + Vector3.up * 0.45f,
                    window - along * 0.4f + Vector3.up * 0.45f);
            }
            float bell = ridgeY + 2.42f;
            Frustum(b, SiegeMat.Beam, post + V(0f, ridgeY + StairGuardFootClear, 0f), 1.75f, 1.68f, 0.22f, 4, true, true,
                Mathf.PI * 0.25f);
            // The spire is thatch sheaves when the roof is thatched and slate otherwise. It is 2.6
            // tall, rising from height bell.
            Frustum(b, hall.Cover == SiegeBattleGeometry.RoofCover.Thatch ? SiegeMat.CoarseThatchSheaf : SiegeMat.RoofSlate,
                post + V(0f, bell, 0f), 1.68f, 0f, 2.6f, 4, false, true, Mathf.PI * 0.25f);
            // The finial at ridgeY + 5 sits 0.02 below the spire apex at bell + 2.6.
            Finial(b, post + V(0f, ridgeY + 5f, 0f));
            // A plank door with iron straps, framed by two posts and a lintel.
            OBox(b, SiegeMat.DoorWood, V(cx, 1.75f, front + 0.1f), Vector3.right, Vector3.up, Vector3.back,
                new Vector3(2.4f, 3.5f, 0.08f), true);
            // Three horizontal straps at heights 0.5, 1.75 and 3 sit just in front of the door
            // leaf.
            foreach (float bandY in new[] { 0.5f, 1.75f, 3f })
                OBox(b, SiegeMat.Iron, V(cx, bandY, front + 0.03f), Vector3.right, Vector3.up, Vector3.back,
                    new Vector3(2.25f, 0.12f, 0.05f), false);
            // A single vertical strap runs 0.02 in front of the door face.
            OBox(b, SiegeMat.Iron, V(cx, 1.65f, front - 0.02f), Vector3.right, Vector3.up, Vector3.back,
                new Vector3(0.06f, 3.4f, 0.05f), false);
            foreach (float side in new[] { -1f, 1f })
                Timber(b, SiegeMat.Beam, V(cx + side * (HallDado + 0.04f), 0f, front), V(cx + side * (HallDado + 0.04f), 3.62f, front),
                    0.26f, 0.74f, Vector3.back, 0);
            // The lintel at 3.72 reaches 0.5 past HallDado on each side, overhanging the posts
            // placed at HallDado + 0.04.
            Timber(b, SiegeMat.Beam, V(cx - HallDado - 0.5f, 3.72f, front), V(cx + HallDado + 0.5f, 3.72f, front), 0.3f,
                0.78f, Vector3.back, 2, SiegeMat.BeamEnd);
            // A fieldstone threshold before the door, with a lantern either side.
            OBox(b, SiegeMat.Fieldstone, V(cx, 0.07f, r.MinZ - 0.7f), Vector3.right, Vector3.up, Vector3.back,
                new Vector3(3.4f, 0.14f, 0.7f), false);
            foreach (float side in new[] { -1f, 1f })
                Lantern(b, V(cx + side * StairGuardFootClear, 2.9f, front - 0.32f), Vector3.back);
        }

        /// <summary>
        /// Dresses a keep of the given height standing on r, whose front door is at MinZ centred on
        /// CenterX. It adds a base course, string bands, windows, two bands at the top, merlons,
        /// four corner turrets, a banner and a flag pole.
        /// </summary>
        private void KeepDressing(SiegeBattleGeometry.Batch b, SiegeRect r, float height, float doorHalf, int seed)
        {
            float mx = r.CenterX;
            float clearHalf = doorHalf + 0.7f;  // where the dressing stops, either side of an opening
            // Base course on every face, left open either side of the front door.
            StoneRow(b, SiegeMat.Fieldstone, V(r.MinX - 0.1f, 0f, r.MinZ), V(mx - clearHalf, 0f, r.MinZ),
                Vector3.back, -0.05f, 1.6f, 0.35f, 0.3f, seed);
            // With doorHalf 1.5, clearHalf is 2.2, so the front base course stops 2.2 either side
            // of the centre.
            StoneRow(b, SiegeMat.Fieldstone, V(mx + clearHalf, 0f, r.MinZ), V(r.MaxX + 0.1f, 0f, r.MinZ),
                Vector3.back, -0.05f, 1.6f, 0.35f, 0.3f, seed + 1);
            StoneRow(b, SiegeMat.Fieldstone, V(r.MaxX, 0f, r.MinZ), V(r.MaxX, 0f, r.MaxZ),
                Vector3.right, -0.05f, 1.6f, 0.35f, 0.3f, seed + 2);
            StoneRow(b, SiegeMat.Fieldstone, V(r.MaxX + 0.1f, 0f, r.MaxZ), V(r.MinX - 0.1f, 0f, r.MaxZ),
                Vector3.forward, -0.05f, 1.6f, 0.35f, 0.3f, seed + 3);
            StoneRow(b, SiegeMat.Fieldstone, V(r.MinX, 0f, r.MaxZ), V(r.MinX, 0f, r.MinZ),
                Vector3.left, -0.05f, 1.6f, 0.35f, 0.3f, seed + 4);
            // Each band is added only if it sits at least 2 below the top; a keep of height 12
            // gets the band at 7 but not the one at 13.
            foreach (float bandY in new[] { 7f, 13f })
                if (bandY < height - 2f)
                    StoneBand(b, V(mx, 0f, r.CenterZ), r.MaxX - mx, r.MaxZ - r.CenterZ, bandY, 0.5f, 0.2f, seed + (int)bandY);
            // Openings: lit arched windows and small round windows on the front and both flanks,
            // kept clear of the front door.
            float depth = r.MaxX - r.MinX, length = r.MaxZ - r.MinZ;
            // Front bays: one for the first 6 units of depth, plus one per further 4.2, and at
            // least one. Depth 20 gives floor(14 / 4.2) + 1 = 4 bays.
            int spanBays = Mathf.Max(1, Mathf.FloorToInt((depth - 6f) / 4.2f) + 1);
            int slit = 0;
            for (int i = 0; i < spanBays; i++)
            {
                // Bays are centred on mx, 4.2 apart; with 4 bays they sit at mx - 6.3, -2.1, 2.1
                // and 6.3.
                float ox = mx + (i - (spanBays - 1) * 0.5f) * 4.2f;
                // Arched windows skip bays within StairGuardFootClear of the centre.
                if (Mathf.Abs(ox - mx) > StairGuardFootClear)
                {
                    // Two tiers, at 9 and 14.5. A tier is kept only if its top, oy + 2.4, stays
                    // below height - 1.
                    foreach (float oy in new[] { 9f, 14.5f })
                        if (oy + 2.4f < height - 1f)
                            ArchWindow(b, V(ox, oy, r.MinZ), Vector3.right, Vector3.up, Vector3.back,
                                0.9f, 1.9f, seed + slit * 13 + (int)oy, SiegeMat.Glow);
                }
                // Low round windows need the wider clearance clearHalf + StoneKeepWall from the
                // centre.
                if (Mathf.Abs(ox - mx) > clearHalf + StoneKeepWall)
                    RoundWindow(b, V(ox, 4.6f, r.MinZ), Vector3.right, Vector3.up, Vector3.back,
                        0.4f, SiegeMat.Fieldstone, seed + slit * 17);
                // slit keeps counting into the flank loop, so no flank window reuses a front seed.
                slit++;
            }
            // The flanks use the same bay formula, applied to the keep's length.
            int sideBays = Mathf.Max(1, Mathf.FloorToInt((length - 6f) / 4.2f) + 1);
            for (int i = 0; i < sideBays; i++, slit++)
                foreach (float side in new[] { -1f, 1f })
                {
                    float oz = r.CenterZ + (i - (sideBays - 1) * 0.5f) * 4.2f;
                    Vector3 outward = V(side, 0f, 0f), along = V(0f, 0f, -side);
                    float faceX = side < 0f ? r.MinX : r.MaxX;
                    RoundWindow(b, V(faceX, 4.6f, oz), along, Vector3.up, outward, 0.4f, SiegeMat.Fieldstone, seed + 50 + slit * 7 + (int)side);
                    // 11.4 is 9 + 2.4, the same fit test the front tier at 9 uses.
                    if (11.4f < height - 1f)
                        ArchWindow(b, V(faceX, 9f, oz), along, Vector3.up, outward, 0.9f, 1.9f,
                            seed + 60 + slit * 7 + (int)side, SiegeMat.Glow);
                }
            // Two bands near the top, the second 0.2 wider on each side and higher up.
            StoneBand(b, V(mx, 0f, r.CenterZ), r.MaxX - mx, r.MaxZ - r.CenterZ, height - 1.1f, 0.45f, 0.32f, seed + 70);
            StoneBand(b, V(mx, 0f, r.CenterZ), r.MaxX - mx + 0.2f, r.MaxZ - r.CenterZ + 0.2f, height - 0.62f, 0.62f, 0.2f, seed + 71);
            // Merlons along every face of the parapet, plus corner turrets.
            slit = 0;
            // Merlons every 2 along the front and back, starting 2.6 in from MinX and ending more
            // than 2 short of MaxX.
            for (float am = r.MinX + 2.6f; am < r.MaxX - 2f; am += 2f, slit++)
                foreach (float side in new[] { r.MinZ + 0.1f, r.MaxZ - 0.1f })
                    Merlon(b, V(am, height, side), Vector3.right, seed + slit);
            // The flanks follow the same spacing along z; slit keeps counting so their seeds
            // differ from the front and back merlons.
            for (float am = r.MinZ + 2.6f; am < r.MaxZ - 2f; am += 2f, slit++)
                foreach (float side in new[] { r.MinX + 0.1f, r.MaxX - 0.1f })
                    Merlon(b, V(side, height, am), Vector3.forward, seed + slit);
            SiegeMat cover = H(seed, 90) < 0.5f ? SiegeMat.Slate : SiegeMat.Beam;
            // One turret at each of the four corners, rising 3.2 above the keep.
            foreach (float side in new[] { -1f, 1f })
                foreach (float along in new[] { -1f, 1f })
                    Turret(b, V(side < 0f ? r.MinX : r.MaxX, 0f, along < 0f ? r.MinZ : r.MaxZ), 2f, height + 3.2f, cover);
            // A banner over the main door and a flag pole on the roof.
            Banner(b, V(mx, height - StoneKeepWall, r.MinZ - 0.38f), 3f, 5.2f, Vector3.back);
            // The flag pole stands on the roof at the keep's centre.
            FlagPole(b, V(mx, height, r.CenterZ), 6f, StairGuardFootClear, Vector3.back);
        }
    }
}
