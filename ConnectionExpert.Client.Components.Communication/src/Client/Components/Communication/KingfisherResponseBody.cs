/*
 * Wraps an ArgMap message as an IResponseBody. The ArgMap is converted to an IMetaDictionary once,
 * at construction, and every property lookup reads that snapshot.
 */
using Keysight.CommunicationsFabric.Protocol;
using System;
using ConnectionExpert.Framework;
using ConnectionExpert.Framework.Internal;

namespace ConnectionExpert.Client.Components.Communication
{
    /// <summary>
    /// 基于金鱼的回复响应
    /// </summary>
    public sealed class KingfisherResponseBody : IResponseBody
    {
        private readonly ArgMap mArgmap;
        private readonly IMetaDictionary mMetadata;

        /// <summary>
        /// A null argMap is rejected here, so Raw and the metadata are never null afterwards.
        /// </summary>
        public KingfisherResponseBody(ArgMap argMap)
        {
            if (argMap == null)
            {
                throw new System.ArgumentNullException(nameof(argMap));
            }

            mArgmap = argMap;
            // ToMetadata builds a new MetaDictionary tree, so changes made to argMap after
            // construction do not appear in GetMetadata or GetPropertyValue.
            mMetadata = argMap.ToMetadata();
        }
        public object Raw => mArgmap;

        public IMetaDictionary GetMetadata()
        {
            return mMetadata;
        }

        public T GetPropertyValue<T>(string name)
        {
            // An empty name is treated like null and also raises ArgumentNullException.
            if (string.IsNullOrEmpty(name))
            {
                throw new System.ArgumentNullException(nameof(name));
            }

            return mMetadata.GetProperty<T>(name);
        }
    }
}
