using System.Linq;
using UnityEngine;

namespace TabsBannerlord.Intro
{
    /// <summary>
    /// One posable character: a root, a body we can lean without moving the spot, and the
    /// imported model.
    /// </summary>
    public sealed class IntroActor
    {
        public System.Action Bake;

        public bool PoseDirty { get; set; } = true;

        /// <summary>
        /// Swap every renderer's materials for one plain black material, or put the model's
        /// own materials back.
        /// </summary>
        public void Silhouette(bool on, Material black)
        {
            // Calling with the state already held does nothing, so the saved materials are never
            // overwritten by black. A null black material leaves the figure as it is.
            if (on == _silhouette || black == null) return;
            if (_renderers == null)
            {
                // Renderers and their own materials are captured once, on first use, while the
                // model still shows its own materials. Renderers added to the model later are not
                // covered.
                _renderers = Model.GetComponentsInChildren<Renderer>(true);
                _own = _renderers.Select(r => r.sharedMaterials).ToArray();
            }
            for (int i = 0; i < _renderers.Length; i++)
            {
                if (_renderers[i] == null) continue;
                // Each black array matches the renderer's own slot count, so every submesh stays
                // filled and the count is unchanged when the own materials go back.
                _renderers[i].sharedMaterials = on
                    ? Enumerable.Repeat(black, _own[i].Length).ToArray()
                    : _own[i];
            }
            // Recorded only after every renderer is swapped, so the early return above reflects
            // what is actually shown.
            _silhouette = on;
        }
        public readonly Transform Root;
        /// <summary>The model plus its lean. Move this and the model goes with it.</summary>
        public readonly Transform Body;
        public readonly GameObject Model;
        public readonly IntroPoser Poser;
        public readonly float Height;
        private Renderer[] _renderers;
        private Material[][] _own;
        private bool _silhouette;

        public Transform Weapon, OffHand;
        public int WeaponKind;
        public IntroActor(Transform parent, GameObject model, float modelHeight, float height, string name)
        {
            Root = new GameObject(name).transform;
            Root.gameObject.layer = parent.gameObject.layer;
            Root.SetParent(parent, false);
            // The extra pivot the lean turns around, so a body can tip over where it stands.
            Body = new GameObject(name + " body").transform;
            Body.gameObject.layer = Root.gameObject.layer;
            Body.SetParent(Root, false);
            Model = model;
            model.transform.SetParent(Body, false);
            // Scale is the wanted height over the model's measured height, with the divisor
            // floored at 0.2 so a tiny or zero measure cannot blow the model up. Example: a 2.0
            // model asked to be 1.5 tall gets 0.75 times its current scale.
            float scale = height / Mathf.Max(0.2f, modelHeight);
            model.transform.localScale = model.transform.localScale * scale;
            Height = height;
            Poser = new IntroPoser(model);
        }

        public Transform HandR => Poser.Hand(1);
        public Transform HandL => Poser.Hand(-1);
        public Transform Head => Poser.HeadBone;

        /// <summary>The elbow of each arm.</summary>
        public Transform ElbowR => Poser.Middle(1, false);
        public Transform ElbowL => Poser.Middle(-1, false);

        /// <summary>Show or hide the whole figure.</summary>
        public void Show(bool visible)
        {
            if (Root.gameObject.activeSelf != visible) Root.gameObject.SetActive(visible);
        }

        /// <summary>Spot and facing.</summary>
        public void Place(Vector3 position, float yaw)
        {
            Root.localPosition = position;
            Root.localRotation = Quaternion.Euler(0f, yaw, 0f);
        }

        /// <summary>
        /// Turn the body about a point at the given height in its own frame. The model
        /// stands on y = 0, so a lean that forgets the pivot swings the feet around as well as
        /// the shoulders.
        /// </summary>
        public void Lean(Vector3 offset, Vector3 euler, float pivotHeight = 0f)
        {
            Vector3 pivot = Vector3.up * pivotHeight;
            Quaternion turned = Quaternion.Euler(euler);
            Body.localRotation = turned;
            // Rotating about the pivot rather than the body origin: offset + pivot - turned *
            // pivot keeps the point at pivot height fixed. With pivotHeight 0 this is just the
            // offset, and the feet stay put.
            Body.localPosition = offset + pivot - turned * pivot;
        }

        private BodyPose _last;
        private bool _posed;

        public void Pose(BodyPose pose)
        {
            // Skip the rig when nothing visible changed.
            if (_posed && BodyPose.Same(pose, _last)) return;
            // The first call always reaches the rig, because the default _last would otherwise
            // compare equal to a standing pose.
            _posed = true;
            _last = pose;
            Poser.Apply(pose);
            // Set on every real change so whoever bakes the figure knows to redo it. Nothing here
            // clears it.
            PoseDirty = true;
        }
    }

    /// <summary>
    /// One limb's pose. Pitch swings it forward and back, Out carries it sideways, Yaw turns
    /// it about the vertical, Bend folds the segment below. Values are degrees.
    /// </summary>
    public struct LimbPose
    {
        public float Pitch, Out, Yaw, Bend;

        public LimbPose(float pitch, float outward, float bend, float yaw = 0f)
        {
            Pitch = pitch;
            Out = outward;
            Bend = bend;
            Yaw = yaw;
        }

        public static LimbPose Lerp(LimbPose a, LimbPose b, float t) => new LimbPose(
            Mathf.Lerp(a.Pitch, b.Pitch, t),
            Mathf.Lerp(a.Out, b.Out, t),
            Mathf.Lerp(a.Bend, b.Bend, t),
            Mathf.Lerp(a.Yaw, b.Yaw, t));
    }

    /// <summary>Where one whole body is, as its limbs are held.</summary>
    public struct BodyPose
    {
        public LimbPose ArmL, ArmR, LegL, LegR;
        public Vector3 Head; // degrees

        public static BodyPose Lerp(BodyPose a, BodyPose b, float t)
        {
            // t is clamped, so blends never overshoot either pose.
            t = Mathf.Clamp01(t);
            return new BodyPose
            {
                ArmL = LimbPose.Lerp(a.ArmL, b.ArmL, t),
                ArmR = LimbPose.Lerp(a.ArmR, b.ArmR, t),
                LegL = LimbPose.Lerp(a.LegL, b.LegL, t),
                LegR = LimbPose.Lerp(a.LegR, b.LegR, t),
                Head = Vector3.Lerp(a.Head, b.Head, t),
            };
        }

        public static BodyPose Stand => default; // everything square

        /// <summary>Equal to within a small tolerance.</summary>
        private static bool Same(LimbPose a, LimbPose b)
            => Mathf.Abs(a.Pitch - b.Pitch) < 0.05f
            && Mathf.Abs(a.Out - b.Out) < 0.05f
            && Mathf.Abs(a.Bend - b.Bend) < 0.05f
            && Mathf.Abs(a.Yaw - b.Yaw) < 0.05f;

        public static bool Same(BodyPose a, BodyPose b) =>
            Same(a.ArmL, b.ArmL) && Same(a.ArmR, b.ArmR)
            && Same(a.LegL, b.LegL) && Same(a.LegR, b.LegR)
            && (a.Head - b.Head).sqrMagnitude < 0.05f * 0.05f;
    }
}
