/*
 * Keeps the application's transfer jobs in three groups: a FIFO list of queued jobs, the single
 * running job and a list of failed entries. After each change it broadcasts all of them to every
 * SignalR client. Jobs enter through Push and are taken one at a time by ConsumeNextAsync, which
 * UploaderService calls in a loop. They leave when their task ends or when Remove drops them.
 * Faulted jobs become failed entries, from which Retry builds a new queued job. One lock object
 * guards the lists.
 */
using Microsoft.AspNetCore.SignalR;
using RENNEDOR.Start.Hubs;
using RENNEDOR.Start.Models.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RENNEDOR.Start.Models.RennedorCore
{
    public class TransferQueue
    {
        /// <summary>
        /// The lock is static, so every TransferQueue instance shares it. Because lock is
        /// reentrant, Push and Retry can call SendStatus or Push while already holding it.
        /// </summary>
        private static object sync = new object();
        private readonly List<TransferJob> tasks;
        /// <summary>
        /// Failed entries keep the server URL, credentials and session id so that Retry can build a
        /// new client from them.
        /// </summary>
        private readonly List<FaultedTask> failedTasks;
        private readonly IHubContext<TransferHub> uploadHub;
        private readonly SlideHelper slideHelper;
        private TransferJob currentJob;

        public TransferQueue(IHubContext<TransferHub> uploadHub, SlideHelper slideHelper)
        {
            this.tasks = new List<TransferJob>();
            this.failedTasks = new List<FaultedTask>();
            this.uploadHub = uploadHub;
            this.slideHelper = slideHelper;
        }

        public void Push(TransferJob job)
        {
            lock (sync)
            {
                this.tasks.Add(job);
                this.SendStatus();
            }
        }

        /// <summary>
        /// Pushes a new task (from <seealso cref="Client"/>, <paramref name="virtualLocalPath"/>, <paramref name="uploadPath"/>, <paramref name="downloadPath"/>).
        /// </summary>
        /// <remarks>
        /// If the task cannot be initiated (<seealso cref="TransferJob(SlideHelper, RennedorCoreClient, string, string, string)"/>),
        /// it is stored in a faulted tasks list
        /// </remarks>
        public void Push(RennedorCoreClient client, string virtualLocalPath, string uploadPath, string downloadPath)
        {
            lock (sync)
            {
                try
                {
                    this.tasks.Add(new TransferJob(this.slideHelper, client, virtualLocalPath, uploadPath, downloadPath));
                }
                catch (Exception e)
                {
                    // if an exception occurs during creation of TransferJob, add it manually to failed jobs
                    this.failedTasks.Add(new FaultedTask
                    {
                        Id = Guid.NewGuid().ToString(),
                        UploadPath = uploadPath,
                        VirtualPath = virtualLocalPath,
                        DownloadPath = downloadPath,
                        RennedorCoreUrl = client.ServerUrl,
                        Username = client.Username,
                        Password = client.Password,
                        SessionId = client.RennedorCoreSessionId,
                        TotalSizeBytes = 0,
                        Error = e.Message
                    });
                }
                this.SendStatus();
            }
        }

        public async Task ConsumeNextAsync(CancellationToken cancellationToken)
        {
            // Only one job runs at a time, so an overlapping call fails instead of starting a
            // second job.
            if (this.currentJob != null)
                throw new Exception("Queue is busy");

            this.currentJob = TryPop();
            if (currentJob == null)
            {
                this.SendStatus();
                return;
            }
            var t = this.currentJob.StartAsync();
            // Polls every 100 ms so that clients get progress updates while the job runs. A stop
            // request cancels the job and leaves the loop.
            while (!t.IsCompleted)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    this.currentJob.Cancel();
                    break;
                }
                this.SendStatus();
                await Task.Delay(100);
            }
            // a cancelled job ends before it is disposed
            await Task.WhenAny(t);
            // Only a faulted task is kept for retry. A job that stops between files on
            // cancellation completes normally, and an OperationCanceledException from the client
            // leaves the task Canceled, so both are dropped. The entry reuses the job's Id so that
            // clients can still find it.
            if (t.Status == TaskStatus.Faulted)
            {
                lock (sync)
                {
                    this.failedTasks.Add(new FaultedTask
                    {
                        Id = currentJob.Id,
                        UploadPath = currentJob.UploadPath,
                        VirtualPath = currentJob.VirtualPath,
                        DownloadPath = currentJob.DownloadPath,
                        RennedorCoreUrl = currentJob.Client.ServerUrl,
                        Username = currentJob.Client.Username,
                        Password = currentJob.Client.Password,
                        SessionId = currentJob.Client.RennedorCoreSessionId,
                        TotalSizeBytes = currentJob.TotalSizeBytes,
                        Error = t.Exception?.Message ?? "Error occurred"
                    });
                }
            }
            // The job is disposed only after its task has ended, and then the slot is freed so the
            // next ConsumeNextAsync can start.
            this.currentJob.Dispose();
            this.currentJob = null;
            this.SendStatus();
        }

        public void Remove(string id)
        {
            lock (sync)
            {
                // A running job is only cancelled here, because ConsumeNextAsync removes it and
                // broadcasts once its task ends.
                if (this.currentJob?.Id == id)
                {
                    this.currentJob?.Cancel();
                    return;
                }
                else
                {
                    // Queued jobs are disposed on removal, and an unknown id only causes a new
                    // broadcast.
                    var index = this.tasks.FindIndex(x => x.Id == id);
                    if (index >= 0)
                    {
                        var job = this.tasks[index];
                        this.tasks.RemoveAt(index);
                        job.Dispose();
                    }
                    else
                    {
                        index = this.failedTasks.FindIndex(x => x.Id == id);
                        if (index >= 0)
                        {
                            this.failedTasks.RemoveAt(index);
                        }
                    }
                }
                this.SendStatus();
            }
        }

        public void Retry(string id)
        {
            lock (sync)
            {
                if (this.currentJob?.Id == id)
                {
                    // do nothing, we are trying to restart the currently running job
                    return;
                }
                else
                {
                    // Only failed entries can be retried. The rebuilt job goes to the end of the
                    // queue with a new Id, and its client logs in again when no session id was
                    // stored.
                    var index = this.failedTasks.FindIndex(x => x.Id == id);
                    if (index >= 0)
                    {
                        var task = this.failedTasks[index];
                        this.failedTasks.RemoveAt(index);
                        // remake job from faulted info
                        this.Push(new TransferJob(this.slideHelper, new RennedorCoreClient(task.RennedorCoreUrl, task.Username, task.Password, task.SessionId), task.VirtualPath, task.UploadPath, task.DownloadPath));
                    }
                }
                this.SendStatus();
            }
        }
        private TransferJob TryPop()
        {
            lock (sync)
            {
                // Takes jobs from the front, so they run in the order they were pushed.
                if (this.tasks.Count > 0)
                {
                    var job = this.tasks[0];
                    this.tasks.RemoveAt(0);
                    return job;
                }
            }
            return null;
        }

        /// <summary>
        /// The status is built under the lock in the order running, faulted, queued. The SendAsync
        /// task is not awaited, so the caller does not wait for clients.
        /// </summary>
        private void SendStatus()
        {
            var status = new UploadStatusModel();
            lock (sync)
            {
                if (currentJob != null)
                    status.Jobs.Add(new UploadJobStatusModel(this.currentJob, UploadJobStatusModel.State.Running));
                foreach (var j in failedTasks)
                    status.Jobs.Add(new UploadJobStatusModel(j, UploadJobStatusModel.State.Faulted));
                foreach (var j in tasks)
                    status.Jobs.Add(new UploadJobStatusModel(j, UploadJobStatusModel.State.Queued));
            }
            this.uploadHub.Clients.All.SendAsync("statusUpdate", status);
        }
    }
}
