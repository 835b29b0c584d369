using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Obsarix.Lib.IO;

namespace Obsarix.Lib.Wsi.UnicTech
{
    /// <summary>
    /// A UnicTech TMAP slide. Its layout, little endian: "TMAP", the tile width and height, the
    /// image width and height, the number of blocks (32-bit integers each), then the block table:
    /// per block a 12-byte header and 24 tile entries of 12 bytes (see Block and TileInfo). A block
    /// holds 4 x 4 tiles at full resolution and one overview tile of the same block at a quarter.
    /// </summary>
    public class TmapWsi : WholeSlideImage
    {
        private const int BlockSize = 12 + 24 * 12;
        private readonly List<Block> m_blocks = new List<Block>();

        public TmapWsi(StreamAccessor accessor) : base(accessor)
        {
            using (var stream = accessor.OpenRead(accessor.Filename))
            using (var reader = new ExtendedBinaryReader(stream, true))
            {
                if (stream.Length < 24 || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "TMAP")
                {
                    throw new UnrecognizedFormatException(accessor.Filename, "no TMAP header");
                }
                this.TileWidth = reader.ReadInt32();
                this.TileHeight = reader.ReadInt32();
                this.Width = reader.ReadInt32();
                this.Height = reader.ReadInt32();
                int count = reader.ReadInt32();
                var table = reader.ReadBytes(count * BlockSize);
                for (int i = 0; i < count; i++)
                {
                    this.m_blocks.Add(new Block(table, i * BlockSize, this));
                }
            }

            this.FileFormat = "UNICTECH_TMAP";
            this.Compression = "JPEG";
            this.BackgroundColor = Color.White;
            var timeFrame = new TimeFrame(this, 0);
            this.TimeFrames = new List<TimeFrame> { timeFrame };
            var layer = new ImageLayer(0, timeFrame, this.Width, this.Height);
            layer.Channels.Add(new Channel { Name = "RGB", Color = Color.White.ToArgb() });
            timeFrame.Layers.Add(layer);
        }

        public int TileWidth { get; }

        public int TileHeight { get; }

        internal override async Task<Bitmap> ReadRegion(int timeframe, int layer, ChannelRenderOption[] channelRenderOptions, long x, long y, long width, long height, double scale)
        {
            var result = new Bitmap(Convert.ToInt32(Math.Round(width * scale)), Convert.ToInt32(Math.Round(height * scale)), PixelFormat.Format32bppArgb);
            var data = result.LockBits(new Rectangle(0, 0, result.Width, result.Height), ImageLockMode.ReadWrite, result.PixelFormat);
            try
            {
                Imaging.FasterBitmaps.Clear(data, this.BackgroundColor);
                using (var stream = this.Accessor.OpenRead(this.Accessor.Filename))
                using (var reader = new ExtendedBinaryReader(stream, true))
                {
                    var region = new Rectangle((int)x, (int)y, (int)width, (int)height);
                    foreach (var block in this.m_blocks.Where(b => region.IntersectsWith(new Rectangle((int)b.PositionX, (int)b.PositionY, 4 * this.TileWidth, 4 * this.TileHeight))))
                    {
                        await block.Render(reader, data, x, y, width, height, scale);
                    }
                }
            }
            finally
            {
                result.UnlockBits(data);
            }
            return result;
        }

        internal override byte[] GetDescription()
        {
            return this.DescriptionWithHead();
        }

        protected override void Dispose(bool freeManagedObjects)
        {
        }
    }

    /// <summary>
    /// A 12-byte tile entry of a block: the JPEG's offset and size (32 bits each), its zoom (0 at
    /// full resolution, 1 for the overview), its column and row in the block (a byte each) and a
    /// reserved byte.
    /// </summary>
    public class TileInfo
    {
        public TileInfo(byte[] bytes, int startIndex)
        {
            this.Offset = BitConverter.ToUInt32(bytes, startIndex);
            this.Size = BitConverter.ToUInt32(bytes, startIndex + 4);
            this.Zoom = bytes[startIndex + 8];
            this.IndexX = bytes[startIndex + 9];
            this.IndexY = bytes[startIndex + 10];
        }

        public long Offset { get; }

        public long Size { get; }

        public int Zoom { get; }

        public int IndexX { get; }

        public int IndexY { get; }

        public async Task<Bitmap> ReadTile(ExtendedBinaryReader br)
        {
            br.BaseStream.Seek(this.Offset, SeekOrigin.Begin);
            var bytes = await br.ReadBytesAsync((int)this.Size);
            using (var image = Image.FromStream(new MemoryStream(bytes)))
            {
                return new Bitmap(image);
            }
        }
    }
}
