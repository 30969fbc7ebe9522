/*
 * Builds procedural siege scenery by appending boxes, frusta and faces to Batch buffers, which are
 * then turned into scene objects with Emit. Shared builders make masonry and timber details:
 * turrets, finials, merlons, buttresses, stone courses, arched windows and doors. Variation comes
 * from seeded H or Hash calls, so the same seed gives the same shapes. The execution scaffold is
 * described in local coordinates and mapped through ScaffoldPoint, which reads ScaffoldCenter and
 * ScaffoldFacing, so BuildScaffold sets both before placing any geometry. Ground building lays a
 * flat tiled field with road and mud overlays, and BackdropHeight gives a heightfield for the land
 * outside the play rectangle.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation
{
    public sealed partial class SiegeBattleGeometry : System.IDisposable
    {
        #region Shared builders
        /// <summary>Round corner turret: tapering stone shaft, corbelled parapet ring, timber eaves,
        /// conical roof and a gilded finial.</summary>
        private static void Turret(Batch b, Vector3 foot, float radius, float height, SiegeMat roof)
        {
            // Each stage starts where the one below it ends. For radius 2 and height 10: the shaft
            // runs 0 to 9.3, the corbel 9.3 to 9.8 and flares from 1.8 to 2.32, the parapet runs
            // 9.8 to 10.25, the eaves run 10.25 to 10.51, and the roof cone runs 10.51 to 15.11.
            Frustum(b, SiegeMat.CastleStone, foot, radius, radius * 0.9f, height - 0.7f, 12, false, false, 0f);
            Frustum(b, SiegeMat.Fieldstone, foot + new Vector3(0f, height - 0.7f, 0f), radius * 0.9f, radius * 1.16f, 0.5f, 12, false, true, 0f);
            Frustum(b, SiegeMat.Fieldstone, foot + new Vector3(0f, height - 0.2f, 0f), radius * 1.16f, radius * 1.16f, 0.45f, 12, true, false, 0f);
            Frustum(b, SiegeMat.Beam, foot + new Vector3(0f, height + 0.25f, 0f), radius * 1.36f, radius * 1.3f, 0.26f, 12, true, true, 0f);
            // A top radius of 0 closes the frustum into a cone whose apex is radius * 2.3 above
            // the eaves.
            Frustum(b, roof, foot + new Vector3(0f, height + 0.51f, 0f), radius * 1.3f, 0f, radius * 2.3f, 12, false, true, 0f);
            // The finial is set 0.1 below the roof apex so its stem is buried in the cone rather
            // than floating on the tip.
            Finial(b, foot + new Vector3(0f, height + 0.51f + radius * 2.3f - 0.1f, 0f));
        }

        /// <summary>Gilded spike on a roof peak: a stem, a flared collar and a point.</summary>
        private static void Finial(Batch b, Vector3 at)
        {
            Frustum(b, SiegeMat.Gold, at, 0.07f, 0.07f, 0.35f, 6, false, false, 0f);
            // The collar starts at 0.3, inside the 0.35 stem, so the parts overlap with no gap.
            // The point then runs from 0.48 to 0.76.
            Frustum(b, SiegeMat.Gold, at + new Vector3(0f, 0.3f, 0f), 0.05f, 0.2f, 0.18f, 8, false, false, 0f);
            Frustum(b, SiegeMat.Gold, at + new Vector3(0f, 0.48f, 0f), 0.2f, 0f, 0.28f, 8, false, false, 0f);
        }

        /// <summary>One merlon on a wall walk, its width and height varied slightly by seed.</summary>
        private static void Merlon(Batch b, Vector3 foot, Vector3 along, int seed)
        {
            var width = 0.92f + 0.16f * H(seed, 1);
            var tall = 1.25f + 0.2f * H(seed, 2);
            // The cross product gives the horizontal direction perpendicular to the wall-walk
            // direction, so the merlon's thickness lies across the wall.
            Timber(b, SiegeMat.CastleStone, foot, foot + new Vector3(0f, tall, 0f), width, 0.85f, Vector3.Cross(Vector3.up, along), 1, null);
        }

        /// <summary>Two-stage buttress against a wall face <paramref name="n"/>, each stage capped
        /// by a weathered stone slab.</summary>
        private static void Buttress(Batch b, Vector3 foot, Vector3 n, float wall, int seed)
        {
            // side, up and n form the box frame used by every OBox below, so the buttress follows
            // any wall orientation.
            var side = Vector3.Cross(Vector3.up, n);
            var low = wall * 0.5f;
            var high = wall * 0.82f;
            // The lower stage is centred at half its own height and fills 0 to wall/2. For a 10 m
            // wall it stands 0 to 5.
            OBox(b, SiegeMat.CastleStone, foot + n * 0.5f + new Vector3(0f, low * 0.5f, 0f), side, Vector3.up, n, new Vector3(0.95f, low, 1.1f), false);
            // The cap is centred 0.1 above the stage top with height 0.22, so it spans roughly
            // low-0.01 to low+0.21 and slightly overlaps the stage below.
            OBox(b, SiegeMat.Fieldstone, foot + n * 0.58f + new Vector3(0f, low + 0.1f, 0f), side, Vector3.up, n, new Vector3(1.05f, 0.22f, 1.22f), true);
            // The upper stage runs from low to high and sits less far out along n, which gives the
            // stepped profile. For a 10 m wall it spans 5 to 8.2.
            OBox(b, SiegeMat.CastleStone, foot + n * 0.35f + new Vector3(0f, (low + high) * 0.5f, 0f), side, Vector3.up, n, new Vector3(0.8f, high - low, 0.72f), false);
            OBox(b, SiegeMat.Fieldstone, foot + n * 0.4f + new Vector3(0f, high + 0.1f, 0f), side, Vector3.up, n, new Vector3(0.9f, 0.2f, 0.82f), true);
        }

        /// <summary>A projecting course of stones around all four sides of a rectangular block.</summary>
        private static void StoneBand(Batch b, Vector3 centre, float halfX, float halfZ, float y, float height, float proud, int seed)
        {
            var p0 = centre + new Vector3(-halfX, 0f, -halfZ);
            var p1 = centre + new Vector3(halfX, 0f, -halfZ);
            var p2 = centre + new Vector3(halfX, 0f, halfZ);
            var p3 = centre + new Vector3(-halfX, 0f, halfZ);
            var reach = new Vector3(proud, 0f, 0f);
            // The front and back rows are lengthened by proud at both ends so they cover the
            // corners where the side rows stand out. Each side gets its own seed offset so the
            // four rows differ.
            StoneRow(b, SiegeMat.Fieldstone, p0 - reach, p1 + reach, Vector3.back, y, height, 0.08f, proud, seed);
            StoneRow(b, SiegeMat.Fieldstone, p1, p2, Vector3.right, y, height, 0.08f, proud, seed + 1);
            StoneRow(b, SiegeMat.Fieldstone, p2 + reach, p3 - reach, Vector3.forward, y, height, 0.08f, proud, seed + 2);
            StoneRow(b, SiegeMat.Fieldstone, p3, p0, Vector3.left, y, height, 0.08f, proud, seed + 3);
        }

        /// <summary>A row of individually sized and slightly twisted stones from
        /// <paramref name="from"/> to <paramref name="to"/>, standing out along
        /// <paramref name="outward"/>. The last stone stretches to close the row.</summary>
        private static void StoneRow(Batch b, SiegeMat m, Vector3 from, Vector3 to, Vector3 outward, float y, float height, float jag, float proud, int seed)
        {
            var dir = to - from;
            var length = dir.magnitude;
            // Rows shorter than 0.3 produce no stones.
            if (length < 0.3f) return;
            dir /= length;
            var index = 0;
            var at = 0f;
            // The 0.1 margin stops the loop from adding a near-zero stone caused by float drift at
            // the end of the row.
            while (at < length - 0.1f)
            {
                var w = 0.7f + 0.7f * H(seed, 400 + index);
                // If placing this stone would leave less than 0.45, the stone stretches to the end
                // instead. Example: length 3, at 2.0, w 0.8 leaves 0.2, so w becomes 1.0 and the
                // row closes.
                if (length - at - w < 0.45f) w = length - at;
                var tall = height * (1f - jag + 2f * jag * H(seed, 450 + index));
                var stick = proud * (0.75f + 0.5f * H(seed, 500 + index));
                var depth = stick + 0.3f;
                var twist = (H(seed, 550 + index) - 0.5f) * 0.08f;
                // along and normal are rotated by the same small angle within the dir/outward
                // plane, so they stay perpendicular and the box turns as one piece.
                var along = dir * Mathf.Cos(twist) + outward * Mathf.Sin(twist);
                var normal = outward * Mathf.Cos(twist) - dir * Mathf.Sin(twist);
                // Offsetting outward by stick - depth/2 puts the outer face stick beyond the row
                // line while the rest of the stone reaches 0.3 back into the wall.
                var centre = from + dir * (at + w * 0.5f) + outward * (stick - depth * 0.5f) + Vector3.up * (y + tall * 0.5f);
                // Trimming 0.06 from the width leaves a visible joint between neighbouring stones.
                OBox(b, m, centre, along, Vector3.up, normal, new Vector3(w - 0.06f, tall, depth), true);
                at += w;
                index++;
            }
        }

        /// <summary>Alternating wide and narrow dressed stones up both sides of an opening.</summary>
        private static void Jambs(Batch b, Vector3 foot, Vector3 x, Vector3 y, Vector3 n, float half, float spring, float wideA, float wideB, float proud)
        {
            // There is about one course per 0.62 m and never fewer than two. Example: spring 2.5
            // rounds 4.03 to 4 courses, each 0.625 high minus a 0.05 joint.
            var courses = Mathf.Max(2, Mathf.RoundToInt(spring / 0.62f));
            for (var c = 0; c < courses; c++)
            {
                foreach (var side in new[] { -1f, 1f })
                {
                    var w = c % 2 == 0 ? wideA : wideB;
                    // Offsetting by half + w/2 sets each stone's inner edge on the opening edge,
                    // so wide and narrow stones alternate outward while the reveal stays straight.
                    OBox(b, SiegeMat.Fieldstone, foot + x * side * (half + w * 0.5f) + y * (spring * (c + 0.5f) / courses) + n * (proud * 0.5f),
                         x, y, n, new Vector3(w, spring / courses - 0.05f, proud + 0.06f), false);
                }
            }
        }

        /// <summary>Voussoirs around a semicircular arch, the keystone deeper than the rest.</summary>
        private static void ArchStones(Batch b, SiegeMat m, Vector3 centre, Vector3 x, Vector3 y, Vector3 n, float radius, float thick, int count, int seed)
        {
            // The inclusive bound places count + 1 stones, from angle 0 on +x through the crown to
            // π on -x, so both springing points get a stone.
            for (var i = 0; i <= count; i++)
            {
                var angle = Mathf.PI * i / count;
                var radial = x * Mathf.Cos(angle) + y * Mathf.Sin(angle);
                var tangent = y * Mathf.Cos(angle) - x * Mathf.Sin(angle);
                // Only an even count has a stone exactly at the crown, so an odd count produces no
                // deeper keystone.
                var key = i * 2 == count;
                var depth = thick * (key ? 1.3f : 0.9f + 0.2f * H(seed, i));
                // The span is the arc length of one step at the stone's mid radius, scaled by 0.86
                // for joints. Example: radius 1, depth 0.3, count 6 gives 1.15·π/6·0.86 ≈ 0.52.
                var span = (radius + depth * 0.5f) * Mathf.PI / count * 0.86f;
                OBox(b, m, centre + radial * (radius + depth * 0.5f) + n * (0.07f + 0.03f * H(seed, i + 20)),
                     tangent, radial, n, new Vector3(span, depth, 0.22f + 0.06f * H(seed, i + 40)), false);
            }
        }

        /// <summary>Round-headed window: glazed pane, arch stones, jambs and a sill. Lit windows
        /// also get a timber mullion and transom.</summary>
        private static void ArchWindow(Batch b, Vector3 sill, Vector3 x, Vector3 y, Vector3 n, float width, float height, int seed, SiegeMat glass)
        {
            var half = width * 0.5f;
            // The straight part stops half a width below the top, so the semicircular head brings
            // the total to exactly height.
            var straight = height - half;
            // Every pane face is pushed slightly out along n so it sits just in front of the wall
            // surface.
            var lift = n * 0.02f;
            var across = x * half;
            Face(b, glass, n, sill - across + lift, sill + across + lift, sill + across + y * straight + lift, sill - across + y * straight + lift);
            var springAt = sill + y * straight;
            // An eight-triangle fan around the springing centre fills the semicircular head of the
            // pane.
            for (var i = 0; i < 8; i++)
            {
                var a0 = Mathf.PI * i / 8f;
                var a1 = Mathf.PI * (i + 1) / 8f;
                Face(b, glass, n, springAt + lift,
                     springAt + lift + (x * Mathf.Cos(a0) + y * Mathf.Sin(a0)) * half,
                     springAt + lift + (x * Mathf.Cos(a1) + y * Mathf.Sin(a1)) * half);
            }
            // Only the Glow material gets the timber cross, made of a full-height mullion and a
            // transom at the springing line.
            if (glass == SiegeMat.Glow)
            {
                OBox(b, SiegeMat.Beam, sill + y * (height * 0.5f) + n * 0.05f, x, y, n, new Vector3(0.07f, height, 0.06f), false);
                OBox(b, SiegeMat.Beam, springAt + n * 0.05f, x, y, n, new Vector3(width, 0.07f, 0.06f), false);
            }
            ArchStones(b, SiegeMat.Fieldstone, springAt, x, y, n, half, 0.3f, 6, seed);
            // This uses the same alternating-jamb scheme as Jambs, with fixed stone sizes and a
            // 0.6 m course height measured over the straight part only.
            var courses = Mathf.Max(2, Mathf.RoundToInt(straight / 0.6f));
            for (var c = 0; c < courses; c++)
            {
                foreach (var side in new[] { -1f, 1f })
                {
                    var w = c % 2 == 0 ? 0.34f : 0.24f;
                    OBox(b, SiegeMat.Fieldstone, sill + x * side * (half + w * 0.5f) + y * (straight * (c + 0.5f) / courses) + n * 0.07f,
                         x, y, n, new Vector3(w, straight / courses - 0.05f, 0.2f), false);
                }
            }
            // The sill is centred 0.1 below the opening and is 0.55 wider than it, so it projects
            // past the jambs on both sides.
            OBox(b, SiegeMat.Fieldstone, sill - y * 0.1f + n * 0.14f, x, y, n, new Vector3(width + 0.55f, 0.2f, 0.32f), true);
        }

        /// <summary>Round-headed double door: planked leaves with a centre seam, iron bands and
        /// ring plates, arch stones and jambs.</summary>
        private static void ArchDoor(Batch b, Vector3 foot, Vector3 x, Vector3 y, Vector3 n, float width, float spring, int seed)
        {
            var half = width * 0.5f;
            var lift = n * 0.04f;
            var springAt = foot + y * spring;
            Face(b, SiegeMat.DoorWood, n, foot - x * half + lift, foot + x * half + lift, springAt + x * half + lift, springAt - x * half + lift);
            // A ten-triangle fan fills the round head of the door leaves above the rectangle.
            for (var i = 0; i < 10; i++)
            {
                var a0 = Mathf.PI * i / 10f;
                var a1 = Mathf.PI * (i + 1) / 10f;
                Face(b, SiegeMat.DoorWood, n, springAt + lift,
                     springAt + lift + (x * Mathf.Cos(a0) + y * Mathf.Sin(a0)) * half,
                     springAt + lift + (x * Mathf.Cos(a1) + y * Mathf.Sin(a1)) * half);
            }
            // The dark seam runs from the foot to 0.05 below the arch crown (spring + half), which
            // splits the door into two leaves.
            OBox(b, SiegeMat.Shadow, foot + y * ((spring + half) * 0.5f) + n * 0.055f, x, y, n, new Vector3(0.05f, spring + half - 0.1f, 0.03f), false);
            // The iron bands sit at 20%, 55% and 88% of the straight height, so none of them
            // crosses the arched head.
            foreach (var level in new[] { 0.2f, 0.55f, 0.88f })
                OBox(b, SiegeMat.Iron, foot + y * (spring * level) + n * 0.08f, x, y, n, new Vector3(width - 0.12f, 0.12f, 0.04f), false);
            foreach (var side in new[] { -1f, 1f })
                OBox(b, SiegeMat.Iron, foot + x * side * 0.3f + y * (spring * 0.5f) + n * 0.12f, x, y, n, new Vector3(0.12f, 0.12f, 0.06f), false);
            // The arch radius is 0.02 larger than the opening so the voussoirs clear the wood
            // face.
            ArchStones(b, SiegeMat.Fieldstone, springAt, x, y, n, half + 0.02f, 0.48f, 8, seed);
            var courses = Mathf.Max(2, Mathf.RoundToInt(spring / 0.62f));
            for (var c = 0; c < courses; c++)
            {
                foreach (var side in new[] { -1f, 1f })
                {
                    var w = c % 2 == 0 ? 0.58f : 0.4f;
                    OBox(b, SiegeMat.Fieldstone, foot + x * side * (half + w * 0.5f) + y * (spring * (c + 0.5f) / courses) + n * 0.09f,
                         x, y, n, new Vector3(w, spring / courses - 0.05f, 0.26f), false);
                }
            }
        }
        #endregion

        /// <summary>
        /// These are set only by BuildScaffold. ScaffoldPoint depends on ScaffoldCenter being set
        /// before it is used.
        /// </summary>
        public bool HasScaffold { get; private set; }
        public Vector3 ScaffoldCenter { get; private set; }

        /// <summary>Local -> world point on the execution platform. <paramref name="x"/> runs along
        /// the platform's edge line, <paramref name="y"/> up, <paramref name="z"/> along the facing,
        /// so the scaffold can face any compass direction from the same local geometry.</summary>
        public Vector3 ScaffoldPoint(float x, float y, float z)
        {
            // The tangent is up × facing. Facing +z gives +x, so ScaffoldPoint(1, 2, 3) is centre
            // + (1, 2, 3). Facing +x gives a tangent of -z, so local z maps to world +x and local
            // x maps to world -z.
            var a = ScaffoldFacing;
            var t = Vector3.Cross(Vector3.up, a).normalized;
            return ScaffoldCenter + t * x + Vector3.up * y + a * z;
        }

        /// <summary>Where the platform is put when the scene does not say otherwise: on the
        /// approach axis.</summary>
        public Vector3 DefaultScaffoldSite(bool castle)
        {
            // A castle uses a fixed site just south of the origin. Otherwise the site is placed
            // 6.5 in front of KeepFront on the same axis.
            return castle ? new Vector3(0f, 0f, -3.5f) : new Vector3(0f, 0f, KeepFront - 6.5f);
        }

        /// <summary>Build the platform at a chosen spot and bearing under the battle root. The
        /// facing snaps to the nearest axis; only the first call builds.</summary>
        public void BuildScaffold(Vector3 center, Vector3 facing)
        {
            // Later calls do nothing once a scaffold exists, and no scaffold is built without a
            // Root to parent it.
            if (Root == null || HasScaffold) return;
            facing.y = 0f;
            // The facing snaps to whichever horizontal component is larger. Ties and a zero vector
            // go to the z branch, which gives +z. Example: (0.6, 0, -0.8) becomes (0, 0, -1).
            if (Mathf.Abs(facing.x) > Mathf.Abs(facing.z)) facing = new Vector3(Mathf.Sign(facing.x), 0f, 0f);
            else facing = new Vector3(0f, 0f, facing.z >= 0f ? 1 : -1);
            // Centre and facing must be stored before any ScaffoldPoint or ScaffoldBlock call
            // below, because all geometry is placed through them.
            ScaffoldCenter = center;
            ScaffoldFacing = facing;
            HasScaffold = true;

            // Three batches keep the solid, cloth and fire geometry apart so each can be emitted
            // as its own object with different flags.
            var solid = new Batch();
            var cloth = new Batch();
            var flame = new Batch();

            // The deck is a 4.6 × 3.8 plank slab 0.09 thick, whose top is at ScaffoldHeight.
            ScaffoldBlock(solid, SiegeMat.Planks, -2.3f, ScaffoldHeight - 0.09f, -1.9f, 2.3f, ScaffoldHeight, 1.9f);
            // The loops step by 2.18 and 1.78, which gives x of -2.18, 0, 2.18 and z of -1.78, 0,
            // 1.78. That makes nine posts under the deck.
            for (var x = -2.18f; x <= 2.3f; x += 2.18f)
                for (var z = -1.78f; z <= 1.9f; z += 1.78f)
                    ScaffoldBlock(solid, SiegeMat.Timber, x - 0.1f, 0f, z - 0.1f, x + 0.1f, ScaffoldHeight - 0.09f, z + 0.1f);
            ScaffoldBlock(solid, SiegeMat.Timber, -2.33f, 0.05f, -1.93f, -2.28f, ScaffoldHeight - 0.09f, 1.93f);
            ScaffoldBlock(solid, SiegeMat.Timber, 2.28f, 0.05f, -1.93f, 2.33f, ScaffoldHeight - 0.09f, 1.93f);
            ScaffoldBlock(solid, SiegeMat.Timber, -2.3f, 0.05f, -1.93f, 2.3f, ScaffoldHeight - 0.09f, -1.88f);
            // A thin shadow strip closes the +z side of the frame below the deck.
            ScaffoldBlock(solid, SiegeMat.Shadow, -2.34f, 0.02f, 1.89f, 2.34f, ScaffoldHeight - 0.02f, 1.94f);
            // Three steps up to the front edge of the platform, each rising 0.2 m.
            const float StepDepth = 0.27f, StepRun = 0.26f, StairX = 0.7f;
            // Every step block starts at ground level, so the stair is solid. The blocks run -2.95
            // to -2.68, -2.68 to -2.42 and -2.42 to -1.9, where the last meets the deck's -z edge.
            ScaffoldBlock(solid, SiegeMat.Timber, -StairX, 0f, -2.95f, StairX, 0.2f, -2.95f + StepDepth);
            ScaffoldBlock(solid, SiegeMat.Timber, -StairX, 0f, -2.95f + StepDepth, StairX, 0.4f, -2.95f + StepDepth + StepRun);
            ScaffoldBlock(solid, SiegeMat.Timber, -StairX, 0f, -2.95f + StepDepth + StepRun, StairX, 0.6f, -1.9f);

            // Deck props are placed through ScaffoldPoint so they turn with the facing: a bark
            // stump with a thin timber top, and a hay tub beside it.
            var gear = ScaffoldPoint(0f, ScaffoldHeight, 0.55f);
            Frustum(solid, SiegeMat.Bark, gear, 0.3f, 0.28f, 0.42f, 10, false, false, 0f);
            Frustum(solid, SiegeMat.Timber, gear + new Vector3(0f, 0.42f, 0f), 0.28f, 0.27f, 0.02f, 10, true, false, 0f);
            Frustum(solid, SiegeMat.Hay, ScaffoldPoint(0.85f, ScaffoldHeight, 0.9f), 0.22f, 0.26f, 0.3f, 8, true, false, 0f);

            // Two uprights at ±2.05 rise to 4.4. The crossbeam at 4.25 spans 4.5, so it overhangs
            // each upright slightly.
            foreach (var side in new[] { -1f, 1f })
                Log(solid, SiegeMat.Timber, ScaffoldPoint(side * 2.05f, ScaffoldHeight, -1.65f),
                                            ScaffoldPoint(side * 2.05f, 4.4f, -1.65f), 0.11f, 7, true, null);
            Beam(solid, SiegeMat.Timber, ScaffoldPoint(-2.25f, 4.25f, -1.65f), ScaffoldPoint(2.25f, 4.25f, -1.65f), 0.16f, 0.16f);
            foreach (var side in new[] { -1f, 1f })
                Banner(cloth, ScaffoldPoint(side * 1.05f, 4.1f, -1.5799999f), HallDado, 2.2f, facing);

            // The braziers stand at ground level 3.2 to each side, outside the 2.3 half-width of
            // the deck, and write into both the solid and flame batches.
            foreach (var side in new[] { -1f, 1f })
                Brazier(solid, flame, ScaffoldPoint(side * 3.2f, 0f, 1.7f));

            // Five short posts in an arc in front of the platform, tied together by a hide rope.
            for (var r = -2; r <= 2; r++)
            {
                // The posts sit at x = r·2.4 and z = 5.3 − |r|·0.5, which gives z values of 4.3,
                // 4.8, 5.3, 4.8 and 4.3 across the arc.
                var rung = ScaffoldPoint(r * 2.4f, 0f, 5.3f - Mathf.Abs(r) * 0.5f);
                Log(solid, SiegeMat.Timber, rung, rung + Vector3.up * 1.05f, 0.06f, 6, true, null);
                // Each post except the last is roped to the next one at 0.92 high, which makes
                // four rope segments.
                if (r < 2) Beam(solid, SiegeMat.Hide, rung + Vector3.up * 0.92f, ScaffoldPoint((r + 1) * 2.4f, 0f, 5.3f - Mathf.Abs(r + 1) * 0.5f) + Vector3.up * 0.92f, 0.035f, 0.035f);
            }

            var scene = Child("Execution scaffold", Root.transform).transform;
            Emit("Scaffold", solid, scene, true, false);
            Emit("Scaffold banners", cloth, scene, true, true);
            Emit("Scaffold flames", flame, scene, false, false);

            // Collider centres use ScaffoldPoint, while sizes go through ScaffoldSize because box
            // extents are given in world axes and must swap when the scaffold faces along x.
            var size = ScaffoldSize(4.6f, ScaffoldHeight, 3.8f);
            BoxCollider("Scaffold deck", ScaffoldPoint(0f, ScaffoldHeight * 0.5f, 0f), size, scene);
            // These centres match the step blocks. For example, step 1 spans -2.95 to -2.68, with
            // centre -2.815 and height 0.2. Step 3 spans -2.42 to -1.9, which is a depth of
            // 2·StepRun.
            BoxCollider("Scaffold step", ScaffoldPoint(0f, 0.1f, -2.815f), ScaffoldSize(1.4f, 0.2f, StepDepth), scene);
            BoxCollider("Scaffold step 2", ScaffoldPoint(0f, 0.2f, -2.55f), ScaffoldSize(1.4f, 0.4f, StepRun), scene);
            BoxCollider("Scaffold step 3", ScaffoldPoint(0f, 0.3f, -2.16f), ScaffoldSize(1.4f, 0.6f, StepRun * 2f), scene);
        }

        /// <summary>World horizontal footprint of the chosen orientation (local x <-> local z swap).</summary>
        private Vector3 ScaffoldSize(float x, float y, float z)
        {
            // When facing ±x, local x and z swap places in world space. Example: ScaffoldSize(4.6,
            // h, 3.8) becomes (3.8, h, 4.6).
            return Mathf.Abs(ScaffoldFacing.x) > 0.5f ? new Vector3(z, y, x) : new Vector3(x, y, z);
        }

        /// <summary>Solid box between two local corners, turned to the chosen facing.</summary>
        private void ScaffoldBlock(Batch b, SiegeMat m, float x0, float y0, float z0, float x1, float y1, float z1)
        {
            var a = ScaffoldPoint(x0, y0, z0);
            var c = ScaffoldPoint(x1, y1, z1);
            // Rotation can swap which corner is lower on each axis, and facing -z flips both x and
            // z. Min and Max rebuild a valid axis-aligned box, which holds only because
            // BuildScaffold snaps the facing to an axis.
            Block(b, m, Vector3.Min(a, c), Vector3.Max(a, c), false);
        }
        #region Terrain
        private void BuildGround()
        {
            // The 164 × 184 box centred at (0, -0.5, -4) covers x from -82 to 82 and z from -96 to
            // 88, and its top is at y = 0. This is the same rectangle the tiles and
            // OutsideDistance use.
            GroundColliders.Add(BoxCollider("Siege walkable ground", new Vector3(0f, -0.5f, -4f), new Vector3(164f, 1f, 184f), null));

            var terrain = new Batch();
            const float step = 4f;
            // The field is tiled with 4 m quads: 41 across and 46 deep. The -0.01 margin keeps
            // float drift from adding an extra row, and Min clamps the far edges.
            for (var z = -96f; z < 88f - 0.01f; z += step)
            for (var x = -82f; x < 82f - 0.01f; x += step)
            {
                var x2 = Mathf.Min(82f, x + step); var z2 = Mathf.Min(88f, z + step);
                Face(terrain, _ground, Vector3.up, new Vector3(x, 0f, z), new Vector3(x, 0f, z2), new Vector3(x2, 0f, z2), new Vector3(x2, 0f, z));
            }
            PaintUvs(terrain, null);
            Retint(Emit("Field and courtyard ground", terrain, Root.transform, false, false), terrain, GroundPaint);

            // Roads, mud and trampled patches laid over the field.
            var roads = new Batch();
            var trampled = _options.Snow ? SiegeMat.Snow : SiegeMat.Trampled;
            // The main road runs from the south edge of the field to just short of z = -12, where
            // a mud patch is laid over its end.
            Track(roads, trampled, new[] { new Vector3(0f, 0f, -96f), new Vector3(1.5f, 0f, -70f), new Vector3(-1f, 0f, -40f), new Vector3(0f, 0f, -12f) }, 7.5f, 11);
            Patch(roads, SiegeMat.Mud, new Vector3(0f, 0f, -13f), 13f, 6f, 21);
            // Each ladder position gets a mud patch at z = -8.5 with its own seed, 30 + index.
            for (var lx = 0; lx < SiegeLayout.LadderXs.Length; lx++)
                Patch(roads, SiegeMat.Mud, new Vector3(SiegeLayout.LadderXs[lx], 0f, -8.5f), 4.5f, 3.5f, 30 + lx);

            foreach (var side in new[] { -1f, 1f })
            {
                // The flanking tracks are mirrored by side, and the seeds 40 ± 1 and 50 ± 1 keep
                // the two halves from being identical.
                Track(roads, trampled, new[] { new Vector3(side * 6f, 0f, -30f), new Vector3(side * 24f, 0f, -36f), new Vector3(side * 42f, 0f, -46f), new Vector3(side * 42f, 0f, -64f) }, 5f, 40 + (int)side);
                Patch(roads, trampled, new Vector3(side * 74f, 0f, -50f), 9f, 26f, 50 + (int)side);
            }

            Track(roads, trampled,
                  new[] { new Vector3(0f, 0f, 3f), new Vector3(0f, 0f, 30f), new Vector3(-12f, 0f, 48f), new Vector3(-48f, 0f, 55f) }, 5.5f, 60);
            // This track starts at (0, 0, 30), the first bend of the previous track, so the two
            // roads meet there, and it runs to the north edge at 88.
            Track(roads, trampled,
                  new[] { new Vector3(0f, 0f, 30f), new Vector3(2f, 0f, 60f), new Vector3(0f, 0f, 88f) }, 6f, 61);
            foreach (var lx in SiegeLayout.StairXs)
                Patch(roads, trampled, new Vector3(lx, 0f, 23f), 3.5f, 3f, 70 + (int)lx);
            Patch(roads, trampled, new Vector3(30f, 0f, 46f), 6f, 6f, 80);

            PaintUvs(roads, null);
            Retint(Emit("Roads and trampled earth", roads, Root.transform, false, false), roads, GroundPaint);
        }

        /// <summary>
        /// A broad worn track: a strip along the given points whose two edges are jittered
        /// sideways, so the road's width wanders along its length.
        /// </summary>
        static void Track(Batch b, SiegeMat m, Vector3[] points, float width, int seed)
        {
            var lefts = new List<Vector3>(); var rightsL = new List<Vector3>();
            for (var s = 0; s < points.Length - 1; s++)
            {
                // Each segment is sampled about every 3 m or less. Example: a 26 m segment gives
                // ceil(8.67) = 9 samples. Sampling stops before the segment end because that point
                // is the next segment's first sample.
                var steps = Mathf.Max(1, Mathf.CeilToInt((points[s + 1] - points[s]).magnitude / 3f));
                for (var k = 0; k < steps; k++)
                {
                    var p = Vector3.Lerp(points[s], points[s + 1], k / (float)steps);
                    // The points need at least two entries, because this loop and the closing
                    // point after it index into the next and previous points.
                    var dir = (points[s + 1] - points[s]).normalized;
                    var side = Vector3.Cross(Vector3.up, dir);
                    var id = lefts.Count;
                    // The jitter is keyed by the sample index over the whole track rather than per
                    // segment, so the edges wander continuously across bends. The left and right
                    // edges use different seeds.
                    var wl = width * (0.42f + 0.16f * Hash(id, seed));
                    var wr = width * (0.42f + 0.16f * Hash(id, seed + 1));
                    lefts.Add(p - side * wl + new Vector3(0f, 0.03f, 0f));
                    rightsL.Add(p + side * wr + new Vector3(0f, 0.03f, 0f));
                }
            }
            var last = points[points.Length - 1];
            var ld = (last - points[points.Length - 2]).normalized;
            // The final sample is added without jitter at exactly half the width, perpendicular to
            // the last segment.
            lefts.Add(last - Vector3.Cross(Vector3.up, ld) * width * 0.5f + new Vector3(0f, 0.03f, 0f));
            rightsL.Add(last + Vector3.Cross(Vector3.up, ld) * width * 0.5f + new Vector3(0f, 0.03f, 0f));
            for (var i = 0; i + 1 < lefts.Count; i++)
                Face(b, m, Vector3.up, lefts[i], lefts[i + 1], rightsL[i + 1], rightsL[i]);
        }

        /// <summary>A flat organic blob: a 14-sided ring with per-vertex radius jitter.</summary>
        static void Patch(Batch b, SiegeMat m, Vector3 center, float rx, float rz, int seed)
        {
            const int n = 14;
            // Patches sit 0.04 up, above the 0.03 of the tracks, with a small per-seed extra so
            // overlapping patches stack at slightly different heights.
            var c = center + new Vector3(0f, 0.04f + (seed % 5) * 0.002f, 0f);
            for (var i = 0; i < n; i++)
            {
                var a0 = i * Mathf.PI * 2f / n;
                var a1 = (i + 1) * Mathf.PI * 2f / n;
                var j0 = 0.7f + 0.3f * Hash(i, seed);
                // Wrapping with % n makes the last triangle reuse vertex 0's jitter, so the ring
                // closes without a crack.
                var j1 = 0.7f + 0.3f * Hash((i + 1) % n, seed);
                Face(b, m, Vector3.up, c,
                     c + new Vector3(Mathf.Cos(a0) * rx * j0, 0f, Mathf.Sin(a0) * rz * j0),
                     c + new Vector3(Mathf.Cos(a1) * rx * j1, 0f, Mathf.Sin(a1) * rz * j1));
            }
        }

        private static float OutsideDistance(float x, float z)
        {
            // This is the Euclidean distance from the play rectangle, and it is zero inside it.
            // Example: (90, 0) gives 8, and (90, 100) gives √(8² + 12²) ≈ 14.4.
            var dx = Mathf.Max(0f, Mathf.Max(-82f - x, x - 82f));
            var dz = Mathf.Max(0f, Mathf.Max(-96f - z, z - 88f));
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Heightfield for the ground ring outside the play area. Zero inside it and
        /// for the first 3 m past its edge, then fbm-rolling hills that grow with distance, with a
        /// ridged band of high ground further out. Deterministic in (x, z).</summary>
        public static float BackdropHeight(float x, float z)
        {
            var d = OutsideDistance(x, z);
            if (d <= 0f) return 0f;
            // The apron goes from 0 at 3 m outside the edge to 1 at 98 m, with smoothing so the
            // hills rise without a visible seam.
            var apron = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d - 3f) / 95f));
            // Shifting by 2000 and dividing by 4000 maps coordinates from -2000 to 2000 into 0 to
            // 1 for the Fbm samples.
            var u = (x + 2000f) / 4000f;
            var v = (z + 2000f) / 4000f;
            var roll = SiegeTextures.Fbm(u, v, 18, 4, 901);
            var drift = SiegeTextures.Fbm(u, v, 7, 2, 902);
            // Distance is capped at 380, so hill amplitude stops growing there. At the cap the
            // base scale is 2.5 + 34.2 = 36.7.
            var rolling = apron * ((2.5f + Mathf.Min(d, 380f) * 0.09f) * (0.45f + roll * 1.1f) + drift * Mathf.Min(d, 380f) * 0.05f);
            var r = Mathf.Sqrt(x * x + z * z);
            // The high-ground band depends on radial distance from the origin. It is 0 up to r =
            // 520 and full from r = 850 outward.
            var band = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((r - 520f) / 330f));
            // The ridge value is largest where the Fbm sample is 0.5 and falls off linearly on
            // either side. Cubing it in the return line narrows the crests.
            var ridge = 1f - Mathf.Abs(SiegeTextures.Fbm(u, v, 3, 4, 903) * 2f - 1f);
            return rolling + band * (40f + 190f * ridge * ridge * ridge);
        }
        #endregion
    }
}
