/*
 * Runs one transfer between a local slide path and the server: it either downloads the files of a
 * remote slide or uploads all the files that make up a local slide, and reports progress for the
 * whole job as an integer percent. StartAsync is the entry point. A non-empty DownloadPath selects
 * DownloadAsync; otherwise StartAsync registers an upload header and sends the files one at a
 * time. Cancel signals a token that is checked before each file and passed to the client calls,
 * and Dispose frees that token source.
 */
using RENNEDOR.Start.Models.ViewModels;
using System;
using System.IO;
using System.Linq;
using System.Net.Http.Handlers;
using System.Threading;
using System.Threading.Tasks;

namespace RENNEDOR.Start.Models.RennedorCore
{
    public class TransferJob : IDisposable
    {
        private readonly SlideHelper slideHelper;
        private CancellationTokenSource cancellationTokenSource;

        public TransferJob(SlideHelper slideHelper, RennedorCoreClient client, string virtualPath, string uploadPath, string downloadPath)
        {
            this.slideHelper = slideHelper;
            this.Client = client;
            this.VirtualPath = virtualPath;
            this.UploadPath = uploadPath;
            this.DownloadPath = downloadPath;
            this.cancellationTokenSource = new CancellationTokenSource();
            this.ProgressPercent = 0;
            this.Id = Guid.NewGuid().ToString();
            this.TotalSizeBytes = 0;
        }
        public TransferJob(SlideHelper slideHelper, RennedorCoreClient client, string virtualPath, string uploadPath, string downloadPath, IProgress<int> progress)
            : this(slideHelper, client, virtualPath, uploadPath, downloadPath)
        {
            this.Progress = progress;
        }

        public string Id { get; private set; }

        public RennedorCoreClient Client { get; private set; }

        public string VirtualPath { get; private set; }

        public string UploadPath { get; private set; }

        public string DownloadPath { get; private set; }

        public long TotalSizeBytes { get; set; }

        public IProgress<int> Progress { get; set; }

        public int ProgressPercent { get; private set; }

        public void Cancel()
        {
            cancellationTokenSource?.Cancel();
        }

        public void Dispose()
        {
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = null;
        }

        public async Task DownloadAsync()
        {
            var absPath = this.slideHelper.ToAbsolutePath(this.VirtualPath);
            // get filenames for this path first
            var filename = Path.GetFileName(this.DownloadPath);
            // slidePath is DownloadPath after ReplaceLastOccurrence replaces the file name with
            // nothing. Cutting it from each returned path makes the paths relative:
            // "cases/c1/slide.mrxs" yields "cases/c1/", so "cases/c1/slide/Data0.dat" becomes
            // "slide/Data0.dat", which DownloadFile then places under absPath.
            var slidePath = this.DownloadPath.ReplaceLastOccurrence(filename, string.Empty);
            var files = await this.Client.GetFilenames(this.DownloadPath);
            foreach (var f in files)
            {
                f.Path = f.Path.Replace(slidePath, string.Empty);
            }
            this.TotalSizeBytes = files.Sum(x => x.Size);

            long totalSize = this.TotalSizeBytes;
            long downloaded = 0;
            int lastProg = -1;
            var progress = new Progress<long>(e =>
            {
                // e is the byte count of the file in progress, and downloaded holds the sizes of
                // the files already finished. With 400 bytes in all, 300 done and 50 read, the job
                // reports 87. lastProg stops the same percent from being reported twice.
                int newProg = Convert.ToInt32((100L * (downloaded + e)) / totalSize);
                if (newProg != lastProg)
                {
                    lastProg = newProg;
                    this.ProgressPercent = newProg;
                    this.Progress?.Report(newProg);
                }
            });

            foreach (var file in files)
            {
                // Cancellation stops before the next file and ends the task normally, while inside
                // DownloadFile it throws instead.
                if (this.cancellationTokenSource.Token.IsCancellationRequested)
                    break;
                await this.Client.DownloadFile(this.DownloadPath, file.Path, absPath, progress, this.cancellationTokenSource.Token);
                downloaded = downloaded + file.Size;
            }
        }

        /// <summary>
        /// Starts a job asynchronously
        /// </summary>
        public async Task StartAsync()
        {
            if (!string.IsNullOrEmpty(this.DownloadPath))
            {
                await DownloadAsync();
                return;
            }

            this.ProgressPercent = 0;
            var (wsi, _) = slideHelper.FetchWsiAndAccessor(VirtualPath);
            var allFiles = slideHelper.GetAllFilesForSlide(VirtualPath);
            // main file's folder for the slide group
            int lastSlash = VirtualPath.LastIndexOf("/") + 1;
            // Paths below the main file's folder become relative: VirtualPath "a/b/slide.mrxs"
            // gives "a/b/", so "a/b/slide/Data0.dat" is sent as "slide/Data0.dat". A path without
            // a slash gives an empty prefix and leaves paths unchanged.
            var mainFileDirectory = lastSlash > 0 ? VirtualPath.Substring(0, lastSlash) : string.Empty;
            var header = new UploadHeaderModel
            {
                Path = this.UploadPath,
                Files = allFiles.Select(af => new UploadHeaderModel.UploadFileModel
                {
                    IsMain = af.Path == VirtualPath,
                    Length = af.Size,
                    Path = af.Path.Replace(mainFileDirectory, string.Empty),
                    LocalPath = af.Path
                }).ToList()
            };
            // Progress is measured against the sum of the header lengths, while TotalSizeBytes
            // comes from the slide's PhysicalSize, so the two can differ.
            var totalSize = header.Files.Sum(x => x.Length);
            this.TotalSizeBytes = wsi.PhysicalSize;
            long uploaded = 0;
            int lastProg = -1;
            // The header must be registered before any file is sent, since its Id, UploadType and
            // Urls drive every UploadFile call.
            var uploadHeader = await this.Client.UploadHeader(header);

            Action<HttpProgressEventArgs> uploadProgressWrapper = e => {
                var transferred = uploaded + e.BytesTransferred;
                var perc = (100L * transferred) / totalSize;
                var newProg = Convert.ToInt32(perc);
                if (newProg != lastProg)
                {
                    lastProg = newProg;
                    this.ProgressPercent = newProg;
                    this.Progress?.Report(newProg);
                }
            };
            int count = 0;
            foreach (var f in header.Files)
            {
                if (cancellationTokenSource.Token.IsCancellationRequested)
                    break;

                using (var stream = slideHelper.OpenRead(f.LocalPath))
                {
                    string uploadUrl = null;
                    // A direct per-file URL is used only when the server returns exactly one per
                    // file, matched by position in header.Files. Otherwise a null URL makes
                    // UploadFile post to the server's own upload endpoint.
                    if(uploadHeader.Urls!=null && uploadHeader.Urls.Count() == header.Files.Count)
                    {
                        uploadUrl = uploadHeader.Urls.ElementAt(count);
                    }
                    
                    await this.Client.UploadFile(uploadHeader.Id, uploadHeader.UploadType, uploadUrl, f.Path, stream, (object sender, HttpProgressEventArgs e) => { uploadProgressWrapper(e); }, cancellationTokenSource.Token);
                    uploaded += f.Length;
                }
                count++;
            }

            // check status
            await this.Client.GetUploadStatus(uploadHeader.Id);
        }
    }
}
