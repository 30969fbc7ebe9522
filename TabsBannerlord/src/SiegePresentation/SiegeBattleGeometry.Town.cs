using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    /// <summary>
    /// A generated town battle: the houses and back lots, the street furniture, the castle courtyard within the town,
    /// the country around it, the pen, and the gaol cell with its door and night lamps.
    /// </summary>
    public sealed partial class SiegeBattleGeometry : IDisposable
    {
        /// <summary>Whether the scene has a gaol cell, its floor rect, entrance and door front.</summary>
        public bool HasGaol { get; private set; }
        public SiegeRect GaolRect { get; private set; }
        public Vector3 GaolEntrance { get; private set; }
        public Vector3 GaolDoorFront { get; private set; }

        /// <summary>Where a freed prisoner stands once the cell door is open.</summary>
        public Vector3 GaolCellExit { get; private set; }

        /// <summary>True within the gaol cell's floor, 0.2 m in from its edges, in scene-local coordinates.</summary>
        public bool InsideGaol(Vector3 local) => HasGaol && GaolRect.Expanded(-0.2f).Contains(local.x, local.z);

        /// <summary>How far the gaol cell's door stands open, 0 shut to 1 wide open.</summary>
        public float GaolCellOpen { get; private set; }

        /// <summary>Sets how far the gaol cell's door has swung (0 shut .. 1 wide open).</summary>
        public void SetGaolCellDoor(float open)
        {
            // Clamped so the door never turns past shut or past its full swing.
            GaolCellOpen = Mathf.Clamp01(open);
            if (_gaolCellDoor != null)
            {
                // The door turns only about Y, by the swing scaled by the opening; a swing of 90
                // at 0.5 open gives 45 degrees.
                _gaolCellDoor.localRotation = Quaternion.Euler(0f, _gaolCellSwing * GaolCellOpen, 0f);
            }
        }

        /// <summary>Lights the gaol's lamps when <paramref name="gaol"/> is set, and of the alley lamps only the one at index <paramref name="alley"/>.</summary>
        public void SetNightLights(bool gaol, int alley)
        {
            foreach (Light l in GaolLights)
            {
                if (l != null)
                {
                    l.enabled = gaol;
                }
            }
            for (int i = 0; i < AlleyLights.Count; i++)
            {
                if (AlleyLights[i] != null)
                {
                    // An index of -1, or any other outside the list, turns every alley lamp off.
                    AlleyLights[i].enabled = i == alley;
                }
            }
        }
        private void BuildRingHouses(Batch b, Batch props, bool outerRing)
        {
            // Houses along every ring side but side 13; on the outer ring every fourth corner keeps a wider gap.
            float margin = 3f; float gap = Stone ? 5f : 4.8f;
            // The inner ring is set back past a full outer house and a 4 m lane, so the two rings
            // face each other across it.
            float depth = outerRing ? margin + 0.2f : margin + 0.2f + RingHouseDepth + 4f;
            float wallDepth = outerRing ? RingHouseDepth : InnerRingDepth;
            for (int i = 0; i < 28; i++)
            {
                if (i == 13)
                {
                    continue;
                }

                Vector3 c0 = TownLayout.Corner(Castle, i, depth);
                Vector3 c1 = TownLayout.Corner(Castle, i + 1, depth);
                Vector3 span = c1 - c0;
                float len = span.magnitude;
                span /= len;
                // The normal points from the side's midpoint toward the town centre; houses are
                // pushed inward by half their depth so their backs stand on the wall line.
                Vector3 normal = -Vector3.Lerp(c0, c1, 0.5f).normalized;
                float gapHere = outerRing ? ScaffoldHeight : 0.95f;
                // On the outer ring, a side that starts or ends at a corner whose index is a
                // multiple of 4 keeps the wider gap there.
                float gapFrom = outerRing && i % 4 == 0 ? gap : gapHere;
                float gapTo = outerRing && (i + 1) % 4 == 0 ? gap : gapHere;
                float avail = len - gapTo;
                float cursor = gapFrom;
                while (true)
                {
                    int seed = TownSeed(3000 + _houses);
                    float w = 5.2f + Hash(seed, 1) * 2.6f;
                    float d = wallDepth;
                    // The last house on a side shrinks to fit; with avail 20, cursor 16.5 and w 6
                    // it would be 3.5 m, under 4.2, so the side ends.
                    if (cursor + w > avail)
                    {
                        w = avail - cursor;
                        if (w < 4.2f)
                        {
                            break;
                        }
                    }
                    Vector3 centre = c0 + span * (cursor + w * 0.5f) + normal * (d * 0.5f);
                    // Outer houses face the centre; inner houses face outward, toward the lane and
                    // the outer ring.
                    Vector3 face = outerRing ? normal : -normal;
                    Footprint fp = new Footprint(centre, span, w, d);
                    // The counter is raised before the Blocked test, so every candidate spot uses
                    // up its own seed whether or not a house is built there.
                    _houses++;
                    if (!Blocked(fp))
                    {
                        _townTurned.Add(fp);
                        float wh = (outerRing ? 4f : 4.4f) + Hash(seed, 2) * (outerRing ? 1.8f : 2.4f);
                        HouseAt(b, centre, w, d, wh, face, seed);
                        RotatedBoxCollider("House", centre + V(0f, wh * 0.5f, 0f), V(w, wh, d), Quaternion.LookRotation(-face), null); if (Hash(seed, 3) < 0.25f && w > 6.8f)
                        {
                            StoresAgainst(props, centre + face * (d * 0.5f) + span * (w * 0.5f - 1.45f), face, Hash(seed, 4) < 0.5f ? 2 : 0, seed);
                        }
                    }
                    // Each house is followed by a 0.2 m gap, or 2.8 m one time in ten, leaving an
                    // alley.
                    cursor += w + 0.2f + (Hash(seed, 5) < 0.1f ? 2.6f : 0f);
                }
            }
        }

        private void BuildBackLots(Batch b, Batch props, float inside)
        {
            // A grid walk over the town: each free spot takes a house, a kitchen garden, or a yard with a tree and
            // stores; then smaller sheds and store piles fill what is left.
            int placed = 0;
            for (float az = -inside; az < inside; az++)
            {
                for (float bx = -inside; bx < inside; bx++)
                {
                    // The seed comes from the count of placed lots, so grid cells that fail keep
                    // drawing the same seed until one of them is placed.
                    int seed = TownSeed(5000 + placed);
                    float roll = Hash(seed, 1);
                    float d = roll < 0.55f ? 5.2f + Hash(seed, 2) * 2.4f : 5.5f + Hash(seed, 2) * 3.5f;
                    float w = roll < 0.55f ? 5f + Hash(seed, 3) * 2.2f : 5f + Hash(seed, 3) * 3f;
                    SiegeRect lot = default(SiegeRect);
                    bool found = false;
                    // Depth is shrunk in 0.8 m steps down to 5 m, and for each depth the width
                    // down to 4.8 m; a depth of 7.0 tries 7.0, 6.2 and 5.4.
                    for (float dd = d; dd >= 5f && !found; dd -= 0.8f)
                    {
                        for (float ww = w; ww >= 4.8f && !found; ww -= 0.8f)
                        {
                            // Shrink the lot until it lies inside the town with 0.3 m clear of anything placed.
                            lot = new SiegeRect(bx, bx + dd, az, az + ww);
                            found = InsideTown(lot, InnerMargin) && !Blocked(new SiegeRect(lot.MinX - 0.3f, lot.MaxX + 0.3f, lot.MinZ - 0.3f, lot.MaxZ + 0.3f));
                        }
                    }
                    if (!found)
                    {
                        continue;
                    }
                    float ld = lot.MaxX - lot.MinX;
                    float lw = lot.MaxZ - lot.MinZ;
                    placed++; Vector3 c = V(lot.CenterX, 0f, lot.CenterZ);
                    if (roll < 0.55f)
                    {
                        Vector3 face = OpenSide(lot, c);
                        // A door on an x side puts the house's width along z, so the width and
                        // depth passed on follow the lot's extents, not the rolled values.
                        bool along = face.x != 0f;
                        float wh = 4f + Hash(seed, 4) * 2.2f;
                        Solid("House", lot, wh);
                        HouseAt(b, c, along ? lw : ld, along ? ld : lw, wh, face, seed);
                    }
                    else if (roll < 0.8f)
                    {
                        this.Block(lot);
                        KitchenGarden(props, lot, seed);
                    }
                    else
                    {
                        // A yard with a tree, a haystack and a woodpile.
                        this.Block(lot);
                        TabsTree(_townTrees, c, 5f + Hash(seed, 5) * 3f, seed, 2);
                        BoxCollider("Yard tree", c + V(0f, 2f, 0f), V(0.8f, 4f, 0.8f), null);
                        HayStack(props, V(lot.MinX + 1.3f, 0f, lot.MinZ + 1.3f), seed, float.NaN);
                        WoodPile(props, V(lot.MaxX - 1.4f, 0f, lot.MaxZ - 1.2f), seed);
                        BoxCollider("Yard stores", V(lot.MinX + 1.3f, 1f, lot.MinZ + 1.3f), V(2f, 2f, 2f), null);
                    }
                }
            }
            // Smaller sheds and store piles in the gaps between the lots.
            for (float az = -inside; az < inside; az++)
            {
                for (float bx = -inside; bx < inside; bx++)
                {
                    int seed = TownSeed(7000 + placed);
                    float w = 3.6f + Hash(seed, 2) * 1.2f;
                    float d = 3.4f + Hash(seed, 3) * 1.2f;
                    SiegeRect st = new SiegeRect(bx, bx + w, az, az + d);
                    if (!InsideTown(st, InnerMargin) || Blocked(new SiegeRect(st.MinX - 0.3f, st.MaxX + 0.3f, st.MinZ - 0.3f, st.MaxZ + 0.3f)))
                    {
                        continue;
                    }

                    placed++;
                    Vector3 c = V(st.CenterX, 0f, st.CenterZ);
                    if (Hash(seed, 1) < 0.5f)
                    {
                        Vector3 face = OpenSide(st, c);
                        bool along = face.x != 0f;
                        Solid("Shed", st, 2.8f);
                        // As for the lots, a door on an x side takes the z extent as the house
                        // width.
                        HouseAt(b, c, along ? d : w, along ? w : d, 2.6f + Hash(seed, 4) * 0.6f, face, seed);
                    }
                    else
                    {
                        this.Block(st);
                        float kind = Hash(seed, 5);
                        if (kind < 0.3f)
                        {
                            WoodPile(props, c, seed);
                        }
                        else if (kind < 0.55f)
                        {
                            HayStack(props, c, seed, float.NaN);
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

        /// <summary>The side a lot's door faces: toward the town centre if free, else either side, else away; 2.5 m before it must be unoccupied.</summary>
        private Vector3 OpenSide(SiegeRect lot, Vector3 c)
        {
            // The larger of |x| and |z| picks the axis; Mathf.Sign gives 1 for 0, so a lot centred
            // on the origin faces -z.
            Vector3 toCentre = Mathf.Abs(c.x) > Mathf.Abs(c.z)
                ? V(-Mathf.Sign(c.x), 0f, 0f)
                : V(0f, 0f, -Mathf.Sign(c.z));
            // Tried in order: toward the centre, the two sides at right angles to it, then away
            // from it.
            foreach (Vector3 dir in new[] { toCentre, V(toCentre.z, 0f, toCentre.x), V(-toCentre.z, 0f, -toCentre.x), -toCentre })
            {
                SiegeRect front = dir.x > 0f
                    ? new SiegeRect(lot.MaxX, lot.MaxX + 2.5f, lot.MinZ, lot.MaxZ)
                    : dir.x < 0f
                        ? new SiegeRect(lot.MinX - 2.5f, lot.MinX, lot.MinZ, lot.MaxZ)
                        : dir.z > 0f
                            ? new SiegeRect(lot.MinX, lot.MaxX, lot.MaxZ, lot.MaxZ + 2.5f)
                            : new SiegeRect(lot.MinX, lot.MaxX, lot.MinZ - 2.5f, lot.MinZ);
                if (!Occupied(front))
                {
                    return dir;
                }
            }

            // With all four fronts occupied the door still faces the centre.
            return toCentre;
        }

        /// <summary>A fenced kitchen garden: a mud bed with crop rows, a gap in one fence side, sometimes a scarecrow.</summary>
        private void KitchenGarden(Batch b, SiegeRect r, int seed)
        {
            Face(b, SiegeMat.Mud, Vector3.up, V(r.MinX + 0.2f, 0.05f, r.MinZ + 0.2f), V(r.MinX + 0.2f, 0.05f, r.MaxZ - 0.2f), V(r.MaxX - 0.2f, 0.05f, r.MaxZ - 0.2f), V(r.MaxX - 0.2f, 0.05f, r.MinZ + 0.2f));
            bool alongX = Hash(seed, 6) < 0.5f;
            SiegeMat crop = _options.Snow ? SiegeMat.Snow : (Hash(seed, 7) < 0.5f ? SiegeMat.Foliage : SiegeMat.Grass);
            if (VanillaProp != null && !_options.Snow)
            {
                GardenCrops(b, r, alongX, crop, seed);
            }
            else if (alongX)
            {
                // Rows every 0.9 m, stopping 0.6 m short of the far edge; a 6 m side gets five
                // rows.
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

            // The fence: posts every 1.6 m or so, two rails, one side with a gap as the gate.
            Vector3[] corners = { V(r.MinX, 0f, r.MinZ), V(r.MinX, 0f, r.MaxZ), V(r.MaxX, 0f, r.MaxZ), V(r.MaxX, 0f, r.MinZ) };
            for (int side = 0; side < 4; side++)
            {
                Vector3 from = corners[side];
                Vector3 to = corners[(side + 1) % 4];
                // At least two segments per side; a 5 m side gets four segments and five posts,
                // corners posted by both sides.
                int posts = Mathf.Max(2, Mathf.CeilToInt(Vector3.Distance(from, to) / 1.6f));
                for (int k = 0; k <= posts; k++)
                {
                    Vector3 post = Vector3.Lerp(from, to, (float)k / posts);
                    Beam(b, SiegeMat.Timber, post, post + V(0f, 1.05f, 0f), 0.08f, 0.08f);
                }

                // Picks one of the four sides for the gate, the gap running from 40% to 60% of
                // that side.
                bool gate = side == (int)(Hash(seed, 8) * 4f);
                Vector3 gateFrom = Vector3.Lerp(from, to, 0.4f);
                Vector3 gateTo = Vector3.Lerp(from, to, 0.6f);
                foreach (float y in new[] { 0.45f, 0.9f })
                {
                    if (gate)
                    {
                        Beam(b, SiegeMat.Timber, from + V(0f, y, 0f), gateFrom + V(0f, y, 0f), 0.05f, 0.05f);
                        Beam(b, SiegeMat.Timber, gateTo + V(0f, y, 0f), to + V(0f, y, 0f), 0.05f, 0.05f);
                    }
                    else
                    {
                        Beam(b, SiegeMat.Timber, from + V(0f, y, 0f), to + V(0f, y, 0f), 0.05f, 0.05f);
                    }
                }
            }

            if (Hash(seed, 9) < 0.35f)
            {
                // A scarecrow in the middle.
                Vector3 t = V(r.CenterX, 0f, r.CenterZ);
                Beam(b, SiegeMat.Timber, t, t + V(0f, 1.9f, 0f), 0.08f, 0.08f);
                Beam(b, SiegeMat.Timber, t + V(-0.7f, 1.4f, 0f), t + V(0.7f, 1.4f, 0f), 0.06f, 0.06f);
                RotatedBox(b, SiegeMat.Canvas, t + V(0f, 1.25f, 0f), V(0.5f, 0.7f, 0.25f), Quaternion.identity);
                Frustum(b, SiegeMat.Hay, t + V(0f, 1.7f, 0f), 0.38f, 0.05f, 0.32f, 8, false, false);
            }

            // One box covers the whole garden, gate included.
            BoxCollider("Garden fence", V(r.CenterX, 0.55f, r.CenterZ), V(r.MaxX - r.MinX, 1.1f, r.MaxZ - r.MinZ), null);
        }

        private void BuildStreetFurniture(Batch props, Batch cloth)
        {
            // Lantern posts on both sides of the market street, pennants strung across between them.
            for (float along = -(TownLayout.Apothem(false) - 3f) + 12f; along < KeepFront - 10f; along += 13f)
            {
                // No lanterns within 18 m of the centre.
                if (Mathf.Abs(along) < 18f)
                {
                    continue;
                }

                foreach (float side in new[] { -1f, 1f })
                {
                    Vector3 foot = V(side * 3.55f, 0f, along);
                    Log(props, SiegeMat.Timber, foot, foot + V(0f, 5.2f, 0f), 0.09f, 6);
                    Frustum(props, SiegeMat.Timber, foot + V(0f, 5.2f, 0f), 0.1f, 0.02f, 0.16f, 6, false, false);
                    Frustum(props, SiegeMat.Iron, foot + V(0f, 4.88f, 0f), 0.13f, 0.13f, 0.14f, 8, true, true);
                    // The lamp arm reaches toward the middle of the street.
                    Beam(props, SiegeMat.Timber, foot + V(0f, 3.4f, 0f), foot + V(-side * 0.6f, 3.4f, 0f), 0.07f, 0.07f);
                    Frustum(props, SiegeMat.Iron, foot + V(-side * 0.6f, 2.85f, 0f), 0.14f, 0.18f, 0.5f, 6, true, true);
                    Frustum(props, SiegeMat.Gold, foot + V(-side * 0.6f, 2.95f, 0f), 0.09f, 0f, 0.3f, 6);
                    // Only a post with 1.8 m clear around it gets a collider.
                    if (Clearance(foot, 0.15f) >= 1.8f)
                    {
                        BoxCollider("Lantern", foot + V(0f, 2.6f, 0f), V(0.3f, 5.2f, 0.3f));
                    }
                }

                {
                    float poleSide = 3.55f;
                    Pennants(cloth, V(-poleSide, 4.95f, along), V(poleSide, 4.95f, along), 0.45f, 1.1f, (int)along);
                }
            }
        }

        /// <summary>Clear ground around a standing point — how far the nearest placed thing stands off, less the given radius.</summary>
        private float Clearance(Vector3 p, float radius)
        {
            float best = float.MaxValue;
            Vector2 q = new Vector2(p.x, p.z);
            foreach (Footprint f in _townObstacles)
            {
                best = Mathf.Min(best, f.Distance(q));
            }

            // With no obstacles recorded the clearance is very large, so every post gets a
            // collider; it never goes below 0.
            return Mathf.Max(0f, best - radius);
        }

        private void BuildCastleCourtyard()
        {
            Batch b = new Batch();
            Batch cloth = new Batch();
            Batch props = new Batch();
            float apothem = TownLayout.Apothem(true) - 3f;
            // Keep the gate approach and the ground before the gatehouse clear of anything placed.
            Block(new SiegeRect(-4f, 4f, -apothem - 4f, 4f));
            Block(new SiegeRect(-9f, 9f, -apothem - 4f, -apothem + 8f));
            // The keep hall north of the gate.
            SiegeRect hall = new SiegeRect(-11f, 11f, 4f, 22f);
            KeepHall(b, hall, Stone ? 20 : 10);
            // The gaol, east of the hall.
            Gaol(b, new SiegeRect(19f, 27f, 9f, 19f), false);
            // Guards either side of the keep's door, flag poles and spots before it.
            foreach (float s in new[] { -1f, 1f })
            {
                Post(TownPostKind.Guard, V(s * 3.1f, 0f, 2.5f), Vector3.back);
                FlagPole(cloth, V(s * 10f, 0f, -2f), 8f, 1.8f, Vector3.back);
                Spot(V(s * 6.5f, 0f, -0.5f), Vector3.forward, false);
            }

            // The barracks, door facing east.
            SiegeRect barracks = new SiegeRect(-31f, -21f, -14f, 10f);
            Solid("Barracks", barracks, 5.5f);
            HouseFacing(b, barracks, 5.5f, Vector3.right, TownSeed(201));
            // The stables on the east side.
            SiegeRect stables = new SiegeRect(21f, 31f, -16f, 6f);
            Solid("Stables", stables, 4f);
            Stables(b, props, stables);
            // The chapel, door to the south, a priest before it.
            SiegeRect chapel = new SiegeRect(-28f, -18f, 13f, 26f);
            Solid("Chapel", chapel, 9f);
            Temple(b, chapel, Vector3.back);
            Post(TownPostKind.Priest, V(chapel.CenterX, 0f, chapel.MinZ - 1.4f), Vector3.back);
            Spot(V(chapel.CenterX + 2.4f, 0f, chapel.MinZ - 2.2f), Vector3.forward, false);
            // The smithy.
            SiegeRect smithy = new SiegeRect(10f, 20f, -31f, -23f);
            Smithy(b, props, smithy);
            Spot(V(smithy.MaxX + 1.6f, 0f, smithy.CenterZ + 1.5f), Vector3.left, false);
            // The well.
            SiegeRect well = RectAt(-9f, -9f, 3.2f, 3.2f);
            Solid("Well", well, 3f);
            Well(props, well);
            // Four spots around the well, facing it.
            {
                foreach (Vector3 off in new[] { V(1f, 0f, 1f), V(-1f, 0f, 1f), V(1f, 0f, -1f), V(-1f, 0f, -1f) })
                {
                    // Each spot is 3.3 m out along a diagonal from the well's centre, facing back
                    // toward it.
                    Spot(V(-9f, 0f, -9f) + off.normalized * 3.3f, -off, false);
                }
            }
            // A spot before the stables' west side.
            Spot(V(stables.MinX - 1.6f, 0f, stables.CenterZ), Vector3.right, false);
            // Four training dummies in a row, a drill post before each.
            for (int i = 0; i < 4; i++)
            {
                Vector3 foot = V(-18f + i * 3.2f, 0f, -24f);
                TrainingDummy(props, foot); BoxCollider("Training dummy", foot + V(0f, 1f, 0f), V(0.5f, 2f, 0.5f));
                Post(TownPostKind.Drill, foot + V(0f, 0f, -1.6f), Vector3.forward);
            }

            // The archery butts — a hay mound, a painted target front and back, a pole behind.
            foreach (float bx in new[] { -22f, -17f })
            {
                Vector3 at = V(bx, 0f, -6f);
                Frustum(props, SiegeMat.Hay, at, 0.9f, 0.8f, 1.2f, 10, true, false);
                Disc(props, SiegeMat.Canvas, SiegeMat.Cloth, at + V(0f, 1.6f, -0.05f), Vector3.back, 0.55f, 12);
                Disc(props, SiegeMat.Planks, SiegeMat.Cloth, at + V(0f, 1.6f, -0.04f), Vector3.forward, 0.55f, 12);
                Beam(props, SiegeMat.Timber, at + V(0f, 0f, 0.3f), at + V(0f, 1.6f, 0.3f), 0.1f, 0.1f);
                BoxCollider("Archery butt", at + V(0f, 0.8f, 0f), V(1.8f, 1.6f, 1.8f));
            }

            // Stores — barrels or crates at those of a few spots that are still free.
            foreach (Vector3 at in new[] { V(-6f, 0f, -16f), V(6f, 0f, -12f), V(13f, 0f, 9f), V(-16f, 0f, 13f) })
            {
                // Stores go only where a 3 by 2 m footprint is still free, and that footprint is
                // blocked afterwards.
                if (!Blocked(RectAt(at.x, at.z, 3f, 2f)))
                {
                    // -6, 6 and -16 are even and get barrels; 13 gets crates.
                    if ((int)at.x % 2 == 0)
                    {
                        Barrels(props, at, (int)at.z);
                        BoxCollider("Stores", at + V(0f, 0.5f, 0.2f), V(2.6f, 1f, 1.3f));
                    }
                    else
                    {
                        Crates(props, at, (int)at.x);
                        BoxCollider("Stores", at + V(0.4f, 0.6f, 0f), V(1.8f, 1.2f, 1f));
                    }

                    Block(RectAt(at.x, at.z, 3f, 2f));
                }
            }

            Cart(props, V(8f, 0f, -6f), 3);
            BoxCollider("Cart", V(8f, 0.8f, -6.6f), V(2.2f, 1.6f, 3.4f));
            Spot(V(-15.2f, 0f, -27.5f), Vector3.forward, false);
            Spot(V(-10.5f, 0f, -27.5f), Vector3.forward, false);
            // The houses along the castle's wall.
            _houses = 0;
            // Run after the courtyard has blocked its ground, so the ring houses test against it.
            BuildRingHouses(b, props, true);
            Emit("Castle buildings", b, Root.transform, true, true);
            Emit("Castle cloth", cloth, Root.transform, true, true);
            Emit("Castle props", props, Root.transform, true, false);
        }

        /// <summary>
        /// The stables: a back wall on the east side (stone or logs), posts and plank partitions every 3.6 m,
        /// a shed roof, and hay along the back.
        /// </summary>
        private void Stables(Batch b, Batch props, SiegeRect r)
        {
            float wall = 3.4f;
            if (Stone)
            {
                // A stone back wall 0.8 m thick sits inside the east edge; the log wall runs 0.4 m
                // in.
                Block(b, SiegeMat.Stone, V(r.MaxX - 0.8f, 0f, r.MinZ), V(r.MaxX, wall , r.MaxZ), false);
            }
            else
            {
                TabsLogWall(b, V(r.MaxX - 0.4f, 0f, r.MinZ), V(r.MaxX - 0.4f, 0f, r.MaxZ), wall , 0.3f, 9970 + (int)(r.MinZ * 3f));
            }

            // The stalls: a post at the front and a plank partition every 3.6 m.
            for (float z = r.MinZ + 0.2f; z <= r.MaxZ - 0.1f; z += 3.6f)
            {
                Beam(b, SiegeMat.Timber, V(r.MinX + 0.3f, 0f, z), V(r.MinX + 0.3f, wall , z), 0.25f, 0.25f);
                // Partitions stop 2.2 m short of the front, leaving an aisle along the posts.
                Block(b, SiegeMat.Planks, V(r.MinX + 2.2f, 0f, z - 0.06f), V(r.MaxX - 0.8f, 1.5f, z + 0.06f), false);
            }

            // The seed is masked to 0..1023 before the offset, so even a negative sum lands in
            // 4300..5323; for the courtyard stables (21, 31, -16, 6) it is 147 - 208 = -61, masked
            // to 963, giving 5263.
            ShedRoof(b, r, wall , (r.MaxX - r.MinX) * 0.5f - 0.3f, 2.2f, 0.7f, 0.5f, ((int)(r.MinX * 7f + r.MinZ * 13f) & 1023) + 4300);
            for (float z = r.MinZ + 2f; z < r.MaxZ - 1f; z += 3.6f)
            {
                HayStack(props, V(r.MaxX - 2f, 0f, z), (int)z, float.NaN);
            }
        }

        /// <summary>
        /// A training dummy: a post with a crossbar, a hay body and a head — upright vanilla hay bales when the
        /// vanilla props are available.
        /// </summary>
        private static void TrainingDummy(Batch b, Vector3 foot)
        {
            Beam(b, SiegeMat.Timber, foot, foot + V(0f, 1.9f, 0f), 0.14f, 0.14f);
            Beam(b, SiegeMat.Timber, foot + V(-0.7f, 1.35f, 0f), foot + V(0.7f, 1.35f, 0f), 0.1f, 0.1f);
            if (VanillaProp != null)
            {
                // The seed comes from the position, so each dummy looks the same every time; a
                // foot at (-18, -24) gives -438.
                int seed = (int)(foot.x * 7f + foot.z * 13f);
                UprightHay(b, foot + V(0f, 1.15f, 0f), 0.8f, Hash(seed, 1) * 360f, seed);
                UprightHay(b, foot + V(0f, 1.76f, 0f), 0.38f, Hash(seed, 2) * 360f, seed + 1);
                return;
            }

            Frustum(b, SiegeMat.Hay, foot + V(0f, 0.8f, 0f), 0.28f, 0.3f, 0.7f, 8, true, false);
            Rock(b, SiegeMat.Canvas, foot + V(0f, 1.85f, 0f), V(0.2f, 0.14f, 0.2f), 5);
        }

        /// <summary>
        /// The country's ground height at scene-local (x, z): flat out to 70 m past the town's radius, then rolling
        /// hills, with tall peaks rising past 470 m.
        /// </summary>
        private float TownHillHeight(float x, float z)
        {
            float radial = Mathf.Sqrt(x * x + z * z);
            float edge = TownLayout.Radius(Castle) + 70f;
            // Flat out to 70 m past the town's radius, so the hills never rise under the town.
            if (radial <= edge)
            {
                return 0f;
            }
            // Maps -2000..2000 m onto 0..1 of noise space.
            float u = (x + 2000f) / 4000f; float v = (z + 2000f) / 4000f;
            int hillSeed = _town?.Seed ?? 0;
            float blend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((radial - edge) / 170f));
            // South of the town the hills stay low near the approach.
            float campRise = z < 0f ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Mathf.Abs(x) - 10f) / 70f)) : 1f;
            // The hump height grows 0.075 m per metre past the edge and stops growing 420 m out,
            // at 2 + 31.5 = 33.5 m before the noise factor.
            float humps = blend * campRise * (2f + Mathf.Min(radial - edge, 420f) * 0.075f)
                        * (0.35f + SiegeTextures.Fbm(u, v, 16, 4, 931 + hillSeed) * 1.2f);
            // The far peaks.
            float far = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((radial - 470f) / 280f));
            // A ridge shape: 1 where the noise crosses 0.5, falling to 0 at either end; cubing it
            // makes peaks sharp, up to 35 + 175 = 210 m.
            float peak = 1f - Mathf.Abs(SiegeTextures.Fbm(u, v, 3, 4, 933 + hillSeed) * 2f - 1f);
            return humps + far * (35f + 175f * peak * peak * peak);
        }

        /// <summary>The ground normal at a horizontal point, from the heights 3 m either side.</summary>
        private Vector3 TownHillNormal(float x, float z)
        {
            float dx = TownHillHeight(x + 3f, z) - TownHillHeight(x - 3f, z);
            float dz = TownHillHeight(x, z + 3f) - TownHillHeight(x, z - 3f);
            // The heights are sampled 6 m apart, so (-dx, 6, -dz) is the normal of that slope.
            return V(-dx, 6f, -dz).normalized;
        }

        /// <summary>
        /// The country around the town: 112 segments round, rings from just inside the town's radius out to 1,100 m —
        /// 9 m apart to 330 m, 22 m to 620 m, then 50 m. Rings inside 360 m go into the near batch.
        /// </summary>
        private void BuildTownCountry(Batch near)
        {
            Batch far = new Batch();
            // Starts 2 m inside the town's radius so the country overlaps the town ground with no
            // gap.
            float o = TownLayout.Radius(Castle) - 2f;
            List<float> radii = new List<float>();
            for (float r = o; r < 1100f; r += r < 330f ? 9f : (r < 620f ? 22f : 50f))
            {
                radii.Add(r);
            }
            // The last ring lands exactly on 1100 m whatever the spacing left over.
            radii.Add(1100f);
            // 113 columns for 112 segments: column 112 lies at the same angle as column 0 and gets
            // the same heights, which closes the ring without a seam.
            float[,] h = new float[113, radii.Count];
            Vector3 P(int a, int ri)
            {
                float ang = a * Mathf.PI * 2f / 112f;
                return V(Mathf.Sin(ang) * radii[ri], h[a, ri], Mathf.Cos(ang) * radii[ri]);
            }
            for (int a = 0; a <= 112; a++)
            {
                for (int ri = 0; ri < radii.Count; ri++)
                {
                    float ang = a * Mathf.PI * 2f / 112f;
                    h[a, ri] = TownHillHeight(Mathf.Sin(ang) * radii[ri], Mathf.Cos(ang) * radii[ri]);
                }
            }

            for (int a = 0; a < 112; a++)
            {
                for (int ri = 0; ri + 1 < radii.Count; ri++)
                {
                    // A strip goes into the near or far batch by its inner ring, so a strip never
                    // straddles the two.
                    Batch into = radii[ri] < 360f ? near : far;
                    // Snow high up, slush below it, the scene's ground lower down — the lines jittered per triangle.
                    foreach (int[] tri in new[] { new[] { a, ri, a, ri + 1, a + 1, ri + 1 }, new[] { a, ri, a + 1, ri + 1, a + 1, ri } })
                    {
                        Vector3 p1 = P(tri[0], tri[1]), p2 = P(tri[2], tri[3]), p3 = P(tri[4], tri[5]);
                        float elevation = (p1.y + p2.y + p3.y) / 3f;
                        // Jitter is up to 25 m either way, so the snow and slush lines wander
                        // instead of following one contour.
                        float jitter = (Hash(tri[0] * 131 + tri[1], tri[2] * 17 + tri[5]) - 0.5f) * 50f;
                        SiegeMat mat = elevation + jitter > 165f ? SiegeMat.Snow : (elevation + jitter > 95f ? SiegeMat.Slush : _ground);
                        // UVs come from world x and z, so the texture lines up across triangles
                        // and both batches.
                        float s = 1f / SiegeTextures.UvScale(mat);
                        // CCW from above, so the triangles face up.
                        if (Vector3.Cross(p2 - p1, p3 - p1).y < 0f)
                        {
                            Vector3 q = p2;
                            p2 = p3;
                            p3 = q;
                        }

                        into.Tri(mat, p1, p2, p3, TownHillNormal(p1.x, p1.z), TownHillNormal(p2.x, p2.z), TownHillNormal(p3.x, p3.z), new Vector2(p1.x * s, p1.z * s), new Vector2(p2.x * s, p2.z * s), new Vector2(p3.x * s, p3.z * s));
                    }
                }
            }

            // Only the far batch is emitted here; the near one belongs to the caller.
            EmitPaintedGround("Distant country", far, false);
        }

        /// <summary>
        /// Outside a town (not a castle), cottages along the southern approach; around either, country trees in
        /// noise-picked clumps.
        /// </summary>
        private void BuildTownSurroundings()
        {
            Batch houses = new Batch(), near = new Batch(), far = new Batch();
            float o = TownLayout.Radius(Castle);
            if (!Castle)
            {
                for (int i = 0; i < 10; i++)
                {
                    float side = i % 2 == 0 ? -1f : 1f;
                    // Integer division pairs the cottages: two per row, one each side, every row
                    // 14 m further south.
                    float cz = -o - 22f - (i / 2) * 14f - TownHash(i, 161) * 4f;
                    float d = 6f + TownHash(i, 162) * 2.5f, w = KeepYard + TownHash(i, 163) * 2f;
                    SiegeRect r = RectAt(side * (12f + TownHash(i, 164) * 6f), cz, w, d);
                    // Each cottage faces the road between the rows.
                    HouseFacing(houses, r, 3.8f + TownHash(i, 165) * 1.6f, V(-side, 0f, 0f), TownSeed(170 + i));
                    BoxCollider("Cottage", V(r.CenterX, 2.5f, r.CenterZ), V(r.MaxX - r.MinX, 5f, r.MaxZ - r.MinZ));
                }
            }

            // Country trees 30 to 360 m past the town's radius, at most 700; the nearer ones go in the near batch.
            int trees = 0;
            // At most 2600 tries, so fewer than 700 trees may be placed.
            for (int i = 0; i < 2600 && trees < 700; i++)
            {
                float a = TownHash(i, 181) * Mathf.PI * 2f;
                float r = o + 30f + TownHash(i, 182) * 330f;
                // Angle 180 lies on -z, the southern approach; a 9 degree wedge either side stays
                // bare.
                if (Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, 180f)) < 9f) // not before the entrance
                {
                    continue;
                }

                float tx = Mathf.Sin(a) * r, tz = Mathf.Cos(a) * r;
                float n = SiegeTextures.Fbm((tx + 600f) / 1200f, (tz + 600f) / 1200f, 6, 3, 911 + (_town?.Seed ?? 0));
                // Where the noise is under 0.4 a tree keeps only a 4% chance; density also ramps
                // up over the first 50 m.
                if (TownHash(i, 184) > Mathf.Clamp01((n - 0.4f) * 3.4f) * Mathf.Clamp01((r - o - 30f) / 50f) + 0.04f)
                {
                    continue;
                }

                trees++;
                // Trees within PaintMetres go in the near batch; those within 90 m get the last
                // argument 1.
                TabsTree(r < o + PaintMetres ? near : far, V(tx, TownHillHeight(tx, tz) - 0.2f, tz), 6f + TownHash(i, 183) * 8f, TownSeed(190 + i), r < o + 90f ? 1 : 0);
            }

            Emit("Cottages", houses, Root.transform, true, true);
            EmitPalette("Country trees", near, true, 120f);
            EmitPalette("Distant woods", far, false, 180f);
        }

        /// <summary>The pen beside the town: a closed 12 m box of colliders — floor, roof and four walls; its floor counts as ground.</summary>
        private void BuildTownPen()
        {
            Vector3 pen = TownLayout.Pen;
            // The floor's top sits at the pen's height; only the floor is registered as ground.
            GroundColliders.Add((Collider)BoxCollider("Pen floor", pen + V(0f, -0.5f, 0f), V(12f, 1f, 12f), null));
            BoxCollider("Pen roof", pen + V(0f, 6.5f, 0f), V(12f, 1f, 12f), null);
            foreach (float side in new[] { -1f, 1f })
            {
                // Walls 1 m thick centred at 5.5 m reach out to 6 m, flush with the 12 m floor and
                // roof, leaving a 10 m square inside.
                BoxCollider("Pen wall", pen + V(side * 5.5f, 3f, 0f), V(1f, 6f, 12f), null);
                BoxCollider("Pen wall", pen + V(0f, 3f, side * 5.5f), V(12f, 6f, 1f), null);
            }
        }
    }
}
