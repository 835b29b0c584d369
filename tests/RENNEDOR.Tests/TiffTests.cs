/*
 * Writes TIFF files with TestTiff and reshapes some of them with the tiffcp tool into tiled,
 * striped, compressed, BigTIFF and big-endian layouts. It then checks the server's info, tiles,
 * regions and label image against the source pixels. The OME-TIFF tests put OME XML in the first
 * page's description, so channel names, colours, planes and multi-file sets come from that XML.
 * Ifd writes raw IFDs by hand for the SubIFD pyramid, which TestTiff.Write receives as an extra
 * tag whose bytes depend on the position where they land.
 */
using System.Drawing;
using System.Text.Json;

namespace RENNEDOR.Tests;

/// <summary>
/// Generic tiled and striped TIFFs (tiffcp makes the layouts and compressions) and OME-TIFFs.
/// </summary>
[Collection("server")]
public class TiffTests
{
    private readonly ServerFixture server;
    private readonly string dir;

    public TiffTests(ServerFixture server)
    {
        this.server = server;
        dir = Directory.CreateDirectory(Path.Combine(server.Slides, "tiff")).FullName;
    }

    [Fact]
    public async Task TiledJpegPyramidWithALabel()
    {
        using var image = Pixels.Gradient(1000, 700);
        using var label = Pixels.Gradient(240, 120);
        var source = Path.Combine(dir, "pyramid-source.tif");
        // Three pages: the full image described "slide" at 0.25 micrometres per pixel, a half-size
        // level and the label. Only the label becomes an associated image, listed as Barcode.
        TestTiff.Write(source, TestTiff.Rgb(image, "slide", 0, 0.25), TestTiff.Rgb(Pixels.Half(image), "", 1), TestTiff.Rgb(label, "label", 1));
        var file = Path.Combine(dir, "pyramid.tif");
        // tiffcp rewrites every page as 256 by 256 JPEG tiles at quality 95.
        TestTiff.Run("tiffcp", $"-c jpeg:95 -t -w 256 -l 256 {source} {file}");

        var info = await server.Info(file);
        Assert.Equal(1000, info.GetProperty("Width").GetInt64());
        // z=1 is full resolution and z=0 the half-size page, each cut into 512-pixel server tiles.
        Assert.Equal(1, info.GetProperty("MaxZoomLevel").GetInt32());
        Assert.Equal(0.25, info.GetProperty("MicrometresPerPixelX").GetDouble(), 6);
        Assert.Equal(new[] { "Barcode" }, info.GetProperty("AssociatedImageTypes").EnumerateArray().Select(e => e.GetString()));

        using var full = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(file)}&x=1&y=1&z=1&format=png");
        // Tile (1, 1) at z=1 covers pixels 512 to 999 across and 512 to 699 down, hence the 488 by
        // 188 rectangle.
        Assert.InRange(Pixels.MeanDifference(image, full, new Rectangle(512, 512, 488, 188)), 0, 3);
        using var reduced = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(file)}&x=0&y=0&z=0&format=png");
        Assert.InRange(Pixels.MeanDifference(Pixels.Half(image), reduced), 0, 3);
        using var region = await server.GetImage($"/region?pathOrUid={ServerFixture.Query(file)}&x=300&y=200&width=400&height=300&scale=1&format=png");
        Assert.InRange(Pixels.MeanDifference(image, region, new Rectangle(300, 200, 400, 300)), 0, 3);
        using var barcode = await server.GetImage($"/barcode?pathOrUid={ServerFixture.Query(file)}");
        Assert.Equal(label.Size, barcode.Size);
        // The label went through JPEG as well, and a difference of up to 4 is allowed for it.
        Assert.InRange(Pixels.MeanDifference(label, barcode), 0, 4);
    }

    [Fact]
    public async Task StripedCompressedBigAndBigEndianTiffsDecodeExactly()
    {
        using var image = Pixels.Pattern(300, 200);
        var source = Path.Combine(dir, "plain.tif");
        TestTiff.Write(source, TestTiff.Rgb(image));
        // Each option set is a lossless layout of the same source: LZW with predictor 2 in 64-row
        // strips, Deflate in 50-row strips, PackBits, BigTIFF (-8) tiled at 128 pixels, and
        // big-endian (-B). The whole region must therefore match pixel for pixel.
        foreach (var (name, options) in new[] { ("lzw", "-c lzw:2 -r 64"), ("deflate", "-c zip -r 50"), ("packbits", "-c packbits"), ("big", "-8 -c zip -t -w 128 -l 128"), ("motorola", "-B -c lzw") })
        {
            var file = Path.Combine(dir, name + ".tif");
            TestTiff.Run("tiffcp", $"{options} {source} {file}");
            using var region = await server.GetImage($"/region?pathOrUid={ServerFixture.Query(file)}&x=0&y=0&width=300&height=200&scale=1&format=png");
            Pixels.AssertEqual(image, region);
        }
    }

    /// <summary>
    /// One byte per pixel, taken from value(x, y) with x = i % width and y = i / width. The OME
    /// tests pass their XML as description.
    /// </summary>
    private static TestTiff.Page Grey(int width, int height, Func<int, int, int> value, string description = null) =>
        new(width, height, 1, Enumerable.Range(0, width * height).Select(i => (byte)value(i % width, i / width)).ToArray(), description);

    /// <summary>
    /// string.Format fills {0} with each file's UUID; the OME element is left open for the caller
    /// to complete.
    /// </summary>
    private const string OmeHead = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><OME xmlns=\"http://www.openmicroscopy.org/Schemas/OME/2016-06\" UUID=\"{0}\">";

    [Fact]
    public async Task OmeTiffChannelsAndPlanes()
    {
        // XYCZT with four planes from IFD 0 puts channel before Z: page 0 is C0 Z0 (x), 1 is C1 Z0
        // (y), 2 is C0 Z1 (255 - x) and 3 is C1 Z1 (128). OME colours are signed RGBA ints: 65535
        // is 0x0000FFFF, meaning blue FF with alpha FF, reported as ff0000ff.
        var xml = string.Format(OmeHead, "urn:uuid:1") + "<Image ID=\"Image:0\"><Pixels ID=\"Pixels:0\" DimensionOrder=\"XYCZT\" Type=\"uint8\" SizeX=\"300\" SizeY=\"200\" SizeZ=\"2\" SizeC=\"2\" SizeT=\"1\">" +
            "<Channel ID=\"Channel:0:0\" Name=\"DAPI\" Color=\"65535\"/><Channel ID=\"Channel:0:1\" Name=\"FITC\" Color=\"16711935\"/><TiffData IFD=\"0\" PlaneCount=\"4\"/></Pixels></Image></OME>";
        var file = Path.Combine(dir, "planes.ome.tif");
        TestTiff.Write(file, Grey(300, 200, (x, y) => x % 256, xml), Grey(300, 200, (x, y) => y % 256), Grey(300, 200, (x, y) => 255 - x % 256), Grey(300, 200, (x, y) => 128));

        var info = await server.Info(file);
        var channels = info.GetProperty("TimeFrames")[0].GetProperty("Layers")[0].GetProperty("Channels");
        Assert.Equal(new[] { "DAPI", "FITC" }, channels.EnumerateArray().Select(c => c.GetProperty("Name").GetString()));
        Assert.Equal(new[] { "ff0000ff", "ff00ff00" }, channels.EnumerateArray().Select(c => c.GetProperty("Color").GetString()));
        // Two layers, one for each Z plane.
        Assert.Equal(2, info.GetProperty("TimeFrames")[0].GetProperty("Layers").GetArrayLength());

        var tile = $"/tile?pathOrUid={ServerFixture.Query(file)}&x=0&y=0&z=0&format=png";
        // Reads row 10 across columns 0 to 255, so channel 1 (y) is 10 along the row and channel 0
        // equals the column number.
        int[] Columns(Bitmap b) => Pixels.Read(b, new Rectangle(0, 10, 256, 1));
        var x = Enumerable.Range(0, 256).ToArray();
        // Channel 0 (x) in blue plus channel 1 (y = 10) in green, with full alpha: column 5 reads
        // 0xFF000A05.
        using (var both = await server.GetImage(tile + "&channels=0,1"))
            Assert.Equal(x.Select(v => unchecked((int)0xFF000000) | (10 << 8) | v), Columns(both));
        // channelColor replaces the DAPI colour for this request, moving x from blue to red.
        using (var red = await server.GetImage(tile + "&channels=0&channelColor=FFFF0000"))
            Assert.Equal(x.Select(v => v << 16), Columns(red).Select(p => p & 0xFFFFFF));
        // Clipping 0,50 stretches 0 to 128 over 0 to 255 and saturates above that: column 64 reads
        // 64 * 255 / 128 = 127, and column 200 reads 255.
        using (var clipped = await server.GetImage(tile + "&channels=0&channelClipping=0,50"))
            Assert.Equal(x.Select(v => Math.Min(v, 128) * 255 / 128), Columns(clipped).Select(p => p & 255));
        // gamma=2 works as a square root here: column 64 reads round(255 * sqrt(64 / 255)) = 128.
        using (var gamma = await server.GetImage(tile + "&channels=0&gamma=2"))
            Assert.Equal(x.Select(v => (int)Math.Round(255 * Math.Sqrt(v / 255.0))), Columns(gamma).Select(p => p & 255));
        // layer=1 selects Z1, whose channel 0 page holds 255 - x.
        using (var second = await server.GetImage(tile + "&channels=0&layer=1"))
            Assert.Equal(x.Select(v => 255 - v), Columns(second).Select(p => p & 255));
    }

    [Fact]
    public async Task TwoFileOmeTiffSet()
    {
        // Each TiffData points one channel at IFD 0 of the named file, which it ties to that file
        // by UUID.
        string Data(int c, string file, string uuid) => $"<TiffData FirstC=\"{c}\" IFD=\"0\" PlaneCount=\"1\"><UUID FileName=\"{file}\">{uuid}</UUID></TiffData>";
        // Color -16776961 is 0xFF0000FF as RGBA, so channel A is red; channel B is green as in the
        // test above.
        var xml = string.Format(OmeHead, "urn:uuid:a") + "<Image ID=\"Image:0\"><Pixels ID=\"Pixels:0\" DimensionOrder=\"XYZCT\" Type=\"uint8\" SizeX=\"64\" SizeY=\"32\" SizeZ=\"1\" SizeC=\"2\" SizeT=\"1\">" +
            "<Channel ID=\"Channel:0:0\" Name=\"A\" Color=\"-16776961\"/><Channel ID=\"Channel:0:1\" Name=\"B\" Color=\"16711935\"/>" +
            Data(0, "set-a.ome.tif", "urn:uuid:a") + Data(1, "set-b.ome.tif", "urn:uuid:b") + "</Pixels></Image></OME>";
        var first = Path.Combine(dir, "set-a.ome.tif");
        TestTiff.Write(first, Grey(64, 32, (x, y) => 200, xml));
        // The second file carries only pixels (100 everywhere) and a BinaryOnly element naming the
        // first file as its metadata file.
        TestTiff.Write(Path.Combine(dir, "set-b.ome.tif"), Grey(64, 32, (x, y) => 100, string.Format(OmeHead, "urn:uuid:b") + "<BinaryOnly MetadataFile=\"set-a.ome.tif\" UUID=\"urn:uuid:a\"/></OME>"));

        using var tile = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(first)}&x=0&y=0&z=0&format=png&channels=0,1");
        // Opening the first file also reads the second: red 200 (0xC8) from A and green 100 (0x64)
        // from B give 0xFFC86400.
        Assert.Equal(unchecked((int)0xFFC86400), Pixels.Read(tile)[0]);
    }

    /// <summary>A grey page's IFD at a position of the file, its pixels after it.</summary>
    private static byte[] Ifd(long at, TestTiff.Page page)
    {
        // Nine standard tags in ascending order, each with one value: width, height, 8 bits, no
        // compression, min-is-black, strip offset, one sample, rows per strip equal to the height
        // (a single strip) and that strip's byte count. The IFD takes 2 + 9 * 12 + 4 = 114 bytes,
        // so the pixels start at at + 114.
        var tags = new (ushort Tag, ushort Type, uint Value)[] { (256, 4, (uint)page.Width), (257, 4, (uint)page.Height), (258, 3, 8), (259, 3, 1), (262, 3, 1), (273, 4, (uint)at + 114), (277, 3, 1), (278, 4, (uint)page.Height), (279, 4, (uint)page.Pixels.Length) };
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write((ushort)tags.Length);
        // Each 12-byte entry holds the tag, the type, count 1 and the value in four bytes, SHORT
        // values included.
        foreach (var t in tags) { w.Write(t.Tag); w.Write(t.Type); w.Write(1u); w.Write(t.Value); }
        // A next-IFD offset of 0 ends the chain; the levels are reached through the SubIFD tag.
        w.Write(0u);
        w.Write(page.Pixels);
        return ms.ToArray();
    }

    [Fact]
    public async Task OmeTiffPyramidOfUnevenLevels()
    {
        // left of column 500 dark, right of it light; SubIFD levels 501 and 251 pixels wide
        TestTiff.Page Level(int width, int height, int boundary, string xml = null) => Grey(width, height, (x, y) => x < boundary ? 40 : 200, xml);
        var xml = string.Format(OmeHead, "urn:uuid:p") + "<Image ID=\"Image:0\"><Pixels ID=\"Pixels:0\" DimensionOrder=\"XYCZT\" Type=\"uint8\" SizeX=\"1001\" SizeY=\"751\" SizeZ=\"1\" SizeC=\"1\" SizeT=\"1\">" +
            "<Channel ID=\"Channel:0:0\" Name=\"Grey\"/><TiffData/></Pixels></Image></OME>";
        // Tag 330 (SubIFDs), type LONG, count 2. Its bytes are the two IFD offsets followed by
        // both IFDs: the first starts at at + 8, after the two four-byte offsets, and the second
        // right after the first IFD and its pixels.
        var subIfds = new TestTiff.Extra(330, 4, at =>
        {
            var first = Ifd(at + 8, Level(501, 376, 250));
            var second = Ifd(at + 8 + first.Length, Level(251, 188, 125));
            return BitConverter.GetBytes((uint)(at + 8)).Concat(BitConverter.GetBytes((uint)(at + 8 + first.Length))).Concat(first).Concat(second).ToArray();
        }, 2);
        var file = Path.Combine(dir, "uneven.ome.tif");
        // with copies the base page and sets Extras, so the SubIFD tag goes on the 1001 by 751
        // level.
        TestTiff.Write(file, Level(1001, 751, 500, xml) with { Extras = new[] { subIfds } });

        // Scales 1, 0.5 and 0.25 give rows of 1000, 500 and 250 pixels with the edge at 500, 250
        // and 125. The levels round up (1001 to 501 to 251), so a one-pixel shift of the edge
        // would fail the check.
        foreach (var scale in new[] { 1, 0.5, 0.25 })
        {
            using var region = await server.GetImage($"/region?pathOrUid={ServerFixture.Query(file)}&x=0&y=0&width=1000&height=8&scale={scale}&format=png");
            int width = (int)(1000 * scale), boundary = (int)(500 * scale);
            // Reads row 1 and compares only the low byte, because the pages are grey.
            Assert.Equal(Enumerable.Range(0, width).Select(x => x < boundary ? 40 : 200), Pixels.Read(region, new Rectangle(0, 1, width, 1)).Select(p => p & 255));
        }
    }
}
