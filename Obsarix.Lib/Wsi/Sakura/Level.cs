/*
 * Keeps one resolution level of a slide as a flat list of grey tiles, each tagged with a position,
 * colour channel and focal plane, and rebuilds colour images of any rectangle from them. AddTile
 * grows the level's pixel size and tile-grid counts as tiles arrive. Sort must then run once: it
 * checks that channels 0 to 2 are present and orders the list so that a tile's index follows from
 * its focal plane, channel, row and column. ReadRegion walks the grid cells a rectangle covers and
 * asks ReadCombinedTile for each cell. ReadCombinedTile merges the three channel tiles of that
 * cell into one ARGB bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading.Tasks;

namespace Obsarix.Lib.Wsi.Sakura
{
    public class Level
    {
        /// <summary>
        /// Number of grey channel tiles stored per grid cell; used by the channel check in Sort and
        /// by the index arithmetic in ReadRegion.
        /// </summary>
        private const int ChannelCount = 3;

        /// <summary>
        /// Grid size in tiles, recomputed from Width and Height on every AddTile; zero until the
        /// first tile is added.
        /// </summary>
        private int m_tileCountX = 0;
        private int m_tileCountY = 0;
        /// <summary>
        /// Fills every output pixel that no tile covers.
        /// </summary>
        private Color m_backgroundColor;
        private double m_downSampleFactor;
        private List<Tile> m_tiles;
        private int m_tileSize;
        private long m_width;
        private long m_height;

        /// <summary>
        /// Starts at 1 and is raised by AddTile to the highest zero-based focal plane plus one.
        /// </summary>
        private int m_focalPlanes = 1;

        /// <summary>
        /// Main constructor for the class
        /// </summary>
        /// <param name="backgroundColor">Slide background color</param>
        public Level(Color backgroundColor)
        {
            Height = 0;
            Width = 0;
            m_tileCountX = 0;
            m_tileCountY = 0;
            m_backgroundColor = backgroundColor;
            Tiles = new List<Tile>();
        }

        public double DownSampleFactor
        {
            get { return m_downSampleFactor; }
            set { m_downSampleFactor = value; }
        }

        public List<Tile> Tiles
        {
            get { return m_tiles; }
            protected set { m_tiles = value; }
        }

        public int TileSize
        {
            get { return m_tileSize; }
            set { m_tileSize = value; }
        }

        public long Width
        {
            get { return m_width; }
            set { m_width = value; }
        }

        public long Height
        {
            get { return m_height; }
            set { m_height = value; }
        }

        public int FocalPlanes
        {
            get { return m_focalPlanes; }
            private set { m_focalPlanes = value; }
        }

        public void AddTile(Tile tile)
        {
            Tiles.Add(tile);

            // The level's size stretches to the far edge of the furthest tile, e.g. a tile at
            // X=512 with TileSize 256 makes Width at least 768. TileSize must be set before the
            // first tile, or the divisions below divide by zero.
            if (tile.X + TileSize > Width) Width = tile.X + TileSize;
            if (tile.Y + TileSize > Height) Height = tile.Y + TileSize;

            // Ceiling division: Width 700 with TileSize 256 gives (700+255)/256 = 3 columns.
            m_tileCountX = Convert.ToInt32((Width + TileSize - 1) / TileSize);
            m_tileCountY = Convert.ToInt32((Height + TileSize - 1) / TileSize);

            FocalPlanes = Math.Max(FocalPlanes, tile.FocalPlane + 1);
        }

        public void Sort()
        {
            // Min and Max throw on an empty list, so Sort needs at least one tile.
            int minChannel = Tiles.Min(e => e.Channel);
            int maxChannel = Tiles.Max(e => e.Channel);

            // Limited to 3 channels
            if (minChannel != 0 || maxChannel != (ChannelCount - 1))
            {
                throw new WsiException(Constants.ERROR_UNSUPPORTED_CHANNELS);
            }

            // After this ordering, each focal plane holds three consecutive channel blocks of
            // m_tileCountX*m_tileCountY tiles, row-major. The index arithmetic in ReadRegion and
            // ReadCombinedTile holds only if every grid cell has a tile for every channel and
            // plane.
            Tiles = Tiles
                .OrderBy(e => e.FocalPlane)
                .ThenBy(e => e.Channel)
                .ThenBy(e => e.Y)
                .ThenBy(e => e.X)
                .ToList();
        }

        /// <summary>
        /// x and y are in full-resolution coordinates. Width and height are in this level's pixels,
        /// and the result is scaled to scaledWidth by scaledHeight. layer selects the focal plane.
        /// </summary>
        public async Task<Bitmap> ReadRegion(ITileReader tileReader, long x, long y, int width, int height,
            int scaledWidth, int scaledHeight, int layer)
        {
            // One factor scales both axes: 500 level pixels drawn into 250 output pixels gives
            // 0.5.
            var factor = (double)scaledWidth / width;
            var downSampledX = Convert.ToInt32(x / DownSampleFactor);
            var downSampledY = Convert.ToInt32(y / DownSampleFactor);
            Bitmap background = new Bitmap(scaledWidth, scaledHeight, PixelFormat.Format32bppArgb);
            BitmapData dataBackground = background.LockBits(
                new Rectangle(0, 0, background.Width, background.Height),
                ImageLockMode.WriteOnly,
                background.PixelFormat);

            // The background is filled first so that cells with no tile, or areas past the level's
            // edge, keep the background colour. The bits stay locked until all tiles are copied.
            Imaging.FasterBitmaps.Clear(dataBackground, m_backgroundColor);

            Rectangle regionInLevelSpace = new Rectangle(downSampledX, downSampledY, width, height);
            Rectangle regionInTileSpace = new Rectangle(0, 0, TileSize, TileSize);

            // Each tile is drawn this many pixels larger so that rounding does not leave seams
            // between neighbours. Convert.ToInt32 rounds half to even, so factor 3 gives 2 and
            // factor 1 gives 0.
            var border = Convert.ToInt32(factor / 2);

            // Only the columns the region touches are read, clamped to the grid. With TileSize
            // 256, X=300 and width 500, Right-1 is 799, so columns 1 to 3 are read.
            for (int col = Convert.ToInt32(Math.Floor((double)regionInLevelSpace.X / TileSize));
                col <= Math.Min(m_tileCountX - 1, Convert.ToInt32(Math.Floor((double)(regionInLevelSpace.Right - 1) / TileSize)));
                col++)
            {
                for (int row = Convert.ToInt32(Math.Floor((double)regionInLevelSpace.Y / TileSize));
                    row <= Math.Min(m_tileCountY - 1, Convert.ToInt32(Math.Floor((double)(regionInLevelSpace.Bottom - 1) / TileSize)));
                    row++)
                {
                    // Skips the three channel blocks of every lower focal plane.
                    var layer_offset = m_tileCountX * m_tileCountY * ChannelCount * layer;

                    // Index of this cell's red tile; green and blue follow one and two blocks
                    // later.
                    var firstTileIndex = layer_offset + row * m_tileCountX + col;
                    regionInTileSpace.X = col * TileSize;
                    regionInTileSpace.Y = row * TileSize;

                    int outputX = Convert.ToInt32(Math.Ceiling(regionInTileSpace.Width * factor)) + border;
                    int outputY = Convert.ToInt32(Math.Ceiling(regionInTileSpace.Height * factor)) + border;

                    using (Bitmap tile = await ReadCombinedTile(tileReader, firstTileIndex))
                    {
                        if (tile != null)
                        {
                            // The destination is the tile's offset from the region origin, scaled.
                            // With tile X 256, region X 300 and factor 0.5, it is Ceiling(-22) =
                            // -22, so the tile starts left of the output.
                            Imaging.FasterBitmaps.Copy(tile, dataBackground,
                                Convert.ToInt32(Math.Ceiling((regionInTileSpace.X - downSampledX) * factor)),
                                Convert.ToInt32(Math.Ceiling((regionInTileSpace.Y - downSampledY) * factor)),
                                outputX, outputY, false);
                        }
                    }
                }
            }

            // Unlocked only after every copy, so the returned bitmap can be used normally.
            background.UnlockBits(dataBackground);

            return background;
        }

        protected async Task<Bitmap> ReadCombinedTile(ITileReader tileReader, int firstTileIndex)
        {
            // The channel tiles of one cell lie exactly one and two grid-sized blocks apart in the
            // sorted list.
            var tileInfo = new
            {
                Red = Tiles[firstTileIndex],
                Green = Tiles[firstTileIndex + m_tileCountX * m_tileCountY],
                Blue = Tiles[firstTileIndex + m_tileCountX * m_tileCountY * 2]
            };

            using (Bitmap red = await tileReader.ReadTile(tileInfo.Red))
            using (Bitmap green = await tileReader.ReadTile(tileInfo.Green))
            using (Bitmap blue = await tileReader.ReadTile(tileInfo.Blue))
            {
                // The merged tile takes its size from the red tile.
                Bitmap mergedTile = new Bitmap(red.Width, red.Height, PixelFormat.Format32bppArgb);
                BitmapData redData = red.LockBits(new Rectangle(0, 0, red.Width, red.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                BitmapData greenData = green.LockBits(new Rectangle(0, 0, green.Width, green.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                BitmapData blueData = blue.LockBits(new Rectangle(0, 0, blue.Width, blue.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                BitmapData tileData = mergedTile.LockBits(new Rectangle(0, 0, mergedTile.Width, mergedTile.Height), ImageLockMode.WriteOnly, mergedTile.PixelFormat);

                unsafe
                {
                    byte* pRedData = (byte*)redData.Scan0.ToPointer();
                    byte* pGreenData = (byte*)greenData.Scan0.ToPointer();
                    byte* pBlueData = (byte*)blueData.Scan0.ToPointer();
                    int* pTileData = (int*)tileData.Scan0.ToPointer();

                    // Buffer lengths in bytes, used below to keep every read inside each channel's
                    // buffer.
                    long redLength = (long)redData.Stride * redData.Height;
                    long greenLength = (long)greenData.Stride * greenData.Height;
                    long blueLength = (long)blueData.Stride * blueData.Height;

                    for (int y = 0; y < tileData.Height; ++y)
                    {
                        for (int x = 0; x < tileData.Width; ++x)
                        {
                            // The 32-bit output is addressed in ints, so its stride is divided by
                            // 4.
                            int idx = x + y * (tileData.Stride / 4);
                            // the grey channel tiles are read as 24-bit, three bytes a pixel
                            int src = x * 3 + y * redData.Stride;
                            // The red stride locates the byte in all three buffers. A position
                            // past a channel's buffer contributes 0 rather than reading outside
                            // it.
                            int r = src < redLength ? pRedData[src] : 0;
                            int g = src < greenLength ? pGreenData[src] : 0;
                            int b = src < blueLength ? pBlueData[src] : 0;
                            // Packs the pixel as opaque ARGB, e.g. r=10, g=20, b=30 gives
                            // 0xFF0A141E.
                            pTileData[idx] =
                                unchecked((int)0xFF000000) |
                                (r << 16) |
                                (g << 8) |
                                (b);
                        }
                    }
                }
                // All four bitmaps are unlocked before the using blocks dispose the channel tiles;
                // the caller owns and disposes the merged tile.
                mergedTile.UnlockBits(tileData);
                red.UnlockBits(redData);
                green.UnlockBits(greenData);
                blue.UnlockBits(blueData);
                return mergedTile;
            }
        }

    }
}
