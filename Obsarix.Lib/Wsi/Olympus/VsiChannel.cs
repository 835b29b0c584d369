/*
 * Renders one channel from a 32-bit source bitmap into a 32-bit output through a color lookup
 * table, and falls back to the base Channel rendering when no table is set. The first byte of each
 * pixel is clipped, gamma-corrected and mapped to a color, then OR-ed into the existing output
 * bytes, so it combines with what is already there.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Obsarix.Lib.Wsi.Olympus
{
	public class VsiChannel : Channel
	{
		public int Index { get; set; }

		public bool Brightfield { get; set; }

		/// <summary>
		/// Gets or sets the display color lut.
		/// </summary>
		/// <value>The display color lut.</value>
		public Color[] DisplayColorLut { get; set; }

		public double[] DisplayLimits { get; set; }

		public override unsafe void Render(BitmapData input, BitmapData output, ChannelRenderOption renderOption)
		{
			if ((DisplayColorLut?.Length ?? 0) == 0)
			{
				base.Render(input, output, renderOption);
				return;
			}

			if (input.Width != output.Width || input.Height != output.Height)
				throw new WsiException("Output should be same width and height");

			if (Image.GetPixelFormatSize(output.PixelFormat) / 8 != 4)
				throw new WsiException("Output should be 32 bits per pixel");

			Color[] colorLUT = DisplayColorLut;
			// A Color of -1 means no override. When a different override color is set, the table
			// becomes a ramp from black toward that color's unit direction; pure red 0xFF0000
			// gives r=255 and cR=1, so entry j is (j,0,0), with entry 0 black and values capped at
			// 255.
			if (renderOption.Colorize && renderOption.Color != -1 && renderOption.Color != Color)
			{
				colorLUT = new Color[256];
				Color prevColor = System.Drawing.Color.Black;
				var colorualColor = System.Drawing.Color.FromArgb(renderOption.Color);

				double r = Math.Sqrt(Math.Pow(colorualColor.R, 2) + Math.Pow(colorualColor.G, 2) + Math.Pow(colorualColor.B, 2));
				double cR = colorualColor.R / r;
				double cG = colorualColor.G / r;
				double cB = colorualColor.B / r;
				for (int j = 0; j < 256; j++)
				{
					colorLUT[j] = prevColor;
					prevColor = System.Drawing.Color.FromArgb(Convert.ToInt32(Math.Min(255, Math.Round((j + 1) * cR))), Convert.ToInt32(Math.Min(255, Math.Round((j + 1) * cG))), Convert.ToInt32(Math.Min(255, Math.Round((j + 1) * cB))));
				}
			};

			int imageStep = input.Stride;
			byte* oPtr = (byte*)output.Scan0.ToPointer();
			int px = 0;
			// py starts at -1 so the row change at i=0 moves it to row 0.
			int py = -1;
			int yy = 1;
			int p = 0;
			byte* pix = (byte*)input.Scan0.ToPointer();

			var invgamma = renderOption.Gamma.HasValue && renderOption.Gamma.Value > 0 ? 1.0 / renderOption.Gamma.Value : 1.0;
			for (int i = 0; i < input.Width * input.Height; i++)
			{
				if (i % input.Width == 0)
				{
					px = 0;
					py += yy;
				}

				// Assumes 4 bytes per source pixel, and the same offset indexes the output, so
				// both bitmaps must share a stride.
				p = py * imageStep + px * 4;
				int luminance = pix[p];

				if (renderOption.Clipping != null)
				{
					byte min = Convert.ToByte(renderOption.Clipping.Min * 255);
					byte max = Convert.ToByte(renderOption.Clipping.Max * 255);

					// Maps [min,max] onto 0..255; Min 0.2 and Max 0.6 give 51 and 153, so
					// luminance 102 becomes 51*255/102 = 127. Max(1, …) keeps the divisor nonzero
					// when min equals max.
					luminance = (Math.Min(Math.Max(min, luminance), max) - min) * 255 / Math.Max(1, max - min);
				};

				if (renderOption.Gamma.HasValue)
				{
					if (renderOption.Gamma.Value != 1)
						luminance = Convert.ToInt32((255 * Math.Pow(luminance / 255.0, invgamma)));
				}

				if (renderOption.Colorize)
				{
					Color c = colorLUT[luminance];
					oPtr[p] |= c.B;//BGRA
					*(oPtr + (p + 1)) |= c.G;
					*(oPtr + (p + 2)) |= c.R;
					*(oPtr + (p + 3)) |= pix[p + 3];
				}
				else
				{
					oPtr[p] |= (byte)luminance;
					*(oPtr + (p + 1)) |= (byte)luminance;
					*(oPtr + (p + 2)) |= (byte)luminance;
					*(oPtr + (p + 3)) |= (byte)255;
				}

				px++;
			}
		}
	}
}
