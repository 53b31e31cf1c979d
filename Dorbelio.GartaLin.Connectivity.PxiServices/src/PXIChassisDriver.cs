/*
 * Binds three chassis exports from a native driver library to delegates and forwards calls to
 * them. The calls count chassis of a vendor and model, read a PCI root bus number for a root and
 * chassis index, and fetch a chassis endpoint address string. LoadPXIChassisDriver must run first.
 * A missing export, or a native fault caught by the corrupted-state attribute, makes the matching
 * wrapper return -1. Dispose clears the delegates and frees the library.
 */
using System;
using System.Text;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Dorbelio.GartaLin.Connectivity
{
    public class PXIChassisDriver : IDisposable
    {
        private const String GetCount = "PXISA_Chassis_GetCount";
        private const String GetPCIRootBusNumber = "PXISA_Chassis_GetPCIRootBusNumber";
        private const String GetChassisEndpoint = "PXISA_Chassis_GetChassisEndpoint";

        /// <summary>
        /// Zero until a load succeeds and again after Dispose; Dispose tests it so FreeLibrary runs
        /// only once.
        /// </summary>
        private IntPtr _driverHandle;

        private Chassis_GetCount _getCount;
        private Chassis_GetPCIRootBusNumber _getPCIRootBusNumber;
        private Chassis_GetChassisEndpoint _getChassisEndpoint;

        /// <summary>
        /// Gives null for an empty name, a missing export or any exception, including access
        /// violations that the attribute lets the catch receive.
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
        /// The delegates are nulled first so any call after Dispose returns -1 instead of reaching
        /// unloaded code.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing == true)
            {
                _getCount = null;
                _getPCIRootBusNumber = null;
                _getChassisEndpoint = null;
            }

            if (_driverHandle != IntPtr.Zero)
            {
                WinApi.FreeLibrary(_driverHandle);
                _driverHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Initializes a new instance of the PXIChassisDriver class
        /// </summary>
        public PXIChassisDriver()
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

        public void LoadPXIChassisDriver(String driverName)
        {
            // The name goes straight to LoadLibrary with no empty check; a zero handle simply
            // leaves all three delegates null.
            _driverHandle = WinApi.LoadLibrary(driverName);
            if (_driverHandle != IntPtr.Zero)
            {
                _getCount = (Chassis_GetCount)GetExternalFunction<Chassis_GetCount>(GetCount);
                _getPCIRootBusNumber = (Chassis_GetPCIRootBusNumber)GetExternalFunction<Chassis_GetPCIRootBusNumber>(GetPCIRootBusNumber);
                _getChassisEndpoint = (Chassis_GetChassisEndpoint)GetExternalFunction<Chassis_GetChassisEndpoint>(GetChassisEndpoint);
            }
        }

        /// <summary>
        /// count is 0 and the result -1 when no export is bound or the call faults.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_Chassis_GetCount(String vendor, String model, out Int32 count)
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
        /// rootIndex and chassisIndex together select the bus number. Example: called before
        /// loading, the delegate is null, so busNumber is -1 and the method returns -1.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_Chassis_GetPCIRootBusNumber(String vendor, String model, int rootIndex, int chassisIndex, out Int32 busNumber)
        {
            try
            {
                if (_getPCIRootBusNumber != null)
                {
                    return _getPCIRootBusNumber(vendor, model, rootIndex, chassisIndex, out busNumber);
                }
            }
            catch
            {
            }
            busNumber = -1;
            return -1;
        }

        /// <summary>
        /// The driver writes the endpoint into addressInfo, so the caller must give it enough
        /// capacity; on failure it is left unchanged.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_Chassis_GetChassisEndpoint(String vendor, String model, int chassisIndex, StringBuilder addressInfo)
        {
            try
            {
                if (_getChassisEndpoint != null)
                {
                    return _getChassisEndpoint(vendor, model, chassisIndex, addressInfo);
                }
            }
            catch
            {
            }
            return -1;
        }

        #region "IDisposable Members"

        public void Dispose()
        {
            // Always disposes with disposing true, so the delegates are cleared before the library
            // is freed.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
        #region "Delegates"
        /// <summary>
        /// Signatures the resolved pointers are converted to; parameter order and types must match
        /// the native exports, or arguments are corrupted when the call is made.
        /// </summary>
        private delegate int Chassis_GetChassisEndpoint(
            String vendor,
            String model,
            Int32 chassisIndex,
            StringBuilder addressInfo);

        private delegate int Chassis_GetCount(
            String vendor,
            String model,
            out Int32 count);

        private delegate int Chassis_GetPCIRootBusNumber(
            String vendor,
            String model,
            int rootIndex,
            int chassisIndex,
            out Int32 busNumber);
        #endregion
    }
}
