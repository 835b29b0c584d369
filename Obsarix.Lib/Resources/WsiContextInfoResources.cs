/*
 * Holds the text literals for OIR metadata: element names qualified with their namespace prefixes,
 * a few XPath expressions built from them, attribute names, and literal values and labels. Several
 * members share a value or a local name. The namespace prefix alone tells apart elements such as
 * commonparam:x and commonphase:x.
 */
namespace Obsarix.Lib.Resources
{
    /// <summary>
    /// The names in the XML documents an Olympus FluoView OIR file embeds (element and attribute
    /// names with their namespace prefixes, XPaths, and the values the reader compares with), and
    /// the markers in its pixel blocks' names, such as z001t001_0_channel_0.
    /// </summary>
    public static class WsiContextInfoResources
    {
        // document markers and roots
        public const string XmlHeader = "<?xml";
        /// <summary>
        /// Holds the closing tag of the image properties element, whereas ExperimentalData holds
        /// the bare qualified name of the same element.
        /// </summary>
        public const string ImageProperties = "</lsmimage:imageProperties>";
        /// <summary>
        /// An XPath expression that selects every element in a document at any depth.
        /// </summary>
        public const string AnyElement = "//*";
        /// <summary>
        /// The roots of the three documents: image properties, frame properties and the look-up
        /// table.
        /// </summary>
        public const string ExperimentalData = "lsmimage:imageProperties";
        public const string AcquisitionParametricResult = "lsmframe:frameProperties";
        public const string ExperimentalDescription = "lut:LUT";

        // metadata keys, values and collection labels
        public const string PrefixSeparator = ":";
        /// <summary>
        /// The same character that separates XPath steps.
        /// </summary>
        public const string PathSeparator = "/";
        /// <summary>
        /// The lower-case text form of a true value.
        /// </summary>
        public const string True = "true";
        public const string DefaultCollection = "Collection";
        public const string SingleImage = "SingleImage";
        /// <summary>
        /// Holds the text MultipositionTimecourse, which is spelled differently from the member
        /// name.
        /// </summary>
        public const string MultidpositionTimecourse = "MultipositionTimecourse";

        // pixel block names: the Z and T markers, each followed by three digits, and the separator
        // before the block number
        public const string ZS = "z";
        /// <summary>
        /// In z001t001_0_channel_0, this is the letter t that comes after the Z marker and its
        /// three digits.
        /// </summary>
        public const string LabelX = "t";
        /// <summary>
        /// In the example name, the underscore after t001 comes before the block number 0.
        /// </summary>
        public const string MarkerC = "_";

        // axes
        public const string AxisFieldWidth = "ZSTACK";
        public const string AxisFieldHeight = "TIMELAPSE";
        public const string AxisCh = "LAMBDA";
        public const string CodeType = "_CH";

        // attributes
        public const string Id = "id";
        /// <summary>
        /// The attribute name is order, whatever the member is called.
        /// </summary>
        public const string Offset = "order";
        public const string On = "enable";
        /// <summary>
        /// The attribute paramEnable, as distinct from the plain enable held by On.
        /// </summary>
        public const string TrackOff = "paramEnable";
        public const string DetectorId = "detectorId";
        public const string ChannelId = "channelId";
        public const string AxisCode = "axisCode";

        // look-up table
        public const string LutInfo = "lut:isLUTEnabled";
        public const string LutValue = "lut:LUTData";

        // frame properties
        public const string FrameProperties = "commonframe:imageDefinition";
        /// <summary>
        /// Width and height under the base prefix, as opposed to the commonimage width and height
        /// that ZCount and Count hold.
        /// </summary>
        public const string AccumulatedWidth = "base:width";
        public const string AccumulatedHeight = "base:height";
        /// <summary>
        /// The bit count under base and the valid bit count under commonframe are separate
        /// elements.
        /// </summary>
        public const string BitCounts = "base:bitCounts";
        public const string CountsOfValidBit = "commonframe:validBitCounts";
        public const string MacroImageProperty = "lsmframe:macroImageProperty";
        public const string XmlVersion = "base:description";

        // image properties
        public const string ImageCaptureParameters = "commonimage:general";
        public const string Date = "base:creationDateTime";
        public const string LaserProperties = "commonimage:lsm";
        public const string LaserAotf = "commonimage:laser";
        public const string Identification = "commonimage:id";
        public const string Name = "commonimage:name";
        public const string ImageDefinition = "commonimage:imageInfo";
        /// <summary>
        /// ZCount holds the commonimage:width name and Count holds commonimage:height.
        /// </summary>
        public const string ZCount = "commonimage:width";
        public const string Count = "commonimage:height";
        public const string Dimension = "commonimage:dimension";
        /// <summary>
        /// Has the same value as ChannelScanInfo.
        /// </summary>
        public const string Channel = "commonphase:channel";
        public const string FluoroChannelName = "commonphase:name";
        /// <summary>
        /// Shares the local name imageDefinition with FrameProperties but sits under the
        /// commonphase prefix.
        /// </summary>
        public const string ImageBitlength = "commonphase:imageDefinition";
        public const string ByteCount = "commonphase:depth";
        public const string BitsPerPixel = "commonphase:bitCounts";
        public const string Distance = "commonphase:length";
        public const string Calibration = "commonphase:pixelUnit";
        /// <summary>
        /// x, y and z under commonparam; the commonphase versions follow with the same local names.
        /// </summary>
        public const string ImageWidth = "commonparam:x";
        public const string ImageHeight = "commonparam:y";
        public const string ImageDepth = "commonparam:z";
        public const string CalibrationUnit = "commonphase:x";
        public const string CalibrationUnitY = "commonphase:y";
        public const string CalibrationUnitZ = "commonphase:z";

        // microscope: objectives, detectors, axes and channels of the acquisition
        public const string OlympusOirMsPrs1 = "commonimage:acquisition";
        /// <summary>
        /// The acquisition element name with // in front, an XPath that finds it at any depth from
        /// the root.
        /// </summary>
        public const string EmbedMsPrs1 = "//commonimage:acquisition";
        public const string ObjectiveSet = "commonimage:microscopeConfiguration";
        public const string Objective = "commonimage:objectiveLens";
        public const string Magnification = "opticalelement:magnification";
        public const string NaValue = "opticalelement:naValue";
        public const string WdValue = "opticalelement:wdValue";
        public const string RiValue = "opticalelement:refraction";
        public const string IoValue = "opticalelement:immersion";
        public const string Model = "opticalelement:displayName";
        public const string DetectorSet = "commonimage:imagingParam";
        /// <summary>
        /// The leading .// makes this XPath relative to the current node rather than to the
        /// document root.
        /// </summary>
        public const string Dm0102 = ".//commonimage:imagingParam";
        public const string DetectorUnit = "commonparam:axis";
        public const string DetectorIntervalSpeed = "lsmparam:pmt";
        public const string Voltage = "lsmparam:voltage";
        public const string DetectorOffset = "lsmparam:offset";
        public const string Gain = "lsmparam:gain";
        public const string AxisCalibration = "lsmparam:calibration";
        public const string ChannelScanInfo = "commonphase:channel";
        public const string DimInfo = "lsmimage:channel";
        public const string DataId = "lsmimage:laserDataId";
        public const string Gcamp6FlowDataId = "lsmimage:flowLaserDataId";
        /// <summary>
        /// Four commonparam elements: maximum size, start position, end position and step.
        /// </summary>
        public const string ClassName = "commonparam:maxSize";
        public const string OriginValue = "commonparam:startPosition";
        public const string Index = "commonparam:endPosition";
        public const string PitchValue = "commonparam:step";
    }
}
