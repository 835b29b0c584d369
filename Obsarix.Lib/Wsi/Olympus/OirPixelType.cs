namespace Obsarix.Lib.Wsi.Olympus
{
    /// <summary>
    /// Maps a per-pixel byte width, signedness and float flag to a concrete pixel data type.
    /// </summary>
    public static class OirPixelType
    {
        public enum PixelType
        {
            //
            // Summary:
            //     two's complemented signed int8
            INT8,
            //
            // Summary:
            //     unsigned int8
            UINT8,
            //
            // Summary:
            //     two's complemented signed int16
            INT16,
            //
            // Summary:
            //     unsigned int16
            UINT16,
            //
            // Summary:
            //     two's complemented signed int32
            INT32,
            //
            // Summary:
            //     unsigned int32
            UINT32,
            //
            // Summary:
            //     64-bit double
            DOUBLE,
            //
            // Summary:
            //     32-bit float
            FLOAT
        }

        public static PixelType GetPixelTypeFromBytes(int bytes, bool signed, bool floatingPoint)
        {
            // Only 1, 2, 4 and 8 bytes are accepted; any other width, including 0 or negatives,
            // throws.
            switch (bytes)
            {
                // The float flag is ignored for 1 and 2 bytes, so those widths always give integer
                // types.
                case 1:
                    return signed ? PixelType.INT8 : PixelType.UINT8;
                case 2:
                    return signed ? PixelType.INT16 : PixelType.UINT16;
                // At 4 bytes the float flag wins over signedness: bytes 4 with floatingPoint true
                // gives FLOAT even when signed is false.
                case 4:
                    return floatingPoint ? PixelType.FLOAT : (signed ? PixelType.INT32 : PixelType.UINT32);
                // Eight bytes always gives DOUBLE; signed and floatingPoint are not consulted, so
                // no 64-bit integer type is produced.
                case 8:
                    return PixelType.DOUBLE;
                default:
                    throw new WsiException(le.sl.aZ() + bytes.ToString());
            }
        }
    }
}
