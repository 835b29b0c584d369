/*
 * Shapes the transfer queue for clients. UploadStatusModel gathers one UploadJobStatusModel per
 * job, each built either from a live TransferJob, which supplies progress, or from a FaultedTask,
 * which supplies the error text. The caller picks the State of each entry; neither constructor
 * derives it. TransferJobBindingModel carries the inputs for queuing a new job: the server
 * address, credentials or session id, and the local, upload and download paths.
 */
using System.Collections.Generic;
using RENNEDOR.Start.Models.RennedorCore;

namespace RENNEDOR.Start.Models.ViewModels
{
    /// <summary>
    /// The transfer queue as the hub's statusUpdate message sends it.
    /// </summary>
    public class UploadStatusModel
    {
        /// <summary>
        /// Getter-only and created empty, so callers fill the list in place rather than replacing
        /// it.
        /// </summary>
        public List<UploadJobStatusModel> Jobs { get; } = new List<UploadJobStatusModel>();
    }

    /// <summary>
    /// One job of the transfer queue; the password is never sent.
    /// </summary>
    public class UploadJobStatusModel
    {
        public enum State { Running, Faulted, Queued }

        /// <summary>
        /// Error stays null for a job entry, and the server URL is read through job.Client, so a
        /// job without a client throws here.
        /// </summary>
        public UploadJobStatusModel(TransferJob job, State state)
        {
            this.Id = job.Id;
            this.VirtualPath = job.VirtualPath;
            this.UploadPath = job.UploadPath;
            this.DownloadPath = job.DownloadPath;
            this.RennedorCoreUrl = job.Client.ServerUrl;
            this.TotalSizeBytes = job.TotalSizeBytes;
            this.ProgressPercent = job.ProgressPercent;
            this.Status = state;
        }

        /// <summary>
        /// A faulted entry leaves ProgressPercent at its default of 0.
        /// </summary>
        public UploadJobStatusModel(FaultedTask task, State state)
        {
            this.Id = task.Id;
            this.VirtualPath = task.VirtualPath;
            this.UploadPath = task.UploadPath;
            this.DownloadPath = task.DownloadPath;
            this.RennedorCoreUrl = task.RennedorCoreUrl;
            this.TotalSizeBytes = task.TotalSizeBytes;
            this.Error = task.Error;
            this.Status = state;
        }

        public string Id { get; }
        public string VirtualPath { get; }
        public string UploadPath { get; }
        public string DownloadPath { get; }
        public string RennedorCoreUrl { get; }
        public long TotalSizeBytes { get; }
        public int ProgressPercent { get; }
        public string Error { get; }
        public State Status { get; }
    }

    /// <summary>
    /// What the Transfer page sends to the hub to queue a job.
    /// </summary>
    public class TransferJobBindingModel
    {
        public string RennedorCoreUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string SessionId { get; set; }
        public string LocalVirtualPath { get; set; }
        public string UploadDirectoryPath { get; set; }
        public string DownloadVirtualPath { get; set; }
    }
}
