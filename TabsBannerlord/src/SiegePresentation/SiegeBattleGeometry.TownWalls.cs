/*
 * Builds the walled town or castle stage: ground, road and trees, paving, a 28-sided wall ring
 * with a gap for the gate, round or log towers, their colliders, and a half-metre walk grid.
 * BuildTown is the entry point. It resets the shared lists, then calls the builders in a fixed
 * order, so every obstacle is recorded before the walk grid reads _townObstacles. Placement
 * helpers share the rectangle lists _townBlocked, _townSolids and _townTurned. Solid feeds the
 * first two, and Blocked and Occupied test new footprints against them. If any builder throws, the
 * build disposes itself and rethrows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace TabsBannerlord.SiegePresentation
{
    // The town and castle stage: ground, paving, walls and towers, their colliders and the walk grid.
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        /// <summary>
        /// Tests the point against each oriented obstacle in its own frame. The offset is projected
        /// onto U and onto U turned a quarter, then compared with the half extents plus pad.
        /// Example: centre (0,0), U (1,0), HalfU 2, HalfV 1, pad 0.5. Point (2.4,1.2) gives 2.4 ≤
        /// 2.5 and 1.2 ≤ 1.5, so it is blocked. The distances are in metres only while U has unit
        /// length. With no obstacles the result is false.
        /// </summary>
        private bool TownBlocked(float x, float z, float pad)
        {
            var point = new Vector2(x, z);
            foreach (var f in _townObstacles)
            {
                Vector2 d = point - f.C;
                var across = new Vector2(-f.U.y, f.U.x);
                if (Mathf.Abs(Vector2.Dot(d, f.U)) <= f.HalfU + pad
                    && Mathf.Abs(Vector2.Dot(d, across)) <= f.HalfV + pad)
                    return true;
            }
            return false;
        }

        // Half-metre cells over the whole ring; a cell is closed outside the wall or
        // within a body's clearance of any recorded obstacle.
        private TownWalkGrid BuildWalkGrid()
        {
            // Cell is the grid spacing and Clear is the body clearance used both for the ring edge
            // and around obstacles.
            const float Cell = 0.5f;
            const float Clear = 0.45f;
            // The grid is a square two metres wider than the ring on every side, centred on the
            // origin. Example: a radius of 60 gives half 62 and size ceil(124 / 0.5) = 248 cells a
            // side.
            float half = TownLayout.Radius(Castle) + 2f;
            int size = Mathf.CeilToInt(half * 2f / Cell);
            // Stored row-major: a row steps along z, a column along x, and the index is row * size
            // + col.
            var closed = new bool[size * size];
            for (int row = 0; row < size; row++)
                for (int col = 0; col < size; col++)
                {
                    // Each cell is sampled at its centre, half a cell in from its lower corner.
                    float x = -half + (col + 0.5f) * Cell;
                    float z = -half + (row + 0.5f) * Cell;
                    if (!TownLayout.Inside(Castle, x, z, Clear))
                        closed[row * size + col] = true;
                }
            foreach (var f in _townObstacles)
            {
                // Axis-aligned reach of the turned rectangle plus clearance, so only cells that
                // can touch it are visited. Example: U (0.6,0.8), HalfU 2, HalfV 1 gives extentX
                // 1.2 + 0.8 + 0.45 = 2.45 and extentZ 1.6 + 0.6 + 0.45 = 2.65.
                float extentX = Mathf.Abs(f.U.x) * f.HalfU + Mathf.Abs(f.U.y) * f.HalfV + Clear;
                float extentZ = Mathf.Abs(f.U.y) * f.HalfU + Mathf.Abs(f.U.x) * f.HalfV + Clear;
                // World x maps to a column by floor((x + half) / Cell), clamped so obstacles
                // reaching past the grid edge only mark the cells inside it.
                int col0 = Mathf.Max(0, Mathf.FloorToInt((f.C.x - extentX + half) / Cell));
                int col1 = Mathf.Min(size - 1, Mathf.FloorToInt((f.C.x + extentX + half) / Cell));
                int row0 = Mathf.Max(0, Mathf.FloorToInt((f.C.y - extentZ + half) / Cell));
                int row1 = Mathf.Min(size - 1, Mathf.FloorToInt((f.C.y + extentZ + half) / Cell));
                var across = new Vector2(-f.U.y, f.U.x);
                for (int row = row0; row <= row1; row++)
                    for (int col = col0; col <= col1; col++)
                    {
                        // Same oriented test as TownBlocked with the clearance as pad, so a closed
                        // cell matches TownBlocked(x, z, 0.45) at its centre.
                        Vector2 d = new Vector2(-half + (col + 0.5f) * Cell, -half + (row + 0.5f) * Cell) - f.C;
                        if (Mathf.Abs(Vector2.Dot(d, f.U)) <= f.HalfU + Clear
                            && Mathf.Abs(Vector2.Dot(d, across)) <= f.HalfV + Clear)
                            closed[row * size + col] = true;
                    }
            }
            var grid = new TownWalkGrid(half, size, closed);
            // Connect is handed the arrival point before the spots are filtered, so the Clear
            // checks below see the grid as it is after that call.
            grid.Connect(TownLayout.Arrival(Castle));
            // Spots whose position is not clear on the finished grid are dropped in place.
            TownSpots.RemoveAll(s => !grid.Clear(s.Position));
            return grid;
        }

        /// <summary>
        /// A geometry object builds at most one stage: a second call while Root exists throws. Null
        /// options fall back to defaults, and _options mirrors their style, snow and banner colour
        /// so the shared siege helpers read the town's settings.
        /// </summary>
        public GameObject BuildTown(
            Transform parent, Shader shader, TownBuildOptions town)
        {
            if (Root != null)
                throw new InvalidOperationException("Town geometry is already built.");
            _town = town ?? new TownBuildOptions();
            _options = new SiegeBuildOptions
            {
                Style = _town.Style, Snow = _town.Snow, BannerColor = _town.BannerColor
            };
            // Style picks the whole material set at once: stone castles use wall stone, door wood
            // and shadow, and other styles use timber, beams and fieldstone.
            _ground = _town.Snow ? SiegeMat.Snow : SiegeMat.Grass;
            bool stone = _town.Style == SiegeStyle.StoneCastle;
            _wallMat = stone ? SiegeMat.WallStone : SiegeMat.Timber;
            _trimMat = stone ? SiegeMat.DoorWood : SiegeMat.Beam;
            _seatMat = stone ? SiegeMat.DoorWood : SiegeMat.Timber;
            _riserMat = stone ? SiegeMat.Shadow : SiegeMat.Beam;
            _accentMat = stone ? SiegeMat.Shadow : SiegeMat.Fieldstone;
            // All shared placement and navigation lists start empty, so nothing from an earlier
            // build leaks into the overlap tests or the walk grid.
            _townBlocked.Clear();
            _townSolids.Clear();
            _townTurned.Clear();
            _townObstacles.Clear();
            _navDoors.Clear();
            _navHalls.Clear();
            TownPosts.Clear();
            TownSpots.Clear();
            TriangleCount = 0;
            Root = new GameObject(Castle ? "Bannerlord castle walk" : "Bannerlord town walk");
            Root.transform.SetParent(parent, false);
            // The root takes its parent's layer, or layer 0 when there is no parent.
            Root.layer = parent == null ? 0 : parent.gameObject.layer;
            try
            {
                BuildMaterials(shader);
                _fieldShader = shader;
                _paletteSide = 16;
                UseSiegeLook();
                // The tree batch exists only during this build: it is created before any builder
                // runs and is emitted and cleared after the pen.
                _townTrees = new Batch();
                BuildTownGround();
                BuildTownWall();
                BuildTownGate();
                if (Castle)
                    BuildCastleCourtyard();
                else
                    BuildTownCentre();
                BuildTownSurroundings();
                // The walk grid has to come after every builder that records obstacles, and
                // IndexTownObstacles and PickAlleys run after it.
                TownWalk = BuildWalkGrid();
                IndexTownObstacles();
                PickAlleys(TownWalk);
                BuildTownPen();
                EmitPalette("Town trees", _townTrees, true);
                _townTrees = null;
                FinishPalette();
                return Root;
            }
            catch
            {
                // Disposing here releases whatever was built before the failure, and a bare throw
                // keeps the original exception and stack.
                Dispose();
                throw;
            }
        }
        /// <summary>
        /// Mixes the build seed with a per-use salt, so each feature gets its own repeatable
        /// stream. Example: seed 5 and salt 21 give 176. Without options the seed counts as 0.
        /// </summary>
        private int TownSeed(int salt) => (_town?.Seed ?? 0) * 31 + salt;
        private float TownHash(int i, int salt) => Hash(i, TownSeed(salt));
        /// <summary>
        /// Recorded rectangles are what both Blocked overloads test against.
        /// </summary>
        private void Block(SiegeRect r) => _townBlocked.Add(r);
        /// <summary>
        /// Overlap is strict, so rectangles that only share an edge do not block: [0,2] against
        /// [2,4] in x passes. Turned footprints are checked only when any exist, which avoids
        /// building a Footprint otherwise.
        /// </summary>
        private bool Blocked(SiegeRect r)
        {
            foreach (var b in _townBlocked)
                if (r.MinX < b.MaxX && r.MaxX > b.MinX && r.MinZ < b.MaxZ && r.MaxZ > b.MinZ)
                    return true;
            if (_townTurned.Count > 0)
            {
                var a = new Footprint(r);
                foreach (var s in _townTurned)
                    if (Footprint.Overlap(a, s))
                        return true;
            }
            return false;
        }
        /// <summary>
        /// Same test for a turned footprint: each axis-aligned rectangle is wrapped as a Footprint,
        /// and then the turned ones are checked.
        /// </summary>
        private bool Blocked(Footprint f)
        {
            foreach (var b in _townBlocked)
                if (Footprint.Overlap(f, new Footprint(b)))
                    return true;
            foreach (var s in _townTurned)
                if (Footprint.Overlap(f, s))
                    return true;
            return false;
        }
        /// <summary>
        /// The collider is centred on the rectangle with its base at y = 0. The rectangle also goes
        /// into the blocked list and the solid list, so it counts for both Blocked and Occupied.
        /// </summary>
        private void Solid(string name, SiegeRect r, float height)
        {
            BoxCollider(name, V((r.MinX + r.MaxX) * 0.5f, height * 0.5f, (r.MinZ + r.MaxZ) * 0.5f),
                V(r.MaxX - r.MinX, height, r.MaxZ - r.MinZ));
            Block(r);
            _townSolids.Add(r);
        }
        /// <summary>
        /// Checks only rectangles added through Solid, not every blocked area, using the same
        /// strict overlap as Blocked.
        /// </summary>
        private bool Occupied(SiegeRect r)
        {
            foreach (var s in _townSolids)
                if (r.MinX < s.MaxX && r.MaxX > s.MinX && r.MinZ < s.MaxZ && r.MaxZ > s.MinZ)
                    return true;
            return false;
        }
        private static SiegeRect RectAt(float cx, float cz, float sx, float sz) =>
            new SiegeRect(cx - sx * 0.5f, cx + sx * 0.5f, cz - sz * 0.5f, cz + sz * 0.5f);

        private void BuildTownGround()
        {
            // Point at angle l and distance bp, measured from +z toward +x, lifted 0.045 so the
            // ring stripe sits above the ground.
            Vector3 P(float l, float bp) => V(Mathf.Sin(l) * bp, 0.045f, Mathf.Cos(l) * bp);
            // A 1200 m wide, 1 m thick box whose top face lies at y = 0 catches anything outside
            // the ring.
            GroundColliders.Add(BoxCollider("Town ground", V(0f, -0.5f, 0f), V(1200f, 1f, 1200f)));
            var ground = new Batch();
            var paving = new Batch();
            float outside = TownLayout.Radius(Castle);
            const int Sides = 28;
            SiegeMat trampledDirt = Castle || !_options.Snow ? SiegeMat.Mud : SiegeMat.Snow;
            // A fan of triangles from the centre out to each side of the ring.
            for (int i = 0; i < Sides; i++)
            {
                // Each triangle joins the centre, raised 0.01, to two neighbouring outer corners
                // of the ring.
                Vector3 o0 = TownLayout.Corner(Castle, i, 0f), o1 = TownLayout.Corner(Castle, i + 1, 0f);
                Vector3 up = V(0f, 0.01f, 0f);
                Face(ground, _options.Snow ? SiegeMat.Snow : trampledDirt, Vector3.up,
                    up, o0 + up, o1 + up, null);
            }
            BuildTownCountry(ground);
            // The approach road runs from just inside the ring out along −z, the gate side, with
            // slight sideways bends.
            Track(ground, _options.Snow ? SiegeMat.Snow : SiegeMat.Mud, new[]
            {
                V(0f, StoneGap, -outside + 1f), V(2f, StoneGap, -outside - 30f),
                V(-5f, StoneGap, -outside - 90f), V(4f, StoneGap, -outside - 220f)
            }, 7f, TownSeed(11));
            // Trees around the town, leaving the approach road's line clear; an overlapping
            // patch moves up a layer, and one that finds no free layer is dropped.
            List<ValueTuple<Vector3, float, int>> kept = new List<ValueTuple<Vector3, float, int>>();
            // Snow cuts the trees to six, scaled down to 0.45, and packs them into a fan of about
            // ±20° around the −z road direction, closer to the wall.
            for (int i = 0; i < (_options.Snow ? 6 : 40); i++)
            {
                float angle = TownHash(i, 21) * Mathf.PI * 2f;
                float far = outside + 10f + TownHash(i, 22) * 55f;
                if (_options.Snow)
                {
                    angle = Mathf.PI + (TownHash(i, 25) - 0.5f) * 0.7f;
                    far = outside + 8f + TownHash(i, 22) * 30f;
                }
                // Angles within 8° of 180° lie on the road's line and are skipped. Example: 3.2
                // rad is about 183.3°, which is 3.3° off, so that tree is dropped.
                if (Mathf.Abs(Mathf.DeltaAngle(angle * Mathf.Rad2Deg, 180f)) < 8f)
                    continue;
                float scale = _options.Snow ? 0.45f : 1f;
                float crown = (6f + TownHash(i, 23) * 9f) * scale;
                float trunk = (5f + TownHash(i, 24) * 7f) * scale;
                Vector3 foot = V(Mathf.Sin(angle) * far, 0f, Mathf.Cos(angle) * far);
                float reach = Mathf.Max(crown, trunk);
                // Lanes go from 0 to 3. Each clash with a kept patch on the same lane moves to the
                // next lane and rescans. After four clashes the lane is 4, and the patch is
                // skipped at the check below.
                int lane = 0;
                bool conflict = true;
                while (conflict && lane <= 3)
                {
                    conflict = false;
                    foreach (var k in kept)
                        if (k.Item3 == lane && (k.Item1 - foot).magnitude < k.Item2 + reach)
                        {
                            conflict = true;
                            lane++;
                            break;
                        }
                }
                if (lane > 3)
                    continue;
                kept.Add((foot, reach, lane));
                // Lane raises the patch by 0.02 per layer, from −0.015 on lane 0 to 0.045 on lane
                // 3, keeping overlapping layers apart in height.
                Patch(ground, _options.Snow ? SiegeMat.Snow : i % 3 == 0 ? SiegeMat.Meadow : SiegeMat.Grass,
                    foot + V(0f, -0.015f + lane * 0.02f, 0f), crown, trunk, TownSeed(30 + i));
            }
            // Inner reach of the paving, 2.5 m short of the ring's apothem.
            float inside = TownLayout.Apothem(Castle) - 3f + 0.5f;

            EmitPaintedGround("Town ground", ground, false);

            if (Stone)
                BuildStonePaving(inside);
            else
            {
                SiegeMat apron = SiegeMat.Planks;
                if (!Castle)
                {
                    // The town apron runs from 2 m beyond the inner line on the gate side to a
                    // metre short of the keep front, crossed by a 7 m strip east to west.
                    float gz = KeepFront - 1f;
                    Face(paving, apron, Vector3.up, V(-4f, 0.03f, -inside - 2f), V(-4f, 0.03f, gz), V(4f, 0.03f, gz), V(4f, 0.03f, -inside - 2f));
                    float towerFace = inside - 6f;
                    Face(paving, apron, Vector3.up, V(-towerFace, 0.035f, -3.5f), V(-towerFace, 0.035f, 3.5f), V(towerFace, 0.035f, 3.5f), V(towerFace, 0.035f, -3.5f));
                    const float hub = 16f;
                    float verge = hub - 1.2f;
                    // A 32 m square hub with a 1.2 m accent border. Turning one edge strip by 90°
                    // four times covers every side.
                    Face(paving, apron, Vector3.up, V(-hub, 0.04f, -hub), V(-hub, 0.04f, hub), V(hub, 0.04f, hub), V(hub, 0.04f, -hub));
                    for (int q = 0; q < 4; q++)
                    {
                        Quaternion r = Quaternion.Euler(0f, q * 90f, 0f);
                        Face(paving, _accentMat, Vector3.up, r * V(-hub, 0.045f, verge),
                            r * V(-hub, 0.045f, hub), r * V(hub, 0.045f, hub), r * V(hub, 0.045f, verge));
                    }
                    // A 24-segment accent ring between radius 4.2 and 5.2 around the centre.
                    for (int i = 0; i < 24; i++)
                    {
                        float a0 = i * Mathf.PI * 2f / 24f, a1 = (i + 1) * Mathf.PI * 2f / 24f;
                        Face(paving, _accentMat, Vector3.up, P(a0, 4.2f), P(a0, 5.2f), P(a1, 5.2f), P(a1, 4.2f));
                    }
                    Face(paving, apron, Vector3.up, V(-15f, 0.03f, gz - 9f), V(-15f, 0.03f, gz + 1f), V(15f, 0.03f, gz + 1f), V(15f, 0.03f, gz - 9f));
                }
                else
                {
                    // The castle gets only the gate lane up to z = 4 and a 26 m crossing strip.
                    Face(paving, apron, Vector3.up, V(-3.5f, 0.03f, -inside - 2f), V(-3.5f, 0.03f, 4f), V(3.5f, 0.03f, 4f), V(3.5f, 0.03f, -inside - 2f));
                    Face(paving, apron, Vector3.up, V(-13f, 0.035f, -4f), V(-13f, 0.035f, 4f), V(13f, 0.035f, 4f), V(13f, 0.035f, -4f));
                }

                Emit("Town paving", paving, Root.transform, false, false);
            }
        }
        /// <summary>
        /// Stone paving lays flagstones over the same rectangles the timber apron uses. The town
        /// adds the hub's border strips and the 4.2 to 5.2 ring, and the castle passes zero radii
        /// and no side strips. Each band gets its own seed offset from TownSeed(13).
        /// </summary>
        private void BuildStonePaving(float inside)
        {
            var plinth = new Batch();
            var settRects = new List<SiegeRect>();
            var sideRects = new List<SiegeRect>();
            int seed = TownSeed(13);
            if (!Castle)
            {
                float gz = KeepFront - 1f;
                float towerFace = inside - 6f;
                const float hub = 16f;
                float verge = hub - 1.2f;
                float edge = hub - 0.6f;
                settRects.Add(new SiegeRect(-4f, 4f, -inside - 2f, gz));
                settRects.Add(new SiegeRect(-towerFace, towerFace, -3.5f, 3.5f));
                settRects.Add(new SiegeRect(-hub, hub, -hub, hub));
                settRects.Add(new SiegeRect(-15f, 15f, gz - 9f, gz + 1f));
                sideRects.Add(new SiegeRect(-hub, hub, -hub, -verge));
                sideRects.Add(new SiegeRect(-hub, hub, verge, hub));
                sideRects.Add(new SiegeRect(-hub, -verge, -verge, verge));
                sideRects.Add(new SiegeRect(verge, hub, -verge, verge));
                Flagstones(plinth, settRects, sideRects, Vector2.zero, 4.2f, 5.2f, 0.012f, 0.95f, seed);
                // Sett bands along the hub's four edges and a ring at its centre.
                SettBand(plinth, new Vector2(-hub, -edge), new Vector2(hub, -edge), 1.2f, 2, 0.012f, seed + 1);
                SettBand(plinth, new Vector2(-hub, edge), new Vector2(hub, edge), 1.2f, 2, 0.012f, seed + 2);
                SettBand(plinth, new Vector2(-edge, -verge), new Vector2(-edge, verge), 1.2f, 2, 0.012f, seed + 3);
                SettBand(plinth, new Vector2(edge, -verge), new Vector2(edge, verge), 1.2f, 2, 0.012f, seed + 4);
                SettRing(plinth, Vector2.zero, 4.2f, 5.2f, 28, 0.012f, seed + 5);
            }
            else
            {
                settRects.Add(new SiegeRect(-3.5f, 3.5f, -inside - 2f, 4f));
                settRects.Add(new SiegeRect(-13f, 13f, -4f, 4f));
                Flagstones(plinth, settRects, sideRects, Vector2.zero, 0f, 0f, 0.012f, 0.95f, seed);
            }

            EmitPalette("Town paving", plinth, true, 0f);
        }
        private void BuildTownWall()
        {
            var stone = new Batch();
            var details = new Batch();
            // TownTower draws its cone roofs into this batch, so it exists only while this method
            // runs and is emitted and cleared at the end.
            _towerRoofs = new Batch();
            // The timber retint flag holds only while the wall batches are emitted and is switched
            // off right after.
            _timberRetint = !Stone;
            float h = WallHeight;
            const float thickness = 3f;

            for (int i = 0; i < 28; i++)
            {
                Vector3 o0 = TownLayout.Corner(Castle, i, 0f), o1 = TownLayout.Corner(Castle, i + 1, 0f);
                // Inner corners are set 3 m in from the outer ones, giving the wall its thickness.
                Vector3 i0 = TownLayout.Corner(Castle, i, thickness), i1 = TownLayout.Corner(Castle, i + 1, thickness);
                Vector3 outward = Vector3.Lerp(o0, o1, 0.5f).normalized;
                if (i == 13)
                {
                    // The gate side: the piece is split, leaving a gap in its middle.
                    Vector3 runDir = (o1 - o0).normalized;
                    // Half is measured from the side's midpoint both ways, leaving a 15.4 m
                    // opening centred on side 13.
                    const float Half = 7.7f;
                    Vector3 oMid = Vector3.Lerp(o0, o1, 0.5f), iMid = Vector3.Lerp(i0, i1, 0.5f);
                    WallPiece(stone, details, o0, oMid - runDir * Half, i0, iMid - runDir * Half,
                        outward, "Town wall " + i + "a");
                    WallPiece(stone, details, oMid + runDir * Half, o1, iMid + runDir * Half, i1,
                        outward, "Town wall " + i + "b");
                }
                else
                    WallPiece(stone, details, o0, o1, i0, i1, outward, "Town wall " + i);
            }
            // A tower on every fourth corner of the ring.
            for (int i = 0; i < 28; i++)
                if (i % 4 == 0)
                {
                    // Towers stand on corners 0, 4, 8 up to 24, seven in all, placed halfway
                    // through the wall's thickness. Stone towers are larger and taller than timber
                    // ones.
                    Vector3 tower = TownLayout.Corner(Castle, i, thickness * 0.5f);
                    TownTower(stone, details, tower, tower.normalized,
                        Stone ? 4.6f : 3.8f, h + (Stone ? 3.5f : 3f), i);
                }

            Emit("Town walls", stone, Root.transform, true, false);
            Emit("Town wall details", details, Root.transform, true, true);
            _timberRetint = false;
            EmitPalette("Town tower roofs", _towerRoofs, true, 0f);
            _towerRoofs = null;
        }
        private void WallPiece(
            Batch b, Batch details, Vector3 o0, Vector3 o1, Vector3 i0, Vector3 i1, Vector3 outward, string name)
        {
            float h = WallHeight;
            Vector3 up = Vector3.up * h;
            Vector3 d = o1 - o0;
            float length = d.magnitude;
            // The length floor of 0.001 keeps the direction finite for a zero-length side.
            d /= Mathf.Max(0.001f, length);
            Vector3 center = (o0 + o1 + i0 + i1) * 0.25f;
            // The collider is centred on the four corners and lengthened by 0.6 so neighbouring
            // sides overlap at the joints. It is 3 m deep to match the wall, turned to face
            // outward, and raised by half its height.
            RotatedBoxCollider(name, center + V(0f, (h + StoneKeepWall) * 0.5f, 0f),
                V(length + 0.6f, h + StoneKeepWall, 3f), Quaternion.LookRotation(outward));
            if (Stone)
            {
                Face(b, _wallMat, outward, o0, o0 + up, o1 + up, o1);
                Face(b, _wallMat, -outward, i0, i0 + up, i1 + up, i1);
                Face(b, _seatMat, Vector3.up, o0 + up, i0 + up, i1 + up, o1 + up);
                // A plinth band stands 0.25 proud of the outer face, with a cap joining it back to
                // the wall.
                Face(b, _accentMat, outward, o0 + outward * 0.25f,
                    o0 + outward * 0.25f + V(0f, StoneKeepWall, 0f),
                    o1 + outward * 0.25f + V(0f, StoneKeepWall, 0f),
                    o1 + outward * 0.25f);
                Face(b, _accentMat, Vector3.up, o0 + V(0f, StoneKeepWall, 0f),
                    o0 + outward * 0.25f + V(0f, StoneKeepWall, 0f),
                    o1 + outward * 0.25f + V(0f, StoneKeepWall, 0f),
                    o1 + V(0f, StoneKeepWall, 0f));
                Face(b, _trimMat, outward, o0 + outward * 0.15f + V(0f, h - 1.3f, 0f),
                    o0 + outward * 0.15f + V(0f, h - ArchDepth, 0f),
                    o1 + outward * 0.15f + V(0f, h - ArchDepth, 0f),
                    o1 + outward * 0.15f + V(0f, h - 1.3f, 0f));
                Quaternion rot = Quaternion.LookRotation(outward);
                // The seed comes from the side's first corner, so every side differs but rebuilds
                // the same way.
                int seed = 9000 + (int)(o0.x * 3f + o0.z * 7f);
                // Merlons along the walk, their stones left off near the towers.
                for (float m = ArchDepth; m < length - 0.5f; m += StairGuardFootClear)
                {
                    RotatedBox(details, _wallMat, o0 + d * m - outward * 0.30f
                        + V(0f, h + 0.65f, 0f), V(1.2f, 1.3f, 0.6f), rot);
                    Vector3 walkTop = o0 + d * (m - 0.6f) + V(0f, h, 0f);
                    if (!NearTownTower(walkTop + d * 0.6f))
                        WallStones(details, walkTop, d, Vector3.up, outward, 1.2f, 1.3f,
                            seed + 50 + (int)(m * 10f), 0.45f, null, 0.12f, ArchDepth,
                            SiegeMat.WallStone);
                }
                // NearTownTower acts as the skip test, so the wall stones give way where the
                // towers stand.
                WallStones(b, o0 + V(0f, 1.7f, 0f), d, Vector3.up, outward, length, h - 1.6f - 1.7f,
                    seed, 0.42f, NearTownTower, 0.30f, ArchDepth + 0.4f, SiegeMat.WallStone);
                WallStones(b, o0 + outward * 0.25f, d, Vector3.up, outward, length, StoneKeepWall,
                    seed + 20, 0.35f, NearTownTower, 0.20f, ArchDepth + 0.4f, SiegeMat.WallStone);
                Face(b, _trimMat, -outward, i0 + up, i0 + up + V(0f, ScaffoldHeight, 0f),
                    i1 + up + V(0f, ScaffoldHeight, 0f), i1 + up);
                Face(b, _trimMat, outward, i0 + up - outward * 0.3f * 0f,
                    i0 + up + V(0f, ScaffoldHeight, 0f) + outward * 0.3f,
                    i1 + up + V(0f, ScaffoldHeight, 0f) + outward * 0.3f, i1 + up + outward * 0.3f);
            }
            else
                TimberTownWall(b, o0, o1, i0, i1, outward, length);
        }
        /// <summary>
        /// Compares horizontal distance only, against each of the seven tower corners, using the
        /// same radii as the towers themselves.
        /// </summary>
        private bool NearTownTower(Vector3 p)
        {
            float clear = Stone ? 4.6f : 3.8f;
            for (int i = 0; i < 28; i += 4)
            {
                Vector3 tower = TownLayout.Corner(Castle, i, StoneDoorHalf);
                if (new Vector2(p.x - tower.x, p.z - tower.z).magnitude
                    < clear + ScaffoldHeight)
                    return true;
            }
            return false;
        }
        private void TownTower(
            Batch b, Batch details, Vector3 foot, Vector3 outward, float radius, float height, int seed)
        {
            // A square collider 1.8 times the radius across, standing on the foot.
            BoxCollider("Town tower " + seed, foot + V(0f, height * 0.5f, 0f),
                V(radius * 1.8f, height, radius * 1.8f));
            if (Stone)
            {
                // Three 14-sided frustums stacked in height: a wider plinth, the tapering body and
                // a trim band near the top.
                Frustum(b, _accentMat, foot, radius + 0.3f, radius, 1.6f, 14, false);
                Frustum(b, _wallMat, foot + V(0f, 1.6f, 0f), radius, radius * 0.94f,
                    height - 1.6f, 14, true);
                Frustum(b, _trimMat, foot + V(0f, height - 1.2f, 0f), radius * 0.96f,
                    radius * 1.02f, 0.45f, 14, false);
                // Directions to the neighbouring wall runs, where the tower's stones give way.
                Vector3 onWall0 = TownLayout.Corner(Castle, seed - 1, StoneDoorHalf) - foot,
                    onWall1 = TownLayout.Corner(Castle, seed + 1, StoneDoorHalf) - foot;
                onWall0.y = 0f;
                onWall1.y = 0f;
                onWall0.Normalize();
                onWall1.Normalize();
                // Half-angle that a 2 m half-width span covers at this radius, plus 6°. Example:
                // radius 4.6 gives asin(0.435) ≈ 25.8°, so about 31.8°. Clamp01 keeps asin defined
                // when the radius is under 2.
                float joinHalf = Mathf.Asin(Mathf.Clamp01(2f / radius)) * Mathf.Rad2Deg + 6f;
                float wallTop = WallHeight + StoneDoorHalf;
                TownStonesFor(b, foot, outward, radius, height, seed,
                    onWall0, onWall1, joinHalf, wallTop);
                // A ring of merlons, then three arrow slits facing out.
                for (int m = 0; m < 10; m++)
                {
                    float a = m * Mathf.PI * 2f / 10f;
                    Vector3 p = V(Mathf.Sin(a), 0f, Mathf.Cos(a));
                    RotatedBox(details, _wallMat, foot + p * (radius * 0.92f)
                        + V(0f, height + 0.6f, 0f), V(1.2f, 1.2f, 0.6f),
                        Quaternion.LookRotation(p));
                }
                for (int m = 0; m < 3; m++)
                {
                    Vector3 p = foot + outward * (radius * 0.95f) + V(0f, 4f + m * 3.2f, 0f);
                    RotatedBox(details, SiegeMat.Shadow, p, V(0.35f, StoneDoorHalf, 0.1f),
                        Quaternion.LookRotation(outward));
                }
                // Every other tower gets a cone roof with the flag on its tip.
                if (seed % 8 == 0)
                {
                    TabsConeRoof(_towerRoofs, foot + V(0f, height, 0f), radius * 0.79f,
                        6.5f, 7950 + seed, _options.Snow);
                    FlagPole(details, foot + V(0f, height + RingHouseDepth, 0f), 3.5f, 1.3f, outward);
                }
                else
                    FlagPole(details, foot + V(0f, height, 0f), 5f, StoneDoorHalf, outward);
            }
            else
            {
                // The timber tower is a log square with a half-side of 1.7 times the radius,
                // turned to face outward and capped by a thatch pyramid.
                Quaternion rotation = Quaternion.LookRotation(outward);
                float s = radius * 1.7f;
                Vector3 LogCorner(float x, float z) => foot + rotation * (V(x, 0f, z) * s);
                TabsLogCourses(b, new[]
                {
                    LogCorner(-1f, -1f),
                    LogCorner(1f, -1f),
                    LogCorner(1f, 1f),
                    LogCorner(-1f, 1f)
                }, height, 0.3f, 9500 + seed * 13, 0.62f, 0.3f, false);
                TabsThatchPyramid(b, foot + V(0f, height, 0f), s * 0.58f, 4.5f,
                    9600 + seed, rotation * Vector3.right, rotation * Vector3.forward);
                FlagPole(details, foot + V(0f, height + 4.2f, 0f), 3f, 1.2f, outward);
            }
        }
        // Stones on the tower face, left off where the walls join it and around the arrow slits.
        private static void TownStonesFor(
            Batch b, Vector3 foot, Vector3 outward, float radius, float height, int seed,
            Vector3 c0, Vector3 c1, float joinHalf, float wallTop)
        {
            // The predicate returns true where a stone is left out. That happens below the wall
            // top within joinHalf of either wall direction, or within 22° of the outward direction
            // near the three slit heights.
            TowerStones(b, foot, radius, 14, 1.9f, height - StoneDoorHalf, 9100 + seed, 0.42f, p =>
            {
                Vector3 dir = new Vector3(p.x - foot.x, 0f, p.z - foot.z).normalized;
                bool onWall = p.y < wallTop
                    && (Vector3.Angle(dir, c0) < joinHalf || Vector3.Angle(dir, c1) < joinHalf);
                bool atSlit = Vector3.Angle(dir, outward) < 22f
                    && (Mathf.Abs(p.y - 4f) < BridgeWiden
                        || Mathf.Abs(p.y - StoneHallCeiling) < BridgeWiden
                        || Mathf.Abs(p.y - 10.4f) < BridgeWiden);
                return onWall || atSlit;
            }, radius * StoneBevel / (height - 1.6f), SiegeMat.WallStone);
        }
    }
}
