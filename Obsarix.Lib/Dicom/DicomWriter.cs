/*
 * Writes DICOM attributes for one tiled, multi-frame image: the pixel description, the specimen
 * and imaged-volume details, the file-meta implementation identifiers, the image type and the
 * creation timestamp. WritePixelModule scales the source size, splits it into tiles of tileWidth
 * by tileHeight, and writes one frame per tile. Each helper writes a tag header with WriteTag and
 * then its value on the same BinaryWriter, so the order of calls is the order of bytes in the
 * output.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Obsarix.Lib.Dicom {
	/// <summary>
	/// A DICOM writer
	/// </summary>
	public partial class DicomWriter {
		private async Task WritePixelModule(BinaryWriter bw, int left, double scale, int top, int width, int height, int tileWidth, int tileHeight) {
			// Floor keeps the scaled size whole; for example, width 1000 at scale 0.5 gives 500
			// columns.
			int columns = Convert.ToInt32(Math.Floor(width * scale));
			int rows = Convert.ToInt32(Math.Floor(height * scale));

			// This is ceiling division, so a partial tile at the edge still counts as a frame. For
			// example, 500 columns with 256-wide tiles gives (500+255)/256 = 2.
			int tilesAcross = (columns + (tileWidth - 1)) / tileWidth;
			int tilesDown = (rows + (tileHeight - 1)) / tileHeight;
			// With 2 tiles across and 2 down, Number of Frames is 4.
			int frames = tilesAcross * tilesDown;

			// Samples per Pixel 3, Planar Configuration 0, and 8 bits allocated and stored with
			// high bit 7 describe interleaved 8-bit colour samples.
			WriteTag(bw, (ushort)0x0028, (ushort)0x0002);
			await A(bw, (ushort)3);
			WriteTag(bw, (ushort)0x0028, (ushort)0x0004);
			await A(bw, le.sl.JF(), le.sl.Jf());
			WriteTag(bw, (ushort)0x0028, (ushort)0x0006);
			await A(bw, (ushort)0);
			WriteTag(bw, (ushort)0x0028, (ushort)0x0008);
			await A(bw, frames.ToString(), le.sl.JG());
			// Rows and Columns hold the tile size, not the whole image, and the cast truncates
			// values above 65535.
			WriteTag(bw, (ushort)0x0028, (ushort)0x0010);
			await A(bw, (ushort)tileHeight);
			WriteTag(bw, (ushort)0x0028, (ushort)0x0011);
			await A(bw, (ushort)tileWidth);
			WriteTag(bw, (ushort)0x0028, (ushort)0x0100);
			await A(bw, (ushort)8);
			WriteTag(bw, (ushort)0x0028, (ushort)0x0101);
			await A(bw, (ushort)8);
			WriteTag(bw, (ushort)0x0028, (ushort)0x0102);
			await A(bw, (ushort)7);
			WriteTag(bw, (ushort)0x0028, (ushort)0x0103);
			await A(bw, (ushort)0);
			WriteTag(bw, (ushort)0x0028, (ushort)0x0301);
			await A(bw, le.sl.Jg(), le.sl.Jf());
			WriteTag(bw, (ushort)0x0028, (ushort)0x2110);
			await A(bw, le.sl.JH(), le.sl.Jf());
			WriteTag(bw, (ushort)0x0028, (ushort)0x2112);
			await A(bw, le.sl.GM(), le.sl.Jh());
			WriteTag(bw, (ushort)0x0028, (ushort)0x2114);
			await A(bw, le.sl.JI(), le.sl.Jf());

			WriteTag(bw, (ushort)0x0040, (ushort)0x0512);
			await A(bw, le.sl.Ji(), le.sl.JA());
			WriteTag(bw, (ushort)0x0040, (ushort)0x0513);
			await a(bw, 0u);
			WriteTag(bw, (ushort)0x0040, (ushort)0x0518);
			await a(bw, 0u);
			WriteTag(bw, (ushort)0x0040, (ushort)0x0555);
			await a(bw, 0u);

			await e(bw);
			WriteTag(bw, (ushort)0x0048, (ushort)0x0001);
			// Dividing micrometres by 1000 gives the Imaged Volume Width in millimetres; for
			// example, 500 columns at 0.25 µm per pixel gives 0.125.
			await A(bw, Convert.ToSingle(columns * _slide.MicrometresPerPixelX / 1000.0));
			WriteTag(bw, (ushort)0x0048, (ushort)0x0002);
			await A(bw, Convert.ToSingle(rows * _slide.MicrometresPerPixelY / 1000.0));
			WriteTag(bw, (ushort)0x0048, (ushort)0x0003);
			await A(bw, 0.0001f);
			// The full scaled size goes here, because Rows and Columns only describe a single
			// frame.
			WriteTag(bw, DataElement.ElementTag.TotalPixelMatrixColumns);
			await b(bw, (uint)columns);
			WriteTag(bw, DataElement.ElementTag.TotalPixelMatrixRows);
			await b(bw, (uint)rows);

			await E(bw);
			WriteTag(bw, (ushort)0x0048, (ushort)0x0010);
			await A(bw, le.sl.Jg(), le.sl.Jf());
			WriteTag(bw, (ushort)0x0048, (ushort)0x0011);
			await A(bw, le.sl.JJ(), le.sl.Jf());
			WriteTag(bw, (ushort)0x0048, (ushort)0x0012);
			await A(bw, le.sl.Jg(), le.sl.Jf());
			WriteTag(bw, (ushort)0x0048, (ushort)0x0102);
			await A(bw, le.sl.Jj(), le.sl.Jh());

			await f(bw);
		}

		private async Task WriteImageType(BinaryWriter bw, bool derived) {
			WriteTag(bw, DataElement.ElementTag.ImageType);

			// The value is built from three parts, and only the middle part depends on derived.
			await A(bw, le.sl.JK() + (derived ? le.sl.ir() : le.sl.CE()) + le.sl.Jk(), le.sl.Jf());
		}

		private async Task WriteImplementationClassUid(BinaryWriter bw) {
			WriteTag(bw, (ushort)0x0002, (ushort)0x0012);
			await b(bw, le.sl.JL());
		}

		private async Task WriteImplementationVersionName(BinaryWriter bw) {
			WriteTag(bw, (ushort)0x0002, (ushort)0x0013);
			await A(bw, le.sl.Jl(), le.sl.JC());
		}

		private async Task WriteInstanceCreation(BinaryWriter bw, DateTime creation) {
			WriteTag(bw, (ushort)0x0008, (ushort)0x0012);
			// The creation date and time both come from the same DateTime, so they describe one
			// instant.
			await a(bw, creation);
			WriteTag(bw, (ushort)0x0008, (ushort)0x0013);
			await B(bw, creation);
		}
	}
}
