/*
 * Exposes GPIB-specific settings of a VISA session as properties, built on MessageBasedSession.
 * Properties that use _native read or write one native attribute each. REN line state, the remote
 * protocol and the remote/local command first call CheckDisposed and then call NativeWrapper
 * directly with the session's InternalHandle. The three constructors differ only in how access
 * mode and timeout are given; the one-argument form passes AccessModes.None and -1.
 */
namespace Keysight.Visa
{
    using System;
    using Ivi.Visa;

    public sealed class GpibSession : MessageBasedSession, IGpibSession, IMessageBasedSession, IVisaSession, IDisposable
    {
        public GpibSession(string resourceName) : base(Keysight.Visa.SessionType.GpibSession, resourceName, AccessModes.None, -1)
        {
        }

        public GpibSession(string resourceName, AccessModes accessModes, int timeoutMilliseconds) : base(Keysight.Visa.SessionType.GpibSession, resourceName, accessModes, timeoutMilliseconds)
        {
        }

        public GpibSession(string resourceName, AccessModes accessModes, TimeSpan timeout) : base(Keysight.Visa.SessionType.GpibSession, resourceName, accessModes, timeout)
        {
        }

        /// <summary>
        /// Each get and set goes straight to the native attribute; nothing is cached in this class.
        /// </summary>
        public bool AllowDma
        {
            get => 
                this._native.GetAttributeBoolean(KeysightAttributeBoolean.AllowDma);
            set
            {
                this._native.SetAttributeBoolean(KeysightAttributeBoolean.AllowDma, value);
            }
        }

        /// <summary>
        /// PrimaryAddress and SecondaryAddress are read-only here, so the address is fixed by the
        /// opened resource.
        /// </summary>
        public short PrimaryAddress =>
            this._native.GetAttributeInt16(KeysightAttributeInt16.GpibPrimaryAddress);

        public bool ReaddressingEnabled
        {
            get => 
                this._native.GetAttributeBoolean(KeysightAttributeBoolean.GpibRepeatAddressingEnabled);
            set
            {
                this._native.SetAttributeBoolean(KeysightAttributeBoolean.GpibRepeatAddressingEnabled, value);
            }
        }

        public LineState RenState
        {
            get
            {
                base.CheckDisposed();
                // NativeWrapper converts the REN state attribute into the LineState enum.
                return NativeWrapper.GetLineState(base.InternalHandle, KeysightAttributeInt16.GpibRenState);
            }
        }

        public short SecondaryAddress =>
            this._native.GetAttributeInt16(KeysightAttributeInt16.GpibSecondaryAddress);

        /// <summary>
        /// One overload takes the GPIB-specific mode enum and the other takes the general
        /// RemoteLocalMode. Both reach the same native GpibControlREN call after the disposal
        /// check.
        /// </summary>
        public void SendRemoteLocalCommand(GpibInstrumentRemoteLocalMode mode)
        {
            base.CheckDisposed();
            NativeWrapper.GpibControlREN(base.InternalHandle, mode);
        }

        public void SendRemoteLocalCommand(RemoteLocalMode mode)
        {
            base.CheckDisposed();
            NativeWrapper.GpibControlREN(base.InternalHandle, mode);
        }

        public bool UnaddressingEnabled
        {
            get => 
                this._native.GetAttributeBoolean(KeysightAttributeBoolean.GpibUnaddressEnabled);
            set
            {
                this._native.SetAttributeBoolean(KeysightAttributeBoolean.GpibUnaddressEnabled, value);
            }
        }

        /// <summary>
        /// Reads the remote protocol through NativeWrapper with the session handle after the
        /// disposal check.
        /// </summary>
        public RemoteProtocol RemoteInterfaceProtocol
        {
            get
            {
                base.CheckDisposed();
                return NativeWrapper.GetRemoteTcpipProtocol(base.InternalHandle);
            }
        }
    }
}
