using UnityEngine;

namespace TabsBannerlord.Intro
{
    /// <summary>
    /// The rotations the intro puts onto a body, separately from where it stands and faces.
    /// Position and facing belong to behaviours; the pose is composed on top of whatever the body is doing.
    /// </summary>
    public struct LimbPose
    {
        /// <summary>Forward and back, counted from the shoulder or hip.</summary>
        public float Pitch;

        /// <summary>Away from the body.</summary>
        public float Out;

        /// <summary>The limb turned about its own length.</summary>
        public float Yaw;

        /// <summary>The bend at the middle joint, in degrees.</summary>
        public float Bend;

        /// <summary>
        /// Arguments run pitch, out, bend, yaw. Bend comes before yaw, unlike the field order, and
        /// yaw may be left out.
        /// </summary>
        public LimbPose(float pitch, float outward, float bend, float yaw = 0f)
        {
            Pitch = pitch;
            Out = outward;
            Bend = bend;
            Yaw = yaw;
        }

        public static LimbPose Lerp(LimbPose a, LimbPose b, float t)
        {
            return new LimbPose(Mathf.Lerp(a.Pitch, b.Pitch, t), Mathf.Lerp(a.Out, b.Out, t),
                Mathf.Lerp(a.Bend, b.Bend, t), Mathf.Lerp(a.Yaw, b.Yaw, t));
        }
    }

    public struct BodyPose
    {
        public LimbPose ArmL;
        public LimbPose ArmR;
        public LimbPose LegL;
        public LimbPose LegR;

        public Vector3 Head;

        public static BodyPose Lerp(BodyPose a, BodyPose b, float t)
        {
            t = Mathf.Clamp01(t);
            return new BodyPose
            {
                ArmL = LimbPose.Lerp(a.ArmL, b.ArmL, t),
                ArmR = LimbPose.Lerp(a.ArmR, b.ArmR, t),
                LegL = LimbPose.Lerp(a.LegL, b.LegL, t),
                LegR = LimbPose.Lerp(a.LegR, b.LegR, t),
                Head = Vector3.Lerp(a.Head, b.Head, t)
            };
        }

        /// <summary>
        /// Stand is the all-zero value, so a new or default pose is the standing one.
        /// </summary>
        public static BodyPose Stand => default;

        private static bool Same(LimbPose a, LimbPose b)
        {
            // Well inside what eyes can see at this distance, and above the float noise of the same
            // input arriving twice from different clips.
            return Mathf.Abs(a.Pitch - b.Pitch) < 0.05f && Mathf.Abs(a.Out - b.Out) < 0.05f
                && Mathf.Abs(a.Bend - b.Bend) < 0.05f && Mathf.Abs(a.Yaw - b.Yaw) < 0.05f;
        }

        public static bool Same(BodyPose a, BodyPose b)
        {
            // The head uses the same 0.05 limit as the limbs, since a squared length under 0.0025
            // is a distance under 0.05.
            return Same(a.ArmL, b.ArmL) && Same(a.ArmR, b.ArmR) && Same(a.LegL, b.LegL) && Same(a.LegR, b.LegR)
                && (a.Head - b.Head).sqrMagnitude < 0.0025f;
        }
    }
}
