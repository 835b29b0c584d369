/*
 * Reads one directory entry and gives access to its values, whether they are held in the entry
 * itself or elsewhere in the file. The constructor records the tag, type, count and raw value
 * field, and sets Offset to either the first inline value or the position of the values.
 * ReadValues, ReadLongs, ReadBytes and ReadString go through Read. Read takes the inline bytes or
 * seeks to Offset, then returns the reader to where it was, so a directory can read its entries in
 * sequence.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Obsarix.Lib.IO;

namespace Obsarix.Lib.Wsi.GenericTiff
{
    /// <summary>
    /// One entry of an image file directory: 12 bytes in a classic TIFF, 20 in a BigTIFF. Values
    /// that fit in the entry are kept inline; Offset is then the first of them, decoded in the
    /// file's byte order, else the offset of the values in the file.
    /// </summary>
    public class TiffDirectoryRecord
    {
        private TiffTag m_tag;
        private TiffFieldType m_fieldType;
        private long m_count;
        private long m_offset;
        private byte[] m_inline;
        private bool m_littleEndian;

        public TiffDirectoryRecord(ExtendedBinaryReader br, bool bigTiff)
        {
            // Kept so that the inline bytes are later decoded in the same byte order as the file.
            this.m_littleEndian = br.LittleEndian;
            this.Tag = (TiffTag)br.ReadUInt16();
            this.FieldType = (TiffFieldType)br.ReadUInt16();
            // The count is 4 bytes in a classic TIFF and 8 in a BigTIFF, and so is the value field
            // after it.
            this.Count = bigTiff ? br.ReadInt64() : br.ReadUInt32();
            int size = bigTiff ? 8 : 4;
            this.m_inline = br.ReadBytes(size);
            if (this.IsInline)
            {
                // An inline scalar is decoded here so that callers can read single values from
                // Offset, such as an ImageWidth SHORT of 2048. Text, undefined bytes and empty
                // entries leave Offset at 0 and are read through the Read methods.
                this.Offset = this.Count > 0 && this.ValueSize <= 8 && this.FieldType != TiffFieldType.ASCII && this.FieldType != TiffFieldType.UNDEFINED
                    ? (long)this.ReadValue(new ExtendedBinaryReader(new MemoryStream(this.m_inline), this.m_littleEndian))
                    : 0;
            }
            else
            {
                // Out of line, the field holds the file position of the values, in the file's byte
                // order.
                var reader = new ExtendedBinaryReader(new MemoryStream(this.m_inline), this.m_littleEndian);
                this.Offset = bigTiff ? reader.ReadInt64() : reader.ReadUInt32();
            }
        }

        public TiffTag Tag { get { return this.m_tag; } set { this.m_tag = value; } }

        public TiffFieldType FieldType { get { return this.m_fieldType; } set { this.m_fieldType = value; } }

        public long Count { get { return this.m_count; } set { this.m_count = value; } }

        public long Offset { get { return this.m_offset; } set { this.m_offset = value; } }

        /// <summary>
        /// The size of one value of the field type, in bytes.
        /// </summary>
        public int ValueSize
        {
            get
            {
                switch (this.FieldType)
                {
                    case TiffFieldType.SHORT:
                    case TiffFieldType.SSHORT:
                        return 2;
                    case TiffFieldType.LONG:
                    case TiffFieldType.SLONG:
                    case TiffFieldType.FLOAT:
                    case TiffFieldType.IFD:
                        return 4;
                    case TiffFieldType.RATIONAL:
                    case TiffFieldType.SRATIONAL:
                    case TiffFieldType.DOUBLE:
                    case TiffFieldType.LONG8:
                    case TiffFieldType.SLONG8:
                    case TiffFieldType.IFD8:
                        return 8;
                    // BYTE, ASCII, SBYTE, UNDEFINED and any unknown type count as one byte each.
                    default:
                        return 1;
                }
            }
        }

        /// <summary>
        /// For example, three SHORTs take 6 bytes: they fit inline in a BigTIFF's 8-byte field but
        /// not in a classic 4-byte one.
        /// </summary>
        private bool IsInline { get { return this.Count * this.ValueSize <= this.m_inline.Length; } }

        private double ReadValue(ExtendedBinaryReader reader)
        {
            switch (this.FieldType)
            {
                case TiffFieldType.SHORT: return reader.ReadUInt16();
                case TiffFieldType.SSHORT: return reader.ReadInt16();
                case TiffFieldType.LONG:
                case TiffFieldType.IFD: return reader.ReadUInt32();
                case TiffFieldType.SLONG: return reader.ReadInt32();
                case TiffFieldType.LONG8:
                case TiffFieldType.IFD8: return reader.ReadUInt64();
                case TiffFieldType.SLONG8: return reader.ReadInt64();
                case TiffFieldType.FLOAT: return reader.ReadSingle();
                case TiffFieldType.DOUBLE: return reader.ReadDouble();
                // A rational is the numerator over the denominator, so 72 and 1 give 72. A zero
                // denominator gives infinity or NaN, not an exception.
                case TiffFieldType.RATIONAL: return reader.ReadUInt32() / (double)reader.ReadUInt32();
                case TiffFieldType.SRATIONAL: return reader.ReadInt32() / (double)reader.ReadInt32();
                case TiffFieldType.SBYTE: return (sbyte)reader.ReadByte();
                default: return reader.ReadByte();
            }
        }

        /// <summary>
        /// Runs read on a reader at the values, inline or in the file; the file's position is kept.
        /// </summary>
        private T Read<T>(ExtendedBinaryReader br, Func<ExtendedBinaryReader, T> read)
        {
            if (this.IsInline)
            {
                return read(new ExtendedBinaryReader(new MemoryStream(this.m_inline), this.m_littleEndian));
            }
            // The position is restored in finally, even if read throws, so the caller goes on from
            // the entry after this one.
            long position = br.BaseStream.Position;
            br.BaseStream.Seek(this.Offset, SeekOrigin.Begin);
            try
            {
                return read(br);
            }
            finally
            {
                br.BaseStream.Seek(position, SeekOrigin.Begin);
            }
        }

        public double[] ReadValues(ExtendedBinaryReader br)
        {
            // Every value passes through a double before any cast by the caller.
            return this.Read(br, reader => Enumerable.Range(0, (int)this.Count).Select(_ => this.ReadValue(reader)).ToArray());
        }

        public long[] ReadLongs(ExtendedBinaryReader br)
        {
            return this.ReadValues(br).Select(v => (long)v).ToArray();
        }

        public byte[] ReadBytes(ExtendedBinaryReader br)
        {
            // The byte count is the value count times the size of one value, so four SHORTs give 8
            // bytes.
            return this.Read(br, reader => reader.ReadBytes((int)(this.Count * this.ValueSize)));
        }

        public string ReadString(ExtendedBinaryReader br)
        {
            // Bytes are read as UTF-8 and trailing NULs are trimmed, so abc followed by a NUL
            // gives abc.
            return Encoding.UTF8.GetString(this.ReadBytes(br)).TrimEnd('\0');
        }
    }
}
