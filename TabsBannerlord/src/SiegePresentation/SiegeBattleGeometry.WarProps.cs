/*
 * Builds the intro scene's siege props and weapons, manages the grey texture cache, and provides
 * the low-level mesh helpers that the models use. Each prop is a separate Piece whose delegate
 * fills a Batch with beams, boxes, balls and ropes. The finished transforms are stored in
 * IntroProps, and the trebuchet arms and banner cloths are parented under their frames or poles.
 * PrepareGreyTextures fills the static GreyTextures cache lazily, and UseGreyTextures switches
 * this instance's materials between those and SharedTextures. Lathe revolves a profile into
 * triangles through TriN, and FixLast turns each cap triangle so that it faces outward.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        /// <summary>
        /// Fills the intro props in a fixed order: two trebuchets, each with an arm and a boulder,
        /// then 16 wall chunks, 12 splinters, the enemy and player banners with their cloths, and
        /// the mound. Each child piece is parented only after both it and its parent exist.
        /// </summary>
        private void BuildWarProps(IntroProps p)
        {
            // Each pass adds one frame to Trebuchets, one arm to TrebuchetArms and one boulder to
            // Boulders, so the same index refers to a matching set in all three lists.
            for (int i = 0; i < 2; i++)
            {
                Transform tr = Piece("Intro trebuchet " + i, delegate(Batch b)
                {
                    // Mirrors the frame across x, so each side rail, upright pair, brace and wheel
                    // pair is built once and appears on both sides.
                    foreach (float side in new float[]
                    {
                        -1.0f, 1.0f
                    })
                    {
                        // Base rail along z at x = ±2.35, running from z -3.7 to 3.7.
                        BevelBeam(b, SiegeMat.Beam, V(side * 2.35f, 0.25f, -3.7f), V(side * 2.35f, 0.25f, 3.7f), 0.5f, 0.5f, Vector3.up, 0.07f, SiegeMat.BeamEnd);
                        // This upright and the next one lean in from the rail ends at z ±3.2 and
                        // meet at (±1.7, 7, 0), which is the axle height where the arm is pivoted
                        // further down.
                        BevelBeam(b, SiegeMat.Beam, V(side * 2.35f, 0.45f, -3.2f), V(side * 1.7f, 7f, 0f), 0.42f, 0.42f, Vector3.right, 0.06f);
                        BevelBeam(b, SiegeMat.Beam, V(side * 2.35f, 0.45f, 3.2f), V(side * 1.7f, 7f, 0f), 0.42f, 0.42f, Vector3.right, 0.06f);
                        BevelBeam(b, SiegeMat.Beam, V(side * 2.2f, 2.6f, -2.05f), V(side * 2.2f, 2.6f, 2.05f), 0.3f, 0.3f, Vector3.right, 0.05f, SiegeMat.BeamEnd);
                        BevelBeam(b, SiegeMat.Beam, V(side * 2.3f, 0.5f, -1.4f), V(side * 2.05f, 4.2f, -0.1f), 0.24f, 0.24f, Vector3.right, 0.04f);
                        // The iron block at y 6.75 sits just under the point where the uprights
                        // meet.
                        BevelBox(b, SiegeMat.Iron, V(side * 1.72f, 6.75f, 0f), Quaternion.identity, V(0.56f, 0.5f, 0.7f), 0.06f);
                        foreach (float z in new float[]
                        {
                            -3.2f, 3.2f
                        })
                        {
                            BevelBox(b, SiegeMat.Iron, V(side * 2.35f, 0.5f, z), Quaternion.identity, V(0.6f, 0.2f, 0.6f), 0.04f);
                            Ball(b, SiegeMat.Iron, V(side * 2.62f, 0.5f, z), Vector3.one * 0.06f, 3, 6, null, 0f, 0);
                            // Wheels are pulled in to z * 0.8, so they sit at z ±2.56 and not
                            // under the rail-end plates at ±3.2.
                            IntroWheel(b, V(side * 2.78f, 0.72f, z * 0.8f), 0.72f, 0.26f);
                        }
                        foreach (float x in new float[]
                        {
                            -2.05f, 2.05f
                        })
                        {
                            Ball(b, SiegeMat.Iron, V(side * 2.38f, 2.6f, x), Vector3.one * 0.06f, 3, 6, null, 0f, 0);
                        }
                    }
                    // This cross beam and the next one tie the two side rails together at the
                    // front and back (z ±3.5).
                    BevelBeam(b, SiegeMat.Beam, V(-2.6f, 0.5f, -3.5f), V(2.6f, 0.5f, -3.5f), 0.4f, 0.4f, Vector3.up, 0.06f, SiegeMat.BeamEnd);
                    BevelBeam(b, SiegeMat.Beam, V(-2.6f, 0.5f, 3.5f), V(2.6f, 0.5f, 3.5f), 0.4f, 0.4f, Vector3.up, 0.06f, SiegeMat.BeamEnd);
                    // Axle from x -2.05 to 2.05 at y 7, which lines up with the arm's local
                    // position (0, 7, 0) set after the arm is built.
                    Log(b, SiegeMat.Iron, V(-2.05f, 7f, 0f), V(2.05f, 7f, 0f), 0.17f, 10);
                    foreach (float y in new float[]
                    {
                        -1.0f, 1.0f
                    })
                    {
                        Ball(b, SiegeMat.Iron, V(y * 2.08f, 7f, 0f), V(0.08f, 0.22f, 0.22f), 4, 8, null, 0f, 0);
                    }
                    // The winch drum at y 1.1 sits on the z = -3.5 end, and the canvas rings and
                    // handle spokes below are placed on that same line.
                    Log(b, SiegeMat.Beam, V(-2.1f, 1.1f, -3.5f), V(2.1f, 1.1f, -3.5f), 0.2f, 8, true, SiegeMat.BeamEnd);
                    foreach (float ringX in new float[]
                    {
                        -1.1f, 1.1f
                    })
                    {
                        Ring(b, SiegeMat.Canvas, V(ringX, 1.1f, -3.5f), Vector3.right, 0.22f, 0.05f, 12, 5, 1.4f);
                    }
                    foreach (float post in new float[]
                    {
                        -1.0f, 1.0f
                    })
                    {
                        // Four spokes at a = 0, π/2, π and 3π/2; for example, k = 1 gives sin = 1,
                        // so the spoke ends at (x, 1.65, -3.5), straight above the drum.
                        for (int k = 0; k < 4; k++)
                        {
                            float a = (float)k * Mathf.PI / 2f;
                            BevelBeam(b, SiegeMat.Beam, V(post * 1.9f, 1.1f, -3.5f), V(post * 1.9f, 1.1f + Mathf.Sin(a) * 0.55f, -3.5f + Mathf.Cos(a) * 0.55f), 0.09f, 0.09f, Vector3.right, 0.02f);
                        }
                    }
                    Ring(b, SiegeMat.Canvas, V(2.35f, 0.58f, 1.6f), Vector3.up, 0.2f, 0.05f, 12, 5, 1f);
                    Ring(b, SiegeMat.Canvas, V(2.35f, 0.66f, 1.6f), Vector3.up, 0.16f, 0.05f, 12, 5, 1f);
                }, false, true);
                // The arm is modelled with its pivot at the local origin, so rotating the arm's
                // transform swings it about the axle and not about some other point.
                Transform arm = Piece("Intro trebuchet arm " + i, delegate(Batch b)
                {
                    Vector3 pivot = V(0f, 0f, 0f);
                    // The throwing tip reaches 9.4 units toward -z and 1.4 units down, and the
                    // counterweight end points the other way, toward +z and upward.
                    Vector3 tip = V(0f, -1.4f, -9.4f);
                    Vector3 counterEnd = V(0f, 2.4f, 3f);
                    BevelBeam(b, SiegeMat.Beam, counterEnd, pivot, 0.56f, 0.56f, Vector3.right, 0.08f, SiegeMat.BeamEnd);
                    BevelBeam(b, SiegeMat.Beam, pivot, tip, 0.42f, 0.42f, Vector3.right, 0.06f, SiegeMat.BeamEnd);
                    // A negative t selects a band on the counterweight half, at its midpoint;
                    // other values place a band along pivot-to-tip. For example, t = 0.45 gives
                    // the centre (0, -0.63, -4.23).
                    foreach (float t in new float[]
                    {
                        -0.1f, 0.2f, 0.45f, 0.7f
                    })
                    {
                        Vector3 center = Vector3.Lerp(pivot, tip, Mathf.Max(0f, t));
                        if (t < 0f)
                        {
                            center = Vector3.Lerp(pivot, counterEnd, 0.5f);
                        }
                        Vector3 dir = (t < 0f ? (counterEnd - pivot) : (tip - pivot)).normalized;
                        float size = (t < 0f) ? 0.62f : 0.48f;
                        // Each band is a short beam of length 0.14 along the arm's own direction.
                        // Bands on the counterweight side are 0.62 wide, and the others are 0.48.
                        BevelBeam(b, SiegeMat.Iron, center - dir * 0.07f, center + dir * 0.07f, size, size, Vector3.right, 0.03f);
                    }
                    // Counterweight box centred at (0, 2.2, 3.6), near counterEnd (0, 2.4, 3). It
                    // spans y 1.2 to 3.2.
                    BevelBox(b, SiegeMat.Planks, V(0f, 2.2f, 3.6f), Quaternion.identity, V(2.2f, 2f, 1.8f), 0.12f, SiegeMat.Beam);
                    foreach (float d in new float[]
                    {
                        1.55f, 2.85f
                    })
                    {
                        // The horizontal straps at y 1.55 and 2.85 are made 2.28 by 1.88, slightly
                        // larger than the 2.2 by 1.8 box, so they stand out from its faces.
                        BevelBox(b, SiegeMat.Iron, V(0f, d, 3.6f), Quaternion.identity, V(2.28f, 0.16f, 1.88f), 0.04f);
                    }
                    foreach (float x in new float[]
                    {
                        -0.75f, 0.75f
                    })
                    {
                        BevelBox(b, SiegeMat.Iron, V(x, 2.2f, 3.6f), Quaternion.identity, V(0.16f, 2.06f, 1.88f), 0.04f);
                    }
                    for (int n = 0; n < 5; n++)
                    {
                        // Five rocks in a row across x -0.6 to 0.6. z alternates between 3.4 and
                        // 3.55, and the seeds 7700 to 7704 give each rock a fixed shape.
                        Pebble(b, SiegeMat.Rock, V(-0.6f + 0.3f * (float)n, 3.3f, 3.4f + 0.15f * (float)(n % 2)), V(0.32f, 0.22f, 0.3f), 7700 + n);
                    }
                    // The pouch hangs 1.2 below the tip and 0.5 back toward the pivot. The two
                    // ropes run from the tip to points 0.18 to either side of it.
                    Vector3 pouch = tip + V(0f, -1.2f, 0.5f);
                    Rope(b, SiegeMat.Canvas, new Vector3[]
                    {
                        tip,
                        tip + V(-0.12f, -0.6f, 0.2f),
                        pouch + V(-0.18f, 0.05f, 0f)
                    }, 0.035f, 5);
                    Rope(b, SiegeMat.Canvas, new Vector3[]
                    {
                        tip,
                        tip + V(0.12f, -0.6f, 0.3f),
                        pouch + V(0.18f, 0.05f, 0f)
                    }, 0.035f, 5);
                    Ball(b, SiegeMat.Hide, pouch, V(0.3f, 0.12f, 0.25f), 4, 10, null, 0f, 0);
                    Ball(b, SiegeMat.Iron, tip + V(0f, 0.1f, -0.3f), V(0.12f, 0.3f, 0.12f), 4, 8, null, 0f, 0);
                }, false, true);
                // With worldPositionStays false, the arm's local placement is measured in frame
                // space, so the next line puts its pivot on the axle at y 7.
                arm.SetParent(tr, false);
                arm.localPosition = V(0f, 7f, 0f);
                p.Trebuchets.Add(tr);
                p.TrebuchetArms.Add(arm);
                // The loop counter is copied so each delegate captures its own value, whether
                // Piece runs the delegate at once or later.
                int index = i;
                Transform tr2 = Piece("Intro boulder " + i, delegate(Batch b)
                {
                    // Seeds 7720 and 7721 keep the boulders' shapes separate from the
                    // counterweight rocks (7700 to 7704).
                    Pebble(b, SiegeMat.Rock, Vector3.zero, V(0.55f, 0.5f, 0.5f), 7720 + index);
                }, false, true);
                p.Boulders.Add(tr2);
            }
            for (int j = 0; j < 16; j++)
            {
                int index = j;
                // Chunk size and rotation come from H with the chunk index and a separate second
                // argument (61 to 64) for each property. The same index therefore always gives the
                // same chunk.
                p.Chunks.Add(Piece("Intro wall chunk " + j, delegate(Batch b)
                {
                    float scale = 0.8f + 1.4f * H(index, 61);
                    // Indices 3, 7, 11 and 15 become rough pebbles, so 4 of the 16 chunks are
                    // pebbles and 12 are rotated boxes.
                    if (index % 4 == 3)
                    {
                        Pebble(b, SiegeMat.StoneLight, Vector3.zero, V(0.24f, 0.2f, 0.22f) * scale, 7800 + index);
                        return;
                    }
                    BevelBox(b, SiegeMat.StoneLight, Vector3.zero, Quaternion.Euler(H(index, 62) * 30f, H(index, 63) * 90f, H(index, 64) * 30f), V(0.5f, 0.34f, 0.4f) * scale, 0.05f * scale);
                }, false, true));
            }
            for (int k = 0; k < 12; k++)
            {
                int index = k;
                p.Splinters.Add(Piece("Intro splinter " + k, delegate(Batch b)
                {
                    float width = 0.2f + 0.2f * H(index, 1);
                    float height = 0.8f + 1.4f * H(index, 2);
                    // Nine-point outline with uneven bottom and top edges. Points run up the right
                    // side and back down the left, and widths and heights are scaled per splinter.
                    Vector2[] profile = new Vector2[]
                    {
                        new Vector2(-width * 0.5f, -height * 0.5f + 0.1f * H(index, 3)),
                        new Vector2(-width * 0.1f, -height * 0.5f - 0.12f),
                        new Vector2(width * 0.2f, -height * 0.5f + 0.06f),
                        new Vector2(width * 0.5f, -height * 0.5f - 0.05f),
                        new Vector2(width * 0.5f, height * 0.5f - 0.2f),
                        new Vector2(width * 0.25f, height * 0.5f + 0.1f),
                        new Vector2(0f, height * 0.5f - 0.12f),
                        new Vector2(-width * 0.3f, height * 0.5f + 0.04f),
                        new Vector2(-width * 0.5f, height * 0.5f - 0.15f)
                    };
                    Blade(b, SiegeMat.Planks, Vector3.zero, Vector3.right, Vector3.up, profile, Vector2.zero, 0.1f, 0.1f);
                    // Iron nail head set a fifth of the height above the centre, just off the
                    // plank face at z -0.055.
                    Ball(b, SiegeMat.Iron, V(0f, height * 0.2f, -0.055f), Vector3.one * 0.025f, 3, 5, null, 0f, 0);
                }, false, true));
            }
            // EnemyPole matches the pole top drawn below, which runs from y 0 to 4.4.
            p.EnemyPole = 4.4f;
            p.EnemyBanner = Piece("Intro enemy banner", delegate(Batch b)
            {
                Log(b, SiegeMat.Beam, V(0f, 0f, 0f), V(0f, 4.4f, 0f), 0.07f, 8, true, SiegeMat.BeamEnd);
                Log(b, SiegeMat.Beam, V(-0.9f, 4.15f, -0.06f), V(0.9f, 4.15f, -0.06f), 0.05f, 7);
                foreach (float side in new float[]
                {
                    -1.0f, 1.0f
                })
                {
                    Ball(b, SiegeMat.Gold, V(side * 0.94f, 4.15f, -0.06f), Vector3.one * 0.065f, 4, 8, null, 0f, 0);
                }
                GoldKnob(b, V(0f, 4.4f, 0f), 0.1f);
            }, false, true);
            // The cloth is a separate piece parented to the pole, and its Renderer is kept in
            // EnemyCloth so it can be reached apart from the pole geometry.
            Transform enemyCloth = Piece("Intro enemy banner cloth", delegate(Batch b)
            {
                BannerCloth(b, V(0f, 4.1f, -0.1f), 1.6f, 2.5f, 1);
            }, false, true);
            enemyCloth.SetParent(p.EnemyBanner, false);
            p.EnemyCloth = enemyCloth.GetComponent<Renderer>();
            p.PlayerBanner = Piece("Intro player banner", delegate(Batch b)
            {
                // The staff is built from three segments that share endpoints, (0.06, 1.1, 0.02)
                // and (-0.03, 2.1, 0.05), so it reads as one crooked pole.
                Log(b, SiegeMat.Beam, V(0f, -0.4f, 0f), V(0.06f, 1.1f, 0.02f), 0.045f, 6, true, SiegeMat.BeamEnd);
                Log(b, SiegeMat.Beam, V(0.06f, 1.1f, 0.02f), V(-0.03f, 2.1f, 0.05f), 0.042f, 6, true, SiegeMat.BeamEnd);
                Log(b, SiegeMat.Beam, V(-0.03f, 2.1f, 0.05f), V(0.08f, 2.75f, 0.02f), 0.04f, 6, true, SiegeMat.BeamEnd);
                Log(b, SiegeMat.Beam, V(-0.55f, 2.6f, -0.02f), V(0.62f, 2.66f, -0.02f), 0.035f, 6, true, SiegeMat.BeamEnd);
                Ball(b, SiegeMat.BeamEnd, V(0.08f, 2.79f, 0.02f), V(0.06f, 0.07f, 0.06f), 4, 7, null, 0f, 0);
                // The first and last points are the same, so this rope forms a closed loop around
                // the staff near the crossbar.
                Rope(b, SiegeMat.Hide, new Vector3[]
                {
                    V(-0.02f, 2.55f, 0.07f),
                    V(0.09f, 2.62f, 0.02f),
                    V(0.04f, 2.7f, -0.06f),
                    V(-0.06f, 2.64f, -0.02f),
                    V(-0.02f, 2.55f, 0.07f)
                }, 0.016f, 4);
            }, false, true);
            Transform playerCloth = Piece("Intro player banner cloth", delegate(Batch b)
            {
                BannerCloth(b, V(0.03f, 2.58f, -0.07f), 1.05f, 1.45f, 2);
            }, false, true);
            playerCloth.SetParent(p.PlayerBanner, false);
            // Tilts the player cloth 7 degrees about z relative to its staff.
            playerCloth.localRotation = Quaternion.Euler(0f, 0f, -7f);
            p.PlayerCloth = playerCloth.GetComponent<Renderer>();
            // MoundTop is 2.3, which equals the second frustum's base y of 1 plus the 1.3 passed
            // after its radii.
            p.MoundTop = 2.3f;
            p.Mound = Piece("Intro mound", delegate(Batch b)
            {
                Frustum(b, SiegeMat.Meadow, V(0f, -0.3f, 0f), 13f, 7f, 1.3f, 20, false, false, 0.1f);
                Frustum(b, SiegeMat.Meadow, V(0f, 1f, 0f), 7f, 2.6f, 1.3f, 20, true, false, 0.1f);
                for (int l = 0; l < 9; l++)
                {
                    // Nine rocks spaced 2π/9 apart around the mound, each angle shifted by a
                    // per-index jitter from H.
                    float angle = (float)l * Mathf.PI * 2f / 9f + H(l, 31);
                    float radius = 3.5f + 6f * H(l, 32);
                    // The inner branch rises linearly from y 1 at radius 7 to y 2.3 at radius 2.6.
                    // The outer branch rises from -0.3 at radius 13 to 0.7 at radius 7.
                    float y2 = (radius > 7f) ? (1f * (13f - radius) / 6f - 0.3f) : (1f + 1.3f * (7f - radius) / 4.4f);
                    Pebble(b, SiegeMat.Rock, V(Mathf.Sin(angle) * radius, y2 - 0.1f, Mathf.Cos(angle) * radius), V(0.6f, 0.35f, 0.5f) * (0.6f + H(l, 33)), 7900 + l);
                }
                for (int m = 0; m < 14; m++)
                {
                    // Steps of 2.4 radians mean consecutive plants don't land next to each other
                    // around the mound.
                    float a = (float)m * 2.4f + H(m, 34);
                    float dist = 2.8f + 8f * H(m, 35);
                    float y3 = (dist > 7f) ? (1f * (13f - dist) / 6f - 0.3f) : (1f + 1.3f * (7f - dist) / 4.4f);
                    Vector3 spot = V(Mathf.Sin(a) * dist, y3, Mathf.Cos(a) * dist);
                    // Even m places a two-blob bush. Odd m places four stemmed flowers whose head
                    // material cycles with (m + n) % 3.
                    if (m % 2 == 0)
                    {
                        float size = 0.5f + 0.4f * H(m, 36);
                        Ball(b, SiegeMat.Foliage, spot + V(0f, size * 0.35f, 0f), V(1f, 0.7f, 0.9f) * size, 4, 9, null, 0.12f, 40 + m);
                        Ball(b, SiegeMat.Foliage, spot + V(size * 0.5f, size * 0.25f, 0.1f), V(0.7f, 0.5f, 0.6f) * size, 4, 8, null, 0.12f, 60 + m);
                    }
                    else
                    {
                        for (int n = 0; n < 4; n++)
                        {
                            Vector3 bloom = spot + V(Mathf.Cos((float)n * 1.7f) * 0.3f, 0.25f, Mathf.Sin((float)n * 1.7f) * 0.3f);
                            Log(b, SiegeMat.Foliage, bloom - V(0f, 0.26f, 0f), bloom, 0.012f, 4);
                            Ball(b, ((m + n) % 3 == 0) ? SiegeMat.StepDark : (((m + n) % 3 == 1) ? SiegeMat.StepMid : SiegeMat.Conifer), bloom, V(0.06f, 0.035f, 0.06f), 3, 6, null, 0f, 0);
                        }
                    }
                }
            }, false, true);
        }

        /// <summary>
        /// Creates the five intro weapons as separate pieces and deactivates all of them, so none
        /// shows until other code enables it.
        /// </summary>
        private void BuildWeapons(IntroProps p)
        {
            p.Sword = Piece("Intro sword", delegate(Batch b)
            {
                SwordModel(b);
            }, false, true);
            p.Axe = Piece("Intro axe", delegate(Batch b)
            {
                AxeModel(b);
            }, false, true);
            p.Spear = Piece("Intro spear", delegate(Batch b)
            {
                SpearModel(b);
            }, false, true);
            p.Bow = Piece("Intro bow", delegate(Batch b)
            {
                BowModel(b);
            }, false, true);
            p.Shield = Piece("Intro shield", delegate(Batch b)
            {
                ShieldModel(b, 0.37f, SiegeMat.PaintedBlue);
            }, false, true);
            foreach (Transform transform in new Transform[]
            {
                p.Sword, p.Axe, p.Spear, p.Bow, p.Shield
            })
            {
                transform.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Destroys every material recorded in _ownedIntroMaterials and then clears the list, so a
        /// second call destroys nothing again.
        /// </summary>
        public void DisposeIntroMaterials()
        {
            foreach (Material material in _ownedIntroMaterials)
            {
                DestroyOwned(material);
            }
            _ownedIntroMaterials.Clear();
        }

        /// <summary>
        /// This is an iterator, so nothing runs until it is enumerated. Each step creates at most
        /// one missing grey texture and yields that material's name. Entries that already exist are
        /// skipped, so running it again only fills gaps. The loop indexes GreyTextures up to
        /// SiegeTextures.Count, so the array must be at least that long.
        /// </summary>
        public static IEnumerable<string> PrepareGreyTextures()
        {
            for (int i = 0; i < SiegeTextures.Count; i++)
            {
                if (GreyTextures[i] == null)
                {
                    GreyTextures[i] = SiegeTextures.CreateGrey((SiegeMat)i, 2);
                    // HideAndDontSave keeps the texture hidden, out of scene saves and safe from
                    // Resources.UnloadUnusedAssets, so it stays until DisposeGreyTextures destroys
                    // it.
                    GreyTextures[i].hideFlags = HideFlags.HideAndDontSave;
                }
                yield return ((SiegeMat)i).ToString();
            }
        }

        /// <summary>
        /// Destroys every cached grey texture and sets each slot to null, so a later
        /// PrepareGreyTextures call rebuilds them.
        /// </summary>
        public static void DisposeGreyTextures()
        {
            for (int i = 0; i < GreyTextures.Length; i++)
            {
                DestroyOwned(GreyTextures[i]);
                GreyTextures[i] = null;
            }
        }

        /// <summary>
        /// Switches the main texture of this instance's materials, skipping null slots and Glow and
        /// Flame. When grey is requested but that slot's grey texture hasn't been prepared, the
        /// shared texture is used instead. Passing false restores SharedTextures.
        /// </summary>
        public void UseGreyTextures(bool grey)
        {
            for (int i = 0; i < _materials.Length; i++)
            {
                SiegeMat m = (SiegeMat)i;
                if (_materials[i] != null && m != SiegeMat.Glow && m != SiegeMat.Flame)
                {
                    Texture2D tex = (grey && GreyTextures[i] != null) ? GreyTextures[i] : SharedTextures[i];
                    SetTexture(_materials[i], tex);
                }
            }
            // The banner material is held outside _materials, so it is updated separately, using
            // the BannerCloth texture slot.
            if (_bannerMaterial != null)
            {
                SetTexture(_bannerMaterial, (grey && GreyTextures[(int)SiegeMat.BannerCloth] != null) ? GreyTextures[(int)SiegeMat.BannerCloth] : SharedTextures[(int)SiegeMat.BannerCloth]);
            }
        }

        /// <summary>
        /// Writes both _MainTex and _BaseMap when the shader has them, so built-in style and
        /// URP-style shaders both receive the texture.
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
        /// Drops near-degenerate triangles, where the squared cross product is below 1e-14. If the
        /// face normal points against the sum of the vertex normals, the triangle is emitted with
        /// vertices 1 and 2 swapped, together with their normals and UVs, so its front side agrees
        /// with the supplied normals.
        /// </summary>
        private static void TriN(Batch b, SiegeMat m, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 n0, Vector3 n1, Vector3 n2, Vector2 u0, Vector2 u1, Vector2 u2)
        {
            Vector3 cross = Vector3.Cross(p1 - p0, p2 - p0);
            if (cross.sqrMagnitude < 1e-14f)
            {
                return;
            }
            if (Vector3.Dot(cross, n0 + n1 + n2) < 0f)
            {
                b.Tri(m, p0, p2, p1, n0, n2, n1, u0, u2, u1);
                return;
            }
            b.Tri(m, p0, p1, p2, n0, n1, n2, u0, u1, u2);
        }

        /// <summary>
        /// Builds an orthonormal frame around the axis. When the axis is within about 18° of
        /// vertical (|y| &gt; 0.95), forward is crossed in place of up, because crossing two nearly
        /// parallel vectors gives a near-zero result that can't be normalized. x and up are
        /// perpendicular unit vectors, so z comes out unit length without normalizing.
        /// </summary>
        private static void Basis(Vector3 axis, out Vector3 up, out Vector3 x, out Vector3 z)
        {
            up = axis.normalized;
            x = Vector3.Cross(up, (Mathf.Abs(up.y) > 0.95f) ? Vector3.forward : Vector3.up).normalized;
            z = Vector3.Cross(x, up);
        }

        /// <summary>
        /// Revolves a profile of (radius, height) points around the axis in the given number of
        /// slices, starting at phase. It returns at once if the profile has fewer than two points.
        /// </summary>
        private static void Lathe(Batch b, SiegeMat m, Vector3 origin, Vector3 axis, Vector2[] profile, int sides, bool capStart = false, bool capEnd = false, float phase = 0f, SiegeMat? capMat = null)
        {
            if (profile.Length < 2)
            {
                return;
            }
            Vector3 up;
            Vector3 right;
            Vector3 forward;
            Basis(axis, out up, out right, out forward);
            float uvFactor = 1f / SiegeTextures.UvScale(m);
            int count = profile.Length;
            Vector2[] normals = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                // Each normal comes from the difference of the neighbouring points, using one side
                // only at the two ends, rotated by -90°. For example, a profile rising straight
                // up, delta (0, 1), gives the outward normal (1, 0). A zero-length difference
                // falls back to (1, 0).
                Vector2 delta = profile[Mathf.Min(count - 1, i + 1)] - profile[Mathf.Max(0, i - 1)];
                Vector2 normal = new Vector2(delta.y, -delta.x);
                normals[i] = ((normal.sqrMagnitude < 1e-10f) ? new Vector2(1f, 0f) : normal.normalized);
            }
            // u spans the circumference at the widest radius and v follows the arc length along
            // the profile. Both are divided by the material's UV scale, so the texture keeps the
            // same density in both directions.
            float maxRadius = 0f;
            float length = 0f;
            foreach (Vector2 point in profile)
            {
                maxRadius = Mathf.Max(maxRadius, point.x);
            }
            float[] vCoords = new float[count];
            for (int k = 1; k < count; k++)
            {
                length += (profile[k] - profile[k - 1]).magnitude;
                vCoords[k] = length * uvFactor;
            }
            for (int l = 0; l < sides; l++)
            {
                float angle0 = phase + (float)l * Mathf.PI * 2f / (float)sides;
                float angle1 = phase + (float)(l + 1) * Mathf.PI * 2f / (float)sides;
                Vector3 dir0 = right * Mathf.Cos(angle0) + forward * Mathf.Sin(angle0);
                Vector3 dir1 = right * Mathf.Cos(angle1) + forward * Mathf.Sin(angle1);
                float uStart = (float)l * maxRadius * Mathf.PI * 2f / (float)sides * uvFactor;
                float uEnd = (float)(l + 1) * maxRadius * Mathf.PI * 2f / (float)sides * uvFactor;
                for (int j = 0; j < count - 1; j++)
                {
                    Vector2 lower = profile[j];
                    Vector2 upper = profile[j + 1];
                    Vector3 lower0 = origin + dir0 * lower.x + up * lower.y;
                    Vector3 lower1 = origin + dir1 * lower.x + up * lower.y;
                    Vector3 upper0 = origin + dir0 * upper.x + up * upper.y;
                    Vector3 upper1 = origin + dir1 * upper.x + up * upper.y;
                    Vector3 nLower0 = dir0 * normals[j].x + up * normals[j].y;
                    Vector3 nLower1 = dir1 * normals[j].x + up * normals[j].y;
                    Vector3 nUpper0 = dir0 * normals[j + 1].x + up * normals[j + 1].y;
                    Vector3 nUpper1 = dir1 * normals[j + 1].x + up * normals[j + 1].y;
                    // A profile point with radius 0.0005 or less lies on the axis, so its two
                    // corners meet and the matching triangle of the quad would collapse; that
                    // triangle is skipped.
                    if (lower.x > 0.0005f)
                    {
                        TriN(b, m, lower0, lower1, upper1, nLower0, nLower1, nUpper1, new Vector2(uStart, vCoords[j]), new Vector2(uEnd, vCoords[j]), new Vector2(uEnd, vCoords[j + 1]));
                    }
                    if (upper.x > 0.0005f)
                    {
                        TriN(b, m, lower0, upper1, upper0, nLower0, nUpper1, nUpper0, new Vector2(uStart, vCoords[j]), new Vector2(uEnd, vCoords[j + 1]), new Vector2(uStart, vCoords[j + 1]));
                    }
                }
                // Each slice adds one fan triangle to the cap, using capMat when one is given.
                // FixLast then makes it face -up at the start and +up at the end, whatever order
                // the vertices were given in.
                if (capStart && profile[0].x > 0.0005f)
                {
                    Vector3 startCenter = origin + up * profile[0].y;
                    b.Tri(capMat ?? m, startCenter, startCenter + dir1 * profile[0].x, startCenter + dir0 * profile[0].x);
                    FixLast(b, capMat ?? m, -up);
                }
                if (capEnd && profile[count - 1].x > 0.0005f)
                {
                    Vector3 endCenter = origin + up * profile[count - 1].y;
                    b.Tri(capMat ?? m, endCenter, endCenter + dir0 * profile[count - 1].x, endCenter + dir1 * profile[count - 1].x);
                    FixLast(b, capMat ?? m, up);
                }
            }
        }

        /// <summary>
        /// Relies on the triangle just added to this material's Part being its last three Vertices,
        /// Uvs and Normals entries. If the triangle's face normal points away from outward, it
        /// swaps the second and third positions and UVs. It also replaces all three normals with
        /// the unit outward vector, but only when it swaps; an already outward triangle keeps the
        /// normals Tri gave it.
        /// </summary>
        private static void FixLast(Batch b, SiegeMat m, Vector3 outward)
        {
            // Parts is indexed by material, and a slot is null when nothing has been emitted with
            // that material yet.
            Part part = b.Parts[(int)m];
            if (part == null || part.Vertices.Count < 3)
            {
                return;
            }
            int index = part.Vertices.Count - 3;
            if (Vector3.Dot(Vector3.Cross(part.Vertices[index + 1] - part.Vertices[index], part.Vertices[index + 2] - part.Vertices[index]), outward) >= 0f)
            {
                return;
            }
            Vector3 swapVertex = part.Vertices[index + 1];
            part.Vertices[index + 1] = part.Vertices[index + 2];
            part.Vertices[index + 2] = swapVertex;
            Vector2 swapUv = part.Uvs[index + 1];
            part.Uvs[index + 1] = part.Uvs[index + 2];
            part.Uvs[index + 2] = swapUv;
            Vector3 normalized = outward.normalized;
            part.Normals[index] = normalized;
            part.Normals[index + 1] = normalized;
            part.Normals[index + 2] = normalized;
        }
    }
}
