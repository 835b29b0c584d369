/*
 * Maps virtual paths onto a folder tree on a local or network drive rooted at Path. A virtual path
 * is Alias followed by '/'-separated segments. ToAbsolutePath and ToVirtualPath convert in each
 * direction and swap separators as they go. Folder listings skip hidden and system folders. The
 * All scope walks the tree through GetFilesRecursively, which filters files and folders with
 * WholeSlideImage before yielding them. DomainName, Username, Password and Local are stored here,
 * but no method in this class reads them.
 */
using Obsarix.Lib.IO;
using Obsarix.Lib.Wsi;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RENNEDOR.Start.Models.RootDirectories
{
    public class FileSystemRootDirectory : RootDirectory
    {

        /// <summary>
        /// Absolute folder that the alias stands for, such as a drive root; both path conversions
        /// use it as the prefix.
        /// </summary>
        public string Path { get; set; }

        public string DomainName { get; set; }
        public string Password { get; set; }
        public string Username { get; set; }
        public bool Local { get; set; }

        public override Obsarix.Lib.IO.IWsiAccessor GetAccessor(string virtualPath, string cachePath)
        {
            string absolutePath = ToAbsolutePath(virtualPath);
            // Only the cache path and the file name are given to the accessor; no credentials are
            // passed.
            var accessor = new FileSystemAccessor(cachePath)
            {
                Filename = absolutePath
            };
            return accessor;
        }

        public override IEnumerable<string> GetDirectories(string virtualPath)
        {
            string absolutePath = ToAbsolutePath(virtualPath);
            // Only when the request names the root itself (alias matched case-insensitively) is a
            // separator appended before enumerating.
            if (Alias.Equals(virtualPath, StringComparison.InvariantCultureIgnoreCase))
                absolutePath += System.IO.Path.DirectorySeparatorChar;

            var dir = new DirectoryInfo(absolutePath);

            // Returns absolute FullName paths, and the repository converts them back with
            // ToVirtualPath. Enumeration is deferred until the caller iterates.
            var paths = dir.EnumerateDirectories().Where(info =>
                                                    (info.Attributes & FileAttributes.Hidden) == 0 &&
                                                    (info.Attributes & FileAttributes.System) == 0
                                                ).Select(info => info.FullName);

            return paths;
        }

        public override IEnumerable<string> GetFiles(string virtualPath, SearchScope scope)
        {
            string absolutePath = ToAbsolutePath(virtualPath);

            switch (scope)
            {
                case SearchScope.Base:
                    // ToList runs the enumeration now, so a missing or unreadable folder throws
                    // here rather than during the caller's loop.
                    return Directory.EnumerateFiles(absolutePath).ToList();
                // Lists the base folder's files plus the files directly inside each immediate
                // subfolder that is neither hidden nor a system folder.
                case SearchScope.OneLevel:
                    var baseDirectoryFiles = Directory.EnumerateFiles(absolutePath).ToList();
                    var directories = GetDirectories(virtualPath);
                    // GetDirectories returns absolute paths, so they can go straight to
                    // Directory.EnumerateFiles.
                    var filesInNestedDirectories = directories.SelectMany(d => Directory.EnumerateFiles(d)).ToList();

                    return baseDirectoryFiles.Concat(filesInNestedDirectories);
                case SearchScope.All:
                    // The iterator is lazy, so I/O errors in deep folders appear only while the
                    // caller enumerates.
                    return GetFilesRecursively(absolutePath);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Runs lazily as an iterator, depth first. It yields the filtered slide files of this
        /// folder before recursing into folders that are kept after filtering (hidden and system
        /// folders are skipped).
        /// </summary>
        public IEnumerable<string> GetFilesRecursively(string absolutePath)
        {
            var allFiles = Directory.EnumerateFiles(absolutePath);

            // One combined mask excludes a folder that has either attribute, the same rule
            // GetDirectories applies with two tests.
            var directories = new DirectoryInfo(absolutePath).EnumerateDirectories().Where(info =>
                                    (info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0).Select(info => info.FullName);
            directories = WholeSlideImage.FilterDirectories(directories, allFiles);

            // An accessor for the current folder, with an empty cache path, is what FilterFiles
            // gets as context.
            var accessor = new FileSystemAccessor(string.Empty){ Filename = absolutePath };

            List<string> filesInCurrentDirectory = WholeSlideImage.FilterFiles(allFiles, accessor);
            foreach (var filename in filesInCurrentDirectory)
                yield return filename;

            foreach (var directory in directories)
            {
                // Recurses once per kept folder, so recursion depth equals the nesting depth of
                // the tree.
                IEnumerable<string> files = GetFilesRecursively(directory);
                foreach (var filename in files)
                    yield return filename;
            }
            yield break;
        }

        public override string ToAbsolutePath(string virtualPath)
        {
            if (!virtualPath.StartsWith(Alias))
                throw new ArgumentException("This virtual path does not belong to this root directory");

            // Skips the alias and the separator after it. For example, with Alias "C:" and Path
            // "C:\", "C:\Slides\a" gives "Slides\a", which is combined into "C:\Slides\a".
            if (virtualPath.Length > Alias.Length)
                return System.IO.Path.Combine(Path, virtualPath.Substring(Alias.Length + 1)).Replace('/', System.IO.Path.DirectorySeparatorChar);
            else
                return Path;
        }

        public override string ToVirtualPath(string absolutePath)
        {
            // The input must begin with Path; otherwise an ArgumentException is thrown.
            if (!absolutePath.StartsWith(Path))
                throw new ArgumentException("This absolute path does not belong to this root directory");

            // With Path "C:\", the input "C:\Slides\a" leaves "Slides\a". That becomes "C:" + "\"
            // + "Slides\a", and then "C:/Slides/a" after the final replace.
            absolutePath = Alias + (absolutePath.Length > Path.Length ? System.IO.Path.DirectorySeparatorChar + absolutePath.Substring(Path.Length).TrimStart(System.IO.Path.DirectorySeparatorChar) : string.Empty);
            // A trailing separator is removed, so a folder path never ends with '/'.
            absolutePath = absolutePath.TrimEnd(System.IO.Path.DirectorySeparatorChar);
            return absolutePath.Replace(System.IO.Path.DirectorySeparatorChar, '/');
        }

    }
}
