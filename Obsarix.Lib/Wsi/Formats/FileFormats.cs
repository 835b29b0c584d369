namespace Obsarix.Lib.Wsi.Formats
{
    /// <summary>
    /// FileFormat names of readers.
    /// </summary>
    public static class FileFormats
    {
        public const string OlympusOir = "OLYMPUS_OIR";
    }

    /// <summary>
    /// Compression names of readers.
    /// </summary>
    public static class CompressionTypes
    {
        public const string None = "NONE";
    }
}
