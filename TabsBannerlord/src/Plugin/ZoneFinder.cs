using System;
using System.Collections.Generic;
using System.Linq;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // Field-level deployment and muster-point searching: turns a map's world-space
    // deployment intent into concrete, clear ground positions in the (searched) field.
    internal static class ZoneFinder
    {
        /// <summary>
        /// Authored entry zones win: each zone's centre is verified on the ground and gets
        /// its compass bearing and facing from the map content. Only when the map defines
        /// no zones for a side does the old hardcoded-stretch search run as a fallback —
        /// which is also what generates first-draft geometry to author against.
        /// </summary>
        public static List<FieldZone> Find(BattleMapDef def, BattleSide playerSide, out string report)
        {
            var zones = new List<FieldZone>();
            if (def != null && def.EntryZones.Count > 0)
            {
                foreach (var ez in def.EntryZones)
                {
                    Vector3 g;
                    if (!TabsAdapter.Ground(new Vector3((float)ez.X, 0f, (float)ez.Z), out g))
                    {
                        // A zone whose centre finds no ground is dropped, which can leave a side
                        // with no zones and force the search below.
                        continue;
                    }
                    // Any side string other than the Defender name, including null or a
                    // misspelling, is treated as Attacker.
                    var side = ez.Side == nameof(BattleSide.Defender) ? BattleSide.Defender : BattleSide.Attacker;
                    var facing = Quaternion.Euler(0f, (float)ez.FacingDegrees, 0f) * Vector3.forward;
                    // Direction names where troops come from, so it is the compass of the reverse
                    // of the facing.
                    zones.Add(new FieldZone
                    {
                        Id = ez.Id,
                        Side = side,
                        Center = g,
                        Forward = facing,
                        Direction = Compass(-facing),
                    });
                }
                // Both sides need at least one grounded zone; otherwise every authored zone is
                // discarded and the search runs instead.
                if (zones.Any(z => z.Side == BattleSide.Attacker) && zones.Any(z => z.Side == BattleSide.Defender))
                {
                    report = "Authored entry zones: " + zones.Count;
                    return zones;
                }
                zones.Clear();
            }
            // The arrays are in preference order, and the first clear pair wins. That pair is ±28
            // m, offset 0, on the x axis.
            float[] stretchCandidates = { 28f, 22f, 34f, 16f, 12f };
            float[] offsetCandidates = { 0f, 10f, -10f, 20f, -20f };
            foreach (float stretch in stretchCandidates)
            {
                foreach (float offset in offsetCandidates)
                {
                    // Try both stretch axes so maps off either axis still find ground.
                    for (int axis = 0; axis < 2; axis++)
                    {
                        bool xAxis = axis == 0;
                        Vector3 attackCandidate = xAxis ? new Vector3(-stretch, 0f, offset) : new Vector3(offset, 0f, -stretch);
                        Vector3 defendCandidate = xAxis ? new Vector3(stretch, 0f, offset) : new Vector3(offset, 0f, stretch);
                        Vector3 a, d;
                        // Both candidates must be clear; the attacker always sits on the negative
                        // end and the defender on the positive end.
                        if (!AreaClear(attackCandidate, out a) || !AreaClear(defendCandidate, out d))
                        {
                            continue;
                        }
                        Vector3 fwd = (d - a);
                        fwd.y = 0f;
                        fwd.Normalize();
                        // In Unity's left-handed frame this is the side's right, e.g. forward
                        // (0,0,1) gives (1,0,0).
                        Vector3 right = Vector3.Cross(Vector3.up, fwd);
                        AddSide(zones, BattleSide.Attacker, a, fwd, right);
                        // The defender faces back toward the attacker, so its right is negated
                        // too.
                        AddSide(zones, BattleSide.Defender, d, -fwd, -right);
                        report = $"Searched entry zones at ±{stretch} m ({(xAxis ? "x" : "z")} axis, offset {offset}); log these to author battlemaps.json.";
                        return zones;
                    }
                }
            }
            report = "No clear ground found for entry zones.";
            return zones;
        }
        private static void AddSide(List<FieldZone> zones, BattleSide s, Vector3 center, Vector3 fwd, Vector3 right)
        {
            zones.Add(new FieldZone { Id = s + "-main", Side = s, Center = center, Forward = fwd, Direction = Compass(-fwd), Searched = true });
            // Flank zones: 14 m to either side and 4 m back, kept only where the ground
            // is within 4 m of the main zone's height.
            foreach (var (name, sign) in new[] { ("left", -1f), ("right", 1f) })
            {
                Vector3 flank;
                if (TabsAdapter.Ground(center + right * (sign * 14f) - fwd * 4f, out flank) &&
                    Math.Abs(flank.y - center.y) < 4f)
                {
                    zones.Add(new FieldZone
                    {
                        Id = s + "-" + name,
                        Side = s,
                        Center = flank,
                        Forward = fwd,
                        Direction = Compass(-fwd) + " (" + name + " flank)",
                        Searched = true
                    });
                }
            }
        }
        private static bool AreaClear(Vector3 p, out Vector3 ground)
        {
            if (!TabsAdapter.Ground(p, out ground))
            {
                return false;
            }
            // require 70% of a 6 x 4 sample grid (2.5 m apart) within 3 m of the centre's height
            int ok = 0, total = 0;
            // Six columns by four rows gives 24 samples, offset toward negative x and z (x −7.5..5
            // m, z −5..2.5 m).
            for (int x = -3; x <= 2; x++)
            {
                for (int z = -2; z <= 1; z++)
                {
                    total++;
                    if (TabsAdapter.Ground(p + new Vector3(x * 2.5f, 0f, z * 2.5f), out var g) &&
                        Math.Abs(g.y - ground.y) < 3f)
                    {
                        ok++;
                    }
                }
            }
            // 70% of 24 is 16.8, so 17 samples must pass.
            return ok >= total * 0.7f;
        }
        public static string Compass(Vector3 dir)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-6f)
            {
                return "the field";
            }
            // Atan2(x, z) puts +z at 0° (north) and +x at 90° (east).
            float deg = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            if (deg < 0f) deg += 360f;
            string[] names = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
            // Bearings near 360° round to index 8, which wraps to north; exact half-sector
            // bearings round to the even index.
            return names[(int)Math.Round(deg / 45f) % 8];
        }

        /// <summary>
        /// Target offset (back from the line, lateral) for slot index of N, laid out
        /// in grid rows centred on the line, each next row one spacing further back.
        /// </summary>
        public static (float back, float lateral) SlotOffset(int index, int columns, float spacing, float backOffset)
        {
            int row = index / columns;
            int column = index % columns;
            // With 4 columns and spacing 2, index 5 is row 1, column 1: back = backOffset + 2,
            // lateral = (1 − 1.5)·2 = −1.
            return (backOffset + row * spacing, (column - (columns - 1) * 0.5f) * spacing);
        }

        /// <summary>Distinct ground spots for units, grid-laid behind the zone centre.</summary>
        public static List<Vector3> Slots(FieldZone zone, int count, float spacing, int startIndex = 0, int columns = 0, float backOffset = 0f)
        {
            var spots = new List<Vector3>();
            var right = Vector3.Cross(Vector3.up, zone.Forward);
            if (columns <= 0)
            {
                // 10 units give ceil(√25) = 5 columns; the count is clamped to 4..14.
                columns = Math.Max(4, Math.Min(14, (int)Math.Ceiling(Math.Sqrt(count * 2.5))));
            }
            // Only count·4 grid indices are tried, so bumpy or off-map ground can return fewer
            // than count spots.
            for (int i = startIndex; spots.Count < count && i < startIndex + count * 4; i++)
            {
                var (back, lateral) = SlotOffset(i, columns, spacing, backOffset);
                if (TabsAdapter.Ground(zone.Center - zone.Forward * back + right * lateral, out var g) &&
                    Math.Abs(g.y - zone.Center.y) < 4f)
                {
                    spots.Add(g);
                }
            }
            return spots;
        }
    }
}
