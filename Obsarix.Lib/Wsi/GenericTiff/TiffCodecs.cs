/*
 * Decodes the bytes of one TIFF strip or tile into raw samples and restores samples stored as
 * differences. The caller picks a decoder by the compression tag, and then runs UndoPredictor on
 * the decoded bytes if the predictor tag calls for it. Each decoder takes the whole compressed
 * block and returns a new array, while UndoPredictor rewrites its input in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Obsarix.Lib.Wsi.GenericTiff
{
    /// <summary>
    /// The lossless codecs of TIFF strips and tiles: LZW, Deflate and PackBits, and the
    /// horizontal-differencing predictor.
    /// </summary>
    internal static class TiffCodecs
    {
        /// <summary>
        /// TIFF LZW: codes of 9 to 12 bits, most significant bit first, that grow one code early;
        /// 256 clears the table and 257 ends the data.
        /// </summary>
        public static byte[] DecodeLzw(byte[] data)
        {
            var output = new List<byte>(data.Length * 3);
            var table = new List<byte[]>(4096);
            void Reset()
            {
                table.Clear();
                for (int i = 0; i < 256; i++)
                {
                    table.Add(new[] { (byte)i });
                }
                // Codes 256 and 257 are the clear and end markers, so they get null placeholders,
                // and the first new string is given code 258.
                table.Add(null);
                table.Add(null);
            }

            Reset();
            int codeLength = 9, bitPosition = 0;
            byte[] previous = null;
            // Stops when fewer bits than one code remain, so trailing padding bits are dropped
            // even without an end code.
            while (bitPosition + codeLength <= data.Length * 8)
            {
                int code = 0;
                for (int i = 0; i < codeLength; i++, bitPosition++)
                {
                    // Bits are taken most significant first: bit position 0 is the top bit of byte
                    // 0 and position 8 is the top bit of byte 1.
                    code = (code << 1) | ((data[bitPosition >> 3] >> (7 - (bitPosition & 7))) & 1);
                }
                if (code == 257)
                {
                    break;
                }
                if (code == 256)
                {
                    Reset();
                    codeLength = 9;
                    previous = null;
                    continue;
                }

                byte[] entry;
                // For a known code, its string is output and the previous string plus this
                // string's first byte becomes the next entry. Right after a clear there is no
                // previous string, so nothing is added.
                if (code < table.Count)
                {
                    entry = table[code];
                    if (previous != null)
                    {
                        table.Add(Append(previous, entry[0]));
                    }
                }
                else
                {
                    // A code one past the table is the string being defined at this step: the
                    // previous string plus its own first byte, so a previous ab gives aba.
                    entry = Append(previous, previous[0]);
                    table.Add(entry);
                }
                output.AddRange(entry);
                previous = entry;
                // Early change: codes become 10 bits wide once the table holds 511 entries, that
                // is as soon as code 510 is defined. Likewise 1023 entries give 11 bits and 2047
                // give 12.
                codeLength = table.Count >= 2047 ? 12 : table.Count >= 1023 ? 11 : table.Count >= 511 ? 10 : 9;
            }
            return output.ToArray();
        }

        private static byte[] Append(byte[] bytes, byte last)
        {
            var result = new byte[bytes.Length + 1];
            Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
            result[bytes.Length] = last;
            return result;
        }

        public static byte[] DecodeDeflate(byte[] data)
        {
            using (var output = new MemoryStream())
            using (var zlib = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress))
            {
                zlib.CopyTo(output);
                return output.ToArray();
            }
        }

        public static byte[] DecodePackBits(byte[] data)
        {
            var output = new List<byte>(data.Length * 2);
            for (int i = 0; i < data.Length;)
            {
                // The header byte is read as signed. A value of 0 to 127 copies the next n+1 bytes
                // as they are, -1 to -127 repeats the next byte 1-n times, and -128 is skipped.
                // For example, FD 07 gives four bytes of 07.
                int n = (sbyte)data[i++];
                if (n >= 0)
                {
                    // A literal run cut short by the end of the data copies only the bytes that
                    // are there.
                    for (int j = 0; j <= n && i < data.Length; j++)
                    {
                        output.Add(data[i++]);
                    }
                }
                else if (n != -128 && i < data.Length)
                {
                    byte value = data[i++];
                    for (int j = 0; j <= -n; j++)
                    {
                        output.Add(value);
                    }
                }
            }
            return output.ToArray();
        }

        /// <summary>
        /// Undoes horizontal differencing in place, per row and sample, for 8- and 16-bit samples.
        /// </summary>
        public static void UndoPredictor(byte[] data, int width, int samplesPerPixel, int bitsPerSample, bool littleEndian)
        {
            int rowSamples = width * samplesPerPixel;
            if (bitsPerSample == 16)
            {
                // Only whole rows are undone; bytes after the last full row are left as they are.
                for (int row = 0; (row + 1) * rowSamples * 2 <= data.Length; row++)
                {
                    // The first pixel of a row is stored as is. Each later sample adds the same
                    // sample of the previous pixel, which is already restored because the loop
                    // runs left to right.
                    for (int i = samplesPerPixel; i < rowSamples; i++)
                    {
                        int at = (row * rowSamples + i) * 2, before = at - samplesPerPixel * 2;
                        // Sums wrap at 16 bits and are written back in the file's byte order.
                        int value = (Read16(data, at, littleEndian) + Read16(data, before, littleEndian)) & 0xFFFF;
                        data[at] = (byte)(littleEndian ? value : value >> 8);
                        data[at + 1] = (byte)(littleEndian ? value >> 8 : value);
                    }
                }
                return;
            }
            for (int row = 0; (row + 1) * rowSamples <= data.Length; row++)
            {
                for (int i = samplesPerPixel; i < rowSamples; i++)
                {
                    // Byte addition wraps, so 250 + 10 gives 4. A one-sample row of 10, 5, 3
                    // becomes 10, 15, 18.
                    data[row * rowSamples + i] += data[row * rowSamples + i - samplesPerPixel];
                }
            }
        }

        public static int Read16(byte[] data, int at, bool littleEndian)
        {
            // For example, bytes 12 34 read as 0x3412 little-endian and as 0x1234 big-endian.
            return littleEndian ? data[at] | data[at + 1] << 8 : data[at] << 8 | data[at + 1];
        }
    }
}
