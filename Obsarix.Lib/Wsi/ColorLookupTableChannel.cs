/*
 * Maps each input pixel's first byte through three per-channel lookup tables to a colour, and
 * renders the result into a 32-bit output bitmap. Render walks the pixels row by row and picks
 * either the table colour or a fixed colour from the render options. It then applies optional
 * clipping, gamma and colourizing, and ORs the bytes into the output, so values already there are
 * merged rather than replaced.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;

namespace Obsarix.Lib.Wsi
{
    public class ColorLookupTableChannel : Channel
    {
        /// <summary>
        /// Only the third element of each descriptor is read, as the entry bit depth that sets how
        /// far table values are shifted down to bytes.
        /// </summary>
        private ushort[] m_redDesc;
        private ushort[] m_greenDesc;
        private ushort[] m_blueDesc;
        /// <summary>
        /// Indexed by pixel value; GetColor clamps the index only against the red table, so the
        /// green and blue tables need at least as many entries.
        /// </summary>
        private ushort[] m_redTable;
        private ushort[] m_greenTable;
        private ushort[] m_blueTable;

        public ColorLookupTableChannel(string name, ushort[] redDescriptor, ushort[] greenDescriptor, ushort[] blueDescriptor, ushort[] redTable, ushort[] greenTable, ushort[] blueTable)
        {
            this.Name = name;
            this.RedDescriptor = redDescriptor;
            this.GreenDescriptor = greenDescriptor;
            this.BlueDescriptor = blueDescriptor;
            this.RedTable = redTable;
            this.GreenTable = greenTable;
            this.BlueTable = blueTable;
        }

        protected ushort[] RedDescriptor { get { return this.m_redDesc; } set { this.m_redDesc = value; } }
        protected ushort[] GreenDescriptor { get { return this.m_greenDesc; } set { this.m_greenDesc = value; } }
        protected ushort[] BlueDescriptor { get { return this.m_blueDesc; } set { this.m_blueDesc = value; } }

        protected ushort[] RedTable { get { return this.m_redTable; } set { this.m_redTable = value; } }
        protected ushort[] GreenTable { get { return this.m_greenTable; } set { this.m_greenTable = value; } }
        protected ushort[] BlueTable { get { return this.m_blueTable; } set { this.m_blueTable = value; } }

        public Color GetColor(int value)
        {
            // With 256 entries, 300 becomes 255 and -5 becomes 0.
            value = Math.Max(0, Math.Min(value, this.RedTable.Length - 1));

            ushort red = this.RedTable[value];
            int green = this.GreenTable[value];
            int blue = this.BlueTable[value];

            // Entries of 16 bits (the descriptor's third value) are scaled to bytes.
            return System.Drawing.Color.FromArgb(red >> (this.RedDescriptor[2] - 8), green >> (this.GreenDescriptor[2] - 8), blue >> (this.BlueDescriptor[2] - 8));
        }

        public unsafe override void Render(BitmapData input, BitmapData output, ChannelRenderOption renderOptions)
        {
            if (input.Width != output.Width || input.Height != output.Height)
            {
                throw new WsiException(SR.InputOutputMustSameSize());
            }

            // Offsets step 4 bytes per column and four bytes are written per pixel. The same
            // offset, taken from the input stride, indexes both bitmaps, so the input also needs 4
            // bytes per pixel and a stride equal to the output's.
            if (Image.GetPixelFormatSize(output.PixelFormat) / 8 != 4)
            {
                throw new WsiException(SR.ColorLUTRequiresARGB());
            }

            // The table is used when no colour is set (-1), when the colour is opaque black, or
            // when it equals this channel's Color. Any other colour replaces the lookup for every
            // pixel.
            var useLookupTable = renderOptions.Color == -1 || renderOptions.Color == System.Drawing.Color.Black.ToArgb() || renderOptions.Color == this.Color;

            byte* o_ptr = (byte*)output.Scan0.ToPointer();
            int column = 0;
            // Starts at -1 because the first pixel, c = 0, moves to a new row and lifts it to 0.
            int row = -1;
            int rowStep = 1;
            int offset = 0;

            byte* i_ptr = (byte*)input.Scan0.ToPointer();
            // Exponent is the inverse of the requested gamma; a missing or non-positive gamma
            // gives 1. With Gamma 2.0 the exponent is 0.5, so a value of 64 becomes about 128.
            var gamma = (renderOptions.Gamma ?? 0) > 0 ? 1.0 / renderOptions.Gamma.Value : 1.0;
            for (int c = 0; c < input.Width * input.Height; c++)
            {
                if (c % input.Width == 0)
                {
                    column = 0;
                    row += rowStep;
                }

                offset = row * input.Stride + column * 4;

                int color;
                if (useLookupTable)
                {
                    // The lookup index is the pixel's first byte, which is blue in BGRA order.
                    color = GetColor(i_ptr[offset]).ToArgb();
                }
                else
                {
                    color = renderOptions.Color;
                }

                var cA = (color >> 24) & 0xFF;
                var cR = (color >> 16) & 0xFF;
                var cG = (color >> 8) & 0xFF;
                var cB = (color >> 0) & 0xFF;

                // Alpha comes from the chosen colour, not from the input pixel.
                var alpha = cA;

                int r = i_ptr[offset + 2];
                int g = i_ptr[offset + 1];
                int b = i_ptr[offset];

                if (renderOptions.Clipping != null)
                {
                    var low = Convert.ToByte(renderOptions.Clipping.Min * byte.MaxValue);
                    var high = Convert.ToByte(renderOptions.Clipping.Max * byte.MaxValue);
                    // Stretches the red byte from [low, high] to [0, 255]; e.g. low 51, high 204,
                    // r 127 gives 126. Equal low and high give 0.
                    r = (((Math.Min(Math.Max(low, r), high)) - low) * 255) / Math.Max(1, high - low);
                    g = r;
                    b = r;
                }

                // A null Gamma also enters this step, but its exponent of 1 leaves each value as
                // it was.
                if (renderOptions.Gamma != 1.0)
                {
                    r = Convert.ToInt32(byte.MaxValue * Math.Pow((r / 255.0), gamma));
                    g = Convert.ToInt32(byte.MaxValue * Math.Pow((g / 255.0), gamma));
                    b = Convert.ToInt32(byte.MaxValue * Math.Pow((b / 255.0), gamma));
                }

                // Scales each channel by the colour's component; r 200 with cR 128 gives 100.
                if (renderOptions.Colorize)
                {
                    r = r * cR / 255;
                    g = g * cG / 255;
                    b = b * cB / 255;
                }

                if (r > 255)
                {
                    r = 255;
                }
                if (g > 255)
                {
                    g = 255;
                }
                if (b > 255)
                {
                    b = 255;
                }

                // OR keeps bits already set in the output, which lets several channels rendered
                // into one bitmap combine.
                o_ptr[offset] |= (byte)b;
                o_ptr[offset + 1] |= (byte)g;
                o_ptr[offset + 2] |= (byte)r;
                o_ptr[offset + 3] |= (byte)alpha;

                column++;
            }
        }
    }
}
