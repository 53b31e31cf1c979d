/*
 * Reads a DataPackage-typed JSON value as the concrete class named in its own "Name" property, so
 * each package comes back as its subtype. Only the exact DataPackage type is routed here, and
 * writing is left to the serializer's default handling.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ConnectionExpert.DataContracts;

namespace ConnectionExpert.Client.Components.Instruments.Internal
{
    public class DataPackageConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DataPackage);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            JObject data = JObject.Load(reader);

            var name = data["Name"]?.Value<string>();
            if (!string.IsNullOrEmpty(name))
            {
                // Type.GetType resolves a name without assembly qualification only in the calling
                // assembly and mscorlib. An unresolved name, a type that is not a DataPackage, or
                // a missing Name all yield null rather than an exception.
                Type type = Type.GetType(name);
                if (type != null && typeof(DataPackage).IsAssignableFrom(type))
                {
                    return data.ToObject(type, serializer);
                }
            }

            return null;
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }
}
