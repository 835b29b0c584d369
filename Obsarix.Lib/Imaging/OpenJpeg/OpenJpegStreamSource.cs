using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using Obsarix.Lib.Imaging;
using static Obsarix.Lib.Imaging.OpenJpeg.Interop;
using Obsarix.Lib.Wsi;

namespace Obsarix.Lib.Imaging.OpenJpeg
{
    /// <summary>
    /// Decodes a JPEG 2000 codestream or JP2 file through OpenJPEG. The decoder is given a window
    /// of a stream that starts at startOffset and is length bytes long; every read, skip and seek is
    /// kept inside that window.
    /// </summary>
    internal class OpenJpegStreamSource
    {
        private Stream source;
        private long startOffset;
        private long length;
        private CodecFormat codecFormat;
        private WsiColorSpace colorSpace;

        // The native stream and codec keep only pointers to these delegates, so they live as long
        // as this object.
        private StreamReadCallback readCallback;
        private StreamSkipCallback skipCallback;
        private StreamSeekCallback seekCallback;
        private MessageCallback errorCallback;
        private MessageCallback warningCallback;
        private string lastError;


        public OpenJpegStreamSource(Stream stream, CodecFormat codecFormat, WsiColorSpace colorSpace) {
            source = stream;
            startOffset = 0L;
            length = source.Length;
            this.codecFormat = codecFormat;
            this.colorSpace = colorSpace;
            readCallback = ReadLong;
            skipCallback = Skip;
            seekCallback = Seek;
            errorCallback = OnError;
            warningCallback = (message, userData) => { };
        }

        /// <summary>
        /// The codec of a file by its first bytes: a JP2 signature box, or else a bare codestream.
        /// </summary>
        public static CodecFormat DetectCodec(Stream stream)
        {
            var head = new byte[12];
            var position = stream.Position;
            int read = stream.Read(head, 0, head.Length);
            stream.Position = position;
            return read == 12 && Encoding.ASCII.GetString(head, 4, 4) == "jP  " ? CodecFormat.Jp2 : CodecFormat.J2k;
        }

        /// <summary>
        /// The window starts at the stream's current position, so the caller positions the stream
        /// before constructing this.
        /// </summary>
        public OpenJpegStreamSource(Stream stream, CodecFormat codecFormat, WsiColorSpace colorSpace, long length)
            : this(stream, codecFormat, colorSpace) {
            startOffset = source.Position;
            this.length = length;
        }
        private static T Clamp<T>(T value, T min, T max) where T: IComparable<T> {
            if (value.CompareTo(min) < 0) {
                return min;
            }
            if (value.CompareTo(max) > 0) {
                return max;
            }
            return value;
        }
        /// <summary>
        /// An exception cannot pass through the native decoder, so the message is kept and thrown
        /// once the failed call returns.
        /// </summary>
        private void OnError([MarshalAs(UnmanagedType.LPStr)] StringBuilder message, IntPtr userData) {
            lastError = message.ToString();
        }

        private long Skip(long count, IntPtr userData) {
            var startPosition = source.Position;
            // The target is clamped to the window, so an overlong skip stops at the window's end.
            // A skip of 0 returns 0.
            source.Seek(Clamp<long>(source.Position + count, startOffset, startOffset + length), SeekOrigin.Begin);
            // A nonzero skip that could not move signals -1 rather than 0.
            if (count != 0 && source.Position == startPosition) {
                return -1L;
            }
            return source.Position - startPosition;
        }
        private int Seek(long offset, IntPtr userData) {
            offset += startOffset;
            // Offsets are relative to the window. Seeking exactly to its end is allowed.
            if (offset < startOffset || offset > startOffset + length) {
                return 0;
            }
            source.Seek(offset, SeekOrigin.Begin);
            return 1;
        }

        private int Read(IntPtr buffer, int count, IntPtr userData) {
            return Convert.ToInt32(ReadLong(buffer, count, userData));
        }

        private long ReadLong(IntPtr buffer, int count, IntPtr userData) {
            // Asking for 100 bytes with 40 left in the window yields 40; with 0 left it returns
            // -1.
            var nbytes = Math.Min(count, length + startOffset - source.Position);
            if (nbytes <= 0) {
                return -1;
            }

            var readBytes = new byte[nbytes];

            // A short read is repeated; a stream that ends early gives what it has (an exception
            // must not cross the native decoder).
            nbytes = source.ReadAtLeast(readBytes, readBytes.Length, false);
            Marshal.Copy(readBytes, 0, buffer, (int)nbytes);
            return nbytes > 0 ? nbytes : -1;
        }

        /// <summary>
        /// Opens the native stream and codec, reads the header and runs the action; the image,
        /// codec and stream are destroyed afterwards.
        /// </summary>
        private unsafe T Run<T>(Func<IntPtr, IntPtr, IntPtr, T> action) {
            source.Seek(startOffset, SeekOrigin.Begin);
            lastError = null;
            var stream = StreamCreate(1024 * 1024, 1);
            var codec = IntPtr.Zero;
            Interop.Image* image = null;
            try {
                StreamSetReadFunction(stream, readCallback);
                StreamSetSkipFunction(stream, skipCallback);
                StreamSetSeekFunction(stream, seekCallback);
                StreamSetUserDataLength(stream, (ulong)length);
                codec = CreateDecompress(codecFormat);
                SetErrorHandler(codec, errorCallback, IntPtr.Zero);
                SetWarningHandler(codec, warningCallback, IntPtr.Zero);
                DecompressParameters parameters;
                SetDefaultDecoderParameters(&parameters);
                if (SetupDecoder(codec, &parameters) == 0 || ReadHeader(stream, codec, &image) == 0) {
                    throw new WsiException(lastError ?? "Cannot read the JPEG 2000 header");
                }
                return action(codec, stream, (IntPtr)image);
            }
            finally {
                if (image != null) {
                    ImageDestroy(image);
                }
                if (codec != IntPtr.Zero) {
                    DestroyCodec(codec);
                }
                StreamDestroy(stream);
            }
        }

        /// <summary>
        /// The image's size and its number of resolution levels.
        /// </summary>
        public unsafe void GetImageDimensions(out int width, out int height, out int levels) {
            var (w, h, l) = Run((codec, stream, imagePointer) => {
                var image = (Interop.Image*)imagePointer;
                var info = GetCodestreamInfo(codec);
                int resolutions = (int)info->DefaultTile.ComponentInfo->ResolutionCount;
                DestroyCodestreamInfo(ref info);
                return ((int)(image->X1 - image->X0), (int)(image->Y1 - image->Y0), resolutions);
            });
            width = w;
            height = h;
            levels = l;
        }

        /// <summary>
        /// The tile grid: tile size and the number of tiles across and down.
        /// </summary>
        public unsafe (int tileWidth, int tileHeight, int tilesAcross, int tilesDown) GetTileGrid() {
            return Run((codec, stream, imagePointer) => {
                var info = GetCodestreamInfo(codec);
                var grid = ((int)info->TileWidth, (int)info->TileHeight, (int)info->TilesAcross, (int)info->TilesDown);
                DestroyCodestreamInfo(ref info);
                return grid;
            });
        }

        /// <summary>
        /// Decodes the full-resolution region (x, y, width, height) at reduction level reduce and
        /// hands the decoded image to the converter.
        /// </summary>
        private unsafe T DecodeRegion<T>(int x, int y, int width, int height, uint reduce, Func<IntPtr, T> convert) {
            return Run((codec, stream, imagePointer) => {
                var image = (Interop.Image*)imagePointer;
                if (SetDecodedResolutionFactor(codec, reduce) == 0 ||
                    SetDecodeArea(codec, image, (int)image->X0 + x, (int)image->Y0 + y, (int)image->X0 + x + width, (int)image->Y0 + y + height) == 0 ||
                    Interop.Decode(codec, stream, image) == 0) {
                    throw new WsiException(lastError ?? "Cannot decode the JPEG 2000 image");
                }
                return convert(imagePointer);
            });
        }

        /// <summary>
        /// The region at reduction level reduce as a 32-bit bitmap of the reduced size.
        /// </summary>
        public Bitmap GetRegion(int x, int y, int width, int height, uint reduce) {
            return DecodeRegion(x, y, width, height, reduce, ToBitmap);
        }

        public System.Drawing.Image Decode(int x, int y, int width, int height, int reduce) {
            return GetRegion(x, y, width, height, (uint)reduce);
        }

        /// <summary>
        /// The first component's samples of the region as 16-bit little-endian values; signed
        /// samples are shifted into the unsigned range when unsigned is set.
        /// </summary>
        public unsafe byte[] Decode(int x, int y, int width, int height, int reduce, bool unsigned) {
            return DecodeRegion(x, y, width, height, (uint)reduce, imagePointer => {
                var component = ((Interop.Image*)imagePointer)->Components[0];
                int offset = component.Signed != 0 && unsigned ? 1 << ((int)component.Precision - 1) : 0;
                var result = new byte[component.Width * component.Height * 2];
                for (long i = 0; i < component.Width * component.Height; i++) {
                    var value = (ushort)(component.Data[i] + offset);
                    result[2 * i] = (byte)value;
                    result[2 * i + 1] = (byte)(value >> 8);
                }
                return result;
            });
        }

        /// <summary>
        /// Brings each sample to 8 bits and turns one or two components into grey, three or more
        /// into RGB, converting YCbCr (sYCC) to RGB when the image or the caller says so.
        /// </summary>
        private unsafe Bitmap ToBitmap(IntPtr imagePointer) {
            var image = (Interop.Image*)imagePointer;
            var components = image->Components;
            int count = (int)image->ComponentCount;
            int width = (int)components[0].Width, height = (int)components[0].Height;
            bool color = count >= 3;
            bool ycc = color && (image->ColorSpace == ColorSpace.Sycc || (colorSpace == WsiColorSpace.YCbCr && image->ColorSpace != ColorSpace.Srgb));

            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            var samples = new int[3];
            for (int py = 0; py < height; py++) {
                var row = (byte*)data.Scan0 + (long)py * data.Stride;
                for (int px = 0; px < width; px++) {
                    for (int c = 0; c < (color ? 3 : 1); c++) {
                        var component = components[c];
                        // subsampled components are read at their own, smaller size
                        long sx = Math.Min(component.Width - 1, (long)px * component.Width / width);
                        long sy = Math.Min(component.Height - 1, (long)py * component.Height / height);
                        int value = component.Data[sy * component.Width + sx];
                        int precision = (int)component.Precision;
                        if (component.Signed != 0) {
                            value += 1 << (precision - 1);
                        }
                        samples[c] = precision > 8 ? value >> (precision - 8) : value << (8 - precision);
                    }
                    int r = samples[0], g = color ? samples[1] : r, b = color ? samples[2] : r;
                    if (ycc) {
                        double yy = samples[0], cb = samples[1] - 128, cr = samples[2] - 128;
                        r = (int)Math.Round(yy + 1.402 * cr);
                        g = (int)Math.Round(yy - 0.344136 * cb - 0.714136 * cr);
                        b = (int)Math.Round(yy + 1.772 * cb);
                    }
                    row[px * 4] = (byte)Clamp(b, 0, 255);
                    row[px * 4 + 1] = (byte)Clamp(g, 0, 255);
                    row[px * 4 + 2] = (byte)Clamp(r, 0, 255);
                    row[px * 4 + 3] = 255;
                }
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }
    }
}
