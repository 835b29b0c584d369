/*
 * Builds small slides of the TIFF-based formats in one shared tifffamily folder. It then checks,
 * through the shared server fixture, what the info endpoint reports and which colours tiles render
 * for the chosen channels and layers. TwoSamples and Ints produce the pixel and byte payloads that
 * TestTiff.Write lays into pages. WriteEts writes a separate tiled JPEG stack, which the VSI test
 * places beside its TIFF. Each test writes all its files before its first request, and the tests
 * share one folder, so their file names must differ.
 */
using System.Drawing;
using System.Text.Json;

namespace RENNEDOR.Tests;

/// <summary>
/// Zeiss LSM, Nikon TIFF and Olympus VSI slides, which build on the TIFF layer.
/// </summary>
[Collection("server")]
public class TiffFamilyTests
{
    /// <summary>
    /// Shared server from the "server" collection; its Slides folder is the root these tests write
    /// into.
    /// </summary>
    private readonly ServerFixture server;
    private readonly string dir;

    public TiffFamilyTests(ServerFixture server)
    {
        this.server = server;
        // CreateDirectory returns the existing folder when it is already there, so every test
        // instance can run it without failing.
        dir = Directory.CreateDirectory(Path.Combine(server.Slides, "tifffamily")).FullName;
    }

    /// <summary>Two samples a pixel: a value from (x, y, plane) for each.</summary>
    private static TestTiff.Page TwoSamples(int width, int height, int plane, TestTiff.Extra[] extras = null, int subfileType = 0) =>
        new(width, height, 2, Enumerable.Range(0, width * height).SelectMany(i => new[] { (byte)(i % width + plane * 40), (byte)(i / width + plane * 40) }).ToArray(), null, subfileType, 0, extras);

    /// <summary>
    /// Packs each int as four bytes in the machine's byte order, one after another: Ints(1, 2)
    /// gives eight bytes. The LSM and ETS writers build their headers from it.
    /// </summary>
    private static byte[] Ints(params int[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

    [Fact]
    public async Task LsmChannelsAndPlanes()
    {
        // CZ_LSMINFO: magic, size, X, Y, Z, channels, T, data type, thumbnail X and Y, voxel sizes
        // (metres), ... offset 100 the colour/name block, which follows the info block.
        byte[] Info(long at)
        {
            // Info receives at, the file position where the tag's bytes will land, so the offset
            // it stores can point past its own 224 bytes.
            var info = new byte[224];
            // Fills the first ten ints, bytes 0 to 39: 64 by 48 pixels, 3 planes, 2 channels, 1
            // time point and a 16 by 12 thumbnail, matching the pages written below.
            Ints(0x00300494C, 224, 64, 48, 3, 2, 1, 1, 16, 12).CopyTo(info, 0);
            // Both voxel sizes of 0.5e-6 m come back as 0.5 micrometres per pixel in the info
            // check.
            BitConverter.GetBytes(0.5e-6).CopyTo(info, 40);
            BitConverter.GetBytes(0.5e-6).CopyTo(info, 48);
            // Byte 108 (8 + 100) holds where the colour/name block starts: at + 224, straight
            // after this block, which is where the return line's concatenation puts it.
            BitConverter.GetBytes((int)(at + 224)).CopyTo(info, 8 + 100);
            // Each name is a four-byte length followed by its ASCII bytes with the trailing null,
            // so "Ch1\0" takes 4 + 4 = 8 bytes and both take 16.
            var names = new[] { "Ch1\0", "Ch2\0" }.SelectMany(n => BitConverter.GetBytes(n.Length).Concat(System.Text.Encoding.ASCII.GetBytes(n))).ToArray();
            // Header of six ints (24 bytes): total size 24 + 8 + 16 = 48, two colours, two names,
            // colours at byte 24 and names at byte 32. The colour ints follow. The info check
            // expects 0x0000FF as red (ffff0000) and 0x00FF00 as green, so the low byte is read as
            // red.
            var block = Ints(24 + 8 + names.Length, 2, 2, 24, 32, 0).Concat(Ints(0x0000FF, 0x00FF00)).Concat(names);
            return info.Concat(block).ToArray();
        }
        var file = Path.Combine(dir, "stack.lsm");
        // Each plane page is followed by a thumbnail page marked with subfile type 1. The info
        // check expects 3 layers, so only the full-size pages count. Plane p holds x + 40p in its
        // first sample and y + 40p in its second.
        var thumb = TwoSamples(16, 12, 0, subfileType: 1);
        // Only the first page carries tag 34412 with the LSM info block.
        TestTiff.Write(file, TwoSamples(64, 48, 0, new[] { new TestTiff.Extra(34412, 1, Info) }), thumb, TwoSamples(64, 48, 1), thumb, TwoSamples(64, 48, 2), thumb);

        var info = await server.Info(file);
        Assert.Equal(64, info.GetProperty("Width").GetInt64());
        Assert.Equal(0.5, info.GetProperty("MicrometresPerPixelX").GetDouble(), 6);
        var layers = info.GetProperty("TimeFrames")[0].GetProperty("Layers");
        Assert.Equal(3, layers.GetArrayLength());
        Assert.Equal(new[] { "Ch1:ffff0000", "Ch2:ff00ff00" }, layers[0].GetProperty("Channels").EnumerateArray().Select(c => c.GetProperty("Name").GetString() + ":" + c.GetProperty("Color").GetString()));

        // Channel 1 of layer 2 is the second sample, y + 80, drawn green by the Ch2 colour: row 3
        // of column 5 reads 83 << 8.
        using var tile = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(file)}&x=0&y=0&z=0&format=png&channels=1&layer=2");
        Assert.Equal(Enumerable.Range(0, 48).Select(y => (y + 80) << 8), Pixels.Read(tile, new Rectangle(5, 0, 1, 48)).Select(p => p & 0xFFFFFF));
        // Channel 0 of layer 1 is the first sample, x + 40, drawn red: column 10 of row 7 reads 50
        // << 16.
        using var red = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(file)}&x=0&y=0&z=0&format=png&channels=0&layer=1");
        Assert.Equal(Enumerable.Range(0, 64).Select(x => (x + 40) << 16), Pixels.Read(red, new Rectangle(0, 7, 64, 1)).Select(p => p & 0xFFFFFF));
    }

    [Fact]
    public async Task NikonTiffWithTwoChannels()
    {
        // 16-bit samples: the first x, the second y, both times 256
        var pixels = Enumerable.Range(0, 50 * 40).SelectMany(i => new[] { 0, (byte)(i % 50), 0, (byte)(i / 50) }.Select(b => (byte)b)).ToArray();
        var file = Path.Combine(dir, "nikon.tif");
        // Bits: 16 makes each sample two bytes, so the 50 by 40 page needs the 8000 bytes built
        // above, four per pixel; tag 65330 is TIFF type 7, raw bytes.
        TestTiff.Write(file, new TestTiff.Page(50, 40, 2, pixels, Extras: new[] { new TestTiff.Extra(65330, 7, _ => new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }) }, Bits: 16));

        var channels = (await server.Info(file)).GetProperty("TimeFrames")[0].GetProperty("Layers")[0].GetProperty("Channels");
        // The channels come back green then red, matching the reversed sample order described
        // below.
        Assert.Equal(new[] { "ff00ff00", "ffff0000" }, channels.EnumerateArray().Select(c => c.GetProperty("Color").GetString()));

        // channel 0 is the last sample (y, drawn green), channel 1 the first (x, drawn red)
        using var both = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(file)}&x=0&y=0&z=0&format=png&channels=0,1");
        var read = Pixels.Read(both, new Rectangle(0, 0, 49, 40));
        // A 16-bit value of x * 256 comes back as 8-bit x: read index 60 is at x 11 and y 1, so it
        // is (11 << 16) | (1 << 8).
        Assert.All(Enumerable.Range(0, 49 * 40), i => Assert.Equal((i % 49) << 16 | (i / 49) << 8, read[i] & 0xFFFFFF));
    }

    [Fact]
    public async Task NikonTiffOfThreeEightBitSamples()
    {
        var file = Path.Combine(dir, "nikon8.tif");
        // Every pixel has the same three samples, 60, 50 and 40, so one expected value covers the
        // whole tile.
        var pixels = Enumerable.Repeat(new byte[] { 60, 50, 40 }, 20 * 10).SelectMany(b => b).ToArray();
        TestTiff.Write(file, new TestTiff.Page(20, 10, 3, pixels, Extras: new[] { new TestTiff.Extra(65330, 7, _ => new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }) }));

        // channel c is sample 2 - c, drawn in blue, green and red
        var tile = $"/tile?pathOrUid={ServerFixture.Query(file)}&x=0&y=0&z=0&format=png&channels=";
        foreach (var (channel, value) in new[] { (0, 40), (1, 50 << 8), (2, 60 << 16) })
        {
            using var one = await server.GetImage(tile + channel);
            Assert.All(Pixels.Read(one, new Rectangle(0, 0, 19, 10)), p => Assert.Equal(value, p & 0xFFFFFF));
        }
        using var all = await server.GetImage(tile + "0,1,2");
        // All three channels together give red 0x3C (60), green 0x32 (50) and blue 0x28 (40).
        Assert.All(Pixels.Read(all, new Rectangle(0, 0, 19, 10)), p => Assert.Equal(0x3C3228, p & 0xFFFFFF));
    }

    /// <summary>An ETS stack of JPEG tiles: a full-resolution level and the halved ones.</summary>
    public static void WriteEts(string path, Bitmap image, int tile)
    {
        // Collects the tiles level 0 first, row by row, each one JPEG-encoded in memory.
        var tiles = new List<(int X, int Y, int Level, byte[] Jpeg)>();
        // Works on a copy so the caller's bitmap is left unchanged. Each pass halves the level
        // until it is narrower than one tile. For 1024 pixels and 256-pixel tiles that gives 4 by
        // 4, 2 by 2 and 1 tile, 21 in all; the 128-pixel level is dropped.
        var level = new Bitmap(image);
        for (int l = 0; level.Width >= tile; l++, level = Pixels.Half(level))
            for (int y = 0; y < level.Height / tile; y++)
                for (int x = 0; x < level.Width / tile; x++)
                {
                    // Integer division in the loop bounds keeps only whole tiles, so an edge strip
                    // narrower than a tile is left out.
                    using var part = level.Clone(new Rectangle(x * tile, y * tile, tile, tile), level.PixelFormat);
                    var jpeg = new MemoryStream();
                    part.Save(jpeg, System.Drawing.Imaging.ImageFormat.Jpeg);
                    tiles.Add((x, y, l, jpeg.ToArray()));
                }
        // Creates the folder chain first, because the VSI test puts the stack two folders down
        // inside folders that do not exist yet.
        using var w = new BinaryWriter(File.Create(Directory.CreateDirectory(Path.GetDirectoryName(path)).FullName + "/" + Path.GetFileName(path)));
        // Tile data starts at byte 108, after the 64-byte header and a 44-byte second block. The
        // table follows the last JPEG, and its offset is known up front because the JPEGs are
        // written back to back.
        long data = 64 + 44, table = data + tiles.Sum(t => t.Jpeg.Length);
        // Header as written: four ints, the long 64 (where the second block starts), two ints, the
        // table offset as a long, then the tile count and 36, the size of each table entry.
        w.Write(Ints(0x534953, 64, 0, 0)); w.Write(64L); w.Write(Ints(1, 0)); w.Write(table); w.Write(Ints(tiles.Count, 36));
        // Pads with zeros up to byte 64, since 48 bytes have been written by then.
        w.Write(new byte[64 - w.BaseStream.Position]);
        // Ten ints, 40 bytes, with the tile width and height as the eighth and ninth.
        w.Write(Ints(0x535445, 0x30001, 2, 1, 4, 2, 90, tile, tile, 0));
        // Pads bytes 104 to 107, so the first JPEG starts at 108.
        w.Write(new byte[data - w.BaseStream.Position]);
        foreach (var t in tiles) w.Write(t.Jpeg);
        // Walks the tiles in the order their bytes were written, so each entry's offset is the
        // running sum of the JPEG lengths before it.
        long offset = data;
        foreach (var t in tiles)
        {
            // Each entry is five ints, a long offset and two ints: 20 + 8 + 8 = 36 bytes, the
            // entry size given in the header.
            w.Write(Ints(4, t.X, t.Y, 0, t.Level)); w.Write(offset); w.Write(t.Jpeg.Length); w.Write(0);
            offset += t.Jpeg.Length;
        }
    }

    [Fact]
    public async Task VsiWithAnEtsStack()
    {
        var vsiDir = Directory.CreateDirectory(Path.Combine(dir, "vsi")).FullName;
        using var image = Pixels.Gradient(1024, 1024);
        using var label = Pixels.Gradient(80, 40);
        var vsi = Path.Combine(vsiDir, "slide.vsi");
        // The .vsi itself is a TIFF holding only a quarter-size overview and the label; the
        // full-resolution pixels are in the ETS file.
        TestTiff.Write(vsi, TestTiff.Rgb(Pixels.Half(Pixels.Half(image)), "overview"), TestTiff.Rgb(label, "label"));
        // The stack goes under _slide_/stack1 beside the .vsi. The reported width of 1024 can only
        // come from it, since the overview is 256 pixels wide.
        var ets = Path.Combine(vsiDir, "_slide_", "stack1", "frame_t.ets");
        WriteEts(ets, image, 256);

        var info = await server.Info(vsi);
        Assert.Equal(1024, info.GetProperty("Width").GetInt64());
        // Two levels of 512-pixel server tiles: tile (1, 1) at z=1 is the lower-right quarter of
        // the full image, and z=0 holds the whole halved image.
        Assert.Equal(1, info.GetProperty("MaxZoomLevel").GetInt32());

        using var full = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(vsi)}&x=1&y=1&z=1&format=png");
        // The tiles are lossy JPEG, so a mean difference of up to 3 is allowed.
        Assert.InRange(Pixels.MeanDifference(image, full, new Rectangle(512, 512, 512, 512)), 0, 3);
        using var reduced = await server.GetImage($"/tile?pathOrUid={ServerFixture.Query(vsi)}&x=0&y=0&z=0&format=png");
        Assert.InRange(Pixels.MeanDifference(Pixels.Half(image), reduced), 0, 3);
        using var barcode = await server.GetImage($"/barcode?pathOrUid={ServerFixture.Query(vsi)}");
        // The barcode endpoint returns the page described as "label" at its own 80 by 40 size.
        Assert.Equal(label.Size, barcode.Size);

        var files = (await server.Json($"/api/json/EnumerateAllFilesForSlide?pathOrUid={ServerFixture.Query(vsi)}")).EnumerateArray().Select(e => e.GetString());
        // The slide's file list holds the .vsi followed by the ETS file beside it.
        Assert.Equal(new[] { ServerFixture.VirtualPath(vsi), ServerFixture.VirtualPath(ets) }, files);
        var folder = ServerFixture.Query(vsiDir);
        // A folder listing shows only the .vsi, and the next check finds no directories, so the
        // _slide_ folder does not show up as content of its own.
        Assert.Equal(new[] { ServerFixture.VirtualPath(vsi) }, (await server.Json($"/api/json/GetFiles?path={folder}&scope=2")).EnumerateArray().Select(e => e.GetString()));
        Assert.Empty((await server.Json($"/api/json/GetDirectories?path={folder}")).EnumerateArray());
    }
}
