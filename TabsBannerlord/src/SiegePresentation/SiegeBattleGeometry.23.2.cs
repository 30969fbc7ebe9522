/*
 * Builds the town's outskirts and some of its inner parts: cottages and woods past the wall, the
 * pen's colliders, the gaol with its cells and swinging cell door, and the lit alley fire barrels.
 * Each builder gathers geometry into Batch objects and hands them to Emit under Root, while
 * colliders are added separately through BoxCollider. Gaol publishes its rect, entrance, door
 * front and cell exit, and SetGaolCellDoor and SetNightLights change the door and the lights
 * afterwards. PickAlleys keeps alleys away from the gaol only when Gaol has already set HasGaol
 * and GaolRect.
 */
using System.Collections.Generic;
using TabsBannerlord;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    /// <summary>
    /// The geometry of a siege battlefield - the wall, keep, towers, forts, bridge,
    /// trench, rig, pens and town - with its colliders, the scaffold rule and the
    /// mesh spawn.
    /// </summary>
    public sealed partial class SiegeBattleGeometry : System.IDisposable
    {
        /// <summary>
        /// Cottages go into batch, trees within PaintMetres of the wall into orchard, and all
        /// farther trees into forest, so the three groups can be emitted with different shadow
        /// settings.
        /// </summary>
        private void BuildTownSurroundings()
        {
            var batch     = new Batch();
            var orchard   = new Batch();
            var forest    = new Batch();
            float innerR = TownLayout.Radius(Castle);
            // A town only: the fields and meadows past the wall line.
            if (!Castle)
            {
                // Ten cottages in five rows of two. The integer i / 2 pairs them, so i = 0 and 1
                // sit near z = -innerR - 22 and i = 8 and 9 near -innerR - 78, each pushed back by
                // up to 4 m more of hash jitter.
                for (int i = 0; i < 10; i++)
                {
                    float side = i % 2 == 0 ? -1f : 1f;
                    float cz = -innerR - 22f - (i / 2) * 14f - TownHash(i, 161) * 4f;
                    float width = 6f + TownHash(i, 162) * 2.5f;
                    float depth = 5.5f + TownHash(i, 163) * 2.0f;
                    // The centre is 12 to 18 m from x = 0, on the side that alternates with i, so
                    // the two houses of each row flank the x = 0 line.
                    var r = RectAt(side * (12f + TownHash(i, 164) * 6f), cz, depth, width);
                    // The facing is -side along x, so each house turns towards x = 0.
                    HouseFacing(batch, r, 3.8f + TownHash(i, 165) * 1.6f,
                        new Vector3(-side, 0, 0), TownSeed(170 + i));
                    // A single 5 m box covers the whole footprint. Only the massing blocks
                    // movement, not the roof shape.
                    BoxCollider("Cottage", new Vector3(r.CenterX, 2.5f, r.CenterZ),
                        new Vector3(r.MaxX - r.MinX, 5f, r.MaxZ - r.MinZ));   // whole-massing
                }
            }
            // The wood surrounds the whole field.
            int placed = 0;
            // Rejection sampling: each attempt draws from TownHash keyed by its index. The loop
            // stops at 700 trees or after 2600 tries, whichever comes first, so sparse noise can
            // leave fewer than 700.
            for (int attempt = 0; attempt < 2600 && placed < 700; attempt++)
            {
                float angle = TownHash(attempt, 181) * Mathf.PI * 2f;
                // The radius runs from 30 m past the wall radius out to 360 m past it.
                float r = innerR + 30f + TownHash(attempt, 182) * 330f;
                // With x = sin and z = cos, an angle of 180° points down -z. This cuts an 18°
                // wedge along that axis that stays free of trees.
                if (Mathf.Abs(Mathf.DeltaAngle(angle * Mathf.Rad2Deg, 180f)) < 9f)
                    continue;                                        // the plain south approach
                float x = Mathf.Sin(angle) * r, z = Mathf.Cos(angle) * r;
                // Fractal noise sampled on a 1200 m tile with a 600 m offset, so the field is
                // centred. It is seeded by the town's seed, or by 0 when there is no town.
                float wood = SiegeTextures.Fbm((x + 600f) / 1200f, (z + 600f) / 1200f, 6, 3, 911 + (_town?.Seed ?? 0));
                // Keep chance = clamp01((wood - 0.4) * 3.4) times a 50 m ramp out from innerR +
                // 30, plus a 0.04 floor. For example, wood 0.55 at 25 m into the ramp gives 0.51 *
                // 0.5 + 0.04 = 0.295, so the tree stays when the hash is at most 0.295.
                if (TownHash(attempt, 184) > Mathf.Clamp01((wood - 0.4f) * 3.4f)
                    * Mathf.Clamp01((r - innerR - 30f) / 50f) + 0.04f)
                    continue;
                placed++;
                // The trunk is sunk 0.2 m into the hill height. The size argument runs from 6 to
                // 14.
                PlantTree(r < innerR + PaintMetres ? orchard : forest,
                    new Vector3(x, TownHillHeight(x, z) - 0.2f, z), 6f + TownHash(attempt, 183) * 8f,
                    TownSeed(190 + attempt));
            }
            Emit("Cottages", batch, Root.transform, true, true);
            Emit("Country trees", orchard, Root.transform);
            // Distant woods cast no shadows, while the nearer country trees keep Emit's default.
            Emit("Distant woods", forest, Root.transform, shadow: false);
        }

        /// <summary>
        /// A 12 m box pen. Only the floor slab, whose top lies at pen.y, joins GroundColliders. The
        /// roof sits at 6 to 7 m, and four 1 m walls centred at ±5.5 leave a 10 by 10 m space
        /// inside.
        /// </summary>
        private void BuildTownPen()
        {
            Vector3 pen = TownLayout.Pen;
            GroundColliders.Add(BoxCollider("Pen floor", pen + new Vector3(0f, -0.5f, 0f), new Vector3(12f, 1f, 12f)));
            BoxCollider("Pen roof", pen + new Vector3(0f, 6.5f, 0f), new Vector3(12f, 1f, 12f));
            foreach (float side in new[] { -1f, 1f })
            {
                BoxCollider("Pen wall", pen + new Vector3(side * 5.5f, 3f, 0f), new Vector3(1f, 6f, 12f));
                BoxCollider("Pen wall", pen + new Vector3(0f, 3f, side * 5.5f), new Vector3(12f, 6f, 1f));
            }
        }

        /// <summary>
        /// Gaol sets all of these. HasGaol stays false until Gaol runs.
        /// </summary>
        public bool HasGaol { get; private set; }
        public SiegeRect GaolRect { get; private set; }
        public Vector3 GaolEntrance { get; private set; }
        public Vector3 GaolDoorFront { get; private set; }
        public Vector3 GaolCellExit { get; private set; }
        public float GaolCellOpen { get; private set; }
        /// <summary>
        /// The test uses x and z only. The rect is shrunk by 0.2 m, so a point on the outer wall
        /// line does not count as inside.
        /// </summary>
        public bool InsideGaol(Vector3 local) => HasGaol
            && GaolRect.Expanded(-0.2f).Contains(local.x, local.z);

        /// <summary>
        /// The open fraction is clamped to 0..1 and kept even before the door exists. The door
        /// turns about local Y by _gaolCellSwing times that fraction, so 1 gives the full ±95°
        /// swing.
        /// </summary>
        public void SetGaolCellDoor(float open)
        {
            GaolCellOpen = Mathf.Clamp01(open);
            if (_gaolCellDoor != null)
                _gaolCellDoor.localRotation = Quaternion.Euler(0f, _gaolCellSwing * GaolCellOpen, 0f);
        }

        /// <summary>
        /// Gaol lights switch together. Only the alley light at index alley is lit, so an index
        /// outside the list turns every alley light off.
        /// </summary>
        public void SetNightLights(bool gaol, int alley)
        {
            foreach (var n in GaolLights)
                if (n != null)
                    n.enabled = gaol;
            for (int i = 0; i < AlleyLights.Count; i++)
            {
                if (AlleyLights[i] != null)
                    AlleyLights[i].enabled = i == alley;
            }
        }

        /// <summary>
        /// Each light is unshadowed and starts disabled. Its list is what SetNightLights toggles
        /// later.
        /// </summary>
        private void NightLight(List<Light> into, Vector3 local, float range, float intensity)
        {
            var go = Child("Night light", Root.transform);
            go.transform.localPosition = local;
            var nl = go.AddComponent<Light>();
            nl.type = LightType.Point;
            nl.color = HallLightColour;
            nl.range = range;
            nl.intensity = intensity;
            nl.shadows = LightShadows.None;
            nl.enabled = false;             // battles start in daylight
            into.Add(nl);
        }

        /// <summary>
        /// dir is +1 when the door is in the MaxX wall and -1 when it is in the MinX wall. front is
        /// the inner face of the 0.7 m door wall, innerW the inner face of the opposite wall, and
        /// X(d) lies d metres inward from front. For r.x in 0..10 with doorEast: front = 9.3,
        /// innerW = 0.7, depthIn = 8.6 and X(2) = 7.3.
        /// </summary>
        private void Gaol(Batch b, SiegeRect r, bool doorEast)
        {
            // The footprint, grown by 0.4 m, is blocked, and the raw rect joins the town solids
            // before any mesh is built.
            Block(r.Expanded(0.4f));
            _townSolids.Add(r);
            GaolRect = r;
            HasGaol = true;

            var floor = new Batch();
            var b4 = new Batch();
            float dir = doorEast ? 1f : -1f;
            float cz = r.CenterZ;
            float doorWallX = doorEast ? r.MaxX : r.MinX;
            float front = doorWallX - dir * 0.7f;
            float X(float depth) => front - dir * depth;
            float innerW = (doorEast ? r.MinX : r.MaxX) + dir * 0.7f;
            float ixMin = r.MinZ + 0.7f, ixMax = r.MaxZ - 0.7f;
            float depthIn = Mathf.Abs(front - innerW);

            // The two long walls span the full x extent at each z end, 0.7 m thick and 4.6 m high.
            Block(b, SiegeMat.CastleStone, new Vector3(r.MinX, 0f, r.MinZ), new Vector3(r.MaxX, 4.6f, r.MinZ + 0.7f));
            Block(b, SiegeMat.CastleStone, new Vector3(r.MinX, 0f, r.MaxZ - 0.7f), new Vector3(r.MaxX, 4.6f, r.MaxZ));
            // Min and max let the back wall run from innerW outward for either door side.
            float pxMin = Mathf.Min(innerW, innerW - dir * 0.7f);
            float pxMax = Mathf.Max(innerW, innerW - dir * 0.7f);
            Block(b, SiegeMat.CastleStone, new Vector3(pxMin, 0f, r.MinZ + 0.7f), new Vector3(pxMax, 4.6f, r.MaxZ - 0.7f));
            float wxMin = Mathf.Min(doorWallX, front), wxMax = Mathf.Max(doorWallX, front);
            // The door wall is split round a 2.4 m gap at cz ± 1.2. The block above 2.9 m closes
            // it as a lintel.
            Block(b, SiegeMat.CastleStone, new Vector3(wxMin, 0f, r.MinZ + 0.7f), new Vector3(wxMax, 4.6f, cz - 1.2f));   // the hall's wall, the door in it
            Block(b, SiegeMat.CastleStone, new Vector3(wxMin, 0f, cz + 1.2f), new Vector3(wxMax, 4.6f, r.MaxZ - 0.7f));
            Block(b, SiegeMat.CastleStone, new Vector3(wxMin, 2.9f, cz - 1.2f), new Vector3(wxMax, 4.6f, cz + 1.2f), shadow: true);

            // The fieldstone rows wind in opposite directions, so each faces out of its own wall.
            StoneRow(b, SiegeMat.Fieldstone, new Vector3(r.MinX - 0.1f, 0f, r.MinZ), new Vector3(r.MaxX + 0.1f, 0f, r.MinZ),
                Vector3.back, -0.05f, ScaffoldHeight, courseHeight: 0.3f, course: 0.2f, 701);
            StoneRow(b, SiegeMat.Fieldstone, new Vector3(r.MaxX + 0.1f, 0f, r.MaxZ), new Vector3(r.MinX - 0.1f, 0f, r.MaxZ),
                Vector3.forward, -0.05f, ScaffoldHeight, courseHeight: 0.3f, course: 0.2f, 702);
            Quoins(b, new Vector3(r.MinX, 0f, r.MinZ), -1f, -1f, 0.5f, 4.6f, 703);
            Quoins(b, new Vector3(r.MaxX, 0f, r.MinZ), 1f, -1f, 0.5f, 4.6f, 704);
            Quoins(b, new Vector3(r.MaxX, 0f, r.MaxZ), 1f, 1f, 0.5f, 4.6f, 705);
            Quoins(b, new Vector3(r.MinX, 0f, r.MaxZ), -1f, 1f, 0.5f, 4.6f, 706);
            // The ridge runs along z, since Length is the z extent. The roof sits on the 4.6 m
            // wall tops with a gable at each end.
            RoofOn(b, new RoofSpec
            {
                Cover = RoofCover.Slate,
                HalfSpan = (r.MaxX - r.MinX) * 0.5f,
                Length = r.MaxZ - r.MinZ,
                Rise = 2.6f,
                Eaves = 0.5f,
                EndsMin = 0.45f, EndsMax = 0.45f,
                Gable = SiegeMat.CastleStone,
                WindowRing = SiegeMat.Fieldstone,
                GableMin = true, GableMax = true,
            }, new Vector3(r.CenterX, 4.6f, cz), false, 707);

            // The door leaf stands 0.3 m outside the door wall, spanning z from cz + 1.22 to cz +
            // 3.5. It is drawn open against the wall beside the doorway.
            var doorW = new Vector3(doorWallX + dir * 0.3f, 0f, cz + 1.2f);
            Block(b, SiegeMat.DoorWood, new Vector3(Mathf.Min(doorW.x, doorW.x + dir * 0.1f), 0.02f, cz + 1.22f),
                new Vector3(Mathf.Max(doorW.x, doorW.x + dir * 0.1f), 2.85f, cz + 1.2f + 2.3f));
            foreach (float hgt in new[] { 0.5f, 1.45f, 2.4f })
                Block(b, SiegeMat.Iron, new Vector3(Mathf.Min(doorW.x, doorW.x + dir * 0.14f), hgt - 0.05f, cz + 1.2f + 0.05f),
                    new Vector3(Mathf.Max(doorW.x, doorW.x + dir * 0.14f), hgt + 0.05f, cz + 1.2f + 2.25f));
            // Barred windows every 2.4 m at 3.2 m height, skipping any within 2.1 m of cz. With z
            // from 0 to 12 and cz = 6, the candidates are 1.6, 4.0 and 8.8, and only 1.6 and 8.8
            // survive.
            for (float az = r.MinZ + 1.6f; az < r.MaxZ - 1.2f; az += 2.4f)
            {
                if (Mathf.Abs(az - cz) <= 2.1f) continue;
                var s = new Vector3(doorWallX, 3.2f, az);
                var nrm = new Vector3(dir, 0f, 0f);
                var tan = new Vector3(0f, 0f, -dir);
                // The dark quad sits 0.02 m proud of the wall face, so it does not share the
                // wall's plane.
                Face(b, SiegeMat.Shadow, nrm, s - tan * 0.25f - Vector3.up * 0.3f + nrm * 0.02f,
                    s + tan * 0.25f - Vector3.up * 0.3f + nrm * 0.02f, s + tan * 0.25f + Vector3.up * 0.3f + nrm * 0.02f,
                    s - tan * 0.25f + Vector3.up * 0.3f + nrm * 0.02f);
                foreach (float t2 in new[] { -0.12f, 0f, 0.12f })
                    OBox(b, SiegeMat.Iron, s + tan * t2 + nrm * 0.05f, tan, Vector3.up, nrm, new Vector3(0.04f, 0.6f, 0.04f));
                OBox(b, SiegeMat.Fieldstone, s - Vector3.up * 0.42f + nrm * 0.1f, tan, Vector3.up, nrm, new Vector3(0.85f, 0.2f, 0.26f), shadow: true);
                OBox(b, SiegeMat.Fieldstone, s + Vector3.up * 0.42f + nrm * 0.08f, tan, Vector3.up, nrm, new Vector3(0.9f, 0.24f, 0.2f));
                foreach (float t3 in new[] { -1f, 1f })
                    OBox(b, SiegeMat.Fieldstone, s + tan * (t3 * 0.38f) + nrm * 0.07f, tan, Vector3.up, nrm, new Vector3(0.24f, 0.62f, 0.18f));
            }
            Jambs(b, new Vector3(doorWallX, 0f, cz), new Vector3(0, 0, -dir), Vector3.up, new Vector3(dir, 0, 0),
                w: 1.2f, h: 2.9f, 0.5f, 0.34f, 0.2f);
            OBox(b, SiegeMat.Fieldstone, new Vector3(doorWallX + dir * 0.12f, 3.15f, cz), new Vector3(0, 0, -dir),
                Vector3.up, new Vector3(dir, 0, 0), new Vector3(3.5f, 0.5f, 0.3f), shadow: true);
            Torch(b, b4, new Vector3(doorWallX + dir * 0.02f, 2.5f, cz - 1.2f - 0.7f), new Vector3(dir, 0, 0));
            Torch(b, b4, new Vector3(doorWallX + dir * 0.02f, 2.5f, cz + 1.2f + 2.6f), new Vector3(dir, 0, 0));
            // The threshold slab reaches 0.3 m past the outer face on the door side only.
            Block(b, SiegeMat.Fieldstone, new Vector3(wxMin - (doorEast ? 0f : 0.3f), 0f, cz - 1.2f),
                new Vector3(wxMax + (doorEast ? 0.3f : 0f), 0.05f, cz + 1.2f), shadow: false);

            // These colliders match the drawn blocks: two side walls, the back wall, two door-wall
            // pieces, the lintel from 2.9 to 4.6 m, the open leaf, and a ceiling slab from 3.6 to
            // 3.9 m.
            BoxCollider("Gaol wall", new Vector3(r.CenterX, 2.3f, r.MinZ + 0.35f), new Vector3(r.MaxX - r.MinX, 4.6f, 0.7f));
            BoxCollider("Gaol wall", new Vector3(r.CenterX, 2.3f, r.MaxZ - 0.35f), new Vector3(r.MaxX - r.MinX, 4.6f, 0.7f));
            BoxCollider("Gaol wall", new Vector3((pxMin + pxMax) * 0.5f, 2.3f, cz), new Vector3(0.7f, 4.6f, ixMax - ixMin));
            BoxCollider("Gaol wall", new Vector3((wxMin + wxMax) * 0.5f, 2.3f, (r.MinZ + 0.7f + cz - 1.2f) * 0.5f), new Vector3(0.7f, 4.6f, cz - 1.2f - (r.MinZ + 0.7f)));
            BoxCollider("Gaol wall", new Vector3((wxMin + wxMax) * 0.5f, 2.3f, (cz + 1.2f + r.MaxZ - 0.7f) * 0.5f), new Vector3(0.7f, 4.6f, r.MaxZ - 0.7f - cz - 1.2f));
            BoxCollider("Gaol lintel", new Vector3((wxMin + wxMax) * 0.5f, 3.75f, cz), new Vector3(0.7f, 4.6f - 2.9f, 2.4f));
            BoxCollider("Gaol door leaf", new Vector3(doorW.x + dir * 0.05f, 1.45f, cz + 1.2f + 1.15f), new Vector3(0.14f, 2.9f, 2.3f));
            BoxCollider("Gaol ceiling", new Vector3(r.CenterX, 3.75f, cz), new Vector3(r.MaxX - r.MinX, 0.3f, r.MaxZ - r.MinZ));

            // The floor and the plank ceiling cover only the space inside the walls. Joists run
            // every 1.8 m just under 3.6 m.
            float flMin = Mathf.Min(front, innerW), flMax = Mathf.Max(front, innerW);
            Face(floor, SiegeMat.StoneDark, Vector3.up, new Vector3(flMin, 0.03f, ixMin), new Vector3(flMax, 0.03f, ixMin),
                new Vector3(flMax, 0.03f, ixMax), new Vector3(flMin, 0.03f, ixMax));
            Face(floor, SiegeMat.Planks, Vector3.down, new Vector3(flMin, StoneDoorSpring, ixMin), new Vector3(flMax, StoneDoorSpring, ixMin),
                new Vector3(flMax, StoneDoorSpring, ixMax), new Vector3(flMin, StoneDoorSpring, ixMax));
            for (float jz = ixMin + 0.9f; jz < ixMax - 0.4f; jz += 1.8f)
                Block(floor, SiegeMat.Timber, new Vector3(flMin, 3.3f, jz - 0.13f), new Vector3(flMax, 3.6f, jz + 0.13f));
            float divides = depthIn - 2.5f;
            float divideX = front - dir * divides;
            float cellStep = (ixMax - ixMin) / 3f;
            for (int k = 1; k < 3; k++)
            {
                float pz = ixMin + k * cellStep;
                Block(floor, SiegeMat.StoneDark, new Vector3(Mathf.Min(divideX, innerW), 0f, pz - 0.15f),
                    new Vector3(Mathf.Max(divideX, innerW), 3.6f, pz + 0.15f));
                BoxCollider("Gaol partition", new Vector3((Mathf.Min(divideX, innerW) + Mathf.Max(divideX, innerW)) * 0.5f, 1.8f, pz),
                    new Vector3(Mathf.Max(divideX, innerW) - Mathf.Min(divideX, innerW), 3.6f, 0.3f));
            }

            Block(floor, SiegeMat.Iron, new Vector3(divideX - 0.04f, 2.55f, ixMin), new Vector3(divideX + 0.04f, 2.65f, ixMax));
            Block(floor, SiegeMat.Iron, new Vector3(divideX - 0.04f, 0.05f, ixMin), new Vector3(divideX + 0.04f, 0.15f, ixMax));
            // Bars stand every 0.2 m. In the middle cell (k == 1), bars between ceil and floorEdge
            // are left out, making a 1.3 m gap that starts 0.35 m into the cell.
            for (int k = 0; k < 3; k++)
            {
                float iz = ixMin + k * cellStep, end = iz + cellStep, ceil = iz + 0.35f, floorEdge = ceil + 1.3f;
                bool hole = k == 1;
                for (float bz = iz + 0.12f; bz < end - 0.08f; bz += 0.2f)
                    if (bz < ceil - 0.02f || bz > floorEdge + 0.02f || !hole)
                        Log(floor, SiegeMat.Iron, new Vector3(divideX, 0.05f, bz), new Vector3(divideX, 2.65f, bz), 0.025f, 5, false, null);
                // Each cell gets hay HallDado deeper than the bars, a bucket by the back wall and
                // a crossed iron pair on the back wall.
                float janX = X(divides + HallDado);
                Face(floor, SiegeMat.Hay, Vector3.up, new Vector3(janX - 0.6f, 0.05f, iz + 0.5f), new Vector3(janX + 0.6f, 0.05f, iz + 0.5f),
                    new Vector3(janX + 0.6f, 0.05f, end - 0.5f), new Vector3(janX - 0.6f, 0.05f, end - 0.5f));
                Frustum(floor, SiegeMat.Planks, new Vector3(X(depthIn - 0.3f), 0f, end - 0.4f), 0.16f, 0.19f, 0.3f, 8, true);
                Beam(floor, SiegeMat.Iron, new Vector3(innerW - dir * 0.05f, 2f, iz + 1f), new Vector3(innerW - dir * 0.05f, 1.2f, iz + 1.3f), 0.03f, 0.03f);
                Beam(floor, SiegeMat.Iron, new Vector3(innerW - dir * 0.05f, 2f, iz + 1.6f), new Vector3(innerW - dir * 0.05f, 1.2f, iz + 1.3f), 0.03f, 0.03f);
                // Closed cells get one bar collider. The door cell gets one on each side of the
                // gap, plus a collider on the door child so it turns with the door.
                if (!hole)
                    BoxCollider("Gaol bars", new Vector3(divideX, 1.35f, (iz + end) * 0.5f), new Vector3(0.12f, 2.7f, end - iz));
                else
                {
                    BoxCollider("Gaol bars", new Vector3(divideX, 1.35f, (iz + ceil) * 0.5f), new Vector3(0.12f, 2.7f, ceil - iz));
                    BoxCollider("Gaol bars", new Vector3(divideX, 1.35f, (floorEdge + end) * 0.5f), new Vector3(0.12f, 2.7f, end - floorEdge));
                    // The pivot sits at the gap's start edge on the bar line. The door's bars fill
                    // local z 0.1 to 1.3, matching the 1.3 m gap.
                    var cd = Child("Gaol cell door", Root.transform);
                    cd.transform.localPosition = new Vector3(divideX, 0f, ceil);
                    var cb = new Batch();
                    for (float bz = 0.1f; bz < 1.3f; bz += 0.2f)
                        Log(cb, SiegeMat.Iron, new Vector3(0f, 0.08f, bz), new Vector3(0f, 2.5f, bz), 0.028f, 5, false, null);
                    foreach (float hgt in new[] { 0.15f, 1.3f, 2.45f })
                        Block(cb, SiegeMat.Iron, new Vector3(-0.04f, hgt - 0.05f, 0.02f), new Vector3(0.04f, hgt + 0.05f, 1.28f));
                    Box(cb, SiegeMat.Iron, new Vector3(dir * 0.06f, 1.15f, 1.15f), new Vector3(0.08f, 0.22f, 0.12f));
                    Emit("Gaol cell door bars", cb, cd.transform);
                    var bc = cd.AddComponent<BoxCollider>();
                    bc.center = new Vector3(0f, 1.3f, 0.65f);
                    bc.size = new Vector3(0.12f, 2.6f, 1.3f);
                    _gaolCellDoor = cd.transform;
                    // The swing sign follows dir, so the door opens the same way relative to the
                    // hall for either door side.
                    _gaolCellSwing = dir * 95f;
                    // The cell exit is 0.9 m on the hall side of the bars, centred on the gap. The
                    // prisoner stands 1.375 m behind the bars, mid-cell.
                    GaolCellExit = new Vector3(X(divides - 0.9f), 0f, (ceil + floorEdge) * 0.5f);
                    Post(TownPostKind.Prisoner, new Vector3(X(divides + 1.375f), 0f, (iz + end) * 0.5f), new Vector3(dir, 0, 0));
                }
            }
            // Called once the door exists, so its rotation matches the closed state.
            SetGaolCellDoor(0f);
            // The table is placed StoneKeepWall deep, 1.9 m below cz in z. It gets four legs, a
            // plate, a cup, two stools and a single collider.
            float keepDepth = StoneKeepWall;
            float katMin = cz - 1.9f;
            var bunk = new Vector3(X(keepDepth), 0f, katMin);
            Box(floor, SiegeMat.Planks, bunk + new Vector3(0f, 0.74f, 0f), new Vector3(1.1f, 0.07f, ScaffoldHeight));
            foreach (float ox in new[] { -1f, 1f })
                foreach (float oz in new[] { -1f, 1f })
                    Box(floor, SiegeMat.Timber, bunk + new Vector3(ox * 0.45f, 0.37f, oz * 0.3f), new Vector3(0.08f, 0.74f, 0.08f));
            Disc(floor, SiegeMat.Iron, SiegeMat.Iron, bunk + new Vector3(0.2f, 0.79f, 0.1f), Vector3.up, 0.08f, 8);
            Frustum(floor, SiegeMat.Brick, bunk + new Vector3(-0.25f, 0.78f, -0.1f), 0.07f, 0.05f, 0.2f, 8, true);
            foreach (float oy in new[] { -1f, 1f })
                Frustum(floor, SiegeMat.Timber, bunk + new Vector3(dir * 0.2f, 0f, oy * 0.75f), 0.18f, 0.16f, 0.45f, 6, true);
            BoxCollider("Gaol table", bunk + new Vector3(0f, 0.4f, 0f), new Vector3(1.2f, ScaffoldHeight, 0.9f));
            Barrels(floor, new Vector3(X(0.6f), 0f, ixMax - 0.6f) + new Vector3(0, 0, 0), 9);
            BoxCollider("Gaol casks", new Vector3(X(0.6f), 0.5f, ixMax - 0.6f), new Vector3(2.4f, 1f, 1f));
            // A rack of timber poles stands inside, just beyond the door gap's low-z edge.
            var venue = new Vector3(front - dir * 0.12f, 0f, cz - 1.2f - 1.1f);
            Beam(floor, SiegeMat.Timber, venue + new Vector3(0f, 1.2f, -0.5f), venue + new Vector3(0f, 1.2f, 0.5f), 0.08f, 0.08f);
            for (int k = 0; k < 4; k++)
                Beam(floor, SiegeMat.Timber, venue + new Vector3(0f, 0f, -0.4f + k * 0.27f), venue + new Vector3(-dir * 0.08f, 2.2f, -0.4f + k * 0.27f), 0.04f, 0.04f);
            Torch(floor, b4, new Vector3(X(divides - 0.4f), 2.3f, ixMin + 0.02f), Vector3.forward);
            Torch(floor, b4, new Vector3(front - dir * 0.02f, 2.3f, cz + 1.2f + 0.6f), new Vector3(-dir, 0, 0));
            // Two lights sit inside the hall and one above the door outside, all in GaolLights.
            NightLight(GaolLights, new Vector3(X(1.6f), 2.6f, cz - StoneKeepWall), 7f, 1.2f);
            NightLight(GaolLights, new Vector3(X(divides - 0.7f), 2.6f, cz + ScaffoldHeight), 7f, 1.1f);
            NightLight(GaolLights, new Vector3(doorWallX + dir * StoneDoorHalf, 3.2f, cz), 9f, 1.1f);
            // The entrance is 0.9 m inside the doorway. The door front is 2.4 m outside it.
            GaolEntrance = new Vector3(X(0.9f), 0f, cz);
            GaolDoorFront = new Vector3(doorWallX + dir * 2.4f, 0f, cz);
            // Seven guards: three inside the hall and the rest by the door wall. The post at cz +
            // 3.8 stands past the open leaf, which ends at cz + 3.5.
            Post(TownPostKind.GaolGuard, new Vector3(X(StoneKeepWall), 0f, cz - ScaffoldHeight), new Vector3(-dir * 0.3f, 0, -1f));
            Post(TownPostKind.GaolGuard, new Vector3(X(divides - 0.75f), 0f, ixMin + ScaffoldHeight), new Vector3(0f, 0, 1f));
            Post(TownPostKind.GaolGuard, new Vector3(doorWallX + dir * 1.2f, 0f, cz - 2f), new Vector3(dir, 0, 0));
            Post(TownPostKind.GaolGuard, new Vector3(doorWallX + dir * 1.2f, 0f, cz + 3.8f), new Vector3(dir, 0, 0));
            Post(TownPostKind.GaolGuard, new Vector3(doorWallX + dir * 1.6f, 0f, r.MinZ + 0.5f), new Vector3(0.3f, 0, -1f));
            Post(TownPostKind.GaolGuard, new Vector3(X(divides - 0.75f), 0f, ixMax - ScaffoldHeight), new Vector3(0f, 0, -1f));
            Post(TownPostKind.GaolGuard, new Vector3(doorWallX + dir * StoneDoorSpring, 0f, r.MaxZ + 1f), new Vector3(0.3f, 0, 1f));

            // Walls, roof, door and windows went into the caller's batch b, which is not emitted
            // here. Flames are emitted without shadows.
            Emit("Gaol inside", floor, Root.transform);
            Emit("Gaol flames", b4, Root.transform, shadow: false);
        }

        // ---------------------------------------------------------------- alleys

        /// <summary>
        /// The bright walk alleys: a fire barrel and real light, each put where
        /// a man standing is hemmed in by walls.
        /// </summary>
        private void PickAlleys(TownWalkGrid? walk)
        {
            // This is cleared on every call. Castles and missing walk grids produce no alleys.
            TownAlleys.Clear();
            if (Castle || walk == null) return;
            float townR = TownLayout.Radius(false);
            var scored = new List<KeyValuePair<float, Vector3>>();
            for (int n = 0; n < walk.Nodes.Count; n++)
            {
                var node = walk.Nodes[n];
                var node2 = new Vector2(node.x, node.z); float r = node2.magnitude;
                // Nodes nearer than 26 m to the centre or within 9 m of the town radius are
                // dropped. So are nodes within 8 m of x = 0 or 7 m of z = 0, and any inside the
                // keep.
                if (r < 26f || r > townR - 9f || Mathf.Abs(node.x) < 8f || Mathf.Abs(node.z) < 7f || InsideKeep(node))
                    continue;                                          // inside the wall, off where the road goes
                // A 6 m margin keeps alleys clear of the gaol. This only applies if Gaol has
                // already run.
                if (HasGaol && GaolRect.Expanded(6f).Contains(node.x, node.z))
                    continue;
                // The offsets sample a 4 m disc at whole metres, 49 points in all. blocked counts
                // those the walk grid reports as not clear.
                int blocked = 0, window = 0;
                for (float dx = -4f; dx <= 4f; dx++)
                    for (float dz = -4f; dz <= 4f; dz++)
                    {
                        if (dx * dx + dz * dz > 16f) continue;
                        window++;
                        if (!walk.Clear(node + new Vector3(dx, 0f, dz))) blocked++;
                    }
                // Exposure is the blocked fraction plus up to 0.05 of hash jitter. 17 of 49 gives
                // 0.347, which reaches the 0.35 cut only with jitter. A node also needs at least
                // one link.
                float exposure = (float)blocked / window + TownHash(n, 301) * 0.05f;
                if (exposure >= 0.35f && walk.Links[n].Count >= 1)
                    scored.Add(new KeyValuePair<float, Vector3>(exposure, node));
            }
            // The list is sorted most hemmed-in first. Picks are greedy, at most three, each at
            // least 34 m from earlier picks.
            scored.Sort((a, b) => b.Key.CompareTo(a.Key));
            foreach (var s in scored)
                if (TownAlleys.Count >= 3)
                    break;
                else
                {
                    bool apart = true;
                    foreach (var t in TownAlleys) apart &= (t.Position - s.Value).magnitude >= 34f;
                    if (apart)
                    {
                        Vector3 towards = Vector3.zero;           // the node stands between walls: face where it is free
                        // The facing sums the open directions among eight probes at 3 m. When none
                        // are open, or they cancel, it falls back to +z.
                        for (int d8 = 0; d8 < 8; d8++)
                        {
                            float a8 = d8 * Mathf.PI * 0.25f;
                            var dir8 = new Vector3(Mathf.Sin(a8), 0f, Mathf.Cos(a8));
                            if (walk.Clear(s.Value + dir8 * 3f)) towards += dir8;
                        }
                        TownAlleys.Add(new TownSpot { Position = s.Value, Facing = towards.sqrMagnitude > 0.01f ? towards.normalized : Vector3.forward });
                    }
                }

            var ignea = new Batch();
            var flames = new Batch();
            foreach (var s in TownAlleys)
            {
                // The barrel sits 1.3 m back along the facing, towards the walled side.
                var bp = s.Position - s.Facing * 1.3f;               // set off the path, not in it
                Frustum(ignea, SiegeMat.Iron, bp, 0.32f, 0.34f, 0.85f, 10, top: false);
                Frustum(ignea, SiegeMat.Shadow, bp + new Vector3(0f, 0.8f, 0f), 0.3f, 0.29f, 0.04f, 10);
                // Four flames in a 2 by 2 grid, ±0.1 m from the centre, with heights 0.5, 0.44,
                // 0.38 and 0.32.
                for (int k = 0; k < 4; k++)
                    Flame(flames, bp + new Vector3((k % 2 - 0.5f) * 0.2f, 0.84f, (k / 2 - 0.5f) * 0.2f), 0.5f - k * 0.06f, 0.14f);
                BoxCollider("Alley fire barrel", bp + new Vector3(0f, 0.45f, 0f), new Vector3(0.7f, 0.9f, 0.7f));
                // Lights are appended to AlleyLights in TownAlleys order, which is the index
                // SetNightLights compares against.
                NightLight(AlleyLights, bp + new Vector3(0f, 1.6f, 0f), 9f, 1.3f);
            }
            Emit("Alley barrels", ignea, Root.transform);
            Emit("Alley flames", flames, Root.transform, shadow: false);
        }
    }
}
