// The fabric's string-keyed map of message values.
// A key holding '|' names a path through nested maps ("Value|authType"): reads follow it when no plain
// key of that name exists, writes create the maps along it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// The indexer and Add are hidden with new rather than overridden. Code holding an ArgMap as a
    /// Dictionary&lt;string, object&gt; or IDictionary therefore uses plain keys: '|' is not a path
    /// there, and Add throws on an existing key.
    /// </summary>
    [Serializable]
    public class ArgMap : Dictionary<string, object>
    {
        private const char PathSeparator = '|';

        private int references;
        private int readOnly;

        public ArgMap()
        {
        }

        /// <summary>
        /// Makes a shallow copy. Keys are stored verbatim, so "a|b" stays a plain key, and nested
        /// maps and lists are shared with the source; DeepClone gives an independent copy.
        /// </summary>
        public ArgMap(ArgMap map)
        {
            if (map != null)
            {
                foreach (KeyValuePair<string, object> entry in map)
                {
                    base[entry.Key] = entry.Value;
                }
            }
        }

        /// <summary>
        /// Keys become invariant-culture strings, so the integer 5 becomes "5". Keys that convert
        /// to the same text, such as 1 and "1", collapse into one entry holding the value
        /// enumerated last.
        /// </summary>
        public ArgMap(IDictionary map)
        {
            if (map != null)
            {
                foreach (DictionaryEntry entry in map)
                {
                    base[Convert.ToString(entry.Key, CultureInfo.InvariantCulture)] = entry.Value;
                }
            }
        }

        protected ArgMap(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>Missing keys read as null; '|' keys walk nested maps.</summary>
        public new object this[string key]
        {
            get
            {
                return Get(key);
            }

            set
            {
                // Writes always split at the first '|', so the indexer cannot create a plain key
                // containing '|' (SetPlain can), yet reads prefer such a plain key when one
                // exists. Example: setting "Value|authType" to "x" on an empty map creates a map
                // under "Value" and stores "x" under "authType" in it; "a|b|c" recurses once per
                // separator.
                int split = key.IndexOf(PathSeparator);
                if (split < 0)
                {
                    base[key] = value;
                    return;
                }

                string head = key.Substring(0, split);
                ArgMap inner = GetArgMap(head);
                // A missing head, or one holding a value that is neither a map nor a dictionary,
                // is replaced by a new empty map.
                if (inner == null)
                {
                    inner = new ArgMap();
                    base[head] = inner;
                }

                inner[key.Substring(split + 1)] = value;
            }
        }

        /// <summary>Sets the key, replacing any value it had.</summary>
        public new void Add(string key, object value)
        {
            // Unlike Dictionary.Add, an existing key is overwritten instead of throwing, and path
            // keys write into nested maps.
            this[key] = value;
        }

        /// <summary>Copies every entry of another map over this one.</summary>
        public void Add(ArgMap map)
        {
            if (map == null)
            {
                return;
            }

            foreach (KeyValuePair<string, object> entry in map)
            {
                // Top-level entries are copied with their keys taken literally and their values
                // shared, overwriting matching keys. Nested maps are replaced, not merged; DeepAdd
                // merges them.
                base[entry.Key] = entry.Value;
            }
        }

        public bool Contains(string key)
        {
            // True for a present value, and also for a plain key stored with null. A path key
            // whose nested value is null reads as false, because ContainsKey checks only top-level
            // keys.
            return Get(key) != null || ContainsKey(key);
        }

        public object Get(string key)
        {
            object value;
            if (key == null)
            {
                return null;
            }

            if (base.TryGetValue(key, out value))
            {
                return value;
            }

            // Only reached when no plain key matches. "a|b|c" splits into "a" and "b|c", and the
            // rest is looked up in the map under "a".
            int split = key.IndexOf(PathSeparator);
            if (split < 0)
            {
                return null;
            }

            ArgMap inner = GetArgMap(key.Substring(0, split));
            return inner == null ? null : inner.Get(key.Substring(split + 1));
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            object found = Get(key);
            // No conversion is done: a stored long 5 read with T = int returns false, and so does
            // a stored null for any T.
            if (found is T)
            {
                value = (T)found;
                return true;
            }

            value = default(T);
            return false;
        }

        public string GetString(string key)
        {
            return GetString(key, null);
        }

        public string GetString(string key, string defaultValue)
        {
            object value = Get(key);
            // Missing keys and stored nulls both give the default; other values are converted with
            // the invariant culture, so 1.5 becomes "1.5".
            return value == null ? defaultValue : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public int GetInt(string key)
        {
            return GetInt(key, 0);
        }

        public int GetInt(string key, int defaultValue)
        {
            object value = Get(key);
            // Numeric strings are parsed, so "12" gives 12. Non-numeric text throws
            // FormatException and out-of-range values throw OverflowException; the Int64, Int16
            // and Boolean getters below behave the same way for their types.
            return value == null ? defaultValue : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public long GetLong(string key)
        {
            return GetLong(key, 0L);
        }

        public long GetLong(string key, long defaultValue)
        {
            object value = Get(key);
            return value == null ? defaultValue : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        public short GetShort(string key)
        {
            return GetShort(key, 0);
        }

        public short GetShort(string key, short defaultValue)
        {
            object value = Get(key);
            return value == null ? defaultValue : Convert.ToInt16(value, CultureInfo.InvariantCulture);
        }

        public bool GetBool(string key)
        {
            return GetBool(key, false);
        }

        public bool GetBool(string key, bool defaultValue)
        {
            object value = Get(key);
            return value == null ? defaultValue : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }

        public ArgMap GetArgMap(string key)
        {
            return GetArgMap(key, null);
        }

        public ArgMap GetArgMap(string key, ArgMap defaultValue)
        {
            object value = Get(key);
            if (value is ArgMap)
            {
                return (ArgMap)value;
            }

            // A dictionary that is not an ArgMap comes back as a new copy, so writes to the
            // returned map do not reach the stored value; any other non-null value gives the
            // default.
            return value is IDictionary ? new ArgMap((IDictionary)value) : defaultValue;
        }

        /// <summary>Lists come back as ArgList; arrays and other lists are copied into one.</summary>
        public ArgList GetArgList(string key)
        {
            object value = Get(key);
            if (value is ArgList)
            {
                return (ArgList)value;
            }

            // Strings and dictionaries are enumerable but excluded. Other enumerables come back as
            // a new ArgList, so writes to it do not reach the stored value; missing or scalar
            // values give null.
            return value is IEnumerable && !(value is string) && !(value is IDictionary) ? new ArgList((IEnumerable)value) : null;
        }

        /// <summary>Copies the map and every map and list inside it; other values are shared.</summary>
        public ArgMap DeepClone()
        {
            var copy = new ArgMap();
            foreach (KeyValuePair<string, object> entry in this)
            {
                copy.SetPlain(entry.Key, CloneValue(entry.Value));
            }

            return copy;
        }

        /// <summary>Merges another map into this one, descending into maps present on both sides.</summary>
        public void DeepAdd(ArgMap map)
        {
            if (map == null)
            {
                return;
            }

            foreach (KeyValuePair<string, object> entry in map)
            {
                // Get lets a '|' key of the other map reach a nested map here. Example: merging
                // {a:{y:2}} into {a:{x:1}} gives {a:{x:1,y:2}}. When either side is not an ArgMap,
                // the value is cloned and stored under the key as written, replacing what was
                // there.
                ArgMap mine = Get(entry.Key) as ArgMap;
                ArgMap theirs = entry.Value as ArgMap;
                if (mine != null && theirs != null)
                {
                    mine.DeepAdd(theirs);
                }
                else
                {
                    SetPlain(entry.Key, CloneValue(entry.Value));
                }
            }
        }

        public void AddReference()
        {
            Interlocked.Increment(ref references);
        }

        public void ReleaseReference()
        {
            Interlocked.Decrement(ref references);
        }

        public void IncrementReadOnly()
        {
            Interlocked.Increment(ref readOnly);
        }

        public void DecrementReadOnly()
        {
            Interlocked.Decrement(ref readOnly);
        }

        public override string ToString()
        {
            return Json.Encode(this);
        }

        internal void SetPlain(string key, object value)
        {
            base[key] = value;
        }

        /// <summary>
        /// Only ArgMap and ArgList values are copied; arrays, other dictionaries and all other
        /// objects stay shared between the original and the clone.
        /// </summary>
        internal static object CloneValue(object value)
        {
            if (value is ArgMap)
            {
                return ((ArgMap)value).DeepClone();
            }

            if (value is ArgList)
            {
                return ((ArgList)value).DeepClone();
            }

            return value;
        }
    }

    /// <summary>The fabric's list of message values.</summary>
    [Serializable]
    public class ArgList : List<object>
    {
        public ArgList()
        {
        }

        public ArgList(IEnumerable items)
        {
            if (items != null)
            {
                foreach (object item in items)
                {
                    Add(item);
                }
            }
        }

        public string GetString(int index)
        {
            // Unlike ArgMap.GetString there is no default: a null element gives the empty string,
            // and an index outside the list throws ArgumentOutOfRangeException.
            return Convert.ToString(this[index], CultureInfo.InvariantCulture);
        }

        public ArgList DeepClone()
        {
            var copy = new ArgList();
            foreach (object item in this)
            {
                copy.Add(ArgMap.CloneValue(item));
            }

            return copy;
        }

        public override string ToString()
        {
            return Json.Encode(this);
        }
    }
}
