using System.Drawing;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RENNEDOR.Tests;

/// <summary>
/// The server's own jobs, on a Deep Zoom slide: start, version facts, browsing, slide facts,
/// rendering, allowed domains and pages.
/// </summary>
[Collection("server")]
public class ServerTests
{
    private readonly ServerFixture server;
    private readonly Bitmap source;
    private readonly string slide;

    public ServerTests(ServerFixture server)
    {
        this.server = server;
        source = Pixels.Pattern(1000, 700);
        slide = Path.Combine(server.Slides, "browse", "dz", "slide.dzi");
        if (!File.Exists(slide))
            WriteDeepZoom(slide, source, 256, 1, 0.25);
    }

    /// <summary>A Deep Zoom slide: the .dzi, its _files levels of PNG (or JPEG) tiles, and the .mpp.xml.</summary>
    public static void WriteDeepZoom(string path, Bitmap image, int tileSize, int overlap, double mpp, string format = "png")
    {
        var dir = Path.GetDirectoryName(path);
        var name = Path.GetFileNameWithoutExtension(path);
        int maxLevel = (int)Math.Ceiling(Math.Log(Math.Max(image.Width, image.Height), 2));
        var level = new Bitmap(image);
        for (int l = maxLevel; l >= 0; l--)
        {
            var levelDir = Directory.CreateDirectory(Path.Combine(dir, name + "_files", l.ToString())).FullName;
            for (int col = 0; col * tileSize < level.Width; col++)
                for (int row = 0; row * tileSize < level.Height; row++)
                {
                    int x0 = Math.Max(0, col * tileSize - overlap), y0 = Math.Max(0, row * tileSize - overlap);
                    int x1 = Math.Min(level.Width, (col + 1) * tileSize + overlap), y1 = Math.Min(level.Height, (row + 1) * tileSize + overlap);
                    using var tile = level.Clone(new Rectangle(x0, y0, x1 - x0, y1 - y0), level.PixelFormat);
                    tile.Save(Path.Combine(levelDir, $"{col}_{row}.{format}"), format == "png" ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Jpeg);
                }
            level = Pixels.Half(level);
        }
        File.WriteAllText(path, $"<Image xmlns=\"http://schemas.microsoft.com/deepzoom/2008\" TileSize=\"{tileSize}\" Overlap=\"{overlap}\" Format=\"{format}\"><Size Width=\"{image.Width}\" Height=\"{image.Height}\"/></Image>");
        File.WriteAllText(Path.Combine(dir, name + ".mpp.xml"),
            $"<Parameters><Parameter><Name>Microns per pixel X</Name><Value>{mpp}</Value></Parameter><Parameter><Name>Microns per pixel Y</Name><Value>{mpp}</Value></Parameter></Parameters>");
    }

    private string Path_ => Uri.EscapeDataString(ServerFixture.VirtualPath(slide));

    private async Task<JsonElement> Json(string url)
    {
        var response = await server.Client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    [Fact]
    public async Task SwaggerListsTheApi()
    {
        Assert.Equal(HttpStatusCode.OK, (await server.Client.GetAsync("/swagger/index.html")).StatusCode);
        var document = await server.Client.GetStringAsync("/swagger/v1/swagger.json");
        Assert.Contains("/api/json/GetImageInfo", document);
    }

    [Fact]
    public async Task VersionAndApiFacts()
    {
        Assert.Equal("2.1.0.2094", (await Json("/api/json/GetVersionInfo")).GetString());
        Assert.Equal("Tue Sep 7 10:07:10 UTC 2021", (await Json("/api/json/GetBuildDate")).GetString());
        Assert.Equal("1.1.0", (await Json("/api/json/GetAPIVersion")).GetString());
        Assert.True((await Json("/api/json/IsLite")).GetBoolean());
        Assert.Equal(JsonValueKind.Null, (await Json("/api/json/GetRenderingOptions?pathOrUid=x")).GetProperty("Gamma").ValueKind);
    }

    [Fact]
    public async Task BrowsingListsSlidesAndHidesTheirFolders()
    {
        Assert.Contains("Root", (await Json("/api/json/GetRootDirectories")).EnumerateArray().Select(e => e.GetString()));
        var folder = Uri.EscapeDataString(ServerFixture.VirtualPath(Path.GetDirectoryName(slide)));
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(slide), "notes.txt"), "not a slide");
        // a hidden folder is not searched
        JpegTests.WriteJpeg(Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(slide), ".hidden")).FullName, "h.jpg"), Pixels.Gradient(8, 8), false);

        var dirs = (await Json($"/api/json/GetDirectories?path={folder}")).EnumerateArray().Select(e => e.GetString()).ToList();
        Assert.DoesNotContain(dirs, d => d.EndsWith("slide_files"));
        foreach (var scope in new[] { 0, 1, 2 })
        {
            var files = (await Json($"/api/json/GetFiles?path={folder}&scope={scope}")).EnumerateArray().Select(e => e.GetString()).ToList();
            Assert.Equal(new[] { ServerFixture.VirtualPath(slide) }, files);
        }
        var parent = Uri.EscapeDataString(ServerFixture.VirtualPath(Path.Combine(server.Slides, "browse")));
        Assert.Contains(ServerFixture.VirtualPath(slide), (await Json($"/api/json/GetFiles?path={parent}&scope=2")).EnumerateArray().Select(e => e.GetString()));
        Assert.Empty((await Json($"/api/json/GetFiles?path={parent}&scope=0")).EnumerateArray());
    }

    [Fact]
    public async Task ImageInfoDescribesTheSlide()
    {
        var info = await Json($"/api/json/GetImageInfo?pathOrUid={Path_}");
        Assert.Equal(1000, info.GetProperty("Width").GetInt64());
        Assert.Equal(700, info.GetProperty("Height").GetInt64());
        Assert.Equal(0.25, info.GetProperty("MicrometresPerPixelX").GetDouble());
        Assert.Equal(1, info.GetProperty("MaxZoomLevel").GetInt32());
        Assert.Equal(512, info.GetProperty("TileSize").GetInt32());
        var channel = info.GetProperty("TimeFrames")[0].GetProperty("Layers")[0].GetProperty("Channels")[0];
        Assert.Equal("ffffffff", channel.GetProperty("Color").GetString());

        var uid = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(ServerFixture.VirtualPath(slide)));
        var byUid = await server.Client.PostAsJsonAsync("/api/json/GetImagesInfo", new { PathOrUids = new[] { uid, "Root/nothing/here.dzi" } });
        var both = JsonDocument.Parse(await byUid.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(1000, both[0].GetProperty("Width").GetInt64());
        Assert.NotNull(both[1].GetProperty("ErrorMessage").GetString());

        var fingerprint = (await Json($"/api/json/GetFingerprint?pathOrUid={Path_}")).GetString();
        Assert.Matches("^[0-9a-f]{64}$", fingerprint);
        Assert.Equal(fingerprint, (await Json($"/api/json/GetFingerprint?pathOrUid={uid}")).GetString());

        // the slide's files: the .dzi, every tile under its _files folder and the .mpp.xml
        var files = (await Json($"/api/json/EnumerateAllFilesForSlide?pathOrUid={Path_}")).EnumerateArray().Select(e => e.GetString());
        var own = Directory.GetFiles(Path.ChangeExtension(slide, null) + "_files", "*", SearchOption.AllDirectories).Append(slide).Append(Path.ChangeExtension(slide, ".mpp.xml")).ToList();
        Assert.Equal(own.Select(ServerFixture.VirtualPath).Order(), files.Order());
        Assert.Equal(own.Sum(f => new FileInfo(f).Length), info.GetProperty("PhysicalSize").GetInt64());
    }

    [Fact]
    public async Task AWrongPathIsAnApiError()
    {
        var response = await server.Client.GetAsync("/api/json/GetImageInfo?pathOrUid=Root/no/such/slide.dzi");
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal((int)RENNEDOR.Start.Models.ApiError.ErrorCode.ImageNotFound, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("Code").GetInt32());
    }

    [Fact]
    public async Task TilesAtBothLevelsMatchTheSlide()
    {
        using var full = await server.GetImage($"/tile?pathOrUid={Path_}&x=1&y=0&z=1&format=png");
        Assert.Equal(new Size(488, 512), full.Size);
        Pixels.AssertEqual(source, full, new Rectangle(512, 0, 488, 512));

        using var top = await server.GetImage($"/tile?pathOrUid={Path_}&x=0&y=0&z=0&format=png");
        Assert.Equal(new Size(500, 350), top.Size);
        Pixels.AssertEqual(Pixels.Half(source), top);

        Assert.Equal(0, (await server.Client.GetByteArrayAsync($"/tile?pathOrUid={Path_}&x=5&y=5&z=1")).Length);
    }

    [Fact]
    public async Task RegionsInEachFormat()
    {
        using var png = await server.GetImage($"/region?pathOrUid={Path_}&x=200&y=250&width=300&height=100&scale=1&format=png");
        Pixels.AssertEqual(source, png, new Rectangle(200, 250, 300, 100));

        using var tiff = await server.GetImage($"/region?pathOrUid={Path_}&x=200&y=250&width=300&height=100&scale=1&format=tiff");
        Pixels.AssertEqual(source, tiff, new Rectangle(200, 250, 300, 100));

        var response = await server.Client.GetAsync($"/region?pathOrUid={Path_}&x=200&y=250&width=300&height=100&scale=1&format=jpeg&quality=95&downloadInsteadOfDisplay=true");
        Assert.Equal("image/jpeg", response.Content.Headers.ContentType.MediaType);
        Assert.Matches(new Regex(@"^slide_dzi_\d{8}_\d{6}\.jpg$"), response.Content.Headers.ContentDisposition.FileName.Trim('"'));
        using var jpeg = new Bitmap(await response.Content.ReadAsStreamAsync());
        Assert.True(Pixels.MeanDifference(source, jpeg, new Rectangle(200, 250, 300, 100)) < Pixels.MeanDifference(source, jpeg, new Rectangle(201, 250, 300, 100)));

        // Half of this region lies outside the image: it is filled with the background (white).
        using var edge = await server.GetImage($"/region?pathOrUid={Path_}&x=900&y=0&width=200&height=10&scale=1&format=png");
        Pixels.AssertEqual(source, edge.Clone(new Rectangle(0, 0, 100, 10), edge.PixelFormat), new Rectangle(900, 0, 100, 10));
        Assert.Equal(Color.White.ToArgb(), edge.GetPixel(150, 5).ToArgb());

        // scale 2 draws the full-resolution level, each pixel twice in each direction
        using var twice = await server.GetImage($"/region?pathOrUid={Path_}&x=230&y=240&width=50&height=40&scale=2&format=png");
        var area = Pixels.Read(source, new Rectangle(230, 240, 50, 40));
        Assert.Equal(Enumerable.Range(0, 100 * 80).Select(i => area[i / 200 * 50 + i % 100 / 2] & 0xFFFFFF), Pixels.Read(twice).Select(p => p & 0xFFFFFF));

        using var bar = await server.GetImage($"/region?pathOrUid={Path_}&x=0&y=0&width=1000&height=700&scale=0.5&drawScaleBar=true&drawFilename=1&format=png");
        Assert.Equal(Color.Black.ToArgb(), bar.GetPixel(12, 342).ToArgb());
    }

    [Fact]
    public async Task ChannelColourGammaAndClipping()
    {
        var area = $"/region?pathOrUid={Path_}&x=10&y=10&width=4&height=1&scale=1&format=png";
        using var red = await server.GetImage(area + "&channels=0&channelColor=FFFF0000");
        var expected = Pixels.Read(source, new Rectangle(10, 10, 4, 1));
        Assert.Equal(expected.Select(p => p & 0xFF0000), Pixels.Read(red).Select(p => p & 0xFFFFFF));

        using var clipped = await server.GetImage(area + "&channels=0&channelClipping=0,50");
        var stretched = expected.Select(p => Math.Min((p >> 16) & 255, 128) * 255 / 128).ToArray();
        Assert.Equal(stretched, Pixels.Read(clipped).Select(p => p & 255));

        // an empty clipping window gives black, not an error
        using var closed = await server.GetImage(area + "&channels=0&channelClipping=50,50");
        Assert.All(Pixels.Read(closed), p => Assert.Equal(0, p & 255));

        using var gamma = await server.GetImage(area + "&channels=0&gamma=2");
        Assert.Equal(expected.Select(p => (int)Math.Round(255 * Math.Pow(((p >> 8) & 255) / 255.0, 0.5))), Pixels.Read(gamma).Select(p => (p >> 8) & 255));
    }

    [Fact]
    public async Task AllowedDomainsChangeHostsAndCors()
    {
        var form = await server.Client.GetStringAsync("/Home/AllowDomain?host=viewer.test");
        var token = Regex.Match(form, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var added = await server.Client.PostAsync("/Home/AddDomain", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["Method"] = "https://", ["Domain"] = "viewer.test/", ["__RequestVerificationToken"] = token
        }));
        Assert.True(JsonDocument.Parse(await added.Content.ReadAsStringAsync()).RootElement.GetProperty("Success").GetBoolean());
        Assert.Contains("https://viewer.test", File.ReadAllLines(Path.Combine(server.DataFolder, "hosts.txt")));
        Assert.Contains("https://viewer.test", (await Json("/Home/GetAllowedDomains")).EnumerateArray().Select(e => e.GetString()));
        Assert.True(await Allowed("https://viewer.test"));

        var removed = await server.Client.PostAsync("/Home/RemoveDomain", new FormUrlEncodedContent(new Dictionary<string, string> { ["host"] = "https://viewer.test" }));
        Assert.True(JsonDocument.Parse(await removed.Content.ReadAsStringAsync()).RootElement.GetProperty("Success").GetBoolean());
        Assert.DoesNotContain("https://viewer.test", File.ReadAllLines(Path.Combine(server.DataFolder, "hosts.txt")));
        Assert.False(await Allowed("https://viewer.test"));

        var missingToken = await server.Client.PostAsync("/Home/AddDomain", new FormUrlEncodedContent(new Dictionary<string, string> { ["Method"] = "https://", ["Domain"] = "x.test" }));
        Assert.Equal(HttpStatusCode.BadRequest, missingToken.StatusCode);
        var allowedWithoutToken = await server.Client.PostAsync("/Home/AddAllowedDomain", new FormUrlEncodedContent(new Dictionary<string, string> { ["host"] = "https://x.test" }));
        Assert.Equal(HttpStatusCode.BadRequest, allowedWithoutToken.StatusCode);
        var allowed = await server.Client.PostAsync("/Home/AddAllowedDomain", new FormUrlEncodedContent(new Dictionary<string, string> { ["host"] = "https://x.test", ["__RequestVerificationToken"] = token }));
        Assert.True(JsonDocument.Parse(await allowed.Content.ReadAsStringAsync()).RootElement.GetProperty("Success").GetBoolean());
        Assert.True(await Allowed("https://x.test"));
    }

    private async Task<bool> Allowed(string origin)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/json/GetAPIVersion");
        request.Headers.Add("Origin", origin);
        return (await server.Client.SendAsync(request)).Headers.Contains("Access-Control-Allow-Origin");
    }

    [Fact]
    public async Task PagesAnswer()
    {
        Assert.Contains("/swagger", await server.Client.GetStringAsync("/"));
        Assert.Contains("/Home/Connect", await server.Client.GetStringAsync("/Home/Index"));
        Assert.Contains("An error occurred", await server.Client.GetStringAsync("/Home/Error"));
    }
}
