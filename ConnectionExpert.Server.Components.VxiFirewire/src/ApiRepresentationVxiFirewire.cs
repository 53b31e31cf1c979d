/*
 * Builds the parameter dictionaries that describe a VXI FireWire interface and device, copying
 * model values into MetaDictionary entries under fixed key names. The interface dictionary starts
 * from the module's interface record and then adds the model's own settings. The device dictionary
 * uses the shared key names from ApiConstantsVxiFirewire.
 */
using System;
using System.Collections.Generic;

using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.VxiFirewire
{
    public class ApiRepresentationVxiFirewire
    {
        public static IMetaDictionary MakeInterfaceParameters(
            IoAgentModuleVxiFirewire module,
            ModelInterfaceVxiFirewire intfc)
        {
            IMetaDictionary parameters = new MetaDictionary();
            // Every property of the module's record is copied first, so any assignment below that
            // uses the same key replaces the copied value.
            InterfaceDataRecord rep = module.CreateInterfaceRepresentation(intfc);
            foreach (string name in rep.GetAllPropertyNames())
                parameters[name] = rep.GetProperty(name);
            // DeviceIdentifier and VisaName, set further down, both hold the VISA interface id.
            parameters["DeviceIdentifier"] = intfc.VisaInterfaceId;
            parameters["LU"] = intfc.LogicalUnit;
            parameters["VmeBto"] = intfc.VmeBusTimeout;
            parameters["VmeBusReqLvl"] = intfc.VmeBusRequestLevel;
            parameters["UseAllExtendedMem"] = intfc.UseAllOfA24A32;
            parameters["ExtClockEnable"] = intfc.EnableExternalClock;
            parameters["ExtTrigInLevel"] = intfc.ExternalTrigInLevel;
            parameters["ExtTrigInLogicFamily"] = intfc.ExternalTrigInLogicFamily;
            parameters["ExtTrigOutPolarity"] = intfc.TriggerOutPolarity;
            parameters["ExtTrigInPolarity"] = intfc.TriggerInPolarity;
            parameters["CageIdLo"] = intfc.CageIdLo;
            parameters["CageIdHi"] = intfc.CageIdHi;
            parameters["RsrcMngrDelay"] = intfc.ResourceManagerDelay;
            parameters["VisaName"] = intfc.VisaInterfaceId;
            parameters["Name"] = intfc.SiclInterfaceId;
            parameters["LU"] = intfc.LogicalUnit;
            parameters["Interface"] = intfc.TulipDriverName;
            return parameters;
        }

        /// <summary>
        /// Device keys other than DeviceIdentifier come from ApiConstantsVxiFirewire, so readers
        /// can look them up by those constants.
        /// </summary>
        public static IMetaDictionary MakeDeviceParameters(
            ModelDeviceVxiFirewire device)
        {
            IMetaDictionary parameters = new MetaDictionary();
            parameters["DeviceIdentifier"] = device.VisaName;
            parameters[ApiConstantsVxiFirewire.VxiSymName] = device.VxiSymName;
            parameters[ApiConstantsVxiFirewire.VxiLogicalAddress] = device.VxiLogicalAddress;
            parameters[ApiConstantsVxiFirewire.VxiBus] = device.VxiBus;
            parameters[ApiConstantsVxiFirewire.VxiCage] = device.VxiCage;
            return parameters;
        }

        /// <summary>
        /// Turns each address pair into a two-element MetaList and keeps the input order.
        /// </summary>
        private static IMetaList MakeUsedAddresss(List<Tuple<int, int>> usedAddresses)
        {
            MetaList payload = new MetaList();
            foreach (var address in usedAddresses)
            {
                // Only pairs whose first item is between 0 and 31 inclusive are kept; for example
                // (5, 7) becomes [5, 7], while (32, 1) or (-1, 0) is skipped.
                if (address.Item1 >= 0 && address.Item1 <= 31)
                {
                    MetaList addressPair = new MetaList();
                    addressPair.Add(address.Item1);
                    addressPair.Add(address.Item2);
                    payload.Add(addressPair);
                }
            }
            return payload;
        }

    }
}
