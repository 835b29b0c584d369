using System.Drawing;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Obsarix.Lib.Wsi.Sakura
{
    // other helper methods for Sakura DOSE work
    public interface ITileReader
    {
        /// <summary>
        /// Asynchronous, so callers must await the task and dispose the returned Bitmap.
        /// </summary>
        Task<Bitmap> ReadTile(Tile tile);
    }
}
