using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Obsarix.Lib.Imaging.OpenJpeg;

namespace Obsarix.Lib.Imaging
{
    /// <summary>
    /// A JPEG 2000 file on the file system opened by name: its size, resolution levels and tile
    /// grid, a selection of tiles, and the decode of the selected tiles at the chosen resolution.
    /// </summary>
    public static class Jpeg2K
    {
        /// <summary>
        /// The open file. Width and Height are the image's size, and once tiles are selected the
        /// size of the selected tiles; Resolution is the reduction level the decode uses.
        /// </summary>
        public struct J2kImage
        {
            public string Path;
            public int Width;
            public int Height;
            public int Resolutions;
            public int HTiles;
            public int VTiles;
            public int FileType;
            public int Resolution;
            internal int ImageWidth;
            internal int ImageHeight;
            internal int TileWidth;
            internal int TileHeight;
            internal bool[] Selected;
        }

        public static J2kImage OpenFile(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                var codec = OpenJpegStreamSource.DetectCodec(stream);
                var source = new OpenJpegStreamSource(stream, codec, WsiColorSpace.Rgb);
                source.GetImageDimensions(out var width, out var height, out var levels);
                var (tileWidth, tileHeight, across, down) = source.GetTileGrid();
                return new J2kImage
                {
                    Path = path,
                    Width = width,
                    Height = height,
                    ImageWidth = width,
                    ImageHeight = height,
                    Resolutions = levels,
                    TileWidth = tileWidth,
                    TileHeight = tileHeight,
                    HTiles = across,
                    VTiles = down,
                    FileType = (int)codec,
                    Selected = new bool[across * down]
                };
            }
        }

        /// <summary>
        /// Selects (or deselects) the tiles first to last in row order; a last of -1 means up to
        /// the last tile. Width and Height become the size of the selected tiles' bounds.
        /// </summary>
        public static void Tiles(ref J2kImage image, int first, int last, bool select)
        {
            if (last < 0 || last >= image.Selected.Length)
            {
                last = image.Selected.Length - 1;
            }
            for (int i = Math.Max(0, first); i <= last; i++)
            {
                image.Selected[i] = select;
            }
            var bounds = SelectedBounds(image);
            image.Width = bounds.Width;
            image.Height = bounds.Height;
        }

        private static Rectangle SelectedBounds(J2kImage image)
        {
            var tiles = Enumerable.Range(0, image.Selected.Length).Where(i => image.Selected[i]).ToList();
            if (tiles.Count == 0)
            {
                return Rectangle.Empty;
            }
            int left = tiles.Min(i => i % image.HTiles) * image.TileWidth, top = tiles.Min(i => i / image.HTiles) * image.TileHeight;
            int right = Math.Min(image.ImageWidth, (tiles.Max(i => i % image.HTiles) + 1) * image.TileWidth);
            int bottom = Math.Min(image.ImageHeight, (tiles.Max(i => i / image.HTiles) + 1) * image.TileHeight);
            return Rectangle.FromLTRB(left, top, right, bottom);
        }

        /// <summary>
        /// Decodes the bounds of the selected tiles at the handle's Resolution; the bitmap's origin
        /// is the top-left of those bounds, reduced.
        /// </summary>
        public static Bitmap DecodeTiles(ref J2kImage image, string decoder)
        {
            var bounds = SelectedBounds(image);
            if (bounds.IsEmpty)
            {
                return null;
            }
            using (var stream = File.OpenRead(image.Path))
            {
                var source = new OpenJpegStreamSource(stream, (Interop.CodecFormat)image.FileType, WsiColorSpace.Rgb);
                return source.GetRegion(bounds.X, bounds.Y, bounds.Width, bounds.Height, (uint)image.Resolution);
            }
        }

        public static void CloseFile(ref J2kImage image)
        {
            image.Selected = null;
        }
    }
}
