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
        private async Task WriteEncapsulatedPixelDataAsync(BinaryWriter disBinWriteF, Bitmap expfig)
        {
            // Encapsulated pixel data always uses an undefined length, so the fragments can be
            // streamed without knowing the compressed size in advance.
            A(disBinWriteF, DataElement.ElementTag.VariablePixelData);
            // Only the two-character VR is written, followed by two reserved zero bytes, as
            // explicit VR encoding requires for this VR.
            await disBinWriteF.BaseStream.WriteAsync(Encoding.ASCII.GetBytes(le.sl.bT()), 0, 2);
            disBinWriteF.Write((ushort)0);
            // 0xFFFFFFFF marks the undefined length, so the element must end with a delimiter
            // rather than a byte count.
            disBinWriteF.Write(uint.MaxValue);
            A(disBinWriteF, DataElement.ElementTag.Item);
            // The offset table holds exactly one 4-byte entry, so the bitmap is written as a
            // single frame.
            disBinWriteF.Write(4);
            // The stream position of the offset entry is kept so that it can be overwritten once
            // the fragment has been written.
            long position = disBinWriteF.BaseStream.Position;
            // This is a placeholder that is patched after the fragment is copied, so the stream
            // must support seeking.
            disBinWriteF.Write(0u);
            uint value;
            using (MemoryStream memoryStream = A(expfig))
            {
                // The frame's offset is counted from the first fragment's item tag, which follows
                // the entry, so the single frame's offset is 0.
                value = Convert.ToUInt32(disBinWriteF.BaseStream.Position - position - 4);
                A(disBinWriteF, DataElement.ElementTag.Item);
                // The item length is the byte count of the whole compressed image, written before
                // its data.
                disBinWriteF.Write((uint)memoryStream.Length);
                // The compressed stream is rewound before copying, since writing into it leaves
                // its position at the end.
                memoryStream.Seek(0L, SeekOrigin.Begin);
                await memoryStream.CopyToAsync(disBinWriteF.BaseStream);
            }
            H(disBinWriteF);
            // The seek goes back to the offset entry, which is overwritten in place.
            disBinWriteF.BaseStream.Seek(position, SeekOrigin.Begin);
            disBinWriteF.Write(value);
        }

        /// <summary>
        /// Write a pixel measures sequence with the slice thickness and pixel spacing
        /// </summary>
        private async Task WritePixelMeasuresSequenceAsync(BinaryWriter disBinWriteF, double distance)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (BinaryWriter disBinWriteF2 = new BinaryWriter(memoryStream))
                {
                    // Tag (0018,0050), Slice Thickness.
                    A(disBinWriteF2, (ushort)24, (ushort)80);
                    await A(disBinWriteF2, le.sl.Jr(), le.sl.Jh());
                    // Tag (0028,0030), Pixel Spacing. The same value is written for rows and
                    // columns, separated by the backslash delimiter.
                    A(disBinWriteF2, (ushort)40, (ushort)48);
                    await A(disBinWriteF2, distance.ToString(le.sl.JS(), CultureInfo.InvariantCulture) + le.sl.Cq() + distance.ToString(le.sl.JS(), CultureInfo.InvariantCulture), le.sl.Jh());
                    // DICOM values must have an even length, so one zero byte is added when the
                    // item body is odd.
                    if (memoryStream.Length % 2 == 1)
                    {
                        disBinWriteF2.Write((byte)0);
                    }
                    byte[] array = memoryStream.ToArray();
                    // Tag (0028,9110), Pixel Measures Sequence.
                    A(disBinWriteF, (ushort)40, (ushort)37136);
                    // The sequence length adds 8 bytes for the item tag and item length that wrap
                    // the body.
                    await WriteSequenceLengthAsync(disBinWriteF, (uint)(memoryStream.Length + 8));
                    B(disBinWriteF, (uint)memoryStream.Length);
                    await disBinWriteF.BaseStream.WriteAsync(array, 0, array.Length);
                }
            }
        }

        /// <summary>
        /// Write a plane position sequence with the slide offsets and the position in the total pixel matrix
        /// </summary>
        private async Task WritePlanePositionSequenceAsync(BinaryWriter disBinWriteF, double ROIlocx, double ROIlocy, double ROIlocz, int column, int row)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (BinaryWriter disBinWriteF2 = new BinaryWriter(memoryStream))
                {
                    // The x, y and z slide offsets are written in that order, each as an
                    // invariant-culture decimal string.
                    A(disBinWriteF2, DataElement.ElementTag.XOffsetInSlideCoordinates);
                    await A(disBinWriteF2, ROIlocx.ToString(le.sl.JS(), CultureInfo.InvariantCulture), le.sl.Jh());
                    A(disBinWriteF2, DataElement.ElementTag.YOffsetInSlideCoordinates);
                    await A(disBinWriteF2, ROIlocy.ToString(le.sl.JS(), CultureInfo.InvariantCulture), le.sl.Jh());
                    A(disBinWriteF2, DataElement.ElementTag.ZOffsetInSlideCoordinates);
                    await A(disBinWriteF2, ROIlocz.ToString(le.sl.JS(), CultureInfo.InvariantCulture), le.sl.Jh());
                    // Tags (0048,021E) and (0048,021F) hold the column and row position in the
                    // total pixel matrix.
                    A(disBinWriteF2, (ushort)72, (ushort)542);
                    await WriteSignedLongAsync(disBinWriteF2, column);
                    A(disBinWriteF2, (ushort)72, (ushort)543);
                    await WriteSignedLongAsync(disBinWriteF2, row);
                    if (memoryStream.Length % 2 == 1)
                    {
                        disBinWriteF2.Write((byte)0);
                    }
                    byte[] array = memoryStream.ToArray();
                    // Tag (0048,021A), Plane Position (Slide) Sequence.
                    A(disBinWriteF, (ushort)72, (ushort)538);
                    await WriteSequenceLengthAsync(disBinWriteF, (uint)(memoryStream.Length + 8));
                    B(disBinWriteF, (uint)memoryStream.Length);
                    await disBinWriteF.BaseStream.WriteAsync(array, 0, array.Length);
                }
            }
        }

        /// <summary>
        /// Write the VR, the reserved bytes and the length of a sequence
        /// </summary>
        private async Task WriteSequenceLengthAsync(BinaryWriter disBinWriteF, uint value)
        {
            await disBinWriteF.BaseStream.WriteAsync(Encoding.ASCII.GetBytes(le.sl.bU()), 0, 2);
            disBinWriteF.Write((ushort)0);
            disBinWriteF.Write(value);
        }

        /// <summary>
        /// Write a shared functional groups sequence
        /// </summary>
        private async Task WriteSharedFunctionalGroupsSequenceAsync(BinaryWriter disBinWriteF, double distance, bool focusmethod)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (BinaryWriter disBinWriteF2 = new BinaryWriter(memoryStream))
                {
                    // Micrometres per pixel are scaled by the distance and converted to
                    // millimetres. For example, 0.25 µm per pixel with a distance of 2 gives
                    // 0.000125 mm.
                    await WritePixelMeasuresSequenceAsync(disBinWriteF2, dsx.MicrometresPerPixelX / distance / 1000d);
                    await A(disBinWriteF2, focusmethod);
                    await A(disBinWriteF2);
                    if (memoryStream.Length % 2 == 1)
                    {
                        disBinWriteF2.Write((byte)0);
                    }
                    byte[] array = memoryStream.ToArray();
                    // Tag (5200,9229), Shared Functional Groups Sequence.
                    A(disBinWriteF, (ushort)20992, (ushort)37417);
                    await WriteSequenceLengthAsync(disBinWriteF, (uint)(memoryStream.Length + 8));
                    B(disBinWriteF, (uint)memoryStream.Length);
                    await disBinWriteF.BaseStream.WriteAsync(array, 0, array.Length);
                }
            }
        }

        /// <summary>
        /// Write the VR, a length of 4 and a signed 32-bit value
        /// </summary>
        private async Task WriteSignedLongAsync(BinaryWriter disBinWriteF, int value)
        {
            await disBinWriteF.BaseStream.WriteAsync(Encoding.ASCII.GetBytes(le.sl.Js()), 0, 2);
            // The value length is fixed at 4 because the value is a signed 32-bit integer.
            disBinWriteF.Write((ushort)4);
            disBinWriteF.Write(value);
        }

        /// <summary>
        /// Write the SOP class UID tag
        /// </summary>
        private async Task WriteSopClassUidAsync(BinaryWriter disBinWriteF)
        {
            // Tag (0008,0016), SOP Class UID.
            A(disBinWriteF, (ushort)8, (ushort)22);
            await b(disBinWriteF, le.sl.JM());
        }

        /// <summary>
        /// Write the SOP instance UID tag
        /// </summary>
        private async Task WriteSopInstanceUidAsync(BinaryWriter disBinWriteF, string value)
        {
            // Tag (0008,0018), SOP Instance UID.
            A(disBinWriteF, (ushort)8, (ushort)24);
            await b(disBinWriteF, value);
        }

        /// <summary>
        /// Write the source application entity title tag
        /// </summary>
        private async Task WriteSourceApplicationEntityTitleAsync(BinaryWriter disBinWriteF)
        {
            // Tag (0002,0016), Source Application Entity Title, which belongs to the file meta
            // information group.
            A(disBinWriteF, (ushort)2, (ushort)22);
            await A(disBinWriteF, le.sl.Jp(), le.sl.eT());
        }
        #endregion
    }
}
