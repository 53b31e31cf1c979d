/*
 * Turns USB remote interface and device models into MetaDictionary parameter sets. Interface
 * parameters combine the VISA interface id with every property of the data record that the module
 * builds. Device parameters hold the VISA name and the used addresses, each one wrapped by
 * MakeUsedAddresses.
 */
namespace ConnectionExpert.Server.Components.RemoteUsb
{
    using ConnectionExpert.Framework;
    using ConnectionExpert.Server.Framework;

    using System.Collections.Generic;
    public class ApiRepresentationUsbRemote
    {

        /// <summary>
        /// Make the interface parameters into a dictionary.
        /// </summary>
        public static IMetaDictionary MakeInterfaceParameters(IoAgentModuleUsbRemote module, ModelInterfaceUsbRemote intf)
        {
            MetaDictionary parameters = new MetaDictionary();

            // Set before the record's properties are copied, so a record property named
            // DeviceIdentifier would overwrite this value.
            parameters["DeviceIdentifier"] = intf.VisaInterfaceId;

            InterfaceDataRecord dataRecord = module.CreateInterfaceRepresentation(intf);
            foreach (var key in dataRecord.GetAllPropertyNames())
            {
                parameters[key] = dataRecord.GetProperty(key);
            }

            return parameters;
        }
        /// <summary>
        /// Make the device parameters into a dictionary.
        /// </summary>
        public static IMetaDictionary MakeDeviceParameters(ModelDeviceUsbRemote device, List<string> usedAddresses)
        {
            MetaDictionary parameters = new MetaDictionary();

            // An empty list gives an empty IMetaList; a null list makes the foreach in
            // MakeUsedAddresses throw.
            IMetaList usedAddressesOnThisInterface = MakeUsedAddresses(usedAddresses);

            parameters["UsedAddressesOnThisInterface"] = usedAddressesOnThisInterface;
            parameters["DeviceIdentifier"] = device.VisaName;

            return parameters;
        }

        /// <summary>
        /// Copy the usedAddresses list to an IMetaList object.
        /// </summary>
        static IMetaList MakeUsedAddresses(List<string> usedAddresses)
        {
            MetaList usedAddressList = new MetaList();

            foreach (string usedAddressString in usedAddresses)
            {
                // Each address becomes its own one-element list, so ["a", "b"] yields [["a"],
                // ["b"]] rather than a flat list.
                MetaList usedAddress = new MetaList();
                usedAddress.Add(usedAddressString);

                usedAddressList.Add(usedAddress);
            }

            return usedAddressList;
        }
    }
}
