using Weltetor.Wildcat.Domain.Abstractions.Dtos;

namespace Weltetor.Wildcat.Domain.Abstractions.MessageQueue;

/// <summary>
/// A record of the migration history: which migration ran, at which version, when and how long.
/// </summary>
public class QueueMigrationMetadata : IMessageQueueDto
{
    public QueueMigrationMetadata()
    {
    }

    public QueueMigrationMetadata(Version? version)
    {
        Version = version;
    }

    public Version? Version { get; set; }

    public string MigrationName { get; set; } = string.Empty;

    public DateTime StartTimestampUtc { get; set; }

    public TimeSpan TimeTaken { get; set; }

    public Dictionary<string, object> Data { get; set; } = new();
}
