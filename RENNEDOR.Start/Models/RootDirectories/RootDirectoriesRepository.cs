/*
 * Builds and caches the list of root directories. It creates one FileSystemRootDirectory per ready
 * drive of a listed type, plus a Dropbox root when a token is configured or supplied. Each lookup
 * picks the first root whose alias is a prefix of the virtual path and delegates listing or
 * conversion to it. Listings are filtered through WholeSlideImage and returned sorted in
 * '/'-separated virtual form. The list stays cached until RefreshRootDirectories clears and
 * rebuilds it.
 */
using Microsoft.Extensions.Options;
using Obsarix.Lib.IO;
using Obsarix.Lib.Wsi;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RENNEDOR.Start.Models.RootDirectories
{
    public class RootDirectoriesRepository
    {
        private readonly IOptionsMonitor<AppConfiguration> appConfiguration;
        /// <summary>
        /// Null means the list has not been built yet; GetRootDirectories fills it once and reuses
        /// it afterwards.
        /// </summary>
        private RootDirectory[] rootDirectories = null;
        public RootDirectoriesRepository(IOptionsMonitor<AppConfiguration> appConfiguration, string cachePath)
        {
            this.appConfiguration = appConfiguration;
            CachePath = cachePath;
        }

        public string CachePath { get; set; }

        public RootDirectory[] GetRootDirectories(string dropBoxAccessToken = null)
        {
            // Once the list is cached, the dropBoxAccessToken argument is ignored; only
            // RefreshRootDirectories rebuilds it with a new token.
            if (rootDirectories != null)
                return rootDirectories;

            var drives = DriveInfo.GetDrives();

            List<RootDirectory> rootDirs = new List<RootDirectory>();

            foreach (var drive in drives)
            {
                // Drives that are not ready, such as an empty optical drive, are skipped.
                if (!drive.IsReady)
                    continue;

                // Drive types not listed here, such as Unknown or NoRootDirectory, get no root.
                switch (drive.DriveType)
                {
                    case DriveType.CDRom:
                    case DriveType.Fixed:
                    case DriveType.Network:
                    case DriveType.Ram:
                    case DriveType.Removable:
                        // Aliases are derived from drive names: "/" becomes "Root", "C:\" becomes
                        // "C:", and "/mnt/data/" becomes "mnt_data".
                        var name = (drive.Name == "/") ? "Root" : drive.Name;
                        name = name.Replace(System.IO.Path.DirectorySeparatorChar, '/').Trim('/').Replace('/', '_');
                        // IDs are 1-based in insertion order, and Local is false only for network
                        // drives.
                        rootDirs.Add(new FileSystemRootDirectory
                        {
                            Alias = name,
                            ID = rootDirs.Count + 1,
                            Offline = false,
                            Path = drive.RootDirectory.FullName,
                            DomainName = string.Empty,
                            Password = string.Empty,
                            Username = string.Empty,
                            Local = drive.DriveType != DriveType.Network
                        }
                        );
                        break;
                }
            }

            // A passed token wins over the configured one. The Dropbox root is added last, so its
            // ID follows all drives.
            if (!string.IsNullOrEmpty(appConfiguration.CurrentValue.DropboxAccessToken) || !string.IsNullOrEmpty(dropBoxAccessToken))
            {
                rootDirs.Add(new DropboxRootDirectory
                {
                    Alias = "Dropbox",
                    ID = rootDirs.Count + 1,
                    Offline = false,
                    AccessToken = (!string.IsNullOrEmpty(dropBoxAccessToken) ? dropBoxAccessToken : appConfiguration.CurrentValue.DropboxAccessToken)
                });
            }

            rootDirectories = rootDirs.ToArray();

            return rootDirectories;
        }

        public void RefreshRootDirectories(string dropBoxAccessToken)
        {
            // Clearing the cache first forces GetRootDirectories to rebuild with the new token.
            rootDirectories = null;
            GetRootDirectories(dropBoxAccessToken);
        }

        public string[] GetDirectories(string virtualPath, RootDirectory.SearchScope scope)
        {
            if (!string.IsNullOrEmpty(virtualPath))
            {
                // Slashes become the platform separator before matching; on systems whose
                // separator is '/' this changes nothing.
                virtualPath = virtualPath.Replace('/', System.IO.Path.DirectorySeparatorChar);
                var rootDirs = GetRootDirectories();
                // The first root in array order whose alias is a prefix wins, so drives are
                // checked before Dropbox.
                var rd = rootDirs.FirstOrDefault(r => virtualPath.StartsWith(r.Alias));
                if (rd != null)
                {
                    var allDirs = rd.GetDirectories(virtualPath);
                    // The scope affects only the file list passed to FilterDirectories; the folder
                    // list always comes from GetDirectories.
                    var allFiles = rd.GetFiles(virtualPath, scope);

                    allDirs = WholeSlideImage.FilterDirectories(allDirs, allFiles).ToList();

                    // Results are converted to virtual form with '/' separators and sorted with
                    // the default string comparer.
                    return allDirs.
                            Select(d => rd.ToVirtualPath(d).Replace(System.IO.Path.DirectorySeparatorChar, '/')).
                            OrderBy(d => d).
                            ToArray();
                }
            }

            // Reached for a null or empty path as well as when no alias matches.
            throw new ArgumentException("Cannot get directories for the specified virtual path, no matching root directory found");
        }

        public string[] GetFiles(string virtualPath, RootDirectory.SearchScope scope)
        {
            if (!String.IsNullOrEmpty(virtualPath))
            {
                virtualPath = virtualPath.Replace('/', System.IO.Path.DirectorySeparatorChar);
                var rootDirs = GetRootDirectories();
                var rd = rootDirs.FirstOrDefault(r => virtualPath.StartsWith(r.Alias));
                if (rd != null)
                {
                    var files = rd.GetFiles(virtualPath, scope);

                    // FilterFiles gets one accessor built for the requested folder path, not one
                    // per file.
                    files = WholeSlideImage.FilterFiles(files, GetAccessor(virtualPath));

                    return files.
                            Select(f => rd.ToVirtualPath(f).Replace(System.IO.Path.DirectorySeparatorChar, '/')).
                            OrderBy(s => s).
                            ToArray();
                }
            }

            throw new ArgumentException("Cannot get files for the specified virtual path, no matching root directory found");
        }

        /// <summary>
        /// The path is used as given here, without the slash-to-separator conversion done in
        /// GetDirectories and GetFiles.
        /// </summary>
        public IWsiAccessor GetAccessor(string virtualPath)
        {
            var rootDirs = GetRootDirectories();
            var rd = rootDirs.FirstOrDefault(r => virtualPath.StartsWith(r.Alias));
            if (rd != null)
            {
                return rd.GetAccessor(virtualPath, CachePath);
            }

            throw new ArgumentException("Cannot get accessor for the specified virtual path, no matching root directory found");
        }

        public string ToAbsolutePath(string virtualPath)
        {
            // Unlike the other lookups, this rejects null or empty input before searching the
            // roots.
            if (string.IsNullOrEmpty(virtualPath))
                throw new ArgumentException("virtualPath cannot be null or empty");

            var rootDirs = GetRootDirectories();
            var rd = rootDirs.FirstOrDefault(r => virtualPath.StartsWith(r.Alias));
            if (rd != null)
            {
                return rd.ToAbsolutePath(virtualPath);
            }

            throw new ArgumentException("invalid virtualPath");
        }

        /// <summary>
        /// Returns the matching root itself, so callers can use its alias, ID or type directly.
        /// </summary>
        public RootDirectory FindRootDirectory(string virtualPath)
        {
            var rootDirs = GetRootDirectories();
            var rd = rootDirs.FirstOrDefault(r => virtualPath.StartsWith(r.Alias));
            if (rd != null)
            {
                return rd;
            }

            throw new ArgumentException("Cannot find matching root directory for the specified virtual path");
        }
    }
}
