/*
 * Plain data holder describing one failed transfer task: its paths, error text, the server to
 * reach, credentials or session to reuse, and total byte size.
 */
namespace RENNEDOR.Start.Models.RennedorCore
{
    public class FaultedTask
    {
        public string Id { set; get; }
        public string VirtualPath { set; get; }
        public string UploadPath { set; get; }
        public string Error { set; get; }
        public string RennedorCoreUrl { set; get; }
        public string Username { set; get; }
        public string Password { set; get; }
        public string SessionId { set; get; }
        public long TotalSizeBytes { set; get; }

        public string DownloadPath { get; set; }
    }
}
