/*
 * Builds the timber and arena pieces of the siege scene and holds the state the partial class
 * shares. The timber builders mostly push bevelled boxes, quads, stakes and logs into a Batch,
 * laying boards at fixed widths and varying their colour, height and offset by Hash with a seed so
 * neighbouring boards differ. The fields keep lists filled as the scene is built (seats, crowd,
 * lights, town and field footprints, meshes, materials), and the static colour tables feed Pal.
 * Small static helpers give pad heights and normals, flame outlines and torus, bell and square
 * points. Small structs pass their inputs to these helpers by ref.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation {
  public sealed partial class SiegeBattleGeometry : IDisposable {
    /// <summary>
    /// Walkway level is WallHeight less StairGuardFootClear. The outer edge is pulled 0.7 along
    /// -outward. Example: length 10 gives 16 posts, 20 planks and support logs at 1, 4.2 and 7.4.
    /// </summary>
    private void TimberTownWall(Batch b, Vector3 o0, Vector3 o1, Vector3 i0, Vector3 i1, Vector3 outward, float length) {
      Vector3 outer(float s) => Vector3.Lerp(o0, o1, s) - outward * 0.7f;
      Vector3 inner(float s) => Vector3.Lerp(i0, i1, s);
      float wallTop = WallHeight;
      float walkwayY = wallTop - StairGuardFootClear;
      int posts = Mathf.Max(2, Mathf.RoundToInt(length / 0.62f));
      // The seed comes from the wall's start x, so walls starting at different x get different
      // post jitter and plank tones.
      int seed = 7 + (int)(o0.x * 10);
      for (int p = 0; p < posts; p++) {
        Vector3 at = Vector3.Lerp(o0, o1, (p + 0.5f) / posts) - outward * 0.35f;
        // Each post's top is wallTop shifted by (Hash - 0.5) * 0.6, so the palisade tops vary
        // around the wall height.
        float post = wallTop + (Hash(p, seed) - 0.5f) * 0.6f;
        TabsStake(b, V(at.x, -0.2f, at.z), post, 0.31f, 0.75f, 9400 + seed * 7 + p, 0f);
      }
      {
        // The rail sits 0.79 along -outward, just past the walkway's outer edge at 0.7, and 1.1
        // above the walkway.
        Vector3 rail = outward * -0.79f + Vector3.up * (walkwayY + 1.1f);
        TabsLog(b, o0 + rail, o1 + rail, 0.13f, 9450 + seed, 8); }
      var centre = (o0 + o1) * 0.5f;
      // The angle of the wall's midpoint about the origin is moved into [0, 2π) so the rounding
      // below never sees a negative value.
      float facing = Mathf.Atan2(centre.x, centre.z);
      if (facing < 0) facing += Mathf.PI * 2;
      // Walls on odd steps of TownLayout.Step get 0.012 added and walls on even steps get 0. Decks
      // meeting at a corner then sit at different heights rather than in one plane.
      float adv = Mathf.RoundToInt(facing / TownLayout.Step) % 2 * 0.012f;
      float walk = walkwayY + adv;
      // The same quad is emitted facing up and facing down, 0.14 under the deck, so the dark
      // backing shows from above and below.
      PFace(b, Pal(FrameToneDark), Vector3.up, outer(0) + Vector3.up * (walk - 0.14f), outer(1) + Vector3.up * (walk - 0.14f),
        inner(1) + Vector3.up * (walk - 0.14f), inner(0) + Vector3.up * (walk - 0.14f));
      PFace(b, Pal(FrameToneDark), Vector3.down, outer(0) + Vector3.up * (walk - 0.14f), outer(1) + Vector3.up * (walk - 0.14f),
        inner(1) + Vector3.up * (walk - 0.14f), inner(0) + Vector3.up * (walk - 0.14f));
      int count = Mathf.Max(2, Mathf.RoundToInt(length / 0.5f));
      // This is a quarter of the mean edge length per plank, a half-width, less a 0.015 gap.
      // Example: both edges 10 and count 20 gives 0.235, so each plank is 0.47 wide in a 0.5 slot.
      float board = ((o1 - o0).magnitude + (i1 - i0).magnitude) * 0.25f / count - 0.015f;
      for (int i = 0; i < count; i++) {
        float z = (i + 0.5f) / count;
        Vector3 op = outer(z), ip = inner(z);
        // across is normalised after its length is kept. plank is the full depth from outer to
        // inner edge and is halved for the box extent.
        var across = ip - op; float plank = across.magnitude; across /= plank;
        // Removing the across part from the edge direction keeps the three box axes at right
        // angles when the two edges are not parallel.
        var along = Vector3.ProjectOnPlane(o1 - o0, across).normalized;
        // The modulo wraps the index back to 0 if the product ever reaches the table length.
        var tone = Pal(BoardTones[(int)(Hash(i, seed + 3) * BoardTones.Length) % BoardTones.Length]);
        BevelBox(b, tone, (op + ip) * 0.5f + Vector3.up * (walk - StoneBevel + i % 2 * 0.006f), along,
          Vector3.up, across, V(board, StoneBevel, plank * 0.5f), 0.02f);
      }
      // Supports start 1 in and repeat every 3.2. A wall of length 1 or less gets none. Each log
      // rises walk - 0.14 from its inner-edge point.
      for (float x = 1; x < length; x += 3.2f) {
        Vector3 at = Vector3.Lerp(i0, i1, x / length) + outward * 0.3f;
        TabsLog(b, at, at + Vector3.up * (walk - 0.14f), 0.18f, 9460 + seed + (int)(x * 3), 8); }
    }
    /// <summary>
    /// The normal is the ArenaLayout.Out direction at the mid-angle, made perpendicular to the
    /// chord and flattened to horizontal. It is flipped when outward is false.
    /// </summary>
    private static void ArenaChord(float a0, float a1, float d, bool outward,
      out Vector3 p0, out Vector3 p1, out Vector3 along, out Vector3 n) {
      p0 = A(a0, d); p1 = A(a1, d);
      along = (p1 - p0).normalized;
      n = Vector3.ProjectOnPlane(ArenaLayout.Out((a0 + a1) * 0.5f, d), along);
      n.y = 0;
      n = n.normalized * (outward ? 1 : -1);
    }
    /// <summary>
    /// A dark backing box runs the full length plus overlap at each end, slightly thinner than the
    /// boards. Example: length 3 gives 6 boards of 0.5 each, drawn 0.472 wide.
    /// </summary>
    private void TimberBoardWall(Batch b, Vector3 centre, Vector3 along, Vector3 outward,
      float length, float height, float thick, int seed, float overlap = 0) {
      Vector3 cap = Vector3.up;
      BevelBox(b, Pal(FrameToneDark), centre - cap * StoneBevel, along, cap, outward,
        V(length * 0.5f + overlap, height * 0.5f, thick * 0.5f - 0.025f), 0.02f);
      int count = Mathf.Max(3, Mathf.RoundToInt(length / 0.5f));
      float board = length / count;
      for (int i = 0; i < count; i++) {
        var tone = Pal(BoardTones[(int)(Hash(i, seed) * BoardTones.Length) % BoardTones.Length]);
        // Board heights vary by up to half a StoneBevel either side of height + 0.04.
        float rise = height + 0.04f + (Hash(i, seed + 1) - 0.5f) * StoneBevel;
        // The vertical offset (rise - height)/2 - 0.04 cancels the varying half-height. Every
        // board's bottom therefore lands at centre - height/2 - 0.04, and only the tops differ.
        Vector3 c = centre + along * (-length * 0.5f + (i + 0.5f) * board)
          + cap * ((rise - height) * 0.5f - 0.04f)
          + outward * (i % 2 * 0.012f);
        BevelBox(b, tone, c, along, cap, outward,
          V(board * 0.5f - 0.014f, rise * 0.5f, thick * 0.5f), 0.025f);
      }
    }
    private void ArenaBoards(Batch b, float a0, float a1, float d, float y0, float y1,
      bool outward, float thick, int seed) {
      ArenaChord(a0, a1, d, outward, out var p0, out var p1, out var along, out var n);
      float length = Vector3.Distance(p0, p1);
      // The centre is moved back half a thickness along -n, so the wall's n-facing side lies on
      // the chord and its depth sits behind it.
      var centre = (p0 + p1) * 0.5f + Vector3.up * ((y0 + y1) * 0.5f) - n * (thick * 0.5f);
      // The 0.03 overlap lengthens the backing past each chord end.
      TimberBoardWall(b, centre, along, n, length, y1 - y0, thick, seed, 0.03f);
    }
    private void ArenaDeck(Batch b, float a0, float a1, float d0, float d1, float y, int seed) {
      var under = Pal(FrameToneDark);
      PFace(b, under, Vector3.up, A(a0, d0, y - 0.1f), A(a0, d1, y - 0.1f), A(a1, d1, y - 0.1f), A(a1, d0, y - 0.1f));
      // Planks split the span from d0 to d1 into steps near 0.45, with at least one. Example: 10
      // to 12 gives 4 planks of 0.5. The first covers 10 to 10.485 and the second 10.515 to
      // 10.985.
      int count = Mathf.Max(1, Mathf.RoundToInt((d1 - d0) / 0.45f));
      float plank = (d1 - d0) / count;
      for (int i = 0; i < count; i++) {
        var tone = Pal(BoardTones[(int)(Hash(i, seed) * BoardTones.Length) % BoardTones.Length]);
        // The 0.015 inset is skipped at the first plank's start and the last plank's end, so gaps
        // show only between planks and the deck still reaches d0 and d1.
        float da = d0 + i * plank + (i == 0 ? 0 : 0.015f), db = d0 + (i + 1) * plank - (i == count - 1 ? 0 : 0.015f);
        float cap = y + i % 2 * 0.008f;
        PFace(b, tone, Vector3.up, A(a0, da, cap), A(a0, db, cap), A(a1, db, cap), A(a1, da, cap));
      }
    }
    /// <summary>
    /// size is the full box size. The timber branch halves it because BevelBox takes half extents,
    /// and its axes come from rotation.
    /// </summary>
    private void ArenaBox(Batch b, SiegeMat m, Vector3 centre, Vector3 size, Quaternion rotation) {
      if (Stone) { RotatedBox(b, m, centre, size, rotation); return; }
      Vector3 right = rotation * Vector3.right, up = rotation * Vector3.up, fwd = rotation * Vector3.forward;
      BevelBox(b, TimberTone(m), centre, right, up, fwd, size * 0.5f, 0.04f);
    }
    /// <summary>
    /// Two stakes stand a quarter width either side of centre along the rotated right axis, with
    /// seeds seed and seed + 1. Each base is 0.3 below the merlon's bottom, and the top height
    /// passed is 0.3 below its top.
    /// </summary>
    private void StakeMerlon(Batch b, Vector3 centre, float width, float height, Quaternion rotation, int seed) {
      var along = rotation * Vector3.right;
      foreach (float side in new[] { -1f, 1f }) {
        Vector3 at = centre + along * (side * width * 0.25f) - Vector3.up * (height * 0.5f + 0.3f);
        TabsStake(b, at, centre.y + height * 0.5f - 0.3f, 0.25f, 0.4f, seed + (side < 0 ? 0 : 1), 0f);
      }
    }
    public readonly List<ArenaSeat> ArenaSeats = new();
    public readonly List<GameObject> ArenaCrowd = new();
    private readonly List<FieldFootprint> _fieldBlocks = new();
    private readonly List<FieldPad> _fieldPads = new();
    private readonly List<Vector3> _fieldPools = new();
    private readonly List<Material> _fieldMaterials = new();
    private readonly List<FieldHouse> _fieldHouses = new();
    private readonly List<FieldWall> _fieldWalls = new();
    private readonly List<Vector4> _fieldCrops = new();
    private Vector2[] _fieldRoad = Array.Empty<Vector2>();
    private float _bridgeX = 9999f, _fordX = 9999f;
    /// <summary>
    /// A rectangle given by its centre X, Z and half extents HalfX, HalfZ.
    /// </summary>
    private struct FieldFootprint { public float X, Z, HalfX, HalfZ;
      public FieldFootprint(float x, float z, float hx, float hz) { X = x; Z = z; HalfX = hx; HalfZ = hz; } }
    /// <summary>
    /// A circle given by its centre and Radius, with a Height.
    /// </summary>
    private struct FieldPad { public float X, Z, Radius, Height;
      public FieldPad(float x, float z, float r, float h) { X = x; Z = z; Radius = r; Height = h; } }
    public string FieldReport { get; private set; } = "";
    private int _paletteSide = 8;
    private readonly List<Color> _paletteColors = new();
    private readonly Dictionary<int, int> _paletteIndex = new();
    private readonly List<Texture2D> _fieldTextures = new();
    private readonly Dictionary<string, Material> _paints = new();
    private Vector3[] _trunk = Array.Empty<Vector3>();
    private readonly List<Material> _ownedIntroMaterials = new();
    private sealed class FieldColors {
      public Color Ground, GroundAlt, Tuft, TuftAlt, Leaves, LeavesDark, LeavesLight, Trunk, Conifer, Rock, RockDark, RockLight, Road, RoadAlt, Water;
    }
    private struct WallFace {
      public Vector3 B0, B1, T0, T1, N, X;
      /// <summary>
      /// Blends bottom edge B0–B1 and top edge T0–T1 at s, then between them at t.
      /// </summary>
      public Vector3 At(float s, float t) => Vector3.Lerp(Vector3.Lerp(B0, B1, s), Vector3.Lerp(T0, T1, s), t);
      /// <summary>
      /// Turns a height into t using the B0 and T0 heights. Example: B0.y 0, T0.y 4 and y 1 give t
      /// 0.25. The 0.001 floor avoids dividing by zero on a flat face.
      /// </summary>
      public Vector3 AtY(float s, float y) => At(s, (y - B0.y) / Mathf.Max(0.001f, T0.y - B0.y));
      /// <summary>
      /// This is the edge direction at s with its X part removed. It is at right angles to X when X
      /// has unit length.
      /// </summary>
      public Vector3 Up(float s) { var u = Vector3.Lerp(T0, T1, s) - Vector3.Lerp(B0, B1, s); return (u - X * Vector3.Dot(u, X)).normalized; }
    }
    public float KeepDoorOpen { get; private set; } = 1f;
    public readonly List<Light> KeepLights = new();
    internal readonly List<float> KeepLightBase = new();
    public Vector3 ScaffoldFacing { get; private set; } = Vector3.back;
    private readonly GameObject[] _attackerArtillery = new GameObject[4];
    private readonly List<SiegeRect> _townBlocked = new();
    public readonly List<TownPost> TownPosts = new();
    public readonly List<TownSpot> TownSpots = new();
    private readonly List<Footprint> _townObstacles = new();
    private readonly List<SiegeRect> _navDoors = new(), _navHalls = new();
    private readonly List<Footprint> _townTurned = new();
    private readonly List<SiegeRect> _townSolids = new();
    public readonly List<Light> GaolLights = new();
    public readonly List<Light> AlleyLights = new();
    public readonly List<TownSpot> TownAlleys = new();
    private readonly List<Mesh> _meshes = new();
    private readonly Material[] _materials = new Material[SiegeTextures.Count];
    private SiegeBuildOptions _options = new SiegeBuildOptions();
    private SiegeMat _ground = SiegeMat.Grass;
    public readonly SiegeTowerRig[] Towers = new SiegeTowerRig[2];
    public readonly Transform[] Ladders = new Transform[4];
    public readonly List<Collider> ArrowSills = new();
    public readonly List<Collider> GroundColliders = new();
    private readonly List<UnityEngine.Object> _mapMade = new();
    private readonly HashSet<MeshRenderer> _vanillaRenderers = new();
    private static readonly Color HallLightColour = new Color(1, 0.72f, 0.45f);
    /// <summary>
    /// Ten points run from (0, 0) round to a tip at (0, 1) and back, with x no wider than ±0.8.
    /// </summary>
    private static readonly Vector2[] FlameOutline = {
      new(0, 0), new(0.55f, 0.14f), new(0.8f, 0.34f), new(0.62f, 0.58f), new(0.3f, 0.8f),
      new(0, 1f), new(-0.36f, 0.76f), new(-0.66f, 0.55f), new(-0.78f, 0.3f), new(-0.5f, 0.12f) };
    private static readonly float[] TownLanes = { -25f, 25f };
    /// <summary>
    /// These are static, so every instance shares one set of textures.
    /// </summary>
    private static readonly Texture2D[] SharedTextures = new Texture2D[SiegeTextures.Count];
    private static readonly Texture2D[] GreyTextures = new Texture2D[SiegeTextures.Count];
    private static readonly Color[] FlagstoneTones = { C(.76f, .78f, .84f), C(.72f, .74f, .81f), C(.79f, .80f, .86f), C(.74f, .75f, .80f) };
    private static readonly Color[] SettTones = { C(.60f, .62f, .70f), C(.57f, .59f, .67f), C(.63f, .64f, .71f) };
    private static readonly Color[] BoardTones = { C(.72f, .48f, .30f), C(.68f, .45f, .28f), C(.75f, .51f, .32f), C(.70f, .46f, .27f) };
    private static readonly Color FrameTone = C(.52f, .33f, .22f), FrameToneDark = C(.46f, .29f, .20f);
    private static readonly Color[] WallBoardTones = { C(.60f, .38f, .24f), C(.56f, .35f, .22f), C(.63f, .40f, .25f), C(.58f, .37f, .24f) };
    private static readonly Color IronDark = C(.40f, .41f, .47f), IronLight = C(.66f, .68f, .74f);
    private static readonly Color[] HideTones = { C(.80f, .66f, .47f), C(.74f, .60f, .41f), C(.69f, .55f, .37f) };
    private static readonly Color LogTone = C(.64f, .45f, .30f), LogEnd = C(.80f, .62f, .42f), SnowTone = C(.93f, .95f, .99f);
    private static readonly Color RopeTone = C(.82f, .68f, .45f), LeatherTone = C(.55f, .38f, .26f);
    private static readonly Color StoneTone = C(.60f, .61f, .73f), StoneLight = C(.68f, .69f, .80f);
    private static readonly Color[] RoofTones = { C(.34f, .39f, .60f), C(.31f, .36f, .56f), C(.37f, .42f, .63f), C(.29f, .34f, .53f) };
    private static readonly Color RoofUnder = C(.20f, .23f, .38f), RoofCap = C(.26f, .29f, .46f);
    private static readonly Color[] RoofSnowTones = { C(.93f, .95f, .99f), C(.88f, .91f, .97f), C(.96f, .97f, 1.00f) };
    private static readonly Color[] TileTones = { C(.80f, .38f, .28f), C(.74f, .34f, .25f), C(.85f, .44f, .32f) };
    private static readonly Color TileUnder = C(.44f, .19f, .15f), FinialGold = C(.95f, .77f, .32f);
    private static readonly Color[] FortLogTones = { C(.64f, .45f, .30f), C(.58f, .40f, .26f), C(.69f, .49f, .33f) };
    private static readonly Color FortShadow = C(.21f, .15f, .13f);
    private static readonly Color[] ThatchTones = { C(.86f, .71f, .42f), C(.80f, .65f, .37f), C(.90f, .76f, .47f) };
    private static readonly Color ThatchUnder = C(.56f, .42f, .25f), ThatchRidge = C(.70f, .55f, .31f);
    private static readonly SiegeMat[] TimberMats = { SiegeMat.Logs, SiegeMat.Timber, SiegeMat.Planks, SiegeMat.Bark, SiegeMat.Thatch };
    private static readonly SiegeMat[] PaintedGround = { SiegeMat.Grass, SiegeMat.Meadow, SiegeMat.Hay, SiegeMat.Dirt, SiegeMat.Mud, SiegeMat.Snow,
      SiegeMat.Mountain };
    private static readonly Color[] WalkStoneTones = { C(.78f, .78f, .82f), C(.73f, .74f, .79f), C(.82f, .82f, .86f), C(.69f, .70f, .76f), C(.76f, .76f, .80f) };
    private static readonly Color WalkGrout = C(.47f, .48f, .56f);
    /// <summary>
    /// Cream and Lavender are listed twice, so a uniform pick by index gets each of them twice as
    /// often as the others. In VillagePlaster, Plum is listed three times.
    /// </summary>
    private static readonly SiegeMat[] TownPlaster = { SiegeMat.PlasterCream, SiegeMat.PlasterCream, SiegeMat.PlasterPlum,
      SiegeMat.PlasterLavender, SiegeMat.PlasterLavender, SiegeMat.PlasterOchre, SiegeMat.PlasterRose,
      SiegeMat.PlasterSage, SiegeMat.PlasterSky };
    private static readonly SiegeMat[] VillagePlaster = { SiegeMat.PlasterPlum, SiegeMat.PlasterPlum, SiegeMat.PlasterPlum,
      SiegeMat.PlasterLavender, SiegeMat.PlasterCream, SiegeMat.PlasterOchre, SiegeMat.PlasterSage };
    public SiegeBattleGeometry() { }
    /// <summary>
    /// An ellipse of half-axes 30 on x and 40 on z, scaled by the second argument and set at y
    /// 0.02. Example: along 0 and across 1 give (0, 0.02, 40). FieldRing uses the same formula.
    /// </summary>
    internal static Vector3 FieldPoint(float along, float across) =>
      V(Mathf.Sin(along) * 30f * across, 0.02f, Mathf.Cos(along) * 40f * across);
    internal static Vector3 FieldRing(float along, float united) =>
      V(Mathf.Sin(along) * 30f * united, 0.02f, Mathf.Cos(along) * 40f * united);
    /// <summary>
    /// Every SiegeMat gets PaletteMaterial. The same holds for TrimMaterialFor.
    /// </summary>
    private UnityEngine.Material DetailMaterialFor(SiegeMat m) => PaletteMaterial;
    private UnityEngine.Material TrimMaterialFor(SiegeMat m) => PaletteMaterial;
    private static Vector3 DockLaneDeck(int i, int j, ref DockLane a) => V(a.lines[i], a.heights[i, j], a.lines[j]);
    private static Vector3 LaneDeck(int i, int j, ref DockLane a) => V(a.lines[i], a.heights[i, j], a.lines[j]);
    internal static float PadCover(float along, float r) {
      // mod is the centre of the 0.3926991-wide band of angles that contains along. The result
      // equals r at a band's edges, where the two cosines match, and r / cos(0.19634955) at its
      // centre.
      float mod = (Mathf.Floor(along / 0.3926991f) + 0.5f) * 0.3926991f;
      return r * Mathf.Cos(along - mod) / Mathf.Cos(0.19634955f);
    }
    internal static float PadStandable(float R) {
      // The height is flat at 3.4 up to StairGuardFootClear, falls to 1.6 at KeepYard, then
      // reaches 0 at KeepYard + 3.5. Mathf.Lerp clamps, so larger R stays at 0.
      if (R <= StairGuardFootClear) return 3.4f;
      if (R <= KeepYard) return Mathf.Lerp(3.4f, 1.6f, (R - StairGuardFootClear) / (KeepYard - StairGuardFootClear));
      return Mathf.Lerp(1.6f, 0f, (R - KeepYard) / 3.5f);
    }
    internal static float PadStandableHere(float along, float r) => PadStandable(PadCover(along, r));
    internal static Vector3 PadNormalAt(float along, float r) {
      float R = PadCover(along, r);
      float mod = (Mathf.Floor(along / 0.3926991f) + 0.5f) * 0.3926991f;
      if (R <= StairGuardFootClear) return Vector3.up;
      // The tilt is steeper inside KeepYard than beyond it. It leans toward the band's centre
      // direction, using the same sine-x, cosine-z convention as FieldPoint.
      float vertical = (R <= KeepYard ? 0.54545456f : 0.45714286f) / Mathf.Cos(0.19634955f);
      return (Vector3.up + V(Mathf.Sin(mod), 0f, Mathf.Cos(mod)) * vertical).normalized;
    }
    /// <summary>
    /// Example: -0.5 becomes about 5.783.
    /// </summary>
    internal static float WrapRadians(float a) => Mathf.Repeat(a, Mathf.PI * 2f);
    internal static Vector2[] FlameProfile(float w, float y0, float y1) {
      // The two base corners come first. Nine arc points then run from right to left over a half
      // circle of radius w/2 that peaks at y1, 11 points in all. Example: w 2, y0 0 and y1 3 give
      // an arc centred at y 2.
      var profile = new List<Vector2> { new(-w*0.5f, y0), new(w*0.5f, y0) };
      for (int i = 0; i <= 8; i++) {
        float a = Mathf.PI * i / 8f;
        profile.Add(new Vector2(w * 0.5f * Mathf.Cos(a), y1 - w * 0.5f + w * 0.5f * Mathf.Sin(a)));
      }
      return profile.ToArray();
    }
    private static void PaveRect(float xa, float xb, float za, float zb, ref PaveSpan a) {
      // Skips rectangles under 0.001 on either axis, including reversed ranges where xb is less
      // than xa.
      if (xb - xa < 0.001f || zb - za < 0.001f) return;
      Face(a.b, SiegeMat.Paving, Vector3.up, V(xa, 0, za),
        V(xb, 0, za), V(xb, 0, zb), V(xa, 0, zb));
    }
    private static Vector3 BellRing(int i, int j, ref Bell a) {
      // θ runs from 0 at the top (0, 1, 0) to π at the bottom when j equals rings, and φ goes
      // round.
      float θ = Mathf.PI * j / a.rings;
      float φ = 2 * Mathf.PI * i / a.sides;
      return new Vector3(Mathf.Sin(θ) * Mathf.Cos(φ), Mathf.Cos(θ), Mathf.Sin(θ) * Mathf.Sin(φ));
    }
    private static Vector3 Donut(int i, int k, out Vector3 n, ref Torus a) {
      float u = 2 * Mathf.PI * i / a.segments;
      float v = 2 * Mathf.PI * k / a.sides;
      var outward = a.x * Mathf.Cos(u) + a.z * Mathf.Sin(u);
      // The up part is divided by yScale, floored at 0.01. This gives the normal of the tube's
      // flattened elliptic cross-section, not of a round one.
      n = (outward * Mathf.Cos(v) + a.up * Mathf.Sin(v) / Mathf.Max(0.01f, a.yScale)).normalized;
      return a.centre + outward * (a.radius + a.thickness * Mathf.Cos(v))
        + a.up * a.thickness * a.yScale * Mathf.Sin(v);
    }
    /// <summary>
    /// x and z of ±1 reach the edges of a square of side s, turned by rotation about foot.
    /// </summary>
    private static Vector3 CP(float x, float z, ref InKeepBuilding a, ref Square b) =>
      a.foot + b.rotation * V(x * b.s * 0.5f, 0, z * b.s * 0.5f);
    private static Vector3 PewPoint(float x, float y, float d, ref Pew a) =>
      a.wallFoot + a.right * x + a.up * y + a.n * d;
    private static void Peg(Vector2 tone, float x, float y, float d, float hx, float hy, float hd,
      float bevel, ref Pew a) => BevelBox(a.b, tone, PewPoint(x, y, d, ref a), a.right, a.up, a.n, V(hx, hy, hd), bevel);
    /// <summary>
    /// The x, y, z offset is along world axes, while the box itself is aligned to a.X, a.Y, a.Z.
    /// </summary>
    private static void PegBox(Vector2 tone, float x, float y, float z, float hx, float hy, float hz,
      float bevel, ref Tow a) => BevelBox(a.b, tone, a.foot + V(x, y, z), a.X, a.Y, a.Z, V(hx, hy, hz), bevel);
    private static Vector3 AtPoint(float x, float y, float z, ref AtFrame a) => a.at + a.X * x + a.Y * y + a.Z * z;
    private static void AtBox(Vector2 tone, float x, float y, float z, float hx, float hy, float hz,
      float bevel, ref AtFrame a) => BevelBox(a.b, tone, AtPoint(x, y, z, ref a), a.X, a.Y, a.Z, V(hx, hy, hz), bevel);
    // The locals the helpers above read, carried by ref.
    private struct DockLane { public float[] lines; public float[,] heights; }
    private struct PaveSpan { public Batch b; }
    private struct Bell { public int rings, sides; }
    /// <summary>
    /// yScale squashes the tube's height relative to its thickness.
    /// </summary>
    private struct Torus { public Vector3 centre, x, z, up; public float radius, thickness, yScale; public int segments, sides; }
    private struct InKeepBuilding { public Vector3 foot; }
    private struct Square { public Quaternion rotation; public float s; }
    private struct Pew { public Batch b; public Vector3 wallFoot, right, up, n; }
    private struct Tow { public Batch b; public Vector3 foot, X, Y, Z; }
    private struct AtFrame { public Batch b; public Vector3 at, X, Y, Z; }
  }
}
