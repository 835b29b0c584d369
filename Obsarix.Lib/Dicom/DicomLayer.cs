/*
 * Turns one DICOM image of a slide pyramid into a layer that can draw any region. The constructor
 * reads tile size, total size, sample layout, compression, slide geometry and colour
 * interpretation from the parsed item, then builds one frame entry (offset, length) per tile.
 * ReadRegion picks the tiles that overlap the requested area. It decodes each one with
 * DecodeFrame, which uses JPEG, JPEG 2000 or ToBitmap for native samples, and scales it into a
 * scratch bitmap. It then copies that bitmap to the caller's surface, passing it first through the
 * palette channels when those and render options are both present. All file reads go through the
 * accessor and the layer's path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Obsarix.Lib.Imaging;
using Obsarix.Lib.Imaging.OpenJpeg;
using Obsarix.Lib.IO;
using Obsarix.Lib.Wsi;

namespace Obsarix.Lib.Dicom
{
    /// <summary>
    /// One image of a whole-slide DICOM pyramid: a total pixel matrix cut into frames (tiles) in
    /// row order, each JPEG, JPEG 2000 or uncompressed; its size and place on the slide in mm; and
    /// its palette channels, if any.
    /// </summary>
    public class DicomLayer
    {
        private readonly StreamAccessor m_accessor;
        /// <summary>
        /// One entry per tile in row order: the tile at (row, column) is at index row * tilesAcross
        /// + column.
        /// </summary>
        private readonly (long Offset, long Length)[] m_frames;
        private readonly int m_tileWidth;
        private readonly int m_tileHeight;
        private readonly int m_samplesPerPixel;
        private readonly int m_bitsAllocated;
        private readonly DicomCompression m_compression;

        /// <summary>
        /// Reads values with the first matching element anywhere in the item, including inside its
        /// sequences, and falls back to a default when the tag is absent.
        /// </summary>
        public DicomLayer(StreamAccessor accessor, DataItem item, string path)
        {
            this.m_accessor = accessor;
            this.Path = path;
            double Number(DataElement.ElementTag tag, double fallback) => item.FindElements(tag).FirstOrDefault()?.GetDouble() ?? fallback;

            // Rows and Columns give the size of one frame, that is one tile. The total matrix size
            // falls back to that size for a single-frame image.
            this.m_tileWidth = (int)Number(DataElement.ElementTag.Columns, 0);
            this.m_tileHeight = (int)Number(DataElement.ElementTag.Rows, 0);
            this.Width = (int)Number(DataElement.ElementTag.TotalPixelMatrixColumns, this.m_tileWidth);
            this.Height = (int)Number(DataElement.ElementTag.TotalPixelMatrixRows, this.m_tileHeight);
            this.m_samplesPerPixel = (int)Number(DataElement.ElementTag.SamplesPerPixel, 1);
            this.m_bitsAllocated = (int)Number(DataElement.ElementTag.BitsAllocated, 8);
            this.m_compression = item.Compression;

            var spacing = item.FindElements(DataElement.ElementTag.PixelSpacing).FirstOrDefault();
            // Imaged volume size is used as is. Without it, the size is the first pixel spacing
            // times the pixel count, e.g. 0.00025 × 40000 = 10. Without spacing either, it is the
            // pixel count itself.
            this.WidthInSlide = Number(DataElement.ElementTag.ImagedVolumeWidth, spacing != null ? spacing.GetDouble() * this.Width : this.Width);
            this.HeightInSlide = Number(DataElement.ElementTag.ImagedVolumeHeight, spacing != null ? spacing.GetDouble() * this.Height : this.Height);
            this.XOffsetInSlide = Number(DataElement.ElementTag.XOffsetInSlideCoordinateSystem, 0);
            this.YOffsetInSlide = Number(DataElement.ElementTag.YOffsetInSlideCoordinateSystem, 0);
            this.ZOffset = Number(DataElement.ElementTag.ZOffsetInSlideCoordinateSystem, 0);

            // Spaces and underscores are removed before a case-insensitive name match, so
            // "YBR_FULL_422" becomes "YBRFULL422" and matches YbrFull422.
            var photometric = (item.FindElements(DataElement.ElementTag.PhotometricInterpretation).FirstOrDefault()?.GetString() ?? string.Empty).Replace(" ", string.Empty).Replace("_", string.Empty);
            this.ColorInterpretation = Enum.GetValues<DataElement.PhotometricInterpretation>().FirstOrDefault(p => p.ToString().Equals(photometric, StringComparison.OrdinalIgnoreCase));

            // Only optical paths that carry red palette data become channels.
            var paths = item.FindSequences(DataElement.ElementTag.OpticalPathSequence).SelectMany(s => s)
                .Where(p => p.FindElements(DataElement.ElementTag.RedPaletteColorLookupTableData).Any()).ToList();
            if (paths.Count > 0)
            {
                // First() throws if a path lacks one of the six descriptors or tables.
                ushort[] Table(DataItem p, DataElement.ElementTag tag) => p.FindElements(tag).First().GetUInt16Array();
                // A channel without an optical path identifier is named by its 1-based position,
                // e.g. "Channel 2".
                this.Channels = paths.Select((p, i) => new ColorLookupTableChannel(
                    p.FindElements(DataElement.ElementTag.OpticalPathIdentifier).FirstOrDefault()?.GetString() ?? "Channel " + (i + 1),
                    Table(p, DataElement.ElementTag.RedPaletteColorLookupTableDescriptor), Table(p, DataElement.ElementTag.GreenPaletteColorLookupTableDescriptor), Table(p, DataElement.ElementTag.BluePaletteColorLookupTableDescriptor),
                    Table(p, DataElement.ElementTag.RedPaletteColorLookupTableData), Table(p, DataElement.ElementTag.GreenPaletteColorLookupTableData), Table(p, DataElement.ElementTag.BluePaletteColorLookupTableData))).ToArray();
            }

            var pixelData = item.FindElements(DataElement.ElementTag.PixelData).FirstOrDefault();
            // A layer needs pixel data and a positive tile size, since both tile indexing and
            // frame slicing divide by them.
            if (pixelData == null || this.m_tileWidth <= 0 || this.m_tileHeight <= 0)
            {
                throw new DicomException("The image has no pixel data: " + path);
            }
            if (pixelData.Length == -1)
            {
                // Encapsulated data: each fragment after the offset table is taken as one frame.
                this.m_frames = pixelData.Fragments.ToArray();
            }
            else
            {
                // native frames follow one another
                long frameSize = (long)this.m_tileWidth * this.m_tileHeight * this.m_samplesPerPixel * (this.m_bitsAllocated / 8);
                var (offset, length) = pixelData.Fragments[0];
                // Native frames are packed end to end, so frame i starts at offset + i ×
                // frameSize. Integer division drops any trailing bytes that do not fill a whole
                // frame.
                this.m_frames = Enumerable.Range(0, (int)(length / frameSize)).Select(i => (offset + i * frameSize, frameSize)).ToArray();
            }
        }

        public string Path { get; protected set; }

        /// <summary>
        /// The position and length of each frame in the file, and their compression.
        /// </summary>
        public IReadOnlyList<(long Offset, long Length)> Frames { get { return this.m_frames; } }

        public DicomCompression Compression { get { return this.m_compression; } }

        /// <summary>
        /// Full-resolution pixels per pixel of this layer.
        /// </summary>
        public double DownsampleFactor { get; set; } = 1;

        public int Width { get; protected set; }

        public int Height { get; protected set; }

        /// <summary>
        /// The image's size and its offset on the slide, in mm.
        /// </summary>
        public double WidthInSlide { get; protected set; }

        public double HeightInSlide { get; protected set; }

        public double XOffsetInSlide { get; protected set; }

        public double YOffsetInSlide { get; protected set; }

        public double ZOffset { get; protected set; }

        public DataElement.PhotometricInterpretation ColorInterpretation { get; protected set; }

        /// <summary>
        /// The palette channels of the optical paths; null for a colour or grey image.
        /// </summary>
        public ColorLookupTableChannel[] Channels { get; protected set; }

        /// <summary>
        /// Draws the region at (x, y), in full-resolution pixels, of width x height layer pixels
        /// into the surface at (outX, outY), scaled to outWidth x outHeight. Palette channels are
        /// rendered through their lookup tables with the options.
        /// </summary>
        public Task ReadRegion(BitmapData surface, ChannelRenderOption[] channels, int outX, int outY, int x, int y, int width, int height, int outWidth, int outHeight)
        {
            // x and y are in full-resolution pixels and become layer pixels here. With
            // DownsampleFactor 4, x = 4096 gives left = 1024. width and height are already in
            // layer pixels.
            double left = x / this.DownsampleFactor, top = y / this.DownsampleFactor;
            double scaleX = (double)outWidth / width, scaleY = (double)outHeight / height;
            // Ceiling division gives the tile grid: a width of 1000 with 256-pixel tiles gives 4
            // columns.
            int across = (this.Width + this.m_tileWidth - 1) / this.m_tileWidth, down = (this.Height + this.m_tileHeight - 1) / this.m_tileHeight;

            using (var region = new Bitmap(outWidth, outHeight, PixelFormat.Format32bppArgb))
            {
                var data = region.LockBits(new Rectangle(0, 0, outWidth, outHeight), ImageLockMode.ReadWrite, region.PixelFormat);
                using (var stream = this.m_accessor.OpenRead(this.Path))
                {
                    // Starts at the tile row that holds the top edge and stops once a row begins
                    // at or below top + height, so only overlapping rows are decoded.
                    for (int row = Math.Max(0, (int)(top / this.m_tileHeight)); row < down && row * this.m_tileHeight < top + height; row++)
                    {
                        for (int column = Math.Max(0, (int)(left / this.m_tileWidth)); column < across && column * this.m_tileWidth < left + width; column++)
                        {
                            int index = row * across + column;
                            // Tiles beyond the last frame are skipped. Their area keeps the
                            // scratch bitmap's initial pixels.
                            if (index >= this.m_frames.Length)
                            {
                                continue;
                            }
                            using (var frame = this.DecodeFrame(stream, this.m_frames[index]))
                            {
                                // The tile's layer position relative to the region is scaled to
                                // output pixels. For example, column 4 with 256-pixel tiles and
                                // left = 1000 at scaleX 0.5 lands at (1024 − 1000) × 0.5 = 12.
                                FasterBitmaps.Copy(frame, data, (float)((column * this.m_tileWidth - left) * scaleX), (float)((row * this.m_tileHeight - top) * scaleY),
                                    (float)(frame.Width * scaleX), (float)(frame.Height * scaleY), false);
                            }
                        }
                    }
                }
                // Unlocked before the region bitmap is passed to the channel renderers or copied.
                region.UnlockBits(data);

                if (this.Channels != null && channels != null)
                {
                    using (var rendered = new Bitmap(outWidth, outHeight, PixelFormat.Format32bppArgb))
                    {
                        var renderedData = rendered.LockBits(new Rectangle(0, 0, outWidth, outHeight), ImageLockMode.ReadWrite, rendered.PixelFormat);
                        // Every option with an in-range index is rendered into the same target, in
                        // the order given; options naming a missing channel are ignored.
                        foreach (var option in channels.Where(o => o.Index >= 0 && o.Index < this.Channels.Length))
                        {
                            this.Channels[option.Index].Render(region, renderedData, option);
                        }
                        rendered.UnlockBits(renderedData);
                        FasterBitmaps.Copy(rendered, surface, outX, outY);
                    }
                }
                else
                {
                    FasterBitmaps.Copy(region, surface, outX, outY);
                }
            }
            // All work is done synchronously before returning, so the task is already complete.
            return Task.CompletedTask;
        }

        private Bitmap DecodeFrame(Stream stream, (long Offset, long Length) frame)
        {
            // Each call seeks on the shared stream and reads the whole frame into memory.
            stream.Seek(frame.Offset, SeekOrigin.Begin);
            var bytes = new byte[frame.Length];
            stream.ReadExactly(bytes, 0, bytes.Length);
            switch (this.m_compression)
            {
                case DicomCompression.Jpeg:
                    // The decoded image is copied into a new Bitmap so the result no longer
                    // depends on the memory stream, which GDI+ requires to stay open for an Image
                    // made from a stream.
                    using (var image = Image.FromStream(new MemoryStream(bytes)))
                    {
                        return new Bitmap(image);
                    }
                case DicomCompression.Jpeg2000:
                    // For the ICT and RCT interpretations the components are YCbCr, and the
                    // decoder is told so.
                    var ycc = this.ColorInterpretation == DataElement.PhotometricInterpretation.YbrIct || this.ColorInterpretation == DataElement.PhotometricInterpretation.YbrRct;
                    var codestream = new MemoryStream(bytes);
                    // Decodes the full tile at resolution level 0.
                    return new OpenJpegStreamSource(codestream, OpenJpegStreamSource.DetectCodec(codestream), ycc ? WsiColorSpace.YCbCr : WsiColorSpace.Rgb)
                        .GetRegion(0, 0, this.m_tileWidth, this.m_tileHeight, 0);
                default:
                    return this.ToBitmap(bytes);
            }
        }

        /// <summary>
        /// Uncompressed samples: grey (8 or 16 bits, to 8) or RGB.
        /// </summary>
        private Bitmap ToBitmap(byte[] bytes)
        {
            var argb = new int[this.m_tileWidth * this.m_tileHeight];
            int bytesPerSample = this.m_bitsAllocated / 8;
            for (int i = 0; i < argb.Length; i++)
            {
                // Byte offset of pixel i. With 3 samples of 1 byte, pixel 10 starts at byte 30.
                int at = i * this.m_samplesPerPixel * bytesPerSample;
                // For 16-bit samples the second byte of each little-endian pair is the high byte,
                // so 0x1234 (stored 34 12) becomes 0x12, its top 8 bits.
                int Sample(int s) => bytesPerSample == 2 ? bytes[at + 2 * s + 1] : bytes[at + s];
                // With fewer than 3 samples the first sample is used for all three colours, giving
                // grey.
                int r = Sample(0), g = this.m_samplesPerPixel >= 3 ? Sample(1) : r, b = this.m_samplesPerPixel >= 3 ? Sample(2) : r;
                if (this.ColorInterpretation == DataElement.PhotometricInterpretation.Monochrome1)
                {
                    // Monochrome1 stores zero as white, so values are inverted.
                    r = g = b = 255 - r;
                }
                // Alpha is fully opaque, and the channels are packed as 0xAARRGGBB.
                argb[i] = unchecked((int)0xFF000000) | r << 16 | g << 8 | b;
            }
            var bitmap = new Bitmap(this.m_tileWidth, this.m_tileHeight, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            for (int y = 0; y < bitmap.Height; y++)
            {
                // Copied row by row because the bitmap's stride can be larger than width × 4
                // bytes.
                System.Runtime.InteropServices.Marshal.Copy(argb, y * bitmap.Width, data.Scan0 + y * data.Stride, bitmap.Width);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }
    }
}
