/*
 * Reads and writes JSON through a small tree of node types. Objects keep their keys in order, and
 * numbers are either exact longs or doubles. Each node writes itself into one shared
 * StringBuilder, and containers pass depth + 1 down so children indent one level further.
 * JsonParser keeps a single cursor into the text; each recursive-descent method starts on its
 * opening character and leaves the cursor just past what it read. The typed readers on JsonNode
 * throw JsonException when a node is the wrong kind, and JsonObject's getters turn a missing or
 * null member into a fallback value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TabsBannerlord.Core.Serialization
{
    /// <summary>Malformed JSON, or a node read as the wrong kind.</summary>
    public sealed class JsonException : Exception
    {
        public JsonException(string message) : base(message) { }
    }

    /// <summary>
    /// A JSON value. The writer is canonical: JsonParser.Parse(node.ToJson()).ToJson() gives the
    /// same text again (keys in insertion order, integers exact, doubles round-trip, fixed
    /// escaping and indentation), because saves checksum the written body and check it again
    /// after re-parsing.
    /// </summary>
    public abstract class JsonNode
    {
        /// <summary>
        /// Only JsonNull overrides this to true, which lets the typed getters treat an explicit
        /// null like a missing key.
        /// </summary>
        public virtual bool IsNull => false;

        public JsonObject AsObject => this as JsonObject ?? throw Wrong("an object");
        public JsonArray AsArray => this as JsonArray ?? throw Wrong("an array");
        /// <summary>
        /// Each scalar reader is overridden only by its matching node class. Reading AsLong from a
        /// JsonString, for example, throws "Expected a number but found a string".
        /// </summary>
        public virtual string AsString => throw Wrong("a string");
        public virtual long AsLong => throw Wrong("a number");
        public virtual double AsDouble => throw Wrong("a number");
        public virtual bool AsBool => throw Wrong("a boolean");
        public int AsInt
        {
            get
            {
                // Because this goes through AsLong, a whole double such as 12.0 is accepted. A
                // value like 3000000000 passes AsLong but fails the int range check below.
                long v = AsLong;
                if (v < int.MinValue || v > int.MaxValue) throw new JsonException("Number " + v + " is out of range for int");
                return (int)v;
            }
        }

        /// <summary>
        /// Kind already carries its article, so the message reads like "Expected an object but
        /// found an array".
        /// </summary>
        private JsonException Wrong(string wanted) => new JsonException("Expected " + wanted + " but found " + Kind);
        internal abstract string Kind { get; }

        /// <summary>Indented output uses two spaces and "\n"; compact output has no whitespace.</summary>
        public string ToJson(bool indented = true)
        {
            var sb = new StringBuilder();
            // The root is written at depth 0, and each container writes its children at depth + 1.
            Write(sb, indented, 0);
            return sb.ToString();
        }

        internal abstract void Write(StringBuilder sb, bool indented, int depth);

        public override string ToString() => ToJson(false);

        /// <summary>
        /// A null string becomes the shared JsonNull rather than an empty JsonString. These
        /// operators let literals be assigned straight into an object or array.
        /// </summary>
        public static implicit operator JsonNode(string value) => value == null ? (JsonNode)JsonNull.Instance : new JsonString(value);
        public static implicit operator JsonNode(int value) => new JsonNumber(value);
        public static implicit operator JsonNode(long value) => new JsonNumber(value);
        public static implicit operator JsonNode(double value) => new JsonNumber(value);
        public static implicit operator JsonNode(bool value) => value ? JsonBool.True : JsonBool.False;

        /// <summary>
        /// The indent is two spaces per level, so a member at depth 2 starts a new line with four
        /// spaces.
        /// </summary>
        internal static void NewLine(StringBuilder sb, int depth)
        {
            sb.Append('\n');
            sb.Append(' ', depth * 2);
        }
    }

    /// <summary>An object whose keys keep their insertion order.</summary>
    public sealed class JsonObject : JsonNode
    {
        /// <summary>
        /// _keys holds the order and _values the lookup, so every change must update both. With the
        /// ordinal comparer, keys that differ only in case are distinct.
        /// </summary>
        private readonly List<string> _keys = new List<string>();
        private readonly Dictionary<string, JsonNode> _values = new Dictionary<string, JsonNode>(StringComparer.Ordinal);

        internal override string Kind => "an object";

        public IReadOnlyList<string> Keys => _keys;
        public int Count => _keys.Count;

        /// <summary>A missing key reads as null; setting an existing key keeps its position.</summary>
        public JsonNode this[string key]
        {
            // A missing key gives C# null, but a key set to null gives JsonNull.Instance, because
            // the setter stores JsonNull instead of null.
            get { JsonNode v; return _values.TryGetValue(key, out v) ? v : null; }
            set
            {
                // A new key is appended to the order. Assigning to an existing key replaces its
                // value in place, which is what keeps the output order stable.
                if (!_values.ContainsKey(key)) _keys.Add(key);
                _values[key] = value ?? JsonNull.Instance;
            }
        }

        public bool Has(string key) => _values.ContainsKey(key);
        public bool TryGet(string key, out JsonNode value) => _values.TryGetValue(key, out value);

        public bool Remove(string key)
        {
            if (!_values.Remove(key)) return false;
            // List.Remove scans the key list, so removal costs time linear in the member count.
            _keys.Remove(key);
            return true;
        }

        // The typed getters return the fallback for a missing or null key and throw on a wrong kind.
        public string GetString(string key, string fallback = null) { var v = this[key]; return v == null || v.IsNull ? fallback : v.AsString; }
        /// <summary>
        /// GetInt reads through AsInt, so a number outside int range throws instead of returning
        /// the fallback.
        /// </summary>
        public int GetInt(string key, int fallback = 0) { var v = this[key]; return v == null || v.IsNull ? fallback : v.AsInt; }
        public double GetDouble(string key, double fallback = 0) { var v = this[key]; return v == null || v.IsNull ? fallback : v.AsDouble; }
        public bool GetBool(string key, bool fallback = false) { var v = this[key]; return v == null || v.IsNull ? fallback : v.AsBool; }
        public JsonObject GetObject(string key) { var v = this[key]; return v == null || v.IsNull ? null : v.AsObject; }
        public JsonArray GetArray(string key) { var v = this[key]; return v == null || v.IsNull ? null : v.AsArray; }

        internal override void Write(StringBuilder sb, bool indented, int depth)
        {
            // An empty object is always written as "{}" on one line, even when indented.
            if (_keys.Count == 0) { sb.Append("{}"); return; }
            sb.Append('{');
            for (int i = 0; i < _keys.Count; i++)
            {
                // The comma goes before every member except the first, so the output never has a
                // trailing comma.
                if (i > 0) sb.Append(',');
                if (indented) NewLine(sb, depth + 1);
                JsonString.WriteString(sb, _keys[i]);
                // Indented output looks like "key": value, and compact output drops the space, as
                // in {"a":1}.
                sb.Append(indented ? ": " : ":");
                _values[_keys[i]].Write(sb, indented, depth + 1);
            }
            if (indented) NewLine(sb, depth);
            sb.Append('}');
        }
    }

    public sealed class JsonArray : JsonNode
    {
        /// <summary>
        /// Add swaps a null for JsonNull, but appending to Items directly skips that step, and
        /// Write would then meet a null item.
        /// </summary>
        public readonly List<JsonNode> Items = new List<JsonNode>();

        internal override string Kind => "an array";

        public int Count => Items.Count;
        public JsonNode this[int index] => Items[index];
        public void Add(JsonNode value) => Items.Add(value ?? JsonNull.Instance);

        internal override void Write(StringBuilder sb, bool indented, int depth)
        {
            // An empty array is always written as "[]".
            if (Items.Count == 0) { sb.Append("[]"); return; }
            sb.Append('[');
            for (int i = 0; i < Items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                if (indented) NewLine(sb, depth + 1);
                Items[i].Write(sb, indented, depth + 1);
            }
            if (indented) NewLine(sb, depth);
            sb.Append(']');
        }
    }

    public sealed class JsonString : JsonNode
    {
        public readonly string Value;
        /// <summary>
        /// A null value is stored as an empty string. The implicit string operator maps null to
        /// JsonNull instead.
        /// </summary>
        public JsonString(string value) { Value = value ?? ""; }

        internal override string Kind => "a string";
        public override string AsString => Value;

        internal override void Write(StringBuilder sb, bool indented, int depth) => WriteString(sb, Value);

        // Quotes, backslashes, control characters and surrogates are escaped; everything else is
        // written as is.
        internal static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20 || char.IsSurrogate(c)) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }

    /// <summary>An integer (kept exactly as a long) or a double.</summary>
    public sealed class JsonNumber : JsonNode
    {
        /// <summary>
        /// _integer decides which field is authoritative. The long constructor also fills _double,
        /// so AsDouble works for both kinds.
        /// </summary>
        private readonly bool _integer;
        private readonly long _long;
        private readonly double _double;

        public JsonNumber(int value) : this((long)value) { }
        public JsonNumber(long value) { _integer = true; _long = value; _double = value; }
        /// <summary>
        /// A double is never flagged as an integer, even when whole. Still, 2.0 is written as "2",
        /// re-parses as the integer 2, and writes the same text again.
        /// </summary>
        public JsonNumber(double value) { _double = value; }
        // A float goes through its own shortest text, so 0.1f is written as 0.1.
        public JsonNumber(float value) : this(double.Parse(value.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)) { }

        internal override string Kind => "a number";
        public bool IsInteger => _integer;
        public override double AsDouble => _double;

        public override long AsLong
        {
            get
            {
                if (_integer) return _long;
                // A whole double converts only while it lies below the strict upper bound, so the
                // cast stays inside long's range. 1.5 and NaN fail the Floor test, and Infinity
                // fails the bound, so all three throw.
                if (Math.Floor(_double) == _double && _double >= long.MinValue && _double < 9.2233720368547758E+18) return (long)_double;
                throw new JsonException("Expected an integer but found " + ToJson(false));
            }
        }

        internal override void Write(StringBuilder sb, bool indented, int depth)
        {
            // Round-trip formatting writes the shortest text that parses back to the same double.
            // NaN and the infinities come out as the words the parser accepts.
            if (_integer) sb.Append(_long.ToString(CultureInfo.InvariantCulture));
            else sb.Append(_double.ToString("R", CultureInfo.InvariantCulture));
        }
    }

    public sealed class JsonBool : JsonNode
    {
        /// <summary>
        /// The two instances are shared singletons behind a private constructor, and the implicit
        /// bool operator hands them out.
        /// </summary>
        public static readonly JsonBool True = new JsonBool(true);
        public static readonly JsonBool False = new JsonBool(false);
        public readonly bool Value;
        private JsonBool(bool value) { Value = value; }

        internal override string Kind => "a boolean";
        public override bool AsBool => Value;
        internal override void Write(StringBuilder sb, bool indented, int depth) => sb.Append(Value ? "true" : "false");
    }

    public sealed class JsonNull : JsonNode
    {
        public static readonly JsonNull Instance = new JsonNull();
        private JsonNull() { }

        internal override string Kind => "null";
        public override bool IsNull => true;
        internal override void Write(StringBuilder sb, bool indented, int depth) => sb.Append("null");
    }

    /// <summary>Strict JSON reader. It also reads NaN, Infinity and -Infinity, which the writer emits for such doubles.</summary>
    public sealed class JsonParser
    {
        /// <summary>
        /// _i is the one cursor that every reading method advances. _s is never changed.
        /// </summary>
        private readonly string _s;
        private int _i;

        private JsonParser(string s) { _s = s; }

        /// <summary>
        /// After the single top-level value only whitespace may follow, so "1 2" fails with the
        /// after-text error at the "2".
        /// </summary>
        public static JsonNode Parse(string text)
        {
            if (text == null) throw new JsonException("No JSON text");
            var p = new JsonParser(text);
            p.SkipSpace();
            JsonNode node = p.Value();
            p.SkipSpace();
            if (p._i < text.Length) throw p.Error("Unexpected text after the JSON value");
            return node;
        }

        /// <summary>
        /// Line and column are worked out only when an error is raised, by scanning from the start
        /// up to the cursor; both count from 1.
        /// </summary>
        private JsonException Error(string message)
        {
            int line = 1, col = 1;
            for (int k = 0; k < _i && k < _s.Length; k++) { if (_s[k] == '\n') { line++; col = 1; } else col++; }
            return new JsonException(message + " at line " + line + ", column " + col);
        }

        /// <summary>
        /// Only these four JSON whitespace characters are skipped.
        /// </summary>
        private void SkipSpace()
        {
            while (_i < _s.Length && (_s[_i] == ' ' || _s[_i] == '\t' || _s[_i] == '\n' || _s[_i] == '\r')) _i++;
        }

        private bool Literal(string word)
        {
            // The cursor moves only on a full match. Near the end of the text, a shorter remainder
            // such as "tru" compares unequal and does not match.
            if (string.CompareOrdinal(_s, _i, word, 0, word.Length) != 0) return false;
            _i += word.Length;
            return true;
        }

        private JsonNode Value()
        {
            // Every caller has already skipped whitespace, so _i points at the first character of
            // the value.
            if (_i >= _s.Length) throw Error("Unexpected end of JSON");
            char c = _s[_i];
            switch (c)
            {
                case '{': return Object();
                case '[': return Array();
                case '"': return new JsonString(String());
            }
            // The words are tested before the number branch, because "-Infinity" starts with '-'
            // and would otherwise reach Number and fail as a bad number.
            if (Literal("true")) return JsonBool.True;
            if (Literal("false")) return JsonBool.False;
            if (Literal("null")) return JsonNull.Instance;
            if (Literal("NaN")) return new JsonNumber(double.NaN);
            if (Literal("Infinity")) return new JsonNumber(double.PositiveInfinity);
            if (Literal("-Infinity")) return new JsonNumber(double.NegativeInfinity);
            if (c == '-' || (c >= '0' && c <= '9')) return Number();
            throw Error("Unexpected character '" + c + "'");
        }

        private JsonObject Object()
        {
            var obj = new JsonObject();
            // The cursor starts on '{' and steps past it.
            _i++;
            SkipSpace();
            if (_i < _s.Length && _s[_i] == '}') { _i++; return obj; }
            while (true)
            {
                SkipSpace();
                if (_i >= _s.Length || _s[_i] != '"') throw Error("Expected a key");
                string key = String();
                SkipSpace();
                if (_i >= _s.Length || _s[_i] != ':') throw Error("Expected ':'");
                _i++;
                SkipSpace();
                // With a duplicate key, the later value wins but the key keeps its first position,
                // through the indexer's setter.
                obj[key] = Value();
                SkipSpace();
                if (_i >= _s.Length) throw Error("Unterminated object");
                // After a comma the loop demands another key, so a trailing comma as in {"a":1,}
                // fails with "Expected a key".
                if (_s[_i] == ',') { _i++; continue; }
                if (_s[_i] == '}') { _i++; return obj; }
                throw Error("Expected ',' or '}'");
            }
        }

        private JsonArray Array()
        {
            var arr = new JsonArray();
            _i++;
            SkipSpace();
            if (_i < _s.Length && _s[_i] == ']') { _i++; return arr; }
            while (true)
            {
                SkipSpace();
                // A trailing comma before ']' reaches Value on the ']' and fails with "Unexpected
                // character".
                arr.Add(Value());
                SkipSpace();
                if (_i >= _s.Length) throw Error("Unterminated array");
                if (_s[_i] == ',') { _i++; continue; }
                if (_s[_i] == ']') { _i++; return arr; }
                throw Error("Expected ',' or ']'");
            }
        }

        private string String()
        {
            // The cursor starts on the opening quote, and on return it sits just past the closing
            // quote.
            _i++;
            var sb = new StringBuilder();
            while (true)
            {
                if (_i >= _s.Length) throw Error("Unterminated string");
                char c = _s[_i++];
                if (c == '"') return sb.ToString();
                // A raw control character is rejected; the writer always escapes such characters.
                if (c < 0x20) throw Error("Control character in string");
                if (c != '\\') { sb.Append(c); continue; }
                if (_i >= _s.Length) throw Error("Unterminated string");
                char e = _s[_i++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        int code;
                        // Exactly four hex digits are required, giving a code from 0 to 0xFFFF
                        // that fits in a single char.
                        if (_i + 4 > _s.Length || !int.TryParse(_s.Substring(_i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                            throw Error("Bad \\u escape");
                        sb.Append((char)code);
                        _i += 4;
                        break;
                    default: throw Error("Bad escape '\\" + e + "'");
                }
            }
        }

        /// <summary>
        /// The number is read as an optional minus, then digits, an optional fraction and an
        /// optional exponent. Any fraction or exponent makes it a double, so "1e3" parses as the
        /// double 1000, which writes back as "1000".
        /// </summary>
        private JsonNumber Number()
        {
            int start = _i;
            bool integer = true;
            if (_s[_i] == '-') _i++;
            int digits = _i;
            while (_i < _s.Length && char.IsAsciiDigit(_s[_i])) _i++;
            // At least one digit is required, so a bare "-" or "-.5" fails here.
            if (_i == digits) throw Error("Bad number");
            if (_i < _s.Length && _s[_i] == '.')
            {
                integer = false;
                _i++;
                int frac = _i;
                while (_i < _s.Length && char.IsAsciiDigit(_s[_i])) _i++;
                if (_i == frac) throw Error("Bad number");
            }
            if (_i < _s.Length && (_s[_i] == 'e' || _s[_i] == 'E'))
            {
                integer = false;
                _i++;
                if (_i < _s.Length && (_s[_i] == '+' || _s[_i] == '-')) _i++;
                int exp = _i;
                while (_i < _s.Length && char.IsAsciiDigit(_s[_i])) _i++;
                if (_i == exp) throw Error("Bad number");
            }
            string text = _s.Substring(start, _i - start);
            long l;
            // "-0" is the text of the double negative zero, so it stays a double.
            if (integer && text != "-0" && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l))
                return new JsonNumber(l);
            return new JsonNumber(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture));
        }
    }
}
