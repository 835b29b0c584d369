using System;
using System.IO;
using System.Text;

namespace Obsarix.Lib.Imaging
{
    /// <summary>
    /// Reads facts from the boxes of a JP2 file.
    /// </summary>
    public static class Jp2Utilities
    {
        /// <summary>
        /// Micrometres per pixel from the JP2 header's capture resolution box ('resc'), or else its
        /// display resolution box ('resd'); null for a bare codestream or a file without either.
        /// </summary>
        public static double? ReadResolution(Stream stream)
        {
            var header = FindBox(stream, stream.Length, "jp2h");
            var resolution = header.HasValue ? FindBox(stream, header.Value.End, "res ") : null;
            if (!resolution.HasValue)
            {
                return null;
            }

            var box = FindBox(stream, resolution.Value.End, "resc");
            if (!box.HasValue)
            {
                stream.Seek(resolution.Value.Start, SeekOrigin.Begin);
                box = FindBox(stream, resolution.Value.End, "resd");
            }
            if (!box.HasValue)
            {
                return null;
            }

            // VR_N, VR_D, HR_N, HR_D (16 bits each), VR_E, HR_E (signed bytes): grid points per metre
            var values = new byte[10];
            stream.ReadExactly(values, 0, values.Length);
            double horizontal = (values[4] << 8 | values[5]) / (double)(values[6] << 8 | values[7]) * Math.Pow(10, (sbyte)values[9]);
            return horizontal > 0 ? 1e6 / horizontal : null;
        }

        /// <summary>
        /// Walks the boxes from the stream's position up to end and leaves the stream at the
        /// content of the first box of the type; returns that content's start and end.
        /// </summary>
        private static (long Start, long End)? FindBox(Stream stream, long end, string type)
        {
            var head = new byte[8];
            while (stream.Position + 8 <= end)
            {
                long start = stream.Position;
                stream.ReadExactly(head, 0, 8);
                long length = (uint)(head[0] << 24 | head[1] << 16 | head[2] << 8 | head[3]);
                long content = start + 8;
                if (length == 1)
                {
                    var extended = new byte[8];
                    stream.ReadExactly(extended, 0, 8);
                    length = (long)System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(extended);
                    content += 8;
                }
                long boxEnd = length == 0 ? end : start + length;
                if (Encoding.ASCII.GetString(head, 4, 4) == type)
                {
                    return (content, boxEnd);
                }
                if (boxEnd <= start)
                {
                    return null;
                }
                stream.Seek(boxEnd, SeekOrigin.Begin);
            }
            return null;
        }
    }
}
