/*
 * Reports an inter-process I/O failure, carrying a numeric error code and whether the server was
 * available, which defaults to true.
 */
using System;
using System.Runtime.Serialization;

namespace Connectivity.CommonOsAbstractions
{
    internal class InterProcessIOException : Exception
    {
        public uint ErrorCode;
        public bool IsServerAvailable = true;

        #region Constructors
        public InterProcessIOException(string text)
            : base(text)
        { }

        protected InterProcessIOException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
        #endregion
    }
}
