/*
 * Builds the arena's gatehouse and its two spectator boxes as static meshes. Each builder appends
 * boxes, quads, frustums and beams into a few Batch objects, then hands each batch to Emit under
 * Root, so every part must be added before its batch is emitted. BuildArenaGate and BuildArenaBox
 * place their parts from an angle around the arena through ArenaLayout.Out, and call the static
 * helpers for figures, towers, statues, guards and pennants to add detail. Wall, trim and seat
 * materials come from instance fields, and _options picks stone, roof and snow variants. Cloth
 * batches are emitted with flare on, and the box builder also records sittable ArenaSeat entries
 * and adds its emitted figures to ArenaCrowd.
 */
using System;
using System.Linq;
using TabsBannerlord.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;
namespace TabsBannerlord.SiegePresentation {
    public sealed partial class SiegeBattleGeometry : IDisposable {
        /// <summary>
        /// Hangs a sagging line of triangular pennants between p and q. The rope is eight straight
        /// beams along a parabola whose drop is zero at both ends and exactly sag at the middle,
        /// since 4·t·(1−t) peaks at 1 when t is 0.5.
        /// </summary>
        private static void Pennants(Batch b, Vector3 p, Vector3 q, float sag, float spacing, int seed) {
            Vector3 On(float t)
                => Vector3.Lerp(p, q, t) + Vector3.down * sag * 4f * t * (1f - t);
            for (int i = 0; i < 8; i++) Beam(b, SiegeMat.Hide, On(i / 8f), On((i + 1) / 8f), 0.045f, 0.045f);
            // span is measured before the vertical part is zeroed, so it is the full 3D length;
            // wire keeps only the horizontal heading, which orients the flags.
            Vector3 wire = q - p; float span = wire.magnitude; wire.y = 0f;
            // A nearly vertical line has no usable horizontal heading, and one shorter than a unit
            // gets no flags; only the rope is drawn in either case.
            if (wire.sqrMagnitude < 1e-4f || span < 1f) return;
            // along is horizontal and perpendicular to the line, and serves as each pennant's
            // normal.
            Vector3 along = Vector3.Cross(Vector3.up, wire.normalized);
            // One pennant per spacing of length, never fewer than one: a span of 10 with spacing 2
            // gives 5.
            int count = Mathf.Max(1, Mathf.FloorToInt(span / spacing));
            // Turns a fixed 0.42 world half-width into line parameter, so every pennant is about
            // 0.84 wide whatever the span; with span 10, half is 0.042.
            float half = 0.42f / span;
            for (int i = 0; i < count; i++) {
                // Pennants sit at the centres of equal slices: with 5 of them they fall at t =
                // 0.1, 0.3, 0.5, 0.7 and 0.9.
                float t = (i + 0.5f) / count;
                // Each pennant is a triangle from two points on the sagging rope to a tip 1.05
                // below their midpoint, so it follows the sag.
                Vector3 l = On(t - half), r = On(t + half), low = (l + r) * 0.5f + Vector3.down * 1.05f;
                // A pennant whose Hash of index and seed is under 0.2 is gold; the others
                // alternate between the two banner fabrics by index, so a given seed always gives
                // the same pattern.
                SiegeMat fabric = Hash(i, seed) < 0.2f ? SiegeMat.Gold : i % 2 == 0 ? SiegeMat.Banner : SiegeMat.BannerB;
                // Drawn twice with opposite normals so the cloth shows from both sides.
                Face(b, fabric, along, l, low, r);
                Face(b, fabric, -along, l, low, r);
            }
        }
        /// <summary>
        /// Builds one gatehouse through the arena wall at angle gate: a walled passage, an inner
        /// and outer arch with an iron grille, a ridge board with heralds and a hanging sign,
        /// corner towers, flags and two statues at the jambs. Parts go into three batches (masonry,
        /// details, cloth), which are emitted at the end.
        /// </summary>
        private void BuildArenaGate(float gate) {
            Batch b = new Batch(), cornice = new Batch(), cloths = new Batch();
            float angle = 0.2f, inner = 29.6f, outer = 30f, high = 25f;
            // cellar and cap are the outward distances of the gatehouse's inner and outer faces.
            // dw and dx below offset the gate angle by jamb either way to place the statues.
            float cellar = 39.4f, cap = 40f + ArenaLayout.FacadeOuter + ScaffoldHeight, jamb = 0.2f;
            float dw = gate - jamb, dx = gate + jamb;
            // n points outward at the gate's angle and n2 runs horizontally across it; together
            // with up they form the gatehouse's local frame.
            Vector3 n = ArenaLayout.Out(gate);
            Vector3 n2 = Vector3.Cross(Vector3.up, n);
            // Half-widths of the two faces. The inner one is 29.6 · sin 0.2 + 0.25 ≈ 6.13, so the
            // inner face is about 12.3 wide; the outer one grows with the facade and scaffold
            // allowances.
            float gwi = inner * Mathf.Sin(angle) + 0.25f;
            float gwo = (outer + ArenaLayout.FacadeOuter + ScaffoldHeight) * Mathf.Sin(angle) + 0.3f;
            // Maps local (across, up, out) coordinates onto n2, up and n.
            Vector3 G(float cw, float cx, float cy) {
                return n2 * cw + Vector3.up * cx + n * cy;
            }
            Vector3 I(float cz, float dh) => G(cz * gwi, dh, cellar);
            Vector3 O(float @do, float dt) => G(@do * gwo, dt, cap);
            Quaternion rgate = Quaternion.LookRotation(n);
            // One box collider spans the passage, 6.5 tall, from the inner face out to 41.1; with
            // cellar at 39.4 that makes it 1.7 deep. Gates at angles under 1 are named north, all
            // others south.
            RotatedBoxCollider("Arena gate " + (gate < 1f ? "north" : "south"),
                G(0f, 3.25f, (cellar + 40f + 1.1f) * 0.5f), V(gwi * 2f, 6.5f, 41.1f - cellar), rgate, null);
            Face(b, _wallMat, -n, I(-1f, 0f), I(-1f, high), I(1f, high), I(1f, 0f));
            Face(b, _wallMat, n, O(-1f, 0f), O(-1f, high), O(1f, high), O(1f, 0f));
            Face(b, _trimMat, Vector3.up, I(-1f, high), O(-1f, high), O(1f, high), I(1f, high));
            // Each side wall joins the inner face to the outer one. The eight cornice blocks on
            // its top sit at ninths of its length, so none lands on a corner, and are pulled 0.3
            // in from the wall line.
            foreach (float s in new[] { -1f, 1f }) {
                Face(b, _wallMat, n2 * s, I(s, 0f), I(s, high), O(s, high), O(s, 0f));
                Quaternion nosing = Quaternion.LookRotation(n2 * s);
                for (int i = 1; i < 9; i++) RotatedBox(cornice, _wallMat, Vector3.Lerp(I(s, high), O(s, high), i / 9f) - n2 * s * 0.3f + Vector3.up * 0.55f, V(1.1f, 1.1f, 0.6f), nosing);
            }
            // Two string courses, at 12.6 and at 1.6 below the top, run across both faces, each
            // set 0.11 proud of the wall.
            foreach (float y in new[] { 12.6f, high - 1.6f }) {
                RotatedBox(b, _trimMat, G(0f, y + 0.2f, cellar - 0.11f), V(gwi * 2f, 0.4f, 0.22f), rgate);
                RotatedBox(b, _trimMat, G(0f, y + 0.2f, cap + 0.11f), V(gwo * 2f, 0.4f, 0.22f), rgate);
            }
            // Merlons along the tops of the inner and outer faces, stepped by StairGuardFootClear
            // and kept 0.7 in from one end and 0.6 from the other.
            for (float hw = -gwi + 0.7f; hw <= gwi - 0.6f; hw += StairGuardFootClear) RotatedBox(cornice, _wallMat, G(hw, high + 0.55f, cellar + 0.3f), V(1.1f, 1.1f, 0.6f), rgate);
            for (float ew = -gwo + 0.7f; ew <= gwo - 0.6f; ew += StairGuardFootClear) RotatedBox(cornice, _wallMat, G(ew, high + 0.55f, cap - 0.3f), V(1.1f, 1.1f, 0.6f), rgate);
            // Inner frame: ni and rin face into the arena, langw runs across the arch, and gin is
            // the arch foot just in front of the inner face.
            Vector3 ni = -n; Quaternion rin = Quaternion.LookRotation(ni);
            Vector3 langw = rin * Vector3.right, gin = G(0f, 0f, cellar - 0.06f);
            // Each arch layer sits a little further in front of the face than the one before
            // (0.02, then 0.06), so the dark opening draws over its trim surround.
            ArchOpening(cornice, G(0f, 0f, cellar - 0.02f), rin, 8.8f, 8.3f, _trimMat);
            ArchOpening(cornice, gin, rin, 7f, StoneHallCeiling, SiegeMat.Shadow);
            // Eleven upright bars from −3.2 to 3.2 in steps of 0.64; the 3.21 bound absorbs float
            // drift so the last bar is kept. Each rises to 3.3 plus an ellipse of half-width 3.5
            // squashed by 0.75, so the centre bar reaches 5.925 and the outer ones about 4.36.
            for (float t = -3.2f; t <= 3.21f; t += 0.64f) // iron yett drawn across the arch
                Beam(cornice, SiegeMat.Iron, gin + langw * t + ni * 0.12f, gin + langw * t + ni * 0.12f + Vector3.up * Mathf.Sqrt(Mathf.Max(0f, 12.25f - t * t)) * 0.75f + Vector3.up * 3.3f, 0.09f, 0.09f);
            // Nine cross bars from 0.6 to 6.2, set 0.04 further in than the uprights. Below 3.7
            // they span the full ±3.3; above that, their half-length follows an ellipse, so at 6.2
            // it is √(12.25 − 2.5²/0.5625) ≈ 1.07. Max(0) keeps the square root real where the
            // curve closes.
            for (float h = 0.6f; h < 6.4f; h += 0.7f) {
                float half = h < 3.7f ? 3.3f : Mathf.Sqrt(Mathf.Max(0f, 12.25f - (h - 3.7f) * (h - 3.7f) / 0.5625f));
                Beam(cornice, SiegeMat.Iron, gin - langw * half + ni * 0.16f + Vector3.up * h, gin + langw * half + ni * 0.16f + Vector3.up * h, 0.07f, 0.07f);
            }
            // nt runs across the outer face, whose frame rgate faces outward.
            Vector3 nt = rgate * Vector3.right;
            ArchOpening(cornice, G(0f, 0f, cap + 0.02f), rgate, 7.6f, 8.4f, _trimMat);
            ArchOpening(cornice, G(0f, 0f, cap + 0.06f), rgate, 6f, 7.5f, SiegeMat.Shadow);
            // On each side: an iron-and-gold finial beside the inner and outer arch, a dark slot
            // high on the inner face, and a small dark arch high on the outer face.
            foreach (float s in new[] { -1f, 1f }) {
                Vector3 bar = gin + langw * s * 5f + ni * 0.25f + Vector3.up * StoneDoorSpring;
                Frustum(cornice, SiegeMat.Iron, bar, 0.1f, 0.2f, 0.5f, 6, false, true);
                Frustum(cornice, SiegeMat.Gold, bar + V(0f, 0.5f, 0f), 0.2f, 0f, 0.6f, 6, false, false);
                Vector3 barM = G(0f, 3.8f, cap + 0.25f) + nt * s * 4.7f;
                Frustum(cornice, SiegeMat.Iron, barM, 0.1f, 0.2f, 0.5f, 6, false, true);
                Frustum(cornice, SiegeMat.Gold, barM + V(0f, 0.5f, 0f), 0.2f, 0f, 0.6f, 6, false, false);
                RotatedBox(cornice, SiegeMat.Shadow, gin + langw * s * 4.1f + Vector3.up * 17.6f, V(0.4f, 1.8f, 0.06f), rin);
                ArchOpening(cornice, G(0f, 14.2f, cap + 0.06f) + nt * s * 4.6f, rgate, StoneKeepWall, 2.6f, SiegeMat.Shadow);
            }
            // One banner on each face, 22 up; the inner one faces the arena and the outer one
            // faces away.
            Banner(cloths, gin + ni * 0.3f + Vector3.up * 22f, 4f, 7f, ni);
            Banner(cloths, G(0f, 22f, cap + 0.3f), StoneDoorSpring, 6f, n);
            float ridge = 9.7f;
            // The ridge board sits 9.7 above the inner arch foot, and the parts below are placed
            // from apex along ni.
            Vector3 apex = gin + Vector3.up * ridge;
            RotatedBox(b, _trimMat, apex + ni * 0.9f, V(7.6f, 0.35f, 1.8f), rin); // a thin ridge board over the arch
            foreach (float hw in new[] { -3f, -1f, 1f, 3f }) RotatedBox(cornice, _wallMat, apex + langw * hw + ni * 0.55f + Vector3.down * 0.62f, V(0.45f, 0.9f, 1.1f), rin); // a row of bearers under the ridge board
            RotatedBox(cornice, _trimMat, apex + ni * 1.72f + Vector3.up * 0.62f, V(7.6f, 0.9f, 0.16f), rin); // cornice along the front of the ridge board
            foreach (float hw in new[] { -1f, 1f }) RotatedBox(cornice, _trimMat, apex + langw * hw * 3.72f + ni * 0.9f + Vector3.up * 0.62f, V(0.16f, 0.9f, 1.8f), rin);
            // gl and gr are the ends of a cloth sign hung on the front of the ridge, spanning
            // ±StoneDoorSpring across; a gold hem strip 0.2 deep runs beneath it.
            Vector3 gl = apex + ni * 1.84f - langw * StoneDoorSpring, gr = apex + ni * 1.84f + langw * StoneDoorSpring;
            Face(cloths, SiegeMat.Cloth, ni, gl + Vector3.up * 1.08f, gr + Vector3.up * 1.08f, gr + Vector3.down * 1.1f, gl + Vector3.down * 1.1f);
            Face(cloths, SiegeMat.Gold, ni, gl + Vector3.down * 1.1f, gr + Vector3.down * 1.1f, gr + Vector3.down * 1.3f, gl + Vector3.down * 1.3f);
            // Heralds stand ScaffoldHeight in front of the apex and 1.8 to either side; each one's
            // trumpet tips toward its own side.
            foreach (float signW in new[] { -1f, 1f }) Herald(cloths, apex + ni * ScaffoldHeight + langw * signW * 1.8f + Vector3.up * 0.175f, ni, langw * signW); // a herald either side on the ridge board
            // Towers stand at both outer corners, 0.6 in from the edge and 3.1 back from the outer
            // face, rising 6 above the wall top to 31.
            foreach (float side in new[] { -1f, 1f })
                ArenaTower(b, cornice, cloths, G(side * (gwo - 0.6f), 0f, cap - 3.1f), rgate, high + 6f, ni);
            // Three flagpoles on the wall top, halfway between the inner and outer faces.
            foreach (float px in new[] { -4f, 0f, 4f })
                FlagPole(cloths, G(px, high, (cellar + cap) * 0.5f), 6f, 1.6f, ni);
            // A statue just past each jamb angle, facing back in along that angle; its seed mixes
            // the gate and jamb angles and is truncated to int.
            foreach (float jambX in new[] { dw - 0.035f, dx + 0.035f })
                ArenaStatue(cornice, A(jambX, 0.9f, 4.2f), -ArenaLayout.Out(jambX), (int)(gate * 10f + jambX * KeepDoorSwing));
            // Three separate objects, and only the cloth one gets flare.
            Emit("Arena gatehouse", b, Root.transform);
            Emit("Arena gate details", cornice, Root.transform);
            Emit("Arena gate banners", cloths, Root.transform, flare: true);
        }
        // The herald on the gatehouse: a cloth cap and tabard, blowing a gilded trumpet hung with a cloth.
        private static void Herald(Batch b, Vector3 foot, Vector3 facing, Vector3 aside) {
            // The body is a stack of boxes at fixed heights above foot (legs to 0.9, tabard, head
            // at 1.78, cap at 1.98), all turned to face f.
            Vector3 f = facing.normalized;
            Quaternion rot = Quaternion.LookRotation(f);
            RotatedBox(b, SiegeMat.Hide, foot + V(0f, 0.45f, 0f), V(0.42f, 0.9f, 0.26f), rot);
            RotatedBox(b, SiegeMat.Cloth, foot + V(0f, 1.25f, 0f), V(0.56f, 0.75f, 0.34f), rot);
            RotatedBox(b, SiegeMat.Skin, foot + V(0f, 1.78f, 0f), V(0.28f, 0.3f, 0.28f), rot);
            RotatedBox(b, SiegeMat.Cloth, foot + V(0f, 1.98f, 0f), V(0.34f, 0.12f, 0.34f), rot);
            Vector3 mouth = foot + V(0f, 1.74f, 0f) + f * 0.16f;
            // The trumpet leaves the mouth tipped upward and toward aside; dir mixes 0.85 forward,
            // 0.45 up and 0.25 aside before normalising.
            Vector3 dir = (f * 0.85f + Vector3.up * 0.45f + aside.normalized * 0.25f).normalized;
            Log(b, SiegeMat.Gold, mouth, mouth + dir * 1.35f, 0.03f, 5, false);
            Log(b, SiegeMat.Gold, mouth + dir * 1.35f, mouth + dir * 1.5f, 0.13f, 8, true); // bell of the trumpet
            // The arm runs from the shoulder, 0.3 toward aside, to a point 0.45 along the trumpet.
            Beam(b, SiegeMat.Cloth, foot + V(0f, 1.45f, 0f) + aside.normalized * 0.3f, mouth + dir * 0.45f, 0.1f, 0.1f);
            // The hanging cloth spans 0.4 to 1.05 along the tube and drops about half a unit. en
            // is its horizontal normal, and both faces are drawn so it shows from either side.
            Vector3 el = mouth + dir * 0.4f, er = mouth + dir * 1.05f, en = Vector3.Cross(Vector3.up, dir).normalized;
            Face(b, SiegeMat.Cloth, en, el, er, er + Vector3.down * 0.5f, el + Vector3.down * 0.55f);
            Face(b, SiegeMat.Cloth, -en, el, er, er + Vector3.down * 0.5f, el + Vector3.down * 0.55f);
        }
        /// <summary>
        /// Builds a square tower 6.4 wide and height tall at foot, with merlons and arrow slits on
        /// every face, a pyramid roof, optional snow and a flagpole. Walls, details and flags go to
        /// the three batches passed in.
        /// </summary>
        private void ArenaTower(Batch walls, Batch details, Batch flags, Vector3 foot,
            Quaternion rotation, float height, Vector3 facing) {
            RotatedBox(walls, _wallMat, foot + V(0f, height * 0.5f, 0f), V(6.4f, height, 6.4f), rotation);
            RotatedBox(walls, _trimMat, foot + V(0f, height - 0.3f, 0f), V(7f, 0.6f, 7f), rotation);
            for (int side = 0; side < 4; side++) { // merlons and arrow slits on each face
                // Each face is reached by turning rotation a further 90°. Local z 3.2 is the face
                // itself, so merlons sit on the wall line and slits at 3.22 sit 0.02 proud of it
                // so they stay visible.
                Quaternion right = rotation * Quaternion.Euler(0f, side * 90f, 0f);
                for (int w = -1; w <= 1; w++)
                    RotatedBox(details, _wallMat, foot + right * V(w * 2.3f, height + 0.55f, 3.2f), V(1.1f, 1.1f, 0.6f), right);
                foreach (float fy in new[] { height * 0.42f, height * 0.7f })
                    RotatedBox(details, SiegeMat.Shadow, foot + right * V(0f, fy, 3.22f), V(0.38f, 1.7f, 0.05f), right);
            }
            // The roof's spin is the tower's yaw plus a quarter turn of π/4, so the four-sided
            // frustum turns with the tower.
            float tint = rotation.eulerAngles.y * Mathf.Deg2Rad + 0.7853982f;
            Vector3 caps = foot + V(0f, height, 0f);
            float rr = 3.8178f, hc = 8f;
            Frustum(walls, _options.Style == BuildStyle.Castle ? SiegeMat.Copper : SiegeMat.Copper2,
                caps, rr, 0f, hc, 4, false, true, tint);
            // Snow covers the upper half of the roof: it starts hc/2 up, with half the radius plus
            // 0.1 so it sits just outside the roof, and reaches 0.05 past the tip.
            if (_options.Snow) Frustum(walls, SiegeMat.Snow, caps + V(0f, hc * 0.5f, 0f), rr * 0.5f + 0.1f, 0f,
                hc * 0.5f + 0.05f, 4, false, false, tint);
            // The flagpole rises from 0.2 below the roof tip.
            FlagPole(flags, caps + V(0f, hc - 0.2f, 0f), 4.5f, StoneKeepWall, facing);
        }
        private void ArenaStatue(Batch b, Vector3 foot, Vector3 facing, int seed) {
            // Builds a standing armoured figure on a plinth. Its stone is Robe under the Castle
            // style and Snow otherwise, and L maps figure-local coordinates through rot onto foot.
            SiegeMat stone = _options.Style == BuildStyle.Castle ? SiegeMat.Robe : SiegeMat.Snow;
            Quaternion rot = Quaternion.LookRotation(facing);
            Vector3 L(float x, float y, float z) => foot + rot * V(x, y, z);
            RotatedBox(b, _trimMat, L(0f, 0.6f, 0f), V(1.5f, 1.2f, 1.5f), rot);
            RotatedBox(b, _wallMat, L(0f, 1.28f, 0f), V(1.7f, 0.16f, 1.7f), rot);
            // Legs are splayed by 3° about the figure's forward axis, mirrored for each side.
            foreach (float side in new[] { -1f, 1f }) // legs
                RotatedBox(b, stone, L(side * 0.28f, 2.25f, 0f), V(0.34f, 1.8f, 0.38f), rot * Quaternion.Euler(0f, 0f, side * 3f));
            RotatedBox(b, stone, L(0f, 3.75f, 0f), V(1.05f, 1.35f, 0.55f), rot);
            RotatedBox(b, stone, L(0f, 4.5f, 0f), V(1.3f, 0.32f, 0.6f), rot); // pauldrons
            Frustum(b, stone, L(0f, 4.66f, 0f), 0.26f, 0.3f, 0.55f, 8, true); // head and pointed helm
            Frustum(b, stone, L(0f, 5.2f, 0f), 0.36f, 0.06f, 0.45f, 8, false, false);
            RotatedBox(b, stone, L(-0.8f, 3.55f, 0.32f), V(0.95f, 1.35f, 0.14f), rot); // shield, resting against his side
            RotatedBox(b, _trimMat, L(-0.8f, 3.55f, 0.41f), V(0.22f, 0.22f, 0.06f), rot);
            Log(b, stone, L(0.72f, 1.3f, 0.15f), L(0.72f, 6.4f, 0.15f), 0.06f, 5, false); // spear, blade turned to the sky
            Frustum(b, stone, L(0.72f, 6.4f, 0.15f), 0.14f, 0f, 0.5f, 5, false, false);
            RotatedBox(b, stone, L(0.6f, 3.4f, 0.1f), V(0.3f, 0.9f, 0.3f), rot * Quaternion.Euler(0f, 0f, -20f)); // forearm, raised
        }
        /// <summary>
        /// Builds a covered box on the seating ring centred at angle centre. The royal box gets
        /// chairs, a lord and lady, a crowned gable and guards; the judges' box gets three benches
        /// and eight seated judges. Both share the platform, rails, back wall, canvas roof, posts
        /// and front banners.
        /// </summary>
        private void BuildArenaBox(float centre, bool royal) {
            Batch structure = new Batch(), details = new Batch(), canopy = new Batch();
            // half is π/16, so the box spans π/8 of the ring, from a to bedge.
            float half = 0.19634955f, a = centre - half, bedge = centre + half;
            // hard is the platform height; the eaves sit 6.6 above it on the royal box and 4.4 on
            // the judges' box.
            float hard = 5.6f;
            // Every call below uses these two depth lines: the rail and its cloth hang at
            // backFoot, and the back wall stands at frontFoot, 0.6 short of RowD(8).
            float frontFoot = ArenaLayout.RowD(8) - 0.6f, backFoot = -0.6f;
            float roof = hard + (royal ? 6.6f : 4.4f);
            // The curved box is built from six straight segments, each spanning a sixth of the
            // angle.
            for (int i = 0; i < 6; i++) {
                float a0 = Mathf.Lerp(a, bedge, i / 6f), b1 = Mathf.Lerp(a, bedge, (i + 1) / 6f);
                ArenaBand(structure, _seatMat, a0, b1, backFoot, frontFoot, hard, true);
                ArenaWall(structure, _trimMat, a0, b1, backFoot, 3.85f, hard, false);
                ArenaBand(structure, _wallMat, a0, b1, backFoot, 0f, 3.85f, false);
                ArenaWall(structure, _trimMat, a0, b1, backFoot, hard, hard + 1.1f, false);
                ArenaWall(structure, _trimMat, a0, b1, backFoot + 0.3f, hard, hard + 1.1f, true);
                // On the royal box the handrail is gold.
                ArenaBand(structure, royal ? SiegeMat.Gold : _trimMat, a0, b1, backFoot - 0.06f, backFoot + 0.36f, hard + 1.1f, true);
                if (royal) {
                    // A cloth hanging below the front rail, with a gilded hem.
                    ArenaWall(canopy, SiegeMat.Cloth, a0, b1, backFoot - 0.05f, hard - 1f, hard + 1.06f, false);
                    ArenaWall(canopy, SiegeMat.Gold, a0, b1, backFoot - 0.06f, hard - 1.2f, hard - 1f, false);
                }
                ArenaWall(structure, _wallMat, a0, b1, frontFoot, hard, roof + 0.6f, false); // the back wall, up to the eaves
                Vector3 pl = A(a0, backFoot - 0.4f, roof), pr = A(b1, backFoot - 0.4f, roof);
                Vector3 eu = A(a0, frontFoot + 0.2f, roof + 0.6f), ez = A(b1, frontFoot + 0.2f, roof + 0.6f);
                Vector3 ar = A(a0, (backFoot + frontFoot) * 0.5f, roof + 1.9f), bk = A(b1, (backFoot + frontFoot) * 0.5f, roof + 1.9f);
                // Each roof slope is a quad from one edge up to the ridge, which runs at mid depth
                // 1.9 above roof. The cross-product normal is flipped to point up, and both faces
                // are drawn so the canvas shows inside and out.
                foreach (var (e0, e1) in new[] { (pl, pr), (eu, ez) }) { // the two slopes of the canvas over the seats
                    Vector3 ns = Vector3.Cross(ar - e0, e1 - e0).normalized; if (ns.y < 0f) ns = -ns;
                    Face(canopy, SiegeMat.Cloth, ns, e0, ar, bk, e1);
                    Face(canopy, SiegeMat.Cloth, -ns, e0, ar, bk, e1);
                }
                for (int j = 0; j < 3; j++) { // a scalloped valance hanging from the front edge
                    Vector3 t0 = Vector3.Lerp(pl, pr, j / 3f), t1 = Vector3.Lerp(pl, pr, (j + 1) / 3f);
                    // Three scallops per segment, eighteen across the box, each a triangle 0.55
                    // deep drawn both ways.
                    Vector3 tb = (t0 + t1) * 0.5f + Vector3.down * 0.55f;
                    Face(canopy, SiegeMat.Cloth, -ArenaLayout.Out(centre), t0, tb, t1);
                    Face(canopy, SiegeMat.Cloth, ArenaLayout.Out(centre), t0, tb, t1);
                }
            }
            // The end walls, from the riser to the eaves
            foreach (float a0 in new[] { a, bedge }) {
                // side points along the ring away from centre at each end; each end wall gets a
                // face each way and starts at 4.2, above the riser.
                Vector3 side = Vector3.Cross(Vector3.up, ArenaLayout.Out(centre)) * (a0 < centre ? -1 : 1);
                Face(structure, _wallMat, side, A(a0, backFoot, 4.2f), A(a0, backFoot, roof + 0.6f), A(a0, frontFoot, roof + 0.6f), A(a0, frontFoot, 4.2f));
                Face(structure, _wallMat, -side, A(a0, backFoot, 4.2f), A(a0, backFoot, roof + 0.6f), A(a0, frontFoot, roof + 0.6f), A(a0, frontFoot, 4.2f));
            }
            // Five posts at quarter steps along the rail line. Each is a base 0.3 tall, a shaft up
            // to 0.3 below the eaves and a capital reaching the eaves, gold on the royal box.
            for (int i = 0; i <= 4; i++) {
                Vector3 b = A(Mathf.Lerp(a, bedge, i / 4f), backFoot + 0.15f, hard);
                Frustum(details, _trimMat, b, 0.28f, 0.28f, 0.3f, 10, true);
                Frustum(details, _trimMat, b + V(0f, 0.3f, 0f), 0.2f, 0.17f, roof - hard - 0.6f, 10, false);
                Frustum(details, royal ? SiegeMat.Gold : _trimMat, b + V(0f, roof - hard - 0.3f, 0f), 0.2f, 0.3f, 0.3f, 10, true);
            }
            // outward is the reverse of ArenaLayout.Out, and every part below faces along it.
            Vector3 outward = -ArenaLayout.Out(centre);
            Quaternion rot = Quaternion.LookRotation(outward);
            if (royal) {
                // Two gilded chairs, with the lord and lady seated in them.
                Batch govBulk = new Batch();
                foreach (float sd in new[] { -1f, 1f }) {
                    // The two chairs sit 1.1 either side of the centre line, StoneKeepWall in from
                    // frontFoot toward the rail.
                    Vector3 foot = A(centre, frontFoot - StoneKeepWall, hard) + rot * V(sd * 1.1f, 0f, 0f);
                    RotatedBox(details, SiegeMat.Gold, foot + V(0f, 0.3f, 0f), V(1f, 0.6f, 0.9f), rot);
                    RotatedBox(details, SiegeMat.Cloth, foot + V(0f, 0.64f, 0f), V(0.86f, 0.1f, 0.8f), rot);
                    RotatedBox(details, SiegeMat.Gold, foot + V(0f, 1.2f, 0f) - outward * 0.4f, V(1f, 1.8f, 0.14f), rot);
                    Frustum(details, SiegeMat.Gold, foot + V(0f, 2.1f, 0f) - outward * 0.4f, 0.14f, 0f, 0.4f, 6, false, false);
                    Vector3 dz = foot + V(0f, 0.69f, 0f);
                    // Each chair records a sittable seat on its cushion, with its edge 0.45 toward
                    // outward. Row −2 sets the royal chairs apart from the judges' −1, and Seed 0
                    // or 1 tells the two chairs apart.
                    ArenaSeats.Add(new ArenaSeat {
                        Spot = dz, Edge = dz + outward * 0.45f, Facing = rot,
                        Below = hard, Row = -2, Seed = sd < 0f ? 0 : 1, CanSit = true
                    });
                    // Lord and lady seated in the chairs.
                    RotatedBox(govBulk, SiegeMat.Cloth, dz + V(0f, 0.36f, 0f) - outward * 0.12f, V(0.52f, 0.72f, 0.36f), rot);
                    RotatedBox(govBulk, SiegeMat.Cloth, dz + V(0f, 0.12f, 0f) + outward * 0.2f, V(0.48f, 0.24f, 0.5f), rot);
                    RotatedBox(govBulk, SiegeMat.Hide, dz + V(0f, -0.36f, 0f) + outward * 0.42f, V(0.42f, 0.62f, 0.2f), rot);
                    RotatedBox(govBulk, SiegeMat.Skin, dz + V(0f, 0.88f, 0f) - outward * 0.12f, V(0.27f, 0.3f, 0.27f), rot);
                    // The sd −1 figure gets the taller 0.16 crown and the other a 0.09 circlet.
                    Frustum(govBulk, SiegeMat.Gold, dz + V(0f, 1.02f, 0f) - outward * 0.12f, 0.16f, 0.19f, sd < 0f ? 0.16f : 0.09f, 8, false);
                }
                // The figures are emitted as their own object and added to ArenaCrowd, apart from
                // the box itself.
                ArenaCrowd.Add(Emit("Lord and lady", govBulk, Root.transform, flare: true));
                Vector3 bp = A(centre, (backFoot + frontFoot) * 0.5f, hard + 0.02f);
                // A carpet 0.02 above the platform, running from the rail to 1.2 short of the
                // wall.
                RotatedBox(canopy, SiegeMat.Cloth, bp, V(StoneKeepWall, 0.02f, frontFoot - backFoot - 1.2f), rot);
                Vector3 east = rot * Vector3.right;
                // A triangular gable 5.4 wide and 3.4 tall rises over the rail at the eaves, drawn
                // both ways, with a disc emblem 1.25 up.
                Vector3 rail = A(centre, backFoot - 0.45f, roof);
                Vector3 top = rail + Vector3.up * 3.4f;
                Face(structure, _trimMat, outward, rail - east * 2.7f, top, rail + east * 2.7f);
                Face(structure, _trimMat, -outward, rail - east * 2.7f, top, rail + east * 2.7f);
                foreach (float nside in new[] { -1f, 1f }) // gilded newels
                    Beam(details, SiegeMat.Gold, rail + east * nside * 2.95f + Vector3.down * 0.08f, top + Vector3.up * 0.2f, 0.2f, 0.22f);
                Disc(canopy, SiegeMat.Cloth, SiegeMat.Gold, rail + Vector3.up * 1.25f + outward * 0.04f, outward, 0.78f, 12);
                // The crown at the gable's peak
                Frustum(details, SiegeMat.Gold, top + V(0f, 0.1f, 0f), 0.32f, 0.42f, 0.45f, 10, true, true);
                // Five crown points, 72° apart on a ring of radius 0.34.
                for (int spike = 0; spike < 5; spike++) {
                    float ang = spike * Mathf.PI * 2f / 5f;
                    Frustum(details, SiegeMat.Gold, top + V(Mathf.Sin(ang) * 0.34f, 0.55f, Mathf.Cos(ang) * 0.34f), 0.08f, 0f, 0.32f, 4, false);
                }
                // A flag pole and a guard at each end of the box.
                foreach (float jamb in new[] { a, bedge }) {
                    FlagPole(canopy, A(jamb, backFoot + 0.3f, roof + 0.6f), 5f, 1.3f, outward);
                    // Each guard is nudged 0.03 toward centre from its end of the box.
                    Guard(details, canopy, A(jamb + (jamb < centre ? 0.03f : -0.03f), backFoot + 0.9f, hard), outward);
                }
            } else {
                // across and behind are the box's lateral and depth axes, taken from rot.
                Vector3 across = rot * Vector3.right, behind = rot * Vector3.forward;
                Batch judges = new Batch();
                for (int tier = 0; tier < 3; tier++) {
                    // Three benches stepping back 1.6 each from 1.2 inside frontFoot, 0.25 above
                    // the platform.
                    Vector3 board = A(centre, frontFoot - 1.2f - tier * 1.6f, hard + 0.25f);
                    RotatedBox(details, SiegeMat.Planks, board, V(7.5f, 0.5f, 0.5f), rot); // levelled benches
                    // Tiers 1 and 2 seat four judges each, at −2.55, −0.85, 0.85 and 2.55 across,
                    // with tier 1 shifted 0.5 to stagger them. The seat record and its figure
                    // share the seed 7300 + tier·7 + s (7307–7310, then 7314–7317), so no seed
                    // repeats.
                    if (tier != 0) for (int s = 0; s < 4; s++) { // tiers one and two hold the judges
                        Vector3 foot = board + V(0f, 0.25f, 0f) + across * ((s - 1.5f) * 1.7f + (tier == 1 ? 0.5f : 0f));
                        ArenaSeats.Add(new ArenaSeat { Spot = foot, Edge = foot + behind * 0.25f, Facing = rot,
                            Below = hard, Row = -1, Seed = 7300 + tier * 7 + s, CanSit = true });
                        Spectator(judges, foot, rot, false, 7300 + tier * 7 + s);
                    }
                }
                // The judges form their own emitted object and are added to ArenaCrowd.
                ArenaCrowd.Add(Emit("Judges", judges, Root.transform));
            }
            // Banners hung below the front rail.
            foreach (float s in new[] { 0.2f, 0.5f, 0.8f }) {
                // Banners at 0.2, 0.5 and 0.8 along the span, each facing inward at its own angle;
                // the royal ones are larger and hang a little further out.
                float along = Mathf.Lerp(a, bedge, s);
                Banner(canopy, A(along, backFoot - (royal ? 0.14f : 0.08f), hard + 0.9f), royal ? 1.7f : 1.3f, royal ? 4.2f : 2.8f, -ArenaLayout.Out(along));
            }
            // Three objects per box, named for its kind; only the canopy gets flare.
            Emit(royal ? "Royal box" : "Judges' box", structure, Root.transform);
            Emit(royal ? "Royal box details" : "Judges' box details", details, Root.transform);
            Emit(royal ? "Royal box canopy" : "Judges' box canopy", canopy, Root.transform, flare: true);
        }
        // A spearman standing guard at the end of the royal box.
        private static void Guard(Batch b, Batch cloth, Vector3 foot, Vector3 facing) {
            // Uses the same stacked-box body as the herald, with iron legs, belt and pointed helm;
            // only the coat goes into the cloth batch. The spear stands 0.38 to the side, its
            // shaft running from 0.05 to 2.8 above foot, topped by a 0.35 iron head.
            Quaternion rot = Quaternion.LookRotation(facing);
            RotatedBox(b, SiegeMat.Iron, foot + V(0f, 0.45f, 0f), V(0.42f, 0.9f, 0.26f), rot); // legs
            RotatedBox(cloth, SiegeMat.Cloth, foot + V(0f, 1.25f, 0f), V(0.56f, 0.75f, 0.34f), rot); // coat
            RotatedBox(b, SiegeMat.Iron, foot + V(0f, 1.66f, 0f), V(0.64f, 0.14f, 0.38f), rot);
            RotatedBox(b, SiegeMat.Skin, foot + V(0f, 1.82f, 0f), V(0.28f, 0.3f, 0.28f), rot);
            Frustum(b, SiegeMat.Iron, foot + V(0f, 1.88f, 0f), 0.2f, 0.02f, 0.4f, 8, false, true);
            Vector3 spear = foot + V(0f, 1.2f, 0f) + rot * V(0.38f, 0f, 0.1f);
            Log(b, SiegeMat.Timber, spear + V(0f, -1.15f, 0f), spear + V(0f, 1.6f, 0f), 0.035f, 5, false);
            Frustum(b, SiegeMat.Iron, spear + V(0f, 1.6f, 0f), 0.07f, 0f, 0.35f, 4, false, false);
        }
    }
}
