/*
 * Provides id-keyed entity storage that keeps insertion order, plus sequential id generation.
 * EntityTable keeps a list for order and a dictionary from id to list position, and every change
 * has to keep the two in step. Saving writes the items as a JSON array in list order. Loading
 * rebuilds the table through Add, so a save with a duplicate or empty id throws on load.
 * IdAllocator keeps one counter per prefix.
 */
using System;
using System.Collections.Generic;
using TabsBannerlord.Core.Serialization;

namespace TabsBannerlord.Core.Common
{
    /// <summary>
    /// Insertion ordered, id keyed table. Iteration follows insertion order which the
    /// campaign keeps deterministic, so persistence and UI ordering never depend on hashing.
    /// </summary>
    public sealed class EntityTable<T> : IEnumerable<T>, IJsonCustom where T : class, IEntity
    {
        private readonly List<T> _items = new List<T>();
        /// <summary>
        /// Maps each id to its position in _items, so _items[_index[id]].Id always equals id.
        /// </summary>
        private readonly Dictionary<string, int> _index = new Dictionary<string, int>(StringComparer.Ordinal);

        public int Count { get { return _items.Count; } }

        /// <summary>
        /// Looks up by position, not id, and throws when i is out of range.
        /// </summary>
        public T this[int i] { get { return _items[i]; } }

        public T Get(string id)
        {
            int i;
            // Returns null for a null or unknown id; Require throws instead.
            if (id == null || !_index.TryGetValue(id, out i)) return null;
            return _items[i];
        }

        public bool Contains(string id) { return id != null && _index.ContainsKey(id); }

        public T Require(string id)
        {
            T item = Get(id);
            if (item == null) throw new KeyNotFoundException("No " + typeof(T).Name + " with id '" + id + "'");
            return item;
        }

        public void Add(T item)
        {
            if (item == null) throw new ArgumentNullException("item");
            if (string.IsNullOrEmpty(item.Id)) throw new ArgumentException(typeof(T).Name + " has no id");
            if (_index.ContainsKey(item.Id)) throw new InvalidOperationException("Duplicate " + typeof(T).Name + " id '" + item.Id + "'");
            // The current Count is the position the item is about to take.
            _index[item.Id] = _items.Count;
            _items.Add(item);
        }

        public void Replace(T item)
        {
            if (item == null) throw new ArgumentNullException("item");
            int i;
            // Finds the entry by the new item's own id and keeps its position, so order and index
            // do not change.
            if (string.IsNullOrEmpty(item.Id) || !_index.TryGetValue(item.Id, out i))
                throw new InvalidOperationException("No " + typeof(T).Name + " id '" + item.Id + "' to replace");
            _items[i] = item;
        }

        public bool Remove(string id)
        {
            int i;
            if (id == null || !_index.TryGetValue(id, out i)) return false;
            // Removal is linear. Removing position 2 of 5 shifts the items at 3 and 4 down to 2
            // and 3, and the loop below rewrites their index entries.
            _items.RemoveAt(i);
            _index.Remove(id);
            for (int k = i; k < _items.Count; k++) _index[_items[k].Id] = k;
            return true;
        }

        /// <summary>
        /// Returns a copy, so callers can add or remove entries while walking the copy. Walking the
        /// table itself during a change makes the List enumerator throw.
        /// </summary>
        public List<T> ToList() { return new List<T>(_items); }

        public IEnumerator<T> GetEnumerator() { return _items.GetEnumerator(); }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return _items.GetEnumerator(); }

        public JsonNode ToJson(JsonSerializer serializer)
        {
            JsonArray arr = new JsonArray();
            foreach (T item in _items) arr.Add(serializer.ToNode(item, typeof(T)));
            return arr;
        }

        public void FromJson(JsonNode node, JsonSerializer serializer)
        {
            // Clears both structures first, so loading replaces the contents rather than merging
            // into them.
            _items.Clear();
            _index.Clear();
            foreach (JsonNode child in node.AsArray.Items) Add((T)serializer.FromNode(child, typeof(T), "$"));
        }
    }

    /// <summary>
    /// Deterministic identifier generator. Ids look like "party.000012" so they sort naturally
    /// and stay readable in saves and logs.
    /// </summary>
    public sealed class IdAllocator
    {
        /// <summary>
        /// One counter per prefix, stored in ordinal key order.
        /// </summary>
        public SortedDictionary<string, long> Next = new SortedDictionary<string, long>(StringComparer.Ordinal);

        public string Allocate(string prefix)
        {
            long next;
            // A prefix with no counter yet starts at 0, so the first Allocate("party") returns
            // "party.000001". The format pads to at least six digits, so 1234567 prints with
            // seven.
            Next.TryGetValue(prefix, out next);
            next++;
            Next[prefix] = next;
            return prefix + "." + next.ToString("000000", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shares the counter with Allocate, so mixing the two calls on one prefix makes them draw
        /// from a single sequence.
        /// </summary>
        public long AllocateNumber(string prefix)
        {
            long next;
            Next.TryGetValue(prefix, out next);
            next++;
            Next[prefix] = next;
            return next;
        }
    }
}
