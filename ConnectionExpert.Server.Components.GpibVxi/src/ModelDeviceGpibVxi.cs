/*
 * Models a VXI instrument reached through a GPIB-VXI interface, holding its VXI identity and
 * address fields. The VISA address is built from the parent ModelInterfaceGpibVxi and the device's
 * logical address. IsEquivalent compares the parent id and the VXI identity fields. IsSameState
 * adds logical address, bus, slot and auto-id to the base state check. Clone builds a default
 * instance and overwrites it through CopyDataTo.
 */
using System;
using ConnectionExpert.Framework;
using ConnectionExpert.Native;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.GpibVxi
{
    public class ModelDeviceGpibVxi : ModelDevice
    {
        public int VxiLogicalAddress { get; set; }

        public int VxiBus { get; set; }

        public int VxiSlotNumber { get; set; }

        public int VxiManufId { get; set; }

        public string VxiModelCode { get; set; }

        public int VxiDevClass { get; set; }

        public int VxiMainFrameLa { get; set; }

        public bool VxiAutoIdEnable { get; set; }

        public ModelDeviceGpibVxi()
            : base()
        {
            AgentName = IoAgentModuleGpibVxi.GetAgentId();
            VxiLogicalAddress = 0;
            VxiSlotNumber = 0;
            VxiBus = 0;
            VxiManufId = 4095;
            // The model code is text rather than a number, so IsEquivalent compares it as an exact
            // string: "0x140" and "0X140" count as different devices.
            VxiModelCode = "0x140";
            VxiDevClass = 3;
            VxiMainFrameLa = 0;
            VxiAutoIdEnable = true;
            FavoriteConnection = true;
        }


        /// <summary>
        /// For example, a parent VisaInterfaceId of "GPIB-VXI0" and logical address 24 give
        /// "GPIB-VXI0::24::INSTR". A missing parent, or a parent of another type, yields an empty
        /// string instead of an exception.
        /// </summary>
        public string BuildVisaAddress()
        {
            string visaAddress = string.Empty;

            ModelInterfaceGpibVxi intfc = this.Parent as ModelInterfaceGpibVxi;

            if (intfc != null)
            {
                visaAddress = string.Format("{0}::{1}::INSTR",
                    intfc.VisaInterfaceId, this.VxiLogicalAddress);
            }
            return visaAddress;

        }

        public override string SiclAddress
        {
            get { return string.Empty; }
        }

        public override string InstrumentKey
        {
            get
            {
                // Trimming and lowercasing makes " ABC12" and "abc12" produce the same key.
                // SerialNumber must be non-null here or Trim throws.
                string serialNumber = this.SerialNumber.Trim().ToLowerInvariant();

                string key = InstrumentIdHelper.GenerateInstrumentId
                    (Manufacturer, ModelNumber, serialNumber, PersistentId);

                return key;
            }
        }
        /// <summary>
        /// Reads only the arguments, not this instance. For example, VisaName "GPIB-VXI0" and slot
        /// 3 give "GPIB-VXI0::slot:3". A null argument throws.
        /// </summary>
        public string CreateSerialNumber
            (ModelInterfaceGpibVxi intfc,
            ModelDeviceGpibVxi device)
        {
            string visaName = string.Format(
                "{0}::slot:{1:d}", intfc.VisaName, device.VxiSlotNumber);

            return visaName;
        }

        public override bool IsEquivalent(ModelElement element)
        {
            ModelDeviceGpibVxi otherDevice = element as ModelDeviceGpibVxi;

            // The base comparison and VxiAutoIdEnable are left out, so devices that differ only in
            // auto-id or base data still count as equivalent.
            bool same = otherDevice != null
                && ParentId == otherDevice.ParentId
                && VxiSlotNumber == otherDevice.VxiSlotNumber
                && VxiManufId == otherDevice.VxiManufId
                && VxiModelCode == otherDevice.VxiModelCode
                && VxiMainFrameLa == otherDevice.VxiMainFrameLa
                && VxiLogicalAddress == otherDevice.VxiLogicalAddress
                && VxiDevClass == otherDevice.VxiDevClass
                && VxiBus == otherDevice.VxiBus;

            return same;
        }

        public override bool IsSameState(ModelElement element)
        {
            bool result = base.IsSameState(element);

            bool matchVxi = false;

            ModelDeviceGpibVxi otherDevice = element as ModelDeviceGpibVxi;

            // Manufacturer id, model code, device class and mainframe address play no part in
            // state matching.
            matchVxi = otherDevice != null
                && VxiLogicalAddress == otherDevice.VxiLogicalAddress
                && VxiBus == otherDevice.VxiBus
                && VxiSlotNumber == otherDevice.VxiSlotNumber
                && VxiAutoIdEnable == otherDevice.VxiAutoIdEnable;

            result = result && matchVxi;

            return result;
        }

        public override ModelElement Clone()
        {
            ModelDeviceGpibVxi clone = new ModelDeviceGpibVxi();
            this.CopyDataTo(clone);

            return clone;
        }

        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);

            ModelDeviceGpibVxi device = element as ModelDeviceGpibVxi;

            // A target of another type keeps only the base data copied above.
            if (device == null)
            {
                return;
            }

            device.VxiManufId = VxiManufId;
            device.VxiModelCode = VxiModelCode;
            device.VxiMainFrameLa = VxiMainFrameLa;
            device.VxiLogicalAddress = VxiLogicalAddress;
            device.VxiDevClass = VxiDevClass;
            device.VxiBus = VxiBus;
            device.VxiSlotNumber = VxiSlotNumber;
            device.VxiAutoIdEnable = VxiAutoIdEnable;

        }

    }

}
