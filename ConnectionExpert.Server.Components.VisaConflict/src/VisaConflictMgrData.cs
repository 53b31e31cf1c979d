/*
 * Reads and writes VISA conflict-manager data for a client: the conflict table, the installed VISA
 * C and VISA.NET implementations with their enabled state, and the preferred VISA of each kind,
 * keyed by friendly name. Both public methods build a fresh KtVisaCM from the stored service
 * provider, so no conflict data is kept between calls. Reading asks KtVisaCM for the table and the
 * VISA lists. Saving clears the IVI conflict table, then rebuilds it: preferred VISAs, disabled
 * VISAs, one handler per expanded hardware interface and VISA entry, then the servant records kept
 * from disk, and finally flushes both conflict files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Connectivity.Common;
using ConnectionExpert.Framework;
using Ivi.Visa.ConflictManager;

namespace ConnectionExpert.Server.Components.VisaConflict
{
    public class VisaConflictMgrData : IVisaConflictMgrData
    {
        /// <summary>
        /// Handed unchanged to each KtVisaCM this class creates; it is the only state the class
        /// holds.
        /// </summary>
        private readonly IServiceProvider mServices;
        public VisaConflictMgrData(IServiceProvider services)
        {
            mServices = services;
        }

        public void GetConflictMgrData(out List<ConflictResourceRecord> conflictTable, out Dictionary<string, bool> installedVisaC, out Dictionary<string, bool> installedVisaNET, out StringBuilder preferredVisaCName, out StringBuilder preferredVisaNetName)
        {
            // Outputs start as empty collections, so a caller gets non-null values even if nothing
            // further is filled in.
            conflictTable = new List<ConflictResourceRecord>();
            installedVisaC = new Dictionary<string, bool>();
            installedVisaNET = new Dictionary<string, bool>();
            // 255 is only the starting capacity; Append grows the builder for longer friendly
            // names.
            preferredVisaCName = new StringBuilder(255);
            preferredVisaNetName = new StringBuilder(255);

            KtVisaCM RM = new KtVisaCM(mServices);
            if (RM != null)  // should always be true.
            {
                var log = RM.CfLog;
                conflictTable = RM.BuildConflictTable();
                installedVisaC = GetVisas(RM, ApiType.VisaC);
                installedVisaNET = GetVisas(RM, ApiType.VisaNET);
                // A missing preferred VISA leaves the builder empty rather than null, so callers
                // test for an empty name.
                preferredVisaCName = (RM.PreferredVisaC != null) ? preferredVisaCName.Append(RM.PreferredVisaC.FriendlyName) : preferredVisaCName.Append(string.Empty);
                preferredVisaNetName = (RM.PreferredVisaNet != null) ? preferredVisaNetName.Append(RM.PreferredVisaNet.FriendlyName) : preferredVisaNetName.Append(string.Empty);
                log.LogInformation("Conflict data is processed for KCE successfully.");
            }
        }

        //IVisaConflictMgrData
        public void SaveConflictMgrData(IEnumerable<ConflictResourceRecord> updatedConflictTable, Dictionary<string, bool> updatedInstalledVisaC, Dictionary<string, bool> updatedInstalledVisaNet, string preferredVisaCName, string preferredVisaNetName)
        {
            // If any argument is null, the method returns before anything is cleared or written,
            // leaving the conflict files as they were.
            if (updatedConflictTable == null || updatedInstalledVisaC == null || updatedInstalledVisaNet == null || preferredVisaCName == null || preferredVisaNetName == null)
                return;

            KtVisaCM RM = new KtVisaCM(mServices);
            if (RM != null)
            {
                // we'll need this so we can cleverly modify only those records, we're changing, and leave the rest alone.
                List<ConflictResourceRecord> db_cRecords, db_netRecords;
                // Only the second list read here is used below, where its records are written back
                // as SERVANT handlers, since the updated table does not carry them.
                RM.ReadConflictTableFromDisk(out db_cRecords, out db_netRecords);

                // very first Clear the table.
                var ivi_cm = new ConflictManager(); // for calling CM's APIS
                if (ivi_cm != null)
                {
                    // Names with no matching installed VISA give null and are skipped below, so no
                    // preferred VISA of that kind is set.
                    var PreferredC = RM.GetVisaUsingFriendlyName(preferredVisaCName, ApiType.VisaC);
                    var PreferredNet = RM.GetVisaUsingFriendlyName(preferredVisaNetName, ApiType.VisaNET);

                    // Everything after this point rebuilds the table from scratch, so any handler
                    // not re-created here is gone after the flush.
                    ivi_cm.ClearTable();

                    if (PreferredC != null)
                        ivi_cm.SetPreferredVisa(PreferredC);
                    if (PreferredNet != null)
                        ivi_cm.SetPreferredVisa(PreferredNet);

                    foreach (var pair in updatedInstalledVisaC)
                    {
                        // Only entries marked false are acted on; VISAs marked true are left as
                        // they are, and unknown names are skipped.
                        if (!pair.Value)
                        {
                            var vi = RM.GetVisaUsingFriendlyName(pair.Key, ApiType.VisaC);
                            if (vi == null)
                                continue;
                            vi.Enabled = false;
                            // Handlers of a disabled VISA are dropped after the table was cleared,
                            // so later record writes may still add handlers for it.
                            ivi_cm.RemoveHandlers(vi);
                        }
                    }
                    foreach (var pair in updatedInstalledVisaNet)
                    {
                        if (!pair.Value)
                        {
                            var vi = RM.GetVisaUsingFriendlyName(pair.Key, ApiType.VisaNET);
                            if (vi == null)
                                continue;
                            vi.Enabled = false;
                            ivi_cm.RemoveHandlers(vi);
                        }
                    }
                    //Write the updated records
                    foreach (var record in updatedConflictTable)
                    {
                        if (record != null)
                            WriteConflictRecordToDisk(ivi_cm, RM, record, false);
                    }
                    //Write the servant records read from disk
                    foreach (var record in db_netRecords)
                    {
                        if (record !=null)
                            WriteConflictRecordToDisk(ivi_cm, RM, record, true);
                    }
                }
                // Writes the rebuilt VISA C and VISA.NET conflict data to disk in one call at the
                // end.
                ivi_cm.FlushConflictFile(FlushBehavior.FlushVisaCAndVisaNet);
            }
        }

        /// <summary>
        /// Turns one conflict record into handlers: each expanded hardware interface gets one
        /// handler per VISA C and VISA.NET entry. For example, a GPIB record with two VISA C
        /// entries expands to INSTR and INTFC, giving four handlers. A record that cannot be
        /// expanded writes nothing.
        /// </summary>
        private void WriteConflictRecordToDisk(ConflictManager ivi_cm, KtVisaCM cm, ConflictResourceRecord record, bool isServantRsrc)
        {
            var expandedRecords = ExpandedHwRecords(record, isServantRsrc); // VCM resource record could expand into multiple hardware_interface_type records.
            if (expandedRecords != null)
            {

                //For each Hardware_interface_type record create a handler
                foreach (var iface in expandedRecords)
                {
                    if (iface != null)
                    {
                        foreach (KeyValuePair<string, int> kvp in record.VisaCRecords)
                        {
                            VisaImplementation visa = cm.GetVisaUsingFriendlyName(kvp.Key, ApiType.VisaC);
                            if (visa != null)
                                ivi_cm.CreateHandler(iface, visa, (HandlerType)kvp.Value);
                        }

                        foreach (KeyValuePair<string, int> kvp in record.VisaNetRecords)
                        {
                            VisaImplementation visa = cm.GetVisaUsingFriendlyName(kvp.Key, ApiType.VisaNET);
                            if (visa != null)
                                ivi_cm.CreateHandler(iface, visa, (HandlerType)kvp.Value);
                        }
                    } //interface != null
                } // foreach
            } //expandedRecords != null
        }

        // Returns the installed VISAs of the given type by friendly name, with their enabled state.
        private Dictionary<string, bool> GetVisas(KtVisaCM cm, ApiType visa_type)
        {
            var visas = new Dictionary<string, bool>();
            List<VisaImplementation> VisaList = null;
            List<VisaImplementation> EnabledVisaList = null;
            // An ApiType other than these two leaves both lists null, so an empty dictionary is
            // returned.
            switch (visa_type)
            {
                case ApiType.VisaC:
                    VisaList = cm.VisaCList;
                    EnabledVisaList = cm.EnabledVisaCList;
                    break;

                case ApiType.VisaNET:
                    VisaList = cm.VisaNETList;
                    EnabledVisaList = cm.EnabledVisaNetList;
                    break;
            } //End switch
            // The enabled list is only checked for null; each value comes from the VISA's own
            // Enabled flag.
            if (VisaList != null && EnabledVisaList != null && VisaList.Count > 0)
            {
                try
                {
                    // If enumeration throws, the loop stops and the entries added so far are
                    // returned.
                    foreach (VisaImplementation iter in VisaList)
                    {
                        // When two VISAs share a friendly name, the first one seen is kept.
                        if (!visas.ContainsKey(iter.FriendlyName))
                            visas.Add(iter.FriendlyName, iter.Enabled);
                    }
                }
                catch
                {

                }
            }
            return visas;
        }

        // This function parses the resource_manager element and then parses each interface and
        // exports it into one or more hardware_interface_type elements.
        private List<HardwareInterface> ExpandedHwRecords(ConflictResourceRecord intfRecord, bool isServantRsrc) // used as a placeholder for the result
        {
            //VCM Interface name would be GPIB0/1, GPIB1;
            if (intfRecord != null)
            {
                StringBuilder board_name;
                Int16 board_number;
                // The board name and number come from the record's interface name; a record whose
                // name gives an empty board name, a negative number or an unknown type yields
                // null.
                VCMUtility.ParseInterfaceName(intfRecord.InterfaceName, out board_name, out board_number);

                if (board_name.ToString().Length > 0 && board_number >= 0)
                {
                    int board_type = VCMUtility.GetInterfaceTypeNumberFromString(board_name.ToString());
                    // 0 means the board name matched no interface type, so no hardware records are
                    // produced.
                    if (board_type != 0)
                    {
                        List<HardwareInterface> ifaceList = new List<HardwareInterface>();

                        // A servant record always yields exactly one SERVANT interface, whatever
                        // the board type.
                        if (isServantRsrc) // if hw record is servant type, it will have only one hw record
                            ifaceList.Add(new HardwareInterface(board_type, board_number, "SERVANT"));
                        else
                        {
                            ifaceList.Add(new HardwareInterface(board_type, board_number, "INSTR"));

                            // Every ordinary record gets INSTR; extra classes depend on type: GPIB
                            // (1) adds INTFC, TCP/IP (6) adds SOCKET, VXI, GPIB-VXI and PXI add
                            // BACKPLANE and MEMACC, while USB and serial get INSTR only.
                            switch ((VisaINTFType)board_type)
                            {
                                case VisaINTFType.VI_INTF_USB:
                                    {
                                        break;
                                    }
                                case VisaINTFType.VI_INTF_GPIB:
                                    {
                                        ifaceList.Add(new HardwareInterface(board_type, board_number, "INTFC"));
                                        break;
                                    }
                                case VisaINTFType.VI_INTF_TCPIP:
                                    {
                                        ifaceList.Add(new HardwareInterface(board_type, board_number, "SOCKET"));
                                        break;
                                    }
                                case VisaINTFType.VI_INTF_VXI:
                                case VisaINTFType.VI_INTF_GPIB_VXI:
                                case VisaINTFType.VI_INTF_PXI:
                                    {
                                        ifaceList.Add(new HardwareInterface(board_type, board_number, "BACKPLANE"));
                                        ifaceList.Add(new HardwareInterface(board_type, board_number, "MEMACC"));
                                        break;
                                    }
                            }
                        }
                        return ifaceList;
                    }
                }
            }
            return null;
        }
    }
}
