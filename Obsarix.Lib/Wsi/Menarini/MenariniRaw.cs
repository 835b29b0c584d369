/*
 * Reads a slide stored as a grid of raw RGB tile files described by an INI file. The constructor
 * parses the layout section into grid size, tile size, overlap, zoom and an optional
 * magnification. It then derives the full image size and builds one time frame with one layer and
 * one white channel. ReadRegion finds the tiles that cover the request, loads each tile file,
 * rotates it, and copies it scaled into a bitmap cleared to the background colour. Tile file names
 * come from per-tile sections indexed row-major and resolved beside the descriptor. GetDescription
 * fingerprints the slide with the centre tile's leading bytes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Obsarix.Lib;
using Obsarix.Lib.IO;

namespace Obsarix.Lib.Wsi.Menarini
{
    public class MenariniRaw: WholeSlideImage
    {

        #region Fields

        /// <summary>
        /// Grid counts and tile size come from the layout section. Neighbouring tiles share Overlap
        /// pixels, so tile origins step by TileWidth - Overlap horizontally and TileHeight -
        /// Overlap vertically.
        /// </summary>
        private int m_rows; private int Rows { get => m_rows; set => m_rows = value; }
        private int m_columns; private int Columns { get => m_columns; set => m_columns = value; }
        private int m_tileWidth; private int TileWidth { get => m_tileWidth; set => m_tileWidth = value; }
        private int m_tileHeight; private int TileHeight { get => m_tileHeight; set => m_tileHeight = value; }
        /// <summary>
        /// Maps section name to key to value, as returned by IniFiles.ReadIni. It is kept for the
        /// tile name lookups in ReadRegion, GetFileNames and GetDescription.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> m_sectionValues; private Dictionary<string, Dictionary<string, string>> SectionValues { get => m_sectionValues; set => m_sectionValues = value; }
        private int m_overlap; private int Overlap { get => m_overlap; set => m_overlap = value; }
        private int m_zoom; private int Zoom { get => m_zoom; set => m_zoom = value; }

        #endregion

        #region Constructors

        public MenariniRaw(StreamAccessor accessor) : base(accessor)
        {
            this.BackgroundColor = Color.White;

            // A missing descriptor fails with UnrecognizedFormatException before any parsing.
            if (!Accessor.FileExists(Accessor.Filename))
                throw new UnrecognizedFormatException(Accessor.Filename);

            using (Stream _stream = accessor.OpenRead(Accessor.Filename))
            {
                SectionValues = IniFiles.ReadIni(_stream);
            }

            // Pixel size stays 0 unless a positive magnification is present below.
            this.MicrometresPerPixelX = 0.0;
            this.MicrometresPerPixelY = 0.0;

            // A missing layout key or an unparsable number among the required values becomes a
            // WsiException. The magnification key alone is optional.
            try
            {
                this.Columns = int.Parse(this.SectionValues[Defines.LayoutCharacteristics][Defines.TileLayout_NTiles1]);
                this.Rows = int.Parse(this.SectionValues[Defines.LayoutCharacteristics][Defines.TileLayout_NTiles2]);
                this.TileWidth = int.Parse(this.SectionValues[Defines.LayoutCharacteristics][Defines.ImageWidth]);
                this.TileHeight = int.Parse(this.SectionValues[Defines.LayoutCharacteristics][Defines.ImageHeight]);
                this.Overlap = int.Parse(this.SectionValues[Defines.LayoutCharacteristics][Defines.Overlap]);
                this.Zoom = int.Parse(this.SectionValues[Defines.LayoutCharacteristics][Defines.Zoom]);

                string magnificationKey = Defines.ObjectiveMagnification;
                if (this.SectionValues[Defines.LayoutCharacteristics].ContainsKey(magnificationKey))
                {
                    int magnification = int.Parse(this.SectionValues[Defines.LayoutCharacteristics][magnificationKey]);
                    if (magnification > 0)
                    {
                        // Example: magnification 20 gives 20 * -0.0125 + 0.75 = 0.5; magnification
                        // 40 gives 0.25.
                        this.MicrometresPerPixelX = (magnification * -0.0125) + 0.75;
                        this.MicrometresPerPixelY = (magnification * -0.0125) + 0.75;
                    }
                }
            }
            catch
            {
                throw new WsiException(Strings.CouldNotFindChapter);
            }

            // Every tile but the last adds one step, and the last adds a full tile. Example: tiles
            // 2048 wide, overlap 32, 10 columns give 2016 * 9 + 2048 = 20192.
            this.Width = ((this.TileWidth - this.Overlap) * (this.Columns - 1)) + this.TileWidth;
            this.Height = ((this.TileHeight - this.Overlap) * (this.Rows - 1)) + this.TileHeight;

            // A non-positive size disposes the instance and throws instead of building layers.
            if (this.Width <= 0 || this.Height <= 0)
            {
                this.Dispose();
                throw new InvalidDimensionsException();                
            }

            this.TimeFrames = new List<TimeFrame>();
            TimeFrame _tf = new TimeFrame(this, 0);
            this.TimeFrames.Add(_tf);

            // The image has a single layer with ID 0 and a single default white channel.
            ImageLayer _il = new ImageLayer(0, _tf, this.Width, this.Height);
            _il.LayerID = 0;
            _tf.Layers.Add(_il);
            Channel _channel = new Channel();
            _channel.Name = Defines.Default_Wet__RGB;
            _channel.Color = Color.White.ToArgb();
            _il.Channels.Add(_channel);

            this.FileFormat = Defines.Format;
            this.Compression = Defines.Tiled;
        }

        public override string[] GetFileNames()
        {
            // the descriptor and every tile it names
            return base.GetFileNames().Concat(Enumerable.Range(0, this.Rows * this.Columns)
                .Select(i => Path.Combine(Path.GetDirectoryName(this.Accessor.Filename), this.SectionValues[string.Format(Defines.IndividualTileSections, i)][Defines.Wet__RGB]))).ToArray();
        }

        internal override async Task<Bitmap> ReadRegion(int timeframe, int layer, ChannelRenderOption[] channels, long x, long y, long w, long h, double scaleFactor)
        {
            // Tile indices come from dividing the first and last requested pixel by the step.
            // Example: step 2016, x = 4000, w = 1000 gives start column 4000 / 2016 = 1 and end
            // column 4999 / 2016 = 2.
            Point _startTile = new Point((int)Math.Floor((double)x / (this.TileWidth - this.Overlap)), (int)Math.Floor((double)y / (this.TileHeight - this.Overlap)));
            Point _endTile = new Point((int)Math.Floor((double)(x - 1 + w) / (this.TileWidth - this.Overlap)), (int)Math.Floor((double)(y - 1 + h) / (this.TileHeight - this.Overlap)));

            // The last tile reaches Overlap pixels past its final step, so pixels in that tail
            // compute an index equal to the count. This clamps it back to the last tile.
            if (_endTile.X == this.Columns) _endTile.X = this.Columns - 1;
            if (_endTile.Y == this.Rows) _endTile.Y = this.Rows - 1;

            // The output is w * scaleFactor by h * scaleFactor, rounded. It stays locked through
            // the whole loop and starts filled with BackgroundColor, so uncovered areas keep that
            // colour.
            Bitmap _return = new Bitmap((int)(Math.Round(w * scaleFactor)), (int)(Math.Round(h * scaleFactor)), PixelFormat.Format32bppPArgb);
            BitmapData _returnData = _return.LockBits(new Rectangle(0, 0, _return.Width, _return.Height), ImageLockMode.WriteOnly, _return.PixelFormat);
            Imaging.FasterBitmaps.Clear(_returnData, this.BackgroundColor);

            for (int col = _startTile.X; col <= _endTile.X; col++)
            {
                for (int row = _startTile.Y; row <= _endTile.Y; row++)
                {
                    // The row-major index matches the numbering of the per-tile sections.
                    int _tileIndex = (row * this.Columns) + col;
                    int _tileX = col * (this.TileWidth - this.Overlap);
                    int _tileY = row * (this.TileHeight - this.Overlap);

                    string filename = this.SectionValues[string.Format(Defines.IndividualTileSections, _tileIndex)][Defines.Wet__RGB];

                    string path = Path.Combine(Path.GetDirectoryName(this.Accessor.Filename), filename);
                    // A tile named in the descriptor but absent on disk is reported as corrupted
                    // data.
                    if (!Accessor.FileExists(path)) throw new WsiException(Strings.DataCorrupted);
                    using (Stream _tileStream = Accessor.OpenRead(path))
                    {
                        byte[] imageData = new byte[_tileStream.Length];
                        _tileStream.Read(imageData, 0, (int)_tileStream.Length);

                        // The bitmap is created TileHeight wide and TileWidth tall. After the
                        // 270-degree rotation it is TileWidth wide and TileHeight tall, which
                        // matches the source rectangles below.
                        using (Bitmap _tile = new Bitmap(this.TileHeight, this.TileWidth, PixelFormat.Format24bppRgb))
                        {
                            BitmapData _data = _tile.LockBits(new Rectangle(0, 0, _tile.Width, _tile.Height), ImageLockMode.WriteOnly, _tile.PixelFormat);
                            // The file's rows have no padding; the bitmap's rows are padded to its stride.
                            int _rowLength = _data.Width * 3;
                            // Copying stops at the bitmap height or when the file has no complete
                            // row left. A short file therefore leaves the remaining rows
                            // unwritten.
                            for (int _row = 0; _row < _data.Height && (_row + 1) * _rowLength <= imageData.Length; _row++)
                                System.Runtime.InteropServices.Marshal.Copy(imageData, _row * _rowLength, _data.Scan0 + _row * _data.Stride, _rowLength);
                            _tile.UnlockBits(_data);

                            _tile.RotateFlip(RotateFlipType.Rotate270FlipNone);

                            // _intersect is the tile's scaled position in the output. _offset is
                            // where copying starts inside a tile that begins before the region.
                            // Example: x = 4000, step 2016: column 1 (origin 2016) has offset 1984
                            // and intersect 0, while column 2 (origin 4032) has offset 0 and
                            // intersect 32 * scaleFactor.
                            Point _intersect = new Point(Convert.ToInt32(Math.Max(0, ((_tileX - x) * scaleFactor))), Convert.ToInt32(Math.Max(0, ((_tileY - y) * scaleFactor))));
                            Point _offset = new Point((int)Math.Max(0, x - _tileX), (int)Math.Max(0, y - _tileY));

                            // Tiles are drawn column by column and row by row, so a later tile
                            // overwrites the overlap strip of an earlier one.
                            Imaging.FasterBitmaps.Copy(_tile, new Rectangle(_offset.X, _offset.Y, (int)(this.TileWidth - _offset.X), (int)(this.TileHeight - _offset.Y)), _returnData, new Rectangle(_intersect.X, _intersect.Y, Convert.ToInt32((this.TileWidth - _offset.X) * scaleFactor), Convert.ToInt32((this.TileHeight - _offset.Y) * scaleFactor)));
                        }
                    }
                }
            }

            // Unlocking must precede the return so the caller gets a usable bitmap.
            // Task.FromResult wraps the synchronous work.
            _return.UnlockBits(_returnData);
            return await Task.FromResult(_return);
        }

        #endregion

        #region Methods
        internal override byte[] GetDescription()
        {
            using (MemoryStream _stream = new MemoryStream())
            {
                using (BinaryWriter _writer = new BinaryWriter(_stream))
                {
                    byte[] _signature = Encoding.UTF8.GetBytes(this.FileFormat);
                    _stream.Write(_signature,0, _signature.Length);
                    _writer.Write(this.Width);
                    _writer.Write(this.Height);
                    _writer.Write(this.PhysicalSize);

                    // Picks the centre tile with integer division. Example: 5 rows and 10 columns
                    // give 2 * 10 + 5 = 25.
                    int _col = this.Rows / 2 * this.Columns + (this.Columns / 2);
                    string _filename = this.SectionValues[string.Format(Defines.IndividualTileSections, _col)][Defines.Wet__RGB];
                    string _path = Path.Combine(Path.GetDirectoryName(this.Accessor.Filename), _filename);

                    if (!Accessor.FileExists(_path))
                        throw new WsiException(Strings.DataCorrupted);

                    using (Stream _tileStream = Accessor.OpenRead(_path))
                    {

                        // Same layout as the signature above, but the trailing bytes are up to
                        // 4096 from the centre tile rather than from the descriptor.
                        _signature = new byte[Math.Min(4096, _tileStream.Length)];
                        _tileStream.Read(_signature, 0, (int)_signature.Length);
                        _stream.Write(_signature, 0, _signature.Length);
                    }

                    return _stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Nothing is released; tile streams are opened and closed inside each read.
        /// </summary>
        protected override void Dispose(bool freeManagedObjects) { }

        #endregion
    }
}
