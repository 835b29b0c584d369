/*
 * Defines the contract for a browsable root. A virtual path starts with Alias, and subclasses
 * convert between virtual and backend paths, list folders and files at a given SearchScope, and
 * create an IWsiAccessor for a single file.
 */
using System.Collections.Generic;
using Obsarix.Lib.IO;
using Obsarix.Lib.Wsi;

namespace RENNEDOR.Start.Models.RootDirectories
{
    public abstract class RootDirectory
    {
        /// <summary>
        /// Base lists one folder's files, OneLevel adds the files of its immediate subfolders, and
        /// All walks the whole tree.
        /// </summary>
        public enum SearchScope { Base, OneLevel, All }

        public abstract string ToAbsolutePath(string virtualPath);
        public abstract string ToVirtualPath(string absolutePath);

        public string Alias { get; set; }
        public int ID { get; set; }
        public bool Offline { get; set; } = false;

        public abstract IWsiAccessor GetAccessor(string virtualPath, string cachePath);

        public abstract IEnumerable<string> GetDirectories(string virtualPath);

        public abstract IEnumerable<string> GetFiles(string virtualPath, SearchScope scope);
    }
}
