using System;

namespace Obsarix.Lib.Wsi.GenericTiff
{
    /// <summary>
    /// Values are the numeric codes stored in the TIFF Compression field, so they must not be
    /// renumbered.
    /// </summary>
    public enum TiffCompression
    {
        NoCompression = 1,
        Rle = 2,
        Lzw = 5,
        Jpeg = 6,
        JpegTechnote2 = 7,
        AdobeDeflate = 8,
        PackBits = 32773,
        Jpeg2000 = 34712,
        /// <summary>
        /// The Jpeg2000 variants use separate vendor codes for lossy, YCbCr and RGB data, so all of
        /// them must map to one decoder.
        /// </summary>
        Jpeg2000Lossy = 33004,
        Jpeg2000YCbCr = 33003,
        Jpeg2000RGB = 33005,
        Deflate = 32946
    }

    /// <summary>
    /// These are bit values, so a NewSubfileType field can combine them, for example 5 for a
    /// reduced-resolution mask.
    /// </summary>
    public enum TiffNewSubFileType
    {
        Zero = 0,
        ReducedImage = 1,
        Page = 2,
        Mask = 4
    }

    public enum TiffFieldType // https://www.awaresystems.be/imaging/tiff/faq.html#register3
    {
        UNKNOWN = 0,
        BYTE = 1, //  8-bit unsigned integer. 
        ASCII = 2, //  8-bit bytes that contain a 7-bit ASCII code; the last byte   must be NUL (binary zero). 
        SHORT = 3, //  16-bit (2-byte) unsigned integer. 
        LONG = 4, //  32-bit (4-byte) unsigned integer. 
        RATIONAL = 5, //  Two LONGs: the first represents the numerator of a fraction;   the second, the denominator. 
        SBYTE = 6, //  An 8-bit signed (twos-complement) integer. 
        UNDEFINED = 7, //  An 8-bit byte that may contain anything, depending on the definition   of the field. 
        SSHORT = 8, //  A 16-bit (2-byte) signed (twos-complement) integer. 
        SLONG = 9, //  A 32-bit (4-byte) signed (twos-complement) integer. 
        SRATIONAL = 10, //  Two SLONGs: the first represents the numerator of a fraction, the   second the denominator. 
        FLOAT = 11, //  Single precision (4-byte) IEEE format. 
        DOUBLE = 12, //  Double precision (8-byte) IEEE format. 
        IFD = 13, //  32-bit (4-byte) unsigned integer (offset) 

        /// <summary>
        /// The 64-bit types only appear in BigTIFF files, where offsets and counts are 8 bytes
        /// wide.
        /// </summary>
        LONG8 = 16,
        SLONG8 = 17,
        IFD8 = 18,
    }

    /// <summary>
    /// Value 7 has no member, so a cast from file data can yield an unnamed value.
    /// </summary>
    public enum TiffPhotometricInterpretation // See TIFF Specification, Exhibit 1: Summary of TIFF Changes.
    {
        WhiteIsZero = 0,
        BlackIsZero = 1,
        Rgb = 2,
        PaletteColor = 3,
        TransparencyMask = 4,
        Cmyk = 5,
        YCbCr = 6,
        CIELab = 8,
        ICCLab = 9
    }

    public enum TiffPlanarConfigurationType // https://www.awaresystems.be/imaging/tiff/tifftags/planarconfiguration.html
    {
        Contiguous = 1,
        Separate = 2
    }

    public enum TiffPredictor
    {
        NoPredictor = 1,
        HorizontalDifferencing = 2
    }

    public enum TiffResolutionUnit
    {
        None = 1,
        Inch = 2,
        Centimeter = 3
    }

    public enum TiffSampleFormat
    {
        UnsignedInteger = 1,
        Integer = 2,
        FloatingPoint = 3,
        Void = 4,
        ComplexInteger = 5,
        ComplexFloatingPoint = 6
    }

    public enum TiffSubFileType
    {
        Zero = 0,
        Image = 1,
        ReducedImage = 2,
        Page = 3
    }

    /// <summary>
    /// Members carry the numeric tag IDs read from each IFD entry, so unlisted IDs cast to unnamed
    /// values.
    /// </summary>
    public enum TiffTag
    {
#pragma warning disable CA1712 // Do not prefix enum values with type name                                                                                                        
        /// <summary>
        /// Unknown is zero, which no real tag uses, so it is what a default TiffTag reads as.
        /// </summary>
        Unknown,
        NewSubfileType = 254,
        SubfileType = 255,
        ImageWidth = 256,
        ImageHeight = 257,
        BitsPerSample = 258,
        Compression = 259,
        PhotometricInterpretation = 262,
        DocumentName = 269,
        ImageDescription = 270,
        Make = 271,
        Model = 272,
        StripOffsets = 273,
        SamplesPerPixel = 277,
        RowsPerStrip = 278,
        StripByteCounts = 279,
        MinSampleValue = 280,
        MaxSampleValue = 281,
        XResolution = 282,
        YResolution = 283,
        PlanarConfiguration = 284,
        ResolutionUnit = 296,
        Software = 305,
        Date = 306,
        Artist = 315,
        Predictor = 317,
        ColorMap = 320,
        TileWidth = 322,
        TileLength = 323,
        TileOffsets = 324,
        TileByteCounts = 325,
        /// <summary>
        /// SubIFDs, ExifIfd and GpsIfd hold offsets to further IFDs rather than plain data.
        /// </summary>
        SubIFDs = 330,
        SMinSampleValue = 340,
        SMaxSampleValue = 341,
        JpegTables = 347,
        /// <summary>
        /// ExtraSamples and SampleFormat follow JpegTables here, but lookup goes by value, so order
        /// does not matter.
        /// </summary>
        ExtraSamples = 338,
        SampleFormat = 339,
        // GeoTiff Specific
        ModelPixelScaleTag = 33550,
        ModelTiepointTag = 33922,
        GeoKeyDirectoryTag = 34735,
        GDAL_NODATA = 42113,
        IccProfile = 34675,
        // Child IFDs
        ExifIfd = 34665,
        GpsIfd = 34853,
        Xmp = 700,
        // NDPI Specific
        Ndpi = 65420,
        NdpiSourceLens = 65421,
        NdpiXOffsetFromSlideCentre = 65422,
        NdpiYOffsetFromSlideCentre = 65423,
        NdpiFocalPlane = 65424,
        NdpiRestartMarkerOffsets = 65426,
        /// <summary>
        /// The high offsets hold the upper 32 bits of restart marker offsets, paired with
        /// NdpiRestartMarkerOffsets, so files past 4 GB can be addressed.
        /// </summary>
        NdpiRestartMarkerHighOffsets = 65432,
        NdpiSlideOriginalName = 65427,
        NdpiChannelName = 65434,
        NdpiSlideSerial = 65442,
        NdpiCompressionQuality = 65444,
        NdpiSlideInfo = 65449,
        NdpiEmissionWaveLength = 65451,
        // EXIF tags
        ExifDigitalZoomRatio = 41988,
        ExifPixelXDimension = 40962,
        ExifPixelYDimension = 40963,
        // PerkinElmer specific
        PerkinElmerOperettaXml1 = 65200,
        PerkinElmerOperettaXml2 = 65500,
        // Nikon specific
        NikonMeta1 = 65330,
        NikonMeta2 = 65331,
        NikonMeta3 = 65332,
        NikonMeta4 = 65333,
        // Carl Zeiss specific
        CarlZeissLsm = 34412
#pragma warning restore CA1712                                                                                                          
    }
}
