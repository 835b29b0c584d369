using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using Obsarix.Lib.IO;
using Obsarix.Lib.Wsi.GenericTiff;

namespace Obsarix.Lib.Wsi.Nikon
{
    public class NikonTiffDirectory : TiffDirectory
    {
        public NikonTiffDirectory(NikonTiff wsi, ExtendedBinaryReader br, int index, bool bigTiff) : base(wsi, br, index, bigTiff, false)
        {
            if (this.Compression != TiffCompression.NoCompression) { throw new TiffException("Nikon TIFF directory compressed!"); }
        }

        /// <summary>
        /// Read single channel of image in this directory
        /// </summary>
        /// <param name="channelIndex">Index of the channel to read</param>
        /// <param name="x">X coordinate</param>
        /// <param name="y">Y coordinate</param>
        /// <param name="width">Width of the region to read (baseline pixels)</param>
        /// <param name="height">Height of the region to read (baseline pixels)</param>
        /// <param name="scaledWidth">Width of the region to read (actual pixels)</param>
        /// <param name="scaledHeight">Height of the region to read (actual pixels)</param>
        public async Task<Bitmap> ReadRegionChannel(ExtendedBinaryReader br, int channelIndex, long x, long y, int width, int height, int scaledWidth, int scaledHeight)
        {
            // special handling for chamber images
            if (this.Tiff.TimeFrames[0].Layers[0].Channels.Count == 1 && this.Tiff.TimeFrames[0].Layers[0].Channels[0].Name.ToLower() == "chambers")
            {
                return await this.ReadRegion(br, 0, x, y, width, height, scaledWidth, scaledHeight);
            }
            else
            {
                Bitmap result;
                
                // the strips hold level pixels, so the zoom is from the level to the output
                var zoomFactor = (double)scaledWidth * this.DownsampleFactor / (double)width;

                // get the rect in the downsampled level reserved for this region
                var outX = Convert.ToInt32(x / this.DownsampleFactor);
                y = Convert.ToInt32(y / this.DownsampleFactor);

                // Get the strips we need to load
                var firstStrip = (int)(y / this.RowsPerStrip);
                var lastStrip = (int)Math.Min((y + Convert.ToInt32(height / this.DownsampleFactor) - 1) / this.RowsPerStrip, this.StripOffsets.Length - 1);

                // setup result bitmap
                result = new Bitmap(scaledWidth, scaledHeight, PixelFormat.Format32bppPArgb);
                var resultData = result.LockBits(new Rectangle(0, 0, result.Width, result.Height), ImageLockMode.WriteOnly, result.PixelFormat);

                // init result by setting it's background color
                Imaging.FasterBitmaps.Clear(resultData, this.Tiff.BackgroundColor);

                // create rectangle on downsampled image to copy strip to
                new Rectangle(outX, (int)y, width, height);

                // load strips
                using (var bmp = await this.ReadStrips(br, firstStrip, lastStrip, channelIndex))
                {
                    // read part of the data we want and copy it into the result
                    Imaging.FasterBitmaps.Copy(bmp, resultData, System.Convert.ToSingle(-outX * zoomFactor), System.Convert.ToInt32(Math.Floor(-(y % this.RowsPerStrip) * zoomFactor)), System.Convert.ToSingle(bmp.Width * zoomFactor), System.Convert.ToSingle(bmp.Height * zoomFactor), false);
                }

                // return result
                result.UnlockBits(resultData);

                return result;
            }
        }

        private async Task<Bitmap> ReadStrips(ExtendedBinaryReader br, int firstStrip, int lastStrip, int channelIndex)
        {
            int totalSize = 0;

            for(var i = firstStrip; i <= lastStrip; i++)
            {
                totalSize += Convert.ToInt32(this.StripByteCounts[i]);
            }

            var stripBytes = new byte[totalSize];
            
            // load strips
            var offset = 0;
            for (var i = firstStrip; i <= lastStrip; i++)
            {
                // seek to the strip
                br.BaseStream.Seek(this.StripOffsets[i], SeekOrigin.Begin);

                // read the strip
                var read = await br.BaseStream.ReadAsync(stripBytes, offset, Convert.ToInt32(this.StripByteCounts[i]));

                // advance result offset
                offset += read;
            }

            // prepare result bitmap
            var bmp = new Bitmap((int)this.Width, (lastStrip - firstStrip + 1) * (int)this.RowsPerStrip, PixelFormat.Format32bppArgb);
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, bmp.PixelFormat);

            unsafe
            {
                var dataScan0 = (byte*)data.Scan0.ToPointer();

                var X = 0; // x offset in the result bitmap
                var Y = -1; // y offset in the result bitmap
                var p = 0; // the destination address
                int s; // source address
                
                var sampleSize = this.BitsPerSample[0] / 8;
                double maxV = Convert.ToDouble((uint)1 << this.BitsPerSample[0]);
               
                if (this.MaxSampleValues != null)
                {
                    maxV = (double)this.MaxSampleValues[0];
                }

                // the offset of the channel sample in the stripBytes
                int channelOffset = 0;
                if(this.SamplesPerPixel > channelIndex) // the 'tiff' SCURRY_CHANNELS are encoded as I U1 U2 ... Un
                {
                    channelOffset = (this.SamplesPerPixel - channelIndex - 1) * sampleSize;
                    if (this.ExtraSamples != null && this.ExtraSamples.Length > 0)
                    {
                        channelOffset += this.ExtraSamples[0];
                    }
                }

                for (var i = 0; i < bmp.Width * bmp.Height; i++)
                {
                    // calculate where to draw
                    if (i % bmp.Width == 0)
                    {
                        X = 0;
                        Y++;
                    }

                    // pointer coordinates to pixel
                    p = Y * data.Stride + X * 4;

                    s = i * this.SamplesPerPixel * sampleSize + channelOffset;

                    if (s + sampleSize * this.SamplesPerPixel <= stripBytes.Length)
                    {

                        if (this.BitsPerSample[0] == 8)
                        {
                            if (this.SamplesPerPixel == 1)
                            {
                                // greyscale nikon channel
                                dataScan0[p] = stripBytes[s];
                                dataScan0[p + 1] = stripBytes[s];
                                dataScan0[p + 2] = stripBytes[s];
                            }
                            else
                            {
                                // the channel's own sample of several, as grey
                                dataScan0[p] = stripBytes[s];
                                dataScan0[p + 1] = stripBytes[s];
                                dataScan0[p + 2] = stripBytes[s];
                            }
                        }
                        else if (this.BitsPerSample[0] == 16)
                        {
                            var pV = Convert.ToByte(255 * (BitConverter.ToUInt16(stripBytes, s) / maxV));
                            dataScan0[p] = pV;
                            dataScan0[p + 1] = pV;
                            dataScan0[p + 2] = pV;
                        }

                        // charge alpha
                        dataScan0[p + 3] = 255;

                        // advance to next pixel
                        X++;
                    }
                }
            }

            // return result
            bmp.UnlockBits(data);
            return bmp;
        }
    }
}
