/*
 * Helpers of the PXI trigger routes: the chassis the PXI resource manager reports (%windir%\ktPxiCfg.ini, the
 * file HwConfigPxi reads: [Chassis<n>] ChassisNumber, VendorString, ModelString, SerialNumber, PciBusNumberList,
 * TriggerBusList, TriggerSlotList = "<slots of bus 1>;<slots of bus 2>..."), the chassis' trigger manager from the
 * PXISA services tree, the persistent trigger file (staticPxiTrigData.xml: Chassis_Root/Chassis[@Vendor, @Model,
 * @SN, @PCIBus1]/TriggerBus[@BusNum, @Reservation, @RouteSrc]) and the trigger error texts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ConnectionExpert.Server.Components.PXI.Chassis;
using Microsoft.Win32;

namespace ConnectionExpert.Server.Components.PXI
{
    /// <summary>
    /// The ktPxiCfg.ini file is read again on every call that needs chassis data, so a change to
    /// the file shows up on the next call without any reset. The trigger-file helpers only build or
    /// look up elements; loading and saving the document is left to the caller.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Owner name that marks a trigger line as persistent. It is always compared trimmed and
        /// case-insensitively, so " keysight_persistent " counts as well.
        /// </summary>
        private const string KcePersistentOwner = "Keysight_Persistent";
        /// <summary>
        /// Opened only under the 32-bit registry view, with the vendor and model, or the generic
        /// manager name, appended as subkeys.
        /// </summary>
        private const string TriggerManagerRootKey = @"SOFTWARE\PXISA\Services\Trigger Managers";
        /// <summary>
        /// Used only when a chassis section has no NumOfTrigLines key.
        /// </summary>
        private const int DefaultNumOfTrigLines = 8;

        /// <summary>
        /// One [Chassis&lt;n&gt;] section of the ini file. The strings start empty rather than
        /// null, so the serial-number concatenation and the Split calls later never meet null.
        /// </summary>
        private class PxiCfgChassis
        {
            public int Number;
            public string Vendor = string.Empty, Model = string.Empty, SN = string.Empty;
            public string PciBusNumberList = string.Empty, TriggerBusList = string.Empty, TriggerSlotList = string.Empty;
            public int NumOfTrigLines = DefaultNumOfTrigLines;
        }

        // The chassis sections of ktPxiCfg.ini, with the serial number defaulted as HwConfigPxi does.
        private static List<PxiCfgChassis> ReadPxiCfgChassis()
        {
            // A missing ini file gives an empty list, so callers see no chassis rather than an
            // error.
            List<PxiCfgChassis> list = new List<PxiCfgChassis>();
            string iniFile = Path.Combine(Environment.GetEnvironmentVariable("windir"), "ktPxiCfg.ini");
            if (!File.Exists(iniFile))
            {
                return list;
            }
            PxiCfgChassis chassis = null;
            foreach (string raw in File.ReadAllLines(iniFile))
            {
                string line = raw.Trim();
                if (line.StartsWith("["))
                {
                    // Any other section header sets the current chassis to null, so the keys under
                    // sections like [General] are dropped until the next [Chassis<n>] header.
                    // Header matching ignores case, so [chassis2] also counts.
                    chassis = Regex.IsMatch(line, @"^\[Chassis\d+\]$", RegexOptions.IgnoreCase) ? new PxiCfgChassis() : null;
                    if (chassis != null)
                    {
                        list.Add(chassis);
                    }
                    continue;
                }
                int eq = line.IndexOf('=');
                // Lines with no '=' or with '=' as their first character are skipped, as are key
                // lines that come before the first chassis header.
                if (chassis == null || eq <= 0)
                {
                    continue;
                }
                string value = line.Substring(eq + 1).Trim();
                // Keys are matched case-insensitively and unknown keys are ignored. A key that
                // repeats keeps its last value.
                switch (line.Substring(0, eq).Trim().ToLower())
                {
                    // If the number fails to parse, TryParse writes 0, and the filter at the end
                    // drops that chassis.
                    case "chassisnumber": int.TryParse(value, out chassis.Number); break;
                    case "vendorstring": chassis.Vendor = value; break;
                    case "modelstring": chassis.Model = value; break;
                    case "serialnumber": chassis.SN = value; break;
                    case "pcibusnumberlist": chassis.PciBusNumberList = value; break;
                    case "triggerbuslist": chassis.TriggerBusList = value; break;
                    case "triggerslotlist": chassis.TriggerSlotList = value; break;
                    // A non-numeric NumOfTrigLines leaves 0, not the default of 8, because
                    // TryParse still writes its out value.
                    case "numoftriglines": int.TryParse(value, out chassis.NumOfTrigLines); break;
                }
            }
            foreach (PxiCfgChassis c in list.Where(c => c.SN == string.Empty))
            {
                // For example, vendor "V", model "M" and PciBusNumberList "3,7" give the serial
                // "V:M3,7". This is the value GetChassisElement later matches against the SN
                // attribute.
                c.SN = c.Vendor + ":" + c.Model + c.PciBusNumberList;
            }
            // Sections with a missing, zero or negative ChassisNumber are dropped. Duplicate
            // numbers are kept in file order.
            return list.Where(c => c.Number > 0).ToList();
        }

        /// <summary>
        /// Parses a comma-separated list and silently skips items that are not numbers, so "1, x
        /// ,3" gives [1,3] and an empty or null input gives an empty list.
        /// </summary>
        private static List<int> ToInts(string list)
        {
            List<int> numbers = new List<int>();
            foreach (string item in (list ?? string.Empty).Split(','))
            {
                int n;
                if (int.TryParse(item.Trim(), out n))
                {
                    numbers.Add(n);
                }
            }
            return numbers;
        }

        private static int FirstPciBus(string pciBusNumberList)
        {
            List<int> buses = ToInts(pciBusNumberList);
            // -1 stands for "no PCI bus". It is also what GetChassisInfoUsingChassisNumber reports
            // for an unknown chassis.
            return buses.Count > 0 ? buses[0] : -1;
        }

        /// <summary>
        /// The results are appended into the caller's builders and lists, which are never cleared
        /// here. trigBuses and slotLists should come in empty, because the slot groups are paired
        /// with trigBuses by index.
        /// </summary>
        public static void GetChassisInfoUsingChassisNumber(int chassisNum, StringBuilder vendor, StringBuilder model, StringBuilder sn, out int pciBus1,
            List<int> trigBuses, List<List<int>> slotLists, out int numOfTrigLines)
        {
            pciBus1 = -1;
            numOfTrigLines = 0;
            // If two sections share a number, the first one in the file wins.
            PxiCfgChassis chassis = ReadPxiCfgChassis().FirstOrDefault(c => c.Number == chassisNum);
            if (chassis == null)
            {
                // For an unknown chassis, pciBus1 is -1, numOfTrigLines is 0 and the collections
                // are left untouched.
                return;
            }
            vendor.Append(chassis.Vendor);
            model.Append(chassis.Model);
            sn.Append(chassis.SN);
            pciBus1 = FirstPciBus(chassis.PciBusNumberList);
            numOfTrigLines = chassis.NumOfTrigLines;
            trigBuses.AddRange(ToInts(chassis.TriggerBusList));
            // The semicolon-separated groups pair with buses by position. For example,
            // TriggerBusList "1,2" with TriggerSlotList "1,2,3;4,5" gives slot lists [1,2,3] and
            // [4,5]. A bus with no group gets an empty list, and extra groups are ignored.
            string[] slotGroups = chassis.TriggerSlotList.Split(';');
            for (int i = 0; i < trigBuses.Count; i++)
            {
                slotLists.Add(i < slotGroups.Length ? ToInts(slotGroups[i]) : new List<int>());
            }
        }

        public static List<ChassisInfo> GetActiveChassisList()
        {
            return ReadPxiCfgChassis().Select(c => new ChassisInfo
            {
                ChassisNum = c.Number,
                Vendor = c.Vendor,
                Model = c.Model,
                SN = c.SN,
                PCIBus1 = FirstPciBus(c.PciBusNumberList)
            }).ToList();
        }

        public static int GetMaxTriggerBusNumber(List<int> trigBuses)
        {
            // Returns 0 for a null or empty list. With that value, ValidateTriggerData rejects
            // every nonzero route source bus.
            return trigBuses == null || trigBuses.Count == 0 ? 0 : trigBuses.Max();
        }

        // The chassis' own trigger manager from the services tree, else the active generic one; routing is
        // supported when the manager exports the route call.
        public static string GetTriggerManager(string vendor, string model, out bool supportRouting)
        {
            supportRouting = false;
            string path = string.Empty;
            try
            {
                // The registry key is disposed before the DLL is probed, so only the Library path
                // string is carried out of the using block.
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    path = LibraryOf(hklm, TriggerManagerRootKey + "\\" + vendor + "\\" + model);
                    if (path == string.Empty)
                    {
                        // The generic manager is consulted only when the chassis' vendor\model key
                        // has no Library value.
                        string generic = ChassisActiveResourceAndTriggerManagers.ReadActiveTriggerManager();
                        path = generic == string.Empty ? string.Empty : LibraryOf(hklm, TriggerManagerRootKey + "\\" + generic);
                    }
                }
                if (path != string.Empty)
                {
                    // The library is loaded only to look for the route export and is freed right
                    // away. If the load fails, supportRouting stays false while the path is still
                    // returned.
                    IntPtr handle = WinApi.LoadLibrary(path);
                    if (handle != IntPtr.Zero)
                    {
                        supportRouting = WinApi.GetProcAddress(handle, "PXISA_ChassisTrig_SetRoute") != IntPtr.Zero;
                        WinApi.FreeLibrary(handle);
                    }
                }
            }
            catch
            {
            }
            // Any exception is swallowed. The caller then gets whatever path had been found so
            // far, possibly empty, with supportRouting false.
            return path;
        }

        /// <summary>
        /// Returns the key's Library value as text, or an empty string when the key or the value is
        /// missing.
        /// </summary>
        internal static string LibraryOf(RegistryKey hklm, string keyPath)
        {
            using (RegistryKey key = hklm.OpenSubKey(keyPath))
            {
                object library = key == null ? null : key.GetValue("Library");
                return library == null ? string.Empty : library.ToString();
            }
        }

        /// <summary>
        /// The list is rebuilt from scratch. Each bus's SlotList is the same List object held in
        /// slotLists, not a copy. A bus with no matching slot list keeps whatever the TriggerBus
        /// constructor set.
        /// </summary>
        public static void ResetTriggerBuses(List<TriggerBus> trigBusList, List<int> trigBuses, List<List<int>> slotLists, int numOfTrigLines)
        {
            trigBusList.Clear();
            for (int i = 0; i < trigBuses.Count; i++)
            {
                TriggerBus bus = new TriggerBus(trigBuses[i], numOfTrigLines);
                if (i < slotLists.Count)
                {
                    bus.SlotList = slotLists[i];
                }
                trigBusList.Add(bus);
            }
        }

        // A line is reserved (0/1) and routed from no bus (0) or from another line of a bus of this chassis.
        public static bool ValidateTriggerData(int reservation, int routeSrcBus, int routeSrcLine, int line, int maxTriggerBusNum, int numOfTrigLines)
        {
            // For example, with numOfTrigLines 8, line must be 0 to 7 and reservation must be 0 or
            // 1.
            if (reservation < 0 || reservation > 1 || line < 0 || line >= numOfTrigLines)
            {
                return false;
            }
            if (routeSrcBus == 0)
            {
                // With no route source, routeSrcLine is not checked at all, so even -5 passes.
                return true;
            }
            return routeSrcBus >= 1 && routeSrcBus <= maxTriggerBusNum && routeSrcLine >= 0 && routeSrcLine < numOfTrigLines;
        }

        public static TriggerManagerWrapperErrorCode ParseTriggerData(string data, List<int> values)
        {
            // Parsing is all or nothing: any bad item leaves values empty. Null or "" splits to
            // one empty item, so empty data is always invalid, and so is "0,,1".
            values.Clear();
            foreach (string item in (data ?? string.Empty).Split(','))
            {
                int n;
                if (!int.TryParse(item.Trim(), out n) || n < 0)
                {
                    values.Clear();
                    return TriggerManagerWrapperErrorCode.ErrorInvalidTriggerData;
                }
                values.Add(n);
            }
            return TriggerManagerWrapperErrorCode.Success;
        }

        // True when any line of the chassis is held by the persistent (KCE) client.
        public static bool KCETriggerSet(List<TriggerBus> trigBusList)
        {
            // Null buses and null owners are skipped. Trimming and case-insensitive comparison
            // match the check in BuildChassisElement.
            return trigBusList != null && trigBusList.Any(tb => tb != null && tb.TriggerOwners.Any(o => o != null && o.Trim().Equals(KcePersistentOwner, StringComparison.OrdinalIgnoreCase)));
        }

        public static XElement GetChassisElement(XDocument staticTrigXml, string vendor, string model, string sn, string pciBus1)
        {
            // All four attributes must match exactly and case-sensitively. A missing attribute
            // casts to null, so it never matches a non-null argument. pciBus1 must therefore be
            // formatted the same way it was written.
            return staticTrigXml == null || staticTrigXml.Root == null ? null : staticTrigXml.Root.Elements("Chassis").FirstOrDefault(c =>
                (string)c.Attribute("Vendor") == vendor && (string)c.Attribute("Model") == model
                && (string)c.Attribute("SN") == sn && (string)c.Attribute("PCIBus1") == pciBus1);
        }

        public static XElement GetTriggerBusElement(XElement chassisElement, string busNum)
        {
            // Returns null when the chassis element is null or no TriggerBus has that BusNum text,
            // so lookups can be chained without checks.
            return chassisElement == null ? null : chassisElement.Elements("TriggerBus").FirstOrDefault(b => (string)b.Attribute("BusNum") == busNum);
        }

        // The persistent lines of each bus: reservation and route source of the lines the persistent client holds, 0 elsewhere.
        public static XElement BuildChassisElement(string vendor, string model, string sn, string pciBus1, List<TriggerBus> trigBusList)
        {
            XElement chassis = new XElement("Chassis", new XAttribute("Vendor", vendor), new XAttribute("Model", model),
                new XAttribute("SN", sn), new XAttribute("PCIBus1", pciBus1));
            // Each bus's TriggerOwners, TriggerResvData and TriggerRoutingSrcBus must hold at
            // least NumOfLines entries, because they are indexed up to that count.
            foreach (TriggerBus tb in trigBusList.Where(tb => tb != null))
            {
                List<string> resv = new List<string>();
                List<string> routeSrc = new List<string>();
                for (int i = 0; i < tb.NumOfLines; i++)
                {
                    bool persistent = tb.TriggerOwners[i] != null && tb.TriggerOwners[i].Trim().Equals(KcePersistentOwner, StringComparison.OrdinalIgnoreCase);
                    resv.Add(persistent ? tb.TriggerResvData[i].ToString() : "0");
                    routeSrc.Add(persistent ? tb.TriggerRoutingSrcBus[i].ToString() : "0");
                }
                chassis.Add(new XElement("TriggerBus", new XAttribute("BusNum", tb.BusNum.ToString()),
                    new XAttribute("Reservation", string.Join(",", resv)), new XAttribute("RouteSrc", string.Join(",", routeSrc))));
            }
            return chassis;
        }

        // Success is the empty text; other codes read as lower-case words without the "Error" prefix
        // (ErrorNoChange: "no_change", ErrorNoRsrvChange: "no_rsrv_change"), the texts the trigger code compares.
        public static string ErrorCodeToString(TriggerManagerWrapperErrorCode errorCode)
        {
            if (errorCode == TriggerManagerWrapperErrorCode.Success)
            {
                return string.Empty;
            }
            string name = errorCode.ToString();
            if (name.StartsWith("Error"))
            {
                name = name.Substring("Error".Length);
            }
            // Underscores are removed first, and then one is inserted at each lower-to-upper case
            // change. For example, ErrorInvalidTriggerData gives "invalid_trigger_data". A run of
            // capitals is not split, and a name without the "Error" prefix is kept whole.
            return Regex.Replace(name.Replace("_", string.Empty), "(?<=[a-z])(?=[A-Z])", "_").ToLowerInvariant();
        }
    }
}
