/*
 * Lists DICOM pixel compression kinds; Unknown, being zero, is the default.
 */
namespace Obsarix.Lib.Dicom
{
    public enum DicomCompression
    {
        Unknown,
        Uncompressed,
        Jpeg,
        Jpeg2000
    };
}
