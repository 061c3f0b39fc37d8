namespace Weltetor.Wildcat.Domain.Abstractions.MessageQueue;

/// <summary>
/// A message as it goes over the queue: headers, the data as JSON, and where it is stored.
/// </summary>
public class MessagePayload
{
    public MessagePayloadMeta? Metadata { get; set; }

    public Dictionary<string, string> Headers { get; set; } = new();

    public string Value { get; set; } = string.Empty;

    public string? GetHeader(string key)
    {
        return Headers.TryGetValue(key, out var value) ? value : null;
    }
}

/// <summary>
/// The topic as named on the broker (with prefix), the partition and the offset of a message;
/// -1 where not yet known.
/// </summary>
public class MessagePayloadMeta
{
    public string Topic { get; set; } = string.Empty;

    public int Partition { get; set; } = -1;

    public long Offset { get; set; } = -1;
}
