/*
 * Builds a tournament arena under a new root object, where every piece is placed by an angle round
 * the sand, a depth out from the barrier and a height, all turned into world points by
 * ArenaLayout. BuildArena picks the stone or timber role materials from the style, clears the seat
 * and crowd lists, and then runs the builders in a fixed order: materials, ground, podium, stands,
 * facade, two gates, two boxes, surroundings, and last the palette. Each builder fills its own
 * Batches and emits them as named meshes under Root. Every seat placed is recorded in ArenaSeats,
 * and spectators are chosen per seat from Hash values seeded by side, row and seat, so the same
 * options give the same crowd. If any step throws, the part already built is disposed and the
 * exception goes on to the caller.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : System.IDisposable
    {
        /// <summary>
        /// Five role materials (wall, trim, seat, riser, accent) chosen in BuildArena: stone arenas
        /// map them to stone shades, timber arenas to planks, beams, timber and door wood.
        /// </summary>
        private SiegeMat _wallMat;

        private SiegeMat _trimMat;

        private SiegeMat _seatMat;

        private SiegeMat _riserMat;

        private SiegeMat _accentMat;

        public const float LadderLyingAngle = -89.3f;

        private FieldBuildOptions _field;

        private Vector2 _campAt;

        private float _riverZ0;

        private float _riverAmp;

        private float _riverK;

        private float _riverPhase;

        private float _riverHalf;

        private float _deckY;

        private float _bridgeHalf;

        private float _bridgeRise;

        private float _hillX;

        private float _hillZ;

        private float _hillH;

        private float _hillR;

        private int _fieldSeed;

        private int _bridgePads;

        private Shader _fieldShader;

        private const float SeaLevel = -2.1f;

        /// <summary>
        /// Hook that callers may set from outside; it is not read by the arena code here.
        /// </summary>
        public static Func<FieldGround, Material> VanillaWater;

        private const float TabsBridgeHalf = 4.7f;

        private const float TabsBridgeRise = 0.93f;

        private const float TabsBridgeInnerHalf = 2.61f;

        private const float TabsBridgeOuterHalf = 3.37f;

        private const float TabsBridgeMiddle = -0.11f;

        private const float BridgeWiden = 1.15f;

        private const int PaletteCell = 8;

        private Texture2D _paletteTexture;

        private Material _paletteMaterial;

        private const SiegeMat PaletteSlot = SiegeMat.Palette;

        private FieldColors _colors;

        private FieldBuildOptions _look;

        public const float PaintMetres = 150f;

        private static Vector3[] _icoVerts0;

        private static Vector3[] _icoVerts1;

        private static int[] _icoTris0;

        private static int[] _icoTris1;

        private bool _treeSimple;

        private const float BridgeGapHalf = 2.75f;

        private const float MerlonWidth = 1f;

        private const float MerlonPitch = 2f;

        private const float PalisadeTop = 10.6f;

        private const float PalisadeLow = 9f;

        private Batch _walkPaving;

        public const float StairGuardFootClear = 2.2f;

        private const float ArchSpring = 7.6f;

        private const float ArchRise = 2.1f;

        private const float ArchDepth = 0.9f;

        private const float ArchRing = 0.55f;

        private Transform _keepDoorLeft;

        private Transform _keepDoorRight;

        private Batch _keepDecor;

        private const float KeepDoorSwing = 100f;

        private const float StoneKeepWall = 1.4f;

        private const float StoneDoorHalf = 1.5f;

        private const float StoneDoorSpring = 3.6f;

        private const float StoneHallCeiling = 7.2f;

        private const float HallDado = 1.25f;

        private const float KeepYard = 5.5f;

        public const float ScaffoldHeight = 0.8f;

        private const float BackdropExtent = 430f;

        private const float HorizonExtent = 900f;

        private const float SnowLine = 175f;

        private const float RockLine = 105f;

        private TownBuildOptions _town;

        private const float HallMargin = 0.5f;

        private Footprint[] _sightFootprints;

        private List<int>[] _sightBuckets;

        private int _sightSide;

        private const float SightBucket = 8f;

        private const float SightReach = 260f;

        private Batch _townTrees;

        private const float CastleKeepFront = 4f;

        private const float LaneHalf = 2f;

        private const float RingHouseDepth = 6.2f;

        private const float RingLane = 4f;

        private const float InnerRingDepth = 7.4f;

        private const float InnerMargin = 10.7f;

        private int _houses;

        private Transform _gaolCellDoor;

        private float _gaolCellSwing;

        private Material _bannerMaterial;

        private GameObject _gate;

        private GameObject _brokenGate;

        private bool _leftTower;

        private bool _rightTower;

        public static Func<string[], GameObject> ModelOverride;

        public const string WallsMeshName = "Curtain walls and towers";

        public const string BattlementsMeshName = "Battlements, stairs and heraldry";

        public const string WalkPavingMeshName = "Wall-walk paving";

        private Dictionary<string, Material> _ownMaterials;

        public static Func<SceneryProp, int, GameObject> VanillaProp;

        public const int CropCorn = 0;

        public const int CropLeafyCorn = 1;

        public const int CropCarrot = 2;

        public const int CropPumpkins = 3;

        private const float HayLength = 1.349f;

        private const float HayLift = 0.641f;

        private const float StoneGap = 0.07f;

        private const float StoneBevel = 0.06f;

        private Batch _towerRoofs;

        /// <summary>
        /// True only while a timber arena is being built; BuildArena sets it before the builders
        /// run and clears it in its finally block, whether or not the build succeeds.
        /// </summary>
        private bool _timberRetint;

        /// <summary>
        /// The tournament arena: a sand ring behind a barrier podium, the stands and their crowd around it,
        /// two gates, two boxes, and the town square and country beyond.
        /// </summary>
        public GameObject BuildArena(Transform parent, Shader shader, ArenaBuildOptions arena)
        {
            // A builder instance makes one arena; calling again while Root is set throws rather
            // than building a second tree.
            if (Root != null)
            {
                throw new InvalidOperationException("Arena geometry is already built.");
            }

            // A null argument means default arena options.
            arena = arena ?? new ArenaBuildOptions();
            // Copies the arena's style, snow and banner colour into _options, so shared code that
            // reads _options sees the arena's settings.
            _options = new SiegeBuildOptions { Style = arena.Style, Snow = arena.Snow, BannerColor = arena.BannerColor };
            // _ground is the material for the country bands in BuildArenaGround: snow in winter,
            // grass otherwise.
            _ground = arena.Snow ? SiegeMat.Snow : SiegeMat.Grass;
            bool stone = arena.Style == SiegeStyle.StoneCastle;
            _wallMat = stone ? SiegeMat.Stone : SiegeMat.Planks;
            _trimMat = stone ? SiegeMat.CastleStone : SiegeMat.Beam;
            _seatMat = stone ? SiegeMat.CastleStone : SiegeMat.Timber;
            _riserMat = stone ? SiegeMat.StoneLight : SiegeMat.Beam;
            _accentMat = stone ? SiegeMat.StoneLight : SiegeMat.DoorWood;
            // The triangle count and both seat and crowd lists are reset before any mesh or seat
            // is added.
            TriangleCount = 0;
            ArenaSeats.Clear();
            ArenaCrowd.Clear();
            Root = new GameObject("Bannerlord tournament arena");
            Root.transform.SetParent(parent, false);
            // The root takes its parent's layer, or layer 0 when there is no parent.
            Root.layer = parent == null ? 0 : parent.gameObject.layer;
            try
            {
                // Materials must exist before any builder emits a mesh, so this comes first inside
                // the try.
                BuildMaterials(shader);
                _fieldShader = shader;
                UseSiegeLook();
                // Timber retint applies only to non-stone arenas and only for the builders that
                // run below.
                _timberRetint = !stone;
                BuildArenaGround();
                BuildArenaPodium();
                BuildArenaStands();
                BuildArenaFacade();
                // Gates sit at angles 0 and π, so gate 0 and gate 1 face each other across the
                // sand.
                for (int gate = 0; gate < 2; gate++)
                {
                    BuildArenaGate(gate * Mathf.PI);
                }

                // The two boxes sit at π/2 and 3π/2, a quarter turn from each gate.
                BuildArenaBox(1.5707964f, true);
                BuildArenaBox(4.712389f, false);
                BuildArenaSurroundings();
                // The palette is finished only after every builder has added its geometry.
                FinishPalette();
                return Root;
            }
            catch
            {
                Dispose();
                throw;
            }
            finally
            {
                _timberRetint = false;
            }
        }

        /// <summary>
        /// Shorthand for ArenaLayout.At: turns an angle, a depth and a height into a world point.
        /// </summary>
        private static Vector3 A(float angle, float depth, float y = 0f)
        {
            return ArenaLayout.At(angle, depth, y);
        }

        /// <summary>Whether an opening this wide at this spot keeps clear of both gates.</summary>
        private static bool ArchClear(float angle, float depth, float width)
        {
            // Finds the opening's two ends by stepping half its width each way along the wall's
            // horizontal tangent (up crossed with the outward direction), and then requires at
            // least 1 unit of gate clearance at both ends. A width of 3 checks points 1.5 to
            // either side of the centre.
            Vector3 centre = A(angle, depth, 0f);
            Vector3 half = Vector3.Cross(Vector3.up, ArenaLayout.Out(angle, depth)).normalized * width * 0.5f;
            return ArenaLayout.GateClearance(centre - half) >= 1f && ArenaLayout.GateClearance(centre + half) >= 1f;
        }

        private static void ArenaWall(Batch batch, SiegeMat mat, float a0, float a1, float depth, float y0, float y1, bool outward)
        {
            // Builds a vertical quad between two angles at one depth, from y0 to y1. Its normal
            // comes from the mid-angle and is flipped when outward is false.
            Vector3 normal = ArenaLayout.Out((a0 + a1) * 0.5f, depth) * (outward ? 1f : -1f);
            Face(batch, mat, normal, A(a0, depth, y0), A(a0, depth, y1), A(a1, depth, y1), A(a1, depth, y0));
        }

        private static void ArenaBand(Batch batch, SiegeMat mat, float a0, float a1, float d0, float d1, float y, bool up = true)
        {
            // Builds a flat quad between depths d0 and d1 at height y, facing up or down.
            Face(batch, mat, up ? Vector3.up : Vector3.down, A(a0, d0, y), A(a0, d1, y), A(a1, d1, y), A(a1, d0, y));
        }

        private static Quaternion Facing(float angle, float depth)
        {
            // Rotation that looks along the reverse of ArenaLayout.Out at that spot, used to turn
            // seats, spectators and boxes.
            return Quaternion.LookRotation(-ArenaLayout.Out(angle, depth));
        }

        private void BuildArenaGround()
        {
            // Point on an ellipse 30 wide and 40 long, scaled, used for the floor markings.
            Vector3 Oval(float angle, float scale, float y)
            {
                return V(Mathf.Sin(angle) * 30f * scale, y, Mathf.Cos(angle) * 40f * scale);
            }

            // Point on a circle of the given radius round the arena centre.
            Vector3 Radial(float angle, float radius, float y)
            {
                return V(Mathf.Sin(angle) * radius, y, Mathf.Cos(angle) * radius);
            }

            // One 640 by 640 box, 1 thick, centred at y -0.5, so its top is the ground plane at y
            // 0.
            GroundColliders.Add(BoxCollider("Arena ground", V(0f, -0.5f, 0f), V(640f, 1f, 640f), null));
            int sides = 96;
            var sand = new Batch();
            // The sand is cut into five rings at fifths of the field radius. Ring 0 is a fan from
            // the centre, passing three corners and a null fourth; the other rings are quads
            // between two fractions.
            float[] rings = new float[] { 0f, 0.2f, 0.4f, 0.6f, 0.8f, 1f };
            for (int ring = 0; ring + 1 < rings.Length; ring++)
            {
                for (int side = 0; side < sides; side++)
                {
                    float from = ArenaLayout.SideAngle(side);
                    float to = ArenaLayout.SideAngle(side + 1);
                    if (ring == 0)
                    {
                        Face(sand, SiegeMat.Sand, Vector3.up, FieldPoint(0f, 0f), FieldPoint(from, rings[1]), FieldPoint(to, rings[1]), null);
                    }
                    else
                    {
                        Face(sand, SiegeMat.Sand, Vector3.up, FieldPoint(from, rings[ring]), FieldPoint(from, rings[ring + 1]), FieldPoint(to, rings[ring + 1]), FieldPoint(to, rings[ring]));
                    }
                }
            }

            for (int side = 0; side < sides; side++)
            {
                float from = ArenaLayout.SideAngle(side);
                float to = ArenaLayout.SideAngle(side + 1);
                // Where either edge of a side falls in a gate, the sand runs on to 1.05 of the
                // radius so the floor reaches into the gate.
                if (ArenaLayout.InGate(from) || ArenaLayout.InGate(to))
                {
                    Face(sand, SiegeMat.Sand, Vector3.up, FieldRing(from, 1f), FieldRing(from, 1.05f), FieldRing(to, 1.05f), FieldRing(to, 1f));
                }
            }

            var markings = new Batch();
            for (int side = 0; side < sides; side++)
            {
                float from = ArenaLayout.SideAngle(side);
                float to = ArenaLayout.SideAngle(side + 1);
                // Two thin oval lines (0.3 to 0.325 and 0.355 to 0.365) plus a rim band from 0.93
                // out to 1, or to 1.05 at the gates, all raised a few centimetres.
                Face(markings, SiegeMat.Dirt, Vector3.up, Oval(from, 0.3f, 0.035f), Oval(from, 0.325f, 0.035f), Oval(to, 0.325f, 0.035f), Oval(to, 0.3f, 0.035f));
                Face(markings, SiegeMat.Dirt, Vector3.up, Oval(from, 0.355f, 0.035f), Oval(from, 0.365f, 0.035f), Oval(to, 0.365f, 0.035f), Oval(to, 0.355f, 0.035f));
                float rim = ArenaLayout.InGate(from) || ArenaLayout.InGate(to) ? 1.05f : 1f;
                Face(markings, SiegeMat.Dirt, Vector3.up, Oval(from, 0.93f, 0.03f), Oval(from, rim, 0.03f), Oval(to, rim, 0.03f), Oval(to, 0.93f, 0.03f));
            }

            // Sixteen triangles from the centre whose outer corners alternate between reach 7.5
            // and 2.8. Point 0 runs from angle 0 at 7.5 to π/8 at 2.8, and point 1 returns to 7.5
            // at π/4, so the long tips fall at every π/4 and make an eight-pointed star.
            for (int point = 0; point < 16; point++)
            {
                float from = point * Mathf.PI / 8f;
                float to = (point + 1) * Mathf.PI / 8f;
                float fromReach = point % 2 == 0 ? 7.5f : 2.8f;
                float toReach = point % 2 == 0 ? 2.8f : 7.5f;
                Face(markings, SiegeMat.Dirt, Vector3.up, Radial(0f, 0f, 0.035f), Radial(from, fromReach, 0.035f), Radial(to, toReach, 0.035f), null);
            }

            // A sand disc of radius 1.7, set slightly higher than the star, covers its centre.
            for (int point = 0; point < 16; point++)
            {
                Face(markings, SiegeMat.Sand, Vector3.up, Radial(0f, 0f, 0.045f), Radial(point * Mathf.PI / 8f, 1.7f, 0.045f), Radial((point + 1) * Mathf.PI / 8f, 1.7f, 0.045f), null);
            }

            foreach (float end in new float[] { -1f, 1f })
            {
                Face(markings, SiegeMat.Plaster, Vector3.up, V(-6f, 0.04f, end * 16f - 0.25f), V(-6f, 0.04f, end * 16f + 0.25f), V(6f, 0.04f, end * 16f + 0.25f), V(6f, 0.04f, end * 16f - 0.25f));
            }

            // Twelve dirt patches placed by Hash: they sit at 0.45 to 0.85 of the oval, are 1.2 to
            // 3.2 by 1 to 2.6 in size, and use seeds 610 to 621.
            for (int patch = 0; patch < 12; patch++)
            {
                float angle = Hash(patch, 601) * Mathf.PI * 2f;
                float reach = 0.45f + Hash(patch, 602) * 0.4f;
                Patch(markings, SiegeMat.Dirt, Oval(angle, reach, 0f), 1.2f + Hash(patch, 603) * 2f, 1f + Hash(patch, 604) * 1.6f, 610 + patch);
            }

            Emit("Arena sand", sand, Root.transform, false, false);
            Emit("Arena floor markings", markings, Root.transform, false, false);
            var country = new Batch();
            // The country begins 14 beyond the facade; a paved ring runs from 0.5 inside the
            // facade out to that edge, in light stone when there is snow.
            float outer = ArenaLayout.FacadeOuter + 14f;
            for (int side = 0; side < sides; side++)
            {
                float from = ArenaLayout.SideAngle(side);
                float to = ArenaLayout.SideAngle(side + 1);
                ArenaBand(country, _options.Snow ? SiegeMat.StoneLight : SiegeMat.Stone, from, to, ArenaLayout.FacadeOuter - 0.5f, outer, 0.015f, true);
                // Ground bands step out to 40, 110, 220 and 520 beyond the paved ring, with fewer,
                // wider bands further away.
                float[] bands = new float[] { outer, outer + 40f, outer + 110f, outer + 220f, outer + 520f };
                for (int band = 0; band + 1 < bands.Length; band++)
                {
                    ArenaBand(country, _ground, from, to, bands[band], bands[band + 1], 0f, true);
                }
            }

            foreach (float end in new float[] { -1f, 1f })
            {
                // One track leaves each end along z, starting just inside the paved edge and
                // swinging sideways by a few units. The tracks are 7 wide and use seed 619 for the
                // negative end and 621 for the positive end.
                Track(country, _options.Snow ? SiegeMat.Slush : SiegeMat.Dirt, new Vector3[] { V(0f, 0f, end * (40f + outer - 1f)), V(end * 3f, 0f, end * (40f + outer + 40f)), V(-end * 6f, 0f, end * (40f + outer + 120f)), V(end * 4f, 0f, end * (40f + outer + 220f)) }, 7f, 620 + (int)end);
            }

            // Fifty meadow patches (slush in snow) placed between 8 and 148 beyond the paved ring,
            // sized 6 to 15 by 5 to 13.
            for (int patch = 0; patch < 50; patch++)
            {
                float angle = Hash(patch, 631) * Mathf.PI * 2f;
                float distance = outer + 8f + Hash(patch, 632) * 140f;
                Patch(country, _options.Snow ? SiegeMat.Slush : SiegeMat.Meadow, A(angle, distance, -0.02f), 6f + Hash(patch, 633) * 9f, 5f + Hash(patch, 634) * 8f, 640 + patch);
            }

            // The sand and markings are emitted as plain meshes, while the country goes through
            // the painted-ground path.
            EmitPaintedGround("Town square and country", country, false);
        }

        /// <summary>
        /// The barrier round the sand and the podium walk on top of it, with its shields, banners and braziers;
        /// stone or timber by the arena's style.
        /// </summary>
        private void BuildArenaPodium()
        {
            var wall = new Batch();
            var details = new Batch();
            var banners = new Batch();
            float height = 4.2f;
            int sides = 96;
            for (int side = 0; side < sides; side++)
            {
                float from = ArenaLayout.SideAngle(side);
                float to = ArenaLayout.SideAngle(side + 1);
                float mid = (from + to) * 0.5f;
                Vector3 centre = A(mid, 0.55f, 3.25f);
                // The chord between the side's two angles is lengthened by 0.25 so neighbouring
                // collider boxes overlap; each box is 6.5 tall and centred at 3.25, so it spans y
                // 0 to 6.5.
                float length = Vector3.Distance(A(from, 0.55f, 0f), A(to, 0.55f, 0f)) + 0.25f;
                // The collider is added before the gate check below, so gate sides also get a
                // barrier collider even though no wall mesh is drawn there.
                RotatedBoxCollider("Arena barrier " + side.ToString(), centre, V(length, 6.5f, 1.1f), Facing(mid, 0f), null);
                if (ArenaLayout.InGate(mid))
                {
                    continue;
                }

                if (Stone)
                {
                    // Stone barrier from bottom to top: accent plinth to 0.7, trim body to 3.85, a
                    // wall band 0.3 further in up to the walk at 4.2, the walk surface from depth
                    // -0.3 to 2.2, a two-faced parapet to 5.25 and a cap band on it.
                    ArenaWall(wall, _accentMat, from, to, 0f, 0f, 0.7f, false);
                    ArenaWall(wall, _trimMat, from, to, 0f, 0.7f, height - 0.35f, false);
                    ArenaWall(wall, _wallMat, from, to, -0.3f, height - 0.35f, height, false);
                    ArenaBand(wall, _wallMat, from, to, -0.3f, 0f, height - 0.35f, false);
                    ArenaBand(wall, _seatMat, from, to, -0.3f, 2.2f, height, true);
                    ArenaWall(wall, _wallMat, from, to, -0.05f, height, height + 1.05f, false);
                    ArenaWall(wall, _wallMat, from, to, 0.3f, height, height + 1.05f, true);
                    ArenaBand(wall, _trimMat, from, to, -0.12f, 0.38f, height + 1.05f, true);
                }
                else
                {
                    // Each side has its own seed, so its boards vary but stay the same between
                    // builds.
                    int seed = 7000 + side * 7;
                    // Odd sides are raised 6 mm, so the ends of neighbouring timbers, which
                    // stretch 0.02 past each side, do not sit at the same height.
                    float lift = side % 2 * 0.006f;
                    ArenaChord(from, to, 0.035f, false, out Vector3 start, out Vector3 end, out Vector3 along, out Vector3 normal);
                    TabsTimber(wall, Pal(FrameToneDark), start - along * 0.02f + Vector3.up * (0.345f + lift), end + along * 0.02f + Vector3.up * (0.345f + lift), 0.79f, 0.17f, normal, 0.03f);
                    ArenaBoards(wall, from, to, 0f, 0.7f, height - 0.33f, false, 0.12f, seed);
                    // Box sides get only the base beam and boards; the rail, walk deck and parapet
                    // are left to the box builder.
                    if (!ArenaLayout.InBox(mid))
                    {
                        ArenaChord(from, to, -0.1f, false, out Vector3 railStart, out Vector3 railEnd, out Vector3 railAlong, out Vector3 railNormal);
                        TabsTimber(wall, Pal(FrameTone), railStart - railAlong * 0.02f + Vector3.up * (height - 0.175f + lift), railEnd + railAlong * 0.02f + Vector3.up * (height - 0.175f + lift), 0.35f, 0.4f, railNormal, 0.04f);
                        ArenaDeck(wall, from, to, 0.1f, 2.2f, height, seed + 1);
                        ArenaBoards(wall, from, to, -0.05f, height, height + 1.05f, false, 0.35f, seed + 2);
                        ArenaChord(from, to, 0.125f, false, out railStart, out railEnd, out railAlong, out railNormal);
                        TabsTimber(wall, Pal(FrameTone), railStart - railAlong * 0.02f + Vector3.up * (height + 1.1f + lift), railEnd + railAlong * 0.02f + Vector3.up * (height + 1.1f + lift), 0.5f, 0.1f, Vector3.up, 0.03f);
                    }
                }

                // On every fourth side (24 of the 96) a pilaster and cap go at the side's start
                // angle, and a shield hangs there unless it is inside a box. Shields alternate
                // between painted and plain.
                if (side % 4 == 0)
                {
                    ArenaBox(details, _wallMat, A(from, -0.18f, (height - 0.35f) * 0.5f), V(0.75f, height - 0.35f, 0.4f), Facing(from, 0f));
                    ArenaBox(details, _trimMat, A(from, -0.24f, height + 1.25f), V(0.55f, 0.4f, 0.55f), Facing(from, 0f));
                    if (!ArenaLayout.InBox(from))
                    {
                        WallShield(banners, A(from, -0.42f, 2.45f), -ArenaLayout.Out(from, 0f), side / 4 % 2 == 0);
                    }
                }

                // Midway between pilasters, outside the boxes, each side gets a banner on the
                // barrier and a brazier on the parapet: an iron post, a flared iron bowl and a
                // gold flame cone.
                if (side % 4 == 2 && !ArenaLayout.InBox(mid))
                {
                    Banner(banners, A(mid, -0.36f, height - 0.45f), 1.5f, 2.7f, -ArenaLayout.Out(mid, 0f));
                    Vector3 post = A(mid, 0.12f, height + 1.05f);
                    Frustum(details, SiegeMat.Iron, post, 0.12f, 0.12f, 0.5f, 6, false, false, 0f);
                    Frustum(details, SiegeMat.Iron, post + V(0f, 0.5f, 0f), 0.18f, 0.42f, 0.32f, 8, false, true, 0f);
                    Frustum(details, SiegeMat.Gold, post + V(0f, 0.78f, 0f), 0.34f, 0f, 0.7f, 7, false, false, 0f);
                }
            }

            Emit("Arena podium", wall, Root.transform, true, false);
            Emit("Arena podium details", details, Root.transform, true, false);
            Emit("Arena podium banners", banners, Root.transform, true, true);
        }

        /// <summary>A round shield hung on the barrier over two crossed spears.</summary>
        private static void WallShield(Batch batch, Vector3 centre, Vector3 facing, bool painted)
        {
            Vector3 forward = facing.normalized;
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
            foreach (float sign in new float[] { -1f, 1f })
            {
                // Each spear runs from a butt 1.2 down and 1.2 to one side up to a head 1.2 up on
                // the other side, set 0.06 behind the shield, so the two spears cross behind it.
                Vector3 butt = centre - forward * 0.06f + right * sign * 1.2f + Vector3.down * 1.2f;
                Vector3 head = centre - forward * 0.06f - right * sign * 1.2f + Vector3.up * 1.2f;
                Beam(batch, SiegeMat.Timber, butt, head, 0.07f, 0.07f);
                // The iron spearhead continues 0.45 beyond the head along the spear's own
                // direction.
                Beam(batch, SiegeMat.Iron, head, head + (head - butt).normalized * 0.45f, 0.13f, 0.03f);
            }

            // Painted shields use the heraldry material and plain ones use timber; both get an
            // iron rim and a gold boss.
            Disc(batch, painted ? SiegeMat.Heraldry : SiegeMat.Timber, SiegeMat.Iron, centre, forward, 0.62f, 12);
            RotatedBox(batch, SiegeMat.Gold, centre + forward * 0.07f, V(0.2f, 0.2f, 0.1f), Quaternion.LookRotation(forward));
        }

        private static void Disc(Batch batch, SiegeMat face, SiegeMat rim, Vector3 centre, Vector3 normal, float radius, int sides = 12)
        {
            // The disc lies in the plane spanned by a horizontal vector across the normal and
            // world up, so a horizontal normal gives an upright disc.
            Vector3 across = Vector3.Cross(Vector3.up, normal).normalized;
            for (int side = 0; side < sides; side++)
            {
                float from = side * Mathf.PI * 2f / sides;
                float to = (side + 1) * Mathf.PI * 2f / sides;
                Vector3 fromDir = across * Mathf.Cos(from) + Vector3.up * Mathf.Sin(from);
                Vector3 toDir = across * Mathf.Cos(to) + Vector3.up * Mathf.Sin(to);
                // The fan's centre is pushed 0.03 along the normal, so the face is a shallow cone
                // rather than flat.
                Face(batch, face, normal, centre + normal * 0.03f, centre + fromDir * radius, centre + toDir * radius, null);
                // The rim is a ring 0.08 wider than the face, pulled 0.02 back along the normal.
                Face(batch, rim, normal, centre + fromDir * radius, centre + fromDir * (radius + 0.08f) - normal * 0.02f, centre + toDir * (radius + 0.08f) - normal * 0.02f, centre + toDir * radius);
            }
        }

        /// <summary>
        /// The tiers of seats round the podium, the gallery wall behind them, and a spectator in roughly half
        /// the seats; every seat is recorded in <see cref="ArenaSeats"/>.
        /// </summary>
        private void BuildArenaStands()
        {
            var stands = new Batch();
            var crowd = new Batch();
            var gallery = new Batch();
            int sides = 96;
            for (int side = 0; side < sides; side++)
            {
                float from = ArenaLayout.SideAngle(side);
                float to = ArenaLayout.SideAngle(side + 1);
                float mid = (from + to) * 0.5f;
                if (ArenaLayout.InGate(mid))
                {
                    continue;
                }

                bool box = ArenaLayout.InBox(mid);
                // Every eighth side, offset by four, is an aisle: its rows get flat bands and no
                // seats or spectators.
                bool aisle = side % 8 == 4;
                // top holds the height of the previous row's seat and starts at the podium walk
                // height of 4.2, so each riser climbs from the row below.
                float top = 4.2f;
                for (int row = 0; row < 16; row++)
                {
                    float depth = ArenaLayout.RowD(row);
                    float rowTop = ArenaLayout.RowTop(row);
                    int seed = 7300 + side * 31 + row;
                    // Row 8 begins the upper tier: a landing is filled in from just past row 7's
                    // seat (RowD(7) + 0.85) to row 8's depth, at the height of the row below.
                    if (row == 8)
                    {
                        float landing = ArenaLayout.RowD(row - 1) + 0.85f;
                        if (Stone)
                        {
                            ArenaBand(stands, _seatMat, from, to, landing, depth, top, true);
                        }
                        else
                        {
                            ArenaDeck(stands, from, to, landing, depth, top, seed + 900);
                        }
                    }

                    // Box sides leave out rows 0 to 7, where the box stands, and begin seating at
                    // row 8.
                    if (box && row < 8)
                    {
                        continue;
                    }

                    if (!Stone && row == 8)
                    {
                        ArenaBoards(stands, from, to, depth, top, rowTop - 0.05f, false, 0.12f, seed + 950);
                    }
                    else
                    {
                        ArenaWall(stands, row == 8 ? _wallMat : _riserMat, from, to, depth, top, rowTop, false);
                    }

                    if (!Stone && !aisle)
                    {
                        ArenaDeck(stands, from, to, depth, depth + 0.85f, rowTop, seed);
                    }
                    else
                    {
                        ArenaBand(stands, aisle ? _riserMat : _seatMat, from, to, depth, depth + 0.85f, rowTop, true);
                    }

                    top = rowTop;
                    if (aisle)
                    {
                        continue;
                    }

                    float width = Vector3.Distance(A(from, depth + 0.4f, 0f), A(to, depth + 0.4f, 0f));
                    // Seats are spaced about 0.62 apart, with at least one per row segment. A
                    // width of 2.0 gives 3 seats, at 1/6, 1/2 and 5/6 of the way between the two
                    // angles.
                    int seats = Mathf.Max(1, Mathf.FloorToInt(width / 0.62f));
                    for (int seat = 0; seat < seats; seat++)
                    {
                        int seatSeed = side * 977 + row * 131 + seat;
                        float angle = Mathf.Lerp(from, to, (seat + 0.5f) / seats);
                        if (!ArenaLayout.SeatClear(angle, depth))
                        {
                            continue;
                        }

                        // Spot is 0.42 behind the row edge on the seat top, and Below is the
                        // height of the row underneath (4.2 for row 0). Row 8 on box sides is
                        // recorded but marked not sittable.
                        ArenaSeats.Add(new ArenaSeat
                        {
                            Spot = A(angle, depth + 0.42f, rowTop),
                            Edge = A(angle, depth, rowTop),
                            Facing = Facing(angle, depth),
                            Row = row,
                            Seed = seatSeed,
                            Below = row == 0 ? 4.2f : ArenaLayout.RowTop(row - 1),
                            CanSit = !box || row != 8
                        });
                        // About 46% of seats get a spectator, and Hash of the seat seed decides
                        // which ones. The spectator stands when a second Hash value is under 0.18.
                        if (Hash(seatSeed, 701) <= 0.46f)
                        {
                            Spectator(crowd, A(angle, depth + 0.42f, rowTop), Facing(angle, depth), Hash(seatSeed, 702) < 0.18f, seatSeed);
                        }
                    }
                }

                // The gallery wall rises from the top row to 19 in stone or 21.6 in timber.
                float back = ArenaLayout.CaveaOuter;
                if (Stone)
                {
                    ArenaWall(stands, _wallMat, from, to, back, top, 19f, false);
                }
                else
                {
                    ArenaBoards(stands, from, to, back, top, 21.6f, false, 0.14f, 7900 + side * 3);
                }

                float span = Vector3.Distance(A(from, back, 0f), A(to, back, 0f));
                // The arch is 58% of the back span wide and 80% of the wall height above the top
                // row plus 0.35 tall. It is drawn only where it keeps clear of both gates.
                if (ArchClear(mid, back - 0.03f, span * 0.58f))
                {
                    ArchOpening(gallery, A(mid, back - 0.03f, top + 0.35f), Quaternion.LookRotation(-ArenaLayout.Out(mid, back)), span * 0.58f, (19f - top - 0.35f) * 0.8f, SiegeMat.Shadow);
                }

                // A pier at each side's start angle divides the gallery wall into bays.
                if (Stone)
                {
                    RotatedBox(stands, _trimMat, A(from, back - 0.12f, (top + 19f) * 0.5f), V(0.5f, 19f - top, 0.24f), Quaternion.LookRotation(-ArenaLayout.Out(from, back)));
                }
                else
                {
                    TabsTimber(stands, Pal(FrameTone), A(from, back - 0.12f, top), A(from, back - 0.12f, 21.58f), 0.5f, 0.24f, -ArenaLayout.Out(from, back), 0.05f);
                }
            }

            Emit("Arena stands", stands, Root.transform, true, false);
            Emit("Arena gallery", gallery, Root.transform, false, false);
            // The crowd is emitted as a single mesh and also kept in ArenaCrowd.
            ArenaCrowd.Add(Emit("Arena crowd", crowd, Root.transform, false, false));
        }

        /// <summary>One blocky spectator, seated or standing with both arms raised.</summary>
        private static void Spectator(Batch batch, Vector3 seat, Quaternion facing, bool standing, int seed)
        {
            // Size varies from 0.9 to 1.1, and the facing is turned by up to 8 degrees either way.
            float scale = 0.9f + 0.2f * Hash(seed, 703);
            float turn = (Hash(seed, 704) - 0.5f) * 16f;
            Quaternion rotation = facing * Quaternion.Euler(0f, turn, 0f);
            // Body height is 0.82 standing or 0.56 seated, before scaling; the torso is moved 0.05
            // back from the seat along the facing.
            float body = (standing ? 0.82f : 0.56f) * scale;
            Vector3 torso = seat + V(0f, body * 0.5f, 0f) - rotation * V(0f, 0f, 0.05f);
            RotatedBox(batch, SiegeMat.Crowd, torso, V(0.44f * scale, body, 0.3f * scale), rotation);
            RotatedBox(batch, SiegeMat.Skin, seat + V(0f, body + 0.15f * scale, 0f), V(0.25f * scale, 0.27f * scale, 0.25f * scale), rotation);
            // About 30% of spectators get a flat hide cap on the head.
            if (Hash(seed, 705) < 0.3f)
            {
                RotatedBox(batch, SiegeMat.Hide, seat + V(0f, body + 0.32f * scale, 0f), V(0.3f * scale, 0.07f, 0.3f * scale), rotation);
            }

            if (standing)
            {
                // Standing spectators raise both arms, one at each shoulder, each tilted 18
                // degrees outward.
                foreach (float sign in new float[] { -1f, 1f })
                {
                    RotatedBox(batch, SiegeMat.Crowd, seat + V(0f, body + 0.2f * scale, 0f) + rotation * V(sign * 0.27f * scale, 0f, 0f), V(0.1f * scale, 0.5f * scale, 0.1f * scale), rotation * Quaternion.Euler(0f, 0f, -sign * 18f));
                }
            }
        }
    }
}
