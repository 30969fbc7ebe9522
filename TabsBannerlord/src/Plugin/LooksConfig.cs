using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TabsBannerlord.Core.Serialization;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    // Where a unit's appearance is taken from.

    // A piece of a unit's face/hair/beard/robe, and how to lay it over its worn form.
    internal sealed class LookPiece
    {
        public string Name = "";
        public Vector3 Scale = Vector3.one;
        public Vector3 Offset = Vector3.zero;
    }

    // Changes to one unit starting from the look its culture gets.
    internal sealed class LookRule
    {
        public List<string> Remove = new List<string>();
        public List<LookPiece> Add = new List<LookPiece>();
        public string Voice = "";
    }

    // The look or voice a culture's units get when a unit does not have one of its own.
    internal sealed class CultureLook
    {
        public List<LookPiece> WomanHair = new List<LookPiece>();
        public LookPiece WomanHairCovered = null;
        public List<string> WomanVoice = new List<string>();
        public LookPiece ManHair = null;
        public LookPiece ManBeard = null;
        public string ManVoice = "";
    }

    internal sealed class LooksConfig
    {
        // looks/looks.json in the plugin's folder, read again when it changes.
        public static string FilePath
        {
            get
            {
                // With no plugin instance, the path is relative to the working directory.
                return Path.Combine(System.IO.Path.Combine(BannerlordPlugin.Instance?.PluginDir ?? "", "looks"), "looks.json");
            }
        }

        private static LooksConfig _current;
        private static DateTime _stamp = DateTime.MinValue;
        private static float _nextCheck;

        public static LooksConfig Current
        {
            get
            {
                // The file's time is checked at most once a second.
                if (_current == null || Time.unscaledTime >= _nextCheck)
                {
                    // Unscaled time keeps the check running while the game is paused or sped up.
                    _nextCheck = Time.unscaledTime + 1f;
                    // A missing file stamps as MinValue, so a file that appears or disappears
                    // counts as a change and triggers a reload.
                    DateTime stamp = File.Exists(FilePath) ? File.GetLastWriteTimeUtc(FilePath) : DateTime.MinValue;
                    if (_current == null || stamp != _stamp)
                    {
                        // The stamp is saved before loading, so a file that fails to parse is not
                        // retried until it changes again.
                        _stamp = stamp;
                        _current = Load(FilePath);
                    }
                }

                return _current;
            }
        }

        // Drops the loaded file, so the next look asked for is read afresh.
        public static void Reload()
        {
            _current = null;
            // Both reset, so the next Current reads the file whatever the time.
            _nextCheck = 0f;
        }

        // The units that are women.
        public HashSet<string> Women = new HashSet<string>(StringComparer.Ordinal);

        // Beard, women's hair and closed headwear piece names, lower-cased.
        public List<string> Beards = new List<string>();
        public List<string> WomensHair = new List<string>();
        public List<string> Closed = new List<string>();

        // Looks by culture id; "default" stands in for a culture without its own.
        public Dictionary<string, CultureLook> Cultures
            = new Dictionary<string, CultureLook>(StringComparer.Ordinal);
        public Dictionary<string, LookRule> WomanRules
            = new Dictionary<string, LookRule>(StringComparer.Ordinal);
        public Dictionary<string, LookRule> ManRules
            = new Dictionary<string, LookRule>(StringComparer.Ordinal);

        public CultureLook Culture(string id)
        {
            CultureLook look;
            // A null id is looked up as an empty key; with neither the culture nor "default"
            // present, an empty look is returned rather than null.
            return Cultures.TryGetValue(id ?? "", out look) ? look
                : Cultures.TryGetValue("default", out look) ? look : new CultureLook();
        }

        // Why looks.json could not be read; empty when it was.
        public string Error = "";

        private static LooksConfig Load(string path)
        {
            LooksConfig l = new LooksConfig();
            try
            {
                // Missing and broken files both give an empty config with Error set, never null,
                // so looks fall back to their defaults.
                if (!File.Exists(path)) { l.Error = "looks.json is missing."; return l; }
                JsonObject root = JsonParser.Parse(File.ReadAllText(path)).AsObject;
                foreach (string w in Strings(root.GetArray("women"))) l.Women.Add(w);
                // Lower-cased here so callers can compare against lower-cased piece names.
                l.Beards = Strings(root.GetArray("beards")).Select(x => x.ToLowerInvariant()).ToList();
                l.WomensHair = Strings(root.GetArray("womensHair")).Select(x => x.ToLowerInvariant()).ToList();
                l.Closed = Strings(root.GetArray("closedHeadwear")).Select(x => x.ToLowerInvariant()).ToList();

                JsonObject cultures = root.GetObject("cultures");
                if (cultures != null) foreach (string id in cultures.Keys)
                {
                    JsonObject c = cultures.GetObject(id);
                    // Entries that are not objects are skipped, not treated as errors.
                    if (c == null) continue;
                    l.Cultures[id] = new CultureLook
                    {
                        WomanHair = Pieces(c.GetArray("womanHair")),
                        WomanHairCovered = c["womanHairCovered"] != null && !c["womanHairCovered"].IsNull ? Piece(c["womanHairCovered"]) : null,
                        WomanVoice = Strings(c.GetArray("womanVoice")),
                        ManHair = c["manHair"] != null && !c["manHair"].IsNull ? Piece(c["manHair"]) : null,
                        ManBeard = c["manBeard"] != null && !c["manBeard"].IsNull ? Piece(c["manBeard"]) : null,
                        ManVoice = c.GetString("manVoice", "")
                    };
                }

                JsonObject units = root.GetObject("units");
                if (units != null) foreach (string id in units.Keys)
                {
                    JsonObject u = units.GetObject(id);
                    if (u == null) continue;
                    // A unit can have a woman rule, a man rule, both or neither.
                    if (u.GetObject("woman") != null) l.WomanRules[id] = Rule(u.GetObject("woman"));
                    if (u.GetObject("man") != null)   l.ManRules[id] = Rule(u.GetObject("man"));
                }
            }
            catch (Exception e)
            {
                // Any exception keeps what was read before it, so a partly loaded config is
                // returned along with the error.
                l.Error = "looks.json could not be read: " + e.Message;
                BannerlordPlugin.Instance?.Log.LogWarning("[looks] " + l.Error);
            }
            return l;
        }

        private static LookRule Rule(JsonObject o) => new LookRule
        {
            Remove = Strings(o.GetArray("remove")),
            Add = Pieces(o.GetArray("add")),
            Voice = o.GetString("voice", "")
        };

        private static List<string> Strings(JsonArray a)
            => a == null ? new List<string>() : a.Items.Where(n => n != null && !n.IsNull).Select(n => n.AsString).ToList();

        private static List<LookPiece> Pieces(JsonArray a)
            => a == null ? new List<LookPiece>() : a.Items.Where(n => n != null && !n.IsNull).Select(Piece).ToList();

        // A piece is either a bare name (keeps its shape) or { "piece": name, "scale": [x,y,z], "offset": [x,y,z] }.
        private static LookPiece Piece(JsonNode n)
        {
            if (n is JsonString) return new LookPiece { Name = n.AsString };
            JsonObject p = n.AsObject;
            return new LookPiece { Name = p.GetString("piece", ""),
                Scale = Vec(p.GetArray("scale"), Vector3.one), Offset = Vec(p.GetArray("offset"), Vector3.zero) };
        }

        private static Vector3 Vec(JsonArray a, Vector3 fallback)
        {
            if (a == null) return fallback;
            // One number scales all three axes evenly, for example [1.2] gives (1.2, 1.2, 1.2).
            // Any length other than 1 or 3 uses the fallback.
            if (a.Count == 1) { float u = (float)a[0].AsDouble; return new Vector3(u, u, u); }
            return a.Count == 3 ? new Vector3((float)a[0].AsDouble, (float)a[1].AsDouble, (float)a[2].AsDouble) : fallback;
        }
    }
}
