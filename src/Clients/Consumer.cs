/*
 * Adapts the Kafka consumer to the domain IConsumer interface, translating between short topic
 * names and prefixed broker names. Callers subscribe or assign partitions first, then call Consume
 * in a loop and Commit each envelope when they are done with it. Subscription, assignment and
 * commit all go to the same inner consumer, which is created in the constructor. Each consumed
 * payload is wrapped in an Envelope together with the TopicPrefix.
 */
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Clients;
using Weltetor.Wildcat.Kafka;
using Microsoft.Extensions.Options;
using Serilog;
using Confluent.Kafka;

namespace Weltetor.Wildcat.MessageQueue.Clients;

public class Consumer : IConsumer
{
    private readonly Kafka.Clients.Consumer _consumer;
    private readonly KafkaClientSettings _kafkaClientSettings;

    public Consumer(ILogger logger, IOptions<KafkaClientSettings> kafkaClientSettings) : this(logger,

        kafkaClientSettings.Value)
    {
    }

    public Consumer(ILogger logger, KafkaClientSettings kafkaClientSettings)
    {
        _consumer = new Kafka.Clients.Consumer(kafkaClientSettings, logger);
        _kafkaClientSettings = kafkaClientSettings;
    }

    public Guid Id => _consumer.ConsumerSessionId;

    public async Task<IEnvelope?> Consume(CancellationToken cancelationToken)
    {
        MessagePayload? messagePayload = await _consumer.Consume(cancelationToken);

        // A null payload from the inner consumer is passed on as null rather than as an empty
        // envelope.
        if (messagePayload == null)
        {
            return null;
        }

        return new Envelope(_kafkaClientSettings.TopicPrefix, messagePayload);
    }

    public void SetSubscription(IEnumerable<string> topics)
    {
        // Each short name gets the prefix prepended, and ToList builds the full list before it is
        // handed to Subscribe.
        _consumer.Subscribe(topics.Select(i =>
        {
            var name = i;

            if (!string.IsNullOrEmpty(_kafkaClientSettings.TopicPrefix))
            {
                name = _kafkaClientSettings.TopicPrefix + name;
            }

            return name;
        }).ToList());
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public void SetAssign(IReadOnlyCollection<AssignPartition> partitions)
    {
        // Each entry is resolved to a concrete offset. Latest and Oldest query the broker for
        // watermarks, once per partition, and these calls block while ToList runs the projection.
        var result = partitions.Select(i =>
        {
            var name = i.Topic;

            if (!string.IsNullOrEmpty(_kafkaClientSettings.TopicPrefix))
            {
                name = _kafkaClientSettings.TopicPrefix + name;
            }

            if (i.AssignType == AssignPositionType.Set)
            {
                return new Kafka.Dtos.TopicPartitionOffset(name, i.Partition, i.Position);
            }
            else if (i.AssignType == AssignPositionType.Latest)
            {
                (long lowOffset, long highOffset) = _consumer.GetOffsets(name, i.Partition,
                    _kafkaClientSettings.Timeout ?? TimeSpan.FromSeconds(20));
                // Latest starts at the high watermark, so only messages written after the
                // assignment are read.
                return new Kafka.Dtos.TopicPartitionOffset(name, i.Partition, highOffset);
            }
            else if (i.AssignType == AssignPositionType.Oldest)
            {
                (long lowOffset, long highOffset) = _consumer.GetOffsets(name, i.Partition,
                    _kafkaClientSettings.Timeout ?? TimeSpan.FromSeconds(20));
                return new Kafka.Dtos.TopicPartitionOffset(name, i.Partition, lowOffset);
            }

            // Any other assign type gets offset 0, marked as SpecialOffset.Invalid.
            return new Kafka.Dtos.TopicPartitionOffset(name, i.Partition, 0, SpecialOffset.Invalid);
        }).ToList();

        _consumer.SetAssignment(result);
    }

    public void Commit(IEnvelope envelope)
    {
        // When auto-commit is on, manual commits are skipped entirely.
        if (_kafkaClientSettings.EnableAutoCommit)
        {
            return;
        }

        MessagePayloadMeta? metaData = envelope.GetPayload()?.Metadata;

        // Commits only when the envelope carries metadata and its topic appears in
        // SubscribedTopics; otherwise the call does nothing.
        if (metaData != null && _consumer.SubscribedTopics.Any(i => i == metaData.Topic))
        {
            _consumer.Commit(metaData);
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _consumer?.Dispose();
        }
    }
}
