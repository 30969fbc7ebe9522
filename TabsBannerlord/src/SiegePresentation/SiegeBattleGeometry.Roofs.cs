/*
 * Builds procedural roof geometry for siege-scene buildings and sets up the intro props.
 * ChunkyRoof takes a RoofSpec and adds two sloped slabs to a Batch, then dresses them by cover
 * type (planks, logs, tiles or slate, or thatch), and adds a ridge, the gable ends and an optional
 * dormer and chimney. Dormer calls ChunkyRoof again for its small roof. All shapes are built from
 * Face, Timber, OBox and Log, and small variations come from H(seed, key) using separate key
 * ranges. BuildIntroProps creates Root once, builds the materials, then runs the prop builders in
 * order and disposes the instance if any step throws.
 */
using UnityEngine;

namespace TabsBannerlord.SiegePresentation;

public sealed partial class SiegeBattleGeometry : System.IDisposable
{
    void ChunkyRoof(Batch b, RoofSpec s, int seed)
    {
        // The roof's local frame puts the ridge on the z axis at height c, with the eaves at x =
        // ±a. za and zb push the slabs past ±Length/2 by EndsMin and EndsMax.
        float a = s.HalfSpan, c = s.Rise, za = -s.Length * 0.5f - s.EndsMin, zb = s.Length * 0.5f + s.EndsMax;
        // len is the slope length from ridge to wall line, and elen stretches it to cover the
        // eaves overhang: with a=3, c=4 and Eaves=0.6, len=5 and elen=5*3.6/3=6.
        float len = Mathf.Sqrt(a * a + c * c), elen = len * (a + s.Eaves) / a;
        Vector3 peak = V(0, c, 0), z = Vector3.forward;
        bool planks = s.Cover == RoofCover.Planks || s.Cover == RoofCover.PaintedPlanks;
        bool logs = s.Cover == RoofCover.Logs;
        bool hay = s.Cover == RoofCover.Thatch;
        bool paintedPlanks = s.Cover == RoofCover.PaintedPlanks;
        bool clay = s.Cover == RoofCover.Tiles || s.Cover == RoofCover.Slate;
        float thick = hay ? 0.42f : clay ? 0.2f : 0.12f;
        SiegeMat cov = hay ? SiegeMat.Thatch : s.Cover == RoofCover.Tiles ? SiegeMat.RoofTile :
            s.Cover == RoofCover.Slate ? SiegeMat.Slate : SiegeMat.Beam, stem = hay ? SiegeMat.Thatch : SiegeMat.Beam, ply = paintedPlanks ? SiegeMat.PaintedPlank : SiegeMat.Beam;
        bool tabsRoof = clay && _look != null;
        float dropMin = 0.2f + 0.05f * H(seed, 210);
        float snowLift = planks ? 0.26f : logs ? dropMin * 2 : hay ? 0 : 0.02f;
        foreach (float side in new[] { -1f, 1f })
        {
            // The offset keeps the hash keys for the two slopes apart, so their planks and logs
            // vary independently.
            int off = side < 0f ? 0 : 500;
            // uu runs down the slope from the ridge, and rr is the slope's outward normal. Their
            // dot product is side*a*side*c - c*a = 0, and both have unit length.
            Vector3 uu = V(side * a, -c, 0) / len, rr = V(side * c, a, 0) / len;
            // ba/bb are the ridge ends and ta/tb the eave ends. dn moves each point to the
            // underside of a slab that is thick units deep.
            Vector3 ba = peak + z * za, bb = peak + z * zb, ta = ba + uu * elen, tb = bb + uu * elen, dn = -rr * thick;
            if (tabsRoof) TabsRoofTiles(b, peak, z, uu, rr, za, zb, elen, s.Cover == RoofCover.Tiles, s.Small, seed + off);
            else Face(b, cov, rr, ba, bb, tb, ta);
            // The underside and the three edge faces (eave and both ends) close the slab, and they
            // always use stem regardless of the top surface.
            Face(b, stem, -rr, ba + dn, bb + dn, tb + dn, ta + dn);
            Face(b, stem, uu, ta, tb, tb + dn, ta + dn);
            Face(b, stem, -z, ba, ta, ta + dn, ba + dn);
            Face(b, stem, z, bb, tb, tb + dn, bb + dn);
            if (planks) {
                // Each end keeps a 0.38 guard plank, and the randomly weighted courses share out
                // what is left between them.
                float cleanH = zb - za - 0.76f;
                int courses = Mathf.Max(1, Mathf.RoundToInt(cleanH / 0.95f));
                float sum = 0;
                for (int h = 0; h < courses; h++) sum += ScaffoldHeight + 0.4f * H(seed, 200 + h + off);
                float z0 = za + 0.38f;
                for (int j = -1; j <= courses; j++) {
                    bool guard = j < 0 || j == courses;
                    // Each course gets cleanH*weight/sum, so the courses fill cleanH exactly. The
                    // weights come from the same H keys that were added into sum.
                    float len01 = guard ? 0.38f : cleanH * (ScaffoldHeight + 0.4f * H(seed, 200 + j + off)) / sum;
                    float center = j < 0 ? za + 0.19f : j == courses ? zb - 0.19f : z0 + len01 * 0.5f;
                    if (!guard) z0 += len01;
                    float height = guard ? 0.38f : len01 - 0.04f;
                    float wide = guard ? 0.28f : 0.15f + StoneBevel * H(seed, 220 + j + off);
                    // Odd courses are raised by StoneGap so neighbouring planks do not lie in one
                    // plane.
                    float kick = guard || j % 2 == 0 ? 0 : StoneGap;
                    float drift = guard ? 0.14f : 0.05f + 0.32f * H(seed, 240 + j + off);
                    float rise = guard ? 0 : (H(seed, 260 + j + off) - 0.5f) * .16f;
                    // The plank starts StoneBevel above the ridge and runs past the eave by drift.
                    // rise tilts its ends in opposite directions along z, and the rr offset sets
                    // it on top of the slab.
                    Vector3 from = peak + z * (center - rise) - uu * StoneBevel + rr * (wide * 0.5f + kick),
                            to = peak + z * (center + rise) + uu * (elen + drift) + rr * (wide * 0.5f + kick);
                    // height is the plank's extent along the ridge and wide is its thickness along
                    // rr. With caps=1 only the eave end is capped.
                    Timber(b, ply, from, to, height, wide, rr, 1, ply == SiegeMat.Beam ? SiegeMat.BeamEnd : ply);
                }
            }
            else if (logs) {
                // Logs are spaced a little more than 2*dropMin apart, and at least two are always
                // placed.
                int courses = Mathf.Max(2, Mathf.FloorToInt((zb - za) / (dropMin * 2 + 0.015f)));
                float delta = (zb - za) / courses;
                for (int k = 0; k < courses; k++) {
                    float z0 = za + (k + 0.5f) * delta, kick = StoneBevel + 0.3f * H(seed, 300 + k + off);
                    Log(b, SiegeMat.Beam, peak + z * z0 - uu * 0.05f + rr * dropMin, peak + z * z0 + uu * (elen + kick) + rr * dropMin, dropMin, 6, true, SiegeMat.BeamEnd);
                }
            }
            else if (clay) {
                // Tiled and slate roofs get one barge beam 0.15 in from each end.
                foreach (float z0 in new[] { za + 0.15f, zb - 0.15f })
                    Timber(b, SiegeMat.Beam, peak + z * z0 - uu * 0.05f + rr * 0.1f, peak + z * z0 + uu * (elen + StoneBevel) + rr * 0.1f, 0.3f, 0.20f, rr, 1, SiegeMat.BeamEnd);
            }
            else
            {
                // This branch covers every cover that is not planks, logs or tiles/slate. A roll
                // runs along the eave at half the slab depth.
                Log(b, SiegeMat.Thatch, ta + dn * 0.5f + uu * 0.02f, tb + dn * 0.5f + uu * 0.02f, thick * 0.6f, 6, true);
                if (!s.Small) foreach (float d in new[] { 0.38f, 0.70f }) Log(b, SiegeMat.Thatch, ba + uu * elen * d + rr * 0.05f - z * 0.05f, bb + uu * elen * d + rr * 0.05f + z * 0.05f, 0.2f, 6, true);
            }
            if (RoofSnow != null && !tabsRoof)
            {
                // Snow follows the two planes separately; an apex center would close half the roof in white.
                float lift = snowLift + 0.04f;
                // The snow sheet starts 0.1 down from the ridge, stops at 82% of elen, sits 0.15
                // in from each end, and floats lift above the cover.
                Vector3 snowZa = ba + z * 0.15f + uu * 0.1f + rr * lift, snowZb = bb - z * 0.15f + uu * 0.1f + rr * lift;
                Vector3 snowMid = ba + z * 0.15f + uu * (elen * 0.82f) + rr * lift, snowMb = bb - z * 0.15f + uu * (elen * 0.82f) + rr * lift;
                Face(b, RoofSnow.Value, rr, snowZa, snowZb, snowMb, snowMid);
                // The lip, 0.12 deep, faces down the slope and closes off the lower edge of the
                // sheet.
                Face(b, RoofSnow.Value, uu, snowMid, snowMb, snowMb - rr * 0.12f, snowMid - rr * 0.12f);
            }
        }
        if (planks || logs)
        {
            // The ridge log sits higher when the planks or logs on top are higher, and it only
            // overhangs at an end that has a gable.
            float rolH = s.Small ? 0.15f : 0.3f + 0.1f * H(seed, 280), ridgeY = c + snowLift * 0.6f + rolH * 0.4f;
            Log(b, SiegeMat.Beam, V(0, ridgeY, za - (s.GableMin ? 0.4f : 0)), V(0, ridgeY, zb + (s.GableMax ? 0.4f : 0)), rolH, 8, true, SiegeMat.BeamEnd);
        }
        else if (hay) Log(b, SiegeMat.Thatch, V(0, c + 0.02f, za - (s.GableMin ? 0.1f : 0)), V(0, c + 0.02f, zb + 0.1f), s.Small ? 0.20f : 0.36f, 7, true);
        else if (tabsRoof) TabsRidgeRoll(b, c, za, zb, s.Cover == RoofCover.Tiles, s.Small, seed);
        else Log(b, cov, V(0, c + StoneBevel, za - 0.04f), V(0, c + StoneBevel, zb + 0.04f), s.Cover == RoofCover.Tiles ? 0.19f : 0.17f, 6, true);
        // NaN marks a missing gable, so the loop handles both gables in one body. Gables stand at
        // ±Length/2, not at za and zb.
        foreach (float ex in new[] { s.GableMin ? -s.Length * 0.5f : float.NaN, s.GableMax ? s.Length * 0.5f : float.NaN })
        {
            if (float.IsNaN(ex)) continue;
            Vector3 outward = ex < 0 ? Vector3.back : Vector3.forward;
            Face(b, s.Gable, outward, V(-a, 0, ex), V(a, 0, ex), V(0, c, ex));
            // right is the viewer's right when facing the gable from outside. It is used to orient
            // the door and the window.
            Vector3 right = ex < 0 ? Vector3.right : Vector3.left;
            float depth = ex + outward.z * 0.08f;
            bool door = ex < 0 && s.DoorInMinGable;
            // ventSlope is the gable triangle's half-width at height vent+r+0.30. For a=3 and c=4,
            // vent=1.84 and r=0.36, which gives 3*(1-2.5/4)=1.125.
            float vent = door ? BridgeGapHalf : c * 0.46f, r = Mathf.Min(0.36f, a * 0.14f + 0.12f), ventSlope = a * (1 - (vent + r + 0.30f) / c);
            // The window is only placed if its top plus 0.45 is below the apex and the triangle is
            // wider than r+0.2 there. With a=3, c=4: 2.65<4 and 1.125>0.56, so the window is
            // placed.
            bool vented = vent + r + 0.45f < c && ventSlope > r + 0.2f;
            if (door) Door(b, V(0, 0, ex), right, Vector3.up, outward, 1f, 1.95f, false);
            if (vented) RoundWindow(b, V(0, vent, ex), right, Vector3.up, outward, r, s.WindowRing, seed + (ex < 0 ? 0 : 13));
            if (s.GableTimbers) {
                // A collar beam at 0.3c is left out when a door is present. depth sets timbers
                // 0.08 in front of the gable face.
                if (!door) Timber(b, SiegeMat.Beam, V(-a * 0.7f, c * 0.3f, depth), V(a * 0.7f, c * 0.3f, depth), 0.22f, 0.16f, outward);
                // The king post starts above the window, above the door, or at the collar, and is
                // skipped if less than 0.4 of height remains.
                float windowBand = vented ? vent + r + 0.25f : door ? 2.35f : c * 0.3f;
                if (windowBand < c - 0.4f)
                    Timber(b, SiegeMat.Beam, V(0, windowBand, depth), V(0, c, depth), 0.24f, 0.16f, outward);
            }
        }
        if (s.Dormer) Dormer(b, s, seed);
        if (s.Chimney) Chimney(b, s, seed);
    }
    void Dormer(Batch b, RoofSpec s, int seed)
    {
        // The dormer sits only on the +x slope. Its front wall is at half the half-span, where the
        // roof surface is at height c/2.
        float a = s.HalfSpan, c = s.Rise, width = Mathf.Min(1.8f, s.Length * 0.3f), outArm = a * 0.5f, ax = s.DormerAt;
        float slope = c * (1 - outArm / a), baseY = slope - 0.5f, peakY = slope + 1.05f;
        float z0 = ax - width * 0.5f, z1 = ax + width * 0.5f;
        Face(b, s.Gable, Vector3.right, V(outArm, baseY, z0), V(outArm, baseY, z1), V(outArm, peakY, z1), V(outArm, peakY, z0));
        Face(b, s.Gable, Vector3.back, V(0, baseY, z0), V(outArm, baseY, z0), V(outArm, peakY, z0), V(0, peakY, z0));
        Face(b, s.Gable, Vector3.forward, V(0, baseY, z1), V(outArm, baseY, z1), V(outArm, peakY, z1), V(0, peakY, z1));
        foreach (float end in new[] { z0, z1 })
            Timber(b, SiegeMat.Beam, V(outArm + 0.02f, baseY, end + (end < ax ? -0.02f : 0.02f)), V(outArm + 0.02f, peakY, end + (end < ax ? -0.02f : 0.02f)), 0.2f, 0.2f, Vector3.right);
        RoundWindow(b, V(outArm, slope + 0.58f, ax), Vector3.forward, Vector3.up, Vector3.right, 0.26f, s.WindowRing, seed + 5);
        // The dormer's own roof is a small gabled spec that is closed at GableMax. Logs are
        // swapped for planks there.
        var cheek = new RoofSpec { Cover = s.Cover == RoofCover.Logs ? RoofCover.Planks : s.Cover, HalfSpan = width * 0.5f,
            Length = outArm, Rise = 0.55f, Eaves = 0.22f, EndsMax = 0.3f, Gable = s.Gable, WindowRing = s.WindowRing, GableMax = true, Small = true };
        // The dormer roof is built into its own batch so it can be emitted with a 90° yaw. That
        // turns its z-axis ridge toward the dormer front.
        var ridgad = new Batch();
        ChunkyRoof(ridgad, cheek, seed + 29);
        EmitRotated(b, ridgad, V(outArm * 0.5f, peakY, ax), Quaternion.Euler(0, 90, 0));
    }
    static void Chimney(Batch b, RoofSpec s, int seed)
    {
        // The chimney stands on the -x slope, a quarter of the length from the middle, and the
        // hash picks which end.
        float x = -s.HalfSpan * 0.45f, z = (H(seed, 230) < 0.5f ? -1 : 1) * s.Length * 0.25f;
        float top = s.Rise + 0.6f + 0.3f * H(seed, 231);
        int course = 0;
        // Courses are stacked from below the wall top. The 0.05 margin avoids emitting a sliver
        // course at the top.
        for (float y = -0.8f; y < top - 0.05f;)
        {
            // Each course is at most ArchRing tall and turned by up to ±0.07 rad about the
            // vertical axis.
            float run = Mathf.Min(ArchRing, top - y), lean = (H(seed, 240 + course) - 0.5f) * 0.14f;
            Vector3 slant = V(Mathf.Cos(lean), 0, Mathf.Sin(lean)), across = V(-Mathf.Sin(lean), 0, Mathf.Cos(lean));
            float pips = ScaffoldHeight + 0.12f * H(seed, 250 + course);
            Vector3 from = V(x + (H(seed, 260 + course) - 0.5f) * 0.08f, y + run * 0.5f, z + (H(seed, 270 + course) - 0.5f) * 0.08f);
            // Course bottoms are left out, because each one rests on the course below it.
            OBox(b, SiegeMat.Fieldstone, from, slant, Vector3.up, across, V(pips, run - 0.03f, pips), false);
            y += run; course++;
        }
        OBox(b, SiegeMat.Fieldstone, V(x, top + StoneGap, z), Vector3.right, Vector3.up, Vector3.forward, V(1.04f, 0.14f, 1.04f));
        // A dark 0.56-square quad above the cap slab suggests the flue opening.
        Face(b, SiegeMat.Shadow, Vector3.up, V(x - .28f, top + .145f, z - .28f), V(x + .28f, top + .145f, z - .28f), V(x + .28f, top + .145f, z + .28f), V(x - .28f, top + .145f, z + .28f));
    }
    /// <summary>
    /// Draws a beam from `from` to `to` with an octagonal section: a width×depth rectangle whose
    /// corners are cut by 20% of the smaller side.
    /// </summary>
    static void Timber(Batch b, SiegeMat m, Vector3 from, Vector3 to, float width, float depth, Vector3 facing, int caps = 0,
        SiegeMat? endMat = null)
    {
        Vector3 axis = to - from;
        float len = axis.magnitude;
        if (len < 0.001f) return;
        Vector3 axisU = axis / len;
        // facing is projected onto the plane perpendicular to the axis to give the depth
        // direction. If facing is parallel to the axis, an arbitrary perpendicular is used
        // instead.
        Vector3 through = facing - axisU * Vector3.Dot(facing, axisU);
        if (through.sqrMagnitude < 1e-6f)
            through = Vector3.Cross(axisU, Mathf.Abs(axisU.y) > .9f ? Vector3.forward : Vector3.up);
        through.Normalize();
        Vector3 across = Vector3.Cross(through, axisU).normalized;
        float hw = width * 0.5f, hd = depth * 0.5f, bevel = Mathf.Min(width, depth) * 0.2f;
        Vector3[] v =
        {
            across * (hw - bevel) + through * hd, across * hw + through * (hd - bevel),
            across * hw - through * (hd - bevel), across * (hw - bevel) - through * hd,
            -across * (hw - bevel) - through * hd, -across * hw - through * (hd - bevel),
            -across * hw + through * (hd - bevel), -across * (hw - bevel) + through * hd,
        };
        for (int i = 0; i < 8; i++)
        {
            Vector3 a = v[i], c = v[(i + 1) % 8];
            // Each side normal is the sum of its two corner offsets, which points outward through
            // the middle of that edge.
            Face(b, m, a + c, from + a, from + c, to + c, to + a);
        }
        if (caps == 0) return;
        SiegeMat end = endMat ?? m;
        // Each cap is a fan of six triangles from v[0]. caps=1 caps only the `to` end, and caps>1
        // caps both ends.
        for (int i = 1; i < 7; i++)
        {
            Face(b, end, axisU, to + v[0], to + v[i], to + v[i + 1]);
            if (caps > 1) Face(b, end, -axisU, from + v[0], from + v[i], from + v[i + 1]);
        }
    }
    /// <summary>
    /// Draws a box centred on c along axes ax, ay and az, with size giving full extents along each
    /// axis. The -ay face is optional for boxes that rest on something.
    /// </summary>
    static void OBox(Batch b, SiegeMat m, Vector3 c, Vector3 ax, Vector3 ay, Vector3 az, Vector3 size, bool bottom = true)
    {
        Vector3 dx = ax * size.x * .5f, dy = ay * size.y * .5f, dz = az * size.z * .5f;
        Face(b, m, az, c - dx - dy + dz, c + dx - dy + dz, c + dx + dy + dz, c - dx + dy + dz);
        Face(b, m, -az, c - dx - dy - dz, c + dx - dy - dz, c + dx + dy - dz, c - dx + dy - dz);
        Face(b, m, ax, c + dx - dy - dz, c + dx - dy + dz, c + dx + dy + dz, c + dx + dy - dz);
        Face(b, m, -ax, c - dx - dy - dz, c - dx - dy + dz, c - dx + dy + dz, c - dx + dy - dz);
        Face(b, m, ay, c - dx + dy - dz, c + dx + dy - dz, c + dx + dy + dz, c - dx + dy + dz);
        if (bottom) Face(b, m, -ay, c - dx - dy - dz, c + dx - dy - dz, c + dx - dy + dz, c - dx - dy + dz);
    }
    public Material MaterialFor(SiegeMat m) => _materials[(int)m];
    /// <summary>
    /// Makes a tinted copy with the texture's shared texture and smoothness, using the shader
    /// passed in or else the source material's. The copy is recorded in _ownedIntroMaterials.
    /// </summary>
    public Material TintedMaterial(SiegeMat texture, Color tint, string name, Color? glow = null, Shader shader = null)
    {
        Material source = _materials[(int)texture];
        var material = NewMaterial(shader ?? source.shader, SharedTextures[(int)texture],
            "Intro " + name, SiegeTextures.Smoothness(texture), 0f, tint);
        if (glow.HasValue) Glow(material, SharedTextures[(int)texture], glow.Value);
        _ownedIntroMaterials.Add(material);
        return material;
    }
    public IntroProps BuildIntroProps(Transform parent, Shader shader, SiegeBuildOptions options)
    {
        // The build runs only once per instance, because Root is set here and never cleared.
        if (Root != null) throw new System.InvalidOperationException("Geometry is already built.");
        _options = options ?? new SiegeBuildOptions();
        Root = new GameObject("Bannerlord intro props");
        Root.transform.SetParent(parent, false);
        // The props take on the parent's layer, or layer 0 when there is no parent.
        Root.layer = parent == null ? 0 : parent.gameObject.layer;
        var props = new IntroProps { Root = Root };
        try
        {
            // Materials are built before any prop builder runs.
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
            // On any failure the instance is disposed and the original exception rethrown with its
            // stack trace.
            Dispose();
            throw;
        }
    }
    Transform Piece(string name, System.Action<Batch> build, bool cloth = false, bool shadows = true)
    {
        // Requires Root to exist, which means BuildIntroProps must already have run.
        var b = new Batch(); build(b); return Emit(name, b, Root.transform, shadows, cloth).transform;
    }
}
