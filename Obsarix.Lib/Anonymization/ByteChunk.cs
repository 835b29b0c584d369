using System;

namespace Obsarix.Lib.Anonymization
{
    /// <summary>
    /// One region of one file to blank out, with the way it is replaced chosen by its type.
    /// </summary>
    internal class ByteChunk // Know where chunks of sensitive information need to be edited and how to edit them
    {
        private string file; // File containing sensitive information
        private long offset; // Byte at which the sensitive information starts
        /// <summary>
        /// Upper bound on what is written: replacements are cut to this many bytes.
        /// </summary>
        private long length; // Number of bytes of sensitive information
        /// <summary>
        /// Zero or less means the size is read from the image stored in the chunk.
        /// </summary>
        private int width; // For things that need to be replaced with an image: image's width
        private int height; // For things that need to be replaced with an image: images height
        private ChunkType type; // Chunk type

        public string File
        {
            get { return this.file; }
            set { this.file = value; }
        }
        public long Offset
        {
            get { return this.offset; }
            set { this.offset = value; }
        }
        public long Length
        {
            get { return this.length; }
            set { this.length = value; }
        }
        public int Width
        {
            get { return this.width; }
            set { this.width = value; }
        }
        public int Height
        {
            get { return this.height; }
            set { this.height = value; }
        }
        public ChunkType Type
        {
            get { return this.type; }
            set { this.type = value; }
        }

        // Nested Types
        public enum ChunkType
        {
            JpegImage = 0, // Image, replaced by a blank JPEG
            PngImage = 1, // Image, replaced by a blank PNG
            /// <summary>
            /// Replaced by a zero-filled block whose first two bytes are 128, not by an encoded
            /// image.
            /// </summary>
            ColoredImage = 2, // Single colored image block
            Utf8Text = 3, // UTF-8 text, replaced by spaces
            AsciiText = 4, // ASCII text, replaced by spaces
        }
    }
}
