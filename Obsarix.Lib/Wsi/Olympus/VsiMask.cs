/*
 * Parses a tiled, run-length-encoded mask pyramid from a binary stream and samples it into a byte
 * grid for a requested region. The header gives one fixed chunk size and a layer count. Each layer
 * holds chunks of encoded rows, and layers get scale factors 1, 2, 4… in read order. ReadRegion
 * picks the layer nearest the requested scale, decodes each overlapping chunk and resamples it by
 * nearest neighbour into the output.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Obsarix.Lib.Wsi.Olympus
{
	internal class VsiMask
	{
		private int headerValue1;

		private int headerValue2;

		private int headerValue3;

		private int chunkWidth;

		private int chunkHeight;

		private byte headerFlag;

		private MaskLayer[] layers;

		public VsiMask(BinaryReader reader)
		{
			this.headerValue1 = reader.ReadInt32();
			this.headerValue2 = reader.ReadInt32();
			this.headerValue3 = reader.ReadInt32();
			this.chunkWidth = reader.ReadInt32();
			this.chunkHeight = reader.ReadInt32();
			// Chunk sizes must be positive because they size every decoded chunk array and place
			// every chunk on the grid.
			if (this.chunkWidth <= 0 || this.chunkHeight <= 0)
				throw new InvalidDataException("Invalid mask chunk size");
			this.headerFlag = reader.ReadByte();
			int iNumberOfLayers = ReadCount(reader, 4);
			this.layers = new MaskLayer[iNumberOfLayers];
			for (int i = 0; i < iNumberOfLayers; i++)
			{
				this.layers[i] = new MaskLayer(reader, this.chunkWidth, this.chunkHeight);
			}

			// Layer i gets factor 2^i, so one of its pixels spans 2^i source pixels in each
			// direction.
			double pyramidLevelScaleFactor = 1;
			for (int i = 0; i < iNumberOfLayers; i++)
			{
				this.layers[i].ScaleFactor = pyramidLevelScaleFactor;
				pyramidLevelScaleFactor *= 2;
			}
		}

		/// <summary>
		/// With a seekable stream, count times minimumBytesPerItem may not exceed the bytes left;
		/// with 100 bytes left and 16 bytes per chunk, at most 6 chunks pass. A non-seekable stream
		/// only gets the negative check.
		/// </summary>
		private static int ReadCount(BinaryReader reader, int minimumBytesPerItem)
		{
			int count = reader.ReadInt32();
			Stream stream = reader.BaseStream;
			if (count < 0 || (stream.CanSeek && count > (stream.Length - stream.Position) / minimumBytesPerItem))
				throw new InvalidDataException("Invalid mask data");
			return count;
		}

		public byte[,] ReadRegion(long x, long y, int width, int height, double scale)
		{
			// Output size and offset are in scaled pixels; at scale 0.25 a 4000-wide region at
			// x=8000 gives 1000 columns and offset 2000.
			int iWidthPixels = Convert.ToInt32(Math.Round(width * scale));
			int iHeightPixels = Convert.ToInt32(Math.Round(height * scale));
			int iOffsetXPixels = Convert.ToInt32(Math.Round(x * scale));
			int iOffsetYPixels = Convert.ToInt32(Math.Round(y * scale));

			byte[,] array = new byte[iWidthPixels, iHeightPixels];

			// Takes the layer whose factor is nearest 1/scale, so scale 0.25 targets factor 4. The
			// stable ordering sends ties to the earlier layer.
			MaskLayer layer = this.layers.OrderBy(candidate => Math.Abs(candidate.ScaleFactor - 1.0 / scale)).First();
			// The region is converted into the layer's own pixel space for the overlap test
			// against chunk rectangles.
			int iOffsetX = Convert.ToInt32(Math.Round(x / layer.ScaleFactor));
			int iOffsetY = Convert.ToInt32(Math.Round(y / layer.ScaleFactor));
			int iWidth = Convert.ToInt32(Math.Round(width / layer.ScaleFactor));
			int iHeight = Convert.ToInt32(Math.Round(height / layer.ScaleFactor));

			Rectangle rectangle = new Rectangle(iOffsetX, iOffsetY, iWidth, iHeight);
			for (int j = 0; j < layer.Chunks.Length; j++)
			{
				MaskChunk chunk = layer.Chunks[j];

				Rectangle chunkRectangle = new Rectangle(chunk.X * this.chunkWidth, chunk.Y * this.chunkHeight, this.chunkWidth, this.chunkHeight);
				if (chunkRectangle.IntersectsWith(rectangle))
				{
					byte[,] chunkPixels = chunk.GetPixels();
					// The chunk's bounds in output pixels, found by multiplying by ScaleFactor and
					// then by scale. With factor 4 and scale 0.25 the two cancel, so a 256-wide
					// chunk stays 256 wide.
					Rectangle scaledRectangle = new Rectangle(Convert.ToInt32(Math.Round(chunkRectangle.X * scale * layer.ScaleFactor)), Convert.ToInt32(Math.Round(chunkRectangle.Y * scale * layer.ScaleFactor)), Convert.ToInt32(Math.Round(chunkRectangle.Width * scale * layer.ScaleFactor)), Convert.ToInt32(Math.Round(chunkRectangle.Height * scale * layer.ScaleFactor)));
					// Clamps to the part of the chunk that lies inside the requested output
					// window.
					int top = Math.Max(iOffsetYPixels, scaledRectangle.Top);
					int bottom = Math.Min(iOffsetYPixels + iHeightPixels, scaledRectangle.Bottom);
					int left = Math.Max(iOffsetXPixels, scaledRectangle.Left);
					int right = Math.Min(iOffsetXPixels + iWidthPixels, scaledRectangle.Right);
					for (int k = top; k < bottom; k++)
					{
						for (int i = left; i < right; i++)
						{
							// Maps each output pixel back to the nearest chunk pixel. The bounds
							// check drops positions that rounding pushes past the chunk edge.
							int chunkX = Convert.ToInt32(Math.Round((double)chunkRectangle.Width / scaledRectangle.Width * (i - scaledRectangle.Left)));
							int chunkY = Convert.ToInt32(Math.Round((double)chunkRectangle.Height / scaledRectangle.Height * (k - scaledRectangle.Top)));
							if (chunkX >= 0 && chunkY >= 0 && chunkX < this.chunkWidth && chunkY < this.chunkHeight)
							{
								// Where chunks overlap, later ones overwrite earlier ones; pixels
								// under no chunk stay 0.
								array[i - iOffsetXPixels, k - iOffsetYPixels] = chunkPixels[chunkX, chunkY];
							}
						}
					}
				}
			}
			return array;
		}

		private class MaskChunk
		{
			private MaskRow[] rows;

			private int width;

			private int height;

			public MaskChunk(BinaryReader reader, int width, int height)
			{
				this.width = width;
				this.height = height;
				this.X = reader.ReadInt32();
				this.Y = reader.ReadInt32();
				// A 32-bit field is read and discarded so the row count is read from the right
				// position.
				reader.ReadInt32();
				int iNumberOfRows = ReadCount(reader, 8);
				this.rows = new MaskRow[iNumberOfRows];
				for (int i = 0; i < iNumberOfRows; i++)
				{
					this.rows[i] = new MaskRow(reader);
				}
			}

			public int X { get; set; }

			public int Y { get; set; }

			/// <summary>
			/// Rows are stored as (count, value) byte pairs, and a count of 0 means 256. Data
			/// 3,10,0,20 writes three 10s, then 20s up to the chunk width. Rows missing from the
			/// list copy the last decoded row down to the next listed one, which assumes rows are
			/// listed in ascending order.
			/// </summary>
			public byte[,] GetPixels()
			{
				byte[,] array = new byte[this.width, this.height];
				for (int i = 0; i < this.rows.Length; i++)
				{
					int rowIndex = this.rows[i].RowIndex;
					if (rowIndex < 0 || rowIndex >= this.height)
						continue;

					int column = 0;
					// A trailing odd byte has no partner and is ignored.
					for (int j = 0; j + 1 < this.rows[i].Data.Length; j += 2)
					{
						int numberOfPixelsWithSameLuminanceValue = this.rows[i].Data[j];
						if (numberOfPixelsWithSameLuminanceValue == 0)
							numberOfPixelsWithSameLuminanceValue = 256;

						byte luminanceValue = this.rows[i].Data[j + 1];
						for (int k = 0; k < numberOfPixelsWithSameLuminanceValue && column < this.width; k++)
						{
							array[column++, rowIndex] = luminanceValue;
						}
					}

					// Fills down to one row above the next listed row, or to the last row of the
					// chunk for the final entry.
					int lastRow = Math.Min((i < this.rows.Length - 1) ? (this.rows[i + 1].RowIndex - 1) : (this.height - 1), this.height - 1);
					for (int l = rowIndex + 1; l <= lastRow; l++)
					{
						for (int m = 0; m < this.width; m++)
						{
							array[m, l] = array[m, rowIndex];
						}
					}
				}
				return array;
			}

			private class MaskRow
			{
				public MaskRow(BinaryReader reader)
				{
					this.RowIndex = reader.ReadInt32();
					// The stored length is 4 more than the number of data bytes that follow. On a
					// seekable stream those bytes must fit in what remains.
					int length = reader.ReadInt32() - 4;
					Stream stream = reader.BaseStream;
					if (length < 0 || (stream.CanSeek && length > stream.Length - stream.Position))
						throw new InvalidDataException("Invalid mask row length");
					this.Data = reader.ReadBytes(length);
				}

				public int RowIndex { get; protected set; }

				public byte[] Data { get; protected set; }
			}
		}

		/// <summary>
		/// layer with metadata and clusters of pixels for the same whole slide image - provides the means to retrieve pixels for that whole slide image (either all whole slide image or only a region of it)
		/// </summary>
		private class MaskLayer
		{
			/// <summary>
			/// create new layer with metadata and clusters of pixels for the same whole slide image - provides the means to retrieve pixels for that whole slide image (either all whole slide image or only a region of it)
			/// </summary>
			/// <param name="reader"></param>
			/// <param name="chunkWidth">width of all chunks (all chunks should have the same width & height, property value is in pixels)</param>
			/// <param name="chunkHeight">height of all chunks (property value is in pixels)</param>
			public MaskLayer(BinaryReader reader, int chunkWidth, int chunkHeight)
			{
				// The extremes start inverted so the first chunk sets all four.
				this.MinX = int.MaxValue;
				this.MinY = int.MaxValue;
				this.MaxX = int.MinValue;
				this.MaxY = int.MinValue;

				int iNumberOfChunks = ReadCount(reader, 16);
				this.Chunks = new MaskChunk[iNumberOfChunks];
				for (int i = 0; i < iNumberOfChunks; i++)
				{
					this.Chunks[i] = new MaskChunk(reader, chunkWidth, chunkHeight);

					this.MinX = Math.Min(this.MinX, this.Chunks[i].X);
					this.MinY = Math.Min(this.MinY, this.Chunks[i].Y);

					this.MaxX = Math.Max(this.MaxX, this.Chunks[i].X);
					this.MaxY = Math.Max(this.MaxY, this.Chunks[i].Y);
				}
			}

			public int MinX { get; protected set; }

			public int MinY { get; protected set; }

			public int MaxX { get; protected set; }

			public int MaxY { get; protected set; }

			/// <summary>
			/// Measured in chunks, not pixels, because X and Y are chunk grid indices that
			/// ReadRegion multiplies by the chunk size.
			/// </summary>
			public int Width => this.MaxX - this.MinX + 1;

			public int Height => this.MaxY - this.MinY + 1;

			public double ScaleFactor { get; set; }

			public MaskChunk[] Chunks { get; set; }
		}
	}
}
