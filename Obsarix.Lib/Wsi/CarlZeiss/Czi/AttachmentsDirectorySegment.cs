/*
 * Reads an attachment directory segment after the shared segment header. An empty id gives an
 * empty entry list. A matching id is followed by an entry count, 252 skipped bytes and that many
 * entries read back to back, so each entry must consume exactly its own bytes.
 */
using System;

using Obsarix.Lib.IO;

namespace Obsarix.Lib.Wsi.CarlZeiss.Czi
{
	public class AttachmentsDirectorySegment : SegmentHeader
	{
		public int EntryCount { get; set; }
		public class AttachmentEntryA1
		{
			public string Name { get; }
			public byte[] SchemaType { get; }
			public byte[] Reserved { get; }
			public long FilePosition { get; }
			public int FilePart { get; }
			public Guid ContentGuid { get; }
			public object ContentFileType { get; }

			public AttachmentEntryA1(ExtendedBinaryReader br)
			{
				SchemaType = br.ReadBytes(2);
				Reserved = br.ReadBytes(10);
				FilePosition = br.ReadInt64();
				FilePart = br.ReadInt32();
				ContentGuid = new Guid(br.ReadBytes(16));
				ContentFileType = br.ReadNullTerminatedString(8, System.Text.Encoding.UTF8);
				Name = br.ReadNullTerminatedString(80, System.Text.Encoding.UTF8);
			}
		}

		private readonly AttachmentEntryA1[] attachmentEntries;

		public AttachmentsDirectorySegment(ExtendedBinaryReader br) : base(br)
		{

			
			if (string.IsNullOrEmpty(this.HeaderId))
			{
				EntryCount = 0;
				// Entries is an empty array here, not null.
				this.attachmentEntries = new AttachmentEntryA1[EntryCount];
			}
			else
			{
				if (this.HeaderId != CziHeaders.AttachmentDirectoryMagic)
				{
					throw new WsiException(Literals.ExpectedAttachmentsDirectoryHeader);
				}

				EntryCount = br.ReadInt32();
				br.BaseStream.Seek(252, System.IO.SeekOrigin.Current);
				// Each entry is budgeted at 128 bytes. The long cast keeps the product from
				// overflowing: 20,000,000 entries need 2,560,000,000 bytes, past int range.
				if (EntryCount < 0 || (long)EntryCount * 128 > br.BaseStream.Length - br.BaseStream.Position)
				{
					throw new WsiException(Literals.ExpectedAttachmentsDirectoryHeader);
				}
				this.attachmentEntries = new AttachmentEntryA1[EntryCount];
				for (int i = 0; i < this.Entries.Length; i++)
				{
					this.Entries[i] = new AttachmentEntryA1(br);
				}
			}
			
		}

		public AttachmentEntryA1[] Entries { get { return this.attachmentEntries; } }
	}
}
