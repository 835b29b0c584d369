/*
 * Reads one block record from a byte buffer and draws its tiles onto a locked bitmap surface. The
 * record holds two 16-bit indices, two 32-bit positions, and up to maxTiles tile entries. Render
 * chooses a zoom level from the scale: it either draws the single Zoom 1 tile stretched over a 4x4
 * tile area, or draws each Zoom 0 tile that overlaps the requested view.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading.Tasks;
using Obsarix.Lib.IO;
using Obsarix.Lib.Imaging;

namespace Obsarix.Lib.Wsi.UnicTech
{
	public class Block
	{
		public Block(byte[] bytes, int startIndex, TmapWsi wsi, int maxTiles = 24)
		{
			IndexX = BitConverter.ToUInt16(bytes, startIndex);
			IndexY = BitConverter.ToUInt16(bytes, startIndex + 2);
			PositionX = BitConverter.ToUInt32(bytes, startIndex + 4);
			PositionY = BitConverter.ToUInt32(bytes, startIndex + 8);

			for (var i = 0; i < maxTiles; i++)
			{
				// Tile entries start after the 12-byte header and are 12 bytes apart, so entry 2
				// begins at startIndex + 36.
				var tile = new TileInfo(bytes, startIndex + 12 + (i * 12));
				// The first entry with a non-positive offset or size ends the list, and later
				// entries are ignored.
				if (tile.Offset <= 0 || tile.Size <= 0)
					break;

				Tiles.Add(tile);
			}

			mWsi = wsi;
			// Used as the destination size of the Zoom 1 image. For example, a tile width of 256
			// gives 1024.
			mMaxSourceTileWidth = 4 * wsi.TileWidth;
			mMaxSourceTileHeight = 4 * wsi.TileHeight;
		}

		private TmapWsi mWsi;
		private int mMaxSourceTileWidth;
		private int mMaxSourceTileHeight;

		public ushort IndexX { get; set; }

		public ushort IndexY { get; set; }

		public uint PositionX { get; set; }

		public uint PositionY { get; set; }

		public List<TileInfo> Tiles { get; set; } = new List<TileInfo>(24);

		public async Task Render(ExtendedBinaryReader br, BitmapData surface, long x, long y, long width, long height, double scale)
		{
			// The branch switches at scale 0.625. For example, scale 0.5 is 0.25 from 0.25 and 0.5
			// from 1.0, so it takes this branch.
			if (Math.Abs(1.0 - scale) > Math.Abs(0.25 - scale))
			{
				// uint minus long gives a long, so blocks left of x get a negative destination.
				var destX = Convert.ToInt32((PositionX - x) * scale);
				var destY = Convert.ToInt32((PositionY - y) * scale);
				var destWidth = Convert.ToInt32(mMaxSourceTileWidth * scale);
				var destHeight = Convert.ToInt32(mMaxSourceTileHeight * scale);

				// FirstOrDefault returns null when no tile has Zoom 1, and nothing is drawn then.
				using (var bitmap = await (Tiles.FirstOrDefault(a => a.Zoom == 1)?.ReadTile(br) ?? Task.FromResult<System.Drawing.Bitmap>(null)))
				{
					if (bitmap != null)
						FasterBitmaps.Copy(bitmap, surface, destX, destY, destWidth, destHeight, false);
				}
			}
			else
			{
				foreach (var tile in Tiles.Where(a => a.Zoom == 0 && InCurrentView(PositionX + (a.IndexX * mWsi.TileWidth), mWsi.TileWidth, x, width) && InCurrentView(PositionY + (a.IndexY * mWsi.TileHeight), mWsi.TileHeight, y, height)))
				{
					var destX = Convert.ToInt32((PositionX + (tile.IndexX * mWsi.TileWidth) - x) * scale);
					var destY = Convert.ToInt32((PositionY + (tile.IndexY * mWsi.TileHeight) - y) * scale);
					var destWidth = Convert.ToInt32(mWsi.TileWidth * scale);
					var destHeight = Convert.ToInt32(mWsi.TileHeight * scale);

					using (var bitmap = await tile.ReadTile(br))
					{
						if (bitmap != null)
							FasterBitmaps.Copy(bitmap, surface, destX, destY, destWidth, destHeight, false);
					}
				}
			}
		}

		public override string ToString()
		{
			return string.Format("IndexX=\"{0}\" IndexY=\"{1}\" PositionX=\"{2}\" PositionY=\"{3}\"", IndexX, IndexY, PositionX, PositionY);
		}

		private bool InCurrentView(long pos, long tile, long center, long portion)
		{
			// One-axis overlap test with inclusive edges. A tile touching the view border still
			// counts as visible.
			return pos + tile >= center && pos <= center + portion;
		}
	}
}
