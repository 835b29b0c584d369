using System;
using Newtonsoft.Json.Linq;

namespace Obsarix.Lib.IO
{
    public interface IWsiAccessor
    {
        string Filename { get; set; } // need a setter to be able to implement this interface in WholeSlideImage

		/// <summary>
		/// Takes its own path, so the date may be for a file other than Filename.
		/// </summary>
		DateTime GetLastModifiedDate(string path);
    }
}
