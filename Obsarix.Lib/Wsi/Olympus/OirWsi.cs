/*
 * Reads an OIR raw image file as a multi-layer, multi-channel, time-series image and renders
 * regions of it on demand. Construction scans the file once: analyzeMetadata walks it with
 * readPixelBlockHeader, which records each pixel block's key, header offset and data length, and
 * with readPossibleMetadata, which passes embedded XML to parseMetadata for channel, laser,
 * objective, dimension and MetaData parsing. analyzeFile then reconciles layer and time-frame
 * counts with the recorded block keys, and the constructor builds the TimeFrame, ImageLayer and
 * Channel tree from those counts. Rendering relies on state fixed at construction (mPixelBlocks,
 * mPixelBlockKeys, mMinIndexX, mMinIndexY, mChannel, mBytesPerPixel, Width, Height): ReadRegion
 * asks RenderChannel for each channel option, which rereads the matching blocks, copies the
 * requested rows into a packed buffer and hands a bitmap made by ToBitmap to the channel's Render.
 */
using Obsarix.Lib.Imaging;
using Obsarix.Lib.IO;
using Obsarix.Lib.Wsi.Formats;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace Obsarix.Lib.Wsi.Olympus
{
    /// <summary>
    /// The nested types are plain holders; the parsing methods fill the private fields below in one
    /// pass during construction, and the rendering methods only read them afterwards.
    /// </summary>
    public class OirWsi : WholeSlideImage
    {
        #region Subclasses
        /// <summary>
        /// Offset is the position of the block's header, not of its pixel data, so ReadBytesAsync
        /// must parse the header again to reach the data; Length is the data length declared in
        /// that header.
        /// </summary>
        public class PixelBlock
        {
            /// <summary>
            /// Set to the accessor's file name when readPixelBlockHeader records the block.
            /// </summary>
            private string mFile;
            /// <summary>
            /// Full name so we can support multiple files
            /// </summary>
            public string File { get { return mFile; } set { mFile = value; } }

            private long mOffset;
            public long Offset { get { return mOffset; } set { mOffset = value; } }

            /// <summary>
            /// RenderChannel also uses this as the step of its running byte position through an
            /// image plane, so it has to match the number of bytes ReadBytesAsync returns for the
            /// block or later rows shift.
            /// </summary>
            private int mLength;
            public int Length { get { return mLength; } set { mLength = value; } }
        }

        /// <summary>
        /// ParseAcquisitionInfo sets Id and Name from each laser unit node; ParseChannelInformation
        /// compares DataId with a channel's data-id node to pick the list position stored as the
        /// channel's LaserIndex.
        /// </summary>
        public class Laser
        {
            private string mId;
            public string Id { get { return mId; } set { mId = value; } }

            private string mDataId;
            public string DataId { get { return mDataId; } set { mDataId = value; } }

            private string mName;
            public string Name { get { return mName; } set { mName = value; } }

            private double mPower;
            public double Power { get { return mPower; } set { mPower = value; } }

            private double mTransmissivity;
            public double Transmissivity { get { return mTransmissivity; } set { mTransmissivity = value; } }

            private double mWavelength;
            public double Wavelength { get { return mWavelength; } set { mWavelength = value; } }
        }

        /// <summary>
        /// ParseAcquisitionInfo builds one per detector speed node from its id attributes and
        /// numeric child nodes, with 0 for any value that is absent or fails to parse.
        /// </summary>
        public class Detector
        {
            private string mId;
            public string Id { get { return mId; } set { mId = value; } }

            private string mChannelId;
            public string ChannelId { get { return mChannelId; } set { mChannelId = value; } }

            private double mVoltage;
            public double Voltage { get { return mVoltage; } set { mVoltage = value; } }

            private double mOffset;
            public double Offset { get { return mOffset; } set { mOffset = value; } }

            private double mGain;
            public double Gain { get { return mGain; } set { mGain = value; } }
        }

        /// <summary>
        /// Filled per objective node in ParseAcquisitionInfo; Name may be null, and Magnification,
        /// NaValue, WdValue and RefractionIndex fall back to 0 when their node is absent or not a
        /// number.
        /// </summary>
        public class Objective
        {
            private double mNaValue;
            public double NaValue { get { return mNaValue; } set { mNaValue = value; } }

            private double mWdValue;
            public double WdValue { get { return mWdValue; } set { mWdValue = value; } }

            private string mName;
            public string Name { get { return mName; } set { mName = value; } }

            private double mMagnification;
            public double Magnification { get { return mMagnification; } set { mMagnification = value; } }

            private double mNa;
            public double Na { get { return mNa; } set { mNa = value; } }

            private double mWd;
            public double Wd { get { return mWd; } set { mWd = value; } }

            private double mRi;
            public double Ri { get { return mRi; } set { mRi = value; } }

            private int mImmersion;
            public int Immersion { get { return mImmersion; } set { mImmersion = value; } }

            private double mRefractionIndex;
            public double RefractionIndex { get { return mRefractionIndex; } set { mRefractionIndex = value; } }
        }

        /// <summary>
        /// ParseDimension fills this from the channel-axis dimension: MaxTimeSeconds is
        /// MinTimeSeconds plus IntervalSeconds times one less than the count, so origin 0, pitch
        /// 0.5 and count 5 give 2.0.
        /// </summary>
        private class TimeDimension
        {
            private double mMinTimeSeconds;
            public double MinTimeSeconds { get { return mMinTimeSeconds; } set { mMinTimeSeconds = value; } }

            private double mIntervalSeconds;
            public double IntervalSeconds { get { return mIntervalSeconds; } set { mIntervalSeconds = value; } }

            private double mMaxTimeSeconds;
            public double MaxTimeSeconds { get { return mMaxTimeSeconds; } set { mMaxTimeSeconds = value; } }
        }
        #endregion subclasses

        private const string IDENTIFICATION_STRING = "OLYMPUSRAWFORMAT";

        /// <summary>
        /// Offset of OIR pixel blocks after lead-in
        /// </summary>
        private const int PIXEL_BLOCK_OFFSET = 8192;

        /// <summary>
        /// Keyed by the prefix string read from each block header; the key carries the markers that
        /// getZStagePosition, getXStagePosition and getYStagePosition parse, and Dictionary.Add
        /// throws if two recorded blocks share a prefix.
        /// </summary>
        private Dictionary<string, PixelBlock> mPixelBlocks;

        /// <summary>
        /// Ordered by each channel node's 1-based Offset attribute; gaps are filled with null
        /// during parsing and removed afterwards, and rendering indexes it modulo its count.
        /// </summary>
        private List<OirChannel> mChannel = new List<OirChannel>();
        private List<Laser> mLasers = new List<Laser>();

        /// <summary>
        /// Number of bytes skipped from the start of each metadata entry to its length field;
        /// readPossibleMetadata may replace the starting value of 36 after resynchronizing, and
        /// every later entry, in this and later sections, then uses the new value.
        /// </summary>
        private int mLaserOffset = 36;
        private double mCalibrationX;
        private double mCalibrationY;
        private double mCalibrationZ;
        private DateTime mAcquisitionDateTime;
        /// <summary>
        /// One more than the largest number found after the last MarkerC in any recorded block key,
        /// so keys ending in 0 to 3 give 4; analyzeFile treats it as the number of blocks per
        /// image.
        /// </summary>
        private int mMaxIndexX;
        /// <summary>
        /// Snapshot of the mPixelBlocks keys in the dictionary's enumeration order, taken at the
        /// end of analyzeFile; RenderChannel works with index ranges into this array.
        /// </summary>
        private string[] mPixelBlockKeys;
        /// <summary>
        /// Text from the macro image property node; analyzeFile compares where the ZS and LabelX
        /// markers occur in it to choose the collection label.
        /// </summary>
        private string mDescription;
        /// <summary>
        /// analyzeFile resets these counts to 1 before parsing, ParseDimension may raise them, and
        /// analyzeFile may later recompute layers and frames from the block keys.
        /// </summary>
        private int mNumberOfChannels;
        private int mNumberOfTimeFrames;
        private int mNumberOfLayers;

        /// <summary>
        /// Start at int.MaxValue so the first qualifying key lowers them; RenderChannel subtracts
        /// them from the parsed ZS and LabelX positions so requested layer and time-frame indexes
        /// start at 0.
        /// </summary>
        private int mMinIndexX = int.MaxValue;
        private int mMinIndexY = int.MaxValue;
        /// <summary>
        /// Chosen from the bit count in the frame properties; ParseLutCtrl uses it to pick an 8-bit
        /// or 16-bit lookup table.
        /// </summary>
        private OirPixelType.PixelType mPixelType;
        /// <summary>
        /// Parsed from the valid-bit count and treated as a number of bits: RenderChannel rounds it
        /// up to whole bytes and ToBitmap uses 2 to its power as the full-scale value.
        /// </summary>
        private int mBytesPerPixel;
        /// <summary>
        /// Channels times layers times time frames; analyzeFile compares it with the recorded block
        /// count.
        /// </summary>
        private int mChannelCount;
        private string mCollection;
        private List<Objective> mObjectives = new List<Objective>();
        private TimeDimension mTimeDimension = new TimeDimension();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="accessor"></param>
        public OirWsi(StreamAccessor accessor) : base(accessor)
        {
            // The file is opened only for the scan; mPixelBlocks must exist before analyzeFile
            // runs because readPixelBlockHeader adds to it and ParseAcquisitionInfo reads its
            // count.
            using (Stream stream = accessor.OpenRead(accessor.Filename))
            {
                using (ExtendedBinaryReader reader = new ExtendedBinaryReader(stream, true))
                {
                    mPixelBlocks = new Dictionary<string, PixelBlock>();
                    analyzeFile(reader);
                }
            }

            // Builds mNumberOfTimeFrames frames, each with mNumberOfLayers layers of Width by
            // Height, each with mNumberOfChannels channels, so every count and both sizes must be
            // final before this point.
            this.TimeFrames = new List<TimeFrame>();
            for (int i = 0; i < this.mNumberOfTimeFrames; i++)
            {
                TimeFrame tf = new TimeFrame(this, i);
                this.TimeFrames.Add(tf);
                for (int j = 0; j < this.mNumberOfLayers; j++)
                {
                    ImageLayer layer = new ImageLayer(j, tf, this.Width, this.Height);
                    tf.Layers.Add(layer);
                    for (int k = 0; k < this.mNumberOfChannels; k++)
                    {
                        // Channel k takes its name and colour from mChannel[k % Count], so with 2
                        // parsed channels and 4 requested the names run A, B, A, B; a colour of 0
                        // becomes -1. Because analyzeFile multiplies mNumberOfChannels by
                        // mChannel.Count, an empty channel list gives no channels and the modulo
                        // is never evaluated.
                        layer.Channels.Add(new Channel()
                        {
                            Name = this.mChannel[k % this.mChannel.Count].Name,
                            Color = this.mChannel[k % this.mChannel.Count].Color != 0 ? this.mChannel[k % this.mChannel.Count].Color : -1
                        });
                    }
                }
            }

            // Pixel size comes from the first channel whose X and Y sizes are both positive; if
            // none qualifies, the base class values are left unchanged, and the ?? 0 below only
            // satisfies the nullable type.
            var physicalSizeChannel = this.mChannel.FirstOrDefault(ch => ch.PhysicalSizeX > 0 && ch.PhysicalSizeY > 0);
            if (physicalSizeChannel != null)
            {
                this.MicrometresPerPixelX = physicalSizeChannel.PhysicalSizeX ?? 0;
                this.MicrometresPerPixelY = physicalSizeChannel.PhysicalSizeY ?? 0;
            }
            // No compression is declared because rendering copies block bytes straight into the
            // pixel buffer.
            this.Compression = CompressionTypes.None;
            this.FileFormat = FileFormats.OlympusOir;
        }

        /// <summary>
        /// Nothing to release: every read opens its own stream and closes it in a using block.
        /// </summary>
        protected override void Dispose(bool freeManagedObjects) { }

        #region Analysis


        /// <summary>
        /// Runs once from the constructor: parses metadata and records blocks, multiplies the
        /// channel count by the parsed channel list, reconciles layer and time-frame counts with
        /// the block keys, picks a collection label and snapshots the block keys.
        /// </summary>
        private void analyzeFile(ExtendedBinaryReader r)
        {
            // set some defaults in case they're not set in the metadata (as happens with 'compressed' OIR files)
            mNumberOfLayers = 1; // #slices
            mNumberOfChannels = 1; // #channels
            mNumberOfTimeFrames = 1;

            analyzeMetadata(r);
            // ParseDimension may already have set a channel-axis count; an axis count of 2 with 3
            // parsed channels gives 6, and the default of 1 simply gives the channel list size.
            mNumberOfChannels *= this.mChannel.Count;

            mChannelCount = mNumberOfChannels * mNumberOfLayers * mNumberOfTimeFrames; // number of independent images

            // If every image has exactly mMaxIndexX blocks the metadata counts are kept; otherwise
            // layers and time frames are derived from the keys. For example mMaxIndexX 4 with 2
            // channels, one layer and one frame expects 8 blocks, and 24 recorded blocks trigger
            // the recount.
            if (this.mMaxIndexX * mChannelCount != this.mPixelBlocks.Count)
            {
                int maxY = 0, maxX = 0;

                // Only the block whose trailing index is mMaxIndexX - 1, the last block of each
                // image, is counted, so each image contributes once; its ZS position drives the
                // layer range and its LabelX position the time range.
                foreach (string key in this.mPixelBlocks.Keys)
                {
                    int x = this.getZStagePosition(key);
                    int y = this.getXStagePosition(key);

                    if (this.getYStagePosition(key) == (this.mMaxIndexX - 1))
                    {
                        if (x > maxX)
                        {
                            maxX = x;
                        }
                        if (y > maxY)
                        {
                            maxY = y;
                        }
                        if (x < mMinIndexX)
                        {
                            mMinIndexX = x;
                        }
                        if (y < mMinIndexY)
                        {
                            mMinIndexY = y;
                        }
                    }
                }
                // The ranges are inclusive: ZS positions 2 to 4 give mMinIndexX 2 and three
                // layers.
                this.mNumberOfLayers = maxX - mMinIndexX + 1;
                this.mNumberOfTimeFrames = maxY - mMinIndexY + 1;
                mChannelCount = mNumberOfChannels * mNumberOfLayers * mNumberOfTimeFrames;
            }
            else
            {
                // When the count matches, key positions are used as they are, so RenderChannel
                // subtracts nothing.
                this.mMinIndexX = 0;
                this.mMinIndexY = 0;
            }
            this.mCollection = Resources.WsiContextInfoResources.DefaultCollection;
            // The single-image label is used unless there are several layers, several time frames
            // and a description.
            if (this.mNumberOfLayers == 1 || this.mNumberOfTimeFrames == 1 || this.mDescription == null)
            {
                this.mCollection += Resources.WsiContextInfoResources.SingleImage;
            }
            else
            {
                // IndexOf gives -1 for a missing marker, so a description without ZS but with
                // LabelX counts as ZS first (-1 < z) and gets the multiposition-timecourse label,
                // while one lacking both gets the single-image label.
                int im = this.mDescription.IndexOf(Resources.WsiContextInfoResources.ZS, StringComparison.OrdinalIgnoreCase);
                int z = this.mDescription.IndexOf(Resources.WsiContextInfoResources.LabelX, StringComparison.OrdinalIgnoreCase);
                if (im < z)
                {
                    this.mCollection += Resources.WsiContextInfoResources.MultidpositionTimecourse;
                }
                else
                {
                    this.mCollection += Resources.WsiContextInfoResources.SingleImage;
                }
            }

            // Taken last so it includes blocks found by every header pass, including those found
            // during the XML search.
            this.mPixelBlockKeys = this.mPixelBlocks.Keys.ToArray();
        }


        /// <summary>
        /// Scans the file in fixed stages: an all-ones marker after offset 16, a run of headers
        /// that are skipped, a metadata section, a run of headers that are recorded, another
        /// metadata section, and finally a search for XML headers through the rest of the file.
        /// </summary>
        private void analyzeMetadata(ExtendedBinaryReader r)
        {
            long pos = 16;
            r.BaseStream.Seek(pos, SeekOrigin.Begin);

            // Each pass consumes four bytes, so the marker is found only on a four-byte step from
            // offset 16.
            do
            {
                // -1 in the MetadataHeader
            } while (r.ReadUInt32() != 0xFF_FF_FF_FF);

            // Skips the four bytes that follow the marker before the first header.
            r.BaseStream.Position += 4;

            // This run passes readPixels false, so pixel blocks are stepped over without being
            // recorded; it stops at the first header that is neither a block nor a metadata entry.
            do
            {
            } while (readPixelBlockHeader(r, false));
            this.readPossibleMetadata(r);
            // This run records blocks; blocks stepped over in the first run never enter
            // mPixelBlocks.
            do
            {
            } while (readPixelBlockHeader(r, true));

            readPossibleMetadata(r);
            byte[] xmlHeader = System.Text.Encoding.UTF8.GetBytes(Resources.WsiContextInfoResources.XmlHeader);
            // Reads 4096-byte chunks until 16 bytes from the end, looking for the XML header
            // bytes; a chunk without a match simply advances the reader past it.
            while (r.BaseStream.Position < r.BaseStream.Length - 16)
            {
                byte[] bytes = r.ReadBytes(4096);
                int index = startsMatch(bytes, xmlHeader, 0);
                if (index != -1)
                {
                    // Found xml header attributes
                    // Assert: the start is a 4 byte integer which represents the remaining length of the xml header string
                    r.BaseStream.Seek(r.BaseStream.Position - bytes.Length + index - 4, SeekOrigin.Begin);
                    // The four bytes before the match are read as the string's length; a
                    // nonpositive length or one running past the end stops the whole search.
                    int length = r.ReadInt32();
                    if (length <= 0 || length + r.BaseStream.Position > r.BaseStream.Length)
                    {
                        break;
                    }
                    long pos1 = r.BaseStream.Position;
                    String desc = r.ReadNullTerminatedString(length, System.Text.Encoding.UTF8);
                    // A string that does not start with the header is skipped by moving to one
                    // byte past its length field, so the search resumes almost at once rather than
                    // after the string.
                    if (!desc.StartsWith(Resources.WsiContextInfoResources.XmlHeader))
                    {
                        // the search goes on past this header's first byte
                        r.BaseStream.Seek(pos1 + 1, SeekOrigin.Begin);
                    }
                    else
                    {
                        // Only an XML string ending in the ImageProperties marker is followed by
                        // pixel block headers, which are then recorded; other XML found here is
                        // passed over without parsing.
                        if (desc.EndsWith(Resources.WsiContextInfoResources.ImageProperties))
                        {
                            do
                            {
                                // find all pixel block descriptions
                            } while (readPixelBlockHeader(r, true));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the index in bytes where match first appears at or after offset, or -1; n counts
        /// matched bytes and is reset on a mismatch. With a 5-byte match completing at x = 6 the
        /// result is 6 - 5 + 1 = 2.
        /// </summary>
        private int startsMatch(byte[] bytes, byte[] match, int offset)
        {
            int n = 0;
            for (int x = offset; x < bytes.Length; x++)
            {
                if (bytes[x] == match[n])
                {
                    n++;
                }
                else
                {
                    n = 0;
                }
                if (match.Length == n)
                {
                    return x - match.Length + 1;
                }
            }
            return -1;
        }

        /// <summary>
        /// Reads one metadata section: a 32-bit length at the current position bounds the section,
        /// and each entry inside holds a length-prefixed XML string found mLaserOffset bytes after
        /// the entry start. Strings carrying one of three root markers are passed to parseMetadata.
        /// </summary>
        private void readPossibleMetadata(ExtendedBinaryReader r)
        {
            long pos = r.BaseStream.Position;
            // Fewer than nine bytes left means no section header can follow, so nothing is read.
            if (r.BaseStream.Position + 8 >= r.BaseStream.Length)
            {
                return;
            }

            int metadataLength = r.ReadInt32();
            // max is the section start plus metadataLength, since the four length bytes have
            // already been consumed; the next four bytes are then skipped.
            long max = r.BaseStream.Position + metadataLength - 4;
            r.BaseStream.Position += 4;

            while (r.BaseStream.Position < max)
            {
                long posx = r.BaseStream.Position;
                // Each entry's length field sits mLaserOffset bytes after its start; with the
                // default 36 it is read from bytes 36 to 39.
                r.BaseStream.Position += this.mLaserOffset;

                int length = r.ReadInt32();
                // A value of 32 or less is taken as a typed-name prefix: the length of a name
                // string follows, the name is read and discarded, and the XML length comes after
                // it.
                if (length <= 32)
                {
                    // Shift by 40 instead of 36 bytes.
                    length = r.ReadInt32();
                    r.ReadNullTerminatedString(length, System.Text.Encoding.UTF8); // discard Dt3GenericInt32 string
                    length = r.ReadInt32();
                }
                else if (length < 0 || length >= (r.BaseStream.Length - r.BaseStream.Position))
                {
                    // Something is wrong resynchronize
                    r.BaseStream.Seek(r.BaseStream.Position - 40, SeekOrigin.Begin);
                    // Stepping back 40 bytes from just after the length field lands mLaserOffset -
                    // 36 bytes past the entry start, which is the entry start itself for the
                    // default offset; a length is tried there.
                    length = r.ReadInt32();
                    if (length <= 0 || length + r.BaseStream.Position > r.BaseStream.Length)
                    {
                        // If that fails the entry start is tried; when neither gives an in-range
                        // length the section is abandoned.
                        r.BaseStream.Seek(posx, SeekOrigin.Begin);
                        length = r.ReadInt32();
                        if (length <= 0 || length + r.BaseStream.Position > r.BaseStream.Length)
                        {
                            return;
                        }
                    }
                    // A name longer than 1024 bytes ends the section instead of being read.
                    if (length > 1024)
                    {
                        return;
                    }
                    r.ReadNullTerminatedString(length, System.Text.Encoding.UTF8); // discard Dt3GenericInt32 string
                    length = r.ReadInt32();
                    // When the length after the name is implausible, the section is searched from
                    // its first content word for a value equal to metadataLength minus the
                    // distance searched; a hit at i = 40 gives length metadataLength - 40 and sets
                    // mLaserOffset to 36 for following entries.
                    if (length < 0 || length > metadataLength)
                    {
                        r.BaseStream.Seek(pos + 4, SeekOrigin.Begin);
                        int i = 0;
                        while (r.ReadInt32() != (metadataLength - i))
                        {
                            i += 4;
                            // Reaching the end of the file without a hit moves to the section end
                            // and stops.
                            if (r.BaseStream.Position + 4 >= r.BaseStream.Length)
                            {
                                r.BaseStream.Seek(max, SeekOrigin.Begin);
                                return;
                            }
                        }
                        length = metadataLength - i;
                        this.mLaserOffset = i - 4;
                    }
                }
                // A short length, or a string that would run more than 8 bytes past the section
                // end, stops the entry loop.
                if (length <= 32 || r.BaseStream.Position + length > max + 8)
                {
                    break;
                }

                long position = r.BaseStream.Position;
                String desc = r.ReadNullTerminatedString(length, System.Text.Encoding.UTF8).Trim();
                // IndexOf must be greater than 0, so a marker counts only when something precedes
                // it; a string beginning with the marker is read past without parsing.
                if (desc.IndexOf(Resources.WsiContextInfoResources.ExperimentalDescription) > 0
                        || desc.IndexOf(Resources.WsiContextInfoResources.AcquisitionParametricResult) > 0
                        || desc.IndexOf(Resources.WsiContextInfoResources.ExperimentalData) > 0
                    )
                {
                    parseMetadata(r, desc, position);
                }
            }
        }

        /// <summary>
        /// Parse the XML metadata
        /// </summary>
        /// <PARAM name="r"></PARAM>
        /// <PARAM name="xml"></PARAM>
        private void parseMetadata(ExtendedBinaryReader r, String xml, long position)
        {
            // Builds a namespace manager covering every prefix used in the fragment, dispatches on
            // the root element name to one of three parsers and finally flattens all text into
            // MetaData. LoadXml throws on malformed text, and the exception propagates out of the
            // constructor.
            XmlDocument d = new XmlDocument();
            d.LoadXml(xml);

            XmlNamespaceManager ns = new XmlNamespaceManager(d.NameTable);

            // Create prefixes for namespaces.
            ns.AddNamespace(d.DocumentElement.Prefix, d.DocumentElement.NamespaceURI);

            // Add all namespace declarations found in the document to XmlNamespaceManager
            XmlNodeList nodes = d.SelectNodes(Resources.WsiContextInfoResources.AnyElement);
            foreach (XmlNode node in nodes)
            {
                // Only the first namespace seen for each prefix is registered; prefixes already
                // present are left as they are.
                if (!String.IsNullOrEmpty(node.Prefix) && !ns.HasNamespace(node.Prefix) && !String.IsNullOrEmpty(node.NamespaceURI))
                {
                    ns.AddNamespace(node.Prefix, node.NamespaceURI);
                }
            }

            String name = d.DocumentElement.Name;

            if (Resources.WsiContextInfoResources.ExperimentalData.Equals(name))
            {
                ParseAcquisitionInfo(d.DocumentElement, ns);
            }
            else if (Resources.WsiContextInfoResources.AcquisitionParametricResult.Equals(name))
            {
                ParseFrameProperties(d.DocumentElement, ns);
            }
            else if (Resources.WsiContextInfoResources.ExperimentalDescription.Equals(name))
            {
                // The channel id for a lookup table is a length-prefixed string starting 44 bytes
                // before the XML text; the reader position is saved and restored so
                // readPossibleMetadata continues where it was.
                long cpos = r.BaseStream.Position;
                r.BaseStream.Seek(position - 44, SeekOrigin.Begin);
                int length = r.ReadInt32();
                String channelId = r.ReadNullTerminatedString(length, System.Text.Encoding.UTF8);
                r.BaseStream.Seek(cpos, SeekOrigin.Begin);
                ParseLutCtrl(d.DocumentElement, channelId, ns);
            }
            // Runs for every document, including one whose root matches none of the three parsers.
            parseMetadataNode(d.DocumentElement);
        }

        /// <summary>
        /// Channel information contained in the metadata header
        /// </summary>
        /// <PARAM name="root"></PARAM>
        /// <PARAM name="ch"></PARAM>
        private void ParseLutCtrl(XmlNode root, String ch, XmlNamespaceManager ns)
        {
            // Applies a hex colour table to the first channel whose id matches and that has no
            // table yet. LutInfo, when present, must parse as a boolean and decides whether the
            // last entry also sets the channel colour.
            var node = GetSingleNode(root, Resources.WsiContextInfoResources.LutInfo, ns);
            var one = false;
            if (node != null)
            {
                one = bool.Parse(node.InnerText);
            }
            var node1 = GetSingleNode(root, Resources.WsiContextInfoResources.LutValue, ns);
            if (node1 != null)
            {
                // Each entry takes 8 hex characters, of which the first six give red, green and
                // blue and the last two are not read, so a 2048-character string gives 256
                // entries.
                String v = node1.InnerText;
                for (int i = 0; i < mChannel.Count; i++)
                {
                    var channel = mChannel[i];
                    if (channel.Lut == null && channel.Id.Equals(ch))
                    {
                        // The table element type follows the pixel type; for any other pixel type
                        // no table is built and the method returns.
                        if (this.mPixelType == OirPixelType.PixelType.UINT8)
                        { // 8 bit lookup
                            channel.Lut = new byte[3, v.Length / 8];
                        }
                        else if (this.mPixelType == OirPixelType.PixelType.UINT16)
                        { // 16 bit lookup
                            channel.Lut = new short[3, v.Length / 8];
                        }
                        else
                        {
                            return;
                        }
                        var lut = channel.Lut;
                        for (int k = 0; k < v.Length; k += 8)
                        {
                            int red = int.Parse(v.Substring(k, 2), System.Globalization.NumberStyles.HexNumber);
                            int green = int.Parse(v.Substring(k + 2, 2), System.Globalization.NumberStyles.HexNumber);
                            int blue = int.Parse(v.Substring(k + 4, 2), System.Globalization.NumberStyles.HexNumber);

                            // 16-bit entries scale the 8-bit component by 256, so 0x40 (64) is
                            // stored as 16384.
                            if (lut is byte[,])
                            {
                                ((byte[,])lut)[0, k / 8] = (byte)(red & 0xff);
                                ((byte[,])lut)[1, k / 8] = (byte)(green & 0xff);
                                ((byte[,])lut)[2, k / 8] = (byte)(blue & 0xff);
                            }
                            else if (lut is short[,])
                            {
                                ((short[,])lut)[0, k / 8] = (short)((ushort)(red & 0xffff) * 256);
                                ((short[,])lut)[1, k / 8] = (short)((ushort)(green & 0xffff) * 256);
                                ((short[,])lut)[2, k / 8] = (short)((ushort)(blue & 0xffff) * 256);
                            }

                            // With LutInfo true the final entry becomes the channel colour with
                            // full alpha; an entry beginning FF0000 yields pure red.
                            if (one && k == v.Length - 8)
                            {
                                // Last entry
                                channel.Color = Color.FromArgb(0xff, red, green, blue).ToArgb();
                            }
                        }
                        // Only one channel receives the table per call.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Frame information contained in the metadata header
        /// </summary>
        /// <PARAM name="root"></PARAM>
        private void ParseFrameProperties(XmlNode root, XmlNamespaceManager ns)
        {
            // Width and Height are set here unconditionally, while ParseAcquisitionInfo sets them
            // only while still 0, so frame properties win whichever document is parsed first.
            XmlNode node = GetSingleNode(root, Resources.WsiContextInfoResources.FrameProperties, ns);

            if (node != null)
            {
                XmlNode ndWidth = GetSingleNode(node, Resources.WsiContextInfoResources.AccumulatedWidth, ns);
                XmlNode ndHeight = GetSingleNode(node, Resources.WsiContextInfoResources.AccumulatedHeight, ns);
                XmlNode ndBitCounts = GetSingleNode(node, Resources.WsiContextInfoResources.BitCounts, ns);
                XmlNode ndCountsOfValidBits = GetSingleNode(node, Resources.WsiContextInfoResources.CountsOfValidBit, ns);
                if (ndWidth != null)
                {
                    this.Width = Int32.Parse(ndWidth.InnerText);
                }
                if (ndHeight != null)
                {
                    this.Height = Int32.Parse(ndHeight.InnerText);
                }
                if (ndBitCounts != null)
                {
                    // The bit count is divided by 8 before choosing the pixel type, so 16 becomes
                    // 2 bytes and 12 becomes 1 through integer division.
                    int pixelType = Int32.Parse(ndBitCounts.InnerText);
                    // the bit counts, brought to bytes
                    this.mPixelType = OirPixelType.GetPixelTypeFromBytes(pixelType / 8, false, false);
                }
                if (ndCountsOfValidBits != null)
                {
                    this.mBytesPerPixel = Int32.Parse(ndCountsOfValidBits.InnerText);
                }
            }
            // mDescription comes from the macro image node's XmlVersion child, when both exist.
            XmlNode macro = GetSingleNode(root, Resources.WsiContextInfoResources.MacroImageProperty, ns);
            if (macro != null)
            {
                XmlNode image = GetSingleNode(macro, Resources.WsiContextInfoResources.XmlVersion, ns);
                if (image != null)
                {
                    mDescription = image.InnerText;
                }
            }
        }

        /// <summary>
        /// Reads acquisition date, lasers, image size, dimensions, channels, objectives, detectors
        /// and calibration from one acquisition document; channels are placed by their Offset
        /// attribute and later filtered against recorded block keys.
        /// </summary>
        private void ParseAcquisitionInfo(XmlNode root, XmlNamespaceManager ns)
        {
            //  Image acquisition parameters
            XmlNode image = GetSingleNode(root, Resources.WsiContextInfoResources.ImageCaptureParameters, ns);
            if (image != null)
            {
                XmlNode ndDateTime = GetSingleNode(image, Resources.WsiContextInfoResources.Date, ns);
                if (ndDateTime != null)
                {
                    String acqDateTimedate = ndDateTime.InnerText;
                    // DateTime.Parse uses the current culture and throws on text it cannot read.
                    mAcquisitionDateTime = DateTime.Parse(acqDateTimedate);
                }
            }

            //  Laser parameters
            XmlNode laser = GetSingleNode(root, Resources.WsiContextInfoResources.LaserProperties, ns);
            if (laser != null)
            {
                // Each laser unit adds one Laser, even if both its id and name nodes are missing.
                XmlNodeList unit = laser.SelectNodes(Resources.WsiContextInfoResources.LaserAotf, ns);
                for (int i = 0; i < unit.Count; i++)
                {
                    XmlNode ndUnit = unit[i];
                    XmlNode ndLaserId = GetSingleNode(ndUnit, Resources.WsiContextInfoResources.Identification, ns);
                    XmlNode ndLaserName = GetSingleNode(ndUnit, Resources.WsiContextInfoResources.Name, ns);
                    Laser l = new Laser();
                    if (ndLaserId != null)
                    {
                        l.Id = (ndLaserId.InnerText);
                    }
                    if (ndLaserName != null)
                    {
                        l.Name = ndLaserName.InnerText;
                    }
                    mLasers.Add(l);
                }
            }

            //  Image size parameters
            XmlNode imageSize = GetSingleNode(root, Resources.WsiContextInfoResources.ImageDefinition, ns);
            if (imageSize != null)
            {
                XmlNode ndCount = GetSingleNode(imageSize, Resources.WsiContextInfoResources.ZCount, ns);
                XmlNode xCount = GetSingleNode(imageSize, Resources.WsiContextInfoResources.Count, ns);
                // These fill Width and Height only when frame properties have not already set
                // them; the ZCount node supplies the width and the Count node the height.
                if (ndCount != null && Width == 0)
                {
                    Width = Int32.Parse(ndCount.InnerText);
                }
                if (xCount != null && Height == 0)
                {
                    Height = Int32.Parse(xCount.InnerText);
                }
                // Each dimension node goes through ParseDimension, which may set layer, time-frame
                // or channel counts.
                XmlNodeList dimension = imageSize.SelectNodes(Resources.WsiContextInfoResources.Dimension, ns);
                if (dimension != null)
                {
                    for (int i = 0; i < dimension.Count; i++)
                    {
                        ParseDimension(dimension[i], ns);
                    }
                }
                XmlNodeList channel = imageSize.SelectNodes(Resources.WsiContextInfoResources.Channel, ns);
                for (int i = 0; i < channel.Count; i++)
                {
                    OirChannel ch = new OirChannel();
                    XmlNode nd = channel[i];
                    ch.Id = (nd.Attributes[Resources.WsiContextInfoResources.Id].Value);
                    // The attribute is 1-based, so Offset 1 maps to list index 0.
                    int offset = Int32.Parse(nd.Attributes[Resources.WsiContextInfoResources.Offset]?.Value) - 1;
                    XmlNode fluoro = GetSingleNode(nd, Resources.WsiContextInfoResources.FluoroChannelName, ns);
                    if (fluoro != null)
                    {
                        ch.Name = fluoro.InnerText;
                    }
                    XmlNode dimensions = nd.SelectSingleNode(Resources.WsiContextInfoResources.ImageBitlength, ns);
                    if (dimensions != null)
                    {
                        XmlNode bytesPerPixel = dimensions.SelectSingleNode(Resources.WsiContextInfoResources.ByteCount, ns);
                        XmlNode bitsPerPixel = dimensions.SelectSingleNode(Resources.WsiContextInfoResources.BitsPerPixel, ns);

                        // Missing nodes or unparsable text leave these null rather than 0.
                        ch.Bytes = int.TryParse(bytesPerPixel?.InnerText, out var intResult) ? (int?)intResult : null;
                        ch.BitsPerPixel = int.TryParse(bitsPerPixel?.InnerText, out intResult) ? (int?)intResult : null;
                    }

                    XmlNode meters = nd.SelectSingleNode(Resources.WsiContextInfoResources.Distance, ns);
                    XmlNode calibrations = nd.SelectSingleNode(Resources.WsiContextInfoResources.Calibration, ns);
                    if (meters != null)
                    {
                        // Sizes are nullable so an unparsable value stays null, and the
                        // constructor then passes over this channel for pixel size.
                        ch.PhysicalSizeX = double.TryParse(meters.SelectSingleNode(Resources.WsiContextInfoResources.ImageWidth, ns).InnerText, out double value) ? (double?)value : null;
                        ch.PhysicalUnitX = calibrations?.SelectSingleNode(Resources.WsiContextInfoResources.CalibrationUnit, ns)?.InnerText;
                        ch.PhysicalSizeY = double.TryParse(meters.SelectSingleNode(Resources.WsiContextInfoResources.ImageHeight, ns).InnerText, out value) ? (double?)value : null;
                        ch.PhysicalUnitY = calibrations?.SelectSingleNode(Resources.WsiContextInfoResources.CalibrationUnitY, ns)?.InnerText;
                        ch.PhysicalSizeZ = double.TryParse(meters.SelectSingleNode(Resources.WsiContextInfoResources.ImageDepth, ns).InnerText, out value) ? (double?)value : null;
                        ch.PhysicalUnitZ = calibrations?.SelectSingleNode(Resources.WsiContextInfoResources.CalibrationUnitZ, ns)?.InnerText;
                    }

                    // Pads with nulls so a channel can land at its index in any arrival order:
                    // offsets 2 then 1 give [null, A], then [B, A].
                    while (offset > mChannel.Count) { mChannel.Add(null); }
                    if (offset == mChannel.Count)
                    {
                        mChannel.Add(ch);
                    }
                    else
                    {
                        mChannel[offset] = ch;
                    }
                }
            }
            // Removes padding left where no channel claimed an index; this runs for every
            // acquisition document, even one without an image definition.
            mChannel = mChannel.Where(ch => ch != null).ToList();

            // Microscope properties
            XmlNode msd = root.SelectSingleNode(Resources.WsiContextInfoResources.OlympusOirMsPrs1, ns);
            // Microscope properties come from one of two paths, the second tried only when the
            // first is absent.
            if (msd == null)
            {
                msd = root.SelectSingleNode(Resources.WsiContextInfoResources.EmbedMsPrs1, ns);
            }
            if (msd != null)
            {
                XmlNode objectiveNodeSet = msd.SelectSingleNode(Resources.WsiContextInfoResources.ObjectiveSet, ns);
                if (objectiveNodeSet != null)
                {
                    XmlNodeList objectiveNodes = objectiveNodeSet.SelectNodes(Resources.WsiContextInfoResources.Objective, ns);
                    if (objectiveNodes != null)
                    {
                        for (int i = 0; i < objectiveNodes.Count; i++)
                        {
                            XmlNode node = objectiveNodes.Item(i);
                            Objective objective = new Objective();
                            XmlNode magnification = node.SelectSingleNode(Resources.WsiContextInfoResources.Magnification, ns);
                            XmlNode naNode = node.SelectSingleNode(Resources.WsiContextInfoResources.NaValue, ns);
                            XmlNode wdNode = node.SelectSingleNode(Resources.WsiContextInfoResources.WdValue, ns);
                            XmlNode riNode = node.SelectSingleNode(Resources.WsiContextInfoResources.RiValue, ns);
                            node.SelectSingleNode(Resources.WsiContextInfoResources.IoValue, ns);
                            objective.Name = (node.SelectSingleNode(Resources.WsiContextInfoResources.Model, ns)?.InnerText);
                            // Any missing or non-numeric value becomes 0.
                            objective.Magnification = double.TryParse(magnification?.InnerText, out double value) ? value : 0;
                            objective.NaValue = double.TryParse(naNode?.InnerText, out value) ? value : 0;
                            objective.WdValue = double.TryParse(wdNode?.InnerText, out value) ? value : 0;
                            objective.RefractionIndex = double.TryParse(riNode?.InnerText, out value) ? value : 0;

                            this.mObjectives.Add(objective);
                        }
                    }
                }

                //  Configure detector settings
                XmlNode detectorNode = msd.SelectSingleNode(Resources.WsiContextInfoResources.DetectorSet, ns);
                // Detector settings likewise fall back from DetectorSet to Dm0102.
                if (detectorNode == null)
                {
                    detectorNode = msd.SelectSingleNode(Resources.WsiContextInfoResources.Dm0102, ns);
                }
                if (detectorNode != null)
                {
                    XmlNodeList detectorUnitNodes = detectorNode.SelectNodes(Resources.WsiContextInfoResources.DetectorUnit, ns);
                    if (detectorUnitNodes != null)
                    {
                        for (int i = 0; i < detectorUnitNodes.Count; i++)
                        {
                            XmlNode node = detectorUnitNodes.Item(i);
                            // A unit is used only if its On attribute is present and equals True;
                            // if it also has a TrackOff attribute, that must be True too,
                            // otherwise the unit is skipped. Used units go through ParseDimension
                            // like the image dimensions.
                            if (node.Attributes[Resources.WsiContextInfoResources.On] != null)
                            {
                                if (node.Attributes[Resources.WsiContextInfoResources.On]?.Value == Resources.WsiContextInfoResources.True)
                                {
                                    if (node.Attributes[Resources.WsiContextInfoResources.TrackOff] != null)
                                    {
                                        if (!(node.Attributes[Resources.WsiContextInfoResources.TrackOff]?.Value == Resources.WsiContextInfoResources.True))
                                        {
                                            continue;
                                        }
                                    }
                                    ParseDimension(node, ns);
                                }
                            }
                        }
                    }

                    XmlNodeList detectorNodes = detectorNode.SelectNodes(Resources.WsiContextInfoResources.DetectorIntervalSpeed, ns);
                    if (detectorNodes != null)
                    {
                        for (int i = 0; i < detectorNodes.Count; i++)
                        {
                            XmlNode node = detectorNodes.Item(i);

                            // Both id attributes must be present on each speed node.
                            Detector detector = new Detector();
                            detector.Id = node.Attributes[Resources.WsiContextInfoResources.DetectorId].Value;
                            detector.ChannelId = node.Attributes[Resources.WsiContextInfoResources.ChannelId].Value;

                            XmlNode ndVoltage = node.SelectSingleNode(Resources.WsiContextInfoResources.Voltage, ns);
                            XmlNode offsetNode = node.SelectSingleNode(Resources.WsiContextInfoResources.DetectorOffset, ns);
                            XmlNode gainNode = node.SelectSingleNode(Resources.WsiContextInfoResources.Gain, ns);

                            detector.Voltage = double.TryParse(ndVoltage?.InnerText, out double value) ? value : 0;
                            detector.Offset = double.TryParse(offsetNode?.InnerText, out value) ? value : 0;
                            detector.Gain = double.TryParse(gainNode?.InnerText, out value) ? value : 0;
                        }
                    }

                    //  Image spatial calibration
                    XmlNode imageCalibration = detectorNode.SelectSingleNode(Resources.WsiContextInfoResources.AxisCalibration, ns);
                    if (imageCalibration != null)
                    {
                        // Calibration defaults to 0 when a node is absent or not a number.
                        this.mCalibrationX = double.TryParse(imageCalibration.SelectSingleNode(Resources.WsiContextInfoResources.ImageWidth, ns)?.InnerText, out double value) ? value : 0;
                        this.mCalibrationY = double.TryParse(imageCalibration.SelectSingleNode(Resources.WsiContextInfoResources.ImageHeight, ns)?.InnerText, out value) ? value : 0;
                        this.mCalibrationZ = double.TryParse(imageCalibration.SelectSingleNode(Resources.WsiContextInfoResources.ImageDepth, ns)?.InnerText, out value) ? value : 0;
                    }
                }

                // The channel filter below runs only once blocks have been recorded; a document
                // parsed during the first metadata section, before any block is recorded, keeps
                // every channel.
                XmlNodeList channelScanInfo = msd.SelectNodes(Resources.WsiContextInfoResources.ChannelScanInfo, ns);

                // remove empty acquisition info, once the pixel blocks are known
                if (this.mPixelBlocks.Count > 0)
                    this.mChannel = this.mChannel.Where(FilterChannelsWithoutScanInfo).ToList();

                // With no channels left, the image is treated as simple and
                // ParseChannelInformation may create channels from the scan nodes.
                bool isSimpleImage = this.mChannel.Count == 0;
                // DimInfo nodes are used only when no ChannelScanInfo node exists.
                if (channelScanInfo != null && channelScanInfo.Count > 0)
                {
                    for (int i = 0; i < channelScanInfo.Count; i++)
                    {
                        XmlNode node = channelScanInfo.Item(i);
                        ParseChannelInformation(node, isSimpleImage, ns);
                    }
                }
                else
                {
                    channelScanInfo = msd.SelectNodes(Resources.WsiContextInfoResources.DimInfo, ns);
                    for (int i = 0; i < channelScanInfo.Count; i++)
                    {
                        XmlNode node = channelScanInfo.Item(i);
                        ParseChannelInformation(node, isSimpleImage, ns);
                    }
                }
            }
        }

        /// <summary>
        /// Links a scan node to channels: an On attribute, if present, must be True, and an
        /// AxisCode, if present, must end with CodeType. Matching channels get the index of the
        /// first laser whose DataId equals the first data-id node's value; for a simple image an
        /// unmatched id adds a new channel.
        /// </summary>
        private void ParseChannelInformation(XmlNode root, bool isSimpleImage, XmlNamespaceManager ns)
        {
            if (root.Attributes[Resources.WsiContextInfoResources.On] != null)
            {
                if (root.Attributes[Resources.WsiContextInfoResources.On]?.Value != Resources.WsiContextInfoResources.True)
                {
                    return;
                }
            }
            // The Id attribute is required; a node without it throws here.
            String id = root.Attributes[Resources.WsiContextInfoResources.Id].Value;

            // The second path is tried only when the first returns null.
            XmlNodeList node = root.SelectNodes(Resources.WsiContextInfoResources.DataId, ns);
            if (node == null)
            {
                node = root.SelectNodes(Resources.WsiContextInfoResources.Gcamp6FlowDataId, ns);
            }

            // More than one data-id node rejects the node unless the image is simple.
            if (node == null || node.Count > 1)
            {
                if (!isSimpleImage)
                {
                    return;
                }
            }

            String axisCode = root.Attributes[Resources.WsiContextInfoResources.AxisCode]?.Value;
            if (axisCode != null && !axisCode.EndsWith(Resources.WsiContextInfoResources.CodeType))
            {
                return;
            }

            // Item(0) gives null when the list is empty, which skips the laser lookups below.
            XmlNode identifier = node.Item(0);
            String name = root.SelectSingleNode(Resources.WsiContextInfoResources.Name, ns)?.InnerText;
            if (id != null)
            {
                bool found = false;
                // Every channel with this id is updated, not just the first.
                foreach (OirChannel channel in mChannel)
                {
                    if (channel.Id == id)
                    {
                        found = true;
                        if (identifier != null)
                        {
                            for (int i = 0; i < mLasers.Count; i++)
                            {
                                if (mLasers[i].DataId == identifier.Value)
                                {
                                    channel.LaserIndex = i;
                                    break;
                                }
                            }
                        }
                    }
                }
                // Only a simple image grows new channels here; otherwise unmatched ids are
                // ignored.
                if (!found & isSimpleImage)
                {
                    OirChannel ch = new OirChannel();
                    ch.Id = id;
                    ch.Name = name;
                    if (identifier != null)
                    {
                        for (int i = 0; i < mLasers.Count; i++)
                        {
                            if (mLasers[i].DataId == identifier.Value)
                            {
                                ch.LaserIndex = i;
                                break;
                            }
                        }
                    }
                    mChannel.Add(ch);
                }
            }
        }

        /// <summary>
        /// Axes dimension of the image
        /// </summary>
        /// <PARAM name="root"></PARAM>
        private void ParseDimension(XmlNode root, XmlNamespaceManager ns)
        {
            // The class name decides which count a node sets. Width and height axes set layers and
            // time frames only while still at most 1, so the first such node wins; the channel
            // axis always sets the channel count and rebuilds the time dimension.
            XmlNode nodeClass = root.SelectSingleNode(Resources.WsiContextInfoResources.DetectorUnit, ns);
            XmlNode ndCount = root.SelectSingleNode(Resources.WsiContextInfoResources.ClassName, ns);
            XmlNode minNode = root.SelectSingleNode(Resources.WsiContextInfoResources.OriginValue, ns);
            root.SelectSingleNode(Resources.WsiContextInfoResources.Index, ns);
            XmlNode intervalNode = root.SelectSingleNode(Resources.WsiContextInfoResources.PitchValue, ns);
            if (nodeClass != null && ndCount != null)
            {
                String name = nodeClass.InnerText;
                if (name == Resources.WsiContextInfoResources.AxisFieldWidth)
                {
                    if (this.mNumberOfLayers <= 1)
                    {
                        this.mNumberOfLayers = Int32.Parse(ndCount.InnerText);
                        return;
                    }
                }
                else if (name == Resources.WsiContextInfoResources.AxisFieldHeight)
                {
                    if (this.mNumberOfTimeFrames <= 1)
                    {
                        this.mNumberOfTimeFrames = Int32.Parse(ndCount.InnerText);
                        return;
                    }
                }
                else if (name == Resources.WsiContextInfoResources.AxisCh)
                {
                    // Origin and pitch nodes must be present for the channel axis.
                    this.mNumberOfChannels = Int32.Parse(ndCount.InnerText);

                    this.mTimeDimension = new TimeDimension();
                    this.mTimeDimension.MinTimeSeconds = Double.Parse(minNode.InnerText);
                    this.mTimeDimension.IntervalSeconds = Double.Parse(intervalNode.InnerText);
                    // Count 4, origin 1 and pitch 2 give a maximum of 1 + 2 × 3 = 7.
                    this.mTimeDimension.MaxTimeSeconds = mTimeDimension.MinTimeSeconds + mTimeDimension.IntervalSeconds * (this.mNumberOfChannels - 1);
                }
            }
        }

        /// <summary>
        /// Walk the metadata tree and build a key for every text value
        /// </summary>
        /// <PARAM name="node"></PARAM>
        private void parseMetadataNode(XmlNode node)
        {
            // Recursively stores every non-blank text value in MetaData under its grandparent and
            // parent names, each cut after the first PrefixSeparator and joined by PathSeparator.
            // A repeated key keeps the last value seen.
            String value = node.Value;
            if (value != null && value.Trim().Length > 0)
            {
                value = value.Trim();
                String key = String.Empty;
                XmlNode parent = node.ParentNode;
                if (parent != null)
                {
                    String parentName = parent.Name;
                    // IndexOf returns -1 when there is no separator, so adding 1 keeps the whole
                    // name.
                    key = parentName.Substring(parentName.IndexOf(Resources.WsiContextInfoResources.PrefixSeparator) + 1);
                }
                XmlNode grandParent = parent.ParentNode;
                if (grandParent != null)
                {
                    String grandParentName = grandParent.Name;
                    key = grandParentName.Substring(grandParentName.IndexOf(Resources.WsiContextInfoResources.PrefixSeparator) + 1) + Resources.WsiContextInfoResources.PathSeparator + key;
                }
                this.MetaData[key] = value;
            }
            else
            {
                // Nodes without their own text are descended, so element text is reached through
                // its child text nodes.
                XmlNodeList children = node.ChildNodes;
                for (int i = 0; i < children.Count; i++)
                {
                    parseMetadataNode(children.Item(i));
                }
            }
        }

        /// <summary>
        /// Returns null for a null node or path instead of throwing, so lookups on absent parents
        /// stay null.
        /// </summary>
        private XmlNode GetSingleNode(XmlNode node, String xpath, XmlNamespaceManager ns)
        {
            if (node == null || xpath == null)
            {
                return null;
            }
            return node.SelectSingleNode(xpath, ns);
        }

        /// <summary>
        /// Read header information about a given pixel block
        /// </summary>
        /// <PARAM name="r"></PARAM>
        /// <PARAM name="readPixels"></PARAM>
        /// <returns></returns>
        private bool readPixelBlockHeader(ExtendedBinaryReader r, bool readPixels)
        {
            // Reads one record at the current position. The first two words are a length and a
            // type: type 3 is a pixel block, type 2 a metadata entry skipped by its length plus 8,
            // and anything else rewinds and ends the caller's loop. Returns true to continue with
            // the next record.
            long pos = r.BaseStream.Position;
            // Fewer than nine bytes left cannot hold a record header.
            if (pos + 8 >= r.BaseStream.Length)
            {
                return false;
            }
            int len = r.ReadInt32();
            int test = r.ReadInt32();
            if (test != 0x03) // No pixel block magic word
            {
                r.BaseStream.Seek(pos, SeekOrigin.Begin);
                if (test == 0x2)
                { // Read metadata entry
                    r.BaseStream.Seek(pos + len + 8, SeekOrigin.Begin);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            // Skips 8 bytes between the type and the prefix length.
            r.BaseStream.Position += 0x08;
            int prefix_length = r.ReadInt32();
            // The record length must equal the prefix length plus 12: a 20-byte prefix needs a
            // length of 32, otherwise the reader rewinds and the run stops.
            if (len != prefix_length + 12)
            { // No match, file error?
                r.BaseStream.Seek(pos, SeekOrigin.Begin);
                return false;
            }
            String prefix = r.ReadNullTerminatedString(prefix_length, System.Text.Encoding.UTF8);

            // The data-length word must still fit in the file.
            if ((r.BaseStream.Position + 4) >= (r.BaseStream.Length))
            { // file is too small
                return false;
            }
            int length = r.ReadInt32();
            // Four bytes follow the data length before the pixel data.
            r.BaseStream.Position += 4;
            if (readPixels && length > 0)
            {
                PixelBlock block = new PixelBlock();
                block.File = this.Accessor.Filename;
                // The header start, not the data start, is stored; ReadBytesAsync reparses from
                // here.
                block.Offset = pos;
                block.Length = length;
                this.mPixelBlocks.Add(prefix, block); // Read lazily on demand
                // The number after the last MarkerC raises mMaxIndexX; a key ending in 3 makes it
                // at least 4.
                int k = Int32.Parse(prefix.Substring(prefix.LastIndexOf(Resources.WsiContextInfoResources.MarkerC) + 1));
                if (k >= mMaxIndexX)
                {
                    mMaxIndexX = k + 1;
                }
            }
            else
            {
                // Reached both when not recording and when recording a block with no data; a
                // nonpositive length ends the run without rewinding.
                if (length <= 0)
                {
                    return false;
                }
            }
            // Steps over the data so the next call starts at the following record.
            r.BaseStream.Position += length; // Skip pixel block
            return true;
        }
        #endregion Analysis

        /// <summary>
        /// Builds a byte sequence describing the image from the file format text, width, height,
        /// physical size and the file's leading bytes, written one after another.
        /// </summary>
        internal override byte[] GetDescription()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    byte[] x = Encoding.UTF8.GetBytes(FileFormat);
                    ms.Write(x, 0, x.Length);
                    bw.Write(Width);
                    bw.Write(Height);
                    bw.Write(PhysicalSize);

                    using (var stream = Accessor.OpenRead(Accessor.Filename))
                    {
                        // At most 4096 bytes are taken; a shorter file contributes its whole
                        // length.
                        x = new byte[(int)Math.Min(4096L, stream.Length)];
                        stream.Read(x, 0, x.Length);
                        ms.Write(x, 0, x.Length);
                    }

                    return ms.ToArray();
                }
            }
        }

        // remove channels without valid pixel block keys
        private bool FilterChannelsWithoutScanInfo(OirChannel c)
        {
            // Keeps a channel when its id occurs anywhere inside a block key; the test is a
            // substring search, not an exact match of a key part.
            return this.mPixelBlocks.Keys.Any(s => s.Contains(c.Id));
        }

        #region rendering
        /// <summary>
        /// Rereads the block header at offset with the same checks as readPixelBlockHeader and
        /// returns the data bytes, or null after rewinding when the type word is not 3 or the
        /// lengths disagree.
        /// </summary>
        private async Task<byte[]> ReadBytesAsync(ExtendedBinaryReader reader, long offset)
        {
            reader.BaseStream.Seek(offset, SeekOrigin.Begin);
            int length = reader.ReadInt32();

            if (reader.ReadInt32() != 3)
            {
                reader.BaseStream.Seek(offset, SeekOrigin.Begin);
                return null;
            }

            reader.BaseStream.Position += 8;

            int prefix = reader.ReadInt32();

            // The prefix string is read only to move past it; its value is not needed here.
            reader.ReadNullTerminatedString(prefix, Encoding.UTF8);
            if (length != prefix + 12)
            {
                //No match, file error ?
                reader.BaseStream.Seek(offset, SeekOrigin.Begin);
                return null;
            }
            int dataLength = reader.ReadInt32(); // This is the length of the pixel block together with the padding bytes

            reader.BaseStream.Position += 4;

            return await reader.ReadBytesAsync(dataLength);
        }

        // Each requested channel is rendered through Channel.Render here.
        protected override bool RendersChannels { get { return true; } }

        /// <summary>
        /// Renders each requested channel into one w by h canvas at full resolution, then scales
        /// the result by zoom. Returns null when no channel found blocks for this layer and time
        /// frame; otherwise the new bitmap belongs to the caller.
        /// </summary>
        internal override async Task<Bitmap> ReadRegion(int t, int layer, ChannelRenderOption[] channelRenderOptions, long x, long y, long w, long h, double zoom)
        {
            using (Bitmap img = new Bitmap((int)w, (int)h, PixelFormat.Format32bppPArgb))
            {
                bool drawn = false;
                foreach (var option in channelRenderOptions)
                {
                    // Every channel is rendered even after one succeeds; drawn only records
                    // whether any did.
                    drawn |= await this.RenderChannel(img, t, layer, option, x, y, w, h);
                }
                if (!drawn)
                {
                    return null; // This means the layer is empty
                }

                // The output size is rounded: w 512 at zoom 0.5 gives 256 pixels, and at zoom 0.3
                // gives 154 from 153.6.
                Bitmap result = new Bitmap(Convert.ToInt32(Math.Round(w * zoom)), Convert.ToInt32(Math.Round(h * zoom)), PixelFormat.Format32bppPArgb);
                BitmapData dataScaled = result.LockBits(new Rectangle(0, 0, result.Width, result.Height), ImageLockMode.WriteOnly, result.PixelFormat);
                FasterBitmaps.Copy(img, dataScaled, 0, 0, Convert.ToSingle(img.Width * zoom), Convert.ToSingle(img.Height * zoom), false);
                result.UnlockBits(dataScaled);

                return result;
            }
        }

        /// <summary>
        /// Renders one channel of the region into the image; false when the layer has no blocks.
        /// </summary>
        private async Task<bool> RenderChannel(Bitmap img, int t, int layer, ChannelRenderOption option, long x, long y, long w, long h)
        {
            // Index order is layer, channel, time frame.
            int[] indizies = new int[] { layer, option.Index, t };
            int minBlock = -1;
            int maxBlock = 0;
            // Finds the first and last key positions whose ZS position, LabelX position (both
            // shifted by the minimums) and channel id match; the copy loop then visits every key
            // index between them.
            for (int i = 0; i < this.mPixelBlockKeys.Length; i++)
            {
                // The channel id must occur past the first character of the key.
                if (this.getZStagePosition(this.mPixelBlockKeys[i]) - this.mMinIndexX == indizies[0]
                        && this.getXStagePosition(this.mPixelBlockKeys[i]) - this.mMinIndexY == indizies[2]
                        && this.mPixelBlockKeys[i].IndexOf(mChannel[indizies[1] % mChannel.Count].Id) > 0)
                {
                    if (minBlock < 0)
                    {
                        minBlock = i;
                    }
                    maxBlock = i;
                }
            }
            // No matching key means the layer is empty for this channel.
            if (minBlock < 0)
            {
                return false;
            }

            // Rounds the valid-bit count up to bytes: 12 bits give 2 bytes, 8 give 1.
            int bytesPerPixel = (int)Math.Ceiling((double)this.mBytesPerPixel / 8);
            // Byte offsets within one full image plane. With Width 1024, 2 bytes per pixel and a
            // 256 by 256 region at (0, 0): offset 0, length 512 per region row, widthB 2048 per
            // plane row, maxLength 2 × (256 × 1024 + 256) = 524800.
            long offset = bytesPerPixel * (y * this.Width + x);
            long length = bytesPerPixel * w;
            long widthB = bytesPerPixel * this.Width;

            long maxLength = bytesPerPixel * ((y + h) * this.Width + x + w);

            // Byte position in the plane where the current block starts, advanced by each block's
            // Length.
            int bytesWritten = 0;
            OirChannel channel = mChannel[indizies[1] % mChannel.Count];
            // Sized by maxLength, so it is larger than the packed w × h region; rows are packed
            // from the start and the rest stays zero.
            byte[] bytes = new byte[maxLength];

            PixelBlock block;
            for (int i = minBlock; i <= maxBlock; i++)
            {
                block = this.mPixelBlocks[mPixelBlockKeys[i]];
                // Blocks that end before the region starts, or start at or after the region's last
                // byte, are only counted, not read.
                if (bytesWritten + block.Length < offset || bytesWritten >= maxLength)
                {
                    bytesWritten += block.Length;
                    continue;
                }
                // read pixel block to render
                byte[] currentBytes = null;

                // Each block read opens a new stream, so nothing stays open between blocks or
                // calls.
                using (Stream stream = Accessor.OpenRead(Accessor.Filename))
                using (ExtendedBinaryReader r = new ExtendedBinaryReader(stream, true))
                {
                    currentBytes = await ReadBytesAsync(r, block.Offset);

                    if (currentBytes != null)
                    {
                        // startPos is the plane row where this block begins: with widthB 2048 a
                        // block starting at byte 262144 begins at row 128; h2 is how many full
                        // rows it holds.
                        long startPos = bytesWritten / widthB;
                        for (long h2 = currentBytes.Length / widthB, y2 = startPos; y2 < startPos + h2; y2++)
                        {
                            // Only rows inside [y, y + h) are copied, each taking length bytes
                            // from column x and placed at (y2 - y) × length in the packed output.
                            if (y2 >= y && y2 < y + h)
                            {
                                long inpos = (y2 - startPos) * widthB + x * bytesPerPixel;
                                long outpos = (y2 - y) * length;
                                Array.Copy(currentBytes, (int)inpos, bytes, (int)outpos, (int)length);
                            }
                        }
                    }
                    // Advanced even when the block could not be read, so later blocks keep their
                    // row positions.
                    bytesWritten += block.Length;
                }
            }

            // The packed buffer becomes a w by h bitmap, and the channel's Render composes it into
            // the shared canvas with this option.
            using (Bitmap bmp = ToBitmap(bytes, (int)w, (int)h, bytesPerPixel * 8))
            {
                BitmapData data = img.LockBits(new Rectangle(0, 0, img.Width, img.Height), ImageLockMode.ReadWrite, img.PixelFormat);
                channel.Render(bmp, data, option);
                img.UnlockBits(data);
            }
            return true;
        }
        #endregion rendering


        /// <summary>
        /// Number from the three characters starting one past where the ZS marker begins, made
        /// zero-based: "003" gives 2. Keys without the marker give 0.
        /// </summary>
        private int getZStagePosition(String key) { int i = key.IndexOf(Resources.WsiContextInfoResources.ZS); if (i < 0) return 0; return Int32.Parse(key.Substring(i + 1, 3)) - 1; }
        /// <summary>
        /// Number between one past the LabelX marker and the next MarkerC, made zero-based: "012"
        /// gives 11.
        /// </summary>
        private int getXStagePosition(String key) { int i = key.IndexOf(Resources.WsiContextInfoResources.LabelX); if (i < 0) return 0; String sub = key.Substring(i + 1); return Int32.Parse(sub.Substring(0, sub.IndexOf(Resources.WsiContextInfoResources.MarkerC))) - 1; }
        /// <summary>
        /// Number after the last MarkerC, not shifted: the block's index within its image, compared
        /// with mMaxIndexX - 1 in analyzeFile.
        /// </summary>
        private int getYStagePosition(String key) { int i = key.LastIndexOf(Resources.WsiContextInfoResources.MarkerC); if (i < 0) return 0; return Int32.Parse(key.Substring(i + 1)); }

        /// <summary>
        /// Render image data to Bitmap
        /// </summary>
        /// <PARAM name="data"></PARAM>
        /// <PARAM name="width"></PARAM>
        /// <PARAM name="height"></PARAM>
        /// <PARAM name="typeBits"></PARAM>
        /// <PARAM name="channelOffset"></PARAM>
        /// <PARAM name="littleEndian"></PARAM>
        /// <PARAM name="lut"></PARAM>
        Bitmap ToBitmap(byte[] data, int width, int height, int typeBits, int channelOffset = 1, bool littleEndian = true, object lut = null)
        {
            // Expands packed samples into 32-bit ARGB pixels: channelOffset is samples per pixel
            // and typeBits the bits per sample. With one sample, 8-bit values become gray, 16-bit
            // values are scaled to 0..255 against 2 to the valid-bit count, and 32-bit values copy
            // their first three bytes.
            Bitmap img = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData lockData = img.LockBits(new Rectangle(0, 0, img.Width, img.Height), ImageLockMode.WriteOnly, img.PixelFormat);
            unsafe
            {
                byte* buffer = (byte*)(lockData.Scan0.ToPointer());
                int x = 0, y = -1, pos, loc;
                // Full scale for 16-bit samples: 12 valid bits give 4096, so a sample of 2048 maps
                // to 255 × 0.5 = 127.5, which Convert.ToByte rounds to 128.
                double max = Convert.ToDouble(1u << mBytesPerPixel);
                for (int i = 0; i < lockData.Width * lockData.Height; i++)
                {
                    // x and y track the pixel's column and row; y starts at -1 so the first index
                    // moves it to 0.
                    if (i % lockData.Width == 0)
                    {
                        x = 0;
                        y++;
                    }
                    // pos uses Stride, so padding at row ends is respected; loc is the sample
                    // offset in the packed input.
                    pos = y * lockData.Stride + x * 4;
                    loc = i * channelOffset * (typeBits / 8);
                    // Input shorter than the bitmap leaves the remaining pixels as the new bitmap
                    // was created.
                    if (loc >= data.Length) break;
                    if (channelOffset == 1)
                    {
                        if (typeBits == 8)
                        {
                            buffer[pos + 0] = data[loc];
                            buffer[pos + 1] = data[loc];
                            buffer[pos + 2] = data[loc];
                        }
                        else if (typeBits == 16)
                        {
                            ushort val = 0;
                            unsafe
                            {
                                fixed (byte* tmp = &data[loc])
                                {
                                    // Little endian by default: bytes 0x00 0x08 give 2048.
                                    if (littleEndian) val = (ushort)(*tmp | (tmp[1] << 8));
                                    else val = (ushort)((*tmp) << 8 | tmp[1]);
                                }
                            }
                            byte tmp2 = Convert.ToByte(255 * (val / max));
                            // With a table, the sample indexes its 16-bit entries and each is
                            // scaled by the same full-scale value; the default is no table.
                            if (lut != null)
                            {
                                buffer[pos + 0] = Convert.ToByte(255 * ((Int16[,])lut)[2, val] / max);
                                buffer[pos + 1] = Convert.ToByte(255 * ((Int16[,])lut)[1, val] / max);
                                buffer[pos + 2] = Convert.ToByte(255 * ((Int16[,])lut)[0, val] / max);
                            }
                            else
                            {
                                buffer[pos + 0] = tmp2;
                                buffer[pos + 1] = tmp2;
                                buffer[pos + 2] = tmp2;
                            }
                        }
                        else if (typeBits == 32)
                        {
                            buffer[pos + 0] = data[loc];
                            buffer[pos + 1] = data[loc + 1];
                            buffer[pos + 2] = data[loc + 2];
                        }
                        // Alpha is opaque for every single-sample pixel.
                        buffer[pos + 3] = 255;
                    }
                    else if (channelOffset == 3)
                    {
                        // BGR
                        buffer[pos + 2] = data[loc + 0];
                        buffer[pos + 1] = data[loc + 1];
                        buffer[pos + 0] = data[loc + 2];
                        buffer[pos + 3] = 255;
                    }
                    else if (channelOffset == 4)
                    {
                        // BGRA
                        buffer[pos + 2] = data[loc + 0];
                        // Four-sample input also copies its own alpha instead of forcing it
                        // opaque.
                        buffer[pos + 1] = data[loc + 1];
                        buffer[pos + 0] = data[loc + 2];
                        buffer[pos + 3] = data[loc + 3];
                    }
                    x++;
                }
                // Unlocking has to happen before the bitmap is returned and drawn by the caller.
                img.UnlockBits(lockData);
            }
            return img;
        }
    }
}
