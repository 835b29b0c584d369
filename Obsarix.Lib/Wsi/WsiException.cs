using System;

namespace Obsarix.Lib.Wsi
{
    /// <summary>
    /// Raised when a slide cannot be read or rendered.
    /// </summary>
    public class WsiException : Exception
    {
        public WsiException() : base()
        {
        }

        public WsiException(string message) : base(message)
        {
        }
    }
}
