/*
 * Runs two pieces of siege support: a scoped override of the TABS battle scene, and the campaign
 * panel that shows and drives the player's siege. SiegeSceneSettings snapshots the map bounds,
 * kill height, camera bounds, placement cameras and team divider, rewrites them around a siege
 * origin, can hide host scenery outside an arena, and writes the snapshots back on Dispose.
 * SiegesPanel draws the map marker, the stage-dependent HUD and the assault or surrender
 * confirmation. All of its review and works state lives on the CampaignUi host: reads go through
 * the wrapper properties and writes go straight to the host's fields. A review records the siege's
 * identity when it starts and checks it again on every frame before it issues a command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin
{
    /// <summary>Siege camera, map bounds and team divider settings, restored on dispose.</summary>
    internal sealed class SiegeSceneSettings : IDisposable
    {
        /// <summary>
        /// These are private TABS fields found by reflection, and each is null if the installed
        /// game lacks that field. Apply checks the camera and placement fields before it changes
        /// anything. ConfigureTeamDivider checks TeamLineOffset.
        /// </summary>
        private static readonly System.Reflection.FieldInfo CameraCenter = HarmonyLib.AccessTools.Field(typeof(CameraMovement), "m_mapCenter");
        private static readonly System.Reflection.FieldInfo CameraRadius = HarmonyLib.AccessTools.Field(typeof(CameraMovement), "m_mapRadius");
        private static readonly System.Reflection.FieldInfo CameraRadiusSquared = HarmonyLib.AccessTools.Field(typeof(CameraMovement), "m_mapRadiusSqr");
        private static readonly System.Reflection.FieldInfo CameraHeightMultiplier = HarmonyLib.AccessTools.Field(typeof(CameraMovement), "mapRadiusYMultiplier");
        private static readonly System.Reflection.FieldInfo PlacementDefault = HarmonyLib.AccessTools.Field(typeof(SandboxPlacementCamera), "placementDefaultPos");
        private static readonly System.Reflection.FieldInfo PlacementStart = HarmonyLib.AccessTools.Field(typeof(SandboxPlacementCamera), "cameraPlacementStartPosition");
        private static readonly System.Reflection.FieldInfo PlacementRotation = HarmonyLib.AccessTools.Field(typeof(SandboxPlacementCamera), "m_freelookStartRotation");
        private static readonly System.Reflection.FieldInfo TeamLineOffset = HarmonyLib.AccessTools.Field(typeof(SceneSettings), "offset");
        /// <summary>
        /// Reflected values are kept as boxed objects so Dispose can pass them back to SetValue
        /// exactly as they were read.
        /// </summary>
        private sealed class CameraSnapshot { internal CameraMovement Camera; internal object Center, Radius, RadiusSquared, HeightMultiplier; internal Vector3 Velocity; }
        private sealed class PlacementSnapshot { internal SandboxPlacementCamera Camera; internal Vector3 Position; internal Quaternion Rotation; internal object DefaultPosition, StartPosition, FreeLookRotation; }
        private sealed class RendererSnapshot { internal Renderer Renderer; internal bool Enabled; }
        private readonly List<CameraSnapshot> _cameras = new List<CameraSnapshot>();
        private readonly List<PlacementSnapshot> _placementCameras = new List<PlacementSnapshot>();
        private readonly List<RendererSnapshot> _hostRenderers = new List<RendererSnapshot>();
        /// <summary>
        /// Holds "scene/renderer" names for renderers that were visible in a scene other than the
        /// map scene and were hidden. It is capped at 12 entries.
        /// </summary>
        public readonly List<string> HiddenElsewhere = new List<string>();
        private MapSettings _map;
        private SceneSettings _teamSettings;
        private TeamEdge.EdgeType _teamEdgeType;
        private float _teamRotation;
        private bool _teamSwapped, _newPlacementSystem;
        private Vector3 _teamOffset;
        private Vector3 _mapCenter;
        /// <summary>
        /// _setKillHeight is the map instance's value and _killHeight is the static
        /// MapSettings.KillHeight. They are saved and restored separately.
        /// </summary>
        private float _mapRadius, _mapHeightMultiplier, _setKillHeight, _killHeight;
        /// <summary>
        /// This is the active scene when Apply ran. Dispose restores the team divider, cameras and
        /// static kill height only while this same scene is still active.
        /// </summary>
        private int _sceneHandle;
        private bool _disposed;

        /// <summary>
        /// If Apply throws partway through, Dispose undoes whatever was snapshotted so far before
        /// the exception is rethrown. Every snapshot field is filled before its target is changed,
        /// so a partial restore only writes back known values.
        /// </summary>
        public static SiegeSceneSettings Create(Vector3 origin, Transform arena = null, bool playerIsAttacker = true)
        {
            SiegeSceneSettings settings = new SiegeSceneSettings();
            try { settings.Apply(origin, arena, playerIsAttacker); return settings; }
            catch { settings.Dispose(); throw; }
        }

        private void Apply(Vector3 origin, Transform arena, bool playerIsAttacker)
        {
            // The origin becomes the map centre, the camera centre and the base of the kill
            // height, so NaN or infinite components are rejected before anything is touched.
            if (float.IsNaN(origin.x) || float.IsNaN(origin.y) || float.IsNaN(origin.z) || float.IsInfinity(origin.x) || float.IsInfinity(origin.y) || float.IsInfinity(origin.z)) throw new ArgumentException("Invalid siege camera origin.", "origin");
            // All camera and placement reflection fields must resolve before any state is changed,
            // so an unsupported game version fails with nothing modified.
            if (CameraCenter == null || CameraRadius == null || CameraRadiusSquared == null || CameraHeightMultiplier == null || PlacementDefault == null || PlacementStart == null || PlacementRotation == null)
                throw new InvalidOperationException("The installed TABS camera bounds API is not supported.");
            _map = MapSettings.Instance; if (_map == null) throw new InvalidOperationException("The siege scene has no native map settings.");
            _sceneHandle = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
            // The originals must be read before ConfigureTeamDivider and the writes below run, or
            // Dispose would restore the siege values.
            _mapCenter = _map.m_mapCenter; _mapRadius = _map.m_mapRadius; _mapHeightMultiplier = _map.mapRadiusYMultiplier; _setKillHeight = _map.setKillHeight; _killHeight = MapSettings.KillHeight;
            ConfigureTeamDivider(origin, playerIsAttacker);
            // The map becomes a 210-unit radius around the origin, with a kill height 15 units
            // below it. For example, origin.y = 4 gives a kill height of -11, set on both the
            // instance and the static field.
            _map.m_mapCenter = origin; _map.m_mapRadius = 210f; _map.mapRadiusYMultiplier = 2f; _map.setKillHeight = MapSettings.KillHeight = origin.y - 15f;
            // Placement cameras are only snapshotted here, not changed. Their transforms and
            // private start values are kept so Dispose can put them back.
            foreach (SandboxPlacementCamera placement in UnityEngine.Object.FindObjectsOfType<SandboxPlacementCamera>())
                _placementCameras.Add(new PlacementSnapshot { Camera = placement, Position = placement.transform.position, Rotation = placement.transform.rotation, DefaultPosition = PlacementDefault.GetValue(placement), StartPosition = PlacementStart.GetValue(placement), FreeLookRotation = PlacementRotation.GetValue(placement) });
            foreach (CameraMovement camera in UnityEngine.Object.FindObjectsOfType<CameraMovement>())
            {
                CameraSnapshot snapshot = new CameraSnapshot { Camera = camera, Center = CameraCenter.GetValue(camera), Radius = CameraRadius.GetValue(camera), RadiusSquared = CameraRadiusSquared.GetValue(camera), HeightMultiplier = CameraHeightMultiplier.GetValue(camera), Velocity = camera.Velocity };
                // Each camera's bounds follow the map: radius 210, squared radius 44100 and height
                // multiplier 0.5. Velocity is zeroed so the camera does not carry momentum into
                // the siege.
                _cameras.Add(snapshot); CameraCenter.SetValue(camera, origin); CameraRadius.SetValue(camera, 210f); CameraRadiusSquared.SetValue(camera, 210f * 210f); CameraHeightMultiplier.SetValue(camera, 0.5f); camera.Velocity = Vector3.zero;
            }
            // Host scenery is hidden only when an arena transform is given. Renderers under the
            // arena stay visible.
            if (arena != null) HideHostScenery(arena);
        }

        // Native units read this divider line. Align it with the siege walls.
        private void ConfigureTeamDivider(Vector3 origin, bool playerIsAttacker)
        {
            // The field must be a Vector3 because its value is cast and written back as one below.
            if (TeamLineOffset == null || TeamLineOffset.FieldType != typeof(Vector3)) throw new InvalidOperationException("The installed TABS team divider API is not supported.");
            SceneSettings settings = SceneSettings.Instance; if (settings == null) throw new InvalidOperationException("The siege scene has no native team divider settings.");
            _teamEdgeType = settings.m_EdgeType; _teamRotation = settings.m_Rotation; _teamSwapped = settings.m_TeamIsSwapped; _newPlacementSystem = settings.m_UseNewPlacementSystem;
            // _teamSettings is assigned only after every original value is read, so Dispose never
            // restores a half-filled snapshot.
            _teamOffset = (Vector3)TeamLineOffset.GetValue(settings); _teamSettings = settings;
            // The divider is rotated 90 degrees through the origin. m_TeamIsSwapped follows
            // playerIsAttacker, which decides which team owns each side.
            settings.m_UseNewPlacementSystem = true; settings.m_EdgeType = default(TeamEdge.EdgeType); settings.m_Rotation = 90f; settings.m_TeamIsSwapped = playerIsAttacker; TeamLineOffset.SetValue(settings, origin);
            // The line points are read back only to check that the settings took effect. The
            // rotation passed by ref to GetTeamTerritory is not used.
            Vector3[] line = settings.GetLinePoints(); Quaternion unused = default(Quaternion);
            // Two test points sit 40 units behind the wall (negative z) for the attacker and 40
            // units in front of it (positive z) for the defender.
            SceneSettings.TeamRequestReslut attacker = SceneSettings.GetTeamTerritory(origin + Vector3.back * 40f, ref unused), defender = SceneSettings.GetTeamTerritory(origin + Vector3.forward * 40f, ref unused);
            // The line must have two points, both within 0.05 of origin.z and at least 1900 apart
            // in x. Both test points must be placeable, and the attacker side must be Red when the
            // player attacks and Blue otherwise. For example, with origin.z = 100, ends at z
            // 100.02 and 99.97 pass, but 100.1 fails and Create then restores everything.
            if (line == null || line.Length != 2 || Math.Abs(line[0].z - origin.z) > 0.05f || Math.Abs(line[1].z - origin.z) > 0.05f || Math.Abs(line[0].x - line[1].x) < 1900f || !attacker.CanPlace || !defender.CanPlace || attacker.Team != (playerIsAttacker ? Landfall.TABS.Team.Red : Landfall.TABS.Team.Blue) || defender.Team != (playerIsAttacker ? Landfall.TABS.Team.Blue : Landfall.TABS.Team.Red))
                throw new InvalidOperationException("The native team divider could not be aligned with the siege walls.");
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true for the map scene or for any other
        /// valid, loaded scene except DontDestroyOnLoad.
        /// </summary>
        private static bool IsHostScene(UnityEngine.SceneManagement.Scene scene, int mapScene) { return scene.handle == mapScene || scene.IsValid() && scene.isLoaded && scene.name != "DontDestroyOnLoad"; }
        private void HideHostScenery(Transform arena)
        {
            // If no layer is named UI, NameToLayer returns -1 and the layer test never matches.
            int uiLayer = LayerMask.NameToLayer("UI");
            // A renderer is skipped if it is not a mesh or skinned mesh, lies outside the host
            // scenes, sits under the arena, is on the UI layer, or belongs to a Unit.
            foreach (Renderer renderer in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                // Only mesh and skinned mesh renderers count as scenery.
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer) || !IsHostScene(renderer.gameObject.scene, _sceneHandle) || renderer.transform.IsChildOf(arena) || renderer.gameObject.layer == uiLayer || renderer.GetComponentInParent<Unit>() != null) continue;
                // Walks every ancestor looking for a component found by the type name "Canvas", so
                // renderers inside UI canvases are left alone.
                bool ui = false; for (Transform t = renderer.transform; t != null; t = t.parent) if (t.GetComponent("Canvas") != null) { ui = true; break; }
                if (ui) continue;
                // The earlier enabled state is recorded even when it is false, so renderers that
                // were already off stay off after Dispose.
                _hostRenderers.Add(new RendererSnapshot { Renderer = renderer, Enabled = renderer.enabled });
                // Only renderers that were visible and come from a scene other than the map scene
                // are named here, and at most 12 of them.
                if (renderer.gameObject.scene.handle != _sceneHandle && renderer.enabled && HiddenElsewhere.Count < 12) HiddenElsewhere.Add(renderer.gameObject.scene.name + "/" + renderer.name);
                renderer.enabled = false;
            }
        }

        public void Dispose()
        {
            // Repeated calls do nothing after the first, including the Dispose made by Create on
            // failure.
            if (_disposed) return; _disposed = true;
            // Renderers are restored whatever scene is active. The null check also skips renderers
            // that Unity has destroyed since.
            foreach (RendererSnapshot snapshot in _hostRenderers) if (snapshot.Renderer != null) snapshot.Renderer.enabled = snapshot.Enabled;
            _hostRenderers.Clear();
            // If another scene is now active, the team divider, cameras and placement cameras are
            // not written back. Their snapshot lists are still cleared.
            bool originalSceneActive = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle == _sceneHandle;
            if (_teamSettings != null && originalSceneActive) { _teamSettings.m_EdgeType = _teamEdgeType; _teamSettings.m_Rotation = _teamRotation; _teamSettings.m_TeamIsSwapped = _teamSwapped; _teamSettings.m_UseNewPlacementSystem = _newPlacementSystem; TeamLineOffset.SetValue(_teamSettings, _teamOffset); }
            _teamSettings = null;
            foreach (CameraSnapshot snapshot in _cameras)
            {
                if (snapshot.Camera == null || !originalSceneActive) continue;
                CameraCenter.SetValue(snapshot.Camera, snapshot.Center); CameraRadius.SetValue(snapshot.Camera, snapshot.Radius); CameraRadiusSquared.SetValue(snapshot.Camera, snapshot.RadiusSquared); CameraHeightMultiplier.SetValue(snapshot.Camera, snapshot.HeightMultiplier); snapshot.Camera.Velocity = snapshot.Velocity;
            }
            _cameras.Clear();
            foreach (PlacementSnapshot snapshot in _placementCameras)
            {
                if (snapshot.Camera == null || !originalSceneActive) continue;
                snapshot.Camera.transform.position = snapshot.Position; snapshot.Camera.transform.rotation = snapshot.Rotation; PlacementDefault.SetValue(snapshot.Camera, snapshot.DefaultPosition); PlacementStart.SetValue(snapshot.Camera, snapshot.StartPosition); PlacementRotation.SetValue(snapshot.Camera, snapshot.FreeLookRotation);
                // This runs after the transform rotation is restored, so the look component is set
                // from the restored rotation.
                MouseLook look = snapshot.Camera.GetComponent<MouseLook>(); if (look != null) look.SetRotationToCurrent();
            }
            _placementCameras.Clear();
            // _map is null only when Apply failed before it found the map settings. In that case
            // no map fields were changed.
            if (_map == null) return;
            // The instance map fields are always restored. The static kill height is restored only
            // while this instance is still current and the original scene is active.
            _map.m_mapCenter = _mapCenter; _map.m_mapRadius = _mapRadius; _map.mapRadiusYMultiplier = _mapHeightMultiplier; _map.setKillHeight = _setKillHeight; if (MapSettings.Instance == _map && originalSceneActive) MapSettings.KillHeight = _killHeight;
        }
    }

    /// <summary>
    /// Draws the player's siege UI on the campaign map. It holds no state of its own beyond its
    /// host.
    /// </summary>
    internal sealed class SiegesPanel
    {
        private readonly CampaignUi Ui;
        internal SiegesPanel(CampaignUi host) { Ui = host; }
        /// <summary>
        /// These read-only wrappers mirror host fields. Every change is written through Ui so the
        /// state stays shared with the rest of CampaignUi.
        /// </summary>
        private Core.Campaign.Campaign C { get { return Ui.C; } }
        private GUIStyle _heading { get { return Ui._heading; } }
        private bool _mapPointerOverUi { get { return Ui._mapPointerOverUi; } }
        private GUIStyle _muted { get { return Ui._muted; } }
        private int _siegeBuildSlot { get { return Ui._siegeBuildSlot; } }
        private CampaignUi.SiegeReviewAction _siegeReviewAction { get { return Ui._siegeReviewAction; } }
        private string _siegeReviewId { get { return Ui._siegeReviewId; } }
        private string _siegeReviewOwner { get { return Ui._siegeReviewOwner; } }
        private SiegeCapturePolicy _siegeReviewPolicy { get { return Ui._siegeReviewPolicy; } }
        private string _siegeReviewSettlement { get { return Ui._siegeReviewSettlement; } }
        private bool _siegeWorksExpanded { get { return Ui._siegeWorksExpanded; } }
        private string _siegeWorksId { get { return Ui._siegeWorksId; } }
        private UiSkin _skin { get { return Ui._skin; } }

        /// <summary>
        /// The review dialog is open whenever a review action is set. ResetSiegeView closes it by
        /// setting the action back to None.
        /// </summary>
        internal bool SiegeConfirmationOpen { get { return _siegeReviewAction != CampaignUi.SiegeReviewAction.None; } }

        internal bool SiegeHudVisible
        {
            get
            {
                // The HUD is hidden when there is no campaign, no player siege, or the siege has
                // Ended.
                return C?.PlayerSiege != null && C.PlayerSiege.Stage != SiegeStage.Ended;
            }
        }

        internal Rect SiegeHudRect
        {
            get
            {
                // When collapsed, the HUD is a 330×138 box centred over the clock with an 8-pixel
                // gap (146 - 138). When expanded, it spans from map.x + 24 to map.xMax - 338, at
                // least 640 wide, and its height is clamped to 420–900. For example, map.y = 0 and
                // clock.y = 800 give a height of 696, with the top at 96.
                Rect clock = Ui.MapClockRect;
                if (!Ui.SiegeWorksExpanded)
                    return new Rect(clock.center.x - 165f, clock.y - 146f, 330f, 138f);
                Rect map = Ui._mapRect;
                float x = map.x + 24f, right = map.xMax - 338f;
                float width = Mathf.Max(640f, right - x), height = Mathf.Clamp(clock.y - 8f - (map.y + 96f), 420f, 900f);
                return new Rect(x, clock.y - height - 8f, width, height);
            }
        }

        internal void ResetSiegeView()
        {
            // This returns the review to its idle defaults: no action, the Occupy policy and empty
            // identity strings, which no siege will match.
            Ui._siegeReviewAction = CampaignUi.SiegeReviewAction.None; Ui._siegeReviewPolicy = SiegeCapturePolicy.Occupy;
            Ui._siegeReviewId = Ui._siegeReviewSettlement = Ui._siegeReviewOwner = "";
            Ui.ResetSiegeWorksView();
        }

        internal bool DismissSiegeConfirmation()
        {
            // Returns whether the dismissal was consumed, so the caller can tell if Escape closed
            // this dialog.
            if (!SiegeConfirmationOpen) return false;
            ResetSiegeView();
            return true;
        }

        internal string SiegeStakes(Settlement settlement)
        {
            // The 360 minutes used here match the camp preparation length used for the HUD
            // progress bar and countdown.
            return "Besiege " + settlement.Name + ". Prepare a camp for " + CampaignUi.RaidTime(360L) +
                " after you arrive. Queue artillery, two towers and a ram; engineering speeds them up once camp is made. Knock out their engines, then the walls, before you storm or demand surrender. You still eat, and can be attacked. Win and it's yours, with its villages under the same owner. Choose to occupy or pillage before you commit. Pull out and you lose the camp and engines.";
        }

        internal void BeginSiegeReview(CampaignUi.SiegeReviewAction action)
        {
            // A review can only start from the Ready stage and only when the reason check returns
            // an empty string. An empty reason means the action is allowed.
            SiegeState state = C.PlayerSiege; if (state?.Stage != SiegeStage.Ready) return;
            // Assault uses the assault check. Any other action falls to the surrender check.
            string reason = action == CampaignUi.SiegeReviewAction.Assault ? C.SiegeAssaultReason() : C.SiegeSurrenderReason();
            if (reason.Length > 0) return;
            // The siege id, settlement and owner are recorded so DrawSiegeConfirmation can detect
            // a changed siege. The policy always starts at Occupy.
            Ui._siegeReviewAction = action; Ui._siegeReviewPolicy = SiegeCapturePolicy.Occupy; Ui._siegeReviewId = state.Id; Ui._siegeReviewSettlement = state.SettlementId; Ui._siegeReviewOwner = state.OwnerClanId;
        }

        internal void DrawSiegeMapMarker(Settlement settlement, Vector2 position, float settlementSize)
        {
            SiegeState state = C.SiegeForSettlement(settlement.Id);
            if (state == null || state.Stage == SiegeStage.Ended) return;
            // The marker sits 5 pixels to the right of the settlement icon and is centred
            // vertically on its position. The tooltip is dropped while the pointer is over UI.
            Rect marker = new Rect(position.x + settlementSize / 2f + 5f, position.y - 12f, 24f, 24f);
            _skin.Token(new Rect(marker.x - 2f, marker.y - 2f, 28f, 28f), UiSkin.Vermilion);
            Ui.Icon(new Rect(marker.x + 2f, marker.y + 2f, 20f, 20f), UiIcon.Siege, Ui.Brass, _mapPointerOverUi ? null : (state.Stage == SiegeStage.Marching ? "Siege army approaching " : "Siege of ") + settlement.Name);
        }

        internal void DrawSiegeHud()
        {
            // The works camp view is disposed before the early return, so it closes as soon as the
            // HUD hides or collapses.
            if (!SiegeHudVisible || !Ui.SiegeWorksExpanded) Ui.SiegeWorksPanel.DisposeCampView();
            if (!SiegeHudVisible) return;
            SiegeState state = C.PlayerSiege;
            Settlement settlement = C.State.Settlements.Get(state.SettlementId);
            Party player = C.State.PlayerParty;
            if (settlement == null || player == null) return;
            bool enRoute = state.Stage == SiegeStage.Marching, engaged = state.Stage == SiegeStage.Ready, assault = state.Stage == SiegeStage.Assault;
            // When a different siege appears, the chosen build slot resets to -1 for the new
            // siege.
            if (_siegeWorksId != state.Id) { Ui._siegeWorksId = state.Id; Ui._siegeBuildSlot = -1; }
            bool works = Ui.SiegeWorksExpanded;
            // The slot is read after the reset above, so a new siege never reuses an old
            // selection.
            int buildSlot = _siegeBuildSlot;
            Rect right = SiegeHudRect; Ui.Board(right, true);
            Ui.Icon(new Rect(right.x + 12f, right.y + 10f, 24f, 24f), enRoute ? UiIcon.Road : UiIcon.Siege, Ui.Brass);
            GUI.Label(new Rect(right.x + 46f, right.y + 9f, right.width - 134f, 26f), new GUIContent(CampaignUi.Trim(settlement.Name, works ? 29 : 20), "Siege of " + settlement.Name), _heading);
            // Expanding the works is disabled while marching or during an assault.
            if (Ui.IconButton(new Rect(right.xMax - 80f, right.y + 7f, 30f, 30f), works ? UiIcon.Collapse : UiIcon.Expand, "", works ? "Collapse siege works." : "Show siege construction and bombardment.", !enRoute && !assault)) Ui._siegeWorksExpanded = !_siegeWorksExpanded;
            // After the lift command, the rest of the HUD is not drawn for a siege that may have
            // just ended.
            if (Ui.IconButton(new Rect(right.xMax - 44f, right.y + 7f, 34f, 30f), UiIcon.Stop, "", "Lift the siege. The camp and engines are lost.", !assault)) { Ui.NotifyCommand(C.AbandonSiege()); return; }
            // Preparation takes 360 campaign minutes. For example, 90 minutes gives 0.25, shown as
            // "25%".
            float prepProgress = Mathf.Clamp01((float)state.PreparationMinutes / 360f);
            // Any stage other than Marching, Ready or Assault counts as making camp and shows the
            // percentage.
            string phase = enRoute ? "Marching" : engaged ? "Ready" : assault ? "Assault" : prepProgress.ToString("P0");
            // While Ready with works, this counts down the 30-minute volley interval. While making
            // camp, it shows the remaining preparation rounded up, so 100.5 minutes done shows
            // 260.
            string time = enRoute ? Vec2.Distance(player.Position, settlement.Position).ToString("0.0") + " km" : engaged ? state.Works == null ? "Camp ready" : CampaignUi.SiegeWorkTime(30.0 - state.Works.BombardmentMinutes) : assault ? "In battle" : CampaignUi.RaidTime((long)Math.Ceiling(Math.Max(0.0, 360.0 - state.PreparationMinutes)));
            // Two columns with 12-pixel outer margins and a 10-pixel gap: the left column ends at
            // centre - 5 and the right starts at centre + 5.
            float cw = (right.width - 34f) / 2f, rx = right.x + right.width / 2f + 5f;
            Ui.IconValue(new Rect(right.x + 12f, right.y + 39f, cw, 24f), enRoute ? UiIcon.Travel : engaged ? UiIcon.Engine : UiIcon.Warning, phase, enRoute ? "On the way to make camp." : engaged ? "Camp ready. Let time pass to build and bombard, or plan an assault below." : assault ? "The assault is under way." : "Making camp. Queue engines now; building starts once camp is up. Let time pass.");
            Ui.IconValue(new Rect(rx, right.y + 39f, cw, 24f), enRoute ? UiIcon.Road : engaged && state.Works != null ? UiIcon.Bombard : UiIcon.Clock, time, enRoute ? "As the crow flies." : engaged && state.Works != null ? "Next volley in. Finished engines fire every " + 30d.ToString("0") + " campaign minutes while time passes." : "Time left to make camp. You have to stay put.");
            Ui.IconValue(new Rect(right.x + 12f, right.y + 67f, cw, 24f), UiIcon.Shield, C.SiegeDefenders(settlement).ToString(), "Fit garrison, militia and defending parties inside.");
            Ui.IconValue(new Rect(rx, right.y + 67f, cw, 24f), UiIcon.Food, C.FoodSupply(player).ToString("0.#") + " / " + C.SettlementFood(settlement).ToString("0.#"), "Food: your warband (" + C.FoodSupplyBreakdown(player) + ") / food in the market. Wages and food keep going during the siege. They'll surrender once the camp has stood a day, their food is gone and you're at least twice their strength. An empty holding gives up as soon as camp is made.");
            Ui.ProgressBar(new Rect(right.x + 12f, right.y + 95f, right.width - 24f, 4f), enRoute ? 0f : prepProgress);
            if (works) Ui.DrawSiegeWorks(right, state, buildSlot);
            // An empty reason means the action is allowed. Both buttons need the Ready stage and
            // an empty reason, and the reason doubles as the tooltip.
            string assaultReason = C.SiegeAssaultReason();
            string surrenderReason = C.SiegeSurrenderReason();
            if (Ui.IconButton(new Rect(right.x + 12f, right.yMax - 33f, cw, 27f), UiIcon.Sword, "Assault", assaultReason.Length > 0 ? assaultReason : "Settle what happens to the place and how you'll go in, then fight.", state.Stage == SiegeStage.Ready && assaultReason.Length == 0)) BeginSiegeReview(CampaignUi.SiegeReviewAction.Assault);
            if (Ui.IconButton(new Rect(rx, right.yMax - 33f, cw, 27f), UiIcon.Flag, "Surrender", surrenderReason.Length > 0 ? surrenderReason : "Settle what happens to the place, then demand surrender.", state.Stage == SiegeStage.Ready && surrenderReason.Length == 0)) BeginSiegeReview(CampaignUi.SiegeReviewAction.Surrender);
        }

        internal void DrawSiegeConfirmation(float w, float h)
        {
            if (!SiegeConfirmationOpen) return;
            SiegeState state = C.PlayerSiege;
            Settlement settlement = C.State.Settlements.Get(_siegeReviewSettlement);
            bool surrender = _siegeReviewAction == CampaignUi.SiegeReviewAction.Surrender;
            // This is rechecked on every frame. If the siege id, settlement or owner differs from
            // the recorded review, or the settlement has changed hands, the stale-siege message
            // blocks confirmation.
            string reason = state == null || state.Id != _siegeReviewId || state.SettlementId != _siegeReviewSettlement || state.OwnerClanId != _siegeReviewOwner || settlement == null || settlement.OwnerClanId != _siegeReviewOwner
                ? "The siege changed. Go back to the map and check again." : surrender ? C.SiegeSurrenderReason() : C.SiegeAssaultReason();
            Ui.Dim(w, h);
            Rect r = Ui.Center(w, h, 650f, 430f); Ui.Document(r, PaperKind.Charter, UiSkin.Vermilion);
            string title = (surrender ? "Demand surrender" : "Assault") + " · " + (settlement?.Name ?? "Unavailable holding");
            Ui.DocTitle(new Rect(r.x + 74f, r.y + 20f, r.width - 134f, 36f), CampaignUi.Trim(title, 45), surrender ? UiIcon.Surrender : UiIcon.Siege, title, 52f);
            // Closing returns at once so none of the cleared review is drawn.
            if (Ui.IconButton(new Rect(r.xMax - 50f, r.y + 17f, 32f, 32f), UiIcon.Close, "", "Cancel this review. [Escape]")) { ResetSiegeView(); return; }
            Ui.IconValue(new Rect(r.x + 24f, r.y + 70f, 288f, 28f), UiIcon.Shield, (settlement == null ? 0 : C.SiegeDefenders(settlement)).ToString(), "Fit garrison, militia and defenders inside.");
            Ui.IconValue(new Rect(r.x + 338f, r.y + 70f, 288f, 28f), surrender ? UiIcon.Message : UiIcon.Sword, surrender ? "Negotiated capture" : "Battlefield assault", surrender ? "An empty holding surrenders once camp is made. Otherwise they need to have gone a day without food, with you at twice their strength. Checked again when you confirm." : Ui.SiegeAssaultPreparationHint(state), Ui.Muted);
            Ui.SectionLabel(new Rect(r.x + 24f, r.y + 112f, r.width - 48f, 20f), "On capture");
            DrawSiegePolicy(new Rect(r.x + 24f, r.y + 141f, 294f, 110f), SiegeCapturePolicy.Occupy);
            DrawSiegePolicy(new Rect(r.x + 332f, r.y + 141f, 294f, 110f), SiegeCapturePolicy.Pillage);
            Ui.IconValue(new Rect(r.x + 24f, r.y + 267f, r.width - 48f, 28f), UiIcon.Castle, "Your clan gains the holding", "You get the fort and its villages under the same owner. Buildings and dungeons stay; your people held there go free, governors leave and unfinished projects are lost. This only applies if you win or they surrender.", Ui.Muted);
            if (reason.Length > 0) Ui.IconValue(new Rect(r.x + 24f, r.y + 305f, r.width - 48f, 28f), UiIcon.Warning, CampaignUi.Trim(reason, 65), reason, Ui.Muted);
            Ui.Divider(r.x + 24f, r.yMax - 78f, r.width - 48f);
            if (Ui.IconButton(new Rect(r.x + 24f, r.yMax - 60f, 184f, 38f), UiIcon.Back, "Back", "Back to camp without an order.")) ResetSiegeView();
            // A null reason is turned into an empty string so the length checks below are safe.
            string buttonReason = string.IsNullOrEmpty(reason) ? "" : reason;
            if (Ui.IconButton(new Rect(r.xMax - 330f, r.yMax - 60f, 306f, 38f), surrender ? UiIcon.Surrender : UiIcon.Sword, surrender ? "Demand surrender" : "Begin assault", buttonReason.Length > 0 ? buttonReason : "Confirm " + (_siegeReviewPolicy == SiegeCapturePolicy.Occupy ? "occupation" : "pillage") + " on capture.", buttonReason.Length == 0, true))
            {
                // The chosen capture policy goes with the command. The dialog closes only if the
                // command succeeds, so a failure leaves it open with the feedback shown.
                CommandResult result = surrender ? C.DemandSiegeSurrender(_siegeReviewPolicy) : C.AssaultSettlement(_siegeReviewPolicy);
                Ui.CommandFeedback(result); if (result.Ok) ResetSiegeView();
            }
        }

        /// <summary>
        /// Each policy card is a selectable button that stores its policy on the host. The selected
        /// card gets a brass outline.
        /// </summary>
        internal void DrawSiegePolicy(Rect r, SiegeCapturePolicy policy)
        {
            bool occupy = policy == SiegeCapturePolicy.Occupy;
            bool sel = _siegeReviewPolicy == policy;
            Ui.Surface(r); if (sel) Ui.Outline(r, Ui.Brass);
            string description = occupy ? "No looting. Loyalty −10 and security −5 (not below zero). Markets and prosperity untouched." : "Take up to 300 denars (no more than a quarter of the market's money, or what your treasury can hold). Prosperity −15%, loyalty −30, security −20 (not below zero). Market stock stays.";
            if (Ui.IconButton(new Rect(r.x + 10f, r.y + 10f, r.width - 20f, 34f), occupy ? UiIcon.Shield : UiIcon.Gold, occupy ? "Occupy" : "Pillage", description, true, sel)) Ui._siegeReviewPolicy = policy;
            GUI.Label(new Rect(r.x + 14f, r.y + 55f, r.width - 28f, 46f), occupy ? "No treasury loot\nLoyalty −10 · Security −5" : "Up to 300 gold · Prosperity −15%\nLoyalty −30 · Security −20", _muted);
            // The hint covers the summary label so the full description also appears over the
            // short text.
            Ui.Hint(new Rect(r.x + 10f, r.y + 51f, r.width - 20f, 52f), description);
        }
    }
}
