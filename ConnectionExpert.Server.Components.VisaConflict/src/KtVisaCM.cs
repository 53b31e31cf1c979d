/*
 * Builds, for each hardware interface the installed VISA libraries can see, a record mapping every
 * handler's friendly name to a selection score, and returns copies of those records.
 * BuildConflictTable drives the work. ReadConflictTableFromDisk asks ConflictManager for the saved
 * interfaces and chosen handlers. EnumerateDevicesPerVisaAsync enables each VISA C handler in turn
 * through a remote client and scans resources with viFindRsrc. MergeConflictTables then copies
 * saved choices onto the scanned records, or fills in defaults that favour the vendor handler.
 * Handler lists, preferred handlers, the scan result and the logger are fetched lazily and cached
 * in fields, and 64-bit and 32-bit processes take different native and enumeration paths.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using Ivi.Visa.ConflictManager;
using ConnectionExpert.Server.Components.IO;
using ConnectionExpert.Server.Framework.IO;
using Connectivity.Common;
using System.Linq;

namespace ConnectionExpert.Server.Components.VisaConflict{
    /// <summary>
    /// Holds per-instance caches of handler lists and scan results; only the logger lock is static,
    /// so every instance serialises logger creation on the same object.
    /// </summary>
    public class KtVisaCM : IDisposable{


        #region IFields
        /// <summary>
        /// Set by Dispose(bool); once true, later Dispose calls skip the release step.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Created on first use of CfLog and dropped again by Dispose.
        /// </summary>
        private ILogger _cfLog;
        private IORemoteClientFactory _remoteIoClientFactory;
        /// <summary>
        /// Interfaces found by the last viFindRsrc scan; an empty list counts as not yet scanned,
        /// so ViFindNames scans again.
        /// </summary>
        private List<VisaIntfRecord> _viFindNames;
        /// <summary>
        /// Installed VISA C handlers sorted by FriendlyName, filled on first read of VisaCList;
        /// stays null if that lookup threw.
        /// </summary>
        private List<VisaImplementation> _visaCList;
        private List<VisaImplementation> _visaNetList;
        private VisaImplementation _preferredVisaC;
        private VisaImplementation _preferredVisaNet;
        /// <summary>
        /// Union of handlers compatible with any saved interface, copied in by BuildConflictTable;
        /// null until that method first runs.
        /// </summary>
        private List<VisaImplementation> _enabledVisaCList;
        private List<VisaImplementation> _enabledVisaNetList;
        private static string s_logFileName = "VisaConflictManager.log";
        /// <summary>
        /// Static, so logger creation is serialised across all instances, not only within one.
        /// </summary>
        private static object _cfLogLock = new object();
        /// <summary>
        /// Supplies ILoggerFactory to CfLog and is handed to the remote client factory.
        /// </summary>
        readonly IServiceProvider mServices;
        #endregion


        #region ===== CONSTRUCTORS/DESTRUCTORS =====
        /// <summary>
        /// Only stores the service provider; every cache starts null so each property loads its
        /// data on first access.
        /// </summary>
        public KtVisaCM(IServiceProvider services)
        {
            mServices = services;

            _disposed = false;
            _cfLog = null;
            _remoteIoClientFactory = null;
            _viFindNames = null;
            _visaCList = null;
            _visaNetList = null;
            _preferredVisaC = null;
            _preferredVisaNet = null;
            _enabledVisaCList = null;
            _enabledVisaNetList = null;
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~KtVisaCM()
        {
            // Finalizer path: drops the logger reference through the same code as Dispose.
            Dispose(false);
        }
        #endregion


        #region ===== INTERFACE MEMBER =====
        #region IDisposable interface
        /// <summary>
        /// This interface member releases all resources used by this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Dispose(true) has already released everything, so the finalizer no longer needs to
            // run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Drops the logger reference; the disposing flag does not change what is released, and
        /// repeated calls are harmless.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (_cfLog != null)
                {
                    _cfLog = null;
                }
            }
            _disposed = true;
        }
        #endregion
        #endregion


        #region ===== INTERNAL PROPERTIES =====
        /// <summary>
        /// Lazily asks ConflictManager for installed VISA C handlers and sorts them by FriendlyName
        /// with the default string comparer. The order matters because a 32-bit process enumerates
        /// only the first entry. If the lookup throws, the field stays null and the next read tries
        /// again; callers that use the list unguarded then throw.
        /// </summary>
        public List<VisaImplementation> VisaCList
        {
            get
            {
                if (_visaCList == null)
                {
                    ConflictManager _cm = new ConflictManager();
                    if (_cm != null)
                    {
                        try
                        {
                            var visaCList = _cm.GetInstalledVisas(ApiType.VisaC);
                            _visaCList = visaCList.OrderBy(item => item.FriendlyName).ToList();
                        }
                        catch { }
                    }
                }
                return _visaCList;
            }
        }


        /// <summary>
        /// Same lazy, sorted and retry-on-failure behaviour as VisaCList, for VISA .NET handlers.
        /// </summary>
        public List<VisaImplementation> VisaNETList
        {
            get
            {
                if (_visaNetList == null)
                {
                    ConflictManager _cm = new ConflictManager();
                    if (_cm != null)
                    {
                        try
                        {
                            var visaNetList = _cm.GetInstalledVisas(ApiType.VisaNet);
                            _visaNetList = visaNetList.OrderBy(item => item.FriendlyName).ToList();
                        }
                        catch { }
                    }
                }
                return _visaNetList;
            }
        }


        /// <summary>
        /// Cached preferred VISA C handler; there is no try here, so a ConflictManager exception
        /// reaches the caller, and a null answer is asked for again on every read.
        /// </summary>
        public VisaImplementation PreferredVisaC
        {
            get
            {
                if (_preferredVisaC == null)
                {
                    ConflictManager _cm = new ConflictManager();
                    if (_cm != null)
                    {
                        _preferredVisaC = _cm.GetPreferredVisa(ApiType.VisaC);
                    }
                }

                return _preferredVisaC;
            }
        }


        /// <summary>
        /// Same lazy lookup as PreferredVisaC for VISA .NET, with the same uncaught exceptions and
        /// repeat on null.
        /// </summary>
        public VisaImplementation PreferredVisaNet
        {
            get
            {
                if (_preferredVisaNet == null)
                {
                    ConflictManager _cm = new ConflictManager();
                    if (_cm != null)
                    {
                        _preferredVisaNet = _cm.GetPreferredVisa(ApiType.VisaNet);
                    }
                }
                return _preferredVisaNet;
            }
        }


        /// <summary>
        /// Null until BuildConflictTable has run; afterwards it holds the handlers compatible with
        /// any saved VISA C interface.
        /// </summary>
        public List<VisaImplementation> EnabledVisaCList
        {
            get
            {
                return _enabledVisaCList;
            }
        }


        /// <summary>
        /// Null until BuildConflictTable has run; afterwards it holds the handlers compatible with
        /// any saved VISA .NET interface.
        /// </summary>
        public List<VisaImplementation> EnabledVisaNetList
        {
            get
            {
                return _enabledVisaNetList;
            }
        }
        #endregion


        #region ===== INTERNAL METHODS =====
        
        /// <summary>
        /// The logging instance.  Use this to log any status or error messages.
        /// </summary>
        public ILogger CfLog
        {
            // Creates the logger once under a static lock, so concurrent first reads from the scan
            // threads create only one. Any failure while resolving ILoggerFactory is swallowed and
            // turned into an ApplicationException, so every log call can throw when no factory is
            // registered.
            get
            {
                lock (_cfLogLock) //Scope the lock quickly!
                {
                    if (_cfLog == null)
                    {
                        try
                        {
                            string logPath = Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                @"Keysight\Keysight IO Libraries",
                                s_logFileName);

                            var logFactory = mServices.GetService<ILoggerFactory>();
                            _cfLog = logFactory.CreateLogger<KtVisaCM>();
                        }
                        catch { }
                    }
                    if (_cfLog == null)
                    {
                        throw new ApplicationException("VisaCM: Unable to create LogToFile instance.");
                    }
                    return _cfLog;
                }
            }
        }


        /// <summary>
        /// Created on first use from the service provider; the setter lets a caller supply its own
        /// factory, and assigning null makes the next read build a new one.
        /// </summary>
        private IORemoteClientFactory IORemoteClientFactory
        {
            get
            {
                if (_remoteIoClientFactory == null)
                {
                    _remoteIoClientFactory = new IORemoteClientFactory(mServices);
                }

                return _remoteIoClientFactory;
            }

            set
            {
                _remoteIoClientFactory = value;
            }
        }


        private List<VisaIntfRecord> ViFindNames
        {
            get
            {
                // A null or empty cache triggers a new scan, so a scan that found nothing is
                // repeated on each read. FindDevicesOnAVisa reads this property from several
                // threads at once.
                if (_viFindNames == null || _viFindNames.Count == 0)
                {
                    _viFindNames = DoViFind();
                }
                return _viFindNames;
            }
        }


        /// <summary>
        /// Returns the merged table. Saved choices are read first, a fresh scan runs second, and
        /// saved handler maps are copied onto scanned interfaces third. Then distinct copies of
        /// each scanned record are returned. Each call replaces the lists exposed by
        /// EnabledVisaCList and EnabledVisaNetList.
        /// </summary>
        public List<ConflictResourceRecord> BuildConflictTable()
        {
            List<ConflictResourceRecord> mergeConflictTable = new List<ConflictResourceRecord>();
            List<ConflictResourceRecord> _generalCFRecordList;
            List<ConflictResourceRecord> _servantCFRecordList;
            List<VisaImplementation> _enabledVisaCList;
            List<VisaImplementation> _enabledVisaNetList;
            // Always yields non-null lists, even when ConflictManager fails, so the merge below
            // can run without null checks.
            ReadConflictTableFromDisk(out _generalCFRecordList, out _servantCFRecordList, out _enabledVisaCList, out _enabledVisaNetList);
            // Runs the per-handler scans; an empty list comes back if none could run.
            List<ConflictResourceRecord> destinationTable = EnumerateDevicesPerVisaAsync();
            // Updates destination records in place; the returned table is built from destination,
            // not from the saved records.
            MergeConflictTables(_generalCFRecordList, destinationTable, _enabledVisaCList, _enabledVisaNetList);

            // this. is needed because the locals above shadow the fields of the same name; new
            // lists are made so the fields do not share the locals passed to the merge.
            this._enabledVisaCList = new List<VisaImplementation>(_enabledVisaCList);
            this._enabledVisaNetList = new List<VisaImplementation>(_enabledVisaNetList);

            try
            {
                // The identity Select leaves each record as it is; Distinct then drops repeats
                // using whatever equality ConflictResourceRecord defines.
                var destinationTable_results = destinationTable.Select(record =>
                {
                    return record;
                }).Distinct().ToList();

                foreach (ConflictResourceRecord destination_record in destinationTable_results)
                {
                    if (destination_record != null)
                    {
                        // Each record is copied with MakeCopy so the result does not hand out the
                        // merged working objects; null entries are skipped.
                        mergeConflictTable.Add(destination_record.MakeCopy());
                    }
                }
            }
            catch (Exception ex)
            {
                CfLog.LogInformation("BuildConflictTable(): Failed to process the raw conflict table. Error message: " + ex.Message);
            }

            return mergeConflictTable;
        }


        /// <summary>
        /// Builds saved-choice records for every interface ConflictManager knows for either API and
        /// collects the handlers compatible with them. The output lists are created first so
        /// callers get non-null lists whatever happens. An exception anywhere ends the loop, is
        /// logged and leaves the records built so far.
        /// </summary>
        public void ReadConflictTableFromDisk(out List<ConflictResourceRecord> generalCFRecordList, out List<ConflictResourceRecord> servantCFRecordList, out List<VisaImplementation> enabledVisaCList, out List<VisaImplementation> enabledVisaNetList)
        {
            generalCFRecordList = new List<ConflictResourceRecord>();
            servantCFRecordList = new List<ConflictResourceRecord>();
            enabledVisaCList = new List<VisaImplementation>();
            enabledVisaNetList = new List<VisaImplementation>();
            ConflictManager _cm = new ConflictManager();
            if (_cm != null)
            {
                try
                {
                    List<HardwareInterface> hdInterfaceList_c = _cm.GetInterfaces(ApiType.VisaC);
                    List<HardwareInterface> hdInterfaceList_net = _cm.GetInterfaces(ApiType.VisaNet);
                    List<HardwareInterface> hdInterfaceList_all = new List<HardwareInterface>(hdInterfaceList_c);
                    // Adds VISA .NET interfaces not already in the VISA C list, compared with the
                    // != operator of HardwareInterface; VISA C entries keep their place first.
                    hdInterfaceList_all.AddRange(hdInterfaceList_net.Where(hd2 => hdInterfaceList_c.All(hd1 => hd1 != hd2)));
                    foreach (HardwareInterface hdInterface in hdInterfaceList_all)
                    {
                        // Skips entries with no type, a negative number or an empty resource
                        // class.
                        if (hdInterface != null && hdInterface.Type > 0 && hdInterface.Number >= 0 && hdInterface.ResourceClass != string.Empty)
                        {
                            // The name is the type string followed by the number; for example, a
                            // type string of GPIB and Number 0 give GPIB0. A later interface whose
                            // name matches a general record, ignoring case, is skipped unless its
                            // class is SERVANT; servant interfaces are always recorded.
                            string intfNameTemp = string.Format("{0}{1}", VCMUtility.GetInterfaceTypeString(hdInterface.Type), hdInterface.Number);

                            //Check for repeated interface name in hdInterfaceList
                            if (!(generalCFRecordList.Count > 0 && (generalCFRecordList.Find(item => item.InterfaceName.ToUpperInvariant() == intfNameTemp.ToUpperInvariant()) != null) && hdInterface.ResourceClass != "SERVANT"))
                            {
                                // Handlers able to serve this interface, plus the one currently
                                // chosen and how it was chosen.
                                List<VisaImplementation> compatibleHandlerList_c = _cm.GetHandlers(ApiType.VisaC, hdInterface);
                                HandlerType chosenHandlerType_c;
                                VisaImplementation chosenHandler_c = _cm.GetChosenHandler(ApiType.VisaC, hdInterface, out chosenHandlerType_c);
                                Dictionary<string, int> visaRecords_c = new Dictionary<string, int>();
                                foreach (VisaImplementation item in compatibleHandlerList_c)
                                {
                                    // The chosen handler keeps its HandlerType and every other
                                    // compatible handler is NotChosen. Values are stored as ints
                                    // keyed by FriendlyName; a repeated FriendlyName keeps one entry,
                                    // the chosen handler's when it is one of them.
                                    HandlerType visaType = (item == chosenHandler_c) ? (chosenHandlerType_c) : HandlerType.NotChosen;
                                    if (!visaRecords_c.ContainsKey(item.FriendlyName) || item == chosenHandler_c)
                                        visaRecords_c[item.FriendlyName] = (int)visaType;
                                }

                                // Appends handlers not already listed before this interface,
                                // compared with !=, keeping first-seen order across interfaces;
                                // the filter reads a snapshot taken before the append.
                                if (enabledVisaCList.Count > 0)
                                {
                                    List<VisaImplementation> visaCList_copy = new List<VisaImplementation>(enabledVisaCList);
                                    enabledVisaCList.AddRange(compatibleHandlerList_c.Where(item => visaCList_copy.All(item_c => item_c != item)));
                                }
                                else
                                {
                                    enabledVisaCList.AddRange(compatibleHandlerList_c);
                                }
                            
                                /////VisaNET
                                List<VisaImplementation> compatibleHandlerList_net = _cm.GetHandlers(ApiType.VisaNet, hdInterface);
                                // The VISA .NET map is built the same way, so each record carries
                                // both APIs' handler scores for one interface.
                                HandlerType chosenHandlerType_net;
                                VisaImplementation chosenHandler_net = _cm.GetChosenHandler(ApiType.VisaNet, hdInterface, out chosenHandlerType_net);
                                Dictionary<string, int> visaRecords_net = new Dictionary<string, int>();
                                foreach (VisaImplementation item in compatibleHandlerList_net)
                                {
                                    HandlerType visaType = (item == chosenHandler_net) ? (chosenHandlerType_net) : HandlerType.NotChosen;
                                    if (!visaRecords_net.ContainsKey(item.FriendlyName) || item == chosenHandler_net)
                                        visaRecords_net[item.FriendlyName] = (int)visaType;
                                }

                                if (enabledVisaNetList.Count > 0)
                                {
                                    List<VisaImplementation> visaNetList_copy = new List<VisaImplementation>(enabledVisaNetList);
                                    enabledVisaNetList.AddRange(compatibleHandlerList_net.Where(item => visaNetList_copy.All(item_c => item_c != item)));
                                }
                                else
                                {
                                    enabledVisaNetList.AddRange(compatibleHandlerList_net);
                                }

                                // CreateInstance may return null, in which case nothing is stored;
                                // SERVANT interfaces go to their own list, so they never take part
                                // in the duplicate-name check above.
                                ConflictResourceRecord conflictResourceRecord = ConflictResourceRecord.CreateInstance(intfNameTemp, visaRecords_c, visaRecords_net);
                                if (conflictResourceRecord != null)
                                {
                                    if (hdInterface.ResourceClass == "SERVANT")
                                    {
                                        servantCFRecordList.Add(conflictResourceRecord);
                                    }
                                    else
                                    {
                                        generalCFRecordList.Add(conflictResourceRecord);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    CfLog.LogInformation("On conflict data loading------ReadConflictTableFromDisk(): Error reading conflict table from disk. Error message: " + ex.Message);
                }
            }
        }
        
        
        /// <summary>
        /// Same record building as the four-argument overload, without collecting enabled handlers;
        /// its log text differs so the two callers can be told apart in the log.
        /// </summary>
        public void ReadConflictTableFromDisk(out List<ConflictResourceRecord> generalCFRecordList, out List<ConflictResourceRecord> servantCFRecordList)
        {
            generalCFRecordList = new List<ConflictResourceRecord>();
            servantCFRecordList = new List<ConflictResourceRecord>();
            ConflictManager _cm = new ConflictManager();

            if (_cm != null)
            {
                try
                {
                    List<HardwareInterface> hdInterfaceList_c = _cm.GetInterfaces(ApiType.VisaC);
                    List<HardwareInterface> hdInterfaceList_net = _cm.GetInterfaces(ApiType.VisaNet);
                    List<HardwareInterface> hdInterfaceList_all = new List<HardwareInterface>(hdInterfaceList_c);
                    hdInterfaceList_all.AddRange(hdInterfaceList_net.Where(hd2 => hdInterfaceList_c.All(hd1 => hd1 != hd2)));
                    foreach (HardwareInterface hdInterface in hdInterfaceList_all)
                    {
                        if (hdInterface != null && hdInterface.Type > 0 && hdInterface.Number >= 0 && hdInterface.ResourceClass != string.Empty)
                        {
                            string intfNameTemp = string.Format("{0}{1}", VCMUtility.GetInterfaceTypeString(hdInterface.Type), hdInterface.Number);

                            //Check for repeated interface name in hdInterfaceList
                            if (!(generalCFRecordList.Count > 0 && (generalCFRecordList.Find(item => item.InterfaceName.ToUpperInvariant() == intfNameTemp.ToUpperInvariant()) != null) && hdInterface.ResourceClass != "SERVANT"))
                            {
                                List<VisaImplementation> compatibleHandlerList_c = _cm.GetHandlers(ApiType.VisaC, hdInterface);
                                HandlerType chosenHandlerType_c;
                                VisaImplementation chosenHandler_c = _cm.GetChosenHandler(ApiType.VisaC, hdInterface, out chosenHandlerType_c);
                                Dictionary<string, int> visaRecords_c = new Dictionary<string, int>();

                                foreach (VisaImplementation item in compatibleHandlerList_c)
                                {
                                    HandlerType visaType = (item == chosenHandler_c) ? (chosenHandlerType_c) : HandlerType.NotChosen;
                                    if (!visaRecords_c.ContainsKey(item.FriendlyName) || item == chosenHandler_c)
                                        visaRecords_c[item.FriendlyName] = (int)visaType;
                                }

                                /////VisaNET
                                List<VisaImplementation> compatibleHandlerList_net = _cm.GetHandlers(ApiType.VisaNet, hdInterface);
                                HandlerType chosenHandlerType_net;
                                VisaImplementation chosenHandler_net = _cm.GetChosenHandler(ApiType.VisaNet, hdInterface, out chosenHandlerType_net);
                                Dictionary<string, int> visaRecords_net = new Dictionary<string, int>();
                                foreach (VisaImplementation item in compatibleHandlerList_net)
                                {
                                    HandlerType visaType = (item == chosenHandler_net) ? (chosenHandlerType_net) : HandlerType.NotChosen;
                                    if (!visaRecords_net.ContainsKey(item.FriendlyName) || item == chosenHandler_net)
                                        visaRecords_net[item.FriendlyName] = (int)visaType;
                                }

                                // As in the other overload, null records are dropped and servant
                                // interfaces are kept apart from general ones.
                                ConflictResourceRecord conflictResourceRecord = ConflictResourceRecord.CreateInstance(intfNameTemp, visaRecords_c, visaRecords_net);
                                if (conflictResourceRecord != null)
                                {
                                    if (hdInterface.ResourceClass == "SERVANT")
                                    {
                                        servantCFRecordList.Add(conflictResourceRecord);
                                    }
                                    else
                                    {
                                        generalCFRecordList.Add(conflictResourceRecord);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    CfLog.LogInformation("On saving conflict data----ReadConflictTableFromDisk(): Error reading conflict table from disk. Error message: " + ex.Message);
                }
            }
        }


        /// <summary>
        /// Case-insensitive lookup in the cached installed list for the given API. Returns null
        /// when no name matches, when type is neither VisaC nor VisaNet, and when anything throws,
        /// such as a null list or a null friendlyName. MergeConflictTables relies on this null for
        /// names it cannot resolve.
        /// </summary>
        public VisaImplementation GetVisaUsingFriendlyName(string friendlyName, ApiType type)
        {
            VisaImplementation visaRecord = null;
            try
            {
                switch (type)
                {
                    case ApiType.VisaC:
                        visaRecord = VisaCList.Find(item => item.FriendlyName.ToUpperInvariant() == friendlyName.ToUpperInvariant());
                        break;
                    case ApiType.VisaNet:
                        visaRecord = VisaNETList.Find(item => item.FriendlyName.ToUpperInvariant() == friendlyName.ToUpperInvariant());
                        break;
                    default: //do Nothing
                        break;
                }
            }
            catch { }
            return visaRecord;
        }


        /// <summary>
        /// Picks the first installed handler whose ResourceManufacturerId equals 4095. Unlike the
        /// friendly-name lookup this has no try, so a null cached list throws to the caller; other
        /// API types return null.
        /// </summary>
        public VisaImplementation GetKeysightVisa(ApiType type)
        {
            VisaImplementation visaRecord = null;
            switch (type)
            {
                case ApiType.VisaC:
                    visaRecord = VisaCList.Find(item => item.ResourceManufacturerId == 4095);
                    break;
                case ApiType.VisaNet:
                    visaRecord = VisaNETList.Find(item => item.ResourceManufacturerId == 4095);
                    break;
                default: //do nothing
                    break;
            }
            return visaRecord;
        }
        #endregion


        #region PRIVATE METHODS
        /// <summary>
        /// Rewrites each scanned record in destination in place. When source holds a saved record
        /// with the same interface name, ignoring case, its handler maps are taken over by
        /// reference; otherwise default maps are built. An exception on one record is logged and
        /// the loop moves on to the next, leaving that record partly updated.
        /// </summary>
        private void MergeConflictTables(List<ConflictResourceRecord> source, List<ConflictResourceRecord> destination, List<VisaImplementation> enabledVisaCList, List<VisaImplementation> enabledVisaNetList)
        {
            if (source != null && destination != null)
            {
                foreach (ConflictResourceRecord dest_crr in destination)
                {
                    try
                    {
                        ConflictResourceRecord source_crr = source.Find(item => item.InterfaceName.ToUpperInvariant() == dest_crr.InterfaceName.ToUpperInvariant());
                        if (source_crr != null)
                        {
                            //Simply copy the visaRecords from the source table for the current interface name.  This assumes that 
                            //the dest_crr contains all possible visaRecords (from viFindRsrc) and is therefore complete.  
                            //The source table however does NOT contain all visaRecords as it did not consider duplicate visa name records found in the viFindRsrc's.
                            //For example - there could be 2 Keysight IO visas enabled in viFindRsrc.  The source table contains only one of these (only the highest revision)
                            dest_crr.VisaCRecords = source_crr.VisaCRecords;
                            dest_crr.VisaNetRecords = source_crr.VisaNetRecords;
                        }
                        else
                        {
                            //Generate a new conflict record entry for this interface and give the KVISA a score of 2.
                            bool isKvisa = false;
                            bool isKvisaNet = false;
                            // Both names come from the fixed handler id; an empty string comes
                            // back when that handler is not installed.
                            string keysightVisa = GetKeysightVisaFriendlyName(ApiType.VisaC);
                            string keysightVisaNet = GetKeysightVisaFriendlyName(ApiType.VisaNet);

                            Dictionary<string, int> visaRecords = new Dictionary<string, int>();
                            // A 64-bit process starts from the record's own scanned VISA C entries
                            // and keeps only names that resolve to an installed handler;
                            // GetVisaUsingFriendlyName returns null for the rest, and VisaEnabled
                            // rejects null.
                            if (Environment.Is64BitProcess)
                            {
                                foreach (KeyValuePair<string, int> candidateVisa in dest_crr.VisaCRecords)
                                {
                                    VisaImplementation visa = GetVisaUsingFriendlyName(candidateVisa.Key, ApiType.VisaC);
                                    if (VisaEnabled(visa, ApiType.VisaC))
                                    {
                                        // The vendor handler gets ChosenByUser; every other
                                        // resolved handler is NotChosen.
                                        if (visa.FriendlyName == keysightVisa)
                                        {
                                            visaRecords.Add(visa.FriendlyName, (int)HandlerType.ChosenByUser);
                                            isKvisa = true;
                                        }
                                        else
                                        {
                                            visaRecords.Add(visa.FriendlyName, (int)HandlerType.NotChosen);
                                        }
                                    }
                                }
                                // If no vendor handler was found among resolved names, the first
                                // resolved entry is set to score 2; the resolved map then replaces
                                // the record's VisaC map.
                                if (!isKvisa && visaRecords.Count > 0)
                                {
                                    KeyValuePair<string, int> kvp = visaRecords.ElementAt(0);
                                    visaRecords[kvp.Key] = 2;
                                }

                                dest_crr.VisaCRecords = visaRecords;
                            }
                            else
                            {
                                // A 32-bit process lists every handler from the enabled list, not
                                // only those the scan saw. Example: enabled handlers A and B, with
                                // B the vendor handler, give A NotChosen and B ChosenByUser; if
                                // neither is the vendor handler, A gets 2 and B stays NotChosen.
                                foreach (VisaImplementation item in enabledVisaCList)
                                {
                                    if (visaRecords.ContainsKey(item.FriendlyName))
                                        continue;
                                    if (item.FriendlyName == keysightVisa)
                                    {
                                        visaRecords.Add(item.FriendlyName, (int)HandlerType.ChosenByUser);
                                        isKvisa = true;
                                    }
                                    else
                                    {
                                        visaRecords.Add(item.FriendlyName, (int)HandlerType.NotChosen);
                                    }
                                }
                                if (!isKvisa && visaRecords.Count > 0)
                                {
                                    KeyValuePair<string, int> kvp = visaRecords.ElementAt(0);
                                    visaRecords[kvp.Key] = 2;
                                }

                                dest_crr.VisaCRecords = visaRecords;
                            }

                            Dictionary<string, int> visaNetRecords = new Dictionary<string, int>();
                            // VISA .NET defaults are built from the enabled VISA .NET list in both
                            // process types, with the same rule: the vendor handler is
                            // ChosenByUser, otherwise the first entry gets 2.
                            foreach (VisaImplementation item in enabledVisaNetList)
                            {
                                if (visaNetRecords.ContainsKey(item.FriendlyName))
                                    continue;
                                if (item.FriendlyName == keysightVisaNet)
                                {
                                    visaNetRecords.Add(item.FriendlyName, (int)HandlerType.ChosenByUser);
                                    isKvisaNet = true;
                                }
                                else
                                {
                                    visaNetRecords.Add(item.FriendlyName, (int)HandlerType.NotChosen);
                                }
                            }
                            if (!isKvisaNet && visaNetRecords.Count > 0)
                            {
                                KeyValuePair<string, int> kvp = visaNetRecords.ElementAt(0);
                                visaNetRecords[kvp.Key] = 2;
                            }

                            dest_crr.VisaNetRecords = visaNetRecords;

                        }
                    }
                    catch (Exception ex)
                    {
                        CfLog.LogInformation("MergeConflictTables(): Error merging conflict data. Error message: " + ex.Message);
                    }
                }
            }
        }


        /// <summary>
        /// True only when the handler equals, by ==, an entry in the cached installed list for that
        /// API; a null handler, another API type or an exception gives false.
        /// </summary>
        private bool VisaEnabled(VisaImplementation visa, ApiType type)
        {
            bool visaEnabled = false;

            try
            {
                switch (type)
                {
                    case ApiType.VisaC:
                        if (VisaCList.Find(item => item == visa) != null)
                        {
                            visaEnabled = true;
                        }
                        break;
                    case ApiType.VisaNet:
                        if (VisaNETList.Find(item => item == visa) != null)
                        {
                            visaEnabled = true;
                        }
                        break;
                }
            }
            catch { }
            return visaEnabled;
        }
        
        
        /// <summary>
        /// Finds the installed handler whose HandlerId matches a fixed id and returns its
        /// FriendlyName, or an empty string when none matches or the lookup throws.
        /// </summary>
        private string GetKeysightVisaFriendlyName(ApiType type)
        {
            string kvisa = string.Empty;
            try
            {
                VisaImplementation visaImp = null;
                switch (type)
                {
                    case ApiType.VisaC:
                        // Guid.ToString gives lowercase hyphenated text without braces, so both
                        // sides are upper-cased and trimmed before comparing.
                        visaImp = VisaCList.Find(item => item.HandlerId.ToString().ToUpperInvariant().Trim() == "36F6E303-A9CE-11D4-98E5-00108301CB39".ToUpperInvariant().Trim());
                        break;
                    case ApiType.VisaNet:
                        visaImp = VisaNETList.Find(item => item.HandlerId.ToString().ToUpperInvariant().Trim() == "36F6E303-A9CE-11D4-98E5-00108301CB39".ToUpperInvariant().Trim());
                        break;
                    default: //do nothing
                        break;
                }
                if (visaImp != null)
                {
                    kvisa = visaImp.FriendlyName;
                }
            }
            catch { }
            return kvisa;
        }


        /// <summary>
        /// Scans every resource the default VISA resource manager reports and returns one record
        /// per distinct interface type and number, in the order first seen. The 64-bit path calls
        /// through Visa and the 32-bit path through KtVisa. Both open a session, set an attribute,
        /// search, then close the find list and the session.
        /// </summary>
        private List<VisaIntfRecord> DoViFind()
        {
            int defRM, findList, retCount;
            // Receives each resource descriptor; a capacity of 1024 characters is passed to the
            // native calls.
            StringBuilder instrDesc = new StringBuilder(1024);
            List<VisaIntfRecord> findNames = new List<VisaIntfRecord>();
            
            if (Environment.Is64BitProcess)
            {
                ConnectionExpert.Native.Visa.viOpenDefaultRM(out defRM);
                ConnectionExpert.Native.Visa.viSetAttribute(defRM, 268370018, (short)1);
                // The VISA pattern ?* matches every resource; retCount is how many descriptors the
                // search produced, and the first one is already in instrDesc.
                ConnectionExpert.Native.Visa.viFindRsrc(defRM, "?*", out findList, out retCount, instrDesc);
                for (int i = 0; i < retCount; i++)
                {
                    short intfType_temp = 0;
                    short intfNum_temp = 0;

                    // Status 0 means the descriptor parsed into an interface type and number. The
                    // next descriptor is fetched before the parsed values are stored, and not
                    // after the last one, since viFindNext has nothing more to return then.
                    var parseStatus = ConnectionExpert.Native.Visa.viParseRsrc(defRM, instrDesc.ToString(), ref intfType_temp, ref intfNum_temp);
                    if (i < retCount - 1)
                    {
                        ConnectionExpert.Native.Visa.viFindNext(findList, instrDesc);
                    }
                    if (parseStatus == 0)
                    {
                        // Check for repeated interface name in findNames list
                        if (!(findNames.Count > 0 && (findNames.Find(item => item.IntfType == intfType_temp && item.IntfNumber == intfNum_temp) != null)))
                        {
                            // The 64-bit path leaves out interface type 5 with number 10; the
                            // 32-bit path keeps it.
                            if (!(intfType_temp == 5 && intfNum_temp == 10)) {
                                VisaIntfRecord visaIntf = VisaIntfRecord.CreateInstance(intfType_temp, intfNum_temp);
                                findNames.Add(visaIntf);
                            }
                        }
                    }
                }
                // The find list is closed before the session that opened it.
                ConnectionExpert.Native.Visa.viClose(findList);
                ConnectionExpert.Native.Visa.viClose(defRM);
            }
            else
            {
                // Same scan through KtVisa, without the type 5 number 10 exclusion.
                ConnectionExpert.Native.KtVisa.viOpenDefaultRM(out defRM);
                ConnectionExpert.Native.KtVisa.viSetAttribute(defRM, 268370018, (short)1);
                ConnectionExpert.Native.KtVisa.viFindRsrc(defRM, "?*", out findList, out retCount, instrDesc);
                for (int i = 0; i < retCount; i++)
                {
                    short intfType_temp = 0;
                    short intfNum_temp = 0;
                    var parseStatus = ConnectionExpert.Native.KtVisa.viParseRsrc(defRM, instrDesc.ToString(), ref intfType_temp, ref intfNum_temp);
                    if (i < retCount - 1)
                    {
                        ConnectionExpert.Native.KtVisa.viFindNext(findList, instrDesc);
                    }
                    if (parseStatus == 0)
                    {
                        // Check for repeated interface name in findNames list
                        if (!(findNames.Count > 0 && (findNames.Find(item => item.IntfType == intfType_temp && item.IntfNumber == intfNum_temp) != null)))
                        {
                            VisaIntfRecord visaIntf = VisaIntfRecord.CreateInstance(intfType_temp, intfNum_temp);
                            findNames.Add(visaIntf);
                        }
                    }
                }
                ConnectionExpert.Native.KtVisa.viClose(findList);
                ConnectionExpert.Native.KtVisa.viClose(defRM);
            }
            
            return findNames;
        }


        /// <summary>
        /// Delegate type for FindDevicesOnAVisa, so BeginInvoke and EndInvoke can run one scan per
        /// handler on thread-pool threads.
        /// </summary>
        private delegate List<VisaIntfRecord> FindDevicesOnAVisaDelegate(VisaImplementation visaRecord);


        /// <summary>
        /// Starts a scan per VISA C handler and waits for each in list order. It folds the found
        /// interfaces into one record per interface name, with a VISA C map of handler name to 0
        /// and an empty VISA .NET map. Any exception, including one rethrown by EndInvoke from a
        /// scan, is logged, and the records gathered so far are returned unsorted.
        /// </summary>
        private List<ConflictResourceRecord> EnumerateDevicesPerVisaAsync()
        {
            List<ConflictResourceRecord> intfVisaCRecords = new List<ConflictResourceRecord>();
            try
            {
                if (VisaCList.Count > 0)
                {
                    List<VisaImplementation> visaCList_task = null;
                    if (Environment.Is64BitProcess)
                    {
                        // A 64-bit process scans every installed VISA C handler; a 32-bit process
                        // scans only the first in FriendlyName order.
                        visaCList_task = new List<VisaImplementation>(VisaCList);
                    }
                    else
                    {
                        visaCList_task = new List<VisaImplementation>();
                        visaCList_task.Add(VisaCList[0]);
                    }
                    FindDevicesOnAVisaDelegate[] findDevices = new FindDevicesOnAVisaDelegate[visaCList_task.Count];
                    IAsyncResult[] asyncResults = new IAsyncResult[visaCList_task.Count];
                    for (int i = 0; i < visaCList_task.Count; i++)
                    {
                        VisaImplementation item = visaCList_task[i];
                        findDevices[i] = new FindDevicesOnAVisaDelegate(this.FindDevicesOnAVisa);
                        // All scans are started before any is awaited, so they run concurrently.
                        asyncResults[i] = findDevices[i].BeginInvoke(item, null, null);
                    }

                    for (int i = 0; i < visaCList_task.Count; i++)
                    {
                        // EndInvoke blocks until that scan ends, so results are merged in list
                        // order, not in the order the scans finish.
                        var findResults = findDevices[i].EndInvoke(asyncResults[i]);
                        VisaImplementation visaRecord = visaCList_task[i];
                        foreach (VisaIntfRecord visaIntf in findResults)
                        {
                            // Check for repeated interface name in the visaCRecords list
                            ConflictResourceRecord intfTemp = (intfVisaCRecords.Count > 0) ? intfVisaCRecords.Find(intf => intf.InterfaceName.ToUpperInvariant() == visaIntf.InterfaceName.ToUpperInvariant()) : null;
                            // Interface names are matched ignoring case. An interface already seen
                            // gets this handler set at 0, and a handler name already in that map
                            // keeps its single entry.
                            if (intfTemp != null)
                            {
                                intfTemp.VisaCRecords[visaRecord.FriendlyName] = 0;
                            }
                            else
                            {
                                // First sighting: a new record with this handler at 0 and no VISA
                                // .NET entries, which MergeConflictTables fills later.
                                Dictionary<string, int> visaCRecords = new Dictionary<string, int>();
                                Dictionary<string, int> visaNetRecords = new Dictionary<string, int>();
                                visaCRecords.Add(visaCList_task[i].FriendlyName, 0);
                                ConflictResourceRecord conflictResourceRecord = ConflictResourceRecord.CreateInstance(visaIntf.InterfaceName, visaCRecords, visaNetRecords);
                                if (conflictResourceRecord != null)
                                {
                                    intfVisaCRecords.Add(conflictResourceRecord);
                                }
                            }
                        }
                    }
                }
                // Sorted by the ordering ConflictResourceRecord defines.
                intfVisaCRecords.Sort();
            }
            catch (Exception ex)
            {
                CfLog.LogInformation("EnumerateDevicesPerVisaAsync(): Error enumerating IO interfaces. Error message: " + ex.Message);
            }

            return intfVisaCRecords;
        }


        /// <summary>
        /// Through a remote VISA client, enables the given handler, and in a 64-bit process
        /// disables every other installed VISA C handler. It then takes the interfaces from
        /// ViFindNames and reloads the client's file before closing. The using block disposes the
        /// client even if a call throws, and that exception then surfaces at EndInvoke.
        /// </summary>
        private List<VisaIntfRecord> FindDevicesOnAVisa(VisaImplementation visaRecord)
        {
            List<VisaIntfRecord> intfList = new List<VisaIntfRecord>();
            DateTime startTime = DateTime.Now;
            string handlerId = visaRecord.HandlerId.ToString();
            using (IIORemoteClient visaClient = this.IORemoteClientFactory.GetRemoteVisaClient())
            {
                visaClient.VISACM_Initialize();
                visaClient.VISACM_ClearEntireTable();
                visaClient.VISACM_SetVisaEnabled(visaRecord.HandlerId.ToString(), 1);
                if (Environment.Is64BitProcess)
                {
                    foreach (VisaImplementation item_visa in this.VisaCList)
                    {
                        if (item_visa != visaRecord)
                        {
                            visaClient.VISACM_SetVisaEnabled(item_visa.HandlerId.ToString(), 0);
                        }
                    }
                }

                // Each call runs its own scan while this handler is enabled.
                intfList.AddRange(DoViFind());
                visaClient.VISACM_ReloadFile();
                visaClient.VISACM_Close();

                var timeTaken = (DateTime.Now - startTime);
                // Pads the count to 3 characters and the truncated name to 25, left-aligned. For
                // example, 7 devices on handler ABC in 12.4 ms log as "Found   7 devices on ",
                // then ABC followed by 22 spaces, then " in 12 milliseconds".
                var label = string.Format("Found {0,3} devices on {1,-25} in {2} milliseconds", intfList.Count, Truncate(visaRecord.FriendlyName, 25), Math.Round(timeTaken.TotalMilliseconds, 0));
                CfLog.LogInformation(label, "KtVisaCM.FindDevicesOnAVisa");
            }

            return intfList;
        }


        /// <summary>
        /// Returns the first installed VISA .NET handler with the given manufacturer id; First
        /// throws when none matches or the list is null, and the catch turns that into null.
        /// </summary>
        private VisaImplementation GetNetVisaRecord(int manufactureId)
        {
            try
            {
                return VisaNETList.First(item => item.ResourceManufacturerId == manufactureId);
            }
            catch
            {
                return null;
            }
        }
        
        
        // truncate strings longer than a certain length
        private static string Truncate(string inputString, int maximumLength)
        {
            // Strings no longer than maximumLength are returned as they are; a 30-character name
            // with a limit of 25 keeps its first 25 characters. A null input throws.
            string outputString = inputString;
            if (inputString.Length > maximumLength)
            {
                outputString = inputString.Substring(0, maximumLength);
            }
            return outputString;
        }


        /// <summary>
        /// Logs a header and the record count, which includes null entries. Then each non-null
        /// record is logged, numbered from 1, with its VISA C and VISA .NET handler scores and a
        /// blank line after it. A null list throws.
        /// </summary>
        private void LogConflictResourceList(string title, List<ConflictResourceRecord> rsrcList)
        {
            CfLog.LogInformation(title, "==========");
            CfLog.LogInformation(string.Format("{0} Conflict records found.", rsrcList.Count));

            int cr_index = 0;
            foreach (ConflictResourceRecord record in rsrcList)
            {
                if (record != null)
                {
                    cr_index++;
                    CfLog.LogInformation(string.Format("Conflict Record Number: {0} Details...", cr_index));
                    CfLog.LogInformation("Resource Name: " + record.InterfaceName);
                    CfLog.LogInformation("VISA C Information:");
                    foreach (KeyValuePair<string, int> visaRecord in record.VisaCRecords)
                    {
                        LogVisaRecord(visaRecord);
                    }

                    foreach (KeyValuePair<string, int> visaRecord in record.VisaNetRecords)
                    {
                        LogVisaRecord(visaRecord);
                    }

                    CfLog.LogInformation(string.Empty);
                }
            }
            CfLog.LogInformation(string.Empty);

        }


        private void LogVisaRecord(KeyValuePair<string, int> record)
        {
            try
            {
                CfLog.LogInformation("VISA Name: " + record.Key.ToString());
                string str = string.Empty;

                // Values outside the three known HandlerType cases leave the text empty, so the
                // logged line ends right after the equals sign.
                switch ((HandlerType)record.Value)
                {
                    case HandlerType.ChosenByResourceManager:
                        str = "ChosenByResourceManager";
                        break;

                    case HandlerType.ChosenByUser:
                        str = "ChosenByUser";
                        break;

                    case HandlerType.NotChosen:
                        str = "NotChosen";
                        break;
                    default:  //do nothing
                        break;
                }
                CfLog.LogInformation("VISA selection type = " + str);
            }
            catch (Exception ex)
            {
                // A failure while logging one handler is itself logged, so the caller's loop over
                // the remaining handlers carries on.
                CfLog.LogInformation("Error logging VISA information. Error message: " + ex.Message);
            }


        }
        #endregion
    }
}
