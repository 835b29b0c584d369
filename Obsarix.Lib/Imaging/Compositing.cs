using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Obsarix.Lib.Imaging
{
    /// <summary>
    /// Draws a bitmap over locked data, source over destination, through an optional opacity mask
    /// of one bit a source pixel (set bits are drawn).
    /// </summary>
    public static class Compositing
    {
        /// <summary>
        /// Scales the source rectangle (sx, sy, sw, sh) into the destination rectangle (dx, dy, dw,
        /// dh), clipped to the destination. maskBitOffset is the bit of the first pixel in each
        /// mask row; invertMask draws the pixels whose bits are clear instead.
        /// </summary>
        public static unsafe void CompositeOverSrcOverWithOpacityMask(Bitmap source, int sx, int sy, int sw, int sh, BitmapData destination, int dx, int dy, int dw, int dh, int maskBitOffset, byte[] mask, int maskStride, bool invertMask)
        {
            if (sw <= 0 || sh <= 0 || dw <= 0 || dh <= 0)
            {
                return;
            }
            var data = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = Math.Max(0, dy); y < Math.Min(destination.Height, dy + dh); y++)
                {
                    int srcY = Math.Min(source.Height - 1, sy + (int)((y - dy + 0.5) * sh / dh));
                    byte* target = (byte*)destination.Scan0 + (long)y * destination.Stride;
                    byte* from = (byte*)data.Scan0 + (long)srcY * data.Stride;
                    for (int x = Math.Max(0, dx); x < Math.Min(destination.Width, dx + dw); x++)
                    {
                        int srcX = Math.Min(source.Width - 1, sx + (int)((x - dx + 0.5) * sw / dw));
                        if (mask != null)
                        {
                            int bit = maskBitOffset + srcX;
                            long at = (long)srcY * maskStride + bit / 8;
                            bool set = at < mask.Length && (mask[at] & (0x80 >> (bit % 8))) != 0;
                            if (set == invertMask)
                            {
                                continue;
                            }
                        }
                        byte* s = from + srcX * 4;
                        byte* t = target + x * 4;
                        int alpha = s[3];
                        for (int c = 0; c < 3; c++)
                        {
                            t[c] = (byte)((s[c] * alpha + t[c] * (255 - alpha)) / 255);
                        }
                        t[3] = (byte)Math.Max(t[3], alpha);
                    }
                }
            }
            finally
            {
                source.UnlockBits(data);
            }
        }
    }
}
