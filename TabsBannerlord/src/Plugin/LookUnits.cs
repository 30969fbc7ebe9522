/*
 * Loads character-creator look files (.unit JSON) from two folders and maps each one, by its
 * m_name, to a content-pack unit and a sex. It also resolves the file's prop IDs into game objects
 * with per-piece placement data. Every For, All or Version read goes through Refresh, which
 * rescans at most every 2 seconds of unscaled time. It rebuilds only when file paths or write
 * times changed, and each rebuild bumps Version. Dress merges a look's pieces into a soldier's
 * prop arrays, and Voice puts the look's voice on a copied blueprint. Prop resolution shares one
 * lazily built index with Census.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using DB = DM.ContentDatabase;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Serialization;
using TabsBannerlord.Core.State;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Character creator 'look' files (.unit): custom gear on any faction troop.
    /// Pieces in the chosen slots stay the soldier's; everything else comes from the file.
    /// Files live in CustomContent/CustomUnits (watched at runtime) or in
    /// the plugin's looks/units folder.
    /// </summary>
    internal static class LookUnits
    {
        /// <summary>
        /// With no plugin instance the base is empty, giving the relative path looks/units.
        /// </summary>
        public static string ShippedDir => Path.Combine(BannerlordPlugin.Instance?.PluginDir ?? "", "looks", "units");
        public static string LocalDir => Path.Combine(Application.dataPath, "CustomContent", "CustomUnits");

        /// <summary>
        /// One parsed file: Props keeps file order, pairing each resolved prop with its data;
        /// Missing and MissingIds ("modID:ID") record props that could not be resolved.
        /// </summary>
        internal sealed class Look
        {
            public List<KeyValuePair<GameObject, PropItemData>> Props = new List<KeyValuePair<GameObject, PropItemData>>();
            public VoiceBundle Voice;                                 // null = keep the soldier's
            /// <summary>
            /// Stays 1 when the file has no voicePitch value.
            /// </summary>
            public float VoicePitch = 1f;
            public int Missing;
            public List<string> MissingIds = new List<string>();
            public string Source = "";
        }

        /// <summary>
        /// Null means not loaded yet; keyed by Key(unitId, sex).
        /// </summary>
        private static Dictionary<string, Look> _looks;
        /// <summary>
        /// Unscaled time before which Refresh skips the directory scan.
        /// </summary>
        private static float _nextCheck;
        /// <summary>
        /// Joined "path:ticks" list from the last scan, used to detect changes.
        /// </summary>
        private static string _stamp = "";
        /// <summary>
        /// Incremented on every rebuild of _looks.
        /// </summary>
        private static int _version;

        /// <summary>
        /// Any sex other than Female maps to "m", e.g. ("archer", Female) gives "archer|f";
        /// Unspecified is rejected before this is reached.
        /// </summary>
        private static string Key(string unitId, HeroSex sex) => unitId + "|" + (sex == HeroSex.Female ? "f" : "m");

        public static Look For(string unitId, HeroSex sex)
        {
            // Refresh needs the database to resolve props, so nothing loads until it is ready;
            // Unspecified has no entries.
            if (sex == HeroSex.Unspecified || !TabsAdapter.DatabaseReady) return null;
            Refresh();
            return _looks.TryGetValue(Key(unitId, sex), out Look l) ? l : null;
        }

        /// <summary>New session: the look files are read again on next use.</summary>
        public static void Reload()
        {
            // A null _looks makes the next Refresh bypass both the timer and the stamp check, so
            // every file is parsed again.
            _looks = null;
            _nextCheck = 0;
        }

        /// <summary>
        /// Refreshes first, then hands out the current dictionary; a later rebuild assigns a new
        /// dictionary rather than changing this one.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, Look>> All
        {
            get { Refresh(); return _looks; }
        }

        private static void Refresh()
        {
            // Once loaded, the folders are scanned at most once per 2 seconds.
            if (_looks != null && Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 2f;
            var files = Files().ToList();
            // Adding, removing or renaming a file, or changing its write time, changes this
            // string; Files yields a stable order, so an unchanged set gives an identical stamp.
            var stamp = string.Join("|", files.Select(f => f + ":" + File.GetLastWriteTimeUtc(f).Ticks));
            // Nothing changed: keep the current looks and leave Version as is.
            if (_looks != null && stamp == _stamp) return;
            _stamp = stamp;

            var next = new Dictionary<string, Look>(StringComparer.Ordinal);
            // Decides which file owns a key: a local file beats a shipped one, and within one
            // folder the newer write time wins; on equal times the first file seen stays. Example:
            // shipped at t=5, then local at t=3, gives local.
            var owner = new Dictionary<string, (bool local, long ticks)>(StringComparer.Ordinal);
            var content = BannerlordPlugin.Instance?.Content;
            foreach (var file in files)
            {
                try
                {
                    // The byte-order mark is stripped so the parser sees the opening brace.
                    var root = JsonParser.Parse(File.ReadAllText(file).TrimStart('\uFEFF')).AsObject;
                    // Files whose name does not parse to a known unit are skipped without a
                    // warning.
                    if (!Parse(root.GetString("m_name", "") ?? "", content, out string unitId, out HeroSex sex)) continue;
                    var key = Key(unitId, sex);
                    bool local = file.StartsWith(LocalDir, StringComparison.OrdinalIgnoreCase);
                    long ticks = File.GetLastWriteTimeUtc(file).Ticks;
                    if (owner.TryGetValue(key, out var mine) && ((mine.local && !local) || (mine.local == local && mine.ticks > ticks))) continue;
                    owner[key] = (local, ticks);
                    next[key] = Build(root, file);
                }
                catch (Exception ex) { BannerlordPlugin.Instance?.Log.LogWarning("[looks] " + Path.GetFileName(file) + " could not be read: " + ex.Message); }
            }
            // The new set replaces the old one even if it is empty because every file failed.
            _looks = next;
            _version++;
        }

        /// <summary>Bumps when the look set changes (add / remove / overwrite a
        /// file), so menus that cache per-soldier portraits know to redraw.</summary>
        public static int Version
        {
            // Before the database is ready this returns the last value without scanning.
            get { if (TabsAdapter.DatabaseReady) Refresh(); return _version; }
        }

        private static IEnumerable<string> Files()
        {
            // Shipped files are listed before local ones; each folder is searched recursively and
            // sorted ordinally.
            foreach (var dir in new[] { ShippedDir, LocalDir })
                if (Directory.Exists(dir))
                    foreach (var f in Directory.GetFiles(dir, "*.unit", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
                        yield return f;
        }

        /// <summary>"Male Skodra Upstart" -> faction unit on the matching sex. Units
        /// are matched by id or display name against the content pack.</summary>
        public static bool Parse(string name, ContentDatabase content, out string unitId, out HeroSex sex)
        {
            // Example: "Female Skodra Upstart" gives Female with rest "Skodra Upstart". The prefix
            // needs its trailing space, so a bare "Male" fails. An id match is tried before a
            // display-name match, both case-insensitive. The unit's own Id is returned, in the
            // content pack's casing.
            unitId = ""; sex = HeroSex.Unspecified;
            name = (name ?? "").Trim();
            string rest;
            if (name.StartsWith("Female ", StringComparison.OrdinalIgnoreCase)) { sex = HeroSex.Female; rest = name.Substring(7).Trim(); }
            else if (name.StartsWith("Male ", StringComparison.OrdinalIgnoreCase)) { sex = HeroSex.Male; rest = name.Substring(5).Trim(); }
            else return false;
            if (content == null || rest.Length == 0) return false;
            var u = content.Units.FirstOrDefault(x => string.Equals(x.Id, rest, StringComparison.OrdinalIgnoreCase))
                 ?? content.Units.FirstOrDefault(x => string.Equals(x.Name, rest, StringComparison.OrdinalIgnoreCase));
            if (u == null) return false;
            unitId = u.Id;
            return true;
        }

        private static DatabaseID Id(JsonObject o) => new DatabaseID((int)o["m_modID"].AsLong, (int)o["m_ID"].AsLong);

        /// <summary>
        /// m_props and m_propData are parallel arrays; i advances past unresolved props too, so
        /// later pieces keep their own data. A missing or shorter m_propData gives default data.
        /// </summary>
        private static Look Build(JsonObject root, string file)
        {
            var look = new Look { Source = file };
            var db = DB.Instance();
            var props = root.GetArray("m_props");
            var datas = root.GetArray("m_propData");
            for (int i = 0; props != null && i < props.Count; i++)
            {
                var id = Id(props[i].AsObject);
                var prop = Prop(id);
                if (prop == null) { look.Missing++; look.MissingIds.Add(id.m_modID + ":" + id.m_ID); continue; }
                look.Props.Add(new KeyValuePair<GameObject, PropItemData>(prop, Data(datas != null && i < datas.Count ? datas[i].AsObject : null)));
            }
            var vb = root.GetObject("voiceBundle");
            if (vb != null)
            {
                var vbId = Id(vb);
                // Matched by GUID across all voice bundles; no match leaves Voice null, so the
                // soldier keeps their voice.
                look.Voice = db.GetAllVoiceBundles().FirstOrDefault(v => v != null && v.Entity != null && v.Entity.GUID == vbId);
            }
            // Pitch is read only when present and not JSON null.
            if (root["voicePitch"] != null && !root["voicePitch"].IsNull) look.VoicePitch = (float)root["voicePitch"].AsDouble;
            return look;
        }

        /// <summary>
        /// Index from GUID to character prop, built on first use and not cleared by Reload.
        /// </summary>
        private static Dictionary<DatabaseID, GameObject> _props;

        private static GameObject Prop(DatabaseID id)
        {
            if (_props == null)
            {
                // One pass over the database replaces a finder call per piece.
                _props = new Dictionary<DatabaseID, GameObject>();
                foreach (var go in DB.Instance().GetAllCharacterProps())
                {
                    var ci = go == null ? null : go.GetComponent<CharacterItem>();
                    // Only props with a CharacterItem entity are indexed; for duplicate GUIDs the
                    // first one is kept.
                    if (ci?.Entity != null && !_props.ContainsKey(ci.Entity.GUID)) _props[ci.Entity.GUID] = go;
                }
            }
            // On a miss the direct database lookup is tried; its exceptions are swallowed, and its
            // result is not cached.
            if (_props.TryGetValue(id, out var hit)) return hit;
            GameObject go2 = null;
            try { go2 = DB.Instance().GetCharacterProp(id); } catch (Exception) { }
            // A CharacterItem is required because Dress reads its GearT slot.
            return go2 != null && go2.GetComponent<CharacterItem>() != null ? go2 : null;
        }

        /// <summary>Prop counts per modID, for telling game props from ModUtility.</summary>
        public static string Census()
        {
            // Looking up ID 0:0 only forces the index to be built; the result is a list of "modID:
            // count" entries sorted by modID.
            Prop(new DatabaseID(0, 0)); // build the index
            return string.Join(", ", _props.Keys.GroupBy(k => k.m_modID).OrderBy(g => g.Key)
                .Select(g => g.Key + ": " + g.Count()));
        }

        private static PropItemData Data(JsonObject o)
        {
            // Default data is used when the file has no entry for this prop.
            var d = new PropItemData { m_scale = Vector3.one, m_colors = new int[0], m_isTeamColor = new bool[0] };
            if (o == null) return d;
            d.m_positionOffset = Vec(o.GetObject("m_positionOffset"), Vector3.zero);
            d.m_scale = Vec(o.GetObject("m_scale"), Vector3.one);
            if (o["m_equip"] != null && !o["m_equip"].IsNull) d.m_equip = (UnitRig.EquipType)(int)o["m_equip"].AsLong;
            var colors = o.GetArray("m_colors");
            d.m_colors = colors == null ? new int[0] : colors.Items.Select(n => (int)n.AsLong).ToArray();
            var team = o.GetArray("m_isTeamColor");
            // Without m_isTeamColor every colour is treated as not team-coloured; when present it
            // is taken as given, whatever its length.
            d.m_isTeamColor = team == null ? new bool[d.m_colors.Length] : team.Items.Select(n => n.AsBool).ToArray();
            return d;
        }

        private static Vector3 Vec(JsonObject o, Vector3 fallback)
        {
            // When the object is present, x, y and z are all read.
            return o == null ? fallback : new Vector3((float)o["x"].AsDouble, (float)o["y"].AsDouble, (float)o["z"].AsDouble);
        }

        /// <summary>Keep the soldier's pieces in the chosen slots; every other
        /// slot is dressed from the file.</summary>
        public static void Dress(Look look, ICollection<int> chosenSlots, ref GameObject[] props, ref PropItemData[] data)
        {
            // The soldier's pieces in chosen slots come first, then the look's pieces for the
            // other slots. Soldier pieces without a CharacterItem are dropped. Look data is copied
            // so the cached Look is never shared with a soldier.
            var keptP = new List<KeyValuePair<GameObject, PropItemData>>();
            for (int i = 0; i < (props?.Length ?? 0); i++)
            {
                var ci = props[i] == null ? null : props[i].GetComponent<CharacterItem>();
                if (ci == null || !chosenSlots.Contains((int)ci.GearT)) continue;
                keptP.Add(new KeyValuePair<GameObject, PropItemData>(props[i], data != null && i < data.Length ? data[i] : null));
            }
            foreach (var p in look.Props)
            {
                var ci = p.Key.GetComponent<CharacterItem>();
                if (ci != null && chosenSlots.Contains((int)ci.GearT)) continue;
                keptP.Add(new KeyValuePair<GameObject, PropItemData>(p.Key, Copy(p.Value)));
            }
            props = keptP.Select(x => x.Key).ToArray();
            // A kept soldier piece with no matching data entry gets default data.
            data = keptP.Select(x => x.Value ?? new PropItemData { m_scale = Vector3.one, m_colors = new int[0], m_isTeamColor = new bool[0] }).ToArray();
        }

        /// <summary>On the copied blueprint only; the faction blueprint must not know.</summary>
        public static void Voice(Look look, UnitBlueprint copy)
        {
            // With no voice in the look, neither the bundle nor the pitch is changed.
            if (look?.Voice == null || copy == null) return;
            copy.voiceBundle = look.Voice;
            copy.VoicePitch = look.VoicePitch;
        }

        private static PropItemData Copy(PropItemData s)
        {
            // The arrays are duplicated so changes on one soldier's copy cannot reach the cached
            // look.
            return new PropItemData { m_positionOffset = s.m_positionOffset, m_scale = s.m_scale, m_equip = s.m_equip, m_colors = (s.m_colors ?? new int[0]).ToArray(), m_isTeamColor = (s.m_isTeamColor ?? new bool[0]).ToArray() };
        }
    }
}
