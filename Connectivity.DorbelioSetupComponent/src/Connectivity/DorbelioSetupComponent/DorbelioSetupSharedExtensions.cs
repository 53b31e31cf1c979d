using Keysight.CommunicationsFabric.Protocol;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Connectivity.DorbelioSetupComponent
{
    /// <summary>
    /// The class works as the helper class for the
    /// Dorbelio setup component
    /// </summary>
    internal static class DorbelioSetupSharedExtensions
    {
        /// <summary>
        /// Extensions method used for convert generic object to custom type defined
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="arg"></param>
        /// <returns></returns>
        public static T ConvertToData<T>(this object arg)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(arg));
        }

        /// <summary>
        /// Extensions method used for convert generic object to argmap
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public static ArgMap ConvertToArgMap(this object arg)
        {
            try
            {
              return new ArgMap(Keysight.CommunicationsFabric.Protocol.Json.DecodeToMap(JsonConvert.SerializeObject((arg as DorbelioSetupData<string, object>)?.Data ?? arg)));
            }
            catch (Exception)
            {
            }

            return new ArgMap();
        }

        /// <summary>
        /// Extensions method to retrieve data object from
        /// ArgMap object
        /// </summary>
        /// <param name="arg">ArgMap</param>
        /// <param name="key">key value</param>
        /// <returns></returns>
        public static object GetDataFromArgMap(this ArgMap arg, string key)
        {
            // convert argmap to dictionary and check if ArgMap or key is null or not
            // if not then return value in dictionary
            if (arg != null)
            {
                var argsMap = ConvertToData<IDictionary<string, object>>(arg);
                if (argsMap != null && !string.IsNullOrEmpty(key) && argsMap.TryGetValue(key, out var value))
                {
                    return value;
                }
            }

            return null;
        }
    }
}
