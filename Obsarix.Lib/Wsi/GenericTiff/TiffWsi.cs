using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Obsarix.Lib.Anonymization;
using Obsarix.Lib.IO;

namespace Obsarix.Lib.Wsi.GenericTiff
{
    /// <summary>
    /// A TIFF as a slide: classic or BigTIFF, little- or big-endian. Its directories are read in
    /// the constructor, each handed to ProcessDirectory, and CreateStructure then builds the slide.
    /// With no subclass it reads a pyramidal TIFF: the largest image is the slide, its reduced
    /// copies are the pyramid, and small images named label, macro or thumbnail (or of the macro
    /// subfile type, or else of another shape, which are labels) are the associated images.
    /// </summary>
    public class TiffWsi : WholeSlideImage
    {
        private bool m_littleEndian;
        private bool m_bigTiff;
        private List<TiffDirectory> m_directories = new List<TiffDirectory>();
        private List<TiffDirectory> m_tiledDirectories = new List<TiffDirectory>();
        private List<TiffDirectory> m_stripDirectories = new List<TiffDirectory>();
        private Dictionary<AssociatedImageType, TiffDirectory> m_associated = new Dictionary<AssociatedImageType, TiffDirectory>();

        public TiffWsi(StreamAccessor accessor) : base(accessor)
        {
            this.FileFormat = "TIFF";
            using (var stream = accessor.OpenRead(accessor.Filename))
            using (var reader = ReadHeader(stream, accessor.Filename, out var littleEndian, out var bigTiff, out var offset))
            {
                this.LittleEndian = littleEndian;
                this.BigTiff = bigTiff;
                var seen = new HashSet<long>();
                for (int index = 0; offset != 0 && offset < stream.Length && seen.Add(offset); index++)
                {
                    stream.Seek(offset, SeekOrigin.Begin);
                    var directory = this.ParseDirectory(reader, index);
                    this.ProcessDirectory(directory);
                    offset = directory.NextOffset;
                }
            }

            if (this.Directories.Count == 0)
            {
                throw new UnrecognizedFormatException(accessor.Filename, "no image in the TIFF");
            }
            this.CreateStructure();
            this.RecordAssociatedImages();
        }

        /// <summary>
        /// Lists the label and macro images for the Anonymizer: their tiles or strips (JPEG
        /// images, else coloured blocks) and the text of their ImageDescription.
        /// </summary>
        private void RecordAssociatedImages()
        {
            foreach (var directory in this.AssociatedDirectories.Where(a => a.Key != AssociatedImageType.Thumbnail).Select(a => a.Value))
            {
                var file = (directory.Tiff ?? this).Accessor.Filename;
                var (offsets, byteCounts) = directory.Blocks;
                bool jpeg = directory.Compression == TiffCompression.Jpeg || directory.Compression == TiffCompression.JpegTechnote2;
                for (int i = 0; offsets != null && i < offsets.Length; i++)
                {
                    this.ByteChunks.Add(new ByteChunk
                    {
                        File = file,
                        Offset = offsets[i],
                        Length = byteCounts[i],
                        Type = jpeg ? ByteChunk.ChunkType.JpegImage : ByteChunk.ChunkType.ColoredImage,
                        Width = (int)(directory.IsTiled ? directory.TileWidth : directory.Width),
                        Height = (int)(directory.IsTiled ? directory.TileHeight : Math.Min(directory.RowsPerStrip, directory.Height - i * directory.RowsPerStrip))
                    });
                }
                var description = directory.DescriptionRecord;
                if (description != null && description.Count > (this.BigTiff ? 8 : 4))
                {
                    // the text, without its closing NUL
                    this.ByteChunks.Add(new ByteChunk { File = file, Offset = description.Offset, Length = description.Count - 1, Type = ByteChunk.ChunkType.AsciiText });
                }
            }
        }

        public bool LittleEndian { get { return this.m_littleEndian; } protected set { this.m_littleEndian = value; } }

        public bool BigTiff { get { return this.m_bigTiff; } protected set { this.m_bigTiff = value; } }

        /// <summary>
        /// Every directory of the file, in the order of the chain.
        /// </summary>
        public List<TiffDirectory> Directories { get { return this.m_directories; } }

        public List<TiffDirectory> TiledDirectories { get { return this.m_tiledDirectories; } set { this.m_tiledDirectories = value; } }

        public List<TiffDirectory> StripDirectories { get { return this.m_stripDirectories; } set { this.m_stripDirectories = value; } }

        /// <summary>
        /// The slide's accessor, which also opens the other files of a set.
        /// </summary>
        public StreamAccessor StreamAccessor { get { return this.Accessor; } }

        /// <summary>
        /// The directories the slide's pixels come from: the tiled ones, or else the strip ones.
        /// </summary>
        protected List<TiffDirectory> ImageDirectories { get { return this.TiledDirectories.Count > 0 ? this.TiledDirectories : this.StripDirectories; } }

        protected Dictionary<AssociatedImageType, TiffDirectory> AssociatedDirectories { get { return this.m_associated; } }

        protected override bool RendersChannels { get { return this.ImageDirectories.Any(d => d.ChannelIndex >= 0); } }

        /// <summary>
        /// Reads the header and returns a reader in the file's byte order, positioned after it.
        /// </summary>
        public static ExtendedBinaryReader ReadHeader(Stream stream, string path, out bool littleEndian, out bool bigTiff, out long firstOffset)
        {
            var order = new byte[2];
            if (stream.Read(order, 0, 2) != 2 || order[0] != order[1] || (order[0] != 'I' && order[0] != 'M'))
            {
                throw new UnrecognizedFormatException(path, "not a TIFF");
            }
            littleEndian = order[0] == 'I';
            var reader = new ExtendedBinaryReader(stream, littleEndian);
            var version = reader.ReadUInt16();
            bigTiff = version == 43;
            if (version != 42 && !bigTiff)
            {
                throw new UnrecognizedFormatException(path, "not a TIFF");
            }
            if (bigTiff)
            {
                reader.ReadUInt32();
            }
            firstOffset = bigTiff ? reader.ReadInt64() : reader.ReadUInt32();
            return reader;
        }

        /// <summary>
        /// A TIFF's first directory, without building a slide.
        /// </summary>
        public static TiffDirectory ReadFirstDirectory(StreamAccessor accessor)
        {
            using (var stream = accessor.OpenRead(accessor.Filename))
            using (var reader = ReadHeader(stream, accessor.Filename, out _, out var bigTiff, out var offset))
            {
                stream.Seek(offset, SeekOrigin.Begin);
                return new TiffDirectory(null, reader, 0, bigTiff);
            }
        }

        protected virtual TiffDirectory ParseDirectory(ExtendedBinaryReader br, int index)
        {
            return new TiffDirectory(this, br, index, this.BigTiff);
        }

        /// <summary>
        /// Files the directory as tiled or striped; the slide's size is its largest image's.
        /// </summary>
        protected virtual void ProcessDirectory(TiffDirectory directory)
        {
            this.Directories.Add(directory);
            (directory.IsTiled ? this.TiledDirectories : this.StripDirectories).Add(directory);
            if (directory.Width * directory.Height > this.Width * this.Height)
            {
                this.Width = directory.Width;
                this.Height = directory.Height;
                this.MicrometresPerPixelX = this.MicrometresPerPixelY = directory.MicrometresPerPixel;
            }
        }

        /// <summary>
        /// A generic pyramidal TIFF: one time frame, layer and channel; the images of the slide's
        /// aspect ratio are its pyramid, and the associated images are set apart.
        /// </summary>
        protected virtual void CreateStructure()
        {
            var main = this.Directories.First(d => d.Width == this.Width && d.Height == this.Height);
            foreach (var directory in this.Directories)
            {
                var description = (directory.Description ?? string.Empty).ToLowerInvariant();
                AssociatedImageType? type = description.Contains("label") ? AssociatedImageType.Barcode
                    : description.Contains("macro") || (directory.NewSubfileType & 8) != 0 ? AssociatedImageType.Macro
                    : description.Contains("thumbnail") ? AssociatedImageType.Thumbnail : null;
                double ratio = (double)directory.Width / directory.Height, mainRatio = (double)main.Width / main.Height;
                if (directory != main && (type.HasValue || Math.Abs(ratio - mainRatio) > 0.02 * mainRatio))
                {
                    // an image of another shape that is named nothing and not marked as a macro
                    // is the label, as it is once anonymised
                    this.AssociatedDirectories.TryAdd(type ?? AssociatedImageType.Barcode, directory);
                    this.TiledDirectories.Remove(directory);
                    this.StripDirectories.Remove(directory);
                    continue;
                }
                directory.DownsampleFactor = (double)main.Width / directory.Width;
            }
            if (!main.IsTiled)
            {
                // a striped slide keeps its pyramid with its striped main image
                this.TiledDirectories.Clear();
            }

            var timeFrame = new TimeFrame(this, 0);
            this.TimeFrames = new List<TimeFrame> { timeFrame };
            var layer = new ImageLayer(0, timeFrame, this.Width, this.Height);
            timeFrame.Layers.Add(layer);
            layer.Channels.Add(new Channel { Name = "Image Layer", Color = Color.White.ToArgb() });
            this.Compression = main.Compression.ToString();
        }

        public override List<AssociatedImageType> GetAssociatedImageTypes()
        {
            return this.AssociatedDirectories.Keys.OrderBy(t => t).ToList();
        }

        public override async Task<Image> ReadAssociatedImage(AssociatedImageType imageType)
        {
            if (!this.AssociatedDirectories.TryGetValue(imageType, out var directory))
            {
                return null;
            }
            using (var stream = this.Accessor.OpenRead(this.Accessor.Filename))
            using (var reader = new ExtendedBinaryReader(stream, this.LittleEndian))
            {
                return await directory.ReadRegion(reader, -1, 0, 0, (int)directory.Width, (int)directory.Height, (int)directory.Width, (int)directory.Height);
            }
        }

        /// <summary>
        /// Of the directories that hold the time frame, layer and channel, the one with the
        /// fewest pixels that still has the requested resolution.
        /// </summary>
        protected TiffDirectory SelectDirectory(int timeframe, int layer, int channel, double scale)
        {
            var candidates = this.ImageDirectories.Where(d =>
                (d.TimeFrameIndex < 0 || d.TimeFrameIndex == timeframe) &&
                (d.Layers == null || d.Layers.Contains(-1) || d.Layers.Contains(layer)) &&
                (channel < 0 || d.ChannelIndex < 0 || d.ChannelIndex == channel)).ToList();
            if (candidates.Count == 0)
            {
                return null;
            }
            return candidates.Where(d => d.DownsampleFactor <= 1 / scale + 1e-9).OrderByDescending(d => d.DownsampleFactor).FirstOrDefault()
                ?? candidates.OrderBy(d => d.DownsampleFactor).First();
        }

        /// <summary>
        /// Reads a region from a directory, in the file the directory belongs to.
        /// </summary>
        private async Task<Bitmap> ReadDirectory(TiffDirectory directory, int sampleIndex, long x, long y, long width, long height, int outWidth, int outHeight)
        {
            var accessor = (directory.Tiff ?? this).Accessor;
            using (var stream = accessor.OpenRead(accessor.Filename))
            using (var reader = new ExtendedBinaryReader(stream, directory.IsLittleEndian))
            {
                return await directory.ReadRegion(reader, sampleIndex, x, y, (int)width, (int)height, outWidth, outHeight);
            }
        }

        /// <summary>
        /// Directories that hold one channel each are rendered channel by channel through
        /// Channel.Render; others are read as they are.
        /// </summary>
        internal override async Task<Bitmap> ReadRegion(int timeframe, int layer, ChannelRenderOption[] channelRenderOptions, long x, long y, long width, long height, double scale)
        {
            int outWidth = Convert.ToInt32(Math.Round(width * scale)), outHeight = Convert.ToInt32(Math.Round(height * scale));
            if (!this.RendersChannels)
            {
                var directory = this.SelectDirectory(timeframe, layer, -1, scale);
                return directory == null ? null : await this.ReadDirectory(directory, -1, x, y, width, height, outWidth, outHeight);
            }

            var channels = this.TimeFrames[timeframe].Layers[layer].Channels;
            var result = new Bitmap(outWidth, outHeight, PixelFormat.Format32bppArgb);
            var data = result.LockBits(new Rectangle(0, 0, outWidth, outHeight), ImageLockMode.ReadWrite, result.PixelFormat);
            try
            {
                foreach (var option in channelRenderOptions.Where(o => o.Index >= 0 && o.Index < channels.Count))
                {
                    var directory = this.SelectDirectory(timeframe, layer, option.Index, scale);
                    if (directory != null)
                    {
                        // a directory of one channel holds it in its first sample; else each
                        // channel is a sample
                        using (var plane = await this.ReadDirectory(directory, directory.ChannelIndex >= 0 ? 0 : option.Index, x, y, width, height, outWidth, outHeight))
                        {
                            channels[option.Index].Render(plane, data, option);
                        }
                    }
                }
            }
            finally
            {
                result.UnlockBits(data);
            }
            return result;
        }

        internal override byte[] GetDescription()
        {
            return this.DescriptionWithHead();
        }

        protected override void Dispose(bool freeManagedObjects)
        {
        }
    }
}
