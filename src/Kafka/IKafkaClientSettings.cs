using Confluent.Kafka;

namespace Weltetor.Wildcat.Kafka;

/// <summary>
/// What the Kafka clients read of the settings.
/// </summary>
public interface IKafkaClientSettings
{
    IEnumerable<string>? BootstrapServers { get; }

    string? GroupId { get; }

    string SslCertificate { get; }

    SslEndpointIdentificationAlgorithm? SslEndpointIdentificationAlgorithm { get; }

    string SaslUsername { get; }

    string? SaslPassword { get; }

    SaslMechanism? SaslMechanism { get; }

    string? ClientId { get; }

    Partitioner? Partitioner { get; }

    bool EnablePartitionEof { get; }

    TimeSpan? Timeout { get; }

    bool EnableAutoCommit { get; }

    AutoOffsetReset? AutoOffsetReset { get; }

    int? MessageSendMaxRetries { get; }

    Acks? Acknowledgements { get; }

    int? MessageMaxBytes { get; }

    IDictionary<string, string> Configs { get; }

    int MaxConsumerBlockMs { get; }

    int MaxProducerQueue { get; }
}

/// <summary>
/// A position in a partition: the offset, unless a special offset is named.
/// </summary>
public interface ITopicPartitionOffset
{
    string Topic { get; }

    int Partition { get; }

    long Offset { get; }

    SpecialOffset SpecialOffset { get; }
}

/// <summary>
/// Invalid means no special offset: the given offset is used.
/// </summary>
public enum SpecialOffset
{
    Invalid,
    Beginning,
    End
}
