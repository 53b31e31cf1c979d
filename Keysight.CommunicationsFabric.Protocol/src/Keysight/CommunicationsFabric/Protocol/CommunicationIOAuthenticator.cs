/*
 * Sits between an inner IO and the upper notifier, and runs an authentication exchange before the
 * connection is reported as established. Init registers this object as the inner IO's notifier.
 * While toDecode is true, incoming messages go to negotiate; after that they pass straight up. The
 * client starts negotiation when the inner IO connects, and the server waits for the client's
 * first message, or skips negotiation when the connection parameters carry securityType "L".
 * Failures go through closeIo, which records an error that OnConnectionDisconnect later reports in
 * place of the inner IO's.
 */
using System;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// Wrap around another IO to handle encrypt and other authentication
    /// </summary>
    ///
    internal sealed class CommunicationIOAuthenticator : ICommunicationIO, ICommunicationNotifier, IDisposable
    {
        private readonly bool isClient;

        /// <summary>
        /// Volatile and set to null by closeIo; readers copy it to a local before use, so a
        /// concurrent close cannot null it between the check and the call.
        /// </summary>
        private volatile ICommunicationIO wrappedCommIO;
        private ArgMap ioParameters;
        private volatile ICommunicationNotifier notifier;

        private bool securityEnabled;
        private bool authComplete;
        private SecureHandshake secContext;

        /// <summary>
        /// True until negotiation finishes; it routes incoming messages to negotiate instead of the
        /// upper notifier.
        /// </summary>
        private bool toDecode;
        private bool isConnected;
        /// <summary>
        /// Set only by closeIo, and only with a nonzero code; it then overrides the code the inner
        /// IO reports on disconnect.
        /// </summary>
        private DisconnectError disErrCode;
        private String disReason;

        public CommunicationIOAuthenticator(bool isClient, ICommunicationIO io)
        {
            this.isClient = isClient;
            wrappedCommIO = io;
        }

        bool ICommunicationIO.IsConnected
        {
            get
            {
                return isConnected;
            }
        }

        void ICommunicationIO.Init(ArgMap ioParameters, ICommunicationNotifier notifier)
        {
            this.ioParameters = ioParameters;
            this.notifier = notifier;

            String authType = ioParameters.GetString("authType", "n");
            // Only "s" enables security, and the default "n" or any other value leaves it off; the
            // server decides again in negotiate from the client's request.
            securityEnabled = "s".Equals(authType);

            if (securityEnabled && isClient)
            {
                secContext = new SecureHandshake();//client security context
                ((IHandshakeHandler)secContext).InitLocalContext(isClient, ioParameters);
            }

            toDecode = true;
            isConnected = false;
            // Called last, so inner callbacks that arrive during Init see the fields above already
            // set.
            wrappedCommIO.Init(ioParameters, this);
        }

        void ICommunicationIO.SendMessage(ArgMap message)
        {
            ICommunicationIO io = wrappedCommIO;
            if (io != null)
            {
                io.SendMessage(message);
            }
        }

        void ICommunicationIO.Close()
        {
            closeIo(DisconnectError.None, null);
        }

        void ICommunicationNotifier.OnConnectionEstablished(ICommunicationIO io, ArgMap connectionParameters)
        {
            if (isClient)
            {
                negotiate(null);
            }
            else if ("L".Equals(connectionParameters.GetString("securityType", "l")))
            {
                // With securityType "L" the server treats the link as ready without any exchange;
                // for any other value it stays in toDecode and waits for the client's first
                // message.
                toDecode = false;
                isConnected = true;
                notifier.OnConnectionEstablished(this, ioParameters);
            }
        }

        private void negotiate(ArgMap message)
        {
            if (!isClient)
            {
                if (!authComplete)
                {
                    // A client without security sends an empty "Value" map, so authType falls back
                    // to "n" here.
                    String authType = message.GetString("Value|authType", "n");

                    String allowAuthType = ioParameters.GetString("allowedAuthType", "ns");
                    // For example, allowedAuthType "s" with a client asking for "n" fails here; it
                    // is accepted only if allowedAuthType also contains "@" and the connection
                    // info marks the link as local.
                    if (authType.Length != 1 || allowAuthType.IndexOf(authType, StringComparison.Ordinal) < 0)
                    {
                        ArgMap connInfo = message.GetArgMap("connectionInfo");
                        bool isLocal = connInfo?.GetBool(ProtocolConstants.IsLocalKey, false) ?? false;
                        if (!(allowAuthType.IndexOf("@", StringComparison.Ordinal) >= 0 && isLocal))
                        {
                            //Authentication type not in the allowed list
                            isConnected = true;
                            closeIo(DisconnectError.AuthenticationFailed, "Authentication failed, disallowed authentication type");
                            return;
                        }
                    }

                    securityEnabled = "s".Equals(authType);
                    if (securityEnabled)
                    {
                        secContext = new SecureHandshake();
                        ((IHandshakeHandler)secContext).InitLocalContext(isClient, ioParameters);
                    }

                    // Set only on the server, so the request is evaluated once and later messages
                    // go straight to the handshake.
                    authComplete = true;
                }
            }

            if (!securityEnabled)
            {
                if (isClient)
                {
                    ArgMap outMessage = new ArgMap() { { "Value", new ArgMap() } };
                    wrappedCommIO.SendMessage(outMessage);
                }

                toDecode = false;
                isConnected = true;
                notifier.OnConnectionEstablished(this, ioParameters);
                return;
            }

            // The client's first call passes null, so it only packs its opening handshake message.
            if (message != null)
            {
                ArgMap secMessage = message.GetArgMap("Value");
                if (secMessage == null)
                {
                    closeIo(DisconnectError.AuthenticationFailed, "Authentication failed, bad format");
                    return;
                }

                ((IHandshakeHandler)secContext).Unpack(secMessage);
            }

            // A null result from Pack sends nothing at this step.
            ArgMap outMsg = ((IHandshakeHandler)secContext).Pack();
            if (outMsg != null)
            {
                ArgMap outMessage = new ArgMap() { { "Value", outMsg } };
                wrappedCommIO.SendMessage(outMessage);
            }

            // On success the handshake context is disposed and the connection is reported upward;
            // a completed but unauthentic handshake closes the IO with AuthenticationFailed.
            if (((IHandshakeHandler)secContext).IsComplete())
            {
                if (((IHandshakeHandler)secContext).IsAuthentic())
                {
                    toDecode = false;
                    isConnected = true;
                    secContext.Dispose();
                    secContext = null;
                    ICommunicationNotifier n = notifier;
                    if (n != null)
                    {
                        n.OnConnectionEstablished(this, ioParameters);
                    }
                }
                else
                {
                    closeIo(DisconnectError.AuthenticationFailed, "Authentication failed");
                }
            }
        }

        void ICommunicationNotifier.OnConnectionDisconnect(DisconnectError errCode, String reason)
        {
            // Prefers the error recorded by closeIo, such as AuthenticationFailed with its reason,
            // over whatever the inner IO reports.
            if (disErrCode != 0)
            {
                errCode = disErrCode;
                reason = disReason;
            }

            isConnected = false;
            ICommunicationNotifier tmpNotifier = notifier;
            // The notifier is cleared so that only the first disconnect is passed upward and later
            // messages are dropped.
            notifier = null;
            if (tmpNotifier != null)
            {
                tmpNotifier.OnConnectionDisconnect(errCode, reason);
            }

        }

        void ICommunicationNotifier.OnMessageReceived(ArgMap message)
        {
            if (toDecode)
            {
                negotiate(message);
            }
            else
            {
                ICommunicationNotifier n = notifier;
                if (n != null)
                {
                    n.OnMessageReceived(message);
                }
            }
        }

        private void closeIo(DisconnectError error, string reason)
        {
            // A zero code or a null reason leaves earlier values in place, so a plain Close after
            // an authentication failure still reports that failure.
            if (error != 0)
            {
                disErrCode = error;
            }

            if (reason != null)
            {
                disReason = reason;
            }

            ICommunicationIO io = wrappedCommIO;//thread safety during close
            if (io != null)
            {
                io.Close();
            }
            // Cleared so that later SendMessage calls do nothing.
            wrappedCommIO = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The context is still present here only if disposal happens during the handshake,
                // because success already disposed it.
                if (secContext != null)
                {
                    secContext.Dispose();
                    secContext = null;
                }
            }
        }
    }
}
