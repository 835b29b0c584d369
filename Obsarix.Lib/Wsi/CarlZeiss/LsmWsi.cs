/*
 * Reads a Zeiss LSM file as a TIFF whose directories are each parsed as an LsmDirectory, which can
 * set Info. CreateStructure needs Info to be set by then and throws if it is not. It keeps only
 * the full-resolution directories as planes and gives each one a layer and time frame from its
 * position in file order. It splits the planes into tiled and strip lists and converts the voxel
 * size to micrometres. It then builds the time frame, layer and channel tree from the Info
 * dimensions, with channel names and colours taken from the optional ChannelNameColors block.
 */
using System.Collections.Generic;
using System.Linq;
using Obsarix.Lib.IO;
using Obsarix.Lib.Wsi.GenericTiff;

namespace Obsarix.Lib.Wsi.CarlZeiss
{
    /// <summary>
    /// A Zeiss LSM file: a TIFF whose first directory holds the CZ_LSMINFO block. Thumbnail
    /// directories are dropped; the others are the planes, Z first then T, and each sample of a
    /// plane is a channel.
    /// </summary>
    public class LsmWsi : TiffWsi
    {
        private LsmInfo m_info;

        public LsmWsi(StreamAccessor accessor) : base(accessor)
        {
            this.FileFormat = "ZEISS_LSM";
        }

        /// <summary>
        /// The CZ_LSMINFO block, set by the directory that holds it.
        /// </summary>
        public LsmInfo Info { get { return this.m_info; } set { this.m_info = value; } }

        protected override bool RendersChannels { get { return true; } }

        protected override TiffDirectory ParseDirectory(ExtendedBinaryReader br, int index)
        {
            // Each directory gets this reader, its index and the BigTiff flag, so the directory
            // that holds the CZ_LSMINFO block can store it in Info.
            return new LsmDirectory(this, br, index, this.BigTiff);
        }

        protected override void CreateStructure()
        {
            // Without Info there are no dimensions or voxel sizes, so the file is rejected rather
            // than read as a plain TIFF.
            if (this.Info == null)
            {
                throw new UnrecognizedFormatException(this.Accessor.Filename, "no CZ_LSMINFO block");
            }

            // Bit 0 of NewSubfileType is the TIFF reduced-resolution flag, so thumbnails are
            // filtered out and planes keep their file order.
            var planes = this.Directories.Where(d => (d.NewSubfileType & 1) == 0).ToList();
            // A dimension stored as 0 counts as 1, which keeps the division and modulo below from
            // dividing by zero and keeps every loop running at least once.
            int sizeZ = System.Math.Max(1, this.Info.DimensionZ), sizeT = System.Math.Max(1, this.Info.DimensionTime), sizeC = System.Math.Max(1, this.Info.DimensionChannels);
            for (int i = 0; i < planes.Count; i++)
            {
                // Planes run through Z first, then T: with sizeZ = 3, plane 4 gets layer 4 % 3 = 1
                // and time frame 4 / 3 = 1.
                planes[i].Layers = new[] { i % sizeZ };
                planes[i].TimeFrameIndex = i / sizeZ;
            }
            this.TiledDirectories = planes.Where(p => p.IsTiled).ToList();
            this.StripDirectories = planes.Where(p => !p.IsTiled).ToList();
            // Voxel sizes are in metres, so a voxel size of 2.5e-7 m becomes 0.25 micrometres per
            // pixel.
            this.MicrometresPerPixelX = this.Info.VoxelSizeX * 1e6;
            this.MicrometresPerPixelY = this.Info.VoxelSizeY * 1e6;

            // Both arrays stay null when the block is absent, and each channel then falls back to
            // its defaults below.
            var names = this.Info.ChannelNameColors?.ChannelNames;
            var colors = this.Info.ChannelNameColors?.Colors;
            this.TimeFrames = new List<TimeFrame>();
            // The counts of frames, layers and channels come from Info and not from the number of
            // planes found.
            for (int t = 0; t < sizeT; t++)
            {
                var timeFrame = new TimeFrame(this, t);
                this.TimeFrames.Add(timeFrame);
                for (int z = 0; z < sizeZ; z++)
                {
                    var layer = new ImageLayer(z, timeFrame, this.Width, this.Height);
                    timeFrame.Layers.Add(layer);
                    for (int c = 0; c < sizeC; c++)
                    {
                        // A missing, short or null name entry gives a one-based name, so c = 0
                        // becomes "Channel 1". A missing colour entry gives opaque white as ARGB.
                        layer.Channels.Add(new Channel
                        {
                            Name = names != null && c < names.Length && names[c] != null ? names[c] : "Channel " + (c + 1),
                            Color = colors != null && c < colors.Length ? colors[c] : System.Drawing.Color.White.ToArgb()
                        });
                    }
                }
            }
        }

        /// <summary>
        /// The CZ_LSMINFO block: the dimensions, the voxel size in metres, and the offsets of the
        /// other blocks.
        /// </summary>
        public class LsmInfo
        {
            public int DimensionX { get; set; }
            public int DimensionY { get; set; }
            public int DimensionZ { get; set; }
            public int DimensionChannels { get; set; }
            public int DimensionTime { get; set; }
            public int IntensityDataType { get; set; }
            public int ThumbnailX { get; set; }
            public int ThumbnailY { get; set; }
            public double VoxelSizeX { get; set; }
            public double VoxelSizeY { get; set; }
            public double VoxelSizeZ { get; set; }
            public double OriginX { get; set; }
            public double OriginY { get; set; }
            public double OriginZ { get; set; }
            public short ScanType { get; set; }
            public short SpectralScan { get; set; }
            public int DataType { get; set; }
            public int OffsetVectorOverlay { get; set; }
            public int OffsetInputLut { get; set; }
            public int OffsetOutputLut { get; set; }
            public int OffsetChannelColors { get; set; }
            public double TimeInterval { get; set; }
            public int OffsetChannelDataTypes { get; set; }
            public int OffsetScanInformation { get; set; }
            public int OffsetKsData { get; set; }
            public int OffsetTimeStamps { get; set; }
            public int OffsetEventList { get; set; }
            public int OffsetRoi { get; set; }
            public int OffsetBleachRoi { get; set; }
            public int OffsetNextRecording { get; set; }
            public double DisplayAspectX { get; set; }
            public double DisplayAspectY { get; set; }
            public double DisplayAspectZ { get; set; }
            public double DisplayAspectTime { get; set; }
            public int OffsetMeanOfRoisOverlay { get; set; }
            public int OffsetTopoIsolineOverlay { get; set; }
            public int OffsetTopoProfileOverlay { get; set; }
            public int OffsetLinescanOverlay { get; set; }
            public int ToolbarFlags { get; set; }
            public int OffsetChannelWavelength { get; set; }
            public int OffsetChannelFactors { get; set; }
            public int ObjectiveSphereCorrection { get; set; }
            public int OffsetUnmixParameters { get; set; }
            public ChannelNameColor ChannelNameColors { get; set; }
        }

        /// <summary>
        /// The channel colours (ARGB) and names block.
        /// </summary>
        public class ChannelNameColor
        {
            public int BlockSize { get; set; }
            public int NumberColors { get; set; }
            public int NumberNames { get; set; }
            public int ColorsOffset { get; set; }
            public int NamesOffset { get; set; }
            public int Mono { get; set; }
            public string[] ChannelNames { get; set; }
            public int[] Colors { get; set; }
        }
    }
}
