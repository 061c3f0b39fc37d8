namespace Weltetor.Wildcat.Domain.Abstractions.MessageQueue;

/// <summary>
/// How a topic is created: partitions, retention and version, with per-topic settings that
/// replace these for the topics they name.
/// </summary>
public class MessageQueueTopicSettings
{
    public string Name { get; set; } = string.Empty;

    public int Partitions { get; set; }

    public long? RetationBytes { get; set; }

    public TimeSpan? RetentionTime { get; set; }

    public Version? TopicVersion { get; set; }

    public List<MessageQueueTopicSettings>? TopicSettings { get; set; }

    /// <summary>
    /// A copy of these settings under another name.
    /// </summary>
    public MessageQueueTopicSettings CopyWithName(string name)
    {
        var copy = (MessageQueueTopicSettings)MemberwiseClone();
        copy.Name = name;
        return copy;
    }
}
