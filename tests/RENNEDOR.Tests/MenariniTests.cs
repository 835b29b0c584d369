using System.Drawing;
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace RENNEDOR.Tests;

/// <summary>
/// Menarini GXP containers (a tar whose top folder is ADF2, and a ZIP) and raw tiled slides.
/// </summary>
[Collection("server")]
public class MenariniTests
{
    private readonly ServerFixture server;
    private readonly string dir;

    public MenariniTests(ServerFixture server)
    {
        this.server = server;
        dir = Directory.CreateDirectory(Path.Combine(server.Slides, "menarini")).FullName;
    }

    /// <summary>The main header file: size, magnification and the pyramid file's name.</summary>
    private static byte[] Header(int width, int height, int magnification, string pyramid)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(1.0); w.Write(0); w.Write(0); w.Write(width); w.Write(height); w.Write(magnification); w.Write(0); w.Write(0); w.Write(0);
        w.Write(Encoding.ASCII.GetBytes(pyramid.PadRight(260, '\0'))); w.Write(0.0); w.Write(0.0);
        return ms.ToArray();
    }

    [Fact]
    public async Task GxpOfEachContainer()
    {
        using var image = Pixels.Gradient(600, 400);
        using var preview = Pixels.Gradient(120, 80);
        var ppm = Path.Combine(dir, "source.ppm");
        Jpeg2000Tests.WritePpm(ppm, image);
        var j2k = Path.Combine(dir, "pyramid.j2k");
        Jpeg2000Tests.Compress(ppm, j2k);
        var previewJpeg = new MemoryStream();
        preview.Save(previewJpeg, System.Drawing.Imaging.ImageFormat.Jpeg);
        var entries = new Dictionary<string, byte[]>
        {
            ["ADF2/05_PYR_JPEG_IMAGE.JPG"] = Header(600, 400, 20, "PYRAMID.J2K"),
            ["ADF2/PYRAMID.J2K"] = File.ReadAllBytes(j2k),
            ["ADF2/04_PREVIEW_REFERENCE.JPG"] = previewJpeg.ToArray()
        };

        var tar = Path.Combine(dir, "adf.gxp");
        using (var writer = new TarWriter(File.Create(tar), TarEntryFormat.Ustar, false))
            foreach (var (name, data) in entries)
                writer.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(data) });
        var zip = Path.Combine(dir, "zip.gxp");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var (name, data) in entries)
                using (var s = archive.CreateEntry(name).Open()) s.Write(data);

        foreach (var file in new[] { tar, zip })
        {
            var info = await server.Info(file);
            Assert.Equal(600, info.GetProperty("Width").GetInt64());
            Assert.Equal(0.5, info.GetProperty("MicrometresPerPixelX").GetDouble(), 6);
            Assert.Equal(new[] { "Thumbnail" }, info.GetProperty("AssociatedImageTypes").EnumerateArray().Select(e => e.GetString()));

            using var tile = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(file)}&x=1&y=0&z=1&format=png");
            Pixels.AssertEqual(image, tile, new Rectangle(512, 0, 88, 400));
            using var thumbnail = await server.GetImage($"/thumbnail?pathOrUid={ServerFixture.Query(file)}");
            Assert.InRange(Pixels.MeanDifference(preview, thumbnail), 0, 4);
        }
    }

    [Fact]
    public async Task RawTilesWithOverlap()
    {
        // 3 x 2 tiles of 50 x 30 overlapping by 10: 130 x 50 in all
        using var image = Pixels.Pattern(130, 50);
        var ini = new StringBuilder("[LayoutCharacteristics]\nTileLayout_NTiles1=3\nTileLayout_NTiles2=2\nImageWidth=50\nImageHeight=30\nOverlap=10\nZoom=1\n");
        for (int row = 0, index = 0; row < 2; row++)
            for (int col = 0; col < 3; col++, index++)
            {
                // a tile is stored turned a quarter clockwise, rows of BGR without padding
                using var tile = image.Clone(new Rectangle(col * 40, row * 20, 50, 30), image.PixelFormat);
                tile.RotateFlip(RotateFlipType.Rotate90FlipNone);
                File.WriteAllBytes(Path.Combine(dir, $"tile{index}.raw"), Pixels.Read(tile).SelectMany(p => new[] { (byte)p, (byte)(p >> 8), (byte)(p >> 16) }).ToArray());
                ini.Append($"[Tile_{index}]\nWet_RGB=tile{index}.raw\n");
            }
        var file = Path.Combine(dir, "slide.ini");
        File.WriteAllText(file, ini.ToString());
        File.WriteAllText(Path.Combine(dir, "settings.ini"), "[General]\nName=not a slide\n");

        var info = await server.Info(file);
        Assert.Equal(130, info.GetProperty("Width").GetInt64());
        Assert.Equal(50, info.GetProperty("Height").GetInt64());
        var own = Enumerable.Range(0, 6).Select(i => Path.Combine(dir, $"tile{i}.raw")).Prepend(file).ToList();
        Assert.Equal(own.Select(ServerFixture.VirtualPath), (await server.Json($"/api/json/EnumerateAllFilesForSlide?pathOrUid={ServerFixture.Query(file)}")).EnumerateArray().Select(e => e.GetString()));
        Assert.Equal(own.Sum(f => new FileInfo(f).Length), info.GetProperty("PhysicalSize").GetInt64());
        var files = (await server.Json($"/api/json/GetFiles?path={ServerFixture.Query(dir)}&scope=0")).EnumerateArray().Select(e => e.GetString());
        Assert.Contains(ServerFixture.VirtualPath(file), files);
        Assert.DoesNotContain(files, f => f.EndsWith("settings.ini"));

        using var region = await server.GetImage($"/region?pathOrUid={ServerFixture.Query(file)}&x=30&y=15&width=80&height=30&scale=1&format=png");
        Pixels.AssertEqual(image, region, new Rectangle(30, 15, 80, 30));
    }
}
