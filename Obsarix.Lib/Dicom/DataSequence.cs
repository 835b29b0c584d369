/*
 * Parses a run of sequence items from a binary reader, bounding the read by a byte size or, when
 * that size is -1, by the end of the stream, and gathers matching elements from every parsed item.
 */
using System.Collections.Generic;
using System.IO;

namespace Obsarix.Lib.Dicom
{
    public class DataSequence : List<DataItem>
    {
        public DataSequence(BinaryReader br, DataElement.ElementTag tag, long size)
        {
            this.Size = size;
            this.Tag = tag;
            // A size of -1 marks an undefined length, so only the stream end or a delimitation
            // element can end the loop.
            long mark = br.BaseStream.Length;
            if (size != -1)
            {
                mark = br.BaseStream.Position + size;
            }

            DataElement element = null;
            while (br.BaseStream.Position < mark)
            {
                element = new DataElement(br);
                if (element.Tag == DataElement.ElementTag.SequenceDelimitation)
                {
                    break;
                }
                else if (element.Tag == DataElement.ElementTag.Item)
                {
                    // The item header's length is handed on so the item can bound its own read.
                    DataItem item = new DataItem(br, false, element.Length);
                    this.Add(item);
                }
            }
        }

        public long Size { get; protected set; }
        public DataElement.ElementTag Tag { get; protected set; }

        public List<DataElement> FindElements(DataElement.ElementTag tag)
        {
            List<DataElement> elements = new List<DataElement>();
            // Results keep item order, and an empty sequence yields an empty list.
            foreach (DataItem item in this)
            {
                elements.AddRange(item.FindElements(tag));
            }
            return elements;
        }
    }
}
