using System;
using System.IO;
using System.Text;

using Obsarix.Lib.IO;
using Obsarix.Lib.Wsi.GenericTiff;

namespace Obsarix.Lib.Wsi.CarlZeiss;

/// <summary>
/// Class representing one directory in a Zeiss LSM file
/// </summary>
public class LsmDirectory : TiffDirectory
{
    private const int cub = 0; // == constant-unless-benchmarked

    /// <summary>
    ///     Creates a new instance of the <see cref="LsmDirectory" /> class
    /// </summary>
    /// <param name="wsi">Associated Whole-Slide Image</param>
    /// <param name="br">BinaryReader to use for reading</param>
    /// <param name="index">Index of this directory (i.e. z-level in the pyramide: 0 == highest resolution)</param>
    /// <param name="bigTiff">Is this a BigTiff or not?</param>
    public LsmDirectory(LsmWsi wsi, ExtendedBinaryReader br, int index, bool bigTiff)
        : base(wsi, br, index, bigTiff, false)
    {
    }

    /// <summary>
    ///     Creates a new instance of the <see cref="LsmDirectory" /> class
    /// </summary>
    /// <param name="source">TiffDirectory to use as source</param>
    public LsmDirectory(TiffDirectory source)
        : base(source)
    {
    }

    // Process a dir entry for LSM-specific tags
    protected override bool ProcessDirectoryRecord(ExtendedBinaryReader br, TiffDirectoryRecord record)
    {
        // The LSM private tag points at the info block. It is consumed here and not passed to the
        // base, which would otherwise treat it as an unknown tag.
        if (record.Tag == TiffTag.CarlZeissLsm)
        {
            // Read LSM file header
            ((LsmWsi) Tiff).Info = ReadLsmInfo(br, record.Offset);
            // Returning true marks the record as handled.
            return true;
        }

        return base.ProcessDirectoryRecord(br, record);
    }

    /// <summary>
    ///     Read LSM info header
    /// </summary>
    /// <param name="e">ExtendedBinaryReader to read content from</param>
    /// <param name="offset">Offset to the data in the reader</param>
    /// <returns><see cref="LsmWsi.LsmInfo" /> ZEN LSM info header</returns>
    private LsmWsi.LsmInfo ReadLsmInfo(ExtendedBinaryReader e, long offset)
    {
        // setup result
        var info = new LsmWsi.LsmInfo();

        // cache position
        var cp = e.BaseStream.Position;

        // move to right position
        e.BaseStream.Seek(offset + 8, SeekOrigin.Begin);

        // read header values
        info.DimensionX               = e.ReadInt32();
        info.DimensionY               = e.ReadInt32();
        info.DimensionZ               = e.ReadInt32();
        info.DimensionChannels        = e.ReadInt32();
        info.DimensionTime            = e.ReadInt32();
        info.IntensityDataType        = e.ReadInt32();
        info.ThumbnailX               = e.ReadInt32();
        info.ThumbnailY               = e.ReadInt32();
        info.VoxelSizeX               = e.ReadDouble();
        info.VoxelSizeY               = e.ReadDouble();
        info.VoxelSizeZ               = e.ReadDouble();
        info.OriginX                  = e.ReadDouble();
        info.OriginY                  = e.ReadDouble();
        info.OriginZ                  = e.ReadDouble();
        // ScanType and SpectralScan are 16-bit, so every field after them is shifted by two bytes
        // each. Keeping this order and these widths is required for the offsets that follow.
        info.ScanType                 = e.ReadInt16();
        info.SpectralScan             = e.ReadInt16();
        info.DataType                 = e.ReadInt32();
        info.OffsetVectorOverlay      = e.ReadInt32();
        info.OffsetInputLut           = e.ReadInt32();
        info.OffsetOutputLut          = e.ReadInt32();
        info.OffsetChannelColors      = e.ReadInt32();
        info.TimeInterval             = e.ReadDouble();
        info.OffsetChannelDataTypes   = e.ReadInt32();
        info.OffsetScanInformation    = e.ReadInt32();
        info.OffsetKsData             = e.ReadInt32();
        info.OffsetTimeStamps         = e.ReadInt32();
        info.OffsetEventList          = e.ReadInt32();
        info.OffsetRoi                = e.ReadInt32();
        info.OffsetBleachRoi          = e.ReadInt32();
        info.OffsetNextRecording      = e.ReadInt32();
        info.DisplayAspectX           = e.ReadDouble();
        info.DisplayAspectY           = e.ReadDouble();
        info.DisplayAspectZ           = e.ReadDouble();
        info.DisplayAspectTime        = e.ReadDouble();
        info.OffsetMeanOfRoisOverlay  = e.ReadInt32();
        info.OffsetTopoIsolineOverlay = e.ReadInt32();
        info.OffsetTopoProfileOverlay = e.ReadInt32();
        info.OffsetLinescanOverlay    = e.ReadInt32();
        info.ToolbarFlags             = e.ReadInt32();
        info.OffsetChannelWavelength  = e.ReadInt32();
        info.OffsetChannelFactors     = e.ReadInt32();
        info.ObjectiveSphereCorrection = e.ReadInt32();
        info.OffsetUnmixParameters     = e.ReadInt32();

        // OpenSlide: lsm.c
        if (info.OffsetChannelColors != 0)
            info.ChannelNameColors = ReadChannelNameColor(e, info.OffsetChannelColors, info.DimensionChannels);

        // The caller is iterating directory entries and expects the stream where it left it. This
        // restores it after both the header and the color table reads.
        e.BaseStream.Seek(cp, SeekOrigin.Begin);

        return info;
    }

    /// <summary>
    ///     Read LSM channel name and color table
    /// </summary>
    /// <param name="e">ExtendedBinaryReader to read content from</param>
    /// <param name="offset">Offset to the data in the reader</param>
    /// <param name="channels">Number of channels</param>
    /// <returns><see cref="LsmWsi.ChannelNameColor" /> LSM channel name and color table</returns>
    private LsmWsi.ChannelNameColor ReadChannelNameColor(ExtendedBinaryReader e, long offset, long channels)
    {
        var result = new LsmWsi.ChannelNameColor();

        try
        {
            // Any failure from here on leaves the remaining fields at their defaults. The partial
            // result is still returned, so callers must tolerate null ChannelNames or Colors.
            e.BaseStream.Seek(offset, SeekOrigin.Begin);
            result.BlockSize     = e.ReadInt32();
            result.NumberColors  = e.ReadInt32();
            result.NumberNames   = e.ReadInt32();
            result.ColorsOffset  = e.ReadInt32();
            result.NamesOffset   = e.ReadInt32();
            result.Mono          = e.ReadInt32();
            // NamesOffset and ColorsOffset are relative to the start of this block, not to the
            // file.
            e.BaseStream.Seek(result.NamesOffset + offset, SeekOrigin.Begin);
            // Each name needs at least its 4-byte length prefix, so a channel count above
            // remaining bytes divided by four cannot be satisfied. This rejects corrupt counts
            // before they size the array.
            if (channels < 0 || channels > RemainingBytes(e.BaseStream) / sizeof(int))
                throw new InvalidDataException("LSM channel count exceeds the available data.");
            result.ChannelNames = new string[channels];
            for (var i = 0; i < channels; i++)
            {
                var length = e.ReadInt32();
                // A negative or oversized length would make ReadBytes fail or allocate too much,
                // so it is rejected here. The catch below then returns a partly filled result.
                if (length < 0 || length > RemainingBytes(e.BaseStream))
                    throw new InvalidDataException("LSM channel name length exceeds the available data.");
                // Names are stored with their NUL terminator counted in the length, and it is
                // trimmed off here.
                result.ChannelNames[i] = Encoding.ASCII.GetString(e.ReadBytes(length)).TrimEnd('\0');
            }

            e.BaseStream.Seek(result.ColorsOffset + offset, SeekOrigin.Begin);
            // Each color takes four bytes, so a count larger than what remains cannot be genuine.
            if (result.NumberColors < 0 || result.NumberColors > RemainingBytes(e.BaseStream) / sizeof(uint))
                throw new InvalidDataException("LSM color count exceeds the available data.");
            result.Colors = new int[result.NumberColors];
            for (var i = 0; i < result.NumberColors; i++)
            {
                // Reverse bytes and add opaque alpha.
                var color = e.ReadUInt32();
                // The stored value has red in its low byte. Swapping bytes 0 and 2 while keeping
                // byte 1 gives 0xAARRGGBB with full alpha, e.g. 0x00332211 becomes 0xFF112233.
                var rgb   = 0xFF000000 | (color >> 16 & 0xFF) | (color << 16 & 0xFF0000) | (color & 0xFF00);
                result.Colors[i] = (int) rgb;
            }
        }
        catch
        {
            // Silently swallow all exceptions.
        }

        return result;
    }

    // Number of bytes left in the stream after the current position
    private static long RemainingBytes(Stream stream)
    {
        // This is clamped at zero so a position past the end yields no room instead of a negative
        // size.
        return Math.Max(0, stream.Length - stream.Position);
    }
}
