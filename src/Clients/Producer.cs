/*
 * Wraps the Kafka producer behind IProducer and tags it with a producer id that also serves as its
 * lock id. Produce checks that Kafka is enabled and forwards the whole batch to the inner
 * producer. The inner producer is created once in the constructor and disposed with this object.
 */
using Weltetor.Wildcat.Domain.Abstractions.Metrics;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Clients;
using Weltetor.Wildcat.Kafka;
using Microsoft.Extensions.Options;
using Serilog;

namespace Weltetor.Wildcat.MessageQueue.Clients;

public class Producer : IProducer
{
    private readonly ILogger _logger;
    private readonly KafkaClientSettings _settings;
    private Kafka.Clients.Producer _producer;

    /// <summary>
    /// The options overload takes the producer id from the settings; the other overload lets the
    /// caller supply it.
    /// </summary>
    public Producer(ILogger logger, IOptions<KafkaClientSettings> kafkaClientSettings, IMetricsManager metricsManager) :
        this(logger, kafkaClientSettings.Value, kafkaClientSettings.Value.ProducerId, metricsManager)
    {
    }

    public Producer(ILogger logger, KafkaClientSettings kafkaClientSettings, Guid producerId,
        IMetricsManager metricsManager)
    {
        _logger = logger;
        _settings = kafkaClientSettings;
        ProducerId = producerId;
        TopicPrefix = kafkaClientSettings.TopicPrefix;

        _producer = new Kafka.Clients.Producer(_settings, _logger, ProducerId, metricsManager);
    }

    public Guid ProducerId { get; }

    public string TopicPrefix { get; }

    public Guid LockId => ProducerId;

    /// <summary>
    /// A null batch returns null before the enabled check. When Kafka is disabled,
    /// InvalidOperationException is thrown without any broker call.
    /// </summary>
    public async Task<IMessageQueueResult?> Produce(IMessageQueueBatch? envelopeBatch, CancellationToken cancellationToken)
    {
        if (envelopeBatch == null)
        {
            return null;
        }

        if (!_settings.GetIsEnabled())
        {
            throw new InvalidOperationException("Kafka is disabled.");
        }

        try

        {
            return await _producer.EnqueueBatch(envelopeBatch, cancellationToken);
        }
        catch (Exception e) when (e is TaskCanceledException || e is OperationCanceledException)
        {
            // Cancellation is logged as a warning and returned as a null result instead of an
            // exception. Any other error is logged as fatal and rethrown unchanged.
            _logger?.Warning(e, "Producer was cancelled");
            return null;
        }
        catch (Exception e)
        {
            _logger?.Fatal(e, "Producer threw exception");
            throw;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _producer?.Dispose();
        }
    }
}
