/*
 * Builds a looping siege scene and then poses it from a time value. BuildMenu is an iterator: it
 * creates the hidden root and holders, the props, the siege, a walk grid, the actors and
 * precomputed runner routes, yielding a label after each step so the caller can spread the work
 * over frames. Ready is set last. EvaluateMenu then poses the engines, soldiers and camera from t.
 * Runner routes come from a coarse blocked-cell grid built by MenuWalkGrid and are cached per
 * runner in _menuRoutes, so the grid must exist before the first MenuRoute call.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core;
using TabsBannerlord.SiegePresentation;
using UnityEngine;

namespace TabsBannerlord.Intro
{
    public sealed partial class IntroStage : IDisposable
    {
        /// <summary>Builds the menu siege in stages and yields a label for each one, so
        /// the work can be spread over several frames.</summary>
        public IEnumerable<string> BuildMenu(IntroOptions options)
        {
            // Null options fall back to defaults. Options is read by every later step, so it is
            // assigned first.
            Options = options ?? new IntroOptions();
            // DontSave keeps the generated hierarchy out of saved scenes.
            Root = new GameObject("Bannerlord menu siege")
            {
                layer = Options.Layer,
                hideFlags = HideFlags.DontSave
            };
            Root.transform.position = Options.Offset;
            // The root starts inactive, so nothing built below shows until something activates it.
            Root.SetActive(false);
            // DontDestroyOnLoad is called only in play mode, the only mode where Unity allows it.
            if (Application.isPlaying) { UnityEngine.Object.DontDestroyOnLoad(Root); }

            // Three holders sit under the root. Props and siege get their own offsets, and actors
            // sit at the root origin.
            _props = Holder("Props", PropsAt);
            _siegeSet = Holder("Siege", SiegeAt);
            _actorsRoot = Holder("Actors", Vector3.zero);
            // Each yield hands control back to the caller, which resumes the iterator later to
            // continue building.
            yield return "props";

            // Two separate SiegeBattleGeometry instances are used. This one only supplies the
            // intro props kept in _p, and the second builds the full siege.
            _propsGeometry = new SiegeBattleGeometry();
            _p = _propsGeometry.BuildIntroProps(_props, Options.Shader, new SiegeBuildOptions
            {
                Style = Options.Style,
                BannerColor = Options.TownBanner
            });
            Strip(_p.Root);
            PlaceProps();
            BuildCameraAndLights();
            yield return "the siege";

            _siegeGeometry = new SiegeBattleGeometry();
            // The menu siege has both towers and the ram but no breaches, and its banners use the
            // enemy colour.
            _siegeGeometry.Build(_siegeSet, Options.Shader, new SiegeBuildOptions
            {
                Style = Options.Style,
                Snow = Options.Snow,
                LeftBreach = false,
                RightBreach = false,
                LeftTower = true,
                RightTower = true,
                HasRam = true,
                BannerColor = Options.EnemyColor
            });
            // Builds the walk grid right after Build, since it reads the siege's towers, ladders,
            // ram and colliders. It also runs before the route loop below, which needs the grid.
            MenuWalkGrid();
            Strip(_siegeGeometry.Root);
            PlaceWarProps();

            // Pieces used only by other scenes begin hidden.
            On(_p.PlayerBanner, false);
            On(_p.Mound, false);
            On(_crater, false);
            foreach (Transform splinter in _p.Splinters) { On(splinter, false); }

            // Actor may return null. The yield still happens, so every attacker costs one step
            // either way.
            for (int i = 0; i < Options.Attackers; i++)
            {
                IntroActor actor = Actor(IntroRole.Attacker, i, MenuRamEvery, "Attacker " + i);
                if (actor != null)
                {
                    // The first Arm argument cycles 1, 4, 2 with i % 3, and the flag is true for
                    // even i. For example, attacker 4 gets 4 % 3 = 1, so 4, and true.
                    Arm(actor, i % 3 == 0 ? 1 : i % 3 == 1 ? 4 : 2, i % 2 == 0);
                    _attackers.Add(actor);
                }
                yield return "an attacker";
            }
            for (int i = 0; i < Options.Defenders; i++)
            {
                IntroActor actor = Actor(IntroRole.Defender, i, MenuRamEvery, "Defender " + i);
                if (actor != null)
                {
                    // Defenders alternate kinds 3 and 2. MenuSoldiers gives kind 3 the Draw pose
                    // and a zero weight.
                    Arm(actor, i % 2 == 0 ? 3 : 2, false);
                    _defenders.Add(actor);
                }
                yield return "a defender";
            }
            // Warms the route cache one route per step, so EvaluateMenu finds routes ready. With
            // 15 or fewer attackers the loop does not run, and routes are found on first use
            // instead.
            for (int i = 0; i < _attackers.Count - 15; i++)
            {
                MenuRoute(i);
                yield return "a route";
            }
            // Set only after every step, so EvaluateMenu never poses a half-built scene.
            Ready = true;
            yield return "ready";
        }

        /// <summary>Drives the live menu siege at time t.</summary>
        public void EvaluateMenu(float t)
        {
            if (!Ready) { return; }
            // Every frame starts from Reset and then poses everything from t, so t may jump or run
            // backwards.
            Reset();
            Sets(_siegeSet);
            Light(new Vector3(24f, 38f, 0f), new Color(1f, 0.87f, 0.7f), 1.2f,
                  new Color(0.50f, 0.49f, 0.53f), new Color(0.78f, 0.73f, 0.69f), 0.0015f,
                  new Color(0.78f, 0.74f, 0.7f));
            AnimateSmoke(t);
            MenuEngines(t);
            MenuSoldiers(t);
            MenuCamera(t);
        }

        /// <summary>
        /// Trebuchet z fires every 9 s, with the second one shifted by 4.5 s. For z = 1 and t = 20:
        /// shot = floor(15.5 / 9) = 1, launch = 9 + 4.5 + 1 = 14.5, drop = 14.95 and impact = 17.1.
        /// Between impact and launch + 7 = 21.5 the boulder is hidden.
        /// </summary>
        private void MenuEngines(float t)
        {
            for (int z = 0; z < _p.TrebuchetArms.Count && z < _p.Boulders.Count; z++)
            {
                float offset = z * 9f * 0.5f;
                int shot = Mathf.FloorToInt((t - offset) / 9f);
                float launch = (float)shot * 9f + offset + 1f;
                float impact = launch + 2.6f;
                float drop = launch + 0.45f;
                // The arm swing fades out between 4 s and 7 s after launch, resting before the
                // next shot.
                float swing = TrebuchetSwing(t, launch)
                              * (1f - Smooth(Seg(t, launch + 4f, launch + 7f)));
                _p.TrebuchetArms[z].localRotation = Quaternion.Euler(swing, 0f, 0f);
                Vector3 place = MenuImpact(shot, z);
                // Gives the boulder's seat at the end of the arm at swing angle a. The arm offset
                // is rotated about the pivot, then placed by the trebuchet's own transform.
                System.Func<float, Vector3> armEnd = a =>
                    _p.Trebuchets[z].localPosition
                    + _p.Trebuchets[z].localRotation
                      * (new Vector3(0f, 13f - 6f, 0f)
                         + Quaternion.Euler(a, 0f, 0f)
                           * new Vector3(0f, -0.1f * 14f, -9.6f));
                On(_p.Boulders[z], t < impact || t > launch + 7f);
                // The boulder rides the arm before drop and after launch + 7. In between it hops
                // from the arm end at the drop angle to MenuImpact, with arc height 14.
                _p.Boulders[z].localPosition = t < drop || t > launch + 7f
                    ? armEnd(swing)
                    : Hop(armEnd(TrebuchetSwing(drop, launch)), place,
                          Seg(t, drop, impact), 28f / 2f);
                _p.Boulders[z].localRotation = Quaternion.Euler(
                    t * 260f,
                    t * 0.5f * 260f,
                    0f);
                float life = t - impact;
                // The chunk list is split in halves. Trebuchet z animates indices from z * half up
                // to (z + 1) * half - 1.
                int half = _p.Chunks.Count / 2;
                for (int k = z * half; k < (z + 1) * half && k < _p.Chunks.Count; k++)
                {
                    // Chunks show only for 3.5 s after impact. Before a shot's impact, life is
                    // negative, so they stay hidden.
                    bool flying = life > 0f && life < 3.5f;
                    On(_p.Chunks[k], flying);
                    if (!flying) { continue; }
                    // Each chunk gets a fixed angle step from its index, spreading chunks around
                    // the impact. Hash gives each chunk its own speed per axis.
                    float around = (float)k * 2.39996f;
                    Vector3 velocity = new Vector3(
                        Mathf.Sin(around) * (2f + 3f * Hash(k, 4)),
                        3f + 4f * Hash(k, 5),
                        -4f - 6f * Hash(k, 6));
                    // Ballistic path: impact point plus a small ring offset, plus velocity × life,
                    // minus ½ · 9.8 · life² in y. The height is then clamped to 0.12, so chunks
                    // rest on the ground.
                    Vector3 at = place
                        + new Vector3(Mathf.Sin(around) * 0.8f, Mathf.Cos(around) * 0.6f, -0.3f)
                        + velocity * life
                        + Vector3.down * 0.5f * 9.8f * life * life;
                    at.y = Mathf.Max(0.12f, at.y);
                    _p.Chunks[k].localPosition = at;
                    _p.Chunks[k].localRotation = Quaternion.Euler(
                        life * (300f + k * 40f), life * 200f,
                        life * 150f * (k % 2 == 0 ? 1f : -1f));
                }
                // Four dust puffs per trebuchet use ids z * 4 + k and start 0.12 s apart.
                for (int k = 0; k < 4; k++)
                {
                    PuffDust(z * 4 + k, place + new Vector3(0f, -1.5f, -1f),
                             life - k * 0.12f, 2.4f);
                }
            }
            // Towers[1] is parked docked at the wall with its bridge lowered to 90°. Towers[0] is
            // held back at z = -30. MenuWalkGrid blocks these same two spots, so the positions
            // must change together.
            SiegeTowerRig towered = _siegeGeometry.Towers[1];
            if (towered != null)
            {
                towered.Root.localPosition = new Vector3(
                    SiegeLayout.TowerLaneX(1), 0f, SiegeLayout.TowerDockCenter);
                towered.Roll(towered.Root.localPosition.z);
                towered.Bridge.localRotation = Quaternion.Euler(90f, 0f, 0f);
            }
            SiegeTowerRig counter = _siegeGeometry.Towers[0];
            if (counter != null)
            {
                counter.Root.localPosition = new Vector3(
                    SiegeLayout.TowerLaneX(-1), 0f, -30f);
                counter.Roll(counter.Root.localPosition.z);
            }
            for (int l = 0; l < _siegeGeometry.Ladders.Length; l++)
            {
                Transform lad = _siegeGeometry.Ladders[l];
                if (lad == null) { continue; }
                // The 0.07 lift matches the ladder foot used for climbers in MenuSoldiers.
                lad.localPosition = SiegeLayout.LadderFoot(l)
                                    + new Vector3(0f, 0.07f, 0f);
                lad.localRotation = Quaternion.Euler(
                    SiegeBattleGeometry.LadderRaisedAngle, 0f, 0f);
            }
            if (_siegeGeometry.RamRoot != null)
            {
                _siegeGeometry.RamRoot.localPosition =
                    new Vector3(0f, 0f, SiegeLayout.RamDockZ);
                // The beam lifts up to 0.2 as the ram draws back and slides along z by the stroke.
                _siegeGeometry.RamBeam.localPosition =
                    new Vector3(0f, 2.15f + 0.2f * MenuRamBack(t), MenuRamStroke(t));
            }
            _siegeGeometry.SetGateOpen(false);
            _p.EnemyBanner.localPosition = _bannerFoot;
            _p.EnemyBanner.localScale = Vector3.one;
            // The enemy banner sways ±2° at 2.5 rad/s.
            _p.EnemyBanner.localRotation = Quaternion.AngleAxis(
                -2f * Mathf.Sin(t * 2.5f), Vector3.right);
        }

        /// <summary>
        /// The impact point is deterministic per shot and trebuchet through the key shot * 2 +
        /// trebuchet. For example, shot 3 of trebuchet 1 uses key 7. Hash picks the side, |x| in
        /// 17..68 and height 4.5..7.5. z is fixed at -2.55.
        /// </summary>
        private static Vector3 MenuImpact(int shot, int trebuchet)
        {
            return new Vector3(
                ((Hash(shot * 2 + trebuchet, 31) < 0.5f) ? -1f : 1f)
                * Mathf.Lerp(17f, 68f, Hash(shot * 2 + trebuchet, 32)),
                4.5f + 3f * Hash(shot * 2 + trebuchet, 33),
                -2.55f);
        }

        private static float MenuRamPhase(float t)
        {
            // Phase runs from 0 to 1 over each MenuRamEvery period.
            return Mathf.Repeat(t, MenuRamEvery) / MenuRamEvery;
        }

        /// <summary>
        /// Draw-back amount. It eases from 0 to 1 over the first 70% of the cycle, then falls
        /// across 0.7–0.78 via Seg.
        /// </summary>
        private static float MenuRamBack(float t)
        {
            float phase = MenuRamPhase(t);
            return phase < 0.7f ? Smooth(phase / 0.7f)
                                : 1f - Seg(phase, 0.7f, 0.78f);
        }

        /// <summary>
        /// Beam z: it eases back to -1.3 over the first 70%, snaps to +0.5 across 0.7–0.78 as the
        /// strike, then eases to 0 over the rest. For example, phase 0.35 gives -1.3 · Smooth(0.5).
        /// </summary>
        private static float MenuRamStroke(float t)
        {
            float phase = MenuRamPhase(t);
            if (phase < 0.7f) { return -1.3f * Smooth(phase / 0.7f); }
            if (phase < 0.78f) { return Mathf.Lerp(-1.3f, 0.5f, Seg(phase, 0.7f, 0.78f)); }
            return Mathf.Lerp(0.5f, 0f, Smooth(Seg(phase, 0.78f, 1f)));
        }

        private void MenuSoldiers(float t)
        {
            // Attackers are handed out by this running index in a fixed order: trebuchet crews,
            // ladder climbers, ram pushers, tower crew, then runners. Changing any count shifts
            // every later role.
            int index = 0;

            // Crews beside each trebuchet, cheering on the beat of each shot.
            for (int shot = 0;
                 shot < _p.Trebuchets.Count && shot < 2;
                 shot++)
            {
                Vector3 root = TrebuchetAt(shot);
                // Uses the same launch timing as MenuEngines. The cheer weight rises 0.7–1.1 s
                // after launch and falls 3–3.5 s after.
                float offset = (float)shot * 9f * 0.5f;
                float launch = Mathf.Floor((t - offset) / 9f)
                               * 9f + offset + 1f;
                float cheer = Smooth(Seg(t, launch + 0.7f, launch + 1.1f))
                              * (1f - Smooth(Seg(t, launch + 3f, launch + 3.5f)));
                Soldier(A(index++),
                        Siege(root + new Vector3(-4f, 0f, 1.6f)), 20f,
                        BodyPose.Lerp(Idle(t, new Vector3(-20f, 0f, 0f), 1 + shot),
                                      Cheer(t, 1 + shot), cheer),
                        Vector3.zero, cheer, 1f);
                Soldier(A(index++),
                        Siege(root + new Vector3(4f, 0f, 3.4f)), -15f,
                        BodyPose.Lerp(Idle(t, new Vector3(-25f, 0f, 0f), 3 + shot),
                                      Cheer(t, 3 + shot), cheer),
                        Vector3.zero, cheer, 1f);
            }
            for (int l = 0; l < SiegeLayout.LadderXs.Length; l++)
            {
                IntroActor r = A(index++);
                if (r == null) { continue; }
                // Each climber runs a 7 s cycle, shifted 1.7 s per ladder. For l = 1 at t = 0,
                // phase = 1.7 / 7 ≈ 0.24, which is still the run-in. During the last 15% no pose
                // is set for the climber.
                float phase = Mathf.Repeat(t + l * 1.7f, 7f) / 7f;
                Vector3 foot = SiegeLayout.LadderFoot(l) + new Vector3(0f, 0.07f, 0f);
                if (phase < 0.25f)
                {
                    // The run-in starts 9 behind and 2 left of the foot. The ladder's grid block
                    // covers this start.
                    Vector3 start = new Vector3(foot.x - 2f, 0f, foot.z - 9f);
                    Vector3 at = new Vector3(foot.x, 0f, foot.z - 0.55f);
                    Soldier(r,
                            Siege(Vector3.Lerp(start, at, phase / 0.25f)), 0f,
                            Run(phase * 40f + l, new Vector3(-20f, 0f, 0f)),
                            new Vector3(12f, 0f, 0f), 0f, 1f);
                    On(r.OffHand, false);
                }
                else if (phase < 0.85f)
                {
                    // The climb height stops 1.6 short of the ladder length and is measured along
                    // the ladder's raised angle.
                    float up = Mathf.Lerp(0f, SiegeLayout.LadderLength - 1.6f,
                                          Seg(phase, 0.25f, 0.85f));
                    Vector3 on = foot
                                 + Quaternion.Euler(
                                       SiegeBattleGeometry.LadderRaisedAngle, 0f, 0f)
                                   * Vector3.up * up;
                    Soldier(r,
                            Siege(on + new Vector3(0f, 0f, -0.55f)), 0f,
                            Climb(up * 4.5f),
                            new Vector3(SiegeBattleGeometry.LadderRaisedAngle, 0f, 0f),
                            0f, 1f);
                    On(r.Weapon, false);
                    On(r.OffHand, false);
                }
            }
            // Four pushers stand in two rows. crew / 2 is integer division, so crews 0 and 1 take
            // the first row at ±2.9 and crews 2 and 3 stand 2.6 behind. All step back by 0.3 × the
            // ram's draw-back.
            for (int crew = 0; crew < 4; crew++)
            {
                IntroActor pusher = A(index++);
                if (pusher == null) { continue; }
                float back = MenuRamBack(t);
                Vector3 station = new Vector3(
                    ((crew % 2 == 0) ? -1f : 1f) * 2.9f,
                    0f,
                    SiegeLayout.RamDockZ - 1f - (crew / 2) * 2.6f + 0.3f * back);
                BodyPose heave = Bp(
                    Lp(-95f, 12f, 35f, 0f),
                    Lp(-95f, 12f, 35f, 0f),
                    Lp(-20f - 10f * back, 6f, 25f, 0f),
                    Lp(15f, 6f, 5f, 0f),
                    new Vector3(-10f, 0f, 0f));
                Soldier(pusher, Siege(station), 0f, heave,
                        new Vector3(18f, 0f, 0f), 0f, 1f);
                On(pusher.Weapon, false);
                On(pusher.OffHand, false);
            }
            // Three crew stand 2.6 apart, 4.9 behind Towers[0]. A null actor or tower still
            // consumes its index.
            SiegeTowerRig counterTower = _siegeGeometry.Towers[0];
            for (int k = 0; k < 3; k++)
            {
                IntroActor crop = A(index++);
                if (crop == null || counterTower == null) { continue; }
                Vector3 at = counterTower.Root.localPosition
                             + new Vector3(-2.6f + k * 2.6f, 0f, -4.9f);
                Soldier(crop, Siege(at), 0f, Idle(t, new Vector3(-15f, 0f, 0f), k + 5),
                        Vector3.zero, PlayerPoleFoot, 1f);
            }
            // Every remaining attacker becomes a runner with its own route number. Starts are
            // staggered by 2.3 s per route, and the cycle length is MenuRunEvery.
            int route = 0;
            while (index < _attackers.Count)
            {
                IntroActor runner = A(index++);
                List<Vector3> lane = MenuRoute(route);
                // route still advances when skipped, so each runner keeps the route matching its
                // order.
                if (runner == null || lane == null) { route++; continue; }
                float cover = RouteLength(lane);
                float stagger = route * 2.3f;
                float cycleStart = Mathf.Floor((t + stagger) / MenuRunEvery)
                                   * MenuRunEvery - stagger;
                float arrival = cycleStart + cover / MenuRunSpeed;
                // During the last 0.6 s of each cycle the runner gets no pose.
                if (t > cycleStart + MenuRunEvery - 0.6f) { route++; continue; }
                // along is clamped to the route length, so after arrival the runner holds the
                // route's end point.
                float along = Mathf.Clamp(t - cycleStart, 0f, arrival - cycleStart)
                              * MenuRunSpeed;
                Vector3 at = AlongRoute(lane, along, out Vector3 heading);
                if (t < arrival)
                {
                    // The small vertical bob follows stride phase, and the yaw faces along the
                    // route heading via Atan2(x, z).
                    float stride = 0.06f
                        * Mathf.Abs(Mathf.Sin(along * 2.2f + route));
                    Soldier(runner, Siege(at + Vector3.up * stride),
                            Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg,
                            Run(along * 2.2f + route, new Vector3(-6f, 0f, 0f)),
                            new Vector3(12f, 0f, 0f), 0.2f, 1f);
                }
                else
                {
                    Soldier(runner, Siege(at), 0f,
                            Cheer(t, route), Vector3.zero, 1f, 1f);
                }
                route++;
            }
            // Posts are computed once, on the first call, by spreading the defenders evenly over
            // the crenel centres. For example, 20 crenels and 4 defenders give indices RoundToInt
            // of 2.5, 7.5, 12.5 and 17.5. Halves round to even, so the indices are 2, 8, 12 and
            // 18.
            if (_menuPosts == null)
            {
                List<float> all = SiegeLayout.CrenelCentres(false, false, true, true);
                _menuPosts = new List<float>();
                // At least 1, so an empty defender list never divides by zero.
                int brothers = Mathf.Max(1, _defenders.Count);
                for (int i = 0; i < brothers && all.Count > 0; i++)
                {
                    _menuPosts.Add(all[Mathf.Min(all.Count - 1,
                        Mathf.RoundToInt((i + 0.5f) * all.Count / brothers))]);
                }
            }
            for (int i = 0; i < _defenders.Count && i < _menuPosts.Count; i++)
            {
                IntroActor brother = D(i);
                if (brother == null) { continue; }
                // Defenders stand on the wall at height 8 and face 180°, toward the attackers.
                Vector3 post = new Vector3(_menuPosts[i], 8f, -1.3f);
                // Kind 3 draws on a 1.25 s cycle from t * 0.8. The others blend idle into cheer
                // with a slow sine.
                BodyPose standing = brother.WeaponKind == 3
                    ? Draw(t, Mathf.Repeat(t * 0.8f + i * 0.37f, 1f), i)
                    : BodyPose.Lerp(Idle(t, new Vector3(20f, 0f, 0f), i),
                                    Cheer(t, i),
                                    0.5f + 0.5f * Mathf.Sin(t * 0.7f + i));
                Soldier(brother, Siege(post), 180f, standing,
                        Vector3.zero, (brother.WeaponKind == 3) ? 0f : 1f, 1f);
            }
        }

        private void MenuCamera(float t)
        {
            // Side sway has a 70 s period over ±34. A 110 s cycle moves the eye between far and
            // high (z -92, y 16) and near and low (z -56, y 11), with the field of view widening
            // from 40 to 46 as it nears.
            float angle = Mathf.Sin(t * 2f * Mathf.PI / 70f);
            float height = 0.5f - 0.5f * Mathf.Cos(t * 2f * Mathf.PI / 110f);
            Vector3 eye = new Vector3(34f * angle,
                                      Mathf.Lerp(16f, 11f, height) + 0.6f * Mathf.Sin(t * 0.23f),
                                      Mathf.Lerp(-92f,
                                                 -56f,
                                                 height));
            Vector3 look = new Vector3(14f * angle, 6.5f, -4f);
            Shoot(Siege(eye), Siege(look),
                  Mathf.Lerp(40f, 46f, height), 0f);
        }

        /// <summary>
        /// The cell count spans from GridMinX to x = 86 and from GridMinZ to z = -6, with +1 so the
        /// far edge has a cell.
        /// </summary>
        private int GridW { get { return Mathf.CeilToInt((86f - GridMinX) / GridCell) + 1; } }
        private int GridH { get { return Mathf.CeilToInt((-6f - GridMinZ) / GridCell) + 1; } }

        /// <summary>
        /// Marks cells blocked under static siege colliders, skipping ground colliders and anything
        /// under a tower, ladder or ram. Those pieces are then blocked by hand-placed rectangles at
        /// their menu poses instead.
        /// </summary>
        private void MenuWalkGrid()
        {
            _menuBlocked = new bool[GridW, GridH];
            var movers = new List<Transform>();
            foreach (SiegeTowerRig t in _siegeGeometry.Towers)
            {
                if (t != null) { movers.Add(t.Root); }
            }
            foreach (Transform m in _siegeGeometry.Ladders)
            {
                if (m != null) { movers.Add(m); }
            }
            if (_siegeGeometry.RamRoot != null) { movers.Add(_siegeGeometry.RamRoot); }
            var drawn = new HashSet<Collider>(_siegeGeometry.GroundColliders);
            foreach (Collider c in _siegeGeometry.Root.GetComponentsInChildren<Collider>(true))
            {
                if (c == null || drawn.Contains(c) || movers.Exists(m => c.transform.IsChildOf(m))) { continue; }
                if (!LocalBounds(c, out Vector3 min, out Vector3 max)) { continue; }
                // Skips colliders entirely above 2.2 or below 0.25, and any wider than 120 on x or
                // z.
                if (min.y > 2.2f || max.y < 0.25f || max.x - min.x > 120f || max.z - min.z > 120f) { continue; }
                BlockRect(min.x, min.z, max.x, max.z);
            }

            float towerHalfW = 3.5f;
            float towerHalfD = 3.5f;
            // The parked tower's block reaches 2.2 further back, so it also covers the crew posed
            // 4.9 behind it.
            BlockRect(SiegeLayout.TowerLaneX(-1) - towerHalfW, -30f - towerHalfD - 2.2f,
                      SiegeLayout.TowerLaneX(-1) + towerHalfW, -30f + towerHalfD);
            BlockRect(SiegeLayout.TowerLaneX(1) - towerHalfW, SiegeLayout.TowerDockCenter - towerHalfD,
                      SiegeLayout.TowerLaneX(1) + towerHalfW, SiegeLayout.TowerDockCenter + towerHalfD);
            // The ram's block reaches 4 further back to take in both rows of pushers.
            BlockRect(-3.6f, SiegeLayout.RamDockZ - 4.5f - 4f, 3.6f, SiegeLayout.RamDockZ + 4.5f);
            for (int z = 0; z < 2; z++)
            {
                Vector3 tr = TrebuchetAt(z);
                BlockRect(tr.x - 5.5f, tr.z - 7f, tr.x + 5.5f, tr.z + 5f);
            }
            foreach (float side in new[] { -1f, 1f })
            {
                BlockRect(side * 66f - 0.6f, -84.6f, side * 66f + 0.6f, -83.4f);
                BlockRect(side * 68.5f - 1.6f, -44.6f, side * 68.5f + 1.6f, -41.4f);
                BlockRect(side * 68.5f - 2.2f, -60.2f, side * 68.5f + 2.2f, -55.8f);
                BlockRect(side * 69f - 2.2f, -35.2f, side * 69f + 2.2f, -30.8f);
                for (int i = 0; i < 6; i++) { BlockRect(side * 80.5f - 1.6f, -88 + i * 15 - 1, side * 81.5f + 1.6f, -88 + i * 15 + 1); }
            }
            for (int l = 0; l < SiegeLayout.LadderXs.Length; l++)
            {
                Vector3 foot = SiegeLayout.LadderFoot(l);
                // The block extends 10 behind the foot and 3.6 to the left, covering the climbers'
                // run-in path.
                BlockRect(foot.x - 3.6f, foot.z - 10f, foot.x + 1.6f, foot.z + 1f);
            }
        }

        /// <summary>
        /// Takes the collider's local box and transforms its eight corners into _siegeSet space,
        /// returning their axis-aligned min and max, so rotated shapes give a larger box. Other
        /// collider types, and mesh colliders without a mesh, return false.
        /// </summary>
        private bool LocalBounds(Collider c, out Vector3 min, out Vector3 max)
        {
            min = max = Vector3.zero;
            Vector3 center, size;
            switch (c)
            {
                case BoxCollider box:
                    center = box.center;
                    size = box.size;
                    break;
                case MeshCollider mesh when mesh.sharedMesh != null:
                    center = mesh.sharedMesh.bounds.center;
                    size = mesh.sharedMesh.bounds.size;
                    break;
                case SphereCollider sphere:
                    center = sphere.center;
                    size = Vector3.one * sphere.radius * 2f;
                    break;
                case CapsuleCollider capsule:
                    center = capsule.center;
                    size = new Vector3(capsule.radius * 2f, capsule.height, capsule.radius * 2f);
                    break;
                default:
                    return false;
            }
            Matrix4x4 toStage = _siegeSet.worldToLocalMatrix * c.transform.localToWorldMatrix;
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = -min;
            // Bits of i choose the sign per axis: bit 0 for x, bit 1 for y, bit 2 for z. For
            // example, i = 5 gives (+, -, +).
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = center + Vector3.Scale(size * 0.5f,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 p = toStage.MultiplyPoint3x4(corner);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            return true;
        }

        /// <summary>
        /// Widens the rectangle by GridMargin and converts it to cells with floor and ceil, so
        /// partly covered cells count as blocked. A rectangle wholly off the grid clamps to an
        /// empty range and marks nothing.
        /// </summary>
        private void BlockRect(float minX, float minZ, float maxX, float maxZ)
        {
            int x0 = Mathf.Max(0, Mathf.FloorToInt((minX - GridMargin - GridMinX) / GridCell));
            int x1 = Mathf.Min(GridW - 1, Mathf.CeilToInt((maxX + GridMargin - GridMinX) / GridCell));
            int z0 = Mathf.Max(0, Mathf.FloorToInt((minZ - GridMargin - GridMinZ) / GridCell));
            int z1 = Mathf.Min(GridH - 1, Mathf.CeilToInt((maxZ + GridMargin - GridMinZ) / GridCell));
            for (int x = x0; x <= x1; x++) { for (int z = z0; z <= z1; z++) { _menuBlocked[x, z] = true; } }
        }

        private Vector2Int Cell(Vector3 p)
        {
            // Rounds to the nearest cell, so points off the grid map to edge cells.
            return new Vector2Int(
                Mathf.Clamp(Mathf.RoundToInt((p.x - GridMinX) / GridCell), 0, GridW - 1),
                Mathf.Clamp(Mathf.RoundToInt((p.z - GridMinZ) / GridCell), 0, GridH - 1));
        }

        private Vector3 CellPoint(Vector2Int c)
        {
            return new Vector3(GridMinX + c.x * GridCell, 0f, GridMinZ + c.y * GridCell);
        }

        private bool Free(Vector2Int c)
        {
            // Cells outside the grid count as blocked.
            return c.x >= 0 && c.y >= 0 && c.x < GridW && c.y < GridH && !_menuBlocked[c.x, c.y];
        }

        /// <summary>The nearest walkable cell, searched in growing square rings out to
        /// ten cells from the point.</summary>
        private bool NearestFree(Vector3 p, out Vector2Int found)
        {
            // Each ring is the Chebyshev square at that distance. Ring 0 is the start cell itself.
            // Within a ring, the lowest dx, then the lowest dz, wins.
            Vector2Int start = Cell(p);
            found = start;
            for (int ring = 0; ring <= 10; ring++)
            {
                for (int dx = -ring; dx <= ring; dx++)
                {
                    for (int dz = -ring; dz <= ring; dz++)
                    {
                        if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != ring) { continue; }
                        Vector2Int c = new Vector2Int(start.x + dx, start.y + dz);
                        if (Free(c)) { found = c; return true; }
                    }
                }
            }
            // If no free cell lies within ten rings, found stays at the start cell.
            return false;
        }

        /// <summary>A route for one runner across the walk grid, cached per runner, or
        /// null when none can be found.</summary>
        private List<Vector3> MenuRoute(int i)
        {
            // Any stored result is returned as is, including null, so a failed route is never
            // searched again.
            if (_menuRoutes.TryGetValue(i, out List<Vector3> cached)) { return cached; }
            cached = null;
            // Without the grid, null is cached for good. This is why BuildMenu builds the grid
            // before warming routes.
            if (_menuBlocked == null) { _menuRoutes[i] = null; return null; }
            // Even runners take the -x flank and odd runners the +x flank. Starts lie at |x|
            // 74..78, z -54..-40, and goals near the wall at |x| 6..70, z -13..-9.
            int side = i % 2 == 0 ? -1 : 1;
            Vector3 start = new Vector3(side * (74f + 4f * Hash(i, 2)), 0f, -54f + 14f * Hash(i, 3));
            Vector3 goal = new Vector3(side * (6f + 64f * Hash(i, 4)), 0f,
                -9f - 4f * Hash(i, 5));
            foreach (List<Vector3> taken in _menuRoutes.Values)
            {
                // For each cached route ending within 2.2 of the goal, the goal moves 1.6 further
                // back in z, so arriving runners spread out.
                if (taken != null && (taken[taken.Count - 1] - goal).sqrMagnitude < 2.2f * 2.2f) { goal.z -= 1.6f; }
            }
            if (NearestFree(start, out Vector2Int s) && NearestFree(goal, out Vector2Int e))
            {
                cached = FindPath(s, e);
            }
            // The result is cached even when it is null.
            _menuRoutes[i] = cached;
            return cached;
        }
    }
}
