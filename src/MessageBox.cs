/*
 * Collects envelopes in a thread-safe queue through PostMessage and, on Send, passes the box
 * itself to a pooled producer's Produce call, with Dequeue and GetCount reading that same queue.
 * Send returns null without producing when nothing is queued, when settings are absent or
 * disabled, or when cancellation is seen while waiting for the settings to become ready.
 */
using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Microsoft.Extensions.Options;
using Serilog;
using System.Collections.Concurrent;
using System.Globalization;

namespace Weltetor.Wildcat.MessageQueue;

/// <summary>
/// Kafka message box.
/// </summary>
public class MessageBox : IMessageBox, IMessageQueueBatch
{
    /// <summary>
    /// Delivery status callback.
    /// </summary>
    public Func<MessageQueueDeliveryStatus, MessagePayload, Exception?, CancellationToken, Task>? OnDelivery { get; protected set; }

    /// <summary>
    /// From injection
    /// </summary>
    protected readonly IMessageQueueFactory _messageQueueFactory;

    /// <summary>
    /// From injection
    /// </summary>
    protected readonly IXCorrelationIdProvider _xCorrelationIdProvider;

    /// <summary>
    /// From injection
    /// </summary>
    protected readonly KafkaClientSettings _kafkaClientSettings;

    /// <summary>
    /// From injection
    /// </summary>
    protected readonly ILogger _logger;

    /// <summary>
    /// Envelopes
    /// </summary>
    protected ConcurrentQueue<IEnvelope> _envelopes;

    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="messageQueueFactory">Queue factory</param>
    /// <param name="xcorrelation">X-CorrelationId provider</param>
    /// <param name="options">Options for queue settings</param>
    /// <param name="logger">Logging</param>
    public MessageBox(
        IMessageQueueFactory messageQueueFactory,
        IXCorrelationIdProvider xcorrelation,
        IOptions<KafkaClientSettings> options,
        ILogger logger)
    {
        _messageQueueFactory = messageQueueFactory;
        _xCorrelationIdProvider = xcorrelation;
        // The null-conditional leaves settings null when no options are given, which Send checks
        // for before producing.
        _kafkaClientSettings = options?.Value!;
        _logger = logger;
        _envelopes = new ConcurrentQueue<IEnvelope>();
    }

    /// <summary>
    /// Ctor.
    /// </summary>
    protected MessageBox()
    {
    }

    /// <inheritdoc/>
    public virtual async Task<IMessageQueueResult?> Send(CancellationToken cancellationToken)
    {
        if (_envelopes.IsEmpty)
            return null;

        // A settings object with no non-empty bootstrap server counts as disabled, so queued
        // envelopes stay queued.
        if (_kafkaClientSettings == null || !_kafkaClientSettings.GetIsEnabled())        
        {
            _logger.Warning("Kafka settings missing or disabled, skipping producing.");
            return null;
        }

        int retries = 0;
        while (!_kafkaClientSettings.GetIsReady())
        {
            if (cancellationToken.IsCancellationRequested)
                return null;

            // A batch holding any envelope for the "meta_migrations" topic stops waiting and is
            // produced before the ready flag is set.
            if (_envelopes.Any(i => string.Equals(i.Topic, "meta_migrations")))
                break;

            retries++;
            // Backoff grows by 100 ms per try and is capped at 3000 ms: try 1 waits 100 ms, try 10
            // waits 1000 ms, try 30 and later wait 3000 ms. A cancellation during the delay throws
            // instead of returning null.
            await Task.Delay(Math.Min(retries * 100, 3000), cancellationToken);

            // Nothing is logged for the first ten tries, then a warning through try 25 and an
            // error from try 26 on.
            if (retries > 10)
            {
                var logLevel = Serilog.Events.LogEventLevel.Warning;
                if (retries > 25)
                    logLevel = Serilog.Events.LogEventLevel.Error;

                _logger.Write(logLevel, "Cannot produce on message queue, Migrations is not done. Try {Retries}", retries);
            }
        }

        var producer = _messageQueueFactory.GetPooledProducer();
        return await producer.Produce(this, cancellationToken);
    }

    /// <inheritdoc/>
    public virtual IEnvelope PostMessage(string topic, EventTypes eventType, IReadOnlyCollection<IMessageQueueDto> data, CultureInfo? culture = null, DateTime? originalTime = null)
    {
        // When the provider is absent or has no id, each call gets a new Guid.
        var correlationId = _xCorrelationIdProvider?.CorrelationId ?? Guid.NewGuid();
        // The topic prefix is read from a pooled producer when posting, and the time defaults to
        // the current UTC time.
        var envelope = new Envelope(
            topic,
            _messageQueueFactory.GetPooledProducer().TopicPrefix,
            eventType,
            data,
            culture,
            correlationId,
            originalTime ?? DateTime.UtcNow            
            );

        _envelopes.Enqueue(envelope);
        return envelope;
    }

    /// <inheritdoc/>
    public virtual Task<long> GetCount(CancellationToken cancellationToken)
    {
        return Task.FromResult((long)_envelopes.Count);
    }

    /// <inheritdoc/>
    public virtual Task<MessagePayload?> Dequeue(CancellationToken cancellationToken)
    {
        // The loop retries because another thread can empty the queue between the IsEmpty check
        // and TryDequeue.
        while (!_envelopes.IsEmpty)
        {
            if (_envelopes.TryDequeue(out var e))
            {
                // An envelope without a payload gives null here, so a null result does not always
                // mean the queue was empty.
                return Task.FromResult(e.GetPayload());
            }
        }

        return Task.FromResult(null as MessagePayload);
    }
}
