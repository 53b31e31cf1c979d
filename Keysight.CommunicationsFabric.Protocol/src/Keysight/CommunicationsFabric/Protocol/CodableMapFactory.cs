/*
 * Abstract base for converting between objects and ArgMap form: subclasses must implement Decode,
 * may override Encode and CreateObject (which return null unless overridden), and set CodableName
 * through the protected setter.
 */
using System;
using System.Runtime.Serialization.Json;

namespace Keysight.CommunicationsFabric.Protocol
{
    internal abstract class CodableMapFactory
    {
        private string codableName;

        public abstract object Decode(ArgMap encodedMap);

        public string CodableName
        {
            get
            {
                return codableName;
            }
            protected set
            {
                codableName = value;
            }
        }

        public virtual ArgMap Encode(object instance)
        {
            return null;
        }

        public virtual object CreateObject(string keyName, Type objectType, int size)
        {
            return null;
        }

    }
}
