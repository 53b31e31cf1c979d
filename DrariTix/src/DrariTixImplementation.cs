/*
 * Passes instrument I/O requests to native SICL, VISA and VISA conflict-manager libraries through
 * overridable methods, and hands each library's status code back unchanged. Almost every wrapper
 * has the same shape: log the call when VerboseLevel is high enough, make one native call, log the
 * result, and return it. VISA calls go to either the KtVisa or the Visa binding, chosen by the
 * static _useKeysightVisa switch, which SetUseKeysightVisa changes for every instance at once.
 * Higher-level helpers chain several SICL calls to probe GPIB, VXI, USB and LAN instruments and to
 * read an *IDN? reply. GPIBSearchInitialize leaves its id locked for GPIBSearchUninitialize to
 * release, and all diagnostic text goes through DebugPrint onto RemoteServer's text delegate.
 */
namespace Dorbelio.GartaLin.Connectivity.IOServer
{
    using ConnectionExpert.Native;
    using System;
    using System.Text;

    /// <summary>
    /// Every instance shares the static verbosity level, VISA library choice and print lock, so
    /// changing any of them through one instance affects all callers. The class keeps no
    /// per-instance state; it only overrides DrariTixInterface members.
    /// </summary>
    public class DrariTixImplementation : DrariTixInterface
    {
        /// <summary>
        /// Each method compares this against its own threshold. The SICL, VISA and conflict-manager
        /// wrappers and Ready print when it is above 0. The GPIB search and IDN helpers print when
        /// it is above 1. The per-address probes (GPIBDevFound, VXIDevFound, USBFindDevice,
        /// IsServerPresent, IsInst0Present) print only when it is above 3. A value of 2 therefore
        /// shows the first two groups, and 4 or more shows all three.
        /// </summary>
        public static int VerboseLevel = 0;                                   // 0 = minimal diagnostic messages, 1 = show all public functions, 2 = show utility functions, 4 = everything!
        /// <summary>
        /// Static so that messages from every instance and thread reach the delegate one at a time
        /// through DebugPrint; it guards only the delegate call, not the decision whether to print.
        /// </summary>
        private static object debugPrintLock = new object();

        #region Private Members

        // Keysight VISA or Agilent Visa.
        //
        // When this variable is true, use Keysight's VISA library.
        // When this variable is false, use the Agilent VISA library.
        private static bool _useKeysightVisa = false;

        #endregion

        #region Constructor

        /// <summary>
        /// Protected constructor.
        /// </summary>
        protected DrariTixImplementation()
        {
        }

        #endregion

        #region Dorbelio IO Server Specific Functions

        /// <summary>
        /// Should Dorbelio use Keysight VISA or Agilent VISA?
        /// </summary>
        public override void SetUseKeysightVisa(Boolean useKeysightVisa)
        {
            // The flag is static, so the new choice applies to every instance from the next VISA
            // wrapper call on; SICL and conflict-manager wrappers never read it. A session opened
            // before a switch is closed through whichever binding the flag names when ViClose
            // runs.
            _useKeysightVisa = useKeysightVisa;
        }

        /// <summary>
        /// Should Dorbelio use Keysight VISA or Agilent VISA?
        /// </summary>
        public override bool GetUseKeysightVisa()
        {
            // Reports the current static choice; false, the field's starting value, means the Visa
            // binding is used.
            return _useKeysightVisa;
        }

        /// <summary>
        /// Wrapper for exiting.
        /// </summary>
        public override void Exit()
        {
            // Ends the whole hosting process with exit code 0, so nothing after this call runs and
            // the method never returns to its caller.
            System.Environment.Exit(0);
        }

        /// <summary>
        /// RemoteServer is ready.
        /// </summary>
        public override bool Ready()
        {
            // Always reports true; its only other effect is the optional log line that shows the
            // current VerboseLevel.
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("RemoteServer is ready. VerboseLevel={0}\n", VerboseLevel));
            }

            return true;
        }

        #endregion

        #region SICL Functions

        /// <summary>
        /// SICL SiclOpen wrapper.
        /// </summary>
        public override Int32 SiclOpen(String siclAddress)
        {
            // -1 is what comes back if anything in the try block throws, because id is only
            // overwritten when Sicl.iopen returns normally.
            Int32 id = -1;
            // This is the only SICL wrapper that catches exceptions: an exception from the library
            // or from formatting is printed and turned into the -1 result instead of reaching the
            // remote caller.
            try
            {
                String fn = "SiclOpen";
                if (VerboseLevel > 0)
                {
                    DebugPrint(String.Format("{0}({1}) called\n", fn, siclAddress));
                }

                // The open is timed by wall clock, and the log shows the time with the "#0.000"
                // format, so a 0.05-second open prints as 0.050.
                DateTime start = DateTime.Now;
                // The id returned here is what the other SICL wrappers take, and they pass only
                // values above 0 on to the library.
                id = Sicl.iopen(siclAddress);
                TimeSpan duration = (DateTime.Now - start);
                if (VerboseLevel > 0)
                {
                    DebugPrint(String.Format("{0}({1}) returned {2} in {3} seconds.\n", fn, siclAddress, id, duration.TotalSeconds.ToString("#0.000")));
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is printed, and it is printed whatever VerboseLevel
                // is.
                DebugPrint("Error at IO Server: " + ex.Message);
            }

            return id;
        }

        /// <summary>
        /// SICL SiclClose wrapper
        /// </summary>
        public override Int32 SiclClose(Int32 id)
        {
            // rc stays 0 when the close is skipped for a non-positive id, so the same 0 comes back
            // whether the close ran and succeeded or never ran.
            Int32 rc = 0;
            String fn = "SiclClose";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) called \n", fn, id));
            }

            // The id > 0 guard is repeated in every per-id SICL wrapper below; it keeps the -1
            // from SiclOpen's exception path, and any other non-positive id, away from the native
            // library.
            if (id > 0)
            {
                rc = Sicl.iclose(id);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) returned {2} \n", fn, id, rc));
            }
            return rc;
        }

        /// <summary>
        /// SICL SiclItimeout wrapper
        /// </summary>
        public override Int32 SiclItimeout(Int32 id, Int32 timeoutval)
        {
            // timeoutval is passed through unchanged; GetIdnString uses this wrapper to set the
            // query timeout after it has locked the session.
            Int32 rc = 0;
            String fn = "SiclItimeout";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}) called\n", fn, id, timeoutval));
            }

            if (id > 0)
            {
                rc = Sicl.itimeout(id, timeoutval);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}) returned {3}\n", fn, id, timeoutval, rc));
            }
            return rc;
        }

        /// <summary>
        /// SICL SiclIlock wrapper
        /// </summary>
        public override Int32 SiclIlock(Int32 id)
        {
            // Pairing this with SiclIunlock is left to the caller; nothing here records whether
            // the id is already locked.
            Int32 rc = 0;
            String fn = "SiclIlock";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) called\n", fn, id));
            }

            if (id > 0)
            {
                rc = Sicl.ilock(id);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) returned {2}\n", fn, id, rc));
            }
            return rc;
        }

        /// <summary>
        /// SICL SiclIunlock wrapper
        /// </summary>
        public override Int32 SiclIunlock(Int32 id)
        {
            // The id is passed to the library whether or not it was locked; the wrapper does not
            // track lock state.
            Int32 rc = 0;
            String fn = "SiclIunlock";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) called\n", fn, id));
            }

            if (id > 0)
            {
                rc = Sicl.iunlock(id);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) returned {2}\n", fn, id, rc));
            }
            return rc;
        }

        /// <summary>
        /// SICL SiclIread wrapper
        /// </summary>
        public override Int32 SiclIread(Int32 id, out String asciiResults, Int32 maxCount, ref Int32 reason)
        {
            // reason is reset first, and asciiResults is set to empty, so when id is not positive
            // the caller gets an empty string, reason 0 and rc 0 instead of leftover values.
            Int32 rc = 0;
            reason = 0;
            asciiResults = String.Empty;
            String fn = "SiclIread";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, ...) called\n", fn, id));
            }

            if (id > 0)
            {
                // asciiResults is passed by ref so the library can replace the empty string with
                // the text it read; maxCount is forwarded as given (GetIdnString uses 1024), and
                // reason is filled by the same call.
                rc = Sicl.iread(id, ref asciiResults, maxCount, ref reason);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}) returned {4}\n", fn, id, asciiResults, maxCount, rc));
            }
            return rc;
        }

        /// <summary>
        /// SICL SiclIwrite wrapper
        /// </summary>
        public override Int32 SiclIwrite(Int32 id, String dataToWrite, Int32 endi, ref Int32 actualCnt)
        {
            // Unlike the other wrappers, this one prints the 'called' message only inside the id >
            // 0 branch. A call with a non-positive id therefore logs only the 'returned' line,
            // with actualCnt still holding whatever the caller passed in.
            Int32 rc = 0;
            String fn = "SiclIwrite";
            
            if (id > 0)
            {
                // The string is encoded as UTF-8, and the byte count, not the character count, is
                // the length passed to iwrite. For ASCII such as "*IDN?\n" both are 6, but "é" is
                // one character and two bytes.
                byte[] dataArray = new UTF8Encoding().GetBytes(dataToWrite);
                if (VerboseLevel > 0)
                {
                    DebugPrint(String.Format("{0}({1}, {2}, {3}, ...) called\n", fn, id, dataToWrite, endi));
                }
                // actualCnt is cleared just before the call so that it holds only what this write
                // reports.
                actualCnt = 0;
                rc = Sicl.iwrite(id, dataArray, dataArray.Length, endi, ref actualCnt);
            }

            if (VerboseLevel > 0)
            {
                // The log shows dataToWrite.Length, a character count, next to actualCnt as
                // reported by iwrite, so the two numbers can differ for non-ASCII text.
                DebugPrint(String.Format("{0}({1}, {2}, {3}, {4}) returned {5}\n", fn, id, dataToWrite.Length, endi, actualCnt, rc));
            }
            return rc;
        }

        /// <summary>
        /// SICL SiclIcmd wrapper
        /// </summary>
        public override Int32 SiclIcmd(Int32 id, Int32 docmd, ref Byte[] data)
        {
            // The byte[] and int[] overloads differ only in the element type passed to Sicl.icmd,
            // and the compiler picks one from the caller's array type. The wrapper never assigns
            // data itself, so the ref only passes the caller's variable through.
            Int32 rc = 0;
            String fn = "SiclIcmd";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}) called\n", fn, id, docmd, "ref byte[] data"));
            }

            if (id > 0)
            {
                rc = Sicl.icmd(id, docmd, data);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}) returned {4}\n", fn, id, docmd, "ref byte[] data", rc));
            }
            return rc;
        }

        /// <summary>
        /// SICL SiclIcmd wrapper
        /// </summary>
        public override Int32 SiclIcmd(Int32 id, Int32 docmd, ref Int32[] data)
        {
            // Same guard-call-log flow as the byte[] overload; docmd and the array are passed
            // straight through.
            Int32 rc = 0;
            String fn = "SiclIcmd";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}) called\n", fn, id, docmd, "ref int[] data"));
            }

            if (id > 0)
            {
                rc = Sicl.icmd(id, docmd, data);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}) returned {4}\n", fn, id, docmd, "ref int[] data", rc));
            }
            return rc;
        }

        /// <summary>
        /// SICL sicl_errno wrapper
        /// </summary>
        public override Int32 SiclIgeterrno()
        {
            // This takes no id and has no guard, so it always calls the library; GetIdnString uses
            // the same igeterrno call when an open fails.
            Int32 rc = 0;
            String fn = "SiclIgeterrno";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}() called\n", fn));
            }

            rc = Sicl.igeterrno();

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}() returned {1}\n", fn, rc));
            }
            return rc;
        }

        /// <summary>
        /// SICL SiclIgeterrstr wrapper
        /// </summary>
        public override String SiclIgeterrstr(Int32 errno)
        {
            // Like SiclIgeterrno this has no guard, so any errno value is passed to the library
            // for its text, including a code taken from another wrapper's rc.
            String rc = String.Empty;
            String fn = "SiclIgeterrstr";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) called\n", fn, errno));
            }

            rc = Sicl.igeterrstr(errno);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) returned {2}\n", fn, errno, rc));
            }
            return rc;
        }

        /// <summary>
        /// SICL SiclIgetintftype wrapper
        /// </summary>
        public override Int32 SiclIgetintftype(Int32 id, ref Int32 pdata)
        {
            // pdata is ref, so when id is not positive the caller's own value comes back untouched
            // together with rc 0.
            Int32 rc = 0;
            String fn = "SiclIgetintftype";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, ...) called\n", fn, id));
            }

            if (id > 0)
            {
                rc = Sicl.igetintftype(id, ref pdata);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}) returned{3}\n", fn, id, pdata, rc));
            }
            return rc;
        }

        /// <summary>
        /// SICL SiclIgetsesstype wrapper
        /// </summary>
        public override Int32 SiclIgetsesstype(Int32 id, ref Int32 pdata)
        {
            // Same flow as SiclIgetintftype: when id is not positive the caller's pdata is
            // returned unchanged and rc is 0.
            Int32 rc = 0;
            String fn = "SiclIgetsesstype";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, ...) called\n", fn, id));
            }

            if (id > 0)
            {
                rc = Sicl.igetsesstype(id, ref pdata);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}) returned {3}\n", fn, id, pdata, rc));
            }
            return rc;
        }

        /// <summary>
        /// SICL SiclIgpibbusstatus wrapper
        /// </summary>
        public override Int32 SiclIgpibbusstatus(Int32 id, Int32 request, ref Int32 result)
        {
            // request selects what the library writes into result. GPIBSearchInitialize and
            // GPIBDevFound call Sicl.igpibbusstatus directly with requests 3 and 8, so those reads
            // do not pass through this wrapper and are not logged here.
            Int32 rc = 0;
            String fn = "SiclIgpibbusstatus";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, ...) called\n", fn, id, request));
            }

            if (id > 0)
            {
                rc = Sicl.igpibbusstatus(id, request, ref result);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}) returned {4}\n", fn, id, request, result, rc));
            }
            return rc;
        }

        /// <summary>
        /// SICL SiclIvxirminfo wrapper
        /// </summary>
        public override Int32 SiclIvxirminfo(Int32 id, Int32 laddr, ref Sicl.VxiInfo info)
        {
            // info is passed by ref so the library fills the caller's VxiInfo; only laddr and the
            // return code appear in the log, not the structure.
            Int32 rc = 0;
            String fn = "SiclIvxirminfo";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, ...) called\n", fn, id, laddr));
            }

            if (id > 0)
            {
                rc = Sicl.ivxirminfo(id, laddr, ref info);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, VxiInfo) returned {3}\n", fn, id, laddr, rc));
            }

            return rc;
        }

        /// <summary>
        /// SICL SiclIvxiwaitnormop wrapper
        /// </summary>
        public override Int32 SiclIvxiwaitnormop(Int32 id)
        {
            // Same guard-call-log flow as the other per-id wrappers, with the id as the only
            // argument.
            Int32 rc = 0;
            String fn = "SiclIvxiwaitnormop";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) called\n", fn, id));
            }

            if (id > 0)
            {
                rc = Sicl.ivxiwaitnormop(id);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) returned {2}\n", fn, id, rc));
            }
            return rc;
        }

        /// <summary>
        /// SICL SICL_read_hw_info
        /// </summary>
        public override void Sicl_read_hw_info()
        {
            // Takes no id and returns nothing, so any result from the library is invisible to the
            // caller; only the two log lines show that the call was made and came back.
            String fn = "Sicl_read_hw_info";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}() called\n", fn));
            }

            Sicl.sicl_read_hw_info();

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}() returned\n", fn));
            }
        }

        #endregion

        #region Utility Functions

        /// <summary>
        /// Initialize for GPIB search.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="controllerAddress">The address.</param>
        /// <returns>.T if initialized, .F if not.</returns>
        public override Boolean GPIBSearchInitialize(Int32 id, out Int32 controllerAddress)
        {
            // Runs in a fixed order: set a longer timeout, lock, restore the timeout, turn ATN
            // control on, check bus status request 3, then read the controller address with
            // request 8. On success the id stays locked, and the caller must later call
            // GPIBSearchUninitialize to unlock and close it. Every failure after a successful lock
            // unlocks here before returning false.
            Boolean rc = true;
            // -1 is replaced only by the request-8 status read; the early return after a failed
            // lock hands -1 back as is.
            controllerAddress = -1;
            String fn = "GPIBSearchInitialize";
            if (VerboseLevel > 1)
            {
                DebugPrint(String.Format("{0}({1}, ...) called\n", fn, id));
            }

	        // The lock attempt runs under a 4000 ms timeout, so it waits at most that long. Both
	        // the success and failure paths then set the timeout back to 2000 ms.
	        Sicl.itimeout(id, 4000);

            // A nonzero ilock result means the id was not locked, so there is nothing to unlock
            // before returning false.
            if (Sicl.ilock(id) != 0)
            {
                Sicl.itimeout(id, 2000);
                return false;
            }

       	    // The remaining calls in this method run under 2000 ms.
       	    Sicl.itimeout(id, 2000);

            Int32 atn = 0;
	        // The return codes of the ATN control call and the request-3 status read are not
	        // checked; only the atn value read back decides the next step.
	        Sicl.igpibatnctl(id, 1);
	        Sicl.igpibbusstatus(id, 3, ref atn);
	        // An atn of 0 ends the setup: the lock is released and rc becomes false, which also
	        // skips the controller-address read below.
	        if (atn == 0)
	        {
		        Sicl.iunlock(id);
                rc = false;
	        }

            if (rc)
            {
                // Request 8 fills controllerAddress; a nonzero return code releases the lock and
                // reports failure.
                if (Sicl.igpibbusstatus(id, 8, ref controllerAddress) != 0)
                {
                    Sicl.iunlock(id);
                    rc = false;
                } 
            }
            // The mask keeps the low five bits, 0 to 31, and is applied on every path that reaches
            // it. When atn was 0 the read is skipped and the -1 default becomes 31 (-1 & 0x1f =
            // 31). A read value of 0x35 (53) becomes 21.
            controllerAddress &= 0x1f;	

            if (VerboseLevel > 1)
            {
                DebugPrint(String.Format("{0}({1}, {2}) returned {3}\n", fn, id, controllerAddress, rc));
            }
            return rc;
        }

        /// <summary>
        /// Uninitialize from GPIB search
        /// </summary>
        /// <param name="id">The id.</param>
        public override void GPIBSearchUninitialize(Int32 id)
        {
            // Counterpart to a successful GPIBSearchInitialize: it releases the lock taken there
            // and then closes the id, so the id must not be used afterwards. It does no id check,
            // and the return codes of both calls are discarded.
            String fn = "GPIBSearchUninitialize";
            if (VerboseLevel > 1)
            {
                DebugPrint(String.Format("{0}({1}) called\n", fn, id));
            }

	        Sicl.iunlock(id);

        	Sicl.iclose(id);

            if (VerboseLevel > 1)
            {
                DebugPrint(String.Format("{0}({1}) returned\n", fn, id));
            }
        }

        /// <summary>
        /// GPIB device found?
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="ctlrPrimAddr">The controller prim address.</param>
        /// <param name="primAddr">The prim address.</param>
        /// <param name="secAddr">The sec address.</param>
        /// <returns>.T if the device is found, .F otherwise.</returns>
        public override Boolean GPIBDevFound(Int32 id, Int32 ctlrPrimAddr, Int32 primAddr, Int32 secAddr)
        {
            // Sends a raw GPIB command sequence for one address, turns ATN control off with
            // igpibatnctl(id, 0), then reads bus status request 3. A nonzero value from that read
            // is reported as a device found, and any failing call is reported as not found.
            String fn = "GPIBDevFound";
            if (VerboseLevel > 3)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}, {4}) called\n", fn, id, ctlrPrimAddr, primAddr, secAddr));
            }

            // Declare the command buffer.
            byte[] cmdbuf = new byte[5];

            // Non-positive ids return false without touching the bus; the buffer allocated above
            // is simply dropped.
            if (id <= 0)
            {
                if (VerboseLevel > 3)
                {
                    DebugPrint(String.Format("{0}({1}, {2}, {3}, {4}) returned {5}\n", fn, id, ctlrPrimAddr, primAddr, secAddr, false.ToString()));
                }
                return false;
            }

            // Send the command to unlisten the bus.
            // Send the controller's talk address.
            // Send the device's listen address.
            //   If secAddr == -1, no secondary address.
            //   Otherwise, send the secondary address.
            cmdbuf[0] = 63;
            // GPIB talk addresses are 64 plus the primary address, so a controller at 21 is sent
            // as 85.
            cmdbuf[1] = (byte)(64 + ctlrPrimAddr);
            // Listen addresses are 32 plus the primary address, so a device at 5 is sent as 37.
            // Nothing here limits primAddr; GPIB primary addresses run from 0 to 30, which keeps
            // these sums within one byte.
            cmdbuf[2] = (byte)(32 + primAddr);
            Int32 cmdbuflen;
            // -1 means no secondary address. The trailing 0 written into the buffer is never sent,
            // because cmdbuflen stops before it: the command is three bytes here and four with a
            // secondary address.
            if (secAddr == -1)
            {
                cmdbuf[3] = 0;
                cmdbuflen = 3;
            }
            else
            {
                // Secondary addresses are sent as 96 plus the value, so secondary 3 becomes 99.
                // With the example above the bytes sent are 63, 85, 37, 99, and cmdbuflen is 4.
                cmdbuf[3] = (byte)(96 + secAddr);
                cmdbuf[4] = 0;
                cmdbuflen = 4;
            }

            // Send the command to access the device.
            Int32 rc = Sicl.igpibsendcmd(id, cmdbuf, cmdbuflen);
            // Each step runs only if the previous one returned 0, so the first failing call
            // decides the outcome below.
            if (rc == 0)
            {
                // ATN control is switched off after the command bytes have gone out and before the
                // status is read.
                rc = Sicl.igpibatnctl(id, 0);
            }

            // Figure out if ATN is set.
            Int32 atn = 0;
            // Request 3 is read into atn; GPIBSearchInitialize checks the same request after
            // switching ATN control on.
            if (rc == 0)
            {
                rc = Sicl.igpibbusstatus(id, 3, ref atn);
            }

            // A nonzero rc from the send, the ATN switch or the status read makes the device count
            // as absent; the library's code itself is not returned.
            if (rc != 0)
            {
                if (VerboseLevel > 3)
                {
                    DebugPrint(String.Format("{0}({1}, {2}, {3}, {4}) returned {5}\n", fn, id, ctlrPrimAddr, primAddr, secAddr, false.ToString()));
                }
                return false;
            }
            else
            {
                // Any nonzero atn value counts as present, not just 1.
                Boolean atnPresent = (atn != 0) ? true : false;
                if (VerboseLevel > 3)
                {
                    DebugPrint(String.Format("{0}({1}, {2}, {3}, {4}) returned {5}\n", fn, id, ctlrPrimAddr, primAddr, secAddr, atnPresent.ToString()));
                }
                return atnPresent;
            }
        }

        /// <summary>
        /// VXI device found?
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="logicalAddress">The logical address.</param>
        /// <returns>.T if the device is found, .F otherwise.</returns>
        public override Boolean VXIDevFound(Int32 id, Int32 logicalAddress)
        {
            // Queries resource information for one VXI logical address and treats a 0 return code
            // as a device being there; the VxiInfo contents are not used.
            String fn = "VXIDevFound";
            if (VerboseLevel > 3)
            {
                DebugPrint(String.Format("{0}({1}, {2}) called\n", fn, id, logicalAddress));
            }

            // Unlike the SICL wrappers, the guard below lets an id of 0 through to the library;
            // only negative ids skip the query and return false.
            Boolean rc = false;

            // Can we find one on this logical address?
            if (id >= 0)
            {
                // A fresh VxiInfo is created for each call and serves only as the buffer the
                // library fills; it is not read afterwards.
                Sicl.VxiInfo vxiinfo = new Sicl.VxiInfo();
                if (Sicl.ivxirminfo(id, logicalAddress, ref vxiinfo) == 0)
                {
                    rc = true;
                }
            }

            if (VerboseLevel > 3)
            {
                DebugPrint(String.Format("{0}({1}, {2}) returned {3}\n", fn, id, logicalAddress, rc));
            }
            return rc;
        }

        /// <summary>
        /// Find connected USB devices.
        /// </summary>
        public override Int32 USBFindDevice(Int32 id, ref Byte [] findData)
        {
	        // Returns USBTMC Model String
	        // Test for non USB instruments.
            String fn = "USBFindDevice";
            // At VerboseLevel 4 or more the log reads findData[0], so findData must then be a
            // non-empty array.
            if (VerboseLevel > 3)
            {
                DebugPrint(String.Format("{0}({1}, [{2} ...]) called\n", fn, id, findData[0].ToString()));
            }

            // docmd 32 and the caller's buffer go to Sicl.icmd with no id check, and its code is
            // returned as is.
            Int32 rc = Sicl.icmd(id, 32, findData);

            if (VerboseLevel > 3)
            {
                DebugPrint(String.Format("{0}({1}, [{2} ...]) returned {3}\n", fn, id, findData[0].ToString(), rc));
            }
            return rc;
        }

        /// <summary>
        /// Is the server present?
        /// </summary>
        /// <param name="ipAddressEX">The ip address EX.</param>
        /// <param name="protocol">The LAN protocol.</param>
        /// <param name="timeoutMilliSecs">The timeout in milliseconds.</param>
        /// <returns>.T if the server is present, .F otherwise.</returns>
        public override Boolean IsServerPresent(IPAddressEX ipAddressEX, IPAddressEX.LanProtocolEnum protocol, Int32 timeoutMilliSecs)
        {
            // false is the answer for a null address, for an address that is still invalid after
            // one lookup, and for a portmapper query that finds nothing.
            Boolean rc = false;

            if (ipAddressEX == null)
            {
                return rc;
            }

            // If the IP address is invalid, retry.
            // If it is still invalid, just return.
            if (!ipAddressEX.IsValidIpAddress)
            {
                // The lookup is retried once. The second IsValidIpAddress check decides the
                // outcome, so a name that still cannot be resolved returns false without any
                // network probe.
                ipAddressEX.LookupIpAddress();
            }
            if (!ipAddressEX.IsValidIpAddress)
            {
                return rc;
            }

            // Get the host address from the ip address.
            Int32 hostAddr = IPAddressEXToHostAddrIPv4(ipAddressEX);

            // See how long the whole operation takes.
            DateTime start = DateTime.Now;

            // Check for the server's presence.
            rc = IsServerPresentIPv4(hostAddr, protocol, timeoutMilliSecs);

            // Measure duration.
            TimeSpan duration = (DateTime.Now - start);

            // {2:N6} prints the duration with six decimals, so 0.0123456 seconds prints as
            // 0.012346.
            if (VerboseLevel > 3)
            {
                DebugPrint(string.Format("IsServerPresent: {0} {1} ({2:N6} seconds)\n",
                    rc, ipAddressEX.IpAddressString, duration.TotalSeconds));
            }
            
            return rc;
        }

        /// <summary>
        /// Is instrument 0 present?
        /// </summary>
        /// <param name="ipAddressEX">The ip address EX.</param>
        /// <returns>.T if inst0 is present, .F otherwise.</returns>
        public override Boolean IsInst0Present(IPAddressEX ipAddressEX)
        {
            // Probes by opening a VXI-11 inst0 LAN session through SICL and closing it again at
            // once. Unlike IsServerPresent it does not check or look up the address first, and it
            // builds the address from LanName rather than the numeric address.
            Boolean rc = false;

            if (ipAddressEX == null)
            {
                return rc;
            }

            // See how long the whole operation takes.
            DateTime start = DateTime.Now;

            // Can we open a socket?
            Int32 id = 0;
            String vxiProtocol = "vxi11";
            // The address has the form lan;vxi11[name]:inst0, so a LanName of scope1 gives
            // "lan;vxi11[scope1]:inst0".
            id = Sicl.iopen((String.Format("{0};{1}[{2}]:inst0", "lan", vxiProtocol, ipAddressEX.LanName)));
            // Here any nonzero id counts as opened, including a negative one, whereas the per-id
            // wrappers accept only ids above 0.
            if (id != 0)
            {
                // Close the id.
                Sicl.iclose(id);

                // It is present.
                rc = true;
            }

            // Measure duration.
            TimeSpan duration = (DateTime.Now - start);

            // The timing covers both the open and the close.
            if (VerboseLevel > 3)
            {
                DebugPrint(string.Format("IsInst0Present: {0} {1} ({2:N6} seconds)\n",
                    rc, ipAddressEX.IpAddressString, duration.TotalSeconds));
            }

            return rc;
        }

        /// <summary>
        /// Gets the idn string.
        /// </summary>
        /// <param name="siclAddress">The sicl address.</param>
        /// <param name="lockTimeoutMs">The lock link timeout in milliseconds.</param>
        /// <param name="idnTimeoutMs">The query ID timeout, in milliseconds.</param>
        /// <param name="idnString">The idn string.</param>
        /// <returns>The return code. If zero, no error.</returns>
        /// This function will not work if a remote user has control of the instrument.
        public override Int32 GetIdnString(String siclAddress, Int32 lockTimeoutMs, Int32 idnTimeoutMs, out String idnString)
        {
                // Runs a complete *IDN? query on a fresh SICL session: open, lock under
                // lockTimeoutMs, switch to idnTimeoutMs, write, read, unlock, close. Every path
                // that opened the id closes it, and every path that locked it unlocks it. rc
                // carries the first failing step's code, or 0 with the reply in idnString.
                Int32 rc = 0;
                idnString = String.Empty;
                String fn = "GetIdnString";
                if (VerboseLevel > 1)
                {
                    DebugPrint(String.Format("{0}({1}, {2}, {3}, ...) called\n", fn, siclAddress, lockTimeoutMs, idnTimeoutMs));
                }

                // Get the id.
                Int32 id = Sicl.iopen(siclAddress);
                // A non-positive id means the open failed, and the SICL error number is returned
                // instead of a code from the later steps.
                if (id > 0)
                {
                    // The lock timeout is set with a direct library call, so it is not logged even
                    // at high verbosity, and its return code is ignored; only the lock result is
                    // checked.
                    Sicl.itimeout(id, lockTimeoutMs);
                    rc = Sicl.ilock(id);
                    if (rc == 0)
                    {
                        // The query steps use this class's own wrappers rather than Sicl directly,
                        // so they log at VerboseLevel above 0 and repeat the id > 0 check.
                        rc = this.SiclItimeout(id, idnTimeoutMs);
                        if (rc == 0)
                        {
                            Int32 actualWriteCount = 0;
                            // The six-byte "*IDN?\n" command is sent with endi 1; actualWriteCount
                            // is filled but not checked.
                            rc = this.SiclIwrite(id, "*IDN?\n", 1, ref actualWriteCount);
                            if (rc == 0)
                            {
                                // The reply is limited to 1024, and the reason value from the read
                                // is discarded; on a failed read idnString keeps whatever
                                // SiclIread put there.
                                Int32 maxCount = 1024;
                                Int32 reason = 0;
                                rc = this.SiclIread(id, out idnString, maxCount, ref reason);
                            }
                        }
                        // Unlock runs whether the timeout, write or read succeeded, but only on
                        // the branch where ilock returned 0.
                        Sicl.iunlock(id);
                    }
                    else if (rc == 15)
                    {
                        // A lock failure code of 15 is returned as 11; every other lock failure
                        // code is returned unchanged.
                        rc = 11;
                    }
                    // Close runs for every opened id after any unlock, whether or not the lock was
                    // obtained.
                    Sicl.iclose(id);
                }
                else
                {
                    rc = Sicl.igeterrno();
                }

                if (VerboseLevel > 1)
                {
                    DebugPrint(String.Format("{0}({1}, {2}, {3}, idnString) returned {4}\n", fn, siclAddress, lockTimeoutMs, idnTimeoutMs, rc));
                }
                return rc;
        }

        #endregion

        #region VISA Functions

        /// <summary>
        /// VISA viOpenDefaultRM wrapper
        /// </summary>
        public override Int32 ViOpenDefaultRM(out Int32 session)
        {
            // Every VISA wrapper below picks its binding per call from the static _useKeysightVisa
            // flag, so each call goes to whichever library the flag names at that moment. Return
            // codes are logged in hexadecimal, so an rc of 255 prints as ff.
            Int32 rc;
            String fn = "ViOpenDefaultRM";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}() called\n", fn));
            }

            if (_useKeysightVisa)
            {
                rc = KtVisa.viOpenDefaultRM(out session);
            }
            else
            {
                rc = Visa.viOpenDefaultRM(out session);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) returned {2:x}\n", fn, session, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISA viOpen wrapper
        /// </summary>
        public override Int32 ViOpen(Int32 sesn, String viDesc, Int32 mode, Int32 timeout, out Int32 vi)
        {
            // sesn, viDesc, mode and timeout are forwarded unchanged; vi comes back from the
            // selected library's viOpen and is logged next to the hex status.
            Int32 rc;
            String fn = "ViOpen";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2},{3},{4},...) called\n", fn, sesn, viDesc, mode, timeout));
            }

            if (_useKeysightVisa)
            {
                rc = KtVisa.viOpen(sesn, viDesc, mode, timeout, out vi);
            }
            else
            {
                rc = Visa.viOpen(sesn, viDesc, mode, timeout, out vi); 
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2},{3},{4},{5}) returned {6:x}\n", fn, sesn, viDesc, mode, timeout, vi, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISA viClose wrapper
        /// </summary>
        public override Int32 ViClose(Int32 vi)
        {
            // The close goes through the library the flag names now, which is not necessarily the
            // one that opened vi.
            Int32 rc;
            String fn = "ViClose";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) called\n", fn, vi));
            }

            if (_useKeysightVisa)
            {
                rc = KtVisa.viClose(vi);
            }
            else
            {
                rc = Visa.viClose(vi);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) returned {2:x}\n", fn, vi, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISA viFlush wrapper
        /// </summary>
        public override Int32 ViFlush(Int32 vi, Int16 mask)
        {
            // mask is forwarded as given; the log shows only vi and the return code, not mask.
            Int32 rc;
            String fn = "ViFlush";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) called\n", fn, vi));
            }

            if (_useKeysightVisa)
            {
                rc = KtVisa.viFlush(vi, mask);
            }
            else
            {
                rc = Visa.viFlush(vi, mask);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) returned {2:x}\n", fn, vi, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISA viReadSTB wrapper
        /// </summary>
        public override Int32 ViReadSTB(Int32 vi, ref Int16 status)
        {
            // status is ref and filled by the library; the log shows only vi and the return code,
            // not the status value.
            Int32 rc;
            String fn = "ViReadSTB";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) called\n", fn, vi));
            }

            if (_useKeysightVisa)
            {
                rc = KtVisa.viReadSTB(vi, ref status);
            }
            else
            {
                rc = Visa.viReadSTB(vi, ref status);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) returned {2:x}\n", fn, vi, rc));
            }
            return rc;
        }

        /// <summary>
        /// Same dispatch-and-log pattern as the other VISA wrappers, with vi as the only argument.
        /// </summary>
        public override Int32 ViClear(Int32 vi)
        {
            Int32 rc;
            String fn = "ViClear";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) called\n", fn, vi));
            }

            if (_useKeysightVisa)
            {
                rc = KtVisa.viClear(vi);
            }
            else
            {
                rc = Visa.viClear(vi);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) returned {2:x}\n", fn, vi, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISA viLock wrapper
        /// </summary>
        public override Int32 ViLock(Int32 vi, Int32 lockType, Int32 timeout, String requestedKey, ref StringBuilder accessKey)
        {
            // requestedKey goes in as a string; accessKey is passed on without ref, so the library
            // works with the caller's StringBuilder object and the wrapper never replaces it.
            Int32 rc;
            String fn = "ViLock";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2},{3},{4},...) called\n", fn, vi, lockType, timeout, requestedKey));
            }

            if (_useKeysightVisa)
            {
                rc = KtVisa.viLock(vi, lockType, timeout, requestedKey, accessKey);
            }
            else
            {
                rc = Visa.viLock(vi, lockType, timeout, requestedKey, accessKey);
            }

            if (VerboseLevel > 0)
            {
                // At VerboseLevel above 0 this calls accessKey.ToString(), so accessKey must not
                // be null while logging is on. The same holds for desc in ViFindRsrc, ViFindNext
                // and ViStatusDesc, and for attrValue in the StringBuilder ViGetAttribute.
                DebugPrint(String.Format("{0}({1},{2},{3},{4},{5}) returned {6:x}\n", fn, vi, lockType, timeout, requestedKey, accessKey.ToString(), rc));
            }
            return rc;
        }

        /// <summary>
        /// VISA viUnlock wrapper
        /// </summary>
        public override Int32 ViUnlock(Int32 vi)
        {
            Int32 rc;
            String fn = "ViUnlock";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) called\n", fn, vi));
            }

            if (_useKeysightVisa)
            {
                rc = KtVisa.viUnlock(vi);
            }
            else
            {
                rc = Visa.viUnlock(vi);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) returned {2:x}\n", fn, vi, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISA viFindRsrc wrapper
        /// </summary>
        public override Int32 ViFindRsrc(Int32 sesn, String expr, out Int32 vi, out Int32 retCount, ref StringBuilder desc)
        {
            // vi receives the find-list handle that ViFindNext later takes; retCount and the first
            // matching description in desc come back from the same call.
            Int32 rc;
            String fn = "ViFindRsrc";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2},...) called\n", fn, sesn, expr));
            }

            if (_useKeysightVisa)
            {
                rc = KtVisa.viFindRsrc(sesn, expr, out vi, out retCount, desc);
            }
            else
            {
                rc = Visa.viFindRsrc(sesn, expr, out vi, out retCount, desc);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2},{3},{4},{5}) returned {6:x}\n", fn, sesn, expr, vi, retCount, desc.ToString(), rc));
            }
            return rc;
        }

        /// <summary>
        /// VISA viFindNext wrapper
        /// </summary>
        public override Int32 ViFindNext(Int32 vi, ref StringBuilder desc)
        {
            // desc receives the next description from the find list named by vi, replacing what
            // the caller's builder held.
            Int32 rc;
            String fn = "ViFindNext";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},...) called\n", fn, vi));
            }

            if (_useKeysightVisa)
            {
                rc = KtVisa.viFindNext(vi, desc);
            }
            else
            {
                rc = Visa.viFindNext(vi, desc);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2}) returned {3:x}\n", fn, vi, desc.ToString(), rc));
            }
            return rc;
        }

        /// <summary>
        /// VISA viParseRsrcEx
        /// </summary>
        public override Int32 ViParseRsrcEx(Int32 sesn, String desc, ref Int16 intfType, ref Int16 intfNum, ref StringBuilder rsrcClass, ref StringBuilder expandedUnaliasedName, ref StringBuilder aliasIfExists)
        {
            // The three StringBuilders receive the resource class, expanded name and alias. The
            // log hands them to String.Format directly, which prints their text and tolerates
            // null.
            Int32 rc;
            String fn = "viParseRsrcEx";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2},...) called\n", fn, sesn, desc));
            }

            if (_useKeysightVisa)
            {
                rc = KtVisa.viParseRsrcEx(sesn, desc, ref intfType, ref intfNum, rsrcClass, expandedUnaliasedName, aliasIfExists);
            }
            else
            {
                rc = Visa.viParseRsrcEx(sesn, desc, ref intfType, ref intfNum, rsrcClass, expandedUnaliasedName, aliasIfExists);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2},{3},{4},{5},{6},{7}) returned {8:x}\n", fn, sesn, desc, intfType, intfNum, rsrcClass, expandedUnaliasedName, aliasIfExists, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISA viGetAttribute with byte* parameter
        /// </summary>
        public override Int32 ViGetAttribute(Int32 vi, Int32 attrName, out Byte attrValue)
        {
            // The four ViGetAttribute overloads differ only in the type of the value that comes
            // back (Byte, Int16, Int32 or StringBuilder), and C# picks one from the caller's
            // variable type. attrName is logged in hexadecimal.
            Int32 rc;
            String fn = "ViGetAttribute";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2:x},...) called\n", fn, vi, attrName));
            }

            if (_useKeysightVisa)
            {
                rc = KtVisa.viGetAttribute(vi, attrName, out attrValue);
            }
            else
            {
                rc = Visa.viGetAttribute(vi, attrName, out attrValue);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2:x},{3}) returned {4:x}\n", fn, vi, attrName, attrValue, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISA viGetAttribute with word* parameter
        /// </summary>
        public override Int32 ViGetAttribute(Int32 vi, Int32 attrName, out Int16 attrValue)
        {
            // Int16 variant; same flow as the Byte overload.
            Int32 rc;
            String fn = "ViGetAttribute";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2:x},...) called\n", fn, vi, attrName));
            }

            if (_useKeysightVisa)
            {
                rc = KtVisa.viGetAttribute(vi, attrName, out attrValue);
            }
            else
            {
                rc = Visa.viGetAttribute(vi, attrName, out attrValue);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2:x},{3}) returned {4:x}\n", fn, vi, attrName, attrValue, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISA viGetAttribute with long* parameter
        /// </summary>
        public override Int32 ViGetAttribute(Int32 vi, Int32 attrName, out Int32 attrValue)
        {
            // Int32 variant; same flow as the Byte overload.
            Int32 rc;
            String fn = "ViGetAttribute";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2:x},...) called\n", fn, vi, attrName));
            }

            if (_useKeysightVisa)
            {
                rc = KtVisa.viGetAttribute(vi, attrName, out attrValue);
            }
            else
            {
                rc = Visa.viGetAttribute(vi, attrName, out attrValue);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2:x},{3}) returned {4:x}\n", fn, vi, attrName, attrValue, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISA viGetAttribute with param that is a pointer to a zero terminated string
        /// </summary>
        public override Int32 ViGetAttribute(Int32 vi, Int32 attrName, ref StringBuilder attrValue)
        {
            // The string variant passes the caller's StringBuilder on for the library to fill, and
            // the log reads it back with ToString.
            Int32 rc;
            String fn = "ViGetAttribute";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2:x},...) called\n", fn, vi, attrName));
            }

            if (_useKeysightVisa)
            {
                rc = KtVisa.viGetAttribute(vi, attrName, attrValue);
            }
            else
            {
                rc = Visa.viGetAttribute(vi, attrName, attrValue);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2:x},{3}) returned {4:x}\n", fn, vi, attrName, attrValue.ToString(), rc));
            }
            return rc;
        }

        /// <summary>
        /// VISA viSetAttrobute with byte as 'attrValue'
        /// </summary>
        public override Int32 ViSetAttribute(Int32 vi, Int32 attrName, Byte attrValue)
        {
            // The ViSetAttribute overloads are chosen by the type of attrValue: an int literal
            // such as 5 selects the Int32 version, while (Int16)5 or a Byte variable selects a
            // narrower one.
            Int32 rc;
            String fn = "ViSetAttribute";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2:x}, {3}) called\n", fn, vi, attrName, attrValue));
            }

            if (_useKeysightVisa)
            {
                rc = KtVisa.viSetAttribute(vi, attrName, attrValue);
            }
            else
            {
                rc = Visa.viSetAttribute(vi, attrName, attrValue);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2:x}, {3}) returned {4:x}\n", fn, vi, attrName, attrValue, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISA viSetAttrobute with word as 'attrValue'
        /// </summary>
        public override Int32 ViSetAttribute(Int32 vi, Int32 attrName, Int16 attrValue)
        {
            // Int16 variant; same flow as the Byte overload.
            Int32 rc;
            String fn = "ViSetAttribute";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2:x}, {3}) called\n", fn, vi, attrName, attrValue));
            }

            if (_useKeysightVisa)
            {
                rc = KtVisa.viSetAttribute(vi, attrName, attrValue);
            }
            else
            {
                rc = Visa.viSetAttribute(vi, attrName, attrValue);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2:x}, {3}) returned {4:x}\n", fn, vi, attrName, attrValue, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISA viSetAttrobute with long as 'attrValue'
        /// </summary>
        public override Int32 ViSetAttribute(Int32 vi, Int32 attrName, Int32 attrValue)
        {
            // Int32 variant; same flow as the Byte overload.
            Int32 rc;
            String fn = "ViSetAttribute";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2:x}, {3}) called\n", fn, vi, attrName, attrValue));
            }

            if (_useKeysightVisa)
            {
                rc = KtVisa.viSetAttribute(vi, attrName, attrValue);
            }
            else
            {
                rc = Visa.viSetAttribute(vi, attrName, attrValue);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2:x}, {3}) returned {4:x}\n", fn, vi, attrName, attrValue, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISA viGpibControlREN wrapper
        /// </summary>
        public override Int32 ViGpibControlREN(Int32 vi, Int16 mode)
        {
            // mode is forwarded as given, and both mode and the hex return code appear in the log.
            Int32 rc;
            String fn = "ViGpibControlREN";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}) called\n", fn, vi, mode));
            }

            if (_useKeysightVisa)
            {
                rc = KtVisa.viGpibControlREN(vi, mode);
            }
            else
            {
                rc = Visa.viGpibControlREN(vi, mode);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}) returned {3:x}\n", fn, vi, mode, rc));
            }
            return rc;
        }

        /// <summary>
        /// Reads raw bytes into the caller's buffer through the selected library; count is passed
        /// as given and retCount is what the library reports. The wrapper never assigns buffer, so
        /// the ref only passes the caller's variable through.
        /// </summary>
        public override Int32 ViRead(Int32 vi, ref Byte[] buffer, Int32 count, out Int32 retCount)
        {
            Int32 rc;
            String fn = "viRead";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}, ...) called\n", fn, vi, "ref byte [] buffer", count));
            }

            if (_useKeysightVisa)
            {
                rc = KtVisa.viRead(vi, buffer, count, out retCount);
            }
            else
            {
                rc = Visa.viRead(vi, buffer, count, out retCount);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}, {4}) returned {5:x}\n", fn, vi, "ref byte [] buffer", count, retCount, rc));
            }
            return rc;
        }

        /// <summary>
        /// Text variant of viRead: asciiResults comes from the binding's own string overload with
        /// maxCount as its limit, and the log prints the text itself.
        /// </summary>
        public override Int32 ViRead(Int32 vi, out String asciiResults, Int32 maxCount)
        {
            Int32 rc;
            String fn = "viRead";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, ...) called\n", fn, vi));
            }

            if (_useKeysightVisa)
            {
                rc = KtVisa.viRead(vi, out asciiResults, maxCount);
            }
            else
            {
                rc = Visa.viRead(vi, out asciiResults, maxCount);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}) returned {4:x}\n", fn, vi, asciiResults, maxCount, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISA viWrite wrapper for byte[] data.
        /// </summary>
        public override Int32 ViWrite(Int32 vi, Byte[] buffer, Int32 count, out Int32 retCount)
        {
            // The 'called' message has no trailing newline, so the 'returned' line that follows
            // continues on the same console line.
            Int32 rc;
            String fn = "viWrite";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}, ", fn, vi, "ref byte [] buffer", count));
            }

            if (_useKeysightVisa)
            {
                rc = KtVisa.viWrite(vi, buffer, count, out retCount); 
            }
            else
            {
                rc = Visa.viWrite(vi, buffer, count, out retCount); 
            }            

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}, {4}) returned {5:x}\n", fn, vi, "ref byte [] buffer", count, retCount, rc));
            }
            return rc;
        }

        /// <summary>
        /// writeFmt is passed to the library's viPrintf as the whole format, with no further
        /// arguments, and it is logged verbatim.
        /// </summary>
        public override Int32 ViPrintf(Int32 vi, String writeFmt)
        {
            Int32 rc;
            String fn = "viPrintf";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}) called\n", fn, vi, writeFmt));
            }

            if (_useKeysightVisa)
            {
                rc = KtVisa.viPrintf(vi, writeFmt);
            }
            else
            {
                rc = Visa.viPrintf(vi, writeFmt);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}) returned {3:x}\n", fn, vi, writeFmt, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISA viStatusDesc wrapper
        /// </summary>
        public override Int32 ViStatusDesc(Int32 vi, Int32 status, ref StringBuilder desc)
        {
            // status is the code to describe, and desc receives its text from the selected
            // library.
            Int32 rc;
            String fn = "ViStatusDesc";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2:x},...) called\n", fn, vi, status));
            }
            
            if (_useKeysightVisa)
            {
                rc = KtVisa.viStatusDesc(vi, status, desc);
            }
            else
            {
                rc = Visa.viStatusDesc(vi, status, desc);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2:x},{3}) returned {4:x}\n", fn, vi, status, desc.ToString(), rc));
            }
            return rc;
        }

        #endregion

        #region VISA Conflict Manager Functions

        /// <summary>
        /// VISACM_Initialize wrapper
        /// </summary>
        public override Int32 VISACM_Initialize()
        {
            // The conflict-manager wrappers always call VisaConflictMgr, whatever _useKeysightVisa
            // says. Their log is split into an opening part, here "VISACM_Initialize(", and a
            // closing ") returned rc" part with no newline between, so the two read as one line.
            // Each part takes debugPrintLock separately, and return codes here are logged in
            // decimal.
            Int32 rc;

            String fn = "VISACM_Initialize";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}(", fn));

            }

            rc = VisaConflictMgr.VISACM_Initialize();

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", rc));
            }
            return rc;
        }

        /// <summary>
        /// VISACM_Close wrapper.
        /// </summary>
        public override Int32 VISACM_Close()
        {
            // Same split-log pattern as VISACM_Initialize.
            Int32 rc;

            String fn = "VISACM_Close";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}(", fn));

            }

            rc = VisaConflictMgr.VISACM_Close();

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", rc));
            }
            return rc;
        }

        /// <summary>
        /// VISACM_SetStoreConflictsOnly wrapper.
        /// </summary>
        /// <param name="storeConflicts">The store conflicts.</param>
        public override Int32 VISACM_SetStoreConflictsOnly(Int16 storeConflicts)
        {
            // storeConflicts is printed in the opening half, as in
            // "VISACM_SetStoreConflictsOnly(1", and the closing half supplies the parenthesis and
            // return code.
            Int32 rc;

            String fn = "VISACM_SetStoreConflictsOnly";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}", fn, storeConflicts));

            }

            rc = VisaConflictMgr.VISACM_SetStoreConflictsOnly(storeConflicts);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", rc));
            }
            return rc;
        }

        /// <summary>
        /// VISACM_GetStoreConflictsOnly wrapper.
        /// </summary>
        /// <param name="conflictSetting">The conflict setting.</param>
        public override Int32 VISACM_GetStoreConflictsOnly(out Int16 conflictSetting)
        {
            // Query wrappers print their out values in the closing half, after the call, so the
            // log reads "VISACM_GetStoreConflictsOnly(" followed by "1) returned 0".
            Int32 rc;

            String fn = "VISACM_GetStoreConflictsOnly";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}(", fn));

            }

            rc = VisaConflictMgr.VISACM_GetStoreConflictsOnly(out conflictSetting);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}) returned {1}\n", conflictSetting, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISACM_GetConflictTableFilename wrapper.
        /// </summary>
        /// <param name="filename">The filename.</param>
        public override Int32 VISACM_GetConflictTableFilename(ref StringBuilder filename)
        {
            // filename is a builder the library fills; String.Format prints its contents in the
            // closing half of the log.
            Int32 rc;

            String fn = "VISACM_GetConflictTableFilename";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}(", fn));

            }

            rc = VisaConflictMgr.VISACM_GetConflictTableFilename(filename);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}) returned {1}\n", filename, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISACM_GetResourceCount wrapper.
        /// </summary>
        /// <param name="numberRsrcs">The number RSRCS.</param>
        public override Int32 VISACM_GetResourceCount(out Int32 numberRsrcs)
        {
            // The count comes back through the out parameter and is printed before the return
            // code.
            Int32 rc;

            String fn = "VISACM_GetResourceCount";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}(", fn));

            }

            rc = VisaConflictMgr.VISACM_GetResourceCount(out numberRsrcs);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}) returned {1}\n", numberRsrcs, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISACM_ClearResourceHandlersFromTable wrapper.
        /// </summary>
        public override Int32 VISACM_ClearResourceHandlersFromTable()
        {
            // Same split-log pattern, with no arguments and only the return code printed after the
            // call.
            Int32 rc;

            String fn = "VISACM_ClearResourceHandlersFromTable";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}(", fn));

            }

            rc = VisaConflictMgr.VISACM_ClearResourceHandlersFromTable();

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", rc));
            }
            return rc;
        }

        /// <summary>
        /// VISACM_CreateHandler wrapper.
        /// </summary>
        /// <param name="interfaceType">Type of the interface.</param>
        /// <param name="interfaceNumber">The interface number.</param>
        /// <param name="sessionType">Type of the session.</param>
        /// <param name="guid_SRM">The GU id_ SRM.</param>
        /// <param name="conflictHandlerType">Type of the conflict handler.</param>
        /// <param name="comments">The comments.</param>
        public override Int32 VISACM_CreateHandler(Int16 interfaceType, Int16 interfaceNumber, String sessionType, String guid_SRM, Int16 conflictHandlerType, String comments)
        {
            // All six arguments are printed in the opening half before the call, so the log shows
            // what was requested even when the library returns an error.
            Int32 rc;

            String fn = "VISACM_CreateHandler";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2},{3},{4},{5},{6}", fn, interfaceType, interfaceNumber, sessionType, guid_SRM, conflictHandlerType, comments));

            }

            rc = VisaConflictMgr.VISACM_CreateHandler(interfaceType, interfaceNumber, sessionType, guid_SRM, conflictHandlerType, comments);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", rc));
            }
            return rc;
        }

        /// <summary>
        /// VISACM_DeleteHandler wrapper.
        /// </summary>
        /// <param name="interfaceType">Type of the interface.</param>
        /// <param name="interfaceNumber">The interface number.</param>
        /// <param name="sessionType">Type of the session.</param>
        /// <param name="guid_SRM">The GU id_ SRM.</param>
        public override Int32 VISACM_DeleteHandler(Int16 interfaceType, Int16 interfaceNumber, String sessionType, String guid_SRM)
        {
            // The four identifying arguments are printed before the call, and only the return code
            // after it.
            Int32 rc;

            String fn = "VISACM_DeleteHandler";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2},{3},{4}", fn, interfaceType, interfaceNumber, sessionType, guid_SRM));

            }

            rc = VisaConflictMgr.VISACM_DeleteHandler(interfaceType, interfaceNumber, sessionType, guid_SRM);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", rc));
            }
            return rc;
        }

        /// <summary>
        /// VISACM_DeleteHandlerByGUID wrapper.
        /// </summary>
        /// <param name="guid_SRM">The GU id_ SRM.</param>
        public override Int32 VISACM_DeleteHandlerByGUID(String guid_SRM)
        {
            // guid_SRM is printed before the call and passed through unchanged.
            Int32 rc;

            String fn = "VISACM_DeleteHandlerByGUID";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}", fn, guid_SRM));

            }

            rc = VisaConflictMgr.VISACM_DeleteHandlerByGUID(guid_SRM);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", rc));
            }
            return rc;
        }

        /// <summary>
        /// VISACM_DeleteResourceByIndex wrapper.
        /// </summary>
        /// <param name="resourceIndex">Index of the resource.</param>
        public override Int32 VISACM_DeleteResourceByIndex(Int32 resourceIndex)
        {
            // resourceIndex is printed before the call and passed through unchanged.
            Int32 rc;

            String fn = "VISACM_DeleteResourceByIndex";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}", fn, resourceIndex));

            }

            rc = VisaConflictMgr.VISACM_DeleteResourceByIndex(resourceIndex);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", rc));
            }
            return rc;
        }

        /// <summary>
        /// VISACM_FindChosenHandler wrapper.
        /// </summary>
        /// <param name="interfaceType">Type of the interface.</param>
        /// <param name="interfaceNumber">The interface number.</param>
        /// <param name="sessionType">Type of the session.</param>
        /// <param name="guid_SRM">The GU id_ SRM.</param>
        /// <param name="conflictHandlerType">Type of the conflict handler.</param>
        public override Int32 VISACM_FindChosenHandler(Int16 interfaceType, Int16 interfaceNumber, String sessionType, StringBuilder guid_SRM, out Int16 conflictHandlerType)
        {
            // guid_SRM is a StringBuilder the library fills. The opening half prints its contents
            // before the call, so it shows what the caller put in, not the result; only
            // conflictHandlerType is printed afterwards.
            Int32 rc;

            String fn = "VISACM_FindChosenHandler";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2},{3},{4},", fn, interfaceType, interfaceNumber, sessionType, guid_SRM));

            }

            rc = VisaConflictMgr.VISACM_FindChosenHandler(interfaceType, interfaceNumber, sessionType, guid_SRM, out conflictHandlerType);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}) returned {1}\n", conflictHandlerType, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISACM_QueryResource wrapper.
        /// </summary>
        /// <param name="resourceIndex">Index of the resource.</param>
        /// <param name="interfaceType">Type of the interface.</param>
        /// <param name="interfaceNumber">The interface number.</param>
        /// <param name="sessionType">Type of the session.</param>
        /// <param name="numHandlers">The number handlers.</param>
        public override Int32 VISACM_QueryResource(Int32 resourceIndex, out Int16 interfaceType, out Int16 interfaceNumber, ref StringBuilder sessionType, out Int16 numHandlers)
        {
            // sessionType is filled in place by the library, while interfaceType, interfaceNumber
            // and numHandlers come back as out values; all four are printed after the call.
            Int32 rc;

            String fn = "VISACM_QueryResource";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},", fn, resourceIndex));

            }

            rc = VisaConflictMgr.VISACM_QueryResource(resourceIndex, out interfaceType, out interfaceNumber, sessionType, out numHandlers);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0},{1},{2},{3}) returned {4}\n", interfaceType, interfaceNumber, sessionType, numHandlers, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISACM_QueryResourceHandler wrapper.
        /// </summary>
        /// <param name="resourceIndex">Index of the resource.</param>
        /// <param name="handlerIndex">Index of the handler.</param>
        /// <param name="guid_SRM">The GU id_ SRM.</param>
        /// <param name="conflictHandlerType">Type of the conflict handler.</param>
        /// <param name="comments">The comments.</param>
        public override Int32 VISACM_QueryResourceHandler(Int32 resourceIndex, Int32 handlerIndex, ref StringBuilder guid_SRM, out Int16 conflictHandlerType, ref StringBuilder comments)
        {
            // guid_SRM and comments are builders filled by the library and conflictHandlerType is
            // an out value; all three are printed after the call.
            Int32 rc;

            String fn = "VISACM_QueryResourceHandler";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2},", fn, resourceIndex, handlerIndex));

            }

            rc = VisaConflictMgr.VISACM_QueryResourceHandler(resourceIndex, handlerIndex, guid_SRM, out conflictHandlerType, comments);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0},{1},{2}) returned {3}\n", guid_SRM, conflictHandlerType, comments, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISACM_GetVisaPreferred wrapper.
        /// </summary>
        /// <param name="guid_SRM">The GU id_ SRM.</param>
        public override Int32 VISACM_GetVisaPreferred(ref StringBuilder guid_SRM)
        {
            // guid_SRM is filled by the library and printed in the closing half.
            Int32 rc;

            String fn = "VISACM_GetVisaPreferred";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}(", fn));

            }

            rc = VisaConflictMgr.VISACM_GetVisaPreferred(guid_SRM);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}) returned {1}\n", guid_SRM, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISACM_SetVisaPreferred wrapper.
        /// </summary>
        /// <param name="guid_SRM">The GU id_ SRM.</param>
        public override Int32 VISACM_SetVisaPreferred(String guid_SRM)
        {
            // guid_SRM is printed before the call and passed through unchanged.
            Int32 rc;

            String fn = "VISACM_SetVisaPreferred";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}", fn, guid_SRM));

            }

            rc = VisaConflictMgr.VISACM_SetVisaPreferred(guid_SRM);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", rc));
            }
            return rc;
        }

        /// <summary>
        /// VISACM_GetInstalledVisaCount wrapper.
        /// </summary>
        /// <param name="numberOfVisas">The number of visas.</param>
        public override Int32 VISACM_GetInstalledVisaCount(out Int32 numberOfVisas)
        {
            // numberOfVisas comes back through the out parameter and is printed before the return
            // code.
            Int32 rc;

            String fn = "VISACM_GetInstalledVisaCount";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}(", fn));

            }

            rc = VisaConflictMgr.VISACM_GetInstalledVisaCount(out numberOfVisas);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}) returned {1}\n", numberOfVisas, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISACM_GetInstalledVisa wrapper.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="vendorID">The vendor ID.</param>
        /// <param name="guid_SRM">The GU id_ SRM.</param>
        /// <param name="visaPathLocation">The visa path location.</param>
        /// <param name="visaFriendlyName">Name of the visa friendly.</param>
        /// <param name="comments">The comments.</param>
        public override Int32 VISACM_GetInstalledVisa(Int32 index, out Int16 vendorID, ref StringBuilder guid_SRM, ref StringBuilder visaPathLocation, ref StringBuilder visaFriendlyName, ref StringBuilder comments)
        {
            // vendorID comes back as an out value and the four builders are filled by the library;
            // all five are printed after the call.
            Int32 rc;

            String fn = "VISACM_GetInstalledVisa";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},", fn, index));

            }

            rc = VisaConflictMgr.VISACM_GetInstalledVisa(index, out vendorID, guid_SRM, visaPathLocation, visaFriendlyName, comments);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0},{1},{2},{3},{4}) returned {5}\n", vendorID, guid_SRM, visaPathLocation, visaFriendlyName, comments, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISACM_GetVisaEnabled wrapper.
        /// </summary>
        /// <param name="guid_SRM">The GU id_ SRM.</param>
        /// <param name="enabled">The enabled.</param>
        public override Int32 VISACM_GetVisaEnabled(String guid_SRM, out Int16 enabled)
        {
            // guid_SRM is printed before the call and enabled after it.
            Int32 rc;

            String fn = "VISACM_GetVisaEnabled";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},", fn, guid_SRM));

            }

            rc = VisaConflictMgr.VISACM_GetVisaEnabled(guid_SRM, out enabled);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}) returned {1}\n", enabled, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISACM_SetVisaEnabled wrapper.
        /// </summary>
        /// <param name="guid_SRM">The GU id_ SRM.</param>
        /// <param name="enabled">The enabled.</param>
        public override Int32 VISACM_SetVisaEnabled(String guid_SRM, Int16 enabled)
        {
            // Both arguments are printed before the call; only the return code follows.
            Int32 rc;

            String fn = "VISACM_SetVisaEnabled";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2},", fn, guid_SRM, enabled));

            }

            rc = VisaConflictMgr.VISACM_SetVisaEnabled(guid_SRM, enabled);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", rc));
            }
            return rc;
        }

        /// <summary>
        /// VISACM_FlushConflictFile wrapper.
        /// </summary>
        /// <param name="behavior">The behavior.</param>
        /// <param name="fileOnDiskWasNewer">The file on disk was newer.</param>
        public override Int32 VISACM_FlushConflictFile(Int16 behavior, out Int16 fileOnDiskWasNewer)
        {
            // behavior is printed before the call and fileOnDiskWasNewer after it.
            Int32 rc;

            String fn = "VISACM_FlushConflictFile";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},", fn, behavior));

            }

            rc = VisaConflictMgr.VISACM_FlushConflictFile(behavior, out fileOnDiskWasNewer);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}) returned {1}\n", fileOnDiskWasNewer, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISACM_GetIsDirty wrapper.
        /// </summary>
        /// <param name="isDirty">Is dirty?</param>
        public override Int32 VISACM_GetIsDirty(out Int16 isDirty)
        {
            // isDirty comes back through the out parameter and is printed before the return code.
            Int32 rc;

            String fn = "VISACM_GetIsDirty";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}(", fn));

            }

            rc = VisaConflictMgr.VISACM_GetIsDirty(out isDirty);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}) returned {1}\n", isDirty, rc));
            }
            return rc;
        }

        /// <summary>
        /// VISACM_ReloadFile wrapper.
        /// </summary>
        public override Int32 VISACM_ReloadFile()
        {
            // Same split-log pattern with no arguments.
            Int32 rc;

            String fn = "VISACM_ReloadFile";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}(", fn));

            }

            rc = VisaConflictMgr.VISACM_ReloadFile();

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", rc));
            }
            return rc;
        }

        /// <summary>
        /// VISACM_ClearEntireTable wrapper.
        /// </summary>
        public override Int32 VISACM_ClearEntireTable()
        {
            // Same split-log pattern with no arguments.
            Int32 rc;

            String fn = "VISACM_ClearEntireTable";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}(", fn));

            }

            rc = VisaConflictMgr.VISACM_ClearEntireTable();

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", rc));
            }
            return rc;
        }


        #endregion

        #region Helper functions

        //------------------------------------------
        // DebugPrint
        //
        // Prints the message out to the ConsoleWindow.
        //
        //------------------------------------------
        protected void DebugPrint(String message)
        {
            // Make sure the delegate is not null.
            if (RemoteServer.mAppendTextDelegate != null)
            {
                // The lock keeps messages from concurrent calls from interleaving inside the
                // delegate; when no delegate is set the message is dropped and no lock is taken.
                lock (debugPrintLock)
                {
                    // Invoke the delegate.
                    RemoteServer.mAppendTextDelegate(message);
                }
            }
        }

        //------------------------------------------
        // IPAddressEXToHostAddrIPv4
        //
        // Convert the ipAddressEX into a
        // 32 bit integer to be used at the
        // host address for the SICL RPC.
        //
        //------------------------------------------
        protected static int IPAddressEXToHostAddrIPv4(IPAddressEX ipAddressEX)
        {
            // Only indexes 0 to 3 of the address bytes are read, so this serves IPv4 addresses.
            Byte[] b = ipAddressEX.GetAddressBytes();
            return b[3] << 8 << 8 << 8 | b[2] << 8 << 8 | b[1] << 8 | b[0];
        }


        //------------------------------------------
        // IsServerPresentIPv4
        //
        // Determines if the server is present
        // at the given host address with
        // the given protocol and timeout. It
        // uses the legacy portmapper interface.
        //
        //------------------------------------------
        protected static bool IsServerPresentIPv4(int hostAddr, IPAddressEX.LanProtocolEnum protocol, int timeoutMilliSecs)
        {
            // Asks the remote portmapper which TCP port the chosen RPC program, version 1, is
            // registered on, and treats a nonzero result as the server being present. No
            // connection to the program itself is made.
            Boolean rc = false;

            // The RPC program number to look up.
            UInt32 program;

            // The RPC program version.
            UInt32 version = 1;

            // Create IPv4 address.
            SiclRpc.Sockaddr_in ipAddress;
            ipAddress.sin_family = 2; // AF_INET
            ipAddress.sin_port = 0; // always 0
            // The cast reinterprets the int bit for bit, so the negative values produced for a
            // last octet of 128 or more still give the right address.
            ipAddress.sin_addr = (UInt32) hostAddr;
            // sin_zero is eight chars of padding, left at their default zero value.
            ipAddress.sin_zero = new Char [8];

            // Get certain things based on the network protocol.
            switch (protocol)
            {
                // VXI11 and any unlisted protocol use the same program number; only
                // Vxi11DiscoverySocket selects the other.
                case IPAddressEX.LanProtocolEnum.VXI11: 
                {
                    program = 395183;
                    break;
                }
                case IPAddressEX.LanProtocolEnum.Vxi11DiscoverySocket:
                {
                    program = 395180;
                    break;
                }
                default:
                {
                    program = 395183;
                    break;
                }
            }

            // The SiclRpc class is static.
            // We are calling functions in that class.
            // So we have to lock on it.
	        lock (SiclRpc.msSiclRpcLock)
	        {
                // Set the timeout in milliseconds.  The timeout is used
                // by future TCPRPC connect functions.
                SiclRpc.SetConnectProtocol(1);
                // The protocol and timeout are static settings inside SiclRpc, so they are set and
                // then used by PmapGetPort under the same lock. Without it, a call from another
                // thread between the set and the lookup could change the timeout this lookup runs
                // with.
                SiclRpc.SetConnectTimeout(timeoutMilliSecs);

                // Get the port.
                if (SiclRpc.PmapGetPort(ref ipAddress, program, version, SiclRpc.IPPROTO_TCP) != 0)
                {
                    rc = true;
                }
	        }            
            // rc stays false when the portmapper lookup returns 0.
            return rc;
        }

        #endregion Helper Functions
    }
}
