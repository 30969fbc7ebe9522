/*
 * Converts object graphs to and from JsonNode trees by reflection. ToNode dispatches on a value's
 * runtime type in a fixed order: custom converters, primitives, enums by name, dictionaries with
 * sorted keys, sequences, and finally objects written member by member. An object also gets a
 * $type alias when its runtime type differs from a declared reference type. FromNode walks the
 * same cases against the requested type, refills collections an object already holds, and collects
 * warnings for unknown keys. Member lists and alias maps are static caches shared by every
 * instance and guarded by one lock; aliases are scanned from this assembly once, on first need.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace TabsBannerlord.Core.Serialization
{
    /// <summary>
    /// Reflection serializer for the save state graph. Public fields and read/write
    /// properties are stored under their own names, base-class members first and in
    /// declaration order. Polymorphic values carry their [SaveType] alias.
    /// Members marked [NotSaved] are skipped.
    /// </summary>
    public sealed class JsonSerializer
    {
        /// <summary>
        /// Each access builds a new serializer, so its Warnings list starts empty and is never
        /// shared.
        /// </summary>
        public static JsonSerializer Default => new JsonSerializer();

        // ---- static convenience -------------------------------------------------
        public static string Serialize(object value, bool indented = true)
        {
            // The root's declared type is its own runtime type, so the root object never carries
            // $type.
            return new JsonSerializer().ToNode(value, value != null ? value.GetType() : typeof(object)).ToJson(indented);
        }

        public static T Deserialize<T>(string json)
        {
            // The temporary serializer's Warnings are discarded along with it.
            return (T)new JsonSerializer().FromNode(JsonParser.Parse(json), typeof(T), "$");
        }

        public T FromJson<T>(JsonNode node)
        {
            return (T)FromNode(node, typeof(T), "$");
        }

        // ---- type map -----------------------------------------------------------
        private static readonly Dictionary<Type, List<Member>> MemberCache = new Dictionary<Type, List<Member>>();
        private static readonly Dictionary<string, Type> AliasToType = new Dictionary<string, Type>(StringComparer.Ordinal);
        private static readonly Dictionary<Type, string> TypeToAlias = new Dictionary<Type, string>();
        private static readonly object Lock = new object();
        private static bool _aliasesScanned;

        /// <summary>
        /// Double-checked: the unlocked test skips the lock once scanning is done, and the test
        /// inside the lock stops a thread that waited from scanning a second time.
        /// </summary>
        private static void EnsureAliases()
        {
            if (_aliasesScanned) return;
            lock (Lock)
            {
                if (_aliasesScanned) return;
                foreach (var type in typeof(JsonSerializer).Assembly.GetTypes())
                {
                    var attr = type.GetCustomAttribute<SaveTypeAttribute>();
                    if (attr == null) continue;
                    // Two types with the same alias throw before the scanned flag is set.
                    if (AliasToType.ContainsKey(attr.Alias))
                        throw new InvalidOperationException("Duplicate save type alias " + attr.Alias);
                    AliasToType[attr.Alias] = type;
                    TypeToAlias[type] = attr.Alias;
                }
                _aliasesScanned = true;
            }
        }

        public static void RegisterAlias(string alias, Type type)
        {
            // Scanning first means a later scan can never overwrite this registration. An alias or
            // type already present is replaced.
            EnsureAliases();
            lock (Lock) { AliasToType[alias] = type; TypeToAlias[type] = alias; }
        }

        private sealed class Member
        {
            public string Name;
            public Type Type;
            public Func<object, object> Get;
            public Action<object, object> Set;
        }

        /// <summary>
        /// Builds and caches the member list of a type. The cached list itself is returned to every
        /// caller, so callers must not change it.
        /// </summary>
        private static List<Member> GetMembers(Type t)
        {
            lock (Lock)
            {
                List<Member> cached;
                if (MemberCache.TryGetValue(t, out cached)) return cached;

                IEnumerable<KeyValuePair<int, Member>> OfFields()
                {
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public))
                    {
                        // Readonly fields are left out because reading a save back could not set
                        // them.
                        if (f.IsInitOnly) continue;
                        if (f.IsDefined(typeof(NotSavedAttribute))) continue;
                        if (f.IsDefined(typeof(NonSerializedAttribute))) continue;
                        var fi = f;
                        yield return new KeyValuePair<int, Member>(fi.MetadataToken, new Member
                        {
                            Name = fi.Name,
                            Type = fi.FieldType,
                            Get = fi.GetValue,
                            Set = fi.SetValue
                        });
                    }
                }

                var raw = new List<KeyValuePair<int, Member>>(OfFields());
                foreach (var p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (p.GetIndexParameters().Length != 0) continue;
                    if (p.IsDefined(typeof(NotSavedAttribute))) continue;
                    var getter = p.GetGetMethod();
                    var setter = p.GetSetMethod();
                    // A property needs both a public getter and a public setter; get-only and
                    // set-only properties are skipped.
                    if (getter == null || setter == null) continue;
                    var pi = p;
                    raw.Add(new KeyValuePair<int, Member>(pi.MetadataToken, new Member
                    {
                        Name = pi.Name,
                        Type = pi.PropertyType,
                        Get = obj => pi.GetValue(obj, null),
                        Set = (obj, v) => pi.SetValue(obj, v, null)
                    }));
                }

                // Base-class members serialize before derived ones, declaration order within a level.
                var list = raw.OrderBy(x => Depth(t, x.Value.Name)).ThenBy(x => x.Key).Select(x => x.Value).ToList();
                // Within one level the metadata token decides the order. A token's high byte names
                // its metadata table, so fields sort before properties declared at the same level.
                MemberCache[t] = list;
                return list;
            }
        }

        /// <summary>
        /// Counts the classes from the top of t's chain down to the first class that publicly
        /// declares memberName. For B : A, where A declares X and B declares Y, X gets 0 and Y gets
        /// 1. A name found at no level gets the chain length.
        /// </summary>
        private static int Depth(Type t, string memberName)
        {
            var chain = new List<Type>();
            for (Type c = t; c != null && c != typeof(object); c = c.BaseType) chain.Add(c);
            chain.Reverse();
            int depth = 0;
            foreach (var level in chain)
            {
                if (level.GetMember(memberName, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public).Length > 0)
                    return depth;
                depth++;
            }
            return depth;
        }

        // ---- serialize ----------------------------------------------------------
        public JsonNode ToNode(object value, Type declared)
        {
            // Null is written as JSON null whatever the declared type.
            if (value == null) return JsonNull.Instance;
            var t = value.GetType();

            // A custom converter takes precedence over every built-in rule below.
            if (value is IJsonCustom custom)
                return custom.ToJson(this);

            if (t == typeof(string)) return new JsonString((string)value);
            if (t == typeof(bool)) return ((bool)value) ? JsonBool.True : JsonBool.False;
            if (t == typeof(int)) return new JsonNumber((int)value);
            if (t == typeof(long)) return new JsonNumber((long)value);
            if (t == typeof(short)) return new JsonNumber((short)value);
            if (t == typeof(byte)) return new JsonNumber((byte)value);
            if (t == typeof(uint)) return new JsonNumber((uint)value);
            // ulong is written as a decimal string and read back with ulong.Parse; uint and
            // smaller integers stay JSON numbers.
            if (t == typeof(ulong)) return new JsonString(((ulong)value).ToString(CultureInfo.InvariantCulture));
            if (t == typeof(double)) return new JsonNumber((double)value);
            if (t == typeof(float)) return new JsonNumber((float)value);
            // Enums are stored by name. A combination of flags comes out as comma-separated names,
            // which Enum.Parse accepts when reading.
            if (t.IsEnum) return new JsonString(value.ToString());

            // Dictionaries: sorted by key for deterministic output
            if (value is IDictionary dict)
            {
                var valueType = DictionaryValueType(t);
                var o = new JsonObject();
                var keys = new List<object>();
                foreach (var k in dict.Keys) keys.Add(k);
                // Keys are ordered by their ordinal string form, so for integer keys 10 sorts
                // before 9.
                keys.Sort((a, b) => string.CompareOrdinal(KeyToString(a), KeyToString(b)));
                foreach (var k in keys)
                    o[KeyToString(k)] = ToNode(dict[k], valueType);
                return o;
            }

            // Sequences
            if (value is IEnumerable seq && !(value is string))
            {
                // The element type comes from the runtime type and becomes each item's declared
                // type, so items of a derived type get $type.
                var elemType = EnumerableElementType(t);
                var a = new JsonArray();
                foreach (var item in seq)
                    a.Add(ToNode(item, elemType));
                return a;
            }

            var obj = new JsonObject();
            // For example, a derived instance in a base-typed field gets "$type" set to the
            // derived type's alias, while a base instance in that field gets none. A differing
            // runtime type without an alias throws.
            if (declared != null && t != declared && !declared.IsValueType)
            {
                EnsureAliases();
                string alias;
                if (!TypeToAlias.TryGetValue(t, out alias))
                    throw new JsonException($"Type {t.FullName} is stored polymorphically as {declared.Name} but has no [SaveType] alias");
                obj["$type"] = alias;
            }
            // Members come from the runtime type, so fields of a derived type are written too.
            foreach (var m in GetMembers(t))
                obj[m.Name] = ToNode(m.Get(value), m.Type);
            return obj;
        }

        private static string KeyToString(object k)
        {
            if (k is string s) return s;
            // The invariant culture keeps numeric keys independent of locale, matching the
            // invariant Convert.ChangeType used when keys are read.
            if (k is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return k.ToString();
        }

        // ---- deserialize --------------------------------------------------------
        public readonly List<string> Warnings = new List<string>();
        /// <summary>Set false to skip reporting keys that match no member.</summary>
        public bool CollectUnknownMemberWarnings = true;

        public object FromNode(JsonNode node, Type t, string path = "$")
        {
            // Null for a non-nullable value type throws with the JSON path; null for any other
            // type returns null.
            if (node == null || node.IsNull)
            {
                if (t.IsValueType && Nullable.GetUnderlyingType(t) == null)
                    throw new JsonException($"{path}: null for value type {t.Name}");
                return null;
            }

            var under = Nullable.GetUnderlyingType(t);
            if (under != null) t = under;

            if (typeof(IJsonCustom).IsAssignableFrom(t))
            {
                // A non-public parameterless constructor is allowed; the converter then fills
                // itself from the node.
                var custom = (IJsonCustom)Activator.CreateInstance(t, true);
                custom.FromJson(node, this);
                return custom;
            }

            if (t == typeof(string)) return node.AsString;
            if (t == typeof(bool)) return node.AsBool;
            if (t == typeof(int)) return node.AsInt;
            if (t == typeof(long)) return node.AsLong;
            // The checked casts throw OverflowException on values out of range, e.g. 300 read into
            // a byte.
            if (t == typeof(short)) return checked((short)node.AsLong);
            if (t == typeof(byte)) return checked((byte)node.AsLong);
            if (t == typeof(uint)) return checked((uint)node.AsLong);
            if (t == typeof(ulong)) return ulong.Parse(node.AsString, CultureInfo.InvariantCulture);
            if (t == typeof(double)) return node.AsDouble;
            if (t == typeof(float)) return (float)node.AsDouble;
            if (t.IsEnum)
            {
                var s = node.AsString;
                // This Enum.Parse overload is case-sensitive and also accepts numeric strings.
                try { return Enum.Parse(t, s); }
                catch (ArgumentException) { throw new JsonException($"{path}: unknown {t.Name} value '{s}'"); }
            }
            // A requested type of object gives nothing concrete to construct, so it is rejected.
            if (t == typeof(object)) throw new JsonException($"{path}: cannot deserialize untyped object");

            if (t.IsArray)
            {
                var elem = t.GetElementType();
                var arr = node.AsArray;
                var result = Array.CreateInstance(elem, arr.Count);
                for (int i = 0; i < arr.Count; i++)
                    result.SetValue(FromNode(arr[i], elem, $"{path}[{i}]"), i);
                return result;
            }

            if (typeof(IDictionary).IsAssignableFrom(t))
            {
                // This needs a public parameterless constructor. Keys are converted from their
                // JSON names: strings verbatim, enums by name, and other types through the
                // invariant culture.
                var dict = (IDictionary)Activator.CreateInstance(t);
                var keyType = DictionaryKeyType(t);
                var valueType = DictionaryValueType(t);
                var obj = node.AsObject;
                foreach (var key in obj.Keys)
                {
                    object k = keyType == typeof(string) ? (object)key
                        : keyType.IsEnum ? Enum.Parse(keyType, key)
                        : Convert.ChangeType(key, keyType, CultureInfo.InvariantCulture);
                    dict[k] = FromNode(obj[key], valueType, $"{path}.{key}");
                }
                return dict;
            }

            // A generic type implementing ICollection<T> is filled through its public Add(T).
            // Dictionaries never reach here because they were handled above.
            if (t.IsGenericType && IsCollection(t))
            {
                var elemType = EnumerableElementType(t);
                var list = Activator.CreateInstance(t);
                var add = t.GetMethod("Add", new[] { elemType });
                var arr = node.AsArray;
                for (int i = 0; i < arr.Count; i++)
                    add.Invoke(list, new[] { FromNode(arr[i], elemType, $"{path}[{i}]") });
                return list;
            }

            var obj2 = node.AsObject;
            var target = t;
            // Without $type the requested type itself is built. With $type, the alias must name a
            // registered type assignable to the requested type.
            var alias = obj2.GetString("$type", null);
            if (alias != null)
            {
                EnsureAliases();
                if (!AliasToType.TryGetValue(alias, out target))
                    throw new JsonException($"{path}: unknown $type '{alias}'");
                if (!t.IsAssignableFrom(target))
                    throw new JsonException($"{path}: $type '{alias}' is not a {t.Name}");
            }
            if (target.IsAbstract || target.IsInterface)
                throw new JsonException($"{path}: abstract type {target.Name} needs $type");

            // Members absent from the JSON keep whatever value the constructor set.
            var instance = Activator.CreateInstance(target, true);
            var members = GetMembers(target);
            foreach (var m in members)
            {
                JsonNode child;
                if (!obj2.TryGet(m.Name, out child)) continue;
                // A collection or dictionary the new instance already holds is refilled
                // in place instead of being replaced.
                if (child != null && !child.IsNull && m.Get(instance) is object member
                    && !(member is IJsonCustom) && !member.GetType().IsArray
                    && TryPopulate(member, child, path + "." + m.Name))
                    continue;
                // The member is replaced with a freshly read value when TryPopulate declines, or
                // when the current value is null, an array or a custom converter. A JSON null also
                // lands here, setting the member to null or throwing for a value type.
                m.Set(instance, FromNode(child, m.Type, path + "." + m.Name));
            }
            // Unknown keys are skipped and reported.
            if (CollectUnknownMemberWarnings)
            foreach (var key in obj2.Keys)
            {
                // A key counts as known only if it equals a member name exactly; string == is
                // ordinal, so a key that differs only in case is reported.
                if (key == "$type") continue;
                var known = false;
                foreach (var m in members) if (m.Name == key) { known = true; break; }
                if (!known) Warnings.Add($"{path}: ignored unknown member '{key}' on {target.Name}");
            }
            return instance;
        }

        /// <summary>
        /// Refills an existing container from node and returns true, or returns false so the caller
        /// assigns a new value instead. The container is cleared first, so earlier contents such as
        /// constructor defaults are dropped.
        /// </summary>
        private bool TryPopulate(object existing, JsonNode node, string path)
        {
            var t = existing.GetType();
            if (existing is IDictionary dict)
            {
                // The in-place path assigns string keys back verbatim; a non-string
                // key dictionary would lose its key conversion, so it is re-created instead.
                if (DictionaryKeyType(t) != typeof(string)) return false;
                var valueType = DictionaryValueType(t);
                dict.Clear();
                var obj = node.AsObject;
                foreach (var key in obj.Keys) dict[key] = FromNode(obj[key], valueType, $"{path}.{key}");
                return true;
            }
            if (t.IsGenericType && IsCollection(t))
            {
                var elem = EnumerableElementType(t);
                var clear = t.GetMethod("Clear", Type.EmptyTypes);
                var add = t.GetMethod("Add", new[] { elem });
                // Without a public Clear() or Add(T), the member is replaced instead of refilled.
                if (clear == null || add == null) return false;
                clear.Invoke(existing, null);
                var arr = node.AsArray;
                for (int i = 0; i < arr.Count; i++)
                    add.Invoke(existing, new[] { FromNode(arr[i], elem, $"{path}[{i}]") });
                return true;
            }
            return false;
        }

        private static bool IsCollection(Type t)
        {
            foreach (var i in t.GetInterfaces())
                if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICollection<>)) return true;
            return false;
        }

        /// <summary>
        /// A dictionary with no two-argument generic base falls back to object values and string
        /// keys; FromNode then rejects any object value type.
        /// </summary>
        private static Type DictionaryValueType(Type t) => DictionaryBase(t)?.GetGenericArguments()[1] ?? typeof(object);

        private static Type DictionaryKeyType(Type t) => DictionaryBase(t)?.GetGenericArguments()[0] ?? typeof(string);

        private static Type DictionaryBase(Type t)
        {
            // The method walks base types so that a class derived from Dictionary<K,V> still
            // yields K and V. The first generic base with two arguments is taken.
            for (var cur = t; cur != null; cur = cur.BaseType)
                if (cur.IsGenericType && cur.GetGenericArguments().Length == 2)
                    return cur;
            return null;
        }

        /// <summary>
        /// Arrays report their element type. Otherwise the first generic IEnumerable&lt;T&gt; among
        /// the interfaces is used, and a non-generic sequence gives object.
        /// </summary>
        private static Type EnumerableElementType(Type t)
        {
            if (t.IsArray) return t.GetElementType();
            foreach (var i in t.GetInterfaces())
                if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                    return i.GetGenericArguments()[0];
            return typeof(object);
        }

        /// <summary>
        /// Deep-copies by a round trip through a JsonNode tree. Members skipped by serialization
        /// come back with constructor defaults, and $type keeps the runtime type when it differs
        /// from T.
        /// </summary>
        public static T Clone<T>(T value) where T : class
        {
            var ser = new JsonSerializer();
            return (T)ser.FromNode(ser.ToNode(value, typeof(T)), typeof(T));
        }
    }
}
