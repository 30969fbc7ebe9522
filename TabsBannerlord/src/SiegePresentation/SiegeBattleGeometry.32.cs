/*
 * Builds a tournament arena, from the sand floor out to the country around it. BuildArena picks
 * materials from the arena options, creates Root, then calls the builders in a fixed order:
 * ground, podium, stands, facade, two gates, two boxes and surroundings. The shown builders place
 * points by angle, distance and height through ArenaLayout, collect faces into Batch objects, and
 * emit each batch under Root. The stands builder also fills ArenaSeats with seat records and adds
 * the emitted crowd to ArenaCrowd. If any step throws, the partly built geometry is disposed and
 * the exception is rethrown.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        /// <summary>
        /// Per-style material slots that BuildArena sets before any builder runs; the shared wall,
        /// band and stand code reads these instead of fixed materials.
        /// </summary>
        private SiegeMat _wallMat, _trimMat, _seatMat, _riserMat, _accentMat;
        private Material _bannerMaterial;

        private GameObject _gate, _brokenGate;
        private bool _leftTower, _rightTower;

        public static Func<string[], GameObject> ModelOverride;
        public const float LadderLyingAngle = -89.3f;
        private FieldBuildOptions _field;
        private Vector2 _campAt;
        private float _riverZ0, _riverAmp, _riverK, _riverPhase, _riverHalf, _deckY;
        private float _hillX, _hillZ, _hillH, _hillR;
        private int _fieldSeed;
        private Shader _fieldShader;
        private const float SeaLevel = -2.1f;
        private const int PaletteSide = 8;
        private const int PaletteCell = 8;
        private Texture2D _paletteTexture;
        private Material _paletteMaterial;
        private const SiegeMat PaletteSlot = SiegeMat.Gold;
        private FieldColors _colors;
        private FieldBuildOptions _look;
        public const float PaintMetres = 150f;
        private static Vector3[] _icoVerts0, _icoVerts1;
        private static int[] _icoTris0, _icoTris1;
        private bool _treeSimple;
        private const float BridgeGapHalf = 2.75f;
        private const float MerlonWidth = 1f, MerlonPitch = 2f;
        private const float PalisadeTop = 10.6f, PalisadeLow = 9f;
        public const float StairGuardFootClear = 2.2f;
        private Transform _keepDoorLeft, _keepDoorRight;
        private const float KeepDoorSwing = 100f;
        private const float StoneKeepWall = 1.4f;
        private const float StoneDoorHalf = 1.5f;
        private const float StoneDoorSpring = 3.6f;
        private const float StoneHallCeiling = 7.2f;
        private const float HallDado = 1.25f;
        public const float ScaffoldHeight = 0.8f;
        private const float BackdropExtent = 430f;
        private const float HorizonExtent = 900f;
        private const float SnowLine = 175f;
        private const float RockLine = 105f;

        private TownBuildOptions _town;
        private const float CastleKeepFront = 4f;
        private const float LaneHalf = 2f;

        private const float RingHouseDepth = 6.2f;
        private const float RingLane = 4f;
        private const float InnerRingDepth = 7.4f, InnerMargin = 10.7f;

        private int _houses;

        private Transform _gaolCellDoor;
        private float _gaolCellSwing;

        /// <summary>
        /// A second build on the same instance throws while Root is set. Null options fall back to
        /// defaults.
        /// </summary>
        public GameObject BuildArena(Transform parent, Shader shader, ArenaBuildOptions arena)
        {
            if (Root != null)
                throw new InvalidOperationException("Arena geometry is already built.");
            arena = arena ?? new ArenaBuildOptions();
            // Only style, snow and banner colour are copied into the siege options that the shared
            // builders read.
            _options = new SiegeBuildOptions {Style = arena.Style, Snow = arena.Snow,
                BannerColor = arena.BannerColor};
            _ground = arena.Snow ? SiegeMat.Snow : SiegeMat.Grass;
            // A stone castle uses stone materials for every slot. Any other style gets timber
            // trim, tier edges and iron accents.
            bool stone = arena.Style == SiegeStyle.StoneCastle;
            _wallMat = stone ? SiegeMat.StoneWall : SiegeMat.WoodWall;
            _trimMat = stone ? SiegeMat.StoneTrimLow : SiegeMat.WoodTrim;
            _seatMat = stone ? SiegeMat.StoneTrimLow : SiegeMat.TierEdge;
            _riserMat = stone ? SiegeMat.StoneTrimHigh : SiegeMat.WoodTrim;
            _accentMat = stone ? SiegeMat.StoneTrimHigh : SiegeMat.Iron;
            // Clears the counters and lists from any earlier build, so triangle, seat and crowd
            // totals cover this arena only.
            TriangleCount = 0;
            ArenaSeats.Clear();
            ArenaCrowd.Clear();
            Root = new GameObject("Bannerlord tournament arena");
            Root.transform.SetParent(parent, false);
            // With no parent the root stays on layer 0. Otherwise it takes the parent's layer.
            Root.layer = parent == null ? 0 : parent.gameObject.layer;
            try
            {
                // Materials are built first because every later builder emits batches that use
                // them.
                BuildMaterials(shader);
                BuildArenaGround();
                BuildArenaPodium();
                BuildArenaStands();
                BuildArenaFacade();
                // gate * PI gives angles 0 and PI, which places two gates opposite each other.
                for (int gate = 0; gate < 2; gate++)
                    BuildArenaGate(gate * Mathf.PI);
                // The two boxes sit at a quarter and three quarters of a turn, between the gates.
                // Only the first call passes true.
                BuildArenaBox(Mathf.PI * 0.5f, true);
                BuildArenaBox(Mathf.PI * 1.5f, false);
                BuildArenaSurroundings();
                return Root;
            }
            catch
            {
                // Tears down whatever was already built. The bare throw keeps the original
                // exception and its stack.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Shorthand for ArenaLayout.At: an angle around the arena, a distance parameter d, and a
        /// height y.
        /// </summary>
        private static Vector3 A(float a, float d, float y = 0f)
        {
            return ArenaLayout.At(a, d, y);
        }

        /// <summary>
        /// Builds a vertical quad over the arc a0..a1 at distance d, from height y0 to y1. Its
        /// normal is ArenaLayout.Out at the middle angle, negated when outward is false.
        /// </summary>
        private static void ArenaWall(Batch b, SiegeMat m, float a0, float a1, float d,
            float y0, float y1, bool outward)
        {
            Vector3 n = ArenaLayout.Out((a0 + a1) * 0.5f, d) * (outward ? 1f : -1f);
            Face(b, m, n, A(a0, d, y0), A(a0, d, y1), A(a1, d, y1), A(a1, d, y0));
        }

        /// <summary>
        /// Builds a flat strip over the arc a0..a1 between distances d0 and d1 at height y, with
        /// its normal pointing up, or down when up is false.
        /// </summary>
        private static void ArenaBand(Batch b, SiegeMat m, float a0, float a1,
            float d0, float d1, float y, bool up = true)
        {
            Face(b, m, up ? Vector3.up : Vector3.down, A(a0, d0, y), A(a0, d1, y), A(a1, d1, y),
                A(a1, d0, y));
        }

        /// <summary>
        /// Builds a rotation whose forward axis is the negated Out direction at angle a and
        /// distance d. Seats, colliders and pilasters use it for their orientation.
        /// </summary>
        private static Quaternion Facing(float a, float d)
        {
            return Quaternion.LookRotation(-ArenaLayout.Out(a, d));
        }

        private void BuildArenaGround()
        {
            // The arena floor is an ellipse with half-axes 30 m in x and 40 m in z. bw scales both
            // axes and bx is the height.
            Vector3 RingPoint(float k, float bw, float bx)
            {
                return V(Mathf.Sin(k) * 30f * bw, bx, Mathf.Cos(k) * 40f * bw);
            }
            // Returns a point on a plain circle of radius ch at height cw. The centre markings use
            // it.
            Vector3 Spot(float by, float ch, float cw)
            {
                return V(Mathf.Sin(by) * ch, cw, Mathf.Cos(by) * ch);
            }
            Vector3 FloorPoint(float angle, float scale)
            {
                return V(Mathf.Sin(angle) * 30f * scale, 0.02f, Mathf.Cos(angle) * 40f * scale);
            }
            // A 640 m square slab whose top face lies at y = 0, 0.5 m up from its centre.
            GroundColliders.Add(BoxCollider("Arena ground", V(0f, -0.5f, 0f), V(640f, 1f, 640f), null));

            const int arcSides = 96;
            Batch sand = new Batch();
            // Splits the sand into five concentric courses. Course 0 is a fan of triangles from
            // the centre. Each later course is a quad strip; for example, course 2 covers scales
            // 0.4 to 0.6, which is 12 to 18 m along x and 16 to 24 m along z.
            float[] courseS = {0f, 0.2f, 0.4f, 0.6f, 0.8f, 1f};
            for (int li = 0; li + 1 < courseS.Length; li++)
            {
                for (int i = 0; i < arcSides; i++)
                {
                    float a0 = ArenaLayout.SideAngle(i), a1 = ArenaLayout.SideAngle(i + 1);
                    if (li == 0)
                        Face(sand, SiegeMat.Sand, Vector3.up, FloorPoint(0f, 0f),
                            FloorPoint(a0, courseS[1]), FloorPoint(a1, courseS[1]));
                    else
                        Face(sand, SiegeMat.Sand, Vector3.up,
                            FloorPoint(a0, courseS[li]), FloorPoint(a0, courseS[li + 1]),
                            FloorPoint(a1, courseS[li + 1]), FloorPoint(a1, courseS[li]));
                }
            }

            // The dirt rings sit at 0.03 to 0.035, just above the sand at 0.02, so the two layers
            // never share a plane. The three rings cover scales 0.3–0.325, 0.355–0.365 and 0.93–1.
            Batch markings = new Batch();
            for (int i = 0; i < arcSides; i++)
            {
                float a0 = ArenaLayout.SideAngle(i), a1 = ArenaLayout.SideAngle(i + 1);
                Face(markings, SiegeMat.Dirt, Vector3.up,
                    RingPoint(a0, 0.3f, 0.035f), RingPoint(a0, 0.325f, 0.035f),
                    RingPoint(a1, 0.325f, 0.035f), RingPoint(a1, 0.3f, 0.035f));
                Face(markings, SiegeMat.Dirt, Vector3.up,
                    RingPoint(a0, 0.355f, 0.035f), RingPoint(a0, 0.365f, 0.035f),
                    RingPoint(a1, 0.365f, 0.035f), RingPoint(a1, 0.355f, 0.035f));
                Face(markings, SiegeMat.Dirt, Vector3.up,
                    RingPoint(a0, 0.93f, 0.03f), RingPoint(a0, 1f, 0.03f),
                    RingPoint(a1, 1f, 0.03f), RingPoint(a1, 0.93f, 0.03f));
            }
            // Sixteen triangles from the centre whose outer radius alternates between 7.5 and 2.8.
            // This draws an eight-pointed star with a tip every quarter of PI; for example, i = 0
            // runs from a tip at angle 0 to a notch at PI/8.
            for (int i = 0; i < 16; i++)
            {
                float a0 = i * Mathf.PI / 8f, a1 = (i + 1) * Mathf.PI / 8f;
                float r0 = i % 2 == 0 ? 7.5f : 2.8f;
                float r1 = i % 2 == 0 ? 2.8f : 7.5f;
                Face(markings, SiegeMat.Dirt, Vector3.up, Spot(0f, 0f, 0.035f),
                    Spot(a0, r0, 0.035f), Spot(a1, r1, 0.035f));
            }
            // A sand disc of radius 1.7 at 0.045, above the star, which covers the star's centre.
            for (int i = 0; i < 16; i++)
            {
                Face(markings, SiegeMat.Sand, Vector3.up, Spot(0f, 0f, 0.045f),
                    Spot(i * Mathf.PI / 8f, 1.7f, 0.045f), Spot((i + 1) * Mathf.PI / 8f, 1.7f, 0.045f));
            }
            // Two plaster lines, 12 m long and 0.5 m wide, at z = ±16.
            foreach (float side in new[] {-1f, 1f})
            {
                Face(markings, SiegeMat.Plaster, Vector3.up,
                    V(-6f, 0.04f, side * 16f - 0.25f), V(-6f, 0.04f, side * 16f + 0.25f),
                    V(6f, 0.04f, side * 16f + 0.25f), V(6f, 0.04f, side * 16f - 0.25f));
            }
            // Twelve dirt patches at hashed angles and at 0.45 to 0.85 of the ellipse. Each patch
            // gets its own hash salt and seed, 610 + i, so the layout repeats on every build.
            for (int i = 0; i < 12; i++)
            {
                float angle = Hash(i, 601) * Mathf.PI * 2f;
                float scale = 0.45f + Hash(i, 602) * 0.4f;
                Patch(markings, SiegeMat.Dirt, RingPoint(angle, scale, 0f),
                    1.2f + Hash(i, 603) * 2f, 1f + Hash(i, 604) * 1.6f, 610 + i);
            }
            Emit("Arena sand", sand, Root.transform, false, false);
            Emit("Arena floor markings", markings, Root.transform, false, false);

            Batch country = new Batch();
            // The open country starts 14 m past the outer face of the facade.
            float countryStart = ArenaLayout.FacadeOuter + 14f;
            for (int i = 0; i < arcSides; i++)
            {
                float a0 = ArenaLayout.SideAngle(i), a1 = ArenaLayout.SideAngle(i + 1);
                // A paved apron from 0.5 m inside the facade out to countryStart. Under snow it
                // uses the lighter stone trim material.
                ArenaBand(country, _options.Snow ? SiegeMat.StoneTrimHigh : SiegeMat.StoneWall,
                    a0, a1, ArenaLayout.FacadeOuter - 0.5f, countryStart, 0.015f);
                // The ground rings widen outward, 40, 70, 110 and then 300 m deep, so the ground
                // reaches countryStart + 520.
                float[] rings = {countryStart, countryStart + 40f, countryStart + 110f,
                    countryStart + 220f, countryStart + 520f};
                for (int r = 0; r + 1 < rings.Length; r++)
                    ArenaBand(country, _ground, a0, a1, rings[r], rings[r + 1], 0f);
            }
            foreach (float side in new[] {-1f, 1f})
            {
                // One road leaves each end of the long z axis, bending through four control
                // points. The seed becomes 619 or 621 depending on the side.
                Track(country, _options.Snow ? SiegeMat.Slush : SiegeMat.Road, new[]
                {
                    V(0f, 0f, side * (40f + countryStart - 1f)),
                    V(side * 3f, 0f, side * (40f + countryStart + 40f)),
                    V(-side * 6f, 0f, side * (40f + countryStart + 120f)),
                    V(side * 4f, 0f, side * (40f + countryStart + 220f)),
                }, 7f, 620 + (int) side);
            }
            // Fifty ground patches scattered between 8 and 148 m beyond countryStart. They sit
            // 0.02 below the ground plane.
            for (int i = 0; i < 50; i++)
            {
                float angle = Hash(i, 631) * Mathf.PI * 2f;
                float distance = countryStart + 8f + Hash(i, 632) * 140f;
                Patch(country, _options.Snow ? SiegeMat.Slush : SiegeMat.DryGrass,
                    A(angle, distance, -0.02f), 6f + Hash(i, 633) * 9f, 5f + Hash(i, 634) * 8f, 640 + i);
            }
            Emit("Town square and country", country, Root.transform, false, false);
        }

        private void BuildArenaPodium()
        {
            Batch wall = new Batch(), details = new Batch(), banners = new Batch();
            const int arcSides = 96;
            // The podium top at 4.2 m is also the floor that BuildArenaStands starts from and the
            // Below height of row 0.
            float top = 4.2f;
            for (int i = 0; i < arcSides; i++)
            {
                float a0 = ArenaLayout.SideAngle(i), a1 = ArenaLayout.SideAngle(i + 1);
                float mid = (a0 + a1) * 0.5f;
                Vector3 centre = A(mid, 0.55f, 3.25f);
                // The 0.25 m added to the chord length makes neighbouring rotated colliders
                // overlap, so no gaps open at the joints of the polygon.
                float width = Vector3.Distance(A(a0, 0.55f, 0f), A(a1, 0.55f, 0f)) + 0.25f;
                // The barrier collider is added before the gate check. Its extent runs from the
                // ground to 6.5 m along the whole ring, including gate sections; only the visible
                // wall is skipped there.
                RotatedBoxCollider("Arena barrier " + i, centre, V(width, 6.5f, 1.1f), Facing(mid, 0f), null);
                if (ArenaLayout.InGate(mid))
                    continue;

                // The layers stack in order: an accent plinth to 0.7 m, a trim wall to top − 0.35,
                // a cap face set back at −0.3 with its underside, the seat-material top, a
                // two-faced parapet of 1.05 m, and a trim coping.
                ArenaWall(wall, _accentMat, a0, a1, 0f, 0f, 0.7f, false);
                ArenaWall(wall, _trimMat, a0, a1, 0f, 0.7f, top - 0.35f, false);
                ArenaWall(wall, _wallMat, a0, a1, -0.3f, top - 0.35f, top, false);
                ArenaBand(wall, _wallMat, a0, a1, -0.3f, 0f, top - 0.35f, false);
                ArenaBand(wall, _seatMat, a0, a1, -0.3f, 2.2f, top);
                ArenaWall(wall, _wallMat, a0, a1, -0.05f, top, top + 1.05f, false);
                ArenaWall(wall, _wallMat, a0, a1, 0.3f, top, top + 1.05f, true);
                ArenaBand(wall, _trimMat, a0, a1, -0.12f, 0.38f, top + 1.05f);
                // Every fourth side gets a pilaster and a capital. Outside the boxes it also gets
                // a wall shield, and the shields alternate between painted and plain.
                if (i % 4 == 0)
                {
                    RotatedBox(details, _wallMat, A(a0, -0.18f, (top - 0.35f) * 0.5f),
                        V(0.75f, top - 0.35f, 0.4f), Facing(a0, 0f));
                    RotatedBox(details, _trimMat, A(a0, -0.24f, top + 1.25f),
                        V(0.55f, 0.4f, 0.55f), Facing(a0, 0f));
                    if (!ArenaLayout.InBox(a0))
                        WallShield(banners, A(a0, -0.42f, 2.45f), -ArenaLayout.Out(a0, 0f), i / 4 % 2 == 0);
                }
                // Sides with i % 4 == 2, outside the boxes, get a hanging banner and an iron post
                // topped by a gold point, offset from the pilasters.
                if (i % 4 == 2 && !ArenaLayout.InBox(mid))
                {
                    Banner(banners, A(mid, -0.36f, top - 0.45f), 1.5f, 2.7f, -ArenaLayout.Out(mid, 0f));
                    Vector3 post = A(mid, 0.12f, top + 1.05f);
                    Frustum(details, SiegeMat.Iron, post, 0.12f, 0.12f, 0.5f, 6, false, false, 0f);
                    Frustum(details, SiegeMat.Iron, post + V(0f, 0.5f, 0f), 0.18f, 0.42f, 0.32f, 8, false, true, 0f);
                    Frustum(details, SiegeMat.Gold, post + V(0f, 0.78f, 0f), 0.34f, 0f, 0.7f, 7, false, false, 0f);
                }
            }
            Emit("Arena podium", wall, Root.transform, true, false);
            Emit("Arena podium details", details, Root.transform, true, false);
            Emit("Arena podium banners", banners, Root.transform, true, true);
        }

        private static void WallShield(Batch b, Vector3 centre, Vector3 facing, bool painted)
        {
            // facing must not be vertical. If it were, the cross product with up would be zero and
            // across could not be normalized into a usable direction.
            Vector3 forward = facing.normalized;
            Vector3 across = Vector3.Cross(Vector3.up, forward).normalized;
            foreach (float side in new[] {-1f, 1f})
            {
                // The low end goes to one side and down, and the high end to the other side and
                // up. This crosses the two spears diagonally, 6 cm behind the shield.
                Vector3 low = centre - forward * 0.06f + across * side * 1.2f + Vector3.down * 1.2f;
                Vector3 high = centre - forward * 0.06f - across * side * 1.2f + Vector3.up * 1.2f;
                Beam(b, SiegeMat.Timber, low, high, 0.07f, 0.07f);
                // Adds an iron head 0.45 m long along the shaft direction, tapering from 0.13 to
                // 0.03.
                Beam(b, SiegeMat.Iron, high, high + (high - low).normalized * 0.45f, 0.13f, 0.03f);
            }
            // A shield of radius 0.62 with a gold boss 7 cm in front of it.
            Disc(b, painted ? SiegeMat.Banner : SiegeMat.TierEdge, SiegeMat.Iron, centre, forward, 0.62f, 12);
            RotatedBox(b, SiegeMat.Gold, centre + forward * 0.07f, V(0.2f, 0.2f, 0.1f),
                Quaternion.LookRotation(forward));
        }

        private static void Disc(Batch b, SiegeMat face, SiegeMat rim, Vector3 centre, Vector3 n,
            float radius, int sides = 12)
        {
            // The disc lies in the plane spanned by across and up. n must not be vertical for
            // across to exist.
            Vector3 across = Vector3.Cross(Vector3.up, n).normalized;
            for (int i = 0; i < sides; i++)
            {
                float t0 = i * Mathf.PI * 2f / sides;
                float t1 = (i + 1) * Mathf.PI * 2f / sides;
                Vector3 d0 = across * Mathf.Cos(t0) + Vector3.up * Mathf.Sin(t0);
                Vector3 d1 = across * Mathf.Cos(t1) + Vector3.up * Mathf.Sin(t1);
                // The fan centre is pushed 3 cm along n, which gives the face a slight dome.
                Face(b, face, n, centre + n * 0.03f, centre + d0 * radius, centre + d1 * radius);
                // The rim is 8 cm wider than the face and bent back 2 cm along n.
                Face(b, rim, n, centre + d0 * radius, centre + d0 * (radius + 0.08f) - n * 0.02f,
                    centre + d1 * (radius + 0.08f) - n * 0.02f, centre + d1 * radius);
            }
        }

        private void BuildArenaStands()
        {
            Batch stands = new Batch(), crowd = new Batch(), gallery = new Batch();
            const int arcSides = 96;
            for (int i = 0; i < arcSides; i++)
            {
                float a0 = ArenaLayout.SideAngle(i), a1 = ArenaLayout.SideAngle(i + 1);
                float mid = (a0 + a1) * 0.5f;
                // Gate sections get no stands at all.
                if (ArenaLayout.InGate(mid))
                    continue;

                bool box = ArenaLayout.InBox(mid);
                // Every eighth side, offset by 4, is an aisle. Its treads use the riser material
                // and it gets no seats.
                bool aisle = i % 8 == 4;
                float floor = 4.2f;
                for (int row = 0; row < 16; row++)
                {
                    float d = ArenaLayout.RowD(row);
                    float top = ArenaLayout.RowTop(row);
                    // Row 8 adds a landing from 0.85 m past row 7's front to row 8 at the current
                    // floor height. This runs before the box check, so box sections get the
                    // landing too.
                    if (row == 8)
                    {
                        float landing = ArenaLayout.RowD(row - 1) + 0.85f;
                        ArenaBand(stands, _seatMat, a0, a1, landing, d, floor);
                    }
                    // Box sections drop rows 0–7, so their stands begin at row 8.
                    if (box && row < 8)
                        continue;

                    ArenaWall(stands, row == 8 ? _wallMat : _riserMat, a0, a1, d, floor, top, false);
                    ArenaBand(stands, aisle ? _riserMat : _seatMat, a0, a1, d, d + 0.85f, top);
                    // floor carries each row's top forward, so the next riser rises from there.
                    // After the loop it is the height of the last row built, which the back wall
                    // starts from.
                    floor = top;
                    if (aisle)
                        continue;

                    float length = Vector3.Distance(A(a0, d + 0.4f, 0f), A(a1, d + 0.4f, 0f));
                    // Seats are about 0.62 m apart, with at least one per row. For example, a 3.1
                    // m arc gives 5 seats, centred at fractions 0.1, 0.3, 0.5, 0.7 and 0.9 of the
                    // span.
                    int seats = Mathf.Max(1, Mathf.FloorToInt(length / 0.62f));
                    for (int s = 0; s < seats; s++)
                    {
                        // Combines side, row and seat into one seed, so the seat record and its
                        // spectator draw from the same hashes.
                        int seed = i * 977 + row * 131 + s;
                        float seatAngle = Mathf.Lerp(a0, a1, (s + 0.5f) / seats);
                        ArenaSeats.Add(new ArenaSeat
                        {
                            Spot = A(seatAngle, d + 0.42f, top),
                            Edge = A(seatAngle, d, top),
                            Facing = Facing(seatAngle, d),
                            Row = row,
                            Seed = seed,
                            Below = row == 0 ? 4.2f : ArenaLayout.RowTop(row - 1),
                            CanSit = !box || row != 8,
                        });
                        // About 46% of seats get a spectator, and about 18% of those stand.
                        if (Hash(seed, 701) <= 0.46f)
                            Spectator(crowd, A(seatAngle, d + 0.42f, top), Facing(seatAngle, d),
                                Hash(seed, 702) < 0.18f, seed);
                    }
                }

                float back = ArenaLayout.CaveaOuter;
                // The back wall rises from the last row to 19 m, the cornice height that
                // BuildArenaFacade also uses.
                ArenaWall(stands, _wallMat, a0, a1, back, floor, 19f, false);
                float span = Vector3.Distance(A(a0, back, 0f), A(a1, back, 0f));
                // A dark arch fills 58% of the section width and 80% of the height above the last
                // row.
                ArchOpening(gallery, A(mid, back - 0.03f, floor + 0.35f),
                    Quaternion.LookRotation(-ArenaLayout.Out(mid, back)), span * 0.58f,
                    (19f - floor - 0.35f) * 0.8f, SiegeMat.Shadow);
                RotatedBox(stands, _trimMat, A(a0, back - 0.12f, (floor + 19f) * 0.5f),
                    V(0.5f, 19f - floor, 0.24f), Quaternion.LookRotation(-ArenaLayout.Out(a0, back)));
            }
            Emit("Arena stands", stands, Root.transform, true, false);
            Emit("Arena gallery", gallery, Root.transform, false, false);
            // Emit's return value is what goes into ArenaCrowd.
            ArenaCrowd.Add(Emit("Arena crowd", crowd, Root.transform, false, false));
        }

        private static void Spectator(Batch b, Vector3 seat, Quaternion facing, bool standing, int seed)
        {
            // Size varies from 0.9 to 1.1, and each figure turns up to 8 degrees either way from
            // its seat facing.
            float scale = 0.9f + 0.2f * Hash(seed, 703);
            float turn = (Hash(seed, 704) - 0.5f) * 16f;
            Quaternion rotation = facing * Quaternion.Euler(0f, turn, 0f);
            float body = (standing ? 0.82f : 0.56f) * scale;
            // The torso is centred at half the body height and set back 5 cm along the turned
            // rotation.
            Vector3 torso = seat + V(0f, body * 0.5f, 0f) - rotation * V(0f, 0f, 0.05f);
            RotatedBox(b, SiegeMat.Crowd, torso, V(0.44f * scale, body, 0.3f * scale), rotation);
            RotatedBox(b, SiegeMat.Skin, seat + V(0f, body + 0.15f * scale, 0f),
                V(0.25f * scale, 0.27f * scale, 0.25f * scale), rotation);
            // About 30% of spectators get a flat hide cap.
            if (Hash(seed, 705) < 0.3f)
                RotatedBox(b, SiegeMat.Hide, seat + V(0f, body + 0.32f * scale, 0f),
                    V(0.3f * scale, 0.07f, 0.3f * scale), rotation);
            // Standing spectators raise two arms, each tilted 18 degrees outward.
            if (standing)
            {
                foreach (float side in new[] {-1f, 1f})
                {
                    RotatedBox(b, SiegeMat.Crowd,
                        seat + V(0f, body + 0.2f * scale, 0f) + rotation * V(side * 0.27f * scale, 0f, 0f),
                        V(0.1f * scale, 0.5f * scale, 0.1f * scale),
                        rotation * Quaternion.Euler(0f, 0f, -side * 18f));
                }
            }
        }

        private void BuildArenaFacade()
        {
            // A mast side is a multiple of 3 whose middle angle lies outside the gates. The
            // bunting uses this test.
            bool Mast(int side)
            {
                return side % 3 == 0 &&
                       !ArenaLayout.InGate((ArenaLayout.SideAngle(side) + ArenaLayout.SideAngle(side + 1)) * 0.5f);
            }

            Batch facade = new Batch(), arches = new Batch(), awning = new Batch(), masts = new Batch();
            bool stone = _options.Style == SiegeStyle.StoneCastle;
            float outer = ArenaLayout.FacadeOuter;
            float cornice = 19f;
            // The coping sits 2.6 m above the 19 m cornice.
            float top = cornice + 2.6f;
            // Storey boundaries for the stone facade: three bands of 6.3 m, 6.3 m and 6.4 m.
            float[] storeys = {0f, 6.3f, 12.6f, cornice};
            const int arcSides = 96;
            for (int i = 0; i < arcSides; i++)
            {
                float a0 = ArenaLayout.SideAngle(i), a1 = ArenaLayout.SideAngle(i + 1);
                float mid = (a0 + a1) * 0.5f;
                if (ArenaLayout.InGate(mid))
                    continue;

                Quaternion outward = Quaternion.LookRotation(ArenaLayout.Out(mid, outer));
                ArenaWall(facade, _wallMat, a0, a1, outer, 0f, top, true);
                ArenaWall(facade, _wallMat, a0, a1, ArenaLayout.CaveaOuter, cornice, top, false);
                ArenaBand(facade, _trimMat, a0, a1, ArenaLayout.CaveaOuter, outer + 0.2f, top);
                ArenaWall(facade, _trimMat, a0, a1, outer + 0.2f, top - 0.3f, top, true);
                float span = Vector3.Distance(A(a0, outer, 0f), A(a1, outer, 0f));
                if (stone)
                {
                    for (int s = 0; s + 1 < storeys.Length; s++)
                    {
                        float y0 = storeys[s], y1 = storeys[s + 1];
                        // The ground storey's arch starts at ground level and takes 78% of the
                        // storey height. The upper arches start 1.1 m up and take 62%.
                        ArchOpening(arches, A(mid, outer + 0.03f, y0 + (s == 0 ? 0f : 1.1f)), outward,
                            span * 0.62f, (y1 - y0) * (s == 0 ? 0.78f : 0.62f), SiegeMat.Shadow);
                        RotatedBox(facade, _trimMat, A(a0, outer + 0.14f, (y0 + y1) * 0.5f),
                            V(0.55f, y1 - y0, 0.28f), Quaternion.LookRotation(ArenaLayout.Out(a0, outer)));
                        ArenaWall(facade, _trimMat, a0, a1, outer + 0.3f, y1 - 0.35f, y1, true);
                        ArenaBand(facade, _trimMat, a0, a1, outer, outer + 0.3f, y1);
                        ArenaBand(facade, _trimMat, a0, a1, outer, outer + 0.3f, y1 - 0.35f, false);
                    }
                    // Every other stone side gets a small dark window just below the coping.
                    if (i % 2 == 0)
                        RotatedBox(arches, SiegeMat.Shadow, A(mid, outer + 0.03f, cornice + 1.2f),
                            V(0.8f, 0.8f, 0.05f), outward);
                }
                else
                {
                    // Non-stone facades use four pointed logs per side at evenly spaced fractions,
                    // plus a timber band at 9.6–10.4 m and a dark opening on every other side.
                    for (int p = 0; p < 4; p++)
                    {
                        float t = (p + 0.5f) / 4f;
                        Vector3 foot = A(Mathf.Lerp(a0, a1, t), outer + 0.25f, 0f);
                        Log(facade, SiegeMat.Logs, foot, foot + V(0f, top + 0.2f, 0f), 0.3f, 7, false, null);
                        Frustum(facade, SiegeMat.Logs, foot + V(0f, top + 0.2f, 0f), 0.3f, 0f, 0.7f, 7,
                            false, false, 0f);
                    }
                    ArenaWall(facade, SiegeMat.Timber, a0, a1, outer + 0.5f, 9.6f, 10.4f, true);
                    if (i % 2 == 0)
                        RotatedBox(arches, SiegeMat.Shadow, A(mid, outer + 0.56f, 5.5f),
                            V(1.1f, 1.4f, 0.05f), outward);
                }
                // A mast at every third side rises from 1 m below the coping to 5.2 m above it and
                // has a gold tip.
                if (i % 3 == 0)
                {
                    Vector3 mastFoot = A(a0, outer - 0.5f, top);
                    Log(masts, SiegeMat.Timber, mastFoot - V(0f, 1f, 0f), mastFoot + V(0f, 5.2f, 0f),
                        0.16f, 6, false, null);
                    Frustum(masts, SiegeMat.Gold, mastFoot + V(0f, 5.2f, 0f), 0.18f, 0f, 0.4f, 6,
                        false, false, 0f);
                }
                // Awnings skip box sections and every eighth side. Each one slopes from 4.6 m
                // above the coping at the mast line down to 0.8 m above the cornice over row 10.
                if (!ArenaLayout.InBox(mid) && i % 8 != 7)
                {
                    float inner = ArenaLayout.RowD(10);
                    Vector3 outer0 = A(a0, outer - 0.5f, top + 4.6f);
                    Vector3 outer1 = A(a1, outer - 0.5f, top + 4.6f);
                    Vector3 inner0 = A(a0, inner, cornice + 0.8f);
                    Vector3 inner1 = A(a1, inner, cornice + 0.8f);
                    SiegeMat cloth = i % 2 == 0 ? SiegeMat.Banner : SiegeMat.Canvas;
                    Vector3 normal = Vector3.Cross(inner0 - outer0, outer1 - outer0).normalized;
                    // The normal is forced upward. The second face repeats the same quad with the
                    // opposite normal, so the awning is visible from above and from below.
                    if (normal.y < 0f)
                        normal = -normal;
                    Face(awning, cloth, normal, outer0, inner0, inner1, outer1);
                    Face(awning, cloth, -normal, outer0, inner0, inner1, outer1);
                    // A hide rope runs from the mast down to the inner edge of the awning.
                    Beam(masts, SiegeMat.Hide, A(a0, outer - 0.5f, top + 5f), inner0, 0.04f, 0.04f);
                }
            }

            Batch bunting = new Batch();
            float ringY = top + 2.4f;
            Vector3 Ring(float angle)
            {
                // The central ring has half-axes 10 m by 13 m and hangs 2.4 m above the coping.
                // The bunting and its rope both hang from it.
                return V(Mathf.Sin(angle) * 10f, ringY, Mathf.Cos(angle) * 13f);
            }
            for (int i = 0; i < arcSides; i += 3)
            {
                if (!Mast(i))
                    continue;
                float angle = ArenaLayout.SideAngle(i);
                Vector3 head = A(angle, outer - 0.5f, top + 4.9f);
                // The modulo wraps side 93 back to side 0, so the last mast links to the first.
                int next = (i + 3) % arcSides;
                // Pennants join two masts only when the next side also qualifies. A gate between
                // them therefore breaks the string.
                if (Mast(next))
                    Pennants(bunting, head, A(ArenaLayout.SideAngle(next), outer - 0.5f, top + 4.9f),
                        1.1f, 1.5f, 900 + i);
                // The loop steps by 3, so i % 6 == 0 picks every other mast to send a longer
                // string to the central ring.
                if (i % 6 == 0)
                    Pennants(bunting, head, Ring(angle), 2.6f, 2.3f, 950 + i);
            }
            for (int i = 0; i < 24; i++)
            {
                // Twenty-four hide segments trace the ring itself.
                Log(masts, SiegeMat.Hide, Ring(i * Mathf.PI * 2f / 24f), Ring((i + 1) * Mathf.PI * 2f / 24f),
                    0.07f, 6, false, null);
            }
            Emit("Arena facade", facade, Root.transform, true, false);
            Emit("Arena arches", arches, Root.transform, false, false);
            Emit("Arena awning", awning, Root.transform, true, true);
            Emit("Arena masts", masts, Root.transform, true, false);
            Emit("Arena bunting", bunting, Root.transform, false, true);
        }

        private static void ArchOpening(Batch b, Vector3 bottom, Quaternion rotation, float width,
            float height, SiegeMat m = SiegeMat.Shadow)
        {
            Vector3 half = rotation * Vector3.right * width * 0.5f;
            Vector3 up = Vector3.up;
            // The jamb height leaves room for a semicircle of radius width/2, with a floor of 0.2
            // m. For example, width 2 and height 3 give a jamb of 2 and a crown at 3. When height
            // is less than width/2 + 0.2, the crown rises above height.
            float jamb = Mathf.Max(0.2f, height - width * 0.5f);
            Vector3 normal = rotation * Vector3.forward;
            Face(b, m, normal, bottom - half, bottom - half + up * jamb, bottom + half + up * jamb, bottom + half);
            Vector3 spring = bottom + up * jamb;
            // Eight fan triangles from the springing point trace the semicircle from the left jamb
            // over to the right.
            for (int i = 0; i < 8; i++)
            {
                float t0 = Mathf.PI * i / 8f;
                float t1 = Mathf.PI * (i + 1) / 8f;
                Vector3 p0 = spring - half * Mathf.Cos(t0) + up * Mathf.Sin(t0) * width * 0.5f;
                Vector3 p1 = spring - half * Mathf.Cos(t1) + up * Mathf.Sin(t1) * width * 0.5f;
                Face(b, m, normal, spring, p0, p1);
            }
        }
    }
}
