/*
 * Data contracts for PXI chassis: a chassis description, a request naming a chassis number, a map
 * from old to new chassis numbers, and a trigger-routing model made of ordered trigger-bus
 * segments. The routing model owns its segments and links each back through Parent, which is kept
 * out of JSON so the object graph has no cycle. Segments added with AddSegment are linked at once;
 * after the model is deserialized, Verify must be called to restore the links, and GetNext then
 * walks the segments in list order.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ConnectionExpert.DataContracts
{
    /// <summary>A PXI chassis.</summary>
    public class RawChassisModel
    {
        public string PersistentId { get; set; }

        public string VisaAddress { get; set; }

        public string BackplaneAddress { get; set; }

        public string ControllerAddress { get; set; }

        public string ShelfManagerAddress { get; set; }

        public string Manufacturer { get; set; }

        public string Model { get; set; }

        public string SerialNumber { get; set; }

        public string Description { get; set; }

        public string AgentName { get; set; }

        public string ChassisID { get; set; }

        public int ChassisNumber { get; set; }

        public int ParentNumber { get; set; }

        public string ChassisTechnology { get; set; }

        public int ChassisType { get; set; }

        public bool IsIdentifyChassisSupported { get; set; }

        public bool IsRemoteChassis { get; set; }

        public string SlotListRaw { get; set; }

        public int Slots { get; set; }

        public string PciBusNumberList { get; set; }

        public string PciBusSegmentList { get; set; }

        public string TriggerBusList { get; set; }

        public string TriggerSlotList { get; set; }

        public string SfpPath { get; set; }

        public bool Deletable { get; set; }

        public bool Connected { get; set; }

        public string Action { get; set; }

        public UiStates State { get; set; }
    }

    public class RawChassisRequest
    {
        public int ChassisNumber { get; set; }
    }

    public class RawChassisRenumberModel
    {
        /// <summary>Old chassis number to new chassis number.</summary>
        public IDictionary<int, int> NumberMappings { get; set; } = new Dictionary<int, int>();
    }

    /// <summary>Trigger buses (segments) of a chassis.</summary>
    public class RawChassisRounteModel
    {
        public int ChassisNumber { get; set; }

        public int ChassisType { get; set; }

        public bool IsRoutingSupported { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Starts empty, but a deserializer or caller can set it to null, which Verify turns back
        /// into an empty list.
        /// </summary>
        public List<RawChassisTriggerSegmentModel> Segments { get; set; } = new List<RawChassisTriggerSegmentModel>();

        public void AddSegment(RawChassisTriggerSegmentModel segment)
        {
            // Links the segment before adding it; the segment is not removed from any other
            // model's list.
            segment.Parent = this;
            Segments.Add(segment);
        }

        /// <summary>
        /// Segment after the given one, or null.
        /// </summary>
        public RawChassisTriggerSegmentModel GetNext(RawChassisTriggerSegmentModel segment)
        {
            // IndexOf compares by reference, as the segment type does not override Equals.
            // Example: with segments A, B, C, GetNext(B) is C, GetNext(C) is null, and a segment
            // not in the list gives -1 and so null.
            int index = Segments.IndexOf(segment);
            return index >= 0 && index + 1 < Segments.Count ? Segments[index + 1] : null;
        }

        /// <summary>
        /// Links the segments back to this chassis after the model has travelled as JSON.
        /// </summary>
        public void Verify()
        {
            if (Segments == null)
            {
                Segments = new List<RawChassisTriggerSegmentModel>();
            }

            // Null entries are dropped before relinking so the ForEach never dereferences null.
            Segments.RemoveAll(s => s == null);
            Segments.ForEach(s => s.Parent = this);
        }
    }

    public class RawChassisTriggerSegmentModel
    {
        public int Number { get; set; }

        public int TriggerCount { get; set; }

        public List<int> Slots { get; set; } = new List<int>();

        public List<string> TriggerOwners { get; set; } = new List<string>();

        public List<string> Messages { get; set; } = new List<string>();

        public List<bool> Reservations { get; set; } = new List<bool>();

        public List<bool> DefaultReservations { get; set; } = new List<bool>();

        public List<int> RoutingSourceBus { get; set; } = new List<int>();

        public List<int> RoutingSourceTrigger { get; set; } = new List<int>();

        [JsonIgnore]
        public RawChassisRounteModel Parent { get; set; }
    }
}
