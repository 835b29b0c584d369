using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;

using Obsarix.Lib.IO;
using Obsarix.Lib.Services;
using Obsarix.Lib.Utils;
using Obsarix.Lib.Wsi.GenericTiff;

namespace Obsarix.Lib.Wsi.Ome
{
    /// <summary>
    /// Class for handling a single OME-TIFF file as WSI
    /// </summary>
    /// <seealso cref="Obsarix.Lib.Wsi.GenericTiff.TiffWsi" />
    public class OmeTiffWsi : TiffWsi
    {
        #region Constructor(s)

        /// <summary>
        /// Initializes a new instance of the <see cref="OmeTiffWsi"/> class.
        /// </summary>
        /// <param name="accessor">The accessor.</param>
        public OmeTiffWsi(StreamAccessor accessor) : base (accessor) { FileFormat = WsiManager.FileFormatOmeTiff; }
        #endregion

        #region Fields, properties etc.

        List<TiffDirectory> ifds;

        OmeMetaClass omeMetadata;
        /// <summary>
        /// Contains the parsed OME-XML metadata
        /// </summary>
        protected OmeMetaClass OmeMetadata
        {
            get { return omeMetadata; }
            set { omeMetadata = value; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Processes the directory.
        /// </summary>
        /// <param name="directory">The directory.</param>
        protected override void ProcessDirectory(TiffDirectory directory)
        {
            base.ProcessDirectory(directory);

            if (ifds == null) ifds = new List<TiffDirectory>();
            ifds.Add(directory);
            directory.ChannelIndex = -1;
            directory.Layers = new[] { -1 };
            directory.TimeFrameIndex = -1;
        }


        /// <summary>
        ///     Creates structure. This handles the C,T and Z directions for OME-TIFF
        /// </summary>
        /// <exception cref="WsiException">Invalid dimension order: + OmeMetadata.DimensionOrder</exception>
        protected override void CreateStructure()
        {
            if ((OmeMetadata == null) && !String.IsNullOrEmpty(ifds.First().Description))
                parseOmeTiffMetadata(ifds.First().Description);

            if (OmeMetadata == null)
                throw new WsiException("File does not contain OME-XML metadata");

            this.TimeFrames = new List<TimeFrame>(OmeMetadata.SizeT);

            for (int t = 0; t < OmeMetadata.SizeT; t++)
            {
                TimeFrame timeFrame = new TimeFrame(this, t);
                timeFrame.Layers = new List<ImageLayer>(OmeMetadata.SizeZ);
                this.TimeFrames.Add(timeFrame);

                for (int z = 0; z < OmeMetadata.SizeZ; z++)
                {
                    ImageLayer imageLayer = new ImageLayer(z, timeFrame, this.Width, this.Height);
                    timeFrame.Layers.Add(imageLayer);
                    imageLayer.Channels = new List<Channel>(OmeMetadata.SizeC);

                    for (int c = 0; c < OmeMetadata.Channels.Count; c++)
                    {
                        string channelName = "";
                        int color = -1;

                        if (OmeMetadata.Channels[c].Attributes["Color"] != null)
                        {
                            color = int.Parse(OmeMetadata.Channels[c].Attributes["Color"].Value);
                            System.Drawing.Color componentsColor = System.Drawing.Color.FromArgb(color);
                            color = System.Drawing.Color.FromArgb(0xff, componentsColor.A, componentsColor.R, componentsColor.G).ToArgb();
                        }
                        if (OmeMetadata.Channels[c].Attributes["Name"] != null)
                        {
                            channelName = OmeMetadata.Channels[c].Attributes["Name"].Value;
                        }

                        Channel channel = new Channel {Color = (OmeMetadata.SizeC > 1) ? color : -1, Name = channelName};

                        imageLayer.Channels.Add(channel);
                    }
                }
            }

            for (int i = 0; i < ifds.Count; i++)
                assignIfdToDimensions(ifds[i], i, OmeMetadata.FileUid);

            using (Stream stream = StreamAccessor.OpenRead(Accessor.Filename))
            using (ExtendedBinaryReader reader = new ExtendedBinaryReader(stream, LittleEndian))
            {
                int index = ifds.Count;
                for (int i = 0; i < ifds.Count; i++)
                {
                    if ((ifds[i].SubIFDs != null) && (ifds[i].SubIFDs.Length > 0))
                    {
                        for (int j = 0; j < ifds[i].SubIFDs.Length; j++)
                        {
                            long offset = ifds[i].SubIFDs[j];

                            // Navigate to the ifd
                            reader.BaseStream.Seek(offset, SeekOrigin.Begin);

                            var directory = ParseDirectory(reader, index);
                            directory.IsLittleEndian = LittleEndian;

                            directory.DownsampleFactor = (double)ifds[i].Width / directory.Width;
                            directory.ChannelIndex = ifds[i].ChannelIndex;
                            directory.TimeFrameIndex = ifds[i].TimeFrameIndex;
                            directory.Layers = ifds[i].Layers;
                            ifds.Add(directory);

                            index++;
                        }

                    }
                }
            }

            if (OmeMetadata.TiffDataList.Count > 1 && OmeMetadata.TiffDataList.Select(it => it.Filename).Distinct().Count() > 1)
                ParseMultiFileMultiDimensionalDataStructure();

            if (TiledDirectories.Count > 0)
                TiledDirectories = ifds;
            else
                StripDirectories = ifds;
        }

        /// <summary>
        /// Parse multi-file OME-TIFF structures
        /// </summary>
        private void ParseMultiFileMultiDimensionalDataStructure()
        {
            var path = Path.GetDirectoryName(Accessor.Filename);
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            foreach (var tiffData in OmeMetadata.TiffDataList)
            {
                if (Path.GetFileName(Accessor.Filename).Equals(tiffData.Filename, StringComparison.InvariantCultureIgnoreCase))
                    continue;

                var uri = Path.Combine(path, tiffData.Filename);
                if (!isInsideFolder(basePath, uri))
                    throw new WsiException("Referenced OME-TIFF file is outside the folder of the data set: " + tiffData.Filename);

                using (var tiffRelatedWsi = new OmeTiffRelatedWsi(StreamAccessor.GetAccessor(uri)))
                {
                    var uuid = parseUuid(tiffRelatedWsi.Directories.First().Description);
                    var index = ifds.Count;
                    ifds.AddRange(tiffRelatedWsi.Directories);
                    for (var i = index; i < ifds.Count; i++)
                        assignIfdToDimensions(ifds[i], i - index, uuid);
                }
            }
        }

        /// <summary>
        /// Checks whether a path resolves to a location inside the given folder
        /// </summary>
        /// <param name="baseFolder">Absolute folder path</param>
        /// <param name="candidate">Path to check</param>
        private static bool isInsideFolder(string baseFolder, string candidate)
        {
            var full = Path.GetFullPath(candidate);
            var root = Path.EndsInDirectorySeparator(baseFolder) ? baseFolder : baseFolder + Path.DirectorySeparatorChar;
            var comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return full.StartsWith(root, comparison);
        }

        /// <summary>
        /// Parse file level UUID
        /// </summary>
        /// <param name="description">OME metadata XML</param>
        private string parseUuid(string description)
        {
            var doc = new XmlDocument();
            doc.LoadXml(description);
            var manager = new XmlNamespaceManager(doc.NameTable);
            var ns = doc.DocumentElement.GetAttribute("xmlns");
            manager.AddNamespace("ome", ns);
            return doc.DocumentElement.Attributes["UUID"]?.Value ?? string.Empty;
        }

        /// <summary>
        /// Gets ZCT dimensions for OME-TIFF from the current IFD index and assigns the IFD to the proper place
        /// </summary>
        /// <param name="idx">Index of the current Image subfile</param>
        private void assignIfdToDimensions(TiffDirectory directory, int idx, string uid)
        {
            string dimensionOrder = OmeMetadata.DimensionOrder.Replace("XY", string.Empty);
            foreach (var tiffData in OmeMetadata.TiffDataList)
            {
                if (!string.IsNullOrEmpty(tiffData.UUID) && tiffData.UUID != uid)
                    continue;

                int ifd0 = 0;
                
                ifd0 = tiffData.Ifd;

                int t = 0;
                int c = 0;
                int z = 0;

                z = tiffData.FirstZ;
                c = tiffData.FirstC;
                t = tiffData.FirstT;

                int zStride = 1;
                int tStride = 1;
                int cStride = 1;
                int stride = 1;

                // Calculate the strides for time Z, C dimensions
                for (int j = 0; j < dimensionOrder.Length; j++)
                {
                    char dim = dimensionOrder[j];
                    switch (dim)
                    {
                        case 'C':
                            cStride = stride;
                            stride *= OmeMetadata.SizeC;
                            break;
                        case 'T':
                            tStride = stride;
                            stride *= OmeMetadata.SizeT;
                            break;
                        case 'Z':
                            zStride = stride;
                            stride *= OmeMetadata.SizeZ;
                            break;
                        default:
                            throw new WsiException("Invalid dimension order: " + OmeMetadata.DimensionOrder);
                    }
                }

                // use the stride to get the current index in time Z and channel dimensions
                for (var j = 0; j < idx - ifd0; j++)
                {
                    if ((j + 1) % zStride == 0)
                    {
                        z++;
                        z %= OmeMetadata.SizeZ;
                    }
                    if ((j + 1) % tStride == 0)
                    {
                        t++;
                        t %= OmeMetadata.SizeT;
                    }
                    if ((j + 1) % cStride == 0)
                    {
                        c++;
                        c %= OmeMetadata.SizeC;
                    }
                }

                directory.IsLittleEndian = tiffData.IsLittleEndian;
                directory.ChannelIndex = c;
                directory.Layers = new[] { z };
                directory.TimeFrameIndex = t;
                break;
            }
        }

        /// <summary>
        /// Parse's the OME metadata XML
        /// </summary>
        /// <param name="description">The image description from the first IFD</param>
        private void parseOmeTiffMetadata(string description)
        {
            #region XML parsing

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(description);
            var manager = new XmlNamespaceManager(doc.NameTable);
            var ns = doc.DocumentElement.GetAttribute("xmlns");
            manager.AddNamespace("ome", ns);
            XmlNode pixelNode = doc.DocumentElement.SelectSingleNode("//ome:Pixels", manager);

            if (pixelNode == null)
            {
                string ifd = doc.DocumentElement.SelectSingleNode("//ome:TiffData", manager)?.Attributes["IFD"]?.Value;
                throw new WsiException("The file doesn't contain single image data. This is the first file of a multi-file OME-TIFF data structure. IFD = " + (!string.IsNullOrEmpty(ifd) ? ifd : string.Empty));
            }

            var tiffDataList = new List<OmeMetaClass.MultiFileOmeTiffStucture>();

            var isLittleEndian = !(pixelNode != null && pixelNode.Attributes["BigEndian"]?.Value == "true");

            foreach (XmlNode dataNode in pixelNode.SelectNodes("//ome:TiffData", manager))
            {
                var firstC = int.Parse(dataNode.Attributes["FirstC"]?.Value ?? "0");
                var firstT = int.Parse(dataNode.Attributes["FirstT"]?.Value ?? "0");
                var firstZ = int.Parse(dataNode.Attributes["FirstZ"]?.Value ?? "0");
                var planeCont = int.Parse(dataNode.Attributes["PlaneCount"]?.Value ?? "1");
                var ifd = int.Parse(dataNode.Attributes["IFD"]?.Value ?? "0");
                var filename = dataNode.SelectSingleNode("ome:UUID", manager)?.Attributes["FileName"]?.Value ?? string.Empty;
                var uuid = dataNode.SelectSingleNode("ome:UUID", manager)?.InnerText ?? string.Empty;

                tiffDataList.Add(new OmeMetaClass.MultiFileOmeTiffStucture
                {
                    FirstC = firstC,
                    FirstT = firstT,
                    FirstZ = firstZ,
                    Ifd = ifd,
                    PlaneCount = planeCont,
                    Filename = filename,
                    UUID = uuid,
                    IsLittleEndian = isLittleEndian
                });
            }

            #endregion
            OmeMetadata = new OmeMetaClass
            {
                FileUid = doc.DocumentElement.Attributes["UUID"]?.Value ?? Guid.NewGuid().ToString(),
                SizeT = int.Parse(pixelNode.Attributes["SizeT"].Value),
                SizeC = int.Parse(pixelNode.Attributes["SizeC"].Value),
                SizeZ = int.Parse(pixelNode.Attributes["SizeZ"].Value),
                DimensionOrder = pixelNode.Attributes["DimensionOrder"].Value,
                Channels = pixelNode.SelectNodes("//ome:Channel", manager),
                TiffDataList = tiffDataList,
                Document = doc,
                Manager = manager
            };
        }

        #region OME-TIFF metadata class

        /// <summary>
        /// Main OME-XML metadata holder
        /// </summary>
        protected class OmeMetaClass
        {

            /// <summary>
            /// Gets or sets the document.
            /// </summary>
            /// <value>
            /// The document.
            /// </value>
            public XmlDocument Document { get; set; }
            /// <summary>
            /// Gets or sets the manager.
            /// </summary>
            /// <value>
            /// The manager.
            /// </value>
            public XmlNamespaceManager Manager { get; set; }
            /// <summary>
            /// Gets or sets the file uid.
            /// </summary>
            /// <value>
            /// The file uid.
            /// </value>
            public string FileUid { get; set; }
            /// <summary>
            /// Gets or sets the Tsize.
            /// </summary>
            /// <value>
            /// The Tsize.
            /// </value>
            public int SizeT { get; set; }
            /// <summary>
            /// Gets or sets the size z.
            /// </summary>
            /// <value>
            /// The size z.
            /// </value>
            public int SizeZ { get; set; }
            /// <summary>
            /// Gets or sets the size c.
            /// </summary>
            /// <value>
            /// The size c.
            /// </value>
            public int SizeC { get; set; }
            /// <summary>
            /// Gets or sets the dimension order.
            /// </summary>
            /// <value>
            /// The dimension order.
            /// </value>
            public string DimensionOrder { get; set; }
            /// <summary>
            /// Gets or sets the channels.
            /// </summary>
            /// <value>
            /// The channels.
            /// </value>
            public XmlNodeList Channels { get; set; }
            /// <summary>
            /// Gets or sets the tiff data list.
            /// </summary>
            /// <value>
            /// The tiff data list.
            /// </value>
            public List<MultiFileOmeTiffStucture> TiffDataList { get; internal set; }

            /// <summary>
            /// Multi-file Ome Tiff structure representation
            /// </summary>
            public class MultiFileOmeTiffStucture
            {
                /// <summary>
                /// Gets or sets the first c.
                /// </summary>
                /// <value>
                /// The first c.
                /// </value>
                public int FirstC { get; set; }
                /// <summary>
                /// Gets or sets the first t.
                /// </summary>
                /// <value>
                /// The first t.
                /// </value>
                public int FirstT { get; set; }
                /// <summary>
                /// Gets or sets the first z.
                /// </summary>
                /// <value>
                /// The first z.
                /// </value>
                public int FirstZ { get; set; }
                /// <summary>
                /// Gets or sets the plane count.
                /// </summary>
                /// <value>
                /// The plane count.
                /// </value>
                public int PlaneCount { get; set; }
                /// <summary>
                /// Gets or sets the ifd.
                /// </summary>
                /// <value>
                /// The ifd.
                /// </value>
                public int Ifd { get; set; }
                /// <summary>
                /// Gets or sets the filename.
                /// </summary>
                /// <value>
                /// The filename.
                /// </value>
                public string Filename { get; set; }
                /// <summary>
                /// Gets or sets the uuid.
                /// </summary>
                /// <value>
                /// The uuid.
                /// </value>
                public string UUID { get; set; }
                /// <summary>
                /// Gets or sets a value indicating whether this instance is little endian.
                /// </summary>
                /// <value>
                /// <c>true</c> if this instance is little endian; otherwise, <c>false</c>.
                /// </value>
                public bool IsLittleEndian { get; set; }
            }
        }
        #endregion
        #endregion
    }
}
