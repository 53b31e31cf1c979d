namespace ConnectionExpert.Framework
{
  public static class InfrastructureConstants
  {
    /// <summary>
    /// Minimum Chassis count
    /// </summary>
    public const int MinChassisRange = 1;

    /// <summary>
    /// Maximum Chassis count
    /// </summary>
    public const int MaxChassisCount = 255;

    /// <summary>
    /// Minimum GpibAddress count
    /// </summary>
    public const int MinGpibAddressRange = 0;

    /// <summary>
    /// Maximum GpibAddress count
    /// </summary>
    public const int MaxGpibAddressCount = 31;

    /// <summary>
    /// Minimum LU count
    /// </summary>
    public const int MinLURange = 1;

    /// <summary>
    /// Maximum LU count
    /// </summary>
    public const int MaxLUCount = 300;

    /// <summary>
    /// Minimum VisaID count
    /// </summary>
    public const int MinVisaIDRange = 0;

    /// <summary>
    /// Maximum VisaID count
    /// </summary>
    public const int MaxVisaIDCount = 300;

    /// <summary>
    /// Minimum SiclID count
    /// </summary>
    public const int MinSiclIDRange = 0;

    /// <summary>
    /// Maximum SiclID count
    /// </summary>
    public const int MaxSiclIDCount = 300;

    /// <summary>
    /// Minimum Asrl count
    /// </summary>
    public const int MinAsrlRange = 0;

    /// <summary>
    /// Maximum Asrl count
    /// </summary>
    public const int MaxAsrlRange = 300;

    /// <summary>
    /// Minimum USB count
    /// </summary>
    public const int MinUsbAddressRange = 0;

    /// <summary>
    /// Maximum USB count
    /// </summary>
    public const int MaxUsbAddressRange = 255;

    /// <summary>
    /// Add New Device Configuration Window Region
    /// </summary>
    public const string AddDeviceConfigurationRegion = "ManualAdd_Detail_Region";

    /// <summary>
    /// Edit Device Configuration Window Region
    /// </summary>
    public const string EditDeviceConfigurationRegion = "ManualEdit_Detail_Region";

    /// <summary>
    /// Add/Edit Custom Device Configuration Window Region
    /// </summary>
    public const string AddEditCustomDeviceConfigurationRegion = "ManualAddEdit_Custom_Detail_Region";

    /// <summary>
    /// Content Region
    /// </summary>
    public const string ContentRegion = "ContentRegion";

    /// <summary>
    /// VISA Settings Window Region
    /// </summary>
    public const string VisaSettingsDetailRegion = "VisaSettings_Detail_Region";

    /// <summary>
    /// The chassis detail region.
    /// </summary>
    public const string ChassisDetailRegion = "ChassisDetailRegion";

    /// <summary>
    /// Top Nav Region
    /// </summary>
    public const string TopNavRegion = "TopNavRegion";

    /// <summary>
    /// Nav Bar Region
    /// </summary>
    public const string NavBarRegion = "NavBarRegion";

    /// <summary>
    /// Views Bar Region
    /// </summary>
    public const string ViewsBarRegion = "ViewsBarRegion";

    /// <summary>
    /// Status Panel Region
    /// </summary>
    public const string StatusPanelRegion = "StatusPanelRegion";

    /// <summary>
    /// Instrument Detail Window Region
    /// </summary>
    public const string InstrumentDetailRegion = "InstrumentDetailRegion";

    /// <summary>
    /// Conflict Manager Detail Window Region
    /// </summary>
    public const string ConflictManagerDetailRegion = "Conflict_Manager_Detail_Region";

    /// <summary>
    /// Navigation Bar Level - Top 1 in Level One
    /// </summary>
    public const string TopLevelNavBar = "Level1";

    /// <summary>
    /// Navigation Bar Level - Second Level
    /// </summary>
    public const string SecondLevelNavBar = "Level2";

    /// <summary>
    /// Navigation Bar Level - Item
    /// </summary>
    public const string Item = "Item";

    /// <summary>
    /// Navigation Bar Level - SubItem
    /// </summary>
    public const string SubItem = "SubItem";

    /// <summary>
    /// Main Nav - Instruments
    /// </summary>
    public const string MainNavInstruments = "Instruments";

    /// <summary>
    /// Main Nav - Chassis
    /// </summary>
    public const string MainNavChassis = "Chassis";

    /// <summary>
    /// Main Nav - Manual Config
    /// </summary>
    public const string MainNavManualConfig = "ManualConfig";

    /// <summary>
    /// Main Nav - Settings
    /// </summary>
    public const string MainNavSettings = "Settings";

    /// <summary>
    /// Main Nav - Preferences
    /// </summary>
    public const string MainNavPreferences = "Preferences";

    /// <summary>
    /// Chassis Nav - Content
    /// </summary>
    public const string ChassisNavContent = "ChassisContent";

    /// <summary>
    /// Chassis Nav - TriggerReservations
    /// </summary>
    public const string ChassisNavTriggerReservations = "TriggerReservations";

    /// <summary>
    /// Chassis Nav - Renumber
    /// </summary>
    public const string ChassisNavRenumber = "ChassisRenumber";

    /// <summary>
    /// Main Nav - Add Manual Config Item
    /// </summary>
    public const string ManualNavAdd = "Add";

    /// <summary>
    /// Main Nav - Edit Manual Config
    /// </summary>
    public const string ManualNavEdit = "Edit";

    /// <summary>
    /// Main Nav - Settings Item - Edit Settings
    /// </summary>
    public const string SettingsEdit = "EditSettings";

    /// <summary>
    /// Main Nav - Settings Item - Aliases
    /// </summary>
    public const string SettingsAliases = "Aliases";

    /// <summary>
    /// Main Nav - Settings Item - Conflict Manager
    /// </summary>
    public const string SettingsConflictMgr = "ConflictMgr";

    /// <summary>
    /// Main Nav - Settings Item - VISA Open Report
    /// </summary>
    public const string SettingsVisaOpenReport = "VisaOpenReport";

    /// <summary>
    /// Main Nav - Settings Item - VISA Sessions
    /// </summary>
    public const string SettingsVisaSessions = "VisaSessions";

    /// <summary>
    /// Settings Menu - Settings Drawer - VISA Options
    /// </summary>
    public const string SettingVisaOptions = "Visa Options";

    /// <summary>
    /// Settings Menu - Settings Drawer - 488 Options
    /// </summary>
    public const string Settings488Options = "NI488Options";

    /// <summary>
    /// Settings Menu - Settings Drawer - Remote IO Options
    /// </summary>
    public const string SettingsRemoteIoOptions = "RemoteIoServerOptions";

    /// <summary>
    /// Settings Menu - Settings Drawer - PXI Options
    /// </summary>
    public const string SettingsPxiOptions = "PxiOptions";

    /// <summary>
    /// Settings Menu - Settings Drawer - Update Settings
    /// </summary>
    public const string SettingsUpdateSettings = "DorbelioUpdateSettings";

    /// <summary>
    /// Settings Menu - Settings Drawer - Display Options
    /// </summary>
    public const string SettingsDisplayOptions = "DisplayOptions";

    /// <summary>
    /// Settings Menu - Settings Drawer - Autoscan Options
    /// </summary>
    public const string SettingsAutoScan = "AutoScanOptions";

    /// <summary>
    /// Navigate to Home command, which can be issued from anywhere
    /// </summary>
    public const string NavigateToHome = "Home";

    /// <summary>
    /// Navigate to DORBELIO Update Settings
    /// </summary>
    public const string NavigateToDorbelioUpdateSettings = "DORBELIO_Update_Settings";

    /// <summary>
    /// Navigate to specific Instrument
    /// </summary>
    public const string NavigateToSpecificInstrument = "SpecificInstrumentId";

    /// <summary>
    /// Navigate to Device Configuration - Aliases
    /// </summary>
    public const string NavigateToManageAliases = "ManageAliases";

    /// <summary>
    /// Add GPIB Device Configuration, AKA Add Instrument View
    /// </summary>
    public const string AddGpibInstrumentView = "AddGpibInstrument";

    /// <summary>
    /// Edit GPIB Device Configuration, AKA Edit Instrument View
    /// </summary>
    public const string EditGpibInstrumentView = "EditGpibInstrument";
  }
}
