/*
 * Two serializable exceptions each carry an error code in a read-only property: MessageException
 * holds a MessageErrorCode and CommunicationIOException a DisconnectError. GetObjectData stores
 * the code under a fixed key, and the protected constructor reads the same key back, so the code
 * survives serialization. The key strings in the writer and reader must stay identical for each
 * type.
 */
using System;
using System.Runtime.Serialization;

namespace Keysight.CommunicationsFabric.Protocol
{
    [Serializable]
    class MessageException : Exception
    {
        public MessageException(string message, MessageErrorCode messageErrorCode)
            : base(message)
        {
            MessageErrorCode = messageErrorCode;
        }

        protected MessageException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Reads the value that GetObjectData wrote under "MessageErrorCode".
            MessageErrorCode = (MessageErrorCode)info.GetValue("MessageErrorCode", typeof(MessageErrorCode));
        }

        public MessageErrorCode MessageErrorCode
        {
            get;
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // A null info throws ArgumentNullException before anything is written.
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            info.AddValue("MessageErrorCode", MessageErrorCode);

            base.GetObjectData(info, context);
        }
    }

    [Serializable]
    class CommunicationIOException : Exception
    {
        internal CommunicationIOException(DisconnectError errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        protected CommunicationIOException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Reads the value that GetObjectData wrote under "ErrorCode".
            ErrorCode = (DisconnectError)info.GetValue("ErrorCode", typeof(DisconnectError));
        }

        public DisconnectError ErrorCode
        {
            get;
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // A null info throws ArgumentNullException before the code or base data is written.
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            info.AddValue("ErrorCode", ErrorCode);

            base.GetObjectData(info, context);
        }
    }
}
