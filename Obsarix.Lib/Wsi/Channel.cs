/*
 * Describes one image channel by a packed ARGB color, a name and imaging settings, and draws a
 * channel's 32-bit pixel data into a shared output image. Render reads each input pixel's
 * intensity, optionally stretches it through a clipping window, applies gamma, tints it with the
 * mask color, and then ORs the result into the output bytes, so several channels rendered into one
 * output are combined bit by bit. HsltoRgb converts hue, saturation and lightness to a Color.
 * GetHistogram sorts one byte of every pixel into 100 percentage buckets.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace Obsarix.Lib.Wsi
{
    public class Channel
    {
        /// <summary>
        /// Packed ARGB value; Render splits it into alpha, red, green and blue bytes by shifting.
        /// </summary>
        private int m_Color;

        private string m_sName;

        /// <summary>
        /// Starts at 1, the neutral gamma.
        /// </summary>
        private double m_dblDefaultGamma = 1;

        private int m_nExposureTime;

        private int m_nEmmissionWaveLength;

        public int Color
        {
            get
            {
                return m_Color;
            }
            set
            {
                m_Color = value;
            }
        }

        public string Name
        {
            get
            {
                return m_sName;
            }
            set
            {
                m_sName = value;
            }
        }

        public double DefaultGamma
        {
            get
            {
                return m_dblDefaultGamma;
            }
            set
            {
                m_dblDefaultGamma = value;
            }
        }

        public int ExposureTime
        {
            get
            {
                return m_nExposureTime;
            }
            set
            {
                m_nExposureTime = value;
            }
        }

        public int EmmissionWaveLength
        {
            get
            {
                return m_nEmmissionWaveLength;
            }
            set
            {
                m_nEmmissionWaveLength = value;
            }
        }

        public enum HistogramMode
        {
            Normal,
            Lightness,
            Brightness,
            Value
        }

        /// <summary>
        /// Expects h in degrees and s and l between 0 and 1, and shifts the hue by a third of the
        /// circle for each component; for h 120, s 1 and l 0.5, q is 1 and p is 0, and the three
        /// ramp cases give red 0, green 255 and blue 0.
        /// </summary>
        public static Color HsltoRgb(double h, double s, double l)
        {
            byte r, g, b;

            // With no saturation the color is a gray of the given lightness; this path has no
            // clamp, so l must stay within 0..1 or Convert.ToByte can overflow.
            if (s == 0)
            {
                r = System.Convert.ToByte(l * 255d);
                g = System.Convert.ToByte(l * 255d);
                b = System.Convert.ToByte(l * 255d);

                return System.Drawing.Color.FromArgb(r, g, b);
            }

            // q and p are the top and bottom of the component ramp for this lightness.
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
            double p = 2 * l - q;

            double Hk = h / 360;
            double[] T = new double[3];

            T[0] = Hk + 0.3333333333333333;
            T[1] = Hk;
            T[2] = Hk - 0.3333333333333333;

            for (int i = 0; i < 3; i++)
            {
                // Wraps each shifted hue back into 0..1 before choosing which part of the ramp
                // applies.
                if (T[i] < 0)
                {
                    T[i] += 1.0;
                }
                if (T[i] > 1)
                {
                    T[i] -= 1.0;
                }

                if (T[i] * 6 < 1)
                {
                    T[i] = p + ((q - p) * 6 * T[i]);
                }
                else if (T[i] * 2 < 1)
                {
                    T[i] = q;
                }
                else if (T[i] * 3 < 2)
                {
                    T[i] = p + (q - p) * (0.6666666666666666 - T[i]) * 6;
                }
                else
                {
                    T[i] = p;
                }

                // Clamps so the byte conversion below stays within 0..255.
                T[i] = Math.Max(0, Math.Min(T[i], 1));
            }

            r = System.Convert.ToByte(T[0] * 255d);
            g = System.Convert.ToByte(T[1] * 255d);
            b = System.Convert.ToByte(T[2] * 255d);

            return System.Drawing.Color.FromArgb(r, g, b);
        }

        /// <summary>
        /// Locks the input in the output's pixel format, so both buffers have the 4-byte layout the
        /// pointer loop expects, and unlocks it in finally even when rendering throws.
        /// </summary>
        public virtual void Render(Bitmap input, BitmapData output, ChannelRenderOption renderOptions)
        {
            BitmapData inputLockData = input.LockBits(new Rectangle(0, 0, input.Width, input.Height), ImageLockMode.ReadOnly, output.PixelFormat);

            try
            {
                Render(inputLockData, output, renderOptions);
            }
            finally
            {
                input.UnlockBits(inputLockData);
            }
        }

        /// <summary>
        /// Walks the input in row order, reads the bytes at offsets 2, 1 and 0 as red, green and
        /// blue, and writes to the same offset in the output; both buffers must be the same size
        /// with 4 bytes per pixel, and rows are addressed only through the input's Stride.
        /// </summary>
        public unsafe virtual void Render(BitmapData input, BitmapData output, ChannelRenderOption renderOptions)
        {
            if (input.Width != output.Width || input.Height != output.Height)
            {
                throw new WsiException(wsi_errors.input_and_output_image_this_height_mismatch);
            }

            if (Image.GetPixelFormatSize(output.PixelFormat) / 8 != 4)
            { // 4 bytes = 32 bits per pixel
                throw new WsiException(wsi_errors.only_bitmapdata_objects_with_format_x8r8g8b8_can_be_rendered);
            }

            // An options Color of -1 or opaque black falls back to this channel's own Color.
            var maskColor = (renderOptions.Color == -1) || (renderOptions.Color == System.Drawing.Color.Black.ToArgb()) ? Color : renderOptions.Color;

            var pointer = (byte*)output.Scan0.ToPointer();
            var maskA = ((maskColor >> 24) & 0xff);   // A SRGBA
            var maskR = ((maskColor >> 16) & 0xff);   // R
            var maskG = ((maskColor >> 8) & 0xff);    // G
            var maskB = ((maskColor >> 0) & 0xff);    // B

            var c = 0;
            // Starts at -1 because the first pixel begins a row and moves it to 0.
            var row = -1;
            var direction = 1;
            var l = 0;

            var derefByte = (byte*)input.Scan0.ToPointer();
            // A missing or non-positive gamma is treated as 1, so computing the exponent p below
            // never divides by zero.
            var gamma = renderOptions.Gamma ?? 1;
            if (gamma <= 0)
            {
                gamma = 1;
            }

            double p = 1 / gamma;
            for (int i = 0; i < input.Width * input.Height; i++)
            {
                if (i % input.Width == 0)
                {
                    c = 0;
                    row += direction;
                }

                // Byte offset of the current pixel; c counts columns within the row.
                l = row * input.Stride + (c++) * 4;

                // Alpha comes from the mask color, not from the input.
                int currentA = maskA;
                int currentR = derefByte[l + 2];
                int currentG = derefByte[l + 1];
                int currentB = derefByte[l + 0];
                byte min;
                byte max;

                // Clipping derives all three outputs from the red byte alone, which gives a gray
                // value.
                if (renderOptions.Clipping != null)
                {
                    min = System.Convert.ToByte(renderOptions.Clipping.Min * 255);
                    max = System.Convert.ToByte(renderOptions.Clipping.Max * 255);

                    // Stretches the clip window to the full range; with Min 0.2 and Max 0.6 the
                    // window is 51..153, so 102 maps to 127. Equal Min and Max give 0.
                    currentR = (Math.Min(Math.Max((int)min, currentR), (int)max) - min) * 255 / Math.Max(1, max - min);
                    currentG = currentR;
                    currentB = currentR;
                }

                // Apply gamma correction to the output if any renderoption was provided and is different the gamma 1
                if (!(renderOptions.Gamma == 1))
                {
                    // With a null Gamma this block still runs, but p is 1, so values stay the
                    // same; with gamma 2, the value 64 becomes 255 times 0.251 to the power 0.5,
                    // which is 128.
                    currentR = System.Convert.ToInt32(255 * Math.Pow(currentR / 255d, p));
                    currentG = System.Convert.ToInt32(255 * Math.Pow(currentG / 255d, p));
                    currentB = System.Convert.ToInt32(255 * Math.Pow(currentB / 255d, p));
                }

                // If colorize, the channel intensity is applied to each channel slot
                if (renderOptions.Colorize == true)
                {
                    currentR = (currentR * maskR) / 255;
                    currentG = (currentG * maskG) / 255;
                    currentB = (currentB * maskB) / 255;
                }

                // Caps values at 255 before the byte casts; no step above can make a value
                // negative, so there is no lower clamp.
                currentR = currentR > 255 ? 255 : currentR;
                currentG = currentG > 255 ? 255 : currentG;
                currentB = currentB > 255 ? 255 : currentB;

                // Combines with the existing output by bitwise OR, so earlier contents persist and
                // each channel can only add bits; the order B, G, R, A matches the in-memory
                // 32-bit layout.
                pointer[l + 0] = (byte)(pointer[l + 0] | (byte)currentB);
                pointer[l + 1] = (byte)(pointer[l + 1] | (byte)currentG);
                pointer[l + 2] = (byte)(pointer[l + 2] | (byte)currentR);
                pointer[l + 3] = (byte)(pointer[l + 3] | (byte)currentA);
            }
        }

        /// <summary>
        /// Takes the byte at offset 0 of every pixel and counts it into 100 buckets, then turns the
        /// counts into percentages of all pixels.
        /// </summary>
        public unsafe double[] GetHistogram(BitmapData data, HistogramMode mode, params int[] components)
        {
            if (Image.GetPixelFormatSize(data.PixelFormat) / 8 != 4)
            { // 4 bytes = 32 bits per pixel
                throw new WsiException(wsi_errors.only_bitmapdata_objects_with_format_x8r8g8b8_can_be_rendered);
            }

            // The resultset
            var result = new double[100];
            var numPixels = data.Width * data.Height;
            var pointer = (byte*)data.Scan0.ToPointer();

            for (var y = 0; y < data.Height; y++)
            {
                for (var x = 0; x < data.Width; x++)
                {
                    var l = y * data.Stride + x * 4;

                    var pixelRed = pointer[l + 0];

                    // The index is floor(100 * v / 256), so 0..255 maps onto 0..99; v 128 gives 50
                    // and v 255 gives 99.
                    result[System.Convert.ToInt32(Math.Floor(100 * (pixelRed / 256d)))]++;
                }
            }

            for (var i = 0; i < result.Length; i++)
            {
                // The percentages add up to 100; a zero-size image gives 0 divided by 0, which is
                // NaN in every bucket.
                result[i] = result[i] * 100d / numPixels; // To percentage
            }

            return result;
        }
    }
}
