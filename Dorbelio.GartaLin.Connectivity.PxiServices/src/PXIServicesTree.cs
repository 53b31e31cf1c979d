/*
 * Discovers the PXI chassis, system modules and peripheral modules registered under the PXISA
 * services tree in the 32-bit view of HKEY_LOCAL_MACHINE. For each vendor and model subkey that
 * passes an EnumOption vendor filter, it reads the Version and Library values, loads the driver
 * DLL, asks the driver for an instance count, and queries every instance for names, address info,
 * bus, link and slot data. Results are appended to lists the caller supplies. The public methods
 * share no state beyond the registry path constants, and each opens its own registry handles.
 * Failures are written through Utility.EventViewerWriteEntry and swallowed, so a caller gets a
 * partly filled list rather than an exception. System modules get a second pass that drops
 * duplicates by chassis identity and links cascaded modules to their direct parent.
 */
using System;
using System.Collections; // For using ArrayList class
using System.Collections.Generic; // For using List<T> class 
using System.Text;
using Microsoft.Win32; // For reading in the PXISA registry keys
using System.Diagnostics; // For writing in EventLog file
using ConnectionExpert.Server.Framework;

namespace Dorbelio.GartaLin.Connectivity
{
    //This class implements the search and detection of all PXI services (chassis, system controllers, peripheral modules) registered in the PXISA services tree. It reads the PXISA 
    //Services Tree in the system registry and for each interface and enabled services that it contains, it looks for respective values in that register. Some values (for example, path to the description file)
    //are common in whole PXISA services tree, and thus are found only once.
    //Note that for each enabled service instance provided by other vendors, the following PXISA service-specific functions will be called, which are provided by this (other) vendor in its service-specific driver dll.
    //These functions are registered in the same PXISA services tree, under that services: path to access these functions is in registry ("Library").
    //Each of these driver functions returns a value of Extended Error Info type (by definition): 
    //a) a zero value if the function was successful,
    //b) a negative value if the function failed,
    //c) and a positive non-zero value if the function was successful but generated a warning. By definition, the function returns in a warning a 32-bit value describing the problem. Also, the warning information
    //can be returned by the function in the Warning argument of the respective function.
    public class PXIServicesTree
    {
        //Path to look for the location where descriptions files of all PXISA services are stored
        private const string pxiDescFileKeyPath = "SOFTWARE\\PXISA\\CurrentVersion";
        //Path to look for the registered chassis services
        private const string pxiChassisKeyPath = "SOFTWARE\\PXISA\\Services\\Chassis";
        //Path to look for the registered system module services
        private const string pxiSystemModulesKeyPath = "SOFTWARE\\PXISA\\Services\\System Modules";
        //Path to look for the registered peripheral modules services
        private const string pxiPeripheralModulesKeyPath = "SOFTWARE\\PXISA\\Services\\Peripheral Modules";
    
        // This function finds all chassis services registered on the PXISA Services Tree. It uses option parameter to distinguish between Keysight only
        // chassis, non-Keysight only chassis, or all chassis. 
        // Note that the list parameter sent by the caller may already contain chassis enumerated by "other" chassis vendors (in other words, not Keysight).
        // Keysight chassis already present in that list are updated instead of being added again.
        public static void Chassis(List<PXIChassis> chassisList, EnumOption option, LogToEventViewer logToEventViewer)
        {
            //Bail out if the list parameter is invalid
            if (chassisList == null)
            {
                // A null list ends the call right after this one informational log entry. Nothing
                // is read from the registry and no exception reaches the caller.
                Utility.EventViewerWriteEntry("No chassis instance is reported by the registered chassis on the PXISA services tree.", EventLogEntryType.Information, logToEventViewer);
                return;
            }

            //Start processing
            string descFilePath = string.Empty;
            // Only moves forward for an instance that has slots. Because the instance loop below
            // breaks on the first instance without slots, this value equals the loop index i
            // whenever it is passed to a driver call, starting at 1.
            int chassisTypeCode; //Chassis instance number passed to the chassis driver
            // Output of PXISA_Chassis_GetCount. It is reset to 0 before each call, so a driver
            // that writes nothing still leaves a count that skips the model.
            int chassisCount; //Total number (for vendor and model) of chassis instances in the system
            // Set to -100 before each PXI1 segment is processed. The same -100 is stored in
            // PXI1BusNumbers when a segment lookup fails, so later code can tell a failed segment
            // from a real bus number.
            int romBusNumber; //PCI bus number of a ROM bus (PXI1 bus segment)
            string driverPath;
            // Registry path of one vendor branch relative to HKLM, built as the chassis services
            // path plus a backslash plus the vendor subkey name. It is reused to build each model
            // path below.
            string chassisKey;
            string chassisModelKey;
            string chassisDescPath;
            // Every instance is built as a copy of the per-model base chassis, so values read from
            // the description file are set once and shared by all instances of that model.
            PXIChassis newChassis;
            int ret; //Function return value
            bool descFileReset = false; //Becomes true when the first description file is found; the description file path is then taken from it
            // Length of the list before this call adds anything. The ktOnly duplicate check
            // compares new chassis only with these first entries that the caller brought in, never
            // with chassis added during this same call.
            int chassisCountPrevious = chassisList.Count;

            // This branch only picks the start message. The vendor filtering itself happens in the
            // two conditions inside the vendor loop.
            if (option == EnumOption.ktOnly)
            {
                Utility.EventViewerWriteEntry("Start searching PXISA for all installed Keysight chassis....", EventLogEntryType.Information, logToEventViewer);
            }
            else if (option == EnumOption.all)
            {
                Utility.EventViewerWriteEntry("Start searching PXISA for all installed chassis....", EventLogEntryType.Information, logToEventViewer);
            }
            else
            {
                Utility.EventViewerWriteEntry("Start searching PXISA for all installed non-Keysight chassis....", EventLogEntryType.Information, logToEventViewer);
            }

            // Any exception thrown below ends the whole enumeration and goes to the catch at the
            // end. Examples are a failed ReadAllLines, a driver call or a registry access. The
            // default-path reset is skipped as well. Chassis already added to the list stay in it.
            try
            {
                //Read the description file path for all PXI services
                using (RegistryKey pxiKeyHKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    // Registry32 selects the 32-bit view of HKLM even from a 64-bit process, so
                    // every lookup in this class sees the same PXISA tree whatever the process
                    // bitness.
                    if (pxiKeyHKLM != null)
                    {
                        using (RegistryKey pxiDescFileKey = pxiKeyHKLM.OpenSubKey(pxiDescFileKeyPath))
                        {
                            if (pxiDescFileKey != null)
                            {
                                // When the value is missing, descFilePath stays empty and is still
                                // passed to Utility.FindFile for every model. The final check then
                                // uses that empty path to decide on the registry reset.
                                object descValue = pxiDescFileKey.GetValue("ChassisDescriptionFilePath");
                                if (descValue != null)
                                {
                                    descFilePath = descValue.ToString();
                                }
                            }
                        }

                        //Retrieve all registered chassis services from the PXISA services tree; pickup both Keysight and non-Keysight chassis
                        using (RegistryKey pxiChassisKey = pxiKeyHKLM.OpenSubKey(pxiChassisKeyPath))
                        {
                            if (pxiChassisKey != null)
                            {
                                // Process chassis vendor branch
                                foreach (string chassisVendorKeyName in pxiChassisKey.GetSubKeyNames())
                                {
                                    // First filter. With ktOnly a vendor subkey passes only if its
                                    // lowercase name contains one of the two vendor substrings
                                    // tested here. With all or other, every vendor passes this
                                    // test.
                                    if (option != EnumOption.ktOnly
                                        || chassisVendorKeyName.ToLower().IndexOf("agilent") >= 0
                                        || chassisVendorKeyName.ToLower().IndexOf("keysight") >= 0)
                                    {
                                        // Second filter, which only acts for option other. It
                                        // rejects a vendor whose name contains one of the vendor
                                        // substrings and also the word "technologies". Such a name
                                        // passes ktOnly but fails other, while a name with a
                                        // vendor substring but without "technologies" passes both.
                                        if (option != EnumOption.other
                                            || !(chassisVendorKeyName.ToLower().IndexOf("agilent") >= 0
                                              || chassisVendorKeyName.ToLower().IndexOf("keysight") >= 0)
                                            || (chassisVendorKeyName.ToLower().IndexOf("technologies") < 0))
                                        {
                                            //Registry path to the chassis vendor subkeys
                                            chassisKey = pxiChassisKeyPath + "\\" + chassisVendorKeyName;

                                            //Process chassis models for chassis vendor
                                            using (RegistryKey pxiChassisModelKey = pxiKeyHKLM.OpenSubKey(chassisKey))
                                            {
                                                // A vendor subkey that appeared in GetSubKeyNames
                                                // but cannot be opened is logged as a warning, and
                                                // the loop moves on to the next vendor.
                                                if (pxiChassisModelKey != null)
                                                {
                                                    //Process chassis model subkeys
                                                    foreach (string chassisModel in pxiChassisModelKey.GetSubKeyNames())
                                                    {
                                                        //Locate the chassis model description file
                                                        chassisDescPath = Utility.FindFile(descFilePath, chassisVendorKeyName, chassisModel, logToEventViewer);
                                                        // FindFile gives an empty string when no description
                                                        // file is found for this vendor and model. The model
                                                        // is then skipped with the warning at the end of
                                                        // this block.
                                                        if (chassisDescPath != string.Empty)
                                                        {
                                                            // Only the first description file found during the
                                                            // whole call may change descFilePath. Later models,
                                                            // including those of other vendors, search in the
                                                            // folder taken from that first file.
                                                            if (!descFileReset)
                                                            {
                                                                descFileReset = true;
                                                                // Keeps everything up to and including the last
                                                                // backslash. For example, a file path of
                                                                // C:\Desc\Chassis\model.ini gives C:\Desc\Chassis\
                                                                // with the trailing separator, and this may differ
                                                                // from the registry value only by that separator.
                                                                string newPath = chassisDescPath.Substring(0, (chassisDescPath.LastIndexOf('\\') + 1));
                                                                if (!newPath.Equals(descFilePath))
                                                                {
                                                                    descFilePath = newPath; //Update path for rest of processing
                                                                }
                                                            }

                                                            //Cache the description file content
                                                            string[] chassisDescFileContent = System.IO.File.ReadAllLines(chassisDescPath);

                                                            // Found the description file so far. Now find the path of the chassis control driver DLL for the registered chassis vendor and chassis model
                                                            driverPath = string.Empty;
                                                            // Full model key path, vendor path plus the model
                                                            // subkey name. It is opened separately from the
                                                            // vendor key so that each model's values are read
                                                            // from its own key.
                                                            chassisModelKey = chassisKey + "\\" + chassisModel;

                                                            using (RegistryKey pxiChassisModelKey2 = pxiKeyHKLM.OpenSubKey(chassisModelKey))
                                                            {
                                                                if (pxiChassisModelKey2 != null)
                                                                {
                                                                    object chassisVersionValue = pxiChassisModelKey2.GetValue("Version");
                                                                    // A model key without a Version value is skipped
                                                                    // before its Library is read. The using block still
                                                                    // disposes the key when continue leaves it.
                                                                    if (chassisVersionValue == null)
                                                                    {
                                                                        continue; //No "Version" value is found. Continue with the next chassis model
                                                                    }
                                                                    int driverVersion;
                                                                    // A value that does not parse as an integer leaves
                                                                    // driverVersion at 0, so such a model always fails
                                                                    // the version check below.
                                                                    int.TryParse(chassisVersionValue.ToString(), out driverVersion);
                                                                    // The major version sits in the upper 16 bits, so 1
                                                                    // << 16 = 65536 stands for v1.0. A stored value of
                                                                    // 65539 (v1.3) passes, and 65535 (v0.65535) is
                                                                    // rejected.
                                                                    if (driverVersion < (1 << 16))
                                                                    {
                                                                        continue; //Driver version is lower than v1.0. Continue with the next chassis model
                                                                    }

                                                                    object chassisDllValue = pxiChassisModelKey2.GetValue("Library");
                                                                    if (chassisDllValue != null)
                                                                    {
                                                                        // A Library value that exists but converts to an
                                                                        // empty string leaves driverPath empty. That case
                                                                        // reaches the "driver DLL not found" branch rather
                                                                        // than the warning just below.
                                                                        driverPath = chassisDllValue.ToString();
                                                                    }
                                                                    else
                                                                    {
                                                                        Utility.EventViewerWriteEntry("Chassis driver is not found for chassis model: " + chassisModel + ". Skip processing...", EventLogEntryType.Warning, logToEventViewer);
                                                                        continue;
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    Utility.EventViewerWriteEntry("Failed to open chassis model key for chassis model: " + chassisModel + " and chassis vendor: " + chassisVendorKeyName + ". Skip processing...", EventLogEntryType.Warning, logToEventViewer);
                                                                    continue;
                                                                }
                                                            }

                                                            // By the time this check runs, a missing Library
                                                            // value has already caused a continue. So the else
                                                            // branch only covers a Library value that is an
                                                            // empty string.
                                                            if (driverPath != string.Empty)
                                                            {
                                                                //Create an instance of chassis driver class
                                                                PXIChassisDriver chassisDriver = new PXIChassisDriver();
                                                                // The finally block disposes the driver after all
                                                                // instances of this model have been processed. This
                                                                // covers a normal finish, an early break, and a
                                                                // thrown exception alike.
                                                                try
                                                                {
                                                                    //Initialize the driver
                                                                    chassisDriver.LoadPXIChassisDriver(driverPath);
                                                                    // A handle of zero or less is treated as a failed
                                                                    // load, and the model is skipped with a warning. No
                                                                    // driver function is called in that case.
                                                                    if (chassisDriver.DriverHandle.ToInt64() > 0)
                                                                    {
                                                                        //Retrieve the total number of chassis services for selected chassis model and vendor (the warning if any has been made a positive non-zero value)
                                                                        chassisCount = 0;
                                                                        chassisTypeCode = 0;
                                                                        // The vendor and model subkey names are passed to
                                                                        // the driver exactly as they appear in the registry.
                                                                        // Return codes follow the convention in the class
                                                                        // comment: negative means failure, positive means a
                                                                        // warning.
                                                                        ret = chassisDriver.PXISA_Chassis_GetCount(chassisVendorKeyName, chassisModel, out chassisCount);
                                                                        //The function returns a positive warning if the function was successful but had generated a warning.
                                                                        if ((ret >= 0) //Chassis driver call stack is OK if returns a value >= 0
                                                                        && (chassisCount > 0))//The number of chassis model instances in the system must be at least one
                                                                        {
                                                                            // A warning still lets the instances be processed.
                                                                            // It only adds a warning entry to the log.
                                                                            if (ret > 0)
                                                                            {
                                                                                Utility.EventViewerWriteEntry("PXISA_Chassis_GetCount(...) returns a warning when processing chassis: " + chassisModel + ", from vendor: " + chassisVendorKeyName, EventLogEntryType.Warning, logToEventViewer);
                                                                            }
                                                                            Utility.EventViewerWriteEntry("The number of instances for chassis model: " + chassisModel + " from " + chassisVendorKeyName + ", is: " + chassisCount.ToString(), EventLogEntryType.Information, logToEventViewer);

                                                                            //Create an instance of the processing (base) chassis object. This instance will contain the properties valid for all chassis model instances (examples are vendor, model, timing)
                                                                            PXIChassis chassis = new PXIChassis();
                                                                            if (chassis != null)
                                                                            {
                                                                                // The trigger manager is found from the vendor and
                                                                                // model names before the description file is
                                                                                // processed. Both results are then copied into every
                                                                                // instance through the copy constructor.
                                                                                chassis.TriggerManager = Utility.FindChassisTriggerManager(chassisVendorKeyName, chassisModel);

                                                                                //Process the description file
                                                                                Utility.ProcessChassisDesc(chassis, chassisDescPath, logToEventViewer);

                                                                                //Process all instances of registered chassis model: enumerate each chassis model instance with its own PXI bus segments and PCI bus numbers
                                                                                for (int i = 1; i <= chassisCount; i++)
                                                                                {
                                                                                    //Create a new (cloned) local chassis object for this instance
                                                                                    newChassis = new PXIChassis(chassis);
                                                                                    // After this null check, IsKeysightChassis is set to
                                                                                    // 1 only when the vendor name contains one of the
                                                                                    // vendor substrings and also "technologies". This
                                                                                    // test is stricter than the ktOnly filter, so a
                                                                                    // vendor accepted by ktOnly can still get 0 here.
                                                                                    if (newChassis != null)
                                                                                    {
                                                                                        //Update this object with chassis instance specific information
                                                                                        newChassis.IsKeysightChassis = ((chassisVendorKeyName.ToLower().IndexOf("agilent") >= 0
                                                                                                                        || chassisVendorKeyName.ToLower().IndexOf("keysight") >= 0)
                                                                                                                        && (chassisVendorKeyName.ToLower().IndexOf("technologies") >= 0))
                                                                                                                            ? 1
                                                                                                                            : 0;

                                                                                        // Every chassis enumerated by this method gets
                                                                                        // ChassisType 2. The same value is written when an
                                                                                        // existing entry is updated in the duplicate branch
                                                                                        // below.
                                                                                        newChassis.ChassisType = 2;
                                                                                        newChassis.ChassisDriverPath = driverPath;
                                                                                        newChassis.DescriptionFile = chassisDescPath;

                                                                                        //Find all PXI ROM bus numbers for each ROM bus segment
                                                                                        if (newChassis.Slots.Length > 0)
                                                                                        {
                                                                                            // Bus-number lookup runs only when the parsed
                                                                                            // description yields at least one slot. Otherwise
                                                                                            // the else branch breaks out of the instance loop,
                                                                                            // and no instance of this model is added.
                                                                                            romBusNumber = -100;
                                                                                            chassisTypeCode++;

                                                                                            // PXI1BusSegmentListArray, PXI1BusNumbers and
                                                                                            // PXI1BusSegArray are indexed together by j.
                                                                                            // PXI1BusNumbers must therefore be at least as long
                                                                                            // as the segment list, or the store below throws.
                                                                                            for (int j = 0; j < newChassis.PXI1BusSegmentListArray.Length; j++)
                                                                                            {
                                                                                                // The driver is asked once per PXI1 segment, given
                                                                                                // the segment number and the 1-based instance
                                                                                                // number. A chassis with three segments makes three
                                                                                                // calls for each instance.
                                                                                                ret = chassisDriver.PXISA_Chassis_GetPCIRootBusNumber(chassisVendorKeyName, chassisModel, newChassis.PXI1BusSegmentListArray[j], chassisTypeCode, out romBusNumber);
                                                                                                if (ret >= 0) //Driver call is considered success if returns a value >= 0, which can/not be a warning
                                                                                                {
                                                                                                    if (ret > 0)
                                                                                                    {
                                                                                                        Utility.EventViewerWriteEntry("PXISA_Chassis_GetPCIRootBusNumber(...) returns a warning when processing chassis: " + chassisModel + ", instance: " + i.ToString(), EventLogEntryType.Warning, logToEventViewer);
                                                                                                    }
                                                                                                    Utility.EventViewerWriteEntry("PCI bus number for PXI1 bus segment number " + newChassis.PXI1BusSegmentListArray[j].ToString() + " is: " + romBusNumber.ToString() + " for chassis model: " + newChassis.Model, EventLogEntryType.Information, logToEventViewer);
                                                                                                    // The bus number is recorded at the segment's index.
                                                                                                    // This keeps PXI1BusNumbers in the same order as the
                                                                                                    // segment list.
                                                                                                    newChassis.PXI1BusNumbers[j] = romBusNumber;

                                                                                                    //Update slots: set the PXI ROM bus for each chassis slot of this bus segment (newChassis.PXI1BusSegArray list)
                                                                                                    for (int k = 0; k < (newChassis.PXI1BusSegArray[j]).Length; k++)
                                                                                                    {
                                                                                                        // PXI1BusSegArray[j] lists the slot numbers on
                                                                                                        // segment j. Each is matched to a Pxi1Slots entry by
                                                                                                        // Slot_num with a linear search. For example, if
                                                                                                        // segment j lists slots 2 to 5 and the driver
                                                                                                        // returns bus 7, those four slots get Bus_num 7. A
                                                                                                        // slot number with no matching entry is ignored.
                                                                                                        int slotID = (newChassis.PXI1BusSegArray[j])[k];
                                                                                                        //Find the slot with Slot_num = slotID in the PXI1 slots array
                                                                                                        for (int s = 0; s < newChassis.Pxi1Slots.Length; s++)
                                                                                                        {
                                                                                                            if (newChassis.Pxi1Slots[s].Slot_num == slotID)
                                                                                                            {
                                                                                                                newChassis.Pxi1Slots[s].Bus_num = romBusNumber; //Update slot Bus number
                                                                                                                break;
                                                                                                            }
                                                                                                        }
                                                                                                    }
                                                                                                }
                                                                                                else
                                                                                                {
                                                                                                    // A failed segment does not stop the instance. It is
                                                                                                    // stored as -100 and the chassis is marked
                                                                                                    // unverified, but it is still added to the list.
                                                                                                    Utility.EventViewerWriteEntry("Failed to retrieve PCI bus number for PXI1 bus segment number " + newChassis.PXI1BusSegmentListArray[j].ToString() + " for chassis model: " + newChassis.Model + " from " + chassisVendorKeyName, EventLogEntryType.Warning, logToEventViewer);
                                                                                                    newChassis.PXI1BusNumbers[j] = (int)-100;
                                                                                                    newChassis.Verified = 0;
                                                                                                }
                                                                                            }

                                                                                            //Get chassis end point to be stored in address info, if needed
                                                                                            StringBuilder chassisEndpointAddress = new StringBuilder(500);
                                                                                            // The StringBuilder is created with capacity 500 and
                                                                                            // used as the output buffer the driver fills. The
                                                                                            // instance number is passed in the same way as for
                                                                                            // the bus-number call.
                                                                                            ret = chassisDriver.PXISA_Chassis_GetChassisEndpoint(chassisVendorKeyName, chassisModel, chassisTypeCode, chassisEndpointAddress);
                                                                                            if (ret >= 0) //PXISA_Chassis_GetChassisEndpoint can also return warnings when function is successful so cannot check to have value =0
                                                                                            {
                                                                                                Utility.EventViewerWriteEntry("Querying for chassis endpoint for " + chassisVendorKeyName + " " + chassisModel + " and chassis instance " + chassisTypeCode.ToString() + " returned chassis end point address: " + chassisEndpointAddress.ToString() + " and status code: " + ret.ToString(), EventLogEntryType.Information, logToEventViewer);
                                                                                                // AddressInfo and ChassisEndpointAPISupported are
                                                                                                // set only when the call succeeds. After a failure,
                                                                                                // the values copied from the base chassis are left
                                                                                                // untouched.
                                                                                                newChassis.AddressInfo = chassisEndpointAddress.ToString();
                                                                                                newChassis.ChassisEndpointAPISupported = 1;
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                Utility.EventViewerWriteEntry("Failed to query for chassis endpoint for " + chassisVendorKeyName + " " + chassisModel + ". Probably, extended chassis driver API is not implemented.", EventLogEntryType.Information, logToEventViewer);
                                                                                            }

                                                                                            //Now, the Chassis RM is ready to publish this new PXI chassis. Add it to the PXI chassis list.
                                                                                            string pxi1BusNumberList = string.Empty;
                                                                                            // Builds a comma-separated copy of the bus numbers
                                                                                            // and trims the trailing comma. For example, [3,
                                                                                            // -100] becomes "3,-100".
                                                                                            foreach (int item in newChassis.PXI1BusNumbers)
                                                                                            {
                                                                                                pxi1BusNumberList += item.ToString() + ",";
                                                                                            }
                                                                                            newChassis.PXI1BusNumberList = pxi1BusNumberList.TrimEnd(',');

                                                                                            // Compare the ROM bus numbers as well (in addition to vendor and model) to avoid enumerating a chassis twice
                                                                                            if (chassisCountPrevious > 0 && option == EnumOption.ktOnly)
                                                                                            {
                                                                                                // Kept across the loop so that, after a match, the
                                                                                                // break leaves the loop and the continue below skips
                                                                                                // adding the new instance.
                                                                                                bool isSameChassisFound = false;
                                                                                                for (int j = 0; j < chassisCountPrevious; j++)
                                                                                                {
                                                                                                    PXIChassis previousChassisObj = chassisList[j];

                                                                                                    // A candidate must match on Vendor, Model and the
                                                                                                    // number of PXI1 segments before any bus numbers are
                                                                                                    // compared.
                                                                                                    if ((previousChassisObj.Vendor.Equals(newChassis.Vendor))
                                                                                                       && (previousChassisObj.Model.Equals(newChassis.Model))
                                                                                                       && (previousChassisObj.PXI1BusNumbers.Length == newChassis.PXI1BusNumbers.Length))
                                                                                                    {
                                                                                                        // Only the new chassis's first segment bus number is
                                                                                                        // looked for among the earlier chassis's bus
                                                                                                        // numbers. Other segments are not compared.
                                                                                                        int firstPXI1BusNumber = newChassis.PXI1BusNumbers[0];
                                                                                                        // A first bus number of 0 or less, including the
                                                                                                        // -100 failure marker, never counts as a match. Such
                                                                                                        // a chassis is always added as a new entry.
                                                                                                        if (firstPXI1BusNumber > 0)
                                                                                                        {
                                                                                                            foreach (int busNumber in previousChassisObj.PXI1BusNumbers)
                                                                                                            {
                                                                                                                if (firstPXI1BusNumber == busNumber)
                                                                                                                {
                                                                                                                    isSameChassisFound = true;
                                                                                                                    break;
                                                                                                                }
                                                                                                            }
                                                                                                        }

                                                                                                        if (isSameChassisFound)
                                                                                                        {
                                                                                                            // On a match the existing entry is changed in place.
                                                                                                            // It is marked as the in-house chassis and gets this
                                                                                                            // method's driver path, description file, endpoint
                                                                                                            // address and endpoint-support flag. Its slot and
                                                                                                            // bus data are kept as they were.
                                                                                                            Utility.EventViewerWriteEntry("Keysight chassis model: " + newChassis.Model + " is already enumerated by the active non-Keysight PXI RM. It is updated.", EventLogEntryType.Information, logToEventViewer);
                                                                                                            previousChassisObj.IsKeysightChassis = 1;
                                                                                                            previousChassisObj.ChassisType = 2;
                                                                                                            previousChassisObj.ChassisDriverPath = driverPath;
                                                                                                            previousChassisObj.DescriptionFile = chassisDescPath;
                                                                                                            previousChassisObj.AddressInfo = newChassis.AddressInfo;
                                                                                                            previousChassisObj.ChassisEndpointAPISupported = newChassis.ChassisEndpointAPISupported;
                                                                                                            break;
                                                                                                        }
                                                                                                    }
                                                                                                }
                                                                                                // Moves on to the next instance of the model, so a
                                                                                                // matched chassis is never added a second time.
                                                                                                if (isSameChassisFound)
                                                                                                    continue;
                                                                                            }

                                                                                            Utility.EventViewerWriteEntry("Chassis model: " + newChassis.Model + " is enumerated and added to chassis list.", EventLogEntryType.Information, logToEventViewer);

                                                                                            // New instances are appended after the caller's
                                                                                            // entries, in registry order and then in instance
                                                                                            // order.
                                                                                            chassisList.Add(newChassis);
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            Utility.EventViewerWriteEntry("Bad chassis description file format (slots cannot be parsed) for chassis model: " + chassisModel + " from " + chassisVendorKeyName + ". Skip processing...", EventLogEntryType.Warning, logToEventViewer);
                                                                                            // Leaves the instance loop. Because every instance
                                                                                            // is copied from the same base chassis, an empty
                                                                                            // slot array would be empty for the remaining
                                                                                            // instances too.
                                                                                            break; //Continue with the next chassis model
                                                                                        }
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        Utility.EventViewerWriteEntry("Failed to initialize a chassis instance for chassis model: " + chassisModel + " from " + chassisVendorKeyName, EventLogEntryType.Error, logToEventViewer);
                                                                                    }
                                                                                } //end of for loop: all chassis instances of selected chassis model on the system
                                                                            }
                                                                            else
                                                                            {
                                                                                Utility.EventViewerWriteEntry("Failed to initialize a base chassis instance for chassis model: " + chassisModel + " from " + chassisVendorKeyName, EventLogEntryType.Error, logToEventViewer);
                                                                            }
                                                                        }
                                                                        else if (ret < 0)
                                                                        {
                                                                            // When GetCount succeeds but reports zero instances,
                                                                            // neither branch runs. The model is then skipped
                                                                            // without any log entry.
                                                                            Utility.EventViewerWriteEntry("Chassis API (GetCount) call failed for chassis model: " + chassisModel + " from " + chassisVendorKeyName + ". Skip processing...", EventLogEntryType.Warning, logToEventViewer);
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        Utility.EventViewerWriteEntry("Failed to load chassis driver for chassis model: " + chassisModel + " from " + chassisVendorKeyName + ". Skip processing...", EventLogEntryType.Warning, logToEventViewer);
                                                                    }
                                                                }
                                                                finally
                                                                {
                                                                    //Release the chassis object
                                                                    if (chassisDriver != null) chassisDriver.Dispose();
                                                                }
                                                            }
                                                            else
                                                            {
                                                                Utility.EventViewerWriteEntry("Chassis driver DLL not found for chassis model: " + chassisModel + " from " + chassisVendorKeyName + ". Skip processing", EventLogEntryType.Warning, logToEventViewer);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            Utility.EventViewerWriteEntry("Chassis description file not found for chassis model: " + chassisModel + " from " + chassisVendorKeyName + ". Skip processing...", EventLogEntryType.Warning, logToEventViewer);
                                                        }
                                                    }// end of for loop: all chassis model branches of selected chassis vendor
                                                }
                                                else
                                                {
                                                    Utility.EventViewerWriteEntry("Failed to open chassis vendor key for chassis vendor: " + chassisVendorKeyName + ".", EventLogEntryType.Warning, logToEventViewer);
                                                }
                                            }
                                        }
                                    }
                                } //end of for loop: all chassis branches in the PXISA Services Tree
                            }
                        }
                    }//end if(pxiKeyHKLM != null)
                    else
                    {
                        Utility.EventViewerWriteEntry("Failed to open 32-bit registry key when trying to enumerate chassis.", EventLogEntryType.Error, logToEventViewer);
                    }
                }

                // The registry is reset only when no ChassisDescriptionFilePath was read and the
                // list is still empty. The list count includes entries the caller passed in, so a
                // pre-filled list prevents the reset.
                if (descFilePath == string.Empty && chassisList.Count == 0)
                {
                    //ChassisDescriptionFilePath is not found in the PXIServicesTree. Reset it to the default.
                    string newDescFilePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\PXISA\\Descriptions\\Chassis";
                    // Both default folders are built under the common application data folder
                    // returned by the platform, one for chassis descriptions and one for module
                    // descriptions.
                    string newModDescFilePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\PXISA\\Descriptions\\Modules";
                    Utility.ResetPXISARegistry(newDescFilePath, newModDescFilePath, logToEventViewer);
                    Utility.EventViewerWriteEntry("PXISA\\CurrentVersion\\ChassisDescriptionFilePath is not found in the registry. Reset it to the default: " + newDescFilePath, EventLogEntryType.Information, logToEventViewer);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The list keeps whatever was added before
                // the failure.
                Utility.EventViewerWriteEntry("Unknown failure in enumerating PXISA chassis. Message: " + ex.Message, EventLogEntryType.Error, logToEventViewer);
            }
        }
        
        // This function finds all peripheral module services registered on the PXISA Services Tree. 
        // It uses option parameter for the same reason as in the Chassis function
        public static void PeripheralModules(List<PXIPeripheralModule> peripheralModuleList, EnumOption option, LogToEventViewer logToEventViewer)
        {
            //Bail out if the list parameter is invalid
            if (peripheralModuleList == null)
            {
                // A null list returns silently. Unlike the chassis method, nothing is logged.
                return;
            }

            //Start processing
            string peripheralModulesVendorKeyPath;
            
            // This outer catch only covers the registry walk here. Driver failures for a single
            // vendor are caught inside the private overload, which still returns its list, so
            // other vendors continue.
            try
            {
                // The overload always returns a list that is never null, even after an internal
                // exception. So retModList.Count can be read without a null check.
                List<PXIPeripheralModule> retModList; //List of peripheral module instances returned by the PeripheralModules(...) method for a certain vendor
                using (RegistryKey pxiKeyHKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    if (pxiKeyHKLM != null)
                    {
                        //Retrieve all subkeys (peripheral module vendors) of the Peripheral Modules key from the PXISA services tree
                        using (RegistryKey peripheralModulesKey = pxiKeyHKLM.OpenSubKey(pxiPeripheralModulesKeyPath))
                        {
                            if (peripheralModulesKey != null)
                            {
                                //Processing peripheral modules per vendor
                                foreach (string peripheralModuleVendorKeyName in peripheralModulesKey.GetSubKeyNames())
                                {
                                    // Same two-step vendor filter as in Chassis. ktOnly needs one
                                    // of the two vendor substrings, and other rejects names that
                                    // contain a vendor substring together with "technologies".
                                    if (option != EnumOption.ktOnly || peripheralModuleVendorKeyName.ToLower().IndexOf("agilent") >= 0 || peripheralModuleVendorKeyName.ToLower().IndexOf("keysight") >= 0)
                                    {
                                        if (option != EnumOption.other || !(peripheralModuleVendorKeyName.ToLower().IndexOf("agilent") >= 0 || peripheralModuleVendorKeyName.ToLower().IndexOf("keysight") >= 0) || (peripheralModuleVendorKeyName.ToLower().IndexOf("technologies") < 0))
                                        {
                                            // The vendor path is built here and passed on, so the
                                            // overload opens each vendor's key again on its own.
                                            peripheralModulesVendorKeyPath = pxiPeripheralModulesKeyPath + "\\" + peripheralModuleVendorKeyName;

                                            //Process peripheral modules of current vendor
                                            retModList = PeripheralModules(peripheralModuleVendorKeyName, peripheralModulesVendorKeyPath, logToEventViewer);

                                            //Add all peripheral module instances of that vendor to the peripheralModuleList
                                            Utility.EventViewerWriteEntry("Total number of PXIe peripheral modules retrieved for vendor: " + peripheralModuleVendorKeyName + ", is " + retModList.Count.ToString(), EventLogEntryType.Information, logToEventViewer);
                                            if (retModList.Count > 0)
                                            {
                                                // Modules are appended vendor by vendor in registry
                                                // order. Within a vendor, the order is model and
                                                // then instance number.
                                                peripheralModuleList.AddRange(retModList);
                                            }
                                        }
                                    }
                                }//end of all peripheral modules by all vendors
                            }
                            else
                            {
                                Utility.EventViewerWriteEntry("Failed to open registry key: " + pxiPeripheralModulesKeyPath, EventLogEntryType.Warning, logToEventViewer);
                            }
                        }//end of using
                    }//end if(pxiKeyHKLM != null)
                    else
                    {
                        Utility.EventViewerWriteEntry("Failed to open 32-bit registry key when trying to enumerate peripheral modules.", EventLogEntryType.Error, logToEventViewer);
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.EventViewerWriteEntry("Enumerating PXIe peripheral modules raised exception. Message = " + ex.Message, EventLogEntryType.Warning, logToEventViewer);
            }
        }

        // This is an overloaded function of the previous "PeripheralModules(options)" function. It processes and retrieves the list of peripheral modules, from vendor specified by pModuleVendor parameter.
        // This function performs the following sequence of steps:
        // Reads the module list available for that vendor
        // Loads its module driver DLL (library)
        // Reads the number of module instances
        // Reads properties of each module instance
        private static List<PXIPeripheralModule> 
        PeripheralModules(string pModuleVendor, string pxiPeripheralModulesVendorKeyPath, LogToEventViewer logToEventViewer)
        {
            //Start processing the function
            List<PXIPeripheralModule> moduleList = new List<PXIPeripheralModule>();
            // Reset to empty for every model. It then holds the Library value, possibly replaced
            // by the generic driver path.
            string driverPath = string.Empty;

            // Stays empty unless the vendor name contains a vendor substring and the generic
            // driver file exists on disk. An empty value disables both the registry rewrite and
            // the reuse of the shared driver below.
            string genericDriverPath = string.Empty;
            string modDriverPath;
            PXIPeripheralModule tempPeripheralModuleStore;
            int ret; //Function's return value
            // One generic driver object, loaded once per vendor and shared by every model whose
            // driver path equals genericDriverPath.
            PXIPeripheralModuleDriver keysGenericDriver = null;
            // Points either to the shared generic driver or to a driver newly loaded for the
            // current model.
            PXIPeripheralModuleDriver tempPeripheralModuleDriver = null;
            try
            {  
                //Find the Keysight-provided generic peripheral module driver if module vendor is Keysight
                if (pModuleVendor != string.Empty)
                {
                    // The empty-string check only keeps the substring tests from running on an
                    // empty vendor name. The generic driver is loaded for matching vendors before
                    // any model key is read.
                    if ((pModuleVendor.ToLower().IndexOf("agilent") >= 0) || (pModuleVendor.ToLower().IndexOf("keysight") >= 0))
                    {
                        genericDriverPath = GetGenericPeripheralModuleDriverPath();

                        // Create Generic Driver instance using the generic driver library found on the system
                        keysGenericDriver = new PXIPeripheralModuleDriver();
                        keysGenericDriver.LoadPXIPeripheralModuleDriver(genericDriverPath);
                    }
                }

                // A second handle to the 32-bit HKLM view, separate from the caller's. All model
                // keys of this vendor are opened through it.
                using (RegistryKey pxiKeyHKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    if (pxiKeyHKLM != null)
                    {
                        using (RegistryKey pxiModVendorKey = pxiKeyHKLM.OpenSubKey(pxiPeripheralModulesVendorKeyPath))
                        {
                            if (pxiModVendorKey != null)
                            {
                                // process the module subkeys
                                foreach (string pModelKeyName in pxiModVendorKey.GetSubKeyNames())
                                {
                                    // Cleared at the start of each model so that a skipped model
                                    // cannot leave the previous model's path behind.
                                    driverPath = string.Empty;

                                    //Retrieve path of module driver library DLL (Library value) for each module subkey
                                    modDriverPath = pxiPeripheralModulesVendorKeyPath + "\\" + pModelKeyName;
                                    // Declared outside the using block because the slot-occupancy
                                    // queries further down check the same version.
                                    int driverVersion;
                                    // The model key is opened writable because the Library value
                                    // may be rewritten below. That needs write access to this HKLM
                                    // key.
                                    using (RegistryKey pxiModModelKey = pxiKeyHKLM.OpenSubKey(modDriverPath,true)) // The Keysight peripheral modules key (per module) will be written with the full path to the Generic Peripheral Module driver
                                    {                                                                               // in its module-specific drive registration zone, replacing anything that it finds
                                        if (pxiModModelKey != null)
                                        {
                                            object modDllValue = pxiModModelKey.GetValue("Version");
                                            if (modDllValue == null)
                                            {
                                                // A missing Version skips the model without a log
                                                // entry. The using block disposes the key.
                                                continue; //No "Version" value is found. Continue processing of the next subkey.                                           
                                            }
                                            int.TryParse(modDllValue.ToString(), out driverVersion);
                                            // Same encoding as for chassis: 65536 is v1.0. A value
                                            // that does not parse as an integer becomes 0 and the
                                            // model is skipped.
                                            if (driverVersion < (1 << 16))
                                            {
                                                continue; //Driver version is lower than v1.0. Continue processing of the next sub-key                                           
                                            }

                                            modDllValue = pxiModModelKey.GetValue("Library");
                                            if (modDllValue != null)
                                            {
                                                driverPath = modDllValue.ToString();

                                                // This needs the vendor path to contain a vendor
                                                // substring followed by a space and "technologies".
                                                // That is narrower than the check that loaded the
                                                // generic driver, so some vendors that load it never
                                                // have their Library rewritten.
                                                if ((pxiPeripheralModulesVendorKeyPath.ToLower().IndexOf("agilent technologies") >= 0) || (pxiPeripheralModulesVendorKeyPath.ToLower().IndexOf("keysight technologies") >= 0))
                                                {
                                                    //Note that module over-writing below might not work properly if the file name is different in native and 32-bit mode; to be enhanced.
                                                    if ((modDllValue.ToString().ToLower().IndexOf("iopxiepmd.dll") >= 0) || (modDllValue.ToString().ToLower().IndexOf("agpxiepmu.dll") >= 0))
                                                    {
                                                        // The registry value is changed only when one of the
                                                        // two driver file names tested here appears in it
                                                        // and the generic driver was found. The new full
                                                        // path is then written back, so the next enumeration
                                                        // reads it directly.
                                                        if (genericDriverPath != string.Empty)
                                                        {
                                                            driverPath = genericDriverPath; // Replace current path
                                                            pxiModModelKey.SetValue("Library", driverPath); //Save the new value to the registry. 
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // A model key that cannot be opened is logged and
                                            // skipped. The loop moves on to the next model.
                                            Utility.EventViewerWriteEntry("Failed to open registry key for vendor: " + pModuleVendor + " and peripheral module: " + pModelKeyName, EventLogEntryType.Warning, logToEventViewer);
                                            continue;
                                        }
                                    }

                                    //Load current module driver and retrieve its module instances if the module driver DLL is found
                                    if (driverPath != string.Empty)
                                    {
                                        // A plain string comparison. A path that names the same
                                        // file with different case or spelling gets a separately
                                        // loaded driver instead of the shared one.
                                        if (driverPath == genericDriverPath)
                                        {
                                            // Use the existing generic driver instance
                                            tempPeripheralModuleDriver = keysGenericDriver; //The Keysight generic driver
                                        }
                                        else
                                        {
                                            //Create this module driver if it is a non-generic module driver
                                            tempPeripheralModuleDriver = new PXIPeripheralModuleDriver();
                                            // Loaded for each model. The handle check below
                                            // decides whether the load worked.
                                            tempPeripheralModuleDriver.LoadPXIPeripheralModuleDriver(driverPath);
                                        }

                                        // The same handle test applies to the shared generic
                                        // driver. If it failed to load, every model that uses it
                                        // is skipped here.
                                        if (tempPeripheralModuleDriver.DriverHandle.ToInt64() > 0)
                                        {
                                            //Process the module instances
                                            int noOfInstances = 0;

                                            // Count the number of instances of that module 
                                            ret = tempPeripheralModuleDriver.PXISA_PeripheralModule_GetCount(pModuleVendor, pModelKeyName, out noOfInstances);
                                            // Only a non-negative return together with a positive
                                            // count starts the instance loop. A zero count with
                                            // success falls through without a log entry.
                                            if (ret >= 0 && noOfInstances > 0) //The number of peripheral module model instances in the system must be at least one
                                            {
                                                if (ret > 0)
                                                {
                                                    Utility.EventViewerWriteEntry("PXISA_PeripheralModule_GetCount(...) returns a warning when processing peripheral module: " + pModelKeyName + ", from vendor: " + pModuleVendor, EventLogEntryType.Warning, logToEventViewer);
                                                }
                                                Utility.EventViewerWriteEntry("Peripheral module: " + pModelKeyName + " has " + noOfInstances.ToString() + " instance(s).", EventLogEntryType.Information, logToEventViewer);

                                                //If count is j then, find properties (information) for all j instances created of this particular module
                                                for (int i = 1; i <= noOfInstances; i++)
                                                {
                                                    // Each instance gets its own new object. Fields that
                                                    // the driver calls below do not set keep the
                                                    // PXIPeripheralModule defaults.
                                                    tempPeripheralModuleStore = new PXIPeripheralModule();
                                                    if (tempPeripheralModuleStore != null) // Although this condition will always be true
                                                    {
                                                        //Retrieve the module's properties from the respective module driver through API calls: get system accessible unique app/driver specific instance name (for NIDAQmx devices) or model instance names for other vendors)
                                                        //and address info, used both for module instances access and for registry search/verification purposes.
                                                        //instanceName and addressInfo must be no less than 500 characters initially.
                                                        StringBuilder sInstanceName = new StringBuilder(500);
                                                        // Both buffers are created with capacity 500, since
                                                        // the driver writes the instance name and the
                                                        // address info into them.
                                                        StringBuilder sAddressInfo = new StringBuilder(500);

                                                        // Instances are asked for by a 1-based index from 1
                                                        // up to the reported count, in the same order as
                                                        // ModelInstance.
                                                        ret = tempPeripheralModuleDriver.PXISA_PeripheralModule_GetName(pModuleVendor, pModelKeyName, i, sInstanceName, sAddressInfo);
                                                        if (ret >= 0)
                                                        {
                                                            Utility.EventViewerWriteEntry("PXISA_PeripheralModule_GetName(...) returns addressInfo: " + sAddressInfo.ToString() + " and instance name: " + sInstanceName.ToString() + " for peripheral module: " + pModelKeyName, EventLogEntryType.Information, logToEventViewer);
                                                            tempPeripheralModuleStore.Vendor = pModuleVendor;
                                                            tempPeripheralModuleStore.Model = pModelKeyName;
                                                            tempPeripheralModuleStore.InstanceName = sInstanceName.ToString();
                                                            tempPeripheralModuleStore.AddressInfo = sAddressInfo.ToString();
                                                            // Note that ModelInstance field would be set with the assumption that all instances reported by the driver are of same version, 
                                                            // and thus their addressInfo would be in ascending order.
                                                            tempPeripheralModuleStore.ModelInstance = i;
                                                            // Every peripheral module found by this method is
                                                            // marked PXI Express, whatever driver reported it.
                                                            tempPeripheralModuleStore.IsPXIExpress = 1;

                                                            //Find the interface (bus) number, the PCI bus number, the device number, and function number hidden in the AddressInfo
                                                            //For peripheral module instances, the addressInfo format is: <interface number>::<Bus number>::<Dev number>::<Function number>::INSTR
                                                            //Need to parse the addressInfo string
                                                            int Intf_num = 0;
                                                            // A negative Bus_num after parsing is taken to mean
                                                            // the address info gave no PCI fields. The bus
                                                            // reconciliation further down relies on this.
                                                            int Bus_num = -1;
                                                            int Dev_num = -1;
                                                            int Fun_num = -1;
                                                            Utility.ParseAddressInfo1(tempPeripheralModuleStore.AddressInfo, out Intf_num, out Bus_num, out Dev_num, out Fun_num);

                                                            Utility.EventViewerWriteEntry("The detailed module information: interface number = " + Intf_num.ToString() + ", bus = " + Bus_num.ToString() + ", device = " + Dev_num.ToString() + ", function = " + Fun_num.ToString(), EventLogEntryType.Information, logToEventViewer);

                                                            tempPeripheralModuleStore.Intf_num = Intf_num;
                                                            tempPeripheralModuleStore.Bus_num = Bus_num;
                                                            tempPeripheralModuleStore.Dev_num = Dev_num;
                                                            tempPeripheralModuleStore.Fun_num = Fun_num;
                                                        }
                                                        else
                                                        {
                                                            Utility.EventViewerWriteEntry("Failed to retrieve addressinfo for module: " + pModelKeyName, EventLogEntryType.Warning, logToEventViewer);
                                                            // An instance whose name and address cannot be read
                                                            // is dropped completely. No further queries run for
                                                            // it and it is not added to the list.
                                                            continue; //Skip the rest of this iteration and continue with the next module instance
                                                        }

                                                        //Module link width max information passed back to the RM through obj driver interfaces. 
                                                        int pxi_LinkWidthMax = -1;
                                                        // The same out variable is reused for every
                                                        // GetInformation query, and the result of each query
                                                        // is stored according to the request code passed.
                                                        // Code 0 fills PeripheralModuleLinkWidthMax. It is
                                                        // reset to -1 before each later query, so a driver
                                                        // that returns success without writing still leaves
                                                        // -1 visible.
                                                        ret = tempPeripheralModuleDriver.PXISA_PeripheralModule_GetInformation(tempPeripheralModuleStore.InstanceName, tempPeripheralModuleStore.AddressInfo, 0, out pxi_LinkWidthMax);
                                                        if (ret >= 0)
                                                        {
                                                            tempPeripheralModuleStore.PeripheralModuleLinkWidthMax = pxi_LinkWidthMax;
                                                        }
                                                        else
                                                        {
                                                            Utility.EventViewerWriteEntry("Driver AP call (PXISA_PeripheralModule_GetInformation) failed for module: " + pModelKeyName, EventLogEntryType.Warning, logToEventViewer);
                                                        }

                                                        //Module  DEVICE INFORMATION (pci bus, and negotiated link width through obj driver interfaces) 
                                                        pxi_LinkWidthMax = -1;
                                                        // The result of code 100 is treated as the PCI bus
                                                        // number and checked against the one parsed from the
                                                        // address info.
                                                        ret = tempPeripheralModuleDriver.PXISA_PeripheralModule_GetInformation(tempPeripheralModuleStore.InstanceName, tempPeripheralModuleStore.AddressInfo, 100, out pxi_LinkWidthMax);
                                                        if (ret >= 0)
                                                        {
                                                            //Use the address info format to figure out if the module complies with the PXI-6 specification in terms of the device and function numbers put into the address info
                                                            if (tempPeripheralModuleStore.Bus_num < 0)
                                                            {   
                                                                // When the address info gave no bus, the driver's
                                                                // value is used as Bus_num, and Dev_num and Fun_num
                                                                // are set to 0.
                                                                Utility.EventViewerWriteEntry("The addressInfo for this module instance is probably formatted not following PXI-6 specification.The device and function numbers for this module are set to default (0).", System.Diagnostics.EventLogEntryType.Warning, logToEventViewer);
                                                                //If the AddressInfo is missing the device and function numbers , which is optional and vendor implementation diependent
                                                                tempPeripheralModuleStore.Bus_num = pxi_LinkWidthMax;
                                                                tempPeripheralModuleStore.Dev_num = 0;
                                                                tempPeripheralModuleStore.Fun_num = 0;
                                                            }
                                                            else if (tempPeripheralModuleStore.Bus_num != pxi_LinkWidthMax)
                                                            {
                                                                // When both sources have a bus number but they
                                                                // differ, the driver wins. For example, a parsed bus
                                                                // 5 and a driver value of 6 leave Bus_num at 6.
                                                                Utility.EventViewerWriteEntry("The PCI bus number reported in addressInfo for this module instance is not valid. It is reset.", System.Diagnostics.EventLogEntryType.Warning, logToEventViewer);
                                                                tempPeripheralModuleStore.Bus_num = pxi_LinkWidthMax;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            Utility.EventViewerWriteEntry("Driver AP call (PXISA_PeripheralModule_GetInformation) failed to retrieve PCI bus number for module: " + pModelKeyName, EventLogEntryType.Warning, logToEventViewer);
                                                        }

                                                        pxi_LinkWidthMax = -1;
                                                        // The result of code 101 is stored as the negotiated
                                                        // link width. A failure leaves the object's default
                                                        // in place.
                                                        ret = tempPeripheralModuleDriver.PXISA_PeripheralModule_GetInformation(tempPeripheralModuleStore.InstanceName, tempPeripheralModuleStore.AddressInfo, 101, out pxi_LinkWidthMax);
                                                        if (ret >= 0)
                                                        {
                                                            tempPeripheralModuleStore.PeripheralModuleLinkWidthNegotiated = pxi_LinkWidthMax; 
                                                        }
                                                        else
                                                        {
                                                            Utility.EventViewerWriteEntry("Driver AP call (PXISA_PeripheralModule_GetInformation) failed for module: " + pModelKeyName, EventLogEntryType.Warning, logToEventViewer);
                                                        }
                                                        
                                                        pxi_LinkWidthMax = -1;
                                                        // The result of code 102 becomes Slot_num. The
                                                        // occupied-slot list below is built only when this
                                                        // value is 0 or more.
                                                        ret = tempPeripheralModuleDriver.PXISA_PeripheralModule_GetInformation(tempPeripheralModuleStore.InstanceName, tempPeripheralModuleStore.AddressInfo, 102, out pxi_LinkWidthMax);
                                                        if (ret >= 0)
                                                        {
                                                            tempPeripheralModuleStore.Slot_num = pxi_LinkWidthMax;
                                                        }
                                                        else
                                                        {
                                                            Utility.EventViewerWriteEntry("Driver AP call (PXISA_PeripheralModule_GetInformation) failed for peripheral module: " + pModelKeyName, EventLogEntryType.Warning, logToEventViewer);
                                                        }

                                                        // set default OccupiedSlot value
                                                        int modOccupiedSlots = 1;
                                                        // set default SlotOffset value
                                                        int modSlotOffset = 0;

                                                        // Update peripheral module occupied slot count and slot number offset if the module driver version is 1.3 or higher
                                                        if (driverVersion >= (1 << 16) + 3)
                                                        {
                                                            // The two extra queries run only for driver version
                                                            // v1.3 or later, that is (1 << 16) + 3 = 65539 or
                                                            // more. Older drivers keep the defaults of one
                                                            // occupied slot and offset 0.
                                                            Utility.EventViewerWriteEntry("Querying peripheral module driver for occupied slot count and slot number offset for peripheral module: " + pModuleVendor + ", " + pModelKeyName, EventLogEntryType.Information, logToEventViewer);

                                                            //Get the number of module occupied slots through driver API calls
                                                            pxi_LinkWidthMax = -1;
                                                            // The result of code 103 is the number of slots the
                                                            // module occupies. Only a positive value replaces
                                                            // the default of 1.
                                                            ret = tempPeripheralModuleDriver.PXISA_PeripheralModule_GetInformation(tempPeripheralModuleStore.InstanceName, tempPeripheralModuleStore.AddressInfo, 103, out pxi_LinkWidthMax);
                                                            if (ret >= 0)
                                                            {
                                                                Utility.EventViewerWriteEntry("Occupied slot count returned is " + pxi_LinkWidthMax.ToString() + " for peripheral module: " + pModuleVendor + ", " + pModelKeyName, EventLogEntryType.Information, logToEventViewer);
                                                                if (pxi_LinkWidthMax > 0)
                                                                {
                                                                    modOccupiedSlots = pxi_LinkWidthMax;
                                                                }
                                                                else
                                                                {
                                                                    Utility.EventViewerWriteEntry("Occupied slot count returned is invalid. It is reset to the default (1) for peripheral module: " + pModuleVendor + ", " + pModelKeyName, EventLogEntryType.Warning, logToEventViewer);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                Utility.EventViewerWriteEntry("Driver AP call (PXISA_PeripheralModule_GetInformation - 103) failed for peripheral module: " + pModelKeyName, EventLogEntryType.Warning, logToEventViewer);
                                                            }

                                                            //Get the module's slot number offset value through driver API calls
                                                            pxi_LinkWidthMax = -1;
                                                            // The result of code 104 is the slot number offset.
                                                            // Only a value of 0 or more replaces the default and
                                                            // is stored in SlotOffset. Otherwise SlotOffset
                                                            // keeps the object's default.
                                                            ret = tempPeripheralModuleDriver.PXISA_PeripheralModule_GetInformation(tempPeripheralModuleStore.InstanceName, tempPeripheralModuleStore.AddressInfo, 104, out pxi_LinkWidthMax);
                                                            if (ret >= 0)
                                                            {
                                                                Utility.EventViewerWriteEntry("Slot number offset returned is " + pxi_LinkWidthMax.ToString() + " for peripheral module: " + pModuleVendor + ", " + pModelKeyName, EventLogEntryType.Information, logToEventViewer);
                                                                if (pxi_LinkWidthMax >= 0)
                                                                {
                                                                    modSlotOffset = pxi_LinkWidthMax;
                                                                    tempPeripheralModuleStore.SlotOffset = modSlotOffset;
                                                                }
                                                                else
                                                                {
                                                                    Utility.EventViewerWriteEntry("Slot number offset returned is invalid. It is reset to the default (0) for peripheral module: " + pModuleVendor + ", " + pModelKeyName, EventLogEntryType.Warning, logToEventViewer);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                Utility.EventViewerWriteEntry("Driver AP call (PXISA_PeripheralModule_GetInformation - 104) failed for peripheral module: " + pModelKeyName, EventLogEntryType.Warning, logToEventViewer);
                                                            }
                                                        }
                                                        
                                                        // Update the occupied slot list data for that module instance
                                                        if (tempPeripheralModuleStore.Slot_num >= 0)
                                                        {
                                                            // The module's first slot is its reported slot minus
                                                            // the offset, and it spans modOccupiedSlots slots.
                                                            // For example, slot 5, offset 1 and 2 occupied slots
                                                            // give firstSlot 4 and lastSlot 5.
                                                            int firstSlot = tempPeripheralModuleStore.Slot_num - modSlotOffset;
                                                            int lastSlot = firstSlot + modOccupiedSlots - 1;

                                                            // A range that starts below 0 is not recorded, nor
                                                            // one that ends at slot 0. For example, slot 0 with
                                                            // offset 0 gives 0..0, which fails lastSlot > 0, so
                                                            // OccupiedSlotList keeps its default.
                                                            if ((firstSlot >= 0) && (lastSlot > 0) && (lastSlot >= firstSlot))
                                                            {
                                                                string oSlotList = string.Empty;
                                                                // Writes the slot numbers joined by commas, with no
                                                                // comma after the last one. So 4..5 gives "4,5" and
                                                                // 3..3 gives "3".
                                                                for (int s = firstSlot; s <= lastSlot; s++)
                                                                {
                                                                    if (s != lastSlot)
                                                                    {
                                                                        oSlotList += s.ToString() + ",";
                                                                    }
                                                                    else
                                                                    {
                                                                        oSlotList += s.ToString();
                                                                    }
                                                                }
                                                                tempPeripheralModuleStore.OccupiedSlotList = oSlotList;
                                                            }
                                                        }
                                                        // This log entry and the Add below run for every
                                                        // instance whose name was read. That includes
                                                        // instances where some GetInformation queries
                                                        // failed.
                                                        Utility.EventViewerWriteEntry("For peripheral module: " + pModuleVendor + ", " + pModelKeyName + ", and slot (" + tempPeripheralModuleStore.Slot_num.ToString() + "), its occupiedSlotList is: " + tempPeripheralModuleStore.OccupiedSlotList + ", slotOffset is: " + tempPeripheralModuleStore.SlotOffset.ToString(), EventLogEntryType.Information, logToEventViewer);

                                                        //Add all peripheral module instances to the list
                                                        moduleList.Add(tempPeripheralModuleStore);
                                                    }
                                                    else
                                                    {
                                                        Utility.EventViewerWriteEntry("Failed to initialize a peripheral module instance for model: " + pModelKeyName, EventLogEntryType.Error, logToEventViewer);
                                                    }
                                                }
                                            }
                                            else if (ret < 0)
                                            {
                                                // A negative GetCount result skips only the current
                                                // model. The loop continues with the next model
                                                // subkey.
                                                Utility.EventViewerWriteEntry("Module driver API call (GetCount) failed for peripheral module: " + pModelKeyName, EventLogEntryType.Warning, logToEventViewer);
                                            }
                                        }
                                        else
                                        {
                                            Utility.EventViewerWriteEntry("Failed to load module driver for peripheral module: " + pModelKeyName, EventLogEntryType.Warning, logToEventViewer);
                                        }
                                    }
                                    else
                                    {
                                        // This branch is reached when the Library value is
                                        // missing, or when it exists but is an empty string.
                                        Utility.EventViewerWriteEntry("Module driver not found for peripheral module: " + pModelKeyName, EventLogEntryType.Warning, logToEventViewer);
                                    }
                                }//end of foreach
                            }
                            else
                            {
                                Utility.EventViewerWriteEntry("Failed to open peripheral module vendor key: " + pxiPeripheralModulesVendorKeyPath, EventLogEntryType.Warning, logToEventViewer);
                            }
                        }//end using pxiModVendorKey
                    }//end if(pxiKeyHKLM != null)
                    else
                    {
                        Utility.EventViewerWriteEntry("Failed to open 32-bit registry key when trying to enumerate peripheral modules.", EventLogEntryType.Error, logToEventViewer);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. Modules already collected for this vendor
                // are still returned to the caller.
                Utility.EventViewerWriteEntry("Retrieving peripheral modules raised exception. Message = " + ex.Message, EventLogEntryType.Warning, logToEventViewer);
            }

            // Always a list that is never null, possibly empty, as long as the exception is caught
            // here.
            return moduleList;
        }


        // This function returns the Keysight PXI peripheral driver full path if that driver is found 
        public static string GetGenericPeripheralModuleDriverPath()
        {
            // An empty string means the generic driver was not found, or that building the path or
            // checking the file threw an exception.
            string genericDriverPath = string.Empty;

            try
            {
                string iopxiepmdPath = string.Empty;
                // Note that the Keysight Generic PXI Peripheral Module Driver will be installed in {CommonFiles}\Keysight\PXI\Drivers for both 32 and 64 bit systems.
                if (System.Environment.Is64BitOperatingSystem)
                {
                    // On a 64-bit OS the 32-bit Program Files folder is used, and on a 32-bit OS
                    // the regular one. In both cases the path then goes through the same Common
                    // Files subfolder to the driver file.
                    iopxiepmdPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Common Files\\Keysight\\PXI\\Drivers\\IoPXIePMD.dll");
                }
                else
                {
                    iopxiepmdPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Common Files\\Keysight\\PXI\\Drivers\\IoPXIePMD.dll");
                }

                // The path is returned only if the file exists at the moment of this check.
                if (System.IO.File.Exists(iopxiepmdPath))
                {
                    genericDriverPath = iopxiepmdPath;
                }
            }
            catch (Exception)
            {

            }

            return genericDriverPath;
        }

        /// <summary>
        /// Looks up one vendor and model under the peripheral modules tree and returns that model's
        /// Library path, but only if the file exists. It returns an empty string when the key or
        /// value is missing, when the file does not exist, or when any exception occurs. Unlike the
        /// enumeration, it does not check Version.
        /// </summary>
        public static string GetSpecificPeripheralModuleDriverPath(string vendor, string model)
        {
            string moduleDriverPath = string.Empty;
            string dllPath = string.Empty;

            // The vendor and model are inserted into the path exactly as given, so they must match
            // the registry subkey names. Registry key names are matched without regard to case.
            string modDriverPath = "SOFTWARE\\PXISA\\Services\\Peripheral Modules\\" + vendor + "\\" + model;

            try
            {
                using (RegistryKey pxiKeyHKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    if (pxiKeyHKLM != null)
                    {
                        using (RegistryKey pxiModModelKey = pxiKeyHKLM.OpenSubKey(modDriverPath))
                        {
                            if (pxiModModelKey != null)
                            {

                                object modDllValue = pxiModModelKey.GetValue("Library");
                                if (modDllValue != null)
                                {
                                    dllPath = modDllValue.ToString();

                                    // A Library value that names a file that does not exist gives
                                    // an empty result, the same as a missing value.
                                    if (System.IO.File.Exists(dllPath))
                                    {
                                        moduleDriverPath = dllPath;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            return moduleDriverPath;
        }

        // This function uses the installed PXIe peripheral module driver to supply the slot number and link widths of a peripheral module instance (PXIPeripheralModule).
        public static void GetPeripheralModuleInformation(PXIPeripheralModule pModuleInstance, PXIPeripheralModuleDriver pModuleDriver, LogToEventViewer logToEventViewer)
        {

            // Start processing
            try
            {
                // Fills link widths and the slot number of one existing module object from a
                // single PXISA_PeripheralModule_GetInformationEx call, which takes the module's
                // AddressInfo. The module and driver must already be set up, and the driver
                // loaded, by the caller. Errors are logged rather than thrown.
                int slotNum = 0;
                int linkWidthNegotiated = 0;
                int linkWidthMax = 0;

                // Get the PXIe slot information (PXISA_PeripheralModule_GetInformationEx)
                if (pModuleDriver.PXISA_PeripheralModule_GetInformationEx(pModuleInstance.AddressInfo, out slotNum, out linkWidthMax, out linkWidthNegotiated) >= 0)
                {
                    // Both link widths are copied whenever the call does not fail, without a range
                    // check.
                    pModuleInstance.PeripheralModuleLinkWidthMax = linkWidthMax;
                    pModuleInstance.PeripheralModuleLinkWidthNegotiated = linkWidthNegotiated;
                    Utility.EventViewerWriteEntry("The slot number reported by the peripheral module driver is: " + slotNum.ToString(), EventLogEntryType.Information, logToEventViewer);
                    // Make reasonable assumption about noOfSlots (universally limited PXI specification).
                    if (slotNum > 0 && slotNum < 255)
                    {
                        // The slot is accepted only from 1 to 254. A reported 0 or 255 leaves the
                        // object's existing Slot_num unchanged.
                        pModuleInstance.Slot_num = slotNum;
                    }
                   
                }
                else
                {
                    Utility.EventViewerWriteEntry("Driver AP call (PXISA_PeripheralModule_GetInformationEx) failed for module: " + pModuleInstance.AddressInfo, EventLogEntryType.Warning, logToEventViewer);
                }
            }
            catch (Exception ex)
            {
                Utility.EventViewerWriteEntry("Exception raised in retrieving peripheral module information for: " + pModuleInstance.AddressInfo + ". Exception message: " + ex.Message, EventLogEntryType.Error, logToEventViewer);
            }

        }

        //This function retrieves all system modules among registered ones in the PXISA services tree. 
        public static void SystemModules(List<PXISystemModule> systemModuleList, EnumOption option, LogToEventViewer logToEventViewer)
        {
            //Bail out if the list parameter is invalid
            if (systemModuleList == null)
            {
                // A null list returns silently without a log entry.
                return;
            }

            //Start processing
            List<PXISystemModule> retM9018ModList = new List<PXISystemModule>(); //All Keysight M9018/M9019/M9010 system module instances found
            // Collects modules whose vendor contains a vendor substring and whose model name
            // contains one of the three model substrings tested below. They are held back here and
            // added only after all other system modules, so that they can be checked against those
            // for duplicates.
            List<PXISystemModule> retSysModuleList; //List of system modules retrieved by the SystemModules() method for a certain model
            List<PXISystemModule> retKtSysModuleList; //List of Keysight M9018/M9019/M9010 system modules retrieved by the SystemModules() method for a certain model
            
            try
            {
                using (RegistryKey pxiKeyHKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    if (pxiKeyHKLM != null)
                    {
                        string sModulesVendorKeyPath;
                        //Retrieve all system module models as subkeys for the PXISA/Services/System Modules key from the PXISA services tree
                        using (RegistryKey sModulesKey = pxiKeyHKLM.OpenSubKey(pxiSystemModulesKeyPath))
                        {
                            if (sModulesKey != null)
                            {
                                foreach (string sModuleVendorKeyName in sModulesKey.GetSubKeyNames())
                                {
                                    // Same two-step vendor filter as in Chassis and
                                    // PeripheralModules.
                                    if (option != EnumOption.ktOnly || sModuleVendorKeyName.ToLower().IndexOf("agilent") >= 0 || sModuleVendorKeyName.ToLower().IndexOf("keysight") >= 0)
                                    {
                                        if (option != EnumOption.other || !(sModuleVendorKeyName.ToLower().IndexOf("agilent") >= 0 || sModuleVendorKeyName.ToLower().IndexOf("keysight") >= 0) || (sModuleVendorKeyName.ToLower().IndexOf("technologies") < 0))
                                        {
                                            //Registry path to system module vendor subkeys
                                            sModulesVendorKeyPath = pxiSystemModulesKeyPath + "\\" + sModuleVendorKeyName;
                                            
                                            using (RegistryKey pxiSysModel = pxiKeyHKLM.OpenSubKey(sModulesVendorKeyPath))
                                            {
                                                if (pxiSysModel != null)
                                                {
                                                    foreach (string sysModuleName in pxiSysModel.GetSubKeyNames())
                                                    {
                                                        // The path to associated driver dll
                                                        string sysModuleModelKey = sModulesVendorKeyPath + "\\" + sysModuleName; 

                                                        //Registry key value name "Library" gives path to system module driver library (DLL)
                                                        if (sModuleVendorKeyName.ToLower().IndexOf("agilent") >= 0 || sModuleVendorKeyName.ToLower().IndexOf("keysight") >= 0)
                                                        {
                                                            // The model name is lowercased and trimmed before
                                                            // the substring test. Any of the three substrings
                                                            // sends the model to the held-back list instead of
                                                            // the main list.
                                                            if ((sysModuleName.ToLower().Trim().IndexOf("m9018") >= 0) || (sysModuleName.ToLower().Trim().IndexOf("m9019") >= 0) || (sysModuleName.ToLower().Trim().IndexOf("m9010") >= 0)) //M9018, M9019, M9010 system modules are collected separately and checked for duplicates below
                                                            {
                                                                // The overload gets the full model key path plus the
                                                                // vendor and model names. It loads that model's
                                                                // driver and returns one object for each instance.
                                                                retKtSysModuleList = SystemModules(sysModuleModelKey, sModuleVendorKeyName, sysModuleName, logToEventViewer);
                                                                if (retKtSysModuleList != null)
                                                                {
                                                                    Utility.EventViewerWriteEntry("Total number of " + sModuleVendorKeyName + " " + sysModuleName + " system module instances found is: " + retKtSysModuleList.Count.ToString(), EventLogEntryType.Information, logToEventViewer);
                                                                    if (retKtSysModuleList.Count > 0)
                                                                    {
                                                                        retM9018ModList.AddRange(retKtSysModuleList);
                                                                    }
                                                                }
                                                                // Skips the general Add below, so a held-back model
                                                                // is never placed directly in systemModuleList.
                                                                continue; //Go to the next system module model
                                                            }
                                                        }
                                                        // Every other model, from any vendor, is added
                                                        // straight away. These entries are what the
                                                        // held-back modules are compared with afterwards.
                                                        retSysModuleList = SystemModules(sysModuleModelKey, sModuleVendorKeyName, sysModuleName, logToEventViewer);
                                                        if (retSysModuleList != null)
                                                        {
                                                            Utility.EventViewerWriteEntry("Total number of " + sModuleVendorKeyName + " " + sysModuleName + " system module instances found is: " + retSysModuleList.Count.ToString(), EventLogEntryType.Information, logToEventViewer);
                                                            if (retSysModuleList.Count > 0)
                                                            {
                                                                systemModuleList.AddRange(retSysModuleList);
                                                            }
                                                        }
                                                    }//end of for : system module models
                                                }
                                                else
                                                {
                                                    Utility.EventViewerWriteEntry("Failed to process system module(s) from vendor (registry key open failure): " + sModuleVendorKeyName, EventLogEntryType.Warning, logToEventViewer);
                                                }
                                            }
                                        }
                                    }
                                }//end of for loop: all system module vendors
                            }
                            else
                            {
                                Utility.EventViewerWriteEntry("Failed to open \"System Modules\" key in the PXISA Services Tree. No system module can be enumerated.", EventLogEntryType.Warning, logToEventViewer);
                            }
                        }//end of using

                        // Processing for Keysight M9018/M9019/M9010 chassis as system modules:
                        // The system modules (M9018/M9019/M9010) are located at slot 1 in the chassis. Such a module is added only if no other system module
                        // already reports the same chassis.
                        if (retM9018ModList.Count > 0)
                        {
                            // Runs after every vendor is done. A held-back module is dropped when
                            // any module already in the list reports the same chassis. Because
                            // accepted modules are added to the same list, a second held-back
                            // module for the same chassis is dropped too.
                            foreach (PXISystemModule sysModuleObj in retM9018ModList)
                            {
                                if(sysModuleObj != null)
                                {
                                    PXISystemModule existingModule = systemModuleList.Find(
                                        delegate(PXISystemModule item)
                                        {
                                            // Chassis vendor, model and serial number must all
                                            // match. The comparison ignores case and trims NUL
                                            // characters and spaces from both ends, so "ABC\0\0"
                                            // matches "abc".
                                            return string.Equals(sysModuleObj.ChassisVendor.ToLower().Trim('\0', ' '), item.ChassisVendor.ToLower().Trim('\0', ' '))
                                                && string.Equals(sysModuleObj.ChassisModel.ToLower().Trim('\0', ' '), item.ChassisModel.ToLower().Trim('\0', ' '))
                                                && string.Equals(sysModuleObj.ChassisSerialNumber.ToLower().Trim('\0', ' '), item.ChassisSerialNumber.ToLower().Trim('\0', ' '));
                                        });
                                
                                    if(existingModule != null)
                                    {
                                        //Match found: indicating there is already another system module in slot 1 of the chassis
                                        //e.g.a M9018 in the same chassis is already installed by an other RM (note that this RM can be Keysight or not)
                                        Utility.EventViewerWriteEntry("System module: " + existingModule.Model + ", with address info: " + existingModule.AddressInfo + ", is in slot 1 of chassis: " + existingModule.ChassisVendor + " " + existingModule.ChassisModel + " " + existingModule.ChassisSerialNumber + ". Keysight system module: " + sysModuleObj.Model + ", with address info: " + sysModuleObj.AddressInfo + " is marked as duplicate.", EventLogEntryType.Information, logToEventViewer);
                                    }
                                    else
                                    {
                                        //No match found: indicating that there is no other system module at slot 1 of the chassis.
                                        systemModuleList.Add(sysModuleObj);
                                        Utility.EventViewerWriteEntry("Keysight M9018/M9019 system module is added to the system module list.", EventLogEntryType.Information, logToEventViewer);
                                    }
                                }
                            }
                        }
                        
                        // Relationship pass over the finished list. Every module is tested against
                        // every other one, so n modules need n*(n-1) IsChildOf calls.
                        if (systemModuleList.Count > 0)
                        {
                            //For each system module found, determine (Keysight or not does not matter) if it is a child of anyone in systemModuleList
                            for (int i = 0; i < systemModuleList.Count; i++)
                            {
                                PXISystemModule sysModuleObj1 = systemModuleList[i];
                                if (sysModuleObj1 != null)
                                {
                                    for (int j = 0; j < systemModuleList.Count; j++)
                                    {
                                        PXISystemModule sysModuleObj2 = systemModuleList[j];
                                        // Equals decides whether two entries are the same module,
                                        // so a module is never tested against itself.
                                        if (sysModuleObj2 != null && !sysModuleObj1.Equals(sysModuleObj2))
                                        {
                                            if (sysModuleObj1.IsChildOf(sysModuleObj2)) //For comparing the parent child relationship - the IsChildOf function is called
                                            {
                                                // ParentList gathers every module that IsChildOf
                                                // reports as an ancestor, not only the direct
                                                // parent.
                                                sysModuleObj1.ParentList.Add(sysModuleObj2);
                                            }
                                        }
                                    }
                                    // With one candidate, that candidate becomes Parent. With
                                    // several, FindDirectParentSysModule chooses one. With none,
                                    // Parent keeps whatever value it already had.
                                    if (sysModuleObj1.ParentList.Count == 1)
                                    {
                                        sysModuleObj1.Parent = (PXISystemModule)sysModuleObj1.ParentList[0];
                                        Utility.EventViewerWriteEntry("Cascade relationship is found between system module (parent): " + sysModuleObj1.Parent.AddressInfo + " and system module (child): " + sysModuleObj1.AddressInfo, EventLogEntryType.Information, logToEventViewer);
                                    }
                                    else if (sysModuleObj1.ParentList.Count > 1)
                                    {
                                        // FindDirectParentSysModule removes candidates from the
                                        // same ArrayList object it is given. After this call, the
                                        // module's ParentList holds only what was left in it.
                                        sysModuleObj1.Parent = FindDirectParentSysModule(sysModuleObj1.ParentList);
                                        Utility.EventViewerWriteEntry("Cascade relationship is found between system module (parent): " + sysModuleObj1.Parent.AddressInfo + " and system module (child): " + sysModuleObj1.AddressInfo, EventLogEntryType.Information, logToEventViewer);
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                            }

                            //Remove mutual parent-child relationships between two system modules
                            foreach (PXISystemModule systemModule in systemModuleList)
                            {
                                // Runs after every Parent has been assigned. When two modules name
                                // each other as parent, both links are cleared, and neither module
                                // is left with a parent.
                                if (systemModule != null)
                                {
                                    if (systemModule.Parent != null)
                                    {
                                        if (systemModule.Equals(systemModule.Parent.Parent))
                                        {
                                            Utility.EventViewerWriteEntry("Parent-child relationship between system module: " + systemModule.AddressInfo + " and system module: " + systemModule.Parent.AddressInfo + " is removed.", EventLogEntryType.Information, logToEventViewer);
                                            // Both sides must be cleared. The loop will reach the
                                            // other module later, but by then its Parent is
                                            // already null, so its branch does not run.
                                            systemModule.Parent.Parent = null;
                                            systemModule.Parent = null;
                                        }
                                    }
                                }
                            }
                        }
                    }//end if(pxiKeyHKLM != null)
                    else
                    {
                        Utility.EventViewerWriteEntry("Faled to open 32-bit registry when trying to enumerate system modules.", EventLogEntryType.Error, logToEventViewer);
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.EventViewerWriteEntry("Exception raised in enumerating system modules. Message = " + ex.Message, EventLogEntryType.Error, logToEventViewer);
            }
        }

        // This function retrieves all instances of a system module from a certain model and vendor. It does: 
        // a) reads the models registered (the input values for this function, from reg), 
        // b) loads the module driver DLL for each of them, 
        // c) retrieves the number of model instances registered, 
        // d) and finds out module properties per instance.
        public static List<PXISystemModule> SystemModules(string sModuleModelKeyPath, string sModuleVendor, string sModuleModel, LogToEventViewer logToEventViewer)
        {
            //Start processing the function
            List<PXISystemModule> m_ret = new List<PXISystemModule>();

            // Returns every instance of one system module model, built from its driver. The list
            // is empty when the key, Version or Library is missing, when the version is below
            // v1.0, when the driver fails to load, or when the count is zero. It stops early if an
            // exception is caught. Instances read before an exception stay in the returned list.
            try
            {
                // These are shared by all instances. The four address fields are reset to their
                // defaults before each parse.
                int sModuleCount, ret, Intf_num, Bus_num, Dev_num, Fun_num;
                string driverPath = string.Empty;

                // Find the path of the system module driver library
                using (RegistryKey pxiKeyHKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    if (pxiKeyHKLM != null)
                    {
                        using (RegistryKey pxiSysModSubKey = pxiKeyHKLM.OpenSubKey(sModuleModelKeyPath))
                        {
                            if (pxiSysModSubKey != null)
                            {
                                object sysModLocalBranch = pxiSysModSubKey.GetValue("Version");
                                if (sysModLocalBranch == null)
                                {
                                    // Returns the empty list without logging, so the caller's
                                    // total becomes 0 for this model.
                                    return m_ret; //No "Version" value is found. Skip the rest of the processing
                                }
                                int driverVersion;
                                int.TryParse(sysModLocalBranch.ToString(), out driverVersion);
                                // Same version encoding as elsewhere: 65536 is v1.0, and a Version
                                // value that does not parse becomes 0 and is rejected.
                                if (driverVersion < (1 << 16))
                                {
                                    return m_ret; //Driver version is lower than v1.0. Skip the rest of the processing
                                }

                                //The Library key refers to the driver DLL (a file) for that system module
                                object sysModDllValue = pxiSysModSubKey.GetValue("Library");
                                if (sysModDllValue != null)
                                {
                                    driverPath = sysModDllValue.ToString();
                                }
                            }
                        }
                    }
                }

                // The registry handles are closed before the driver loads, so no key stays open
                // during driver calls.
                if (driverPath != string.Empty)
                {
                    // One driver object for all instances of this model. The finally block below
                    // disposes it on every path after it is created.
                    PXISystemModuleDriver tempSysModulePdriver = new PXISystemModuleDriver();
                    try
                    {
                        tempSysModulePdriver.LoadPXISystemModuleDriver(driverPath);
                        if (tempSysModulePdriver.DriverHandle.ToInt64() > 0)
                        {
                            sModuleCount = 0;
                            ret = tempSysModulePdriver.PXISA_SystemModule_GetCount(sModuleVendor, sModuleModel, out sModuleCount);
                            // The function returns a positive warning if the function was successful but had generated a warning.
                            if (ret >= 0 && sModuleCount > 0) //The number of system module model instances in the system must be at least one
                            {
                                if (ret > 0)
                                {
                                    Utility.EventViewerWriteEntry("PXISA_SystemModule_GetCount(...) returns a warning when processing system module: " + sModuleModel + ", from vendor: " + sModuleVendor, EventLogEntryType.Warning, logToEventViewer);
                                }
                                Utility.EventViewerWriteEntry("System module enumeration found " + sModuleCount.ToString() + " instance(s) of system module: " + sModuleModel + ", from vendor: " + sModuleVendor, EventLogEntryType.Information, logToEventViewer);

                                //If count is j then, find respective properties for all j instances created of this particular module driver
                                for (int i = 1; i <= sModuleCount; i++)
                                {
                                    //Retrieve the module info from the driver and store it in the local list
                                    PXISystemModule tempSysConStore = new PXISystemModule();
                                    if (tempSysConStore != null)
                                    {
                                        //Retrieve the system module's properties from the respective system module driver through API calls: get module instance name and addressInfo, used both for module
                                        //instances access and for registry search/verification purposes. Both variables must be no less than 500 characters (so, initialized).
                                        StringBuilder sModInstanceName = new StringBuilder(500);
                                        StringBuilder sModAddressInfo = new StringBuilder(500);
                                        // A 256-byte buffer is given to each instance before any
                                        // driver call. The EEPROM call fills it, and the decoding
                                        // below reads fixed offsets within it.
                                        tempSysConStore.ChassisEEPROM = new byte[256];

                                        // Instance indexes run from 1 up to the reported count. A
                                        // failure here drops only that instance.
                                        ret = tempSysModulePdriver.PXISA_SystemModule_GetName(sModuleVendor, sModuleModel, i, sModInstanceName, sModAddressInfo);
                                        if (ret >= 0)
                                        {
                                            if (ret > 0)
                                            {
                                                Utility.EventViewerWriteEntry("PXISA_SystemModule_GetName(...) returns a warning when processing system module: " + sModuleModel + ", instance: " + i.ToString(), EventLogEntryType.Warning, logToEventViewer);
                                            }
                                            Utility.EventViewerWriteEntry(sModuleVendor + " system module model: " + sModuleModel + ", instance name: " + sModInstanceName.ToString() + ", address info: " + sModAddressInfo.ToString(), EventLogEntryType.Information, logToEventViewer);

                                            tempSysConStore.Vendor = sModuleVendor;
                                            tempSysConStore.Model = sModuleModel;
                                            tempSysConStore.InstanceName = sModInstanceName.ToString();
                                            tempSysConStore.AddressInfo = sModAddressInfo.ToString();
                                            // The instance is marked as in-house only when the
                                            // vendor name contains a vendor substring and also
                                            // "technologies". This matches the rule used for
                                            // chassis.
                                            tempSysConStore.ModelInstance = i; //Note that ModelInstance field would be set with the assumption that all instances reported by the driver are of same version, and thus their addressInfo would be in ascending order.
                                            //Mark Keysight system module instances
                                            tempSysConStore.IsKeysightDev = ((sModuleVendor.ToLower().IndexOf("agilent") >= 0 || sModuleVendor.ToLower().IndexOf("keysight") >= 0)
                                                                            && (sModuleVendor.ToLower().IndexOf("technologies") >= 0)) 
                                                                              ? 1 
                                                                              : 0;

                                            // When AddressInfo is empty, the four address fields
                                            // are not written and keep the object's defaults.
                                            if (tempSysConStore.AddressInfo != string.Empty)
                                            {
                                                //Find the interface (bus) number, the PCI bus number, the device number, and function number hidden in the AddressInfo
                                                //For NI, Intel,LeCroy instances, the addressInfo format is: <interface number>::<Bus number>::<Dev number>::<Function number> 
                                                //For Keysight instances, the addressInfo format is: <interface number>::<Bus number>::<Dev number>::<Function number>::INSTR
                                                //We need to parse the addressInfo string
                                                Intf_num = 0;
                                                Bus_num = -1;
                                                Dev_num = -1;
                                                Fun_num = -1;
                                                // An address with "smbus" anywhere in it takes the
                                                // extended parser, and the "pxi" test is skipped. An
                                                // address with neither keeps the defaults: interface
                                                // 0 and bus, device and function -1.
                                                if (tempSysConStore.AddressInfo.ToLower().IndexOf("smbus") >= 0)
                                                {
                                                    Utility.ParseAddressInfoEx1(tempSysConStore.AddressInfo, out Intf_num, out Bus_num, out Dev_num, out Fun_num);
                                                }
                                                else if (tempSysConStore.AddressInfo.ToLower().IndexOf("pxi") >= 0) //This is for NI and other module instance types
                                                {
                                                    Utility.ParseAddressInfo1(tempSysConStore.AddressInfo, out Intf_num, out Bus_num, out Dev_num, out Fun_num);
                                                }
                                                
                                                tempSysConStore.Intf_num = Intf_num;
                                                tempSysConStore.Bus_num = Bus_num;
                                                tempSysConStore.Dev_num = Dev_num;
                                                tempSysConStore.Fun_num = Fun_num;
                                            }
                                        }
                                        else
                                        {
                                            Utility.EventViewerWriteEntry("Failed to retrieve instance name and address info for system module model: " + sModuleModel, EventLogEntryType.Warning, logToEventViewer);
                                            continue; //Continue with the next system module
                                        }

                                        
                                        //Module Link info through obj driver interfaces
                                        int genericValue = 0;
                                        // Query code 100 returns the number of links. It drives
                                        // which further queries run: two width queries when it is
                                        // 2, four width queries plus the link 3 and 4 bus data
                                        // when it is 4. Any other value gets only the link 1 and 2
                                        // bus queries.
                                        ret = tempSysModulePdriver.PXISA_SystemModule_GetInformation(tempSysConStore.InstanceName, tempSysConStore.AddressInfo, 100, out genericValue);
                                        if (ret >= 0)
                                        {
                                            if (ret > 0)
                                            {
                                                Utility.EventViewerWriteEntry("PXISA_SystemModule_GetInformation(...) returns a warning when processing system module: " + sModuleModel + ", instance name: " + sModInstanceName.ToString() + ", for the number of links", EventLogEntryType.Warning, logToEventViewer);
                                            }   
                                            Utility.EventViewerWriteEntry("Number of links for system module model: " + sModuleModel + ", instance name: " + sModInstanceName.ToString() + " is: " + genericValue.ToString(),EventLogEntryType.Information, logToEventViewer);
                                            
                                            int pciBusNumberOfLink;
                                            // Code 101 returns the PCI bus of link 1, and code 102
                                            // below the bus of link 2. A failure is logged and
                                            // leaves that field at its default.
                                            ret = tempSysModulePdriver.PXISA_SystemModule_GetInformation(tempSysConStore.InstanceName, tempSysConStore.AddressInfo, 101, out pciBusNumberOfLink);
                                            if (ret >= 0)
                                            {
                                                Utility.EventViewerWriteEntry("PCI bus number of link 1 is: " + pciBusNumberOfLink.ToString() + " for system module model: " + sModuleModel + ", instance name: " + sModInstanceName.ToString(), EventLogEntryType.Information, logToEventViewer);
                                                tempSysConStore.PCIBusNumberOfLink1 = pciBusNumberOfLink;
                                            }
                                            else
                                            {
                                                Utility.EventViewerWriteEntry("Failed to retrieve PCI bus number for link 1 for system module model: " + sModuleModel + ", instance name: " + sModInstanceName.ToString(), EventLogEntryType.Warning, logToEventViewer);
                                            }

                                            int subBusNumberOfParentBridgeOfTheBusOfLink;
                                            // pciBusNumberOfLink is reset to 0 before each later
                                            // query. A driver that returns success without writing
                                            // would otherwise pass on the previous link's value.
                                            pciBusNumberOfLink = 0;
                                            ret = tempSysModulePdriver.PXISA_SystemModule_GetInformation(tempSysConStore.InstanceName, tempSysConStore.AddressInfo, 102, out pciBusNumberOfLink);
                                            if (ret >= 0)
                                            {
                                                Utility.EventViewerWriteEntry("PCI bus number of link 2 is: " + pciBusNumberOfLink.ToString() + " for system module model: " + sModuleModel + ", instance name: " + sModInstanceName.ToString(), EventLogEntryType.Information, logToEventViewer);
                                                tempSysConStore.PCIBusNumberOfLink2 = pciBusNumberOfLink;
                                            }
                                            else
                                            {
                                                Utility.EventViewerWriteEntry("Failed to retrieve PCI bus number for link 2 for system module model: " + sModuleModel + ", instance name: " + sModInstanceName.ToString(), EventLogEntryType.Warning, logToEventViewer);
                                            }

                                            subBusNumberOfParentBridgeOfTheBusOfLink = 0;
                                            // Codes 105 and 106 return the subordinate bus numbers
                                            // for links 1 and 2.
                                            ret = tempSysModulePdriver.PXISA_SystemModule_GetInformation(tempSysConStore.InstanceName, tempSysConStore.AddressInfo, 105, out subBusNumberOfParentBridgeOfTheBusOfLink);
                                            if (ret >= 0)
                                            {
                                                Utility.EventViewerWriteEntry("Subordinate PCI bus number of link 1 is: " + subBusNumberOfParentBridgeOfTheBusOfLink.ToString() + " for system module model: " + sModuleModel + ", instance name: " + sModInstanceName.ToString(), EventLogEntryType.Information, logToEventViewer);
                                                tempSysConStore.SubPCIBusNumberForParentBridgeOfTheBusOfLink1 = subBusNumberOfParentBridgeOfTheBusOfLink;
                                            }
                                            else
                                            {
                                                Utility.EventViewerWriteEntry("Failed to retrieve subordinate PCI bus number for link 1 for system module model: " + sModuleModel + ", instance name: " + sModInstanceName.ToString(), EventLogEntryType.Warning, logToEventViewer);
                                            }

                                            subBusNumberOfParentBridgeOfTheBusOfLink = 0;
                                            ret = tempSysModulePdriver.PXISA_SystemModule_GetInformation(tempSysConStore.InstanceName, tempSysConStore.AddressInfo, 106, out subBusNumberOfParentBridgeOfTheBusOfLink);
                                            if (ret >= 0)
                                            {
                                                Utility.EventViewerWriteEntry("Subordinate PCI bus number of link 2 is: " + subBusNumberOfParentBridgeOfTheBusOfLink.ToString() + " for system module model: " + sModuleModel + ", instance name: " + sModInstanceName.ToString(), EventLogEntryType.Information, logToEventViewer);
                                                tempSysConStore.SubPCIBusNumberForParentBridgeOfTheBusOfLink2 = subBusNumberOfParentBridgeOfTheBusOfLink;
                                            }
                                            else
                                            {
                                                Utility.EventViewerWriteEntry("Failed to retrieve subordinate PCI bus number for link 2 for system module model: " + sModuleModel + ", instance name: " + sModInstanceName.ToString(), EventLogEntryType.Warning, logToEventViewer);
                                            }

                                            if (genericValue == 2)
                                            {
                                                //Link width for link 1
                                                pciBusNumberOfLink = 0;
                                                // For a two-link module, codes 0 and 1 give the
                                                // widths of link 1 and link 2.
                                                ret = tempSysModulePdriver.PXISA_SystemModule_GetInformation(tempSysConStore.InstanceName, tempSysConStore.AddressInfo, 0, out pciBusNumberOfLink);
                                                if (ret >= 0)
                                                {
                                                    tempSysConStore.ControllerModuleLinkWidth1 = pciBusNumberOfLink;
                                                    Utility.EventViewerWriteEntry("Controller module link width1 for system module instance: " + sModInstanceName.ToString() + " is " + pciBusNumberOfLink.ToString(), EventLogEntryType.Information, logToEventViewer);
                                                }
                                                else
                                                {
                                                    Utility.EventViewerWriteEntry("Failed to retrieve controller module link width1 for system module instance: " + sModInstanceName.ToString(), EventLogEntryType.Warning, logToEventViewer);
                                                }

                                                //link width for link 2
                                                pciBusNumberOfLink = 0;
                                                ret = tempSysModulePdriver.PXISA_SystemModule_GetInformation(tempSysConStore.InstanceName, tempSysConStore.AddressInfo, 1, out pciBusNumberOfLink);
                                                if (ret >= 0)
                                                {
                                                    tempSysConStore.ControllerModuleLinkWidth2 = pciBusNumberOfLink;
                                                    Utility.EventViewerWriteEntry("Controller module link width2 for system module instance: " + sModInstanceName.ToString() + " is " + pciBusNumberOfLink.ToString(), EventLogEntryType.Information, logToEventViewer);
                                                }
                                                else
                                                {
                                                    Utility.EventViewerWriteEntry("Failed to retrieve controller module link width2 for system module instance: " + sModInstanceName.ToString(), EventLogEntryType.Warning, logToEventViewer);
                                                }
                                            }
                                            else if (genericValue == 4)
                                            {
                                                pciBusNumberOfLink = 0;
                                                // For a four-link module, codes 2 to 5 fill widths 1
                                                // to 4. The codes differ from the two-link case, and
                                                // failures here are not logged.
                                                ret = tempSysModulePdriver.PXISA_SystemModule_GetInformation(tempSysConStore.InstanceName, tempSysConStore.AddressInfo, 2, out pciBusNumberOfLink);
                                                if (ret >= 0)
                                                {
                                                    tempSysConStore.ControllerModuleLinkWidth1 = pciBusNumberOfLink;
                                                }

                                                pciBusNumberOfLink = 0;
                                                ret = tempSysModulePdriver.PXISA_SystemModule_GetInformation(tempSysConStore.InstanceName, tempSysConStore.AddressInfo, 3, out pciBusNumberOfLink);
                                                if (ret >= 0)
                                                {
                                                    tempSysConStore.ControllerModuleLinkWidth2 = pciBusNumberOfLink;
                                                }

                                                pciBusNumberOfLink = 0;
                                                ret = tempSysModulePdriver.PXISA_SystemModule_GetInformation(tempSysConStore.InstanceName, tempSysConStore.AddressInfo, 4, out pciBusNumberOfLink);
                                                if (ret >= 0)
                                                {
                                                    tempSysConStore.ControllerModuleLinkWidth3 = pciBusNumberOfLink;
                                                }

                                                pciBusNumberOfLink = 0;
                                                ret = tempSysModulePdriver.PXISA_SystemModule_GetInformation(tempSysConStore.InstanceName, tempSysConStore.AddressInfo, 5, out pciBusNumberOfLink);
                                                if (ret >= 0)
                                                {
                                                    tempSysConStore.ControllerModuleLinkWidth4 = pciBusNumberOfLink;
                                                }

                                                pciBusNumberOfLink = 0;
                                                // Codes 103 and 104 give the PCI bus of links 3 and
                                                // 4, and codes 107 and 108 below give their
                                                // subordinate bus numbers. These are queried only
                                                // for four-link modules.
                                                ret = tempSysModulePdriver.PXISA_SystemModule_GetInformation(tempSysConStore.InstanceName, tempSysConStore.AddressInfo, 103, out pciBusNumberOfLink);
                                                if (ret >= 0)
                                                {
                                                    Utility.EventViewerWriteEntry("PCI bus number of link 3 is: " + pciBusNumberOfLink.ToString() + " for system module model: " + sModuleModel, EventLogEntryType.Information, logToEventViewer);
                                                    tempSysConStore.PCIBusNumberOfLink3 = pciBusNumberOfLink;
                                                }
                                                else
                                                {
                                                    Utility.EventViewerWriteEntry("Failed to retrieve PCI bus number for link 3 for system module model: " + sModuleModel, EventLogEntryType.Warning, logToEventViewer);
                                                }

                                                pciBusNumberOfLink = 0;
                                                ret = tempSysModulePdriver.PXISA_SystemModule_GetInformation(tempSysConStore.InstanceName, tempSysConStore.AddressInfo, 104, out pciBusNumberOfLink);
                                                if (ret >= 0)
                                                {
                                                    Utility.EventViewerWriteEntry("PCI bus number of link 4 is: " + pciBusNumberOfLink.ToString() + " for system module model: " + sModuleModel, EventLogEntryType.Information, logToEventViewer);
                                                    tempSysConStore.PCIBusNumberOfLink4 = pciBusNumberOfLink;
                                                }
                                                else
                                                {
                                                    Utility.EventViewerWriteEntry("Failed to retrieve PCI bus number for link 4 for system module model: " + sModuleModel, EventLogEntryType.Warning, logToEventViewer);
                                                }

                                                subBusNumberOfParentBridgeOfTheBusOfLink = 0;
                                                ret = tempSysModulePdriver.PXISA_SystemModule_GetInformation(tempSysConStore.InstanceName, tempSysConStore.AddressInfo, 107, out subBusNumberOfParentBridgeOfTheBusOfLink);
                                                if (ret >= 0)
                                                {
                                                    Utility.EventViewerWriteEntry("Subordinate PCI bus number of link 3 is: " + subBusNumberOfParentBridgeOfTheBusOfLink.ToString() + " for system module model: " + sModuleModel, EventLogEntryType.Information, logToEventViewer);
                                                    tempSysConStore.SubPCIBusNumberForParentBridgeOfTheBusOfLink3 = subBusNumberOfParentBridgeOfTheBusOfLink;
                                                }
                                                else
                                                {
                                                    Utility.EventViewerWriteEntry("Failed to retrieve subordinate PCI bus number for link 3 for system module model: " + sModuleModel, EventLogEntryType.Warning, logToEventViewer);
                                                }

                                                subBusNumberOfParentBridgeOfTheBusOfLink = 0;
                                                ret = tempSysModulePdriver.PXISA_SystemModule_GetInformation(tempSysConStore.InstanceName, tempSysConStore.AddressInfo, 108, out subBusNumberOfParentBridgeOfTheBusOfLink);
                                                if (ret >= 0)
                                                {
                                                    Utility.EventViewerWriteEntry("Subordinate PCI bus number of link 4 is: " + subBusNumberOfParentBridgeOfTheBusOfLink.ToString() + " for system module model: " + sModuleModel, EventLogEntryType.Information, logToEventViewer);
                                                    tempSysConStore.SubPCIBusNumberForParentBridgeOfTheBusOfLink4 = subBusNumberOfParentBridgeOfTheBusOfLink;
                                                }
                                                else
                                                {
                                                    Utility.EventViewerWriteEntry("Failed to retrieve subordinate PCI bus number for link 4 for system module model: " + sModuleModel, EventLogEntryType.Warning, logToEventViewer);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // When the link count cannot be read, every link, bus
                                            // and width query is skipped. The instance is still
                                            // kept.
                                            Utility.EventViewerWriteEntry("Failed to retrieve number of links for system module model: " + sModuleModel, EventLogEntryType.Warning, logToEventViewer);
                                        }

                                        //Module Chassis EEPROM info retrieval through obj driver interfaces
                                        int retCh;
                                        // The driver writes into the ChassisEEPROM array given to
                                        // it. The bytes are decoded only when it returns a
                                        // non-negative value.
                                        retCh = tempSysModulePdriver.PXISA_SystemModule_GetChassisEeprom(tempSysConStore.InstanceName, tempSysConStore.AddressInfo, tempSysConStore.ChassisEEPROM);
                                        if (retCh >= 0)
                                        {
                                            if (retCh > 0)
                                            {
                                                Utility.EventViewerWriteEntry("PXISA_SystemModule_GetChassisEeprom(...) returns a warning when processing system module: " + sModuleModel + ", instance name: " + sModInstanceName.ToString(), EventLogEntryType.Warning, logToEventViewer);
                                            }   
                                            Utility.EventViewerWriteEntry("Chassis EEPROM is successfully retrieved by system module API for system module: " + tempSysConStore.InstanceName, EventLogEntryType.Information, logToEventViewer);

                                            //Retrieve chassis vendor, model and SN from EEPROM
                                            Decoder decoder = Encoding.UTF8.GetDecoder();
                                            char[] charArray = new char[256];
                                            // The 256 bytes are decoded as UTF-8 into a
                                            // 256-character array. Character positions match byte
                                            // positions only as long as each byte before a field
                                            // decodes to one character.
                                            decoder.GetChars(tempSysConStore.ChassisEEPROM, 0, 256, charArray, 0);

                                            char[] cVendorArray = new char[60]; 
                                            char[] cModelArray = new char[40]; 
                                            char[] cSerialNumberArray = new char[13]; 

                                            // Fixed fields from character 5: vendor 60 characters
                                            // (5 to 64), model 40 characters (65 to 104), serial
                                            // number 13 characters (106 to 118). Character 105 is
                                            // not read.
                                            Array.Copy(charArray, 5, cVendorArray, 0, 60);
                                            Array.Copy(charArray, 65, cModelArray, 0, 40);
                                            Array.Copy(charArray, 106, cSerialNumberArray, 0, 13);

                                            string cVendor = new string(cVendorArray);
                                            string cModel = new string(cModelArray);
                                            string cSerialNumber = new string(cSerialNumberArray);

                                            // Each field is cut at its first NUL character, so
                                            // every field must contain at least one. A field of 60
                                            // non-NUL characters makes IndexOf return -1,
                                            // Substring throws, and the catch below stops this
                                            // model.
                                            tempSysConStore.ChassisVendor = cVendor.Substring(0, cVendor.IndexOf('\0'));
                                            tempSysConStore.ChassisModel = cModel.Substring(0, cModel.IndexOf('\0'));
                                            tempSysConStore.ChassisSerialNumber = cSerialNumber.Substring(0, cSerialNumber.IndexOf('\0'));

                                            Utility.EventViewerWriteEntry("For system module: " + tempSysConStore.Vendor + ", " + tempSysConStore.Model + ", " + tempSysConStore.AddressInfo + ", chassis EEPROM reports chassis vendor: " + tempSysConStore.ChassisVendor + ", chassis model: " + tempSysConStore.ChassisModel + ", and chassis SN: " + tempSysConStore.ChassisSerialNumber, EventLogEntryType.Information, logToEventViewer);
                                        }
                                        else
                                        {
                                            Utility.EventViewerWriteEntry("Failed to retrieve chassis EEPROM for system module: " + tempSysConStore.InstanceName, EventLogEntryType.Warning, logToEventViewer);
                                        }

                                        //Let the slot number always be 1 for system module, as per NI and other chassis EEPROM in the field:
                                        tempSysConStore.Slot_num = 1;
                                        
                                        m_ret.Add(tempSysConStore); //Add the new system module(s) to the return list
                                    }
                                    else
                                    {
                                        Utility.EventViewerWriteEntry("Failed to initialize a system module instance for model: " + sModuleModel, EventLogEntryType.Error, logToEventViewer);
                                    }
                                } //end of for: all modules of the same model name, i.e. for all system module instances registered in the PXISA Services Tree
                            }
                            else if (ret < 0)
                            {
                                Utility.EventViewerWriteEntry("System module driver API (GetCount) call failed for: " + sModuleModel, EventLogEntryType.Warning, logToEventViewer);
                            }
                        }
                        else
                        {
                            Utility.EventViewerWriteEntry("Failed to load system module driver for system module: " + sModuleModel, EventLogEntryType.Warning, logToEventViewer);
                        }
                    }
                    finally
                    {
                        // Dispose runs whether the instance loop finished, skipped or threw, so
                        // the driver is released before the method returns.
                        if (tempSysModulePdriver != null) tempSysModulePdriver.Dispose();
                    }
                }
                else
                {
                    Utility.EventViewerWriteEntry("System module drive is not found for: " + sModuleModel, EventLogEntryType.Warning, logToEventViewer);
                }
            }
            catch (Exception ex)
            {
                // Instances added to m_ret before the exception are still returned. The rest of
                // this model's instances are not read.
                Utility.EventViewerWriteEntry("Exception raised in processing sysem module: " + sModuleModel + ". Message = " + ex.Message, EventLogEntryType.Warning, logToEventViewer);
            }

            // Never null. The caller only checks for null as an extra guard.
            return m_ret;
        }

        //For parameter: parentList, find the direct parent system module in the cascaded system module tree
        //parentList is an array of system modules which have a parent-child relationship with one system module (the child generally running this routine)
        //This utility runs through this list until the found one is the direct parent in the cascaded system-module tree
        //It returns the parent system module object.
        private static PXISystemModule FindDirectParentSysModule(ArrayList parentList)
        {
            // Any exception is swallowed, and the list is judged in whatever state it was left in.
            try
            {
                PXISystemModule relationObj;
                // Removes every candidate that has another candidate as its child, leaving the one
                // lowest in the chain. For example, with candidates A and B where B IsChildOf A, A
                // is removed and B is returned as the direct parent.
                for (int i = 0; i < parentList.Count; i++)
                {
                    relationObj = (PXISystemModule)parentList[i];
                    if (relationObj != null)
                    {
                        // The inner loop walks the same ArrayList from which the outer loop
                        // removes items. It must not continue after RemoveAt, because an ArrayList
                        // enumerator throws once its list changes.
                        foreach (PXISystemModule sObj in parentList)
                        {
                            if (sObj != null)
                            {
                                if (!sObj.Equals(relationObj))
                                {
                                    if (sObj.IsChildOf(relationObj))
                                    {
                                        // The list is changed in place, so the caller's ParentList
                                        // loses the removed ancestors too.
                                        parentList.RemoveAt(i);
                                        // Steps back one place so the item that moved into
                                        // position i after the removal is also tested.
                                        i--;
                                        // Ends the inner loop right after the removal. This is
                                        // what keeps the enumerator from running over the changed
                                        // list.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // A single remaining candidate is returned. An empty list, or more than one candidate
            // left (for example two unrelated ancestors), returns null.
            if (parentList.Count == 1)
            {
                return (PXISystemModule)parentList[0];
            }
            return null;
        }
       
    }//end class PXIServicesTree
}
