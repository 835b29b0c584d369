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

        // The Menarini raw descriptor: its layout section and keys, and its tiles' sections.
        public const string LayoutCharacteristics = "LayoutCharacteristics";
        public const string TileLayout_NTiles1 = "TileLayout_NTiles1";
        public const string TileLayout_NTiles2 = "TileLayout_NTiles2";
        public const string ImageWidth = "ImageWidth";
        public const string ImageHeight = "ImageHeight";
        public const string Overlap = "Overlap";
        public const string Zoom = "Zoom";
        public const string ObjectiveMagnification = "ObjectiveMagnification";
        public const string IndividualTileSections = "Tile_{0}";
        public const string Wet__RGB = "Wet_RGB";
        public const string Format = "MENARINI_RAW";
        public const string Tiled = "TILED";
    }
}
