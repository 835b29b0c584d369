/*
 * Parses one TIFF image file directory and decodes regions of its image. The constructor walks the
 * entries at the reader's position and hands each one to the virtual ProcessDirectoryRecord, which
 * fills the size, layout, compression and colour fields. ReadRegion picks the tiles or strips that
 * cover a region, and DecodeBlock reads and decompresses each one through TiffCodecs, libjpeg or
 * OpenJPEG. ToBitmap or DecodeJpeg then turns the samples into 32-bit pixels, and the blocks are
 * scaled into one bitmap. The reader passed to ReadRegion is moved by the block seeks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BitMiracle.LibJpeg.Classic;
using Obsarix.Lib.Imaging;
using Obsarix.Lib.Imaging.OpenJpeg;
using Obsarix.Lib.IO;

namespace Obsarix.Lib.Wsi.GenericTiff
{
    /// <summary>
    /// One image file directory (IFD) of a TIFF: its image's size, tiles or strips, samples and
    /// compression, and the decoding of a region of it. The directory is read from the reader's
    /// position when it is constructed; subclasses take their own tags in ProcessDirectoryRecord.
    /// </summary>
    public class TiffDirectory
    {
        private TiffWsi m_tiff;
        private int m_index;
        private bool m_bigTiff;
        private bool m_isSubIfd;
        /// <summary>
        /// Starts as little-endian and is replaced by the reader's byte order in the constructor.
        /// </summary>
        private bool m_isLittleEndian = true;
        private long m_width;
        private long m_height;
        /// <summary>
        /// Stays 1 unless it is set after parsing; ReadRegion divides full-resolution coordinates
        /// by it.
        /// </summary>
        private double m_downsampleFactor = 1;
        private long m_tileWidth;
        private long m_tileHeight;
        private long[] m_tileOffsets;
        private long[] m_tileByteCounts;
        private long[] m_stripOffsets;
        private long[] m_stripByteCounts;
        private long m_rowsPerStrip;
        /// <summary>
        /// These defaults stand for absent tags: one bit per sample, one sample, no compression,
        /// BlackIsZero, contiguous samples and inches.
        /// </summary>
        private int[] m_bitsPerSample = { 1 };
        private int m_samplesPerPixel = 1;
        private int[] m_extraSamples;
        private long[] m_maxSampleValues;
        private TiffCompression m_compression = TiffCompression.NoCompression;
        private TiffPhotometricInterpretation m_photometric = TiffPhotometricInterpretation.BlackIsZero;
        private TiffPlanarConfigurationType m_planarConfiguration = TiffPlanarConfigurationType.Contiguous;
        private TiffPredictor m_predictor = TiffPredictor.NoPredictor;
        private string m_description;
        private TiffDirectoryRecord m_descriptionRecord;
        private long[] m_subIfds;
        private int m_newSubfileType;
        private byte[] m_jpegTables;
        private ushort[] m_colorMap;
        private double m_xResolution;
        private double m_yResolution;
        private TiffResolutionUnit m_resolutionUnit = TiffResolutionUnit.Inch;
        private int m_channelIndex = -1;
        private int[] m_layers;
        private int m_timeFrameIndex = -1;
        private long m_nextOffset;
        private HashSet<TiffTag> m_tags = new HashSet<TiffTag>();

        /// <summary>
        /// Reads the directory at the reader's position; isSubIfd marks a directory reached
        /// through another's SubIFDs.
        /// </summary>
        public TiffDirectory(TiffWsi tiff, ExtendedBinaryReader br, int index, bool bigTiff, bool isSubIfd = false)
        {
            this.Tiff = tiff;
            this.Index = index;
            this.BigTiff = bigTiff;
            this.IsSubIfd = isSubIfd;
            // Later reads of 16-bit samples and predictor sums use this same byte order.
            this.IsLittleEndian = br.LittleEndian;

            // The entry count is 2 bytes in a classic TIFF and 8 in a BigTIFF. That many entries
            // follow, then the next directory's offset of 4 or 8 bytes.
            long count = bigTiff ? br.ReadInt64() : br.ReadUInt16();
            for (long i = 0; i < count; i++)
            {
                // A record whose values lie elsewhere in the file returns the reader to the
                // following entry, so the loop keeps reading entries in order.
                var record = new TiffDirectoryRecord(br, bigTiff);
                this.Tags.Add(record.Tag);
                this.ProcessDirectoryRecord(br, record);
            }
            this.NextOffset = bigTiff ? br.ReadInt64() : br.ReadUInt32();

            // Set only after all entries, since ImageHeight may come after RowsPerStrip. Without a
            // usable RowsPerStrip the whole image is one strip.
            if (this.RowsPerStrip <= 0)
            {
                this.RowsPerStrip = this.Height;
            }
        }

        /// <summary>
        /// A copy of another directory, for a subclass that takes over a parsed directory.
        /// </summary>
        public TiffDirectory(TiffDirectory source)
        {
            // Copies every instance field declared by TiffDirectory, by reference, so the tag set
            // and the arrays are shared with source. Fields that a subclass declares keep their
            // defaults.
            foreach (var field in typeof(TiffDirectory).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
            {
                field.SetValue(this, field.GetValue(source));
            }
        }

        public TiffWsi Tiff { get { return this.m_tiff; } set { this.m_tiff = value; } }
        public int Index { get { return this.m_index; } set { this.m_index = value; } }
        public bool BigTiff { get { return this.m_bigTiff; } set { this.m_bigTiff = value; } }
        public bool IsSubIfd { get { return this.m_isSubIfd; } set { this.m_isSubIfd = value; } }
        public bool IsLittleEndian { get { return this.m_isLittleEndian; } set { this.m_isLittleEndian = value; } }
        public long Width { get { return this.m_width; } set { this.m_width = value; } }
        public long Height { get { return this.m_height; } set { this.m_height = value; } }

        /// <summary>
        /// Full-resolution pixels per pixel of this directory.
        /// </summary>
        public double DownsampleFactor { get { return this.m_downsampleFactor; } set { this.m_downsampleFactor = value; } }
        public long TileWidth { get { return this.m_tileWidth; } set { this.m_tileWidth = value; } }
        public long TileHeight { get { return this.m_tileHeight; } set { this.m_tileHeight = value; } }
        public long[] TileOffsets { get { return this.m_tileOffsets; } set { this.m_tileOffsets = value; } }
        public long[] TileByteCounts { get { return this.m_tileByteCounts; } set { this.m_tileByteCounts = value; } }
        public long[] StripOffsets { get { return this.m_stripOffsets; } set { this.m_stripOffsets = value; } }
        public long[] StripByteCounts { get { return this.m_stripByteCounts; } set { this.m_stripByteCounts = value; } }
        public long RowsPerStrip { get { return this.m_rowsPerStrip; } set { this.m_rowsPerStrip = value; } }
        public int[] BitsPerSample { get { return this.m_bitsPerSample; } set { this.m_bitsPerSample = value; } }
        public int SamplesPerPixel { get { return this.m_samplesPerPixel; } set { this.m_samplesPerPixel = value; } }
        public int[] ExtraSamples { get { return this.m_extraSamples; } set { this.m_extraSamples = value; } }
        public long[] MaxSampleValues { get { return this.m_maxSampleValues; } set { this.m_maxSampleValues = value; } }
        public TiffCompression Compression { get { return this.m_compression; } set { this.m_compression = value; } }
        public TiffPhotometricInterpretation PhotometricInterpretation { get { return this.m_photometric; } set { this.m_photometric = value; } }
        public TiffPlanarConfigurationType PlanarConfiguration { get { return this.m_planarConfiguration; } set { this.m_planarConfiguration = value; } }
        public TiffPredictor Predictor { get { return this.m_predictor; } set { this.m_predictor = value; } }
        public string Description { get { return this.m_description; } set { this.m_description = value; } }

        /// <summary>
        /// The ImageDescription entry, which tells where its text lies in the file.
        /// </summary>
        public TiffDirectoryRecord DescriptionRecord { get { return this.m_descriptionRecord; } set { this.m_descriptionRecord = value; } }
        public long[] SubIFDs { get { return this.m_subIfds; } set { this.m_subIfds = value; } }
        public int NewSubfileType { get { return this.m_newSubfileType; } set { this.m_newSubfileType = value; } }
        public byte[] JpegTables { get { return this.m_jpegTables; } set { this.m_jpegTables = value; } }
        public ushort[] ColorMap { get { return this.m_colorMap; } set { this.m_colorMap = value; } }
        public double XResolution { get { return this.m_xResolution; } set { this.m_xResolution = value; } }
        public double YResolution { get { return this.m_yResolution; } set { this.m_yResolution = value; } }
        public TiffResolutionUnit ResolutionUnit { get { return this.m_resolutionUnit; } set { this.m_resolutionUnit = value; } }

        /// <summary>
        /// The channel, layers (Z) and time frame this directory holds; -1 and null for all.
        /// </summary>
        public int ChannelIndex { get { return this.m_channelIndex; } set { this.m_channelIndex = value; } }
        public int[] Layers { get { return this.m_layers; } set { this.m_layers = value; } }
        public int TimeFrameIndex { get { return this.m_timeFrameIndex; } set { this.m_timeFrameIndex = value; } }

        /// <summary>
        /// The offset of the next directory in the chain; 0 for the last.
        /// </summary>
        public long NextOffset { get { return this.m_nextOffset; } set { this.m_nextOffset = value; } }

        /// <summary>
        /// Every tag the directory has, handled or not.
        /// </summary>
        public HashSet<TiffTag> Tags { get { return this.m_tags; } }

        /// <summary>
        /// Tiles need offsets and a positive tile size; otherwise the strip fields describe the
        /// layout.
        /// </summary>
        public bool IsTiled { get { return this.TileOffsets != null && this.TileWidth > 0 && this.TileHeight > 0; } }

        /// <summary>
        /// Micrometres per pixel from the X resolution tag, or 0 when there is none.
        /// </summary>
        public double MicrometresPerPixel
        {
            get
            {
                // For example, 40000 pixels per centimetre gives 0.25 µm and 100000 per inch gives
                // 0.254 µm. Any unit other than those two gives 0.
                if (this.XResolution <= 0)
                {
                    return 0;
                }
                return this.ResolutionUnit == TiffResolutionUnit.Centimeter ? 10000 / this.XResolution
                     : this.ResolutionUnit == TiffResolutionUnit.Inch ? 25400 / this.XResolution : 0;
            }
        }

        /// <summary>
        /// Takes the value of a record. Returns true when the tag is one this class handles.
        /// </summary>
        protected virtual bool ProcessDirectoryRecord(ExtendedBinaryReader br, TiffDirectoryRecord record)
        {
            switch (record.Tag)
            {
                // Single values come from Offset, which holds the first inline value; arrays are
                // read with ReadLongs, from the entry itself or from the file.
                case TiffTag.ImageWidth: this.Width = record.Offset; break;
                case TiffTag.ImageHeight: this.Height = record.Offset; break;
                // BitsPerSample holds one entry per sample, but decoding uses only the first.
                case TiffTag.BitsPerSample: this.BitsPerSample = record.ReadLongs(br).Select(v => (int)v).ToArray(); break;
                case TiffTag.Compression: this.Compression = (TiffCompression)record.Offset; break;
                case TiffTag.PhotometricInterpretation: this.PhotometricInterpretation = (TiffPhotometricInterpretation)record.Offset; break;
                case TiffTag.ImageDescription:
                    this.Description = record.ReadString(br);
                    this.DescriptionRecord = record;
                    break;
                case TiffTag.StripOffsets: this.StripOffsets = record.ReadLongs(br); break;
                case TiffTag.StripByteCounts: this.StripByteCounts = record.ReadLongs(br); break;
                case TiffTag.RowsPerStrip: this.RowsPerStrip = record.Offset; break;
                case TiffTag.SamplesPerPixel: this.SamplesPerPixel = (int)record.Offset; break;
                case TiffTag.TileWidth: this.TileWidth = record.Offset; break;
                case TiffTag.TileLength: this.TileHeight = record.Offset; break;
                case TiffTag.TileOffsets: this.TileOffsets = record.ReadLongs(br); break;
                case TiffTag.TileByteCounts: this.TileByteCounts = record.ReadLongs(br); break;
                case TiffTag.NewSubfileType: this.NewSubfileType = (int)record.Offset; break;
                case TiffTag.SubIFDs: this.SubIFDs = record.ReadLongs(br); break;
                case TiffTag.JpegTables: this.JpegTables = record.ReadBytes(br); break;
                // ColorMap values are 16-bit, so the cast to ushort keeps them whole.
                case TiffTag.ColorMap: this.ColorMap = record.ReadLongs(br).Select(v => (ushort)v).ToArray(); break;
                case TiffTag.ExtraSamples: this.ExtraSamples = record.ReadLongs(br).Select(v => (int)v).ToArray(); break;
                case TiffTag.MaxSampleValue: this.MaxSampleValues = record.ReadLongs(br); break;
                case TiffTag.PlanarConfiguration: this.PlanarConfiguration = (TiffPlanarConfigurationType)record.Offset; break;
                case TiffTag.Predictor: this.Predictor = (TiffPredictor)record.Offset; break;
                // A rational takes 8 bytes, so in a classic TIFF it never fits inline and Offset
                // is its file position. ReadValues divides the numerator by the denominator.
                case TiffTag.XResolution: this.XResolution = record.ReadValues(br)[0]; break;
                case TiffTag.YResolution: this.YResolution = record.ReadValues(br)[0]; break;
                case TiffTag.ResolutionUnit: this.ResolutionUnit = (TiffResolutionUnit)record.Offset; break;
                // Unhandled tags return false so that an overriding subclass can tell which tags
                // it may still take. The tag has already been added to Tags.
                default: return false;
            }
            return true;
        }

        /// <summary>
        /// Strips are as wide as the image and RowsPerStrip high.
        /// </summary>
        private long BlockWidth { get { return this.IsTiled ? this.TileWidth : this.Width; } }

        private long BlockHeight { get { return this.IsTiled ? this.TileHeight : this.RowsPerStrip; } }

        /// <summary>
        /// The offsets and byte counts of the tiles, or else of the strips.
        /// </summary>
        public (long[] Offsets, long[] ByteCounts) Blocks { get { return this.IsTiled ? (this.TileOffsets, this.TileByteCounts) : (this.StripOffsets, this.StripByteCounts); } }

        /// <summary>
        /// Reads the full-resolution region (x, y, width, height) from this directory, scaled to
        /// scaledWidth x scaledHeight. With a sampleIndex of -1 colour images are drawn in colour
        /// and others by their first sample; else the sample sampleIndex is drawn as grey.
        /// </summary>
        public Task<Bitmap> ReadRegion(ExtendedBinaryReader br, int sampleIndex, long x, long y, int width, int height, int scaledWidth, int scaledHeight)
        {
            // Region coordinates are converted to this directory's pixels, and the scale is output
            // pixels per directory pixel. A width of 1024 at downsample 4 is 256 directory pixels,
            // so a scaledWidth of 512 gives a scale of 2.
            double left = x / this.DownsampleFactor, top = y / this.DownsampleFactor;
            double scaleX = scaledWidth / (width / this.DownsampleFactor), scaleY = scaledHeight / (height / this.DownsampleFactor);
            // Ceiling division: an image 1000 wide in 256-wide blocks has 4 columns.
            long across = (this.Width + this.BlockWidth - 1) / this.BlockWidth, down = (this.Height + this.BlockHeight - 1) / this.BlockHeight;

            var result = new Bitmap(scaledWidth, scaledHeight, PixelFormat.Format32bppArgb);
            var data = result.LockBits(new Rectangle(0, 0, scaledWidth, scaledHeight), ImageLockMode.ReadWrite, result.PixelFormat);
            try
            {
                // The bitmap is cleared first so that parts outside the image show the background,
                // which is white when there is no Tiff.
                FasterBitmaps.Clear(data, this.Tiff?.BackgroundColor ?? Color.White);
                // These are the blocks that touch the region, clamped to the grid. The 1e-9 keeps
                // a region that ends exactly on a block edge from taking the next block: left 0
                // with 256 pixels in 256-wide blocks gives columns 0 to 0.
                long firstColumn = Math.Max(0, (long)Math.Floor(left / this.BlockWidth)), lastColumn = Math.Min(across - 1, (long)Math.Floor((left + width / this.DownsampleFactor - 1e-9) / this.BlockWidth));
                long firstRow = Math.Max(0, (long)Math.Floor(top / this.BlockHeight)), lastRow = Math.Min(down - 1, (long)Math.Floor((top + height / this.DownsampleFactor - 1e-9) / this.BlockHeight));
                for (long row = firstRow; row <= lastRow; row++)
                {
                    for (long column = firstColumn; column <= lastColumn; column++)
                    {
                        // Blocks are numbered row by row. The last strip may be short: a height of
                        // 1000 with 256 rows per strip leaves 232 rows for strip 3. Tiles are
                        // always decoded at full tile size.
                        using (var block = this.DecodeBlock(br, (int)(row * across + column), (int)Math.Min(this.BlockHeight, this.Height - row * this.BlockHeight), sampleIndex))
                        {
                            // Each block is drawn at its offset from the region's corner,
                            // multiplied by the scale, and at its own size multiplied by the
                            // scale.
                            FasterBitmaps.Copy(block, data, (float)((column * this.BlockWidth - left) * scaleX), (float)((row * this.BlockHeight - top) * scaleY),
                                (float)(block.Width * scaleX), (float)(block.Height * scaleY), false);
                        }
                    }
                }
            }
            finally
            {
                // Runs even when a block fails to decode, so the bitmap is never left locked.
                result.UnlockBits(data);
            }
            // All work is done synchronously and the task is already complete. The caller owns the
            // returned bitmap.
            return Task.FromResult(result);
        }

        /// <summary>
        /// Decodes one tile or strip: uncompressed, LZW, Deflate, PackBits, JPEG or JPEG 2000.
        /// </summary>
        private Bitmap DecodeBlock(ExtendedBinaryReader br, int index, int rows, int sampleIndex)
        {
            var (offsets, byteCounts) = this.Blocks;
            int samples = this.SamplesPerPixel;
            // With separate planes, the block list holds every block of sample 0, then every block
            // of sample 1, and so on. With 3 samples and 30 offsets, block 5 of sample 2 is index
            // 25. A sampleIndex of -1 takes plane 0, and the single sample is then drawn as grey.
            if (this.PlanarConfiguration == TiffPlanarConfigurationType.Separate && samples > 1)
            {
                // each sample has its own blocks, one plane after the other
                index += Math.Max(0, sampleIndex) * (offsets.Length / samples);
                samples = 1;
                sampleIndex = 0;
            }
            // This moves the shared reader, and the caller's position is not restored.
            br.BaseStream.Seek(offsets[index], SeekOrigin.Begin);
            var bytes = br.ReadBytes((int)byteCounts[index]);
            // Strips span the image width and have the row count passed in; tiles keep their full
            // size even at the image edge.
            int width = (int)this.BlockWidth, height = this.IsTiled ? (int)this.TileHeight : rows;

            byte[] raw;
            switch (this.Compression)
            {
                case TiffCompression.NoCompression: raw = bytes; break;
                case TiffCompression.Lzw: raw = TiffCodecs.DecodeLzw(bytes); break;
                case TiffCompression.Deflate:
                case TiffCompression.AdobeDeflate: raw = TiffCodecs.DecodeDeflate(bytes); break;
                case TiffCompression.PackBits: raw = TiffCodecs.DecodePackBits(bytes); break;
                case TiffCompression.Jpeg:
                // JPEG and JPEG 2000 blocks return a finished bitmap and skip both the predictor
                // and ToBitmap.
                case TiffCompression.JpegTechnote2: return this.DecodeJpeg(bytes);
                case TiffCompression.Jpeg2000:
                case TiffCompression.Jpeg2000Lossy:
                case TiffCompression.Jpeg2000RGB:
                case TiffCompression.Jpeg2000YCbCr:
                    // The block is read as a JPEG 2000 codestream; only the Jpeg2000YCbCr
                    // compression marks it as YCbCr.
                    var source = new OpenJpegStreamSource(new MemoryStream(bytes), Interop.CodecFormat.J2k, this.Compression == TiffCompression.Jpeg2000YCbCr ? WsiColorSpace.YCbCr : WsiColorSpace.Rgb);
                    return source.GetRegion(0, 0, width, height, 0);
                default:
                    // Any other compression throws instead of returning an empty block.
                    throw new TiffException("Unsupported TIFF compression: " + this.Compression);
            }

            if (this.Predictor == TiffPredictor.HorizontalDifferencing)
            {
                // The first BitsPerSample entry serves for all samples. UndoPredictor treats 16
                // bits specially and undoes any other width byte by byte.
                TiffCodecs.UndoPredictor(raw, width, samples, this.BitsPerSample[0], this.IsLittleEndian);
            }
            return this.ToBitmap(raw, width, height, samples, sampleIndex);
        }

        private unsafe Bitmap ToBitmap(byte[] raw, int width, int height, int samples, int sampleIndex)
        {
            // bytesPerSample is 1 for 8-bit and 2 for 16-bit samples. The sample is clamped to
            // those present, so -1 gives 0 and 5 with 3 samples gives 2.
            int bits = this.BitsPerSample[0], bytesPerSample = Math.Max(1, bits / 8);
            // Colour is used only when all samples are asked for, there are at least three, and
            // the photometric is RGB or YCbCr; otherwise one sample is drawn.
            bool color = sampleIndex < 0 && samples >= 3 && (this.PhotometricInterpretation == TiffPhotometricInterpretation.Rgb || this.PhotometricInterpretation == TiffPhotometricInterpretation.YCbCr);
            int sample = Math.Min(Math.Max(0, sampleIndex), samples - 1);

            int Value(long pixel, int s)
            {
                // Samples are interleaved per pixel. A 16-bit value keeps its high byte, so 0x1234
                // shows as 0x12. A sample past the end of the decoded data reads as 0.
                long at = (pixel * samples + s) * bytesPerSample;
                if (at + bytesPerSample > raw.Length)
                {
                    return 0;
                }
                return bits == 16 ? TiffCodecs.Read16(raw, (int)at, this.IsLittleEndian) >> 8 : raw[at];
            }

            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            for (int y = 0; y < height; y++)
            {
                byte* row = (byte*)data.Scan0 + (long)y * data.Stride;
                for (int x = 0; x < width; x++)
                {
                    long pixel = (long)y * width + x;
                    int r, g, b;
                    if (color)
                    {
                        r = Value(pixel, 0); g = Value(pixel, 1); b = Value(pixel, 2);
                    }
                    else if (this.PhotometricInterpretation == TiffPhotometricInterpretation.PaletteColor && this.ColorMap != null)
                    {
                        // Palette pixels are indexes into ColorMap, which holds all the red
                        // entries, then all the green, then all the blue. Each entry is 16 bits
                        // and is cut to 8.
                        int v = bits == 16 ? TiffCodecs.Read16(raw, (int)(pixel * 2), this.IsLittleEndian) : raw[pixel];
                        int entries = this.ColorMap.Length / 3;
                        r = this.ColorMap[v] >> 8; g = this.ColorMap[entries + v] >> 8; b = this.ColorMap[2 * entries + v] >> 8;
                    }
                    else
                    {
                        // WhiteIsZero is inverted so that a value of 0 shows as white.
                        r = g = b = this.PhotometricInterpretation == TiffPhotometricInterpretation.WhiteIsZero ? 255 - Value(pixel, sample) : Value(pixel, sample);
                    }
                    // Format32bppArgb is stored in memory as blue, green, red, alpha; an alpha of
                    // 255 makes every pixel opaque.
                    row[x * 4] = (byte)b;
                    row[x * 4 + 1] = (byte)g;
                    row[x * 4 + 2] = (byte)r;
                    row[x * 4 + 3] = 255;
                }
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }

        /// <summary>
        /// A JPEG tile or strip, with the directory's JPEGTables put before it. RGB photometric
        /// means the JPEG holds RGB, not YCbCr.
        /// </summary>
        private unsafe Bitmap DecodeJpeg(byte[] bytes)
        {
            var data = bytes;
            // JPEGTables is a JPEG stream that holds only tables. Dropping its end marker and the
            // tile's start marker joins the two into one stream. Tables of 4 bytes or fewer are
            // left out.
            if (this.JpegTables != null && this.JpegTables.Length > 4)
            {
                data = this.JpegTables.Take(this.JpegTables.Length - 2).Concat(bytes.Skip(2)).ToArray();
            }

            // A new decompressor is made for each block, because each block becomes a complete
            // JPEG stream of its own.
            var decompress = new jpeg_decompress_struct(new jpeg_error_mgr());
            decompress.jpeg_stdio_src(new MemoryStream(data));
            decompress.jpeg_read_header(true);
            // Marking the data as RGB stops libjpeg from converting it as if it were YCbCr.
            if (this.PhotometricInterpretation == TiffPhotometricInterpretation.Rgb && decompress.Num_components == 3)
            {
                decompress.Jpeg_color_space = J_COLOR_SPACE.JCS_RGB;
            }
            // RGB output gives three bytes per pixel, which the copy below reverses into blue,
            // green, red.
            decompress.Out_color_space = J_COLOR_SPACE.JCS_RGB;
            decompress.jpeg_start_decompress();

            int width = decompress.Output_width, height = decompress.Output_height;
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var bitmapData = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            var line = new byte[1][] { new byte[width * decompress.Output_components] };
            for (int y = 0; y < height; y++)
            {
                // Each call reads one scanline into line[0].
                decompress.jpeg_read_scanlines(line, 1);
                byte* row = (byte*)bitmapData.Scan0 + (long)y * bitmapData.Stride;
                for (int x = 0; x < width; x++)
                {
                    row[x * 4] = line[0][x * 3 + 2];
                    row[x * 4 + 1] = line[0][x * 3 + 1];
                    row[x * 4 + 2] = line[0][x * 3];
                    row[x * 4 + 3] = 255;
                }
            }
            decompress.jpeg_finish_decompress();
            bitmap.UnlockBits(bitmapData);
            return bitmap;
        }
    }
}
