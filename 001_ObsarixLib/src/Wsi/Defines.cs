namespace Obsarix.Lib.Wsi
{
    /// <summary>
    /// Format, compression and channel names the readers give their slides.
    /// </summary>
    public static class Defines
    {
        public const string Leica_ScanScopeXML = "LEICA_DICOM";
        public const string Jpeg = "JPEG";
        public const string Jpeg2000 = "JPEG2000";
        public const string Uncompressed = "UNCOMPRESSED";
        public const string Default_Wet__RGB = "RGB";
    }
}
