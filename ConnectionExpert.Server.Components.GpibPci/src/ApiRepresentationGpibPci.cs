using System;
using System.Collections.Generic;

using ConnectionExpert.Framework;

using ConnectionExpert.Server.Components.GPIB;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.GpibPci
{
    /// <summary> A representation of the Device Instance </summary>
    public class ApiRepresentationGpibPci
    {
        /// <summary>
        /// Creates the meta data that describes this Module to API users, and to the UI..
        /// </summary>
        /// <param name="module">the module</param>
        /// <param name="intf">the interface</param>
        /// <param name="usedAddresses">Used addresses with lisenters/talkers</param>
        /// <returns>The meta data to be returned by the GetInterfaceCapabilities interface mothod</returns>
        public static IMetaDictionary MakeInterfaceParameters(IoAgentModuleGpibPci module, ModelInterfaceGpibPci intf,
                                                              List<Tuple<int, int>> usedAddresses)
        {
            var result = new MetaDictionary();
            var usedAddresssList = MakeUsedAddresss(usedAddresses);

            result["UsedAddressesOnThisInterface"] = usedAddresssList;
            result["DeviceIdentifier"] = intf.VisaInterfaceId;

            var interfaceRecord = module.CreateInterfaceRepresentation(intf);
            foreach (var property in interfaceRecord.GetAllPropertyNames())
            {
                result[property] = interfaceRecord.GetProperty(property);
            }

            return result;
        }

        /// <summary>
        /// Creates the meta data that describes an instance of this Module that is added using API (not model) to API users, and to the UI.
        /// </summary>
        /// <param name="module">the module</param>
        /// <param name="device">the interface</param>
        /// <param name="usedAddresses">Used addresses with lisenters/talkers</param>
        /// <returns>The meta data to be returned by the GetInterfaceCapabilities interface mothod</returns>
        public static IMetaDictionary MakeDeviceParameters(IoAgentModuleGpibPci module, ModelDeviceGpib device,
                                                              List<Tuple<int, int>> usedAddresses)
        {
            var result = new MetaDictionary();
            var usedAddresssList = MakeUsedAddresss(usedAddresses);

            result["UsedAddressesOnThisInterface"] = usedAddresssList;
            result["DeviceIdentifier"] = device.VisaName;

            var deviceRecord = module.CreateDeviceRepresentation(device);
            foreach (var property in deviceRecord.GetAllPropertyNames())
            {
                result[property] = deviceRecord.GetProperty(property);
            }

            return result;
        }

        private static IMetaList MakeUsedAddresss(List<Tuple<int, int>> usedAddresses)
        {
            // remove primary addresses not in range 0 .. 31, such as the *RST 65535 default
            var result = new MetaList();
            foreach (var used in usedAddresses)
            {
                if (used.Item1 >= 0 && used.Item1 <= 31)
                {
                    var resultPair = new MetaList();
                    resultPair.Add(used.Item1);
                    resultPair.Add(used.Item2);
                    result.Add(resultPair);
                }
            }
            return result;

        }
    }
}
