using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Obsarix.Lib.Imaging.JpegLossless
{
    /// <summary>
    /// Decodes a lossless JPEG (ITU T.81 process 14: SOF3, Huffman-coded differences of predictors
    /// 1 to 7, 2 to 16 bits, one or three components without subsampling), read from the stream's
    /// current position. Samples of more than 8 bits are brought to 8 bits for the bitmap.
    /// </summary>
    public class JpegLSDecoder
    {
        private Stream m_stream;
        private int m_precision;
        private int m_width;
        private int m_height;
        private int[] m_componentIds;
        private int m_restartInterval;
        private readonly Dictionary<int, HuffmanTable> m_tables = new Dictionary<int, HuffmanTable>();

        // bit reader state
        private int m_bitBuffer;
        /// <summary>
        /// m_bitCount is the number of bits of m_bitBuffer not yet returned. m_markerHit is set
        /// once both bytes of a marker have been consumed inside the entropy-coded data, so that
        /// they are not read a second time.
        /// </summary>
        private int m_bitCount;
        private bool m_markerHit;

        public JpegLSDecoder(Stream stream)
        {
            this.m_stream = stream;
        }

        private class HuffmanTable
        {
            // per code length 1..16: the first code, the count and the index of its first value
            public int[] MinCode = new int[17];
            /// <summary>
            /// The arrays are indexed directly by code length 1 to 16, and index 0 is unused.
            /// </summary>
            public int[] MaxCode = new int[18];
            public int[] ValuePointer = new int[17];
            public byte[] Values;
        }

        /// <summary>
        /// Decodes the image to a 32-bit bitmap: grey for one component, RGB for three.
        /// </summary>
        public Bitmap DecodeToBitmap()
        {
            var samples = this.Decode();
            int components = this.m_componentIds.Length;
            // A 12-bit sample of 4095 becomes 4095 >> 4 = 255, and a 16-bit 65535 becomes 255.
            // Math.Min below still caps values that a point transform has shifted above the
            // precision.
            int shift = Math.Max(0, this.m_precision - 8);
            var bitmap = new Bitmap(this.m_width, this.m_height, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, this.m_width, this.m_height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            var row = new int[this.m_width];
            for (int y = 0; y < this.m_height; y++)
            {
                for (int x = 0; x < this.m_width; x++)
                {
                    int i = (y * this.m_width + x) * components;
                    int r = samples[i] >> shift;
                    int g = components == 3 ? samples[i + 1] >> shift : r;
                    int b = components == 3 ? samples[i + 2] >> shift : r;
                    // Alpha is always opaque. Grey images repeat their one sample in all three
                    // channels.
                    row[x] = unchecked((int)0xFF000000) | (Math.Min(r, 255) << 16) | (Math.Min(g, 255) << 8) | Math.Min(b, 255);
                }
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, this.m_width);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }

        /// <summary>
        /// The samples, interleaved by component, at their own precision.
        /// </summary>
        public int[] Decode()
        {
            // SOI must be the very first marker.
            if (this.ReadMarker() != 0xD8)
            {
                throw new InvalidDataException("Not a JPEG stream: no SOI marker");
            }

            // The scan is decoded as soon as SOS is seen, so the frame, the Huffman tables and any
            // restart interval must come before it. Nothing after the first scan is read.
            while (true)
            {
                int marker = this.ReadMarker();
                switch (marker)
                {
                    case 0xC3:
                        this.ReadFrame();
                        break;
                    case 0xC4:
                        this.ReadHuffmanTables();
                        break;
                    case 0xDD:
                        this.ReadLength();
                        // DRI: the interval counts pixels here, because each pixel is one unit of
                        // all components.
                        this.m_restartInterval = this.ReadUInt16();
                        break;
                    case 0xDA:
                        return this.ReadScan();
                    case 0xD9:
                        throw new InvalidDataException("No scan before the end of the image");
                    default:
                        // Any other SOF marker is rejected. C4, C8 and CC share the range but are
                        // not frames, so they are skipped by length like APPn and COM segments.
                        // Skipping needs a seekable stream.
                        if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                        {
                            throw new InvalidDataException("Only lossless (SOF3) JPEG is supported");
                        }
                        this.m_stream.Seek(this.ReadLength(), SeekOrigin.Current);
                        break;
                }
            }
        }

        private int ReadByte()
        {
            int b = this.m_stream.ReadByte();
            if (b < 0)
            {
                throw new EndOfStreamException();
            }
            return b;
        }

        private int ReadUInt16()
        {
            return (this.ReadByte() << 8) | this.ReadByte();
        }

        /// <summary>
        /// The length of a segment's content, its two length bytes left out.
        /// </summary>
        private int ReadLength()
        {
            return this.ReadUInt16() - 2;
        }

        private int ReadMarker()
        {
            // Extra 0xFF fill bytes before the marker code are allowed and dropped.
            int b = this.ReadByte();
            if (b != 0xFF)
            {
                throw new InvalidDataException("JPEG marker expected");
            }
            while (b == 0xFF)
            {
                b = this.ReadByte();
            }
            return b;
        }

        private void ReadFrame()
        {
            this.ReadLength();
            this.m_precision = this.ReadByte();
            this.m_height = this.ReadUInt16();
            this.m_width = this.ReadUInt16();
            int count = this.ReadByte();
            if (count != 1 && count != 3)
            {
                throw new InvalidDataException("Only one or three components are supported");
            }
            this.m_componentIds = new int[count];
            for (int i = 0; i < count; i++)
            {
                this.m_componentIds[i] = this.ReadByte();
                // The sampling byte must be 1 horizontally and 1 vertically. The quantisation
                // table byte that follows has no use in lossless coding.
                if (this.ReadByte() != 0x11)
                {
                    throw new InvalidDataException("Subsampled components are not supported");
                }
                this.ReadByte();
            }
        }

        private void ReadHuffmanTables()
        {
            int length = this.ReadLength();
            while (length > 0)
            {
                // Only the low nibble, the table id, is kept. The class in the high nibble is
                // dropped, so a later table with the same id replaces an earlier one.
                int id = this.ReadByte();
                var counts = new int[17];
                int total = 0;
                for (int i = 1; i <= 16; i++)
                {
                    counts[i] = this.ReadByte();
                    total += counts[i];
                }
                var table = new HuffmanTable { Values = new byte[total] };
                this.m_stream.ReadExactly(table.Values, 0, total);

                // canonical codes: each length's codes follow the last code of the shorter length
                int code = 0, k = 0;
                // Take counts of 0, 2 and 1 for lengths 1 to 3. Length 1 gets MaxCode -1. Length 2
                // gets MinCode 0 and MaxCode 1, so the codes are 00 and 01. Length 3 gets MinCode
                // 4 and MaxCode 4, so the code is 100. ValuePointer for length 3 is 2.
                for (int l = 1; l <= 16; l++)
                {
                    table.ValuePointer[l] = k;
                    table.MinCode[l] = code;
                    code += counts[l];
                    k += counts[l];
                    table.MaxCode[l] = counts[l] > 0 ? code - 1 : -1;
                    code <<= 1;
                }
                table.MaxCode[17] = int.MaxValue;
                this.m_tables[id & 0x0F] = table;
                // Each table uses one id byte, 16 count bytes and its values. The loop ends when
                // the segment length is used up.
                length -= 17 + total;
            }
        }

        private int[] ReadScan()
        {
            this.ReadLength();
            int count = this.ReadByte();
            if (count != this.m_componentIds.Length)
            {
                throw new InvalidDataException("Only scans of all components are supported");
            }
            var tables = new HuffmanTable[count];
            for (int i = 0; i < count; i++)
            {
                this.ReadByte();
                // The component selector is skipped, so tables are matched to components by their
                // position in the scan, which must follow the frame order. A table id that was
                // never defined throws KeyNotFoundException.
                tables[i] = this.m_tables[this.ReadByte() >> 4];
            }
            // Ss holds the predictor, Se is unused, and the low nibble of the last byte is the
            // point transform.
            int predictor = this.ReadByte();
            this.ReadByte();
            int pointTransform = this.ReadByte() & 0x0F;

            int width = this.m_width, components = count;
            var samples = new int[width * this.m_height * components];
            // Sums wrap modulo 2^precision. At 8 bits, 250 + 10 gives 260 & 255 = 4.
            int mask = (1 << this.m_precision) - 1;
            int restartCount = 0;
            bool firstLine = true;

            for (int y = 0; y < this.m_height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // restartCount counts pixels since the last restart, so this check runs before
                    // any component of the next pixel is decoded.
                    if (this.m_restartInterval > 0 && restartCount == this.m_restartInterval)
                    {
                        this.ReadRestart();
                        restartCount = 0;
                        firstLine = true;
                    }
                    for (int c = 0; c < components; c++)
                    {
                        int i = (y * width + x) * components + c;
                        int prediction;
                        // At 8 bits with no point transform, the prediction is 1 << 7 = 128.
                        if (restartCount == 0)
                        {
                            // the first sample of the scan and of each restart interval
                            prediction = 1 << (this.m_precision - pointTransform - 1);
                        }
                        else if (x == 0)
                        {
                            // The first column predicts from the sample directly above, whatever
                            // the predictor.
                            prediction = samples[i - width * components];
                        }
                        else if (firstLine)
                        {
                            // On the first line, or the first line after a restart, the sample to
                            // the left is used.
                            prediction = samples[i - components];
                        }
                        else
                        {
                            // a is the sample to the left, b the one above and d the one to the
                            // upper left. With a 100, b 110 and d 105, predictor 4 gives 105 and
                            // predictor 7 gives 105.
                            int a = samples[i - components], b = samples[i - width * components], d = samples[i - (width + 1) * components];
                            prediction = predictor switch
                            {
                                1 => a,
                                2 => b,
                                3 => d,
                                4 => a + b - d,
                                5 => a + ((b - d) >> 1),
                                6 => b + ((a - d) >> 1),
                                7 => (a + b) >> 1,
                                _ => a
                            };
                        }
                        // The category 16 difference of 32768 relies on the same mask to wrap.
                        samples[i] = (prediction + this.DecodeDifference(tables[c])) & mask;
                    }
                    restartCount++;
                }
                firstLine = false;
            }

            if (pointTransform > 0)
            {
                for (int i = 0; i < samples.Length; i++)
                {
                    // The point transform is undone only after the whole image is decoded, because
                    // prediction works on the reduced values.
                    samples[i] <<= pointTransform;
                }
            }
            return samples;
        }

        private void ReadRestart()
        {
            // A restart discards the bits left in the current byte, so decoding resumes
            // byte-aligned after the marker.
            this.m_bitCount = 0;
            this.m_bitBuffer = 0;
            // ReadBit may already have consumed the marker while padding with zero bits. In that
            // case the marker is not read again.
            if (!this.m_markerHit)
            {
                int marker = this.ReadMarker();
                if (marker < 0xD0 || marker > 0xD7)
                {
                    throw new InvalidDataException("Restart marker expected");
                }
            }
            this.m_markerHit = false;
        }

        private int ReadBit()
        {
            if (this.m_bitCount == 0)
            {
                int b = 0;
                if (!this.m_markerHit)
                {
                    b = this.ReadByte();
                    if (b == 0xFF)
                    {
                        // 0xFF followed by 0x00 is a stuffed 0xFF data byte, and the 0x00 is
                        // dropped.
                        int next = this.ReadByte();
                        if (next != 0)
                        {
                            // a marker ends the entropy-coded data: zero bits follow
                            this.m_markerHit = true;
                            b = 0;
                        }
                    }
                }
                this.m_bitBuffer = b;
                this.m_bitCount = 8;
            }
            this.m_bitCount--;
            return (this.m_bitBuffer >> this.m_bitCount) & 1;
        }

        private int ReadBits(int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
            {
                value = (value << 1) | this.ReadBit();
            }
            return value;
        }

        private int DecodeDifference(HuffmanTable table)
        {
            int code = this.ReadBit(), length = 1;
            // A code of length l is complete once it is no greater than MaxCode[l]. Lengths with
            // no codes hold -1, so they never match.
            while (code > table.MaxCode[length])
            {
                code = (code << 1) | this.ReadBit();
                if (++length > 16)
                {
                    throw new InvalidDataException("Corrupt Huffman code");
                }
            }
            // With the example table above, the bits 100 end at length 3 with MinCode 4, so they
            // select Values[2 + 4 - 4].
            int category = table.Values[table.ValuePointer[length] + code - table.MinCode[length]];
            if (category == 0)
            {
                return 0;
            }
            if (category == 16)
            {
                return 32768;
            }
            int bits = this.ReadBits(category);
            // Values in the lower half of a category's range are negative. For category 3, bits
            // 010 (2) give 2 - 8 + 1 = -5, and bits 110 (6) stay 6.
            return bits < (1 << (category - 1)) ? bits - (1 << category) + 1 : bits;
        }
    }
}
