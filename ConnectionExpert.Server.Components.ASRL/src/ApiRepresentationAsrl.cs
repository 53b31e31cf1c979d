/*
 * Builds the name/value parameter set shown for a serial port or instrument when adding or
 * editing. It starts with a DeviceIdentifier entry holding the element's VISA id, then copies in
 * every property of the agent's persisted record, which overwrites any entry of the same name.
 */
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.ASRL
{
    /// <summary>The name/value parameters of a serial interface or instrument for manual add and edit.</summary>
    public class ApiRepresentationAsrl
    {
        public static IMetaDictionary MakeInterfaceParameters(IoAgentModuleAsrl module, ModelInterfaceAsrl intf)
        {
            var parameters = new MetaDictionary { { "DeviceIdentifier", intf.VisaInterfaceId } };
            AddAll(parameters, module.CreateInterfaceRepresentation(intf));
            return parameters;
        }

        public static IMetaDictionary MakeDeviceParameters(IoAgentModuleAsrl module, ModelDeviceAsrl device)
        {
            var parameters = new MetaDictionary { { "DeviceIdentifier", device.VisaName } };
            AddAll(parameters, module.CreateDeviceRepresentation(device));
            return parameters;
        }

        private static void AddAll(MetaDictionary parameters, ConfigDataRecord record)
        {
            foreach (string propertyName in record.GetAllPropertyNames())
            {
                parameters[propertyName] = record.GetProperty(propertyName);
            }
        }
    }
}
