using System.Text;
using Confluent.Kafka;
using Serilog;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;

namespace Weltetor.Wildcat.Kafka.Clients;

/// <summary>
/// A consumer over a Confluent consumer, giving each message as a MessagePayload.
/// </summary>
public class Consumer : IDisposable
{
    private readonly IConsumer<Ignore, string> _consumer;
    private readonly IKafkaClientSettings _settings;
    private readonly ILogger _logger;

    public Consumer(IKafkaClientSettings settings, ILogger logger)
    {
        _settings = settings;
        _logger = logger;
        var config = KafkaConfig.Apply(new ConsumerConfig
        {
            GroupId = settings.GroupId,
            EnableAutoCommit = settings.EnableAutoCommit,
            AutoOffsetReset = settings.AutoOffsetReset,
            EnablePartitionEof = settings.EnablePartitionEof
        }, settings);
        _consumer = new ConsumerBuilder<Ignore, string>(config)
            .SetLogHandler((_, message) => _logger.Debug("Kafka consumer: {Facility} {Message}", message.Facility, message.Message))
            .SetErrorHandler((_, error) => _logger.Warning("Kafka consumer error: {Reason}", error.Reason))
            .Build();
    }

    public Guid ConsumerSessionId { get; } = Guid.NewGuid();

    /// <summary>
    /// The topics subscribed to, as named on the broker.
    /// </summary>
    public List<string> SubscribedTopics => _consumer.Subscription;

    /// <summary>
    /// The next message, or null at the end of a partition or when none comes within the block
    /// time (MaxConsumerBlockMs, else the timeout).
    /// </summary>
    public Task<MessagePayload?> Consume(CancellationToken cancellationToken)
    {
        var blockTime = _settings.MaxConsumerBlockMs > 0
            ? TimeSpan.FromMilliseconds(_settings.MaxConsumerBlockMs)
            : KafkaConfig.GetTimeout(_settings);
        var deadline = DateTime.UtcNow + blockTime;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                return Task.FromResult<MessagePayload?>(null);
            }

            // Short polls, so that a cancellation is seen soon.
            var result = _consumer.Consume(remaining < TimeSpan.FromMilliseconds(100) ? remaining : TimeSpan.FromMilliseconds(100));
            if (result == null)
            {
                continue;
            }

            if (result.IsPartitionEOF)
            {
                return Task.FromResult<MessagePayload?>(null);
            }

            return Task.FromResult<MessagePayload?>(new MessagePayload
            {
                Metadata = new MessagePayloadMeta { Topic = result.Topic, Partition = result.Partition.Value, Offset = result.Offset.Value },
                Headers = (result.Message.Headers ?? new Headers())
                    .GroupBy(i => i.Key)
                    .ToDictionary(i => i.Key, i => Encoding.UTF8.GetString(i.Last().GetValueBytes())),
                Value = result.Message.Value ?? string.Empty
            });
        }
    }

    public void Subscribe(IEnumerable<string> topics)
    {
        _consumer.Subscribe(topics);
    }

    /// <summary>
    /// The low and high watermark offsets of the partition.
    /// </summary>
    public (long, long) GetOffsets(string topic, int partition, TimeSpan timeout)
    {
        var offsets = _consumer.QueryWatermarkOffsets(new TopicPartition(topic, partition), timeout);
        return (offsets.Low.Value, offsets.High.Value);
    }

    public void SetAssignment(IEnumerable<ITopicPartitionOffset> partitions)
    {
        _consumer.Assign(partitions.Select(i => new Confluent.Kafka.TopicPartitionOffset(i.Topic, i.Partition, i.SpecialOffset switch
        {
            SpecialOffset.Beginning => Offset.Beginning,
            SpecialOffset.End => Offset.End,
            _ => new Offset(i.Offset)
        })));
    }

    /// <summary>
    /// Commits the message as read: the group goes on after it.
    /// </summary>
    public void Commit(MessagePayloadMeta metadata)
    {
        _consumer.Commit(new[]
        {
            new Confluent.Kafka.TopicPartitionOffset(metadata.Topic, metadata.Partition, metadata.Offset + 1)
        });
    }

    public void Dispose()
    {
        try
        {
            // Leaves the group at once, rather than when the session times out.
            _consumer.Close();
        }
        catch (KafkaException e)
        {
            _logger.Warning(e, "Closing the Kafka consumer failed");
        }

        _consumer.Dispose();
        GC.SuppressFinalize(this);
    }
}
