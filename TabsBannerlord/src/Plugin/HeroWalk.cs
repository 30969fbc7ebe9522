using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Bends a hero model's armature as pure functions of a phase and an amplitude. The rig is
    /// discovered from the skin: the arm and leg joints the skinned meshes bind become controlled
    /// limbs, and each pose is laid out from the limb's rest shape.
    /// </summary>
    internal sealed class HeroWalk
    {
        private sealed class Limb
        {
            public Transform[] Parts;
            public Vector3[] RestPosition;
            public Quaternion[] RestRotation;
            public int Lower;
            public bool Leg;
            public int Side;
        }

        private const float LegSwing = 24f, KneeBend = 38f, ArmSwing = 20f;

        private readonly Transform _model;
        private readonly List<Limb> _limbs = new List<Limb>();

        public bool CanWalk
        {
            get { return _limbs.Any(delegate (Limb l) { return l.Leg; }); }
        }

        public int Arms
        {
            get { return _limbs.Count(delegate (Limb l) { return !l.Leg; }); }
        }

        public int Legs
        {
            get { return _limbs.Count(delegate (Limb l) { return l.Leg; }); }
        }

        /// <summary>The bones this rig poses.</summary>
        public ISet<Transform> PosedParts
        {
            get
            {
                HashSet<Transform> parts =
                    new HashSet<Transform>(_limbs.SelectMany(delegate (Limb l) { return l.Parts; })
                        .Where(delegate (Transform p) { return p != null; }));
                // A fresh set is built on every read, so changing it does not affect the rig.
                return parts;
            }
        }

        /// <summary>Every controlled joint with its rest and current position in model space.</summary>
        public IEnumerable<string> Describe()
        {
            foreach (Limb limb in _limbs)
            {
                yield return (limb.Leg ? "LEG " : "ARM ") + (limb.Side < 0 ? "left" : "right") + ":";
                for (int i = 0; i < limb.Parts.Length; i++)
                {
                    Transform part = limb.Parts[i];
                    // A missing bone is reported at the model origin.
                    Vector3 now = part == null ? Vector3.zero : _model.InverseTransformPoint(part.position);
                    yield return "   " + HeroFigureDump.PathOf(part, _model)
                        + string.Format("  rest ({0:0.###}, {1:0.###}, {2:0.###})",
                            limb.RestPosition[i].x, limb.RestPosition[i].y, limb.RestPosition[i].z)
                        + string.Format("  now ({0:0.###}, {1:0.###}, {2:0.###})",
                            now.x, now.y, now.z);
                }
            }
        }

        public HeroWalk(GameObject model)
        {
            _model = model.transform;
            Transform[] all = model.GetComponentsInChildren<Transform>(true);
            HashSet<Transform> skinBones = new HashSet<Transform>(
                model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .SelectMany(delegate (SkinnedMeshRenderer s) { return s.bones ?? new Transform[0]; })
                    .Where(delegate (Transform b) { return b != null; }));
            // Left is side -1 and right is side +1. Every joint with a matching name becomes its
            // own limb, so a model can report more than two arms or legs.
            foreach (string suffix in new[] { "Left", "Right" })
            {
                int side = suffix == "Left" ? -1 : 1;
                foreach (Transform top in Tops(all, skinBones, "Arm_" + suffix))
                {
                    AddLimb(all, top, Chain(top, "Arm_" + suffix, "Elbow_" + suffix, "Wrist_" + suffix,
                        "Hand_" + suffix), false, side);
                }
                foreach (Transform top in Tops(all, skinBones, "Leg_" + suffix))
                {
                    AddLimb(all, top, Chain(top, "Leg_" + suffix, "Knee_" + suffix, "Foot_" + suffix),
                        true, side);
                }
            }
        }

        private static string BaseName(string name)
        {
            // A leading "M_" marks a twin of the same joint.
            return name.StartsWith("M_", StringComparison.Ordinal) ? name.Substring(2) : name;
        }

        /// <summary>Every armature joint carrying this name, ignoring an "M_" prefix. When the
        /// skin binds some of them, only the bound ones are returned; otherwise every occurrence
        /// is a candidate.</summary>
        private static IEnumerable<Transform> Tops(Transform[] all, HashSet<Transform> skinBones, string name)
        {
            List<Transform> named = all.Where(delegate (Transform t) { return BaseName(t.name) == name; }).ToList();
            List<Transform> bound = named.Where(skinBones.Contains).ToList();
            // When none of the named joints is skin-bound, all of them are returned. This still
            // controls a rig whose skin references other bones.
            return bound.Count > 0 ? bound : named;
        }

        private static string[] Chain(Transform top, string topName, params string[] parts)
        {
            // The prefix is what precedes the limb's base name. For a top named "M_Arm_Left" it is
            // "M_", so the chain looks for "M_Elbow_Left" and so on, and twin chains stay
            // separate.
            string prefix = top.name.Substring(0, Math.Max(0, top.name.Length - topName.Length));
            return parts.Select(delegate (string p) { return prefix + p; }).ToArray();
        }

        private static Transform Find(Transform[] all, Transform top, string name)
        {
            // Names can repeat under one joint, so the occurrence nearest to it is taken.
            Transform found = all
                .Where(delegate (Transform t) { return t.name == name && t != top && t.IsChildOf(top); })
                .OrderBy(delegate (Transform t) { return (t.position - top.position).sqrMagnitude; })
                .FirstOrDefault();
            if (found != null)
            {
                return found;
            }
            // Not below the joint itself: widen the search to its parent, still taking the nearest.
            Transform scope = top.parent;
            // The widened search is anchored at the parent and can return a sibling branch's
            // joint. A joint already in the limb is discarded by the caller.
            return scope == null
                ? null
                : all.Where(delegate (Transform t) { return t.name == name && t.IsChildOf(scope); })
                    .OrderBy(delegate (Transform t) { return (t.position - top.position).sqrMagnitude; })
                    .FirstOrDefault();
        }

        private void AddLimb(Transform[] all, Transform top, string[] partNames, bool leg, int side)
        {
            List<Transform> parts = new List<Transform> { top };
            foreach (string partName in partNames)
            {
                Transform part = Find(all, top, partName);
                // A part found twice is kept once, so the index order stays unique.
                if (part != null && !parts.Contains(part))
                {
                    parts.Add(part);
                }
            }
            // A limb needs at least a root and one further part; otherwise no limb is added.
            if (parts.Count < 2)
            {
                return;
            }
            // Lower is always 1, so the second part found becomes the bend joint. If the elbow or
            // knee is not found, the next part found takes its place.
            Limb limb = new Limb { Parts = parts.ToArray(), Leg = leg, Side = side, Lower = 1 };
            // Rest positions and rotations are stored in model space, so posing follows the
            // model's transform instead of the parents' current pose.
            limb.RestPosition = limb.Parts.Select(delegate (Transform p) { return _model.InverseTransformPoint(p.position); }).ToArray();
            limb.RestRotation = limb.Parts.Select(delegate (Transform p) { return Quaternion.Inverse(_model.rotation) * p.rotation; }).ToArray();
            // Arms have their stored rest shape rewritten into a hanging pose. Every later pose,
            // including identity, therefore starts from lowered arms, not the authored T-pose.
            if (!leg)
            {
                Lower(limb);
            }
            _limbs.Add(limb);
            // Posing with identity right away moves the bones onto the stored rest shape, which
            // for arms is the lowered one.
            Apply(limb, Quaternion.identity, Quaternion.identity);
        }

        /// <summary>
        /// Brings an arm down beside the body. Unless the arm already points well downward, the
        /// whole arm is turned about the shoulder to hang down, a little to its side; then the
        /// forearm is turned about the elbow so it points a touch forward.
        /// </summary>
        private static void Lower(Limb arm)
        {
            Vector3 root = arm.RestPosition[0];
            Vector3 direction = arm.RestPosition[arm.RestPosition.Length - 1] - root;
            if (direction.sqrMagnitude < 1e-8f)
            {
                return;
            }
            direction.Normalize();
            // -0.75 on the unit direction's y is about 41° from straight down. Arms already
            // hanging steeper than that are left unturned.
            if (direction.y > -0.75f)
            {
                // The hang leans the way the arm already leans, or to the limb's side when it
                // points nearly straight.
                float lean = Mathf.Abs(direction.x) > 0.1f ? Mathf.Sign(direction.x) : arm.Side;
                Quaternion drop = Quaternion.FromToRotation(direction, new Vector3(lean * 0.2f, -1f, 0.03f).normalized);
                Rotate(arm, 0, root, drop);
            }
            if (arm.RestPosition.Length < 3)
            {
                return;
            }
            Vector3 elbow = arm.RestPosition[1];
            Vector3 forearm = arm.RestPosition[arm.RestPosition.Length - 1] - elbow;
            if (forearm.sqrMagnitude < 1e-8f)
            {
                return;
            }
            forearm.Normalize();
            // The forearm is flattened onto the x-y plane and then tipped forward by 0.3 in z
            // before renormalising.
            Vector3 across = new Vector3(forearm.x, forearm.y, 0f).normalized;
            across = (across + new Vector3(0f, 0f, 0.3f)).normalized;
            Rotate(arm, 1, elbow, Quaternion.FromToRotation(forearm, across));
        }

        private static void Rotate(Limb limb, int first, Vector3 pivot, Quaternion rotation)
        {
            // Only the rest data is changed here. Bones are moved later by Apply.
            for (int i = first; i < limb.Parts.Length; i++)
            {
                limb.RestPosition[i] = pivot + rotation * (limb.RestPosition[i] - pivot);
                limb.RestRotation[i] = rotation * limb.RestRotation[i];
            }
        }

        public void Pose(float phase, float amount)
        {
            // Amount is clamped to 0..1. At 0 every limb is held at its rest pose.
            amount = Mathf.Clamp01(amount);
            float swing = Mathf.Sin(phase);
            float lift = Mathf.Cos(phase);
            foreach (Limb limb in _limbs)
            {
                // Left and right take opposite signs, so the two sides swing out of phase. Arms
                // use +back and legs use -back, so each arm swings against the leg on its side.
                float back = limb.Side < 0 ? swing : -swing;
                if (!limb.Leg)
                {
                    Quaternion arm = Quaternion.AngleAxis(ArmSwing * back * amount, Vector3.right);
                    Apply(limb, arm, Quaternion.identity);
                    continue;
                }
                float raised = limb.Side < 0 ? lift : -lift;
                Quaternion thigh = Quaternion.AngleAxis(-LegSwing * back * amount, Vector3.right);
                // Only the positive half of the cosine bends the knee. Each knee therefore flexes
                // for half the cycle, while its foot is the one being raised, and stays straight
                // otherwise.
                Quaternion shin = Quaternion.AngleAxis(KneeBend * Mathf.Max(0f, raised) * amount, Vector3.right);
                Apply(limb, thigh, shin);
            }
        }

        /// <summary>
        /// Sets the limbs on a mount: the legs part over it and the shins turn down and slightly
        /// back; the arms are held forward and bent. <paramref name="barrelHalfWidth"/> is the
        /// seat's cross-width to one side of the hip and <paramref name="rock"/> the fore-aft lean
        /// of the seat. A leg without a usable knee and foot is held at rest.
        /// </summary>
        public void Straddle(float barrelHalfWidth, float rock)
        {
            foreach (Limb limb in _limbs)
            {
                if (!limb.Leg)
                {
                    Apply(limb, Quaternion.AngleAxis(-32f, Vector3.right),
                        Quaternion.AngleAxis(-40f, Vector3.right));
                    continue;
                }
                Vector3 hip = limb.RestPosition[0];
                Vector3 knee = limb.RestPosition[limb.Lower];
                Vector3 foot = limb.RestPosition[limb.RestPosition.Length - 1];
                float thigh = (knee - hip).magnitude, shin = (foot - knee).magnitude;
                // A two-part leg has its end part at index Lower, which makes the shin zero
                // length. Such a leg, like any leg with a degenerate thigh or shin, is reset to
                // rest.
                if (limb.RestPosition.Length < 3 || thigh < 0.0001f || shin < 0.0001f)
                {
                    Apply(limb, Quaternion.identity, Quaternion.identity);
                    continue;
                }
                // The thigh points forward, out over the barrel and down by what length is left.
                float sway = thigh * (0.26f + 0.04f * rock);
                float across = Mathf.Clamp(barrelHalfWidth + thigh * 0.13f - Mathf.Abs(hip.x), 0f, thigh * 0.9f);
                // The floor of thigh²·0.01 keeps the root argument positive when across and sway
                // together exceed the thigh. The thigh then still drops by at least a tenth of its
                // length instead of going flat.
                float drop = Mathf.Sqrt(Mathf.Max(thigh * thigh * 0.01f,
                    thigh * thigh - across * across - sway * sway));
                Vector3 want = new Vector3(limb.Side * across, -drop, sway);
                Quaternion upper = Quaternion.FromToRotation(knee - hip, want);
                // The shin hangs nearly straight down, a little outward and back.
                Vector3 heel = new Vector3(limb.Side * 0.08f, -0.98f, -0.15f);
                // The shin's rest direction is carried through upper first, so lower turns the
                // already-moved shin onto the heel direction.
                Quaternion lower = Quaternion.FromToRotation(upper * (foot - knee), heel);
                Apply(limb, upper, lower);
            }
        }

        /// <summary>How far the figure sinks into a seat, in model space: the hip joint's height
        /// above the leg roots plus a share of the thigh length; zero when the model has no hip
        /// joint or no legs.</summary>
        public float SeatHeight()
        {
            var hip = HipPosition();
            List<Limb> legs = _limbs.Where(delegate (Limb l) { return l.Leg; }).ToList();
            if (hip == null || legs.Count == 0)
            {
                return 0f;
            }
            // Worked example with hip y 1.0, leg roots averaging 0.9 and thigh 0.4: SeatHeight is
            // 0.1 + 0.4 × 0.13 = 0.152. A hip below the leg roots contributes zero, not a negative
            // height.
            float root = legs.Average(delegate (Limb l) { return l.RestPosition[0].y; });
            float reach = legs.Average(delegate (Limb l) { return (l.RestPosition[l.Lower] - l.RestPosition[0]).magnitude; });
            return Mathf.Max(0f, hip.Value.y - root) + reach * 0.13f;
        }

        /// <summary>The rig's own hip joint, in model space, read straight off the skeleton; null
        /// when the model carries none.</summary>
        public Vector3? HipPosition()
        {
            // Prefer the joint the skin actually binds over other occurrences of the same name.
            Transform[] all = _model.GetComponentsInChildren<Transform>(true);
            HashSet<Transform> skinBones = new HashSet<Transform>(
                _model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .SelectMany(delegate (SkinnedMeshRenderer s) { return s.bones ?? new Transform[0]; })
                    .Where(delegate (Transform b) { return b != null; }));
            // The first occurrence is taken when several hip joints qualify.
            Transform hip = Tops(all, skinBones, "Hip").FirstOrDefault();
            return hip == null ? (Vector3?)null : _model.InverseTransformPoint(hip.position);
        }

        /// <summary>
        /// Each part is first turned by upper about the limb root. Parts from index Lower onward
        /// are then turned again by lower, about where the bend joint lands after upper. So lower
        /// acts in the space already moved by upper, and the two rotations must be applied in this
        /// order.
        /// </summary>
        private void Apply(Limb limb, Quaternion upper, Quaternion lower)
        {
            Vector3 root = limb.RestPosition[0];
            // The bend joint's new position is taken from its rest position after upper is
            // applied, which makes it the pivot for the second rotation.
            Vector3 joint = root + upper * (limb.RestPosition[limb.Lower] - root);
            for (int i = 0; i < limb.Parts.Length; i++)
            {
                Transform part = limb.Parts[i];
                if (part == null)
                {
                    continue;
                }
                Vector3 position = root + upper * (limb.RestPosition[i] - root);
                Quaternion rotation = upper * limb.RestRotation[i];
                if (i >= limb.Lower)
                {
                    position = joint + lower * (position - joint);
                    rotation = lower * rotation;
                }
                part.position = _model.TransformPoint(position);
                part.rotation = _model.rotation * rotation;
            }
        }
    }
}
