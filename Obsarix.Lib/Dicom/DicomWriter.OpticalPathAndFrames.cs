using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Obsarix.Lib.Wsi;
using Obsarix.Lib.Wsi.Render;

namespace Obsarix.Lib.Dicom
{
    public partial class DicomWriter
    {
        /// <summary>
        /// Writes the optical path sequence, followed by the number of optical paths.
        /// </summary>
        /// <param name="bw">Stream to write to.</param>
        private async Task WriteOpticalPathSequence(BinaryWriter bw)
        {
            using (var buf = new MemoryStream())
            using (var bwb = new BinaryWriter(buf))
            {
                await G(bwb);
                WriteTag(bwb, (UInt16)0x0028, (UInt16)0x2000);
                await A(bwb, new byte[] { 0x30, 0x30, 0, 0 });
                WriteTag(bwb, (UInt16)0x0048, (UInt16)0x0106);
                await A(bwb, le.sl.Cf(), le.sl.JC());
                await g(bwb);

                // Pad to even length. Element values must have an even byte count.
                if (buf.Length % 2 == 1)
                    bwb.Write((byte)0);

                var d = buf.ToArray();

                WriteTag(bw, (UInt16)0x0048, (UInt16)0x0105);
                // The outer length adds 8 for the item header that B writes before the item body.
                await a(bw, (UInt32)(d.Length + 8));
                B(bw, (UInt32)d.Length);
                await bw.BaseStream.WriteAsync(d, 0, d.Length);
            }

            WriteTag(bw, DataElement.ElementTag.NumberOfOpticalPaths);
            await b(bw, 1u);
        }

        /// <summary>
        /// Writes the optical path identification sequence.
        /// </summary>
        /// <param name="bw">Stream to write to.</param>
        private async Task WriteOpticalPathIdentificationSequence(BinaryWriter bw)
        {
            using (var buf = new MemoryStream())
            using (var bwb = new BinaryWriter(buf))
            {
                WriteTag(bwb, (UInt16)0x0048, (UInt16)0x0106);
                await A(bwb, le.sl.Cf(), le.sl.JC());

                if (buf.Length % 2 == 1)
                    bwb.Write((byte)0);

                var d = buf.ToArray();

                WriteTag(bw, (UInt16)0x0048, (UInt16)0x0207);
                // buf.Length already includes any padding byte, so it equals d.Length here.
                await a(bw, (UInt32)(buf.Length + 8));
                B(bw, (UInt32)buf.Length);
                await bw.BaseStream.WriteAsync(d, 0, d.Length);
            }
        }

        /// <summary>
        /// Writes a binary value with its value representation and length.
        /// </summary>
        /// <param name="bw">Stream to write to.</param>
        /// <param name="d">The data to write.</param>
        private async Task WriteBinaryValue(BinaryWriter bw, byte[] d)
        {
            // Only the first two bytes of the value representation text are written, followed by
            // two reserved zero bytes and a 32-bit length.
            await bw.BaseStream.WriteAsync(Encoding.ASCII.GetBytes(le.sl.bT()), 0, 2);
            bw.Write((UInt16)0);
            bw.Write((UInt32)d.Length);
            await bw.BaseStream.WriteAsync(d, 0, d.Length);
        }

        /// <summary>
        /// Writes the per-frame functional groups sequence, holding the position of every tile.
        /// </summary>
        /// <param name="bw">Stream to write to.</param>
        private async Task WritePerFrameFunctionalGroups(BinaryWriter bw, int x, int y, int width, int height, double scale, int tileWidth, int tileHeight, double zOffset)
        {
            var x2 = Convert.ToInt32(Math.Floor(width * scale));
            var y2 = Convert.ToInt32(Math.Floor(height * scale));
            // Ceiling division, so a partial tile at the right or bottom edge still gets a frame.
            // For example, a 1000 px level width with 256 px tiles gives 4 columns.
            var levelTileWidth = (x2 + (tileWidth - 1)) / tileWidth;
            var levelTileHeight = (y2 + (tileHeight - 1)) / tileHeight;

            // Tile size in source pixels. At scale 0.25 a 256 px tile covers 1024 source pixels.
            // The rounding must match WriteRenderedPixelData so frame positions line up with
            // rendered tiles.
            var TileWidthScaled = Convert.ToInt32(tileWidth / scale);
            var TileHeightScaled = Convert.ToInt32(tileHeight / scale);

            using (var buf = new MemoryStream())
            using (var bwb = new BinaryWriter(buf))
            {
                uint frameNumber = 1;
                for (var i = 0; i < levelTileHeight; i++)
                    for (var j = 0; j < levelTileWidth; j++, frameNumber++)
                    {
                        var px = x + j * TileWidthScaled;
                        var py = y + i * TileHeightScaled;

                        using (var item = new MemoryStream())
                        using (var bwi = new BinaryWriter(item))
                        {
                            await A(bwi, frameNumber);
                            // Positions in source pixels are converted to millimetres, and the
                            // matrix positions are 1-based in the scaled, exported image.
                            await A(bwi, px * _slide.MicrometresPerPixelX / 1000d, py * _slide.MicrometresPerPixelY / 1000d, zOffset, Convert.ToInt32((px - x) * scale) + 1, Convert.ToInt32((py - y) * scale) + 1);

                            // Each item is preceded only by its length, so the items must be read
                            // in the same order as the frame numbers, row by row.
                            B(bwb, (UInt32)item.Length);
                            var itemData = item.ToArray();
                            await bwb.BaseStream.WriteAsync(itemData, 0, itemData.Length);
                        }
                    }

                if (buf.Length % 2 == 1)
                    bwb.Write((byte)0);

                var d = buf.ToArray();

                WriteTag(bw, (UInt16)0x5200, (UInt16)0x9230);
                await a(bw, (UInt32)buf.Length);
                await bw.BaseStream.WriteAsync(d, 0, d.Length);
            }
        }

        /// <summary>
        /// Renders the region tile by tile and writes the tiles as encapsulated pixel data with an offset table.
        /// </summary>
        /// <param name="bw">Stream to write to.</param>
        private async Task WriteRenderedPixelData(BinaryWriter bw, int x, int y, int width, int height, double scale, ImageLayer layer, ChannelRenderOption[] opts, bool normalizePixels, IEnumerable<WsiRenderer.Label> names, string borderColor, int tileWidth, int tileHeight)
        {
            var x2 = Convert.ToInt32(Math.Floor(width * scale));
            var y2 = Convert.ToInt32(Math.Floor(height * scale));
            var levelTileWidth = (x2 + (tileWidth - 1)) / tileWidth;
            var levelTileHeight = (y2 + (tileHeight - 1)) / tileHeight;
            var levelTiles = levelTileWidth * levelTileHeight;

            WriteTag(bw, DataElement.ElementTag.VariablePixelData);
            await bw.BaseStream.WriteAsync(Encoding.ASCII.GetBytes(le.sl.bT()), 0, 2);
            bw.Write((ushort)0x0000);
            // An all-ones length marks undefined-length encapsulated pixel data, which is ended by
            // the closing tag written after the loop.
            bw.Write(uint.MaxValue);

            WriteTag(bw, DataElement.ElementTag.Item);
            // Reserve one 4-byte slot per tile now. The real offsets are only known after each
            // JPEG is written. For example, 3×2 tiles give a 24-byte table.
            bw.Write((uint)(levelTiles * 4));
            var offsetTablePosition = bw.BaseStream.Position;
            var offsets = new uint[levelTiles];
            for (var i = 0; i < levelTiles; i++) bw.Write((uint)0);

            var renderer = new WsiRenderer() {
                ImageQuality = dsy,
                Format = OutputImageFormat.Jpeg
            };

            var TileWidthScaled = Convert.ToInt32(tileWidth / scale);
            var TileHeightScaled = Convert.ToInt32(tileHeight / scale);

            var TileIndex = 0;

            // With no layer given, the first layer of the first time frame is used.
            if (layer == null)
                layer = _slide.TimeFrames[0].Layers[0];

            if (opts == null)
                opts = Enumerable.Range(0, layer.Channels.Count).Select(i => new ChannelRenderOption(i) { View = ChannelView.Pseudo, Gamma = 1.8 }).ToArray();

            int curProgress = 0, prevProgress = -1;
            for (var i = 0; i < levelTileHeight; i++)
                for (var j = 0; j < levelTileWidth; j++)
                {
                    // On cancellation the method returns with the offset table still zero and no
                    // closing tag written, so the output is incomplete.
                    if (CancellationToken.IsCancellationRequested)
                        return;

                    if (Progress != null)
                    {
                        // Integer percent. Progress is reported only when the percent changes, and
                        // the value reported is the tile index, not the percent.
                        curProgress = (TileIndex * 100) / levelTiles;
                        if (curProgress != prevProgress)
                        {
                            Progress.Report(TileIndex);
                            prevProgress = curProgress;
                        }
                    }

                    var px = x + j * TileWidthScaled;
                    var py = y + i * TileHeightScaled;
                    // Clip the region to the slide, so the renderer is never asked for pixels past
                    // its right or bottom border.
                    var w = (px + TileWidthScaled <= _slide.Width) ? TileWidthScaled : Convert.ToInt32(_slide.Width - px);
                    var h = (py + TileHeightScaled <= _slide.Height) ? TileHeightScaled : Convert.ToInt32(_slide.Height - py);

                    using (var strm = await renderer.Render(_slide, layer, opts, px, py, w, h, scale, normalizePixels, names, borderColor, 0.0, false, false))
                    {

                        // Record the offset before the item tag is written, because offsets point
                        // at item starts, counted from the first tile's item tag after the table.
                        // This cast throws once the pixel data passes 4 GiB.
                        offsets[TileIndex] = Convert.ToUInt32(bw.BaseStream.Position - offsetTablePosition - levelTiles * 4);
                        WriteTag(bw, DataElement.ElementTag.Item);

                        // Edge tiles are clipped to the slide bounds and render smaller than a
                        // full tile, so they are passed through A with the full tile size. This
                        // keeps every frame the same size.
                        if ((w < TileWidthScaled) || (h < TileHeightScaled))
                        {
                            var t = A(strm, tileWidth, tileHeight);

                            bw.Write((uint)t.Length);
                            t.Seek(0, SeekOrigin.Begin);
                            await t.CopyToAsync(bw.BaseStream);

                        }
                        else
                        {
                            bw.Write((uint)strm.Length);
                            strm.Seek(0, SeekOrigin.Begin);
                            await strm.CopyToAsync(bw.BaseStream);

                        }

                    }

                    TileIndex++;

                }

            // Here's the tile offset table
            H(bw);

            // Rewind to the start of the offset table and fill in the reserved zeros. Each entry
            // is the distance from the first tile's item tag to that tile's item tag. The stream
            // must be seekable, and the stream position is left at the end of
            // the table, not at the end of the data.
            bw.BaseStream.Seek(offsetTablePosition, SeekOrigin.Begin);
            for (var i = 0; i < levelTiles; i++)
                bw.Write((uint)offsets[i]);

        }
    }
}
