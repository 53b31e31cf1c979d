using ConnectionExpert.Client.InstrumentShared;
using System;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class GpibVxiInstrumentMetadata : GpibInstrumentMetadata
    {
        /// <summary>
        /// VXI interface to use - corresponds to visa address VXI[n] syntax.
        /// </summary>
        public int VxiBus { get; set; }

        /// <summary>
        /// Regional manufacturers ID of the device.
        /// </summary>
        public int VxiManufId { get; set; }

        /// <summary>
        /// Registered model code of the device. This value can be found in the VXI Resource 
        /// Manager's Type feature. 
        /// VXI ((GPIB-VXI) instruments have 4-hexdigit (4095 max) model codes, 
        /// PXI ((GPIB-VXI) instruments have 8-hexdigit (268435455 max) model codes.
        /// </summary>
        public string VxiModelCode { get; set; }

        /// <summary>
        ///  Device class of the instrument sconfigured to use the open source drivers.
        /// </summary>
        public int VxiDevClass { get; set; }

        /// <summary>
        /// Logical address of the mainframe where this device is installed.
        /// </summary>
        public int VxiMainFrameLa { get; set; }

        /// <summary>
        /// Logical address of the instrument configured to use the open source drivers.
        /// </summary>
        public int VxiLogicalAddress { get; set; }

        /// <summary>
        /// The physical slot for a instrument.
        /// If the mainframe does not support reading their slot, it will be -1
        /// </summary>
        public int VxiSlotNumber { get; set; }

        /// <summary>
        /// Re-Id instrument by using ether one of the Id value - ManufId, ModelCode, DevClass, ModelCode, SlotNumber.
        /// </summary>
        public Boolean VxiAutoIdEnable { get; set; }

        public int SlotNumber { get; set; }
    }
}
