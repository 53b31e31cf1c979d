/*
 * Opens a VISA session on a GPIB interface and exposes bus control, addressing and raw message I/O
 * on top of the shared VisaSession base. The constructors chain down to one that hands
 * SessionType.GpibInterfaceSession, the resource name, the access mode and a millisecond timeout
 * to the base, then builds a MessageBasedRawIO bound to this session. Simple settings go through
 * typed _native attribute calls. Line states, addressed state and bus commands check disposal and
 * call NativeWrapper with InternalHandle directly. Events are added and removed as listener
 * wrappers keyed by EventType, every IMessageBasedRawIO member is forwarded to RawIO, and disposal
 * closes the raw I/O object before the base clears its events.
 */
using System;
using System.Threading;

using Ivi.Visa;

namespace Keysight.Visa
{
    /// <summary>
    /// Encapsulates a GPIB interface session.
    /// </summary>
    public sealed class GpibInterfaceSession : VisaSession, IGpibInterfaceSession, IMessageBasedRawIO
    {
        /// <summary>
        /// Owned by this session: it is created in the constructor and closed in
        /// ClearEventsForDispose. Every forwarded IMessageBasedRawIO call ends up here.
        /// </summary>
        private MessageBasedRawIO _messageBasedRawIO;

        /// <summary>
        /// Constructs an instance of the Keysight.Visa.GpibInterfaceSession class using the given resource.
        /// </summary>
        /// <param name="resourceName">The unique  resource  identifier
        /// of a VISA resource. This is typically a string defined by the component vendor.</param>
        /// <exception cref="VisaException">Failed to open a VISA session to the given device.</exception>
        public GpibInterfaceSession(string resourceName)
            : this(resourceName, AccessModes.NoLock, System.Threading.Timeout.Infinite)
        {
        }

        /// <summary>
        /// Constructs an instance of the Keysight.Visa.GpibInterfaceSession class for the specified 
        /// resource with the specified access mode. The timeout interval will be not be used if access 
        /// mode is equal to Ivi.Visa.AccessModes.SharedLock or Ivi.Visa.AccessModes.ExclusiveLock
        /// otherwise the timeout interval will be used to attempt acquisition of the lock.
        /// </summary>
        /// <param name="resourceName">The unique  resource  identifier
        /// of a VISA resource. This is typically a string defined by the component vendor.</param>
        /// <param name="accessModes">
        /// One of the Ivi.Visa.AccessModes enumeration values that specifies the mode by which the 
        /// Visa resource is to be accessed.
        /// </param>
        /// <param name="timeout">A System.TimeSpan specifying timeout interval after which
        /// this call will return if unable to open the session. Only applicable if the access 
        /// mode is equal to Ivi.Visa.AccessModes.SharedLock or Ivi.Visa.AccessModes.ExclusiveLock - 
        /// non-locking call will not wait for a lock to be acquired.
        /// </param>
        /// <exception cref="VisaException">Failed to open a VISA session to the given device.</exception>
        public GpibInterfaceSession(string resourceName, AccessModes accessModes, TimeSpan timeout)
            : this(resourceName, accessModes, VisaUtility.ConvertTimeSpanTimeoutToInt32(timeout))
        {
        }

        /// <summary>
        /// Constructs an instance of the Keysight.Visa.GpibInterfaceSession class for the specified 
        /// resource with the specified access mode. The timeout interval will be not be used if access 
        /// mode is equal to Ivi.Visa.AccessModes.SharedLock or Ivi.Visa.AccessModes.ExclusiveLock
        /// otherwise the timeout interval will be used to attempt acquisition of the lock.
        /// </summary>
        /// <param name="resourceName">The unique  resource  identifier
        /// of a VISA resource. This is typically a string defined by the component vendor.</param>
        /// <param name="accessModes">
        /// One of the Ivi.Visa.AccessModes enumeration values that specifies the mode by which the 
        /// Visa resource is to be accessed.
        /// </param>
        /// <param name="timeoutMilliseconds">A value specifying timeout interval in milliseconds after which
        /// this call will return if unable to open the session. Only applicable if the access 
        /// mode is equal to Ivi.Visa.AccessModes.SharedLock or Ivi.Visa.AccessModes.ExclusiveLock - 
        /// non-locking call will not wait for a lock to be acquired.
        /// </param>
        /// <exception cref="VisaException">Failed to open a VISA session to the given device.</exception>   
        public GpibInterfaceSession(string resourceName, AccessModes accessModes, Int32 timeoutMilliseconds)
            : base(Keysight.Visa.SessionType.GpibInterfaceSession, resourceName, accessModes, timeoutMilliseconds)
        {
            // Created only after the base constructor has opened the session, so if opening
            // throws, no raw I/O object exists. The shorter constructors arrive here with
            // AccessModes.NoLock and Timeout.Infinite (-1), or with a TimeSpan converted by
            // VisaUtility.ConvertTimeSpanTimeoutToInt32. RawIO then hands out this one instance
            // for the whole life of the session.
            _messageBasedRawIO = new MessageBasedRawIO(this);
        }

        #region Internal Methods

        /// <summary>
        /// Override of the base dispose hook. It closes the raw I/O object first, then lets the
        /// base clear its event registrations.
        /// </summary>
        internal override void ClearEventsForDispose()
        {
            // The field is assigned only after the base constructor returns, so it can still be
            // null if this hook runs before the constructor body has finished.
            if (_messageBasedRawIO != null)
            {
                _messageBasedRawIO.Close();
            }

            base.ClearEventsForDispose();
        }

        #endregion Internal Methods


        #region Events

        /// <summary>
        /// Occurs when the device clear attribute for the specified vi session is assert.
        /// </summary>
        public event EventHandler<VisaEventArgs> Cleared
        {
            add
            {
                // The handler is wrapped in a new VisaEventListener and registered with the base
                // under EventType.Clear. Every event below uses the same pattern with its own
                // EventType value.
                AddEventListener(EventType.Clear, new VisaEventListener(value));
            }
            remove
            {
                // Removal builds a fresh wrapper around the same delegate. Finding the earlier
                // registration is therefore left to how RemoveEventListener matches listeners.
                RemoveEventListener(EventType.Clear, new VisaEventListener(value));
            }
        }
        
        /// <summary>
        /// Occurs when the GPIB controller of the specified VISA session sends commands or causes 
        /// itself to become controller-in-charge (CIC).
        /// </summary>
        public event EventHandler<GpibControllerInChargeEventArgs> ControllerInCharge
        {
            add
            {
                // ControllerInCharge is the only event here wrapped in
                // GpibControllerInChargeEventListener, so its handlers receive
                // GpibControllerInChargeEventArgs instead of plain VisaEventArgs.
                AddEventListener(EventType.GpibControllerInCharge, new GpibControllerInChargeEventListener(value));
            }
            remove
            {
                RemoveEventListener(EventType.GpibControllerInCharge, new GpibControllerInChargeEventListener(value));
            }
        }

        /// <summary>
        /// Occurs when an interface in the specified VISA session sees its own listen address go by.
        /// </summary>
        public event EventHandler<VisaEventArgs> Listen
        {
            add
            {
                // Listen and Talk differ only in the EventType passed, GpibListen here and
                // GpibTalk below. Both use the plain VisaEventArgs listener.
                AddEventListener(EventType.GpibListen, new VisaEventListener(value));
            }
            remove
            {
                RemoveEventListener(EventType.GpibListen, new VisaEventListener(value));
            }
        }
        
        /// <summary>
        /// Occurs when the specified VISA session has ON enabled for a specified mechanism.
        /// </summary>
        public event EventHandler<VisaEventArgs> ServiceRequest
        {
            add
            {
                AddEventListener(EventType.ServiceRequest, new VisaEventListener(value));
            }
            remove
            {
                RemoveEventListener(EventType.ServiceRequest, new VisaEventListener(value));
            }
        }

        /// <summary>
        /// Occurs when an interface in the specified VISA session sees its own talk address go by.
        /// </summary>
        public event EventHandler<VisaEventArgs> Talk
        {
            add
            {
                AddEventListener(EventType.GpibTalk, new VisaEventListener(value));
            }
            remove
            {
                RemoveEventListener(EventType.GpibTalk, new VisaEventListener(value));
            }
        }

        /// <summary>
        /// Occurs when a (USB488 only) trigger packet is received over the USB interface 
        /// specified by the attribute ioProtocol.
        /// </summary>
        [CLSCompliant(false)]
        public event EventHandler<VisaEventArgs> Trigger
        {
            add
            {
                AddEventListener(EventType.Trigger, new VisaEventListener(value));
            }
            remove
            {
                RemoveEventListener(EventType.Trigger, new VisaEventListener(value));
            }
        }
        #endregion Events

        #region IGpibInterfaceSession

        /// <summary>
        /// Gets the current status (whether addressed to talk or listen) of the GPIB 
        /// interface of the specified VISA session.
        /// </summary>
        public GpibAddressedState AddressState
        {
            get 
            {
                CheckDisposed();
                // Checks disposal itself and asks NativeWrapper for the addressed state through
                // InternalHandle. This class caches nothing, so each read queries the interface
                // again.
                return NativeWrapper.GetGpibAddressedState(InternalHandle);
            }
        }

        /// <summary>
        /// Gets or sets a Boolean value specifying whether direct memory access
        /// is enabled for a specified VISA session.
        /// </summary>
        public bool AllowDma
        {
            get
            {
                // Getter and setter go through _native with a KeysightAttributeBoolean key. This
                // class does no CheckDisposed of its own for this or the other _native-backed
                // settings.
                return _native.GetAttributeBoolean(KeysightAttributeBoolean.AllowDma);
            }
            set
            {
                _native.SetAttributeBoolean(KeysightAttributeBoolean.AllowDma, value);
            }
        }

        /// <summary>
        /// Gets the state of the ATN line of the GPIB bus and whether the controller is active or not.
        /// </summary>
        /// <returns>
        /// Returns the state of the ATN line of the GPIB bus and whether the 
        /// controller is currently active or not.
        /// </returns>
        public LineState AtnState
        {
            get
            {
                CheckDisposed();
                // All four line-state properties share NativeWrapper.GetLineState and differ only
                // in the KeysightAttributeInt16 key passed: ATN here, then NDAC, REN and SRQ. Each
                // reports the line and whether the controller is active.
                return NativeWrapper.GetLineState(InternalHandle, KeysightAttributeInt16.GpibAtnState);
            }
        }

        /// <summary>
        /// Gets or sets the maximum cable length between any two Keysight 82350 
        /// devices connected to the high speed GPIB.
        /// </summary>
        public Int16 HS488CableLength
        {
            get
            {
                // The Int16 value is passed through without a range check in this class. Any limit
                // on cable length is applied below this layer.
                return _native.GetAttributeInt16(KeysightAttributeInt16.GpibHS488CableLength);
            }
            set
            {
                _native.SetAttributeInt16(KeysightAttributeInt16.GpibHS488CableLength, value);
            }
        }
        
        /// <summary>
        /// Gets or sets the GPIB 488.2 defined status query response byte to return from a 
        /// serial poll for a single address.
        /// </summary>
        public byte DeviceStatusByte
        {
            get
            {
                // The byte is written and read as one attribute, with no translation. Whatever is
                // stored is what a serial poll of this address returns.
                return _native.GetAttributeByte(KeysightAttributeByte.DeviceStatusByte);
            }
            set
            {
                _native.SetAttributeByte(KeysightAttributeByte.DeviceStatusByte, value);
            }
        }
        
        /// <summary>
        /// Gets or sets the interface protocol to be used with USB Instrument class device.
        /// </summary>
        public IOProtocol IOProtocol
        {
            get
            {
                CheckDisposed();
                // Unlike the attribute-backed settings, IOProtocol uses dedicated NativeWrapper
                // get and set calls that take and return the IOProtocol enum. Both directions
                // check disposal first.
                return NativeWrapper.GetIOProtocol(InternalHandle);
            }
            set
            {
                CheckDisposed();
                NativeWrapper.SetIOProtocol(InternalHandle, value);
            }
        }
        
        /// <summary>
        /// Gets a Boolean value indicating whether the GPIB interface is the 
        /// active controller in charge (CIC).
        /// </summary>
        public bool IsControllerInCharge
        {
            get
            {
                // Read-only here: the class offers no setter, so the controller-in-charge role is
                // reported, not assigned, through this property.
                return _native.GetAttributeBoolean(KeysightAttributeBoolean.GpibIsControllerInCharge);
            }
        }
        
        /// <summary>
        /// Gets or sets a Boolean value indicating whether the GPIB interface is 
        /// (or should be configured to be) the system controller.
        /// </summary>
        public bool IsSystemController
        {
            get
            {
                // Unlike IsControllerInCharge, this one has a setter. The system-controller role
                // can therefore be configured through the same Boolean attribute path.
                return _native.GetAttributeBoolean(KeysightAttributeBoolean.GpibIsSystemController);
            }
            set
            {
                _native.SetAttributeBoolean(KeysightAttributeBoolean.GpibIsSystemController, value);
            }
        }
        
        /// <summary>
        /// Gets the state of the NDAC line of the GPIB bus as seen by the specified 
        /// VISA session, and whether the controller is active or not.
        /// </summary>
        /// <returns>
        /// Returns the state of the NDAC line of the GPIB bus as seen by 
        /// the specified VISA session, and whether the controller is currently active or not.
        /// </returns>
        public LineState NdacState
        {
            get
            {
                CheckDisposed();
                return NativeWrapper.GetLineState(InternalHandle, KeysightAttributeInt16.GpibNdacState);
            }
        }
        
        /// <summary>
        /// Gets or sets the primary address of the GPIB device used by the specified session.
        /// </summary>
        public Int16 PrimaryAddress
        {
            get
            {
                // Primary and secondary addresses are separate Int16 attributes, and each setter
                // writes only its own key. No validation of the address range happens in this
                // class.
                return _native.GetAttributeInt16(KeysightAttributeInt16.GpibPrimaryAddress);
            }
            set
            {
                _native.SetAttributeInt16(KeysightAttributeInt16.GpibPrimaryAddress, value);
            }
        }
        
        /// <summary>
        /// Gets the state of an interface as system controller and whether 
        /// the controller is currently active or not.
        /// </summary>
        /// <returns>
        /// Returns the state of an interface as a system controller and whether the 
        /// controller is currently active or not.
        /// </returns>
        public LineState RenState
        {
            get
            {
                CheckDisposed();
                return NativeWrapper.GetLineState(InternalHandle, KeysightAttributeInt16.GpibRenState);
            }
        }
        
        /// <summary>
        /// Gets or sets the secondary address of the GPIB device used by the specified session.
        /// </summary>
        public Int16 SecondaryAddress
        {
            get
            {
                return _native.GetAttributeInt16(KeysightAttributeInt16.GpibSecondaryAddress);
            }
            set
            {
                _native.SetAttributeInt16(KeysightAttributeInt16.GpibSecondaryAddress, value);
            }
        }
        
        /// <summary>
        /// Gets or sets a Boolean value indicating whether the request
        /// for end-of-transfer is asserted during GPIB writes.
        /// </summary>
        public bool SendEndEnabled
        {
            get
            {
                // Stored on the interface as a Boolean attribute. The value is read back from the
                // interface on each get rather than kept in a field.
                return _native.GetAttributeBoolean(KeysightAttributeBoolean.SendEndEnabled);
            }
            set
            {
                _native.SetAttributeBoolean(KeysightAttributeBoolean.SendEndEnabled, value);
            }
        }
        
        /// <summary>
        /// Gets the state of the SRQ line of the GPIB bus as seen by the specified VISA session, 
        /// and whether the controller is active or not.
        /// </summary>
        /// <returns>
        /// Returns the state of the SRQ line of the GPIB bus as seen by 
        /// the specified VISA session, and whether the controller is currently active or not.
        /// </returns>
        public LineState SrqState
        {
            get
            {
                CheckDisposed();
                return NativeWrapper.GetLineState(InternalHandle, KeysightAttributeInt16.GpibSrqState);
            }
        }
        
        /// <summary>
        /// Gets or sets the byte used for termination character comparison for GPIB reads.
        /// </summary>
        public byte TerminationCharacter
        {
            get
            {
                // Character and enable flag are set independently. Changing the byte alone does
                // not turn on termination checking, and enabling the check uses whatever byte is
                // currently set.
                return _native.GetAttributeByte(KeysightAttributeByte.TerminationCharacter);
            }
            set
            {
                _native.SetAttributeByte(KeysightAttributeByte.TerminationCharacter, value);
            }
        }
        
        /// <summary>
        /// Gets or sets a Boolean value indicating whether termination character 
        /// checking is enabled during GPIB reads.
        /// </summary>
        public bool TerminationCharacterEnabled
        {
            get
            {
                return _native.GetAttributeBoolean(KeysightAttributeBoolean.TerminationCharacterEnabled);
            }
            set
            {
                _native.SetAttributeBoolean(KeysightAttributeBoolean.TerminationCharacterEnabled, value);
            }
        }
        
        /// <summary>
        /// Asserts the hardware trigger for the current VISA session using a GPIB trigger message.
        /// </summary>
        public void AssertTrigger()
        {
            CheckDisposed();
            NativeWrapper.AssertTrigger(InternalHandle, (UInt16)0);
        }
        
        /// <summary>
        /// Relinquish GPIB control and then make the currently addressed device active.
        /// </summary>
        /// <param name="primaryAddress">GPIB Primary Address of visa resource</param>
        public void PassControl(Int16 primaryAddress)
        {
            PassControl(primaryAddress, VisaUtility.NoSecondaryGpibAddress);
        }
        
        /// <summary>
        /// Relinquish GPIB control and then make the currently addressed device active.
        /// </summary>
        /// <param name="primaryAddress">GPIB Primary Address of visa resource</param>
        /// <param name="secondaryAddress">GPIB Secondary Address of visa resource</param>
        public void PassControl(Int16 primaryAddress, Int16 secondaryAddress)
        {
            CheckDisposed();
            // Both addresses go to the native call unchanged after the disposal check, with no
            // range check here.
            NativeWrapper.GpibPassControl(InternalHandle, primaryAddress, secondaryAddress);
        }

        /// <summary>
        /// Controls the state of the GPIB ATN line, and optionally the active controller state.
        /// </summary>
        /// <param name="command">
        /// Specifies what state to put the ATN line into, as defined by <see cref="Ivi.Visa.AtnMode"/>.
        /// </param>
        public void ControlAtn(AtnMode command)
        {
            CheckDisposed();
            NativeWrapper.GpibControlATN(InternalHandle, command);
        }
        
        /// <summary>
        /// Write GPIB command bytes on the bus.
        /// </summary>
        /// <param name="data">
        /// An array of bytes containing the command bytes to be written on the bus.
        /// </param>
        /// <returns>
        /// The number of bytes written. 
        /// This number may be equal to or may be less than the number of bytes written.
        /// </returns>
        public Int32 SendCommand(byte[] data)
        {
            // The null check runs before CheckDisposed, so a null array raises
            // ArgumentNullException even on a disposed session. The length always comes from
            // data.Length, so an empty array sends zero bytes. The return value is the count the
            // native call reports, for example 3 for a three-byte command, or fewer if the
            // transfer ends early.
            if (data == null) throw new ArgumentNullException("data");
            CheckDisposed();

            return NativeWrapper.GpibCommand(InternalHandle, data, data.Length);
        }

        /// <summary>
        /// Controls whether the GPIB interface asserts the remote enable (REN) interface line.
        /// </summary>
        /// <param name="mode">
        /// Specifies what state to put the REN interface line into, as defined by 
        /// <see cref="Ivi.Visa.GpibInterfaceRemoteLocalMode"/>.
        /// </param>
        public void SendRemoteLocalCommand(GpibInterfaceRemoteLocalMode mode)
        {
            CheckDisposed();
            NativeWrapper.GpibControlREN(InternalHandle, mode);
        }
        
        /// <summary>
        /// Forces the Interface Clear (IFC) with the active controller. This function allows 
        /// a VISA interface to directly force the Interface Clear message onto the GPIB bus.
        /// </summary>
        public void SendInterfaceClear()
        {
            CheckDisposed();
            // Like the other bus commands here, it checks disposal and then acts on the interface
            // at once, with no state kept in this class.
            NativeWrapper.GpibSendIFC(InternalHandle);
        }

        #endregion
        
        #region IMessageBasedRawIO, IDisposable

        /// <summary>
        /// Gets the IMessageBasedRawIO object used to read and write raw bytes of data.
        /// </summary>
        public IMessageBasedRawIO RawIO
        {
            get
            {
                CheckDisposed();
                // Checks disposal before returning the shared raw I/O object. Every explicit
                // interface member below goes through this property, so each of them throws
                // ObjectDisposedException once the session is disposed.
                return _messageBasedRawIO;
            }
        }

        /// <summary>
        /// The explicit implementations keep the raw I/O methods off the class's public members.
        /// They are reached by casting to IMessageBasedRawIO, or directly through RawIO, and each
        /// forwards its arguments unchanged.
        /// </summary>
        void IMessageBasedRawIO.AbortAsyncOperation(IVisaAsyncResult result)
        {
            RawIO.AbortAsyncOperation(result);
        }

        /// <summary>
        /// Count-only overloads pass no buffer, so the storage for the data comes from the raw I/O
        /// object. Buffer overloads read into caller storage, where index and count select the
        /// region to fill.
        /// </summary>
        IVisaAsyncResult IMessageBasedRawIO.BeginRead(Int32 count)
        {
            return RawIO.BeginRead(count);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginRead(Int32 count, object state)
        {
            return RawIO.BeginRead(count, state);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginRead(Int32 count, VisaAsyncCallback callback, object state)
        {
            return RawIO.BeginRead(count, callback, state);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginRead(byte[] buffer)
        {
            return RawIO.BeginRead(buffer);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginRead(byte[] buffer, object state)
        {
            return RawIO.BeginRead(buffer, state);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginRead(byte[] buffer, Int64 index, Int64 count)
        {
            return RawIO.BeginRead(buffer, index, count);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginRead(byte[] buffer, Int64 index, Int64 count, object state)
        {
            return RawIO.BeginRead(buffer, index, count, state);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginRead(byte[] buffer, VisaAsyncCallback callback, object state)
        {
            return RawIO.BeginRead(buffer, callback, state);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginRead(byte[] buffer, Int64 index, Int64 count, VisaAsyncCallback callback, object state)
        {
            return RawIO.BeginRead(buffer, index, count, callback, state);
        }

        /// <summary>
        /// String and byte-array writes are forwarded as given. Any conversion of the string to
        /// bytes happens in the raw I/O object, not here.
        /// </summary>
        IVisaAsyncResult IMessageBasedRawIO.BeginWrite(string buffer)
        {
            return RawIO.BeginWrite(buffer);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginWrite(string buffer, object state)
        {
            return RawIO.BeginWrite(buffer, state);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginWrite(string buffer, VisaAsyncCallback callback, object state)
        {
            return RawIO.BeginWrite(buffer, callback, state);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginWrite(byte[] buffer)
        {
            return RawIO.BeginWrite(buffer);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginWrite(byte[] buffer, object state)
        {
            return RawIO.BeginWrite(buffer, state);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginWrite(byte[] buffer, Int64 index, Int64 count)
        {
            return RawIO.BeginWrite(buffer, index, count);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginWrite(byte[] buffer, Int64 index, Int64 count, object state)
        {
            return RawIO.BeginWrite(buffer, index, count, state);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginWrite(byte[] buffer, VisaAsyncCallback callback, object state)
        {
            return RawIO.BeginWrite(buffer, callback, state);
        }

        IVisaAsyncResult IMessageBasedRawIO.BeginWrite(byte[] buffer, Int64 index, Int64 count, VisaAsyncCallback callback, object state)
        {
            return RawIO.BeginWrite(buffer, index, count, callback, state);
        }

        /// <summary>
        /// The IVisaAsyncResult passed here should be the one returned by a Begin call on this
        /// session. EndRead and EndWrite return Int64 byte counts, and EndReadString returns the
        /// text.
        /// </summary>
        Int64 IMessageBasedRawIO.EndRead(IVisaAsyncResult result)
        {
            return RawIO.EndRead(result);
        }

        String IMessageBasedRawIO.EndReadString(IVisaAsyncResult result)
        {
            return RawIO.EndReadString(result);
        }

        Int64 IMessageBasedRawIO.EndWrite(IVisaAsyncResult result)
        {
            return RawIO.EndWrite(result);
        }

        byte[] IMessageBasedRawIO.Read()
        {
            return RawIO.Read();
        }

        byte[] IMessageBasedRawIO.Read(Int64 count)
        {
            return RawIO.Read(count);
        }

        /// <summary>
        /// The ReadStatus out value comes straight from the raw I/O object, so callers learn why
        /// the read stopped as well as what was read.
        /// </summary>
        byte[] IMessageBasedRawIO.Read(Int64 count, out ReadStatus readStatus)
        {
            return RawIO.Read(count, out readStatus);
        }

        void IMessageBasedRawIO.Read(byte[] buffer, Int64 index, Int64 count, out Int64 actualCount, out ReadStatus readStatus)
        {
            RawIO.Read(buffer, index, count, out actualCount, out readStatus);
        }

        /// <summary>
        /// Pointer overload: buffer must point to writable memory of at least index plus count
        /// bytes that stays valid until the call returns. actualCount reports how many bytes were
        /// filled.
        /// </summary>
        unsafe void IMessageBasedRawIO.Read(byte* buffer, Int64 index, Int64 count, out Int64 actualCount, out ReadStatus readStatus)
        {
            RawIO.Read(buffer, index, count, out actualCount, out readStatus);
        }

        string IMessageBasedRawIO.ReadString()
        {
            return RawIO.ReadString();
        }

        string IMessageBasedRawIO.ReadString(Int64 count)
        {
            return RawIO.ReadString(count);
        }

        string IMessageBasedRawIO.ReadString(Int64 count, out ReadStatus readStatus)
        {
            return RawIO.ReadString(count, out readStatus);
        }

        void IMessageBasedRawIO.Write(byte[] buffer)
        {
            RawIO.Write(buffer);
        }

        void IMessageBasedRawIO.Write(byte[] buffer, Int64 index, Int64 count)
        {
            RawIO.Write(buffer, index, count);
        }

        /// <summary>
        /// Pointer write: pBuffer must point to at least index plus count readable bytes, valid for
        /// the duration of the call.
        /// </summary>
        unsafe void IMessageBasedRawIO.Write(byte* pBuffer, Int64 index, Int64 count)
        {
            RawIO.Write(pBuffer, index, count);
        }

        void IMessageBasedRawIO.Write(string buffer)
        {
            RawIO.Write(buffer);
        }

        void IMessageBasedRawIO.Write(string buffer, Int64 index, Int64 count)
        {
            RawIO.Write(buffer, index, count);
        }

        #endregion

        /// <summary>
        /// Gets a RemoteProtocol enum specifying the remote connection protocol
        /// being used by the device.
        /// </summary>
        public RemoteProtocol RemoteInterfaceProtocol
        {
            get
            {
                CheckDisposed();
                // Checks disposal first, then reads the protocol through
                // NativeWrapper.GetRemoteTcpipProtocol on this session's handle.
                return NativeWrapper.GetRemoteTcpipProtocol(InternalHandle);
            }
        }

    } // GpibInterfaceSession class
} //Namespace Keysight.Visa
