/*
 * Maps a region of an address space on the session's device and offers byte-offset reads and
 * writes of 8, 16, 32 and 64 bits into it. The constructor records the session, space and size and
 * gets the base address from NativeWrapper.MapAddressEx. Every Peek and Poke adds its offset to
 * that base and calls NativeWrapper with the session's handle. Disposal unmaps through the same
 * handle once, under a lock, and afterwards every access throws ObjectDisposedException. The
 * owning session must stay open while the map is used.
 */
using System;
using System.Runtime.InteropServices;

using Ivi.Visa;

namespace Keysight.Visa
{
    internal class MemoryMap : IMemoryMap
    {
        /// <summary>
        /// Value returned by MapAddressEx. All Peek and Poke addresses are computed from it.
        /// </summary>
        private IntPtr _baseAddress;
        /// <summary>
        /// The session that owns the mapping. Its InternalHandle is used for every access and for
        /// the unmap in Dispose.
        /// </summary>
        private VisaSession _visaSession = null;

        private MemoryMap()
        {
        }

        internal MemoryMap(VisaSession session, AddressSpace space, long offset, long size)
        {
            IsDisposedSyncRoot = new Object();
            IsDisposed = false;

            _visaSession = session;
            AddressSpace = space;
            Size = size;
            // Size is stored as given, but the native call needs an Int32. The checked cast throws
            // OverflowException for anything above Int32.MaxValue, for example 3,000,000,000
            // bytes, before any mapping is made.
            _baseAddress = NativeWrapper.MapAddressEx(session.InternalHandle, space, offset, checked((Int32)size), false, IntPtr.Zero);
        }
        
        /// <summary>
        /// Releases the unmanaged resources allocated by the System.Runtime.InteropServices.HandleRef 
        /// used by the System.Runtime.InteropServices.SafeHandle class and optionally releases 
        /// the managed resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the unmanaged resources allocated by the System.Runtime.InteropServices.HandleRef 
        /// used by the System.Runtime.InteropServices.SafeHandle class and optionally releases 
        /// the managed resources.
        /// </summary>
        /// <param name="disposing">
        /// If disposing equals true, the method was invoked directly or indirectly and managed resources 
        /// can be disposed. If disposing equals false, the method was invoked by the runtime from inside 
        /// the finalizer, do not reference other objects, as these objects might have been finalized already.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // The lock and flag together mean repeated or concurrent Dispose calls unmap only
            // once.
            lock (IsDisposedSyncRoot)
            {
                if (IsDisposed)
                {
                    // already disposed
                    return;
                }

                if (disposing)
                {
                    // managed objects
                    // nothing to do
                }

                // unmanaged resources

                NativeWrapper.UnmapAddress(_visaSession.InternalHandle);

                // The flag is set after the unmap returns. If the unmap throws, the flag stays
                // false and a later Dispose tries again.
                IsDisposed = true;
            }
        }

        /// <summary>
        /// Ensures the session is not disposed when invoked by methods and properties.
        /// </summary>
        internal void CheckDisposed()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the object was already disposed.
        /// </summary>
        private bool IsDisposed { get; set; }

        /// <summary>
        /// Gets a synchronization object for thread safety in the Dispose(bool) method.
        /// </summary>
        private object IsDisposedSyncRoot { get; set; }

        /// <summary>
        /// Gets the AddressSpace for which this memory map was made for.
        /// </summary>
        public AddressSpace AddressSpace
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the virtual address (base address) to real address space.
        /// </summary>
        public Int64 BaseAddress
        {
            get
            {
                // The native pointer is widened to Int64. For example, a base of 0x2000 is
                // reported as 8192.
                return ((Int64)_baseAddress);
            }
        }

        /// <summary>
        /// Gets the size of the mapped memory.
        /// </summary>
        public Int64 Size
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the virtual address (base address) to program address space.
        /// </summary>
        public IntPtr VirtualAddress
        {
            get
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Reads a value from the mapped memory at the specified offset.
        /// </summary>
        /// <param name="offset">Offset (in bytes) from the base address of the mapped memory.</param>
        /// <returns>Data read from the offset.</returns>
        public Byte Peek8(Int64 offset)
        {
            CheckDisposed();
            // The address is the base plus the offset in bytes: base 0x1000 with offset 0x10 reads
            // at 0x1010. The offset is used as given, so callers keep it within 0 to Size minus
            // the access width (1, 2, 4 or 8 bytes). The wider Peek methods form addresses the
            // same way.
            return NativeWrapper.Peek8(_visaSession.InternalHandle, new IntPtr(((Int64)_baseAddress) + offset));
        }

        public Int16 Peek16(Int64 offset)
        {
            CheckDisposed();
            return NativeWrapper.Peek16(_visaSession.InternalHandle, new IntPtr(((Int64)_baseAddress) + offset));
        }

        public Int32 Peek32(Int64 offset)
        {
            CheckDisposed();
            return NativeWrapper.Peek32(_visaSession.InternalHandle, new IntPtr(((Int64)_baseAddress) + offset));
        }

        public Int64 Peek64(Int64 offset)
        {
            CheckDisposed();
            return NativeWrapper.Peek64(_visaSession.InternalHandle, new IntPtr(((Int64)_baseAddress) + offset));
        }

        /// <summary>
        /// Writes a value to the mapped memory at the specified offset.
        /// </summary>
        /// <param name="offset">Offset (in bytes) from the base address of the mapped memory.</param>
        /// <param name="value">The data to be written at the specified offset.</param>
        public void Poke8(Int64 offset, Byte value)
        {
            CheckDisposed();
            // Writes go through the session handle to the same base-plus-offset address that a
            // Peek with that offset would read. Each Poke checks disposal first.
            NativeWrapper.Poke8(_visaSession.InternalHandle, new IntPtr(((Int64)_baseAddress) + offset), value);
        }

        public void Poke16(Int64 offset, Int16 value)
        {
            CheckDisposed();
            NativeWrapper.Poke16(_visaSession.InternalHandle, new IntPtr(((Int64)_baseAddress) + offset), value);
        }

        public void Poke32(Int64 offset, Int32 value)
        {
            CheckDisposed();
            NativeWrapper.Poke32(_visaSession.InternalHandle, new IntPtr(((Int64)_baseAddress) + offset), value);
        }

        public void Poke64(Int64 offset, Int64 value)
        {
            CheckDisposed();
            NativeWrapper.Poke64(_visaSession.InternalHandle, new IntPtr(((Int64)_baseAddress) + offset), value);
        }
    }

} //Namespace Keysight.Visa
