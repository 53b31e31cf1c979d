/*
 * Helpers of the PXI services tree walk: event-log writes, locating and reading the PXI-2 chassis description
 * files (INI text: [Chassis] Vendor, Model, SlotList, PCIBusSegmentList, TriggerBusList, StarTriggerList, ...;
 * [Slot<n>], [PCIBusSegment<n>] SlotList, [TriggerBus<n>] SlotList, [StarTrigger<n>] ...), finding a chassis'
 * trigger manager, restoring the description paths and parsing PXI address strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using ConnectionExpert.Server.Framework;
using Microsoft.Win32;

namespace Dorbelio.GartaLin.Connectivity
{
    /// <summary>
    /// The file, registry and description readers catch their own exceptions, so callers never see
    /// them from these helpers. On failure they either log a warning through the optional
    /// LogToEventViewer or return an empty string.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// A null logger turns every warning from these helpers into a no-op, and Message swallows
        /// its own write failures, so logging never throws here.
        /// </summary>
        public static void EventViewerWriteEntry(string message, EventLogEntryType entryType, LogToEventViewer logToEventViewer)
        {
            if (logToEventViewer != null)
            {
                logToEventViewer.Message(message, entryType);
            }
        }

        // Returns the description file in descDir (or below it) whose [Chassis] Vendor and Model name this chassis, else "".
        public static string FindFile(string descDir, string vendor, string model, LogToEventViewer logToEventViewer)
        {
            // Any exception ends the whole search at once, whether from a file that cannot be read
            // or a folder that cannot be listed. It is logged as a warning and yields "", even if
            // a later file would have matched.
            try
            {
                if (!string.IsNullOrEmpty(descDir) && Directory.Exists(descDir))
                {
                    // AllDirectories includes every subfolder, and the first matching file in
                    // enumeration order wins; a second file for the same vendor and model is never
                    // looked at.
                    foreach (string file in Directory.GetFiles(descDir, "*.ini", SearchOption.AllDirectories))
                    {
                        Dictionary<string, Dictionary<string, string>> ini = ReadIni(File.ReadAllLines(file));
                        // Both comparisons ignore case; a file lacking Vendor or Model reads as ""
                        // for it, which matches only an empty vendor or model argument.
                        if (string.Equals(IniValue(ini, "Chassis", "Vendor"), vendor, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(IniValue(ini, "Chassis", "Model"), model, StringComparison.OrdinalIgnoreCase))
                        {
                            // Windows form (the caller takes the folder up to the last backslash); MONO_IOMAP=all maps it back.
                            return descDir.TrimEnd('\\', '/') + "\\" + file.Substring(descDir.Length).TrimStart('\\', '/').Replace('/', '\\');
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EventViewerWriteEntry("Searching chassis description files in " + descDir + " failed: " + ex.Message, EventLogEntryType.Warning, logToEventViewer);
            }
            return string.Empty;
        }

        // The Library of the trigger manager registered for this chassis vendor and model, else "".
        public static string FindChassisTriggerManager(string vendor, string model)
        {
            try
            {
                // The 32-bit registry view is read whatever the process bitness, so on 64-bit
                // Windows the lookup goes to the WOW6432Node side of the key.
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey key = hklm.OpenSubKey(PxiKeys.TriggerManagerRootKey + "\\" + vendor + "\\" + model))
                {
                    // A missing vendor or model key and a key without a Library value both end in
                    // "", as does any exception, which is swallowed without logging.
                    object library = key == null ? null : key.GetValue("Library");
                    if (library != null)
                    {
                        return library.ToString();
                    }
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Order matters: the list strings are read before their int arrays are parsed, and Slots
        /// is built before the segments so Pxi1Slots can select from it. If anything throws midway,
        /// the fields already set stay and the rest keep their previous values; only a warning is
        /// logged.
        /// </summary>
        public static void ProcessChassisDesc(PXIChassis chassis, string descFile, LogToEventViewer logToEventViewer)
        {
            try
            {
                string[] lines = File.ReadAllLines(descFile);
                Dictionary<string, Dictionary<string, string>> ini = ReadIni(lines);
                chassis.ChassisDesc = lines;
                chassis.DescriptionFile = descFile;
                chassis.Vendor = IniValue(ini, "Chassis", "Vendor");
                chassis.Model = IniValue(ini, "Chassis", "Model");

                chassis.SlotList = IniValue(ini, "Chassis", "SlotList");
                chassis.PXI1BusSegmentList = IniValue(ini, "Chassis", "PCIBusSegmentList");
                chassis.TriggerBusList = IniValue(ini, "Chassis", "TriggerBusList");
                chassis.StarTriggerList = IniValue(ini, "Chassis", "StarTriggerList");
                chassis.StarSystemTimingSetList = IniValue(ini, "Chassis", "StarSystemTimingSetList");
                chassis.TriggerBridgeList = IniValue(ini, "Chassis", "TriggerBridgeList");
                chassis.LineMappingSpecList = IniValue(ini, "Chassis", "LineMappingSpecList");
                chassis.PXI1BusSegmentListArray = ToInts(chassis.PXI1BusSegmentList);
                chassis.TriggerBusListArray = ToInts(chassis.TriggerBusList);
                chassis.StarTriggerListArray = ToInts(chassis.StarTriggerList);
                chassis.StarSystemTimingSetListArray = ToInts(chassis.StarSystemTimingSetList);
                chassis.TriggerBridgeListArray = ToInts(chassis.TriggerBridgeList);
                chassis.LineMappingSpecListArray = ToInts(chassis.LineMappingSpecList);
                int trigLines;
                // NumOfTrigLines changes only when the value parses as an int; otherwise the
                // chassis keeps whatever it held.
                if (int.TryParse(IniValue(ini, "Chassis", "NumberOfTriggerLines"), out trigLines))
                {
                    chassis.NumOfTrigLines = trigLines;
                }

                // Slots, and of them the PXI-1 slots, i.e. those on a PCI bus segment
                List<ChassisSlotInfo> slots = new List<ChassisSlotInfo>();
                // Slots come only from [Chassis] SlotList, e.g. "1,2" reads sections Slot1 and
                // Slot2. A [Slot<n>] section not listed is ignored, and a listed slot without a
                // section gets every default below.
                foreach (int slotNum in ToInts(chassis.SlotList))
                {
                    string section = "Slot" + slotNum;
                    ChassisSlotInfo slot = new ChassisSlotInfo();
                    slot.Slot_num = slotNum;
                    // -1 marks a missing or non-numeric PCIDeviceNumber, and the function number
                    // follows it: PCIDeviceNumber=15 gives Dev_num 15 and Fun_num 0, no number
                    // gives -1 and -1.
                    slot.Dev_num = ToInt(IniValue(ini, section, "PCIDeviceNumber"), -1);
                    slot.Fun_num = slot.Dev_num >= 0 ? 0 : -1;
                    // "None" applies only when the key is absent; a present but empty value stays
                    // "" because IniValue returns the stored text.
                    slot.ExternalBackplaneInterface = new StringBuilder(IniValue(ini, section, "ExternalBackplaneInterface", "None"));
                    slot.Slot_type = new StringBuilder(IniValue(ini, section, "SlotType"));
                    slot.LocalBusLeft = IniValue(ini, section, "LocalBusLeft");
                    slot.LocalBusRight = IniValue(ini, section, "LocalBusRight");
                    slot.TrigBus = ToInt(IniValue(ini, section, "TriggerBus"), -1);
                    slot.StarTrigBus = ToInt(IniValue(ini, section, "StarTrigger"), -1);
                    slot.StarTriggerLine = ToInt(IniValue(ini, section, "StarTriggerLine"), -1);
                    slot.SystemSlotLinkOrigin1 = ToInt(IniValue(ini, section, "SystemSlotLinkOrigin1"), 0);
                    slot.SystemSlotLinkOrigin2 = ToInt(IniValue(ini, section, "SystemSlotLinkOrigin2"), 0);
                    slot.PeripheralSlotLinkWidth1 = ToInt(IniValue(ini, section, "PeripheralSlotLinkWidth1"), 0);
                    slot.PeripheralSlotLinkWidth2 = ToInt(IniValue(ini, section, "PeripheralSlotLinkWidth2"), 0);
                    slots.Add(slot);
                }
                chassis.Slots = slots.ToArray();

                int[][] segments = new int[chassis.PXI1BusSegmentListArray.Length][];
                List<int> pxi1SlotNumbers = new List<int>();
                // Clearing first makes a repeated call replace, not append to, the chassis'
                // segment list; TriggerBuses and StarTriggers are cleared the same way.
                chassis.Pxi1BusSegments.Clear();
                // Index j lines up PXI1BusSegmentListArray, segments and Pxi1BusSegments. For
                // example, PCIBusSegmentList "1,2" with [PCIBusSegment1] SlotList "1,2,3" and
                // [PCIBusSegment2] SlotList "4,5" gives PXI1BusSegArray {{1,2,3},{4,5}} and
                // pxi1SlotNumbers [1,2,3,4,5].
                for (int j = 0; j < segments.Length; j++)
                {
                    PXI1BusSegment segment = new PXI1BusSegment();
                    segment.TagIndex = chassis.PXI1BusSegmentListArray[j];
                    segment.SlotList = IniValue(ini, "PCIBusSegment" + segment.TagIndex, "SlotList");
                    segments[j] = ToInts(segment.SlotList);
                    pxi1SlotNumbers.AddRange(segments[j]);
                    chassis.Pxi1BusSegments.Add(segment);
                }
                chassis.PXI1BusSegArray = segments;
                // One entry per segment, each -100, so its length always matches PXI1BusSegArray.
                chassis.PXI1BusNumbers = Enumerable.Repeat(-100, segments.Length).ToArray();
                // A slot counts as PXI-1 if any segment lists it. Results follow Slots order, a
                // slot named by two segments appears once, and a segment number with no [Slot<n>]
                // entry adds nothing. Each result is built from its slot with IsPxieSlot 0.
                chassis.Pxi1Slots = slots.Where(s => pxi1SlotNumbers.Contains(s.Slot_num)).Select(s => { s.IsPxieSlot = 0; return new ChassisSlotInfo(s) { IsPxieSlot = 0 }; }).ToArray();
                // With the example above this is "1,2,3,4,5"; it is "" when no segment names a
                // known slot.
                chassis.Pxi1SlotList = string.Join(",", chassis.Pxi1Slots.Select(s => s.Slot_num.ToString()));

                chassis.TriggerBuses.Clear();
                // A tag index with no [TriggerBus<n>] section still adds a bus, with SlotList "".
                foreach (int tagIndex in chassis.TriggerBusListArray)
                {
                    TriggerBus bus = new TriggerBus();
                    bus.TagIndex = tagIndex;
                    bus.SlotList = IniValue(ini, "TriggerBus" + tagIndex, "SlotList");
                    chassis.TriggerBuses.Add(bus);
                }
                chassis.StarTriggers.Clear();
                foreach (int tagIndex in chassis.StarTriggerListArray)
                {
                    StarTrigger star = new StarTrigger();
                    star.TagIndex = tagIndex;
                    // -1 when the section or the PXI_STAR_Controller key is missing or not an
                    // integer.
                    star.ControllerSlotNum = ToInt(IniValue(ini, "StarTrigger" + tagIndex, "PXI_STAR_Controller"), -1);
                    chassis.StarTriggers.Add(star);
                }
            }
            catch (Exception ex)
            {
                EventViewerWriteEntry("Processing chassis description file " + descFile + " failed: " + ex.Message, EventLogEntryType.Warning, logToEventViewer);
            }
        }

        // Restores the PXISA description file paths in the services tree.
        public static void ResetPXISARegistry(string chassisDescDir, string moduleDescDir, LogToEventViewer logToEventViewer)
        {
            try
            {
                // CreateSubKey opens the key or creates it, so the reset also works where the key
                // never existed. A null directory makes SetValue throw; that is caught and logged,
                // and if it is the module path, the chassis path is already written.
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey key = hklm.CreateSubKey(PxiKeys.PxisaCurrentVersionKey))
                {
                    key.SetValue("ChassisDescriptionFilePath", chassisDescDir);
                    key.SetValue("ModuleDescriptionFilePath", moduleDescDir);
                }
            }
            catch (Exception ex)
            {
                EventViewerWriteEntry("Failed to reset the PXISA description file paths: " + ex.Message, EventLogEntryType.Warning, logToEventViewer);
            }
        }

        // "PXI<intf>::<bus>::<dev>::<func>[::INSTR]" (also "PXI<intf>::<bus>-<dev>.<func>::INSTR"); what is missing stays as given.
        public static void ParseAddressInfo1(string addressInfo, out int intf, out int bus, out int dev, out int func)
        {
            // Example: "PXI1::2::4::0::INSTR" gives intf 1, bus 2, dev 4, func 0;
            // "PXI0::3-15.0::INSTR" gives intf 0, bus 3, dev 15, func 0.
            ParseAddress(addressInfo, false, out intf, out bus, out dev, out func);
        }

        // The SMBus form of a system module address: the parts naming SMBus are skipped.
        public static void ParseAddressInfoEx1(string addressInfo, out int intf, out int bus, out int dev, out int func)
        {
            ParseAddress(addressInfo, true, out intf, out bus, out dev, out func);
        }

        private static void ParseAddress(string addressInfo, bool skipSmBus, out int intf, out int bus, out int dev, out int func)
        {
            // Defaults returned for null or empty input, and for any field the string does not
            // supply: intf 0, the others -1.
            intf = 0;
            bus = -1;
            dev = -1;
            func = -1;
            if (string.IsNullOrEmpty(addressInfo))
            {
                return;
            }
            string[] parts = addressInfo.Split(new[] { "::" }, StringSplitOptions.None);
            // All digits of the first part are joined, so "PXI12" gives 12; a first part without
            // digits keeps intf 0.
            string digits = new string(parts[0].Where(char.IsDigit).ToArray());
            if (digits.Length > 0)
            {
                intf = int.Parse(digits);
            }
            List<int> numbers = new List<int>();
            // The parts after the first are scanned in order, and each is split again at '-' and
            // '.', so the "::" and the "bus-dev.func" forms yield the same number sequence. Pieces
            // such as INSTR are dropped, and a minus sign acts only as a separator.
            foreach (string part in parts.Skip(1))
            {
                // The whole part is skipped when it contains "smbus" in any case, so its numbers
                // never shift bus, dev or func.
                if (skipSmBus && part.ToLower().IndexOf("smbus") >= 0)
                {
                    continue;
                }
                foreach (string piece in part.Split('-', '.'))
                {
                    int n;
                    if (int.TryParse(piece.Trim(), out n))
                    {
                        numbers.Add(n);
                    }
                }
            }
            // Only the first three numbers are used and extras are ignored; "PXI0::3::7" gives bus
            // 3, dev 7 and leaves func -1.
            if (numbers.Count > 0) bus = numbers[0];
            if (numbers.Count > 1) dev = numbers[1];
            if (numbers.Count > 2) func = numbers[2];
        }

        /// <summary>
        /// Section and key lookups in the result ignore case. A repeated section header reopens the
        /// existing dictionary, so its keys merge with the earlier ones.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> ReadIni(string[] lines)
        {
            Dictionary<string, Dictionary<string, string>> ini = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> section = null;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (!ini.TryGetValue(name, out section))
                    {
                        ini[name] = section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                }
                else if (section != null && line.Length > 0 && !line.StartsWith(";") && line.IndexOf('=') > 0)
                {
                    // Lines before the first section, blank lines, ';' comments and lines with no
                    // '=' or a leading '=' are skipped. The split is at the first '=', so values
                    // may contain '='. A later duplicate key overwrites the earlier one, and after
                    // trimming, all leading and trailing double quotes go: Model = "X1" gives X1.
                    int eq = line.IndexOf('=');
                    section[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim().Trim('"');
                }
            }
            return ini;
        }

        /// <summary>
        /// The fallback is used only when the section or key is missing; a key present with an
        /// empty value returns "".
        /// </summary>
        private static string IniValue(Dictionary<string, Dictionary<string, string>> ini, string section, string key, string fallback = "")
        {
            Dictionary<string, string> values;
            string value;
            return ini.TryGetValue(section, out values) && values.TryGetValue(key, out value) ? value : fallback;
        }

        /// <summary>
        /// "" or "x" gives the fallback; surrounding spaces are accepted by int.TryParse.
        /// </summary>
        private static int ToInt(string text, int fallback)
        {
            int n;
            return int.TryParse(text, out n) ? n : fallback;
        }

        /// <summary>
        /// Null or empty gives an empty array; "1, 2,x,,4" gives [1,2,4]. Order and duplicates are
        /// kept, and bad entries are dropped silently.
        /// </summary>
        private static int[] ToInts(string list)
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
            return numbers.ToArray();
        }
    }
}
