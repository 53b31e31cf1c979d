/*
 * Defines string constants used as property-name keys for a GPIB PCI interface, covering
 * plug-and-play identity, system-controller and bus-address settings, Keysight 488 driver options,
 * ATN delay and interface model and serial numbers.
 */
namespace ConnectionExpert.Server.Components.GpibPci
{
    /// <summary>
    /// Holds only constants, and each constant's value equals its member name, so renaming a member
    /// leaves the key text unchanged unless the string is edited too.
    /// </summary>
    public sealed class KnownGpibPciPropertyNames
    {
        public const string PNPvid = "PNPvid";
        public const string PNPmodel = "PNPmodel";
        public const string PNPsecId = "PNPsecId";
        public const string PNPsn = "PNPsn";
        public const string PNPprefix = "PNPprefix";

        public const string SystemController = "SystemController";
        public const string BusAddress = "BusAddress";

        public const string Keysight488AUTOPOLL = "Keysight488AUTOPOLL";
        public const string Keysight488EOSChar = "Keysight488EOSChar";
        public const string Keysight488EOSrd = "Keysight488EOSrd";
        public const string Keysight488EOSwrt = "Keysight488EOSwrt";
        public const string Keysight488EOT = "Keysight488EOT";
        public const string Keysight488PPollTime = "Keysight488PPollTime";
        public const string Keysight488SRE = "Keysight488SRE";
        public const string Keysight488Timing = "Keysight488Timing";
        public const string Keysight488TMO = "Keysight488TMO";
        public const string AtnDelay = "AtnDelay";

        public const string InterfaceModelNumber = "InterfaceModelNumber";
        public const string InterfaceSerialNumber = "InterfaceSerialNumber";
    }
}
