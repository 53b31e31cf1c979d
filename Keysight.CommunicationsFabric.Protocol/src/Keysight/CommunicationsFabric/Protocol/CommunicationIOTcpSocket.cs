// The TCP transport of the fabric, used by the client monitors, MManager and TcpSocketListener: the connecting end
// sends one security-type byte, then both ends exchange frames of the "LXI\n" header and one LxiBinaryObjectCoder
// object (a map, or a list of maps). The first map received on the accepting end carries "connectionInfo" {isLocal:
// the peer is on this machine}.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// One instance per connection: the parameterless constructor makes the connecting end, and the
    /// TcpClient constructor wraps an accepted socket. Init queues ReadLoop, which connects or
    /// checks the security byte, then hands each received map to the notifier until the stream ends
    /// or the connection closes. SendMessage may run on other threads meanwhile, and DoClose tears
    /// everything down once.
    /// </summary>
    internal sealed class CommunicationIOTcpSocket : ICommunicationIO, IDisposable
    {
        /// <summary>The hub's port when neither the hostport nor the parameters name one.</summary>
        internal const int DefaultPort = 8766;

        private readonly Logger logger;
        private readonly bool server;
        /// <summary>
        /// Each direction has its own coder: senders use the encoder under its own lock, and only
        /// the read loop uses the decoder.
        /// </summary>
        private readonly LxiBinaryObjectCoder encoder = new LxiBinaryObjectCoder();
        private readonly LxiBinaryObjectCoder decoder = new LxiBinaryObjectCoder();
        private readonly object writeLock = new object();
        private TcpClient client;
        private Stream readStream;
        private Stream writeStream;
        private ArgMap ioParameters;
        private ICommunicationNotifier notifier;
        /// <summary>
        /// Volatile because senders read it without a lock while the read loop and DoClose change
        /// it.
        /// </summary>
        private volatile bool ioEstablished;
        private bool closed;
        /// <summary>
        /// The flags the decoder reports are kept in replaceMap and handed to the encoder on the
        /// first send that finds them; replaceFlags then freezes both.
        /// </summary>
        private bool replaceFlags;
        private ArgMap replaceMap;
        /// <summary>
        /// A decoded list of maps is handed out one map per DoReceive call, and argCount is the
        /// index of the next one.
        /// </summary>
        private ArgList argList;
        private int argCount;

        public CommunicationIOTcpSocket()
        {
            logger = new Logger("ClientTcpSocket");
        }

        public CommunicationIOTcpSocket(TcpClient client)
        {
            logger = new Logger("ServerTcpSocket");
            server = true;
            this.client = client;
        }

        bool ICommunicationIO.IsConnected
        {
            get { return ioEstablished; }
        }

        void ICommunicationIO.Init(ArgMap ioParameters, ICommunicationNotifier notifier)
        {
            this.ioParameters = ioParameters;
            this.notifier = notifier;
            encoder.InitCodingFlags(ioParameters);
            decoder.InitCodingFlags(ioParameters);
            // Init returns before the connection exists; IsConnected stays false until
            // CreateStreams runs on the read loop.
            MThreadPool.QueueUserWorkItem(ReadLoop, "Tcp.ReadLoop");
        }

        /// <summary>
        /// Splits "tcp:host:port", "host:port" or "local://" into host and port; an absent host is the loopback
        /// address and an absent port is "svrPort" from the parameters, else 8766.
        /// </summary>
        internal static void ParseHostPort(string hostPort, ArgMap parameters, out string host, out int port)
        {
            string text = hostPort ?? string.Empty;
            foreach (string scheme in new[] { "tcp:", "local:" })
            {
                if (text.StartsWith(scheme, StringComparison.Ordinal))
                {
                    text = text.Substring(scheme.Length);
                }
            }

            text = text.TrimStart('/');
            port = parameters == null ? DefaultPort : parameters.GetInt("svrPort", DefaultPort);
            int colon = text.LastIndexOf(':');
            if (colon >= 0)
            {
                port = int.Parse(text.Substring(colon + 1), CultureInfo.InvariantCulture);
                text = text.Substring(0, colon);
            }

            host = text.Length == 0 ? IPAddress.Loopback.ToString() : text;
        }

        private void Connect()
        {
            string host;
            int port;
            ParseHostPort(ioParameters.GetString("hostport"), ioParameters, out host, out port);
            var tcp = new TcpClient();
            IAsyncResult pending = tcp.BeginConnect(host, port, null, null);
            // The wait is bounded by openTimeout, default 15000 ms. On timeout the socket is
            // closed and the exception reaches ReadLoop, which closes with UnableToConnect.
            if (!pending.AsyncWaitHandle.WaitOne(ioParameters.GetInt("openTimeout", 15000)))
            {
                tcp.Close();
                throw new CommunicationIOException(DisconnectError.UnableToConnect, "Timeout connecting to " + host + ":" + port.ToString(CultureInfo.InvariantCulture));
            }

            // EndConnect rethrows a failed connect, such as a refusal, and ReadLoop's general
            // catch turns that into UnableToConnect as well.
            tcp.EndConnect(pending);
            tcp.NoDelay = true;
            client = tcp;
            CreateStreams();
            // The accepting end reads exactly this one byte before any frame, so it precedes every
            // message; it is the first character of "securityType", "l" by default.
            writeStream.WriteByte((byte)ioParameters.GetString("securityType", "l")[0]);
            writeStream.Flush();
        }

        private void CreateStreams()
        {
            NetworkStream stream = client.GetStream();
            readStream = new BufferedStream(stream, 65536);
            writeStream = new BufferedOutputStream(65536, stream);
            // On the accepting end this is set before the security check, so SendMessage accepts
            // messages from this point on.
            ioEstablished = true;
        }

        private void ReadLoop()
        {
            bool isLocal = false;
            string failReason = null;
            try
            {
                if (!server)
                {
                    Connect();
                }
                else
                {
                    CreateStreams();
                    isLocal = IPAddress.IsLoopback(((IPEndPoint)client.Client.RemoteEndPoint).Address);
                    int t = readStream.ReadByte();
                    if (t < 0)
                    {
                        throw new CommunicationIOException(DisconnectError.Error, "Missing security type");
                    }

                    string securityType = Convert.ToString((char)t, CultureInfo.InvariantCulture);
                    string allowed = ioParameters.GetString("allowedSecTypes", "l");
                    if (!"l".Equals(securityType) || (allowed.IndexOf('l') < 0 && !(allowed.IndexOf('@') >= 0 && isLocal)))
                    {
                        throw new CommunicationIOException(DisconnectError.AuthenticationFailed, "Security type not supported: " + securityType);
                    }
                }
            }
            catch (CommunicationIOException ex)
            {
                DoClose(ex.ErrorCode, ex.Message);
                return;
            }
            catch (Exception ex)
            {
                logger.Warn("Connecting failed", ex);
                // Other failures map to Error on the accepting end and UnableToConnect on the
                // connecting end.
                DoClose(server ? DisconnectError.Error : DisconnectError.UnableToConnect, "Connect failed: " + ex.Message);
                return;
            }

            // Set while this thread delivers messages and cleared in finally, even when reading
            // throws.
            ManagerConnection.DeliveryThread = true;
            try
            {
                notifier?.OnConnectionEstablished(this, ioParameters);
                ArgMap msg = DoReceive();
                if (msg != null && server)
                {
                    // Only the first map on the accepting end gets connectionInfo, replacing any
                    // value the peer sent under that key.
                    msg["connectionInfo"] = new ArgMap { { ProtocolConstants.IsLocalKey, isLocal } };
                }

                while (msg != null)
                {
                    ICommunicationNotifier current = notifier;
                    // DoClose clears the notifier and ioEstablished, so a close from another
                    // thread stops delivery after the current message.
                    if (current == null || !ioEstablished)
                    {
                        break;
                    }

                    current.OnMessageReceived(msg);
                    msg = DoReceive();
                }
            }
            catch (Exception ex)
            {
                if (ioEstablished && logger.IsDebugEnabled)
                {
                    logger.Debug("Exception reading", ex);
                }

                failReason = "Exception reading: " + ex.Message;
            }
            finally
            {
                ManagerConnection.DeliveryThread = false;
            }

            // A read failure while still established closes with Disconnected. A clean end of
            // stream, or a failure caused by a local close, reports Closed, and DoClose ignores it
            // if the connection is already closed.
            if (ioEstablished && failReason != null)
            {
                DoClose(DisconnectError.Disconnected, failReason);
            }
            else
            {
                DoClose(DisconnectError.Closed, "Remote disconnected");
            }
        }

        private ArgMap DoReceive()
        {
            Stream s = readStream;
            if (s == null)
            {
                return null;
            }

            if (argList == null)
            {
                // The first byte is read alone so that an end of stream between frames returns
                // null and ends the loop without an exception.
                int first = s.ReadByte();
                if (first < 0)
                {
                    return null;
                }

                byte[] rest = CommunicationUtilities.ReadAll(s, ProtocolConstants.GetLxiHeader().Length - 1);
                byte[] header = new byte[rest.Length + 1];
                header[0] = (byte)first;
                rest.CopyTo(header, 1);
                if (!CommunicationUtilities.ArrayEquals(ProtocolConstants.GetLxiHeader(), header))
                {
                    throw new CommunicationIOException(DisconnectError.Error, "Received invalid message header: " + BitConverter.ToString(header));
                }

                object o = decoder.Decode(s);
                if (!replaceFlags)
                {
                    replaceMap = decoder.ReceivedFlags;
                }

                // A single map is wrapped as a one-element list. Example: a frame holding three
                // maps is returned over three calls; after the third, argCount is 3, the list is
                // cleared and the next call reads a new frame.
                argList = o as ArgList ?? new ArgList { (ArgMap)o };
                argCount = 0;
            }

            var result = (ArgMap)argList[argCount++];
            if (argList.Count <= argCount)
            {
                argList = null;
            }

            return result;
        }

        void ICommunicationIO.SendMessage(ArgMap message)
        {
            // Before the connection is up, or after it has closed, the message is logged and
            // dropped.
            if (!ioEstablished)
            {
                logger.Warn("CommunicationIOTcpSocket: sending message on closed connection");
                return;
            }

            // Encoded apart first: a value the coder refuses throws to the caller and leaves the connection usable.
            var frame = new MemoryStream();
            lock (encoder)
            {
                if (!replaceFlags && replaceMap != null)
                {
                    encoder.ReceivedFlags = replaceMap;
                    replaceFlags = true;
                }

                frame.Write(ProtocolConstants.GetLxiHeader(), 0, ProtocolConstants.GetLxiHeader().Length);
                encoder.Encode(frame, message);
            }

            try
            {
                // Holding writeLock keeps frames from concurrent senders from interleaving on the
                // stream.
                lock (writeLock)
                {
                    Stream s = writeStream;
                    frame.WriteTo(s);
                    s.Flush();
                }
            }
            catch (Exception ex)
            {
                if (ioEstablished && logger.IsDebugEnabled)
                {
                    logger.Debug("Exception sendMessage", ex);
                }

                // A write failure closes the connection with Error instead of reaching the caller.
                DoClose(DisconnectError.Error, "sending error: " + ex.Message);
            }
        }

        void ICommunicationIO.Close()
        {
            DoClose(DisconnectError.Closed, "Client close");
        }

        private void DoClose(DisconnectError cause, string message)
        {
            // The closed flag under lock(this) makes the teardown run once; later calls, including
            // ReadLoop's own final DoClose, return here.
            lock (this)
            {
                if (closed)
                {
                    return;
                }

                closed = true;
                ioEstablished = false;
            }

            try
            {
                // Closing the client makes a pending read on the read loop fail. Since
                // ioEstablished is already false, the loop's final close is a no-op.
                client?.Close();
            }
            catch (Exception)
            {
            }

            readStream = null;
            writeStream = null;
            // The notifier is cleared before the callback, so it receives OnConnectionDisconnect
            // at most once.
            ICommunicationNotifier current = notifier;
            notifier = null;
            current?.OnConnectionDisconnect(cause, message);
            argList = null;
        }

        public void Dispose()
        {
            DoClose(DisconnectError.Closed, "Disposed");
        }
    }
}
