using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obsarix.Lib.IO;
using Obsarix.Lib.Wsi;
using Obsarix.Lib.Wsi.Jpeg;
using Obsarix.Lib.Wsi.Leica;
using Obsarix.Lib.Wsi.Menarini;
using Obsarix.Lib.Wsi.CarlZeiss;
using Obsarix.Lib.Wsi.CarlZeiss.Czi;
using Obsarix.Lib.Wsi.GenericTiff;
using Obsarix.Lib.Wsi.MicrosoftWholeSlides;
using Obsarix.Lib.Wsi.Nikon;
using Obsarix.Lib.Wsi.Olympus;
using Obsarix.Lib.Wsi.Ome;
using Obsarix.Lib.Wsi.Sakura;
using Obsarix.Lib.Wsi.UnicTech;

namespace Obsarix.Lib.Services
{
    /// <summary>
    /// The reader factory: picks the reader of a slide by its file's extension, trying the readers
    /// registered for it in order until one does not refuse the file with an
    /// UnrecognizedFormatException. The same table tells which files are slides and which folders
    /// belong to them.
    /// </summary>
    public static class WsiManager
    {
        public const string FileFormatOmeTiff = "OME-TIFF";

        private class Reader
        {
            private string[] m_extensions;
            private Func<IWsiAccessor, WholeSlideImage> m_create;
            private Func<string, IEnumerable<string>> m_companionDirectories;
            private Func<StreamAccessor, string, bool> m_accepts;

            public Reader(string[] extensions, Func<IWsiAccessor, WholeSlideImage> create, Func<string, IEnumerable<string>> companionDirectories = null, Func<StreamAccessor, string, bool> accepts = null)
            {
                this.Extensions = extensions;
                this.Create = create;
                this.CompanionDirectories = companionDirectories ?? (f => Enumerable.Empty<string>());
                this.Accepts = accepts ?? ((a, f) => true);
            }

            /// <summary>
            /// Whether a file of the reader's extension is a slide, for extensions that other
            /// files share.
            /// </summary>
            public Func<StreamAccessor, string, bool> Accepts { get { return this.m_accepts; } set { this.m_accepts = value; } }

            public string[] Extensions { get { return this.m_extensions; } set { this.m_extensions = value; } }

            public Func<IWsiAccessor, WholeSlideImage> Create { get { return this.m_create; } set { this.m_create = value; } }

            /// <summary>
            /// The folders beside a slide file that hold the slide's other files.
            /// </summary>
            public Func<string, IEnumerable<string>> CompanionDirectories { get { return this.m_companionDirectories; } set { this.m_companionDirectories = value; } }
        }

        private static readonly List<Reader> s_readers = new List<Reader>
        {
            new Reader(new[] { ".dzi" }, a => new DeepZoomWsi((StreamAccessor)a), f => new[] { Path.Combine(Path.GetDirectoryName(f), Path.GetFileNameWithoutExtension(f) + "_files") }),
            new Reader(new[] { ".jpg", ".jpeg" }, a => new JpegWsi((StreamAccessor)a)),
            new Reader(new[] { ".jp2", ".j2k", ".j2c" }, a => new Jpeg2000Wsi(a)),
            new Reader(new[] { ".jp2", ".j2k", ".j2c" }, a => new OpenJpegWsi((StreamAccessor)a)),
            new Reader(new[] { ".tif", ".tiff" }, a => NikonTiff.IsNikonTiff(TiffWsi.ReadFirstDirectory((StreamAccessor)a)) ? new NikonTiff((StreamAccessor)a) : throw new UnrecognizedFormatException(a.Filename, "no NIS-Elements tags")),
            new Reader(new[] { ".tif", ".tiff" }, a => IsOmeTiff((StreamAccessor)a) ? new OmeTiffWsi((StreamAccessor)a) : throw new UnrecognizedFormatException(a.Filename, "no OME-XML")),
            new Reader(new[] { ".tif", ".tiff" }, a => new TiffWsi((StreamAccessor)a)),
            new Reader(new[] { ".lsm" }, a => new LsmWsi((StreamAccessor)a)),
            new Reader(new[] { ".zvi" }, a => new ZviWsi((StreamAccessor)a)),
            new Reader(new[] { ".czi" }, a => new CziWsi((StreamAccessor)a)),
            new Reader(new[] { ".gxp" }, a => new MenariniGxp((StreamAccessor)a)),
            new Reader(new[] { ".oir" }, a => new OirWsi((StreamAccessor)a)),
            new Reader(new[] { ".svslide" }, a => new SakuraFile((StreamAccessor)a)),
            new Reader(new[] { ".tmap" }, a => new TmapWsi((StreamAccessor)a)),
            new Reader(new[] { ".ini" }, a => IsMenariniRaw((StreamAccessor)a, a.Filename) ? new MenariniRaw((StreamAccessor)a) : throw new UnrecognizedFormatException(a.Filename, "no layout section"), null, IsMenariniRaw),
            new Reader(new[] { "DICOMDIR", ".dcm" }, a => new LeicaDicom((StreamAccessor)a)),
            new Reader(new[] { ".vsi" }, a => new VsiWsi((StreamAccessor)a), f => new[] { VsiWsi.CompanionDirectory(f) }),
        };

        private static bool IsOmeTiff(StreamAccessor accessor)
        {
            return (TiffWsi.ReadFirstDirectory(accessor).Description ?? string.Empty).Contains("<OME");
        }

        private static IEnumerable<Reader> ReadersFor(string path)
        {
            // a reader is registered for an extension, or for a whole file name such as DICOMDIR
            var extension = Path.GetExtension(path ?? string.Empty);
            var name = Path.GetFileName(path ?? string.Empty);
            return s_readers.Where(r => r.Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase) || r.Extensions.Contains(name, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Whether a reader opens the file; the folder's accessor, when given, lets a reader look
        /// into files of an extension that other files share.
        /// </summary>
        public static bool IsSlideFile(string path, IWsiAccessor folderAccessor = null)
        {
            var accessor = folderAccessor as StreamAccessor;
            return ReadersFor(path).Any(r => accessor == null || r.Accepts(accessor, path));
        }

        /// <summary>
        /// A Menarini raw descriptor: an INI file with the layout section.
        /// </summary>
        private static bool IsMenariniRaw(StreamAccessor accessor, string path)
        {
            try
            {
                using (var stream = accessor.OpenRead(path))
                {
                    return IniFiles.ReadIni(stream).ContainsKey(Defines.LayoutCharacteristics);
                }
            }
            catch (IOException)
            {
                return false;
            }
        }

        public static IEnumerable<string> GetCompanionDirectories(string path)
        {
            return ReadersFor(path).SelectMany(r => r.CompanionDirectories(path));
        }

        /// <summary>
        /// Opens the slide whose main file is the accessor's Filename.
        /// </summary>
        /// <exception cref="FileNotFoundException">The file does not exist.</exception>
        /// <exception cref="UnrecognizedFormatException">No reader opens the file.</exception>
        public static WholeSlideImage Open(IWsiAccessor accessor)
        {
            if (accessor is StreamAccessor streamAccessor && !streamAccessor.FileExists(accessor.Filename))
            {
                throw new FileNotFoundException("Slide not found", accessor.Filename);
            }

            var refusals = new List<string>();
            foreach (var reader in ReadersFor(accessor.Filename))
            {
                try
                {
                    return reader.Create(accessor);
                }
                catch (UnrecognizedFormatException e)
                {
                    refusals.Add(e.Message);
                }
            }
            throw new UnrecognizedFormatException(accessor.Filename, string.Join("; ", refusals));
        }
    }
}
