/*
 * Small option models the client exchanges with the server as JSON, each a few flat settings, some
 * with a message.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ConnectionExpert.DataContracts
{
    public class VisaOptionModel
    {
        public int UseLegacyPxiFormat { get; set; }
    }

    public class PxiOptionsModel
    {
        public string ActiveResourceManager { get; set; }
    }

    public class Option488Model
    {
        public bool IsEnabled { get; set; }

        public string Message { get; set; }
    }

    public class OptionAsrlModel
    {
        public bool IsBackgroundProcessEnabled { get; set; }

        public bool IsSticky { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// Server configuration of the ZED LAN library; its JSON passes through unchanged.
    /// </summary>
    public class ZEDOptionsModel
    {
        /// <summary>
        /// Newtonsoft puts every JSON property with no matching member here on reading and writes
        /// them back on writing; the class has no other members, so all of them land here.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> Options { get; set; } = new Dictionary<string, JToken>();
    }
}
