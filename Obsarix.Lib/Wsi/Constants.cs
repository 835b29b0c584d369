namespace Obsarix.Lib.Wsi
{
    /// <summary>
    /// Names and messages of the Sakura reader.
    /// </summary>
    public static class Constants
    {
        public const string FILE_TYPE_SAKURA = "SAKURA";
        public const string ERROR_UNSUPPORTED_CHANNELS = "Only slides of three colour channels (0, 1 and 2) are supported.";
    }

    public static class Localization
    {
        /// <summary>The first field of a Sakura tile's header.</summary>
        public const string SAKURA_TILE_IDENTIFIER = "T";
        public const string SAKURA_TILE_INCORRECT_HEADER = "Incorrect Sakura tile header.";
    }
}
