/*
 * Loads a native driver library and binds its peripheral-module exports to delegates, then
 * forwards each query to the matching export. Call LoadPXIPeripheralModuleDriver first; until
 * then, or when an export is missing, the matching query returns -1. Native faults are caught and
 * turned into -1 with default out values. Dispose clears the delegates and frees the library,
 * after which every query returns -1.
 */
using System;
using System.Text;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Dorbelio.GartaLin.Connectivity
{
    public class PXIPeripheralModuleDriver : IDisposable
    {
        /// <summary>
        /// Exact export names resolved at load time; a name the library does not export leaves that
        /// delegate null.
        /// </summary>
        private const string GetCount = "PXISA_PeripheralModule_GetCount";
        private const string GetName = "PXISA_PeripheralModule_GetName";
        private const string GetInformation = "PXISA_PeripheralModule_GetInformation";
        private const string GetInformationEx = "PXISA_PeripheralModule_GetInformationEx";

        /// <summary>
        /// Zero means no library is loaded; Dispose checks it so the library is freed only once.
        /// </summary>
        private IntPtr _driverHandle;

        private PeripheralModule_GetCount _getCount;
        private PeripheralModule_GetName _getName;
        private PeripheralModule_GetInformation _getInformation;
        private PeripheralModule_GetInformationEx _getInformationEx;



        /// <summary>
        /// Returns null for an empty name, a missing export or any exception; the attribute lets
        /// the catch also take access violations from native code. A null result makes the caller's
        /// cast give a null delegate.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private Delegate GetExternalFunction<T>(String functionName) where T : class
        {
            try
            {
                if (functionName != String.Empty)
                {
                    IntPtr procHandle = WinApi.GetProcAddress(_driverHandle, functionName);
                    if (procHandle != IntPtr.Zero)
                    {
                        return Marshal.GetDelegateForFunctionPointer(procHandle, typeof(T));
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Delegates are cleared before the library is released so later calls return -1 rather
        /// than entering unloaded code; zeroing the handle makes a repeat call do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing == true)
            {
                _getCount = null;
                _getName = null;
                _getInformation = null;
                _getInformationEx = null;
            }

            if (_driverHandle != IntPtr.Zero)
            {
                WinApi.FreeLibrary(_driverHandle);
                _driverHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Initializes a new instance of the PXIPeripheralModuleDriver class
        /// </summary>
        public PXIPeripheralModuleDriver()
        {
            _driverHandle = IntPtr.Zero;
        }

        public IntPtr DriverHandle
        {
            get
            {
                return _driverHandle;
            }
        }

        /// <summary>
        /// An empty name skips loading entirely. Exports are resolved one by one, so for example a
        /// library without GetInformationEx still serves the other three calls.
        /// </summary>
        public void LoadPXIPeripheralModuleDriver(String driverName)
        {
            if (driverName != String.Empty)
            {
                Dispose(true);
                _driverHandle = WinApi.LoadLibrary(driverName);
                if (_driverHandle != IntPtr.Zero)
                {
                    _getCount = (PeripheralModule_GetCount)GetExternalFunction<PeripheralModule_GetCount>(GetCount);
                    _getName = (PeripheralModule_GetName)GetExternalFunction<PeripheralModule_GetName>(GetName);
                    _getInformation = (PeripheralModule_GetInformation)GetExternalFunction<PeripheralModule_GetInformation>(GetInformation);
                    _getInformationEx = (PeripheralModule_GetInformationEx)GetExternalFunction<PeripheralModule_GetInformationEx>(GetInformationEx);
                }
            }
        }

        /// <summary>
        /// count is 0 whenever the call cannot be made or faults.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_PeripheralModule_GetCount(String vendor, String model, out Int32 count)
        {
            try
            {
                if (_getCount != null)
                {
                    return _getCount(vendor, model, out count);
                }
            }
            catch
            {
            }
            count = 0;
            return -1;
        }

        /// <summary>
        /// The native side writes into both StringBuilders, so the caller sets their capacity
        /// beforehand; addressInfo is the string the other queries here expect.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_PeripheralModule_GetName(String vendor, String model, Int32 index, StringBuilder name, StringBuilder addressInfo)
        {
            try
            {
                if (_getName != null)
                {
                    return _getName(vendor, model, index, name, addressInfo);
                }
            }
            catch
            {
            }
            return -1;
        }

        /// <summary>
        /// value is -1 on failure, a number a real field could share, so check the return code.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_PeripheralModule_GetInformation(String name, String addressInfo, Int32 field, out Int32 value)
        {
            try
            {
                if (_getInformation != null)
                {
                    return _getInformation(name, addressInfo, field, out value);
                }
            }
            catch
            {
            }
            value = -1;
            return -1;
        }

        /// <summary>
        /// Needs only the address string that GetName fills. If the export is missing or faults,
        /// slot_num, max_link and nego_link are all -1 and the method returns -1.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_PeripheralModule_GetInformationEx(String addressInfo, out Int32 slot_num, out Int32 max_link, out Int32 nego_link)
        {
            try
            {
                if (_getInformationEx != null)
                {
                    return _getInformationEx(addressInfo, out slot_num, out max_link, out nego_link);
                }
            }
            catch
            {
            }

            slot_num = -1;
            max_link = -1;
            nego_link = -1;

            return -1;
        }

        #region "IDisposable Members"

        public void Dispose()
        {
            // Always disposes with disposing true, clearing delegates as well as freeing the
            // library.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
        #region "Delegates"
        /// <summary>
        /// Must match the native signatures exactly; a mismatch shows up as corrupted arguments at
        /// call time, not as a null delegate at load time.
        /// </summary>
        private delegate int PeripheralModule_GetCount(
            String vendor,
            String model,
            out Int32 count);

        private delegate int PeripheralModule_GetInformation(
            String name,
            String addressInfo,
            Int32 field,
            out Int32 value);

        private delegate int PeripheralModule_GetInformationEx(
            String addressInfo,
            out Int32 slot_num,
            out Int32 max_link,
            out Int32 nego_link);

        private delegate int PeripheralModule_GetName(
            String vendor,
            String model,
            Int32 index,
            StringBuilder name,
            StringBuilder addressInfo);

        #endregion
    }
}
