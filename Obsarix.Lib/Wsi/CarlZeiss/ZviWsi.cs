/*
 * Reads a ZVI image held in a compound storage file. The constructor parses everything once:
 * image-info tags give the size and stage position, the contents stream gives the item count, and
 * each item becomes a ZviImage. Images are then grouped into time frames, layers and channels by
 * their T, Z and C coordinates, and the scaling info supplies micrometres per pixel. ReadRegion
 * reopens the file on every call and blends each requested channel into one bitmap. GetDescription
 * builds a byte signature from the format, size and a sample of each channel's image data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

using Obsarix.Lib.IO;
using Obsarix.Lib.Ole;

using OpenMcdf;
using System.Drawing.Imaging;
using System.Threading.Tasks;

namespace Obsarix.Lib.Wsi.CarlZeiss
{
	public class ZviWsi : WholeSlideImage
	{
		// ReSharper disable InconsistentNaming
		public enum ZviScalingType : int
		{
			Pixel = 0, // AxioVision uses this, so we assume that it is used to indicate that the image is not scaled

			Meter = 72,
			Micrometer = 76,
			Mil = 84,
		}

		public enum ZviPixelFormat : int
		{
			ByteBGR = 1,
			ByteBGRA = 2,
			Byte = 3,
			Word = 4,
			Long = 5,
			Float = 6,
			Double = 7,
			WordBGR = 8,
			LongBGR = 9,
		}

		// These IDs are specific to the ZVI format.
		public enum Tag : int
		{
			/// <summary>
			/// Only ImageWidth, ImageHeight and the two stage positions are stored by
			/// ReadImageInfo; values under other tags are read and dropped.
			/// </summary>
			BlackValue = 258,
			WhiteValue = 259,
			ChannelName = 1284,
			MultiChannelColor = 1282,
			MultiChannelWeight = 1283,
			AcquisitionBitDepth = 531,
			ImageWidth = 515,
			ImageHeight = 516,
			StagePositionX = 2073,
			StagePositionY = 2074
		}

		// ReSharper restore InconsistentNaming

		/// <summary>
		/// Used to detect brightfield-style images
		/// </summary>
		public bool BrightField { get; private set; }

		/// <summary>
		/// Taken from the contents stream in Read, unlike Width and Height, which come from the
		/// image-info tags.
		/// </summary>
		internal int ContentWidth { get; set; }

		internal int ContentHeight { get; set; }

		/// <summary>
		/// Reset to zero by ReadImageInfo, then possibly replaced by a z = 0 image's position in
		/// Read.
		/// </summary>
		internal double StagePositionX { get; set; }

		internal double StagePositionY { get; set; }

		/// <summary>
		/// Construct a new ZVI image
		/// </summary>
		public ZviWsi(StreamAccessor accessor) : base(accessor)
		{
			// All parsing happens here, so a malformed file makes the constructor throw.
			Read();
		}

		// Each channel is rendered through Channel.Render by ReadRegion itself.
		protected override bool RendersChannels { get { return true; } }

		/// <summary>
		/// The output size is the source size times scale, rounded: srcw 1000 at scale 0.25 gives
		/// 250 pixels. A zero or negative result returns null.
		/// </summary>
		internal override async Task<Bitmap> ReadRegion(int timeFrameIndex, int layerIndex, ChannelRenderOption[] options, long srcx, long srcy, long srcw, long srch, double scale)
		{
			int actualWidth = Convert.ToInt32(Math.Round(srcw * scale));
			int actualHeight = Convert.ToInt32(Math.Round(srch * scale));

			if (actualWidth <= 0 || actualHeight <= 0)
				return null;

			using (Stream s = Accessor.OpenRead(Accessor.Filename))
			using (RootStorage cf = RootStorage.Open(s, StorageModeFlags.LeaveOpen))
			{
				// get the root storage for the file
				Storage root = cf.OpenStorage(Literals.ImageStorage);

				// create our output bitmap
				Bitmap target = new Bitmap(actualWidth, actualHeight, PixelFormat.Format32bppPArgb);
				// The bits stay locked across the whole channel loop so every channel blends into
				// the same buffer; they are unlocked only before returning.
				var targetData = target.LockBits(new Rectangle(0, 0, target.Width, target.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, target.PixelFormat);

				// read all the channels
				for (int i = 0; i < options.Length; ++i)
				{
					// With scaleFactor at 1.0, the requested source extent is srcw by srch itself,
					// and the clamps below keep it at least one pixel.
					var scaleFactor = 1.0;
					
					int tmpSrcWidth = Convert.ToInt32(Math.Round(srcw * scaleFactor));
					int tmpSrcHeight = Convert.ToInt32(Math.Round(srch * scaleFactor));

					if (tmpSrcWidth <= 0) tmpSrcWidth = 1;
					if (tmpSrcHeight <= 0) tmpSrcHeight = 1;

					// options[i].Index picks the channel. Both the source extent and the output
					// size are passed on to the channel's own read.
					using (var sourceBMP = await (TimeFrames[timeFrameIndex].Layers[layerIndex].Channels[options[i].Index] as ZviChannel)
												.ReadRegion(root, srcx, srcy, tmpSrcWidth, tmpSrcHeight, actualWidth, actualHeight, this))
					{
						// blend the channel into the main image
						TimeFrames[timeFrameIndex].Layers[layerIndex].Channels[options[i].Index].Render(sourceBMP, targetData, options[i]);
					}
				}

				// unlock our image data
				target.UnlockBits(targetData);

				return target;
			}
		}

		/// <summary>
		/// Writes the UTF-8 format name, then width, height and physical size, then up to 1024
		/// bytes of stored image data per channel.
		/// </summary>
		internal override byte[] GetDescription()
		{
			using (var ms = new MemoryStream())
			using (var writer = new BinaryWriter(ms))
			{
				var magicNumberBytes = System.Text.Encoding.UTF8.GetBytes(FileFormat);
				ms.Write(magicNumberBytes, 0, magicNumberBytes.Length);
				writer.Write(this.Width);
				writer.Write(this.Height);
				writer.Write(this.PhysicalSize);

				using (var bmpStream = Accessor.OpenRead(Accessor.Filename))
				{
					foreach (var tf in TimeFrames)
						foreach (var layer in tf.Layers)
							foreach (ZviChannel channel in layer.Channels)
							{
								// Get the image data from the center of the range of possible images
								var im = channel.Images[channel.Images.Count / 2];
								magicNumberBytes = new byte[1024];
								bmpStream.Seek(im.ImageDataOffset, SeekOrigin.Begin);

								// Read the number of bytes we can fit in the byte[]
								int read = bmpStream.Read(magicNumberBytes, 0, magicNumberBytes.Length);
								// Near the end of the file fewer than 1024 bytes may come back,
								// and only those are appended.
								if (read > 0) ms.Write(magicNumberBytes, 0, read);
							}
				}

				return ms.ToArray();
			}
		}

		// Do nothing
		protected override void Dispose(bool freeManagedObjects)
		{
		}

		private void Read()
		{
			using (Stream s = Accessor.OpenRead(Accessor.Filename))
			using (RootStorage cf = RootStorage.Open(s, StorageModeFlags.LeaveOpen))
			{
				// read image info:
				// width, height, magic number
				CfbStream mainContent = cf.OpenStream(Literals.ImageInfo);
				// This must run before the layers are built, because new layers take Width and
				// Height from these tags.
				ReadImageInfo(mainContent);

				// read the contents storage
				Storage contents = cf.OpenStorage(Literals.ImageStorage);
				CfbStream tagsContent = contents.OpenStream(Literals.ContentsStream);

				// Each call advances readLocation, so the reads must follow the stream's field
				// order. The first two integers and two strings are skipped.
				long readLocation = 0;
				tagsContent.ReadTaggedInt32(ref readLocation);
				tagsContent.ReadTaggedInt32(ref readLocation);
				tagsContent.ReadString(ref readLocation);
				tagsContent.ReadString(ref readLocation);
				this.ContentWidth = tagsContent.ReadTaggedInt32(ref readLocation);
				this.ContentHeight = tagsContent.ReadTaggedInt32(ref readLocation);
				tagsContent.ReadTaggedInt32(ref readLocation); // acquisition bit depth
				tagsContent.ReadTaggedInt32(ref readLocation); // rescaled bit depth

				int imageCount = tagsContent.ReadTaggedInt32(ref readLocation);

				if (imageCount <= 0) throw new WsiException(Literals.NoImages);

				var result = new List<ZviImage>();
				for (int i = 0; i < imageCount; i++)
					result.Add(new ZviImage(contents.OpenStorage(Literals.ItemPrefix + i + Literals.ItemSuffix)));

				// A single image whose channel colour is -1 is treated as brightfield on white;
				// every other case gets a black background.
				if (imageCount == 1)
				{
					if (result[0].ChannelColor == -1)
					{
						this.BackgroundColor = Color.White;
						this.BrightField = true;
					}
					else
					{
						this.BackgroundColor = Color.Black;
						this.BrightField = false;
					}
				}
				else
				{
					this.BackgroundColor = Color.Black;
					this.BrightField = false;
				}

				this.FileFormat = Literals.ZviFormat;
				this.Compression = result[0].Compression.ToString();
				TimeFrames = new List<TimeFrame>();
				foreach (var im in result)
				{
					// Frames are appended until index T exists, so T = 2 on an empty list adds
					// frames 0, 1 and 2. Layers and channels grow the same way below.
					while (im.Coordinates.T >= TimeFrames.Count)
					{
						TimeFrames.Add(new TimeFrame(this, TimeFrames.Count));
					}

					var tf = TimeFrames[im.Coordinates.T];

					while (im.Coordinates.Z >= tf.Layers.Count)
					{
						tf.Layers.Add(new ImageLayer(tf.Layers.Count, tf, Width, Height));
					}

					var layer = tf.Layers[im.Coordinates.Z];

					// Fills the stage position from a z = 0 image while either coordinate is still
					// zero, so a pair already read from the image-info tags is kept.
					if (im.Coordinates.Z == 0 && (StagePositionX == 0 || StagePositionY == 0)) // grab the positions from the z = 0 entry
					{
						this.StagePositionX = im.StagePositionX;
						this.StagePositionY = im.StagePositionY;
					}

					while (im.Coordinates.C >= layer.Channels.Count)
						layer.Channels.Add(new ZviChannel());

					var channel = layer.Channels[im.Coordinates.C] as ZviChannel;
					// Name and colour are overwritten by each image of the channel, so the last
					// one read wins, and images are appended in item order.
					channel.Name = im.ChannelName;
					channel.Color = im.ChannelColor;
					channel.Images.Add(im);
				}

				// Three leading fields are skipped. The one scale value serves both X and Y, and
				// it is kept only when the scale type is Micrometer; otherwise both become zero.
				Storage scStorage = contents.OpenStorage(Literals.ScalingInfo);
				CfbStream scaleInfo = scStorage.OpenStream(Literals.ContentsStream);
				long offset = 0;
				scaleInfo.ReadTaggedInt32(ref offset); // "ApplicationCount"  v_u32
				scaleInfo.ReadString(ref offset); // "ApplicationId"  v_strz
				scaleInfo.ReadTaggedInt32(ref offset); // "ApplicationMajorRevision"  v_u32
				this.MicrometresPerPixelX = scaleInfo.ReadTaggedDouble(ref offset);
				this.MicrometresPerPixelY = this.MicrometresPerPixelX;
				var scaleType = (ZviScalingType)(scaleInfo.ReadTaggedInt32(ref offset));
				if (scaleType != ZviScalingType.Micrometer)
				{
					this.MicrometresPerPixelX = 0;
					this.MicrometresPerPixelY = 0;
				}
			}
		}

		/// <summary>
		/// Copies the stream into memory, skips 16 bytes, and checks the version and thumbnail
		/// magic. It then walks property records, each made of a type code, a value, a marker 3, a
		/// tag, another marker 3 and four trailing bytes.
		/// </summary>
		private void ReadImageInfo(CfbStream content)
		{
			this.StagePositionX = 0;
			this.StagePositionY = 0;

			MemoryStream ms = new MemoryStream(); content.CopyTo(ms);
			BinaryReader Reader = new BinaryReader(ms);

			// Skip the magic number
			ms.Seek(16, SeekOrigin.Begin);

			// File version - 03 00
			if (Reader.ReadInt16() != 3)
			{
				throw new WsiException(Literals.UnexpectedHeaderValue);
			}

			// Thumbnail magic number: 00 10 00 20
			int thumbnailMagic = Reader.ReadInt32();
			if (thumbnailMagic != 0x20001000)
			{
				throw new WsiException(Literals.ExpectedThumbnailHeader + thumbnailMagic.ToString(Literals.HexFormat));
			}

			// Thumbnail type - 03 00
			Reader.ReadInt16();

			// Now we're supposed to have a list of tag/value pairs
			int count = Reader.ReadInt32();
			// Integer-like types fill nValue and Double fills dValue. Width and height use nValue
			// while stage positions use dValue, so an Int32 value 2048 under ImageWidth sets Width
			// to 2048.
			for (int i = 0; i < count; ++i)
			{
				// read the value
				int nValue = 0;
				double dValue = 0;
				DateTime dtValue = DateTime.MinValue;

				OleType tagType = (OleType)(Reader.ReadInt16());
				switch (tagType)
				{
					case OleType.Empty: break;
					// A return here ends the whole tag walk; values stored by earlier records are
					// kept.
					case OleType.Null: return;
					case OleType.Byte:
						nValue = Reader.ReadByte();
						break;
					case OleType.SignedByte:
						nValue = Reader.ReadSByte();
						break;
					case OleType.Int16:
						nValue = Reader.ReadInt16();
						break;
					case OleType.UInt16:
						nValue = Reader.ReadUInt16();
						break;
					case OleType.Boolean:
						nValue = Reader.ReadInt16();
						break;
					case OleType.Float: return;
					case OleType.UnicodeString:
					case OleType.StoredObject:
						// The length counts bytes of UTF-16 text, and it is bounds-checked before
						// reading. The decoded string is not stored.
						int stringLength = Reader.ReadInt32();
						if (stringLength < 0 || stringLength > ms.Length - ms.Position)
						{
							throw new WsiException(Literals.UnexpectedHeaderValue);
						}
						string stringValue = System.Text.Encoding.Unicode.GetString(Reader.ReadBytes(stringLength)).Trim('\0');
						break;
					case OleType.Currency: return;
					case OleType.Int32:
						nValue = Reader.ReadInt32();
						break;
					case OleType.Blob:
					case OleType.Array:
						// The blob or array body is stepped over by its stated length.
						int blobLength = Reader.ReadInt32();
						// seek forwards and continue reading - not going to parse blobs
						Reader.BaseStream.Seek(blobLength, SeekOrigin.Current);
						break;
					case OleType.Dispatch: return;
					case OleType.Error: return;
					case OleType.Variant: return;
					case OleType.Unknown: return;
					case OleType.Decimal: return;
					case (OleType)15: return;
					case OleType.Double: dValue = Reader.ReadDouble(); break;
					case OleType.Date: dtValue = DateTime.FromOADate(Reader.ReadDouble()); break;
					default:
						// can't get value
						return;
				}

				// read the "code is 3" bit
				if (Reader.ReadInt16() != 3)
				{
					throw new WsiException(Literals.UnexpectedHeaderValue);
				}

				// read the the tag and save the value if this is a tag we're interested in
				var tag = (Tag)Reader.ReadInt32();
				switch (tag)
				{
					case Tag.ImageWidth:
						this.Width = nValue;
						break;
					case Tag.ImageHeight:
						this.Height = nValue;
						break;
					case Tag.StagePositionX:
						this.StagePositionX = dValue;
						break;
					case Tag.StagePositionY:
						this.StagePositionY = dValue;
						break;
				}

				// read the code 3 bit we should expect
				if (Reader.ReadInt16() != 3)
				{
					throw new WsiException(Literals.UnexpectedHeaderValue);
				}
				// skip the last 4 bytes
				Reader.ReadInt32();
			}
		}
	}
}
