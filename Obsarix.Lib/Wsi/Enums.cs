/*
 * Two enums with implicit values from zero: associated image kinds and compression types.
 */
namespace Obsarix.Lib.Wsi
{
    public enum AssociatedImageType
    {
        Barcode,
        Thumbnail,
        Macro
    };

    public enum CompressionType
    {
        Raw,
        Png,
        Jpeg,
        Lzw,
        Deflate,
        Jpeg2000
    };
}
