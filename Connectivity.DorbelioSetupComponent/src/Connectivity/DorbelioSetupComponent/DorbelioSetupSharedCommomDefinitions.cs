namespace Connectivity.DorbelioSetupComponent
{
    internal sealed class DorbelioSetupSharedCommomDefinitions
    {
        /// <summary>
        /// Define DorbelioDirectory enumerator to retrieve the correct directory corresponding to the the particular IOLibSuite installation.
        /// </summary>
        public enum DorbelioDirectory
        {
            /// <summary>
            /// Returns the root "Installation" directory.
            /// </summary>
            INSTALL = 0,

            /// <summary>
            /// Returns the root "Installation" directory with the 32 bit extension.
            /// </summary>
            INSTALL_32,

            /// <summary>
            /// Returns the "Data" directory.
            /// </summary>
            DATA,

            /// <summary>
            /// Returns the "IntfCfg" directory.
            /// </summary>
            INTFCFG,

            /// <summary>
            /// Returns the "Drivers" directory.
            /// </summary>
            DRIVERS,

            /// <summary>
            /// Returns the "Drivers" directory with the 32 bit extension.
            /// </summary>
            DRIVERS_32,

            /// <summary>
            /// Returns the root "Bin" directory.
            /// </summary>
            BIN,

            /// <summary>
            /// Returns the root "Bin" directory with the 32 bit extension.
            /// </summary>
            BIN_32,

            /// <summary>
            /// Returns the "CustomIOAgents" directory.
            /// </summary>
            CUSTOMIOAGENTS,

            /// <summary>
            /// Returns the root "CustomUIAgents" directory.
            /// </summary>
            CUSTOMUIAGENTS
        }

        /// <summary>
        /// Defined various style of version.
        /// </summary>
        public enum DorbelioVersionStyles
        {
            /// <summary>
            /// Old style of version used in retrieve "32" or "64" in version.
            /// </summary>
            LEGACY_STYLE,

            /// <summary>
            /// Version used for more advanced release version
            /// </summary>
            CURRENT_STYLE,

            /// <summary>
            /// Version used only used for returning number of version.
            /// </summary>
            NUMERIC_STYLE
        }

        /// <summary>
        /// Status code Key
        /// </summary>
        internal const string DorbelioStatusCodeKey = "dorbelioStatusCode";

        /// <summary>
        /// Dorbelio Connection expert view key
        /// </summary>
        internal const string DorbelioConnectionExpertViewKey = "dorbelioConnectionExpertView";

        /// <summary>
        /// Dorbelio Version key
        /// </summary>
        internal const string DorbelioVersionKey = "dorbelioVersion";

        /// <summary>
        /// Dorbelio path Key
        /// </summary>
        internal const string DorbelioPathKey = "dorbelioPath";

        /// <summary>
        /// Remove configured devices VISA Interface id Key
        /// </summary>
        internal const string RemoveConfiguredDevices_VisaInterfaceIdKey = "RemoveConfiguredDevices_VisaInterfaceId";

        /// <summary>
        /// Remove configured devices remove interface key
        /// </summary>
        internal const string RemoveConfiguredDevices_IsRemoveInterfaceKey = "RemoveConfigredDevices_IsRemoveInterface";

        /// <summary>
        /// Is Interface Present Key
        /// </summary>
        internal const string IsInterfacePresentKey = "IsInterfacePersent";

        /// <summary>
        /// Remote IO Server control autostart key
        /// </summary>
        internal const string RemoteIoServerControl_AutoStartKey = "RemoteIoServer_AutoStart";

        /// <summary>
        /// Add or update alias visa address key
        /// </summary>
        internal const string AddOrUpdateAlias_VisaAddressKey = "AddOrUpdateAlias_VisaAddressKey";

        /// <summary>
        /// Add or update alias SICL address key
        /// </summary>
        internal const string AddOrUpdateAlias_SiclAddressKey = "AddOrUpdateAlias_SiclAddressKey";

        /// <summary>
        /// Add or update alias alias name key
        /// </summary>
        internal const string AddOrUpdateAlias_AliasNameKey = "AddOrUpdateAlias_AliasNameKey";

        /// <summary>
        /// Remove alias alias name key
        /// </summary>
        internal const string RemoveAlias_AliasNameKey = "RemoveAlias_AliasNameKey";

        /// <summary>
        /// Get all aliases key
        /// </summary>
        internal const string GetAllAliasesKey = "GetAllAliasesKey";

        /// <summary>
        /// Set attribute visa address key
        /// </summary>
        internal const string SetAttribute_VisaAddressKey = "SetAttribute_VisaAddressKey";

        /// <summary>
        /// Set attribute attribute name key
        /// </summary>
        internal const string SetAttribute_AttributeNameKey = "SetAttribute_AttributeNameKey";

        /// <summary>
        /// Set attriture attribute value key
        /// </summary>
        internal const string SetAttribute_ValueKey = "SetAttribute_ValueKey";

        /// <summary>
        /// Get attribute visa address key
        /// </summary>
        internal const string GetAttribute_VisaAddressKey = "GetAttribute_VisaAddressKey";

        /// <summary>
        /// Get attribute attribute name key
        /// </summary>
        internal const string GetAttribute_AttributeNameKey = "GetAttribute_AttributeNameKey";

        /// <summary>
        /// Get attribute attribute value key
        /// </summary>
        internal const string GetAttribute_ValueKey = "GetAttribute_ValueKey";

        /// <summary>
        /// Add localhost lan device remote name key
        /// </summary>
        internal const string AddLocalhostLanDevice_RemoteNameKey = "AddLocalhostLanDevice_RemoteNameKey";

        /// <summary>
        /// Add localhost lan device manufacturer key
        /// </summary>
        internal const string AddLocalhostLanDevice_ManufacturerKey = "AddLocalhostLanDevice_ManufacturerKey";

        /// <summary>
        /// Add localhost lan device model number key
        /// </summary>
        internal const string AddLocalhostLanDevice_ModelNumberKey = "AddLocalhostLanDevice_ModelNumberKey";

        /// <summary>
        /// Add localhost lan device serial number key
        /// </summary>
        internal const string AddLocalhostLanDevice_SerialNumberKey = "AddLocalhostLanDevice_SerialNumberKey";

        /// <summary>
        /// Add localhost lan device firmware revision key
        /// </summary>
        internal const string AddLocalhostLanDevice_FirmwareRevisionKey = "AddLocalhostLanDevice_FirmwareRevisionKey";

        /// <summary>
        /// Get specific non config key
        /// </summary>
        internal const string GetSpecificNonConfigKey = "GetSpecificNonConfigKey";

        /// <summary>
        /// GetConnectionExpertUiName
        /// </summary>
        internal const string GetConnectionExpertUiNameValue = "GetConnectionExpertUiName";

        /// <summary>
        /// GetDiscoveryServiceName
        /// </summary>
        internal const string GetDiscoveryServiceNameValue = "GetDiscoveryServiceName";

        /// <summary>
        /// GetDorbelioVersion method
        /// </summary>
        internal const string GetDorbelioVersion_Method = "DorbelioSetupGetDorbelioVersion_Method";

        /// <summary>
        /// GetDorbelioPath method
        /// </summary>
        internal const string GetDorbelioPath_Method = "DorbelioSetupGetDorbelioPath_Method";

        /// <summary>
        /// IsInterfacePresent method
        /// </summary>
        internal const string IsInterfacePresent_Method = "IsInterfacePresent_Method";

        /// <summary>
        /// RemoteIoServerControl method
        /// </summary>
        internal const string RemoteIoServerControl_Method = "RemoteIoServerControl_Method";

        /// <summary>
        /// AddOrUpdateAlias method
        /// </summary>
        internal const string AddOrUpdateAlias_Method = "AddOrUpdateAlias_Method";

        /// <summary>
        /// RemoveAlias method
        /// </summary>
        internal const string RemoveAlias_Method = "RemoveAlias_Method";

        /// <summary>
        /// GetAllAliases method
        /// </summary>
        internal const string GetAllAliases_Method = "GetAllAliases_Method";

        /// <summary>
        /// SetAttribute method
        /// </summary>
        internal const string SetAttribute_Method = "SetAttribute_Method";

        /// <summary>
        /// GetAttribute method
        /// </summary>
        internal const string GetAttribute_Method = "GetAttribute_Method";

        /// <summary>
        /// AddLocalhostLanDevice method
        /// </summary>
        internal const string AddLocalhostLanDevice_Method = "AddLocalhostLanDevice_Method";

        /// <summary>
        /// GetSpecificNonConfigKeyValue method
        /// </summary>
        internal const string GetSpecificNonConfigKeyValue_Method = "GetSpecificNonConfigKeyValue_Method";

        /// <summary>
        /// Default Manufacturer name
        /// </summary>
        internal const string ManufacturerName_Default = "Keysight Technologies";

        /// <summary>
        /// No Data From Data Store message
        /// </summary>
        internal const string NoDataFromDataStoreMessage = "No data received from data store.";

        /// <summary>
        /// No Request Data message
        /// </summary>
        internal const string NoRequestedDataMessage = "No requested data received.";

        /// <summary>
        /// internal exception message
        /// </summary>
        internal const string ExceptionOccurredMessage = "Exception occurred: ";

        /// <summary>
        /// Error no version info message
        /// </summary>
        internal const string ErrorVersionQueryMessage = "No version information.";

        /// <summary>
        /// Error no path info message
        /// </summary>
        internal const string ErrorDorbelioPathQueryMessage = "No path information.";

        /// <summary>
        /// Error no model info message
        /// </summary>
        internal const string ErrorNoModelMessage = "No Model Information.";

        /// <summary>
        /// Error no alias find message
        /// </summary>
        internal const string ErrorNoAliasMessage = "No Alias Information";

        /// <summary>
        /// Error attribute read only message
        /// </summary>
        internal const string ErrorAttributeReadOnlyMessage = "The attribute is read only";

        /// <summary>
        /// Error attribute not readable message
        /// </summary>
        internal const string ErrorAttributeNotReadableMessage = "The attribute is not readable";
    }
}
