namespace Weltetor.Wildcat.MessageQueue;

/// <summary>
/// Topic settings
/// </summary>
public class TopicSettings
{
    /// <summary>
    /// Number of partitions, range: 1 - 100
    /// </summary>
    public int Partitions { get; set; }

    /// <summary>
    /// config: retention.ms
    /// </summary>
    public long RetensionMilliseconds { get; set; }

    /// <summary>
    /// config: retention.bytes
    /// </summary>
    public long MaxRetensionBytes { get; set; }

    /// <summary>
    /// Version to be used for migrations
    /// </summary>
    public string Version { get; set; } = default!;  
}
