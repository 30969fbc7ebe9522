/*
 * Builds procedural meshes for small props (a sack, a bucket, a flower pot, a broom, a gold knob,
 * pebbles) and for the stone keep's great hall, and exposes the keep state and runtime controls
 * for its door and lights. KeepHall reserves the footprint, then hands three batches (hall, cloth,
 * flames) to the stone or timber builder and emits each batch separately. StoneKeepHall records
 * KeepHallRect, KeepOuterRect, KeepEntrance, KeepDoorFront and KeepDoorHalf, which InsideKeep and
 * outside callers read. KeepHall sets HasKeepHall after the build and then calls SetKeepDoor(1f),
 * so the door leaves start fully open.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Integration.Sim;
using UnityEngine;

namespace TabsBannerlord.SiegePresentation;

public sealed partial class SiegeBattleGeometry : IDisposable
{
	private static void PropSack(Batch b, Vector3 foot, float scale, int seed)
	{
		// The tilt about X is (Hash - 0.5) * 16 degrees, so a hash of 0.75 gives 4 degrees;
		// Hash(seed, 4) * 360 sets the yaw.
		Quaternion rotation = Quaternion.Euler((Hash(seed, 3) - 0.5f) * 16f, Hash(seed, 4) * 360f, 0f);
		Ball(b, SiegeMat.Canvas, foot + Vector3.up * 0.3f * scale, new Vector3(0.34f, 0.32f, 0.3f) * scale, 6, 10, rotation, 0.05f, seed);
		// The neck sits 0.62 * scale along the tilted up axis, so the tie follows the body's lean
		// instead of rising straight up.
		Vector3 neck = foot + rotation * Vector3.up * 0.62f * scale;
		// The gathered top starts 0.06 below the neck, so it overlaps the body and the binding
		// ring.
		Lathe(b, SiegeMat.Canvas, neck - rotation * Vector3.up * 0.06f * scale, rotation * Vector3.up, new Vector2[4]
		{
			new Vector2(0.09f, 0f),
			new Vector2(0.05f, 0.06f),
			new Vector2(0.08f, 0.13f),
			new Vector2(0.06f, 0.17f)
		}, 8, weathered: true);
		Ring(b, SiegeMat.Hide, neck, rotation * Vector3.up, 0.055f * scale, 0.016f * scale, 10, 4);
	}

	private static void PropBucket(Batch b, Vector3 foot, float scale)
	{
		// The profile climbs the outer stave wall, rolls over the rim lip and descends the inner
		// wall to a floor at 0.06. One lathe therefore yields both outer and inner surfaces, and
		// the final radius-0 point closes the inner floor.
		Lathe(b, SiegeMat.Beam, foot, Vector3.up, new Vector2[7]
		{
			new Vector2(0.17f, 0f),
			new Vector2(0.22f, 0.34f),
			new Vector2(0.223f, 0.352f),
			new Vector2(0.211f, 0.36f),
			new Vector2(0.199f, 0.352f),
			new Vector2(0.165f, 0.06f),
			new Vector2(0f, 0.06f)
		}.Scaled(scale), 12, capTop: true);
		// A flat disc at 0.3 * scale, just below the 0.34 rim, fills the inside with the Shadow
		// material.
		Lathe(b, SiegeMat.Shadow, foot + Vector3.up * 0.3f * scale, Vector3.up, new Vector2[2]
		{
			new Vector2(0.2f, 0f),
			new Vector2(0f, 0f)
		}.Scaled(scale), 12);
		float[] hoopHeights = new float[2] { 0.07f, 0.27f };
		foreach (float hoop in hoopHeights)
		{
			// The hoop radius follows the stave taper plus a small gap. At hoop 0.07 the wall is
			// 0.1803 and the hoop is 0.1903 * scale + 0.006. At 0.27 the hoop is about 0.2197 *
			// scale + 0.006.
			Ring(b, SiegeMat.Iron, foot + Vector3.up * hoop * scale, Vector3.up, (0.18f + 0.05f * hoop / 0.34f) * scale + 0.006f, 0.012f * scale, 14, 4, 1.5f);
		}
		List<Vector3> handle = new List<Vector3>();
		// Nine points over angles 0 to PI make a half circle. It runs from x = +0.22 to -0.22 and
		// peaks 0.2 above the 0.34 rim.
		for (int j = 0; j <= 8; j++)
		{
			float angle = Mathf.PI * (float)j / 8f;
			handle.Add(foot + new Vector3(Mathf.Cos(angle) * 0.22f, 0.34f + Mathf.Sin(angle) * 0.2f, 0f) * scale);
		}
		Rope(b, SiegeMat.Iron, handle, 0.01f * scale, 4);
	}

	private static void PropFlowerPot(Batch b, Vector3 foot, float scale, int seed)
	{
		Lathe(b, SiegeMat.Brick, foot, Vector3.up, new Vector2[4]
		{
			new Vector2(0.1f, 0f),
			new Vector2(0.13f, 0.16f),
			new Vector2(0.15f, 0.18f),
			new Vector2(0.14f, 0.2f)
		}.Scaled(scale), 10, capTop: true, weathered: true);
		for (int j = 0; j < 5; j++)
		{
			// Spacing each bloom 1.3 radians apart, plus a seeded offset, scatters the five blooms
			// around a 0.07 radius.
			float angle = (float)j * 1.3f + Hash(seed, j);
			Vector3 bloom = foot + new Vector3(Mathf.Cos(angle) * 0.07f, 0.26f + 0.05f * Hash(seed, j + 9), Mathf.Sin(angle) * 0.07f) * scale;
			Ball(b, SiegeMat.Foliage, bloom, new Vector3(0.08f, 0.06f, 0.08f) * scale, 3, 6);
			// Even j picks red, so blooms 0, 2 and 4 are red and 1 and 3 are yellow.
			Ball(b, (j % 2 == 0) ? SiegeMat.FlowerRed : SiegeMat.FlowerYellow, bloom + Vector3.up * 0.05f * scale, Vector3.one * 0.03f * scale, 3, 5);
		}
	}

	private static void PropBroom(Batch b, Vector3 foot, Vector3 lean)
	{
		// lean sets both the handle direction and its length; the top is foot + lean.
		Vector3 top = foot + lean;
		Vector3 axis = lean.normalized;
		// The shaft begins 0.3 along the axis, inside the bristles that reach 0.34, so the join is
		// hidden.
		Log(b, SiegeMat.Beam, foot + axis * 0.3f, top, 0.022f, 6, cap: true, SiegeMat.BeamEnd);
		Lathe(b, SiegeMat.Straw, foot, axis, new Vector2[3]
		{
			new Vector2(0.11f, 0f),
			new Vector2(0.09f, 0.2f),
			new Vector2(0.04f, 0.34f)
		}, 8, capTop: true);
		Ring(b, SiegeMat.Hide, foot + axis * 0.27f, axis, 0.05f, 0.014f, 10, 4);
	}

	/// <summary>
	/// The collar is 0.5 * r tall and the ball is centred 1.4 * r up with radius r. The ball's
	/// bottom, at 0.4 * r, therefore sinks into the collar.
	/// </summary>
	private static void GoldKnob(Batch b, Vector3 at, float r)
	{
		Lathe(b, SiegeMat.Gold, at, Vector3.up, new Vector2[2]
		{
			new Vector2(r * 0.7f, 0f),
			new Vector2(r * 0.4f, r * 0.5f)
		}, 8);
		Ball(b, SiegeMat.Gold, at + Vector3.up * r * 1.4f, Vector3.one * r, 5, 9);
	}

	private static void Pebble(Batch b, SiegeMat m, Vector3 centre, Vector3 radii, int seed)
	{
		// The rotation depends only on seed, so the same seed reproduces the same pebble
		// orientation.
		Ball(b, m, centre, radii, 5, 9, Quaternion.Euler(Hash(seed, 1) * 40f, Hash(seed, 2) * 360f, Hash(seed, 3) * 40f), 0.14f, seed);
	}

	public bool HasKeepHall { get; private set; }

	public SiegeRect KeepHallRect { get; private set; }

	public SiegeRect KeepOuterRect { get; private set; }

	public float KeepDoorHalf { get; private set; }

	public Vector3 KeepEntrance { get; private set; }

	public Vector3 KeepDoorFront { get; private set; }

	/// <summary>
	/// Tests against the inner hall rect with a 0.3 margin on three sides and 0.8 on the min-Z
	/// side, where the door is. Someone standing in the doorway threshold counts as inside. For
	/// inner MinZ = 10, any z above 9.2 passes.
	/// </summary>
	public bool InsideKeep(Vector3 local)
	{
		if (!HasKeepHall)
		{
			return false;
		}
		if (local.x > KeepHallRect.MinX - 0.3f && local.x < KeepHallRect.MaxX + 0.3f && local.z > KeepHallRect.MinZ - 0.8f)
		{
			return local.z < KeepHallRect.MaxZ + 0.3f;
		}
		return false;
	}

	public void SetKeepDoor(float open)
	{
		// The value is clamped to 0..1 and stored before the leaves are touched. The leaves are
		// null until KeepDoorLeaves has run, hence the checks.
		KeepDoorOpen = Mathf.Clamp01(open);
		if (_keepDoorLeft != null)
		{
			// The leaves swing in opposite directions, each up to 100 degrees when fully open.
			_keepDoorLeft.localRotation = Quaternion.Euler(0f, -100f * KeepDoorOpen, 0f);
		}
		if (_keepDoorRight != null)
		{
			_keepDoorRight.localRotation = Quaternion.Euler(0f, 100f * KeepDoorOpen, 0f);
		}
	}

	public void AnimateKeepLights(float time)
	{
		for (int i = 0; i < KeepLights.Count; i++)
		{
			if (!(KeepLights[i] == null))
			{
				// Two sines with per-light phases keep the lights out of step. The factor ranges
				// from 0.79 to 1.01 of KeepLightBase[i], which is indexed alongside KeepLights.
				float flicker = 0.9f + 0.07f * Mathf.Sin(time * 7.3f + (float)i * 1.7f) + 0.04f * Mathf.Sin(time * 13.1f + (float)i * 4.1f);
				KeepLights[i].intensity = KeepLightBase[i] * flicker;
			}
		}
	}

	public void SetKeepLightsEnabled(bool on)
	{
		foreach (Light keepLight in KeepLights)
		{
			// Writes enabled only when it differs from the requested state.
			if (keepLight != null && keepLight.enabled != on)
			{
				keepLight.enabled = on;
			}
		}
	}

	private void KeepHall(Batch outside, SiegeRect r, float height)
	{
		// The footprint is blocked and added to _townSolids before the interior is built.
		Block(r);
		_townSolids.Add(r);
		Batch hall = new Batch();
		Batch cloth = new Batch();
		Batch flames = new Batch();
		if (Stone)
		{
			StoneKeepHall(outside, hall, cloth, flames, r, height);
		}
		else
		{
			TimberKeepHall(outside, hall, cloth, flames, r, height);
		}
		// Hall, cloth and flames are emitted as separate objects so they can get different
		// options: cloth has shadows set and flames have collide set to false.
		Emit("Keep hall", hall, Root.transform);
		Emit("Keep hall cloth", cloth, Root.transform, shadows: true);
		Emit("Keep hall flames", flames, Root.transform, collide: false);
		HasKeepHall = true;
		// Runs after the builder has created the door leaves, so the open rotation actually
		// reaches them.
		SetKeepDoor(1f);
	}

	private void StoneKeepHall(Batch b, Batch hall, Batch cloth, Batch flames, SiegeRect r, float height)
	{
		float wall = 1.4f;
		float doorHalf = 1.5f;
		float spring = 3.6f;
		// The crown is the top of the semicircular door arch, at 3.6 + 1.5 = 5.1.
		float crown = spring + doorHalf;
		float cx = r.CenterX;
		float ceiling = 7.2f;
		// The inner rect is the outer rect inset by the 1.4 wall thickness on every side. Later
		// placements all work from it.
		SiegeRect inner = new SiegeRect(r.MinX + wall, r.MaxX - wall, r.MinZ + wall, r.MaxZ - wall);
		KeepHallRect = inner;
		KeepEntrance = V(cx, 0f, inner.MinZ + 2.6f);
		KeepDoorFront = V(cx, 0f, r.MinZ - 2.4f);
		KeepOuterRect = r;
		KeepDoorHalf = doorHalf;
		// Back wall at full width, then two side walls between the front and back walls, then the
		// front wall split around a 3 m door gap.
		Block(b, SiegeMat.CastleStone, V(r.MinX, 0f, r.MaxZ - wall), V(r.MaxX, height, r.MaxZ));
		Block(b, SiegeMat.CastleStone, V(r.MinX, 0f, r.MinZ + wall), V(r.MinX + wall, height, r.MaxZ - wall));
		Block(b, SiegeMat.CastleStone, V(r.MaxX - wall, 0f, r.MinZ + wall), V(r.MaxX, height, r.MaxZ - wall));
		Block(b, SiegeMat.CastleStone, V(r.MinX, 0f, r.MinZ), V(cx - doorHalf, height, r.MinZ + wall));
		Block(b, SiegeMat.CastleStone, V(cx + doorHalf, 0f, r.MinZ), V(r.MaxX, height, r.MinZ + wall));
		// The wall above the door is built from 14 vertical slices. Each slice's bottom follows
		// the semicircle spring + sqrt(doorHalf² - dx²). The first slice has dx ≈ -1.393 and a
		// bottom ≈ 4.16; slice 7 has dx ≈ 0.107 and a bottom ≈ 5.10. Max(0, …) keeps the root
		// argument non-negative.
		for (int i = 0; i < 14; i++)
		{
			float x0 = cx - doorHalf + 2f * doorHalf * (float)i / 14f;
			float x1 = cx - doorHalf + 2f * doorHalf * (float)(i + 1) / 14f;
			float dx = (x0 + x1) * 0.5f - cx;
			float y = spring + Mathf.Sqrt(Mathf.Max(0f, doorHalf * doorHalf - dx * dx));
			Block(b, SiegeMat.CastleStone, V(x0, y, r.MinZ), V(x1, height, r.MinZ + wall), capTop: true);
		}
		// A 0.6-thick roof slab spans the top between the walls.
		Block(b, SiegeMat.CastleStone, V(r.MinX + wall, height - 0.6f, r.MinZ + wall), V(r.MaxX - wall, height, r.MaxZ - wall));
		float leftSpan = cx - doorHalf - r.MinX;
		float rightSpan = r.MaxX - (cx + doorHalf);
		BoxCollider("Keep wall", V(r.CenterX, height * 0.5f, r.MaxZ - wall * 0.5f), V(r.MaxX - r.MinX, height, wall));
		BoxCollider("Keep wall", V(r.MinX + wall * 0.5f, height * 0.5f, r.CenterZ), V(wall, height, r.MaxZ - r.MinZ));
		BoxCollider("Keep wall", V(r.MaxX - wall * 0.5f, height * 0.5f, r.CenterZ), V(wall, height, r.MaxZ - r.MinZ));
		BoxCollider("Keep wall", V(r.MinX + leftSpan * 0.5f, height * 0.5f, r.MinZ + wall * 0.5f), V(leftSpan, height, wall));
		BoxCollider("Keep wall", V(r.MaxX - rightSpan * 0.5f, height * 0.5f, r.MinZ + wall * 0.5f), V(rightSpan, height, wall));
		// This collider fills the whole arch area from spring to the top of the wall. For
		// collision, the doorway is only open below 3.6.
		BoxCollider("Keep lintel", V(cx, (spring + height) * 0.5f, r.MinZ + wall * 0.5f), V(2f * doorHalf, height - spring, wall));
		BoxCollider("Keep ceiling", V(inner.CenterX, ceiling + 0.15f, inner.CenterZ), V(inner.MaxX - inner.MinX, 0.3f, inner.MaxZ - inner.MinZ));
		KeepDressing(b, r, height, doorHalf, TownSeed(301));
		ArchStones(b, SiegeMat.Fieldstone, V(cx, spring, r.MinZ), Vector3.right, Vector3.up, Vector3.back, doorHalf + 0.02f, 0.62f, 8, TownSeed(311));
		Jambs(b, V(cx, 0f, r.MinZ), Vector3.right, Vector3.up, Vector3.back, doorHalf, spring, 0.62f, 0.42f, 0.22f);
		Block(b, SiegeMat.Fieldstone, V(cx - doorHalf - 0.2f, 0f, r.MinZ - 0.45f), V(cx + doorHalf + 0.2f, 0.08f, r.MinZ + wall));
		// The door plane sits 0.1 in front of the inner wall face, inside the wall thickness.
		float doorZ = inner.MinZ - 0.1f;
		Block(b, SiegeMat.Beam, V(cx - doorHalf, spring - 0.14f, doorZ - 0.09f), V(cx + doorHalf, spring + 0.04f, doorZ + 0.09f));
		Fanlight(b, V(cx, spring, doorZ), doorHalf);
		KeepDoorLeaves(cx, doorHalf, spring - 0.14f, doorZ, 0.12f);
		float[] sides = new float[2] { -1f, 1f };
		foreach (float side in sides)
		{
			Torch(b, flames, V(cx + side * (doorHalf + 1.45f), 2.9f, r.MinZ - 0.02f), Vector3.back);
		}
		Face(hall, SiegeMat.Paving, Vector3.up, V(inner.MinX, 0.03f, inner.MinZ), V(inner.MaxX, 0.03f, inner.MinZ), V(inner.MaxX, 0.03f, inner.MaxZ), V(inner.MinX, 0.03f, inner.MaxZ));
		StoneHallLining(hall, inner, ceiling, cx, doorHalf, crown);
		Face(hall, SiegeMat.Planks, Vector3.down, V(inner.MinX, ceiling, inner.MinZ), V(inner.MaxX, ceiling, inner.MinZ), V(inner.MaxX, ceiling, inner.MaxZ), V(inner.MinX, ceiling, inner.MaxZ));
		// Ceiling beams run across every 2.5, starting 1.3 from the front and stopping 0.6 short
		// of the back. Each beam has a corbel that extends 0.4 out from each side wall.
		for (float beamZ = inner.MinZ + 1.3f; beamZ < inner.MaxZ - 0.6f; beamZ += 2.5f)
		{
			Block(hall, SiegeMat.Timber, V(inner.MinX, ceiling - 0.42f, beamZ - 0.17f), V(inner.MaxX, ceiling, beamZ + 0.17f));
			float[] beamSides = new float[2] { -1f, 1f };
			foreach (float corbelSide in beamSides)
			{
				float wallX = ((corbelSide < 0f) ? inner.MinX : inner.MaxX);
				// Min/Max keeps the box corners ordered whichever wall the corbel is on.
				Block(hall, SiegeMat.StoneLight, V(Mathf.Min(wallX, wallX - corbelSide * 0.4f), ceiling - 0.84f, beamZ - 0.22f), V(Mathf.Max(wallX, wallX - corbelSide * 0.4f), ceiling - 0.42f, beamZ + 0.22f));
			}
		}
		float halfWidth = inner.MaxX - cx;
		// For a half-width of 10, the aisle is min(4.4, 3.8) = 3.8 and daisHalf is min(4, 3.45) =
		// 3.45.
		float aisle = Mathf.Min(4.4f, halfWidth * 0.38f);
		float daisZ = inner.MaxZ - 3f;
		float daisHalf = Mathf.Min(4f, aisle - 0.35f);
		List<float> bays = new List<float>();
		float firstBay = inner.MinZ + 3.2f;
		float lastBay = daisZ - 1.2f;
		// Bays are spaced about 3.4 apart, with at least two. That keeps the Lerp divisor bayCount
		// - 1 non-zero. For a span of 12.6, round(3.7) + 1 gives 5 bays about 3.15 apart.
		int bayCount = Mathf.Max(2, Mathf.RoundToInt((lastBay - firstBay) / 3.4f) + 1);
		for (int l = 0; l < bayCount; l++)
		{
			bays.Add(Mathf.Lerp(firstBay, lastBay, (float)l / (float)(bayCount - 1)));
		}
		float[] arcadeSides = new float[2] { -1f, 1f };
		foreach (float arcadeSide in arcadeSides)
		{
			float colX = cx + arcadeSide * aisle;
			foreach (float bayZ in bays)
			{
				Pillar(hall, V(colX, 0f, bayZ), ceiling);
			}
			Block(hall, SiegeMat.Timber, V(colX - 0.22f, ceiling - 0.52f, inner.MinZ), V(colX + 0.22f, ceiling - 0.02f, inner.MaxZ));
			Banner(cloth, V(colX - arcadeSide * 0.36f, 5.7f, bays[bays.Count - 1]), 0.9f, 2.3f, V(0f - arcadeSide, 0f, 0f));
			Torch(hall, flames, V(colX - arcadeSide * 0.3f, 2.5f, bays[0]), V(0f - arcadeSide, 0f, 0f));
			// These torches hang on the inner front wall on either side of the door and face into
			// the hall.
			Torch(hall, flames, V(cx + arcadeSide * (doorHalf + 1.1f), 2.6f, inner.MinZ), Vector3.forward);
		}
		Rug(hall, V(cx - 1.3f, 0.045f, inner.MinZ + 0.7f), V(cx + 1.3f, 0.045f, daisZ - 0.05f), SiegeMat.Rug);
		Dais(hall, cx, daisHalf, daisZ, inner.MaxZ, 0.12f, SiegeMat.StoneLight);
		Rug(hall, V(cx - 1.6f, 0.255f, daisZ + 0.65f), V(cx + 1.6f, 0.255f, inner.MaxZ - 0.25f), SiegeMat.Rug);
		Throne(hall, cloth, V(cx, 0.24f, inner.MaxZ - 1f), side: false);
		Banner(cloth, V(cx, ceiling - 0.45f, inner.MaxZ - 0.08f), 2.4f, 4.2f, Vector3.back);
		arcadeSides = new float[2] { -1f, 1f };
		foreach (float daisSide in arcadeSides)
		{
			Banner(cloth, V(cx + daisSide * (daisHalf + 0.9f), ceiling - 0.7f, inner.MaxZ - 0.08f), 1.2f, 2.8f, Vector3.back);
			Brazier(hall, flames, V(cx + daisSide * (daisHalf - 0.7f), 0.24f, daisZ + 1.05f));
		}
		HallLight(V(cx, 2.8f, daisZ + 0.9f), 9.5f, 1.35f);
		// The tables sit midway between the arcade columns and the side walls. Each runs from 1
		// before the first bay to 0.4 past the last.
		float tableOffset = (aisle + halfWidth) * 0.5f;
		float tableStart = bays[0] - 1f;
		float tableEnd = bays[bays.Count - 1] + 0.4f;
		float[] tableSides = new float[2] { -1f, 1f };
		foreach (float tableSide in tableSides)
		{
			Vector3 table = V(cx + tableSide * tableOffset, 0f, (tableStart + tableEnd) * 0.5f);
			// The final argument is 3 for the left table and 7 for the right.
			LongTable(hall, flames, table, tableEnd - tableStart, side: true, (!(tableSide < 0f)) ? 7 : 3);
			Chandelier(hall, flames, table + V(0f, ceiling - 1.75f, 0f), 0.85f, ceiling);
			HallLight(table + V(0f, ceiling - 2.1f, 0f), 8.5f, 1.05f);
		}
		// The fireplace goes behind the left table. The dresser, plates and casks that follow go
		// behind the right one, each with an approximate box collider.
		Fireplace(hall, flames, cx - tableOffset, inner.MaxZ, ceiling);
		Block(hall, SiegeMat.Timber, V(cx + tableOffset - doorHalf, 0f, inner.MaxZ - 0.55f), V(cx + tableOffset + 0.5f, 1.9f, inner.MaxZ));
		Block(hall, SiegeMat.Planks, V(cx + tableOffset - 1.45f, 0.95f, inner.MaxZ - 0.6f), V(cx + tableOffset + 0.45f, 1f, inner.MaxZ - 0.05f));
		for (int plate = 0; plate < 4; plate++)
		{
			Disc(hall, SiegeMat.Iron, SiegeMat.Iron, V(cx + tableOffset - 1.25f + (float)plate * 0.5f, 1.45f, inner.MaxZ - 0.5f), Vector3.back, 0.17f, 10);
		}
		BoxCollider("Keep dresser", V(cx + tableOffset - 0.5f, 0.95f, inner.MaxZ - 0.3f), V(2f, 1.9f, 0.6f));
		Barrels(hall, V(cx + tableOffset + wall, 0f, inner.MaxZ - 1.6f), 5);
		BoxCollider("Keep casks", V(cx + tableOffset + wall, 0.5f, inner.MaxZ - wall), V(2.6f, 1f, 1.2f));
		for (int bayIndex = 0; bayIndex < bays.Count; bayIndex++)
		{
			float[] shieldSides = new float[2] { -1f, 1f };
			foreach (float shieldSide in shieldSides)
			{
				float shieldWallX = ((shieldSide < 0f) ? inner.MinX : inner.MaxX);
				// (bayIndex + side) % 2 alternates the flag along each wall and opposes it across
				// the hall. On the left wall even bays are true; on the right wall odd bays are.
				WallShield(hall, V(shieldWallX - shieldSide * 0.1f, 3.4f, bays[bayIndex]), V(0f - shieldSide, 0f, 0f), (bayIndex + ((!(shieldSide < 0f)) ? 1 : 0)) % 2 == 0);
				// Banners go between neighbouring bays, so each wall gets bays.Count - 1 of them.
				if (bayIndex < bays.Count - 1)
				{
					Banner(cloth, V(shieldWallX - shieldSide * 0.07f, 6.3f, (bays[bayIndex] + bays[bayIndex + 1]) * 0.5f), 1.2f, 2.6f, V(0f - shieldSide, 0f, 0f));
				}
			}
		}
		// Each Post places a TownPostKind station at a point with a facing vector, laid out around
		// the throne, dais, tables and door.
		Post(TownPostKind.Throne, V(cx, 0f, inner.MaxZ - 2.05f), Vector3.back);
		Post(TownPostKind.Noble, V(cx - 2.5f, 0f, daisZ - 1.1f), new Vector3(0.35f, 0f, -1f));
		Post(TownPostKind.Noble, V(cx - tableOffset - 1f, 0f, inner.MaxZ - 2.25f), new Vector3(0.8f, 0f, 0.45f));
		Post(TownPostKind.Noble, V(cx - tableOffset + 1.1f, 0f, inner.MaxZ - 2.45f), new Vector3(-0.8f, 0f, 0.4f));
		Post(TownPostKind.Noble, V(cx + tableOffset, 0f, tableStart - 1f), new Vector3(-0.5f, 0f, -1f));
		Post(TownPostKind.Noble, V(cx - tableOffset, 0f, tableStart - 1f), new Vector3(0.5f, 0f, -1f));
		Post(TownPostKind.Steward, V(cx + 2.5f, 0f, daisZ - 1.1f), new Vector3(-0.35f, 0f, -1f));
		tableSides = new float[2] { -1f, 1f };
		foreach (float guardSide in tableSides)
		{
			Post(TownPostKind.KeepGuard, V(cx + guardSide * (doorHalf + 0.9f), 0f, inner.MinZ + 0.9f), new Vector3((0f - guardSide) * 0.6f, 0f, 1f));
			Post(TownPostKind.KeepGuard, V(cx + guardSide * (daisHalf + 0.6f), 0f, daisZ - 0.25f), Vector3.back);
		}
	}

	private static void StoneHallLining(Batch b, SiegeRect inner, float ceiling, float cx, float doorHalf, float doorCrown)
	{
		// Lines one wall run from a to c, where n points into the room. The panelled version adds
		// plank wainscot to 1.25, a rail up to 1.35, and battens every 1.2 starting 0.6 along the
		// run.
		void Wall(Vector3 a, Vector3 c, Vector3 n, bool panelled)
		{
			if (panelled)
			{
				// Taking Min/Max of a and c + n * 0.06 gives an axis-aligned box that is 0.06
				// thick toward the room, whichever way the run points.
				Vector3 panelMin = Vector3.Min(a, c + n * 0.06f);
				Vector3 panelMax = Vector3.Max(a, c + n * 0.06f);
				Block(b, SiegeMat.Planks, V(panelMin.x, 0f, panelMin.z), V(panelMax.x, 1.25f, panelMax.z));
				Vector3 railMin = Vector3.Min(a, c + n * 0.1f);
				Vector3 railMax = Vector3.Max(a, c + n * 0.1f);
				Block(b, SiegeMat.Timber, V(railMin.x, 1.25f, railMin.z), V(railMax.x, 1.35f, railMax.z));
				Vector3 run = c - a;
				float length = run.magnitude;
				// The run length is floored at 0.001 so a zero-length run does not divide by zero.
				run /= Mathf.Max(0.001f, length);
				for (float along = 0.6f; along < length - 0.3f; along += 1.2f)
				{
					Vector3 post = a + run * along + n * 0.075f;
					Box(b, SiegeMat.Timber, V(post.x, 0.625f, post.z), (Mathf.Abs(n.x) > 0.5f) ? V(0.03f, 1.25f, 0.08f) : V(0.08f, 1.25f, 0.03f));
				}
			}
			// The plaster is pushed 0.012 along n so it sits just in front of the stone face.
			Vector3 offset = n * 0.012f;
			// Unpanelled plaster starts at doorCrown + 0.12, which is 5.22 for this hall, leaving
			// the arched doorway uncovered.
			float plasterBase = (panelled ? 1.35f : (doorCrown + 0.12f));
			Face(b, SiegeMat.Plaster, n, a + offset + V(0f, plasterBase, 0f), c + offset + V(0f, plasterBase, 0f), c + offset + V(0f, ceiling, 0f), a + offset + V(0f, ceiling, 0f));
		}
		Wall(V(inner.MinX, 0f, inner.MaxZ), V(inner.MaxX, 0f, inner.MaxZ), Vector3.back, panelled: true);
		Wall(V(inner.MinX, 0f, inner.MinZ), V(inner.MinX, 0f, inner.MaxZ), Vector3.right, panelled: true);
		Wall(V(inner.MaxX, 0f, inner.MinZ), V(inner.MaxX, 0f, inner.MaxZ), Vector3.left, panelled: true);
		// The front wall is lined in three runs: panelled on each side of the door, and plaster
		// only above the door span.
		Wall(V(inner.MinX, 0f, inner.MinZ), V(cx - doorHalf, 0f, inner.MinZ), Vector3.forward, panelled: true);
		Wall(V(cx + doorHalf, 0f, inner.MinZ), V(inner.MaxX, 0f, inner.MinZ), Vector3.forward, panelled: true);
		Wall(V(cx - doorHalf, 0f, inner.MinZ), V(cx + doorHalf, 0f, inner.MinZ), Vector3.forward, panelled: false);
	}
}
