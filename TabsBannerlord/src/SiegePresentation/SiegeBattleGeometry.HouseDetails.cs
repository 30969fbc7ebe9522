/*
 * Builds the detail geometry of siege-scene houses into a Batch. WallDetails handles one storey of
 * one wall face: it splits the face into bays and gives each bay a gate door, a window or a
 * diagonal brace. It places these by calling Door, Lantern, SquareWindow and RoundWindow with
 * points from the face's AtY, Up and N members. Foundation, FootStones, Quoins and TwigRail lay
 * masonry and rails from world-space points instead. Each placement choice compares H(seed, k),
 * with its own k per feature, against a threshold. The helpers share no state and write only into
 * the batch passed in.
 */
using System;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation {
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
    // ---- Wall detailing ----- string course, plinth and guard beams, bay posts, plain or
    // round windows with shutters and flower boxes, the gate door with its lantern,
    // diagonal braces and upper round windows --
    private static void WallDetails(Batch b, WallFace f, int index, float y0, float y1, HouseStyle st, bool ground, bool frame)
    {
        // len is the face length in world units; hc is the storey height, which limits door,
        // lantern and window sizes below.
        float len = (f.B1 - f.B0).magnitude, hc = y1 - y0;
        // Index 0 is the main gate wall and gets the door; index 2 only raises window odds and
        // allows upper round windows.
        bool majorGate = index == 0, minorGate = index == 2;
        // Upper storeys add 61, so the two storeys of one wall query H with different seeds.
        int seed = st.Seed * 7 + index * 131 + (ground ? 0 : 61);
        // A guard beam appears only on upper storeys taller than 3.5. Without one, guardY falls
        // back to stringY, so the brace test below spans the full plinth-to-string height.
        bool guard = !ground && hc > 3.5f;

        float stringY = y1 - 0.3f;
        // Ground storeys draw no plinth beam, so plinthY is the floor line itself.
        float plinthY = ground ? y0 : y0 + 0.6f;
        float guardY = guard ? y0 + 2.05f : stringY;
        if (frame)
        {
            // The string course stands 0.08 off the face along its normal.
            Timber(b, SiegeMat.Beam, f.AtY(0, stringY) + f.N * .08f, f.AtY(1, stringY) + f.N * .08f, .24f, .18f, f.N);
            if (!ground)
            {
                Timber(b, SiegeMat.Beam, f.AtY(0, plinthY) + f.N * StoneGap, f.AtY(1, plinthY) + f.N * StoneGap, .2f, .16f, f.N);
            }
            if (guard)
            {
                Timber(b, SiegeMat.Beam, f.AtY(0, guardY) + f.N * StoneGap, f.AtY(1, guardY) + f.N * StoneGap, .2f, .16f, f.N);
            }
        }

        // The ground gate wall uses an odd bay count (1, 3 or 5), so bays / 2 is the middle bay
        // and the door always lands at fc = 0.5. For example, len 6 gives 3 bays with the door in
        // bay 1. Other walls divide len by StairGuardFootClear and round, with at least one bay.
        int bays = ground && majorGate ? (len < 4.3f ? 1 : len > 9.5f ? 5 : 3) : Mathf.Max(1, Mathf.RoundToInt(len / StairGuardFootClear));
        if (frame)
        {
            // Posts go only on interior bay boundaries; the face ends get none here.
            for (int j = 1; j < bays; j++)
            {
                float f2 = j / (float)bays;
                Timber(b, SiegeMat.Beam, f.AtY(f2, y0) + f.N * StoneGap, f.AtY(f2, stringY) + f.N * StoneGap, .27f, .16f, f.N);
            }
        }
        // bw is the width of one bay; sy is the window centre height, set higher on the ground
        // storey.
        float bw = len / bays, sy = ground ? y0 + 1.45f : y0 + 1.2f;

        for (int j = 0; j < bays; j++)
        {
            float f0 = j / (float)bays, f1 = (j + 1) / (float)bays, fc = (f0 + f1) * .5f;
            if (ground && majorGate && j == bays / 2)
            {
                // The door is 1.1 wide and at most 2.15 tall, shrunk to hc - 0.45 on low storeys;
                // H(seed, 1) below ArchRing adds the hood.
                Door(b, f.AtY(fc, y0), f.X, f.Up(fc), f.N, 1.1f, Mathf.Min(2.15f, hc - .45f), H(seed, 1) < ArchRing);
                if (st.Lantern && len > 3.2f)
                {
                    float offset = H(seed, 2) < .5f ? -1f : 1f;
                    // 1.05 / len turns a 1.05 world offset into a face fraction. On a 6-long wall
                    // the lantern sits at 0.5 ± 0.175, at a height of min(StairGuardFootClear, hc
                    // - ArchRing) above the floor.
                    Vector3 w = f.AtY(fc + offset * 1.05f / len, y0 + Mathf.Min(StairGuardFootClear, hc - ArchRing)) + f.N * .03f;
                    Lantern(b, w, f.N);
                }
                // The door bay gets no window, brace or upper round window.
                continue;
            }
            // A window needs a bay wider than HallDado and enough storey height. Its odds rise
            // from plain walls (0.35) to the minor gate wall (0.5) to the major gate wall (0.88).
            bool window = bw > HallDado && hc > (ground ? 2.3f : 1.85f) && H(seed, 10 + j) < (majorGate ? .88f : minorGate ? .5f : .35f);
            if (window)
            {
                Vector3 c = f.AtY(fc, sy), up = f.Up(fc);
                // The Mixed style picks round or square separately for each bay.
                bool round = st.Windows == WindowKind.Round || (st.Windows == WindowKind.Mixed && H(seed, 20 + j) < .5f);
                if (round)
                {
                    RoundWindow(b, c, f.X, up, f.N, .36f, SiegeMat.Fieldstone, seed + j);
                }
                else
                {
                    // Width is capped at 0.82 and kept ArchRing narrower than the bay. Shutters
                    // need the style flag, a bay over 1.9 wide and an H draw; flower boxes need
                    // their flag and an H draw.
                    SquareWindow(b, c, f.X, up, f.N, Mathf.Min(.82f, bw - ArchRing), ground ? .95f : ArchDepth,
                        seed + j, st.Shutters && bw > 1.9f && H(seed, 30 + j) < .7f, st.ShutterMat, st.Boxes && H(seed, 40 + j) < .5f);
                }
            }
            else if (frame && bw > 1 && guardY - plinthY > 1.2f)
            {
                // Diagonal brace, slanting the other way on every second bay.
                bool upSlant = j % 2 == 1;
                // Odd bays run from the lower right up to 30% into the bay from the left, and even
                // bays mirror this. The 0.03 and 0.1 insets keep the ends off the posts and beams.
                Vector3 a = f.AtY(upSlant ? f1 - .03f : f0 + .03f, plinthY + .1f), e =
                    f.AtY(upSlant ? f0 + (f1 - f0) * .3f : f1 - (f1 - f0) * .3f, guardY - .1f);
                Timber(b, SiegeMat.Beam, a + f.N * StoneBevel, e + f.N * StoneBevel, .2f, .14f, f.N);
            }
            // guard already implies an upper storey, so only the upper floors of the two gate
            // walls get a small round window above the guard beam.
            if (guard && bw > 1.1f && (majorGate || minorGate))
            {
                float f2 = fc;
                if (H(seed, 50 + j) < ArchRing)
                {
                    RoundWindow(b, f.AtY(f2, guardY + .75f), f.X, f.Up(f2), f.N, .3f, SiegeMat.Beam, seed + 90 + j);
                }
            }
        }
    }

    // ---- Dressed masonry ---------------------------------------------------------------------

    // Footing stones along the four sides, leaving a gap at the gate
    private static void Foundation(Batch b, SiegeRect r, float height, int seed)
    {
        // The front run leaves a 1.7-wide gap centred on CenterX.
        float gate = r.CenterX;
        // The front and back runs reach StoneBevel past the corners so they cover the ends of the
        // side runs.
        FootStones(b, V(r.MinX - StoneBevel, 0f, r.MinZ), V(gate - .85f, 0f, r.MinZ), Vector3.back, height, seed);
        FootStones(b, V(gate + .85f, 0f, r.MinZ), V(r.MaxX + StoneBevel, 0f, r.MinZ), Vector3.back, height, seed + 1);
        // The side runs scale their height by ScaffoldHeight and run between the corners exactly.
        FootStones(b, V(r.MaxX, 0f, r.MinZ), V(r.MaxX, 0f, r.MaxZ), Vector3.right, height * ScaffoldHeight, seed + 2);
        FootStones(b, V(r.MaxX + StoneBevel, 0f, r.MaxZ), V(r.MinX - StoneBevel, 0f, r.MaxZ), Vector3.forward, height, seed + 3);
        FootStones(b, V(r.MinX, 0f, r.MaxZ), V(r.MinX, 0f, r.MinZ), Vector3.left, height * ScaffoldHeight, seed + 4);
    }

    // Irregular blocks jut a few centimetres past the wall face, so the footing
    // and plinth carry their own silhouette as the camera orbits.
    private static void FootStones(Batch b, Vector3 a, Vector3 e, Vector3 outward, float height, int seed)
    {
        Vector3 d = e - a; float len = d.magnitude;
        // Runs shorter than 0.3 produce no stones.
        if (len < .3f) { return; }
        d /= len; int idx = 0; float at = 0f;
        // Stones are laid end to end from a, stopping once less than 0.1 of the run remains.
        while (at < len - .1f)
        {
            float w = .5f + .5f * H(seed, 400 + idx);
            // A stone that would leave a sliver under 0.35 is stretched to the end. For example,
            // at 1.0 on a 2.0 run with w 0.7, the leftover is 0.3, so w becomes 1.0 and the run
            // ends flush.
            if (len - at - w < .35f) { w = len - at; }
            float tall = height * (.75f + .4f * H(seed, 450 + idx));
            float jut = StoneBevel + .1f * H(seed, 500 + idx);
            float slant = (H(seed, 550 + idx) - .5f) * .12f;
            // x and n are d and outward turned about the vertical by the small yaw slant, in
            // radians, so they stay perpendicular.
            Vector3 x = d * Mathf.Cos(slant) + outward * Mathf.Sin(slant);
            Vector3 n = outward * Mathf.Cos(slant) - d * Mathf.Sin(slant);
            // The box is jut + 0.25 deep and centred (jut - 0.25) / 2 outward, so its outer face
            // stands jut proud and its back sits 0.25 inside the wall. Its base sinks 0.05 below y
            // = 0.
            Vector3 c = a + d * (at + w * .5f) + outward * (jut - (jut + .25f) * .5f) + Vector3.up * (tall * .5f - .05f);
            // Shortening each stone by 0.05 leaves a joint between neighbours.
            OBox(b, SiegeMat.Fieldstone, c, x, Vector3.up, n, V(w - .05f, tall, jut + .25f), false);
            at += w; idx++;
        }
    }

    // Quoins: alternating rows of headers and stretchers down the outer corners
    private static void Quoins(Batch b, Vector3 corner, float sx, float sz, float y0, float y1, int seed)
    {
        int row = 0; float bottom = y0;
        // Rows step 0.5, and a full block is 0.42 tall after the 0.04 trim, so joints show. The
        // last row is clipped at y1 and skipped when under 0.2 remains.
        while (bottom < y1 - .2f)
        {
            float top = Mathf.Min(bottom + .46f, y1);
            // Even and odd rows swap their X and Z widths, so long faces alternate between the two
            // walls.
            float widthX = row % 2 == 0 ? ScaffoldHeight : .48f, widthZ = row % 2 == 0 ? .48f : ScaffoldHeight;
            float biasX = (H(seed, 600 + row) - .5f) * .08f, biasZ = (H(seed, 620 + row) - .5f) * .08f;
            // sx and sz are signs pointing outward from the corner. The block's outer face sits
            // 0.09 plus bias past the corner, and its body runs back by its width.
            Vector3 c = V(corner.x + sx * (.09f - widthX * .5f + biasX), (bottom + top) * .5f,
                corner.z + sz * (.09f - widthZ * .5f + biasZ));
            Box(b, SiegeMat.Fieldstone, c, V(widthX, top - bottom - .04f, widthZ));
            bottom += .5f; row++;
        }
    }

    // Service door: planked leaf with battens, brace, iron latch, jambs, lintel, stone step and an optional hood
    private static void Door(Batch b, Vector3 foot, Vector3 x, Vector3 y, Vector3 n, float dw, float dh, bool hood)
    {
        OBox(b, SiegeMat.DoorWood, foot + y * dh * .5f + n * .04f, x, y, n, V(dw, dh, .08f));
        // Rails sit at 20%, ArchRing and 88% of the leaf height, 0.1 in front of the wall.
        foreach (float z in new[] { .2f, ArchRing, .88f })
        {
            OBox(b, SiegeMat.Beam, foot + y * (dh * z) + n * .1f, x, y, n, V(dw - .1f, .13f, .05f));
        }   // plank joints
        // The brace rises from 22% height near the left edge to 53% near the right edge.
        Timber(b, SiegeMat.Beam, foot + x * (-dw * .5f + .15f) + y * (dh * .22f) + n * .1f, foot + x * (dw * .5f - .15f) + y * (dh * .53f) + n * .1f, .11f, .05f, n);
        // The latch sits near the right edge at 45% height, standing furthest out.
        OBox(b, SiegeMat.Iron, foot + x * (dw * .5f - .18f) + y * (dh * .45f) + n * .15f, x, y, n, V(.08f, .1f, StoneBevel));
        foreach (float z in new[] { -1f, 1f })
        {
            Timber(b, SiegeMat.Beam, foot + x * z * (dw * .5f + .1f) + n * .09f, foot + x * z * (dw * .5f + .1f) + y * (dh + .08f) + n * .09f, .2f, .2f, n);
        }   // jambs
        // The lintel overhangs the door opening by 0.32 on each side and sits above the jamb tops
        // at dh + 0.08.
        Timber(b, SiegeMat.Beam, foot - x * (dw * .5f + .32f) + y * (dh + .16f) + n * .11f, foot + x * (dw * .5f + .32f) + y * (dh + .16f) + n * .11f, .24f, .26f, n, 2, SiegeMat.BeamEnd);
        // The stone step lies 0.3 out from the wall.
        OBox(b, SiegeMat.Fieldstone, foot + n * .3f + y * StoneBevel, x, y, n, V(dw + .5f, .12f, ArchRing));
        if (!hood) { return; }
        // the hood leans 24 degrees away from the wall
        float a = 24f * Mathf.Deg2Rad;
        // ny and nn are y and n rotated by the same angle about x, so the hood box keeps an
        // orthonormal frame.
        Vector3 ny = (y * Mathf.Cos(a) + n * Mathf.Sin(a)).normalized, nn = (n * Mathf.Cos(a) - y * Mathf.Sin(a)).normalized;
        OBox(b, SiegeMat.Beam, foot + y * (dh + .52f) + n * .36f, x, ny, nn, V(dw + .8f, .1f, .72f), true);
        foreach (float z in new[] { -1f, 1f })
        {
            // Two struts on either side run from just above the door up and out to the hood's
            // underside, 0.56 from the wall.
            Timber(b, SiegeMat.Beam, foot + x * z * (dw * .5f + .2f) + y * (dh + .02f) + n * StoneBevel, foot + x * z * (dw * .5f + .2f) + y * (dh + .42f) + n * .56f, .09f, .09f, x);
        }
    }

    // Rectangular window: glazing bars, jambs, lintel, sill, optional side shutters and a flower box with blooms
    private static void SquareWindow(Batch b, Vector3 c, Vector3 x, Vector3 y, Vector3 n, float ww, float wh, int seed, bool shutters, SiegeMat shutterMat, bool flowers)
    {
        // hx and hy are half extents; o lifts the glowing pane 0.02 off the wall.
        Vector3 hx = x * (ww * .5f), hy = y * (wh * .5f), o = n * .02f;
        Face(b, SiegeMat.Glow, n, c - hx - hy + o, c + hx - hy + o, c + hx + hy + o, c - hx + hy + o);
        // glazing bars
        OBox(b, SiegeMat.Beam, c + n * .05f, x, y, n, V(.07f, wh, StoneBevel));
        OBox(b, SiegeMat.Beam, c + n * .05f, x, y, n, V(ww, .07f, StoneBevel));
        foreach (float j in new[] { -1f, 1f })
        {
            Timber(b, SiegeMat.Beam, c + x * j * (ww * .5f + .07f) - hy - y * .05f + n * .07f, c + x * j * (ww * .5f + .07f) + hy + y * .08f + n * .07f, .16f, .17f, n);
        }   // jambs
        // The lintel extends 0.23 beyond each side of the opening; the sill below extends 0.25 and
        // projects further.
        Timber(b, SiegeMat.Beam, c - hx - x * .23f + hy + y * .13f + n * .08f, c + hx + x * .23f + hy + y * .13f + n * .08f, .19f, .2f, n, 2);   // lintel
        Timber(b, SiegeMat.Beam, c - hx - x * .25f - hy - y * .11f + n * .13f, c + hx + x * .25f - hy - y * .11f + n * .13f, .13f, .3f, n, 2, SiegeMat.BeamEnd);   // projecting sill
        if (shutters)
        {
            foreach (float j in new[] { -1f, 1f })
            {
                // Each shutter is half the opening wide and centred 0.75·ww + 0.2 out, so its
                // inner edge clears the opening by 0.2. With ww 0.8, a shutter spans 0.6 to 1.0
                // from the centre.
                Vector3 sc = c + x * j * (ww * .75f + .2f) + n * .05f;
                OBox(b, shutterMat, sc, x, y, n, V(ww * .5f, wh + StoneBevel, StoneBevel));
                OBox(b, SiegeMat.Beam, sc + y * (wh * .28f) + n * .04f, x, y, n, V(ww * .5f - .04f, .08f, .04f));
                OBox(b, SiegeMat.Beam, sc - y * (wh * .28f) + n * .04f, x, y, n, V(ww * .5f - .04f, .08f, .04f));
            }   // shutter bars
        }
        if (!flowers) { return; }
        // The flower box hangs below the sill, 0.2 in front of the wall.
        Vector3 f = c - hy - y * .33f + n * .2f;
        OBox(b, SiegeMat.Beam, f, x, y, n, V(ww + .3f, .22f, .26f), true);   // flower box
        // nf and tf are x and n turned 45 degrees about y, so the plant blocks sit diagonally.
        Vector3 nf = (x + n).normalized, tf = (n - x).normalized;
        for (int k = 0; k < 3; k++)
        {
            // The three plants sit at -0.33, 0 and +0.33 of the window width.
            Vector3 m = f + y * (.17f + .05f * H(seed, 700 + k)) + x * ((k - 1) * ww * .33f);
            OBox(b, SiegeMat.Foliage, m, nf, y, tf, V(.22f, .2f + StoneBevel * H(seed, 710 + k), .22f));
            OBox(b, SiegeMat.Gold, m + y * .13f + x * .05f, x, y, n, V(StoneGap, StoneGap, StoneGap));
        }
    }

    // Round-headed window with stone surround
    private static void RoundWindow(Batch b, Vector3 c, Vector3 x, Vector3 y, Vector3 n, float radius, SiegeMat ring, int seed)
    {
        // The pane is a fan of 10 triangles around o, 0.02 in front of c.
        const int seg = 10; Vector3 o = c + n * .02f;
        for (int j = 0; j < seg; j++)
        {
            float a0 = j * Mathf.PI * 2f / seg, a1 = (j + 1) * Mathf.PI * 2f / seg;
            Face(b, SiegeMat.Glow, n, o, o + (x * Mathf.Cos(a0) + y * Mathf.Sin(a0)) * radius, o + (x * Mathf.Cos(a1) + y * Mathf.Sin(a1)) * radius);
        }
        OBox(b, SiegeMat.Beam, c + n * .05f, x, y, n, V(StoneGap, radius * 2f, StoneBevel));
        OBox(b, SiegeMat.Beam, c + n * .05f, x, y, n, V(radius * 2f, StoneGap, StoneBevel));
        // voussoirs around the opening, each slightly jittered in angle, depth and thickness
        bool dressed = ring == SiegeMat.Fieldstone;
        // A Fieldstone ring gets nine thicker stones; any other material gets eight thinner
        // pieces.
        int voussoir = dressed ? 9 : 8;
        for (int j = 0; j < voussoir; j++)
        {
            // Each piece's angle is shifted by (H - 0.5) · 0.15 of one angular step.
            float a = (j + (H(seed, 800 + j) - .5f) * .15f) * Mathf.PI * 2f / voussoir;
            Vector3 radial = x * Mathf.Cos(a) + y * Mathf.Sin(a), tangent = y * Mathf.Cos(a) - x * Mathf.Sin(a);
            // With radius 0.36 and th 0.24, the mid-arc radius is 0.48 and a dressed stone is
            // about 3.016 / 9 · 0.86 ≈ 0.29 wide.
            float th = (dressed ? .2f : .13f) + StoneBevel * H(seed, 820 + j);
            // 0.86 keeps a gap between dressed stones measured on the mid-arc; timber
            // rings overlap slightly
            float wide = (radius + th * .5f) * 2f * Mathf.PI / voussoir * (dressed ? .86f : 1.04f);
            // The centre radius minus 0.02 makes each piece's inner edge overlap the opening
            // slightly.
            OBox(b, ring, c + radial * (radius + th * .5f - .02f) + n * (.05f + .03f * H(seed, 840 + j)), tangent, radial, n, V(wide, th, .13f + .05f * H(seed, 860 + j)));
        }
    }

    // Lantern on an iron bracket arm
    private static void Lantern(Batch b, Vector3 wall, Vector3 n)
    {
        // x is horizontal along the wall; n must not be vertical, or the cross product is zero.
        Vector3 x = Vector3.Cross(Vector3.up, n).normalized;
        Timber(b, SiegeMat.Beam, wall, wall + n * .44f, .09f, .09f, Vector3.up);
        // The strut rises from 0.32 below the arm's root to meet the arm 0.3 out.
        Timber(b, SiegeMat.Beam, wall - Vector3.up * .32f, wall + n * .3f - Vector3.up * .02f, StoneGap, StoneGap, x);
        // The lantern body hangs 0.4 out and 0.27 below the arm's root.
        Vector3 c = wall + n * .4f - Vector3.up * .27f;
        OBox(b, SiegeMat.Iron, c + Vector3.up * .2f, x, Vector3.up, n, V(.03f, .12f, .03f));
        OBox(b, SiegeMat.Glow, c, x, Vector3.up, n, V(.2f, .26f, .2f), true);
        OBox(b, SiegeMat.Iron, c + Vector3.up * .165f, x, Vector3.up, n, V(.29f, StoneGap, .29f), true);
        OBox(b, SiegeMat.Iron, c - Vector3.up * .15f, x, Vector3.up, n, V(.24f, .05f, .24f), true);
    }

    // Thin twig-bundle wall rail: swaying uprights, straight end posts, joined along the top
    private static void TwigRail(Batch b, Vector3 a, Vector3 e, float height, int seed)
    {
        float len = (e - a).magnitude;
        // Posts are spaced about 0.42 apart, with at least two; a run of 2.1 gives 6.
        int n = Mathf.Max(2, Mathf.RoundToInt(len / .42f) + 1);
        Vector3 prev = Vector3.zero;
        for (int j = 0; j < n; j++)
        {
            Vector3 p = Vector3.Lerp(a, e, j / (float)(n - 1));
            bool end = j == 0 || j == n - 1;
            // End posts get no sway, so the rail's ends stay where they were placed.
            Vector3 sway = end ? Vector3.zero : V((H(seed, 900 + j) - .5f) * .24f, 0f, (H(seed, 940 + j) - .5f) * .2f);
            Vector3 tip = p + V(0f, height + (H(seed, 980 + j) - .5f) * .16f, 0f) + sway;
            Log(b, SiegeMat.Beam, p, tip + V(0f, .04f, 0f), end ? StoneGap : .045f, 5, false, null);
            // Each tip joins the previous one; prev is first set at j = 0, so its zero start value
            // is never drawn.
            if (j > 0) { Log(b, SiegeMat.Beam, prev, tip, .055f, 5, false, null); }
            prev = tip;
        }
    }
    }
}
