using System;
using System.Collections.Generic;
using System.Text;
using Obsarix.Lib.IO;

namespace Obsarix.Lib.Wsi.CarlZeiss.Czi
{
    /// <summary>
    /// The subblock directory: an entry count, 124 reserved bytes, then the entries.
    /// </summary>
    public class SubBlockDirectorySegment : SegmentHeader
    {
        public SubBlockDirectorySegment(ExtendedBinaryReader br) : base(br)
        {
            if (this.HeaderId != CziHeaders.DirectoryMagic)
            {
                throw new WsiException("Expected '" + CziHeaders.DirectoryMagic + "', found '" + this.HeaderId + "'");
            }
            int count = br.ReadInt32();
            br.ReadBytes(124);
            for (int i = 0; i < count; i++)
            {
                this.Entries.Add(new DirectoryEntryDV(br));
            }
        }

        public List<DirectoryEntryDV> Entries { get; } = new List<DirectoryEntryDV>();

        /// <summary>
        /// One dimension of a subblock: where it starts, its logical size and its stored size,
        /// which is smaller for a pyramid subblock.
        /// </summary>
        public class DimensionEntry
        {
            public CziHeaders.Dimension Dimension { get; set; }
            public int Start { get; set; }
            public int Size { get; set; }
            public float StartCoordinate { get; set; }
            public int StoredSize { get; set; }
        }

        /// <summary>
        /// A directory entry of schema DV: pixel type, file position, compression, pyramid type
        /// and the dimensions.
        /// </summary>
        public class DirectoryEntryDV
        {
            public DirectoryEntryDV(ExtendedBinaryReader br)
            {
                br.ReadBytes(2);
                this.PixelType = (CziHeaders.PixelType)br.ReadInt32();
                this.FilePosition = br.ReadInt64();
                this.FilePart = br.ReadInt32();
                this.Compression = (CziHeaders.CompressionMethod)br.ReadInt32();
                this.PyramidType = br.ReadByte();
                br.ReadBytes(5);
                int count = br.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    var name = br.ReadNullTerminatedString(4, Encoding.ASCII);
                    this.Dimensions.Add(new DimensionEntry
                    {
                        Dimension = Enum.TryParse<CziHeaders.Dimension>(name, out var dimension) ? dimension : CziHeaders.Dimension.Unknown,
                        Start = br.ReadInt32(),
                        Size = br.ReadInt32(),
                        StartCoordinate = br.ReadSingle(),
                        StoredSize = br.ReadInt32()
                    });
                }
            }

            public CziHeaders.PixelType PixelType { get; }
            public long FilePosition { get; }
            public int FilePart { get; }
            public CziHeaders.CompressionMethod Compression { get; }
            public byte PyramidType { get; }
            public List<DimensionEntry> Dimensions { get; } = new List<DimensionEntry>();

            /// <summary>
            /// The start of a dimension, or 0 when the subblock does not have it.
            /// </summary>
            public int StartOf(CziHeaders.Dimension dimension)
            {
                return this.Dimensions.Find(d => d.Dimension == dimension)?.Start ?? 0;
            }
        }
    }
}
