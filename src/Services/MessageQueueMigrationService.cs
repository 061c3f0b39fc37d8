/*
 * Runs message queue migrations as a background job when the host starts. StartAsync hands a retry
 * loop to the custom job service, and each attempt resolves the migration service from the job's
 * scope. Attempts repeat once a second until one succeeds or the job's token is cancelled.
 * StopAsync cancels the shared token source and then waits for the job to finish.
 */
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Services;
using Weltetor.Wildcat.Domain.Abstractions.Services.CustomJobs;
using Microsoft.Extensions.Hosting;
using Serilog;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Weltetor.Wildcat.MessageQueue.Services
{
    public class MessageQueueMigrationService : IHostedService, IDisposable
    {
        #region "Constructors"
        public MessageQueueMigrationService(ILogger logger, ICustomJobService customJobService)
        {
            _logger = logger;
            _customJobService = customJobService;
            _cancellationTokenSource = new CancellationTokenSource();
        }
        #endregion

        #region "Methods"
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            // A new job is started only when none is tracked, and the job clears the field itself
            // when its loop ends.
            if (_customJob is null)
            {
                _customJob = _customJobService.StartJob(nameof(MessageQueueMigrationService), typeof(MessageQueueMigrationService).GUID, 1, out _, null,
                 async (scope, job) =>
                 {
                     // After 10 failures the log level rises from Warning to Error, but retries
                     // keep going. For example, the tenth failure checks 9 < 10 and logs Warning
                     // with 10, while the eleventh checks 10 < 10 and logs Error with 11.
                     var tries = 0;
                     while (!job.CancellationToken.IsCancellationRequested)
                     {
                         try
                         {
                             // The service is looked up from the job's scope on every attempt
                             // instead of once in the constructor.
                             var messageQueueJobService = scope.ServiceProvider.GetService(typeof(IMessageQueueMigrationService)) as IMessageQueueMigrationService;
                             await messageQueueJobService.DoMigrations(job, job.CancellationToken);
                             break;
                         }
                         catch (Exception ex)
                         {
                             // Cancellation returns at once, so the reset of the job field further
                             // down does not run.
                             if (ex is TaskCanceledException || ex is OperationCanceledException)
                             {
                                 _logger.Warning(ex, "Queue Migration was cancelled.");
                                 return;
                             }
                             else if (tries++ < 10)
                                 _logger.Warning(ex, "Queue Migration failed: {Retries} times", tries);
                             else
                                 _logger.Error(ex, "Queue Migration failed: {Retries} times", tries);
                         }
                         // This pause is only reached after a failed attempt, because a success
                         // breaks out of the loop first.
                         await Task.Delay(1000);
                     }
                     _customJob = null;
                 }, _cancellationTokenSource.Token).FirstOrDefault();
            }
            await Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Cancelling before awaiting ProcessTask lets the job loop see the request, so the
                // await can complete.
                _cancellationTokenSource.Cancel();
                if (_customJob is not null)
                    await _customJob.ProcessTask;
                _cancellationTokenSource.Dispose();
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "StopAsync MessageQueueMigrationService");
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _cancellationTokenSource?.Dispose();
            }
        }
        #endregion

        #region Declarations
        private readonly ICustomJobService _customJobService;
        private readonly ILogger _logger;
        private readonly CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// This holds the job handle from StartJob and is null while no job is tracked.
        /// </summary>
        private ICustomJob? _customJob = null;
        #endregion
    }
}
