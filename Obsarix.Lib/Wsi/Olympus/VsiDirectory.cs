/*
 * Reads a TIFF directory in the generic way, except that an EXIF sub-directory pointer is followed
 * so its pixel-dimension tags can set Width and Height.
 */
using System.IO;

using Obsarix.Lib.IO;
using Obsarix.Lib.Wsi.GenericTiff;

namespace Obsarix.Lib.Wsi.Olympus
{
	public class VsiDirectory : TiffDirectory
	{
		public string EtsPath { get; set; }

		public VsiDirectory(TiffWsi tiff, ExtendedBinaryReader br, int index, bool bigTiff) : base (tiff, br, index, bigTiff) { }

		protected override bool ProcessDirectoryRecord(ExtendedBinaryReader br, TiffDirectoryRecord record)
		{
			if (record.Tag == TiffTag.ExifIfd && record.Offset != 0)
			{
				// Give special treatment to pointer to EXIF private fields
				long pos = br.BaseStream.Position;
				br.BaseStream.Seek(record.Offset, SeekOrigin.Begin);
				this.ProcessExifRecords(br);
				// Restoring the position lets the directory walk continue with the next record.
				br.BaseStream.Seek(pos, SeekOrigin.Begin);
				return true;
			}

			return base.ProcessDirectoryRecord(br, record);
		}

		private void ProcessExifRecords(ExtendedBinaryReader br)
		{
			long numberOfTags = 0;
			// BigTIFF stores the tag count in 64 bits, classic TIFF in 16.
			if (BigTiff)
				numberOfTags = br.ReadInt64();
			else
				numberOfTags = br.ReadUInt16();

			for (long i = 0; i < numberOfTags; i++)
			{
				TiffDirectoryRecord record = new TiffDirectoryRecord(br, BigTiff);
				// Every other EXIF record is read only to move past it.
				if (record.Tag == TiffTag.ExifPixelXDimension)
					this.Width = record.Offset;
				else if (record.Tag == TiffTag.ExifPixelYDimension)
					this.Height = record.Offset;
			}
		}
	}
}
