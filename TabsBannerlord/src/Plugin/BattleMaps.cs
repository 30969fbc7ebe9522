using System;
using System.Diagnostics;
using System.IO;
using Landfall.TABS.AI;
using UnityEngine;
using TabsBannerlord.SiegePresentation;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Puts the battle map (one .glb per map, next to the plugin) in place of the scenery the
    /// battlefield presentation built.
    /// </summary>
    internal static class BattleMaps
    {
        /// <summary>
        /// Swaps the battle map in and says what happened; "" when there's nothing to say (no plugin
        /// folder, no geometry). Leaves the scenery as built if the map is missing or didn't load.
        /// </summary>
        public static string Apply(SiegeBattleGeometry geometry, bool arena, SiegeStyle style, bool snow)
        {
            var file = SiegeBattleGeometry.MapFile(arena, style, snow);
            var dir = BannerlordPlugin.Instance?.PluginDir;
            if (string.IsNullOrEmpty(dir) || geometry?.Root == null) return "";

            // The map name is written with '/' separators, so they are turned into the platform's
            // separator before it is joined to the plugin folder.
            var path = Path.Combine(dir, file.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path)) return "no " + file + ": scenery as built";

            GlbScene.Loaded loaded = null;
            try
            {
                // Times the load and the swap together, so the reported ms covers both.
                var clock = Stopwatch.StartNew();
                loaded = GlbScene.Load(path, "Map " + Path.GetFileNameWithoutExtension(path),
                    geometry.MapMaterial);
                var meshes = geometry.UseMap(loaded.Root, loaded.Made);
                // TABS's own models are mentioned only when the map used any.
                var extra = loaded.Vanilla > 0 ? ", " + loaded.Vanilla + " of TABS's own models" : "";
                if (loaded.Problems.Count > 0) extra += "; TABS models left out: " + string.Join("; ", loaded.Problems);
                return file + ": " + meshes + " meshes, " + loaded.Triangles + " triangles" + extra + ", " +
                    clock.ElapsedMilliseconds + " ms";
            }
            catch (Exception error)
            {
                // The map didn't come in (an unreadable file, a material Unity won't create).
                if (loaded != null && loaded.Root != null && loaded.Root.transform.parent == null)
                {
                    // Only a root that still has no parent is destroyed, together with the objects
                    // made for it. A root that has already been given a parent is left where it
                    // is.
                    UnityEngine.Object.Destroy(loaded.Root);
                    foreach (var made in loaded.Made) UnityEngine.Object.Destroy(made);
                }
                return file + " didn't load (" + error.Message + "): scenery as built";
            }
        }
    }
}
