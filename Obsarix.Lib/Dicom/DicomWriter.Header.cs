/*
 * Writes the start of a DICOM stream for a tiled image: a zero preamble and prefix, the file meta
 * group, then a fixed run of descriptive elements, and finally the image attributes through the
 * class's other writers. Each element is emitted as a WriteTag call immediately followed by one
 * typed value writer, so each pair must stay adjacent and in this order. The caller supplies the
 * timestamps, identifiers and pixel layout; most other values are constants.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace Obsarix.Lib.Dicom
{
    /// <summary>
    /// DicomWriter writes a tiff image into a DICOM stream, using the required metadata. 
    /// </summary>
    public partial class DicomWriter
    {
        /// <summary>
        /// Writes the metadata and the image attributes to a buffer.
        /// </summary>
        /// <param name="writer">A writer.</param>
        public async Task WriteAsync(BinaryWriter writer, bool isLittleEndian, DateTime date, string instanceUid, string studyId, int instanceNumber, int rows, int columns, int photometricInterpretation, int planarConfiguration, int samplesPerPixel, int voxelDeepness, double meanWidth, double meanHeight)
        {
            // DICOM Part 10 streams begin with a 128-byte preamble, left as zeros here, followed
            // by the four-byte ASCII prefix.
            await writer.BaseStream.WriteAsync(new byte[128], 0, 128);                    // Preamble. Not useful to us
            var bytes = System.Text.Encoding.ASCII.GetBytes(DICM.Value);
            await writer.BaseStream.WriteAsync(bytes, 0, bytes.Length);

            // A new UID is generated on every call and passed to both the media storage writer and
            // the SOP instance writer, so those two elements share one value.
            var studyInstanceUid = GenerateUid();
            await WriteAsync(writer, studyInstanceUid);             // Media Storage
            await WriteTransferSyntaxAsync(writer, isLittleEndian);    // Transfer Syntax
            await WriteAsync(writer, date);
            // The meta group end is written after the transfer syntax and date elements of the
            // meta group, and before the first dataset element below.
            await WriteMetaGroupEndAsync(writer);
            await WriteSopInstanceUidAsync(writer, studyInstanceUid);
            // Tag numbers are given in decimal, so (8, 32) is tag (0008,0020). The numeric tags
            // below rise through groups 8, 16, 24 and 32, so new elements should be inserted in
            // order.
            WriteTag(writer, (ushort)8, (ushort)32);
            await WriteDateAsync(writer, date);
            WriteTag(writer, (ushort)8, (ushort)35);
            await WriteDateAsync(writer, date);
            WriteTag(writer, (ushort)8, (ushort)42);
            await WriteDateTimeAsync(writer, date);
            WriteTag(writer, (ushort)8, (ushort)48);
            await WriteTimeAsync(writer, date);
            WriteTag(writer, (ushort)8, (ushort)51);
            await WriteTimeAsync(writer, date);
            WriteTag(writer, (ushort)8, (ushort)80);
            await WriteAsync(writer, "AperioExportedDicom", DataElement.StringTypeId);  
            WriteTag(writer, (ushort)8, (ushort)96);
            await WriteAsync(writer, "SM", DataElement.CodeStringTypeId);
            WriteTag(writer, (ushort)8, (ushort)112);
            await WriteAsync(writer, "DERIVED", DataElement.LongStringTypeId);
            WriteTag(writer, (ushort)8, (ushort)144);
            await WriteAsync(writer, "ORIGINAL", DataElement.CodeStringTypeId);
            WriteTag(writer, (ushort)8, (ushort)513);
            // The offset comes from the machine's local zone for today, not from the date
            // parameter. TimeSpan's "hhmm" format drops the sign, which is why the sign is
            // prepended by hand: an offset of -05:00 becomes "-0500", and +01:00 becomes "+0100".
            var now = TimeZoneInfo.Local.GetUtcOffset(DateTime.Today);
            await WriteAsync(writer, (now < TimeSpan.Zero ? "-" : "+") + now.ToString("hhmm", CultureInfo.InvariantCulture), DataElement.StringTypeId);    // Timezone Offset
            WriteTag(writer, (ushort)8, (ushort)4240);
            await WriteAsync(writer, "DICOM4LIB", DataElement.LongStringTypeId);
            WriteTag(writer, (ushort)8, (ushort)37382);
            await WriteAsync(writer, "TILED_FULL", DataElement.CodeStringTypeId);
            WriteTag(writer, (ushort)16, (ushort)16);
            await WriteAsync(writer, "ORIGINAL", DataElement.CodeStringTypeId);
            WriteTag(writer, (ushort)16, (ushort)32);
            await WriteAsync(writer, ManufacturerIdCode, DataElement.LongStringTypeId);
            WriteTag(writer, (ushort)16, (ushort)48);
            // This element uses today's date rather than the date parameter.
            await WriteDateAsync(writer, DateTime.Today);
            WriteTag(writer, (ushort)16, (ushort)64);
            await WriteAsync(writer, "KD", DataElement.CodeStringTypeId);
            WriteTag(writer, (ushort)24, (ushort)4096);
            await WriteAsync(writer, ManufacturerName.PixelMed, DataElement.LongStringTypeId);
            WriteTag(writer, (ushort)24, (ushort)4128);
            await WriteAsync(writer, "1.0", DataElement.LongStringTypeId);
            WriteTag(writer, (ushort)24, (ushort)36979);
            await WriteDecimalAsync(writer, 0d);
            WriteTag(writer, (ushort)32, (ushort)13);
            await WriteUidAsync(writer, instanceUid);
            WriteTag(writer, DataElement.ElementTag.SeriesInstanceUid);
            await WriteUidAsync(writer, instanceUid);
            WriteTag(writer, (ushort)32, (ushort)16);
            await WriteAsync(writer, studyId, DataElement.StringTypeId);
            WriteTag(writer, (ushort)32, (ushort)17);
            // ImageNumber is formatted with the invariant culture, so digit output does not depend
            // on the machine's locale.
            await WriteAsync(writer, ImageNumber.ToString(CultureInfo.InvariantCulture), DataElement.IntegerStringTypeId);
            WriteTag(writer, (ushort)32, (ushort)19);
            await WriteAsync(writer, instanceNumber.ToString(), DataElement.IntegerStringTypeId);
            WriteTag(writer, (ushort)32, (ushort)32);
            // An empty string is written as the value of this code string element.
            await WriteAsync(writer, string.Empty, DataElement.CodeStringTypeId);
            await WexMetaData(writer);
            // The pixel parameters are written only after all descriptive elements. meanWidth is
            // passed to all three remaining writers, while meanHeight reaches only the last one.
            await WriteAttributesAsync(writer, rows, columns, photometricInterpretation, planarConfiguration, samplesPerPixel, voxelDeepness, meanWidth);
            await WriteAsync(writer, meanWidth, isLittleEndian);
            await WriteAsync(writer, rows, columns, photometricInterpretation, planarConfiguration, samplesPerPixel, voxelDeepness, meanWidth, meanHeight);
        }
    }
}
