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
            ServerTests.WriteDeepZoom(Path.Combine(folder, "Inner", "deep.dzi"), Pixels.Pattern(700, 600), 256, 1, 0.5, "jpg");
            JpegTests.WriteJpeg(Path.Combine(folder, "Quad.jpg"), Pixels.Gradient(300, 200), false);
        }
        // The account folder is named through this variable before connecting.
        Environment.SetEnvironmentVariable("DROPBOX_STANDIN_ROOT", account);

        var index = await server.Client.GetStringAsync("/Home/Connect");
        Assert.Contains("Dropbox is connected", index);
        // Connecting stores a non-empty access token in appsettings.json.
        Assert.NotEmpty(JsonDocument.Parse(File.ReadAllText(Path.Combine(server.ContentRoot, "appsettings.json"))).RootElement.GetProperty("AppConfiguration").GetProperty("DropboxAccessToken").GetString());
        Assert.Contains("Dropbox", (await server.Json("/api/json/GetRootDirectories")).EnumerateArray().Select(e => e.GetString()));

        // the slides and none of the Deep Zoom slide's tiles, as for the computer's drives
        Assert.Equal(new[] { "Dropbox/inner" }, (await server.Json("/api/json/GetDirectories?path=Dropbox")).EnumerateArray().Select(e => e.GetString()));
        // Scope 0 lists only the top folder; scopes 1 and 2 also reach the slide in Inner.
        Assert.Equal(new[] { "Dropbox/quad.jpg" }, (await server.Json("/api/json/GetFiles?path=Dropbox&scope=0")).EnumerateArray().Select(e => e.GetString()));
        foreach (var scope in new[] { 1, 2 })
            Assert.Equal(new[] { "Dropbox/inner/deep.dzi", "Dropbox/quad.jpg" }, (await server.Json($"/api/json/GetFiles?path=Dropbox&scope={scope}")).EnumerateArray().Select(e => e.GetString()).Order());

        // Remote paths keep their original case while listings come back in lower case; both forms
        // are read.
        foreach (var (remote, copy) in new[] { ("Dropbox/Inner/deep.dzi", Path.Combine(local, "Inner", "deep.dzi")), ("Dropbox/Quad.jpg", Path.Combine(local, "Quad.jpg")) })
        {
            var here = Uri.EscapeDataString(ServerFixture.VirtualPath(copy));
            var info = await server.Json($"/api/json/GetImageInfo?pathOrUid={remote}");
            // Each Dropbox slide must match a local copy of the same files, in size and in tile
            // and region bytes.
            Assert.Equal((await server.Json($"/api/json/GetImageInfo?pathOrUid={here}")).GetProperty("Width").GetInt64(), info.GetProperty("Width").GetInt64());
            // cache=false keeps tiles from being answered out of an earlier request.
            foreach (var query in new[] { "/tile?x=0&y=0&z=0&cache=false&format=png", "/region?x=100&y=50&width=150&height=100&scale=1&format=png" })
                Assert.Equal(await server.Client.GetByteArrayAsync($"{query}&pathOrUid={here}"), await server.Client.GetByteArrayAsync($"{query}&pathOrUid={remote}"));
        }

        // a file replaced on Dropbox is read anew, not from the old file's chunks
        var tile = "/tile?x=0&y=0&z=0&cache=false&format=png&pathOrUid=";
        // This first read loads the old file's chunks.
        await server.Client.GetByteArrayAsync(tile + "Dropbox/Quad.jpg");
        JpegTests.WriteJpeg(Path.Combine(account, "Quad.jpg"), Pixels.Pattern(300, 200), false);
        // The local copy gets the same new image so it stays the reference.
        JpegTests.WriteJpeg(Path.Combine(local, "Quad.jpg"), Pixels.Pattern(300, 200), false);
        Assert.Equal(await server.Client.GetByteArrayAsync(tile + ServerFixture.Query(Path.Combine(local, "Quad.jpg"))), await server.Client.GetByteArrayAsync(tile + "Dropbox/Quad.jpg"));
    }
}
