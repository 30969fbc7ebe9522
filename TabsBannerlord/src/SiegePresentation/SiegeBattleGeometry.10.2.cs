/*
 * Builds procedural building detail for a siege scene (windows, a wall lantern, pole fences, roofs
 * with gables, dormers and chimneys) by adding faces to a Batch through two shared primitives,
 * Timber and OBox. ChunkyRoof calls RoundWindow, Door, Dormer and Chimney, and Dormer calls
 * ChunkyRoof again on its own Batch, which EmitRotated then places. Per-element variation comes
 * from H(seed, key), with a separate key range for each kind of element. BuildIntroProps must run
 * once: it creates Root, builds materials before any props, and disposes everything if a step
 * throws. Piece relies on that Root.
 */
using System;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        // Chunky post-medieval windows and their passing shutters.
        private static void SquareWindow(
            Batch b, Vector3 c, Vector3 x, Vector3 y, Vector3 n,
            float ww, float wh, int seed, bool shutters, SiegeMat shutterMat, bool flowers)
        {
            // hw and hh are half-extents of the opening along x and y; o lifts the glowing pane
            // 0.02 along n so it sits just in front of the wall face instead of in it.
            Vector3 hw = x * ww * 0.5f, hh = y * wh * 0.5f, o = n * 0.02f;
            // The pane covers the whole opening, with corners in order bottom-left, bottom-right,
            // top-right, top-left.
            Face(b, SiegeMat.Glow, n, c - hw - hh + o, c + hw - hh + o, c + hw + hh + o, c - hw + hh + o);
            // mullion and transom inside the opening
            OBox(b, SiegeMat.Beam, c + n * 0.05f, x, y, n, V(0.07f, wh, 0.06f), false);
            // The transom is the full width ww and 0.07 tall. Both bars sit at 0.05 along n, in
            // front of the pane at 0.02.
            OBox(b, SiegeMat.Beam, c + n * 0.05f, x, y, n, V(ww, 0.07f, 0.06f), false);
            // jambs on both sides, then a proud lintel beam and sill over every window
            foreach (float side in new float[] { -1f, 1f })
                Timber(
                    b, SiegeMat.Beam,
                    c + x * side * (ww * 0.5f + 0.07f) - hh - y * 0.05f + n * 0.07f,
                    c + x * side * (ww * 0.5f + 0.07f) + hh + y * 0.08f + n * 0.07f,
                    0.16f, 0.17f, n);
            // The lintel reaches 0.23 past each side of the opening and sits 0.13 above its top
            // edge. With caps 2 both of its ends are closed.
            Timber(
                b, SiegeMat.Beam,
                c - hw - x * 0.23f + hh + y * 0.13f + n * 0.08f,
                c + hw + x * 0.23f + hh + y * 0.13f + n * 0.08f,
                0.19f, 0.2f, n, 2);
            // The sill reaches 0.25 past each side, hangs 0.11 below the opening and stands 0.13
            // out from the wall. It is 0.3 deep, and its closed ends use BeamEnd.
            Timber(
                b, SiegeMat.Beam,
                c - hw - x * 0.25f - hh - y * 0.11f + n * 0.13f,
                c + hw + x * 0.25f - hh - y * 0.11f + n * 0.13f,
                0.13f, 0.3f, n, 2, SiegeMat.BeamEnd);
            // Each shutter is half the window width and stands open beside the opening, one on
            // each side.
            if (shutters)
                foreach (float side in new float[] { -1f, 1f })
                {
                    // The centre at ww*0.75+0.2 puts the shutter's inner edge at ww*0.5+0.2, just
                    // past the jamb's outer face at ww*0.5+0.15. For ww = 1 that gives a centre at
                    // 0.95, an inner edge at 0.7 and a jamb face at 0.65.
                    Vector3 sc = c + x * side * (ww * 0.75f + 0.2f) + n * 0.05f;
                    // The shutter is 0.06 taller than the opening.
                    OBox(b, shutterMat, sc, x, y, n, V(ww * 0.5f, wh + 0.06f, 0.06f), false);
                    // raised rails catch the sun along the shutter
                    OBox(b, SiegeMat.Beam, sc + y * (wh * 0.28f) + n * 0.04f, x, y, n,
                        V(ww * 0.5f - 0.04f, 0.08f, 0.04f), false);
                    // The two rails sit at ±28% of the window height and are 0.04 narrower than
                    // the shutter.
                    OBox(b, SiegeMat.Beam, sc - y * (wh * 0.28f) + n * 0.04f, x, y, n,
                        V(ww * 0.5f - 0.04f, 0.08f, 0.04f), false);
                }
            // Windows without flowers end here.
            if (!flowers)
                return;
            // The flower box hangs 0.33 below the opening's bottom edge and 0.2 out from the wall.
            // Its underside is kept because the box is visible from below.
            Vector3 boxC = c - hh - y * 0.33f + n * 0.2f;
            OBox(b, SiegeMat.Beam, boxC, x, y, n, V(ww + 0.3f, 0.22f, 0.26f));
            // When x and n are perpendicular unit vectors, f and r are the horizontal diagonals
            // between them, so each plant block is turned 45 degrees to the wall.
            Vector3 f = (x + n).normalized, r = (n - x).normalized;
            for (int i = 0; i < 3; i++)
            {
                // The three plants sit at -0.33ww, 0 and +0.33ww along x. Keys 700+i and 710+i
                // vary each plant's height separately.
                Vector3 soil = boxC + y * (0.17f + 0.05f * H(seed, 700 + i)) + x * ((i - 1) * ww * 0.33f);
                OBox(b, SiegeMat.Foliage, soil, f, y, r, V(0.22f, 0.2f + 0.06f * H(seed, 710 + i), 0.22f), false);
                // A small gold cube is placed on each plant.
                OBox(b, SiegeMat.Gold, soil + y * 0.13f + x * 0.05f, x, y, n, V(0.07f, 0.07f, 0.07f), false);
            }
        }

        // Round window with a ring of voussoirs, for gables and dormers.
        private static void RoundWindow(
            Batch b, Vector3 c, Vector3 x, Vector3 y, Vector3 n, float radius, SiegeMat ring, int seed)
        {
            // The pane is a fan of ten triangles from the centre, each spanning 36 degrees.
            const int seg = 10;
            Vector3 o = c + n * 0.02f;
            for (int i = 0; i < seg; i++)
            {
                float a0 = i * Mathf.PI * 2f / seg, a1 = (i + 1) * Mathf.PI * 2f / seg;
                Face(
                    b, SiegeMat.Glow, n, o,
                    o + (x * Mathf.Cos(a0) + y * Mathf.Sin(a0)) * radius,
                    o + (x * Mathf.Cos(a1) + y * Mathf.Sin(a1)) * radius);
            }
            // a vertical and a horizontal bar across the opening
            OBox(b, SiegeMat.Beam, c + n * 0.05f, x, y, n, V(0.07f, radius * 2f, 0.06f), false);
            // The bars span the full diameter, in front of the pane as in SquareWindow.
            OBox(b, SiegeMat.Beam, c + n * 0.05f, x, y, n, V(radius * 2f, 0.07f, 0.06f), false);
            // A fieldstone ring gets 9 thicker, gapped blocks. Any other ring material gets 8
            // slightly overlapping ones.
            bool stone = ring == SiegeMat.Fieldstone;
            int voussoirs = stone ? 9 : 8;
            for (int i = 0; i < voussoirs; i++)
            {
                // Block i sits in slot i, shifted by (H-0.5)*0.15 of one slot width, so the joints
                // are uneven.
                float a = (i + (H(seed, 800 + i) - 0.5f) * 0.15f) * Mathf.PI * 2f / voussoirs;
                Vector3 radial = x * Mathf.Cos(a) + y * Mathf.Sin(a);
                // radial points out from the centre; along is radial turned a quarter turn within
                // the wall plane, which makes it tangent to the ring.
                Vector3 along = y * Mathf.Cos(a) - x * Mathf.Sin(a);
                float depth = (stone ? 0.2f : 0.13f) + 0.06f * H(seed, 820 + i);
                // arc is the circumference at the block's mid-depth shared among the blocks, then
                // scaled. For radius 0.26 and depth 0.2 with stone: 0.36*2π/9 ≈ 0.251, and ×0.86 ≈
                // 0.216.
                float arc = (radius + depth * 0.5f) * 2f * Mathf.PI / voussoirs * (stone ? 0.86f : 1.04f);
                // The block centre is at mid-depth less 0.02, so its inner edge tucks 0.02 inside
                // the opening's radius.
                OBox(
                    b, ring, c + radial * (radius + depth * 0.5f - 0.02f) + n * (0.05f + 0.03f * H(seed, 840 + i)),
                    along, radial, n, V(arc, depth, 0.13f + 0.05f * H(seed, 860 + i)), false);
            }
        }

        /// <summary>
        /// The lantern is a bracket arm 0.44 out along n, a diagonal brace from 0.32 below the arm,
        /// and a lamp hung under the arm's tip. across is horizontal and lies along the wall when n
        /// is horizontal.
        /// </summary>
        private static void Lantern(Batch b, Vector3 wall, Vector3 n)
        {
            Vector3 across = Vector3.Cross(Vector3.up, n).normalized;
            Timber(b, SiegeMat.Beam, wall, wall + n * 0.44f, 0.09f, 0.09f, Vector3.up);
            Timber(b, SiegeMat.Beam, wall - Vector3.up * 0.32f, wall + n * 0.3f - Vector3.up * 0.02f, 0.07f, 0.07f, across);
            // l is the centre of the lamp body, 0.4 out from the wall and 0.27 below the arm.
            Vector3 l = wall + n * 0.4f - Vector3.up * 0.27f;
            // A short iron rod joins the lamp to the arm. Below it come the glowing body, an iron
            // cap wider than the body, and a narrower iron base.
            OBox(b, SiegeMat.Iron, l + Vector3.up * 0.2f, across, Vector3.up, n, V(0.03f, 0.12f, 0.03f), false);
            OBox(b, SiegeMat.Glow, l, across, Vector3.up, n, V(0.2f, 0.26f, 0.2f));
            OBox(b, SiegeMat.Iron, l + Vector3.up * 0.165f, across, Vector3.up, n, V(0.29f, 0.07f, 0.29f));
            OBox(b, SiegeMat.Iron, l - Vector3.up * 0.15f, across, Vector3.up, n, V(0.24f, 0.05f, 0.24f));
        }

        // A rough pole fence joining two points: thicker posts at each end, irregular
        // uprights between them, all linked by a top rail.
        private static void TwigRail(Batch b, Vector3 a, Vector3 e, float height, int seed)
        {
            // span is the straight-line distance between the two ends.
            float span = (e - a).magnitude;
            // The fence has one post per 0.42 of span plus one, and never fewer than 2. A span of
            // 2.1 gives round(5)+1 = 6 posts spaced 0.42 apart.
            int n = Mathf.Max(2, Mathf.RoundToInt(span / 0.42f) + 1);
            Vector3 prev = Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                // Posts are spaced evenly and include both ends. Because n is at least 2, n-1 is
                // never zero.
                Vector3 p = Vector3.Lerp(a, e, (float)i / (n - 1));
                bool end = i == 0 || i == n - 1;
                // End posts stay upright. Inner posts lean, because their tops are shifted along
                // world x and z.
                Vector3 drop = end ? Vector3.zero
                    : V((H(seed, 900 + i) - 0.5f) * 0.24f, 0f, (H(seed, 940 + i) - 0.5f) * 0.2f);
                Vector3 top = p + V(0f, height + (H(seed, 980 + i) - 0.5f) * 0.16f, 0f) + drop;
                // Each post runs 0.04 past its top point so the rail meets it just below the tip.
                // End posts use 0.07 in place of 0.045.
                Log(b, SiegeMat.Beam, p, top + V(0f, 0.04f, 0f), end ? 0.07f : 0.045f, 5, false);
                // The rail links the previous post's top to this one's top. For the first post
                // prev is not used yet.
                if (i > 0)
                    Log(b, SiegeMat.Beam, prev, top, 0.055f, 5, false);
                prev = top;
            }
        }

        /// <summary>
        /// The roof is built in a local frame: the ridge runs along z at height rise, and the
        /// slopes fall to ±HalfSpan in x. The order is both slopes with their cover, then the ridge
        /// piece, then the gable ends, then the optional dormer and chimney.
        /// </summary>
        private void ChunkyRoof(Batch b, RoofSpec s, int seed)
        {
            float half = s.HalfSpan, rise = s.Rise;
            // d0 and d1 extend the slopes past the building's ends by EndsMin and EndsMax.
            float d0 = -s.Length * 0.5f - s.EndsMin, d1 = s.Length * 0.5f + s.EndsMax;
            // len is the slope length from the ridge down to the wall line at x = ±half.
            float len = Mathf.Sqrt(half * half + rise * rise);
            // slopeDepth stretches len so the eave overhangs by Eaves in plan. For half 3, rise 4
            // and Eaves 0.5: len = 5 and slopeDepth = 5*3.5/3 ≈ 5.83.
            float slopeDepth = len * (half + s.Eaves) / half;
            Vector3 crown = V(0f, rise, 0f);
            bool shingled = s.Cover == RoofCover.Planks || s.Cover == RoofCover.PaintedPlanks;
            bool rough = s.Cover == RoofCover.Logs, thatched = s.Cover == RoofCover.Thatch;
            bool tiled = s.Cover == RoofCover.Tiles || s.Cover == RoofCover.Slate;
            // Slab thickness is 0.42 for thatch, 0.2 for tiles or slate, and 0.12 for plank and
            // log covers.
            float th = (thatched ? 0.42f : tiled ? 0.2f : 0.12f);
            SiegeMat cover = thatched ? SiegeMat.Thatch : (s.Cover == RoofCover.Tiles ? SiegeMat.Tiles
                : s.Cover == RoofCover.Slate ? SiegeMat.Slate : SiegeMat.Beam);
            SiegeMat soffit = thatched ? SiegeMat.Thatch : SiegeMat.Beam;
            SiegeMat lathMat = s.Cover == RoofCover.PaintedPlanks ? SiegeMat.LimeWash : SiegeMat.Beam;
            float plankW = 0.2f + 0.05f * H(seed, 210);
            // snowLift raises the snow sheet above the cover pieces: 0.26 over planks, the log
            // diameter over logs, 0 on thatch and 0.02 on tiles or slate.
            float snowLift = shingled ? 0.26f : (rough ? plankW * 2f : (thatched ? 0f : 0.02f));
            foreach (float xs in new float[] { -1f, 1f })
            {
                // Each slope is a thick slab; the cover pieces are laid on top of it.
                int vOff = xs < 0f ? 0 : 500;
                // For slope xs, n is the unit vector running down the slope and u is the slope's
                // outward unit normal. For xs = 1: n = (half, -rise)/len and u = (rise, half)/len,
                // which are perpendicular.
                Vector3 n = V(xs * half, -rise, 0f) / len, u = V(xs * rise, half, 0f) / len;
                Vector3 f = Vector3.forward;
                Vector3 f0 = crown + f * d0, f1 = crown + f * d1;
                // f0 and f1 are the ridge corners of this slope; lo0 and lo1 are the eave corners.
                Vector3 lo0 = f0 + n * slopeDepth, lo1 = f1 + n * slopeDepth;
                // th0 moves a point from the top surface down to the underside.
                Vector3 th0 = -u * th;
                Face(
                    b, cover, u, f0, f1, lo1, lo0);
                // The next four faces are the underside, the eave edge and the two end edges of
                // the slab, all in soffit material.
                Face(b, soffit, -u, f0 + th0, f1 + th0, lo1 + th0, lo0 + th0);
                Face(b, soffit, n, lo0, lo1, lo1 + th0, lo0 + th0);
                Face(b, soffit, -f, f0, lo0, lo0 + th0, f0 + th0);
                Face(b, soffit, f, f1, lo1, lo1 + th0, f1 + th0);
                if (shingled)
                {
                    // planks of varying width run from ridge to eave, with wider boards at each end
                    float bh = d1 - d0 - 0.76f;
                    // bh is the length left after the two 0.38 end boards. It is split into about
                    // one board per 0.95, at least one. For d1-d0 = 6: bh = 5.24 and n3 =
                    // round(5.52) = 6.
                    int n3 = Mathf.Max(1, Mathf.RoundToInt(bh / 0.95f));
                    float tot = 0f;
                    for (int i = 0; i < n3; i++)
                        tot += ScaffoldHeight + 0.4f * H(seed, 200 + i + vOff);
                    float lev = d0 + 0.38f;
                    // i = -1 and i = n3 are the fixed end boards. The middle boards are laid one
                    // after another from d0+0.38, and lev tracks where the next one starts.
                    for (int i = -1; i <= n3; i++)
                    {
                        bool end = i < 0 || i == n3;
                        float len3 = end ? 0.38f : bh * (ScaffoldHeight + 0.4f * H(seed, 200 + i + vOff)) / tot;
                        float d = i < 0 ? d0 + 0.19f : (i == n3 ? d1 - 0.19f : lev + len3 * 0.5f);
                        if (!end)
                            lev += len3;
                        float h0 = end ? 0.38f : len3 - 0.04f;
                        float w = end ? 0.28f : 0.15f + 0.06f * H(seed, 220 + i + vOff);
                        // Odd middle boards are raised 0.07 above their neighbours.
                        float shelf = end || i % 2 == 0 ? 0f : 0.07f;
                        // o is how far a board runs past the eave; end boards overhang 0.14.
                        float o = end ? 0.14f : 0.05f + 0.32f * H(seed, 240 + i + vOff);
                        // jag shifts a board's two ends in opposite directions along z, so the
                        // board runs slightly skewed.
                        float jag = end ? 0f : (H(seed, 260 + i + vOff) - 0.5f) * 0.16f;
                        Vector3 bL = crown + f * (d - jag) - n * 0.06f + u * (w * 0.5f + shelf);
                        Vector3 bU = crown + f * (d + jag) + n * (slopeDepth + o) + u * (w * 0.5f + shelf);
                        // With caps 1 only the lower end of each board is closed.
                        Timber(b, lathMat, bL, bU, h0, w, u, 1, lathMat == SiegeMat.Beam ? SiegeMat.BeamEnd : lathMat);
                    }
                }
                else if (rough)
                {
                    // logs lie from eave to ridge, visibly irregular
                    int n3 = Mathf.Max(2, Mathf.FloorToInt((d1 - d0) / (plankW * 2f + 0.015f)));
                    // Logs are plankW*2 thick plus a 0.015 gap, at least 2 of them, and sp spreads
                    // them evenly over the whole length.
                    float sp = (d1 - d0) / n3;
                    for (int i = 0; i < n3; i++)
                    {
                        float d = d0 + (i + 0.5f) * sp;
                        // Each log runs past the eave by its own extra amount.
                        float extra = 0.06f + 0.3f * H(seed, 300 + i + vOff);
                        Log(
                            b, SiegeMat.Beam, crown + f * d - n * 0.05f + u * plankW,
                            crown + f * d + n * (slopeDepth + extra) + u * plankW, plankW, 6, true, SiegeMat.BeamEnd);
                    }
                }
                else if (tiled)
                {
                    // barge boards down both ends of the slope
                    foreach (float off in new float[] { d0 + 0.15f, d1 - 0.15f })
                        Timber(
                            b, SiegeMat.Beam, crown + f * off - n * 0.05f + u * 0.1f,
                            crown + f * off + n * (slopeDepth + 0.06f) + u * 0.1f, 0.3f, 0.2f, u, 1, SiegeMat.BeamEnd);
                }
                else
                {
                    // a rolled thatch edge along the eaves
                    Log(
                        b, SiegeMat.Thatch, lo0 + th0 * 0.5f + n * 0.02f, lo1 + th0 * 0.5f + n * 0.02f,
                        th * 0.6f, 6);
                    // Small roofs, such as the dormer's, get no bindings. Larger ones get two, at
                    // 38% and 70% of the way down the slope.
                    if (!s.Small)
                        // straw bindings run along the slope
                        foreach (float frac in new float[] { 0.38f, 0.7f })
                            Log(
                                b, SiegeMat.Thatch, f0 + n * (slopeDepth * frac) + u * 0.05f - f * 0.05f,
                                f1 + n * (slopeDepth * frac) + u * 0.05f + f * 0.05f, 0.2f, 6);
                }
                // Snow is drawn only when RoofSnow holds a material.
                if (RoofSnow is SiegeMat snow)
                {
                    float lift = snowLift + 0.04f;
                    // The snow sheet is inset 0.15 from each end and runs from 0.1 down the slope
                    // to 82% of slopeDepth, lifted clear of the cover.
                    Vector3 near0 = f0 + f * 0.15f + n * 0.1f + u * lift;
                    Vector3 near1 = f1 - f * 0.15f + n * 0.1f + u * lift;
                    Vector3 far0 = f0 + f * 0.15f + n * (slopeDepth * 0.82f) + u * lift;
                    Vector3 far1 = f1 - f * 0.15f + n * (slopeDepth * 0.82f) + u * lift;
                    Face(b, snow, u, near0, near1, far1, far0);
                    // A 0.12 lip closes the sheet's lower edge.
                    Face(b, snow, n, far0, far1, far1 - u * 0.12f, far0 - u * 0.12f);
                }
            }
            if (shingled || rough)
            {
                float ridge = s.Small ? 0.15f : 0.3f + 0.1f * H(seed, 280);
                // The ridge log is raised so it sits on the cover and on any snow.
                float ridgeY = rise + snowLift * 0.6f + ridge * 0.4f;
                // The ridge log reaches 0.4 past each end that has a gable.
                Log(
                    b, SiegeMat.Beam, V(0f, ridgeY, d0 - (s.GableMin ? 0.4f : 0f)),
                    V(0f, ridgeY, d1 + (s.GableMax ? 0.4f : 0f)),
                    ridge, 8, true, SiegeMat.BeamEnd);
            }
            else if (thatched)
                // a plaited straw ridge
                Log(
                    b, SiegeMat.Thatch, V(0f, rise + 0.02f, d0 - (s.GableMin ? 0.1f : 0f)), V(0f, rise + 0.02f, d1 + 0.1f),
                    s.Small ? 0.2f : 0.36f, 7);
            else
                // ridge capping in the roof's own tiles or slates
                Log(
                    b, cover, V(0f, rise + 0.06f, d0 - 0.04f), V(0f, rise + 0.06f, d1 + 0.04f),
                    s.Cover == RoofCover.Tiles ? 0.19f : 0.17f, 6);
            // side 0 is the gable at -z and side 1 the one at +z. Each is drawn only when its flag
            // is set.
            for (int side = 0; side < 2; side++)
            {
                if (side == 0 ? !s.GableMin : !s.GableMax)
                    continue;
                float end = side == 0 ? -s.Length * 0.5f : s.Length * 0.5f;
                Vector3 outN = side == 0 ? Vector3.back : Vector3.forward;
                // The gable triangle runs from the two wall corners at y 0 up to the ridge.
                Face(b, s.Gable, outN, V(-half, 0f, end), V(half, 0f, end), V(0f, rise, end));
                Vector3 nrm = side == 0 ? Vector3.right : Vector3.left;
                // an optional door at the foot of the near gable, a round window above when it fits
                float winZ = end + outN.z * 0.08f;
                bool doorSide = side == 0 && s.DoorInMinGable;
                // Above a door the round window is centred at BridgeGapHalf; otherwise at 46% of
                // the rise.
                float eaveY = doorSide ? BridgeGapHalf : rise * 0.46f;
                // The window radius grows with the span but is capped at 0.36. A half span of 3
                // gives 0.54, so 0.36 is used.
                float ro = Mathf.Min(0.36f, half * 0.14f + 0.12f);
                // The window needs 0.45 of clearance below the ridge, and the gable, which narrows
                // to nothing at the ridge, must still be wider than ro+0.2 at eaveY+ro+0.3. For
                // half 3, rise 4 and eaveY 1.84: 2.65 < 4, and 3*(1-2.5/4) = 1.125 > 0.56, so the
                // window fits.
                bool roundFits = eaveY + ro + 0.45f < rise
                    && half * (1f - (eaveY + ro + 0.3f) / rise) > ro + 0.2f;
                if (doorSide)
                    Door(b, V(0f, 0f, end), nrm, Vector3.up, outN, 1f, 1.95f, false);
                if (roundFits)
                    RoundWindow(b, V(0f, eaveY, end), nrm, Vector3.up, outN, ro, s.WindowRing, seed + side * 13);
                if (s.GableTimbers)
                {
                    // The collar beam at 30% of the rise is left out above a door.
                    if (!doorSide)
                        Timber(
                            b, SiegeMat.Beam, V(-half * 0.7f, rise * 0.3f, winZ), V(half * 0.7f, rise * 0.3f, winZ),
                            0.22f, 0.16f, outN);
                    // The king post starts above the window, or at 2.35 over a door, or at the
                    // collar. It is skipped if it would be shorter than 0.4.
                    float split = roundFits ? eaveY + ro + 0.25f : (doorSide ? 2.35f : rise * 0.3f);
                    if (split < rise - 0.4f)
                        Timber(b, SiegeMat.Beam, V(0f, split, winZ), V(0f, rise, winZ), 0.24f, 0.16f, outN);
                }
            }
            if (s.Dormer)
                Dormer(b, s, seed);
            if (s.Chimney)
                Chimney(b, s, seed);
        }

        // A small peaked dormer breaking out of one slope of the roof.
        private void Dormer(Batch b, RoofSpec s, int seed)
        {
            float rise = s.Rise;
            float span = Mathf.Min(1.8f, s.Length * 0.3f);
            // The dormer front sits at x = half, halfway out on the +x slope. a0 is then 0.5 and
            // y0 is the roof's height there; yp is 0.5 lower, so the walls run down into the
            // slope.
            float half = s.HalfSpan * 0.5f, at = s.DormerAt;
            float a0 = (1f - half / s.HalfSpan), y0 = rise * a0, y1 = y0 + 1.05f, yp = y0 - 0.5f;
            float zD0 = at - span * 0.5f, zD1 = at + span * 0.5f;
            // This face is the front wall, facing +x. The next two are the side cheeks, running
            // back to the ridge line at x = 0.
            Face(b, s.Gable, Vector3.right, V(half, yp, zD0), V(half, yp, zD1), V(half, y1, zD1), V(half, y1, zD0));
            Face(b, s.Gable, Vector3.back, V(0f, yp, zD0), V(half, yp, zD0), V(half, y1, zD0), V(0f, y1, zD0));
            Face(b, s.Gable, Vector3.forward, V(0f, yp, zD1), V(half, yp, zD1), V(half, y1, zD1), V(0f, y1, zD1));
            // The corner posts are pushed 0.02 outward so they stand proud of the cheeks.
            foreach (float z in new[] { zD0, zD1 })
                Timber(
                    b, SiegeMat.Beam, V(half + 0.02f, yp, z + (z < at ? -0.02f : 0.02f)),
                    V(half + 0.02f, y1, z + (z < at ? -0.02f : 0.02f)), 0.2f, 0.2f, Vector3.right);
            RoundWindow(
                b, V(half, y0 + 0.58f, at), Vector3.forward, Vector3.up, Vector3.right, 0.26f,
                s.WindowRing, seed + 5);
            // The dormer's roof reuses ChunkyRoof. Logs become planks, Length is half so the roof
            // reaches from the ridge to the front, and it has a gable only at its far end.
            var roof = new RoofSpec
            {
                Cover = s.Cover == RoofCover.Logs ? RoofCover.Planks : s.Cover,
                HalfSpan = span * 0.5f, Length = half, Rise = 0.55f, Eaves = 0.22f,
                EndsMin = 0f, EndsMax = 0.3f, Gable = s.Gable, WindowRing = s.WindowRing,
                GableMax = true, Small = true,
            };
            // The roof is built in its own Batch. It is then placed with a 90° yaw, which turns
            // local +z into +x, so its gable and 0.3 overhang face outward over the front wall.
            var dormer = new Batch();
            ChunkyRoof(dormer, roof, seed + 29);
            EmitRotated(b, dormer, V(half * 0.5f, y1, at), Quaternion.Euler(0f, 90f, 0f));
        }

        // A stack of slightly twisted fieldstone courses rising through one slope of the roof.
        private static void Chimney(Batch b, RoofSpec s, int seed)
        {
            // The chimney sits on the -x slope at 45% of the half span, a quarter of the length
            // from the middle toward whichever end H picks.
            float x = -s.HalfSpan * 0.45f;
            float z = (H(seed, 230) < 0.5f ? -1 : 1) * s.Length * 0.25f;
            // The top sits 0.6 above the ridge plus a seeded amount.
            float top = s.Rise + 0.6f + 0.3f * H(seed, 231);
            int n = 0;
            // Courses start at -0.8, below the wall line, and stop once within 0.05 of the top.
            // The last course is clipped to fit. For top 4.7 that gives ten courses of 0.55.
            for (float y = -0.8f; y < top - 0.05f; n++)
            {
                // courses of up to 0.55 m, each turned and shifted a little
                float h = Mathf.Min(0.55f, top - y);
                float tilt = (H(seed, 240 + n) - 0.5f) * 0.14f;
                // across and along are the x and z axes turned by tilt about the vertical.
                Vector3 across = V(Mathf.Cos(tilt), 0f, Mathf.Sin(tilt)), along = V(-Mathf.Sin(tilt), 0f, Mathf.Cos(tilt));
                float size = ScaffoldHeight + 0.12f * H(seed, 250 + n);
                Vector3 v = V(
                    x + (H(seed, 260 + n) - 0.5f) * 0.08f,
                    y + h * 0.5f,
                    z + (H(seed, 270 + n) - 0.5f) * 0.08f);
                // Each course is 0.03 shorter than its step, which leaves a visible joint.
                OBox(b, SiegeMat.Fieldstone, v, across, Vector3.up, along, V(size, h - 0.03f, size), false);
                y += h;
            }
            // Capping slab with a smoke-black hole in the middle.
            OBox(
                b, SiegeMat.Fieldstone, V(x, top + 0.07f, z), Vector3.right, Vector3.up, Vector3.forward,
                V(1.04f, 0.14f, 1.04f));
            // The dark square is 0.56 wide and sits 0.005 above the slab top at top+0.14.
            Face(
                b, SiegeMat.Shadow, Vector3.up, V(x - 0.28f, top + 0.145f, z - 0.28f), V(x + 0.28f, top + 0.145f, z - 0.28f),
                V(x + 0.28f, top + 0.145f, z + 0.28f), V(x - 0.28f, top + 0.145f, z + 0.28f));
        }

        // A square-section timber from one end to the other, its faces turned toward
        // the given facing direction. With caps 1 the far end is closed, with caps 2
        // both ends are.
        private static void Timber(
            Batch b, SiegeMat m, Vector3 from, Vector3 to, float width, float depth,
            Vector3 facing, int caps = 0, SiegeMat? endMat = null)
        {
            Vector3 d = to - from;
            float len = d.magnitude;
            // A timber shorter than 0.001 is skipped entirely.
            if (len < 0.001f)
                return;
            Vector3 axis = d / len;
            // f is facing with its component along the axis removed, so it is perpendicular to the
            // timber.
            Vector3 f = facing - axis * Vector3.Dot(facing, axis);
            // If facing runs along the axis, a perpendicular is made from world forward or up,
            // whichever is less parallel to the axis.
            if (f.sqrMagnitude < 1e-6f)
                f = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.9f ? Vector3.forward : Vector3.up);
            f.Normalize();
            // e completes a right-angled frame with f and the axis. width is measured along e and
            // depth along f.
            Vector3 e = Vector3.Cross(f, axis).normalized;
            float hw = width * 0.5f, hd = depth * 0.5f;
            // chamfer the corners, giving an eight-sided section
            float ch = Mathf.Min(width, depth) * 0.2f;
            // The eight corners of the chamfered section are listed in order around the axis, so
            // neighbouring entries form one side.
            Vector3[] ring =
            {
                e * (hw - ch) + f * hd, e * hw + f * (hd - ch), e * hw - f * (hd - ch), e * (hw - ch) - f * hd,
                -e * (hw - ch) - f * hd, -e * hw - f * (hd - ch), -e * hw + f * (hd - ch), -e * (hw - ch) + f * hd,
            };
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = ring[i], q = ring[(i + 1) % 8];
                // p+q points from the axis toward the middle of the side, so it serves as that
                // side's outward normal.
                Face(b, m, p + q, from + p, from + q, to + q, to + p);
            }
            if (caps == 0)
                return;
            SiegeMat end = endMat ?? m;
            // Each cap is a fan from ring[0]; k = 1..6 gives six triangles covering the octagon.
            for (int k = 1; k < 7; k++)
            {
                Face(b, end, axis, to + ring[0], to + ring[k], to + ring[k + 1]);
                if (caps > 1)
                    Face(b, end, -axis, from + ring[0], from + ring[k], from + ring[k + 1]);
            }
        }

        private static void OBox(
            Batch b, SiegeMat m, Vector3 c, Vector3 ax, Vector3 ay, Vector3 az, Vector3 size, bool bottom = true)
        {
            // hx, hy and hz are half-extent vectors along the box's own axes, so the box can be
            // oriented any way.
            Vector3 hx = ax * size.x * 0.5f, hy = ay * size.y * 0.5f, hz = az * size.z * 0.5f;
            Face(b, m, az, c - hx - hy + hz, c + hx - hy + hz, c + hx + hy + hz, c - hx + hy + hz);
            Face(b, m, -az, c - hx - hy - hz, c + hx - hy - hz, c + hx + hy - hz, c - hx + hy - hz);
            Face(b, m, ax, c + hx - hy - hz, c + hx - hy + hz, c + hx + hy + hz, c + hx + hy - hz);
            Face(b, m, -ax, c - hx - hy - hz, c - hx - hy + hz, c - hx + hy + hz, c - hx + hy - hz);
            Face(b, m, ay, c - hx + hy - hz, c + hx + hy - hz, c + hx + hy + hz, c - hx + hy + hz);
            // The underside is added only when bottom is true.
            if (bottom)
                Face(b, m, -ay, c - hx - hy - hz, c + hx - hy - hz, c + hx - hy + hz, c - hx - hy + hz);
        }

        /// <summary>
        /// Materials are stored in _materials by the enum's integer value.
        /// </summary>
        public Material MaterialFor(SiegeMat m) => _materials[(int)m];
        /// <summary>
        /// Each call makes a new material from the texture's shared texture and smoothness with the
        /// given tint, adding glow when one is given. It falls back to the source material's shader
        /// and registers the result in _ownedIntroMaterials.
        /// </summary>
        public Material TintedMaterial(SiegeMat texture, Color tint, string name, Color? glow = null, Shader shader = null)
        {
            Material source = _materials[(int)texture];
            Material colored = NewMaterial(
                shader ?? source.shader, SharedTextures[(int)texture], "Intro " + name,
                SiegeTextures.Smoothness(texture), 0f, tint);
            if (glow is Color light)
                Glow(colored, SharedTextures[(int)texture], light);
            _ownedIntroMaterials.Add(colored);
            return colored;
        }

        public IntroProps BuildIntroProps(Transform parent, Shader shader, SiegeBuildOptions options)
        {
            // Root doubles as the built flag, so a second call throws.
            if (Root != null)
                throw new InvalidOperationException("Geometry is already built.");
            _options = options ?? new SiegeBuildOptions();
            Root = new GameObject("Bannerlord intro props");
            Root.transform.SetParent(parent, false);
            // Root takes its parent's layer, or layer 0 when there is no parent.
            Root.layer = parent == null ? 0 : parent.gameObject.layer;
            var props = new IntroProps { Root = Root };
            try
            {
                // Materials are built first because the prop builders after it use them.
                BuildMaterials(shader);
                BuildDreamProps(props);
                BuildFireSet(props);
                BuildAlley(props);
                BuildRealityProps(props);
                BuildDoorstep(props);
                BuildSteps(props);
                BuildWarProps(props);
                BuildWeapons(props);
                return props;
            }
            catch
            {
                // Any failure disposes whatever was built so far, then rethrows the original
                // exception.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// The piece is built into a fresh Batch and emitted under Root, so BuildIntroProps must
        /// have created Root first.
        /// </summary>
        private Transform Piece(string name, Action<Batch> build, bool cloth = false, bool shadows = true)
        {
            var b = new Batch();
            build(b);
            return Emit(name, b, Root.transform, shadows, cloth).transform;
        }
    }
}
