/*
 * Holds the fixed text that callers share for parameter keys, remote method names, publication
 * names, action and display values and user-facing labels, all gathered in one static class. Most
 * members are const, so the compiler copies their values into each assembly that references them,
 * and changing one takes effect there only after those assemblies are rebuilt. The DisplayState_
 * members built from ElementDisplayState, and the banner strings at the end, are static readonly
 * instead, so their values are read at run time. Several different names carry identical text (for
 * example "Model", "Updated", "SlotList", "Path"), so code that matches on the value alone cannot
 * tell those names apart.
 */
using System;
using System.IO;
using Keysight.SDI.ACE;

namespace ConnectionExpert.Framework
{
	/// <summary>
	/// A static class: it cannot be instantiated and holds no per-instance state, so each member is
	/// reached as KnownConstants.Name.
	/// </summary>
	public static class KnownConstants
	{
	    #region Named constant definition of exposed class function parameters and class variable
        
		/// <summary>
		/// The verbatim @ prefix changes nothing for any value in this class, since none holds a
		/// backslash or a doubled quote.
		/// </summary>
		public const string Parameter_Id = @"Id";
		/// <summary>
		/// The text sent is "InitiateRescan"; anything matching on it compares against this value,
		/// not against the constant's name.
		/// </summary>
		public const string Public_RefreshAll_Method = @"InitiateRescan";
		public const string StartupArguments = @"StartupArguments";
		public const string VisaAddress_Parameter = @"VisaAddress";
		/// <summary>
		/// The constant's name is singular but its text is plural, "VisaAliases".
		/// </summary>
		public const string VisaAlias_Parameter = @"VisaAliases";
		public const string SiclAddress_Parameter = @"SiclAddress";
		public const string SiclAliases_Parameter = @"SiclAliases";
		public const string AutoDiscovery_Parameter = @"AutoDiscovery";
		public const string ExplicitUserAutoPollOverride_Parameter = @"ExplicitUserAutoPollOverride";
		public const string AutoScan_Parameter = @"AutoScan";
		public const string Manufacturer_Parameter = @"Manufacturer";
		public const string Model_Parameter = @"Model";
		public const string SerialNumber_Parameter = @"SerialNumber";
		public const string Firmware_Parameter = @"Firmware";
		/// <summary>
		/// The key text is "CurrentVerificationState", not "Verified"; code reading the key by
		/// literal must use this value.
		/// </summary>
		public const string Verified_Parameter = @"CurrentVerificationState";
		/// <summary>
		/// The key text drops the "Is" prefix and is "StaticallyDefined".
		/// </summary>
		public const string IsStaticallyDefined_Parameter = @"StaticallyDefined";
		/// <summary>
		/// Written without @; for this text the result is the same string a verbatim literal would
		/// give.
		/// </summary>
		public const string ParentHashKey_Parameter = "ParentHashKey";
		public const string AgentName_Parameter = @"AgentName";
		public const string Description_Parameter = @"Description";
		/// <summary>
		/// The key text is "UniqueInstrumentIdentity".
		/// </summary>
		public const string InstrumentId_Parameter = @"UniqueInstrumentIdentity";
		public const string AddressesIds_Parameter = @"AddressesIds";
		public const string InFavoriteSettings_Parameter = @"InFavoriteSettings";
		public const string PersistentId_Parameter = @"PersistentId";
		public const string Action_Parameter = @"Action";
		/// <summary>
		/// Also written without @; the value is the plain text "IsLan".
		/// </summary>
		public const string IsLan_Parameter = "IsLan";
		public const string IsSdi_Parameter = @"IsSdi";
		/// <summary>
		/// The key text is "DisplayState", which differs from the constant's name.
		/// </summary>
		public const string State_Parameter = @"DisplayState";
		public const string Hidden_Parameter = "Hidden";
		public const string FailedReason_Parameter = @"FailedReason";
		public const string WarningReason_Parameter = @"WarningReason";
		public const string LanHostVisaId_Parameter = @"LanHostVisaId";
        public const string FavoriteConnection_Parameter = @"FavoriteConnection";
		public const string IsFavorite_Parameter = @"IsFavorite";
		public const string InstrumentFavoriteSetting_Parameter = @"InstrumentFavoriteSetting";
        public const string SdiViewName_Parameter = @"SdiViewName";
        /// <summary>
        /// The value ends with a period, so "SdiDevice." + "Name" gives "SdiDevice.Name", and an
        /// exact comparison with "SdiDevice" without the period fails.
        /// </summary>
        public const string SdiDevice_Parameter = @"SdiDevice.";
        public const string Name_Parameter = @"Name";
        public const string Address_Parameter = @"Address";
        public const string Addresses_Parameter = @"Addresses";
        public const string Drivers_Parameter = @"Drivers";
        public const string Aliases_Parameter = @"Aliases";
        /// <summary>
        /// 'Added'
        /// </summary>
        public const string Instrument_Added = @"Added";
        /// <summary>
        /// 'Updated'
        /// </summary>
        public const string Instrument_Updated = @"Updated";
        /// <summary>
        /// 'Deleted'
        /// </summary>
        public const string Instrument_Deleted = @"Deleted";
        /// <summary>
        /// 'Remove_Favorite'
        /// </summary>
        public const string Instrument_RemoveFavorite = @"Remove_Favorite";
        /// <summary>
        /// This value and the next ones repeat their constant names with no change, apart from the
        /// Pxi-prefixed keys noted below.
        /// </summary>
        public const string IsAdvertiseAsAddress_Parameter = @"IsAdvertiseAsAddress";
        public const string IsPxi_Parameter = @"IsPxi";
        public const string PxiMergeToChassis_Parameter = @"PxiMergeToChassis";
        public const string ChassisNumber_Parameter = @"ChassisNumber";
        public const string SlotNumber_Parameter = @"SlotNumber";
        /// <summary>
        /// The bus, device and function keys drop the Pxi prefix: their texts are "BusNumber",
        /// "DeviceNumber" and "FunctionNumber".
        /// </summary>
        public const string PxiBus_Parameter = @"BusNumber";
        public const string PxiDevice_Parameter = @"DeviceNumber";
        public const string PxiFunction_Parameter = @"FunctionNumber";
        /// <summary>
        /// These two values drop the Pxi prefix ("RawModelName", "RawControllerAddress"), while
        /// PxiIsFpgaChassis through PxiChassisID keep it in their text.
        /// </summary>
        public const string PxiRawModelName = @"RawModelName";
        public const string PxiRawControllerAddress = @"RawControllerAddress";
        public const string PxiIsFpgaChassis = @"PxiIsFpgaChassis";
        public const string PxiFpgaChassisState = @"PxiFpgaChassisState";
        public const string PxiChassisID = @"PxiChassisID";
        /// <summary>
        /// The key text is "InterfaceNumber", with no Pxi prefix.
        /// </summary>
        public const string PxiInterfaceNumber = @"InterfaceNumber";
        /// <summary>
        /// The key text is "AddressFormat"; the integer address format constants declared further
        /// down are separate int values, not strings.
        /// </summary>
        public const string PxiAddressFormat_Parameter = @"AddressFormat";

		/// <summary>
		/// These device keys have short, unprefixed texts such as "Visible" and "Endpoints", so in
		/// one shared key/value collection they would match any other key spelled the same way.
		/// </summary>
		public const string PxiDeviceVisible = @"Visible";
		public const string PxiDeviceAddressInfo = @"AddressInfo";
		public const string PxiDeviceOccupiedSlotList = @"OccupiedSlotList";
		public const string PxiDeviceSlotOffset = @"SlotOffset";
		public const string PxiDeviceRepresentChassisAddress = @"RepresentChassisAddress";
		public const string PxiDeviceIsMultiSlotsOccupied = @"IsMultiSlotsOccupied";
		public const string PxiDeviceIsMultiEndpoints =@"IsMultiEndpoints";
		public const string PxiDeviceEndpoints = @"Endpoints";
		public const string PxiDeviceMaxLinkWidth = @"MaxLinkWidth";
		public const string PxiDeviceActualLinkWidth = @"ActualLinkWidth";
		public const string PxiDeviceEndpointIndex = @"EndpointIndex";

		/// <summary>
		/// The text is "AddressData", not the constant's name.
		/// </summary>
		public const string MultiAddressData = @"AddressData";

		/// <summary>
		/// The three address format codes are ints 1, 2 and 3; none of them is 0, so an int field
		/// left at its default of 0 equals none of them.
		/// </summary>
		public const int PxiIBDFAddressFormat = 1;

		public const int PxiBDFAddressFormat = 2;

		public const int PxiCSFAddressFormat = 3;

        
        /// <summary>
        /// This value and the next one are identical to their constant names.
        /// </summary>
        public const string ConnectionExpertUiName = @"ConnectionExpertUiName";
        public const string DiscoveryServiceName = @"DiscoveryServiceName";
		public const string ChassisType_Parameter = @"ChassisType";
		/// <summary>
		/// The key text is "SlotCount", not "Slots".
		/// </summary>
		public const string Slots_Parameter = @"SlotCount";
		public const string ChassisTechnology_Parameter = @"ChassisTechnology";
		public const string SfpPath_Parameter = @"ChassisSfpPath";
		public const string Sfp_Parameter = @"Sfp";
		/// <summary>
		/// The key text is "ChassisParent", without "Number".
		/// </summary>
		public const string ChassisParentNumber_Parameter = @"ChassisParent";
		public const string TriggerBusList_Parameter = @"TriggerBusList";
		public const string TriggerSlotList_Parameter = @"TriggerSlotList";
		public const string PciBusSegmentList_Parameter = @"PciBusSegmentList";
		public const string PciBusNumberList_Parameter = @"PciBusNumberList";
		/// <summary>
		/// Holds "SlotList", the same text as TriggerBusSlotList_Parameter further down, so the two
		/// keys are indistinguishable by value.
		/// </summary>
		public const string SlotList_Parameter = @"SlotList";
		public const string SlotListRaw_Parameter = @"SlotListRaw";
		public const string UsedChassisNumbers_Parameter = @"UsedChassisNumbers";
		/// <summary>
		/// The value is "ChassisControllerAddress", which is also the constant's name; the shelf
		/// manager key below drops the Chassis prefix.
		/// </summary>
		public const string ChassisControllerAddress = @"ChassisControllerAddress";
		public const string ChassisShelfManagerAddress = @"ShelfManagerAddress";
		public const string ChassisDeletable_Parameter = @"Deletable";
		public const string ChassisConnected_Parameter = @"Connected";
		public const string IsIdentifyChassisSupported_Parameter = @"IsIdentifyChassisSupported";
		public const string IsRemoteChassis_Parameter = @"IsRemoteChassis";
		public const string TriggerInformation_Parameter = @"TriggerInformation";
		/// <summary>
		/// The key text is "TriggerBus", without "Number".
		/// </summary>
		public const string TriggerBusNumber_Parameter = @"TriggerBus";
		/// <summary>
		/// The key text is "NumberOfTriggerLines".
		/// </summary>
		public const string TriggerLines_Parameter = @"NumberOfTriggerLines";
		public const string TriggerReservedLines_Parameter = @"ReservedLines";
		public const string TriggerRoutingSrcBuses_Parameter = @"RoutingSrcBuses";
		public const string TriggerRoutingSrcLines_Parameter = @"RoutingSrcLines";
		public const string TriggerClientLabels_Parameter = @"ClientLabels";
		public const string TriggerKCEChangeable_Parameter = @"KCEChangeable";
		/// <summary>
		/// Identical in text to SlotList_Parameter above.
		/// </summary>
		public const string TriggerBusSlotList_Parameter = @"SlotList";
		public const string TriggerErrors_Parameter = @"Errors";
		/// <summary>
		/// A data value rather than a key name, and it contains an underscore that is part of the
		/// text.
		/// </summary>
		public const string TriggerMgrDefaultClientLabel = @"Keysight_Persistent";
		public const string TriggerRoutingSupport_Parameter = @"SupportTrigRouting";
		/// <summary>
		/// The text is "TriggerMgrAPIErrorString".
		/// </summary>
		public const string TriggerMgrAPIError = @"TriggerMgrAPIErrorString";
		/// <summary>
		/// The six PXI manager keys that follow are identical to their constant names.
		/// </summary>
		public const string PXIActiveResourceManager_Parameter = @"PXIActiveResourceManager";
		public const string PXIGenericTriggerManager_Parameter = @"PXIGenericTriggerManager";
		public const string PXIInstalledResourceManagers_Parameter = @"PXIInstalledResourceManagers";
		public const string PXIInstalledGenericTriggerManagers_Parameter = @"PXIInstalledGenericTriggerManagers";
		public const string PXIResourceManagerCustomMode_Parameter = @"PXIResourceManagerCustomMode";
		public const string PXITriggerManagerCustomMode_Parameter = @"PXITriggerManagerCustomMode";
        
        /// <summary>
        /// 'New'
        /// </summary>
        public const string Action_New = @"New";
        
        
        /// <summary>
        /// 'Removed'
        /// </summary>
        public const string Action_Removed = @"Removed";
        
        
        /// <summary>
        /// 'Updated'
        /// </summary>
        public const string Action_Updated = @"Updated";
        
        
        /// <summary>
        /// 'Snapshot'
        /// </summary>
        public const string Action_Snapshot = @"Snapshot";
        
        
        /// <summary>
        /// 'NoAction'
        /// </summary>
        public const string Action_NoAction = @"NoAction";
        
        
        /// <summary>
        /// 'Deleted'
        /// </summary>
        public const string Action_Deleted = @"Deleted";
        
        /// <summary>
        /// These members are static readonly and not const because ElementDisplayState.X.ToString()
        /// is a method call, not a constant expression; they therefore cannot be used as switch
        /// case labels. Enum ToString on a defined member returns that member's name, so
        /// DisplayState_Failed holds "Failed", and renaming an enum member changes this text at run
        /// time.
        /// </summary>
        public static readonly string DisplayState_Disabled = ElementDisplayState.Disabled.ToString();
        public static readonly string DisplayState_ParentDisabled = ElementDisplayState.ParentDisabled.ToString();
        public static readonly string DisplayState_Deleted = ElementDisplayState.Deleted.ToString();
        public static readonly string DisplayState_Failed = ElementDisplayState.Failed.ToString();
        public static readonly string DisplayState_Warning = ElementDisplayState.Warning.ToString();
        public static readonly string DisplayState_Verified = ElementDisplayState.Verified.ToString();
        public static readonly string DisplayState_New = ElementDisplayState.New.ToString();
        /// <summary>
        /// The last of the eight display state strings, each taken from the enum member of the same
        /// name.
        /// </summary>
        public static readonly string DisplayState_Unknown = ElementDisplayState.Unknown.ToString();
        
        /// <summary>
        /// 'On'
        /// </summary>
        public const string FavoriteValue_On = @"On";
        
        /// <summary>
        /// 'Off'
        /// </summary>
        public const string FavoriteValue_Off = @"Off";
        
        /// <summary>
        /// 'Default'
        /// </summary>
        public const string FavoriteValue_Default = @"Default";
        
        /// <summary>
        /// 'NotSet'
        /// </summary>
        public const string FavoriteValue_NotSet = @"NotSet";
        
        /// <summary>
        /// 'Verified'
        /// </summary>
        public const string DisplayStatus_Verified = @"Verified";
        
        /// <summary>
        /// 'Failed'
        /// </summary>
        public const string DisplayStatus_Failed = @"Failed";
        
        /// <summary>
        /// 'Refreshing'
        /// </summary>
        public const string DisplayStatus_Refreshing = @"Refreshing";
        /// <summary>
        /// The device and verification keys in this group are identical to their constant names.
        /// </summary>
        public const string DeviceIdentifier_Parameter = @"DeviceIdentifier";
        public const string DeviceParameters_Parameter = @"DeviceParameters";
        public const string VerifyStatus_Parameter = @"VerifyStatus";
        public const string VerifyDetails_Parameter = @"VerifyDetails";
        public const string VerifyIdentity_Parameter = @"VerifyIdentity";
        /// <summary>
        /// The ElementType_ values below are the texts that go with this key.
        /// </summary>
        public const string ElementType_Parameter = @"ElementType";

        
        /// <summary>
        /// 'Instrument'
        /// </summary>
        public const string ElementType_Instrument = @"Instrument";
        
        
        /// <summary>
        /// 'Chassis'
        /// </summary>
        public const string ElementType_Chassis = @"Chassis";
        
        
        /// <summary>
        /// 'SDI'
        /// </summary>
        public const string ElementType_SDI = @"SDI";
        
        
        /// <summary>
        /// 'Interface'
        /// </summary>
        public const string ElementType_Interface = @"Interface";
        
        
        /// <summary>
        /// 'System'
        /// </summary>
        public const string ElementType_System = @"System";
        
        
        /// <summary>
        /// 'Other'
        /// </summary>
        public const string ElementType_Other = @"Other";
        
        
        /// <summary>
        /// 'PXI-1'
        /// </summary>
        public const string ChassisType_OldPxi = @"PXI-1";
        /// <summary>
        /// "PXI", "PXI-1" and "USBPXI" are all distinct, but they overlap as substrings.
        /// StartsWith("PXI") matches both "PXI" and "PXI-1", and Contains("PXI") also matches
        /// "USBPXI", so only exact comparison separates the three.
        /// </summary>
        public const string ChassisType_Pxi = @"PXI";
        /// <summary>
        /// The text is mixed case, "AXIe", so an ordinal comparison with "AXIE" fails.
        /// </summary>
        public const string ChassisType_Axi = @"AXIe";
        public const string ChassisType_UsbPxi = @"USBPXI";
        public const string ChassisType_Thunderbolt = @"Thunderbolt";
        /// <summary>
        /// These three values are identical to their constant names.
        /// </summary>
        public const string AllInstruments = @"AllInstruments";
        public const string AllChassis = @"AllChassis";
        public const string AllMMI = @"AllMMI";
        /// <summary>
        /// Publication names do not share one pattern: this one is "AceApi_InstrumentChanges",
        /// while others below have no Ace prefix at all.
        /// </summary>
        public const string AceApiInstrumentChanges_Publication = "AceApi_InstrumentChanges";
        public const string AceRemoteDeviceSearchStatus_Publication = @"AceRemoteDeviceSearchStatus";
        /// <summary>
        /// The publication text is "DriverUpdates".
        /// </summary>
        public const string AceDriverUpdateNotifications_Publication = @"DriverUpdates";
        public const string AceAcknowledgment_Publication = @"AceAcknowledgment";
        public const string AceRemoteIoServerStatus_Publication = @"AceRemoteIoServerStatus";
        public const string AcePxiDiscoveryPerformed_Publication = @"AcePxiDiscoveryPerformed";
        public const string AgentAnnouncements_Publication = @"AgentAnnouncements";
        /// <summary>
        /// The publication text is "DiscoveredDeviceChanges".
        /// </summary>
        public const string DiscoveryChanges_Publication = "DiscoveredDeviceChanges";
        /// <summary>
        /// The notification keys differ from their constant names: "DeviceChanges",
        /// "ChassisChanges", "InstrumentsChanges" and "InterfaceChanges".
        /// </summary>
        public const string DeviceNotifications_Parameter = @"DeviceChanges";
        public const string ChassisNotifications_Parameter = @"ChassisChanges";
        public const string InstrumentsNotifications_Parameter = @"InstrumentsChanges";
        public const string InterfaceNotifications_Parameter = @"InterfaceChanges";
        public const string InterfaceThumbs_Parameter = @"InterfaceThumbs";
        public const string VisaInterfaceType_Parameter = @"VisaInterfaceType";
        public const string LuAssignments_Parameter = @"LuAssignments";
        /// <summary>
        /// The assignment key texts are "VisaInterfaceIds" and "SiclInterfaceIds", not the constant
        /// names.
        /// </summary>
        public const string VisaInterfaceIdAssignments_Parameter = @"VisaInterfaceIds";
        public const string SiclInterfaceIdAssignments_Parameter = @"SiclInterfaceIds";
        public const string ManuallyAddableDevices_Parameter = @"ManuallyAddableDevices";
        public const string ManuallyEditableDevices_Parameter = @"ManuallyEditableDevices";

        /// <summary>
        /// 'MessageId'
        /// </summary>
        public const string AgentAnnouncements_MessageId_Parameter = @"MessageId";
        
        
        /// <summary>
        /// 'Context'
        /// </summary>
        public const string AgentAnnouncements_Context_Parameter = @"Context";
        
        
        /// <summary>
        /// 'MessageFormatId'
        /// </summary>
        public const string AgentAnnouncements_MessageFormatId_Parameter = @"MessageFormatId";
        
        
        /// <summary>
        /// 'Parameters'
        /// </summary>
        public const string AgentAnnouncements_Parameters_Parameter = @"Parameters";
        /// <summary>
        /// The list key text is "DiscoveredRemoteDevices"; the remote device keys after it use a
        /// "Remote" prefix in their text.
        /// </summary>
        public const string DiscoveredRemoteDeviceList_Parameter = @"DiscoveredRemoteDevices";
        public const string RemoteDeviceStatusMessage_Parameter = @"RemoteStatusMessage";
        public const string RemoteDeviceHostname_Parameter = @"RemoteHostname";
        public const string RemoteDeviceIpAddress_Parameter = @"RemoteIpAddress";
        public const string RemoteDeviceRemoteSiclName_Parameter = @"RemoteSiclName";
        public const string HostName_Parameter = @"HostName";
        /// <summary>
        /// Method names carry their prefix and casing as part of the text: most use "Ace-", two use
        /// "ACE-", and a later group uses "Ace" with no hyphen. An ordinal comparison treats
        /// "ACE-X" and "Ace-X" as different names.
        /// </summary>
        public const string AceGetInstrumentModelInformation_Method = @"Ace-GetInstrumentModelInformation";
        public const string AceIsTimeForInstrumentInfoUpdateCheck_Method = @"Ace-IsTimeForInstrumentInfoUpdateCheck";
        public const string AceUpdateInstrumentInfoIfNewerAvailable_Method = @"Ace-UpdateInstrumentInfoIfNewerAvailable";
        /// <summary>
        /// Upper-case "ACE-" prefix, unlike the "Ace-" names around it.
        /// </summary>
        public const string AceConfigurationSnapshot_Method = @"ACE-ConfigurationSnapshot";
        public const string AceDoGetInstruments = @"ACE-DoGetInstruments";
        public const string AceGetUsedLus_Method = @"Ace-GetUsedLUs";
        /// <summary>
        /// The value ends in lower-case "ids" ("Ace-GetUsedInterfaceids"); a case-sensitive match
        /// must use this exact casing.
        /// </summary>
        public const string AceGetUsedInterfaceIds_Method = @"Ace-GetUsedInterfaceids";
        public const string AceGetUsedInterfaceThumbs_Method = @"Ace-GetUsedInterfaceThumbs";
        public const string AceGetUsedInterfaceDiscoveryInformation_Method = @"Ace-GetUsedInterfaceDiscoveryInformation";
        public const string AceGetManuallyAddableDevices = @"Ace-GetManuallyAddableDevices";
        public const string AceGetManuallyEditableDevices = @"Ace-GetManuallyEditableDevices";
        public const string AceGetManualAddParameters_Method = @"Ace-GetManualAddParameters";
        public const string AceGetManualEditParameters_Method = @"Ace-GetManualEditParameters";
        public const string AceAddOrUpdateDeviceManually_Method = @"Ace-AddOrUpdateDeviceManually";
        public const string AceDoRefreshInstrumentManually_Method = @"Ace-DoRefreshInstrumentManually";
        public const string AceDoRefreshInterfaceManually_Method = @"Ace-DoRefreshInterfaceManually";
        public const string AceUpdateDeviceManually_Method = @"Ace-UpdateDeviceManually";
        public const string AceModifyManualDeviceParameters_Method = @"Ace-ModifyManualDeviceParameters";
        public const string AceVerifyDeviceManually_Method = @"Ace-VerifyDeviceManually";
        public const string AceGetVisaAliases_Method = @"Ace-GetVisaAliases";
        public const string AceDeleteVisaAlias_Method = @"Ace-DeleteVisaAlias";
        public const string AceAddOrUpdateVisaAlias_Method = @"Ace-AddOrUpdateVisaAlias";
        /// <summary>
        /// The value ends in lower-case "alias" ("Ace-GenerateUniquealias").
        /// </summary>
        public const string AceGenerateUniqueAlias_Method = @"Ace-GenerateUniquealias";
        public const string AceAliasUpdated_Method = @"Ace-AliasUpdated";
        public const string AceDeleteInstrument_Method = @"Ace-DeleteInstrument";
        public const string AceRemoveInstrument_Method = @"Ace-RemoveInstrument";
        public const string AceGetInstrumentInFavSettings_Method = @"Ace-GetInstrumentInFavSettings";
        public const string AceRenumberChassis_Method = @"Ace-RenumberChassis";
        public const string AceGetAdvertisementMessages_Method = @"Ace-GetAdvertisementMessages";
        public const string AceRequestIviDriversUpdate_Method = @"Ace-RequestIviDriversUpdate";
        public const string AceDeleteChassis_Method = @"Ace-DeleteChassis";
        public const string AceDeleteRemoteChassis_Method = @"Ace-DeleteRemoteChassis";
        public const string AceGetAllChassis_Method = @"Ace-GetAllChassis";
        public const string AceFindRemoteDevices_Method = @"Ace-FindRemoteDevices";
        public const string AceCancelRemoteFind_Method = @"Ace-CancelRemoteFind";
        public const string AceGetTriggerInformation_Method = @"Ace-GetTriggerInformation";
        public const string AceUpdateTriggerInformation_Method = @"Ace-UpdateTriggerInformation";
        public const string AceGetActivePXIResourceManager_Method = @"Ace-GetActivePXIResourceManager";
        public const string AceSetActivePXIResourceManager_Method = @"Ace-SetActivePXIResourceManager";
        /// <summary>
        /// From here through AceSetTriggerManagerCustomMode_Method, most names have no hyphen after
        /// "Ace", apart from the "Ace-"-prefixed trigger and resource manager entries that follow.
        /// </summary>
        public const string AceGetResourceManagerCustomMode_Method = @"AceGetResourceManagerCustomMode";
        public const string AceGetTriggerManagerCustomMode_Method = @"AceGetTriggerManagerCustomMode";
        public const string AceSetResourceManagerCustomMode_Method = @"AceSetResourceManagerCustomMode";
        public const string AceGetRmTmSetting_Method = @"AceGetRmTmSetting";
        public const string AceSetRmTmSetting_Method = @"AceSetRmTmSetting";
        public const string AceGetFpgaState_Method = @"AceGetFpgaState";
        public const string AceUpdateFpgaState_Method = @"AceUpdateFpgaState";
        public const string AceDoIdentifyChassis_Method = @"AceDoIdentifyChassis";
        public const string AceDoIdentifyChassisAsync_Method = @"AceDoIdentifyChassisAsync";
        public const string AceSetTriggerManagerCustomMode_Method = @"AceSetTriggerManagerCustomMode";
        public const string AceGetGenericPXITriggerManager_Method = @"Ace-GetGenericPXITriggerManager";
        public const string AceSetGenericPXITriggerManager_Method = @"Ace-SetGenericPXITriggerManager";
        public const string AceGetInstalledPXIResourceManagers_Method = @"Ace-GetInstalledPXIResourceManagers";
        public const string AceGetInstalledPXITriggerManagers_Method = @"Ace-GetInstalledPXITriggerManagers";
        public const string AceLocateVxiFirewireChassis_Method = @"Ace-LocateVxiFirewireChassis";
        public const string AceGetDorbelioUpdateInfo_Method = @"Ace-GetDorbelioUpdateInfo";
        public const string AceDorbelioUpdateDisableChecks_Method = @"Ace-DorbelioUpdateDisableChecks";
        /// <summary>
        /// The value sent is "Ace-DorbelioUpdateGetVersion"; lookups match this text, not the
        /// constant name.
        /// </summary>
        public const string AceDorbelioUpdateSkipVersion_Method = @"Ace-DorbelioUpdateGetVersion";
        public const string AceGetDriversAvailableForDownload_Method = @"Ace-GetDriversAvailableForDownload";
        /// <summary>
        /// Uses the "VISA-" prefix rather than "Ace-".
        /// </summary>
        public const string VisaGetDorbelioConfigData_Method = @"VISA-GetConfigInfo";
        /// <summary>
        /// The value repeats the constant's own name, including the "_Method" suffix.
        /// </summary>
        public const string AceGetDorbelioVersion_Method = @"AceGetDorbelioVersion_Method";
        public const string AceGetRemoteIoServerSettings_Method = @"Ace-GetRemoteIoServerSettings";
        public const string AceUpdateRemoteIoServerSettings_Method = @"Ace-UpdateRemoteIoServerSettings";
        public const string AceGetVisaOptions_Method = @"Ace-GetVisaOptions";
        public const string AceUpdateVisaOptions_Method = @"Ace-UpdateVisaOptions";
        public const string AceGetKeysight488Options_Method = @"Ace-GetKeysight488Options";
        public const string AceUpdateKeysight488Options_Method = @"Ace-UpdateKeysight488Options";
        public const string AceGetDorbelio32BitVisaStatus_Method = @"Ace-GetDorbelio32BitVisaStatus";
        /// <summary>
        /// The value names "Visa64BitGeneralSettings" rather than a conflict manager.
        /// </summary>
        public const string AceGetVisaConflictManagerSettings_Method = @"Ace-GetVisa64BitGeneralSettings";
        public const string AceUpdateVisaConflictManagerSettings_Method = @"Ace-UpdateVisa64BitGeneralSettings";
        public const string AceChangeInstrumentFavoriteSetting_Method = @"Ace-ChangeInstrumentFavoriteSetting";
        public const string AceChangeAddressesFavoriteSetting_Method = @"Ace-ChangeAddressesFavoriteSetting";
        /// <summary>
        /// The "_Method" suffix is part of the value sent.
        /// </summary>
        public const string AceMakeAddressesSticky_Method = @"Ace-MakeAddressesSticky_Method";
        public const string AceGetInstrumentFavoriteSetting_Method = @"Ace-GetInstrumentFavoriteSetting";
        public const string AceFavoritesUpdated_Method = @"Ace-FavoritesUpdated";
        /// <summary>
        /// The favorite keys' texts are "FavoriteID" and "FavoriteValue".
        /// </summary>
        public const string Instrument_Favorite_ID = @"FavoriteID";
        public const string Instrument_Favorite_Value = @"FavoriteValue";
        /// <summary>
        /// No hyphen after "Ace" in this value.
        /// </summary>
        public const string AceGetOperationSession = @"AceGetOperationSession";
        public const string AceGetHostName = @"Ace-GetHostName";
        public const string AceCheckFingerprint = @"Ace-CheckFingerprint";
        public const string AceGetZEDOptions_Method = @"Ace-GetZEDOptions";
        public const string AceUpdateZEDOptions_Method = @"Ace-UpdateZEDOptions";
        public const string AceGetKeysightAsrlOptions_Method = @"Ace-GetKeysightAsrlOptions";
        public const string AceUpdateKeysightAsrlOptions_Method = @"Ace-UpdateKeysightAsrlOptions";
        /// <summary>
        /// The value is spelled exactly like the constant's name, and a key lookup must use that
        /// spelling.
        /// </summary>
        public const string IsValidFinerprint = @"IsValidFinerprint";
        public const string Fingerprint = @"Fingerprint";
		/// <summary>
		/// Uses an "IOM-" prefix.
		/// </summary>
		public const string IOMGetInstruments = @"IOM-GetInstruments";
		/// <summary>
		/// These input keys reuse texts already defined above ("Model", "VisaAddress",
		/// "PersistentId"), so at run time they are the same keys.
		/// </summary>
		public const string Model_In_Parameter = @"Model";
		public const string Visa_In_Parameter = @"VisaAddress";
		/// <summary>
		/// The key text contains a space: "Id String".
		/// </summary>
		public const string InstrumentId_In_Parameter = @"Id String";
		public const string PersistentId_In_Parameter = @"PersistentId";
		/// <summary>
		/// The key text is "FindSessionTag".
		/// </summary>
		public const string FindSessionId_InOut_Parameter = @"FindSessionTag";
		public const string AliasName_Parameter = @"AliasName";
		public const string AliasOldName_Parameter = @"AliasOldName";
		public const string AliasVisaId_Parameter = @"AliasVisaId";
		public const string AliasSiclId_Parameter = "AliasSiclId";
		public const string AliasVisaAliases = "AliasVisaAliases";
		public const string AliasSiclAliases = "AliasSiclAliases";
		public const string GenerateAliasNameSeed_Parameter = @"GenerateAliasSeed";
		public const string GeneratedAliasName_Parameter = @"GeneratedAliasName";
		/// <summary>
		/// Output keys again reuse "Model" and "Description", which are identical to the earlier
		/// parameter keys.
		/// </summary>
		public const string Model_Out_Parameter = @"Model";
		public const string Description_Out_Parameter = @"Description";
		/// <summary>
		/// The key text is "ProductUrl".
		/// </summary>
		public const string Url_Out_Parameter = @"ProductUrl";
		public const string WebPageUrl_Parameter = @"WebPageUrl";
		public const string Instrument_Type_Out_Parameter = @"InstrumentType";
		public const string Instrument_Key_Parameter = @"InstrumentKey";
		public const string Path_Out_Parameter = @"Path";
		public const string Version_Out_Parameter = @"Version";
		public const string RemoteIoServerStatusOut_Parameter = @"RemoteIoServerStatus";
		/// <summary>
		/// The texts "RecordType" and "Status" are generic, so they match any other key spelled the
		/// same way.
		/// </summary>
		public const string RecordType_Parameter = @"RecordType";
		public const string Status_Parameter = @"Status";
		public const string ProgId_Out_Parameter = @"ProgId";
        public const string Is64Bit_Out_Parameter = @"Is64Bit";
        public const string SfpDrivers_Out_Parameter = @"SfpDrivers";
        public const string IviDrivers_Out_Parameter = @"IviDrivers";
        /// <summary>
        /// These update keys are identical to their constant names apart from the _Out_Parameter
        /// and _Parameter suffixes.
        /// </summary>
        public const string DorbelioIsNewVersionAvailable_Out_Parameter = @"DorbelioIsNewVersionAvailable";
        public const string DorbelioUpdateInstalledVersion_Out_Parameter = @"DorbelioUpdateInstalledVersion";
        public const string DorbelioUpdateAvailableVersion_Out_Parameter = @"DorbelioUpdateAvailableVersion";
        public const string DorbelioUpdateAvailableVersionReadmeUrl_Out_Parameter = @"DorbelioUpdateAvailableVersionReadmeUrl";
        public const string DorbelioUpdateAvailableVersionDownloadUrl_Out_Parameter = @"DorbelioUpdateAvailableVersionDownloadUrl";
        public const string DorbelioUpdateDisableChecks_Parameter = @"DorbelioUpdateDisableChecks";
        public const string DorbelioUpdateSuppressChecks_Parameter = @"DorbelioUpdateSuppressChecks";
        public const string DorbelioUpdateSkipVersion_Parameter = @"DorbelioUpdateSkipVersion";
        public const string DriverAvailableInstrumentName_Out_Parameter = @"DriverAvailableInstrumentName";
        public const string DriverAvailableId_Out_Parameter = @"DriverAvailableId";
        public const string DriverAvailableType_Out_Parameter = @"DriverAvailableType";
        public const string DriverAvailableVersion_Out_Parameter = @"DriverAvailableVersion";
        public const string DriverAvailableDescription_Out_Parameter = @"DriverAvailableDescription";
        public const string DriverAvailableUrl_Out_Parameter = @"DriverAvailableUrl";
        /// <summary>
        /// The key text is "AvailableDrivers", which differs from the constant's name.
        /// </summary>
        public const string DriverAvailableArgList = @"AvailableDrivers";
        public const string DriverMetadataCache = @"DriverMetadataCache";
		/// <summary>
		/// The instrument information keys drop the InstInfo prefix in their text, and "Model"
		/// again matches the other Model keys.
		/// </summary>
		public const string InstInfoModel_Out_Parameter = @"Model";
		public const string InstInfoProductId_Out_Parameter = @"ProductId";
		public const string InstInfoImageId_Out_Parameter = @"ImageId";
		public const string InstInfoClass_Out_Parameter = @"Class";
		public const string InstInfoTitle_Out_Parameter = @"Title";
		public const string InstInfoProductPageUrl_Out_Parameter = @"ProductPageUrl";
		public const string InstInfoFullImageUrl_Out_Parameter = @"FullImageUrl";
		public const string InstInfoImageTimeStamp_Out_Parameter = @"ImageTimeStamp";
		public const string InstInfoImageWidth_Out_Parameter = @"ImageWidth";
		public const string InstrumentInformationViewType_Parameter = @"InstrumentInformationViewType";
		public const string InstInfoIsTimeForCheck_Out_Parameter = @"IsTimeForCheck";
		public const string InstInfoUpdateDbPath_In_Parameter = @"DbPath";
		public const string InstInfoUpdateInstInfoUrl_In_Parameter = @"InstInfoUrl";
		/// <summary>
		/// Holds "Updated", the same text as Instrument_Updated and Action_Updated.
		/// </summary>
		public const string InstInfoUpdateUpdated_Out_Parameter = @"Updated";
		/// <summary>
		/// The placeholder texts include angle brackets and spaces, for example "&lt;Unknown
		/// Model&gt;", so they never compare equal to a bare "Unknown" or to the empty string.
		/// </summary>
		public const string UnknownMfg = @"<Unknown Manufacturer>";
		public const string UnknownModel = @"<Unknown Model>";
		public const string UnknownSerialNumber = @"<Unknown Serial Number>";
		public const string UnknownRevision = @"<Unknown Revision>";
		public const string UnknownGeneric = @"<Unknown>";
		/// <summary>
		/// A single space character, not an empty string; its Length is 1.
		/// </summary>
		public const string EditConnector = @" ";
		/// <summary>
		/// The display labels hold spaces and mixed case exactly as written, so exact matching has
		/// to reproduce each character.
		/// </summary>
		public const string AsrlAddEditInterface = @"Serial interface";
		public const string AsrlAddEditInstrument = @"Serial instrument";
		public const string LanAddEditInterface = @"LAN interface";
		public const string LanAddEditDevice = @"LAN instrument";
		public const string GpibAddEditInstrument = @"GPIB instrument";
		public const string GpibUsbInterface = @"USB/GPIB interface";
		public const string GpibPciInterface = @"GPIB-PCI interface";
		public const string GpibNiInterface = @"488.2 GPIB interface";
		public const string GpibVxiInterface = @"GPIB-VXI interface";
		public const string GpibVxiInstrument = @"GPIB-VXI instrument";
		public const string VxiFirewireInterface = @"VXI-Firewire interface";
		public const string RemoteSerialInterface = @"Remote serial interface";
		public const string RemoteSerialInstrument = @"Remote serial instrument";
		public const string RemoteGpibInterface = @"Remote GPIB interface";
		public const string RemoteUsbInterface = @"Remote USB interface";
		public const string RemoteIoServerInterface = @"Remote IO Server interface";
        /// <summary>
        /// Capital "I" in "USB Interface", unlike the lower-case "interface" labels above.
        /// </summary>
        public const string UsbEditInterface = @"USB Interface";
        /// <summary>
        /// "Serial Instrument" has a capital I, while AsrlAddEditInstrument is "Serial instrument";
        /// ordinal comparison treats them as different strings.
        /// </summary>
        public const string UnnamedAsrlDevice_Parameter = @"Serial Instrument";
        /// <summary>
        /// The renumber and delete input keys; ChassisDelete's text "ChassisNumber" is the same as
        /// ChassisNumber_Parameter.
        /// </summary>
        public const string ChassisRenumber_OldChassisNumber_In_Parameter = @"OldChassisNumber";
        public const string ChassisRenumber_NewChassisNumber_In_Parameter = @"NewChassisNumber";
        public const string ChassisDelete_ChassisNumber_In_Parameter = @"ChassisNumber";
        /// <summary>
        /// The key text is "DorbelioVisa32BitStatus".
        /// </summary>
        public const string AceGetDorbelio32BitVisaStatus_In_Parameter = @"DorbelioVisa32BitStatus";
        /// <summary>
        /// The acknowledgment request keys have texts that differ from their names, for example
        /// AckRequestSuccessCode_Parameter holds "AckSuccessCode".
        /// </summary>
        public const string AceRequestAck_Parameter = @"AcknowledgmentRequestParameters";
        public const string AckRequestId_Parameter = @"AckRequestId";
        public const string AckRequestSuccessCode_Parameter = @"AckSuccessCode";
        public const string AckRequestFailureCode_Parameter = @"AckFailureCode";
        public const string AckRequestIndeterminateCode_Parameter = @"AckIndeterminateCode";
        public const string AckResponseCode_Parameter = @"AckResponse";
		/// <summary>
		/// The key text is "AckParameters"; the three Ack...Parm keys that follow use the "Ack"
		/// prefix in their text.
		/// </summary>
		public const string AckParms_Parameter = @"AckParameters";
		public const string AckVisaAddressParm = @"AckAddress";
		public const string AckManufacturerParm = @"AckManufacturer";
		public const string AckModelParm = @"AckModel";
		/// <summary>
		/// The VISA list keys are short and mostly unprefixed; "Path" here is the same text as
		/// Path_Out_Parameter.
		/// </summary>
		public const string CfVisaList_Parameter = @"VisaList";
		/// <summary>
		/// Lower-case "index", unlike the capitalised keys around it.
		/// </summary>
		public const string CfVisaIndex_Parameter = @"index";
		public const string CfVisaVendorID_Parameter = @"VendorID";
		/// <summary>
		/// The text is "Guid_SRM", including the underscore.
		/// </summary>
		public const string CfVisaGuid_Parameter = @"Guid_SRM";
		public const string CfVisaPath_Parameter = @"Path";
		public const string CfVisaFriendlyName_Parameter = @"FriendlyName";
		public const string CfVisaComments_Parameter = @"Comments";
		public const string CfVisaEnabled_Parameter = @"Enabled";
		public const string CfVisaPreferred_Parameter = @"Preferred";
		/// <summary>
		/// The row and cell keys are identical to their names without the Cf prefix and the suffix,
		/// except CfRowList_Parameter, which keeps "CfRowList".
		/// </summary>
		public const string CfRowList_Parameter = @"CfRowList";
		public const string CfRowChosenColumn_Parameter = @"ChosenColumn";
		public const string CfCellDefaultProvider_Parameter = @"DefaultProvider";
		public const string CfCellCanBeSelected_Parameter = @"CanBeSelected";
		public const string CfCellManuallySelected_Parameter = @"ManuallySelected";
		public const string CfCellVisaDisabled_Parameter = @"VisaDisabled";
		public const string CfCellVisaColumn_Parameter = @"VisaColumn";
		public const string CfCellDeviceRow_Parameter = @"DeviceRow";
		/// <summary>
		/// The texts drop the VCM prefix, and the last one's name ends in lower-case "_parameter",
		/// so referencing it must use that casing.
		/// </summary>
		public const string VCMIntfVisaCList_Parameter = @"IntfVisaCList";
		public const string VCMIntfVisaNetList_Parameter = @"IntfVisaNetList";
		public const string VCMConflictIntfRecords_Parameter = @"ConflictIntfRecords";
		public const string VCMInstalledVisaC_Parameter = @"InstalledVisaC";
		public const string VCMInstalledVisaNet_Parameter = @"InstalledVisaNet";
		public const string VCMPreferredVisaC_Parameter = @"PreferredVisaC";
		public const string VCMPreferredVisaNet_parameter = @"PreferredVisaNet";

        /// <summary>
        /// A string, not a System.Guid: it has no braces and uses upper-case hex, so it only
        /// compares equal to text in exactly that form. Parsing both sides with Guid.Parse makes
        /// the comparison independent of case and braces.
        /// </summary>
        public const string KVGuid = @"36F6E303-A9CE-11D4-98E5-00108301CB39";
		/// <summary>
		/// An int const; hexadecimal 0x0FFF is 4095 in decimal.
		/// </summary>
		public const int KVManufactureId = 0x0FFF;
		/// <summary>
		/// These three are human-readable messages, not keys.
		/// </summary>
		public const string ManualAddError_WrongDeviceType = "Wrong device type";
		public const string ManualAddError_MissingInterfaceid = "No VISA Interface Id supplied";
		public const string ManualAddError_RemoteInterfaceMissing = "The required host interface is missing";
		/// <summary>
		/// These six mitigation values are identical to their constant names.
		/// </summary>
		public const string Mitigation_GpibAutoScanDisabled_Id = @"Mitigation_GpibAutoScanDisabled_Id";
		public const string Mitigation_GpibAutoScanDisabled_Format = @"Mitigation_GpibAutoScanDisabled_Format";
		public const string Mitigation_MultipleGpibAutoScanDisabled_Id = @"Mitigation_MultipleGpibAutoScanDisabled_Id";
		public const string Mitigation_MultipleGpibAutoScanDisabled_Format = @"Mitigation_MultipleGpibAutoScanDisabled_Format";
		public const string Mitigation_GpibAutoScanEnabled_Id = @"Mitigation_GpibAutoScanEnabled_Id";
		public const string Mitigation_GpibAutoScanEnabled_Format = @"Mitigation_GpibAutoScanEnabled_Format";
		/// <summary>
		/// The definition id text is "GpibAutoPollDisable".
		/// </summary>
		public const string Mitigation_Definition_Id_GpibAutoScanDisable = @"GpibAutoPollDisable";
		/// <summary>
		/// The prefix ends with a colon and is 14 characters long. For "MmiCustomHelp:abc",
		/// StartsWith(MmiCustomHelpPrefix) is true and Substring(14) gives "abc".
		/// </summary>
		public const string MmiCustomHelpPrefix = @"MmiCustomHelp:";
		public const string DiscoveryEngineDiscoveryState = @"DiscoveryEngineDiscoveryState";
        /// <summary>
        /// A logger name containing a space, "Discovery Engine".
        /// </summary>
        public const string DiscoveryEngineLogger = "Discovery Engine";
        /// <summary>
        /// The exception policy and handler names are identical to their constant names.
        /// </summary>
        public const string DomainExceptionPolicy = @"DomainExceptionPolicy";
        public const string DefaultExceptionPolicy = @"DefaultExceptionPolicy";
        public const string LoggingExceptionHandler = @"LoggingExceptionHandler";
        public const string ReportExceptionHandler = @"ReportExceptionHandler";
        public const string ShowExceptionHandler = @"ShowExceptionHandler";
        /// <summary>
        /// The value "InstrumentConfigurationCollector" drops the "Name" suffix.
        /// </summary>
        public const string InstrumentConfigurationCollectorName = @"InstrumentConfigurationCollector";
        public const string AceDorbelioUpdateVersionUpdateSettings = @"AceDorbelioUpdateVersionUpdateSettings";
        public const string NativeSecurityPolicyKey = "7a01cdb2a9131f73";
        public const string CustomSecurityPolicyKey = "CustomPolicyKey";
		/// <summary>
		/// A non-empty marker: string.IsNullOrEmpty("Empty") is false, so a session holding this
		/// value passes empty-string checks and must be compared against EmptySession directly.
		/// </summary>
		public const string EmptySession = "Empty";
        /// <summary>
        /// A plain string without @, identical to its constant name.
        /// </summary>
        public const string GetOsInformation = "GetOsInformation";
		// Information Message Box titles
		public static readonly string DisplayState_InstrumentBannerTitleHeader = "Details for ";
		/// <summary>
		/// Static readonly, so callers read these titles at run time rather than baking them in.
		/// The header above ends with a space, so "Details for " + "Bench1" gives "Details for
		/// Bench1".
		/// </summary>
		public static readonly string DisplayState_DefaultInstrumentBannerTitle = @"Instrument Detail";
		/// <summary>
		/// A single space, the same text as EditConnector.
		/// </summary>
		public static readonly string DisplayState_Space = " ";
		/// <summary>
		/// Message texts shown to the user; they are written with spaces and title case.
		/// </summary>
		public static readonly string DisplayState_NoInstrumentsFound = "No Instruments Found";
		public static readonly string DisplayState_NoInstrumentsAdded = "No Instruments Added";
	    #endregion
	}
}
