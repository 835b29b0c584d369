/*
 * Starts a fresh core server in-process on a loopback port for each test and drives transfers
 * through the app's SignalR hub. It then polls the file system until the expected copies appear.
 * InitializeAsync starts the core server and opens the hub, whose statusUpdate messages replace
 * the status that Jobs reads; DisposeAsync closes both after the test. Each instance works in its
 * own GUID-named folder, and the core server stores what it receives under that folder's core
 * subfolder.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;

namespace RENNEDOR.Tests;

/// <summary>
/// Transfers between the server and the RENNEDOR.core stand-in on a loopback port, through the
/// hub /uploadhub and the background uploader.
/// </summary>
[Collection("server")]
public class TransferTests : IAsyncLifetime
{
    private readonly ServerFixture server;
    private readonly string dir;
    private readonly string storage;
    private WebApplication core;
    private HubConnection hub;
    private JsonElement status;

    public TransferTests(ServerFixture server)
    {
        this.server = server;
        // A new GUID folder per test keeps one test's files out of another's checks.
        dir = Directory.CreateDirectory(Path.Combine(server.Slides, "transfer", Guid.NewGuid().ToString("N"))).FullName;
        storage = Path.Combine(dir, "core");
    }

    /// <summary>
    /// The first bound address: with port 0 the system picks a free port, so the URL is known only
    /// after StartAsync.
    /// </summary>
    private string CoreUrl => core.Urls.First();

    private async Task StartCore(string users, string urls = "http://127.0.0.1:0")
    {
        // users is given as name:password; a wrong password makes a job fail with "Login failed".
        core = RennedorCore.StandIn.Program.Create(new[] { "--urls", urls, "--storage", storage, "--users", users });
        await core.StartAsync();
    }

    public async Task InitializeAsync()
    {
        await StartCore("alice:secret");
        // The hub runs on the in-memory test server, so that server's handler is passed in, and
        // the transport is fixed to long polling, which runs over a plain HTTP handler.
        hub = new HubConnectionBuilder().WithUrl(new Uri(server.Factory.Server.BaseAddress, "uploadhub"), o =>
        {
            o.HttpMessageHandlerFactory = _ => server.Factory.Server.CreateHandler();
            o.Transports = HttpTransportType.LongPolling;
        }).Build();
        // Keeps only the latest status; tests read it through Jobs.
        hub.On<JsonElement>("statusUpdate", s => status = s);
        await hub.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await hub.DisposeAsync();
        await core.StopAsync();
    }

    /// <summary>
    /// Each job names the core URL, the account, the local path in virtual form, and the upload
    /// folder or download path; the unused one stays empty.
    /// </summary>
    private object Model(string local, string upload = "", string download = "", string password = "secret") =>
        new { RennedorCoreUrl = CoreUrl, Username = "alice", Password = password, LocalVirtualPath = ServerFixture.VirtualPath(local), UploadDirectoryPath = upload, DownloadVirtualPath = download };

    private static async Task Until(Func<bool> condition)
    {
        // Checks the condition before each 100 ms wait and fails the test after 30 seconds.
        for (var start = DateTime.UtcNow; !condition(); await Task.Delay(100))
            Assert.True(DateTime.UtcNow - start < TimeSpan.FromSeconds(30), "timed out");
    }

    /// <summary>
    /// Empty until the first status arrives; ToList takes a snapshot of the jobs array.
    /// </summary>
    private IEnumerable<JsonElement> Jobs => status.ValueKind == JsonValueKind.Object ? status.GetProperty("jobs").EnumerateArray().ToList() : new List<JsonElement>();

    /// <summary>Whether the folder holds every file of the slides folder, byte for byte.</summary>
    private bool HoldsTheSlide(string folder)
    {
        var slides = Path.Combine(dir, "slides");
        return Directory.GetFiles(slides, "*", SearchOption.AllDirectories).All(f =>
        {
            // Uses the same relative path under folder, so nested files such as those in s1_files
            // are checked too.
            var copy = Path.Combine(folder, Path.GetRelativePath(slides, f));
            return File.Exists(copy) && File.ReadAllBytes(copy).AsSpan().SequenceEqual(File.ReadAllBytes(f));
        });
    }

    [Fact]
    public async Task UploadAndDownloadASlide()
    {
        // The transfer page must load the SignalR client script.
        Assert.Contains("signalr.min.js", await server.Client.GetStringAsync("/Home/Transfer"));
        var dzi = Path.Combine(dir, "slides", "s1.dzi");
        ServerTests.WriteDeepZoom(dzi, Pixels.Gradient(300, 200), 128, 1, 0.5);
        // An empty file inside s1_files checks that zero-length files are carried in both
        // directions.
        File.WriteAllBytes(Path.Combine(dir, "slides", "s1_files", "empty"), Array.Empty<byte>());
        await hub.InvokeAsync("Add", Model(dzi, "cases/one"));
        await Until(() => HoldsTheSlide(Path.Combine(storage, "cases", "one")));

        var back = Directory.CreateDirectory(Path.Combine(dir, "back")).FullName;
        // Downloads the uploaded slide into a new local folder and compares it with the originals
        // again.
        await hub.InvokeAsync("AddDownload", Model(back, download: "cases/one/s1.dzi"));
        await Until(() => HoldsTheSlide(back));
    }

    [Fact]
    public async Task UploadAFolderOfSlides()
    {
        var folder = Path.Combine(dir, "folder");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        JpegTests.WriteJpeg(Path.Combine(folder, "a.jpg"), Pixels.Gradient(32, 32), false);
        JpegTests.WriteJpeg(Path.Combine(folder, "sub", "b.jpg"), Pixels.Gradient(48, 32), false);
        // This file is not a slide, and the test expects it not to be uploaded.
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a slide");

        await hub.InvokeAsync("AddDirectory", Model(folder, "batch"));
        var b = Path.Combine(storage, "batch", "sub", "b.jpg");
        // Waits until b.jpg reaches its full length, since it can exist before all its bytes are
        // written; only then are the bytes compared.
        await Until(() => File.Exists(Path.Combine(storage, "batch", "a.jpg")) && File.Exists(b) && new FileInfo(b).Length == new FileInfo(Path.Combine(folder, "sub", "b.jpg")).Length);
        Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "sub", "b.jpg")), File.ReadAllBytes(Path.Combine(storage, "batch", "sub", "b.jpg")));
        Assert.False(File.Exists(Path.Combine(storage, "batch", "notes.txt")));
    }

    [Fact]
    public async Task AFaultedJobIsRetried()
    {
        var slide = Path.Combine(dir, "retry.jpg");
        JpegTests.WriteJpeg(slide, Pixels.Gradient(32, 32), false);
        await hub.InvokeAsync("Add", Model(slide, "retried", password: "typo"));
        // Status 1 marks the job that failed to log in with the wrong password.
        await Until(() => Jobs.Any(j => j.GetProperty("status").GetInt32() == 1));
        var faulted = Jobs.Single();
        Assert.Contains("Login failed", faulted.GetProperty("error").GetString());

        // the account's password is set to the one the job has
        var url = CoreUrl;
        // Restarts on the same URL because the retried job still holds that address.
        await core.StopAsync();
        await StartCore("alice:typo", url);
        await hub.InvokeAsync("Retry", faulted.GetProperty("id").GetString());
        await Until(() => File.Exists(Path.Combine(storage, "retried", "retry.jpg")));
    }

    [Fact]
    public async Task CancelRemovesAQueuedJob()
    {
        var slides = Enumerable.Range(0, 3).Select(i => Path.Combine(dir, $"queued{i}.jpg")).ToList();
        slides.ForEach(s => JpegTests.WriteJpeg(s, Pixels.Gradient(32, 32), false));
        foreach (var s in slides)
            await hub.InvokeAsync("Add", Model(s, "queue"));
        // Waits until the third job appears in the status; added last, it is still waiting (status
        // 2) behind the other two.
        await Until(() => Jobs.Any(j => j.GetProperty("virtualPath").GetString().EndsWith("queued2.jpg")));
        var last = Jobs.Single(j => j.GetProperty("virtualPath").GetString().EndsWith("queued2.jpg"));
        Assert.Equal(2, last.GetProperty("status").GetInt32());
        await hub.InvokeAsync("Cancel", last.GetProperty("id").GetString());

        // Done once queued1 has arrived and no queued job is left in the status; queued2 must
        // never reach the core storage.
        await Until(() => File.Exists(Path.Combine(storage, "queue", "queued1.jpg")) && !Jobs.Any(j => j.GetProperty("virtualPath").GetString().Contains("queued")));
        Assert.False(File.Exists(Path.Combine(storage, "queue", "queued2.jpg")));
    }
}
