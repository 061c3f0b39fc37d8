using System.Globalization;

namespace Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Failboxes;

/// <summary>
/// An envelope whose handling failed, kept to be retried: the envelope, the last exception, the
/// number of tries and when the next try is due.
/// </summary>
public class Failbox : IEnvelope
{
    private readonly IEnvelope _envelope;

    public Failbox(IEnvelope envelope)
    {
        _envelope = envelope;
        NextRetryUtc = DateTime.UtcNow;
    }

    public int Tries { get; private set; }

    public string? Exception { get; private set; }

    /// <summary>
    /// Due at once when added; each failed try puts it off by one minute more, at most an hour.
    /// </summary>
    public DateTime NextRetryUtc { get; private set; }

    public Guid Id => _envelope.Id;

    public string Topic => _envelope.Topic;

    public string TypeName => _envelope.TypeName;

    public EventTypes Type => _envelope.Type;

    public Version? Version => _envelope.Version;

    public DateTime OriginalTime => _envelope.OriginalTime;

    public Guid? XCorrelationId => _envelope.XCorrelationId;

    public CultureInfo? Culture => _envelope.Culture;

    public void SetException(Exception exception)
    {
        Exception = exception.ToString();
    }

    public void IncreaseTries()
    {
        Tries++;
        NextRetryUtc = DateTime.UtcNow + TimeSpan.FromMinutes(Math.Min(Tries, 60));
    }

    public MessagePayload? GetPayload()
    {
        return _envelope.GetPayload();
    }

    public IReadOnlyCollection<T> GetData<T>()
    {
        return _envelope.GetData<T>();
    }

    public string ToJson()
    {
        return _envelope.ToJson();
    }
}
