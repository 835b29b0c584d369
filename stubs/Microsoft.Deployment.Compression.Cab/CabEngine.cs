// Stand-in for Microsoft.Deployment.Compression.Cab (the WiX DTF cabinet library, not served by
// the package registry): the CabEngine members MenariniGxp calls. It lists and unpacks the entries
// of the Cabinet file (MSCF; folders stored or MSZIP-compressed) in a stream.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Microsoft.Deployment.Compression.Cab
{
    /// <summary>
    /// An entry of an archive: its bare name and its path in the archive.
    /// </summary>
    public class CabFileInfo
    {
        internal CabFileInfo(string fullName, long length)
        {
            this.FullName = fullName;
            this.Length = length;
        }

        public string FullName { get; }

        public string Name => this.FullName.Substring(this.FullName.LastIndexOfAny(new[] { '\\', '/' }) + 1);

        public long Length { get; }
    }

    public class CabEngine : IDisposable
    {
        private static bool IsCabinet(Stream stream)
        {
            var magic = new byte[4];
            stream.Position = 0;
            int read = stream.Read(magic, 0, 4);
            stream.Position = 0;
            return read == 4 && Encoding.ASCII.GetString(magic) == "MSCF";
        }

        /// <summary>
        /// The entries of the archive in the stream, read from its start.
        /// </summary>
        public IList<CabFileInfo> GetFileInfo(Stream stream)
        {
            if (!IsCabinet(stream))
            {
                throw new InvalidDataException("Not a cabinet file");
            }
            return Cabinet.Read(stream).Files.Select(f => new CabFileInfo(f.Name, f.Length)).ToList();
        }

        /// <summary>
        /// The content of the entry of that path, as a new stream.
        /// </summary>
        public Stream Unpack(Stream stream, string fileName)
        {
            if (!IsCabinet(stream))
            {
                throw new InvalidDataException("Not a cabinet file");
            }
            var cabinet = Cabinet.Read(stream);
            var file = cabinet.Files.FirstOrDefault(f => f.Name == fileName) ?? throw new FileNotFoundException("Not in the cabinet", fileName);
            var folder = cabinet.Unpack(stream, file.Folder);
            return new MemoryStream(folder, (int)file.Offset, (int)file.Length, false);
        }

        /// <summary>
        /// Dispose does nothing in this stub. The library's engine releases the cabinet API
        /// contexts it holds here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The parts of a Cabinet file (MS-CAB): the header, its folders and its files.
    /// </summary>
    internal class Cabinet
    {
        public record Folder(long DataOffset, int BlockCount, int Compression);

        public record File(string Name, long Length, long Offset, int Folder);

        private int m_dataReserve;

        public List<Folder> Folders { get; } = new List<Folder>();

        public List<File> Files { get; } = new List<File>();

        public static Cabinet Read(Stream stream)
        {
            var cabinet = new Cabinet();
            var reader = new BinaryReader(stream, Encoding.ASCII, true);
            stream.Position = 16;
            long filesOffset = reader.ReadUInt32();
            stream.Position = 26;
            int folders = reader.ReadUInt16(), files = reader.ReadUInt16(), flags = reader.ReadUInt16();
            reader.ReadUInt32();
            int folderReserve = 0;
            if ((flags & 4) != 0)
            {
                int headerReserve = reader.ReadUInt16();
                folderReserve = reader.ReadByte();
                cabinet.m_dataReserve = reader.ReadByte();
                stream.Seek(headerReserve, SeekOrigin.Current);
            }
            for (int set = 0; set < 2; set++)
            {
                if ((flags & (1 << set)) != 0)
                {
                    ReadString(reader);
                    ReadString(reader);
                }
            }
            for (int i = 0; i < folders; i++)
            {
                cabinet.Folders.Add(new Folder(reader.ReadUInt32(), reader.ReadUInt16(), reader.ReadUInt16() & 0x0F));
                stream.Seek(folderReserve, SeekOrigin.Current);
            }
            stream.Position = filesOffset;
            for (int i = 0; i < files; i++)
            {
                long length = reader.ReadUInt32(), offset = reader.ReadUInt32();
                int folder = reader.ReadUInt16();
                // These six bytes are the entry's date, time and attributes, and this stub drops
                // them. The library's CabFileInfo exposes them through LastWriteTime and
                // Attributes.
                reader.ReadBytes(6);
                cabinet.Files.Add(new File(ReadString(reader), length, offset, folder));
            }
            return cabinet;
        }

        private static string ReadString(BinaryReader reader)
        {
            var bytes = new List<byte>();
            for (byte b = reader.ReadByte(); b != 0; b = reader.ReadByte())
            {
                bytes.Add(b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        /// <summary>
        /// The uncompressed content of a folder: its data blocks stored, or MSZIP ("CK" and a
        /// deflate stream that may refer back into the blocks before it).
        /// </summary>
        public byte[] Unpack(Stream stream, int index)
        {
            var folder = this.Folders[index];
            var reader = new BinaryReader(stream, Encoding.ASCII, true);
            var output = new List<byte>();
            stream.Position = folder.DataOffset;
            for (int block = 0; block < folder.BlockCount; block++)
            {
                reader.ReadUInt32();
                int compressed = reader.ReadUInt16();
                reader.ReadUInt16();
                stream.Seek(this.m_dataReserve, SeekOrigin.Current);
                var data = reader.ReadBytes(compressed);
                switch (folder.Compression)
                {
                    case 0:
                        output.AddRange(data);
                        break;
                    case 1:
                        if (data[0] != 'C' || data[1] != 'K')
                        {
                            throw new InvalidDataException("MSZIP block without its CK signature");
                        }
                        Inflater.Inflate(data, 2, output);
                        break;
                    // Only stored (0) and MSZIP (1) folders are unpacked here; any other type
                    // throws NotSupportedException. The library's engine unpacks through the
                    // Windows cabinet API, which also handles Quantum and LZX folders.
                    default:
                        throw new NotSupportedException("Cabinet compression " + folder.Compression + " is not supported");
                }
            }
            return output.ToArray();
        }
    }

    /// <summary>
    /// A raw deflate (RFC 1951) decoder that appends to an output whose earlier bytes back
    /// references may reach, as MSZIP blocks need.
    /// </summary>
    internal static class Inflater
    {
        private static readonly int[] LengthBase = { 3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31, 35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258 };
        private static readonly int[] LengthExtra = { 0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5, 0 };
        private static readonly int[] DistanceBase = { 1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193, 257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145, 8193, 12289, 16385, 24577 };
        private static readonly int[] DistanceExtra = { 0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13 };
        private static readonly int[] CodeLengthOrder = { 16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15 };

        private class Bits
        {
            private readonly byte[] m_data;
            private long m_position;

            public Bits(byte[] data, int start)
            {
                this.m_data = data;
                this.m_position = start * 8L;
            }

            public int Read(int count)
            {
                int value = 0;
                for (int i = 0; i < count; i++, this.m_position++)
                {
                    value |= ((this.m_data[this.m_position >> 3] >> (int)(this.m_position & 7)) & 1) << i;
                }
                return value;
            }

            public void AlignToByte()
            {
                this.m_position = (this.m_position + 7) & ~7L;
            }

            public int BytePosition => (int)(this.m_position >> 3);
        }

        /// <summary>
        /// Canonical Huffman codes from code lengths: (length, code) to symbol.
        /// </summary>
        private static Dictionary<(int, int), int> Table(int[] lengths)
        {
            var table = new Dictionary<(int, int), int>();
            int code = 0;
            for (int length = 1; length <= 15; length++)
            {
                for (int symbol = 0; symbol < lengths.Length; symbol++)
                {
                    if (lengths[symbol] == length)
                    {
                        table[(length, code++)] = symbol;
                    }
                }
                code <<= 1;
            }
            return table;
        }

        private static int Decode(Bits bits, Dictionary<(int, int), int> table)
        {
            int code = 0;
            for (int length = 1; length <= 15; length++)
            {
                code = (code << 1) | bits.Read(1);
                if (table.TryGetValue((length, code), out var symbol))
                {
                    return symbol;
                }
            }
            throw new InvalidDataException("Invalid deflate code");
        }

        public static void Inflate(byte[] data, int start, List<byte> output)
        {
            var bits = new Bits(data, start);
            bool last;
            do
            {
                last = bits.Read(1) == 1;
                int type = bits.Read(2);
                if (type == 0)
                {
                    bits.AlignToByte();
                    int at = bits.BytePosition, length = data[at] | data[at + 1] << 8;
                    output.AddRange(new ArraySegment<byte>(data, at + 4, length));
                    bits = new Bits(data, at + 4 + length);
                    continue;
                }

                Dictionary<(int, int), int> literals, distances;
                if (type == 1)
                {
                    literals = Table(Enumerable.Range(0, 288).Select(s => s < 144 ? 8 : s < 256 ? 9 : s < 280 ? 7 : 8).ToArray());
                    distances = Table(Enumerable.Repeat(5, 30).ToArray());
                }
                else
                {
                    int literalCount = bits.Read(5) + 257, distanceCount = bits.Read(5) + 1, codeCount = bits.Read(4) + 4;
                    var codeLengths = new int[19];
                    for (int i = 0; i < codeCount; i++)
                    {
                        codeLengths[CodeLengthOrder[i]] = bits.Read(3);
                    }
                    var codeTable = Table(codeLengths);
                    var lengths = new List<int>();
                    while (lengths.Count < literalCount + distanceCount)
                    {
                        int symbol = Decode(bits, codeTable);
                        if (symbol < 16) lengths.Add(symbol);
                        else if (symbol == 16) lengths.AddRange(Enumerable.Repeat(lengths.Last(), 3 + bits.Read(2)));
                        else if (symbol == 17) lengths.AddRange(Enumerable.Repeat(0, 3 + bits.Read(3)));
                        else lengths.AddRange(Enumerable.Repeat(0, 11 + bits.Read(7)));
                    }
                    literals = Table(lengths.Take(literalCount).ToArray());
                    distances = Table(lengths.Skip(literalCount).ToArray());
                }

                for (int symbol = Decode(bits, literals); symbol != 256; symbol = Decode(bits, literals))
                {
                    if (symbol < 256)
                    {
                        output.Add((byte)symbol);
                        continue;
                    }
                    int length = LengthBase[symbol - 257] + bits.Read(LengthExtra[symbol - 257]);
                    int distanceSymbol = Decode(bits, distances);
                    int distance = DistanceBase[distanceSymbol] + bits.Read(DistanceExtra[distanceSymbol]);
                    for (int i = 0; i < length; i++)
                    {
                        output.Add(output[output.Count - distance]);
                    }
                }
            }
            while (!last);
        }
    }
}
