using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using TabsBannerlord.Core.Content;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // Reads every faction the running game has - the built-ins plus everything a creator
    // (or another mod) added in TABS - into CustomFactionDefs the editor's faction picker
    // can use, with each one's units (what each costs, how tough it is and how far it reaches).
    // New gear just appears: we copy the game's lists, we don't hard-code them.
    internal static class FactionCatalogue
    {
        // The vanilla roster - the lines the plugin already ships. Fallbacks, not replaced.
        private static readonly HashSet<string> BuiltIn = new HashSet<string>(StringComparer.Ordinal)
        {
            "-1:120876263",  "-1:1314406212", "-1:1616703987", "-1:1701001489", "-1:442148333",
            "-1:1366163198", "-1:275658898",  "-1:1707284660", "-1:331252088",  "-1:769154847",
            "-1:673578412",  "-1:1958682983", "-1:1128865892", "-1:874593522",  "-1:1588752435",
        };

        /// <summary>
        /// Every faction the game has, as editor-ready catalogue entries (those the bundled
        /// files don't already ship). Only safe once the TABS database is loaded.
        /// </summary>
        public static List<CustomFactionDef> Read(out string problem)
        {
            problem = "";
            var built = new List<CustomFactionDef>();
            // With the database not ready, returns an empty list plus a reason rather than reading
            // half-loaded factions.
            if (!TabsAdapter.DatabaseReady) { problem = "TABS is still loading its units."; return built; }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            var log = new List<string>();
            try
            {
                // Everything: the game's own list, plus anything that doesn't reach it.
                var pool = new List<Faction>();
                // Each source is read on its own, so one that throws still leaves the other's
                // factions in the pool.
                try { pool.AddRange(DM.ContentDatabase.Instance().LandfallContentDatabase.GetFactions()); } catch (Exception) { }
                try { pool.AddRange(DM.ContentDatabase.Instance().GetAllFactions()); } catch (Exception) { }

                foreach (var f in pool)
                {
                    if (f == null || f.Entity == null) continue;
                    var key = TabsAdapter.Id(f.Entity);
                    // Both sources can hold the same faction; the first copy in the pool wins, so
                    // the Landfall list takes precedence.
                    if (!seen.Add(key)) continue;                     // same faction twice

                    // Null entries are counted out here and skipped below, so the logged count
                    // matches what can be listed.
                    var unitCount = f.Units == null ? 0 : f.Units.Count(u => u != null);
                    log.Add(f.Entity.Name + " [" + key + (f.IsCustom ? ", creator" : "") + (f.IsModFaction ? ", mod" : "") + "] " + unitCount + " units");

                    // Built-ins are still logged above, so the log shows every faction the game
                    // knows even when the picker skips them.
                    if (BuiltIn.Contains(key)) continue;              // the built-ins are already there

                    var def = new CustomFactionDef
                    {
                        Key = key,
                        Name = Pretty(f.Entity.Name, "FACTION_"),
                        Color = Hex(f.m_FactionColor),
                        Source = f.IsCustom ? "creator" : "mod",
                    };
                    foreach (var u in f.Units ?? new UnitBlueprint[0])
                    {
                        if (u == null || u.Entity == null) continue;
                        // A single unit that throws while being read is dropped with a warning;
                        // the rest of the faction is kept.
                        try
                        {
                            def.Units.Add(new CustomUnitInfo
                            {
                                TabsUnitId = TabsAdapter.Id(u.Entity),
                                Name = Pretty(string.IsNullOrEmpty(u.Name) ? u.Entity.Name : u.Name, "UNIT_"),
                                Cost = u.GetUnitCost(true),
                                Health = u.health,
                                Size = u.sizeMultiplier,
                                Range = TabsAdapter.WeaponRange(u),
                                Mounted = u.Mount != null,
                            });
                        }
                        catch (Exception ex) { BannerlordPlugin.Instance?.Log.LogWarning("[factions] skipped a unit of " + def.Name + ": " + ex.Message); }
                    }
                    // A faction is added even if every unit was skipped, so it can arrive with an
                    // empty unit list.
                    built.Add(def);
                }

                // Also written when nothing was added, so an empty picker can be told apart from
                // an unreadable game.
                BannerlordPlugin.Instance?.Log.LogInfo("[factions] TABS lists " + log.Count + " factions: " + string.Join("; ", log.ToArray()));
            }
            catch (Exception e) { problem = "Custom factions couldn't be read: " + e.Message; BannerlordPlugin.Instance?.Log.LogWarning("[factions] " + problem); }

            // Creator factions first, A-Z within each source; ties broken by id so the list
            // doesn't reorder between runs.
            return built.OrderBy(f => f.Source == "creator" ? 0 : 1)
                        .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(f => f.Key, StringComparer.Ordinal)
                        .ToList();
        }

        // TABS stores names as keys ("FACTION_PLAYER", "UNIT_MAN_AT_ARMS") - show something readable.
        internal static string Pretty(string name, string prefix)
        {
            var n = (name ?? "").Trim();
            if (n.Length == 0) return "Unnamed";
            // All-caps with an underscore counts as a key even without the prefix, e.g.
            // "MAN_AT_ARMS" becomes "Man At Arms".
            bool looksKey = n.StartsWith(prefix, StringComparison.Ordinal) || (n.ToUpperInvariant() == n && n.Contains("_"));
            if (!looksKey) return n;
            if (n.StartsWith(prefix, StringComparison.Ordinal)) n = n.Substring(prefix.Length);
            var words = n.Split(new[] { '_', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                         .Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w.Substring(1).ToLowerInvariant());
            var joined = string.Join(" ", words.ToArray());
            // If only the prefix was left (name "UNIT_" with prefix "UNIT_"), splitting yields
            // nothing, so the trimmed raw name is returned instead.
            return joined.Length > 0 ? joined : name.Trim();
        }

        /// <summary>
        /// Alpha is dropped and each channel is clamped to 0-1 first, so HDR values can't exceed
        /// two hex digits; r=1, g=0.5, b=0 gives "#ff8000".
        /// </summary>
        private static string Hex(Color c)
        {
            return "#" + Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f).ToString("x2")
                       + Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f).ToString("x2")
                       + Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f).ToString("x2");
        }
    }
}
