/*
 * Turns slide requests into encoded images. Each public method fetches the slide through
 * SlideHelper.FetchWsiAndAccessor and gets pixels from ReadWsiRegion or ReadAssociatedImage. It
 * may decorate or resize the result with GDI+, then hands the bitmap to Encode, which picks the
 * codec from Format. RenderTile maps a zoom level and tile index to a level-0 rectangle and keeps
 * encoded bytes in SlideHelper's memory cache. Format and ImageQuality are settable and are read
 * at encode time, so they also shape the cache key.
 */
using Microsoft.Extensions.Caching.Memory;
using Obsarix.Lib.Wsi;
using Obsarix.Lib.Wsi.Render;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace RENNEDOR.Start
{
    /// <summary>
    /// Renders tiles, regions and associated images of a slide and encodes them as JPEG, PNG or
    /// TIFF. Each method returns the encoded image, or null when there is nothing to draw.
    /// </summary>
    public class RenderHelper
    {
        /// <summary>
        /// Sliding expiry: a cached tile stays as long as it is requested at least once every ten
        /// minutes.
        /// </summary>
        private static readonly TimeSpan TileLifetime = TimeSpan.FromMinutes(10);
        private readonly SlideHelper slideHelper;
        private readonly int tileSize;

        public RenderHelper(SlideHelper slideHelper, int tileSize, OutputImageFormat format, int quality)
        {
            this.slideHelper = slideHelper;
            this.tileSize = tileSize;
            this.Format = format;
            this.ImageQuality = quality;
        }

        public OutputImageFormat Format { get; set; }

        public int ImageQuality { get; set; }

        /// <summary>
        /// Every format but Png and Tiff reports JPEG here.
        /// </summary>
        public string EncodingMime => Format switch
        {
            OutputImageFormat.Png => "image/png",
            OutputImageFormat.Tiff => "image/tiff",
            _ => "image/jpeg"
        };

        public string EncodingExtension => Format switch
        {
            OutputImageFormat.Png => ".png",
            OutputImageFormat.Tiff => ".tif",
            _ => ".jpg"
        };

        /// <summary>
        /// Tile (x, y) of zoom level z: level GetNumberOfZoomLevels(tileSize) is full resolution
        /// and each level below it halves the resolution. Tiles at the right and bottom edges are
        /// cut to the image.
        /// </summary>
        public async Task<Stream> RenderTile(string pathOrUid, int timeframe, int layer, ChannelRenderOption[] channels, int x, int y, int z, bool cache, bool isConnected)
        {
            var (wsi, _) = slideHelper.FetchWsiAndAccessor(pathOrUid);
            int maxZoomLevel = wsi.GetNumberOfZoomLevels(tileSize);
            if (z < 0 || z > maxZoomLevel || x < 0 || y < 0)
            {
                return null;
            }

            // Example with tileSize 256 and a 3000x2000 image: the levels double 256 to 4096 in 4
            // steps, so maxZoomLevel is 4. At z=2, scale is 0.25 and each tile covers 1024 level-0
            // pixels drawn into 256.
            double scale = Math.Pow(2, z - maxZoomLevel);
            long size = (long)(tileSize / scale);
            // Because size is long, x * size is computed in 64 bits and cannot overflow int.
            long left = x * size, top = y * size;
            // A tile starting beyond the image yields null; in the example above, z=2 and x=3 give
            // left 3072, past the width of 3000.
            if (left >= wsi.Width || top >= wsi.Height)
            {
                return null;
            }

            // The key holds the file's modification ticks, so a changed slide misses old entries.
            // It also holds the format, quality and every channel option, so differing encodings
            // never share an entry. channels must not be null here, since Select is called on it.
            var key = string.Join("|", "tile", slideHelper.ToVirtualPath(pathOrUid), wsi.GetLastModifiedDate().Ticks, timeframe, layer, x, y, z, Format, ImageQuality,
                string.Join(";", channels.Select(c => $"{c.Index},{c.Color},{c.Gamma},{c.Clipping?.Min},{c.Clipping?.Max},{c.View}")));
            // A hit wraps the stored array in a new MemoryStream, so each caller reads from its
            // own position 0.
            if (cache && slideHelper.Cache.TryGetValue(key, out byte[] encoded))
            {
                return new MemoryStream(encoded);
            }

            // Edge tiles are clamped to the image: in the example, z=2 and x=2 give left 2048 and
            // width 952, so the output is 238 pixels wide. A null bitmap gives a null stream, and
            // nothing is cached.
            using var bitmap = await wsi.ReadWsiRegion(timeframe, layer, channels, left, top, Math.Min(size, wsi.Width - left), Math.Min(size, wsi.Height - top), scale);
            var stream = Encode(bitmap);
            if (cache && stream != null)
            {
                // ToArray copies the whole buffer regardless of the stream's position.
                slideHelper.Cache.Set(key, stream.ToArray(), new MemoryCacheEntryOptions { SlidingExpiration = TileLifetime });
            }
            return stream;
        }

        /// <summary>
        /// The level-0 region (x, y, width, height) scaled by scale, with a scale bar and the file
        /// name drawn on it when asked.
        /// </summary>
        public async Task<Stream> RenderRegion(string pathOrUid, int timeframe, int layer, ChannelRenderOption[] channels, long x, long y, long width, long height, double scale, bool drawScaleBar, int drawFilename, bool isConnected)
        {
            // Unlike the tile path, invalid sizes raise an exception instead of returning null.
            if (scale <= 0 || width <= 0 || height <= 0)
            {
                throw new ArgumentException("width, height and scale must be positive");
            }

            var (wsi, _) = slideHelper.FetchWsiAndAccessor(pathOrUid);
            using var region = await wsi.ReadWsiRegion(timeframe, layer, channels, x, y, width, height, scale);
            if (region == null)
            {
                return null;
            }

            // The region is copied onto a fresh bitmap cleared to the background colour, so
            // transparent pixels show that colour and the annotations are drawn on the copy.
            using var bitmap = new Bitmap(region.Width, region.Height, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(wsi.BackgroundColor);
                graphics.DrawImageUnscaled(region, 0, 0);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The font is one thirtieth of the shorter side, at least 8 px; a 600x400 output
                // gives 13.3 px.
                using var font = new Font(FontFamily.GenericSansSerif, Math.Max(8, Math.Min(bitmap.Width, bitmap.Height) / 30f), GraphicsUnit.Pixel);
                if (drawScaleBar && wsi.MicrometresPerPixelX > 0)
                {
                    // Dividing by scale gives micrometres per output pixel: 0.25 µm/px at scale
                    // 0.5 is 0.5 µm per output pixel. Only the X resolution is used.
                    DrawScaleBar(graphics, font, bitmap.Width, bitmap.Height, wsi.MicrometresPerPixelX / scale);
                }
                // Any nonzero value draws the name, inset half a font size from the top-left
                // corner.
                if (drawFilename != 0)
                {
                    DrawLabel(graphics, font, Path.GetFileName(slideHelper.ToVirtualPath(pathOrUid)), font.Size / 2, font.Size / 2);
                }
            }
            return Encode(bitmap);
        }

        /// <summary>
        /// The label, macro or thumbnail image, turned clockwise by rotation degrees (a multiple of
        /// 90) and fitted into w x h when both are given.
        /// </summary>
        public async Task<Stream> RenderAssociated(string pathOrUid, AssociatedImageType type, int orientation, int rotation, int w, int h, bool isConnected)
        {
            var (wsi, _) = slideHelper.FetchWsiAndAccessor(pathOrUid);
            using var image = await wsi.ReadAssociatedImage(type);
            if (image == null)
            {
                return null;
            }

            using var turned = new Bitmap(image);
            // The angle is normalised to 0–359 and then divided by 90: -90 becomes 270, giving a
            // quarter value of 3 and Rotate270. An angle of 135 truncates to 1, a quarter turn.
            turned.RotateFlip((((rotation % 360) + 360) % 360 / 90) switch
            {
                1 => RotateFlipType.Rotate90FlipNone,
                2 => RotateFlipType.Rotate180FlipNone,
                3 => RotateFlipType.Rotate270FlipNone,
                _ => RotateFlipType.RotateNoneFlipNone
            });

            if (w <= 0 || h <= 0)
            {
                return Encode(turned);
            }

            // The aspect ratio is kept: 800x600 into 200x200 gives fit 0.25 and 200x150. A larger
            // box enlarges the image, and Max keeps each side at least 1 px.
            double fit = Math.Min((double)w / turned.Width, (double)h / turned.Height);
            using var fitted = new Bitmap(Math.Max(1, (int)Math.Round(turned.Width * fit)), Math.Max(1, (int)Math.Round(turned.Height * fit)), PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(fitted))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(turned, 0, 0, fitted.Width, fitted.Height);
            }
            return Encode(fitted);
        }

        /// <summary>
        /// A bar of a round length (1, 2 or 5 times a power of ten micrometres) near a fifth of the
        /// image's width, at the bottom left, with its length written above it.
        /// </summary>
        private static void DrawScaleBar(Graphics graphics, Font font, int width, int height, double micrometresPerPixel)
        {
            // Example: a width of 1000 px at 0.5 µm/px gives a target of 500 µm and a magnitude of
            // 100. The candidates are 500, 200 and 100, and 500 is the first that fits, so the bar
            // is 1000 px. A target of 340 picks 200.
            double target = width / 5.0 * micrometresPerPixel;
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(target)));
            double length = new[] { 5, 2, 1 }.Select(m => m * magnitude).First(l => l <= target || l == magnitude);
            float barWidth = (float)(length / micrometresPerPixel), barHeight = Math.Max(3, font.Size / 3);
            float left = font.Size / 2, bottom = height - font.Size / 2;

            // A white rim one pixel wide keeps the black bar visible on dark tissue.
            graphics.FillRectangle(Brushes.White, left - 1, bottom - barHeight - 1, barWidth + 2, barHeight + 2);
            graphics.FillRectangle(Brushes.Black, left, bottom - barHeight, barWidth, barHeight);
            // Lengths of 1000 µm or more switch to millimetres: 2000 is written as "2 mm".
            var text = length >= 1000 ? $"{length / 1000:0.###} mm" : $"{length:0.###} µm";
            DrawLabel(graphics, font, text, left, bottom - barHeight - font.Height - 2);
        }

        private static void DrawLabel(Graphics graphics, Font font, string text, float x, float y)
        {
            var size = graphics.MeasureString(text, font);
            graphics.FillRectangle(Brushes.White, x, y, size.Width, size.Height);
            graphics.DrawString(text, font, Brushes.Black, x, y);
        }

        /// <summary>
        /// A null bitmap gives null; otherwise the returned stream is rewound to position 0 for the
        /// caller.
        /// </summary>
        private MemoryStream Encode(Bitmap bitmap)
        {
            if (bitmap == null)
            {
                return null;
            }

            var stream = new MemoryStream();
            switch (Format)
            {
                case OutputImageFormat.Png:
                    bitmap.Save(stream, ImageFormat.Png);
                    break;
                case OutputImageFormat.Tiff:
                    bitmap.Save(stream, ImageFormat.Tiff);
                    break;
                // Dicom has no encoder here, so requests in that format end in
                // NotSupportedException.
                case OutputImageFormat.Dicom:
                    throw new NotSupportedException("DICOM output rests on the DICOM writer, whose strings are hidden; it is not part of this build.");
                default:
                    var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    using (var parameters = new EncoderParameters(1))
                    {
                        // The quality is clamped to 1–100: 0 becomes 1 and 150 becomes 100.
                        parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)Math.Clamp(ImageQuality, 1, 100));
                        // JPEG has no alpha, so the image is composited onto a 24-bit bitmap whose
                        // pixels start black. Transparent areas therefore come out black.
                        using var opaque = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format24bppRgb);
                        using (var graphics = Graphics.FromImage(opaque))
                        {
                            graphics.DrawImageUnscaled(bitmap, 0, 0);
                        }
                        opaque.Save(stream, codec, parameters);
                    }
                    break;
            }
            stream.Position = 0;
            return stream;
        }
    }
}
