namespace TabsBannerlord.Plugin
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Core.Campaign;
    using Core.State;
    using global::Stitcher;
    using Landfall.TABS;
    using UnityEngine;

    /// <summary>
    /// Builds a detached full-body model for a chosen held item. Callers must
    /// keep <paramref name="activationRoot"/> alive until every Instantiate and
    /// build steps finish there; it does not need to remain active afterward.
    /// BannerMaterialSetter cannot run on this clone before a real squad spawns,
    /// so the caller must scrub probe-banner sprites from Renderer.material.
    /// </summary>
    internal static class HeroBodyBuilder
    {
        internal sealed class Built
        {
            public GameObject Model;
            /// <summary>Bounds height of the posed model (world units).</summary>
            public float Height;
            /// <summary>Glyph-authored UnitBlueprint.sizeMultiplier (&gt;=0.1).</summary>
            public float BaseScale;
        }

        /// <summary>
        /// Matched by exact type name against MonoBehaviours only; these survive Strip.
        /// </summary>
        static readonly HashSet<string> Kept = new HashSet<string>(StringComparer.Ordinal)
        {
            "UnitRig", "EyeSpawner", "GooglyEye", "TeamColor",
            "LodGroupMaterialIndexer"
        };

        public static Built Build(
            Campaign campaign, Hero hero, Transform parent, 
            GameObject activationRoot, int layer, string name)
        {
            var blueprint = HeroEquipmentBlueprints.PreviewAppearance(
                campaign, hero, out var props, out var data);
            return Build(
                blueprint, props, data, Landfall.TABS.Team.Red,
                parent, activationRoot, layer, name);
        }

        /// <summary>
        /// Low-level preview body from an explicit blueprint, props, and team.
        /// Used for one garrison soldier per roster party active-blueprint group.
        /// </summary>
        public static Built Build(
            UnitBlueprint blueprint, GameObject[] props, PropItemData[] data,
            Landfall.TABS.Team team, Transform parent,
            GameObject activationRoot, int layer, string name)
        {
            // Null arrays are treated as empty, giving a bare body with no held items.
            props = props ?? new GameObject[0];
            data = data ?? new PropItemData[0];
            var model = new GameObject(name)
            {
                hideFlags = HideFlags.HideAndDontSave, layer = layer
            };
            // The root is restored to this state in finally, whether the build succeeds or throws.
            bool previousActive = activationRoot.activeSelf;
            try
            {
                // Inactive while the body is cloned and stripped, so its simulation components
                // never wake.
                activationRoot.SetActive(false);
                model.transform.SetParent(parent, false);
                var body = UnityEngine.Object
                    .Instantiate<GameObject>(blueprint.UnitBase, model.transform, false);
                body.transform.localPosition = Vector3.zero;
                body.transform.localRotation = Quaternion.identity;
                Unit unit = body.GetComponent<Unit>();
                TransformCatalog.RigType rigType = unit != null
                    ? unit.RigType : TransformCatalog.RigType.big;
                // Done both before and after props spawn, since spawned props can bring their own
                // death placeholders and simulation parts.
                HideUntilDeath(model);
                Strip(body);
                // Active for prop spawn: both SpawnProp paths call
                // SetupVisibilitySync -> CullCharacterItemOnBody ->
                // GetComponentInChildren<CharacterItem>(true) on the prop clone.
                activationRoot.SetActive(true);
                foreach (var teamColor in body.GetComponentsInChildren<TeamColor>(true))
                    teamColor.SetTeamColor(team);
                // Spawn held props: the real SpawnProp dictionary path (the
                // GameObject override skips CellBaking/probes Unit.Start needs).
                UnitRig rig = body.GetComponentInChildren<UnitRig>(true);
                for (int i = 0; rig != null && i < props.Length; i++)
                {
                    var item = props[i] == null
                        ? null : props[i].GetComponent<CharacterItem>();
                    if (item == null) continue;
                    var spawned = rig.SpawnProp(
                        item, i < data.Length && data[i] != null
                        ? data[i] : new PropItemData(), rigType, team);
                    // Props the rig placed outside the activation root are pulled under the model,
                    // keeping their world pose, so Discard removes them too.
                    if (spawned != null && !spawned.transform.IsChildOf(
                        activationRoot.transform))
                        spawned.transform.SetParent(model.transform, true);
                }
                HideUntilDeath(model);
                Strip(body);
                // Every child, props included, takes the preview layer and stays hidden from the
                // hierarchy and out of saves.
                foreach (var t in model.GetComponentsInChildren<Transform>(true))
                {
                    var component = (Component)t;
                    component.gameObject.layer = layer;
                    component.gameObject.hideFlags
                        = HideFlags.HideAndDontSave;
                }
                var bounds = WorldBounds(model);
                if (bounds.size.y <= 0f) throw new InvalidOperationException(
                    "The hero's body has no visible geometry.");
                // Rig anchor stands at the feet: drop the whole body so the
                // meshes (not the anchor) sit on the tile. Bounds of a held body
                // are feet-relative (sword point included), not the old head-top
                // hover measure. Gauge only: PropItemData localPos/globalRot/
                // extraScale already size the prop; the blueprint scale stays in
                // the descriptor for the real squad spawn path.
                Vector3 feetLocal = model.transform.InverseTransformPoint(
                    new Vector3(bounds.center.x, bounds.min.y, bounds.center.z));
                body.transform.localPosition -= feetLocal;
                // Dividing by lossy scale gives height in the model's units; for example bounds
                // 3.6 tall under a 2× parent give 1.8. The floor avoids division by zero.
                float height = bounds.size.y / Mathf.Max(
                    0.0001f, model.transform.lossyScale.y);
                return new Built
                {
                    Model = model, Height = height,
                    BaseScale = Mathf.Max(0.1f, blueprint.sizeMultiplier)
                };
            }
            catch
            {
                // A failed build destroys the half-made model before rethrowing, so no hidden
                // object is left behind.
                Discard(model);
                throw;
            }
            finally { activationRoot.SetActive(previousActive); }
        }

        /// <summary>Skeleton death placeholders stay hidden in preview.</summary>
        static void HideUntilDeath(GameObject root)
        {
            foreach (var death
                in root.GetComponentsInChildren<SkeletonDeathAction>(true))
            {
                foreach (var renderer
                    in death.GetComponentsInChildren<MeshRenderer>(true))
                    renderer.enabled = false;
            }
        }

        public static void Discard(GameObject model)
        {
            if (model == null) return;
            // Deactivated first because Destroy only takes effect at the end of the frame.
            model.SetActive(false);
            UnityEngine.Object.Destroy(model);
        }

        internal static Bounds WorldBounds(GameObject root)
        {
            bool found = false; Bounds b = default;
            // Only active renderers count here. With none found, the result is a zero-size bounds,
            // which Build treats as no geometry.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
            {
                if (r.GetType().Name == "ParticleSystemRenderer" || !r.enabled)
                    continue;
                if (!found) { b = r.bounds; found = true; }
                else b.Encapsulate(r.bounds);
            }
            return b;
        }

        /// <summary>
        /// UnitBase carries several simulation components alongside the visual
        /// rig. Keep transforms/renderers and the listed rig behaviours, remove
        /// the combat, navigation, collision, audio, and cloth behaviours.
        /// </summary>
        internal static void Strip(GameObject root)
        {
            // Up to six passes: removing a component can free others that a sibling's
            // RequireComponent had kept.
            for (int pass = 0; pass < 6; pass++) {
            var components = root.GetComponentsInChildren<Component>(true)
                .Where(Doomed).ToList(); if (components.Count == 0) return;
            bool removed = false;
            foreach (var component in components) {
            if (component == null || RequiredBySibling(component)) continue;
            try { UnityEngine.Object.DestroyImmediate(component); removed = true; }
            catch (Exception) {} }
            // Stops early when no removal succeeded, since further passes would find the same
            // blockers.
            if (!removed) return;
            }
        }

        static bool Doomed(Component c)
        {
            // Transforms and mesh drawing parts are kept so the body still renders.
            if (c == null || c is Transform || c is Renderer
                || c is MeshFilter || c is LODGroup) return false;
            // CharacterItem hosts CharacterItem.MapModel (the placed prop mesh);
            // stripping it in the preview clone destroys the map-held sprite.
            if (c is CharacterItem) return false;
            if (c is MonoBehaviour)
                return !Kept.Contains(c.GetType().Name);
            // Cloth and Animator are matched by type name only.
            string n = c.GetType().Name;
            return c is Joint || c is Rigidbody || c is Collider
                || c is AudioSource || c is AudioListener || c is Camera
                || c is Light || n == "Cloth" || n == "Animator";
        }

        static bool RequiredBySibling(Component c)
        {
            var type = c.GetType();
            // A Rigidbody that shares an object with a Joint stays until the Joint has been
            // removed in an earlier pass.
            if (c is Rigidbody && c.GetComponent<Joint>() != null) return true;
            foreach (var requester in c.GetComponents<Component>())
            {
                if (requester == null || requester == c) continue;
                // Unity does not allow a component to be removed while a sibling's
                // RequireComponent names its type or a base of it.
                foreach (RequireComponent required
                    in Attribute.GetCustomAttributes(
                        requester.GetType(), typeof(RequireComponent), true))
                    if (Requires(required.m_Type0, type)
                        || Requires(required.m_Type1, type)
                        || Requires(required.m_Type2, type)) return true;
            }
            return false;
        }

        static bool Requires(Type required, Type candidate)
        {
            return required != null && required.IsAssignableFrom(candidate);
        }
    }
}
