/*
 * Each method builds one shot of the intro from the time t: it picks the set, poses actors, places
 * the camera through Shoot, sets the light through Light, and writes post effects into the
 * IntroLook passed by ref. Shots are numbered 1 to 6 in look.Shot, and their Seg windows run in
 * sequence: space to about 11, map dive to 17.5, road to 27, dream to 37.4, burn to 40.8, then the
 * laugh. Several shots ramp a flash up at their end, and the next shot clears it at its start.
 * CoinAt keeps the chosen slot in _coinSlot, where NaN means not chosen yet. LaughShot fills
 * _flameBase on its first call.
 */
using TabsBannerlord.SiegePresentation;
using UnityEngine;

namespace TabsBannerlord.Intro;

public sealed partial class IntroStage : System.IDisposable
{
    // Space — the camera swings from a fixed pivot down onto the continent of a slowly breathing planet
    private void SpaceShot(float t, ref IntroLook look)
    {
        Sets(_space);
        look.Shot = 1;
        Vector3 pPos = PlanetAt(t);
        _planet.localPosition = pPos;
        _planet.localRotation = PlanetTurn(t);
        // breath stays within ±0.075, since 0.05 is scaled by a factor between 0.5 and 1.5. The
        // axes get unequal shares: at breath 0.05 the scale is (1.05, 0.96, 1.025), so the planet
        // widens as it flattens.
        float breath = 0.05f * Mathf.Sin(t * 5.2f) * (1f + 0.5f * Mathf.Sin(t * 0.7f));
        _planet.localScale = new Vector3(1f + breath, 1f - breath * 0.8f, 1f + breath * 0.5f);

        // Turns from the pivot toward the continent and closes in on it
        Vector3 pivot = new Vector3(0f, 8f, -125f);
        // P eases from 0 to 1 over 7.2–10.9 and drives the distance, the drift fade, the aim drop
        // and the field of view together. Target ignores its argument and uses the planet's turn
        // at 10.9, so the end direction stays fixed while the planet keeps spinning.
        float P(float t) => EaseIn(Seg(t, 7.2f, 10.9f));
        Vector3 Target(float t) => (PlanetTurn(10.9f) * Continent).normalized;
        // The direction finishes turning at 10.4, before the distance finishes closing at 10.9.
        Vector3 dir = Vector3.Slerp((pivot - pPos).normalized, Target(t), Smooth(Seg(t, 6.8f, 10.4f)));
        float dist = Mathf.Lerp((pivot - pPos).magnitude, 46.5f, P(t));
        // The drift of up to 3 units sideways and 2 up fades out as P reaches 1, so the final
        // framing is steady.
        Vector3 cam = pPos + dir * dist
            + new Vector3(Mathf.Sin(t * 0.4f) * 3f, Mathf.Sin(t * 0.3f) * 2f, 0f) * (1f - P(t));
        // The aim starts 3 units above the planet centre and drops to it, while the field of view
        // widens from 36 to 52.
        Shoot(Space(cam), Space(pPos + Vector3.up * 3f * (1f - P(t))), 36f + P(t) * 16f);
        _stars.localPosition = cam; // The star field follows the camera so it reads as infinitely far
        Light(new Vector3(18, 55, 0), new Color(1f, 0.97f, 0.92f), 1.45f, new Color(0.2f, 0.21f, 0.3f), new Color(0.005f, 0.007f, 0.022f));
        // Fades in from black over the first 1.5 s. The flash that ramps up over 10.3–11 is the
        // white that MapDive starts from and clears by 11.9.
        look.Fade = 1f - Smooth(Seg(t, 0f, 1.5f));
        look.Flash = EaseIn(Seg(t, 10.3f, 11f));
        look.Vignette = 0.35f;
    }

    // Map — the camera dives from high above the island onto the start point
    private void MapDive(float t, ref IntroLook look)
    {
        Sets(_mapSet);
        look.Shot = 2;
        Vector2 size = MapSize;
        Vector3 island = MapPoint(size * 0.5f, 0f);
        Vector3 cap = MapPoint(Options.StartPoint, 0f);
        // After 16.2, when the camera is low over the start point, the nearby banners are hidden.
        ShowMapBanners(t, t > 16.2f);
        // from sits 55% of the way from the map centre toward the start point.
        Vector3 from = Vector3.Lerp(island, cap, 0.55f);
        // The first phase's offset ends at (-16, 66, -108), which is the second phase's starting
        // offset, so the eye path has no jump at 15.4.
        Vector3 Eye(float t) => t < 15.4f
            ? from + new Vector3(Mathf.Lerp(-46f, -16f, Smooth(Seg(t, 11f, 15.4f))), Mathf.Lerp(150f, 66f, Smooth(Seg(t, 11f, 15.4f))), Mathf.Lerp(-190f, -108f, Smooth(Seg(t, 11f, 15.4f))))
            : Vector3.Lerp(from + new Vector3(-16f, 66f, -108f), cap + new Vector3(-0.6f, 4.5f, -6.5f), EaseIn(Seg(t, 15.4f, 17.5f)));
        // The aim is also continuous at 15.4. Sqrt(EaseIn) brings the aim onto the start point
        // sooner than the eye arrives there.
        Vector3 Aim(float t) => t < 15.4f
            ? Vector3.Lerp(from, Vector3.Lerp(from, cap, 0.5f), Smooth(Seg(t, 11f, 15.4f)))
            : Vector3.Lerp(Vector3.Lerp(from, cap, 0.5f), cap + Vector3.up * 0.6f, Mathf.Sqrt(EaseIn(Seg(t, 15.4f, 17.5f))));
        // The field of view widens from 48 to 62 during the final plunge.
        Shoot(OnMap(Eye(t)), OnMap(Aim(t)),
            Mathf.Lerp(48f, 62f, EaseIn(Seg(t, 16.2f, 17.5f))));
        Light(new Vector3(50, 30, 0), new Color(1f, 0.97f, 0.9f), 1.2f, new Color(0.6f, 0.62f, 0.66f), new Color(0.65f, 0.83f, 0.84f), 0.0011f);
        // The shot opens on the previous flash, which clears over 11–11.9. It then flashes again
        // over 17.1–17.5, and RoadShot clears that flash over 17.5–18.
        look.Flash = Mathf.Max(1f - Smooth(Seg(t, 11f, 11.9f)), EaseIn(Seg(t, 17.1f, 17.5f)));
        look.Vignette = 0.25f;
    }

    // Sways the map banners; with clearStart, hides those close to the start point
    private void ShowMapBanners(float t, bool clearStart = false)
    {
        Vector3 cap = MapPoint(Options.StartPoint, 0f);
        for (int i = 0; i < _mapBanners.Count; i++)
        {
            // Each banner's sway is offset by 1.3 rad per index, so they don't swing in step.
            _mapBanners[i].localRotation = Quaternion.Euler(0, 0, 3f * Mathf.Sin(t * 1.9f + i * 1.3f));
            // 144 is 12 squared, so with clearStart a banner is shown only if it lies more than 12
            // units from the start point.
            On(_mapBanners[i], !clearStart || (_mapBanners[i].localPosition - cap).sqrMagnitude > 144f);
        }
    }

    private void RoadShot(float t, ref IntroLook look)
    {
        Sets(_townSet);
        look.Shot = 3;
        const float stand = 20.4f;

        Vector3 here = RoadSpot;
        // rise feeds LerpUnclamped, so any Spring value outside 0..1 carries eyeY past 122 or 180
        // instead of being cut off there.
        float rise = Spring(t - stand, 13f, 7f);
        float eyeY = Mathf.LerpUnclamped(122f, 180f, rise);
        IntroActor man = Cast(_hero, here, eyeY);
        Vector3 lean = Vector3.Lerp(new Vector3(-12f, -10f, 0f), new Vector3(-4f, 0f, 10f), Smooth(Seg(t, 20.5f, 20.9f)));
        BodyPose pose = Idle(t, lean);
        // jab rises over 21.4–21.75 and falls over 25.6–26.1. row oscillates MenuRamEvery times
        // per second from 21.4, and it swings the arm, head and body while jab is up.
        float jab = Smooth(Seg(t, 21.4f, 21.75f)) * (1f - Smooth(Seg(t, 25.6f, 26.1f)));
        float row = Mathf.Sin((t - 21.4f) * Mathf.PI * 2f * MenuRamEvery);
        pose.ArmR = LimbPose.Lerp(pose.ArmR, Lp(-12f, 150f + 20f * row, 30f + 10f * row), jab);
        pose.Head = Vector3.Lerp(lean, new Vector3(-6f, 0f, 10f + 4f * row), jab);
        // After the jab, the rally turns the head and lifts the right arm 60% of the way toward
        // its pose.
        float rally = Smooth(Seg(t, 26.1f, 26.5f));
        pose.Head = Vector3.Lerp(pose.Head, new Vector3(8f, 22f, -6f), rally);
        pose.ArmR = LimbPose.Lerp(pose.ArmR, Lp(-30, 40, 120, -30), rally * 0.6f);
        // The pose is computed even when Cast returns null; only these two calls are skipped.
        man?.Lean(Vector3.zero, new Vector3(0f, 0f, -3f * row * jab), 0.9f);
        man?.Pose(pose);

        // The camera drops from high and behind at 17.5 to close at 19.4, then pushes in slowly
        // until 27, while the field of view narrows from 56 to 38.
        Vector3 lordsCall = Glide(t, new[] { new Key(17.5f, here + new Vector3(-7f, 26f, -42f)), new Key(19.4f, here + new Vector3(0.9f, 2.1f, -6.6f)), new Key(27f, here + new Vector3(0.45f, 1.55f, -3.6f)) });
        Vector3 menSights = Glide(t, new[] { new Key(17.5f, here + new Vector3(0f, 3f, 0f)), new Key(19.4f, here + new Vector3(0f, 1.3f, 0f)), new Key(27f, here + new Vector3(0f, 1.4f, 0f)) });
        Shoot(lordsCall + Shake(t, 0.012f, 1.3f), menSights, Mathf.Lerp(56f, 38f, Smooth(Seg(t, 17.5f, 19.6f))));
        Light(new Vector3(38, 22, 0), new Color(1f, 0.96f, 0.88f), 1.15f, new Color(0.55f, 0.6f, 0.68f), new Color(0.62f, 0.78f, 0.92f), 0.0035f);
        look.Flash = 1f - Smooth(Seg(t, 17.5f, 18f));
        look.Vignette = 0.25f;
    }

    // Dream — hilltop broken banners, the King at centre, crowned by a golden light
    private void DreamShot(float t, ref IntroLook look)
    {
        PropSet(_p.Hill);
        look.Shot = 4;
        float yHill = _p.HillTop;
        Vector3 hill = Dream(new Vector3(0f, yHill + 0.28f, -0.6f));
        IntroActor king = Cast(_hero, hill, 180f);
        Vector3 proud = new Vector3(-10f + 3f * Mathf.Sin(t * 2.4f), 4f * Mathf.Sin(t * 0.8f), 0f);
        BodyPose pose = Proud(proud);
        // Right arm rises at 31.6 and drops at 33.25–33.5; left arm rises at 33.5 and drops at
        // 35.35–35.6; both rise together from 35.6.
        float barony = Spring(t - 31.6f, 12f, 6f) * (1f - Smooth(Seg(t, 33.25f, 33.5f)));
        float kingdom = Spring(t - 33.5f, 12f, 6f) * (1f - Smooth(Seg(t, 35.35f, 35.6f)));
        float together = Spring(t - 35.6f, 13f, 6f);
        LimbPose raise = Lp(-168f, 14f, 18f);
        // The clamp keeps the blend at or below 1 where a single arm's raise and together overlap.
        pose.ArmR = LimbPose.Lerp(pose.ArmR, raise, Mathf.Clamp01(barony + together));
        pose.ArmL = LimbPose.Lerp(pose.ArmL, raise, Mathf.Clamp01(kingdom + together));
        // The two arms tremble at different rates, 26 and 24, so they don't shake in unison.
        pose.ArmR.Pitch += 6f * Mathf.Sin(t * 26f) * Mathf.Clamp01(barony + together);
        pose.ArmL.Pitch += 6f * Mathf.Sin(t * 24f) * Mathf.Clamp01(kingdom + together);
        pose.Head = Vector3.Lerp(proud, new Vector3(-24f, 0f, 0f), together);
        king?.Lean(Vector3.zero, new Vector3(-6f * together + 1.5f * Mathf.Sin(t * 30f) * together, 0f, 0f), 0.9f);
        king?.Pose(pose);
        // crowned grows over 27–37 and gets a spring kick at 35.6, so it can exceed 1 and push the
        // crown's offset and tilt further.
        float crowned = Smooth(Seg(t, 27f, 37f)) + 0.15f * Spring(t - 35.6f, 14f, 5f);
        OnHead(_p.Crown, king, pose.Head, new Vector3(0.06f + 0.05f * crowned, -0.03f - 0.035f * crowned, 0), new Vector3(0, 0, -10f - 14f * crowned), 0.04f);
        for (int i = 0; i < _fallen.Count; i++)
        {
            // The fallen figures spread over 150°–212°, and odd ones are nudged 0.1 rad. Max(1,
            // n-1) avoids dividing by zero for a single figure. With 5 figures, i=2 lands at
            // 150+31=181°.
            float fs = (150f + i * 62f / Mathf.Max(1, _fallen.Count - 1)) * Mathf.Deg2Rad + (i % 2) * 0.1f;
            float fe = i % 2 == 0 ? 6.2f : 4f;
            // Even figures stand on the outer ring, radius 6.2, at height 1.6·2.8/3.5=1.28. Odd
            // figures stand on the inner ring, radius 4, higher up at 1.6+1.8·1.5/3.3≈2.42.
            float fy = fe > 5.5f ? 1.6f * (9f - fe) / 3.5f : 1.6f + 1.8f * (5.5f - fe) / 3.3f;
            Vector3 fPos = Dream(new Vector3(Mathf.Sin(fs) * fe, fy, Mathf.Cos(fs) * fe));
            // 57.29578 converts radians to degrees. Each figure faces its angle plus 180, with a
            // fixed jitter of −25 to 24 degrees.
            IntroActor f = Cast(_fallen[i], fPos, fs * 57.29578f + 180f + ((i * 37) % 50 - 25));
            float held = fe > 5.5f ? 24.6f : 28.6f;
            // held gives a pitch of 65.4° on the outer ring and 61.4° on the inner ring.
            f.Lean(new Vector3(0, 0.16f, 0), new Vector3(90f - held, 0, (i * 53) % 40 - 20), 0f);
            f.Pose(Bp(Lp(-150f, 30, 10), Lp(-120 + i * 9, 60, 30), Lp(-10, 15, 25), Lp(5, 22, 10), new Vector3(0, 40 - i * 15, 0)));
        }
        for (int i = 0; i < _p.Banners.Count; i++)
        {
            // Banners fan over −92° to 92° on a radius of 11.5 around DreamAt.
            float theta = Mathf.Lerp(-92f, 92f, (float)i / Mathf.Max(1, _p.Banners.Count - 1)) * Mathf.Deg2Rad;
            Vector3 at = DreamAt + new Vector3(Mathf.Sin(theta) * 11.5f, 0f, Mathf.Cos(theta) * 11.5f);
            Vector3 outward = (DreamAt - at); outward.y = 0f; outward.Normalize();
            Quaternion upright = Quaternion.LookRotation(new Vector3(-at.x * 0.3f, 0f, -18f - at.z).normalized);
            // Each banner tips up to 26° on a spring that starts 0.18 s after the previous one,
            // plus a 3° sway. The tilt axis lies horizontal and at right angles to the outward
            // direction.
            float fall = 26f * Spring(t - (29.2f + 0.18f * i), 9f, 4f) + 3f * Mathf.Sin(t * 3f + i);
            _p.Banners[i].localPosition = at;
            _p.Banners[i].localRotation = Quaternion.AngleAxis(fall, Vector3.Cross(Vector3.up, outward)) * upright;
        }
        // The camera pushes in from 27 to 37.4 as its target rises toward the king's head.
        Vector3 lordsView = Glide(t, new[] { new Key(27f, Dream(new Vector3(5.5f, 2.2f, -17f))), new Key(30.2f, Dream(new Vector3(2.2f, 3.2f, -11.5f))), new Key(35.4f, Dream(new Vector3(0.8f, 4f, -6.4f))), new Key(37.4f, Dream(new Vector3(0.4f, 4.6f, -4.2f))) });
        Vector3 theMan = Glide(t, new[] { new Key(27f, Dream(new Vector3(0, 3.4f, 0))), new Key(30.2f, Dream(new Vector3(0, 4.2f, 0))), new Key(35.4f, hill + Vector3.up * 1.6f), new Key(37.4f, hill + Vector3.up * 1.75f) });
        Shoot(lordsView + Shake(t, 0.02f, 0.9f), theMan, 40);
        Light(new Vector3(30, 22, 0), new Color(1f, 0.86f, 0.58f), 1.3f, new Color(0.66f, 0.52f, 0.36f), new Color(1f, 0.76f, 0.42f), 0.0045f, new Color(1f, 0.8f, 0.5f));
        look.Multiply = new Color(1f, 0.9f, 0.62f); look.MultiplyAmount = 0.35f;
        look.Bloom = new Color(1f, 0.82f, 0.45f); look.BloomAmount = 0.25f;
        look.Vignette = 0.45f;
        look.FlashColor = new Color(1f, 0.85f, 0.45f); look.Flash = 1f - Smooth(Seg(t, 27f, 27.7f));
    }

    private Vector3 BrokeSpot => _p.DrainAt + new Vector3(0.42f, 0f, 3.3f);

    /// <summary>
    /// Returns the coin's position and rotation at time t. Before 47.55 the coin sits in the hand.
    /// It then drops, makes two hops, wobbles until settled, rolls toward the drain and falls.
    /// </summary>
    private Vector3 CoinAt(float t, Vector3 hand, out Quaternion turn)
    {
        Quaternion Pose(float tilt, float roll) => Quaternion.AngleAxis(tilt, Vector3.forward) * Quaternion.AngleAxis(-roll, Vector3.right);
        float r = _p.CoinRadius;
        Vector3 spot = BrokeSpot;
        // The drain slot nearest the hand is picked once and then kept
        float slot0() { var best = (float)0; var bestDist = float.MaxValue; for (int i = 0; i < _p.DrainSlotXs.Length; i++) if (Mathf.Abs(_p.DrainSlotXs[i] - hand.x) < bestDist) { bestDist = Mathf.Abs(_p.DrainSlotXs[i] - hand.x); best = _p.DrainSlotXs[i]; } return best; }
        // Once _coinSlot is set, later calls reuse it even if the hand moves. With no slots, the
        // coin uses the drain's own x.
        if (float.IsNaN(_coinSlot)) _coinSlot = _p.DrainSlotXs.Length == 0 ? _p.DrainAt.x : slot0();
        float x = _coinSlot;
        Vector3 top = new Vector3(x, r, spot.z - 0.55f), far = new Vector3(x, r, spot.z - 0.85f),
                landing = new Vector3(x, r, spot.z - 1.05f), resting = new Vector3(x, r, spot.z - 1.15f), outer = new Vector3(x, r, _p.DrainAt.z + 0.2f);
        const float settled = 48.6f;
        if (t < 47.55f) { turn = Quaternion.Euler(0, 0, 90); return hand; }
        // A tilted coin rests on its rim, so its height counts its thickness too
        float half = _p.CoinThickness / 2f;
        // Rest is the centre height of a coin standing on its rim: r at tilt 0, and half the
        // thickness at tilt 90, when the coin lies flat.
        float Rest(float tilt) => r * Mathf.Abs(Mathf.Cos(tilt * Mathf.Deg2Rad)) + half * Mathf.Abs(Mathf.Sin(tilt * Mathf.Deg2Rad));
        if (t < 47.95f)
        {
            // Leaves the hand spinning and drops toward the floor
            float u = Seg(t, 47.55f, 47.95f), tilt = Mathf.Lerp(22f, 450f, 1f - u);
            turn = Pose(tilt, 0);
            Vector3 p = Vector3.Lerp(hand, top, u); p.y = Mathf.Lerp(hand.y, Rest(22f), u * u);
            return p;
        }
        // Two damped hops toward the resting spot, then a wobble that dies out
        const float dropped = 48.25f, swapped = 48.47f;
        if (t < dropped)
        {
            float u = Seg(t, 47.95f, dropped); float tilt = Mathf.Lerp(22f, -14f, u);
            // Hop's arc height is moved onto Rest, so the coin hops above its rim height rather
            // than above r.
            Vector3 p = Hop(top, far, u, 0.09f); p.y = Rest(tilt) + (p.y - r);
            turn = Pose(tilt, u * 90f); return p;
        }
        if (t < swapped)
        {
            float u = Seg(t, dropped, swapped); float tilt = Mathf.Lerp(-14f, 6f, u);
            Vector3 p = Hop(far, landing, u, 0.035f); p.y = Rest(tilt) + (p.y - r);
            turn = Pose(tilt, 90f + u * 50f); return p;
        }
        if (t < settled)
        {
            // The wobble decays from 6° to 0 while swinging with cos(9u).
            float u = Seg(t, swapped, settled); float tilt = 6f * (1f - u) * Mathf.Cos(u * 9f);
            Vector3 p = Vector3.Lerp(landing, resting, u); p.y = Rest(tilt);
            turn = Pose(tilt, 140f + u * 60f); return p;
        }
        // Then it rolls toward the drain and, past its edge, falls
        float glide = resting.z - outer.z, slide;
        // u(1.35−0.35u) reaches 1 at u=1, starts at slope 1.35 and ends at 0.65, so the roll
        // slows; at u=0.5 the coin has covered 0.5875 of the glide. After 52.35 it creeps on at
        // 0.12 per second.
        if (t < 52.35f) { float u = Seg(t, settled, 52.35f); slide = glide * (u * (1.35f - 0.35f * u)); }
        else slide = glide + (t - 52.35f) * 0.12f;
        // The 7° rocking fades in over settled to 48.95 and out over 52.05–52.35. It also shrinks
        // as slide grows, down to 40% at the full glide.
        float settle = 7f * Mathf.Sin((t - settled) * 6.1f) * Mathf.Clamp01(1f - slide / glide * 0.6f)
            * Seg(t, settled, 48.949997f) * (1f - Seg(t, 52.05f, 52.35f));
        // Arc length over radius, in degrees, makes the coin roll without slipping.
        float angle = slide / r * 57.29578f;
        Vector3 pos = new Vector3(x, Rest(settle), resting.z - slide);
        // The fall uses gravity scaled by 2.2: after 0.1 s the coin has dropped 0.1078.
        if (t >= 52.35f) { float fall = t - 52.35f; pos.y = r - 4.9f * fall * fall * 2.2f; settle = 0f; }
        turn = Pose(settle, 200f + angle);
        return pos;
    }

    // Burn — the map seen from a slow swing, lit by firelight
    private void BurnShot(float t, ref IntroLook look)
    {
        Sets(_mapSet);
        look.Shot = 5;
        ShowMapBanners(t);
        Vector2 size = MapSize;
        // Here island is the start point and cap is the map centre; the aim sits 35% of the way
        // from the start toward the centre.
        Vector3 island = MapPoint(Options.StartPoint, 0f), cap = MapPoint(size * 0.5f, 0f);
        // A slow swing around a point between the start and the map centre
        float k = Seg(t, 37.4f, 40.8f);
        Vector3 aim = Vector3.Lerp(island, cap, 0.35f);
        float yaw = Mathf.Lerp(-35f, -15f, k) * Mathf.Deg2Rad, dist = Mathf.Lerp(150f, 128f, k);
        // The camera circles the aim as yaw goes from −35° to −15°, closing from 150 to 128 units
        // out and sinking from a height of 105 to 92.
        Vector3 eye = aim + new Vector3(Mathf.Sin(yaw) * dist, Mathf.Lerp(105f, 92f, k), -Mathf.Cos(yaw) * dist);
        Shoot(OnMap(eye), OnMap(aim), 50f);
        // The flame material flickers
        Material firelight = _propsGeometry.MaterialFor(SiegeMat.Flame);
        // The HasProperty check skips materials without an emission colour; the two sines give an
        // uneven flicker of about ±40%.
        if (firelight != null && firelight.HasProperty("_EmissionColor")) firelight.SetColor("_EmissionColor", new Color(1f, 0.5f, 0.16f) * (1f + 0.25f * Mathf.Sin(t * 23f) + 0.15f * Mathf.Sin(t * 37f)));
        Light(new Vector3(30, 200, 0), new Color(1f, 0.55f, 0.3f), 1.2f, new Color(0.5f, 0.25f, 0.16f), new Color(0.6f, 0.22f, 0.1f), 0.0016f, new Color(0.6f, 0.24f, 0.1f));
        look.Multiply = new Color(1f, 0.62f, 0.42f); look.MultiplyAmount = 0.35f;
        look.Bloom = new Color(1f, 0.5f, 0.2f); look.BloomAmount = 0.3f;
        look.Vignette = 0.5f;
        look.FlashColor = new Color(1f, 0.6f, 0.25f); look.Flash = 1f - Smooth(Seg(t, 37.4f, 37.850002f));
    }

    // Laugh — the hero in silhouette on the crag before the flames, the frame washing to grey
    private void LaughShot(float t, float clock, ref IntroLook look)
    {
        PropSet(_p.FireSet);
        look.Shot = 6;
        // The original flame scales are stored once, so the flicker scales from them and doesn't
        // build on itself from frame to frame.
        if (_flameBase.Count == 0) foreach (var f in _p.Flames) _flameBase.Add(f.localScale);
        // The fire dances: flames flicker in every axis, embers climb
        for (int i = 0; i < _p.Flames.Count; i++)
        {
            // fl stays within 1±0.26; the x and z scales shrink as y grows, so flames thin as they
            // stretch.
            float fl = 1f + 0.18f * Mathf.Sin(t * (7 + i % 5) + i) + 0.08f * Mathf.Sin(t * 17f + i * 2.3f);
            Vector3 b = _flameBase[i];
            _p.Flames[i].localScale = new Vector3(b.x * (1.05f - 0.1f * fl), b.y * fl, b.z * (1.05f - 0.1f * fl));
            _p.Flames[i].localRotation = Quaternion.Euler(4f * Mathf.Sin(t * 5f + i), i * 47f, 5f * Mathf.Sin(t * 4.3f + i * 1.7f));
        }
        for (int i = 0; i < _p.Embers.Count; i++)
        {
            float seed = Hash(i, 1), phase = Hash(i, 2), life = Hash(i, 3);
            // h loops from 0 to 1. Each ember climbs 14 units and drifts 3 units back, shrinking
            // to nothing at the top before it restarts at the bottom.
            float h = Mathf.Repeat(t * (0.25f + 0.15f * life) + seed, 1f);
            // spot is an angle in radians, within ±1.3.
            float spot = Mathf.Lerp(-1.3f, 1.3f, phase);
            float ring = 8f + 16f * life;
            _p.Embers[i].localPosition = new Vector3(Mathf.Sin(spot) * ring + Mathf.Sin(t + i) * 1.5f, h * 14f, Mathf.Cos(spot) * ring - h * 3f);
            _p.Embers[i].localScale = Vector3.one * (1f - h) * (1f + seed);
        }
        Material burn = _propsGeometry.MaterialFor(SiegeMat.Flame);
        if (burn != null && burn.HasProperty("_EmissionColor"))
            burn.SetColor("_EmissionColor", new Color(1f, 0.45f, 0.12f)
                * (1.05f + 0.25f * Mathf.Sin(t * 23f) + 0.15f * Mathf.Sin(t * 41f)));
        Vector3 burning = Fire(new Vector3(0, _p.CragTop, 0));
        IntroActor him = Cast(_hero, burning, 180f);
        // The chuckle shakes his head and chest.
        float chuckle = Mathf.Sin(t * Mathf.PI * 2f * 4.2f);
        // evil blends from the proud pose into rubbing hands over 40.8–41.4.
        float evil = Smooth(Seg(t, 40.8f, 41.399998f));
        if (him != null)
        {
            him?.Silhouette(true, _black);
            him?.Lean(new Vector3(0, 0.02f * Mathf.Abs(chuckle), 0), new Vector3(-10f * evil + 2.5f * chuckle, 0, 2f * Mathf.Sin(t * 3f)), 0.9f);
            // Both hands raised and rubbing, blended in from the proud pose
            BodyPose rub = Bp(Lp(-150f + 10f * chuckle, 40, 30), Lp(-150f - 10f * chuckle, 40, 30), Lp(0, 10, 0), Lp(0, 10, 0),
                new Vector3(-36f + 9f * chuckle, 0, 0));
            him.Pose(BodyPose.Lerp(Proud(new Vector3(-10f, 0, 0)), rub, evil));
        }

        // The camera creeps in from behind the walls over 40.8–42.9.
        Vector3 oldWalls = Vector3.Lerp(Fire(new Vector3(0.7f, 0.55f, -7.2f)), Fire(new Vector3(0.45f, 0.75f, -5.6f)), Smooth(Seg(t, 40.8f, 42.9f)));
        Shoot(oldWalls, burning + Vector3.up * 1.25f, 46);
        Light(new Vector3(8, 180, 0), new Color(1f, 0.5f, 0.2f), 0.7f, new Color(0.3f, 0.1f, 0.06f), new Color(1f, 0.44f, 0.12f), 0.016f, new Color(0.95f, 0.4f, 0.12f));
        look.Multiply = new Color(1f, 0.7f, 0.5f); look.MultiplyAmount = 0.2f;
        look.Bloom = new Color(1f, 0.55f, 0.2f); look.BloomAmount = 0.35f;
        look.Vignette = 0.55f;
        // The wash uses clock, not t: it greys the frame to 75% over 42.9–43.4, with a small flash
        // pulse starting at 42.9.
        float wash = Smooth(Seg(clock, 42.9f, 43.4f));
        look.WashAmount = wash * 0.75f; look.Wash = new Color(0.42f, 0.42f, 0.44f);
        look.Flash = 0.25f * Decay(clock, 42.9f, 0.08f);
    }
}
