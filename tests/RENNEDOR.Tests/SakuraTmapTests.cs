using System.Drawing;
using System.Text;
using System.Text.Json;

namespace RENNEDOR.Tests;

/// <summary>
/// Sakura slides (grey JPEG tiles a colour channel) and UnicTech TMAP slides (blocks of 4 x 4
/// JPEG tiles with an overview tile), in the layouts their readers document.
/// </summary>
[Collection("server")]
public class SakuraTmapTests
{
    private readonly ServerFixture server;
    private readonly string dir;

    public SakuraTmapTests(ServerFixture server)
    {
        this.server = server;
        dir = Directory.CreateDirectory(Path.Combine(server.Slides, "sakuratmap")).FullName;
    }

    private byte[] Jpeg(Bitmap image, bool grey)
    {
        var path = Path.Combine(dir, "tile.jpg");
        JpegTests.WriteJpeg(path, image, grey);
        return File.ReadAllBytes(path);
    }

    [Fact]
    public async Task SakuraLevelsAndFocalPlanes()
    {
        using var plane0 = Pixels.Gradient(1024, 512);
        using var plane1 = new Bitmap(plane0);
        plane1.RotateFlip(RotateFlipType.RotateNoneFlipX);
        var file = Path.Combine(dir, "slide.svslide");
        using (var output = File.Create(file))
        {
            foreach (var (ds, images) in new[] { (1, new[] { plane0, plane1 }), (2, new[] { Pixels.Half(plane0), Pixels.Half(plane1) }) })
                for (int focal = 0; focal < 2; focal++)
                    for (int channel = 0; channel < 3; channel++)
                    {
                        // the channel as grey: every component set to it
                        using var grey = new Bitmap(images[focal]);
                        Pixels.Write(grey, Pixels.Read(grey).Select(p => unchecked((int)0xFF000000) | ((p >> (16 - 8 * channel)) & 255) * 0x010101).ToArray());
                        for (int y = 0; y < grey.Height; y += 256)
                            for (int x = 0; x < grey.Width; x += 256)
                            {
                                using var tile = grey.Clone(new Rectangle(x, y, 256, 256), grey.PixelFormat);
                                output.Write(Encoding.ASCII.GetBytes($"T;{x * ds}|{y * ds};{ds};{channel};{focal}\0"));
                                output.Write(Jpeg(tile, true));
                            }
                    }
        }

        var info = await server.Info(file);
        Assert.Equal(1024, info.GetProperty("Width").GetInt64());
        Assert.Equal(512, info.GetProperty("Height").GetInt64());
        Assert.Equal(2, info.GetProperty("TimeFrames")[0].GetProperty("Layers").GetArrayLength());

        using var full = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(file)}&x=1&y=0&z=1&format=png");
        Assert.InRange(Pixels.MeanDifference(plane0, full, new Rectangle(512, 0, 512, 512)), 0, 3);
        using var reduced = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(file)}&x=0&y=0&z=0&format=png");
        Assert.InRange(Pixels.MeanDifference(Pixels.Half(plane0), reduced), 0, 3);
        using var second = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(file)}&x=0&y=0&z=1&layer=1&format=png");
        Assert.InRange(Pixels.MeanDifference(plane1, second, new Rectangle(0, 0, 512, 512)), 0, 3);
    }

    [Fact]
    public async Task TmapBlocksAtFullAndOverviewScale()
    {
        using var image = Pixels.Gradient(1024, 512);
        var file = Path.Combine(dir, "slide.tmap");
        var jpegs = new List<byte[]>();
        var table = new MemoryStream();
        var t = new BinaryWriter(table);
        long offset = 24 + 2 * 300;
        for (int block = 0; block < 2; block++)
        {
            t.Write((ushort)block); t.Write((ushort)0); t.Write((uint)(block * 512)); t.Write(0u);
            var entries = new List<(byte[] Jpeg, byte Zoom, byte X, byte Y)>();
            for (byte y = 0; y < 4; y++)
                for (byte x = 0; x < 4; x++)
                    using (var tile = image.Clone(new Rectangle(block * 512 + x * 128, y * 128, 128, 128), image.PixelFormat))
                        entries.Add((Jpeg(tile, false), 0, x, y));
            using (var part = image.Clone(new Rectangle(block * 512, 0, 512, 512), image.PixelFormat))
                entries.Add((Jpeg(Pixels.Half(Pixels.Half(part)), false), 1, 0, 0));
            foreach (var e in entries)
            {
                t.Write((uint)offset); t.Write((uint)e.Jpeg.Length); t.Write(new[] { e.Zoom, e.X, e.Y, (byte)0 });
                jpegs.Add(e.Jpeg);
                offset += e.Jpeg.Length;
            }
            t.Write(new byte[(24 - entries.Count) * 12]);
        }
        using (var w = new BinaryWriter(File.Create(file)))
        {
            w.Write(Encoding.ASCII.GetBytes("TMAP")); w.Write(128); w.Write(128); w.Write(1024); w.Write(512); w.Write(2);
            w.Write(table.ToArray());
            foreach (var j in jpegs) w.Write(j);
        }

        var info = await server.Info(file);
        Assert.Equal(1024, info.GetProperty("Width").GetInt64());
        Assert.Equal(1, info.GetProperty("MaxZoomLevel").GetInt32());

        using var full = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(file)}&x=1&y=0&z=1&format=png");
        Assert.InRange(Pixels.MeanDifference(image, full, new Rectangle(512, 0, 512, 512)), 0, 3);
        using var overview = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(file)}&x=0&y=0&z=0&format=png");
        Assert.InRange(Pixels.MeanDifference(Pixels.Half(image), overview), 0, 4);
    }
}
