using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Obsarix.Lib.Anonymization;
using Obsarix.Lib.IO;
using Obsarix.Lib.Services;

namespace Obsarix.Lib.Wsi
{
    /// <summary>
    /// Base of every slide reader: the slide's size, resolution, time frames, layers and channels,
    /// and the rendering of a region through the reader's own ReadRegion.
    /// </summary>
    public abstract class WholeSlideImage : IDisposable
    {
        private StreamAccessor m_accessor;
        private CollectionWsiConfig m_config;
        private long m_width;
        private long m_height;
        private double m_mppX;
        private double m_mppY;
        private Color m_backgroundColor = Color.White;
        private string m_fileFormat = string.Empty;
        private string m_compression = string.Empty;
        private long m_physicalSize = -1;
        private List<TimeFrame> m_timeFrames = new List<TimeFrame>();
        private Dictionary<string, string> m_metaData = new Dictionary<string, string>();
        private List<ByteChunk> m_byteChunks = new List<ByteChunk>();

        /// <summary>
        /// Every reader that opens files is given its accessor; accessors that are not stream
        /// accessors leave Accessor null.
        /// </summary>
        protected WholeSlideImage(IWsiAccessor accessor)
        {
            this.Accessor = accessor as StreamAccessor;
        }

        protected WholeSlideImage(CollectionWsiConfig config)
        {
            this.Config = config;
        }

        public StreamAccessor Accessor { get { return this.m_accessor; } protected set { this.m_accessor = value; } }

        protected CollectionWsiConfig Config { get { return this.m_config; } set { this.m_config = value; } }

        public long Width { get { return this.m_width; } protected set { this.m_width = value; } }

        public long Height { get { return this.m_height; } protected set { this.m_height = value; } }

        public double MicrometresPerPixelX { get { return this.m_mppX; } protected set { this.m_mppX = value; } }

        public double MicrometresPerPixelY { get { return this.m_mppY; } protected set { this.m_mppY = value; } }

        public Color BackgroundColor { get { return this.m_backgroundColor; } protected set { this.m_backgroundColor = value; } }

        public string FileFormat { get { return this.m_fileFormat; } protected set { this.m_fileFormat = value; } }

        public string Compression { get { return this.m_compression; } protected set { this.m_compression = value; } }

        /// <summary>
        /// The bytes the slide takes on its storage: unless a reader sets it, the sum of the sizes
        /// of the files GetFileNames lists that exist.
        /// </summary>
        public long PhysicalSize
        {
            get
            {
                if (this.m_physicalSize < 0)
                {
                    this.m_physicalSize = this.Accessor == null ? 0 : this.GetFileNames().Where(f => this.Accessor.FileExists(f)).Sum(f => this.Accessor.GetSize(f));
                }
                return this.m_physicalSize;
            }
            protected set { this.m_physicalSize = value; }
        }

        public List<TimeFrame> TimeFrames { get { return this.m_timeFrames; } protected set { this.m_timeFrames = value; } }

        public Dictionary<string, string> MetaData { get { return this.m_metaData; } protected set { this.m_metaData = value; } }

        /// <summary>
        /// The byte ranges of the slide's files that hold identifying data (label and macro images,
        /// their texts), which the Anonymizer blanks; empty when the reader knows of none.
        /// </summary>
        internal List<ByteChunk> ByteChunks { get { return this.m_byteChunks; } }

        /// <summary>
        /// Reads the level-0 region (x, y, width, height) of a time frame and layer, scaled by
        /// scale. Readers that draw their channels themselves apply the options; the others return
        /// the raw image and the base renders the options (see ReadWsiRegion). May return null.
        /// </summary>
        internal abstract Task<Bitmap> ReadRegion(int timeframe, int layer, ChannelRenderOption[] channelRenderOptions, long x, long y, long width, long height, double scale);

        /// <summary>
        /// The bytes the fingerprint is made of: the format, the size and the head of the file.
        /// </summary>
        internal abstract byte[] GetDescription();

        /// <summary>
        /// The description most readers give: the format, the size, the physical size and the
        /// first 4 KB of the main file.
        /// </summary>
        protected byte[] DescriptionWithHead()
        {
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                var format = System.Text.Encoding.UTF8.GetBytes(this.FileFormat);
                ms.Write(format, 0, format.Length);
                bw.Write(this.Width);
                bw.Write(this.Height);
                bw.Write(this.PhysicalSize);
                using (var stream = this.Accessor.OpenRead(this.Accessor.Filename))
                {
                    var head = new byte[4096];
                    ms.Write(head, 0, stream.Read(head, 0, head.Length));
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// True for readers whose ReadRegion already renders each requested channel through
        /// Channel.Render.
        /// </summary>
        protected virtual bool RendersChannels { get { return false; } }

        protected abstract void Dispose(bool freeManagedObjects);

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public virtual DateTime GetLastModifiedDate()
        {
            return this.Accessor.GetLastModifiedDate(this.Accessor.Filename);
        }

        /// <summary>
        /// The slide's files: the main file and the files under its companion folders, such as a
        /// Deep Zoom image's tiles.
        /// </summary>
        public virtual string[] GetFileNames()
        {
            var files = new List<string> { this.Accessor.Filename };
            foreach (var directory in WsiManager.GetCompanionDirectories(this.Accessor.Filename))
            {
                try
                {
                    files.AddRange(this.Accessor.EnumerateFiles(directory, SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal));
                }
                catch (DirectoryNotFoundException)
                {
                }
            }
            return files.ToArray();
        }

        public virtual Task<Image> ReadAssociatedImage(AssociatedImageType imageType)
        {
            return Task.FromResult<Image>(null);
        }

        public virtual List<AssociatedImageType> GetAssociatedImageTypes()
        {
            return new List<AssociatedImageType>();
        }

        /// <summary>
        /// A hex SHA-256 of the reader's description bytes; the same slide always gives the same
        /// fingerprint.
        /// </summary>
        public string GetFingerprint(bool upperCase)
        {
            var hash = Convert.ToHexString(SHA256.HashData(this.GetDescription()));
            return upperCase ? hash : hash.ToLowerInvariant();
        }

        /// <summary>
        /// The number of times the tile size doubles until one tile covers the whole image, which
        /// is the zoom level of full resolution.
        /// </summary>
        public int GetNumberOfZoomLevels(int tileSize)
        {
            int numLevels = 0;
            long c = tileSize;
            while (c < this.Width || c < this.Height)
            {
                c *= 2;
                numLevels++;
            }
            return numLevels;
        }

        /// <summary>
        /// Reads a region clamped to the image: what lies outside is filled with the background
        /// colour. For readers that return the raw image, each requested channel is rendered with
        /// its colour, clipping and gamma through Channel.Render.
        /// </summary>
        public async Task<Bitmap> ReadWsiRegion(int timeId, int layerId, ChannelRenderOption[] channelRenderOptions, long x, long y, long width, long height, double scale)
        {
            int outWidth = Convert.ToInt32(Math.Round(width * scale));
            int outHeight = Convert.ToInt32(Math.Round(height * scale));
            long left = Math.Max(0, x), top = Math.Max(0, y);
            long right = Math.Min(this.Width, x + width), bottom = Math.Min(this.Height, y + height);
            if (outWidth <= 0 || outHeight <= 0)
            {
                return null;
            }

            Bitmap region = null;
            if (right > left && bottom > top)
            {
                region = await this.ReadRegion(timeId, layerId, channelRenderOptions, left, top, right - left, bottom - top, scale);
                if (region != null && !this.RendersChannels && NeedsChannelRendering(channelRenderOptions))
                {
                    region = this.RenderChannels(region, timeId, layerId, channelRenderOptions);
                }
            }
            if (region == null || (left == x && top == y && right == x + width && bottom == y + height))
            {
                return region;
            }

            var result = new Bitmap(outWidth, outHeight, PixelFormat.Format32bppArgb);
            var data = result.LockBits(new Rectangle(0, 0, outWidth, outHeight), ImageLockMode.ReadWrite, result.PixelFormat);
            Imaging.FasterBitmaps.Clear(data, this.BackgroundColor);
            using (region)
            {
                Imaging.FasterBitmaps.Copy(region, data, (float)((left - x) * scale), (float)((top - y) * scale), (float)((right - left) * scale), (float)((bottom - top) * scale), false);
            }
            result.UnlockBits(data);
            return result;
        }

        private static bool NeedsChannelRendering(ChannelRenderOption[] options)
        {
            return options != null && options.Any(o => o.Clipping != null || (o.Gamma.HasValue && o.Gamma != 1) || (o.Color != -1 && o.Color != Color.Black.ToArgb()) || !o.Colorize);
        }

        private Bitmap RenderChannels(Bitmap raw, int timeId, int layerId, ChannelRenderOption[] options)
        {
            var channels = this.TimeFrames[timeId].Layers.First(l => l.LayerID == layerId).Channels;
            var result = new Bitmap(raw.Width, raw.Height, PixelFormat.Format32bppArgb);
            var data = result.LockBits(new Rectangle(0, 0, raw.Width, raw.Height), ImageLockMode.ReadWrite, result.PixelFormat);
            using (raw)
            {
                foreach (var option in options.Where(o => o.Index >= 0 && o.Index < channels.Count))
                {
                    channels[option.Index].Render(raw, data, option);
                }
            }
            result.UnlockBits(data);
            return result;
        }

        /// <summary>
        /// Hides the folders that belong to a slide among the files, such as a Deep Zoom image's
        /// tile folder.
        /// </summary>
        public static IEnumerable<string> FilterDirectories(IEnumerable<string> dirs, IEnumerable<string> files)
        {
            var companions = new HashSet<string>(files.SelectMany(WsiManager.GetCompanionDirectories), StringComparer.OrdinalIgnoreCase);
            return dirs.Where(d => !companions.Contains(Path.TrimEndingDirectorySeparator(d)));
        }

        /// <summary>
        /// Keeps the files that a reader in the factory opens, less those under a folder that
        /// belongs to a slide among the files, such as a Deep Zoom image's tiles.
        /// </summary>
        public static List<string> FilterFiles(IEnumerable<string> files, IWsiAccessor folderAccessor)
        {
            var list = files.ToList();
            var companions = list.SelectMany(WsiManager.GetCompanionDirectories).Select(d => Path.TrimEndingDirectorySeparator(d) + Path.DirectorySeparatorChar).ToList();
            return list.Where(f => !companions.Any(c => f.StartsWith(c, StringComparison.OrdinalIgnoreCase)) && WsiManager.IsSlideFile(f, folderAccessor)).ToList();
        }
    }
}
