/*
 * Plans the miniature battle ground and then builds its terrain and water meshes from that plan.
 * PlanField works out the river curve, the bridge or ford, the hill and the road from FR values
 * with fixed keys. It then fills the pad, footprint, pool, house and wall lists that the rest of
 * the code reads. BaseHeight gives the raw ground, and FieldHeight cuts the riverbed and pools
 * into it and flattens the pads last, so the planning has to happen before any height is sampled.
 * BuildFieldTerrain samples FieldHeight on the FieldLines grid, paints each triangle through
 * FieldGroundMat, and adds the collider and the road and swamp tracks. BuildFieldWater adds the
 * river, pool and sea surfaces on the same shared river and coast values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        #region Field world: the hero's battle ground

        // The world field is the battle ground in miniature: a river with a
        // bridge or ford, a hill, a road, a coast, village houses, a camp,
        // ruined walls and swamp pools, all laid out from the field's seed.
        // Pads flatten the terrain under whatever stands on them.

        /// <summary>Lays out the field: river, bridge and ford, hill, road,
        /// the flattened pads and the buildings and pools they carry.</summary>
        private void PlanField()
        {
            // Every list and the bridge pad count are cleared first, so planning a new field keeps
            // no houses, pads or pools from the previous one.
            _fieldBlocks.Clear();
            _fieldPads.Clear();
            _fieldPools.Clear();
            _fieldHouses.Clear();
            _fieldWalls.Clear();
            _fieldCrops.Clear();
            _bridgePads = 0;
            // The river comes first because RiverZ feeds the road and the bridge. The hill is
            // planned before the bridge because BaseHeight, which sets the deck height, reads the
            // hill values.
            if (_field.River)
            {
                _riverZ0 = (FR(1) - 0.5f) * 16f;
                _riverAmp = 4f + FR(2) * 8f;
                _riverK = 0.012f + FR(3) * 0.018f;
                _riverPhase = FR(4) * 6.28f;
                _riverHalf = 4.5f + FR(5) * 2.5f;
                // a river without a bridge always gets a ford
                if (!_field.Bridge && !_field.Ford) _field.Ford = true;
                if (_field.Bridge) _bridgeX = (FR(6) - 0.5f) * 70f;
                if (_field.Ford)
                {
                    // The ford lands on the other side of x = 0 from the bridge. With _bridgeX =
                    // 20 the factor is -1, so _fordX = -(32 + 34·FR(7)).
                    if (_field.Bridge) _fordX = (_bridgeX > 0f ? -1 : 1) * (32f + FR(7) * 34f);
                    else _fordX = (FR(7) - 0.5f) * 50f;
                }
            }
            if (_field.Hill)
            {
                // HillSide 0 keeps the hill near the middle and later cuts its height to 60%. A
                // HillSide of ±1 pushes it 58 + 22·FR(11) out to that side.
                _hillX = _field.HillSide == 0 ? (FR(10) - 0.5f) * 30f : _field.HillSide * (58f + FR(11) * 22f);
                _hillZ = (FR(12) - 0.5f) * 30f;
                // Relief is clamped to 0..1, so it adds at most 10 m of hill height.
                _hillH = 5f + 10f * Mathf.Clamp01(_field.Relief) + FR(13) * 3f;
                _hillR = 26f + FR(14) * 14f;
                if (_field.HillSide == 0) _hillH *= 0.6f;
            }
            if (_field.Road || _field.Bridge)
            {
                // With a bridge, the road's middle point is the bridge's x, so the road crosses
                // the river on the deck.
                float mid = _field.Bridge ? _bridgeX : (FR(20) - 0.5f) * 40f;
                var road = new List<Vector2>();
                float start = mid + (FR(21) - 0.5f) * 70f;
                float end = mid + (FR(22) - 0.5f) * 70f;
                // This builds 25 points, k = 0..24, spaced evenly in z from -432 to 432, so 36 m
                // apart.
                for (int k = 0; k <= 24; k++)
                {
                    float t = k / 24f;
                    float z = Mathf.Lerp(-432.00003f, 432.00003f, t);
                    // FR(23) and FR(24) have the same keys at every k, so the wobble is one sine
                    // of fixed frequency and phase with a 9 m amplitude.
                    float wave = Mathf.Sin(t * 6.28f * (1f + FR(23)) + FR(24) * 6f) * 9f;
                    // x eases from start to mid over the first half and from mid to end over the
                    // second. SmoothStep is flat at both ends, so the road heads straight along z
                    // at the middle.
                    float x = t < 0.5f
                        ? Mathf.Lerp(start, mid, Mathf.SmoothStep(0f, 1f, t * 2f))
                        : Mathf.Lerp(mid, end, Mathf.SmoothStep(0f, 1f, (t - 0.5f) * 2f));
                    // the road runs straight onto the bridge
                    float calm = _field.Bridge ? Mathf.Clamp01(Mathf.Abs(z - RiverZ(mid)) / 30f) : 1f;
                    // For example, a point 15 m from the river line at mid gets calm 0.5 and so
                    // half the wobble. From 30 m away it gets the full wobble.
                    road.Add(new Vector2(x + wave * calm, z));
                }
                _fieldRoad = road.ToArray();
            }
            if (_field.Bridge)
            {
                // The deck height probes the base ground 2 m beyond reach on each bank, takes the
                // higher one and adds 0.6, so the deck clears both banks.
                float rz = RiverZ(_bridgeX);
                float reach = _riverHalf + 6f;
                _deckY = Mathf.Max(BaseHeight(_bridgeX, rz - reach - 2f), BaseHeight(_bridgeX, rz + reach + 2f)) + 0.6f;
                _bridgeHalf = _riverHalf + 3.5f;
                // The arch rise is TabsBridgeRise scaled by this bridge's half length over
                // TabsBridgeHalf, then by 0.75.
                _bridgeRise = TabsBridgeRise * _bridgeHalf / TabsBridgeHalf * 0.75f;
                // Each bank pad sits 1.5 m inside its probe point, with radius 5 and 0.05 below
                // the deck. FieldHeight then pulls the approaches up or down to meet the deck.
                _fieldPads.Add(new FieldPad(_bridgeX, rz - reach - 1.5f, 5f, _deckY - 0.05f));
                _fieldPads.Add(new FieldPad(_bridgeX, rz + reach + 1.5f, 5f, _deckY - 0.05f));
                // The list was cleared above, so the bridge pads are the first entries, and
                // _bridgePads counts them (two).
                _bridgePads = _fieldPads.Count;
            }
            // Village, camp and ruins run in this order. The ruins copy _fieldBlocks, so they see
            // the houses already placed.
            if (_field.Village) PlanFieldVillage();
            if (_field.Camp) PlanFieldCamp();
            if (_field.Ruins) PlanFieldRuins();
            if (_field.Ground == FieldGround.Swamp)
            {
                // This makes at most 70 tries and stops at 18 pools. A spot is rejected inside the
                // clear area, near the river or near a building, each test with its own margin.
                for (int k = 0; k < 70 && _fieldPools.Count < 18; k++)
                {
                    float px = (FR(1500 + k) - 0.5f) * 220f;
                    float pz = (FR(1600 + k) - 0.5f) * 220f;
                    float r = 5f + FR(1700 + k) * 7f;
                    if (!InClearArea(px, pz, r + 2f) && !NearRiver(px, pz, r + 4f) && !BlockedByBuilding(px, pz, r + 3f))
                        _fieldPools.Add(new Vector3(px, r, pz));   // the pool's radius rides in y
                }
            }
        }

        private void PlanFieldVillage()
        {
            // This makes up to 60 tries for at most 8 houses. Even k goes to the +x side and odd k
            // to -x, with |x| = 50 + 50·FR.
            for (int k = 0; k < 60 && _fieldHouses.Count < 8; k++)
            {
                float side = k % 2 == 0 ? 1 : -1;
                float x = side * (50f + FR(500 + k) * 50f);
                float z = 14f + FR(560 + k) * 80f;
                float w = 5.2f + FR(620 + k) * 2.4f;
                float d = 4.4f + FR(680 + k) * 1.8f;
                float height = 3.4f + FR(740 + k) * 1.6f;
                // r is half the longer side plus 1.5 m. For w = 6 and d = 5, r = 4.5, and the pad
                // radius is 5.5.
                float r = Mathf.Max(w, d) * 0.5f + 1.5f;
                if (!FieldSpotFree(x, z, r)) continue;
                // The pad holds the base height at the house centre, so the ground under the house
                // is flat and blends back over 7 m.
                _fieldPads.Add(new FieldPad(x, z, r + 1f, BaseHeight(x, z)));
                // The footprint half extents come from half the depth and half the width, each
                // plus a 0.3 m margin.
                _fieldBlocks.Add(new FieldFootprint(x, z, d * 0.5f + 0.3f, w * 0.5f + 0.3f));
                // Index stores the attempt number k, not the house count, so indices can skip
                // values.
                _fieldHouses.Add(new FieldHouse { X = x, Z = z, W = w, D = d, Height = height, Side = side, Index = k });
            }
        }

        private void PlanFieldCamp()
        {
            // The camp always sits at z = 76, with x offset by (FR(950) - 0.5)·20.
            _campAt = new Vector2((FR(950) - 0.5f) * 20f, 76f);
            // A single 19 m pad flattens the whole camp ground to the base height at its centre.
            _fieldPads.Add(new FieldPad(_campAt.x, _campAt.y, 19f, BaseHeight(_campAt.x, _campAt.y)));
        }

        private void PlanFieldRuins()
        {
            // The cluster centre picks a side from FR(970) and sits 56 + 24·FR(971) from x = 0.
            float cx = (FR(970) < 0.5f ? -1 : 1) * (56f + FR(971) * 24f);
            float cz = (FR(972) - 0.5f) * 40f;
            // placed starts as a copy, so each wall is tested against the houses and earlier walls
            // without touching _fieldBlocks until it is accepted.
            var placed = new List<FieldFootprint>(_fieldBlocks);
            // This makes up to 9 tries and keeps at most 5 walls.
            for (int k = 0; k < 9 && _fieldWalls.Count < 5; k++)
            {
                float x = cx + (FR(980 + k) - 0.5f) * 26f;
                float z = cz + (FR(990 + k) - 0.5f) * 30f;
                bool alongX = FR(1000 + k) < 0.5f;
                float length = 4f + FR(1010 + k) * 6f;
                float height = 1f + FR(1020 + k) * 2.4f;
                // A wall is a thin box 0.9 m thick, with its long half extent on x or z as alongX
                // says.
                float hx = alongX ? length * 0.5f : 0.45f;
                float hz = alongX ? 0.45f : length * 0.5f;
                float r = Mathf.Max(hx, hz);
                if (!FieldSpotFree(x, z, r, false, placed)) continue;
                // The wall's first spot goes into placed even if it is then moved or dropped
                // below.
                placed.Add(new FieldFootprint(x, z, hx + 0.2f, hz + 0.2f));
                // A wall that fails the plain test is moved by NearestFreeSpot. If no spot is
                // found it is left out of _fieldBlocks and _fieldWalls.
                if (FieldSpotFree(x, z, r) || NearestFreeSpot(ref x, ref z, r))
                {
                    _fieldBlocks.Add(new FieldFootprint(x, z, hx + 0.2f, hz + 0.2f));
                    _fieldWalls.Add(new FieldWall { X = x, Z = z, Length = length, Height = height, AlongX = alongX, Index = k });
                }
            }
        }

        /// <summary>Searches rings around a point for a free spot, preferring
        /// the same river bank; moves the point there when found.</summary>
        private bool NearestFreeSpot(ref float x, ref float z, float radius)
        {
            // bank is the sign of the point's offset from the river line. It is 0 without a river,
            // so every candidate then counts as the same bank.
            float bank = _field.River ? Mathf.Sign(z - RiverZ(x)) : 0f;
            // There are 20 rings from 2 m to 40 m in 2 m steps. The first hit is on the nearest
            // ring that has any free spot.
            for (float ring = 2f; ring <= 40f; ring += 2f)
            {
                // Using π·ring steps puts candidates about 2 m apart along the ring, since 2π·ring
                // / (π·ring) = 2. Ring 10 gives 32 steps, and small rings keep at least 8.
                int steps = Mathf.Max(8, Mathf.CeilToInt(Mathf.PI * ring));
                // Inside each ring, pass 0 tries same-bank candidates and pass 1 the other bank.
                // So the bank preference only decides within one ring.
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int k = 0; k < steps; k++)
                    {
                        // The half-step offset keeps candidates off the exact axis directions.
                        float ang = (k + 0.5f) * Mathf.PI * 2f / steps;
                        float px = x + Mathf.Cos(ang) * ring;
                        float pz = z + Mathf.Sin(ang) * ring;
                        bool sameBank = bank == 0f || Mathf.Sign(pz - RiverZ(px)) == bank;
                        if (sameBank == (pass == 0) && FieldSpotFree(px, pz, radius))
                        {
                            x = px;
                            z = pz;
                            return true;
                        }
                    }
                }
            }
            // On failure, x and z keep their input values.
            return false;
        }

        private float RiverZ(float x)
        {
            // For example, where the sine is 1, the river line lies at _riverZ0 + _riverAmp.
            return _riverZ0 + _riverAmp * Mathf.Sin(x * _riverK + _riverPhase);
        }

        private bool NearRiver(float x, float z, float margin)
        {
            // This is always false without a river. The band is the river half width plus the
            // margin on each side of the line.
            return _field.River && Mathf.Abs(z - RiverZ(x)) < _riverHalf + margin;
        }

        private static bool InClearArea(float x, float z, float margin)
        {
            // These are two bands on either side of z = 0: |x| < 42 and 9 < |z| < 96, each widened
            // by the margin. A margin of 9 or more closes the central gap.
            return Mathf.Abs(x) < 42f + margin && Mathf.Abs(z) > 9f - margin && Mathf.Abs(z) < 96f + margin;
        }

        private float RoadDistance(float x, float z)
        {
            // If the road has fewer than two points, no segment is tested and 9999 comes back.
            float best = 9999f;
            for (int i = 0; i + 1 < _fieldRoad.Length; i++)
            {
                var a = _fieldRoad[i];
                var b = _fieldRoad[i + 1];
                var p = new Vector2(x, z);
                var ab = b - a;
                // The projection onto each segment is clamped to its ends. The 0.001 floor stops a
                // zero-length segment from dividing by zero.
                float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(0.001f, ab.sqrMagnitude));
                best = Mathf.Min(best, (a + ab * t - p).magnitude);
            }
            return best;
        }

        private bool OnCoastSea(float x, float z)
        {
            // CoastSide's sign picks the seaward side, and the sea counts from 102 m out.
            return _field.Coast && _field.CoastSide * x > 102f;
        }

        /// <summary>The terrain before pads, riverbed and pools: rolling
        /// noise damped over the battle area, the hill, rising hills and
        /// mountains beyond the field, and the coast falling to the sea.</summary>
        private float BaseHeight(float x, float z)
        {
            // u and v map x and z from -3000..3000 onto 0..1 for the Fbm lookups.
            float relief = Mathf.Clamp01(_field.Relief);
            float u = (x + 3000f) / 6000f;
            float v = (z + 3000f) / 6000f;
            // The rolling amplitude runs from 6 m at relief 0 to 40 m at relief 1. Its seed is
            // offset by _fieldSeed % 97.
            float rolling = (SiegeTextures.Fbm(u, v, 36, 3, 700 + _fieldSeed % 97) - 0.5f) * (6f + 34f * relief);
            if (_field.Ground == FieldGround.Sand)
                rolling += (SiegeTextures.Fbm(u * 1.7f + 0.3f, v * 0.6f, 48, 2, 760) - 0.5f) * 16f * relief;
            // ox and oz measure the distance outside the same rectangle InClearArea tests, using
            // 42, 9 and 96.
            float ox = Mathf.Max(0f, Mathf.Abs(x) - 42f);
            float oz = Mathf.Max(0f, Mathf.Max(9f - Mathf.Abs(z), Mathf.Abs(z) - 96f));
            // inside is 1 in the rectangle and falls to 0 by 22 m outside it. At 11 m out,
            // SmoothStep(0.5) gives 0.5.
            float inside = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Sqrt(ox * ox + oz * oz) / 22f));
            // Inside the battle area, only 32% of the rolling noise is kept.
            rolling *= Mathf.Lerp(1f, 0.32f, inside);
            float h = rolling;
            if (_field.River)
                h *= Mathf.Lerp(0.35f, 1f, Mathf.Clamp01((Mathf.Abs(z - RiverZ(x)) - _riverHalf) / 30f));
            if (_field.Hill)
            {
                float dx = x - _hillX;
                float dz = z - _hillZ;
                float q = (dx * dx + dz * dz) / (_hillR * _hillR);
                // The hill is added after the damping, so it keeps its full height. At one radius
                // from its centre it still has exp(-1.2) ≈ 30% of _hillH.
                h += _hillH * Mathf.Exp(-q * 1.2f) * (1f - 0.25f * SiegeTextures.Fbm(u * 3f, v * 3f, 20, 2, 771));
            }
            float ex = Mathf.Max(0f, Mathf.Abs(x) - 110f);
            float ez = Mathf.Max(0f, Mathf.Abs(z) - 110f);
            // On the coast side the x overshoot is ignored, so only z beyond 110 raises the edge
            // there.
            if (_field.Coast && _field.CoastSide * x > 0f) ex = 0f;
            float edge = Mathf.Sqrt(ex * ex + ez * ez);
            if (edge > 0f)
            {
                float river = _field.River
                    ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Mathf.Abs(z - RiverZ(x)) - _riverHalf - 6f) / 60f))
                    : 1f;
                // For example, edge = 42 gives (42 - 2) / 80 = 0.5, and SmoothStep of that is 0.5.
                // Near the river, rise is reduced further.
                float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((edge - 2f) / 80f)) * river;
                float noise = SiegeTextures.Fbm(u, v, 30, 4, 801 + _fieldSeed % 13);
                // The added height grows with edge, capped at 360 m, and is scaled by noise
                // between 0.45 and 1.55 for noise in 0..1.
                h += rise * (2.5f + Mathf.Min(edge, 360f) * (0.07f + 0.08f * relief)) * (0.45f + noise * 1.1f);
                float dist = Mathf.Sqrt(x * x + z * z);
                // Far mountains fade in between 380 m and 660 m from the origin, at only 35% near
                // the river line.
                float far = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((dist - 380f) / 280f)) * Mathf.Lerp(0.35f, 1f, river);
                float ridge = 1f - Mathf.Abs(SiegeTextures.Fbm(u, v, 5, 4, 803) * 2f - 1f);
                float sea = _field.Coast
                    ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_field.CoastSide * x + 80f) / SightReach))
                    : 0f;
                // Toward the sea, sea reaches 1 and the mountain term drops to 10%.
                h += far * (20f + 120f * ridge * ridge) * Mathf.Lerp(1f, 0.1f, sea);
            }
            if (_field.Coast)
            {
                float s = _field.CoastSide * x;
                // From s = 70 to 115 the height blends toward -3.2, then falls 0.05 per metre past
                // 110. At s = 115, h = -3.2 - 0.25 = -3.45.
                h -= Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((s - 70f) / 45f)) * (h + 3.2f) + Mathf.Max(0f, s - 110f) * 0.05f;
            }
            return h;
        }

        /// <summary>The living terrain height: the base ground with the
        /// riverbed and pools cut in and the pads flattened in.</summary>
        public float FieldHeight(float x, float z)
        {
            // The layers go base ground, riverbed, pools, then pads. Pads come last, so they
            // override the cuts, and a later pad in the list wins where two overlap.
            float h = BaseHeight(x, z);
            if (_field.River)
            {
                float off = Mathf.Abs(z - RiverZ(x));
                // The ford weight is 1 within 6 m of _fordX and 0 beyond 12 m, so the bed depth
                // eases from 2.3 m to 0.62 m at the crossing.
                float ford = _field.Ford
                    ? 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Mathf.Abs(x - _fordX) - 6f) / 6f))
                    : 0f;
                float depth = Mathf.Lerp(2.3f, 0.62f, ford);
                // The bed is fully cut out to _riverHalf - 1.5 from the river line and fades to
                // nothing at _riverHalf + 5.
                float bed = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((off - _riverHalf + 1.5f) / 6.5f));
                h -= depth * bed;
            }
            foreach (var p in _fieldPools)
            {
                float dx = x - p.x;
                float dz = z - p.z;
                float r = p.y;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                // A pool dips 0.55 m fully out to r - 1.5, fading to 0 at r + 3.
                if (d < r + 3f)
                    h -= 0.55f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d - r + 1.5f) / 4.5f)));
            }
            foreach (var pad in _fieldPads)
            {
                float dx = x - pad.X;
                float dz = z - pad.Z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d > pad.Radius + 7f) continue;
                // Inside a pad's radius the height equals pad.Height. It blends back to the ground
                // over the next 7 m, and pads beyond that are skipped.
                h = Mathf.Lerp(h, pad.Height, 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d - pad.Radius) / 7f)));
            }
            return h;
        }

        private float RiverWater(float x)
        {
            // This uses the uncut base height, so the water sits 0.45 m under the banks. That puts
            // it over the 2.3 m bed, and about 0.17 m over the 0.62 m ford bed.
            return BaseHeight(x, RiverZ(x)) - 0.45f;
        }

        /// <summary>A point on the river surface at x, <paramref name="across"/> off the river's centre line.</summary>
        private Vector3 RiverAt(float x, float across) => V(x, RiverWater(x), RiverZ(x) + across);

        private Vector3 FieldNormal(float x, float z, float e = 1.2f)
        {
            // These are central differences over 2e. (-dx, 2e, -dz) is the surface normal before
            // normalising.
            float dx = FieldHeight(x + e, z) - FieldHeight(x - e, z);
            float dz = FieldHeight(x, z + e) - FieldHeight(x, z - e);
            return V(-dx, 2f * e, -dz).normalized;
        }

        private Vector3 OnField(float x, float z, float lift = 0f)
        {
            return V(x, FieldHeight(x, z) + lift, z);
        }

        /// <summary>Grid lines of the terrain mesh: fine over the battle
        /// area, coarser towards the horizon.</summary>
        private static float[] FieldLines()
        {
            var lines = new List<float>();
            // Spacing is 25 m toward the horizon, 7 m in the transition and 2.5 m over the battle
            // area. The same list serves both axes, so the grid is square.
            for (float v = -720f; v < -170f; v += 25f) lines.Add(v);
            for (float v = -170f; v < -124f; v += 7f) lines.Add(v);
            for (float v = -124f; v <= 124.01f; v += 2.5f) lines.Add(v);
            for (float v = 131f; v <= 170f; v += 7f) lines.Add(v);
            for (float v = 195f; v <= 720.01f; v += 25f) lines.Add(v);
            return lines.ToArray();
        }

        /// <summary>The field's ground mesh, painted per triangle, with its
        /// collider, the road and the swamp patches.</summary>
        private void BuildFieldTerrain()
        {
            // The UVs tile the paint once every PaintMetres in world x and z.
            Vector2 U(Vector3 bp) => new Vector2(bp.x / PaintMetres, bp.z / PaintMetres);

            var lines = FieldLines();
            int n = lines.Length;
            var heights = new float[n, n];
            var normals = new Vector3[n, n];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    heights[i, j] = FieldHeight(lines[i], lines[j]);
                    // Beyond 170 m the cells are 7 to 25 m wide, so the normals sample with an 8 m
                    // step to match.
                    float e = Mathf.Abs(lines[i]) > 170f || Mathf.Abs(lines[j]) > 170f ? 8f : 1.4f;
                    normals[i, j] = FieldNormal(lines[i], lines[j], e);
                }
            }

            var lane = new DockLane { lines = lines, heights = heights };
            var hill = new Batch();   // distant world
            var rock = new Batch();   // the field itself
            for (int i = 0; i < n - 1; i++)
            {
                for (int j = 0; j < n - 1; j++)
                {
                    float mx = (lines[i] + lines[i + 1]) * 0.5f;
                    float mz = (lines[j] + lines[j + 1]) * 0.5f;
                    // Cells whose centre lies within 175 m go to the field batch, and the rest go
                    // to the distant-hills batch.
                    bool land = Mathf.Abs(mx) < 175f && Mathf.Abs(mz) < 175f;
                    // Each grid cell is split into two triangles that share the i, j and i + 1, j
                    // + 1 diagonal.
                    foreach (var t in new[] {
                        new[] { i, j, i, j + 1, i + 1, j + 1 }, new[] { i, j, i + 1, j + 1, i + 1, j } })
                    {
                        var a = DockLaneDeck(t[0], t[1], ref lane);
                        var b2 = DockLaneDeck(t[2], t[3], ref lane);
                        var c = DockLaneDeck(t[4], t[5], ref lane);
                        float up = (a.y + b2.y + c.y) / 3f;
                        var face = Vector3.Cross(b2 - a, c - a).normalized;
                        // keep the face normal pointing up whatever the winding
                        if (face.y < 0f) face = -face;
                        float jitter = SiegeTextures.Fbm((mx + 2000f) / 4000f, (mz + 2000f) / 4000f, 40, 3, 951) - 0.5f;
                        // The material is chosen per triangle from the cell centre, the triangle's
                        // mean height and the up component of its face normal.
                        var m = FieldGroundMat(mx, mz, up, face.y, jitter);
                        (land ? rock : hill).Tri(m, a, b2, c, normals[t[0], t[1]], normals[t[2], t[3]],
                            normals[t[4], t[5]], U(a), U(b2), U(c));
                    }
                }
            }
            EmitTiles("Field ground", rock, 120f, false, GroundPaint);
            EmitTiles("Distant hills", hill, 360f, false, GroundPaint);

            // One ground collider over the middle of the field.
            var coarse = new Batch();
            for (int i = 0; i < n - 1; i++)
            {
                for (int j = 0; j < n - 1; j++)
                {
                    float mx = (lines[i] + lines[i + 1]) * 0.5f;
                    float mz = (lines[j] + lines[j + 1]) * 0.5f;
                    // Only cells within 200 m get collision, so the distant hills have none.
                    if (Mathf.Abs(mx) > 200f || Mathf.Abs(mz) > 200f) continue;
                    coarse.Tri(SiegeMat.Grass, LaneDeck(i, j, ref lane), LaneDeck(i, j + 1, ref lane), LaneDeck(i + 1, j + 1, ref lane));
                    coarse.Tri(SiegeMat.Grass, LaneDeck(i, j, ref lane), LaneDeck(i + 1, j + 1, ref lane), LaneDeck(i + 1, j, ref lane));
                }
            }
            GroundColliders.Add(MeshColliderFrom("Field ground collision", coarse, null));

            // tracks on top of the ground
            var ground = new Batch();
            if (_fieldRoad.Length > 1)
                FieldRibbon(ground, SiegeMat.Dirt, _fieldRoad, 6.5f, 31, skipRiver: true);
            // Only swamp ground gets patches: 22 attempts, each dropped if near the river or on
            // the sea.
            int patches = _field.Ground == FieldGround.Swamp ? 22 : 0;
            for (int k = 0; k < patches; k++)
            {
                // pz is used as the x coordinate and pq as z, both within ±104 m.
                float pz = (FR(200 + k) - 0.5f) * 2f * 104f;
                float pq = (FR(260 + k) - 0.5f) * 2f * 104f;
                if (NearRiver(pz, pq, 3f) || OnCoastSea(pz, pq)) continue;
                var mat = k % 3 == 0 ? SiegeMat.Meadow : SiegeMat.Mud;                // swamp only
                FieldPatch(ground, mat, pz, pq, 8f + FR(320 + k) * 12f, 6f + FR(380 + k) * 10f, 400 + k);
            }
            // re-paint the tracks' UVs over the ground
            PaintUvs(ground);
            Retint(Emit("Field tracks and patches", ground, Root.transform, false, false), ground,
                m => GroundPaint(m));

        }

        /// <summary>Surface material at a ground point: snow and mountain on
        /// the high ground beyond the field, sand on the seafront, mud or ford
        /// stones under the river, mud in the pools, rock on steep slopes,
        /// otherwise the ground type's own material.</summary>
        private SiegeMat FieldGroundMat(float x, float z, float h, float up, float jitter)
        {
            // r is the larger of |x| and |z|. The checks run in order, and the first match decides
            // the material.
            float r = Mathf.Max(Mathf.Abs(x), Mathf.Abs(z));
            // The jitter term shifts the snow and mountain lines by up to ±45 m per cell, assuming
            // Fbm stays in 0..1, so they are not straight.
            if (r > 140f) { if (h + jitter * 90f > RockLine) return SiegeMat.Snow;
                if (h + jitter * 90f > 55f || up < 0.62f) return SiegeMat.Mountain; }
            // sand on the low seaward strip
            if (_field.Coast && _field.CoastSide * x > 62f && h < 0.9f + jitter) return SiegeMat.Sand;
            if (_field.River && NearRiver(x, z, 3.5f))
            {
                // A riverbed within 9 m of the ford counts as the crossing.
                bool ford = _field.Ford && Mathf.Abs(x - _fordX) < 9f;
                if (h < RiverWater(x) + (ford ? 0.5f : -0.6f)) return ford ? SiegeMat.Dirt : SiegeMat.Mud;   // stones at the crossing, mud under the water
            }
            foreach (var p in _fieldPools)
                if (new Vector2(x - p.x, z - p.z).magnitude < p.y + 0.5f) return SiegeMat.Mud;
            // Triangles whose up component is below about 0.78 count as steep and take sand, snow
            // or rock by ground type.
            if (up < 0.78f + jitter * 0.1f)
                return _field.Ground == FieldGround.Sand ? SiegeMat.Sand : _field.Ground == FieldGround.Snow && up > 0.7f ? SiegeMat.Snow : SiegeMat.Rock;
            if (_field.Ground == FieldGround.Ash) return SiegeMat.Mountain;  // burned turf, not green meadow
            return _field.Ground == FieldGround.Swamp ? SiegeMat.Grass : FieldBaseMat;
        }

        private void FieldRibbon(Batch b, SiegeMat m, Vector2[] points, float width, int seed, bool skipRiver)
        {
            // edges computed once per vertex
            var lefts = new List<Vector3>();
            var rights = new List<Vector3>();
            var ground = new List<bool>();
            for (int i = 0; i + 1 < points.Length; i++)
            {
                // Each segment is cut into pieces of at most 2.5 m. A 36 m segment gives 15 pieces
                // of 2.4 m.
                int split = Mathf.Max(1, Mathf.CeilToInt((points[i + 1] - points[i]).magnitude / 2.5f));
                for (int s = 0; s < split; s++)
                {
                    // s never reaches split, so the final polyline point itself is never sampled.
                    var p = Vector2.Lerp(points[i], points[i + 1], s / (float)split);
                    var d = (points[i + 1] - points[i]).normalized;
                    var perp = new Vector2(d.y, -d.x);
                    int g = lefts.Count;
                    // The left and right half widths come from separate Hash calls keyed by sample
                    // index, so the edges wander independently.
                    float hw = width * (0.42f + 0.16f * Hash(g, seed));
                    float hwR = width * (0.42f + 0.16f * Hash(g, seed + 1));
                    var pl = p - perp * hw;
                    var pr = p + perp * hwR;
                    lefts.Add(OnField(pl.x, pl.y, 0.06f));
                    rights.Add(OnField(pr.x, pr.y, 0.06f));
                    bool onDeck = _field.Bridge && Mathf.Abs(p.x - _bridgeX) < 6f && NearRiver(p.x, p.y, 3.5f);
                    // A sample counts as ground within 300 m, off the river (when skipRiver is
                    // set) and off the bridge deck.
                    ground.Add(Mathf.Max(Mathf.Abs(p.x), Mathf.Abs(p.y)) < 300f && (!skipRiver || !NearRiver(p.x, p.y, 1f)) && !onDeck);
                }
            }
            for (int i = 0; i + 1 < lefts.Count; i++)
            {
                // A quad is only emitted when both of its samples are ground, which leaves gaps
                // over the river and deck.
                if (!ground[i] || !ground[i + 1]) continue;
                Face(b, m, Vector3.up, lefts[i], lefts[i + 1], rights[i + 1], rights[i]);
            }
        }

        private void FieldPatch(Batch b, SiegeMat m, float x, float z, float rx, float rz, int seed)
        {
            Vector3 P(float ang, float rr, float t)
            {
                float px = x + Mathf.Cos(ang) * rx * rr * t;
                float pz = z + Mathf.Sin(ang) * rz * rr * t;
                // The lift is 0.05 m plus 0.003 m per unit of seed % 5, so patches with different
                // seeds sit at slightly different heights.
                return OnField(px, pz, 0.05f + seed % 5 * 0.003f);
            }
            var o = OnField(x, z, 0.05f + seed % 5 * 0.003f);
            for (int i = 0; i < 14; i++)
            {
                float a0 = i * Mathf.PI * 2f / 14f, a1 = (i + 1) * Mathf.PI * 2f / 14f;
                // (i + 1) % 14 makes the last sector reuse spoke 0's wobble, so the outline closes
                // without a seam.
                float w0 = 0.7f + 0.3f * Hash(i, seed), w1 = 0.7f + 0.3f * Hash((i + 1) % 14, seed);
                for (int ring = 0; ring < 2; ring++)
                {
                    // Ring 0 is a fan from the centre out to half radius. Ring 1 is a quad band
                    // from half radius to the full edge.
                    float t = ring * 0.5f, u = t + 0.5f;
                    if (ring == 0) Face(b, m, Vector3.up, o, P(a0, w0, u), P(a1, w1, u));
                    else Face(b, m, Vector3.up, P(a0, w0, t), P(a0, w0, u), P(a1, w1, u), P(a1, w1, t));
                }
            }
        }

        /// <summary>Water: the river with its ford stones, the swamp pools and
        /// the sea off the coast, on the map's own water material when one is
        /// provided and on a flat one otherwise.</summary>
        private void BuildFieldWater()
        {
            var water = new Batch();
            if (_field.River)
            {
                // There are three bands across the river: the bank strips from 2 to 5.5 m past the
                // half width, and the centre strip between them.
                float inner = _riverHalf + 2f, outer = _riverHalf + 5.5f;
                // Strips are 3 m long in x, from -396 to 396.
                float t0 = -396f;
                for (float t1 = t0 + 3f; t1 <= 396.01f; t1 += 3f)
                {
                    // Strips whose middle lies within 6.5 m of the ford are left out.
                    if (!(_field.Ford && Mathf.Abs((t0 + t1) / 2f - _fordX) < 6.5f))
                        foreach (var band in new[] {
                            new[] { -outer, -inner }, new[] { -inner, inner }, new[] { inner, outer } })
                            Face(water, SiegeMat.Snow, Vector3.up,
                                RiverAt(t0, band[0]), RiverAt(t0, band[1]),
                                RiverAt(t1, band[1]), RiverAt(t1, band[0]));
                    t0 = t1;
                }
                RiverStones();
                if (_field.Ford)
                {
                    var stones = new Batch();
                    var d = Pal(_colors.Rock);
                    var l = Pal(_colors.RockLight);
                    for (int k = 0; k < 40; k++)
                    {
                        // 40 boulders sit within 5.5 m of _fordX in x and across the river's width
                        // plus 1 m each side.
                        float bx = _fordX + (FR(6000 + k) - 0.5f) * 11f;
                        float bz = RiverZ(bx) + (FR(6100 + k) - 0.5f) * 2f * (_riverHalf + 1f);
                        float s = 0.25f + FR(6200 + k) * 0.45f;
                        Boulder(stones, k % 3 == 0 ? l : d, OnField(bx, bz, s * 0.15f), V(s, s * 0.45f, s * 0.8f), 6300 + k);
                    }
                    EmitPalette("Ford stones", stones, false);
                }
            }
            foreach (var p in _fieldPools)
            {
                // Pool water lies 0.3 m under the base height, and the dip is 0.55 m, so the
                // centre holds 0.25 m of water.
                float yw = BaseHeight(p.x, p.z) - 0.3f;
                for (int i = 0; i < 16; i++)
                {
                    float a0 = i * Mathf.PI * 2f / 16f, a1 = (i + 1) * Mathf.PI * 2f / 16f;
                    // The disc reaches 1 m past the pool radius, out over the start of the dip's
                    // rim.
                    float r = p.y + 1f;
                    Face(water, SiegeMat.Snow, Vector3.up, V(p.x, yw, p.z), V(p.x + Mathf.Cos(a0) * r, yw, p.z + Mathf.Sin(a0) * r), V(p.x + Mathf.Cos(a1) * r, yw, p.z + Mathf.Sin(a1) * r));
                }
            }
            if (_field.Coast)
            {
                // the sea plane out past the 720 m draw edge
                float side = _field.CoastSide, near = 60f;
                // These are 36 strips of 40 m, running seaward from x = side·60 to side·1008.
                for (float z = -720f; z < 720f; z += 40f)
                    Face(water, SiegeMat.Snow, Vector3.up, V(side * near, SeaLevel, z), V(side * near, SeaLevel, z + 40f), V(side * 720f * 1.4f, SeaLevel, z + 40f), V(side * 720f * 1.4f, SeaLevel, z));
            }
            // With no river, pools or coast, nothing is emitted.
            if (water.VertexCount == 0) return;
            Material vanilla = null;
            // A failing or missing VanillaWater call leaves vanilla null, so the flat water
            // material is used instead.
            try { vanilla = VanillaWater?.Invoke(_field.Ground); }
            catch (Exception) { vanilla = null; }
            var surface = vanilla ?? FlatMaterial("Field water", Texture2D.whiteTexture, _colors.Water, 0.25f);
            var se = Emit("Water", water, Root.transform, false, false);
            // The lambda ignores its material argument and returns the one water surface.
            Retint(se, water, m => surface);
            var mr = vanilla != null && se != null ? se.GetComponent<MeshRenderer>() : null;
            // Shadow casting is switched on only for the map's own water material.
            if (mr != null) mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }

        #endregion
    }
}
