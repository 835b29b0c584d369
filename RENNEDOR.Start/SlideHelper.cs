using Microsoft.Extensions.Caching.Memory;
using Obsarix.Lib.IO;
using Obsarix.Lib.Services;
using Obsarix.Lib.Wsi;
using RENNEDOR.Start.Models.RennedorCore;
using RENNEDOR.Start.Models.RootDirectories;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RENNEDOR.Start
{
    /// <summary>
    /// Opens slides by virtual path or UID and keeps the open slides in the memory cache, shared by
    /// the requests and the background uploader.
    /// </summary>
    public class SlideHelper
    {
        private static readonly TimeSpan SlideLifetime = TimeSpan.FromMinutes(10);
        private readonly RootDirectoriesRepository rdRepository;
        private readonly IMemoryCache cache;
        private readonly object sync = new object();

        public SlideHelper(RootDirectoriesRepository rdRepository, IMemoryCache cache)
        {
            this.rdRepository = rdRepository;
            this.cache = cache;
        }

        /// <summary>
        /// The memory cache of the open slides, which RenderHelper shares for its tiles.
        /// </summary>
        public IMemoryCache Cache => cache;

        /// <summary>
        /// A UID is the base64 of the virtual path (its separators may be backslashes); a value
        /// that starts with a root's alias is a virtual path already.
        /// </summary>
        public string ToVirtualPath(string pathOrUid)
        {
            if (string.IsNullOrEmpty(pathOrUid))
            {
                throw new ArgumentException("pathOrUid cannot be null or empty");
            }

            var roots = rdRepository.GetRootDirectories();
            if (roots.Any(r => pathOrUid.StartsWith(r.Alias)))
            {
                return pathOrUid;
            }

            try
            {
                var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(pathOrUid)).Replace('\\', '/');
                if (roots.Any(r => decoded.StartsWith(r.Alias)))
                {
                    return decoded;
                }
            }
            catch (FormatException)
            {
            }
            throw new ArgumentException("No root directory matches " + pathOrUid);
        }

        public (WholeSlideImage wsi, IWsiAccessor accessor) FetchWsiAndAccessor(string pathOrUid)
        {
            var virtualPath = ToVirtualPath(pathOrUid);
            var key = "wsi:" + virtualPath;
            lock (sync)
            {
                if (cache.TryGetValue(key, out (WholeSlideImage, IWsiAccessor) cached))
                {
                    return cached;
                }

                var accessor = rdRepository.GetAccessor(virtualPath);
                var wsi = WsiManager.Open(accessor);
                var options = new MemoryCacheEntryOptions { SlidingExpiration = SlideLifetime };
                options.RegisterPostEvictionCallback((k, value, reason, state) => wsi.Dispose());
                cache.Set(key, (wsi, accessor), options);
                return (wsi, accessor);
            }
        }

        /// <summary>
        /// Closes the slide, so that the next request reads its files again.
        /// </summary>
        public void Release(string pathOrUid)
        {
            cache.Remove("wsi:" + ToVirtualPath(pathOrUid));
        }

        /// <summary>
        /// The slide's files, as virtual paths with their sizes.
        /// </summary>
        public IEnumerable<Models.RennedorCore.FileInfo> GetAllFilesForSlide(string pathOrUid)
        {
            var virtualPath = ToVirtualPath(pathOrUid);
            var (wsi, accessor) = FetchWsiAndAccessor(virtualPath);
            var rd = rdRepository.FindRootDirectory(virtualPath);
            var streamAccessor = (StreamAccessor)accessor;

            return wsi.GetFileNames()
                .Where(streamAccessor.FileExists)
                .Distinct()
                .Select(f => new Models.RennedorCore.FileInfo
                {
                    Path = rd.ToVirtualPath(f).Replace(Path.DirectorySeparatorChar, '/'),
                    Size = streamAccessor.GetSize(f),
                    LastModified = streamAccessor.GetLastModifiedDate(f)
                })
                .ToList();
        }

        public bool IsNetworkShare(string pathOrUid)
        {
            try
            {
                return rdRepository.FindRootDirectory(ToVirtualPath(pathOrUid)) is FileSystemRootDirectory { Local: false };
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public string ToAbsolutePath(string virtualPath)
        {
            return rdRepository.ToAbsolutePath(virtualPath);
        }

        public Stream OpenRead(string virtualPath)
        {
            var accessor = (StreamAccessor)rdRepository.GetAccessor(virtualPath);
            return accessor.OpenRead(accessor.Filename);
        }
    }
}
