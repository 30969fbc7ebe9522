using System;
using HarmonyLib;
using Landfall.TABS.UnitPlacement;
using UnityEngine;

namespace TabsBannerlord.Plugin;

/// <summary>Ticks the sandbox's physics world and steering at a true fixed rate.</summary>
internal sealed class SandboxDriver : MonoBehaviour
{
    public SandboxScene Scene;

    private void FixedUpdate()
    {
        // Stepping by fixedDeltaTime inside FixedUpdate keeps the simulation rate independent of
        // the frame rate.
        Scene?.FixedStep(Time.fixedDeltaTime);
    }
}

/// <summary>Smooths the sandbox camera once per frame, after the orbit has moved.</summary>
internal sealed class SandboxCameraDriver : MonoBehaviour
{
    public SandboxScene Scene;

    private void LateUpdate()
    {
        try { Scene?.LateStep(); }
        catch (Exception) { }   // a dropped smoothing frame is invisible
    }
}

/// <summary>
/// TABS' own brush consults us while hovering: we re-aim from the mouse
/// ourselves, check the spot, and show a denied cursor where placement is refused.
/// </summary>
[HarmonyPatch(typeof(BrushBehaviourBase), "HoveringStaticSceneObjects")]
internal static class SandboxHoverPatch
{
    private static bool Prefix(ref GameObject go, ref Vector3 worldPosition, ref Vector3 surfaceNormal)
    {
        SandboxScene scene = SandboxScene.Current;
        // With no sandbox active, returning true leaves the game's brush untouched.
        if (scene == null) return true;
        try
        {
            scene.Target(ref go, ref worldPosition, ref surfaceNormal);
            string verdict = scene.PlacementVerdict(go, worldPosition);
            scene.NoteBrush("hover", go, worldPosition, verdict);
            // An empty verdict means placement is allowed. Any other text is a refusal.
            if (verdict.Length == 0) return true;   // cursor settles as usual
            // Settle the cursor onto the denied spot ourselves: returning false
            // would skip the game's own settle and leave its moving state up.
            PlacementCursor cursor = TabsAdapter.Mode?.Brush?.Cursor;
            if (cursor != null)
            {
                cursor.transform.position = worldPosition;
                cursor.SetCursorState(PlacementCursorState.Denied);
            }
            // This runs whether or not a cursor exists, so the deny marker still appears.
            scene.ShowDeny(worldPosition, surfaceNormal);
            return false;
        }
        catch (Exception e)
        {
            BannerlordPlugin plugin = BannerlordPlugin.Instance;
            plugin?.Log.LogWarning("[sandbox] brush check failed: " + e);
            return true;   // a broken check must not strand the brush
        }
    }
}

/// <summary>
/// Re-aims the brush's dragged position from the mouse, the same way as hovering.
/// </summary>
[HarmonyPatch(typeof(BrushBehaviourBase), "BrushPositionDelta")]
internal static class SandboxCursorPatch
{
    /// <summary>
    /// A void prefix never skips the game's method. It only rewrites newPos before the original
    /// reads it.
    /// </summary>
    private static void Prefix(ref Vector3 newPos)
    {
        SandboxScene scene = SandboxScene.Current;
        if (scene == null) return;
        try
        {
            // Only newPos matters here. go and normal are scratch values for Target, since this
            // hook has no object or normal to pass.
            GameObject go = null;
            Vector3 normal = Vector3.up;
            scene.Target(ref go, ref newPos, ref normal);
        }
        catch (Exception) { }
    }
}

[HarmonyPatch(typeof(BrushBehaviourBase), "PrimaryActionOnObject")]
internal static class SandboxPlacePatch
{
    private static bool Prefix(ref GameObject go, ref Vector3 worldPosition)
    {
        SandboxScene scene = SandboxScene.Current;
        if (scene == null) return true;
        try
        {
            // Commit to the same re-aimed point the hover showed.
            Vector3 normal = Vector3.up;
            scene.Target(ref go, ref worldPosition, ref normal);
            string verdict = scene.PlacementVerdict(go, worldPosition);
            scene.NoteBrush("place", go, worldPosition, verdict);
            return verdict.Length == 0;   // refused: skip the game's placement
        }
        catch (Exception e)
        {
            BannerlordPlugin plugin = BannerlordPlugin.Instance;
            plugin?.Log.LogWarning("[sandbox] brush check failed: " + e);
            // If the check fails, the game places as though placement were allowed.
            return true;
        }
    }
}
