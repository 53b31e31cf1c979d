using System;

using Ivi.Visa;

namespace Keysight.Visa
{
	/// <summary>
	/// Provides the functionality for all PXI resources.
	/// </summary>
	public sealed class PxiSession : RegisterBasedSession, IPxiSession
	{
		/// <summary>
		/// Initializes a new instance of the PxiSession class with the specified resource name. 
		/// Access mode parameter is set to the default value and the session sets its timeout 
		/// value to the default.
		/// </summary>
		/// <param name="resourceName">
		/// The resource name is the string descriptor to the VISA service (i.e. "PXI0::3::INSTR").
		/// </param>
		public PxiSession(string resourceName) : 
			this(resourceName, Ivi.Visa.AccessModes.None, -1) 
		{ }
		
		/// <summary>
		/// Initializes a new instance of the PxiSession class with the specified resource name, 
		/// access mode, and timeout value.
		/// </summary>
		/// <param name="resourceName">
		/// The resource name is the string descriptor to the VISA service (i.e. "PXI0::3::INSTR").		
		/// </param>
		/// <param name="accessModes">
		/// The desired access mode. This parameter should be a bitwise OR'ing of all the flags 
		/// that apply.
		/// </param>
		/// <param name="timeout">
		/// The preferred timeout value representing the longest amount of time any operation 
		/// using this session should take. Use Infinite to represent forever.
		/// </param>		
		public PxiSession(string resourceName, AccessModes accessModes, TimeSpan timeout) : 
			this(resourceName, accessModes, VisaUtility.ConvertTimeSpanTimeoutToInt32(timeout)) 
		{ }
		
		internal PxiSession(string resourceName, AccessModes accessModes, 
			int timeoutMilliseconds) : 
			base(SessionType.PxiSession, resourceName, accessModes, timeoutMilliseconds) 
		{ }
		
		#region PxiSession specific
		
		/// <summary>
		/// Occurs when a PXI interrupt occurs.
		/// </summary>
		public event EventHandler<PxiInterruptEventArgs> Interrupt
		{
			add { AddEventListener(EventType.PxiInterrupt, new PxiInterruptEventListener(value)); }
			remove { RemoveEventListener(EventType.PxiInterrupt, new PxiInterruptEventListener(value)); }
		}
		
		/// <summary>
		/// Gets the current link width of the device.		
		/// </summary>
		public short ActualLinkWidth
		{
			get { return _native.GetAttributeInt16(KeysightAttributeInt16.PxiActualLinkWidth); }
		}

		/// <summary>
		/// Gets or sets whether write combining is allowed.
		/// </summary>
		public bool AllowWriteCombining
		{
			get { return _native.GetAttributeBoolean(KeysightAttributeBoolean.AllowWriteCombining); }
			set { _native.SetAttributeBoolean(KeysightAttributeBoolean.AllowWriteCombining, value); }
		}
		
		/// <summary>
		/// Gets the PCI bus number assigned to the specified VISA resource.
		/// </summary>
		public short BusNumber
		{
			get { return _native.GetAttributeInt16(KeysightAttributeInt16.PxiBusNumber); }
		}
		
		/// <summary>
		/// Gets the logical number identifying the PXI/PXIe chassis.
		/// </summary>
		public short ChassisNumber
		{
			get { return _native.GetAttributeInt16(KeysightAttributeInt16.PxiChassis); }
		}

		/// <summary>
		/// Gets the PCI device number assigned to the hardware represented by the node.
		/// </summary>
		public short DeviceNumber
		{
			get { return _native.GetAttributeInt16(KeysightAttributeInt16.PxiDeviceNumber); }
		}

		/// <summary>
		/// Gets the number of the DStar bus to which the device is attached.
		/// </summary>
		public short DstarBusNumber
		{
			get { return _native.GetAttributeInt16(KeysightAttributeInt16.PxiDStarBus); }
		}
		
		/// <summary>
		/// Gets the set number to which the device is attached.
		/// </summary>
		public short DstarLineSet
		{
			get { return _native.GetAttributeInt16(KeysightAttributeInt16.PxiDStarSet); }
		}

		/// <summary>
		/// Gets the number of the PCI function represented by the device node object.
		/// </summary>
		public short FunctionNumber
		{
			get { return _native.GetAttributeInt16(KeysightAttributeInt16.PxiFunctionNumber); }
		}
		
		/// <summary>
		/// Specifies whether the device has PCI Express protocol support (true) or PCI support (false).
		/// </summary>		
		public bool IsExpress
		{
			get { return _native.GetAttributeBoolean(KeysightAttributeBoolean.PxiIsExpress); }
		}

		/// <summary>
		/// Gets the manufacturer identification number of the resource.
		/// </summary>
		public short ManufacturerId
		{
			get { return _native.GetAttributeInt16(KeysightAttributeInt16.ManufacturerId); }
		}

		/// <summary>
		/// Gets the name of the manufacturer of the entity represented by the session object.		
		/// </summary>
		public string ManufacturerName
		{
			get { return _native.GetAttributeString(KeysightAttributeString.ManufacturerName); }
		}
		
		/// <summary>
		/// Gets the maximum link width the device.		
		/// </summary>
		public short MaxLinkWidth
		{
			get { return _native.GetAttributeInt16(KeysightAttributeInt16.PxiMaximumLinkWidth); }
		}

		/// <summary>
		/// Gets the type of memory mapping to the specified BAR0.		
		/// </summary>
		public PxiMemoryType MemTypeBar0
		{
			get
			{
				CheckDisposed();
				return NativeWrapper.GetPxiMemoryType
					(InternalHandle, KeysightAttributeInt16.PxiMemoryTypeBar0);
			}
		}

		/// <summary>
		/// Gets the type of memory mapping to the specified BAR1.		
		/// </summary>
		public PxiMemoryType MemTypeBar1
		{
			get
			{
				CheckDisposed();
				return NativeWrapper.GetPxiMemoryType
					(InternalHandle, KeysightAttributeInt16.PxiMemoryTypeBar1);
			}
		}

		/// <summary>
		/// Gets the type of memory mapping to the specified BAR2.		
		/// </summary>
		public PxiMemoryType MemTypeBar2
		{
			get
			{
				CheckDisposed();
				return NativeWrapper.GetPxiMemoryType
					(InternalHandle, KeysightAttributeInt16.PxiMemoryTypeBar2);
			}
		}

		/// <summary>
		/// Gets the type of memory mapping to the specified BAR3.		
		/// </summary>
		public PxiMemoryType MemTypeBar3
		{
			get
			{
				CheckDisposed();
				return NativeWrapper.GetPxiMemoryType
					(InternalHandle, KeysightAttributeInt16.PxiMemoryTypeBar3);
			}
		}

		/// <summary>
		/// Gets the type of memory mapping to the specified BAR4.		
		/// </summary>
		public PxiMemoryType MemTypeBar4
		{
			get
			{
				CheckDisposed();
				return NativeWrapper.GetPxiMemoryType
					(InternalHandle, KeysightAttributeInt16.PxiMemoryTypeBar4);
			}
		}

		/// <summary>
		/// Gets the type of memory mapping to the specified BAR5.		
		/// </summary>
		public PxiMemoryType MemTypeBar5
		{
			get
			{
				CheckDisposed();
				return NativeWrapper.GetPxiMemoryType
					(InternalHandle, KeysightAttributeInt16.PxiMemoryTypeBar5);
			}
		}
		
		/// <summary>
		/// Gets the base address of the memory range indicated by the specified BAR0.					
		/// </summary>
		public long MemBaseBar0
		{
			get { return _native.GetAttributeInt64(KeysightAttributeInt64.PxiMemoryBase64Bar0); }
		}
		
		/// <summary>
		/// Gets the base address of the memory range indicated by the specified BAR1.					
		/// </summary>
		public long MemBaseBar1
		{
			get { return _native.GetAttributeInt64(KeysightAttributeInt64.PxiMemoryBase64Bar1); }
		}

		/// <summary>
		/// Gets the base address of the memory range indicated by the specified BAR2.					
		/// </summary>
		public long MemBaseBar2
		{
			get { return _native.GetAttributeInt64(KeysightAttributeInt64.PxiMemoryBase64Bar2); }
		}

		/// <summary>
		/// Gets the base address of the memory range indicated by the specified BAR3.					
		/// </summary>
		public long MemBaseBar3
		{
			get { return _native.GetAttributeInt64(KeysightAttributeInt64.PxiMemoryBase64Bar3); }
		}

		/// <summary>
		/// Gets the base address of the memory range indicated by the specified BAR4.					
		/// </summary>
		public long MemBaseBar4
		{
			get { return _native.GetAttributeInt64(KeysightAttributeInt64.PxiMemoryBase64Bar4); }
		}

		/// <summary>
		/// Gets the base address of the memory range indicated by the specified BAR5.					
		/// </summary>
		public long MemBaseBar5
		{
			get { return _native.GetAttributeInt64(KeysightAttributeInt64.PxiMemoryBase64Bar5); }
		}
		
		/// <summary>
		/// Gets the memory range size indicated by the specified BAR0.					
		/// </summary>		
		public long MemSizeBar0
		{
			get { return _native.GetAttributeInt64(KeysightAttributeInt64.PxiMemorySize64Bar0); }
		}

		/// <summary>
		/// Gets the memory range size indicated by the specified BAR1.					
		/// </summary>		
		public long MemSizeBar1
		{
			get { return _native.GetAttributeInt64(KeysightAttributeInt64.PxiMemorySize64Bar1); }
		}

		/// <summary>
		/// Gets the memory range size indicated by the specified BAR2.					
		/// </summary>		
		public long MemSizeBar2
		{
			get { return _native.GetAttributeInt64(KeysightAttributeInt64.PxiMemorySize64Bar2); }
		}

		/// <summary>
		/// Gets the memory range size indicated by the specified BAR3.					
		/// </summary>		
		public long MemSizeBar3
		{
			get { return _native.GetAttributeInt64(KeysightAttributeInt64.PxiMemorySize64Bar3); }
		}

		/// <summary>
		/// Gets the memory range size indicated by the specified BAR4.					
		/// </summary>		
		public long MemSizeBar4
		{
			get { return _native.GetAttributeInt64(KeysightAttributeInt64.PxiMemorySize64Bar4); }
		}
		
		/// <summary>
		/// Gets the memory range size indicated by the specified BAR5.					
		/// </summary>		
		public long MemSizeBar5
		{
			get { return _native.GetAttributeInt64(KeysightAttributeInt64.PxiMemorySize64Bar5); }
		}

		/// <summary>
		/// Gets the model code or product ID of the entity.
		/// </summary>
		public short ModelCode
		{
			get { return _native.GetAttributeInt16(KeysightAttributeInt16.ModelCode); }
		}
		
		/// <summary>
		/// Gets the model name of the entity.
		/// </summary>
		public string ModelName
		{
			get { return _native.GetAttributeString(KeysightAttributeString.ModelName); }
		}
		
		/// <summary>
		/// Gets the physical slot number of the hardware.
		/// </summary>
		public short Slot
		{
			get { return _native.GetAttributeInt16(KeysightAttributeInt16.Slot); }
		}
		
		/// <summary>
		/// Gets the link width of the device's slot.		
		/// </summary>
		public short SlotLinkWidth
		{
			get { return _native.GetAttributeInt16(KeysightAttributeInt16.PxiSlotLinkWidth); }
		}
		
		/// <summary>
		/// Gets a value specifying whether the device implements the local bus 
		/// left protocol (PXI Express specification only).
		/// </summary>
		public short SlotLocalBusLeft
		{
			get { return _native.GetAttributeInt16(KeysightAttributeInt16.PxiSlotLocalBusLeft); }
		}
		
		/// <summary>
		/// Gets a value specifying whether the device implements the local bus 
		/// right protocol (PXI Express specification only).
		/// </summary>
		public short SlotLocalBusRight
		{
			get { return _native.GetAttributeInt16(KeysightAttributeInt16.PxiSlotLocalBusRight); }
		}
		
		/// <summary>
		/// Gets the full PXI instrument string to a particular device on the PXI bus.
		/// </summary>
		public string SlotPath
		{
			get { return _native.GetAttributeString(KeysightAttributeString.PxiSlotPath); }
		}

		/// <summary>
		/// Gets the star trigger bus number.
		/// </summary>		
		public short StarTriggerBus
		{
			get { return _native.GetAttributeInt16(KeysightAttributeInt16.PxiStarTriggerBus); }
		}
		
		/// <summary>
		/// Gets the value of star trigger line from star trigger bus.
		/// </summary>		
		public short StarTriggerLine
		{
			get { return _native.GetAttributeInt16(KeysightAttributeInt16.PxiStarTriggerLine); }
		}
		
		/// <summary>
		/// Gets the trigger bus number.
		/// </summary>
		public short TriggerBus
		{
			get { return _native.GetAttributeInt16(KeysightAttributeInt16.PxiTriggerBus); }
		}
		
		/// <summary>
		/// Not supported for PXI sessions; always throws.
		/// </summary>
		public void ReserveTrigger(TriggerLine line)
		{
			CheckDisposed();
			throw new InvalidOperationException("Keysight VISA.NET does not support ReserveTrigger for PXI sessions.");			
		}
		
		/// <summary>
		/// Not supported for PXI sessions; always throws.
		/// </summary>
		public void UnreserveTrigger(TriggerLine line)
		{
			CheckDisposed();
			throw new InvalidOperationException("Keysight VISA.NET does not support UnreserveTrigger for PXI sessions.");			
		}		
		
		#region Keysight VISA Attributes
		
		/// <summary>
		/// Gets or sets the DMA channel.
		/// </summary>
		public uint DmaChannel
		{
			get { return (uint)_native.GetAttributeInt32(KeysightAttributeInt32.KeysightPxiDmaChannel); }
			set { _native.SetAttributeInt32(KeysightAttributeInt32.KeysightPxiDmaChannel, (int)value); }
		}
		
		/// <summary>
		/// Gets or sets the threshold that the transfer length must be above to enable DMA reads.
		/// </summary>
		public uint DmaReadThreshold
		{
			get { return (uint)_native.GetAttributeInt32(KeysightAttributeInt32.KeysightPxiDmaReadThreshold); }
			set { _native.SetAttributeInt32(KeysightAttributeInt32.KeysightPxiDmaReadThreshold, (int)value); }
		}
	
		/// <summary>
		/// Gets or sets the threshold that the transfer length must be above to enable DMA writes.
		/// </summary>
		public uint DmaWriteThreshold
		{
   			get { return (uint)_native.GetAttributeInt32(KeysightAttributeInt32.KeysightPxiDmaWriteThreshold); } 
			set { _native.SetAttributeInt32(KeysightAttributeInt32.KeysightPxiDmaWriteThreshold, (int)value); }
		}		
		
		#endregion	
		
		#endregion
	}
}
