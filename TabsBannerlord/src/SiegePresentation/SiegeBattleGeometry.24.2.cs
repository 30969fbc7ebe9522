/*
 * Holds the state and small helper types used to build a siege battleground out of merged meshes,
 * along with the option bags for siege, field, town and intro scenes. Geometry is gathered by
 * Batch, which files every triangle under the list for its SiegeMat and gives it a normal and UVs.
 * WallFace and Footprint are value helpers: WallFace interpolates points across one quad of a wall
 * crest, and Footprint tests two rotated rectangles for overlap with the separating-axis test.
 * Public lists and arrays expose built objects such as seats, crowd, tower rigs, ladders,
 * colliders and lights. Private lists keep layout data between build steps.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    /// <summary>
    /// Builds the siege battleground -- the walls, towers, gate rings and breaches -- from merged meshes.
    /// </summary>
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        public readonly List<ArenaSeat> ArenaSeats = new List<ArenaSeat>();
        public readonly List<GameObject> ArenaCrowd = new List<GameObject>();
        private readonly List<Mesh> _meshes = new List<Mesh>();
        /// <summary>
        /// There is one slot per SiegeMat value. The size 51 matches Batch.Parts and both static
        /// texture arrays, because Batch indexes with the SiegeMat cast to int.
        /// </summary>
        private readonly Material[] _materials = new Material[51];
        private SiegeBuildOptions _options = new SiegeBuildOptions();
        private SiegeMat _ground = SiegeMat.Grass;
        /// <summary>
        /// There are exactly two slots, and each stays null until something is assigned to it.
        /// </summary>
        public readonly SiegeTowerRig[] Towers = new SiegeTowerRig[2];
        /// <summary>
        /// There are four fixed slots, and each is null until filled.
        /// </summary>
        public readonly Transform[] Ladders = new Transform[4];
        public readonly List<Collider> ArrowSills = new List<Collider>();
        public readonly List<Collider> GroundColliders = new List<Collider>();
        private readonly List<FieldFootprint> _fieldBlocks = new List<FieldFootprint>();
        private readonly List<FieldPad> _fieldPads = new List<FieldPad>();
        private readonly List<Vector3> _fieldPools = new List<Vector3>();
        private readonly List<Material> _fieldMaterials = new List<Material>();
        private readonly List<FieldHouse> _fieldHouses = new List<FieldHouse>();
        private readonly List<FieldWall> _fieldWalls = new List<FieldWall>();
        private readonly List<Vector4> _fieldCrops = new List<Vector4>();
        private Vector2[] _fieldRoad = new Vector2[0];
        private float _bridgeX = 9999f;
        private float _fordX = 9999f;
        /// <summary>
        /// Starts empty and can only be set from inside this class.
        /// </summary>
        public string FieldReport { get; private set; } = "";
        private readonly List<Color> _paletteColors = new List<Color>();
        private readonly Dictionary<int, int> _paletteIndex = new Dictionary<int, int>();
        private readonly List<Texture2D> _fieldTextures = new List<Texture2D>();
        private readonly Dictionary<string, Material> _paints = new Dictionary<string, Material>();
        private Vector3[] _trunk = new Vector3[0];
        private readonly List<Material> _ownedIntroMaterials = new List<Material>();
        /// <summary>
        /// Starts at 1, and only this class can change it.
        /// </summary>
        public float KeepDoorOpen { get; private set; } = 1f;
        public readonly List<Light> KeepLights = new List<Light>();
        internal readonly List<float> KeepLightBase = new List<float>();
        /// <summary>
        /// The default is Vector3.back, which is (0, 0, -1).
        /// </summary>
        public Vector3 ScaffoldFacing { get; private set; } = Vector3.back;

        /// <summary>
        /// Static, so it is shared by every instance. It has the same 51-slot SiegeMat indexing as
        /// _materials.
        /// </summary>
        private static readonly Texture2D[] SharedTextures = new Texture2D[51];
        /// <summary>
        /// Cream and lavender each appear twice among the nine entries, so a uniform pick from this
        /// array lands on cream 2 times in 9.
        /// </summary>
        private static readonly SiegeMat[] TownPlaster = { SiegeMat.PlasterCream, SiegeMat.PlasterCream, SiegeMat.PlasterPlum, SiegeMat.PlasterLavender, SiegeMat.PlasterLavender, SiegeMat.PlasterOchre, SiegeMat.PlasterRose, SiegeMat.PlasterSage, SiegeMat.PlasterSky };
        /// <summary>
        /// Plum fills three of the seven entries, so a uniform pick chooses it 3 times in 7.
        /// </summary>
        private static readonly SiegeMat[] VillagePlaster = { SiegeMat.PlasterPlum, SiegeMat.PlasterPlum, SiegeMat.PlasterPlum, SiegeMat.PlasterLavender, SiegeMat.PlasterCream, SiegeMat.PlasterOchre, SiegeMat.PlasterSage };
        private static readonly Texture2D[] GreyTextures = new Texture2D[51];

        private static readonly Color HallLightColour = new Color(1f, 0.72f, 0.45f);   // warmer torchlight
        /// <summary>
        /// Ten points run from the base at (0,0) up the right side to the tip at (0,1) and back
        /// down the left. The shape is therefore one unit tall and can be sized with Scaled.
        /// </summary>
        private static readonly Vector2[] FlameOutline =
        {
            new Vector2(0f, 0f), new Vector2(0.55f, 0.14f), new Vector2(0.8f, 0.34f),
            new Vector2(0.62f, 0.58f), new Vector2(0.3f, 0.8f), new Vector2(0f, 1f),
            new Vector2(-0.36f, 0.76f), new Vector2(-0.66f, 0.55f), new Vector2(-0.78f, 0.3f),
            new Vector2(-0.5f, 0.12f)
        };   // a candle flame -- narrow at the base, full in the belly, tapering clear
        private static readonly float[] TownLanes = { -25f, 25f };	// the two cross streets, across the road

        /// <summary>
        /// The three lists run in parallel, with entry i of each describing one vertex. Every
        /// triangle appends three entries to each list, so the lengths always match.
        /// </summary>
        class Part { public readonly List<Vector3> Vertices = new List<Vector3>(); public readonly List<Vector3> Normals = new List<Vector3>(); public readonly List<Vector2> Uvs = new List<Vector2>(); }
        /// <summary>
        /// Triangles are not indexed: each one gets its own three vertices, so neighbouring faces
        /// never share a vertex or a smoothed normal.
        /// </summary>
        sealed class Batch
        {
            /// <summary>
            /// A Part is created the first time its material receives a triangle. Slots for
            /// materials that were never used stay null.
            /// </summary>
            public readonly Part[] Parts = new Part[51];
            /// <summary>
            /// This is the running total across all parts. It grows by 3 for each triangle that
            /// gets stored; a dropped degenerate triangle adds nothing.
            /// </summary>
            public int VertexCount;

            /// <summary>
            /// The normal is (b-a)×(c-a), so the winding order decides which way the face points.
            /// If the squared length of that cross product is below 1e-12, the triangle is dropped
            /// without notice. The UV scale is the inverse of UvScale: with UvScale 2, s is 0.5 and
            /// a point at x = 4 gets u = 2.
            /// </summary>
            public void Tri(SiegeMat m, Vector3 a, Vector3 b, Vector3 c)
            {
                var n = Vector3.Cross(b - a, c - a);
                if (n.sqrMagnitude < 1e-12f) return;
                n.Normalize();
                float s = 1f / SiegeTextures.UvScale(m);
                Tri(m, a, b, c, n, n, n, Project(a, n, s), Project(b, n, s), Project(c, n, s));
            }
            /// <summary>
            /// This overload does no degeneracy check and uses the caller's normals and UVs as
            /// given.
            /// </summary>
            public void Tri(SiegeMat m, Vector3 a, Vector3 b, Vector3 c, Vector3 na, Vector3 nb, Vector3 nc, Vector2 ua, Vector2 ub, Vector2 uc)
            {
                var p = Parts[(int)m] ?? (Parts[(int)m] = new Part());
                p.Vertices.Add(a); p.Vertices.Add(b); p.Vertices.Add(c);
                p.Normals.Add(na); p.Normals.Add(nb); p.Normals.Add(nc);
                p.Uvs.Add(ua); p.Uvs.Add(ub); p.Uvs.Add(uc);
                VertexCount += 3;
            }
            /// <summary>
            /// The quad is split along the diagonal a–c into triangles abc and acd, so a, b, c, d
            /// must go around the quad in order. If one half is degenerate, only the other half is
            /// kept.
            /// </summary>
            public void Quad(SiegeMat m, Vector3 a, Vector3 b, Vector3 c, Vector3 d) { Tri(m, a, b, c); Tri(m, a, c, d); }

            /// <summary>
            /// Drops the axis where the normal is largest and uses the other two as UV. Ties go to
            /// y first, then x. For example, n = (0.6, 0.8, 0) maps from (x, z) like a floor, while
            /// n = (1, 0, 0) maps from (z, y).
            /// </summary>
            static Vector2 Project(Vector3 p, Vector3 n, float s)
            {
                float ax = Mathf.Abs(n.x), ay = Mathf.Abs(n.y), az = Mathf.Abs(n.z);
                if (ay >= ax && ay >= az) return new Vector2(p.x * s, p.z * s);
                if (ax >= az) return new Vector2(p.z * s, p.y * s);
                return new Vector2(p.x * s, p.y * s);
            }
        }

        /// <summary>
        /// An axis-aligned rectangle, given as its centre and half extents.
        /// </summary>
        struct FieldFootprint { public float X, Z, HalfX, HalfZ; public FieldFootprint(float x, float z, float hx, float hz) { X = x; Z = z; HalfX = hx; HalfZ = hz; } }
        struct FieldPad { public float X, Z, Radius, Height; public FieldPad(float x, float z, float r, float h) { X = x; Z = z; Radius = r; Height = h; } }
        sealed class FieldColors       // one ground, one flora, one stone set
        { public Color Ground, GroundAlt, Tuft, TuftAlt, Leaves, LeavesDark, LeavesLight, Trunk, Conifer, Rock, RockDark, RockLight, Road, RoadAlt, Water; }


        struct WallFace    // a quad on the crest's inside or outer face: bottom l/r, top l/r, inward normal, and the direction along the crest
        {
            public Vector3 B0, B1, T0, T1, N, X;
            /// <summary>
            /// s runs along the crest and t runs from bottom to top. For example, s = 0.5 and t = 1
            /// gives the midpoint of the top edge.
            /// </summary>
            public Vector3 At(float s, float t) { return Vector3.Lerp(Vector3.Lerp(B0, B1, s), Vector3.Lerp(T0, T1, s), t); }
            /// <summary>
            /// Height is turned into t using only the left-end heights. For example, with B0.y =
            /// 10, T0.y = 14 and y = 12, t is 0.5. The 0.001 floor avoids dividing by zero when T0
            /// is not above B0.
            /// </summary>
            public Vector3 AtY(float s, float y) { return At(s, (y - B0.y) / Mathf.Max(0.001f, T0.y - B0.y)); }
            /// <summary>
            /// Takes the bottom-to-top edge at s and removes its part along X, which assumes X is a
            /// unit vector. The result is a unit vector up the face, square to the crest.
            /// </summary>
            public Vector3 Up(float s) { var v = Vector3.Lerp(T0, T1, s) - Vector3.Lerp(B0, B1, s); return (v - X * Vector3.Dot(v, X)).normalized; }
        }

        struct Footprint     // a hut's oriented ground shape: a horizontal axis (unit) and the length each way from its centre
        {
            public Vector2 C, U;
            public float HalfU, HalfV;
            /// <summary>
            /// The y values are ignored. If along has no horizontal part, U becomes zero, and every
            /// overlap test against this footprint reports no overlap.
            /// </summary>
            public Footprint(Vector3 centre, Vector3 along, float sizeU, float sizeV)
            { C = new Vector2(centre.x, centre.z); U = new Vector2(along.x, along.z).normalized; HalfU = sizeU * 0.5f; HalfV = sizeV * 0.5f; }
            /// <summary>
            /// Always axis-aligned, with U = (1, 0); the half sizes are half the rectangle's width
            /// and depth.
            /// </summary>
            public Footprint(SiegeRect r)
            { C = new Vector2(r.CenterX, r.CenterZ); U = new Vector2(1f, 0f); HalfU = (r.MaxX - r.MinX) * 0.5f; HalfV = (r.MaxZ - r.MinZ) * 0.5f; }
            /// <summary>
            /// U turned a quarter turn anticlockwise, which gives the rectangle's second axis.
            /// </summary>
            Vector2 V2 { get { return new Vector2(-U.y, U.x); } }
            /// <summary>
            /// Gives the box's half-width projected onto axis. For example, with U = (1,0), HalfU =
            /// 2 and HalfV = 1, the reach is 2 on (1,0) and 1 on (0,1).
            /// </summary>
            float Reach(Vector2 axis) { return HalfU * Mathf.Abs(Vector2.Dot(U, axis)) + HalfV * Mathf.Abs(Vector2.Dot(V2, axis)); }
            public static bool Overlap(Footprint a, Footprint b)
            {
                // the separating-axis test: two convex shapes are disjoint exactly when SOME edge normal of one separates them
                var d = b.C - a.C;
                // For two rectangles, the two axes of each are enough. The 0.001 slack makes boxes
                // that only touch count as apart. For example, unit half-size boxes whose centres
                // are 2 apart on x give 2 ≥ 1.999, so the result is false.
                foreach (var axis in new[] { a.U, a.V2, b.U, b.V2 })
                    if (Mathf.Abs(Vector2.Dot(d, axis)) >= a.Reach(axis) + b.Reach(axis) - 0.001f) return false;
                return true;
            }
        }

        readonly List<SiegeRect> _townBlocked = new List<SiegeRect>();
        public readonly List<TownPost> TownPosts = new List<TownPost>();
        public readonly List<TownSpot> TownSpots = new List<TownSpot>();
        /// <summary>
        /// Kept as Footprints so they can be tested with Overlap, including rotated shapes.
        /// </summary>
        private readonly List<Footprint> _townObstacles = new List<Footprint>();
        private readonly List<Footprint> _townTurned = new List<Footprint>();
        private readonly List<SiegeRect> _townSolids = new List<SiegeRect>();
        public readonly List<Light> GaolLights = new List<Light>();
        public readonly List<Light> AlleyLights = new List<Light>();
        public readonly List<TownSpot> TownAlleys = new List<TownSpot>();

        struct FieldHouse { public float X, Z, W, D, Height, Side; public int Index; }
        struct FieldWall { public float X, Z, Length, Height; public bool AlongX; public int Index; }

        struct HouseStyle { public SiegeMat Wall, ShutterMat; public SiegeBattleGeometry.WindowKind Windows; public bool Shutters, Boxes, Lantern; public int Seed; }

        enum WindowKind { Square, Round, Mixed }
        /// <summary>
        /// There are six cover kinds.
        /// </summary>
        enum RoofCover { Planks, PaintedPlanks, Logs, Tiles, Slate, Thatch }
        struct RoofSpec
        {
            public RoofCover Cover; public float HalfSpan, Length, Rise, Eaves;
            public float EndsMin, EndsMax;
            public SiegeMat Gable;
            public bool GableMin, GableMax;
            public bool GableTimbers;
            public bool DoorInMinGable;
            public bool Dormer, Chimney;
            public bool Small;
            public SiegeMat WindowRing;
            public float DormerAt;                   // fraction of the ridge the dormer sits at
        }

        public SiegeBattleGeometry()
        {
        }
    }

    /// <summary>
    /// By default both breaches and the ram are on, neither tower is set, and all four Artillery
    /// entries are zero.
    /// </summary>
    public sealed class SiegeBuildOptions
    {
        public bool LeftTower, RightTower;
        public SiegeStyle Style;
        public bool Snow;
        public bool LeftBreach = true, RightBreach = true;
        public bool HasRam = true;
        public int[] Artillery = new int[4];
        public Color BannerColor = new Color(0.56f, 0.09f, 0.09f);
    }

    public sealed class SiegeTowerRig
    {
        /// <summary>Roll the pusher on its real wheels: arc advance / radius = angle, turned forward.</summary>
        public void Roll(float z) { var q = Quaternion.Euler(Mathf.Repeat(z / Mathf.Max(0.01f, WheelRadius) * Mathf.Rad2Deg, 360f), 0, 0); foreach (var w in Wheels) if (w != null) w.localRotation = q; }
        /// <summary>
        /// Empty by default, so Roll then turns nothing. Null entries are skipped.
        /// </summary>
        public Transform[] Wheels = new Transform[0];
        /// <summary>
        /// Roll treats z as the total distance, not a step, and divides it by this radius, which is
        /// floored at 0.01. For example, z = π with a radius of 1 gives a 180° turn.
        /// </summary>
        public float WheelRadius = 1f;
        public Transform Root;
        public Transform Bridge;
        public int Side;
    }

/// <summary>
/// The default amounts are Relief 0.25, Trees 0.3 and Rocks 0.15, with CoastSide set to 1.
/// </summary>
public sealed class FieldBuildOptions
    {
        public bool Camp, Ruins, Hill; public int HillSide;
        public FieldGround Ground;
        public FieldFlavor Flavor;
        public SiegeStyle Style;
        public bool River, Bridge, Ford, Road, Coast;
        public int Seed;
        public int CoastSide = 1;
        public float Relief = 0.25f;                 // the ground's gentle swells
        public float Trees = 0.3f;
        public float Rocks = 0.15f;
        public bool Village;
        public Color BannerColor = new Color(0.56f, 0.09f, 0.09f);
    }

    public sealed class IntroProps
    {
        public GameObject Root;
        public Transform Hill, Throne, Crown, Sun;

        public float HillTop;
        public Transform FireSet;

        public float CragTop;
        public Transform Alley, Purse, Coin, Doorstep, Door, Shutter, Stick, Bundle;
        public Vector3 DrainAt;
        public float DrainHalf;
        public float DrainDepth;

        public Vector3 DoorHinge, ShutterHinge, WindowCentre;
        public Transform Steps;
        public Vector3 StepTop, StepBottom;
        public float StepRise, StepRun;
        public int StepCount;
        public Transform Bandage;

        public Transform EnemyBanner, PlayerBanner;

        public Renderer EnemyCloth, PlayerCloth;

        public float EnemyPole = 4.4f;
        public readonly List<Transform> Banners = new List<Transform>();
        public readonly List<Renderer> BannerCloths = new List<Renderer>();
        public readonly List<Transform> Flames = new List<Transform>();
        public readonly List<Transform> Embers = new List<Transform>();
        public float[] DrainSlotXs = new float[0];

        /// <summary>
        /// The default coin size is 0.055 in radius and 0.024 thick.
        /// </summary>
        public float CoinRadius = 0.055f, CoinThickness = 0.024f;
        public readonly List<Transform> Trebuchets = new List<Transform>();
        public readonly List<Transform> TrebuchetArms = new List<Transform>();
        public readonly List<Transform> Boulders = new List<Transform>();
        public readonly List<Transform> Chunks = new List<Transform>();
        public readonly List<Transform> Splinters = new List<Transform>();
        public readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();
        public Transform Mound, Sword, Spear, Bow, Shield, Axe;
        public float MoundTop;

    }

    /// <summary>
    /// Returns a new array in which each point is multiplied by scale, leaving the input unchanged.
    /// For example, FlameOutline.Scaled(0.2f) puts the tip at (0, 0.2).
    /// </summary>
    static class IntroShapeExtensions { public static Vector2[] Scaled(this Vector2[] profile, float scale) { var a = new Vector2[profile.Length]; for (int i = 0; i < a.Length; i++) a[i] = profile[i] * scale; return a; } }

    public sealed class TownBuildOptions
    {
        public SiegeStyle Style;
        public int Seed;
        public Color BannerColor = new Color(0.56f, 0.09f, 0.09f);
        public bool Snow;
        public bool Castle;
    }
}
