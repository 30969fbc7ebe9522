/*
 * Builds the drawn-only props of a siege scene as bevelled triangle meshes. Low-level builders
 * turn a centre, local axes and extents into triangles handed to Facing with an outward direction.
 * Plate makes discs, Lathe makes turned solids, BevelBox makes chamfered boxes, and BevelLeg,
 * TabsBrace and TabsTimber point such a box between two points. The Tabs methods combine these
 * into tables, gate leaves, wheels, the ram shed and beam, board walls and hides. Most add to a
 * Batch the caller owns; TabsTableAndBenches builds its own and passes it to EmitPalette.
 */
using System;

using UnityEngine;
using TabsBannerlord.SiegePresentation;

namespace TabsBannerlord.SiegePresentation;

/// <summary>
/// Presentation geometry - everything that is drawn but not used to stand on.
///
/// Readability rule for this kit: a surface has to define its own silhouette,
/// so every piece is bevelled rather than modelled as one smooth box.
/// </summary>
public sealed partial class SiegeBattleGeometry : IDisposable
{
    /* --------------------------------------------------------------- plate */

    /// <summary>A flat round cover: slightly raised centre, dished rim.</summary>
    private static void Plate(Batch b, Vector2 face, Vector2 rim, Vector3 centre, Vector3 normal, float radius)
    {
        Vector3 c = normal.normalized;
        // Builds a frame in the plate's plane. If the normal is vertical the cross product
        // collapses, so Vector3.right is used instead.
        Vector3 right = Vector3.Cross(Vector3.up, c).normalized;
        if (right.sqrMagnitude < 1e-6f) right = Vector3.right;
        Vector3 up = Vector3.Cross(c, right);
        const int Sides = 14;
        float domeR = radius * 0.68f;
        // Each of the 14 sectors adds a centre fan out to the dome ring at 0.68 of the radius, a
        // rim band rising to 0.018 along the normal, an outer lip dropping to -0.006, and a back
        // triangle. With radius 1 the dome ring is at 0.68 and the rim at 1.
        for (int s = 0; s < Sides; s++)
        {
            float a0 = s * Mathf.PI * 2f / Sides;
            float a1 = (s + 1) * Mathf.PI * 2f / Sides;
            float am = (a0 + a1) * 0.5f;
            Vector3 Dir(float a) => right * Mathf.Cos(a) + up * Mathf.Sin(a);
            Facing(b, face, centre + c * 0.004f, centre + Dir(a0) * domeR + c * 0.006f, centre + Dir(a1) * domeR + c * 0.006f, c);
            Vector3 d0 = centre + Dir(a0) * domeR + c * 0.006f;
            Vector3 d1 = centre + Dir(a1) * domeR + c * 0.006f;
            Vector3 r0 = centre + Dir(a0) * radius + c * 0.018f;
            Vector3 r1 = centre + Dir(a1) * radius + c * 0.018f;
            // The rim normal leans back towards the centre by 0.3 of the radial direction, so the
            // band shades as a slope rather than a flat ring.
            Facing(b, rim, d0, r0, r1, c - Dir(am) * 0.3f);
            Facing(b, rim, d0, r1, d1, c - Dir(am) * 0.3f);
            Vector3 b0 = centre + Dir(a0) * radius - c * 0.006f;
            Vector3 b1 = centre + Dir(a1) * radius - c * 0.006f;
            Facing(b, rim, r0, b0, b1, Dir(am));
            Facing(b, rim, r0, b1, r1, Dir(am));
            Facing(b, rim, centre - c * 0.006f, b0, b1, -c);
        }
    }

    /* ------------------------------------------------------------- geometry */

    /// <summary>
    /// A surface of revolution: a (radius, height) outline swept about the axis through foot,
    /// once per side of the ring.
    /// </summary>
    private static void Lathe(Batch b, Vector2 uv, Vector3 foot, Vector3 axis, Vector2[] outline, int sides)
    {
        Vector3 a = axis.normalized;
        // Any frame about the axis works; the turning itself is continuous.
        Vector3 right = Vector3.Cross(a, Vector3.forward);
        // The fallback is needed when the axis runs along Vector3.forward, where the first cross
        // product is zero.
        if (right.sqrMagnitude < 1e-6f) right = Vector3.Cross(a, Vector3.right);
        right.Normalize();
        Vector3 fwd = Vector3.Cross(right, a);

        Vector3 Dir(float t) => right * Mathf.Cos(t) + fwd * Mathf.Sin(t);
        for (int s = 0; s < sides; s++)
        {
            float a0 = s * Mathf.PI * 2f / sides;
            float a1 = (s + 1) * Mathf.PI * 2f / sides;
            float am = (a0 + a1) * 0.5f;
            // Each pair of consecutive outline points becomes one quad per sector. An outline with
            // a single point gives caps only, and an empty outline throws when the caps read it.
            for (int i = 0; i + 1 < outline.Length; i++)
            {
                Vector2 p = outline[i];
                Vector2 q = outline[i + 1];
                Vector3 p0 = foot + Dir(a0) * p.x + a * p.y;
                Vector3 p1 = foot + Dir(a1) * p.x + a * p.y;
                Vector3 q0 = foot + Dir(a0) * q.x + a * q.y;
                Vector3 q1 = foot + Dir(a1) * q.x + a * q.y;
                // Outward against the local slope of the outline.
                Vector3 n = Dir(am) * (q.y - p.y) + a * (p.x - q.x);
                Facing(b, uv, p0, q0, q1, n);
                Facing(b, uv, p0, q1, p1, n);
            }
            Vector2 top = outline[outline.Length - 1];
            // The top cap is a disc at the last outline point's height and radius, facing along
            // the axis.
            Facing(b, uv, foot + a * top.y, foot + Dir(a0) * top.x + a * top.y, foot + Dir(a1) * top.x + a * top.y, a);
            Vector2 bot = outline[0];
            // The bottom cap sits at the foot itself with the first point's radius, facing back
            // along the axis.
            Facing(b, uv, foot, foot + Dir(a0) * bot.x, foot + Dir(a1) * bot.x, -a);
        }
    }

    // -------------------------------------------------------------------- boxes

    /// <summary>
    /// A box whose edges are cut back by <paramref name="bevel"/> on their own face - a
    /// chamfer, which is what reads as a worked surface edge at distance. Half-extents
    /// are measured on the given local axes.
    /// </summary>
    private static void BevelBox(Batch b, Vector2 uv, Vector3 centre,
        Vector3 x, Vector3 y, Vector3 z, Vector3 h, float bevel)
    {
        // Clamps the chamfer to 0.45 of the smallest half-extent so opposite chamfers never meet.
        // A table plank with half-extents (0.5, 0.045, 0.12525) and bevel 0.025 is clamped to
        // 0.02025.
        bevel = Mathf.Min(bevel, Mathf.Min(h.x, Mathf.Min(h.y, h.z)) * 0.45f);
        Vector3[] axes = { x.normalized, y.normalized, z.normalized };
        float[] half = { h.x, h.y, h.z };
        // Gives the copy of corner (sx,sy,sz) that lies on face a: full half-extent along axis a,
        // pulled in by the bevel on the other two. The face, edge and corner passes all join these
        // shared points.
        Vector3 P(int sx, int sy, int sz, int a)
        {
            int[] s = { sx, sy, sz };
            Vector3 p = centre;
            for (int j = 0; j < 3; j++) p += axes[j] * (s[j] * (j == a ? half[j] : half[j] - bevel));
            return p;
        }
        int[] signs = { -1, 1 };
        // First pass: the six faces, each an inset quad at the full half-extent on its own axis.
        for (int a = 0; a < 3; a++)
        {
            foreach (int s in signs)
            {
                int i = (a + 1) % 3, j = (a + 2) % 3;
                Vector3[] corner = new Vector3[4];
                int[,] cij = { { -1, -1 }, { 1, -1 }, { 1, 1 }, { -1, 1 } };
                for (int k = 0; k < 4; k++)
                {
                    int[] sign = new int[3];
                    sign[a] = s; sign[i] = cij[k, 0]; sign[j] = cij[k, 1];
                    corner[k] = P(sign[0], sign[1], sign[2], a);
                }
                Vector3 n = axes[a] * s;
                Facing(b, uv, corner[0], corner[1], corner[2], n);
                Facing(b, uv, corner[0], corner[2], corner[3], n);
            }
        }
        // Bevel: for each edge and each side, one quad joining the two chamfered ends,
        // whose half-extents are reduced on each of the two edge axes.
        for (int a = 0; a < 3; a++)
        {
            // Pairing face a with face i covers the four edges that run along axis j. Looping a
            // over three axes gives all 12 edges.
            int i = (a + 1) % 3, j = (a + 2) % 3;
            foreach (int sa in signs)
            foreach (int sb in signs)
            {
                int[] p0 = new int[3]; int[] p1 = new int[3];
                p0[a] = p1[a] = sa; p0[i] = sb; p0[j] = -1; p1[i] = sb; p1[j] = 1;
                // q0 and q3 lie on face a, and q1 and q2 on face i, so the quad bridges the two
                // inset faces along the edge.
                Vector3 q0 = P(p0[0], p0[1], p0[2], a);
                Vector3 q1 = P(p0[0], p0[1], p0[2], i);
                Vector3 q2 = P(p1[0], p1[1], p1[2], i);
                Vector3 q3 = P(p1[0], p1[1], p1[2], a);
                Vector3 n = axes[a] * sa + axes[i] * sb;
                Facing(b, uv, q0, q1, q2, n);
                Facing(b, uv, q0, q2, q3, n);
            }
        }
        // Corner caps: one triangle across the three chamfered neighbours.
        foreach (int sx in signs)
        foreach (int sy in signs)
        foreach (int sz in signs)
            Facing(b, uv, P(sx, sy, sz, 0), P(sx, sy, sz, 1), P(sx, sy, sz, 2),
                axes[0] * sx + axes[1] * sy + axes[2] * sz);
    }

    /// <summary>Leg box between two points, reoriented on its strut axis and steadied against
    /// spinning about it, so corbels and trestles read as members at distance.</summary>
    private static void BevelLeg(Batch b, Vector2 uv, Vector3 from, Vector3 to,
        float thick, Vector3 facing, float bevel = 0.015f)
    {
        Vector3 d = to - from;
        float len = d.magnitude;
        // A near-zero span draws nothing, which also keeps the division below finite.
        if (len < 0.0001f) return;
        d /= len;
        // Removes the part of facing along the strut so the cross-section stays square to it.
        // Forward is used when facing is parallel to the strut.
        Vector3 n = Vector3.ProjectOnPlane(facing, d);
        if (n.sqrMagnitude < 1e-6f) n = Vector3.ProjectOnPlane(Vector3.forward, d);
        n.Normalize();
        Vector3 a = Vector3.Cross(d, n);
        // The strut direction is the box's y axis, so the length becomes the y half-extent and
        // thick is the full square section.
        BevelBox(b, uv, (from + to) * 0.5f, a, d, n, V(thick * 0.5f, len * 0.5f, thick * 0.5f), bevel);
    }


    private void TabsTableAndBenches(Vector3 centre, float length, bool alongZ, int seed)
    {
        Batch b = new Batch();
        Vector3 along = alongZ ? Vector3.forward : Vector3.right;
        Vector3 across = alongZ ? Vector3.right : Vector3.forward;
        Vector3 up = Vector3.up;
        // Local placement: ax runs along the table, ay is height and a is across.
        Vector3 At(float ax, float ay, float a) => centre + along * ax + up * ay + across * a;
        Vector2 frame = Pal(FrameTone);
        Vector2 frameDark = Pal(FrameToneDark);

        // Four planks - reads as board, not a slab
        for (int k = 0; k < 4; k++)
        {
            // Centres four planks across the top at -0.39375, -0.13125, 0.13125 and 0.39375. Each
            // is 0.2505 wide, leaving a 0.012 seam.
            float a = -0.525f + ((k + 0.5f) * 1.05f / 4f);
            float jitter = (SiegeTextures.Hash(k, seed, 61) - 0.5f) * 0.008f;
            // Shifting the centre by half the chamfer while shortening by half its size keeps one
            // end flush and pulls the other in by the full amount.
            float chamfer = (SiegeTextures.Hash(k, seed, 62) - 0.5f) * StoneBevel;
            // The modulo keeps the index in range even if the product reaches BoardTones.Length.
            Vector2 tone = Pal(BoardTones[(int)(SiegeTextures.Hash(k, seed, 63) * BoardTones.Length) % BoardTones.Length]);
            BevelBox(b, tone,
                At(chamfer * 0.5f, 0.785f + jitter, a), along, up, across,
                V(length * 0.5f - Mathf.Abs(chamfer) * 0.5f, 0.045f, 0.12525f), 0.025f);
        }
        // Trestles: a top corbel and two legs each, plus a stretcher between
        int n = Mathf.Max(2, Mathf.RoundToInt((length - ArchDepth) / 3f) + 1);
        // Trestles are spread evenly from 0.5 inside each end. The Max(2, …) keeps n-1 at least 1
        // in the Lerp divisor.
        float x0 = -length * 0.5f + 0.5f;
        float x1 = length * 0.5f - 0.5f;
        for (int r = 0; r < n; r++)
        {
            float ax = Mathf.Lerp(x0, x1, r / (float)(n - 1));
            BevelBox(b, frame, At(ax, 0.695f, 0f), along, up, across,
                V(StoneGap, 0.045f, 0.475f), 0.02f);
            foreach (float s in new[] { -1f, 1f })
                BevelLeg(b, frame, At(ax, 0.1f, s * 0.36f), At(ax, 0.67f, s * 0.2f), 0.11f, along, 0.02f);
            BevelBox(b, frame, At(ax, 0.3f, 0f), along, up, across, V(0.045f, 0.04f, 0.3f), 0.015f);
            BevelBox(b, frameDark, At(ax, 0.055f, 0f), along, up, across, V(0.09f, 0.055f, 0.46f), 0.025f);
        }
        // A single long stretcher joins all trestles at rail height, spanning the first to the
        // last.
        BevelBox(b, frameDark, At(0f, 0.3f, 0f), along, up, across, V((x1 - x0) * 0.5f, 0.045f, 0.045f), 0.015f);
        // Two benches: a seat on splayed legs, nothing behind.
        foreach (float z in new[] { -1f, 1f })
        {
            // Benches sit 0.98 either side of the table's centre line, outside the 0.475 trestle
            // corbels.
            float az = z * 0.98f;
            Vector2 seatTone = Pal(BoardTones[(int)(SiegeTextures.Hash(seed, z < 0 ? 1 : 2, 64) * BoardTones.Length) % BoardTones.Length]);
            BevelBox(b, seatTone, At(0f, 0.42f, az), along, up, across,
                V(length * 0.5f, 0.04f, 0.19f), 0.025f);
            // A 6-long bench gives round(5.3/2.5)+1 = 3 legs, spaced between 0.35 from each end.
            int legs = Mathf.Max(2, Mathf.RoundToInt((length - 0.7f) / 2.5f) + 1);
            float lx0 = -length * 0.5f + 0.35f;
            float lx1 = length * 0.5f - 0.35f;
            for (int k = 0; k < legs; k++)
            {
                float ax = Mathf.Lerp(lx0, lx1, k / (float)(legs - 1));
                // Only the end legs lean: the first foot moves by -0.06, the last by StoneBevel,
                // and middle legs stand straight.
                float lean = k == 0 ? -0.06f : k == legs - 1 ? StoneBevel : 0f;
                foreach (float s in new[] { -1f, 1f })
                    BevelLeg(b, frame, At(ax + lean, 0f, az + s * 0.17f), At(ax, 0.38f, az + s * 0.1f), 0.075f, across, 0.015f);
                BevelBox(b, frame, At(ax, 0.2f, az), along, up, across, V(0.035f, 0.03f, 0.15f), 0.012f);
            }
            BevelBox(b, frameDark, At((lx0 + lx1) * 0.5f, 0.2f, az), along, up, across, V((lx1 - lx0) * 0.5f, 0.03f, 0.03f), 0.012f);
        }

        EmitPalette("Keep table", b, true, 0f);
    }

    private void TabsGateLeaf(Batch b, float s, float z, float half, float width, float height)
    {
        // s mirrors the leaf across x, so one method draws both leaves. z places the leaf in
        // depth.
        Vector3 At(float ax, float ay, float az) => V(s * ax, ay, z + az);
        Vector3 x = Vector3.right * s, y = Vector3.up, zn = Vector3.back;
        Vector2 frame = Pal(FrameTone), frameDark = Pal(FrameToneDark), iron = Pal(IronDark), ironLight = Pal(IronLight);
        // Planks start 0.03 in from local x = 0 and fill the remaining width.
        float span = width - 0.03f;            // keep clear of the hinge
        // gate is the leaf's half-thickness, used as the plank depth half-extent.
        float gate = half - StoneBevel;

        // Rear board so the daylight through the arch is never straight through
        BevelBox(b, frameDark, At(0.03f + span * 0.5f, height * 0.5f, 0f), x, y, zn,
            V(span * 0.5f - 0.02f, height * 0.5f - 0.02f, gate - 0.03f), 0.02f);
        // Planks, each with its own height jitter and chamfer
        const float StepWidth = ArchRing;
        // At least three planks, so a narrow leaf still shows seams. step divides the span
        // exactly.
        int steps = Mathf.Max(3, Mathf.RoundToInt(span / StepWidth));
        float step = span / steps;
        for (int k = 0; k < steps; k++)
        {
            // Tone seeds 811 and 813 differ by side, so the two leaves do not repeat each other's
            // colours.
            Vector2 tone = Pal(BoardTones[(int)(Hash(k, s > 0 ? 811 : 813) * BoardTones.Length) % BoardTones.Length]);
            // Height varies by up to 0.04 either way. Centring at h/2 keeps every plank bottom at
            // 0, so only the tops vary.
            float h = height + (Hash(k, 815) - 0.5f) * 0.08f;
            float chamfer = (Hash(k, 817) - 0.5f) * 0.02f;
            BevelBox(b, tone, At(0.03f + (k + 0.5f) * step, h * 0.5f, chamfer), x, y, zn,
                V(step * 0.5f - 0.014f, h * 0.5f, gate), 0.025f);
        }
        // Ironwork: three studded straps across the rear face, braces between them,
        // and an iron block at the end of each strap.
        float[] hinges = { 1.55f, 4.75f, 7.95f };
        // @out is just beyond the plank faces, so ironwork and battens sit proud of the boards.
        float @out = gate + 0.02f;
        foreach (float hz in hinges)
        {
            BevelBox(b, iron, At(0.03f + span * 0.5f + 0.05f, hz, -@out - 0.05f), x, y, zn,
                V(span * 0.5f - 0.1f, 0.17f, 0.05f), 0.02f);
            // Studs are placed every ArchDepth from 0.5 while they stay 0.2 short of the full
            // width.
            for (float u = 0.5f; u < width - 0.2f; u += ArchDepth)
                BevelBox(b, ironLight, At(u, hz, -@out - 0.12f), x, y, zn, V(0.065f, 0.065f, 0.03f), 0.02f);
        }
        for (int k = 0; k + 1 < hinges.Length; k++)
            TabsBrace(b, frame, At(width - 0.45f, hinges[k] + 0.2f, -@out - StoneGap), At(0.53f, hinges[k + 1] - 0.2f, -@out - StoneGap), 0.3f, 0.15f, zn);
        foreach (float hz in hinges)
            BevelBox(b, iron, At(width - 0.08f, hz, -@out - 0.02f), x, y, zn, V(0.1f, 0.26f, 0.1f), 0.03f);
        // Outside battens at every strap, braced between
        foreach (float hz in hinges)
            BevelBox(b, frame, At(0.03f + span * 0.5f, hz, @out + StoneBevel), x, y, Vector3.forward, V(span * 0.5f - StoneBevel, 0.21f, StoneBevel), 0.025f);
        for (int k = 0; k + 1 < hinges.Length; k++)
            TabsBrace(b, frame, At(width - 0.45f, hinges[k] + 0.22f, @out + 0.05f), At(0.53f, hinges[k + 1] - 0.22f, @out + 0.05f), 0.28f, 0.11f, Vector3.forward);
    }

    /// <summary>
    /// Like BevelLeg but with a rectangular section: width across and depth along the projected
    /// facing.
    /// </summary>
    private static void TabsBrace(Batch b, Vector2 uv, Vector3 from, Vector3 to, float width, float depth, Vector3 facing)
    {
        Vector3 d = to - from;
        float len = d.magnitude;
        if (len < 0.0001f) return;
        d /= len;
        Vector3 n = Vector3.ProjectOnPlane(facing, d).normalized;
        Vector3 x = Vector3.Cross(d, n);
        BevelBox(b, uv, (from + to) * 0.5f, x, d, n, V(width * 0.5f, len * 0.5f, depth * 0.5f), 0.03f);
    }

    private void TabsBrokenGate(Batch b, float z)
    {
        Vector2 frame = Pal(FrameTone), iron = Pal(IronDark);
        // Splintered boards lying about, jutting at angles
        for (int k = 0; k < 9; k++)
        {
            // Boards alternate sides by even and odd k, sit 3.3 or more from the centre line, and
            // spread back from z+0.5. Integer division k/4 lifts each group of four by 0.12,
            // giving heights 0.18, 0.30 and 0.42.
            Vector3 c = V((k % 2 == 0 ? -1 : 1) * (3.3f + Hash(k, 61) * 1.4f), 0.18f + (k / 4) * 0.12f, z + 0.5f - Hash(k, 62) * 6.5f);
            Quaternion q = Quaternion.Euler(Hash(k, 64) * 14f, Hash(k, 65) * 70f - 35f, Hash(k, 66) * 10f);
            Vector2 tone = Pal(BoardTones[k % BoardTones.Length]);
            // The rotation's own axes are used as the box axes, so each board lies at its random
            // tilt.
            BevelBox(b, tone, c, q * Vector3.right, q * Vector3.up, q * Vector3.forward, V(0.33f, 0.12f, 1.2f + Hash(k, 63)), 0.03f);
        }
        // The two leaves thrown forward, each with its hinge ironwork
        foreach (float s in new[] { -1f, 1f })
        {
            // The two leaves are set unequally in position, length and roll so they do not read as
            // a mirrored pair.
            Vector3 at = s < 0f ? V(-4.2f, 1.6f, z + 0.6f) : V(4.3f, 1.2f, z + ArchDepth);
            float len = s < 0f ? 4.4f : 3.4f;
            // Lying leaf: rotate so its long axis runs out across the ground
            Quaternion q = s < 0f ? Quaternion.Euler(0f, 8f, 64f) : Quaternion.Euler(0f, -12f, -72f);
            Vector3 u = q * Vector3.right, vy = q * Vector3.up, vz = q * Vector3.forward;
            for (int k = 0; k < 3; k++)
                BevelBox(b, Pal(BoardTones[(k + (s > 0 ? 1 : 0)) % BoardTones.Length]), at + vy * ((k - 1) * 0.2f), u, vy, vz, V(len * 0.5f - k * 0.15f, 0.095f, 0.24f), 0.025f);
            BevelBox(b, frame, at + u * (len * 0.2f) + vz * 0.27f, u, vy, vz, V(0.2f, 0.32f, 0.05f), 0.02f); // a strap across
            BevelBox(b, iron, at - u * (len * 0.25f) - vz * 0.27f, u, vy, vz, V(0.15f, 0.34f, 0.04f), 0.02f); // hinge plate left behind
        }
    }


    /* ------------------------------------------------------------ wheels */

    private void TabsWheel(Batch b, Vector3 centre, float radius, float width)
    {
        Vector2 frame = Pal(FrameTone), frameDark = Pal(FrameToneDark), iron = Pal(IronDark);
        // Individually bevelled planks around the rim, each tilted to its own radial angle,
        // with a proud iron tyre over them - the wheel has to show as a wheel, not a drum.
        int planks = 12;
        // Each plank covers the chord of one twelfth of the circle. With radius 0.85 that is
        // 2·0.85·sin(15°) ≈ 0.44, and the extra 0.02 half-width makes neighbours overlap.
        float span = 2f * radius * Mathf.Sin(Mathf.PI / planks);
        for (int k = 0; k < planks; k++)
        {
            float a = (k + 0.5f) * Mathf.PI * 2f / planks;
            // The wheel turns about x. d is radial in the y–z plane and n is tangent to it.
            Vector3 d = V(0f, Mathf.Sin(a), Mathf.Cos(a));
            Vector3 n = V(0f, Mathf.Cos(a), -Mathf.Sin(a));
            // A radial half-extent of 0.1 centred at radius-0.1 puts the plank's outer face
            // exactly on the radius.
            BevelBox(b, frame, centre + d * (radius - 0.1f), n, d, Vector3.right,
                V(span * 0.5f + 0.02f, 0.1f, width * 0.5f - 0.03f), 0.025f);
            // The tyre runs from radius-0.015 to radius+0.045, overlapping the planks slightly and
            // standing proud of them.
            BevelBox(b, iron, centre + d * (radius + 0.015f), n, d, Vector3.right, V(span * 0.5f + 0.015f, 0.03f, width * 0.5f), 0.01f);
        }
        for (int s = 0; s < 6; s++)
        {
            float a = s * Mathf.PI / 3f;
            Vector3 d = V(0f, Mathf.Sin(a), Mathf.Cos(a));
            // Six spokes at 60° run from the hub out to radius-0.16, ending inside the planks'
            // inner face at radius-0.2.
            BevelLeg(b, frame, centre + d * 0.12f, centre + d * (radius - 0.16f), 0.1f, Vector3.right, 0.02f);
        }
        // Axle: a lathed pin running through the hub
        Lathe(b, frameDark, centre - Vector3.right * (width * 0.5f + StoneBevel), Vector3.right,
            new[] { new Vector2(0.13f, 0f), new Vector2(0.17f, 0.05f), new Vector2(0.17f, width + StoneGap), new Vector2(0.11f, width + 0.12f) }, 8);
    }

    // ---------------------------------------------------------------- the beam

    private void TabsRamShed(Batch b)
    {
        Vector2 frame = Pal(FrameTone), frameDark = Pal(FrameToneDark), iron = Pal(IronDark);
        // Sills, plates and braced posts on each side
        foreach (float sx in new[] { -1f, 1f })
        {
            // Sills at 0.9 and plates at 3.3 run from z = -4.7 to TabsBridgeHalf on each side at x
            // = ±1.95.
            BevelLeg(b, frame, V(sx * 1.95f, 0.9f, -4.7f), V(sx * 1.95f, 0.9f, TabsBridgeHalf), 0.36f, Vector3.up, 0.04f);
            BevelLeg(b, frame, V(sx * 1.95f, 3.3f, -4.7f), V(sx * 1.95f, 3.3f, TabsBridgeHalf), 0.3f, Vector3.up, 0.04f);
            foreach (float az in new[] { -4.2f, 0f, 4.2f })
            {
                BevelLeg(b, frame, V(sx * 1.95f, 0.75f, az), V(sx * 1.95f, 3.45f, az), 0.3f, V(sx, 0f, 0f), 0.04f);
                // Only the end posts get a brace. It rises from 1.1 at the post towards the
                // centre, reaching z·0.55 at 3.1, and is pushed 0.05 outward to clear the post.
                if (az != 0f) BevelLeg(b, frameDark, V(sx * 1.95f + sx * 0.05f, 1.1f, az), V(sx * 1.95f + sx * 0.05f, 3.1f, az * 0.55f), 0.16f, V(sx, 0f, 0f), 0.03f);
            }
            // Iron-shod wheels, two on each side
            foreach (float az in new[] { -3.1f, 3.1f })
                TabsWheel(b, V(sx * 2.35f, 0.85f, az), 0.85f, 0.3f);
        }
        foreach (float az in new[] { -4.2f, 0f, 4.2f })
            BevelLeg(b, frame, V(-2.05f, 0.9f, az), V(2.05f, 0.9f, az), 0.3f, Vector3.up, 0.04f);
        // Pitched gable roof
        foreach (float s in new[] { -1f, 1f })
        {
            Vector3 e = V(s * 2.55f, 3.27f, 0f), ridge = V(0f, 4.77f, 0f);
            Vector3 along = (e - ridge).normalized;
            // Perpendicular to the slope within the roof plane, flipped if needed so the hide
            // courses lie on the outside.
            Vector3 up = Vector3.Cross(along, Vector3.forward * s).normalized;
            if (up.y < 0f) up = -up;
            // Slope length from ridge to eave: √(2.55² + 1.5²) ≈ 2.96.
            float ebb = (e - ridge).magnitude;
            for (int k = 0; k < 5; k++)
            {
                // Five courses at 1.96 spacing are centred from -3.92 to 3.92. Their 1.1
                // half-width makes neighbours overlap by 0.24.
                float az = -4.9f + (k + 0.5f) * 1.96f;
                float tuck = 0.04f + (k % 2) * 0.03f;   // the course overlaps, tile fashion
                Vector2 tone = Pal(HideTones[(k + (s > 0 ? 1 : 0)) % HideTones.Length]);
                Vector3 mid = ridge + along * (ebb * 0.5f) + Vector3.forward * az + up * tuck;
                BevelBox(b, tone, mid, Vector3.forward, along, up, V(1.1f, ebb * 0.5f + 0.05f, 0.05f), 0.03f);
                // Snow is drawn only when the Snow option is set. It sits StoneGap above each
                // course, slightly shorter and shifted 0.1 towards the ridge.
                if (_options.Snow) BevelBox(b, Pal(SnowTone), mid + up * StoneGap - along * 0.1f, Vector3.forward, along, up, V(1.0f, ebb * 0.5f - 0.15f, 0.03f), 0.025f);
            }
        }
        BevelLeg(b, frameDark, V(0f, 4.82f, -5f), V(0f, 4.82f, 5f), 0.3f, Vector3.up, 0.05f);
        // The iron hangers hang at z = ±2.4, the same positions as the beam collars in
        // TabsRamBeam.
        foreach (float az in new[] { -2.4f, 2.4f })
        foreach (float sx in new[] { -1f, 1f })
            BevelLeg(b, iron, V(sx * 0.25f, 4.5f, az), V(0f, 2.5f, az), StoneGap, Vector3.forward, 0.015f);
    }

    private void TabsRamBeam(Batch b)
    {
        Vector2 log = Pal(LogTone), logEnd = Pal(LogEnd), iron = Pal(IronDark), ironLight = Pal(IronLight);
        // Log: a lathed taper with its butt end capped in end grain.
        Lathe(b, log, V(0f, 0f, -5.2f), Vector3.forward,
            new[] { new Vector2(0.27f, 0f), new Vector2(0.32f, 0.08f), new Vector2(0.33f, 5.0f), new Vector2(0.32f, 10.2f) }, 8);
        // A thin disc of end grain from -5.24 to -5.19 caps the butt, just outside the log's own
        // end.
        Lathe(b, logEnd, V(0f, 0f, -5.24f), Vector3.forward,
            new[] { new Vector2(0.24f, 0f), new Vector2(0.24f, 0.05f) }, 8);
        // Iron head on the tip, then two collars with their hanger pins
        Lathe(b, iron, V(0f, 0f, 4.95f), Vector3.forward,
            new[] { new Vector2(0.4f, 0f), new Vector2(0.44f, 0.12f), new Vector2(0.42f, 0.4f), new Vector2(0.3f, 0.62f), new Vector2(0.12f, 0.7f) }, 8);
        foreach (float az in new[] { -2.4f, 2.4f })
        {
            // Each collar is 0.22 long starting 0.11 before az, so it is centred on az.
            Lathe(b, iron, V(0f, 0f, az - 0.11f), Vector3.forward,
                new[] { new Vector2(0.36f, 0f), new Vector2(0.37f, 0.22f) }, 8);
            // The pin stands upright from 0.36, just inside the collar's 0.37 surface.
            Lathe(b, ironLight, V(0f, 0.36f, az - StoneBevel), Vector3.up,
                new[] { new Vector2(StoneGap, 0f), new Vector2(StoneGap, 0.12f) }, 6);
        }
    }


    /// <summary>
    /// Same construction as TabsBrace, with the chamfer size supplied by the caller.
    /// </summary>
    private static void TabsTimber(Batch b, Vector2 uv, Vector3 from, Vector3 to, float width, float depth, Vector3 facing, float bevel)
    {
        Vector3 d = to - from;
        float len = d.magnitude;
        if (len < 0.0001f) return;
        d /= len;
        Vector3 n = Vector3.ProjectOnPlane(facing, d).normalized;
        Vector3 a = Vector3.Cross(d, n);
        BevelBox(b, uv, (from + to) * 0.5f, a, d, n, V(width * 0.5f, len * 0.5f, depth * 0.5f), bevel);
    }

    // --------------------------------------------------------------- board wall

    /// <summary>A wall of planks lying along <paramref name="along"/>, individually chamfered,
    /// each its own height - reads as boards, not a slab.</summary>
    private void TabsBoardWall(Batch b, Vector3 centre, Vector3 along, Vector3 outward,
        float length, float height, float thick, int seed)
    {
        Vector3 up = Vector3.up;
        // Rear board, so daylight through the seams is broken
        BevelBox(b, Pal(FrameToneDark), centre, along, up, outward,
            V(length * 0.5f - 0.02f, height * 0.5f - 0.02f, thick * 0.5f - 0.025f), 0.02f);
        // At least three planks of about 0.5 each. A length of 4 gives 8 planks 0.5 wide.
        int planks = Mathf.Max(3, Mathf.RoundToInt(length / 0.5f));
        float width = length / planks;
        for (int k = 0; k < planks; k++)
        {
            Vector2 tone = Pal(BoardTones[(int)(Hash(k, seed) * BoardTones.Length) % BoardTones.Length]);
            float h = height + (Hash(k, seed + 1) - 0.5f) * 0.08f;
            // Raising the centre by half the height change keeps every plank bottom level with the
            // rear board. Odd planks stand 0.012 further out.
            Vector3 c = centre + along * (-length * 0.5f + (k + 0.5f) * width) + up * ((h - height) * 0.5f) + outward * ((k % 2) * 0.012f);
            BevelBox(b, tone, c, along, up, outward, V(width * 0.5f - 0.014f, h * 0.5f, thick * 0.5f), 0.025f);
        }
    }

    private void TabsHides(Batch b, Vector3 centre, Vector3 along, Vector3 up, Vector3 outward, float length, float height, int count, float thick)
    {
        // A count of zero draws nothing, since the loop never runs.
        float w = length / count;
        for (int k = 0; k < count; k++)
        {
            Vector3 mid = centre + along * (-length * 0.5f + (k + 0.5f) * w) + outward * ((k % 2) * 0.025f);
            // Each hide is 0.08 wider than its slot so neighbours overlap. The alternating 0.025
            // outward offset keeps overlapping neighbours at different depths.
            BevelBox(b, Pal(HideTones[k % HideTones.Length]), mid, along, up, outward, V(w * 0.5f + 0.04f, height * 0.5f, thick * 0.5f), 0.03f);
        }
    }
}
