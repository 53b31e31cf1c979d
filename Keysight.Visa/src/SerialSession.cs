/*
 * Exposes serial-port configuration and control lines as properties of a message-based VISA
 * session. Numeric and character settings map one-to-one onto native attributes through _native.
 * Line states, flow control, parity, stop bits and termination methods go through NativeWrapper
 * helpers; these take the session handle after CheckDisposed and convert values to and from the
 * library's enums. Flush and SetBufferSize act on the session's I/O buffers, chosen by an
 * IOBuffers value.
 */
namespace Keysight.Visa
{
    using System;
    using Ivi.Visa;

    public sealed class SerialSession : MessageBasedSession, ISerialSession, IMessageBasedSession, IVisaSession, IDisposable
    {
        public SerialSession(string resourceName) : base(Keysight.Visa.SessionType.SerialSession, resourceName, AccessModes.None, -1)
        {
        }

        public SerialSession(string resourceName, AccessModes accessModes, int timeoutMilliseconds) : base(Keysight.Visa.SessionType.SerialSession, resourceName, accessModes, timeoutMilliseconds)
        {
        }

        public SerialSession(string resourceName, AccessModes accessModes, TimeSpan timeout) : base(Keysight.Visa.SessionType.SerialSession, resourceName, accessModes, timeout)
        {
        }

        /// <summary>
        /// Read from the native attribute on each access; nothing is cached.
        /// </summary>
        public int BytesAvailable =>
            this._native.GetAttributeInt32(KeysightAttributeInt32.SerialAvailableByteCount);

        public int BaudRate
        {
            get => 
                this._native.GetAttributeInt32(KeysightAttributeInt32.SerialBaud);
            set
            {
                this._native.SetAttributeInt32(KeysightAttributeInt32.SerialBaud, value);
            }
        }

        /// <summary>
        /// Of the six line-state properties in this class, only DataTerminalReadyState and
        /// RequestToSendState have setters. ClearToSendState, DataCarrierDetectState,
        /// DataSetReadyState and RingIndicatorState are read-only.
        /// </summary>
        public LineState ClearToSendState
        {
            get
            {
                base.CheckDisposed();
                return NativeWrapper.GetLineState(base.InternalHandle, KeysightAttributeInt16.SerialCtsState);
            }
        }

        public short DataBits
        {
            get => 
                this._native.GetAttributeInt16(KeysightAttributeInt16.SerialDataBits);
            set
            {
                this._native.SetAttributeInt16(KeysightAttributeInt16.SerialDataBits, value);
            }
        }

        public LineState DataCarrierDetectState
        {
            get
            {
                base.CheckDisposed();
                return NativeWrapper.GetLineState(base.InternalHandle, KeysightAttributeInt16.SerialDcdState);
            }
        }

        public LineState DataSetReadyState
        {
            get
            {
                base.CheckDisposed();
                return NativeWrapper.GetLineState(base.InternalHandle, KeysightAttributeInt16.SerialDsrState);
            }
        }

        public LineState DataTerminalReadyState
        {
            get
            {
                base.CheckDisposed();
                return NativeWrapper.GetLineState(base.InternalHandle, KeysightAttributeInt16.SerialDtrState);
            }
            // The setter writes the LineState back through SetLineState to the same attribute the
            // getter reads.
            set
            {
                base.CheckDisposed();
                NativeWrapper.SetLineState(base.InternalHandle, KeysightAttributeInt16.SerialDtrState, value);
            }
        }

        /// <summary>
        /// Flow control, parity and stop bits go through dedicated NativeWrapper helpers rather
        /// than _native, so the enum conversion happens there.
        /// </summary>
        public SerialFlowControlModes FlowControl
        {
            get
            {
                base.CheckDisposed();
                return NativeWrapper.GetFlowControl(base.InternalHandle);
            }
            set
            {
                base.CheckDisposed();
                NativeWrapper.SetFlowControl(base.InternalHandle, value);
            }
        }

        public SerialParity Parity
        {
            get
            {
                base.CheckDisposed();
                return NativeWrapper.GetParity(base.InternalHandle);
            }
            set
            {
                base.CheckDisposed();
                NativeWrapper.SetParity(base.InternalHandle, value);
            }
        }

        /// <summary>
        /// ReadTermination and WriteTermination share the same pair of helpers and differ only in
        /// the attribute they pass: the end-in attribute for reads and the end-out attribute for
        /// writes.
        /// </summary>
        public SerialTerminationMethod ReadTermination
        {
            get
            {
                base.CheckDisposed();
                return NativeWrapper.GetTerminationMethod(base.InternalHandle, KeysightAttributeInt16.SerialEndIn);
            }
            set
            {
                base.CheckDisposed();
                NativeWrapper.SetTerminationMethod(base.InternalHandle, KeysightAttributeInt16.SerialEndIn, value);
            }
        }

        /// <summary>
        /// ReplacementCharacter, XOffCharacter and XOnCharacter are single-byte native attributes
        /// that are read and written directly.
        /// </summary>
        public byte ReplacementCharacter
        {
            get => 
                this._native.GetAttributeByte(KeysightAttributeByte.SerialReplaceCharacter);
            set
            {
                this._native.SetAttributeByte(KeysightAttributeByte.SerialReplaceCharacter, value);
            }
        }

        public LineState RequestToSendState
        {
            get
            {
                base.CheckDisposed();
                return NativeWrapper.GetLineState(base.InternalHandle, KeysightAttributeInt16.SerialRtsState);
            }
            set
            {
                base.CheckDisposed();
                NativeWrapper.SetLineState(base.InternalHandle, KeysightAttributeInt16.SerialRtsState, value);
            }
        }

        public LineState RingIndicatorState
        {
            get
            {
                base.CheckDisposed();
                return NativeWrapper.GetLineState(base.InternalHandle, KeysightAttributeInt16.SerialRIState);
            }
        }

        public SerialStopBitsMode StopBits
        {
            get
            {
                base.CheckDisposed();
                return NativeWrapper.GetStopBits(base.InternalHandle);
            }
            set
            {
                base.CheckDisposed();
                NativeWrapper.SetStopBits(base.InternalHandle, value);
            }
        }

        public SerialTerminationMethod WriteTermination
        {
            get
            {
                base.CheckDisposed();
                return NativeWrapper.GetTerminationMethod(base.InternalHandle, KeysightAttributeInt16.SerialEndOut);
            }
            set
            {
                base.CheckDisposed();
                NativeWrapper.SetTerminationMethod(base.InternalHandle, KeysightAttributeInt16.SerialEndOut, value);
            }
        }

        /// <summary>
        /// This attribute is set independently of FlowControl; changing one does not touch the
        /// other in this class.
        /// </summary>
        public byte XOffCharacter
        {
            get => 
                this._native.GetAttributeByte(KeysightAttributeByte.SerialXOffCharacter);
            set
            {
                this._native.SetAttributeByte(KeysightAttributeByte.SerialXOffCharacter, value);
            }
        }

        public byte XOnCharacter
        {
            get => 
                this._native.GetAttributeByte(KeysightAttributeByte.SerialXOnCharacter);
            set
            {
                this._native.SetAttributeByte(KeysightAttributeByte.SerialXOnCharacter, value);
            }
        }

        /// <summary>
        /// buffers selects which I/O buffers to act on, and discard passes straight through to the
        /// native flush with the session handle.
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
