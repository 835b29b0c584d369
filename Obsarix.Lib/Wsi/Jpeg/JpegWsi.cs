using Obsarix.Lib.Imaging.JpegLossless;
using Obsarix.Lib.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Obsarix.Lib.Wsi.Jpeg
{
    /// <summary>
    /// Opens an ordinary JPEG as one layer, falling back to the lossless decoder when the standard
    /// JPEG header cannot be read.
    /// </summary>
    public class JpegWsi : WholeSlideImage
    {
        private bool useLosslessDecoder;

        /// <summary>
        /// preloadJpegFile also sets useLosslessDecoder, so it has to run before any tile is
        /// requested.
        /// </summary>
        public JpegWsi(IO.StreamAccessor accessor) : base(accessor)
        {
            this.BackgroundColor = Color.White;

            // preload the Jpeg-image so we know its dimensions
            long w, h;
            this.preloadJpegFile(out w, out h);

            Width = w;
            Height = h;

            if (Width <= 0 || Height <= 0)
            {
                this.Dispose();
                throw new InvalidDimensionsException();
            }

            this.TimeFrames = new List<TimeFrame>();
            var t = new TimeFrame(this, 0);
            this.TimeFrames.Add(t);
            var layer = new ImageLayer(0, t, Width, Height);
            layer.LayerID = 0;
            t.Layers.Add(layer);
            var ch = new Channel();
            ch.Name = "Image Layer";
            ch.Color = Color.White.ToArgb() | (255 << 24);
            layer.Channels.Add(ch);

            this.MicrometresPerPixelX = 0;
            this.MicrometresPerPixelY = 0;
            this.FileFormat = WsiTypes.Jpeg_Classic;
            this.Compression = WsiTypes.Jpeg_Classic;
        }

        /// <summary>
        /// The decode runs on the thread pool because both decoders block while reading the file.
        /// </summary>
        internal override async Task<Bitmap> ReadRegion(int timeframe, int layer, ChannelRenderOption[] channelRenderOptions, long x, long y, long width, long height, double zoom)
        {
            var res = await Task.Run(() =>
            {
                var bmp = new Bitmap(Convert.ToInt32(Math.Round(width * zoom)), Convert.ToInt32(Math.Round(height * zoom)), System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                var bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, bmp.PixelFormat);
                // The bitmap from GetTileAsBitmap already has the zoomed size, so it is copied at
                // the origin without scaling.
                using (var tile = GetTileAsBitmap((int)x, (int)y, (int)width, (int)height, zoom))
                {
                    Imaging.FasterBitmaps.Copy(tile, bd, 0, 0);
                }
                bmp.UnlockBits(bd);
                return bmp;
            });
            return res;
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

        protected override void Dispose(bool freeManagedObjects)
        {
            
        }

        /// <summary>
        /// Nearest-neighbour sampling: each output pixel takes the source pixel at x + i/zoom, y +
        /// j/zoom, clamped to the image's last row and column.
        /// </summary>
        private unsafe Bitmap GetTileAsBitmap(int x, int y, int width, int height, double zoom)
        {
            if (this.useLosslessDecoder)
            {
                return getLosslessTile(x, y, width, height, zoom);
            }

            // we may have to take a scaled imge
            int effectiveWidth = Convert.ToInt32(Math.Round(width * zoom));
            int effectiveHeigth = Convert.ToInt32(Math.Round(height * zoom));

            //Create decompression object. Must be destroyed at the end of the using statement. It frees unmanaged resources of the object.
            var maxX = Convert.ToInt32((Width - 1) * 3);//address from the left of the image of the last available pixel on the horizontal line y
            var maxY = Convert.ToInt32(Height - 1);//coordinate y of the last pixel that can be requested
            Bitmap res = new(effectiveWidth, effectiveHeigth, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            #region Lock the bitmap - gets has pointer to the first scanline of the bitmap
            System.Drawing.Imaging.BitmapData bmpData = res.LockBits(new Rectangle(0, 0, effectiveWidth, effectiveHeigth), System.Drawing.Imaging.ImageLockMode.ReadWrite, res.PixelFormat);
            //Assumption: stride is equal to [length of a pixel array to encode it in bytes] * [width of the bitmap]
            byte* bmpPtr = (byte*)bmpData.Scan0.ToPointer();
            #endregion
            #region Open the file from disk
            using (Stream stream = Accessor.OpenRead(this.Accessor.Filename))//using statement causes Dispose() to be called on the stream object. This closes the stream and releases all system resources.
            {
                var dinfo = new BitMiracle.LibJpeg.Classic.jpeg_decompress_struct(new BitMiracle.LibJpeg.Classic.jpeg_error_mgr());
                dinfo.jpeg_stdio_src(stream);

                dinfo.jpeg_read_header(true);
                dinfo.Out_color_space = BitMiracle.LibJpeg.Classic.J_COLOR_SPACE.JCS_RGB;
                // The DCT and dither settings are assigned twice; the later assignments are the
                // ones in effect.
                dinfo.Dct_method = BitMiracle.LibJpeg.Classic.J_DCT_METHOD.JDCT_IFAST;
                dinfo.Dither_mode = BitMiracle.LibJpeg.Classic.J_DITHER_MODE.JDITHER_NONE;//do not use dithering, because it destroys the actual image
                dinfo.Two_pass_quantize = false;//one pass is sufficient and faster; same exact colours like in the original image
                dinfo.Dither_mode = BitMiracle.LibJpeg.Classic.J_DITHER_MODE.JDITHER_ORDERED;//other values simply produce no dithering (JDITHER_NONE /JDITHER_FS)
                dinfo.Dct_method = BitMiracle.LibJpeg.Classic.J_DCT_METHOD.JDCT_IFAST;//because we are using a lossy compression, a fast Inverse Discrete Cosine Transform is OK.

                dinfo.Do_fancy_upsampling = false;//by default true. Fancy processing for the chroma components happens here. 

                // Holds one decoded row of three bytes per pixel, as the column offsets below
                // assume.
                byte[][] scanLines = new byte[1][] { new byte[dinfo.Image_width * 3] };
                dinfo.jpeg_start_decompress();
                // Scanlines can only be read forward, so the loop reads from the top of the image
                // and skips rows until it reaches the next one needed.
                int currentY = -1;
                for (int j = 0; j < effectiveHeigth; j++)
                {
                    int lineIndex = Math.Min(y + Convert.ToInt32(j / zoom), maxY);//index to next target row of the Jpeg image
                    while (currentY < lineIndex)
                    {
                        // Keeps reading until the row at lineIndex is the one held in scanLines;
                        // with zoom below 1 several rows are skipped for each output row.
                        currentY = currentY + dinfo.jpeg_read_scanlines(scanLines, 1);
                    }
                    for (int i = 0; i < effectiveWidth; i++)
                    {
                        // Clamping keeps the + 2 below within the scanline for columns that fall
                        // past the right edge.
                        int colIndex = Math.Min((x + Convert.ToInt32(i / zoom)) * 3, maxX);
                        int pixPtr = j * bmpData.Stride + i * 4;//pixel pointer address within bitmap
                        //YCbCr to RGB conversion is done automatically by BitMiracle (the .Out_color_space property is set to JCS.RGB).
                        *(bmpPtr + pixPtr) = scanLines[0][colIndex + 2];
                        *(bmpPtr + pixPtr + 1) = scanLines[0][colIndex + 1];
                        *(bmpPtr + pixPtr + 2) = scanLines[0][colIndex + 0];
                        *(bmpPtr + pixPtr + 3) = 255;
                    }
                }

                // Aborts rather than finishing, because the rows below the region are never read.
                dinfo.jpeg_abort_decompress();
            }
            #endregion

            //unlock the memory again
            res.UnlockBits(bmpData);

            return res;
        }
        /// <summary>
        /// Decodes the whole image on every call, then scales the requested rectangle into the
        /// zoomed output.
        /// </summary>
        private Bitmap getLosslessTile(int x, int y, int width, int height, double zoom)
        {
            // this approach is based upon the lossless Jpeg-decoder -- which can be insanely slow at times

            int effectiveWidth = Convert.ToInt32(Math.Round(width * zoom));
            int effectiveHeigth = Convert.ToInt32(Math.Round(height * zoom));

            var res = new Bitmap(effectiveWidth, effectiveHeigth, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

            using (var stream = Accessor.OpenRead(this.Accessor.Filename))
            {
                var decoder = new JpegLSDecoder(stream);

                using (var bmp = decoder.DecodeToBitmap())
                {
                    var bd = res.LockBits(new Rectangle(0, 0, effectiveWidth, effectiveHeigth), System.Drawing.Imaging.ImageLockMode.ReadWrite, res.PixelFormat);
                    Imaging.FasterBitmaps.Copy(bmp, new Rectangle(x, y, width, height), bd, new Rectangle(0, 0, effectiveWidth, effectiveHeigth));
                    res.UnlockBits(bd);
                }
            }

            return res;
        }

        /// <summary>
        /// Preload the Jpeg image to make sure it contains relevant data (eg dimensions)
        /// </summary>
        /// <returns>Dimensions of jpeg image</returns>
        private void preloadJpegFile(out long w, out long h)
        {
            // The outputs stay zero if both decoders fail to produce a bitmap, and the constructor
            // then throws InvalidDimensionsException.
            w = h = 0;
            BitMiracle.LibJpeg.Classic.jpeg_decompress_struct? dinfo = null;
            using (Stream stream = Accessor.OpenRead(this.Accessor.Filename))//using statement causes Dispose() to be called on the stream object. This closes the stream and releases all system resources.
            {
                //preload the jpeg image to make sure it contains relevant data (eg dimensions)
                try
                {
                    dinfo = new BitMiracle.LibJpeg.Classic.jpeg_decompress_struct(new BitMiracle.LibJpeg.Classic.jpeg_error_mgr());
                    dinfo.jpeg_stdio_src(stream);
                    dinfo.jpeg_read_header(true);
                    w = dinfo.Image_width;
                    h = dinfo.Image_height;
                    dinfo.jpeg_abort();
                }
                catch (Exception)
                {
                    stream.Seek(0, SeekOrigin.Begin);
                    var decoder = new JpegLSDecoder(stream);
                    using (var bmp = decoder.DecodeToBitmap())
                    {
                        w = bmp.Width;
                        h = bmp.Height;
                        this.useLosslessDecoder = true;
                    }


                }
                finally
                {
                    dinfo?.jpeg_abort();
                    dinfo = null;
                }
            }
        }

    }

}
