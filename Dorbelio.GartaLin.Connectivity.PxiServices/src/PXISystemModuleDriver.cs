/*
 * Binds a native driver library's system-module exports to managed delegates at run time and
 * forwards each query to them. LoadPXISystemModuleDriver must run first: it loads the library into
 * _driverHandle and resolves each export by name through GetExternalFunction. An export that is
 * absent leaves its delegate null. Every public wrapper checks its delegate and passes the native
 * status through unchanged. It returns -1 with a default out value if the delegate is null or the
 * native call faults. Dispose frees the library and clears the delegates, so calls made afterwards
 * also return -1.
 */
using System;
using System.Text;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Dorbelio.GartaLin.Connectivity
{
    public class PXISystemModuleDriver : IDisposable
    {
        /// <summary>
        /// Export names looked up in the loaded library; each must match the exported symbol
        /// exactly, or the matching delegate stays null and its wrapper always returns -1.
        /// </summary>
        private const string GetCount = "PXISA_SystemModule_GetCount";
        private const string GetName = "PXISA_SystemModule_GetName";
        private const string GetInformation = "PXISA_SystemModule_GetInformation";
        private const string GetChassisEEPROM = "PXISA_SystemModule_GetChassisEEPROM";
        private const string GetState = "PXISA_SystemModule_GetState";
        private const string SMBusOperation = "PXISA_SystemModule_SMBusOperation";

        /// <summary>
        /// Module handle from WinApi.LoadLibrary; zero means nothing is loaded, which Dispose
        /// relies on to free the library at most once.
        /// </summary>
        private IntPtr _driverHandle;

        /// <summary>
        /// Delegates bound to native exports; any of them may be null when its export is missing,
        /// so every wrapper tests before calling.
        /// </summary>
        private SystemModule_GetCount _getCount;
        private SystemModule_GetName _getName;
        private SystemModule_GetInformation _getInformation;
        private SystemModule_GetChassisEeprom _getChassisEeprom;
        private SystemModule_SMBusOperation _sMBusOperation;
        private SystemModule_GetState _getState;

        /// <summary>
        /// Resolves one export into a delegate of type T, returning null for an empty name, a
        /// missing export or any exception. The attribute lets the catch also take access
        /// violations and other corrupted-state faults raised by native code. Callers cast the
        /// result, and a null result casts to a null delegate.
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
        /// Clears the delegates before releasing the library, so a wrapper called after Dispose
        /// finds a null delegate and returns -1 instead of calling into unloaded code; resetting
        /// _driverHandle to zero makes a second Dispose do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing == true)
            {
                _getCount = null;
                _getName = null;
                _getInformation = null;
                _getChassisEeprom = null;
                _sMBusOperation = null;
                _getState = null;
            }

            if (_driverHandle != IntPtr.Zero)
            {
                WinApi.FreeLibrary(_driverHandle);
                _driverHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Initializes a new instance of the PXISystemModuleDriver class
        /// </summary>
        public PXISystemModuleDriver()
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
        /// An empty name skips loading and leaves every wrapper returning -1; if LoadLibrary
        /// returns zero no delegates are bound either. Each export is resolved on its own, so a
        /// library lacking one export still serves the others.
        /// </summary>
        public void LoadPXISystemModuleDriver(String driverName)
        {
            if (driverName != String.Empty)
            {
                Dispose(true);
                _driverHandle = WinApi.LoadLibrary(driverName);
                if (_driverHandle != IntPtr.Zero)
                {
                    _getCount = (SystemModule_GetCount)GetExternalFunction<SystemModule_GetCount>(GetCount);
                    _getName = (SystemModule_GetName)GetExternalFunction<SystemModule_GetName>(GetName);
                    _getInformation = (SystemModule_GetInformation)GetExternalFunction<SystemModule_GetInformation>(GetInformation);
                    _getChassisEeprom = (SystemModule_GetChassisEeprom)GetExternalFunction<SystemModule_GetChassisEeprom>(GetChassisEEPROM);
                    _sMBusOperation = (SystemModule_SMBusOperation)GetExternalFunction<SystemModule_SMBusOperation>(SMBusOperation);
                    _getState = (SystemModule_GetState)GetExternalFunction<SystemModule_GetState>(GetState);
                }
            }
        }

        /// <summary>
        /// Example: with no library loaded _getCount is null, so count is set to 0 and the method
        /// returns -1.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_SystemModule_GetCount(String vendor, String model, out Int32 count)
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
        /// The native side writes into name and addressInfo, so the caller must give each
        /// StringBuilder enough capacity first; the pair it returns is what the other wrappers here
        /// take to pick a module. On failure both buffers are left as the caller passed them.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_SystemModule_GetName(String vendor, String model, Int32 index, StringBuilder name, StringBuilder addressInfo)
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
        /// On failure value is -1, which a real field could also hold, so only the return code
        /// tells failure apart.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_SystemModule_GetInformation(String name, String addressInfo, Int32 field, out Int32 value)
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
        /// The native call fills chassisEeprom in place and receives no length, so the caller sizes
        /// the array for what the driver writes.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_SystemModule_GetChassisEeprom(String name, String addressInfo, byte[] chassisEeprom)
        {
            try
            {
                if (_getChassisEeprom != null)
                {
                    return _getChassisEeprom(name, addressInfo, chassisEeprom);
                }
            }
            catch
            {
            }
            return -1;
        }

        [HandleProcessCorruptedStateExceptions]
        public int PXISA_SystemModule_GetState(String name, String addressInfo, out Int32 state)
        {
            // Preset before the call so that a failure returns -1 with state 1; on success the
            // native call overwrites it.
            state = 1;
            try
            {
                if (_getState != null)
                {
                    return _getState(name, addressInfo, out state);
                }
            }
            catch
            {
            }
            return -1;
        }

        /// <summary>
        /// Passes writeBufferCount items of writeBuffer to the driver, which reports in
        /// readBufferCount how many it placed in readBuffer; the caller allocates readBuffer. On
        /// failure readBufferCount is -1.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_SystemModule_SMBusOperation(
            String name,
            String addressInfo,
            int protocol,
            int address,
            int command,
            int packetErrorCode,
            int writeBufferCount,
            char[] writeBuffer,
            out int readBufferCount,
            char[] readBuffer)
        {
            try
            {
                if (_sMBusOperation != null)
                {
                    return _sMBusOperation(
                        name,
                        addressInfo,
                        protocol,
                        address,
                        command,
                        packetErrorCode,
                        writeBufferCount,
                        writeBuffer,
                        out readBufferCount,
                        readBuffer);
                }
            }
            catch
            {
            }
            readBufferCount = -1;
            return -1;
        }

        #region "IDisposable Members"

        public void Dispose()
        {
            // Dispose(bool) is always called with disposing true, so the delegates are
            // cleared as well as the library freed.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region "Delegates"
        /// <summary>
        /// Signatures the export pointers are converted to; parameter order and types must match
        /// the native functions, because a mismatch corrupts arguments at call time rather than
        /// failing when the delegate is bound.
        /// </summary>
        private delegate int SystemModule_GetChassisEeprom(
            String name,
            String addressInfo,
            byte[] chassisEeprom);

        private delegate int SystemModule_GetCount(
            String vendor,
            String model,
            out Int32 count);

        private delegate int SystemModule_GetInformation(
            String name,
            String addressInfo,
            Int32 field,
            out Int32 value);

        private delegate int SystemModule_GetName(
            String vendor,
            String model,
            Int32 index,
            StringBuilder name,
            StringBuilder addressInfo);

        private delegate int SystemModule_GetState(String name, String addressInfo, out Int32 state);

        private delegate int SystemModule_SMBusOperation(
            String name,
            String addressInfo,
            int protocol,
            int address,
            int command,
            int packetErrorCode,
            int writeBufferCount,
            char[] writeBuffer,
            out int readBufferCount,
            [In, Out] char[] readBuffer);
        #endregion
    }
}
