/*
 * Builds the key/value parameter sets that describe a remote GPIB interface and a GPIB device. The
 * interface set holds the VISA interface id under DeviceIdentifier plus every property of the
 * record the agent module creates for that interface. The device set holds the device's VISA name
 * and the addresses already used on its interface.
 */
using System.Collections.Generic;

namespace ConnectionExpert.Server.Components.RemoteGpib
{
    public class ApiRepresentationGpibRemote
    {
        public static ConnectionExpert.Framework.IMetaDictionary MakeInterfaceParameters(IoAgentModuleGpibRemote module, ModelInterfaceGpibRemote intf)
        {
            var mdict = new ConnectionExpert.Framework.MetaDictionary();
            mdict["DeviceIdentifier"] = intf.VisaInterfaceId;

            var infoRecord = module.CreateInterfaceRepresentation(intf);

            foreach (var pName in infoRecord.GetAllPropertyNames())
            {
                mdict[pName] = infoRecord.GetProperty(pName);
            }

            return mdict;
        }


        public static ConnectionExpert.Framework.IMetaDictionary MakeDeviceParameters(Server.Components.GPIB.ModelDeviceGpib device, List<string> usedAddresses)
        {
            var mdict = new ConnectionExpert.Framework.MetaDictionary();

            // Each used address is wrapped in its own one-item list before it is stored.
            var usedList = MakeUsedAddresses(usedAddresses);

            mdict["UsedAddressesOnThisInterface"] = usedList;
            mdict["DeviceIdentifier"] = device.VisaName;

            return mdict;
        }


        /// <summary>
        /// The input order is kept: ["3","7"] becomes [["3"],["7"]], and an empty list gives an
        /// empty outer list.
        /// </summary>
        private static ConnectionExpert.Framework.IMetaList MakeUsedAddresses(List<string> usedAddresses)
        {
            var retlist = new ConnectionExpert.Framework.MetaList();
            foreach (var addy in usedAddresses)
            {
                var curAddy = new ConnectionExpert.Framework.MetaList();
                curAddy.Add(addy);
                retlist.Add(curAddy);
            }

            return retlist;
        }
    }
}
