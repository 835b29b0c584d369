/*
 * Reads a chunked ND2 slide file. The constructor first walks every chunk through GetChannels,
 * which records each chunk's offsets in BlockList and feeds binary and XML metadata into MetaData
 * and a channel list. Only after that does the constructor read size, bit depth, compression,
 * pixel size and z-layer count from MetaData. ReadRegion uses BlockList, BitsPerPixel, BitsStored
 * and DeflateCompression from that pass to find a layer's chunk, inflate it if needed, and sample
 * interleaved pixel rows into one bitmap per channel before each channel renders into the result.
 * GetDescription also relies on BlockList, so both need a finished constructor.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;

namespace Obsarix.Lib.Wsi.Nikon
{
    /// <summary>
    /// A Nikon ND2 whole-slide image read through a stream accessor.
    /// </summary>
    public class NikonWsi : WholeSlideImage
    {
        /// <summary>
        /// Gets or sets the bits per pixel.
        /// </summary>
        /// <value>The bits per pixel.</value>
        private int BitsPerPixel { get; set; }

        /// <summary>
        /// Gets or sets the bits stored.
        /// </summary>
        /// <value>The bits stored.</value>
        private int BitsStored { get; set; }

        /// <summary>
        /// Gets the block list.
        /// </summary>
        /// <value>The block list.</value>
        private List<ND2Block> BlockList { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="NikonWsi" /> is deflate compression.
        /// </summary>
        /// <value><c>true</c> if deflate compression; otherwise, <c>false</c>.</value>
        private bool DeflateCompression { get; set; }

        /// <summary>
        /// The ND2 Chunk identifier.
        /// </summary>
        private readonly uint _chunkIdentifier = 0x0ABECEDA;

        /// <summary>
        /// The ND2 Image file.
        /// </summary>
        /// <param name="accessor">Accessor for the whole-slide image</param>
        public NikonWsi(IO.StreamAccessor accessor) : base(accessor)
        {
            // FileFormat and Compression get fixed values first; Compression is replaced below
            // only when the metadata carries the compression key.
            this.FileFormat = le.sl.FN();
            this.Compression = le.sl.Fn();

            // A single time frame with index 0 is created, and every z layer added at the end of
            // the constructor hangs off it.
            this.TimeFrames = new List<TimeFrame>();
            this.TimeFrames.Add(new TimeFrame(this, 0));

            // Deflate is assumed until the metadata says otherwise, so a file without the
            // compression key is read as compressed.
            this.DeflateCompression = true;

            // GetChannels must run before any MetaData lookup below, because that pass is what
            // fills MetaData, BlockList and BitsStored.
            var defaultChannels = GetChannels();

            if (this.MetaData.ContainsKey(le.sl.FO()))
            {
                // long.Parse throws on a non-numeric value; Width and Height keep their defaults
                // when their keys are absent.
                this.Width = long.Parse(this.MetaData[le.sl.FO()]);
            }

            if (this.MetaData.ContainsKey(le.sl.Fo()))
            {
                this.Height = long.Parse(this.MetaData[le.sl.Fo()]);
            }

            if (this.MetaData.ContainsKey(le.sl.FP()))
            {
                this.BitsPerPixel = int.Parse(this.MetaData[le.sl.FP()]);
            }

            //Detect compression
            if (this.MetaData.ContainsKey(le.sl.Fp()))
            {
                // Any value above zero selects deflate, while zero or a negative value selects the
                // uncompressed path, and Compression is updated to match.
                this.DeflateCompression = (double.Parse(this.MetaData[le.sl.Fp()], CultureInfo.InvariantCulture) > 0);
                if (this.DeflateCompression)
                {
                    this.Compression = le.sl.Fn();
                }
                else
                {
                    this.Compression = le.sl.Fk();
                }
            }

            if (this.MetaData.ContainsKey(le.sl.FQ()))
            {
                var unitInforamtion = this.MetaData[le.sl.FQ()];
                var regex = new System.Text.RegularExpressions.Regex(le.sl.Fq());
                var match = regex.Match(unitInforamtion);

                // When the pattern and its named group both match, the group's text is replaced
                // within the value and the remainder is parsed as a double with invariant culture;
                // pixels are treated as square, so Y copies X.
                if (match.Success && match.Groups[le.sl.FR()].Success)
                {
                    this.MicrometresPerPixelX = double.Parse(this.MetaData[le.sl.FQ()].Replace(match.Groups[le.sl.FR()].Value, le.sl.BM()), CultureInfo.InvariantCulture);
                    this.MicrometresPerPixelY = this.MicrometresPerPixelX;
                }
            }

            int zLayers = 1;

            // A missing key keeps 1, and an unparsable, zero or negative count also falls back to
            // 1, since TryParse would otherwise leave 0.
            if (this.MetaData.ContainsKey(le.sl.Fr()) && (!int.TryParse(this.MetaData[le.sl.Fr()], out zLayers) || zLayers <= 0))
            {
                zLayers = 1;
            }

            // Every layer is given the same channel list instance, so a change to one layer's
            // channel list is seen by all layers.
            for (int zLayer = 0; zLayer < zLayers; zLayer++)
            {
                this.TimeFrames[0].Layers.Add(new ImageLayer(zLayer, this.TimeFrames[0], this.Width, this.Height) { Channels = defaultChannels });
            }

            this.BackgroundColor = Color.Black;
        }

        /// <summary>
        /// Reads the block list of the file and retrieves both general information and metadata specified by the WSI in *this.MetaData*
        /// </summary>
        internal List<Channel> GetChannels()
        {
            // The list starts empty and is replaced by the first channel-describing chunk or by
            // XML channels; the constructor uses the returned list as the default channels.
            var channelList = new List<Channel>();

            using (Stream wsiStream = Accessor.OpenRead(Accessor.Filename))
            {
                using (var wsiReader = new BinaryReader(wsiStream))
                {
                    this.BlockList = new List<ND2Block>();

                    // Chunks are read from offset 0 until the stream ends; each pass of the loop
                    // handles exactly one chunk and then jumps to the next padded chunk start.
                    wsiReader.BaseStream.Seek(0, SeekOrigin.Begin);

                    while (wsiReader.BaseStream.Position < wsiReader.BaseStream.Length)
                    {
                        var startOffset = wsiReader.BaseStream.Position;

                        var identifier = wsiReader.ReadUInt32();

                        // Every chunk must begin with the expected signature; a mismatch,
                        // including one caused by a jump to the wrong place, aborts loading with a
                        // WsiException.
                        if (identifier != this._chunkIdentifier)
                        {
                            throw new WsiException(le.sl.FS());
                        }

                        var nameLength = wsiReader.ReadInt32();
                        var dataLength = wsiReader.ReadInt64();
                        var name = System.Text.Encoding.ASCII.GetString(wsiReader.ReadBytes(nameLength)).Trim('\0');
                        // The header is 16 bytes (4 signature, 4 name length, 8 data length) and
                        // chunks are padded to multiples of 4096: a 20-byte name with 5000 data
                        // bytes gives 5036, which rounds up to 8192.
                        var blockLength = Convert.ToInt64((Math.Ceiling((nameLength + dataLength + 4 + 12) / 4096.0)) * 4096.0);

                        var block = new ND2Block() { StartOffset = startOffset, NameLength = nameLength, Name = name, DataLength = dataLength, BlockLength = blockLength };

                        // Only chunks with one of these three name prefixes are parsed, but all
                        // chunks are still recorded in BlockList so image data can later be found
                        // by name.
                        if (name.StartsWith(le.sl.Fs()) || name.StartsWith(le.sl.FT()) || name.StartsWith(le.sl.Ft()))
                        {
                            if (name.StartsWith(le.sl.FU()))
                            {
                                // Only the first chunk with this prefix defines the channels and
                                // sets BitsStored to their count; later ones are parsed into a
                                // discarded list so that their MetaData entries still get stored.
                                if (channelList.Count == 0)
                                {
                                    channelList = new List<Channel>();

                                    this.ReadMetadata(wsiReader, dataLength, channelList, null);

                                    BitsStored = channelList.Count;
                                }
                                else
                                {
                                    this.ReadMetadata(wsiReader, dataLength, new List<Channel>(), null);
                                }
                            }
                            else if (name.StartsWith(le.sl.Fu()) || name.StartsWith(le.sl.FV()))
                            {
                                // These chunks also build a metadata tree under the block's own
                                // Metadata node while updating MetaData and the current channel
                                // list.
                                this.ReadMetadata(wsiReader, dataLength, channelList, block.Metadata);
                            }
                            else if (!name.ToLowerInvariant().Contains(le.sl.Fv()) && !name.ToLowerInvariant().Contains(le.sl.FW()))
                            {
                                // The remaining chunks are read as ASCII XML, skipping those whose
                                // lowercased name contains either excluded text; trailing zero
                                // padding is trimmed and empty content is ignored.
                                var content = wsiReader.ReadBytes((int)dataLength);
                                var xml = System.Text.Encoding.ASCII.GetString(content).Trim('\0');

                                if (xml.Length > 0)
                                {
                                    try
                                    {
                                        // Any exception from loading the XML or reading its
                                        // channels is replaced by a WsiException, without the
                                        // original exception attached.
                                        this.ReadMetaData(xml);
                                        block.Xml = xml;
                                        if (name.StartsWith(le.sl.Fw()))
                                        {
                                            // For this prefix, channels read from the XML replace
                                            // whatever list was built so far.
                                            channelList = GetChannels(xml);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        throw new WsiException(le.sl.FX());
                                    }
                                }
                            }
                        }

                        // The block is recorded whether or not its content was parsed.
                        this.BlockList.Add(block);

                        // The jump uses the padded length computed from the header, not the
                        // reader's position, so a parser that read too little or too much cannot
                        // shift where the next chunk is read.
                        wsiReader.BaseStream.Seek(startOffset + blockLength, SeekOrigin.Begin);
                    }
                }
            }

            return channelList;
        }

        /// <summary>
        /// Parse the Metadata section from an ND2 image
        /// </summary>
        internal void ReadMetadata(BinaryReader wsiReader, long dataLimit, List<Channel> channelList, ND2Block.MetadataNode jsonParent)
        {
            // samplesPerPixel applies to colour records that follow a samples record within this
            // same call; a nested map starts again at 1.
            var samplesPerPixel = 1;

            var start = wsiReader.BaseStream.Position;
            // Records are read until dataLimit bytes past the entry position are consumed; each
            // begins with a type byte and a name length counted in UTF-16 characters, so a length
            // of 5 reads 10 name bytes.
            while (wsiReader.BaseStream.Position < start + dataLimit)
            {
                var blockStart = wsiReader.BaseStream.Position;
                var valueType = wsiReader.ReadByte();
                var nameLength = wsiReader.ReadByte();
                object value = null;

                var name = System.Text.Encoding.Unicode.GetString(wsiReader.ReadBytes(nameLength * 2)).Trim('\0');

                switch (valueType)
                {
                    // ReadBoolean consumes a single byte.
                    case 1:

                        //true=1, false=0

                        value = wsiReader.ReadBoolean();
                        break;

                    // Types 2 and 3 both read 4 bytes, types 4, 5 and 7 read 8 bytes as Int64, and
                    // type 6 reads an 8-byte double.
                    case 2:
                        value = wsiReader.ReadInt32();
                        break;

                    case 3:
                        value = wsiReader.ReadInt32();
                        break;

                    case 4:
                        value = wsiReader.ReadInt64();
                        break;

                    case 5:
                        value = wsiReader.ReadInt64();
                        break;

                    case 6:
                        value = wsiReader.ReadDouble();
                        break;

                    case 7:
                        value = wsiReader.ReadInt64();
                        break;

                    case 8:
                        //A string ending in \0

                        var sb = new System.Text.StringBuilder();

                        var bytes = new Byte[2];
                        bytes = wsiReader.ReadBytes(2);

                        // Reading stops at the first pair of zero bytes, which is consumed but not
                        // appended.
                        while (bytes[0] != 0 || bytes[1] != 0)
                        {
                            var response = System.Text.Encoding.Unicode.GetString(bytes);
                            sb.Append(response);
                            bytes = wsiReader.ReadBytes(2);
                        }

                        value = sb.ToString();

                        break;

                    //Raw Bytes
                    case 9:
                        // This Int64 is a byte count; a negative count, or one reaching past
                        // dataLimit, moves the reader to the end of the range, and continue then
                        // ends the loop.
                        var position = wsiReader.ReadInt64();

                        if (position < 0 || wsiReader.BaseStream.Position - start + position > dataLimit)
                        {
                            wsiReader.BaseStream.Seek(start + dataLimit, SeekOrigin.Begin);
                            continue;
                        }

                        var chars = new Byte[position];
                        chars = wsiReader.ReadBytes((int)position);

                        value = Encoding.ASCII.GetString(chars);
                        break;

                    //Variant Map
                    //This is the same as a JSON object
                    case 11:
                        // A map header holds an item count and the byte size of its nested records
                        // measured from blockStart; the nested records are parsed by recursion
                        // with that size as their limit.
                        var itemCount = wsiReader.ReadInt32();
                        var pointerToNextItem = wsiReader.ReadInt64();
                        // The map node's value is a fixed text rather than data read from the
                        // file.
                        value = le.sl.Fx();

                        var nextBlock = pointerToNextItem + blockStart;
                        // With a parent node, a child node is created so the nested records form a
                        // subtree; without one, nested records still update MetaData and
                        // channelList.
                        if (jsonParent != null)
                        {
                            var jsonRoot = new ND2Block.MetadataNode() { Name = name, Value = value };
                            jsonParent.Children.Add(jsonRoot);
                            this.ReadMetadata(wsiReader, pointerToNextItem, channelList, jsonRoot);
                        }
                        else
                        {
                            this.ReadMetadata(wsiReader, pointerToNextItem, channelList, null);
                        }

                        // The nested records are followed by itemCount 8-byte entries that are
                        // skipped: a size of 200 with 3 items lands the reader at blockStart +
                        // 224.
                        wsiReader.BaseStream.Seek(nextBlock + (itemCount * 8), SeekOrigin.Begin);

                        break;
                }

                // Maps and type 10 records are not stored as values; every other non-null value is
                // added to the tree when a parent exists.
                if (valueType != 11 && valueType != 10 && value != null)
                {
                    if (jsonParent != null)
                    {
                        jsonParent.Children.Add(new ND2Block.MetadataNode() { Name = name, Value = value });
                    }

                    // Names starting with any of these prefixes are copied into MetaData as text,
                    // the last occurrence winning; the constructor reads its settings from these
                    // entries.
                    if (name.StartsWith(le.sl.Fr()) || name.StartsWith(le.sl.FY()) || name.StartsWith(le.sl.FO()) || name.StartsWith(le.sl.Fo()) || name.StartsWith(le.sl.FP()) || name.StartsWith(le.sl.Fp()) || name.StartsWith(le.sl.FQ()) || name.StartsWith(le.sl.Fy()))
                    {
                        var key = name;
                        if (!this.MetaData.ContainsKey(key))
                        {
                            this.MetaData.Add(key, value.ToString());
                        }
                        else
                        {
                            this.MetaData[key] = value.ToString();
                        }
                    }
                    else if (name.StartsWith(le.sl.FZ()))
                    {
                        // Red and blue bytes are swapped and alpha is forced to 255: 0x00112233
                        // becomes 0xFF332211.
                        var colorValue = Convert.ToUInt32(value);
                        var colorFlip = ((0xFFu & 0xFFu) << 24) | ((colorValue & 0x00FF0000u) >> 16) | (colorValue & 0x0000FFu) << 16 | (colorValue & 0x0000FF00u);
                        channelList.Add(new ND2Channel() { Color = (int)colorFlip, SamplesPerPixel = samplesPerPixel });
                    }
                    else if (name.StartsWith(le.sl.Fz()))
                    {
                        // The new sample count applies only to colour records read after it.
                        samplesPerPixel = Convert.ToInt32(value);
                    }
                    else if (name.StartsWith(le.sl.fA()) && channelList.Count > 0 && !string.IsNullOrEmpty(value.ToString()))
                    {
                        // A name record names the most recently added channel; empty names, and
                        // names that come before any channel, are ignored.
                        channelList[channelList.Count - 1].Name = value.ToString();
                    }
                }
            }

            return;
        }

        /// <summary>
        /// Read metadata from XML node
        /// </summary>
        internal void ReadMetaData(string xml)
        {
            var doc = new XmlDocument();
            // With no resolver, loading does not fetch any external resource referenced by the
            // XML.
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            var variableNodeList = doc.SelectNodes(le.sl.fa());
            foreach (XmlNode variableNode in variableNodeList)
            {
                // Nodes with an empty value attribute are skipped; a node without that attribute
                // makes .Value throw a NullReferenceException.
                if (!string.IsNullOrEmpty(variableNode.Attributes[le.sl.cG()].Value))
                {
                    var key = variableNode.Name;
                    var i = 1;

                    // A repeated node name gets a separator and counter appended, 1 for the second
                    // occurrence and 2 for the third, so earlier values are never overwritten.
                    while (this.MetaData.ContainsKey(key))
                    {
                        key = variableNode.Name + le.sl.fB() + i.ToString();
                        i++;
                    }

                    this.MetaData.Add(key, variableNode.Attributes[le.sl.cG()].Value);
                }
            }
        }

        /// <summary>
        /// Read channels from XML node
        /// </summary>
        internal List<Channel> GetChannels(string xml)
        {
            var channels = new List<Channel>();

            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            doc.GetElementsByTagName(le.sl.fb());

            var channelNodes = doc.SelectNodes(le.sl.fC());
            // The first matching node's value replaces BitsStored; when the text is not an
            // integer, TryParse writes 0.
            if (channelNodes.Count > 0)
            {
                var zStacks = 1;
                int.TryParse(channelNodes[0].Attributes[le.sl.cG()].Value, out zStacks);
                BitsStored = zStacks;
            }

            channelNodes = doc.SelectNodes(le.sl.fc());
            if (channelNodes.Count > 0)
            {
                foreach (XmlNode channelNode in channelNodes)
                {
                    // Each channel node needs both child nodes carrying the value attribute; the
                    // colour starts as 0xFFFFFF, but TryParse sets it to 0 when the text is not an
                    // unsigned integer.
                    var name = channelNode.SelectSingleNode(le.sl.fA()).Attributes[le.sl.cG()].Value;
                    uint color = 16777215u;
                    uint.TryParse(channelNode.SelectSingleNode(le.sl.FZ()).Attributes[le.sl.cG()].Value, out color);
                    // This is the same red/blue swap with forced alpha as in ReadMetadata; these
                    // channels keep their default SamplesPerPixel.
                    var colorFlip = ((0xFFu & 0xFF) << 24) | ((color & 0x00FF0000) >> 16) | ((color & 0x0000FF00)) | ((color & 0xFF) << 16);
                    channels.Add(new ND2Channel() { Name = name, Color = (int)colorFlip });
                }
            }

            return channels;
        }

        /// <summary>
        /// (tx, ty), width and height are in source pixels, and the output measures width*zoom by
        /// height*zoom, so a width of 1000 at zoom 0.25 gives 250 columns.
        /// </summary>
        internal override async Task<Bitmap> ReadRegion(int timeFrame, int zLayer, ChannelRenderOption[] chans, long tx, long ty, long width, long height, double zoom)
        {
            var destinationWidth = Convert.ToInt32(width * zoom);
            var destinationHeight = Convert.ToInt32(height * zoom);

            // Null is returned when the scaled size rounds to zero or below.
            if (destinationWidth <= 0 || destinationHeight <= 0)
            {
                return null;
            }

            var bitmap = new Bitmap(destinationWidth, destinationHeight, PixelFormat.Format32bppPArgb);
            var bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, bitmap.PixelFormat);

            // The zLayer-th chunk in file order whose name has the image prefix holds that layer's
            // pixels; if there is no such chunk, a WsiException is thrown.
            var block = this.BlockList.Where(b => b.Name.StartsWith(le.sl.kI())).ElementAtOrDefault(zLayer);

            if (block == null)
            {
                throw new WsiException(le.sl.ki());
            }

            Stream wsiStream = null;
            long blockStart = 0;

            wsiStream = Accessor.OpenRead(Accessor.Filename);

            using (var wsiReader = new BinaryReader(wsiStream))
            {
                if (this.DeflateCompression)
                {
                    // Compressed data is inflated from 10 bytes past the chunk's data start into
                    // memory, so later seeks are relative to offset 0 of that copy.
                    var lineBaseOffset = 10;

                    var dataStart = block.StartOffset + block.NameLength + 4 + 12 + lineBaseOffset;

                    wsiReader.BaseStream.Seek(dataStart, SeekOrigin.Begin);

                    // The argument only sets the initial capacity; the MemoryStream grows if more
                    // bytes are inflated.
                    var memoryStream = new MemoryStream((int)block.DataLength - lineBaseOffset - 2);

                    using (var deflateStream = new DeflateStream(wsiReader.BaseStream, CompressionMode.Decompress))
                    {
                        await deflateStream.CopyToAsync(memoryStream);
                    }

                    blockStart = 0;
                    wsiStream = memoryStream;
                }
                else
                {
                    // Uncompressed pixels begin 8 bytes past the chunk's data start and are read
                    // in place from the file stream.
                    var offset = 8;

                    blockStart = block.StartOffset + block.NameLength + 4 + 12 + offset;

                    wsiStream = wsiReader.BaseStream;
                }

                // One bitmap is made per requested channel, and each stays locked for direct
                // writes until its channel has rendered.
                Bitmap[] layers = new Bitmap[chans.Length];
                BitmapData[] layerData = new BitmapData[chans.Length];

                //Create Layer Bitmaps
                for (int i = 0; i < chans.Length; i++)
                {
                    layers[i] = new Bitmap(destinationWidth, destinationHeight, PixelFormat.Format32bppPArgb);
                    layerData[i] = layers[i].LockBits(new Rectangle(0, 0, layers[i].Width, layers[i].Height), ImageLockMode.ReadWrite, layers[i].PixelFormat);
                }

                // Full scale for the stored bit depth: 12 bits gives 4095.
                var maxIntensity = Convert.ToDouble((1u << BitsPerPixel)) - 1;

                unsafe
                {
                    byte*[] ptr = new byte*[chans.Length];
                    for (int i = 0; i < chans.Length; i++)
                    {
                        ptr[i] = (byte*)layerData[i].Scan0.ToPointer();
                    }

                    long index = 0;

                    for (int j = 0; j < chans.Length; j++)
                    {
                        var samplesPerPixel = ((ND2Channel)this.TimeFrames[timeFrame].Layers[zLayer].Channels[chans[j].Index]).SamplesPerPixel;

                        // Bytes per component: 1 sample of 12 bits gives 2 bytes, and 3 samples of
                        // 8 bits give 3.
                        var readSize = Convert.ToInt64(Math.Ceiling((samplesPerPixel * BitsPerPixel) / 8.0));

                        // A source row holds Width pixels, each with BitsStored interleaved
                        // components of readSize bytes, and is padded to a multiple of 4: a
                        // 10-byte row becomes 12, while 12 stays 12.
                        var readLength = Convert.ToInt64(Width * BitsStored * readSize);

                        var padding = (4 - readLength % 4) % 4;
                        readLength += padding;

                        for (var y = 0; y < destinationHeight; y++)
                        {
                            // This is nearest-neighbour sampling: output row y reads source row ty
                            // + floor(y/zoom), so at zoom 0.5 output row 3 reads source row ty +
                            // 6.
                            var sourceYOffset = ty + Convert.ToInt64(Math.Floor(y / zoom));
                            // Bytes fetched per row cover the scaled pixel span plus enough
                            // components to reach the index of the last requested channel.
                            var readSizeOffset = Convert.ToInt32((Math.Floor(destinationWidth / zoom) * readSize * BitsStored) + ((chans[chans.Length - 1].Index + 1) * readSize));
                            var chars = new Byte[readSizeOffset];

                            // The seek goes to the start of the source row plus tx whole pixels of
                            // interleaved components.
                            var seekOffset = Convert.ToInt64(sourceYOffset * readLength) + Convert.ToInt64(tx * readSize * BitsStored);

                            wsiStream.Seek(blockStart + seekOffset, SeekOrigin.Begin);
                            wsiStream.Read(chars, 0, readSizeOffset);

                            for (var x = 0; x < destinationWidth; x++)
                            {
                                // Output pixels are 4 bytes each, stored as blue, green, red,
                                // alpha, with rows Stride bytes apart.
                                index = y * layerData[j].Stride + x * 4;

                                //Trim the index for images with zoom
                                var pixelSourceIndex = Convert.ToInt64(Math.Floor(x / zoom));

                                //Fragment pixel into array
                                var pixelBytes = new Byte[8];

                                // A single sample is read as a little-endian integer of readSize
                                // bytes, scaled to 0–255 by maxIntensity and written to blue,
                                // green and red with alpha 255: 1365 at 12 bits gives 85.
                                if (samplesPerPixel == 1)
                                {
                                    byte pixel = 0;
                                    for (var a = 0; a < readSize; a++)
                                    {
                                        pixelBytes[a] = chars[(pixelSourceIndex * readSize * BitsStored) + (chans[j].Index * readSize) + a];
                                    }

                                    pixel = Convert.ToByte(255 * (BitConverter.ToUInt64(pixelBytes, 0) / maxIntensity));
                                    ptr[j][index] = pixel;
                                    ptr[j][index + 1] |= pixel;
                                    ptr[j][index + 2] |= pixel;
                                    ptr[j][index + 3] |= 255;
                                }
                                else if (BitsPerPixel == 8)
                                {
                                    // For 8-bit multi-sample data, three bytes are copied straight
                                    // into the first three output bytes; any other bit depth with
                                    // more than one sample throws.
                                    for (var a = 0; a < 3; a++)
                                    {
                                        pixelBytes[a] = chars[(pixelSourceIndex * readSize * BitsStored) + (chans[j].Index * readSize) + a];
                                    }

                                    ptr[j][index] = pixelBytes[0];
                                    ptr[j][index + 1] |= pixelBytes[1];
                                    ptr[j][index + 2] |= pixelBytes[2];
                                    ptr[j][index + 3] |= 255;
                                }
                                else
                                {
                                    throw new WsiException(le.sl.kJ());
                                }
                            }
                        }
                    }

                    for (int i = 0; i < chans.Length; i++)
                    {
                        // Each channel's Render combines its layer into the result using its
                        // render options, after which the layer bitmap is unlocked and disposed.
                        this.TimeFrames[timeFrame].Layers[zLayer].Channels[chans[i].Index].Render(layerData[i], bitmapData, chans[i]);

                        layers[i].UnlockBits(layerData[i]);
                        layers[i].Dispose();
                    }
                }
            }

            bitmap.UnlockBits(bitmapData);

            return bitmap;
        }

        /// <summary>
        /// The result is the UTF-8 format name, then Width, Height and PhysicalSize as written by
        /// BinaryWriter, then up to 1024 bytes taken from the first image chunk.
        /// </summary>
        internal override byte[] GetDescription()
        {
            //Return a file:  [FileFormat][Width][Height][PhysicalSize][Calibration data]
            using (var memoryStream = new MemoryStream())
            {
                using (var binaryWriter = new BinaryWriter(memoryStream))
                {
                    var formatBytes = Encoding.UTF8.GetBytes(this.FileFormat);

                    memoryStream.Write(formatBytes, 0, formatBytes.Length);

                    binaryWriter.Write(this.Width);
                    binaryWriter.Write(this.Height);
                    binaryWriter.Write(this.PhysicalSize);

                    using (Stream wsiStream = Accessor.OpenRead(Accessor.Filename))
                    {
                        // This reads the first chunk with the image-data prefix and skips the same
                        // 8 bytes as the uncompressed read path.
                        var metadataBlock = this.BlockList.Where(b => b.Name.StartsWith(le.sl.kI())).ElementAtOrDefault(0);
                        var bytesToRead = 0;

                        var metadataStart = metadataBlock.StartOffset + metadataBlock.NameLength + 4 + 12 + 8; //Identifier + Length + Position + Name + Header
                        wsiStream.Seek(metadataStart, SeekOrigin.Begin);

                        formatBytes = new Byte[1024];
                        // Read can return fewer than 1024 bytes, so only the count actually read
                        // is appended.
                        bytesToRead = wsiStream.Read(formatBytes, 0, 1024);

                        memoryStream.Write(formatBytes, 0, bytesToRead);

                        return memoryStream.ToArray();
                    }
                }
            }
        }

        #region IDisposable Support

        /// <summary>
        /// No stream is kept in a field, because each method opens its own through the Accessor, so
        /// there is nothing to release here.
        /// </summary>
        protected override void Dispose(bool freeManagedObjects)
        {
            //no op on Nikon
        }
        #endregion
    }
}
