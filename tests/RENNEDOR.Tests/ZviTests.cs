/*
 * Builds small Zeiss ZVI compound files on disk with OpenMcdf, then checks what the shared test
 * server reports and renders for them. WriteZvi writes a root stream holding the image size and an
 * Image storage with one Item(n) storage per plane. Each item can carry a Tags storage with its
 * channel, and a Scaling storage holds the micrometres per pixel. Each test writes its file under
 * the fixture's Slides folder before querying the server by that path.
 */
using System.Drawing;
using System.Text;
using System.Text.Json;
using OpenMcdf;

namespace RENNEDOR.Tests;

/// <summary>
/// Zeiss ZVI files, written with OpenMcdf in the layout the reader documents.
/// </summary>
[Collection("server")]
public class ZviTests
{
    private readonly ServerFixture server;

    public ZviTests(ServerFixture server)
    {
        this.server = server;
    }

    /// <summary>Tagged values: VT_I4, VT_R8 or VT_BSTR.</summary>
    private static byte[] Tagged(params object[] values) => values.SelectMany(v => v switch
    {
        int i => BitConverter.GetBytes((short)3).Concat(BitConverter.GetBytes(i)),
        double d => BitConverter.GetBytes((short)5).Concat(BitConverter.GetBytes(d)),
        string s => BitConverter.GetBytes((short)8).Concat(BitConverter.GetBytes(s.Length * 2)).Concat(Encoding.Unicode.GetBytes(s)),
        _ => throw new ArgumentException()
    }).ToArray();

    /// <summary>
    /// Each storage receives its data as one stream named Contents, written in a single call.
    /// </summary>
    private static void Stream(Storage storage, byte[] data)
    {
        using var s = storage.CreateStream("Contents");
        s.Write(data, 0, data.Length);
    }

    /// <summary>One image item: pixels (grey bytes, or BGR), its Z, C and T, its channel.</summary>
    public record Item(int Width, int Height, int PixelFormat, byte[] Pixels, int Z, int C, int T, string Channel = null, int Bgr = -1);

    public static void WriteZvi(string path, int width, int height, double mpp, params Item[] items)
    {
        using var root = RootStorage.Create(path, OpenMcdf.Version.V3);
        // The root header is 16 zero bytes followed by two VT_I4 entries.
        var info = new byte[16].Concat(BitConverter.GetBytes((short)3)).Concat(BitConverter.GetBytes(0x20001000)).Concat(BitConverter.GetBytes((short)3))
            .Concat(BitConverter.GetBytes(2));
        // Width and height each add three VT_I4 entries: the value, tag 515 or 516, and a zero,
        // which makes 18 bytes per group.
        foreach (var (tag, value) in new[] { (515, width), (516, height) })
            info = info.Concat(BitConverter.GetBytes((short)3)).Concat(BitConverter.GetBytes(value)).Concat(BitConverter.GetBytes((short)3)).Concat(BitConverter.GetBytes(tag))
                .Concat(BitConverter.GetBytes((short)3)).Concat(new byte[4]);
        Stream(root, info.ToArray());
        var image = root.CreateStorage("Image");
        // Tagged writes a 2-byte type code and then the payload: 4 bytes for an int, 8 for a
        // double, or a 4-byte byte count plus UTF-16 text, so "ZVI" takes 2+4+6 = 12 bytes.
        Stream(image, Tagged(1, 1, "ZVI", "test.zvi", width, height, 8, 8, items.Length));
        for (int i = 0; i < items.Length; i++)
        {
            var it = items[i];
            var item = image.CreateStorage($"Item({i})");
            // Seven VT_I4 header entries (42 bytes) come first, the fourth always 0. The raw
            // pixels follow with no length prefix, so a 40x30 grey plane adds 1200 bytes.
            Stream(item, Tagged(it.Width, it.Height, it.PixelFormat, 0, it.Z, it.C, it.T).Concat(it.Pixels).ToArray());
            if (it.Channel != null)
                Stream(item.CreateStorage("Tags"), Tagged(2, it.Channel, 1284, it.Bgr, 1282));
        }
        // The micrometres per pixel is the only VT_R8 entry in the file.
        Stream(image.CreateStorage("Scaling"), Tagged(1, "Scaling", 1, mpp, 76));
    }

    [Fact]
    public async Task FluorescenceChannelsAndPlanes()
    {
        // Column x holds 5x+offset on every row, so values peak at 39*5+3 = 198 and still fit in a
        // byte.
        byte[] Plane(int offset) => Enumerable.Range(0, 40 * 30).Select(i => (byte)(i % 40 * 5 + offset)).ToArray();
        var file = Path.Combine(server.Slides, "fluorescence.zvi");
        // Four grey items (format 3) cover Z 0–1 by C 0–1. The expected colours ff0000ff and
        // ff00ff00 show that the high byte of Bgr is read as blue.
        WriteZvi(file, 40, 30, 0.2,
            new Item(40, 30, 3, Plane(0), 0, 0, 0, "DAPI", 0xFF0000), new Item(40, 30, 3, Plane(1), 0, 1, 0, "FITC", 0x00FF00),
            new Item(40, 30, 3, Plane(2), 1, 0, 0, "DAPI", 0xFF0000), new Item(40, 30, 3, Plane(3), 1, 1, 0, "FITC", 0x00FF00));

        var info = await server.Info(file);
        Assert.Equal(0.2, info.GetProperty("MicrometresPerPixelX").GetDouble(), 6);
        var layers = info.GetProperty("TimeFrames")[0].GetProperty("Layers");
        // There is one layer per Z value.
        Assert.Equal(2, layers.GetArrayLength());
        Assert.Equal(new[] { "DAPI:ff0000ff", "FITC:ff00ff00" }, layers[0].GetProperty("Channels").EnumerateArray().Select(c => c.GetProperty("Name").GetString() + ":" + c.GetProperty("Color").GetString()));

        var x = Enumerable.Range(0, 40).ToArray();
        // channels=0 with layer=1 selects the Z=1 DAPI plane, Plane(2), which renders in the low
        // byte: at x=10 the masked pixel is 52.
        using var blue = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(file)}&x=0&y=0&z=0&format=png&channels=0&layer=1");
        Assert.Equal(x.Select(v => v * 5 + 2), Pixels.Read(blue, new Rectangle(0, 3, 40, 1)).Select(p => p & 0xFFFFFF));
        using var both = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(file)}&x=0&y=0&z=0&format=png&channels=0,1");
        // On layer 0, FITC's Plane(1) lands in green and DAPI's Plane(0) in blue, so at x=2 the
        // pixel is 11<<8 | 10 = 0x0B0A. The mask drops alpha.
        Assert.Equal(x.Select(v => (v * 5 + 1) << 8 | v * 5), Pixels.Read(both, new Rectangle(0, 3, 40, 1)).Select(p => p & 0xFFFFFF));
    }

    [Fact]
    public async Task BrightfieldRgb()
    {
        using var image = Pixels.Pattern(48, 32);
        // Each pixel is split into its low, middle and high bytes, the BGR order of a format 1
        // item: 48*32*3 = 4608 bytes.
        var bgr = Pixels.Read(image).SelectMany(p => new[] { (byte)p, (byte)(p >> 8), (byte)(p >> 16) }).ToArray();
        var file = Path.Combine(server.Slides, "brightfield.zvi");
        WriteZvi(file, 48, 32, 0.5, new Item(48, 32, 1, bgr, 0, 0, 0));

        using var tile = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(file)}&x=0&y=0&z=0&format=png");
        // Passes only if the server decodes format 1 as BGR and returns the pattern unchanged.
        Pixels.AssertEqual(image, tile);
    }
}
