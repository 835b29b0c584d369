using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using RENNEDOR.Start.Hubs;
using System.Threading;
using System.Threading.Tasks;

namespace RENNEDOR.Start.Models.RennedorCore
{
    /// <summary>
    /// Service, used to upload WSI files from RENNEDOR.start.
    /// </summary>
    public class UploaderService : BackgroundService
    {
        /// <summary>
        /// This service only consumes from the queue; items are added to it elsewhere.
        /// </summary>
        private readonly TransferQueue queue;

        #region .ctor
        public UploaderService(TransferQueue queue)
        {
            this.queue = queue;
        }
        #endregion .ctor

        /// <summary>
        /// Handles one queued transfer per pass, checking the stopping token only at the top of
        /// each pass.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await this.queue.ConsumeNextAsync(stoppingToken);
                // intentionally give some room for the user to cancel a task before the next consume
                await Task.Delay(1000);
            }
        }
    }
}
