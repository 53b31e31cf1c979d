/*
 * Builds the flat key/value dictionaries that describe a GpibVxi interface or device to the API.
 * Each public method asks the module for its generic configuration record, copies every property
 * of that record into a new MetaDictionary, and then writes agent-specific entries on top. A later
 * assignment to the same key replaces the earlier value, so the order of steps decides which value
 * wins.
 */
using System;
using System.Collections.Generic;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.GpibVxi
{
    /// <summary>
    /// Responsible for generating configuration structures for GpibVxi
    /// </summary>
    public class ApiRepresentationGpibVxi
    {
        /// <summary>
        /// Makes filled interface parameter dictionary
        /// </summary>
        /// <param name="module">Module</param>
        /// <param name="intfc">Interface model</param>
        /// <returns>Interface parameter dictionary</returns>
        public static IMetaDictionary MakeInterfaceParameters(IoAgentModuleGpibVxi module, ModelInterfaceGpibVxi intfc)
        {
            var parameters = new MetaDictionary();

            var configRecord = module.CreateInterfaceRepresentation(intfc);
            foreach (var key in configRecord.GetAllPropertyNames())
            {
                parameters[key] = configRecord.GetProperty(key);
            }

            // Set after the record is copied, so the VISA interface id replaces any
            // DeviceIdentifier property the record carries.
            parameters["DeviceIdentifier"] = intfc.VisaInterfaceId;

            // The logical unit and the command module settings come straight from the interface
            // model and override any record entries with the same names.
            parameters["LU"] = intfc.LogicalUnit;
            parameters["CmdModIntf"] = intfc.CmdModIntf;
            parameters["CmdModPrimAddr"] = intfc.CmdModPrimAddr;

            return parameters;
        }

        /// <summary>
        /// Makes filled device parameters dictionary
        /// </summary>
        /// <param name="module">Module</param>
        /// <param name="device">Device model</param>
        /// <returns>Device parameter dictionary</returns>
        public static IMetaDictionary MakeDeviceParameters(IoAgentModuleGpibVxi module, ModelDeviceGpibVxi device)
        {
            var parameters = new MetaDictionary();

            // Here DeviceIdentifier is written before the record is copied, so a DeviceIdentifier
            // property in the record would replace the VISA name; the order is the reverse of
            // MakeInterfaceParameters.
            parameters["DeviceIdentifier"] = device.VisaName;
            var configRecord = module.CreateDeviceRepresentation(device);
            foreach (var key in configRecord.GetAllPropertyNames())
            {
                parameters[key] = configRecord.GetProperty(key);
            }

            // These keys match the names in ApiConstantsGpibVxi and are written last, so they hold
            // the device model's values even if the record has the same keys.
            parameters["VxiLogicalAddress"] = device.VxiLogicalAddress;
            parameters["VxiBus"] = device.VxiBus;
            parameters["VxiSlotNumber"] = device.VxiSlotNumber;
            parameters["VxiManufId"] = device.VxiManufId;
            parameters["VxiModelCode"] = device.VxiModelCode;
            parameters["VxiDevClass"] = device.VxiDevClass;
            parameters["VxiMainFrameLa"] = device.VxiMainFrameLa;
            parameters["VxiAutoIdEnable"] = device.VxiAutoIdEnable;

            return parameters;
        }

        private static IMetaList MakeUsedAddresss(List<Tuple<int, int>> usedAddresses)
        {
            var list = new MetaList();
            foreach (var address in usedAddresses)
            {
                if (address.Item1 >= 0 && address.Item1 <= 31)
                {
                    var port = new MetaList();
                    port.Add(address.Item1);
                    port.Add(address.Item2);
                    list.Add(port);
                }
            }
            return list;
        }
    }
}
