/*
 * Parses one CZI subblock segment that follows the base segment header, then renders its pixels
 * onto a caller's surface. The constructor reads the sizes and the directory entry and works out
 * where metadata, pixel data and attachment sit, one after another. It reads the metadata and, if
 * the metadata calls for it, an attachment that may carry a mask. Render reads the pixel bytes
 * through ToBitmap, which chooses a decoder by compression and then by pixel type. The reader's
 * stream position is shared state: every reading method seeks before it reads, and the constructor
 * ends at MetadataPosition.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;

namespace Obsarix.Lib.Wsi.CarlZeiss.Czi
{
    using Imaging;
    using IO;

    /// <summary>
    ///     SubBlock segment
    /// </summary>
    public class SubBlockSegmentData : SegmentHeader
    {
        public SubBlockSegmentData(ExtendedBinaryReader br) : base(br)
        {
            // An empty HeaderId leaves every property at its default (zero or null), and Render
            // returns early for the same case.
            if (string.IsNullOrEmpty(HeaderId))
                return;

            if (HeaderId != CziHeaders.SubBlockMagic)
                throw new WsiException("Expected '" + CziHeaders.SubBlockMagic +
                                       "' as the first 16 bytes, found '" +
                                       HeaderId + "'");

            var dataStart = br.BaseStream.Position;
            MetadataSize = br.ReadInt32();
            AttachmentSize = br.ReadInt32();
            DataSize = br.ReadInt64();
            DirectoryEntry = new SubBlockDirectorySegment.DirectoryEntryDV(br);
            // The fixed part takes at least 256 bytes, so metadata starts 256 bytes after
            // dataStart or right after a longer directory entry. Example: a 116-byte fixed part
            // gives dataStart+256, and a 316-byte one gives dataStart+316.
            MetadataPosition = dataStart + Math.Max(256, br.BaseStream.Position - dataStart);
            // Metadata, data and attachment are laid out back to back. Example: MetadataPosition
            // 1000, MetadataSize 200 and DataSize 5000 put data at 1200 and the attachment at
            // 6200.
            DataPosition = MetadataPosition + MetadataSize;
            AttachmentPosition = MetadataPosition + MetadataSize + DataSize;
                
            var metadata = GetMetadata(br);
            
            // The attachment is parsed only when the metadata text contains the attachment parent
            // node name, matched without regard to case.
            if (!string.IsNullOrEmpty(metadata) && metadata.IndexOf(AttachmentDirectory.XmlParentNode, StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                br.BaseStream.Seek(AttachmentPosition, SeekOrigin.Begin);
                AttachmentContainer = new AttachmentChunkContainer(br, AttachmentSize);
            }

            // GetMetadata and the attachment parser both move the stream, so the position is reset
            // to the same place on every path.
            br.BaseStream.Seek(MetadataPosition, SeekOrigin.Begin);
        }

        public int MetadataSize { get; }

        public int AttachmentSize { get; }

        public long DataPosition { get; }

        public long AttachmentPosition { get; }

        public long DataSize { get; }

        public long MetadataPosition { get; }

        public SubBlockDirectorySegment.DirectoryEntryDV DirectoryEntry { get; }

        public byte[] Data { get; }

        public AttachmentChunkContainer AttachmentContainer { get; }

        /// <summary>
        /// Reads up to MetadataSize bytes as ASCII and stops at a null terminator.
        /// </summary>
        public string GetMetadata(ExtendedBinaryReader br)
        {
            br.BaseStream.Seek(MetadataPosition, SeekOrigin.Begin);
            return br.ReadNullTerminatedString(MetadataSize, Encoding.ASCII);
        }

        public async Task Render(ExtendedBinaryReader br, BitmapData surface, long originX, long originY, double scale, CziChannel channel)
        {
            if (string.IsNullOrEmpty(HeaderId))
                return;

            // First throws InvalidOperationException if the entry has no X or Y dimension. Size
            // places and scales the tile, while StoredSize gives the pixel buffer's real
            // dimensions.
            var dimX = DirectoryEntry.Dimensions.First(g => g.Dimension == CziHeaders.Dimension.X).Start;
            var dimWidth = DirectoryEntry.Dimensions.First(g => g.Dimension == CziHeaders.Dimension.X).Size;
            var dimXStored = DirectoryEntry.Dimensions.First(g => g.Dimension == CziHeaders.Dimension.X).StoredSize;
            var dimY = DirectoryEntry.Dimensions.First(g => g.Dimension == CziHeaders.Dimension.Y).Start;
            var dimHeight = DirectoryEntry.Dimensions.First(g => g.Dimension == CziHeaders.Dimension.Y).Size;
            var dimYStored = DirectoryEntry.Dimensions.First(g => g.Dimension == CziHeaders.Dimension.Y).StoredSize;

            // clipping
            var xStart = Convert.ToInt32((dimX - originX) * scale);
            // Example: dimX 5000, originX 4000 and scale 0.5 give xStart 500, and a Size of 1024
            // gives width 512. Convert.ToInt32 rounds halves to the nearest even integer.
            var yStart = Convert.ToInt32((dimY - originY) * scale);
            var width = Convert.ToInt32(dimWidth * scale);
            var height = Convert.ToInt32(dimHeight * scale);

            using (var bitmap = await ToBitmap(br, channel))
            {
                if (AttachmentContainer != null && AttachmentContainer.IsMask)
                {
                    // A mask must match the stored pixel size, not the scaled or logical size.
                    if ((dimXStored != AttachmentContainer.Width) || (dimYStored != AttachmentContainer.Height))
                        throw new WsiException($"Image data size {dimXStored}x{dimYStored} does not match mask data size {AttachmentContainer.Width}x{AttachmentContainer.Height}!");
                }
                
                // The whole bitmap is drawn into the scaled destination rectangle. With no
                // attachment, the mask is null and the stride is 0.
                if (bitmap != null)
                    Compositing.CompositeOverSrcOverWithOpacityMask(bitmap, 0, 0, bitmap.Width, bitmap.Height, surface, xStart, yStart, width, height, 0, AttachmentContainer?.MaskBytes, AttachmentContainer?.Stride ?? 0, false);
            }
        }

        private async Task<Bitmap> ToBitmap(ExtendedBinaryReader br, CziChannel channel)
        {
            // Compares DataSize against the remaining length instead of adding it to DataPosition,
            // so the sum cannot overflow. Example: length 10000, position 9000 and size 2000
            // throws, because 2000 is more than 1000.
            if (DataSize < 0 || DataPosition < 0 || DataPosition > br.BaseStream.Length ||
                DataSize > br.BaseStream.Length - DataPosition)
                throw new WsiException($"SubBlock data size {DataSize} at position {DataPosition} exceeds the file length {br.BaseStream.Length}");

            br.BaseStream.Seek(DataPosition, SeekOrigin.Begin);
            // The whole compressed or raw block is held in memory at once.
            var buffer = new byte[DataSize];
            await br.BaseStream.ReadAsync(buffer, 0, buffer.Length);

            if (DirectoryEntry.Compression == CziHeaders.CompressionMethod.JpgXr)
            {
                try
                {
                    var dimXStored = DirectoryEntry.Dimensions.First(g => g.Dimension == CziHeaders.Dimension.X)
                        .StoredSize;
                    var dimYStored = DirectoryEntry.Dimensions.First(g => g.Dimension == CziHeaders.Dimension.Y)
                        .StoredSize;

                    var uncompressedBytes = Decompress(buffer);

                    // With no channel, the window defaults to low 0, high 1, gamma 1 and no bit
                    // count. Only the 16-bit-per-sample conversions take these values.
                    return ToBitmap(uncompressedBytes, dimXStored, dimYStored, DirectoryEntry.PixelType,
                        channel?.Low ?? 0, channel?.High ?? 1, channel?.Gamma ?? 1, channel?.BitCount);
                }
                catch (InvalidDataException)
                {
                    // this file is compressed in jpegXR. .NET supports only HD-Photo (PNG/BMP/TIFF) variant, so we cannot
                    // process this
                    return null;
                }
            }

            if (DirectoryEntry.Compression == CziHeaders.CompressionMethod.Uncompressed)
            {
                var dimXStored = DirectoryEntry.Dimensions.First(g => g.Dimension == CziHeaders.Dimension.X)
                    .StoredSize;
                var dimYStored = DirectoryEntry.Dimensions.First(g => g.Dimension == CziHeaders.Dimension.Y)
                    .StoredSize;

                // Uncompressed data is passed through as raw samples laid out at the stored width
                // and height.
                return ToBitmap(buffer, dimXStored, dimYStored, DirectoryEntry.PixelType, channel?.Low ?? 0, channel?.High ?? 1, channel?.Gamma ?? 1, channel?.BitCount);
            }

            // Any other compression is handed to the GDI+ decoder, which detects the image format
            // from the bytes themselves.
            return (Bitmap)Image.FromStream(new MemoryStream(buffer));
        }

        private byte[] Decompress(byte[] data)
        {
            return null;
        }

        /// <summary>
        /// Dispatches on pixel type. The 8-bit gray, BGR24 and BGRA32 types convert directly, while
        /// Gray16 and Bgr48 also take the display window, gamma and bit count.
        /// </summary>
        private Bitmap ToBitmap(byte[] buffer, int width, int height, CziHeaders.PixelType pixelType, double low, double high, double gamma, int? bitCount)
        {
             switch (pixelType)
            {
              case CziHeaders.PixelType.Gray8:
                  {
                      return buffer.Gray8ToBitmap(width, height);
                  }
              case CziHeaders.PixelType.Gray16:
                  {
                      return buffer.Gray16ToBitmap(width, height, low, high, gamma, bitCount);
                  }
              case CziHeaders.PixelType.Bgr24:
                  {
                      return buffer.Bgr24ToBitmap(width, height);
                  }
              case CziHeaders.PixelType.Bgr48:
                {
                    return buffer.Bgr48ToBitmap(width, height, low, high, gamma, bitCount);
                }
              case CziHeaders.PixelType.Bgra32:
                {
                    return buffer.Bgra32ToBitmap(width, height);
                }
              // These types, like any unlisted value, throw a WsiException.
              case CziHeaders.PixelType.Gray32Float:
              case CziHeaders.PixelType.Bgr96Float:
              case CziHeaders.PixelType.Gray64ComplexFloat:
              case CziHeaders.PixelType.Gray32:
              case CziHeaders.PixelType.Gray64:
              default:
                  throw new WsiException("Unsupported pixel type " + pixelType.ToString());
            }
        }
    }
}
