namespace ConnectionExpert.Server.Components.GpibVxi
{
    /// <summary>
    /// GpibVxi agent's constants that are used by the API interface
    /// </summary>
    public class ApiConstantsGpibVxi
    {
        #region Request Property Names

        /// <summary>
        /// The symbolic name for the device
        /// </summary>
        public const string VxiSymName = "VxiSymName";

        /// <summary>
        /// The physical address that maps to the device
        /// </summary>
        public const string VxiLogicalAddress = "VxiLogicalAddress";

        /// <summary>
        /// The bus number that this device is connected to
        /// </summary>
        public const string VxiBus = "VxiBus";

        /// <summary>
        /// The board slot number that the device is physically inserted into
        /// </summary>
        public const string VxiSlotNumber = "VxiSlotNumber";

        /// <summary>
        /// Manufacturer's ID number
        /// </summary>
        public const string VxiManufId = "VxiManufId";

        /// <summary>
        /// The VXI model identification number
        /// </summary>
        public const string VxiModelCode = "VxiModelCode";

        /// <summary>
        /// VXI Class code
        /// </summary>
        public const string VxiDevClass = "VxiDevClass";

        /// <summary>
        /// Logical address of the Device Fame which is chassis or cage
        /// </summary>
        public const string VxiMainFrameLa = "VxiMainFrameLa";

        /// <summary>
        /// Flag whether or not Vxi Auto Identify is enabled
        /// </summary>
        public const string VxiAutoIdEnable = "VxiAutoIdEnable";

        #endregion

    }
}
