/*
 * Reads regions of pixels from a tiled image file. A header with one magic number points to a
 * second header and to a table of tile entries. The constructor calls Parse once. Parse checks
 * both magic numbers, reads the version, colour space, compression and tile size, and groups the
 * table's tiles into ResLayer objects keyed by time index, z index, channel and resolution level.
 * ReadRegion then picks, for each requested channel, the layer whose downsampling is closest to
 * the requested scale. It decodes the tiles that overlap the region, scales them into one bitmap
 * and renders that bitmap onto a shared output image.
 */
using Obsarix.Lib.IO;
using Obsarix.Lib.Imaging;
using Obsarix.Lib.Imaging.JpegLossless;
using Obsarix.Lib.Imaging.OpenJpeg;
using CodecFormat = Obsarix.Lib.Imaging.OpenJpeg.Interop.CodecFormat;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Obsarix.Lib.Wsi.Olympus
{
    /// <summary>
    /// Parsing happens inside the constructor, so a reader that constructs without throwing already
    /// has its layer list and its Width and Height set.
    /// </summary>
    public class EtsReader : PixelReader
    {
        /// <summary>
        /// Magic number of Sis header
        /// </summary>    
        public const int SisMagicNumber = 0x534953;

        /// <summary>
        /// Magic number of ETS header
        /// </summary>
        public const int EtsMagicNumber = 0x535445;

        /// <summary>
        /// A value of -1 means the tile entries carry no channel value; otherwise the channel is
        /// read from the entry's values at this index plus 2. For example, 1 reads the fourth
        /// value.
        /// </summary>
        private int channelDimension;
        /// <summary>
        /// One ResLayer per distinct combination of time index, z index, channel and resolution
        /// level, as found while Parse walks the tile table.
        /// </summary>
        private List<ResLayer> resolutions;

        /// <summary>
        /// Set from the ETS version: 8 for versions 1 and 2, 16 for versions 3 and 4. Without
        /// channel display limits, ReadRegion builds its default window from this value.
        /// </summary>
        private int bitsPerPixel;
        /// <summary>
        /// Among the versions Parse accepts, this is true for 1 and 3.
        /// </summary>
        private bool unsigned;

        /// <summary>
        /// Parse uses this for four-value tile entries without a channel value, to decide whether
        /// the third value is a z index or a time index.
        /// </summary>
        private bool hasZStacks;
        private bool hasTimeFrames;

        
        /// <summary>
        /// Derived from channelDimension in the constructor; it controls which entry values Parse
        /// may treat as z or time indices.
        /// </summary>
        private bool hasChannels;

        /// <summary>
        /// These three are read from the ETS header and copied into every ResLayer as it is
        /// created.
        /// </summary>
        private CompressionType compression;
        private int compressionQuality;
        private ColorSpaceType colorSpace;

        /// <summary>
        /// The numeric values are those stored in the ETS header; Parse casts the raw integer
        /// directly, so an unlisted number still produces a value.
        /// </summary>
        public enum CompressionType : int
        {
            Raw = 0,
            JPEG = 2,
            JPEG2000 = 3,
            LosslessJPEG = 5,
            PNG = 8,
            BMP = 9
        }

        /// <summary>
        /// As with CompressionType, Parse casts the header integer directly to this type.
        /// </summary>
        public enum ColorSpaceType : int
        {
            Grayscale = 0x01,
            Palette = 0x02,
            RGB = 0x4,
            HSV = 0x05,
            AdobeRGB = 19,
        }

        /// <summary>
        /// Construction opens and parses the file, so an unrecognised header or an unsupported
        /// entry layout throws from here.
        /// </summary>
        public EtsReader(StreamAccessor imageAccessor, string path, int channelDimension, bool hasZStacks, bool hasTimeFrames) : base (imageAccessor, path)
        {
            this.channelDimension = channelDimension;

            this.hasZStacks = hasZStacks;
            this.hasTimeFrames = hasTimeFrames;
            this.hasChannels = !(channelDimension == -1);

            Parse();
        }

        /// <summary>
        /// Changing this after construction does not affect decoding, because each ResLayer kept
        /// its own copy of the compression at Parse time.
        /// </summary>
        public CompressionType Compression
        {
            get
            {
                return compression;
            }

            set
            {
                compression = value;
            }
        }

        public int CompressionQuality
        {
            get
            {
                return compressionQuality;
            }

            set
            {
                compressionQuality = value;
            }
        }

        public ColorSpaceType ColorSpace
        {
            get
            {
                return colorSpace;
            }

            set
            {
                colorSpace = value;
            }
        }


        /// <summary>
        /// Gives every layer the same channel index. Since ReadRegion matches layers against the
        /// channel's Index, all layers then answer to that one channel.
        /// </summary>
        public override void SetChannelIndex(int index)
        {
            foreach (var resLayer in this.resolutions)
                resLayer.ChannelIndex = index;
        }

        /// <summary>
        /// Shifts every layer's channel index by the same amount, so the layers keep their relative
        /// channel numbering.
        /// </summary>
        public override void IncreaseChannelIndex(int increment)
        {
            foreach (var resLayer in this.resolutions)
                resLayer.ChannelIndex = resLayer.ChannelIndex + increment;
        }

        /// <summary>
        /// For a header value with no enum name, ToString yields the number as text.
        /// </summary>
        public override string GetCompression()
        {
            return this.Compression.ToString();
        }

        public override string GetCompressionQuality()
        {
            return this.CompressionQuality.ToString();
        }

        /// <summary>
        /// x, y, width and height are in level-0 pixels, since level 0 has a coefficient of 1. The
        /// output is width*scale by height*scale. For example, width 1000 at scale 0.25 gives 250
        /// output pixels.
        /// </summary>
        public override async Task<Bitmap> ReadRegion(byte[,] mask, Color bgColor, long x, long y, long width, long height, double scale, int timeFrameIndex, int zStackIndex, IEnumerable<Tuple<VsiChannel, ChannelRenderOption>> channels)
        {
            int destWidth = Convert.ToInt32(Math.Round(width * scale));
            int destHeight = Convert.ToInt32(Math.Round(height * scale));

            // A region that rounds to zero output pixels gives null rather than a bitmap.
            if (destWidth <= 0 || destHeight <= 0)
                return null;

            // The output stays locked while the channels are processed, so every channel copies or
            // renders into the same pixel buffer; it is unlocked after the loop.
            Bitmap image = new Bitmap(destWidth, destHeight, PixelFormat.Format32bppPArgb);
            BitmapData data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, image.PixelFormat);

            // One stream serves all tile reads for all channels; ResLayer.ReadBlock seeks on it
            // before every tile, so the awaited reads run one after another.
            using (var stream = Accessor.OpenRead(this.Path))
            using (var br = new BinaryReader(stream))
            {
                foreach (var channelInfo in channels)
                {
                    var channel = channelInfo.Item1;
                    var option = channelInfo.Item2;

                    // Among layers for the requested time, z and channel, the closest coefficient
                    // to 1/scale wins. At scale 0.25, 1/scale is 4, so a resolution-2 layer
                    // (coefficient 4) is chosen if one exists, otherwise the nearest power of two.
                    var layer = this.resolutions
                            .Where(l => l.BlockCIndex == timeFrameIndex && l.BlockZIndex == zStackIndex && l.ChannelIndex == channel.Index)
                            .OrderBy(l => Math.Abs(l.Coefficient - 1.0 / scale))
                            .FirstOrDefault();

                    // A channel with no matching layer adds nothing to the output.
                    if (layer == null)
                        continue;

                    // The region size in the chosen layer's own pixels. For example, width 1000 on
                    // a coefficient-4 layer gives 250.
                    double zoomCoefficient = 1 / layer.Coefficient;
                    int regionWidth = Convert.ToInt32(Math.Round(width * zoomCoefficient));
                    int regionHeight = Convert.ToInt32(Math.Round(height * zoomCoefficient));

                    // Kept at least 1 because the inner ReadRegion divides the output width and
                    // height by these values.
                    if (regionWidth <= 0)
                        regionWidth = 1;
                    if (regionHeight <= 0)
                        regionHeight = 1;

                    // Without channel limits, the window runs from 0 to 2^bitsPerPixel, for
                    // example 0 to 256 for 8-bit data.
                    double[] displayLimits = channel.DisplayLimits != null ?
                                             channel.DisplayLimits
                                           : new double[] { 0, 1 << this.bitsPerPixel };

                    // Clipping fractions are mapped into the current limits. For example, limits 0
                    // to 4096 with clipping 0.1 to 0.5 become 409.6 to 2048. Clearing Clipping on
                    // the caller's option object means channel.Render then receives the option
                    // without it.
                    if (option.Clipping != null)
                    {
                        var range = displayLimits[1] - displayLimits[0];
                        displayLimits = new double[] { range * option.Clipping.Min + displayLimits[0], range * option.Clipping.Max + displayLimits[0] };
                        option.Clipping = null;
                    }

                    // Each channel is first read at the final output size, with its own display
                    // limits, before being merged.
                    using (var channelImage = await ReadRegion(br, mask, bgColor, layer, x, y, regionWidth, regionHeight, destWidth, destHeight, displayLimits))
                    {
                        // Brightfield channels are copied straight into the output, while other
                        // channels go through the channel's own Render with the option.
                        if (channel.Brightfield)
                            FasterBitmaps.Copy(channelImage, data, 0, 0);
                        else
                            channel.Render(channelImage, data, option);
                    }
                }
            }

            image.UnlockBits(data);
            return image;
        }

        /// <summary>
        /// The SIS header is read field by field: magic number, three skipped ints, the 64-bit ETS
        /// header offset, two skipped ints, the 64-bit tile table offset, the number of table
        /// entries, and one skipped int.
        /// </summary>
        private void Parse()
        {
            using (var theStream = Accessor.OpenRead(this.Path))
            using (var reader = new BinaryReader(theStream))
            {
                if (reader.ReadInt32() != SisMagicNumber)
                    throw new UnrecognizedFormatException(Path);

                reader.ReadInt32(); // Header bytes
                reader.ReadInt32(); // Indent
                reader.ReadInt32(); // Reserved
                long etsPos = reader.ReadInt64();
                reader.ReadInt32(); // Number of elements in array
                reader.ReadInt32(); // Size of single element
                long tableOneFileInfoPos = reader.ReadInt64();
                int numberOfFiles = reader.ReadInt32();
                reader.ReadInt32(); // Size of single element

                // ETS HEADER
                reader.BaseStream.Seek(etsPos, SeekOrigin.Begin);

                if (reader.ReadInt32() != EtsMagicNumber)
                    throw new UnrecognizedFormatException(Path, Strings.UnsupportedEtsFormat);

                // The int after the ETS magic number is skipped; the following int is the version
                // that sets sign and bit depth.
                reader.ReadInt32(); // VERSION
                int etsVersion = reader.ReadInt32();

                // Only versions 1 to 4 pass this check, so later checks for higher versions never
                // succeed.
                if (etsVersion < 1 || etsVersion > 4)
                    throw new UnrecognizedFormatException(Path, Strings.UnsupportedEtsVersion);

                this.unsigned = etsVersion == 1 || etsVersion == 3 || etsVersion == 5 || etsVersion == 7 || etsVersion == 9 || etsVersion == 10;
                this.bitsPerPixel = etsVersion < 3 ? 8 : 16;

                // Only the values 1 and 3 are accepted by the switch below; any other count
                // throws.
                int numOfImages = reader.ReadInt32();
                ColorSpace = (ColorSpaceType)reader.ReadInt32();

                Compression = (CompressionType)reader.ReadInt32();
                CompressionQuality = reader.ReadInt32();

                // One tile size applies to every layer built from this file.
                int tileWidth = reader.ReadInt32();
                int tileHeight = reader.ReadInt32();
                reader.ReadInt32(); // Spare

                switch (numOfImages)
                {
                    case 1:
                    case 3:
                        reader.BaseStream.Seek(tableOneFileInfoPos, SeekOrigin.Begin);

                        this.resolutions = new List<ResLayer>();

                        // Each table entry holds a count of values, that many ints, a 64-bit data
                        // offset, a 32-bit data size and two 16-bit fields that are skipped.
                        for (int i = 0; i < numberOfFiles; i++)
                        {
                            int dimNumber = reader.ReadInt32();
                            int[] dimensions = new int[dimNumber];

                            int blockCIndex = 0;
                            int blockZIndex = 0;
                            int channelIndex = 0;

                            // Read t dims. and all the dimensions
                            for (int d = 0; d < dimNumber; d++)
                                dimensions[d] = reader.ReadInt32();

                            // The first two values are the tile's column and row in its layer's
                            // grid; the last value is the resolution level.
                            int column = dimensions[0];
                            int row = dimensions[1];

                            if (this.channelDimension == -1)
                            {
                                // Single channel image, assuming channel index 0
                                channelIndex = 0;
                            }
                            else
                                channelIndex = dimensions[this.channelDimension + 2];

                            // The entry length decides the layout. With four values, a
                            // channel-less entry's third value is the z index if hasZStacks is
                            // set, otherwise the time index. With five values, the third is z and,
                            // without channels, the fourth is time. With six values, the third is
                            // time and the fourth is z. Other lengths throw.
                            switch (dimensions.Length)
                            {
                                case 4:
                                    if (!hasChannels)
                                    {
                                        if (hasZStacks)
                                            blockZIndex = dimensions[2];
                                        else
                                            blockCIndex = dimensions[2];
                                    }
                                    break;

                                case 5:
                                    blockZIndex = dimensions[2];
                                    if (!hasChannels)
                                        blockCIndex = dimensions[3];
                                    break;

                                case 6:
                                    blockCIndex = dimensions[2];
                                    blockZIndex = dimensions[3];
                                    break;

                                default:
                                    throw new WsiException(string.Format(Strings.UnsupportedEtsFormatWithNDimentions, dimensions.Length));
                            }

                            // The level sets the layer's coefficient as 2 to this power, so level
                            // 3 is downsampled by 8.
                            int resolution = dimensions[dimensions.Length - 1];

                            long dataOffset = reader.ReadInt64();

                            int dataSize = reader.ReadInt32(); // data size
                            reader.ReadUInt16(); // Param2
                            reader.ReadUInt16(); // Param3

                            // Tiles with the same time, level, z and channel go into one layer;
                            // the search is linear over the layers built so far.
                            ResLayer resLayer = resolutions.Where(l => l.BlockCIndex == blockCIndex && l.Resolution == resolution && l.BlockZIndex == blockZIndex && l.ChannelIndex == channelIndex).FirstOrDefault();
                            if (resLayer == null)
                            {
                                resLayer = new ResLayer(resolution, tileWidth, tileHeight, Compression, ColorSpace, bitsPerPixel, blockCIndex, blockZIndex, channelIndex, unsigned);
                                resolutions.Add(resLayer);
                            }

                            // An entry with a negative column or row still creates its layer but
                            // adds no tile to it.
                            if (column >= 0 && row >= 0)
                            {
                                resLayer.AddBlock(new Block0 { ContentX = column, ContentY = row, DataOffset = dataOffset, DataSize = dataSize });
                            }
                        }

                        // The first level-0 layer found, whatever its channel, time or z, supplies
                        // the image size.
                        ResLayer resLayerZero = null;
                        resLayerZero = resolutions.Where(l => l.Resolution == 0).FirstOrDefault();
                        if (resLayerZero == null)
                            throw new UnrecognizedFormatException(Path, Strings.EtsLayer0IsMissing);

                        // Must run before Width and Height are read below, since layers hold -1
                        // until their grid is built. After this call AddBlock can no longer be
                        // used.
                        foreach (var resLayer in resolutions)
                            resLayer.CalculateLayerAttributes();

                        // The size counts whole tiles, so it can include padding in the last tile
                        // column and row.
                        Width = resLayerZero.Width;
                        Height = resLayerZero.Height;
                        break;

                    default:
                        throw new UnrecognizedFormatException(Path, Strings.UnsupportedEtsFormatUnsupportedImagesNumber);
                }
            }
        }

        /// <summary>
        /// Holds the tiles of one resolution level for one time, z and channel combination.
        /// AddBlock is called while parsing, then CalculateLayerAttributes once, then ReadBlock for
        /// any reads.
        /// </summary>
        class ResLayer
        {
            /// <summary>
            /// Indexed by column minus minX and row minus minY; positions with no tile stay null.
            /// </summary>
            Block0[,] block0Array;

            /// <summary>
            /// These start at the opposite extremes so the first added tile sets all four bounds.
            /// </summary>
            int minX;
            int minY;
            int maxX;
            int maxY;

            CompressionType compression;
            ColorSpaceType colorSpace;

            int bitsPerPixel;

            bool unsigned;

            int blockRows;
            int blockColumns;

            double coefficient;

            long width;
            long height;

            int tileWidth;
            int tileHeight;

            int blockCIndex;
            int blockZIndex;

            /// <summary>
            /// Collects tiles during parsing only; it is set to null once the grid array is built.
            /// </summary>
            List<Block0> block0s;

            /// <summary>
            /// Resolution level
            /// </summary>
            public int Resolution { get; protected set; }

            /// <summary>
            /// Set at Parse time from the tile entry, and later changed by the reader's channel
            /// index methods.
            /// </summary>
            public int ChannelIndex { get; internal set; }

            public ResLayer(int resolution, int tileWidth, int tileHeight, CompressionType compression, ColorSpaceType colorSpace, int bitsPerPixel, int blockCIndex, int blockZIndex, int channelIndex, bool unsigned)
            {
                this.Resolution = resolution;

                this.Width = -1;
                this.Height = -1;

                this.TileWidth = tileWidth;
                this.TileHeight = tileHeight;

                this.Block0s = new List<Block0>();

                this.minX = int.MaxValue;
                this.minY = int.MaxValue;
                this.maxX = int.MinValue;
                this.maxY = int.MinValue;

                this.unsigned = unsigned;

                this.compression = compression;
                this.colorSpace = colorSpace;

                this.BlockZIndex = blockZIndex;
                this.BlockCIndex = blockCIndex;

                this.ChannelIndex = channelIndex;

                this.bitsPerPixel = bitsPerPixel;

                // For example, resolution 3 gives 8, meaning one layer pixel spans 8 level-0
                // pixels in each direction.
                this.Coefficient = Math.Pow(2, resolution);
            }

            /// <summary>
            /// Number of block rows
            /// </summary>
            public int BlockRows
            {
                get { return blockRows; }
                protected set { blockRows = value; }
            }

            /// <summary>
            /// Number of block columns
            /// </summary>
            public int BlockColumns
            {
                get { return blockColumns; }
                protected set { blockColumns = value; }
            }

            /// <summary>
            /// Coefficient
            /// </summary>
            public double Coefficient
            {
                get { return coefficient; }
                protected set { coefficient = value; }
            }

            /// <summary>
            /// Width
            /// </summary>
            public long Width
            {
                get { return width; }
                set { width = value; }
            }

            /// <summary>
            /// Height
            /// </summary>
            public long Height
            {
                get { return height; }
                set { height = value; }
            }

            /// <summary>
            /// TileWidth
            /// </summary>
            public int TileWidth
            {
                get { return tileWidth; }
                set { tileWidth = value; }
            }

            /// <summary>
            /// TileHeight
            /// </summary>
            public int TileHeight
            {
                get { return tileHeight; }
                set { tileHeight = value; }
            }

            public int BlockZIndex
            {
                get { return blockZIndex; }
                internal set { blockZIndex = value; }
            }

            public int BlockCIndex
            {
                get { return blockCIndex; }
                internal set { blockCIndex = value; }
            }

            private List<Block0> Block0s
            {
                get { return block0s; }
                set { block0s = value; }
            }

            /// <summary>
            /// Throws once CalculateLayerAttributes has run, since the list is null from then on.
            /// </summary>
            public void AddBlock(Block0 block)
            {
                if (this.Block0s == null)
                    throw new WsiException(Strings.AddBlockToArray);

                minX = Math.Min(minX, block.ContentX);
                minY = Math.Min(minY, block.ContentY);
                maxX = Math.Max(maxX, block.ContentX);
                maxY = Math.Max(maxY, block.ContentY);

                Block0s.Add(block);
            }

            /// <summary>
            /// For tiles in columns 2 to 5, BlockColumns is 4 and Width is 4 tile widths. The grid
            /// is shifted so column minX becomes 0. When two tiles share a position, the later one
            /// in the list replaces the earlier.
            /// </summary>
            public void CalculateLayerAttributes()
            {
                this.BlockColumns = maxX - minX + 1;
                this.BlockRows = maxY - minY + 1;

                block0Array = new Block0[BlockColumns, BlockRows];

                foreach (Block0 block in Block0s)
                    block0Array[block.ContentX - minX, block.ContentY - minY] = block;

                this.Block0s = null;

                this.Width = BlockColumns * TileWidth;
                this.Height = BlockRows * TileHeight;
            }

            /// <summary>
            /// blockX and blockY are grid indices after the minX and minY shift. A missing tile
            /// returns null, which callers skip.
            /// </summary>
            public async Task<Image> ReadBlock(BinaryReader reader, int blockX, int blockY, double[] displayLimits)
            {
                Block0 block = block0Array[blockX, blockY];
                if (block == null)
                    return null;

                reader.BaseStream.Seek(block.DataOffset, SeekOrigin.Begin);

                // JPEG2000 tiles are decoded from DataSize bytes at the current position. For
                // 16-bit grayscale with limits, the raw samples are windowed to 8-bit gray;
                // otherwise the decoder produces the bitmap.
                if (compression == CompressionType.JPEG2000)
                {
                    var imageFile = new OpenJpegStreamSource(reader.BaseStream, CodecFormat.J2k, WsiColorSpace.Rgb, block.DataSize);
                    if (colorSpace == ColorSpaceType.Grayscale && bitsPerPixel == 16 && displayLimits != null)
                        return ConvertImageRawToBitmap(imageFile.Decode(0, 0, this.TileWidth, this.TileHeight, 0, unsigned), displayLimits);

                    return imageFile.Decode(0, 0, this.TileWidth, this.TileHeight, 0);
                }
                else if (compression == CompressionType.LosslessJPEG)
                {
                    // The lossless JPEG decoder reads from the stream position directly, without
                    // using DataSize.
                    var lsdecoder = new JpegLSDecoder(reader.BaseStream);
                    return lsdecoder.DecodeToBitmap();
                }

                // For the remaining types, exactly DataSize bytes are read; ReadExactlyAsync
                // throws if the stream ends first.
                byte[] imageData = new byte[block.DataSize];
                await reader.BaseStream.ReadExactlyAsync(imageData, 0, imageData.Length);

                if (compression == CompressionType.Raw)
                    return ConvertImageRawToBitmap(imageData, displayLimits);

                // Formats other than raw, such as JPEG, PNG or BMP, are left to GDI+ to decode
                // from the bytes.
                return Image.FromStream(new MemoryStream(imageData));
            }

            /// <summary>
            /// 16-bit grayscale bytes are paired into samples with BitConverter and windowed by the
            /// ushort overload. Any other data is copied as one contiguous run into a 24-bit
            /// bitmap, cut to the shorter of the data and the locked buffer.
            /// </summary>
            private Bitmap ConvertImageRawToBitmap(byte[] imageData, double[] displayLimits)
            {
                if (bitsPerPixel == 16 && colorSpace == ColorSpaceType.Grayscale)
                {
                    ushort[] dst = new ushort[imageData.Length / 2];
                    for (int i = 0; i < imageData.Length; i += 2)
                        dst[i / 2] = BitConverter.ToUInt16(imageData, i);

                    return ConvertImageRawToBitmap(dst, displayLimits);
                }

                Bitmap image = new Bitmap(TileWidth, TileHeight, PixelFormat.Format24bppRgb);
                BitmapData map = image.LockBits(new Rectangle(0, 0, image.Width, image.Height),
                                                  ImageLockMode.WriteOnly, image.PixelFormat);

                int copyLength = Math.Min(imageData.Length, Math.Abs(map.Stride) * image.Height);
                Marshal.Copy(imageData, 0, map.Scan0, copyLength);
                image.UnlockBits(map);

                return image;
            }

            /// <summary>
            /// Each sample v becomes (v - low) / (high - low) * 255, clamped to 0..255. For
            /// example, limits 1000 to 3000 and v = 2000 give 127.5, which Convert.ToByte rounds to
            /// 128. The result is written to blue, green and red with full alpha. rawImage must
            /// hold at least TileWidth*TileHeight samples.
            /// </summary>
            private unsafe Bitmap ConvertImageRawToBitmap(ushort[] rawImage, double[] displayLimits)
            {
                Bitmap image = new Bitmap(TileWidth, TileHeight, PixelFormat.Format32bppPArgb);
                BitmapData map = image.LockBits(new Rectangle(0, 0, image.Width, image.Height),
                                                ImageLockMode.ReadWrite, image.PixelFormat);

                double ratio = displayLimits[1] - displayLimits[0];
                byte* scan0 = (byte*)map.Scan0.ToPointer();

                for (int imageY = 0; imageY < TileHeight; imageY++)
                    for (int imageX = 0; imageX < TileWidth; imageX++)
                    {
                        int rawOffset = imageY * TileWidth + imageX;
                        byte R = Convert.ToByte(Math.Min(255, Math.Max(0, (((double)rawImage[rawOffset]) - (double)displayLimits[0]) / ratio * 255)));

                        int offset = imageY * map.Stride + imageX * 4;
                        scan0[offset] = R; // B
                        scan0[offset + 1] = R; // G
                        scan0[offset + 2] = R; // R
                        scan0[offset + 3] = unchecked((byte)-1); // A
                    }

                image.UnlockBits(map);

                return image;
            }
        }

        /// <summary>
        /// Converts the level-0 origin into layer pixels by dividing by the coefficient. It walks
        /// the whole tile grid and decodes only the tiles whose rectangle overlaps the region. Each
        /// decoded tile is copied scaled by destWidth/regionWidth at its offset from the region
        /// origin. For example, at ratio 1 a tile at X 512 with regionX 400 lands at output x 112.
        /// </summary>
        async Task<Bitmap> ReadRegion(BinaryReader br, byte[,] mask, Color bgColor, ResLayer resLayer, long x, long y, int regionWidth, int regionHeight, int destWidth, int destHeight, double[] displayLimits)
        {
            double overlayRatio = (double)destWidth / (double)regionWidth;
            int regionX = Convert.ToInt32(Math.Round(x / resLayer.Coefficient));
            int regionY = Convert.ToInt32(Math.Round(y / resLayer.Coefficient));

            Bitmap image = new Bitmap(destWidth, destHeight, PixelFormat.Format32bppPArgb);
            BitmapData map = image.LockBits(new Rectangle(0, 0, image.Width, image.Height),
                                            ImageLockMode.WriteOnly, image.PixelFormat);

            Rectangle regionRectangle = new Rectangle(regionX, regionY, regionWidth, regionHeight);
            Rectangle rectangleBlock = new Rectangle(0, 0, resLayer.TileWidth, resLayer.TileHeight);

            for (int blockY = 0; blockY < resLayer.BlockRows; blockY++)
            {
                // The tile rectangle returns to column 0 at the start of each grid row, while its
                // Y advances per row below.
                rectangleBlock.X = 0;

                for (int blockX = 0; blockX < resLayer.BlockColumns; blockX++)
                {
                    if (rectangleBlock.IntersectsWith(regionRectangle))
                    {
                        using (Bitmap decodedBlock = (Bitmap)await resLayer.ReadBlock(br, blockX, blockY, displayLimits))
                        {
                            if (decodedBlock != null)
                                FasterBitmaps.Copy(decodedBlock,
                                map,
                                Convert.ToInt32(Math.Ceiling((rectangleBlock.X - regionX) * overlayRatio)),
                                Convert.ToInt32(Math.Ceiling((rectangleBlock.Y - regionY) * overlayRatio)),
                                Convert.ToInt32(Math.Ceiling(rectangleBlock.Width * overlayRatio)),
                                Convert.ToInt32(Math.Ceiling(rectangleBlock.Height * overlayRatio)),
                                false
                                );
                        }
                    }

                    rectangleBlock.X += resLayer.TileWidth;
                }

                rectangleBlock.Y += resLayer.TileHeight;
            }

            image.UnlockBits(map);

            // The mask replaces the alpha byte of every output pixel. It is indexed [x, y] and
            // must cover at least destWidth by destHeight entries.
            if (mask != null)
            {
                BitmapData data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height),
                                                ImageLockMode.ReadWrite, image.PixelFormat);

                unsafe
                {
                    byte* scan0 = (byte*)data.Scan0.ToPointer();
                    for (int imageY = 0; imageY < data.Height; imageY++)
                        for (int imageX = 0; imageX < data.Width; imageX++)
                        {
                            int offset = imageY * data.Stride + imageX * 4;
                            scan0[offset + 3] = mask[imageX, imageY];
                        }
                }

                image.UnlockBits(data);
            }

            return image;
        }

        /// <summary>
        /// One tile's column and row as stored in the file, plus the byte offset and byte count of
        /// its encoded data.
        /// </summary>
        class Block0
        {
            int contentX;
            int contentY;

            long dataOffset;
            long dataSize;

            /// <summary>
            /// ContentX
            /// </summary>
            public int ContentX
            {
                get { return contentX; }
                set { contentX = value; }
            }

            /// <summary>
            /// ContentY
            /// </summary>
            public int ContentY
            {
                get { return contentY; }
                set { contentY = value; }
            }

            /// <summary>
            /// DataOffset
            /// </summary>
            public long DataOffset
            {
                get { return dataOffset; }
                set { dataOffset = value; }
            }

            /// <summary>
            /// DataSize
            /// </summary>
            public long DataSize
            {
                get { return dataSize; }
                set { dataSize = value; }
            }
        }
    }
}
