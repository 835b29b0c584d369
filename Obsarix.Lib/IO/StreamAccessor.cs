using System;
using System.IO;

namespace Obsarix.Lib.IO
{
    /// <summary>
    /// Opens the files of a slide as streams, wherever they are stored; Filename is the slide's
    /// main file.
    /// </summary>
    public abstract class StreamAccessor : IWsiAccessor
    {
        private string m_filename;
        private string m_cachePath;

        protected StreamAccessor(string cachePath)
        {
            this.CachePath = cachePath;
        }

        public string Filename { get { return this.m_filename; } set { this.m_filename = value; } }

        /// <summary>
        /// The folder where a reader may keep files it extracts or fetches.
        /// </summary>
        public string CachePath { get { return this.m_cachePath; } protected set { this.m_cachePath = value; } }

        public abstract Stream OpenRead(string path);

        /// <summary>
        /// A seekable read-write stream over the existing file, which is not truncated.
        /// </summary>
        public abstract Stream OpenWrite(string path);

        public abstract bool FileExists(string path);

        public abstract long GetSize(string path);

        public abstract DateTime GetLastModifiedDate(string path);

        public abstract void Copy(string sourcePath, string destinationPath);

        public abstract string[] EnumerateFiles(string directory, SearchOption searchOption);

        /// <summary>
        /// An accessor of the same store for another file, such as another file of a slide's set.
        /// </summary>
        public virtual StreamAccessor GetAccessor(string path)
        {
            var accessor = (StreamAccessor)this.MemberwiseClone();
            accessor.Filename = path;
            return accessor;
        }
    }
}
