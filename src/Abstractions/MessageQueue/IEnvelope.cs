using System.Globalization;

namespace Weltetor.Wildcat.Domain.Abstractions.MessageQueue;

/// <summary>
/// A message of the queue: its data with what is known about it.
/// </summary>
public interface IEnvelope
{
    Guid Id { get; }

    /// <summary>
    /// The topic without prefix.
    /// </summary>
    string Topic { get; }

    /// <summary>
    /// The type name of the data.
    /// </summary>
    string TypeName { get; }

    EventTypes Type { get; }

    Version? Version { get; }

    DateTime OriginalTime { get; }

    Guid? XCorrelationId { get; }

    CultureInfo? Culture { get; }

    MessagePayload? GetPayload();

    IReadOnlyCollection<T> GetData<T>();

    string ToJson();
}
