using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Obsarix.Lib.Imaging
{
    /// <summary>
    /// Copies, scales and clears 32-bit bitmap data directly in memory, faster than Graphics. The
    /// target must be locked in a 32-bit pixel format; whatever falls outside it is clipped.
    /// </summary>
    public static class FasterBitmaps
    {
        /// <summary>
        /// Copies the source unscaled with its top-left corner at (x, y) of the target.
        /// </summary>
        public static void Copy(Bitmap source, BitmapData target, int x, int y)
        {
            Copy(source, new RectangleF(0, 0, source.Width, source.Height), target, new RectangleF(x, y, source.Width, source.Height), false);
        }

        /// <summary>
        /// Scales the whole source into the rectangle (x, y, width, height) of the target. With
        /// blend the source is drawn over the target by its alpha; else its pixels, alpha
        /// included, replace the target's.
        /// </summary>
        public static void Copy(Bitmap source, BitmapData target, float x, float y, float width, float height, bool blend)
        {
            Copy(source, new RectangleF(0, 0, source.Width, source.Height), target, new RectangleF(x, y, width, height), blend);
        }

        /// <summary>
        /// Scales the source rectangle into the target rectangle.
        /// </summary>
        public static void Copy(Bitmap source, Rectangle sourceRectangle, BitmapData target, Rectangle targetRectangle)
        {
            Copy(source, (RectangleF)sourceRectangle, target, (RectangleF)targetRectangle, false);
        }

        /// <summary>
        /// Nearest-neighbour scaling: each target pixel takes the source pixel under its centre.
        /// </summary>
        private static unsafe void Copy(Bitmap source, RectangleF sourceRectangle, BitmapData target, RectangleF targetRectangle, bool blend)
        {
            if (targetRectangle.Width <= 0 || targetRectangle.Height <= 0 || sourceRectangle.Width <= 0 || sourceRectangle.Height <= 0)
            {
                return;
            }

            int left = Math.Max(0, (int)Math.Round(targetRectangle.Left)), top = Math.Max(0, (int)Math.Round(targetRectangle.Top));
            int right = Math.Min(target.Width, (int)Math.Round(targetRectangle.Right)), bottom = Math.Min(target.Height, (int)Math.Round(targetRectangle.Bottom));
            if (right <= left || bottom <= top)
            {
                return;
            }

            double scaleX = sourceRectangle.Width / targetRectangle.Width, scaleY = sourceRectangle.Height / targetRectangle.Height;
            var sourceData = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var sourceColumns = new int[right - left];
                for (int tx = left; tx < right; tx++)
                {
                    int sx = (int)Math.Floor(sourceRectangle.X + (tx + 0.5 - targetRectangle.X) * scaleX);
                    sourceColumns[tx - left] = Math.Clamp(sx, 0, source.Width - 1) * 4;
                }

                for (int ty = top; ty < bottom; ty++)
                {
                    int sy = Math.Clamp((int)Math.Floor(sourceRectangle.Y + (ty + 0.5 - targetRectangle.Y) * scaleY), 0, source.Height - 1);
                    byte* sourceRow = (byte*)sourceData.Scan0 + (long)sy * sourceData.Stride;
                    byte* targetRow = (byte*)target.Scan0 + (long)ty * target.Stride;
                    for (int tx = left; tx < right; tx++)
                    {
                        byte* s = sourceRow + sourceColumns[tx - left];
                        byte* t = targetRow + tx * 4;
                        if (blend && s[3] < 255)
                        {
                            int a = s[3];
                            t[0] = (byte)((s[0] * a + t[0] * (255 - a)) / 255);
                            t[1] = (byte)((s[1] * a + t[1] * (255 - a)) / 255);
                            t[2] = (byte)((s[2] * a + t[2] * (255 - a)) / 255);
                            t[3] = (byte)Math.Max(t[3], a);
                        }
                        else
                        {
                            *(uint*)t = *(uint*)s;
                        }
                    }
                }
            }
            finally
            {
                source.UnlockBits(sourceData);
            }
        }

        /// <summary>
        /// Fills every pixel of the target with the colour.
        /// </summary>
        public static unsafe void Clear(BitmapData target, Color color)
        {
            uint argb = (uint)color.ToArgb();
            for (int y = 0; y < target.Height; y++)
            {
                uint* row = (uint*)((byte*)target.Scan0 + (long)y * target.Stride);
                for (int x = 0; x < target.Width; x++)
                {
                    row[x] = argb;
                }
            }
        }
    }
}
