/*
 * Builds the meshes for the intro scene's props and stores them on an IntroProps. The props are a
 * hill strewn with rocks, weapons, shields, helmets and coins, a throne, a crown, a glowing disc,
 * eight banners and a fire set. Each prop is a Piece whose lambda appends geometry to a Batch.
 * Placement on the hill asks PadStandableHere and PadNormalAt for ground height and normal by
 * bearing and radius, with bearing measured as x = sin, z = cos. Variation comes from H(i, k) with
 * fixed keys, and flames use System.Random seeded with 61, so every build yields the same layout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : IDisposable
{
        /// <summary>
        /// Fills HillTop, Hill, Throne, Crown, Sun, Banners and BannerCloths on p; BuildFireSet
        /// fills the fire fields separately.
        /// </summary>
        private void BuildDreamProps(IntroProps p)
        {
            // Matches the summit of the two stacked frustums below: 1.6 for the first tier plus
            // 3.4 - 1.6 = 1.8 for the second.
            p.HillTop = 3.4f;
            p.Hill = Piece("Intro hill", b =>
            {
                Frustum(b, SiegeMat.Dirt, V(0, 0, 0), 9.0f, KeepYard, 1.6f, 16);
                // The second tier starts at y 1.6, where the first ends, and narrows from KeepYard
                // to StairGuardFootClear.
                Frustum(b, SiegeMat.Dirt, V(0, 1.6f, 0), KeepYard, StairGuardFootClear, 3.4f - 1.6f, 16, true);
                // Fourteen rocks sit on evenly spaced bearings (i * 2π / 14), shifted by H, at
                // range 4.5 + 3.5 * H(i, 4). Each is sunk 0.08 below the pad surface; seeds 900 +
                // i give each rock its own shape.
                for (int i = 0; i < 14; i++)
                {
                    float bearing = i * Mathf.PI * 2 / 14 + H(i, 3) * 0.3f;
                    float range = 4.5f + 3.5f * H(i, 4);
                    Pebble(b, SiegeMat.Rock, V(Mathf.Sin(bearing) * range, PadStandableHere(WrapRadians(bearing), range) - 0.08f, Mathf.Cos(bearing) * range),
                        V(0.7f, 0.45f, 0.6f) * (0.7f + 0.8f * H(i, 5)), 900 + i);
                }
                // Each model is built once into its own Batch and then stamped several times by
                // EmitTransformed with a different position, rotation and scale.
                var sway = new Batch(); SwordModel(sway);
                var mace = new Batch(); AxeModel(mace);
                var lance = new Batch(); SpearModel(lance);
                var pavise = new Batch(); ShieldModel(pavise, 0.40f, SiegeMat.PaintedBlue);
                var roundel = new Batch(); ShieldModel(roundel, 0.36f, SiegeMat.Beam);
                var ironcap = new Batch(); HelmetModel(ironcap);
                // Twelve stuck weapons; i % 3 chooses sword, spear or axe, so there are four of
                // each.
                for (int i = 0; i < 12; i++)
                {
                    float bearing = i * Mathf.PI * 2 / 12 + 0.2f;
                    float dist = 3f + 4.5f * H(i, 7);
                    Vector3 foot = V(Mathf.Sin(bearing) * dist, PadStandableHere(WrapRadians(bearing), dist) - 0.05f, Mathf.Cos(bearing) * dist);
                    // Lean is a unit vector near straight up; larger horizontal terms tilt it
                    // further from vertical.
                    Vector3 lean = V((H(i, 8) - 0.5f) * 0.7f, 1.0f, (H(i, 10) - 0.5f) * 0.7f).normalized;
                    Quaternion spin = Quaternion.Euler(0, H(i, 9) * 360, 0);
                    // Sword and axe map their local up onto -lean with the pivot raised along
                    // lean, so they hang down toward the foot. The spear maps up onto +lean with
                    // its pivot 0.2 below the foot.
                    if (i % 3 == 0)
                        EmitTransformed(b, sway, foot + lean * 0.78f, Quaternion.FromToRotation(Vector3.up, -lean) * spin, 1.4f);
                    else if (i % 3 == 1)
                        EmitTransformed(b, lance, foot - lean * 0.2f, Quaternion.FromToRotation(Vector3.up, lean) * spin, 1.1f);
                    else
                        EmitTransformed(b, mace, foot + lean * 0.6f, Quaternion.FromToRotation(Vector3.up, -lean) * spin, 1.3f);
                    // Gear lies 0.3 rad further round and 0.2 further out than its weapon.
                    float ga = WrapRadians(bearing + 0.3f);
                    float gd = dist + 0.2f;
                    if (i % 2 == 0)
                    {
                        // Even items snap to the centre of one of 16 equal sectors: ga = 1.0 gives
                        // floor(1.0 / 0.3927) = 2, so (2 + 0.5) * 0.3927 ≈ 0.982 rad.
                        ga = (Mathf.Floor(ga / (Mathf.PI * 2f / 16f)) + 0.5f) * (Mathf.PI * 2f / 16f);
                        // Where PadCover is under 5.5 the radius is held to 2.9–4.8; otherwise it
                        // is pushed out to at least 6.2.
                        gd = PadCover(ga, gd) < 5.5f ? Mathf.Clamp(gd, 2.9f, 4.8f) : Mathf.Max(gd, 6.2f);
                    }
                    Vector3 gp = V(Mathf.Sin(ga) * gd, PadStandableHere(ga, gd), Mathf.Cos(ga) * gd);
                    Vector3 gn = PadNormalAt(ga, gd);
                    Vector3 gb = V(Mathf.Sin(ga), 0, Mathf.Cos(ga));
                    if (i % 2 == 0)
                    {
                        // LookRotation(gn, -gb) lays the shield face along the ground normal with
                        // its up pointing toward the hill centre. A random spin about that normal
                        // follows, and the 0.045 lift along the normal keeps it off the surface.
                        Quaternion gr = Quaternion.AngleAxis(H(i, 12) * 360f, gn) * Quaternion.LookRotation(gn, -gb);
                        // Only even i reach here: i = 0, 4 and 8 take the blue pavise, and i = 2,
                        // 6 and 10 the smaller round shield.
                        EmitTransformed(b, i % 4 == 0 ? pavise : roundel, gp + gn * 0.045f, gr, 1.3f);
                    }
                    else
                        EmitTransformed(b, ironcap, gp + V(0, 0.05f, 0), Quaternion.Euler((H(i, 13) - 0.5f) * 50, H(i, 14) * 360, 70 + 40f * H(i, 15)), 1.3f);
                }
                // Twenty-six coins spread from radius ArchRise outward, raised 0.005 above the
                // ground.
                for (int i = 0; i < 26; i++)
                {
                    float a = -0.9f + 1.8f * H(i, 21);
                    float r = ArchRise + 1.4f * H(i, 22);
                    // Coins lie within ±0.9 rad of -z. The point is x = sin a, z = -cos a, so its
                    // bearing in the x = sin, z = cos convention used by PadStandableHere is
                    // Atan2(sin a, -cos a).
                    Vector3 c = V(Mathf.Sin(a) * r, PadStandableHere(WrapRadians(Mathf.Atan2(Mathf.Sin(a), -Mathf.Cos(a))), r) + 0.005f, -Mathf.Cos(a) * r);
                    // The first four coins are flattened gold lumps; the rest are thin tilted
                    // lathed discs.
                    if (i < 4)
                        Ball(b, SiegeMat.Gold, c, V(0.32f, 0.13f, 0.28f) * (0.7f + 0.5f * H(i, 23)), 4, 10, null, 0.08f, 30 + i);
                    else
                        Lathe(b, SiegeMat.Gold, c, Quaternion.Euler(H(i, 24) * 70 - 35, 0, H(i, 25) * 70 - 35) * Vector3.up, new[]
                        {
                            new Vector2(0, 0), new Vector2(StoneGap, 0), new Vector2(0.08f, 0.015f),
                            new Vector2(StoneGap, 0.03f), new Vector2(0, 0.03f),
                        }, 10);
                }
            }, false, true);
            // The throne is built from two stone steps, a rug runner, a wooden seat with cushion,
            // and a wooden back with a rug panel 0.125 in front of it. A gold sunburst sits at the
            // top.
            p.Throne = Piece("Intro throne", b =>
            {
                Quaternion level = Quaternion.identity;
                BevelBox(b, SiegeMat.CastleStone, V(0, StoneGap, 0), level, V(2.4f, 0.14f, ArchRise), 0.05f);
                BevelBox(b, SiegeMat.CastleStone, V(0, 0.21f, 0.05f), level, V(2.0f, 0.14f, 1.8f), 0.05f);
                BevelBox(b, SiegeMat.Rug, V(0, 0.285f, -0.45f), level, V(0.95f, 0.012f, ArchDepth), 0.004f);
                BevelBox(b, SiegeMat.Beam, V(0, 0.45f, 0.02f), level, V(1.3f, 0.34f, 1.05f), 0.07f);
                Ball(b, SiegeMat.Rug, V(0, 0.64f, -0.04f), V(0.56f, StoneGap, 0.44f), 4, 14);
                Blade(b, SiegeMat.Beam, V(0, 0, 0.5f), Vector3.right, Vector3.up, FlameProfile(1.3f, 0.6f, 2.55f), new Vector2(0, StoneDoorHalf), 0.22f, 0.22f);
                Blade(b, SiegeMat.Rug, V(0, 0, 0.375f), Vector3.right, Vector3.up, FlameProfile(ArchDepth, 0.78f, 2.25f), new Vector2(0, StoneDoorHalf), 0.03f, 0.03f);
                Ring(b, SiegeMat.Gold, V(0, 2.62f, 0.5f), Vector3.forward, 0.17f, 0.045f, 14, 5, 1);
                Ball(b, SiegeMat.Gold, V(0, 2.62f, 0.5f), V(0.12f, 0.12f, StoneGap), 5, 10);
                // Eight spikes at 45° steps in the xy plane start at 0.20 from the sunburst
                // centre, just outside the 0.17 ring, and taper to a point over 0.14.
                for (int r = 0; r < 8; r++)
                {
                    float a = r * Mathf.PI / 4;
                    Vector3 dir = V(Mathf.Cos(a), Mathf.Sin(a), 0);
                    Lathe(b, SiegeMat.Gold, V(0, 2.62f, 0.5f) + dir * 0.20f, dir, new[]
                    {
                        new Vector2(0.05f, 0), new Vector2(0, 0.14f),
                    }, 6);
                }

                // Mirrors posts, knobs, armrests, arm pads, front balls and front legs to both
                // sides of the seat.
                foreach (float side in new[] { -1f, 1f })
                {
                    Lathe(b, SiegeMat.Gold, V(side * 0.7f, 0.28f, 0.5f), Vector3.up, new[]
                    {
                        new Vector2(0.11f, 0), new Vector2(0.08f, 0.12f), new Vector2(StoneGap, ArchDepth), new Vector2(0.1f, 1.0f),
                        new Vector2(StoneGap, 1.1f), new Vector2(0.065f, ArchRise), new Vector2(0.1f, StairGuardFootClear), new Vector2(StoneBevel, 2.3f),
                    }, 10, false, true);
                    GoldKnob(b, V(side * 0.7f, 2.58f, 0.5f), 0.1f);
                    // The armrest runs front to back at y 0.92, from z 0.45 to -0.44.
                    BevelBeam(b, SiegeMat.Beam, V(side * 0.66f, 0.92f, 0.45f),
                        V(side * 0.66f, 0.92f, -0.44f), 0.16f, 0.12f, Vector3.up, 0.04f);
                    Ball(b, SiegeMat.Rug, V(side * 0.66f, 1f, 0f), V(0.08f, 0.04f, 0.4f), 3, 10);
                    Ball(b, SiegeMat.Gold, V(side * 0.66f, TabsBridgeRise, -0.5f), Vector3.one * 0.085f, 5, 9);
                    Lathe(b, SiegeMat.Beam, V(side * 0.66f, ArchRing, -0.42f), Vector3.up, new[]
                    {
                        new Vector2(StoneBevel, 0), new Vector2(0.045f, 0.15f), new Vector2(StoneBevel, 0.3f), new Vector2(0.05f, 0.37f),
                    }, 8);
                }
            }, false, true);
            // The crown is sized around a 0.2 radius and sits on its own origin.
            p.Crown = Piece("Intro crown", b =>
            {
                Lathe(b, SiegeMat.Gold, Vector3.zero, Vector3.up, new[]
                {
                    new Vector2(0.2f, 0), new Vector2(0.207f, 0.03f), new Vector2(0.218f, 0.11f),
                }, 16);
                // This profile runs top to bottom, the reverse of the outer band, and forms the
                // band's inner wall.
                Lathe(b, SiegeMat.Gold, Vector3.zero, Vector3.up, new[]
                {
                    new Vector2(0.205f, 0.11f), new Vector2(0.19f, 0),
                }, 16);
                // Beads ring the lower rim at y 0.008 and the upper rim at y 0.112.
                Ring(b, SiegeMat.Gold, V(0, 0.008f, 0), Vector3.up, 0.203f, 0.014f, 18, 5);
                Ring(b, SiegeMat.Gold, V(0, 0.112f, 0), Vector3.up, 0.215f, 0.012f, 18, 5);
                // Six points stand 60° apart on the rim; each carries a ball 0.135 above its base.
                for (int i = 0; i < 6; i++)
                {
                    float angle = i * Mathf.PI * 2 / 6;
                    Vector3 dir = V(Mathf.Sin(angle), 0, Mathf.Cos(angle));
                    Vector3 pos = dir * 0.214f + V(0, 0.11f, 0);
                    Lathe(b, SiegeMat.Gold, pos, Vector3.up, new[]
                    {
                        new Vector2(0.045f, 0), new Vector2(0.03f, StoneBevel), new Vector2(0.008f, 0.12f),
                    }, 6);
                    Ball(b, SiegeMat.Gold, pos + V(0, 0.135f, 0), Vector3.one * 0.024f, 4, 7);
                    // Jewels sit 30° round from each point, between neighbours, and alternate
                    // between two materials. LookRotation(inner) turns each one outward.
                    float off = angle + Mathf.PI / 6;
                    Vector3 inner = V(Mathf.Sin(off), 0, Mathf.Cos(off));
                    Ball(b, i % 2 == 0 ? SiegeMat.Beam : SiegeMat.Rug, inner * 0.222f + V(0, 0.058f, 0), V(0.024f, 0.028f, 0.014f), 4, 8, Quaternion.LookRotation(inner));
                }
            }, false, true);
            // A glowing disc of radius 14 and 0.1 thickness.
            p.Sun = Piece("Intro sun", b => Frustum(b, SiegeMat.Glow, Vector3.zero, 14.0f, 14.0f, 0.1f, 28, true, true), false, false);
            // A 90° turn about x carries the disc's axis from y onto z, so the disc stands upright
            // facing along z.
            p.Sun.localRotation = Quaternion.Euler(90, 0, 0);
            for (int i = 0; i < 8; i++)
            {
                // A for loop shares one variable across iterations, so this copy gives each lambda
                // its own index.
                int flutter = i;
                var pole = Piece("Intro kingdom banner " + i, b =>
                {
                    // The crossbar at y 5.9 spans x -1 to 1 just behind the pole, with gold balls
                    // capping both ends.
                    Log(b, SiegeMat.Beam, V(0, 0, 0), V(0, RingHouseDepth, 0), 0.07f, 8, true, SiegeMat.BeamEnd);
                    Ring(b, SiegeMat.Gold, V(0, KeepYard, 0), Vector3.up, 0.075f, 0.02f, 10, 4);
                    Log(b, SiegeMat.Beam, V(-1f, 5.9f, -0.06f), V(1f, 5.9f, -0.06f), 0.05f, 7);
                    foreach (float side in new float[] { -1, 1 })
                        Ball(b, SiegeMat.Gold, V(side * 1.04f, 5.9f, -0.06f), Vector3.one * 0.07f, 4, 8);
                    GoldKnob(b, V(0, RingHouseDepth, 0), 0.11f);
                }, false, true);
                // The cloth's top edge at y 5.85, z -0.1 hangs just under and behind the crossbar.
                var cloth = Piece("Intro kingdom banner cloth " + i, b => BannerCloth(b, V(0, 5.85f, -0.1f), 1.8f, 2.8f, flutter), false, true);
                // Passing false keeps the cloth's local placement, so it moves with its pole.
                cloth.SetParent(pole, false);
                p.Banners.Add(pole);
                p.BannerCloths.Add(cloth.GetComponent<Renderer>());
            }
        }

        /// <summary>
        /// The banner is a quad tl-tr-br-mid plus the triangle tl-mid-bl. Together they cut a
        /// V-notch whose tip sits at 82% of the height, mid-width. Both parts are emitted once with
        /// each normal so the cloth shows from either side.
        /// </summary>
        private static void BannerCloth(Batch b, Vector3 top, float width, float height, int seed)
        {
            float half = width * 0.5f;
            Vector3 tl = top + V(-half, 0, 0), tr = top + V(half, 0, 0);
            Vector3 bl = top + V(-half, -height, 0), br = top + V(half, -height, 0);
            Vector3 mid = top + V(0, -height * 0.82f, 0);
            Face(b, SiegeMat.Canvas, Vector3.back, tl, tr, br, mid);
            Face(b, SiegeMat.Canvas, Vector3.back, tl, mid, bl);
            Face(b, SiegeMat.Canvas, Vector3.forward, tl, tr, br, mid);
            Face(b, SiegeMat.Canvas, Vector3.forward, tl, mid, bl);
            // A gold diamond is centred 42% down with half-width 0.2 * width and half-height 1.3
            // times that. For width 1.8 that is 0.36 by 0.468.
            Vector3 center = top + V(0, -height * 0.42f, -0.02f);
            float underlap = width * 0.2f;
            Face(b, SiegeMat.Gold, Vector3.back, center + V(0, underlap * 1.3f, 0), center + V(underlap, 0, 0), center + V(0, -underlap * 1.3f, 0), center + V(-underlap, 0, 0));
            // The front diamond is 0.04 ahead of the back one, putting the two 0.02 either side of
            // the cloth plane.
            Face(b, SiegeMat.Gold, Vector3.forward, center + V(0, underlap * 1.3f, 0.04f), center + V(underlap, 0, 0.04f), center + V(0, -underlap * 1.3f, 0.04f), center + V(-underlap, 0, 0.04f));
        }

        /// <summary>
        /// Three flat flame blades stand about 60° apart around the vertical axis. Each is a leaf
        /// outline in the plane of w and up, filled as a fan from an inner apex at height 0.32.
        /// </summary>
        private static void FlameTongue(Batch b, int seed)
        {
            for (int t = 0; t < 3; t++)
            {
                float bearing = t * Mathf.PI / 3f + H(seed, t) * 0.4f;
                Vector3 w = V(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing));
                Vector3 tan = Vector3.Cross(w, Vector3.up);
                var profile = new System.Collections.Generic.List<Vector3>();
                for (int i = 0; i <= 9; i++)
                {
                    float frac = i / 9f;
                    // Girth is zero at base and tip. It peaks where frac^0.62 = 0.5, at frac ≈
                    // 0.327, with 0.34 * (1 - 0.35 * 0.327) ≈ 0.30.
                    float girth = 0.34f * Mathf.Sin(Mathf.PI * Mathf.Pow(frac, 0.62f)) * (1f - 0.35f * frac);
                    // The bend grows with frac², so only the upper blade sways to one side.
                    float edge = 0.14f * frac * frac * (H(seed, 7 + t) - 0.5f) * 2f;
                    profile.Add(w * (edge + girth) + Vector3.up * frac);
                }
                // This walks back down the other edge, closing the outline into 20 points.
                for (int i = 9; i >= 0; i--)
                {
                    float frac = i / 9f;
                    float girth = 0.34f * Mathf.Sin(Mathf.PI * Mathf.Pow(frac, 0.62f)) * (1f - 0.35f * frac);
                    float edge = 0.14f * frac * frac * (H(seed, 7 + t) - 0.5f) * 2f;
                    profile.Add(w * (edge - girth) + Vector3.up * frac);
                }
                Vector3 apex = Vector3.up * 0.32f;
                for (int i = 0; i < profile.Count; i++)
                {
                    Vector3 a = profile[i], c = profile[(i + 1) % profile.Count];
                    // The tip (points 9 and 10) and the wrap from the last point to the first
                    // coincide, so they would yield degenerate triangles and are skipped.
                    if ((a - c).sqrMagnitude < 1e-8f)
                        continue;
                    Face(b, SiegeMat.Flame, tan, apex, a, c);
                    // The reverse side is shifted 0.002 along tan so the two faces don't share one
                    // plane.
                    Face(b, SiegeMat.Flame, -tan, apex, a + tan * 0.002f, c + tan * 0.002f);
                }
            }
        }

        /// <summary>
        /// Every fire-set piece is parented under one new transform on Root's layer, so the whole
        /// set can be handled as one object.
        /// </summary>
        private void BuildFireSet(IntroProps p)
        {
            var set = new GameObject("Intro fire set").transform;
            set.gameObject.layer = Root.layer;
            set.SetParent(Root.transform, false);
            p.FireSet = set;
            // This is also the height passed to the central rock frustum below.
            p.CragTop = 1.6f;
            Piece("Intro scorched ground", b =>
            {
                // The mud disc runs from y -0.6 to 0, so the ground top is at 0.
                Frustum(b, SiegeMat.Mud, V(0, -0.6f, 0), 120.0f, 120.0f, 0.6f, 32, true);
                Frustum(b, SiegeMat.Rock, V(0, 0, 0), 3.2f, 1.1f, p.CragTop, 9, true, false, 0.3f);
                for (int i = 0; i < 7; i++)
                {
                    float bearing = i * Mathf.PI * 2 / 7 + 0.4f;
                    float dist = StairGuardFootClear + H(i, 41);
                    Rock(b, SiegeMat.Rock, V(Mathf.Sin(bearing) * dist, 0.35f, Mathf.Cos(bearing) * dist),
                        V(ArchDepth, 0.7f, ScaffoldHeight) * (0.7f + 0.6f * H(i, 42)), 4100 + i);
                }
            }, false, true).SetParent(set, false);
            // Eleven dark slabs stand on an arc from -1.25 to 1.25 rad at range 22–31, with a
            // tower at (-9, 0, 30). Each slab is turned to face the origin.
            Piece("Intro ruins", b =>
            {
                for (int i = 0; i < 11; i++)
                {
                    float along = Mathf.Lerp(-1.25f, 1.25f, i / 10f) + (H(i, 51) - 0.5f) * 0.12f;
                    float range = 22f + 9f * H(i, 52);
                    Vector3 foot = V(Mathf.Sin(along) * range, 0, Mathf.Cos(along) * range);
                    float longS = 3f + 3f * H(i, 53);
                    float thick = 3f + 4f * H(i, 54);
                    Vector3 front = (V(0, 0, 0) - foot).normalized;
                    Vector3 west = Vector3.Cross(Vector3.up, front);
                    OBox(b, SiegeMat.Shadow, foot + Vector3.up * (thick * 0.5f), west, Vector3.up, front, V(longS, thick, 3f), false);
                    float lean = longS * 0.1f * H(i, 55);
                    float cap = 1.6f + H(i, 56);
                    // A gabled cap rises from the slab top. Its peak is shifted sideways by lean
                    // and raised by cap, and its faces sit ±StoneDoorHalf along front.
                    Vector3 off = front * StoneDoorHalf;
                    Vector3 bl = foot - west * longS * 0.5f + Vector3.up * thick;
                    Vector3 br = foot + west * longS * 0.5f + Vector3.up * thick;
                    Vector3 top = foot + west * lean + Vector3.up * (thick + cap);
                    Face(b, SiegeMat.Shadow, front, bl + off, br + off, top + off);
                    Face(b, SiegeMat.Shadow, -front, bl - off, br - off, top - off);
                    Face(b, SiegeMat.Shadow, (Vector3.up - west).normalized, bl - off, bl + off, top + off, top - off);
                    Face(b, SiegeMat.Shadow, (Vector3.up + west).normalized, br - off, br + off, top + off, top - off);
                }
                Frustum(b, SiegeMat.Shadow, V(-9f, 0, 30f), 3.2f, 2.6f, 13f, 10, true);
                for (int i = 0; i < 4; i++)
                    Box(b, SiegeMat.Shadow, V(-9f + Mathf.Sin(i * 1.6f) * 2.6f, 13.6f, 30f + Mathf.Cos(i * 1.6f) * 2.6f), V(1f, 1.4f, 1f), true);
            }, false, false).SetParent(set, false);
            // The fixed seed repeats the same layout every build. Adding, removing or reordering
            // any NextDouble call reshuffles every flame after it.
            var rng = new System.Random(61);
            for (int i = 0; i < 70; i++)
            {
                float bearing;
                float range;
                float top;
                // Flames 0–45 fill the front arc within ±1.5 rad at range 13–35 and height
                // 2.5–7.5. Flames 46–69 go to either side at 1.3–2.3 rad, range 6–14 and height
                // 1.2–3.4.
                if (i < 46)
                {
                    bearing = Mathf.Lerp(-1.5f, 1.5f, (float)rng.NextDouble());
                    range = 13f + 22f * (float)rng.NextDouble();
                    top = 2.5f + 5f * (float)rng.NextDouble();
                }
                else
                {
                    bearing = (rng.NextDouble() < 0.5 ? -1 : 1) * Mathf.Lerp(1.3f, 2.3f, (float)rng.NextDouble());
                    range = 6f + 8f * (float)rng.NextDouble();
                    top = 1.2f + 2.2f * (float)rng.NextDouble();
                }
                int e = i;
                var flame = Piece("Intro flame " + i, b => FlameTongue(b, 300 + e), false, false);
                flame.SetParent(set, false);
                flame.localPosition = V(Mathf.Sin(bearing) * range, 0, Mathf.Cos(bearing) * range);
                // FlameTongue outlines span height 1, so the y scale makes the flame exactly top
                // tall.
                flame.localScale = new Vector3(top * 0.8f, top, top * 0.8f);
                flame.localRotation = Quaternion.Euler(0, (float)rng.NextDouble() * 360, 0);
                p.Flames.Add(flame);
            }
            for (int i = 0; i < 40; i++)
            {
                // Forty small cubes at the local origin; no position is set for them here.
                var ember = Piece("Intro ember " + i, b => Box(b, SiegeMat.Flame, Vector3.zero, V(0.08f, 0.08f, 0.08f), false), false, false);
                ember.SetParent(set, false);
                p.Embers.Add(ember);
            }
        }
}
}
