/*
 * Exposes a JPEG 2000 stream as a whole-slide image with one timeframe, one layer and one channel,
 * decoded through OpenJpegStreamSource. The constructor reads the physical resolution, rewinds the
 * stream, and asks the reader for the size and the number of resolution levels; it keeps the level
 * count for later calls. Each ReadRegion opens a new stream and reader on a worker thread and
 * requests the region at the level nearest the zoom. When the decoded bitmap's size differs from
 * the output size, it copies the bitmap into one of the exact size.
 */
using Obsarix.Lib.Imaging.OpenJpeg;
using Obsarix.Lib.Utils;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Obsarix.Lib.Wsi.Jpeg
{
    public class OpenJpegWsi : WholeSlideImage
    {
        private int resolutionLevels;

        public OpenJpegWsi(IO.StreamAccessor accessor) : base(accessor)
        {
            BackgroundColor = Color.White;

            using (var fileStream = accessor.OpenRead(accessor.Filename))
            {
                // GetValueOrDefault turns a missing resolution into 0 micrometres per pixel.
                var resolution = Imaging.Jp2Utilities.ReadResolution(fileStream).GetValueOrDefault();
                // Rewound after ReadResolution so codec detection and the reader start from the
                // first byte.
                fileStream.Seek(0, SeekOrigin.Begin);                

                var reader = new OpenJpegStreamSource(
                        fileStream,
                        OpenJpegStreamSource.DetectCodec(fileStream),
                        Imaging.WsiColorSpace.Rgb
                    );

                // Also fills resolutionLevels, which ReadRegion chooses a reduction level from.
                reader.GetImageDimensions(out var width, out var height, out resolutionLevels);
                Width = width;
                Height = height;

                TimeFrames = new();
                var t = new TimeFrame(this, 0);
                TimeFrames.Add(t);
                var layer = new ImageLayer(0, t, Width, Height);
                layer.LayerID = 0;
                t.Layers.Add(layer);
                var ch = new Channel();
                ch.Name = "Image Layer";
                ch.Color = Color.White.ToArgb() | (255 << 24);
                layer.Channels.Add(ch);

                MicrometresPerPixelX = resolution;
                MicrometresPerPixelY = resolution;
                FileFormat = WsiTypes.Jpeg2000;
                Compression = WsiTypes.Jpeg2000_OpenJpeg_Dec;
            }
        }

        internal override async Task<Bitmap> ReadRegion(int timeframe, int layer, ChannelRenderOption[] channelRenderOptions, long x, long y, long width, long height, double zoom)
        {
            var res = await Task.Run(() =>
            {
                using (var fileStream = Accessor.OpenRead(Accessor.Filename))
                {
                    var reader = new OpenJpegStreamSource(
                            fileStream,
                            OpenJpegStreamSource.DetectCodec(fileStream),
                            Imaging.WsiColorSpace.Rgb
                        );

                    // Picks the r whose 2^r is closest to 1/zoom: zoom 0.3 gives 3.33 and
                    // distances 2.33, 1.33, 0.67 for r=0..2, so r=2; OrderBy is stable, so a tie
                    // such as 1/zoom=3 keeps the lower r=1, and an empty range (resolutionLevels
                    // 0) makes First throw.
                    var r = Enumerable.Range(0, resolutionLevels).OrderBy(_ => Math.Abs(Math.Pow(2, _) - (1 / zoom))).First();
                    var bitmap = reader.GetRegion(Convert.ToInt32(x), Convert.ToInt32(y), Convert.ToInt32(width), Convert.ToInt32(height), Convert.ToUInt32(r));

                    var eWidth = Convert.ToInt32(Math.Round(width * zoom));
                    var eHeight = Convert.ToInt32(Math.Round(height * zoom));
                    // Rounding width*zoom can disagree with the size the chosen level returns; in
                    // that case the result is copied onto a new eWidth by eHeight bitmap and the
                    // decoded one is disposed.
                    if (eWidth != bitmap.Width || eHeight != bitmap.Height)
                    {
                        var effectiveBmp = new Bitmap(eWidth, eHeight, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                        var effectiveBmpData = effectiveBmp.LockBits(new Rectangle(0, 0, effectiveBmp.Width, effectiveBmp.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, effectiveBmp.PixelFormat);
                        Imaging.FasterBitmaps.Copy(bitmap, effectiveBmpData, 0, 0, effectiveBmp.Width, effectiveBmp.Height, false);
                        bitmap.Dispose();
                        effectiveBmp.UnlockBits(effectiveBmpData);
                        return effectiveBmp;
                    }
                    return bitmap;
                }
            });

            return res;
        }

        /// <summary>
        /// Layout: the UTF-8 format name with no length prefix, then Width, Height and
        /// PhysicalSize, then a header chunk of up to 4096 bytes or the whole stream if shorter.
        /// </summary>
        internal override byte[] GetDescription()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (var bw = new BinaryWriter(ms))
                {
                    // file format
                    byte[] b = System.Text.Encoding.UTF8.GetBytes(FileFormat);
                    ms.Write(b, 0, b.Length);

                    // image info
                    bw.Write(Width);
                    bw.Write(Height);
                    bw.Write(PhysicalSize);

                    // file's header
                    using (var r = Accessor.OpenRead(Accessor.Filename))
                    {
                        // read a chunk (if the file's header is bigger than 4096 bytes,
                        // we don't care; it will just be cut off
                        b = new byte[Math.Min(4 * 1024, r.Length)];
                        r.Read(b, 0, b.Length);
                        ms.Write(b, 0, b.Length);
                    }

                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Nothing to release, since every stream and reader is opened and closed within a single
        /// method.
        /// </summary>
        protected override void Dispose(bool freeManagedObjects)
        {
        }
    }
}
