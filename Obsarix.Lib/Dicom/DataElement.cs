/*
 * Parses one DICOM data element from a little-endian stream and gives typed access to its bytes.
 * The constructor reads the tag, works out explicit or implicit VR and the length, then either
 * keeps the value bytes, records where the pixel-data frames lie, or stops at the header of a
 * sequence. In the last case the caller reads the sequence's items next from the same reader. Each
 * value accessor reads the bytes kept by the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Obsarix.Lib.Dicom
{
    /// <summary>
    /// One DICOM data element, little endian, with explicit or implicit VR (told apart by the two
    /// bytes after the tag). Items and delimiters have no value of their own; a sequence's items
    /// follow it in the stream; pixel data is not read, only where its frames lie.
    /// </summary>
    public class DataElement
    {
        /// <summary>
        /// Explicit VRs whose header has two reserved bytes and a 32-bit length; every other
        /// explicit VR has a 16-bit length right after the VR.
        /// </summary>
        private static readonly HashSet<string> LongVRs = new HashSet<string> { "OB", "OD", "OF", "OL", "OV", "OW", "SQ", "SV", "UC", "UN", "UR", "UT", "UV" };

        /// <summary>
        /// Tags, as group &lt;&lt; 16 | element.
        /// </summary>
        public enum ElementTag : uint
        {
            TransferSyntaxUid = 0x00020010,
            DirectoryRecordSequence = 0x00041220,
            DirectoryRecordType = 0x00041430,
            ReferenceFileID = 0x00041500,
            ImageType = 0x00080008,
            SeriesInstanceUid = 0x0020000E,
            SamplesPerPixel = 0x00280002,
            PhotometricInterpretation = 0x00280004,
            NumberOfFrames = 0x00280008,
            Rows = 0x00280010,
            Columns = 0x00280011,
            PixelSpacing = 0x00280030,
            BitsAllocated = 0x00280100,
            RedPaletteColorLookupTableDescriptor = 0x00281101,
            GreenPaletteColorLookupTableDescriptor = 0x00281102,
            BluePaletteColorLookupTableDescriptor = 0x00281103,
            RedPaletteColorLookupTableData = 0x00281201,
            GreenPaletteColorLookupTableData = 0x00281202,
            BluePaletteColorLookupTableData = 0x00281203,
            XOffsetInSlideCoordinateSystem = 0x0040072A,
            YOffsetInSlideCoordinateSystem = 0x0040073A,
            ZOffsetInSlideCoordinateSystem = 0x0040074A,
            ImagedVolumeWidth = 0x00480001,
            ImagedVolumeHeight = 0x00480002,
            TotalPixelMatrixColumns = 0x00480006,
            TotalPixelMatrixRows = 0x00480007,
            OpticalPathSequence = 0x00480105,
            OpticalPathIdentifier = 0x00480106,
            PixelData = 0x7FE00010,
            Item = 0xFFFEE000,
            ItemDelimitation = 0xFFFEE00D,
            SequenceDelimitation = 0xFFFEE0DD
        }

        public enum PhotometricInterpretation
        {
            /// <summary>
            /// Unknown is the enum's zero value, so a FirstOrDefault search over the values that
            /// finds no name match returns it.
            /// </summary>
            Unknown,
            Monochrome1,
            Monochrome2,
            PaletteColor,
            Rgb,
            YbrFull,
            YbrFull422,
            YbrIct,
            YbrRct
        }

        /// <summary>
        /// Leaves the reader just past the element: past its value, or past the end of the pixel
        /// data. For a sequence, including a sequence of undefined length, it stops at the start of
        /// the first item.
        /// </summary>
        public DataElement(BinaryReader br)
        {
            ushort group = br.ReadUInt16(), element = br.ReadUInt16();
            this.Tag = (ElementTag)((uint)group << 16 | element);
            // Items and delimiters (group 0xFFFE) carry no VR in either encoding, only a 4-byte
            // length, so nothing more is read for them.
            if (group == 0xFFFE)
            {
                this.Length = ToLength(br.ReadUInt32());
                return;
            }

            var vr = br.ReadBytes(2);
            // In explicit VR the two bytes are uppercase ASCII letters. In implicit VR they are
            // the low half of the length, e.g. bytes 0x10 0x00 for length 16, which fail the test.
            if (vr.Length == 2 && char.IsAsciiLetterUpper((char)vr[0]) && char.IsAsciiLetterUpper((char)vr[1]))
            {
                this.VR = Encoding.ASCII.GetString(vr);
                if (LongVRs.Contains(this.VR))
                {
                    // The two reserved bytes are skipped.
                    br.ReadUInt16();
                    this.Length = ToLength(br.ReadUInt32());
                }
                else
                {
                    this.Length = br.ReadUInt16();
                }
            }
            else
            {
                // Implicit VR: steps back so the two bytes just read become the start of the
                // 4-byte length, and VR stays null.
                br.BaseStream.Seek(-2, SeekOrigin.Current);
                this.Length = ToLength(br.ReadUInt32());
            }

            if (this.Tag == ElementTag.PixelData)
            {
                // Pixel data is not loaded into Value; only frame positions go into Fragments.
                this.ReadPixelData(br);
            }
            else if (!this.IsSequence)
            {
                // The value is read in full so the stream ends up at the next element's tag.
                this.Value = br.ReadBytes((int)this.Length);
            }
        }

        private static long ToLength(uint length)
        {
            // 0xFFFFFFFF marks an undefined length, which ends at a delimiter instead of after a
            // byte count.
            return length == uint.MaxValue ? -1 : length;
        }

        public ElementTag Tag { get; protected set; }

        public string VR { get; protected set; }

        /// <summary>
        /// The value's length in bytes; -1 for an undefined length.
        /// </summary>
        public long Length { get; protected set; }

        public byte[] Value { get; protected set; }

        /// <summary>
        /// A sequence's items follow the element in the stream.
        /// </summary>
        public bool IsSequence { get { return this.VR == "SQ" || (this.Length == -1 && this.Tag != ElementTag.PixelData && this.VR == null); } }

        /// <summary>
        /// The position and length of each frame of the pixel data: the fragments of encapsulated
        /// data (the offset table left out), or the whole native data as one piece.
        /// </summary>
        public List<(long Offset, long Length)> Fragments { get; } = new List<(long Offset, long Length)>();

        private void ReadPixelData(BinaryReader br)
        {
            // Native pixel data is one piece starting right after the header; it is skipped, not
            // read.
            if (this.Length != -1)
            {
                this.Fragments.Add((br.BaseStream.Position, this.Length));
                br.BaseStream.Seek(this.Length, SeekOrigin.Current);
                return;
            }

            // The first item of encapsulated pixel data is the offset table, so its contents are
            // skipped and not recorded.
            bool offsetTable = true;
            // Eight bytes is the size of an item header (tag plus length), so the loop stops when
            // no further header fits.
            while (br.BaseStream.Position + 8 <= br.BaseStream.Length)
            {
                var item = new DataElement(br);
                if (item.Tag == ElementTag.SequenceDelimitation)
                {
                    break;
                }
                if (!offsetTable)
                {
                    // The recorded offset is the stream position after the item header, which is
                    // where the fragment's bytes begin.
                    this.Fragments.Add((br.BaseStream.Position, item.Length));
                }
                offsetTable = false;
                br.BaseStream.Seek(item.Length, SeekOrigin.Current);
            }
        }

        public string GetString()
        {
            // Trailing spaces and NULs are stripped because DICOM pads values to an even length.
            return this.Value == null ? null : Encoding.ASCII.GetString(this.Value).TrimEnd(' ', '\0');
        }

        public ushort[] GetUInt16Array()
        {
            if (this.Value == null)
            {
                return new ushort[0];
            }
            // Pairs of bytes become little-endian values. An odd final byte is dropped: 5 bytes
            // give 2 values.
            return Enumerable.Range(0, this.Value.Length / 2).Select(i => BitConverter.ToUInt16(this.Value, i * 2)).ToArray();
        }

        /// <summary>
        /// A number: a decimal or integer string, or an unsigned short or long.
        /// </summary>
        public double GetDouble()
        {
            // Binary VRs are read from the first bytes of Value. Text VRs go through GetString.
            switch (this.VR)
            {
                case "US": return BitConverter.ToUInt16(this.Value, 0);
                case "UL": return BitConverter.ToUInt32(this.Value, 0);
                case "FD": return BitConverter.ToDouble(this.Value, 0);
                case "FL": return BitConverter.ToSingle(this.Value, 0);
                // Multi-valued strings are split on backslash and only the first value is parsed.
                // For example, "0.5\0.25" gives 0.5, read with the invariant culture so '.' is
                // always the decimal point.
                default: return double.Parse(this.GetString().Split('\\')[0], System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }
}
