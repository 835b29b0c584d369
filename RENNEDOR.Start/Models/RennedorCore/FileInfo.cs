/*
 * Plain record of a file's path, byte size and optional last-modified time.
 */
using System;

namespace RENNEDOR.Start.Models.RennedorCore
{
    public class FileInfo
    {
        public string Path { set; get; }
        public long Size { set; get; }
        public DateTime? LastModified { set; get; }
    }
}
