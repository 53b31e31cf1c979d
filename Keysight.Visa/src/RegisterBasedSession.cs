/*
 * Base class for sessions that reach device memory by address. It offers single reads and writes
 * of 8 to 64 bits, block moves into and out of arrays, and memory mapping. Each operation calls
 * CheckDisposed and then passes the session's InternalHandle, the address space and the offset to
 * the matching NativeWrapper call. AllowDma and the two increment properties read and write native
 * attributes through _native. Block moves come in two shapes: one returns or sends a whole array,
 * and the other works on a slice given by index and count. The slice shape validates its arguments
 * first and skips the native call when count is zero.
 */
namespace Keysight.Visa
{
    using System;
    using Ivi.Visa;

    /// <summary>
    /// Abstract. A derived class picks the SessionType that is passed to VisaSession along with the
    /// resource name, access modes and timeout.
    /// </summary>
    public abstract class RegisterBasedSession : VisaSession, IRegisterBasedSession, IVisaSession, IDisposable
    {
        protected RegisterBasedSession(SessionType sessionType, string resourceName, AccessModes accessModes, int timeoutMilliseconds) : base(sessionType, resourceName, accessModes, timeoutMilliseconds)
        {
        }

        protected RegisterBasedSession(SessionType sessionType, string resourceName, AccessModes accessModes, TimeSpan timeout) : base(sessionType, resourceName, accessModes, timeout)
        {
        }

        public bool AllowDma
        {
            get => 
                this._native.GetAttributeBoolean(KeysightAttributeBoolean.AllowDma);
            set
            {
                this._native.SetAttributeBoolean(KeysightAttributeBoolean.AllowDma, value);
            }
        }

        /// <summary>
        /// DestinationIncrement and SourceIncrement read and write their native attributes on every
        /// access. No copy is kept in this class, so the getter returns whatever the native layer
        /// currently holds.
        /// </summary>
        public int DestinationIncrement
        {
            get => 
                this._native.GetAttributeInt32(KeysightAttributeInt32.DestinationIncrement);
            set
            {
                this._native.SetAttributeInt32(KeysightAttributeInt32.DestinationIncrement, value);
            }
        }

        public int SourceIncrement
        {
            get => 
                this._native.GetAttributeInt32(KeysightAttributeInt32.SourceIncrement);
            set
            {
                this._native.SetAttributeInt32(KeysightAttributeInt32.SourceIncrement, value);
            }
        }

        /// <summary>
        /// The disposal check runs before the MemoryMap is built, so a disposed session throws
        /// instead of returning a map. The new map keeps a reference to this session along with the
        /// space, offset and size.
        /// </summary>
        public IMemoryMap MapAddress(AddressSpace space, long offset, long size)
        {
            base.CheckDisposed();
            return new MemoryMap(this, space, offset, size);
        }

        /// <summary>
        /// Reads one value at sourceOffset in the given address space. In16, In32 and In64 follow
        /// the same pattern and differ only in width and return type.
        /// </summary>
        public byte In8(AddressSpace space, long sourceOffset)
        {
            base.CheckDisposed();
            return NativeWrapper.In8Ex(base.InternalHandle, space, sourceOffset);
        }

        public short In16(AddressSpace space, long sourceOffset)
        {
            base.CheckDisposed();
            return NativeWrapper.In16Ex(base.InternalHandle, space, sourceOffset);
        }

        public int In32(AddressSpace space, long sourceOffset)
        {
            base.CheckDisposed();
            return NativeWrapper.In32Ex(base.InternalHandle, space, sourceOffset);
        }

        public long In64(AddressSpace space, long sourceOffset)
        {
            base.CheckDisposed();
            return NativeWrapper.In64Ex(base.InternalHandle, space, sourceOffset);
        }

        /// <summary>
        /// Writes one value at destinationOffset. This class does no range checking on offsets;
        /// they pass straight to the native layer. The 16-, 32- and 64-bit forms differ only in the
        /// value type.
        /// </summary>
        public void Out8(AddressSpace space, long destinationOffset, byte value)
        {
            base.CheckDisposed();
            NativeWrapper.Out8Ex(base.InternalHandle, space, destinationOffset, value);
        }

        public void Out16(AddressSpace space, long destinationOffset, short value)
        {
            base.CheckDisposed();
            NativeWrapper.Out16Ex(base.InternalHandle, space, destinationOffset, value);
        }

        public void Out32(AddressSpace space, long destinationOffset, int value)
        {
            base.CheckDisposed();
            NativeWrapper.Out32Ex(base.InternalHandle, space, destinationOffset, value);
        }

        public void Out64(AddressSpace space, long destinationOffset, long value)
        {
            base.CheckDisposed();
            NativeWrapper.Out64Ex(base.InternalHandle, space, destinationOffset, value);
        }

        /// <summary>
        /// The returning overloads leave the allocation and sizing of the result array to
        /// NativeWrapper, based on count. The class does no argument validation before the disposal
        /// check.
        /// </summary>
        public byte[] MoveIn8(AddressSpace space, long sourceOffset, long count)
        {
            base.CheckDisposed();
            return NativeWrapper.MoveIn8Ex(base.InternalHandle, space, sourceOffset, count);
        }

        /// <summary>
        /// Fills destinationBuffer starting at destinationIndex. ValidateArrayParameters runs
        /// before CheckDisposed, so any argument error it reports takes precedence over the
        /// disposed check. With count 0 both checks still run, but the native call is skipped; for
        /// example, MoveIn8(space, 16, 0, buf, 5) only validates and returns.
        /// </summary>
        public void MoveIn8(AddressSpace space, long sourceOffset, long count, byte[] destinationBuffer, long destinationIndex)
        {
            VisaUtility.ValidateArrayParameters<byte>(destinationBuffer, destinationIndex, count);
            base.CheckDisposed();
            if (count != 0L)
            {
                NativeWrapper.MoveIn8Ex(base.InternalHandle, space, sourceOffset, count, destinationBuffer, destinationIndex);
            }
        }

        /// <summary>
        /// The 16-, 32- and 64-bit MoveIn pairs below mirror the 8-bit pair exactly. Only the
        /// element type passed to the validator and to NativeWrapper changes.
        /// </summary>
        public short[] MoveIn16(AddressSpace space, long sourceOffset, long count)
        {
            base.CheckDisposed();
            return NativeWrapper.MoveIn16Ex(base.InternalHandle, space, sourceOffset, count);
        }

        public void MoveIn16(AddressSpace space, long sourceOffset, long count, short[] destinationBuffer, long destinationIndex)
        {
            VisaUtility.ValidateArrayParameters<short>(destinationBuffer, destinationIndex, count);
            base.CheckDisposed();
            if (count != 0L)
            {
                NativeWrapper.MoveIn16Ex(base.InternalHandle, space, sourceOffset, count, destinationBuffer, destinationIndex);
            }
        }

        public int[] MoveIn32(AddressSpace space, long sourceOffset, long count)
        {
            base.CheckDisposed();
            return NativeWrapper.MoveIn32Ex(base.InternalHandle, space, sourceOffset, count);
        }

        public void MoveIn32(AddressSpace space, long sourceOffset, long count, int[] destinationBuffer, long destinationIndex)
        {
            VisaUtility.ValidateArrayParameters<int>(destinationBuffer, destinationIndex, count);
            base.CheckDisposed();
            if (count != 0L)
            {
                NativeWrapper.MoveIn32Ex(base.InternalHandle, space, sourceOffset, count, destinationBuffer, destinationIndex);
            }
        }

        public long[] MoveIn64(AddressSpace space, long sourceOffset, long count)
        {
            base.CheckDisposed();
            return NativeWrapper.MoveIn64Ex(base.InternalHandle, space, sourceOffset, count);
        }

        public void MoveIn64(AddressSpace space, long sourceOffset, long count, long[] destinationBuffer, long destinationIndex)
        {
            VisaUtility.ValidateArrayParameters<long>(destinationBuffer, destinationIndex, count);
            base.CheckDisposed();
            if (count != 0L)
            {
                NativeWrapper.MoveIn64Ex(base.InternalHandle, space, sourceOffset, count, destinationBuffer, destinationIndex);
            }
        }

        /// <summary>
        /// No validator runs for this whole-array overload, so null is rejected explicitly. The
        /// array length becomes the count, which means an empty array still reaches the native call
        /// with count 0. The slice overload, by contrast, returns early when count is 0.
        /// </summary>
        public void MoveOut8(AddressSpace space, long destinationOffset, byte[] sourceBuffer)
        {
            if (sourceBuffer == null)
            {
                throw new ArgumentNullException("sourceBuffer");
            }
            base.CheckDisposed();
            NativeWrapper.MoveOut8Ex(base.InternalHandle, space, destinationOffset, (long) sourceBuffer.Length, sourceBuffer);
        }

        /// <summary>
        /// Sends count elements, starting at sourceBuffer[sourceIndex], to destinationOffset.
        /// Validation comes first, then the disposal check, and a zero count skips the native call.
        /// </summary>
        public void MoveOut8(AddressSpace space, long destinationOffset, byte[] sourceBuffer, long sourceIndex, long count)
        {
            VisaUtility.ValidateArrayParameters<byte>(sourceBuffer, sourceIndex, count);
            base.CheckDisposed();
            if (count != 0L)
            {
                NativeWrapper.MoveOut8Ex(base.InternalHandle, space, destinationOffset, count, sourceBuffer, sourceIndex);
            }
        }

        /// <summary>
        /// The 16-, 32- and 64-bit MoveOut overloads repeat the 8-bit pair. Each applies the same
        /// null check and array-length count to the whole-array form and the same validation and
        /// zero-count skip to the slice form.
        /// </summary>
        public void MoveOut16(AddressSpace space, long destinationOffset, short[] sourceBuffer)
        {
            if (sourceBuffer == null)
            {
                throw new ArgumentNullException("sourceBuffer");
            }
            base.CheckDisposed();
            NativeWrapper.MoveOut16Ex(base.InternalHandle, space, destinationOffset, (long) sourceBuffer.Length, sourceBuffer);
        }

        public void MoveOut16(AddressSpace space, long destinationOffset, short[] sourceBuffer, long sourceIndex, long count)
        {
            VisaUtility.ValidateArrayParameters<short>(sourceBuffer, sourceIndex, count);
            base.CheckDisposed();
            if (count != 0L)
            {
                NativeWrapper.MoveOut16Ex(base.InternalHandle, space, destinationOffset, count, sourceBuffer, sourceIndex);
            }
        }

        public void MoveOut32(AddressSpace space, long destinationOffset, int[] sourceBuffer)
        {
            if (sourceBuffer == null)
            {
                throw new ArgumentNullException("sourceBuffer");
            }
            base.CheckDisposed();
            NativeWrapper.MoveOut32Ex(base.InternalHandle, space, destinationOffset, (long) sourceBuffer.Length, sourceBuffer);
        }

        public void MoveOut32(AddressSpace space, long destinationOffset, int[] sourceBuffer, long sourceIndex, long count)
        {
            VisaUtility.ValidateArrayParameters<int>(sourceBuffer, sourceIndex, count);
            base.CheckDisposed();
            if (count != 0L)
            {
                NativeWrapper.MoveOut32Ex(base.InternalHandle, space, destinationOffset, count, sourceBuffer, sourceIndex);
            }
        }

        public void MoveOut64(AddressSpace space, long destinationOffset, long[] sourceBuffer)
        {
            if (sourceBuffer == null)
            {
                throw new ArgumentNullException("sourceBuffer");
            }
            base.CheckDisposed();
            NativeWrapper.MoveOut64Ex(base.InternalHandle, space, destinationOffset, (long) sourceBuffer.Length, sourceBuffer);
        }

        public void MoveOut64(AddressSpace space, long destinationOffset, long[] sourceBuffer, long sourceIndex, long count)
        {
            VisaUtility.ValidateArrayParameters<long>(sourceBuffer, sourceIndex, count);
            base.CheckDisposed();
            if (count != 0L)
            {
                NativeWrapper.MoveOut64Ex(base.InternalHandle, space, destinationOffset, count, sourceBuffer, sourceIndex);
            }
        }
    }
}
