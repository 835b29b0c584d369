/*
 * Extends BinaryReader so that every multi-byte number is read in a byte order chosen per reader
 * and changeable later. In little-endian mode the base methods are used. In big-endian mode the
 * exact byte count is read, with EndOfStreamException on a short read, and converted with
 * BinaryPrimitives. It also adds fixed-width NUL-terminated strings and an async byte read.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Obsarix.Lib.IO
{
    /// <summary>
    /// A BinaryReader whose numbers are read in the byte order of the file, little- or big-endian.
    /// </summary>
    public class ExtendedBinaryReader : BinaryReader
    {
        private bool m_littleEndian;

        /// <summary>
        /// leaveOpen is true, so disposing the reader leaves the stream open for its owner.
        /// </summary>
        public ExtendedBinaryReader(Stream stream, bool littleEndian) : base(stream, Encoding.UTF8, true)
        {
            this.LittleEndian = littleEndian;
        }

        public bool LittleEndian { get { return this.m_littleEndian; } set { this.m_littleEndian = value; } }

        private byte[] ReadExactly(int count)
        {
            // BinaryReader.ReadBytes can return fewer bytes at the end of the stream; that case is
            // turned into an exception here.
            var bytes = base.ReadBytes(count);
            if (bytes.Length < count)
            {
                throw new EndOfStreamException();
            }
            return bytes;
        }

        public override short ReadInt16() { return this.LittleEndian ? base.ReadInt16() : BinaryPrimitives.ReadInt16BigEndian(this.ReadExactly(2)); }

        public override ushort ReadUInt16() { return this.LittleEndian ? base.ReadUInt16() : BinaryPrimitives.ReadUInt16BigEndian(this.ReadExactly(2)); }

        public override int ReadInt32() { return this.LittleEndian ? base.ReadInt32() : BinaryPrimitives.ReadInt32BigEndian(this.ReadExactly(4)); }

        public override uint ReadUInt32() { return this.LittleEndian ? base.ReadUInt32() : BinaryPrimitives.ReadUInt32BigEndian(this.ReadExactly(4)); }

        public override long ReadInt64() { return this.LittleEndian ? base.ReadInt64() : BinaryPrimitives.ReadInt64BigEndian(this.ReadExactly(8)); }

        public override ulong ReadUInt64() { return this.LittleEndian ? base.ReadUInt64() : BinaryPrimitives.ReadUInt64BigEndian(this.ReadExactly(8)); }

        public override float ReadSingle() { return this.LittleEndian ? base.ReadSingle() : BinaryPrimitives.ReadSingleBigEndian(this.ReadExactly(4)); }

        public override double ReadDouble() { return this.LittleEndian ? base.ReadDouble() : BinaryPrimitives.ReadDoubleBigEndian(this.ReadExactly(8)); }

        /// <summary>
        /// Reads byteCount bytes and returns the text before the first zero byte.
        /// </summary>
        public string ReadNullTerminatedString(int byteCount, Encoding encoding)
        {
            var bytes = this.ReadExactly(byteCount);
            // The full byteCount is always consumed even when the text is shorter: bytes "AB\0C"
            // give "AB", and bytes with no zero are decoded whole.
            int end = Array.IndexOf(bytes, (byte)0);
            return encoding.GetString(bytes, 0, end < 0 ? bytes.Length : end);
        }

        public async Task<byte[]> ReadBytesAsync(int count)
        {
            var bytes = new byte[count];
            // Reads directly from the base stream and throws EndOfStreamException if the stream
            // ends before count bytes.
            await this.BaseStream.ReadExactlyAsync(bytes, 0, count);
            return bytes;
        }
    }
}
