namespace ConnectionExpert.Server.Components.SDI
{
    using ConnectionExpert.DataContracts;
    using ConnectionExpert.Server.Framework;

    /// <summary>
    /// Sdi Instrument extension converter
    /// </summary>
    public class SdiInstrumentExtensionConverter : IInstrumentExtensionConverter
    {
        /// <summary>
        /// Converts module device to data contracts data packages
        /// </summary>
        /// <param name="device">The kind of device</param>
        /// <returns>Data packages</returns>
        public InstrumentDataPackage Convert(ModelDevice device)
        {
            var package = new InstrumentSdiDataPackage();

            package.IsSdi = !string.IsNullOrEmpty(device.ElementType) 
                && device.ElementType == "SDI" ? true : false;

            return package;
        }
    }
}
