/*
 * Writes parts of a DICOM data set in explicit little-endian form through a BinaryWriter:
 * encapsulated pixel data for a bitmap, the shared functional groups, pixel measures and plane
 * position sequences, and UID and title elements. Each sequence writer first builds its one item
 * in a memory stream so the item's length is known, pads it to an even size, and then writes the
 * tag, the header from WriteSequenceLengthAsync and the buffered bytes. The shared functional
 * groups sequence nests the pixel measures sequence inside its own item. The pixel data writer
 * writes an offset table entry as a placeholder and patches it by seeking back, so its writer's
 * stream must support seeking.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Obsarix.Lib.Dicom
{
    public partial class DicomWriter
    {
        #region Private methods for writing

        /// <summary>
        /// Write the encapsulated pixel data of a bitmap, preceded by a basic offset table
        /// </summary>
        private async Task WriteEncapsulatedPixelDataAsync(BinaryWriter writer, Bitmap image)
        {
            WriteTag(writer, DataElement.ElementTag.VariablePixelData);
            // The tag is followed by two ASCII VR bytes, two reserved zero bytes and an all-ones
            // 32-bit length, which marks the length as undefined so fragments can follow without a
            // precomputed total.
            await writer.BaseStream.WriteAsync(Encoding.ASCII.GetBytes(le.sl.bT()), 0, 2);
            writer.Write((ushort)0);
            writer.Write(uint.MaxValue);
            // This first item is the basic offset table, declared 4 bytes long because it holds
            // one 32-bit entry for one frame.
            WriteTag(writer, DataElement.ElementTag.Item);
            writer.Write(4);
            // The entry's position is saved so the placeholder written next can be overwritten
            // once the fragment has been written.
            long position = writer.BaseStream.Position;
            writer.Write(0u);
            uint value;
            using (MemoryStream memoryStream = A(image))
            {
                // The frame's offset is counted from the first fragment's item tag, which follows
                // the entry, so the single frame's offset is 0.
                value = Convert.ToUInt32(writer.BaseStream.Position - position - 4);
                WriteTag(writer, DataElement.ElementTag.Item);
                // The fragment's item length is the full length of the returned stream, which is
                // rewound before copying because copying starts at the current position.
                writer.Write((uint)memoryStream.Length);
                memoryStream.Seek(0L, SeekOrigin.Begin);
                await memoryStream.CopyToAsync(writer.BaseStream);
            }
            H(writer);
            // Seeking back replaces the zero placeholder with the computed offset.
            writer.BaseStream.Seek(position, SeekOrigin.Begin);
            writer.Write(value);
        }

        /// <summary>
        /// Write a pixel measures sequence with the slice thickness and pixel spacing
        /// </summary>
        private async Task WritePixelMeasuresSequenceAsync(BinaryWriter writer, double distance)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (BinaryWriter itemWriter = new BinaryWriter(memoryStream))
                {
                    // In hex these tags are (0018,0050), the slice thickness, and (0028,0030), the
                    // pixel spacing.
                    WriteTag(itemWriter, (ushort)24, (ushort)80);
                    await A(itemWriter, le.sl.Jr(), le.sl.Jh());
                    WriteTag(itemWriter, (ushort)40, (ushort)48);
                    // Pixel spacing holds the same value twice, for rows and columns, joined by a
                    // separator string, and formatted with the invariant culture so a local comma
                    // decimal separator never appears.
                    await A(itemWriter, distance.ToString(le.sl.JS(), CultureInfo.InvariantCulture) + le.sl.Cq() + distance.ToString(le.sl.JS(), CultureInfo.InvariantCulture), le.sl.Jh());
                    // DICOM values must have even length, so a 23-byte item is padded to 24 and
                    // the sequence length written below becomes 32.
                    if (memoryStream.Length % 2 == 1)
                    {
                        itemWriter.Write((byte)0);
                    }
                    byte[] array = memoryStream.ToArray();
                    // 37136 is 0x9110, giving tag (0028,9110).
                    WriteTag(writer, (ushort)40, (ushort)37136);
                    // The sequence length counts the item content plus 8 bytes, the size of a
                    // 4-byte item tag and a 32-bit item length.
                    await WriteSequenceLengthAsync(writer, (uint)(memoryStream.Length + 8));
                    B(writer, (uint)memoryStream.Length);
                    await writer.BaseStream.WriteAsync(array, 0, array.Length);
                }
            }
        }

        /// <summary>
        /// Write a plane position sequence with the slide offsets and the position in the total pixel matrix
        /// </summary>
        private async Task WritePlanePositionSequenceAsync(BinaryWriter writer, double ROIlocx, double ROIlocy, double ROIlocz, int column, int row)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (BinaryWriter itemWriter = new BinaryWriter(memoryStream))
                {
                    WriteTag(itemWriter, DataElement.ElementTag.XOffsetInSlideCoordinates);
                    await A(itemWriter, ROIlocx.ToString(le.sl.JS(), CultureInfo.InvariantCulture), le.sl.Jh());
                    WriteTag(itemWriter, DataElement.ElementTag.YOffsetInSlideCoordinates);
                    await A(itemWriter, ROIlocy.ToString(le.sl.JS(), CultureInfo.InvariantCulture), le.sl.Jh());
                    WriteTag(itemWriter, DataElement.ElementTag.ZOffsetInSlideCoordinates);
                    await A(itemWriter, ROIlocz.ToString(le.sl.JS(), CultureInfo.InvariantCulture), le.sl.Jh());
                    // 542 and 543 are 0x021E and 0x021F in group 0x0048; the column is written
                    // before the row, each as a signed 32-bit value.
                    WriteTag(itemWriter, (ushort)72, (ushort)542);
                    await WriteSignedLongAsync(itemWriter, column);
                    WriteTag(itemWriter, (ushort)72, (ushort)543);
                    await WriteSignedLongAsync(itemWriter, row);
                    if (memoryStream.Length % 2 == 1)
                    {
                        itemWriter.Write((byte)0);
                    }
                    byte[] array = memoryStream.ToArray();
                    // 538 is 0x021A; the enclosing sequence tag is written only after the item
                    // content is complete and padded.
                    WriteTag(writer, (ushort)72, (ushort)538);
                    await WriteSequenceLengthAsync(writer, (uint)(memoryStream.Length + 8));
                    B(writer, (uint)memoryStream.Length);
                    await writer.BaseStream.WriteAsync(array, 0, array.Length);
                }
            }
        }

        /// <summary>
        /// Write the VR, the reserved bytes and the length of a sequence
        /// </summary>
        private async Task WriteSequenceLengthAsync(BinaryWriter writer, uint value)
        {
            // This is the long explicit-VR header, with two reserved bytes and a 32-bit length,
            // unlike WriteSignedLongAsync, which writes a 16-bit length straight after the VR.
            await writer.BaseStream.WriteAsync(Encoding.ASCII.GetBytes(le.sl.bU()), 0, 2);
            writer.Write((ushort)0);
            writer.Write(value);
        }

        /// <summary>
        /// Write a shared functional groups sequence
        /// </summary>
        private async Task WriteSharedFunctionalGroupsSequenceAsync(BinaryWriter writer, double distance, bool focusmethod)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (BinaryWriter itemWriter = new BinaryWriter(memoryStream))
                {
                    // Micrometres per pixel are divided by distance and by 1000 to give
                    // millimetres, so 0.5 with a distance of 2 gives 0.00025; a zero distance
                    // yields infinity rather than an exception, because this is double division.
                    await WritePixelMeasuresSequenceAsync(itemWriter, _slide.MicrometresPerPixelX / distance / 1000d);
                    await A(itemWriter, focusmethod);
                    await A(itemWriter);
                    if (memoryStream.Length % 2 == 1)
                    {
                        itemWriter.Write((byte)0);
                    }
                    byte[] array = memoryStream.ToArray();
                    // 20992 and 37417 are 0x5200 and 0x9229, giving tag (5200,9229).
                    WriteTag(writer, (ushort)20992, (ushort)37417);
                    await WriteSequenceLengthAsync(writer, (uint)(memoryStream.Length + 8));
                    B(writer, (uint)memoryStream.Length);
                    await writer.BaseStream.WriteAsync(array, 0, array.Length);
                }
            }
        }

        /// <summary>
        /// Write the VR, a length of 4 and a signed 32-bit value
        /// </summary>
        private async Task WriteSignedLongAsync(BinaryWriter writer, int value)
        {
            await writer.BaseStream.WriteAsync(Encoding.ASCII.GetBytes(le.sl.Js()), 0, 2);
            // The fixed length of 4 matches the 32-bit integer written next.
            writer.Write((ushort)4);
            writer.Write(value);
        }

        /// <summary>
        /// Write the SOP class UID tag
        /// </summary>
        private async Task WriteSopClassUidAsync(BinaryWriter writer)
        {
            // Group 8, element 22 is (0008,0016); the UID written is fixed, whereas the instance
            // UID below comes from the caller.
            WriteTag(writer, (ushort)8, (ushort)22);
            await b(writer, le.sl.JM());
        }

        /// <summary>
        /// Write the SOP instance UID tag
        /// </summary>
        private async Task WriteSopInstanceUidAsync(BinaryWriter writer, string value)
        {
            // Group 8, element 24 is (0008,0018).
            WriteTag(writer, (ushort)8, (ushort)24);
            await b(writer, value);
        }

        /// <summary>
        /// Write the source application entity title tag
        /// </summary>
        private async Task WriteSourceApplicationEntityTitleAsync(BinaryWriter writer)
        {
            // Group 2, element 22 is (0002,0016), an element of the file meta group.
            WriteTag(writer, (ushort)2, (ushort)22);
            await A(writer, le.sl.Jp(), le.sl.eT());
        }
        #endregion
    }
}
