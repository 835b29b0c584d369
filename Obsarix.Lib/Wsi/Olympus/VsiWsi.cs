/*
 * Reads an Olympus VSI: the base constructor parses the .vsi's directories as VsiDirectory, and
 * then CreateStructure first lays out the generic pyramidal TIFF. Next it gathers the stack files
 * from the companion folder and keeps the reader with the largest image as the slide. It then sets
 * the .vsi's own largest image aside as the macro and rebuilds the structure with one channel.
 * ReadRegion sends reads to that reader, or back to the TIFF directories when no stack could be
 * read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Obsarix.Lib.IO;
using Obsarix.Lib.Wsi.GenericTiff;

namespace Obsarix.Lib.Wsi.Olympus
{
    /// <summary>
    /// An Olympus VSI slide: the .vsi is a TIFF with the overview and label images, and the image
    /// stacks lie in the companion folder _name_/stack*/ as .ets files (or .tif). The largest stack
    /// is the slide, with one channel, drawn as it is when the stack is in colour.
    /// </summary>
    public class VsiWsi : TiffWsi
    {
        /// <summary>
        /// Paths in ordinal order; this order breaks ties between stacks of equal size.
        /// </summary>
        private List<string> m_stackFiles = new List<string>();
        /// <summary>
        /// Null when no stack file was found; the slide is then the .vsi read as a plain TIFF.
        /// </summary>
        private PixelReader m_reader;
        private List<VsiChannel> m_channels = new List<VsiChannel>();

        public VsiWsi(StreamAccessor accessor) : base(accessor)
        {
            this.FileFormat = "OLYMPUS_VSI";
        }

        /// <summary>
        /// The folder beside a .vsi that holds its image stacks.
        /// </summary>
        public static string CompanionDirectory(string vsiPath)
        {
            // For example "/data/slide.vsi" gives "/data/_slide_".
            return Path.Combine(Path.GetDirectoryName(vsiPath), "_" + Path.GetFileNameWithoutExtension(vsiPath) + "_");
        }

        protected override bool RendersChannels { get { return this.m_reader != null; } }

        protected override TiffDirectory ParseDirectory(ExtendedBinaryReader br, int index)
        {
            return new VsiDirectory(this, br, index, this.BigTiff);
        }

        protected override void CreateStructure()
        {
            base.CreateStructure();
            try
            {
                // Only files whose own parent folder's name starts with "stack" are kept, at any
                // depth; a missing companion folder is caught below and leaves the list empty.
                this.m_stackFiles = this.Accessor.EnumerateFiles(CompanionDirectory(this.Accessor.Filename), SearchOption.AllDirectories)
                    .Where(f => Path.GetFileName(Path.GetDirectoryName(f)).StartsWith("stack", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f, StringComparer.Ordinal).ToList();
            }
            catch (DirectoryNotFoundException)
            {
            }

            var readers = new List<PixelReader>();
            foreach (var file in this.m_stackFiles)
            {
                if (file.EndsWith(".ets", StringComparison.OrdinalIgnoreCase))
                {
                    readers.Add(new EtsReader(this.Accessor, file, -1, false, false));
                }
                else if (file.EndsWith(".tif", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".tiff", StringComparison.OrdinalIgnoreCase))
                {
                    // Files with any other extension are ignored.
                    readers.Add(new TiffReader(this.Accessor.GetAccessor(file), file));
                }
            }
            // OrderByDescending is stable, so of stacks of equal area the first in ordinal order
            // wins.
            this.m_reader = readers.OrderByDescending(r => r.Width * r.Height).FirstOrDefault();
            if (this.m_reader == null)
            {
                // With no stack, the structure built by base.CreateStructure stays as it is.
                return;
            }

            // the .vsi's own image is the overview once the stack is the slide
            var overview = this.ImageDirectories.OrderByDescending(d => d.Width * d.Height).FirstOrDefault();
            if (overview != null)
            {
                // TryAdd keeps any macro that base.CreateStructure already set apart, and then the
                // .vsi image is not added.
                this.AssociatedDirectories.TryAdd(AssociatedImageType.Macro, overview);
            }

            // This replaces the size that ProcessDirectory took from the .vsi's directories.
            this.Width = this.m_reader.Width;
            this.Height = this.m_reader.Height;
            this.Compression = this.m_reader.GetCompression();
            var ets = this.m_reader as EtsReader;
            // Brightfield holds for TIFF stacks and for ETS stacks in RGB, the case where the
            // stack is drawn as it is.
            this.m_channels.Add(new VsiChannel
            {
                Index = 0,
                Name = "Channel 1",
                Color = Color.White.ToArgb(),
                Brightfield = ets == null || ets.ColorSpace == EtsReader.ColorSpaceType.RGB
            });
            // This replaces the time frame and layer that base.CreateStructure built.
            var timeFrame = new TimeFrame(this, 0);
            this.TimeFrames = new List<TimeFrame> { timeFrame };
            var layer = new ImageLayer(0, timeFrame, this.Width, this.Height);
            timeFrame.Layers.Add(layer);
            layer.Channels.AddRange(this.m_channels);
        }

        internal override Task<Bitmap> ReadRegion(int timeframe, int layer, ChannelRenderOption[] channelRenderOptions, long x, long y, long width, long height, double scale)
        {
            if (this.m_reader == null)
            {
                // With no stack reader, the base method reads the .vsi's own directories.
                return base.ReadRegion(timeframe, layer, channelRenderOptions, x, y, width, height, scale);
            }
            // Only option index 0 can match, since there is one channel; each match is paired with
            // its option.
            var channels = channelRenderOptions.Where(o => o.Index >= 0 && o.Index < this.m_channels.Count).Select(o => Tuple.Create(this.m_channels[o.Index], o));
            return this.m_reader.ReadRegion(null, this.BackgroundColor, x, y, width, height, scale, timeframe, layer, channels);
        }
    }
}
