using System.Drawing;
using System.Text;
using System.Text.Json;
using Obsarix.Lib.IO;
using Obsarix.Lib.Wsi;
using Obsarix.Lib.Wsi.Jpeg;

namespace RENNEDOR.Tests;

/// <summary>
/// JPEG 2000 slides, made with the machine's OpenJPEG encoder (opj_compress), through the server.
/// </summary>
[Collection("server")]
public class Jpeg2000Tests
{
    private readonly ServerFixture server;

    public Jpeg2000Tests(ServerFixture server)
    {
        this.server = server;
    }

    /// <summary>Encodes a PPM or PGM losslessly into tiles of 128 with four resolution levels.</summary>
    public static void Compress(string input, string output) => TestTiff.Run("opj_compress", $"-i {input} -o {output} -t 128,128 -n 4");

    public static void WritePpm(string path, Bitmap image)
    {
        var header = Encoding.ASCII.GetBytes($"P6\n{image.Width} {image.Height}\n255\n");
        File.WriteAllBytes(path, header.Concat(Pixels.Read(image).SelectMany(p => new[] { (byte)(p >> 16), (byte)(p >> 8), (byte)p })).ToArray());
    }

    /// <summary>Adds a capture resolution box of the given µm per pixel to the JP2 header box.</summary>
    public static void AddResolutionBox(string jp2, double micrometresPerPixel)
    {
        var data = File.ReadAllBytes(jp2).ToList();
        int at = 0;
        while (Encoding.ASCII.GetString(data.GetRange(at + 4, 4).ToArray()) != "jp2h")
            at += data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
        int length = data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
        int perMetre = (int)Math.Round(1e6 / micrometresPerPixel / 100);
        var box = new byte[] { 0, 0, 0, 26, (byte)'r', (byte)'e', (byte)'s', (byte)' ', 0, 0, 0, 18, (byte)'r', (byte)'e', (byte)'s', (byte)'c',
            (byte)(perMetre >> 8), (byte)perMetre, 0, 1, (byte)(perMetre >> 8), (byte)perMetre, 0, 1, 2, 2 };
        data.InsertRange(at + length, box);
        length += box.Length;
        data[at] = (byte)(length >> 24); data[at + 1] = (byte)(length >> 16); data[at + 2] = (byte)(length >> 8); data[at + 3] = (byte)length;
        File.WriteAllBytes(jp2, data.ToArray());
    }

    [Fact]
    public async Task TiledJp2AndCodestreamRenderTheirPixels()
    {
        var dir = Directory.CreateDirectory(Path.Combine(server.Slides, "j2k")).FullName;
        using var image = Pixels.Gradient(600, 400);
        WritePpm(Path.Combine(dir, "source.ppm"), image);
        var jp2 = Path.Combine(dir, "slide.jp2");
        var j2k = Path.Combine(dir, "slide.j2k");
        Compress(Path.Combine(dir, "source.ppm"), jp2);
        Compress(Path.Combine(dir, "source.ppm"), j2k);
        AddResolutionBox(jp2, 0.5);

        foreach (var file in new[] { jp2, j2k })
        {
            var info = await server.Info(file);
            Assert.Equal(600, info.GetProperty("Width").GetInt64());
            Assert.Equal(400, info.GetProperty("Height").GetInt64());
            Assert.Equal(file == jp2 ? 0.5 : 0, info.GetProperty("MicrometresPerPixelX").GetDouble(), 6);

            using var full = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(file)}&x=1&y=0&z=1&format=png");
            Pixels.AssertEqual(image, full, new Rectangle(512, 0, 88, 400));
            using var region = await server.GetImage($"/region?pathOrUid={ServerFixture.Query(file)}&x=100&y=120&width=300&height=150&scale=1&format=png");
            Pixels.AssertEqual(image, region, new Rectangle(100, 120, 300, 150));
            using var reduced = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(file)}&x=0&y=0&z=0&format=png");
            Assert.Equal(new Size(300, 200), reduced.Size);
            Assert.InRange(Pixels.MeanDifference(Pixels.Half(image), reduced), 0, 2);
        }

        // A stream that is not on the file system is read through OpenJpegWsi, which tells the
        // JP2 file from the codestream by its first bytes.
        using var wsi = new OpenJpegWsi(new FileSystemAccessor(string.Empty) { Filename = jp2 });
        Assert.Equal(0.5, wsi.MicrometresPerPixelX, 6);
        using var fromStream = await wsi.ReadWsiRegion(0, 0, new[] { new ChannelRenderOption(0) }, 100, 120, 300, 150, 1);
        Pixels.AssertEqual(image, fromStream, new Rectangle(100, 120, 300, 150));
    }

    [Fact]
    public async Task SixteenBitGreyCodestreamRenders()
    {
        var dir = Directory.CreateDirectory(Path.Combine(server.Slides, "j2k16")).FullName;
        int width = 200, height = 150;
        var samples = Enumerable.Range(0, width * height).Select(i => (i % width) * 300 + (i / width) * 20).ToArray();
        var pgm = Encoding.ASCII.GetBytes($"P5\n{width} {height}\n65535\n").Concat(samples.SelectMany(v => new[] { (byte)(v >> 8), (byte)v })).ToArray();
        File.WriteAllBytes(Path.Combine(dir, "grey.pgm"), pgm);
        var file = Path.Combine(dir, "grey.j2k");
        Compress(Path.Combine(dir, "grey.pgm"), file);

        using var region = await server.GetImage($"/region?pathOrUid={ServerFixture.Query(file)}&x=0&y=0&width={width}&height={height}&scale=1&format=png");
        Assert.Equal(samples.Select(v => v >> 8), Pixels.Read(region).Select(p => p & 255));
    }
}
