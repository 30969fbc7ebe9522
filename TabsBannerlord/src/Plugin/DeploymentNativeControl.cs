/*
 * Takes over the game's own unit placement while this plugin drives deployment. Construction
 * records, mostly through reflection, the brush's update flag, the camera's movement permission
 * and motion component, the placement force, and the placement UI's canvas state. Tick, called
 * repeatedly, keeps the brush stopped, keeps the placement UI invisible and unclickable, and
 * applies scroll-wheel zoom itself. Dispose writes the recorded values back. Tick does nothing
 * unless the same game mode and camera are still current, and Dispose restores the brush and
 * camera only in that case, so an instance outliving its mode leaves the new mode's brush and
 * camera alone.
 */
using System;
using System.Reflection;
using Audio = TabsBannerlord.Core.Audio;
using Battle = TabsBannerlord.Core.Battle;
using C = TabsBannerlord.Core.Campaign;
using Content = TabsBannerlord.Core.Content;
using Math = System.Math;
using S = TabsBannerlord.Core.State;
using TabsBannerlord.Core.Common;
using HarmonyLib;
using LandfallBattle = Landfall.TABS.Battle.Battle;
using Placement = Landfall.TABS.UnitPlacement;
using TabsCamera = Landfall.TABS.SandboxPlacementCamera;
using TimeService = Landfall.TABS.Service.TimeService;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TabsBannerlord.Plugin;

internal sealed class DeploymentNativeControl : IDisposable
{
    /// <summary>
    /// Private members are looked up by name. A field or property that is not found comes back
    /// null, and every read uses ?. with a fallback: true for the flags and 50 for the force.
    /// </summary>
    private static readonly FieldInfo BrushUpdates = AccessTools.Field(
        typeof(Placement.UnitPlacementBrush), "m_shouldUpdate");
    private static readonly FieldInfo CameraAllowed = AccessTools.Field(
        typeof(TabsCamera), "m_AllowMovement");
    private static readonly FieldInfo CameraMotion = AccessTools.Field(
        typeof(TabsCamera), "m_cameraMovement");
    private static readonly FieldInfo PlacementForce = AccessTools.Field(
        typeof(TabsCamera), "m_PlacementCameraForce");
    private static readonly PropertyInfo PlacementUi = AccessTools.Property(
        typeof(Landfall.TABS.GameMode.BaseGameMode), "PlacementUI");

    private readonly Landfall.TABS.GameMode.BaseGameMode _mode;
    private readonly Placement.UnitPlacementBrush _brush;
    private readonly TabsCamera _camera;
    private readonly bool _brushWasUpdating;
    private readonly bool _cameraWasAllowed;
    private readonly CameraMovement _motion;
    private readonly float _placementForce;
    private readonly CanvasGroup _ui;
    private readonly bool _interactable;
    private readonly bool _raycasts;
    private readonly float _alpha;
    private bool _disposed;
    public static DeploymentNativeControl Enter() => new();

    /// <summary>
    /// While placing with a battle budget, the team's budget value is read before the unit is
    /// removed and written back in finally. Removal therefore leaves the budget unchanged, even if
    /// RemoveUnit throws. Outside placement, or without a budget, the unit is removed directly.
    /// </summary>
    public static void RemoveUnit(Landfall.TABS.Unit unit)
    {
        if (unit == null)
            return;
        Landfall.TABS.Budget.BattleBudget budget = TabsAdapter.Mode?.BattleBudget;
        if (!TabsAdapter.InPlacement || budget == null) {
            TabsAdapter.RemoveUnit(unit);
            return;
        }
        Landfall.TABS.Team team = unit.Team;
        int spent = budget.GetBudget(team);
        try {
            TabsAdapter.RemoveUnit(unit);
        } finally {
            budget.SetBudget(team, spent);
        }
    }

    /// <summary>
    /// Throws when the mode has no brush or placement camera yet. If the placement UI has no
    /// CanvasGroup, one is added so it can be hidden through alpha and raycast settings. All
    /// original values are captured before the closing Tick call changes them.
    /// </summary>
    private DeploymentNativeControl()
    {
        _mode = TabsAdapter.Mode;
        _brush = _mode?.Brush;
        _camera = _mode?.PlacementCamera;
        if (_brush == null || _camera == null)
            throw new InvalidOperationException("The native deployment camera is not ready.");
        _brushWasUpdating = ReadBool(BrushUpdates, _brush, true);
        _cameraWasAllowed = ReadBool(CameraAllowed, _camera, true);
        _motion = CameraMotion?.GetValue(_camera) as CameraMovement;
        _placementForce = PlacementForce?.GetValue(_camera) is float force ? force : 50f;
        var ui = PlacementUi?.GetValue(_mode, null) as Landfall.TABS.PlacementUI;
        if (ui != null) {
            _ui = ui.GetComponent<CanvasGroup>();
            if (_ui == null)
                _ui = ui.gameObject.AddComponent<CanvasGroup>();
            _alpha = _ui.alpha;
            _interactable = _ui.interactable;
            _raycasts = _ui.blocksRaycasts;
        }
        Tick();
    }

    private static bool ReadBool(FieldInfo field, object instance, bool fallback)
    {
        return field?.GetValue(instance) is bool value ? value : fallback;
    }

    /// <summary>
    /// Passing allowCamera as false stops camera movement. Zoom is applied only when no EventSystem
    /// is active, with no free look, no input blocker and time not paused. The speed scales with
    /// the square root of the camera height, clamped to 10..50. At height 400 with the default
    /// force of 50 and one scroll notch, that gives 20 * 1 * 50 * 0.3 = 300 along the camera's
    /// forward direction. At height 25 the root is 5, which is raised to 10.
    /// </summary>
    public void Tick(bool allowCamera = true)
    {
        if (_disposed || _camera == null || !ReferenceEquals(TabsAdapter.Mode, _mode)
            || !ReferenceEquals(_mode.PlacementCamera, _camera))
            return;
        _brush.ShouldUpdate(false);
        _camera.AllowMovement(allowCamera);
        if (_ui != null) {
            _ui.alpha = 0f;
            _ui.interactable = false;
            _ui.blocksRaycasts = false;
        }

        var eventSystem = EventSystem.current;
        if (allowCamera && _motion != null
            && (eventSystem == null || !eventSystem.isActiveAndEnabled)
            && !TabsCamera.InFreeLook
            && !UIScreenInputBlocker.BlockCameraMovement
            && !_mode.TimeService.IsPaused()) {
            float scroll = Input.mouseScrollDelta.y;
            if (Mathf.Abs(scroll) > 0.001f) {
                float altitude = Mathf.Clamp(Mathf.Sqrt(Mathf.Abs(
                    _camera.transform.position.y)), 10f, 50f);
                _motion.ApplyVelocityRaw(
                    altitude * scroll * _placementForce * 0.3f * _camera.transform.forward);
            }
        }
    }

    /// <summary>
    /// Safe to call more than once, because only the first call acts. The UI state is always
    /// restored, but the brush and camera only while they still belong to the current mode.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        if (_ui != null) {
            _ui.alpha = _alpha;
            _ui.interactable = _interactable;
            _ui.blocksRaycasts = _raycasts;
        }
        if (_camera != null && ReferenceEquals(TabsAdapter.Mode, _mode)
            && ReferenceEquals(_mode.PlacementCamera, _camera)) {
            _brush.ShouldUpdate(_brushWasUpdating);
            _camera.AllowMovement(_cameraWasAllowed);
        }
    }
}
