namespace ConnectionExpert.Server.Components.NI488
{
    public sealed class ConfigurationNames
    {
        /// <summary>
        /// Configuration Name to controls frequency of polling for Discovery change
        /// </summary>
        public const string TimedDiscoveryGpibNi488Ms = "GpibNi488.TimedDiscoveryMs";

        /// <summary>
        /// Configuration Name to retrieve the registry path from configuration file
        /// </summary>
        public const string GpibNi488RegistryPath = "GpibNi488.Registry_Path";
    }
}
