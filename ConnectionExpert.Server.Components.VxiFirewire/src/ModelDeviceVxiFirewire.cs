/*
 * Models one instrument found behind a VXI FireWire interface, keeping its VXI location (symbolic
 * name, logical address, bus, cage, slot) alongside the base device data. Its SICL address is
 * built from the parent interface's SICL id and the logical address. Its instrument key is built
 * from manufacturer, model, normalized serial and persistent id. Equivalence matching, state
 * comparison and cloning all cover the VXI fields, and Clone starts from a default instance that
 * CopyDataTo then overwrites.
 */
using ConnectionExpert.Server.Framework;
using System;
using ConnectionExpert.Framework;

#pragma warning disable 1591

namespace ConnectionExpert.Server.Components.VxiFirewire
{
    /// <summary>
    /// Represents an instrument that is connected to a VXI FireWire interface
    /// </summary>
    public class ModelDeviceVxiFirewire : ModelDevice
    {
        /// <summary>
        /// Defaults mark the device as not yet located: slot 0, logical address, bus and cage "0",
        /// and a placeholder symbolic name. It also starts as a favorite connection.
        /// </summary>
        public ModelDeviceVxiFirewire()
        {
            AgentName = IoAgentModuleVxiFirewire.GetAgentId();

            OpenSessionCount = 0;            
            VxiSlotNumber = 0;
            VxiLogicalAddress = "0";
            VxiSymName = "<Unknown>";
            VxiBus = "0";
            VxiCage = "0";
            FavoriteConnection = true;
        }

        public String VxiSymName
        {
            get;
            set;
        }

        public String VxiLogicalAddress
        {
            get;
            set;
        }

        public String VxiBus
        {
            get;
            set;
        }

        public String VxiCage
        {
            get;
            set;
        }

        public int VxiSlotNumber
        {
            get;
            set;
        }

        /// <summary>
        /// Number of sessions open on the device. CopyDataTo copies it, but IsEquivalent and
        /// IsSameState leave it out, so a change in it alone counts as neither a different device
        /// nor a new state.
        /// </summary>
        public int OpenSessionCount
        {
            get;
            set;
        }

        /// <summary>
        /// Joins the parent interface's SICL id and the logical address with a comma, e.g. "vxi"
        /// and "24" give "vxi,24". Without a ModelInterface parent the address is empty.
        /// </summary>
        public override string SiclAddress
        {
            get
            {
                var siclAddress = string.Empty;

                var interf = this.Parent as ModelInterface;
                if (interf != null)
                {
                    siclAddress =
                        String.Format("{0},{1}", interf.SiclInterfaceId, this.VxiLogicalAddress);
                }

                return siclAddress;
            }
        }

        public override string InstrumentKey
        {
            get
            {
                // Trimming and lowercasing the serial makes the key ignore case and surrounding
                // spaces.
                var tempSerial = SerialNumber.Trim().ToLowerInvariant();
                return InstrumentIdHelper.GenerateInstrumentId(Manufacturer, ModelNumber,
                                                               tempSerial, PersistentId);
            }
        }

        /// <summary>
        /// Builds the serial from the given interface and device, not from this instance, e.g. VISA
        /// name "VXI0", slot 3 and cage "0" give "VXI0::slot:3:cage:0". A model containing
        /// "VXI-MXI" at slot -1 gets "VXI0::slot:MXI:cage:0" instead.
        /// </summary>
        public String CreateSerialNumber(ModelInterfaceVxiFirewire intfc, ModelDeviceVxiFirewire device)
        {
            String serial = string.Format("{0}::slot:{1:d}:cage:{2:d}", intfc.VisaName, device.VxiSlotNumber, device.VxiCage);

            if (device.ModelNumber.Contains("VXI-MXI") && device.VxiSlotNumber == -1)
            {
                serial = string.Format("{0}::slot:MXI:cage:{2:d}", intfc.VisaName, device.VxiSlotNumber, device.VxiCage);
            }

            return serial;
        }

        /// <summary>
        /// Identity match: the VISA name, model, serial, manufacturer and every VXI location field
        /// must all be equal.
        /// </summary>
        public override bool IsEquivalent(ModelElement element)
        {
            var tmp = element as ModelDeviceVxiFirewire;
            return tmp != null &&
                (VisaName == tmp.VisaName &&
                    ModelNumber == tmp.ModelNumber &&
                    SerialNumber == tmp.SerialNumber &&
                    Manufacturer == tmp.Manufacturer &&
                    VxiSlotNumber == tmp.VxiSlotNumber &&
                    VxiSymName == tmp.VxiSymName &&
                    VxiLogicalAddress == tmp.VxiLogicalAddress &&
                    VxiBus == tmp.VxiBus &&
                    VxiCage == tmp.VxiCage);
        }

        public override bool IsSameState(ModelElement element)
        {
            var result = base.IsSameState(element);
            bool same = false;
            var tmp = element as ModelDeviceVxiFirewire;
            same = tmp != null &&
                   (VxiSymName == tmp.VxiSymName &&
                    VxiLogicalAddress == tmp.VxiLogicalAddress &&
                    VxiBus == tmp.VxiBus &&
                    VxiCage == tmp.VxiCage &&
                    VxiSlotNumber == tmp.VxiSlotNumber);

            return result && same;
        }

        public override ModelElement Clone()
        {
            var newMdo = new ModelDeviceVxiFirewire();
            this.CopyDataTo(newMdo);
            return newMdo;
        }

        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);
            var newMdo = element as ModelDeviceVxiFirewire;
            if (newMdo == null)
            {
                return;
            }
            newMdo.OpenSessionCount = this.OpenSessionCount;
            newMdo.VxiSymName = this.VxiSymName;
            newMdo.VxiLogicalAddress = this.VxiLogicalAddress;
            newMdo.VxiBus = this.VxiBus;
            newMdo.VxiCage = this.VxiCage;
            newMdo.VxiSlotNumber = this.VxiSlotNumber;
        }
    }
}

#pragma warning restore 1591
