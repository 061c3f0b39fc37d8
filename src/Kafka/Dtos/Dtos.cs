/*
 * Plain immutable values for Kafka positions and cluster metadata, filled once by their
 * constructors.
 */
namespace Weltetor.Wildcat.Kafka.Dtos;

public class TopicPartitionOffset(string topic, int partition, long offset, SpecialOffset specialOffset = SpecialOffset.Invalid)
    : ITopicPartitionOffset
{
    public string Topic { get; } = topic;

    public int Partition { get; } = partition;

    public long Offset { get; } = offset;

    /// <summary>
    /// Invalid unless a special position is given.
    /// </summary>
    public SpecialOffset SpecialOffset { get; } = specialOffset;
}

/// <summary>
/// The topics of the cluster, as its metadata lists them.
/// </summary>
public class ClusterMetadata(IReadOnlyCollection<TopicInfo> topics)
{
    public IReadOnlyCollection<TopicInfo> Topics { get; } = topics;
}

public class TopicInfo(string name, IReadOnlyCollection<PartitionInfo> partitions)
{
    public string Name { get; } = name;

    public IReadOnlyCollection<PartitionInfo> Partitions { get; } = partitions;
}

public class PartitionInfo(int partitionId)
{
    public int PartitionId { get; } = partitionId;
}
