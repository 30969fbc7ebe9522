/*
 * Builds the field-battle scenery: stones along the river banks, the bridge crossing, the village,
 * the outlaw camp and the ruined walls. Every varying size, offset or choice comes from FR called
 * with its own fixed index, such as 7000 + n or 900 + i, so repeated builds give the same layout.
 * Geometry collects in Batch objects and is then emitted under Root or turned into colliders.
 * Placement tests read the shared lists _fieldBlocks, _fieldPads, _fieldHouses and _fieldRoad.
 * BuildFieldCamp adds to _fieldBlocks and CropField adds to _fieldCrops, so later FieldSpotFree
 * and InCrops calls see those additions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation;

public sealed partial class SiegeBattleGeometry : IDisposable
{
    /// <summary>
    /// Visits slots 7 m apart over the painted area, and n numbers the slots. Each slot can skip or
    /// place one boulder and sometimes a smaller companion stone. The loop value z becomes the
    /// position x along the river, then RiverZ(x) plus an offset across the river gives the
    /// boulder's z.
    /// </summary>
    void RiverStones()
    {
        var b = new Batch();
        var rock = Pal(_colors.Rock);
        var dark = Pal(_colors.RockDark);
        var light = Pal(_colors.RockLight);
        float bank = _riverHalf + 3.2f;
        int n = 0;
        for (float z = -PaintMetres; z < PaintMetres; z += 7f, n++)
        {
            // A slot stays empty when FR(7000 + n) is above 0.42. Stones are also kept out of a 9
            // m band around the bridge and an 11 m band around the ford.
            if (FR(7000 + n) > 0.42f)
                continue;
            float x = z + FR(7100 + n) * 6f;
            float side = FR(7200 + n) < 0.5f ? -1 : 1;
            if (_field.Bridge && Mathf.Abs(x - _bridgeX) < 9f) continue;
            if (_field.Ford && Mathf.Abs(x - _fordX) < 11f) continue;
            bool inRiver = FR(7300 + n) < 0.18f;
            // River stones spread across the channel by (FR - 0.5) * _riverHalf. Bank stones sit
            // near bank on one side, for example 0.8 m inside it when FR = 0.1, or 0.64 m beyond
            // it when FR = 1.
            float across = inRiver
                ? (FR(7400 + n) - 0.5f) * _riverHalf
                : side * (bank + (FR(7400 + n) - 0.6f) * 1.6f);
            float size = inRiver
                ? 0.5f + FR(7500 + n) * 0.5f
                : 0.7f + FR(7500 + n) * 1.1f;
            float zz = RiverZ(x) + across;
            // A stone rests on whichever is higher, the field or a level below the water surface.
            // That level is ScaffoldHeight below for stones in the river and 0.5 m below for bank
            // stones.
            float ground = Mathf.Max(FieldHeight(x, zz),
                RiverWater(x) - (inRiver ? ScaffoldHeight : 0.5f));
            // The light tint takes precedence over dark. For example n = 12 gets light, n = 9 gets
            // dark and n = 5 gets plain rock.
            var tint = n % 4 == 0 ? light : n % 3 == 0 ? dark : rock;
            Boulder(b, tint, V(x, ground + size * 0.12f, zz),
                V(size * 1.2f, size * 0.75f, size), 7600 + n);
            // The companion stone is scaled by 0.35 to 0.65 of the main stone and offset around
            // it. It takes a tint that contrasts with the main stone, so the pair never share the
            // light shade.
            if (FR(7700 + n) < 0.6f)
            {
                float sz = size * (0.35f + FR(7800 + n) * 0.3f);
                float sx = (FR(7900 + n) - 0.5f) * size * 2.4f;
                float sy = (FR(8000 + n) - 0.5f) * size * 1.6f;
                Boulder(b, tint == light ? rock : light,
                    V(x + sx, Mathf.Max(FieldHeight(x + sx, zz + sy), RiverWater(x + sx) - 0.5f) + sz * 0.1f, zz + sy),
                    V(sz * 1.15f, sz * 0.7f, sz), 8100 + n);
            }
        }
        // Emits nothing when every slot was skipped.
        if (b.VertexCount > 0) EmitPalette("River stones", b, true, 0f);
    }

    // Bridge span layout.
    static float BridgeInnerHalf => 3.0015f;
    /// <summary>
    /// The deck's half-width across the span, used both by the walkable deck in BuildFieldCrossings
    /// and as the prop's deck extent.
    /// </summary>
    static float BridgeOuterHalf => 3.8754997f;
    /// <summary>
    /// The rise of the crossing's deck at distance t from the span's centre.
    /// </summary>
    float BridgeRise(float t) => DeckRise(t, _bridgeHalf, _bridgeRise);
    /// <summary>
    /// A parabolic rise that reaches zero at ±half and is clamped flat beyond it. For example, half
    /// = 10 and rise = 2 give 1.5 at t = 5, and 0 at t = 12.
    /// </summary>
    static float DeckRise(float t, float half, float rise)
    {
        float u = Mathf.Min(1f, Mathf.Abs(t) / half);
        return rise * (1f - u * u);
    }

    /// <summary>
    /// Does nothing without a bridge. The arched prop is only visual, while the deck and parapet
    /// geometry built here is used only for the two mesh colliders.
    /// </summary>
    void BuildFieldCrossings()
    {
        if (!_field.Bridge) return;
        float bx = _bridgeX, bz = RiverZ(_bridgeX), rb = _deckY;

        // -- the arched bridge prop, stretched to the span and rise of this crossing
        var arch = new Batch();
        // Stretch rescales the prop from the TabsBridge proportions to this crossing. Extent and
        // Size carry the half-span, rise, deck half-width and river half-width that
        // DrawFieldBridge reads back as p.Extent and p.Size.
        var arc = AddProp(arch, SceneryProp.Bridge, 0, V(bx + 0.1265f, rb, bz), Quaternion.Euler(0f, 90f, 0f), 1f, 0);
        arc.Stretch = V(_bridgeHalf / TabsBridgeHalf, _bridgeRise / TabsBridgeRise, 1.15f);
        arc.Extent = V(_bridgeHalf, _bridgeRise, BridgeInnerHalf);
        arc.Size = _riverHalf;
        Emit("Bridge", arch, Root.transform, true, false);

        // -- deck: a walkable surface following the rise of the arch, run out a
        // little past each end, with a kerb-and-coping parapet along both edges.
        var deck = new Batch();
        var rail = new Batch();
        float hw = BridgeInnerHalf, rw = _bridgeHalf + ScaffoldHeight;
        const int steps = 18;
        // Runs from -1 to steps to give 20 deck quads. The first quad runs from -rw to
        // -_bridgeHalf and the last from _bridgeHalf to rw; BridgeRise is zero on both, so these
        // flat run-outs reach ScaffoldHeight past each end.
        for (int i = -1; i <= steps; i++)
        {
            float t0 = i < 0 ? -rw : Mathf.Lerp(-_bridgeHalf, _bridgeHalf, i / (float)steps);
            float t1 = i == steps ? rw : Mathf.Lerp(-_bridgeHalf, _bridgeHalf, (i + 1f) / steps);
            float d0 = rb + BridgeRise(t0);
            float d1 = rb + BridgeRise(t1);

            Face(deck, SiegeMat.Stone, Vector3.up,
                V(bx - hw, d0, bz + t0), V(bx + hw, d0, bz + t0), V(bx + hw, d1, bz + t1), V(bx - hw, d1, bz + t1));

            // Parapets cover only the 18 arched quads, not the run-outs. Each side is a 0.6 m
            // thick wall running from 0.3 m below the deck to 1.1 m above it, with an inner face,
            // a top and an outer face.
            if (i < 0 || i == steps) continue;
            foreach (float side in new[] { -1f, 1f })
            {
                float kx = bx + side * hw, px = kx + side * 0.6f;
                Face(rail, SiegeMat.Stone, V(-side, 0f, 0f),
                    V(kx, d0 - 0.3f, bz + t0), V(kx, d1 - 0.3f, bz + t1), V(kx, d1 + 1.1f, bz + t1), V(kx, d0 + 1.1f, bz + t0));
                Face(rail, SiegeMat.Stone, Vector3.up,
                    V(kx, d0 + 1.1f, bz + t0), V(kx, d1 + 1.1f, bz + t1), V(px, d1 + 1.1f, bz + t1), V(px, d0 + 1.1f, bz + t0));
                Face(rail, SiegeMat.Stone, V(side, 0f, 0f),
                    V(px, d0 - 0.3f, bz + t0), V(px, d1 - 0.3f, bz + t1), V(px, d1 + 1.1f, bz + t1), V(px, d0 + 1.1f, bz + t0));
            }
        }
        var deckCol = MeshColliderFrom("Bridge deck", deck, null);
        // Only the deck joins GroundColliders. The parapets still get a collider but are not
        // registered as ground.
        GroundColliders.Add(deckCol);
        MeshColliderFrom("Bridge parapets", rail, null);
    }

    /// <summary>
    /// Draws the stone bridge in prop-local space, with x along the span and z across it. Every
    /// point passes through P, which shifts z by -0.1265, the same amount by which
    /// BuildFieldCrossings offsets the prop in x.
    /// </summary>
    static void DrawFieldBridge(Batch b, PropPlacement p)
    {
        float half = p.Extent.x, rise = p.Extent.y, deck = p.Extent.z;
        // The arch opening is the river half-width, capped at StoneDoorHalf short of the span's
        // end so that an abutment always remains.
        float arch = Mathf.Min(p.Size, half - StoneDoorHalf);
        const float mid = -0.1265f, rail = 0.85f, coping = 0.22f, ring = 0.45f;
        const float bed = -2.6f, springing = -1.6f;
        // face is the outer spandrel plane, which lies ArchRing beyond the deck edge.
        float face = deck + ArchRing;
        float crown = rise - 0.75f;

        float Top(float x) => DeckRise(x, half, rise);
        // the soffit: an elliptical arch over the opening, the footing's bed elsewhere
        float Under(float x, bool inArch)
        {
            if (!inArch) return bed;
            float u = x / arch;
            // Elliptical soffit that stands at crown when x = 0 and drops to springing at |x| =
            // arch. For example, u = 0.6 gives springing + 0.8 * (crown - springing).
            return springing + (crown - springing) * Mathf.Sqrt(Mathf.Max(0f, 1f - u * u));
        }
        Vector3 P(float x, float y, float z) => V(x, y, mid + z);

        // sections along the span, dense enough to follow both the deck and the arch
        var cuts = new List<float>();
        // Combines 25 even cuts, the two springings and 22 points inside the arch. Because ±arch
        // is always a cut, no slice straddles a springing, and testing a slice's midpoint tells
        // whether it lies under the arch.
        for (int k = 0; k <= 24; k++)
            cuts.Add(Mathf.Lerp(-half, half, k / 24f));
        cuts.Add(-arch);
        cuts.Add(arch);
        for (int k = 1; k < 12; k++)
        {
            cuts.Add(-arch * k / 12f);
            cuts.Add(arch * k / 12f);
        }
        cuts.Sort();

        for (int k = 0; k + 1 < cuts.Count; k++)
        {
            float x0 = cuts[k], x1 = cuts[k + 1];
            // Skips slivers where an arch cut lands within 0.01 of an even cut.
            if (x1 - x0 < 0.01f) continue;
            bool inArch = Mathf.Abs((x0 + x1) * 0.5f) < arch;
            float d0 = Top(x0), d1 = Top(x1);
            float u0 = Under(x0, inArch), u1 = Under(x1, inArch);

            Face(b, SiegeMat.Stone, Vector3.up, P(x0, d0, -deck), P(x1, d1, -deck), P(x1, d1, deck), P(x0, d0, deck));
            if (inArch)
                Face(b, SiegeMat.Fieldstone, Vector3.down, P(x0, u0, -face), P(x1, u1, -face), P(x1, u1, face), P(x0, u0, face));

            foreach (float s in new[] { -1f, 1f })
            {
                var n = V(0f, 0f, s);
                float r0 = d0 + rail, r1 = d1 + rail;
                float c0 = r0 + coping, c1 = r1 + coping;
                float inner = s * (deck - StoneGap), outer = s * (face + StoneGap);

                // inner face of the parapet
                Face(b, SiegeMat.Fieldstone, -n, P(x0, d0, s * deck), P(x1, d1, s * deck), P(x1, r1, s * deck), P(x0, r0, s * deck));
                // coping: its top, both sides and the undersides of its overhangs
                Face(b, SiegeMat.StoneLight, Vector3.up, P(x0, c0, inner), P(x1, c1, inner), P(x1, c1, outer), P(x0, c0, outer));
                Face(b, SiegeMat.StoneLight, -n, P(x0, r0, inner), P(x1, r1, inner), P(x1, c1, inner), P(x0, c0, inner));
                Face(b, SiegeMat.StoneLight, n, P(x0, r0, outer), P(x1, r1, outer), P(x1, c1, outer), P(x0, c0, outer));
                Face(b, SiegeMat.StoneLight, Vector3.down, P(x0, r0, inner), P(x1, r1, inner), P(x1, r1, s * deck), P(x0, r0, s * deck));
                Face(b, SiegeMat.StoneLight, Vector3.down, P(x0, r0, s * face), P(x1, r1, s * face), P(x1, r1, outer), P(x0, r0, outer));
                // spandrel: the outer face from the soffit up to the coping
                Face(b, SiegeMat.Fieldstone, n, P(x0, u0, s * face), P(x1, u1, s * face), P(x1, r1, s * face), P(x0, r0, s * face));

                if (inArch)
                {
                    // arch ring standing proud of the spandrel
                    float proud = s * (face + StoneBevel);
                    // The arch ring projects StoneBevel beyond the spandrel and is 0.45 m deep
                    // above the soffit. It needs a front face, an underside and a top.
                    Face(b, SiegeMat.StoneLight, n, P(x0, u0, proud), P(x1, u1, proud), P(x1, u1 + ring, proud), P(x0, u0 + ring, proud));
                    Face(b, SiegeMat.StoneLight, Vector3.down, P(x0, u0, s * face), P(x1, u1, s * face), P(x1, u1, proud), P(x0, u0, proud));
                    Face(b, SiegeMat.StoneLight, Vector3.up, P(x0, u0 + ring, s * face), P(x1, u1 + ring, s * face), P(x1, u1 + ring, proud), P(x0, u0 + ring, proud));
                }
            }
        }

        // abutments: the wall below each springing, the end faces, and a post at each corner
        foreach (float e in new[] { -1f, 1f })
        {
            // The first face is the abutment wall under each springing, from bed up to springing.
            // The second closes the end of the span from bed up to deck level 0.
            Face(b, SiegeMat.Fieldstone, V(-e, 0f, 0f),
                V(e * arch, bed, mid - face), V(e * arch, bed, mid + face), V(e * arch, springing, mid + face), V(e * arch, springing, mid - face));
            Face(b, SiegeMat.Fieldstone, V(e, 0f, 0f),
                V(e * half, bed, mid - face), V(e * half, bed, mid + face), V(e * half, 0f, mid + face), V(e * half, 0f, mid - face));
            // Corner posts sit 0.35 m in from each end and just outside the deck edge on both
            // sides.
            foreach (float s in new[] { -1f, 1f })
                Box(b, SiegeMat.StoneLight, V(e * (half - 0.35f), 0.66f, mid + s * (deck + 0.275f)), V(0.7f, 1.32f, 0.8f), false);
        }
    }

    /// <summary>
    /// Builds the village and then the camp, each only when its flag is set.
    /// </summary>
    void BuildFieldSettlement()
    {
        if (_field.Village) BuildFieldVillage();
        if (_field.Camp) BuildFieldCamp();
    }

    /// <summary>Would a new block at (x, z) overlap anything already laid out?</summary>
    bool FieldSpotFree(float x, float z, float radius) =>
        FieldSpotFree(x, z, radius, true, _fieldBlocks);

    /// <summary>Whether a block of this radius at (x, z) stands clear of the clear areas, the sea, the map's
    /// edge, the given <paramref name="blocks"/> and the laid-out pads. With <paramref name="water"/> set it
    /// must also keep off the river and the road, and the bridge pads are checked too.</summary>
    bool FieldSpotFree(float x, float z, float radius, bool water, List<FieldFootprint> blocks)
    {
        // The checks run from cheapest to most specific, and any hit rejects the spot. The map
        // edge is 44 m inside PaintMetres.
        if (InClearArea(x, z, radius) || OnCoastSea(x, z)) return false;
        if (water)
        {
            if (NearRiver(x, z, radius + 3f))
                return false;
            if (_fieldRoad.Length > 1 && RoadDistance(x, z) < radius + 4f)
                return false;
        }
        if (Mathf.Abs(x) > PaintMetres - 44f || Mathf.Abs(z) > PaintMetres - 44f)
            return false;
        // Blocks are tested as axis-aligned boxes with a 2 m margin. For example, a block with
        // HalfX 3.4 at X = 10 and a radius of 2 rejects any x between 2.6 and 17.4 whose z also
        // overlaps.
        foreach (var s in blocks)
            if (Mathf.Abs(s.X - x) < s.HalfX + radius + 2f && Mathf.Abs(s.Z - z) < s.HalfZ + radius + 2f)
                return false;
        // With water off, the loop starts at _bridgePads and skips that many leading entries of
        // _fieldPads. Pads are tested as circles with a 3 m margin.
        for (int i = water ? 0 : _bridgePads; i < _fieldPads.Count; i++)
        {
            var p = _fieldPads[i];
            if (new Vector2(p.X - x, p.Z - z).magnitude < p.Radius + radius + 3f)
                return false;
        }
        return true;
    }

    // -- the village: houses, a haystack, woodpile or barrels beside each, and
    // fenced crop plots where there is room ------------------------------------

    void BuildFieldVillage()
    {
        var masonry = new Batch();
        var kit = new Batch();
        var crop = new Batch();
        var palette = new Batch();
        foreach (var h in _fieldHouses)
        {
            var x = h.X;
            var z = h.Z;
            var w = h.W;
            var d = h.D;
            var height = h.Height;
            var side = h.Side;
            var i = h.Index;
            float ground = FieldHeight(x, z);

            var shell = new Batch();
            House(shell, new SiegeRect(-w * 0.5f, w * 0.5f, -d * 0.5f, d * 0.5f), height, 900 + i);
            // The shell is built with width w along local x and then turned ±90°. This puts w
            // along world z, which is why the collider's size is (d, height, w).
            EmitRotated(masonry, shell, V(x, ground, z), Quaternion.Euler(0f, side > 0f ? 90f : -90f, 0f));
            BoxCollider("House", V(x, ground + height * 0.5f, z), V(d, height, w));

            // a store beside each house
            var at = V(x + side * (d * 0.5f + StairGuardFootClear), ground, z + (FR(800 + i) - 0.5f) * 3f);
            // The store type cycles with the index: 0 gives a haystack, 1 a woodpile and 2
            // barrels.
            switch (i % 3)
            {
                case 0: HayStack(kit, at, i); break;
                case 1: WoodPile(kit, at, i); break;
                default: Barrels(kit, at, i); break;
            }

            // a fenced crop plot beyond it, where there is room
            float fx = 5f + FR(880 + i) * 3f, fz = 4f + FR(890 + i) * 3f;
            // The plot's centre lies on the same side as the store, at least 6 m plus its own
            // half-length beyond the house wall. Its half-sizes start at 5 by 4 m.
            var px = x + side * (d * 0.5f + 6f + fx + FR(860 + i) * 3f);
            var pz = z + (FR(870 + i) - 0.5f) * 10f;
            // The plot is dropped, not moved, if it falls within 48 m of the edge in x, within 6 m
            // of the river, or against another house or the road.
            if (Mathf.Abs(px) < PaintMetres - 48f && !NearRiver(px, pz, 6f) && CropSpotFree(px, pz, fx + 1f, fz + 1f, h))
                CropField(crop, palette, px, pz, fx, fz, i);
        }
        Emit("Village houses", masonry, Root.transform, true, true);
        Emit("Village stores", kit, Root.transform, true, false);
        PaintUvs(crop, SiegeMat.Mud);
        // Only the mud faces are retinted, with the ground paint. PaintUvs must run first so that
        // the mud carries the ground's UVs.
        Retint(Emit("Village fields", crop, Root.transform, false, false), crop,
            m => m == SiegeMat.Mud ? GroundPaint(m) : null);
        EmitPalette("Village crops", palette, false, 0f);
    }

    /// <summary>The (centre at ground level, depth, width, height) of each village house. Empty off a
    /// field battle or with the village off.</summary>
    public List<(Vector3 At, float D, float W, float H)> FieldVillageHouses()
    {
        // Returns an empty list when _field is null or the village is off, so callers can always
        // iterate the result.
        var list = new List<(Vector3 At, float D, float W, float H)>();
        if (_field == null || !_field.Village)
            return list;
        foreach (var h in _fieldHouses)
            list.Add((V(h.X, FieldHeight(h.X, h.Z), h.Z), h.D, h.W, h.Height));
        return list;
    }

    /// <summary>Whether a cropped plot with footings hx by hz, centred at (x, z), has room: clear of the
    /// other houses (its own house aside) and of the road.</summary>
    bool CropSpotFree(float x, float z, float hx, float hz, FieldHouse own)
    {
        // Another house's D is tested along x and its W along z, matching the rotated colliders,
        // with a 4 m margin. The plot's own house is excluded by Index.
        foreach (var o in _fieldHouses)
            if (o.Index != own.Index && Mathf.Abs(o.X - x) < hx + o.D * 0.5f + 4f
                && Mathf.Abs(o.Z - z) < hz + o.W * 0.5f + 4f)
                return false;
        // A road with one point or fewer counts as absent. Otherwise the plot needs its larger
        // half-size plus 2 m of distance from the road.
        return _fieldRoad.Length <= 1 || RoadDistance(x, z) >= Mathf.Max(hx, hz) + 2f;
    }

    bool InCrops(float x, float z, float margin)
    {
        // Each Vector4 packs the plot's centre (x, z) as x and y and its half-sizes as z and w.
        // CropField stores those half-sizes already enlarged by 1 m.
        foreach (var p in _fieldCrops)
            if (Mathf.Abs(x - p.x) < p.z + margin && Mathf.Abs(z - p.y) < p.w + margin)
                return true;
        return false;
    }

    /// <summary>A fenced plot of crop: a mud patch, vanilla crop props where the engine has them
    /// (else rows of grass tufts), and a post-and-rail fence along both of its x sides.</summary>
    void CropField(Batch b, Batch crop, float x, float z, float hx, float hz, int seed)
    {
        // Registers the plot in _fieldCrops before drawing it, using the same 1 m enlarged bounds
        // as the mud patch.
        _fieldCrops.Add(new Vector4(x, z, hx + 1f, hz + 1f));
        FieldPatch(b, SiegeMat.Mud, x, z, hx + 1f, hz + 1f, 1200 + seed);
        var tint = _field.Ground == FieldGround.Snow ? C(0.8f, 0.7f, 0.48f)
            : seed % 2 == 0 ? C(0.95f, 0.8f, 0.42f) : C(0.66f, 0.78f, 0.36f);
        var at = Pal(tint);
        // Snow fields and the case where VanillaProp is null both fall back to a grid of grass
        // clumps, spaced 1.1 m in x and 1.3 m in z.
        if (VanillaProp != null && _field.Ground != FieldGround.Snow)
            FieldCrops(crop, at, x, z, hx, hz, seed);
        else for (float fx = x - hx; fx <= x + hx; fx += 1.1f)
            for (float fz = z - hz; fz <= z + hz; fz += 1.3f)
                GrassClump(crop, at, OnField(fx, fz, -0.05f), 0.8f + Hash((int)(fx * 3), (int)(fz * 3)) * 0.3f, (int)(fx * 7 + fz * 13), 6);
        // posts and a rail down each side
        foreach (var s in new[] { -1f, 1f })
        {
            // Posts are 1.1 m tall and stand 0.8 m outside the plot's x edges. They start 0.6 m
            // before the plot and repeat every StairGuardFootClear, and one rail at 0.85 m joins
            // the ends of each row.
            for (float fz = z - hz - 0.6f; fz <= z + hz + 0.6f; fz += StairGuardFootClear)
                Beam(b, SiegeMat.Timber, OnField(x + s * (hx + 0.8f), fz, 0f), OnField(x + s * (hx + 0.8f), fz, 1.1f), 0.1f, 0.1f);
            Beam(b, SiegeMat.Timber, OnField(x + s * (hx + 0.8f), z - hz - 0.6f, 0.85f), OnField(x + s * (hx + 0.8f), z + hz + 0.6f, 0.85f), 0.07f, 0.09f);
        }
    }

    // -- the outlaw camp: tents in an arc round a campfire, stores, a flag, and
    // stake barricades either side ----------------------------------------------

    void BuildFieldCamp()
    {
        float cx = _campAt.x, cz = _campAt.y, gy = FieldHeight(cx, cz);
        var b = new Batch();
        Campfire(b, V(cx, gy, cz), 3);
        // Places four to six tents, with the exact count set by FR(951).
        int tents = 4 + (int)(FR(951) * 3);
        for (int k = 0; k < tents; k++)
        {
            // The tents spread evenly over an angle from -0.1π to 1.1π on a 15 by 10 m ellipse
            // around the fire. With four tents the steps are 0.4π apart. Max(1, tents - 1) keeps
            // the divisor non-zero.
            float a = Mathf.PI * (-0.1f + 1.2f * k / Mathf.Max(1, tents - 1));
            var px = cx + Mathf.Cos(a) * 15f;
            var pz = cz + Mathf.Sin(a) * 10f + 1f;
            var tent = new Batch();
            Tent(tent, Vector3.zero, -1f);
            // Atan2 gives the heading from the tent to the fire, and the added 180° turns the tent
            // model to match.
            float yaw = Mathf.Atan2(cx - px, cz - pz) * Mathf.Rad2Deg;
            EmitRotated(b, tent, V(px, gy, pz), Quaternion.Euler(0f, yaw + 180f, 0f));
            BoxCollider("Tent", V(px, gy + 1.6f, pz), V(5.2f, 3.2f, 5.2f));
            // Tent footprints enter _fieldBlocks, so FieldSpotFree calls made after this keep
            // clear of the camp.
            _fieldBlocks.Add(new FieldFootprint(px, pz, 3.4f, 3.4f));
        }
        Barrels(b, V(cx - 6f, gy, cz - 3f), 7);
        Crates(b, V(cx + 6f, gy, cz - 2.5f), 8);
        WoodPile(b, V(cx + 2f, gy, cz + 6f), 9);
        FlagPole(b, V(cx, gy, cz + 11f), 6.5f, 1.4f, Vector3.back);
        foreach (var s in new[] { -1f, 1f })
        {
            // The two barricades stand 21 m either side of the fire and 6 m towards -z, each 8 by
            // 2 m and yawed by ±20°.
            var gap = new SiegeRect(cx + s * 21f - 4f, cx + s * 21f + 4f, cz - 7f, cz - 5f);
            var stakes = new Batch();
            StakeBarricade(stakes, new SiegeRect(-4f, 4f, -1f, 1f));
            EmitRotated(b, stakes, V(gap.CenterX, gy, gap.CenterZ), Quaternion.Euler(0f, s * 20f, 0f));
            BoxCollider("Stakes", V(gap.CenterX, gy + 0.9f, gap.CenterZ), V(8f, 1.8f, 1.6f));
            _fieldBlocks.Add(new FieldFootprint(gap.CenterX, gap.CenterZ, 4.2f, 1.2f));
        }
        Emit("Outlaw camp", b, Root.transform, true, true);
    }

    // -- the ruins: broken walls whose courses step in as they rise, and loose stones

    void BuildFieldRuins()
    {
        // Does nothing when no ruined walls were laid out.
        if (_fieldWalls.Count == 0) return;
        var b = new Batch();
        foreach (var wall in _fieldWalls)
        {
            float x = wall.X, z = wall.Z, len = wall.Length, high = wall.Height;
            bool alongX = wall.AlongX;
            int i = wall.Index;
            float half = alongX ? len * 0.5f : 0.45f;
            float depth = alongX ? 0.45f : len * 0.5f;
            // The base uses the lower of two opposite corners minus 0.3 m, so the wall sinks into
            // sloping ground instead of floating above it.
            float ground = Mathf.Min(FieldHeight(x - half, z - depth), FieldHeight(x + half, z + depth)) - 0.3f;
            // Walls are built in 0.5 m courses. For example, a height of 2.2 gives five courses,
            // so the top course can exceed the nominal height.
            int courses = Mathf.CeilToInt(high / 0.5f);
            for (int k = 0; k < courses; k++)
            {
                // The shift grows with the course index, so the bottom course is always full
                // length. A positive lo trims the start and a negative lo trims the end. For
                // example, len 6, course 2 of 4 and FR = 0.9 give lo = 0.6, so the course spans
                // -2.4 to 3.
                float lo = (FR(1030 + i * 7 + k) - 0.5f) * len * 0.5f * k / courses;
                float l0 = -len * 0.5f + Mathf.Max(0f, lo);
                float l1 = len * 0.5f + Mathf.Min(0f, lo);
                var p0 = alongX ? V(x + l0, ground + k * 0.5f, z - 0.45f) : V(x - 0.45f, ground + k * 0.5f, z + l0);
                var p1 = alongX ? V(x + l1, ground + k * 0.5f + 0.5f, z + 0.45f) : V(x + 0.45f, ground + k * 0.5f + 0.5f, z + l1);
                Block(b, k % 2 == 0 ? SiegeMat.Bone : SiegeMat.Stone, p0, p1, false);
            }
            // The collider covers the full nominal wall whatever the stepping.
            BoxCollider("Ruined wall", V(x, ground + high * 0.5f, z), V(alongX ? len : 0.9f, high, alongX ? 0.9f : len));
            for (int k = 0; k < 4; k++)
            {
                // Four loose stones scatter up to ±len/2 in world x and ±1.5 m in z, whichever way
                // the wall runs.
                var px = x + (FR(1100 + i * 5 + k) - 0.5f) * len;
                var pz = z + (FR(1150 + i * 5 + k) - 0.5f) * 3f;
                Rock(b, SiegeMat.Fieldstone, OnField(px, pz, 0.1f), V(0.35f, 0.22f, 0.3f), i * 9 + k);
            }
        }
        Emit("Ruins", b, Root.transform, true, false);
    }
}
