/*
 * Declares a JPEG XR whole-slide image type whose constructor always throws, so no instance is
 * ever built. GetDescription would write the format name, the size, the physical size and up to
 * 1024 header bytes. ReadRegion returns no image.
 */
using Obsarix.Lib.Utils;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;

namespace Obsarix.Lib.Wsi.Jpeg
{
    public class JpegXRWsi : WholeSlideImage
    {
        public JpegXRWsi(IO.StreamAccessor accessor) : base(accessor)
        {
            BackgroundColor = Color.White;

            // Thrown unconditionally, so every JPEG XR input ends in a WsiException here.
            throw new WsiException("JpegXR not supported yet");
        }
        internal override byte[] GetDescription()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (var bw = new BinaryWriter(ms))
                {
                    // file format
                    byte[] b = System.Text.Encoding.UTF8.GetBytes(this.FileFormat);
                    ms.Write(b, 0, b.Length);

                    // image info
                    bw.Write(this.Width);
                    bw.Write(this.Height);
                    bw.Write(PhysicalSize);

                    // file's header
                    using (var r = Accessor.OpenRead(this.Accessor.Filename))
                    {
                        // read a chunk (if the file's header is bigger than 1024 bytes,
                        // we don't care; it will just be cut off
                        b = new byte[1024];
                        var cnt = r.Read(b, 0, b.Length);
                        ms.Write(b, 0, cnt);
                    }

                    return ms.ToArray();
                }
            }
        }

        internal override Task<Bitmap> ReadRegion(int timeframe, int layer, ChannelRenderOption[] channelRenderOptions, long x, long y, long width, long height, double zoom)
        {
            // nothing for now ...
            using (Stream stream = Accessor.OpenRead(this.Accessor.Filename))
            {
                // The stream is opened and closed without being read, and the completed task holds
                // null rather than a bitmap.
                return Task.FromResult<Bitmap>(null);
            }
        }

        protected override void Dispose(bool freeManagedObjects)
        {
        }
    }
}
