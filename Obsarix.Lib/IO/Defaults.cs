namespace Obsarix.Lib.IO
{
    /// <summary>
    /// Defaults of the remote stores.
    /// </summary>
    public static class Defaults
    {
        /// <summary>
        /// The separator of the parts of a remote object's address, such as bucket and key.
        /// </summary>
        public const string PathSeperator = "/";
    }
}
