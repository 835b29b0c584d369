namespace Obsarix.Lib.Wsi.CarlZeiss.Czi
{
    /// <summary>
    /// The segment ids and the enumerations of the CZI (ZISRAW) format.
    /// </summary>
    public static class CziHeaders
    {
        public const string FileMagic = "ZISRAWFILE";
        public const string DirectoryMagic = "ZISRAWDIRECTORY";
        public const string SubBlockMagic = "ZISRAWSUBBLOCK";
        public const string MetadataMagic = "ZISRAWMETADATA";
        public const string AttachmentMagic = "ZISRAWATTACH";
        public const string AttachmentDirectoryMagic = "ZISRAWATTDIR";
        public const string DeletedMagic = "DELETED";

        /// <summary>
        /// The dimensions of a subblock, by their one-letter names.
        /// </summary>
        public enum Dimension
        {
            Unknown, X, Y, C, Z, T, R, I, H, V, B, M, S
        }

        public enum CompressionMethod
        {
            Uncompressed = 0,
            JpgFile = 1,
            Lzw = 2,
            JpgXr = 4
        }

        public enum PixelType
        {
            Gray8 = 0,
            Gray16 = 1,
            Gray32Float = 2,
            Bgr24 = 3,
            Bgr48 = 4,
            Bgr96Float = 8,
            Bgra32 = 9,
            Gray64ComplexFloat = 10,
            Bgr192ComplexFloat = 11,
            Gray32 = 12,
            Gray64 = 13
        }
    }

    /// <summary>
    /// The attachment schema of a subblock's metadata: its element tells that the subblock has an
    /// attachment (a chunk container, such as a mask).
    /// </summary>
    public static class AttachmentDirectory
    {
        public const string XmlParentNode = "AttachmentSchema";
    }
}
