/*
 * Opens a Zeiss CZI file by reading the file header segment at offset 0. The header gives the
 * positions of the subblock directory, the metadata segment and the attachment directory, and all
 * three are read once in the constructor. The slide's extent comes from the X and Y spans of every
 * directory entry. The channel list comes from the display settings, padded out to the C count,
 * and one layer is created for each Z in each time frame, with all layers sharing that channel
 * list. ReadRegion and ReadAssociatedImage each open their own stream and seek to the positions
 * kept from the constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Obsarix.Lib.Anonymization;
using Obsarix.Lib.IO;

namespace Obsarix.Lib.Wsi.CarlZeiss.Czi
{
    /// <summary>
    /// A Zeiss CZI file: the file header segment points at the subblock directory, the metadata
    /// (image scaling in metres, channels and their display settings) and the attachment
    /// directory. A region is drawn from the subblocks of the pyramid level nearest the requested
    /// scale, channel by channel; the Label and SlidePreview attachments are the associated images.
    /// </summary>
    public class CziWsi : WholeSlideImage
    {
        /// <summary>
        /// Every subblock directory entry is kept for the object's lifetime, and ReadRegion filters
        /// this list by C, Z, T and scale on each call.
        /// </summary>
        private readonly List<SubBlockDirectorySegment.DirectoryEntryDV> m_entries;
        /// <summary>
        /// Maps an image type to the file position of its attachment segment; the Label attachment
        /// is filed under Barcode.
        /// </summary>
        private readonly Dictionary<AssociatedImageType, long> m_attachments = new Dictionary<AssociatedImageType, long>();
        /// <summary>
        /// These are the smallest X and Y starts over all entries. Region coordinates are shifted
        /// by them, because CZI coordinates need not start at zero.
        /// </summary>
        private readonly int m_originX;
        private readonly int m_originY;

        public CziWsi(StreamAccessor accessor) : base(accessor)
        {
            this.FileFormat = "ZEISS_CZI";
            using (var stream = accessor.OpenRead(accessor.Filename))
            using (var br = new ExtendedBinaryReader(stream, true))
            {
                // A file shorter than one 32-byte segment header, or one that lacks the file
                // magic, is refused with UnrecognizedFormatException, so WsiManager.Open goes on
                // to the next reader.
                if (stream.Length < 32 || br.ReadNullTerminatedString(16, Encoding.ASCII) != CziHeaders.FileMagic)
                {
                    throw new UnrecognizedFormatException(accessor.Filename, "no ZISRAWFILE segment");
                }
                // the file header: after the segment header, version, reserved words and the GUIDs
                stream.Seek(32 + 16 + 32 + 4, SeekOrigin.Begin);
                // The directory and metadata positions are consecutive Int64 values; one Int32
                // separates them from the attachment directory position.
                long directoryPosition = br.ReadInt64(), metadataPosition = br.ReadInt64();
                br.ReadInt32();
                long attachmentDirectoryPosition = br.ReadInt64();

                stream.Seek(directoryPosition, SeekOrigin.Begin);
                this.m_entries = new SubBlockDirectorySegment(br).Entries;
                // This throws WsiException rather than UnrecognizedFormatException, so
                // WsiManager.Open does not catch it and stops trying other readers.
                if (this.m_entries.Count == 0)
                {
                    throw new WsiException("The CZI file holds no subblocks.");
                }
                // First throws if any entry lacks an X or Y dimension.
                var xs = this.m_entries.Select(e => e.Dimensions.First(d => d.Dimension == CziHeaders.Dimension.X)).ToList();
                var ys = this.m_entries.Select(e => e.Dimensions.First(d => d.Dimension == CziHeaders.Dimension.Y)).ToList();
                // For example, X starts of -1000 and 500, each with size 1500, give an origin of
                // -1000 and a width of 2000 - (-1000) = 3000.
                this.m_originX = xs.Min(d => d.Start);
                this.m_originY = ys.Min(d => d.Start);
                this.Width = xs.Max(d => d.Start + d.Size) - this.m_originX;
                this.Height = ys.Max(d => d.Start + d.Size) - this.m_originY;
                // Compression and background colour come from the first entry alone; a Bgr24 entry
                // gives white, and any other pixel type gives black.
                this.Compression = this.m_entries[0].Compression.ToString();
                this.BackgroundColor = this.m_entries[0].PixelType == CziHeaders.PixelType.Bgr24 ? Color.White : Color.Black;

                var channels = new List<CziChannel>();
                if (metadataPosition > 0)
                {
                    // The XML size is the first Int32 after the segment header, and the XML text
                    // begins after the 256-byte metadata header.
                    stream.Seek(metadataPosition + 32, SeekOrigin.Begin);
                    int xmlSize = br.ReadInt32();
                    stream.Seek(metadataPosition + 32 + 256, SeekOrigin.Begin);
                    channels = this.ReadMetadata(XDocument.Parse(br.ReadNullTerminatedString(xmlSize, Encoding.UTF8)));
                }
                // For example, C starts of 0, 1 and 2 give three channels; if the metadata lists
                // one, placeholders named Channel 2 and Channel 3 in white are added.
                int channelCount = this.m_entries.Max(e => e.StartOf(CziHeaders.Dimension.C)) + 1;
                for (int c = channels.Count; c < channelCount; c++)
                {
                    channels.Add(new CziChannel { Index = c, Name = "Channel " + (c + 1), Color = Color.White.ToArgb() });
                }

                if (attachmentDirectoryPosition > 0)
                {
                    stream.Seek(attachmentDirectoryPosition, SeekOrigin.Begin);
                    // Only attachments whose content file type is JPG are considered.
                    foreach (var entry in new AttachmentsDirectorySegment(br).Entries.Where(e => e.ContentFileType as string == "JPG"))
                    {
                        if (entry.Name == "Label")
                        {
                            this.m_attachments[AssociatedImageType.Barcode] = entry.FilePosition;
                            // the label's JPEG, after the segment and attachment headers, for the Anonymizer
                            long position = stream.Position;
                            stream.Seek(entry.FilePosition + 32, SeekOrigin.Begin);
                            // The data size is the first Int32 after the label's segment header,
                            // and the JPEG itself begins after the 256-byte attachment header, at
                            // FilePosition + 288.
                            this.ByteChunks.Add(new ByteChunk { File = accessor.Filename, Offset = entry.FilePosition + 32 + 256, Length = br.ReadInt32(), Type = ByteChunk.ChunkType.JpegImage });
                            stream.Seek(position, SeekOrigin.Begin);
                        }
                        else if (entry.Name == "SlidePreview" || entry.Name == "Thumbnail")
                        {
                            // TryAdd keeps whichever of SlidePreview or Thumbnail comes first in
                            // the directory.
                            this.m_attachments.TryAdd(AssociatedImageType.Thumbnail, entry.FilePosition);
                        }
                    }
                }

                // The Z and T counts are the largest start + 1, just as with C.
                int sizeZ = this.m_entries.Max(e => e.StartOf(CziHeaders.Dimension.Z)) + 1, sizeT = this.m_entries.Max(e => e.StartOf(CziHeaders.Dimension.T)) + 1;
                this.TimeFrames = new List<TimeFrame>();
                for (int t = 0; t < sizeT; t++)
                {
                    var timeFrame = new TimeFrame(this, t);
                    this.TimeFrames.Add(timeFrame);
                    for (int z = 0; z < sizeZ; z++)
                    {
                        var layer = new ImageLayer(z, timeFrame, this.Width, this.Height);
                        timeFrame.Layers.Add(layer);
                        // Every layer gets the same CziChannel objects, so a display setting
                        // changed on one shows in all of them.
                        layer.Channels.AddRange(channels);
                    }
                }
            }
        }

        /// <summary>
        /// The scaling (metres per pixel) and the channels with their display settings.
        /// </summary>
        private List<CziChannel> ReadMetadata(XDocument metadata)
        {
            // A missing Distance element parses as 0. The value is in metres, so 2.2e-7 becomes
            // 0.22 µm per pixel.
            double Distance(string id) => double.Parse(metadata.Descendants("Distance").FirstOrDefault(d => (string)d.Attribute("Id") == id)?.Element("Value")?.Value ?? "0", CultureInfo.InvariantCulture);
            this.MicrometresPerPixelX = Distance("X") * 1e6;
            this.MicrometresPerPixelY = Distance("Y") * 1e6;

            double Number(XElement channel, string name, double fallback) => channel.Element(name) != null ? double.Parse(channel.Element(name).Value, CultureInfo.InvariantCulture) : fallback;
            // A channel's position among the DisplaySetting channels becomes its Index, which
            // ReadRegion matches against the subblocks' C start.
            var display = metadata.Descendants("DisplaySetting").Descendants("Channels").Elements("Channel").ToList();
            // Color text such as #FFFF0000 has its # removed and is parsed as hex into an ARGB
            // int, alpha included.
            return display.Select((channel, index) => new CziChannel
            {
                Index = index,
                Name = (string)channel.Attribute("Name") ?? channel.Element("ShortName")?.Value ?? "Channel " + (index + 1),
                Color = channel.Element("Color") != null ? int.Parse(channel.Element("Color").Value.TrimStart('#'), NumberStyles.HexNumber) : Color.White.ToArgb(),
                Low = Number(channel, "Low", 0),
                High = Number(channel, "High", 1),
                Gamma = Number(channel, "Gamma", 1),
                BitCount = channel.Element("BitCountRange") != null ? (int?)int.Parse(channel.Element("BitCountRange").Value) : null
            }).ToList();
        }

        protected override bool RendersChannels { get { return true; } }

        /// <summary>
        /// The stored size of a subblock over its logical size: 1 at full resolution.
        /// </summary>
        private static double ScaleOf(SubBlockDirectorySegment.DirectoryEntryDV entry)
        {
            var x = entry.Dimensions.First(d => d.Dimension == CziHeaders.Dimension.X);
            // For example, a stored size of 1024 over a logical size of 4096 gives 0.25.
            return (double)x.StoredSize / x.Size;
        }

        internal override async Task<Bitmap> ReadRegion(int timeframe, int layer, ChannelRenderOption[] channelRenderOptions, long x, long y, long width, long height, double scale)
        {
            // For example, a width of 1000 at scale 0.25 gives 250 output pixels.
            int outWidth = Convert.ToInt32(Math.Round(width * scale)), outHeight = Convert.ToInt32(Math.Round(height * scale));
            var channels = this.TimeFrames[timeframe].Layers[layer].Channels;
            var result = new Bitmap(outWidth, outHeight, PixelFormat.Format32bppArgb);
            var resultData = result.LockBits(new Rectangle(0, 0, outWidth, outHeight), ImageLockMode.ReadWrite, result.PixelFormat);
            using (var stream = this.Accessor.OpenRead(this.Accessor.Filename))
            using (var br = new ExtendedBinaryReader(stream, true))
            {
                // Indices outside the layer's channel list are skipped without an error.
                foreach (var option in channelRenderOptions.Where(o => o.Index >= 0 && o.Index < channels.Count))
                {
                    var entries = this.m_entries.Where(e => e.StartOf(CziHeaders.Dimension.C) == option.Index && e.StartOf(CziHeaders.Dimension.Z) == layer && e.StartOf(CziHeaders.Dimension.T) == timeframe).ToList();
                    if (entries.Count == 0)
                    {
                        // A channel with no subblocks at this Z and T leaves the result unchanged.
                        continue;
                    }
                    // the coarsest level that still has the requested resolution
                    var levels = entries.Select(ScaleOf).Distinct().OrderBy(s => s).ToList();
                    // Levels are in ascending order, so the first at or above the requested scale
                    // is the coarsest one that is enough. For example, with levels 0.0625, 0.25
                    // and 1, a scale of 0.2 picks 0.25, and a scale of 1.5 finds none and falls
                    // back to 1.
                    double level = levels.FirstOrDefault(s => s >= scale - 1e-9, levels.Last());
                    // The region is moved into file coordinates by adding the origin; the long
                    // values are narrowed to int here.
                    var region = new Rectangle((int)x + this.m_originX, (int)y + this.m_originY, (int)width, (int)height);

                    using (var plane = new Bitmap(outWidth, outHeight, PixelFormat.Format32bppArgb))
                    {
                        var planeData = plane.LockBits(new Rectangle(0, 0, outWidth, outHeight), ImageLockMode.ReadWrite, plane.PixelFormat);
                        foreach (var entry in entries.Where(e => Math.Abs(ScaleOf(e) - level) < 1e-9))
                        {
                            var dx = entry.Dimensions.First(d => d.Dimension == CziHeaders.Dimension.X);
                            var dy = entry.Dimensions.First(d => d.Dimension == CziHeaders.Dimension.Y);
                            // The test uses each subblock's logical rectangle, not its stored
                            // size.
                            if (region.IntersectsWith(new Rectangle(dx.Start, dy.Start, dx.Size, dy.Size)))
                            {
                                stream.Seek(entry.FilePosition, SeekOrigin.Begin);
                                // Render receives the region's file origin and the scale so it can
                                // place the subblock within the output plane, along with the
                                // channel's display settings.
                                await new SubBlockSegmentData(br).Render(br, planeData, region.X, region.Y, scale, (CziChannel)channels[option.Index]);
                            }
                        }
                        // The plane must be unlocked before Channel.Render uses it as a Bitmap.
                        plane.UnlockBits(planeData);
                        channels[option.Index].Render(plane, resultData, option);
                    }
                }
            }
            // The result stays locked until every channel has been drawn into it.
            result.UnlockBits(resultData);
            return result;
        }

        public override List<AssociatedImageType> GetAssociatedImageTypes()
        {
            // Types are returned in enum order rather than directory order.
            return this.m_attachments.Keys.OrderBy(t => t).ToList();
        }

        public override Task<Image> ReadAssociatedImage(AssociatedImageType imageType)
        {
            if (!this.m_attachments.TryGetValue(imageType, out var position))
            {
                // A type that has no recorded attachment yields null.
                return Task.FromResult<Image>(null);
            }
            using (var stream = this.Accessor.OpenRead(this.Accessor.Filename))
            using (var br = new ExtendedBinaryReader(stream, true))
            {
                stream.Seek(position, SeekOrigin.Begin);
                var attachment = new AttachmentSegmentData(br);
                using (var image = Image.FromStream(new MemoryStream(attachment.Data)))
                {
                    // The decoded image is copied into a new Bitmap so that the result does not
                    // depend on the memory stream, which GDI+ needs to stay open for the life of
                    // an image made by Image.FromStream.
                    return Task.FromResult<Image>(new Bitmap(image));
                }
            }
        }

        internal override byte[] GetDescription()
        {
            return this.DescriptionWithHead();
        }

        /// <summary>
        /// There is nothing to release, because every method opens and closes its own stream.
        /// </summary>
        protected override void Dispose(bool freeManagedObjects)
        {
        }
    }
}
