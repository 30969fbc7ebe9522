/*
 * Builds the town interior, the castle yard, the street lanterns and the country outside the walls
 * for the siege scene, drawing into batches and adding colliders as it goes. BuildTownHouses runs
 * the town passes in a fixed order: it blocks the lanes, places the outer then the inner ring of
 * houses, then the straight rows through HouseRow, then the back lots. Each house, lot or shed is
 * tested with Blocked before it is drawn, so the earlier passes take ground first. The _houses
 * counter feeds the per-house seeds and is reset before each build. TownHillHeight drives both
 * TownHillNormal and the polar ground mesh in BuildTownCountry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    /// <summary>Town layout: a ring of houses along the inside of the wall and a second ring
    /// inside it, rows of houses beside the lanes, then the back lots — cottages, kitchen
    /// gardens, yard trees, sheds and store heaps — wherever the lanes and the blocked mask leave
    /// room. Every building carries its own collider, so the same blocked mask keeps anything
    /// from sitting on a street.</summary>
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        private void BuildTownHouses(Batch b, Batch props)
        {
            // Half-width of the square that the row and back-lot walks cover, kept 3 m inside the
            // wall line.
            float inside = TownLayout.Apothem(false) - 3f;
            // The same distance from the wall that BuildRingHouses uses as the inner ring's offset
            // (3 + 0.2 + RingHouseDepth + 4), so diag is the radius at which the inner ring
            // starts.
            float diag = inside - 0.2f - RingHouseDepth - 4f;
            // Every lane is kept clear both ways, out to where the inner ring begins.
            foreach (float lane in TownLanes)
            {
                // Half-length of the lane's chord across a circle of radius diag. For example,
                // with diag 40 and a lane at 24, far = sqrt(1600 - 576) = 32.
                float far = Mathf.Sqrt(diag * diag - lane * lane);
                // A 4 m strip centred on the lane, first running along z and then the same strip
                // along x.
                Block(new SiegeRect(lane - 2f, lane + 2f, -far, far));
                Block(new SiegeRect(-far, far, lane - 2f, lane + 2f));
            }

            // Restarting the count makes TownSeed(1000 + _houses) and TownSeed(3000 + _houses)
            // give the same sequence on every build.
            _houses = 0;
            BuildRingHouses(b, props, true);    // the ring straight along the wall
            BuildRingHouses(b, props, false);   // the ring inside it

            // The innermost rows stop at their own ends, so the middle between them stays open.
            const float mLine = 16.6f, sLine = 22.9f, store = 27.1f;
            // Front lines of the rows beside the two central streets: x = ±4.6 for the rows along
            // z and z = ±4.1 for the rows along x.
            const float mDepth = 4.6f, sDepth = 4.1f;
            foreach (float sx in new float[] { -1f, 1f })
            {
                foreach (bool alongZ in new[] { true, false })
                {
                    // Front line at ±16.6 facing the centre, with the body running outward. The
                    // depth is capped at 22.9 - 16.6 - 0.4 = 5.9, so these houses stop 0.4 m short
                    // of the ±22.9 line. The walk runs only from -16.6 to 16.6.
                    HouseRow(b, props, alongZ, sx * mLine, -sx, sLine - mLine - 0.4f, 5.6f, inside, -mLine, mLine);
                }
            }

            // Rows either side of the two central streets, then the outer rows back to back.
            foreach (float side in new float[] { -1f, 1f })
            {
                // facingSign -side puts the back edge at side * (4.6 + d), so each house runs
                // outward from the street and faces it.
                HouseRow(b, props, true, side * mDepth, -side, 9f, 5.4f, inside);
                HouseRow(b, props, false, side * sDepth, -side, 9f, 5.4f, inside);
            }
            foreach (float sx in new float[] { -1f, 1f })
            {
                foreach (bool alongZ in new[] { true, false })
                {
                    // These rows face outward from ±22.9 with their bodies toward the centre. The
                    // rows on the next line face inward from ±27.1 with their bodies outward. Both
                    // therefore front onto the 4.2 m strip between the two lines.
                    HouseRow(b, props, alongZ, sx * sLine, sx, 8.8f, 4.4f, inside);
                    HouseRow(b, props, alongZ, sx * store, -sx, 8.4f, 4.2f, inside);
                }
            }

            // Runs last, so the lots only take ground that the rings and rows left free.
            BuildBackLots(b, props, inside);
        }

        /// <summary>
        /// Tests only the four corners against the town outline, each with the same margin.
        /// </summary>
        private bool InsideTown(SiegeRect r, float margin)
            => TownLayout.Inside(false, r.MinX, r.MinZ, margin)
                && TownLayout.Inside(false, r.MinX, r.MaxZ, margin)
                && TownLayout.Inside(false, r.MaxX, r.MinZ, margin)
                && TownLayout.Inside(false, r.MaxX, r.MaxZ, margin);

        /// <summary>A row of houses with their fronts on a line, walked along the row; each house
        /// shrinks until it fits inside the town and off every blocked spot, or the walk steps
        /// on by a metre.</summary>
        private void HouseRow(Batch b, Batch props, bool alongZ, float line, float facingSign,
            float maxDepth, float minHeight, float inside, float from = float.MinValue, float to = float.MaxValue)
        {
            // The walk is clamped both to the town square (±inside) and to the optional from/to
            // bounds.
            float pos = Mathf.Max(-inside, from);
            while (pos < Mathf.Min(inside, to))
            {
                // _houses only advances when a house is placed, so a failed position retries the
                // same seed one metre further on.
                int seed = TownSeed(1000 + _houses);
                // Width 5.4–8.4 m. Depth 6.4–9.2 m, cut to maxDepth.
                float width = 5.4f + Hash(seed, 5) * 3f;
                float depth = Mathf.Min(maxDepth, 6.4f + Hash(seed, 6) * 2.8f);
                bool found = false;
                float w;
                float d = 0f;
                SiegeRect rc = default(SiegeRect);
                // Tries widths down to 4.8 m in 1.2 m steps and, for each width, depths down to 5
                // m in 1 m steps. Width is kept as long as possible before it is given up. The
                // first size that fits ends both loops.
                for (w = width; w >= 4.8f && !found; w -= 1.2f)
                {
                    for (d = depth; d >= 5f && !found; d--)
                    {
                        // A size that would run past 'to' is skipped, which keeps the innermost
                        // rows from crossing their end line.
                        if (pos + w > to)
                        {
                            continue;
                        }

                        float back = line - facingSign * d;
                        rc = alongZ
                            ? new SiegeRect(Mathf.Min(line, back), Mathf.Max(line, back), pos, pos + w)
                            : new SiegeRect(pos, pos + w, Mathf.Min(line, back), Mathf.Max(line, back));
                        found = InsideTown(rc, InnerMargin) && !Blocked(rc);
                    }
                }

                if (!found)
                {
                    // No size fits here, so the walk advances by one metre and tries again.
                    pos++;
                    continue;
                }

                // Undo the last step of both loops — the size that fitted.
                w += 1.2f;
                // Each for loop runs its decrement once more after found turns true. Without these
                // two lines, HouseAt would draw a house 1.2 m narrower and 1 m shallower than the
                // rc passed to Solid.
                d++;
                _houses++;
                // The front faces along x when the row runs along z, and along z otherwise.
                Vector3 facing = alongZ ? V(facingSign, 0f, 0f) : V(0f, 0f, facingSign);
                float h = minHeight + Hash(seed, 7) * 2.6f;
                Solid("House", rc, h);
                HouseAt(b, V(rc.CenterX, 0f, rc.CenterZ), w, d, h, facing, seed);
                // About 30% of houses wider than 6.8 m get stores. They are set on the front face,
                // 1.45 m in from the far end of the house.
                if (Hash(seed, 8) < 0.3f && w > 6.8f)
                {
                    Vector3 along = alongZ ? Vector3.forward : Vector3.right;
                    StoresAgainst(props, V(rc.CenterX, 0f, rc.CenterZ) + facing * (d * 0.5f) + along * (w * 0.5f - 1.45f),
                        facing, Hash(seed, 10) < 0.5f ? 0 : 1, seed);
                }

                // Usually a gap of 0.15–0.55 m before the next house, but with about a 12% chance
                // a 2.6 m alley.
                pos += w + (Hash(seed, 11) < 0.12f ? 2.6f : 0.15f + Hash(seed, 12) * 0.4f);
            }
        }

        /// <summary>Barrels (0), crates (1) or a wood pile against a house front, turned to face
        /// out from the wall.</summary>
        private void StoresAgainst(Batch props, Vector3 wallPoint, Vector3 outward, int kind, int seed)
        {
            // The pile is built in local space, with +z as the outward direction, and then rotated
            // into place as a whole.
            Batch stack = new Batch();
            if (kind == 0)
            {
                Barrels(stack, V(0f, 0f, 0.48f), seed);
            }
            else if (kind == 1)
            {
                Crates(stack, V(-0.4f, 0f, 0.55f), seed);
            }
            else
            {
                // Any kind other than 0 or 1 gives a wood pile. BuildRingHouses passes 2 for this.
                WoodPile(stack, V(0f, 0f, 0.8f), seed);
            }

            // LookRotation turns local +z onto outward, so the local z offsets above push each
            // pile out from the wall.
            Quaternion rot = Quaternion.LookRotation(outward, Vector3.up);
            EmitRotated(props, stack, wallPoint, rot);
            // One 2.6 × 1.2 × 1.4 m box covers whichever pile was drawn. Its centre is 0.72 m out
            // from the wall and 0.6 m up.
            RotatedBoxCollider("Stores", wallPoint + outward * 0.72f + V(0f, 0.6f, 0f), V(2.6f, 1.2f, 1.4f), rot, null);
        }

        private void BuildRingHouses(Batch b, Batch props, bool outerRing)
        {
            // Houses follow each wall side between its corners; the side at 13 is left open.
            float inset = 3f;
            // Clearance kept beside the gate corners. It is 5 m for stone towns and 4.8 m
            // otherwise.
            float gateClear = Stone ? 5f : 4.8f;
            // The inner ring starts RingHouseDepth + 4 m further in than the outer ring, which
            // leaves a 4 m lane between the two rings.
            float offset = outerRing ? inset + 0.2f : inset + 0.2f + RingHouseDepth + 4f;
            float depth = outerRing ? RingHouseDepth : InnerRingDepth;
            // The outline has 28 sides, with corners from TownLayout.Corner.
            for (int side = 0; side < 28; side++)
            {
                if (side == 13)
                {
                    continue;
                }

                Vector3 start = TownLayout.Corner(Castle, side, offset);
                Vector3 end = TownLayout.Corner(Castle, side + 1, offset);
                Vector3 dir = end - start;
                float length = dir.magnitude;
                dir /= length;
                // Inward is taken from the side's midpoint toward the origin, so the town is
                // assumed to be centred at (0, 0).
                Vector3 inward = -Vector3.Lerp(start, end, 0.5f).normalized;
                float endClear = outerRing ? 0.8f : 0.95f;
                // On the outer ring, the wider gate clearance applies at every fourth corner. Side
                // 0 starts gateClear in, and side 3 ends gateClear short of its end corner.
                float first = outerRing && side % 4 == 0 ? gateClear : endClear;
                float last = length - (outerRing && (side + 1) % 4 == 0 ? gateClear : endClear);

                float t = first;
                while (true)
                {
                    int seed = TownSeed(3000 + _houses);
                    float width = 5.2f + Hash(seed, 1) * 2.6f;
                    // A house that would overrun the side is cut to the space left. When that
                    // space is under 4.2 m the side is finished.
                    if (t + width > last)
                    {
                        width = last - t;
                        if (width < 4.2f)
                        {
                            break;
                        }
                    }

                    Vector3 centre = start + dir * (t + width * 0.5f) + inward * (depth * 0.5f);
                    // Outer-ring houses face inward and inner-ring houses face outward, so both
                    // rings front onto the lane between them.
                    Vector3 facing = outerRing ? inward : -inward;
                    Footprint house = new Footprint(centre, dir, width, depth);
                    // Counted even when blocked, so the seeds keep advancing past skipped spots.
                    _houses++;
                    if (!Blocked(house))
                    {
                        // Ring houses lie at an angle, so they are kept as rotated footprints in
                        // _townTurned rather than passed to Solid as axis-aligned rects.
                        _townTurned.Add(house);
                        float h = (outerRing ? 4f : 4.4f) + Hash(seed, 2) * (outerRing ? 1.8f : 2.4f);
                        HouseAt(b, centre, width, depth, h, facing, seed);
                        // The box is centred at half height and turned to match the house.
                        RotatedBoxCollider("House", centre + V(0f, h * 0.5f, 0f), V(width, h, depth),
                            Quaternion.LookRotation(-facing), null);
                        // About 25% of houses wider than 6.8 m get a wood pile (kind 2) or barrels
                        // (kind 0) against the front.
                        if (Hash(seed, 3) < 0.25f && width > 6.8f)
                        {
                            StoresAgainst(props, centre + facing * (depth * 0.5f) + dir * (width * 0.5f - 1.45f),
                                facing, Hash(seed, 4) < 0.5f ? 2 : 0, seed);
                        }
                    }

                    // Leaves a 0.2 m gap between houses, plus a 2.6 m alley with about a 10%
                    // chance.
                    t += width + 0.2f + (Hash(seed, 5) < 0.1f ? 2.6f : 0f);
                }
            }
        }

        private void BuildBackLots(Batch b, Batch props, float inside)
        {
            // k counts the lots placed. It carries on into the shed pass, so both passes draw new
            // seeds.
            int k = 0;
            // Cottages, kitchen gardens and yard trees wherever a lot still fits with a gap round it.
            for (float gz = -inside; gz < inside; gz++)
            {
                for (float gx = -inside; gx < inside; gx++)
                {
                    int seed = TownSeed(5000 + k);
                    float pick = Hash(seed, 1);
                    // 55% cottages, 5.2–7.6 × 5–7.2 m. The gardens and yards are 5.5–9 × 5–8 m.
                    float span = pick < 0.55f ? 5.2f + Hash(seed, 2) * 2.4f : 5.5f + Hash(seed, 2) * 3.5f;
                    float deep = pick < 0.55f ? 5f + Hash(seed, 3) * 2.2f : 5f + Hash(seed, 3) * 3f;
                    SiegeRect lot = default(SiegeRect);
                    bool found = false;
                    for (float w = span; w >= 5f && !found; w -= 0.8f)
                    {
                        for (float d = deep; d >= 4.8f && !found; d -= 0.8f)
                        {
                            lot = new SiegeRect(gx, gx + w, gz, gz + d);
                            // The lot must be free with a 0.3 m border on every side, so the lots
                            // never touch each other or the streets.
                            found = InsideTown(lot, InnerMargin)
                                && !Blocked(new SiegeRect(lot.MinX - 0.3f, lot.MaxX + 0.3f, lot.MinZ - 0.3f, lot.MaxZ + 0.3f));
                        }
                    }

                    if (!found)
                    {
                        continue;
                    }

                    // The size is read back from lot, because w and d have already stepped past
                    // the size that fitted.
                    float lotWidth = lot.MaxX - lot.MinX;
                    float lotDepth = lot.MaxZ - lot.MinZ;
                    k++;
                    Vector3 c = V(lot.CenterX, 0f, lot.CenterZ);
                    if (pick < 0.55f)
                    {
                        Vector3 face = OpenSide(lot, c);
                        float h = 4f + Hash(seed, 4) * 2.2f;
                        // A house facing along x has its width running along z, so the lot's two
                        // sides are swapped for HouseAt.
                        bool sideways = face.x != 0f;
                        Solid("House", lot, h);
                        HouseAt(b, c, sideways ? lotDepth : lotWidth, sideways ? lotWidth : lotDepth, h, face, seed);
                    }
                    else if (pick < 0.8f)
                    {
                        Block(lot);
                        KitchenGarden(props, lot, seed);
                    }
                    else
                    {
                        // A tree in the yard, a hay stack and a wood pile in its corners.
                        Block(lot);
                        PlantTree(props, c, 5f + Hash(seed, 5) * 3f, seed);
                        BoxCollider("Yard tree", c + V(0f, 2f, 0f), V(0.8f, 4f, 0.8f), null);
                        HayStack(props, V(lot.MinX + 1.3f, 0f, lot.MinZ + 1.3f), seed);
                        WoodPile(props, V(lot.MaxX - 1.4f, 0f, lot.MaxZ - 1.2f), seed);
                        BoxCollider("Yard stores", V(lot.MinX + 1.3f, 1f, lot.MinZ + 1.3f), V(2f, 2f, 2f), null);
                    }
                }
            }

            // Then sheds and store heaps in whatever small gaps are left.
            for (float gz = -inside; gz < inside; gz++)
            {
                for (float gx = -inside; gx < inside; gx++)
                {
                    int seed = TownSeed(7000 + k);
                    // Sheds and store heaps are 3.6–4.8 × 3.4–4.6 m and are tried at one size
                    // only.
                    float w = 3.6f + Hash(seed, 2) * 1.2f;
                    float d = 3.4f + Hash(seed, 3) * 1.2f;
                    SiegeRect lot = new SiegeRect(gx, gx + w, gz, gz + d);
                    if (!InsideTown(lot, InnerMargin)
                        || Blocked(new SiegeRect(lot.MinX - 0.3f, lot.MaxX + 0.3f, lot.MinZ - 0.3f, lot.MaxZ + 0.3f)))
                    {
                        continue;
                    }

                    k++;
                    Vector3 c = V(lot.CenterX, 0f, lot.CenterZ);
                    // Half become sheds. The rest hold wood (30%), hay (25%), barrels (25%) or
                    // crates (20%) inside a blocked square.
                    if (Hash(seed, 1) < 0.5f)
                    {
                        Vector3 face = OpenSide(lot, c);
                        bool sideways = face.x != 0f;
                        Solid("Shed", lot, 2.8f);
                        HouseAt(b, c, sideways ? d : w, sideways ? w : d, 2.6f + Hash(seed, 4) * 0.6f, face, seed);
                    }
                    else
                    {
                        Block(lot);
                        float kind = Hash(seed, 5);
                        if (kind < 0.3f)
                        {
                            WoodPile(props, c, seed);
                        }
                        else if (kind < 0.55f)
                        {
                            HayStack(props, c, seed);
                        }
                        else if (kind < 0.8f)
                        {
                            Barrels(props, c, seed);
                        }
                        else
                        {
                            Crates(props, c, seed);
                        }

                        BoxCollider("Stores", c + V(0f, 0.8f, 0f), V(2f, 1.6f, 2f), null);
                    }
                }
            }
        }

        /// <summary>The side a lot's door should face: toward the town centre if the strip in
        /// front of it is free, else the first free side, else the centre anyway.</summary>
        private Vector3 OpenSide(SiegeRect lot, Vector3 c)
        {
            // Takes the dominant axis toward the origin. For c = (10, 0, -4) this is (-1, 0, 0),
            // and the other sides are then tried as (0, 0, -1), (0, 0, 1) and (1, 0, 0).
            // Mathf.Sign returns 1 for zero, so a lot centred on an axis still gets a direction.
            Vector3 toCentre = Mathf.Abs(c.x) > Mathf.Abs(c.z)
                ? V(-Mathf.Sign(c.x), 0f, 0f) : V(0f, 0f, -Mathf.Sign(c.z));
            foreach (Vector3 dir in new Vector3[] { toCentre, V(toCentre.z, 0f, toCentre.x), V(-toCentre.z, 0f, -toCentre.x), -toCentre })
            {
                // The strip is 2.5 m deep and lies just outside the lot edge on the chosen side.
                SiegeRect strip = dir.x > 0f ? new SiegeRect(lot.MaxX, lot.MaxX + 2.5f, lot.MinZ, lot.MaxZ)
                    : dir.x < 0f ? new SiegeRect(lot.MinX - 2.5f, lot.MinX, lot.MinZ, lot.MaxZ)
                    : dir.z > 0f ? new SiegeRect(lot.MinX, lot.MaxX, lot.MaxZ, lot.MaxZ + 2.5f)
                    : new SiegeRect(lot.MinX, lot.MaxX, lot.MinZ - 2.5f, lot.MinZ);
                if (!Occupied(strip))
                {
                    return dir;
                }
            }

            return toCentre;
        }

        /// <summary>A fenced plot of bedded rows on bare earth, a gap in one side of the fence,
        /// and now and then a scarecrow in the middle.</summary>
        private void KitchenGarden(Batch b, SiegeRect r, int seed)
        {
            // The bare earth is inset 0.2 m from the fence and raised 0.05 m off the ground.
            Face(b, SiegeMat.Mud, Vector3.up, V(r.MinX + 0.2f, 0.05f, r.MinZ + 0.2f), V(r.MinX + 0.2f, 0.05f, r.MaxZ - 0.2f),
                V(r.MaxX - 0.2f, 0.05f, r.MaxZ - 0.2f), V(r.MaxX - 0.2f, 0.05f, r.MinZ + 0.2f));
            bool rowsAlongX = Hash(seed, 6) < 0.5f;
            SiegeMat crop = _options.Snow ? SiegeMat.SnowyGrass : Hash(seed, 7) < 0.5f ? SiegeMat.Leaves : SiegeMat.Grass;
            if (rowsAlongX)
            {
                // Beds are 0.9 m apart, starting 0.9 m in and stopping 0.6 m short of the far
                // edge. A 6 m plot gets five beds.
                for (float z = r.MinZ + 0.9f; z < r.MaxZ - 0.6f; z += 0.9f)
                {
                    Box(b, crop, V(r.CenterX, 0.2f, z), V(r.MaxX - r.MinX - 1.2f, 0.32f, 0.42f), false);
                }
            }
            else
            {
                for (float x = r.MinX + 0.9f; x < r.MaxX - 0.6f; x += 0.9f)
                {
                    Box(b, crop, V(x, 0.2f, r.CenterZ), V(0.42f, 0.32f, r.MaxZ - r.MinZ - 1.2f), false);
                }
            }

            Vector3[] corners = { V(r.MinX, 0f, r.MinZ), V(r.MinX, 0f, r.MaxZ), V(r.MaxX, 0f, r.MaxZ), V(r.MaxX, 0f, r.MinZ) };
            for (int side = 0; side < 4; side++)
            {
                Vector3 from = corners[side];
                Vector3 to = corners[(side + 1) % 4];
                float length = Vector3.Distance(from, to);
                // At least two gaps per side, each at most 1.6 m. A 6 m side gets ceil(3.75) = 4
                // gaps, so 5 posts 1.5 m apart. The corner posts are drawn by both of the sides
                // that meet there.
                int posts = Mathf.Max(2, Mathf.CeilToInt(length / 1.6f));
                for (int n = 0; n <= posts; n++)
                {
                    Vector3 p = Vector3.Lerp(from, to, (float)n / posts);
                    Beam(b, SiegeMat.Timber, p, p + V(0f, 1.05f, 0f), 0.08f, 0.08f);
                }

                // One side, picked by the seed, has its rails broken between 40% and 60% of its
                // length.
                bool gate = side == (int)(Hash(seed, 8) * 4f);
                Vector3 gateFrom = Vector3.Lerp(from, to, 0.4f);
                Vector3 gateTo = Vector3.Lerp(from, to, 0.6f);
                foreach (float rail in new float[] { 0.45f, 0.9f })
                {
                    if (gate)
                    {
                        Beam(b, SiegeMat.Timber, from + V(0f, rail, 0f), gateFrom + V(0f, rail, 0f), 0.05f, 0.05f);
                        Beam(b, SiegeMat.Timber, gateTo + V(0f, rail, 0f), to + V(0f, rail, 0f), 0.05f, 0.05f);
                    }
                    else
                    {
                        Beam(b, SiegeMat.Timber, from + V(0f, rail, 0f), to + V(0f, rail, 0f), 0.05f, 0.05f);
                    }
                }
            }

            // About 35% of gardens get a scarecrow: a post, a crossbar, a canvas body and a hay
            // hat.
            if (Hash(seed, 9) < 0.35f)
            {
                Vector3 s = V(r.CenterX, 0f, r.CenterZ);
                Beam(b, SiegeMat.Timber, s, s + V(0f, 1.9f, 0f), 0.08f, 0.08f);
                Beam(b, SiegeMat.Timber, s + V(-0.7f, 1.4f, 0f), s + V(0.7f, 1.4f, 0f), 0.06f, 0.06f);
                RotatedBox(b, SiegeMat.Canvas, s + V(0f, 1.25f, 0f), V(0.5f, 0.7f, 0.25f), Quaternion.identity);
                Frustum(b, SiegeMat.Hay, s + V(0f, 1.7f, 0f), 0.38f, 0.05f, 0.32f, 8, false, false, 0f);
            }

            // One box covers the whole plot up to fence height.
            BoxCollider("Garden fence", V(r.CenterX, 0.55f, r.CenterZ), V(r.MaxX - r.MinX, 1.1f, r.MaxZ - r.MinZ), null);
        }

        /// <summary>Lantern posts in pairs along the main street up to the keep, with a string
        /// of pennants between each pair; none near the middle crossing.</summary>
        private void BuildStreetFurniture(Batch props, Batch cloth)
        {
            // Pairs are placed every 13 m along the street, from 12 m inside the wall to 10 m
            // before KeepFront.
            for (float z = -(TownLayout.Apothem(false) - 3f) + 12f; z < KeepFront - 10f; z += 13f)
            {
                // Skips the stretch within 18 m of the middle crossing.
                if (Mathf.Abs(z) < 18f)
                {
                    continue;
                }

                foreach (float side in new float[] { -1f, 1f })
                {
                    // Posts stand at x = ±3.55. Each arm and lantern reach 0.6 m toward the
                    // street's centre line.
                    Vector3 foot = V(side * 3.55f, 0f, z);
                    Log(props, SiegeMat.Timber, foot, foot + V(0f, 5.2f, 0f), 0.09f, 6, false, default(SiegeMat?));
                    Frustum(props, SiegeMat.Timber, foot + V(0f, 5.2f, 0f), 0.1f, 0.02f, 0.16f, 6, false, false, 0f);
                    Frustum(props, SiegeMat.Iron, foot + V(0f, 5.2f - 0.32f, 0f), 0.13f, 0.13f, 0.14f, 8, true, true, 0f);
                    Beam(props, SiegeMat.Timber, foot + V(0f, 3.4f, 0f), foot + V(-side * 0.6f, 3.4f, 0f), 0.07f, 0.07f);
                    Frustum(props, SiegeMat.Iron, foot + V(-side * 0.6f, 2.85f, 0f), 0.14f, 0.18f, 0.5f, 6, true, true, 0f);
                    Frustum(props, SiegeMat.Gold, foot + V(-side * 0.6f, 2.95f, 0f), 0.09f, 0f, 0.3f, 6, false, false, 0f);
                    BoxCollider("Lantern", foot + V(0f, 2.6f, 0f), V(0.3f, 5.2f, 0.3f), null);
                }

                float half = 3.55f;
                // Pennants hang between the two posts at 4.95 m. The row's z, cast to an int,
                // serves as the seed.
                Pennants(cloth, V(-half, 4.95f, z), V(half, 4.95f, z), 0.45f, 1.1f, (int)z);
            }
        }

        /// <summary>The castle yard: the gate passage kept clear, the keep hall, a gaol, barracks,
        /// stables, chapel, smithy and well, a drill line of dummies, archery butts, stores and a
        /// cart, then a ring of houses along the curtain wall.</summary>
        private void BuildCastleCourtyard()
        {
            Batch buildings = new Batch();
            Batch cloth = new Batch();
            Batch props = new Batch();
            float inside = TownLayout.Apothem(true) - 3f;
            // Keeps the gate passage clear: 8 m wide from beyond the wall up to z = 4, where the
            // hall front begins.
            Block(new SiegeRect(-4f, 4f, -inside - 4f, 4f));
            // A wider 18 m apron just inside the gate.
            Block(new SiegeRect(-9f, 9f, -inside - 4f, -inside + 8f));

            SiegeRect hall = new SiegeRect(-11f, 11f, 4f, 22f);
            KeepHall(buildings, hall, Stone ? 20 : 10);
            Gaol(buildings, new SiegeRect(19f, 27f, 9f, 19f), false);
            foreach (float side in new float[] { -1f, 1f })
            {
                // A guard stands on each side of the hall front facing -z, toward the gate.
                Post(TownPostKind.Guard, V(side * 3.1f, 0f, 2.5f), Vector3.back);
                FlagPole(cloth, V(side * 10f, 0f, -2f), 8f, 1.8f, Vector3.back);
                Spot(V(side * 6.5f, 0f, -0.5f), Vector3.forward, false);
            }

            SiegeRect barracks = new SiegeRect(-31f, -21f, -14f, 10f);
            Solid("Barracks", barracks, 5.5f);
            HouseFacing(buildings, barracks, 5.5f, Vector3.right, TownSeed(201));

            SiegeRect stables = new SiegeRect(21f, 31f, -16f, 6f);
            Solid("Stables", stables, 4f);
            Stables(buildings, props, stables);

            SiegeRect chapel = new SiegeRect(-28f, -18f, 13f, 26f);
            Solid("Chapel", chapel, 9f);
            Temple(buildings, chapel, Vector3.back);
            Post(TownPostKind.Priest, V(chapel.CenterX, 0f, chapel.MinZ - 1.4f), Vector3.back);
            Spot(V(chapel.CenterX + 2.4f, 0f, chapel.MinZ - 2.2f), Vector3.forward, false);

            SiegeRect smithy = new SiegeRect(10f, 20f, -31f, -23f);
            Smithy(buildings, props, smithy);
            Spot(V(smithy.MaxX + 1.6f, 0f, smithy.CenterZ + 1.5f), Vector3.left, false);

            SiegeRect well = RectAt(-9f, -9f, 3.2f, 3.2f);
            Solid("Well", well, 3f);
            Well(props, well);
            // Four spots stand on the diagonals, 3.3 m from the well centre, each facing the well.
            foreach (Vector3 o in new Vector3[] { V(1f, 0f, 1f), V(-1f, 0f, 1f), V(1f, 0f, -1f), V(-1f, 0f, -1f) })
            {
                Spot(V(-9f, 0f, -9f) + o.normalized * 3.3f, -o, false);
            }

            Spot(V(stables.MinX - 1.6f, 0f, stables.CenterZ), Vector3.right, false);

            for (int i = 0; i < 4; i++)
            {
                Vector3 dummy = V(-18f + i * 3.2f, 0f, -24f);
                TrainingDummy(props, dummy);
                BoxCollider("Training dummy", dummy + V(0f, 1f, 0f), V(0.5f, 2f, 0.5f), null);
                Post(TownPostKind.Drill, dummy + V(0f, 0f, -1.6f), Vector3.forward);
            }

            foreach (float x in new float[] { -22f, -17f })
            {
                Vector3 butt = V(x, 0f, -6f);
                Frustum(props, SiegeMat.Hay, butt, 0.9f, 0.8f, 1.2f, 10, true, false, 0f);
                Disc(props, SiegeMat.Canvas, SiegeMat.Cloth, butt + V(0f, 1.6f, -0.05f), Vector3.back, 0.55f, 12);
                Beam(props, SiegeMat.Timber, butt + V(0f, 0f, 0.3f), butt + V(0f, 1.6f, 0.3f), 0.1f, 0.1f);
                BoxCollider("Archery butt", butt + V(0f, 0.8f, 0f), V(1.8f, 1.6f, 1.8f), null);
            }

            // Store piles are placed only where nothing blocks a 3 × 2 m rect. Even integer x
            // gives barrels (-6, 6, -16) and odd gives crates (13).
            foreach (Vector3 s in new Vector3[] { V(-6f, 0f, -16f), V(6f, 0f, -12f), V(13f, 0f, 9f), V(-16f, 0f, 13f) })
            {
                if (Blocked(RectAt(s.x, s.z, 3f, 2f)))
                {
                    continue;
                }

                if ((int)s.x % 2 == 0)
                {
                    Barrels(props, s, (int)s.z);
                    BoxCollider("Stores", s + V(0f, 0.5f, 0.2f), V(2.6f, 1f, 1.3f), null);
                }
                else
                {
                    Crates(props, s, (int)s.x);
                    BoxCollider("Stores", s + V(0.4f, 0.6f, 0f), V(1.8f, 1.2f, 1f), null);
                }

                // Blocked after placing, so the ring houses added below keep off the piles.
                Block(RectAt(s.x, s.z, 3f, 2f));
            }

            Cart(props, V(8f, 0f, -6f), 3);
            BoxCollider("Cart", V(8f, 0.8f, -6.6f), V(2.2f, 1.6f, 3.4f), null);
            Spot(V(-15.2f, 0f, -27.5f), Vector3.forward, false);
            Spot(V(-10.5f, 0f, -27.5f), Vector3.forward, false);

            // The castle gets only the ring along the curtain wall, with its seeds restarted from
            // zero.
            _houses = 0;
            BuildRingHouses(buildings, props, true);
            Emit("Castle buildings", buildings, Root.transform, true, true);
            Emit("Castle cloth", cloth, Root.transform, true, true);
            Emit("Castle props", props, Root.transform, true, false);
        }

        /// <summary>An open-fronted stable: a back wall, posts and plank stall dividers under one
        /// roof, and hay along the back.</summary>
        private void Stables(Batch b, Batch props, SiegeRect r)
        {
            float wallHeight = 3.4f;
            // A back wall 0.8 m thick along the MaxX edge. The MinX side stays open.
            Block(b, Stone ? SiegeMat.Stone : SiegeMat.Plaster, V(r.MaxX - 0.8f, 0f, r.MinZ), V(r.MaxX, wallHeight, r.MaxZ), false);
            // Posts and plank dividers every 3.6 m along z. Each divider runs from 2.2 m in to the
            // back wall.
            for (float z = r.MinZ + 0.2f; z <= r.MaxZ - 0.1f; z += 3.6f)
            {
                Beam(b, SiegeMat.Timber, V(r.MinX + 0.3f, 0f, z), V(r.MinX + 0.3f, wallHeight, z), 0.25f, 0.25f);
                Block(b, SiegeMat.Planks, V(r.MinX + 2.2f, 0f, z - 0.06f), V(r.MaxX - 0.8f, 1.5f, z + 0.06f), false);
            }

            // The roof overhangs 0.7 m on each side in x and 0.5 m in z.
            Roof(b, Stone ? SiegeMat.Slate : SiegeMat.Thatch, V(r.CenterX, wallHeight, r.CenterZ),
                r.MaxX - r.MinX + 1.4f, r.MaxZ - r.MinZ + 1f, 2.2f, true, RoofSnow, true);
            for (float z = r.MinZ + 2f; z < r.MaxZ - 1f; z += 3.6f)
            {
                HayStack(props, V(r.MaxX - 2f, 0f, z), (int)z);
            }
        }

        /// <summary>
        /// A post, a crossbar for arms, a hay body and a canvas head.
        /// </summary>
        private static void TrainingDummy(Batch b, Vector3 foot)
        {
            Beam(b, SiegeMat.Timber, foot, foot + V(0f, 1.9f, 0f), 0.14f, 0.14f);
            Beam(b, SiegeMat.Timber, foot + V(-0.7f, 1.35f, 0f), foot + V(0.7f, 1.35f, 0f), 0.1f, 0.1f);
            Frustum(b, SiegeMat.Hay, foot + V(0f, 0.8f, 0f), 0.28f, 0.3f, 0.7f, 8, true, false, 0f);
            Rock(b, SiegeMat.Canvas, foot + V(0f, 1.85f, 0f), V(0.2f, 0.14f, 0.2f), 5);
        }

        /// <summary>Ground height outside the town: flat up to 70 m past the wall, then rolling
        /// hills (kept low in front of the southern approach), and mountains far out.</summary>
        private float TownHillHeight(float x, float z)
        {
            float dist = Mathf.Sqrt(x * x + z * z);
            // Distance past a band that stays flat for 70 m beyond the town radius.
            float past = dist - (TownLayout.Radius(Castle) + 70f);
            if (past <= 0f)
            {
                return 0f;
            }

            // Maps world coordinates in ±2000 m to the 0–1 range for the noise.
            float u = (x + 2000f) / 4000f;
            float v = (z + 2000f) / 4000f;
            int seed = _town?.Seed ?? 0;
            // The hills fade in over the first 170 m past the flat band.
            float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(past / 170f));
            float noise = SiegeTextures.Fbm(u, v, 16, 4, 931 + seed);
            // South of the town (z < 0) the hills are held at zero within 10 m of x = 0, and reach
            // full height only 80 m out.
            float approach = z < 0f ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Mathf.Abs(x) - 10f) / 70f)) : 1f;
            // Amplitude grows by 0.075 m per metre past the band, up to 2 + 420 × 0.075 = 33.5 m,
            // and is scaled by 0.35–1.55 with the noise.
            float hills = rise * approach * (2f + Mathf.Min(past, 420f) * 0.075f) * (0.35f + noise * 1.2f);
            // Mountains fade in between 470 m and 750 m from the centre. The cubed ridge term
            // keeps most of them near the 35 m base, with rare peaks up to 210 m.
            float far = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((dist - 470f) / 280f));
            float ridge = 1f - Mathf.Abs(SiegeTextures.Fbm(u, v, 3, 4, 933 + seed) * 2f - 1f);
            return hills + far * (35f + 175f * ridge * ridge * ridge);
        }

        private Vector3 TownHillNormal(float x, float z)
        {
            // Central differences over a 6 m span, which is why y is 6 below: (-dx, 6, -dz) is the
            // height slope's normal scaled by 6.
            float dx = TownHillHeight(x + 3f, z) - TownHillHeight(x - 3f, z);
            float dz = TownHillHeight(x, z + 3f) - TownHillHeight(x, z - 3f);
            return V(-dx, 6f, -dz).normalized;
        }

        /// <summary>The country round the town as a polar mesh out to 1100 m: rings close in go to
        /// the near batch, the rest is emitted on its own. High ground turns to rock, then snow.</summary>
        private void BuildTownCountry(Batch near)
        {
            Batch distant = new Batch();
            float start = TownLayout.Radius(Castle) - 2f;
            List<float> radii = new List<float>();
            // Rings are 9 m apart out to 330 m, 22 m apart out to 620 m, and 50 m apart beyond
            // that. A last ring is added at exactly 1100 m.
            for (float r = start; r < 1100f; r += r < 330f ? 9f : r < 620f ? 22f : 50f)
            {
                radii.Add(r);
            }

            radii.Add(1100f);
            // Spoke 112 lands at 2π, back on spoke 0, so the seam closes with matching vertices.
            float[,] heights = new float[113, radii.Count];

            Vector3 Point(int spoke, int ring)
            {
                float angle = spoke * Mathf.PI * 2f / 112f;
                return V(Mathf.Sin(angle) * radii[ring], heights[spoke, ring], Mathf.Cos(angle) * radii[ring]);
            }

            for (int spoke = 0; spoke <= 112; spoke++)
            {
                for (int ring = 0; ring < radii.Count; ring++)
                {
                    float angle = spoke * Mathf.PI * 2f / 112f;
                    heights[spoke, ring] = TownHillHeight(Mathf.Sin(angle) * radii[ring], Mathf.Cos(angle) * radii[ring]);
                }
            }

            for (int spoke = 0; spoke < 112; spoke++)
            {
                for (int ring = 0; ring + 1 < radii.Count; ring++)
                {
                    // Quads whose inner ring lies within 360 m go to the near batch.
                    Batch target = radii[ring] < 360f ? near : distant;
                    foreach (int[] tri in new int[][]
                    {
                        new int[] { spoke, ring, spoke, ring + 1, spoke + 1, ring + 1 },
                        new int[] { spoke, ring, spoke + 1, ring + 1, spoke + 1, ring },
                    })
                    {
                        Vector3 p0 = Point(tri[0], tri[1]);
                        Vector3 p1 = Point(tri[2], tri[3]);
                        Vector3 p2 = Point(tri[4], tri[5]);
                        float mean = (p0.y + p1.y + p2.y) / 3f;
                        // Shifts the material thresholds by up to ±25 m per triangle, so the rock
                        // and snow edges are ragged.
                        float jitter = (Hash(tri[0] * 131 + tri[1], tri[2] * 17 + tri[5]) - 0.5f) * 50f;
                        SiegeMat mat = mean + jitter > 165f ? SiegeMat.Snow : mean + jitter > 95f ? SiegeMat.Rock : _ground;
                        float uv = 1f / SiegeTextures.UvScale(mat);
                        // Swaps two corners whenever the triangle's normal points down, so every
                        // triangle faces up.
                        if (Vector3.Cross(p1 - p0, p2 - p0).y < 0f)
                        {
                            Vector3 swap = p1;
                            p1 = p2;
                            p2 = swap;
                        }

                        // UVs are planar world x/z scaled for the material, so textures line up
                        // across triangles.
                        target.Tri(mat, p0, p1, p2,
                            TownHillNormal(p0.x, p0.z), TownHillNormal(p1.x, p1.z), TownHillNormal(p2.x, p2.z),
                            new Vector2(p0.x * uv, p0.z * uv), new Vector2(p1.x * uv, p1.z * uv), new Vector2(p2.x * uv, p2.z * uv));
                    }
                }
            }

            // Only the distant batch is emitted here. The near rings stay in the batch that was
            // passed in.
            Emit("Distant country", distant, Root.transform, false, false);
        }
    }
}
