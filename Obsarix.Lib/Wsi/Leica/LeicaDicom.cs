/*
 * Presents a DICOM dataset as a whole slide image. The constructor reads the dataset through the
 * accessor, maps its compression, builds one time frame with a layer per Z offset, and records
 * label frames as byte chunks. Region reads, the label image and channel rendering are all
 * delegated to the dataset. The layer argument of ReadRegion is used as an index into ZOffsets.
 * GetDescription builds a fingerprint from the format name, the dimensions, the physical size and
 * the leading bytes of the main file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Obsarix.Lib.Anonymization;
using Obsarix.Lib.Dicom;
using Obsarix.Lib.IO;

namespace Obsarix.Lib.Wsi.Leica
{
    public class LeicaDicom : WholeSlideImage
    {
        #region Fields

        /// <summary>
        /// Parsed once in the constructor and used by every later read.
        /// </summary>
        private DicomDataset Dataset;

        #endregion

        #region Constructors

        public LeicaDicom(StreamAccessor accessor) : base(accessor)
        {
            this.Dataset = new DicomDataset(this.Accessor);
            this.FileFormat = Defines.Leica_ScanScopeXML;

            // Compression values not listed here leave Compression as the base class set it.
            switch (this.Dataset.Compression)
            {
                case DicomCompression.Jpeg:
                    this.Compression = Defines.Jpeg;
                    break;
                case DicomCompression.Jpeg2000:
                    this.Compression = Defines.Jpeg2000;
                    break;
                case DicomCompression.Uncompressed:
                    this.Compression = Defines.Uncompressed;
                    break;
            }

            this.TimeFrames = new List<TimeFrame>();
            TimeFrame _timeFrame = new TimeFrame(this, 0);
            this.TimeFrames.Add(_timeFrame);

            this.Width = this.Dataset.Width;
            this.Height = this.Dataset.Height;
            this.MicrometresPerPixelX = this.Dataset.MicrometresPerPixelX;
            this.MicrometresPerPixelY = this.Dataset.MicrometresPerPixelY;

            // Each offset is paired with its position in ZOffsets before sorting. Layers are
            // therefore added in ascending offset order, yet each is built with its original
            // index. Example: offsets [5, -3, 0] add layers with indices 1, 2, 0, in that order.
            foreach (var layerPair in this.Dataset.ZOffsets.Select((zOffset, index) => new { index, zOffset }).OrderBy(pair => pair.zOffset))
            {
                ImageLayer _imageLayer = new ImageLayer(layerPair.index, _timeFrame, this.Width, this.Height);
                _timeFrame.Layers.Add(_imageLayer);

                // A dataset without channels gets one default white channel per layer. Otherwise
                // every layer receives the same Channel objects from the dataset.
                if (this.Dataset.Channels.Count == 0)
                {
                    Channel _channel = new Channel();
                    _channel.Name = Defines.Default_Wet__RGB;
                    _channel.Color = Color.White.ToArgb();
                    _imageLayer.Channels.Add(_channel);
                }
                else
                {
                    _imageLayer.Channels.AddRange(this.Dataset.Channels);
                }
            }

            // the label's frames, for the Anonymizer
            foreach (var label in this.Dataset.Directories.Select(d => d.Label).Where(l => l != null && !this.Dataset.Directories.Any(d => d.Layers.Contains(l))))
            {
                // Only labels that are not also a layer of some directory are recorded. Each label
                // frame becomes one chunk, typed JpegImage for JPEG labels and ColoredImage for
                // any other compression.
                this.ByteChunks.AddRange(label.Frames.Select(f => new ByteChunk { File = label.Path, Offset = f.Offset, Length = f.Length, Type = label.Compression == DicomCompression.Jpeg ? ByteChunk.ChunkType.JpegImage : ByteChunk.ChunkType.ColoredImage }));
            }
        }

        /// <summary>
        /// Palette channels are rendered by the dataset itself.
        /// </summary>
        protected override bool RendersChannels { get { return this.Dataset.Channels.Count > 0; } }

        public override string[] GetFileNames()
        {
            // The main file comes first, then each directory's layer paths and its label path. A
            // null label is dropped, and Distinct lists a file shared by several layers once.
            return new[] { this.Accessor.Filename }.Concat(this.Dataset.Directories.SelectMany(dir => dir.Layers.Append(dir.Label)).Where(layer => layer != null).Select(layer => layer.Path)).Distinct().ToArray();
        }

        /// <summary>
        /// The slide's label is served as its barcode image.
        /// </summary>
        public override List<AssociatedImageType> GetAssociatedImageTypes()
        {
            // Returns a one-entry list when the dataset has a label, and an empty list otherwise.
            return this.Dataset.HasLabel ? new List<AssociatedImageType> { AssociatedImageType.Barcode } : new List<AssociatedImageType>();
        }

        public override async Task<Image> ReadAssociatedImage(AssociatedImageType imageType)
        {
            // Any type other than Barcode yields null.
            return imageType == AssociatedImageType.Barcode ? await this.Dataset.ReadLabel() : null;
        }

        #endregion		

        #region Methods

        internal override async Task<Bitmap> ReadRegion(int timeframe, int layer, ChannelRenderOption[] channels, long x, long y, long w, long h, double scaleFactor)
        {
            // The time frame is ignored because only one exists. The scale factor and channel
            // options pass through unchanged.
            return await this.Dataset.ReadRegion(channels, this.Dataset.ZOffsets[layer], x, y, w, h, scaleFactor);
        }

        internal override byte[] GetDescription()
        {
            using (MemoryStream _stream = new MemoryStream())
            {
                using (BinaryWriter _writer = new BinaryWriter(_stream))
                {
                    // Layout: UTF-8 format name, width, height, physical size, then up to 4096
                    // bytes from the start of the main file.
                    byte[] _signature = Encoding.UTF8.GetBytes(this.FileFormat);
                    _stream.Write(_signature,0, _signature.Length);
                    _writer.Write(this.Width);
                    _writer.Write(this.Height);
                    _writer.Write(this.PhysicalSize);

                    using (Stream _imageStream = Accessor.OpenRead(Accessor.Filename))
                    {
                        // Math.Min caps the read, so a file shorter than 4096 bytes is copied in
                        // full.
                        _signature = new byte[Math.Min(4096, _imageStream.Length)];
                        _imageStream.Read(_signature, 0, (int)_signature.Length);
                        _stream.Write(_signature, 0, _signature.Length);
                    }

                    return _stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Nothing is released here; the class holds no resources of its own.
        /// </summary>
        protected override void Dispose(bool freeManagedObjects) { }

        #endregion
    }
}
