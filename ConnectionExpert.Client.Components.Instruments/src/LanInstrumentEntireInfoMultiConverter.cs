/*
 * Supplies the LAN banner for the base converter, which calls this only when at least two values
 * arrive; the binding must supply three, because values[2] is read here.
 */
namespace ConnectionExpert.Client.Components.Instruments
{
    using Connectivity.Common;
    using ConnectionExpert.Framework;

    /// <summary>
    /// Multiple value converter for formating entire name of instrument.
    /// </summary>
    public class LanInstrumentEntireInfoMultiConverter : EntireInformationMultiConverter
    {
        /// <summary>
        /// Generates the banner.
        /// </summary>
        /// <param name="values">The values.</param>
        /// <returns>The formatted banner.</returns>
        protected override string GenerateBanner(object[] values)
        {
            var ip = values[0].ToString();
            var interfaceName = values[1].ToString();
            var deviceName = values[2].ToString();
            var viewStr = string.Empty;
            // Only when both address and device name are unknown does the banner drop them for the
            // unknown marker; the interface name is still shown after the connector.
            if (ip == KnownConstants.DisplayState_Unknown && deviceName == KnownConstants.DisplayState_Unknown)
            {
                viewStr = KnownConstants.DisplayState_Unknown.Combine(Connector).Combine(interfaceName);
            }
            else
            {
                // Otherwise the address, interface and device are joined in that order, each
                // separated by Connector.
                viewStr = ip.Combine(Connector).Combine(interfaceName).Combine(Connector).Combine(deviceName);
            }

            return viewStr;
        }
    }
}
