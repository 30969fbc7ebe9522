/*
 * Builds siege scenery into geometry batches: hay, campfires and statues placed as props (falling
 * back to hand-built primitives when VanillaProp is null), crop rows for fields and garden beds,
 * stone paving, and wall dressing of panelling and hung shields. Paving starts as 2D footprints in
 * ground coordinates (x, z stored as Vector2 x, y), which are cut by half-plane clipping, tidied,
 * inset and then extruded by Slab into bevelled stones. Slab and the shield code emit every
 * triangle through Facing, which picks the winding from a wanted outward direction. Random choices
 * come from Hash and SiegeTextures.Hash keyed by seed plus grid, row or position indices.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        private static void UprightHay(Batch b, Vector3 centre, float height,
            float yaw, int seed)
        {
            // k scales the bale so its HayLength spans height, and the lift offset is scaled with
            // it.
            float k = height / HayLength;
            // The 90° pitch about X is applied first and stands the bale on end; the yaw then
            // turns it about the vertical.
            Quaternion rot = Quaternion.Euler(0, yaw, 0) * Quaternion.Euler(90, 0, 0);
            // The lift is rotated with the bale and subtracted, so the origin moves back along the
            // bale's own tipped axis.
            AddProp(b, SceneryProp.HayBale, 0, centre - rot * V(0, HayLift * k, 0),
                rot, k, seed);
        }

        private static void Campfire(Batch b, Vector3 p, int seed)
        {
            // With a prop source available the campfire is one unscaled, unrotated prop; otherwise
            // DrawCampfire builds it from rocks and logs.
            if (VanillaProp != null) { AddProp(b, SceneryProp.Campfire, 0, p, Quaternion.identity, 1, seed); return; }
            DrawCampfire(b, p, seed);
        }

        private static void DrawCampfire(Batch b, Vector3 p, int seed)
        {
            // Eight stones in a ring, four logs leaning together, and a spit on two posts.
            for (int i = 0; i < 8; i++)
            {
                // a steps by 45°, so eight stones sit on a 0.8 m circle, each seeded differently
                // by i + seed.
                float a = i * Mathf.PI / 4f;
                Rock(b, SiegeMat.Rock, p + V(Mathf.Cos(a) * 0.8f, 0.12f,
                    Mathf.Sin(a) * 0.8f),
                    V(0.22f, 0.15f, 0.20f), i + seed);
            }
            for (int i = 0; i < 4; i++)
            {
                // Four logs 90° apart, turned 0.4 rad off the stones, run from 0.6 m out near the
                // ground to one point 0.45 m above the centre.
                float a = i * Mathf.PI / 2f + 0.4f;
                Log(b, SiegeMat.Bark,
                    p + V(Mathf.Cos(a) * 0.6f, 0.05f, Mathf.Sin(a) * 0.6f),
                    p + V(0, 0.45f, 0), StoneGap);
            }
            // Two 1.4 m posts 2.2 m apart along X carry a crossbar at 1.35 m that overhangs each
            // post by 0.1 m.
            Log(b, SiegeMat.Timber, p + V(-1.1f, 0, 0), p + V(-1.1f, 1.4f, 0), 0.05f);
            Log(b, SiegeMat.Timber, p + V(1.1f, 0, 0), p + V(1.1f, 1.4f, 0), 0.05f);
            Log(b, SiegeMat.Timber, p + V(-1.2f, 1.35f, 0), p + V(1.2f, 1.35f, 0), 0.04f);
        }

        private void ArenaStatue(Batch b, Vector3 foot, Vector3 facing, int seed)
        {
            // The statue prop is turned so its forward axis points along facing.
            if (VanillaProp != null) { AddProp(b, SceneryProp.Statue, 0, foot, Quaternion.LookRotation(facing), 1, seed); return; }
            DrawArenaStatue(b, foot, facing, seed);
        }

        private void FieldCrops(Batch crop, Vector2 uv, float x, float z,
            float hx, float hz, int seed)
        {
            // Even seeds plant wheat on a 1.1 by 1.3 m grid; other seeds plant form 2 on a 0.8 by
            // 1 m grid.
            bool hasWheat = seed % 2 == 0;
            float adv = hasWheat ? 1.1f : 0.8f;
            float step = hasWheat ? 1.3f : 1f;
            // Points step by float increments from the low edge and stop once past the high edge,
            // so the last row can fall short of it.
            for (float x0 = x - hx; x0 <= x + hx; x0 += adv)
                for (float z0 = z - hz; z0 <= z + hz; z0 += step)
                {
                    // s is taken from the truncated position so each plant gets its own hash
                    // stream.
                    int s = (int)(x0 * 7 + z0 * 13);
                    // r hashes the position in thirds of a metre, so plants within the same
                    // third-metre cell share a size factor.
                    float r = Hash((int)(x0 * 3), (int)(z0 * 3));
                    // Wheat plants turn into form 1 when Hash(s, 31) is below 0.25.
                    int form = hasWheat ? (Hash(s, 31) < 0.25f ? 1 : 0) : 2;
                    float scale = hasWheat ? 1.25f + r * 0.35f : 1.45f + r * 0.3f;
                    // Each plant is jittered by up to ±0.125 m on both axes from its grid point.
                    Vector3 at = OnField(x0 + (Hash(s, 32) - 0.5f) * 0.25f,
                        z0 + (Hash(s, 33) - 0.5f) * 0.25f, 0);
                    var pl = AddProp(crop, SceneryProp.Crop, form, at,
                        Quaternion.Euler(0, Hash(s, 34) * 360f, 0), scale, s);
                    // Every plant carries the field's uv, and its size is 0.8 plus 0.3 r.
                    pl.HasUv = true; pl.Uv = uv;
                    pl.Size = 0.8f + r * 0.3f;
                }
        }

        private void GardenCrops(Batch b, SiegeRect r, bool rowsAlongX, SiegeMat bed,
            int seed)
        {
            // pick chooses the bed's single crop: below 0.4 gives form 2, below 0.75 form 0,
            // otherwise form 3.
            float pick = Hash(seed, 10);
            int form = pick < 0.4f ? 2 : (pick < 0.75f ? 0 : 3);
            // pitch spaces plants within a run and adv spaces the runs; form 3 is spaced widest on
            // both.
            float pitch = form == 2 ? 0.6f : (form == 0 ? 0.85f : 2.1f);
            float adv = form == 3 ? 1.8f : 0.9f;
            // With rowsAlongX the runs advance along Z and plants in a run are spread along X; the
            // start of the run axis keeps a 0.9 m margin, the other edges 0.6 m.
            float runLo = (rowsAlongX ? r.MinZ : r.MinX) + 0.9f;
            float runHi = (rowsAlongX ? r.MaxZ : r.MaxX) - 0.6f;
            float stepLo = (rowsAlongX ? r.MinX : r.MinZ) + 0.6f;
            float stepHi = (rowsAlongX ? r.MaxX : r.MaxZ) - 0.6f;
            // perRun is at least 1 and step stretches so the plants fill the span exactly: a 3 m
            // span at pitch 0.85 gives floor(3.53) = 3 plants 1 m apart, at 0.5, 1.5 and 2.5 m.
            int perRun = Mathf.Max(1, Mathf.FloorToInt((stepHi - stepLo) / pitch));
            float step = (stepHi - stepLo) / perRun;
            int k = 0;
            for (float o = runLo; o < runHi; o += adv)
                for (int j = 0; j < perRun; j++)
                {
                    float along = stepLo + (j + 0.5f) * step;
                    // The counter k gives each plant in the bed its own hash stream.
                    int s = seed * 131 + k;
                    float scale = form == 2 ? 1.3f + Hash(s, 41) * 0.25f
                        : (form == 0 ? 1.1f + Hash(s, 41) * 0.3f : 0.6f + Hash(s, 41) * 0.15f);
                    // A quarter of form 0 plants, by Hash(s, 42), become form 1.
                    var pl = AddProp(b, SceneryProp.Crop,
                        form == 0 && Hash(s, 42) < 0.25f ? 1 : form,
                        rowsAlongX ? V(along, 0, o) : V(o, 0, along),
                        Quaternion.Euler(0, Hash(s, 43) * 360f, 0), scale, s);
                    // Each plant takes the bed material and a footprint one step long across the
                    // row, 0.42 m wide and 0.32 m high, swapped to match the row direction.
                    pl.Mat = bed;
                    pl.Extent = rowsAlongX ? V(step, 0.32f, 0.42f) : V(0.42f, 0.32f, step);
                    k++;
                }
        }

        /// <summary>Flagstones over the yard rectangles: a jittered grid of sites, each
        /// grown into its Voronoi cell, cut to the area it overlaps most, clipped back from
        /// any structure and from the ring, and dropped if too little of it is left.</summary>
        private void Flagstones(Batch b, List<SiegeRect> areas, List<SiegeRect> keepOut,
            Vector2 ringCentre, float ringIn, float ringOut, float y, float size, int seed)
        {
            // An empty area list lays no stones.
            if (areas.Count == 0) { return; }
            // The bounding box of all areas limits the site grid.
            float minX = float.MaxValue, maxX = float.MinValue,
                  minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (var r in areas)
            {
                minX = Mathf.Min(minX, r.MinX); maxX = Mathf.Max(maxX, r.MaxX);
                minZ = Mathf.Min(minZ, r.MinZ); maxZ = Mathf.Max(maxZ, r.MaxZ);
            }
            // The index range is padded by one cell each side so sites jittered in from beyond the
            // box are still visited.
            int i0 = Mathf.FloorToInt(minX / size) - 1, i1 = Mathf.CeilToInt(maxX / size) + 1;
            int j0 = Mathf.FloorToInt(minZ / size) - 1, j1 = Mathf.CeilToInt(maxZ / size) + 1;
            for (int i = i0; i <= i1; i++)
                for (int j = j0; j <= j1; j++)
                {
                    // c is this cell's jittered site, up to 0.35 size off the cell centre.
                    var c = FlagSite(i, j, size, seed);
                    // Only sites within 0.75 size of some area grow a stone.
                    if (!InAny(areas, c, size * 0.75f)) { continue; }
                    // c0 and rad, the site's offset and distance from the ring centre, decide the
                    // ring clip below.
                    var c0 = c - ringCentre;
                    float rad = c0.magnitude;
                    // The starting square, 4 size across and centred on the site, is large enough
                    // to hold its cell.
                    List<Vector2> bounds = new List<Vector2>
                    {
                        c + new Vector2(-2 * size, -2 * size), c + new Vector2(-2 * size, 2 * size),
                        c + new Vector2(2 * size, 2 * size), c + new Vector2(2 * size, -2 * size)
                    };
                    // Clipping by the perpendicular bisector toward each of the 24 neighbouring
                    // sites in the 5×5 block leaves the points nearer c than any neighbour, its
                    // Voronoi cell.
                    for (int a = -2; a <= 2; a++)
                        for (int e = -2; e <= 2; e++)
                        {
                            // Once the cell has fewer than 3 corners it is empty and further clips
                            // are skipped.
                            if (a == 0 && e == 0 || bounds.Count < 3) { continue; }
                            var o = FlagSite(i + a, j + e, size, seed);
                            bounds = ClipHalf(bounds, (c + o) * 0.5f, (o - c).normalized);
                        }
                    if (bounds.Count < 3) { continue; }
                    // cut the slab to the area it overlaps most
                    List<Vector2> cut = null;
                    float cutBest = 0;
                    foreach (var r in areas)
                    {
                        var cs = ClipRect(bounds, r);
                        float a = PolyArea(cs);
                        if (a > cutBest) { cut = cs; cutBest = a; }
                    }
                    if (cut == null) { continue; }
                    bounds = cut;
                    // clip the slab back to the nearest face of any structure it overlaps
                    foreach (var ko in keepOut)
                    {
                        if (!Overlaps(bounds, ko)) { continue; }
                        // Each of sl, sr, sb and sf is positive when the site lies beyond that
                        // face of the structure; the largest names the face the site is furthest
                        // outside, or for a site inside, the face it is nearest.
                        float sl = ko.MinX - c.x, sr = c.x - ko.MaxX,
                              sb = ko.MinZ - c.y, sf = c.y - ko.MaxZ;
                        float push = Mathf.Max(Mathf.Max(sl, sr), Mathf.Max(sb, sf));
                        // ClipHalf keeps the side its normal points away from, so a right normal
                        // at MinX keeps the part left of the structure, and likewise for the other
                        // faces.
                        if (push == sl) { bounds = ClipHalf(bounds, new Vector2(ko.MinX, 0), Vector2.right); }
                        else if (push == sr) { bounds = ClipHalf(bounds, new Vector2(ko.MaxX, 0), Vector2.left); }
                        else if (push == sb) { bounds = ClipHalf(bounds, new Vector2(0, ko.MinZ), Vector2.up); }
                        else { bounds = ClipHalf(bounds, new Vector2(0, ko.MaxZ), Vector2.down); }
                    }
                    // The ring clip needs ringOut above zero; sites within 0.3 m of the centre are
                    // skipped so d is never a near-zero division.
                    if (ringOut > 0 && rad > 0.3f)
                    {
                        var d = c0 / rad;
                        // Sites outside the mid radius are cut along the tangent line at ringOut,
                        // keeping the outer side; the rest are cut at ringIn, keeping the inner
                        // side.
                        bounds = rad >= (ringIn + ringOut) * 0.5f
                            ? ClipHalf(bounds, ringCentre + d * ringOut, -d)
                            : ClipHalf(bounds, ringCentre + d * ringIn, d);
                    }
                    // Slivers under 5% of a cell's area are dropped.
                    if (bounds.Count < 3 || PolyArea(bounds) < size * size * 0.05f) { continue; }

                    // The tone index wraps modulo the palette length; slab height is 0.05 m plus
                    // up to 0.02 m from a second hash.
                    float r2 = SiegeTextures.Hash(i, j, seed + 2);
                    Slab(b, bounds, y, 0.05f + 0.02f * SiegeTextures.Hash(i, j, seed + 3),
                        Pal(FlagstoneTones[(int)(r2 * FlagstoneTones.Length) %
                            FlagstoneTones.Length]), StoneGap, StoneBevel);
                }
        }

        private static Vector2 FlagSite(int i, int j, float size, int seed)
        {
            // Each cell centre (i + 0.5) size is jittered by ±0.35 size; every cell recomputes its
            // neighbours' sites through this, so the bisectors two cells use agree.
            return new Vector2((i + 0.5f + (SiegeTextures.Hash(i, j, seed) - 0.5f) * 0.7f) * size,
                (j + 0.5f + (SiegeTextures.Hash(i, j, seed + 1) - 0.5f) * 0.7f) * size);
        }

        /// <summary>A sett path between two ground points, laid in
        /// <paramref name="rows"/> rows across <paramref name="width"/>, each row of
        /// stones 0.7-1.2 m long.</summary>
        private void SettBand(Batch b, Vector2 from, Vector2 to, float width, int rows,
            float y, int seed)
        {
            // d becomes the unit direction of the path and nrm its left-hand perpendicular.
            Vector2 d = to - from;
            float len = d.magnitude;
            // Paths under 10 cm are skipped, which also keeps d from being divided by near zero.
            if (len < 0.1f) { return; }
            d /= len;
            Vector2 nrm = new Vector2(-d.y, d.x);
            // h is the width of one row; row r spans rn to rx across the path, measured from its
            // centre line.
            float h = width / rows;
            for (int r = 0; r < rows; r++)
            {
                float rn = -width * 0.5f + r * h, rx = rn + h;
                float x = 0;
                int sg = 0;
                // Stones are laid until within 5 cm of the end.
                while (x < len - 0.05f)
                {
                    // 0.7..1.2 m per stone
                    float seg = 0.7f + 0.5f * SiegeTextures.Hash(sg, r, seed);
                    // odd rows start with a half stone so the joints do not line up
                    if (sg == 0 && r % 2 == 1) { seg *= 0.5f; }
                    // If the stone would leave less than 0.35 m, it stretches to the end: with len
                    // 2.0, x 1.2 and seg 0.6 the 0.2 m left is absorbed and seg becomes 0.8.
                    if (len - x - seg < 0.35f) { seg = len - x; }
                    // Tones cycle by sg + r, so neighbouring rows start on different tones.
                    Slab(b, new List<Vector2> {
                            from + d * x + nrm * rn, from + d * (x + seg) + nrm * rn,
                            from + d * (x + seg) + nrm * rx, from + d * x + nrm * rx
                        }, y, StoneBevel + 0.02f * SiegeTextures.Hash(sg, r, seed + 1),
                        Pal(SettTones[(sg + r) % SettTones.Length]), StoneGap, StoneBevel);
                    x += seg; sg++;
                }
            }
        }

        /// <summary>A ring of sett stones between two radii around a centre.</summary>
        private void SettRing(Batch b, Vector2 centre, float rIn, float rOut, int count,
            float y, int seed)
        {
            // Angles run from the +Z ground axis (sin on x, cos on z); each stone is a
            // straight-edged quad, so count sets how round the ring looks.
            Vector2 P(float a, float r) => centre + new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * r;
            for (int i = 0; i < count; i++)
            {
                float a0 = i * Mathf.PI * 2f / count;
                float a1 = (i + 1) * Mathf.PI * 2f / count;
                Slab(b, new List<Vector2> { P(a0, rIn), P(a0, rOut), P(a1, rOut), P(a1, rIn) },
                    y, StoneBevel + 0.02f * SiegeTextures.Hash(i, 0, seed),
                    Pal(SettTones[i % SettTones.Length]), StoneGap, StoneBevel);
            }
        }

        /// <summary>A bevelled stone slab on <paramref name="cell"/>: the footprint is
        /// inset by half the joint gap, the top by the bevel as well.</summary>
        private static void Slab(Batch b, List<Vector2> cell, float y, float height, Vector2 uv,
            float gap = 0.07f, float bevel = 0.06f)
        {
            // The footprint is inset by half the joint gap; when Inset returns null it is shrunk
            // to 90% about its corner average instead.
            List<Vector2> foot = Inset(cell, gap * 0.5f) ?? Shrink(cell, 0.9f);
            if (foot.Count < 3) { return; }
            // The top needs exactly the footprint's corner count because each side pairs lo[i]
            // with hi[i]; Tidy inside Inset may drop corners, so a changed count falls back to a
            // 60% shrink.
            List<Vector2> top = Inset(foot, bevel);
            if (top == null || top.Count != foot.Count) { top = Shrink(foot, 0.6f); }
            int n = foot.Count;
            // The corner average mid gives each side its outward direction.
            Vector2 mid = Vector2.zero;
            foreach (var p in foot) { mid += p; }
            mid /= n;
            var lo = new Vector3[n];
            var hi = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                lo[i] = new Vector3(foot[i].x, y, foot[i].y);
                hi[i] = new Vector3(top[i].x, y + height, top[i].y);
            }
            // The top is fanned from hi[0], which covers the face correctly only for convex
            // footprints such as clipped cells and quads.
            for (int i = 1; i + 1 < n; i++)
            {
                Facing(b, uv, hi[0], hi[i], hi[i + 1], Vector3.up);
            }
            // Each edge gets two side triangles, pointed from mid toward the edge midpoint; no
            // bottom face is made.
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                Vector2 edgeOut = (foot[i] + foot[j]) * 0.5f - mid;
                var side = new Vector3(edgeOut.x, 0, edgeOut.y);
                Facing(b, uv, lo[i], lo[j], hi[j], side);
                Facing(b, uv, lo[i], hi[j], hi[i], side);
            }
        }

        /// <summary>A triangle wound so that its face points along <paramref name="towards"/>.</summary>
        private static void Facing(Batch b, Vector2 uv, Vector3 v0, Vector3 v1, Vector3 v2,
            Vector3 towards)
        {
            // When the cross product of the two edges points against towards, v1 and v2 are
            // swapped to flip the winding.
            if (Vector3.Dot(Vector3.Cross(v1 - v0, v2 - v0), towards) < 0)
            {
                PTri(b, uv, v0, v2, v1);
                return;
            }
            PTri(b, uv, v0, v1, v2);
        }

        private static bool InAny(List<SiegeRect> rects, Vector2 p, float margin)
        {
            foreach (var r in rects)
            {
                // A point counts as inside when it lies in any rectangle grown by margin.
                if (r.Expanded(margin).Contains(p.x, p.y)) { return true; }
            }
            return false;
        }

        private static bool Overlaps(List<Vector2> poly, SiegeRect r)
        {
            float minX = float.MaxValue, maxX = float.MinValue,
                  minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (var p in poly)
            {
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minZ = Mathf.Min(minZ, p.y); maxZ = Mathf.Max(maxZ, p.y);
            }
            // Only the polygon's bounding box is compared with the rectangle; touching edges do
            // not count as overlap.
            return minX < r.MaxX && maxX > r.MinX && minZ < r.MaxZ && maxZ > r.MinZ;
        }

        /// <summary>Keeps the part of <paramref name="poly"/> on the side of the line
        /// through <paramref name="point"/> that <paramref name="normal"/> points away from.</summary>
        private static List<Vector2> ClipHalf(List<Vector2> poly, Vector2 point, Vector2 normal)
        {
            // One pass of polygon clipping against a line: corners with d ≤ 0 are kept, and each
            // edge crossing the line adds its crossing point. The result can have fewer than 3
            // corners when the polygon lies wholly outside.
            var result = new List<Vector2>(poly.Count + 1);
            for (int i = 0; i < poly.Count; i++)
            {
                Vector2 p0 = poly[i];
                Vector2 p1 = poly[(i + 1) % poly.Count];
                float d0 = Vector2.Dot(p0 - point, normal);
                float d1 = Vector2.Dot(p1 - point, normal);
                if (d0 <= 0) { result.Add(p0); }
                if (d0 < 0 && d1 > 0 || d0 > 0 && d1 < 0)
                {
                    // The crossing sits at fraction d0 / (d0 − d1) along the edge: d0 = −1 and d1
                    // = 3 put it a quarter of the way from p0.
                    result.Add(p0 + (p1 - p0) * (d0 / (d0 - d1)));
                }
            }
            return result;
        }

        private static List<Vector2> ClipRect(List<Vector2> poly, SiegeRect r)
        {
            // Each outward-pointing normal keeps the rectangle's side of that face, so the four
            // clips leave the part inside it.
            poly = ClipHalf(poly, new Vector2(r.MinX, 0), Vector2.left);
            poly = ClipHalf(poly, new Vector2(r.MaxX, 0), Vector2.right);
            poly = ClipHalf(poly, new Vector2(0, r.MinZ), Vector2.down);
            return ClipHalf(poly, new Vector2(0, r.MaxZ), Vector2.up);
        }

        private static float SignedArea(List<Vector2> poly)
        {
            float sum = 0;
            for (int i = 0; i < poly.Count; i++)
            {
                Vector2 p0 = poly[i];
                Vector2 p1 = poly[(i + 1) % poly.Count];
                // Shoelace terms; the sum is positive for corners that run counter-clockwise in x
                // and z.
                sum += p0.x * p1.y - p1.x * p0.y;
            }
            return sum * 0.5f;
        }

        private static float PolyArea(List<Vector2> poly)
        {
            // Fewer than 3 corners have no area.
            if (poly.Count >= 3) { return Mathf.Abs(SignedArea(poly)); }
            return 0;
        }

        /// <summary>Merges corners closer than 12 cm and drops corners on a straight run.</summary>
        private static List<Vector2> Tidy(List<Vector2> poly)
        {
            // Works on a copy so the caller's list is left unchanged, and neither pass takes the
            // polygon below 3 corners.
            var pts = new List<Vector2>(poly);
            bool merged = true;
            while (merged && pts.Count > 3)
            {
                merged = false;
                for (int i = 0; i < pts.Count && pts.Count > 3; i++)
                {
                    int j = (i + 1) % pts.Count;
                    // 0.0144 is 0.12 squared, so neighbours within 12 cm are merged into their
                    // midpoint, and the scan restarts after each merge.
                    if ((pts[j] - pts[i]).sqrMagnitude > 0.0144f) { continue; }
                    pts[i] = (pts[i] + pts[j]) * 0.5f;
                    pts.RemoveAt(j);
                    merged = true;
                    break;
                }
            }
            int k = 0;
            while (k < pts.Count && pts.Count > 3)
            {
                Vector2 prev = pts[(k + pts.Count - 1) % pts.Count];
                Vector2 next = pts[(k + 1) % pts.Count];
                Vector2 dIn = (pts[k] - prev).normalized;
                Vector2 dOut = (next - pts[k]).normalized;
                // A corner is dropped when its incoming and outgoing directions are nearly
                // parallel and point the same way; a corner that doubles back is kept. k is not
                // advanced after a removal because the next corner has shifted into place.
                if (Mathf.Abs(dIn.x * dOut.y - dIn.y * dOut.x) < 0.02f && Vector2.Dot(dIn, dOut) > 0)
                {
                    pts.RemoveAt(k);
                }
                else
                {
                    k++;
                }
            }
            return pts;
        }

        /// <summary>Moves every edge inwards by <paramref name="d"/>; null where the
        /// polygon is too sharp or too small for it.</summary>
        private static List<Vector2> Inset(List<Vector2> poly, float d)
        {
            poly = Tidy(poly);
            int n = poly.Count;
            if (n < 3) { return null; }
            // sign flips the left-hand edge normals so they point inward whichever way the polygon
            // winds.
            float sign = SignedArea(poly) >= 0 ? 1 : -1;
            var normals = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                Vector2 edge = (poly[(i + 1) % n] - poly[i]).normalized;
                normals[i] = new Vector2(-edge.y, edge.x) * sign;
            }
            var result = new List<Vector2>(n);
            for (int i = 0; i < n; i++)
            {
                Vector2 n0 = normals[(i + n - 1) % n];
                Vector2 n1 = normals[i];
                // k is 1 plus the cosine between the two edge normals; moving the corner by (n0 +
                // n1) d / k shifts both edges by exactly d, so a right angle gives k = 1 and an
                // offset of n0 + n1.
                float k = 1 + Vector2.Dot(n0, n1);
                // Normals more than about 139° apart, a very sharp corner, would push the corner
                // too far, so the inset fails.
                if (k < 0.25f) { return null; }
                result.Add(poly[i] + (n0 + n1) * (d / k));
            }
            for (int i = 0; i < n; i++)
            {
                // An edge whose direction has reversed has collapsed, so the inset fails.
                if (Vector2.Dot(result[(i + 1) % n] - result[i], poly[(i + 1) % n] - poly[i]) <= 0)
                {
                    return null;
                }
            }
            return result;
        }

        private static List<Vector2> Shrink(List<Vector2> poly, float k)
        {
            Vector2 mid = Vector2.zero;
            foreach (var p in poly) { mid += p; }
            mid /= poly.Count;
            var result = new List<Vector2>(poly.Count);
            // Each corner is pulled toward the corner average by factor k.
            foreach (var p in poly) { result.Add(mid + (p - mid) * k); }
            return result;
        }

        /// <summary>Board panelling along a wall from <paramref name="start"/> to
        /// <paramref name="end"/>, facing <paramref name="normal"/>: a dark backing, boards
        /// of mixed tone, a skirting, iron straps every 1.2 m and a capping rail.</summary>
        private void TabsWainscot(Batch b, Vector3 start, Vector3 end, Vector3 normal,
            float height, int seed)
        {
            Vector3 along = end - start;
            float len = along.magnitude;
            // Walls shorter than 0.2 m get no panelling.
            if (len < 0.2f) { return; }
            along = along / len;
            Vector3 up = Vector3.up;
            // At maps a distance along the wall, a height and a depth off the wall along normal to
            // a world point.
            Vector3 At(float u, float y, float d) => start + along * u + up * y + normal * d;
            Vector2 iron = Pal(FrameTone);
            Vector2 ironDark = Pal(FrameToneDark);
            // The dark backing sits 6 mm off the wall, centred midway between 0.14 m and height,
            // above the skirting.
            BevelBox(b, ironDark, At(len * 0.5f, (0.14f + height) * 0.5f, 0.006f), along, up, normal,
                V(len * 0.5f, (height - 0.14f) * 0.5f, 0.006f), 0.002f);
            // Boards are about 0.32 m wide, at least one, stretched to fit: a 2 m wall gives
            // round(6.25) = 6 boards of 0.333 m.
            int boards = Mathf.Max(1, Mathf.RoundToInt(len / 0.32f));
            float w = len / boards;
            for (int i = 0; i < boards; i++)
            {
                Vector2 tone = Pal(WallBoardTones[(int)(SiegeTextures.Hash(i, seed, 71) *
                    WallBoardTones.Length) % WallBoardTones.Length]);
                // Each board's depth is jittered by up to ±4 mm, and its half width is cut by 8 mm
                // to leave a joint.
                float jitter = (SiegeTextures.Hash(i, seed, 72) - 0.5f) * 0.008f;
                BevelBox(b, tone, At((i + 0.5f) * w, (0.14f + height) * 0.5f, 0.03f + jitter),
                    along, up, normal, V(w * 0.5f - 0.008f, (height - 0.14f) * 0.5f, 0.03f), 0.012f);
            }
            // The skirting covers the bottom 0.14 m and stands out further than the boards.
            BevelBox(b, ironDark, At(len * 0.5f, 0.07f, 0.04f), along, up, normal,
                V(len * 0.5f, 0.07f, 0.04f), 0.02f);
            // Straps start at 0.6 m, repeat every 1.2 m and stop 0.3 m short of the wall's end.
            for (float u = 0.6f; u < len - 0.3f; u += 1.2f)
            {
                BevelBox(b, iron, At(u, (0.14f + height) * 0.5f, 0.045f), along, up, normal,
                    V(0.045f, (height - 0.14f) * 0.5f, 0.045f), 0.015f);
            }
            // The capping rail sits on top of the panelling at height.
            BevelBox(b, iron, At(len * 0.5f, height + 0.05f, 0.055f), along, up, normal,
                V(len * 0.5f, 0.05f, 0.055f), 0.025f);
        }

        /// <summary>A round shield hung on a wall over two crossed spears. Unpainted it
        /// is bare boards with an iron cross; painted it takes two heraldic colours,
        /// halved or quartered.</summary>
        private void TabsWallShield(Batch b, Vector3 centre, Vector3 facing, bool painted)
        {
            Vector3 fwd = facing.normalized;
            // right is horizontal and up is perpendicular to both; a vertical facing would make
            // right zero.
            Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
            Vector3 up = Vector3.Cross(fwd, right);
            Vector3 Dir(float a) => right * Mathf.Cos(a) + up * Mathf.Sin(a);
            // The seed comes from the shield's position, so its pattern, colours and wood follow
            // where it hangs.
            int seed = Mathf.RoundToInt(centre.x * 13f + centre.y * 7f + centre.z * 31f);
            Vector2 shaft = Pal(C(0.62f, 0.42f, 0.27f));
            Vector2 steel = Pal(C(0.66f, 0.68f, 0.74f));
            Vector2 steelDark = Pal(C(0.40f, 0.41f, 0.47f));
            Vector3 behind = centre - fwd * 0.06f;

            // the crossed spears
            foreach (float side in new[] { -1f, 1f })
            {
                // Each spear runs from 1.2 m down and to one side to 1.2 m up on the other, 6 cm
                // behind the shield, so the pair cross in an X.
                Vector3 butt = behind + right * side * 1.2f + Vector3.down * 1.2f;
                Vector3 head = behind - right * side * 1.2f + Vector3.up * 1.2f;
                Vector3 dir = (head - butt).normalized;
                BevelLeg(b, shaft, butt, head, 0.065f, fwd, 0.015f);
                // Dark steel sleeves cap the butt and form the socket under the head.
                BevelLeg(b, steelDark, butt - dir * 0.06f, butt + dir * 0.04f, 0.085f, fwd, 0.015f);
                BevelLeg(b, steelDark, head - dir * 0.02f, head + dir * 0.1f, 0.08f, fwd, 0.015f);
                // The head is a four-faced diamond: root 8 cm past the socket end, widest at 22
                // cm, tip at 50 cm, edges ±8.5 cm across and faces ±2.5 cm thick. Each quarter
                // gets one triangle toward the root and one toward the tip, tilted back or forward
                // along the shaft.
                Vector3 across = Vector3.Cross(fwd, dir).normalized;
                Vector3 root = head + dir * 0.08f;
                Vector3 tip = head + dir * 0.5f;
                Vector3 waist = head + dir * 0.22f;
                Vector3 edgeA = waist + across * 0.085f;
                Vector3 edgeB = waist - across * 0.085f;
                Vector3 faceA = waist + fwd * 0.025f;
                Vector3 faceB = waist - fwd * 0.025f;
                foreach (Vector3 edge in new[] { edgeA, edgeB })
                {
                    foreach (Vector3 face in new[] { faceA, faceB })
                    {
                        Vector3 outward = edge - waist + (face - waist);
                        Facing(b, steel, root, edge, face, outward - dir * 0.2f);
                        Facing(b, steel, tip, edge, face, outward + dir * 0.2f);
                    }
                }
            }

            Vector2 rim = Pal(C(0.42f, 0.43f, 0.49f));
            Color[] heraldry =
            {
                C(0.8f, 0.22f, 0.2f), C(0.22f, 0.37f, 0.72f), C(0.93f, 0.74f, 0.26f),
                C(0.93f, 0.91f, 0.86f), C(0.29f, 0.56f, 0.31f), C(0.4f, 0.24f, 0.52f),
            };
            // Unpainted shields use pattern 0; painted ones pick 1 (halved) or 2 (quartered).
            int pattern = painted ? 1 + (int)(SiegeTextures.Hash(seed, 1, 81) * 2f) % 2 : 0;
            int first = (int)(SiegeTextures.Hash(seed, 2, 81) * heraldry.Length) % heraldry.Length;
            // second adds 1 to 5 steps to first, when the hash is below 1, so the two colours
            // differ.
            int second = (first + 1 + (int)(SiegeTextures.Hash(seed, 3, 81) * (heraldry.Length - 1)))
                % heraldry.Length;
            Vector2 wood = Pal(BoardTones[(int)(SiegeTextures.Hash(seed, 4, 81) * BoardTones.Length)
                % BoardTones.Length]);
            // The face is fanned from a hub 7.5 cm in front of the centre, giving a slight cone.
            Vector3 hub = centre + fwd * 0.075f;
            float radius = 0.54f;

            // the board face and its rolled rim
            for (int i = 0; i < 16; i++)
            {
                float a0 = i * Mathf.PI * 2f / 16f;
                float a1 = (i + 1) * Mathf.PI * 2f / 16f;
                float am = (a0 + a1) * 0.5f;
                Vector2 tone;
                // Halving splits on the sign of the cosine, the vertical centre line; quartering
                // pairs opposite quadrants by matching signs.
                if (pattern == 0) { tone = wood; }
                else if (pattern == 1) { tone = Pal(heraldry[Mathf.Cos(am) < 0 ? first : second]); }
                else { tone = Pal(heraldry[(Mathf.Cos(am) < 0) == (Mathf.Sin(am) < 0) ? first : second]); }
                Vector3 p0 = centre + Dir(a0) * radius + fwd * 0.045f;
                Vector3 p1 = centre + Dir(a1) * radius + fwd * 0.045f;
                Facing(b, tone, hub, p0, p1, fwd);
                // The rim profile runs from the face edge out to a raised roll 7.8 cm proud at 0.6
                // m, then back to the wall at 0.62 m, as three rings of quads.
                float[,] profile = { { radius, 0.045f }, { 0.6f, 0.078f }, { 0.62f, 0.045f }, { 0.62f, 0f } };
                for (int s = 0; s < 3; s++)
                {
                    float r0 = profile[s, 0], z0 = profile[s, 1];
                    float r1 = profile[s + 1, 0], z1 = profile[s + 1, 1];
                    Vector3 q00 = centre + Dir(a0) * r0 + fwd * z0;
                    Vector3 q10 = centre + Dir(a1) * r0 + fwd * z0;
                    Vector3 q01 = centre + Dir(a0) * r1 + fwd * z1;
                    Vector3 q11 = centre + Dir(a1) * r1 + fwd * z1;
                    // outward is perpendicular to the profile segment within the plane of the
                    // wedge.
                    Vector3 outward = Dir(am) * -(z1 - z0) + fwd * (r1 - r0);
                    Facing(b, rim, q00, q01, q11, outward);
                    Facing(b, rim, q00, q11, q10, outward);
                }
                // A disc over the whole 0.62 m closes the back of the shield toward the wall.
                Facing(b, rim, centre, centre + Dir(a0) * 0.62f, centre + Dir(a1) * 0.62f, -fwd);
            }
            if (pattern == 0)
            {
                // Bare shields get an iron cross of two bars reaching almost to the rim.
                BevelBox(b, steelDark, centre + fwd * 0.075f, right, up, fwd,
                    V(0.04f, radius * 0.98f, 0.015f), 0.008f);
                BevelBox(b, steelDark, centre + fwd * 0.075f, right, up, fwd,
                    V(radius * 0.98f, 0.04f, 0.015f), 0.008f);
            }

            // the boss
            Vector2 boss = Pal(painted ? C(0.9f, 0.72f, 0.3f) : C(0.66f, 0.68f, 0.74f));
            // The boss dome steps from 0.15 m radius up to a point 0.17 m in front of the centre.
            float[,] dome = { { 0.15f, 0.07f }, { 0.13f, 0.12f }, { 0.08f, 0.155f }, { 0f, 0.17f } };
            for (int i = 0; i < 12; i++)
            {
                float a0 = i * Mathf.PI * 2f / 12f;
                float a1 = (i + 1) * Mathf.PI * 2f / 12f;
                float am = (a0 + a1) * 0.5f;
                for (int s = 0; s < 3; s++)
                {
                    float r0 = dome[s, 0], z0 = dome[s, 1];
                    float r1 = dome[s + 1, 0], z1 = dome[s + 1, 1];
                    Vector3 q00 = centre + Dir(a0) * r0 + fwd * z0;
                    Vector3 q10 = centre + Dir(a1) * r0 + fwd * z0;
                    Vector3 q01 = centre + Dir(a0) * r1 + fwd * z1;
                    Vector3 q11 = centre + Dir(a1) * r1 + fwd * z1;
                    Vector3 outward = Dir(am) * (z1 - z0) + fwd * (r0 - r1);
                    // On the last ring r1 is 0, so q01 and q11 coincide and only the second
                    // triangle is emitted.
                    if (r1 > 0) { Facing(b, boss, q00, q01, q11, outward); }
                    Facing(b, boss, q00, q11, q10, outward);
                }
            }
        }
    }
}
