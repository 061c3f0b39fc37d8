/*
 * Produces string messages through a Confluent producer with keyless messages and UTF-8 headers.
 * EnqueueBatch drains a batch and produces each payload without waiting. Each delivery report
 * writes the partition and offset back into the payload's metadata and runs the batch's OnDelivery
 * callback. It then completes one entry of a BatchResult, so a caller can await WaitForCompletion
 * for all deliveries of the batch. Dispose flushes the messages still waiting before it closes the
 * client.
 */
using System.Text;
using Confluent.Kafka;
using Serilog;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.Metrics;

namespace Weltetor.Wildcat.Kafka.Clients;

/// <summary>
/// A producer over a Confluent producer: produces the payloads of a batch and reports each
/// delivery to the batch.
/// </summary>
public class Producer : IDisposable
{
    private readonly IProducer<Null, string> _producer;
    private readonly IKafkaClientSettings _settings;
    private readonly ILogger _logger;

    public Producer(IKafkaClientSettings settings, ILogger logger, Guid producerId, IMetricsManager metricsManager)
    {
        _settings = settings;
        _logger = logger;
        ProducerId = producerId;
        // A MaxProducerQueue of 0 or below leaves the client's own default queue size.
        var config = KafkaConfig.Apply(new ProducerConfig
        {
            Acks = settings.Acknowledgements,
            MessageSendMaxRetries = settings.MessageSendMaxRetries,
            Partitioner = settings.Partitioner,
            QueueBufferingMaxMessages = settings.MaxProducerQueue > 0 ? settings.MaxProducerQueue : null
        }, settings);
        _producer = new ProducerBuilder<Null, string>(config)
            .SetLogHandler((_, message) => _logger.Debug("Kafka producer: {Facility} {Message}", message.Facility, message.Message))
            .SetErrorHandler((_, error) => _logger.Warning("Kafka producer error: {Reason}", error.Reason))
            .Build();
    }

    public Guid ProducerId { get; }

    /// <summary>
    /// Produces every payload the batch gives until it gives null; null when there was none.
    /// </summary>
    public async Task<IMessageQueueResult?> EnqueueBatch(IMessageQueueBatch batch, CancellationToken cancellationToken)
    {
        var result = new BatchResult();
        // The loop pulls payloads until Dequeue returns null, then returns without waiting for any
        // delivery.
        while (await batch.Dequeue(cancellationToken) is { } payload)
        {
            var message = new Message<Null, string> { Value = payload.Value, Headers = new Headers() };
            foreach (var header in payload.Headers)
            {
                // Header values are sent as UTF-8 bytes.
                message.Headers.Add(header.Key, Encoding.UTF8.GetBytes(header.Value));
            }

            // The delivery slot is added before Produce, so the result counts this message even if
            // its report comes back at once.
            var delivery = result.Add();
            _producer.Produce(payload.Metadata?.Topic, message, report =>
            {
                Exception? error = report.Error.IsError ? new KafkaException(report.Error) : null;
                if (error == null && payload.Metadata != null)
                {
                    // Partition and offset are written back only on success.
                    payload.Metadata.Partition = report.Partition.Value;
                    payload.Metadata.Offset = report.Offset.Value;
                }

                // The status is mapped by its numeric value, so both enums must keep the same
                // numbering.
                var status = (MessageQueueDeliveryStatus)(int)report.Status;
                var onDelivery = batch.OnDelivery?.Invoke(status, payload, error, cancellationToken) ?? Task.CompletedTask;
                // The slot completes only after OnDelivery finishes, and it carries the broker's
                // error, not any error from the callback.
                onDelivery.ContinueWith(_ => delivery.SetResult(error), TaskScheduler.Default);
            });
        }

        // An empty batch yields null rather than an empty result.
        return result.Count == 0 ? null : result;
    }

    public void Dispose()
    {
        // Pending deliveries get up to the settings timeout to finish before the client closes.
        _producer.Flush(KafkaConfig.GetTimeout(_settings));
        _producer.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Complete when every delivery report of the batch has come.
    /// </summary>
    private sealed class BatchResult : IMessageQueueResult
    {
        private readonly List<TaskCompletionSource<Exception?>> _deliveries = new();

        public int Count => _deliveries.Count;

        public TaskCompletionSource<Exception?> Add()
        {
            // Continuations run asynchronously, so the waiting code does not run on the client's
            // delivery-report thread.
            var delivery = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
            _deliveries.Add(delivery);
            return delivery;
        }

        public async Task WaitForCompletion(CancellationToken cancellationToken)
        {
            // Cancellation stops only the wait, not the deliveries. The first error in produce
            // order is rethrown.
            var errors = await Task.WhenAll(_deliveries.Select(i => i.Task)).WaitAsync(cancellationToken);
            if (errors.FirstOrDefault(i => i != null) is { } error)
            {
                throw error;
            }
        }
    }
}
