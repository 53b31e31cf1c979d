/*
 * Base of DrariTixImplementation: the remote object the IO helper serves over .NET Remoting IPC. It declares
 * every call the helper answers and implements the client's contract, IIoCommunicationServer (ConnectionExpert.Server.Components.IO). Three calls are
 * declared there with other ref/out forms than the helper writes them (ViReadSTB, ViLock, VISACM_FindChosenHandler);
 * those forward explicitly.
 */
namespace Dorbelio.GartaLin.Connectivity.IOServer
{
    using ConnectionExpert.Native;
    using ConnectionExpert.Server.Components.IO;
    using System;
    using System.Text;

    /// <summary>
    /// Deriving from MarshalByRefObject makes remoting hand clients a proxy to the server-side
    /// instance instead of a serialized copy, and a concrete subclass supplies every abstract
    /// member. Interface members not forwarded explicitly at the bottom are met by the public
    /// abstract declarations with matching signatures. Changing a parameter's type or ref/out form
    /// here breaks that match and needs an explicit forward like the three below.
    /// </summary>
    public abstract class DrariTixInterface : MarshalByRefObject, IIoCommunicationServer
    {
        public abstract void SetUseKeysightVisa(Boolean useKeysightVisa);
        public abstract bool GetUseKeysightVisa();
        public abstract void Exit();
        public abstract bool Ready();
        public abstract Int32 SiclOpen(String siclAddress);
        public abstract Int32 SiclClose(Int32 id);
        public abstract Int32 SiclItimeout(Int32 id, Int32 timeoutval);
        public abstract Int32 SiclIlock(Int32 id);
        public abstract Int32 SiclIunlock(Int32 id);
        public abstract Int32 SiclIread(Int32 id, out String asciiResults, Int32 maxCount, ref Int32 reason);
        public abstract Int32 SiclIwrite(Int32 id, String dataToWrite, Int32 endi, ref Int32 actualCnt);
        /// <summary>
        /// The two SiclIcmd overloads differ only in the element type of the ref array, so the
        /// argument's compile-time type picks one. Because the array is passed by ref, the
        /// implementation may fill it or assign a new array, and the caller gets whichever array
        /// the parameter holds on return.
        /// </summary>
        public abstract Int32 SiclIcmd(Int32 id, Int32 docmd, ref Byte[] data);
        public abstract Int32 SiclIcmd(Int32 id, Int32 docmd, ref Int32[] data);
        public abstract Int32 SiclIgeterrno();
        public abstract String SiclIgeterrstr(Int32 errno);
        public abstract Int32 SiclIgetintftype(Int32 id, ref Int32 pdata);
        public abstract Int32 SiclIgetsesstype(Int32 id, ref Int32 pdata);
        public abstract Int32 SiclIgpibbusstatus(Int32 id, Int32 request, ref Int32 result);
        public abstract Int32 SiclIvxirminfo(Int32 id, Int32 laddr, ref Sicl.VxiInfo info);
        public abstract Int32 SiclIvxiwaitnormop(Int32 id);
        public abstract void Sicl_read_hw_info();
        public abstract Boolean GPIBSearchInitialize(Int32 id, out Int32 controllerAddress);
        public abstract void GPIBSearchUninitialize(Int32 id);
        public abstract Boolean GPIBDevFound(Int32 id, Int32 ctlrPrimAddr, Int32 primAddr, Int32 secAddr);
        public abstract Boolean VXIDevFound(Int32 id, Int32 logicalAddress);
        public abstract Int32 USBFindDevice(Int32 id, ref Byte [] findData);
        public abstract Boolean IsServerPresent(IPAddressEX ipAddressEX, IPAddressEX.LanProtocolEnum protocol, Int32 timeoutMilliSecs);
        public abstract Boolean IsInst0Present(IPAddressEX ipAddressEX);
        public abstract Int32 GetIdnString(String siclAddress, Int32 lockTimeoutMs, Int32 idnTimeoutMs, out String idnString);
        public abstract Int32 ViOpenDefaultRM(out Int32 session);
        public abstract Int32 ViOpen(Int32 sesn, String viDesc, Int32 mode, Int32 timeout, out Int32 vi);
        public abstract Int32 ViClose(Int32 vi);
        public abstract Int32 ViFlush(Int32 vi, Int16 mask);
        public abstract Int32 ViReadSTB(Int32 vi, ref Int16 status);
        public abstract Int32 ViClear(Int32 vi);
        /// <summary>
        /// Takes accessKey by ref where the interface uses out. Interface callers come through the
        /// explicit forward below, which always passes a freshly created builder.
        /// </summary>
        public abstract Int32 ViLock(Int32 vi, Int32 lockType, Int32 timeout, String requestedKey, ref StringBuilder accessKey);
        public abstract Int32 ViUnlock(Int32 vi);
        /// <summary>
        /// StringBuilder parameters carry text back: the implementation writes into the builder or
        /// assigns another one, and the caller reads the builder it holds after the call.
        /// </summary>
        public abstract Int32 ViFindRsrc(Int32 sesn, String expr, out Int32 vi, out Int32 retCount, ref StringBuilder desc);
        public abstract Int32 ViFindNext(Int32 vi, ref StringBuilder desc);
        public abstract Int32 ViParseRsrcEx(Int32 sesn, String desc, ref Int16 intfType, ref Int16 intfNum, ref StringBuilder rsrcClass, ref StringBuilder expandedUnaliasedName, ref StringBuilder aliasIfExists);
        /// <summary>
        /// The four ViGetAttribute overloads are chosen by the type of the value argument at
        /// compile time, so the caller picks the width (byte, short, int) or text form that fits
        /// the attribute; the three ViSetAttribute overloads are chosen the same way.
        /// </summary>
        public abstract Int32 ViGetAttribute(Int32 vi, Int32 attrName, out Byte attrValue);
        public abstract Int32 ViGetAttribute(Int32 vi, Int32 attrName, out Int16 attrValue);
        public abstract Int32 ViGetAttribute(Int32 vi, Int32 attrName, out Int32 attrValue);
        public abstract Int32 ViGetAttribute(Int32 vi, Int32 attrName, ref StringBuilder attrValue);
        public abstract Int32 ViSetAttribute(Int32 vi, Int32 attrName, Byte attrValue);
        public abstract Int32 ViSetAttribute(Int32 vi, Int32 attrName, Int16 attrValue);
        public abstract Int32 ViSetAttribute(Int32 vi, Int32 attrName, Int32 attrValue);
        public abstract Int32 ViGpibControlREN(Int32 vi, Int16 mode);
        public abstract Int32 ViRead(Int32 vi, ref Byte[] buffer, Int32 count, out Int32 retCount);
        public abstract Int32 ViRead(Int32 vi, out String asciiResults, Int32 maxCount);
        public abstract Int32 ViWrite(Int32 vi, Byte[] buffer, Int32 count, out Int32 retCount);
        public abstract Int32 ViPrintf(Int32 vi, String writeFmt);
        public abstract Int32 ViStatusDesc(Int32 vi, Int32 status, ref StringBuilder desc);
        public abstract Int32 VISACM_Initialize();
        public abstract Int32 VISACM_Close();
        public abstract Int32 VISACM_SetStoreConflictsOnly(Int16 storeConflicts);
        public abstract Int32 VISACM_GetStoreConflictsOnly(out Int16 conflictSetting);
        public abstract Int32 VISACM_GetConflictTableFilename(ref StringBuilder filename);
        public abstract Int32 VISACM_GetResourceCount(out Int32 numberRsrcs);
        public abstract Int32 VISACM_ClearResourceHandlersFromTable();
        public abstract Int32 VISACM_CreateHandler(Int16 interfaceType, Int16 interfaceNumber, String sessionType, String guid_SRM, Int16 conflictHandlerType, String comments);
        public abstract Int32 VISACM_DeleteHandler(Int16 interfaceType, Int16 interfaceNumber, String sessionType, String guid_SRM);
        public abstract Int32 VISACM_DeleteHandlerByGUID(String guid_SRM);
        public abstract Int32 VISACM_DeleteResourceByIndex(Int32 resourceIndex);
        /// <summary>
        /// Takes guid_SRM by value while the interface passes it by ref, so interface calls arrive
        /// through the explicit forward at the bottom. The implementation can write into the
        /// builder it is given but cannot hand back a different instance.
        /// </summary>
        public abstract Int32 VISACM_FindChosenHandler(Int16 interfaceType, Int16 interfaceNumber, String sessionType, StringBuilder guid_SRM, out Int16 conflictHandlerType);
        public abstract Int32 VISACM_QueryResource(Int32 resourceIndex, out Int16 interfaceType, out Int16 interfaceNumber, ref StringBuilder sessionType, out Int16 numHandlers);
        public abstract Int32 VISACM_QueryResourceHandler(Int32 resourceIndex, Int32 handlerIndex, ref StringBuilder guid_SRM, out Int16 conflictHandlerType, ref StringBuilder comments);
        public abstract Int32 VISACM_GetVisaPreferred(ref StringBuilder guid_SRM);
        public abstract Int32 VISACM_SetVisaPreferred(String guid_SRM);
        public abstract Int32 VISACM_GetInstalledVisaCount(out Int32 numberOfVisas);
        public abstract Int32 VISACM_GetInstalledVisa(Int32 index, out Int16 vendorID, ref StringBuilder guid_SRM, ref StringBuilder visaPathLocation, ref StringBuilder visaFriendlyName, ref StringBuilder comments);
        public abstract Int32 VISACM_GetVisaEnabled(String guid_SRM, out Int16 enabled);
        public abstract Int32 VISACM_SetVisaEnabled(String guid_SRM, Int16 enabled);
        public abstract Int32 VISACM_FlushConflictFile(Int16 behavior, out Int16 fileOnDiskWasNewer);
        public abstract Int32 VISACM_GetIsDirty(out Int16 isDirty);
        public abstract Int32 VISACM_ReloadFile();
        public abstract Int32 VISACM_ClearEntireTable();

        /// <summary>
        /// The interface declares status as out but the abstract method takes it by ref, and C#
        /// requires a ref argument to be definitely assigned first, hence the zero. If the
        /// implementation leaves status untouched, the caller reads 0.
        /// </summary>
        int IIoCommunicationServer.ViReadSTB(int vi, out short status)
        {
            status = 0;
            return ViReadSTB(vi, ref status);
        }

        /// <summary>
        /// Out parameters arrive unassigned, so a builder with initial capacity 256 is created
        /// before the ref call. StringBuilder grows past that capacity when more text is appended.
        /// If the implementation assigns a different instance, the caller receives that one.
        /// </summary>
        int IIoCommunicationServer.ViLock(int vi, int lockType, int timeout, string requestedKey, out StringBuilder accessKey)
        {
            accessKey = new StringBuilder(256);
            return ViLock(vi, lockType, timeout, requestedKey, ref accessKey);
        }

        /// <summary>
        /// The caller's current builder is handed on unchanged, so text the implementation writes
        /// into it is what the caller sees. The ref is never reassigned, so the caller's variable
        /// still points at the same instance, and a null builder reaches the implementation as
        /// null.
        /// </summary>
        int IIoCommunicationServer.VISACM_FindChosenHandler(short interfaceType, short interfaceNumber, string sessionType, ref StringBuilder guid_SRM, out short conflictHandlerType)
        {
            return VISACM_FindChosenHandler(interfaceType, interfaceNumber, sessionType, guid_SRM, out conflictHandlerType);
        }
    }
}
