/*
 * Output formats; NotSet is zero, so an unassigned value reads as NotSet.
 */
namespace Obsarix.Lib.Wsi.Render
{
    public enum OutputImageFormat
    {
        NotSet,
        Jpeg,
        Png,
        Dicom,
        Tiff
    }
}
