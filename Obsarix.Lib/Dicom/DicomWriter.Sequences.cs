/*
 * Serializes DICOM data elements into BinaryWriter streams: each element is a tag from WriteTag,
 * then a two-byte ASCII code, a 16-bit length and the value bytes. The Write overloads and
 * WriteUid emit that code-length-value part for 16-bit, 32-bit, UID and string values and pad odd
 * lengths to even. Each sequence writer builds one item in its own MemoryStream with the same
 * helpers and pads it to even length. It then writes the outer tag, a 32-bit field, the item's
 * byte count and the buffered item bytes into the caller's writer.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Obsarix.Lib.Dicom;

namespace Obsarix.Lib.Dicom
{
    public partial class DicomWriter
    {
        /// <summary>
        /// Emits a single element whose value is the two bytes 0 and 1; sopInstanceUid is not read
        /// here.
        /// </summary>
        private async Task WriteFileMetaInformation(BinaryWriter writer, string sopInstanceUid)
        {
            WriteTag(writer, DataElement.ElementTag.FileMetaInformationVersion);
            await Write(writer, new byte[] { 0, 1});
        }

        private async Task WriteTransferSyntax(BinaryWriter group)
        {
            WriteTag(group, (ushort)0x0002, (ushort)0x0010);
            // The UID written comes from le.sl.CB() rather than from a parameter.
            await WriteUid(group, le.sl.CB());
        }

        private async Task WriteTimeStamp(BinaryWriter writer, DateTime time)
        {
            // The timestamp is formatted to 14 digits, for example 2024-03-05 14:07:09 gives
            // "20240305140709", which is even, so no padding byte is added.
            await Write(writer, time.ToString("yyyyMMddHHmmss"), "DT");
        }

        private async Task WriteSpecimenDescriptionSequence(BinaryWriter writer)
        {
            // The item is buffered first because its byte count must be written before its bytes.
            using (var stream = new MemoryStream())
            using (var item = new BinaryWriter(stream))
            {
                WriteTag(item, (ushort)0x0040, (ushort)0x0551);
                await Write(item, le.sl.JT(), le.sl.JA());
                WriteTag(item, (ushort)0x0040, (ushort)0x0554);
                await WriteUid(item, GenerateUid());
                WriteTag(item, (ushort)0x0040, (ushort)0x0562);
                await Write(item, 0u);
                WriteTag(item, (ushort)0x0040, (ushort)0x0610);
                await Write(item, 0u);

                // Pads the item to an even byte count before its bytes and length are taken.
                if (stream.Length % 2 == 1)
                    item.Write((byte)0);

                byte[] data = stream.ToArray();
                WriteTag(writer, (ushort)0x0040, (ushort)0x0560);
                // Writes a 32-bit field holding 0xFFFFFFFF, and then the real item length, ahead
                // of the buffered bytes.
                await Write(writer, uint.MaxValue);
                WriteUint(writer, (uint)stream.Length);
                await writer.BaseStream.WriteAsync(data, 0, data.Length);
                Flush(writer);
            }
        }

        private async Task WriteTotalPixelMatrixOriginSequence(BinaryWriter writer)
        {
            using (var stream = new MemoryStream())
            using (var item = new BinaryWriter(stream))
            {
                WriteTag(item, (ushort)0x0040, (ushort)0x072A);
                await Write(item, le.sl.Ew(), le.sl.Jh());
                WriteTag(item, (ushort)0x0040, (ushort)0x073A);
                await Write(item, le.sl.Ew(), le.sl.Jh());

                if (stream.Length % 2 == 1)
                    item.Write((byte)0);

                byte[] data = stream.ToArray();
                WriteTag(writer, (ushort)0x0048, (ushort)0x0008);
                await Write(writer, uint.MaxValue);
                WriteUint(writer, (uint)stream.Length);
                await writer.BaseStream.WriteAsync(data, 0, data.Length);
                Flush(writer);
            }
        }

        private async Task WriteFrameTypeSequence(BinaryWriter writer, bool useFirstFrameType)
        {
            using (var stream = new MemoryStream())
            using (var item = new BinaryWriter(stream))
            {
                WriteTag(item, (ushort)0x0008, (ushort)0x9007);
                // The three strings are concatenated, and useFirstFrameType selects whether
                // le.sl.ir() or le.sl.CE() forms the middle part.
                await Write(item, string.Concat(le.sl.JK(), useFirstFrameType ? le.sl.ir() : le.sl.CE(), le.sl.Jk()), le.sl.Jf());

                if (stream.Length % 2 == 1)
                    item.Write((byte)0);

                byte[] data = stream.ToArray();
                WriteTag(writer, (ushort)0x0040, (ushort)0x0710);
                // Unlike the other sequence writers, this field carries the item length plus 8
                // rather than uint.MaxValue, and the writer is not flushed afterward.
                await Write(writer, (uint)(stream.Length + 8));
                WriteUint(writer, (uint)stream.Length);
                await writer.BaseStream.WriteAsync(data, 0, data.Length);
            }
        }


        #region Write methods
        private async Task Write(BinaryWriter writer, ushort value)
        {
            // Only the first two bytes of the code string are written; BinaryWriter then writes
            // the length 2 and the value in little-endian order.
            await writer.BaseStream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(le.sl.Jv()), 0, 2);
            writer.Write((ushort)2);
            writer.Write(value);
        }

        private async Task Write(BinaryWriter writer, uint value)
        {
            await writer.BaseStream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(le.sl.JV()), 0, 2);
            writer.Write((ushort)4);
            writer.Write(value);
        }

        private async Task WriteUid(BinaryWriter writer, string uid)
        {
            await writer.BaseStream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(le.sl.Ju()), 0, 2);
            byte[] uidBytes = System.Text.Encoding.ASCII.GetBytes(uid);
            // The declared length is rounded up to even, for example a 5-byte UID declares 6, and
            // the trailing zero byte below supplies the sixth byte.
            writer.Write((ushort)(uidBytes.Length + uidBytes.Length % 2));
            await writer.BaseStream.WriteAsync(uidBytes, 0, uidBytes.Length);
            if (uidBytes.Length % 2 == 1)
                writer.Write((byte)0);
        }

        private async Task Write(BinaryWriter writer, string value, string vr)
        {
            await writer.BaseStream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(vr), 0, 2);
            byte[] valueBytes = System.Text.Encoding.ASCII.GetBytes(value);
            // The declared length already counts the pad byte, so exactly one pad byte must follow
            // whenever the value length is odd.
            writer.Write((ushort)(valueBytes.Length + valueBytes.Length % 2));

            var paddedSpace = valueBytes.Length % 2 == 1;
            await writer.BaseStream.WriteAsync(valueBytes, 0, valueBytes.Length);
            // The pad byte depends on the code: "UI" gets a zero byte and any other code gets a
            // space (0x20), so an odd value always receives exactly one pad byte.
            if (paddedSpace)
            {
                // needs trailing 0-padding for UIDs
                if (vr == "UI")
                    writer.Write((byte)0);
            }

            if (paddedSpace && vr != "UI")
            {
                // needs space padding for other types
                writer.Write((byte)0x20);
            }
        }
        #endregion


    }
}
