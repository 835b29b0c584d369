namespace Obsarix.Lib.Wsi.GenericTiff
{
    /// <summary>
    /// Raised when a TIFF holds what the readers cannot decode.
    /// </summary>
    public class TiffException : WsiException
    {
        public TiffException(string message) : base(message)
        {
        }
    }
}
