/*
 * Builds the procedural meshes for siege and town scenes: tents, stake barricades, campfires, the
 * defenders' war engines, and the whole walled town or castle used for walking. BuildTown is the
 * entry point for towns. It resets the shared per-town lists, builds ground, wall, gate, centre or
 * courtyard and surroundings, then turns the recorded obstacles into a walk grid. The helpers
 * Block, Solid, Blocked and Occupied share rectangle and footprint lists so that later placement
 * can avoid earlier pieces. Most shapes are accumulated into a Batch and passed to Emit, with
 * colliders added separately.
 */
using System;
using TabsBannerlord.Plugin;
using UnityEngine;
using UnityEngine.Rendering;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        private static void Tent(Batch b, Vector3 p, float x)
        {
            // The roof spans 6.6 across and 6.4 deep with its ridge at 4.2, so the end triangles
            // and poles below are placed at z = ±3.2, the roof's half depth.
            GableRoof(b, SiegeMat.Canvas, p, 6.6f, 6.4f, 4.2f, null, true);
            foreach (float e in new[] { -1f, 1f })
            {
                // Fills the triangular gable at each end; e gives both the end's side and its
                // normal.
                Face(b, SiegeMat.Canvas, V(0, 0, e), p + V(-3.3f, 0, e * 3.2f), p + V(0, 4.2f, e * 3.2f), p + V(3.3f, 0, e * 3.2f));
                Log(b, SiegeMat.Timber, p + V(0, 0, e * 3.35f), p + V(0, 4.6f, e * 3.35f), .08f, 5);
                // Two guy lines per end run from the roof slope at height 2.1 down to ground
                // points beyond the tent's footprint.
                foreach (float s in new[] { -1f, 1f })
                    Beam(b, SiegeMat.Hay, p + V(s * 1.7f, 2.1f, e * 3.2f), p + V(s * 3.9f, 0, e * 4.6f), .025f, .025f);
            }
            Log(b, SiegeMat.Timber, p + V(0, 4.25f, -3.4f), p + V(0, 4.25f, 3.4f), .08f, 5);
            // The door goes on the +z end when x is negative, otherwise on the -z end. At ±3.21 it
            // sits .01 beyond the canvas end at ±3.2, so the two faces do not share a plane.
            float door = x < 0f ? 3.21f : -3.21f;
            Face(b, SiegeMat.Shadow, V(0, 0, x < 0f ? 1 : -1), p + V(-.8f, .02f, door), p + V(0, 1.9f, door), p + V(.8f, .02f, door));
        }

        private static void StakeBarricade(Batch b, SiegeRect r)
        {
            // One horizontal log along the rectangle's centre line holds every stake.
            Log(b, SiegeMat.Logs, V(r.MinX, .5f, r.CenterZ), V(r.MaxX, .5f, r.CenterZ), .22f, 6, true);
            // Stakes are spaced .8 apart starting .4 in. For example, a 4-wide rect gives stakes
            // at MinX + .4, 1.2, 2.0, 2.8 and 3.6.
            for (float x = r.MinX + .4f; x < r.MaxX; x += .8f)
            {
                Vector3 foot = V(x, -.2f, r.CenterZ - .5f);
                // The tip leans from z-.5 at the foot to z+.9 and is shifted sideways by (Hash -
                // .5) * .3. The hash is seeded by the truncated x*9, so the same layout always
                // gives the same jitter.
                Vector3 tip = V(x + (Hash((int)(x * 9f), 960) - .5f) * .3f, 1.9f, r.CenterZ + .9f);
                Log(b, SiegeMat.Logs, foot, tip, .12f, 5);
                Frustum(b, SiegeMat.Timber, tip, .12f, 0f, .01f, 5, false);
                // A second log leans the opposite way in z as a brace behind each stake.
                Log(b, SiegeMat.Logs, V(x + .2f, -.2f, r.CenterZ + .7f), V(x + .25f, 1.5f, r.CenterZ - .6f), .11f, 5);
            }
        }

        private static void Campfire(Batch b, Vector3 p, int seed)
        {
            // Eight stones are set at 45° steps on a ring of radius .8. Each uses k + seed, so
            // neighbouring fires with different seeds get different rocks.
            for (int k = 0; k < 8; k++)
            {
                float angle = k * Mathf.PI / 4f;
                Rock(b, SiegeMat.Rock, p + V(Mathf.Cos(angle) * .8f, .12f, Mathf.Sin(angle) * .8f), V(.22f, .15f, .2f), k + seed);
            }
            for (int k = 0; k < 4; k++)
            {
                // The four sticks are turned .4 rad from the stone angles and meet at a point .45
                // above the centre.
                float angle = k * Mathf.PI / 2f + .4f;
                Log(b, SiegeMat.Bark, p + V(Mathf.Cos(angle) * .6f, .05f, Mathf.Sin(angle) * .6f), p + V(0, .45f, 0), .07f, 5);
            }
            // Two uprights at x = ±1.1 and a crossbar at 1.35 form a frame over the fire.
            Log(b, SiegeMat.Timber, p + V(-1.1f, 0, 0), p + V(-1.1f, 1.4f, 0), .05f, 5);
            Log(b, SiegeMat.Timber, p + V(1.1f, 0, 0), p + V(1.1f, 1.4f, 0), .05f, 5);
            Log(b, SiegeMat.Timber, p + V(-1.2f, 1.35f, 0), p + V(1.2f, 1.35f, 0), .04f, 5);
        }

        public void AddDefenderArtillery(int[] kinds)
        {
            // Does nothing until BuildTown or another builder has created Root.
            if (Root == null || kinds == null) return;
            // Only slots that exist in SiegeLayout.DrumXs are used; extra entries in kinds are
            // ignored.
            for (int k = 0; k < kinds.Length && k < SiegeLayout.DrumXs.Length; k++)
            {
                if (kinds[k] <= 0) continue;
                var b = new Batch();
                // Each engine is built at the origin in its own batch and emitted as its own
                // object. It is then placed by its transform, so it can be moved or removed on its
                // own.
                Artillery(b, Vector3.zero, kinds[k]);
                var engine = Emit("Defenders' engine " + k, b, Root.transform, true);
                engine.transform.localPosition = DefenderArtilleryPosition(k);
                // The 180° yaw turns the engine's -z end toward +z.
                engine.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            }
        }

        public Vector3 DefenderArtilleryPosition(int slot)
        {
            // The slot must be a valid index into SiegeLayout.DrumXs. Stone layouts put engines up
            // at 13.5 and z -5.5; other layouts put them on the ground at z 12.
            return Stone
                ? new Vector3(SiegeLayout.DrumXs[slot], 13.5f, -5.5f)
                : new Vector3(SiegeLayout.DrumXs[slot], 0f, 12f);
        }

        private static void Artillery(Batch b, Vector3 p, int kind)
        {
            // Kinds of zero or below draw nothing. Kinds 3 and 2 get their own shapes, and any
            // other positive kind falls through to the small frame at the end.
            if (kind <= 0) return;
            if (kind == 3)
            {
                // Two long sills at x = ±2.35 carry four slanted beams. These meet in pairs at x =
                // ±1.6, height 7, where the iron axle runs across.
                Block(b, SiegeMat.Timber, p + V(-2.6f, 0f, -3.5f), p + V(-2.1f, 0.5f, 3.5f), false);
                Block(b, SiegeMat.Timber, p + V(2.1f, 0f, -3.5f), p + V(2.6f, 0.5f, 3.5f), false);
                foreach (float s in new[] { -1f, 1f })
                {
                    Beam(b, SiegeMat.Timber, p + V(s * 2.35f, .4f, -3.2f), p + V(s * 1.6f, 7f, 0), .4f, .4f);
                    Beam(b, SiegeMat.Timber, p + V(s * 2.35f, .4f, 3.2f), p + V(s * 1.6f, 7f, 0), .4f, .4f);
                }
                Log(b, SiegeMat.Iron, p + V(-2, 7, 0), p + V(2, 7, 0), .18f, 8);
                Vector3 ph = p + V(0, 7, 0);
                // The long beam crosses the axle point ph. Its short end sits 2.6 below and 3.2
                // toward +z, and its long end rises 8.4 above and 7 toward -z.
                Beam(b, SiegeMat.Timber, ph + V(0, -2.6f, 3.2f), ph + V(0, 8.4f, -7f), .45f, .45f);
                // The plank box hangs below the short end of the beam. The thin hay beam trails
                // from the long end back along -z.
                Block(b, SiegeMat.Planks, ph + V(-1.3f, -4.6f, 2.2f), ph + V(1.3f, -2.2f, 4.6f), false);
                Beam(b, SiegeMat.Hay, ph + V(0, 8.3f, -6.9f), ph + V(0, 3f, -9f), .05f, .05f);
                return;
            }
            if (kind == 2)
            {
                // The bed sits between four wheels of radius .7, placed at x = ±1.85 and z = ±1.4.
                Block(b, SiegeMat.Timber, p + V(-1.6f, .3f, -2.2f), p + V(1.6f, .7f, 2.2f), false);
                foreach (float s in new[] { -1f, 1f })
                {
                    Wheel(b, p + V(s * 1.85f, .7f, -1.4f), .7f, .25f, SiegeMat.Timber);
                    Wheel(b, p + V(s * 1.85f, .7f, 1.4f), .7f, .25f, SiegeMat.Timber);
                    Beam(b, SiegeMat.Timber, p + V(s * 1.1f, .7f, -.3f), p + V(s * 1.1f, 3.1f, -.3f), .32f, .32f);
                }
                Beam(b, SiegeMat.Timber, p + V(-1.3f, 3, -.3f), p + V(1.3f, 3, -.3f), .3f, .3f);
                // The beam runs from the bed's +z end up to a cup (frustum) near the top of the
                // uprights. The hay log lies across the bed behind it.
                Beam(b, SiegeMat.Timber, p + V(0, .9f, 1.6f), p + V(0, 2.9f, -1.6f), .3f, .3f);
                Frustum(b, SiegeMat.Planks, p + V(0, 2.9f, -1.8f), .2f, .5f, .35f, 8, false);
                Log(b, SiegeMat.Hay, p + V(-1.1f, 1, 1), p + V(1.1f, 1, 1), .45f, 8, true);
                return;
            }
            // This case uses three legs (two in front, one behind) that meet at height 1.6. A
            // stock lies across their tops, two short arms spread sideways, and a thin iron rod
            // runs along the stock.
            foreach (float s in new[] { -1f, 1f })
                Beam(b, SiegeMat.Timber, p + V(s * .9f, 0, .8f), p + V(0, 1.6f, 0), .16f, .16f);
            Beam(b, SiegeMat.Timber, p + V(0, 0, -.9f), p + V(0, 1.6f, 0), .16f, .16f);
            Beam(b, SiegeMat.Timber, p + V(0, 1.7f, 1.4f), p + V(0, 1.7f, -1.8f), .25f, .25f);
            foreach (float s in new[] { -1f, 1f })
                Beam(b, SiegeMat.Timber, p + V(0, 1.75f, 1), p + V(s * 1.6f, 1.75f, .3f), .12f, .12f);
            Beam(b, SiegeMat.Iron, p + V(0, 1.9f, 1.8f), p + V(0, 1.9f, -1.6f), .05f, .05f);
        }

        /// <summary>
        /// False when no town options have been set, so siege builds use the town layout's
        /// non-castle values.
        /// </summary>
        private bool Castle => _town != null && _town.Castle;

        private float WallHeight => Stone ? 9.5f : 8f;

        public TownWalkGrid TownWalk { get; private set; }

        /// <summary>
        /// Posts are stored at ground height with a horizontal facing. A facing that is vertical or
        /// shorter than .01 falls back to Vector3.forward.
        /// </summary>
        private void Post(TownPostKind kind, Vector3 position, Vector3 facing)
        {
            facing.y = 0f;
            TownPosts.Add(new TownPost
            {
                Kind = kind,
                Position = new Vector3(position.x, 0f, position.z),
                Facing = facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector3.forward
            });
        }

        /// <summary>
        /// Same flattening rule as Post. Spots that land on blocked walk-grid cells are removed
        /// later in BuildWalkGrid.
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
            // Only town builds record obstacles. Pen pieces and the huge ground collider are
            // skipped because neither should block the walk grid.
            if (_town == null || name.StartsWith("Pen") || name == "Town ground") return;
            float bottom = center.y - size.y * .5f;
            float top = center.y + size.y * .5f;
            // A box is kept only if it spans part of the band from .25 to 2 above the ground and
            // is no more than 400 across. Overhead pieces, sunken pieces and very large boxes do
            // not block walking.
            if (bottom > 2f || top < .25f || size.x > 400f || size.z > 400f) return;
            // The footprint keeps the box's rotated x axis, so turned boxes block their true shape
            // rather than an axis-aligned one.
            _townObstacles.Add(new Footprint(center, rotation * Vector3.right, size.x, size.z));
        }

        private TownWalkGrid BuildWalkGrid()
        {
            const float cell = .5f;
            const float clear = .45f;
            // The grid covers a square from -half to +half with a 2 margin beyond the town radius.
            // For example, a radius of 60 gives half = 62 and n = ceil(124 / .5) = 248 cells per
            // side.
            float half = TownLayout.Radius(Castle) + 2f;
            int n = Mathf.CeilToInt(half * 2f / cell);
            var blocked = new bool[n * n];
            for (int row = 0; row < n; row++)
                for (int col = 0; col < n; col++)
                {
                    float x = -half + (col + .5f) * cell;
                    float z = -half + (row + .5f) * cell;
                    // Cells are tested at their centres, and a cell counts as outside when it is
                    // within .45 of the layout edge.
                    if (!TownLayout.Inside(Castle, x, z, clear)) blocked[row * n + col] = true;
                }
            foreach (var f in _townObstacles)
            {
                // This is the half extent of the rotated rectangle's axis-aligned bounds, plus
                // clearance. With U = (1, 0) it reduces to HalfU + .45 in x and HalfV + .45 in z.
                // Only cells inside these bounds are tested.
                float reachX = Mathf.Abs(f.U.x) * f.HalfU + Mathf.Abs(f.U.y) * f.HalfV + clear;
                float reachZ = Mathf.Abs(f.U.y) * f.HalfU + Mathf.Abs(f.U.x) * f.HalfV + clear;
                // The bounds are converted to cell indices and clamped to the grid, so obstacles
                // partly outside the town are handled and ones fully outside test no cells.
                int col0 = Mathf.Max(0, Mathf.FloorToInt((f.C.x - reachX + half) / cell));
                int col1 = Mathf.Min(n - 1, Mathf.FloorToInt((f.C.x + reachX + half) / cell));
                int row0 = Mathf.Max(0, Mathf.FloorToInt((f.C.y - reachZ + half) / cell));
                int row1 = Mathf.Min(n - 1, Mathf.FloorToInt((f.C.y + reachZ + half) / cell));
                var side = new Vector2(-f.U.y, f.U.x);
                for (int row = row0; row <= row1; row++)
                    for (int col = col0; col <= col1; col++)
                    {
                        Vector2 d = new Vector2(-half + (col + .5f) * cell, -half + (row + .5f) * cell) - f.C;
                        // The cell centre is projected onto the footprint's own axes, so the
                        // clearance test follows the rectangle's rotation.
                        if (Mathf.Abs(Vector2.Dot(d, f.U)) <= f.HalfU + clear && Mathf.Abs(Vector2.Dot(d, side)) <= f.HalfV + clear)
                            blocked[row * n + col] = true;
                    }
            }
            var grid = new TownWalkGrid(half, n, blocked);
            // Connect is given the arrival point of the layout. Spots that the finished grid
            // reports as not clear are then dropped.
            grid.Connect(TownLayout.Arrival(Castle));
            TownSpots.RemoveAll(s => !grid.Clear(s.Position));
            return grid;
        }

        public GameObject BuildTown(Transform parent, Shader shader, TownBuildOptions town)
        {
            // The builder holds one town; a second call without Dispose throws.
            if (Root != null) throw new InvalidOperationException("Town geometry is already built.");
            _town = town ?? new TownBuildOptions();
            // Siege build options are derived from the town's options so that shared helpers
            // (snow, style, banner colour) read the same settings.
            _options = new SiegeBuildOptions { Style = _town.Style, Snow = _town.Snow, BannerColor = _town.BannerColor };
            _ground = _town.Snow ? SiegeMat.Snow : SiegeMat.Grass;
            bool stone = _town.Style == SiegeStyle.StoneCastle;
            _wallMat = stone ? SiegeMat.Masonry : SiegeMat.Logs;
            _trimMat = stone ? SiegeMat.Ashlar : SiegeMat.Timber;
            _seatMat = stone ? SiegeMat.Ashlar : SiegeMat.Planks;
            _riserMat = stone ? SiegeMat.DarkStone : SiegeMat.Timber;
            _accentMat = stone ? SiegeMat.DarkStone : SiegeMat.Paint;
            // The shared placement lists, posts, spots and triangle count are all reset before
            // building.
            _townBlocked.Clear();
            _townSolids.Clear();
            _townTurned.Clear();
            _townObstacles.Clear();
            TownPosts.Clear();
            TownSpots.Clear();
            TriangleCount = 0;
            Root = new GameObject(Castle ? "Bannerlord castle walk" : "Bannerlord town walk");
            Root.transform.SetParent(parent, false);
            // The root takes the parent's layer, or layer 0 when there is no parent.
            Root.layer = parent == null ? 0 : parent.gameObject.layer;
            try
            {
                // The order matters. BuildWalkGrid reads _townObstacles, so it runs after the
                // geometry steps, and PickAlleys is given the finished grid.
                BuildMaterials(shader);
                BuildTownGround();
                BuildTownWall();
                BuildTownGate();
                if (Castle) BuildCastleCourtyard();
                else BuildTownCentre();
                BuildTownSurroundings();
                TownWalk = BuildWalkGrid();
                PickAlleys(TownWalk);
                BuildTownPen();
                return Root;
            }
            catch
            {
                // On any failure the partly built objects are disposed and the exception is
                // rethrown, so Root does not stay set.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// A null town uses seed 0. For example, seed 2 with salt 11 gives 73.
        /// </summary>
        private int TownSeed(int salt) => (_town?.Seed ?? 0) * 31 + salt;

        private float TownHash(int i, int salt) => Hash(i, TownSeed(salt));

        private void Block(SiegeRect r)
        {
            _townBlocked.Add(r);
        }

        /// <summary>
        /// Rectangle overlap uses strict comparisons, so rectangles that only touch along an edge
        /// are not blocked.
        /// </summary>
        private bool Blocked(SiegeRect r)
        {
            foreach (var b in _townBlocked)
                if (r.MinX < b.MaxX && r.MaxX > b.MinX && r.MinZ < b.MaxZ && r.MaxZ > b.MinZ) return true;
            // Turned footprints are checked only when any exist, which avoids building a Footprint
            // for the common case.
            if (_townTurned.Count > 0)
            {
                var own = new Footprint(r);
                foreach (var f in _townTurned)
                    if (Footprint.Overlap(own, f)) return true;
            }
            return false;
        }

        private bool Blocked(Footprint f)
        {
            foreach (var b in _townBlocked)
                if (Footprint.Overlap(f, new Footprint(b))) return true;
            foreach (var t in _townTurned)
                if (Footprint.Overlap(f, t)) return true;
            return false;
        }

        /// <summary>
        /// The collider is centred at half height so its base rests on the ground. The rect is
        /// reserved both for general placement (Blocked) and as a solid (Occupied).
        /// </summary>
        private void Solid(string name, SiegeRect r, float height)
        {
            BoxCollider(name, V(r.CenterX, height * .5f, r.CenterZ), V(r.MaxX - r.MinX, height, r.MaxZ - r.MinZ), null);
            Block(r);
            _townSolids.Add(r);
        }

        /// <summary>
        /// Checks only rects added through Solid, not every rect added through Block.
        /// </summary>
        private bool Occupied(SiegeRect r)
        {
            foreach (var b in _townSolids)
                if (r.MinX < b.MaxX && r.MaxX > b.MinX && r.MinZ < b.MaxZ && r.MaxZ > b.MinZ) return true;
            return false;
        }

        private static SiegeRect RectAt(float cx, float cz, float sx, float sz)
        {
            return new SiegeRect(cx - sx * .5f, cx + sx * .5f, cz - sz * .5f, cz + sz * .5f);
        }

        private void BuildTownGround()
        {
            Vector3 Ring(float angle, float radius) => V(Mathf.Sin(angle) * radius, .045f, Mathf.Cos(angle) * radius);

            // The 1200-wide slab is centred at y -.5, so its top is at ground level 0 far beyond
            // the town.
            GroundColliders.Add(BoxCollider("Town ground", V(0, -.5f, 0), V(1200f, 1f, 1200f), null));
            var ground = new Batch();
            var paving = new Batch();
            float radius = TownLayout.Radius(Castle);
            SiegeMat floor = Castle || !_options.Snow ? SiegeMat.Dirt : SiegeMat.Snow;
            // Fans 28 triangles from the centre to the layout's perimeter corners. The floor is
            // snow when snow is on and dirt otherwise, and it sits .01 up.
            for (int k = 0; k < 28; k++)
            {
                Vector3 a = TownLayout.Corner(Castle, k, 0f);
                Vector3 c = TownLayout.Corner(Castle, k + 1, 0f);
                Face(ground, _options.Snow ? SiegeMat.Snow : floor, Vector3.up, V(0, .01f, 0), a + V(0, .01f, 0), c + V(0, .01f, 0));
            }
            BuildTownCountry(ground);
            // The road runs from just inside the wall at -z out to 220 beyond the radius,
            // meandering in x.
            Track(ground, _options.Snow ? SiegeMat.Slush : SiegeMat.Dirt,
                new[] { V(0, 0, -radius + 1f), V(2, 0, -radius - 30f), V(-5, 0, -radius - 90f), V(4, 0, -radius - 220f) },
                7f, TownSeed(11));
            // Snow gives 6 patches and otherwise 40. Each is placed 10 to 65 beyond the radius at
            // a hashed angle.
            for (int k = 0; k < (_options.Snow ? 6 : 40); k++)
            {
                float angle = TownHash(k, 21) * Mathf.PI * 2f;
                float dist = radius + 10f + TownHash(k, 22) * 55f;
                if (_options.Snow)
                {
                    // In snow, patches are held within ±.35 rad of the -z direction and 8 to 38
                    // beyond the radius.
                    angle = Mathf.PI + (TownHash(k, 25) - .5f) * .7f;
                    dist = radius + 8f + TownHash(k, 22) * 30f;
                }
                // Patches within 8° of the -z direction are skipped because the road runs there.
                if (Mathf.Abs(Mathf.DeltaAngle(angle * Mathf.Rad2Deg, 180f)) < 8f) continue;
                float scale = _options.Snow ? .45f : 1f;
                // In snow every patch is slush at .45 scale. Otherwise every third patch is mud
                // and the rest are meadow.
                Patch(ground, _options.Snow ? SiegeMat.Slush : k % 3 == 0 ? SiegeMat.Mud : SiegeMat.Meadow,
                    V(Mathf.Sin(angle) * dist, -.02f, Mathf.Cos(angle) * dist),
                    (6f + TownHash(k, 23) * 9f) * scale, (5f + TownHash(k, 24) * 7f) * scale, TownSeed(30 + k));
            }
            // The apothem less 3 is the inner face of the 3-thick wall, and the extra .5 carries
            // paving slightly under it.
            float edge = TownLayout.Apothem(Castle) - 3f + .5f;
            SiegeMat pave = Stone ? SiegeMat.Cobbles : SiegeMat.Planks;
            if (!Castle)
            {
                float front = KeepFront - 1f;
                // The main street is 8 wide and runs from 2 beyond the edge line to 1 short of
                // KeepFront.
                Face(paving, pave, Vector3.up, V(-4, .03f, -edge - 2f), V(-4, .03f, front), V(4, .03f, front), V(4, .03f, -edge - 2f));
                float cross = edge - 6f;
                // Each overlapping paving layer sits a little higher (.03, .035, .04, .045) so
                // overlapping faces do not share a plane.
                Face(paving, pave, Vector3.up, V(-cross, .035f, -3.5f), V(-cross, .035f, 3.5f), V(cross, .035f, 3.5f), V(cross, .035f, -3.5f));
                const float square = 16f;
                float inner = square - 1.2f;
                Face(paving, pave, Vector3.up, V(-square, .04f, -square), V(-square, .04f, square), V(square, .04f, square), V(square, .04f, -square));
                for (int side = 0; side < 4; side++)
                {
                    // The same border strip is rotated through four quarter turns, which gives a
                    // 1.2-wide frame inside the 32 by 32 square.
                    Quaternion turn = Quaternion.Euler(0f, side * 90f, 0f);
                    Face(paving, _accentMat, Vector3.up, turn * V(-square, .045f, inner), turn * V(-square, .045f, square), turn * V(square, .045f, square), turn * V(square, .045f, inner));
                }
                for (int k = 0; k < 24; k++)
                {
                    float a0 = k * Mathf.PI * 2f / 24f;
                    float a1 = (k + 1) * Mathf.PI * 2f / 24f;
                    // Twenty-four quads form a ring between radii 4.2 and 5.2 at the centre of the
                    // square.
                    Face(paving, _accentMat, Vector3.up, Ring(a0, 4.2f), Ring(a0, 5.2f), Ring(a1, 5.2f), Ring(a1, 4.2f));
                }
                // A 30-wide strip runs from 9 before to 1 past the keep-front line.
                Face(paving, pave, Vector3.up, V(-15, .03f, front - 9f), V(-15, .03f, front + 1f), V(15, .03f, front + 1f), V(15, .03f, front - 9f));
            }
            else
            {
                // Castles get a 7-wide street that ends at z = 4, and a 26 by 8 cross area.
                Face(paving, pave, Vector3.up, V(-3.5f, .03f, -edge - 2f), V(-3.5f, .03f, 4), V(3.5f, .03f, 4), V(3.5f, .03f, -edge - 2f));
                Face(paving, pave, Vector3.up, V(-13, .035f, -4), V(-13, .035f, 4), V(13, .035f, 4), V(13, .035f, -4));
            }
            Emit("Town ground", ground, Root.transform, false);
            Emit("Town paving", paving, Root.transform, false);
        }

        private void BuildTownWall()
        {
            var walls = new Batch();
            var details = new Batch();
            float height = WallHeight;
            const float thick = 3f;
            for (int k = 0; k < 28; k++)
            {
                Vector3 o0 = TownLayout.Corner(Castle, k, 0f);
                Vector3 o1 = TownLayout.Corner(Castle, k + 1, 0f);
                Vector3 i0 = TownLayout.Corner(Castle, k, thick);
                Vector3 i1 = TownLayout.Corner(Castle, k + 1, thick);
                Vector3 outward = Vector3.Lerp(o0, o1, .5f).normalized;
                // Segment 13 is cut into two pieces, each stopping 7.7 from its midpoint. This
                // leaves a 15.4-wide opening on both the outer and inner lines.
                if (k == 13)
                {
                    Vector3 along = (o1 - o0).normalized;
                    const float gap = 7.7f;
                    Vector3 outerMid = Vector3.Lerp(o0, o1, .5f);
                    Vector3 innerMid = Vector3.Lerp(i0, i1, .5f);
                    WallPiece(walls, details, o0, outerMid - along * gap, i0, innerMid - along * gap, outward, "Town wall " + k + "a");
                    WallPiece(walls, details, outerMid + along * gap, o1, innerMid + along * gap, i1, outward, "Town wall " + k + "b");
                }
                else
                {
                    WallPiece(walls, details, o0, o1, i0, i1, outward, "Town wall " + k);
                }
            }
            // Towers go at every fourth corner (0, 4, …, 24, seven in all), set at mid-thickness
            // and facing outward.
            for (int k = 0; k < 28; k += 4)
            {
                Vector3 at = TownLayout.Corner(Castle, k, thick * .5f);
                TownTower(walls, details, at, at.normalized, Stone ? 4.6f : 3.8f, height + (Stone ? 3.5f : 3f), k);
            }
            Emit("Town walls", walls, Root.transform, true);
            Emit("Town wall details", details, Root.transform, true, true);
        }

        private void WallPiece(Batch b, Batch details, Vector3 o0, Vector3 o1, Vector3 i0, Vector3 i1, Vector3 outward, string name)
        {
            float height = WallHeight;
            Vector3 up = Vector3.up * height;
            Vector3 dir = o1 - o0;
            float length = dir.magnitude;
            dir /= Mathf.Max(.001f, length);
            Vector3 mid = (o0 + o1 + i0 + i1) * .25f;
            // LookRotation(outward) puts the box's z along outward, so x covers the length plus .6
            // and z the 3 thickness. The height includes 1.4 extra for the crenels.
            RotatedBoxCollider(name, mid + V(0, (height + 1.4f) * .5f, 0), V(length + .6f, height + 1.4f, 3f), Quaternion.LookRotation(outward), null);
            if (Stone)
            {
                Face(b, _wallMat, outward, o0, o0 + up, o1 + up, o1);
                Face(b, _wallMat, -outward, i0, i0 + up, i1 + up, i1);
                Face(b, _seatMat, Vector3.up, o0 + up, i0 + up, i1 + up, o1 + up);
                // The plinth projects .25 out and rises 1.4; front and top faces close it.
                Vector3 plinth = outward * .25f;
                Vector3 lift = V(0, 1.4f, 0);
                Face(b, _accentMat, outward, o0 + plinth, o0 + plinth + lift, o1 + plinth + lift, o1 + plinth);
                Face(b, _accentMat, Vector3.up, o0 + lift, o0 + plinth + lift, o1 + plinth + lift, o1 + lift);
                Vector3 band = outward * .15f;
                Face(b, _trimMat, outward, o0 + band + V(0, height - 1.3f, 0), o0 + band + V(0, height - .9f, 0), o1 + band + V(0, height - .9f, 0), o1 + band + V(0, height - 1.3f, 0));
                Quaternion turn = Quaternion.LookRotation(outward);
                // The seed comes from the segment's start point, so each segment gets stable
                // stonework of its own.
                int seed = 9000 + (int)(o0.x * 3f + o0.z * 7f);
                // Merlons, 1.2 wide and 1.3 tall, are set every 2.2 from .9 along while at least
                // .5 of wall remains. They sit .3 behind the outer face.
                for (float t = .9f; t < length - .5f; t += 2.2f)
                {
                    RotatedBox(details, _wallMat, o0 + dir * t - outward * .3f + V(0, height + .65f, 0), V(1.2f, 1.3f, .6f), turn);
                    Vector3 start = o0 + dir * (t - .6f) + V(0, height, 0);
                    // Stones on a merlon are skipped where it is near a tower.
                    if (!NearTownTower(start + dir * .6f))
                        WallStones(details, start, dir, Vector3.up, outward, 1.2f, 1.3f, seed + 50 + (int)(t * 10f), .45f, null, .12f, .9f, SiegeMat.WallStone);
                }
                // Main stonework fills from 1.7 up to 1.6 below the top; NearTownTower is passed
                // in so stones can be left out where towers stand.
                WallStones(b, o0 + V(0, 1.7f, 0), dir, Vector3.up, outward, length, height - 1.6f - 1.7f, seed, .42f, NearTownTower, .3f, 1.3f, SiegeMat.WallStone);
                WallStones(b, o0 + plinth, dir, Vector3.up, outward, length, 1.4f, seed + 20, .35f, NearTownTower, .2f, 1.3f, SiegeMat.WallStone);
                // A .8 rail on the inner edge forms the walkway parapet.
                Vector3 rail = V(0, .8f, 0);
                Face(b, _trimMat, -outward, i0 + up, i0 + up + rail, i1 + up + rail, i1 + up);
                Face(b, _trimMat, outward, i0 + up, i0 + up + rail + outward * .3f, i1 + up + rail + outward * .3f, i1 + up + outward * .3f);
                return;
            }
            // Palisade logs are about .62 apart with at least two per piece. For example, a length
            // of 10 gives round(16.13) = 16 logs, centred at (k + .5)/16 along the piece.
            int logs = Mathf.Max(2, Mathf.RoundToInt(length / .62f));
            for (int k = 0; k < logs; k++)
            {
                Vector3 foot = Vector3.Lerp(o0, o1, (k + .5f) / logs) - outward * .35f;
                // Each log's height varies by up to ±.3 by hash, and each gets a .75 pointed cap.
                float tall = height + (Hash(k, 7 + (int)(o0.x * 10f)) - .5f) * .6f;
                Log(b, SiegeMat.Logs, foot, foot + V(0, tall, 0), .31f, 7);
                Frustum(b, SiegeMat.Logs, foot + V(0, tall, 0), .31f, 0f, .75f, 7, false);
            }
            // The walkway sits 2.2 below the log tops. It reaches from .7 inside the outer line to
            // the inner line, with top and underside faces .15 apart.
            float walk = height - 2.2f;
            Vector3 back = outward * .7f;
            Face(b, SiegeMat.Planks, Vector3.up, o0 - back + V(0, walk, 0), i0 + V(0, walk, 0), i1 + V(0, walk, 0), o1 - back + V(0, walk, 0));
            Face(b, SiegeMat.Planks, Vector3.down, o0 - back + V(0, walk - .15f, 0), i0 + V(0, walk - .15f, 0), i1 + V(0, walk - .15f, 0), o1 - back + V(0, walk - .15f, 0));
            // Support posts stand every 3.2 from 1 along, on the inner line moved .3 outward.
            for (float t = 1f; t < length; t += 3.2f)
            {
                Vector3 post = Vector3.Lerp(i0, i1, t / length) + outward * .3f;
                Log(b, SiegeMat.Timber, post, post + V(0, walk, 0), .18f, 6);
            }
        }
    }
}
