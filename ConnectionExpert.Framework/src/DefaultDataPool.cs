/*
 * Keeps a string-keyed in-memory store of arbitrary objects: SetData writes into one shared
 * dictionary and GetData reads entries back as the type the caller asks for.
 */
using System;
using System.Collections.Generic;

namespace ConnectionExpert.Framework
{
    public sealed class DefaultDataPool : IDataPool
    {
        readonly IDictionary<String, Object> mPool = new Dictionary<String, Object>( );
        #region Public methods

        #region IDataPool implements

        public T GetData<T>(String key)
        {
            if (String.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");
            Object value = null;
            mPool.TryGetValue(key, out value);
            // A missing key and a stored value of another type both return default(T). For
            // example, a string read as int gives 0, and a stored null also gives default.
            if (value is T)
                return (T)value;
            return default(T);
        }

        public void SetData(String key, Object value)
        {
            if (String.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");
            // The indexer replaces an existing entry rather than throwing on a duplicate key.
            mPool[key] = value;
        }

        #endregion

        #endregion

    }
}
