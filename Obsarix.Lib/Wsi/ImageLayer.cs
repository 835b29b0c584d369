/*
 * Describes one image layer in a time frame: its pixel size, its ID and its channels. Region reads
 * are forwarded to the whole slide image that owns the frame, identified by the frame's TimeID and
 * this LayerID. It also sizes a tile pyramid for a given tile size: how many doublings of a tile
 * cover the layer, and how many tiles all levels hold together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Obsarix.Lib.Wsi
{
    public class ImageLayer
    {
        private TimeFrame m_frame;
        private int m_layerID;
        private long m_width;
        private long m_height;

        private List<Channel> m_channels;

        public ImageLayer(int id, TimeFrame frame, long width, long height)
        {
            this.Frame = frame;
            this.Width = width;
            this.Height = height;
            this.LayerID = id;

            this.Channels = new List<Channel>();
        }

        public TimeFrame Frame { get { return this.m_frame; } set { this.m_frame = value; } }

        public int LayerID { get { return this.m_layerID; } set { this.m_layerID = value; } }

        public long Width { get { return this.m_width; } set { this.m_width = value; } }

        public long Height { get { return this.m_height; } set { this.m_height = value; } }

        public List<Channel> Channels { get { return this.m_channels; } set { this.m_channels = value; } }

        public async Task<System.Drawing.Bitmap> ReadRegion(ChannelRenderOption[] channels, long x, long y, long width, long height, double scale)
        {
            // Needs Frame and its Wsi to be set.
            return await this.Frame.Wsi.ReadWsiRegion(this.Frame.TimeID, this.LayerID, channels, x, y, width, height, scale);
        }

        public async Task<System.Drawing.Bitmap> ReadRegion(long x, long y, long width, long height, double scale)
        {
            // One option per channel, indexes 0 to Count - 1, with clipping off, so every channel
            // is requested.
            var channels = Enumerable.Range(0, this.Channels.Count).Select(b => new ChannelRenderOption() { Index = b, Clipping = null }).ToArray();

            return await this.ReadRegion(channels, x, y, width, height, scale);
        }

        /// <summary>
        /// Tile 256 on a 1000x600 layer doubles 256 to 512 to 1024, giving 2.
        /// </summary>
        public int GetNumberOfLevels(int tileSize)
        {
            int numLevels = 0;

            int c = tileSize;
            while (c < this.Width || c < this.Height)
            {
                c *= 2;
                numLevels++;
            }

            return numLevels;
        }

        /// <summary>
        /// Sums the tiles of each level, halving the size each time, and stops after the first
        /// level that fits in one tile. Tile 256 on 1000x600 gives 4x3 = 12, then 500x300 gives 2x2
        /// = 4, then 250x150 gives 1, for a total of 17.
        /// </summary>
        public int GetTotalTiles(int tileSize)
        {
            double scaleFactor = 1.0;

            long width = this.Width;
            long height = this.Height;

            int totalTiles = 0;

            // Starts at 2 only so that the loop runs at least once.
            int level_tiles = 2;
            while (level_tiles > 1)
            {
                var tilesx = Convert.ToInt32((width + tileSize - 1) / tileSize);
                var tilesy = Convert.ToInt32((height + tileSize - 1) / tileSize);

                level_tiles = tilesx * tilesy;
                totalTiles += level_tiles;

                scaleFactor /= 2;
                // Each level is computed from the full size times the scale, so rounding does not
                // build up from level to level.
                width = Convert.ToInt64(Math.Round(this.Width * scaleFactor));
                height = Convert.ToInt64(Math.Round(this.Height * scaleFactor));
            }

            return totalTiles;
        }
    }
}
