/*
 * Writes CZI files byte by byte and checks what the server reports and serves for them: size,
 * pixel scale, channel names and colours, tiles, regions and the preview thumbnail. WriteCzi first
 * reserves 512 bytes and then writes the subblocks, the subblock directory, the XML metadata, one
 * JPEG attachment and its directory. Only then does it seek back and fill in the file header,
 * because the header holds the positions of segments written after it. Expected pixels come from
 * the same bitmaps the blocks were cut from.
 */
using System.Drawing;
using System.Text;
using System.Text.Json;

namespace RENNEDOR.Tests;

/// <summary>
/// Zeiss CZI files written in the ZISRAW segment layout.
/// </summary>
[Collection("server")]
public class CziTests
{
    private readonly ServerFixture server;

    public CziTests(ServerFixture server)
    {
        this.server = server;
    }

    /// <summary>One subblock: pixel type, X/Y start, logical and stored size, channel, pixels.</summary>
    public record Block(int PixelType, int X, int Y, int Width, int Height, int StoredWidth, int StoredHeight, int C, byte[] Pixels, int M = 0);

    /// <summary>
    /// Pads the ASCII id with zeros to 16 bytes; an id longer than 16 characters makes the array
    /// size negative, and that throws.
    /// </summary>
    private static byte[] Id(string id) => Encoding.ASCII.GetBytes(id).Concat(new byte[16 - id.Length]).ToArray();

    public static void WriteCzi(string path, string xml, byte[] previewJpeg, params Block[] blocks)
    {
        using var w = new BinaryWriter(File.Create(path));
        // The segment header is 32 bytes: the 16-byte id, then the size written twice as longs.
        // This is why the file header segment's size is 512 - 32.
        void Segment(string id, long size) { w.Write(Id(id)); w.Write(size); w.Write(size); }
        // An entry is 32 fixed bytes plus 20 bytes per dimension, so 32 + 12 × 20 = 272, the size
        // the directory segment reserves per block. The pyramid byte is 1 only for a block stored
        // smaller than the area it covers.
        void Entry(Block b, long position)
        {
            w.Write(Encoding.ASCII.GetBytes("DV")); w.Write(b.PixelType); w.Write(position); w.Write(0); w.Write(0);
            w.Write((byte)(b.StoredWidth < b.Width ? 1 : 0)); w.Write(new byte[5]); w.Write(12);
            // twelve dimensions make the entry longer than the 256 bytes before a subblock's metadata
            var others = "ZTRIHVBS".Select(d => (d.ToString(), 0, 1, 1));
            foreach (var (name, start, size, stored) in new[] { ("X", b.X, b.Width, b.StoredWidth), ("Y", b.Y, b.Height, b.StoredHeight), ("C", b.C, 1, 1), ("M", b.M, 1, 1) }.Concat(others))
            { w.Write(Encoding.ASCII.GetBytes(name)); w.Write(new byte[3]); w.Write(start); w.Write(size); w.Write(0f); w.Write(stored); }
        }

        w.Write(new byte[512]);
        var positions = new List<long>();
        foreach (var b in blocks)
        {
            positions.Add(w.BaseStream.Position);
            // 288 = 16 bytes of sizes plus the 272-byte entry. Because that exceeds 256, the
            // padding below comes out as zero and the pixels follow the entry directly.
            Segment("ZISRAWSUBBLOCK", 288 + b.Pixels.Length);
            long start = w.BaseStream.Position;
            w.Write(0); w.Write(0); w.Write((long)b.Pixels.Length);
            Entry(b, positions.Last());
            w.Write(new byte[Math.Max(0, 256 - (w.BaseStream.Position - start))]);
            w.Write(b.Pixels);
        }
        long directory = w.BaseStream.Position;
        Segment("ZISRAWDIRECTORY", 128 + blocks.Length * 272);
        w.Write(blocks.Length); w.Write(new byte[124]);
        for (int i = 0; i < blocks.Length; i++) Entry(blocks[i], positions[i]);

        long metadata = w.BaseStream.Position;
        var xmlBytes = Encoding.UTF8.GetBytes(xml);
        Segment("ZISRAWMETADATA", 256 + xmlBytes.Length);
        w.Write(xmlBytes.Length); w.Write(0); w.Write(new byte[248]); w.Write(xmlBytes);

        long attachment = w.BaseStream.Position;
        Segment("ZISRAWATTACH", 256 + previewJpeg.Length);
        w.Write(previewJpeg.Length); w.Write(new byte[12 + 128 + 112]); w.Write(previewJpeg);
        long attachmentDirectory = w.BaseStream.Position;
        Segment("ZISRAWATTDIR", 256 + 128);
        w.Write(1); w.Write(new byte[252]);
        // The single 128-byte attachment entry points at the attachment segment and names it
        // SlidePreview with type JPG; the mosaic test expects this to appear as a Thumbnail.
        w.Write(Encoding.ASCII.GetBytes("A1")); w.Write(new byte[10]); w.Write(attachment); w.Write(0); w.Write(new byte[16]);
        w.Write(Encoding.ASCII.GetBytes("JPG")); w.Write(new byte[5]); w.Write(Id("SlidePreview")); w.Write(new byte[64]);

        w.Seek(0, SeekOrigin.Begin);
        Segment("ZISRAWFILE", 512 - 32);
        // Version 1, then zero ints and 32 zero bytes, then the positions of the directory, the
        // metadata and the attachment directory.
        w.Write(1); w.Write(0); w.Write(0); w.Write(0); w.Write(new byte[32]); w.Write(0);
        w.Write(directory); w.Write(metadata); w.Write(0); w.Write(attachmentDirectory);
    }

    /// <summary>
    /// Writes three bytes a pixel, with the lowest byte of each value first, for the pixel type 3
    /// blocks.
    /// </summary>
    private static byte[] Bgr(Bitmap image, Rectangle area) => Pixels.Read(image, area).SelectMany(p => new[] { (byte)p, (byte)(p >> 8), (byte)(p >> 16) }).ToArray();

    /// <summary>
    /// 2.5E-07 metres per pixel on both axes is the 0.25 micrometres the mosaic test asserts.
    /// </summary>
    private static string Metadata(string channels) =>
        "<ImageDocument><Metadata><Scaling><Items><Distance Id=\"X\"><Value>2.5E-07</Value></Distance><Distance Id=\"Y\"><Value>2.5E-07</Value></Distance></Items></Scaling>" +
        $"<DisplaySetting><Channels>{channels}</Channels></DisplaySetting></Metadata></ImageDocument>";

    private static byte[] Jpeg(Bitmap image)
    {
        var ms = new MemoryStream();
        image.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
        return ms.ToArray();
    }

    [Fact]
    public async Task MosaicWithAPyramidSubblock()
    {
        using var image = Pixels.Pattern(800, 600);
        using var half = Pixels.Half(image);
        using var preview = Pixels.Gradient(160, 120);
        var file = Path.Combine(server.Slides, "mosaic.czi");
        // Cuts four 400×300 tiles from the 800×600 image, each at its own offset and with mosaic
        // index 0 to 3.
        var tiles = new[] { (0, 0), (400, 0), (0, 300), (400, 300) }.Select((p, i) => new Block(3, p.Item1, p.Item2, 400, 300, 400, 300, 0, Bgr(image, new Rectangle(p.Item1, p.Item2, 400, 300)), i));
        // The fifth block covers all 800×600 but stores only 400×300, so Entry flags it as a
        // pyramid block and it supplies the half-size level.
        WriteCzi(file, Metadata(""), Jpeg(preview), tiles.Append(new Block(3, 0, 0, 800, 600, 400, 300, 0, Bgr(half, new Rectangle(0, 0, 400, 300)))).ToArray());

        var info = await server.Info(file);
        Assert.Equal(800, info.GetProperty("Width").GetInt64());
        Assert.Equal(600, info.GetProperty("Height").GetInt64());
        Assert.Equal(0.25, info.GetProperty("MicrometresPerPixelX").GetDouble(), 6);
        Assert.Contains("Thumbnail", info.GetProperty("AssociatedImageTypes").EnumerateArray().Select(e => e.GetString()));

        using var full = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(file)}&x=1&y=1&z=1&format=png");
        // With 512-pixel tiles, tile (1,1) at full resolution starts at 512,512 and holds only the
        // 288×88 pixels left of 800×600.
        Pixels.AssertEqual(image, full, new Rectangle(512, 512, 288, 88));
        using var reduced = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(file)}&x=0&y=0&z=0&format=png");
        Pixels.AssertEqual(half, reduced);
        // This region crosses x = 400 and y = 300, so it draws on all four mosaic tiles.
        using var region = await server.GetImage($"/region?pathOrUid={ServerFixture.Query(file)}&x=300&y=200&width=300&height=200&scale=1&format=png");
        Pixels.AssertEqual(image, region, new Rectangle(300, 200, 300, 200));
        using var thumbnail = await server.GetImage($"/thumbnail?pathOrUid={ServerFixture.Query(file)}");
        Assert.InRange(Pixels.MeanDifference(preview, thumbnail), 0, 4);
    }

    [Fact]
    public async Task TwoGray16ChannelsWithDisplaySettings()
    {
        // Builds a 100×80 plane of 16-bit little-endian values, with i % 100 as x and i / 100 as
        // y.
        byte[] Plane(Func<int, int, int> value) => Enumerable.Range(0, 100 * 80).SelectMany(i => BitConverter.GetBytes((ushort)value(i % 100, i / 100))).ToArray();
        var file = Path.Combine(server.Slides, "gray16.czi");
        var channels = "<Channel Id=\"Channel:0\" Name=\"DAPI\"><Color>#FF0000FF</Color><Low>0</Low><High>0.5</High><Gamma>1</Gamma><BitCountRange>16</BitCountRange></Channel>" +
                       "<Channel Id=\"Channel:1\" Name=\"FITC\"><Color>#FF00FF00</Color><Low>0</Low><High>1</High><Gamma>1</Gamma></Channel>";
        using var preview = Pixels.Gradient(50, 40);
        // The two blocks share position and size and differ only in C; pixel type 1 blocks take
        // two bytes a pixel.
        WriteCzi(file, Metadata(channels), Jpeg(preview), new Block(1, 0, 0, 100, 80, 100, 80, 0, Plane((x, y) => x * 300)), new Block(1, 0, 0, 100, 80, 100, 80, 1, Plane((x, y) => y * 500)));

        var info = await server.Info(file);
        var names = info.GetProperty("TimeFrames")[0].GetProperty("Layers")[0].GetProperty("Channels").EnumerateArray().Select(c => c.GetProperty("Name").GetString() + ":" + c.GetProperty("Color").GetString());
        Assert.Equal(new[] { "DAPI:ff0000ff", "FITC:ff00ff00" }, names);

        using var tile = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(file)}&x=0&y=0&z=0&format=png&channels=0,1");
        var read = Pixels.Read(tile);
        // Maps a value linearly from 0 up to High on the 16-bit range. For example, channel 0 at x
        // = 50 is 15000, and 15000 / 65535 / 0.5 ≈ 0.458, which times 255 rounds to 117.
        int Display(double v, double high) => (int)Math.Round(255 * Math.Clamp(v / 65535 / high, 0, 1));
        // Channel 1 (colour 00FF00) lands in the green byte and channel 0 (0000FF) in the blue
        // byte; red stays 0, and the mask drops alpha.
        Assert.All(Enumerable.Range(0, 100 * 80), i => Assert.Equal(Display(i / 100 * 500, 1) << 8 | Display(i % 100 * 300, 0.5), read[i] & 0xFFFFFF));
    }
}
