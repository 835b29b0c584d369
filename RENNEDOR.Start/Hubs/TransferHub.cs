/*
 * Receives SignalR calls from clients and turns them into jobs on the shared TransferQueue. Add
 * and AddDirectory queue uploads, AddDownload queues a download, and Cancel and Retry pass a job
 * id on to the queue. Each queuing call first builds a RennedorCoreClient, which logs in right
 * away when no session id is given, before the queue sees the job.
 */
using Microsoft.AspNetCore.SignalR;
using RENNEDOR.Start.Models;
using RENNEDOR.Start.Models.RennedorCore;
using RENNEDOR.Start.Models.RootDirectories;
using RENNEDOR.Start.Models.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENNEDOR.Start.Hubs
{
    public class TransferHub : Hub
    {
        private readonly TransferQueue queue;
        private readonly SlideHelper slideHelper;
        private readonly RootDirectoriesRepository rdRepo;

        public TransferHub(TransferQueue queue, RootDirectoriesRepository rdRepository, SlideHelper slideHelper)
        {
            this.queue = queue;
            this.slideHelper = slideHelper;
            this.rdRepo = rdRepository;
        }

        /// <summary>
        /// An upload job is marked by an empty download path, because TransferJob.StartAsync takes
        /// the download branch only when that path is non-empty.
        /// </summary>
        public void Add(TransferJobBindingModel model)
        {
            this.queue.Push(
                new RennedorCoreClient(
                    model.RennedorCoreUrl,
                    model.Username,
                    model.Password,
                    model.SessionId),
                model.LocalVirtualPath,
                model.UploadDirectoryPath,
                string.Empty
            );
        }

        public void AddDownload(TransferJobBindingModel model)
        {
            this.queue.Push(
                new RennedorCoreClient(
                    model.RennedorCoreUrl,
                    model.Username,
                    model.Password,
                    model.SessionId),
                model.LocalVirtualPath,
                string.Empty,
                model.DownloadVirtualPath
            );
        }

        public void AddDirectory(TransferJobBindingModel model)
        {
            // this will still have the directory in the virtualPath
            var files = rdRepo.GetFiles(model.LocalVirtualPath, RootDirectory.SearchScope.All);
            foreach (var file in files)
            {
                // Cutting LocalVirtualPath from the file path and dropping the file name leaves
                // the subfolder to rebuild under the upload path. For example, folder
                // "scans/batch", file "scans/batch/sub/a.svs" and UploadDirectoryPath "target"
                // give ["sub","a.svs"] and so "target/sub". A file directly in the folder gives
                // "target/", trimmed to "target".
                var localized = file.Replace(model.LocalVirtualPath, string.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                // relative dir that belongs to the file o upload
                var relativeDir = (model.UploadDirectoryPath + "/" + string.Join('/', localized.Take(localized.Length - 1)).Trim('/')).Trim('/');
                // One job per file, each with its own client, so each file fails, is cancelled and
                // is retried on its own.
                this.queue.Push(
                    new RennedorCoreClient(
                        model.RennedorCoreUrl,
                        model.Username,
                        model.Password,
                        model.SessionId),
                    file,
                    relativeDir,
                    string.Empty);
            }
        }

        public void Cancel(string jobId)
        {
            this.queue.Remove(jobId);
        }

        public void Retry(string jobId)
        {
            this.queue.Retry(jobId);
        }
    }
}
