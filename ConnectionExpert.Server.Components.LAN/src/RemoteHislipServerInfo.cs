/*
 * Defines plain data classes with settable properties, shaped for deserializing JSON lists of
 * HiSLIP server descriptions and of running HiSLIP instances. Each "FromJson" class wraps one list
 * under a single property.
 */
using System.Collections.Generic;

namespace ConnectionExpert.Server.Components.LAN
{
    public class HislipServerInfo
    {
        public string Vendor { get; set; }
        public bool IsSoftwareServer { get; set; }
        public string ModelRegEx { get; set; }
        public string AdvertiseAs { get; set; }
        public string Model { get; set; }
        public string Manufacturer { get; set; }
        public int ConnectionTimeout { get; set; }
        public int HowToStop { get; set; }
        public int WhenToStart { get; set; }
        public string ServerID { get; set; }
    }

    public class HislipServerListFromJson
    {
        /// <summary>
        /// Stays null unless the JSON supplies the list.
        /// </summary>
        public IList<HislipServerInfo> HislipServerList { get; set; }
    }

    public class RunningHislipInstance
    {
        public string DeviceName { get; set; }
        public int PortNumber { get; set; }
        public long ProcessID { get; set; }
    }

    public class RunningHislipInstanceListFromJson
    {
        /// <summary>
        /// Like the server list, this stays null when the JSON omits it.
        /// </summary>
        public IList<RunningHislipInstance> RunningHislipInstanceList { get; set; }
    }
}
