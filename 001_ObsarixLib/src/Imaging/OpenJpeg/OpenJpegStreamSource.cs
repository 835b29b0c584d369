using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using Obsarix.Lib.Imaging;
using Obsarix.Lib.Imaging.OpenJpeg.Interop;
using Obsarix.Lib.Wsi;

namespace Obsarix.Lib.Imaging.OpenJpeg
{
    /// <summary>
    /// Gives the decoder a window of a stream that starts at startOffset and is dlp bytes long.
    /// Every read, skip and seek is kept inside that window.
    /// </summary>
    internal class OpenJpegStreamSource
    {
        private Stream ps;
        private long startOffset;
        private long dlp;
        private ri ms;
        private WsiColorSpace QM;


        public OpenJpegStreamSource(Stream stream, ri parameters, WsiColorSpace colorSpace) {
            ps = stream;
            startOffset = 0L;
            dlp = ps.Length;
            ms = parameters;
            QM = colorSpace;
        }

        /// <summary>
        /// The window starts at the stream's current position, so the caller positions the stream
        /// before constructing this.
        /// </summary>
        public OpenJpegStreamSource(Stream stream, ri parameters, WsiColorSpace colorSpace, long length)
            : this(stream, parameters, colorSpace) {
            startOffset = ps.Position;
            dlp = length;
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
        private void OnError([MarshalAs(UnmanagedType.LPStr)] StringBuilder message, IntPtr userData) {
            throw new WsiException(message.ToString());
        }

        private long Skip(long count, IntPtr userData) {
            var startPosition = ps.Position;
            // The target is clamped to the window, so an overlong skip stops at the window's end.
            // A skip of 0 returns 0.
            ps.Seek(Clamp<long>(ps.Position + count, startOffset, startOffset + dlp), SeekOrigin.Begin);
            // A nonzero skip that could not move signals -1 rather than 0.
            if (count != 0 && ps.Position == startPosition) {
                return -1L;
            }
            return ps.Position - startPosition;
        }
        private int Seek(long offset, IntPtr userData) {
            offset += startOffset;
            // Offsets are relative to the window. Seeking exactly to its end is allowed.
            if (offset < startOffset || offset > startOffset + dlp) {
                return 0;
            }
            ps.Seek(offset, SeekOrigin.Begin);
            return 1;
        }

        private int Read(IntPtr buffer, int count, IntPtr userData) {
            return Convert.ToInt32(ReadLong(buffer, count, userData));
        }

        private long ReadLong(IntPtr buffer, int count, IntPtr userData) {
            // Asking for 100 bytes with 40 left in the window yields 40; with 0 left it returns
            // -1.
            var nbytes = Math.Min(count, dlp + startOffset - ps.Position);
            if (nbytes <= 0) {
                return -1;
            }

            var readBytes = new byte[nbytes];

            ps.Read(readBytes, 0, readBytes.Length);
            Marshal.Copy(readBytes, 0, buffer, readBytes.Length);
            return nbytes;
        }
    }
}
