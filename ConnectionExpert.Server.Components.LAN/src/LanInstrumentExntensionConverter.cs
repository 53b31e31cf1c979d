/*
 * Converts a device model into a LAN data package that carries four TCPIP-specific properties of
 * the device.
 */
using ConnectionExpert.DataContracts;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.LAN
{
    public class LanInstrumentExntensionConverter : IInstrumentExtensionConverter
    {
        public InstrumentDataPackage Convert(ModelDevice device)
        {
            var instrument = new InstrumentLanDataPackage();
            // The device must be a ModelDeviceTcpip; the converter is registered under the
            // "IoAgentTcpip" key.
            var location = device as ModelDeviceTcpip;
            instrument.SetProperty("TcpipDetailsSource", location.DetailsSource);
            instrument.SetProperty("TcpipServerID", location.ServerID);
            instrument.SetProperty("TcpipHardwareKey", location.HardwareServerKey);
            instrument.SetProperty("HardwareParentHashKey", location.HardwareParentHashKey);
            return instrument;
        }
    }
}
