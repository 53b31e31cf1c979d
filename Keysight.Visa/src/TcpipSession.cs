/*
 * Exposes TCP/IP instrument-session attributes, including HiSLIP settings, over a message-based
 * VISA session. Most members read or write one native attribute through _native.
 * HiSLIPProtocolVersion unpacks a 32-bit attribute into a Version. Buffer sizing, remote/local
 * control and the remote interface type call NativeWrapper with the session handle after
 * CheckDisposed.
 */
namespace Keysight.Visa
{
    using System;
    using System.Runtime.CompilerServices;
    using Ivi.Visa;

    public sealed class TcpipSession : MessageBasedSession, ITcpipSession, IMessageBasedSession, IVisaSession, IDisposable
    {
        public TcpipSession(string resourceName) : base(Keysight.Visa.SessionType.TcpipSession, resourceName, AccessModes.None, -1)
        {
        }

        public TcpipSession(string resourceName, AccessModes accessModes, int timeoutMilliseconds) : base(Keysight.Visa.SessionType.TcpipSession, resourceName, accessModes, timeoutMilliseconds)
        {
        }

        public TcpipSession(string resourceName, AccessModes accessModes, TimeSpan timeout) : base(Keysight.Visa.SessionType.TcpipSession, resourceName, accessModes, timeout)
        {
        }

        public string Address =>
            this._native.GetAttributeString(KeysightAttributeString.TcpAddress);

        public string DeviceName =>
            this._native.GetAttributeString(KeysightAttributeString.TcpDeviceName);

        public string HostName =>
            this._native.GetAttributeString(KeysightAttributeString.TcpHostName);

        public short Port =>
            this._native.GetAttributeInt16(KeysightAttributeInt16.TcpPort);

        public bool IsHiSLIP =>
            this._native.GetAttributeBoolean(KeysightAttributeBoolean.TcpIsHiSLIP);

        public bool HiSLIPOverlapEnabled
        {
            get => 
                this._native.GetAttributeBoolean(KeysightAttributeBoolean.TcpHiSLIPOverlapEnabled);
            set
            {
                this._native.SetAttributeBoolean(KeysightAttributeBoolean.TcpHiSLIPOverlapEnabled, value);
            }
        }

        public Version HiSLIPProtocolVersion
        {
            get
            {
                // The attribute is cast to uint so the right shifts are logical and the top bit
                // cannot sign-extend into the major part.
                uint packedVersion = (uint) this._native.GetAttributeInt32(KeysightAttributeInt32.TcpHiSLIPVersion);
                // Bits 31 to 20 give the major number, bits 19 to 8 the minor number, and bits 7
                // to 0 the build number. For example, 0x00100200 gives major 1, minor 2 and build
                // 0, and the resulting Version has no revision part.
                uint major = (packedVersion & 0xfff00000) >> 20;
                return new Version((int) major, (int) ((packedVersion & 0xfff00) >> 8), (int) (packedVersion & 0xff));
            }
        }

        /// <summary>
        /// The value passes to and from the native attribute unchanged; no unit conversion happens
        /// here.
        /// </summary>
        public int HiSLIPMaximumMessageKBytes
        {
            get => 
                this._native.GetAttributeInt32(KeysightAttributeInt32.TcpHiSLIPMaximumMessageSizeKB);
            set
            {
                this._native.SetAttributeInt32(KeysightAttributeInt32.TcpHiSLIPMaximumMessageSizeKB, value);
            }
        }

        /// <summary>
        /// Returns the boolean result of NativeWrapper.SetBuf unchanged.
        /// </summary>
        public bool SetBufferSize(IOBuffers buffers, int size)
        {
            base.CheckDisposed();
            return NativeWrapper.SetBuf(base.InternalHandle, buffers, size);
        }

        /// <summary>
        /// Uses the same native GpibControlREN call as the GPIB and USB sessions.
        /// </summary>
        public void SendRemoteLocalCommand(RemoteLocalMode mode)
        {
            base.CheckDisposed();
            NativeWrapper.GpibControlREN(base.InternalHandle, mode);
        }

        public RemoteHardwareInterfaceType RemoteHardwareInterfaceType
        {
            get
            {
                base.CheckDisposed();
                return NativeWrapper.GetRemoteInterfaceType(base.InternalHandle);
            }
        }
    }
}
