using System;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Framework;

namespace ConnectionExpert.Server.Components.LAN
{
    /// <summary>
    /// Implements custom logic for device model elements connecting to instruments
    /// </summary>
    public class TcpipDeviceInstrumentKeyPolicy : ICustomInstrumentKeyPolicy
    {
        /// <summary>
        /// Uses the standard InstrumentKey, but customizes InstrumentKeys created
        /// for devices with DetailsSource of ModelDeviceTcpip.DetailsSourceLocalHislip.
        /// </summary>
        /// <param name="device">The ModelDeviceTcpip that we seek to connect to an instrument.</param>
        /// <param name="provider">Not used by this policy.</param>
        /// <returns>A customized InstrumentKey for a Hislip device.</returns>
        public ConnectionExpert.Server.Framework.InstrumentKey CustomInstrumentKey(ModelDevice device, System.IServiceProvider provider)
        {
            ModelDeviceTcpip tcpipDevice = device as ModelDeviceTcpip;
            InstrumentKey ret = null;
            if (tcpipDevice != null)
            {
                // customize HiSLIP layering model elements
                if (tcpipDevice.DetailsSource == ModelDeviceTcpip.DetailsSourceLocalHislip)
                {
                    if (!string.IsNullOrEmpty(tcpipDevice.ServerID))
                    {
                        ret = new InstrumentKey
                        {
                            // agent
                            AgentName = "IoAgentTcpip",

                            // make up instrument ID
                            Id = InstrumentIdHelper.GenerateInstrumentId(tcpipDevice.Manufacturer, tcpipDevice.ModelNumber, tcpipDevice.ServerID, tcpipDevice.PersistentId),

                            // attach IO systems to their TCPIP0 interface only (no default)
                            ParentHashKey = device.ParentId
                        };
                    }
                    else
                    {
                        ret = new InstrumentKey
                        {
                            // agent
                            AgentName = "IoAgentPxi",

                            // use the same key that would be generated for a local device
                            Id = tcpipDevice.HardwareServerKey,

                            // use the hardware parent key so it is attached to the same hardware as its parent
                            ParentHashKey = tcpipDevice.HardwareParentHashKey, 
                        };
                    }
                }
                else
                {
                    // use the standard generator for everything else
                    ret = device.GetInstrumentKey();
                }
            }
            else
            {
                // use the standard generator for any type that is not a Tcpip device
                ret = device.GetInstrumentKey();
            }
            return ret;
        }

        /// <summary>
        /// Does not customize instrument information returned by the underlying LXI agent, except to set
        /// information entirely from the device through which it was discovered.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="provider"></param>
        /// <returns></returns>
        public ConnectionExpert.Server.Framework.InstrumentInforModel GetInstrumentInfo(ModelDevice device, System.IServiceProvider provider)
        {
            return new InstrumentInforModel
            {
                // use device properties
                Manufacturer = device.Manufacturer,
                ModelNumber = device.ModelNumber,
                FirmwareRevision = device.FirmwareRevision,
                SerialNumber = device.SerialNumber,
            };
        }
    }
}
