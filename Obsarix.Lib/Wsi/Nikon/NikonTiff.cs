/*
 * Reads an uncompressed NIS-Elements TIFF as a stack of focal layers with one channel per sample.
 * The base constructor calls ParseDirectory for each directory in the chain, which makes a
 * NikonTiffDirectory, and then calls CreateStructure, which builds one time frame with one layer
 * per directory. ReadRegion takes the directory whose chain index is the layer. It reads each
 * requested channel through ReadRegionChannel and renders them all into one ARGB bitmap. The base
 * CreateStructure is not called, so no associated images or downsamples are set up.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading.Tasks;
using Obsarix.Lib.IO;
using Obsarix.Lib.Wsi.GenericTiff;

namespace Obsarix.Lib.Wsi.Nikon
{
    /// <summary>
    /// An uncompressed TIFF written by NIS-Elements, known by its private tags. Each directory is
    /// a layer (Z) and each sample a channel, stored last channel first. The private tags are not
    /// readable here, so the channels are named by number and coloured by their sample.
    /// </summary>
    public class NikonTiff : TiffWsi
    {
        /// <summary>
        /// Indexed by sample number modulo three; with three samples, channel 1 is sample 2 (Blue)
        /// and channel 3 is sample 0 (Red); with four, channel 1 is sample 3, which wraps to Red.
        /// </summary>
        private static readonly Color[] SampleColors = { Color.Red, Color.Lime, Color.Blue };

        public NikonTiff(StreamAccessor accessor) : base(accessor)
        {
            // This runs only after the base constructor has parsed every directory and built the
            // structure, so it replaces the "TIFF" set there.
            this.FileFormat = "NIKON_TIFF";
        }

        /// <summary>
        /// A TIFF with the NIS-Elements private tags.
        /// </summary>
        public static bool IsNikonTiff(TiffDirectory directory)
        {
            // True when the directory carries any one of the four tags.
            return directory.Tags.Overlaps(new[] { TiffTag.NikonMeta1, TiffTag.NikonMeta2, TiffTag.NikonMeta3, TiffTag.NikonMeta4 });
        }

        protected override bool RendersChannels { get { return true; } }

        protected override TiffDirectory ParseDirectory(ExtendedBinaryReader br, int index)
        {
            // Called from the base constructor, before this class's constructor body runs; only
            // BigTiff, set from the header just before, is ready.
            return new NikonTiffDirectory(this, br, index, this.BigTiff);
        }

        protected override void CreateStructure()
        {
            var timeFrame = new TimeFrame(this, 0);
            this.TimeFrames = new List<TimeFrame> { timeFrame };
            // The count comes from the first directory alone, and every layer gets that many
            // channels; the base constructor has already thrown if there is no directory.
            int samples = this.Directories[0].SamplesPerPixel;
            for (int z = 0; z < this.Directories.Count; z++)
            {
                // Every layer gets the slide size, which ProcessDirectory took from the largest
                // directory.
                var layer = new ImageLayer(z, timeFrame, this.Width, this.Height);
                timeFrame.Layers.Add(layer);
                for (int c = 0; c < samples; c++)
                {
                    // channel c is the sample samples - c - 1
                    layer.Channels.Add(new Channel { Name = "Channel " + (c + 1), Color = SampleColors[(samples - c - 1) % SampleColors.Length].ToArgb() });
                }
            }
        }

        internal override async Task<Bitmap> ReadRegion(int timeframe, int layer, ChannelRenderOption[] channelRenderOptions, long x, long y, long width, long height, double scale)
        {
            // The layer is the directory's place in the chain; timeframe only picks the channel
            // list.
            var directory = (NikonTiffDirectory)this.Directories[layer];
            var channels = this.TimeFrames[timeframe].Layers[layer].Channels;
            // Rounded to whole pixels, e.g. 1000 by 600 at scale 0.25 gives 250 by 150.
            int outWidth = Convert.ToInt32(Math.Round(width * scale)), outHeight = Convert.ToInt32(Math.Round(height * scale));
            var result = new Bitmap(outWidth, outHeight, PixelFormat.Format32bppArgb);
            var data = result.LockBits(new Rectangle(0, 0, outWidth, outHeight), ImageLockMode.ReadWrite, result.PixelFormat);
            try
            {
                // One stream serves every channel of this call.
                using (var stream = this.Accessor.OpenRead(this.Accessor.Filename))
                using (var reader = new ExtendedBinaryReader(stream, this.LittleEndian))
                {
                    // Options whose index is outside the layer's channels are skipped, and their
                    // channel stays undrawn.
                    foreach (var option in channelRenderOptions.Where(o => o.Index >= 0 && o.Index < channels.Count))
                    {
                        using (var plane = await directory.ReadRegionChannel(reader, option.Index, x, y, (int)width, (int)height, outWidth, outHeight))
                        {
                            channels[option.Index].Render(plane, data, option);
                        }
                    }
                }
            }
            finally
            {
                // Runs even when a channel read throws, so the bitmap is never left locked.
                result.UnlockBits(data);
            }
            return result;
        }
    }
}
