/*
 * Reads a run of chunks filling size bytes from the current position, each being a 16-byte GUID, a
 * 32-bit payload length and the payload. A BitmapGuid payload splits into a 16-byte header (width,
 * height, reserved word, stride) and the mask bytes; any other payload is stepped over. IsMask
 * turns true once a bitmap chunk is read, and if several appear the last one's values stand.
 */
using System;

using Obsarix.Lib.IO;

namespace Obsarix.Lib.Wsi.CarlZeiss.Czi
{
	public class AttachmentChunkContainer
	{
		public int Width { get; }
		public int Height { get; }
		public int Stride { get; }
		public byte[] MaskBytes { get; }
		public static readonly Guid BitmapGuid = new Guid(new byte[] { 0x67, 0xea, 0xe3, 0xcb, 0xfc, 0x5b, 0x2b, 0x49, 0xa1, 0x6a, 0xec, 0xe3, 0x78, 0x03, 0x14, 0x48 });

		public Guid HeaderId { get; }

		public AttachmentChunkContainer(ExtendedBinaryReader br, int size)
		{
			long startPos = br.BaseStream.Position;

			while ((br.BaseStream.Position - startPos) < size)
			{
				Guid ContentGuid = new Guid(br.ReadBytes(16));
				var dataSize = br.ReadInt32();

				if (ContentGuid.Equals(AttachmentChunkContainer.BitmapGuid)) // read mask
				{
					HeaderId = ContentGuid;
					// The payload must hold the whole 16-byte header and fit in what remains of
					// the stream.
					if (dataSize < 16 || dataSize > br.BaseStream.Length - br.BaseStream.Position)
					{
						throw new WsiException(Literals.ExpectedAttachmentHeader);
					}
					byte[] bitmapAttachmentBytesheader = br.ReadBytes(dataSize);
					this.Width = BitConverter.ToInt32(bitmapAttachmentBytesheader, 0);
					this.Height = BitConverter.ToInt32(bitmapAttachmentBytesheader, 4);
					var reserved = BitConverter.ToInt32(bitmapAttachmentBytesheader, 8); // Reserved UINT32 bits  = 32 Bits always zero
					this.Stride = BitConverter.ToInt32(bitmapAttachmentBytesheader, 12);
					// The mask is the payload minus its header, so a 116-byte payload leaves 100
					// mask bytes.
					MaskBytes = new byte[bitmapAttachmentBytesheader.Length - 16];
					Array.Copy(bitmapAttachmentBytesheader, 16, MaskBytes, 0, MaskBytes.Length);
				}
				else // another chunk's payload is skipped
				{
					br.BaseStream.Position += dataSize;
				}

			}
		}

		public bool IsMask { get { return HeaderId.Equals(AttachmentChunkContainer.BitmapGuid); } }


	}
}
