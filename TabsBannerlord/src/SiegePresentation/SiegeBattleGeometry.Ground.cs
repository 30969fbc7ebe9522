/*
 * Generates procedural meshes for a siege battle scene: arched doors and windows with stone
 * surrounds, an on-demand scaffold or dais, the flat battlefield with roads and mud patches, hills
 * with trees and undergrowth around it, and the courtyard buildings. Builders fill Batch objects
 * with faces, triangles and boxes, then pass them to Emit (sometimes followed by Retint or
 * EmitPalette) under Root's transform, adding box or mesh colliders where units stand. The field
 * rectangle x -82..82, z -96..88 is shared: BuildGround tiles it, OutsideDistance measures from
 * it, BackdropHeight is zero inside it and GridLines packs lines densely across it. BuildScaffold
 * needs Root and stores the center and facing that ScaffoldPoint and ScaffoldSize later read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation {
	public sealed partial class SiegeBattleGeometry : IDisposable {
		/// <summary>
		/// Stacks stones up both sides of an opening from foot to spring height. Row count is
		/// spring / 0.62 rounded, at least 2: spring 2.5 gives 4 rows, each 0.625 tall less a 0.05
		/// gap. Even rows use wideA and odd rows wideB, so joints stagger. Each stone's inner edge
		/// sits at half from the center line.
		/// </summary>
		private static void Jambs(SiegeBattleGeometry.Batch b, Vector3 foot, Vector3 x, Vector3 y, Vector3 n, float half, float spring, float wideA, float wideB, float proud) {
			for (int rows = Mathf.Max(2, Mathf.RoundToInt(spring / 0.62f)), row = 0; row < rows; row++) {
				foreach (float side in new float[] { -1f, 1f })
				{
					float width = row % 2 == 0 ? wideA : wideB;
					// Depth proud + 0.06 centered at proud / 2 along n makes the stone run from
					// 0.03 behind the wall plane to 0.03 past proud.
					OBox(b, SiegeMat.Fieldstone, foot + x * side * (half + width * 0.5f) + y * (spring * (row + 0.5f) / rows) + n * (proud * 0.5f), x, y, n, V(width, spring / rows - 0.05f, proud + 0.06f), false);
				}
			}
		}

		/// <summary>
		/// Lays count + 1 stones on a half circle around c, from angle 0 (along +x) through π/2
		/// (along y) to π (along -x), so both end stones rest on the springing line. Each box takes
		/// up as its first axis and fore as its second, so width runs along the curve and t runs
		/// outward from the center.
		/// </summary>
		private static void ArchStones(SiegeBattleGeometry.Batch b, SiegeMat m, Vector3 c, Vector3 x, Vector3 y, Vector3 n, float radius, float thick, int count, int seed) {
			for (int i = 0; i <= count; i++) {
				float angle = Mathf.PI * i / count;
				Vector3 fore = x * Mathf.Cos(angle) + y * Mathf.Sin(angle);
				Vector3 up = y * Mathf.Cos(angle) - x * Mathf.Sin(angle);
				// Only an even count has a middle stone (count 6 gives i = 3); it is made 1.3
				// times thick. With an odd count no stone matches.
				bool voussoir = i * 2 == count;
				float t = thick * (voussoir ? 1.3f : 0.9f + 0.2f * H(seed, i));
				// Arc length at the stone's mid radius divided by count, trimmed to 86% to leave
				// joints: radius 0.5, t 0.3, count 6 gives 0.65 × π / 6 × 0.86 ≈ 0.29.
				float width = (radius + t * 0.5f) * Mathf.PI / count * 0.86f;
				OBox(b, m, c + fore * (radius + t * 0.5f) + n * (0.07f + 0.03f * H(seed, i + 20)), up, fore, n, V(width, t, 0.22f + 0.06f * H(seed, i + 40)), false);
			}
		}

		/// <summary>
		/// Fills the opening with a glass rectangle up to the spring line and an 8-wedge half disc
		/// above it, then adds a 6-stone arch ring, jamb stones and a sill slab. The glass sits
		/// 0.02 in front of the wall plane along n.
		/// </summary>
		private static void ArchWindow(SiegeBattleGeometry.Batch b, Vector3 sill, Vector3 x, Vector3 y, Vector3 n, float width, float height, int seed, SiegeMat glass) {
			float half = width * 0.5f;
			// The arch's radius is half the width, so subtracting it keeps the crown at height:
			// width 1.2, height 2 gives half 0.6, spring 1.4, crown 2.0.
			float spring = height - half;
			Vector3 o = n * 0.02f;
			Vector3 d = x * half;
			Face(b, glass, n, sill - d + o, sill + d + o, sill + d + y * spring + o, new Vector3?(sill - d + y * spring + o));
			Vector3 hub = sill + y * spring;
			for (int s = 0; s < 8; s++) {
				float a = Mathf.PI * s / 8f;
				float next = Mathf.PI * (s + 1) / 8f;
				Face(b, glass, n, hub + o, hub + o + (x * Mathf.Cos(a) + y * Mathf.Sin(a)) * half, hub + o + (x * Mathf.Cos(next) + y * Mathf.Sin(next)) * half, null);
			}
			// Only Glow windows get a vertical bar over the full height and a horizontal bar at
			// the spring line.
			if (glass == SiegeMat.Glow) {
				OBox(b, SiegeMat.Beam, sill + y * (height * 0.5f) + n * 0.05f, x, y, n, V(0.07f, height, 0.06f), false);
				OBox(b, SiegeMat.Beam, hub + n * 0.05f, x, y, n, V(width, 0.07f, 0.06f), false);
			}
			ArchStones(b, SiegeMat.Fieldstone, hub, x, y, n, half, 0.3f, 6, seed);
			// Jamb rows use spring / 0.6 with fixed 0.34 and 0.24 widths, placed like the loop in
			// Jambs.
			int rows2 = Mathf.Max(2, Mathf.RoundToInt(spring / 0.6f));
			for (int row = 0; row < rows2; row++) {
				foreach (float side in new float[] { -1f, 1f })
				{
					float stoneWidth = row % 2 == 0 ? 0.34f : 0.24f;
					OBox(b, SiegeMat.Fieldstone, sill + x * side * (half + stoneWidth * 0.5f) + y * (spring * (row + 0.5f) / rows2) + n * 0.07f, x, y, n, V(stoneWidth, spring / rows2 - 0.05f, 0.2f), false);
				}
			}
			// The sill stone is 0.55 wider than the opening and centered 0.1 below the sill.
			OBox(b, SiegeMat.Fieldstone, sill - y * 0.1f + n * 0.14f, x, y, n, V(width + 0.55f, 0.2f, 0.32f), true);
		}

		/// <summary>
		/// Builds a wooden leaf as a rectangle up to spring plus a 10-wedge half disc, so the
		/// door's crown is at spring + half. Shadow, iron straps and studs are layered at
		/// increasing offsets along n, in front of the leaf at 0.04, then an 8-stone arch and
		/// staggered jambs frame it.
		/// </summary>
		private static void ArchDoor(SiegeBattleGeometry.Batch b, Vector3 foot, Vector3 x, Vector3 y, Vector3 n, float width, float spring, int seed) {
			float half = width * 0.5f;
			Vector3 o = n * 0.04f;
			Vector3 hub = foot + y * spring;
			Face(b, SiegeMat.DoorWood, n, foot - x * half + o, foot + x * half + o, hub + x * half + o, new Vector3?(hub - x * half + o));
			for (int s = 0; s < 10; s++) {
				float a = Mathf.PI * s / 10f;
				float next = Mathf.PI * (s + 1) / 10f;
				Face(b, SiegeMat.DoorWood, n, hub + o, hub + o + (x * Mathf.Cos(a) + y * Mathf.Sin(a)) * half, hub + o + (x * Mathf.Cos(next) + y * Mathf.Sin(next)) * half, null);
			}
			// Height spring + half - 0.1 centered at (spring + half) / 2 leaves the strip 0.05
			// short of both the foot and the crown.
			OBox(b, SiegeMat.Shadow, foot + y * ((spring + half) * 0.5f) + n * 0.055f, x, y, n, V(0.05f, spring + half - 0.1f, 0.03f), false);
			// Straps sit at fixed fractions of spring only, so they stay below the arched part.
			foreach (float heightFrac in new float[] { 0.2f, 0.55f, 0.88f }) {
				OBox(b, SiegeMat.Iron, foot + y * (spring * heightFrac) + n * 0.08f, x, y, n, V(width - 0.12f, 0.12f, 0.04f), false);
			}
			foreach (float side in new float[] { -1f, 1f }) {
				OBox(b, SiegeMat.Iron, foot + x * side * 0.3f + y * (spring * 0.5f) + n * 0.12f, x, y, n, V(0.12f, 0.12f, 0.06f), false);
			}
			ArchStones(b, SiegeMat.Fieldstone, hub, x, y, n, half + 0.02f, 0.48f, 8, seed);
			int rows = Mathf.Max(2, Mathf.RoundToInt(spring / 0.62f));
			for (int row = 0; row < rows; row++) {
				foreach (float side in new float[] { -1f, 1f }) {
					float stoneWidth = row % 2 == 0 ? 0.58f : 0.4f;
					OBox(b, SiegeMat.Fieldstone, foot + x * side * (half + stoneWidth * 0.5f) + y * (spring * (row + 0.5f) / rows) + n * 0.09f, x, y, n, V(stoneWidth, spring / rows - 0.05f, 0.26f), false);
				}
			}
		}

		/// <summary>
		/// Set by BuildScaffold; while true, further BuildScaffold calls return at once.
		/// </summary>
		public bool HasScaffold {
			get;
			private set;
		}

		/// <summary>
		/// Origin that ScaffoldPoint offsets from.
		/// </summary>
		public Vector3 ScaffoldCenter {
			get;
			private set;
		}

		/// <summary>
		/// Maps scaffold-local coordinates to world: x along up × facing, y along world up, z along
		/// facing. Facing (0,0,1) gives right (1,0,0); facing (1,0,0) gives right (0,0,-1).
		/// </summary>
		public Vector3 ScaffoldPoint(float x, float y, float z) {
			Vector3 forward = this.ScaffoldFacing;
			Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
			return this.ScaffoldCenter + right * x + Vector3.up * y + forward * z;
		}

		/// <summary>
		/// Town sites sit 6.5 units toward -z from KeepFront; castle sites use a fixed z of -3.5.
		/// </summary>
		public Vector3 DefaultScaffoldSite(bool castle) {
			if (!castle) {
				return V(0f, 0f, this.KeepFront - 6.5f);
			}
			return V(0f, 0f, -3.5f);
		}

		public void BuildScaffold(Vector3 center, Vector3 facing, bool dais = false) {
			// Needs Root for the child node; a second call while HasScaffold is true builds
			// nothing.
			if (this.Root == null || this.HasScaffold) {
				return;
			}
			facing.y = 0f;
			// Snaps facing to its larger horizontal axis: (0.3,0,-0.8) becomes (0,0,-1). Ties and
			// a zero vector use the z branch, so (0,0,0) becomes (0,0,1). The axis-aligned result
			// lets ScaffoldBlock build axis-aligned blocks and ScaffoldSize swap sizes.
			facing = ((!(Mathf.Abs(facing.x) > Mathf.Abs(facing.z))) ? V(0f, 0f, (!(facing.z < 0f)) ? 1 : (-1)) : V(Mathf.Sign(facing.x), 0f, 0f));
			// Center and facing are stored before any block is built, because ScaffoldPoint reads
			// them.
			this.ScaffoldCenter = center;
			this.ScaffoldFacing = facing;
			this.HasScaffold = true;
			// Separate batches let wood, banners and flames be emitted below with different flags.
			SiegeBattleGeometry.Batch wood = new SiegeBattleGeometry.Batch();
			SiegeBattleGeometry.Batch cloth = new SiegeBattleGeometry.Batch();
			SiegeBattleGeometry.Batch flames = new SiegeBattleGeometry.Batch();
			// Deck planks 4.6 by 3.8 in local space, 0.09 thick, with their top at ScaffoldHeight.
			this.ScaffoldBlock(wood, SiegeMat.Planks, -2.3f, ScaffoldHeight - 0.09f, -1.9f, 2.3f, ScaffoldHeight, 1.9f);
			// The loops visit x -2.18, 0, 2.18 and z -1.78, 0, 1.78, giving nine posts under the
			// deck.
			for (float px = -2.18f; px <= 2.3f; px += 2.18f) {
				for (float pz = -1.78f; pz <= 1.9f; pz += 1.78f) {
					this.ScaffoldBlock(wood, SiegeMat.Timber, px - 0.1f, 0f, pz - 0.1f, px + 0.1f, ScaffoldHeight - 0.09f, pz + 0.1f);
				}
			}
			this.ScaffoldBlock(wood, SiegeMat.Timber, -2.33f, 0.05f, -1.93f, -2.28f, ScaffoldHeight - 0.09f, 1.93f);
			this.ScaffoldBlock(wood, SiegeMat.Timber, 2.28f, 0.05f, -1.93f, 2.33f, ScaffoldHeight - 0.09f, 1.93f);
			this.ScaffoldBlock(wood, SiegeMat.Timber, -2.3f, 0.05f, -1.93f, 2.3f, ScaffoldHeight - 0.09f, -1.88f);
			if (dais) {
				// The panel on the +z side is cloth for a dais and Shadow otherwise.
				this.ScaffoldBlock(cloth, SiegeMat.Cloth, -2.34f, 0.02f, 1.89f, 2.34f, ScaffoldHeight - 0.02f, 1.94f);
			}
			else {
				this.ScaffoldBlock(wood, SiegeMat.Shadow, -2.34f, 0.02f, 1.89f, 2.34f, ScaffoldHeight - 0.02f, 1.94f);
			}
			// Three steps rising 0.2, 0.4 and 0.6 lead up from -z; the step colliders below use
			// the same extents.
			this.ScaffoldBlock(wood, SiegeMat.Timber, -0.7f, 0f, -2.95f, 0.7f, 0.2f, -2.68f);
			this.ScaffoldBlock(wood, SiegeMat.Timber, -0.7f, 0f, -2.68f, 0.7f, 0.4f, -2.42f);
			this.ScaffoldBlock(wood, SiegeMat.Timber, -0.7f, 0f, -2.42f, 0.7f, 0.6f, -1.9f);
			if (!dais) {
				Vector3 p = this.ScaffoldPoint(0f, ScaffoldHeight, 0.55f);
				SiegeBattleGeometry.Frustum(wood, SiegeMat.Bark, p, 0.3f, 0.28f, 0.42f, 10, false, false, 0f);
				SiegeBattleGeometry.Frustum(wood, SiegeMat.Timber, p + V(0f, 0.42f, 0f), 0.28f, 0.27f, 0.02f, 10, true, false, 0f);
				SiegeBattleGeometry.Frustum(wood, SiegeMat.Hay, this.ScaffoldPoint(0.85f, ScaffoldHeight, 0.9f), 0.22f, 0.26f, 0.3f, 8, true, false, 0f);
			}
			foreach (float side in new float[] { -1f, 1f })
			{
				// Two uprights at x ±2.05 reach y 4.4; the crossbeam joins them at 4.25 and the
				// banners hang just below it.
				SiegeBattleGeometry.Log(wood, SiegeMat.Timber, this.ScaffoldPoint(side * 2.05f, ScaffoldHeight, -1.65f), this.ScaffoldPoint(side * 2.05f, 4.4f, -1.65f), 0.11f, 7, true, null);
			}
			SiegeBattleGeometry.Beam(wood, SiegeMat.Timber, this.ScaffoldPoint(-2.25f, 4.25f, -1.65f), this.ScaffoldPoint(2.25f, 4.25f, -1.65f), 0.16f, 0.16f);
			foreach (float side in new float[] { -1f, 1f })
			{
				Banner(cloth, this.ScaffoldPoint(side * 1.05f, 4.1f, -1.58f), 1.25f, 2.2f, facing);
			}
			foreach (float side in new float[] { -1f, 1f })
			{
				// Braziers stand at x ±3.2, beside the deck's 2.3 half-width, at y 0.8 -
				// ScaffoldHeight relative to the center.
				this.Brazier(wood, flames, this.ScaffoldPoint(side * 3.2f, 0.8f - ScaffoldHeight, 1.7f));
			}
			// Five posts at x -4.8 to 4.8 step 2.4; z is 5.3 - 0.5·|j|, so the row bows toward the
			// deck's far side (5.3 in the middle, 4.3 at the ends). Each post but the last is
			// linked by hide to the next at height 0.92.
			for (int j = -2; j <= 2; j++) {
				Vector3 post = this.ScaffoldPoint((float)j * 2.4f, 0f, 5.3f - (float)Mathf.Abs(j) * 0.5f);
				SiegeBattleGeometry.Log(wood, SiegeMat.Timber, post, post + Vector3.up * 1.05f, 0.06f, 6, true, null);
				if (j < 2) {
					Vector3 nextPost = this.ScaffoldPoint((float)(j + 1) * 2.4f, 0f, 5.3f - (float)Mathf.Abs(j + 1) * 0.5f);
					SiegeBattleGeometry.Beam(wood, SiegeMat.Hide, post + Vector3.up * 0.92f, nextPost + Vector3.up * 0.92f, 0.035f, 0.035f);
				}
			}
			Transform parent = Child(dais ? "Ceremony dais" : "Execution scaffold", this.Root.transform).transform;
			this.Emit("Scaffold", wood, parent, true, false);
			this.Emit("Scaffold banners", cloth, parent, true, true);
			this.Emit("Scaffold flames", flames, parent, false, false);
			// Colliders use ScaffoldSize so their world x and z extents follow the snapped facing.
			Vector3 deckSize = this.ScaffoldSize(4.6f, ScaffoldHeight, 3.8f);
			this.BoxCollider("Scaffold deck", this.ScaffoldPoint(0f, 0.4f, 0f), deckSize, parent);
			// Each step collider is centered at half its step's height and at the middle of its z
			// range: -2.95 to -2.68 gives -2.815 and depth 0.27.
			this.BoxCollider("Scaffold step", this.ScaffoldPoint(0f, 0.1f, -2.815f), this.ScaffoldSize(1.4f, 0.2f, 0.27f), parent);
			this.BoxCollider("Scaffold step 2", this.ScaffoldPoint(0f, 0.2f, -2.55f), this.ScaffoldSize(1.4f, 0.4f, 0.26f), parent);
			this.BoxCollider("Scaffold step 3", this.ScaffoldPoint(0f, 0.3f, -2.16f), this.ScaffoldSize(1.4f, 0.6f, 0.52f), parent);
		}

		/// <summary>
		/// When facing lies along x, local x and z land on world z and x, so the sizes swap. The
		/// 0.5 test suffices because facing is always a unit axis here.
		/// </summary>
		private Vector3 ScaffoldSize(float x, float y, float z) {
			if (!(Mathf.Abs(this.ScaffoldFacing.x) > 0.5f)) {
				return V(x, y, z);
			}
			return V(z, y, x);
		}

		/// <summary>
		/// Rotation can reverse corner order (facing -z maps local x0 &lt; x1 to world x0 &gt; x1),
		/// so Min and Max rebuild a valid box.
		/// </summary>
		private void ScaffoldBlock(SiegeBattleGeometry.Batch b, SiegeMat m, float x0, float y0, float z0, float x1, float y1, float z1) {
			Vector3 lhs = this.ScaffoldPoint(x0, y0, z0);
			Vector3 rhs = this.ScaffoldPoint(x1, y1, z1);
			SiegeBattleGeometry.Block(b, m, Vector3.Min(lhs, rhs), Vector3.Max(lhs, rhs), false);
		}

		private void BuildGround() {
			// The box's top is at y 0 and spans x -82..82, z -96..88.
			this.GroundColliders.Add(this.BoxCollider("Siege walkable ground", V(0f, -0.5f, -4f), V(164f, 1f, 184f), null));
			SiegeBattleGeometry.Batch field = new SiegeBattleGeometry.Batch();
			SiegeMat ground = this._ground;
			// Tiles the field with 4 by 4 quads: 41 columns (x -82 to 78) by 46 rows (z -96 to
			// 84).
			for (float z0 = -96f; z0 < 87.99f; z0 += 4f) {
				for (float x0 = -82f; x0 < 81.99f; x0 += 4f) {
					float x1 = Mathf.Min(82f, x0 + 4f);
					float z1 = Mathf.Min(88f, z0 + 4f);
					SiegeBattleGeometry.Face(field, ground, Vector3.up, V(x0, 0f, z0), V(x0, 0f, z1), V(x1, 0f, z1), new Vector3?(V(x1, 0f, z0)));
				}
			}
			SiegeBattleGeometry.PaintUvs(field, null);
			Retint(this.Emit("Field and courtyard ground", field, this.Root.transform, false, false), field, new Func<SiegeMat, Material>(this.GroundPaint));
			SiegeBattleGeometry.Batch roads = new SiegeBattleGeometry.Batch();
			// The road material depends on the Snow option.
			SiegeMat earth = (SiegeMat)(this._options.Snow ? 14 : 13);
			// The main track runs along the z axis from the field's south edge to z -12, with a
			// mud patch at its end and one at each ladder x.
			Track(roads, earth, new Vector3[] {
				V(0f, 0f, -96f),
				V(1.5f, 0f, -70f),
				V(-1f, 0f, -40f),
				V(0f, 0f, -12f)
			}, 7.5f, 11);
			SiegeBattleGeometry.Patch(roads, SiegeMat.Mud, V(0f, 0f, -13f), 13f, 6f, 21);
			for (int j = 0; j < SiegeLayout.LadderXs.Length; j++) {
				SiegeBattleGeometry.Patch(roads, SiegeMat.Mud, V(SiegeLayout.LadderXs[j], 0f, -8.5f), 4.5f, 3.5f, 30 + j);
			}
			foreach (float side in new float[] { -1f, 1f })
			{
				// Mirrored side tracks and patches; seed 40 + side gives 39 and 41 so the two
				// sides differ.
				Track(roads, earth, new Vector3[] {
					V(side * 6f, 0f, -30f),
					V(side * 24f, 0f, -36f),
					V(side * 42f, 0f, -46f),
					V(side * 42f, 0f, -64f)
				}, 5f, 40 + (int)side);
				SiegeBattleGeometry.Patch(roads, earth, V(side * 74f, 0f, -50f), 9f, 26f, 50 + (int)side);
			}
			// This track and the next share the point (0,0,30), so the two paths meet there.
			Track(roads, earth, new Vector3[] {
				V(0f, 0f, 3f),
				V(0f, 0f, 30f),
				V(-12f, 0f, 48f),
				V(-48f, 0f, 55f)
			}, 5.5f, 60);
			Track(roads, earth, new Vector3[] {
				V(0f, 0f, 30f),
				V(2f, 0f, 60f),
				V(0f, 0f, 88f)
			}, 6f, 61);
			foreach (float stairX in SiegeLayout.StairXs)
			{
				// (int)stairX truncates toward zero, so seeds follow the stair positions.
				SiegeBattleGeometry.Patch(roads, earth, V(stairX, 0f, 23f), 3.5f, 3f, 70 + (int)stairX);
			}
			SiegeBattleGeometry.Patch(roads, earth, V(30f, 0f, 46f), 6f, 6f, 80);
			SiegeBattleGeometry.PaintUvs(roads, null);
			Retint(this.Emit("Roads and trampled earth", roads, this.Root.transform, false, false), roads, new Func<SiegeMat, Material>(this.GroundPaint));
		}

		/// <summary>
		/// Builds a ribbon along a polyline lifted 0.03 above ground. Each segment is cut into
		/// ceil(length / 3) samples, at least one: (0,-96) to (1.5,-70) is about 26 long, giving 9.
		/// Left and right edges get their own width factor per sample. The final point gets exact
		/// half-width edges. Needs at least two points.
		/// </summary>
		private static void Track(SiegeBattleGeometry.Batch b, SiegeMat m, Vector3[] points, float width, int seed) {
			List<Vector3> left = new List<Vector3>();
			List<Vector3> right = new List<Vector3>();
			for (int i = 0; i < points.Length - 1; i++) {
				int steps = Mathf.Max(1, Mathf.CeilToInt((points[i + 1] - points[i]).magnitude / 3f));
				for (int j = 0; j < steps; j++) {
					Vector3 p = Vector3.Lerp(points[i], points[i + 1], (float)j / (float)steps);
					Vector3 dir = (points[i + 1] - points[i]).normalized;
					Vector3 across = Vector3.Cross(Vector3.up, dir);
					// Using the running sample count as the hash key varies width along the whole
					// track while keeping it fixed for a seed.
					int count = left.Count;
					float leftWidth = width * (0.42f + 0.16f * Hash(count, seed));
					float rightWidth = width * (0.42f + 0.16f * Hash(count, seed + 1));
					left.Add(p - across * leftWidth + new Vector3(0f, 0.03f, 0f));
					right.Add(p + across * rightWidth + new Vector3(0f, 0.03f, 0f));
				}
			}
			Vector3 end = points[points.Length - 1];
			Vector3 endDir = (end - points[points.Length - 2]).normalized;
			left.Add(end - Vector3.Cross(Vector3.up, endDir) * width * 0.5f + new Vector3(0f, 0.03f, 0f));
			right.Add(end + Vector3.Cross(Vector3.up, endDir) * width * 0.5f + new Vector3(0f, 0.03f, 0f));
			// One quad joins each pair of consecutive samples.
			for (int k = 0; k + 1 < left.Count; k++) {
				Face(b, m, Vector3.up, left[k], left[k + 1], right[k + 1], new Vector3?(right[k]));
			}
		}

		/// <summary>
		/// Draws a 14-wedge fan around center with x and z radii rx and rz, each spoke scaled by
		/// 0.7 + 0.3 × Hash. The last wedge wraps to spoke 0 with the same scale, so the outline
		/// closes. The lift of 0.04 + (seed % 5) × 0.002 puts patches above tracks (0.03) and
		/// offsets overlapping patches with different seeds.
		/// </summary>
		private static void Patch(SiegeBattleGeometry.Batch b, SiegeMat m, Vector3 center, float rx, float rz, int seed) {
			Vector3 lifted = center + new Vector3(0f, 0.04f + (float)(seed % 5) * 0.002f, 0f);
			for (int s = 0; s < 14; s++) {
				float a = (float)s * Mathf.PI * 2f / 14f;
				float next = (float)(s + 1) * Mathf.PI * 2f / 14f;
				float ra = 0.7f + 0.3f * Hash(s, seed);
				float rb = 0.7f + 0.3f * Hash((s + 1) % 14, seed);
				Face(b, m, Vector3.up, lifted, lifted + new Vector3(Mathf.Cos(a) * rx * ra, 0f, Mathf.Sin(a) * rz * ra), lifted + new Vector3(Mathf.Cos(next) * rx * rb, 0f, Mathf.Sin(next) * rz * rb), null);
			}
		}

		/// <summary>
		/// Euclidean distance from (x,z) to the field rectangle, zero inside: (90,100) gives dx 8,
		/// dz 12, about 14.4.
		/// </summary>
		private static float OutsideDistance(float x, float z) {
			float dx = Mathf.Max(0f, Mathf.Max(-82f - x, x - 82f));
			float dz = Mathf.Max(0f, Mathf.Max(-96f - z, z - 88f));
			return Mathf.Sqrt(dx * dx + dz * dz);
		}

		/// <summary>
		/// Zero inside the field. Foothills ease in from 3 to 98 units outside and grow with
		/// distance, capped at 380. A far term blends in between 520 and 850 units from the origin
		/// and adds 40 + 190 × ridge³, where ridge peaks when the Fbm value is 0.5. At the field
		/// edge both ramps are zero, so the hills meet the flat ground.
		/// </summary>
		public static float BackdropHeight(float x, float z) {
			float dist = SiegeBattleGeometry.OutsideDistance(x, z);
			if (dist <= 0f) {
				return 0f;
			}
			float ramp = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((dist - 3f) / 95f));
			// Maps world -2000..2000 onto 0..1 for the noise.
			float u = (x + 2000f) / 4000f;
			float v = (z + 2000f) / 4000f;
			float broad = SiegeTextures.Fbm(u, v, 18, 4, 901);
			float fine = SiegeTextures.Fbm(u, v, 7, 2, 902);
			float foothills = ramp * ((2.5f + Mathf.Min(dist, 380f) * 0.09f) * (0.45f + broad * 1.1f) + fine * Mathf.Min(dist, 380f) * 0.05f);
			float far = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Mathf.Sqrt(x * x + z * z) - 520f) / 330f));
			float ridge = 1f - Mathf.Abs(SiegeTextures.Fbm(u, v, 3, 4, 903) * 2f - 1f);
			return foothills + far * (40f + 190f * ridge * ridge * ridge);
		}

		private void BuildBackdrop() {
			float[] xs = SiegeBattleGeometry.GridLines(-82f, 82f);
			float[] zs = SiegeBattleGeometry.GridLines(-96f, 88f);
			// Heights are cached per grid point; P reads the cache while N recomputes slopes
			// through TerrainNormal.
			float[,] heights = new float[xs.Length, zs.Length];
			Vector3 P(int xi, int zi) {
				return V(xs[xi], heights[xi, zi], zs[zi]);
			}
			Vector3 N(int xi, int zi) {
				return SiegeBattleGeometry.TerrainNormal(xs[xi], zs[zi]);
			}
			Vector2 U(int xi, int zi) {
				return new Vector2(xs[xi] / 150f, zs[zi] / 150f);
			}
			for (int i = 0; i < xs.Length; i++) {
				for (int j = 0; j < zs.Length; j++) {
					heights[i, j] = SiegeBattleGeometry.BackdropHeight(xs[i], zs[j]);
				}
			}
			SiegeBattleGeometry.Batch near = new SiegeBattleGeometry.Batch();
			SiegeBattleGeometry.Batch distant = new SiegeBattleGeometry.Batch();
			for (int k = 0; k + 1 < xs.Length; k++) {
				for (int l = 0; l + 1 < zs.Length; l++) {
					float cx = (xs[k] + xs[k + 1]) * 0.5f;
					float cz = (zs[l] + zs[l + 1]) * 0.5f;
					// Cells whose center lies inside the field are skipped, since BuildGround
					// covers it.
					if (!(cx > -82f) || !(cx < 82f) || !(cz > -96f) || !(cz < 88f)) {
						SiegeBattleGeometry.Batch target = ((!(SiegeBattleGeometry.OutsideDistance(cx, cz) < 70f)) ? distant : near);
						// Each entry lists three (x index, z index) pairs, splitting the cell into
						// two triangles.
						int[][] tris = new int[][] {
							new int[] { k, l, k, l + 1, k + 1, l + 1 },
							new int[] { k, l, k + 1, l + 1, k + 1, l }
						};
						foreach (int[] tri in tris) {
							float mean = (heights[tri[0], tri[1]] + heights[tri[2], tri[3]] + heights[tri[4], tri[5]]) / 3f;
							// Jittering the mean by (Hash - 0.5) × 50 makes the 105 and 175
							// material bands ragged.
							float y = mean + (SiegeBattleGeometry.Hash(tri[0] * 131 + tri[1], tri[2] * 17 + tri[5]) - 0.5f) * 50f;
							SiegeMat mat = (SiegeMat)((y > 175f) ? 15 : ((y > 105f) ? 26 : (int)this._ground));
							target.Tri(mat, P(tri[0], tri[1]), P(tri[2], tri[3]), P(tri[4], tri[5]), N(tri[0], tri[1]), N(tri[2], tri[3]), N(tri[4], tri[5]), U(tri[0], tri[1]), U(tri[2], tri[3]), U(tri[4], tri[5]));
						}
					}
				}
			}
			Retint(this.Emit("Surrounding hills", near, this.Root.transform, false, false), near, new Func<SiegeMat, Material>(this.GroundPaint));
			// Only hills within 70 units of the field get collision.
			this.GroundColliders.Add(this.MeshColliderFrom("Surrounding hills collision", near, null));
			Retint(this.Emit("Distant hills", distant, this.Root.transform, false, false), distant, new Func<SiegeMat, Material>(this.GroundPaint));
			SiegeBattleGeometry.Batch woods = new SiegeBattleGeometry.Batch();
			SiegeBattleGeometry.Batch farWoods = new SiegeBattleGeometry.Batch();
			SiegeBattleGeometry.Batch undergrowth = new SiegeBattleGeometry.Batch();
			int trees = 0;
			// Candidate trees on an 11-unit grid, 78 positions per axis, each offset by (Hash -
			// 0.5) × 9.
			for (float gx = -424f; gx < 430f; gx += 11f) {
				for (float gz = -424f; gz < 430f; gz += 11f) {
					int ix = Mathf.RoundToInt(gx);
					int iz = Mathf.RoundToInt(gz);
					float tx = gx + (SiegeBattleGeometry.Hash(ix, iz) - 0.5f) * 9f;
					float tz = gz + (SiegeBattleGeometry.Hash(iz, ix) - 0.5f) * 9f;
					float dist = SiegeBattleGeometry.OutsideDistance(tx, tz);
					// Keeps trees between 9 and 300 units outside the field.
					if (!(dist < 9f) && !(dist > 300f)) {
						// Drops trees with |x| < 9 beyond the field's z ends, where the tracks
						// along x ≈ 0 meet the field edges.
						if (!(Mathf.Abs(tx) < 9f) || !(tz < -96f) && !(tz > 88f)) {
							float t = SiegeTextures.Fbm((tx + 600f) / 1200f, (tz + 600f) / 1200f, 6, 3, 911);
							// Density is zero at 9 units out and full at 49, multiplied by a noise
							// mask that is zero below 0.38.
							float density = Mathf.Clamp01((dist - 9f) / 40f) * Mathf.Clamp01((t - 0.38f) * 3.2f);
							// The cap is checked before the increment, so up to 1501 trees are
							// placed.
							if (!(SiegeBattleGeometry.Hash(ix + 7, iz - 3) > density) && trees <= 1500) {
								trees++;
								Vector3 p = V(tx, SiegeBattleGeometry.BackdropHeight(tx, tz), tz);
								// Trees within 90 go to the near batch; the last argument is 2, 1
								// or 0 for under 35, under 90 and beyond.
								this.TabsTree((dist < 90f) ? woods : farWoods, p, 7f + SiegeBattleGeometry.Hash(ix, iz + 9) * 7f, ix * 31 + iz, (dist < 35f) ? 2 : ((dist < 90f) ? 1 : 0));
							}
						}
					}
				}
			}
			Vector2 tuft = this.Pal(this._colors.Tuft);
			Vector2 tuftAlt = this.Pal(this._colors.TuftAlt);
			Vector2 rock = this.Pal(this._colors.Rock);
			// 1500 scattered attempts inside the field, skipping the rectangle x -76..76, z
			// -11.5..83, the strip |x| < 7 and the band |z + 2.5| < 12. Hash below 0.9 picks
			// grass, otherwise a boulder.
			for (int s = 0; s < 1500; s++) {
				float sx = Mathf.Lerp(-80f, 80f, SiegeBattleGeometry.Hash(s, 971));
				float sz = Mathf.Lerp(-94f, 86f, SiegeBattleGeometry.Hash(s, 972));
				if (!(sx > -76f && sx < 76f && sz > -11.5f && sz < 83f) && !(Mathf.Abs(sx) < 7f) && !(Mathf.Abs(sz - -2.5f) < 12f)) {
					Vector3 c = V(sx, 0f, sz);
					if (SiegeBattleGeometry.Hash(s, 973) < 0.9f) {
						SiegeBattleGeometry.GrassClump(undergrowth, (SiegeBattleGeometry.Hash(s, 975) < 0.5f) ? tuft : tuftAlt, c + V(0f, -0.05f, 0f), 0.75f + SiegeBattleGeometry.Hash(s, 974) * 0.5f, s, 5);
					} else {
						SiegeBattleGeometry.Boulder(undergrowth, rock, c + V(0f, 0.08f, 0f), V(0.35f + SiegeBattleGeometry.Hash(s, 977) * 0.5f, 0.22f + SiegeBattleGeometry.Hash(s, 978) * 0.25f, 0.35f + SiegeBattleGeometry.Hash(s, 979) * 0.4f), s);
					}
				}
			}
			// Eight fixed trees along the x ≈ ±80 edges at z 10, 29, 48 and 67.
			foreach (float side in new float[] { -1f, 1f })
			{
				for (int tree = 0; tree < 4; tree++) {
					this.TabsTree(woods, V(side * (79.5f + (float)(tree % 2)), 0f, (float)(10 + tree * 19)), (float)(7 + tree % 3), tree * 13 + (int)side, 2);
				}
			}
			this.EmitPalette("Woodland", woods, true, 120f);
			this.EmitPalette("Distant woodland", farWoods, false, 180f);
			this.EmitPalette("Undergrowth", undergrowth, false, 80f);
		}

		/// <summary>
		/// Builds grid lines across -900..900: 30 apart far out, 15 apart from -430 and up to 430,
		/// and 8 apart from min through max + 0.01. For z (-96, 88) the 8-unit run gives 24 lines
		/// ending exactly at 88.
		/// </summary>
		private static float[] GridLines(float min, float max) {
			List<float> lines = new List<float>();
			for (float v = -900f; v < -431f; v += 30f) {
				lines.Add(v);
			}
			for (float v = -430f; v < min - 1f; v += 15f) {
				lines.Add(v);
			}
			for (float v = min; v <= max + 0.01f; v += 8f) {
				lines.Add(v);
			}
			for (float v = max + 15f; v <= 430f; v += 15f) {
				lines.Add(v);
			}
			for (float v = 460f; v <= 900.01f; v += 30f) {
				lines.Add(v);
			}
			return lines.ToArray();
		}

		/// <summary>
		/// Seven blades at jittered angles around p; each blade is two triangles of opposite
		/// winding, so it shows from both sides.
		/// </summary>
		private static void GrassTuft(SiegeBattleGeometry.Batch b, Vector3 p, float height, int seed, SiegeMat m) {
			for (int i = 0; i < 7; i++) {
				float angle = ((float)i + SiegeBattleGeometry.Hash(i, seed)) * Mathf.PI * 2f / 7f;
				Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
				Vector3 half = Vector3.Cross(Vector3.up, dir) * 0.045f;
				Vector3 root = p + dir * (0.05f + SiegeBattleGeometry.Hash(i, seed + 1) * 0.12f);
				Vector3 end = root + dir * height * (0.25f + 0.3f * SiegeBattleGeometry.Hash(i, seed + 2)) + Vector3.up * height * (0.7f + 0.3f * SiegeBattleGeometry.Hash(i, seed + 3));
				b.Tri(m, root - half, end, root + half);
				b.Tri(m, root + half, end, root - half);
			}
		}

		/// <summary>
		/// Central differences over a step that grows with distance from the field, at least 2. On
		/// flat ground dx and dz are 0, so the result is (0,1,0).
		/// </summary>
		private static Vector3 TerrainNormal(float x, float z) {
			float step = Mathf.Max(2f, SiegeBattleGeometry.OutsideDistance(x, z) * 0.04f);
			float dx = SiegeBattleGeometry.BackdropHeight(x + step, z) - SiegeBattleGeometry.BackdropHeight(x - step, z);
			float dz = SiegeBattleGeometry.BackdropHeight(x, z + step) - SiegeBattleGeometry.BackdropHeight(x, z - step);
			return new Vector3(-dx, 2f * step, -dz).normalized;
		}

		private void PlantTree(SiegeBattleGeometry.Batch b, Vector3 p, float height, int seed) {
			// Hash(seed, 931) is compared with 0.85 under snow and 0.45 otherwise; conifers are
			// made 1.25 times taller.
			if ((this._options.Snow ? (SiegeBattleGeometry.Hash(seed, 931) < 0.85f) : (SiegeBattleGeometry.Hash(seed, 931) < 0.45f))) {
				ConiferTree(b, p, height * 1.25f, seed, SiegeMat.Conifer, this._options.Snow);
			}
			else {
				DeciduousTree(b, p, height, seed, (SiegeMat)(this._options.Snow ? 23 : 22));
			}
		}

		/// <summary>
		/// Props go into one batch; each building footprint gets a full-height box collider and a
		/// mesh chosen by name: Keep, Well, or a house seeded by its name's hash masked to 0..255.
		/// Both batches are emitted once after the loop.
		/// </summary>
		private void BuildCourtyard() {
			SiegeBattleGeometry.Batch buildings = new SiegeBattleGeometry.Batch();
			SiegeBattleGeometry.Batch stores = new SiegeBattleGeometry.Batch();
			this.CourtyardProps(stores);
			foreach (SiegeFootprint footprint in SiegeLayout.Buildings(this._options.Style)) {
				SiegeFootprint current = footprint;
				// Footprints starting at negative z get neither collider nor mesh.
				if (!(current.Rect.MinZ < 0f)) {
					this.BoxCollider(current.Name, V(current.Rect.CenterX, current.Height * 0.5f, current.Rect.CenterZ), V(current.Rect.MaxX - current.Rect.MinX, current.Height, current.Rect.MaxZ - current.Rect.MinZ), null);
					if (current.Name == "Keep") {
						this.Keep(buildings, current.Rect, current.Height);
					}
					else if (current.Name == "Well") {
						this.Well(buildings, current.Rect);
					}
					else {
						this.House(buildings, current.Rect, current.Height, current.Name.GetHashCode() & 255);
					}
				}
			}
			this.Emit("Keep and town houses", buildings, this.Root.transform, true, true);
			this.Emit("Courtyard stores", stores, this.Root.transform, true, false);
		}
	}
}
