/*
 * Holds a plain text response: Raw returns the string as given, even null, and every metadata or
 * typed lookup comes back empty or default.
 */
using Keysight.CommunicationsFabric.Protocol;
using ConnectionExpert.Framework.Internal;

namespace ConnectionExpert.Client.Components.Communication
{
    public sealed class TextResponseBody : ConnectionExpert.Framework.IResponseBody
    {
        private readonly string mContent;

        public TextResponseBody(string text)
        {
            mContent = text;
        }

        public object Raw => mContent;

        public ConnectionExpert.Framework.IMetaDictionary GetMetadata()
        {
            // A new dictionary is built on every call, so entries a caller adds are gone on the
            // next call.
            return new ConnectionExpert.Framework.MetaDictionary();
        }

        public T GetModel<T>()
        {
            return default(T);
        }

        public T GetPropertyValue<T>(string name)
        {
            return default(T);
        }
    }
}
