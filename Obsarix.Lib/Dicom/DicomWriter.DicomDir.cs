/*
 * Writes DICOM header data for a slide's barcode image by reading that image from the slide,
 * writing meta-information that covers the whole image at offset zero with magnification one, then
 * writing its image-specific header. Nothing is written when the slide has no barcode image.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Obsarix.Lib.Dicom
{
    public partial class DicomWriter
    {
        public async Task WriteDicomDir(Stream stream, DateTime seriesDate, string patient, string studyId, int index)
        {
            // Passing true leaves the caller's stream open after this writer is disposed.
            using (var bw = new BinaryWriter(stream, Encoding.Default, true))
            {
                var img = await _slide.ReadAssociatedImage(Wsi.AssociatedImageType.Barcode);
                if (img != null)
                {
                    // The region starts at 0,0 and spans the full image width and height.
                    await WriteFileMetaInformationForDicomDir(bw, seriesDate, img.Width, img.Height, 0, 0, img.Width, img.Height, 1, patient, studyId, index, true, 0);

                    await WriteImageSpecificHeader(bw, (Bitmap)img);

                    img = null;
                }
            }
        }

        /// <summary>
        /// Writes the media storage SOP instance UID tag, then the given UID as its string value.
        /// </summary>
        private async Task WriteFileMetaInformationForDicomDirForSingleFile(BinaryWriter bw, string sopInstance)
        {
            WriteByteElement(bw, DataElement.ElementTag.MediaStorageSopInstanceUid);
            await WriteStringValueElement(bw, sopInstance);
        }

        private async Task WriteFileMetaInformation(BinaryWriter bw, DateTime seriesDate, int width, int height,
            int left, int top, int imageWidth, int imageHeight, double magnification, string patient, string studyId, int index, bool writeUID = true, double scanDuration = 0)
        {
            // The UID is generated first but written only after the shared meta-information.
            var sopInstance = GenerateUid();

            await WriteFileMetaInformationForDicomDir(bw, seriesDate, width, height,
              left, top, imageWidth, imageHeight, magnification, patient, studyId, index, writeUID, scanDuration);

            await WriteFileMetaInformationForDicomDirForSingleFile(bw, sopInstance);
        }


        private async Task WriteFileMetaInformation(BinaryWriter bw)
        {
            // The tag must be written before its value.
            WriteByteElement(bw, DataElement.ElementTag.MediaStorageSopClassUid);
            await WriteStringValueElement(bw, LookupTable.MediaStorageSopClassUids.VlWholeSlideMicroscopyImageStorage.JM());

        }        
    }
}
