/*
 * Checks label anonymisation end to end: each test writes a TIFF into a folder under the fixture's
 * slides, posts an Anonymize request for it, and then checks the file on disk and what the server
 * serves for it. The labelled slide must refuse a kept copy with a 500 and leave the file
 * unchanged, then succeed without a copy. A slide with no label must succeed and stay
 * byte-identical.
 */
using System.Drawing;
using System.Net;
using System.Net.Http.Json;
using Obsarix.Lib.IO;
using Obsarix.Lib.Wsi.GenericTiff;

namespace RENNEDOR.Tests;

/// <summary>
/// Anonymising a slide through api/json/Anonymize.
/// </summary>
[Collection("server")]
public class AnonymizeTests
{
    private readonly ServerFixture server;
    private readonly string dir;

    public AnonymizeTests(ServerFixture server)
    {
        this.server = server;
        // Directory.CreateDirectory returns the existing folder when it is already there, so each
        // test's fresh instance can call it again.
        dir = Directory.CreateDirectory(Path.Combine(server.Slides, "anonymize")).FullName;
    }

    private Task<HttpResponseMessage> Anonymize(string file, bool keepCopy) =>
        server.Client.PostAsJsonAsync("/api/json/Anonymize", new { Path = ServerFixture.VirtualPath(file), KeepCopyOriginal = keepCopy });

    [Fact]
    public async Task LabelImageAndTextAreBlanked()
    {
        using var image = Pixels.Gradient(600, 400);
        using var label = Pixels.Pattern(240, 120);
        var source = Path.Combine(dir, "source.tif");
        TestTiff.Write(source, TestTiff.Rgb(image, "slide"), TestTiff.Rgb(label, "label: patient 12345"));
        var file = Path.Combine(dir, "labelled.tif");
        // The tiffcp options -t, -w 128 and -l 128 make both directories tiled at 128×128, and -c
        // jpeg:95 compresses them as JPEG at quality 95.
        TestTiff.Run("tiffcp", $"-c jpeg:95 -t -w 128 -l 128 {source} {file}");
        var path = ServerFixture.Query(file);
        // This tile is read before anonymising, so the last assertion can require the main image
        // to come back byte for byte the same.
        var tileBefore = await server.Client.GetByteArrayAsync($"/tile?pathOrUid={path}&x=0&y=0&z=1&format=png");
        var original = File.ReadAllBytes(file);

        Assert.Equal(HttpStatusCode.InternalServerError, (await Anonymize(file, true)).StatusCode);
        Assert.Equal(original, File.ReadAllBytes(file));

        Assert.Equal(HttpStatusCode.OK, (await Anonymize(file, false)).StatusCode);
        using var barcode = await server.GetImage($"/barcode?pathOrUid={path}");
        Assert.Single(Pixels.Read(barcode).Distinct());
        using (var tiff = new TiffWsi(new FileSystemAccessor(string.Empty) { Filename = file }))
            Assert.Equal(string.Empty, tiff.Directories[1].Description.Trim());
        Assert.Equal(tileBefore, await server.Client.GetByteArrayAsync($"/tile?pathOrUid={path}&x=0&y=0&z=1&format=png"));
    }

    [Fact]
    public async Task ASlideWithNothingToBlankStaysTheSame()
    {
        var file = Path.Combine(dir, "plain.tif");
        TestTiff.Write(file, TestTiff.Rgb(Pixels.Gradient(64, 48), "slide"));
        var original = File.ReadAllBytes(file);
        Assert.Equal(HttpStatusCode.OK, (await Anonymize(file, true)).StatusCode);
        Assert.Equal(original, File.ReadAllBytes(file));
    }
}
