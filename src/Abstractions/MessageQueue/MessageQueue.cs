using System.Globalization;
using System.Threading.Channels;
using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Clients;
using Weltetor.Wildcat.MessageQueue.Services.Context;

namespace Weltetor.Wildcat.Domain.Abstractions.MessageQueue;

/// <summary>
/// The outcome of a produced batch.
/// </summary>
public interface IMessageQueueResult
{
    /// <summary>
    /// Waits until every message of the batch has its delivery report; throws if one failed.
    /// </summary>
    Task WaitForCompletion(CancellationToken cancellationToken);
}

/// <summary>
/// Collects envelopes and sends them together.
/// </summary>
public interface IMessageBox
{
    Task<IMessageQueueResult?> Send(CancellationToken cancellationToken);

    IEnvelope PostMessage(string topic, EventTypes eventType, IReadOnlyCollection<IMessageQueueDto> data,
        CultureInfo? culture = null, DateTime? originalTime = null);
}

/// <summary>
/// A batch of payloads that a producer takes one by one.
/// </summary>
public interface IMessageQueueBatch
{
    Task<long> GetCount(CancellationToken cancellationToken);

    /// <summary>
    /// The next payload, or null when the batch is empty.
    /// </summary>
    Task<MessagePayload?> Dequeue(CancellationToken cancellationToken);

    Func<MessageQueueDeliveryStatus, MessagePayload, Exception?, CancellationToken, Task>? OnDelivery { get; }
}

public interface IMessageQueueFactory
{
    IProducer GetPooledProducer();

    IAdmin CreateNewAdmin();

    IConsumer CreateNewConsumer();

    IProducer CreateNewProducer();
}

public interface ITopic
{
    string Name { get; }

    IReadOnlyCollection<IPartition> Partitions { get; }
}

public interface IPartition
{
    long? Start { get; }

    long? End { get; }

    int Number { get; }

    void SetOffsets(long start, long end);
}

/// <summary>
/// One step of the topic migrations.
/// </summary>
public interface IQueueMigration
{
    string Name { get; }

    /// <summary>
    /// True for the steps that run under the shared migration lock, before the data steps.
    /// </summary>
    bool RequireLock { get; }

    int Order { get; }

    IDisposable? ToDisposeWhenDone { get; }

    /// <summary>
    /// Runs the step; the result is recorded in the history, null records nothing.
    /// </summary>
    Task<QueueMigrationMetadata?> ExecuteAsync(MessageQueueTopicSettings messageQueueTopicSettings,
        QueueMigrationMetadata? previousData, IMessageBox messageBox, IAdmin admin, CancellationToken cancellationToken);
}

/// <summary>
/// A consumed envelope handed on as a background job.
/// </summary>
public interface IMessageConsumeJobContext : IBackgroundJobInfo
{
    Guid? CorrelationId { get; }

    IEnvelope GetEnvelope(string topicPrefix);
}

/// <summary>
/// The state of one consumer: its topics, its thread, its channel of work and its workers.
/// </summary>
public interface IMessageQueueConsumerContext : IDisposable
{
    IReadOnlyCollection<AssignPartition> ConsumeTopics { get; }

    CancellationToken CancellationToken { get; }

    Thread ConsumerThread { get; }

    long CurrentTasks { get; }

    long MaxTasks { get; }

    Channel<ConsumeJobContext> GetChannel();

    void SetMaxConcurrentTasks(long maxTasks);
}
