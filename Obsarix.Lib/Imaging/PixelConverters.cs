/*
 * Converts raw pixel buffers into opaque 32-bit ARGB bitmaps. Each public converter builds a
 * per-pixel function that reads its own sample layout and returns a 24-bit RGB value. ToBitmap
 * calls that function once for each pixel index and then copies the pixels row by row into the
 * locked bitmap. The 16-bit converters first build one display mapping, which they reuse for every
 * sample of that call.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Obsarix.Lib.Imaging
{
    /// <summary>
    /// Turns raw pixel buffers (rows top down, no padding, little-endian samples) into 32-bit
    /// bitmaps. 16-bit samples are mapped to 8 bits through a display range: the value as a
    /// fraction of its significant bits' maximum, stretched from [low, high] to [0, 1], raised to
    /// 1/gamma. A null buffer gives no bitmap.
    /// </summary>
    public static class PixelConverters
    {
        /// <summary>
        /// The pixel function gets the index y * width + x and must return RGB in the low 24 bits,
        /// because alpha is ORed over the top byte.
        /// </summary>
        private static Bitmap ToBitmap(int width, int height, Func<int, int> pixel)
        {
            var argb = new int[width * height];
            for (int i = 0; i < argb.Length; i++)
            {
                // The mask needs unchecked because 0xFF000000 exceeds int.MaxValue; the result
                // always has alpha 255.
                argb[i] = unchecked((int)0xFF000000) | pixel(i);
            }
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            for (int y = 0; y < height; y++)
            {
                // Each row is copied to its own Stride offset, so the copy does not depend on the
                // bitmap's rows being packed.
                Marshal.Copy(argb, y * width, data.Scan0 + y * data.Stride, width);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }

        private static Func<int, int> Display(double low, double high, double gamma, int? bitCount)
        {
            // The maximum is 2^bitCount - 1, or 65535 when no bit count is given. With 12 bits, a
            // value of 2048 with low 0, high 1 and gamma 1 gives 2048/4095 ≈ 0.5001, and 255 ×
            // 0.5001 rounds to 128.
            double max = (1 << (bitCount ?? 16)) - 1;
            // When high is not above low, the range falls back to 1, which avoids a zero or
            // negative divisor.
            double range = high > low ? high - low : 1;
            // The clamp sends values past the bit maximum to 255, and a gamma that is not positive
            // counts as 1.
            return value => (int)Math.Round(255 * Math.Pow(Math.Clamp((value / max - low) / range, 0, 1), 1 / (gamma > 0 ? gamma : 1)));
        }

        public static Bitmap Gray8ToBitmap(this byte[] buffer, int width, int height)
        {
            // Multiplying by 0x010101 copies the gray byte into R, G and B, so 0x80 becomes
            // 0x808080.
            return buffer == null ? null : ToBitmap(width, height, i => buffer[i] * 0x010101);
        }

        public static Bitmap Gray16ToBitmap(this byte[] buffer, int width, int height, double low, double high, double gamma, int? bitCount)
        {
            if (buffer == null)
            {
                return null;
            }
            var display = Display(low, high, gamma, bitCount);
            return ToBitmap(width, height, i => display(BitConverter.ToUInt16(buffer, 2 * i)) * 0x010101);
        }

        public static Bitmap Bgr24ToBitmap(this byte[] buffer, int width, int height)
        {
            // The bytes are stored in B, G, R order, so the third byte is shifted into red.
            return buffer == null ? null : ToBitmap(width, height, i => buffer[3 * i + 2] << 16 | buffer[3 * i + 1] << 8 | buffer[3 * i]);
        }

        public static Bitmap Bgr48ToBitmap(this byte[] buffer, int width, int height, double low, double high, double gamma, int? bitCount)
        {
            if (buffer == null)
            {
                return null;
            }
            var display = Display(low, high, gamma, bitCount);
            // Each pixel takes six bytes: blue at offset 0, green at 2 and red at 4, and each goes
            // through the same display mapping.
            return ToBitmap(width, height, i => display(BitConverter.ToUInt16(buffer, 6 * i + 4)) << 16 | display(BitConverter.ToUInt16(buffer, 6 * i + 2)) << 8 | display(BitConverter.ToUInt16(buffer, 6 * i)));
        }

        public static Bitmap Bgra32ToBitmap(this byte[] buffer, int width, int height)
        {
            // The fourth byte is not read, so the output is opaque whatever alpha the buffer
            // holds.
            return buffer == null ? null : ToBitmap(width, height, i => buffer[4 * i + 2] << 16 | buffer[4 * i + 1] << 8 | buffer[4 * i]);
        }
    }
}
