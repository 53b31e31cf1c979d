// The remote USB instrument element (vendor::product::serial[::interface] as the remote SICL find reports it).
// VISA form USBn::vid::pid::sn::intf::INSTR,
// SICL form <LANName>[vid::pid::sn::intf].
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.RemoteUsb
{
    /// <summary>
    /// A device's identity is its parent plus vendor, model, serial and USB interface number.
    /// IsEquivalent compares that identity, and IsSameState also requires equal addresses and equal
    /// last-known parent names.
    /// </summary>
    public class ModelDeviceUsbRemote : ModelDevice
    {
        public ModelDeviceUsbRemote()
        {
            AgentName = IoAgentModuleUsbRemote.GetAgentId();
            VendorId = string.Empty;
            ModelId = string.Empty;
            // "0" is used as the interface number when the find reports none.
            UsbInterfaceNumber = "0";
            FavoriteConnection = true;
        }

        public string VendorId { get; set; }

        public string ModelId { get; set; }

        public string UsbInterfaceNumber { get; set; }

        /// <summary>
        /// ParentId is part of the identity, so the same USB device seen through two remote
        /// interfaces counts as two elements.
        /// </summary>
        public override bool IsEquivalent(ModelElement element)
        {
            var device = element as ModelDeviceUsbRemote;
            return device != null
                   && ParentId == device.ParentId
                   && VendorId == device.VendorId
                   && ModelId == device.ModelId
                   && SerialNumber == device.SerialNumber
                   && UsbInterfaceNumber == device.UsbInterfaceNumber;
        }

        public override bool IsSameState(ModelElement element)
        {
            var sameState = base.IsSameState(element);
            var device = element as ModelDeviceUsbRemote;
            // The base state check must agree too, so a difference in base fields alone already
            // makes the states differ.
            var same = device != null && IsEquivalent(element)
                       && VisaName == device.VisaName
                       && SiclAddress == device.SiclAddress
                       && LastKnownParentVisaName == device.LastKnownParentVisaName
                       && LastKnownParentSiclInterfaceId == device.LastKnownParentSiclInterfaceId;
            return sameState && same;
        }

        public override ModelElement Clone()
        {
            var element = new ModelDeviceUsbRemote();
            CopyDataTo(element);
            return element;
        }

        /// <summary>
        /// For example, parent VisaInterfaceId "USB1", vendor "0x1234", model "0x5678", serial
        /// "SN1" and interface "0" give "USB1::0x1234::0x5678::SN1::0::INSTR". The result is empty
        /// while the parent is not a remote USB interface.
        /// </summary>
        public string BuildVisaAddress()
        {
            var usbInterface = Parent as ModelInterfaceUsbRemote;
            return usbInterface == null ? string.Empty
                : string.Format("{0}::{1}::{2}::{3}::{4}::INSTR", usbInterface.VisaInterfaceId, VendorId, ModelId, SerialNumber, UsbInterfaceNumber);
        }

        /// <summary>
        /// With LANName "lan" and the same values as above, the result is
        /// "lan[0x1234::0x5678::SN1::0]".
        /// </summary>
        public string BuildSiclAddress()
        {
            var usbInterface = Parent as ModelInterfaceUsbRemote;
            return usbInterface == null ? string.Empty
                : string.Format("{0}[{1}::{2}::{3}::{4}]", usbInterface.LANName, VendorId, ModelId, SerialNumber, UsbInterfaceNumber);
        }

        /// <summary>
        /// The base data is copied first. A target of another type gets only that base data.
        /// </summary>
        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);
            var device = element as ModelDeviceUsbRemote;
            if (device == null)
            {
                return;
            }

            device.VendorId = VendorId;
            device.ModelId = ModelId;
            device.UsbInterfaceNumber = UsbInterfaceNumber;
        }
    }
}
