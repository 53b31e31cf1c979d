/*
 * Relays an interactive console's instrument I/O through a remote VISA client, and turns every
 * outcome into an OperationResponse that carries a status code, an error text and printable
 * content. OpenConnection gets a resource manager handle and a session handle; all later calls use
 * them, and CloseConnection releases them, with a zero session handle meaning not connected.
 * Writes and reads each run on their own background thread, watched by a polling task, and the
 * cancellation sources they publish let CancelIO signal them from another thread. Replies are
 * gathered in chunks, and an IEEE 488.2 definite-length block header decides whether a termination
 * character really ends the reply. Bytes that are not printable are shown as hex markers, and the
 * Timeout and EOL settings are kept on the object and applied to the session when it opens or when
 * they are updated.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ConnectionExpert.Server.Framework.IO;
using Connectivity.Common;
using System.Threading;
using System.Threading.Tasks;
namespace ConnectionExpert.Server.Components.InteractiveIO
{
    /// <summary>
    /// This class does all the I/O between the server and Instrument
    /// </summary>
    public class IOProxy : IIOProxy, IDisposable
    {
        /// <summary>
        /// Remote client to do all the VISA IO
        /// </summary>
        IIORemoteClient mIORemoteClient;
        ILogger mLogger;
        /// <summary>
        /// Milliseconds; this is the initial Timeout, and SetTimeout applies it to the session when
        /// a connection opens.
        /// </summary>
        private const int DefaultTimeout = 5000;
        /// <summary>
        /// Holds a backslash followed by n, not a newline; the constructor replaces the property's
        /// initial value with mDefaultEOLSequence.
        /// </summary>
        private const String DefaultEOL = "\\n";

        #region VISA Variables

        /// <summary>
        /// Default Setting Resource Manager
        /// </summary>
        private Int32 mViDefRM = 0;
        /// <summary>
        /// Session handle
        /// </summary>
        private Int32 mVi = 0;

        #endregion VISA Variables

        /// <summary>
        /// Gets the Resource name String.
        /// </summary>
        public String ResourceName
        {
            get
            {
                // Set only after OpenConnection succeeds; it is empty before the first successful
                // open, and CloseConnection does not clear it.
                return this.mDeviceAddress;
            }
        }

        /// <summary>
        /// Gets the Device session.
        /// </summary>
        public int DevSess
        {
            get
            {
                return mVi;
            }
        }

        /// <summary>
        /// This method determines whether the device is connected.
        /// </summary>
        public Boolean IsConnected
        {
            get
            {
                // A zero session handle is the only sign of disconnection; CloseConnection sets it
                // to zero even when the close call reports an error.
                return this.DevSess != 0;
            }
        }
        /// <summary>
        /// Indicates the last time that IOProxy was called.
        /// </summary>
        public DateTime LastTimeCalled { get; private set; }

        /// <summary>
        /// Last address that opened successfully; ResourceName returns it.
        /// </summary>
        String mDeviceAddress = String.Empty;

        /// <summary>
        /// The newline that is actually in effect by default: it is appended to each command and
        /// trimmed from the end of replies.
        /// </summary>
        private const String mDefaultEOLSequence = "\n";

        /// <summary>
        /// Milliseconds passed to ViOpen; this is separate from Timeout, which SetTimeout applies
        /// to the session afterwards.
        /// </summary>
        private const int mDefaultConnectTimeout = 5000;

        /// <summary>
        /// Size of each ViRead chunk, and also the capacity used for status-description text.
        /// </summary>
        private const int mReadBufferSize = 1024;

        /// <summary>
        /// List of default Commands
        /// </summary>
        String[] mDefaultCommands
            = new String[] { "*IDN?", "*CLS", "*OPC?", "*RCL", "*RST", "*SAV", "*STB?", "*TRG", "*TST?" };

        /// <summary>
        /// Appended to every outgoing command and stripped from the end of the last reply chunk;
        /// each character is trimmed on its own, so a multi-character sequence removes any mix of
        /// those characters.
        /// </summary>
        public String EolSequence { set; get; } = DefaultEOL;

        /// <summary>
        /// Milliseconds; stored even while not connected, and applied to the session on the next
        /// OpenConnection.
        /// </summary>
        public int Timeout { set; get; } = DefaultTimeout;



        /// <summary>
        /// Non-null only while ReadResponseFromInstrument runs; CancelIO cancels it from another
        /// thread to stop the read loop.
        /// </summary>
        CancellationTokenSource mReadCancelTokenSource;
        /// <summary>
        /// Non-null only while SendCommandToInstrument runs; CancelIO cancels it from another
        /// thread.
        /// </summary>
        CancellationTokenSource mWriteCancelTokenSource;
        /// <summary>
        /// Guards Dispose so the remote client is disposed only once.
        /// </summary>
        bool mDisposed = false;

        /// <summary>
        /// IO Proxy Constructor.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="ioRemoteClient"></param>
        public IOProxy(ILogger logger, IIORemoteClient ioRemoteClient)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }
            else if (ioRemoteClient == null)
            {
                throw new ArgumentNullException("ioRemoteClient");
            }
            this.mLogger = logger;
            this.mIORemoteClient = ioRemoteClient;
            // Only stores the settings; nothing reaches the device until OpenConnection, because
            // no session exists yet.
            this.Timeout = DefaultTimeout;
            this.EolSequence = mDefaultEOLSequence;
        }

        ~IOProxy()
        {
            // The finalizer path also disposes the remote client, because Dispose(bool) does not
            // branch on its flag.
            this.Dispose(false);
        }



        public void Dispose()
        {
            this.Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this.mDisposed)
            {
                return;
            }

            if (this.mIORemoteClient != null)
            {
                this.mIORemoteClient.Dispose();
            }
            this.mDisposed = true;
        }

        /// <summary>
        /// Open a Session to the given address
        /// </summary>
        /// <param name="deviceAddress"></param>
        /// <param name="mode"></param>
        /// <param name="optResponse"></param>
        public void OpenConnection(String deviceAddress, int mode, OperationResponse optResponse)
        {
            if (this.mIORemoteClient == null)
            {
                this.FillErrorOptResponse((int)VisaStatusCodes.Err_Handle_Closed, optResponse);
                return;
            }
            try
            {
                Int32 status;
                // Any existing session is closed first so its handles are released; that close
                // reports into a throwaway response and does not affect this one.
                if (this.mVi != 0)
                {
                    OperationResponse response = new OperationResponse();
                    this.CloseConnection(response);
                }

                // The resource manager handle is stored in mViDefRM and ViOpen needs it;
                // CloseConnection releases both handles together.
                status = this.mIORemoteClient.ViOpenDefaultRM(ref this.mViDefRM);
                if (!this.IsIOSucceeded(status))
                {
                    this.FillErrorOptResponse(status, optResponse);
                    return;
                }
                // mode is passed through unchanged as the VISA access mode, and the new session
                // handle lands in mVi.
                status = this.mIORemoteClient.ViOpen(this.mViDefRM, deviceAddress, mode, mDefaultConnectTimeout, ref this.mVi);
                if (!this.IsIOSucceeded(status))
                {
                    this.FillErrorOptResponse(status, optResponse);
                    this.mIORemoteClient.ViClose(this.mViDefRM);
                    this.mViDefRM = 0;
                    return;
                }

                // Socket and VXI-11 sessions get termination-character reads enabled, so a read
                // ends at the terminator; IsTermCharTerminationRequired makes that decision.
                if (this.IsTermCharTerminationRequired(this.mVi))
                {
                    status = this.mIORemoteClient.ViSetAttribute(this.mVi, VisaFunctionCodes.VI_ATTR_TERMCHAR_EN, 1);
                    if (!this.IsIOSucceeded(status))
                    {
                        this.FillErrorOptResponse(status, optResponse);
                        return;

                    }
                }

                // Applies the stored Timeout to the new session; the returned status is not
                // checked, so a rejected timeout does not fail the open.
                this.SetTimeout(Timeout);

                this.mDeviceAddress = deviceAddress;
                // On success, Result is the last status: ViSetAttribute's when termination was
                // enabled, otherwise ViOpen's. Error and Content keep whatever the caller put in
                // them.
                optResponse.Result = status;
            }
            catch (Exception exc)
            {
                // Exceptions are reported with int.MinValue and the exception message instead of a
                // VISA status.
                FillErrorOptResponse(int.MinValue, exc.Message, optResponse);
            }
            this.UpdateTimeStamp();
        }

        /// <summary>
        /// Clses the Instrument connection
        /// </summary>
        /// <param name="optResponse"></param>
        public void CloseConnection(OperationResponse optResponse)
        {
            try
            {
                // Closing when not connected is reported as an error rather than ignored.
                if (!this.IsConnected)
                {
                    this.FillErrorOptResponse((int)VisaStatusCodes.NOT_CONNECTED, optResponse);
                    return;
                }

                Int32 status = 0;
                if (this.mVi != 0)
                {
                    status = this.mIORemoteClient.ViClose(this.mVi);
                    if (!this.IsIOSucceeded(status))
                    {
                        this.FillErrorOptResponse(status, optResponse);
                    }
                    // The handle is zeroed even after a failed close, so IsConnected becomes false
                    // while the error stays in the response.
                    this.mVi = 0;
                }
                if (this.mViDefRM != 0)
                {
                    Int32 rmStatus = this.mIORemoteClient.ViClose(this.mViDefRM);
                    if (!this.IsIOSucceeded(rmStatus))
                    {
                        this.FillErrorOptResponse(rmStatus, optResponse);
                        status = rmStatus;
                    }
                    this.mViDefRM = 0;
                }

                // The remote client stays usable for later connections; Dispose releases it.
                optResponse.Result = status;

            }
            catch (Exception exc)
            {
                FillErrorOptResponse(int.MinValue, exc.Message, optResponse);
            }
            this.UpdateTimeStamp();
        }

        /// <summary>
        /// Sends the caller command to instrument.
        /// </summary>
        /// <param name="commandOrQuery"></param>
        /// <param name="response"></param>
        public void SendCommandToInstrument(String commandOrQuery, OperationResponse response)
        {
            // Each call creates a fresh source and stores it in a field, so CancelIO running on
            // another thread can signal this write.
            this.mWriteCancelTokenSource = new CancellationTokenSource();
            var cancellationToken = this.mWriteCancelTokenSource.Token;
            if (cancellationToken.IsCancellationRequested)
            {
                this.FillErrorOptResponse((int)VisaStatusCodes.Err_Io_Timeout, response);
                return;
            }
            else
            {
                // The task only supervises. It starts a background thread for the blocking write,
                // then checks every 50 ms until that thread ends or cancellation is requested.
                var writeTask = Task.Run(() =>
                {

                    System.Threading.Thread writeThread = new System.Threading.Thread(() =>
                   {
                       this.DoSendCommandToInstrument(commandOrQuery, response);
                   });
                    writeThread.IsBackground = true;
                    writeThread.Start();
                    for (; ; )
                    {
                        if (cancellationToken.IsCancellationRequested || !writeThread.IsAlive)
                        {
                            if (cancellationToken.IsCancellationRequested && writeThread.IsAlive)
                            {
                                // Cancellation does not abort the thread; Join waits for the write
                                // call to return, so cancelling cannot cut short a write that is
                                // blocked in the remote client.
                                writeThread.Join();
                            }
                            break;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(50);
                        }
                    }

                });
                // Blocks the caller until supervision ends, so the method stays synchronous for
                // its caller.
                writeTask.Wait();
                if (cancellationToken.IsCancellationRequested)
                {
                    // A cancelled write is reported as a timeout, overwriting whatever the write
                    // thread put in the response.
                    this.FillErrorOptResponse((int)VisaStatusCodes.Err_Io_Timeout, response);
                }
            }
            // Cleared after the write so CancelIO no longer sees it.
            this.mWriteCancelTokenSource = null;
            this.UpdateTimeStamp();
        }

        /// <summary>
        /// Reads the response from instrument.
        /// </summary>
        /// <param name="optResponse"></param>
        public void ReadResponseFromInstrument(OperationResponse optResponse)
        {
            // Each call creates a fresh source and stores it in a field, so CancelIO can signal
            // this read from another thread.
            this.mReadCancelTokenSource = new CancellationTokenSource();
            var cancellationToken = this.mReadCancelTokenSource.Token;
            if (cancellationToken.IsCancellationRequested)
            {
                this.FillErrorOptResponse((int)VisaStatusCodes.Err_Io_Timeout, optResponse);
                return;
            }
            else
            {
                var readTask = Task.Run(() =>
                {
                    System.Threading.Thread readThread = new System.Threading.Thread(() =>
                    {
                        // The token also goes into the read loop, which checks it between chunks
                        // and stops after the current ViRead returns.
                        this.DoReadResponse(optResponse, cancellationToken);
                    });
                    readThread.IsBackground = true;
                    readThread.Start();
                    for (; ; )
                    {
                        if (cancellationToken.IsCancellationRequested || !readThread.IsAlive)
                        {
                            if (cancellationToken.IsCancellationRequested && readThread.IsAlive)
                            {
                                // Join waits for the read thread to notice the token and leave its
                                // loop; it does not interrupt a ViRead that is in progress.
                                readThread.Join();
                            }
                            break;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(50);

                        }
                    }
                });
                readTask.Wait();
                if (cancellationToken.IsCancellationRequested)
                {
                    // Discards any bytes still in the session's read buffer, so part of a
                    // cancelled reply does not show up in the next read.
                    this.mIORemoteClient.ViFlush(this.mVi, (short)VisaFunctionCodes.VI_READ_BUF);
                    this.FillErrorOptResponse((int)VisaStatusCodes.Err_Io_Timeout, optResponse);
                }
            }
            this.mReadCancelTokenSource = null;
            this.UpdateTimeStamp();
        }

        /// <summary>
        /// Send command and read the response
        /// </summary>
        /// <param name="commandOrQuery"></param>
        /// <param name="optResponse"></param>
        public void SendCommandAndReadResponse(String commandOrQuery, OperationResponse optResponse)
        {
            try
            {               
                // Writes first, reusing the same response object, so a successful read replaces
                // the '->command' content with the reply.
                this.SendCommandToInstrument(commandOrQuery, optResponse);
                // A failed or cancelled write leaves a negative Result, and then no read is
                // attempted.
                if (this.IsIOSucceeded(optResponse.Result))
                {
                    this.ReadResponseFromInstrument(optResponse);
                }
            }
            catch (Exception exc)
            {
                FillErrorOptResponse(int.MinValue, exc.Message, optResponse);
            }
            finally
            {
                // Clears both cancellation sources even if an exception escaped, so CancelIO
                // cannot signal an operation that has finished.
                this.mWriteCancelTokenSource = null;
                this.mReadCancelTokenSource = null;
            }
            this.UpdateTimeStamp();
        }

        /// <summary>
        /// Cancels the ongoing IO.
        /// </summary>
        /// <param name="optResponse"></param>
        public void CancelIO(OperationResponse optResponse)
        {
            try
            {
                if (!this.IsConnected)
                {
                    this.FillErrorOptResponse((int)VisaStatusCodes.NOT_CONNECTED, optResponse);
                    return;
                }

                // Both sources are checked because SendCommandAndReadResponse writes and then
                // reads; whichever one is in flight gets signalled.
                CancellationTokenSource writeSource = this.mWriteCancelTokenSource;
                if (writeSource != null)
                {
                    writeSource.Cancel();
                }
                CancellationTokenSource readSource = this.mReadCancelTokenSource;
                if (readSource != null)
                {
                    readSource.Cancel();
                }
                if (this.mWriteCancelTokenSource == null && this.mReadCancelTokenSource == null)
                {
                    // When no I/O is in flight, the cancel is reported as an error with a fixed
                    // message.
                    this.FillErrorOptResponse(int.MinValue, "No io need to be canceled", optResponse);
                }
                else
                {
                    // Success here only means cancellation was requested; the I/O threads finish
                    // on their own, and the cancelled call reports its own timeout.
                    optResponse.Result = (int)VisaStatusCodes.VI_SUCCESS;
                    optResponse.Error = String.Empty;
                    optResponse.Content = String.Format(" ! Thread was being aborted.{0}!Read aborted", Environment.NewLine);
                }
            }
            catch (Exception exc)
            {
                this.FillErrorOptResponse(int.MinValue, exc.Message, optResponse);
            }
            this.UpdateTimeStamp();
        }

        /// <summary>
        /// Reports the stored settings without touching the device, so it also works while
        /// disconnected.
        /// </summary>
        public void GetIIOConfiguration(GetIIOConfigurationResponse iioConfigurationResponse)
        {
            iioConfigurationResponse.Result = (int)VisaStatusCodes.VI_SUCCESS;
            iioConfigurationResponse.Error = String.Empty;

            iioConfigurationResponse.Content = String.Empty;
            iioConfigurationResponse.Timeout = Timeout;
            iioConfigurationResponse.EOLSequence = EolSequence;

            this.UpdateTimeStamp();
        }

        public void UpdateIIOConfiguration(int timeout, String eolSequence, OperationResponse optResponse)
        {
            try
            {

                // When not connected, SetTimeout sends nothing and its status is not checked; the
                // new values are still stored, and the next OpenConnection applies Timeout.
                int status = this.SetTimeout(timeout);
                if (this.mVi > 0 && !this.IsIOSucceeded(status))
                {
                    this.FillErrorOptResponse(status, optResponse);
                    return;
                }

                Timeout = timeout;
                EolSequence = eolSequence;

                optResponse.Result = (int)VisaStatusCodes.VI_SUCCESS;
                optResponse.Error = String.Empty;
                optResponse.Content = String.Empty;

            }
            catch (Exception exc)
            {
                this.FillErrorOptResponse(int.MinValue, exc.Message, optResponse);
            }
            this.UpdateTimeStamp();
        }

        /// <summary>
        /// Reads the status byte through the remote client; Content shows it in hex and decimal,
        /// for example 65 gives '&lt;- 0x41, (65)'.
        /// </summary>
        public void ReadStb(OperationResponse optResponse)
        {
            try
            {
                if (!this.IsConnected)
                {
                    this.FillErrorOptResponse((int)VisaStatusCodes.NOT_CONNECTED, optResponse);
                    return;
                }
                short stb = 0;
                int retVal = this.mIORemoteClient.ViReadSTB(this.mVi, ref stb);
                if (!this.IsIOSucceeded(retVal))
                {
                    this.FillErrorOptResponse(retVal, optResponse);
                    return;
                }

                optResponse.Result = retVal;
                optResponse.Error = String.Empty;
                optResponse.Content = String.Format("<- 0x{0:X2}, ({0})", stb);
            }
            catch (Exception exc)
            {
                this.FillErrorOptResponse(int.MinValue, exc.Message, optResponse);
            }
            this.UpdateTimeStamp();
        }

        /// <summary>
        /// Sends the SCPI SYST:ERR? query and reads its reply through the usual write and read
        /// pair, including their cancellation and timeout handling.
        /// </summary>
        public void QuerySystemError(OperationResponse optResponse)
        {
            this.SendCommandAndReadResponse("SYST:ERR?", optResponse);
        }

        /// <summary>
        /// Sends a VISA device clear on the session; the fixed Content text records it in the
        /// console output.
        /// </summary>
        public void DeviceClear(OperationResponse optResponse)
        {
            try
            {
                if (!this.IsConnected)
                {
                    this.FillErrorOptResponse((int)VisaStatusCodes.NOT_CONNECTED, optResponse);
                    return;
                }
                int retVal;
                retVal = this.mIORemoteClient.ViClear(this.mVi);
                if (this.IsIOSucceeded(retVal))
                {
                    optResponse.Result = (int)VisaStatusCodes.VI_SUCCESS;
                    optResponse.Error = String.Empty;
                    optResponse.Content = "*Device Clear";
                }
                else
                {
                    this.FillErrorOptResponse(retVal, optResponse);
                }
            }
            catch (Exception exc)
            {
                this.FillErrorOptResponse(int.MinValue, exc.Message, optResponse);
            }
            this.UpdateTimeStamp();
        }

        /// <summary>
        /// Do the sending work.
        /// </summary>
        /// <param name="commandOrQuery"></param>
        /// <param name="optResponse"></param>
        private void DoSendCommandToInstrument(String commandOrQuery, OperationResponse optResponse)
        {
            try
            {
                if (!this.IsConnected)
                {
                    this.FillErrorOptResponse((int)VisaStatusCodes.NOT_CONNECTED, optResponse);
                    return;
                }
                // OnIOStarting and OnIOComplete have empty bodies; the finally block calls
                // OnIOComplete even when the connection check returns early.
                this.OnIOStarting();
                Int32 retCnt = 0;
                // The command is ASCII-encoded with EolSequence appended, so '*IDN?' plus '\n'
                // gives 6 bytes; characters outside ASCII become '?'.
                byte[] curCmd = ASCIIEncoding.ASCII.GetBytes(commandOrQuery + this.EolSequence);
                // retCnt receives the number of bytes actually written, but it is not compared
                // with the length sent.
                int retVal = this.mIORemoteClient.ViWrite(this.mVi, curCmd, curCmd.Length, ref retCnt);

                if (!this.IsIOSucceeded(retVal))
                {
                    this.FillErrorOptResponse(retVal, optResponse);
                    return;
                }

                optResponse.Result = retVal;
                optResponse.Error = String.Empty;
                optResponse.Content = String.Format("->{0}", commandOrQuery);
            }
            catch (Exception exc)
            {
                this.FillErrorOptResponse(int.MinValue, exc.Message, optResponse);
            }
            finally
            {
                OnIOComplete();
            }
        }

        /// <summary>
        /// Performs the reading work.
        /// </summary>
        /// <param name="optResponse"></param>
        /// <param name="token"></param>
        private void DoReadResponse(OperationResponse optResponse, CancellationToken token)
        {
            // Checked before the try, so a disconnected read reports NOT_CONNECTED and calls
            // neither hook.
            if (!this.IsConnected)
            {
                this.FillErrorOptResponse((int)VisaStatusCodes.NOT_CONNECTED, optResponse);
                return;
            }
            // Each ViRead chunk is kept as its own array of exactly the bytes received;
            // ConvertToPrintableString joins them at the end.
            List<byte[]> byteAryList = new List<byte[]>();
            try
            {
                this.OnIOStarting();
                var readBuffer = new byte[mReadBufferSize];
                Int32 retCnt = 0;
                int lenOfResp = 0;
                int status = 0;
                // isValidDataFormat and lenOfResp come from the first chunk only; retryFlag marks
                // that the header check has already run.
                bool isValidDataFormat = false;
                bool retryFlag = false;
                while (true)
                {
                    // Cancellation is checked only between reads; the status becomes a timeout,
                    // which skips the content fill below and leaves the caller to report it.
                    if (token.IsCancellationRequested)
                    {
                        status = (int)VisaStatusCodes.Err_Io_Timeout;
                        break;
                    }
                    retCnt = 0;
                    // readBuffer is passed by ref, so the remote client may hand back a different
                    // array; retCnt says how many of its bytes are valid.
                    status = this.mIORemoteClient.ViRead(this.mVi, ref readBuffer, readBuffer.Length, ref retCnt);
                    if (!this.IsIOSucceeded(status))
                    {
                        this.FillErrorOptResponse(status, optResponse);
                        break;
                    }

                    // Copies only the valid bytes, because the buffer is reused by the next read.
                    var readBytes = new byte[retCnt];
                    for (int index = 0; index < retCnt; index++)
                        readBytes[index] = readBuffer[index];
                    byteAryList.Add(readBytes);
                    if (!retryFlag)
                    {
                        // A definite-length block header gives the total expected length, for
                        // example '#3128' yields 2 + 3 + 128 = 133 bytes.
                        isValidDataFormat = this.IsValid4882BlockHeader(readBytes, out lenOfResp);
                        retryFlag = true;
                    }
                    if (isValidDataFormat)
                    {
                        // Counts down the bytes still expected. A 2006-byte block plus '\n' read
                        // as 1024 and then 983 bytes ends at -1, because the terminator is not
                        // part of the block length.
                        lenOfResp -= retCnt;
                    }

                    // Plain VI_SUCCESS means the read ended at end-of-message, so the reply is
                    // complete.
                    if (status == (int)VisaStatusCodes.VI_SUCCESS)
                        break;
                    else if (status == (int)VisaStatusCodes.VI_SUCCESS_TERM_CHAR)
                    {
                        // A termination character ends a text reply, but inside a binary block it
                        // can be an ordinary data byte, so reading continues while block bytes
                        // remain.
                        if (!isValidDataFormat || lenOfResp <= 0)
                        {
                            break;
                        }
                    }
                    else if (status != (int)VisaStatusCodes.VI_SUCCESS_MAX_CNT)
                    {
                        // Any other non-negative status waits 50 ms before the next read. A full
                        // buffer (VI_SUCCESS_MAX_CNT), or a terminator inside a block, is followed
                        // by another read at once.
                        System.Threading.Thread.Sleep(50);
                    }
                }

                // Content is filled only for a completed reply; a cancel leaves the status at the
                // timeout code, and a read error was already reported inside the loop.
                if (status == (int)VisaStatusCodes.VI_SUCCESS || (status == (int)VisaStatusCodes.VI_SUCCESS_TERM_CHAR && byteAryList.Count > 0))
                {
                    byte[] lastBytes = byteAryList[byteAryList.Count - 1];
                    // Strips every trailing byte found in EolSequence, so 'OK\n\n'
                    // becomes 'OK'; binary data that ends in those bytes is trimmed too.
                    int trimmedLen = lastBytes.Length;
                    while (trimmedLen > 0 && this.EolSequence.IndexOf((char)lastBytes[trimmedLen - 1]) >= 0)
                        trimmedLen--;
                    if (trimmedLen != lastBytes.Length)
                    {
                        // The chunk is replaced only when something was trimmed; the remaining
                        // bytes are kept exactly as received.
                        byte[] trimmedBytes = new byte[trimmedLen];
                        Array.Copy(lastBytes, trimmedBytes, trimmedLen);
                        byteAryList[byteAryList.Count - 1] = trimmedBytes;
                    }
                    optResponse.Result = status;
                    optResponse.Error = String.Empty;
                    optResponse.Content = ConvertToPrintableString(byteAryList);
                }
            }
            catch (Exception exc)
            {
                this.FillErrorOptResponse(int.MinValue, exc.Message, optResponse);
            }
            finally
            {
                OnIOComplete();
            }
        }

        /// <summary>
        /// Fills the Error Info with given result
        /// </summary>
        /// <param name="result"></param>
        /// <param name="optResponse"></param>
        private void FillErrorOptResponse(int result, OperationResponse optResponse)
        {
            optResponse.Result = result;
            StringBuilder buffer = new StringBuilder(mReadBufferSize);
            // Asks the remote client to describe the status code for the current session; the
            // buffer capacity matches the read chunk size.
            this.mIORemoteClient.ViStatusDesc(this.mVi, result, ref buffer);
            optResponse.Error = buffer.ToString();
            optResponse.Content = String.Empty;
        }

        /// <summary>
        /// Fills the Error Info with given result and error message.
        /// </summary>
        /// <param name="result"></param>
        /// <param name="error"></param>
        /// <param name="optResponse"></param>
        private void FillErrorOptResponse(int result, string error, OperationResponse optResponse)
        {
            // Used where no VISA status applies, such as exceptions, and callers pass int.MinValue
            // as the Result.
            optResponse.Result = result;
            optResponse.Error = error;
            optResponse.Content = String.Empty;
        }

        /// <summary>
        /// Parses an IEEE 488.2 definite-length block header and returns the total length of header
        /// plus data; a '#0' header gives a length of 2, so the read loop's countdown treats it as
        /// already complete.
        /// </summary>
        private bool IsValid4882BlockHeader(byte[] data, out int binBlockLength)
        {
            bool ret = false;
            binBlockLength = -1;
            // #[1-9][N][N...N](binary data)
            if (data != null && data.Length >= 3 && data[0] == 0x23 && (data[1] >= 0x30 && data[1] <= 0x39))
            {
                // The digit after '#' says how many length digits follow; the length check makes
                // sure all of them are in this chunk.
                Byte nrOfByte = (byte)(data[1] - 0x30);
                if (data.Length >= nrOfByte + 2)
                {
                    try
                    {
                        int nrOfBinData = 0;
                        int ix = 2;
                        for (int i = ix; i < (ix + nrOfByte); i++)
                        {
                            // Builds the decimal length digit by digit, so '1', '2', '8' gives 1,
                            // then 12, then 128.
                            nrOfBinData = ((nrOfBinData * 10) + (data[i] - 0x30));
                        }
                        ret = true;
                        // The total counts the '#', the count digit, the length digits and the
                        // data, but not the trailing terminator.
                        binBlockLength = 2 + nrOfByte + nrOfBinData;
                    }
                    catch (Exception exc)
                    {
                        System.Console.WriteLine(exc);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Joins the reply chunks into one string; any chunk that holds a byte that is not
        /// printable is rewritten first, so each such byte appears as a hex marker.
        /// </summary>
        private string ConvertToPrintableString(List<byte[]> byteAryList)
        {
            if (byteAryList == null || byteAryList.Count == 0)
                return String.Empty;
            // The format wraps 'x' and two hex digits in guillemets, so for byte 0x1B it yields
            // «x1B».
            string format = String.Format("{0}x{{0:X2}}{1}", '\u00AB', '\u00BB');
            for (int i = 0; i < byteAryList.Count; i++)
            {
                byte[] byteAry = byteAryList[i];
                bool isControl = false;
                for (int j = 0; j < byteAry.Length; j++)
                {
                    // Printable means ASCII 32 to 126 plus LF and CR; a single byte outside that
                    // range marks the whole chunk.
                    if ((byteAry[j] < 32 && byteAry[j] != 10 && byteAry[j] != 13) || byteAry[j] > 126)
                    {
                        isControl = true;
                        break;
                    }
                }
                if (isControl)
                {
                    List<byte> newList = new List<byte>();
                    for (int j = 0; j < byteAry.Length; j++)
                    {
                        // In a marked chunk spaces also become markers, so 'A B' followed by 0x00
                        // turns into A, the marker for 0x20, B, then the marker for 0x00; chunks
                        // that are not marked keep their spaces.
                        if ((byteAry[j] < 32 && byteAry[j] != 10 && byteAry[j] != 13) || byteAry[j] > 126 || (isControl && byteAry[j] == 32))
                        {
                            string surrCode = String.Format(format, byteAry[j]);
                            newList.AddRange(ASCIIEncoding.ASCII.GetBytes(surrCode));
                        }
                        else
                            newList.Add(byteAry[j]);
                    }
                    byteAryList[i] = newList.ToArray();
                }
            }
            // The chunks are concatenated in order and decoded once; a rewritten chunk holds only
            // the bytes produced by ASCII encoding.
            int totalLen = 0;
            for (int i = 0; i < byteAryList.Count; i++)
                totalLen += byteAryList[i].Length;
            byte[] resultBytes = new byte[totalLen];
            if (totalLen > 0)
            {
                int currLen = 0;
                for (int i = 0; i < byteAryList.Count; i++)
                {
                    byteAryList[i].CopyTo(resultBytes, currLen);
                    currLen += byteAryList[i].Length;
                }
                return Encoding.UTF8.GetString(resultBytes);
            }
            else
                return String.Empty;
        }

        /// <summary>
        /// Empty hook that runs before each device write or read.
        /// </summary>
        private void OnIOStarting()
        {

        }

        /// <summary>
        /// Empty hook called from the finally blocks of the write and read workers, so it also runs
        /// after failures.
        /// </summary>
        private void OnIOComplete()
        {

        }

        /// <summary>
        /// VISA reports errors as negative codes; zero and positive completion codes, such as
        /// termination-character or buffer-full completions, count as success.
        /// </summary>
        private bool IsIOSucceeded(int status)
        {
            if (status < 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Decides from the session's resource class and interface type whether reads must stop on
        /// the termination character: always for socket resources, and for INSTR resources only
        /// when the interface resolves to VXI-11.
        /// </summary>
        private bool IsTermCharTerminationRequired(int vi)
        {
            /*  
            To enhance the instrument driver resistance to errors caused by inconsistencies in
            switches. This function will avoid to the following errors:

            -VI_ERROR_TMO: a user may have the VXI11 driver installed (TekVisa) and communicating
            with an instrument that only has the 488.2, leading to a timeout. But if they remove the
            VXI11 jumper from the instrument, they will then communicate properly even if TekVisa is
            installed because it will use the correct interface.

            -Unexpected data returned: a user may have the VXI11 jumper installed but is communicating
            with a 488.2 not VXI11 instrument leading to a timeout or incorrect data being returned.

            -Timeouts: if communicating with a GPIB instrument using VXI11 or vise versa
            -if communicating with TCP/IP socket instrument using VXI11
                May lead to incorrect data being returned ('Read failed' or 488.2 error values). We need
                additional code to verify that TCP/IP sockets talk only to TCPIP SOCKET instruments, etc.
            */
            bool retVal = false;
            // The resource class text is read into a 256-character buffer and compared
            // case-insensitively with the VISA class names.
            StringBuilder sbResourceClass = new StringBuilder(256);
            int status = this.mIORemoteClient.ViGetAttribute(vi, VisaFunctionCodes.VI_ATTR_RSRC_CLASS, ref sbResourceClass);

            if (IsIOSucceeded(status))
            {
                string resourceClass = sbResourceClass.ToString();
                if (string.Compare(resourceClass, VisaFunctionCodes.VI_RSRCCLASS_SOCKET, true) == 0)
                {
                    retVal = true;
                }
                else if (string.Compare(resourceClass, VisaFunctionCodes.VI_RSRCCLASS_INSTR, true) == 0)
                {
                    short intfTypeTekVisaExtension = 0;
                    status = this.mIORemoteClient.ViGetAttribute(vi, VisaFunctionCodes.VI_ATTR_INTF_TYPE, ref intfTypeTekVisaExtension);

                    if (IsIOSucceeded(status))
                    {
                        if (intfTypeTekVisaExtension == VisaFunctionCodes.VI_INTF_TCPIP)
                        {
                            // For TCP/IP interfaces, a vendor attribute whose id is
                            // VI_ATTR_INTF_NUM masked with VI_TEKVISA_EXT_ATTR can refine the type
                            // to VXI-11; if that query fails, the TCP/IP type stays and the result
                            // is false.
                            int intfTypeVXI11ExtensionOffset = (VisaFunctionCodes.VI_ATTR_INTF_NUM & VisaFunctionCodes.VI_TEKVISA_EXT_ATTR);
                            Int16 intfTypeVXI11Extension = 0;
                            //obtain interface type from Tekvisa vendor library as VXI11 is TekVISA extension and does not 
                            //exist in NIVISA spec.
                            status = this.mIORemoteClient.ViGetAttribute(vi, intfTypeVXI11ExtensionOffset, ref intfTypeVXI11Extension);

                            if (IsIOSucceeded(status))
                            {
                                intfTypeTekVisaExtension = intfTypeVXI11Extension;
                            }
                        }

                        if (intfTypeTekVisaExtension == VisaFunctionCodes.VI_INTF_VXI11)
                        {
                            retVal = true;
                        }
                    }
                }
            }
            // Any failed attribute query leads to false, so OpenConnection leaves
            // termination-character reads as they are.
            return retVal;
        }

        /// <summary>
        /// Set the timeout for the I/O connection
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        private int SetTimeout(int timeout)
        {
            // Only a positive handle counts as open; the attribute is the session's I/O timeout in
            // milliseconds, and the VISA status is returned to the caller.
            if (this.mVi > 0)
            {
                return this.mIORemoteClient.ViSetAttribute(this.mVi, VisaFunctionCodes.VI_ATTR_TMO_VALUE, timeout);
            }
            return (int)VisaStatusCodes.NOT_CONNECTED;
        }

        private void UpdateTimeStamp()
        {
            // Records local time; public operations call it on their normal exit path, and early
            // error returns skip it.
            this.LastTimeCalled = DateTime.Now;
        }
    }
}
