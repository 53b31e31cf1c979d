/*
 * Converts PXI trigger bus and chassis data between three forms: the untyped metadata lists and
 * dictionaries passed to the API layer, TriggerBus objects, and raw chassis trigger segment
 * models. DecodeTriggerInformation and EncodeTriggerInformation convert between metadata and
 * TriggerBus. ToRawModel and Decode convert between TriggerBus and the raw models. TriggerBus
 * stores reservation flags as 1/0 integers, while metadata and raw models store them as booleans,
 * so each of these four conversions translates between the two. MakeSingleAceChassisRepresentation
 * flattens a chassis into a keyed dictionary; the class keeps no state between calls.
 */
namespace ConnectionExpert.Server.Components.PXI
{
    using ConnectionExpert.Framework;
    using ConnectionExpert.Server.Framework;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using ConnectionExpert.DataContracts;

    /// <summary>
    /// Provides extension methods that manipulate the PXI API's data model objects. This is required because these
    /// data type's are shared across remoting boundaries. Instead of polluting the shared namespace with extension
    /// methods for data transfer, we place the code here.
    /// </summary>
    public static class ApiDataExtensions
    {
        /// <summary>
        /// Decodes the supplied packed trigger information bus list into a standardized form?
        /// </summary>
        /// <param name="triggerInfoList">The trigger information list.</param>
        /// <returns>A list of trigger busses that were successfully decoded.</returns>
        public static List<TriggerBus> DecodeTriggerInformation(this IMetaList triggerInfoList)
        {
            List<TriggerBus> triggerBusses = new List<TriggerBus>();
            // The foreach casts each element to MetaDictionary, so an element of any other type
            // throws InvalidCastException and stops the whole decode.
            foreach (MetaDictionary triggerbus in triggerInfoList)
            {
                // A missing TriggerBus key yields -1, and only positive bus numbers are decoded,
                // so entries with a missing, zero or negative bus number are dropped from the
                // result.
                int busNum = triggerbus.GetInt("TriggerBus", -1);
                if (busNum > 0)
                {
                    // The length of ReservedLines sets the line count for the bus. When the key is
                    // absent, eight unreserved lines are assumed, and the three default lists
                    // below take that size; for example, with no ReservedLines and no
                    // RoutingSrcBuses, the bus gets 8 lines and eight zero routing buses.
                    MetaList resvdLines =
                        triggerbus.GetMetaList("ReservedLines") ?? new MetaList(Enumerable.Repeat(0, 8).ToList());
                    int numOfLines = resvdLines.Count;
                    
                    MetaList routingSrcBuses = triggerbus.GetMetaList("RoutingSrcBuses") ??
                                                          new MetaList(Enumerable.Repeat(0, numOfLines).ToList());
                    MetaList routingSrcLines = triggerbus.GetMetaList("RoutingSrcLines") ??
                                                          new MetaList(Enumerable.Repeat(0, numOfLines).ToList());
                    MetaList clientLabels = triggerbus.GetMetaList("ClientLabels") ??
                                                   new MetaList(Enumerable.Repeat(string.Empty, numOfLines).ToList());

                    TriggerBus triggerBus = new TriggerBus(busNum, numOfLines);

                    List<int> resvdData = new List<int>();
                    for (int i = 0; i < resvdLines.Count; i++)
                    {
                        // An entry becomes 1 when GetBool returns true and 0 otherwise, with false
                        // as the fallback.
                        resvdData.Add(resvdLines.GetBool(i, false) ? 1 : 0);
                    }
                    triggerBus.TriggerResvData = resvdData;

                    // Cast<int> is lazy, so the List constructor enumerates it inside this try.
                    // Any element that is not a boxed int throws here, and the whole list is
                    // replaced by numOfLines zeros. A list that is present is not checked against
                    // numOfLines, so it may be longer or shorter.
                    try
                    {
                        triggerBus.TriggerRoutingSrcBus = new List<int>(routingSrcBuses.Cast<int>());
                    }
                    catch (Exception)
                    {
                        triggerBus.TriggerRoutingSrcBus = new List<int>(Enumerable.Repeat(0, numOfLines).ToList());
                    }

                    try
                    {
                        triggerBus.TriggerRoutingSrcLine = new List<int>(routingSrcLines.Cast<int>());
                    }
                    catch (Exception)
                    {
                        triggerBus.TriggerRoutingSrcLine = new List<int>(Enumerable.Repeat(0, numOfLines).ToList());
                    }

                    try
                    {
                        // The same fallback applies to owners, with empty strings in place of
                        // zeros when any label is not a string.
                        triggerBus.TriggerOwners = new List<string>(clientLabels.Cast<string>());
                    }
                    catch (Exception)
                    {
                        triggerBus.TriggerOwners = new List<string>(Enumerable.Repeat(string.Empty, numOfLines).ToList());
                    }

                    triggerBusses.Add(triggerBus);
                }
            }

            return triggerBusses;
        }

        /// <summary>
        /// Encode the supplied trigger information bus list into an ACE safe representation
        /// </summary>
        /// <param name="triggerInformation">The trigger information.</param>
        /// <returns>The packaged up trigger information.</returns>
        public static IMetaList EncodeTriggerInformation(this IEnumerable<TriggerBus> triggerInformation)
        {
            // A null input gives an empty list rather than an exception, unlike ToRawModel and
            // Decode.
            MetaList list = new MetaList();
            if (triggerInformation != null)
            {
                foreach (TriggerBus triggerInfo in triggerInformation)
                {
                    MetaDictionary bus = new MetaDictionary();
                    MetaList triggerResvData = new MetaList();
                    MetaList triggerRoutingSrcBus = new MetaList(triggerInfo.TriggerRoutingSrcBus);
                    MetaList triggerRoutingSrcLine = new MetaList(triggerInfo.TriggerRoutingSrcLine);
                    MetaList triggerOwners = new MetaList(triggerInfo.TriggerOwners);
                    MetaList triggerLocked = new MetaList();
                    MetaList errors = new MetaList(triggerInfo.Errors);
                    MetaList slotList = new MetaList(triggerInfo.SlotList);

                    // Only a value of exactly 1 becomes true; 0, 2 or -1 all become false.
                    // KCEChangeable is converted the same way below.
                    foreach (int resv in triggerInfo.TriggerResvData)
                    {
                        triggerResvData.Add(resv == 1);
                    }

                    foreach (int isLocked in triggerInfo.KCEChangeable)
                    {
                        triggerLocked.Add(isLocked == 1);
                    } 

                    // DecodeTriggerInformation reads back the bus number, ReservedLines,
                    // RoutingSrcBuses, RoutingSrcLines and ClientLabels. It does not read
                    // NumberOfTriggerLines, KCEChangeable, Errors or TriggerSlotList, and it takes
                    // the line count from the length of ReservedLines instead.
                    bus["TriggerBus"] = triggerInfo.BusNum;
                    bus["NumberOfTriggerLines"] = triggerInfo.NumOfLines;
                    bus["ReservedLines"] = triggerResvData;
                    bus["RoutingSrcBuses"] = triggerRoutingSrcBus;
                    bus["RoutingSrcLines"] = triggerRoutingSrcLine;
                    bus["ClientLabels"] = triggerOwners;
                    bus["KCEChangeable"] = triggerLocked;
                    bus["Errors"] = errors;
                    bus["TriggerSlotList"] = slotList;
                    list.Add(bus);
                }
            }

            return list;
        }

        /// <summary>
        /// Makes a single ace chassis representation from a raw name.
        /// </summary>
        /// <param name="chassis">The chassis.</param>
        /// <param name="action">The chassis responds with.</param>
        /// <returns>Provides an metadata object describing the chassis instrument, and any associated action.</returns>
        public static IMetaDictionary MakeSingleAceChassisRepresentation(this ModelChassis chassis, MergeActions action)
        {
            // A null chassis yields an empty dictionary with no Action entry.
            MetaDictionary rep = new MetaDictionary();
            if (chassis == null)
            {
                return rep;
            }

            rep.Add("PersistentId", chassis.PersistentId);
            rep.Add("Manufacturer", chassis.Manufacturer);
            rep.Add("Model", chassis.ModelNumber);
            rep.Add("SerialNumber", chassis.SerialNumber);
            rep.Add("ChassisNumber", chassis.ChassisNumber);
            rep.Add("ChassisType", chassis.ChassisType);
            // Any non-zero Connected value is published as true.
            rep.Add("Connected", chassis.Connected != 0);
            rep.Add("ChassisTechnology", chassis.ChassisTechnology);
            rep.Add("ChassisParent", chassis.ParentNum);
            rep.Add("AgentName", chassis.AgentName);
            rep.Add("Description", chassis.Description);
            rep.Add("SlotCount", chassis.NumberOfSlots);
            rep.Add("VisaAddress", chassis.VisaName);
            rep.Add("SlotList", chassis.SlotList);
            rep.Add("TriggerBusList", chassis.TriggerBusList);
            rep.Add("TriggerSlotList", chassis.TriggerSlotList);
            rep.Add("PciBusSegmentList", chassis.PciBusSegmentList);
            rep.Add("PciBusNumberList", chassis.PciBusNumberList);
            rep.Add("ChassisSfpPath", chassis.SfpPath);
            rep.Add("ChassisControllerAddress", chassis.ControllerAddress);
            rep.Add("ShelfManagerAddress", chassis.ShelfManagerAddress);
            rep.Add("Deletable", chassis.Deletable);
            rep.Add("PxiChassisID", chassis.ChassisID);
            rep.Add("IsIdentifyChassisSupported", chassis.IsIdentifyChassisSupported);
            rep.Add("IsRemoteChassis", chassis.IsRemoteChassis);
            // The merge action is stored as the string built by BuildActionRepresentation, under
            // the Action key.
            var actionString = action.BuildActionRepresentation();
            rep.Add("Action", actionString);
            
            return rep;
        }

        public static IEnumerable<RawChassisTriggerSegmentModel> ToRawModel(this IEnumerable<TriggerBus> triggers)
        {
            // Null input throws, whereas EncodeTriggerInformation returns an empty list; the
            // result is a fully built list, not a deferred sequence.
            if (triggers == null)
            {
                throw new ArgumentNullException(nameof(triggers));
            }

            List<RawChassisTriggerSegmentModel> routing = new List<RawChassisTriggerSegmentModel>();

            foreach (TriggerBus bus in triggers)
            {
                RawChassisTriggerSegmentModel segment = 
                    new RawChassisTriggerSegmentModel();

                segment.Number = bus.BusNum;
                segment.TriggerCount = bus.NumOfLines;
                segment.Slots = bus.SlotList;
                // A reservation value of 1 becomes true and any other value becomes false, the
                // same rule EncodeTriggerInformation uses.
                segment.Reservations = bus.TriggerResvData.Select(x =>
                    {
                        if (x == 1)
                        {
                            return true;
                        }

                        return false;
                    }).ToList();
                // KCEChangeable values become DefaultReservations with the same 1-to-true rule.
                segment.DefaultReservations = bus.KCEChangeable.Select(x =>
                    {
                        if (x == 1)
                        {
                            return true;
                        }

                        return false;
                    }).ToList();
                // These collections are assigned as they are, with no new list built, unlike the
                // reservation lists above.
                segment.Messages = bus.Errors;
                segment.TriggerOwners = bus.TriggerOwners;
                segment.RoutingSourceBus = bus.TriggerRoutingSrcBus;
                segment.RoutingSourceTrigger = bus.TriggerRoutingSrcLine;

                routing.Add(segment);
            }
            
            return routing;
        }

        /// <summary>
        /// Decode reverses ToRawModel for the number, line count, slots, owners, routing and
        /// reservations. Messages and DefaultReservations are not carried back onto the TriggerBus.
        /// </summary>
        public static List<TriggerBus> Decode(this RawChassisRounteModel model)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            List<TriggerBus> busList = 
                new List<TriggerBus>();

            foreach (var trgbus in model.Segments)
            {                
                TriggerBus bus = new TriggerBus(trgbus.Number, trgbus.TriggerCount);
                bus.SlotList = trgbus.Slots;
                bus.TriggerOwners = trgbus.TriggerOwners;
                bus.TriggerRoutingSrcBus = trgbus.RoutingSourceBus;
                bus.TriggerRoutingSrcLine = trgbus.RoutingSourceTrigger;
                // True becomes 1 and false becomes 0, which restores the integer form that
                // ToRawModel and EncodeTriggerInformation expect.
                bus.TriggerResvData = trgbus.Reservations.Select(x =>
                {
                    if (x != true)
                    {
                        return 0;
                    }

                    return 1;
                }).ToList();

                busList.Add(bus);
            }

            return busList;
        }   
    }
}
