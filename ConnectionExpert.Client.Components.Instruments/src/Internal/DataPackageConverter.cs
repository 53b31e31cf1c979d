/*
 * Deserializes DataPackage values by subtype: the JSON object's "Name" property holds a type name,
 * which is resolved and used to build that subtype. Writing is left to Json.NET's default
 * serialization.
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
            // Only the exact base type matches, so the ToObject call on a resolved subtype in
            // ReadJson does not route back into this converter.
            return objectType == typeof(DataPackage);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            JObject jObject = JObject.Load(reader);
            string namespaceText = jObject["Name"]?.Value<string>();

            if (!string.IsNullOrEmpty(namespaceText))
            {
                Type type = Type.GetType(namespaceText);
                // Unknown type names, and types that do not derive from DataPackage, fall through
                // to null.
                if (type != null && typeof(DataPackage).IsAssignableFrom(type))
                {
                    return jObject.ToObject(type, serializer);
                }
            }

            return null;
        }

        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
