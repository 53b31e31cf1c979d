/*
 * Carries encoded argument maps over a local named pipe, acting as either the connecting client
 * end or the accepted server end. Init stores the parameters and the notifier and starts ReadLoop
 * on a pool thread. ReadLoop either connects or checks the one-byte security type, reports the
 * connection, then calls DoReceive in a loop and passes every map to the notifier until the stream
 * ends or fails. Each frame is a fixed header followed by one object from the binary coder, and
 * SendMessage writes frames the same way. DoClose runs its teardown once, decided under a lock on
 * the instance, and sends the single disconnect notice.
 */
using System;
using System.Text;
using System.IO.Pipes;
using System.IO;
using System.Globalization;
using System.Threading;

namespace Keysight.CommunicationsFabric.Protocol
{
    sealed class CommunicationIOPipe : ICommunicationIO, IDisposable
    {
        readonly Logger logger;

        /// <summary>
        /// True only for an instance built around an accepted server stream. It changes the logger
        /// name and how ReadLoop starts.
        /// </summary>
        readonly bool server;
        /// <summary>
        /// True while the pipe can be used. DoClose clears it, which ends the read loop and makes
        /// SendMessage drop messages.
        /// </summary>
        bool ioEstablished = false;
        /// <summary>
        /// Makes DoClose run its teardown and disconnect notice once, even when a read failure, a
        /// send failure and Close arrive together.
        /// </summary>
        bool closed;
        private bool Closed
        {
            get
            {
                return closed;
            }
            set
            {
                this.closed = value;
            }
        }


        ArgMap ioParameters;
        ICommunicationNotifier communicationNotifier;


        /// <summary>
        /// A counter shared by all pipes for diagnostic stamps. Each header read and each message
        /// read uses a matching pair of stamps with one id, after which the id is incremented.
        /// </summary>
        static int timeLogBase = 1;

        /// <summary>
        /// The client end has no stream yet, so ReadLoop must connect it. Separate encoder and
        /// decoder keep the sending and receiving coding flags apart.
        /// </summary>
        public CommunicationIOPipe()
        {
            this.logger = new Logger("ClientPipeSocket");
            ioEstablished = false;

            encoder = new LxiBinaryObjectCoder();
            decoder = new LxiBinaryObjectCoder();
        }

        /// <summary>
        /// The server end wraps a stream that is already connected. ioEstablished starts true, so
        /// ReadLoop skips connecting and reads the client's security byte instead.
        /// </summary>
        internal CommunicationIOPipe(NamedPipeServerStream pipeStream)
        {
            this.logger = new Logger("ServerPipeSocket");
            this.server = true;

            this.ioEstablished = true;
            this.pipeStream = pipeStream;

            encoder = new LxiBinaryObjectCoder();
            decoder = new LxiBinaryObjectCoder();
        }

        bool ICommunicationIO.IsConnected
        {
            get {
                return ioEstablished;
            }
        }

        /// <summary>
        /// The server signals readiness through a named event whose name is the pipe name plus a
        /// fixed suffix. Waiting with a zero timeout tests the signal without blocking; a missing
        /// event or any other failure yields false.
        /// </summary>
        internal static bool IsServerPipeReady(ArgMap ioParameters)
        {
            bool pipeSupported = false;


            DiagnosticsLogger.GetDefault().Stamp("CommunicationIOPipe.TestForServerPipe");

            try
            {
                string eventName = ioParameters.GetString("pipeName", "Global\\comAgilentMManagerPipe") + "ReadyEWH";

                System.Threading.EventWaitHandle ewh = System.Threading.EventWaitHandle.OpenExisting(eventName);

                pipeSupported = ewh.WaitOne(0);

                ewh.Close();
            }
            catch (Exception)
            {
            }

            return pipeSupported;
        }

        /// <summary>
        /// Must be called before the pipe is used, because ReadLoop needs the parameters and the
        /// notifier. On the client, the connection is opened on the pool thread, so Init returns
        /// before the pipe is connected.
        /// </summary>
        void ICommunicationIO.Init(ArgMap ioParameters, ICommunicationNotifier notifier)
        {
            this.ioParameters = ioParameters;
            this.communicationNotifier = notifier;

            DiagnosticsLogger.GetDefault().Stamp("CommunicationIOPipe.Init");

            encoder.InitCodingFlags(ioParameters);
            decoder.InitCodingFlags(ioParameters);

            MThreadPool.QueueUserWorkItem(ReadLoop, "Pipe.ReadLoop");
        }

        /// <summary>
        /// On success the pipe and the buffered streams exist and the security byte has been
        /// written for the server. Any failure, including the openTimeout (15000 ms by default)
        /// running out, ends in DoClose with UnableToConnect. That leaves ioEstablished false, so
        /// ReadLoop stops.
        /// </summary>
        void EstablishConnectionAsClient()
        {
            string pipeName = ioParameters.GetString("pipeName", "Global\\comAgilentMManagerPipe");

            try
            {

                // Open pipe
                NamedPipeClientStream clientStream = new NamedPipeClientStream(
                    ".",
                    pipeName,
                    PipeDirection.InOut,
                    PipeOptions.Asynchronous);

                int timeout = this.ioParameters.GetInt("openTimeout", 15000);

                clientStream.Connect(timeout);

                this.pipeStream = clientStream;

                // Create buffered streams
                CreateStreams();
                // The first byte on the pipe is the security type; the server branch of ReadLoop
                // accepts only this value.
                this.writeStream.WriteByte((byte)"l".ToCharArray()[0]);
            }
            catch (Exception Ex)
            {
                logger.Warn("Connecting failed", Ex);
                DoClose(DisconnectError.UnableToConnect, "Connect failed: " + Ex.Message);
            }
        }

        /// <summary>
        /// Used by both ends. Each direction gets a 524288-byte buffer, which is why SendMessage
        /// flushes after each frame.
        /// </summary>
        void CreateStreams()
        {
            this.pipeStream.ReadMode = PipeTransmissionMode.Byte;

            this.readStream = new BufferedStream(this.pipeStream, 524288);
            this.writeStream = new BufferedOutputStream(524288, new BufferedStream(this.pipeStream, 524288));

            ioEstablished = true;

        }

        void ReadLoop()
        {
            // The default security type. On the server it is replaced by the byte actually read
            // from the client.
            string securityType = ioParameters.GetString("securityType", "l");
            // Sent as connectionInfo with the first received message only.
            bool isLocal = false;
            string failReason = null;

            DiagnosticsLogger.GetDefault().Stamp("CommunicationIOPipe.ReadLoop");

            // the argument map sent from the client to the server.
            // This set of arguments may be an array containing more than one message that was sent
            // from the client at different time(s) in a short period of time.
            argList = null;
            replaceFlags = false;

            DiagnosticsLogger.GetDefault().Stamp(0, "Creating Connection");

            // The client connects here. The server instead checks the one-byte security type; a
            // read result of -1 means the peer closed before sending it.
            if (!ioEstablished)
            {
                EstablishConnectionAsClient();
            }
            else
            {
                CreateStreams();

                int t;
                try
                {
                    t = readStream.ReadByte();
                    if (t < 0)
                    {
                        throw new CommunicationIOException(DisconnectError.Error, "Missing security type");
                    }

                    securityType = string.Empty + Convert.ToString((char)t, CultureInfo.InvariantCulture);

                    if (!"l".Equals(securityType))
                    {
                        throw new CommunicationIOException(DisconnectError.Error, "No security supported on pipes");
                    }
                }
                catch (Exception Ex)
                {
                    DoClose(DisconnectError.Error, Ex.Message);
                    return;
                }
            }

            DiagnosticsLogger.GetDefault().Stamp(0);

            // A failed client connect has already run DoClose, so there is nothing to read.
            if (!ioEstablished)
            {
                return;
            }

            string s = this.server ? "server" : "client";
            logger.Info("Pipe created: " + s);

            try
            {
                this.ioEstablished = true;
                // The notifier learns of the connection before any message arrives.
                this.communicationNotifier.OnConnectionEstablished(this, ioParameters);

                ArgMap connectionInfo = new ArgMap();
                connectionInfo[ProtocolConstants.IsLocalKey] = isLocal;

                // Only the first message gets connectionInfo attached; later ones pass through
                // unchanged. A null from DoReceive means the read stream is already gone.
                ArgMap msg = DoReceive();
                if (msg != null)
                {
                    msg["connectionInfo"] = connectionInfo;
                    this.communicationNotifier.OnMessageReceived(msg);

                    while (true)
                    {
                        msg = DoReceive();
                        if (msg == null)
                        {
                            break;
                        }
                        this.communicationNotifier.OnMessageReceived(msg);
                        // Stops when the connection was closed, for example by a handler, while
                        // OnMessageReceived was running.
                        if (!ioEstablished)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // Exceptions are logged only if the pipe was still open when they happened; a read
                // broken by DoClose is not logged.
                if (this.ioEstablished && logger.IsDebugEnabled)
                {
                    logger.Debug("Exception reading", Ex);
                }
                failReason = "Exception reading: " + Ex.Message;
            }

            // A read error on a live pipe is reported as Disconnected with its reason; any other
            // exit reports Closed. If the connection was already closed, DoClose ignores the call.
            if (ioEstablished && failReason != null)
            {
                DoClose(DisconnectError.Disconnected, failReason);
            }
            else
            {
                DoClose(DisconnectError.Closed, "Remote disconnected");
            }
        }

        void ICommunicationIO.Close()
        {
            DoClose(DisconnectError.Closed, "Client close");
        }

        /// <summary>
        /// The lock only decides which caller performs the teardown; closing the streams and
        /// calling the notifier happen outside it. Close errors are swallowed so every stream is
        /// still released. The notifier is cleared so it hears of the disconnect only once.
        /// </summary>
        void DoClose(DisconnectError cause, string message)
        {
            lock (this)
            {
                if (Closed)
                {
                    return;
                }
                Closed = true;
                ioEstablished = false;
            }

            if (writeStream != null)
            {
                try
                {
                    writeStream.Close();
                }
                catch (Exception)
                {
                }
            }
            writeStream = null;

            if (readStream != null)
            {
                try
                {
                    readStream.Close();
                }
                catch (Exception)
                {
                }
            }
            readStream = null;

            if (pipeStream != null)
            {
                try
                {
                    pipeStream.Close();
                }
                catch (Exception)
                {
                }
            }
            pipeStream = null;

            if (communicationNotifier != null)
                communicationNotifier.OnConnectionDisconnect(cause, message);

            communicationNotifier = null;

            // release the reference to the argument map
            argList = null;
        }

        /// <summary>
        /// Returns one map per call. A frame may decode to a list of maps sent together, so the
        /// list is cached in argList and handed out one element per call; the next header is read
        /// only after the list is used up. Example: a list of three maps serves three calls at
        /// argCount 0, 1 and 2, and the third call clears argList.
        /// </summary>
        ArgMap DoReceive()
        {
            System.IO.Stream s;
            // Takes a copy under the lock, so a concurrent DoClose cannot null the field between
            // the check and its use.
            lock (this)
            {
                s = this.readStream;
                if (s == null)
                {
                    return null;
                }
            }

            if (argList == null)
            {
                if (debugLxi)
                {
                    logger.Info("Starting read");
                }
                DiagnosticsLogger.GetDefault().Stamp(timeLogBase, "CommunicationIOPipe: Reading Header");
                byte[] b = CommunicationUtilities.ReadAll(s, ProtocolConstants.GetLxiHeader().Length);

                // A header mismatch throws to ReadLoop, which closes the connection as
                // Disconnected.
                if (!CommunicationUtilities.ArrayEquals(ProtocolConstants.GetLxiHeader(), b))
                {
                    throw new CommunicationIOException(DisconnectError.Error,
                        "Server received invalid message header: " + BitConverter.ToString(b));
                }
                if (debugLxi) logger.Info("Received lxi header");
                DiagnosticsLogger.GetDefault().Stamp(timeLogBase++);

                DiagnosticsLogger.GetDefault().Stamp(timeLogBase, "CommunicationIOPipe: Reading Message");

                object o = decoder.Decode(s);

                DiagnosticsLogger.GetDefault().Stamp(timeLogBase++);
                // Until SendMessage first runs, each decode refreshes replaceMap with the flags
                // the peer sent. After that, the captured flags stay fixed.
                if (!replaceFlags)
                {
                    replaceMap = decoder.ReceivedFlags;
                }

                // A single map is wrapped in a one-element list, so the hand-out below treats both
                // shapes the same way. Any other object type fails the cast.
                if (o is ArgList)
                {
                    this.argList = (ArgList)o;
                    this.argCount = 0;
                }
                else
                {
                    ArgMap map = (ArgMap)o;
                    this.argList = new ArgList() { map };
                    this.argCount = 0;
                }

            }

            ArgMap result = (ArgMap)argList[argCount++];
            if (argList.Count <= argCount)
            {
                this.argList = null;
            }
            if (debugLxi && logger.IsTraceEnabled)
            {
                logger.Trace("DoReceive(" + Json.Encode(result) + ")");
            }

            return result;
        }

        /// <summary>
        /// Drops the message without error once the connection is closed. On the first send after
        /// flags were received, the peer's flags are copied into the encoder once, under the
        /// encoder's lock.
        /// </summary>
        void ICommunicationIO.SendMessage(ArgMap msg)
        {
            if (!ioEstablished)
            {
                logger.Warn("CommunicationIOTcpSocket: sending message on closed connection");
                return;
            }

            if (debugLxi && logger.IsTraceEnabled)
            {
                logger.Trace("starting sendMessage");
            }

            try
            {
                lock (this.encoder)
                {
                    if (!replaceFlags && replaceMap != null)
                    {
                        this.encoder.ReceivedFlags = replaceMap;
                        this.replaceFlags = true;
                    }
                }

                // Uses the same frame format that DoReceive reads: the fixed header, then the
                // encoded map, then a flush.
                writeStream.Write(ProtocolConstants.GetLxiHeader(), 0, ProtocolConstants.GetLxiHeader().Length);
                encoder.Encode(this.writeStream, msg);
                writeStream.Flush();

                if (debugLxi && logger.IsTraceEnabled)
                {
                    logger.Trace("sendMessage(" + Json.Encode(msg) + ")");
                }
            }
            catch (Exception Ex)
            {
                // Any write failure closes the whole connection as Error; the caller gets no
                // exception.
                if (ioEstablished && logger.IsDebugEnabled) logger.Debug("Exception sendMessage", Ex);
                DoClose(DisconnectError.Error, "sending error: " + Ex.Message);
            }
        }

        /// <summary>
        /// Disposes only the buffered read and write streams. The pipe itself and the disconnect
        /// notice are left to DoClose.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.readStream != null)
                {
                    this.readStream.Dispose();
                    this.readStream = null;
                }

                if (this.writeStream != null)
                {
                    this.writeStream.Dispose();
                    this.writeStream = null;
                }
            }
        }

        /// <summary>
        /// Flags received from the peer are copied into the encoder on the first send; after that,
        /// replaceFlags keeps them fixed.
        /// </summary>
        bool replaceFlags = false;
        ArgMap replaceMap;

        LxiBinaryObjectCoder encoder;
        LxiBinaryObjectCoder decoder;

        PipeStream pipeStream;
        Stream readStream, writeStream;

        bool debugLxi = false;
        /// <summary>
        /// Decoded maps not yet handed out by DoReceive; argCount is the index of the next one.
        /// </summary>
        ArgList argList;
        int argCount;

    }
}
