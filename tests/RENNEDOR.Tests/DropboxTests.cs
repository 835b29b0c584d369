using System.Drawing;
using System.Text.Json;

namespace RENNEDOR.Tests;

/// <summary>
/// Slides on Dropbox, through the Dropbox.Api stand-in whose account is a local folder.
/// </summary>
[Collection("server")]
public class DropboxTests
{
    private readonly ServerFixture server;

    public DropboxTests(ServerFixture server)
    {
        this.server = server;
    }

    [Fact]
    public async Task ConnectBrowseAndReadSlides()
    {
        var account = Directory.CreateDirectory(Path.Combine(server.Root, "dropbox")).FullName;
        var local = Directory.CreateDirectory(Path.Combine(server.Slides, "dropboxcopy")).FullName;
        foreach (var folder in new[] { account, local })
        {
            ServerTests.WriteDeepZoom(Path.Combine(folder, "dz", "slide.dzi"), Pixels.Pattern(700, 600), 256, 1, 0.5);
            JpegTests.WriteJpeg(Path.Combine(folder, "photo.jpg"), Pixels.Gradient(300, 200), false);
        }
        Environment.SetEnvironmentVariable("DROPBOX_STANDIN_ROOT", account);

        var index = await server.Client.GetStringAsync("/Home/Connect");
        Assert.Contains("Dropbox is connected", index);
        Assert.NotEmpty(JsonDocument.Parse(File.ReadAllText(Path.Combine(server.ContentRoot, "appsettings.json"))).RootElement.GetProperty("AppConfiguration").GetProperty("DropboxAccessToken").GetString());
        Assert.Contains("Dropbox", (await server.Json("/api/json/GetRootDirectories")).EnumerateArray().Select(e => e.GetString()));

        Assert.Equal(new[] { "Dropbox/dz" }, (await server.Json("/api/json/GetDirectories?path=Dropbox")).EnumerateArray().Select(e => e.GetString()));
        Assert.Equal(new[] { "Dropbox/dz/slide.dzi", "Dropbox/photo.jpg" }, (await server.Json("/api/json/GetFiles?path=Dropbox&scope=2")).EnumerateArray().Select(e => e.GetString()));

        foreach (var (remote, copy) in new[] { ("Dropbox/dz/slide.dzi", Path.Combine(local, "dz", "slide.dzi")), ("Dropbox/photo.jpg", Path.Combine(local, "photo.jpg")) })
        {
            var here = Uri.EscapeDataString(ServerFixture.VirtualPath(copy));
            var info = await server.Json($"/api/json/GetImageInfo?pathOrUid={remote}");
            Assert.Equal((await server.Json($"/api/json/GetImageInfo?pathOrUid={here}")).GetProperty("Width").GetInt64(), info.GetProperty("Width").GetInt64());
            foreach (var query in new[] { "/tile?x=0&y=0&z=0&cache=false&format=png", "/region?x=100&y=50&width=150&height=100&scale=1&format=png" })
                Assert.Equal(await server.Client.GetByteArrayAsync($"{query}&pathOrUid={here}"), await server.Client.GetByteArrayAsync($"{query}&pathOrUid={remote}"));
        }

        // the chunks read are kept: a changed file is still read as it was
        var tile = await server.Client.GetByteArrayAsync("/tile?x=0&y=0&z=0&cache=false&format=png&pathOrUid=Dropbox/photo.jpg");
        var photo = Path.Combine(account, "photo.jpg");
        var bytes = File.ReadAllBytes(photo);
        File.WriteAllBytes(photo, bytes.Select((b, i) => i > 1000 && i < bytes.Length - 2 ? (byte)(b ^ 0x55) : b).ToArray());
        Assert.Equal(tile, await server.Client.GetByteArrayAsync("/tile?x=0&y=0&z=0&cache=false&format=png&pathOrUid=Dropbox/photo.jpg"));
    }
}
