using System;
using System.Text;
using System.Threading;
using ConnectionExpert.Server.Framework.IO;
using ConnectionExpert.Native;

namespace ConnectionExpert.Server.Components.IO
{
    public sealed class IOLocalClient : IIORemoteClient, IDisposable, IVisaIo, ISiclIo, IVisaConflictManagerIo
    {
        #region Initialization and Cleanup

        public IOLocalClient()
        {
        }

        public void Initialize()
        {
        }

        public void Dispose()
        {
        }

        #endregion

        #region GPIB Support

        /// <summary>
        /// Check if GPIB device found
        /// </summary>
        /// <param name="id">SICL session ID</param>
        /// <param name="ctlrPrimAddr">Controller's primary number</param>
        /// <param name="primAddr">Primary number of device to find</param>
        /// <param name="secAddr">Secondary number of device to find, if there is one</param>
        public bool GPIBDevFound(int id, int ctlrPrimAddr, int primAddr, int secAddr)
        {
            byte[] local_command = new byte[5];
            int number_of_bytes;
            int return_value;

            int found = 0;

            if (id <= 0) return false;

            local_command[0] = 0x3f; /* UNT */
            local_command[1] = (byte)(0x40 + ctlrPrimAddr);   /* MLA to "controller's MLA" */
            local_command[2] = (byte)(0x20 + primAddr);  /*remote MTA */

            if (secAddr == -1)
            {
                local_command[3] = 0; /* empty */
                number_of_bytes = 3;
            }
            else
            {
                local_command[3] = (byte)(0x60 + secAddr);  /* secAddr assert */
                local_command[4] = 0; /* empty */
                number_of_bytes = 4;
            }

            return_value = Sicl.igpibsendcmd(id, local_command, number_of_bytes); /* send command bytes */

            if (return_value == 0)
            {
                return_value = Sicl.igpibatnctl(id, 0); /* make controller non-active */
            }

            if (return_value == 0)
            {
                return_value = Sicl.igpibbusstatus(id, 3, ref found);
            }

            if (return_value != 0)
                return false;

            return (found != 0) ? true : false;
        }

        /// <summary>
        /// Make sure we lock access to the GPIB bus and address before
        /// we search. Unlock when we're done. If either we can't get
        /// the lock, or we can't get the controller address, we don't
        /// search.
        /// </summary>
        /// <param name="id">session id to use</param>
        /// <param name="controllerAddress">to hold controller address</param>
        /// <returns>true if we should search, false otherwise</returns>
        public bool GPIBSearchInitialize(int id, out int controllerAddress)
        {
            bool shouldSearch = true;
            controllerAddress = -1;
            Sicl.itimeout(id, 4000); // wait up to 4 seconds for lock to succeed
            if (Sicl.ilock(id) != 0)
            {
                Sicl.itimeout(id, 2000); // back down to 2 seconds
                return false;
            }
            Sicl.itimeout(id, 2000); // back down to 2 seconds

            int found = 0;
            Sicl.igpibatnctl(id, 1); // make controller active
            Sicl.igpibbusstatus(id, 3, ref found);

            if (found == 0)
            {
                Sicl.iunlock(id);
                shouldSearch = false;
            }

            if (shouldSearch && (Sicl.igpibbusstatus(id, 8, ref controllerAddress) != 0))
            {
                Sicl.iunlock(id);
                shouldSearch = false;
            }
            controllerAddress &= 0x1F;
            return shouldSearch;
        }

        /// <summary>
        /// When we're finished searching, unlock access to the GPIB bus
        /// and address.
        /// </summary>
        /// <param name="id">session id to used</param>
        public void GPIBSearchUninitialize(int id)
        {
            Sicl.iunlock(id);
            Sicl.iclose(id);
        }

        #endregion

        #region Visa Support

        public string PortName { get { return ""; } }
        public bool UseKeysightVisa { get; set; }
        public bool Force32Bit { get; set; }

        #endregion

        #region USB

        public int USBFindDevice(int id, ref byte[] findData)
        {
            return Sicl.icmd(id, 32, findData);
        }
        #endregion


        public void SetUseKeysightVisa(bool useKeysightVisa)
        {
            UseKeysightVisa = useKeysightVisa;
        }

        public bool GetUseKeysightVisa()
        {
            return UseKeysightVisa;
        }

        /// <summary>
        /// Wrapper associated with viClear
        /// </summary>
        /// <param name="vi"></param>
        /// <returns></returns>
        public int ViClear(int vi)
        {
            if (!UseKeysightVisa)
                return Native.Visa.viClear(vi);
            else
                return KtVisa.viClear(vi);
        }

        /// <summary>
        /// Wrapper associated with viClose
        /// </summary>
        /// <param name="vi"></param>
        /// <returns></returns>
        public int ViClose(int vi)
		{
			if(!UseKeysightVisa)
				return Native.Visa.viClose(vi);
			else
				return KtVisa.viClose(vi);
		}

        /// <summary>
        /// Wrapper associated with viFlush
        /// </summary>
        /// <param name="vi"></param>
        /// <param name="mask"></param>
        /// <returns></returns>
        public int ViFlush(int vi, short mask)
		{
			if(!UseKeysightVisa)
				return Native.Visa.viFlush(vi, mask);
			else
				return KtVisa.viFlush(vi, mask);
		}

        /// <summary>
        /// Wrapper associated with ViReadSTB
        /// </summary>
        /// <param name="vi"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public int ViReadSTB(int vi, ref short status)
		{
			if(!UseKeysightVisa)
				return Native.Visa.viReadSTB(vi, ref status);
			else
				return KtVisa.viReadSTB(vi, ref status);
		}

        /// <summary>
        /// Wrapper associated with ViFindNext
        /// </summary>
        /// <param name="vi"></param>
        /// <param name="desc"></param>
        /// <returns></returns>
        public int ViFindNext(int vi, ref StringBuilder desc)
		{
			if(!UseKeysightVisa)
				return Native.Visa.viFindNext(vi, desc);
			else
				return KtVisa.viFindNext(vi, desc);
		}

        /// <summary>
        /// Wrapper associated with ViFindRsrc
        /// </summary>
        /// <param name="sesn"></param>
        /// <param name="expr"></param>
        /// <param name="vi"></param>
        /// <param name="retCount"></param>
        /// <param name="desc"></param>
        /// <returns></returns>
        public int ViFindRsrc(int sesn, string expr, out int vi, out int retCount, ref StringBuilder desc)
		{
			if(!UseKeysightVisa)
				return Native.Visa.viFindRsrc(sesn, expr, out vi, out retCount, desc);
			else
				return KtVisa.viFindRsrc(sesn, expr, out vi, out retCount, desc);
		}

        /// <summary>
        /// Wrapper associated with ViGetAttribute
        /// </summary>
        /// <param name="vi"></param>
        /// <param name="attrName"></param>
        /// <param name="attrValue"></param>
        /// <returns></returns>
        public int ViGetAttribute(int vi, int attrName, out Byte attrValue)
		{
			if(!UseKeysightVisa)
				return Native.Visa.viGetAttribute(vi, attrName, out attrValue);
			else
				return KtVisa.viGetAttribute(vi, attrName, out attrValue);
		}

        /// <summary>
        /// Wrapper associated with ViGetAttribute
        /// </summary>
        /// <param name="vi"></param>
        /// <param name="attrName"></param>
        /// <param name="attrValue"></param>
        /// <returns></returns>
        public int ViGetAttribute(int vi, int attrName, out short attrValue)
		{
			if(!UseKeysightVisa)
				return Native.Visa.viGetAttribute(vi, attrName, out attrValue);
			else
				return KtVisa.viGetAttribute(vi, attrName, out attrValue);
		}

        /// <summary>
        /// Wrapper associated with ViGetAttribute
        /// </summary>
        /// <param name="vi"></param>
        /// <param name="attrName"></param>
        /// <param name="attrValue"></param>
        /// <returns></returns>
        public int ViGetAttribute(int vi, int attrName, out int attrValue)
		{
			if(!UseKeysightVisa)
				return Native.Visa.viGetAttribute(vi, attrName, out attrValue);
			else
				return KtVisa.viGetAttribute(vi, attrName, out attrValue);
		}

        /// <summary>
        /// Wrapper associated with ViGetAttribute
        /// </summary>
        /// <param name="vi"></param>
        /// <param name="attrName"></param>
        /// <param name="attrValue"></param>
        /// <returns></returns>
        public int ViGetAttribute(int vi, int attrName, ref StringBuilder attrValue)
		{
			if(!UseKeysightVisa)
				return Native.Visa.viGetAttribute(vi, attrName, attrValue);
			else
				return KtVisa.viGetAttribute(vi, attrName, attrValue);
		}

        /// <summary>
        /// Wrapper associated with GpibControlREN
        /// </summary>
        /// <param name="vi"></param>
        /// <param name="mode"></param>
        /// <returns></returns>
        public int ViGpibControlREN(int vi, short mode)
		{
			if(!UseKeysightVisa)
				return Native.Visa.viGpibControlREN(vi, mode);
			else
				return KtVisa.viGpibControlREN(vi, mode);
		}

        /// <summary>
        /// Wrapper associated with ViLock
        /// </summary>
        /// <param name="vi"></param>
        /// <param name="lockType"></param>
        /// <param name="timeout"></param>
        /// <param name="requestedKey"></param>
        /// <param name="accessKey"></param>
        /// <returns></returns>
        public int ViLock(int vi, int lockType, int timeout, string requestedKey, ref StringBuilder accessKey)
		{
			if(!UseKeysightVisa)
				return Native.Visa.viLock(vi, lockType, timeout, requestedKey, accessKey);
			else
				return KtVisa.viLock(vi, lockType, timeout, requestedKey, accessKey);
		}

        /// <summary>
        /// Wrapper associated with ViOpen
        /// </summary>
        /// <param name="sesn"></param>
        /// <param name="viDesc"></param>
        /// <param name="mode"></param>
        /// <param name="timeout"></param>
        /// <param name="vi"></param>
        /// <returns></returns>
        public int ViOpen(int sesn, string viDesc, int mode, int timeout, out int vi)
		{
			if(!UseKeysightVisa)
				return Native.Visa.viOpen(sesn, viDesc, mode, timeout, out vi);
			else
				return KtVisa.viOpen(sesn, viDesc, mode, timeout, out vi); 
		}

        /// <summary>
        /// Wrapper associated with ViOpenDefaultRM
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public int ViOpenDefaultRM(out int session)
		{
			if(!UseKeysightVisa)
				return Native.Visa.viOpenDefaultRM(out session);
			else
				return KtVisa.viOpenDefaultRM(out session);
		}

        /// <summary>
        /// Wrapper associated with ViParseRsrcEx
        /// </summary>
        /// <param name="sesn"></param>
        /// <param name="desc"></param>
        /// <param name="intfType"></param>
        /// <param name="intfNum"></param>
        /// <param name="rsrcClass"></param>
        /// <param name="expandedUnaliasedName"></param>
        /// <param name="aliasIfExists"></param>
        /// <returns></returns>
        public int ViParseRsrcEx(int sesn, string desc, ref short intfType, ref short intfNum, ref StringBuilder rsrcClass, ref StringBuilder expandedUnaliasedName, ref StringBuilder aliasIfExists)
		{
			if(!UseKeysightVisa)
				return Native.Visa.viParseRsrcEx(sesn, desc, ref intfType, ref intfNum, rsrcClass, expandedUnaliasedName, aliasIfExists);
			else
				return KtVisa.viParseRsrcEx(sesn, desc, ref intfType, ref intfNum, rsrcClass, expandedUnaliasedName, aliasIfExists);
		}

        /// <summary>
        /// Wrapper associated with ViPrintf
        /// </summary>
        /// <param name="vi"></param>
        /// <param name="writeFmt"></param>
        /// <returns></returns>
        public int ViPrintf(int vi, string writeFmt)
		{
			if(!UseKeysightVisa)
				return Native.Visa.viPrintf(vi, writeFmt);
			else
				return KtVisa.viPrintf(vi, writeFmt);
		}

        /// <summary>
        /// Wrapper associated with ViRead
        /// </summary>
        /// <param name="vi"></param>
        /// <param name="asciiResults"></param>
        /// <param name="maxCount"></param>
        /// <returns></returns>
        public int ViRead(int vi, out string asciiResults, int maxCount)
		{
			if(!UseKeysightVisa)
				return Native.Visa.viRead(vi, out asciiResults, maxCount);
			else
				return KtVisa.viRead(vi, out asciiResults, maxCount);
		}

        /// <summary>
        /// Wrapper associated with ViRead
        /// </summary>
        /// <param name="vi"></param>
        /// <param name="buffer"></param>
        /// <param name="count"></param>
        /// <param name="retCount"></param>
        /// <returns></returns>
        public int ViRead(int vi, ref byte[] buffer, int count, out int retCount)
		{
			if(!UseKeysightVisa)
				return Native.Visa.viRead(vi, buffer, count, out retCount);
			else
				return KtVisa.viRead(vi, buffer, count, out retCount);
		}

        /// <summary>
        /// Wrapper associated with ViSetAttribute
        /// </summary>
        /// <param name="vi"></param>
        /// <param name="attrName"></param>
        /// <param name="attrValue"></param>
        /// <returns></returns>
        public int ViSetAttribute(int vi, int attrName, byte attrValue)
		{
			if(!UseKeysightVisa)
				return Native.Visa.viSetAttribute(vi, attrName, attrValue);
			else
				return KtVisa.viSetAttribute(vi, attrName, attrValue);
		}

        /// <summary>
        /// Wrapper associated with ViSetAttribute
        /// </summary>
        /// <param name="vi"></param>
        /// <param name="attrName"></param>
        /// <param name="attrValue"></param>
        /// <returns></returns>
        public int ViSetAttribute(int vi, int attrName, short attrValue)
		{
			if(!UseKeysightVisa)
				return Native.Visa.viSetAttribute(vi, attrName, attrValue);
			else
				return KtVisa.viSetAttribute(vi, attrName, attrValue);
		}

        /// <summary>
        /// Wrapper associated with ViSetAttribute
        /// </summary>
        /// <param name="vi"></param>
        /// <param name="attrName"></param>
        /// <param name="attrValue"></param>
        /// <returns></returns>
        public int ViSetAttribute(int vi, int attrName, int attrValue)
		{
			if(!UseKeysightVisa)
				return Native.Visa.viSetAttribute(vi, attrName, attrValue);
			else
				return KtVisa.viSetAttribute(vi, attrName, attrValue);
		}

        /// <summary>
        /// Wrapper associated with ViStatusDesc
        /// </summary>
        /// <param name="vi"></param>
        /// <param name="status"></param>
        /// <param name="desc"></param>
        /// <returns></returns>
        public int ViStatusDesc(int vi, int status, ref StringBuilder desc)
		{
			if(!UseKeysightVisa)
				return Native.Visa.viStatusDesc(vi, status, desc);
			else
				return KtVisa.viStatusDesc(vi, status, desc);
		}

        /// <summary>
        /// Wrapper associated with ViUnlock
        /// </summary>
        /// <param name="vi"></param>
        /// <returns></returns>
        public int ViUnlock(int vi)
		{
			if(!UseKeysightVisa)
				return Native.Visa.viUnlock(vi);
			else
				return KtVisa.viUnlock(vi);
		}

        /// <summary>
        /// Wrapper associated with ViWrite
        /// </summary>
        /// <param name="vi"></param>
        /// <param name="buffer"></param>
        /// <param name="count"></param>
        /// <param name="retCount"></param>
        /// <returns></returns>
        public int ViWrite(int vi, byte[] buffer, int count, out int retCount)
		{
			if(!UseKeysightVisa)
				return Native.Visa.viWrite(vi, buffer, count, out retCount);
			else
				return KtVisa.viWrite(vi, buffer, count, out retCount);
		}

        /// <summary>
        /// Check if the VXI device with the given logical address is found
        /// </summary>
        /// <param name="id">SICL session ID</param>
        /// <param name="logicalAddress">Logical address of the VXI device to find</param>
        public bool VXIDevFound(int id, int logicalAddress)
        {
            Sicl.VxiInfo info = new Sicl.VxiInfo();
            bool found = false;

            if (id >= 0)
            {
                if (Sicl.ivxirminfo(id, logicalAddress, ref info) == 0)
                {
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Wrapper associated with sicl_read_hw_info
        /// </summary>
        public void Sicl_read_hw_info()
        {
            Sicl.sicl_read_hw_info();
        }

        /// <summary>
        /// Wrapper associated with siclClose
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public int SiclClose(int id)
        {
            return Sicl.iclose(id);
        }

        /// <summary>
        /// Wrapper associated with SiclIcmd
        /// </summary>
        /// <param name="id"></param>
        /// <param name="docmd"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public int SiclIcmd(int id, int docmd, ref byte[] data)
        {
            return Sicl.icmd(id, docmd, data);
        }

        /// <summary>
        /// Wrapper associated with SiclIcmd
        /// </summary>
        /// <param name="id"></param>
        /// <param name="docmd"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public int SiclIcmd(int id, int docmd, ref int[] data)
        {
            return Sicl.icmd(id, docmd, data);
        }

        /// <summary>
        /// Wrapper associated with SiclIgeterrno
        /// </summary>
        /// <returns></returns>
        public int SiclIgeterrno()
        {
            return Sicl.igeterrno();
        }

        /// <summary>
        /// Wrapper associated with SiclIgeterrstr
        /// <param name="errno"></param>
        /// </summary>
        /// <returns></returns>
        public string SiclIgeterrstr(int errno)
        {
            return Sicl.igeterrstr(errno);
        }

        /// <summary>
        /// Wrapper associated with SiclIgetintftype
        /// </summary>
        /// <param name="id"></param>
        /// <param name="pdata"></param>
        /// <returns></returns>
        public int SiclIgetintftype(int id, ref int pdata)
        {
            return Sicl.igetintftype(id, ref pdata);
        }

        /// <summary>
        /// Wrapper associated with SiclIgetsesstype
        /// </summary>
        /// <param name="id"></param>
        /// <param name="pdata"></param>
        /// <returns></returns>
        public int SiclIgetsesstype(int id, ref int pdata)
        {
            return Sicl.igetsesstype(id, ref pdata);
        }

        /// <summary>
        /// Wrapper associated with SiclIgpibbusstatus
        /// </summary>
        /// <param name="id"></param>
        /// <param name="request"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public int SiclIgpibbusstatus(int id, int request, ref int result)
        {
            return Sicl.igpibbusstatus(id, request, ref result);
        }

        /// <summary>
        /// Wrapper associated with SiclItimeout
        /// </summary>
        /// <param name="id"></param>
        /// <param name="timeoutval"></param>
        /// <returns></returns>
        public int SiclItimeout(int id, int timeoutval)
        {
            return Sicl.itimeout(id, timeoutval);
        }

        /// <summary>
        /// Wrapper associated with SiclIvxiwaitnormop
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public int SiclIvxiwaitnormop(int id)
        {
            return Sicl.ivxiwaitnormop(id);
        }

        /// <summary>
        /// Wrapper associated with SiclOpen
        /// </summary>
        /// <param name="siclAddress"></param>
        /// <returns></returns>
        public int SiclOpen(string siclAddress)
        {
            return Sicl.iopen(siclAddress);
        }

        /// <summary>
        /// Opens devices using SICL with a supplied timeout.
        /// </summary>
        /// <param name="siclAddress"></param>
        /// <param name="timeout"></param>
        /// <param name="hasCompleted"></param>
        /// <returns></returns>
        public int SiclOpen(string siclAddress, TimeSpan timeout, out bool hasCompleted)
        {
            int SessionID = 0;
            hasCompleted = false;
            SiclOpenDelegate openDelegate = new SiclOpenDelegate(SiclOpen);
            IAsyncResult result = openDelegate.BeginInvoke(siclAddress, null, null);
            result.AsyncWaitHandle.WaitOne(timeout, false);
            hasCompleted = result.IsCompleted;
            if (hasCompleted)
                SessionID = openDelegate.EndInvoke(result);
            else
                ThreadPool.RegisterWaitForSingleObject(result.AsyncWaitHandle,
                    delegate { int lateId = openDelegate.EndInvoke(result); if (lateId > 0) Sicl.iclose(lateId); },
                    null, -1, true);
            return SessionID;
        }

        

        

        public int VISACM_Initialize()
		{
			return Native.VisaConflictMgr.VISACM_Initialize();
		}

		public int VISACM_Close()
		{
			return Native.VisaConflictMgr.VISACM_Close();
		}

		public int VISACM_SetStoreConflictsOnly(short storeConflicts)
		{
			return Native.VisaConflictMgr.VISACM_SetStoreConflictsOnly(storeConflicts);
		}

		public int VISACM_GetStoreConflictsOnly(out short conflictSetting)
		{
			return Native.VisaConflictMgr.VISACM_GetStoreConflictsOnly(out conflictSetting);
		}

		public int VISACM_GetConflictTableFilename(ref System.Text.StringBuilder filename)
		{
			return Native.VisaConflictMgr.VISACM_GetConflictTableFilename(filename);
		}

		public int VISACM_GetResourceCount(out int numberRsrcs)
		{
			return Native.VisaConflictMgr.VISACM_GetResourceCount(out numberRsrcs);
		}

		public int VISACM_ClearResourceHandlersFromTable()
		{
			return Native.VisaConflictMgr.VISACM_ClearResourceHandlersFromTable();
		}

		public int VISACM_CreateHandler(Int16 interfaceType, Int16 interfaceNumber, string sessionType, string guid_SRM, Int16 conflictHandlerType, string comments)
		{
			return Native.VisaConflictMgr.VISACM_CreateHandler(interfaceType, interfaceNumber, sessionType, guid_SRM, conflictHandlerType, comments);
		}

		public int VISACM_DeleteHandler(Int16 interfaceType, Int16 interfaceNumber, string sessionType, string guid_SRM)
		{
			return Native.VisaConflictMgr.VISACM_DeleteHandler(interfaceType, interfaceNumber, sessionType, guid_SRM);
		}

		public int VISACM_DeleteHandlerByGUID(string guid_SRM)
		{
			return Native.VisaConflictMgr.VISACM_DeleteHandlerByGUID(guid_SRM);
		}

		public int VISACM_DeleteResourceByIndex(int resourceIndex)
		{
			return Native.VisaConflictMgr.VISACM_DeleteResourceByIndex(resourceIndex);
		}

		public int VISACM_FindChosenHandler(Int16 interfaceType, Int16 interfaceNumber, string sessionType, ref System.Text.StringBuilder guid_SRM, out Int16 conflictHandlerType)
		{
			return Native.VisaConflictMgr.VISACM_FindChosenHandler(interfaceType, interfaceNumber, sessionType, guid_SRM, out conflictHandlerType);
		}

		public int VISACM_QueryResource(Int32 resourceIndex, out Int16 interfaceType, out Int16 interfaceNumber, ref System.Text.StringBuilder sessionType, out Int16 numHandlers)
		{
			return Native.VisaConflictMgr.VISACM_QueryResource(resourceIndex, out interfaceType, out interfaceNumber, sessionType, out numHandlers);
		}

		public int VISACM_QueryResourceHandler(Int32 resourceIndex, Int32 handlerIndex, ref System.Text.StringBuilder guid_SRM, out Int16 conflictHandlerType, ref System.Text.StringBuilder comments)
		{
			return Native.VisaConflictMgr.VISACM_QueryResourceHandler(resourceIndex, handlerIndex, guid_SRM, out conflictHandlerType, comments);
		}

		public int VISACM_GetVisaPreferred(ref System.Text.StringBuilder guid_SRM)
		{
			return Native.VisaConflictMgr.VISACM_GetVisaPreferred(guid_SRM);
		}

		public int VISACM_SetVisaPreferred(string guid_SRM)
		{
			return Native.VisaConflictMgr.VISACM_SetVisaPreferred(guid_SRM);
		}

		public int VISACM_GetInstalledVisaCount(out int numberOfVisas)
		{
			return Native.VisaConflictMgr.VISACM_GetInstalledVisaCount(out numberOfVisas);
		}

		public int VISACM_GetInstalledVisa(Int32 index, out Int16 vendorID, ref System.Text.StringBuilder guid_SRM, ref System.Text.StringBuilder visaPathLocation, ref System.Text.StringBuilder visaFriendlyName, ref System.Text.StringBuilder comments)
		{
			return Native.VisaConflictMgr.VISACM_GetInstalledVisa(index, out vendorID, guid_SRM, visaPathLocation, visaFriendlyName, comments);
		}

		public int VISACM_GetVisaEnabled(string guid_SRM, out Int16 enabled)
		{
			return Native.VisaConflictMgr.VISACM_GetVisaEnabled(guid_SRM, out enabled);
		}

		public int VISACM_SetVisaEnabled(string guid_SRM, Int16 enabled)
		{
			return Native.VisaConflictMgr.VISACM_SetVisaEnabled(guid_SRM, enabled);
		}

		public int VISACM_FlushConflictFile(Int16 behavior, out Int16 fileOnDiskWasNewer)
		{
			return Native.VisaConflictMgr.VISACM_FlushConflictFile(behavior, out fileOnDiskWasNewer);
		}

		public int VISACM_GetIsDirty(out Int16 isDirty)
		{
			return Native.VisaConflictMgr.VISACM_GetIsDirty(out isDirty);
		}

		public int VISACM_ReloadFile()
		{
			return Native.VisaConflictMgr.VISACM_ReloadFile();
		}

		public int VISACM_ClearEntireTable()
		{
			return Native.VisaConflictMgr.VISACM_ClearEntireTable();
		}
        #region Delegates

        private delegate int SiclOpenDelegate(string siclAddress);

        #endregion
    }
}
