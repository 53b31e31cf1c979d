using System;
using System.Text;
using System.Globalization;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// Class for constructing raw messages.
    /// </summary>
    internal class RawMessage
    {
        /// <summary>
        /// The value of destination key.
        /// </summary>
        public const string DestKey = "Dest";
        
        /// <summary>
        /// The value of errorCode key.
        /// </summary>
        public const string ErrorCodeKey = "errorCode";
        
        /// <summary>
        /// The value of error key.
        /// </summary>
        public const string ErrorKey = "error";
        
        /// <summary>
        /// The value of From key.
        /// </summary>
        public const string FromKey = "From";
        
        /// <summary>
        /// The value of operation id key.
        /// </summary>
        public const string OpIdKey = "OpId";
        
        /// <summary>
        /// The value of value key.
        /// </summary>
        public const string ValueKey = "Value";
        
        /// <summary>
        /// The value of timestamp key.
        /// </summary>
        public const string TimestampKey = "timestamp";

        private static bool timestampTracking;

        private ArgList timestamps;

        private bool payloadReleased;

        private string from;

        private ArgMap payload;

        private string operationId;

        private MessageException error;

        private string messageHandlerName;

        public RawMessage()
        {
            if (timestampTracking)
            {
                timestamps = new ArgList();
            }
        }

        /// <summary>
        /// Constructs a copy of the specified <see cref="RawMessage"/> instance.
        /// </summary>
        /// <param name="msgToCopy">
        ///     The source message used to define the copy.
        /// </param>
        public RawMessage(RawMessage msgToCopy)
            : this()
        {
            this.OperationId = msgToCopy.OperationId;
            this.From = msgToCopy.From;
            this.Payload = msgToCopy.Payload;
            this.Error = msgToCopy.Error;
            this.Destination = new Destination(msgToCopy.Destination);
        }

        /// <summary>
        /// Creates a <see cref="RawMessage"/> from the specified fields.
        /// </summary>
        /// 
        /// <param name="messageBundle">The message bundle.</param>
        public RawMessage(ArgMap messageBundle)
        {
            this.Load(messageBundle, string.Empty);
        }

        /// <summary>
        /// Creates a <see cref="RawMessage"/> from the specified fields, changes dest "&lt;local&gt;" to the given explicitLocal.
        /// </summary>
        /// <param name="messageBundle">The message bundle.</param>
        /// <param name="explicitLocal">The localhost nodename.</param>
        public RawMessage(ArgMap messageBundle, string explicitLocal)
        {
            this.Load(messageBundle, explicitLocal);
        }

        internal bool PayloadReleased
        {
            get { return payloadReleased; }
            set { payloadReleased = value; }
        }

        /// <summary>
        /// Gets the source of the message.
        /// </summary>
        public string From
        {
            get { return from; }
            internal set { from = value; }
        }

        /// <summary>
        /// Gets the payload of the message.
        /// </summary>
        public ArgMap Payload
        {
            get { return payload; }
            internal set { payload = value; }
        }

        /// <summary>
        /// Gets the operation id of the message.
        /// </summary>
        public string OperationId
        {
            get { return operationId; }
            internal set { operationId = value; }
        }

        /// <summary>
        /// Gets the error associated with the message. null if no error.
        /// </summary>
        public MessageException Error
        {
            get { return error; }
            internal set { error = value; }
        }

        /// <summary>
        /// Gets and sets the message handler strategy name that was used to handle the message.
        /// </summary>
        public string MessageHandlerName
        {
            get { return messageHandlerName; }
            set { messageHandlerName = value; }
        }

        /// <summary>
        /// Gets the destination path.
        /// </summary>
        public string FullDestination
        {
            get { return Destination.FullDestination; }
        }

        /// <summary>
        /// Gets the message type.
        /// </summary>
        public MessageType MessageType
        {
            get { return Destination.MessageType; }
        }

        /// <summary>
        /// Gets and sets the destination node.
        /// </summary>
        public string DestinationNode
        {
            get { return Destination.DestinationNode; }
            set { Destination.DestinationNode = value; }
        }

        /// <summary>
        /// Gets the service name from the destination.
        /// </summary>
        public string ServiceName
        {
            get { return Destination.ServiceName; }
        }

        /// <summary>
        /// Gets the service path from the destination.
        /// </summary>
        public string ServicePath
        {
            get { return Destination.ServicePath; }
        }

        /// <summary>
        /// Gets the topic name from the destination.
        /// </summary>
        public string Topic
        {
            get { return Destination.Topic; }
        }

        /// <summary>
        /// Gets the fully qualified destination path from the destination.
        /// </summary>
        public string FullPath
        {
            get { return Destination.FullPath; }
        }

        private Destination destination;
        public Destination Destination
        {
            get { return destination; }
            private set { destination = value; }
        }

        private void Load(ArgMap messageBundle, string explicitLocal)
        {
            string dest = (string) messageBundle[DestKey];

            OperationId = null;
            if (messageBundle.ContainsKey(OpIdKey))
            {
                OperationId = (string) messageBundle[OpIdKey];
            }

            From = null;
            if (messageBundle.ContainsKey(FromKey))
            {
                From = ReplaceNode((string) messageBundle[FromKey], explicitLocal, string.Empty);
            }

            Payload = null;
            if (messageBundle.ContainsKey(ValueKey))
            {
                Payload = (ArgMap) messageBundle[ValueKey];
            }

            Error = null;
            if (messageBundle.ContainsKey(ErrorKey))
            {
                Error = new MessageException(messageBundle.GetString(ErrorKey), (MessageErrorCode) messageBundle.GetInt(ErrorCodeKey, 0));
            }

            timestamps = null;
            if (messageBundle.ContainsKey(TimestampKey))
            {
                timestamps = (ArgList) messageBundle[TimestampKey];
            }

            Destination = new Destination(dest, explicitLocal);
        }

        /// <summary>
        /// Factory method for creating a raw message.  Null argument values are permitted.
        /// </summary>
        /// <param name="destinationNode">The destination node.</param>
        /// <param name="destinationPath">The destination path.</param>
        /// <param name="operationId">The operation id of the message.</param>
        /// <param name="payload">The payload of the message.</param>
        /// <param name="from">The sender's node name.</param>
        /// <returns>The created raw message.</returns>
        public static RawMessage CreateFromParts(string destinationNode, string destinationPath, string operationId, ArgMap payload, string from)
        {
            RawMessage rawMessage = new RawMessage();

            string tentativeDestination = string.Empty;

            if (destinationPath == null)
            {
                tentativeDestination = destinationNode;
            }
            else
            {
                if (!string.IsNullOrEmpty(destinationNode))
                {
                    tentativeDestination = tentativeDestination + "//" + destinationNode;
                }

                if (destinationPath.StartsWith("/m/", StringComparison.Ordinal))
                {
                    tentativeDestination += destinationPath;
                }
                else
                {
                    tentativeDestination += "/i";
                    if (destinationPath.Length > 0)
                    {
                        if (destinationPath[0] != '/')
                        {
                            tentativeDestination += "/";
                        }

                        tentativeDestination += destinationPath;
                    }
                }
            }

            rawMessage.OperationId = operationId;
            rawMessage.Payload = payload;
            rawMessage.From = from;
            rawMessage.Destination = new Destination(tentativeDestination);

            return rawMessage;
        }

        /// <summary>
        /// Factory method for creating a publish raw message.
        /// </summary>
        /// <param name="destinationPath">
        ///     The destination path (relative to the "/p" publish folder).
        /// </param>
        /// <param name="payload">
        ///     The output message body.
        /// </param>
        /// <returns>
        ///     The created raw message.
        /// </returns>
        public static RawMessage CreatePayloadMessage(string destinationPath, ArgMap payload)
        {
            RawMessage rawMessage = new RawMessage();

            string tentativeDestination = "/p";

            if (destinationPath[0] != '/')
            {
                tentativeDestination += "/";
            }

            tentativeDestination += destinationPath;

            rawMessage.Payload = payload;
            rawMessage.Destination = new Destination(tentativeDestination);

            return rawMessage;
        }

        /// <summary>
        /// Factory method for creating a backplane message.
        /// </summary>
        /// <param name="destinationPath">The destination path.</param>
        /// <param name="payload">The payload of the message.</param>
        /// <returns>The created raw message.</returns>
        public static RawMessage CreateMethodMessage(string destinationPath, ArgMap payload)
        {
            RawMessage rawMessage = new RawMessage();

            string tentativeDestination = "/m";

            if (destinationPath[0] != '/')
            {
                tentativeDestination += "/";
            }

            tentativeDestination += destinationPath;

            rawMessage.Payload = payload;
            rawMessage.Destination = new Destination(tentativeDestination);

            return rawMessage;
        }

        /// <summary>
        /// Factory method for creating a backplane message.
        /// </summary>
        /// <param name="destinationPath">The destination path.</param>
        /// <param name="payload">The payload of the message.</param>
        /// <param name="error">The error in the message.</param>
        /// <returns>The created raw message.</returns>
        public static RawMessage CreateWithError(string destinationPath, ArgMap payload, MessageException error = null)
        {
            RawMessage rawMessage = new RawMessage();

            string tentativeDestination = destinationPath;

            rawMessage.Payload = payload; 
            rawMessage.Error = error;
            rawMessage.Destination = new Destination(tentativeDestination);

            return rawMessage;
        }

        /// <summary>
        /// Converts the message to a bundled form.
        /// </summary>
        /// <returns>This message in bundled form.</returns>
        public ArgMap ToArgMap()
        {
            ArgMap retVal = new ArgMap
            {
                {DestKey, FullDestination}
            };

            if (OperationId != null)
            {
                retVal[OpIdKey] = OperationId;
            }

            if (From != null)
            {
                retVal[FromKey] = From;
            }

            if (Payload != null)
            {
                retVal[ValueKey] = Payload;
            }

            if (Error != null)
            {
                retVal[ErrorKey] = Error.Message;
                retVal[ErrorCodeKey] = Error.MessageErrorCode;
            }

            if (timestamps != null)
            {
                retVal[TimestampKey] = timestamps;
            }

            return retVal;
        }

        /// <summary>
        /// Converts the message to a bundled form, if the fromNode is given then adjust the From-string according to that.
        /// </summary>
        /// <param name="fromNode">The node name from where the message is being sent.</param>
        /// <param name="destNode">The node name where the message is being sent, replaces "&lt;remote&gt;".</param>
        /// <returns>This message in bundled form.</returns>
        public ArgMap ToRemoteArgMap(string fromNode, string destNode)
        {
            ArgMap retVal = new ArgMap();

            string dest = ReplaceNode(FullDestination, CommunicationManager.RemoteNodeAlias, string.Empty);
            if (destNode != null)
            {
                dest = ReplaceNode(dest, destNode, string.Empty);
            }

            retVal[DestKey] = dest;

            if (OperationId != null)
            {
                retVal[OpIdKey] = OperationId;
            }

            if (From != null)
            {
                retVal[FromKey] = ReplaceNode(From, string.Empty, fromNode);
            }

            if (Payload != null)
            {
                retVal[ValueKey] = Payload;
            }

            if (Error != null)
            {
                retVal[ErrorKey] = Error.Message;
                retVal[ErrorCodeKey] = Error.MessageErrorCode;
            }

            if (timestamps != null)
            {
                retVal[TimestampKey] = timestamps;
            }

            return retVal;
        }

        private static string ReplaceNode(string destString, string match, string placeholder)
        {
            string[] tokens = Destination.ParseDestinationString(destString);
            if (match.Equals(tokens[0]))
            {
                tokens[0] = placeholder;
            }

            string retVal;
            if (string.Empty.Equals(tokens[0]))
            {
                retVal = "/" + string.Join("/", tokens, 1, tokens.Length - 1);
            }
            else
            {
                retVal = "//" + string.Join("/", tokens);
            }

            return retVal;
        }

        /// <summary>
        /// Enables or disables timestamp tracking for messages created afterwards.
        /// </summary>
        public static void SetTimestampTracking(bool enabled)
        {
            timestampTracking = enabled;
        }

        /// <summary>
        /// Appends a timestamped entry to the message's timestamp list, if tracking is active.
        /// </summary>
        public void Trace(params object[] messages)
        {
            if (timestamps == null)
            {
                return;
            }

            StringBuilder builder = new StringBuilder();
            builder.Append(DateTime.UtcNow.Ticks/10000L).Append(" ");
            foreach (object msg in messages)
            {
                builder.Append(msg);
            }

            timestamps.Add(builder.ToString());
        }

        /// <summary>
        /// Returns the string representation of the object.
        /// </summary>
        /// <returns>The string representation of the object.</returns>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            builder.Append("{\"Dest\":\"" + FullDestination + "\"");

            if (OperationId != null)
            {
                builder.Append(", \"OpId\":\"" + OperationId + "\"");
            }

            if (From != null)
            {
                builder.Append(", \"From\":\"" + From + "\"");
            }

            if (Payload != null)
            {
                builder.Append(", \"Value\":\"" + Json.Encode(Payload) + "\"");
            }

            if (Error != null)
            {
                builder.Append(string.Format(CultureInfo.InvariantCulture, ", \"{0}\":\"{1}\"", ErrorKey, Error));
            }

            builder.Append("}");

            return builder.ToString();
        }
    }
}
