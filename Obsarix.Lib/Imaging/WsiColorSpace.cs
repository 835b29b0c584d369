/*
 * Two colour spaces; Rgb is zero, so it is the default value.
 */
namespace Obsarix.Lib.Imaging
{
    public enum WsiColorSpace
    {
        Rgb,
        YCbCr
    };
}
