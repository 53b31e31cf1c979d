/*
 * Declares the native VISA entry points as platform-invoke externs, with the status codes,
 * event-context attribute ids and event mechanism values that NativeWrapper compares against.
 * Every function returns the raw VISA status as an int, except the peek and poke calls, which
 * return nothing. Sessions, contexts and resource managers all travel as uint handles. Text that
 * native code fills in goes into caller-sized StringBuilder buffers. Checking the statuses is left
 * to NativeWrapper, so calling these directly skips its error handling.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Keysight.Visa
{
	/// <summary>
	/// P/Invoke declarations of the native VISA library (VPP-4.3.2 signatures; ViSession and ViAttr are
	/// 32-bit unsigned, ViAttrState and ViAddr pointer sized, ViBusAddress64/ViBusSize 64-bit).
	/// Under Mono the library name is mapped by Keysight.Visa.dll.config.
	/// </summary>
	internal static class NativeVisa32
	{
		/// <summary>
		/// Every extern binds to this one name, so changing it redirects all declarations at once.
		/// </summary>
		private const string Library = "visa32";

		/// <summary>
		/// Zero is plain success, and the other constants here are positive completion codes.
		/// NativeWrapper throws only on negative statuses, so these reach the callers that compare
		/// against them: Read maps the termination and maximum-count codes, WaitOnEvent the queue
		/// code, ReadAsync and WriteAsync the sync code, and MapTrigger the trigger-mapped code.
		/// </summary>
		internal const int StatusSuccess = 0;
		internal const int StatusSuccessQueueNotEmpty = 0x3FFF0080;
		internal const int StatusSuccessSync = 0x3FFF009B;
		internal const int StatusSuccessTriggerMapped = 0x3FFF007E;
		internal const int StatusSuccessTerminationCharacter = 0x3FFF0005;
		internal const int StatusSuccessMaximumCount = 0x3FFF0006;

		/// <summary>
		/// Attribute ids read from an event context rather than a session. They are int, so callers
		/// pass them through NativeWrapper's int-taking getters, which cast them to uint.
		/// CreateUsbInterruptEventArgs reads AttributeStatus.
		/// </summary>
		internal const int AttributeIoAsyncJobId = 0x3FFF4006;
		internal const int AttributeStatus = 0x3FFF4025;
		internal const int AttributeReturnCount = 0x3FFF4026;
		internal const int AttributeReturnCount64 = 0x3FFF4028;
		internal const int AttributeEventType = 0x3FFF4010;

		/// <summary>
		/// Mechanism argument for viEnableEvent, viDisableEvent and viDiscardEvents. NativeWrapper
		/// picks Handler when its useHandler flag is true and Queue otherwise.
		/// </summary>
		internal const ushort Queue = 1;
		internal const ushort Handler = 2;

		/// <summary>
		/// Native VISA calls back through this signature, and it returns a status. The calling
		/// convention must match the one native code uses, or the stack is left unbalanced on
		/// 32-bit Windows. A delegate passed to viInstallHandler has to stay reachable until it is
		/// uninstalled, which VisaIOEventAdapter does by keeping it in a field.
		/// </summary>
		[UnmanagedFunctionPointer( CallingConvention.StdCall )]
		internal delegate int EventHandler( uint vi, uint eventType, uint context, IntPtr userHandle );

		/// <summary>
		/// viOpenDefaultRM yields the resource-manager session that viOpen and viParseRsrcEx take
		/// as their first argument.
		/// </summary>
		[DllImport( Library )] internal static extern int viOpenDefaultRM( out uint sesn );
		[DllImport( Library )] internal static extern int viOpen( uint sesn, string name, uint mode, uint timeout, out uint vi );
		[DllImport( Library )] internal static extern int viClose( uint vi );
		/// <summary>
		/// The three StringBuilders receive text from native code, so each must already have
		/// capacity when passed. NativeWrapper sizes them to its BufferLength.
		/// </summary>
		[DllImport( Library )] internal static extern int viParseRsrcEx( uint sesn, string name, out ushort intfType, out ushort intfNum, StringBuilder rsrcClass, StringBuilder expandedUnaliasedName, StringBuilder aliasIfExists );
		[DllImport( Library )] internal static extern int viStatusDesc( uint vi, int status, StringBuilder desc );

		/// <summary>
		/// The out type picks how many bytes native code writes, so the overload chosen must match
		/// the attribute's native width. The byte[] form receives strings and USB interrupt data
		/// into a buffer the caller sized.
		/// </summary>
		[DllImport( Library )] internal static extern int viGetAttribute( uint vi, uint attribute, out byte value );
		[DllImport( Library )] internal static extern int viGetAttribute( uint vi, uint attribute, out short value );
		[DllImport( Library )] internal static extern int viGetAttribute( uint vi, uint attribute, out int value );
		[DllImport( Library )] internal static extern int viGetAttribute( uint vi, uint attribute, out long value );
		[DllImport( Library )] internal static extern int viGetAttribute( uint vi, uint attribute, [Out] byte[] value );
		/// <summary>
		/// viSetAttribute takes its value by value as a pointer-sized integer. Integer attributes
		/// are therefore packed into an IntPtr, and string attributes pass the address of ANSI
		/// text.
		/// </summary>
		[DllImport( Library )] internal static extern int viSetAttribute( uint vi, uint attribute, IntPtr value );

		[DllImport( Library )] internal static extern int viEnableEvent( uint vi, uint eventType, ushort mechanism, uint context );
		[DllImport( Library )] internal static extern int viDisableEvent( uint vi, uint eventType, ushort mechanism );
		[DllImport( Library )] internal static extern int viDiscardEvents( uint vi, uint eventType, ushort mechanism );
		[DllImport( Library )] internal static extern int viWaitOnEvent( uint vi, uint inEventType, uint timeout, out uint outEventType, out uint outContext );
		/// <summary>
		/// The delegate is marshalled to a function pointer. viUninstallHandler must get the same
		/// delegate and user handle for the native side to find the installation.
		/// </summary>
		[DllImport( Library )] internal static extern int viInstallHandler( uint vi, uint eventType, EventHandler handler, IntPtr userHandle );
		[DllImport( Library )] internal static extern int viUninstallHandler( uint vi, uint eventType, EventHandler handler, IntPtr userHandle );

		/// <summary>
		/// accessKey receives the key native code generates. NativeWrapper passes a buffer only for
		/// shared locks and null otherwise.
		/// </summary>
		[DllImport( Library )] internal static extern int viLock( uint vi, uint lockType, uint timeout, string requestedKey, StringBuilder accessKey );
		[DllImport( Library )] internal static extern int viUnlock( uint vi );

		/// <summary>
		/// Raw byte pointers: the caller must own or pin the memory for the length of the call, and
		/// count is the byte count available there.
		/// </summary>
		[DllImport( Library )] internal static extern unsafe int viRead( uint vi, byte* buffer, uint count, out uint returnCount );
		[DllImport( Library )] internal static extern unsafe int viWrite( uint vi, byte* buffer, uint count, out uint returnCount );
		/// <summary>
		/// The asynchronous forms return before the transfer finishes, so the buffer must stay
		/// valid until the job identified by jobId completes or is terminated.
		/// </summary>
		[DllImport( Library )] internal static extern int viReadAsync( uint vi, IntPtr buffer, uint count, out uint jobId );
		[DllImport( Library )] internal static extern int viWriteAsync( uint vi, IntPtr buffer, uint count, out uint jobId );
		[DllImport( Library )] internal static extern int viTerminate( uint vi, ushort degree, uint jobId );
		[DllImport( Library )] internal static extern int viReadSTB( uint vi, out ushort status );
		[DllImport( Library )] internal static extern int viClear( uint vi );
		[DllImport( Library )] internal static extern int viAssertTrigger( uint vi, ushort protocol );
		[DllImport( Library )] internal static extern int viFlush( uint vi, ushort mask );
		[DllImport( Library )] internal static extern int viSetBuf( uint vi, ushort mask, uint size );

		/// <summary>
		/// GPIB bus-level control. Command bytes go out as a managed array marshalled for the call.
		/// </summary>
		[DllImport( Library )] internal static extern int viGpibCommand( uint vi, byte[] command, uint count, out uint returnCount );
		[DllImport( Library )] internal static extern int viGpibControlATN( uint vi, ushort mode );
		[DllImport( Library )] internal static extern int viGpibControlREN( uint vi, ushort mode );
		[DllImport( Library )] internal static extern int viGpibPassControl( uint vi, ushort primaryAddress, ushort secondaryAddress );
		[DllImport( Library )] internal static extern int viGpibSendIFC( uint vi );

		/// <summary>
		/// Register access with 64-bit offsets. The ushort space argument selects the address
		/// space.
		/// </summary>
		[DllImport( Library )] internal static extern int viIn8Ex( uint vi, ushort space, ulong offset, out byte value );
		[DllImport( Library )] internal static extern int viIn16Ex( uint vi, ushort space, ulong offset, out short value );
		[DllImport( Library )] internal static extern int viIn32Ex( uint vi, ushort space, ulong offset, out int value );
		[DllImport( Library )] internal static extern int viIn64Ex( uint vi, ushort space, ulong offset, out long value );
		[DllImport( Library )] internal static extern int viOut8Ex( uint vi, ushort space, ulong offset, byte value );
		[DllImport( Library )] internal static extern int viOut16Ex( uint vi, ushort space, ulong offset, short value );
		[DllImport( Library )] internal static extern int viOut32Ex( uint vi, ushort space, ulong offset, int value );
		[DllImport( Library )] internal static extern int viOut64Ex( uint vi, ushort space, ulong offset, long value );
		/// <summary>
		/// Block moves take length in elements of the function's width, not bytes, starting at
		/// buffer.
		/// </summary>
		[DllImport( Library )] internal static extern int viMoveIn8Ex( uint vi, ushort space, ulong offset, ulong length, IntPtr buffer );
		[DllImport( Library )] internal static extern int viMoveIn16Ex( uint vi, ushort space, ulong offset, ulong length, IntPtr buffer );
		[DllImport( Library )] internal static extern int viMoveIn32Ex( uint vi, ushort space, ulong offset, ulong length, IntPtr buffer );
		[DllImport( Library )] internal static extern int viMoveIn64Ex( uint vi, ushort space, ulong offset, ulong length, IntPtr buffer );
		[DllImport( Library )] internal static extern int viMoveOut8Ex( uint vi, ushort space, ulong offset, ulong length, IntPtr buffer );
		[DllImport( Library )] internal static extern int viMoveOut16Ex( uint vi, ushort space, ulong offset, ulong length, IntPtr buffer );
		[DllImport( Library )] internal static extern int viMoveOut32Ex( uint vi, ushort space, ulong offset, ulong length, IntPtr buffer );
		[DllImport( Library )] internal static extern int viMoveOut64Ex( uint vi, ushort space, ulong offset, ulong length, IntPtr buffer );
		[DllImport( Library )] internal static extern int viMoveEx( uint vi, ushort sourceSpace, ulong sourceOffset, ushort sourceWidth, ushort destinationSpace, ulong destinationOffset, ushort destinationWidth, ulong sourceLength );

		[DllImport( Library )] internal static extern int viMapAddressEx( uint vi, ushort space, ulong offset, ulong size, ushort access, IntPtr suggested, out IntPtr address );
		[DllImport( Library )] internal static extern int viUnmapAddress( uint vi );
		/// <summary>
		/// Peek and poke return no status, so nothing can report their failure.
		/// </summary>
		[DllImport( Library )] internal static extern void viPeek8( uint vi, IntPtr address, out byte value );
		[DllImport( Library )] internal static extern void viPeek16( uint vi, IntPtr address, out short value );
		[DllImport( Library )] internal static extern void viPeek32( uint vi, IntPtr address, out int value );
		[DllImport( Library )] internal static extern void viPeek64( uint vi, IntPtr address, out long value );
		[DllImport( Library )] internal static extern void viPoke8( uint vi, IntPtr address, byte value );
		[DllImport( Library )] internal static extern void viPoke16( uint vi, IntPtr address, short value );
		[DllImport( Library )] internal static extern void viPoke32( uint vi, IntPtr address, int value );
		[DllImport( Library )] internal static extern void viPoke64( uint vi, IntPtr address, long value );
		[DllImport( Library )] internal static extern int viMemAllocEx( uint vi, ulong size, out ulong offset );
		[DllImport( Library )] internal static extern int viMemFreeEx( uint vi, ulong offset );

		/// <summary>
		/// Trigger routing, PXI trigger reservation, VXI signals and USB control transfers. In
		/// viUsbControlIn the [Out] buffer is filled and returnCount gives how much of it holds
		/// data.
		/// </summary>
		[DllImport( Library )] internal static extern int viMapTrigger( uint vi, short triggerSource, short triggerDestination, ushort mode );
		[DllImport( Library )] internal static extern int viUnmapTrigger( uint vi, short triggerSource, short triggerDestination );
		[DllImport( Library )] internal static extern int viPxiReserveTriggers( uint vi, short count, short[] triggerBuses, short[] triggerLines, out short failureIndex );
		[DllImport( Library )] internal static extern int viAssertIntrSignal( uint vi, short mode, uint statusId );
		[DllImport( Library )] internal static extern int viAssertUtilSignal( uint vi, ushort line );
		[DllImport( Library )] internal static extern int viVxiCommandQuery( uint vi, ushort mode, uint command, out uint response );
		[DllImport( Library )] internal static extern int viUsbControlIn( uint vi, short requestType, short request, ushort value, ushort index, ushort length, [Out] byte[] buffer, out ushort returnCount );
		[DllImport( Library )] internal static extern int viUsbControlOut( uint vi, short requestType, short request, ushort value, ushort index, ushort length, byte[] buffer );
	}
}
