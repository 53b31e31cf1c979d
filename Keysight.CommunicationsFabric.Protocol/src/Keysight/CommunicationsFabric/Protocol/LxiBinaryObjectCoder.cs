// The fabric's binary object form (both ends are this assembly's), used by the pipe and TCP
// transports and FileTransfer. Each Encode writes one byte-order mark ('L' little-endian, 'B' big-endian) and then
// one tagged value; maps, lists, arrays, strings, all primitive numbers, decimal, char, DateTime, TimeSpan and Guid
// come back as the same type (other dictionaries as ArgMap, other lists as ArgList, enums as their integer value).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// One instance keeps byte-order state across calls: InitCodingFlags or ReceivedFlags sets the
    /// order Encode uses, and each Decode sets its own reading order from the mark it finds.
    /// </summary>
    internal class LxiBinaryObjectCoder
    {
        private const string ByteOrderKey = "byteOrder";

        /// <summary>
        /// Each tag is one byte ahead of its payload; at top level Null, False and True carry no
        /// payload, while Map, List and Array are followed by a count.
        /// </summary>
        private enum Tag : byte
        {
            Null = 0, False, True, Byte, SByte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Single, Double, Decimal, Char, String,
            DateTime, TimeSpan, Guid, Map, List, Array,
        }

        /// <summary>
        /// These types are written as a tag plus a fixed or length-prefixed payload, and they are
        /// the only element types allowed in the Array form; bool maps to True, whose one-byte
        /// payload appears only inside an array.
        /// </summary>
        private static readonly Dictionary<Type, Tag> ElementTags = new Dictionary<Type, Tag>
        {
            { typeof(bool), Tag.True }, { typeof(byte), Tag.Byte }, { typeof(sbyte), Tag.SByte }, { typeof(short), Tag.Int16 },
            { typeof(ushort), Tag.UInt16 }, { typeof(int), Tag.Int32 }, { typeof(uint), Tag.UInt32 }, { typeof(long), Tag.Int64 },
            { typeof(ulong), Tag.UInt64 }, { typeof(float), Tag.Single }, { typeof(double), Tag.Double }, { typeof(decimal), Tag.Decimal },
            { typeof(char), Tag.Char }, { typeof(string), Tag.String }, { typeof(DateTime), Tag.DateTime }, { typeof(TimeSpan), Tag.TimeSpan },
            { typeof(Guid), Tag.Guid },
        };

        /// <summary>
        /// Applies to every multi-byte number Encode writes, including counts and lengths; tags and
        /// single bytes are the same in both orders.
        /// </summary>
        private bool writeBigEndian;
        /// <summary>
        /// Set from the mark by each Decode and used by every ReadNumber until the next Decode.
        /// </summary>
        private bool readBigEndian;
        private ArgMap receivedFlags;

        /// <summary>Takes the byte order to write from the transport parameters ("byteOrder": "B" for big-endian).</summary>
        public void InitCodingFlags(ArgMap ioParameters)
        {
            // A null parameter map or a missing key gives "L", and any value other than exactly
            // "B" also gives little-endian.
            writeBigEndian = "B".Equals(ioParameters?.GetString(ByteOrderKey, "L"));
        }

        /// <summary>The flags the peer's last object carried; set on an encoder, it answers in the peer's byte order.</summary>
        public ArgMap ReceivedFlags
        {
            get
            {
                return receivedFlags;
            }

            set
            {
                receivedFlags = value;
                if (value != null)
                {
                    // Assigning null clears the flags but leaves writeBigEndian as it was.
                    writeBigEndian = "B".Equals(value.GetString(ByteOrderKey, "L"));
                }
            }
        }

        public void Encode(Stream stream, object value)
        {
            // The mark is a single byte that comes before any number, so the reader knows the
            // order before the first count or length.
            stream.WriteByte((byte)(writeBigEndian ? 'B' : 'L'));
            Write(stream, value);
        }

        public object Decode(Stream stream)
        {
            // ReadByte gives -1 at end of stream, which is neither mark and so is reported as a
            // bad mark.
            int mark = stream.ReadByte();
            if (mark != 'L' && mark != 'B')
            {
                throw new InvalidDataException("Bad byte-order mark " + mark);
            }

            readBigEndian = mark == 'B';
            // Rebuilt on every Decode, so ReceivedFlags always describes the object just read.
            receivedFlags = new ArgMap { { ByteOrderKey, readBigEndian ? "B" : "L" } };
            return Read(stream, ReadTag(stream));
        }

        private void Write(Stream stream, object value)
        {
            if (value == null)
            {
                stream.WriteByte((byte)Tag.Null);
                return;
            }

            if (value is Enum)
            {
                // Converted before the type checks below, so an int-based enum takes the Int32
                // branch.
                value = Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()));
            }

            Tag tag;
            // Tested before ElementTags because a lone bool is written as just the False or True
            // tag byte, with no payload.
            if (value is bool)
            {
                stream.WriteByte((byte)((bool)value ? Tag.True : Tag.False));
            }
            else if (ElementTags.TryGetValue(value.GetType(), out tag))
            {
                stream.WriteByte((byte)tag);
                WriteScalar(stream, tag, value);
            }
            else if (value is Array && ((Array)value).Rank == 1 && ElementTags.TryGetValue(value.GetType().GetElementType(), out tag))
            {
                // Only one-dimensional arrays whose element type is in ElementTags take this form;
                // object[] and other arrays fall to the IList branch and decode as ArgList.
                var array = (Array)value;
                stream.WriteByte((byte)Tag.Array);
                // The element tag is written once, and each element then carries only its payload:
                // int[] {1, 2} gives Array, Int32, count 2 and two 4-byte values.
                stream.WriteByte((byte)tag);
                // Counts and lengths are always 4-byte Int32 values written through WriteNumber,
                // so they follow the chosen byte order.
                WriteNumber(stream, BitConverter.GetBytes(array.Length));
                foreach (object item in array)
                {
                    WriteScalar(stream, tag, item);
                }
            }
            else if (value is IDictionary)
            {
                var map = (IDictionary)value;
                stream.WriteByte((byte)Tag.Map);
                WriteNumber(stream, BitConverter.GetBytes(map.Count));
                foreach (DictionaryEntry entry in map)
                {
                    // Keys are turned into invariant-culture strings, so a key of 5 or 1.5 comes
                    // back as "5" or "1.5".
                    WriteString(stream, Convert.ToString(entry.Key, System.Globalization.CultureInfo.InvariantCulture));
                    // Values recurse through Write, so maps can nest inside maps and lists.
                    Write(stream, entry.Value);
                }
            }
            else if (value is IList)
            {
                var list = (IList)value;
                stream.WriteByte((byte)Tag.List);
                WriteNumber(stream, BitConverter.GetBytes(list.Count));
                foreach (object item in list)
                {
                    // Each item carries its own tag, so a list may mix types and hold null.
                    Write(stream, item);
                }
            }
            else if (value.GetType() == typeof(object))
            {
                stream.WriteByte((byte)Tag.Map); // a bare object (ConnectionExpert.Server.Components.SetupApiServer answers with one) travels as an empty map
                WriteNumber(stream, BitConverter.GetBytes(0));
            }
            else
            {
                // Any other type, such as a custom class, stops encoding with an exception; bytes
                // already written for enclosing maps or lists stay in the stream.
                throw new ArgumentException("Cannot encode value of type " + value.GetType().FullName);
            }
        }

        private void WriteScalar(Stream stream, Tag tag, object value)
        {
            switch (tag)
            {
                case Tag.True:
                    // Reached only for bool array elements, each of which takes one byte, 1 or 0.
                    stream.WriteByte((byte)((bool)value ? 1 : 0));
                    break;
                case Tag.Byte:
                    stream.WriteByte((byte)value);
                    break;
                case Tag.SByte:
                    // Stored as its two's-complement byte, so -1 becomes 0xFF; ReadScalar casts it
                    // back.
                    stream.WriteByte(unchecked((byte)(sbyte)value));
                    break;
                case Tag.Int16:
                    WriteNumber(stream, BitConverter.GetBytes((short)value));
                    break;
                case Tag.UInt16:
                    WriteNumber(stream, BitConverter.GetBytes((ushort)value));
                    break;
                case Tag.Int32:
                    WriteNumber(stream, BitConverter.GetBytes((int)value));
                    break;
                case Tag.UInt32:
                    WriteNumber(stream, BitConverter.GetBytes((uint)value));
                    break;
                case Tag.Int64:
                    WriteNumber(stream, BitConverter.GetBytes((long)value));
                    break;
                case Tag.UInt64:
                    WriteNumber(stream, BitConverter.GetBytes((ulong)value));
                    break;
                case Tag.Single:
                    WriteNumber(stream, BitConverter.GetBytes((float)value));
                    break;
                case Tag.Double:
                    WriteNumber(stream, BitConverter.GetBytes((double)value));
                    break;
                case Tag.Decimal:
                    // decimal.GetBits gives four ints (three for the 96-bit integer, one for sign
                    // and scale), so a decimal takes 16 bytes.
                    foreach (int part in decimal.GetBits((decimal)value))
                    {
                        WriteNumber(stream, BitConverter.GetBytes(part));
                    }

                    break;
                case Tag.Char:
                    WriteNumber(stream, BitConverter.GetBytes((char)value));
                    break;
                case Tag.String:
                    // Only array elements reach here with null, because Write handles a top-level
                    // null; length -1 stands for null, and ReadString turns any negative length
                    // back into null.
                    if (value == null)
                    {
                        WriteNumber(stream, BitConverter.GetBytes(-1));
                    }
                    else
                    {
                        WriteString(stream, (string)value);
                    }

                    break;
                case Tag.DateTime:
                    // ToBinary keeps the DateTime's Kind along with its ticks, and FromBinary on
                    // the reading side restores both.
                    WriteNumber(stream, BitConverter.GetBytes(((DateTime)value).ToBinary()));
                    break;
                case Tag.TimeSpan:
                    WriteNumber(stream, BitConverter.GetBytes(((TimeSpan)value).Ticks));
                    break;
                case Tag.Guid:
                    // The 16 bytes of Guid.ToByteArray are written as they are, not through
                    // WriteNumber, so the byte-order flag does not touch them.
                    byte[] guid = ((Guid)value).ToByteArray();
                    stream.Write(guid, 0, guid.Length);
                    break;
            }
        }

        private void WriteString(Stream stream, string text)
        {
            // The length prefix counts UTF-8 bytes, not characters: "é" is written with length 2.
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            WriteNumber(stream, BitConverter.GetBytes(bytes.Length));
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>Writes the bytes of a number (in this machine's little-endian order) in the chosen byte order.</summary>
        private void WriteNumber(Stream stream, byte[] bytes)
        {
            if (writeBigEndian)
            {
                // Example: int 1 gives 01 00 00 00 from BitConverter and is written as 00 00 00 01
                // when big-endian. The array is reversed in place, and each caller passes a fresh
                // one from BitConverter.
                Array.Reverse(bytes);
            }

            stream.Write(bytes, 0, bytes.Length);
        }

        private static Tag ReadTag(Stream stream)
        {
            int tag = stream.ReadByte();
            // Only the end of stream is caught here; an unknown tag value is still cast and is
            // then rejected by Read.
            if (tag < 0)
            {
                throw new EndOfStreamException("Stream ended inside an encoded object");
            }

            return (Tag)tag;
        }

        private object Read(Stream stream, Tag tag)
        {
            switch (tag)
            {
                case Tag.Null:
                    return null;
                case Tag.False:
                    return false;
                case Tag.Map:
                    // Keys carry no tag of their own, only the length-prefixed string that
                    // WriteString wrote.
                    int count = ReadInt32(stream);
                    var map = new ArgMap();
                    for (int i = 0; i < count; i++)
                    {
                        string key = ReadString(stream);
                        map.SetPlain(key, Read(stream, ReadTag(stream)));
                    }

                    return map;
                case Tag.List:
                    int items = ReadInt32(stream);
                    var list = new ArgList();
                    for (int i = 0; i < items; i++)
                    {
                        list.Add(Read(stream, ReadTag(stream)));
                    }

                    return list;
                case Tag.Array:
                    Tag elementTag = ReadTag(stream);
                    Type elementType = null;
                    // Finds the element type for the tag; each tag appears once in ElementTags, so
                    // at most one entry matches.
                    foreach (KeyValuePair<Type, Tag> entry in ElementTags)
                    {
                        if (entry.Value == elementTag)
                        {
                            elementType = entry.Key;
                        }
                    }

                    if (elementType == null)
                    {
                        throw new InvalidDataException("Bad array element tag " + (int)elementTag);
                    }

                    // A negative count from the stream makes Array.CreateInstance throw
                    // ArgumentOutOfRangeException.
                    var array = Array.CreateInstance(elementType, ReadInt32(stream));
                    for (int i = 0; i < array.Length; i++)
                    {
                        // Elements are read with ReadScalar, so a bool element reads the one
                        // payload byte that WriteScalar wrote for it.
                        array.SetValue(ReadScalar(stream, elementTag), i);
                    }

                    return array;
                // A top-level True tag has no payload, unlike the True element tag inside an
                // array.
                case Tag.True:
                    return true;
                default:
                    // Null, False, True, Map, List and Array are handled above, so only scalar
                    // tags get through; a tag byte of 22 or more throws.
                    if (!ElementTags.ContainsValue(tag))
                    {
                        throw new InvalidDataException("Bad tag " + (int)tag);
                    }

                    return ReadScalar(stream, tag);
            }
        }

        private object ReadScalar(Stream stream, Tag tag)
        {
            switch (tag)
            {
                case Tag.True:
                    return ReadBytes(stream, 1)[0] != 0;
                case Tag.Byte:
                    return ReadBytes(stream, 1)[0];
                case Tag.SByte:
                    return unchecked((sbyte)ReadBytes(stream, 1)[0]);
                case Tag.Int16:
                    return BitConverter.ToInt16(ReadNumber(stream, 2), 0);
                case Tag.UInt16:
                    return BitConverter.ToUInt16(ReadNumber(stream, 2), 0);
                case Tag.Int32:
                    return ReadInt32(stream);
                case Tag.UInt32:
                    return BitConverter.ToUInt32(ReadNumber(stream, 4), 0);
                case Tag.Int64:
                    return BitConverter.ToInt64(ReadNumber(stream, 8), 0);
                case Tag.UInt64:
                    return BitConverter.ToUInt64(ReadNumber(stream, 8), 0);
                case Tag.Single:
                    return BitConverter.ToSingle(ReadNumber(stream, 4), 0);
                case Tag.Double:
                    return BitConverter.ToDouble(ReadNumber(stream, 8), 0);
                case Tag.Decimal:
                    // Array initializer elements are evaluated left to right, so the four ints
                    // come back in the order GetBits gave them.
                    return new decimal(new[] { ReadInt32(stream), ReadInt32(stream), ReadInt32(stream), ReadInt32(stream) });
                case Tag.Char:
                    return BitConverter.ToChar(ReadNumber(stream, 2), 0);
                case Tag.String:
                    return ReadString(stream);
                case Tag.DateTime:
                    return DateTime.FromBinary(BitConverter.ToInt64(ReadNumber(stream, 8), 0));
                case Tag.TimeSpan:
                    return new TimeSpan(BitConverter.ToInt64(ReadNumber(stream, 8), 0));
                default:
                    // Reached only for Guid, because Read and the Array case let through only
                    // ElementTags tags, and every other one is listed above.
                    return new Guid(ReadBytes(stream, 16));
            }
        }

        private int ReadInt32(Stream stream)
        {
            return BitConverter.ToInt32(ReadNumber(stream, 4), 0);
        }

        private string ReadString(Stream stream)
        {
            int length = ReadInt32(stream);
            // A negative length gives null without reading further; zero gives an empty string.
            return length < 0 ? null : Encoding.UTF8.GetString(ReadBytes(stream, length));
        }

        private byte[] ReadNumber(Stream stream, int size)
        {
            byte[] bytes = ReadBytes(stream, size);
            if (readBigEndian)
            {
                Array.Reverse(bytes);
            }

            return bytes;
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            return CommunicationUtilities.ReadAll(stream, count);
        }
    }

    /// <summary>Collects written bytes and passes them to the inner stream in blocks of at most the given size.</summary>
    internal class BufferedOutputStream : Stream
    {
        private readonly Stream inner;
        private readonly byte[] buffer;
        /// <summary>
        /// Number of bytes waiting in buffer; a full buffer is passed on only when more data
        /// arrives or Flush is called.
        /// </summary>
        private int used;

        public BufferedOutputStream(int size, Stream inner)
        {
            this.inner = inner;
            buffer = new byte[size];
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override void Write(byte[] data, int offset, int count)
        {
            // Example: size 4, 3 bytes held, 6 bytes written. One byte fills the buffer, those 4
            // go to inner, 4 more fill it again and go too, and 1 byte stays held.
            while (count > 0)
            {
                if (used == buffer.Length)
                {
                    FlushBuffer();
                }

                int chunk = Math.Min(count, buffer.Length - used);
                Buffer.BlockCopy(data, offset, buffer, used, chunk);
                used += chunk;
                offset += chunk;
                count -= chunk;
            }
        }

        public override void WriteByte(byte value)
        {
            if (used == buffer.Length)
            {
                FlushBuffer();
            }

            buffer[used++] = value;
        }

        public override void Flush()
        {
            // Buffered bytes go to the inner stream first, so that inner.Flush pushes them on as
            // well.
            FlushBuffer();
            inner.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing this stream disposes the inner stream without calling FlushBuffer, so
                // call Flush first to pass on held bytes.
                inner.Dispose();
            }

            base.Dispose(disposing);
        }

        public override int Read(byte[] data, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        private void FlushBuffer()
        {
            if (used > 0)
            {
                inner.Write(buffer, 0, used);
                used = 0;
            }
        }
    }
}
