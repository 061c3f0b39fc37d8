namespace Weltetor.Wildcat.Domain.Abstractions.MessageQueue;

/// <summary>
/// A partition of a topic (without prefix) to read, and where to start.
/// </summary>
public class AssignPartition(string topic, int partition, AssignPositionType assignType, long position = 0)
{
    public string Topic { get; } = topic;

    public int Partition { get; } = partition;

    /// <summary>
    /// The offset to start at when AssignType is Set.
    /// </summary>
    public long Position { get; } = position;

    public AssignPositionType AssignType { get; } = assignType;
}
