using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Obsarix.Lib.IO;

namespace Obsarix.Lib.Wsi.Sakura
{
    /// <summary>
    /// A Sakura slide: tiles of three grey colour channels, at several downsamples and focal
    /// planes. The file is a run of tile records; each is the tile's header text in ASCII,
    /// "T;x|y;ds;channel;focal" with x and y in full-resolution pixels, a NUL byte, then the
    /// tile's JPEG, which ends at its EOI marker. The tiles of one downsample make a level; the
    /// file holds no resolution, so the µm per pixel stay 0 (unknown).
    /// </summary>
    public abstract class SVGigaPixelImage : WholeSlideImage
    {
        private List<Level> m_levels = new List<Level>();

        protected SVGigaPixelImage(StreamAccessor accessor) : base(accessor)
        {
        }

        /// <summary>
        /// The levels, finest first.
        /// </summary>
        public List<Level> Levels { get { return this.m_levels; } protected set { this.m_levels = value; } }

        protected void ParseImage(Stream stream)
        {
            var tiles = new List<(Tile Tile, int Size)>();
            var reader = new BinaryReader(stream, Encoding.ASCII, true);
            while (stream.Position < stream.Length)
            {
                var header = new StringBuilder();
                for (int b = stream.ReadByte(); b > 0; b = stream.ReadByte())
                {
                    header.Append((char)b);
                }
                if (header.Length == 0)
                {
                    break;
                }
                var tile = new Tile(header.ToString()) { Offset = stream.Position };
                int size = ReadJpeg(reader);
                tile.Length = stream.Position - tile.Offset;
                tiles.Add((tile, size));
            }
            if (tiles.Count == 0)
            {
                throw new UnrecognizedFormatException(this.Accessor.Filename, "no tiles");
            }

            foreach (var group in tiles.GroupBy(t => t.Tile.DownSampleFactor).OrderBy(g => g.Key))
            {
                var level = new Level(this.BackgroundColor) { DownSampleFactor = group.Key, TileSize = group.First().Size };
                foreach (var (tile, _) in group)
                {
                    level.AddTile(tile);
                }
                level.Sort();
                this.Levels.Add(level);
            }

            var finest = this.Levels[0];
            this.Width = (long)(finest.Width * finest.DownSampleFactor);
            this.Height = (long)(finest.Height * finest.DownSampleFactor);
            var timeFrame = new TimeFrame(this, 0);
            this.TimeFrames = new List<TimeFrame> { timeFrame };
            for (int plane = 0; plane < finest.FocalPlanes; plane++)
            {
                var layer = new ImageLayer(plane, timeFrame, this.Width, this.Height);
                layer.Channels.Add(new Channel { Name = "RGB", Color = Color.White.ToArgb() });
                timeFrame.Layers.Add(layer);
            }
        }

        /// <summary>
        /// Moves past a JPEG, segment by segment and through its entropy-coded data to the EOI
        /// marker, and returns its width.
        /// </summary>
        private static int ReadJpeg(BinaryReader reader)
        {
            var stream = reader.BaseStream;
            int width = 0;
            if (reader.ReadByte() != 0xFF || reader.ReadByte() != 0xD8)
            {
                throw new WsiException(Localization.SAKURA_TILE_INCORRECT_HEADER);
            }
            while (true)
            {
                int marker = reader.ReadByte();
                if (marker != 0xFF)
                {
                    continue;
                }
                do
                {
                    marker = reader.ReadByte();
                }
                while (marker == 0xFF);
                if (marker == 0xD9)
                {
                    return width;
                }
                if (marker == 0x00 || (marker >= 0xD0 && marker <= 0xD7))
                {
                    continue; // stuffed byte or restart marker in the entropy-coded data
                }
                int length = reader.ReadByte() << 8 | reader.ReadByte();
                if (marker == 0xC0 || marker == 0xC1 || marker == 0xC2)
                {
                    reader.ReadBytes(3);
                    width = reader.ReadByte() << 8 | reader.ReadByte();
                    stream.Seek(length - 7, SeekOrigin.Current);
                }
                else
                {
                    stream.Seek(length - 2, SeekOrigin.Current);
                }
            }
        }
    }

    /// <summary>
    /// Reads a tile's JPEG from the slide's stream.
    /// </summary>
    public class StreamTileReader : ITileReader
    {
        private readonly Stream m_stream;

        public StreamTileReader(Stream stream)
        {
            this.m_stream = stream;
        }

        public async System.Threading.Tasks.Task<Bitmap> ReadTile(Tile tile)
        {
            var bytes = new byte[tile.Length];
            this.m_stream.Seek(tile.Offset, SeekOrigin.Begin);
            await this.m_stream.ReadExactlyAsync(bytes, 0, bytes.Length);
            using (var image = Image.FromStream(new MemoryStream(bytes)))
            {
                return new Bitmap(image);
            }
        }
    }
}
