using System;

using Ivi.Visa;

namespace Keysight.Visa
{
	/// <summary>
	/// PXI backplane session.
	/// </summary>
	public sealed class PxiBackplaneSession : VisaSession, IPxiBackplaneSession
	{		
		/// <summary>
		/// Initializes a new instance of the PxiBackplaneSession class with the specified 
		/// resource name. Access mode parameter is set to the default value and the session 
		/// sets its timeout value to the default.
		/// </summary>
		/// <param name="resourceName">
		/// The resource name is the string descriptor to the VISA service (i.e. "PXI0::0::BACKPLANE").
		/// </param>
		public PxiBackplaneSession(string resourceName) : 
			base(SessionType.PxiBackplaneSession, resourceName, Ivi.Visa.AccessModes.None, 
				-1) 
		{ }
		
		/// <summary>
		/// Initializes a new instance of the PxiBackplaneSession class with the specified 
		/// resource name, access mode, and timeout value.
		/// </summary>
		/// <param name="resourceName">
		/// The resource name is the string descriptor to the VISA service (i.e. "PXI0::0::BACKPLANE").
		/// </param>
		/// <param name="accessModes">
		/// The desired access mode. This parameter should be a bitwise OR'ing of all the flags 
		/// that apply.
		/// </param>
		/// <param name="timeout">
		/// The preferred timeout value representing the longest amount of time any operation 
		/// using this session should take. Use Infinite to represent forever.
		/// </param>
		public PxiBackplaneSession(string resourceName, AccessModes accessModes, TimeSpan timeout) : 
			base(SessionType.PxiBackplaneSession, resourceName, accessModes, timeout) 
		{ }
		
		/// <summary>
		/// Initializes a new instance of the PxiBackplaneSession class with the specified 
		/// resource name, access mode, and timeout value.
		/// </summary>
		/// <param name="resourceName">
		/// The resource name is the string descriptor to the VISA service (i.e. "PXI0::0::BACKPLANE").
		/// </param>
		/// <param name="accessModes">
		/// The desired access mode. This parameter should be a bitwise OR'ing of all the flags 
		/// that apply.
		/// </param>
		/// <param name="timeoutMilliseconds">
		/// The preferred timeout value representing the longest amount of time in milliseconds 
		/// any operation using this session should take. Use Timeout.Infinite to represent 
		/// forever.
		/// </param>
		public PxiBackplaneSession(string resourceName, AccessModes accessModes, 
			int timeoutMilliseconds) : 
			base(SessionType.PxiBackplaneSession, resourceName, accessModes, timeoutMilliseconds) 
		{ }
		
		#region IPxiBackplaneSession Members
		
		/// <summary>
		/// Gets the logical number identifying the PXI/PXIe chassis.
		/// </summary>
		public short ChassisNumber
		{
			get { return _native.GetAttributeInt16(KeysightAttributeInt16.PxiChassis); }
		}

		/// <summary>
		/// Gets the name of the manufacturer of the entity represented by the session object.		
		/// </summary>
		public string ManufacturerName
		{
			get { return _native.GetAttributeString(KeysightAttributeString.ManufacturerName); }
		}
		
		/// <summary>
		/// Gets the model name of the entity.
		/// </summary>
		public string ModelName
		{
			get { return _native.GetAttributeString(KeysightAttributeString.ModelName); }
		}
		
		/// <summary>
		/// Reserves a trigger line on the specified trigger bus.
		/// </summary>
		public void ReserveTrigger(short bus, TriggerLine line)
		{
			ReserveTriggers(new short[] { bus }, new TriggerLine[] { line });
		}
		
		/// <summary>
		/// Reserves trigger lines on the specified trigger buses.
		/// </summary>
		public void ReserveTriggers(short[] buses, TriggerLine[] lines)
		{
			CheckDisposed();
			
			short[] shortLines = new short[lines.Length];
			for (short i = 0; i < lines.Length; ++i) shortLines[i] = (short)lines[i];
			NativeWrapper.PxiReserveTriggers
				(InternalHandle, (short)buses.Length, buses, shortLines);
		}
		
		/// <summary>
		/// Unreserves a trigger line on the specified trigger bus.
		/// </summary>
		public void UnreserveTrigger(short bus, TriggerLine line)
		{
			CheckDisposed();
			NativeWrapper.PxiUnreserveTrigger(InternalHandle, bus, (short)line);
		}
		
		/// <summary>
		/// Maps a trigger line on a source bus to a trigger line on a destination bus.
		/// </summary>
		public void MapTrigger
			(short sourceBus, TriggerLine sourceLine, short destinationBus, TriggerLine destinationLine)
		{
			bool alreadyMapped;
			MapTrigger(sourceBus, sourceLine, destinationBus, destinationLine, out alreadyMapped);
		}
		
		/// <summary>
		/// Maps a trigger line on a source bus to a trigger line on a destination bus and 
		/// reports whether the mapping already existed.
		/// </summary>
		public void MapTrigger
			(short sourceBus, TriggerLine sourceLine, short destinationBus, TriggerLine destinationLine, out bool alreadyMapped)
		{
			CheckDisposed();
			
			_native.SetAttributeInt16(KeysightAttributeInt16.PxiBackplaneSourceTriggerBus, sourceBus);
			_native.SetAttributeInt16(KeysightAttributeInt16.PxiBackplaneDestinationTriggerBus, destinationBus);
			
			alreadyMapped = NativeWrapper.MapTrigger(InternalHandle, sourceLine, destinationLine);
		}
		
		/// <summary>
		/// Unmaps a trigger line on a source bus, using the current destination bus and all 
		/// lines as destination.
		/// </summary>
		public void UnmapTrigger(short sourceBus, TriggerLine sourceLine)
		{
			short destinationBus = _native.GetAttributeInt16
				(KeysightAttributeInt16.PxiBackplaneDestinationTriggerBus);
			UnmapTrigger(sourceBus, sourceLine, destinationBus, TriggerLine.All);
		}
		
		/// <summary>
		/// Unmaps a trigger line on a source bus from a trigger line on a destination bus.
		/// </summary>
		public void UnmapTrigger
			(short sourceBus, TriggerLine sourceLine, short destinationBus, TriggerLine destinationLine)
		{
			CheckDisposed();
			
			_native.SetAttributeInt16
				(KeysightAttributeInt16.PxiBackplaneSourceTriggerBus, sourceBus);
			_native.SetAttributeInt16
				(KeysightAttributeInt16.PxiBackplaneDestinationTriggerBus, destinationBus);
			
			NativeWrapper.UnmapTrigger(InternalHandle, sourceLine, destinationLine);
		}
		
		#endregion
	}
}
