/*
 * Writes a JSON report of the game's built-in factions, with their units and unit costs, and of
 * the available maps, then checks each campaign unit and battle map against what the game
 * contains. Factions marked custom or mod are skipped. While units are listed, each unit id is
 * mapped to the cleaned name of the first faction that holds it, and the unit check reads from
 * that map. The report is saved as content-inventory.json under the BepInEx config folder, a
 * summary is logged, and a notice is set when any campaign unit is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DM;
using Landfall.TABS;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Serialization;
using UnityEngine;

namespace TabsBannerlord.Plugin;

/// <summary>
/// Enumerates every playable TABS faction and unit from <c>ContentDatabase</c> and writes the
/// facts the data tests must hold us to. A wrong <c>TabsUnitId</c>/<c>TabsFaction</c> pair silently
/// produces an empty battle, so this records what the game actually contains, and flags any
/// campaign content that no longer lines up with it.
/// </summary>
internal static class ContentInventory
{
    public static void Export(BannerlordPlugin plugin)
    {
        LandfallContentDatabase game = DM.ContentDatabase.Instance().LandfallContentDatabase;
        JsonObject report = new JsonObject();
        report["gameVersion"] = TabsAdapter.GameVersion;
        report["exportedUtc"] = DateTime.UtcNow.ToString("o");

        JsonArray factions = new JsonArray();
        // The entity id is the stable key the campaign's TabsUnitId strings are merged against.
        Dictionary<string, string> factionByUnitId = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Faction faction in game.GetFactions().Where(faction =>
            faction != null && !faction.IsCustom && !faction.IsModFaction))
        {
            JsonObject entry = new JsonObject();
            // A faction without an Entity falls back to its Unity object name and gets an empty
            // id.
            entry["name"] = faction.Entity == null ? faction.name : faction.Entity.Name;
            entry["id"] = faction.Entity == null ? "" : TabsAdapter.Id(faction.Entity);
            entry["displayed"] = faction.m_displayFaction;
            entry["secret"] = faction.IsSecret;
            JsonArray units = new JsonArray();
            foreach (UnitBlueprint unit in (faction.Units ?? new UnitBlueprint[0])
                .Where(unit => unit != null && unit.Entity != null))
            {
                JsonObject blueprint = new JsonObject();
                string id = TabsAdapter.Id(unit.Entity);
                blueprint["id"] = id;
                blueprint["name"] = unit.Entity.Name;
                blueprint["cost"] = (long)unit.GetUnitCost(true);
                units.Add(blueprint);
                // A unit that appears in several factions keeps the first faction listed for it.
                if (!factionByUnitId.ContainsKey(id))
                    factionByUnitId[id] = Clean(entry.GetString("name"));
            }
            entry["units"] = units;
            factions.Add(entry);
        }
        report["factions"] = factions;

        JsonArray maps = new JsonArray();
        foreach (MapAsset map in TabsAdapter.Maps()) maps.Add(map.MapName + " | " + map.name);
        report["maps"] = maps;

        // What the game contains, merged with what the campaign content asks for.
        JsonArray content = new JsonArray();
        int missing = 0;
        int mislabelled = 0;
        // Without campaign content, campaignUnitChecks is written as an empty array and the
        // battleMapChecks key is left out.
        if (plugin.Content != null)
        {
            foreach (UnitDef unit in plugin.Content.Units)
            {
                string line;
                // A campaign unit whose TABS id has no blueprint is counted as missing and is not
                // checked for its faction.
                if (TabsAdapter.Blueprint(unit.TabsUnitId) == null)
                {
                    line = "MISSING " + unit.Id + ": TABS id " + unit.TabsUnitId + " not found";
                    missing++;
                }
                else
                {
                    string actual;
                    // actual stays null when the unit id belongs to no listed faction, for example
                    // one from a skipped faction; the line then reads "no faction".
                    factionByUnitId.TryGetValue(unit.TabsUnitId, out actual);
                    // The faction check is a case-insensitive substring test and is skipped when
                    // either side is empty, so "viking" passes against a cleaned name of
                    // "Vikings".
                    if (!string.IsNullOrEmpty(unit.TabsFaction) && !string.IsNullOrEmpty(actual)
                        && actual.IndexOf(unit.TabsFaction, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        line = "FACTION " + unit.Id + ": content says " + unit.TabsFaction + ", game says " + actual;
                        mislabelled++;
                    }
                    else line = "OK " + unit.Id + " (" + (actual ?? "no faction") + ")";
                }
                content.Add(line);
            }
            JsonArray battleMaps = new JsonArray();
            foreach (BattleMapDef map in plugin.Content.BattleMaps)
                battleMaps.Add((TabsAdapter.FindMap(map.TabsMapMatch) != null ? "OK " : "MISSING ") + map.Id);
            report["battleMapChecks"] = battleMaps;
        }
        report["campaignUnitChecks"] = content;

        string directory = Path.Combine(BepInEx.Paths.ConfigPath, "TabsBannerlord");
        // Creating the directory does nothing if it already exists, and the report file is
        // overwritten on each export.
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, "content-inventory.json"), report.ToJson(true));
        plugin.Log.LogInfo("Content inventory exported: " + factions.Count + " factions, game "
            + TabsAdapter.GameVersion + "; campaign units missing=" + missing + ", faction mismatches=" + mislabelled + ".");
        // Only missing units raise the player notice; faction mismatches appear only in the log
        // and in the report.
        if (missing > 0)
            plugin.Notice = missing + " campaign units are missing from this TABS build; see content-inventory.json.";
    }

    /// <summary>
    /// Null becomes an empty string, and "FACTION_X_Y" becomes "X Y".
    /// </summary>
    static string Clean(string factionName) => (factionName ?? "").Replace("FACTION_", "").Replace("_", " ");
}
