/*
 * Builds a multi-resolution slide from a set of DICOM files. The constructor opens each file
 * through the stream accessor and reads its ImageType value to sort it into a pyramid layer, a
 * label, or neither. It then orders the layers by width, works out each layer's downsample factor
 * relative to the widest one, and copies slide metadata from that widest layer. ReadRegion later
 * picks the layer at the requested z offset whose downsample factor is closest to the requested
 * scale, and passes the read to that layer.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Obsarix.Lib.IO;
using Obsarix.Lib.Utils;
using Obsarix.Lib.Wsi;

namespace Obsarix.Lib.Dicom
{
    public class DicomDirectory
    {
		public DicomDirectory(StreamAccessor imageAccessor, IEnumerable<string> files)
		{
			this._imageAccessor = imageAccessor;

			// initialize basic properties
			this.Layers = new List<DicomLayer>();

			// iterate through all files
			foreach(var file in files)
			{
                if(this._imageAccessor.FileExists(file))
				{
                    using var stream = this._imageAccessor.OpenRead(file);
					using var binaryReader = new BinaryReader(stream);

					var item = new DataItem(binaryReader);
					// determine image type
					var imageType = item.FindElements(DataElement.ElementTag.ImageType).FirstOrDefault()?.GetString()?.Split(new [] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                    // Files that lack an ImageType element are skipped.
                    if (imageType == null) { continue; }

                    // A third value equal to the volume constant, or exactly two values, marks a
                    // pyramid layer. Any other file counts as a label only if one of its values
                    // equals the label constant; otherwise it is dropped.
                    if ((imageType.Length >= 3 && imageType[2] == AppConstants.IMAGE_TYPE_VOLUME) || imageType.Length == 2)
                    {
                        Layers.Add(new DicomLayer(this._imageAccessor, item, file));
                    }
                    else if(imageType.Any(a => a == AppConstants.IMAGE_TYPE_LABEL))
                    {
                        // A later label file replaces an earlier one.
                        this.Label = new DicomLayer(this._imageAccessor, item, file) { DownsampleFactor = 1 };
                    }
				}
			}

			// handle case having only label
			if (Layers.Count == 0 && Label != null)
			{
				// With no pyramid layers, the label becomes the only layer, so the sizing code
				// below still has an entry to use.
				Layers.Add(Label);
			}
			else if (Layers.Count == 0)
			{
				// Construction fails when no file produced either a layer or a label.
				throw new DicomException(AppConstants.XX());
			}

			// sort layers
			Layers.Sort((a, b) => a.Width.CompareTo(b.Width));

			// set scale factors
			Layers[Layers.Count - 1].DownsampleFactor = 1;

			// After the ascending sort, the last layer is the widest and gets factor 1. Every
			// other layer gets the widest width divided by its own width, so widths of 40000 and
			// 10000 give a factor of 4.
			double maxWidth = Layers[Layers.Count - 1].Width;
			for(int i = (Layers.Count - 2); i >= 0; i--)
			{
				var layer = Layers[i];
				double width = Layers[i].Width;
				layer.DownsampleFactor = maxWidth / width;
			}

			// initialize whole-slide metadata
			var layerRef = Layers[Layers.Count - 1];
			this.Width = layerRef.Width;
			this.Height = layerRef.Height;
			this.WidthInSlide = layerRef.WidthInSlide;
			this.HeightInSlide = layerRef.HeightInSlide;
			this.XOffsetInSlide = layerRef.XOffsetInSlide;
			this.YOffsetInSlide = layerRef.YOffsetInSlide;
			this.ColorInterpretation = layerRef.ColorInterpretation;
			if(layerRef.Channels != null)
			{
				// The channels are copied into a new array, so replacing entries here leaves the
				// layer's array unchanged.
				this.Channels = new ColorLookupTableChannel[layerRef.Channels.Length];
				for(int i = 0; i < this.Channels.Length; i++)
				{
					this.Channels[i] = layerRef.Channels[i];
                }
            }
			else
			{
				this.Channels = null;
			}

			// z offsets
			this.ZOffsets = Layers.Select(a => a.ZOffset).Distinct().ToArray();
		}

        #region Properties

        /// <summary>
        /// Distinct z offsets across all layers, listed in ascending width order.
        /// </summary>
        public double[] ZOffsets { get; protected set; }

        /// <summary>
        /// Sorted by ascending width, so the last entry is full resolution.
        /// </summary>
        public List<DicomLayer> Layers { get; protected set; }

        /// <summary>
        /// Null when no label file was found.
        /// </summary>
        public DicomLayer Label { get; protected set; }

        public ColorLookupTableChannel[] Channels { get; protected set; }

        public DataElement.PhotometricInterpretation ColorInterpretation { get; protected set; }

        public int Width { get; protected set; }

        public int Height { get; protected set; }

        public double XOffsetInSlide { get; set; }

		public double YOffsetInSlide { get; set; }

		public int XOffset { get; set; }

		public int YOffset { get; set; }

		public double WidthInSlide { get; set; }

		public double HeightInSlide { get; set; }

        #endregion

        #region Methods

		/// <summary>
		/// The width and height arguments are in full-resolution pixels. For example, with scale
		/// 0.25 the target factor is 4, and a width of 1000 reads 250 layer pixels and draws 250
		/// pixels.
		/// </summary>
		public async Task ReadRegion(BitmapData surface, ChannelRenderOption[] channels, double zOffset, int offsetX, int offsetY, int x, int y, int width, int height, double scale)
		{
			// scale values
			var adjustedWidth = System.Convert.ToInt32(width * scale);
			// A request that rounds to zero output pixels draws nothing.
			var adjustedHeight = System.Convert.ToInt32(height * scale);

			// validate if we have enough space to handle
			if(adjustedWidth <= 0 || adjustedHeight <= 0)
			{
				return;
			}

			// First throws if no layer has this z offset.
			var layers = this.Layers.Where(a => a.ZOffset == zOffset).OrderBy(a => Math.Abs(a.DownsampleFactor - (1 / scale)));

			// best match layer
			var bestMatchLayer = layers.First();

			// calculate layer values
			var layerScale = 1 / bestMatchLayer.DownsampleFactor;
			var layerWidth = System.Convert.ToInt32(width * layerScale);
			var layerHeight = System.Convert.ToInt32(height * layerScale);

			// validate if we have enough space to handle
			if(layerWidth <= 0)
			{
				// The layer read is clamped to at least one pixel.
				layerWidth = 1;
			}
			if(layerHeight <= 0)
			{
				layerHeight = 1;
			}

			// read region
			await bestMatchLayer.ReadRegion(surface, channels, offsetX, offsetY, x, y, layerWidth, layerHeight, adjustedWidth, adjustedHeight);
        }

        #endregion

        #region Fields

        /// <summary>
        /// Opens the input files and is passed on to each layer.
        /// </summary>
        private StreamAccessor _imageAccessor;

        #endregion
    }
}
