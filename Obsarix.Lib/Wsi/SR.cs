/*
 * Holds the fixed English texts of the slide library's messages. SR returns each text from a
 * method, while wsi_errors and wsi_constants hold theirs as constants.
 */
namespace Obsarix.Lib.Wsi
{
    /// <summary>
    /// Messages of the slide library's exceptions.
    /// </summary>
    public static class SR
    {
        /// <summary>
        /// Ends in a colon and a space, so text can be appended after it.
        /// </summary>
        public static string UnrecognizedFormat() { return "Unrecognized slide format: "; }

        /// <summary>
        /// Begins with a full stop, so it joins on after one message and leads into a second.
        /// </summary>
        public static string SeePossibleErrorReasonOnExceptionMessage() { return ". Possible reason: "; }

        public static string InputOutputMustSameSize() { return "Input and output images must have the same size."; }

        public static string ColorLUTRequiresARGB() { return "A colour lookup table channel renders only into 32-bit ARGB images."; }
    }

    /// <summary>
    /// The error texts as constants, named by their content.
    /// </summary>
    public static class wsi_errors
    {
        public const string input_and_output_image_this_height_mismatch = "Input and output images differ in width or height.";
        public const string only_bitmapdata_objects_with_format_x8r8g8b8_can_be_rendered = "Only BitmapData objects with format X8R8G8B8 can be rendered.";
        public const string wholeslideimagetiles_any_required_files_missing = "A collection needs at least one whole slide image.";
        public const string collectionrows_not_defined = "The number of collection rows is not defined.";
        public const string wholeslideimagetiles_all_elements_micronsperpixelx_and_micronsperpixely_required = "Every slide of a collection needs MicrometresPerPixelX and MicrometresPerPixelY.";
    }

    /// <summary>
    /// Short fixed strings: a separator and the word "COLLECTION".
    /// </summary>
    public static class wsi_constants
    {
        public const string comma = ", ";
        public const string coll = "COLLECTION";
    }
}
