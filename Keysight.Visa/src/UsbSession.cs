/*
 * Exposes USB device identity, interrupt settings, control transfers and remote/local control over
 * a message-based VISA session, plus an Interrupt event. Attribute properties go through _native.
 * Control transfers and REN go through NativeWrapper with the session handle after CheckDisposed.
 * Subscribing to the event wraps the handler in a UsbInterruptEventListener and hands it to the
 * base session's listener methods under EventType.UsbInterrupt.
 */
namespace Keysight.Visa
{
    using System;
    using Ivi.Visa;

    public sealed class UsbSession : MessageBasedSession, IUsbSession, IMessageBasedSession, IVisaSession, IDisposable
    {
        public event EventHandler<UsbInterruptEventArgs> Interrupt
        {
            add
            {
                // Add and remove each wrap the handler in a new UsbInterruptEventListener, so
                // unsubscribing passes a different listener object from the one that was
                // registered.
                base.AddEventListener(EventType.UsbInterrupt, new UsbInterruptEventListener(value));
            }
            remove
            {
                base.RemoveEventListener(EventType.UsbInterrupt, new UsbInterruptEventListener(value));
            }
        }

        /// <summary>
        /// These constructors chain to one another. The one-argument form supplies AccessModes.None
        /// and -1. The TimeSpan form converts the timeout to milliseconds with VisaUtility before
        /// reaching the base constructor, unlike the other session types here, which pass the
        /// TimeSpan to the base class.
        /// </summary>
        public UsbSession(string resourceName) : this(resourceName, AccessModes.None, -1)
        {
        }

        public UsbSession(string resourceName, AccessModes accessModes, int timeoutMilliseconds) : base(Keysight.Visa.SessionType.UsbSession, resourceName, accessModes, timeoutMilliseconds)
        {
        }

        public UsbSession(string resourceName, AccessModes accessModes, TimeSpan timeout) : this(resourceName, accessModes, VisaUtility.ConvertTimeSpanTimeoutToInt32(timeout))
        {
        }

        public bool Is4882Compliant =>
            this._native.GetAttributeBoolean(KeysightAttributeBoolean.Is4882Compliant);

        /// <summary>
        /// Read and written as a 16-bit native attribute on each access.
        /// </summary>
        public short MaximumInterruptSize
        {
            get => 
                this._native.GetAttributeInt16(KeysightAttributeInt16.UsbMaximumInterruptSize);
            set
            {
                this._native.SetAttributeInt16(KeysightAttributeInt16.UsbMaximumInterruptSize, value);
            }
        }

        public short ManufacturerId =>
            this._native.GetAttributeInt16(KeysightAttributeInt16.ManufacturerId);

        public string ManufacturerName =>
            this._native.GetAttributeString(KeysightAttributeString.ManufacturerName);

        public short ModelCode =>
            this._native.GetAttributeInt16(KeysightAttributeInt16.ModelCode);

        public string ModelName =>
            this._native.GetAttributeString(KeysightAttributeString.ModelName);

        public short UsbInterfaceNumber =>
            this._native.GetAttributeInt16(KeysightAttributeInt16.UsbInterfaceNumber);

        public short UsbProtocol =>
            this._native.GetAttributeInt16(KeysightAttributeInt16.UsbProtocol);

        public string UsbSerialNumber =>
            this._native.GetAttributeString(KeysightAttributeString.UsbSerialNumber);

        /// <summary>
        /// The setup fields and length go to the native control-in call, and NativeWrapper returns
        /// the received bytes as a new array.
        /// </summary>
        public byte[] ControlIn(short requestType, short request, short value, short index, short length)
        {
            base.CheckDisposed();
            return NativeWrapper.UsbControlIn(base.InternalHandle, requestType, request, value, index, length);
        }

        public void ControlOut(short requestType, short request, short value, short index)
        {
            // The overload without data sends an empty array, not null, through the full overload,
            // so both paths reach the same native call.
            this.ControlOut(requestType, request, value, index, new byte[0]);
        }

        public void ControlOut(short requestType, short request, short value, short index, byte[] data)
        {
            base.CheckDisposed();
            NativeWrapper.UsbControlOut(base.InternalHandle, requestType, request, value, index, data);
        }

        /// <summary>
        /// Uses the same native GpibControlREN call as the GPIB and TCP/IP sessions, after the
        /// disposal check.
        /// </summary>
        public void SendRemoteLocalCommand(RemoteLocalMode mode)
        {
            base.CheckDisposed();
            NativeWrapper.GpibControlREN(base.InternalHandle, mode);
        }
    }
}
