/*
 * Collects fixed values used by the connectivity code: registry subkey paths under SOFTWARE, two
 * vendor name strings, a chassis number limit and version number parts. Both classes are sealed
 * and hold only public constants. Because of that, their values are built into any assembly that
 * uses them, and such assemblies must be rebuilt when a value changes.
 */
#region Pxi Settings

using Dorbelio.GartaLin.Connectivity;

namespace Dorbelio.GartaLin.Connectivity
{
    #region PxiKeys

    /// <summary>
    /// The paths are verbatim strings, so each backslash is a literal separator between subkeys.
    /// The hive they are opened under is chosen by the code that uses them.
    /// </summary>
    public sealed class PxiKeys
    {
        public const string PxisaCurrentVersionKey = @"SOFTWARE\PXISA\CurrentVersion";
        public const string ChassisRootKey = @"SOFTWARE\PXISA\Services\Chassis";
        public const string PeripheralModuleRootKey = @"SOFTWARE\PXISA\Services\Peripheral Modules";
        public const string SystemModuleRootKey = @"SOFTWARE\PXISA\Services\System Modules";
        public const string ResourceManagerRootKey = @"SOFTWARE\PXISA\Services\Resource Managers";
        public const string TriggerManagerRootKey = @"SOFTWARE\PXISA\Services\Trigger Managers";
        public const string DorbelioCurrentVersionKey = @"SOFTWARE\Keysight\IO Libraries\CurrentVersion";
        public const string DorbelioSuiteCurrentVersionKey = @"SOFTWARE\Keysight\IO Libraries Suite\CurrentVersion";
        public const string AgtVendorNameKey = @"Agilent Technologies";
        public const string KeysightVendorNameKey = @"Keysight Technologies";
        public const string KeysightPpiKey = @"SOFTWARE\IVI\VisaPxiPlugin\Keysight Modular Instrument";
        public const string IngotCurrentVersionKey = @"SOFTWARE\Keysight\RemotePxi\USBPxi\CurrentVersion";
    }

    #endregion

    #region PxiConsts

    /// <summary>
    /// Each version is kept as separate major and minor strings, not as numbers.
    /// </summary>
    public sealed class PxiConsts
    {
        public const int MAX_CHASSIS_NUMBER = 255;
        public const string PXI2_MAJOR_VERSION = "2";
        public const string PXI2_MINOR_VERSION = "5";
        public const string PXI6_MAJOR_VERSION = "1";
        public const string PXI6_MINOR_VERSION = "3";
    }

    #endregion
}

#endregion
