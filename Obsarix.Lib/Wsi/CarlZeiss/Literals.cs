namespace Obsarix.Lib.Wsi.CarlZeiss
{
    /// <summary>
    /// The storage and stream names of a ZVI file, and the Zeiss readers' formats and messages.
    /// A ZVI file holds the stream Contents (the image info) at its root and the storage Image,
    /// whose Contents stream counts the images, whose items Item(0), Item(1), ... are the images,
    /// and whose storage Scaling holds the scale.
    /// </summary>
    public static class Literals
    {
        public const string ImageInfo = "Contents";
        public const string ImageStorage = "Image";
        public const string ContentsStream = "Contents";
        public const string ItemPrefix = "Item(";
        public const string ItemSuffix = ")";
        public const string ScalingInfo = "Scaling";
        public const string Tags = "Tags";
        public const string ZviFormat = "ZEISS_ZVI";
        public const string HexFormat = "X8";
        public const string NoImages = "The ZVI file holds no images.";
        public const string UnexpectedHeaderValue = "Unexpected value in the ZVI header.";
        public const string ExpectedThumbnailHeader = "Expected the ZVI thumbnail header, found 0x";
        public const string UnsupportedPixelFormat = "Unsupported ZVI pixel format: ";
        public const string ExpectedAttachmentHeader = "Expected a CZI attachment segment.";
        public const string ExpectedAttachmentsDirectoryHeader = "Expected the CZI attachment directory segment.";
    }
}
