using System.Collections.Generic;

namespace RENNEDOR.Start.Models.RennedorCore
{
    /// <summary>
    /// Model to be used as a request when uploading
    /// </summary>
    public class UploadHeaderModel
    {
        /// <summary>
        /// The destination base path
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// The list of files to be uploaded to the specified destination base path
        /// </summary>
        public List<UploadFileModel> Files { get; set; }

        /// <summary>
        /// Represents a file of an upload request
        /// </summary>
        public class UploadFileModel
        {
            /// <summary>
            /// The destination path, relative to <seealso cref="UploadHeaderModel.Path"/>
            /// </summary>
            public string Path { get; set; }
            /// <summary>
            /// The source path from the RENNEDOR.start folder
            /// </summary>
            public string LocalPath { get; set; }
            /// <summary>
            /// Length of the file
            /// </summary>
            public long Length { get; set; }
            /// <summary>
            /// If the file is the main file of a slide or an aux file
            /// </summary>
            public bool IsMain { get; set; }
        }
    }
    /// <summary>
    /// Result of an upload request.
    /// </summary>
    public class UploadResponse
    {
        public int Id { get; set; }

        /// <summary>
        /// Kind of storage the files were uploaded to.
        /// </summary>
        public enum UploadTypeEnum
        {
            FileSystem,
            AmazonS3,
            Azure
        }
        /// <summary>
        /// Nullable, so an unset type stays null instead of silently reading as FileSystem, the
        /// enum's default value.
        /// </summary>
        public UploadTypeEnum? UploadType { get; set; }

        /// <summary>
        /// No default is assigned, so this is null until it is set.
        /// </summary>
        public IEnumerable<string> Urls { get; set; }
    }
}
