/*
 * Sends a failed envelope back for another consume attempt through the background worker queue.
 * AddAsync picks a log level, logs the envelope with its JSON, then builds a consume job context
 * and queues a delegate that runs the background consumer with it. CommitAsync calls Send on the
 * same worker queue, so additions and commit share one queue instance.
 */
using Weltetor.Wildcat.Domain.Abstractions.Exceptions;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Failboxes;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Services;
using Weltetor.Wildcat.Domain.Abstractions.Models;
using Weltetor.Wildcat.MessageQueue.Services;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Events;

namespace Weltetor.Wildcat.MessageQueue.Failboxes;

public class FailboxBackgroundWorkerService : IFailboxService
{
    private readonly IBackgroundWorkerQueue _backgroundWorkerQueue;
    private readonly MessageQueueBackgroundJobService _messageQueueBackgroundJobService;
    private readonly IMessageQueueConsumerService _messageQueueConsumerService;
    private readonly BackgroundJobSettings _backgroundJobSettings;
    private readonly ILogger _logger;

    public FailboxBackgroundWorkerService(IBackgroundWorkerQueue backgroundWorkerQueue, MessageQueueBackgroundJobService messageQueueBackgroundJobService, IOptions<BackgroundJobSettings> backgroundJobSettings, IMessageQueueConsumerService messageQueueConsumerService, ILogger logger)
    {
        // Only the worker queue is null-checked here; the options value is read once, so later
        // settings changes are not seen.
        _backgroundWorkerQueue = backgroundWorkerQueue ?? throw new ArgumentNullException(nameof(backgroundWorkerQueue));
        _messageQueueBackgroundJobService = messageQueueBackgroundJobService;
        _messageQueueConsumerService = messageQueueConsumerService;
        _backgroundJobSettings = backgroundJobSettings.Value;
        _logger = logger;
    }

    public async Task<bool> AddAsync(Exception ex, IEnvelope envelope, CancellationToken cancellationToken)
    {
        var exceptionName = ex.GetType().Name;
        
        var logLevel = LogEventLevel.Error;

        // This is a type pattern, so subclasses such as TaskCanceledException also drop to
        // Warning.
        if (ex is LockedException or OperationCanceledException)
        {
            logLevel = LogEventLevel.Warning;
        }

        // Overrides are matched by the envelope's exact TypeName, then by the exception's short
        // type name without namespace, e.g. "LockedException". A matching override without a
        // LogLevel keeps the default chosen above.
        var matched = _backgroundJobSettings?.Overrides?.FirstOrDefault(i => i.TypeName == envelope.TypeName);
        if (matched is not null)
        {
            if (matched.Exceptions.TryGetValue(exceptionName, out var exceptionOverride))
            {
                if (exceptionOverride.LogLevel.HasValue)
                {
                    logLevel = exceptionOverride.LogLevel.Value;
                }
            }
        }
        
        _logger.Write(logLevel, ex,"Putting envelope: {EnvelopeId} to failbox to be processed by the failbox background worker service with data {EnvelopeData}", envelope.Id, envelope.ToJson());
        
        var consumeJobContext = _messageQueueConsumerService.BuildMessageConsumeJobContext(envelope);
        // The lambda captures this call's cancellation token, so the queued consumer runs with it
        // when the worker invokes it.
        await _backgroundWorkerQueue.Queue(() => _messageQueueBackgroundJobService.BackgroundMessageQueueConsumer(consumeJobContext, cancellationToken), cancellationToken);
        return true;
    }

    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        await _backgroundWorkerQueue.Send(cancellationToken);
    }

    public Task<IReadOnlyCollection<Failbox>> GetNextRetryFailuresAsync(CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    public Task RemoveFailboxAsync(Failbox failbox, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    public Task<TimeSpan> GetTimeUntilNextAsync(CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    public Task<long> GetFailboxCountAsync(CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }
}
