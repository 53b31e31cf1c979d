/*
 * Moves data between two nodes through the communication manager's service calls, and each object
 * handles exactly one send or one receive. The sender registers a one-shot service under a unique
 * name, and ToWire builds the map that the receiver passes to StartReceiving. The receiver then
 * registers its own service and calls the sender with startSending, which releases SendLoop.
 * SendLoop reads the source in blocks and calls transfer on the receiver, which writes each block
 * to its stream and replies with pktCnt and bytesRcvd; those replies limit how many blocks are in
 * flight. A zero-length read sends close, a receiver that can read the sender's temp file answers
 * haveFile instead, and both sides end in Abort, which raises the final progress event.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.IO;
using System.Threading;
using System.Globalization;

namespace Keysight.CommunicationsFabric.Protocol
{
	/// <summary>
	/// Supports transferring large arrays or file-like objects using SOAP messages
	/// </summary>
	internal class FileTransfer : IDisposable
	{
		private readonly Logger log = LogManager.GetLogger("FileTransfer");

		/// <summary>
		/// Create new FileTransfer using CommunicationManager.Instance for the connection to send
		/// or receive the file.
		/// </summary>
		public FileTransfer()
		{
			this.TransferLog = DiagnosticsLogger.Create();
		}

		/// <summary>
		/// This event sends back progress messages from the file transfer.
		/// </summary>
		public event EventHandler<TransferProgressEventArgs> OnTransferProgress;

        /// <summary>
        /// Guards the static transferId counter, because several instances may build service names
        /// at the same time.
        /// </summary>
        private static readonly object FileTransferSync = new object();
		/// <summary>
		/// The largest block sent in one transfer call; shorter final reads are sent at their real
		/// length.
		/// </summary>
		private const int DefaultBlockSize = 4 * 1024 * 1024;
		/// <summary>
		/// Number of reusable read buffers; SendLoop picks one by pktsSent modulo 8.
		/// </summary>
		private const int NumAsyncBufs = 8;
		/// <summary>
		/// Shared by every instance, so service names ft1, ft2 and so on stay unique within the
		/// process.
		/// </summary>
		private static int transferId = 0;
		private ICommunicationManager cm;
		/// <summary>
		/// Set by the first StartSending or StartReceiving; a second start on the same object
		/// throws.
		/// </summary>
		private bool used;
		private bool active;
		/// <summary>
		/// Set by the first Abort, so later Abort, Cancel or Dispose calls do nothing.
		/// </summary>
		private bool disposed;
		/// <summary>
		/// Only set when sending a named file; a temp file is created for it, advertised as
		/// tempPath, and deleted on haveFile or when the transfer ends.
		/// </summary>
		private string remoteFilePath;
		/// <summary>
		/// On the sender this is the source being read; on the receiver it is the destination being
		/// written.
		/// </summary>
		private Stream sendStream;
		private  ServiceCalledCallback svcCallback;
		private EventWaitHandle started;
		private EventWaitHandle blockReadySignal;
		private string transferSvcName;
		private string hostId;
		private string svcName;
		/// <summary>
		/// On the receiver this counts the bytes written so far, which is reported back as
		/// bytesRcvd.
		/// </summary>
		private long bytesSent;
		/// <summary>
		/// Sender: the number of the last block handed out. pktsRcvd: on the sender, the highest
		/// acknowledged pktCnt; on the receiver, the count of transfer calls.
		/// </summary>
		private long pktsSent;
		private long pktsRcvd;
		private byte[][] buffer;

		/// <summary>
		/// Result, error and wait path for the ArgMap receive: the decode worker fills encodedData
		/// or decodeError.
		/// </summary>
		private ArgMap encodedData;
		private string decodeError;
		private bool complete;

		public string FilePath
		{
			get
			{
				return this.filePath;
			}
			private set
			{
				this.filePath = value;
			}
		}
		private string filePath;

		internal DiagnosticsLogger TransferLog {
		get {
			return this.transferLog;
		}
		set {
			this.transferLog = value;
		}
		}	private DiagnosticsLogger transferLog;

		/// <summary>
		/// Get/set the CommunicationManager instance to use for sending and receiving file transfers.
		/// </summary>
		public ICommunicationManager MyCommunicationManager
		{
			get
			{
				return this.cm;
			}
			set
			{
				// Changing the manager mid-transfer would leave the registered service on the old
				// manager.
				if (this.active)
					throw new InvalidOperationException("Can't change FileTransfer.MyCommunicationManager while transfer active");
				cm = value;
			}
		}

		/// <summary>
		/// Return true if transfer is complete.
		/// </summary>
		public bool IsComplete
		{
			get { return complete; }
		}

		/// <summary>
		/// Send file contents.
		/// </summary>
		/// <param name="fileToSend">
		/// An absolute file path, or a file-like stream object that was generated by Json data objects or
		/// the DecodeJson ArgMap method.
		/// </param>
		// This will set up things so that the send happens in the background.
		// Check for IsComplete to find when the transfer is complete.
		public void StartSending(String fileToSend)
		{
			// Resolved against the current directory, so the path sent in ToWire is absolute; a
			// missing file throws here before any state changes.
			String localFilePath = Path.GetFullPath(fileToSend);
			Stream f = File.OpenRead(localFilePath);
			this.FilePath = localFilePath;
			this.sendStream = f;
			BeginTransfer();
		}

		/// <summary>
		/// Send file contents to a file-like object.
		/// </summary>
		/// <param name="fileToSend">
		/// A file-like stream object that was generated by Json data objects or
		/// the DecodeJson ArgMap method.
		/// </param>
		// This will set up things so that the send happens in the background.
		// Check for IsComplete to find when the transfer is complete.
		public void StartSending(Stream fileToSend)
		{
			this.FilePath = null;
			this.sendStream = fileToSend;
			BeginTransfer();
		}

		/// <summary>
		/// Send contents of an ArgMap.
		/// </summary>
		/// <param name="dataToSend">
		/// An untyped ArgMap containing only values that can be converted to Json (but not .NET objects)
		/// </param>
		// This will set up things so that the send happens in the background.
		// Check for IsComplete to find when the transfer is complete.
		public void StartSending(ArgMap dataToSend)
		{
			StartSending(dataToSend, 30000);
		}

		/// <summary>
		/// Send contents of an ArgMap.  Like <see cref="StartSending(ArgMap)"/>
		/// but uses a timeout parameter.
		/// </summary>
		/// <param name="dataToSend">An array of bytes containing any untyped ArgMap</param>
		/// <param name="timeout">Timeout in milliseconds</param>			
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void StartSending(ArgMap dataToSend, int timeout)
		{
			this.FilePath = null;
			// A pipe: the encode worker writes into it while SendLoop reads from it on another
			// thread.
			MemoryPipeStream mySendStream = new MemoryPipeStream(30000);
			this.sendStream = mySendStream;
			mySendStream.Logger = this.TransferLog;
			MThreadPool.QueueUserWorkItem(
				delegate() {
					Stream stream = this.sendStream;
					LxiBinaryObjectCoder encoder = new LxiBinaryObjectCoder();
					try
					{
						this.TransferLog.Log("FileTransfer: Starting decoding");
						encoder.Encode(stream, dataToSend);
						// Closing the pipe ends the data, so SendLoop's next Read returns zero and
						// it sends close.
						stream.Close();
					}
					catch (Exception e)
					{
						this.log.Error("Exception encoding data", e);
						this.Abort("Exception encoding data: " + e.Message);
					}
					this.log.Trace("Encoding complete");
				},
				"FileTransfer.encodeThread"
				);

			BeginTransfer();
		}

		private void BeginTransfer()
		{
			if (used)
			{
				throw new InvalidOperationException("Attempt to reuse FileTransfer object not allowed");
			}
			used = true;
			if (this.cm == null)
				this.cm = CommunicationManager.Instance;
			this.active = true;
			this.svcCallback = new ServiceCalledCallback(TransferServiceCalled);
			if (FilePath != null)
				this.remoteFilePath = Path.GetTempFileName();
			lock (FileTransferSync)
			{
				this.transferSvcName = "ft" + Convert.ToString(++transferId, CultureInfo.InvariantCulture);
			}
			// Get ready to service
			lock (this)
			{
				// The service must exist before ToWire's map reaches the receiver, because the
				// receiver calls it with startSending.
				this.cm.AddService(this.transferSvcName, this.svcCallback);
			}			
			// Ready for Send to be called
			started = new EventWaitHandle(false, EventResetMode.ManualReset);
			blockReadySignal = new EventWaitHandle(false, EventResetMode.ManualReset);
			// SendLoop blocks on started until the receiver's startSending or haveFile arrives.
			MThreadPool.QueueUserWorkItem(SendLoop, "FileTransfer.sendThreadLoop");
		}

		/// <summary>
		/// This is the partner transfer service called for Send operations
		/// </summary>
		/// <param name="sourceNodeId">node sending this service call</param>
		/// <param name="opId">operation being requested</param>
		/// <param name="dataToSend">an array of SOAP fields of any type</param>
		/// <returns></returns>
		private ArgMap TransferServiceCalled(String sourceNodeId, String opId, ArgMap dataToSend)
		{
			ArgMap result = new ArgMap();
			TransferLog.Log("FileTransfer: Received opId: " + opId);
			// Remove service from prefixed service list immediately
			this.cm.RemoveService(this.transferSvcName, this.svcCallback);
			if ("startSending".Equals(opId))
			{
				hostId = (String)dataToSend["hostId"];
				this.svcName = (String)dataToSend["svcName"];
				this.FilePath = (String)dataToSend["filePath"];
				lock (this)
				{
					started.Set();
				}
			}
			else if ("haveFile".Equals(opId))
			{
				// haveFile means the receiver reads the file itself: the source is closed and
				// active cleared, so the released SendLoop returns without sending blocks.
				this.sendStream.Close();
				this.sendStream = null;
				active = false;
				complete = true;
				started.Set();
				if (this.remoteFilePath != null)
					File.Delete(remoteFilePath);
			}
			else
			{
				// Clears active before releasing started, so SendLoop returns, then the caller
				// gets the exception.
				this.sendStream.Close();
				this.sendStream = null;
				active = false;
				started.Set();
				throw new ArgumentException("Unknown opId in FileTransfer send service: " + opId);
			}
			return result;
		}

		/// <summary>
		/// Sender loop - executes in a thread pool thread.
		/// </summary>
		private void SendLoop()
		{
			try
			{
				// Allows 120 seconds for the receiver's startSending; after that the transfer is
				// aborted with a message.
				if (!CommunicationUtilities.WaitOne(started, 120000))
				{
					Abort("Aborting FileTransfer, timeout establishing connection");
					return;
				}
				started.Close();
				started = null;

				// False here after haveFile or an unknown opId.
				if (!active)
				{
					Abort(null);
					return;
				}
				this.buffer = new byte[NumAsyncBufs][];
				for (int i = 0; i < NumAsyncBufs; ++i)
				{
					this.buffer[i] = new byte[DefaultBlockSize];
				}
				
				while (true)
				{
					bool waitForReadReady;
					lock (this)
					{
						if (!active)
						{
							return;
						}
						// Waits while more than six blocks are unacknowledged, for example when
						// pktsSent is 7 and pktsRcvd is 0. Waits last at most 100 ms each, then
						// the count is checked again.
						waitForReadReady = (this.pktsSent > (6 + this.pktsRcvd));
						if (waitForReadReady)
							blockReadySignal.Reset();
					}
					if (waitForReadReady)
					{
						TransferLog.Log("Waiting to send");
						blockReadySignal.WaitOne(100);
						continue;
					}
					ArgMap argMap = new ArgMap();
					long pktCntOut;
					int bufNum;
					lock (this)
					{
						argMap["pktCnt"] = pktCntOut = ++pktsSent;
						// pktsSent never exceeds pktsRcvd + 7, so the buffer chosen for block n
						// last carried block n - 8, which has already been acknowledged. For
						// example, block 9 reuses the buffer of block 1 only after at least block
						// 2 has been acknowledged.
						bufNum = (int)(pktsSent % NumAsyncBufs);
					}
					byte[] readBuffer = this.buffer[bufNum];
					int nRead = sendStream.Read(readBuffer, 0, readBuffer.Length);
					// End of source: close carries the next pktCnt, and CallWait blocks until the
					// receiver has handled it, before Abort ends the sender.
					if (nRead <= 0)
					{
						lock (this)
						{
							this.sendStream.Close();
							this.sendStream = null;
						}
						complete = true;
						cm.CallWait(hostId, svcName, "close", argMap);
						this.log.Trace("Sending complete");
						this.TransferLog.Log("FileTransfer: Sending complete");
						Abort(null);
						break;
					}
					byte[] data = readBuffer;
					// A short read goes into an exact-length copy, so stale bytes from earlier
					// reads at the end of the 4 MiB buffer are not sent.
					if (nRead < readBuffer.Length)
					{
						// Each short read gets its own array, since earlier ones may still be in flight.
						data = new byte[nRead];
						System.Buffer.BlockCopy(readBuffer, 0, data, 0, nRead);
					}
					this.TransferLog.Log("FileTransfer: Sending ", data.Length);
					argMap["bytes"] = data;
					// An asynchronous call: the loop goes on reading while replies arrive in
					// SendSuccessCB or SendErrorCB.
					cm.Call(hostId, svcName, "transfer", argMap, SendSuccessCB, SendErrorCB);
				}
			}
			catch (Exception e)
			{
				if (log.IsErrorEnabled)
					log.Error(String.Format(CultureInfo.InvariantCulture, "FileTransfer.sendLoop Exception: {0}", e));
			}
		}
		/// <summary>
		/// Callback on receipt of confirmation
		/// </summary>
		/// <param name="result">bytesRcvd reports number of bytes transferred.</param>
		private void SendSuccessCB(ArgMap result)
		{
			// Replies that arrive after Abort are ignored.
			if (!active)
				return;
			long pktCnt = result.GetLong("pktCnt", 0);
			long bytes = result.GetLong("bytesRcvd", 0);
			lock (this)
			{
				// A reply whose pktCnt is not above the last one seen is logged and dropped, so
				// pktsRcvd only increases.
				if (pktCnt <= pktsRcvd)
				{
					log.Error("Received responses out of order");
					return;
				}
				pktsRcvd = pktCnt;
				// Wakes SendLoop early only once two or fewer blocks are unacknowledged. For
				// example, it waits at 7 outstanding and is signalled when pktsSent is 9 and
				// pktsRcvd is 7.
				if (pktsSent <= (2 + pktsRcvd))
				{
					blockReadySignal.Set();
				}
				// Source closed and every block acknowledged means the send is finished.
				if (this.sendStream == null && pktsSent == pktsRcvd)
				{
					Abort(null);
					return;
				}
			}
			// Reports completion if some other path has already cleared active.
			IndicateProgress(bytes, !active, null);
		}
		/// <summary>
		/// Callback on error confirming send; aborts the transfer
		/// </summary>
		/// <param name="message">Error message</param>
		private void SendErrorCB(string message)
		{
			Abort(message);
		}

		/// <summary>
		/// Start receiving a file image, in the form of a byte array
		/// </summary>
		/// <param name="transferInfo">item returned by <see cref="ToWire"/></param>
		/// <returns>the received image in the form of a byte array</returns>
		public ArgMap StartReceiving(Object transferInfo)
		{
			return StartReceiving(transferInfo, 30000);
		}

		/// <summary>
		/// Start receiving a file image, in the form of a byte array.  Like <see cref="StartReceiving(object)"/>, but
		/// with a timeout arg.
		/// </summary>
		/// <param name="transferInfo">item returned by <see cref="ToWire()"/></param>
		/// <param name="timeout">Timeout in milliseconds</param>
		/// <returns>the received image in the form of a byte array</returns>
		public ArgMap StartReceiving(Object transferInfo, int timeout)
		{
			// The receive path writes into this pipe while the decode worker reads from it.
			MemoryPipeStream inStream = new MemoryPipeStream(30000);
			EventWaitHandle decodeComplete = new EventWaitHandle(false, EventResetMode.ManualReset);
			inStream.Logger = this.TransferLog;
			MThreadPool.QueueUserWorkItem(
				delegate()
				{
					LxiBinaryObjectCoder decoder = new LxiBinaryObjectCoder();
					Stream myReceiveStream=inStream;
					try
					{
						this.TransferLog.Log("FileTransfer: Receiving encode started");
						encodedData = (ArgMap)decoder.Decode(myReceiveStream);
						this.TransferLog.Log("FileTransfer: Receiving encode complete");
					}
					catch (Exception e)
					{
						this.log.Error("Exception decoding data", e);
						decodeError = e.Message;
					}
					decodeComplete.Set();
					this.log.Trace("Decoding complete");
				},
				"FileTransfer.encodeThread"
			);
			StartReceiving(transferInfo, inStream);
			// timeout in milliseconds covers the whole transfer and decode; exceeding it throws,
			// but the transfer itself is not aborted.
			if (!decodeComplete.WaitOne(timeout))
				throw new TimeoutException("timeout receiving data");
			// A null result means decoding threw, and its message is passed on.
			if (this.encodedData == null)
				throw new NotSupportedException("Error during transfer: " + this.decodeError);
			this.log.Trace("Received map complete");
			return this.encodedData;
		}

		public void StartReceiving(Object transferInfo, Stream receiveInto)
		{
			if (used)
			{
				throw new InvalidOperationException("Attempt to reuse FileTransfer object not allowed");
			}
			used = true;
			this.log.Trace("StartReceiving");
			if (this.cm == null)
				this.cm = CommunicationManager.Instance;
			// On the receiver, sendStream holds the destination, so Abort closes it when the
			// transfer ends.
			this.sendStream = receiveInto;
			this.active = true;
			ArgMap argMap = (ArgMap)transferInfo;
			string hostId = (String)argMap["hostId"];
			string svcName = (String)argMap["svcName"];
			string filePath = (String)argMap["filePath"];
			string tempPath = (String)argMap["tempPath"];
			// The shortcut is taken only when the advertised temp file lies inside this machine's
			// temp folder and both paths exist.
			if (tempPath != null && IsInTempFolder(tempPath) && File.Exists(tempPath) && File.Exists(filePath))
			{
				MThreadPool.QueueUserWorkItem(
					delegate()
					{
						try
						{
							// haveFile is sent first, so the sender stops its loop. A failure is
							// only logged and the copy goes ahead.
							cm.CallWait(hostId, svcName, "haveFile", null);
						}
						catch (Exception e)
						{
							this.log.Error("Exception sending haveFile message", e);
						}
						using (Stream tempStream = File.OpenRead(filePath))
							CommunicationUtilities.Copy(tempStream, receiveInto);
						this.complete = true;
						this.Abort(null);
						this.TransferLog.Log("FileTransfer: Receive complete with haveFile");
					}
				);
				return;
			}
			lock (FileTransferSync)
			{
				// The unique name and the service registration happen together under the shared
				// lock.
				this.transferSvcName = "ft" + Convert.ToString(++transferId, CultureInfo.InvariantCulture);
				this.svcCallback = new ServiceCalledCallback(SendServiceCallback);
				this.cm.AddService(this.transferSvcName, this.svcCallback);
			}
			ArgMap parms = new ArgMap
				{
					// Put own id in parms
					["hostId"] = this.cm.LocalNodeId, ["svcName"] = this.transferSvcName
				};
			// Gives the sender this node's service name. The sender's SendLoop then calls transfer
			// and close on it, which are handled in SendServiceCallback.
			cm.Call(hostId, svcName, "startSending", parms, ReceiveServiceCallback, ReceiveErrorCallback);
			TransferLog.Log("FileTransfer: Receive replied with startSending");
		}

		/// <summary>
		/// Returns true if the given path resolves to a location inside the temporary folder.
		/// </summary>
		/// <param name="path">path to check</param>
		private static bool IsInTempFolder(string path)
		{
			try
			{
				// A trailing separator is added so that, for example, with a temp folder of
				// C:\Temp, the path C:\TempOther\x does not count as inside it.
				string baseDir = Path.GetFullPath(Path.GetTempPath());
				if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
					baseDir += Path.DirectorySeparatorChar;
				string fullPath = Path.GetFullPath(path);
				// Compared ignoring case.
				return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception)
			{
				// Any path that GetFullPath rejects counts as outside the temp folder.
				return false;
			}
		}

		/// <summary>
		/// Callback at completion of receiving service invocation (ignored)
		/// </summary>
		/// <param name="result">callback args (ignored)</param>
		private void ReceiveServiceCallback(ArgMap result)
		{
		}
		/// <summary>
		/// Callback in case reveice operation failed
		/// </summary>
		/// <param name="message">error message</param>
		private void ReceiveErrorCallback(string message)
		{
			Abort(message);
		}


		/// <summary>
		/// The receive-side transfer service - handles transfer service method invocations.
		/// </summary>
		/// <param name="sourceNodeId">node sending this service call (ignored)</param>
		/// <param name="opId">operation ("transfer" or "close") being requested</param>
		/// <param name="dataToSend">an array untyped fields</param>
		/// <returns>Name-value array of fields pktCnt, bytesRcvd</returns>
		private ArgMap SendServiceCallback(String sourceNodeId, String opId, ArgMap dataToSend)
		{
			ArgMap result = new ArgMap();
			try
			{
				// Read for both opIds, so close must also carry pktCnt, as SendLoop's close call
				// does.
				long pktCnt = (long)dataToSend["pktCnt"];
				if ("transfer".Equals(opId))
				{
					lock (this)
					{
						// A gap in numbering is only logged; the block is still written.
						if (++pktsRcvd != pktCnt)
							log.Error("Invalid packet count: " + Convert.ToString(pktsRcvd, CultureInfo.InvariantCulture) + " vs " + Convert.ToString(pktCnt, CultureInfo.InvariantCulture));
						byte[] data = (byte[])dataToSend["bytes"];
						sendStream.Write(data, 0, data.Length);

						lock (this)
						{
							bytesSent += data.Length;
							// The running total is returned with pktCnt, and the sender reads both
							// in SendSuccessCB.
							result["bytesRcvd"] = bytesSent;
						}
					}
					TransferLog.Log("FileTransfer: Received bytes", bytesSent);
					result["pktCnt"] = pktCnt;
					IndicateProgress(bytesSent, false, null);
				}
				else if ("close".Equals(opId))
				{
					TransferLog.Log("FileTransfer: Receive complete");
					log.Trace("Receive complete");
					complete = true;
					Abort(null);
				}
			}
			catch(Exception e)
			{
				string errMsg = String.Format(CultureInfo.InvariantCulture, "Exception writing in FileTransfer: {0}", e);
				log.Error(errMsg);
				Abort(errMsg);
				// Rethrown so the sender's call fails, which makes SendErrorCB abort the sender
				// too.
				throw;
			}
			return result;
		}

		/// <summary>
		/// Indicate transfer progress to anybody who wants to hear about it.
		/// </summary>
		/// <param name="bytesSent">How many bytes have been sent</param>
		/// <param name="transferComplete">When final call is made, true (progress event handlers are removed).</param>
		/// <param name="message">Set if the transfer is being gracefully terminated with a text error message.</param>
		private void IndicateProgress(long bytesSent, bool transferComplete, string message)
		{
			EventHandler<TransferProgressEventArgs> ph = null;
			lock (this)
			{
				// The handlers are captured under the lock and called outside it, so a handler can
				// call back into this object.
				ph += OnTransferProgress;
				if (transferComplete)
				{
					// The final call clears all handlers, so no progress event follows a
					// completion event.
					OnTransferProgress = null;
					this.active = false;
				}
			}

			if (ph == null)
				return;

			TransferProgressEventArgs tpea
				= new TransferProgressEventArgs(transferComplete, bytesSent, message != null, message);

			ph(this, tpea);
		}

		/// <summary>
		/// Cancels the file transfer as best we can.
		/// </summary>
		public void Cancel()
		{
			// Does nothing once the transfer has ended; otherwise the handlers get a completion
			// event with the message Cancelled.
			if (active)
				Abort("Cancelled");
		}
		/// <summary>
		/// Dispose without waiting for GC to get around to GCing this.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Normally called only from <see cref="Dispose()"/>
		/// </summary>
		/// <param name="disposing">true</param>
		protected virtual void Dispose(bool disposing)
		{
			Abort(null);
		}
		/// <summary>
		/// Abort the transfer.
		/// </summary>
		/// <param name="message">Message to send to the event handlers.</param>
		private void Abort(string message)
		{
			lock (this)
			{
				// Only the first call does the work, so Abort may be reached from several
				// completion paths.
				if (disposed)
					return;
				disposed = true;
				active = false;
				if (sendStream != null)
					sendStream.Close();
				sendStream = null;
				if (svcCallback != null)
				{
					cm.RemoveService(transferSvcName, svcCallback);
				}
				this.svcCallback = null;
			}

			if (remoteFilePath != null)
				File.Delete(remoteFilePath);

			// The final event sets the error flag whenever a message is given.
			IndicateProgress(bytesSent, true, message);

			// cm is cleared after Abort, so ToWire and any further calls need a new object.
			cm = null;
			if (started != null)
			{
				started.Close();
				started = null;
			}
			if (blockReadySignal != null)
			{
				blockReadySignal.Close();
				blockReadySignal = null;
			}
		}

		/// <summary>
		/// Convert the current context into an ArgMap which can be passed to the agent using the AddChannel operation.
		/// </summary>
		/// <returns>ArgMap ready to be converted into a concrete Value object</returns>
		public ArgMap ToWire()
		{
			// Called on the sender after StartSending; the receiver passes the result to
			// StartReceiving.
			ArgMap retval = new ArgMap
				{
					// Put own id in parms
					["hostId"] = this.cm.LocalNodeId,
					["svcName"] = this.transferSvcName
				};
			if (this.FilePath != null)
				retval["filePath"] = this.FilePath;
			// tempPath appears only when a named file is being sent.
			if (this.remoteFilePath != null)
				retval["tempPath"] = this.remoteFilePath;
			return retval;
		}
	}
}
