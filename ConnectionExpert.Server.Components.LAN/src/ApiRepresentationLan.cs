/*
 * Builds flat key/value dictionaries that describe a TCP/IP interface or device. Each method first
 * sets "DeviceIdentifier" from the model's VISA id or name. It then asks the module for a data
 * record and copies every property of that record into the dictionary. Because the copy runs after
 * "DeviceIdentifier" is set, a record property with that same name would replace it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.LAN
{
    public class ApiRepresentationLan
    {

        public static IMetaDictionary MakeInterfaceParameters(IoAgentModuleTcpip module, ModelInterfaceTcpip intf)
        {
            // The cap counts the first dependent as well, so at most five names are listed before
            // the ellipsis.
            int MaxDependentsShown = 5;

            var dictionary = new MetaDictionary();
            dictionary["DeviceIdentifier"] = intf.VisaInterfaceId;
            var interfaceDataRecord = module.CreateInterfaceRepresentation(intf);
            // These are added to the record before its properties are copied below, so they reach
            // the dictionary along with the module's own properties.
            interfaceDataRecord.AddProperty("HasDependents", intf.HasDependents.ToString());
            var sb = new StringBuilder();
            if (intf.Dependents.Count > 0)
                sb.Append(intf.Dependents[0]);
            if (intf.Dependents.Count > 1)
            {
                // Dependents [a,b,c,d,e,f,g] give "a,b,c,d,e, ...": indexes 1 to 4 are appended,
                // index 5 adds the ellipsis, and later indexes add nothing. No dependents give "".
                // Names are joined by a comma with no space.
                for (int i = 1; i < intf.Dependents.Count; i++)
                {
                    if (i == MaxDependentsShown)
                        sb.Append(", ...");
                    else if (i < MaxDependentsShown)
                    {
                        sb.Append(",");
                        sb.Append(intf.Dependents[i]);
                    }
                }
            }
            interfaceDataRecord.AddProperty("Dependents", sb.ToString());


            foreach (string parameterName in interfaceDataRecord.GetAllPropertyNames())
                dictionary[parameterName] = interfaceDataRecord.GetProperty(parameterName);
            return dictionary;
        }


        public static IMetaDictionary MakeDeviceParameters(IoAgentModuleTcpip module, ModelDeviceTcpip device, List<Tuple<int, int>> usedAddresses)
        {
            var dictionary = new MetaDictionary();
            dictionary["DeviceIdentifier"] = device.VisaName;
            var deviceDataRecord = module.CreateDeviceRepresentation(device);
            foreach (string parameterName in deviceDataRecord.GetAllPropertyNames())
            {
                dictionary[parameterName] = deviceDataRecord.GetProperty(parameterName);
            }
            return dictionary;
        }
    }
}
