/*
 * P/Invoke declarations of the VISA C API (viOpenDefaultRM ... viStatusDesc) for the primary VISA
 * (class Visa) and for the vendor's own VISA (class KtVisa). Both expose the same entry points; the
 * callers pick one by the "use Keysight VISA" setting or the process bitness. Sessions are 32-bit
 * handles (ViSession). viRead(string) and the typed viGet/viSetAttribute overloads are thin managed
 * wrappers over the single native entry point.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ConnectionExpert.Native
{
    /// <summary>
    /// Declarations bound to visa32.dll. Every int result is a VISA status: 0 means success, a
    /// positive value means success with a warning, and a negative value (high bit set) means an
    /// error. VisaBase.StatusToString turns it into its name.
    /// </summary>
    public static class Visa
    {
        private const string Dll = "visa32.dll";

        /// <summary>
        /// The resource-manager session returned here is the sesn argument of viOpen, viFindRsrc
        /// and viParseRsrc. Closing it with viClose also ends the sessions opened through it.
        /// </summary>
        [DllImport(Dll)] public static extern int viOpenDefaultRM(out int session);
        /// <summary>
        /// mode takes an access mode such as VI_NO_LOCK or VI_EXCLUSIVE_LOCK. timeout is in
        /// milliseconds and applies only to waiting for a requested lock.
        /// </summary>
        [DllImport(Dll)] public static extern int viOpen(int sesn, string viDesc, int mode, int timeout, out int vi);
        [DllImport(Dll)] public static extern int viClose(int vi);
        [DllImport(Dll)] public static extern int viClear(int vi);
        [DllImport(Dll)] public static extern int viFlush(int vi, short mask);
        [DllImport(Dll)] public static extern int viReadSTB(int vi, ref short status);
        /// <summary>
        /// The library fills the StringBuilder outputs here and in viFindRsrc, viFindNext,
        /// viParseRsrcEx and viStatusDesc in place. Each builder needs capacity for the text, which
        /// the VISA rule sets at VI_FIND_BUFLEN (256) characters.
        /// </summary>
        [DllImport(Dll)] public static extern int viLock(int vi, int lockType, int timeout, string requestedKey, StringBuilder accessKey);
        [DllImport(Dll)] public static extern int viUnlock(int vi);
        /// <summary>
        /// retCount is the number of matches and desc holds the first one. viFindNext returns the
        /// others, one per call. vi is a find list that is closed with viClose.
        /// </summary>
        [DllImport(Dll)] public static extern int viFindRsrc(int sesn, string expr, out int vi, out int retCount, StringBuilder desc);
        [DllImport(Dll)] public static extern int viFindNext(int vi, StringBuilder desc);
        [DllImport(Dll)] public static extern int viParseRsrc(int sesn, string desc, ref short intfType, ref short intfNum);
        [DllImport(Dll)] public static extern int viParseRsrcEx(int sesn, string desc, ref short intfType, ref short intfNum, StringBuilder rsrcClass, StringBuilder expandedUnaliasedName, StringBuilder aliasIfExists);
        [DllImport(Dll)] public static extern int viGpibControlREN(int vi, short mode);
        /// <summary>
        /// A full buffer is not an error: the status can be the positive VI_SUCCESS_MAX_CNT,
        /// meaning more data may follow.
        /// </summary>
        [DllImport(Dll)] public static extern int viRead(int vi, byte[] buffer, int count, out int retCount);
        [DllImport(Dll)] public static extern int viWrite(int vi, byte[] buffer, int count, out int retCount);
        /// <summary>
        /// writeFmt is a VISA format string passed with no arguments, so a literal percent sign in
        /// the text must be written as %%.
        /// </summary>
        [DllImport(Dll)] public static extern int viPrintf(int vi, string writeFmt);
        [DllImport(Dll)] public static extern int viStatusDesc(int vi, int status, StringBuilder desc);
        // ViAttrState is pointer sized; attribute values are read into a buffer large enough for any attribute.
        [DllImport(Dll, EntryPoint = "viSetAttribute")] private static extern int viSetAttributeNative(int vi, int attrName, IntPtr attrValue);
        [DllImport(Dll, EntryPoint = "viGetAttribute")] private static extern int viGetAttributeNative(int vi, int attrName, byte[] attrValue);

        /// <summary>
        /// The byte is zero-extended into the pointer-sized ViAttrState.
        /// </summary>
        public static int viSetAttribute(int vi, int attrName, byte attrValue) => viSetAttributeNative(vi, attrName, new IntPtr(attrValue));
        /// <summary>
        /// Going through ushort keeps negative shorts from sign-extending: -1 becomes 0xFFFF rather
        /// than an all-ones pointer.
        /// </summary>
        public static int viSetAttribute(int vi, int attrName, short attrValue) => viSetAttributeNative(vi, attrName, new IntPtr((ushort)attrValue));
        /// <summary>
        /// Going through uint and then long zero-extends in 64-bit processes: -1 becomes 0xFFFFFFFF
        /// rather than 0xFFFFFFFFFFFFFFFF.
        /// </summary>
        public static int viSetAttribute(int vi, int attrName, int attrValue) => viSetAttributeNative(vi, attrName, new IntPtr((long)(uint)attrValue));

        public static int viGetAttribute(int vi, int attrName, out byte attrValue)
        {
            // The fresh 256-byte buffer starts zeroed, so the value read is 0 when the library
            // writes nothing. The status is returned unchecked.
            var buffer = new byte[VisaConstants.VI_FIND_BUFLEN];
            int status = viGetAttributeNative(vi, attrName, buffer);
            attrValue = buffer[0];
            return status;
        }

        public static int viGetAttribute(int vi, int attrName, out short attrValue)
        {
            var buffer = new byte[VisaConstants.VI_FIND_BUFLEN];
            int status = viGetAttributeNative(vi, attrName, buffer);
            // BitConverter reads in the machine's byte order, which on little-endian Windows takes
            // the low-order bytes the library wrote first.
            attrValue = BitConverter.ToInt16(buffer, 0);
            return status;
        }

        public static int viGetAttribute(int vi, int attrName, out int attrValue)
        {
            var buffer = new byte[VisaConstants.VI_FIND_BUFLEN];
            int status = viGetAttributeNative(vi, attrName, buffer);
            attrValue = BitConverter.ToInt32(buffer, 0);
            return status;
        }

        public static int viGetAttribute(int vi, int attrName, StringBuilder attrValue)
        {
            var buffer = new byte[VisaConstants.VI_FIND_BUFLEN];
            int status = viGetAttributeNative(vi, attrName, buffer);
            // The builder is cleared and then receives the text up to the first zero byte.
            attrValue.Length = 0;
            attrValue.Append(VisaConstants.CString(buffer, buffer.Length));
            return status;
        }

        /// <summary>Reads up to maxCount bytes and returns them as text.</summary>
        public static int viRead(int vi, out string asciiResults, int maxCount)
        {
            // A negative maxCount becomes an empty buffer, so the read asks for 0 bytes.
            var buffer = new byte[Math.Max(maxCount, 0)];
            int retCount;
            int status = viRead(vi, buffer, buffer.Length, out retCount);
            // retCount is clamped to the range 0 to the buffer length. ASCII decoding turns any
            // byte above 0x7F into '?'.
            asciiResults = Encoding.ASCII.GetString(buffer, 0, Math.Max(0, Math.Min(retCount, buffer.Length)));
            return status;
        }
    }

    /// <summary>
    /// Same members as Visa, line for line, with the same attribute widening and 256-byte buffers,
    /// but bound to ktvisa32.dll.
    /// </summary>
    public static class KtVisa
    {
        private const string Dll = "ktvisa32.dll";

        [DllImport(Dll)] public static extern int viOpenDefaultRM(out int session);
        [DllImport(Dll)] public static extern int viOpen(int sesn, string viDesc, int mode, int timeout, out int vi);
        [DllImport(Dll)] public static extern int viClose(int vi);
        [DllImport(Dll)] public static extern int viClear(int vi);
        [DllImport(Dll)] public static extern int viFlush(int vi, short mask);
        [DllImport(Dll)] public static extern int viReadSTB(int vi, ref short status);
        [DllImport(Dll)] public static extern int viLock(int vi, int lockType, int timeout, string requestedKey, StringBuilder accessKey);
        [DllImport(Dll)] public static extern int viUnlock(int vi);
        [DllImport(Dll)] public static extern int viFindRsrc(int sesn, string expr, out int vi, out int retCount, StringBuilder desc);
        [DllImport(Dll)] public static extern int viFindNext(int vi, StringBuilder desc);
        [DllImport(Dll)] public static extern int viParseRsrc(int sesn, string desc, ref short intfType, ref short intfNum);
        [DllImport(Dll)] public static extern int viParseRsrcEx(int sesn, string desc, ref short intfType, ref short intfNum, StringBuilder rsrcClass, StringBuilder expandedUnaliasedName, StringBuilder aliasIfExists);
        [DllImport(Dll)] public static extern int viGpibControlREN(int vi, short mode);
        [DllImport(Dll)] public static extern int viRead(int vi, byte[] buffer, int count, out int retCount);
        [DllImport(Dll)] public static extern int viWrite(int vi, byte[] buffer, int count, out int retCount);
        [DllImport(Dll)] public static extern int viPrintf(int vi, string writeFmt);
        [DllImport(Dll)] public static extern int viStatusDesc(int vi, int status, StringBuilder desc);
        // ViAttrState is pointer sized; attribute values are read into a buffer large enough for any attribute.
        [DllImport(Dll, EntryPoint = "viSetAttribute")] private static extern int viSetAttributeNative(int vi, int attrName, IntPtr attrValue);
        [DllImport(Dll, EntryPoint = "viGetAttribute")] private static extern int viGetAttributeNative(int vi, int attrName, byte[] attrValue);

        public static int viSetAttribute(int vi, int attrName, byte attrValue) => viSetAttributeNative(vi, attrName, new IntPtr(attrValue));
        public static int viSetAttribute(int vi, int attrName, short attrValue) => viSetAttributeNative(vi, attrName, new IntPtr((ushort)attrValue));
        public static int viSetAttribute(int vi, int attrName, int attrValue) => viSetAttributeNative(vi, attrName, new IntPtr((long)(uint)attrValue));

        public static int viGetAttribute(int vi, int attrName, out byte attrValue)
        {
            var buffer = new byte[VisaConstants.VI_FIND_BUFLEN];
            int status = viGetAttributeNative(vi, attrName, buffer);
            attrValue = buffer[0];
            return status;
        }

        public static int viGetAttribute(int vi, int attrName, out short attrValue)
        {
            var buffer = new byte[VisaConstants.VI_FIND_BUFLEN];
            int status = viGetAttributeNative(vi, attrName, buffer);
            attrValue = BitConverter.ToInt16(buffer, 0);
            return status;
        }

        public static int viGetAttribute(int vi, int attrName, out int attrValue)
        {
            var buffer = new byte[VisaConstants.VI_FIND_BUFLEN];
            int status = viGetAttributeNative(vi, attrName, buffer);
            attrValue = BitConverter.ToInt32(buffer, 0);
            return status;
        }

        public static int viGetAttribute(int vi, int attrName, StringBuilder attrValue)
        {
            var buffer = new byte[VisaConstants.VI_FIND_BUFLEN];
            int status = viGetAttributeNative(vi, attrName, buffer);
            attrValue.Length = 0;
            attrValue.Append(VisaConstants.CString(buffer, buffer.Length));
            return status;
        }

        /// <summary>Reads up to maxCount bytes and returns them as text.</summary>
        public static int viRead(int vi, out string asciiResults, int maxCount)
        {
            // A negative maxCount gives an empty buffer, and the decoded length is clamped to what
            // was actually returned.
            var buffer = new byte[Math.Max(maxCount, 0)];
            int retCount;
            int status = viRead(vi, buffer, buffer.Length, out retCount);
            asciiResults = Encoding.ASCII.GetString(buffer, 0, Math.Max(0, Math.Min(retCount, buffer.Length)));
            return status;
        }
    }
}
