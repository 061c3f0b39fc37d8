using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;

namespace Weltetor.Wildcat.MessageQueue;

/// <summary>
/// Represents a kafka topic
/// </summary>
public class Topic : ITopic
{
    /// <summary>
    /// Ctor.
    /// </summary>
    /// <param name="name">Name of topic</param>
    /// <param name="partitions">Current partitions</param>
    public Topic(string name, IReadOnlyCollection<IPartition> partitions)
    {
        Name = name;
        // The collection is kept by reference, so later changes to the caller's collection show up
        // here.
        Partitions = partitions;
    }

    /// <inheritdoc/>
    public string Name { get; }

    /// <inheritdoc/>
    public IReadOnlyCollection<IPartition> Partitions { get; }

    /// <inheritdoc/>
    public override string ToString()
    {
        // Shows the partition count, e.g. "orders (3)".
        return $"{Name} ({Partitions.Count})";
    }
}
