using System.Collections.Generic;

namespace Connectivity.DorbelioSetupComponent
{
    /// <summary>
    /// Generic type internal data holder class
    /// </summary>
    /// <typeparam name="K">Key type</typeparam>
    /// <typeparam name="V">Value type</typeparam>
    internal sealed class DorbelioSetupData<K,V>
    {
        /// <summary>
        /// Internal dictionary holder
        /// </summary>
        private IDictionary<K, V> _data;

        /// <summary>
        /// Constructor for the DorbelioSetupData class.
        /// </summary>
        /// <param name="input">Dicitionary input</param>
        public DorbelioSetupData(IDictionary<K,V> input)
        {
            _data = new Dictionary<K, V>(input);
        }

        /// <summary>
        /// Constructor for the DorbelioSetupData class.
        /// </summary>
        public DorbelioSetupData()
        {
            _data = new Dictionary<K, V>();
        }

        /// <summary>
        /// Indexer for the DorbelioSetuData class.
        /// </summary>
        /// <param name="index">indexer input</param>
        /// <returns>dictionary object</returns>
        public V this[K index]
        {
            get
            {
                if(_data.ContainsKey(index))
                {
                    return _data[index];
                }

                return default(V);
            }
        }

        /// <summary>
        /// Data return
        /// </summary>
        public IDictionary<K,V> Data
        {
            get { return _data; }
        }

        /// <summary>
        /// add extra data to the internal dictionary
        /// </summary>
        /// <param name="key">key</param>
        /// <param name="value">value</param>
        public void AddData(K key, V value)
        {
            if (_data != null && key != null)
            {
                _data[key] = value;
            }
        }

        /// <summary>
        /// remove data from the internal dictionary
        /// </summary>
        /// <param name="key">key</param>
        public void RemoveData(K key)
        {
            if (_data != null && key != null && _data.ContainsKey(key))
            {
                _data.Remove(key);
            }
        }
    }
}
