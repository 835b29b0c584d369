using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Obsarix.Lib.Dicom
{
    /// <summary>
    /// The elements of a DICOM file or of one item of a sequence. A file starts with the 128-byte
    /// preamble, "DICM" and the meta information group; a file without them is read from its
    /// start.
    /// </summary>
    public class DataItem
    {
        private readonly List<DataElement> m_elements = new List<DataElement>();
        private readonly List<DataSequence> m_sequences = new List<DataSequence>();

        public DataItem(BinaryReader br) : this(br, true, -1)
        {
        }

        public DataItem(BinaryReader br, bool isFileRoot, long size)
        {
            var stream = br.BaseStream;
            if (isFileRoot)
            {
                stream.Seek(0, SeekOrigin.Begin);
                var magic = new byte[4];
                if (stream.Length >= 132)
                {
                    stream.Seek(128, SeekOrigin.Begin);
                    stream.ReadExactly(magic, 0, 4);
                }
                if (Encoding.ASCII.GetString(magic) != "DICM")
                {
                    stream.Seek(0, SeekOrigin.Begin);
                }
            }

            long end = size == -1 ? stream.Length : stream.Position + size;
            while (stream.Position + 8 <= end)
            {
                var element = new DataElement(br);
                if (element.Tag == DataElement.ElementTag.ItemDelimitation || element.Tag == DataElement.ElementTag.SequenceDelimitation)
                {
                    break;
                }
                if (element.IsSequence)
                {
                    this.m_sequences.Add(new DataSequence(br, element.Tag, element.Length));
                }
                else
                {
                    this.m_elements.Add(element);
                }
            }
        }

        public IReadOnlyList<DataElement> Elements { get { return this.m_elements; } }

        /// <summary>
        /// The elements of the tag in this item and in the items of its sequences.
        /// </summary>
        public IEnumerable<DataElement> FindElements(DataElement.ElementTag tag)
        {
            return this.m_elements.Where(e => e.Tag == tag).Concat(this.m_sequences.SelectMany(s => s.FindElements(tag)));
        }

        /// <summary>
        /// The sequences of the tag in this item and in the items of its sequences.
        /// </summary>
        public IEnumerable<DataSequence> FindSequences(DataElement.ElementTag tag)
        {
            return this.m_sequences.Where(s => s.Tag == tag).Concat(this.m_sequences.SelectMany(s => s.SelectMany(item => item.FindSequences(tag))));
        }

        /// <summary>
        /// The compression its transfer syntax names.
        /// </summary>
        public DicomCompression Compression
        {
            get
            {
                var syntax = this.FindElements(DataElement.ElementTag.TransferSyntaxUid).FirstOrDefault()?.GetString();
                switch (syntax)
                {
                    case "1.2.840.10008.1.2":
                    case "1.2.840.10008.1.2.1":
                        return DicomCompression.Uncompressed;
                    case "1.2.840.10008.1.2.4.50":
                    case "1.2.840.10008.1.2.4.51":
                        return DicomCompression.Jpeg;
                    case "1.2.840.10008.1.2.4.90":
                    case "1.2.840.10008.1.2.4.91":
                        return DicomCompression.Jpeg2000;
                    default:
                        return DicomCompression.Unknown;
                }
            }
        }
    }
}
