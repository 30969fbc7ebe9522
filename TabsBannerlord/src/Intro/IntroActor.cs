using System.Linq;
using UnityEngine;

namespace TabsBannerlord.Intro
{
    /// <summary>
    /// A figure on the stage, owned by a behaviour rather than by the timeline.
    /// The actor is a scale-free <see cref="Root"/> that stands and faces, a <see cref="Body"/> under it that leans,
    /// and the model under that, posed as a whole through <see cref="Poser"/>.
    /// </summary>
    public sealed class IntroActor
    {
        /// <summary>Where the actor stands and faces.</summary>
        public readonly Transform Root;

        /// <summary>The whole body, between <see cref="Root"/> and the model. Scale-free, and the place a lean lives.</summary>
        public readonly Transform Body;
        public readonly GameObject Model;
        public readonly IntroPoser Poser;
        public readonly float Height;

        /// <summary>A behaviour's end-of-frame step.</summary>
        public System.Action Bake;

        /// <summary>The model's renderers and their own materials, captured on the first silhouette.</summary>
        private Renderer[] _renderers;
        private Material[][] _own;

        /// <summary>
        /// What a silhouette pass last wrote on to the actor. A pass over already-silhouetted renderers reads
        /// those back as its own, so the flag is the only way a second call can be told apart from a change.
        /// </summary>
        private bool _silhouette;

        /// <summary>
        /// The transform of whatever this actor is carrying. Null when nothing is carried.
        /// Parented and aligned by the active behaviour, never by the actor.
        /// </summary>
        public Transform Weapon;

        /// <summary>The actor's other hand, where its left arm is free: something held out to meet <see cref="Weapon"/>.</summary>
        public Transform OffHand;

        /// <summary>2 = a two-handed axe, 1 = a shield, 0 = one-handed; meaningful only while <see cref="Weapon"/> is set.</summary>
        public int WeaponKind;

        /// <summary>Whether the pose has changed since it was last written.</summary>
        public bool PoseDirty { get; set; } = true;

        public IntroActor(Transform parent, GameObject model, float modelHeight, float height, string name)
        {
            Root = (new GameObject(name)).transform;
            // New objects start on the default layer, so Root and Body take the parent's. The
            // model keeps its own layer.
            Root.gameObject.layer = parent.gameObject.layer;
            Root.SetParent(parent, false);
            Body = (new GameObject(name + " body")).transform;
            Body.gameObject.layer = Root.gameObject.layer;
            Body.SetParent(Root, false);
            Model = model;
            model.transform.SetParent(Body, false);
            // A model 1.8 tall shown at height 0.9 is scaled by 0.5. The 0.2 floor keeps a zero or
            // tiny measured height from blowing the scale up, and the factor multiplies the
            // model's existing scale.
            float scale = height / Mathf.Max(0.2f, modelHeight);
            model.transform.localScale = model.transform.localScale * scale;
            Height = height;
            Poser = new IntroPoser(model);
        }

        public Transform HandR => Poser.Hand(1);

        public Transform HandL => Poser.Hand(-1);

        public Transform Head => Poser.HeadBone;

        public Transform ElbowR => Poser.Middle(1, false);

        public Transform ElbowL => Poser.Middle(-1, false);

        public void Show(bool visible)
        {
            if (Root.gameObject.activeSelf != visible)
            {
                Root.gameObject.SetActive(visible);
            }
        }

        public void Place(Vector3 position, float yaw)
        {
            Root.localPosition = position;
            Root.localRotation = Quaternion.Euler(0f, yaw, 0f);
        }

        /// <summary>
        /// Leans the whole body by <paramref name="euler"/> about a point <paramref name="pivotHeight"/> up from its
        /// feet, then shifts it by <paramref name="offset"/>.
        /// </summary>
        public void Lean(Vector3 offset, Vector3 euler, float pivotHeight = 0f)
        {
            var pivot = Vector3.up * pivotHeight;
            var rotation = Quaternion.Euler(euler);
            Body.localRotation = rotation;
            // Offsetting by pivot - rotation * pivot keeps the pivot in place. With pivot height 1
            // and a 90-degree roll about z, up turns to (-1, 0, 0), so Body moves by (1, 1, 0) and
            // the point at height 1 maps back to (0, 1, 0). Each call replaces the previous lean.
            Body.localPosition = offset + pivot - rotation * pivot;
        }

        public void Pose(BodyPose pose)
        {
            // The same pose may arrive many times a second; writing identical rotations would still
            // dirty the bones for no change at all.
            if (_posed && BodyPose.Same(pose, _last))
            {
                return;
            }
            // Before the first pose, _last is the default, which equals Stand. Without this flag a
            // first Stand would be skipped and never written.
            _posed = true;
            _last = pose;

            Poser.Apply(pose);
            PoseDirty = true;
        }

        private BodyPose _last;
        private bool _posed;

        /// <summary>Swaps every material of the model for <paramref name="black"/>, or back to its own.</summary>
        public void Silhouette(bool on, Material black)
        {
            // With no black material nothing changes, and the flag keeps its value so a later call
            // still acts.
            if (on == _silhouette || black == null)
            {
                return;
            }

            // The capture happens on the first call that turns the silhouette on, while the
            // renderers still hold their own materials. Renderers added to the model afterwards
            // are not covered.
            if (_renderers is null)
            {
                _renderers = Model.GetComponentsInChildren<Renderer>(true);
                _own = _renderers.Select(r => r.sharedMaterials).ToArray();
            }
            for (int i = 0; i < _renderers.Length; i++)
            {
                // A renderer destroyed since capture compares equal to null and is skipped.
                if (_renderers[i] != null)
                {
                    // One black per slot keeps the material count. Assigning shared materials
                    // creates no per-renderer copies.
                    _renderers[i].sharedMaterials = on ? Enumerable.Repeat(black, _own[i].Length).ToArray() : _own[i];
                }
            }
            _silhouette = on;
        }
    }
}
