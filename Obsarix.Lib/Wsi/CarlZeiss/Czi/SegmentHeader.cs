using System.Text;
using Obsarix.Lib.IO;

namespace Obsarix.Lib.Wsi.CarlZeiss.Czi
{
    /// <summary>
    /// The 32-byte header of a CZI segment: a 16-byte ASCII id, the allocated and the used size.
    /// A segment marked deleted has an empty id.
    /// </summary>
    public abstract class SegmentHeader
    {
        protected SegmentHeader(ExtendedBinaryReader br)
        {
            var id = br.ReadNullTerminatedString(16, Encoding.ASCII);
            this.HeaderId = id == CziHeaders.DeletedMagic ? string.Empty : id;
            this.AllocatedSize = br.ReadInt64();
            this.UsedSize = br.ReadInt64();
        }

        public string HeaderId { get; }

        public long AllocatedSize { get; }

        public long UsedSize { get; }
    }
}
