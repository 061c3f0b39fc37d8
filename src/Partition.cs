/*
 * Holds a partition number and its optional start and end offsets, which stay null until
 * SetOffsets assigns both at once.
 */
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;

namespace Weltetor.Wildcat.MessageQueue;

/// <inheritDoc/>
public class Partition : IPartition
{
    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="number">Partition number</param>
    public Partition(int number)
    {
        Start = null;
        End = null;
        Number = number;
    }

    /// <inheritdoc/>
    public long? Start { get; private set; }

    /// <inheritdoc/>
    public long? End { get; private set; }

    /// <inheritdoc/>
    public int Number { get; }

    /// <inheritdoc/>
    public void SetOffsets(long start, long end)
    {
        Start = start;
        End = end;
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        // Unset offsets print as 0, so a new partition 2 shows "Partition 2 (Start: 0 End: 0)".
        return $"Partition {Number} (Start: {Start.GetValueOrDefault()} End: {End.GetValueOrDefault()})";
    }
}
