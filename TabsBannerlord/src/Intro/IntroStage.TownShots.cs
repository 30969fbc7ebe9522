/*
 * Stages five intro shots, numbered 7 to 11 through look.Shot: a thief with a coin in an alley, a
 * boy on a doorstep, a tumble down steps, a slow rise, and a raised-arm finish in a storm. Each
 * method takes the absolute timeline value t and rebuilds the whole frame from it, so any t can be
 * rendered without earlier frames. Every shot follows the same order: choose a prop set, place
 * actors with Cast, build a pose from weights that ramp in and out over fixed time windows, apply
 * it, move props, aim the camera with Shoot, then set lighting and the IntroLook grade fields.
 * Actors (_rags, _young, _parent, _thugs) and props (_p) are shared fields that each shot
 * repositions.
 */
using System.Collections.Generic;
using TabsBannerlord.SiegePresentation;
using UnityEngine;

namespace TabsBannerlord.Intro;

public sealed partial class IntroStage : System.IDisposable
{
    void RealityShot(float t, ref IntroLook look)
    {
        PropSet(_p.Alley);
        look.Shot = 7;
        Vector3 rags = BrokeSpot;
        Vector3 spot = Alley(rags);
        var thief = Cast(_rags, spot, 180f);
        Vector3 headSpot = new(24, 0, 0);
        BodyPose pose = Idle(t, headSpot, 0f);

        // Each weight here is a window that ramps in and then multiplies by one minus a later
        // window. seize holds the grabbing arm from about 44.9 to 53.0, then lets it go.
        float seize = Smooth(Seg(t, 44.4f, 44.9f)) * (1 - Smooth(Seg(t, 53.0f, 53.7f)));
        float eye = (Seg(t, 45.9f, 46.6f) > 0f && t < 46.6f ? 1f : 0f), wide = Smooth(Seg(t, 46.65f, 46.95f)) * (1 - Smooth(Seg(t, 47.05f, 47.2f)));
        // freeze scales the shaking of the grab and the purse. It is the larger of the eye flag
        // and the watch flag, and the watch flag is boosted to 1.4, so the shake is strongest in
        // the 47.15 to 47.55 beat.
        float watch = (t >= 47.15f && t < 47.55f ? 1f : 0f), freeze = Mathf.Max(eye, watch * 1.4f);
        // The pitch term oscillates at 5.5 cycles per unit of t. Its amplitude is 18 times freeze,
        // so the arm is steady whenever freeze is zero.
        LimbPose grab = Lp(-72 + 18 * Mathf.Sin(t * Mathf.PI * 2f * 5.5f) * freeze - 20 * wide, 4, 45 + 30 * wide, 12);
        pose.ArmR = LimbPose.Lerp(pose.ArmR, grab, seize);
        pose.Head = Vector3.Lerp(headSpot, new Vector3(34, -6, 0), wide);
        // The pose is applied here, before HandR is read below, so the coin starts from this
        // frame's hand position. A second Pose call after the head and arm edits applies the final
        // pose.
        thief?.Pose(pose);

        // If the thief or its hand bone is missing, a point one unit above the alley spot,
        // converted to world space, stands in as the hand.
        var hand = thief != null && thief.HandR != null ? thief.HandR.position : Root.transform.TransformPoint(spot + Vector3.up);
        Vector3 handLocal = Root.transform.InverseTransformPoint(hand) - Alley(Vector3.zero);
        Vector3 coin = CoinAt(t, handLocal + new Vector3(0, -0.25f, 0), out Quaternion spin);
        float watchScore = Smooth(Seg(t, 47.55f, 47.85f)), nap = Smooth(Seg(t, 53.2f, 54.1f));
        if (t > 47.55f)
        {
            // Eyes only; heavy lids make this read wider than a jump cut.
            Vector3 aim = coin - (rags + Vector3.up * 1.6f);
            // For the coin, yaw is measured against -z and clamped to ±50 degrees. Pitch is
            // clamped to 0..70, so the head only ever tips down toward the coin, never up.
            float yaw = Mathf.Clamp(Mathf.Atan2(aim.x, -aim.z) * Mathf.Rad2Deg, -50f, 50f);
            float pitch = Mathf.Clamp(Mathf.Atan2(-aim.y, new Vector2(aim.x, aim.z).magnitude) * Mathf.Rad2Deg, 0f, 70f);
            pose.Head = Vector3.Lerp(pose.Head, new Vector3(pitch, -yaw, 0f), watchScore);
        }
        pose.Head = Vector3.Lerp(pose.Head, new Vector3(34, 6, 6), nap);
        pose.ArmL = LimbPose.Lerp(pose.ArmL, Lp(4, 4, 6), nap);
        thief?.Lean(new Vector3(0, -0.035f * nap, 0), new Vector3(10 * nap, 0, 0), 0.9f);
        thief?.Pose(pose);
        InHand(_p.Purse, thief, 1, Quaternion.Euler(10 * Mathf.Sin(t * 34) * freeze, 0, 14 * Mathf.Sin(t * 29) * freeze + 40 * wide), new Vector3(0, -0.04f, 0));
        // The coin prop is visible only in the 47.55 to 52.95 span. Its transform is still written
        // every frame.
        On(_p.Coin, t >= 47.55f && t < 52.95f);
        _p.Coin.localPosition = Alley(coin); _p.Coin.localRotation = spin; _p.Coin.localScale = Vector3.one;

        Vector3 drain = Alley(_p.DrainAt), lamp, target; float fov = 40;
        // The camera branch is chosen by t. Before 47.7 it creeps in on the man. Until 51.6 it
        // rides beside the coin. Until 53.0 it frames the drain at _coinSlot. After that it pulls
        // back to his face with a slight vertical drift.
        if (t < 47.7f) { lamp = Vector3.Lerp(drain + new Vector3(-1.2f, 1.25f, -0.9f), drain + new Vector3(-1f, 1.2f, -0.3f), Smooth(Seg(t, 44.4f, 47.95f))); target = rags + new Vector3(-.15f, 1.1f, 0); fov = 44; }
        else if (t < 51.6f) { lamp = Alley(coin) + new Vector3(-.62f, .2f, -.55f); target = Alley(coin) + new Vector3(.02f, .03f, -.2f); fov = 48; }
        else if (t < 53.0f) { lamp = drain + new Vector3(-.6f, .95f, -.7f); target = drain + new Vector3(_coinSlot - _p.DrainAt.x, -.12f, .18f); fov = 46; }
        else { lamp = rags + new Vector3(-1f, 1.35f, -2.5f) + Vector3.up * 0.04f * Mathf.Sin(t); target = rags + new Vector3(0, 1.45f, 0); }
        Shoot(lamp + Shake(t, 0.004f, 1.1f), target, fov, 0);
        Light(new Vector3(55, 28, 0), new Color(0.9f, 0.92f, 1f), 0.8f, new Color(0.55f, 0.57f, 0.62f), new Color(0.6f, 0.62f, 0.66f), 0.02f);
        look.Wash = new Color(0.55f, 0.56f, 0.6f); look.WashAmount = 0.28f;
        look.Vignette = 0.35f;
    }

    void DoorstepShot(float t, ref IntroLook look)
    {
        PropSet(_p.Doorstep);
        look.Shot = 8;
        float leap = Seg(t, 58.2f, 58.82f);
        Vector3 floor = Doorstep(new Vector3(.05f, 0, .2f));
        Vector3 apex = Doorstep(new Vector3(.25f, 0, -2.1f));
        // Before the leap the boy stands on the floor point. During the leap he follows an eased
        // hop toward the apex point, with 0.28 as the hop argument.
        Vector3 at = t < 58.2f ? floor : Hop(floor, apex, EaseOut(leap), .28f);
        // The y value is clamped so the hop never places him below the doorstep origin's height.
        at.y = Mathf.Max(at.y, Doorstep(new Vector3(0, 0, 0)).y);
        // Turns back INTO the running camera in an eased arc instead of snapping 180.
        float turn = Smooth(Seg(t, 59.3f, 59.9f)) * (1 - Smooth(Seg(t, 64.6f, 65.3f)));
        // While turn is full and before 64.6, heading is 20. After 65.3 turn has returned to zero
        // and the second term is full, so he ends at 180 + 22 = 202.
        float heading = Mathf.Lerp(180f, 20f, turn) + Mathf.Lerp(0f, 22f, Smooth(Seg(t, 64.6f, 65.3f)));
        var boy = Cast(_young, at, heading);
        // He pauses at the foot of the steps to turn around, not turning mid-stride.
        BodyPose pose = Idle(t, new Vector3(6, 0, 0), 0f);
        // The head starts turned 50 degrees aside. It blends back to the idle head between 57.6
        // and 58.0, just before the leap.
        pose.Head = Vector3.Lerp(new Vector3(2, 50, 0), pose.Head, Smooth(Seg(t, 57.6f, 58.0f)));
        float windmill = Smooth(Seg(t, 58.2f, 58.3f)) * (1 - Smooth(Seg(t, 58.9f, 59.3f)));
        pose.ArmR = LimbPose.Lerp(pose.ArmR, Lp(-40 + 50 * Mathf.Sin(t * 19), 70, 30), windmill);
        pose.ArmL = LimbPose.Lerp(Lp(-12, 10, 25), Lp(-30, 40, 30), windmill * .5f);
        pose.LegL = Lp(-22 * Mathf.Sin(t * 14) * windmill, 4, 12 * windmill);
        pose.LegR = Lp(22 * Mathf.Sin(t * 14) * windmill, 4, 12 * windmill);

        float hear = Smooth(Seg(t, 60.45f, 60.8f)) * (1 - Smooth(Seg(t, 61.62f, 61.77f)));
        float ear = Decay(t, 61.62f, 0.25f);
        float bump = Smooth(Seg(t, 62.1f, 62.4f)) * (1 - Smooth(Seg(t, 63.2f, 63.5f)));
        float jolt = Smooth(Seg(t, 62.0f, 62.4f)) * (1 - Smooth(Seg(t, 64.5f, 65.1f)));
        float thud = Smooth(Seg(t, 63.6f, 64.1f)) * (1 - Smooth(Seg(t, 64.30f, 64.80f)));
        // The head is built additively from the reaction weights. hear pitches it and replaces its
        // yaw with 12. ear kicks it back as a decay from 61.62, the moment the stick hits. jolt
        // pitches it while thud softens that by 30%. bump adds a sideways wobble.
        pose.Head = new Vector3(pose.Head.x - 40 * hear + 30 * ear + 32 * jolt * (1 - thud * .3f), pose.Head.y * (1 - hear) + 12 * hear, pose.Head.z + 8 * bump * Mathf.Sin(t * 12));
        pose.ArmL = LimbPose.Lerp(pose.ArmL, Lp(-150, 35, 125), bump);
        pose.ArmR = LimbPose.Lerp(pose.ArmR, Lp(-58, 10, 10), thud);
        float check = Smooth(Seg(t, 64.1f, 64.5f));
        pose.ArmR = LimbPose.Lerp(pose.ArmR, Lp(-28, 10, 55), check * (1 - thud));   // shading his eyes
        float lower = Smooth(Seg(t, 65.6f, 66.0f)) * (1 - Smooth(Seg(t, 66.5f, 66.9f)));
        pose.ArmL = LimbPose.Lerp(pose.ArmL, Lp(-20, 35, 95, -20), lower);            // one fist dropping

        boy?.Lean(
            new Vector3(0, -0.06f * ear, -0.22f * thud),
            new Vector3(38 * thud + (t < 58.9f && t > 58.2f ? 16f * Mathf.Sin(leap * Mathf.PI) : 0), 0f, 0f), .15f);
        boy?.Pose(pose);
        InHand(_p.Bundle, boy, -1, Quaternion.Euler(0, 0, 4 * Mathf.Sin(t * 5)), Vector3.zero);
        // This runs after InHand, so while bump is above 0.5 the bundle stays hidden for this
        // frame.
        if (bump > 0.5f) On(_p.Bundle, false);

        // Guard cats in front of him.
        if (_parent != null && t < 59.05f)
        {
            var cat = Cast(_parent, Doorstep(new Vector3(-.05f, 0, 1)), 180f);
            // Here the second factor is a raw Seg rather than a smoothed one. That makes the coil
            // drop linearly over the 0.1 before the pounce takes over.
            float coil = Smooth(Seg(t, 57.75f, 58.1f)) * (1 - Seg(t, 58.10f, 58.20f));
            float pounce = Smooth(Seg(t, 58.10f, 58.25f)) * (1 - Smooth(Seg(t, 58.55f, 58.80f)));
            BodyPose feline = Bp(Lp(-85, 12, 10), Lp(10, 30, 95, -30), Leg, Lp(40 * coil - 95 * pounce, 4, 50 * coil), new Vector3(10, 0, 0));
            cat.Lean(Vector3.zero, new Vector3(-10 * pounce, 0, 0), 1f);
            cat.Pose(feline);
        }

        // The door parts for him.
        float shut = t < 58.75f ? -95f : -95f * (1f - EaseIn(Seg(t, 58.75f, 59.0f))) + (t > 59.00f ? 3f * Decay(t, 59.00f, 0.12f) * Mathf.Sin((t - 59.00f) * 50f) : 0f);
        _p.Door.localRotation = Quaternion.Euler(0, shut, 0);
        float flap = Smooth(Seg(t, 60.25f, 60.5f)) * (1 - EaseIn(Seg(t, 62.1f, 62.30f)));
        // The shutter swings open to 105 degrees from 60.25 and slams back from 62.1. After 62.30
        // it rattles with a 4 degree decaying sine.
        _p.Shutter.localRotation = Quaternion.Euler(0, 105 * flap + (t > 62.30f ? 4 * Decay(t, 62.30f, 0.1f) * Mathf.Sin((t - 62.30f) * 60f) : 0f), 0);

        // slot is read from HeadPoint after the pose edits, so the stick's first hop lands on
        // where the head actually is this frame.
        Vector3 ledge = Doorstep(new Vector3(1.6f, 4.35f, -.35f)), slot = HeadPoint(boy, pose.Head) + new Vector3(.05f, .02f, 0);
        Vector3 mouth = new(at.x + 0.55f, Doorstep(Vector3.zero).y + 0.04f, at.z - 0.45f);
        if (t >= 61.0f)
        {
            Vector3 where; Quaternion roll;
            // The roll stays continuous across the first two legs. At t = 61.62 the first leg
            // gives 0.62 × 720 = 446.4 degrees, and the second leg starts at 446. After 64.05 the
            // stick follows hand 1 and is oriented from the body's forward direction, or from
            // identity if there is no boy.
            if (t < 61.62f) { where = Hop(ledge, slot, Seg(t, 61.00f, 61.62f), .5f); roll = Quaternion.Euler(0, 70, (t - 61.00f) * 720); }
            else if (t < 62.00f) { where = Hop(slot, mouth, Seg(t, 61.62f, 62.00f), .3f); roll = Quaternion.Euler(0, 70, 446 + (t - 61.62f) * 560); }
            else if (t < 64.05f) { where = mouth; roll = Quaternion.Euler(0, 70, 0); }
            else { where = HandPoint(boy, 1); roll = Quaternion.LookRotation((boy == null ? Quaternion.identity : boy.Body.rotation) * Vector3.forward, Vector3.up) * Quaternion.Euler(0, 90, 60); }
            On(_p.Stick, true); _p.Stick.localPosition = where; _p.Stick.localRotation = roll; _p.Stick.localScale = Vector3.one;
        }

        // The lamp is there before he is, and slides to read his face when it lands on him.
        Vector3 lamp, target;
        // The three camera branches split at 60.2 and 62.4. The first glide is timed to 60.4, so
        // it is cut at about 96% rather than reaching its end point.
        if (t < 60.2f)
        {
            lamp = Vector3.Lerp(Doorstep(new Vector3(MapBannerScale, 1.5f, -7.4f)), Doorstep(new Vector3(2.2f, 1.45f, -6.4f)), Smooth(Seg(t, 56.5f, 60.4f)));
            target = Doorstep(new Vector3(.2f, 1.3f, -.7f));
        }
        else if (t < 62.4f)
        {
            lamp = Doorstep(new Vector3(2.5f, 1.5f, -6.6f));
            float toHim = Smooth(Seg(t, 60.2f, 60.7f)) * (1 - Smooth(Seg(t, 61.2f, 61.62f)));
            target = Vector3.Lerp(Doorstep(new Vector3(0.40f, 1.5f, -1.4f)), Doorstep(new Vector3(1.1f, 3.6f, -.6f)), toHim);
        }
        else
        {
            // If there is no boy actor, the planned position at is used in place of his root.
            Vector3 face = boy != null ? Root.transform.InverseTransformPoint(boy.Root.position) : at;
            lamp = Vector3.Lerp(Doorstep(new Vector3(2.5f, 1.5f, -6.6f)), face + new Vector3(1.4f, 1.35f, -2.9f), Smooth(Seg(t, 62.4f, 63.6f)));
            target = face + new Vector3(0, 1.2f - 0.3f * thud, 0);
        }
        Shoot(lamp, target, 42);
        // Noon, overexposed up top: the porch goes white where the sun hits the wall.
        Light(new Vector3(28, -32, 0), new Color(1f, 0.9f, 0.75f), 1.1f, new Color(0.6f, 0.55f, 0.48f), new Color(0.75f, 0.68f, 0.55f), 0, fog: null);
        look.Multiply = new Color(1f, 0.8f, 0.55f); look.MultiplyAmount = 0.85f;
        look.Wash = new Color(0.45f, 0.34f, 0.22f); look.WashAmount = 0.12f;
        look.Vignette = 0.7f;
        look.Grain = 0.35f;
        // Flash starts at 0.85 and clears between 56.5 and 57.0. This gives the shot an
        // overexposed opening.
        look.Flash = 0.85f * (1f - Smooth(Seg(t, 56.5f, 57.0f)));
        look.FlashColor = new Color(1f, 0.93f, 0.8f);
        look.Fade = 0.04f + 0.035f * Noise(t * 11f, 3f);
    }

    /// <summary>
    /// This gives a point on the stair run at depth z. A negative step gives the top height
    /// StepCount × StepRise. Otherwise the result is the height after step + 1 rises down, floored
    /// at 0. For example, with StepCount 8 and StepRise 0.2, step 1 gives 1.6 − 0.4 = 1.2, and step
    /// 7 or higher gives 0.
    /// </summary>
    Vector3 StepPoint(int step, float z)
    {
        if (step < 0) return new Vector3(0, _p.StepCount * _p.StepRise, z);
        float y = Mathf.Max(0.0f, _p.StepCount * _p.StepRise - (step + 1) * _p.StepRise);
        return new Vector3(0, y, z);
    }

    void StepsShot(float t, ref IntroLook look)
    {
        PropSet(_p.Steps);
        look.Shot = 9;
        float top = _p.StepCount * _p.StepRise;

        var stackedThug = _thugs.Count > 0 ? _thugs[0] : null;
        // With a single thug, liveThug falls back to the same actor as stackedThug. The
        // ReferenceEquals check below then skips the second block, so one actor is never cast and
        // posed twice.
        var liveThug = _thugs.Count > 1 ? _thugs[1] : stackedThug;
        if (stackedThug != null)
        {
            Cast(stackedThug, Steps(new Vector3(0.25f, top, -2.05f)), 0f);
            float rearUp = Smooth(Seg(t, 68.45f, 68.8f)) * (1 - Seg(t, 68.8f, 68.9f));
            float settle = Smooth(Seg(t, 68.8f, 68.95f)) * (1 - Smooth(Seg(t, 69.3f, 69.9f)));
            BodyPose pose = Idle(t, new Vector3(10, 0, 0), 2f);
            pose.LegR = Lp(40 * rearUp - 95 * settle, 4, 45 * rearUp);
            pose.ArmL = Lp(-20 * settle, 30 + 20 * settle, 20);
            pose.ArmR = Lp(25 * settle, 30 + 20 * settle, 20);
            if (t > 69.9f) pose = BodyPose.Lerp(pose, Proud(new Vector3(18, 0, 0)), Smooth(Seg(t, 69.9f, 70.4f)));
            if (t > 74.95f) pose.Head = Vector3.Lerp(pose.Head, new Vector3(40, 0, 0), Smooth(Seg(t, 74.95f, 75.35f)));
            stackedThug.Lean(Vector3.zero, new Vector3(-8 * settle, 0, 0), 1f);
            stackedThug.Pose(pose);
        }
        if (liveThug != null && !ReferenceEquals(liveThug, stackedThug))
        {
            float up = Seg(t, 72.2f, 73.6f);
            // The live thug walks from (2.4, 0, 13.2) to (0.7, 0, 10.65) between 72.2 and 73.6.
            // His heading turns from 145 to 180 over that walk.
            Cast(liveThug, Steps(Vector3.Lerp(new Vector3(2.4f, 0f, 13.2f), new Vector3(0.7f, 0f, 10.65f), up)), 180f - 35f * (1f - up));
            float rearUp = Smooth(Seg(t, 73.7f, 74.0f)) * (1 - Seg(t, 74.0f, 74.10f));
            float settle = Smooth(Seg(t, 74.0f, 74.15f)) * (1 - Smooth(Seg(t, 74.6f, 75.2f)));
            // The walk cycle is used only while up is strictly between 0 and 1. Outside that span
            // he idles.
            BodyPose pose = up > 0 && up < 1 ? Walk((t - 72.2f) * 9, 1f, new Vector3(10, 0, 0)) : Idle(t, new Vector3(15, 0, 0), 4f);
            pose.LegR = LimbPose.Lerp(pose.LegR, Lp(40 * rearUp - 100 * settle, 4, 45 * rearUp), Mathf.Max(rearUp, settle));
            if (t > 75.2f) pose = BodyPose.Lerp(pose, Proud(new Vector3(-12, 0, 0)), Smooth(Seg(t, 75.2f, 75.7f)));
            liveThug.Lean(Vector3.zero, new Vector3(-9 * settle, 0, 0), 1f);
            liveThug.Pose(pose);
        }

        // Six waypoints with unequal gaps.
        var breaks = new List<float> { 68.9f }; breaks.AddRange(IntroScript.StepHits);
        // These are the breaks list: the start of the fall at 68.9, followed by
        // IntroScript.StepHits.
        float cotEnd = 9.4f;
        Vector3 feet; float swing; float rag;
        if (t < 68.9f) { feet = new Vector3(0, top, -0.95f); swing = 0; rag = 0; }
        else if (t < breaks[breaks.Count - 1])
        {
            // s becomes the index of the gap containing t. For t just past breaks[2], the loop
            // advances past breaks[1] and breaks[2] and stops at s = 2. He then hops from
            // StepPoint(3, 2.8) to StepPoint(5, 4.4). Since w holds six points, w[s + 1] stays in
            // range only while breaks has at most six entries.
            int s = 0;
            while (s < breaks.Count - 2 && t > breaks[s + 1]) s++;
            Vector3[] w = { new(0, top, -0.95f), StepPoint(1, 1.2f), StepPoint(3, 2.8f), StepPoint(5, 4.4f), StepPoint(7, 6.0f), new(0, 0, cotEnd) };
            feet = Hop(w[s], w[s + 1], Seg(t, breaks[s], breaks[s + 1]), s == 0 ? 1.1f : 0.5f);
            // 1530 degrees is four full turns plus 90, and the hop back up removes 720 to leave
            // 810. Both totals end a quarter turn past whole turns, so the body ends on its side.
            swing = 1530f * EaseOut(Seg(t, 68.9f, breaks[breaks.Count - 1])); rag = 1;
        }
        else if (t < 74.1f) { feet = new Vector3(0, 0, cotEnd); swing = 1530; rag = 0; }
        else if (t < 74.95f) { feet = Hop(new Vector3(0, 0, cotEnd), new Vector3(0, top, -1.9f), Seg(t, 74.1f, 74.95f), 3.4f); swing = 1530 - 720 * Seg(t, 74.1f, 74.95f); rag = 1; }
        else { feet = new Vector3(0, top, -1.9f); swing = 810; rag = 0; }
        // slump adds a brief extra drop after each landing: the last step hit and the return at
        // 74.95.
        float slump = 0.07f * (Decay(t, breaks[breaks.Count - 1], 0.09f) + Decay(t, 74.95f, 0.09f));

        var rags = Cast(_rags, Steps(feet), 0f);
        if (rags != null)
        {
            if (t < 68.9f) rags.Pose(Idle(t, new Vector3(26, 0, 0), 1f));
            else
            {
                // The body height follows the tumble angle. At swing 0, c = 1 and h = 0.9, so
                // there is no offset. At 1530 or 810, c = 0 and h = 0.2, so the body sits 0.7
                // below feet, plus any slump.
                float c = Mathf.Abs(Mathf.Cos(swing * Mathf.Deg2Rad));
                float h = Mathf.Lerp(0.2f, 0.9f, c) + slump;
                rags.Place(Steps(feet + Vector3.up * (h - 0.9f)), 0f);
                rags.Lean(Vector3.zero, new Vector3(swing, 0, rag * 8 * Mathf.Sin(t * 7)), 0.9f);
                if (rag > 0) rags.Pose(Flail(t, 1));
                else rags.Pose(Bp(Lp(-150, 25, 10), Lp(-20, 50, 30), Lp(-5, 12, 20), Lp(8, 16, 5), new Vector3(0, 50, 0)));
            }
        }

        // Camera: a low angle held several stairs in.
        Vector3 shoe = Steps(feet + Vector3.up * 0.6f);
        Vector3 lamp = Steps(new Vector3(-1.75f, 1.45f, 13.4f));
        Vector3 target = Vector3.Lerp(Steps(new Vector3(0, MapBannerScale, MapBannerScale)), shoe, 0.45f);
        // The shake amplitude is the sum of three decays, for the fall start, the last step hit
        // and the return to the top. Each impact jolts the camera independently.
        Shoot(lamp + Shake(t, 0.18f * Decay(t, breaks[breaks.Count - 1], 0.20f) + 0.20f * Decay(t, 74.95f, 0.20f) + 0.08f * Decay(t, 68.9f, 0.15f), 25f), target, 46);
        Light(new Vector3(52, 35, 0), new Color(0.9f, 0.92f, 1f), 0.85f, new Color(0.55f, 0.57f, 0.62f), new Color(0.6f, 0.62f, 0.66f), 0.006f);
        look.Wash = new Color(0.52f, 0.54f, 0.6f); look.WashAmount = 0.3f;
        look.Vignette = 0.38f;
    }

    /// <summary>
    /// Both GettingUpShot and ResolveShot place the boy here, so he stays on the same spot across
    /// the cut between them.
    /// </summary>
    Vector3 RiseSpot => new(0.5f, 0, 9.2f);

    void GettingUpShot(float t, ref IntroLook look)
    {
        PropSet(_p.Alley);
        look.Shot = 10;
        Vector3 at = Alley(RiseSpot);
        var boy = Cast(_rags, at, 180f);

        float cocoon = Smooth(Seg(t, 78.8f, 80f)), pry = Smooth(Seg(t, 80f, 81.6f));
        float stand = Smooth(Seg(t, 81.6f, 83.2f)), heave = Smooth(Seg(t, 83.2f, 85.0f));
        // The body pitch is chained through three blends. It goes from 90 to 62 as pry completes,
        // to 18 as stand completes, and to 4 as heave completes. With pry and stand full and heave
        // at zero, the pitch is 18.
        float kneel = Mathf.Lerp(Mathf.Lerp(Mathf.Lerp(90, 62, pry), 18, stand), 4, heave);
        // drop lowers the body by up to 0.42 while standing. It returns to 0 as heave completes.
        float drop = Mathf.Lerp(0f, -0.42f, stand) * (1 - heave);

        // The shiver is a 0.6 degree sine that is only present after the pry starts and before the
        // heave finishes.
        float shiver = Mathf.Sin(t * 41f) * 0.6f * (pry * (1 - heave));
        float breathe = 0.01f * Mathf.Sin(t * 2.2f) * (1 - pry);
        if (boy != null)
        {
            boy.Lean(new Vector3(0, 0.1f * (1 - pry) + drop + breathe, 0), new Vector3(kneel + shiver, 0, 0), 0f);
            // Arms: crossed-protective at the top, pushing at both knees on the way down, braced for the heave up the terrace.
            LimbPose arm = LimbPose.Lerp(Lp(-10, 12, 10), Lp(-kneel + 8, 18, Mathf.Lerp(70, 15, pry)), cocoon);
            arm = LimbPose.Lerp(arm, Lp(-35f, 15f, 55f), stand);
            arm = LimbPose.Lerp(arm, Lp(0f, 8f, 15f), heave);
            LimbPose push = LimbPose.Lerp(Lp(0f, 6f, 0f), Lp(-80, 6, 90), stand * (1 - heave));
            LimbPose push2 = LimbPose.Lerp(Lp(0f, 6f, 0f), Lp(0f, 6f, 85f), stand * (1 - heave));
            // The head pitch goes from -40 to -20 with pry, then toward 38 with the larger of
            // stand and heave. Between 85.0 and 85.8 it drops by 26.
            Vector3 head = new(Mathf.Lerp(Mathf.Lerp(-40f, -20f, pry), 38, Mathf.Max(stand, heave)) - 26f * Smooth(Seg(t, 85.0f, 85.8f)), 0, 0);
            boy.Pose(Bp(arm, arm, push, push2, head));
        }

        Vector3 eyes = HeadPoint(boy, Vector3.zero);
        Vector3 lamp = Glide(t, new[]
        {
            new Key(77.0f, at + new Vector3(0.45f, 0.30f, -4.6f)),
            new Key(81.0f, at + new Vector3(0.32f, 0.4f, -4.0f)),
            new Key(86f, at + new Vector3(0.55f, 1.10f, -3.4f))
        });
        Vector3 target = Vector3.Lerp(at + new Vector3(0, .35f, -1.8f), eyes + Vector3.down * .2f, Smooth(Seg(t, 80.0f, 84.6f)));
        Shoot(lamp, target, 42);
        Fill(at + new Vector3(0.4f, 1.3f, -2.6f), new Color(0.75f, 0.82f, 1f), 1.1f, 5f);
        Light(new Vector3(40, 150, 0), new Color(0.6f, 0.7f, 1.0f), 0.55f, new Color(0.20f, 0.24f, 0.34f), new Color(0.07f, 0.09f, 0.13f), 0.03f, fog: new Color(0.09f, 0.11f, 0.16f));
        look.Multiply = new Color(0.62f, 0.72f, 0.95f); look.MultiplyAmount = 0.55f;
        look.Rain = 0.85f; look.RainSpeed = 0.35f;
        look.Vignette = 0.6f;
        // Fade goes from 1 to 0 between 77.0 and 78.2, bringing the shot in from black.
        look.Fade = 1f - Smooth(Seg(t, 77.0f, 78.2f));
    }

    void ResolveShot(float t, ref IntroLook look)
    {
        PropSet(_p.Alley);
        look.Shot = 11;
        Vector3 at = Alley(RiseSpot);
        var boy = Cast(_rags, at, 180f);

        // lift is measured from 87.85 and drives both arms together, since the same arm pose is
        // used for each. The tremble added to its pitch dies out as calm rises.
        float lift = Spring(t - 87.85f, 12f, 6f);
        float calm = Smooth(Seg(t, 92.4f, 93.4f));
        float tremble = Mathf.Sin(t * 47f) * (1 - calm);
        LimbPose arm = LimbPose.Lerp(Lp(-8, 14, 70), Lp(-150, 62, 25), lift);
        arm.Pitch += 4 * tremble * lift;
        Vector3 head = Vector3.Lerp(new Vector3(28, 0, 0), new Vector3(-26, 0, 0), lift);
        BodyPose pose = Bp(arm, arm, Lp(0, 12, 0), Lp(0, 12, 0), head);
        if (calm > 0) pose = BodyPose.Lerp(pose, Proud(new Vector3(-12, 0, 0)), calm);
        boy?.Lean(Vector3.zero, new Vector3(-4 * lift + 0.8f * tremble, 0, 0.6f * tremble), 0.9f);
        boy?.Pose(pose);

        // The camera orbits the boy at radius 2.5, sweeping from -22 to 16 degrees between 86 and
        // 94. It rises 0.1 over the same span.
        float orbit = Mathf.Lerp(-22f, 16f, Smooth(Seg(t, 86f, 94f))) * Mathf.Deg2Rad;
        Vector3 lamp = at + new Vector3(Mathf.Sin(orbit) * 2.5f, 0.32f + 0.1f * Seg(t, 86f, 94f), -Mathf.Cos(orbit) * 2.5f);
        Vector3 target = at + new Vector3(0, 1.75f, 0);
        Shoot(lamp, target, 48);
        Fill(at + new Vector3(0.6f, 1.2f, -1.8f), new Color(0.75f, 0.82f, 1f), 1.3f, 5f);

        // Two lightning strikes are modeled as decays from 88.1 and from 90.7, with the second at
        // 70% strength. The larger one wins. A fast sine then flickers the result between 75% and
        // 100%.
        float bolt = Mathf.Max(Decay(t, 88.1f, 0.12f), Decay(t, 90.7f, 0.1f) * 0.7f);
        bolt *= 0.75f + 0.25f * Mathf.Sin(t * 90f);
        float clear = Smooth(Seg(t, 92f, 94f));
        Color ground = Color.Lerp(Color.Lerp(new Color(0.08f, 0.1f, 0.14f), new Color(0.75f, 0.8f, 0.95f), bolt * 0.7f), new Color(0.4f, 0.38f, 0.42f), clear * 0.5f);
        // Sun intensity goes from 0.8 up to 3.0 at full bolt. The ground colour brightens with the
        // bolt and blends halfway toward a grey as clear rises.
        Light(new Vector3(24, 165, 0), new Color(0.8f, 0.87f, 1f), 0.8f + 2.2f * bolt, new Color(0.3f, 0.34f, 0.46f) + new Color(0.3f, 0.32f, 0.4f) * bolt, ground, 0.02f, fog: new Color(0.09f, 0.11f, 0.16f));
        look.Multiply = new Color(0.62f, 0.72f, 0.95f); look.MultiplyAmount = 0.45f * (1 - clear * 0.5f);
        look.Rain = 0.95f * (1 - clear * 0.6f); look.RainSpeed = 1f;
        look.Vignette = 0.5f;
        // The last window ramps Flash to full between 93.65 and 94. The shot therefore ends on a
        // flash whatever the bolt is doing.
        look.Flash = Mathf.Max(bolt * 0.55f, EaseIn(Seg(t, 93.65f, 94f)));
    }
}
