/*
 * Wraps an ArgMap response in the framework's response-body interface. The map is converted to
 * metadata once, in the constructor, and both GetMetadata and GetPropertyValue read that converted
 * dictionary, while Raw still returns the original map.
 */
using Keysight.CommunicationsFabric.Protocol;
using System;
using ConnectionExpert.Framework.Internal;

namespace ConnectionExpert.Client.Components.Communication
{
    public sealed class KingfisherResponseBody : ConnectionExpert.Framework.IResponseBody
    {
        private readonly ArgMap mArgmap;
        private readonly ConnectionExpert.Framework.IMetaDictionary mMetadata;

        public KingfisherResponseBody(ArgMap argMap)
        {
            if (argMap == null)
            {
                throw new ArgumentNullException(nameof(argMap));
            }

            mArgmap = argMap;

            // ToMetadata builds new containers, so keys added to the ArgMap after construction do
            // not show up in the metadata.
            mMetadata = mArgmap.ToMetadata();
        }

        public object Raw => mArgmap;

        public ConnectionExpert.Framework.IMetaDictionary GetMetadata()
        {
            return mMetadata;
        }

        public T GetPropertyValue<T>(string name)
        {
            // An empty name is rejected with the same ArgumentNullException as a null one.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            return mMetadata.GetProperty<T>(name);
        }
    }
}
