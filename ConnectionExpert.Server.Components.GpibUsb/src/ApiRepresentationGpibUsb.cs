namespace ConnectionExpert.Server.Components.GPIB
{
    using System.Collections.Generic;
    using ConnectionExpert.Framework;
    using ConnectionExpert.Server.Framework;

    /// <summary>
    /// API-level hardware representation class
    /// </summary>
    public class ApiRepresentationGpibUsb
    {
        /// <summary>
        /// Make the dictionaries holding the parameters required for CE API representation
        /// </summary>
        /// <param name="module">Reference to the I/O Agent module for the install run-time instance</param>
        /// <param name="intf">Reference to the GPIB-USB interface being represented</param>
        /// <param name="usedAddresses">List of the addresses in use</param>
        /// <returns></returns>
        public static IMetaDictionary MakeInterfaceParameters(
            IoAgentModuleGpibUsb module,
            ModelInterfaceGpibUsb intf,
            List<System.Tuple<int, int>> usedAddresses)
        {
            IMetaDictionary parmsForApi = new MetaDictionary();
            IMetaList addrList = MakeUsedAddresss(usedAddresses);

            parmsForApi[EnumHardwareIds.GpibAgent.UsedAddressesOnThisInterface] = addrList;
            parmsForApi[EnumHardwareIds.GpibAgent.DeviceIdentifier] = intf.VisaInterfaceId;

            // Get the interface datarecord for the selected interface.
            InterfaceDataRecord interfaceRecord = module.CreateInterfaceRepresentation(intf);

            foreach (string propertyKey in interfaceRecord.GetAllPropertyNames())
            {
                parmsForApi[propertyKey] = interfaceRecord.GetProperty(propertyKey);
            }

            return parmsForApi;
        }

        /// <summary>
        /// Make the dictionaries holding the parameters required for CE API representation
        /// </summary>
        /// <param name="module">Reference to the I/O Agent module for the install run-time instance</param>
        /// <param name="device">Reference to the GPIB-USB device node being represented</param>
        /// <param name="usedAddresses">List of the addresses in use</param>
        /// <returns></returns>
        public static IMetaDictionary MakeDeviceParameters(
            IoAgentModuleGpibUsb module,
            ModelDeviceGpib device,
            List<System.Tuple<int, int>> usedAddresses)
        {
            IMetaDictionary parmsForApi = new MetaDictionary();
            IMetaList addrList = ApiRepresentationGpibUsb.MakeUsedAddresss(usedAddresses);

            parmsForApi[EnumHardwareIds.GpibAgent.UsedAddressesOnThisInterface] = addrList;
            parmsForApi[EnumHardwareIds.GpibAgent.DeviceIdentifier] = device.VisaName;

            // Get the DeviceDataRecord for the specific device.
            DeviceDataRecord deviceRecord = module.CreateDeviceRepresentation(device);

            foreach (string propertyKey in deviceRecord.GetAllPropertyNames())
            {
                parmsForApi[propertyKey] = deviceRecord.GetProperty(propertyKey);
            }

            return parmsForApi;
        }

        /// <summary>
        /// Make the list of address pairs used on a particular interface
        /// </summary>
        /// <param name="usedAddresses">User-provided list of address pairs on this interface</param>
        /// <returns></returns>
        static IMetaList MakeUsedAddresss(List<System.Tuple<int, int>> usedAddresses)
        {
            var list = new MetaList();
            foreach (var pair in usedAddresses)
            {
                if ((pair.Item1 < 0) || (pair.Item1 > 31))
                {
                    continue;
                }

                var item = new MetaList();
                item.Add(pair.Item1);    // Primary address
                item.Add(pair.Item2);    // Secondary address

                list.Add(item);    // Add this pair
            }

            return list;
        }
    }
}
