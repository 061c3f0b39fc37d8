using System.Globalization;
using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Weltetor.Wildcat.Domain.Abstractions.MessageQueue;

/// <summary>
/// Envelope over a MessagePayload: every value is read from the payload's headers, so an envelope
/// rebuilt from a consumed payload tells the same as the one that was posted.
/// </summary>
public class Envelope : IEnvelope
{
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        Converters = { new VersionConverter() }
    };

    private readonly MessagePayload _payload;

    /// <summary>
    /// Rebuilds an envelope from a payload; the topic prefix is taken off the broker's topic name.
    /// </summary>
    public Envelope(string? topicPrefix, MessagePayload payload)
    {
        _payload = payload;
        var topic = payload.Metadata?.Topic ?? string.Empty;
        Topic = !string.IsNullOrEmpty(topicPrefix) && topic.StartsWith(topicPrefix)
            ? topic.Substring(topicPrefix.Length)
            : topic;
    }

    /// <summary>
    /// A new envelope for the topic (without prefix), with a new id.
    /// </summary>
    public Envelope(string topic, string? topicPrefix, EventTypes eventType, IReadOnlyCollection<IMessageQueueDto> data,
        CultureInfo? culture, Guid? correlationId, DateTime originalTime)
    {
        Topic = topic;
        _payload = new MessagePayload
        {
            Metadata = new MessagePayloadMeta { Topic = topicPrefix + topic },
            Value = JsonConvert.SerializeObject(data, JsonSettings)
        };
        var headers = _payload.Headers;
        headers["Id"] = Guid.NewGuid().ToString();
        headers["Type"] = data.FirstOrDefault()?.GetType().Name ?? string.Empty;
        headers["EventType"] = eventType.ToString();
        headers["OriginalTime"] = originalTime.ToString("O", CultureInfo.InvariantCulture);
        if (data.FirstOrDefault() is IVersionableDto versionable)
            headers["Version"] = versionable.GetDtoVersion().ToString();
        if (correlationId.HasValue)
            headers["XCorrelationId"] = correlationId.Value.ToString();
        if (culture != null)
            headers["Culture"] = culture.Name;
    }

    public Guid Id => Guid.Parse(_payload.GetHeader("Id") ?? Guid.Empty.ToString());

    public string Topic { get; }

    public string TypeName => _payload.GetHeader("Type") ?? string.Empty;

    public EventTypes Type => Enum.TryParse<EventTypes>(_payload.GetHeader("EventType"), out var type) ? type : default;

    public Version? Version => Version.TryParse(_payload.GetHeader("Version"), out var version) ? version : null;

    public DateTime OriginalTime => _payload.GetHeader("OriginalTime") is { } time
        ? DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
        : DateTime.MinValue;

    public Guid? XCorrelationId => Guid.TryParse(_payload.GetHeader("XCorrelationId"), out var id) ? id : null;

    public CultureInfo? Culture => _payload.GetHeader("Culture") is { } name ? CultureInfo.GetCultureInfo(name) : null;

    public MessagePayload? GetPayload()
    {
        return _payload;
    }

    public IReadOnlyCollection<T> GetData<T>()
    {
        return JsonConvert.DeserializeObject<List<T>>(_payload.Value, JsonSettings) ?? new List<T>();
    }

    public string ToJson()
    {
        return JsonConvert.SerializeObject(_payload);
    }
}
