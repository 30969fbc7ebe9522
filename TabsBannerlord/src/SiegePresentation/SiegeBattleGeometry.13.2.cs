/*
 * Builds the procedural props for the siege intro and the mesh helpers they draw with.
 * BuildWarProps and BuildWeapons pass a drawing delegate to Piece for each shape and store the
 * resulting transforms and renderers in the IntroProps they receive; the weapons start hidden. The
 * static grey-texture routines create and destroy one grey texture per material, and
 * UseGreyTextures switches materials between those and the shared textures. TriN, Basis, Lathe and
 * FixLast emit triangles into a Batch and keep each triangle's winding consistent with its
 * normals.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        /// <summary>
        /// Fills p with two trebuchets (each a frame, an arm parented to it and a boulder), sixteen
        /// wall chunks, twelve splinters, two banners with cloth children, and a mound.
        /// </summary>
        private void BuildWarProps(IntroProps p)
        {
            // Both trebuchets have the same geometry; t feeds only the piece names and the boulder
            // seed.
            for (var t = 0; t < 2; t++)
            {
                var frame = Piece("Intro trebuchet " + t, delegate (Batch b)
                {
                    foreach (var s in new[] { -1.0f, 1.0f })
                    {
                        // For each side s the frame gets a ground rail at x = ±2.35 and two legs
                        // rising from z = ±3.2 to meet at (±1.7, 7, 0). The apex height of 7
                        // matches the axle log below and the arm's local position. A cross brace
                        // at height 2.6 and a diagonal strut follow.
                        BevelBeam(b, SiegeMat.Beam, V(s * 2.35f, 0.25f, -3.7f), V(s * 2.35f, 0.25f, 3.7f), 0.5f, 0.5f, Vector3.up, 0.07f, SiegeMat.BeamEnd);
                        BevelBeam(b, SiegeMat.Beam, V(s * 2.35f, 0.45f, -3.2f), V(s * 1.7f, 7.0f, 0.0f), 0.42f, 0.42f, Vector3.right, 0.06f, null);
                        BevelBeam(b, SiegeMat.Beam, V(s * 2.35f, 0.45f, 3.2f), V(s * 1.7f, 7.0f, 0.0f), 0.42f, 0.42f, Vector3.right, 0.06f, null);
                        BevelBeam(b, SiegeMat.Beam, V(s * 2.2f, 2.6f, -2.05f), V(s * 2.2f, 2.6f, 2.05f), 0.3f, 0.3f, Vector3.right, 0.05f, SiegeMat.BeamEnd);
                        BevelBeam(b, SiegeMat.Beam, V(s * 2.3f, 0.5f, -1.4f), V(s * 2.05f, 4.2f, -0.1f), 0.24f, 0.24f, Vector3.right, 0.04f, null);
                        BevelBox(b, SiegeMat.Iron, V(s * 1.72f, 6.75f, 0.0f), Quaternion.identity, V(0.56f, 0.5f, 0.7f), 0.06f, null);
                        foreach (var z in new[] { -3.2f, 3.2f })
                        {
                            BevelBox(b, SiegeMat.Iron, V(s * 2.35f, 0.5f, z), Quaternion.identity, V(0.6f, 0.2f, 0.6f), 0.04f, null);
                            Ball(b, SiegeMat.Iron, V(s * 2.62f, 0.5f, z), Vector3.one * 0.06f, 3, 6, null);
                            // Each rail end gets an iron plate, a bolt head just outside it and a
                            // wheel at 0.8 of the end's z, so the wheels sit at z = ±2.56.
                            IntroWheel(b, V(s * 2.78f, 0.72f, z * 0.8f), 0.72f, 0.26f);
                        }
                        foreach (var z in new[] { -2.05f, 2.05f })
                        {
                            // Bolt heads at x = ±2.38 cap the ends of the cross brace at height
                            // 2.6.
                            Ball(b, SiegeMat.Iron, V(s * 2.38f, 2.6f, z), Vector3.one * 0.06f, 3, 6, null);
                        }
                    }
                    // The two cross beams at z = ±3.5 span x from -2.6 to 2.6, so they overlap
                    // both rails at ±2.35.
                    BevelBeam(b, SiegeMat.Beam, V(-2.6f, 0.5f, -3.5f), V(2.6f, 0.5f, -3.5f), 0.4f, 0.4f, Vector3.up, 0.06f, SiegeMat.BeamEnd);
                    BevelBeam(b, SiegeMat.Beam, V(-2.6f, 0.5f, 3.5f), V(2.6f, 0.5f, 3.5f), 0.4f, 0.4f, Vector3.up, 0.06f, SiegeMat.BeamEnd);
                    // The axle spans x = ±2.05 at the apex height, and the iron end caps at ±2.08
                    // sit just past its ends.
                    Log(b, SiegeMat.Iron, V(-2.05f, 7.0f, 0.0f), V(2.05f, 7.0f, 0.0f), 0.17f, 10, false, null);
                    foreach (var s in new[] { -1.0f, 1.0f })
                    {
                        Ball(b, SiegeMat.Iron, V(s * 2.08f, 7.0f, 0.0f), V(0.08f, 0.22f, 0.22f), 4, 8, null);
                    }
                    // A winch drum at height 1.1 on the z = -3.5 end, wrapped by two canvas rings
                    // at x = ±1.1.
                    Log(b, SiegeMat.Beam, V(-2.1f, 1.1f, -3.5f), V(2.1f, 1.1f, -3.5f), 0.2f, 8, true, SiegeMat.BeamEnd);
                    foreach (var s in new[] { -1.1f, 1.1f })
                    {
                        Ring(b, SiegeMat.Canvas, V(s, 1.1f, -3.5f), Vector3.right, 0.22f, 0.05f, 12, 5, 1.4f);
                    }
                    foreach (var s in new[] { -1.0f, 1.0f })
                    {
                        for (var i = 0; i < 4; i++)
                        {
                            // Four handspikes per drum end, 90 degrees apart in the y–z plane. For
                            // i = 1, a = π/2, so the spike ends 0.55 above the drum axis at (±1.9,
                            // 1.65, -3.5).
                            var a = i * Mathf.PI / 2.0f;
                            BevelBeam(b, SiegeMat.Beam, V(s * 1.9f, 1.1f, -3.5f), V(s * 1.9f, 1.1f + (Mathf.Sin(a) * 0.55f), -3.5f + (Mathf.Cos(a) * 0.55f)), 0.09f, 0.09f, Vector3.right, 0.02f, null);
                        }
                    }
                    // Two stacked canvas rings sit on the positive-x rail at z = 1.6.
                    Ring(b, SiegeMat.Canvas, V(2.35f, 0.58f, 1.6f), Vector3.up, 0.2f, 0.05f, 12, 5, 1.0f);
                    Ring(b, SiegeMat.Canvas, V(2.35f, 0.66f, 1.6f), Vector3.up, 0.16f, 0.05f, 12, 5, 1.0f);
                });
                // The arm is drawn around its own origin, which is the pivot. The long end reaches
                // the sling at (0, -1.4, -9.4) and the short end reaches the counterweight at (0,
                // 2.4, 3.0).
                var arm = Piece("Intro trebuchet arm " + t, delegate (Batch b)
                {
                    var top = V(0.0f, 0.0f, 0.0f);
                    var sling = V(0.0f, -1.4f, -9.4f);
                    var counterweight = V(0.0f, 2.4f, 3.0f);
                    BevelBeam(b, SiegeMat.Beam, counterweight, top, 0.56f, 0.56f, Vector3.right, 0.08f, SiegeMat.BeamEnd);
                    BevelBeam(b, SiegeMat.Beam, top, sling, 0.42f, 0.42f, Vector3.right, 0.06f, SiegeMat.BeamEnd);
                    // A negative t0 marks the single band on the counterweight side, placed at
                    // that segment's midpoint and made wider (0.62). The other values are
                    // fractions along the sling side, so 0.45 puts a band at (0, -0.63, -4.23).
                    foreach (var t0 in new[] { -0.1f, 0.2f, 0.45f, 0.7f })
                    {
                        // Max keeps the Lerp fraction non-negative; for the negative entry this
                        // value is replaced just below.
                        var center = Vector3.Lerp(top, sling, Mathf.Max(0.0f, t0));
                        if (t0 < 0.0f)
                        {
                            center = Vector3.Lerp(top, counterweight, 0.5f);
                        }
                        var d = (t0 < 0.0f ? counterweight - top : sling - top).normalized;
                        var wide = t0 < 0.0f ? 0.62f : 0.48f;
                        // Each band is a 0.14-long iron beam centred on the arm and aligned with
                        // it through the direction d.
                        BevelBeam(b, SiegeMat.Iron, center - (d * 0.07f), center + (d * 0.07f), wide, wide, Vector3.right, 0.03f, null);
                    }
                    // The iron straps are a little larger than the plank box in their flat axes
                    // (2.28 against 2.2, 1.88 against 1.8), so they stand proud of its faces.
                    BevelBox(b, SiegeMat.Planks, V(0.0f, 2.2f, 3.6f), Quaternion.identity, V(2.2f, 2.0f, 1.8f), 0.12f, SiegeMat.Beam);
                    foreach (var height in new[] { 1.55f, 2.85f })
                    {
                        BevelBox(b, SiegeMat.Iron, V(0.0f, height, 3.6f), Quaternion.identity, V(2.28f, 0.16f, 1.88f), 0.04f, null);
                    }
                    foreach (var x in new[] { -0.75f, 0.75f })
                    {
                        BevelBox(b, SiegeMat.Iron, V(x, 2.2f, 3.6f), Quaternion.identity, V(0.16f, 2.06f, 1.88f), 0.04f, null);
                    }
                    for (var p0 = 0; p0 < 5; p0++)
                    {
                        // Five rocks in a row across x from -0.6 to 0.6, with odd indices pushed
                        // 0.15 further along z for a staggered pile. Seeds 7700 to 7704 stay clear
                        // of the other pebble seed ranges used here (7720+, 7800+, 7900+).
                        Pebble(b, SiegeMat.Rock, V(-0.6f + (0.3f * p0), 3.3f, 3.4f + (0.15f * (p0 % 2))), V(0.32f, 0.22f, 0.3f), 7700 + p0);
                    }
                    // Sling ropes run down to the wrapped cradle, not to a free-floating hide.
                    var cradle = sling + V(0.0f, -1.2f, 0.5f);
                    // The two ropes mirror each other in x, each bending through a midpoint and
                    // ending 0.18 to either side of the cradle centre.
                    Rope(b, SiegeMat.Canvas, new[] { sling, sling + V(-0.12f, -0.6f, 0.2f), cradle + V(-0.18f, 0.05f, 0.0f) }, 0.035f, 5);
                    Rope(b, SiegeMat.Canvas, new[] { sling, sling + V(0.12f, -0.6f, 0.3f), cradle + V(0.18f, 0.05f, 0.0f) }, 0.035f, 5);
                    Ball(b, SiegeMat.Hide, cradle, V(0.3f, 0.12f, 0.25f), 4, 10, null);
                    Ball(b, SiegeMat.Iron, sling + V(0.0f, 0.1f, -0.3f), V(0.12f, 0.3f, 0.12f), 4, 8, null);
                });
                // Parenting with worldPositionStays false keeps the arm's local layout. The local
                // position (0, 7, 0) then puts its pivot at the axle height, so rotating the arm
                // transform swings it about the axle.
                arm.SetParent(frame, false);
                arm.localPosition = V(0, 7, 0);
                // Each pass adds one entry to Trebuchets, TrebuchetArms and Boulders in the same
                // order, so matching indices refer to the same machine.
                p.Trebuchets.Add(frame);
                p.TrebuchetArms.Add(arm);
                // Copying the loop variable gives the delegate its own value, even if it runs
                // after t has advanced.
                var who = t;
                var stone = Piece("Intro boulder " + t, delegate (Batch b)
                {
                    Pebble(b, SiegeMat.Rock, Vector3.zero, V(0.55f, 0.5f, 0.5f), 7720 + who);
                });
                p.Boulders.Add(stone);
            }
            for (var i = 0; i < 16; i++)
            {
                var who = i;
                p.Chunks.Add(Piece("Intro wall chunk " + i, delegate (Batch b)
                {
                    // The factor s scales every dimension of the chunk, including the bevel, so
                    // size varies per index while the proportions stay fixed.
                    var s = ScaffoldHeight + (StoneKeepWall * H(who, 61));
                    // Indices 3, 7, 11 and 15 take the pebble branch; the other twelve become
                    // tilted blocks.
                    if (who % 4 == 3)
                    {
                        // One in four still shatters to a visible grain of mortar.
                        Pebble(b, SiegeMat.StoneLight, Vector3.zero, V(0.24f, 0.20f, 0.22f) * s, 7800 + who);
                        return;
                    }
                    // Each tilt axis reads H with a different second argument (62 to 64), so the
                    // three angles vary separately per chunk.
                    var tilt = Quaternion.Euler(H(who, 62) * 30.0f, H(who, 63) * 90.0f, H(who, 64) * 30.0f);
                    BevelBox(b, SiegeMat.StoneLight, Vector3.zero, tilt, V(0.5f, 0.34f, 0.4f) * s, 0.05f * s, null);
                }));
            }
            for (var i = 0; i < 12; i++)
            {
                var who = i;
                p.Splinters.Add(Piece("Intro splinter " + i, delegate (Batch b)
                {
                    // Width and height vary per splinter through H, with second arguments 1 and 2.
                    var w = 0.2f + (0.2f * H(who, 1));
                    var h = ScaffoldHeight + (StoneKeepWall * H(who, 2));
                    // The nine-point outline runs from bottom-left along a jagged bottom edge near
                    // -h/2, up the right side at w/2, back along a jagged top near +h/2, and ends
                    // at the left side at -w/2.
                    var outline = new[]
                    {
                        new Vector2(-w * 0.5f, (-h * 0.5f) + (0.1f * H(who, 3))), new Vector2(-w * 0.1f, (-h * 0.5f) - 0.12f),
                        new Vector2(w * 0.2f, (-h * 0.5f) + 0.06f), new Vector2(w * 0.5f, (-h * 0.5f) - 0.05f),
                        new Vector2(w * 0.5f, (h * 0.5f) - 0.2f), new Vector2(w * 0.25f, (h * 0.5f) + 0.1f),
                        new Vector2(0.0f, (h * 0.5f) - 0.12f), new Vector2(-w * 0.3f, (h * 0.5f) + 0.04f),
                        new Vector2(-w * 0.5f, (h * 0.5f) - 0.15f),
                    };
                    Blade(b, SiegeMat.Planks, Vector3.zero, Vector3.right, Vector3.up, outline, Vector2.zero, 0.1f, 0.1f);
                    // A small iron nail head sits 20% of the height above centre, just off the
                    // blade's centre plane at z = -0.055.
                    Ball(b, SiegeMat.Iron, V(0, h * 0.2f, -0.055f), Vector3.one * 0.025f, 3, 5, null);
                }));
            }
            // This matches the height of the pole drawn below, which runs from 0 to 4.4 with a
            // gold knob at its tip.
            p.EnemyPole = 4.4f;
            p.EnemyBanner = Piece("Intro enemy banner", delegate (Batch b)
            {
                Log(b, SiegeMat.Beam, V(0, 0, 0), V(0, 4.4f, 0), 0.07f, 8, true, SiegeMat.BeamEnd);
                // The crossbar at 4.15 ends at x = ±0.9, and the gold knobs at ±0.94 cap its ends.
                Log(b, SiegeMat.Beam, V(-0.9f, 4.15f, -0.06f), V(0.9f, 4.15f, -0.06f), 0.05f, 7, false, null);
                foreach (var s in new[] { -1.0f, 1.0f })
                {
                    Ball(b, SiegeMat.Gold, V(s * 0.94f, 4.15f, -0.06f), Vector3.one * 0.065f, 4, 8, null);
                }
                GoldKnob(b, V(0, 4.4f, 0), 0.10f);
            });
            // The cloth is a separate piece parented to the banner, so its Renderer can be stored
            // in EnemyCloth on its own.
            var enemyCloth = Piece("Intro enemy banner cloth", delegate (Batch b) { BannerCloth(b, V(0, 4.1f, -0.10f), 1.6f, 2.5f, 1); });
            enemyCloth.SetParent(p.EnemyBanner, false);
            p.EnemyCloth = enemyCloth.GetComponent<Renderer>();
            // The player pole is three slightly offset segments forming a crooked staff from y =
            // -0.4 to 2.75. A crossbar sits near 2.6, and a hide lashing rope has matching first
            // and last points, so the loop closes.
            p.PlayerBanner = Piece("Intro player banner", delegate (Batch b)
            {
                Log(b, SiegeMat.Beam, V(0, -0.4f, 0), V(0.06f, 1.1f, 0.02f), 0.045f, 6, true, SiegeMat.BeamEnd);
                Log(b, SiegeMat.Beam, V(0.06f, 1.1f, 0.02f), V(-0.03f, 2.1f, 0.05f), 0.042f, 6, true, SiegeMat.BeamEnd);
                Log(b, SiegeMat.Beam, V(-0.03f, 2.1f, 0.05f), V(0.08f, 2.75f, 0.02f), 0.04f, 6, true, SiegeMat.BeamEnd);
                Log(b, SiegeMat.Beam, V(-0.55f, 2.6f, -0.02f), V(0.62f, 2.66f, -0.02f), 0.035f, 6, true, SiegeMat.BeamEnd);
                Ball(b, SiegeMat.BeamEnd, V(0.08f, 2.79f, 0.02f), V(0.06f, 0.07f, 0.06f), 4, 7, null);
                Rope(b, SiegeMat.Hide, new[] { V(-0.02f, 2.55f, 0.07f), V(0.09f, 2.62f, 0.02f), V(0.04f, 2.7f, -0.06f), V(-0.06f, 2.64f, -0.02f), V(-0.02f, 2.55f, 0.07f) }, 0.016f, 4);
            });
            var playerCloth = Piece("Intro player banner cloth", delegate (Batch b) { BannerCloth(b, V(0.03f, 2.58f, -0.07f), 1.05f, 1.45f, 2); });
            playerCloth.SetParent(p.PlayerBanner, false);
            // Rotated -7 degrees about z so the cloth hangs askew on the crooked staff.
            playerCloth.localRotation = Quaternion.Euler(0, 0, -7);
            p.PlayerCloth = playerCloth.GetComponent<Renderer>();
            // The inner height formula below gives y = 2.3 at r = 2.6, the same value as MoundTop.
            p.MoundTop = 2.3f;
            p.Mound = Piece("Intro mound", delegate (Batch b)
            {
                Frustum(b, SiegeMat.Meadow, V(0, -0.3f, 0), 13.0f, 7.0f, 1.3f, 20, false, false, 0.1f);
                Frustum(b, SiegeMat.Meadow, V(0, 1.0f, 0), 7.0f, 2.6f, 1.3f, 20, true, false, 0.1f);
                for (var i = 0; i < 9; i++)
                {
                    // Nine rocks are spaced evenly around the mound. Each angle is jittered by
                    // H(i, 31), and each radius is 3.5 + 6·H(i, 32).
                    var a = (i * Mathf.PI * 2.0f / 9.0f) + H(i, 31);
                    var r = 3.5f + (6.0f * H(i, 32));
                    // Height follows the radius. At r ≤ 7 it rises linearly from 1.0 to 2.3 at r =
                    // 2.6; for example, r = 5 gives 1.0 + 1.3·2/4.4 ≈ 1.59. Beyond 7 it falls from
                    // 0.7 toward -0.3 at r = 13. Each pebble then sits 0.1 lower.
                    var y = r > 7.0f ? ((1.0f * (13.0f - r) / 6.0f) - 0.3f) : (1.0f + (1.3f * (7.0f - r) / 4.4f));
                    Pebble(b, SiegeMat.Rock, V(Mathf.Sin(a) * r, y - 0.1f, Mathf.Cos(a) * r), V(0.6f, 0.35f, 0.5f) * (0.6f + H(i, 33)), 7900 + i);
                }
                for (var t = 0; t < 14; t++)
                {
                    // Fourteen plants step 2.4 radians (about 137.5 degrees) per index, so
                    // consecutive plants land on widely separated sides. Even indices become
                    // bushes; odd ones become four-flower clusters.
                    var a = (t * 2.4f) + H(t, 34);
                    var r = 2.8f + (8.0f * H(t, 35));
                    var y = r > 7.0f ? ((1.0f * (13.0f - r) / 6.0f) - 0.3f) : (1.0f + (1.3f * (7.0f - r) / 4.4f));
                    var at = V(Mathf.Sin(a) * r, y, Mathf.Cos(a) * r);
                    if (t % 2 == 0)
                    {
                        var size = 0.5f + (0.4f * H(t, 36));
                        // Each bush is two overlapping foliage balls; the second is smaller and
                        // offset sideways by half the size.
                        Ball(b, SiegeMat.Foliage, at + V(0, size * 0.35f, 0), V(1, 0.7f, 0.9f) * size, 4, 9, null, 0.12f, 40 + t);
                        Ball(b, SiegeMat.Foliage, at + V(size * 0.5f, size * 0.25f, 0.1f), V(0.7f, 0.5f, 0.6f) * size, 4, 8, null, 0.12f, 60 + t);
                    }
                    else
                    {
                        for (var k = 0; k < 4; k++)
                        {
                            // Flowers sit 0.3 from the plant centre at 1.7-radian steps, and each
                            // has a thin stem 0.26 long ending at its petal ball.
                            var o = at + V(Mathf.Cos(k * 1.7f) * 0.3f, 0.25f, Mathf.Sin(k * 1.7f) * 0.3f);
                            Log(b, SiegeMat.Foliage, o - V(0, 0.26f, 0), o, 0.012f, 4, false, null);
                            // (t + k) mod 3 cycles the petal colour through red, yellow and white.
                            // For t = 1 the four flowers are yellow, white, red and yellow.
                            Ball(b, (((t + k) % 3) == 0) ? SiegeMat.PetalRed : (((t + k) % 3) == 1) ? SiegeMat.PetalYellow : SiegeMat.PetalWhite, o, V(0.06f, 0.035f, 0.06f), 3, 6, null);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Each weapon becomes its own piece, and all five GameObjects are then deactivated, so
        /// they exist but are not rendered until something activates them.
        /// </summary>
        private void BuildWeapons(IntroProps p)
        {
            p.Sword = Piece("Intro sword", delegate (Batch b) { SwordModel(b); });
            p.Axe = Piece("Intro axe", delegate (Batch b) { AxeModel(b); });
            p.Spear = Piece("Intro spear", delegate (Batch b) { SpearModel(b); });
            p.Bow = Piece("Intro bow", delegate (Batch b) { BowModel(b); });
            p.Shield = Piece("Intro shield", delegate (Batch b) { ShieldModel(b, 0.37f, SiegeMat.PaintedBlue); });
            foreach (var t in new[] { p.Sword, p.Axe, p.Spear, p.Bow, p.Shield })
            {
                t.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Destroys each material in _ownedIntroMaterials through DestroyOwned, then empties the
        /// list, so a second call finds nothing to destroy.
        /// </summary>
        public void DisposeIntroMaterials()
        {
            foreach (var material in _ownedIntroMaterials)
            {
                DestroyOwned(material);
            }
            _ownedIntroMaterials.Clear();
        }

        /// <summary>
        /// A lazy iterator: a material's grey texture is created only when enumeration reaches it,
        /// and the material's name is yielded after each step, so a caller can spread the work or
        /// report progress. Stopping early leaves later slots null. Existing slots are skipped, so
        /// enumerating again fills only the gaps.
        /// </summary>
        public static IEnumerable<string> PrepareGreyTextures()
        {
            for (var m = 0; m < (int)SiegeMat.Count; m++)
            {
                if (GreyTextures[m] == null)
                {
                    GreyTextures[m] = SiegeTextures.CreateGrey((SiegeMat)m, 2);
                    // DontUnloadUnusedAsset keeps Unity from unloading the texture when unused
                    // assets are purged. HideAndDontSave keeps it out of the hierarchy and out of
                    // saved scenes. It therefore has to be released explicitly, as
                    // DisposeGreyTextures does.
                    GreyTextures[m].hideFlags = HideFlags.DontUnloadUnusedAsset | HideFlags.HideAndDontSave;
                }
                yield return ((SiegeMat)m).ToString();
            }
        }
        /// <summary>
        /// Resets every slot to null after destroying it, so a later PrepareGreyTextures rebuilds
        /// the whole set.
        /// </summary>
        public static void DisposeGreyTextures()
        {
            for (var i = 0; i < GreyTextures.Length; i++)
            {
                DestroyOwned(GreyTextures[i]);
                GreyTextures[i] = null;
            }
        }
        /// <summary>
        /// Unset slots and the Glow and Flame materials are left untouched. If grey is requested
        /// but that slot's grey texture was never prepared, the shared texture is used instead.
        /// </summary>
        public void UseGreyTextures(bool grey)
        {
            for (var m = 0; m < _materials.Length; m++)
            {
                var mat = (SiegeMat)m;
                if (_materials[m] == null || mat == SiegeMat.Glow || mat == SiegeMat.Flame)
                {
                    continue;
                }
                var tex = grey && GreyTextures[m] != null ? GreyTextures[m] : SharedTextures[m];
                SetTexture(_materials[m], tex);
            }
            // The banner material is not in _materials, so it is switched here using the Banner
            // slot's textures.
            if (_bannerMaterial != null)
            {
                SetTexture(_bannerMaterial, grey && GreyTextures[(int)SiegeMat.Banner] != null ? GreyTextures[(int)SiegeMat.Banner] : SharedTextures[(int)SiegeMat.Banner]);
            }
        }
        /// <summary>
        /// Writes to both _MainTex and _BaseMap where the shader has them, so either property
        /// naming picks up the texture.
        /// </summary>
        private static void SetTexture(Material material, Texture texture)
        {
            if (material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", texture);
            }
            if (material.HasProperty("_BaseMap"))
            {
                material.SetTexture("_BaseMap", texture);
            }
        }

        /// <summary>
        /// Chooses the triangle's winding from its vertex normals. If the face normal points
        /// against n0 + n1 + n2, vertices 1 and 2 are swapped together with their normals and UVs,
        /// so the front face agrees with the shading.
        /// </summary>
        private static void TriN(Batch b, SiegeMat m, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 n0, Vector3 n1, Vector3 n2, Vector2 u0, Vector2 u1, Vector2 u2)
        {
            var face = Vector3.Cross(p1 - p0, p2 - p0);
            // A squared cross product below 1e-14 means a degenerate triangle; it is dropped
            // rather than given an arbitrary orientation.
            if (face.sqrMagnitude < 1e-14f)
            {
                return;
            }
            if (Vector3.Dot(face, n0 + n1 + n2) < 0f)
            {
                b.Tri(m, p0, p2, p1, n0, n2, n1, u0, u2, u1);
            }
            else
            {
                b.Tri(m, p0, p1, p2, n0, n1, n2, u0, u1, u2);
            }
        }

        /// <summary>
        /// Builds an orthonormal frame with up along axis. The helper vector switches to forward
        /// when axis is within about 18 degrees of vertical, so the cross product does not approach
        /// zero. For axis = up this gives x = (1, 0, 0) and z = (0, 0, 1).
        /// </summary>
        private static void Basis(Vector3 axis, out Vector3 up, out Vector3 x, out Vector3 z)
        {
            up = axis.normalized;
            x = Vector3.Cross(up, Mathf.Abs(up.y) > 0.95f ? Vector3.forward : Vector3.up).normalized;
            z = Vector3.Cross(x, up);
        }

        /// <summary>
        /// Revolves a profile of (radius, height) points about axis through origin, splitting each
        /// side into two triangles per profile segment. Fewer than two points, or sides ≤ 0, draws
        /// nothing. phase rotates where the first side starts, and caps use capMat when it is
        /// given.
        /// </summary>
        private static void Lathe(Batch b, SiegeMat m, Vector3 origin, Vector3 axis, Vector2[] profile, int sides, bool capStart = false, bool capEnd = false, float phase = 0.0f, SiegeMat? capMat = null)
        {
            if (profile.Length < 2)
            {
                return;
            }
            Vector3 up, x, z;
            Basis(axis, out up, out x, out z);
            float uvs = 1f / SiegeTextures.UvScale(m), total = 0f;
            int rows = profile.Length;
            var normal = new Vector2[rows];
            // Each row's normal comes from the difference of its neighbours (one-sided at the
            // ends), turned a quarter toward the outside. A vertical run from (0.5, 0) to (0.5, 1)
            // gives edge (0, 1) and normal (1, 0). A zero-length edge falls back to straight out.
            for (var i = 0; i < rows; i++)
            {
                var edge = profile[Mathf.Min(rows - 1, i + 1)] - profile[Mathf.Max(0, i - 1)];
                var n = new Vector2(edge.y, -edge.x);
                normal[i] = n.sqrMagnitude < 1e-10f ? new Vector2(1f, 0f) : n.normalized;
            }
            // u is measured as arc length around the widest radius, so texture density is correct
            // there; narrower rows reuse the same u span and compress it.
            var width = 0f;
            foreach (var q in profile)
            {
                width = Mathf.Max(width, q.x);
            }
            // v accumulates arc length along the profile, scaled by 1/UvScale, so unevenly spaced
            // points do not stretch the texture; v[0] stays 0.
            var v = new float[rows];
            for (var k = 1; k < rows; k++)
            {
                total += (profile[k] - profile[k - 1]).magnitude;
                v[k] = total * uvs;
            }
            for (var i = 0; i < sides; i++)
            {
                var a0 = phase + (i * Mathf.PI * 2.0f / sides);
                var a1 = phase + ((i + 1) * Mathf.PI * 2.0f / sides);
                var ring0 = (x * Mathf.Cos(a0)) + (z * Mathf.Sin(a0));
                var ring1 = (x * Mathf.Cos(a1)) + (z * Mathf.Sin(a1));
                var uStart = i * width * Mathf.PI * 2.0f / sides * uvs;
                var uEnd = (i + 1) * width * Mathf.PI * 2.0f / sides * uvs;
                for (var k = 0; k < rows - 1; k++)
                {
                    var a = profile[k];
                    var c = profile[k + 1];
                    var p0 = origin + (ring0 * a.x) + (up * a.y);
                    var p1 = origin + (ring1 * a.x) + (up * a.y);
                    var p2 = origin + (ring0 * c.x) + (up * c.y);
                    var p3 = origin + (ring1 * c.x) + (up * c.y);
                    var n0 = (ring0 * normal[k].x) + (up * normal[k].y);
                    var n1 = (ring1 * normal[k].x) + (up * normal[k].y);
                    var n2 = (ring0 * normal[k + 1].x) + (up * normal[k + 1].y);
                    var n3 = (ring1 * normal[k + 1].x) + (up * normal[k + 1].y);
                    // A row with near-zero radius collapses p0 onto p1 (or p2 onto p3), so the
                    // triangle on that row would have no area and is skipped. This lets a profile
                    // end on the axis in a point.
                    if (a.x > 0.0005f)
                    {
                        TriN(b, m, p0, p1, p3, n0, n1, n3, new Vector2(uStart, v[k]), new Vector2(uEnd, v[k]), new Vector2(uEnd, v[k + 1]));
                    }
                    if (c.x > 0.0005f)
                    {
                        TriN(b, m, p0, p3, p2, n0, n3, n2, new Vector2(uStart, v[k]), new Vector2(uEnd, v[k + 1]), new Vector2(uStart, v[k + 1]));
                    }
                }
                // Each cap is a fan of one triangle per side around the axis centre. FixLast then
                // turns the new triangle to face -up at the start and up at the end.
                if (capStart && profile[0].x > 0.0005f)
                {
                    var center = origin + (up * profile[0].y);
                    b.Tri(capMat ?? m, center, center + (ring1 * profile[0].x), center + (ring0 * profile[0].x));
                    FixLast(b, capMat ?? m, -up);
                }
                if (capEnd && profile[rows - 1].x > 0.0005f)
                {
                    var center = origin + (up * profile[rows - 1].y);
                    b.Tri(capMat ?? m, center, center + (ring0 * profile[rows - 1].x), center + (ring1 * profile[rows - 1].x));
                    FixLast(b, capMat ?? m, up);
                }
            }
        }

        /// <summary>
        /// Checks the triangle just added for material m, which must be the last three vertices of
        /// that material's part, against outward. If it faces the other way, vertices 1 and 2 and
        /// their UVs are swapped and all three normals are set flat to outward. A triangle already
        /// facing outward keeps its normals.
        /// </summary>
        private static void FixLast(Batch b, SiegeMat m, Vector3 outward)
        {
            var part = b.Parts[(int)m];
            // With no part, or fewer than three vertices, there is no triangle to check.
            if (part == null || part.Vertices.Count < 3)
            {
                return;
            }
            var i = part.Vertices.Count - 3;
            if (Vector3.Dot(Vector3.Cross(part.Vertices[i + 1] - part.Vertices[i], part.Vertices[i + 2] - part.Vertices[i]), outward) < 0.0f)
            {
                var swap = part.Vertices[i + 1];
                part.Vertices[i + 1] = part.Vertices[i + 2];
                part.Vertices[i + 2] = swap;
                var uv = part.Uvs[i + 1];
                part.Uvs[i + 1] = part.Uvs[i + 2];
                part.Uvs[i + 2] = uv;
                var n = outward.normalized;
                part.Normals[i] = n;
                part.Normals[i + 1] = n;
                part.Normals[i + 2] = n;
            }
        }
    }
}
