using System;
using System.Diagnostics.Contracts;
using System.Diagnostics.SymbolStore;
using System.Security;
using Ivi.Visa;

namespace Keysight.Visa
{
    /// <summary>
    /// Represents a Keysight VXI&#43; BACKPLANE session to a resource that provides direct access to the VXI backplane.
    /// </summary>
    public sealed class VxiBackplaneSession : VisaSession, Ivi.Visa.IVxiBackplaneSession
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Keysight.Visa.VxiBackplaneSession"/> class with
        /// the specified resource name, default access mode, and default timeout.  This call opens a new
        /// session to the specified <paramref name="resourceName"/>.
        /// </summary>
        /// <param name="resourceName">The resource.</param>
        public VxiBackplaneSession(string resourceName) :
            this(resourceName, AccessModes.None, -1)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="Keysight.Visa.VxiBackplaneSession"/> class with
        /// the specified resource name, access mode, and timeout.  This call opens a new session to the
        /// specified <paramref name="resourceName"/>.
        /// </summary>
        /// <param name="resourceName">The resource.</param>
        /// <param name="accessModes">The access mode.</param>
        /// <param name="timeout">The timeout value.</param>
        public VxiBackplaneSession(string resourceName, AccessModes accessModes, TimeSpan timeout)
            : this(resourceName, accessModes, VisaUtility.ConvertTimeSpanTimeoutToInt32(timeout))
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="Keysight.Visa.VxiBackplaneSession"/> class with
        /// the specified resource name, access mode, and timeout.  This call opens a new session to the
        /// specified <paramref name="resourceName"/>.
        /// </summary>
        /// <param name="resourceName">The resource.</param>
        /// <param name="accessModes">The access mode.</param>
        /// <param name="timeoutMilliseconds">The timeout value.</param>
        public VxiBackplaneSession(string resourceName, AccessModes accessModes, int timeoutMilliseconds)
            : base(SessionType.VxiBackplaneSession, resourceName, accessModes, timeoutMilliseconds)
        { }

        /// <summary>
        /// Gets or sets the event that is raised when a VXI trigger is received.  You must be enabled
        /// for the event before subscribing a handler to it.  See the VisaSession class constructor for
        /// details on event registration.
        /// </summary>
        /// <seealso cref="Ivi.Visa.VxiTriggerEventArgs"/>
        public event EventHandler<VxiTriggerEventArgs> Trigger
        {
            add { this.AddEventListener(EventType.Trigger, new VxiTriggerEventListener(value)); }
            remove { this.RemoveEventListener(EventType.Trigger, new VxiTriggerEventListener(value)); }
        }

        /// <summary>
        /// Gets or sets the event that is raised when the VXI SYSFAIL line is changed from 
        /// deasserted to asserted.  That is, when another device in the system reports a 
        /// system failure.  You must be enabled for the event before subscribing a
        /// handler to it.  See the VisaSession class constructor for details on event
        /// registration.
        /// </summary>
        /// <seealso cref="Ivi.Visa.VisaEventArgs"/>
        public event EventHandler<VisaEventArgs> SystemFailure
        {
            add { this.AddEventListener(EventType.VxiVmeSystemFailure, new VisaEventListener(value)); }
            remove { this.RemoveEventListener(EventType.VxiVmeSystemFailure, new VisaEventListener(value)); }
        }

        /// <summary>
        /// Gets or sets the event that is raised when VISA receives a VXI SYSRESET.  You
        /// must be enabled for the event before subscribing a handler to it.  See the VisaSession
        /// class constructor for details on event registration.
        /// </summary>
        /// <seealso cref="Ivi.Visa.VisaEventArgs"/>
        public event EventHandler<VisaEventArgs> SystemReset
        {
            add { this.AddEventListener(EventType.VxiVmeSystemReset, new VisaEventListener(value)); }
            remove { this.RemoveEventListener(EventType.VxiVmeSystemReset, new VisaEventListener(value)); }
        }

        /// <summary>
        /// Gets the mainframe logical address of the VXI/VME system.  The mainframe logical address is 
        /// the logical address of the Commander's mainframe (a value of zero indicates the primary mainframe).
        /// </summary>
        public short ChassisLogicalAddress
        {
            get { return _native.GetAttributeInt16(KeysightAttributeInt16.MainframeLogicalAddress); }
        }

        /// <summary>
        /// Gets the state of the VXI trigger lines on this session.
        /// </summary>
        public TriggerLines TriggerStatus
        {
            get { CheckDisposed(); return NativeWrapper.GetTriggerLines(InternalHandle, KeysightAttributeInt32.VxiTriggerStatus); }
        }

        /// <summary>
        /// Gets the state of the VXI trigger lines supported on this session.
        /// </summary>
        public TriggerLines TriggerSupport
        {
            get { CheckDisposed(); return NativeWrapper.GetTriggerLines(InternalHandle, KeysightAttributeInt32.VxiTriggerSupport); }
        }

        /// <summary>
        /// Gets a bit vector of all currently asserted VXI interrupt lines that have 
        /// been enabled.
        /// </summary>
        public short InterruptStatus
        {
            get { return _native.GetAttributeInt16(KeysightAttributeInt16.VxiVmeInterruptStatus); }
        }

        /// <summary>
        /// Gets the state of the VXI/VME SYSFAIL line.
        /// </summary>
        public LineState SystemFailureStatus
        {
            get { CheckDisposed(); return NativeWrapper.GetLineState(InternalHandle, KeysightAttributeInt16.VxiVmeSystemFailureState); }
        }

        /// <summary>
        /// Asserts the specified VXI interrupt as the Commander.
        /// </summary>
        public void AssertInterrupt(short irqLevel, int statusId)
        {
            CheckDisposed();
            NativeWrapper.AssertIntrSignal(InternalHandle, irqLevel, statusId);
        }

        /// <summary>
        /// Asserts the specified VXI trigger using the specified protocol.
        /// </summary>
        public void AssertTrigger(TriggerLine line, VxiTriggerProtocol protocol)
        {
            CheckDisposed();

            NativeWrapper.SetTriggerLine(InternalHandle, line);
            NativeWrapper.AssertTrigger(InternalHandle, protocol);
        }

        /// <summary>
        /// Asserts the specified VXI utility bus signal.
        /// </summary>
        public void AssertUtilitySignal(VxiUtilitySignal signal)
        {
            CheckDisposed();
            NativeWrapper.AssertUtilSignal(InternalHandle, signal);
        }

        /// <summary>
        /// Maps VXI trigger source line to the destination line.
        /// </summary>
        /// <param name="sourceLine">Trigger source line on which to receive trigger.</param>
        /// <param name="destinationLine">Trigger destination line on which to send trigger.</param>
        public void MapTrigger(TriggerLine sourceLine, TriggerLine destinationLine)
        {
            CheckDisposed();
            bool alreadyMapped;
            MapTrigger(sourceLine, destinationLine, out alreadyMapped);
        }

        /// <summary>
        /// Maps VXI trigger source line to the destination line.
        /// </summary>
        /// <param name="sourceLine">Trigger source line on which to receive trigger.</param>
        /// <param name="destinationLine">Trigger destination line on which to send trigger.</param>
        /// <param name="alreadyMapped">Indicates if the source and destination lines were already mapped before
        /// this call was made.</param>
        public void MapTrigger(TriggerLine sourceLine, TriggerLine destinationLine, out bool alreadyMapped)
        {
            CheckDisposed();
            alreadyMapped = NativeWrapper.MapTrigger(InternalHandle, sourceLine, destinationLine);
        }

        /// <summary>
        /// Unmap a previously mapped VXI trigger source line that is being mapped to a destination line.
        /// </summary>
        /// <param name="sourceLine">Trigger source line that has been previously mapped.</param>
        public void UnmapTrigger(TriggerLine sourceLine)
        {
            UnmapTrigger(sourceLine, TriggerLine.All);
        }

        /// <summary>
        /// Unmap a previously mapped VXI trigger source line that is being mapped to a destination line.
        /// </summary>
        /// <param name="sourceLine">Trigger source line that has been previously mapped.</param>
        /// <param name="destinationLine">Trigger destination line on which received trigger from sourceline has been sent.</param>
        public void UnmapTrigger(TriggerLine sourceLine, TriggerLine destinationLine)
        {
            CheckDisposed();
            NativeWrapper.UnmapTrigger(InternalHandle, sourceLine, destinationLine);
        }
    }

    /// <summary>
    /// Represents a Keysight VXI&#43; MEMACC session to a resource that provides backplane memory access.
    /// </summary>
    public sealed class VxiMemorySession : RegisterBasedSession, Ivi.Visa.IVxiMemorySession
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Keysight.Visa.VxiMemorySession"/> class with
        /// the specified resource name, default access mode, and default timeout.  This call opens a new
        /// session to the specified <paramref name="resourceName"/>.
        /// </summary>
        /// <param name="resourceName">The resource.</param>
        public VxiMemorySession(string resourceName)
            : base(SessionType.VxiMemorySession, resourceName, AccessModes.None, -1)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="Keysight.Visa.VxiMemorySession"/> class with
        /// the specified resource name, access mode, and timeout.  This call opens a new session to the
        /// specified <paramref name="resourceName"/>.
        /// </summary>
        /// <param name="resourceName">The resource.</param>
        /// <param name="accessModes">The access mode.</param>
        /// <param name="timeout">The timeout value.</param>
        public VxiMemorySession(string resourceName, AccessModes accessModes, TimeSpan timeout)
            : base(SessionType.VxiMemorySession, resourceName, accessModes, timeout)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="Keysight.Visa.VxiMemorySession"/> class with
        /// the specified resource name, access mode, and timeout.  This call opens a new session to the
        /// specified <paramref name="resourceName"/>.
        /// </summary>
        /// <param name="resourceName">The resource.</param>
        /// <param name="accessModes">The access mode.</param>
        /// <param name="timeoutMilliseconds">The timeout value.</param>
        public VxiMemorySession(string resourceName, AccessModes accessModes, int timeoutMilliseconds)
            : base(SessionType.VxiMemorySession, resourceName, accessModes, timeoutMilliseconds)
        { }

        /// <summary>
        /// Gets the VXI logical address for this session.
        /// </summary>
        /// <remarks>
        /// <para>The VXI logical address associated with a session is initialized to the value attribute 
        /// VI_ATTR_VXI_LA. 
        /// <p>Any BACKPLANE Resource, Instrument Resource, Bus Interface Resource, 
        /// or Memory Access Resource,  that the user specifies has an associated VXI logical address 
        /// can be used as the address for this operation.</p>
        /// </para>
        /// </remarks>
        public short LogicalAddress
        {
            get { return _native.GetAttributeInt16(KeysightAttributeInt16.VxiLogicalAddress); }
        }

        /// <summary>
        /// Moves data between memory address spaces.
        /// </summary>
        /// <param name="sourceSpace">The source address space.</param>
        /// <param name="sourceOffset">The source offset.</param>
        /// <param name="sourceWidth">The source width.</param>
        /// <param name="destinationSpace">The destination address space.</param>
        /// <param name="destinationOffset">The destination offset.</param>
        /// <param name="destinationWidth">The destination width.</param>
        /// <param name="sourceCount">The source count.</param>
        public void Move(AddressSpace sourceSpace, long sourceOffset, DataWidth sourceWidth,
            AddressSpace destinationSpace, long destinationOffset, DataWidth destinationWidth, long sourceCount)
        {
            CheckDisposed();
            NativeWrapper.MoveEx(InternalHandle, sourceSpace, sourceOffset, sourceWidth,
                destinationSpace, destinationOffset, destinationWidth, sourceCount);
        }
    }

    /// <summary>
    /// Represents a Keysight VXI&#43; INSTR session to a VXI device.
    /// </summary>
    public sealed class VxiSession : MessageBasedSession, Ivi.Visa.IVxiSession
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Keysight.Visa.VxiSession"/> class with
        /// the specified resource name, default access mode, and default timeout.  This call opens a new
        /// session to the specified <paramref name="resourceName"/>.
        /// </summary>
        /// <param name="resourceName">The resource.</param>
        public VxiSession(string resourceName) :
            this(resourceName, AccessModes.None, -1)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="Keysight.Visa.VxiSession"/> class with
        /// the specified resource name, access mode, and timeout.  This call opens a new session to the
        /// specified <paramref name="resourceName"/>.
        /// </summary>
        /// <param name="resourceName">The resource.</param>
        /// <param name="accessModes">The access mode.</param>
        /// <param name="timeout">The timeout value.</param>
        public VxiSession(string resourceName, AccessModes accessModes, TimeSpan timeout)
            : this(resourceName, accessModes, VisaUtility.ConvertTimeSpanTimeoutToInt32(timeout))
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="Keysight.Visa.VxiSession"/> class with
        /// the specified resource name, access mode, and timeout.  This call opens a new session to the
        /// specified <paramref name="resourceName"/>.
        /// </summary>
        /// <param name="resourceName">The resource.</param>
        /// <param name="accessModes">The access mode.</param>
        /// <param name="timeoutMilliseconds">The timeout value.</param>
        public VxiSession(string resourceName, AccessModes accessModes, int timeoutMilliseconds)
            : base(SessionType.VxiSession, resourceName, accessModes, timeoutMilliseconds)
        { }

        #endregion

        #region VXI Defined Methods

        /// <summary>
        /// Gets or sets a value indicating whether DMA should be allowed during read and write operations.
        /// </summary>
        /// <value>
        /// 	<c>true</c> to allow DMA; <c>false</c> to disable DMA and suballocate from the device's memory.
        /// </value>
        public bool AllowDma
        {
            get { return _native.GetAttributeBoolean(KeysightAttributeBoolean.AllowDma); }
            set { _native.SetAttributeBoolean(KeysightAttributeBoolean.AllowDma, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating how much the destination offset is incremented 
        /// after each high-speed VXI transfer.
        /// </summary>
        public int DestinationIncrement
        {
            get { return _native.GetAttributeInt32(KeysightAttributeInt32.DestinationIncrement); }
            set { _native.SetAttributeInt32(KeysightAttributeInt32.DestinationIncrement, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating how much the source offset is incremented after
        /// each high-speed VXI transfer.
        /// </summary>
        public int SourceIncrement
        {
            get { return _native.GetAttributeInt32(KeysightAttributeInt32.SourceIncrement); }
            set { _native.SetAttributeInt32(KeysightAttributeInt32.SourceIncrement, value); }
        }

        /// <inheritdoc/>
        /// <summary>
        /// A VXI-specific version of this operation.  The VXI logical address associated with
        /// this session is used as the logical address to map.
        /// </summary>
        /// <remarks>
        /// Any BACKPLANE Resource, Instrument Resource, Bus Interface Resource, or Memory Access 
        /// Resource that the user specifies has an associated VXI logical address that can be used 
        /// as the address for this operation.
        /// </remarks>
        public IMemoryMap MapAddress(AddressSpace space, long offset, long size)
        {
            CheckDisposed();

            return new MemoryMap(this, space, offset, size);
        }

        #endregion

        #region VXI Defined Operations

        /// <summary>
        /// Performs the specified VXI memory input operation of 8-bit data.
        /// </summary>
        [CLSCompliant(false)]
        public byte In8(AddressSpace space, long sourceOffset)
        {
            CheckDisposed();
            return NativeWrapper.In8Ex(InternalHandle, space, sourceOffset);
        }

        /// <summary>
        /// Performs the specified VXI memory input operation of 16-bit data.
        /// </summary>
        [CLSCompliant(false)]
        public short In16(AddressSpace space, long sourceOffset)
        {
            CheckDisposed();
            return NativeWrapper.In16Ex(InternalHandle, space, sourceOffset);
        }

        /// <summary>
        /// Performs the specified VXI memory input operation of 32-bit data.
        /// </summary>
        [CLSCompliant(false)]
        public int In32(AddressSpace space, long sourceOffset)
        {
            CheckDisposed();
            return NativeWrapper.In32Ex(InternalHandle, space, sourceOffset);
        }

        /// <summary>
        /// Performs the specified VXI memory input operation of 64-bit data.
        /// </summary>
        [CLSCompliant(false)]
        public long In64(AddressSpace space, long sourceOffset)
        {
            CheckDisposed();
            return NativeWrapper.In64Ex(InternalHandle, space, sourceOffset);
        }

        /// <summary>
        /// Performs the specified VXI memory output operation of 8-bit data.
        /// </summary>
        [CLSCompliant(false)]
        public void Out8(AddressSpace space, long destinationOffset, byte value)
        {
            CheckDisposed();
            NativeWrapper.Out8Ex(InternalHandle, space, destinationOffset, value);
        }

        /// <summary>
        /// Performs the specified VXI memory output operation of 16-bit data.
        /// </summary>
        [CLSCompliant(false)]
        public void Out16(AddressSpace space, long destinationOffset, short value)
        {
            CheckDisposed();
            NativeWrapper.Out16Ex(InternalHandle, space, destinationOffset, value);
        }

        /// <summary>
        /// Performs the specified VXI memory output operation of 32-bit data.
        /// </summary>
        [CLSCompliant(false)]
        public void Out32(AddressSpace space, long destinationOffset, int value)
        {
            CheckDisposed();
            NativeWrapper.Out32Ex(InternalHandle, space, destinationOffset, value);
        }

        /// <summary>
        /// Performs the specified VXI memory output operation of 64-bit data.
        /// </summary>
        [CLSCompliant(false)]
        public void Out64(AddressSpace space, long destinationOffset, long value)
        {
            CheckDisposed();
            NativeWrapper.Out64Ex(InternalHandle, space, destinationOffset, value);
        }

        /// <summary>
        /// Move an array of 8-bit elements from the specified VXI memory space.
        /// </summary>
        /// <param name="space">The address space to read from.</param>
        /// <param name="sourceOffset">Offset into the address space to read from.</param>
        /// <param name="count">The number of elements to read.</param>
        /// <returns>The values that were read.</returns>
        [CLSCompliant(false)]
        public byte[] MoveIn8(AddressSpace space, long sourceOffset, long count)
        {
            CheckDisposed();
            return NativeWrapper.MoveIn8Ex(InternalHandle, space, sourceOffset, count);
        }


        /// <summary>
        /// Move an array of 8-bit elements from the specified VXI memory space into the 
        /// specified buffer.
        /// </summary>
        /// <param name="space">The address space to read from.</param>
        /// <param name="sourceOffset">Offset into the address space to read from.</param>
        /// <param name="count">The number of elements to read.</param>
        /// <param name="destinationBuffer">The buffer in which to put the results.</param>
        /// <param name="destinationIndex">The index in the buffer to begin writing at.</param>
        [CLSCompliant(false)]
        public void MoveIn8(AddressSpace space, long sourceOffset, long count, byte[] destinationBuffer, long destinationIndex)
        {
            VisaUtility.ValidateArrayParameters(destinationBuffer, destinationIndex, count);

            CheckDisposed();

            if (count == 0)
                return;

            NativeWrapper.MoveIn8Ex(InternalHandle, space, sourceOffset, count, destinationBuffer, destinationIndex);
        }


        /// <summary>
        /// Move an array of 16-bit elements from the specified VXI memory space.
        /// </summary>
        /// <param name="space">The address space to read from.</param>
        /// <param name="sourceOffset">Offset into the address space to read from.</param>
        /// <param name="count">The number of elements to read.</param>
        /// <returns>The values that were read.</returns>
        [CLSCompliant(false)]
        public short[] MoveIn16(AddressSpace space, long sourceOffset, long count)
        {
            CheckDisposed();
            return NativeWrapper.MoveIn16Ex(InternalHandle, space, sourceOffset, count);
        }


        /// <summary>
        /// Move an array of 16-bit elements from the specified VXI memory space into the 
        /// specified buffer.
        /// </summary>
        /// <param name="space">The address space to read from.</param>
        /// <param name="sourceOffset">Offset into the address space to read from.</param>
        /// <param name="count">The number of elements to read.</param>
        /// <param name="destinationBuffer">The buffer in which to put the results.</param>
        /// <param name="destinationIndex">The index in the buffer to begin writing at.</param>
        [CLSCompliant(false)]
        public void MoveIn16(AddressSpace space, long sourceOffset, long count, short[] destinationBuffer, long destinationIndex)
        {
            VisaUtility.ValidateArrayParameters(destinationBuffer, destinationIndex, count);

            CheckDisposed();

            if (count == 0)
                return;

            NativeWrapper.MoveIn16Ex(InternalHandle, space, sourceOffset, count, destinationBuffer, destinationIndex);
        }


        /// <summary>
        /// Move an array of 32-bit elements from the specified VXI memory space.
        /// </summary>
        /// <param name="space">The address space to read from.</param>
        /// <param name="sourceOffset">Offset into the address space to read from.</param>
        /// <param name="count">The number of elements to read.</param>
        /// <returns>The values that were read.</returns>
        [CLSCompliant(false)]
        public int[] MoveIn32(AddressSpace space, long sourceOffset, long count)
        {
            CheckDisposed();
            return NativeWrapper.MoveIn32Ex(InternalHandle, space, sourceOffset, count);
        }


        /// <summary>
        /// Move an array of 32-bit elements from the specified VXI memory space into the 
        /// specified buffer.
        /// </summary>
        /// <param name="space">The address space to read from.</param>
        /// <param name="sourceOffset">Offset into the address space to read from.</param>
        /// <param name="count">The number of elements to read.</param>
        /// <param name="destinationBuffer">The buffer in which to put the results.</param>
        /// <param name="destinationIndex">The index in the buffer to begin writing at.</param>
        [CLSCompliant(false)]
        public void MoveIn32(AddressSpace space, long sourceOffset, long count, int[] destinationBuffer, long destinationIndex)
        {
            VisaUtility.ValidateArrayParameters(destinationBuffer, destinationIndex, count);

            CheckDisposed();

            if (count == 0)
                return;

            NativeWrapper.MoveIn32Ex(InternalHandle, space, sourceOffset, count, destinationBuffer, destinationIndex);
        }


        /// <summary>
        /// Move an array of 64-bit elements from the specified VXI memory space.
        /// </summary>
        /// <param name="space">The address space to read from.</param>
        /// <param name="sourceOffset">Offset into the address space to read from.</param>
        /// <param name="count">The number of elements to read.</param>
        /// <returns>The values that were read.</returns>
        [CLSCompliant(false)]
        public long[] MoveIn64(AddressSpace space, long sourceOffset, long count)
        {
            CheckDisposed();
            return NativeWrapper.MoveIn64Ex(InternalHandle, space, sourceOffset, count);
        }


        /// <summary>
        /// Move an array of 64-bit elements from the specified VXI memory space into the 
        /// specified buffer.
        /// </summary>
        /// <param name="space">The address space to read from.</param>
        /// <param name="sourceOffset">Offset into the address space to read from.</param>
        /// <param name="count">The number of elements to read.</param>
        /// <param name="destinationBuffer">The buffer in which to put the results.</param>
        /// <param name="destinationIndex">The index in the buffer to begin writing at.</param>
        [CLSCompliant(false)]
        public void MoveIn64(AddressSpace space, long sourceOffset, long count, long[] destinationBuffer, long destinationIndex)
        {
            VisaUtility.ValidateArrayParameters(destinationBuffer, destinationIndex, count);

            CheckDisposed();

            if (count == 0)
                return;

            NativeWrapper.MoveIn64Ex(InternalHandle, space, sourceOffset, count, destinationBuffer, destinationIndex);
        }


        /// <summary>
        /// Move an array of 8-bit elements from the specified buffer to the specified VXI memory 
        /// space.
        /// </summary>
        /// <param name="space">The address space to write to.</param>
        /// <param name="destinationOffset">Offset into the address space to write to.</param>
        /// <param name="sourceBuffer">The buffer from which to read the values.</param>
        [CLSCompliant(false)]
        public void MoveOut8(AddressSpace space, long destinationOffset, byte[] sourceBuffer)
        {
            if (sourceBuffer == null) 
                throw new ArgumentNullException(nameof(sourceBuffer));

            CheckDisposed();
            NativeWrapper.MoveOut8Ex(InternalHandle, space, destinationOffset, sourceBuffer.Length, sourceBuffer);
        }


        /// <summary>
        /// Move an array of 8-bit elements from the specified buffer to the specified VXI memory 
        /// space.
        /// </summary>
        /// <param name="space">The address space to write to.</param>
        /// <param name="destinationOffset">Offset into the address space to write to.</param>
        /// <param name="sourceBuffer">The buffer from which to read the values.</param>
        /// <param name="sourceIndex">The index in the buffer in bytes to begin reading at.</param>
        /// <param name="count">The number of elements to read from the buffer.</param>
        [CLSCompliant(false)]
        public void MoveOut8(AddressSpace space, long destinationOffset, byte[] sourceBuffer, long sourceIndex, long count)
        {
            VisaUtility.ValidateArrayParameters(sourceBuffer, sourceIndex, count);

            CheckDisposed();

            if (count == 0)
                return;

            NativeWrapper.MoveOut8Ex(InternalHandle, space, destinationOffset, count, sourceBuffer, sourceIndex);
        }


        /// <summary>
        /// Move an array of 16-bit elements from the specified buffer to the specified VXI memory 
        /// space.
        /// </summary>
        /// <param name="space">The address space to write to.</param>
        /// <param name="destinationOffset">Offset into the address space to write to.</param>
        /// <param name="sourceBuffer">The buffer from which to read the values.</param>
        [CLSCompliant(false)]
        public void MoveOut16(AddressSpace space, long destinationOffset, short[] sourceBuffer)
        {
            if (sourceBuffer == null) 
                throw new ArgumentNullException(nameof(sourceBuffer));

            CheckDisposed();
            NativeWrapper.MoveOut16Ex(InternalHandle, space, destinationOffset, sourceBuffer.Length, sourceBuffer);
        }


        /// <summary>
        /// Move an array of 16-bit elements from the specified buffer to the specified VXI memory 
        /// space.
        /// </summary>
        /// <param name="space">The address space to write to.</param>
        /// <param name="destinationOffset">Offset into the address space to write to.</param>
        /// <param name="sourceBuffer">The buffer from which to read the values.</param>
        /// <param name="sourceIndex">The index in the buffer in shorts to begin reading at.</param>
        /// <param name="count">The number of elements to read from the buffer.</param>
        [CLSCompliant(false)]
        public void MoveOut16(AddressSpace space, long destinationOffset, short[] sourceBuffer, long sourceIndex, long count)
        {
            VisaUtility.ValidateArrayParameters(sourceBuffer, sourceIndex, count);

            CheckDisposed();

            if (count == 0)
                return;

            NativeWrapper.MoveOut16Ex(InternalHandle, space, destinationOffset, count, sourceBuffer, sourceIndex);
        }


        /// <summary>
        /// Move an array of 32-bit elements from the specified buffer to the specified VXI memory 
        /// space.
        /// </summary>
        /// <param name="space">The address space to write to.</param>
        /// <param name="destinationOffset">Offset into the address space to write to.</param>
        /// <param name="sourceBuffer">The buffer from which to read the values.</param>
        [CLSCompliant(false)]
        public void MoveOut32(AddressSpace space, long destinationOffset, int[] sourceBuffer)
        {
            if (sourceBuffer == null) 
                throw new ArgumentNullException(nameof(sourceBuffer));

            CheckDisposed();
            NativeWrapper.MoveOut32Ex(InternalHandle, space, destinationOffset, sourceBuffer.Length, sourceBuffer);
        }


        /// <summary>
        /// Move an array of 32-bit elements from the specified buffer to the specified VXI memory 
        /// space.
        /// </summary>
        /// <param name="space">The address space to write to.</param>
        /// <param name="destinationOffset">Offset into the address space to write to.</param>
        /// <param name="sourceBuffer">The buffer from which to read the values.</param>
        /// <param name="sourceIndex">The index in the buffer in ints to begin reading at.</param>
        /// <param name="count">The number of elements to read from the buffer.</param>
        [CLSCompliant(false)]
        public void MoveOut32(AddressSpace space, long destinationOffset, int[] sourceBuffer, long sourceIndex, long count)
        {
            VisaUtility.ValidateArrayParameters(sourceBuffer, sourceIndex, count);

            CheckDisposed();

            if (count == 0)
                return;

            NativeWrapper.MoveOut32Ex(InternalHandle, space, destinationOffset, count, sourceBuffer, sourceIndex);
        }


        /// <summary>
        /// Move an array of 64-bit elements from the specified buffer to the specified VXI memory 
        /// space.
        /// </summary>
        /// <param name="space">The address space to write to.</param>
        /// <param name="destinationOffset">Offset into the address space to write to.</param>
        /// <param name="sourceBuffer">The buffer from which to read the values.</param>
        [CLSCompliant(false)]
        public void MoveOut64(AddressSpace space, long destinationOffset, long[] sourceBuffer)
        {
            if (sourceBuffer == null) 
                throw new ArgumentNullException(nameof(sourceBuffer));

            CheckDisposed();
            NativeWrapper.MoveOut64Ex(InternalHandle, space, destinationOffset, sourceBuffer.Length, sourceBuffer);
        }


        /// <summary>
        /// Move an array of 64-bit elements from the specified buffer to the specified VXI memory 
        /// space.
        /// </summary>
        /// <param name="space">The address space to write to.</param>
        /// <param name="destinationOffset">Offset into the address space to write to.</param>
        /// <param name="sourceBuffer">The buffer from which to read the values.</param>
        /// <param name="sourceIndex">The index in the buffer in ints to begin reading at.</param>
        /// <param name="count">The number of elements to read from the buffer.</param>
        [CLSCompliant(false)]
        public void MoveOut64(AddressSpace space, long destinationOffset, long[] sourceBuffer, long sourceIndex, long count)
        {
            VisaUtility.ValidateArrayParameters(sourceBuffer, sourceIndex, count);

            CheckDisposed();

            if (count == 0)
                return;

            NativeWrapper.MoveOut64Ex(InternalHandle, space, destinationOffset, count, sourceBuffer, sourceIndex);
        }


        #endregion

        #region Events

        /// <summary>
        /// Gets or sets the event that is raised when a VXI interrupt occurs.  You must be enabled
        /// for the event before subscribing a handler to it.  See the
        /// <see cref="Keysight.Visa.VisaSession"/> class constructor for details on event registration.
        /// </summary>
        /// <seealso cref="Ivi.Visa.VxiInterruptEventArgs"/>
        public event EventHandler<VxiInterruptEventArgs> Interrupt
        {
            add { this.AddEventListener(EventType.VxiVmeInterrupt, new VxiInterruptEventListener(value)); }
            remove { this.RemoveEventListener(EventType.VxiVmeInterrupt, new VxiInterruptEventListener(value)); }
        }

        /// <summary>
        /// Gets or sets the event that is raised when a VXI signal occurs.  You must be enabled
        /// for the event before subscribing a handler to it.  See the
        /// <see cref="Keysight.Visa.VisaSession"/> class constructor for details on event registration.
        /// </summary>
        /// <seealso cref="Ivi.Visa.VxiSignalProcessorEventArgs"/>
        public event EventHandler<VxiSignalProcessorEventArgs> SignalProcessor
        {
            add { this.AddEventListener(EventType.VxiSignalProcessor, new VxiSignalProcessorEventListener(value)); }
            remove { this.RemoveEventListener(EventType.VxiSignalProcessor, new VxiSignalProcessorEventListener(value)); }
        }

        /// <summary>
        /// Gets or sets the event that is raised when a VXI trigger is received.  You must be enabled
        /// for the event before subscribing a handler to it.  See the
        /// <see cref="Keysight.Visa.VisaSession"/> class constructor for details on event registration.
        /// </summary>
        /// <seealso cref="Ivi.Visa.VxiTriggerEventArgs"/>
        public event EventHandler<VxiTriggerEventArgs> Trigger
        {
            add { this.AddEventListener(EventType.Trigger, new VxiTriggerEventListener(value)); }
            remove { this.RemoveEventListener(EventType.Trigger, new VxiTriggerEventListener(value)); }
        }

        #endregion

        #region VXI Commands and Memory

        /// <summary>
        /// Asserts a software or hardware trigger using the specified protocol.
        /// </summary>
        /// <param name="protocol">The trigger protocol to use.</param>
        public void AssertTrigger(VxiTriggerProtocol protocol)
        {
            CheckDisposed();
            NativeWrapper.AssertTrigger(InternalHandle, protocol);
        }

        /// <summary>
        /// Sends a command or query to the device, or receives a response to a previous query.
        /// </summary>
        /// <param name="mode">The size and direction of the command or query.</param>
        /// <param name="command">The command or query to send.</param>
        /// <returns>The response retrieved from the device.</returns>
        public int CommandQuery(VxiCommandMode mode, int command)
        {
            CheckDisposed();
            return NativeWrapper.VxiCommandQuery(InternalHandle, mode, command);
        }

        /// <summary>
        /// Allocates memory from the device's memory region.
        /// </summary>
        /// <param name="size">The number of bytes to allocate.</param>
        /// <returns>The offset of the allocated memory.</returns>
        public long MemoryAllocate(long size)
        {
            CheckDisposed();
            return NativeWrapper.MemAllocEx(InternalHandle, size);
        }

        /// <summary>
        /// Frees memory previously allocated with <see cref="MemoryAllocate"/>.
        /// </summary>
        /// <param name="offset">The offset of the memory to free.</param>
        public void MemoryFree(long offset)
        {
            CheckDisposed();
            NativeWrapper.MemFreeEx(InternalHandle, offset);
        }

        #endregion

        #region VXI/VME Attributes and property accessors

        /// <summary>
        /// Gets a value indicating whether this device is capable of processing commands sent to 
        /// it using the Word Serial or MessageBased Protocol.
        /// </summary>
        /// <remarks>
        /// This value may be false for Register-Based devices.  In addition to that, if a device
        /// claims to be MessageBased capable, but doesn't implement one of the shared memories, the
        /// device will also claim to be 4882Compliant.
        /// </remarks>
        public bool Is4882Compliant
        {
            get { return _native.GetAttributeBoolean(KeysightAttributeBoolean.Is4882Compliant); }
        }

        /// <summary>
        /// Gets a value indicating whether the device uses an immediate servant or non-immediate
        /// servant.
        /// </summary>
        public bool IsImmediateServant
        {
            get { return _native.GetAttributeBoolean(KeysightAttributeBoolean.ImmediateServant); }
        }


        /// <summary>
        /// Gets the logical address of the commander.  The default value of this attribute 
        /// may not be -1 because the word serial protocol requires that the commander must be 
        /// defined by an actual number.
        /// </summary>
        public short CommanderLogicalAddress
        {
            get { return _native.GetAttributeInt16(KeysightAttributeInt16.CommanderLogicalAddress); }
        }

        /// <summary>
        /// Gets or sets the access privileges to initialize a VXI memory window.
        /// </summary>
        public VxiAccessPrivilege DestinationAccessPrivilege
        {
            get { CheckDisposed(); return NativeWrapper.GetVxiAccessPrivilege(InternalHandle, KeysightAttributeInt16.DestinationAccess); }
            set { CheckDisposed(); NativeWrapper.SetVxiAccessPrivilege(InternalHandle, KeysightAttributeInt16.DestinationAccess, value); }
        }

        /// <summary>
        /// Gets or sets the destination byte order to initialize a VXI memory window.
        /// </summary>
        public ByteOrder DestinationByteOrder
        {
            get { CheckDisposed(); return NativeWrapper.GetByteOrder(InternalHandle, KeysightAttributeInt16.DestinationByteOrder); }
            set { CheckDisposed(); NativeWrapper.SetByteOrder(InternalHandle, KeysightAttributeInt16.DestinationByteOrder, value); }
        }

        /// <summary>
        /// Gets the VXI device class of this VXI resource.
        /// </summary>
        public VxiDeviceClass DeviceClass
        {
            get { CheckDisposed(); return NativeWrapper.GetVxiDeviceClass(InternalHandle); }
        }

        /// <summary>
        /// Gets or sets the VXI high-speed fast data channel (FDC) number that is used
        /// during high-speed transfers.
        /// </summary>
        public short FastDataChannelNumber
        {
            get { return _native.GetAttributeInt16(KeysightAttributeInt16.FastDataChannel); }
            set { _native.SetAttributeInt16(KeysightAttributeInt16.FastDataChannel, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the device uses streaming mode to perform burst read/write operations using FDC.
        /// </summary>
        public bool FastDataChannelUseStreaming
        {
            get
            {
                short value = _native.GetAttributeInt16(KeysightAttributeInt16.FastDataChannelMode);
                return (value == 1 ? false : true);
            }
            set
            {
                short val = value ? System.Convert.ToInt16(2) : System.Convert.ToInt16(1);
                _native.SetAttributeInt16(KeysightAttributeInt16.FastDataChannelMode, val);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether device will use even and odd FDC channel numbers in pair (Word Mode).
        /// </summary>
        public bool FastDataChannelUsePair
        {
            get { return _native.GetAttributeBoolean(KeysightAttributeBoolean.FastDataChannelUsePair); }
            set { _native.SetAttributeBoolean(KeysightAttributeBoolean.FastDataChannelUsePair, value); }
        }

        /// <summary>
        /// Gets the VXI logical address for this session.
        /// </summary>
        public short LogicalAddress
        {
            get { return _native.GetAttributeInt16(KeysightAttributeInt16.VxiLogicalAddress); }
        }

        /// <summary>
        /// Gets the logical address of the mainframe in which the device resides.
        /// </summary>
        public short ChassisLogicalAddress
        {
            get { return _native.GetAttributeInt16(KeysightAttributeInt16.MainframeLogicalAddress); }
        }

        /// <summary>
        /// Gets the manufacturer ID of the device.
        /// </summary>
        public short ManufacturerId
        {
            get { return _native.GetAttributeInt16(KeysightAttributeInt16.ManufacturerId); }
        }

        /// <summary>
        /// Gets the manufacturer name of the device.
        /// </summary>
        public string ManufacturerName
        {
            get { return _native.GetAttributeString(KeysightAttributeString.ManufacturerName); }
        }

        /// <summary>
        /// Gets or sets the access privileges used when mapping VXI memory.
        /// </summary>
        public VxiAccessPrivilege MemoryMapAccessPrivilege
        {
            get { CheckDisposed(); return NativeWrapper.GetVxiAccessPrivilege(InternalHandle, KeysightAttributeInt16.WindowAccessPrivilege); }
            set { CheckDisposed(); NativeWrapper.SetVxiAccessPrivilege(InternalHandle, KeysightAttributeInt16.WindowAccessPrivilege, value); }
        }

        /// <summary>
        /// Gets or sets the byte order used when mapping VXI memory.
        /// </summary>
        public ByteOrder MemoryMapByteOrder
        {
            get { CheckDisposed(); return NativeWrapper.GetByteOrder(InternalHandle, KeysightAttributeInt16.WindowByteOrder); }
            set { CheckDisposed(); NativeWrapper.SetByteOrder(InternalHandle, KeysightAttributeInt16.WindowByteOrder, value); }
        }

        /// <summary>
        /// Gets the base address of the device's memory in the address space.
        /// </summary>
        public long MemoryBase
        {
            get { return _native.GetAttributeInt64(KeysightAttributeInt64.MemoryBase64); }
        }

        /// <summary>
        /// Gets the size of the device's memory in the address space.
        /// </summary>
        public long MemorySize
        {
            get { return _native.GetAttributeInt64(KeysightAttributeInt64.MemorySize64); }
        }

        /// <summary>
        /// Gets the address space used by the device's memory.
        /// </summary>
        public AddressSpace MemorySpace
        {
            get { CheckDisposed(); return NativeWrapper.GetAddressSpace(InternalHandle); }
        }

        /// <summary>
        /// Gets the model code of the device.
        /// </summary>
        public short ModelCode
        {
            get { return _native.GetAttributeInt16(KeysightAttributeInt16.ModelCode); }
        }

        /// <summary>
        /// Gets the model name of the device.
        /// </summary>
        public string ModelName
        {
            get { return _native.GetAttributeString(KeysightAttributeString.ModelName); }
        }

        /// <summary>
        /// Gets the physical slot in which the device resides.
        /// </summary>
        public short Slot
        {
            get { return _native.GetAttributeInt16(KeysightAttributeInt16.Slot); }
        }

        /// <summary>
        /// Gets or sets the access privileges to initialize a VXI memory window.
        /// </summary>
        public VxiAccessPrivilege SourceAccessPrivilege
        {
            get { CheckDisposed(); return NativeWrapper.GetVxiAccessPrivilege(InternalHandle, KeysightAttributeInt16.SourceAccess); }
            set { CheckDisposed(); NativeWrapper.SetVxiAccessPrivilege(InternalHandle, KeysightAttributeInt16.SourceAccess, value); }
        }

        /// <summary>
        /// Gets or sets the source byte order to initialize a VXI memory window.
        /// </summary>
        public ByteOrder SourceByteOrder
        {
            get { CheckDisposed(); return NativeWrapper.GetByteOrder(InternalHandle, KeysightAttributeInt16.SourceByteOrder); }
            set { CheckDisposed(); NativeWrapper.SetByteOrder(InternalHandle, KeysightAttributeInt16.SourceByteOrder, value); }
        }

        /// <summary>
        /// Gets or sets the current value of the trigger line for this VXI backplane trigger line source.
        /// </summary>
        public TriggerLine TriggerLine
        {
            get { CheckDisposed(); return NativeWrapper.GetTriggerLine(InternalHandle); }
            set { CheckDisposed(); NativeWrapper.SetTriggerLine(InternalHandle, value); }
        }

        /// <summary>
        /// Gets the VXI trigger lines supported by this device.
        /// </summary>
        public TriggerLines TriggerSupport
        {
            get { CheckDisposed(); return NativeWrapper.GetTriggerLines(InternalHandle, KeysightAttributeInt32.VxiTriggerSupport); }
        }

        #endregion
    }

    internal interface IVisaEventListener
    {
        void OnEvent(IVisaSession session, EventType eventType, uint context);

        bool IsEquivalent(IVisaEventListener listener);
    }
}
