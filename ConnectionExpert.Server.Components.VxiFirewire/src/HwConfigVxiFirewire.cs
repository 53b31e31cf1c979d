/*
 * Discovers VXI-over-FireWire interfaces and the devices behind them, and checks saved model
 * elements against that live hardware. Interfaces come from a native configuration library, which
 * InitializeDll initializes. Devices come from running the ivxisc executable for one logical unit
 * and parsing the fixed-width VXI and VME tables it prints. VerifyElement links the two: an
 * interface element is matched against the enumerated interfaces, and a device element is matched
 * only after its parent interface has passed. Discovery and presence checks go through replaceable
 * delegate properties, and device scans are cached per instance behind a lock, keyed by the
 * resource manager output file's folder and write time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Connectivity.Common;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.IO;
using System.IO;

namespace ConnectionExpert.Server.Components.VxiFirewire
{
    #region HwConfigVxiFirewire
    /// <summary>
    /// Config agent for this interface type. The instance keeps the parameter-registration flag and
    /// the device-scan cache, so repeated calls on the same instance share that state.
    /// </summary>
    public class HwConfigVxiFirewire : ConnectionExpert.Server.Framework.IConfigDll
    {
        #region const
        /// <summary>
        /// Comma-separated parameter list that AddParamsEntry stores under TulipDriverName in the
        /// nonconfig data. It is passed through unchanged as one string.
        /// </summary>
        private const string _tulipDriverParams = @"LU,Name,Interface,NotUsed,NotUsed,CageIdHi,CageIdLo,RsrcMngrDelay,VmeBto,VmeBusReqLvl,ExtClockEnable,ExtTrigOutPolarity,ExtTrigInLevel,ExtTrigInPolarity,UseAllExtendedMem";
        #endregion

        #region private Fields
        /// <summary>
        /// Becomes true only after the parameter entry has been added and saved, so later
        /// InitializeDll calls do not add it again. If no nonconfig data was available, it stays
        /// false and the next call retries.
        /// </summary>
        private bool _tulipParmsInitialized;
        private readonly INonconfigDataStore _nonconfigDataManager;
        private readonly IIORemoteClientFactory _ioRemoteClientFactory;
        private readonly ILogger mLogger;
        private readonly IConfiguration mConfiguration;
        private bool defaultA2432MemUsage; // defaults to false
        #endregion

        #region constructors
        /// <summary>
        /// Rejects a null argument for any of the four dependencies before assigning anything, so a
        /// constructed instance always has a store, client factory, logger and configuration.
        /// </summary>
        public HwConfigVxiFirewire(INonconfigDataStore ncDataManager, IIORemoteClientFactory factory
                , IConfiguration configuration, ILoggerFactory loggerFactory)
        {
            if (ncDataManager == null)
                throw new ArgumentNullException("ncDataManager");
            if (factory == null)
                throw new ArgumentNullException("factory");
            if (loggerFactory == null)
                throw new ArgumentNullException("loggerFactory");
            if (configuration == null)
                throw new ArgumentNullException("configuration");

            _nonconfigDataManager = ncDataManager;
            _ioRemoteClientFactory = factory;
            mLogger = loggerFactory.CreateLogger<HwConfigVxiFirewire>();
            mConfiguration = configuration;
            // Read once here. Every interface that FindAvailableInterfaces builds copies this
            // value into UseAllOfA24A32, so later configuration changes are not seen by this
            // instance.
            defaultA2432MemUsage = mConfiguration.DefaultA2432MemUsage();

            // Starts empty, while cachedRmFileDate holds the default DateTime and cachedRmFileDir
            // is null. The first FindAvailableDevices call therefore cannot match the cache and
            // always runs a scan.
            cachedDeviceList = new List<ModelDevice>();
        }
        #endregion

        #region public properties

        public delegate IEnumerable<ModelInterface> GetAvailableInterfacesDelegate();

        private GetAvailableInterfacesDelegate _getAvailableInterfacesProc;

        /// <summary>
        /// Reading this property falls back to FindAvailableInterfaces when nothing has been
        /// assigned. Assigning null restores that default on the next read, and an assigned
        /// delegate also changes what VerifyElement sees.
        /// </summary>
        public GetAvailableInterfacesDelegate GetAvailableInterfacesProc
        {
            get
            {
                if (_getAvailableInterfacesProc == null)
                    _getAvailableInterfacesProc = FindAvailableInterfaces;

                return _getAvailableInterfacesProc;
            }

            set
            {
                _getAvailableInterfacesProc = value;
            }
        }

        public delegate bool IsInterfacePresentDelegate(ModelInterface interfaceToCheck, IEnumerable<ModelInterface> interfacesPresent);

        private IsInterfacePresentDelegate _isInterfacePresentProc;

        /// <summary>
        /// Defaults to IsInterfacePresent in the same lazy way. VerifyElement uses it to decide
        /// whether an interface element still matches live hardware.
        /// </summary>
        public IsInterfacePresentDelegate IsInterfacePresentProc
        {
            get
            {
                if (_isInterfacePresentProc == null)
                    _isInterfacePresentProc = IsInterfacePresent;

                return _isInterfacePresentProc;
            }

            set
            {
                _isInterfacePresentProc = value;
            }
        }

        public delegate IEnumerable<ModelDevice> GetAvailableDevicesDelegate(ModelInterface modelInterface);

        private GetAvailableDevicesDelegate _getAvailableDevicesProc;

        /// <summary>
        /// Defaults to FindAvailableDevices. Replacing it skips the external scan and its cache for
        /// both GetAvailableDevices and device verification.
        /// </summary>
        public GetAvailableDevicesDelegate GetAvailableDevicesProc
        {
            get
            {
                if (_getAvailableDevicesProc == null)
                    _getAvailableDevicesProc = FindAvailableDevices;

                return _getAvailableDevicesProc;
            }

            set { _getAvailableDevicesProc = value; }
        }

        public delegate bool IsDevicePresentDelegate(ModelDevice device, IEnumerable<ModelDevice> devs);

        private IsDevicePresentDelegate _isDevicePresentProc;

        /// <summary>
        /// Defaults to IsDevicePresent. VerifyElement passes it the list returned by
        /// GetAvailableDevices.
        /// </summary>
        public IsDevicePresentDelegate IsDevicePresentProc
        {
            get
            {
                if (_isDevicePresentProc == null)
                    _isDevicePresentProc = IsDevicePresent;

                return _isDevicePresentProc;
            }

            set { _isDevicePresentProc = value; }
        }

        /// <summary>
        /// Read from IoAgentModuleVxiFirewire on each access; nothing is stored here.
        /// </summary>
        public string AgentId
        {
            get { return IoAgentModuleVxiFirewire.GetAgentId(); }
        }

        /// <summary>
        /// Also read from IoAgentModuleVxiFirewire on each access. AddParamsEntry uses it as the
        /// key for the parameter list.
        /// </summary>
        public string TulipDriverName
        {
            get { return IoAgentModuleVxiFirewire.GetTulipDriverName(); }
        }
        
        #endregion

        #region public methods

        public int GetAgentVersion()
        {
            return 0;
        }

        /// <summary>
        /// Adds the driver parameter entry to the nonconfig data at most once per instance, then
        /// initializes the native library.
        /// </summary>
        public bool InitializeDll()
        {
            bool rtn = true;

            if (!_tulipParmsInitialized && _nonconfigDataManager != null)
            {
                // Gets the current nonconfig data and saves it back after adding the entry. When
                // the store returns null, nothing is saved and the flag stays false.
                var nonconfigData = _nonconfigDataManager.GetNonconfigData();
                if (nonconfigData != null)
                {
                    AddParamsEntry(nonconfigData);
                    _nonconfigDataManager.SaveNonconfigData(nonconfigData);
                    _tulipParmsInitialized = true;
                }
            }


            // Runs on every call, whether or not the parameter entry was just written.
            // UninitializeDll calls the matching native teardown.
            InitializeUnmanagedDll();
            return rtn;
        }

        public void UninitializeDll()
        {
            UninitializeUnmanagedDll();

        }

        /// <summary>
        /// Goes through the delegate property, so a replacement delegate also changes what
        /// VerifyElement enumerates.
        /// </summary>
        public IEnumerable<ModelInterface> GetAvailableInterfaces()
        {
            return GetAvailableInterfacesProc();

        }

        public IEnumerable<ModelDevice> GetAvailableDevices(ModelInterface modelInterface)
        {
            return GetAvailableDevicesProc(modelInterface);
        }

        /// <summary>
        /// Sets Verified, Failed and FailedReason on the element according to its concrete type.
        /// Interfaces need to be verified before their devices, because a device only passes when
        /// its parent is already marked as not failed.
        /// </summary>
        public void VerifyElement(ModelElement element)
        {
            // Both flags are set first, so every path ends with Verified true. Failed stays true
            // unless a presence check below succeeds.
            element.Verified = true;
            element.Failed = true;

            if (element is ModelInterfaceVxiFirewire)
            {
                // Look for Interface
                ModelInterface correspondingInterface = (element as ModelInterfaceVxiFirewire);

                // Enumerates interfaces fresh on each call. With the default delegate, this goes
                // to the native library again.
                IEnumerable<ModelInterface> interfcs = GetAvailableInterfaces();

                // A match clears FailedReason to empty. The device branch below tests for that
                // empty string when it checks the parent.
                if (IsInterfacePresentProc(correspondingInterface, interfcs))
                {
                    element.Failed = false;
                    element.FailedReason = String.Empty;
                    return;
                }
                else
                {
                    element.Failed = true;
                    element.FailedReason = "Interface is not present";

                    return;
                }

            }
            else if (element is ModelDeviceVxiFirewire)
            {
                ModelInterfaceVxiFirewire correspondingInterface = null;
                // The parent counts only if it is a ModelInterfaceVxiFirewire. A null parent or a
                // parent of any other type leaves correspondingInterface null, which gives the
                // "interface was not found" reason.
                if (element.Parent != null)
                {
                    var parentInterface = element.Parent as ModelInterfaceVxiFirewire;
                    if (parentInterface != null) correspondingInterface = parentInterface;
                }
                //if correspondingInterface is good
                if (correspondingInterface != null
                && !correspondingInterface.Failed && string.IsNullOrEmpty(correspondingInterface.FailedReason))
                {
                    // Reached only when the parent exists, has Failed false and has an empty
                    // FailedReason. For example, a parent whose last verification reported
                    // "Interface is not present" sends the device to the else branch without
                    // running any scan.
                    var actuallyInstalledDeviceList = GetAvailableDevices(element.Parent as ModelInterface);
                    var device = element as ModelDeviceVxiFirewire;
                    if (IsDevicePresentProc(device, actuallyInstalledDeviceList))
                    {
                        element.Failed = false;
                        element.FailedReason = string.Empty;
                        return;
                    }
                    else
                    {
                        // The parent interface is healthy but no scanned device is equivalent to
                        // this one.
                        element.FailedReason = "This device is no longer present.";
                        element.Failed = true;
                        return;
                    }

                }
                else
                {
                    element.FailedReason = "The VISA interface for this device was not found.";
                    element.Failed = true;
                    return;
                }


            }
            else
            {
                // Elements of any other type fail here, and no hardware is queried.
                element.FailedReason = "This is not a valid element for this agent.";
                element.Failed = true;
            }
        }


        public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
        {

            return true;

        }
        #endregion

        #region private methods
        /// <summary>
        /// Asks the native library for the interface count, then fetches each index and turns every
        /// successful result into a model interface carrying its two cage id halves.
        /// </summary>
        private IEnumerable<ModelInterface> FindAvailableInterfaces()
        {
            List<ModelInterface> movies = new List<ModelInterface>();
            try
            {
                int cntIntfc = GetInterfaceCount();
                // The count is logged in hex; for example, 2 is logged as "GetInterfaceCount:0x2".
                mLogger.LogInformation(string.Format("GetInterfaceCount:0x{0:x}", cntIntfc));

                for (int i = 0; i < cntIntfc; i++)
                {
                    VxiFirewireInterfaceInfo info = new VxiFirewireInterfaceInfo();
                    // A positive return means the struct was filled. A failing index is logged and
                    // skipped, so the list can hold fewer entries than the reported count.
                    if (GetInterfaceInfo(i, ref info) > 0)
                    {
                        ModelInterfaceVxiFirewire sefl = new ModelInterfaceVxiFirewire();
                        sefl.CageIdLo = info.cage_id_lo;
                        sefl.CageIdHi = info.cage_id_hi;
                        sefl.UseAllOfA24A32 = defaultA2432MemUsage;
                        movies.Add(sefl);
                    }
                    else
                    {
                        mLogger.LogInformation(string.Format("intfc:{0:d} GetInterfaceInfo:", i));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failure to load or bind the native library, is logged
                // at information level. Interfaces added before the exception are still returned.
                mLogger.LogInformation(string.Format("exception: {0}", ex.ToString()));
            }

            return movies.ToArray();
        }

        /// <summary>
        /// Returns true only when interfaceToCheck is a ModelInterfaceVxiFirewire and at least one
        /// entry of that same type in interfacesPresent is equivalent to it. Entries of other types
        /// are ignored, and the loop stops at the first match.
        /// </summary>
        private bool IsInterfacePresent(ModelInterface interfaceToCheck, IEnumerable<ModelInterface> interfacesPresent)
        {
            bool returnValue = false;

            var interfaceVxiFirewire = interfaceToCheck as ModelInterfaceVxiFirewire;
            if (interfaceVxiFirewire != null)
            {
                foreach (var inter in interfacesPresent)
                {
                    var vxiInterface = inter as ModelInterfaceVxiFirewire;
                    if (vxiInterface != null && vxiInterface.IsEquivalent(interfaceVxiFirewire))
                    {
                        returnValue = true;
                        break;
                    }
                }
            }
            return returnValue;
        }


        /// <summary>
        /// Result of the last completed scan, together with the write time and folder it was taken
        /// from. These three fields are read and written under ivxisc_exe_Lock.
        /// </summary>
        private List<ModelDevice> cachedDeviceList;
        private DateTime cachedRmFileDate;
        private string cachedRmFileDir;

        /// <summary>
        /// Lists devices on one interface by running ivxisc for its logical unit and parsing the
        /// output. A scan is skipped when the resource manager output file for that unit is
        /// unchanged since the last completed scan.
        /// </summary>
        private IEnumerable<ModelDevice> FindAvailableDevices(ModelInterface modelInterface)
        {
            var rtn = new List<ModelDevice>();
            var intfc = modelInterface as ModelInterfaceVxiFirewire;
            if (intfc == null)
            {
                mLogger.LogInformation(string.Format("intfc is null"));
                rtn = new List<ModelDevice>();
                return rtn.ToArray();
            }

            // For logical unit 0, this gives the common application data folder plus the vendor IO
            // libraries "VXI" folder, then "etc\vxi0".
            var workingDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Keysight\Keysight IO Libraries", "VXI");
            var vxiEtcDir = string.Format(@"{0}\etc\vxi{1:d}", workingDir, intfc.LogicalUnit);

            // The last write time of rsrcmgr.out, together with the folder, is the cache key. A
            // scan for a different logical unit changes the folder and forces a new scan.
            DateTime newTime = File.GetLastWriteTime(String.Format(@"{0}\rsrcmgr.out", vxiEtcDir));
            lock (ivxisc_exe_Lock)
            {
                // On a hit, this returns the cached list object itself instead of a new array.
                if (newTime == cachedRmFileDate && vxiEtcDir == cachedRmFileDir)
                {
                    mLogger.LogInformation(string.Format("RM file unchanged, using cached data"));
                    return cachedDeviceList;
                }
            }

            rtn = new List<ModelDevice>();

            mLogger.LogInformation(string.Format("starting ivxisc"));

            // When this assembly runs from inside the installed suite folder, the executable is
            // taken from that folder's bin subfolder. Otherwise the fixed install path is used.
            var processFolder = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            var path = string.Empty;
            if (processFolder.Contains(@"Program Files\keysight\IO Libraries Suite"))
            {
                path = processFolder + @"\bin\ivxisc.exe";
            }
            else
            {
                path = @"C:\Program Files\keysight\IO Libraries Suite\Bin\ivxisc.exe";
            }

            if (!System.IO.File.Exists(path))
            {
                mLogger.LogInformation(string.Format("can not find {0}", path));
                // An empty result is returned without touching the cache, so the next call tries
                // again.
                return rtn.ToArray();
            }

            // Holding the lock serializes runs of the executable and the cache update within this
            // instance.
            lock (ivxisc_exe_Lock)
            {
                System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo();
                start.FileName = path;
                // Selects the logical unit to report; for example, LogicalUnit 2 gives the
                // argument "vxi2".
                start.Arguments = string.Format(@"vxi{0}", intfc.LogicalUnit); //vxi

                start.UseShellExecute = false;
                // Redirecting output requires UseShellExecute to be false. Output is then read
                // line by line from StandardOutput.
                start.RedirectStandardOutput = true;

                using (var p = System.Diagnostics.Process.Start(start))
                {
                if (p == null)
                {
                    mLogger.LogInformation(string.Format("can not start proc {0}", start.FileName));
                    return rtn.ToArray();
                }
                var reader = p.StandardOutput;
                int cntln = 0;
                var bstop = false;
                var line = reader.ReadLine();
                cntln++;
                // Cage counter shared by both tables. It rises once for each slot field containing
                // '*', and VME rows continue counting from where the VXI rows stopped.
                int cneCage = 0;

                // Skips lines until a table heading. bstop is set only once the VME table has been
                // handled, so the VXI table may be followed by a VME table in the same run.
                while (line != null && !bstop)
                {
                    if (line.Contains(@"VXI Device Table"))
                    {
                        //header 4 lines
                        line = reader.ReadLine();
                        cntln++;
                        line = reader.ReadLine();
                        cntln++;
                        line = reader.ReadLine();
                        cntln++;
                        line = reader.ReadLine();
                        cntln++;
                        // The fourth line read after the heading is the first data row. Rows are
                        // parsed only when that row contains the controller marker. Otherwise, the
                        // outer loop carries on from this line.
                        if (line.Contains(@"E8491ctlr"))
                        {
                            //E8491ctlr v1.4A24/A32/A16D16             17            0    E8491ctlr                                   Keysight Technologies E8491C                       VXI-0     
                            //E8491ctlr v1.4A16D16MODID          ?     240                                                                                                              VXI-1     
                            while (line != null && line.Length > 0)
                            {
                                //parse line
                                var arr = line.Split(new char[] { ' ', '\t' });
                                // The split keeps empty entries, so the token count is a loose
                                // check. The 46-character minimum is what keeps the fixed
                                // Substring offsets below in range.
                                if (arr.Length >= 6 && line.Length >= 46)
                                {
                                    // Fixed columns: name at 0–13, logical address at 14–18, slot
                                    // at 19–23, bus at 24–27, manufacturer at 28–45, and the model
                                    // from 46 to the end of the line.
                                    string sName = line.Substring(0, 14).Trim();
                                    string sLogicAddr = line.Substring(14, 5).Trim();
                                    string sSlot = line.Substring(19, 5).Trim();
                                    string sBus = line.Substring(24, 4).Trim();
                                    string sManufacturer = line.Substring(28, 18).Trim();
                                    string sModelNum = line.Substring(46).Trim();

                                    ModelDeviceVxiFirewire device = new ModelDeviceVxiFirewire();
                                    device.Parent = modelInterface;
                                    device.ParentId = modelInterface.PersistentId;
                                    device.ModelNumber = sModelNum;
                                    device.VxiLogicalAddress = sLogicAddr;
                                    device.VxiBus = sBus;
                                    device.VxiSymName = sName;

                                    // A '*' in the slot column starts a new cage. With one such
                                    // row, this row and the rows after it get cage "1" until the
                                    // next '*'.
                                    if (sSlot.Contains<char>('*')) { cneCage++; }

                                    // '?' means an unknown slot and is stored as -1. Non-numeric
                                    // text that fails Convert.ToInt32 also becomes -1, and the
                                    // text is logged.
                                    if (sSlot.Contains<char>('?'))
                                    {
                                        device.VxiSlotNumber = -1;
                                    }
                                    else
                                    {
                                        try
                                        {
                                            device.VxiSlotNumber = Convert.ToInt32(sSlot);
                                        }
                                        catch (Exception ex)
                                        {
                                            device.VxiSlotNumber = -1;
                                            mLogger.LogInformation(string.Format("exception: {0} sSlot {1}", ex.Message, sSlot));
                                        }
                                    }
                                    device.VxiCage = string.Format("{0}", cneCage);

                                    // The interface VISA name and logical address form the
                                    // resource string; for interface name X and address 17, this
                                    // gives "X::17::INSTR".
                                    device.VisaName = string.Format("{0}::{1}::INSTR", intfc.VisaName, device.VxiLogicalAddress);
                                    // An older vendor name prefix is replaced with the current
                                    // vendor name, so both spellings store the same manufacturer.
                                    if (sManufacturer.Contains("Agilent Technol"))
                                    {
                                        sManufacturer = "Keysight Technologies";
                                    }
                                    device.Manufacturer = sManufacturer;
                                    device.ModelNumber = sModelNum;
                                    // Computed after ModelNumber, Manufacturer and the VXI fields
                                    // are set, since CreateSerialNumber receives the filled-in
                                    // device.
                                    device.SerialNumber = device.CreateSerialNumber(intfc, device);
                                    mLogger.LogInformation(string.Format("add vxi lu {0}, Manufacturer:{1}, Model:{2}, SerialNumber:{3}", intfc.LogicalUnit, sManufacturer, sModelNum, device.SerialNumber));
                                    rtn.Add(device);
                                }
                                else
                                {
                                    // Rows that are too short or have too few fields are logged
                                    // with their running line count and then skipped.
                                    mLogger.LogInformation(string.Format("VXI table read err, line {0:d}, {1}", cntln, line));
                                }
                                line = reader.ReadLine();
                                cntln++;
                            }
                        }
                    }
                    else if (line.Contains(@"VME Device Table:"))
                    {
                        //VME Device Table:
                        //header 4 lines:
                        line = reader.ReadLine();
                        // Like the VXI table, the heading is followed by lines read before data.
                        // The fourth read is treated as the first row, but this table has no
                        // marker check.
                        cntln++;
                        line = reader.ReadLine();
                        cntln++;
                        line = reader.ReadLine();
                        cntln++;
                        line = reader.ReadLine();
                        cntln++;
                        while (line != null && line.Length > 0)
                        {
                            //E8491ctlr v1.4 A16/A24/A32/A64 VME    26      *    Keysight Technologies E8491C                       VME-0     
                            var arr = line.Split(new char[] { ' ', '\t' });
                            // This message ends the outer scan through bstop. The inner loop still
                            // reads until an empty line or the end of output.
                            if (line.Contains(@"No VME cards configured"))
                            {
                                bstop = true;
                            }
                            else
                                if (arr.Length >= 5 && line.Length >= 32)
                                {
                                    // VME columns: name at 0–13, bus at 14–18, slot at 19–24, then
                                    // text from 25 onward. The 32-character minimum keeps these
                                    // offsets in range.
                                    string sName = line.Substring(0, 14).Trim();
                                    string sBus = line.Substring(14, 5).Trim();
                                    //VME-0 is VME I/F
                                    string sSlot = line.Substring(19, 6).Trim();
                                    string sManufacturer = line.Substring(25, 7).Trim();
                                    string sModelNum = line.Substring(32).Trim();

                                    ModelDeviceVxiFirewire device = new ModelDeviceVxiFirewire();
                                    device.Parent = modelInterface;
                                    device.ParentId = modelInterface.PersistentId;
                                    device.VxiSymName = sName;
                                    device.VxiBus = sBus;
                                    // VME rows have no logical address, so a single space is
                                    // stored.
                                    device.VxiLogicalAddress = " ";
                                    if (sSlot.Contains<char>('*')) { cneCage++; }
                                    if (sSlot.Contains<char>('?'))
                                    {
                                        device.VxiSlotNumber = -1;
                                    }
                                    else
                                    {
                                        try
                                        {
                                            device.VxiSlotNumber = Convert.ToInt32(sSlot);
                                        }
                                        catch (Exception ex)
                                        {
                                            device.VxiSlotNumber = -1;
                                            mLogger.LogInformation(string.Format("exception: {0} sSlot {1}", ex.Message, sSlot));
                                        }
                                    }
                                    // Manufacturer and model are set to fixed placeholders for
                                    // every VME row, and the serial number is built from them.
                                    device.Manufacturer = "<Unknown Manufacturer>";
                                    device.ModelNumber = "<Unknown Model>";
                                    device.SerialNumber = device.CreateSerialNumber(intfc, device);
                                    rtn.Add(device);
                                }
                                else
                                {
                                    mLogger.LogInformation(string.Format("VME table read err, line {0:d}, {1}", cntln, line));
                                }
                            line = reader.ReadLine();
                            cntln++;
                        }
                        // The VME table is the last one parsed, so the scan ends even when no stop
                        // message appeared.
                        bstop = true;
                    }
                    else
                    { //not header, so skip to next line
                        // Any line that is not a table heading is skipped.
                        line = reader.ReadLine();
                        cntln++;
                    }
                }
                // Reads whatever output is left, so the process can finish writing before the wait
                // below.
                string strres = reader.ReadToEnd();

                reader.Close(); //close here.

                // Waits up to 10 seconds. A timeout is only logged; the parsed rows are still
                // cached and returned.
                if (!p.WaitForExit(10000))
                {
                    mLogger.LogInformation(string.Format("p.WaitForExit {0} timeout", p.StartInfo.FileName));
                }
                }
                // The cache is updated only after a process ran and its output was parsed, and it
                // is stored under the same lock as the cache check.
                cachedDeviceList = rtn;
                cachedRmFileDate = newTime;
                cachedRmFileDir = vxiEtcDir;
            }

            // Returns a new array, while the cache keeps the list.
            return rtn.ToArray();
        }

        /// <summary>
        /// Linear search that calls IsEquivalent on each scanned device and stops at the first
        /// match. An empty list gives false.
        /// </summary>
        private bool IsDevicePresent(ModelDevice device, IEnumerable<ModelDevice> devs)
        {
            bool returnValue = false;

            foreach (var dev in devs)
            {
                if (dev.IsEquivalent(device))
                {
                    returnValue = true;
                    break;
                }
            }

            // Every check is logged with the device's model, its serial number and the result.
            mLogger.LogInformation(string.Format("device:{0}:{1}    present:{2}", device.ModelNumber, device.SerialNumber, returnValue));

            return returnValue;
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Filled in place by get_interface_info through a ref parameter. Field order and types
        /// have to match what the native function writes.
        /// </summary>
        struct VxiFirewireInterfaceInfo
        {
            public int boardNumber;
            public UInt32 cage_id_lo;
            public UInt32 cage_id_hi;
        };

        /// <summary>
        /// The relative path is resolved by the normal native library search. Any call into this
        /// library can throw if the library or entry point cannot be loaded.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("intfcfg\\CfgIo8491.dll", EntryPoint = "initialize_dll", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern void InitializeUnmanagedDll();

        [System.Runtime.InteropServices.DllImport("intfcfg\\CfgIo8491.dll", EntryPoint = "uninitialize_dll", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern void UninitializeUnmanagedDll();

        [System.Runtime.InteropServices.DllImport("intfcfg\\CfgIo8491.dll", EntryPoint = "getVersion", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int GetVersion();

        [System.Runtime.InteropServices.DllImport("intfcfg\\CfgIo8491.dll", EntryPoint = "get_interface_count", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int GetInterfaceCount();

        /// <summary>
        /// Takes an index from 0 up to the value returned by get_interface_count.
        /// FindAvailableInterfaces treats a positive return as success.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("intfcfg\\CfgIo8491.dll", EntryPoint = "get_interface_info", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int GetInterfaceInfo(int index, ref VxiFirewireInterfaceInfo info);

        /// <summary>
        /// Bound to a different native library from the other imports.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("cfg49132.dll", EntryPoint = "validate_interface_status", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int ValidateInterfaceStatus(string intfSectionName);        
        /// <summary>
        /// Refresh VXI Resource Manager
        /// </summary>
        [System.Runtime.InteropServices.DllImport("intfcfg\\CfgIo8491.dll", EntryPoint = "refresh_resource_manager", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern int RefreshVXIResourceManager();

        /// <summary>
        /// Declared with Cdecl, while the other imports use StdCall. The convention must match how
        /// the native export was built.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("intfcfg\\CfgIo8491.dll", EntryPoint = "notify_interface_added", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int NotifyInterfaceAdded();

        /// <summary>
        /// Identifies the interface by logical unit and the two 32-bit halves of its id.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("intfcfg\\CfgIo8491.dll", EntryPoint = "notify_interface_deleted", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern int NotifyInterfaceDeleted(int lu, UInt32 uid_lo, UInt32 uid_hi);

        [System.Runtime.InteropServices.DllImport("intfcfg\\CfgIo8491.dll", EntryPoint = "notify_interface_updated", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern int NotifyInterfaceUpdated(bool failed, UInt32 uid_lo, UInt32 uid_hi, bool propertyChanged);

        #endregion

        #region private Helper functions
        /// <summary>
        /// Instance-level lock, so separate instances do not block each other's scans and each
        /// keeps its own cache.
        /// </summary>
        private object ivxisc_exe_Lock = new object();

        /// <summary>
        /// Stores _tulipDriverParams under TulipDriverName in the given data. InitializeDll saves
        /// the data afterward.
        /// </summary>
        private void AddParamsEntry(NonconfigData dataManager)
        {
            dataManager.AddTulipParam(TulipDriverName, HwConfigVxiFirewire._tulipDriverParams);
        }

        private void AddTulipAliasEntry(NonconfigData dataManager)
        {
        }
        #endregion
    }
    #endregion
}
