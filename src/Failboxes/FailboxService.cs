/*
 * Records failed message envelopes in a failbox store and serves the queries a retry loop needs.
 * AddAsync logs the failure at a level chosen from the exception type and per-type override
 * settings, then stages a new Failbox only when none exists for the envelope id. Nothing is
 * persisted until CommitAsync saves the shared unit of work, and RemoveFailboxAsync likewise only
 * stages a removal.
 */
using Weltetor.Wildcat.Domain.Abstractions;
using Weltetor.Wildcat.Domain.Abstractions.Exceptions;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Failboxes;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Events;

namespace Weltetor.Wildcat.MessageQueue.Failboxes;

public class FailboxService: IFailboxService
{
    private readonly IFailboxRepository _failboxRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ILogger _logger;
    /// <summary>
    /// Null when no options object is supplied, in which case no log-level overrides apply.
    /// </summary>
    private readonly FailboxSettings? _failboxSettings;

    public FailboxService(IFailboxRepository failboxRepository, IUnitOfWork unitOfWork, ILogger logger, IOptions<FailboxSettings> optionsFailbox)
    {
        _failboxRepository = failboxRepository;
        _unitOfWork = unitOfWork;
        _logger = logger;
        _failboxSettings = optionsFailbox?.Value;
    }

    public async Task<bool> AddAsync(Exception ex, IEnvelope envelope, CancellationToken cancellationToken)
    {
        if (ex is SlowConsumerException)
        {
            _logger.Information("Putting slow envelope: {EnvelopeId} to failbox to be processed by the failbox service", envelope.Id);
        }
        else
        {
            // The level defaults to Error, drops to Warning for lock or cancellation exceptions,
            // and an override beats both. For example, an override whose LogLevels maps
            // "LockedException" to Error turns that Warning back into Error.
            var logLevel = LogEventLevel.Error;
            if (ex is LockedException or OperationCanceledException)
                logLevel = LogEventLevel.Warning;

            // Only the first override whose type name matches the envelope's TypeName is used.
            // LogLevels keys are compared with the exception's short type name, not its full name.
            var overrideSettings = _failboxSettings?.Overrides?.FirstOrDefault(i =>
                i.FailboxTypeName == envelope.TypeName);
            if (overrideSettings != null && overrideSettings.LogLevels != null && overrideSettings.LogLevels.ContainsKey(ex.GetType().Name))
            {
                logLevel = overrideSettings.LogLevels[ex.GetType().Name];
            }
            _logger.Write(logLevel, ex, "Putting envelope: {EnvelopeId} to failbox to be processed by the failbox service with data {EnvelopeData}", envelope.Id, envelope.ToJson());
        }
        
        
        
        // Keeps one failbox per envelope id; when one already exists it is left as is and the new
        // exception is not stored.
        var failbox = await _failboxRepository.GetByIdAsync(envelope.Id, cancellationToken);
        if (failbox == null)
        {
            failbox = new Failbox(envelope);
            failbox.SetException(ex);
            _failboxRepository.Add(failbox);
            return true;
        }
        return false;
    }


    public Task<IReadOnlyCollection<Failbox>> GetNextRetryFailuresAsync(CancellationToken cancellationToken)
    {
        // Fetches at most 10 failures per call.
        return _failboxRepository.GetNextRetryFailuresAsync(10,cancellationToken);
    }

    public async Task RemoveFailboxAsync(Failbox failbox, CancellationToken cancellationToken)
    {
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
