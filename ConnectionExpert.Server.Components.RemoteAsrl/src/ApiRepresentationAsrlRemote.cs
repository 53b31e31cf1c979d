/*
 * Builds the metadata dictionaries that describe a remote serial interface and its device.
 * Interface parameters start with the VISA interface id under "DeviceIdentifier", then copy in
 * every property of the record that the agent module creates for that interface. Device parameters
 * pair the device's VISA name with the addresses already in use on its interface.
 */
using System.Collections.Generic;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.RemoteAsrl
{
    public class ApiRepresentationAsrlRemote
    {
        public static IMetaDictionary MakeInterfaceParameters(
            IoAgentModuleAsrlRemote module,
            ModelInterfaceAsrlRemote intf)
        {
            var parameters = new MetaDictionary {{"DeviceIdentifier", intf.VisaInterfaceId}};

            InterfaceDataRecord intfData = module.CreateInterfaceRepresentation(intf);

            foreach (string propertyName in intfData.GetAllPropertyNames())
            {
                parameters[propertyName] = intfData.GetProperty(propertyName);
            }

            return parameters;
        }

        public static IMetaDictionary MakeDeviceParameters(
            ModelDeviceAsrlRemote device,
            List<string> usedAddresses)
        {
            var dict = new MetaDictionary();
            IMetaList mlist = MakeUsedAddresses(usedAddresses);

            dict["UsedAddressesOnThisInterface"] = mlist;
            dict["DeviceIdentifier"] = device.VisaName;

            return dict;
        }

        private static IMetaList MakeUsedAddresses(List<string> usedAddresses)
        {
            var mlist = new MetaList();

            // Each address is wrapped in its own one-item list, so ["A","B"] becomes
            // [["A"],["B"]]. An empty input gives an empty outer list.
            foreach (var address in usedAddresses)
            {
                var item = new MetaList();
                item.Add(address);

                mlist.Add(item);
            }

            return mlist;
        }
    }
}
