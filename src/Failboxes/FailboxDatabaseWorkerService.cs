/*
 * Records failed message envelopes as failbox entries in a repository and gives a retry worker
 * what it needs to process them later. AddAsync logs each failure at a level chosen from the
 * exception type and any override for the envelope's type. It then stages a new entry only when
 * none exists for that envelope id. The other methods pass retry batches, the wait time and the
 * count straight through from the repository, and CommitAsync saves the shared unit of work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Weltetor.Wildcat.Domain.Abstractions;
using Weltetor.Wildcat.Domain.Abstractions.Exceptions;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Failboxes;
using Weltetor.Wildcat.Domain.Abstractions.Models;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Events;

namespace Weltetor.Wildcat.MessageQueue.Failboxes;

public class FailboxDatabaseWorkerService : IFailboxService
{
    private readonly IFailboxRepository _failboxRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ILogger _logger;
    private readonly BackgroundJobSettings? _backgroundJobSettings;

    public FailboxDatabaseWorkerService(IFailboxRepository failboxRepository, IUnitOfWork unitOfWork, ILogger logger,
        IOptions<BackgroundJobSettings>? optionsBackgroundJob)
    {
        _failboxRepository = failboxRepository;
        _unitOfWork = unitOfWork;
        _logger = logger;
        // Options may be absent, so settings can be null; the override lookup then yields null and
        // the default levels stand.
        _backgroundJobSettings = optionsBackgroundJob?.Value;
    }

    public async Task<bool> AddAsync(Exception ex, IEnvelope envelope,
        CancellationToken cancellationToken)
    {
        if (ex is SlowConsumerException)
        {
            _logger.Information(
                "Putting slow envelope: {EnvelopeId} to failbox to be processed by the failbox service",
                envelope.Id);
        }
        else
        {
            // Level defaults to Error; locked or cancelled failures drop to Warning unless an
            // override replaces it.
            var logLevel = LogEventLevel.Error;
            if (ex is LockedException or OperationCanceledException)
            {
                logLevel = LogEventLevel.Warning;
            }

            var backgroundJobOverride =
                _backgroundJobSettings?.Overrides?.FirstOrDefault(i => i.TypeName == envelope.TypeName);
            if (backgroundJobOverride is not null)
            {
                // Overrides are matched by the exception's short type name. For example, an
                // override for the envelope's TypeName that maps the exception's name to
                // Information logs that failure as Information. A matching entry with no LogLevel
                // keeps the computed level.
                if (backgroundJobOverride.Exceptions.TryGetValue(ex.GetType().Name,
                        out var exceptionOverride))
                {
                    if (exceptionOverride.LogLevel.HasValue)
                    {
                        logLevel = exceptionOverride.LogLevel.Value;
                    }
                }
            }

            _logger.Write(logLevel, ex,
                "Putting envelope: {EnvelopeId} to failbox to be processed by the failbox service with data {EnvelopeData}",
                envelope.Id, envelope.ToJson());
        }

        // If an entry already exists for this envelope id, false is returned with nothing added or
        // updated, so the first recorded exception is kept.
        var failbox = await _failboxRepository.GetByIdAsync(envelope.Id, cancellationToken, false);
        if (failbox is not null)
        {
            return false;
        }

        failbox = new Failbox(envelope);
        failbox.SetException(ex);
        _failboxRepository.Add(failbox);
        return true;
    }

    public Task<IReadOnlyCollection<Failbox>> GetNextRetryFailuresAsync(CancellationToken cancellationToken)
    {
        // Each call asks for at most 10 entries.
        return _failboxRepository.GetNextRetryFailuresAsync(10, cancellationToken);
    }

    public async Task RemoveFailboxAsync(Failbox failbox, CancellationToken cancellationToken)
    {
        // Removal is synchronous; awaiting a completed task only satisfies the async signature.
        await Task.CompletedTask;
        _failboxRepository.Remove(failbox);
    }

    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    public Task<TimeSpan> GetTimeUntilNextAsync(CancellationToken cancellationToken)
    {
        return _failboxRepository.GetTimeUntilNextAsync(cancellationToken);
    }

    public Task<long> GetFailboxCountAsync(CancellationToken cancellationToken)
    {
        return _failboxRepository.GetLongCountAsync(cancellationToken);
    }
}
