/*
 * VISA constants (status codes, access modes, lock types, attribute ids) with the values of the VISA
 * specification, under the several names the callers use, and VisaBase.StatusToString, which turns a
 * status code into its VISA name.
 */
using System.Collections.Generic;
using System.Text;

namespace ConnectionExpert.Native
{
    /// <summary>
    /// VISA values under their specification names, shared by the Visa and KtVisa wrappers and by
    /// the callers.
    /// </summary>
    public static class VisaConstants
    {
        public const int VI_SUCCESS = 0;
        public const int VI_NULL = 0;
        public const int VI_NO_LOCK = 0;
        public const int VI_EXCLUSIVE_LOCK = 1;
        public const int VI_SHARED_LOCK = 2;
        /// <summary>
        /// 256 is also the buffer size the wrappers use for every attribute read and the length
        /// CString scans.
        /// </summary>
        public const int VI_FIND_BUFLEN = 256;
        public const int VI_ATTR_TMO_VALUE = 0x3FFF001A;
        /// <summary>
        /// unchecked is needed because these codes exceed int.MaxValue. As an int they are
        /// negative, which is how an error status fails a status &gt;= VI_SUCCESS test.
        /// </summary>
        public const int VI_ATTR_TCPIP_ADDR = unchecked((int)0xBFFF0195);
        public const int VI_ERROR_SYSTEM_ERROR = unchecked((int)0xBFFF0000);
        public const int VI_ERROR_IO = unchecked((int)0xBFFF003E);

        /// <summary>
        /// Decodes ASCII up to the first zero byte, up to max bytes or up to the buffer's end,
        /// whichever comes first. For example, bytes 41 42 00 43 give "AB", and a buffer with no
        /// zero byte is decoded whole.
        /// </summary>
        internal static string CString(byte[] buffer, int max)
        {
            int n = 0;
            while (n < max && n < buffer.Length && buffer[n] != 0) n++;
            return Encoding.ASCII.GetString(buffer, 0, n);
        }
    }

    /// <summary>
    /// Aliases under the names different callers use. Each one resolves to a VisaConstants value,
    /// so every number is defined in one place.
    /// </summary>
    public static class VisaStatus { public const int Success = VisaConstants.VI_SUCCESS; }
    public static class VisaStatusCode { public const int VI_SUCCESS = VisaConstants.VI_SUCCESS; }
    public static class VisaAccessMode { public const int None = VisaConstants.VI_NO_LOCK; }
    public static class AccessModes { public const int VI_NULL = VisaConstants.VI_NULL; }
    public static class AccessMode { public const int NO_LOCK = VisaConstants.VI_NO_LOCK; }
    public static class Lock { public const int EXCLUSIVE_LOCK = VisaConstants.VI_EXCLUSIVE_LOCK; public const int SHARED_LOCK = VisaConstants.VI_SHARED_LOCK; }
    public static class VisaNative { public const int VI_ATTR_TMO_VALUE = VisaConstants.VI_ATTR_TMO_VALUE; }
    public static class VisaAttribute { public const int VI_ATTR_TMO_VALUE = VisaConstants.VI_ATTR_TMO_VALUE; public const int AttrTcpipAddr = VisaConstants.VI_ATTR_TCPIP_ADDR; }
    public static class VisaAttributes { public const int VI_ATTR_TMO_VALUE = VisaConstants.VI_ATTR_TMO_VALUE; }
    public static class GpibAttributes { public const int ATTR_TMO_VALUE = VisaConstants.VI_ATTR_TMO_VALUE; }

    /// <summary>
    /// The enums take VisaConstants values, so they can be cast to and from the int statuses and
    /// modes the native calls use.
    /// </summary>
    public class VisaBase
    {
        /// <summary>
        /// OtherError shares its value with VI_ERROR_SYSTEM_ERROR, so casting either way between
        /// the two is exact.
        /// </summary>
        public enum Status { Success = VisaConstants.VI_SUCCESS, OtherError = VisaConstants.VI_ERROR_SYSTEM_ERROR }

        public enum AccessModes { None = VisaConstants.VI_NO_LOCK, ExclusiveLock = VisaConstants.VI_EXCLUSIVE_LOCK, SharedLock = VisaConstants.VI_SHARED_LOCK }

        public enum Attributes { TmoValue = VisaConstants.VI_ATTR_TMO_VALUE }

        /// <summary>
        /// Keyed by uint so that codes above int.MaxValue can be written as plain hexadecimal
        /// literals. StatusToString casts each status to uint before the look-up.
        /// </summary>
        private static readonly Dictionary<uint, string> StatusNames = new Dictionary<uint, string>
        {
            { 0x00000000, "VI_SUCCESS" }, { 0x3FFF0002, "VI_SUCCESS_EVENT_EN" }, { 0x3FFF0003, "VI_SUCCESS_EVENT_DIS" },
            { 0x3FFF0004, "VI_SUCCESS_QUEUE_EMPTY" }, { 0x3FFF0005, "VI_SUCCESS_TERM_CHAR" }, { 0x3FFF0006, "VI_SUCCESS_MAX_CNT" },
            { 0x3FFF000C, "VI_WARN_QUEUE_OVERFLOW" }, { 0x3FFF0077, "VI_WARN_CONFIG_NLOADED" }, { 0x3FFF007D, "VI_SUCCESS_DEV_NPRESENT" },
            { 0x3FFF007E, "VI_SUCCESS_TRIG_MAPPED" }, { 0x3FFF0080, "VI_SUCCESS_QUEUE_NEMPTY" }, { 0x3FFF0082, "VI_WARN_NULL_OBJECT" },
            { 0x3FFF0084, "VI_WARN_NSUP_ATTR_STATE" }, { 0x3FFF0085, "VI_WARN_UNKNOWN_STATUS" }, { 0x3FFF0088, "VI_WARN_NSUP_BUF" },
            { 0x3FFF0098, "VI_SUCCESS_NCHAIN" }, { 0x3FFF0099, "VI_SUCCESS_NESTED_SHARED" }, { 0x3FFF009A, "VI_SUCCESS_NESTED_EXCLUSIVE" },
            { 0x3FFF009B, "VI_SUCCESS_SYNC" }, { 0x3FFF00A9, "VI_WARN_EXT_FUNC_NIMPL" },
            { 0xBFFF0000, "VI_ERROR_SYSTEM_ERROR" }, { 0xBFFF000E, "VI_ERROR_INV_OBJECT" }, { 0xBFFF000F, "VI_ERROR_RSRC_LOCKED" },
            { 0xBFFF0010, "VI_ERROR_INV_EXPR" }, { 0xBFFF0011, "VI_ERROR_RSRC_NFOUND" }, { 0xBFFF0012, "VI_ERROR_INV_RSRC_NAME" },
            { 0xBFFF0013, "VI_ERROR_INV_ACC_MODE" }, { 0xBFFF0015, "VI_ERROR_TMO" }, { 0xBFFF0016, "VI_ERROR_CLOSING_FAILED" },
            { 0xBFFF001D, "VI_ERROR_NSUP_ATTR" }, { 0xBFFF001E, "VI_ERROR_NSUP_ATTR_STATE" }, { 0xBFFF001F, "VI_ERROR_ATTR_READONLY" },
            { 0xBFFF0020, "VI_ERROR_INV_LOCK_TYPE" }, { 0xBFFF0021, "VI_ERROR_INV_ACCESS_KEY" }, { 0xBFFF0026, "VI_ERROR_INV_EVENT" },
            { 0xBFFF0027, "VI_ERROR_INV_MECH" }, { 0xBFFF0028, "VI_ERROR_HNDLR_NINSTALLED" }, { 0xBFFF0029, "VI_ERROR_INV_HNDLR_REF" },
            { 0xBFFF002A, "VI_ERROR_INV_CONTEXT" }, { 0xBFFF002D, "VI_ERROR_QUEUE_OVERFLOW" }, { 0xBFFF002F, "VI_ERROR_NENABLED" },
            { 0xBFFF0030, "VI_ERROR_ABORT" }, { 0xBFFF0034, "VI_ERROR_RAW_WR_PROT_VIOL" }, { 0xBFFF0035, "VI_ERROR_RAW_RD_PROT_VIOL" },
            { 0xBFFF0036, "VI_ERROR_OUTP_PROT_VIOL" }, { 0xBFFF0037, "VI_ERROR_INP_PROT_VIOL" }, { 0xBFFF0038, "VI_ERROR_BERR" },
            { 0xBFFF0039, "VI_ERROR_IN_PROGRESS" }, { 0xBFFF003A, "VI_ERROR_INV_SETUP" }, { 0xBFFF003B, "VI_ERROR_QUEUE_ERROR" },
            { 0xBFFF003C, "VI_ERROR_ALLOC" }, { 0xBFFF003D, "VI_ERROR_INV_MASK" }, { 0xBFFF003E, "VI_ERROR_IO" },
            { 0xBFFF003F, "VI_ERROR_INV_FMT" }, { 0xBFFF0041, "VI_ERROR_NSUP_FMT" }, { 0xBFFF0042, "VI_ERROR_LINE_IN_USE" },
            { 0xBFFF0046, "VI_ERROR_NSUP_MODE" }, { 0xBFFF004A, "VI_ERROR_SRQ_NOCCURRED" }, { 0xBFFF004E, "VI_ERROR_INV_SPACE" },
            { 0xBFFF0051, "VI_ERROR_INV_OFFSET" }, { 0xBFFF0052, "VI_ERROR_INV_WIDTH" }, { 0xBFFF0054, "VI_ERROR_NSUP_OFFSET" },
            { 0xBFFF0055, "VI_ERROR_NSUP_VAR_WIDTH" }, { 0xBFFF0057, "VI_ERROR_WINDOW_NMAPPED" }, { 0xBFFF0059, "VI_ERROR_RESP_PENDING" },
            { 0xBFFF005F, "VI_ERROR_NLISTENERS" }, { 0xBFFF0060, "VI_ERROR_NCIC" }, { 0xBFFF0061, "VI_ERROR_NSYS_CNTLR" },
            { 0xBFFF0067, "VI_ERROR_NSUP_OPER" }, { 0xBFFF0068, "VI_ERROR_INTR_PENDING" }, { 0xBFFF006A, "VI_ERROR_ASRL_PARITY" },
            { 0xBFFF006B, "VI_ERROR_ASRL_FRAMING" }, { 0xBFFF006C, "VI_ERROR_ASRL_OVERRUN" }, { 0xBFFF006E, "VI_ERROR_TRIG_NMAPPED" },
            { 0xBFFF0070, "VI_ERROR_NSUP_ALIGN_OFFSET" }, { 0xBFFF0071, "VI_ERROR_USER_BUF" }, { 0xBFFF0072, "VI_ERROR_RSRC_BUSY" },
            { 0xBFFF0076, "VI_ERROR_NSUP_WIDTH" }, { 0xBFFF0078, "VI_ERROR_INV_PARAMETER" }, { 0xBFFF0079, "VI_ERROR_INV_PROT" },
            { 0xBFFF007B, "VI_ERROR_INV_SIZE" }, { 0xBFFF0080, "VI_ERROR_WINDOW_MAPPED" }, { 0xBFFF0081, "VI_ERROR_NIMPL_OPER" },
            { 0xBFFF0083, "VI_ERROR_INV_LENGTH" }, { 0xBFFF0091, "VI_ERROR_INV_MODE" }, { 0xBFFF009C, "VI_ERROR_SESN_NLOCKED" },
            { 0xBFFF009D, "VI_ERROR_MEM_NSHARED" }, { 0xBFFF009E, "VI_ERROR_LIBRARY_NFOUND" }, { 0xBFFF009F, "VI_ERROR_NSUP_INTR" },
            { 0xBFFF00A0, "VI_ERROR_INV_LINE" }, { 0xBFFF00A1, "VI_ERROR_FILE_ACCESS" }, { 0xBFFF00A2, "VI_ERROR_FILE_IO" },
            { 0xBFFF00A3, "VI_ERROR_NSUP_LINE" }, { 0xBFFF00A4, "VI_ERROR_NSUP_MECH" }, { 0xBFFF00A5, "VI_ERROR_INTF_NUM_NCONFIG" },
            { 0xBFFF00A6, "VI_ERROR_CONN_LOST" }, { 0xBFFF00A7, "VI_ERROR_MACHINE_NAVAIL" }, { 0xBFFF00A8, "VI_ERROR_NPERMISSION" },
        };

        /// <summary>The VISA name of a status code, or its hexadecimal value when the code is not a standard one.</summary>
        public static string StatusToString(int status)
        {
            string name;
            // unchecked keeps a negative status from failing the cast: VI_ERROR_TMO, negative as
            // an int, becomes 0xBFFF0015 and is found. An unknown code is formatted as the eight
            // hex digits of its two's-complement form, so -1 gives "0xFFFFFFFF".
            return StatusNames.TryGetValue(unchecked((uint)status), out name) ? name : string.Format("0x{0:X8}", status);
        }
    }
}
