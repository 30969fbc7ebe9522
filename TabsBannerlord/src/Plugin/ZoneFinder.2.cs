/*
 * Produces entry zones for both battle sides and the unit positions inside them. Find first takes
 * the map definition's authored zones, each snapped to the ground through TabsAdapter.Ground, and
 * keeps them only when both sides are present. Otherwise it tries fixed pairs of opposing points,
 * checks each with AreaClear, and hands the first usable pair to AddSide, which builds a main zone
 * and any flank zones. Compass turns a direction into one of eight compass names for zone labels.
 * Slots lays a ground-snapped grid behind a zone's center, and the report string says which path
 * produced the zones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    internal static class ZoneFinder
    {
        /// <summary>
        /// Battlemap-authored entry zones, each snapped onto the ground. Without
        /// authored zones for both sides, the field is searched instead.
        /// </summary>
        public static List<FieldZone> Find(BattleMapDef def, BattleSide playerSide, out string report)
        {
            var zones = new List<FieldZone>();
            if (def != null && def.EntryZones.Count > 0)
            {
                foreach (var z in def.EntryZones)
                {
                    if (!TabsAdapter.Ground(
                        new Vector3((float)z.X, 0f, (float)z.Z), out var g)) continue;
                    // Any Side text other than exactly "Defender" becomes Attacker.
                    var side = z.Side == "Defender" ? BattleSide.Defender : BattleSide.Attacker;
                    // Rotates world forward (+z) about the vertical axis. Direction describes the
                    // opposite of the facing, so FacingDegrees 0 gives a forward of +z and the
                    // label "south".
                    var fwd = Quaternion.Euler(0f, (float)z.FacingDegrees, 0f) * Vector3.forward;
                    zones.Add(new FieldZone
                    {
                        Id = z.Id, Side = side, Center = g, Forward = fwd,
                        Direction = Compass(-fwd),
                    });
                }
                bool both = zones.Any(z => z.Side == BattleSide.Attacker)
                    && zones.Any(z => z.Side == BattleSide.Defender);
                if (both)
                {
                    report = "Authored entry zones: " + zones.Count;
                    return zones;
                }
                // Partial authored zones are discarded so they never mix with searched zones.
                zones.Clear(); // incomplete authoring: fall through to search
            }
            // Search the field for a pair of clear flat areas facing each other.
            foreach (float extent in new[] { 28f, 22f, 34f, 16f, 12f })
            {
                // Both axes and several lateral offsets, so an obstructed middle
                // only costs one candidate rather than the whole search.
                foreach (float lat in new[] { 0f, 10f, -10f, 20f, -20f })
                foreach (bool horizontal in new[] { true, false })
                {
                    // The attacker always takes the negative end of the chosen axis and the
                    // defender the positive end.
                    var pa = horizontal ? new Vector3(-extent, 0f, lat) : new Vector3(lat, 0f, -extent);
                    var pd = horizontal ? new Vector3(extent, 0f, lat) : new Vector3(lat, 0f, extent);
                    // The defender point is only tested once the attacker point has passed.
                    if (AreaClear(pa, out var ga) && AreaClear(pd, out var gd))
                    {
                        // Flattening before normalizing keeps forward horizontal even when the two
                        // grounds differ in height.
                        var fwdA = (gd - ga);
                        fwdA.y = 0f;
                        fwdA.Normalize();
                        // In Unity's left-handed axes, Cross(up, forward) points to the facing's
                        // right, so forward +z gives right +x. The defender receives -right, so
                        // its flanks are relative to its own facing.
                        var right = Vector3.Cross(Vector3.up, fwdA);
                        AddSide(zones, BattleSide.Attacker, ga, fwdA, right);
                        AddSide(zones, BattleSide.Defender, gd, -fwdA, -right);
                        report = $"Searched entry zones at ±{extent} m ({(horizontal ? "x" : "z")} axis, offset {lat}); log these to author battlemaps.json.";
                        return zones;
                    }
                }
            }
            report = "No clear ground found for entry zones.";
            return zones;
        }

        private static void AddSide(List<FieldZone> zones, BattleSide s, Vector3 center, Vector3 fwd, Vector3 right)
        {
            zones.Add(new FieldZone
            {
                Id = s + "-main", Side = s, Center = center, Forward = fwd,
                Direction = Compass(-fwd), Searched = true,
            });
            // Also seed room around the flanks when ground allows.
            foreach (var (lbl, sgn) in new (string, float)[] { ("left", -1f), ("right", 1f) })
            {
                // A flank center sits 14 m to one side and 4 m back, and is kept only if its
                // ground is within 4 m of the main center's height.
                if (TabsAdapter.Ground(center + right * sgn * 14f - fwd * 4f, out var g)
                    && Math.Abs(g.y - center.y) < 4f)
                    zones.Add(new FieldZone
                    {
                        Id = s + "-" + lbl, Side = s, Center = g, Forward = fwd,
                        Direction = Compass(-fwd) + " (" + lbl + " flank)", Searched = true,
                    });
            }
        }

        private static bool AreaClear(Vector3 p, out Vector3 ground)
        {
            if (!TabsAdapter.Ground(p, out ground)) return false;
            // Samples a 6 by 4 grid at 2.5 m spacing, offset from p by -7.5 to 5 m in x and -5 to
            // 2.5 m in z. At least 17 of the 24 points must hit ground within 3 m of the center
            // height.
            int ok = 0, total = 0;
            for (int dx = -3; dx <= 2; dx++)
                for (int dz = -2; dz <= 1; dz++)
                {
                    total++;
                    if (TabsAdapter.Ground(p + new Vector3(dx * 2.5f, 0f, dz * 2.5f), out var g)
                        && Math.Abs(g.y - ground.y) < 3f) ok++;
                }
            return ok >= total * 0.7f;
        }

        public static string Compass(Vector3 dir)
        {
            dir.y = 0f;
            // A vertical or zero vector has no heading, so a generic label is returned.
            if (dir.sqrMagnitude < 1e-6f) return "the field";
            float deg = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            if (deg < 0) deg += 360;
            string[] names = { "north", "north-east", "east", "south-east",
                               "south", "south-west", "west", "north-west" };
            // Rounding to the nearest 45° sector, then taking modulo 8, wraps the top sector: 350°
            // gives 7.78, which rounds to 8 and becomes 0, "north".
            return names[(int)Math.Round(deg / 45f) % 8];
        }

        public static List<Vector3> Slots(FieldZone zone, int count, float spacing,
            int startIndex = 0, int columns = 0, float backOffset = 0f)
        {
            var slots = new List<Vector3>();
            var right = Vector3.Cross(Vector3.up, zone.Forward);
            // The default width grows with count and is clamped to between 4 and 14 columns. For
            // example, a count of 40 gives sqrt(100), which is 10 columns.
            if (columns <= 0)
                columns = Math.Max(4, Math.Min(14, (int)Math.Ceiling(Math.Sqrt(count * 2.5))));
            // Fill the requested range, scanning up to four times as many grid
            // cells so cluttered ground still yields enough slots.
            for (int i = startIndex; slots.Count < count && i < startIndex + count * 4; i++)
            {
                // Cells are indexed row by row, so a startIndex carries on from grid cells that an
                // earlier call already covered.
                int row = i / columns, col = i % columns;
                // Rows step backward from the center, and columns are centered on it. With 10
                // columns, the offsets run from -4.5 to +4.5 spacings.
                var p = zone.Center - zone.Forward * (backOffset + row * spacing)
                    + right * ((col - (columns - 1) * 0.5f) * spacing);
                if (TabsAdapter.Ground(p, out var g)
                    && Math.Abs(g.y - zone.Center.y) < 4f)
                    slots.Add(g);
            }
            // Cells with no ground, or ground more than 4 m from the center height, are skipped.
            // The list can therefore hold fewer than count slots once the scan limit is reached.
            return slots;
        }
    }
}
