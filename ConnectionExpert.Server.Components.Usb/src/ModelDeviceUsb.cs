/*
 * Models one USB instrument in the server's connection tree and derives its VISA and SICL
 * addresses from its own ids and its parent interface unless an address was set. Equivalence
 * ignores those addresses, state comparison includes them, and cloning copies the ids and any set
 * SICL address.
 */
using System;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.ServerComponents.Usb
{
    /// <summary>
    /// A USBTMC instrument, known by vendor id, product id, serial number and USB interface number. Unless set, its
    /// VISA address is "USB0::vid::pid::serial[::n]::INSTR" and its SICL address "usb0[vid::pid::serial[::n]]"
    /// on the parent interface's names (interface number 0 is left out).
    /// </summary>
    public class ModelDeviceUsb : ModelDevice
    {
        /// <summary>
        /// Empty means no address was set, so SiclAddress is built on each read.
        /// </summary>
        private string mSiclAddress = string.Empty;

        public ModelDeviceUsb()
        {
            AgentName = IoAgentModuleUsb.GetAgentId();
            FavoriteConnection = true;
        }

        public string VendorId { get; set; } = string.Empty;

        public string ModelId { get; set; } = string.Empty;

        public string UsbInterfaceNumber { get; set; } = "0";

        public override string VisaName
        {
            get { return string.IsNullOrEmpty(base.VisaName) ? BuildVisaAddress() : base.VisaName; }
            set { base.VisaName = value; }
        }

        public override string SiclAddress
        {
            get { return string.IsNullOrEmpty(mSiclAddress) ? BuildSiclAddress() : mSiclAddress; }
            // Null is stored as empty, so assigning null falls back to the built address.
            set { mSiclAddress = value ?? string.Empty; }
        }

        /// <summary>Forgets a set SICL address so that it is built from the parent again.</summary>
        public void ClearDeviceSiclAddress()
        {
            mSiclAddress = string.Empty;
        }

        private string UsbId()
        {
            var id = string.Format("{0}::{1}::{2}", VendorId, ModelId, SerialNumber);
            // Example: vendor 1, product 2, serial S and interface 3 give 1::2::S::3; interface 0
            // or empty gives 1::2::S.
            return string.IsNullOrEmpty(UsbInterfaceNumber) || UsbInterfaceNumber == "0" ? id : id + "::" + UsbInterfaceNumber;
        }

        public string BuildVisaAddress()
        {
            var parent = Parent as ModelInterface;
            // Without a ModelInterface parent or its id, USB0 is used; for example,
            // USB0::1::2::S::INSTR.
            var intf = parent != null && !string.IsNullOrEmpty(parent.VisaInterfaceId) ? parent.VisaInterfaceId : "USB0";
            // No vendor id means no address at all.
            return string.IsNullOrEmpty(VendorId) ? string.Empty : string.Format("{0}::{1}::INSTR", intf, UsbId());
        }

        public string BuildSiclAddress()
        {
            var parent = Parent as ModelInterface;
            var intf = parent != null && !string.IsNullOrEmpty(parent.SiclInterfaceId) ? parent.SiclInterfaceId : "usb0";
            return string.IsNullOrEmpty(VendorId) ? string.Empty : string.Format("{0}[{1}]", intf, UsbId());
        }

        public override bool IsEquivalent(ModelElement element)
        {
            var other = element as ModelDeviceUsb;
            // Vendor and product ids match ignoring case, serial numbers match exactly, and a null
            // interface number counts as 0.
            return other != null
                && string.Equals(VendorId, other.VendorId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(ModelId, other.ModelId, StringComparison.OrdinalIgnoreCase)
                && SerialNumber == other.SerialNumber
                && (UsbInterfaceNumber ?? "0") == (other.UsbInterfaceNumber ?? "0");
        }

        public override bool IsSameState(ModelElement element)
        {
            var other = element as ModelDeviceUsb;
            // Compares the addresses as read, which may be built, so the same device under
            // differently named parents is not in the same state.
            return base.IsSameState(element) && other != null && IsEquivalent(other)
                && VisaName == other.VisaName && SiclAddress == other.SiclAddress;
        }

        public override ModelElement Clone()
        {
            var element = new ModelDeviceUsb();
            CopyDataTo(element);
            return element;
        }

        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);
            var toCopy = element as ModelDeviceUsb;
            if (toCopy == null)
            {
                return;
            }
            toCopy.VendorId = VendorId;
            toCopy.ModelId = ModelId;
            toCopy.UsbInterfaceNumber = UsbInterfaceNumber;
            // Copies the field, not the property, so a clone keeps building its SICL address when
            // this device does.
            toCopy.mSiclAddress = mSiclAddress;
        }
    }
}
