/*
 * Wraps each native VISA call in a typed static method that converts managed enums and signed
 * numbers into VISA's unsigned parameter types. Every returned status passes through
 * CheckNativeVisaStatus, which throws NativeVisaException for negative values and otherwise
 * returns the status. That lets callers tell apart positive success codes such as the read
 * termination reason, synchronous async completion or an already-mapped trigger. Attributes are
 * read and written through width-specific methods, with enum-typed helpers built on them.
 * VisaIOEventAdapter keeps the native callback delegate alive between install and uninstall, and
 * block moves pin the managed array for the native call.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Ivi.Visa;

namespace Keysight.Visa
{
	/// <summary>
	/// Typed calls into native VISA. Every call checks the returned status and turns an error
	/// (a negative status) into a NativeVisaException carrying viStatusDesc's text.
	/// </summary>
	internal static class NativeWrapper
	{
		/// <summary>
		/// Capacity of every buffer that native code writes text into: status descriptions, parse
		/// results, lock access keys and string attributes.
		/// </summary>
		private const int BufferLength = 1024;
		/// <summary>
		/// These ids are uint because AttributeUsbReceivedInterruptData has its top bit set and
		/// does not fit in int. GetInt16 and SetInt16 turn them back into int with an unchecked
		/// cast that keeps the bit pattern.
		/// </summary>
		private const uint AttributeInterfaceType = 0x3FFF0171;
		private const uint AttributeResourceLockState = 0x3FFF0004;
		private const uint AttributeIOProtocol = 0x3FFF001C;
		private const uint AttributeSerialParity = 0x3FFF0023;
		private const uint AttributeSerialStopBits = 0x3FFF0024;
		private const uint AttributeSerialFlowControl = 0x3FFF0025;
		private const uint AttributeMemorySpace = 0x3FFF00DE;
		private const uint AttributeVxiDeviceClass = 0x3FFF006C;
		private const uint AttributeTriggerId = 0x3FFF0177;
		private const uint AttributeGpibAddressedState = 0x3FFF005C;
		private const uint AttributeRemoteInterfaceType = 0x0FFF001C;
		private const uint AttributeTcpipInterfaceProtocol = 0x0FFF001F;
		private const uint AttributePxiSourceTriggerBus = 0x3FFF020D;
		private const uint AttributeUsbReceivedInterruptData = 0xBFFF41B1;
		/// <summary>
		/// Protocol value that PxiUnreserveTrigger passes through the ushort AssertTrigger
		/// overload.
		/// </summary>
		private const ushort TriggerProtocolUnreserve = 7;

		#region Status

		/// <summary>
		/// Only a negative status is an error. Zero and positive values are returned unchanged so
		/// callers can compare them with the success constants. The description is looked up with
		/// the same handle the failing call used.
		/// </summary>
		internal static int CheckNativeVisaStatus( uint handle, int status )
		{
			if ( status < 0 )
			{
				StringBuilder description = new StringBuilder( BufferLength );
				// If viStatusDesc itself fails, a hex fallback is appended. The format prints the
				// two's complement form, so status -1 becomes "VISA error 0xFFFFFFFF.".
				if ( NativeVisa32.viStatusDesc( handle, status, description ) < 0 )
					description.Append( String.Format( "VISA error 0x{0:X8}.", status ) );
				throw new NativeVisaException( status, description.ToString() );
			}
			return status;
		}

		#endregion

		#region Resource manager, open and close

		/// <summary>
		/// No session exists yet, so the status is checked against handle 0, and any error
		/// description is looked up without a session.
		/// </summary>
		internal static uint OpenDefaultRM()
		{
			uint handle;
			CheckNativeVisaStatus( 0, NativeVisa32.viOpenDefaultRM( out handle ) );
			return handle;
		}

		/// <summary>
		/// The alias buffer is filled by native code but not returned. The interface number is
		/// converted from VISA's unsigned 16-bit value to short.
		/// </summary>
		internal static ParseResult ParseRsrcEx( uint resourceManager, string resourceName )
		{
			ushort interfaceType, interfaceNumber;
			StringBuilder resourceClass = new StringBuilder( BufferLength );
			StringBuilder expanded = new StringBuilder( BufferLength );
			StringBuilder alias = new StringBuilder( BufferLength );
			CheckNativeVisaStatus( resourceManager, NativeVisa32.viParseRsrcEx( resourceManager, resourceName, out interfaceType, out interfaceNumber, resourceClass, expanded, alias ) );
			return new ParseResult( (HardwareInterfaceType)interfaceType, (short)interfaceNumber, resourceClass.ToString(), expanded.ToString() );
		}

		internal static uint Open( uint resourceManager, string resourceName, AccessModes accessModes, int timeoutMilliseconds )
		{
			uint handle;
			// The unchecked cast keeps the bit pattern, so a timeout of -1 reaches native code as
			// 0xFFFFFFFF.
			CheckNativeVisaStatus( resourceManager, NativeVisa32.viOpen( resourceManager, resourceName, (uint)accessModes, unchecked( (uint)timeoutMilliseconds ), out handle ) );
			return handle;
		}

		internal static void Close( uint handle )
		{
			CheckNativeVisaStatus( handle, NativeVisa32.viClose( handle ) );
		}

		#endregion

		#region Attributes

		/// <summary>
		/// Each getter casts the int attribute id to uint with unchecked, so an id stored as a
		/// negative int passes its bit pattern unchanged, e.g. -1 becomes 0xFFFFFFFF. A failing
		/// call throws before the out value is returned.
		/// </summary>
		internal static byte GetAttributeByte( uint handle, int attribute )
		{
			byte value;
			CheckNativeVisaStatus( handle, NativeVisa32.viGetAttribute( handle, unchecked( (uint)attribute ), out value ) );
			return value;
		}

		internal static short GetAttributeInt16( uint handle, int attribute )
		{
			short value;
			CheckNativeVisaStatus( handle, NativeVisa32.viGetAttribute( handle, unchecked( (uint)attribute ), out value ) );
			return value;
		}

		internal static int GetAttributeInt32( uint handle, int attribute )
		{
			int value;
			CheckNativeVisaStatus( handle, NativeVisa32.viGetAttribute( handle, unchecked( (uint)attribute ), out value ) );
			return value;
		}

		internal static long GetAttributeInt64( uint handle, int attribute )
		{
			long value;
			CheckNativeVisaStatus( handle, NativeVisa32.viGetAttribute( handle, unchecked( (uint)attribute ), out value ) );
			return value;
		}

		internal static bool GetAttributeBoolean( uint handle, int attribute )
		{
			// ViBoolean is a 16-bit value.
			return GetAttributeInt16( handle, attribute ) != 0;
		}

		/// <summary>
		/// Reads into a BufferLength-byte array and stops at the first NUL, so bytes "ABC" then 0
		/// give "ABC". Without a NUL the whole buffer is decoded. ASCII decoding turns bytes above
		/// 127 into '?'.
		/// </summary>
		internal static string GetAttributeString( uint handle, int attribute )
		{
			byte[] buffer = new byte[BufferLength];
			CheckNativeVisaStatus( handle, NativeVisa32.viGetAttribute( handle, unchecked( (uint)attribute ), buffer ) );
			int length = Array.IndexOf( buffer, (byte)0 );
			return Encoding.ASCII.GetString( buffer, 0, length < 0 ? buffer.Length : length );
		}

		/// <summary>
		/// The value is widened to long and then made into the pointer-sized argument. In a 32-bit
		/// process, new IntPtr(long) throws OverflowException for values outside the 32-bit range.
		/// </summary>
		private static void SetAttribute( uint handle, int attribute, long value )
		{
			CheckNativeVisaStatus( handle, NativeVisa32.viSetAttribute( handle, unchecked( (uint)attribute ), new IntPtr( value ) ) );
		}

		internal static void SetAttributeByte( uint handle, int attribute, byte value ) { SetAttribute( handle, attribute, value ); }

		/// <summary>
		/// The short is first cast to ushort so that -1 is sent as 65535 rather than sign-extended
		/// to an all-ones pointer value. SetAttributeInt32 does the same through uint.
		/// </summary>
		internal static void SetAttributeInt16( uint handle, int attribute, short value ) { SetAttribute( handle, attribute, (ushort)value ); }

		internal static void SetAttributeInt32( uint handle, int attribute, int value ) { SetAttribute( handle, attribute, (uint)value ); }

		internal static void SetAttributeInt64( uint handle, int attribute, long value ) { SetAttribute( handle, attribute, value ); }

		/// <summary>
		/// A boolean is sent as 1 or 0.
		/// </summary>
		internal static void SetAttributeBoolean( uint handle, int attribute, bool value ) { SetAttribute( handle, attribute, value ? 1 : 0 ); }

		internal static void SetAttributeString( uint handle, int attribute, string value )
		{
			// The string is copied to unmanaged ANSI memory and freed in finally, whether or not
			// the status check throws.
			IntPtr text = Marshal.StringToHGlobalAnsi( value );
			try
			{
				CheckNativeVisaStatus( handle, NativeVisa32.viSetAttribute( handle, unchecked( (uint)attribute ), text ) );
			}
			finally
			{
				Marshal.FreeHGlobal( text );
			}
		}

		/// <summary>
		/// These bridge the private uint ids to the int-taking methods. SetInt16 truncates its int
		/// to short, so an enum value wider than 16 bits loses its upper bits.
		/// </summary>
		private static short GetInt16( uint handle, uint attribute ) { return GetAttributeInt16( handle, unchecked( (int)attribute ) ); }

		private static void SetInt16( uint handle, uint attribute, int value ) { SetAttributeInt16( handle, unchecked( (int)attribute ), (short)value ); }

		/// <summary>
		/// Each enum helper reads the width its attribute has: 16 bits for most, and 32 bits for
		/// lock state, TriggerLines and the remote TCPIP protocol.
		/// </summary>
		internal static HardwareInterfaceType GetInterfaceType( uint handle ) { return (HardwareInterfaceType)GetInt16( handle, AttributeInterfaceType ); }

		internal static ResourceLockState GetResourceLockState( uint handle ) { return (ResourceLockState)GetAttributeInt32( handle, (int)AttributeResourceLockState ); }

		/// <summary>
		/// Helpers that take a KeysightAttributeInt16 let the caller choose among several
		/// attributes that share one value type.
		/// </summary>
		internal static LineState GetLineState( uint handle, KeysightAttributeInt16 attribute ) { return (LineState)GetInt16( handle, (uint)attribute ); }

		internal static void SetLineState( uint handle, KeysightAttributeInt16 attribute, LineState value ) { SetInt16( handle, (uint)attribute, (int)value ); }

		internal static IOProtocol GetIOProtocol( uint handle ) { return (IOProtocol)GetInt16( handle, AttributeIOProtocol ); }

		internal static void SetIOProtocol( uint handle, IOProtocol value ) { SetInt16( handle, AttributeIOProtocol, (int)value ); }

		internal static SerialParity GetParity( uint handle ) { return (SerialParity)GetInt16( handle, AttributeSerialParity ); }

		internal static void SetParity( uint handle, SerialParity value ) { SetInt16( handle, AttributeSerialParity, (int)value ); }

		internal static SerialStopBitsMode GetStopBits( uint handle ) { return (SerialStopBitsMode)GetInt16( handle, AttributeSerialStopBits ); }

		internal static void SetStopBits( uint handle, SerialStopBitsMode value ) { SetInt16( handle, AttributeSerialStopBits, (int)value ); }

		internal static SerialFlowControlModes GetFlowControl( uint handle ) { return (SerialFlowControlModes)GetInt16( handle, AttributeSerialFlowControl ); }

		internal static void SetFlowControl( uint handle, SerialFlowControlModes value ) { SetInt16( handle, AttributeSerialFlowControl, (int)value ); }

		internal static SerialTerminationMethod GetTerminationMethod( uint handle, KeysightAttributeInt16 attribute ) { return (SerialTerminationMethod)GetInt16( handle, (uint)attribute ); }

		internal static void SetTerminationMethod( uint handle, KeysightAttributeInt16 attribute, SerialTerminationMethod value ) { SetInt16( handle, (uint)attribute, (int)value ); }

		internal static ByteOrder GetByteOrder( uint handle, KeysightAttributeInt16 attribute ) { return (ByteOrder)GetInt16( handle, (uint)attribute ); }

		internal static void SetByteOrder( uint handle, KeysightAttributeInt16 attribute, ByteOrder value ) { SetInt16( handle, (uint)attribute, (int)value ); }

		internal static VxiAccessPrivilege GetVxiAccessPrivilege( uint handle, KeysightAttributeInt16 attribute ) { return (VxiAccessPrivilege)GetInt16( handle, (uint)attribute ); }

		internal static void SetVxiAccessPrivilege( uint handle, KeysightAttributeInt16 attribute, VxiAccessPrivilege value ) { SetInt16( handle, (uint)attribute, (int)value ); }

		/// <summary>
		/// Going through ushort maps a 16-bit value with its top bit set to 32768..65535 instead of
		/// a negative number before the enum conversion, e.g. -32768 becomes 32768.
		/// </summary>
		internal static AddressSpace GetAddressSpace( uint handle ) { return (AddressSpace)(ushort)GetInt16( handle, AttributeMemorySpace ); }

		internal static VxiDeviceClass GetVxiDeviceClass( uint handle ) { return (VxiDeviceClass)GetInt16( handle, AttributeVxiDeviceClass ); }

		internal static TriggerLine GetTriggerLine( uint handle ) { return (TriggerLine)GetInt16( handle, AttributeTriggerId ); }

		internal static void SetTriggerLine( uint handle, TriggerLine value ) { SetInt16( handle, AttributeTriggerId, (int)value ); }

		internal static TriggerLines GetTriggerLines( uint handle, KeysightAttributeInt32 attribute ) { return (TriggerLines)GetAttributeInt32( handle, unchecked( (int)attribute ) ); }

		internal static PxiMemoryType GetPxiMemoryType( uint handle, KeysightAttributeInt16 attribute ) { return (PxiMemoryType)GetInt16( handle, (uint)attribute ); }

		internal static GpibAddressedState GetGpibAddressedState( uint handle ) { return (GpibAddressedState)GetInt16( handle, AttributeGpibAddressedState ); }

		internal static RemoteHardwareInterfaceType GetRemoteInterfaceType( uint handle ) { return (RemoteHardwareInterfaceType)GetInt16( handle, AttributeRemoteInterfaceType ); }

		internal static RemoteProtocol GetRemoteTcpipProtocol( uint handle ) { return (RemoteProtocol)GetAttributeInt32( handle, (int)AttributeTcpipInterfaceProtocol ); }

		#endregion

		#region Events

		/// <param name="useHandler">true for the handler mechanism, false for the queue.</param>
		internal static void EnableEvent( uint handle, EventType eventType, bool useHandler )
		{
			// The context argument is always 0 here, and the bool picks the handler or queue
			// mechanism.
			CheckNativeVisaStatus( handle, NativeVisa32.viEnableEvent( handle, unchecked( (uint)eventType ), useHandler ? NativeVisa32.Handler : NativeVisa32.Queue, 0 ) );
		}

		internal static void DisableEvent( uint handle, EventType eventType, bool useHandler )
		{
			CheckNativeVisaStatus( handle, NativeVisa32.viDisableEvent( handle, unchecked( (uint)eventType ), useHandler ? NativeVisa32.Handler : NativeVisa32.Queue ) );
		}

		internal static void DiscardEvents( uint handle, EventType eventType, bool useHandler )
		{
			CheckNativeVisaStatus( handle, NativeVisa32.viDiscardEvents( handle, unchecked( (uint)eventType ), useHandler ? NativeVisa32.Handler : NativeVisa32.Queue ) );
		}

		/// <summary>
		/// Returns the event context handle, whose attributes VisaEventUtility can read. The event
		/// type native code reports is discarded. Only the queue-not-empty code gives NotEmpty, and
		/// any other non-negative status, including plain success, gives Empty. A failed wait,
		/// including a timeout status, throws.
		/// </summary>
		internal static uint WaitOnEvent( uint handle, EventType eventType, int timeoutMilliseconds, out EventQueueStatus status )
		{
			uint outEventType, context;
			int result = CheckNativeVisaStatus( handle, NativeVisa32.viWaitOnEvent( handle, unchecked( (uint)eventType ), unchecked( (uint)timeoutMilliseconds ), out outEventType, out context ) );
			status = result == NativeVisa32.StatusSuccessQueueNotEmpty ? EventQueueStatus.NotEmpty : EventQueueStatus.Empty;
			return context;
		}

		internal static void InstallHandler( uint handle, EventType eventType, NativeVisa32.EventHandler handler )
		{
			// The user handle is always IntPtr.Zero, and UninstallHandler passes the same value so
			// the installation matches.
			CheckNativeVisaStatus( handle, NativeVisa32.viInstallHandler( handle, unchecked( (uint)eventType ), handler, IntPtr.Zero ) );
		}

		internal static void UninstallHandler( uint handle, EventType eventType, NativeVisa32.EventHandler handler )
		{
			CheckNativeVisaStatus( handle, NativeVisa32.viUninstallHandler( handle, unchecked( (uint)eventType ), handler, IntPtr.Zero ) );
		}

		/// <summary>
		/// Builds the typed event arguments from the attributes of a native event context.
		/// </summary>
		internal static class VisaEventUtility
		{
			/// <summary>
			/// Each factory reads attributes from the event context handle, and any failing read
			/// throws NativeVisaException instead of returning partial arguments.
			/// </summary>
			internal static GpibControllerInChargeEventArgs CreateGpibControllerInChargeEventArgs( uint context )
			{
				return new GpibControllerInChargeEventArgs( GetAttributeBoolean( context, (int)KeysightAttributeBoolean.GpibReceivedIsControllerInCharge ) );
			}

			internal static PxiInterruptEventArgs CreatePxiInterruptEventArgs( uint context )
			{
				return new PxiInterruptEventArgs( GetAttributeInt16( context, (int)KeysightAttributeInt16.PxiReceivedInterruptSequence ),
					GetAttributeInt32( context, (int)KeysightAttributeInt32.PxiReceivedInterruptData ) );
			}

			internal static UsbInterruptEventArgs CreateUsbInterruptEventArgs( uint context )
			{
				// A negative size is treated as zero. The data read is skipped when there are no
				// bytes, so size 0 yields an empty array and size 4 a 4-byte array filled through
				// the byte[] overload.
				int status = GetAttributeInt32( context, NativeVisa32.AttributeStatus );
				short size = GetAttributeInt16( context, (int)KeysightAttributeInt16.UsbReceivedInterruptSize );
				byte[] data = new byte[Math.Max( (int)size, 0 )];
				if ( data.Length > 0 )
					CheckNativeVisaStatus( context, NativeVisa32.viGetAttribute( context, AttributeUsbReceivedInterruptData, data ) );
				return new UsbInterruptEventArgs( status, data );
			}

			internal static VxiInterruptEventArgs CreateVxiInterruptEventArgs( uint context )
			{
				return new VxiInterruptEventArgs( GetAttributeInt32( context, (int)KeysightAttributeInt32.ReceivedInterruptStatusId ) );
			}

			internal static VxiSignalProcessorEventArgs CreateVxiSignalProcessorEventArgs( uint context )
			{
				return new VxiSignalProcessorEventArgs( GetAttributeInt16( context, unchecked( (int)KeysightAttributeInt16.ReceivedSignalProcessorStatusId ) ) );
			}

			internal static VxiTriggerEventArgs CreateVxiTriggerEventArgs( uint context )
			{
				return new VxiTriggerEventArgs( (TriggerLine)GetAttributeInt16( context, (int)KeysightAttributeInt16.ReceivedTriggerId ) );
			}
		}

		internal delegate void VisaIOEventCallback( uint context );

		/// <summary>
		/// Installs a native handler for I/O completion events of one session and hands each
		/// completion's event context to a managed callback.
		/// </summary>
		internal sealed class VisaIOEventAdapter
		{
			/// <summary>
			/// The session this adapter installs on and the callback each completion's context is
			/// passed to.
			/// </summary>
			private readonly uint _session;
			private readonly VisaIOEventCallback _callback;
			// Kept in a field so the delegate the native library holds is not collected.
			private readonly NativeVisa32.EventHandler _handler;

			internal VisaIOEventAdapter( uint session, VisaIOEventCallback callback )
			{
				_session = session;
				_callback = callback;
				// The delegate is created once so that installing and uninstalling pass the same
				// instance to native code.
				_handler = OnNativeEvent;
			}

			internal void InstallIOHandler()
			{
				// The handler is installed before the handler mechanism is enabled, since VISA
				// requires an installed handler for that mechanism.
				InstallHandler( _session, EventType.IOCompletion, _handler );
				EnableEvent( _session, EventType.IOCompletion, true );
			}

			internal void UninstallIOHandler()
			{
				// The reverse order: events are disabled first so no completion arrives while the
				// handler is being removed.
				DisableEvent( _session, EventType.IOCompletion, true );
				UninstallHandler( _session, EventType.IOCompletion, _handler );
			}

			/// <summary>
			/// Called from native code. Only the context is forwarded; vi, eventType and userHandle
			/// are ignored. It returns success even when the callback threw.
			/// </summary>
			private int OnNativeEvent( uint vi, uint eventType, uint context, IntPtr userHandle )
			{
				try
				{
					_callback( context );
				}
				catch ( Exception )
				{
					// An exception must not unwind into native code.
				}
				return NativeVisa32.StatusSuccess;
			}
		}

		#endregion

		#region Locking

		internal static string Lock( uint handle, ResourceLockState lockState, int timeoutMilliseconds, string requestedKey )
		{
			StringBuilder accessKey = new StringBuilder( BufferLength );
			// Only a shared lock gets an access-key buffer. For an exclusive lock, null is passed
			// and null is returned.
			CheckNativeVisaStatus( handle, NativeVisa32.viLock( handle, (uint)lockState, unchecked( (uint)timeoutMilliseconds ), requestedKey, lockState == ResourceLockState.SharedLock ? accessKey : null ) );
			return lockState == ResourceLockState.SharedLock ? accessKey.ToString() : null;
		}

		internal static void Unlock( uint handle )
		{
			CheckNativeVisaStatus( handle, NativeVisa32.viUnlock( handle ) );
		}

		#endregion

		#region Message-based I/O

		/// <summary>
		/// count is cast to uint and must not be negative. The status decides how the read ended,
		/// and the byte count is returned widened to long.
		/// </summary>
		internal static unsafe long Read( uint handle, byte* buffer, int count, out ReadStatus readStatus )
		{
			uint returnCount;
			int status = CheckNativeVisaStatus( handle, NativeVisa32.viRead( handle, buffer, (uint)count, out returnCount ) );
			switch ( status )
			{
				case NativeVisa32.StatusSuccessTerminationCharacter:
					readStatus = ReadStatus.TerminationCharacterEncountered;
					break;
				case NativeVisa32.StatusSuccessMaximumCount:
					readStatus = ReadStatus.MaximumCountReached;
					break;
				// Plain success means the transfer ended with END. Any other non-negative code
				// falls to Unknown.
				case NativeVisa32.StatusSuccess:
					readStatus = ReadStatus.EndReceived;
					break;
				default:
					readStatus = ReadStatus.Unknown;
					break;
			}
			return returnCount;
		}

		internal static unsafe long Write( uint handle, byte* buffer, int count )
		{
			uint returnCount;
			CheckNativeVisaStatus( handle, NativeVisa32.viWrite( handle, buffer, (uint)count, out returnCount ) );
			return returnCount;
		}

		/// <returns>true if the operation completed synchronously (VI_SUCCESS_SYNC).</returns>
		internal static bool ReadAsync( uint handle, IntPtr buffer, int count, out uint jobId )
		{
			// True only for the synchronous-completion code. Plain success means the job was
			// queued, and jobId then identifies it for Terminate and the completion event.
			return CheckNativeVisaStatus( handle, NativeVisa32.viReadAsync( handle, buffer, (uint)count, out jobId ) ) == NativeVisa32.StatusSuccessSync;
		}

		internal static bool WriteAsync( uint handle, IntPtr buffer, int count, out uint jobId )
		{
			return CheckNativeVisaStatus( handle, NativeVisa32.viWriteAsync( handle, buffer, (uint)count, out jobId ) ) == NativeVisa32.StatusSuccessSync;
		}

		internal static void Terminate( uint handle, ushort degree, int jobId )
		{
			// The job id goes back to native code with its bit pattern kept.
			CheckNativeVisaStatus( handle, NativeVisa32.viTerminate( handle, degree, unchecked( (uint)jobId ) ) );
		}

		internal static StatusByteFlags ReadSTB( uint handle )
		{
			ushort status;
			CheckNativeVisaStatus( handle, NativeVisa32.viReadSTB( handle, out status ) );
			// The 16-bit status byte is returned as flags.
			return (StatusByteFlags)status;
		}

		internal static void Clear( uint handle )
		{
			CheckNativeVisaStatus( handle, NativeVisa32.viClear( handle ) );
		}

		internal static void AssertTrigger( uint handle, ushort protocol )
		{
			CheckNativeVisaStatus( handle, NativeVisa32.viAssertTrigger( handle, protocol ) );
		}

		internal static void AssertTrigger( uint handle, VxiTriggerProtocol protocol )
		{
			AssertTrigger( handle, (ushort)protocol );
		}

		internal static void Flush( uint handle, IOBuffers buffers, bool discard )
		{
			// Each buffer has a discard form one bit position further up: READ_BUF 1 -> 4,
			// WRITE_BUF 2 -> 8, IO_IN_BUF 16 -> 64, IO_OUT_BUF 32 -> 128.
			int mask = (int)buffers;
			// Worked example: READ_BUF|IO_OUT_BUF is 1|32 = 33, and discarding gives
			// (1<<2)|(32<<2) = 4|128 = 132. Bits outside 3 and 48 are dropped in this case.
			if ( discard )
				mask = ( ( mask & 3 ) << 2 ) | ( ( mask & 48 ) << 2 );
			CheckNativeVisaStatus( handle, NativeVisa32.viFlush( handle, (ushort)mask ) );
		}

		/// <returns>true if the buffer was set to the requested size.</returns>
		internal static bool SetBuf( uint handle, IOBuffers buffers, int size )
		{
			// Any non-negative status other than plain success gives false, meaning native code
			// accepted the call without setting the exact size.
			return CheckNativeVisaStatus( handle, NativeVisa32.viSetBuf( handle, (ushort)buffers, (uint)size ) ) == NativeVisa32.StatusSuccess;
		}

		#endregion

		#region GPIB

		/// <summary>
		/// Returns how many command bytes native code reports as sent, which comes from returnCount
		/// rather than count.
		/// </summary>
		internal static int GpibCommand( uint handle, byte[] data, int count )
		{
			uint returnCount;
			CheckNativeVisaStatus( handle, NativeVisa32.viGpibCommand( handle, data, (uint)count, out returnCount ) );
			return (int)returnCount;
		}

		internal static void GpibControlATN( uint handle, AtnMode mode ) { CheckNativeVisaStatus( handle, NativeVisa32.viGpibControlATN( handle, (ushort)mode ) ); }

		/// <summary>
		/// Three enum types share one native call, and each is cast to ushort.
		/// </summary>
		internal static void GpibControlREN( uint handle, RemoteLocalMode mode ) { CheckNativeVisaStatus( handle, NativeVisa32.viGpibControlREN( handle, (ushort)mode ) ); }

		internal static void GpibControlREN( uint handle, GpibInstrumentRemoteLocalMode mode ) { CheckNativeVisaStatus( handle, NativeVisa32.viGpibControlREN( handle, (ushort)mode ) ); }

		internal static void GpibControlREN( uint handle, GpibInterfaceRemoteLocalMode mode ) { CheckNativeVisaStatus( handle, NativeVisa32.viGpibControlREN( handle, (ushort)mode ) ); }

		internal static void GpibPassControl( uint handle, short primaryAddress, short secondaryAddress )
		{
			// The unchecked cast turns a secondary address of -1 into 0xFFFF.
			CheckNativeVisaStatus( handle, NativeVisa32.viGpibPassControl( handle, (ushort)primaryAddress, unchecked( (ushort)secondaryAddress ) ) );
		}

		internal static void GpibSendIFC( uint handle ) { CheckNativeVisaStatus( handle, NativeVisa32.viGpibSendIFC( handle ) ); }

		#endregion

		#region Register I/O

		/// <summary>
		/// The long offset is cast to ulong for the 64-bit native call, and the value is returned
		/// only after the status check passes.
		/// </summary>
		internal static byte In8Ex( uint handle, AddressSpace space, long offset ) { byte v; CheckNativeVisaStatus( handle, NativeVisa32.viIn8Ex( handle, (ushort)space, (ulong)offset, out v ) ); return v; }
		internal static short In16Ex( uint handle, AddressSpace space, long offset ) { short v; CheckNativeVisaStatus( handle, NativeVisa32.viIn16Ex( handle, (ushort)space, (ulong)offset, out v ) ); return v; }
		internal static int In32Ex( uint handle, AddressSpace space, long offset ) { int v; CheckNativeVisaStatus( handle, NativeVisa32.viIn32Ex( handle, (ushort)space, (ulong)offset, out v ) ); return v; }
		internal static long In64Ex( uint handle, AddressSpace space, long offset ) { long v; CheckNativeVisaStatus( handle, NativeVisa32.viIn64Ex( handle, (ushort)space, (ulong)offset, out v ) ); return v; }

		internal static void Out8Ex( uint handle, AddressSpace space, long offset, byte value ) { CheckNativeVisaStatus( handle, NativeVisa32.viOut8Ex( handle, (ushort)space, (ulong)offset, value ) ); }
		internal static void Out16Ex( uint handle, AddressSpace space, long offset, short value ) { CheckNativeVisaStatus( handle, NativeVisa32.viOut16Ex( handle, (ushort)space, (ulong)offset, value ) ); }
		internal static void Out32Ex( uint handle, AddressSpace space, long offset, int value ) { CheckNativeVisaStatus( handle, NativeVisa32.viOut32Ex( handle, (ushort)space, (ulong)offset, value ) ); }
		internal static void Out64Ex( uint handle, AddressSpace space, long offset, long value ) { CheckNativeVisaStatus( handle, NativeVisa32.viOut64Ex( handle, (ushort)space, (ulong)offset, value ) ); }

		/// <summary>
		/// One signature fits all eight native block moves, so Move can share the pinning code.
		/// </summary>
		private delegate int MoveFunction( uint vi, ushort space, ulong offset, ulong length, IntPtr buffer );

		// Pins the array and hands the element at index to the native block move.
		private static void Move<T>( MoveFunction move, uint handle, AddressSpace space, long offset, long count, T[] buffer, long index ) where T : struct
		{
			// The array is pinned so it cannot move during the native call, and it is released in
			// finally. The start address is base plus index times element size, so a short[] with
			// index 3 starts 6 bytes in. count is in elements.
			VisaUtility.ValidateArrayParameters( buffer, index, count );
			GCHandle pinned = GCHandle.Alloc( buffer, GCHandleType.Pinned );
			try
			{
				IntPtr start = new IntPtr( pinned.AddrOfPinnedObject().ToInt64() + index * Marshal.SizeOf( typeof( T ) ) );
				CheckNativeVisaStatus( handle, move( handle, (ushort)space, (ulong)offset, (ulong)count, start ) );
			}
			finally
			{
				pinned.Free();
			}
		}

		/// <summary>
		/// These allocate a new array of count elements and fill it from element 0.
		/// </summary>
		internal static byte[] MoveIn8Ex( uint handle, AddressSpace space, long offset, long count ) { byte[] b = new byte[count]; MoveIn8Ex( handle, space, offset, count, b, 0 ); return b; }
		internal static short[] MoveIn16Ex( uint handle, AddressSpace space, long offset, long count ) { short[] b = new short[count]; MoveIn16Ex( handle, space, offset, count, b, 0 ); return b; }
		internal static int[] MoveIn32Ex( uint handle, AddressSpace space, long offset, long count ) { int[] b = new int[count]; MoveIn32Ex( handle, space, offset, count, b, 0 ); return b; }
		internal static long[] MoveIn64Ex( uint handle, AddressSpace space, long offset, long count ) { long[] b = new long[count]; MoveIn64Ex( handle, space, offset, count, b, 0 ); return b; }

		internal static void MoveIn8Ex( uint handle, AddressSpace space, long offset, long count, byte[] buffer, long index ) { Move( NativeVisa32.viMoveIn8Ex, handle, space, offset, count, buffer, index ); }
		internal static void MoveIn16Ex( uint handle, AddressSpace space, long offset, long count, short[] buffer, long index ) { Move( NativeVisa32.viMoveIn16Ex, handle, space, offset, count, buffer, index ); }
		internal static void MoveIn32Ex( uint handle, AddressSpace space, long offset, long count, int[] buffer, long index ) { Move( NativeVisa32.viMoveIn32Ex, handle, space, offset, count, buffer, index ); }
		internal static void MoveIn64Ex( uint handle, AddressSpace space, long offset, long count, long[] buffer, long index ) { Move( NativeVisa32.viMoveIn64Ex, handle, space, offset, count, buffer, index ); }

		/// <summary>
		/// These start writing from element 0 of the caller's array.
		/// </summary>
		internal static void MoveOut8Ex( uint handle, AddressSpace space, long offset, long count, byte[] buffer ) { MoveOut8Ex( handle, space, offset, count, buffer, 0 ); }
		internal static void MoveOut16Ex( uint handle, AddressSpace space, long offset, long count, short[] buffer ) { MoveOut16Ex( handle, space, offset, count, buffer, 0 ); }
		internal static void MoveOut32Ex( uint handle, AddressSpace space, long offset, long count, int[] buffer ) { MoveOut32Ex( handle, space, offset, count, buffer, 0 ); }
		internal static void MoveOut64Ex( uint handle, AddressSpace space, long offset, long count, long[] buffer ) { MoveOut64Ex( handle, space, offset, count, buffer, 0 ); }

		internal static void MoveOut8Ex( uint handle, AddressSpace space, long offset, long count, byte[] buffer, long index ) { Move( NativeVisa32.viMoveOut8Ex, handle, space, offset, count, buffer, index ); }
		internal static void MoveOut16Ex( uint handle, AddressSpace space, long offset, long count, short[] buffer, long index ) { Move( NativeVisa32.viMoveOut16Ex, handle, space, offset, count, buffer, index ); }
		internal static void MoveOut32Ex( uint handle, AddressSpace space, long offset, long count, int[] buffer, long index ) { Move( NativeVisa32.viMoveOut32Ex, handle, space, offset, count, buffer, index ); }
		internal static void MoveOut64Ex( uint handle, AddressSpace space, long offset, long count, long[] buffer, long index ) { Move( NativeVisa32.viMoveOut64Ex, handle, space, offset, count, buffer, index ); }

		internal static void MoveEx( uint handle, AddressSpace sourceSpace, long sourceOffset, DataWidth sourceWidth, AddressSpace destinationSpace, long destinationOffset, DataWidth destinationWidth, long sourceCount )
		{
			// The source count is in elements of the source width.
			CheckNativeVisaStatus( handle, NativeVisa32.viMoveEx( handle, (ushort)sourceSpace, (ulong)sourceOffset, (ushort)sourceWidth, (ushort)destinationSpace, (ulong)destinationOffset, (ushort)destinationWidth, (ulong)sourceCount ) );
		}

		internal static IntPtr MapAddressEx( uint handle, AddressSpace space, long offset, int size, bool access, IntPtr suggested )
		{
			IntPtr address;
			// The bool becomes access value 1 or 0. The returned address is what Peek and Poke
			// take, until UnmapAddress.
			CheckNativeVisaStatus( handle, NativeVisa32.viMapAddressEx( handle, (ushort)space, (ulong)offset, (ulong)size, (ushort)( access ? 1 : 0 ), suggested, out address ) );
			return address;
		}

		internal static void UnmapAddress( uint handle ) { CheckNativeVisaStatus( handle, NativeVisa32.viUnmapAddress( handle ) ); }

		/// <summary>
		/// No status check is possible, because the native peek and poke functions return nothing.
		/// </summary>
		internal static byte Peek8( uint handle, IntPtr address ) { byte v; NativeVisa32.viPeek8( handle, address, out v ); return v; }
		internal static short Peek16( uint handle, IntPtr address ) { short v; NativeVisa32.viPeek16( handle, address, out v ); return v; }
		internal static int Peek32( uint handle, IntPtr address ) { int v; NativeVisa32.viPeek32( handle, address, out v ); return v; }
		internal static long Peek64( uint handle, IntPtr address ) { long v; NativeVisa32.viPeek64( handle, address, out v ); return v; }

		internal static void Poke8( uint handle, IntPtr address, byte value ) { NativeVisa32.viPoke8( handle, address, value ); }
		internal static void Poke16( uint handle, IntPtr address, short value ) { NativeVisa32.viPoke16( handle, address, value ); }
		internal static void Poke32( uint handle, IntPtr address, int value ) { NativeVisa32.viPoke32( handle, address, value ); }
		internal static void Poke64( uint handle, IntPtr address, long value ) { NativeVisa32.viPoke64( handle, address, value ); }

		internal static long MemAllocEx( uint handle, long size )
		{
			ulong offset;
			CheckNativeVisaStatus( handle, NativeVisa32.viMemAllocEx( handle, (ulong)size, out offset ) );
			// Returns the offset native code allocated, which MemFreeEx takes back.
			return (long)offset;
		}

		internal static void MemFreeEx( uint handle, long offset ) { CheckNativeVisaStatus( handle, NativeVisa32.viMemFreeEx( handle, (ulong)offset ) ); }

		#endregion

		#region Triggers, signals, VXI and USB

		/// <returns>true if the lines were already mapped (VI_SUCCESS_TRIG_MAPPED).</returns>
		internal static bool MapTrigger( uint handle, TriggerLine source, TriggerLine destination )
		{
			// Mode 0 is always passed. True only for the already-mapped code; plain success gives
			// false.
			return CheckNativeVisaStatus( handle, NativeVisa32.viMapTrigger( handle, (short)source, (short)destination, 0 ) ) == NativeVisa32.StatusSuccessTriggerMapped;
		}

		internal static void UnmapTrigger( uint handle, TriggerLine source, TriggerLine destination )
		{
			CheckNativeVisaStatus( handle, NativeVisa32.viUnmapTrigger( handle, (short)source, (short)destination ) );
		}

		internal static void PxiReserveTriggers( uint handle, short count, short[] buses, short[] lines )
		{
			short failureIndex;
			// The failure index native code reports is discarded, so on error only the exception's
			// status is available.
			CheckNativeVisaStatus( handle, NativeVisa32.viPxiReserveTriggers( handle, count, buses, lines, out failureIndex ) );
		}

		/// <summary>
		/// VISA has no unreserve call: a PXI backplane session releases a line by asserting the
		/// unreserve protocol on the line named by the trigger id on the bus named as trigger source.
		/// </summary>
		internal static void PxiUnreserveTrigger( uint handle, short bus, short line )
		{
			// Both attributes must be set before the assert, because the unreserve assert acts on
			// them. They remain set on the session afterwards.
			SetInt16( handle, AttributePxiSourceTriggerBus, bus );
			SetInt16( handle, AttributeTriggerId, line );
			AssertTrigger( handle, TriggerProtocolUnreserve );
		}

		internal static void AssertIntrSignal( uint handle, short mode, int statusId )
		{
			CheckNativeVisaStatus( handle, NativeVisa32.viAssertIntrSignal( handle, mode, unchecked( (uint)statusId ) ) );
		}

		internal static void AssertUtilSignal( uint handle, VxiUtilitySignal signal )
		{
			CheckNativeVisaStatus( handle, NativeVisa32.viAssertUtilSignal( handle, (ushort)signal ) );
		}

		internal static int VxiCommandQuery( uint handle, VxiCommandMode mode, int command )
		{
			uint response;
			CheckNativeVisaStatus( handle, NativeVisa32.viVxiCommandQuery( handle, (ushort)mode, unchecked( (uint)command ), out response ) );
			// The unsigned response is returned with its bit pattern kept.
			return unchecked( (int)response );
		}

		internal static byte[] UsbControlIn( uint handle, short requestType, short request, short value, short index, short length )
		{
			// The short length is read as unsigned, so -1 allocates 65535 bytes. The result is
			// trimmed to returnCount, so length 18 with 12 bytes returned gives a 12-byte array.
			byte[] buffer = new byte[(ushort)length];
			ushort returnCount;
			CheckNativeVisaStatus( handle, NativeVisa32.viUsbControlIn( handle, requestType, request, (ushort)value, (ushort)index, (ushort)length, buffer, out returnCount ) );
			Array.Resize( ref buffer, returnCount );
			return buffer;
		}

		internal static void UsbControlOut( uint handle, short requestType, short request, short value, short index, byte[] data )
		{
			// The length sent is data.Length, so a null array throws before native code is
			// reached.
			CheckNativeVisaStatus( handle, NativeVisa32.viUsbControlOut( handle, requestType, request, (ushort)value, (ushort)index, (ushort)data.Length, data ) );
		}

		#endregion
	}
}
