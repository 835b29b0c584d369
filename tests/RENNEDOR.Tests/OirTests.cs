using System.Drawing;
using System.Text;
using System.Text.Json;

namespace RENNEDOR.Tests;

/// <summary>
/// Olympus FluoView OIR files: a metadata block of XML documents, then one pixel block a plane.
/// </summary>
[Collection("server")]
public class OirTests
{
    private readonly ServerFixture server;

    public OirTests(ServerFixture server)
    {
        this.server = server;
    }

    private const string Namespaces = "xmlns:lsmframe=\"urn:oir:lsmframe\" xmlns:commonframe=\"urn:oir:commonframe\" xmlns:base=\"urn:oir:base\" xmlns:lsmimage=\"urn:oir:lsmimage\" " +
        "xmlns:commonimage=\"urn:oir:commonimage\" xmlns:commonphase=\"urn:oir:commonphase\" xmlns:commonparam=\"urn:oir:commonparam\"";

    private static string Channel(string id, int order, string name) =>
        $"<commonphase:channel id=\"{id}\" order=\"{order}\"><commonphase:name>{name}</commonphase:name><commonphase:imageDefinition><commonphase:depth>2</commonphase:depth>" +
        "<commonphase:bitCounts>16</commonphase:bitCounts></commonphase:imageDefinition><commonphase:length><commonparam:x>0.25</commonparam:x><commonparam:y>0.25</commonparam:y>" +
        "<commonparam:z>1</commonparam:z></commonphase:length><commonphase:pixelUnit><commonphase:x>um</commonphase:x><commonphase:y>um</commonphase:y><commonphase:z>um</commonphase:z></commonphase:pixelUnit></commonphase:channel>";

    /// <summary>A look-up table ramping from black to the colour; its last entry is the colour.</summary>
    private static string Lut(int r, int g, int b) => "<?xml version=\"1.0\"?><lut:LUT xmlns:lut=\"urn:oir:lut\"><lut:isLUTEnabled>true</lut:isLUTEnabled><lut:LUTData>" +
        string.Concat(Enumerable.Range(0, 256).Select(i => $"{r * i / 255:X2}{g * i / 255:X2}{b * i / 255:X2}00")) + "</lut:LUTData></lut:LUT>";

    public static void WriteOir(string path, int width, int height, string[] channelIds, Func<int, int, int, int, ushort> value)
    {
        var frame = $"<?xml version=\"1.0\"?><lsmframe:frameProperties {Namespaces}><commonframe:imageDefinition><base:width>{width}</base:width><base:height>{height}</base:height>" +
            "<base:bitCounts>16</base:bitCounts><commonframe:validBitCounts>16</commonframe:validBitCounts></commonframe:imageDefinition></lsmframe:frameProperties>";
        var image = $"<?xml version=\"1.0\"?><lsmimage:imageProperties {Namespaces}><commonimage:imageInfo><commonimage:width>{width}</commonimage:width><commonimage:height>{height}</commonimage:height>" +
            "<commonimage:dimension><commonparam:axis>ZSTACK</commonparam:axis><commonparam:maxSize>2</commonparam:maxSize></commonimage:dimension>" +
            Channel(channelIds[0], 1, "Alexa488") + Channel(channelIds[1], 2, "Cy5") + "</commonimage:imageInfo></lsmimage:imageProperties>";
        var documents = new[] { (channelIds[0], frame), (channelIds[0], image), (channelIds[0], Lut(0, 255, 0)), (channelIds[1], Lut(255, 0, 0)) };

        var entries = new MemoryStream();
        var e = new BinaryWriter(entries);
        foreach (var (id, xml) in documents)
        {
            // 36 bytes, a short field, the channel's id, then the document
            e.Write(new byte[36]); e.Write(4); e.Write(id.Length); e.Write(Encoding.ASCII.GetBytes(id));
            var bytes = Encoding.UTF8.GetBytes(xml);
            e.Write(bytes.Length); e.Write(bytes);
        }

        using var w = new BinaryWriter(File.Create(path));
        w.Write(Encoding.ASCII.GetBytes("OLYMPUSRAWFORMAT")); w.Write(uint.MaxValue); w.Write(0);
        w.Write((int)entries.Length + 8); w.Write(0); w.Write(entries.ToArray());
        for (int z = 0; z < 2; z++)
            for (int c = 0; c < 2; c++)
            {
                var key = Encoding.ASCII.GetBytes($"z{z + 1:000}t001_0_{channelIds[c]}_0");
                var pixels = Enumerable.Range(0, width * height).SelectMany(i => BitConverter.GetBytes(value(i % width, i / width, z, c))).ToArray();
                w.Write(key.Length + 12); w.Write(3); w.Write(0L); w.Write(key.Length); w.Write(key); w.Write(pixels.Length); w.Write(0); w.Write(pixels);
            }
    }

    [Fact]
    public async Task ChannelsPlanesClippingAndGamma()
    {
        var ids = new[] { "0a1b2c3d-0000-1111-2222-333344445555", "9f8e7d6c-5555-4444-3333-222211110000" };
        var file = Path.Combine(server.Slides, "confocal.oir");
        // channel 0: x on plane 0, 63 - x on plane 1; channel 1: y; a step of 1000 a pixel
        WriteOir(file, 64, 32, ids, (x, y, z, c) => (ushort)(1000 * (c == 1 ? y : z == 0 ? x : 63 - x) + 300));
        int Grey(int v) => Convert.ToByte(255 * (v / 65536.0));

        var info = await server.Info(file);
        Assert.Equal(64, info.GetProperty("Width").GetInt64());
        Assert.Equal(0.25, info.GetProperty("MicrometresPerPixelX").GetDouble(), 6);
        var layers = info.GetProperty("TimeFrames")[0].GetProperty("Layers");
        Assert.Equal(2, layers.GetArrayLength());
        Assert.Equal(new[] { "Alexa488:ff00ff00", "Cy5:ffff0000" }, layers[0].GetProperty("Channels").EnumerateArray().Select(c => c.GetProperty("Name").GetString() + ":" + c.GetProperty("Color").GetString()));
        Assert.Contains(info.GetProperty("MetaData").EnumerateArray(), m => m.GetProperty("Name").GetString() == "imageDefinition/width" && m.GetProperty("Value").GetString() == "64");

        var tile = $"/tile?pathOrUid={ServerFixture.Query(file)}&x=0&y=0&z=0&format=png";
        var x = Enumerable.Range(0, 64).ToArray();
        using (var both = await server.GetImage(tile + "&channels=0,1"))
            Assert.Equal(x.Select(v => Grey(1000 * 5 + 300) << 16 | Grey(1000 * v + 300) << 8), Pixels.Read(both, new Rectangle(0, 5, 64, 1)).Select(p => p & 0xFFFFFF));
        using (var one = await server.GetImage(tile + "&channels=0"))
            Assert.Equal(x.Select(v => Grey(1000 * v + 300) << 8), Pixels.Read(one, new Rectangle(0, 5, 64, 1)).Select(p => p & 0xFFFFFF));
        using (var clipped = await server.GetImage(tile + "&channels=0&channelClipping=0,50"))
            Assert.Equal(x.Select(v => Math.Min(Grey(1000 * v + 300), 128) * 255 / 128), Pixels.Read(clipped, new Rectangle(0, 5, 64, 1)).Select(p => (p >> 8) & 255));
        using (var gamma = await server.GetImage(tile + "&channels=0&gamma=2"))
            Assert.Equal(x.Select(v => (int)Math.Round(255 * Math.Sqrt(Grey(1000 * v + 300) / 255.0))), Pixels.Read(gamma, new Rectangle(0, 5, 64, 1)).Select(p => (p >> 8) & 255));
        using (var second = await server.GetImage(tile + "&channels=0&layer=1"))
            Assert.Equal(x.Select(v => Grey(1000 * (63 - v) + 300) << 8), Pixels.Read(second, new Rectangle(0, 5, 64, 1)).Select(p => p & 0xFFFFFF));
    }
}
