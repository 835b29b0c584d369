using Obsarix.Lib.IO;
using Obsarix.Lib.Wsi.GenericTiff;

namespace Obsarix.Lib.Wsi.Ome
{
    /// <summary>
    /// Another file of a multi-file OME-TIFF set: only its directories are read, for the set's
    /// first file to take in.
    /// </summary>
    public class OmeTiffRelatedWsi : TiffWsi
    {
        public OmeTiffRelatedWsi(StreamAccessor accessor) : base(accessor)
        {
        }

        protected override void CreateStructure()
        {
        }
    }
}
