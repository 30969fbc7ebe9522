/*
 * Poses an imported figure by finding its arm, leg and head bones by name, recording each one's
 * rest position and rotation in the model's frame, and rewriting their transforms from a BodyPose.
 * The constructor scans every transform and prefers bones that a skinned mesh actually uses. It
 * builds limb chains through Tops, Chain, Find and AddLimb, lowers raised arms with Hang, gathers
 * head bones with a neck pivot, and then applies the standing pose. Apply turns a BodyPose into an
 * upper swing and a lower bend per limb, and Set writes the results back. Because rest data lives
 * in model space, the model can be moved without recapturing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TabsBannerlord.Intro
{
    /// <summary>
    /// Poses one imported figure by its own rig. Each limb is a chain from its top bone
    /// down: the upper rotation swings the whole chain about the top, the lower rotation
    /// bends everything from the second segment on. Head bones turn about the neck.
    /// </summary>
    public sealed class IntroPoser
    {
        /// <summary>
        /// Parts, RestPosition and RestRotation are parallel arrays of the same length. For arms,
        /// the rest values are already adjusted by Hang.
        /// </summary>
        private sealed class Limb
        {
            public Transform[] Parts;        // chain, shoulder end first
            public Vector3[] RestPosition;   // model-local
            public Quaternion[] RestRotation;
            public bool Leg;
            public int Side;                 // -1 left, +1 right
            /// <summary>
            /// Lower stays 1 in the shown code, so bending starts at the second part that was
            /// found, whatever its name.
            /// </summary>
            public int Lower = 1;            // first bend segment
        }

        /// <summary>
        /// Pivot is the rest position of the nearest Neck ancestor, or the bone's own rest position
        /// when there is none. Depth counts parents up to the model root.
        /// </summary>
        private sealed class Bone
        {
            public Transform T;
            public Vector3 RestPosition;
            public Quaternion RestRotation;
            public Vector3 Pivot;
            public int Depth;
        }

        /// <summary>
        /// These are compared after BaseName strips an "M_" prefix, so "M_Head" matches too.
        /// </summary>
        private static readonly string[] HeadParts = { "Neck", "Head", "Head_End" };

        private readonly Transform _model;
        private Transform _handL, _handR, _head;
        private readonly List<Limb> _limbs = new List<Limb>();
        private readonly List<Bone> _heads = new List<Bone>();

        public int Arms => _limbs.Count(l => !l.Leg);
        public int Legs => _limbs.Count(l => l.Leg);
        public Transform HeadBone => _head;
        /// <summary>
        /// Side 0 counts as right. The result is null when no arm was found for that side.
        /// </summary>
        public Transform Hand(int side) => side >= 0 ? _handR : _handL;

        /// <summary>
        /// Returns the first matching limb. One side can hold several limbs when several tops share
        /// a name.
        /// </summary>
        public Transform Top(int side, bool leg)
        {
            foreach (Limb limb in _limbs)
            {
                if (limb.Leg == leg && limb.Side == side) return limb.Parts[0];
            }
            return null;
        }

        /// <summary>The second segment: the elbow on an arm, the knee on a leg.</summary>
        public Transform Middle(int side, bool leg)
        {
            foreach (Limb limb in _limbs)
            {
                // AddLimb only keeps chains of two or more parts, so with Lower at 1 this check
                // always passes for stored limbs.
                if (limb.Leg == leg && limb.Side == side && limb.Parts.Length > limb.Lower)
                    return limb.Parts[limb.Lower];
            }
            return null;
        }

        public IntroPoser(GameObject model)
        {
            _model = model.transform;
            Transform[] all = model.GetComponentsInChildren<Transform>(true);
            // Holds the bones that skinned meshes reference, so that real rig bones win over
            // helper transforms with the same name.
            HashSet<Transform> skinned = new HashSet<Transform>(
                model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .SelectMany(s => s.bones ?? new Transform[0])
                    .Where(b => b != null));

            foreach (string side in new[] { "Left", "Right" })
            {
                int s = side == "Left" ? -1 : 1;
                foreach (Transform top in Tops(all, skinned, "Arm_" + side))
                {
                    // For a top named "M_Arm_Left", Chain yields "M_Elbow_Left", "M_Wrist_Left"
                    // and "M_Hand_Left".
                    Limb arm = AddLimb(all, top, Chain(top, "Arm_" + side, "Elbow_" + side, "Wrist_" + side, "Hand_" + side), false, s);
                    if (arm != null)
                    {
                        // This is the last part found. It is the wrist or the elbow when no hand
                        // bone exists.
                        Transform hand = arm.Parts[arm.Parts.Length - 1];
                        // First found per side.
                        if (s < 0) _handL = _handL ?? hand;
                        else _handR = _handR ?? hand;
                    }
                }
                foreach (Transform top in Tops(all, skinned, "Leg_" + side))
                {
                    // Legs are kept as imported; only arms go through Hang.
                    AddLimb(all, top, Chain(top, "Leg_" + side, "Knee_" + side, "Foot_" + side), true, s);
                }
            }

            // The head bones turn about where the neck is.
            foreach (Transform t in all.Where(t => t != _model && HeadParts.Contains(BaseName(t.name))))
            {
                // Walks up to a Neck ancestor, where a Neck bone is its own pivot. With no neck,
                // the bone only rotates in place.
                Transform p = t;
                while (p != null && p != _model && BaseName(p.name) != "Neck") p = p.parent;
                if (p == null || p == _model) p = t;
                int depth = 0;
                for (Transform q = t; q != null && q != _model; q = q.parent) depth++;
                _heads.Add(new Bone
                {
                    T = t,
                    RestPosition = _model.InverseTransformPoint(t.position),
                    RestRotation = Quaternion.Inverse(_model.rotation) * t.rotation,
                    Pivot = _model.InverseTransformPoint(p.position),
                    Depth = depth,
                });
                // A skinned Head replaces an earlier unskinned one. Otherwise the first Head found
                // is kept.
                if (BaseName(t.name) == "Head" && (_head == null || skinned.Contains(t))) _head = t;
            }
            // Most upstream first.
            _heads.Sort((a, b) => a.Depth.CompareTo(b.Depth));
            // Stand is all zeros, so this writes the rest pose, including hung arms, right away.
            Apply(BodyPose.Stand);
        }

        /// <summary>
        /// A pivot is listed only when it differs exactly from the bone's rest position.
        /// </summary>
        public string DescribeHead()
            => _heads.Count == 0 ? "no head"
               : string.Join(", ", _heads.Select(h => h.T.name + (h.Pivot == h.RestPosition ? "" : " (about " + h.Pivot.y.ToString("0.00") + ")")).ToArray());

        private static string BaseName(string name)
            => name.StartsWith("M_", StringComparison.Ordinal) ? name.Substring(2) : name;

        /// <summary>
        /// If any bone with this name is skinned, only the skinned ones count as tops. Otherwise
        /// every match does.
        /// </summary>
        private static IEnumerable<Transform> Tops(Transform[] all, HashSet<Transform> skinBones, string name)
        {
            var tops = all.Where(t => BaseName(t.name) == name).ToList();
            var skinned = tops.Where(skinBones.Contains).ToList();
            return skinned.Count > 0 ? skinned : tops;
        }

        private static string[] Chain(Transform top, string topName, params string[] parts)
        {
            // Tops matched the name after BaseName, so the prefix is either empty or "M_". It is
            // kept so that sibling bones match by their full name.
            string prefix = top.name.Substring(0, Math.Max(0, top.name.Length - topName.Length));
            return parts.Select(p => prefix + p).ToArray();
        }

        /// <summary>
        /// The nearest bone of that name below the top, or failing that, the nearest one
        /// under the top's parent.
        /// </summary>
        private static Transform Find(Transform[] all, Transform top, string name)
        {
            // The nearest bone by world distance wins when names repeat.
            var down = all.Where(t => t.name == name && t != top && t.IsChildOf(top))
                .OrderBy(t => (t.position - top.position).sqrMagnitude).FirstOrDefault();
            if (down != null) return down;
            // The fallback covers rigs where the elbow or knee is a sibling of the top bone rather
            // than its child.
            Transform scope = top.parent;
            return scope == null ? null
                : all.Where(t => t.name == name && t.IsChildOf(scope))
                     .OrderBy(t => (t.position - top.position).sqrMagnitude).FirstOrDefault();
        }

        private Limb AddLimb(Transform[] all, Transform top, string[] partNames, bool leg, int side)
        {
            var parts = new List<Transform> { top };
            foreach (string n in partNames)
            {
                Transform part = Find(all, top, n);
                // Missing names are skipped, so the chain holds only the bones that exist, in the
                // listed order. A bone found twice is not added again.
                if (part != null && !parts.Contains(part)) parts.Add(part);
            }
            // A top with no further parts yields no limb.
            if (parts.Count < 2) return null;
            var limb = new Limb { Parts = parts.ToArray(), Leg = leg, Side = side };
            limb.RestPosition = limb.Parts.Select(p => _model.InverseTransformPoint(p.position)).ToArray();
            // Rotations are stored relative to the model, so Set can rebuild them by multiplying
            // with the model's current rotation.
            limb.RestRotation = limb.Parts.Select(p => Quaternion.Inverse(_model.rotation) * p.rotation).ToArray();
            if (!leg) Hang(limb);
            _limbs.Add(limb);
            return limb;
        }

        /// <summary>
        /// Turn a raised rest arm about its shoulder so the hand hangs down, a little out to
        /// the side and a little forward.
        /// </summary>
        private static void Hang(Limb arm)
        {
            Vector3 shoulder = arm.RestPosition[0];
            // This is the direction from the shoulder to the last part.
            Vector3 arm_ = arm.RestPosition[arm.RestPosition.Length - 1] - shoulder;
            // If the first and last parts coincide, there is no direction to turn.
            if (arm_.sqrMagnitude < 1e-8f) return;
            arm_.Normalize();
            // Already hanging down.
            if (arm_.y <= -0.75f) return;
            // Keep the side the arm already points to; near the middle, use the limb's side.
            float s = Mathf.Abs(arm_.x) > 0.1f ? Mathf.Sign(arm_.x) : arm.Side;
            // For example, an arm pointing straight out (1,0,0) has y = 0 and s = 1, so it turns
            // toward (0.2,-1,0.03).
            Quaternion hang = Quaternion.FromToRotation(arm_, new Vector3(s * 0.2f, -1f, 0.03f).normalized);
            Rotate(arm, 0, shoulder, hang);
        }

        /// <summary>Turn the rest pose of every part from the given one on about a pivot.</summary>
        private static void Rotate(Limb limb, int first, Vector3 pivot, Quaternion rotation)
        {
            for (int i = first; i < limb.Parts.Length; i++)
            {
                // The whole chain turns rigidly about the pivot.
                limb.RestPosition[i] = pivot + rotation * (limb.RestPosition[i] - pivot);
                limb.RestRotation[i] = rotation * limb.RestRotation[i];
            }
        }

        public void Apply(BodyPose pose)
        {
            if (_heads.Count > 0)
            {
                Quaternion h = Quaternion.Euler(pose.Head.x, pose.Head.y, pose.Head.z);
                foreach (Bone b in _heads)
                {
                    if (b.T == null) continue;
                    // Each bone is swung about its pivot from its model-space rest. _heads is
                    // sorted so parents are written before children; writing a parent last would
                    // move children that were already placed.
                    b.T.position = _model.TransformPoint(b.Pivot + h * (b.RestPosition - b.Pivot));
                    b.T.rotation = _model.rotation * h * b.RestRotation;
                }
            }
            foreach (Limb limb in _limbs)
            {
                LimbPose p = limb.Leg
                    ? (limb.Side < 0 ? pose.LegL : pose.LegR)
                    : (limb.Side < 0 ? pose.ArmL : pose.ArmR);
                // Yaw and Out are multiplied by Side so that equal values spread left and right
                // limbs mirror-wise. Pitch is not mirrored.
                Quaternion upper = Quaternion.AngleAxis(p.Yaw * limb.Side, Vector3.up)
                    * Quaternion.AngleAxis(p.Out * limb.Side, Vector3.forward)
                    * Quaternion.AngleAxis(p.Pitch, Vector3.right);
                // Bend has opposite signs on legs and arms, so knees and elbows fold opposite ways
                // for the same value.
                Quaternion lower = Quaternion.AngleAxis(limb.Leg ? p.Bend : -p.Bend, Vector3.right);
                // Bend about the axis as swung by the upper rotation.
                lower = upper * lower * Quaternion.Inverse(upper);
                Set(limb, upper, lower);
            }
        }

        private void Set(Limb limb, Quaternion upper, Quaternion lower)
        {
            Vector3 pivot = limb.RestPosition[0];
            // This is where the Lower joint ends up after the upper swing. The lower segments fold
            // about that point.
            Vector3 bend = pivot + upper * (limb.RestPosition[limb.Lower] - pivot);
            for (int i = 0; i < limb.Parts.Length; i++)
            {
                Transform part = limb.Parts[i];
                if (part == null) continue;
                Vector3 p = pivot + upper * (limb.RestPosition[i] - pivot);
                Quaternion rot = upper * limb.RestRotation[i];
                if (i >= limb.Lower)
                {
                    // Parts from Lower onward are folded a second time about the swung joint.
                    p = bend + lower * (p - bend);
                    rot = lower * rot;
                }
                // Positions and rotations are written in world space, converted from model space
                // through the model's current transform.
                part.position = _model.TransformPoint(p);
                part.rotation = _model.rotation * rot;
            }
        }
    }
}
