/*
 * Wraps a native chassis driver library. The library's path is read from a registry value, and the
 * library is loaded on first use into a handle shared by all instances. Each exported function is
 * resolved by name into a delegate the first time it is needed. Every public method takes the
 * instance's mutex and loads the library if needed. It then searches for attached chassis and,
 * except for the plain search, reads the chassis details before calling its target function.
 * Finally it releases the mutex and returns the driver's integer code. Private wrappers turn a
 * missing delegate or a thrown exception into -100 and log it, so callers only ever see integer
 * codes.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Text;

using ConnectionExpert.Server.Framework.ChassisComponents;
using ConnectionExpert.Server.Framework.Interfaces;

using Connectivity.Common;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Threading;


namespace ConnectionExpert.Server.Components.PXI.Chassis
{
    /// <summary>
    /// External Ingot chassis helper calls object. Used by services only
    /// </summary>
    internal class IngotChassis:IDisposable
    {
        #region Local types
        /// <summary>
        /// IngIO.dll- ingUtility functions
        /// </summary>
        private delegate int IngotIO_FPGAState(string chassisUniqueID, out bool state);
        /// <summary>
        /// Signatures matching the driver's exported functions; GetExternalFunction turns an export
        /// address into one of these so it can be called like a method. The StringBuilder
        /// parameters are marshalled as writable buffers whose size is their capacity, which the
        /// callers set to INGMST_MAX_DRIVER_STRING_LENGTH.
        /// </summary>
        private delegate int IngotIO_GetChassisInfo(string chassisUniqueID, StringBuilder chassisSN, StringBuilder vendor, StringBuilder model, out int vid, out int pid);
        private delegate int IngotIO_SearchForChassis(out int count);
        private delegate int IngotIO_SetChassisIdentify(string chassisUniqueID, bool turnOn);
        private delegate int IngotIO_UpdateFPGA(string chassisUniqueID);
        #endregion
        /// <summary>
        /// Export names looked up in the loaded library with GetProcAddress; a name that is not
        /// exported yields a null delegate, and the method that needed it then returns -100.
        /// </summary>
        const string IngotUpdateFPGA = "ingUpdateFW";
        const string IngotFPGAUpToDate = "ingFWUpToDate";
        const string IngotSearchForChassis = "ingSearchForAttachedChassis";
        const string IngotGetChassisInfo = "ingGetChassisInfo";
        const string IngotSetChassisIdentify = "ingSetChassisIdentify";

        /// <summary>
        /// Driver return codes. Zero is success. Every private wrapper also returns -100 itself
        /// when its delegate is null or the call throws, so the public methods treat -100 as a
        /// tolerated result and do not log it as a driver error. A -18 from the chassis-information
        /// call is remapped to success so the final step still runs.
        /// </summary>
        const int INGMSI_SUCCESS = 0;
        const int INGMSI_ERROR_UNKNOWN = -100;
        const int INGMSI_ERROR_ADAPTERALLOC = -18;
        /// <summary>
        /// Capacity given to each StringBuilder passed to the chassis-information call, which sets
        /// the size of the buffer the driver writes into.
        /// </summary>
        const int INGMST_MAX_DRIVER_STRING_LENGTH = 500;

        private readonly ILogger mLogger;
        /// <summary>
        /// Unnamed mutex, so it orders threads only within this process and only among callers of
        /// this instance. A Mutex is owned by the thread that waited on it, so ReleaseMutex must
        /// run on that same thread, which each public method does by acquiring and releasing within
        /// one call.
        /// </summary>
        private Mutex _mutex_lock;
        /// <summary>
        /// Delegates resolved lazily from the driver exports and kept for later calls; null means
        /// not yet resolved or not found, and each public method retries resolving a null one.
        /// </summary>
        private IngotIO_FPGAState _getState;
        private IngotIO_UpdateFPGA _updateState;
        private IngotIO_SearchForChassis _searchForChassis;
        private IngotIO_GetChassisInfo _getChassisInfo;
        private IngotIO_SetChassisIdentify _identifyIngotChassis;
        /// <summary>
        /// Static, so one loaded library handle is shared by every instance; zero means not loaded,
        /// and any public method loads it on demand.
        /// </summary>
        private static IntPtr driverHandle = IntPtr.Zero;
        /// <summary>
        /// Guards loading and freeing of the shared handle and counts the undisposed instances.
        /// </summary>
        private static readonly object driverLock = new object();
        private static int driverUsers = 0;

        
        #region constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public IngotChassis(ILoggerFactory loggerFactory)
        {
            if (loggerFactory == null)
            {
                throw new ArgumentNullException("loggerFactory");
            }

            // Logger used by every method; each failure and each successful driver call is logged
            // through it.
            mLogger = loggerFactory.CreateLogger<IngotChassis>();

            // All delegates start unresolved; nothing is taken from the driver until the first
            // public call.
            _getState = null;
            _updateState = null;
            _searchForChassis = null;
            _getChassisInfo = null;
            _identifyIngotChassis = null;

            //Create local mutext thread-safe lock
            _mutex_lock = new Mutex();
            lock (driverLock)
            {
                driverUsers++;
            }
        }
        #endregion

        #region methods


        /// <summary>
        /// Runs the managed cleanup and the library unload, then suppresses finalization for this
        /// object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Resolves an export of the loaded library into a delegate of type T. The attribute lets
        /// the catch block catch corrupted-state exceptions such as access violations on .NET
        /// Framework 4 and later, and any failure returns null. The result is typed Delegate, so
        /// callers convert it with as, which also yields null if the type does not match. It looks
        /// the name up in driverHandle, so it must only be called after that handle is set.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private Delegate GetExternalFunction<T>(string functionName) where T : class
        {
            try
            {
                // An empty export name skips the lookup and returns null.
                if (functionName != string.Empty)
                {
                    IntPtr proc = WinApi.GetProcAddress(driverHandle, functionName);
                    // A zero address means the name is not exported by this library.
                    if (proc != IntPtr.Zero)
                    {
                        return Marshal.GetDelegateForFunctionPointer(proc, typeof(T));
                    }
                }
            }
            catch
            {
            }
            return null;
        }
        #endregion

        #region protected methods

        /// <summary>
        /// With disposing true, the cached delegates and the mutex reference are dropped, so later
        /// public calls on this instance skip locking and resolve delegates again.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                _updateState = null;
                _getState = null;
                _searchForChassis = null;
                _getChassisInfo = null;
                _identifyIngotChassis = null;
                if (_mutex_lock != null)
                {
                    _mutex_lock.Close();
                    lock (driverLock)
                    {
                        driverUsers--;
                    }
                }
                _mutex_lock = null;
            }
            // Runs whether or not disposing is true, but frees only once no undisposed instance
            // remains. Because the handle is static, resetting it to zero makes the next public
            // call on any instance load the library again.
            lock (driverLock)
            {
                if (driverHandle != IntPtr.Zero && driverUsers <= 0)
                {
                    WinApi.FreeLibrary(driverHandle);
                    driverHandle = IntPtr.Zero;
                }
            }
        }

        #endregion

        #region private helper methods

        /// <summary>
        /// Loads the shared library under the static lock if it is not loaded yet.
        /// </summary>
        private void LoadDriverOnce()
        {
            lock (driverLock)
            {
                if (driverHandle == IntPtr.Zero)
                {
                    driverHandle = WinApi.LoadLibrary(GetIngotLibraryPath());
                }
            }
        }

        /// <summary>
        /// Reads the library location from a string value under a fixed key in HKEY_LOCAL_MACHINE.
        /// Returns the value as text when present. Returns an empty string when the key or value is
        /// missing or the registry read throws, and logs the exception in that last case.
        /// </summary>
        private string GetIngotLibraryPath()
        {
            string libPath = string.Empty;
            try
            {
                // Disposing the key through using closes the registry handle even on the early
                // return.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Keysight\\RemotePxi\\USBPxi\\CurrentVersion"))
                {
                    if (key != null)
                    {
                        object path = key.GetValue("IngotLibraryPath");
                        if (path != null)
                            return path.ToString();
                    }
                }
            }
            catch(Exception ex)
            {
                if (mLogger != null)
                {
                    mLogger.LogError("Failed to retrieve Ingot library path. Exception message: " + ex.Message);
                }
            }
            // An empty string means no path was found; callers pass it to LoadLibrary unchanged,
            // and the handle check after loading decides whether any driver call runs.
            return libPath;
        }


        #endregion

        #region - FWRS IngIO.dll helper methods

        /// <summary>
        /// Wraps the firmware-state export. When the delegate is null or throws, the out parameter
        /// is set to true, an error is logged and -100 is returned, so only the return code tells
        /// callers the state was not read.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private int IngotIO_GetFPGAState(string chassisID, out bool state)
        {
            try
            {
                if (_getState != null)
                {
                    return _getState(chassisID, out state);
                }
            }
            catch(Exception ex)
            {
                mLogger.LogError("Failed to retrieve Ingot chassis FPGA state. Exception message: " + ex.Message);
            }
            // An out parameter must be assigned on every path; true is the value reported whenever
            // the native call did not complete.
            state = true;
            mLogger.LogError("Get Ingot chassis FPGA state API call failed.");
            return INGMSI_ERROR_UNKNOWN;
        }

        //Firmware Recovery-utility
        [HandleProcessCorruptedStateExceptions]
        private int IngotIO_UpdateFW(string chassisID)
        {
            // Same pattern as the other wrappers: call the delegate if resolved; otherwise, or on
            // an exception, log and return -100.
            try
            {
                if (_updateState != null)
                {
                    return _updateState(chassisID);
                }
            }
            catch (Exception ex)
            {
                mLogger.LogError("Failed to update Ingot chassis FPGA state. Exception message: " + ex.Message);
            }
            mLogger.LogError("Update chassis FPGA API call failed.");
            return INGMSI_ERROR_UNKNOWN;
        }
        /// <summary>
        /// Wraps the identify-light export; turnOn selects whether the light is switched on or off
        /// for the given chassis.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private int IngotIO_IdentifyChassis(string chassisID, bool turnOn)
        {
            try
            {
                if (_identifyIngotChassis != null)
                {
                    return _identifyIngotChassis(chassisID, turnOn);
                }
            }
            catch (Exception ex)
            {
                mLogger.LogError("Failed to identify Ingot chassis. Exception message: " + ex.Message);
            }
            mLogger.LogError("ingIO.dll - ingSetChassisIdentify API call failed.");
            return INGMSI_ERROR_UNKNOWN;
        }
        /// <summary>
        /// Wraps the chassis-search export. The count is zeroed first so it is assigned when the
        /// call is skipped or throws; the public callers read only the return code, not the count.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private int IngotIO_SearchChassis(out int count)
        {
            count = 0;
            try
            {
                if (_searchForChassis != null)
                {
                    return _searchForChassis(out count);
                }
            }
            catch (Exception ex)
            {
                mLogger.LogError("Failed to search for Ingot chassis. Exception message: " + ex.Message);
            }
            mLogger.LogError("Search for Ingot chassis API call failed.");
            return INGMSI_ERROR_UNKNOWN;
        }
        /// <summary>
        /// Wraps the chassis-information export, which fills the three buffers and the two integers
        /// for the given chassis ID. On failure it returns -100, logging a warning for an exception
        /// and then an error.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private int IngotIO_GetChassisInformation(string chassisID, StringBuilder chassisSN, StringBuilder chassisVendor, StringBuilder chassisModel, out int chassisVid, out int chassisPid)
        {
            chassisSN.Append(string.Empty);
            chassisVendor.Append(string.Empty);
            chassisModel.Append(string.Empty);
            // The vendor and product IDs are zeroed so both out parameters are defined on the
            // failure path.
            chassisPid = 0;
            chassisVid = 0;
            try
            {
                if (_getChassisInfo != null)
                {
                    return _getChassisInfo(chassisID, chassisSN, chassisVendor, chassisModel, out chassisVid, out chassisPid);
                }
            }
            catch(Exception ex)
            {
                mLogger.LogWarning("Get chassis information returned with exception. Exception message: " + ex.Message);
            }
            mLogger.LogError("Get Ingot chassis information API calll failed.");
            return INGMSI_ERROR_UNKNOWN;
        }
        #endregion

        #region - Helper methods to call IngIO.dll
        /// <summary>
        /// Asks the driver whether the chassis firmware is current. In order: wait up to 180000 ms
        /// (three minutes) for the mutex, load the library if needed and resolve the search and
        /// information exports. Then search for attached chassis, read this chassis's details, and
        /// resolve and call the firmware-state export. Each step runs only if the previous one
        /// returned zero, with -18 from the details step counted as zero. Returns the last code
        /// reached; state stays true unless the firmware-state call wrote otherwise.
        /// </summary>
        public int GetIngotChassisFPGAState(string chassisID, out bool state)
        {
            bool acquiredMutexLock = false;
            int result;

            //Wait for Mutext-lock
            if (_mutex_lock != null)
            {
                try
                {
                    // WaitOne returns false on timeout; the flag then stays false, the method
                    // continues without the lock, and the release step at the end is skipped. An
                    // exception here is only logged, and the flag likewise stays false.
                    acquiredMutexLock = _mutex_lock.WaitOne(180000);
                    if (acquiredMutexLock && mLogger != null)
                    {
                        mLogger.LogInformation("Before querying for chassis FPGA state, aquired mutex lock for thread safety...");
                    }
                }
                catch (Exception ex)
                {
                    if (mLogger != null)
                    {
                        mLogger.LogWarning("Before querying for chassis FPGA state, failed to aquire mutex lock. Error message - " + ex.Message);
                    }
                }
            }


            // Starting from -100 means that if the library or exports cannot be loaded, the method
            // returns the tolerated failure code with state true.
            result = INGMSI_ERROR_UNKNOWN;
            state = true;
            // Lazy load of the shared library handle; a failed load leaves it zero and every
            // driver step below is skipped.
            if (driverHandle == IntPtr.Zero)
            {
                LoadDriverOnce();
            }
            // Requires a positive handle value, so both zero and any negative value stop all
            // driver calls.
            if (driverHandle != IntPtr.Zero && driverHandle.ToInt64() > 0)
            {
                if (_searchForChassis == null)
                {
                    _searchForChassis = GetExternalFunction<IngotIO_SearchForChassis>(IngotChassis.IngotSearchForChassis) as IngotIO_SearchForChassis;
                }
                if (_getChassisInfo == null)
                {
                    _getChassisInfo = GetExternalFunction<IngotIO_GetChassisInfo>(IngotChassis.IngotGetChassisInfo) as IngotIO_GetChassisInfo;
                }
                // The search and details calls are made only when both exports resolved; otherwise
                // result stays -100 and the final step is skipped.
                if (_searchForChassis != null && _getChassisInfo != null)
                {
                    int chassisCount = 0;
                    result = IngotIO_SearchChassis(out chassisCount);
                    // Three outcomes: any other nonzero code is logged and stops the chain; -100
                    // stops it without a driver-error log; zero continues to the details read.
                    if (result != INGMSI_SUCCESS &&
                        result != INGMSI_ERROR_UNKNOWN) //This error is expected if the local chassis PC connection state is BAD-fw is being updated
                    {
                        mLogger.LogError("Search for attached Ingot chassis API call failed. Error code = " + result.ToString());
                    }
                    else if (result == INGMSI_SUCCESS)
                    {
                        mLogger.LogInformation("Calling IngIO.dll API-ingSearchForAttachedChassis() returned success.");

                        //Get local variable strings for chassis
                        StringBuilder snString = new StringBuilder(INGMST_MAX_DRIVER_STRING_LENGTH);
                        // Buffers for serial number, vendor and model. The values only confirm
                        // that the chassis can be queried and are not returned to the caller.
                        StringBuilder vendorString = new StringBuilder(INGMST_MAX_DRIVER_STRING_LENGTH);
                        StringBuilder modelString = new StringBuilder(INGMST_MAX_DRIVER_STRING_LENGTH);
                        int chassisVid;
                        int chassisPid;
                        result = IngotIO_GetChassisInformation(chassisID, snString, vendorString, modelString,
                                 out chassisVid, out chassisPid);
                        if (result != INGMSI_SUCCESS &&
                            result != INGMSI_ERROR_UNKNOWN) //This error is expected if the local chassis PC connection state is BAD-fw is being updated
                        {
                            mLogger.LogError("GetIngotChassisFPGAState(): Querying for chassis information for this chassis ID: " + chassisID + " returned error code: " + result.ToString());

                            //if thunderbolt chassis is connected, the function ingGetChassisInformation() is returning INGMSI_ERROR_ADAPTERALLOC
                            //and function IngotIO_UpdateFW() is failing.
                            if (result == INGMSI_ERROR_ADAPTERALLOC)
                            {
                                // Example: the details call returns -18, which is logged as an
                                // error above and then becomes 0 here, so the final step still
                                // runs; any other nonzero code stays and skips it.
                                result = INGMSI_SUCCESS;
                            }                            
                        }
                    }
                }
                else
                {
                    mLogger.LogError("_searchForChassis and _getChassisInfo: failed to get function pointer.");
                }
                // Only reached with zero, from either a real success of both prior calls or the
                // remapped -18.
                if (result == INGMSI_SUCCESS)
                {
                    if (_getState == null)
                    {
                        _getState = GetExternalFunction<IngotIO_FPGAState>(IngotChassis.IngotFPGAUpToDate) as IngotIO_FPGAState;
                    }
                    if (_getState != null)
                    {
                        // The returned code replaces result, so once the chain gets this far the
                        // caller sees the firmware-state call's code.
                        result = IngotIO_GetFPGAState(chassisID, out state);
                        if (result != INGMSI_SUCCESS &&
                            result != INGMSI_ERROR_UNKNOWN) //This error is expected if the local chassis PC connection state is BAD-fw is being updated
                        {
                            mLogger.LogError("GetIngotChassisFPGAState(): IngotIO_GetFPGAState() failed for chassis: " + chassisID + ". Error code = " + result.ToString());
                        }
                        else if (result == INGMSI_SUCCESS)
                        {
                            mLogger.LogInformation("Calling IngIO.dll API ingGetFpgaState() returned success for chassis: " + chassisID + ". FPGA state = " + state.ToString());
                        }
                    }
                }
            }

            //Release Mutext-lock
            if (_mutex_lock != null && acquiredMutexLock)
            {
                // Release only when this thread actually acquired the mutex; any exception from
                // the release is only logged.
                try
                {
                    _mutex_lock.ReleaseMutex();

                    if (mLogger != null)
                    {
                        mLogger.LogInformation("After getting chassis FPGA, local thread safety mutex lock is released successfully...");
                    }
                }
                catch (Exception ex)
                {
                    if (mLogger != null)
                    {
                        mLogger.LogWarning("After getting chassis FPGA, failed to release local mutex lock. Error message - " + ex.Message);
                    }
                }
            }


            // Returned whether or not the lock was acquired; the caller gets no separate signal of
            // a lock timeout.
            return result;
        }

        /// <summary>
        /// Runs only the chassis-search step, with the same three-minute mutex wait and lazy
        /// library load as the other public methods. Returns its code: zero on success, -100 if the
        /// library or export could not be loaded or the call failed inside the wrapper, or the
        /// driver's own error code.
        /// </summary>
        public int DoSearchRemoteChassis(string chassisID)
        {
            bool acquiredMutexLock = false;
            int result;

            //Wait for Mutext-lock
            if (_mutex_lock != null)
            {
                try
                {
                    acquiredMutexLock = _mutex_lock.WaitOne(180000);
                    if (acquiredMutexLock && mLogger != null)
                    {
                        mLogger.LogInformation("Before chassis-search, aquired mutex lock for thread safety...");
                    }
                }
                catch (Exception ex)
                {
                    if (mLogger != null)
                    {
                        mLogger.LogWarning("Before chassis-search, failed to aquire mutex lock. Error message - " + ex.Message);
                    }
                }
            }

            result = INGMSI_ERROR_UNKNOWN;
            if (driverHandle == IntPtr.Zero)
            {
                LoadDriverOnce();
            }
            if (driverHandle != IntPtr.Zero && driverHandle.ToInt64() > 0)
            {
                if (_searchForChassis == null)
                {
                    _searchForChassis = GetExternalFunction<IngotIO_SearchForChassis>(IngotChassis.IngotSearchForChassis) as IngotIO_SearchForChassis;
                }
                if (_searchForChassis != null)
                {
                    int chassisCount = 0;
                    // The number of chassis found is discarded; only success or failure of the
                    // search is reported.
                    result = IngotIO_SearchChassis(out chassisCount);
                    if (result != INGMSI_SUCCESS &&
                        result != INGMSI_ERROR_UNKNOWN) //This error is expected if the local chassis PC connection state is BAD-fw is being updated
                    {
                        mLogger.LogError("Search for attached Remote-chassis API call failed. Error code = " + result.ToString());
                    }
                    else if (result == INGMSI_SUCCESS)
                    {
                        mLogger.LogInformation("Calling IngIO.dll API-ingSearchForAttachedChassis() returned success.");
                    }
                }
                else
                {
                    mLogger.LogError("_searchForChassis: failed to get function pointer.");
                }
            }

            //Release Mutext-lock
            if (_mutex_lock != null && acquiredMutexLock)
            {
                try
                {
                    _mutex_lock.ReleaseMutex();

                    if (mLogger != null)
                    {
                        mLogger.LogInformation("After chassis-search, local thread safety mutex lock is released successfully...");
                    }
                }
                catch (Exception ex)
                {
                    if (mLogger != null)
                    {
                        mLogger.LogWarning("After chassis-search, failed to release local mutex lock. Error message - " + ex.Message);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Updates the firmware of one chassis using the same chain as GetIngotChassisFPGAState:
        /// search, then a details read with -18 counted as success, then the final call. Here the
        /// final call is the firmware-update export. The mutex wait is 10000 ms rather than three
        /// minutes, so a caller queued behind a long query stops waiting sooner and proceeds
        /// without the lock.
        /// </summary>
        public int UpdateIngotChassisFPGA(string chassisID)
        {
            bool acquiredMutexLock = false;
            int result;

            //Wait for Mutext-lock
            if (_mutex_lock != null)
            {
                try
                {
                    acquiredMutexLock = _mutex_lock.WaitOne(10000);
                    if (acquiredMutexLock && mLogger != null)
                    {
                        mLogger.LogInformation("Before updating chassis FPGA, aquired mutex lock for thread safety...");
                    }
                }
                catch (Exception ex)
                {
                    if (mLogger != null)
                    {
                        mLogger.LogWarning("Before updating chassis FPGA, failed to aquire mutex lock. Error message - " + ex.Message);
                    }
                }
            }


            result = INGMSI_ERROR_UNKNOWN;
            if (driverHandle == IntPtr.Zero)
            {
                LoadDriverOnce();
            }
            if (driverHandle != IntPtr.Zero && driverHandle.ToInt64() > 0)
            {
                if (_searchForChassis == null)
                {
                    _searchForChassis = GetExternalFunction<IngotIO_SearchForChassis>(IngotChassis.IngotSearchForChassis) as IngotIO_SearchForChassis;
                }
                if (_getChassisInfo == null)
                {
                    _getChassisInfo = GetExternalFunction<IngotIO_GetChassisInfo>(IngotChassis.IngotGetChassisInfo) as IngotIO_GetChassisInfo;
                }
                if (_searchForChassis != null && _getChassisInfo != null)
                {
                    int chassisCount = 0;
                    result = IngotIO_SearchChassis(out chassisCount);
                    if (result != INGMSI_SUCCESS &&
                        result != INGMSI_ERROR_UNKNOWN) //This error is expected if the local chassis PC connection state is BAD-fw is being updated
                    {
                        mLogger.LogError("Search for attached Ingot chassis API call failed. Error code = " + result.ToString());
                    }
                    else if (result == INGMSI_SUCCESS)
                    {
                        mLogger.LogInformation("Calling IngIO.dll API-ingSearchForAttachedChassis() returned success.");

                        //Get local variable strings for chassis
                        StringBuilder snString = new StringBuilder(INGMST_MAX_DRIVER_STRING_LENGTH);
                        StringBuilder vendorString = new StringBuilder(INGMST_MAX_DRIVER_STRING_LENGTH);
                        StringBuilder modelString = new StringBuilder(INGMST_MAX_DRIVER_STRING_LENGTH);
                        int chassisVid;
                        int chassisPid;
                        result = IngotIO_GetChassisInformation(chassisID, snString, vendorString, modelString,
                                out chassisVid, out chassisPid);
                        if (result != INGMSI_SUCCESS &&
                            result != INGMSI_ERROR_UNKNOWN) //This error is expected if the local chassis PC connection state is BAD-fw is being updated
                        {
                            mLogger.LogError("UpdateIngotChassisFPGA(): Querying for chassis information for this chassis ID: " + chassisID + " returned error code: " + result.ToString());

                            //if thunderbolt chassis is connected, the function ingGetChassisInformation() is returning INGMSI_ERROR_ADAPTERALLOC
                            //and function IngotIO_UpdateFW() is failing.
                            if (result == INGMSI_ERROR_ADAPTERALLOC)
                            {
                                result = INGMSI_SUCCESS;
                            }                            
                        }
                    }
                }
                else
                {
                    mLogger.LogError("_searchForChassis and _getChassisInfo: failed to get function pointer.");
                }
                // A zero here comes either from both prior calls succeeding or from the -18 remap;
                // only then is the update export resolved and called.
                if (result == INGMSI_SUCCESS)
                {
                    if (_updateState == null)
                    {
                        _updateState = GetExternalFunction<IngotIO_UpdateFPGA>(IngotChassis.IngotUpdateFPGA) as IngotIO_UpdateFPGA;
                    }
                    if (_updateState != null)
                    {
                        // The update call's code becomes the method's result; a -100 from the
                        // wrapper is logged only by the wrapper itself.
                        result = IngotIO_UpdateFW(chassisID);
                        if (result != INGMSI_SUCCESS &&
                            result != INGMSI_ERROR_UNKNOWN) //This error is expected if the local chassis PC connection state is BAD-fw is being updated
                        {
                            mLogger.LogError("UpdateIngotChassisFPGA(): IngotIO_UpdateFW() failed for chassis: " + chassisID + ". Error code = " + result.ToString());
                        }
                        else if (result == INGMSI_SUCCESS)
                        {
                            mLogger.LogInformation("UpdateIngotChassisFPGA(): IngotIO_UpdateFW() succeeded for chassis: " + chassisID + ".");
                        }

                    }
                }
            }

            //Release Mutext-lock
            if (_mutex_lock != null && acquiredMutexLock)
            {
                try
                {
                    _mutex_lock.ReleaseMutex();

                    if (mLogger != null)
                    {
                        mLogger.LogInformation("After updating chassis FPGA, local thread safety mutex lock is released successfully...");
                    }
                }
                catch (Exception ex)
                {
                    if (mLogger != null)
                    {
                        mLogger.LogWarning("After updating chassis FPGA, failed to release local mutex lock. Error message - " + ex.Message);
                    }
                }
            }


            return result;
        }

        /// <summary>
        /// Blinks the identify light of one chassis twice, after the same search and details checks
        /// as the update path, with a 10000 ms mutex wait. The four on and off calls run while the
        /// mutex is held, so other public calls on this instance wait through at least the roughly
        /// 900 ms of sleeps.
        /// </summary>
        public int IdentifyIngotChassis(string chassisID)
        {
            bool acquiredMutexLock = false;
            int result;

            //Wait for Mutext-lock
            if (_mutex_lock != null)
            {
                try
                {
                    acquiredMutexLock = _mutex_lock.WaitOne(10000);
                    if (acquiredMutexLock && mLogger != null)
                    {
                        mLogger.LogInformation("Before identifying Ingot chassis, aquired mutex lock for thread safety...");
                    }
                }
                catch (Exception ex)
                {
                    if (mLogger != null)
                    {
                        mLogger.LogWarning("Before identifying Ingot chassis, failed to aquire mutex lock. Error message - " + ex.Message);
                    }
                }
            }


            result = INGMSI_ERROR_UNKNOWN;
            if (driverHandle == IntPtr.Zero)
            {
                LoadDriverOnce();
            }
            if (driverHandle != IntPtr.Zero && driverHandle.ToInt64() > 0)
            {
                if (_searchForChassis == null)
                {
                    _searchForChassis = GetExternalFunction<IngotIO_SearchForChassis>(IngotChassis.IngotSearchForChassis) as IngotIO_SearchForChassis;
                }
                if (_getChassisInfo == null)
                {
                    _getChassisInfo = GetExternalFunction<IngotIO_GetChassisInfo>(IngotChassis.IngotGetChassisInfo) as IngotIO_GetChassisInfo;
                }
                if (_searchForChassis != null && _getChassisInfo != null)
                {
                    int chassisCount = 0;
                    result = IngotIO_SearchChassis(out chassisCount);
                    if (result != INGMSI_SUCCESS &&
                        result != INGMSI_ERROR_UNKNOWN) //This error is expected if the local chassis PC connection state is BAD-fw is being updated
                    {
                        mLogger.LogError("IdentifyIngotChassis(): Search for attached Ingot chassis API call failed. Error code = " + result.ToString());
                    }
                    else if (result == INGMSI_SUCCESS)
                    {
                        mLogger.LogInformation("IdentifyIngotChassis(): Search for attached Ingot chassis API call succeeded.");

                        //Get local variable strings for chassis
                        StringBuilder snString = new StringBuilder(INGMST_MAX_DRIVER_STRING_LENGTH);
                        StringBuilder vendorString = new StringBuilder(INGMST_MAX_DRIVER_STRING_LENGTH);
                        StringBuilder modelString = new StringBuilder(INGMST_MAX_DRIVER_STRING_LENGTH);
                        int chassisVid;
                        int chassisPid;
                        result = IngotIO_GetChassisInformation(chassisID, snString, vendorString, modelString,
                                out chassisVid, out chassisPid);
                        if (result != INGMSI_SUCCESS &&
                            result != INGMSI_ERROR_UNKNOWN) //This error is expected if the local chassis PC connection state is BAD-fw is being updated
                        {
                            mLogger.LogError("IdentifyIngotChassis(): Querying for chassis information for this chassis ID: " + chassisID + " returned error code: " + result.ToString());

                            //if thunderbolt chassis is connected, the function ingGetChassisInformation() is returning INGMSI_ERROR_ADAPTERALLOC
                            //and function IngotIO_UpdateFW() is failing.
                            if (result == INGMSI_ERROR_ADAPTERALLOC)
                            {
                                result = INGMSI_SUCCESS;
                            }                            
                        }
                    }
                }
                else
                {
                    mLogger.LogError("IdentifyIngotChassis(): Failed to get function pointers (_searchForChassis and _getChassisInfo).");
                }
                if (result == INGMSI_SUCCESS)
                {
                    if (_identifyIngotChassis == null)
                    {
                        _identifyIngotChassis = GetExternalFunction<IngotIO_SetChassisIdentify>(IngotChassis.IngotSetChassisIdentify) as IngotIO_SetChassisIdentify;
                    }
                    if (_identifyIngotChassis != null)
                    {
                        // result is zero on entry here, so the four codes are summed. Example:
                        // four successes give 0 and the success log. One call returning -100 with
                        // three zeros gives -100, which falls into neither log branch. Two calls
                        // returning -100 give -200, which is logged as an error code.
                        result += IngotIO_IdentifyChassis(chassisID, true);
                        // A 300 ms pause between switches keeps each on and off phase visible; the
                        // light is left off after the last call.
                        Thread.Sleep(300);
                        result += IngotIO_IdentifyChassis(chassisID, false);
                        Thread.Sleep(300);
                        result += IngotIO_IdentifyChassis(chassisID, true);
                        Thread.Sleep(300);
                        result += IngotIO_IdentifyChassis(chassisID, false);
                        if (result != INGMSI_SUCCESS &&
                            result != INGMSI_ERROR_UNKNOWN) //This error is expected if the local chassis PC connection state is BAD-fw is being updated
                        {
                            mLogger.LogError("IdentifyIngotChassis(): Failed for chassis: " + chassisID + ". Error code = " + result.ToString());
                        }                        
                        else if (result == INGMSI_SUCCESS)
                        {
                            mLogger.LogInformation("IdentifyIngotChassis() succeeded for chassis: " + chassisID + ".");
                        }

                    }
                }
            }

            //Release Mutext-lock
            if (_mutex_lock != null && acquiredMutexLock)
            {
                try
                {
                    _mutex_lock.ReleaseMutex();

                    if (mLogger != null)
                    {
                        mLogger.LogInformation("IdentifyIngotChassis(): After calling ingIO.dll API to identify Ingot chassis, local thread safety mutex lock is released successfully...");
                    }
                }
                catch (Exception ex)
                {
                    if (mLogger != null)
                    {
                        mLogger.LogWarning("IdentifyIngotChassis(): After calling ingIO.dll API to identify Ingot chassis, failed to release local mutex lock. Error message - " + ex.Message);
                    }
                }
            }


            // The summed code, or an earlier step's code if the chain stopped before the identify
            // calls.
            return result;
        }

        #endregion
    }
}
