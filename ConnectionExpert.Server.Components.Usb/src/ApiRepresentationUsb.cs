/*
 * Collects a USB interface's parameters into one dictionary: its VISA id under "DeviceIdentifier",
 * then every property of the module's interface record, which overwrites that id if a property has
 * the same name.
 */
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.ServerComponents.Usb
{
  public class ApiRepresentationUsb
    {
        public static IMetaDictionary MakeInterfaceParameters(IoAgentModuleUsb module, ModelInterfaceUsb intf)
        {
            MetaDictionary parameters = new MetaDictionary();
            parameters["DeviceIdentifier"] = intf.VisaInterfaceId;
            InterfaceDataRecord idr = module.CreateInterfaceRepresentation(intf);
            foreach (string name in idr.GetAllPropertyNames())
            {
                parameters[name] = idr.GetProperty(name);
            }
            return parameters;
        }
    }
}
