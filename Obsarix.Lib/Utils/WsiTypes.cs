namespace Obsarix.Lib.Utils
{
    /// <summary>
    /// The FileFormat and Compression names the readers give their slides.
    /// </summary>
    public static class WsiTypes
    {
        public const string Jpeg_Classic = "JPEG";
        public const string Jpeg2000 = "JPEG2000";
        public const string Jp2 = "JP2";
        public const string Jpeg2000_Opj_Dec = "JPEG2000_OPJ_DEC";
        public const string Jpeg2000_OpenJpeg_Dec = "JPEG2000_OPENJPEG";
    }
}
