// Stand-in for the Dropbox.Api package (not served by the package registry, and Dropbox cannot be
// reached here). The account is a local folder, named by the environment variable
// DROPBOX_STANDIN_ROOT: its files and folders are the account's, listed under Dropbox paths
// ("" for the root, "/folder/file"). The OAuth code flow is played out locally: the authorize URI
// leads straight back to the redirect URI with a code and the state, and the code is exchanged
// once for an access token.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dropbox.Api.Files;

namespace Dropbox.Api
{
    public class DropboxClientConfig
    {
        public DropboxClientConfig(string userAgent)
        {
            this.UserAgent = userAgent;
        }

        public string UserAgent { get; }
    }

    public class DropboxClient : IDisposable
    {
        public DropboxClient(string oauth2AccessToken, DropboxClientConfig config)
        {
            if (string.IsNullOrEmpty(oauth2AccessToken))
            {
                throw new ArgumentException("An access token is required", nameof(oauth2AccessToken));
            }
            this.Files = new FilesUserRoutes(AccountRoot());
        }

        public FilesUserRoutes Files { get; }

        /// <summary>
        /// The local folder that stands for the Dropbox account.
        /// </summary>
        internal static string AccountRoot()
        {
            var root = Environment.GetEnvironmentVariable("DROPBOX_STANDIN_ROOT");
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                throw new HttpRequestException("The Dropbox stand-in has no account folder: set DROPBOX_STANDIN_ROOT");
            }
            return Path.GetFullPath(root);
        }

        public void Dispose()
        {
        }
    }

    public enum OAuthResponseType
    {
        Code,
        Token
    }

    public class OAuth2Response
    {
        public OAuth2Response(string accessToken)
        {
            this.AccessToken = accessToken;
        }

        public string AccessToken { get; }
    }

    public static class DropboxOAuth2Helper
    {
        private static readonly ConcurrentDictionary<string, string> s_codes = new ConcurrentDictionary<string, string>();

        public static Uri GetAuthorizeUri(OAuthResponseType oauthResponseType, string clientId, string redirectUri, string state = null)
        {
            var code = Guid.NewGuid().ToString("N");
            s_codes[code] = clientId ?? string.Empty;
            var separator = redirectUri.Contains('?') ? "&" : "?";
            return new Uri(redirectUri + separator + "code=" + code + "&state=" + Uri.EscapeDataString(state ?? string.Empty));
        }

        public static Task<OAuth2Response> ProcessCodeFlowAsync(string code, string appKey, string appSecret, string redirectUri, HttpClient client)
        {
            if (code == null || !s_codes.TryRemove(code, out var clientId) || clientId != (appKey ?? string.Empty))
            {
                throw new OAuth2Exception("invalid_grant");
            }
            return Task.FromResult(new OAuth2Response("standin." + Guid.NewGuid().ToString("N")));
        }
    }

    public class OAuth2Exception : Exception
    {
        public OAuth2Exception(string error) : base(error)
        {
        }
    }
}

namespace Dropbox.Api.Files
{
    public class Metadata
    {
        internal Metadata(string pathDisplay, bool isFolder)
        {
            this.PathDisplay = pathDisplay;
            this.IsFolder = isFolder;
        }

        public string PathDisplay { get; }

        public string PathLower => this.PathDisplay.ToLowerInvariant();

        public string Name => this.PathDisplay.Substring(this.PathDisplay.LastIndexOf('/') + 1);

        public bool IsFolder { get; }

        public bool IsFile => !this.IsFolder;

        public FileMetadata AsFile => this as FileMetadata;
    }

    public class FileMetadata : Metadata
    {
        internal FileMetadata(string pathDisplay, ulong size, DateTime serverModified) : base(pathDisplay, false)
        {
            this.Size = size;
            this.ServerModified = serverModified;
        }

        public ulong Size { get; }

        public DateTime ServerModified { get; }

        /// <summary>
        /// The revision: the folder keeps no history, so it is made of the time and size of the
        /// file's last change.
        /// </summary>
        public string Rev => $"{this.ServerModified.Ticks:x}{this.Size:x}";
    }

    public class ListFolderResult
    {
        internal ListFolderResult(IList<Metadata> entries)
        {
            this.Entries = entries;
        }

        public IList<Metadata> Entries { get; }
    }

    /// <summary>
    /// A download's metadata and content.
    /// </summary>
    public class DownloadResponse : IDisposable
    {
        private readonly Stream content;

        internal DownloadResponse(FileMetadata response, Stream content)
        {
            this.Response = response;
            this.content = content;
        }

        public FileMetadata Response { get; }

        public Task<Stream> GetContentAsStreamAsync() => Task.FromResult(this.content);

        public void Dispose() => this.content.Dispose();
    }

    public class FilesUserRoutes
    {
        private readonly string root;

        internal FilesUserRoutes(string root)
        {
            this.root = root;
        }

        /// <summary>
        /// The local path of a Dropbox path; as on Dropbox, the case of the path does not matter.
        /// </summary>
        internal string LocalPath(string path)
        {
            var local = this.root;
            foreach (var part in (path ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                var match = Directory.Exists(local) ? Directory.EnumerateFileSystemEntries(local).FirstOrDefault(e => string.Equals(Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase)) : null;
                if (match == null)
                {
                    throw new FileNotFoundException("path/not_found/", path);
                }
                local = match;
            }
            return local;
        }

        private Metadata ToMetadata(string local)
        {
            var display = "/" + Path.GetRelativePath(this.root, local).Replace(Path.DirectorySeparatorChar, '/');
            return Directory.Exists(local) ? new Metadata(display, true) : new FileMetadata(display, (ulong)new FileInfo(local).Length, File.GetLastWriteTimeUtc(local));
        }

        public Task<ListFolderResult> ListFolderAsync(string path, bool recursive = false, bool includeMediaInfo = false, bool includeDeleted = false)
        {
            var local = this.LocalPath(path);
            var entries = Directory.EnumerateFileSystemEntries(local, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .OrderBy(e => e, StringComparer.Ordinal)
                .Select(this.ToMetadata)
                .ToList();
            return Task.FromResult(new ListFolderResult(entries));
        }

        public Task<Metadata> GetMetadataAsync(string path)
        {
            return Task.FromResult(this.ToMetadata(this.LocalPath(path)));
        }

        /// <summary>
        /// Downloads a file, at the revision given if any; only the current one is kept.
        /// </summary>
        public Task<DownloadResponse> DownloadAsync(string path, string rev = null)
        {
            var metadata = this.GetMetadataAsync(path).Result.AsFile ?? throw new FileNotFoundException("path/not_file/", path);
            if (rev != null && rev != metadata.Rev)
            {
                throw new FileNotFoundException("path/not_found/", path + "@" + rev);
            }
            return Task.FromResult(new DownloadResponse(metadata, new MemoryStream(File.ReadAllBytes(this.LocalPath(path)), false)));
        }
    }
}
