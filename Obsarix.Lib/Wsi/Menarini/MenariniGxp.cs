/*
 * Opens a Menarini GXP slide, held in a ZIP or ADF archive, by extracting the members it needs
 * into a shared cache folder and reading them from disk. The constructor checks the container
 * type. Read then extracts 05_PYR_JPEG_IMAGE.JPG, takes the size, the pixel spacing and the name
 * of a second member from that file's binary header, and builds a single frame, layer and colour
 * channel. ReadRegion later hands that second member to an OpenJpegWsi for pixels, and the
 * thumbnail comes from 04_PREVIEW_REFERENCE.JPG. Extraction goes through GetOrExtractFile under
 * one static lock, and the first entry it matches fixes the folder prefix used in every cached
 * file name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Deployment.Compression.Cab;
using Obsarix.Lib.IO;
using Obsarix.Lib.Wsi.Jpeg;
using SharpCompress.Archives;

namespace Obsarix.Lib.Wsi.Menarini
{
    public class MenariniGxp : WholeSlideImage
    {
        /// <summary>
        /// Container kinds; the constructor assigns only ADF or PK0, and PK0 also selects "JPEG" as
        /// the reported compression.
        /// </summary>
        private enum ImageFormat
        {
            PK = 0,
            PK0 = 1,
            ADF = 2
        }

        /// <summary>
        /// Top-level folder of the first archive entry matched; it is part of every cache file
        /// name, and while it is null GetOrExtractFile skips the cache check and opens the archive.
        /// </summary>
        private string overrideFilename;
        private ImageFormat imageFormat;
        /// <summary>
        /// Filled by ReadJpeg with the one member name taken from the main image header; index 0 is
        /// read by Read and ReadRegion.
        /// </summary>
        private List<string> camInfFilenames = new List<string>();

        public MenariniGxp(StreamAccessor accessor) : base(accessor)
        {
            using (Stream stream = accessor.OpenRead(accessor.Filename))
            {
                var buffer = new byte[4];
                stream.Read(buffer, 0, buffer.Length);
                var s = System.Text.Encoding.ASCII.GetString(buffer);

                // Only the first four bytes decide the container: "ADF" (a tar) and a ZIP
                // local-header signature are both opened as generic archives.
                if (s.StartsWith("ADF"))
                {
                    imageFormat = ImageFormat.ADF;
                }
                else if (s.StartsWith("PK\x03\x04"))
                {
                    imageFormat = ImageFormat.PK0;
                }
                else
                {
                    throw new WsiException("Menarini GXP format other than ADF1 and ADF2 is not supported");
                }
            }

            // Read needs imageFormat to be set already, because GetOrExtractFile uses it to choose
            // how to open the container.
            Read();
        }

        private List<string> CamInfFilenames
        {
            get { return camInfFilenames; }
            set { camInfFilenames = value; }
        }

        public override Task<Image> ReadAssociatedImage(Wsi.AssociatedImageType imageType)
        {
            // The preview member is extracted to the cache on first use and loaded from that file;
            // every other associated image type is left to the base class.
            if (imageType == AssociatedImageType.Thumbnail)
            {
                return Task.FromResult(Image.FromFile(GetOrExtractFile("04_PREVIEW_REFERENCE.JPG")));
            }

            return base.ReadAssociatedImage(imageType);
        }

        public override List<AssociatedImageType> GetAssociatedImageTypes()
        {
            var result = new List<AssociatedImageType>();
            // Testing for the preview also extracts it, so a listed thumbnail is already on disk
            // when ReadAssociatedImage asks for it.
            if (!string.IsNullOrEmpty(GetOrExtractFile("04_PREVIEW_REFERENCE.JPG")))
            {
                result.Add(AssociatedImageType.Thumbnail);
            }

            return result;
        }

        internal override async Task<Bitmap> ReadRegion(int frame, int layer, ChannelRenderOption[] channels, long x, long y, long width, long height, double scale)
        {
            // Each call extracts or reuses the member named in the main image header and opens a
            // fresh OpenJpegWsi on that cached file, disposed as soon as its region is returned;
            // all parameters pass through unchanged.
            var jpegFilename = GetOrExtractFile(CamInfFilenames[0]);
            using (var jpegSlide = new OpenJpegWsi(new FileSystemAccessor(string.Empty) { Filename = jpegFilename } ))
            {
                return await jpegSlide.ReadRegion(frame, layer, channels, x, y, width, height, scale);
            }
        }

        /// <summary>
        /// Builds a byte description from the format name, Width, Height and PhysicalSize, followed
        /// by up to the first 4096 bytes of the container file.
        /// </summary>
        internal override byte[] GetDescription()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                var strBytes = System.Text.Encoding.UTF8.GetBytes(FileFormat);
                ms.Write(strBytes, 0, strBytes.Length);

                writer.Write(Width);
                writer.Write(Height);
                writer.Write(PhysicalSize);

                using (var fileStream = Accessor.OpenRead(Accessor.Filename))
                {
                    strBytes = new byte[System.Math.Min(4096, fileStream.Length)];
                    fileStream.Read(strBytes, 0, strBytes.Length);
                    ms.Write(strBytes, 0, strBytes.Length);
                }

                return ms.ToArray();
            }
        }

        protected override void Dispose(bool freeManagedObjects)
        {
        }

        private void Read()
        {
            BackgroundColor = Color.White;

            // A missing main image member makes GetOrExtractFile return null, which is turned into
            // a WsiException here.
            string jpegFilename = GetOrExtractFile("05_PYR_JPEG_IMAGE.JPG");
            if (string.IsNullOrEmpty(jpegFilename))
            {
                throw new WsiException("No file containing main image (05_PYR_JPEG_IMAGE.JPG)");
            }

            using (var stream = new FileStream(jpegFilename, FileMode.Open, FileAccess.Read))
            {
                ReadJpeg(stream);
            }

            // This must follow ReadJpeg, because the member's name is only known once the header
            // has filled camInfFilenames.
            using (var stream = new FileStream(GetOrExtractFile(this.camInfFilenames[0]), FileMode.Open, FileAccess.Read))
            {
                ReadCamInf(stream);
            }

            // The slide is exposed as one time frame holding one full-size layer with a single
            // channel whose colour value has all bits set.
            TimeFrames = new List<TimeFrame>();
            var timeFrame = new TimeFrame(this, 0);
            TimeFrames.Add(timeFrame);

            var imageLayer = new ImageLayer(0, timeFrame, Width, Height);
            imageLayer.LayerID = 0;
            timeFrame.Layers.Add(imageLayer);

            var channel = new Channel();
            channel.Name = "Color";
            channel.Color = unchecked((int)0xFFFFFFFF);
            imageLayer.Channels.Add(channel);

            FileFormat = "MENARINI_GXP";
            // PK0 containers report JPEG compression and everything else RGB; FileFormat and
            // Compression are set only after all reads succeeded.
            Compression = imageFormat == ImageFormat.PK0 ? "JPEG" : "RGB";
        }

        private void ReadJpeg(Stream stream)
        {
            using (var reader = new BinaryReader(stream))
            {
                // The header is read field by field in a fixed order; values read and dropped only
                // step over bytes to keep later offsets right, so removing one shifts every
                // following field.
                reader.ReadDouble();

                reader.ReadInt32();
                reader.ReadInt32();

                Width = reader.ReadInt32();
                Height = reader.ReadInt32();
                var magnification = reader.ReadInt32();
                // Pixel size falls linearly with the stored magnification value: 20 gives 0.75 -
                // 0.25 = 0.5 µm and 40 gives 0.25 µm; Y is set equal, so pixels are square.
                MicrometresPerPixelX = 0.7500d + (magnification * -0.0125d);
                MicrometresPerPixelY = MicrometresPerPixelX;

                reader.ReadInt32();
                reader.ReadInt32();
                reader.ReadInt32();

                // A fixed 260-byte ASCII field holds the member name; zero bytes and spaces are
                // trimmed from both ends, and an empty result is rejected below.
                var filenameBuffer = reader.ReadBytes(260);
                this.camInfFilenames.Add(System.Text.Encoding.ASCII.GetString(filenameBuffer).Trim(new char[] { '\0', ' ' }));
                if (this.camInfFilenames.Count == 0 || string.IsNullOrEmpty(this.camInfFilenames[0]))
                {
                    throw new WsiException("No name of hierarchy file found in .jpg file");
                }

                reader.ReadDouble();
                reader.ReadDouble();
            }
        }

        private void ReadCamInf(Stream stream)
        {
        }

        private string GetOrExtractFile(string filename)
        {
            // The lock is static, so extraction is serialized across all instances, which share
            // one cache folder.
            lock (extractLock)
            {
                string extractedFilename = null;

                // Once a folder prefix is known, an already extracted file is returned without
                // opening the archive; before that the archive must be searched so the prefix can
                // be learned.
                if (!string.IsNullOrEmpty(overrideFilename))
                {
                    extractedFilename = GetOutputFileName(Accessor.CachePath, filename);
                    if (File.Exists(extractedFilename))
                    {
                        return extractedFilename;
                    }
                }

                using (Stream inputStream = Accessor.OpenRead(Accessor.Filename))
                {
                    if (imageFormat == ImageFormat.ADF || imageFormat == ImageFormat.PK0)
                    {
                        using (var archive = ArchiveFactory.Open(inputStream))
                        {
                            // Entries match by case-insensitive suffix of their path and the first
                            // match wins, so "05_PYR_JPEG_IMAGE.JPG" matches
                            // "SLIDE/05_PYR_JPEG_IMAGE.JPG".
                            var entry = archive.Entries.Where(m => m.Key.EndsWith(filename, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                            if (entry == null)
                            {
                                return null;
                            }

                            // The first path segment of the matched entry, "SLIDE" in that
                            // example, becomes the prefix; it is set before extraction so the
                            // output name already contains it.
                            overrideFilename = entry.Key.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries).First();

                            return GetArchivedFile(entry);
                        }
                    }
                    else
                    {
                        // Any other format value is read as a cabinet, whose entry paths use
                        // backslashes instead of slashes.
                        using (CabEngine engine = new CabEngine())
                        {
                            var entry = engine.GetFileInfo(inputStream).Where(m => m.Name.EndsWith(filename, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                            if (entry == null)
                            {
                                return null;
                            }

                            overrideFilename = entry.FullName.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).First();

                            return GetCabArchivedFile(inputStream, engine, entry.FullName);
                        }
                    }
                }
            }
        }

        private string GetArchivedFile(IArchiveEntry entry)
        {
            // An existing cache file is reused as is, so each output name is extracted once, even
            // across instances.
            string extractedFilename = GetOutputFileName(Accessor.CachePath, entry.Key);
            if (!File.Exists(extractedFilename))
            {
                entry.WriteToFile(extractedFilename);
            }

            return extractedFilename;
        }

        private string GetCabArchivedFile(Stream stream, CabEngine engine, string filename)
        {
            // Same reuse rule as for archives; the cabinet member is unpacked from the open
            // container stream and copied into a new cache file.
            string extractedFilename = GetOutputFileName(Accessor.CachePath, filename);
            if (!File.Exists(extractedFilename))
            {
                using (Stream source = engine.Unpack(stream, filename))
                using (FileStream target = new FileStream(extractedFilename, FileMode.Create, FileAccess.ReadWrite))
                {
                    source.CopyTo(target);
                }
            }

            return extractedFilename;
        }

        private string GetOutputFileName(string archivedFileCachePath, string filename)
        {
            // Cache files live in a "menarini" subfolder of the accessor's cache path, created on
            // demand.
            string filenamePath = Path.Combine(archivedFileCachePath, "menarini");
            if (!Directory.Exists(filenamePath))
            {
                Directory.CreateDirectory(filenamePath);
            }

            // Names join a hash of the container path, the folder prefix and the member's file
            // name: hash 12345, prefix SLIDE and member 05_PYR_JPEG_IMAGE.JPG give
            // 12345_SLIDE_05_PYR_JPEG_IMAGE.JPG; characters invalid in file names become
            // underscores.
            var outputName = Accessor.Filename.GetHashCode().ToString() + "_" + overrideFilename + "_" + Path.GetFileName(filename);
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
            {
                outputName = outputName.Replace(invalidChar, '_');
            }

            return Path.Combine(filenamePath, outputName);
        }

        private static object extractLock = new object();
    }
}
