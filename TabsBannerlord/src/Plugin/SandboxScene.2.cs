using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using TabsBannerlord.SiegePresentation;
using UnityEngine;
using UnityEngine.SceneManagement;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;

namespace TabsBannerlord.Plugin
{
    // The sandbox mode: a decorated battlefield built above TABS's own map, where the player
    // places units by hand. The placement camera is framed on the scene and held there, a
    // placement the scene cannot stand on is refused, and a siege can run its ram and ladders.
    internal sealed class SandboxScene : System.IDisposable
    {
        /// <summary>
        /// Loading leads to Settling and then Active. Failed and Done are both final, and Finished
        /// reports either.
        /// </summary>
        private enum Stage { Loading, Settling, Active, Failed, Done }
        private Stage _stage = Stage.Loading;
        private float _deadline;
        private float _settleUntil;
        private readonly BannerlordPlugin _p;
        private int _sceneHandle;

        private GameObject _root;
        private SiegeBattleGeometry _geometry;
        private SiegeSceneSettings _settings;
        private BattleHorizon _horizon;
        private BattleLighting _lighting;
        private SiegeNavigation _siegeNav;
        private ArenaNavigation _arenaNav;

        // The siege's working kit, run on the walls the player planted people on.
        private SiegeEngines _engines;
        private SiegeAssault _assault;
        private readonly HashSet<int> _climbing = new HashSet<int>();
        private readonly List<Unit> _attackers = new List<Unit>();
        private readonly List<Unit> _defenders = new List<Unit>();
        private SandboxDriver _driver;
        private float _nextScan, _nextClimb;
        // Whether a battle has run since the siege was last put back in place.
        private bool _battleSeen;

        // Where the camera was framed. The camera is watched, and wherever it has been turned
        // away from this view it is put back.
        private Quaternion _viewRotation;
        private Vector3 _viewPosition;
        // Whether the view has been framed at all. Watching the camera and putting it back is
        // only right while there IS a framed view to come back to.
        private bool _framed;

        private int _cameraNotes;

        // The brush's answer to a click: a marker where it refused, so the refusal is something
        // you can see rather than a click that did nothing.
        private GameObject _denyMarker;
        private Material _denyMaterial;

        // For a moment after it is framed the camera is held at exactly where it was put, in
        // case the game is still animating it elsewhere; after that it may move.
        private float _holdUntil;
        private bool _held;
        private Vector3 _lastCameraPosition;
        private int _jumpNotes;
        private bool _probeHit;
        private RaycastHit _probe;
        private Ray _probeRay;

        // The page, so the overlay can tell the player what it is doing and offer the way out.
        public string Status { get; private set; } = "";
        private string _cameraState = "";

        // The scene is built 60 units above TABS's own map.
        private static readonly Vector3 Origin = new Vector3(0f, 60f, 0f);

        private SandboxScene(BannerlordPlugin plugin, SandboxMapOptions options)
        { _p = plugin; Options = options; }
        public readonly SandboxMapOptions Options;

        // TABS's own placement view: the start rotation the camera returns to, and its start position.
        private static readonly System.Reflection.FieldInfo PlacementRotationField =
            AccessTools.Field(typeof(SandboxPlacementCamera), "m_freelookStartRotation");
        private static readonly System.Reflection.FieldInfo PlacementStartField =
            AccessTools.Field(typeof(SandboxPlacementCamera), "cameraPlacementStartPosition");

        // CameraMovementCollision remembers the camera's last position itself. It is set to the
        // new position on a move, so the first frame of the new view raycasts from where the
        // camera actually is.
        private static readonly System.Reflection.FieldInfo CollisionLastPosition =
            AccessTools.Field(typeof(CameraMovementCollision), "lastPos");

        // TABS's own aiming ray, the whole of what it uses to choose a spawn point.
        private static readonly System.Reflection.FieldInfo SequencerField =
            AccessTools.Field(typeof(UnitPlacementBrush), "m_sequencer");
        private static System.Reflection.MethodInfo _cameraRay;

        /// <summary>
        /// Shared hit buffers of 32 entries; hits beyond that are dropped.
        /// </summary>
        private readonly RaycastHit[] _rayHits = new RaycastHit[32];
        private readonly Collider[] _overlap = new Collider[32];

        // Which of the scene's colliders are its ground.
        private readonly HashSet<Collider> _ground = new HashSet<Collider>();
        /// <summary>
        /// -1 means the camera is not currently off its view.
        /// </summary>
        private float _offSince = -1f;
        private string _lastVerdict = "";
        private int _probeFrame = -1;
        // The frame a marker was last asked for, so it goes when the player stops asking.
        private int _denyFrame = -10;
        private int _diagnostics;
        private float _nextDiagnostic;

        public bool Finished => _stage == Stage.Done || _stage == Stage.Failed;
        public bool Active => _stage == Stage.Active;

        // ------------------------------------------------------------------ launching

        public static SandboxScene Launch(
            BannerlordPlugin plugin, SandboxMapOptions options, out string error)
        {
            error = "";
            if (!TabsAdapter.DatabaseReady)
            { error = "TABS is still loading its units."; return null; }
            if (TABSSceneManager.IsLoading || !TABSSceneManager.IsInMainMenuScene())
            { error = "Wait for TABS to finish loading."; return null; }

            // The field is built on TABS's field map; every other kind on its siege map.
            string id = options.Kind == SandboxMapKind.Field
                ? "map.bannerlord_field_v1" : "map.bannerlord_siege_v1";
            var def = plugin.Content?.BattleMaps.Get(id);
            var map = def == null ? null : TabsAdapter.FindMap(def.TabsMapMatch);
            if (map == null)
            { error = "The battle map these scenes are built on isn't installed."; return null; }

            var scene = new SandboxScene(plugin, options);
            try
            {
                // A sandbox mode left paused is unpaused before the new load.
                if (TabsAdapter.Mode is SandboxGameMode)
                    TabsAdapter.Mode.TimeService.UnPause();

                // The mode is what makes TABS treat this as a sandbox.
                CampaignPlayerDataHolder.StartedPlayingSandbox();
                ServiceLocator.GetService<GameModeService>()
                    .SetGameMode<SandboxGameMode>();
                // The map loads over the following frames; Update watches for it to arrive.
                TABSSceneManager.LoadMap(map, true);
            }
            catch (System.Exception e)
            { error = "TABS couldn't load the map: " + e.Message; return null; }

            // A single 90-second deadline covers both the loading and the settling stages.
            scene._deadline = Time.unscaledTime + 90f;
            scene.Status = "Loading " + options.Label + "…";
            plugin.Log.LogInfo("[sandbox] loading " + options.Label + " on " + map.MapName + ".");
            return scene;
        }

        // ------------------------------------------------------------------ staging

        public void Update()
        {
            switch (_stage)
            {
                case Stage.Loading:
                    if (Time.unscaledTime > _deadline)
                    { Fail("the map took too long to load"); break; }
                    // The build waits for the game scene, the placement phase and an idle brush.
                    if (TABSSceneManager.IsLoading || !TABSSceneManager.IsInGameScene()) break;
                    if (!TabsAdapter.InPlacement || TabsAdapter.Mode?.Brush == null
                        || TabsAdapter.Mode.Brush.IsRunningPlacementRoutine) break;
                    var camera = TabsAdapter.Mode.PlacementCamera;
                    if (camera != null && (camera.IsReturning || camera.IsResettingRotation)) break;
                    _stage = Stage.Settling;
                    // After that, half a second of settling.
                    _settleUntil = Time.unscaledTime + 0.5f;
                    break;

                case Stage.Settling:
                    if (Time.unscaledTime < _settleUntil) break;
                    var driver = TabsAdapter.Mode?.PlacementCamera;
                    // A camera still returning or turning holds the build back, but only until the
                    // 90-second deadline. After that the scene is built anyway.
                    if (driver != null && (driver.IsReturning || driver.IsResettingRotation)
                        && Time.unscaledTime < _deadline) break;
                    try
                    {
                        Build();
                        _stage = Stage.Active;
                        Status = "";
                    }
                    catch (System.Exception e)
                    {
                        _p.Log.LogError("[sandbox] building " + Options.Label + " failed: " + e);
                        Fail(e.Message);
                    }
                    break;

                case Stage.Active:
                    // A new load, or an active scene other than the one built in, ends the
                    // sandbox. The handle is recorded at the start of Build.
                    if (TABSSceneManager.IsLoading
                        || SceneManager.GetActiveScene().handle != _sceneHandle)
                    { Dispose(); break; }
                    // Each part is guarded on its own, so a part that fails costs that part,
                    // not the decoration and the whole battle under it.
                    try { KeepPlacementView(); }
                    catch (System.Exception e) { _p.Log.LogWarning("[sandbox] camera: " + e.Message); _framed = false; }
                    try { _horizon?.Update(); }
                    catch (System.Exception e)
                    { _p.Log.LogWarning("[sandbox] far country: " + e.Message); _horizon?.Dispose(); _horizon = null; }
                    if (_engines != null)
                    {
                        try { UpdateSiege(Time.deltaTime); }
                        catch (System.Exception e)
                        { _p.Log.LogError("[sandbox] the working siege stopped: " + e); ReleaseSiege(); }
                    }
                    break;
            }
        }

        private void Fail(string why)
        {
            Status = "The " + SandboxMapOptions.Name(Options.Kind).ToLowerInvariant()
                + " couldn't be built: " + why + ".";
            _p.Notice = Status;
            _p.Log.LogWarning("[sandbox] " + Status);
            // Everything built is released before the stage is marked Failed.
            Release();
            _stage = Stage.Failed;
        }

        // ------------------------------------------------------------------ the scene

        private void Build()
        {
            _sceneHandle = SceneManager.GetActiveScene().handle;
            TabsAdapter.ClearField();

            var o = Options;
            var style = o.Timber ? SiegeStyle.Timber : SiegeStyle.Stone;

            _root = new GameObject("Bannerlord sandbox: " + o.Label);
            _root.transform.position = Origin;
            // Only the root is put on the Ground layer; its children keep their own.
            int ground = LayerMask.NameToLayer("Ground");
            if (ground >= 0) _root.layer = ground;
            _geometry = new SiegeBattleGeometry();

            var horizonLand = o.Snow ? BattleHorizon.Land.Snow : BattleHorizon.Land.Grass;
            bool hasLighting = false, hasHorizon = false;
            IEnumerable<Vector3> lamps = new Vector3[0];
            // Where the camera is framed from, and what it looks at.
            Vector3 view, aim;

            switch (o.Kind)
            {
                case SandboxMapKind.Siege:
                {
                    var options = new SiegeBuildOptions
                    {
                        Style = style, Snow = o.Snow,
                        LeftBreach = o.LeftBreach, RightBreach = o.RightBreach,
                        LeftTower = o.LeftTower, RightTower = o.RightTower,
                        HasRam = o.Ram,
                    };
                    if (o.Artillery) options.Artillery = new[] { 2, 1, 1, 3 };
                    _geometry.Build(_root.transform, null, options);
                    // Materialised now, so the lamp list handed to lighting is fixed rather than
                    // re-enumerated.
                    lamps = System.Linq.Enumerable.ToList( BattleSession.SiegeLampSpots()
                        .Select(p => Origin + p));
                    hasLighting = hasHorizon = true;
                    view = Origin + new Vector3(0f, 52f, -96f);
                    aim = Origin + new Vector3(0f, 6f, -4f);
                    break;
                }
                case SandboxMapKind.Arena:
                {
                    _geometry.BuildArena(_root.transform, null, new ArenaBuildOptions
                    {
                        Style = style, Snow = o.Snow,
                    });
                    // The crowd on top of the stands is decoration, so it cannot be allowed to
                    // take the scene down with it.
                    try { ArenaCrowd.Create(_root, _geometry, _p.Content,
                              o.Timber ? "viking" : "medieval",
                              text => _p.Log.LogInfo(text)); }
                    catch (System.Exception e)
                    { _p.Log.LogWarning("[sandbox] the arena crowd stays drawn: " + e.Message); }
                    view = Origin + new Vector3(0f, 20f, -38f);
                    aim = Origin + new Vector3(0f, 1f, 0f);
                    break;
                }
                case SandboxMapKind.Keep:
                {
                    // Placed inside its keep.
                    _geometry.BuildTown(_root.transform, null, new TownBuildOptions
                    {
                        Castle = true, Style = style, Snow = o.Snow, Seed = o.Seed,
                    });
                    // Throwing here is caught in Update's Settling case and turns into a Fail with
                    // this message.
                    if (!_geometry.HasKeepHall)
                        throw new System.InvalidOperationException("this castle has no keep hall");
                    _geometry.SetKeepDoor(1f);
                    _geometry.SetKeepLightsEnabled(true);

                    // The view sits under the hall's ceiling at its doorway, looking in.
                    var keepH = _geometry.KeepHallRect;
                    // The newly built hall's colliders have to be synced into physics before the
                    // ceiling ray can hit them.
                    UnityEngine.Physics.SyncTransforms();
                    float ceiling = KeepCeiling(Origin
                        + new Vector3(keepH.CenterX, 1.5f, keepH.CenterZ));
                    view = Origin + new Vector3(keepH.CenterX,
                        Mathf.Max(2.5f, ceiling - 0.9f), keepH.MinZ + 1f);
                    aim = view + Vector3.forward * 10f;
                    break;
                }
                case SandboxMapKind.Town:
                case SandboxMapKind.Castle:
                {
                    bool isCastle = o.Kind == SandboxMapKind.Castle;
                    _geometry.BuildTown(_root.transform, null, new TownBuildOptions
                    {
                        Castle = isCastle, Style = style, Snow = o.Snow, Seed = o.Seed,
                    });
                    if (_geometry.HasKeepHall) _geometry.SetKeepDoor(1f);
                    var arrival = Origin + TownLayout.Arrival(isCastle);
                    view = arrival + new Vector3(0f, 14f, -16f);
                    aim = arrival + new Vector3(0f, 2f, 14f);
                    break;
                }
                default:
                {
                    var how = new FieldBuildOptions
                    {
                        Seed = o.Seed, Ground = o.Ground, Flavor = o.Flavor,
                        // River and bridge always go together or not at all.
                        River = o.River, Bridge = o.River, Village = o.Village,
                        Ruins = o.Ruins, Hill = o.Hill, HillSide = o.Seed % 2 == 0 ? -1 : 1,
                        Camp = o.Camp, Style = style,
                    };
                    _geometry.BuildField(_root.transform, null, how);
                    horizonLand = o.Ground == FieldGround.Snow ? BattleHorizon.Land.Snow
                        : o.Ground == FieldGround.Sand ? BattleHorizon.Land.Sand
                        : o.Ground == FieldGround.Swamp ? BattleHorizon.Land.Swamp
                        : o.Ground == FieldGround.Ash ? BattleHorizon.Land.Ash
                        : BattleHorizon.Land.Grass;
                    lamps = System.Linq.Enumerable.ToList( _geometry.FieldLampSpots()
                        .Select(p => Origin + p));
                    hasLighting = hasHorizon = true;

                    var fieldZone = Origin + _geometry.FieldZoneCenter(true);
                    view = fieldZone + new Vector3(0f, 32f, -42f);
                    aim = Origin + new Vector3(0f, fieldZone.y - Origin.y, 0f);
                    break;
                }
            }

            // The scene's ground goes on TABS's map layer when that layer collides with layers 0 and 14.
            int mapLayer = LayerMask.NameToLayer("Map");
            // Ground colliders keep their own layer unless a "Map" layer exists and collides with
            // layers 0 and 14.
            if (mapLayer >= 0
                && !UnityEngine.Physics.GetIgnoreLayerCollision(0, mapLayer)
                && !UnityEngine.Physics.GetIgnoreLayerCollision(14, mapLayer))
                foreach (var collider in _geometry.GroundColliders)
                    if (collider != null) collider.gameObject.layer = mapLayer;
            // Syncs the built colliders into physics before the navigation is baked and the first
            // rays are cast.
            UnityEngine.Physics.SyncTransforms();

            // Rebuilt on each build. It serves the ground test when there is no siege navigation,
            // and the exclusion in the standing test.
            _ground.Clear();
            foreach (var ground2 in _geometry.GroundColliders)
                if (ground2 != null) _ground.Add(ground2);

            BuildNavigation(style);

            Vector3 kitCentre = o.Kind == SandboxMapKind.Keep && _geometry.HasKeepHall
                ? Origin + new Vector3(0f, 0f, _geometry.KeepHallRect.CenterZ) : Origin;
            _settings = SiegeSceneSettings.Create(kitCentre, _root.transform, true);

            // With no config entry, the far country is shown.
            if (hasHorizon && (_p.CfgFarCountry?.Value ?? true))
            {
                try { _horizon = BattleHorizon.Create(Origin, _root.transform, horizonLand, o.Seed); }
                catch (System.Exception e)
                { _p.Log.LogWarning("[sandbox] no far country: " + e.Message); }
            }
            if (hasLighting)
            {
                // The hour in minutes. For example, hour 18 gives 1080 and the label "18:00 "
                // followed by the phase.
                long minutes = o.Hour * 60L;
                string label = o.Hour.ToString("00") + ":00 " + DayNight.Phase(minutes).ToLowerInvariant();
                try
                {
                    _lighting = BattleLighting.Apply(o.Hour, (float)DayNight.Daylight(minutes),
                        lamps, _root.transform, label, warmth: o.Kind == SandboxMapKind.Field ? 0.55f : 0f);
                }
                catch (System.Exception e)
                { _p.Log.LogWarning("[sandbox] lighting: " + e.Message); }
            }

            // The keep's view stays where it is put; every other one is moved back along TABS's angle.
            Frame(view, aim, tabsAngle: true, movePosition: o.Kind != SandboxMapKind.Keep);
            // The driver lives on the root and goes when the root is destroyed.
            _root.AddComponent<SandboxCameraDriver>().Scene = this;

            // Integer division, so 45,678 triangles is logged as 45k.
            _p.Log.LogInfo("[sandbox] built " + o.Label + ", " + (_geometry.TriangleCount / 1000)
                + "k triangles.");
        }

        // ------------------------------------------------------------------ the camera

        private void NoteCamera(SandboxPlacementCamera camera)
        {
            // At most 60 notes, written only when the state changes. Angles are rounded to 5
            // degrees, so 47.3 counts as 45 and small drift does not log.
            if (camera == null || _cameraNotes >= 60) return;
            Vector3 angle = camera.transform.rotation.eulerAngles;
            string state = (TabsAdapter.InPlacement ? "placing" : TabsAdapter.InBattle ? "battle" : "other")
                + (SandboxPlacementCamera.InFreeLook ? ", free look" : "")
                + (camera.IsResettingRotation ? ", turning back" : "")
                + (camera.IsReturning ? ", returning" : "")
                + ", facing " + (Mathf.Round(angle.x / 5f) * 5f) + "/" + (Mathf.Round(angle.y / 5f) * 5f);
            if (state == _cameraState) return;
            _cameraState = state;
            _cameraNotes++;
            Vector3 placement = PlacementRotationField != null
                ? ((Quaternion)PlacementRotationField.GetValue(camera)).eulerAngles : Vector3.zero;
            _p.Log.LogInfo("[sandbox] camera: " + state + " at "
                + camera.transform.position.ToString("F0")
                + "; placement view " + Mathf.Round(placement.x) + "/" + Mathf.Round(placement.y)
                + " (framed " + Mathf.Round(_viewRotation.eulerAngles.x) + "/"
                + Mathf.Round(_viewRotation.eulerAngles.y) + ").");
        }

        // Putting the camera back on its framed view. The rotation is pinned after it has stopped
        // wanting to move, and only then, and turned back gradually rather than written at once.
        private void KeepPlacementView()
        {
            NoteCamera(TabsAdapter.Mode?.PlacementCamera);
            // Resetting _offSince whenever the watch is off makes the 0.6-second wait start afresh
            // next time.
            if (!_framed || !TabsAdapter.InPlacement) { _offSince = -1f; return; }
            var cam = TabsAdapter.Mode?.PlacementCamera;
            if (cam == null || SandboxPlacementCamera.InFreeLook || cam.IsResettingRotation)
            { _offSince = -1f; return; }

            // TABS stores the placement view's rotation in a private field that its restores read;
            // a changed one is put back.
            if (PlacementRotationField != null)
            {
                var stored = (Quaternion)PlacementRotationField.GetValue(cam);
                // Differences of up to a degree in the stored rotation are left alone.
                if (Quaternion.Angle(stored, _viewRotation) > 1f)
                {
                    _p.Log.LogInfo("[sandbox] the placement view's angle was changed; putting it back.");
                    PlacementRotationField.SetValue(cam, _viewRotation);
                    // The stored start position is put back with the rotation, so a restore
                    // returns to the framed place as well as the framed angle.
                    PlacementStartField?.SetValue(cam, _viewPosition);
                }
            }

            float off = Quaternion.Angle(cam.transform.rotation, _viewRotation);
            // Within half a degree counts as on the view. A larger turn must last 0.6 seconds
            // before anything is done about it.
            if (off <= 0.5f) { _offSince = -1f; return; }
            if (_offSince < 0f) { _offSince = Time.unscaledTime; return; }
            if (Time.unscaledTime - _offSince < 0.6f) return;

            // It is allowed to move for a moment before it has to be put back, because a
            // brief animation the game was in the middle of is not worth fighting mid-flight.
            if (off > 2f && Time.unscaledTime - _offSince < 0.7f)
                _p.Log.LogInfo("[sandbox] the placement view was left turned; turning it back.");
            // A free-look and a rotation reset are allowed to leave it where they are.
            cam.transform.rotation = Quaternion.RotateTowards(
                cam.transform.rotation, _viewRotation, Mathf.Max(90f, off * 4f) * Time.unscaledDeltaTime);
        }

        // How high the scene's own geometry is over a point, or 4.5 above it where nothing is hit.
        private float KeepCeiling(Vector3 floor)
        {
            float up = float.MaxValue;
            // Only geometry under the scene's own root is what the hall is built of.
            int n = UnityEngine.Physics.RaycastNonAlloc(new Ray(floor, Vector3.up), _rayHits,
                30f, ~0, QueryTriggerInteraction.Ignore);
            // RaycastNonAlloc returns hits in no set order, so the nearest hit from the scene's
            // root is taken. At most 32 hits are considered, up to 30 units up.
            for (int i = 0; i < n; i++)
                if (_rayHits[i].collider != null && _rayHits[i].collider.transform.IsChildOf(_root.transform)
                    && _rayHits[i].distance < up) up = _rayHits[i].distance;
            return up == float.MaxValue ? floor.y + 4.5f : floor.y + up;
        }

        // Frames the camera on a view and makes it TABS's own placement view, so the camera's
        // restores come back to it. tabsAngle keeps TABS's own pitch, clamped, and looks along
        // the view's yaw; movePosition then moves the camera back along that angle from the aim.
        private void Frame(Vector3 position, Vector3 look, bool tabsAngle, bool movePosition = true)
        {
            var camera = TabsAdapter.Mode?.PlacementCamera;
            if (camera == null) return;

            // The camera's own place and rotation, read from it rather than recomputed.
            Vector3 arrival = camera.transform.position;
            Quaternion tabs = PlacementRotationField != null
                ? (Quaternion)PlacementRotationField.GetValue(camera)
                : camera.transform.rotation;
            float pitch = tabs.eulerAngles.x;
            // Euler angles come back as 0 to 360, so a slight upward tilt of 350 is turned into
            // -10 before the clamp. The clamp then lifts it to 30.
            if (pitch > 180f) pitch -= 360f;

            Quaternion rotation = Quaternion.LookRotation(look - position);
            if (tabsAngle)
            {
                Vector3 flat = look - position;
                flat.y = 0f;
                // A look straight down has no horizontal direction, so the yaw falls back to 0.
                float yaw = flat.sqrMagnitude > 0.01f
                    ? Quaternion.LookRotation(flat).eulerAngles.y : 0f;
                // TABS's pitch is kept but clamped to 30 through 75 degrees.
                rotation = Quaternion.Euler(Mathf.Clamp(pitch, 30f, 75f), yaw, 0f);
                if (movePosition)
                    position = look - rotation * Vector3.forward * (look - position).magnitude;
            }

            Teleport(camera, position, rotation);
            _viewRotation = rotation;
            _viewPosition = position;
            _framed = true;
            // The positions TABS hands back to when it returns the camera in placement.
            AccessTools.Field(typeof(SandboxPlacementCamera), "placementDefaultPos")?.SetValue(camera, position);
            AccessTools.Field(typeof(SandboxPlacementCamera), "cameraPlacementStartPosition")?.SetValue(camera, position);
            PlacementRotationField?.SetValue(camera, rotation);
            // The camera is held on the framed position for 2.5 seconds after framing.
            _holdUntil = Time.unscaledTime + 2.5f;
            _held = false;
            // Set to the framed position so the framing move itself is not logged as a jump.
            _lastCameraPosition = position;
            _p.Log.LogInfo("[sandbox] camera framed facing "
                + Mathf.Round(rotation.eulerAngles.x) + "/" + Mathf.Round(rotation.eulerAngles.y)
                + " at " + position.ToString("F0")
                + " (TABS's own angle " + Mathf.Round(pitch) + "/" + Mathf.Round(tabs.eulerAngles.y)
                + ", from " + arrival.ToString("F0")
                + (camera.GetComponent<CameraMovementCollision>() != null ? ", collision kept with it" : "")
                + ").");
        }

        // Moves the camera, tells its collision the new position so the move is not raycast
        // from the old one, and stops whatever movement it still had.
        private static void Teleport(SandboxPlacementCamera camera, Vector3 position, Quaternion rotation)
        {
            camera.transform.position = position;
            camera.transform.rotation = rotation;
            var collision = camera.GetComponent<CameraMovementCollision>();
            if (collision != null) CollisionLastPosition?.SetValue(collision, position);
            var movement = camera.GetComponent<CameraMovement>();
            if (movement != null) movement.Velocity = Vector3.zero;
        }

        // ------------------------------------------------------------------ the brush's answer

        // The marker where the brush refused, and where the player can see what it refused.
        // It is gone by itself a moment after it stops being asked for.
        internal void ShowDeny(Vector3 point, Vector3 normal)
        {
            if (_root == null) return;
            if (_denyMarker == null)
            {
                // Find is used so a build where the shader is gone draws nothing.
                var shader = Shader.Find("Hidden/Internal-Colored");
                // Without the shader, no marker is made and the refusal is only logged.
                if (shader == null) return;
                _denyMaterial = new Material(shader)
                {
                    name = "Bannerlord refused placement",
                    hideFlags = HideFlags.HideAndDontSave,
                    renderQueue = 4000,
                };
                // Alpha blended, both faces drawn, no depth write and ZTest Always, so the marker
                // shows through whatever geometry covers it. Render queue 4000 puts it after the
                // transparent queue.
                _denyMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                _denyMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                _denyMaterial.SetInt("_Cull", 0);
                _denyMaterial.SetInt("_ZWrite", 0);
                _denyMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                _denyMaterial.color = new Color(1f, 0.12f, 0.08f, 0.55f);
                _denyMarker = GameObject.CreatePrimitive(PrimitiveType.Cube);
                _denyMarker.name = "Bannerlord refused placement marker";
                // DestroyImmediate removes the collider at once. That way the marker never shows
                // up in the same frame's placement raycasts or overlap tests.
                UnityEngine.Object.DestroyImmediate(_denyMarker.GetComponent<Collider>());
                // Parented to the root so it goes away with the scene.
                _denyMarker.transform.SetParent(_root.transform, true);
                var r = _denyMarker.GetComponent<MeshRenderer>();
                r.sharedMaterial = _denyMaterial;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            float size = 1f;
            try
            {
                // Scaled with the unit to spawn, clamped so the refusal stays visible.
                var blueprint = TabsAdapter.Mode?.Brush?.UnitToSpawn;
                if (blueprint != null)
                    size = Mathf.Clamp(blueprint.sizeMultiplier, 0.5f, 6f);
            }
            catch (System.Exception) { }
            // A near-zero normal would give no rotation, so up is used instead.
            if (normal.sqrMagnitude < 0.01f) normal = Vector3.up;
            _denyMarker.transform.position = point + normal.normalized * 0.06f;
            _denyMarker.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal.normalized);
            // For example, a size multiplier of 2 gives a slab 2.4 wide and 0.08 thick.
            _denyMarker.transform.localScale = new Vector3(1.2f * size, 0.08f, 1.2f * size);
            if (!_denyMarker.activeSelf) _denyMarker.SetActive(true);
            _denyFrame = Time.frameCount;
        }

        // Gone once the brush stops asking for it, or placement or the fixed view is left.
        private void UpdateDenyMarker()
        {
            if (_denyMarker != null && _denyMarker.activeSelf
                && (Time.frameCount - _denyFrame > 1
                    || !TabsAdapter.InPlacement || SandboxPlacementCamera.InFreeLook))
                _denyMarker.SetActive(false);
        }

        // ------------------------------------------------------------------ the per-frame work

        // The camera has to be put back AFTER whatever TABS did with it on a frame.
        internal void LateStep()
        {
            if (_stage != Stage.Active) return;
            UpdateDenyMarker();
            if (!_framed) return;
            var camera = TabsAdapter.Mode?.PlacementCamera;
            if (camera == null) return;
            Vector3 here = camera.transform.position;
            bool freelook = SandboxPlacementCamera.InFreeLook;
            // A move of more than 5 units in a frame (25 squared) is logged, up to 20 times. A
            // zero last position is treated as not yet known.
            if (!freelook && _jumpNotes < 20 && _lastCameraPosition != Vector3.zero)
                if ((here - _lastCameraPosition).sqrMagnitude > 25f)
                {
                    _jumpNotes++;
                    _p.Log.LogInfo("[sandbox] camera jumped from " + _lastCameraPosition.ToString("F0")
                        + " to " + here.ToString("F0")
                        + " (frame " + Time.frameCount + (camera.IsReturning ? ", returning" : "")
                        + (camera.IsResettingRotation ? ", turning back" : "")
                        + (TabsAdapter.InPlacement ? "" : ", not placing") + ").");
                }
            if (Time.unscaledTime < _holdUntil && !freelook && TabsAdapter.InPlacement)
            {
                // Put back rather than merely noticed.
                if ((here - _viewPosition).sqrMagnitude > 4f)
                {
                    if (!_held)
                    { _held = true; _p.Log.LogInfo("[sandbox] the camera was moved off the framed view "
                        + "at the start (to " + here.ToString("F0") + "); holding it there."); }
                    Teleport(camera, _viewPosition, _viewRotation);
                    here = _viewPosition;
                }
            }
            _lastCameraPosition = here;
        }

        // ------------------------------------------------------------------ placement

        // The running sandbox, if it is active.
        internal static SandboxScene Current
        {
            get
            {
                var current = BannerlordPlugin.Instance?.Sandbox;
                return current != null && current.Active ? current : null;
            }
        }

        // Whether a unit standing at `point` would be refused.
        internal bool PlacementBlocked(GameObject hit, Vector3 point) => PlacementVerdict(hit, point).Length > 0;

        // The same standing test, naming what it refused on; empty where it allows.
        internal string PlacementVerdict(GameObject hit, Vector3 point)
        {
            // With no scene or nothing hit, the answer is an empty verdict, which allows
            // placement.
            if (_root == null || _geometry == null || hit == null) return "";
            bool ours = hit.transform.IsChildOf(_root.transform);
            if (_siegeNav != null)
            {
                // The walkable surface is the fact, rather than a list of colliders to remember.
                if (!_siegeNav.IsWalkable(point, 0.5f)) return "not on the siege's walkable ground";
                if (System.Math.Abs(_siegeNav.SurfaceHeight(point) - point.y) > 0.75f)
                    return "above or below the walkable surface";
            }
            else
            {
                // Without siege navigation, a hit on anything outside the scene is allowed.
                if (!ours) return "";
                var group = hit.GetComponent<Collider>();
                if (group == null || !_ground.Contains(group))
                    return "on '" + hit.name + "', not the ground";
            }
            // The standing test itself: enough room for the unit's own body around this point,
            // at this unit's own size, and nothing of the scene's own geometry in it.
            float size = 1f;
            try
            {
                var blueprint = TabsAdapter.Mode?.Brush?.UnitToSpawn;
                if (blueprint != null) size = Mathf.Clamp(blueprint.sizeMultiplier, 0.5f, 6f);
            }
            catch (System.Exception) { }
            // For a size of 1 this gives radius 0.35 and height 1.7. For size 0.5, the radius is
            // clamped up to 0.25 and the height becomes 0.9, from 2 × 0.25 + 0.4. For size 6, the
            // radius is 2.1 and the height 10.2.
            float radius = Mathf.Clamp(0.35f * size, 0.25f, 2.2f);
            float height = Mathf.Max(1.7f * size, 2f * radius + 0.4f);
            // The capsule's bottom is 0.2 above the point, so the surface the unit stands on is
            // not counted as being inside it.
            var p0 = point + Vector3.up * (radius + 0.2f);
            var p1 = point + Vector3.up * (height - radius);
            // At most 32 colliders are examined; any beyond the buffer go unchecked. All layers
            // are tested and triggers are ignored.
            int n = UnityEngine.Physics.OverlapCapsuleNonAlloc(p0, p1, radius,
                _overlap, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var c = _overlap[i];
                // Ground colliders never refuse. Colliders outside the scene's root never refuse
                // either, only the scene's own geometry does.
                if (c == null || _ground.Contains(c)) continue;
                if (c.transform.IsChildOf(_root.transform))
                    return "inside '" + c.name + "'";
            }
            return "";
        }

        // What the placement camera is aiming at in this scene, computed once per frame.
        private bool SceneSurface(out RaycastHit hit, out Ray ray)
        {
            // Cached on the frame number, so every call within one frame shares a single raycast.
            // The -1 start forces the first probe.
            if (_probeFrame != Time.frameCount)
            {
                _probeFrame = Time.frameCount;
                _probeHit = Probe(out _probe, out _probeRay);
            }
            hit = _probe; ray = _probeRay;
            return _probeHit;
        }

        private bool Probe(out RaycastHit best, out Ray ray)
        {
            best = default; ray = default;
            if (_root == null) return false;

            // TABS's own aiming ray first, the mouse through the main camera otherwise.
            var brush = TabsAdapter.Mode?.Brush;
            if (brush == null) return false;
            bool have = false;
            var seq = SequencerField?.GetValue(brush);
            if (seq != null)
            {
                // Cached statically from the first sequencer type seen and shared by every scene.
                if (_cameraRay == null)
                    _cameraRay = AccessTools.Method(seq.GetType(), "GetCameraRay");
                if (_cameraRay != null)
                {
                    object o = _cameraRay.Invoke(seq, null);
                    // A result that is not a Ray falls back to the mouse through the main camera.
                    if (o is Ray rr) { ray = rr; have = true; }
                }
            }
            if (!have)
            {
                var camera = Camera.main;
                if (camera == null) return false;
                ray = camera.ScreenPointToRay(Input.mousePosition);
            }
            int count = UnityEngine.Physics.RaycastNonAlloc(ray, _rayHits, 3000f,
                ~0, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                var h = _rayHits[i];
                if (h.collider == null || h.distance >= nearest) continue;
                // Only hits on the scene's own colliders count.
                if (!h.collider.transform.IsChildOf(_root.transform)) continue;
                nearest = h.distance; best = h; found = true;
            }
            return found;
        }

        // The point the placement brush will act on this frame: where this scene's own surface
        // is nearer along the ray than what TABS found, the scene's hit replaces it.
        internal void Target(ref GameObject go, ref Vector3 point, ref Vector3 normal)
        {
            if (!SceneSurface(out var hit, out var ray)) return;
            // How far TABS's own point lies along the ray. The scene's hit replaces it only when
            // it is more than 0.05 nearer. For example, with TABS at 40, a scene hit at 39.97
            // leaves TABS's point in place.
            float along = Vector3.Dot(point - ray.origin, ray.direction);
            if (hit.distance >= along - 0.05f) return;
            go = hit.collider.gameObject;
            point = hit.point;
            normal = hit.normal;
        }

        internal void NoteBrush(string what, GameObject hit, Vector3 point, string verdict)
        {
            // At most 60 notes in total. An identical line repeats only after 1.5 seconds.
            if (_diagnostics >= 60) return;
            string line = what + "|" + (hit != null ? hit.name : "?") + "|" + verdict;
            if (line == _lastVerdict && Time.unscaledTime < _nextDiagnostic) return;
            _lastVerdict = line;
            _nextDiagnostic = Time.unscaledTime + 1.5f;
            _diagnostics++;
            string type = hit != null ? UnityEngine.LayerMask.LayerToName(hit.layer)
                + " (" + hit.layer + ")" : "?";
            _p.Log.LogInfo("[sandbox] brush " + what + ": hit '"
                + (hit != null ? hit.name : "?") + "' on layer " + type
                + (hit != null && _root != null && hit.transform.IsChildOf(_root.transform)
                    ? ", the scene's" : ", not the scene's")
                + " at " + point.ToString("F1")
                + " -> " + (verdict.Length == 0 ? "allowed" : "refused, " + verdict) + ".");
        }

        // ------------------------------------------------------------------ movement

        // The walking surface for the scene: the siege's own navigation, baked from the same
        // parameters as the build, or an arena navigation for every other kind.
        private void BuildNavigation(SiegeStyle style)
        {
            var o = Options;
            try
            {
                switch (o.Kind)
                {
                    case SandboxMapKind.Siege:
                        _siegeNav = SiegeNavigation.Create(Origin, new SiegeNavLayout
                        {
                            LeftBreach = o.LeftBreach, RightBreach = o.RightBreach,
                            LeftTower = _geometry.HasTower(-1), RightTower = _geometry.HasTower(1),
                            Style = style,
                        });
                        _p.Log.LogInfo("[sandbox] " + _siegeNav.Report);
                        // The siege starts only once _siegeNav exists, so the engines' ladder and
                        // tower events reach it.
                        if (o.WorkingSiege) StartSiege();
                        break;
                    case SandboxMapKind.Field:
                        _arenaNav = ArenaNavigation.Create(Origin, margin =>
                            _geometry.FieldNavMesh(margin, out _), "Field");
                        break;
                    case SandboxMapKind.Arena:
                        _arenaNav = ArenaNavigation.Create(Origin, 30f, 40f);
                        break;
                    case SandboxMapKind.Town:
                    case SandboxMapKind.Castle:
                        _arenaNav = ArenaNavigation.Create(Origin,
                            margin => _geometry.TownNavMesh(margin, out _),
                            o.Kind == SandboxMapKind.Town ? "Town streets" : "Castle courtyard");
                        break;
                    default:
                        // Reaches 3 units inside the town layout's radius.
                        float reach = TownLayout.Radius(o.Kind != SandboxMapKind.Town) - 3f;
                        _arenaNav = ArenaNavigation.Create(Origin, reach, reach);
                        break;
                }
                if (_arenaNav != null)
                    _p.Log.LogInfo("[sandbox] " + _arenaNav.Report);
            }
            catch (System.Exception e)
            { _p.Log.LogWarning("[sandbox] no path help on this map: " + e.Message); }
        }

        private void StartSiege()
        {
            // The engines open the navigation's routes as ladders are raised and towers dock.
            _engines = new SiegeEngines(_geometry);
            // The handlers use ?. so a navigation that failed to bake leaves the engines running
            // alone.
            _engines.LadderChanged += (index, raised) =>
                _siegeNav?.SetLadderRaised(index, raised);
            _engines.TowerDocked += side => _siegeNav?.SetTowerDocked(side, true);
            _engines.StartInPlace();

            _assault = new SiegeAssault(Options.Ram ? 1 : 0);
            _climbing.Clear();

            // The driver is added once and reused each time StartSiege runs again after a battle.
            if (_driver == null)
            {
                _driver = _root.AddComponent<SandboxDriver>();
                _driver.Scene = this;
            }
        }

        private void ReleaseSiege()
        {
            if (_driver != null)
            {
                _driver.Scene = null;        // FixedUpdate can still be in flight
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

        // The assault runs only while a battle is actually running.
        private void UpdateSiege(float dt)
        {
            if (!TabsAdapter.InBattle)
            {
                // A battle that ended puts the gate and the engines back where they stand.
                if (_battleSeen && TabsAdapter.InPlacement)
                {
                    _battleSeen = false;
                    _geometry.SetGateOpen(false);
                    _siegeNav?.SetGateOpen(false);
                    // The gate's moved collider must reach physics before navigation and units
                    // meet it.
                    UnityEngine.Physics.SyncTransforms();
                    StartSiege();
                }
                // Outside a battle the engines still tick, with the ram never working.
                _engines.Tick(dt, GateOpen, false);
                return;
            }
            _battleSeen = true;
            // Time.time is scaled, so scanning and climbing stop while the game is paused.
            if (Time.time >= _nextScan) { _nextScan = Time.time + 0.2f; Scan(); }

            // Who is at the foot and the top of each ladder.
            for (int i = 0; i < _engines.Ladders.Length; i++)
            {
                var foot = _engines.RouteFootWorld(i);
                var landing = _engines.RouteLandingWorld(i);
                // Counts are taken within 3 units across and 2.5 units up or down of the foot and
                // the landing.
                _engines.SetLadderPresence(i, Count(_attackers, foot, 3f, 2.5f),
                    Count(_defenders, landing, 3f, 2.5f), Count(_attackers, landing, 3f, 2.5f));
            }

            // The ram's crew: a full crew while any attacker stands, or whoever is at the gate.
            Vector3 ramAt = _root.transform.TransformPoint(new Vector3(0f, 0f, -4.4f));
            // Local z -4.4 is the gate point used when the engines have no ram.
            int ramCrew = _engines.HasRam
                ? (_attackers.Count > 0 ? 3 : 0)
                : Count(_attackers, ramAt, 3.2f, 3f);
            _engines.SetRamCrew(ramCrew);

            // The garrison near the ram, outside the gate.
            Vector3 ram = _engines.HasRam ? _engines.RamWorld(Vector3.zero) : ramAt;
            int defenders = 0;
            foreach (var d in _defenders)
            {
                var at = _root.transform.InverseTransformPoint(TabsAdapter.Position(d));
                // 49 is a squared distance from Flat, so the defender must be within 7 units of
                // the ram. The defender must also stand below 3 units and more than 3 units out
                // from the gate in the root's local space.
                if (at.z < -3f && at.y < 3f && Flat(TabsAdapter.Position(d), ram) < 49f) defenders++;
            }

            // A ram that has broken the gate opens it, in the navigation and in the scene.
            if (!GateOpen && _assault.Tick(dt, ramCrew, defenders, true))
            {
                _siegeNav?.SetGateOpen(true);
                _geometry.SetGateOpen(true);
                UnityEngine.Physics.SyncTransforms();
            }

            _engines.Tick(dt, GateOpen, _assault.RamWorking);

            // New climbs are tried every 0.15 seconds.
            if (Time.time >= _nextClimb) { _nextClimb = Time.time + 0.15f; StartClimbs(); }
        }

        // The engines' physics step. No-op until a working siege is running a battle.
        internal void FixedStep(float dt)
        {
            // Does nothing without engines or outside a battle.
            if (_engines == null || !TabsAdapter.InBattle) return;
            try { _engines.FixedTick(dt, GateOpen); }
            catch (System.Exception e)
            { _p.Log.LogError("[sandbox] the working siege stopped: " + e); ReleaseSiege(); }
        }

        private void Scan()
        {
            _attackers.Clear(); _defenders.Clear();
            foreach (var u in UnityEngine.Object.FindObjectsOfType<Unit>())
            {
                // Blue units are attackers; every other team counts as a defender. Riders and
                // downed units are left out.
                if (u == null || u.IsRider || TabsAdapter.IsDown(u)) continue;
                (u.Team == Team.Blue ? _attackers : _defenders).Add(u);
            }
            // Units whose climb has ended are dropped from the set so they may climb again.
            _climbing.RemoveWhere(id => !_engines.IsClimbing(id));
        }

        // Only attackers are sent up, at most three to a route, and only from an open route's foot.
        // Mounted and oversized units do not climb.
        private void StartClimbs()
        {
            // Routes below 10 are skipped beyond the ladder count. 10 and 11 are always tried, and
            // RouteOpen decides whether they are used.
            var routes = new[] { 0, 1, 2, 3, 10, 11 };
            foreach (int route in routes)
            {
                if (route < 10 && route >= _engines.Ladders.Length) continue;
                if (!_engines.RouteOpen(route)) continue;
                var foot = _engines.RouteFootWorld(route);
                foreach (var u in _attackers)
                {
                    if (u == null || TabsAdapter.IsDown(u) || u.data == null
                        || u.data.allRigs == null || u.data.mainRig == null) continue;
                    int id = u.GetInstanceID();
                    if (_climbing.Contains(id) || BattleSession.IsMounted(u)) continue;
                    if (u.unitBlueprint != null && u.unitBlueprint.sizeMultiplier > 1.6f) continue;
                    var p = TabsAdapter.Position(u);
                    // Flat gives the squared horizontal distance, so 2.6 here allows only about
                    // 1.6 units from the foot (1.6 × 1.6 ≈ 2.6). Height must also be within 2
                    // units.
                    if (Flat(p, foot) > 2.6f || System.Math.Abs(p.y - foot.y) > 2f) continue;
                    if (_engines.TryStartClimb(id, u.data.mainRig, u.data.allRigs.AllRigs, route))
                        _climbing.Add(id);
                    if (_engines.ClimbersOn(route) >= 3) break;
                }
            }
        }

        /// <summary>
        /// Squared horizontal distance, ignoring height. Callers must compare it with a squared
        /// radius. For example, points 3 apart on x and 4 on z give 25.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
            => (a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z);

        private static int Count(List<Unit> units, Vector3 at, float radius, float height)
        {
            int n = 0;
            foreach (var u in units)
            {
                if (u == null) continue;
                var p = TabsAdapter.Position(u);
                if (Flat(p, at) <= radius * radius && System.Math.Abs(p.y - at.y) <= height) n++;
            }
            return n;
        }

        // ------------------------------------------------------------------ teardown

        private void Release()
        {
            // The siege is released first, so its driver stops stepping before the geometry it
            // works on is disposed.
            ReleaseSiege();
            try { _siegeNav?.Dispose(); } catch (System.Exception e) { _p.Log.LogWarning("[sandbox] paths: " + e.Message); }
            try { _arenaNav?.Dispose(); } catch (System.Exception e) { _p.Log.LogWarning("[sandbox] paths: " + e.Message); }
            _siegeNav = null; _arenaNav = null;
            try { _horizon?.Dispose(); } catch (System.Exception) { }
            try { _lighting?.Dispose(); } catch (System.Exception) { }
            try { _settings?.Dispose(); } catch (System.Exception) { }
            try { _geometry?.Dispose(); } catch (System.Exception) { }
            // The material is HideAndDontSave, so it is not removed with the root and has to be
            // destroyed here. The marker itself goes with the root.
            if (_denyMaterial != null) UnityEngine.Object.Destroy(_denyMaterial);
            _denyMaterial = null; _denyMarker = null;
            if (_root != null)
            {
                // Destroy only takes effect at the end of the frame, so the root is deactivated
                // first. Its colliders and renderers then drop out at once.
                _root.SetActive(false);
                UnityEngine.Object.Destroy(_root);
            }
            _horizon = null; _lighting = null; _settings = null;
            _geometry = null; _root = null;
        }

        public void Dispose()
        {
            // A second Dispose does nothing. After Fail has already released everything, Dispose
            // still marks the scene Done.
            if (_stage == Stage.Done) return;
            Release();
            _stage = Stage.Done;
            _p.Log.LogInfo("[sandbox] " + Options.Label + " closed.");
        }
    }
}
