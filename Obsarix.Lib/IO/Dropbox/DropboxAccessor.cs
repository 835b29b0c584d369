/*
 * Serves files from a Dropbox account through the StreamAccessor interface. Metadata calls open a
 * client, query one path and dispose the client. OpenRead pins the file's revision and returns a
 * DropboxStream, which inherits chunking and caching from HttpStream. When a chunk is missing from
 * the cache, Cache downloads the whole revision once to a file named "file" in the chunk's
 * directory and cuts chunks from that local copy. Writing and copying throw NotSupportedException.
 */
using Dropbox.Api;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Obsarix.Lib.IO.Dropbox
{
    /// <summary>
    /// Reads slides from a Dropbox account: each file opens as a chunked stream whose chunks are
    /// cut from the file's revision, downloaded once under the cache path. Dropbox files are read
    /// only.
    /// </summary>
    public class DropboxAccessor : StreamAccessor
    {
        private string m_accessToken;
        private string m_keyPrefix;
        /// <summary>
        /// Chunk size, cache path and key prefix are passed unchanged to each DropboxStream.
        /// </summary>
        private int m_chunkSize;

        public DropboxAccessor(string accessToken, string keyPrefix, int chunkSize, string cachePath) : base(cachePath)
        {
            this.m_accessToken = accessToken;
            this.m_keyPrefix = keyPrefix;
            this.m_chunkSize = chunkSize;
        }

        private DropboxClient CreateClient()
        {
            return new DropboxClient(this.m_accessToken, new DropboxClientConfig("RENNEDOR.start"));
        }

        /// <summary>
        /// Dropbox paths use '/' and start with it.
        /// </summary>
        private static string ToDropboxPath(string path)
        {
            // Backslashes become slashes and exactly one leading slash is kept, e.g.
            // "slides\\a.dcm" gives "/slides/a.dcm".
            return "/" + path.Replace('\\', '/').TrimStart('/');
        }

        private global::Dropbox.Api.Files.FileMetadata GetFileMetadata(string path)
        {
            using (var client = this.CreateClient())
            {
                // AsFile is null when the path is a folder, which makes OpenRead throw
                // FileNotFoundException.
                return client.Files.GetMetadataAsync(ToDropboxPath(path)).GetAwaiter().GetResult().AsFile;
            }
        }

        public override Stream OpenRead(string path)
        {
            var metadata = this.GetFileMetadata(path) ?? throw new FileNotFoundException("Not a file", path);
            // The revision is fixed at open time, so every chunk of this stream comes from the
            // same file version.
            return new DropboxStream(this, ToDropboxPath(path), (long)metadata.Size, metadata.Rev);
        }

        public override Stream OpenWrite(string path)
        {
            throw new NotSupportedException("Dropbox files are read only");
        }

        public override bool FileExists(string path)
        {
            try
            {
                return this.GetFileMetadata(path) != null;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
        }

        public override long GetSize(string path)
        {
            return (long)this.GetFileMetadata(path).Size;
        }

        public override DateTime GetLastModifiedDate(string path)
        {
            return this.GetFileMetadata(path).ServerModified;
        }

        public override void Copy(string sourcePath, string destinationPath)
        {
            throw new NotSupportedException("Dropbox files are read only");
        }

        public override string[] EnumerateFiles(string directory, SearchOption searchOption)
        {
            using (var client = this.CreateClient())
            {
                // Recursion follows the search option, and only file entries are returned, by
                // their display path.
                var list = client.Files.ListFolderAsync(ToDropboxPath(directory), recursive: searchOption == SearchOption.AllDirectories).GetAwaiter().GetResult();
                return list.Entries.Where(e => e.IsFile).Select(e => e.PathDisplay).ToArray();
            }
        }

        private class DropboxStream : HttpStream
        {
            private DropboxAccessor m_accessor;
            private string m_rev;

            /// <summary>
            /// The path passed on is the Dropbox form that starts with '/', which is also what
            /// DownloadAsync receives.
            /// </summary>
            public DropboxStream(DropboxAccessor accessor, string path, long length, string rev) : base(path, length, accessor.m_chunkSize, accessor.CachePath, accessor.m_keyPrefix)
            {
                this.m_accessor = accessor;
                this.m_rev = rev;
            }

            /// <summary>
            /// Dropbox downloads whole files: the revision is downloaded once beside its chunks,
            /// and each chunk is cut from it.
            /// </summary>
            internal override async Task<bool> Cache(string path, long position, long length, CancellationToken cancellationToken)
            {
                // The whole download sits in the same directory as the chunk file being created,
                // so all chunks of a file share one copy.
                var whole = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), "file");
                if (!File.Exists(whole))
                {
                    // Downloads to a uniquely named file and then moves it into place, so a
                    // partial download is never seen as "file". The move overwrites, in case
                    // another download finished first.
                    var download = whole + Guid.NewGuid().ToString("N");
                    using (var client = this.m_accessor.CreateClient())
                    using (var response = await client.Files.DownloadAsync(this.Path, this.m_rev))
                    using (var content = await response.GetContentAsStreamAsync())
                    using (var file = new FileStream(download, FileMode.Create, FileAccess.Write))
                    {
                        await content.CopyToAsync(file, cancellationToken);
                    }
                    File.Move(download, whole, true);
                }

                // The chunk is written to a unique temporary name and moved, so a reader never
                // sees a half-written chunk file.
                var temporary = path + Guid.NewGuid().ToString("N");
                using (var source = new FileStream(whole, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var file = new FileStream(temporary, FileMode.Create, FileAccess.Write))
                {
                    var bytes = new byte[length - position];
                    // The chunk's bytes are read from the whole file starting at position.
                    source.Seek(position, SeekOrigin.Begin);
                    source.ReadExactly(bytes);
                    await file.WriteAsync(bytes, cancellationToken);
                }
                File.Move(temporary, path);
                return true;
            }

            internal override string GetUrlForPath()
            {
                // The identifier combines the lowercased path with the revision, so two revisions
                // of one file never produce the same string.
                return "dropbox:" + this.Path.ToLowerInvariant() + "?rev=" + this.m_rev;
            }
        }
    }
}
