/*
 * Maps the StreamAccessor operations onto the local file system, one call each to FileStream,
 * File, FileInfo or Directory, with no use of the cache path.
 */
using System;
using System.IO;

namespace Obsarix.Lib.IO
{
    /// <summary>
    /// Reads slides from the local file system or a mounted share.
    /// </summary>
    public class FileSystemAccessor : StreamAccessor
    {
        public FileSystemAccessor(string cachePath) : base(cachePath)
        {
        }

        public override Stream OpenRead(string path)
        {
            // FileShare.ReadWrite lets other handles read and write the file while it is open
            // here.
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        public override Stream OpenWrite(string path)
        {
            // FileMode.Open requires the file to exist already.
            return new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        }

        public override bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public override long GetSize(string path)
        {
            return new FileInfo(path).Length;
        }

        public override DateTime GetLastModifiedDate(string path)
        {
            return File.GetLastWriteTime(path);
        }

        public override void Copy(string sourcePath, string destinationPath)
        {
            // Without an overwrite flag, File.Copy throws if the destination exists.
            File.Copy(sourcePath, destinationPath);
        }

        public override string[] EnumerateFiles(string directory, SearchOption searchOption)
        {
            return Directory.GetFiles(directory, "*", searchOption);
        }
    }
}
