/*
 * Enumerates every present device under the PCI enumerator and turns each readable devnode into a
 * DeviceInfo record for the chassis-setup screens. A caller first gets a device-information-set
 * handle from CreatePCIClassDeviceInfoSet, passes it to one of the GetAllPCIDevices overloads, and
 * must release it with DestroyPCIClassDeviceInfoSet. Both overloads walk the set by index, read
 * SetupAPI registry properties, parse the cfgmgr32 instance ID with ParseIDSlotPath and the
 * location path with ParseForPCIRootBus, and look for a TranslationDll value under the device's
 * Device Parameters key. The list-returning overload also gathers memory and I/O ranges through
 * GetResources, while the three-argument overload records parent devnodes, separates system-class
 * devices and links children to parents afterwards. StringToVisibilityConverter is an independent
 * WPF helper that hides elements bound to empty text.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Data;
using System.Globalization;
using System.Text;
using Microsoft.Win32;
using System.Linq;
using System.Windows;

namespace Dorbelio.GartaLin.Connectivity
{
    public class SetupAPIWrapper
    {
        #region appapi const vars
        const int CR_SUCCESS = 0;                   // SetupAPI return value
        const int DIGCF_PRESENT = 0x00000002;           // SetupDiGetClassDevs flag
        const int DIGCF_ALLCLASSES = 0x00000004;        // SetupDiGetClassDevs flag
        const int ERROR_NO_MORE_ITEMS = 259;                // Last error code returned

        const int SPDRP_DEVICEDESC = 0;                     // "DeviceDesc" for SetupDiGetDeviceRegistryProperty()
        const int SPDRP_CLASSGUID = 8;                      // "ClassGUID" for SetupDiGetDeviceRegistryProperty()
        const int SPDRP_LOCATION_INFORMATION = 13;          // "Location Information" SetupDiGetDeviceRegistryProperty()
        const int SPDRP_MFG = 11;                           // "Manufacture Information for SetupDiGetDeviceRegistryProperty()
        const int SPDRP_DRIVER = 9;                         // "Driver name for SetupDiGetDeviceRegistryProperty()
        const int SPDRP_BUSNUMBER = 21;                     // "PCI bus number for SetupDiGetDeviceRegistryProperty()
        const int SPDRP_ADDRESS = 28;                       // "PCI slot numer for SetupDiGetDeviceRegistryProperty()
        const int SPDRP_LOCATION_PATHS = 35;                // "Location paths for SetupDiGetDeviceRegistryProperty()

        /// <summary>
        /// Resource type codes compared with the type that CM_Get_Next_Res_Des writes through its
        /// rsrcID pointer; GetResources passes ResType_All (0) so every descriptor is returned, and
        /// it then keeps only the Mem and IO kinds.
        /// </summary>
        const uint ResType_All = 0x00000000;
        const uint ResType_None = (0 + 0);          // ResType_NONE = 0
        const uint ResType_Mem = (0 + 1);           // ResType_MEM  = 1
        const uint ResType_IO = (0 + 2);            // ResType_IO   = 2
        const uint ResType_DMA = (0 + 3);           // ResType_DMA  = 3
        const uint ResType_IRQ = (0 + 4);           // ResType_IRQ  = 4
        const uint ResType_DoNotUse = (0 + 5);      // ResType_DoNotUse = 5
        const uint ResType_BusNumber = 6;
        const uint ResType_MAX = (0 + 6);
        /// <summary>
        /// Logical configuration kinds for CM_Get_First_Log_Conf; GetResources asks for
        /// ALLOC_LOG_CONF (the ranges assigned now) first and falls back to BOOT_LOG_CONF only when
        /// that call fails.
        /// </summary>
        const int BASIC_LOG_CONF = 0x00000000;
        const int FILTERED_LOG_CONF = 0x00000001;
        const int ALLOC_LOG_CONF = 0x00000002;
        const int BOOT_LOG_CONF = 0x00000003;
        const int FORCED_LOG_CONF = 0x00000004;
        const int OVERRIDE_LOG_CONF = 0x00000005;
        const int NUM_LOG_CONF = 0x00000006;
        const int LOG_CONF_BITS = 0x00000007;

        /// <summary>
        /// Serves both as the StringBuilder capacity and as the byte size handed to
        /// SetupDiGetDeviceRegistryProperty, which counts bytes, so with Unicode text a property
        /// fits only if it is under 256 characters including its terminator.
        /// </summary>
        const Int32 MAX_LEN = 512;                          // max length of 512 chars for buffer
        const int MAX_ROWS = 6;                             // maximume PCI resource rows
        const int MAX_COLS = 2;                             // maximume Resource cols

        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE; the device instance ID from CM_Get_Device_ID is appended
        /// to it, followed by "\Device Parameters", to reach the per-device key that is checked for
        /// the translation value.
        /// </summary>
        const String DeviceRootKeyPath = @"SYSTEM\CurrentControlSet\Enum\";        // Enumerates information about devices system devices (removable)
        /// <summary>
        /// Only the presence of this value is tested, never its data or type, and finding it sets
        /// both the instrument flag and UseTranslationDll.
        /// </summary>
        const String TranslationDLLStringValueName = "TranslationDll";              // Registry field for Translation DLL
        // Keysight Class GUID = {4F9D39F3-40FD-4915-8A1F-30C8A785A51C}
        const String KtClassID = "{4F9D39F3-40FD-4915-8A1F-30C8A785A51C}";          // Keysight class GUID {4F9D39F3-40FD-4915-8A1F-30C8A785A51C}
        const String KtClassID2 = "{3278C267-0C41-4743-BCC2-E75059D955BB}";         // Keysight class GUID {3278C267-0C41-4743-BCC2-E75059D955BB}
        const String KtClassID3 = "{662B7EC3-EF13-416b-A099-66B87D1B1C9E}";         // Keysight class GUID {662B7EC3-EF13-416b-A099-66B87D1B1C9E}
        /// <summary>
        /// Devices of this class are dropped from the list-returning overload, and in the
        /// three-argument overload they are also copied into sysDeviceList when their manufacturer
        /// text contains parentheses.
        /// </summary>
        const String SystemClassID = "{4d36e97d-e325-11ce-bfc1-08002be10318}";      // system class ID

        #endregion

        #region appapi const structures

        /// <summary>
        /// Mirrors the native SP_DEVINFO_DATA; cbSize must equal Marshal.SizeOf of this struct
        /// before SetupDiEnumDeviceInfo is called, and that size differs between 32- and 64-bit
        /// processes because of the IntPtr field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SP_DEVINFO_DATA
        {
            public uint cbSize;                     //size of structure
            public Guid ClassGuid;                  // GUID class
            public UInt32 DevInst;                      // devnode ID
            public IntPtr Reserved;                     // ntptr to something
        }

        /// <summary>
        /// Header filled first by the IO overload of CM_Get_Res_Des_Data; field order and widths
        /// have to match the native layout because the struct is marshalled by reference, and only
        /// IOD_Alloc_Base and IOD_Alloc_End are read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct IO_DES_S
        {
            public UInt32 IOD_Count;
            public UInt32 IOD_Type;
            public UInt64 IOD_Alloc_Base;
            public UInt64 IOD_Alloc_End;
            public UInt32 IOD_DesFlags;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct IO_RANGE_S
        {
            public UInt64 IOR_Align;
            public UInt32 IOR_nPorts;
            public UInt64 IOR_Min;
            public UInt64 IOR_Max;
            public UInt32 IOR_RangeFlags;
            public UInt64 IOR_Alias;
        }

        /// <summary>
        /// Header plus one range entry, giving a single fixed-size buffer that the IO overload of
        /// CM_Get_Res_Des_Data can fill.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct IO_RESOURCE_S
        {
            public IO_DES_S IO_Header;
            public IO_RANGE_S IO_Data;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct IRQ_DES_S
        {
            public UInt32 IRQD_Count;
            public UInt32 IRQD_Type;
            public UInt32 IRQD_Flags;
            public UInt32 IRQD_Alloc_Num;
            public UInt64 IRQD_Affinity;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct IRQ_RANGE_S
        {
            public UInt32 IRQR_Min;
            public UInt32 IRQR_Max;
            public UInt32 IRQR_Flags;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct IRQ_RESOURCE_S
        {
            public IRQ_DES_S IRQ_Header;
            public IRQ_RANGE_S IRQ_Data;
        }

        /// <summary>
        /// Memory descriptor header; GetResources reads only MD_Alloc_Base and MD_Alloc_End from it
        /// and copies them into DeviceResource.min and max.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MEM_DES_S
        {
            public UInt32 MD_Count;

            public UInt32 MD_Type;
            /*
             *   ResType_Mem  = 1 -> (0 + 1)
             *   ResType_IO = 2   -> (0 + 2)
             *   ResType_DMA = 3  -> (0 + 3)
             *   ResType_IRQ  = 4 -> (0 + 4)
             *   ResType_DoNotUse  = 5 -> (0 + 5),
             *   ResType_BusNumber = 6,
             */
            public UInt64 MD_Alloc_Base;
            /// <summary>
            /// Last address of the assigned range, so a 4 KB window at 0xF7000000 ends at
            /// 0xF7000FFF.
            /// </summary>
            public UInt64 MD_Alloc_End;
            public UInt32 MD_Flags;
            public UInt32 MD_Reserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MEM_RANGE_S
        {
            public UInt64 MR_Align;
            public UInt32 MR_nBytes;
            public UInt64 MR_Min;
            public UInt64 MR_Max;
            public UInt32 MR_Flags;
            public UInt32 MR_Reserved;
        }

        /// <summary>
        /// Header plus one range entry, the buffer shape that the memory overload of
        /// CM_Get_Res_Des_Data fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MEM_RESOURCE_S
        {
            public MEM_DES_S MEM_Header;
            public MEM_RANGE_S MEM_Data;
        }
        #endregion

        #region appapi setup dll

        /// <summary>
        /// Frees a set made by SetupDiGetClassDevs; DestroyPCIClassDeviceInfoSet wraps it and
        /// ignores the returned bool.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        /// <summary>
        /// The class GUID is declared as int so that passing 0 sends a null pointer, which
        /// DIGCF_ALLCLASSES requires; the Enumerator string restricts the set to devices under that
        /// enumerator.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern IntPtr SetupDiGetClassDevs(
           int guid,
           string Enumerator,
           IntPtr hwndParent,
           UInt32 Flags);

        /// <summary>
        /// Returns false once MemberIndex passes the last device and sets the last error to
        /// ERROR_NO_MORE_ITEMS, which is why the callers read the error straight after each call.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern bool SetupDiEnumDeviceInfo(
            IntPtr DeviceInfoSet,
            UInt32 MemberIndex,
            ref SP_DEVINFO_DATA DeviceInfoData);

        /// <summary>
        /// Overload for text properties such as the class GUID, manufacturer, description and
        /// location paths; a multi-string lands in the StringBuilder only up to its first null, so
        /// only the first string is seen.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern bool SetupDiGetDeviceRegistryProperty(
            IntPtr DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            UInt32 Property,
            ref UInt32 PropertyRegDataType,
            StringBuilder PropertyBuffer,
            UInt32 PropertyBufferSize,
            ref UInt32 RequiredSize);

        /// <summary>
        /// Overload for DWORD properties such as bus number and address, where the raw
        /// little-endian bytes are read out by index.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern bool SetupDiGetDeviceRegistryProperty(
            IntPtr DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            UInt32 Property,
            ref UInt32 PropertyRegDataType,
            byte[] PropertyBuffer,
            UInt32 PropertyBufferSize,
            ref UInt32 RequiredSize);

        #endregion

        #region cfgmgr wrappers and helper functions

        /// <summary>
        /// Used only as a gate: a devnode whose status cannot be read is skipped, and the status
        /// and problem values it returns are never looked at.
        /// </summary>
        [DllImport("cfgmgr32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int CM_Get_DevNode_Status(
            ref uint status,
            ref uint probNum,
            uint devInst,
            uint Flag);

        /// <summary>
        /// Writes the device instance ID, the text that ParseIDSlotPath splits and that forms the
        /// registry path under the Enum key.
        /// </summary>
        [DllImport("cfgmgr32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int CM_Get_Device_ID(
            uint dnDevInst,
            StringBuilder Buffer,
            uint BufferLen,
            uint ulFlags);

        [DllImport("cfgmgr32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int CM_Get_First_Log_Conf(
            ref IntPtr firstLogConf,
            uint devInst,
            uint flag);

        /// <summary>
        /// dwResType 0 (ResType_All) returns the next descriptor of any kind and writes its actual
        /// type through rsrcID; the first call starts from a log conf handle, later calls from the
        /// previous descriptor handle.
        /// </summary>
        [DllImport("cfgmgr32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int CM_Get_Next_Res_Des(
            ref IntPtr nextLogConf,
            IntPtr firstLogConf,
            uint dwResType,             //  ResourceType,
            IntPtr rsrcID,              //  ResourceID,
            uint flag);

        [DllImport("cfgmgr32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int CM_Free_Res_Des_Handle(
            IntPtr handle);

        [DllImport("cfgmgr32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern int CM_Free_Log_Conf_Handle(
            IntPtr lcLogConf);

        /// <summary>
        /// Gives the byte count that CM_Get_Res_Des_Data is then told to copy into the struct it
        /// receives.
        /// </summary>
        [DllImport("cfgmgr32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int CM_Get_Res_Des_Data_Size(
            ref uint size,
            IntPtr logConf,
            uint flag);

        [DllImport("cfgmgr32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int CM_Get_Res_Des_Data(
            IntPtr logConf,
            ref MEM_RESOURCE_S memRsrc,
            uint bufferSize,
            uint flag);

        [DllImport("cfgmgr32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int CM_Get_Res_Des_Data(
            IntPtr logConf,
            ref IO_RESOURCE_S ioData,
            uint bufferSize,
            uint flag);

        [DllImport("cfgmgr32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int CM_Get_Res_Des_Data(
            IntPtr logConf,
            ref IRQ_RESOURCE_S irqData,
            uint bufferSize,
            uint flag);

        /// <summary>
        /// Used by the three-argument GetAllPCIDevices overload to record ParentDevInstID, which
        /// later drives the ChildrenList linking.
        /// </summary>
        [DllImport("cfgmgr32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int CM_Get_Parent(
            out uint pdnDevInst,
            uint dnDevInst,
            uint ulFlags);

        [DllImport("cfgmgr32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int CM_Get_Child(
            out uint pdnDevInst,
            uint dnDevInst,
            uint ulFlags);

        [DllImport("cfgmgr32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int CM_Get_Depth(
            out uint depth,
            uint dnDevInst,
            uint ulFlags);

        #endregion

        /// <summary>
        /// Builds the set of present devices under the PCI enumerator, across all classes; on
        /// failure SetupDiGetClassDevs returns INVALID_HANDLE_VALUE, which is handed to the caller
        /// as it is, and any handle obtained must be released with DestroyPCIClassDeviceInfoSet.
        /// </summary>
        public static IntPtr CreatePCIClassDeviceInfoSet()
        {
            return SetupDiGetClassDevs(0, "PCI", System.IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
        }


        public static void DestroyPCIClassDeviceInfoSet(IntPtr handle)
        {
            SetupDiDestroyDeviceInfoList(handle);
        }


        /// <summary>
        /// Walks the set by member index and builds one DeviceInfo per devnode whose status can be
        /// read, leaving out system-class devices and including memory and I/O ranges. Any
        /// exception ends the walk, and the devices gathered so far are returned.
        /// </summary>
        public static ArrayList GetAllPCIDevices(IntPtr deviceInfoSet)
        {
            ArrayList deviceList = new ArrayList();
            DeviceInfo dev = null;
            uint status = 0;
            uint problem = 0;
            uint regDataType = 0;
            uint resultSize = 0;

            StringBuilder devCpanelDesc = null;
            StringBuilder devVSI = null;
            StringBuilder locationInfoPath = null;
            StringBuilder driverInstalled = null;
            StringBuilder devDesc = null;

            try
            {
                byte[] busNumber;
                byte[] address;
                int model_id;
                int vendor_id;
                string dev_param_keyname;
                SP_DEVINFO_DATA devInfo = new SP_DEVINFO_DATA();
                // Without cbSize set to the managed struct's size SetupDiEnumDeviceInfo rejects
                // the buffer, so this must come before the first enumeration call.
                devInfo.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                uint id = 0;
                bool success = SetupDiEnumDeviceInfo(deviceInfoSet, id, ref devInfo);
                // Captured right away because every later P/Invoke with SetLastError overwrites
                // the last error.
                int error = Marshal.GetLastWin32Error();
                // Stops on the first failed enumeration; ERROR_NO_MORE_ITEMS is the normal end,
                // and any other failure also ends the walk because success is false.
                while (success && error != ERROR_NO_MORE_ITEMS)
                {

                    // Devices whose status query fails are left out entirely, but the index still
                    // advances at the bottom of the loop.
                    int ret = CM_Get_DevNode_Status(ref status, ref problem, devInfo.DevInst, 0);
                    if (ret == CR_SUCCESS)
                    {

                        // device info class
                        driverInstalled = new StringBuilder("");
                        // Each device gets fresh buffers, so text from the previous device cannot
                        // remain in a buffer whose property read fails.
                        driverInstalled.Capacity = MAX_LEN;

                        // device description
                        devCpanelDesc = new StringBuilder("");
                        devCpanelDesc.Capacity = MAX_LEN;

                        // device VSI manufacturer/vendor
                        devVSI = new StringBuilder(1000);

                        // device location path
                        locationInfoPath = new StringBuilder("");
                        locationInfoPath.Capacity = MAX_LEN;

                        // device vendor/model
                        devDesc = new StringBuilder("");
                        devDesc.Capacity = MAX_LEN;

                        // byte buffers for bus nuimber and pci slote number
                        busNumber = new byte[4];
                        address = new byte[4];

                        // new device info
                        dev = new DeviceInfo();

                        // key name
                        dev_param_keyname = string.Empty;

                        // check registry property if passthrough driver installed (class GUID)
                        if (SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref devInfo, SPDRP_CLASSGUID, ref regDataType,
                                                        driverInstalled, MAX_LEN, ref resultSize) == true)
                        {
                            // skip system devices
                            if (string.Equals(driverInstalled.ToString(), SystemClassID, StringComparison.CurrentCultureIgnoreCase) == true)
                            {
                                // clean up
                                dev = null;
                                devCpanelDesc = null;
                                devVSI = null;
                                driverInstalled = null;
                                busNumber = null;
                                address = null;
                                devDesc = null;
                                // The skip path must advance the index and fetch the next device
                                // itself, because continue jumps past the common tail; without
                                // id++ the loop would read the same device forever.
                                id++;
                                // next device
                                success = SetupDiEnumDeviceInfo(deviceInfoSet, id, ref devInfo);
                                error = Marshal.GetLastWin32Error();
                                continue;
                            }
                            // Checks if driver is installed (Disable when driver not installed as a base on OS)
                            else if (driverInstalled.ToString().Length > 0)
                            {
                                // Set for any non-empty class GUID other than the system class, so
                                // a device without a class GUID keeps DriverInstalled at its
                                // default.
                                dev.DriverInstalled = 1;
                                // keysight PCI instrument
                                if ((string.Equals(driverInstalled.ToString(), KtClassID, StringComparison.CurrentCultureIgnoreCase) == true) ||
                                    (string.Equals(driverInstalled.ToString(), KtClassID2, StringComparison.CurrentCultureIgnoreCase) == true) ||
                                    (string.Equals(driverInstalled.ToString(), KtClassID3, StringComparison.CurrentCultureIgnoreCase) == true))
                                {
                                    // The instrument flag can also be set later, independently of
                                    // the class, when the Device Parameters key holds a
                                    // TranslationDll value.
                                    dev.IsKeysightDev = true;
                                }
                            }
                        }

                        // check registry property if Mfg (Manf)
                        if (SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref devInfo, SPDRP_MFG, ref regDataType,
                                                        devCpanelDesc, MAX_LEN, ref resultSize) == true)
                        {
                            // SPDRP_MFG is the manufacturer name from the driver, stored as
                            // Vendor, while Vendor_ID comes from the numeric VEN_ field of the
                            // instance ID.
                            dev.Vendor = devCpanelDesc.ToString();
                        }

                        // check registry property of device description (desc)
                        if (SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref devInfo, SPDRP_DEVICEDESC, ref regDataType,
                                                        devDesc, MAX_LEN, ref resultSize) == true)
                        {
                            dev.Model = devDesc.ToString();
                        }

                        // check registry property of PCI bus number
                        if (SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref devInfo, SPDRP_BUSNUMBER, ref regDataType,
                                                        busNumber, 4, ref resultSize) == true)
                        {
                            // The DWORD arrives little-endian, so byte 0 is the low byte; bus 3
                            // arrives as 03 00 00 00 and gives 3, and PCI bus numbers fit in that
                            // byte.
                            dev.Bus_num = busNumber[0];
                        }

                        // check registry property of PC slot number
                        if (SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref devInfo, SPDRP_ADDRESS, ref regDataType,
                                                        address, 4, ref resultSize) == true)
                        {
                            // For PCI the address DWORD is (device << 16) | function, so device
                            // 0x1C, function 2 gives 0x001C0002, stored as bytes 02 00 1C 00,
                            // which yields Dev_num 28 and Fun_num 2.
                            dev.Dev_num = address[2];
                            dev.Fun_num = address[0];
                        }
                        // check registry property of Location Paths
                        if (SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref devInfo, SPDRP_LOCATION_PATHS, ref regDataType,
                                                        locationInfoPath, MAX_LEN, ref resultSize) == true)
                        {
                            // Only the first location path string is read, and ParseForPCIRootBus
                            // takes the hex text inside its first pair of parentheses.
                            dev.PCIRootBus = ParseForPCIRootBus(locationInfoPath.ToString());
                        }

                        // get the device id string
                        ret = CM_Get_Device_ID(devInfo.DevInst, devVSI, 1000, 0);
                        // 1000 matches the capacity given to devVSI; if this call fails, the IDs
                        // stay at their defaults and the registry check is skipped.
                        if (ret == CR_SUCCESS)
                        {
                            // Reset for each device so that a string with no hex pieces leaves
                            // both IDs at 0 and never keeps values from the previous device.
                            vendor_id = 0;
                            model_id = 0;

                            // parse the vendor and model id and slot path 
                            ParseIDSlotPath(devVSI.ToString(), ref vendor_id, ref model_id, dev.Slot_path);

                            // store the values
                            dev.Vendor_ID = vendor_id;
                            // Vendor_ID and Model_ID hold the hex values parsed from the VEN_ and
                            // DEV_ fields, as ints.
                            dev.Model_ID = model_id;

                            // DeviceRootKeyPath + VendorID(4) & ModelID(4) + Subsystem ID + Revision ID + Device Instance
                            // shoudl be unique if the calling app is unique or exclusively using the PCI instrument
                            dev_param_keyname = (DeviceRootKeyPath + devVSI.ToString()) + @"\" + @"Device Parameters";

                            // The key opens read-only, and OpenSubKey returns null when the device
                            // has no Device Parameters key, which is simply ignored.
                            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(dev_param_keyname))
                            {
                                if (key != null)
                                {
                                    // Any value with this name counts, even an empty one, because
                                    // only a null result means it is absent.
                                    if (key.GetValue(TranslationDLLStringValueName) != null)
                                    {
                                        dev.IsKeysightDev = true;
                                        dev.UseTranslationDll = true;
                                    }
                                }
                            }
                        }

                        // device resources (BAR 0..5) allocations
                        GetResources(devInfo.DevInst, dev.ResourceList);

                        // add to the device list
                        deviceList.Add(dev);

                        // clean up
                        dev = null;
                        // The references are cleared only for tidiness, since every buffer is
                        // created again for the next device.
                        devCpanelDesc = null;
                        devVSI = null;
                        driverInstalled = null;
                        busNumber = null;
                        address = null;
                        devDesc = null;
                    }

                    // Advances past devices whose status query failed as well as past processed
                    // ones, so a failing devnode cannot stall the walk.
                    id++;

                    // next device

                    success = SetupDiEnumDeviceInfo(deviceInfoSet, id, ref devInfo);
                    error = Marshal.GetLastWin32Error();
                }
            }
            catch (Exception)
            {
            }
            // Returns the devices found before the end of the set or before an exception; an empty
            // list means none qualified or the walk failed on the first device.
            return deviceList;
        }

        /// <summary>
        /// Fills the caller's lists instead of returning one: every device whose status can be read
        /// goes into deviceList, system-class devices with parenthesised manufacturer text also go
        /// into sysDeviceList, and afterwards each device's ChildrenList is filled from the parent
        /// IDs. Resource ranges are not read here.
        /// </summary>
        public static void GetAllPCIDevices(IntPtr deviceInfoSet, ArrayList deviceList, ArrayList sysDeviceList)
        {
            // Both lists are written later, so a null for either one ends the call before anything
            // is enumerated.
            if (deviceList == null || sysDeviceList == null)
            {
                return;
            }
            DeviceInfo dev = null;
            uint status = 0;
            uint problem = 0;
            uint regDataType = 0;
            uint resultSize = 0;

            StringBuilder devCpanelDesc = null;
            StringBuilder devVSI = null;
            StringBuilder locationInfoPath = null;
            StringBuilder driverInstalled = null;
            StringBuilder devDesc = null;

            try
            {
                byte[] busNumber;
                byte[] address;
                int model_id;
                int vendor_id;
                string dev_param_keyname;
                uint parentId;
                SP_DEVINFO_DATA devInfo = new SP_DEVINFO_DATA();
                devInfo.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                uint id = 0;
                bool success = SetupDiEnumDeviceInfo(deviceInfoSet, id, ref devInfo);
                int error = Marshal.GetLastWin32Error();

                while (success && error != ERROR_NO_MORE_ITEMS)
                {
                    int ret = CM_Get_DevNode_Status(ref status, ref problem, devInfo.DevInst, 0);
                    if (ret == CR_SUCCESS)
                    {
                        // device info class
                        driverInstalled = new StringBuilder("");
                        driverInstalled.Capacity = MAX_LEN;

                        // device description
                        devCpanelDesc = new StringBuilder("");
                        devCpanelDesc.Capacity = MAX_LEN;

                        // device VSI manufacturer/vendor
                        devVSI = new StringBuilder(1000);

                        // device location path
                        locationInfoPath = new StringBuilder("");
                        locationInfoPath.Capacity = MAX_LEN;

                        // device vendor/model
                        devDesc = new StringBuilder("");
                        devDesc.Capacity = MAX_LEN;

                        // byte buffers for bus nuimber and pci slote number
                        busNumber = new byte[4];
                        address = new byte[4];

                        // new device info
                        dev = new DeviceInfo();

                        // key name
                        dev_param_keyname = string.Empty;

                        // DevInstID and ParentDevInstID are the devnode handles used for linking
                        // after the walk; they are valid only while the devices stay in their
                        // current state.
                        dev.DevInstID = devInfo.DevInst;
                        parentId = 0;
                        // If the parent cannot be read, ParentDevInstID keeps the value DeviceInfo
                        // starts with, and the device is then linked only to a device whose
                        // DevInstID equals that value.
                        ret = CM_Get_Parent(out parentId, devInfo.DevInst, 0);
                        if (ret == CR_SUCCESS)
                        {
                            dev.ParentDevInstID = parentId;
                        }

                        // check registry property of PCI bus number
                        if (SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref devInfo, SPDRP_BUSNUMBER, ref regDataType,
                                                        busNumber, 4, ref resultSize) == true)
                        {
                            // Same byte extraction as in the list-returning overload: byte 0 of
                            // the little-endian DWORD is the bus number.
                            dev.Bus_num = busNumber[0];
                        }

                        // check registry property of PC slot number
                        if (SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref devInfo, SPDRP_ADDRESS, ref regDataType,
                                                        address, 4, ref resultSize) == true)
                        {
                            // Byte 2 is the device number and byte 0 the function number of the
                            // (device << 16) | function address.
                            dev.Dev_num = address[2];
                            dev.Fun_num = address[0];
                        }

                        // check registry property of Location Paths
                        if (SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref devInfo, SPDRP_LOCATION_PATHS, ref regDataType,
                                                        locationInfoPath, MAX_LEN, ref resultSize) == true)
                        {
                            dev.PCIRootBus = ParseForPCIRootBus(locationInfoPath.ToString());
                        }
                        // get the device id string
                        ret = CM_Get_Device_ID(devInfo.DevInst, devVSI, 1000, 0);
                        if (ret == CR_SUCCESS)
                        {
                            vendor_id = 0;
                            model_id = 0;

                            // parse the vendor and model id and slot path 
                            ParseIDSlotPath(devVSI.ToString(), ref vendor_id, ref model_id, dev.Slot_path);

                            // store the values
                            dev.Vendor_ID = vendor_id;
                            dev.Model_ID = model_id;

                            // DeviceRootKeyPath + VendorID(4) & ModelID(4) + Subsystem ID + Revision ID + Device Instance
                            // shoudl be unique if the calling app is unique or exclusively using the PCI instrument
                            dev_param_keyname = (DeviceRootKeyPath + devVSI.ToString()) + @"\" + @"Device Parameters";

                            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(dev_param_keyname))
                            {
                                if (key != null)
                                {
                                    if (key.GetValue(TranslationDLLStringValueName) != null)
                                    {
                                        dev.IsKeysightDev = true;
                                        dev.UseTranslationDll = true;
                                    }
                                }
                            }
                        }
                        // check registry property if Mfg (Manf)
                        if (SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref devInfo, SPDRP_MFG, ref regDataType,
                                                        devCpanelDesc, MAX_LEN, ref resultSize) == true)
                        {
                            // Vendor must be read before the class check below, because that check
                            // searches Vendor for parentheses.
                            dev.Vendor = devCpanelDesc.ToString();
                        }

                        // check registry property of device description (desc)
                        if (SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref devInfo, SPDRP_DEVICEDESC, ref regDataType,
                                                        devDesc, MAX_LEN, ref resultSize) == true)
                        {
                            dev.Model = devDesc.ToString();
                        }
                        // check registry property if driver is installed
                        if (SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref devInfo, SPDRP_CLASSGUID, ref regDataType,
                                                        driverInstalled, MAX_LEN, ref resultSize) == true)
                        {
                            // Unlike the list-returning overload, system-class devices are kept in
                            // deviceList; they are only marked and copied to sysDeviceList.
                            if (string.Equals(driverInstalled.ToString(), SystemClassID, StringComparison.CurrentCultureIgnoreCase) == true)
                            {
                                // Both '(' and ')' must appear somewhere in the manufacturer text,
                                // in any order; a system-class device whose text lacks either one
                                // stays only in deviceList with IsSystemDevice unset.
                                if (dev.Vendor.IndexOf("(") >= 0 && dev.Vendor.IndexOf(")") >= 0)
                                {
                                    // The same DeviceInfo object goes into both lists, so a change
                                    // made through one list shows in the other.
                                    dev.IsSystemDevice = true;
                                    sysDeviceList.Add(dev);
                                }
                            }
                        }

                        // Every device whose status could be read is added, whether or not any of
                        // the property reads succeeded.
                        deviceList.Add(dev);

                        // clean up
                        dev = null;
                        devCpanelDesc = null;
                        devVSI = null;
                        driverInstalled = null;
                        busNumber = null;
                        address = null;
                        devDesc = null;
                    }

                    id++;

                    // next device
                    success = SetupDiEnumDeviceInfo(deviceInfoSet, id, ref devInfo);
                    error = Marshal.GetLastWin32Error();
                }
            }
            catch (Exception)
            {
            }

            // Data structure to DeviceInfo => ChildrenList
            if (deviceList.Count > 0)
            {
                // Every pair of devices is compared, so n devices cost n×n checks; with 40 devices
                // that is 1600 comparisons, which stays cheap at PCI device counts.
                foreach (DeviceInfo parentDev in deviceList)
                {
                    if (parentDev != null)
                    {
                        foreach (DeviceInfo childDev in deviceList)
                        {
                            if (childDev != null)
                            {
                                // A device whose parent is outside this set, such as a device on a
                                // root bus, is added to no ChildrenList; a device found twice as a
                                // child would be added twice, and this runs after the catch, so
                                // devices gathered before an exception are still linked.
                                if (childDev.ParentDevInstID == parentDev.DevInstID)
                                {
                                    parentDev.ChildrenList.Add(childDev);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the descriptors of the device's current resource allocation, or of its boot
        /// configuration if that fails, and appends one DeviceResource per memory or I/O descriptor
        /// to rsrcList. bar_num counts only these kept descriptors in the order found, so the order
        /// IO, Mem, IRQ, Mem gives bar_num 0, 1 and 2, and that count need not match the device's
        /// own BAR index.
        /// </summary>
        private static void GetResources(uint devInst, ArrayList rsrcList)
        {
            try
            {
                uint resSize = 0;
                int num_bars_found = 0;
                DeviceResource res;
                bool readFailed;

                // These pointers are passed by ref, so the cfgmgr32 calls overwrite them with
                // handles; pRsrcID is the only one that is used as a real buffer, receiving the
                // descriptor type.
                IntPtr prevRsrDes = IntPtr.Zero;
                IntPtr rsrDes = IntPtr.Zero;
                IntPtr rsrDes2 = IntPtr.Zero;
                IntPtr pRsrcID = Marshal.AllocHGlobal(sizeof(ulong));

                // A device with neither an allocated nor a boot configuration contributes no
                // resources, and rsrcList stays as it was.
                int res2 = CM_Get_First_Log_Conf(ref prevRsrDes, devInst, ALLOC_LOG_CONF);
                if (res2 != CR_SUCCESS)
                {
                    res2 = CM_Get_First_Log_Conf(ref prevRsrDes, devInst, BOOT_LOG_CONF);
                    if (res2 != CR_SUCCESS)
                    {
                        Marshal.FreeHGlobal(prevRsrDes);
                        Marshal.FreeHGlobal(rsrDes);
                        Marshal.FreeHGlobal(pRsrcID);
                        Marshal.FreeHGlobal(rsrDes2);
                        return;
                    }
                }

                // Type 0 returns the first descriptor of any kind; a configuration with no
                // descriptors returns here with nothing added.
                res2 = CM_Get_Next_Res_Des(ref rsrDes, prevRsrDes, 0, pRsrcID, 0);
                if (res2 != CR_SUCCESS)
                {
                    CM_Free_Log_Conf_Handle(prevRsrDes);
                    Marshal.FreeHGlobal(rsrDes);
                    Marshal.FreeHGlobal(rsrDes2);
                    Marshal.FreeHGlobal(pRsrcID);
                    return;
                }

                do
                {
                    resSize = 0;
                    readFailed = false;
                    // Read from the buffer filled by the previous CM_Get_Next_Res_Des call, so it
                    // always describes the current rsrDes.
                    uint rsrcID = (uint)Marshal.ReadInt32(pRsrcID);
                    // The size reported here is what the data call is allowed to copy into the
                    // fixed struct.
                    res2 = CM_Get_Res_Des_Data_Size(ref resSize, rsrDes, 0);
                    if (res2 != CR_SUCCESS)
                    {
                        CM_Free_Res_Des_Handle(rsrDes);
                        CM_Free_Log_Conf_Handle(prevRsrDes);
                        Marshal.FreeHGlobal(pRsrcID);
                        CM_Free_Res_Des_Handle(rsrDes2);
                        return;
                    }

                    // Only the memory and I/O kinds are kept; DMA, IRQ, bus-number and other
                    // descriptors pass through the default branch but still advance the chain.
                    switch ((int)rsrcID)
                    {
                        case (int)ResType_Mem:
                            MEM_RESOURCE_S memResource = new MEM_RESOURCE_S();
                            res2 = CM_Get_Res_Des_Data(rsrDes, ref memResource, resSize, 0);
                            if (res2 != CR_SUCCESS)
                            {
                                readFailed = true;
                                CM_Free_Res_Des_Handle(rsrDes);
                                CM_Free_Log_Conf_Handle(prevRsrDes);
                                Marshal.FreeHGlobal(pRsrcID);
                                CM_Free_Res_Des_Handle(rsrDes2);
                                break;
                            }

                            res = new DeviceResource();
                            res.type = (int)ResType_Mem;
                            res.bar_num = num_bars_found;
                            // The allocated range is taken from the descriptor header, not from
                            // the range part of the struct.
                            res.min = memResource.MEM_Header.MD_Alloc_Base;
                            res.max = memResource.MEM_Header.MD_Alloc_End;
                            // Incremented only after a successful read, so numbering has no gaps
                            // for descriptors that are skipped.
                            num_bars_found++;

                            // A null list still lets the walk run to its end, but nothing is
                            // recorded.
                            if (rsrcList != null)
                            {
                                rsrcList.Add(res);
                            }
                            break;

                        case (int)ResType_IO:
                            IO_RESOURCE_S ioResource = new IO_RESOURCE_S();
                            res2 = CM_Get_Res_Des_Data(rsrDes, ref ioResource, resSize, 0);
                            if (res2 != CR_SUCCESS)
                            {
                                readFailed = true;
                                CM_Free_Res_Des_Handle(rsrDes);
                                CM_Free_Log_Conf_Handle(prevRsrDes);
                                Marshal.FreeHGlobal(pRsrcID);
                                CM_Free_Res_Des_Handle(rsrDes2);
                                break;
                            }

                            res = new DeviceResource();
                            res.type = (int)ResType_IO;
                            res.bar_num = num_bars_found;
                            // For I/O, min and max are port numbers, for example 0xE000 to 0xE07F
                            // for a 128-port window.
                            res.min = ioResource.IO_Header.IOD_Alloc_Base;
                            res.max = ioResource.IO_Header.IOD_Alloc_End;
                            num_bars_found++;

                            if (rsrcList != null)
                            {
                                rsrcList.Add(res);
                            }
                            break;

                        // Descriptors of other kinds are not recorded and do not increase
                        // num_bars_found.
                        default:
                            break;
                    }
                    if (readFailed)
                    {
                        // we are done...
                        return;
                    }

                    // The handle processed before this one is released, and the current descriptor
                    // becomes the base from which CM_Get_Next_Res_Des continues.
                    CM_Free_Res_Des_Handle(rsrDes2);
                    rsrDes2 = rsrDes;

                    // The loop ends when no descriptor follows the current one, or when any other
                    // error is returned.
                    res2 = CM_Get_Next_Res_Des(ref rsrDes, rsrDes2, 0, pRsrcID, 0);
                }
                while (res2 == CR_SUCCESS);

                // Releases the last descriptor, which became rsrDes2 on the final pass through the
                // loop.
                CM_Free_Res_Des_Handle(rsrDes2);
                CM_Free_Log_Conf_Handle(prevRsrDes);
                Marshal.FreeHGlobal(pRsrcID);
            }
            catch (Exception)
            {
            }
        }

        /*
         * PCI\VEN_14E4&DEV_1697&SUBSYS_14E4&REV_00
         * VEN_####&DEV_####&SUBSYS_##&REV_##
         * STR is a place to store a DEVINFO on return args
         */
        private static void ParseIDSlotPath(string id_str, ref int vendor_id, ref int model_id, StringBuilder slotPath)
        {
            // Splits the instance ID on '_' and '&'. The last piece becomes the slot path with
            // commas every two characters from the right, the first piece that parses as hex
            // becomes vendor_id and the second becomes model_id. For
            // "PCI\VEN_10B5&DEV_9054&SUBSYS_905410B5&REV_0B\4&2A3B&0&0010" this gives slot
            // "00,10", vendor 0x10B5 and model 0x9054, while "PCI\VEN" and "DEV" fail to parse and
            // are skipped.
            bool idFlag = false;
            bool modelIdFlag = false;

            // '\' is not a separator, so the REV piece and the first instance piece stay joined
            // (for example "0B\4"), which does not matter because parsing stops at the model ID.
            string[] p = id_str.Split(new Char[] { '_', '&' }); //ID引数の区切り文字

            //PCIバス,デバイス,ファンクション番号
            if (p.Length >= 5)
            {
                // Fewer than five pieces leaves the slot path and both IDs untouched.
                string slot = p[p.Length - 1];
                slotPath.Append(slot);

                // Inserting from the right keeps the earlier positions valid; for "0A0010",
                // inserting at 4 and then at 2 gives "0A,00,10", and the positions count from the
                // start of slotPath, so they are right only when it is empty on entry.
                for (int i = slot.Length - 2; i > 0; i -= 2)
                {
                    slotPath.Insert(i, ',');
                }

                for (int i = 0; i < p.Length; i++)
                {
                    try
                    {
                        // A piece of more than eight hex digits throws OverflowException, which is
                        // not caught here and reaches the caller's catch, ending its walk.
                        int value = int.Parse(p[i], NumberStyles.AllowHexSpecifier);
                        if (idFlag == false)
                        {
                            idFlag = true;
                            vendor_id = value; //ベンダーID
                        }
                        else if (modelIdFlag == false)
                        {
                            modelIdFlag = true;
                            model_id = value; //モデルID
                            break;
                        }
                    }
                    catch (FormatException)
                    {
                    }
                }
            }
        }

        private static int ParseForPCIRootBus(string locationPathStr)
        {
            // Takes the hex text between the first '(' and the first ')', so
            // "PCIROOT(0)#PCI(0800)" gives 0 and "PCIROOT(1A)#PCI(0100)" gives 26.
            int retRootBus = 0;
            if (locationPathStr != null)
            {
                try
                {
                    /*
                     ACPI(_SB_)#ACPI(PCI0)#ACPI(AGP_)#ACPI(PCI6)#PCIROOT(1)#PCI(0100)
                     PCIRoot with data 1 is on bus 7 starting at bus 1 (indexed from 0)
                     PCIROOT(0)#PCI(0800)
                     -----------------------------^
                     */

                    retRootBus = int.Parse(locationPathStr.Substring(locationPathStr.IndexOf('(') + 1, locationPathStr.IndexOf(')')
                        - locationPathStr.IndexOf('(') - 1), NumberStyles.AllowHexSpecifier);
                }
                catch (Exception)
                {
                }
            }

            // A null path, missing parentheses or non-hex text inside them all give 0, which is
            // the same result as root bus 0.
            return retRootBus;
        }


    }

    /// <summary>
    /// Maps any bound value to a Visibility for one-way WPF bindings: null, or a value whose
    /// ToString is empty, gets EmptyTreatment and everything else gets NonEmptyTreatment; both can
    /// be set in XAML, for example to Hidden so that layout space is kept.
    /// </summary>
    [ValueConversion(typeof(string), typeof(Visibility))]
    public class StringToVisibilityConverter : IValueConverter
    {
        // Empty Strings -> Collapsed, non Empty Strings -> Visible
        public StringToVisibilityConverter()
        {
            // With these defaults, empty text collapses the element and removes it from layout.
            this.EmptyTreatment = Visibility.Collapsed;
            this.NonEmptyTreatment = Visibility.Visible;
        }
        public Visibility EmptyTreatment { get; set; }
        public Visibility NonEmptyTreatment { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A string of spaces is not empty, so it counts as non-empty and is shown; a value
            // that is not a string is judged by its ToString.
            if (value == null || String.IsNullOrEmpty(value.ToString()))
            {
                return this.EmptyTreatment;
            }
            else
            {
                return this.NonEmptyTreatment;
            }
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The converter works only one way, so a TwoWay or OneWayToSource binding that uses it
            // throws when the value is written back.
            throw new NotSupportedException();
        }
    }
}
