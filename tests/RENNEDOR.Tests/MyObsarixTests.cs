using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;

namespace RENNEDOR.Tests;

/// <summary>
/// My Obsarix sign-in against the service's stand-in on a loopback port.
/// </summary>
[Collection("server")]
public class MyObsarixTests : IAsyncLifetime
{
    private readonly ServerFixture server;
    private WebApplication service;

    public MyObsarixTests(ServerFixture server)
    {
        this.server = server;
    }

    public async Task InitializeAsync()
    {
        var tokens = Path.Combine(server.Root, "tokens.json");
        File.WriteAllText(tokens, "[{\"token\":\"good-token\",\"full_name\":\"Ada Lovelace\",\"email\":\"ada@example.org\",\"is_paid_for\":true,\"organizations\":[{\"Name\":\"Lab\"}]}]");
        service = MyObsarix.StandIn.Program.Create(new[] { "--urls", "http://127.0.0.1:0", "--tokens", tokens });
        await service.StartAsync();
        Environment.SetEnvironmentVariable("MYOBSARIX_URL", service.Urls.First() + "/");
    }

    public async Task DisposeAsync()
    {
        await service.StopAsync();
    }

    private Task<HttpResponseMessage> Connect(string token) =>
        server.Client.PostAsJsonAsync("/api/json/ConnectedMyObsarixUser", new { AccessToken = token });

    private async Task<bool> Connected() => bool.Parse(await server.Client.GetStringAsync("/api/json/IsConnectedMyObsarixUser"));

    [Fact]
    public async Task AKnownTokenSignsInAndOut()
    {
        Assert.Equal(HttpStatusCode.OK, (await Connect("good-token")).StatusCode);
        Assert.True(await Connected());
        var log = Directory.GetFiles(server.DataFolder, "log*.txt").Single();
        using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            Assert.Contains("My Obsarix user connected: Ada Lovelace (ada@example.org)", reader.ReadToEnd());

        await server.Client.GetAsync("/api/json/SignoutMyObsarixUser");
        Assert.False(await Connected());
    }

    [Fact]
    public async Task AnUnknownTokenOrNoServiceIsRefused()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await Connect("bad-token")).StatusCode);
        await service.StopAsync();
        Assert.Equal(HttpStatusCode.InternalServerError, (await Connect("good-token")).StatusCode);
    }

    [Fact]
    public async Task AddMyObsarixTokenWritesTheTokenFile()
    {
        var response = await server.Client.PostAsync("/Home/AddMyObsarixToken", new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = "kept-token" }));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("kept-token", File.ReadAllText(Path.Combine(server.DataFolder, "token")).Trim());
    }
}
