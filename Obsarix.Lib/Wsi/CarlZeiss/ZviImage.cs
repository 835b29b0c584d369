using System;
using System.IO;
using OpenMcdf;

namespace Obsarix.Lib.Wsi.CarlZeiss
{
    /// <summary>
    /// One image of a ZVI file, an item storage Item(n). Its Contents stream holds, as tagged
    /// values, the width, height, pixel format (ZviPixelFormat), compression, and Z, C and T
    /// indexes, then the image data to the stream's end: raw pixels, rows top down, or a JPEG. Its
    /// storage Tags holds a Contents stream with a count, then that many pairs of a tagged value
    /// and its tag id (ZviWsi.Tag): the channel name, colour (0x00BBGGRR) and stage position.
    /// </summary>
    public class ZviImage
    {
        public enum ZviCompression
        {
            None = 0,
            Jpeg = 1
        }

        public class ZviCoordinates
        {
            public int Z { get; set; }
            public int C { get; set; }
            public int T { get; set; }
        }

        public ZviImage(Storage item)
        {
            this.ItemName = item.EntryInfo.Name;
            var contents = item.OpenStream(Literals.ContentsStream);
            long position = 0;
            this.Width = contents.ReadTaggedInt32(ref position);
            this.Height = contents.ReadTaggedInt32(ref position);
            this.PixelFormat = (ZviWsi.ZviPixelFormat)contents.ReadTaggedInt32(ref position);
            this.Compression = (ZviCompression)contents.ReadTaggedInt32(ref position);
            this.Coordinates = new ZviCoordinates
            {
                Z = contents.ReadTaggedInt32(ref position),
                C = contents.ReadTaggedInt32(ref position),
                T = contents.ReadTaggedInt32(ref position)
            };
            this.ImageDataOffset = position;
            this.ImageDataLength = contents.Length - position;

            if (item.TryOpenStorage(Literals.Tags, out var tags))
            {
                var tagStream = tags.OpenStream(Literals.ContentsStream);
                position = 0;
                int count = tagStream.ReadTaggedInt32(ref position);
                for (int i = 0; i < count; i++)
                {
                    var value = tagStream.ReadTaggedValue(ref position);
                    switch ((ZviWsi.Tag)tagStream.ReadTaggedInt32(ref position))
                    {
                        case ZviWsi.Tag.ChannelName: this.ChannelName = Convert.ToString(value); break;
                        case ZviWsi.Tag.MultiChannelColor:
                            int bgr = Convert.ToInt32(value);
                            this.ChannelColor = unchecked((int)0xFF000000) | (bgr & 0xFF) << 16 | (bgr & 0xFF00) | (bgr >> 16 & 0xFF);
                            break;
                        case ZviWsi.Tag.StagePositionX: this.StagePositionX = Convert.ToDouble(value); break;
                        case ZviWsi.Tag.StagePositionY: this.StagePositionY = Convert.ToDouble(value); break;
                        case ZviWsi.Tag.AcquisitionBitDepth: this.BitDepth = Convert.ToInt32(value); break;
                    }
                }
            }
        }

        /// <summary>
        /// The item storage's name, under which the image data is read again.
        /// </summary>
        public string ItemName { get; }

        public int Width { get; }

        public int Height { get; }

        public ZviWsi.ZviPixelFormat PixelFormat { get; }

        public ZviCompression Compression { get; }

        public ZviCoordinates Coordinates { get; }

        public string ChannelName { get; } = string.Empty;

        /// <summary>
        /// The channel's ARGB colour; -1 for a brightfield image, which has none.
        /// </summary>
        public int ChannelColor { get; } = -1;

        public double StagePositionX { get; }

        public double StagePositionY { get; }

        /// <summary>
        /// The significant bits of 16-bit samples; 0 when the file does not say.
        /// </summary>
        public int BitDepth { get; }

        /// <summary>
        /// Where the image data starts in the item's Contents stream, and its length.
        /// </summary>
        public long ImageDataOffset { get; }

        public long ImageDataLength { get; }
    }
}
