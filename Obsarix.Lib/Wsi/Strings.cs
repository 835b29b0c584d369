/*
 * Holds the fixed English error messages that the slide readers raise. Each read-only property
 * returns a constant literal, so callers can compare or format the text but never change it.
 */
namespace Obsarix.Lib.Wsi
{
    /// <summary>
    /// Messages of the readers' errors.
    /// </summary>
    public static class Strings
    {
        public static string UnsupportedEtsFormat { get { return "Not an ETS image stack."; } }
        public static string UnsupportedEtsVersion { get { return "Unsupported ETS version."; } }
        /// <summary>
        /// The {0} placeholder has to be filled, for example through string.Format with the number
        /// of dimensions found, or the braces show in the message as written.
        /// </summary>
        public static string UnsupportedEtsFormatWithNDimentions { get { return "Unsupported ETS format with {0} dimensions."; } }
        public static string EtsLayer0IsMissing { get { return "The ETS image stack has no full-resolution layer."; } }
        public static string UnsupportedEtsFormatUnsupportedImagesNumber { get { return "Unsupported number of images in the ETS image stack."; } }
        public static string AddBlockToArray { get { return "Blocks cannot be added to an ETS layer once its layout is calculated."; } }
        public static string CouldNotFindChapter { get { return "The descriptor lacks its layout section or one of its keys."; } }
        public static string DataCorrupted { get { return "A tile file the descriptor names is missing."; } }
    }
}
