/*
 * Models the local USB interface on which the USB agent discovers devices by itself; manual adding
 * of devices is refused.
 */
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.ServerComponents.Usb
{
    /// <summary>The one local USB interface (USB0 / usb0) that USBTMC instruments hang on.</summary>
    public class ModelInterfaceUsb : ModelInterface
    {
        public ModelInterfaceUsb()
        {
            AgentName = IoAgentModuleUsb.GetAgentId();
            TulipDriverName = IoAgentModuleUsb.GetTulipDriverName();
            AutoDiscoverDevices = true;
        }

        public override VisaInterfaceType VisaInterfaceType
        {
            get { return VisaInterfaceType.USB; }
        }

        public override bool ManuallyAddingDevicesAllowed
        {
            get { return false; }
        }

        public override bool IsEquivalent(ModelElement element)
        {
            var other = element as ModelInterfaceUsb;
            // Only agent name and VISA interface id decide equivalence; other settings are
            // ignored.
            return other != null && other.AgentName == AgentName && other.VisaInterfaceId == VisaInterfaceId;
        }

        public override ModelElement Clone()
        {
            var element = new ModelInterfaceUsb();
            // No CopyDataTo override here, so the inherited one decides what is copied.
            CopyDataTo(element);
            return element;
        }
    }
}
