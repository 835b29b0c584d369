/*
 * Exposes one JPEG 2000 file as a whole-slide image with one timeframe, one layer and one channel,
 * read through the Jpeg2K decoder wrapper. The constructor opens the file once to take the full
 * size, the resolution count, the tile grid and the size of one tile, then closes the handle.
 * ReadRegion and GetDescription rely on these fields. Each ReadRegion call opens its own handle,
 * picks a resolution level from the zoom, selects the tiles under the requested rectangle row by
 * row, decodes them and copies the wanted part into a new bitmap. No handle outlives a call, so
 * Dispose has nothing to release.
 */
using Obsarix.Lib.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Obsarix.Lib.Wsi.Jpeg
{
    public class Jpeg2000Wsi : WholeSlideImage
    {
        /// <summary>
        /// Resolution count seen at open time; only GetDescription uses it, since ReadRegion reads
        /// the count again from its own handle.
        /// </summary>
        private int TotalResolutions;
        private int TilesDown;
        private int TilesAcross;
        private int TileWidth;
        private int TileHeight;

        public Jpeg2000Wsi(IO.IWsiAccessor accessor) : base(accessor)
        {
            BackgroundColor = Color.White;
            // Is the file specified an actual file in the file-system?
            if (!(Accessor is Obsarix.Lib.IO.FileSystemAccessor))
            {
                throw new UnrecognizedFormatException("For now, internal use of JPEG2000 images is only supported on native file-systems. We're working on it ...");
            }

            // Is the file actually there?
            if (!Accessor.FileExists(Accessor.Filename)) throw new UnrecognizedFormatException(Accessor.Filename);

            var j2kImg = Obsarix.Lib.Imaging.Jpeg2K.OpenFile(Accessor.Filename);

            // Read before any tile is selected, so these hold the full image size; the Tiles calls
            // below change what j2kImg reports.
            Width = j2kImg.Width;
            Height = j2kImg.Height;
            TotalResolutions = j2kImg.Resolutions;
            TilesDown = j2kImg.VTiles;
            TilesAcross = j2kImg.HTiles;

            // Selecting tile 0 alone makes j2kImg report the size of one tile, which ReadRegion
            // later uses to map pixels to tile indexes.
            Obsarix.Lib.Imaging.Jpeg2K.Tiles(ref j2kImg, 0, -1, false);
            Obsarix.Lib.Imaging.Jpeg2K.Tiles(ref j2kImg, 0, 0, true);
            TileWidth = j2kImg.Width;
            TileHeight = j2kImg.Height;

            // The decoder handle is closed before the exception leaves the constructor.
            if (Width <= 0 || Height <= 0)
            {
                Obsarix.Lib.Imaging.Jpeg2K.CloseFile(ref j2kImg);
                this.Dispose();
                throw new InvalidDimensionsException();
            }

            TimeFrames = new List<TimeFrame>();
            var t = new TimeFrame(this, 0);
            TimeFrames.Add(t);
            var layer = new ImageLayer(0, t, Width, Height);
            layer.LayerID = 0;
            t.Layers.Add(layer);
            var ch = new Channel();
            ch.Name = "Image Layer";
            ch.Color = Color.White.ToArgb() | (255 << 24);
            layer.Channels.Add(ch);

            using (var stream = Accessor.OpenRead(Accessor.Filename))
            {
                // A file without a readable resolution gets 0 micrometres per pixel on both axes.
                MicrometresPerPixelX = MicrometresPerPixelY = Imaging.Jp2Utilities.ReadResolution(stream) ?? 0;
            }
            FileFormat = WsiTypes.Jpeg2000;
            // A FileType of 2 or more is recorded as Jp2 compression, anything lower as Jpeg2000.
            Compression = j2kImg.FileType >= 2 ? WsiTypes.Jp2 : WsiTypes.Jpeg2000;

            Obsarix.Lib.Imaging.Jpeg2K.CloseFile(ref j2kImg);
        }

        internal override async Task<Bitmap> ReadRegion(int timeframe, int layer, ChannelRenderOption[] channelRenderOptions, long x, long y, long width, long height, double zoom)
        {
            // determine the tile indexes
            var tl = new Point(
                    Convert.ToInt32(Math.Floor((double)x / TileWidth)),
                    Convert.ToInt32(Math.Floor((double)y / TileHeight))
                );
            // br uses the last pixel, x - 1 + width, so a region ending exactly on a tile edge
            // does not pull in the next tile; x=1000, width=600, TileWidth=512 gives tl.X=1 and
            // br.X=floor(1599/512)=3.
            var br = new Point(
                Convert.ToInt32(Math.Floor((double)(x - 1 + width) / TileWidth)),
                Convert.ToInt32(Math.Floor((double)(y - 1 + height) / TileHeight))
            );

            var j2kImg = Obsarix.Lib.Imaging.Jpeg2K.OpenFile(Accessor.Filename);
            try
            {
                // The level is log2(1/zoom) rounded: zoom 0.25 gives 2 (fct 0.25), zoom 0.3 gives
                // 1.74, which rounds to 2, and any zoom above 1 gives a negative value that the
                // clamp raises to 0.
                var resolution = Convert.ToInt32(Math.Round(Math.Log(1 / zoom, 2)));
                // Clamped to the resolution levels the file has, 0 to Resolutions - 1.
                resolution = Math.Max(0, Math.Min(resolution, j2kImg.Resolutions - 1));
                j2kImg.Resolution = resolution;
                var fct = 1 / Math.Pow(2, resolution);
                // The output is always width*zoom by height*zoom and is cleared to the background
                // colour first, so anything the copy does not cover keeps that colour.
                var res = new Bitmap(Convert.ToInt32(Math.Round(width * zoom)), Convert.ToInt32(Math.Round(height * zoom)), System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                System.Drawing.Imaging.BitmapData bmpData = res.LockBits(new Rectangle(0, 0, res.Width, res.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, res.PixelFormat);
                Imaging.FasterBitmaps.Clear(bmpData, BackgroundColor);

                Imaging.Jpeg2K.Tiles(ref j2kImg, 0, -1, false);
                for (var i = tl.Y; i <= br.Y; i++)
                {
                    var index1d = i * TilesAcross + tl.X;
                    // Each tile row adds one run from tl.X to br.X, with br.X capped at the last
                    // column; TilesAcross=4, row 2, tl.X=1, br.X=5 selects indexes 9 to 11.
                    var index2d = index1d + (Math.Min(br.X, TilesAcross - 1) - tl.X);
                    if (index2d > TilesAcross * TilesDown)
                        index2d = -1;
                    Obsarix.Lib.Imaging.Jpeg2K.Tiles(ref j2kImg, Convert.ToInt32(index1d), Convert.ToInt32(index2d), true);
                }

                var offsetX = Convert.ToInt32(Math.Round((double)tl.X * TileWidth));
                var offsetY = Convert.ToInt32(Math.Round((double)tl.Y * TileHeight));
                var src = Imaging.Jpeg2K.DecodeTiles(ref j2kImg, WsiTypes.Jpeg2000_Opj_Dec);
                try
                {
                    // The source rectangle is measured from the top-left selected tile and scaled
                    // by fct; continuing the example at zoom 0.25 it starts at (1000 - 512) * 0.25
                    // = 122 and is 150 wide, and it is copied onto the whole output bitmap.
                    Imaging.FasterBitmaps.Copy(src, new Rectangle(Convert.ToInt32((x - offsetX) * fct), Convert.ToInt32((y - offsetY) * fct), (int)(width * fct), (int)(height * fct)),
                    bmpData, new Rectangle(0, 0, bmpData.Width, bmpData.Height));
                }
                finally
                {
                    if (src != null) src.Dispose();
                }

                res.UnlockBits(bmpData);

                return await Task.FromResult(res);
            }
            finally
            {
                Obsarix.Lib.Imaging.Jpeg2K.CloseFile(ref j2kImg);
            }
        }

        /// <summary>
        /// Layout: the UTF-8 format name with no length prefix, then Width, Height,
        /// TotalResolutions, TilesAcross, TilesDown, TileWidth, TileHeight and PhysicalSize through
        /// the BinaryWriter, then the file's first bytes.
        /// </summary>
        internal override byte[] GetDescription()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (var bw = new BinaryWriter(ms))
                {
                    // file format
                    byte[] b = System.Text.Encoding.UTF8.GetBytes(FileFormat);
                    ms.Write(b, 0, b.Length);

                    // image info
                    bw.Write(Width);
                    bw.Write(Height);
                    bw.Write(TotalResolutions);
                    bw.Write(TilesAcross);
                    bw.Write(TilesDown);
                    bw.Write(TileWidth);
                    bw.Write(TileHeight);
                    bw.Write(PhysicalSize);

                    using (var r = Accessor.OpenRead(Accessor.Filename))
                    {
                        // read a chunk (if the file's header is bigger than 1024 bytes,
                        // we don't care; it will just be cut off
                        b = new byte[1024];
                        // Only the cnt bytes actually read are appended, so a file shorter than
                        // 1024 bytes adds just its own length.
                        var cnt = r.Read(b, 0, b.Length);
                        ms.Write(b, 0, cnt);
                    }

                    return ms.ToArray();
                }
            }
        }

        protected override void Dispose(bool freeManagedObjects)
        {
        }
    }
}
