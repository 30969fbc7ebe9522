using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using Stitcher;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Builds the body of a hero who is standing in the tavern: the hero's combat suit
    /// and equipment, on the wooden figure TABS already ships.
    ///
    /// The hero is built from a unit base with everything that moves it stripped away,
    /// the same way <see cref="UnitBlueprintBuilder"/> does — but <see cref="UnitRig"/>
    /// is kept, because the equipment is spawned through it.
    /// </summary>
    internal static class HeroBodyBuilder
    {
        /// <summary>Components that keep the body *doing* something.</summary>
        private static readonly HashSet<string> Kept = new HashSet<string>(StringComparer.Ordinal)
        {
            "UnitRig", "EyeSpawner", "GooglyEye", "TeamColor", "LodGroupMaterialIndexer"
        };

        /// <summary>A worn hero: suit and equipment resolved from the hero's companion record.</summary>
        internal sealed class Built
        {
            public GameObject Model;
            /// <summary>Figure height in model units, floor to head.</summary>
            public float Height;
            /// <summary>The figure's own base scale — removing the walker's model discards
            /// the scale <c>UnitBlueprint.CreateUnit</c> applies, which scales the UnitRig's
            /// rig bounds and with them the position of the head, eyes and equipment.</summary>
            public float BaseScale;
        }

        /// <summary>
        /// Always dresses the hero as Team.Red; the suit and equipment come from the campaign's
        /// preview appearance.
        /// </summary>
        public static Built Build(TabsBannerlord.Core.Campaign.Campaign campaign, Hero hero,
            Transform parent, GameObject activationRoot, int layer, string name)
        {
            GameObject[] props;
            PropItemData[] data;
            var blueprint = HeroEquipmentBlueprints.PreviewAppearance(campaign, hero, out props, out data);
            return Build(blueprint, props, data, Team.Red, parent, activationRoot, layer, name);
        }

        /// <summary>
        /// Null props or data count as empty, and data may be shorter than props. On success or
        /// failure activationRoot ends in its starting state; on failure the model is discarded and
        /// the exception rethrown.
        /// </summary>
        public static Built Build(UnitBlueprint blueprint, GameObject[] props, PropItemData[] data,
            Team team, Transform parent, GameObject activationRoot, int layer, string name)
        {
            props = props ?? new GameObject[0];
            data = data ?? new PropItemData[0];

            // HideAndDontSave objects are neither shown in the hierarchy nor destroyed on scene
            // load, so every caller owns the model and must pass it to Discard.
            var model = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave, layer = layer };
            bool wasActive = activationRoot.activeSelf;
            try
            {
                /* UnitRig.Awake resolves 'Eyes' by searching BELOW the root and reuses the
                 * first transform with that name anywhere, so a second body's rig could adopt
                 * another body's eyes. Build the skeleton dark, then. */
                activationRoot.SetActive(false);

                model.transform.SetParent(parent, false);

                var base_ = UnityEngine.Object.Instantiate<GameObject>(blueprint.UnitBase, model.transform, false);
                base_.transform.localPosition = Vector3.zero;
                base_.transform.localRotation = Quaternion.identity;

                var unit = base_.GetComponent<Unit>();
                // A base without a Unit is treated as a biped when its props are spawned.
                var rig = unit != null ? unit.RigType : TransformCatalog.RigType.Biped;
                // Both passes run while the root is inactive, so the parts they remove never get
                // to run Awake or OnEnable on this body.
                HideUntilDeath(model);
                Strip(base_);

                activationRoot.SetActive(true);
                float height;
                try
                {
                    foreach (var teamColor in base_.GetComponentsInChildren<TeamColor>(true))
                        teamColor.SetTeamColor(team);

                    var unitRig = base_.GetComponentInChildren<Landfall.TABS.UnitRig>(true);
                    // With no UnitRig the body is built with no equipment at all.
                    for (int i = 0; unitRig != null && i < props.Length; i++)
                    {
                        // A skipped entry still advances i, so data[i] stays paired with props[i].
                        var item = props[i] == null ? null : props[i].GetComponent<CharacterItem>();
                        if (item == null) continue;

                        /* team/rig/isPreview passed the way the rig spawns its own props —
                         * these decide how a prop renders, whether it is mirrored, and
                         * which layer its renderers are on. */
                        var prop = unitRig.SpawnProp(item,
                            i < data.Length && data[i] != null ? data[i] : new PropItemData(),
                            rig, team, null, false);
                        // A prop the rig parents outside the activation root is pulled under the
                        // model, keeping its world pose, so the layer pass, the bounds and Discard
                        // all reach it.
                        if (prop != null && !prop.transform.IsChildOf(activationRoot.transform))
                            prop.transform.SetParent(model.transform, true);
                    }

                    /* Spawning the equipment can bring in new death-effect geometry and new
                     * moving components, so both passes run again once the equipment is on. */
                    HideUntilDeath(model);
                    Strip(base_);

                    foreach (var transform in model.GetComponentsInChildren<Transform>(true))
                    {
                        transform.gameObject.layer = layer;
                        transform.gameObject.hideFlags = HideFlags.HideAndDontSave;
                    }

                    // Measured after HideUntilDeath, so hidden death geometry does not stretch the
                    // height.
                    var bounds = WorldBounds(model);
                    // Caught below: the model is discarded before the exception leaves.
                    if (bounds.size.y <= 0f)
                        throw new InvalidOperationException("The hero's body has no visible geometry.");

                    /* Feet on the ground, body centred, and the height reported in the
                     * model's own units. */
                    var drop = model.transform.InverseTransformPoint(
                        new Vector3(bounds.center.x, bounds.min.y, bounds.center.z));
                    // Moves the base so the bottom-centre point lands on the model's origin: a
                    // drop of (0.1, -0.9, 0) shifts the base by (-0.1, +0.9, 0).
                    base_.transform.localPosition -= drop;

                    // World height over the model's world scale: 3.6 world units at scale 2 is
                    // 1.8. The floor keeps a zero scale from dividing by zero.
                    height = bounds.size.y / Mathf.Max(0.0001f, model.transform.lossyScale.y);
                }
                finally
                {
                    activationRoot.SetActive(wasActive);
                }

                return new Built { Model = model, Height = height, BaseScale = Mathf.Max(0.1f, blueprint.sizeMultiplier) };
            }
            catch
            {
                Discard(model);
                activationRoot.SetActive(wasActive);
                throw;
            }
        }

        /// <summary>
        /// Everything in the body that only switches geometry on when it dies
        /// (<c>SkeletonDeathAction</c>): its meshes stay off until then.
        /// </summary>
        private static void HideUntilDeath(GameObject root)
        {
            // Only MeshRenderers under a SkeletonDeathAction are switched off; skinned meshes stay
            // as they are.
            foreach (var death in root.GetComponentsInChildren<SkeletonDeathAction>(true))
                foreach (var mesh in death.GetComponentsInChildren<MeshRenderer>(true))
                    mesh.enabled = false;
        }

        public static void Discard(GameObject model)
        {
            if (model == null) return;
            // Destroy waits until the end of the frame; deactivating first hides the model at
            // once.
            model.SetActive(false);
            UnityEngine.Object.Destroy(model);
        }

        /// <summary>
        /// The model's world extent, edge to edge, over its active, enabled renderers;
        /// particle renderers and disabled renderers do not count.
        /// </summary>
        internal static Bounds WorldBounds(GameObject root)
        {
            bool any = false;
            Bounds bounds = default(Bounds);
            // Without includeInactive, renderers on inactive objects are skipped too. With nothing
            // counted the result is a zero-size Bounds, which Build rejects.
            foreach (var r in root.GetComponentsInChildren<Renderer>())
            {
                if (r.GetType().Name == "ParticleSystemRenderer" || !r.enabled)
                {
                    continue;
                }
                if (!any) { bounds = r.bounds; any = true; }
                else bounds.Encapsulate(r.bounds);
            }
            return bounds;
        }

        /// <summary>
        /// Remove everything that moves the hero every frame. Components another one
        /// requires wait for a later pass, once their dependents are gone.
        /// </summary>
        internal static void Strip(GameObject root)
        {
            // Each pass collects the doomed afresh. It stops when none are left, when a pass
            // removes nothing, or after six passes; anything still doomed then stays.
            for (int pass = 0; pass < INTERDEPENDENCE_PASSES; pass++)
            {
                var doomed = root.GetComponentsInChildren<Component>(true).Where(Doomed).ToList();
                if (doomed.Count == 0) return;

                bool progressed = false;
                foreach (var c in doomed)
                {
                    if (c == null || RequiredBySibling(c)) continue;
                    // DestroyImmediate, so the next pass and RequiredBySibling no longer see the
                    // removed part. A part that throws is left in place.
                    try { UnityEngine.Object.DestroyImmediate(c); progressed = true; }
                    catch (Exception) { }
                }
                if (!progressed) return;
            }
        }

        /// A fixed cap on the passes over components that depend on each other.
        private const int INTERDEPENDENCE_PASSES = 6;

        /// <summary>
        /// MonoBehaviours go unless their type name is in Kept. Engine components go only when
        /// listed below; anything else stays.
        /// </summary>
        private static bool Doomed(Component c)
        {
            if (c == null || c is Transform || c is Renderer || c is MeshFilter || c is LODGroup) return false;

            /* CharacterItem is the visible equipment itself: never removed. */
            if (c is CharacterItem) return false;

            // Matched on the bare type name, so a same-named class in any namespace is kept too.
            if (c is MonoBehaviour) return !Kept.Contains(c.GetType().Name);

            /* Physics, sound, cameras, lights, cloth and animation all go. */
            var name = c.GetType().Name;
            return c is Joint || c is Rigidbody || c is Collider
                || c is AudioSource || c is AudioListener || c is Camera || c is Light
                || name == "Cloth" || name == "Animator";
        }

        private static bool RequiredBySibling(Component c)
        {
            var type = c.GetType();
            // A Joint needs the Rigidbody on its own object, so the Rigidbody waits until the
            // Joint is gone.
            if (c is Rigidbody && c.GetComponent<Joint>() != null) return true;
            foreach (var sibling in c.GetComponents<Component>())
            {
                if (sibling == null || sibling == c) continue;
                foreach (RequireComponent require in Attribute.GetCustomAttributes(sibling.GetType(), typeof(RequireComponent), true))
                {
                    if (Requires(require.m_Type0, type) || Requires(require.m_Type1, type) || Requires(require.m_Type2, type))
                        return true;
                }
            }
            return false;
        }

        private static bool Requires(Type required, Type candidate)
        {
            // Assignability, so a sibling that requires Collider protects a BoxCollider too.
            return required != null && required.IsAssignableFrom(candidate);
        }
    }
}
