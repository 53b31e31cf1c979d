/*
 * The .NET Remoting contract of the IO helper
 * process, with the call forms IORemoteClient uses. The helper's remote object must implement it.
 */
using System.Text;

namespace ConnectionExpert.Server.Components.IO
{
    /// <summary>
    /// The remoting contract of the IO helper process (the object behind IORemoteClient.RemoteLibraryObject).
    /// </summary>
    public interface IIoCommunicationServer
    {
        /// <summary>
        /// The Sicl, Vi and VISACM members are carried out in the helper process, and most of them
        /// return a status code. The GPIB USB agent treats 0 from the SICL calls as success.
        /// </summary>
        bool Ready();
        /// <summary>
        /// HwConfigGpibUsb turns this on at the start of each of its SICL call sequences;
        /// GetUseKeysightVisa reads the setting back.
        /// </summary>
        void SetUseKeysightVisa(bool useKeysightVisa);
        bool GetUseKeysightVisa();
        /// <summary>
        /// Returns a session id, or 0 on failure; callers read the failure code with SiclIgeterrno
        /// right after the open.
        /// </summary>
        int SiclOpen(string siclAddress);
        int SiclClose(int id);
        int SiclItimeout(int id, int timeoutval);
        /// <summary>
        /// In both overloads the array is passed by ref. It carries the command's input and
        /// receives its output, so callers read results from the same array, as device discovery
        /// and presence checks do.
        /// </summary>
        int SiclIcmd(int id, int docmd, ref byte[] data);
        int SiclIcmd(int id, int docmd, ref int[] data);
        int SiclIgeterrno();
        string SiclIgeterrstr(int errno);
        int SiclIgetintftype(int id, ref int pdata);
        int SiclIgetsesstype(int id, ref int pdata);
        /// <summary>
        /// request selects what to query, result receives the answer, and the return value is the
        /// status.
        /// </summary>
        int SiclIgpibbusstatus(int id, int request, ref int result);
        int SiclIvxiwaitnormop(int id);
        void Sicl_read_hw_info();
        bool GPIBSearchInitialize(int id, out int controllerAddress);
        void GPIBSearchUninitialize(int id);
        bool GPIBDevFound(int id, int ctlrPrimAddr, int primAddr, int secAddr);
        bool VXIDevFound(int id, int logicalAddress);
        int USBFindDevice(int id, ref byte[] findData);
        /// <summary>
        /// These follow VISA's pattern of a status return plus out parameters: the resource manager
        /// session from ViOpenDefaultRM is what ViOpen opens instrument sessions from.
        /// </summary>
        int ViOpenDefaultRM(out int session);
        int ViOpen(int sesn, string viDesc, int mode, int timeout, out int vi);
        int ViClose(int vi);
        int ViFlush(int vi, short mask);
        int ViReadSTB(int vi, out short status);
        int ViClear(int vi);
        int ViLock(int vi, int lockType, int timeout, string requestedKey, out StringBuilder accessKey);
        int ViUnlock(int vi);
        /// <summary>
        /// ViFindRsrc returns a find handle, the match count and the first descriptor; ViFindNext
        /// fills desc with each further match.
        /// </summary>
        int ViFindRsrc(int sesn, string expr, out int vi, out int retCount, ref StringBuilder desc);
        int ViFindNext(int vi, ref StringBuilder desc);
        int ViParseRsrcEx(int sesn, string desc, ref short intfType, ref short intfNum, ref StringBuilder rsrcClass, ref StringBuilder expandedUnaliasedName, ref StringBuilder aliasIfExists);
        int ViGetAttribute(int vi, int attrName, out byte attrValue);
        int ViGetAttribute(int vi, int attrName, out short attrValue);
        int ViGetAttribute(int vi, int attrName, out int attrValue);
        /// <summary>
        /// Text results come back through StringBuilder parameters rather than return values.
        /// </summary>
        int ViGetAttribute(int vi, int attrName, ref StringBuilder attrValue);
        int ViSetAttribute(int vi, int attrName, byte attrValue);
        int ViSetAttribute(int vi, int attrName, short attrValue);
        int ViSetAttribute(int vi, int attrName, int attrValue);
        int ViGpibControlREN(int vi, short mode);
        /// <summary>
        /// There are two read forms: raw bytes into a buffer with the count actually read, or up to
        /// maxCount characters returned as text.
        /// </summary>
        int ViRead(int vi, ref byte[] buffer, int count, out int retCount);
        int ViRead(int vi, out string asciiResults, int maxCount);
        int ViWrite(int vi, byte[] buffer, int count, out int retCount);
        int ViPrintf(int vi, string writeFmt);
        int ViStatusDesc(int vi, int status, ref StringBuilder desc);
        /// <summary>
        /// Resource entries and installed VISA entries are addressed by int index alongside their
        /// count queries. VISA implementations are identified by a guid_SRM string.
        /// </summary>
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

}
