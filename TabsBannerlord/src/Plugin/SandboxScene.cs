using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.SiegePresentation;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// A hand-built scene for the battle-map assets, loaded into a real TABS placement match,
    /// so it can be seen in-game whether units actually fit where the pieces are.
    ///
    /// A sandbox replaces the running match. The camera is framed on the scene and its
    /// defaults are set so the next match starts from the same view.
    /// </summary>
    internal sealed class SandboxScene : IDisposable
    {
        public bool Finished => _stage == Stage.Done || _stage == Stage.Failed;
        public bool Active => _stage == Stage.Active;
        public string Status { get; private set; } = "";

        /// <summary>True for the maps whose line of sight counts: field, town, castle, keep,
        /// and a siege that measured its paths.</summary>
        internal bool SightMatters =>
            Options.Kind == SandboxMapKind.Field
            || Options.Kind == SandboxMapKind.Town || Options.Kind == SandboxMapKind.Castle || Options.Kind == SandboxMapKind.Keep
            || (Options.Kind == SandboxMapKind.Siege && _siegeSight != null);

        /// <summary>What the siege scene measured when it was built - the source the line of
        /// sight's paths come from.</summary>
        internal static ISightPaths SightPaths => Current?._siegeSight;

        /// <summary>The parent the scene's gameobjects answer to, but only while the scene
        /// is active, its line of sight counts and the battle runs. Cached per frame.</summary>
        internal static Transform SightRoot
        {
            get
            {
                // Cached per frame because it is asked many times a frame. The static frame starts
                // at -1, so the first call always computes.
                int frame = Time.frameCount;
                if (frame == _sightFrame)
                {
                    return _sightRoot;
                }
                _sightFrame = frame;
                SandboxScene scene = Current;
                _sightRoot = scene != null && scene._root != null && scene.SightMatters && TabsAdapter.InBattle ? scene._root.transform : null;
                return _sightRoot;
            }
        }

        private enum Stage { Loading, Settling, Active, Failed, Done }

        /// <summary>
        /// Built 60 m above the map origin, clear of the map's own pieces. Every scene position is
        /// an offset from here.
        /// </summary>
        private static readonly Vector3 Origin = new Vector3(0f, 60f, 0f);

        private readonly BannerlordPlugin _p;
        public readonly SandboxMapOptions Options;

        private Stage _stage = Stage.Loading;
        private float _deadline;
        private float _settleUntil;
        private int _sceneHandle;
        private GameObject _root;
        private SiegeBattleGeometry _geometry;
        private SiegeSceneSettings _settings;
        private BattleHorizon _horizon;
        private BattleLighting _lighting;
        private SiegeNavigation _siegeNav;
        private ArenaNavigation _arenaNav;
        private SiegeEngines _engines;
        private global::TabsBannerlord.Core.Battle.SiegeAssault _assault;
        /// <summary>
        /// Instance IDs of the units the engines are moving up a route. These units are not offered
        /// a new climb.
        /// </summary>
        private readonly HashSet<int> _climbing = new HashSet<int>();
        private readonly List<Unit> _attackers = new List<Unit>();
        private readonly List<Unit> _defenders = new List<Unit>();
        private SandboxDriver _driver;
        private float _nextScan;
        private float _nextClimb;
        private bool _battleSeen;
        private readonly HashSet<Collider> _ground = new HashSet<Collider>();
        private readonly Collider[] _overlap = new Collider[32];
        private float _offSince = -1f;

        /// <summary>The placement view's angle TABS keeps for the placement camera; the framed
        /// angle is written back into it whenever it changes.</summary>
        private static readonly FieldInfo PlacementRotationField =
            AccessTools.Field(typeof(SandboxPlacementCamera), "m_freelookStartRotation");

        private static readonly FieldInfo PlacementStartField =
            AccessTools.Field(typeof(SandboxPlacementCamera), "cameraPlacementStartPosition");

        private static readonly FieldInfo CollisionLastPosition =
            AccessTools.Field(typeof(CameraMovementCollision), "lastPos");
        private Quaternion _viewRotation;
        private Vector3 _viewPosition;
        private bool _framed;

        /// <summary>What the siege scene measured when it was built. Only the siege has these
        /// paths.</summary>
        private SiegeSightPaths _siegeSight;

        private static int _sightFrame = -1;
        private static Transform _sightRoot;
        private int _cameraNotes;
        private GameObject _denyMarker;
        private Material _denyMaterial;
        private int _denyFrame = -10;
        private float _holdUntil;
        private bool _held;
        private Vector3 _lastCameraPosition;
        private int _jumpNotes;

        private bool _probeHit;
        private RaycastHit _probe;
        private Ray _probeRay;
        private int _probeFrame = -1;
        private static readonly FieldInfo SequencerField =
            AccessTools.Field(typeof(UnitPlacementBrush), "m_sequencer");
        private static MethodInfo _cameraRay;

        private int _diagnostics;
        private float _nextDiagnostic;
        private string _lastVerdict = "";
        private readonly RaycastHit[] _rayHits = new RaycastHit[32];

        private string _cameraState = "";

        private SandboxScene(BannerlordPlugin plugin, SandboxMapOptions options)
        {
            _p = plugin;
            Options = options;
        }

        // ----------------------------------------------------------------- launching

        /// <summary>
        /// Starts the load. Nothing is built yet: TABS has to put the match up first.
        /// </summary>
        public static SandboxScene Launch(BannerlordPlugin plugin, SandboxMapOptions options, out string error)
        {
            error = "";
            if (!TabsAdapter.DatabaseReady)
            {
                error = "TABS is still loading its units.";
                return null;
            }
            if (TABSSceneManager.IsLoading || !TABSSceneManager.IsInMainMenuScene())
            {
                error = "Wait for TABS to finish loading.";
                return null;
            }

            // Always a map TABS already carries - every sandbox is built over one.
            string mapId = options.Kind == SandboxMapKind.Field ? "map.bannerlord_field_v1" : "map.bannerlord_siege_v1";
            var battleMap = plugin.Content?.BattleMaps.Get(mapId);
            MapAsset map = battleMap == null ? null : TabsAdapter.FindMap(battleMap.TabsMapMatch);
            if (map == null)
            {
                error = "The battle map these scenes are built on isn't installed.";
                return null;
            }

            var scene = new SandboxScene(plugin, options);
            try
            {
                // Only a sandbox mode already in play has its time service unpaused before the
                // load.
                if (TabsAdapter.Mode is SandboxGameMode)
                {
                    TabsAdapter.Mode.TimeService.UnPause();
                }
                CampaignPlayerDataHolder.StartedPlayingSandbox();
                ServiceLocator.GetService<GameModeService>().SetGameMode<SandboxGameMode>();

                TABSSceneManager.LoadMap(map, true);
            }
            catch (Exception e)
            {
                error = "TABS couldn't load the map: " + e.Message;
                return null;
            }

            // Unscaled time, so a paused match doesn't stop the 90-second clock.
            scene._deadline = Time.unscaledTime + 90f;
            scene.Status = "Loading " + options.Label + "…";
            plugin.Log.LogInfo("[sandbox] loading " + options.Label + " on " + map.MapName + ".");
            return scene;
        }

        public void Update()
        {
            switch (_stage)
            {
                case Stage.Loading:
                    if (Time.unscaledTime > _deadline)
                    {
                        Fail("the map took too long to load");
                        return;
                    }
                    if (TABSSceneManager.IsLoading || !TABSSceneManager.IsInGameScene() || !TabsAdapter.InPlacement)
                    {
                        return;
                    }
                    // Wait until the brush has finished its own placement routine and the
                    // camera has stopped moving.
                    var built = TabsAdapter.Mode?.Brush;
                    if (built == null || built.IsRunningPlacementRoutine) return;
                    var framingCamera = TabsAdapter.Mode.PlacementCamera;
                    if (framingCamera != null && (framingCamera.IsReturning || framingCamera.IsResettingRotation))
                    {
                        return;
                    }
                    _stage = Stage.Settling;
                    // A half-second grace after the brush and camera go idle, measured in unscaled
                    // time so a paused or slowed match still counts down.
                    _settleUntil = Time.unscaledTime + 0.5f;   // let the match settle before building on it
                    break;

                case Stage.Settling:
                    if (Time.unscaledTime < _settleUntil)
                    {
                        return;
                    }
                    // A camera still moving is waited for, but only until the deadline, so a camera
                    // that never settles doesn't hang the build.
                    var arrow = TabsAdapter.Mode?.PlacementCamera;
                    // This uses the same 90-second deadline set at launch, so the load and the
                    // settling share one budget. Past it, the build goes ahead with the camera
                    // still moving.
                    if (arrow != null && (arrow.IsReturning || arrow.IsResettingRotation) && Time.unscaledTime < _deadline)
                    {
                        return;
                    }
                    try { Build(); _stage = Stage.Active; Status = ""; }
                    catch (Exception e) { _p.Log.LogError("[sandbox] building " + Options.Label + " failed: " + e); Fail(e.Message); }
                    break;

                case Stage.Active:
                    // A new load or a different scene ends this one.
                    if (TABSSceneManager.IsLoading || SceneManager.GetActiveScene().handle != _sceneHandle)
                    {
                        Dispose();
                        return;
                    }
                    try { KeepPlacementView(); }
                    catch (Exception e) { _p.Log.LogWarning("[sandbox] camera: " + e.Message); _framed = false; }
                    try { _horizon?.Update(); }
                    catch (Exception e) { _p.Log.LogWarning("[sandbox] far country: " + e.Message); _horizon?.Dispose(); _horizon = null; }
                    if (_engines != null)
                    {
                        // A fault here must not escape into the host's update loop.
                        try { UpdateSiege(Time.deltaTime); }
                        catch (Exception e)
                        {
                            _p.Log.LogError("[sandbox] the working siege stopped: " + e);
                            // ReleaseSiege nulls _engines, so later frames skip UpdateSiege
                            // entirely while the rest of the scene stays up.
                            ReleaseSiege();
                        }
                    }
                    break;
            }
        }

        private void Fail(string why)
        {
            // Release runs before the stage changes, so a failed scene holds nothing. Finished is
            // true from here on.
            Status = "The " + SandboxMapOptions.Name(Options.Kind).ToLowerInvariant() + " couldn't be built: " + why + ".";
            _p.Notice = Status;
            _p.Log.LogWarning("[sandbox] " + Status);
            Release();
            _stage = Stage.Failed;
        }

        // ----------------------------------------------------------------- building

        /// <summary>
        /// Builds the showcase, in the air where nothing else is, and frames it.
        /// </summary>
        private void Build()
        {
            Scene inGame = SceneManager.GetActiveScene();
            _sceneHandle = inGame.handle;
            TabsAdapter.ClearField();

            var o = Options;
            SiegeStyle style = o.Timber ? SiegeStyle.TimberFort : SiegeStyle.StoneCastle;
            _root = new GameObject("Bannerlord sandbox: " + o.Label);
            _root.transform.position = Origin;

            // TABS places units on the layer "Ground", so the whole scene takes that layer.
            int groundLayer = LayerMask.NameToLayer("Ground");
            // NameToLayer gives -1 for a missing layer, and then the root keeps its default layer.
            if (groundLayer >= 0)
            {
                _root.layer = groundLayer;
            }

            _geometry = new SiegeBattleGeometry();
            BattleHorizon.Land horizonLand = o.Snow ? BattleHorizon.Land.Snow : BattleHorizon.Land.Grass;
            bool needsLighting = false;
            bool flaresNeedFire = false;
            var flareSpots = Enumerable.Empty<Vector3>();
            Vector3 pos;
            Vector3 look;
            switch (o.Kind)
            {
                case SandboxMapKind.Siege:
                {
                    var engines = new int[] { 2, 1, 1, 3 };
                    var so = new SiegeBuildOptions
                    {
                        Style = style,
                        Snow = o.Snow,
                        LeftBreach = o.LeftBreach,
                        RightBreach = o.RightBreach,
                        LeftTower = o.LeftTower,
                        RightTower = o.RightTower,
                        HasRam = o.Ram,
                        Artillery = o.Artillery ? engines : null,
                    };
                    _geometry.Build(_root.transform, (Shader)null, so);
                    string habitat = BattleMaps.Apply(_geometry, false, style, o.Snow);
                    if (habitat.Length > 0) _p.Log.LogInfo("[sandbox] " + habitat);
                    // The braziers the siege is lit by at night.
                    flareSpots = BattleSession.SiegeLampSpots().Select(p => Origin + p).ToList();
                    needsLighting = flaresNeedFire = true;
                    pos = Origin + new Vector3(0f, 52f, -96f);
                    look = Origin + new Vector3(0f, 6f, -4f);
                    break;
                }
                case SandboxMapKind.Arena:
                    _geometry.BuildArena(_root.transform, null,
                        new ArenaBuildOptions { Style = style, Snow = o.Snow });
                    {
                        string habitat = BattleMaps.Apply(_geometry, true, style, o.Snow);
                        if (habitat.Length > 0) _p.Log.LogInfo("[sandbox] " + habitat);
                    }
                    // The ring fills with spectators. Best effort.
                    try
                    {
                        ArenaCrowd.Create(_root, _geometry, _p.Content,
                            o.Timber ? "viking" : "medieval", t => _p.Log.LogInfo(t));
                    }
                    catch (Exception e) { _p.Log.LogWarning("[sandbox] the arena crowd stays drawn: " + e.Message); }
                    pos = Origin + new Vector3(0f, 20f, -38f);
                    look = Origin + new Vector3(0f, 1f, 0f);
                    break;
                case SandboxMapKind.Keep:
                {
                    // A lone keep is a castle with its keep hall opened up.
                    _geometry.BuildTown(_root.transform, null, new TownBuildOptions
                    {
                        Castle = true,
                        Style = style,
                        Snow = o.Snow,
                        Seed = o.Seed,
                    });
                    // The exception reaches Update, which fails the build and releases what was
                    // made.
                    if (!_geometry.HasKeepHall)
                    {
                        throw new InvalidOperationException("this castle has no keep hall");
                    }
                    _geometry.SetKeepDoor(1f);
                    _geometry.SetKeepLightsEnabled(true);
                    // Inside the hall, just off its near wall and under the ceiling, looking in.
                    SiegeRect hall = _geometry.KeepHallRect;
                    // The keep was just built, and the ceiling raycast needs its colliders
                    // current.
                    Physics.SyncTransforms();
                    float ceiling = KeepCeiling(Origin + new Vector3(hall.CenterX, 1.5f, hall.CenterZ));
                    pos = Origin + new Vector3(hall.CenterX, Mathf.Max(2.5f, ceiling - 0.9f), hall.MinZ + 1f);
                    look = pos + Vector3.forward * 10f;
                    break;
                }
                case SandboxMapKind.Town:
                case SandboxMapKind.Castle:
                {
                    bool castle = o.Kind == SandboxMapKind.Castle;
                    _geometry.BuildTown(_root.transform, null, new TownBuildOptions
                    {
                        Castle = castle,
                        Style = style,
                        Snow = o.Snow,
                        Seed = o.Seed,
                    });
                    if (_geometry.HasKeepHall)
                    {
                        _geometry.SetKeepDoor(1f);
                    }
                    Vector3 arrival = Origin + TownLayout.Arrival(castle);
                    pos = arrival + new Vector3(0f, 14f, -16f);
                    look = arrival + new Vector3(0f, 2f, 14f);
                    break;
                }
                default:
                {
                    _geometry.BuildField(_root.transform, null, new FieldBuildOptions
                    {
                        Seed = o.Seed,
                        Ground = o.Ground,
                        Flavor = o.Flavor,
                        River = o.River,
                        Bridge = o.River,   // a river carries its fords
                        Village = o.Village,
                        Ruins = o.Ruins,
                        Hill = o.Hill,
                        HillSide = o.Seed % 2 == 0 ? -1 : 1,
                        Camp = o.Camp,
                        Style = style,
                    });
                    horizonLand = o.Ground == FieldGround.Snow ? BattleHorizon.Land.Snow
                                : o.Ground == FieldGround.Sand ? BattleHorizon.Land.Sand
                                : o.Ground == FieldGround.Swamp ? BattleHorizon.Land.Swamp
                                : o.Ground == FieldGround.Ash ? BattleHorizon.Land.Ash
                                : BattleHorizon.Land.Grass;
                    flareSpots = _geometry.FieldLampSpots().Select(p => Origin + p).ToList();
                    needsLighting = flaresNeedFire = true;
                    Vector3 zone = Origin + _geometry.FieldZoneCenter(true);
                    pos = zone + new Vector3(0f, 32f, -42f);
                    look = Origin + new Vector3(0f, zone.y - Origin.y, 0f);
                    break;
                }
            }

            int mapLayer = LayerMask.NameToLayer("Map");
            // The ground colliders move to the Map layer only when that layer exists and still
            // collides with layers 0 and 14. Otherwise they keep the Ground layer set on the root.
            if (mapLayer >= 0 && !Physics.GetIgnoreLayerCollision(0, mapLayer) && !Physics.GetIgnoreLayerCollision(14, mapLayer))
            {
                foreach (var collider in _geometry.GroundColliders)
                {
                    if (collider != null) collider.gameObject.layer = mapLayer;
                }
            }

            // The colliders have to be current before anything asks the physics engine about them.
            Physics.SyncTransforms();
            _ground.Clear();
            foreach (Collider c in _geometry.GroundColliders)
            {
                if (c != null) _ground.Add(c);
            }

            BuildNavigation(style);

            // Fog sits around the playable centre; the horizon takes it the rest of the way out.
            Vector3 fogCenter = o.Kind == SandboxMapKind.Keep && _geometry.HasKeepHall
                ? Origin + new Vector3(0f, 0f, _geometry.KeepHallRect.CenterZ)
                : Origin;
            _settings = SiegeSceneSettings.Create(fogCenter, _root.transform, false);

            // The far country around the map.
            if (needsLighting)
            {
                // A missing setting counts as on.
                if (_p.CfgFarCountry?.Value ?? true)
                {
                    try { _horizon = BattleHorizon.Create(Origin, _root.transform, horizonLand, o.Seed); }
                    catch (Exception e) { _p.Log.LogWarning("[sandbox] no far country: " + e.Message); }
                }
            }
            // Daylight follows the chosen hour, and the braziers light the ground around them.
            if (flaresNeedFire)
            {
                // Minutes since midnight. For example, hour 18 gives 1080 and the state "18:00"
                // followed by the phase.
                long at = o.Hour * 60L;
                string state = o.Hour.ToString("00") + ":00 " + DayNight.Phase(at).ToLowerInvariant();
                try
                {
                    _lighting = BattleLighting.Apply(o.Hour, (float)DayNight.Daylight(at),
                        flareSpots, _root.transform, state,
                        BattleLighting.Lift(o.Kind == SandboxMapKind.Siege ? 0.55f : 0f, _p.CfgNightVisibility?.Value ?? 0f));
                }
                catch (Exception e) { _p.Log.LogWarning("[sandbox] lighting: " + e.Message); }
            }

            // The keep's camera is already placed inside the hall, so only its angle is changed,
            // not its position.
            Frame(pos, look, true, o.Kind != SandboxMapKind.Keep);

            // The component lives on the root and goes when the root is destroyed.
            _root.AddComponent<SandboxCameraDriver>().Scene = this;
            _p.Log.LogInfo("[sandbox] built " + o.Label + ", " + _geometry.TriangleCount / 1000 + "k triangles.");
        }

        /// <summary>
        /// Notes the placement camera the first few times its state changes, so a sandbox log
        /// says when the angle changed, not only that a frame wrote it back.
        /// </summary>
        private void NoteCamera(SandboxPlacementCamera camera)
        {
            // At most 60 notes per scene, and only when the described state changes.
            if (camera == null || _cameraNotes >= 60) return;
            Vector3 euler = camera.transform.rotation.eulerAngles;
            string what = (TabsAdapter.InPlacement ? "placing" : TabsAdapter.InBattle ? "battle" : "other")
                + (SandboxPlacementCamera.InFreeLook ? ", free look" : "")
                + (camera.IsResettingRotation ? ", turning back" : "")
                + (camera.IsReturning ? ", returning" : "")
                + ", facing " + Mathf.Round(euler.x / 5f) * 5f + "/" + Mathf.Round(euler.y / 5f) * 5f;
            if (what == _cameraState) return;
            _cameraState = what;
            _cameraNotes++;
            Vector3 start = PlacementRotationField != null
                ? ((Quaternion)PlacementRotationField.GetValue(camera)).eulerAngles : Vector3.zero;
            _p.Log.LogInfo("[sandbox] camera: " + what + " at " + camera.transform.position.ToString("F0")
                + "; placement view " + Mathf.Round(start.x) + "/" + Mathf.Round(start.y)
                + " (framed " + Mathf.Round(_viewRotation.eulerAngles.x) + "/"
                + Mathf.Round(_viewRotation.eulerAngles.y) + ").");
        }

        /// <summary>
        /// Keeps the framed view during placement: puts the placement view's stored angle back
        /// when TABS changes it, and after a short while turns a camera left turned back to the
        /// framed angle. Free look and TABS's own turn-back are left alone.
        /// </summary>
        private void KeepPlacementView()
        {
            NoteCamera(TabsAdapter.Mode?.PlacementCamera);
            if (!_framed || !TabsAdapter.InPlacement)
            {
                _offSince = -1f;
                return;
            }
            var camera = TabsAdapter.Mode?.PlacementCamera;
            if (camera == null || SandboxPlacementCamera.InFreeLook || camera.IsResettingRotation)
            {
                // The player is looking around, or the camera is turning back - don't fight it.
                _offSince = -1f;
                return;
            }

            // The stored placement angle is only rewritten when it differs by more than a degree.
            if (PlacementRotationField != null
                && Quaternion.Angle((Quaternion)PlacementRotationField.GetValue(camera), _viewRotation) > 1f)
            {
                _p.Log.LogInfo("[sandbox] the placement view's angle was changed; putting it back.");
                PlacementRotationField.SetValue(camera, _viewRotation);
                PlacementStartField?.SetValue(camera, _viewPosition);
            }

            // Within half a degree counts as on the view, and the timer is reset.
            float off = Quaternion.Angle(camera.transform.rotation, _viewRotation);
            if (off <= 0.5f)
            {
                _offSince = -1f;
                return;
            }
            if (_offSince < 0f)
            {
                _offSince = Time.unscaledTime;
                return;
            }
            // Only after a while does the view put itself back.
            if (Time.unscaledTime - _offSince < 0.6f)
            {
                return;
            }
            // Logged only in the first tenth of a second after the wait, so once per drift rather
            // than every frame.
            if (off > 2f && Time.unscaledTime - _offSince < 0.7f)
            {
                _p.Log.LogInfo("[sandbox] the placement view was left turned; turning it back.");
            }
            // Turns at 4 times the remaining angle per second, never slower than 90. For example,
            // 40 degrees off turns at 160 degrees per second.
            camera.transform.rotation = Quaternion.RotateTowards(
                camera.transform.rotation, _viewRotation,
                Mathf.Max(90f, off * 4f) * Time.unscaledDeltaTime);
        }

        /// <summary>
        /// The height of the nearest of the scene's surfaces straight above a floor point, or a
        /// default storey above it when nothing is overhead.
        /// </summary>
        private float KeepCeiling(Vector3 floor)
        {
            float nearest = float.MaxValue;
            // A 30 m ray that skips triggers. Only colliders under the scene root count.
            int count = Physics.RaycastNonAlloc(new Ray(floor, Vector3.up), _rayHits, 30f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider c = _rayHits[i].collider;
                if (c != null && c.transform.IsChildOf(_root.transform) && _rayHits[i].distance < nearest)
                {
                    nearest = _rayHits[i].distance;
                }
            }
            // float.MaxValue marks "nothing overhead". That case, or a hit only on colliders
            // outside the scene, falls back to 4.5 m above the floor point.
            return nearest != float.MaxValue ? floor.y + nearest : floor.y + 4.5f;
        }

        private void Frame(Vector3 position, Vector3 look, bool tabsAngle, bool movePosition = true)
        {
            var camera = TabsAdapter.Mode?.PlacementCamera;
            if (camera == null) return;
            Vector3 tabsPos = camera.transform.position;
            Quaternion tabsRot = PlacementRotationField != null
                ? (Quaternion)PlacementRotationField.GetValue(camera)
                : camera.transform.rotation;
            // Euler x comes back in 0-360. A camera pitched 10 degrees up reads 350, and this
            // makes it -10 before the clamp.
            float tilt = tabsRot.eulerAngles.x;
            if (tilt > 180f) tilt -= 360f;

            Quaternion rot = Quaternion.LookRotation(look - position);
            if (tabsAngle)
            {
                // TABS's tilt at a yaw of our own: the angle the match always uses, aimed here.
                Vector3 flat = look - position;
                flat.y = 0f;
                // A look point almost straight above or below gives no usable heading, so the yaw
                // falls back to 0.
                float yaw = flat.sqrMagnitude > 0.01f ? Quaternion.LookRotation(flat).eulerAngles.y : 0f;
                // The tilt is held between 30 and 75 degrees whatever TABS had. For example, a
                // TABS tilt of -10 frames at 30.
                rot = Quaternion.Euler(Mathf.Clamp(tilt, 30f, 75f), yaw, 0f);
                if (movePosition)
                {
                    // Back out along the view so the look point stays in frame.
                    position = look - rot * Vector3.forward * (look - position).magnitude;
                }
            }
            Teleport(camera, position, rot);
            _viewRotation = rot;
            _viewPosition = position;
            _framed = true;

            // The placement camera's own defaults, so it comes back to this view.
            AccessTools.Field(typeof(SandboxPlacementCamera), "placementDefaultPos")?.SetValue(camera, position);
            AccessTools.Field(typeof(SandboxPlacementCamera), "cameraPlacementStartPosition")?.SetValue(camera, position);
            PlacementRotationField?.SetValue(camera, rot);

            // For a short while the camera is held on the framed view against anything still moving it.
            _holdUntil = Time.unscaledTime + 2.5f;
            _held = false;
            // Starting the jump check from the framed position keeps the framing teleport itself
            // from being logged as a jump.
            _lastCameraPosition = position;
            _p.Log.LogInfo("[sandbox] camera framed facing " + Mathf.Round(rot.eulerAngles.x) + "/"
                + Mathf.Round(rot.eulerAngles.y) + " at " + position.ToString("F0")
                + " (TABS's own angle " + Mathf.Round(tilt) + "/" + Mathf.Round(tabsRot.eulerAngles.y)
                + ", from " + tabsPos.ToString("F0")
                + (camera.GetComponent<CameraMovementCollision>() != null ? ", collision kept with it" : "") + ").");
        }

        /// <summary>
        /// Places the camera for real: its transform, the last position its collision component
        /// remembers, and its velocity, so nothing springs it back to where it was.
        /// </summary>
        private static void Teleport(SandboxPlacementCamera camera, Vector3 position, Quaternion rotation)
        {
            camera.transform.position = position;
            camera.transform.rotation = rotation;
            var collision = camera.GetComponent<CameraMovementCollision>();
            if (collision != null)
            {
                // The collision component remembers where the camera last was. Left stale, it
                // would pull the camera back there.
                CollisionLastPosition?.SetValue(collision, position);
            }
            var movement = camera.GetComponent<CameraMovement>();
            if (movement != null)
            {
                movement.Velocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Shows where a placement is refused: a red slab laid over the surface under the brush,
        /// sized to the unit being placed.
        /// </summary>
        internal void ShowDeny(Vector3 point, Vector3 normal)
        {
            if (_root == null) return;
            if (_denyMarker == null)
            {
                // Without this shader no marker is made and refusals go unshown.
                Shader shader = Shader.Find("Hidden/Internal-Colored");
                if (shader == null) return;
                _denyMaterial = new Material(shader)
                {
                    name = "Bannerlord refused placement",
                    hideFlags = HideFlags.HideAndDontSave,
                    renderQueue = 4000,
                };
                // Alpha-blended, double-sided, written to no depth and tested against none, with a
                // late render queue. The slab is drawn over whatever geometry stands in front of
                // it.
                _denyMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                _denyMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                _denyMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                _denyMaterial.SetInt("_ZWrite", 0);
                _denyMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                _denyMaterial.color = new Color(1f, 0.12f, 0.08f, 0.55f);
                _denyMarker = GameObject.CreatePrimitive(PrimitiveType.Cube);
                _denyMarker.name = "Bannerlord refused placement marker";
                // The marker is a child of the scene root. If it kept its collider, Probe would
                // hit it and Inside would refuse spots as "inside" the marker. DestroyImmediate
                // removes the collider this frame rather than at frame end.
                UnityEngine.Object.DestroyImmediate(_denyMarker.GetComponent<Collider>());
                _denyMarker.transform.SetParent(_root.transform, true);
                Renderer renderer = _denyMarker.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = _denyMaterial;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            float size = 1f;
            try
            {
                UnitBlueprint pending = TabsAdapter.Mode?.Brush?.UnitToSpawn;
                // The same clamp as the body check. Any failure reading the pending unit keeps
                // size 1.
                if (pending != null) size = Mathf.Clamp(pending.sizeMultiplier, 0.5f, 6f);
            }
            catch (Exception) { }
            if (normal.sqrMagnitude < 0.01f) normal = Vector3.up;
            _denyMarker.transform.position = point + normal.normalized * 0.06f;
            // Lay the flat slab along the surface the refusal is over.
            _denyMarker.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal.normalized);
            // For example, size 2 lays a 2.4 m square slab, 8 cm thick.
            _denyMarker.transform.localScale = new Vector3(1.2f * size, 0.08f, 1.2f * size);
            if (!_denyMarker.activeSelf) _denyMarker.SetActive(true);
            // UpdateDenyMarker hides the marker once a frame passes with no ShowDeny. _denyFrame
            // starts at -10 so a fresh marker isn't mistaken for current.
            _denyFrame = Time.frameCount;
        }

        private void UpdateDenyMarker()
        {
            // Hidden once no refusal has been shown for a frame, or outside placement.
            if (_denyMarker != null && _denyMarker.activeSelf
                && (Time.frameCount - _denyFrame > 1 || !TabsAdapter.InPlacement || SandboxPlacementCamera.InFreeLook))
            {
                _denyMarker.SetActive(false);
            }
        }

        /// <summary>
        /// Runs after the camera components have moved this frame: hides a stale refusal marker,
        /// logs sudden camera jumps, and holds the camera on the framed view at the start.
        /// </summary>
        internal void LateStep()
        {
            if (_stage != Stage.Active) return;
            UpdateDenyMarker();
            if (!_framed) return;
            var camera = TabsAdapter.Mode?.PlacementCamera;
            if (camera == null) return;
            Vector3 pos = camera.transform.position;
            bool freeLook = SandboxPlacementCamera.InFreeLook;

            // A move over 5 m (25 squared) between late updates is logged, at most 20 times. A
            // zero last position means nothing was recorded yet.
            if (!freeLook && _jumpNotes < 20 && _lastCameraPosition != Vector3.zero && (pos - _lastCameraPosition).sqrMagnitude > 25f)
            {
                _jumpNotes++;
                _p.Log.LogInfo("[sandbox] camera jumped from " + _lastCameraPosition.ToString("F0")
                    + " to " + pos.ToString("F0") + " (frame " + Time.frameCount
                    + (camera.IsReturning ? ", returning" : "") + (camera.IsResettingRotation ? ", turning back" : "")
                    + (TabsAdapter.InPlacement ? "" : ", not placing") + ").");
            }

            // For the first moments after framing, the camera is put back on the framed view.
            if (Time.unscaledTime < _holdUntil && !freeLook && TabsAdapter.InPlacement && (pos - _viewPosition).sqrMagnitude > 4f)
            {
                if (!_held)
                {
                    _held = true;
                    _p.Log.LogInfo("[sandbox] the camera was moved off the framed view at the start (to "
                        + pos.ToString("F0") + "); holding it there.");
                }
                Teleport(camera, _viewPosition, _viewRotation);
                // The next frame's jump check compares against where the camera was put, not where
                // it had drifted.
                pos = _viewPosition;
            }
            _lastCameraPosition = pos;
        }

        /// <summary>
        /// Only an active scene is current, so a loading, failed or closed one answers no sight or
        /// placement queries.
        /// </summary>
        internal static SandboxScene Current =>
            (BannerlordPlugin.Instance?.Sandbox is SandboxScene s && s.Active) ? s : null;

        /// <summary>
        /// Judges a placement spot and says why it is refused, or returns an empty string when it
        /// is allowed. On a siege the spot must be on the walkable ground and close to its surface;
        /// elsewhere a hit on the scene must be one of its ground colliders. In every case the
        /// body volume of the unit being placed must be clear of the scene's pieces.
        /// </summary>
        internal bool PlacementBlocked(GameObject hit, Vector3 point) =>
            PlacementVerdict(hit, point).Length > 0;

        internal string PlacementVerdict(GameObject hit, Vector3 point)
        {
            if (_root == null || _geometry == null || hit == null) return "";
            bool onScene = hit.transform.IsChildOf(_root.transform);
            // A unit or a rigidbody outside the scene says nothing about the ground, so only the
            // body volume is checked there.
            if (!onScene && OnSomethingMoving(hit))
            {
                return Inside(point);
            }
            if (_siegeNav != null)
            {
                if (!_siegeNav.IsWalkable(point, 0.5f))
                {
                    return "not on the siege's walkable ground";
                }
                // The brush point must sit within 0.75 m of the path surface height. This keeps
                // out points on a wall top or under a walkway.
                if (Math.Abs(_siegeNav.SurfaceHeight(point) - point.y) > 0.75f)
                {
                    return "above or below the walkable surface";
                }
            }
            else if (onScene)
            {
                // On the scene but not on one of its ground colliders.
                var c = hit.GetComponent<Collider>();
                if (c == null || !_ground.Contains(c))
                {
                    return "on '" + hit.name + "', not the ground";
                }
            }
            else
            {
                // A spot off the scene entirely (the map below) is left to TABS, with no body
                // check.
                return "";
            }

            return Inside(point);
        }

        /// <summary>
        /// True for a unit or anything with a rigidbody; those are judged by the body volume
        /// alone rather than by the ground.
        /// </summary>
        private static bool OnSomethingMoving(GameObject hit) =>
            hit.GetComponentInParent<Unit>() != null
            || (hit.GetComponent<Collider>() is Collider c && c.attachedRigidbody != null);

        /// <summary>
        /// The body volume a unit of the pending size would fill at this spot: a capsule from a
        /// little above the foot to head height. Any of the scene's pieces inside it, other than
        /// its ground, refuses the spot.
        /// </summary>
        private string Inside(Vector3 point)
        {
            float size = 1f;
            try
            {
                UnitBlueprint pending = TabsAdapter.Mode?.Brush?.UnitToSpawn;
                if (pending != null) size = Mathf.Clamp(pending.sizeMultiplier, 0.5f, 6f);
            }
            catch (Exception) { }
            // Body capsule from the pending unit's size. At size 1 the radius is 0.35 and the
            // height 1.7, so the capsule runs from 0.55 to 1.35 above the foot. At size 0.5 the
            // radius clamps to 0.25 and the height becomes 0.9. At size 6 the radius is 2.1 and
            // the height 10.2.
            float radius = Mathf.Clamp(0.35f * size, 0.25f, 2.2f);
            float height = Mathf.Max(1.7f * size, 2f * radius + 0.4f);
            // The capsule starts 0.2 m above the foot so the ground itself isn't caught.
            var from = point + Vector3.up * (radius + 0.2f);
            var to = point + Vector3.up * (height - radius);
            // Non-allocating: this runs from the brush every frame.
            int found = Physics.OverlapCapsuleNonAlloc(from, to, radius, _overlap,
                ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < found; i++)
            {
                Collider c = _overlap[i];
                // Ground colliders never refuse a spot. Colliders outside the scene are ignored
                // here too.
                if (c == null || _ground.Contains(c)) continue;
                if (c.transform.IsChildOf(_root.transform))
                {
                    return "inside '" + c.name + "'";
                }
            }
            return "";
        }

        /// <summary>
        /// The nearest of the scene's surfaces along the brush's ray, probed once per frame.
        /// </summary>
        private bool SceneSurface(out RaycastHit hit, out Ray ray)
        {
            // Both the brush's targeting and its verdict ask this, so the ray is cast once per
            // frame.
            if (_probeFrame != Time.frameCount)
            {
                _probeFrame = Time.frameCount;
                _probeHit = Probe(out _probe, out _probeRay);
            }
            hit = _probe;
            ray = _probeRay;
            return _probeHit;
        }

        private bool Probe(out RaycastHit best, out Ray ray)
        {
            best = default(RaycastHit);
            ray = default(Ray);
            if (_root == null) return false;

            UnitPlacementBrush brush = TabsAdapter.Mode?.Brush;
            if (brush == null) return false;

            // The same ray the brush uses, taken from its sequencer; the main camera's mouse ray
            // is the fallback.
            bool have = false;
            object seq = SequencerField?.GetValue(brush);
            if (seq != null)
            {
                // The method is looked up once from the first sequencer's type and kept for every
                // later scene.
                if (_cameraRay == null)
                {
                    _cameraRay = AccessTools.Method(seq.GetType(), "GetCameraRay");
                }
                // A missing method or a result that isn't a Ray falls back to the main camera's
                // mouse ray.
                if (_cameraRay != null && _cameraRay.Invoke(seq, null) is Ray r)
                {
                    ray = r;
                    have = true;
                }
            }
            if (!have)
            {
                Camera cam = Camera.main;
                if (cam == null) return false;
                ray = cam.ScreenPointToRay(Input.mousePosition);
            }

            // All hits along the ray, not just the first: something that isn't the scene's may
            // be closer to the camera than the structure being pointed at.
            int count = Physics.RaycastNonAlloc(ray, _rayHits, 3000f, ~0, QueryTriggerInteraction.Ignore);
            float bestDist = float.MaxValue;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit h = _rayHits[i];
                if (h.collider == null || h.distance >= bestDist
                    || !h.collider.transform.IsChildOf(_root.transform))
                    continue;
                // The nearest scene surface along the ray wins - the one the player actually sees.
                bestDist = h.distance;
                best = h;
                found = true;
            }
            return found;
        }

        internal void Target(ref GameObject go, ref Vector3 point, ref Vector3 normal)
        {
            if (!SceneSurface(out RaycastHit h, out Ray ray)) return;
            // How far along the brush's ray the brush's own point lies. The scene's surface
            // replaces the brush's target only when it is more than 5 cm nearer to the camera. For
            // example, with the brush's point 40 m along, a scene hit at 39.9 m replaces it and
            // one at 39.97 m does not.
            float along = Vector3.Dot(point - ray.origin, ray.direction);
            if (h.distance >= along - 0.05f) return;
            go = h.collider.gameObject;
            point = h.point;
            normal = h.normal;
        }

        /// <summary>
        /// Logs which surface is under the brush and what was made of the spot, a limited number
        /// of times and not repeating the same verdict too often.
        /// </summary>
        internal void NoteBrush(string what, GameObject hit, Vector3 point, string verdict)
        {
            // At most 60 lines. The same surface and verdict are repeated only after 1.5 seconds.
            if (_diagnostics >= 60) return;
            string key = what + "|" + (hit != null ? hit.name : "?") + "|" + verdict;
            if (key == _lastVerdict && Time.unscaledTime < _nextDiagnostic) return;
            _lastVerdict = key;
            _nextDiagnostic = Time.unscaledTime + 1.5f;
            _diagnostics++;
            string layer = hit != null ? LayerMask.LayerToName(hit.layer) + " (" + hit.layer + ")" : "?";
            _p.Log.LogInfo("[sandbox] brush " + what + ": hit '" + (hit != null ? hit.name : "?")
                + "' on layer " + layer
                + (hit != null && _root != null && hit.transform.IsChildOf(_root.transform) ? ", the scene's" : ", not the scene's")
                + " at " + point.ToString("F1") + " -> "
                + (verdict.Length == 0 ? "allowed" : "refused, " + verdict) + ".");
        }

        // ----------------------------------------------------------------- navigation

        /// <summary>
        /// The sandbox's paths: a siege gets its walkable navigation and sight paths, the field,
        /// town, castle and keep a mesh over their ground, the arena a plain disc. Best effort: a
        /// map that takes no paths simply gets none.
        /// </summary>
        private void BuildNavigation(SiegeStyle style)
        {
            SandboxMapOptions o = Options;
            try
            {
                switch (o.Kind)
                {
                    case SandboxMapKind.Siege:
                        _siegeNav = SiegeNavigation.Create(Origin, new SiegeNavLayout
                        {
                            LeftBreach = o.LeftBreach,
                            RightBreach = o.RightBreach,
                            LeftTower = _geometry.HasTower(-1),
                            RightTower = _geometry.HasTower(1),
                            Style = style,
                        });
                        _p.Log.LogInfo("[sandbox] " + _siegeNav.Report);
                        _siegeSight = new SiegeSightPaths(_siegeNav, Origin.y);
                        // The working siege starts only after its paths were built. A failure in
                        // SiegeNavigation.Create leaves the siege without one.
                        if (o.WorkingSiege) StartSiege();
                        break;
                    case SandboxMapKind.Field:
                        _arenaNav = ArenaNavigation.Create(Origin, margin => _geometry.FieldNavMesh(margin, out _), "Field");
                        break;
                    case SandboxMapKind.Arena:
                        _arenaNav = ArenaNavigation.Create(Origin, 30f, 40f);
                        break;
                    case SandboxMapKind.Keep:
                    case SandboxMapKind.Town:
                    case SandboxMapKind.Castle:
                        try
                        {
                            SiegeBattleGeometry town = _geometry;
                            _arenaNav = ArenaNavigation.Create(Origin, margin => town.TownNavMesh(margin, out _),
                                o.Kind == SandboxMapKind.Town ? "Town streets"
                                    : o.Kind == SandboxMapKind.Castle ? "Castle courtyard" : "Keep hall");
                        }
                        catch (Exception e)
                        {
                            // A town mesh couldn't be built: fall back to a plain disc.
                            _p.Log.LogWarning("[sandbox] plain paths only: " + e.Message);
                            // The fallback disc stays 3 m inside the district's edge.
                            float district = TownLayout.Radius(o.Kind != SandboxMapKind.Town) - 3f;
                            _arenaNav = ArenaNavigation.Create(Origin, district, district);
                        }
                        break;
                }
                if (_arenaNav != null) _p.Log.LogInfo("[sandbox] " + _arenaNav.Report);
            }
            catch (Exception e)
            {
                _p.Log.LogWarning("[sandbox] no path help on this map: " + e.Message);
            }
        }

        // --------------------------------------------------------------- the siege

        /// <summary>
        /// The whole assault, running against this scene's own navigation: the gate, the
        /// battering ram, the siege towers and the ladders. The physics side of the engines
        /// runs in <see cref="FixedStep"/>.
        /// </summary>
        private void StartSiege()
        {
            _engines = new SiegeEngines(_geometry);
            // The engines report ladders raised and towers docked, so the paths open those routes
            // as they happen.
            _engines.LadderChanged += (index, raised) => _siegeNav?.SetLadderRaised(index, raised);
            _engines.TowerDocked += side => _siegeNav?.SetTowerDocked(side, true);
            _engines.StartInPlace();
            _assault = new global::TabsBannerlord.Core.Battle.SiegeAssault(Options.Ram ? 1 : 0);
            _climbing.Clear();
            // Every queue starts empty. A shown value of -1 forces the first update to set each
            // route's cost.
            for (int i = 0; i < _queue.Length; i++)
            {
                _queue[i] = 0f;
                _queueShown[i] = -1;
            }
            // The driver is added once and reused when the siege restarts.
            if (_driver == null)
            {
                _driver = _root.AddComponent<SandboxDriver>();
                _driver.Scene = this;
            }
        }

        /// <summary>
        /// Standing the siege down: the driver stops calling in and the climbs stop. The geometry
        /// is left where it is.
        /// </summary>
        private void ReleaseSiege()
        {
            if (_driver != null)
            {
                _driver.Scene = null;
                // The driver's link is cut before Destroy because Destroy only takes effect at the
                // end of the frame. Without it, the driver could still call into this scene this
                // frame.
                UnityEngine.Object.Destroy(_driver);
            }
            _driver = null;
            _engines = null;
            _assault = null;
            _climbing.Clear();
            _attackers.Clear();
            _defenders.Clear();
        }

        private bool GateOpen => _geometry != null && _geometry.GateOpen;

        private float _nextQueue;

        /// <summary>
        /// The extra path cost per unit waiting at a ladder or tower.
        /// </summary>
        private const float QueueMetres = 8f;
        /// <summary>
        /// One entry per climb route, in the order of the routes in StartClimbs.
        /// </summary>
        private readonly float[] _queue = new float[6];     // four ladders, left tower, right tower
        private readonly int[] _queueShown = new int[] { -1, -1, -1, -1, -1, -1 };

        private void UpdateSiege(float dt)
        {
            if (!TabsAdapter.InBattle)
            {
                // Seeing placement after a battle means the battle was reverted. The gate is
                // closed in both the geometry and the paths, and the transforms are synced before
                // the engines are rebuilt. StartSiege keeps the existing driver.
                if (_battleSeen && TabsAdapter.InPlacement)
                {
                    // The battle was turned back - a fresh siege is built in its place.
                    _battleSeen = false;
                    _geometry.SetGateOpen(false);
                    _siegeNav?.SetGateOpen(false);
                    Physics.SyncTransforms();
                    StartSiege();
                }
                // Outside the battle the engines still tick, with the ram never counted as
                // working.
                _engines.Tick(dt, GateOpen, false);
                return;
            }
            _battleSeen = true;

            // These intervals use Time.time, so they slow and stop with the match's time scale.
            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + 0.2f;
                Scan();
            }
            if (Time.time >= _nextQueue)
            {
                _nextQueue = Time.time + 0.5f;
                // Run every half second, with that interval passed as the easing step.
                UpdateClimbQueues(0.5f);
            }
            // Each ladder against its own foot and landing only.
            for (int i = 0; i < _engines.Ladders.Length; i++)
            {
                var foot = _engines.RouteFootWorld(i);
                var landing = _engines.RouteLandingWorld(i);
                _engines.SetLadderPresence(i,
                    Count(_attackers, foot, 3f, 2.5f),
                    Count(_defenders, landing, 3f, 2.5f),
                    Count(_attackers, landing, 3f, 2.5f));
            }
            var framePos = _root.transform.TransformPoint(new Vector3(0f, 0f, -4.4f));
            // With a ram, it is crewed by 3 whenever any attacker stands; without one, the crew is
            // whoever stands within 3.2 m of a point 4.4 m out along the root's -Z.
            int crew = _engines.HasRam
                ? (_attackers.Count > 0 ? 3 : 0)
                : Count(_attackers, framePos, 3.2f, 3f);
            _engines.SetRamCrew(crew);

            int defenders = 0;
            var ramPoint = _engines.HasRam ? _engines.RamWorld(Vector3.zero) : framePos;
            // Defenders outside the gate, near the ram.
            {
                foreach (Unit u in _defenders)
                {
                    Vector3 l = _root.transform.InverseTransformPoint(TabsAdapter.Position(u));
                    // Only defenders more than 3 m out on the root's -Z side, below 3 m local
                    // height and within 7 m of the ram count. Flat returns a squared distance,
                    // hence 7 * 7.
                    if (l.z < -3f && l.y < 3f
                        && Flat(TabsAdapter.Position(u), ramPoint) < 7f * 7f)
                    {
                        defenders++;
                    }
                }
            }
            // Once the assault reports the gate broken, the paths learn first and then the
            // geometry. Syncing makes the open gate's colliders current for this frame's queries.
            // After that, GateOpen keeps the assault from ticking again.
            if (!GateOpen && _assault.Tick(dt, crew, defenders, true))
            {
                _siegeNav?.SetGateOpen(true);
                _geometry.SetGateOpen(true);
                Physics.SyncTransforms();
            }
            _engines.Tick(dt, GateOpen, _assault.RamWorking);

            if (Time.time >= _nextClimb)
            {
                _nextClimb = Time.time + 0.15f;
                StartClimbs();
            }
        }

        /// <summary>
        /// Eases each climb route's queue toward the live count of attackers waiting at its foot
        /// plus those climbing, and raises the route's path cost when the rounded queue changes.
        /// </summary>
        private void UpdateClimbQueues(float dt)
        {
            if (_siegeNav == null || _engines == null) return;
            for (int i = 0; i < _queue.Length; i++)
            {
                // Maps queue slots to route links: slots 0-3 are ladders 0-3, slot 4 is link 10
                // (left tower) and slot 5 is link 11 (right tower).
                int link = i < 4 ? i : 10 + i - 4;
                // Ladders the scene doesn't have are skipped; the towers always count.
                if (link >= 10 || link < _engines.Ladders.Length)
                {
                    int id = link < 10 ? SiegeNavigation.Links.LadderOf(link)
                        : SiegeNavigation.Links.TowerLinkOf(link == 10 ? -1 : 1);
                    int live = 0;
                    if (_engines.RouteOpen(link))
                    {
                        live = Count(_attackers, _engines.RouteFootWorld(link), 5f, 2.5f)
                            + _engines.ClimbersOn(link);
                    }
                    // Eases the queue a sixth of the way per half-second step (dt 0.5 / 3), so one
                    // waiting attacker doesn't swing the path cost. For example, a queue of 0 with
                    // 6 live climbers becomes 1.0 after one step, 1.83 after the next, and so on.
                    _queue[i] += (live - _queue[i]) * Mathf.Min(1f, dt / 3f);
                    int shown = Mathf.RoundToInt(_queue[i]);
                    if (shown != _queueShown[i])
                    {
                        _queueShown[i] = shown;
                        // The cost is set only when the rounded queue changes, not every step. It
                        // is 15 plus 8 per queued unit, so a shown queue of 1 costs 23 and a queue
                        // of 3 costs 39.
                        _siegeNav.SetClimbPenalty(id, 15f + QueueMetres * shown);
                    }
                }
            }
        }

        /// <summary>
        /// The physics side of the siege's moving parts, called from the driver's FixedUpdate.
        /// </summary>
        internal void FixedStep(float dt)
        {
            if (_engines == null) return;
            // Only while the battle runs.
            if (!TabsAdapter.InBattle) return;
            try { _engines.FixedTick(dt, GateOpen); }
            catch (Exception e)
            {
                // A fault here must not escape into the host's update loop.
                _p.Log.LogError("[sandbox] the working siege stopped: " + e);
                ReleaseSiege();
            }
        }

        /// <summary>
        /// Sorts every standing unit on the map into attackers and defenders, and forgets climbs
        /// that have ended.
        /// </summary>
        private void Scan()
        {
            _attackers.Clear();
            _defenders.Clear();
            foreach (Unit u in UnityEngine.Object.FindObjectsOfType<Unit>())
            {
                // Riders and downed units are left out. Blue is always the attacker, and every
                // other team defends.
                if (u == null || u.IsRider || TabsAdapter.IsDown(u)) continue;
                (u.Team == Team.Blue ? _attackers : _defenders).Add(u);
            }
            // Climbs the engines no longer report are forgotten, so those units can climb again.
            _climbing.RemoveWhere(id => !_engines.IsClimbing(id));
        }

        private void StartClimbs()
        {
            // Four ladders, then the left and right towers.
            int[] routes = { 0, 1, 2, 3, 10, 11 };
            foreach (int r in routes)
            {
                // Ladders the scene doesn't have are skipped; the towers always count.
                if (r < 10 && r >= _engines.Ladders.Length) continue;
                if (!_engines.RouteOpen(r)) continue;
                var foot = _engines.RouteFootWorld(r);
                foreach (Unit unit in _attackers)
                {
                    if (unit == null || TabsAdapter.IsDown(unit) || unit.data == null || unit.data.allRigs == null || unit.data.mainRig == null) continue;
                    int id = unit.GetInstanceID();
                    if (_climbing.Contains(id) || BattleSession.IsMounted(unit)) continue;
                    // Mounted units and units over 1.6 times normal size never climb.
                    if (unit.unitBlueprint != null && unit.unitBlueprint.sizeMultiplier > 1.6f) continue;
                    var pos = TabsAdapter.Position(unit);
                    if (Flat(pos, foot) > 2.6f || Math.Abs(pos.y - foot.y) > 2f) continue;
                    if (_engines.TryStartClimb(id, unit.data.mainRig, unit.data.allRigs.AllRigs, r))
                    {
                        _climbing.Add(id);
                    }
                    // Each route takes new climbers until it carries 3. The count is checked after
                    // each attempt.
                    if (_engines.ClimbersOn(r) >= 3) break;
                }
            }
        }

        /// <summary>
        /// The squared horizontal distance, with height ignored and no square root taken. Callers
        /// compare it against a squared radius.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => (a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z);

        private static int Count(List<Unit> units, Vector3 at, float radius, float height)
        {
            int n = 0;
            foreach (Unit u in units)
            {
                if (u == null) continue;
                Vector3 p = TabsAdapter.Position(u);
                if (Flat(p, at) <= radius * radius && Math.Abs(p.y - at.y) <= height) n++;
            }
            return n;
        }

        // --------------------------------------------------------------- tear down

        /// <summary>
        /// Undoes everything the scene put into the game: the siege, the paths, the lighting,
        /// the horizon, the settings, the geometry and the scene's own objects.
        /// </summary>
        private void Release()
        {
            ReleaseSiege();
            try { _siegeNav?.Dispose(); } catch (Exception e) { _p.Log.LogWarning("[sandbox] paths: " + e.Message); }
            try { _arenaNav?.Dispose(); } catch (Exception e) { _p.Log.LogWarning("[sandbox] paths: " + e.Message); }
            _siegeNav = null;
            _arenaNav = null;
            _siegeSight = null;
            try { _horizon?.Dispose(); } catch (Exception) { }
            try { _lighting?.Dispose(); } catch (Exception) { }
            try { _settings?.Dispose(); } catch (Exception) { }
            try { _geometry?.Dispose(); } catch (Exception) { }
            // The material is hidden and not parented, so it isn't destroyed with the root. The
            // marker is a child of the root and is.
            if (_denyMaterial != null) UnityEngine.Object.Destroy(_denyMaterial);
            _denyMaterial = null;
            _denyMarker = null;
            if (_root != null)
            {
                // Deactivated first because Destroy is deferred to the end of the frame. This
                // hides the scene and its colliders at once.
                _root.SetActive(false);
                UnityEngine.Object.Destroy(_root);
            }
            _horizon = null;
            _lighting = null;
            _settings = null;
            _geometry = null;
            _root = null;
        }

        public void Dispose()
        {
            // Dispose runs once. Release tolerates pieces that were never built or are already
            // released, so a failed scene can still be disposed.
            if (_stage == Stage.Done) return;
            Release();
            _stage = Stage.Done;
            _p.Log.LogInfo("[sandbox] " + Options.Label + " closed.");
        }
    }
}
