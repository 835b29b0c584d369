/*
 * Renders one ZVI channel by drawing each of its images into a single ARGB bitmap of the requested
 * size. With several images, each is offset by the difference between its stage position and the
 * slide's, converted to pixels. Decode reads an image's bytes from its item storage, then either
 * decodes them as a JPEG or turns the raw samples into 32-bit BGRA.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using Obsarix.Lib.Imaging;
using OpenMcdf;

namespace Obsarix.Lib.Wsi.CarlZeiss
{
    /// <summary>
    /// One channel of a ZVI layer: its images, placed by their stage positions relative to the
    /// slide's when there are several.
    /// </summary>
    public class ZviChannel : Channel
    {
        public List<ZviImage> Images { get; } = new List<ZviImage>();

        /// <summary>
        /// The region (srcx, srcy, srcWidth, srcHeight) of the channel scaled to exactly
        /// dstWidth x dstHeight.
        /// </summary>
        public Task<Bitmap> ReadRegion(Storage contents, long srcx, long srcy, int srcWidth, int srcHeight, int dstWidth, int dstHeight, ZviWsi wsi)
        {
            // Each source pixel becomes scale destination pixels, so a 1000-pixel-wide source
            // drawn 250 wide gives scaleX = 0.25.
            double scaleX = (double)dstWidth / srcWidth, scaleY = (double)dstHeight / srcHeight;
            var result = new Bitmap(dstWidth, dstHeight, PixelFormat.Format32bppArgb);
            var data = result.LockBits(new Rectangle(0, 0, dstWidth, dstHeight), ImageLockMode.ReadWrite, result.PixelFormat);
            try
            {
                foreach (var image in this.Images)
                {
                    double left = 0, top = 0;
                    // A lone image stays at the origin. The offset needs a positive resolution,
                    // since it divides by micrometres per pixel.
                    if (this.Images.Count > 1 && wsi.MicrometresPerPixelX > 0)
                    {
                        // A stage X of 150 against a slide X of 100 at 0.5 micrometres per pixel
                        // gives left = 100 pixels.
                        left = (image.StagePositionX - wsi.StagePositionX) / wsi.MicrometresPerPixelX;
                        top = (image.StagePositionY - wsi.StagePositionY) / wsi.MicrometresPerPixelY;
                    }
                    using (var bitmap = Decode(contents, image))
                    {
                        // The destination rectangle is the image's position relative to the
                        // region, scaled: left 100, srcx 60 and scale 0.25 give x = 10. Images are
                        // drawn in list order, so a later one covers an earlier one where they
                        // overlap.
                        FasterBitmaps.Copy(bitmap, data, (float)((left - srcx) * scaleX), (float)((top - srcy) * scaleY), (float)(bitmap.Width * scaleX), (float)(bitmap.Height * scaleY), false);
                    }
                }
            }
            finally
            {
                // Unlocking in finally releases the bits even when decoding an image throws.
                result.UnlockBits(data);
            }
            // The work is done synchronously and the finished bitmap is only wrapped in a
            // completed task.
            return Task.FromResult(result);
        }

        /// <summary>
        /// The image's data as a 32-bit bitmap: a JPEG, or raw grey, BGR or BGRA pixels of 8 or
        /// 16 bits a sample; 16-bit samples are brought to 8 bits by their significant bits.
        /// </summary>
        private static unsafe Bitmap Decode(Storage contents, ZviImage image)
        {
            var stream = contents.OpenStorage(image.ItemName).OpenStream(Literals.ContentsStream);
            stream.Seek(image.ImageDataOffset, SeekOrigin.Begin);
            var bytes = new byte[image.ImageDataLength];
            // ReadExactly throws if the stream ends before ImageDataLength bytes are read.
            stream.ReadExactly(bytes, 0, bytes.Length);
            if (image.Compression == ZviImage.ZviCompression.Jpeg)
            {
                using (var jpeg = Image.FromStream(new MemoryStream(bytes)))
                {
                    // Copying into a new Bitmap lets the decoded JPEG, which GDI+ ties to its
                    // source stream, be disposed here.
                    return new Bitmap(jpeg);
                }
            }

            int samples, bytesPerSample;
            switch (image.PixelFormat)
            {
                case ZviWsi.ZviPixelFormat.Byte: samples = 1; bytesPerSample = 1; break;
                case ZviWsi.ZviPixelFormat.Word: samples = 1; bytesPerSample = 2; break;
                case ZviWsi.ZviPixelFormat.ByteBGR: samples = 3; bytesPerSample = 1; break;
                case ZviWsi.ZviPixelFormat.ByteBGRA: samples = 4; bytesPerSample = 1; break;
                case ZviWsi.ZviPixelFormat.WordBGR: samples = 3; bytesPerSample = 2; break;
                default: throw new WsiException(Literals.UnsupportedPixelFormat + image.PixelFormat);
            }
            // The shift maps 16-bit samples to 8 bits. For BitDepth 12 it is 4, so 4095 >> 4 =
            // 255. A BitDepth of 0 or one outside 9 to 16 falls back to the top byte (shift 8).
            int shift = bytesPerSample == 1 ? 0 : image.BitDepth > 8 && image.BitDepth <= 16 ? image.BitDepth - 8 : 8;
            // 16-bit samples are little-endian, and Min caps any value that still exceeds 255
            // after the shift.
            int Sample(long at) => bytesPerSample == 1 ? bytes[at] : Math.Min(255, (bytes[at] | bytes[at + 1] << 8) >> shift);

            var bitmap = new Bitmap(image.Width, image.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            for (int y = 0; y < image.Height; y++)
            {
                byte* row = (byte*)data.Scan0 + (long)y * data.Stride;
                for (int x = 0; x < image.Width; x++)
                {
                    // Rows are read as tightly packed: for WordBGR with width 100, pixel (2, 1)
                    // starts at (100 + 2) * 3 * 2 = 612.
                    long at = ((long)y * image.Width + x) * samples * bytesPerSample;
                    // Samples are read in B, G, R order. A grey sample is copied to all three, and
                    // the fourth BGRA sample is never read.
                    int b = Sample(at), g = samples >= 3 ? Sample(at + bytesPerSample) : b, r = samples >= 3 ? Sample(at + 2 * bytesPerSample) : b;
                    // Format32bppArgb stores each pixel in memory as B, G, R, A, and alpha is
                    // always written as fully opaque.
                    row[x * 4] = (byte)b;
                    row[x * 4 + 1] = (byte)g;
                    row[x * 4 + 2] = (byte)r;
                    row[x * 4 + 3] = 255;
                }
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }
    }
}
