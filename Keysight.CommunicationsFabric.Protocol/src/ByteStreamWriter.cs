/*
 * Moves raw bytes between memory and an LxiByteStream through pointers, and can reverse the byte
 * order of each 2-, 4- or 8-byte element. ReadSwapped reverses the bytes in place after the read.
 * WriteSwapped leaves the source untouched: it copies reversed elements into a caller-supplied
 * scratch array and writes them in pieces no larger than that array. WriteBytes and
 * WriteSignedBytes pin a managed array and write a slice straight through without reordering.
 */
using System.Runtime;
using System.Runtime.CompilerServices;
using Keysight.CommunicationsFabric.Protocol;
internal class ByteStreamWriter {
    /// <summary>
    /// Reads count elements of elementSize bytes into buffer, then, when swap is set, reverses each
    /// element in place; for example the 4-byte element 01 02 03 04 becomes 04 03 02 01. Sizes
    /// other than 2, 4 and 8 are left as read.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static unsafe void ReadSwapped(Keysight.CommunicationsFabric.Protocol.LxiByteStream stream, void* buffer, int elementSize, int count, bool swap) {
        stream.Read((byte*)buffer, count * elementSize);
        if (swap) {
            byte* current = (byte*)buffer;
            switch (elementSize) {
            case 2:
                for (int index = 0; index < count; index++) {
                    // Each pass swaps one pair; the assignment below relies on C# evaluating its
                    // left operand first, so the pointer already points at the second byte when
                    // the right side reads it, and the next line stores the saved first byte
                    // there.
                    byte first = *current;
                    *current++ = *current;
                    *current++ = first;
                }
                break;
            case 4:
                for (int index = 0; index < count; index++) {
                    byte first = *current;
                    byte second = current[1];
                    *current = current[3];
                    current[1] = current[2];
                    current[2] = second;
                    current[3] = first;
                    current += 4;
                }
                break;
            case 8:
                for (int index = 0; index < count; index++) {
                    // Swaps the outer pair and then moves inward: bytes 0 and 7, 1 and 6, 2 and 5,
                    // 3 and 4.
                    byte temp = *current;
                    *current = current[7];
                    current[7] = temp;
                    temp = current[1];
                    current[1] = current[6];
                    current[6] = temp;
                    temp = current[2];
                    current[2] = current[5];
                    current[5] = temp;
                    temp = current[3];
                    current[3] = current[4];
                    current[4] = temp;
                    current += 8;
                }
                break;
            }
        }
    }
    /// <summary>
    /// Writes count elements from buffer; with swap and a multi-byte element it fills scratch with
    /// byte-reversed copies and writes scratch each time it is full, so buffer itself stays
    /// unchanged. For example, ten 4-byte elements with a 16-byte scratch go out as writes of 16,
    /// 16 and 8 bytes.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static unsafe void WriteSwapped(Keysight.CommunicationsFabric.Protocol.LxiByteStream stream, void* buffer, int elementSize, int count, bool swap, byte[] scratch) {
        if (swap && elementSize != 1) {
            fixed (byte* scratchStart = scratch) {
                byte* source = (byte*)buffer;
                // From here on count is a byte total, not an element count, and each chunk is
                // subtracted from it.
                count *= elementSize;
                switch (elementSize) {
                case 2:
                    while (count > 0) {
                        byte* target = scratchStart;
                        int chunk = count > scratch.Length ? scratch.Length : count;
                        for (int offset = 0; offset < chunk; offset += 2) {
                            *target++ = source[1];
                            *target++ = *source;
                            source += 2;
                        }
                        count -= chunk;
                        stream.Write(scratchStart, chunk);
                    }
                    break;
                case 4:
                    while (count > 0) {
                        byte* target = scratchStart;
                        int chunk = count > scratch.Length ? scratch.Length : count;
                        for (int offset = 0; offset < chunk; offset += 4) {
                            *target++ = source[3];
                            *target++ = source[2];
                            *target++ = source[1];
                            *target++ = *source;
                            source += 4;
                        }
                        count -= chunk;
                        stream.Write(scratchStart, chunk);
                    }
                    break;
                case 8:
                    while (count > 0) {
                        byte* target = scratchStart;
                        int chunk = count > scratch.Length ? scratch.Length : count;
                        for (int offset = 0; offset < chunk; offset += 8) {
                            *target++ = source[7];
                            *target++ = source[6];
                            *target++ = source[5];
                            *target++ = source[4];
                            *target++ = source[3];
                            *target++ = source[2];
                            *target++ = source[1];
                            *target++ = *source;
                            source += 8;
                        }
                        count -= chunk;
                        stream.Write(scratchStart, chunk);
                    }
                    break;
                }
            }
            return;
        }
        // Without swapping, or for single-byte elements, the whole block goes out in one write.
        stream.Write((byte*)buffer, elementSize * count);
    }
    /// <summary>
    /// Writes length bytes of data starting at offset in one call, without reordering.
    /// </summary>
    internal static unsafe void WriteBytes(Keysight.CommunicationsFabric.Protocol.LxiByteStream stream, byte[] data, int offset, int length, byte[] scratch) {
        // The early return is needed because taking the address of data[offset] on an empty array
        // throws; a zero length skips the pin as well.
        if (data.Length == 0 || length == 0) {
            return;
        }
        fixed (byte* start = &data[offset]) {
            stream.Write(start, length);
        }
    }
    /// <summary>
    /// Same as WriteBytes for sbyte data; the pinned pointer is reinterpreted as bytes, so each
    /// value keeps its two's-complement bit pattern.
    /// </summary>
    internal static unsafe void WriteSignedBytes(Keysight.CommunicationsFabric.Protocol.LxiByteStream stream, sbyte[] data, int offset, int length, byte[] scratch) {
        if (data.Length == 0 || length == 0) {
            return;
        }
        fixed (sbyte* start = &data[offset]) {
            stream.Write((byte*)start, length);
        }
    }
}
