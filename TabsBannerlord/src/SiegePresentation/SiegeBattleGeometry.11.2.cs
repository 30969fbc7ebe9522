/*
 * Builds the intro scene's props as procedural meshes. BuildDreamProps fills an IntroProps with a
 * hill heaped with arms and gold, a throne, a crown, a sun disc and eight banners whose cloth is a
 * separate child object. BuildFireSet groups scorched ground, ruined walls, 70 flames and 40 ember
 * cubes under one transform, stored as FireSet. Each prop is a Piece whose lambda emits shapes
 * into a Batch. Reused shapes are either built once into their own Batch and stamped, or written
 * by a static helper. The IntroProps lists must already exist, because both builders only Add to
 * them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    /// <summary>
    /// Procedural meshes for the siege presentation. This part builds the intro props:
    /// the hill of fallen arms, the throne, the crown, the sun disc, the kingdom banners
    /// and the fire set with its ruins, flames and embers.
    /// </summary>
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        /// <summary>
        /// Sets HillTop, Hill, Throne, Crown and Sun, and appends eight entries each to Banners and
        /// BannerCloths. Calling this again adds eight more banners rather than replacing them.
        /// </summary>
        private void BuildDreamProps(IntroProps p)
        {
            // Matches the stacked mound below: the second Frustum starts at y 1.6, where the first
            // one's 1.6 height argument ends, and adds 1.8, so 1.6 + 1.8 = 3.4.
            p.HillTop = 3.4f;
            p.Hill = Piece("Intro hill", b =>
            {
                // Two stacked frustums make the mound, ringed with pebbles.
                Frustum(b, SiegeMat.Dirt, V(0, 0, 0), 9.0f, 5.5f, 1.6f, 16, false, false, 0f);
                // Its first radius, 5.5, equals the lower frustum's second radius, so the two
                // tiers meet without a step.
                Frustum(b, SiegeMat.Dirt, V(0, 1.6f, 0), 5.5f, 2.2f, 1.8f, 16, true);
                for (int s = 0; s < 14; s++)
                {
                    // The 14 pebbles step 2π/14 radians (about 0.449) apart, each nudged by a
                    // scaled H term; the height is lowered by 0.08 so they sit slightly sunk.
                    float h = s * Mathf.PI * 2f / 14f + H(s, 3) * 0.3f, ring = 4.5f + 3.5f * H(s, 4);
                    // The last argument, 900 + s, gives every pebble its own integer.
                    Pebble(b, SiegeMat.Rock, V(Mathf.Sin(h) * ring, xd(xf(h), ring) - 0.08f, Mathf.Cos(h) * ring),
                        V(0.7f, 0.45f, 0.6f) * (0.7f + ScaffoldHeight * H(s, 5)), 900 + s);
                }
                // Weapon and armour models are built once, then stamped around the hill.
                var sword = new Batch(); SwordModel(sword);
                var axe = new Batch(); AxeModel(axe);
                var spear = new Batch(); SpearModel(spear);
                // The two shield variants differ in their size argument and material; they are
                // alternated below by i % 4.
                var blueShield = new Batch(); ShieldModel(blueShield, 0.4f, SiegeMat.PaintedBlue);
                var goldShield = new Batch(); ShieldModel(goldShield, 0.36f, SiegeMat.Beam);
                var helm = new Batch(); HelmetModel(helm);
                // Each of the 12 steps places one weapon and then one shield or helmet close
                // beside it.
                for (int i = 0; i < 12; i++)
                {
                    float h = i * Mathf.PI * 2f / 12f + 0.2f, ring = 3.0f + 4.5f * H(i, 7);
                    var gp = V(Mathf.Sin(h) * ring, xd(xf(h), ring) - 0.05f, Mathf.Cos(h) * ring);
                    // Spill is a mostly upward unit vector tipped by H terms before normalising;
                    // if both terms are 0.5 it points straight up.
                    var spill = V((H(i, 8) - 0.5f) * 0.7f, 1f, (H(i, 10) - 0.5f) * 0.7f).normalized;
                    var lean = Quaternion.Euler(0, H(i, 9) * 360f, 0);
                    // i % 3 cycles sword, spear, axe, four of each. Swords and axes are pushed out
                    // along spill and turned so their up axis points down it. Spears are sunk 0.2
                    // and aligned with spill.
                    if (i % 3 == 0)
                        EmitTransformed(b, sword, gp + spill * 0.78f,
                            Quaternion.FromToRotation(Vector3.up, -spill) * lean, StoneKeepWall);
                    else if (i % 3 == 1)
                        EmitTransformed(b, spear, gp - spill * 0.2f,
                            Quaternion.FromToRotation(Vector3.up, spill) * lean, 1.1f);
                    else
                        EmitTransformed(b, axe, gp + spill * 0.6f,
                            Quaternion.FromToRotation(Vector3.up, -spill) * lean, 1.3f);
                    // The shield or helmet sits 0.3 radians past the weapon on a ring 0.2 wider.
                    float ch = xf(h + 0.3f), cr = ring + 0.2f;
                    // For even i the angle snaps to the centre of a π/8 sector, e.g. 1.0 / 0.3927
                    // = 2.55, floor 2, so (2 + 0.5) × 0.3927 = 0.982. The radius is then clamped
                    // to 2.9–4.8, or raised to at least RingHouseDepth, depending on wz.
                    if (i % 2 == 0) { ch = (Mathf.Floor(ch / (Mathf.PI / 8f)) + 0.5f) * (Mathf.PI / 8f); cr = wz(ch, cr) < 5.5f ? Mathf.Clamp(cr, 2.9f, 4.8f) : Mathf.Max(cr, RingHouseDepth); }
                    var cp = V(Mathf.Sin(ch) * cr, xd(ch, cr), Mathf.Cos(ch) * cr);
                    var lean2 = xe(ch, cr);
                    var toward = V(Mathf.Sin(ch), 0, Mathf.Cos(ch));
                    // Even i gives six shields and odd i six helmets. Of the shields, i = 0, 4 and
                    // 8 are blue and i = 2, 6 and 10 are gold.
                    if (i % 2 == 0)
                    {
                        // Shields lie on the slope, spun about its normal.
                        var shield = Quaternion.AngleAxis(H(i, 12) * 360f, lean2)
                            * Quaternion.LookRotation(lean2, -toward);
                        // The 0.045 lift along lean2 keeps the shield from cutting into the slope.
                        EmitTransformed(b, i % 4 == 0 ? blueShield : goldShield,
                            cp + lean2 * 0.045f, shield, 1.3f);
                    }
                    else
                        EmitTransformed(b, helm, cp + V(0, 0.05f, 0),
                            Quaternion.Euler((H(i, 13) - 0.5f) * 50f, H(i, 14) * 360f, 70f + 40f * H(i, 15)), 1.3f);
                }
                // Gold nuggets and coins strewn over the hilltop.
                for (int i = 0; i < 26; i++)
                {
                    // The 26 items lie within ±0.9 radians of h = 0, on the -z side of the hill.
                    // Atan2(sin h, -cos h) is the placed point's own angle, e.g. h = 0 gives π, so
                    // the height lookup uses the spot where the item actually lies.
                    float h = -0.9f + 1.8f * H(i, 21), ring = 2.1f + 1.4f * H(i, 22);
                    var gp = V(Mathf.Sin(h) * ring, xd(xf(Mathf.Atan2(Mathf.Sin(h), -Mathf.Cos(h))), ring) + 0.005f, -Mathf.Cos(h) * ring);
                    // The first 4 are flattened gold nuggets. The other 22 are lathed coins 0.03
                    // thick, each tilted by up to ±35° about x and z.
                    if (i < 4)
                        Ball(b, SiegeMat.Gold, gp, V(0.32f, 0.13f, 0.28f) * (0.7f + 0.5f * H(i, 23)), 4, 10, null, 0.08f, 30 + i);
                    else
                        Lathe(b, SiegeMat.Gold, gp, Quaternion.Euler(H(i, 24) * 70f - 35f, 0, H(i, 25) * 70f - 35f) * Vector3.up,
                            new[] { new Vector2(0, 0), new Vector2(0.07f, 0), new Vector2(0.08f, 0.015f), new Vector2(0.07f, 0.03f), new Vector2(0f, 0.03f) }, 10);
                }
            }, full: true);
            // Builds the throne from the ground up, each part resting on the one before.
            p.Throne = Piece("Intro throne", b =>
            {
                // Everything faces the hall door (+z).
                var seat = Quaternion.identity;
                // The plinth spans 0 to 0.14, and the next step spans 0.14 to 0.28.
                BevelBox(b, SiegeMat.CastleStone, V(0, 0.07f, 0), seat, V(2.4f, 0.14f, 2.1f), 0.05f);
                BevelBox(b, SiegeMat.CastleStone, V(0, 0.21f, 0.05f), seat, V(2.0f, 0.14f, 1.8f), 0.05f);
                // Centred at 0.285 with 0.012 thickness, the rug spans 0.279 to 0.291, so it rests
                // on the upper step.
                BevelBox(b, SiegeMat.Rug, V(0, 0.285f, -0.45f), seat, V(0.95f, 0.012f, 0.9f), 0.004f);
                // The seat block spans 0.28 to 0.62, and the seat cushion at 0.64 sits on top of
                // it.
                BevelBox(b, SiegeMat.Beam, V(0, 0.45f, 0.02f), seat, V(1.3f, 0.34f, 1.05f), 0.07f);
                Ball(b, SiegeMat.Rug, V(0, 0.64f, -0.04f), V(0.56f, 0.07f, 0.44f), 4, 14);
                Blade(b, SiegeMat.Beam, V(0, 0, 0.5f), Vector3.right, Vector3.up, xg(1.3f, 0.6f, 2.55f), new Vector2(0, StoneDoorHalf), 0.22f, 0.22f);
                Blade(b, SiegeMat.Rug, V(0, 0, 0.375f), Vector3.right, Vector3.up, xg(0.9f, 0.78f, 2.25f), new Vector2(0, StoneDoorHalf), 0.03f, 0.03f); // back cushion
                // A gilded sunburst crest over the back.
                Ring(b, SiegeMat.Gold, V(0, 2.62f, 0.5f), Vector3.forward, 0.17f, 0.045f, 14, 5);
                Ball(b, SiegeMat.Gold, V(0, 2.62f, 0.5f), V(0.12f, 0.12f, 0.07f), 5, 10);
                // Eight rays step 45° in the xy plane. Each is a 0.14-long cone starting 0.2 from
                // the centre, just past the ring's 0.17 radius.
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * Mathf.PI / 4f;
                    var d = V(Mathf.Cos(angle), Mathf.Sin(angle), 0);
                    Lathe(b, SiegeMat.Gold, V(0, 2.62f, 0.5f) + d * 0.2f, d,
                        new[] { new Vector2(0.05f, 0), new Vector2(0f, 0.14f) }, 6);
                }
                // Carved back posts, armrests and front legs on each side.
                foreach (float side in new[] { -1f, 1f })
                {
                    // The post stands on the upper step at 0.28; its profile ends at 2.3, so its
                    // top is 0.28 + 2.3 = 2.58, exactly where GoldKnob goes.
                    Lathe(b, SiegeMat.Gold, V(side * 0.7f, 0.28f, 0.5f), Vector3.up,
                        new[] { new Vector2(0.11f, 0), new Vector2(0.08f, 0.12f), new Vector2(0.07f, 0.9f),
                                new Vector2(0.10f, 1f), new Vector2(0.07f, 1.1f), new Vector2(0.065f, 2.1f),
                                new Vector2(0.10f, 2.2f), new Vector2(0.06f, 2.3f) }, 10, false, true);
                    GoldKnob(b, V(side * 0.7f, 2.58f, 0.5f), 0.1f);
                    // The armrest runs from z 0.45 to -0.44 at height 0.92, with a gold ball
                    // capping its front end at -0.5.
                    BevelBeam(b, SiegeMat.Beam, V(side * 0.66f, 0.92f, 0.45f), V(side * 0.66f, 0.92f, -0.44f), 0.16f, 0.12f, Vector3.up, 0.04f);
                    Ball(b, SiegeMat.Rug, V(side * 0.66f, 1f, 0), V(0.08f, 0.04f, 0.4f), 3, 10);
                    Ball(b, SiegeMat.Gold, V(side * 0.66f, 0.93f, -0.5f), Vector3.one * 0.085f, 5, 9);
                    // The front leg rises from 0.55 by the profile's 0.37, reaching 0.92 under the
                    // armrest.
                    Lathe(b, SiegeMat.Beam, V(side * 0.66f, 0.55f, -0.42f), Vector3.up,
                        new[] { new Vector2(0.06f, 0), new Vector2(0.045f, 0.15f), new Vector2(0.06f, 0.3f), new Vector2(0.05f, 0.37f) }, 8);
                }
            }, full: true);
            // The crown is a flared band with trim rings, six points and six gems.
            p.Crown = Piece("Intro crown", b =>
            {
                Lathe(b, SiegeMat.Gold, V(0, 0, 0), Vector3.up,
                    new[] { new Vector2(0.2f, 0), new Vector2(0.207f, 0.03f), new Vector2(0.218f, 0.11f) }, 16);
                // This profile runs top to bottom at a slightly smaller radius, giving the band an
                // inner wall.
                Lathe(b, SiegeMat.Gold, V(0, 0, 0), Vector3.up,
                    new[] { new Vector2(0.205f, 0.11f), new Vector2(0.19f, 0) }, 16);
                Ring(b, SiegeMat.Gold, V(0, 0.008f, 0), Vector3.up, 0.203f, 0.014f, 18, 5);
                Ring(b, SiegeMat.Gold, V(0, 0.112f, 0), Vector3.up, 0.215f, 0.012f, 18, 5);
                // The six points step 60°; each cone starts on the band's top edge at radius
                // 0.214.
                for (int i = 0; i < 6; i++)
                {
                    float h = i * Mathf.PI / 3f;
                    var d = V(Mathf.Sin(h), 0, Mathf.Cos(h));
                    var top = d * 0.214f + V(0, 0.11f, 0);
                    Lathe(b, SiegeMat.Gold, top, Vector3.up, new[] { new Vector2(0.045f, 0), new Vector2(0.03f, 0.06f), new Vector2(0.008f, 0.12f) }, 6);
                    // The ball sits 0.135 up, just above the cone's 0.12 tip.
                    Ball(b, SiegeMat.Gold, top + V(0, 0.135f, 0), Vector3.one * 0.024f, 4, 7);
                    // Gems sit halfway between points, at radius 0.222 just outside the 0.218
                    // outer wall, facing outward and alternating Beam and Flame materials.
                    float a = h + Mathf.PI / 6f;
                    var x = V(Mathf.Sin(a), 0, Mathf.Cos(a));
                    Ball(b, i % 2 == 0 ? SiegeMat.Beam : SiegeMat.Flame,
                        x * 0.222f + V(0, 0.058f, 0), V(0.024f, 0.028f, 0.014f), 4, 8, Quaternion.LookRotation(x));
                }
            }, full: true);
            // Builds a flat disc of radius 14 and thickness 0.1.
            p.Sun = Piece("Intro sun", b => Frustum(b, SiegeMat.Glow, Vector3.zero, 14f, 14f, 0.1f, 28, true, true));
            p.Sun.localRotation = Quaternion.Euler(90, 0, 0); // burst toward the camera
            for (int i = 0; i < 8; i++)
            {
                // Copying i gives each lambda its own value; C# shares one for-loop variable
                // across iterations, so a late-run lambda capturing i would see 8.
                int seed = i;
                var banner = Piece("Intro kingdom banner " + i, b =>
                {
                    // The pole is RingHouseDepth tall; GoldKnob caps it at that same height.
                    Log(b, SiegeMat.Beam, V(0, 0, 0), V(0, RingHouseDepth, 0), 0.07f, 8, true, SiegeMat.BeamEnd);
                    Ring(b, SiegeMat.Gold, V(0, 5.5f, 0), Vector3.up, 0.075f, 0.02f, 10, 4);
                    // The crossbar spans x ±1 at y 5.9, with end balls at ±1.04. The cloth hangs
                    // from y 5.85, and its 1.8 width fits under the bar.
                    Log(b, SiegeMat.Beam, V(-1f, 5.9f, -0.06f), V(1f, 5.9f, -0.06f), 0.05f, 7);
                    foreach (float side in new[] { -1f, 1f })
                        Ball(b, SiegeMat.Gold, V(side * 1.04f, 5.9f, -0.06f), Vector3.one * 0.07f, 4, 8);
                    GoldKnob(b, V(0, RingHouseDepth, 0), 0.11f);
                }, full: true);
                // The cloth is its own object, parented to the pole, so its renderer
                // can be handled apart from the wood.
                var cloth = Piece("Intro kingdom banner cloth " + i,
                    b => BannerCloth(b, V(0, 5.85f, -0.1f), 1.8f, 2.8f, seed), full: true);
                // Passing false keeps the cloth's local coordinates, so its baked 5.85 height
                // stays relative to the pole, and moving the pole moves the cloth.
                cloth.SetParent(banner, false);
                p.Banners.Add(banner);
                // Renderers are added in the same order as banners, so BannerCloths[i] belongs to
                // Banners[i].
                p.BannerCloths.Add(cloth.GetComponent<Renderer>());
            }
        }

        /// <summary>A banner as two-sided cloth: a forked panel with a gold diamond
        /// device on each face.</summary>
        private static void BannerCloth(Batch b, Vector3 top, float width, float height, int seed)
        {
            float half = width * 0.5f;
            var tl = top + V(-half, 0, 0); var tr = top + V(half, 0, 0);
            var br = top + V(half, -height, 0); var bl = top + V(-half, -height, 0);
            // The fork notch sits 82% down the centre line: for height 2.8 it is 2.296 below the
            // top, 0.504 above the tail ends.
            var fork = top + V(0f, -height * 0.82f, 0);
            // Each outline is emitted once with normal -z and once with +z: a quad tl, tr, br,
            // fork and a triangle tl, fork, bl.
            Face(b, SiegeMat.Canvas, -Vector3.forward, tl, tr, br, fork);
            Face(b, SiegeMat.Canvas, -Vector3.forward, tl, fork, bl);
            Face(b, SiegeMat.Canvas, Vector3.forward, tl, tr, br, fork);
            Face(b, SiegeMat.Canvas, Vector3.forward, tl, fork, bl);
            // The device: a gold diamond standing just proud of each face.
            var dev = top + V(0f, -height * 0.42f, -0.02f);
            // For width 1.8, r is 0.36 and the vertical half-extent is 1.3 × r = 0.468.
            float r = width * 0.2f;
            Face(b, SiegeMat.Gold, -Vector3.forward, dev + V(0, r * 1.3f, 0), dev + V(r, 0, 0), dev + V(0, -r * 1.3f, 0), dev + V(-r, 0, 0));
            Face(b, SiegeMat.Gold, Vector3.forward, dev + V(0, r * 1.3f, 0.04f), dev + V(r, 0, 0.04f), dev + V(0, -r * 1.3f, 0.04f), dev + V(-r, 0, 0.04f));
        }

        /// <summary>A flame as three crossed tongues: each is a sine-bulged outline
        /// leaning to a seeded side, fanned into triangles from a point up the body.
        /// Pivot at the flame-body bottom; scale by source height.</summary>
        private static void FlameTongue(Batch b, int seed)
        {
            // Gives 10 points up each edge, so each outline has 20 points.
            const int segments = 9;
            for (int t = 0; t < 3; t++)
            {
                // The tongues sit at 0°, 60° and 120° plus jitter. Each is two-sided, so three
                // planes cover the full turn.
                float head = t * Mathf.PI / 3f + H(seed, t) * 0.4f;
                var flat = V(Mathf.Cos(head), 0, Mathf.Sin(head));
                // Right is the normal of the tongue's plane.
                var right = Vector3.Cross(flat, Vector3.up);
                var outline = new List<Vector3>();
                for (int s = 0; s <= segments; s++)
                {
                    float y = (float)s / segments;
                    // The half-width is zero at y = 0 and y = 1. For y = 0.5: 0.5^0.62 ≈ 0.651,
                    // sin(π × 0.651) ≈ 0.889, and 0.34 × 0.889 × 0.825 ≈ 0.249.
                    float sway = 0.34f * Mathf.Sin(Mathf.PI * Mathf.Pow(y, 0.62f)) * (1f - 0.35f * y);
                    // The lean grows with y², so the tip bends most; it is centred when H(seed, 7
                    // + t) is 0.5.
                    float x = 0.14f * y * y * (H(seed, 7 + t) - 0.5f) * 2f;
                    outline.Add(flat * (x + sway) + V(0, 1f, 0) * y);
                }
                // The downward pass traces the other edge, so the outline runs up one side and
                // back down the other.
                for (int s = segments; s >= 0; s--)
                {
                    float y = (float)s / segments;
                    float sway = 0.34f * Mathf.Sin(Mathf.PI * Mathf.Pow(y, 0.62f)) * (1f - 0.35f * y);
                    float x = 0.14f * y * y * (H(seed, 7 + t) - 0.5f) * 2f;
                    outline.Add(flat * (x - sway) + V(0, 1f, 0) * y);
                }
                // The fan centre sits 0.32 up the centre line.
                var tipOffset = V(0, 1f, 0) * 0.32f;
                for (int i = 0; i < outline.Count; i++)
                {
                    var v0 = outline[i]; var v1 = outline[(i + 1) % outline.Count];
                    // Skips zero-length edges: the tip point appears twice in a row, and the wrap
                    // from the last point back to the first joins two points at the origin.
                    if ((v0 - v1).sqrMagnitude < 0.00000001f) continue;
                    Face(b, SiegeMat.Flame, right, tipOffset, v0, v1);
                    // The back copy is shifted 0.002 along -right's opposite so it is not coplanar
                    // with the front face.
                    Face(b, SiegeMat.Flame, -right, tipOffset, v0 + right * 0.002f, v1 + right * 0.002f);
                }
            }
        }

        /// <summary>
        /// Parents every fire-set piece under one transform on Root's layer, so FireSet moves or
        /// hides them together; Root must exist before this runs.
        /// </summary>
        private void BuildFireSet(IntroProps p)
        {
            var set = new GameObject("Intro fire set").transform;
            set.gameObject.layer = Root.layer;
            set.SetParent(Root.transform, false);

            p.FireSet = set;
            // CragTop is passed to the crag Frustum below as its height, so the two always agree.
            p.CragTop = 1.6f;
            Piece("Intro scorched ground", b =>
            {
                // The ground slab spans -0.6 to 0, level with the crag's base.
                Frustum(b, SiegeMat.Mud, V(0, -0.6f, 0), 120f, 120f, 0.6f, 32, true);
                Frustum(b, SiegeMat.Rock, V(0, 0, 0), 3.2f, 1.1f, p.CragTop, 9, true, false, 0.3f);
                for (int s = 0; s < 7; s++)
                {
                    // Seven rocks step 2π/7 from a 0.4 offset; 4100 + s gives each its own
                    // integer.
                    float h = s * Mathf.PI * 2f / 7f + 0.4f, near = StairGuardFootClear + H(s, 41);
                    Rock(b, SiegeMat.Rock, V(Mathf.Sin(h) * near, 0.35f, Mathf.Cos(h) * near),
                        V(0.9f, 0.7f, ScaffoldHeight) * (0.7f + 0.6f * H(s, 42)), 4100 + s);
                }
            }, full: true).SetParent(set, false);
            Piece("Intro ruins", b =>
            {
                for (int s = 0; s < 11; s++)
                {
                    // For s from 0 to 10, s / 10 spans 0 to 1, so the walls fan from -1.25 to
                    // HallDado, 22 or more units out.
                    float h = Mathf.Lerp(-1.25f, HallDado, s / 10f) + (H(s, 51) - 0.5f) * 0.12f, ring = 22f + 9f * H(s, 52);
                    var gp = V(Mathf.Sin(h) * ring, 0, Mathf.Cos(h) * ring);
                    float wd = 3f + 3f * H(s, 53), wh = 3f + 4f * H(s, 54);
                    // outw points from the wall back toward the centre; spanw runs along the wall,
                    // so each wall faces inward.
                    var outw = (V(0, 0, 0) - gp).normalized;
                    var spanw = Vector3.Cross(Vector3.up, outw);
                    // Centring at wh × 0.5 puts the box's base on the ground.
                    OBox(b, SiegeMat.Shadow, gp + Vector3.up * wh * 0.5f, spanw, Vector3.up, outw, V(wd, wh, 3f));
                    float rise = wd * 0.1f * H(s, 55), lift = 1.6f + H(s, 56);
                    var hg = outw * StoneDoorHalf;
                    var l0 = gp - spanw * wd * 0.5f + Vector3.up * wh;
                    var l1 = gp + spanw * wd * 0.5f + Vector3.up * wh;
                    // The gable tip is shifted sideways by rise and raised by lift. The hg offset
                    // gives it thickness as a front triangle, a back triangle and two sloped
                    // quads.
                    var tip = gp + spanw * rise + Vector3.up * (wh + lift);
                    Face(b, SiegeMat.Shadow, outw, l0 + hg, l1 + hg, tip + hg);
                    Face(b, SiegeMat.Shadow, -outw, l0 - hg, l1 - hg, tip - hg);
                    Face(b, SiegeMat.Shadow, (Vector3.up - spanw).normalized, l0 - hg, l0 + hg, tip + hg, tip - hg);
                    Face(b, SiegeMat.Shadow, (Vector3.up + spanw).normalized, l1 - hg, l1 + hg, tip + hg, tip - hg);
                }
                // A tower 13 tall stands at (-9, 0, 30), with four blocks around its top at
                // 1.6-radian steps.
                Frustum(b, SiegeMat.Shadow, V(-9f, 0, 30f), 3.2f, 2.6f, 13f, 10, true);
                for (int s = 0; s < 4; s++)
                    Box(b, SiegeMat.Shadow, V(-9f + Mathf.Sin(s * 1.6f) * 2.6f, 13.6f, 30f + Mathf.Cos(s * 1.6f) * 2.6f), V(1f, StoneKeepWall, 1), true);
            }).SetParent(set, false);
            // The fixed seed 61 repeats the same layout; the if-branch draws 4 values per flame
            // and the else-branch 5, so reordering any draw shifts every later flame.
            var rng = new System.Random(61);
            for (int i = 0; i < 70; i++)
            {
                float head; float range; float len;
                // The first 46 flames lie 13 to 35 out and 2.5 to 7.5 tall. The last 24 sit 1.3 to
                // 2.3 radians to either side, 6 to 14 out.
                if (i < 46) { head = Mathf.Lerp(-1.5f, StoneDoorHalf, (float)rng.NextDouble()); range = 13f + 22f * (float)rng.NextDouble(); len = 2.5f + 5f * (float)rng.NextDouble(); }
                else { head = (rng.NextDouble() < 0.5 ? -1 : 1) * Mathf.Lerp(1.3f, 2.3f, (float)rng.NextDouble()); range = 6f + 8f * (float)rng.NextDouble(); len = 1.2f + StairGuardFootClear * (float)rng.NextDouble(); }
                int seed = i;
                // Seeds 300 to 369 give each flame its own shape.
                var flame = Piece("Intro flame " + i, b => FlameTongue(b, 300 + seed));
                flame.SetParent(set, false);
                flame.localPosition = V(Mathf.Sin(head) * range, 0, Mathf.Cos(head) * range);
                // FlameTongue's pivot is at its base, so scaling y by len stretches the flame up
                // from the ground.
                flame.localScale = new Vector3(len * ScaffoldHeight, len, len * ScaffoldHeight);
                flame.localRotation = Quaternion.Euler(0, (float)rng.NextDouble() * 360f, 0);
                p.Flames.Add(flame);
            }
            for (int i = 0; i < 40; i++)
            {
                // Embers are built at the set's origin; nothing here positions them.
                var spark = Piece("Intro ember " + i, b => Box(b, SiegeMat.Flame, Vector3.zero, V(0.08f, 0.08f, 0.08f)));
                spark.SetParent(set, false);
                p.Embers.Add(spark);
            }
        }
    }
}
