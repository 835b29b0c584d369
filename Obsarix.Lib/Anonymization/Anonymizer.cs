using Obsarix.Lib.IO;
using Obsarix.Lib.Wsi;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace Obsarix.Lib.Anonymization
{
    /// <summary>
    /// Anonymizer class allows to anonymize one or more <see cref="WholeSlideImage"/> objects
    /// </summary>
    public class Anonymizer
    {
        /// <summary>
        /// Copy a source file to a destination file, unless a copy already exists
        /// </summary>
        /// <param name="accessor">The file system accessor</param>
        /// <param name="chunk">The binary chunks that where found to contain privileged information</param>
        private static void CopyCleartextChunkFile(StreamAccessor accessor, ByteChunk chunk)
        {
            // Backup name is the original name with a suffix from le.sl.CL() inserted before the
            // extension, kept in the same directory.
            string destFile =
                Path.GetFileNameWithoutExtension(chunk.File) + le.sl.CL() + Path.GetExtension(chunk.File);
            destFile = Path.Combine(Path.GetDirectoryName(chunk.File), destFile);
            // determine if a copy already exists, if so, return
            if (accessor.FileExists(destFile)) { return; }
            // copy source in destination
            accessor.Copy(chunk.File, destFile);
        }

        /// <summary>
        /// Handle a text box byte chunk
        /// </summary>
        /// <param name="stream">The stream</param>
        /// <param name="chunk">The byte chunk as defined in the manifest</param>
        private static void AnonymizeTextBox(Stream stream, ByteChunk chunk)
        {
            // One space per byte of the chunk; for both encodings a space is a single byte, so the
            // text fills the region exactly.
            string text = new string(' ', (int)chunk.Length);
            byte[] textBytes;
            if (chunk.Type == ByteChunk.ChunkType.Utf8Text)
            {
                textBytes = Encoding.UTF8.GetBytes(text);
            }
            else
            {
                textBytes = Encoding.ASCII.GetBytes(text);
            }
            byte[] validBytes;
            // Never write past the chunk, or bytes of the neighbouring structure in the file would
            // be overwritten.
            if (textBytes.Length > chunk.Length)
            {
                validBytes = new byte[chunk.Length];
                Array.Copy(textBytes, validBytes, validBytes.Length);
            }
            else
            {
                validBytes = textBytes;
            }
            stream.Seek(chunk.Offset, SeekOrigin.Begin);
            stream.Write(validBytes, 0, validBytes.Length);
        }

        /// <summary>
        /// Handle an image byte chunk
        /// </summary>
        /// <param name="stream">The stream</param>
        /// <param name="chunk">The byte chunk as defined in the manifest</param>
        private static void AnonymizeImage(Stream stream, ByteChunk chunk)
        {
            // Missing dimensions are taken by decoding the original image in the chunk, so the
            // blank replacement keeps the same size.
            if (chunk.Width <= 0 || chunk.Height <= 0)
            {
                stream.Seek(chunk.Offset, SeekOrigin.Begin);
                byte[] rawBytes = new byte[chunk.Length];
                stream.Read(rawBytes, 0, rawBytes.Length);
                using (Image originalImage = Image.FromStream(new MemoryStream(rawBytes)))
                {
                    // This changes the chunk itself, so later use of the same chunk skips the
                    // decode.
                    chunk.Width = originalImage.Width;
                    chunk.Height = originalImage.Height;
                }
            }
            using (Bitmap bitmap = new Bitmap(chunk.Width, chunk.Height))
            {
                using (Graphics graph = Graphics.FromImage(bitmap))
                {
                    // The blank image is plain white.
                    graph.Clear(Color.White);
                    // Any image type other than JPEG is saved as PNG.
                    ImageFormat imageFormatType = ImageFormat.Png;
                    if (chunk.Type == ByteChunk.ChunkType.JpegImage)
                    {
                        imageFormatType = ImageFormat.Jpeg;
                    }
                    using (MemoryStream ms = new MemoryStream())
                    {
                        bitmap.Save(ms, imageFormatType);
                        byte[] imageBytes = ms.ToArray();
                        byte[] validBytes;
                        // An encoded image longer than the chunk is cut to the chunk length, so
                        // the written bytes may not form a complete image; a shorter one leaves
                        // the old trailing bytes in place.
                        if (imageBytes.Length > chunk.Length)
                        {
                            validBytes = new byte[chunk.Length];
                            Array.Copy(imageBytes, validBytes, validBytes.Length);
                        }
                        else
                        {
                            validBytes = imageBytes;
                        }
                        stream.Seek(chunk.Offset, SeekOrigin.Begin);
                        stream.Write(validBytes, 0, validBytes.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Handle a single colored image box byte chunk
        /// </summary>
        /// <param name="stream">The stream</param>
        /// <param name="chunk">The byte chunk as defined in the manifest</param>
        private static void AnonymizeColoredImage(Stream stream, ByteChunk chunk)
        {
            // The region is zeroed except for the first two bytes, set to 128; this needs a chunk
            // length of at least two or the index fails.
            byte[] validBytes = new byte[chunk.Length];
            validBytes[0] = 128;
            validBytes[1] = 128;
            stream.Seek(chunk.Offset, SeekOrigin.Begin);
            stream.Write(validBytes, 0, validBytes.Length);
        }

        /// <summary>
        /// Anonymize a file (on disk), based on the manifest definition (file + byte chunks).
        /// </summary>
        /// <param name="accessor"></param>
        /// <param name="wsi">The whole slide image to anonymize</param>
        /// <param name="keepCopy">Whether or not to keep a copy of the original file.</param>
        public static void Anonymize(StreamAccessor accessor, WholeSlideImage wsi, bool keepCopy)
        {
            // Each chunk opens its own stream, so several chunks may target the same file and each
            // is written in place.
            foreach (ByteChunk chunk in wsi.ByteChunks)
            {
                // The backup is made before the file is opened for writing, so it holds the bytes
                // as they are before this chunk is changed.
                if (keepCopy)
                {
                    // as requested, save copies of the uncensored binary chunks that we are about to destroy.
                    CopyCleartextChunkFile(accessor, chunk);
                }
                using (Stream fileStream = accessor.OpenWrite(chunk.File))
                {
                    // A chunk type not listed here leaves the file unchanged.
                    switch (chunk.Type)
                    {
                        case ByteChunk.ChunkType.AsciiText:
                        case ByteChunk.ChunkType.Utf8Text:
                            AnonymizeTextBox(fileStream, chunk);
                            break;
                        case ByteChunk.ChunkType.JpegImage:
                        case ByteChunk.ChunkType.PngImage:
                            AnonymizeImage(fileStream, chunk);
                            break;
                        case ByteChunk.ChunkType.ColoredImage:
                            AnonymizeColoredImage(fileStream, chunk);
                            break;
                    }
                }
            }
        }
    }
}
