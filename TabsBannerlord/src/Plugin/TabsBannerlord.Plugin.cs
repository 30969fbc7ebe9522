using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Serialization;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// One mod, as the loader sees it.
    /// HasContent / HasAssets come from what is on the disc; HasCode, from the registry.
    /// </summary>
    internal sealed class ModInfo
    {
        public ContentPackInfo Pack = new();
        public string Folder = "";
        public bool Enabled = true;
        public bool Running;
        public bool HasContent;
        public bool HasAssets;
        public bool HasCode;
        public string Error = "";
        public bool Loaded;

        public string Id => Pack.Id;
        public string Name => !string.IsNullOrEmpty(Pack.Name) ? Pack.Name : Pack.Id;
    }

    /// <summary>Discovers the mods, keeps their order and on/off state, and hands out their content, models and icons.</summary>
    internal static class ModRegistry
    {
        /// <summary>Every mod that was found, in the order they are loaded - which is the order their content is later merged in, so a later one wins.</summary>
        internal static readonly List<ModInfo> Mods = new();
        /// <summary>
        /// Set by SaveSettings and never cleared here, so once set it stays set for the rest of the
        /// session and the Mods page keeps asking for a restart.
        /// </summary>
        internal static bool Changed;

        internal static string ModsDir => Path.Combine(BannerlordPlugin.Instance?.PluginDir ?? "", "mods");
        private static string SettingsPath => Path.Combine(BepInEx.Paths.ConfigPath, "TabsBannerlord", "mods.json");

        /// <summary>
        /// Running is fixed when a mod is found or registered; Enabled only decides what is written
        /// to mods.json, so toggling a mod changes nothing here until the next start.
        /// </summary>
        internal static IEnumerable<ModInfo> Active => Mods.Where(m => m.Running && m.Error.Length == 0);

        internal sealed class Settings
        {
            public List<string> Order = new();
            public List<string> Disabled = new();
        }

        internal static void Discover(Action<string> log)
        {
            // Folder mods are found again from scratch, but C# mods stay because they register
            // only once; a folder with the same id is then merged into that entry instead of being
            // added twice.
            Mods.RemoveAll(m => !m.HasCode);
            var settings = ReadSettings();

            if (Directory.Exists(ModsDir))
                foreach (var dir in Directory.GetDirectories(ModsDir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    var path = Path.Combine(dir, "mod.json");
                    if (!File.Exists(path)) continue;
                    var mod = new ModInfo { Folder = dir };
                    try
                    {
                        mod.Pack = new JsonSerializer { CollectUnknownMemberWarnings = false }
                            .FromJson<ContentPackInfo>(JsonParser.Parse(File.ReadAllText(path, Encoding.UTF8)));
                        mod.Pack.Requires ??= new List<string>();
                    }
                    catch (Exception ex)
                    {
                        // Kept, with the error shown, so someone can see what they have got wrong.
                        mod.Pack = new ContentPackInfo { Id = Path.GetFileName(dir) };
                        mod.Error = "mod.json: " + ex.Message;
                    }
                    if (string.IsNullOrEmpty(mod.Pack.Id))
                    {
                        mod.Pack.Id = Path.GetFileName(dir);
                        mod.Error = "mod.json has no Id";
                    }
                    // Only a folder mod already found this pass blocks the id; an entry that came
                    // from a C# mod is merged below instead.
                    if (Mods.Any(m => m.Id == mod.Id && !m.HasCode))
                    {
                        log($"[mods] two mods have the id {mod.Id}; the one in {dir} is left out.");
                        continue;
                    }
                    mod.HasContent = Directory.Exists(Path.Combine(dir, "content"));
                    mod.HasAssets = File.Exists(Path.Combine(dir, "assets.json"))
                        || new[] { "icons", "music", "sounds" }.Any(d => Directory.Exists(Path.Combine(dir, d)));
                    // Running copies Enabled only here, so a later SetEnabled leaves Running as it
                    // was for this session.
                    mod.Enabled = mod.Running = !settings.Disabled.Contains(mod.Id);

                    var existing = Mods.FirstOrDefault(m => m.Id == mod.Id);
                    if (existing != null)
                    {
                        existing.Folder = dir;
                        existing.HasContent = mod.HasContent;
                        existing.HasAssets = mod.HasAssets;
                        existing.Pack = mod.Pack;
                        existing.Error = mod.Error;
                        // Merging into the C# entry keeps HasCode and Loaded, so the mod shows
                        // both its code and its folder content.
                        existing.Enabled = existing.Running = mod.Enabled;
                    }
                    else Mods.Add(mod);
                }

            Order(settings);
            if (Mods.Count > 0)
                log($"[mods] {Mods.Count} found: " + string.Join(", ", Mods.Select(m => m.Id + (m.Enabled ? "" : " (off)")).ToArray()));
        }

        /// <summary>Orders the mods by the order from the last session; a mod that is not in it goes after those that are, sorted by its id.</summary>
        private static void Order(Settings settings)
        {
            // Mods missing from the saved order all get int.MaxValue, so ThenBy sorts them by id
            // after every saved one; with Order = [b, a] and mods a, b, c the result is b, a, c.
            var ordered = Mods.OrderBy(m =>
            {
                var at = settings.Order.IndexOf(m.Id);
                return at < 0 ? int.MaxValue : at;
            }).ThenBy(m => m.Id, StringComparer.OrdinalIgnoreCase).ToList();
            Mods.Clear();
            Mods.AddRange(ordered);
        }

        private static Settings ReadSettings()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var result = new JsonSerializer { CollectUnknownMemberWarnings = false }
                        .FromJson<Settings>(JsonParser.Parse(File.ReadAllText(SettingsPath, Encoding.UTF8)));
                    result.Order ??= new List<string>();
                    result.Disabled ??= new List<string>();
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Falling back to empty settings means every mod is on and the order is by id
                // alone.
                BannerlordPlugin.Instance?.Log.LogWarning($"[mods] mods.json could not be read ({ex.Message}); every mod is on.");
            }
            return new Settings();
        }

        internal static void SaveSettings()
        {
            try
            {
                // CreateDirectory does nothing when the folder is already there.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                var settings = new Settings
                {
                    Order = Mods.Select(m => m.Id).ToList(),
                    Disabled = Mods.Where(m => !m.Enabled).Select(m => m.Id).ToList(),
                };
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, true), Encoding.UTF8);
                Changed = true;
            }
            catch (Exception ex)
            {
                BannerlordPlugin.Instance?.Log.LogWarning($"[mods] mods.json could not be written: {ex.Message}");
            }
        }

        internal static void Move(ModInfo mod, int by)
        {
            var at = Mods.IndexOf(mod);
            // Clamping keeps Move(first, -1) and Move(last, +1) at the same place, and the check
            // below then returns without saving.
            var to = Mathf.Clamp(at + by, 0, Mods.Count - 1);
            // A mod not on the list gives at = -1 and is ignored.
            if (at < 0 || at == to) return;
            Mods.RemoveAt(at);
            Mods.Insert(to, mod);
            SaveSettings();
        }

        internal static void SetEnabled(ModInfo mod, bool on)
        {
            if (mod.Enabled == on) return;
            mod.Enabled = on;
            SaveSettings();
        }

        // ---------- content ----------

        /// <summary>Every enabled mod's shipped content, where every Requires it has is also out and on, ready for ContentRegistry.Load in Order.</summary>
        internal static List<ModContent> Content()
        {
            bool any;
            // Setting an Error takes the mod out of Active, which can leave another mod's Requires
            // unmet, so the loop runs until a pass finds nothing new. Each pass either fails at
            // least one mod or ends.
            while (true)
            {
                any = false;
                // Disabling one mod disables whatever needs it, or it would crash on the content it points at.
                foreach (var mod in Active.Where(m => m.Folder.Length > 0).ToList())
                {
                    // The required mod has to be a folder mod; a C# mod with no folder does not
                    // count, and neither does the mod itself.
                    var missing = mod.Pack.Requires.FirstOrDefault(id => !Active.Any(m => m.Id == id && m.Folder.Length > 0));
                    if (missing == null) continue;
                    mod.Error = $"needs the mod '{missing}', which isn't installed or is off";
                    any = true;
                }
                if (!any) break;
            }

            // These mods have nothing for ContentRegistry, so they count as loaded without waiting
            // for ContentResults.
            foreach (var mod in Active.Where(m => m.Folder.Length > 0 && !m.HasContent))
                mod.Loaded = true;
            var result = new List<ModContent>();
            foreach (var mod in Active.Where(m => m.HasContent))
            {
                // The copy lets Requires be trimmed for ContentRegistry without changing the list
                // that the loop above checks.
                var pack = JsonSerializer.Clone(mod.Pack);
                // A required mod that brings no content of its own is dropped from the list.
                pack.Requires = mod.Pack.Requires.Where(id => Mods.Any(m => m.Id == id && m.HasContent)).ToList();
                var content = new ModContent { Pack = pack };
                try
                {
                    foreach (var file in Directory.GetFiles(Path.Combine(mod.Folder, "content"), "*.json"))
                        content.Texts[Path.GetFileName(file)] = File.ReadAllText(file, Encoding.UTF8);
                    result.Add(content);
                }
                catch (Exception ex)
                {
                    // On a read error the mod is left out of the result and ContentResults never
                    // reaches it, so Loaded stays false.
                    mod.Error = "content: " + ex.Message;
                }
            }
            return result;
        }

        /// <summary>ContentRegistry.Load says, per mod, what has come of its content - folded back on the mod here.</summary>
        internal static void ContentResults(IEnumerable<ModLoadResult> results)
        {
            foreach (var r in results)
            {
                var mod = Mods.FirstOrDefault(m => m.Id == r.Id);
                if (mod == null) continue;
                mod.Loaded = r.Loaded;
                // A successful result leaves any Error set earlier in place.
                if (!r.Loaded) mod.Error = r.Error;
            }
        }

        // ---------- assets (assets.json) ----------

        internal sealed class AssetMap
        {
            public List<string> Bundles = new();
            public Dictionary<string, string> Models = new(StringComparer.Ordinal);
        }
        private static readonly Dictionary<string, AssetMap> Assets = new(StringComparer.Ordinal);

        internal static void ReadAssets(Action<string> log)
        {
            Assets.Clear();
            foreach (var mod in Active.Where(m => m.Folder.Length > 0))
            {
                var file = Path.Combine(mod.Folder, "assets.json");
                if (!File.Exists(file)) continue;
                try
                {
                    var json = JsonParser.Parse(File.ReadAllText(file, Encoding.UTF8)).AsObject;
                    var map = new AssetMap();
                    foreach (var bundle in json.GetArray("bundles")?.Items ?? new List<JsonNode>()) map.Bundles.Add(bundle.AsString);
                    var models = json.GetObject("models");
                    if (models != null) foreach (var key in models.Keys) map.Models[key] = models[key].AsString;
                    Assets[mod.Id] = map;
                }
                catch (Exception ex)
                {
                    mod.Error = "assets.json: " + ex.Message;
                    log($"[mods] {mod.Id}: assets.json: {ex.Message}");
                }
            }
        }

        private static readonly Dictionary<string, object> Bundles = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, GameObject> Prefabs = new(StringComparer.Ordinal);

        /// <summary>Models given by C# mods, by key; they are tried before any mod's bundles.</summary>
        private static readonly Dictionary<string, Func<GameObject>> CodeModels = new(StringComparer.Ordinal);

        internal static void RegisterModel(string key, Func<GameObject> make)
        {
            if (string.IsNullOrEmpty(key) || make == null) return;
            CodeModels[key] = make;
            // Dropping the cached entry, a null miss included, makes the next Model call use the
            // new factory.
            Prefabs.Remove(key);
        }

        /// <summary>Whether a C# mod or an active mod's assets.json has a model for the key, without building it.</summary>
        internal static bool HasModel(string key) =>
            !string.IsNullOrEmpty(key) && (CodeModels.ContainsKey(key)
                || Active.Any(m => Assets.TryGetValue(m.Id, out var map) && map.Models.ContainsKey(key)));

        /// <summary>The first prefab found for the keys, tried in order; null when no mod has one. What is found, or not, is cached per key.</summary>
        internal static GameObject Model(string[] keys)
        {
            foreach (var key in keys)
            {
                // A cached null is a miss that is remembered, so a key that has no model is not
                // looked up again.
                if (Prefabs.TryGetValue(key, out var cached))
                {
                    if (cached != null) return cached;
                    continue;
                }
                GameObject prefab = null;
                if (CodeModels.TryGetValue(key, out var make))
                    try { prefab = make(); }
                    catch (Exception ex) { BannerlordPlugin.Instance?.Log.LogWarning($"[mods] model {key} failed: {ex.Message}"); }
                // Searching from the back means the last mod in the order wins, as with ModFile.
                foreach (var mod in Active.Reverse())
                {
                    if (prefab != null) break;
                    if (Assets.TryGetValue(mod.Id, out var map) && map.Models.TryGetValue(key, out var where))
                        prefab = LoadPrefab(mod, map, where);
                }
                // Both hits and misses are cached per key, so a mod registered later is not seen
                // for that key unless RegisterModel clears it.
                Prefabs[key] = prefab;
                if (prefab != null) return prefab;
            }
            return null;
        }

        private static GameObject LoadPrefab(ModInfo mod, AssetMap map, string where)
        {
            var at = where.IndexOf(':');
            // "bundle:name" loads only from that bundle; a plain name, or one with the colon first
            // (at == 0), tries every bundle listed in order.
            string wantedBundle = at > 0 ? where.Substring(0, at) : null;
            var name = at > 0 ? where.Substring(at + 1) : where;
            foreach (var bundle in wantedBundle != null ? new[] { wantedBundle } : map.Bundles.ToArray())
            {
                var loaded = Bundle(Path.Combine(mod.Folder, bundle));
                if (loaded == null) continue;
                try
                {
                    // LoadAsset is looked up by reflection like the bundle type in Bundle, so
                    // there is no compile-time dependency here either.
                    var asset = loaded.GetType().GetMethod("LoadAsset", new[] { typeof(string), typeof(Type) })
                        ?.Invoke(loaded, new object[] { name, typeof(GameObject) });
                    if (asset is GameObject go) return go;
                }
                catch (Exception ex)
                {
                    BannerlordPlugin.Instance?.Log.LogWarning($"[mods] {mod.Id}: {name} could not be loaded from {bundle}: {ex.Message}");
                }
            }
            BannerlordPlugin.Instance?.Log.LogWarning($"[mods] {mod.Id}: no prefab '{name}' in its bundles.");
            return null;
        }

        private static object Bundle(string path)
        {
            // Failed loads are cached as null, so a bad bundle path is logged only once and not
            // tried again.
            if (Bundles.TryGetValue(path, out var cached)) return cached;
            object result = null;
            try
            {
                // Reflection, so this compiles without a reference to Unity's AssetBundle module.
                var type = Type.GetType("UnityEngine.AssetBundle, UnityEngine.AssetBundleModule")
                    ?? Type.GetType("UnityEngine.AssetBundle, UnityEngine");
                var load = type?.GetMethod("LoadFromFile", new[] { typeof(string) });
                if (load == null) throw new InvalidOperationException("Unity's AssetBundle is not available");
                if (!File.Exists(path)) throw new FileNotFoundException("no file " + path);
                result = load.Invoke(null, new object[] { path });
                if (result == null) throw new InvalidOperationException("not an AssetBundle for this Unity version (TABS uses Unity 2019.4)");
            }
            catch (Exception ex)
            {
                // Errors raised by Invoke arrive wrapped, so the inner message is the one that
                // says what went wrong.
                BannerlordPlugin.Instance?.Log.LogWarning($"[mods] bundle {path}: {(ex.InnerException ?? ex).Message}");
            }
            Bundles[path] = result;
            return result;
        }

        // ---------- icons ----------

        private static readonly Dictionary<string, Texture2D> Icons = new(StringComparer.Ordinal);

        /// <summary>An icon given by a C# mod; it is handed out before any PNG in the mods' icons folders.</summary>
        internal static void RegisterIcon(string name, Texture2D texture)
        {
            if (!string.IsNullOrEmpty(name) && texture != null) Icons[name] = texture;
        }

        /// <summary>A PNG a mod has given in its icons folder, by name; what is found, or not, is cached.</summary>
        internal static Texture2D Icon(string name)
        {
            // Misses are cached as null as well, so a missing PNG is not looked for again;
            // RegisterIcon replaces any cached entry.
            if (Icons.TryGetValue(name, out var given)) return given;
            var path = ModFile("icons", name + ".png");
            Texture2D result = null;
            if (path != null)
                try
                {
                    // The 2x2 size is replaced by LoadImage, which resizes the texture to the PNG.
                    result = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    {
                        name = "Mod icon " + name,
                        hideFlags = HideFlags.HideAndDontSave,
                        filterMode = FilterMode.Bilinear,
                    };
                    // A texture that failed to load is destroyed so it does not stay in memory
                    // hidden by HideAndDontSave.
                    if (!ImageConversion.LoadImage(result, File.ReadAllBytes(path), false))
                    {
                        Object.Destroy(result);
                        result = null;
                    }
                }
                catch (Exception ex)
                {
                    result = null;
                    BannerlordPlugin.Instance?.Log.LogWarning($"[mods] icon {path}: {ex.Message}");
                }
            Icons[name] = result;
            return result;
        }

        /// <summary>The file by this name in this folder of the last active mod that has one, so a later mod wins.</summary>
        internal static string ModFile(string folder, string name)
        {
            foreach (var mod in Active.Reverse())
            {
                if (mod.Folder.Length == 0) continue;
                var path = Path.Combine(mod.Folder, folder, name);
                if (File.Exists(path)) return path;
            }
            return null;
        }

        // ---------- mods written in C# ----------

        /// <summary>
        /// A mod the game loaded as a BepInEx plugin has no folder and no mod.json, but is on the same list as the rest once it has registered.
        /// Registering again only fills in what is still empty.
        /// </summary>
        internal static ModInfo RegisterCode(string id, string name, string version, string author)
        {
            var mod = Mods.FirstOrDefault(m => m.Id == id);
            if (mod == null)
            {
                mod = new ModInfo
                {
                    Pack = new ContentPackInfo { Id = id, Name = name ?? id, Author = author ?? "", Description = "" },
                    Loaded = true,
                };
                // A C# mod can be turned off through mods.json too.
                mod.Enabled = mod.Running = !ReadSettings().Disabled.Contains(id);
                Mods.Add(mod);
            }
            mod.HasCode = true;
            if (!string.IsNullOrEmpty(name) && string.IsNullOrEmpty(mod.Pack.Name)) mod.Pack.Name = name;
            if (!string.IsNullOrEmpty(author) && string.IsNullOrEmpty(mod.Pack.Author)) mod.Pack.Author = author;
            // Only the part before the first dot is kept, so "2.3.1" gives 2; a mod with a folder
            // keeps the version from its mod.json.
            if (mod.Folder.Length == 0 && int.TryParse((version ?? "").Split('.')[0], out var major))
                mod.Pack.Version = major;
            // A null version gives "Version " with nothing after it.
            if (string.IsNullOrEmpty(mod.Pack.Description)) mod.Pack.Description = "Version " + version;
            return mod;
        }

        /// <summary>Whether a mod with this id is known and running this session.</summary>
        internal static bool IsEnabled(string id) => Mods.Any(m => m.Id == id && m.Running);
    }
}
