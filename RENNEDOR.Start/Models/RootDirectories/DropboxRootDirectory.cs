/*
 * Exposes a Dropbox account as a root directory whose virtual paths begin with Alias.
 * ToAbsolutePath strips the alias to get the Dropbox path. Each listing opens a short-lived
 * DropboxClient with AccessToken and blocks on the async API. It returns Dropbox's lower-cased
 * paths, which ToVirtualPath turns back into alias-prefixed form. GetAccessor hands the same token
 * to a DropboxAccessor that reads a single file.
 */
using Dropbox.Api;
using Dropbox.Api.Files;
using Obsarix.Lib.IO;
using Obsarix.Lib.IO.Dropbox;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENNEDOR.Start.Models.RootDirectories
{
    public class DropboxRootDirectory : RootDirectory
    {
        /// <summary>
        /// Chunk size passed to every DropboxAccessor: 8 × 1024 × 1024 − 6 = 8,388,602 bytes.
        /// </summary>
        private readonly int chunkSize = (8 * 1024 * 1024) - 6;

        public string AccessToken { get; set; }

        public override IWsiAccessor GetAccessor(string virtualPath, string cachePath)
        {
            string absolutePath = ToAbsolutePath(virtualPath);
            // Each call builds a fresh accessor for one file, addressed by its Dropbox path rather
            // than the virtual path.
            var accessor = new DropboxAccessor(AccessToken, string.Empty, chunkSize, cachePath)
            {
                Filename = absolutePath
            };
            return accessor;
        }

        public override IEnumerable<string> GetDirectories(string virtualPath)
        {
            string absolutePath = ToAbsolutePath(virtualPath);

            using var dbx = new DropboxClient(AccessToken, new DropboxClientConfig("RENNEDOR.start"));

            // The async call is waited on synchronously, so the calling thread blocks until
            // Dropbox answers.
            var list = dbx.Files.ListFolderAsync(absolutePath, includeDeleted: false, includeMediaInfo: false).GetAwaiter().GetResult();

            // PathLower means the original casing of folder names is lost. The query runs over
            // entries already fetched, so disposing the client at method end does not affect it.
            return list.Entries.Where(e => e.IsFolder).Select(i => i.PathLower);
        }

        public override IEnumerable<string> GetFiles(string virtualPath, SearchScope scope)
        {
            string absolutePath = ToAbsolutePath(virtualPath);

            using var dbx = new DropboxClient(AccessToken, new DropboxClientConfig("RENNEDOR.start"));

            switch (scope)
            {

                case SearchScope.Base:
                case SearchScope.All:
                    {
                        // Base and All share one call; the recursive flag is true only for All, so
                        // Base gets just the folder's own files.
                        var list = dbx.Files.ListFolderAsync(absolutePath, includeDeleted: false, includeMediaInfo: false, recursive: scope == SearchScope.All).GetAwaiter().GetResult();

                        var allFiles = list.Entries.Where(e => e.IsFile).Select(i => i.PathLower);

                        return allFiles;
                    }
                case SearchScope.OneLevel:
                    {
                        // Here the scope is OneLevel, so the recursive flag evaluates to false and
                        // this is a flat listing of the base folder.
                        var list = dbx.Files.ListFolderAsync(absolutePath, includeDeleted: false, includeMediaInfo: false, recursive: scope == SearchScope.All).GetAwaiter().GetResult();

                        var allFiles = list.Entries.Where(e => e.IsFile).Select(i => i.PathLower);

                        // Every entry that is not a file, in practice each subfolder, is listed
                        // once more. Its files are appended to the result.
                        foreach (var directory in list.Entries.Where(e => !e.IsFile).Select(i => i.PathLower))
                        {
                            var innerList = dbx.Files.ListFolderAsync(directory, includeDeleted: false, includeMediaInfo: false, recursive: scope == SearchScope.All).GetAwaiter().GetResult();

                            // ToList materializes the growing sequence after each subfolder, so
                            // the result holds data rather than a chain of deferred queries.
                            allFiles = allFiles.Concat(innerList.Entries.Where(e => e.IsFile).Select(i => i.PathLower)).ToList();
                        }

                        return allFiles;
                    }
                default:
                    // An unknown scope value yields null rather than an empty sequence.
                    return null;
            }
        }

        public override string ToAbsolutePath(string virtualPath)
        {
            // The prefix test is case-sensitive, so with Alias "Dropbox" a path starting "dropbox"
            // is rejected with ArgumentException.
            if (!virtualPath.StartsWith(Alias))
                throw new ArgumentException("This virtual path does not belong to this root directory");

            // Removes the alias and keeps the rest. For example, "Dropbox/slides" becomes
            // "/slides", and "Dropbox" alone becomes an empty path.
            return virtualPath.Substring(Math.Min(virtualPath.Length, Alias.Length));
        }

        public override string ToVirtualPath(string absolutePath)
        {
            // Dropbox paths start with '/', which is trimmed first. Then "/slides/a.svs" becomes
            // "Dropbox/slides/a.svs", while a path already starting with the alias is left as is.
            absolutePath = absolutePath.TrimStart('/');
            if (!absolutePath.StartsWith(Alias))
                absolutePath = Alias + "/" + absolutePath;

            return absolutePath;
        }
    }
}
