/*
 * Contracts for broker clients: an admin for topics, their partitions and config; a consumer that
 * reads envelopes from subscribed or assigned partitions and commits them; and a producer that
 * sends batches.
 */
namespace Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Clients;

/// <summary>
/// Topic administration; names are without prefix.
/// </summary>
public interface IAdmin : IDisposable
{
    Task CreateTopic(MessageQueueTopicSettings messageQueueTopicSettings);

    Task DeleteTopic(string topicName);

    Task<Dictionary<string, string>> GetTopicConfig(string topic);

    Task<IReadOnlyCollection<ITopic>> GetTopics(bool includeOffsets);

    Task SetPartitions(string topicName, int partitions);

    Task SetTopicConfig(string topicName, string config, string value);
}

public interface IConsumer : IDisposable
{
    Guid Id { get; }

    /// <summary>
    /// The next envelope, or null when nothing more is there for now.
    /// </summary>
    Task<IEnvelope?> Consume(CancellationToken cancelationToken);

    void SetSubscription(IEnumerable<string> topics);

    /// <summary>
    /// Reads the given partitions, each starting where its AssignType and Position say.
    /// </summary>
    void SetAssign(IReadOnlyCollection<AssignPartition> partitions);

    void Commit(IEnvelope envelope);
}

public interface IProducer : IDisposable
{
    Guid ProducerId { get; }

    /// <summary>
    /// Put before topic names on the broker; an envelope rebuilt from a payload takes it off again.
    /// </summary>
    string TopicPrefix { get; }

    Guid LockId { get; }

    /// <summary>
    /// The result is nullable, so callers check it before calling WaitForCompletion.
    /// </summary>
    Task<IMessageQueueResult?> Produce(IMessageQueueBatch? envelopeBatch, CancellationToken cancellationToken);
}
