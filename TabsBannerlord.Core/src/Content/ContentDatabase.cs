using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Serialization;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Content
{
    /// <summary>
    /// All game data, loaded from JSON so no gameplay number lives in code.
    /// A database is built from the base content and then from every enabled mod — base
    /// first, in a fixed order — with each mod's files able to add, change or remove entries.
    /// Everything that can be wrong with a file is reported as a <see cref="ContentException"/>
    /// naming the file.
    /// </summary>
    public sealed class ContentDatabase
    {
        public ContentPackInfo Pack = new ContentPackInfo();
        public CampaignRules Rules = new CampaignRules();

        public readonly EntityTable<UnitDef> Units = new EntityTable<UnitDef>();
        public readonly EntityTable<CultureDef> Cultures = new EntityTable<CultureDef>();
        public readonly EntityTable<ScenarioDef> Scenarios = new EntityTable<ScenarioDef>();
        public readonly EntityTable<BattleMapDef> BattleMaps = new EntityTable<BattleMapDef>();
        public readonly Dictionary<string, WorldDef> Worlds = new Dictionary<string, WorldDef>(StringComparer.Ordinal);

        /// <summary>What the loaded files add up to — hashed into a campaign.</summary>
        public ContentManifest Manifest = new ContentManifest();

        /// <summary>The troop naming applied to Units; null when names are TABS's own.</summary>
        public TroopNaming TroopNaming;

        public UnitDef Unit(string id) { return Units.Require(id); }
        public CultureDef Culture(string id) { return Cultures.Require(id); }

        public WorldDef World(string id)
        {
            WorldDef world;
            if (!Worlds.TryGetValue(id, out world))
                throw new KeyNotFoundException("No world '" + id + "'");
            return world;
        }

        // --- loading ---------------------------------------------------------

        /// <summary>Loads the base content from a directory of .json files.</summary>
        public static ContentDatabase LoadDirectory(string directory)
        {
            if (!Directory.Exists(directory))
                throw new DirectoryNotFoundException("Content directory not found: " + directory);
            // Files are sorted by ordinal name so the load order does not depend on the file
            // system or culture.
            List<string> files = Directory.GetFiles(directory, "*.json")
                .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToList();
            var texts = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string file in files)
                texts[Path.GetFileName(file)] = File.ReadAllText(file, Encoding.UTF8);
            return LoadFromTexts(texts);
        }

        /// <summary>Loads content that is already in memory: file name -> JSON text.</summary>
        public static ContentDatabase LoadFromTexts(IDictionary<string, string> texts)
        {
            return Build(texts, new List<ModContent>());
        }

        /// <summary>
        /// Loads the base content plus every enabled mod (<paramref name="mods"/> already in
        /// load order). A mod that breaks the content is skipped, and the returned database
        /// holds the base content with every mod that loaded — one bad mod never takes the
        /// game down.
        /// </summary>
        public static ContentDatabase LoadWithMods(IDictionary<string, string> texts, IList<ModContent> mods,
            out List<ModLoadResult> results)
        {
            results = new List<ModLoadResult>();
            // A null mod list counts as no mods.
            mods = mods ?? new List<ModContent>();

            var accepted = new List<ModContent>();
            ContentDatabase db = Build(texts, accepted);
            // A broken base fails here and the exception leaves this method, because no mod can be
            // skipped to repair it; with no mods the base-only database is the answer.
            if (mods.Count == 0) return db;

            // All together first. That is what the game always loads, and when everything is
            // compatible it finishes once however many mods there are; only when that fails
            // are the mods tried one by one below.
            try
            {
                // Results are filled only after the combined build succeeds, so a failure leaves
                // the list empty for the one-by-one pass below.
                ContentDatabase everything = Build(texts, mods.ToList());
                foreach (ModContent mod in mods) results.Add(new ModLoadResult { Id = mod.Pack.Id, Loaded = true });
                return everything;
            }
            catch (ContentException) { }

            foreach (ModContent mod in mods)
            {
                // Requirements are checked against mods accepted so far, not the input list, so a
                // mod whose required mod was skipped is skipped too instead of failing inside
                // Build.
                string missing = (mod.Pack.Requires ?? new List<string>())
                    .FirstOrDefault(id => accepted.All(a => a.Pack.Id != id)) ?? "";
                if (missing.Length > 0) { results.Add(new ModLoadResult { Id = mod.Pack.Id, Error = "needs the mod '" + missing + "' loaded before it" }); continue; }
                try
                {
                    // Each try rebuilds from the base with every accepted mod plus this one. On
                    // failure db still holds the last good build, so the returned database is
                    // always one that passed validation.
                    db = Build(texts, accepted.Concat(new[] { mod }).ToList());
                    accepted.Add(mod);
                    results.Add(new ModLoadResult { Id = mod.Pack.Id, Loaded = true });
                }
                catch (ContentException e)
                {
                    results.Add(new ModLoadResult { Id = mod.Pack.Id, Error = e.Message });
                }
            }
            return db;
        }

        /// <summary>One database from the base content and a set of mods, earlier mods first.</summary>
        private static ContentDatabase Build(IDictionary<string, string> texts, IList<ModContent> mods)
        {
            var db = new ContentDatabase();
            var ser = new JsonSerializer();
            var manifest = new StringBuilder();

            // Sorted by ordinal key so that a dictionary passed in any order gives the same load
            // and the same hash.
            foreach (KeyValuePair<string, string> file in texts.OrderBy(k => k.Key, StringComparer.Ordinal))
                Apply(db, ser, file.Key, file.Value, manifest, null);

            foreach (ModContent mod in mods)
            {
                if (string.IsNullOrEmpty(mod.Pack.Id))
                    throw new ContentException("a mod has no id");
                // A required mod must come earlier in the list; one listed later, or only the mod
                // itself, does not count.
                foreach (string id in mod.Pack.Requires ?? new List<string>())
                    if (!mods.TakeWhile(m => m != mod).Any(m => m.Pack.Id == id))
                        throw new ContentException(mod.Pack.Id + ": needs the mod '" + id + "' loaded before it");

                // The id and version go into the hash even when the mod has no files, so changing
                // a version or the mod set changes the hash.
                manifest.Append("mod:").Append(mod.Pack.Id).Append(':').Append(mod.Pack.Version).Append('\n');
                foreach (KeyValuePair<string, string> file in mod.Texts.OrderBy(k => k.Key, StringComparer.Ordinal))
                    Apply(db, ser, mod.Pack.Id + "/" + file.Key, file.Value, manifest, mod);
            }

            ProceduralWorld.Register(db);
            // This marker puts the procedural world step into the hash along with the files.
            manifest.Append("procedural-world:").Append(4).Append('\n');

            db.Manifest = new ContentManifest
            {
                Packs = new List<ContentPackInfo> { db.Pack }.Concat(mods.Select(m => m.Pack)).ToList(),
                Hash = StableHash.Fnv1a64(manifest.ToString()).ToString("x16"),
            };

            // A unit that looks like another takes its tens from it.
            ResolveLooks(db);

            // A battle map with a prefab but no map to match is matched to the simulation
            // day map.
            foreach (BattleMapDef map in db.BattleMaps)
                if (!string.IsNullOrEmpty(map.Prefab) && map.TabsMapMatch.Count == 0)
                    map.TabsMapMatch.Add("00_simulation_day");

            // One last pass over the whole file set, so a mod's mistake fails at load with a
            // message naming the file and what is wrong — never in the middle of a campaign.
            List<string> problems = ContentValidator.Validate(db);
            if (problems.Count > 0)
                throw new ContentException("Content validation failed:\n  " + string.Join("\n  ", problems));
            return db;
        }

        /// <summary>
        /// A unit that is the same thing as another in its tens takes those tens from it, so
        /// the two cannot drift apart as the tens are tuned.
        /// </summary>
        private static void ResolveLooks(ContentDatabase db)
        {
            foreach (UnitDef unit in db.Units)
            {
                if (string.IsNullOrEmpty(unit.LooksLike)) continue;
                UnitDef like = db.Units.Get(unit.LooksLike);
                // Only one level is followed. A target that looks like something else, one that is
                // missing, or a unit that looks like itself keeps its own values.
                if (like == null || !string.IsNullOrEmpty(like.LooksLike) || like == unit) continue;
                unit.TabsUnitId = like.TabsUnitId;
                unit.TabsFaction = like.TabsFaction;
                unit.TabsCost = like.TabsCost;
                unit.Slots = like.Slots;
                unit.Workload = like.Workload;
                unit.Mounted = like.Mounted;
            }
        }

        private static void Apply(ContentDatabase db, JsonSerializer ser, string file, string text,
            StringBuilder hashInput, ModContent mod)
        {
            JsonNode root;
            // A parse error becomes a ContentException naming the file, which lets a mod with bad
            // JSON be skipped.
            try { root = JsonParser.Parse(text); }
            catch (JsonException e) { throw new ContentException(file + ": " + e.Message); }

            // The manifest hashes the parsed content, not the bytes, so reformatting a file
            // does not change it.
            hashInput.Append(file).Append('\n').Append(root.ToJson(false)).Append('\n');

            JsonObject obj;
            try { obj = root.AsObject; }
            catch (JsonException e) { throw new ContentException(file + ": " + e.Message); }

            // Without a "kind" the file name decides, and for a mod file the mod prefix is
            // dropped: "mymod/units.json" reads as "units".
            string kind = obj.GetString("kind", null) ?? Path.GetFileNameWithoutExtension(file);
            bool modding = mod != null;
            try
            {
                switch (kind)
                {
                    case "pack":
                        if (modding) throw new ContentException(file + ": a mod describes itself in its mod.json, not in a pack file");
                        db.Pack = ser.FromJson<ContentPackInfo>(obj.GetObject("pack"));
                        break;
                    case "rules":
                        // Base rules replace what is there whole, while a mod's rules are laid
                        // over them, so a mod can change one field.
                        db.Rules = modding ? Patch(ser, db.Rules, obj.GetObject("rules")) : ser.FromJson<CampaignRules>(obj.GetObject("rules"));
                        break;
                    case "units":
                        Entries(db.Units, ser, obj, "units", modding);
                        break;
                    case "cultures":
                        Entries(db.Cultures, ser, obj, "cultures", modding);
                        break;
                    case "scenarios":
                        Entries(db.Scenarios, ser, obj, "scenarios", modding);
                        break;
                    case "battlemaps":
                        Entries(db.BattleMaps, ser, obj, "battlemaps", modding);
                        break;
                    case "world":
                        JsonObject w = obj.GetObject("world");
                        string id = w?.GetString("Id", null) ?? "";
                        WorldDef existing;
                        // A mod world with a known id is patched and an unknown one added. A base
                        // world file always replaces, so two base files with one Id leave the
                        // later one by name.
                        db.Worlds[id] = modding && db.Worlds.TryGetValue(id, out existing) ? Patch(ser, existing, w)
                                                                                           : ser.FromJson<WorldDef>(w);
                        if (modding)
                            foreach (string removed in Ids(obj.GetArray("remove"))) db.Worlds.Remove(removed);
                        break;
                    default:
                        throw new ContentException(file + ": unknown content kind '" + kind + "'");
                }
            }
            catch (ContentException e) // already names the file
            {
                // A message that already starts with the file name is passed on as is, so the name
                // is not written twice.
                throw new ContentException(e.Message.StartsWith(file, StringComparison.Ordinal) ? e.Message : file + ": " + e.Message);
            }
            catch (InvalidOperationException e)
            {
                throw new ContentException(file + ": " + e.Message);
            }
            catch (JsonException e)
            {
                throw new ContentException(file + ": " + e.Message);
            }

            // A file that is valid JSON but not of this game is not quietly ignored — a typo
            // in a key is how a mod silently does nothing.
            foreach (string warning in ser.Warnings)
                throw new ContentException(file + ": " + warning);
        }

        /// <summary>A mod's "entries" add new entries and replace ones that exist; its "remove" deletes them.</summary>
        private static void Entries<T>(EntityTable<T> table, JsonSerializer ser, JsonObject obj, string key, bool modding)
            where T : class, IEntity
        {
            foreach (JsonNode node in obj.GetArray(key)?.Items ?? new List<JsonNode>())
            {
                string id = node.AsObject.GetString("Id", null) ?? "";
                // Base files never patch, so a base entry is always read whole and a repeated id
                // goes to Add.
                T existing = modding ? table.Get(id) : null;
                if (existing != null) table.Replace(Patch(ser, existing, node.AsObject));
                else table.Add(ser.FromJson<T>(node));
            }
            if (!modding) return;
            foreach (string id in Ids(obj.GetArray("remove")))
                if (!table.Remove(id))
                    throw new ContentException("can't remove '" + id + "': there is no such " + key.TrimEnd('s'));
        }

        private static IEnumerable<string> Ids(JsonArray array)
        {
            return (array != null ? array.Items : null)?.Select(n => n.AsString) ?? new List<string>();
        }

        /// <summary>
        /// Reads a mod's version of an entry over the stock one: what the mod wrote is laid
        /// on top of what is there, so a mod names only what it changes. A nested object
        /// (the campaign's turn timing, a scenario's areas) is merged the same way.
        /// </summary>
        private static T Patch<T>(JsonSerializer ser, T existing, JsonObject patch)
        {
            if (patch == null) return existing;
            // The existing entry is written back to JSON and the patch laid over it, so fields the
            // mod leaves out keep their current values.
            JsonObject merged = ser.ToNode(existing, typeof(T)).AsObject;
            Merge(merged, patch);
            return ser.FromJson<T>(merged);
        }

        private static void Merge(JsonObject into, JsonObject from)
        {
            // The keys are copied first so the loop does not enumerate the collection it reads
            // from while writing.
            foreach (string key in from.Keys.ToList())
            {
                JsonNode value = from[key];
                var nested = value as JsonObject;
                // Only objects on both sides are merged, to any depth. Arrays and plain values
                // replace what is there whole, so a mod changing one list item must give the full
                // list.
                if (nested != null && into[key] is JsonObject existing) Merge(existing, nested);
                else into[key] = value;
            }
        }
    }

    public sealed class ContentException : Exception
    {
        public ContentException(string message) : base(message) { }
    }
}
