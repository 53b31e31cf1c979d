/*
 * Stores interface discovery information per agent type id in a dictionary locked on itself.
 * Register adds or replaces an entry and TryGet reads it.
 */
using System;
using System.Collections.Generic;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class DefaultInterfaceDiscoveryInfoRepository : IInterfaceDiscoveryInfoRepository
    {
        /// <summary>
        /// Keyed by agent type id and also used as the lock object for both methods.
        /// </summary>
        private IDictionary<string, InterfaceDiscoveryInfoModel> mDic = new Dictionary<string, InterfaceDiscoveryInfoModel>();

        /// <summary>
        /// Registers the specified identifier.
        /// </summary>
        /// <param name="id">agent type id</param>
        /// <param name="info">The information.</param>
        /// <exception cref="System.ArgumentNullException">if id is null/empty or info is null.</exception>
        public IInterfaceDiscoveryInfoRepository Register(string id, InterfaceDiscoveryInfoModel info)
        {
            // Empty ids are rejected with ArgumentNullException just like null ones, both here and
            // in TryGet.
            if (String.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException("id");
            }

            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            lock (mDic)
            {
                // A second registration with the same id replaces the first, and returning the
                // repository allows chaining.
                mDic[id] = info;
            }

            return this;
        }

        /// <summary>
        /// Tries the specified agent type id.
        /// </summary>
        /// <param name="id">The agent type id.</param>
        /// <param name="info">The information.</param>
        /// <exception cref="System.ArgumentNullException">id is null/empty.</exception>
        public bool TryGet(string id, out InterfaceDiscoveryInfoModel info)
        {
            if (String.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException("id");
            }

            lock (mDic)
            {
                // Returns false with info set to null when the id was never registered.
                return mDic.TryGetValue(id, out info);
            }
        }
    }
}
