/*
 * Opens a Sakura slide through a StreamAccessor, setting fixed format metadata and parsing its
 * levels from a stream that is closed once the constructor ends. ReadRegion picks the level
 * nearest the requested downsample and has it render the region from a fresh stream.
 * GetDescription builds a byte block of format name, sizes and one raw tile. Streams are opened
 * per call and closed at its end, so Dispose has nothing to release.
 */
using Obsarix.Lib.IO;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.IO;

namespace Obsarix.Lib.Wsi.Sakura
{
    /// <summary>
    /// This class provides support for SVGigaPixelImage files.
    /// </summary>
    public class SakuraFile : SVGigaPixelImage
    {
        public SakuraFile(StreamAccessor accessor)
            : base(accessor)
        {
            using (Stream stream = accessor.OpenRead(accessor.Filename))
            {
                FileFormat = Constants.FILE_TYPE_SAKURA;
                Compression = "Jpeg";
                BackgroundColor = Color.White;
                PhysicalSize = accessor.GetSize(accessor.Filename);
                ParseImage(stream);
            }
        }

        internal override async Task<Bitmap> ReadRegion(int timeframe, int focalPlane, ChannelRenderOption[] channelRenderOptions, long x, long y, long width, long height, double downsample)
        {
            // The time frame is not used: a Sakura slide has one.

            long downSampledW = Convert.ToInt32(Math.Round(width * downsample));
            long downSampledH = Convert.ToInt32(Math.Round(height * downsample));

            // Output size is the requested area times downsample, e.g. 1000 by 0.25 gives 250; an
            // empty output yields null.
            if (downSampledW <= 0 || downSampledH <= 0)
            {
                return null;
            }

            // The level with the closest factor to 1/downsample is chosen: for downsample 0.25
            // (target 4) among factors 1, 4 and 16, factor 4 wins.
            Level wantedLevel = Levels.OrderBy(o => Math.Abs(o.DownSampleFactor - 1 / downsample)).First();

            // We need to map the area of the rendered patch, from downsample required by the user,
            // to the actual downsample of the level.
            double downsampleLevelFactorZoomOut = 1 / wantedLevel.DownSampleFactor;
            // The same area in the chosen level's pixels: 1000 at factor 4 gives 250, so that
            // level is drawn at scale 1.
            double downSampledLevelW = Convert.ToInt32(Math.Round(width * downsampleLevelFactorZoomOut));
            double downSampledLevelH = Convert.ToInt32(Math.Round(height * downsampleLevelFactorZoomOut));

            // At least one level pixel is read, even when the area shrinks below one pixel at this
            // level.
            if(downSampledLevelW <= 0)
            {
                downSampledLevelW = 1;
            }

            if (downSampledLevelH <= 0)
            {
                downSampledLevelH = 1;
            }

            // The stream is disposed in the finally block only after the awaited read has
            // finished.
            Stream tileStreamReader = Accessor.OpenRead(Accessor.Filename);
            try
            {
                // The focal plane is passed as the level's layer.
                return await wantedLevel.ReadRegion(
                    new StreamTileReader(tileStreamReader),
                    x, y, Convert.ToInt32(downSampledLevelW), Convert.ToInt32(downSampledLevelH), Convert.ToInt32(downSampledW), Convert.ToInt32(downSampledH), focalPlane);
            }
            finally
            {
                if (tileStreamReader != null)
                {
                    tileStreamReader.Dispose();
                }
            }
        }

        /// <summary>
        /// Gets a specially prepared byte array that represents
        /// image, used to create thumbnails.
        /// </summary>
        /// <returns>an array of bytes representing the thumbnail image</returns>
        internal override byte[] GetDescription()
        {
            // Layout: UTF-8 format name, then Width, Height and PhysicalSize in BinaryWriter
            // encoding, then the raw bytes of one tile.
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                var header = Encoding.UTF8.GetBytes(FileFormat);
                ms.Write(header, 0, header.Length);
                writer.Write(Width);
                writer.Write(Height);
                writer.Write(PhysicalSize);

                using (var s = Accessor.OpenRead(Accessor.Filename))
                {
                    // Takes the tile at the middle index of the first level's list, so the first
                    // level must hold at least one tile.
                    var t = Levels[0].Tiles[Levels[0].Tiles.Count / 2];

                    s.Seek(t.Offset, SeekOrigin.Begin);
                    header = new byte[t.Length];
                    s.Read(header, 0, header.Length);
                    ms.Write(header, 0, header.Length);
                }

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Nothing is held open between calls.
        /// </summary>
        protected override void Dispose(bool freeManagedObjects)
        {
        }
    }
}
