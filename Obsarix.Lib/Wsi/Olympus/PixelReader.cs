/*
 * Base for readers that turn an image stream into bitmaps: subclasses receive the accessor and
 * path, set Width and Height themselves, and implement region reads and compression reporting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;

using Obsarix.Lib.IO;

namespace Obsarix.Lib.Wsi.Olympus
{
	public abstract class PixelReader
	{
		public long Width { get; protected set; }

		public long Height { get; protected set; }

		protected StreamAccessor Accessor { get; set; }

		protected string Path { get; set; }

		public PixelReader(StreamAccessor imageAccessor, string path)
		{
			this.Accessor = imageAccessor;
			this.Path = path;
		}

		public abstract Task<Bitmap> ReadRegion(byte[,] mask, Color bgColor, long x, long y, long width, long height, double scale, int timeFrameIndex, int zStackIndex, IEnumerable<Tuple<VsiChannel, ChannelRenderOption>> channels);

		public abstract string GetCompression();

		public abstract string GetCompressionQuality();

		/// <summary>
		/// Empty by default, so readers without a channel index can ignore these calls.
		/// </summary>
		public virtual void SetChannelIndex(int index) { }

		public virtual void IncreaseChannelIndex(int increment) { }
	}
}
