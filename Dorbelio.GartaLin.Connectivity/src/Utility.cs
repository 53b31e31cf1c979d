/*
 * Reads one PXI-1 chassis description file (used by MainViewModel.UpdateChassisInfo): the [Chassis]
 * Vendor and Model, the comma-separated segment numbers of PCIBusSegmentList, and for each segment n
 * a label suffix built from the SlotList of its [PCIBusSegment<n>] section, e.g. " (Slots 1,2,3)",
 * or "" when that section names no slots.
 */
namespace Dorbelio.GartaLin.Connectivity
{
    using System.Collections.Generic;
    using System.Text;
    using ConnectionExpert.Native;

    public static class Utility
    {
        public static void ProcessChassisDescFile(string file_name, StringBuilder vendor, StringBuilder model, ref int[] segments, ref string[] comments)
        {
            var processor = new IniFileProcessor(file_name);
            vendor.Append(processor.IniReadValue("Chassis", "Vendor"));
            model.Append(processor.IniReadValue("Chassis", "Model"));

            var found = new List<int>();
            var labels = new List<string>();
            foreach (string item in processor.IniReadValue("Chassis", "PCIBusSegmentList").Split(','))
            {
                int segment;
                if (int.TryParse(item.Trim(), out segment))
                {
                    string slots = processor.IniReadValue("PCIBusSegment" + segment, "SlotList").Trim();
                    found.Add(segment);
                    labels.Add(slots.Length > 0 ? " (Slots " + slots + ")" : string.Empty);
                }
            }

            segments = found.ToArray();
            comments = labels.ToArray();
        }
    }
}
