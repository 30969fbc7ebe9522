/*
 * Polls once a second for a starter request file and, once the database is ready and no battle is
 * active, deletes the file and writes sexed copies of faction units as .unit JSON files into the
 * save-local store. Write turns request lines into picks of unit, sex and a plain flag, keeps any
 * name already saved, and builds each copy with MakeCopy. It then gives each copy a random id,
 * serializes it and reloads LookUnits. MakeCopy clones the blueprint, gives the clone its own
 * entity, dresses it through FemaleLooks unless plain, and picks a voice with BundleOf. Every
 * pick's outcome goes into a text report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Serialization;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin
{
    /// Writes save-local male and female copies of faction units as .unit files
    /// into the save-local unit store. The list is read from
    /// BepInEx\TabsBannerlord-starters.request (one unit id or name per line,
    /// optionally followed by "female", "male" or "plain"); when that file
    /// names no unit, every humanoid unit is copied. A report is written to
    /// BepInEx\TabsBannerlord-starters.txt.
    internal static class LookStarters
    {
        public static string RequestPath { get { return Path.Combine(BepInEx.Paths.BepInExRootPath, "TabsBannerlord-starters.request"); } }
        private static float _nextCheck;

        public static void Poll(BannerlordPlugin plugin)
        {
            // There is no Running guard here because Write completes within this single call.
            if (Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 1f;
            if (!TabsAdapter.DatabaseReady || plugin.ActiveBattle != null) return;
            if (!File.Exists(RequestPath)) return;
            string[] lines;
            try
            {
                lines = File.ReadAllLines(RequestPath).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();
                File.Delete(RequestPath);
            }
            catch (Exception e) { plugin.Log.LogWarning("[looks] starter request unreadable: " + e.Message); return; }
            var report = new StringBuilder();
            // An exception from Write is recorded in the report, and the report is still written
            // afterwards.
            try { Write(plugin, lines, report); }
            catch (Exception e) { report.AppendLine("FAILED: " + e); }
            try { File.WriteAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, "TabsBannerlord-starters.txt"), report.ToString()); } catch (Exception) { }
            plugin.Log.LogInfo("[looks] starter units written (see BepInEx\\TabsBannerlord-starters.txt).");
        }

        private static void Write(BannerlordPlugin plugin, string[] lines, StringBuilder report)
        {
            // Any unmounted unit whose blueprint has a UnitBase counts here; no base-name or mount
            // check is made, unlike the look sheet.
            var humanoids = plugin.Content.Units
                .Where(u => !u.Mounted && TabsAdapter.Blueprint(u.TabsUnitId)?.UnitBase != null).ToList();
            var picks = new List<(UnitDef unit, bool female, bool plain)>();
            // With no lines, a unit listed in LooksConfig.Current.Women gets a male copy and every
            // other unit a female one.
            if (lines.Length == 0)
            {
                foreach (var def in humanoids)
                    picks.Add((def, !LooksConfig.Current.Women.Contains(def.TabsUnitId), false));
            }
            foreach (string raw in lines)
            {
                string text = raw;
                bool? female = null;
                bool plainForce = false;
                // "plain" is accepted before or after the sex word. For "Archer female plain", the
                // " plain" (6 chars) is stripped to give "Archer female", then " female" (7 chars)
                // sets female and leaves "Archer".
                if (text.EndsWith(" plain", StringComparison.OrdinalIgnoreCase))
                {
                    plainForce = true;
                    text = text.Substring(0, text.Length - 6).Trim();
                }
                if (text.EndsWith(" female", StringComparison.OrdinalIgnoreCase)) { female = true; text = text.Substring(0, text.Length - 7).Trim(); }
                else if (text.EndsWith(" male", StringComparison.OrdinalIgnoreCase)) { female = false; text = text.Substring(0, text.Length - 5).Trim(); }
                if (text.EndsWith(" plain", StringComparison.OrdinalIgnoreCase))
                {
                    plainForce = true;
                    text = text.Substring(0, text.Length - 6).Trim();
                }
                // Matches the id or the display name, case-insensitively; the first unit that
                // matches wins.
                var def = humanoids.FirstOrDefault(u => string.Equals(u.Id, text, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(u.Name, text, StringComparison.OrdinalIgnoreCase));
                if (def == null) { report.AppendLine("SKIP " + raw + ": no such unit"); continue; }
                // An explicit sex word overrides the default taken from the Women list.
                picks.Add((def, female ?? !LooksConfig.Current.Women.Contains(def.TabsUnitId), plainForce));
            }
            var existing = ExistingNames();
            foreach (var pick in picks)
            {
                var def = pick.unit;
                bool female = pick.female;
                string name = (female ? "Female " : "Male ") + def.Name;
                // Names are compared case-insensitively, so an existing "female archer" file also
                // keeps "Female Archer".
                if (existing.Contains(name)) { report.AppendLine("KEPT " + name + ": already saved"); continue; }
                var tabs = TabsAdapter.Blueprint(def.TabsUnitId);
                UnitBlueprint copy = null;
                try
                {
                    copy = MakeCopy(def, female, pick.plain, out var bundle);
                    // A random id in the -2 mod id range.
                    var guid = new Landfall.TABS.DatabaseID(-2, UnityEngine.Random.Range(100000000, int.MaxValue));
                    copy.Entity.GUID = guid;
                    // The bundle GUID goes into SerializedUnit, and the voiceBundle field is then
                    // set again directly by reflection.
                    var serialized = copy.SerializedUnit(bundle == null ? default(Landfall.TABS.DatabaseID) : bundle.Entity.GUID);
                    var traverseUnit = Traverse.Create(serialized);
                    if (bundle?.Entity != null)
                        traverseUnit.Field("voiceBundle").SetValue(bundle.Entity.GUID);
                    // If the serialized pitch is below 0.01, it takes the source blueprint's
                    // pitch, or 1 when that pitch is also below 0.01.
                    float voice = tabs.VoicePitch > 0.01f ? tabs.VoicePitch : 1f;
                    if (traverseUnit.Field("voicePitch").GetValue<float>() < 0.01f) traverseUnit.Field("voicePitch").SetValue(voice);
                    string json = JsonUtility.ToJson(serialized, true);
                    // Folder and file are named by mod id and id joined as text: -2 and 123456789
                    // give "-2123456789".
                    string dir = Path.Combine(LookUnits.LocalDir, guid.m_modID.ToString() + guid.m_ID.ToString());
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, guid.m_modID.ToString() + guid.m_ID.ToString() + ".unit"), json);
                    // Adding the name means a repeated line later in the same request is reported
                    // as KEPT.
                    existing.Add(name);
                    report.AppendLine("MADE " + name + " (" + def.Id + (pick.plain ? ", plain" : "") + ", " + copy.m_props.Length + " pieces, voice "
                        + (bundle != null ? bundle.name : "default") + ") in " + dir);
                }
                catch (Exception e) { report.AppendLine("FAIL " + name + ": " + e.Message); }
                finally { if (copy != null) UnityEngine.Object.Destroy(copy); }
            }
            // Reloads LookUnits so the newly written files are picked up.
            LookUnits.Reload();
        }

        /// A renamed copy of a faction unit. Unless plain, it is dressed by
        /// FemaleLooks and may take a donor's voice; plain keeps the unit's
        /// own gear and voice.
        internal static UnitBlueprint MakeCopy(UnitDef unit, bool female, bool plain, out VoiceBundle voice)
        {
            string name = (female ? "Female " : "Male ") + unit.Name;
            var tabs = TabsAdapter.Blueprint(unit.TabsUnitId);
            var copy = UnityEngine.Object.Instantiate(tabs);
            // Instantiate copies the entity reference as well; give it its own.
            var guidField = Traverse.Create(copy).Field("m_entity");
            var entityValue = guidField.GetValue();
            // Only when the clone still shares the source's entity object does it get a shallow
            // MemberwiseClone, called by reflection because it is protected. This way, renaming
            // the copy and setting its GUID leave the source unit untouched.
            if (entityValue != null && entityValue == (object)tabs.Entity) guidField.SetValue(AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(entityValue, null));
            copy.name = name;
            copy.Entity.Name = name;
            // Same voice as the unit it copies, unless a dressed copy gets a donor's voice.
            voice = BundleOf(tabs);
            if (!plain)
            {
                var look = new Hero { Id = "starter." + unit.Id, Name = name, UnitId = unit.Id, CultureId = unit.Culture,
                    Sex = female ? HeroSex.Female : HeroSex.Male };
                var props = copy.m_props;
                var propData = copy.m_propData;
                // Props and prop data are passed by ref and then written back onto the copy.
                FemaleLooks.Dress(look, tabs, unit.Id, unit.TabsUnitId, FemaleLooks.HeadChoice.None, ref props, ref propData);
                copy.m_props = props;
                copy.m_propData = propData;
                // A donor voice is looked up only when FemaleLooks.Changes returns true; a null
                // donor keeps the source voice.
                var female_voice = BundleOf(FemaleLooks.Changes(look, unit.TabsUnitId) ? FemaleLooks.VoiceDonor(look, unit.Id) : null);
                if (female_voice != null) voice = female_voice;
            }
            if (voice != null) copy.voiceBundle = voice;
            if (copy.VoicePitch < 0.01f) copy.VoicePitch = 1f;
            return copy;
        }

        private static VoiceBundle BundleOf(UnitBlueprint unit)
        {
            if (unit == null) return null;
            // Uses the assigned bundle if there is one, and otherwise the first database bundle
            // whose VocalRef equals the unit's. A missing ref or a failed lookup gives null.
            if (unit.voiceBundle != null) return unit.voiceBundle;
            string sounds = unit.VocalRef;
            if (string.IsNullOrEmpty(sounds)) return null;
            try { return DM.ContentDatabase.Instance().GetAllVoiceBundles().FirstOrDefault(v => v != null && v.VocalRef == sounds); }
            catch (Exception) { return null; }
        }

        /// The display names of the unit files already in the save-local store.
        private static HashSet<string> ExistingNames()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!Directory.Exists(LookUnits.LocalDir)) return names;
            foreach (string file in Directory.GetFiles(LookUnits.LocalDir, "*.unit", SearchOption.AllDirectories))
            {
                try
                {
                    // A leading byte-order mark is trimmed before parsing, and files that fail to
                    // read or parse are skipped without a report line.
                    var json = JsonParser.Parse(File.ReadAllText(file).TrimStart('\uFEFF')).AsObject;
                    names.Add(json.GetString("m_name", "") ?? "");
                }
                catch (Exception) { }
            }
            return names;
        }
    }
}
