using Newtonsoft.Json;

namespace Obsarix.Lib.Wsi.Olympus
{
    /// <summary>
    /// Per-channel metadata for an OIR image. Fields without JsonIgnore are serialized by
    /// Newtonsoft.Json; byte count, bit depth and physical sizes are excluded and only settable
    /// inside this assembly.
    /// </summary>
    public class OirChannel : Channel
    {
        private string id;
        /// <summary>
        /// Starts at -1 so a channel with no laser assigned is distinguishable from index 0;
        /// callers must check for a negative value before indexing.
        /// </summary>
        private int laserIndex = -1;
        /// <summary>
        /// Kept as object so any colour table shape can be stored; null means the channel has no
        /// table.
        /// </summary>
        private object lut;
        /// <summary>
        /// Nullable wavelength and pinhole values default to null, meaning unknown, rather than 0.
        /// </summary>
        private int? pinhole;
        private int? excitation;
        private int? emission;

        //
        // Summary:
        //     Id for this channel (unique per image)
        public string Id { get { return id; } set { id = value; } }

        //
        // Summary:
        //     Laser index for this channel (field index in ImagePropertyFilterSetInfo)
        public int LaserIndex { get { return laserIndex; } set { laserIndex = value; } }

        //
        // Summary:
        //     Lut for this channel; RGB structure. Can be null if channel doesn't have Lut
        public object Lut { get { return lut; } set { lut = value; } }

        //
        // Summary:
        //     Nullable int containing the pinhole size; null if unknown
        public int? Pinhole { get { return pinhole; } set { pinhole = value; } }

        //
        // Summary:
        //     Nullable int containing the excitation wavelength; null if unknown
        public int? Excitation { get { return excitation; } set { excitation = value; } }

        //
        // Summary:
        //     Nullable int containing the emission wavelength; null if unkown
        public int? Emission { get { return emission; } set { emission = value; } }

        //
        // Summary:
        //     Number of bytes per pixel for this channel. Null if unknown
        [JsonIgnore]
        public int? Bytes { get; internal set; }

        //
        // Summary:
        //     Number of bits per pixel for this channel. Null if unknown
        [JsonIgnore]
        public int? BitsPerPixel { get; internal set; }

        //
        // Summary:
        //     Physical resolution (microns per pixel) in the X-axis; null if unknown
        [JsonIgnore]
        public double? PhysicalSizeX { get; internal set; }

        //
        // Summary:
        //     Physical unit measure of the X-axis resolution. Null if unknown
        [JsonIgnore]
        public string PhysicalUnitX { get; internal set; }

        //
        // Summary:
        //     Physical resolution (microns per pixel) in the Y-axis; null if unknown
        [JsonIgnore]
        public double? PhysicalSizeY { get; internal set; }

        //
        // Summary:
        //     Physical unit measure of the Y-axis resolution; null if unknown
        [JsonIgnore]
        public string PhysicalUnitY { get; internal set; }

        //
        // Summary:
        //     Physical resolution (microns per pixel) in the Z-axis; null if unknown
        [JsonIgnore]
        public double? PhysicalSizeZ { get; internal set; }

        //
        // Summary:
        //     Physical unit measure of the Z-axis resolution; null if unknown
        [JsonIgnore]
        public string PhysicalUnitZ { get; internal set; }
    }
}
