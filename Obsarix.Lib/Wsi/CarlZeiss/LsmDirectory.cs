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
    /// <param name="reader">ExtendedBinaryReader to read content from</param>
    /// <param name="offset">Offset to the data in the reader</param>
    /// <returns><see cref="LsmWsi.LsmInfo" /> ZEN LSM info header</returns>
    private LsmWsi.LsmInfo ReadLsmInfo(ExtendedBinaryReader reader, long offset)
    {
        // setup result
        var info = new LsmWsi.LsmInfo();

        // cache position
        var position = reader.BaseStream.Position;

        // move to right position
        reader.BaseStream.Seek(offset + 8, SeekOrigin.Begin);

        // read header values
        info.DimensionX               = reader.ReadInt32();
        info.DimensionY               = reader.ReadInt32();
        info.DimensionZ               = reader.ReadInt32();
        info.DimensionChannels        = reader.ReadInt32();
        info.DimensionTime            = reader.ReadInt32();
        info.IntensityDataType        = reader.ReadInt32();
        info.ThumbnailX               = reader.ReadInt32();
        info.ThumbnailY               = reader.ReadInt32();
        info.VoxelSizeX               = reader.ReadDouble();
        info.VoxelSizeY               = reader.ReadDouble();
        info.VoxelSizeZ               = reader.ReadDouble();
        info.OriginX                  = reader.ReadDouble();
        info.OriginY                  = reader.ReadDouble();
        info.OriginZ                  = reader.ReadDouble();
        // ScanType and SpectralScan are 16-bit, so every field after them is shifted by two bytes
        // each. Keeping this order and these widths is required for the offsets that follow.
        info.ScanType                 = reader.ReadInt16();
        info.SpectralScan             = reader.ReadInt16();
        info.DataType                 = reader.ReadInt32();
        info.OffsetVectorOverlay      = reader.ReadInt32();
        info.OffsetInputLut           = reader.ReadInt32();
        info.OffsetOutputLut          = reader.ReadInt32();
        info.OffsetChannelColors      = reader.ReadInt32();
        info.TimeInterval             = reader.ReadDouble();
        info.OffsetChannelDataTypes   = reader.ReadInt32();
        info.OffsetScanInformation    = reader.ReadInt32();
        info.OffsetKsData             = reader.ReadInt32();
        info.OffsetTimeStamps         = reader.ReadInt32();
        info.OffsetEventList          = reader.ReadInt32();
        info.OffsetRoi                = reader.ReadInt32();
        info.OffsetBleachRoi          = reader.ReadInt32();
        info.OffsetNextRecording      = reader.ReadInt32();
        info.DisplayAspectX           = reader.ReadDouble();
        info.DisplayAspectY           = reader.ReadDouble();
        info.DisplayAspectZ           = reader.ReadDouble();
        info.DisplayAspectTime        = reader.ReadDouble();
        info.OffsetMeanOfRoisOverlay  = reader.ReadInt32();
        info.OffsetTopoIsolineOverlay = reader.ReadInt32();
        info.OffsetTopoProfileOverlay = reader.ReadInt32();
        info.OffsetLinescanOverlay    = reader.ReadInt32();
        info.ToolbarFlags             = reader.ReadInt32();
        info.OffsetChannelWavelength  = reader.ReadInt32();
        info.OffsetChannelFactors     = reader.ReadInt32();
        info.ObjectiveSphereCorrection = reader.ReadInt32();
        info.OffsetUnmixParameters     = reader.ReadInt32();

        // OpenSlide: lsm.c
        if (info.OffsetChannelColors != 0)
            info.ChannelNameColors = ReadChannelNameColor(reader, info.OffsetChannelColors, info.DimensionChannels);

        // The caller is iterating directory entries and expects the stream where it left it. This
        // restores it after both the header and the color table reads.
        reader.BaseStream.Seek(position, SeekOrigin.Begin);

        return info;
    }

    /// <summary>
    ///     Read LSM channel name and color table
    /// </summary>
    /// <param name="reader">ExtendedBinaryReader to read content from</param>
    /// <param name="offset">Offset to the data in the reader</param>
    /// <param name="channels">Number of channels</param>
    /// <returns><see cref="LsmWsi.ChannelNameColor" /> LSM channel name and color table</returns>
    private LsmWsi.ChannelNameColor ReadChannelNameColor(ExtendedBinaryReader reader, long offset, long channels)
    {
        var result = new LsmWsi.ChannelNameColor();

        try
        {
            // Any failure from here on leaves the remaining fields at their defaults. The partial
            // result is still returned, so callers must tolerate null ChannelNames or Colors.
            reader.BaseStream.Seek(offset, SeekOrigin.Begin);
            result.BlockSize     = reader.ReadInt32();
            result.NumberColors  = reader.ReadInt32();
            result.NumberNames   = reader.ReadInt32();
            result.ColorsOffset  = reader.ReadInt32();
            result.NamesOffset   = reader.ReadInt32();
            result.Mono          = reader.ReadInt32();
            // NamesOffset and ColorsOffset are relative to the start of this block, not to the
            // file.
            reader.BaseStream.Seek(result.NamesOffset + offset, SeekOrigin.Begin);
            // Each name needs at least its 4-byte length prefix, so a channel count above
            // remaining bytes divided by four cannot be satisfied. This rejects corrupt counts
            // before they size the array.
            if (channels < 0 || channels > RemainingBytes(reader.BaseStream) / sizeof(int))
                throw new InvalidDataException("LSM channel count exceeds the available data.");
            result.ChannelNames = new string[channels];
            for (var i = 0; i < channels; i++)
            {
                var length = reader.ReadInt32();
                // A negative or oversized length would make ReadBytes fail or allocate too much,
                // so it is rejected here. The catch below then returns a partly filled result.
                if (length < 0 || length > RemainingBytes(reader.BaseStream))
                    throw new InvalidDataException("LSM channel name length exceeds the available data.");
                // Names are stored with their NUL terminator counted in the length, and it is
                // trimmed off here.
                result.ChannelNames[i] = Encoding.ASCII.GetString(reader.ReadBytes(length)).TrimEnd('\0');
            }

            reader.BaseStream.Seek(result.ColorsOffset + offset, SeekOrigin.Begin);
            // Each color takes four bytes, so a count larger than what remains cannot be genuine.
            if (result.NumberColors < 0 || result.NumberColors > RemainingBytes(reader.BaseStream) / sizeof(uint))
                throw new InvalidDataException("LSM color count exceeds the available data.");
            result.Colors = new int[result.NumberColors];
            for (var i = 0; i < result.NumberColors; i++)
            {
                // Reverse bytes and add opaque alpha.
                var color = reader.ReadUInt32();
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
