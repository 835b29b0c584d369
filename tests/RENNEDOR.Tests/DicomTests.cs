/*
 * Builds whole-slide DICOM files in explicit VR little endian with a small element writer, groups
 * them under a DICOMDIR, and checks the server's size, scale, layers, tiles, regions, label,
 * palette colours and file list against the source bitmaps. WriteImage cuts an image into
 * 256-pixel JPEG frames and states the total pixel matrix and the physical size. WriteDicomdir
 * lists the files as records of one sequence. JPEG frames are lossy, so most pixel checks allow a
 * mean difference of up to 4.
 */
using System.Drawing;
using System.Text;
using System.Text.Json;

namespace RENNEDOR.Tests;

/// <summary>
/// Leica whole-slide DICOM sets: a DICOMDIR that references the pyramid levels and the label.
/// </summary>
[Collection("server")]
public class DicomTests
{
    private readonly ServerFixture server;

    public DicomTests(ServerFixture server)
    {
        this.server = server;
    }

    /// <summary>Explicit VR little endian elements.</summary>
    private class Writer
    {
        public readonly MemoryStream Stream = new();
        private readonly BinaryWriter w;
        public Writer() { w = new BinaryWriter(Stream); }

        public Writer Element(uint tag, string vr, byte[] value)
        {
            // DICOM values must have even length: UI and OB pad with a zero byte, and other VRs
            // pad with a space.
            if (value.Length % 2 == 1) value = value.Append(vr == "UI" || vr == "OB" ? (byte)0 : (byte)' ').ToArray();
            w.Write((ushort)(tag >> 16)); w.Write((ushort)tag); w.Write(Encoding.ASCII.GetBytes(vr));
            // OB, OW, SQ and UT take two reserved bytes and a 4-byte length; the other VRs take a
            // 2-byte length.
            if (vr is "OB" or "OW" or "SQ" or "UT") { w.Write((ushort)0); w.Write((uint)value.Length); } else w.Write((ushort)value.Length);
            w.Write(value);
            return this;
        }
        public Writer Text(uint tag, string vr, string text) => Element(tag, vr, Encoding.ASCII.GetBytes(text));
        /// <summary>
        /// One value is written as US and more than one as OW, so the three-value LUT descriptors
        /// and the tables are written as OW.
        /// </summary>
        public Writer Short(uint tag, params ushort[] values) => Element(tag, values.Length > 1 ? "OW" : "US", values.SelectMany(BitConverter.GetBytes).ToArray());
        public Writer Long(uint tag, uint value) => Element(tag, "UL", BitConverter.GetBytes(value));
        public Writer Float(uint tag, float value) => Element(tag, "FL", BitConverter.GetBytes(value));

        /// <summary>A sequence of undefined length whose items are the writers given.</summary>
        public Writer Sequence(uint tag, params Writer[] items)
        {
            // The length is undefined (0xFFFFFFFF), so each item carries its own length, and a
            // delimiter item of length 0 ends the sequence.
            w.Write((ushort)(tag >> 16)); w.Write((ushort)tag); w.Write(Encoding.ASCII.GetBytes("SQ")); w.Write((ushort)0); w.Write(uint.MaxValue);
            foreach (var item in items) { w.Write((ushort)0xFFFE); w.Write((ushort)0xE000); w.Write((uint)item.Stream.Length); w.Write(item.Stream.ToArray()); }
            w.Write((ushort)0xFFFE); w.Write((ushort)0xE0DD); w.Write(0u);
            return this;
        }

        /// <summary>Encapsulated pixel data: an empty offset table, then one fragment a frame.</summary>
        public Writer Encapsulated(IEnumerable<byte[]> frames)
        {
            w.Write((ushort)0x7FE0); w.Write((ushort)0x0010); w.Write(Encoding.ASCII.GetBytes("OB")); w.Write((ushort)0); w.Write(uint.MaxValue);
            w.Write((ushort)0xFFFE); w.Write((ushort)0xE000); w.Write(0u);
            // Frames of odd length get a zero byte, so every item length is even; the delimiter
            // item after the last frame ends the pixel data.
            foreach (var f in frames) { var frame = f.Length % 2 == 1 ? f.Append((byte)0).ToArray() : f; w.Write((ushort)0xFFFE); w.Write((ushort)0xE000); w.Write((uint)frame.Length); w.Write(frame); }
            w.Write((ushort)0xFFFE); w.Write((ushort)0xE0DD); w.Write(0u);
            return this;
        }

        /// <summary>Writes the file: preamble, DICM, the transfer syntax, then these elements.</summary>
        public void Save(string path, string transferSyntax)
        {
            // Only the transfer syntax UID goes into the file meta group, which is written in
            // explicit little endian like the rest.
            var meta = new Writer().Text(0x00020010, "UI", transferSyntax);
            File.WriteAllBytes(path, new byte[128].Concat(Encoding.ASCII.GetBytes("DICM")).Concat(meta.Stream.ToArray()).Concat(Stream.ToArray()).ToArray());
        }
    }

    private const string JpegBaseline = "1.2.840.10008.1.2.4.50", ExplicitLittle = "1.2.840.10008.1.2.1";

    /// <summary>An image of tiles of 256 as JPEG frames; imageType names it VOLUME or LABEL; total,
    /// when given, is the size the header states.</summary>
    private static void WriteImage(string path, Bitmap image, string imageType, double widthInMm, Size? total = null)
    {
        var frames = new List<byte[]>();
        // Frames go row by row from the top left, so 1000×700 gives 4 × 3 = 12 frames. Edge frames
        // stay 256×256 with only part of them drawn from the image.
        for (int y = 0; y < image.Height; y += 256)
            for (int x = 0; x < image.Width; x += 256)
            {
                using var tile = new Bitmap(256, 256);
                using (var g = Graphics.FromImage(tile)) g.DrawImage(image, new Rectangle(0, 0, 256, 256), new Rectangle(x, y, 256, 256), GraphicsUnit.Pixel);
                var jpeg = new MemoryStream();
                tile.Save(jpeg, System.Drawing.Imaging.ImageFormat.Jpeg);
                frames.Add(jpeg.ToArray());
            }
        // Writes the image type, a series UID shared by every image, 3 samples in YBR_FULL_422,
        // the frame count, 256×256 frames of 8 bits, the imaged width and height in mm and the
        // total pixel matrix. The height follows the aspect ratio, 0.25 × 700 / 1000 = 0.175 mm,
        // and 0.25 mm over 1000 columns is the 0.25 µm per pixel asserted below.
        new Writer().Text(0x00080008, "CS", $"DERIVED\\PRIMARY\\{imageType}\\NONE").Text(0x0020000E, "UI", "1.2.3.4")
            .Short(0x00280002, 3).Text(0x00280004, "CS", "YBR_FULL_422").Text(0x00280008, "IS", frames.Count.ToString())
            .Short(0x00280010, 256).Short(0x00280011, 256).Short(0x00280100, 8)
            .Float(0x00480001, (float)widthInMm).Float(0x00480002, (float)(widthInMm * image.Height / image.Width))
            .Long(0x00480006, (uint)(total ?? image.Size).Width).Long(0x00480007, (uint)(total ?? image.Size).Height)
            .Encapsulated(frames).Save(path, JpegBaseline);
    }

    /// <summary>
    /// Writes one PATIENT record, then a STUDY record per file whose referenced file ID is the path
    /// given, with backslashes between the path components.
    /// </summary>
    private static void WriteDicomdir(string path, params string[] files) =>
        new Writer().Sequence(0x00041220, new[] { new Writer().Text(0x00041430, "CS", "PATIENT") }
            .Concat(files.Select(f => new Writer().Text(0x00041430, "CS", "STUDY").Text(0x00041500, "CS", f))).ToArray())
            .Save(path, ExplicitLittle);

    [Fact]
    public async Task DicomdirWithTwoLevelsAndALabel()
    {
        // IMAGES is created under dicom and dir is its parent, so the DICOMDIR sits beside the
        // IMAGES folder it refers to.
        var dir = Directory.CreateDirectory(Path.Combine(server.Slides, "dicom", "IMAGES")).Parent.FullName;
        using var image = Pixels.Gradient(1000, 700);
        using var label = Pixels.Gradient(256, 128);
        WriteImage(Path.Combine(dir, "IMAGES", "L0"), image, "VOLUME", 0.25);
        // L1 keeps the 0.25 mm width over half the pixels, so its pixels are twice the size of
        // L0's.
        WriteImage(Path.Combine(dir, "IMAGES", "L1"), Pixels.Half(image), "VOLUME", 0.25);
        WriteImage(Path.Combine(dir, "IMAGES", "LABEL"), label, "LABEL", 0.25);
        var root = Path.Combine(dir, "DICOMDIR");
        WriteDicomdir(root, "IMAGES\\L0", "IMAGES\\L1", "IMAGES\\LABEL");

        var info = await server.Info(root);
        Assert.Equal(1000, info.GetProperty("Width").GetInt64());
        Assert.Equal(700, info.GetProperty("Height").GetInt64());
        Assert.Equal(0.25, info.GetProperty("MicrometresPerPixelX").GetDouble(), 4);
        // Three images are referenced, yet only one layer is expected.
        Assert.Equal(1, info.GetProperty("TimeFrames")[0].GetProperty("Layers").GetArrayLength());

        // Tile (1,0) at full resolution covers columns 512 to 999, the 488 left of 1000, and rows
        // 0 to 511.
        using var full = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(root)}&x=1&y=0&z=1&format=png");
        Assert.InRange(Pixels.MeanDifference(image, full, new Rectangle(512, 0, 488, 512)), 0, 4);
        // At level 0 the 500×350 half image fits in a single 512-pixel tile.
        using var reduced = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(root)}&x=0&y=0&z=0&format=png");
        Assert.InRange(Pixels.MeanDifference(Pixels.Half(image), reduced), 0, 4);
        // The region spans x 200 to 700 and y 300 to 600, so it crosses frame edges at x = 256 and
        // 512 and at y = 512.
        using var region = await server.GetImage($"/region?pathOrUid={ServerFixture.Query(root)}&x=200&y=300&width=500&height=300&scale=1&format=png");
        Assert.InRange(Pixels.MeanDifference(image, region, new Rectangle(200, 300, 500, 300)), 0, 4);
        using var barcode = await server.GetImage($"/barcode?pathOrUid={ServerFixture.Query(root)}");
        Assert.InRange(Pixels.MeanDifference(label, barcode), 0, 4);

        var files = (await server.Json($"/api/json/EnumerateAllFilesForSlide?pathOrUid={ServerFixture.Query(root)}")).EnumerateArray().Select(e => e.GetString());
        // Ordinal order puts DICOMDIR first and L0 and L1 before LABEL, because digits sort below
        // capital letters.
        Assert.Equal(new[] { "DICOMDIR", "L0", "L1", "LABEL" }, files.Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
    }

    [Fact]
    public async Task TheLabelOfALargeSlideAtItsOwnSize()
    {
        var dir = Directory.CreateDirectory(Path.Combine(server.Slides, "dicomlarge")).FullName;
        using var label = Pixels.Gradient(300, 120);
        // The header claims 40000×30000 pixels over 10 mm, but only one 256×256 frame is written;
        // the test only requests the label.
        WriteImage(Path.Combine(dir, "L0"), Pixels.Gradient(256, 256), "VOLUME", 10, new Size(40000, 30000));
        // The 300×120 label becomes two frames side by side, and the barcode must match it at its
        // own size.
        WriteImage(Path.Combine(dir, "LABEL"), label, "LABEL", 0.25);
        var root = Path.Combine(dir, "DICOMDIR");
        WriteDicomdir(root, "L0", "LABEL");

        using var barcode = await server.GetImage($"/barcode?pathOrUid={ServerFixture.Query(root)}");
        Assert.InRange(Pixels.MeanDifference(label, barcode), 0, 4);
    }

    [Fact]
    public async Task PaletteColourChannel()
    {
        var dir = Directory.CreateDirectory(Path.Combine(server.Slides, "dicompalette")).FullName;
        // Builds 64 columns by 32 rows of one byte each, every row running 0, 4, ..., 252.
        var values = Enumerable.Range(0, 64 * 32).Select(i => (byte)(i % 64 * 4)).ToArray();
        var lut = Enumerable.Range(0, 256).ToArray();
        // tables of 8-bit and of 16-bit entries give the same colours
        foreach (var bits in new ushort[] { 8, 16 })
        {
            // 257 widens an 8-bit entry to 16 bits: 255 × 257 = 65535.
            int unit = bits == 16 ? 257 : 1;
            // An optical path item named DAPI whose red table rises, green stays 0 and blue falls.
            // Each descriptor gives 256 entries, a first mapped value of 0 and the entry bit
            // depth.
            var path = new Writer().Text(0x00480106, "SH", "DAPI")
                .Short(0x00281101, 256, 0, bits).Short(0x00281102, 256, 0, bits).Short(0x00281103, 256, 0, bits)
                .Short(0x00281201, lut.Select(v => (ushort)(v * unit)).ToArray()).Short(0x00281202, lut.Select(v => (ushort)0).ToArray()).Short(0x00281203, lut.Select(v => (ushort)((255 - v) * unit)).ToArray());
            var file = Path.Combine(dir, $"fluorescence{bits}.dcm");
            // One frame of 32 rows and 64 columns in PALETTE COLOR, with native pixel data in
            // explicit little endian and the optical path sequence attached.
            new Writer().Text(0x00080008, "CS", "DERIVED\\PRIMARY\\VOLUME\\NONE").Text(0x0020000E, "UI", "9.8.7")
                .Short(0x00280002, 1).Text(0x00280004, "CS", "PALETTE COLOR").Text(0x00280008, "IS", "1")
                .Short(0x00280010, 32).Short(0x00280011, 64).Short(0x00280100, 8).Float(0x00480001, 0.032f).Float(0x00480002, 0.016f)
                .Sequence(0x00480105, path).Element(0x7FE00010, "OB", values).Save(file, ExplicitLittle);

            var info = await server.Info(file);
            Assert.Equal("DAPI", info.GetProperty("TimeFrames")[0].GetProperty("Layers")[0].GetProperty("Channels")[0].GetProperty("Name").GetString());

            var tile = $"/tile?pathOrUid={ServerFixture.Query(file)}&x=0&y=0&z=0&format=png&channels=0";
            using (var coloured = await server.GetImage(tile))
                Assert.Equal(values.Take(64).Select(v => v * v / 255 << 16 | v * (255 - v) / 255), Pixels.Read(coloured, new Rectangle(0, 0, 64, 1)).Select(p => p & 0xFFFFFF));
            // an empty clipping window gives black, not an error
            using (var closed = await server.GetImage(tile + "&channelClipping=50,50"))
                Assert.All(Pixels.Read(closed), p => Assert.Equal(0, p & 0xFFFFFF));
        }
    }
}
