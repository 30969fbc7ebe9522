/*
 * Builds a hidden horse body from a blueprint and measures it for mounting. Build copies the
 * blueprint's UnitBase under a new root while activationRoot is switched off, reads the rider seat
 * from any MountPos, and strips the copy. With activationRoot back on, it spawns the blueprint's
 * props through the unit rig, strips again and tints the coat. It then shifts the model so its
 * lowest point sits at the root origin, and MeasureBack scans vertices from ModelVertices for the
 * back and barrel. On any failure the root is discarded and activationRoot's original active state
 * is restored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using TabsBannerlord.Core.Content;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TabsBannerlord.Plugin;

// Compose a TABS-native horse body from the blueprint's UnitBase scaffold and clothing props.
internal static class HorseBodyBuilder
{
    /// <summary>
    /// Sizes, seat and back values are in the root's local space, measured from the floor point
    /// that Build moves to the origin.
    /// </summary>
    internal sealed class Built
    {
        public GameObject Model;
        public float Height, Length;
        public Vector3 Seat;
        public float BackTop, BarrelHalfWidth;
        public bool Measured;
        public float BaseScale;
    }

    public static Built Build(UnitBlueprint blueprint, int coat, double size, Transform parent,
        GameObject activationRoot, int layer, string name)
    {
        if (blueprint?.UnitBase == null) throw new InvalidOperationException("No TABS horse is installed.");

        var root = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave, layer = layer };
        // Both the inner finally and the outer catch put activationRoot back to this original
        // state.
        bool restore = activationRoot.activeSelf;
        try
        {
            activationRoot.SetActive(false);
            root.transform.SetParent(parent, false);
            var model = Object.Instantiate(blueprint.UnitBase, root.transform, false);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            // The seat is read before the first Strip and converted to root space; with no
            // MountPos it stays null and the estimate further down is used.
            var mountPos = model.GetComponentInChildren<MountPos>(true);
            Vector3? riderSeat = mountPos == null ? (Vector3?)null
                : root.transform.InverseTransformPoint(mountPos.transform.position);
            HeroBodyBuilder.Strip(model);
            activationRoot.SetActive(true);
            try
            {
                foreach (var team in model.GetComponentsInChildren<TeamColor>(true)) team.SetTeamColor(Team.Red);
                var rig = model.GetComponentInChildren<UnitRig>(true);
                // Null prop arrays count as empty, and a prop with no matching data entry gets a
                // default PropItemData.
                var props = blueprint.m_props ?? new GameObject[0];
                var propData = blueprint.m_propData ?? new PropItemData[0];
                // With no UnitRig no props are spawned at all.
                for (int i = 0; rig != null && i < props.Length; i++)
                {
                    var prop = props[i] == null ? null : props[i].GetComponent<CharacterItem>();
                    if (prop == null) continue;
                    var data = i < propData.Length && propData[i] != null ? propData[i] : new PropItemData();
                    // UnitBase already has one rig when UnitRig.Start runs. SpawnProp catalogs
                    // every humanoid RigType and would attach the same gear up to five times.
                    var spawned = rig.SpawnProp(prop, data, Stitcher.TransformCatalog.RigType.Horse,
                        Team.Red, null, false);
                    // Gear that lands outside activationRoot is moved under the horse's root,
                    // keeping its world placement, so the layer, hide flags and discard below also
                    // reach it.
                    if (spawned != null && !spawned.transform.IsChildOf(activationRoot.transform))
                        spawned.transform.SetParent(root.transform, true);
                }
                HeroBodyBuilder.Strip(model);
                // Every transform, spawned props included, gets the caller's layer and the hidden
                // flags.
                foreach (var t in root.GetComponentsInChildren<Transform>(true))
                {
                    t.gameObject.layer = layer;
                    t.gameObject.hideFlags = HideFlags.HideAndDontSave;
                }
                Tint(root, coat);
                var bounds = HeroBodyBuilder.WorldBounds(root);
                // Zero height throws, which the outer catch turns into a discarded root.
                if (bounds.size.y <= 0) throw new InvalidOperationException("The horse has no visible geometry.");
                // The floor is the point below the bounds centre at their lowest y. Subtracting it
                // moves the model so that this point lands at the root origin; a floor of (0.1,
                // -0.3, 0.2) shifts the model by (-0.1, 0.3, -0.2).
                var floor = root.transform.InverseTransformPoint(
                    new Vector3(bounds.center.x, bounds.min.y, bounds.center.z));
                model.transform.localPosition -= floor;
                // World bounds are divided by the root's y scale to give local units, with a small
                // floor on the scale against division by zero: 3 world units at scale 2 give a
                // height of 1.5.
                float scale = Mathf.Max(1e-4f, root.transform.lossyScale.y);
                float height = bounds.size.y / scale;
                // The estimated seat lies at 62% of the height and 5% of the length behind centre:
                // height 2, length 3 gives (0, 1.24, -0.15).
                var seat = riderSeat.HasValue ? riderSeat.Value - floor
                    : new Vector3(0f, height * 0.62f, -bounds.size.z / scale * 0.05f);
                // BaseScale floors sizeMultiplier at 0.1 and clamps size to 0.8–1.3, so a
                // multiplier of 1 with size 2 gives 1.3.
                var result = new Built
                {
                    Model = root,
                    Height = height,
                    Length = bounds.size.z / scale,
                    Seat = seat,
                    BaseScale = Mathf.Max(0.1f, blueprint.sizeMultiplier) * Mathf.Clamp((float)size, 0.8f, 1.3f),
                };
                // MeasureBack reads Height, Seat and Model, so it runs only after they are set.
                MeasureBack(result);
                return result;
            }
            finally { activationRoot.SetActive(restore); }
        }
        catch
        {
            // This also covers failures raised before the inner try, which has no finally of its
            // own.
            HeroBodyBuilder.Discard(root);
            activationRoot.SetActive(restore);
            throw;
        }
    }

    // The top of the back above the seat, taken from the model's vertices along the
    // spine, and the barrel's half-width just below it. Where no vertex lies over the
    // seat, the back is estimated from the seat height.
    private static void MeasureBack(Built built)
    {
        float height = built.Height;
        float z = built.Seat.z;
        float top = float.MinValue;
        var vertices = ModelVertices(built.Model);
        foreach (var v in vertices)
            if (Mathf.Abs(v.z - z) < height * 0.05f && Mathf.Abs(v.x) < height * 0.06f && v.y > top) top = v.y;
        built.Measured = top > float.MinValue;
        if (!built.Measured) top = built.Seat.y + height * 0.13f;
        float halfWidth = 0f;
        foreach (var v in vertices)
            if (Mathf.Abs(v.z - z) < height * 0.10f && v.y > top - height * 0.19f && v.y < top - height * 0.02f)
                halfWidth = Mathf.Max(halfWidth, Mathf.Abs(v.x));
        built.BackTop = top;
        built.BarrelHalfWidth = halfWidth > 0f ? halfWidth : height * 0.15f;
    }

    // Every readable mesh vertex in the model's local space: skinned meshes are posed
    // by their bones and bind poses, enabled static meshes by their own transform.
    private static List<Vector3> ModelVertices(GameObject model)
    {
        var points = new List<Vector3>();
        // All points are mapped into the root's local space, the same space as Height and Seat.
        var toModel = model.transform.worldToLocalMatrix;
        foreach (var sources in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            var mesh = sources == null ? null : sources.sharedMesh;
            if (mesh == null || !mesh.isReadable) continue;
            var bones = sources.bones;
            var poses = mesh.bindposes;
            var influence = mesh.boneWeights;
            var vertices = mesh.vertices;
            // Meshes whose bone, bind pose or weight counts disagree are skipped rather than posed
            // wrongly.
            if (bones == null || bones.Length == 0 || poses.Length != bones.Length
                || influence.Length != vertices.Length) continue;
            if (bones.Any(b => b == null)) continue; // a missing bone would misplace shared vertices
            var posed = new Matrix4x4[bones.Length];
            // Each matrix takes a mesh-space vertex through its bind pose and the bone's current
            // pose into model space.
            for (int i = 0; i < bones.Length; i++) posed[i] = toModel * bones[i].localToWorldMatrix * poses[i];
            for (int v = 0; v < vertices.Length; v++)
            {
                var w = influence[v];
                var p = vertices[v];
                // Blended points are divided by the weight sum, so weights of 0.5 and 0.3 give a
                // result scaled by 1/0.8; vertices with no weight are skipped.
                float weight = w.weight0 + w.weight1 + w.weight2 + w.weight3;
                if (weight <= 1e-6f) continue;
                var q = posed[w.boneIndex0].MultiplyPoint3x4(p) * w.weight0
                    + posed[w.boneIndex1].MultiplyPoint3x4(p) * w.weight1
                    + posed[w.boneIndex2].MultiplyPoint3x4(p) * w.weight2
                    + posed[w.boneIndex3].MultiplyPoint3x4(p) * w.weight3;
                points.Add(q / weight);
            }
        }
        foreach (var sources in model.GetComponentsInChildren<MeshFilter>(true))
        {
            var renderer = sources == null ? null : sources.GetComponent<MeshRenderer>();
            var mesh = sources == null ? null : sources.sharedMesh;
            if (renderer == null || !renderer.enabled || mesh == null || !mesh.isReadable) continue;
            var toOwner = toModel * sources.transform.localToWorldMatrix;
            foreach (var v in mesh.vertices) points.Add(toOwner.MultiplyPoint3x4(v));
        }
        return points;
    }

    // Colour the horse's own renderers, not its props, with the coat colour lightened
    // a little toward white.
    private static void Tint(GameObject model, int coat)
    {
        // An out-of-range coat index or an unparsable colour leaves the horse untinted.
        if (coat < 0 || coat >= Horses.Coats.Length) return;
        if (!ColorUtility.TryParseHtmlString(Horses.Coats[coat].Color, out var target)) return;
        const float PinkShadow = 0.25f;
        // Lerping 25% toward white turns pure black into (0.25, 0.25, 0.25).
        var shadow = Color.Lerp(target, Color.white, PinkShadow);
        var block = new MaterialPropertyBlock();
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            // Renderers under a CharacterItem belong to props and keep their own colours.
            if (renderer == null || renderer.GetComponentInParent<CharacterItem>() != null) continue;
            if (!(renderer is SkinnedMeshRenderer || renderer is MeshRenderer)) continue;
            var material = renderer.sharedMaterial;
            if (material == null || !material.HasProperty("_Color")) continue;
            // The block is first filled from the renderer, so other per-renderer values survive
            // and the shared material is left unchanged.
            renderer.GetPropertyBlock(block);
            block.SetColor("_Color", shadow);
            renderer.SetPropertyBlock(block);
        }
    }
}
