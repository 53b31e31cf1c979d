/*
 * Exposes raw TCP socket session settings over a message-based VISA session. Address, host name
 * and port are read-only attributes, and KeepAlive and NoDelay are read-write boolean attributes;
 * all of these go through _native. Flush and SetBufferSize pass the session handle and the buffer
 * selection to NativeWrapper after CheckDisposed.
 */
namespace Keysight.Visa
{
    using System;
    using Ivi.Visa;

    public sealed class TcpipSocketSession : MessageBasedSession, ITcpipSocketSession, IMessageBasedSession, IVisaSession, IDisposable
    {
        public TcpipSocketSession(string resourceName) : base(Keysight.Visa.SessionType.TcpipSocketSession, resourceName, AccessModes.None, -1)
        {
        }

        public TcpipSocketSession(string resourceName, AccessModes accessModes, int timeoutMilliseconds) : base(Keysight.Visa.SessionType.TcpipSocketSession, resourceName, accessModes, timeoutMilliseconds)
        {
        }

        public TcpipSocketSession(string resourceName, AccessModes accessModes, TimeSpan timeout) : base(Keysight.Visa.SessionType.TcpipSocketSession, resourceName, accessModes, timeout)
        {
        }

        public string Address =>
            this._native.GetAttributeString(KeysightAttributeString.TcpAddress);

        public string HostName =>
            this._native.GetAttributeString(KeysightAttributeString.TcpHostName);

        /// <summary>
        /// KeepAlive and NoDelay read and write their native attributes on every access, with no
        /// value cached in this class.
        /// </summary>
        public bool KeepAlive
        {
            get => 
                this._native.GetAttributeBoolean(KeysightAttributeBoolean.TcpKeepAlive);
            set
            {
                this._native.SetAttributeBoolean(KeysightAttributeBoolean.TcpKeepAlive, value);
            }
        }

        public bool NoDelay
        {
            get => 
                this._native.GetAttributeBoolean(KeysightAttributeBoolean.TcpNoDelay);
            set
            {
                this._native.SetAttributeBoolean(KeysightAttributeBoolean.TcpNoDelay, value);
            }
        }

        public short Port =>
            this._native.GetAttributeInt16(KeysightAttributeInt16.TcpPort);

        /// <summary>
        /// buffers selects which I/O buffers to flush, and discard passes straight through to the
        /// native call.
        /// </summary>
        public void Flush(IOBuffers buffers, bool discard)
        {
            base.CheckDisposed();
            NativeWrapper.Flush(base.InternalHandle, buffers, discard);
        }

        /// <summary>
        /// Returns the boolean result of NativeWrapper.SetBuf unchanged.
        /// </summary>
        public bool SetBufferSize(IOBuffers buffers, int size)
        {
            base.CheckDisposed();
            return NativeWrapper.SetBuf(base.InternalHandle, buffers, size);
        }
    }
}
