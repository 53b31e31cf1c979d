/*
 * Declares the instrument IO surface the server calls through. VISA calls, SICL calls with their
 * GPIB, VXI and USB search helpers, and VISA conflict-manager calls each get their own interface,
 * and IIORemoteClient joins them with setup members and IDisposable. A factory hands clients out
 * and takes them back through UngetRemoteClient. Extension methods let callers written against ref
 * parameters or a uint attribute id reach the out and int members. The enums and constants hold
 * VISA and SICL codes that callers compare statuses and attributes against.
 */
using System;
using System.Text;

namespace ConnectionExpert.Server.Framework.IO
{
    /// <summary>
    /// VISA calls that an IO client forwards (ConnectionExpert.Server.Components.IO's IORemoteClient and IOLocalClient implement it).
    /// </summary>
    public interface IVisaIo
    {
        void SetUseKeysightVisa(bool useKeysightVisa);
        bool GetUseKeysightVisa();
        /// <summary>
        /// Status-returning members answer a VISA status as an int; compare it with a
        /// VisaStatusCodes value cast to int, where error codes are negative.
        /// </summary>
        int ViOpenDefaultRM(out int session);
        int ViOpen(int sesn, string viDesc, int mode, int timeout, out int vi);
        int ViClose(int vi);
        int ViFlush(int vi, short mask);
        int ViReadSTB(int vi, ref short status);
        int ViClear(int vi);
        /// <summary>
        /// StringBuilder arguments are passed by ref, so an implementation may fill the given
        /// instance or hand back another one; read the result from the variable after the call.
        /// </summary>
        int ViLock(int vi, int lockType, int timeout, string requestedKey, ref StringBuilder accessKey);
        int ViUnlock(int vi);
        int ViFindRsrc(int sesn, string expr, out int vi, out int retCount, ref StringBuilder desc);
        int ViFindNext(int vi, ref StringBuilder desc);
        int ViParseRsrcEx(int sesn, string desc, ref short intfType, ref short intfNum, ref StringBuilder rsrcClass, ref StringBuilder expandedUnaliasedName, ref StringBuilder aliasIfExists);
        int ViGetAttribute(int vi, int attrName, out byte attrValue);
        int ViGetAttribute(int vi, int attrName, out short attrValue);
        int ViGetAttribute(int vi, int attrName, out int attrValue);
        int ViGetAttribute(int vi, int attrName, ref StringBuilder attrValue);
        int ViSetAttribute(int vi, int attrName, byte attrValue);
        int ViSetAttribute(int vi, int attrName, short attrValue);
        int ViSetAttribute(int vi, int attrName, int attrValue);
        int ViGpibControlREN(int vi, short mode);
        /// <summary>
        /// The array is passed by ref so the implementation may replace it; read the data through
        /// the variable after the call, using retCount for how much was read.
        /// </summary>
        int ViRead(int vi, ref byte[] buffer, int count, out int retCount);
        int ViRead(int vi, out string asciiResults, int maxCount);
        int ViWrite(int vi, byte[] buffer, int count, out int retCount);
        int ViPrintf(int vi, string writeFmt);
        int ViStatusDesc(int vi, int status, ref StringBuilder desc);
    }

    /// <summary>
    /// SICL calls and the GPIB/VXI/USB search helpers an IO client forwards.
    /// </summary>
    public interface ISiclIo
    {
        int SiclOpen(string siclAddress);
        int SiclOpen(string siclAddress, TimeSpan timeout, out bool hasCompleted);
        int SiclClose(int id);
        int SiclItimeout(int id, int timeoutval);
        int SiclIcmd(int id, int docmd, ref byte[] data);
        int SiclIcmd(int id, int docmd, ref int[] data);
        int SiclIgeterrno();
        string SiclIgeterrstr(int errno);
        int SiclIgetintftype(int id, ref int pdata);
        int SiclIgetsesstype(int id, ref int pdata);
        int SiclIgpibbusstatus(int id, int request, ref int result);
        int SiclIvxiwaitnormop(int id);
        void Sicl_read_hw_info();
        bool GPIBSearchInitialize(int id, out int controllerAddress);
        void GPIBSearchUninitialize(int id);
        bool GPIBDevFound(int id, int ctlrPrimAddr, int primAddr, int secAddr);
        bool VXIDevFound(int id, int logicalAddress);
        int USBFindDevice(int id, ref byte[] findData);
    }

    /// <summary>
    /// VISA conflict-manager calls an IO client forwards.
    /// </summary>
    public interface IVisaConflictManagerIo
    {
        int VISACM_Initialize();
        int VISACM_Close();
        int VISACM_SetStoreConflictsOnly(short storeConflicts);
        int VISACM_GetStoreConflictsOnly(out short conflictSetting);
        int VISACM_GetConflictTableFilename(ref StringBuilder filename);
        int VISACM_GetResourceCount(out int numberRsrcs);
        int VISACM_ClearResourceHandlersFromTable();
        int VISACM_CreateHandler(short interfaceType, short interfaceNumber, string sessionType, string guid_SRM, short conflictHandlerType, string comments);
        int VISACM_DeleteHandler(short interfaceType, short interfaceNumber, string sessionType, string guid_SRM);
        int VISACM_DeleteHandlerByGUID(string guid_SRM);
        int VISACM_DeleteResourceByIndex(int resourceIndex);
        int VISACM_FindChosenHandler(short interfaceType, short interfaceNumber, string sessionType, ref StringBuilder guid_SRM, out short conflictHandlerType);
        int VISACM_QueryResource(int resourceIndex, out short interfaceType, out short interfaceNumber, ref StringBuilder sessionType, out short numHandlers);
        int VISACM_QueryResourceHandler(int resourceIndex, int handlerIndex, ref StringBuilder guid_SRM, out short conflictHandlerType, ref StringBuilder comments);
        int VISACM_GetVisaPreferred(ref StringBuilder guid_SRM);
        int VISACM_SetVisaPreferred(string guid_SRM);
        int VISACM_GetInstalledVisaCount(out int numberOfVisas);
        int VISACM_GetInstalledVisa(int index, out short vendorID, ref StringBuilder guid_SRM, ref StringBuilder visaPathLocation, ref StringBuilder visaFriendlyName, ref StringBuilder comments);
        int VISACM_GetVisaEnabled(string guid_SRM, out short enabled);
        int VISACM_SetVisaEnabled(string guid_SRM, short enabled);
        int VISACM_FlushConflictFile(short behavior, out short fileOnDiskWasNewer);
        int VISACM_GetIsDirty(out short isDirty);
        int VISACM_ReloadFile();
        int VISACM_ClearEntireTable();
    }

    /// <summary>
    /// A client that performs instrument IO (in the helper process, or locally).
    /// </summary>
    public interface IIORemoteClient : IVisaIo, ISiclIo, IVisaConflictManagerIo, IDisposable
    {
        /// <summary>
        /// One object serves every IO kind here: the three call groups plus Initialize, the setup
        /// properties and Dispose.
        /// </summary>
        void Initialize();
        bool UseKeysightVisa { get; set; }
        bool Force32Bit { get; set; }
        string PortName { get; }
    }

    /// <summary>
    /// Hands out IO clients; a client is given back with UngetRemoteClient.
    /// </summary>
    public interface IIORemoteClientFactory
    {
        /// <summary>
        /// Clients from both getters go back through the single UngetRemoteClient.
        /// </summary>
        IIORemoteClient GetRemoteKeysightVisaClient();
        IIORemoteClient GetRemoteVisaClient();
        void UngetRemoteClient(IIORemoteClient client);
    }

    /// <summary>
    /// Call forms the callers use that the client interfaces do not declare directly.
    /// </summary>
    public static class IoClientExtensions
    {
        /// <summary>
        /// Adapts a caller's ref variable onto the out member; whatever the variable held before
        /// the call is ignored and overwritten by the implementation's answer.
        /// </summary>
        public static bool GPIBSearchInitialize(this ISiclIo client, int id, ref int controllerAddress)
        {
            return client.GPIBSearchInitialize(id, out controllerAddress);
        }

        public static int ViSetAttribute(this IVisaIo client, int vi, uint attrName, int attrValue)
        {
            // unchecked keeps all 32 bits of the id, so an id above int.MaxValue, such as
            // 0xBFFF0001, arrives as the negative int with the same bit pattern instead of
            // throwing in a checked context.
            return client.ViSetAttribute(vi, unchecked((int)attrName), attrValue);
        }

        /// <summary>
        /// Like the wrapper above, this one and those below pass a ref variable on as out, so its
        /// incoming value is never read.
        /// </summary>
        public static int ViOpenDefaultRM(this IVisaIo client, ref int session)
        {
            return client.ViOpenDefaultRM(out session);
        }

        public static int ViOpen(this IVisaIo client, int sesn, string viDesc, int mode, int timeout, ref int vi)
        {
            return client.ViOpen(sesn, viDesc, mode, timeout, out vi);
        }

        public static int ViWrite(this IVisaIo client, int vi, byte[] buffer, int count, ref int retCount)
        {
            return client.ViWrite(vi, buffer, count, out retCount);
        }

        /// <summary>
        /// The buffer stays ref end to end, so a replaced array reaches the caller; only retCount
        /// is turned from ref into out.
        /// </summary>
        public static int ViRead(this IVisaIo client, int vi, ref byte[] buffer, int count, ref int retCount)
        {
            return client.ViRead(vi, ref buffer, count, out retCount);
        }

        public static int ViGetAttribute(this IVisaIo client, int vi, int attrName, ref short attrValue)
        {
            return client.ViGetAttribute(vi, attrName, out attrValue);
        }
    }

    /// <summary>
    /// VISA completion and error codes (values from the VISA specification).
    /// </summary>
    public enum VisaStatusCodes
    {
        /// <summary>
        /// Completion codes are zero or positive; error codes have the high bit set and are
        /// declared through unchecked casts, so their 32-bit patterns fit the int the VISA calls
        /// return.
        /// </summary>
        VI_SUCCESS = 0,
        VI_SUCCESS_TERM_CHAR = 0x3FFF0005,
        VI_SUCCESS_MAX_CNT = 0x3FFF0006,
        Err_Io_Timeout = unchecked((int)0xBFFF0015),
        Err_Handle_Closed = unchecked((int)0xBFFF000E),
        NOT_CONNECTED = unchecked((int)0xBFFF00A6),
    }

    /// <summary>
    /// VISA attribute ids, flags and names (values from the VISA specification).
    /// </summary>
    public static class VisaFunctionCodes
    {
        /// <summary>
        /// Attribute ids are int so they pass straight to ViGetAttribute and ViSetAttribute;
        /// VI_ATTR_RSRC_CLASS needs an unchecked cast because its pattern exceeds int.MaxValue.
        /// </summary>
        public const int VI_ATTR_TMO_VALUE = 0x3FFF001A;
        public const int VI_ATTR_TERMCHAR_EN = 0x3FFF0038;
        public const int VI_ATTR_RSRC_CLASS = unchecked((int)0xBFFF0001);
        public const int VI_ATTR_INTF_TYPE = 0x3FFF0171;
        public const int VI_ATTR_INTF_NUM = 0x3FFF0176;
        public const int VI_TEKVISA_EXT_ATTR = 0x0FFFFFFF;
        /// <summary>
        /// Interface-type values to compare with the intfType that ViParseRsrcEx reports or the
        /// value read through VI_ATTR_INTF_TYPE; the short results widen to int for the comparison.
        /// </summary>
        public const int VI_INTF_TCPIP = 6;
        public const int VI_INTF_VXI11 = 0x0F;
        /// <summary>
        /// A mask for ViFlush; being a constant within short's range, it converts implicitly to the
        /// short mask parameter.
        /// </summary>
        public const int VI_READ_BUF = 1;
        /// <summary>
        /// Resource class names to compare with the text read through VI_ATTR_RSRC_CLASS or the
        /// rsrcClass that ViParseRsrcEx fills.
        /// </summary>
        public const string VI_RSRCCLASS_INSTR = "INSTR";
        public const string VI_RSRCCLASS_SOCKET = "SOCKET";
    }

    /// <summary>SICL timeout specifiers for icmd.</summary>
    public enum SiclIoTimeoutSpec { SICL_ICMD_IFUTO = 0x2 }

    /// <summary>SICL session types.</summary>
    public enum SiclSessionType { SICL_SESSBUF = 0x3 }

    /// <summary>SICL interface types.</summary>
    public enum SiclInterfaceType { SICL_RPC = 0x6 }

    /// <summary>SICL find functions carried in the icmd buffer.</summary>
    public enum SiclIfcFunction { SICL_ISIC_CMD_FIND_OPEN1 = 1, SICL_ISIC_CMD_FIND_QUERY = 2, SICL_ISIC_CMD_FIND_CLOSE = 3 }

    /// <summary>SICL buffer commands for icmd.</summary>
    public enum SiclBufferCommand { SICL_ICMD_CMD_FIND = 32 }
}
