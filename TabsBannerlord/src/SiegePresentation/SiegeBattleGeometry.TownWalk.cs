/*
 * Builds the scenery for sieges and towns as procedural geometry and records the town's data for
 * walking and sight. Keep, log walls, roofs, courtyard props, the camp and artillery are each
 * drawn into a Batch. Emit then turns each Batch into an object under Root. RecordObstacle
 * collects walking-height footprints into _townObstacles while the town is built, so it has to run
 * before TownNavMesh or IndexTownObstacles. TownNavMesh builds a TownNavState that buckets those
 * footprints on an 8 m grid and hands its LevelAt, CellAt and Passable callbacks to NavQuad.Build.
 * IndexTownObstacles fills a second bucket grid that TownSightBlocked searches; until it runs,
 * TownSightBlocked returns false.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Mesh = UnityEngine.Mesh;

namespace TabsBannerlord.SiegePresentation
{
    /// <summary>
    /// Procedural battle scenery for sieges and towns: the keep, log walls and roofs, the
    /// attackers' camp, courtyard props, artillery, and the town's navigation and sight data.
    /// </summary>
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        // ---------------------------------------------------------------- Keep

        private void Keep(Batch b, SiegeRect r, float height)
        {
            float cx = r.CenterX, cz = r.CenterZ;
            float width = r.MaxX - r.MinX, depth = r.MaxZ - r.MinZ;
            // A stone keep is one solid block with dressing, steps, an arched door and lanterns,
            // and it returns early. Everything after this branch is the wooden keep.
            if (Stone)
            {
                Block(b, SiegeMat.CastleStone, V(r.MinX, 0f, r.MinZ), V(r.MaxX, height, r.MaxZ), false);
                KeepDressing(b, r, height, 1.3f, 501);
                // Front steps up to the door.
                for (int step = 0; step < 4; step++)
                    Block(b, SiegeMat.Fieldstone, V(cx - 2f, 0f, r.MinZ - 2.8f + step * 0.7f),
                        V(cx + 2f, 0.4f + step * 0.4f, r.MinZ), false);
                // The sill at 1.6 m meets the top step: step k rises to 0.4 + 0.4k, so step 3
                // reaches 1.6. Its depth is 2.8 - 0.7k, so the steps shrink from 2.8 m to 0.7 m
                // deep toward the wall.
                ArchDoor(b, V(cx, 1.6f, r.MinZ), Vector3.right, Vector3.up, Vector3.back, 2.6f, 1.7f, 503);
                foreach (float side in new[] { -1f, 1f })
                    Lantern(b, V(cx + side * 2.55f, 4f, r.MinZ), Vector3.back);
                return;
            }

            // Wooden keep: log walls under a thatched gable roof.
            float wallTop = 5.4f;
            // The roof rises from the wall top to 1.5 m above the keep height, so height 10 gives
            // rise 6.1. Half adds the 0.32 log radius to half the depth, so the slope reaches the
            // outer face of the logs; depth 12 gives half 6.32 and slope about 0.97.
            float rise = height - wallTop + 1.5f;
            float half = depth * 0.5f + 0.32f;
            // Passing the roof slope trims the gable-end courses to it. A door half-width of 0
            // leaves no gap in the front wall, and the ceiling is full.
            LogWalls(b, r, wallTop, 0.32f, 0.5f, 0.2f, true, rise / half, 0f, 0f, true,
                SiegeMat.Beam, SiegeMat.BeamEnd, SiegeMat.Beam);
            // Fills the interior with a solid block, inset 0.3 m inside the rect on each side, up
            // to the wall top.
            Block(b, SiegeMat.DoorWood, V(r.MinX + 0.3f, 0f, r.MinZ + 0.3f), V(r.MaxX - 0.3f, wallTop, r.MaxZ - 0.3f), false);
            // Drop is how far the roof slope falls over the eaves overhang. With slope 0.97 it
            // comes to about 0.85 m.
            const float eaves = 0.88000005f;
            float drop = eaves * rise / half;
            RoofOn(b, new RoofSpec
            {
                Cover = RoofCover.Thatch, HalfSpan = half, Length = width, Rise = rise, Eaves = eaves,
                EndsMin = 1.5f, EndsMax = 1.5f, Gable = SiegeMat.Boards, WindowRing = SiegeMat.Beam,
                GableMin = true, GableMax = true
            }, V(cx, wallTop, cz), true, 505);
            // Crossed gable-end timbers.
            foreach (float side in new[] { -1f, 1f })
            {
                // Each pair of timbers sits 1.5 m past a gable end. The two pieces run in opposite
                // Z directions and cross near q, forming an X above the ridge.
                Vector3 q = V(side < 0f ? r.MinX - 1.5f : r.MaxX + 1.5f, height + 1.4f, cz);
                Timber(b, SiegeMat.Beam, q + V(0f, -2.6f, -2.4f), q + V(0f, 1.1f, 1.1f), 0.38f, 0.28f, V(side, 0f, 0f), 2, SiegeMat.BeamEnd);
                Timber(b, SiegeMat.Beam, q + V(0f, -2.6f, 2.4f), q + V(0f, 1.1f, -1.1f), 0.38f, 0.28f, V(side, 0f, 0f), 2, SiegeMat.BeamEnd);
            }
            // The door sits 0.32 m in front of MinZ, on the outer face of the front logs rather
            // than at the rect edge.
            Door(b, V(cx, 0f, r.MinZ - 0.32f), Vector3.right, Vector3.up, Vector3.back, 2.4f, 3.2f, true);
            foreach (float side in new[] { -1f, 1f })
                Lantern(b, V(cx + side * 2.1f, 2.8f, r.MinZ - 0.32f), Vector3.back);
            // Banners hang just under the eaves.
            float bannerY = wallTop - 0.3f - drop * 0.13f / eaves;
            Banner(b, V(cx + 4f, bannerY, r.MinZ - 0.45f), 2.2f, 3.6f, Vector3.back);
            Banner(b, V(cx - 4f, bannerY, r.MinZ - 0.45f), 2.2f, 3.6f, Vector3.back);
        }

        private static void Roof(Batch b, SiegeMat m, Vector3 bottom, float sizeX, float sizeZ,
            float height, bool ridgeAlongX, SiegeMat? snow, bool soffit = true)
        {
            // GableRoof is used as-is when the ridge does not run along X.
            if (!ridgeAlongX)
            {
                GableRoof(b, m, bottom, sizeX, sizeZ, height, snow, soffit);
                return;
            }
            // For an X ridge the roof is built at the origin with X and Z sizes swapped in a
            // scratch batch. It is then emitted turned 90° about Y and moved to bottom, which puts
            // the sizes back on the right axes.
            Batch flat = new Batch();
            GableRoof(flat, m, Vector3.zero, sizeZ, sizeX, height, snow, soffit);
            EmitRotated(b, flat, bottom, Quaternion.Euler(0f, 90f, 0f));
        }

        /// <summary>
        /// A gable roof set on top of walls, carried past them by the eaves along the slopes
        /// and by the ends at the gables. Returns how far the eaves drop below the wall top.
        /// </summary>
        private static float RoofOnWalls(Batch b, SiegeMat m, Vector3 wallTop, float width,
            float depth, float eaves, float ends, float rise, bool ridgeAlongX, SiegeMat? snow)
        {
            // The half span runs across the slopes, square to the ridge.
            float half = (ridgeAlongX ? depth : width) * 0.5f;
            // C is the vertical fall of the slope over the eaves overhang. Eaves 0.9, rise 3 and
            // half 3 give c = 0.9.
            float c = eaves * rise / half;
            // Eaves overhang on the two sloped sides and ends overhang on the two gable sides, so
            // which one widens X depends on the ridge direction.
            float w = width + 2f * (ridgeAlongX ? ends : eaves), d = depth + 2f * (ridgeAlongX ? eaves : ends);
            // Lowering the base by c and raising the rise by c keeps the slope passing through the
            // wall top at the wall edge while the roof runs on past it. The returned c tells the
            // caller where the eaves end.
            Roof(b, m, wallTop - Vector3.up * c, w, d, rise + c, ridgeAlongX, snow, false);
            return c;
        }

        /// <summary>
        /// Log-cabin walls: alternating courses of logs along X and Z, the gable-end courses
        /// trimmed to the roof slope, an optional door gap in the front wall, and a ceiling
        /// that is either full or only a frame around the edges.
        /// </summary>
        private static void LogWalls(Batch b, SiegeRect r, float top, float radius,
            float ext, float stagger, bool ridgeAlongX, float slope,
            float doorHalf = 0f, float doorTop = 0f, bool fullCeiling = true,
            SiegeMat logMat = SiegeMat.Logs, SiegeMat? capMat = null,
            SiegeMat ceiling = SiegeMat.Timber)
        {
            // Courses step up 0.6 m from 0.3 m. Within a course the Z-running logs sit 0.3 m above
            // the X-running ones, so the two directions interlock at the corners.
            int level = 0;
            for (float yy = 0.3f; yy < top; yy += 0.6f, level++)
            {
                // Odd courses shift their ends by stagger, so the log ends at the corners
                // alternate in length.
                float x = level % 2 == 0 ? 0f : stagger;
                foreach (bool xRun in new[] { true, false })
                {
                    float y = xRun ? yy : yy + 0.3f;
                    // Gable walls are the ones whose logs run across the ridge; with the ridge
                    // along X, those are the Z-running logs at MinX and MaxX.
                    bool gable = xRun != ridgeAlongX;
                    // Drops a log whose top would pass the wall top. Eave-wall logs may overshoot
                    // by half a radius, and 1e-3 absorbs float error from the repeated 0.6
                    // additions.
                    if (y + radius > top + (gable ? 0f : radius * 0.5f) + 1e-3f) continue;
                    // Limits how far a gable log may stick out past the corner, so higher logs are
                    // cut shorter to stay under the roof. With top 5.4, radius 0.32 and slope
                    // 0.97, a log at y 4.8 gets 0.32 + 0.28/0.97 ≈ 0.61. That exceeds the usual
                    // 0.5, so it is not cut.
                    float runExt = gable ? radius + (top - y - radius) / slope : float.MaxValue;
                    if (xRun)
                        foreach (float side in new[] { 1f, -1f })
                        {
                            // Side +1 is the front wall at MinZ and -1 the back wall at MaxZ.
                            float wz = side > 0 ? r.MinZ : r.MaxZ;
                            // Mirroring the stagger by side makes the front and back walls stick
                            // out unequally at opposite ends. With ext 0.5 and stagger 0.2 on an
                            // odd course, the front wall overhangs 0.3 at MinX and 0.7 at MaxX,
                            // and the back wall does the reverse.
                            float s = side * x;
                            float ex = r.MinX - Mathf.Min(ext - s, runExt);
                            float ox = r.MaxX + Mathf.Min(ext + s, runExt);
                            // Only front-wall logs whose bottom is below doorTop are split around
                            // CenterX ± doorHalf; logs above the door span the full width.
                            if (side > 0 && doorHalf > 0f && y - radius < doorTop)
                            {
                                Log(b, logMat, V(ex, y, wz), V(r.CenterX - doorHalf, y, wz), radius, 6, true, capMat);
                                Log(b, logMat, V(r.CenterX + doorHalf, y, wz), V(ox, y, wz), radius, 6, true, capMat);
                            }
                            else Log(b, logMat, V(ex, y, wz), V(ox, y, wz), radius, 6, true, capMat);
                        }
                    else
                        foreach (float wx in new[] { r.MinX, r.MaxX })
                            Log(b, logMat, V(wx, y, r.MinZ - Mathf.Min(ext, runExt)), V(wx, y, r.MaxZ + Mathf.Min(ext, runExt)), radius, 6, true, capMat);
                }
            }

            // A full ceiling is a single downward face at the wall top, reaching out a log radius
            // past the rect on every side.
            if (fullCeiling)
            {
                Face(b, ceiling, Vector3.down,
                    V(r.MinX - radius, top, r.MinZ - radius), V(r.MaxX + radius, top, r.MinZ - radius),
                    V(r.MaxX + radius, top, r.MaxZ + radius), V(r.MinX - radius, top, r.MaxZ + radius));
                return;
            }

            // Without a full ceiling only a frame around the edges is drawn.
            float flank = radius * BridgeWiden;
            // Four strips make a frame: full-width strips along the front and back, then left and
            // right strips between them. Together they leave the middle open.
            Face(b, SiegeMat.Timber, Vector3.down,
                V(r.MinX - radius, top, r.MinZ - radius), V(r.MaxX + radius, top, r.MinZ - radius),
                V(r.MaxX + radius, top, r.MinZ + flank), V(r.MinX - radius, top, r.MinZ + flank));
            Face(b, SiegeMat.Timber, Vector3.down,
                V(r.MinX - radius, top, r.MaxZ - flank), V(r.MaxX + radius, top, r.MaxZ - flank),
                V(r.MaxX + radius, top, r.MaxZ + radius), V(r.MinX - radius, top, r.MaxZ + radius));
            Face(b, SiegeMat.Timber, Vector3.down,
                V(r.MinX - radius, top, r.MinZ + flank), V(r.MinX + flank, top, r.MinZ + flank),
                V(r.MinX + flank, top, r.MaxZ - flank), V(r.MinX - radius, top, r.MaxZ - flank));
            Face(b, SiegeMat.Timber, Vector3.down,
                V(r.MaxX - flank, top, r.MinZ + flank), V(r.MaxX + radius, top, r.MinZ + flank),
                V(r.MaxX + radius, top, r.MaxZ - flank), V(r.MaxX - flank, top, r.MaxZ - flank));
        }

        // ---------------------------------------------------------------- Courtyard

        private void CourtyardProps(Batch b)
        {
            // Fixed prop positions in world metres around the courtyard.
            Vector3[] spots =
            {
                V(-36, 0, 64), V(-33, 0, 63.5f), V(-27, 0, 65.5f),
                V(16, 0, 64.5f), V(31, 0, 65.5f), V(45, 0, 65f), V(60, 0, 63.5f),
                V(-71, 0, 40), V(-71, 0, 43.5f), V(71, 0, 48),
                V(71, 0, 40), V(-70, 0, 62), V(70, 0, 55),
                V(-25, 0, 9), V(25, 0, 9.5f), V(-11.8f, 0, 74), V(11.8f, 0, 74)
            };
            // The prop type cycles by index mod 5, and the index doubles as the seed. The 17 spots
            // give four barrel groups, four crate groups, three haystacks, three woodpiles and
            // three carts.
            for (int i = 0; i < spots.Length; i++)
            {
                Vector3 p = spots[i];
                switch (i % 5)
                {
                    case 0: Barrels(b, p, i); break;
                    case 1: Crates(b, p, i); break;
                    case 2: HayStack(b, p, i, float.NaN); break;
                    case 3: WoodPile(b, p, i); break;
                    case 4: Cart(b, p, i); break;
                }
            }

            // A market stall with two crates stacked beside it: plain boxes when no vanilla
            // props are available.
            Vector3 stall = V(-22, 0, 52.3f);
            TabsMarketStall(stall, Quaternion.identity, 5);
            // Without vanilla props the crates are boxes. The 0.8 m box is centred at 0.4 so it
            // sits on the ground, and the 0.55 m box is centred at 0.8 + 0.275 = 1.075 ≈ 1.07 so
            // it rests on the first.
            if (VanillaProp == null)
            {
                Box(b, SiegeMat.Planks, stall + V(1.1f, .4f, -1.05f), V(.8f, .8f, .8f));
                RotatedBox(b, SiegeMat.Planks, stall + V(1.05f, 1.07f, -1.05f), V(.55f, .55f, .55f), Quaternion.Euler(0, 20, 0));
            }
            else
            {
                // Props are scaled by 0.8/0.9 and 0.55/0.9 and placed at heights 0 and 0.8, where
                // the boxes use centres 0.4 and 1.07.
                AddProp(b, SceneryProp.Crate, 0, stall + V(1.1f, 0f, -1.05f), Quaternion.identity, .8f / .9f, 0);
                AddProp(b, SceneryProp.Crate, 0, stall + V(1.05f, .8f, -1.05f), Quaternion.Euler(0, 20, 0), .55f / .9f, 1);
            }

            // A trestle: a crossbar with six slanted poles leaning on it.
            Vector3 trestle = V(10.5f, 0, 9);
            // A 3 m crossbar 1.1 m up.
            Beam(b, SiegeMat.Timber, trestle + V(-1.5f, 1.1f, 0), trestle + V(1.5f, 1.1f, 0), .12f, .12f);
            // Poles sit at x = -1.3, -0.8 … 1.2. Each runs from the ground at z 0.25 to 2.4 m high
            // at z -0.1, so it leans across the crossbar.
            for (int j = 0; j < 6; j++)
                Beam(b, SiegeMat.Timber, trestle + V(-1.3f + j * .5f, 0, .25f), trestle + V(-1.3f + j * .5f, 2.4f, -.1f), .05f, .05f);
        }

        private void WoodPile(Batch b, Vector3 p, int seed)
        {
            // Falls back to drawn logs when no vanilla props exist.
            if (VanillaProp == null) { DrawWoodPile(b, p); return; }
            // The double modulo keeps the variant in 0–2 even for negative seeds. The rotation
            // flips 180° for any seed that is not even, negative odd seeds included.
            int variant = ((seed % 3) + 3) % 3;
            AddProp(b, SceneryProp.LogPile, variant, p, Quaternion.Euler(0f, seed % 2 == 0 ? 0f : 180f, 0f), 1f, seed);
        }

        /// <summary>
        /// Three courses of logs, each one log shorter than the course below.
        /// </summary>
        private void DrawWoodPile(Batch b, Vector3 p)
        {
            // Row r holds 4 - r logs, raised 0.34 m per row. The offset (l - (3 - r)/2) × 0.38
            // centres each row on p: row 0 spans ±0.57 m and row 2 ±0.19 m. Each log gets its own
            // seed, 9980 + 4r + l.
            for (int row = 0; row < 3; row++)
                for (int l = 0; l < 4 - row; l++)
                    TabsLog(b, p + V(-0.8f, 0.2f + row * 0.34f, (l - (3 - row) * 0.5f) * 0.38f),
                        p + V(0.8f, 0.2f + row * 0.34f, (l - (3 - row) * 0.5f) * 0.38f),
                        .17f, 9980 + row * 4 + l, 8, true, true, null);
        }

        // A cart with a hay load.
        private static void Cart(Batch b, Vector3 p, int seed)
        {
            // The drawn cart carries a drawn haystack 0.6 m up. The prop cart instead gets a
            // hay-bale prop 0.64 m up and 0.25 m back, tipped 9°.
            if (VanillaProp == null)
            {
                DrawCart(b, p);
                HayStack(b, p + V(0f, .6f, 0), seed, 0f);
                return;
            }
            AddProp(b, SceneryProp.Cart, 0, p, Quaternion.identity, 1f, seed);
            AddProp(b, SceneryProp.HayBale, 0, p + V(0, .64f, -.25f), Quaternion.Euler(-9, 0, 0), .9f, seed);
        }

        private static void DrawCart(Batch b, Vector3 p)
        {
            // The bed runs from z -1.4 to 1.2 at 0.7–0.85 m, with 0.45 m side boards at x ±0.8.
            // Wheels of radius 0.55 centred 0.55 m up at x ±0.95 touch the ground just outside the
            // boards.
            Block(b, SiegeMat.Planks, p + V(-0.8f, 0.7f, -1.4f), p + V(0.8f, 0.85f, 1.2f), false);
            foreach (float side in new[] { -1f, 1f })
            {
                Block(b, SiegeMat.Planks, p + V(side * 0.8f - 0.05f, 0.85f, -1.4f), p + V(side * 0.8f + 0.05f, 1.3f, 1.2f), false);
                Wheel(b, p + V(side * 0.95f, 0.55f, 0f), 0.55f, 0.12f, SiegeMat.Timber);
            }
            // Shafts.
            Beam(b, SiegeMat.Timber, p + V(-0.3f, 0.75f, -1.4f), p + V(-0.3f, 0.2f, -3f), 0.1f, 0.1f);
            // Both shafts slope from the bed front down to 0.2 m at z -3.
            Beam(b, SiegeMat.Timber, p + V(0.3f, 0.75f, -1.4f), p + V(0.3f, 0.2f, -3f), 0.1f, 0.1f);
        }

        // ---------------------------------------------------------------- Camp

        /// <summary>
        /// The attackers' camp on the far half of the field: tents and stake barricades with
        /// their colliders, flags, fires, barrels, crates and rocks along both flanks, and the
        /// attackers' artillery.
        /// </summary>
        private void BuildCamp()
        {
            // One batch collects all camp scenery and is emitted once.
            Batch b = new Batch();
            foreach (SiegeFootprint c in SiegeLayout.Buildings(_options.Style))
            {
                // Skips footprints whose MinZ is at or above 0, leaving those that begin on the
                // negative-Z half.
                if (c.Rect.MinZ >= 0f) continue;
                // Each camp footprint gets a box collider, centred at half its height and as large
                // as its rect.
                BoxCollider(c.Name, V(c.Rect.CenterX, c.Height * 0.5f, c.Rect.CenterZ),
                    V(c.Rect.MaxX - c.Rect.MinX, c.Height, c.Rect.MaxZ - c.Rect.MinZ));
                // The tent receives its centre X, which decides on which end its doorway is drawn.
                if (c.Name == "Tent") Tent(b, V(c.Rect.CenterX, 0f, c.Rect.CenterZ), c.Rect.CenterX);
                else StakeBarricade(b, c.Rect);
            }

            // Side ±1 mirrors every flank item across X. (int)side gives the seeds -1 and 1.
            foreach (float side in new[] { -1f, 1f })
            {
                FlagPole(b, V(side * 66, 0, -84), 7, 1.6f, Vector3.forward);
                Campfire(b, V(side * 68.5f, 0, -43), (int)side);
                Barrels(b, V(side * 68.5f, 0, -58), 5 + (int)side);
                Crates(b, V(side * 69f, 0, -33), 3);
                // Six rocks run from z -88 to -13 in 15 m steps, pushed out past x ±80.5 by a
                // hashed amount.
                for (int k = 0; k < 6; k++)
                    Rock(b, SiegeMat.Rock, V(side * (80.5f + Hash(k, 951)), 0.2f, -88 + k * 15),
                        V(1.6f, 1.1f, StoneKeepWall), k);
            }
            Emit("Siege camp", b, Root.transform, shadows: true, bannerCloth: true);

            // Only slots present in both the layout and the options are built.
            for (int s = 0; s < SiegeLayout.ArtilleryPositions.Length && s < _options.Artillery.Length; s++)
                SetAttackerArtillery(s, _options.Artillery[s]);
        }

        /// <summary>
        /// Replaces the attackers' engine in one slot: 0 or less clears it, 1 is a ballista,
        /// 2 a catapult, 3 a trebuchet. A model is placed where one exists, otherwise the
        /// engine is built from geometry.
        /// </summary>
        public void SetAttackerArtillery(int slot, int kind)
        {
            // Calls before Root exists or with an out-of-range slot do nothing.
            if (Root == null || slot < 0 || slot >= _attackerArtillery.Length
                || slot >= SiegeLayout.ArtilleryPositions.Length) return;
            // Any engine already in the slot is destroyed first, so repeated calls replace it
            // rather than stacking.
            if (_attackerArtillery[slot] != null) { DestroyOwned(_attackerArtillery[slot]); _attackerArtillery[slot] = null; }
            // Writes the kind back into the options, so the options match what is shown.
            if (slot < _options.Artillery.Length) _options.Artillery[slot] = kind;
            if (kind <= 0) return;
            // Kinds 1–3 map to model keys. Any other positive kind gets an empty key, skips
            // PlaceModel and falls through to geometry.
            GameObject piece = (kind == 1 ? "siege.ballista" : kind == 2 ? "siege.catapult" : kind == 3 ? "siege.trebuchet" : "") is string key && key.Length > 0
                ? PlaceModel(key, Root.transform, SiegeLayout.ArtilleryPositions[slot]) : null;
            // Built geometry is used when no model was placed. TabsArtillery draws its ballista
            // shape for kind 1 and for any kind above 3.
            if (piece == null)
            {
                Batch b = new Batch();
                TabsArtillery(b, Vector3.zero, kind);
                piece = Emit("Attackers' engine " + slot, b, Root.transform, shadows: true, bannerCloth: false);
                // All materials are swapped for the palette material, and FinishPalette follows
                // once the piece is placed.
                Retint(piece, b, m => PaletteMaterial);
                // The geometry is built at the origin and then moved to its slot.
                piece.transform.localPosition = SiegeLayout.ArtilleryPositions[slot];
                FinishPalette();
            }
            _attackerArtillery[slot] = piece;
        }

        private static void TabsArtillery(Batch b, Vector3 p, int kind)
        {
            // Kind 3 is a trebuchet, kind 2 a catapult, and every other positive kind the ballista
            // drawn at the end.
            if (kind <= 0) return;
            if (kind == 3)
            {
                // Two base rails 7 m long carry four beams that lean in to an iron axle 7 m up.
                Block(b, SiegeMat.Timber, p + V(-2.6f, 0f, -3.5f), p + V(-2.1f, 0.5f, 3.5f), false);
                Block(b, SiegeMat.Timber, p + V(2.1f, 0f, -3.5f), p + V(2.6f, 0.5f, 3.5f), false);
                foreach (float s in new[] { -1f, 1f })
                {
                    Beam(b, SiegeMat.Timber, p + V(s * 2.35f, .4f, -3.2f), p + V(s * 1.6f, 7f, 0), .4f, .4f);
                    Beam(b, SiegeMat.Timber, p + V(s * 2.35f, .4f, 3.2f), p + V(s * 1.6f, 7f, 0), .4f, .4f);
                }
                Log(b, SiegeMat.Iron, p + V(-2, 7, 0), p + V(2, 7, 0), .18f, 8);
                Vector3 ph = p + V(0, 7, 0);
                // The arm pivots at ph, reaching 2.6 m below and 8.4 m above it, with the plank
                // box hanging from the short end and a thin hay-material line from the long tip.
                Beam(b, SiegeMat.Timber, ph + V(0, -2.6f, 3.2f), ph + V(0, 8.4f, -7f), .45f, .45f);
                Block(b, SiegeMat.Planks, ph + V(-1.3f, -4.6f, 2.2f), ph + V(1.3f, -2.2f, 4.6f), false);
                Beam(b, SiegeMat.Hay, ph + V(0, 8.3f, -6.9f), ph + V(0, 3f, -9f), .05f, .05f);
                return;
            }
            if (kind == 2)
            {
                // A base on four wheels. Two uprights reach 3.1 m, joined by a crossbar at 3 m.
                // The arm rises from the back to a planked cup near the front.
                Block(b, SiegeMat.Timber, p + V(-1.6f, .3f, -2.2f), p + V(1.6f, .7f, 2.2f), false);
                foreach (float s in new[] { -1f, 1f })
                {
                    Wheel(b, p + V(s * 1.85f, .7f, -1.4f), .7f, .25f, SiegeMat.Timber);
                    Wheel(b, p + V(s * 1.85f, .7f, 1.4f), .7f, .25f, SiegeMat.Timber);
                    Beam(b, SiegeMat.Timber, p + V(s * 1.1f, .7f, -.3f), p + V(s * 1.1f, 3.1f, -.3f), .32f, .32f);
                }
                Beam(b, SiegeMat.Timber, p + V(-1.3f, 3, -.3f), p + V(1.3f, 3, -.3f), .3f, .3f);
                Beam(b, SiegeMat.Timber, p + V(0, .9f, 1.6f), p + V(0, 2.9f, -1.6f), .3f, .3f);
                Frustum(b, SiegeMat.Planks, p + V(0, 2.9f, -1.8f), .2f, .5f, .35f, 8, false);
                Log(b, SiegeMat.Hay, p + V(-1.1f, 1, 1), p + V(1.1f, 1, 1), .45f, 8, true);
                return;
            }
            // Three legs meet at 1.6 m. A stock lies across their top with two arms and a thin
            // iron beam along it.
            foreach (float s in new[] { -1f, 1f })
                Beam(b, SiegeMat.Timber, p + V(s * .9f, 0, .8f), p + V(0, 1.6f, 0), .16f, .16f);
            Beam(b, SiegeMat.Timber, p + V(0, 0, -.9f), p + V(0, 1.6f, 0), .16f, .16f);
            Beam(b, SiegeMat.Timber, p + V(0, 1.7f, 1.4f), p + V(0, 1.7f, -1.8f), .25f, .25f);
            foreach (float s in new[] { -1f, 1f })
                Beam(b, SiegeMat.Timber, p + V(0, 1.75f, 1), p + V(s * 1.6f, 1.75f, .3f), .12f, .12f);
            Beam(b, SiegeMat.Iron, p + V(0, 1.9f, 1.8f), p + V(0, 1.9f, -1.6f), .05f, .05f);
        }

        /// <summary>
        /// A canvas gable tent: end poles, a log ridgepole, guy cords at both ends, and a
        /// shadowed doorway on the end chosen by which side of the camp it stands.
        /// </summary>
        private static void Tent(Batch b, Vector3 p, float x)
        {
            // The canvas spans 6.6 m by 6.4 m and rises 4.2 m.
            const float halfX = 3.3f, z = 3.2f, rafter = 4.6f;
            const float height = 4.2f;
            GableRoof(b, SiegeMat.Canvas, p, halfX * 2f, z * 2f, height, null, true);
            foreach (float s in new[] { -1f, 1f })
            {
                // Triangles close both gable ends, facing ±Z.
                Face(b, SiegeMat.Canvas, V(0, 0, s),
                    p + V(-halfX, 0, s * z), p + V(0, height, s * z), p + V(halfX, 0, s * z));
                // End poles stand at ±3.35, just outside the canvas ends at ±3.2, and rise to 4.6
                // m.
                Log(b, SiegeMat.Timber, p + V(0, 0, s * 3.35f), p + V(0, rafter, s * 3.35f), .08f, 5, false, null);
                foreach (float side in new[] { -1f, 1f })
                    Beam(b, SiegeMat.Hay, p + V(side * 1.7f, 2.1f, s * z), p + V(side * (halfX + .6f), 0, s * 4.6f), .025f, .025f);
            }
            // Ridgepole.
            Log(b, SiegeMat.Timber, p + V(0, 4.25f, -3.4f), p + V(0, 4.25f, 3.4f), .08f, 5, false, null);

            // A tent with negative X gets its doorway on the +Z end, otherwise on -Z. The triangle
            // sits 0.01 m in front of the canvas end.
            Face(b, SiegeMat.Shadow, V(0, 0, x < 0 ? 1 : -1),
                p + V(-.8f, .02f, x < 0 ? 3.21f : -3.21f), p + V(0, 1.9f, x < 0 ? 3.21f : -3.21f), p + V(.8f, .02f, x < 0 ? 3.21f : -3.21f));
        }

        // A rail log with a row of sharpened stakes leaning across it and braces behind them.
        private void StakeBarricade(Batch b, SiegeRect r)
        {
            // Every log in the barricade shares the same palette tone.
            Vector2 p = Pal(LogTone);
            // The rail runs the full rect width 0.5 m up, along its centre line.
            TabsLog(b, V(r.MinX, .5f, r.CenterZ), V(r.MaxX, .5f, r.CenterZ), .22f, 960, 8, true, true, p);
            // Stakes start 0.4 m in and repeat every 0.8 m.
            for (float x0 = r.MinX + .4f; x0 < r.MaxX; x0 += .8f)
            {
                // Seeds come from x0, so a stake at a given position always gets the same seed.
                int seed = 961 + (int)(x0 * 9f);
                Vector3 bottom = V(x0, -.2f, r.CenterZ - .5f),
                        top = V(x0 + (Hash((int)(x0 * 9f), 960) - .5f) * .3f, 1.9f, r.CenterZ + .9f);
                TabsLog(b, bottom, top, .12f, seed, 8, false, false, p);
                TabsPoint(b, top, top - bottom, .12f, .3f, seed);
                // The brace leans the other way, from behind the rail at the ground to in front of
                // it at 1.5 m.
                TabsLog(b, V(x0 + .2f, -.2f, r.CenterZ + .7f), V(x0 + .25f, 1.5f, r.CenterZ - .6f), .11f, seed + 1, 8, false, true, p);
            }
        }

        public void AddDefenderArtillery(int[] kinds)
        {
            if (Root == null || kinds == null) return;
            // Slots beyond DrumXs are ignored, and a kind of 0 or less leaves its slot empty.
            for (int i = 0; i < kinds.Length && i < SiegeLayout.DrumXs.Length; i++)
            {
                if (kinds[i] <= 0) continue;
                Batch b = new Batch();
                TabsArtillery(b, Vector3.zero, kinds[i]);
                GameObject obj = Emit("Defenders' engine " + i, b, Root.transform, shadows: true, bannerCloth: false);
                Retint(obj, b, m => PaletteMaterial);
                obj.transform.localPosition = DefenderArtilleryPosition(i);
                // Turned 180° about Y relative to the attackers' engines.
                obj.transform.localRotation = Quaternion.Euler(0, 180, 0);
            }
            // The palette is finished once, after all engines are retinted.
            FinishPalette();
        }

        public Vector3 DefenderArtilleryPosition(int slot)
        {
            // Slot indexes DrumXs directly. A wooden wall puts the engine on the ground at z 12; a
            // stone wall puts it 13.5 m up at z -5.5.
            if (!Stone) return new Vector3(SiegeLayout.DrumXs[slot], 0f, 12f);
            return new Vector3(SiegeLayout.DrumXs[slot], 13.5f, -5.5f);
        }

        /// <summary>
        /// False whenever no town is built.
        /// </summary>
        private bool Castle => _town != null && _town.Castle;

        private float WallHeight => Stone ? 9.5f : 8f;

        // ---------------------------------------------------------------- TownWalk

        public TownWalkGrid TownWalk { get; private set; }

        /// <summary>
        /// Posts are kept on the ground plane. A facing with no horizontal part falls back to +Z.
        /// </summary>
        private void Post(TownPostKind kind, Vector3 position, Vector3 facing)
        {
            facing.y = 0f;
            TownPosts.Add(new TownPost
            {
                Kind = kind, Position = new Vector3(position.x, 0f, position.z),
                Facing = facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector3.forward
            });
        }

        /// <summary>
        /// The same flattening as posts, plus a flag for square spots.
        /// </summary>
        private void Spot(Vector3 position, Vector3 facing, bool square = false)
        {
            facing.y = 0f;
            TownSpots.Add(new TownSpot
            {
                Position = new Vector3(position.x, 0f, position.z),
                Facing = facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector3.forward,
                Square = square
            });
        }

        private void RecordObstacle(string name, Vector3 center, Vector3 size, Quaternion rotation)
        {
            // Nothing is recorded outside a town. Names starting "Pen" and the town ground itself
            // are never obstacles.
            if (_town == null || name.StartsWith("Pen") || name == "Town ground") return;
            float bottom = center.y - size.y * 0.5f, top = center.y + size.y * 0.5f;
            // Only what stands at walking height counts: things wholly above 2 m or below
            // 0.25 m, and ground-sized slabs, are skipped.
            if (bottom > 2f || top < 0.25f || size.x > 400f || size.z > 400f) return;
            // The box's local X axis after rotation becomes the footprint's U axis, with the box's
            // X and Z sizes as its extents.
            _townObstacles.Add(new Footprint(center, rotation * Vector3.right, size.x, size.z));
        }

        /// <summary>
        /// Builds the town's navigation mesh, trying ever coarser cell sizes until one fits
        /// the pathfinding's vertex budget. Cells finer than 1.5 m are only tried for castles.
        /// </summary>
        public UnityEngine.Mesh TownNavMesh(float margin, out int cells)
        {
            // RecordObstacle must have filled the obstacle list before this call.
            if (_town == null) throw new InvalidOperationException("No town is built.");
            // Sizes are tried finest first, and the first that yields a mesh wins.
            foreach (float st in new[] { 0.75f, 1f, 1.25f, 1.5f, 1.75f, 2f, 2.5f, 3f })
            {
                // Towns that are not castles start at 1.5 m.
                if (!Castle && st < 1.5f) continue;
                // A null mesh moves on to the next coarser step.
                Mesh nav = TownNavMesh(margin, st, out cells);
                if (nav != null) return nav;
            }
            // Reached only when even 3 m cells give no mesh.
            throw new System.InvalidOperationException(
                "The town's streets need more path vertices than TABS's pathfinding holds.");
        }

        private Mesh TownNavMesh(float margin, float step, out int cells)
        {
            // Each attempt builds a fresh state, so a failed step leaves nothing behind.
            TownNavState nav = new TownNavState { Owner = this, margin = margin, gateLevels = 1 };
            // Subdivision depths: gate cells at most 1.25 m, hall cells half the step (at
            // least 0.5 m), door cells 0.4 m and the finest cells 0.25 m.
            while (step / (1 << nav.gateLevels) > HallDado) nav.gateLevels++;
            nav.hallLevels = nav.gateLevels;
            while (step / (1 << nav.hallLevels) > Mathf.Max(0.5f, step * 0.5f)) nav.hallLevels++;
            nav.doorLevels = nav.hallLevels;
            while (step / (1 << nav.doorLevels) > 0.4f) nav.doorLevels++;
            nav.fineLevels = nav.doorLevels;
            while (step / (1 << nav.fineLevels) > 0.25f) nav.fineLevels++;
            // Fine is the side of the smallest cell, for example 1.5 / 8 = 0.1875.
            float fine = step / (1 << nav.fineLevels);
            float block = step * 64f;
            // Reach is 200 m rounded up to whole 64-step blocks. Step 1.5 gives blocks of 96 and
            // reach 288.
            nav.reach = Mathf.Ceil(200f / block) * block;
            // Root doubles from fine, so subdivision lands exactly on fine-sized cells. With fine
            // 0.1875 it stops at 384, the first value at or above 288.
            float root = fine;
            while (root < nav.reach) root *= 2f;
            // The gate lies on the -Z wall, at the apothem.
            nav.gateZ = -TownLayout.Apothem(Castle);
            nav.gateHalf = 3.2f;
            // Halls use at most 0.5 m of margin, so units fit through tighter spaces there.
            nav.hallMargin = Mathf.Min(nav.margin, 0.5f);

            // Obstacles grown by the margin, bucketed on an 8 m grid.
            nav.grown = new List<Footprint>(_townObstacles.Count);
            // The buckets cover -reach to +reach in 8 m squares; reach 288 gives 72 per side.
            nav.buckets = Mathf.CeilToInt(nav.reach * 2f / 8f);
            nav.lists = new List<int>[nav.buckets * nav.buckets];
            foreach (Footprint f in _townObstacles)
            {
                // These are the half-extents of the axis-aligned box around the footprint grown by
                // the margin. U = (1,0) gives HalfU+m and HalfV+m; at 45° both become 0.707 ×
                // (HalfU + HalfV + 2m).
                float hu = Mathf.Abs(f.U.x) * (f.HalfU + nav.margin) + Mathf.Abs(f.U.y) * (f.HalfV + nav.margin);
                float hv = Mathf.Abs(f.U.y) * (f.HalfU + nav.margin) + Mathf.Abs(f.U.x) * (f.HalfV + nav.margin);
                // Adding reach moves -reach to bucket index 0.
                int x0 = Mathf.FloorToInt((f.C.x - hu + nav.reach) / 8f);
                int x1 = Mathf.FloorToInt((f.C.x + hu + nav.reach) / 8f);
                int z0 = Mathf.FloorToInt((f.C.y - hv + nav.reach) / 8f);
                int z1 = Mathf.FloorToInt((f.C.y + hv + nav.reach) / 8f);
                // Footprints wholly off the grid are dropped, and partly covered ones are clamped
                // to it.
                if (x1 < 0 || z1 < 0 || x0 >= nav.buckets || z0 >= nav.buckets) continue;
                for (int bz = Mathf.Max(0, z0); bz <= Mathf.Min(nav.buckets - 1, z1); bz++)
                    for (int bx = Mathf.Max(0, x0); bx <= Mathf.Min(nav.buckets - 1, x1); bx++)
                    {
                        // Buckets store the index the footprint is about to get. That is why it is
                        // added to grown only after the loop.
                        int idx = bz * nav.buckets + bx;
                        (nav.lists[idx] ?? (nav.lists[idx] = new List<int>())).Add(nav.grown.Count);
                    }
                nav.grown.Add(f);
            }
            // Seen holds, for each footprint, the stamp of the last CellAt that tested it, so a
            // footprint in several buckets is checked once per call.
            nav.seen = new int[nav.grown.Count];
            nav.stamp = 0;
            // The wall band reaches 0.3 m past the outer wall face.
            nav.wallOut = TownLayout.Apothem(Castle) + 0.3f;
            // The three callbacks decide how deep cells split, how each cell is classified and
            // whether a finest cell stands.
            return NavQuad.Build("Bannerlord town streets and country (margin " + nav.margin.ToString("0.0") + ", " + step.ToString("0.00") + " m cells)",
                root, fine, nav.fineLevels + 6, nav.LevelAt, nav.CellAt, nav.Passable, 4095, out cells);
        }

        private sealed partial class TownNavState
        {
            /// <summary>
            /// The parent geometry, read for its door and hall rects and for the castle flag.
            /// </summary>
            public SiegeBattleGeometry Owner;
            public float margin;
            public int gateLevels, hallLevels, doorLevels, fineLevels;
            public float reach, gateZ, gateHalf, hallMargin, wallOut;
            public List<Footprint> grown;
            public int buckets;
            public List<int>[] lists;
            public int[] seen;
            public int stamp;

            // The wall band lies between the inner face and wallOut, measured square to the
            // nearest wall edge; the gate passage crosses it.
            private float Across(float x, float z)
            {
                // The angle from +Z is folded into ±Step/2 around the nearest wall direction.
                // Radius × cos of it gives the distance square to that wall's line: a point
                // straight along +Z at 50 m gives 50.
                float a = Mathf.Repeat(Mathf.Atan2(x, z) + TownLayout.Step * 0.5f, TownLayout.Step) - TownLayout.Step * 0.5f;
                return Mathf.Sqrt(x * x + z * z) * Mathf.Cos(a);
            }

            /// <summary>
            /// The inner wall face, one wall thickness inside the apothem.
            /// </summary>
            private float Inner => TownLayout.Apothem(Owner.Castle) - TownLayout.WallThickness;

            /// <summary>
            /// The gate spans its half-width shrunk by the margin. In Z it reaches 1 m past both
            /// the outer face and the inner face, covering the whole band.
            /// </summary>
            private SiegeRect Gate(float m) => new SiegeRect(-gateHalf + m, gateHalf - m, gateZ - 1f, gateZ + TownLayout.WallThickness + 1f);

            /// <summary>
            /// Open-interval overlap, so rects that only share an edge do not touch.
            /// </summary>
            private static bool Touches(SiegeRect r, float x0, float z0, float x1, float z1) =>
                x0 < r.MaxX && x1 > r.MinX && z0 < r.MaxZ && z1 > r.MinZ;

            private bool InHall(float x0, float z0, float x1, float z1)
            {
                foreach (SiegeRect r in Owner._navHalls) if (Touches(r, x0, z0, x1, z1)) return true;
                return false;
            }

            /// <summary>The coarsest level a cell here may stop at: finer at doors, in halls and at the gate.</summary>
            public int LevelAt(float x0, float z0, float x1, float z1)
            {
                // The result counts doublings above the finest cell. With step 1.5 and fine
                // 0.1875, door cells may stop at 1 (0.375 m), hall cells at 2 (0.75 m) and open
                // ground at 3 (1.5 m). Doors win over halls, halls over the gate.
                foreach (SiegeRect r in Owner._navDoors) if (Touches(r, x0, z0, x1, z1)) return fineLevels - doorLevels;
                if (InHall(x0, z0, x1, z1)) return fineLevels - hallLevels;
                if (Touches(Gate(0f).Expanded(2f), x0, z0, x1, z1)) return fineLevels - gateLevels;
                return fineLevels;
            }

            /// <summary>Free when the whole cell stands, Blocked when none of it can, Mixed otherwise.</summary>
            public NavQuad.Cell CellAt(float x0, float z0, float x1, float z1)
            {
                // Cells wholly outside ±reach are blocked, and cells straddling the edge become
                // mixed.
                if (x0 >= reach || z0 >= reach || x1 <= -reach || z1 <= -reach) return NavQuad.Cell.Blocked;
                bool hall = InHall(x0, z0, x1, z1);
                float m = hall ? hallMargin : margin;
                // R is the half-diagonal of a square cell, so every point of the cell lies within
                // r of its centre.
                float cx = (x0 + x1) * 0.5f, cz = (z0 + z1) * 0.5f, r = (x1 - x0) * 0.70710678f;
                bool mixed = x0 < -reach || z0 < -reach || x1 > reach || z1 > reach;
                // The wall: the band measure changes by at most the distance moved, so the centre
                // bounds the whole cell within r.
                float across = Across(cx, cz);
                SiegeRect gate = Gate(m);
                // A cell is in the gate only when both corners lie inside the margin-shrunk gate.
                bool inGate = gate.Contains(x0, z0) && gate.Contains(x1, z1);
                // Blocked when the whole cell lies inside the margin-grown band and misses the
                // gate. With Inner 40, m 0.5 and wallOut 43.3, a cell centred at 41.7 with r 0.53
                // spans 41.17–42.23 inside 39.5–43.8, so it is blocked.
                if (!inGate && across - r > Inner - m && across + r < wallOut + m && !Touches(gate, x0, z0, x1, z1)) return NavQuad.Cell.Blocked;
                // A cell that may reach into the band becomes mixed.
                if (!inGate && !(across + r <= Inner - m || across - r >= wallOut + m)) mixed = true;
                // The obstacles in the buckets the cell touches, each tested once.
                stamp++;
                // The cell's own bounds are clamped to the grid; each footprint was bucketed with
                // its margin, so this finds every footprint near the cell.
                int bx0 = Mathf.Max(0, Mathf.FloorToInt((x0 + reach) / 8f)), bx1 = Mathf.Min(buckets - 1, Mathf.FloorToInt((x1 + reach) / 8f));
                int bz0 = Mathf.Max(0, Mathf.FloorToInt((z0 + reach) / 8f)), bz1 = Mathf.Min(buckets - 1, Mathf.FloorToInt((z1 + reach) / 8f));
                var c = new Vector2(cx, cz);
                for (int bz = bz0; bz <= bz1; bz++)
                    for (int bx = bx0; bx <= bx1; bx++)
                    {
                        List<int> list = lists[bz * buckets + bx];
                        if (list == null) continue;
                        foreach (int i in list)
                        {
                            if (seen[i] == stamp) continue;
                            seen[i] = stamp;
                            Footprint f = grown[i];
                            // Grown holds the raw footprints, so the margin is added here. A
                            // footprint farther than m + r from the centre cannot reach the cell.
                            if (f.Distance(c) > m + r) continue;
                            // Wholly inside one footprint: no corner stands clear of it.
                            if (f.Distance(new Vector2(x0, z0)) <= 0f && f.Distance(new Vector2(x1, z0)) <= 0f
                                && f.Distance(new Vector2(x0, z1)) <= 0f && f.Distance(new Vector2(x1, z1)) <= 0f)
                                return NavQuad.Cell.Blocked;
                            // Any footprint near the cell that does not cover it makes the cell
                            // mixed, so it is split further.
                            mixed = true;
                        }
                    }
                return mixed ? NavQuad.Cell.Mixed : NavQuad.Cell.Free;
            }

            /// <summary>Whether a unit can stand at the centre of a cell that was split as far as it goes.</summary>
            public bool Passable(float x, float z, float size, bool forced)
            {
                // Halls use the smaller margin here too.
                float m = InHall(x, z, x, z) ? hallMargin : margin;
                float across = Across(x, z);
                // Points in the wall band are impassable unless they lie in the gate.
                if (across > Inner - m && across < wallOut + m && !Gate(m).Contains(x, z)) return false;
                // The buckets were filled with each footprint grown by the margin, so the point's
                // own bucket holds every footprint within m of it.
                int bx = Mathf.FloorToInt((x + reach) / 8f), bz = Mathf.FloorToInt((z + reach) / 8f);
                // Points outside the bucket grid, beyond reach, count as open.
                if (bx < 0 || bz < 0 || bx >= buckets || bz >= buckets) return true;
                var q = new Vector2(x, z);
                // Hall margin never exceeds the bucketing margin, so one bucket holds every
                // footprint the test needs. A point within m of any footprint is blocked.
                foreach (int i in lists[bz * buckets + bx] ?? new List<int>()) if (grown[i].Distance(q) <= m) return false;
                return true;
            }
        }

        // ---------------------------------------------------------------- Sight

        // The town's obstacle footprints, bucketed on an 8 m grid around the centre, so a
        // sight line only tests the footprints in the buckets its bounds touch.
        private void IndexTownObstacles()
        {
            // A snapshot of the list: obstacles recorded afterwards are not seen until this runs
            // again.
            _sightFootprints = _townObstacles.ToArray();
            // The sight grid has its own extent, SightReach, on the same 8 m buckets.
            _sightSide = Mathf.CeilToInt(SightReach * 2f / 8f);
            _sightBuckets = new List<int>[_sightSide * _sightSide];
            for (int i = 0; i < _sightFootprints.Length; i++)
            {
                Footprint f = _sightFootprints[i];
                // Buckets hold the footprint's plain bounds, with no margin, since sight lines
                // need no clearance.
                float hu = Mathf.Abs(f.U.x) * f.HalfU + Mathf.Abs(f.U.y) * f.HalfV;
                float hv = Mathf.Abs(f.U.y) * f.HalfU + Mathf.Abs(f.U.x) * f.HalfV;
                int x0 = Mathf.FloorToInt((f.C.x - hu + SightReach) / 8f);
                int x1 = Mathf.FloorToInt((f.C.x + hu + SightReach) / 8f);
                int z0 = Mathf.FloorToInt((f.C.y - hv + SightReach) / 8f);
                int z1 = Mathf.FloorToInt((f.C.y + hv + SightReach) / 8f);
                for (int bz = Mathf.Max(0, z0); bz <= Mathf.Min(_sightSide - 1, z1); bz++)
                    for (int bx = Mathf.Max(0, x0); bx <= Mathf.Min(_sightSide - 1, x1); bx++)
                    {
                        int idx = bz * _sightSide + bx;
                        (_sightBuckets[idx] ?? (_sightBuckets[idx] = new List<int>())).Add(i);
                    }
            }
        }

        /// <summary>
        /// Whether a town obstacle stands between two points. Obstacles the viewer stands
        /// inside are ignored.
        /// </summary>
        public bool TownSightBlocked(Vector3 from, Vector3 to)
        {
            // No sight index yet means nothing blocks.
            if (_sightFootprints == null) return false;
            Vector2 a = new Vector2(from.x, from.z), b = new Vector2(to.x, to.z);
            float minX = Mathf.Min(a.x, b.x), maxX = Mathf.Max(a.x, b.x);
            float minZ = Mathf.Min(a.y, b.y), maxZ = Mathf.Max(a.y, b.y);
            // Only buckets inside the segment's bounding box are searched, clamped to the grid, so
            // stretches beyond SightReach are never tested.
            int x0 = Mathf.Max(0, Mathf.FloorToInt((minX + SightReach) / 8f));
            int x1 = Mathf.Min(_sightSide - 1, Mathf.FloorToInt((maxX + SightReach) / 8f));
            int z0 = Mathf.Max(0, Mathf.FloorToInt((minZ + SightReach) / 8f));
            int z1 = Mathf.Min(_sightSide - 1, Mathf.FloorToInt((maxZ + SightReach) / 8f));
            for (int bz = z0; bz <= z1; bz++)
                for (int bx = x0; bx <= x1; bx++)
                {
                    List<int> bucket = _sightBuckets[bz * _sightSide + bx];
                    if (bucket == null) continue;
                    foreach (int i in bucket)
                    {
                        Footprint f = _sightFootprints[i];
                        // Footprints containing the viewer are skipped. A footprint listed in
                        // several buckets may be tested more than once with the same result.
                        if (!(f.Distance(a) <= 0f) && f.Crosses(a, b, 0.05f)) return true;
                    }
                }
            return false;
        }
    }
}
