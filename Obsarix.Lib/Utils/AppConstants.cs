using System;

namespace Obsarix.Lib.Utils
{
    /// <summary>
    /// DICOM values the readers compare with. XX() stands in for a string of the library's hidden
    /// string table: it is not part of this source, so the member says so and holds no text.
    /// </summary>
    public static class AppConstants
    {
        /// <summary>The image type (third value of Image Type) of a pyramid level.</summary>
        public const string IMAGE_TYPE_VOLUME = "VOLUME";

        /// <summary>The image type of a slide label.</summary>
        public const string IMAGE_TYPE_LABEL = "LABEL";

        public static string XX()
        {
            throw new NotSupportedException("The string AppConstants.XX() is hidden and not part of this build.");
        }
    }
}
