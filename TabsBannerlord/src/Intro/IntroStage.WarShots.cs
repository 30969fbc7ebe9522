/*
 * Stages the intro film's world shots and its siege sequence, driven each frame by a time value.
 * WorldShot covers a town shot until 98.6 and then a campaign-map shot. WarShot covers the siege:
 * it first runs AnimateEngines and AnimateSmoke for the siege pieces, then picks one of six camera
 * cuts by the clock. Each cut poses attackers and defenders through Soldier and Runner and fills
 * the camera eye, target, field of view and shake. WarShot then hands these to Shoot and writes
 * the shared IntroLook. The crenel posts and the crenel list are computed once and cached in
 * fields on first use.
 */
using TabsBannerlord.SiegePresentation;
using UnityEngine;

namespace TabsBannerlord.Intro
{
    /// <summary>
    /// The intro film stage: the world shots over the town and the campaign map, and the siege
    /// played out on its engines.
    /// </summary>
    public sealed partial class IntroStage : System.IDisposable
    {
        //The world shots: over the town the camera rises away from the hero at the spot, then over
        //the campaign map it pulls back from the start point toward the map's middle.
        private void WorldShot(float t, ref IntroLook look)
        {
            // The town shot holds until 94 + 4.6 = 98.6; every later time falls through to the map
            // shot, whose shot number is one higher.
            if (t < 94f + 4.6f)
            {
                Sets(_townSet);
                look.Shot = FireRings;
                //The hero stands at the spot; the camera glides up and away from it.
                var summit = WorldSpot;
                // Cast returns a nullable result, so no pose is applied when it gives back null.
                Cast(_rags, summit, 180f)?.Pose(Proud(new Vector3(-8f, 0f, 0f)));
                // The look point climbs through four keyframes from just above the hero to 95
                // units up and 70 beyond the spot in z. The eye below eases from behind the hero
                // out to 140 units past the town's radius, so the view opens out.
                var banner = Glide(t,
                    new Key(94.0f, summit + new Vector3(0.75f, 1.75f, 2.7f)),
                    new Key(95.6f, summit + new Vector3(1.8f, 5.5f, 7f)),
                    new Key(97.2f, summit + new Vector3(0f, 30f, 26f)),
                    new Key(98.6f, new Vector3(0f, 95f, summit.z + 70f)));
                // The eye and the field of view (44 to 56) run over the same 94 to 98.6 span as
                // the keyframes, so all three finish together.
                var eye = Vector3.Lerp(summit + new Vector3(0f, 1.6f, -6f), new Vector3(0f, 0f, -TownRadius - 140f), Smooth(Seg(t, 94f, 98.6f)));
                Shoot(banner, eye, Mathf.Lerp(44f, 56f, Seg(t, 94f, 98.6f)));
                Light(new Vector3(24, 18, 0), new Color(1f, 0.9f, 0.72f), 1.3f, new Color(0.6f, 0.6f, 0.62f),
                    new Color(0.95f, 0.8f, 0.6f), 0.0025f, new Color(0.95f, 0.82f, 0.65f));
                // The larger of two terms is used. One fades out over the first 0.6 s and the
                // other ramps in over the last 0.4 s before 98.6, so the flash brackets the shot
                // at both ends.
                look.Flash = Mathf.Max(1f - Smooth(Seg(t, 94f, 94.6f)), EaseIn(Seg(t, 94f + 4.2f, 94f + 4.6f)));
                look.Bloom = new Color(1f, 0.88f, 0.65f);
                look.BloomAmount = 0.22f;
                look.Vignette = 0.25f;
                return;
            }

            Sets(_mapSet);
            look.Shot = FireRings + 1;
            ShowMapBanners(t, true);

            // The camera aims at the map's middle from the configured start point.
            var size = MapSize;
            var target = MapPoint(size * 0.5f);
            var from = MapPoint(Options.StartPoint);
            var facing = target - from;
            facing.y = 0f;
            // When the start lies within 1 unit of the middle there is no usable direction, so +z
            // is used instead of normalizing a near-zero vector.
            if (facing.sqrMagnitude < 1f)
            {
                facing = Vector3.forward;
            }
            // The camera sits on the far side of the start from the middle and backs off from 14
            // to 70 units behind it as s rises.
            var cameraDir = -facing.normalized;
            var s = EaseOut3(Seg(t, 94f + 4.6f, 104.5f));
            var eye2 = Vector3.Lerp(from + cameraDir * 14f + Vector3.up * MenuRunEvery,
                from + cameraDir * 70f + Vector3.up * 62f, s);
            var look2 = Vector3.Lerp(from + facing.normalized * 10f,
                Vector3.Lerp(from, target, 0.85f), Smooth(Seg(t, 94f + 4.6f, 103.5f)));
            Shoot(OnMap(eye2), OnMap(look2), Mathf.Lerp(46f, 56f, s));
            Light(new Vector3(30, 25, 0), new Color(1f, 0.92f, 0.78f), 1.25f, new Color(0.62f, 0.62f, 0.64f),
                new Color(0.72f, 0.84f, 0.86f), 0.0012f, default(Color?));
            // Opens on the flash that ended the town shot and clears it over 0.6 s.
            look.Flash = 1f - Smooth(Seg(t, 94f + 4.6f, 94f + 4.6f + 0.6f));
            look.Bloom = new Color(1f, 0.88f, 0.65f);
            look.BloomAmount = 0.2f;
            look.Vignette = 0.25f;
        }

        // Hangs at rest until the release, then the arm swings over and settles back a little.
        private static float TrebuchetSwing(float t, float release)
        {
            // Before the release the arm stays at 0 degrees. After it, the arm eases up to 155
            // degrees in 0.55 s, and 15 degrees are then taken back over the next 0.55 s, so the
            // arm rests at 140 degrees once both spans are done.
            if (t >= release)
            {
                return EaseIn(Seg(t, release, release + 0.55f)) * 155f
                    - 15f * Smooth(Seg(t, release + 0.55f, release + 1.1f));
            }
            return 0f;
        }

        /// <summary>
        /// Returns attacker i, or null when i is past the end of the list, so callers can ask for
        /// more actors than exist.
        /// </summary>
        private IntroActor A(int i) => i < _attackers.Count ? _attackers[i] : null;
        /// <summary>
        /// Same as A for the defenders list.
        /// </summary>
        private IntroActor D(int i) => i < _defenders.Count ? _defenders[i] : null;

        //One soldier: placed, turned and drawn for the beat.
        private IntroActor Soldier(IntroActor a, Vector3 at, float yaw, BodyPose pose,
            Vector3 lean = default, float raise = 0f, float scale = 1f)
        {
            // A null actor is passed straight through, so chains of Soldier(A(n), ...) calls need
            // no checks of their own.
            if (a == null) return null;
            Cast(a, at, yaw, scale);
            a.Lean(Vector3.zero, lean, 0.9f);
            a.Pose(pose);
            Wield(a, raise);
            return a;
        }

        //A soldier running from one point to another between start and end; cheering or idle
        //otherwise.
        private IntroActor Runner(IntroActor a, float t, Vector3 from, Vector3 to, float start, float end,
            float seed, bool cheerAfter = true)
        {
            // Returns null for a missing actor, like Soldier.
            if (a == null) return null;
            var dir = to - from;
            dir.y = 0;
            // Atan2(x, z) makes a yaw of 0 face +z. A path with no horizontal length keeps yaw 0.
            var yaw = dir.sqrMagnitude > 0.0001f ? Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg : 0f;
            var u = Seg(t, start, end);
            var at = Vector3.Lerp(from, to, u);
            // The phase is the distance covered so far, so the stride cycle and the bob follow the
            // ground actually travelled.
            var phase = dir.magnitude * u;
            // Running is strict on both ends, so at exactly start or end the runner already uses
            // the standing pose.
            var running = t > start && t < end;
            //a slight bob with each step while running
            var bob = running ? 0.06f * Mathf.Abs(Mathf.Sin(phase * 2.2f + seed)) : 0f;
            // While running the soldier uses the run pose. After the end he cheers if cheerAfter
            // is set, and otherwise, or before the start, he idles.
            var pose = running ? Run(phase * 2.2f + seed, new Vector3(-6f, 0f, 0f)) :
                (cheerAfter && t >= end ? Cheer(t, seed) : Idle(t, Vector3.zero, seed));
            // Weapon raise is 0.2 while running, 1 while cheering and 0 while idle.
            return Soldier(a, at + Vector3.up * bob, yaw, pose,
                running ? new Vector3(12f, 0f, 0f) : Vector3.zero,
                running ? 0.2f : (cheerAfter && t >= end ? 1f : 0f));
        }

        //One dust puff: it grows, rises and drifts back over its 2.5 seconds.
        private void PuffDust(int index, Vector3 at, float age, float size)
        {
            // An index beyond the puff pool is ignored.
            if (index >= _dustPuffs.Count)
            {
                return;
            }
            var d = _dustPuffs[index];
            // A puff is shown only for an age strictly between 0 and 2.5 s and hidden otherwise.
            var alive = age > 0f && age < 2.5f;
            On(d, alive);
            if (!alive)
            {
                return;
            }
            // Hash(index, 9) and Hash(index, 10) give each puff its own sideways spread, rise rate
            // and backward drift. The sideways spread widens with age.
            d.localPosition = at + new Vector3((Hash(index, 9) - 0.5f) * 3f * (1f + age), age * (1.5f + Hash(index, 10)),
                -age * (1f + 2f * Hash(index, 10)));
            // Size grows with EaseOut over the full life. The last factor stays 1 until age 1 and
            // then shrinks toward 0.1 by age 2.5.
            d.localScale = Vector3.one * size * (0.5f + 1.1f * EaseOut(age / 2.5f)) * (1f - 0.9f * Seg(age, 1f, 2.5f));
        }

        //The siege: the engines and the smoke are animated, then one of six cuts is chosen by the clock.
        private void WarShot(float t, float clock, ref IntroLook look)
        {
            // t drives the engines and actors, while clock only picks the cut and drives the
            // screen effects.
            Sets(_siegeSet);
            Light(new Vector3(32f, 24f, 0), new Color(1f, 0.92f, GridMargin), 1.25f,
                new Color(0.5f, 0.52f, 0.58f), new Color(0.7f, GridCell, 0.82f), 0.0017f,
                new Color(0.72f, 0.76f, 0.82f));
            look.Vignette = 0.3f;
            var shake = 0f;
            look.Shot = FireRings + 2;
            // The engines are placed before any cut runs, because TrebuchetCut reads the boulder
            // position set here in this frame.
            AnimateEngines(t);
            AnimateSmoke(t);

            Vector3 eye, target;
            var fov = 44f;
            // The cuts switch at 107.6, 110.6, 114.2, 117 and 119.2. HillCut takes no shake, so
            // the shake stays 0 there, and any cut that leaves the field of view alone keeps 44.
            if (clock < 107.6f)
            {
                TrebuchetCut(t, out eye, out target, ref fov, ref shake);
            }
            else if (clock < 110.6f)
            {
                ImpactCut(t, out eye, out target, ref fov, ref shake, ref look);
            }
            else if (clock < 114.2f)
            {
                LadderCut(t, out eye, out target, ref fov, ref shake);
            }
            else if (clock < 117f)
            {
                GateCut(t, out eye, out target, ref fov, ref shake, ref look);
            }
            else if (clock < 119.2f)
            {
                BannerCut(t, out eye, out target, ref fov, ref shake);
            }
            else
            {
                HillCut(t, out eye, out target, ref fov);
            }

            // The shake offset moves only the eye, not the target.
            Shoot(eye + Shake(t, shake, 24f), target, fov);
            look.Bloom = new Color(1f, 0.9f, GridCell);
            look.BloomAmount = 0.12f;
            // The max keeps any flash a cut has already set. The second term is a short flash over
            // the first 0.35 s of the siege from 104.5.
            look.Flash = Mathf.Max(look.Flash, 1f - Smooth(Seg(clock, 104.5f, 104.85f)));
            //at the end the picture fades toward a warm tint
            if (clock >= 121.6f)
            {
                // Over 0.3 s from 121.6 the tint amount reaches 0.7 and the vignette rises from
                // 0.3 to 0.6.
                var fade = Smooth(Seg(clock, 121.6f, 121.6f + 0.3f));
                look.Multiply = new Color(0.82f, 0.76f, 0.66f);
                look.MultiplyAmount = 0.7f * fade;
                look.Vignette = 0.3f + 0.3f * fade;
            }
        }
        private void AnimateEngines(float t)
        {
            //--- trebuchets: the arm swings and the stone flies to its mark
            for (int i = 0; i < _p.TrebuchetArms.Count; i++)
            {
                // The first trebuchet releases at 106 and its stone lands at 108.35, the same
                // moment as ImpactCut's hit, the chunks and the crater. Every later trebuchet
                // releases at 108.4 and lands 2.6 s later, at 111.0.
                var release = i == 0 ? 106f : 108.4f;
                var flight = release + 0.45f;
                var arrive = i == 0 ? 108.35f : release + 2.6f;
                _p.TrebuchetArms[i].localRotation = Quaternion.Euler(TrebuchetSwing(t, release), 0f, 0f);
                //The player's trebuchet owns the breach; the other is slung at the keep's battlement.
                var strike = i == 0 ? ImpactAt : new Vector3(20f, 30f, 60f);
                // The stone is hidden from its arrival on.
                On(_p.Boulders[i], t < arrive);
                //The sling's tip at a given arm angle: the stone rides it until its flight starts.
                var frame = _p.Trebuchets[i];
                System.Func<float, Vector3> tip = angle =>
                    frame.localPosition + frame.localRotation *
                    (new Vector3(0f, 7f, 0f) + Quaternion.Euler(angle, 0f, 0f) * new Vector3(0f, -1.4f, -9.6f));
                // Until flight the stone rides the sling tip at the current arm angle. After that,
                // Hop carries it from the tip's position at the flight moment, 0.45 s into the
                // 0.55 s swing, to the strike point.
                _p.Boulders[i].localPosition = t < flight ? tip(TrebuchetSwing(t, release)) :
                    Hop(tip(TrebuchetSwing(flight, release)), strike, Seg(t, flight, arrive), 14f);
                _p.Boulders[i].localRotation = Quaternion.Euler(t * 260f, t * 130f, 0f);
            }

            //--- the chunks, after the impact, thrown out under gravity
            for (int i = 0; i < _p.Chunks.Count; i++)
            {
                // Every chunk appears at the same moment the first stone arrives.
                var age = t - 108.35f;
                On(_p.Chunks[i], age > 0f);
                if (age <= 0f)
                {
                    continue;
                }
                var angle = i * 2.39996f;
                var push = new Vector3(Mathf.Sin(angle) * (2.0f + 3f * Hash(i, 4)),
                    3.0f + 4f * Hash(i, 5), -4f - 6f * Hash(i, 6));
                // The path is thrown from the impact point under 9.8 m/s² of gravity. Each chunk's
                // push goes back toward -z and up by a hashed amount.
                var c = ImpactAt + new Vector3(Mathf.Sin(angle) * 0.8f, Mathf.Cos(angle) * 0.6f, -0.3f)
                      + push * age + Vector3.down * 4.9f * age * age;
                //They settle on the ground instead of falling through it.
                const float settle = 0.12f;
                if (c.y < settle)
                {
                    // Solves ImpactAt.y + push.y·T − 4.9T² = settle for the later root. For
                    // example, with push.y = 5 and a drop of 8 m, T = (5 + √(25 + 156.8)) / 9.8 ≈
                    // 1.89 s. The chunk is frozen at its landing spot and spin from then on.
                    var time = (push.y + Mathf.Sqrt(push.y * push.y + 2f * 9.8f * (ImpactAt.y - settle))) / 9.8f;
                    c = ImpactAt + new Vector3(Mathf.Sin(angle) * 0.8f, 0f, -0.3f) + push * time;
                    c.y = settle;
                    _p.Chunks[i].localRotation = Quaternion.Euler(time * (300 + i * 40), time * 200f, 0f);
                }
                else
                {
                    _p.Chunks[i].localRotation = Quaternion.Euler(age * (300 + i * 40), age * 200f, age * 150f * (i % 2 == 0 ? 1 : -1));
                }
                _p.Chunks[i].localPosition = c;
            }
            //The scar stays once the stone has struck.
            On(_crater, t >= 108.35f);
            // Splinters fly from 115.9, the moment the gate opens, and vanish after 4 s.
            for (int i = 0; i < _p.Splinters.Count; i++)
            {
                var age = t - 115.9f;
                On(_p.Splinters[i], age > 0f && age < 4f);
                if (age <= 0f)
                {
                    continue;
                }
                var angle = i * 2.39996f;
                // Starting points are laid out on a small grid from i % 6 across and i % 3 up, so
                // neighbouring splinters start apart.
                var shell = new Vector3(-3.5f + (i % 6) * 1.4f, 2f + (i % 3) * 2.2f, -3f);
                var push = new Vector3(Mathf.Sin(angle) * 4f, 3 + (i % 4), 5f + (i % 3) * 2.5f);
                var c = shell + push * age + Vector3.down * 4.9f * age * age;
                // Only height is clamped, so a landed splinter keeps sliding in x and z and keeps
                // spinning until it is hidden.
                c.y = Mathf.Max(0.1f, c.y);
                _p.Splinters[i].localPosition = c;
                _p.Splinters[i].localRotation = Quaternion.Euler(age * (300 + i * 40), age * 200f, age * 150f * (i % 2 == 0 ? 1 : -1));
            }
            //--- the player's tower rolls up to the wall, sways while moving and lowers its bridge.
            {
                // Tower index 1 is the player's tower and index 0 the flank tower. A null entry is
                // skipped.
                var tower = _siegeGeometry.Towers[1];
                if (tower != null)
                {
                    // The tower rolls from z = −34 to its dock between 104.5 and 112.6. Roll is
                    // given the new z each frame to turn its wheels to match.
                    var u = EaseOut(Seg(t, 104.5f, 112.6f));
                    tower.Root.localPosition = new Vector3(SiegeLayout.TowerLaneX(1), 0f,
                        Mathf.Lerp(-34f, SiegeLayout.TowerDockCenter, u));
                    tower.Roll(tower.Root.localPosition.z);
                    // Pitch sway dies away through Decay after docking, while the side sway stops
                    // at once at 112.6.
                    tower.Root.localRotation = Quaternion.Euler(
                        1.0f * Mathf.Sin(t * 9f) * (t < 112.6f ? 1f : Decay(t, 112.6f, 0.25f)), //it sways, then settles
                        0f,
                        0.7f * Mathf.Sin(t * 7.3f) * (t < 112.6f ? 1 : 0));
                    var w = EaseIn(Seg(t, 113.2f, 113.7f));
                    // The bridge drops to 90 degrees over 113.2 to 113.7. After that it bounces up
                    // to 6 degrees, damped by Decay.
                    tower.Bridge.localRotation = Quaternion.Euler(90f * w - (t > 113.7f ? 6f * Decay(t, 113.7f, 0.12f) * Mathf.Abs(Mathf.Sin((t - 113.2f) * 30f)) : 0f), 0f, 0f);
                }
            }
            //--- the flank tower creeps along its lane.
            var rival = _siegeGeometry.Towers[0];
            // The flank tower moves from z = −46 to −22 over the whole siege, from 104.5 to 121.6.
            if (rival != null)
            {
                rival.Root.localPosition = new Vector3(SiegeLayout.TowerLaneX(-1), 0f,
                    Mathf.Lerp(-46f, -22f, Seg(t, 104.5f, 121.6f)));
                rival.Roll(rival.Root.localPosition.z);
            }
            //The other ladders stand at their feet, the second one still lowered; the third is
            //animated on its own below.
            for (int i = 0; i < _siegeGeometry.Ladders.Length; i++)
            {
                // Ladder 2 is skipped here because the heaver block below drives it.
                var ladder = _siegeGeometry.Ladders[i];
                if (ladder == null || i == 2)
                {
                    continue;
                }
                ladder.localPosition = SiegePresentation.SiegeLayout.LadderFoot(i) + new Vector3(0f, 0.07f, 0f);
                // Ladder 1 lies at −89.3 degrees, the same angle the heaved ladder starts from,
                // and every other ladder stands at the raised angle.
                ladder.localRotation = Quaternion.Euler(i == 1 ? -89.3f : SiegePresentation.SiegeBattleGeometry.LadderRaisedAngle, 0f, 0f);
            }
            var heaver = _siegeGeometry.Ladders[2];
            if (heaver != null)
            {
                heaver.localPosition = LadderRoot(t);
                heaver.localRotation = Quaternion.Euler(LadderAngle(t), 0f, 0f);
            }

            if (_siegeGeometry.RamRoot != null)
            {
                _siegeGeometry.RamRoot.localPosition = new Vector3(
                    0f, 0f, TabsBannerlord.SiegePresentation.SiegeLayout.RamDockZ);
                _siegeGeometry.RamBeam.localPosition =
                    new Vector3(0f, 2.15f + 0.2f * RamBack(t), RamStroke(t));
            }
            // The gate opens at 115.9, the instant the second ram backswing ends and the splinters
            // start.
            _siegeGeometry.SetGateOpen(t >= 115.9f);
            BannerFall(t);
        }

        //The two backswings of the ram before the gate gives.
        private static float RamBack(float t) =>
            Mathf.Max(Smooth(Seg(t, 114.55f, 114.88f)) * (1f - Seg(t, 114.88f, 115f)),
                      Smooth(Seg(t, 115.45f, 115.78f)) * (1f - Seg(t, 115.78f, 115.9f)));

        /// <summary>
        /// Two backswings, over 114.55 to 115 and 115.45 to 115.9, each rise over 0.33 s and drop
        /// over 0.12 s. Each pulls the beam back by 1.3 units, and the beam rebounds by 0.6 from
        /// 115. From 115.9 it is pushed 0.9 forward over a third of a second, and that push fades
        /// out over 116.3 to 117.1.
        /// </summary>
        private static float RamStroke(float t)
        {
            var back = RamBack(t);
            var rebound = Decay(t, 115f, 0.18f);
            var splinter = t >= 115.9f ? Mathf.Clamp01((t - 115.9f) * 3f) : 0f;
            return -1.3f * back + 0.6f * rebound + 0.9f * splinter * (1f - Smooth(Seg(t, 116.3f, 117.1f)));
        }

        //The smoke: each column's puffs loop upward, growing and drifting as they rise.
        private void AnimateSmoke(float t)
        {
            // The puffs are stored flat, so puff e of column c sits at c × SmokePuffs + e, and the
            // pool must hold that many.
            for (int c = 0; c < _smokeColumns.Count; c++)
            {
                for (int e = 0; e < SmokePuffs; e++)
                {
                    var p = _smokePuffs[c * SmokePuffs + e];
                    // Each puff cycles every 1 / 0.16 = 6.25 s. The puffs in a column are spread
                    // evenly over the cycle and each column is offset by 0.37. For example, at t =
                    // 10 puff 0 of column 1 has u = (1.6 + 0.37) % 1 = 0.97, near the top.
                    var u = (t * 0.16f + e / (float)SmokePuffs + c * 0.37f) % 1f;
                    // h1, h2 and h3 are fixed values in [0, 1) for each puff and give it a fixed
                    // scatter, scale and orientation.
                    var h1 = Mathf.Repeat(Mathf.Sin(e * 12.9898f + c * 4.1f) * 43758.547f, 1f);
                    var h2 = Mathf.Repeat(Mathf.Sin(e * 78.233f + c * 1.7f) * 24634.635f, 1f);
                    var h3 = Mathf.Repeat(h1 * 7.13f + h2 * 3.7f, 1f);
                    // Height rises linearly to 42. The x drift grows with u², so each column bends
                    // as it climbs.
                    p.localPosition = new Vector3(u * u * 20f + (h1 - 0.5f) * (2f + 7f * u),
                        u * 42f + (h3 - 0.5f) * 3f,
                        (h2 - 0.5f) * (2f + 6f * u));
                    // The last factor trims the size only near the top of the cycle. At u = 0.97
                    // it is about 1 − 0.4 × 0.83 ≈ 0.67.
                    p.localScale = new Vector3(1f, 0.85f, 1f) * (1.3f + 5.8f * u)
                        * (0.6f + GridMargin * h3) * (1f - 0.4f * Mathf.Pow(u, 6f));
                    p.localRotation = Quaternion.Euler(h1 * 360f + t * 12f * (h2 - 0.5f), h2 * 360f, h3 * 360f);
                }
            }
        }

        //(a) At the trebuchet: one of the crew is thrown about at the release, one works the pin,
        //two watch and cheer; the camera then follows the stone.
        private void TrebuchetCut(float t, out Vector3 eye, out Vector3 target, ref float fov, ref float shake)
        {
            // The actors here are attackers 0 to 3, placed relative to trebuchet 0.
            Vector3 engine = TrebuchetAt(0);
            const float releaseAt = 106f;
            var strain = Mathf.Sin(t * 3f) * 0.5f + 0.5f; // the sling and its crew toil as one
            var release = Smooth(Seg(t, releaseAt, releaseAt + 0.5f));
            var runner = A(0);
            if (runner != null)
            {
                // Before the release the hauler strains in a pose that swings with strain. From
                // the release he blends into Flail, and the blend is undone again between 106.6
                // and 107.0.
                var flail = Bp(Lp(-60f, 10f, 20f + 20f * strain),
                    Lp(-60f, 10f, 20f + 20f * strain), Lp(-25f, 8f, 30f),
                    Lp(15f, 8f, 5f), new Vector3(-10f, 0f, 0f));
                flail = BodyPose.Lerp(flail, Flail(t, 0.5f, 3),
                    release * (1f - Smooth(Seg(t, releaseAt + 0.6f, releaseAt + 1.0f))));
                Soldier(runner, Siege(engine + new Vector3(-1.2f, 0f, -5.4f + GridMargin * release)),
                    180f, flail, new Vector3(-22f - 60f * release, 0f, 0f), 0f);
                runner.Lean(new Vector3(0f, -0.1f * release, 0f), new Vector3(-22f - 62f * release, 0f, 0f), 0.2f);
                On(runner.Weapon, false);
            }
            // The pin worker's arm swings from −165 to −70 over the quarter second before the
            // release, and his weapon raise falls from 1 to 0 over the same span.
            var wind = Smooth(Seg(t, releaseAt - 0.25f, releaseAt));
            Soldier(A(1), Siege(engine + new Vector3(4.2f, 0f, -1.5f)), -60f, BodyPose.Lerp(
                Bp(Lp(-10f, 15f, 20f), Lp(-165f, 15f, 10f), Leg, Leg, new Vector3(-10f, -30f, 0f)),
                Bp(Lp(-10f, 15f, 20f), Lp(-70f, 15f, 10f), Leg, Leg, new Vector3(-20f, -40f, 0f)), wind), default, 1f - wind);
            // The two watchers turn from idle to cheering between 106.7 and 107.1, and their
            // weapon raise follows.
            var watch = Smooth(Seg(t, releaseAt + 0.7f, releaseAt + 1.1f));
            Soldier(A(2), Siege(engine + new Vector3(-4f, 0f, 1.6f)), 20f, BodyPose.Lerp(
                Idle(t, new Vector3(-20f, 0f, 0f), 1), Cheer(t, 1), watch), default, watch);
            Soldier(A(3), Siege(engine + new Vector3(4f, 0f, 3.4f)), -15f, BodyPose.Lerp(
                Idle(t, new Vector3(-25f, 0f, 0f), 2), Cheer(t, 2), watch), default, watch);

            // Until 106.9 the camera stays beside the engine, drifting slightly until 106. The
            // look point lifts 5 units after the release to follow the arm.
            if (t < releaseAt + 0.9f)
            {
                eye = Siege(engine + new Vector3(10.5f, 2.3f, -13f)) + new Vector3(0f, 0.3f, 0.6f) * Seg(t, 104.5f, 106f);
                target = Siege(engine + new Vector3(0f, 5.5f, -1f)) + Vector3.up * 5f * Smooth(Seg(t, releaseAt, 106.6f));
                shake = 0.05f * Decay(t, releaseAt, 0.3f);
                fov = 46f;
            }
            //Then the camera follows the stone from behind and to the right.
            else
            {
                // These reads rely on AnimateEngines having placed boulder 0 earlier in this
                // frame.
                var stoneAt = Siege(_p.Boulders[0].localPosition);
                var strikeAt = Siege(ImpactAt);
                var heading = strikeAt - stoneAt;
                heading.y = 0f;
                heading.Normalize();
                // The eye sits 9 units behind the stone along its flat heading and 2.5 up. It is
                // also 1.5 along world +x, not relative to the heading.
                eye = stoneAt - heading * 9f + Vector3.up * 2.5f + Vector3.right * 1.5f;
                target = Vector3.Lerp(stoneAt, strikeAt, 0.5f); // halfway between the stone and its mark
                fov = 52f;
            }
        }

        //For the timber fort, pushes a point sideways out of any flank tower's footprint.
        private Vector3 ClearOfLogTowers(Vector3 p, float clearance)
        {
            // Only the timber fort is adjusted, and every other style returns the point unchanged.
            if (Options.Style != SiegeStyle.TimberFort)
            {
                return p;
            }
            foreach (var tower in TabsBannerlord.SiegePresentation.SiegeLayout.FlankTowers())
            {
                // Each tower's y is used as its half-size. A point inside the square footprint is
                // pushed in x to the nearer side. For example, with tower x = 10, y = 2 and
                // clearance 2.2, a point at x = 11 inside the footprint moves to 14.7.
                var blocked = tower.y + 0.5f + clearance;
                if (Mathf.Abs(p.x - tower.x) < blocked && Mathf.Abs(p.z - tower.z) < blocked)
                {
                    p.x = tower.x + (p.x < tower.x ? -blocked : blocked);
                }
            }
            return p;
        }

        //For the stone citadel, moves the start along x toward the end until the straight path
        //passes clear of every flank tower.
        private Vector3 ClearOfStoneTowers(Vector3 from, Vector3 to, float clearance)
        {
            // Only the stone castle is adjusted, and any other style returns the start unchanged.
            if (Options.Style != SiegeStyle.StoneCastle)
            {
                return from;
            }
            const int pushOut = 60; // at most 60 steps of 0.1m
            // There are at most 60 steps of 0.1 m, so the start moves at most 6 m. If it is still
            // blocked after that, the last moved point is returned anyway.
            for (var ignore = 0; ignore < pushOut; ignore++)
            {
                var clear = true;
                foreach (var tower in TabsBannerlord.SiegePresentation.SiegeLayout.FlankTowers())
                {
                    var keep = new Vector2(tower.x, tower.z);
                    var path = new Vector2(from.x, from.z);
                    var run = new Vector2(to.x, to.z) - path;
                    // This is the fraction along the path of the point nearest the tower centre,
                    // clamped to the segment. The max guards against a zero-length path.
                    var nearest = Mathf.Clamp01(Vector2.Dot(keep - path, run) / Mathf.Max(run.sqrMagnitude, 1e-4f));
                    if ((path + run * nearest - keep).magnitude < tower.y + GridMargin + clearance)
                    {
                        clear = false;
                    }
                }
                if (clear)
                {
                    break;
                }
                // MoveTowards never passes to.x, so once the start reaches the end's x, further
                // steps change nothing.
                from.x = Mathf.MoveTowards(from.x, to.x, 0.1f);
            }
            return from;
        }

        //(b) The breach: the stone strikes, the two defenders nearest are thrown off the wall, the
        //rest duck, and attackers run up below.
        private void ImpactCut(float t, out Vector3 eye, out Vector3 target, ref float fov, ref float shake, ref IntroLook look)
        {
            // This matches the first stone's arrival time in AnimateEngines.
            const float hitAt = 108.35f;
            for (int i = 0; i < ImpactPosts.Length; i++)
            {
                var defender = D(i);
                if (defender == null) continue;
                var post = new Vector3(ImpactPosts[i], 8f, -1.3f);
                // Defenders 0 and 1 are thrown after the hit and every other defender ducks. A
                // missing defender is skipped.
                if (i < 2 && t > hitAt)
                {
                    var stagger = Seg(t, hitAt, hitAt + 1.05f);
                    // Landing spots lie below and in front of the wall, one to each side. They are
                    // pushed out of any timber tower so a body does not land inside one.
                    var atPost = ClearOfLogTowers(new Vector3(
                        post.x + (i == 0 ? -1.2f : 1.4f), 0.25f, -8f - i * 1.2f),
                        2.2f);
                    var at = Hop(post + Vector3.up * 0.9f, atPost, stagger, 2.2f);
                    // The two thrown bodies tumble in opposite directions, through 400 degrees
                    // over the 1.05 s fall, then lie at 90 degrees in a sprawled pose.
                    var atLift = 400f * stagger * (i == 0 ? 1 : -1);
                    Soldier(defender, Siege(at - Vector3.up * 0.9f), 180f,
                        stagger < 1f ? Flail(t, 1f, i * 5) : Bp(Lp(-150f, 30f, 10f), Lp(-40f, 60f, 30f), Lp(-10f, 15f, 25f), Lp(5f, 22f, 10f), new Vector3(0f, 40f, 0f)),
                        default, 0f);
                    defender.Lean(Vector3.zero, new Vector3(stagger < 1f ? atLift : 90f,
                        0f, stagger < 1f ? 20f * Mathf.Sin(t * 6f) : 10f), 0.9f);
                    // The weapon is hidden once 30% of the fall has passed.
                    On(defender.Weapon, stagger < 0.3f);
                }
                else
                {
                    // The duck comes within 0.15 s of the hit and is undone between 1.1 and 1.6 s
                    // after it. WeaponKind 3 uses the Draw pose and other kinds a guard pose.
                    var gone = Smooth(Seg(t, hitAt, hitAt + 0.15f)) * (1f - Smooth(Seg(t, hitAt + 1.1f, hitAt + 1.6f)));
                    var pose = defender.WeaponKind == 3
                        ? Draw(t, Mathf.Repeat(t * 0.7f + i * 0.3f, 1f), i)
                        : Bp(Lp(-20f, 10f, 40f), Lp(-50f, 10f, 60f), Leg, Leg, new Vector3(10f, 0f, 0f));
                    pose = BodyPose.Lerp(pose,
                        Bp(Lp(-150f, 40f, 120f), Lp(-150f, 40f, 120f), Lp(-60f, 8f, 90f), Lp(-60f, 8f, 90f), new Vector3(40f, 0f, 0f)), gone);
                    Soldier(defender, Siege(post + Vector3.down * 0.5f * gone), 180f,
                        pose, new Vector3(30f * gone, 0f, 0f), 0f);
                }
            }

            //four attackers run in toward the wall
            for (int i = 0; i < 4; i++)
            {
                // Attackers 18 to 21 run in between 106.6 and 111.1, staggered by 4.5 units across
                // and 1 unit back, and then cheer.
                var runner = A(18 + i);
                Runner(runner, t, Siege(new Vector3(-52f + i * 4.5f, 0f, -38f - i)),
                    Siege(new Vector3(-50f + i * 4.2f, 0f, -14f - i)),
                    106.6f, 111.1f, i);
            }

            //The camera looks up at the wall from behind the attackers, drifting slowly.
            eye = Siege(new Vector3(-30.5f, 1.7f, -23f)) + new Vector3(-0.4f, 0.1f, PlayerPoleFoot) * Seg(t, 107.6f, 110.6f);
            // The eye drifts across the whole cut span, 107.6 to 110.6, while the target stays
            // fixed on the wall.
            target = Siege(new Vector3(-40f, 7.4f, -2f));
            shake = PlayerPoleFoot * Decay(t, hitAt, 0.3f);
            look.Flash = 0.3f * Decay(t, hitAt, 0.1f);
            fov = 46f;
        }

        //The heaved ladder's foot: carried in toward the wall, then set down.
        private static Vector3 LadderRoot(float t)
        {
            // Ladder 2 is carried 9 m along +z at a height of 2.05 between 109.2 and 111.3. Its
            // foot is lowered to the ground over the last 0.35 s of the carry.
            var ladderFoot = SiegePresentation.SiegeLayout.LadderFoot(2) + new Vector3(0f, 0.07f, 0f);
            var track = Seg(t, 109.2f, 111.3f);
            var root = Vector3.Lerp(
                new Vector3(ladderFoot.x, 2.05f, ladderFoot.z - 9f),
                ladderFoot + new Vector3(0f, 2.05f, 0f), track);
            root.y = Mathf.Lerp(2.05f, ladderFoot.y, Smooth(Seg(t, 110.95f, 111.3f)));
            return root;
        }
        //The ladder's tilt: raised to its angle, then with a jolt as it lands.
        private static float LadderAngle(float t)
        {
            // The ladder rises from −89.3 degrees to the raised angle over 111.3 to 112.3. The
            // jolt's sine argument is t − 112.3, so it starts at zero and the angle does not jump.
            var know = Smooth(Seg(t, 111.3f, 112.3f));
            var lurch = 1.5f * Decay(t, 112.3f, 0.12f) * Mathf.Sin((t - 111.3f - 1f) * 40f);
            return Mathf.Lerp(-89.3f, SiegePresentation.SiegeBattleGeometry.LadderRaisedAngle, know) + (t > 112.3f ? lurch : 0f);
        }
        /// <summary>
        /// Gives the point along metres up the heaved ladder's axis at time t.
        /// </summary>
        private static Vector3 OnLadder(float t, float along) =>
            LadderRoot(t) + Quaternion.Euler(LadderAngle(t), 0, 0) * Vector3.up * along;

        // For each wanted position picks the nearest crenel not yet taken, keeping clear of the
        // heaved ladder.
        private float[] Posts(params float[] wanted)
        {
            // The crenel list is fetched once and cached.
            _crenels ??= TabsBannerlord.SiegePresentation.SiegeLayout.CrenelCentres(false, false, true, true);
            // Requests are served in order, so an earlier one wins a contested crenel.
            var taken = new System.Collections.Generic.HashSet<float>();
            var posts = new float[wanted.Length];
            for (var i = 0; i < wanted.Length; i++)
            {
                var post = wanted[i];
                var gap = float.MaxValue;
                foreach (var crenel in _crenels)
                {
                    // Taken crenels and any within 1.4 of ladder 2's x are skipped.
                    if (taken.Contains(crenel) || Mathf.Abs(crenel - SiegeLayout.LadderXs[2]) < 1.4f)
                    {
                        continue;
                    }
                    // The comparison is strict, so on a tie the first crenel in the list wins. For
                    // example, with crenels 18, 20 and 22, a request for 19 gets 18 and a later
                    // one for 23 gets 22.
                    if (Mathf.Abs(crenel - wanted[i]) < gap)
                    {
                        gap = Mathf.Abs(crenel - wanted[i]);
                        post = crenel;
                    }
                }
                // If every crenel is taken or excluded, the requested value itself is used and
                // recorded.
                taken.Add(post);
                posts[i] = post;
            }
            return posts;
        }

        /// <summary>
        /// Both lists are built once on first read. ImpactPosts has five entries, so ImpactCut
        /// poses defenders 0 to 4.
        /// </summary>
        private float[] WallPosts => _wallPosts ?? (_wallPosts = Posts(19, 23, 37, 39.5f, 47.5f, 50.5f));
        private float[] ImpactPosts => _impactPosts ?? (_impactPosts = Posts(-40.6f, -38.4f, -43.2f, -35.8f, -45.6f));
    }
}
