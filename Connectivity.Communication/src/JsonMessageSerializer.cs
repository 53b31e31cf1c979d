/*
 * Reads the JSON text of WebSocket messages into message objects.
 */
using System;
using Newtonsoft.Json;

namespace Connectivity.Serialization
{
    public static class JsonMessageSerializer
    {
        /// <summary>
        /// Only a JsonException becomes false, with its message in error. Other exceptions reach
        /// the caller. Valid JSON such as null gives true with a null value.
        /// </summary>
        public static bool TryDeserialize<T>(string json, out T value, out string error)
        {
            try
            {
                value = JsonConvert.DeserializeObject<T>(json);
                error = null;
                return true;
            }
            catch (JsonException ex)
            {
                value = default(T);
                error = ex.Message;
                return false;
            }
        }
    }
}
