/*
 * Adapts an OME-TIFF image to the PixelReader contract by forwarding each call to one OmeTiffWsi
 * built from the same accessor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

using Obsarix.Lib.IO;
using Obsarix.Lib.Wsi.Ome;

namespace Obsarix.Lib.Wsi.Olympus
{
	public class TiffReader : PixelReader
	{
		OmeTiffWsi tiff;

		public TiffReader(StreamAccessor imageAccessor, string path) : base(imageAccessor, path)
		{
			this.tiff = new OmeTiffWsi(imageAccessor);
		}

		public override string GetCompression() => this.tiff.Compression;

		public override string GetCompressionQuality() => "100";

		/// <summary>
		/// The mask, the background color and the VsiChannel half of each pair are dropped; only
		/// the render options are passed on, in channel order.
		/// </summary>
		public override Task<Bitmap> ReadRegion(byte[,] mask, Color bgColor, long x, long y, long width, long height, double scale, int timeFrameIndex, int zStackIndex, IEnumerable<Tuple<VsiChannel, ChannelRenderOption>> channels) => this.tiff.ReadRegion(timeFrameIndex, zStackIndex, channels.Select(c => c.Item2).ToArray(), x, y, width, height, scale);
	}
}
