/*
 * Saves and loads a campaign in named slots on disk, one JSON file per slot with a header, a body
 * and an FNV-1a checksum of the body. Saving runs in order: SnapshotBuilder serializes the state
 * and takes the next generation number, then Write refuses stale or cross-campaign autosaves,
 * writes a temp file, checks it by re-reading, keeps the old file as .bak, and records the
 * generation in a .gen sidecar. Loading runs ReadFile: checksum, schema migration, then a long
 * chain of state validators. Load falls back to the backup, and CheckContent compares what the
 * save references with the installed content. List reads only headers, through a cache keyed on
 * file length and timestamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Diagnostics;
using TabsBannerlord.Core.Serialization;
using TabsBannerlord.Core.State;
using TabsBannerlord.Core.World;

namespace TabsBannerlord.Core.Persistence {
    /// <summary>Safe, versioned, slot-based save/load with corrupted-save recovery.</summary>
    public sealed class SaveSystem {
        /// <summary>
        /// Because this public field is named Directory, the static System.IO.Directory class must
        /// be written out in full everywhere inside this class.
        /// </summary>
        public readonly string Directory;
        public const string Extension = ".tbsave";
        /// <summary>
        /// Guards both generation issuing and the whole of Write, so issuing a number and comparing
        /// it with the disk cannot interleave with another write in this process. Reads and Load do
        /// not take it.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Matched by FromVersion in ReadFile; if two migrations share a FromVersion, the first one
        /// registered is used.
        /// </summary>
        private readonly List<ISaveMigration> _migrations = new List<ISaveMigration>();
        // Highest generation issued by THIS process per slot. Issuing is serialized under the
        // same lock as the write itself, so two racing saves cannot get the same number.
        private readonly Dictionary<string, long> _issued =
            new Dictionary<string, long>(StringComparer.Ordinal);
        // Parsed headers for List(), keyed on the file's length + timestamp, so they only refresh
        // when a save actually changes.
        private readonly Dictionary<string, (long len, DateTime stamp, SaveHeader hdr)> _headerCache =
            new Dictionary<string, (long len, DateTime stamp, SaveHeader hdr)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Creates the folder up front so later writes and GetFiles calls don't fail on a missing
        /// directory.
        /// </summary>
        public SaveSystem(string directory) {
            Directory = directory;
            System.IO.Directory.CreateDirectory(directory);
        }
        public void AddMigration(ISaveMigration m) { _migrations.Add(m); }

        /// <summary>
        /// Keeps letters, digits, '-' and '_' and replaces every other character with '_'. It then
        /// trims underscores from the ends, so "My Save!" becomes "My_Save" and "***" becomes ""
        /// and then "save". Running it again on its own output returns the same string, so paths
        /// stay consistent however many times a slot is sanitized.
        /// </summary>
        public static string SanitizeSlot(string slot) {
            var sb = new StringBuilder();
            foreach (char c in slot ?? "")
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            string s = sb.ToString().Trim('_');
            return s.Length > 0 ? s : "save";
        }
        /// <summary>
        /// Every path helper goes through SanitizeSlot, so raw user slot names can be passed in
        /// anywhere.
        /// </summary>
        public string PathFor(string slot) {
            return System.IO.Path.Combine(Directory, SanitizeSlot(slot) + Extension);
        }
        /// <summary>
        /// Sidecars append to the full save path, for example "slot.tbsave.bak" and
        /// "slot.tbsave.gen", so they never match the "*.tbsave" pattern used by List.
        /// </summary>
        private string BackupPathFor(string slot) { return PathFor(slot) + ".bak"; }
        private string GenerationPathFor(string slot) { return PathFor(slot) + ".gen"; }

        /// <summary>
        /// The generation is taken when For is called, not when the snapshot is written. A snapshot
        /// built earlier but written later therefore carries the lower number and is refused as
        /// stale.
        /// </summary>
        public SnapshotBuilder Snapshot(CampaignState state) { return new SnapshotBuilder(this, state); }

        /// <summary>
        /// Runs under the same lock as Write, so no two snapshots in this process get the same
        /// generation for a slot.
        /// </summary>
        private long NextGeneration(string slot) {
            lock (_lock) {
                slot = SanitizeSlot(slot);
                // First write for a slot adopts whatever is already on disk once; every later
                // write uses the in-memory counter, which cannot be raced or regress.
                long g;
                // Example: the sidecar holds 7 and the header holds 9, so the first call adopts 9
                // and returns 10. The next call returns 11 without touching the disk.
                if (!_issued.TryGetValue(slot, out g)) g = ReadGeneration(slot);
                _issued[slot] = ++g;
                return g;
            }
        }

        /// <summary>
        /// Returns 0 when neither source exists or the sidecar cannot be read as an integer. An
        /// IOException also gives 0.
        /// </summary>
        private long ReadGeneration(string slot) {
            // Take the larger of the sidecar AND the saved header. The sidecar guards against two
            // processes racing; the header survives a missing or damaged sidecar — otherwise a lost
            // .gen file would let an older background save overwrite a newer foreground one.
            try {
                long onDisk = 0;
                string gp = GenerationPathFor(slot);
                if (File.Exists(gp) && long.TryParse(File.ReadAllText(gp).Trim(),
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out long g)) onDisk = g;
                // ReadHeader returns null for a missing or unparseable file, which counts as
                // generation 0 here.
                var hdr = ReadHeader(PathFor(slot));
                return Math.Max(onDisk, hdr != null ? hdr.Generation : 0);
            } catch (IOException) { return 0; }
        }

        // ---------------- write ----------------

        /// <summary>Compose the snapshot: header + body + checksum (checksum covers the body).</summary>
        public static string Compose(SaveSnapshot s) {
            // The body string is parsed back into a node so it nests as JSON rather than as an
            // escaped string. The load checksum is computed over this node's ToJson, so it matches
            // only if re-serializing gives back the exact text that was hashed in For.
            var ser = new JsonSerializer();
            var root = new JsonObject {
                ["header"] = ser.ToNode(s.Header, typeof(SaveHeader)),
                ["body"] = JsonParser.Parse(s.Body)
            };
            return root.ToJson();
        }

        /// <summary>Atomic save: write temp -> verify by re-read -> rotate current to .bak -> swap in. Never leaves a half-written slot.</summary>
        public WriteResult Write(SaveSnapshot snap) {
            // The whole write, from the generation check to the sidecar update, runs under _lock.
            lock (_lock) {
                string slot = snap.Header.Slot;
                string path = PathFor(slot);
                var r = new WriteResult { Path = path, Generation = snap.Header.Generation };
                // Re-reads the disk every time instead of trusting _issued, so a generation
                // advanced by another process also makes this write stale.
                long atSlot = ReadGeneration(slot);
                if (snap.Header.Generation <= atSlot) {
                    // A background save is writing an OLDER tick; replacing the newer file would
                    // silently lose time. Keep what is on disk and say so.
                    r.Stale = true;
                    r.Error = "Stale save generation " + snap.Header.Generation + " (slot already at " + atSlot + "); newer save kept.";
                    return r;
                }
                // An existing header is read so a slot holding another campaign is not overwritten
                // by an autosave. Manual saves are allowed to take the slot over.
                var existing = ReadHeader(path);
                if (existing != null && existing.CampaignId != snap.Header.CampaignId && snap.Header.Kind != SaveKind.Manual) {
                    r.Error = "Slot belongs to a different campaign; automatic save refused.";
                    return r;
                }
                // The temp file sits beside the target so the final File.Move stays inside one
                // directory.
                string tmp = path + ".tmp";
                try {
                    string json = Compose(snap);
                    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) {
                        // UTF-8 without a byte-order mark; ReadHeaderFast tolerates a BOM anyway.
                        byte[] data = new UTF8Encoding(false).GetBytes(json);
                        fs.Write(data, 0, data.Length);
                        fs.Flush(true); // force to disk
                    }
                    // verify by re-read
                    var check = ReadFile(tmp, verifyOnly: true);
                    // verifyOnly stops after the header and checksum are checked, so the full
                    // state is not deserialized and validated again during a save.
                    if (!check.Success) throw new IOException("Verification failed: " + check.Error);
                    // Deletes any older backup first, because File.Move does not overwrite an
                    // existing target.
                    if (File.Exists(path)) {
                        string bak = BackupPathFor(slot);
                        if (File.Exists(bak)) File.Delete(bak);
                        File.Move(path, bak); // rotate
                    }
                    // The new file only takes the slot path after it has passed verification.
                    File.Move(tmp, path);
                    // The sidecar is written last, after the new file is in place.
                    File.WriteAllText(GenerationPathFor(slot), snap.Header.Generation.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    r.Success = true;
                    return r;
                } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
                    // Cleanup failures are swallowed so the original exception's message is the
                    // one reported.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { }
                    // If the original was moved away but the new file didn't land, restore the backup.
                    if (!File.Exists(path) && File.Exists(BackupPathFor(slot))) { try { File.Move(BackupPathFor(slot), path); } catch (IOException) { } }
                    // Returns a result instead of throwing, so callers must check Success or
                    // Error.
                    r.Error = "Save failed: " + ex.Message + " The previous save is intact; your newest progress is only in memory.";
                    return r;
                }
            }
        }

        /// <summary>Capture + write in one call.</summary>
        public WriteResult Save(CampaignState state, string slot, SaveKind kind, string description = "") {
            // Generation is issued inside For, immediately before Write compares it with the disk.
            return Write(Snapshot(state).For(slot, kind, description));
        }

        // ---------------- read ----------------

        public static SaveHeader ReadHeader(string path) {
            // Catches only JSON, IO and cast failures and returns null for them; other exception
            // types reach the caller.
            try {
                if (!File.Exists(path)) return null;
                // The fast path reads only the leading bytes; the full parse below loads the whole
                // file but still checks no checksum.
                var fast = ReadHeaderFast(path);
                if (fast != null) return fast;
                var root = JsonParser.Parse(File.ReadAllText(path, Encoding.UTF8)).AsObject;
                var h = new JsonSerializer { CollectUnknownMemberWarnings = false };
                return h.FromJson<SaveHeader>(root.GetObject("header"));
            } catch (Exception ex) when (ex is JsonException || ex is IOException || ex is InvalidCastException) { return null; }
        }

        /// <summary>Cached header read for list/browse UIs. Keyed on file length + timestamp so it
        /// reflects any rewrite; the giant body is never parsed here.</summary>
        private SaveHeader CachedHeader(string path) {
            // Falls back to an uncached ReadHeader if the file's metadata cannot be read.
            FileInfo fi;
            try {
                fi = new FileInfo(path);
                if (!fi.Exists) return null;
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
                return ReadHeader(path);
            }
            // Length and last-write time together form the cache key, so any rewrite through Write
            // (a new file moved in) misses the cache.
            long len = fi.Length; DateTime stamp = fi.LastWriteTimeUtc;
            lock (_headerCache) {
                // The lock is held only for the lookup and the store, not during parsing. Two
                // threads may parse the same file at once, and the last store wins.
                if (_headerCache.TryGetValue(path, out var hit) && hit.len == len && hit.stamp == stamp)
                    return hit.hdr;
            }
            var hdr = ReadHeader(path);
            // A null header is cached too, so an unreadable file is not parsed again until its
            // length or timestamp changes.
            lock (_headerCache) _headerCache[path] = (len, stamp, hdr);
            return hdr;
        }

        /// <summary>Stream-parse just the leading <c>"header"</c> object. Returns null on any layout
        /// it does not recognise (caller falls back to the full, checksum-verifying path). The header
        /// is serialized first today; if that ever changes this simply falls back.</summary>
        internal static SaveHeader ReadHeaderFast(string path) {
            // CAP counts characters in the buffer. If the header's closing brace is not found
            // within about one million characters, the method gives up and returns null.
            const int CAP = 1 << 20;          // headers are a few hundred bytes; never buffer megabytes
            const int CHUNK = 1 << 14;
            try {
                var buf = new StringBuilder();
                using (var sr = new StreamReader(path, Encoding.UTF8, true, 1 << 14)) {
                    var ch = new char[CHUNK];
                    // depth, inStr and esc carry over between chunks, so a header split across two
                    // reads is still tracked correctly; scan marks where the previous pass
                    // stopped.
                    int start = -1, depth = 0, scan = 0;
                    bool inStr = false, esc = false;
                    while (buf.Length < CAP) {
                        int n = sr.Read(ch, 0, ch.Length);
                        if (n <= 0) return null;
                        buf.Append(ch, 0, n);
                        // The key and its opening brace are searched for again after each chunk
                        // until both have arrived.
                        if (start < 0) {
                            int k = buf.ToString().IndexOf("\"header\"", StringComparison.Ordinal);
                            if (k < 0) continue;
                            int b0 = buf.ToString().IndexOf('{', k);
                            if (b0 < 0) continue;
                            // nothing structural before the header key (whitespace / BOM only)
                            for (int i = 0; i < k; i++) {
                                // Only '{', whitespace and a BOM may come before the key. Any
                                // other character means "header" is not the first member, and the
                                // caller's fallback is used.
                                char c0 = buf[i];
                                if (c0 != '{' && !char.IsWhiteSpace(c0) && c0 != '\uFEFF') return null;
                            }
                            // Scanning starts at the header's own opening brace, so depth reaches
                            // 1 there and returns to 0 at its matching close.
                            start = b0; scan = b0;
                        }
                        for (int i = scan; i < buf.Length; i++) {
                            char c = buf[i];
                            // Braces inside strings are ignored, and a backslash skips the next
                            // character. In {"header":{"Slot":"a{b"}} the '{' inside "a{b" leaves
                            // depth unchanged.
                            if (inStr) {
                                if (esc) { esc = false; continue; }
                                if (c == '\\') { esc = true; continue; }
                                if (c == '"') inStr = false;
                                continue;
                            }
                            if (c == '"') { inStr = true; continue; }
                            if (c == '{') { depth++; continue; }
                            // Only the header object's text is handed to the full JSON parser; the
                            // rest of the buffer is discarded.
                            if (c == '}' && --depth == 0) {
                                var node = JsonParser.Parse(buf.ToString(start, i - start + 1));
                                var s = new JsonSerializer { CollectUnknownMemberWarnings = false };
                                return s.FromJson<SaveHeader>(node.AsObject);
                            }
                        }
                        // The next chunk resumes scanning where this one ended instead of
                        // rescanning from the start.
                        scan = buf.Length;
                    }
                    return null;
                }
            } catch (Exception) { return null; }
        }

        /// <summary>
        /// Files are visited in ordinal name order, and the result is then sorted newest first by
        /// the saved-at string. Unreadable saves have an empty key and end up last.
        /// </summary>
        public List<SaveInfo> List() {
            var infos = new List<SaveInfo>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Matches only files ending in the save extension, so .bak, .gen, .tmp and .orig
            // sidecars are not listed.
            foreach (var f in System.IO.Directory.GetFiles(Directory, "*" + Extension).OrderBy(f => f, StringComparer.Ordinal)) {
                seen.Add(f);
                var info = new SaveInfo { Path = f, Slot = System.IO.Path.GetFileNameWithoutExtension(f) };
                info.Header = CachedHeader(f);
                info.Readable = info.Header != null;
                // Unreadable files are still listed, with a problem note, so the UI can offer
                // recovery.
                if (!info.Readable) info.Problem = "Unreadable save; a backup may be available.";
                infos.Add(info);
            }
            // Removes cache entries for files that no longer exist, so the cache does not keep
            // entries for deleted saves.
            lock (_headerCache) {
                foreach (var stale in _headerCache.Keys.Where(k => !seen.Contains(k)).ToList())
                    _headerCache.Remove(stale);
            }
            return infos.OrderByDescending(i => i.Header?.SavedAtUtc ?? "").ToList();
        }

        /// <summary>Load a slot. Falls back to the backup on corruption; migrates older schemas with a backup of the original; rejects future versions. <paramref name="content"/> is validated for referenced units.</summary>
        public LoadResult Load(string slot, ContentDatabase content = null) {
            // The backup is tried after any failure of the current file: a missing file, a bad
            // checksum, a newer schema or failed validation.
            string path = PathFor(slot);
            LoadResult r = ReadFile(path);
            // When the backup loads, the result replaces r and the original error survives only
            // inside the notice.
            if (!r.Success) {
                // try backup
                string bak = BackupPathFor(slot);
                if (File.Exists(bak)) {
                    LoadResult b = ReadFile(bak);
                    if (b.Success) {
                        // preserve the damaged current file for inspection
                        try { if (File.Exists(path)) File.Copy(path, path + ".damaged-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture), true); } catch (IOException) { }
                        // If the current file was simply missing, no damaged copy is made, but the
                        // load is still marked as recovered.
                        b.RecoveredFromBackup = true;
                        b.Notices.Add("The latest save was unreadable (" + r.Error + "); the previous generation was loaded.");
                        r = b;
                    }
                }
            }
            // CheckContent may turn a successful load into a failure, so Success must be read
            // after it.
            if (r.Success && content != null) CheckContent(r, content);
            if (r.Success && r.Migrated) {
                // back up the original file before rewriting it in the new schema
                try {
                    // r.Header still holds the schema version read from the file, because
                    // migration only rewrites the body. Only the first copy for each version is
                    // kept.
                    string orig = path + ".v" + r.Header.SchemaVersion + ".orig";
                    if (!File.Exists(orig) && File.Exists(path)) File.Copy(path, orig);
                    r.Notices.Add("This save was upgraded from schema " + r.Header.SchemaVersion + "; the original was preserved.");
                } catch (IOException) { }
            }
            return r;
        }

        /// <summary>
        /// Checks run in order and stop at the first failure: header, body presence, checksum,
        /// schema ceiling, migration, procedural world data, deserialization, then validators. The
        /// caught exception types become an Error instead of propagating.
        /// </summary>
        private LoadResult ReadFile(string path, bool verifyOnly = false) {
            var r = new LoadResult();
            try {
                if (!File.Exists(path)) { r.Error = "Save not found."; return r; }
                string text = File.ReadAllText(path, Encoding.UTF8);
                var root = JsonParser.Parse(text).AsObject;
                var h = new JsonSerializer { CollectUnknownMemberWarnings = false };
                // Unknown header members are not collected as warnings; only the body serializer
                // below reports them.
                r.Header = h.FromJson<SaveHeader>(root.GetObject("header"));
                var bodyNode = root.GetObject("body");
                if (bodyNode == null) { r.Error = "Save has no body."; return r; }
                // checksum
                string check = StableHash.Fnv1a64(bodyNode.ToJson()).ToString("x16");
                // The lowercase 16-digit hex format must match the one used in
                // SnapshotBuilder.For.
                if (check != r.Header.Checksum) { r.Error = "Checksum mismatch (file damaged or edited)."; return r; }
                if (verifyOnly) { r.Success = true; return r; }
                // Newer schemas are rejected before any migration or write, so the file stays
                // untouched.
                if (r.Header.SchemaVersion > 1) { r.Error = "This save uses schema " + r.Header.SchemaVersion + ", newer than this version of the mod supports (1). It was not modified."; return r; }
                // migrate body
                int v = r.Header.SchemaVersion;
                // Applies migrations in place one version at a time until the body reaches schema
                // 1; for example, a schema-0 body needs a migration with FromVersion 0. A missing
                // step fails the load. After the loop the body's SchemaVersion is forced to 1
                // before it is deserialized.
                while (v < 1) {
                    var mig = _migrations.FirstOrDefault(m => m.FromVersion == v);
                    if (mig == null) { r.Error = "No migration from schema " + v + "."; return r; }
                    mig.Migrate(bodyNode as JsonObject, r.Notices);
                    v = v + 1; r.Migrated = true;
                }
                ((JsonObject)bodyNode)["SchemaVersion"] = (JsonNode)1;
                var bodyObj = (JsonObject)bodyNode;
                // Only this world id requires saved generation data; a null or absent Version or
                // Seed fails the load.
                if (bodyObj.GetString("WorldId", null) == "world.continent") {
                    var generation = bodyObj.GetObject("WorldGeneration");
                    if (generation == null || !generation.Has("Version") || generation["Version"].IsNull
                        || !generation.Has("Seed") || generation["Seed"].IsNull) {
                        r.Error = "This procedural world is missing its saved generation version or seed. The save was not modified.";
                        return r;
                    }
                }
                // This serializer collects warnings for unknown members; they become notices at
                // the end.
                var sx = new JsonSerializer();
                r.State = sx.FromJson<CampaignState>(bodyNode);
                // Economy invariants are checked first and reported under their own message. Only
                // the first five errors are shown.
                List<string> invariantErrors = InvariantChecker.CheckEconomyState(r.State);
                if (invariantErrors.Count > 0) {
                    r.Error = "This save has invalid economy data: " + string.Join("; ", invariantErrors.Take(5).ToArray()) + ". The save was not modified.";
                    return r;
                }
                // Every remaining validator runs and their errors are pooled, so one message can
                // list problems from several systems, again truncated to five.
                List<string> settlementErrors = InvariantChecker.CheckSettlementState(r.State);
                settlementErrors.AddRange(CharacterCreationValidation.Check(r.State));
                string worldError = ProceduralWorld.StateError(r.State);
                if (worldError.Length > 0) settlementErrors.Add(worldError);
                settlementErrors.AddRange(HeroDevelopmentValidation.Check(r.State));
                settlementErrors.AddRange(EquipmentValidation.Check(r.State));
                settlementErrors.AddRange(SmithingValidation.Check(r.State));
                settlementErrors.AddRange(HorseValidation.Check(r.State));
                settlementErrors.AddRange(RealmValidation.Check(r.State));
                settlementErrors.AddRange(DiplomacyValidation.Check(r.State));
                settlementErrors.AddRange(SiegeValidation.Check(r.State));
                settlementErrors.AddRange(PoliticsValidation.Check(r.State));
                settlementErrors.AddRange(ClanAllegianceValidation.Check(r.State));
                settlementErrors.AddRange(RaidValidation.Check(r.State));
                settlementErrors.AddRange(MilitaryPartyValidation.Check(r.State));
                settlementErrors.AddRange(ClanArmyValidation.Check(r.State));
                settlementErrors.AddRange(NamedCustodyValidation.Check(r.State));
                settlementErrors.AddRange(RescueValidation.Check(r.State));
                settlementErrors.AddRange(TournamentValidation.Check(r.State));
                settlementErrors.AddRange(ScoutingValidation.Check(r.State));
                if (settlementErrors.Count > 0) {
                    r.Error = "This save has invalid settlement data: " + string.Join("; ", settlementErrors.Take(5).ToArray()) + ". The save was not modified.";
                    return r;
                }
                // At most ten ignored-member warnings become notices; the rest are dropped
                // silently.
                foreach (string ignored in sx.Warnings.Take(10)) r.Notices.Add("Ignored saved data: " + ignored);
                r.Success = true;
            } catch (Exception ex) when (ex is JsonException || ex is IOException || ex is InvalidCastException || ex is FormatException || ex is OverflowException || ex is ArgumentException || ex is InvalidOperationException) {
                r.Error = ex.Message;
            }
            return r;
        }

        // ---------------- building snapshot ----------------

        public sealed class SnapshotBuilder {
            private readonly SaveSystem _sys;
            private readonly CampaignState _state;
            /// <summary>
            /// Internal constructor, so builders are only created through SaveSystem.Snapshot.
            /// </summary>
            internal SnapshotBuilder(SaveSystem sys, CampaignState state) { _sys = sys; _state = state; }
            /// <summary>Checksums the canonical body JSON as serialized.</summary>
            public SaveSnapshot For(string slot, SaveKind kind, string description = "") {
                // The state is serialized once, and that exact string is both hashed and stored as
                // the body.
                var ser = new JsonSerializer();
                string body = ser.ToNode(_state, typeof(CampaignState)).ToJson();
                // SchemaVersion is copied from the state rather than fixed. PlayerName is empty
                // without a player hero, and Ironman is false when Settings is null.
                var hdr = new SaveHeader {
                    SchemaVersion = _state.SchemaVersion,
                    CampaignId = _state.CampaignId,
                    Slot = SaveSystem.SanitizeSlot(slot),
                    Revision = _state.Revision,
                    Kind = kind,
                    SavedAtUtc = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                    Description = description ?? "",
                    CampaignMinute = _state.Clock.Minute,
                    PlayerName = _state.PlayerHero?.Name ?? "",
                    Ironman = _state.Settings != null && _state.Settings.Ironman,
                    Content = _state.Content,
                    Checksum = StableHash.Fnv1a64(body).ToString("x16"),
                    Generation = _sys.NextGeneration(slot)
                };
                // The slot in the header is already sanitized, and Write uses it to build every
                // path.
                return new SaveSnapshot { Header = hdr, Body = body };
            }
        }

        /// <summary>
        /// Collects every content id the loaded state refers to that the installed content cannot
        /// resolve, then passes, repairs or fails the load.
        /// </summary>
        public static void CheckContent(LoadResult r, ContentDatabase content) {
            // A SortedSet removes duplicates and keeps the error list alphabetical. A unit used by
            // three parties is reported once.
            var s = r.State; var missing = new SortedSet<string>(StringComparer.Ordinal);
            // Register is called with the saved custom content before any lookup below runs.
            CustomFactions.Register(content, s.CustomContent, true);
            if (s.Player?.LastReport?.RescuedTroops != null) addMissing(s.Player.LastReport.RescuedTroops);
            if (s.Encounters != null) foreach (var en in s.Encounters)
                if (en?.Manifest?.Combatants != null) foreach (var c in en.Manifest.Combatants)
                    if (c?.Loadout != null) {
                        addMissingUnit(c.UnitId);
                        foreach (string id in c.Loadout.SlotItems()) addMissingEquipment(id);
                    }
            // Each party's troops, prisoners, cargo goods and equipment keys are checked.
            foreach (var p in s.Parties) { addMissing(p.Troops); addMissing(p.Prisoners); if (p.Cargo != null) foreach (var k in p.Cargo.Keys) addMissingGood(k); if (p.Equipment != null) foreach (var k in p.Equipment.Keys) addMissingEquipment(k); }
            foreach (var st in s.Settlements) {
                addMissing(st.Garrison); addMissing(st.Prisoners);
                foreach (var rc in st.Recruits ?? new List<RecruitSlot>()) if (rc != null) addMissingUnit(rc.UnitId);
                if (st.Market?.Stock != null) foreach (var k in st.Market.Stock.Keys) addMissingGood(k);
                if (st.Market?.EquipmentStock != null) foreach (var k in st.Market.EquipmentStock.Keys) addMissingEquipment(k);
                var projectId = st.Management?.ProjectId;
                if (!string.IsNullOrEmpty(st.Product)) addMissingGood(st.Product);
                // A project id that is not a known settlement project is reported as missing.
                if (!string.IsNullOrEmpty(projectId) && !Campaign.Campaign.IsSettlementProject(projectId)) missing.Add("settlement project " + projectId);
            }
            if (s.Workshops != null) foreach (var w in s.Workshops.Where(x => x != null))
                if (WorkshopTypes.Get(w.TypeId) == null) missing.Add("workshop type " + (w.TypeId ?? "<missing>"));
            if (s.Contracts != null) foreach (var c in s.Contracts.Where(x => x != null && (x.Kind == ContractKind.Delivery || x.Kind == ContractKind.SettlementSupply))) addMissingGood(c.GoodId);
            if (s.Caravans != null) foreach (var cv in s.Caravans.Where(x => x?.CargoCosts != null)) foreach (var k in cv.CargoCosts.Keys) addMissingGood(k);
            foreach (var h in s.Heroes) {
                addMissingUnit(h.UnitId);
                if (h.Loadout != null) foreach (string id in h.Loadout.SlotItems()) addMissingEquipment(id);
                if (h.Creation != null) {
                    addMissingUnit(h.Creation.ArchetypeId);
                    if (!string.IsNullOrEmpty(h.Creation.CultureId) && !content.Cultures.Contains(h.Creation.CultureId))
                        missing.Add("culture " + h.Creation.CultureId);
                }
            }
            foreach (var c in s.Clans) if (!string.IsNullOrEmpty(c.CultureId) && !content.Cultures.Contains(c.CultureId)) missing.Add("culture " + c.CultureId);
            foreach (var k in s.Kingdoms) if (!string.IsNullOrEmpty(k.CultureId) && !content.Cultures.Contains(k.CultureId)) missing.Add("culture " + k.CultureId);
            foreach (var h in s.Notables ?? new List<NotableState>()) if (h != null && !string.IsNullOrEmpty(h.CultureId) && !content.Cultures.Contains(h.CultureId)) missing.Add("culture " + h.CultureId);
            // A world id absent from the installed worlds makes the load fail unless the repair
            // branch clears the list.
            if (!content.Worlds.ContainsKey(s.WorldId)) missing.Add("world " + s.WorldId);
            // Packs recorded in the save whose ids do not appear in the loaded manifest. Entries
            // that are null or have no id are ignored.
            var missingPacks = (s.Content?.Packs ?? new List<ContentPackInfo>())
                .Where(p => p != null && !string.IsNullOrEmpty(p.Id)
                    && content.Manifest.Packs.All(q => q.Id != p.Id)).ToList();
            // Repair is attempted only when something is missing, some recorded pack is absent,
            // and Repairable accepts the missing list. On success the save adopts the loaded pack
            // list and the missing list is cleared.
            if (missing.Count > 0 && missingPacks.Count > 0 && SaveContentRepair.Repairable(missing)) {
                string repair = SaveContentRepair.Repair(s, content);
                r.Notices.Add("This campaign was made with mods that aren't loaded: "
                    + string.Join(", ", missingPacks.Select(p => (string.IsNullOrEmpty(p.Name) ? p.Id : p.Name)
                        + " v" + p.Version).ToArray()) + "."
                    + (repair.Length > 0 ? " " + char.ToUpperInvariant(repair[0]) + repair.Substring(1) + "." : ""));
                // After repair, the state records the currently loaded packs.
                s.Content.Packs = new List<ContentPackInfo>(content.Manifest.Packs);
                missing.Clear();
            } else if (missingPacks.Count > 0) {
                // Unloaded packs alone only add a notice. The pack list is updated only if nothing
                // referenced is actually missing.
                r.Notices.Add("This campaign was made with mods that aren't loaded: "
                    + string.Join(", ", missingPacks.Select(p => (string.IsNullOrEmpty(p.Name) ? p.Id : p.Name)
                        + " v" + p.Version).ToArray()) + ".");
                if (missing.Count == 0) s.Content.Packs = new List<ContentPackInfo>(content.Manifest.Packs);
            }
            // Set in every case, and empty after a successful repair.
            r.MissingContent = missing.ToList();
            // The first eight missing items are listed, with an ellipsis when there are more.
            if (missing.Count > 0) {
                r.Success = false;
                r.Error = "This campaign needs content that is not installed: " + string.Join(", ", missing.Take(8)) + (missing.Count > 8 ? "…" : "") + ". The save was not modified.";
            } else if (EquipmentValidation.Check(s, content).Count > 0) {
                // Equipment compatibility is checked only when nothing is missing. The same check
                // runs a second time to build the message.
                r.Success = false;
                r.Error = "This campaign has incompatible equipment: "
                    + string.Join("; ", EquipmentValidation.Check(s, content).Take(5).ToArray()) + ". The save was not modified.";
            } else if (s.Content?.Hash != content.Manifest.Hash) r.Notices.Add("Campaign content or balance has changed since this save was created; existing troops keep their identities.");
            // A good id is missing unless some trade good has exactly that id; a null id is
            // labeled "<missing>".
            void addMissingGood(string id) {
                if (!TradeGoods.All.Any(x => x.Id == id)) missing.Add("trade good " + (id ?? "<missing>"));
            }
            // Reports every stack's unit in the roster.
            void addMissing(TroopRoster ro) { foreach (var st in ro.Stacks) addMissingUnit(st.UnitId); }
            // Empty unit ids are skipped, not reported.
            void addMissingUnit(string id) {
                if (!string.IsNullOrEmpty(id) && !content.Units.Contains(id))
                    missing.Add("unit " + id);
            }
            // Ids are resolved through the state's owned items, so a saved crafted item counts as
            // present. A kit item also needs its source unit to be installed.
            void addMissingEquipment(string id) {
                if (string.IsNullOrEmpty(id)) return;
                OwnedItemInfo item = OwnedItems.Resolve(s, id);
                if (item == null) missing.Add("equipment " + id);
                else if (item.Kit != null) addMissingUnit(item.Kit.SourceUnitId);
            }
        }

        /// <summary>Find the oldest autosave slot name for ring rotation: <prefix>-auto-N.</summary>
        public string NextAutosaveSlot(int count, string prefix = "") {
            // Example: prefix "My Camp" with count 3 checks "My_Camp-auto-1" through
            // "My_Camp-auto-3"; with no prefix the names are "autosave-1" and so on. A count of 0
            // or less is treated as 1.
            count = Math.Max(1, count);
            string root = string.IsNullOrEmpty(prefix) ? "autosave-" : SanitizeSlot(prefix) + "-auto-";
            string oldest = null; string oldestTime = null;
            for (int i = 1; i <= count; i++) {
                string slot = root + i;
                var h = ReadHeader(PathFor(slot));
                // A slot with no readable header, whether missing or damaged, is returned at once
                // and so will be overwritten first.
                if (h == null) return slot;                    // free slot
                // The round-trip "o" timestamps are fixed-width UTC, so ordinal order matches time
                // order. On a tie the strict comparison keeps the lower-numbered slot.
                if (oldestTime == null || string.CompareOrdinal(h.SavedAtUtc, oldestTime) < 0) { oldest = slot; oldestTime = h.SavedAtUtc; }
            }
            return oldest ?? root + "1";
        }
    }
}
