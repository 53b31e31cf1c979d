using System;

using Ivi.Visa;

namespace Keysight.Visa
{
	/// <summary>
	/// Provides the session for devices that have shared memory accessible over the backplane.
	/// </summary>
	public sealed class PxiMemorySession : RegisterBasedSession, IPxiMemorySession
	{
		/// <summary>
		/// Initializes a new instance of the PxiMemorySession class with the specified resource name. 
		/// Access mode parameter is set to the default value and the session sets its timeout 
		/// value to the default.
		/// </summary>
		/// <param name="resourceName">
		/// The resource name is the string descriptor to the VISA service (i.e. "PXI0::3::INSTR").
		/// </param>
		public PxiMemorySession(string resourceName) : 
			base(SessionType.PxiMemorySession, resourceName, Ivi.Visa.AccessModes.None, 
				-1) 
		{ }
		
		/// <summary>
		/// Initializes a new instance of the PxiMemorySession class with the specified resource 
		/// name, access mode, and timeout value.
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
		public PxiMemorySession(string resourceName, AccessModes accessModes, TimeSpan timeout) : 
			base(SessionType.PxiMemorySession, resourceName, accessModes, timeout) 
		{ }
		
		/// <summary>
		/// Initializes a new instance of the PxiMemorySession class with the specified resource 
		/// name, access mode, and timeout value.
		/// </summary>
		/// <param name="resourceName">
		/// The resource name is the string descriptor to the VISA service (i.e. "PXI0::3::INSTR").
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
		public PxiMemorySession(string resourceName, AccessModes accessModes, 
			int timeoutMilliseconds) : 
			base(SessionType.PxiMemorySession, resourceName, accessModes, timeoutMilliseconds) 
		{ }
		
		#region IPxiMemorySession Members

		/// <summary>
		/// Allocates a block of the shared memory.
		/// </summary>
		/// <param name="size">
		/// Number of bytes of shared memory to allocate.
		/// </param>
		/// <returns>The allocated offset in the shared memory.</returns>
		public long MemoryAllocate(long size)
		{
			CheckDisposed();
			return NativeWrapper.MemAllocEx(InternalHandle, size);
		}

		/// <summary>
		/// Allocates a block of the shared memory, optionally within a 32-bit region. 
		/// This overload is not supported and always throws.
		/// </summary>
		/// <param name="size">The size, in bytes, of the memory to allocate.</param>
		/// <param name="require32BitRegion">
		/// Determines if a 32-bit window in shared memory is required.
		/// </param>
		/// <returns>Offset within the shared memory.</returns>
		public long MemoryAllocate(long size, bool require32BitRegion)
		{
			throw new InvalidOperationException("require32BitRegion is not yet supported by Keysight VISA.NET.");
		}
		
		/// <summary>
		/// Frees shared memory that was previously allocated with <see cref="MemoryAllocate(Int64)"/>.
		/// </summary>
		/// <param name="offset">Offset of memory returned by <see cref="MemoryAllocate(Int64)"/>.</param>
		public void MemoryFree(long offset)
		{
			CheckDisposed();
			NativeWrapper.MemFreeEx(InternalHandle, offset);
		}
		
		#endregion		
	}
}
