using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using Ivi.Visa;

namespace Keysight.Visa
{
    internal static class VisaUtility
    {
        /// <summary>
        /// Indicates whether the current process is 64-bit (true) or 32-bit (false).
        /// </summary>
        internal static bool Is64BitProcess
        {
            get { return _is64BitProcess; }
        }

        /// <summary>
        /// Gets the version of this VISA implementation of the API. 
        /// </summary>
        internal static System.Version ImplementationVersion
        {
            get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version; }
        }

        /// <summary>
        /// Gets the manufacturer ID, as defined in the VXI-1 standard, of the creator of this VISA implementation. 
        /// </summary>
        internal static short ManufacturerID
        {
            get { return 4095; }
        }

        /// <summary>
        /// Gets the name of the manufacturer of this VISA implementation.
        /// </summary>
        internal static string ManufacturerName
        {
            get { return "Keysight Technologies, Inc."; }
        }

        /// <summary>
        /// Gets the version of the VISA specification that is implemented. 
        /// </summary>
        internal static System.Version SpecificationVersion
        {
            get { return new System.Version(5, 8, 0, 0); }
        }

        #region Timeout

        /// <summary>
        /// Parses a TimeSpan into a millisecond integer.  Throws an exception
        /// if the TimeSpan is negative.
        /// </summary>
        internal static int ConvertTimeSpanTimeoutToInt32(System.TimeSpan timeout)
        {
            if (timeout.TotalMilliseconds < 0)
                throw new System.ArgumentOutOfRangeException(nameof(timeout), "The timeout time span may not be negative.");
            return unchecked((int)((timeout.TotalMilliseconds >= uint.MaxValue) ? uint.MaxValue : System.Convert.ToUInt32(timeout.TotalMilliseconds)));
        }

        #endregion Timeout

        internal static void CheckArrayParameters(byte[] buffer, long index, long count)
        {
            if (buffer == null)
                throw new System.ArgumentNullException(nameof(buffer));

            if ((index < 0) || (index >= buffer.Length))
            {
                throw new System.ArgumentOutOfRangeException("index", string.Format(System.Globalization.CultureInfo.CurrentCulture, Visa.Resources.ArrayIndexOutOfRange, index, buffer.Length));
            }

            if (count > buffer.Length - index)
            {
                throw new System.ArgumentOutOfRangeException("count", string.Format(System.Globalization.CultureInfo.CurrentCulture, Visa.Resources.BufferCountOutOfRange, count));
            }

            VisaUtility.CheckArrayCount(count);
        }

        [SecurityCritical]
        [CLSCompliant(false)]
        internal unsafe static void CheckArrayParameters(byte* pBuffer, long index, long count)
        {
            if (pBuffer == null)
            {
                throw new System.ArgumentNullException(nameof(pBuffer));
            }

            if (index < 0)
            {
                throw new System.ArgumentOutOfRangeException("index", string.Format(System.Globalization.CultureInfo.CurrentCulture, Visa.Resources.BufferIndexOutOfRange, index));
            }

            VisaUtility.CheckArrayCount(count);
        }

        /// <summary>
        /// Validates that the specified array count is positive and within the 32-bit limitation.
        /// </summary>
        /// <param name="count">The array count to validate.</param>
        internal static void CheckArrayCount(long count)
        {
            if (count < 0)
            {
                throw new System.ArgumentOutOfRangeException("count", string.Format(System.Globalization.CultureInfo.CurrentCulture, Visa.Resources.BufferCountOutOfRange, count));
            }

            if (count > int.MaxValue)
            {
                throw new System.ArgumentOutOfRangeException("count", string.Format(System.Globalization.CultureInfo.CurrentCulture, Visa.Resources.ArrayCountExceeds32BitLimitation, count));
            }
        }

        /// <summary>
        /// If a GPIB primary address is being used, this value is passed to specify that
        /// no secondary address is being used.
        /// </summary>
        internal static short NoSecondaryGpibAddress
        {
            get { return -1; }
        }

        internal static void ValidateArrayParameters<T>(T[] array, long offset, long count)
        {
            if (offset < 0)
                throw new System.ArgumentOutOfRangeException("offset", offset, "The value may not be negative.");

            if (offset > array.Length)
                throw new System.ArgumentOutOfRangeException("offset", offset, "The value may not be greater than the size of the array");

            if (count < 0)
                throw new System.ArgumentOutOfRangeException("count", count, "The value may not be negative.");

            if (count > (array.Length - offset))
                throw new System.ArgumentOutOfRangeException("count", count, "The value may not be greater than the size of the array minus the offset");
        }

        [SecurityCritical]
        [CLSCompliant(false)]
        internal unsafe static void ValidateArrayParameters(byte* array, long offset, long count)
        {
            if (offset < 0)
                throw new System.ArgumentOutOfRangeException("offset", offset, "The value may not be negative.");

            if (count < 0)
                throw new System.ArgumentOutOfRangeException("count", count, "The value may not be negative.");
        }

        /// <summary>
        /// Determines whether the specified resource name addresses a resource of the kind
        /// that is served by the specified session type.
        /// </summary>
        /// <param name="resourceName">The resource name to check.</param>
        /// <param name="sessionType">The session type the resource is meant for.</param>
        /// <returns><c>true</c> if the resource matches the session type; otherwise <c>false</c>.</returns>
        internal static bool IsResourceNameValidForSessionType(string resourceName, SessionType sessionType)
        {
            ResourceManager resourceManager = new ResourceManager();
            ParseResult parseResult;
            try
            {
                parseResult = resourceManager.Parse(resourceName);
            }
            finally
            {
                resourceManager.Dispose();
            }

            HardwareInterfaceType interfaceType = parseResult.InterfaceType;
            bool isGpib = (interfaceType == HardwareInterfaceType.Gpib) || (interfaceType == HardwareInterfaceType.GpibVxi);

            switch (parseResult.ResourceClass)
            {
                case "INSTR":
                    return (isGpib && sessionType == SessionType.GpibSession)
                        || (interfaceType == HardwareInterfaceType.Pxi && sessionType == SessionType.PxiSession)
                        || (interfaceType == HardwareInterfaceType.Serial && sessionType == SessionType.SerialSession)
                        || (interfaceType == HardwareInterfaceType.Tcp && sessionType == SessionType.TcpipSession)
                        || (interfaceType == HardwareInterfaceType.Usb && sessionType == SessionType.UsbSession)
                        || (interfaceType == HardwareInterfaceType.Vxi && sessionType == SessionType.VxiSession);

                case "INTFC":
                    return isGpib && sessionType == SessionType.GpibInterfaceSession;

                case "MEMACC":
                    return (interfaceType == HardwareInterfaceType.Pxi && sessionType == SessionType.PxiMemorySession)
                        || (interfaceType == HardwareInterfaceType.Vxi && sessionType == SessionType.VxiMemorySession);

                case "SOCKET":
                    return interfaceType == HardwareInterfaceType.Tcp && sessionType == SessionType.TcpipSocketSession;

                case "BACKPLANE":
                    return (interfaceType == HardwareInterfaceType.Pxi && sessionType == SessionType.PxiBackplaneSession)
                        || (interfaceType == HardwareInterfaceType.Vxi && sessionType == SessionType.VxiBackplaneSession);

                default:
                    return false;
            }
        }

        /// <summary>
        /// Resizes the specified array to the new size, keeping as many of the existing elements as fit.
        /// </summary>
        /// <param name="array">The array to resize; a new array is created when it is null.</param>
        /// <param name="newSize">The new number of elements.</param>
        internal static void ResizeArray<T>(ref T[] array, long newSize)
        {
            if (newSize < 0)
                throw new System.ArgumentOutOfRangeException("newSize");

            if (array == null)
            {
                array = new T[newSize];
            }
            else if (array.Length != newSize)
            {
                T[] resized = new T[newSize];
                System.Array.Copy(array, 0L, resized, 0L, System.Math.Min((long)array.Length, newSize));
                array = resized;
            }
        }

        private static bool _is64BitProcess = System.IntPtr.Size == 8;
    }
}
