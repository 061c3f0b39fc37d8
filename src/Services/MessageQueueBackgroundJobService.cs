/*
 * Marks envelope types for background processing and runs those envelopes as background jobs. The
 * marks live in a cache hash named "ConsumerBackgroundTypes", keyed by type name, where each value
 * is either "*" (no expiry) or a round-trip timestamp until which the mark holds. BlockType and
 * BlockTypeUntil write entries, and CheckIsBackground reads them, deleting any it finds expired or
 * unparseable. AddBackgroundJob builds a job context from the envelope and enqueues
 * BackgroundMessageQueueConsumer. That method rebuilds the envelope in a fresh DI scope, sets up
 * correlation, logging and culture, and hands the envelope to the scoped consumer service.
 */
using System.ComponentModel;
using System.Globalization;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Services;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;
using Weltetor.Wildcat.Domain.Abstractions.Services.Threads;
using Weltetor.Wildcat.Kafka;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Context;

namespace Weltetor.Wildcat.MessageQueue.Services;

public class MessageQueueBackgroundJobService
{
    private readonly ICacheDatabase _cacheDatabase;
    private readonly IServiceProvider _serviceProvider;
    private readonly IBackgroundWorker _backgroundWorker;
    private readonly IMessageQueueConsumerService _messageQueueConsumerService;
    private readonly KafkaClientSettings _kafkaClientSettings;
    private readonly ILogger _logger;

    public MessageQueueBackgroundJobService(
        ICacheDatabase cacheDatabase,
        IServiceProvider serviceProvider,
        IOptions<KafkaClientSettings> kafkaClientSettings,
        IBackgroundWorker backgroundWorker,
        IMessageQueueConsumerService messageQueueConsumerService,
        ILogger logger)
    {
        _cacheDatabase = cacheDatabase;
        _serviceProvider = serviceProvider;
        _backgroundWorker = backgroundWorker;
        _messageQueueConsumerService = messageQueueConsumerService;
        _kafkaClientSettings = kafkaClientSettings.Value;
        _logger = logger;
    }

    /// <summary>
    /// Returns true only for "*" or a timestamp still ahead of UtcNow. For example, a value written
    /// as now plus five minutes gives true until then; the first check after that moment deletes
    /// the entry and gives false.
    /// </summary>
    public virtual async Task<bool> CheckIsBackground(IEnvelope envelope, CancellationToken cancellationToken)
    {
        // With no cache or provider, a type is never reported as background.
        if (_serviceProvider is null || _cacheDatabase is null)
            return false;

        _logger.Debug("Checking if type {TypeName} is in ConsumerBackgroundTypes", envelope.TypeName);
        var types = await _cacheDatabase.HashSetAsync(
            "ConsumerBackgroundTypes",
            cancellationToken: cancellationToken);
        var value = await types.GetAsync(envelope.TypeName, cancellationToken);
        if (string.IsNullOrEmpty(value))
            return false;
        if (value == "*")
            return true;

        // AssumeUniversal reads a timestamp without an offset as UTC, and AdjustToUniversal
        // converts one with an offset to UTC, so the comparison with UtcNow is like for like.
        if (DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsedDateTime) && DateTime.UtcNow < parsedDateTime)
            return true;

        // Reached for expired timestamps and for values that fail to parse; removing the entry
        // stops stale types from staying in the hash.
        await types.RemoveAsync(envelope.TypeName, cancellationToken);
        return false;
    }

    public virtual async Task BlockType(string type, CancellationToken cancellationToken)
    {
        if (_serviceProvider is null || _cacheDatabase is null)
            return;

        _logger.Debug("Blocking type {Type} in ConsumerBackgroundTypes", type);
        var types = await _cacheDatabase.HashSetAsync(
            "ConsumerBackgroundTypes",
            cancellationToken: cancellationToken);
        // The expiry is now plus MessageQueueConsumerHostedService.ConsumerBlockType, written in
        // the "O" format that CheckIsBackground parses back.
        await types.SetAsync(
            type,
            (DateTime.UtcNow + MessageQueueConsumerHostedService.ConsumerBlockType).ToString("O"),
            true,
            cancellationToken);
    }

    public virtual async Task BlockTypeUntil(string type, DateTime? dateTime, CancellationToken cancellationToken)
    {
        if (_serviceProvider is null || _cacheDatabase is null)
            return;

        _logger.Debug(
            "Blocking type {Type} in ConsumerBackgroundTypes until {DateTime}",
            type,
            dateTime);
        var types = await _cacheDatabase.HashSetAsync(
            "ConsumerBackgroundTypes",
            cancellationToken: cancellationToken);
        // A null date stores "*", which CheckIsBackground treats as never expiring.
        if (!dateTime.HasValue)
            await types.SetAsync(type, "*", true, cancellationToken);
        else
            await types.SetAsync(type, dateTime.Value.ToString("O"), true, cancellationToken);
    }

    [DisplayName("Message Queue Consumer")]
    public async Task BackgroundMessageQueueConsumer(
        IMessageConsumeJobContext consumeJobContext,
        CancellationToken cancellationToken)
    {
        // A new scope gives each job its own scoped instances of the correlation, consumer,
        // language and logger services, which are disposed when the method returns.
        using var scope = _serviceProvider.CreateScope();
        var xCorrelationIdProvider =
            scope.ServiceProvider.GetService<IXCorrelationIdProvider>();
        var messageQueueConsumerService =
            scope.ServiceProvider.GetService<IMessageQueueConsumerService>();
        var threadLanguageService =
            scope.ServiceProvider.GetService<IThreadLanguageService>();
        var logger = scope.ServiceProvider.GetService<ILogger>();

        // The correlation id is set before the envelope is handled, so later calls in the scope
        // can read it.
        if (consumeJobContext.CorrelationId.HasValue)
            xCorrelationIdProvider.SetCorrelationId(
                consumeJobContext.CorrelationId.Value);

        var envelope =
            consumeJobContext.GetEnvelope(_kafkaClientSettings.TopicPrefix);

        // Each pushed property stays on every log event in this async flow until its using
        // variable is disposed at method exit.
        using var isBackgroundJobProp = LogContext.PushProperty(
            "IsBackgroundJob",
            true);
        using var xCorrelationIdProp = LogContext.PushProperty(
            "XCorrelationId",
            consumeJobContext.CorrelationId);
        using var envelopeTopicProp =
            LogContext.PushProperty("EnvelopeTopic", envelope.Topic);
        using var envelopeTypeProp = LogContext.PushProperty(
            "EnvelopeType",
            envelope.Type);
        using var envelopeTypeStringProp =
            LogContext.PushProperty("EnvelopeEvent", envelope.Type.ToString());
        using var envelopeVersionProp = LogContext.PushProperty(
            "EnvelopeVersion",
            envelope.Version?.ToString());
        using var envelopeOriginalTimeProp =
            LogContext.PushProperty(
                "EnvelopeOriginalTime",
                envelope.OriginalTime);

        // The envelope's culture is applied before Handle runs, so culture-sensitive work inside
        // the handler uses it.
        threadLanguageService.SetThreadLanguage(envelope.Culture);

        var stopwatch = new System.Diagnostics.Stopwatch();
        stopwatch.Start();
        // A false result only logs a warning and returns without throwing, so the job ends
        // normally and the elapsed time is not logged.
        if (!await messageQueueConsumerService.Handle(envelope, cancellationToken))
        {
            logger.Warning(
                "Envelope from topic {EnvelopeTopic} with type {EnvelopeType} and event {EnvelopeEvent} and version {EnvelopeVersion} was not handled",
                envelope.Topic,
                envelope.TypeName,
                envelope.Type.ToString(),
                envelope.Version?.ToString()
            );
            return;
        }

        // The level check skips building the ToString arguments when Information is disabled.
        if (logger.IsEnabled(Serilog.Events.LogEventLevel.Information))
            logger.Information(
                "Consumed message from topic {EnvelopeTopic} with type {EnvelopeType} and event {EnvelopeEvent} and version {EnvelopeVersion} in {Elapsed}",
                envelope.Topic,
                envelope.TypeName,
                envelope.Type.ToString(),
                envelope.Version?.ToString(),
                stopwatch.Elapsed);
    }

    /// <summary>
    /// The job context is built now from the envelope, and the job receives that context rather
    /// than the envelope. The caller's cancellation token is captured into the job. A completed
    /// task is returned because enqueueing here is synchronous.
    /// </summary>
    public virtual Task AddBackgroundJob(
        IEnvelope envelope,
        CancellationToken cancellationToken)
    {
        var consumeJobContext =
            _messageQueueConsumerService.BuildMessageConsumeJobContext(envelope);
        _backgroundWorker.Enqueue(() =>
            BackgroundMessageQueueConsumer(
                consumeJobContext,
                cancellationToken));
        return Task.CompletedTask;
    }
}
