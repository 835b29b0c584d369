/*
 * Reads an attachment segment after the shared segment header. With an empty header id nothing
 * more is read and Data stays null. Otherwise the id must match the attachment magic, and then
 * come the payload size, 252 skipped spare and reserved bytes, and the payload.
 */
using Obsarix.Lib.IO;

namespace Obsarix.Lib.Wsi.CarlZeiss.Czi
{
	public class AttachmentSegmentData : SegmentHeader
	{
		private readonly int dataSize;
		public int DataSize { get { return this.dataSize; } }

		private readonly byte[] data;
		public byte[] Data { get { return this.data; } }

		public AttachmentSegmentData(ExtendedBinaryReader br) : base(br)
		{
			if (string.IsNullOrEmpty(this.HeaderId))
				return;

			if (this.HeaderId != CziHeaders.AttachmentMagic)
			{
				throw new WsiException(Literals.ExpectedAttachmentHeader);
			}

			this.dataSize = br.ReadInt32();

			var spare = br.ReadBytes(12);
			var Reserved = br.ReadBytes(128);
			var Reserved2 = br.ReadBytes(112);

			if (DataSize < 0 || DataSize > br.BaseStream.Length - br.BaseStream.Position)
			{
				throw new WsiException(Literals.ExpectedAttachmentHeader);
			}

			this.data = br.ReadBytes(DataSize);
		}
	}
}
