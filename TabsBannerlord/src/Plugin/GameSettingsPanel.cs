/*
 * Holds two deployment and settings helpers. GameSettingsPanel moves the host UI into and out of
 * the game settings screen: OpenGameSettings asks GameSettings to open and records where to
 * return, DrawGameSettingsScreen lets Escape close it, and UpdateGameSettings notices the close
 * and routes back. DeploymentNativeControl captures the placement brush, camera and placement UI
 * state when created. Each Tick while it lives re-asserts the hidden UI, stopped brush and chosen
 * camera movement. Dispose puts the captured values back, provided the same game mode and camera
 * are still active. All reflected members fall back to defaults when a field or method cannot be
 * found.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// The model-backed game settings staged for the campaign, opened from the start screen before a save
    /// exists and from the campaign page while one does. Extracted from CampaignUi; state stays there.
    /// </summary>
    internal sealed class GameSettingsPanel
    {
        /// <summary>
        /// Every property below reads through to the host on each access, so this panel keeps no
        /// copy that could drift from the host's state.
        /// </summary>
        private readonly CampaignUi Ui; // host UI; every widget, theme colour and helper routes through it
        internal GameSettingsPanel(CampaignUi host) { Ui = host; }

        private Campaign C => Ui.C;
        private UiScreen Screen => Ui.Screen;
        private BannerlordPlugin _p => Ui._p;
        private UiScreen _settingsReturn => Ui._settingsReturn;
        private GUIStyle _small => Ui._small; // shared UI theme instances, owned by the host
        private List<(string Text, float Until, string Model)> _toasts => Ui._toasts;

        internal void OpenGameSettings()
        {
            // Re-entry is ignored so a second open does not overwrite the recorded return screen
            // with GameSettings itself.
            if (Screen == UiScreen.GameSettings) return;
            string failure = GameSettings.Open();
            // A non-empty string from Open means the settings could not open; the message goes to
            // the plugin notice and to a toast that expires five seconds of unscaled time later,
            // and the screen stays where it was.
            if (failure.Length > 0) { _p.Notice = failure; _toasts.Add((failure, Time.unscaledTime + 5, null)); return; }
            // The map is only a valid return target when it is the current screen and a campaign
            // exists; every other origin returns to the start screen.
            Ui._settingsReturn = Screen == UiScreen.Map && C != null ? UiScreen.Map : UiScreen.Start;
            Ui._saveOpen = false; Ui.SuspendMap(); Ui.ClearHeroRetrainingReview(); Ui.Screen = UiScreen.GameSettings;
        }
        internal void UpdateGameSettings()
        {
            // Runs every update but only acts after the settings screen is showing and
            // GameSettings reports it is no longer open, for example after the Escape handling in
            // DrawGameSettingsScreen closed it.
            if (Screen != UiScreen.GameSettings || GameSettings.IsOpen) return;
            GameSettings.Forget();
            // The campaign is checked again because it may be gone by the time settings close; in
            // that case the start screen opens even if the map was recorded.
            if (_settingsReturn == UiScreen.Map && C != null) Ui.OpenMap(); else Ui.OpenStartScreen();
        }
        internal void DrawGameSettingsScreen(float w, float h)
        {
            Event current = Event.current;
            // Escape is left alone while a settings popup is open so the popup gets it first;
            // otherwise it closes settings and Use consumes the event so no later GUI code in this
            // frame reacts to the same key.
            if (current.type == EventType.KeyDown && current.keyCode == KeyCode.Escape && !GameSettings.PopupOpen)
            {
                GameSettings.Close(); current.Use();
            }
            GUI.Label(new Rect(16, h - 30, 640, 24), "Game settings · Back or Escape returns to your campaign", _small);
        }
    }

    /// <summary>
    /// Hands deployment over to the native placement camera while hiding the placement UI, and restores
    /// the brush, camera and UI state it changed when disposed.
    /// </summary>
    internal sealed class DeploymentNativeControl : IDisposable
    {
        /// <summary>
        /// AccessTools lookups return null when a member is missing; each use below goes through a
        /// null-conditional or a null check so deployment still works, just with fallback values.
        /// </summary>
        private static readonly System.Reflection.FieldInfo BrushUpdates = HarmonyLib.AccessTools.Field(typeof(Landfall.TABS.UnitPlacement.UnitPlacementBrush), "m_shouldUpdate");
        private static readonly System.Reflection.FieldInfo CameraAllowed = HarmonyLib.AccessTools.Field(typeof(Landfall.TABS.SandboxPlacementCamera), "m_AllowMovement");
        private static readonly System.Reflection.FieldInfo CameraMotion = HarmonyLib.AccessTools.Field(typeof(Landfall.TABS.SandboxPlacementCamera), "m_cameraMovement");
        private static readonly System.Reflection.FieldInfo PlacementForce = HarmonyLib.AccessTools.Field(typeof(Landfall.TABS.SandboxPlacementCamera), "m_PlacementCameraForce");
        private static readonly System.Reflection.PropertyInfo PlacementUi = HarmonyLib.AccessTools.Property(typeof(Landfall.TABS.GameMode.BaseGameMode), "PlacementUI");
        private static readonly System.Reflection.MethodInfo EnterFreeLook = HarmonyLib.AccessTools.Method(typeof(Landfall.TABS.GameMode.BaseGameMode), "EnterFreelook");
        private static readonly System.Reflection.MethodInfo ExitFreeLook = HarmonyLib.AccessTools.Method(typeof(Landfall.TABS.GameMode.BaseGameMode), "ExitFreeLook");

        private readonly Landfall.TABS.GameMode.BaseGameMode _mode;
        private readonly Landfall.TABS.UnitPlacement.UnitPlacementBrush _brush;
        private readonly Landfall.TABS.SandboxPlacementCamera _camera;
        /// <summary>
        /// The fields from here to _alpha hold the values captured at construction, which Dispose
        /// writes back.
        /// </summary>
        private readonly bool _brushWasUpdating;
        private readonly bool _cameraWasAllowed;
        private readonly CameraMovement _motion;
        private readonly float _placementForce;
        private readonly CanvasGroup _ui;
        private readonly bool _interactable;
        private readonly bool _raycasts;
        private readonly float _alpha;
        private bool _disposed;
        private bool _pointerFreed;
        /// <summary>
        /// Counts ticks the camera stays locked after the pointer was freed, so the frame that
        /// releases the pointer does not also move the camera.
        /// </summary>
        private int _settleFrames;
        private Landfall.TABS.CursorManager _cursorManager;
        private bool _cursorManagerPaused;

        /// <summary>
        /// Disables the game's cursor manager only if it was enabled, and records that it did so;
        /// resuming re-enables only a manager this instance disabled. Any exception clears the flag
        /// rather than propagating out of a per-frame call.
        /// </summary>
        private void PauseCursorManager(bool pause)
        {
            try
            {
                if (pause && !_cursorManagerPaused)
                {
                    if (_cursorManager == null) _cursorManager = UnityEngine.Object.FindObjectOfType<Landfall.TABS.CursorManager>();
                    if (_cursorManager != null && _cursorManager.enabled) { _cursorManager.enabled = false; _cursorManagerPaused = true; }
                }
                else if (!pause && _cursorManagerPaused)
                {
                    _cursorManagerPaused = false;
                    if (_cursorManager != null) _cursorManager.enabled = true;
                }
            }
            catch (Exception) { _cursorManagerPaused = false; }
        }

        public static DeploymentNativeControl Enter() { return new DeploymentNativeControl(); }

        /// <summary>
        /// During placement the team's budget is read before removal and written back in a finally
        /// block, so whatever removal does to the budget is undone even if removal throws. Outside
        /// placement, or with no budget, the unit is removed plainly.
        /// </summary>
        public static void RemoveUnit(Landfall.TABS.Unit unit)
        {
            if (unit == null) return;
            Landfall.TABS.Budget.BattleBudget budget = TabsAdapter.Mode?.BattleBudget;
            if (!TabsAdapter.InPlacement || budget == null) { TabsAdapter.RemoveUnit(unit); return; }
            Landfall.TABS.Team team = unit.Team;
            int value = budget.GetBudget(team);
            try { TabsAdapter.RemoveUnit(unit); }
            finally { budget.SetBudget(team, value); }
        }

        private DeploymentNativeControl()
        {
            _mode = TabsAdapter.Mode;
            _brush = _mode?.Brush;
            _camera = _mode?.PlacementCamera;
            // Construction fails outright when there is no brush or camera, so a live instance
            // always holds both.
            if (_brush == null || _camera == null) throw new InvalidOperationException("The native deployment camera is not ready.");
            _brushWasUpdating = ReadBool(BrushUpdates, _brush, true);
            _cameraWasAllowed = ReadBool(CameraAllowed, _camera, true);
            _motion = CameraMotion?.GetValue(_camera) as CameraMovement;
            // When the force field is missing or not a float, 50 is used as the dolly multiplier.
            _placementForce = PlacementForce?.GetValue(_camera) is float force ? force : 50;
            Landfall.TABS.PlacementUI ui = PlacementUi?.GetValue(_mode, null) as Landfall.TABS.PlacementUI;
            if (ui != null)
            {
                _ui = ui.GetComponent<CanvasGroup>();
                // A CanvasGroup is added when the placement UI has none, because hiding relies on
                // its alpha, interactable and raycast flags.
                if (_ui == null) _ui = ui.gameObject.AddComponent<CanvasGroup>();
                _alpha = _ui.alpha; _interactable = _ui.interactable; _raycasts = _ui.blocksRaycasts;
            }
            // Hides the UI and stops the brush immediately rather than waiting for the first
            // external Tick.
            Tick(true);
        }

        private static bool ReadBool(System.Reflection.FieldInfo field, object instance, bool fallback)
        {
            return field?.GetValue(instance) is bool value ? value : fallback;
        }

        public void Tick(bool allowCamera = true, bool freePointer = false)
        {
            // If this instance is disposed or the mode or placement camera has been replaced, it
            // only releases the cursor manager and touches nothing else.
            if (_disposed || _camera == null || TabsAdapter.Mode != _mode || _mode.PlacementCamera != _camera) { PauseCursorManager(false); return; }
            bool looking = _camera.IsInFreeLook();
            bool pointerFree = freePointer && looking;
            PauseCursorManager(pointerFree);
            // Trace: a tick with the pointer freed sets 2 and locks the camera; the next two ticks
            // decrement to 1 and then 0, both still locked; the camera moves again on the third.
            // Leaving free look clears the count at once.
            if (pointerFree) _settleFrames = 2;
            _pointerFreed = pointerFree;
            if (!looking) _settleFrames = 0;
            if (pointerFree) allowCamera = false;
            else if (_settleFrames > 0) { _settleFrames--; allowCamera = false; }
            // Brush updates and UI hiding are reapplied on every tick, not just once, so they hold
            // even if the game turns them back on.
            _brush.ShouldUpdate(false);
            _camera.AllowMovement(allowCamera);
            if (_ui != null) { _ui.alpha = 0; _ui.interactable = false; _ui.blocksRaycasts = false; }
            UnityEngine.EventSystems.EventSystem current = UnityEngine.EventSystems.EventSystem.current;
            // Scroll dolly only runs with camera movement allowed, no active EventSystem, no free
            // look, no UI input block and time not paused.
            if (allowCamera && _motion != null && (current == null || !current.isActiveAndEnabled)
                && !Landfall.TABS.SandboxPlacementCamera.InFreeLook && !UIScreenInputBlocker.BlockCameraMovement && !_mode.TimeService.IsPaused())
            {
                float wheel = Input.mouseScrollDelta.y;
                if (Mathf.Abs(wheel) > 0.001f)
                {
                    // Speed grows with the square root of camera height, clamped to 10..50: at
                    // height 400 it is 20, so one wheel notch with force 50 applies 20 × 50 × 0.3
                    // = 300 along the camera's forward axis; at height 25 the root of 5 is raised
                    // to 10.
                    float dollySpeed = Mathf.Clamp(Mathf.Sqrt(Mathf.Abs(_camera.transform.position.y)), 10f, 50f);
                    _motion.ApplyVelocityRaw(dollySpeed * wheel * _placementForce * 0.3f * _camera.transform.forward);
                }
            }
        }

        private bool Current => !_disposed && _camera != null && TabsAdapter.Mode == _mode && _mode.PlacementCamera == _camera;
        public bool Looking { get { return Current && _camera.IsInFreeLook(); } }
        public bool PointerFree { get { return Looking && _pointerFreed; } }

        public void ToggleLook()
        {
            // Toggling is ignored while the camera is returning. The mode's own enter or exit
            // method is preferred, and the camera's toggle is used only when that method could not
            // be found.
            if (!Current || _camera.IsReturning) return;
            System.Reflection.MethodInfo method = _camera.IsInFreeLook() ? ExitFreeLook : EnterFreeLook;
            if (method != null) method.Invoke(_mode, null);
            else _camera.ToggleFreeLook();
        }

        public void Dispose()
        {
            // Safe to call repeatedly; only the first call restores anything.
            if (_disposed) return;
            PauseCursorManager(false);
            // Free look is left before _disposed is set, because Looking depends on Current, which
            // is false once disposed. Failures here are swallowed so the restores below still run.
            if (Looking && TabsAdapter.InPlacement) { try { ToggleLook(); } catch (Exception) { } }
            _disposed = true;
            // The placement UI is restored even when the mode has changed; brush and camera
            // settings are restored only if the same mode and camera are still active.
            if (_ui != null) { _ui.alpha = _alpha; _ui.interactable = _interactable; _ui.blocksRaycasts = _raycasts; }
            if (_camera != null && TabsAdapter.Mode == _mode && _mode.PlacementCamera == _camera)
            {
                _brush.ShouldUpdate(_brushWasUpdating);
                _camera.AllowMovement(_cameraWasAllowed);
            }
        }
    }
}
