/*
 * Polls once a second for a request file and, once the content database is ready and no battle is
 * active, deletes the file and starts a coroutine that renders humanoid units to PNG files. Poll
 * turns the request into a list of unit ids, where an empty list means every unit. Render clears
 * matching old images and reloads the look data, then for each unit and sex it shows a hero, lets
 * a frame pass and captures four views through one reused preview and readback texture. Running
 * blocks a second run while one is in progress, and the finally block releases the preview and
 * tries to write done.txt with the log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin
{
    /// Technical renders for checking attachment points: every humanoid
    /// unit, male and female, four views each, written to
    /// BepInEx\TabsBannerlord-looks (only the units named in the request file,
    /// or all of them when it names none).
    internal static class LookSheet
    {
        public static string RequestPath { get { return Path.Combine(BepInEx.Paths.BepInExRootPath, "TabsBannerlord-looks.request"); } }
        public static string OutputDir { get { return Path.Combine(BepInEx.Paths.BepInExRootPath, "TabsBannerlord-looks"); } }
        public static bool Running { get; private set; }
        /// <summary>
        /// Unscaled time of the next allowed check, so polling keeps its one-second pace even when
        /// the game's time scale is zero.
        /// </summary>
        private static float _nextCheck;

        public static void Poll(BannerlordPlugin plugin)
        {
            // The Running test stops a new coroutine from starting while an earlier render is
            // still yielding across frames.
            if (Running || Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 1f;
            // The timer has already advanced, so a request that arrives during a battle is retried
            // a second later.
            if (!TabsAdapter.DatabaseReady || plugin.ActiveBattle != null) return;
            if (!File.Exists(RequestPath)) return;
            string[] only;
            try
            {
                // Blank lines and lines starting with # are dropped. If the delete throws, the
                // catch returns before rendering, and the file stays in place to be read again on
                // the next poll.
                only = File.ReadAllLines(RequestPath).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();
                File.Delete(RequestPath);
            }
            catch (Exception e) { plugin.Log.LogWarning("[looks] request unreadable: " + e.Message); return; }
            plugin.StartCoroutine(Render(plugin, only));
        }

        private static IEnumerator Render(BannerlordPlugin plugin, string[] only)
        {
            Running = true;
            var log = new StringBuilder();
            HeroPreview preview = null;
            Texture2D read = null;
            try
            {
                Directory.CreateDirectory(OutputDir);
                // Clear old renders for the units being done (all, if none named).
                foreach (var old in Directory.GetFiles(OutputDir, "*.png"))
                {
                    // Matching is by file-name prefix, case-insensitive: "archer" removes
                    // "archer_m_body.png" but not "archer2_f_head.png", because that name does not
                    // begin with "archer_".
                    if (only.Length == 0 || only.Any(u => Path.GetFileName(old).StartsWith(u + "_", StringComparison.OrdinalIgnoreCase)))
                        File.Delete(old);
                }
                // Both are reloaded before rendering, so edits made since the last run show up in
                // the images and in the log.
                LooksConfig.Reload();
                LookUnits.Reload();
                foreach (var look in LookUnits.All)
                    log.AppendLine("LOOK " + look.Key + " from " + look.Value.Source + " (" + look.Value.Props.Count
                        + " pieces" + (look.Value.Missing > 0 ? ", not installed: " + string.Join(" ", look.Value.MissingIds) : "")
                        + (look.Value.Voice != null ? ", voice" : "") + ")");
                log.AppendLine("PIECES by source " + LookUnits.Census());
                if (LooksConfig.Current.Error.Length > 0) log.AppendLine("CONFIG " + LooksConfig.Current.Error);
                // Ids named in the request must match UnitDef.Id exactly, case included, unlike
                // the case-insensitive cleanup above.
                var humanoids = plugin.Content.Units
                    .Where(u => Humanoid(u) && (only.Length == 0 || only.Contains(u.Id)))
                    .OrderBy(u => u.Culture).ThenBy(u => u.Id).ToList();
                preview = new HeroPreview();
                foreach (var unit in humanoids)
                {
                    foreach (var sex in new[] { HeroSex.Male, HeroSex.Female })
                    {
                        // The hero id differs for each unit and sex; HeadShot starts off, so the
                        // preview is first shown in full-body framing.
                        var hero = new Hero { Id = "looks." + unit.Id + "." + sex, Name = "Look sheet", UnitId = unit.Id, CultureId = unit.Culture, Sex = sex };
                        string stem = unit.Id + "_" + (sex == HeroSex.Female ? "f" : "m");
                        bool ok = true;
                        try { preview.HeadShot = false; preview.ResetView(); preview.Show(null, hero, 1d); }
                        catch (Exception e) { log.AppendLine("FAIL " + stem + ": " + e.Message); ok = false; }
                        if (!ok) continue;
                        // Lets one frame pass after Show before preview.Error is checked and the
                        // views are rendered.
                        yield return null;
                        if (preview.Error.Length > 0) { log.AppendLine("FAIL " + stem + ": " + preview.Error); continue; }
                        // The body view is 256x384. The three head views are 256x256: facing
                        // forward, turned 80 degrees and turned 180 degrees.
                        foreach (var view in new[] {
                                new { name = "body", head = false, turn = 0f, w = 256, h = 384 },
                                new { name = "head", head = true, turn = 0f, w = 256, h = 256 },
                                new { name = "side", head = true, turn = 80f, w = 256, h = 256 },
                                new { name = "back", head = true, turn = 180f, w = 256, h = 256 } })
                        {
                            try
                            {
                                preview.HeadShot = view.head;
                                preview.ResetView();
                                // ResetView runs first, so each turn is measured from the reset
                                // pose rather than added to the previous view's turn.
                                if (view.turn != 0f) preview.Rotate(view.turn);
                                preview.Render(view.w, view.h);
                                if (!(preview.Texture is RenderTexture rt)) { log.AppendLine("FAIL " + stem + " " + view.name + ": no image"); continue; }
                                // The readback texture is recreated only when the size changes,
                                // which here means at each switch between 384-high and 256-high
                                // views.
                                if (read == null || read.width != rt.width || read.height != rt.height)
                                {
                                    if (read != null) UnityEngine.Object.Destroy(read);
                                    read = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
                                }
                                // ReadPixels copies from RenderTexture.active, so the render
                                // texture is made active for the copy and the previous target is
                                // restored afterwards.
                                var old = RenderTexture.active;
                                RenderTexture.active = rt;
                                read.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
                                read.Apply(false);
                                RenderTexture.active = old;
                                // Writes files such as "archer_f_side.png".
                                File.WriteAllBytes(Path.Combine(OutputDir, stem + "_" + view.name + ".png"), read.EncodeToPNG());
                            }
                            catch (Exception e) { log.AppendLine("FAIL " + stem + " " + view.name + ": " + e.Message); }
                        }
                        // OK is logged once Show succeeded, even if some of the views logged FAIL.
                        log.AppendLine("OK " + stem);
                    }
                }
            }
            finally
            {
                // Runs when the loop finishes or throws; errors from writing done.txt are
                // swallowed so that Running is still cleared.
                preview?.Dispose();
                if (read != null) UnityEngine.Object.Destroy(read);
                try { File.WriteAllText(Path.Combine(OutputDir, "done.txt"), log.ToString()); } catch (Exception) { }
                Running = false;
                plugin.Log.LogInfo("[looks] look sheet written to " + OutputDir);
            }
        }

        /// Units standing on two feet: a Humanoid or Halfling base and no mount.
        static bool Humanoid(UnitDef u)
        {
            // Mounted units and units without a TABS id are rejected before any blueprint lookup.
            if (u == null || u.Mounted || string.IsNullOrEmpty(u.TabsUnitId)) return false;
            var tabsUnit = TabsAdapter.Blueprint(u.TabsUnitId);
            string baseName = tabsUnit?.UnitBase == null ? "" : tabsUnit.UnitBase.name;
            // The base-name prefix test is ordinal and so case-sensitive, and a blueprint with a
            // mount is rejected even when its UnitBase matches.
            return tabsUnit != null && tabsUnit.Mount == null && (baseName.StartsWith("Humanoid", StringComparison.Ordinal) || baseName.StartsWith("Halfling", StringComparison.Ordinal));
        }
    }
}
