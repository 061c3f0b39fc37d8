using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Clients;
using Weltetor.Wildcat.MessageQueue.MessageQueueMigrations;

namespace Weltetor.Wildcat.Backend.MessageQueue;

/// <summary>
/// Creates one configured topic, or recreates it when its version has risen, under the shared
/// migration lock.
/// </summary>
public class TopicMigration(string topic) : BaseMigration, IQueueMigration
{
    public string Name => $"Topic_{topic}";

    public bool RequireLock => true;

    public int Order => 0;

    public async Task<QueueMigrationMetadata?> ExecuteAsync(MessageQueueTopicSettings messageQueueTopicSettings,
        QueueMigrationMetadata? previousData, IMessageBox messageBox, IAdmin admin, CancellationToken cancellationToken)
    {
        return await CreateTopic(topic, messageQueueTopicSettings, previousData!, admin);
    }
}
