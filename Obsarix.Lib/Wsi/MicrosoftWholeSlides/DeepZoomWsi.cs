/*
 * Reads a Deep Zoom image: an XML descriptor giving full size, tile size, tile overlap and tile
 * file format, with tiles stored beside it as <name>_files/<level>/<column>_<row>.<format>. The
 * constructor parses the descriptor, takes pixel spacing from an optional <name>.mpp.xml sidecar,
 * derives the number of the full-resolution pyramid level, and builds one frame, layer and colour
 * channel. ReadRegion then picks a level from the requested scale, loads each tile covering the
 * region and draws it into a new bitmap. GetDescription reuses the same path rule to read the
 * first full-resolution tile.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Obsarix.Lib.IO;

namespace Obsarix.Lib.Wsi.MicrosoftWholeSlides
{
    public class DeepZoomWsi : WholeSlideImage
    {
        /// <summary>
        /// Tile step in level pixels, from the TileSize attribute; tile origins are multiples of
        /// it.
        /// </summary>
        private long tileSize;
        /// <summary>
        /// Pixels each tile repeats of its left and top neighbours, from the Overlap attribute.
        /// </summary>
        private long tileOverlap;
        /// <summary>
        /// Tile file extension, from the Format attribute; it is also stored as Compression and
        /// used in tile paths.
        /// </summary>
        private string imageFormat;
        /// <summary>
        /// Number of the level that holds full resolution; each lower level halves the size.
        /// </summary>
        private int maximumPyramidLevel;

        public DeepZoomWsi(StreamAccessor accessor) : base(accessor)
        {
            // A missing descriptor is reported as an unrecognised format.
            if (!accessor.FileExists(Accessor.Filename))
            {
                throw new UnrecognizedFormatException(Accessor.Filename);
            }

            using (var stream = accessor.OpenRead(accessor.Filename))
            {
                var doc = XElement.Load(stream);
                // Size is looked up as a direct child of the root in the root's default namespace
                // and supplies Width and Height, while TileSize, Overlap and Format are attributes
                // of the root itself.
                var sizeElement = doc.Elements(doc.GetDefaultNamespace() + "Size").FirstOrDefault();
                Width = System.Convert.ToInt64(sizeElement.Attribute("Width").Value);
                Height = System.Convert.ToInt64(sizeElement.Attribute("Height").Value);
                tileSize = System.Convert.ToInt64(doc.Attribute("TileSize").Value);
                tileOverlap = System.Convert.ToInt64(doc.Attribute("Overlap").Value);
                imageFormat = doc.Attribute("Format").Value;
            }

            // The sidecar is optional and named after the descriptor, so slide.dzi gives
            // slide.mpp.xml in the same folder; without it the pixel sizes are not set here.
            var filenameMPP = Path.Combine(Path.GetDirectoryName(Accessor.Filename), Path.GetFileNameWithoutExtension(Accessor.Filename) + ".mpp.xml");
            if (accessor.FileExists(filenameMPP))
            {
                using (var stream = accessor.OpenRead(filenameMPP))
                {
                    var doc = XDocument.Load(stream);
                    var ns = doc.Root.GetDefaultNamespace();
                    // Each axis comes from the first Parameter whose Name is exactly the axis
                    // text; a Parameter with no Value gives 1, and the invariant culture makes a
                    // dot the decimal separator.
                    var parameterElement = doc.Descendants(ns + "Parameter").FirstOrDefault(m => m.Element(ns + "Name").Value == "Microns per pixel X");
                    if (parameterElement != null)
                    {
                        MicrometresPerPixelX = double.Parse(parameterElement.Descendants(ns + "Value").FirstOrDefault()?.Value ?? "1", System.Globalization.CultureInfo.InvariantCulture);
                    }
                    parameterElement = doc.Descendants(ns + "Parameter").FirstOrDefault(m => m.Element(ns + "Name").Value == "Microns per pixel Y");
                    if (parameterElement != null)
                    {
                        MicrometresPerPixelY = double.Parse(parameterElement.Descendants(ns + "Value").FirstOrDefault()?.Value ?? "1", System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }

            // The full-resolution level is the number of halvings down to one pixel: a 3000 × 2000
            // image gives ceil(log2 3000) = ceil(11.55) = 12.
            maximumPyramidLevel = (int)System.Math.Ceiling(System.Math.Log(System.Math.Max(Width, Height), 2));

            BackgroundColor = Color.White;

            // One time frame with one full-size layer and a single colour channel is exposed, and
            // Compression carries the tile format.
            TimeFrames = new List<TimeFrame> { new TimeFrame(this, 0) };
            var imageLayer = new ImageLayer(0, TimeFrames[0], Width, Height) { LayerID = 0 };
            TimeFrames[0].Layers.Add(imageLayer);
            var channel = new Channel { Name = "Color", Color = unchecked((int)0xFFFFFFFF) };
            imageLayer.Channels.Add(channel);

            FileFormat = "MICROSOFT_DEEPZOOM";
            Compression = imageFormat;
        }

        public override string[] GetFileNames()
        {
            // The .dzc collection name comes first and the sidecar name last, around the base
            // list; both are built whether or not the files exist.
            var result = new List<string> { Path.Combine(Path.GetDirectoryName(Accessor.Filename), Path.GetFileNameWithoutExtension(Accessor.Filename) + ".dzc") };
            result.AddRange(base.GetFileNames());
            result.Add(Path.Combine(Path.GetDirectoryName(Accessor.Filename), Path.GetFileNameWithoutExtension(Accessor.Filename) + ".mpp.xml"));

            return result.ToArray();
        }

        internal override async Task<Bitmap> ReadRegion(int frame, int layer, ChannelRenderOption[] channels, long x, long y, long width, long height, double scale)
        {
            // Picks the coarsest level that still has at least the requested resolution; scale
            // 0.25 on that 3000-pixel image gives level 10, and zoom then becomes 4
            // full-resolution pixels per tile pixel; a scale above 1 takes the full-resolution level.
            var pyramidLevel = System.Math.Min(maximumPyramidLevel, (int)System.Math.Ceiling(maximumPyramidLevel - System.Math.Log(1 / scale, 2)));
            var zoom = System.Math.Pow(2, maximumPyramidLevel - pyramidLevel); // Zoom level in the current image

            // Tile indices are found by converting full-resolution coordinates to level pixels
            // (divide by zoom) and then to tiles (divide by tileSize).
            var tileTopLeft = new System.Drawing.Point(System.Convert.ToInt32(System.Math.Floor(x / zoom / tileSize)),
                                                        System.Convert.ToInt32(System.Math.Floor(y / zoom / tileSize)));
            // The last covered pixel is x + width - 1; without the -1 an edge that falls exactly on
            // a tile boundary would ask for one extra tile.
            var tileBottomRight = new System.Drawing.Point(System.Convert.ToInt32(System.Math.Floor((x - 1 + width) / zoom / tileSize)),
                                                        System.Convert.ToInt32(System.Math.Floor((y - 1 + height) / zoom / tileSize)));

            // Continuing the example with tileSize 254, x 2032 and width 1016 gives only tile
            // column 2 (2032 / 4 / 254 = 2 and 3047 / 4 / 254 ≈ 2.999), and the output bitmap is
            // ceil(1016 × 0.25) = 254 pixels wide, in premultiplied 32-bit ARGB.
            var bitmap = new Bitmap(System.Convert.ToInt32(System.Math.Ceiling(width * scale)),
                                    System.Convert.ToInt32(System.Math.Ceiling(height * scale)),
                                    PixelFormat.Format32bppPArgb);
            // The pixels stay locked for writing while every tile is drawn into bitmapData, and
            // are unlocked only after both loops finish.
            var bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);

            for (var dx = tileTopLeft.X; dx <= tileBottomRight.X; ++dx)
            {
                for (var dy = tileTopLeft.Y; dy <= tileBottomRight.Y; ++dy)
                {
                    // Tile paths are relative to the descriptor's folder, with the column before
                    // the row in the name and the format text kept in Compression as extension.
                    var tileFilename = string.Format("{0}_files/{1}/{2}_{3}.{4}", Path.GetFileNameWithoutExtension(Accessor.Filename), pyramidLevel, dx, dy, Compression);
                    var tileFilenameAbsolute = Path.Combine(Path.GetDirectoryName(Accessor.Filename), tileFilename);

                    using (var stream = Accessor.OpenRead(tileFilenameAbsolute))
                    using (var tileBitmap = (Bitmap)Image.FromStream(stream))
                    {
                        // Each tile is placed at its full-resolution origin, less the overlap it
                        // repeats of its left and top neighbours, shifted by the region origin and
                        // scaled; scale * zoom is 1 when the level exactly matches the request,
                        // otherwise the tile is stretched up to twice its size.
                        Imaging.FasterBitmaps.Copy(tileBitmap, bitmapData, System.Convert.ToSingle(((dx * tileSize - (dx > 0 ? tileOverlap : 0)) * zoom - x) * scale),
                                                                  System.Convert.ToSingle(((dy * tileSize - (dy > 0 ? tileOverlap : 0)) * zoom - y) * scale),
                                                                  System.Convert.ToSingle(tileBitmap.Width * (scale * zoom)),
                                                                  System.Convert.ToSingle(tileBitmap.Height * (scale * zoom)), false);
                    }
                }
            }

            // The bitmap must be unlocked before it is handed out; the returned task is already
            // complete.
            bitmap.UnlockBits(bitmapData);
            return await Task.FromResult(bitmap);
        }

        /// <summary>
        /// Builds a byte description from the format name, Width, Height, tileSize and
        /// PhysicalSize, then up to the first 1024 bytes of the tile at column 0, row 0 of the
        /// full-resolution level; only the bytes actually read are appended.
        /// </summary>
        internal override byte[] GetDescription()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                var strBytes = System.Text.Encoding.UTF8.GetBytes(FileFormat);
                ms.Write(strBytes, 0, strBytes.Length);

                writer.Write(Width);
                writer.Write(Height);
                writer.Write(tileSize);
                writer.Write(PhysicalSize);

                var tileFilename = string.Format("{0}_files/{1}/0_0.{2}", Path.GetFileNameWithoutExtension(Accessor.Filename), maximumPyramidLevel, Compression);
                var tileFilenameAbsolute = Path.Combine(Path.GetDirectoryName(Accessor.Filename), tileFilename);

                using (var fileStream = Accessor.OpenRead(tileFilenameAbsolute))
                {
                    var tileBytes = new byte[1024];
                    var tileRead = fileStream.Read(tileBytes, 0, tileBytes.Length);
                    ms.Write(tileBytes, 0, tileRead);
                }

                return ms.ToArray();
            }
        }

        protected override void Dispose(bool freeManagedObjects)
        {
        }
    }
}
