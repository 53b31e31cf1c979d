/*
 * LxiByteStream declares reads and writes over both managed arrays and raw pointers, and
 * LxiMemoryStream implements them over an unmanaged block given as a pointer and a length. One
 * position cursor advances with every read and write. Reads return fewer bytes near the end, while
 * a write that would pass the end throws IOException without copying. Block copies go through the
 * C runtime memcpy, and the stream neither allocates nor frees the block, so the memory must stay
 * valid while the stream is used.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// Combines the Stream with a minimal unsafe API
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "It essentially a simplified MemoryStream targeted toward unsafe arguments")]
    abstract class LxiByteStream
    {
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId="0#", Justification="This is the best mechanism for this method.")]
        public abstract int Read([In, Out] byte[] buffer, int offset, int count);

        public abstract int ReadByte();

        public abstract unsafe int Read(byte* buffer, int count);

        public abstract void Write(byte[] buffer, int offset, int count);

        public abstract unsafe void Write(byte* buffer, int count);

        public abstract void WriteByte(byte value);
    }

    [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "It essentially a simplified MemoryStream targeted toward unsafe arguments")]
    class LxiMemoryStream : LxiByteStream
    {
        /// <summary>
        /// Start of the caller-owned block. length is its fixed size in bytes, and position is the
        /// next byte to read or write, from 0 to length.
        /// </summary>
        private readonly unsafe byte* storage;

        private readonly long length;
        private long position;

        [System.CLSCompliant(false)]
        unsafe public LxiMemoryStream(byte* storage, long length)  
        {
            this.length = length;
            this.storage = storage;
        }

        private long Length
        {
            get 
            {
                return this.length;
            }
        }

        private long Position
        { 
            get 
            { 
                return this.position;
            }

            set 
            {
                this.position = value;
            }
        }

        unsafe public override int Read([In, Out] byte[] buffer, int offset, int count)
        {
            // Returning early for a zero count avoids taking &buffer[offset], which throws when
            // offset equals the array length.
            if (count == 0)
            {
                return 0;
            }

            fixed (byte* p = &buffer[offset])
            {
                // Bytes left, capped at count. With length 10, position 8 and count 5, two bytes
                // are copied and 2 is returned; at the end 0 is returned.
                var len = (int)(this.Length - this.Position);
                if (len > count)
                {
                    len = count;
                }

                NativeMemory.memcpy((System.IntPtr)p, (System.IntPtr)(this.storage + this.Position), len);
                this.Position += len;

                return len;
            }
        }

        unsafe public override int ReadByte()
        {
            // -1 signals end of stream, as in System.IO.Stream; otherwise the byte is returned as
            // a value from 0 to 255.
            if (this.Position == this.Length)
            {
                return -1;
            }

            return *(this.storage + this.Position++);
        }

        [System.CLSCompliant(false)]
        unsafe public override int Read(byte* buffer, int count)
        {
            // Same capping as the array overload; buffer must have room for count bytes.
            var n = (int)System.Math.Min(this.Length - this.Position, count);
            NativeMemory.memcpy((System.IntPtr)buffer, (System.IntPtr)(this.storage + this.Position), n);
            this.Position += n;

            return n;
        }

        /// <summary>
        /// Moves the cursor relative to the start, the current position or the end, then clamps it
        /// to the range 0 to Length. Seek(3, End) on a 10-byte stream leaves the position at 10,
        /// and Seek(-5, Begin) leaves it at 0.
        /// </summary>
        public long Seek(long offset, System.IO.SeekOrigin origin)
        {
            switch (origin)
            {
                case System.IO.SeekOrigin.Begin:
                    this.Position = offset;
                    break;
                case System.IO.SeekOrigin.Current:
                    this.Position += offset;
                    break;
                case System.IO.SeekOrigin.End:
                    this.Position = this.Length + offset;
                    break;
            }

            if (this.Position < 0)
            {
                this.Position = 0;
            }
            else if (this.Position > this.Length)
            {
                this.Position = this.Length;
            }

            return this.Position;
        }

        unsafe public override void Write(byte[] buffer, int offset, int count)
        {
            fixed (byte* p = &buffer[offset])
            {
                // Room is checked before copying, so a failing write leaves both the memory and
                // the position unchanged.
                if (count > this.Length - this.Position)
                {
                    throw new System.IO.IOException("Write past end of stream.");
                }

                NativeMemory.memcpy((System.IntPtr)(this.storage + this.Position), (System.IntPtr)p, count);
                this.Position += count;
            }
        }

        [System.CLSCompliant(false)]
        unsafe public override void Write(byte* buffer, int count)
        {
            // Same room check as the array overload, so nothing is copied when count exceeds the
            // bytes left.
            if (count > this.Length - this.Position)
            {
                throw new System.IO.IOException("Write past end of stream.");
            }

            NativeMemory.memcpy((System.IntPtr)(this.storage + this.Position), (System.IntPtr)buffer, count);
            this.Position += count;
        }

        unsafe public override void WriteByte(byte value)
        {
            // At least one byte of room is required before storing and advancing.
            if (this.Length - this.Position < 1)
            {
                throw new System.IO.IOException("Write past end of stream.");
            }

            *(this.storage + this.Position++) = value;
        }

        private static class NativeMemory
        {
            /// <summary>
            /// Imports memcpy from the Windows C runtime with the cdecl convention; the returned
            /// destination pointer is ignored by the callers.
            /// </summary>
            [DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
            public static extern System.IntPtr memcpy(System.IntPtr dest, System.IntPtr src, int count);
        }
    }
}
