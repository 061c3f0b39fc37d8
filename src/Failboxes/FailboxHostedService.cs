/*
 * Runs a background loop that, while holding a shared lock, takes the failed message envelopes due
 * for retry and either deletes them for age or hands them back to the message queue consumer.
 * StartAsync starts ProcessAsync on a private cancellation source without awaiting it, and
 * StopAsync cancels that source and waits for the loop to end. Each pass opens one DI scope for
 * the lock, failbox service and thread language service, and each envelope gets a nested scope for
 * its correlation id and consumer. Every envelope's outcome is a removal or an updated tries count
 * and exception, committed before the next envelope. After a batch the failbox count gauge is set
 * and the loop idles for the time until the next due item, but never less than five seconds.
 */
using Weltetor.Wildcat.Domain.Abstractions.Exceptions;
using Weltetor.Wildcat.Domain.Abstractions.Extensions;
using Weltetor.Wildcat.Domain.Abstractions.Metrics;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Failboxes;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Services;
using Weltetor.Wildcat.Domain.Abstractions.Models;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Weltetor.Wildcat.Domain.Abstractions.Services.Locking;
using Weltetor.Wildcat.Domain.Abstractions.Services.Threads;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Context;
using Serilog.Events;
using System.Diagnostics;

namespace Weltetor.Wildcat.MessageQueue.Failboxes;

/// <summary>
/// The loop is stopped only through the instance's own cancellation source, not through the tokens
/// the host passes to StartAsync or StopAsync.
/// </summary>
public class FailboxHostedService(
    ILogger logger,
    IServiceProvider serviceProvider,
    IOptions<KafkaClientSettings> optionsKafka,
    IOptions<BackgroundJobSettings> optionsBackgroundJob,
    IMetricsManager metricsManager,
    FailboxIdleObject failboxIdleObject) : IHostedService, IDisposable
{
    /// <summary>
    /// Gauge name, initialized in StartAsync and set after every processed batch.
    /// </summary>
    private const string _currentFailboxCount = "current_failbox_count";

    /// <summary>
    /// Not linked to any host token, so only StopAsync or Dispose end the loop.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    private readonly ILogger _logger = logger;

    private readonly IServiceProvider _serviceProvider = serviceProvider;

    private readonly IMetricsManager _metricsManager = metricsManager;

    private readonly KafkaClientSettings _kafkaClientSettings = optionsKafka?.Value!;

    /// <summary>
    /// Resolved once at construction; missing or invalid options are replaced wholesale by
    /// defaults, see GetFailboxSettings.
    /// </summary>
    private readonly BackgroundJobSettings _backgroundJobSettings = GetFailboxSettings(optionsBackgroundJob);

    private readonly FailboxIdleObject _failboxIdleObject = failboxIdleObject;

    /// <summary>
    /// Null until StartAsync runs; StopAsync awaits it when present.
    /// </summary>
    private Task? _task;

    /// <summary>
    /// Ensures the cancellation source is cancelled and disposed at most once.
    /// </summary>
    private bool _disposedValue;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.Information("Starting FailboxHostedService");

        // Registers the gauge before the loop can call Set on it.
        _metricsManager.InitializeGauge(_currentFailboxCount, "Number of failboxes currently in progress.");

        // Stored, not awaited, so host startup is not held up; ProcessAsync runs on the caller
        // only until its first incomplete await.
        _task = ProcessAsync(_cancellationTokenSource.Token);

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.Information("Stopping FailboxHostedService");

        if (!_cancellationTokenSource.IsCancellationRequested)
        {
            _cancellationTokenSource.Cancel();
        }

        if (_task != null)
        {
            // ProcessAsync catches exceptions inside its loop, so this normally completes without
            // throwing; the host's cancellationToken is not consulted, so the wait lasts as long
            // as the current pass.
            await _task.ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        _logger.Information("Disposing FailboxHostedService");

        // Cancels before disposing so a running loop sees the request on its next check.
        if (!_disposedValue)
        {
            _disposedValue = true;
            if (!_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Cancel();
            }

            _cancellationTokenSource.Dispose();
        }
    }

    /// <summary>
    /// Each iteration is one batch: acquire lock, process due failboxes, update metrics, then idle.
    /// </summary>
    private async Task ProcessAsync(
        CancellationToken cancellationToken)
    {
        // Errors from a pass are logged by the outer catch and the loop continues; only
        // cancellation ends it.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Disposed at the end of each pass, together with the services resolved from it.
                using var scope = _serviceProvider.CreateScope();

                // Used when the lock is not acquired: another holder means a 5 second wait before
                // trying again.
                var idleTimeSpan = TimeSpan.FromSeconds(5); // Provide some idle period between batches.

                {
                    // Calling TryLock is mandatory in order to give enough time to acquire the lock
                    // and prevent hot loops across apps in busy idle loops.
                    await using var @lock = await scope.ServiceProvider
                        .GetService<ILockManager>()!
                        .TryLockAsync(_backgroundJobSettings.ShareLockId);

                    // Only the lock holder processes the batch; every other instance goes straight
                    // to idling.
                    if (@lock.Successful)
                    {
                        var threadLanguageService = scope.ServiceProvider.GetService<IThreadLanguageService>()!;
                        var failboxService = scope.ServiceProvider.GetService<IFailboxService>()!;

                        var envelopes = await failboxService
                            .GetNextRetryFailuresAsync(cancellationToken);

                        // One timestamp for the whole batch, so every age check in
                        // ShouldDeleteFailbox compares against the same instant.
                        var utcNow = DateTime.UtcNow;
                        foreach (var failbox in envelopes)
                        {
                            IEnvelope envelope = failbox;
                            // A fresh Guid stands in when the envelope carries none, so the logs
                            // of this attempt still share one id.
                            var id = envelope.XCorrelationId ?? Guid.NewGuid();
                            {
                                // Per-envelope scope gives each message its own consumer and
                                // correlation id provider, while failboxService stays the
                                // batch-wide instance from the outer scope.
                                using var scopeMessage = scope.ServiceProvider.CreateScope();
                                using var cId = LogContext.PushProperty("XCorrelationId", id);
                                using var failboxId = LogContext.PushProperty("FailboxId", failbox.Id);
                                using var failboxTries = LogContext.PushProperty("FailboxTries", failbox.Tries);
                                using var failboxOriginalTime = LogContext.PushProperty("FailboxOriginalTime", failbox.OriginalTime);
                                using var failboxShareLockId = LogContext.PushProperty("FailboxShareLockId", _backgroundJobSettings.ShareLockId);

                                // The thread language service comes from the outer scope and is
                                // reset to each envelope's culture before handling.
                                threadLanguageService.SetThreadLanguage(envelope.Culture);
                                scopeMessage.ServiceProvider.GetService<IXCorrelationIdProvider>()!.SetCorrelationId(id);

                                // Too-old failboxes are removed without another attempt.
                                if (ShouldDeleteFailbox(failbox, utcNow))
                                {
                                    await failboxService.RemoveFailboxAsync(failbox, cancellationToken);
                                }
                                else
                                {
                                    var stopwatch = Stopwatch.StartNew();

                                    var messageQueueConsumerService = scopeMessage.ServiceProvider.GetService<IMessageQueueConsumerService>()!;

                                    try
                                    {
                                        // A false result is only logged as a warning; the failbox
                                        // is still removed below, the same as on success, so only
                                        // an exception keeps it for retry.
                                        if (!await messageQueueConsumerService.Handle(envelope, cancellationToken))
                                        {
                                            _logger.Warning("Process failbox envelope from topic {Topic} with type {Type} and event {Event} was not handled.", envelope.Topic, envelope.TypeName, envelope.Type.ToString());
                                        }
                                        else if (_logger.IsEnabled(LogEventLevel.Information))
                                        {
                                            _logger.Information("Processed failbox envelope from topic {Topic} with type {Type} and event {Event} in {Elapsed}.", envelope.Topic, envelope.TypeName, envelope.Type.ToString(), stopwatch.Elapsed);
                                        }

                                        await failboxService.RemoveFailboxAsync(failbox, cancellationToken);
                                    }
                                    catch (Exception exception)
                                    {
                                        // Cancel and type checks use this unwrapped exception,
                                        // while the log-level check and override lookup below use
                                        // the outer exception's type.
                                        var relevantException = exception.GetRelevantException();

                                        // This is in place so that we don't increment the tries count
                                        // if the cancellation was requested.
                                        if (relevantException.IsCancel() && cancellationToken.IsCancellationRequested)
                                        {
                                            // Leaves the foreach without touching tries or
                                            // committing this envelope; control continues to the
                                            // count and timing calls with the cancelled token.
                                            break;
                                        }

                                        var tryAgain = true;
                                        var logLevel = LogEventLevel.Error;
                                        // Tested on the outer exception, not relevantException.
                                        if (exception is LockedException or OperationCanceledException)
                                        {
                                            // Concurrency, so it's ok to log as warning
                                            logLevel = LogEventLevel.Warning;
                                        }

                                        if (relevantException is CustomException customException)
                                        {
                                            // If this is a version exception and the received version is older
                                            // it means a similar message was put into the failbox and another has already rebuilt my state.
                                            // In that case just delete this message, as it's not necessary to rebuild my state again.
                                            if (customException is VersionException versionException)
                                            {
                                                // A higher received version is logged as Error and
                                                // retried, as an earlier message is still missing; a
                                                // lower one is logged as Warning and removed.
                                                if (versionException.ReceivedVersion > versionException.ExpectedVersion)
                                                {
                                                    // Example: expected 5, received 7 is logged here and
                                                    // tryAgain stays true, so the failbox is kept with
                                                    // tries increased.
                                                    _logger.Error("Process failbox envelope from topic {Topic} with type {Type} and event {Event} and with version {ReceivedVersion} is higher than expected {ExpectedVersion}.", envelope.Topic, envelope.TypeName, envelope.Type.ToString(), versionException.ReceivedVersion.ToString(), versionException.ExpectedVersion.ToString());
                                                }
                                                else
                                                {
                                                    // Equal versions also land here, so expected 5 with
                                                    // received 5 is removed just like received 3.
                                                    _logger.Warning("Process failbox envelope from topic {Topic} with type {Type} and event {Event} and with version {ReceivedVersion} is lower than expected {ExpectedVersion}.", envelope.Topic, envelope.TypeName, envelope.Type.ToString(), versionException.ReceivedVersion.ToString(), versionException.ExpectedVersion.ToString());

                                                    // No need to try again on an older version.
                                                    tryAgain = false;
                                                }
                                            }
                                            else
                                            {
                                                // Check for exception override
                                                var @override = _backgroundJobSettings?.Overrides?.FirstOrDefault(i => i.TypeName == envelope.TypeName);
                                                // Override is matched by envelope TypeName and keyed
                                                // by the outer exception's short type name; unlike
                                                // ShouldDeleteFailbox, IsValid is not required, and
                                                // only LogLevel is applied.
                                                if (@override?.Exceptions.TryGetValue(exception.GetType().Name, out var exceptionOverride) == true)
                                                {
                                                    if (exceptionOverride.LogLevel.HasValue)
                                                    {
                                                        logLevel = exceptionOverride.LogLevel.Value;
                                                    }
                                                }

                                                // Logged at Error by default, at Warning for lock or
                                                // cancel exceptions, or at the override's level.
                                                _logger.Write(logLevel, relevantException, "Error while processing failbox envelope from topic {Topic} with type {Type} and event {Event} threw an exception.", envelope.Topic, envelope.TypeName, envelope.Type.ToString());
                                            }
                                        }
                                        else
                                        {
                                            // Check for exception override
                                            var @override = _backgroundJobSettings?.Overrides?.FirstOrDefault(i => i.TypeName == envelope.TypeName);
                                            // Same override rule as for custom exceptions, applied
                                            // to all other exception types.
                                            if (@override?.Exceptions.TryGetValue(exception.GetType().Name, out var exceptionOverride) == true)
                                            {
                                                if (exceptionOverride.LogLevel.HasValue)
                                                {
                                                    logLevel = exceptionOverride.LogLevel.Value;
                                                }
                                            }

                                            // The unwrapped exception is attached to the log
                                            // event, not the outer one.
                                            _logger.Write(logLevel, relevantException, "Unexpected error while processing failbox envelope from topic {Topic} with type {Type} and event {Event} threw an exception.", envelope.Topic, envelope.TypeName, envelope.Type.ToString());
                                        }

                                        if (tryAgain)
                                        {
                                            // Changes the in-memory failbox; the CommitAsync after
                                            // this envelope follows.
                                            failbox.SetException(exception);
                                            failbox.IncreaseTries();
                                        }
                                        else
                                        {
                                            _logger.Information("Failbox does not need to try again, will delete.");
                                            // Reached only for a version at or below the expected
                                            // one.
                                            await failboxService.RemoveFailboxAsync(failbox, cancellationToken);
                                        }
                                    }
                                }
                            }

                            // Runs for every envelope reached, removed or retried, so each outcome
                            // is committed before the next envelope is handled.
                            await failboxService.CommitAsync(cancellationToken);
                        }

                        // Counted after the whole batch, so the gauge reflects removals made in
                        // it.
                        var failboxCount = await failboxService.GetFailboxCountAsync(cancellationToken);
                        _metricsManager.Set(_currentFailboxCount, failboxCount);

                        // Example: next item due in 2 seconds gives a 5 second idle; due in 40
                        // seconds keeps 40.
                        idleTimeSpan = await failboxService.GetTimeUntilNextAsync(cancellationToken);
                        // Provide some idle period between batches.
                        if (idleTimeSpan < TimeSpan.FromSeconds(5))
                        {
                            idleTimeSpan = TimeSpan.FromSeconds(5);
                        }
                    }
                }

                // Idles if no trigger is triggered
                await _failboxIdleObject.Idle(idleTimeSpan, cancellationToken);
            }
            catch (Exception exception)
            {
                // Catches failures of the lock, batch fetch, count, timing or idle calls; the loop
                // retries on the next iteration.
                var logLevel = LogEventLevel.Error;
                // We assume that if the Subscriber is currently running locked, then it might be a Multi-App scenario unless exception is another.
                if (exception is OperationCanceledException or LockedException or BadRequestException)
                {
                    // Concurrency, so it's ok to log as warning
                    logLevel = LogEventLevel.Warning;
                }

                // Message text is just the class name; details are in the attached exception.
                _logger.Write(logLevel, exception, nameof(FailboxHostedService));
            }
        }
    }

    /// <summary>
    /// Defaults are 30 days retention and a fixed ShareLockId shared by every instance, so all of
    /// them contend for the same lock; an invalid configuration loses its overrides too.
    /// </summary>
    private static BackgroundJobSettings GetFailboxSettings(IOptions<BackgroundJobSettings>? optionsFailbox)
    {
        if (optionsFailbox == null || optionsFailbox.Value == null || !optionsFailbox.Value.IsValid())
        {
            return new BackgroundJobSettings
            {
                DeleteOlderThan = TimeSpan.FromDays(30),
                // Special id for Failbox, do not change.
                ShareLockId = Guid.Parse("07c19543-79c7-45c3-a591-b680db9ec4d2")
            };
        }

        return optionsFailbox.Value;
    }

    /// <summary>
    /// An override for the failbox type, when present and valid, fully replaces the default age
    /// limit, whether shorter or longer.
    /// </summary>
    private bool ShouldDeleteFailbox(Failbox failbox, DateTime utcNow)
    {
        var shouldDelete = false;

        // Attempt to find an override first based on topic type.
        var @override = _backgroundJobSettings.Overrides?.FirstOrDefault(i => i.TypeName == failbox.TypeName && i.IsValid());
        // Example: default 30 days, override 7 days, failbox 10 days old is deleted here, though
        // it would be kept without the override.
        if (@override != null)
        {
            _logger.Debug("A valid override setting for deletion is found for type {FailboxTypeName}, configured to delete order than: {FailboxDeleteOrderThan}.", failbox.TypeName, @override.DeleteOlderThan);

            // Strict comparison: a failbox exactly at the limit is kept for another attempt.
            if (failbox.OriginalTime < utcNow - @override.DeleteOlderThan)
            {
                shouldDelete = true;
            }
        }
        else if (failbox.OriginalTime < utcNow - _backgroundJobSettings.DeleteOlderThan)
        {
            _logger.Debug("Using default failbox settings {FailboxDeleteOrderThan}.", _backgroundJobSettings.DeleteOlderThan);

            shouldDelete = true;
        }

        // Logged once at Information, with the failbox properties pushed onto the log context by
        // the caller.
        if (shouldDelete)
        {
            _logger.Information("Failbox is marked for deletion.");
            return true;
        }

        return false;
    }
}
