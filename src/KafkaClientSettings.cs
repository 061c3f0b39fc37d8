using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Services;
using Weltetor.Wildcat.Kafka;
using Confluent.Kafka;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Weltetor.Wildcat.MessageQueue;

/// <summary>
/// Kafka query config
/// </summary>
public class KafkaClientSettings : IKafkaClientSettings, IMessageQueueSettings
{
    /// <summary>
    /// Starts unset; reads return null until the setter runs, since only the setter applies the
    /// machine-name fallback.
    /// </summary>
    private string _topicPrefix = default!;
    /// <summary>
    /// Volatile so a ready flag set on one thread is seen by senders polling GetIsReady on other
    /// threads without a lock.
    /// </summary>
    private volatile bool _isReady;

    /// <summary>
    /// List of brokers as "host:port"
    /// </summary>
    public IEnumerable<string>? BootstrapServers { get; set; }

    /// <summary>
    /// Client group id string. All clients sharing the same group.id belong to the same group. Required if not using OffsetFile
    /// </summary>
    public string? GroupId { get; set; }

    /// <summary>
    /// Gets or sets the path to CA certificate file for verifying the broker's certificate.
    /// </summary>
    public string SslCertificate { get; set; } = default!;

    /// <summary>
    /// Gets or sets the endpoint identification algorithm.
    /// Set to <see cref="Confluent.Kafka.SslEndpointIdentificationAlgorithm.Https"/> to verify broker against
    /// broker's certificate.
    /// </summary>
    public SslEndpointIdentificationAlgorithm? SslEndpointIdentificationAlgorithm { get; set; }

    /// <summary>
    /// Gets or sets the username for SASL.
    /// </summary>
    public string SaslUsername { get; set; } = default!;

    /// <summary>
    /// Gets or sets the password for SASL.
    /// </summary>
    public string? SaslPassword { get; set; }

    /// <summary>
    /// Gets or sets the SASL mechanism to use for authentication.
    /// </summary>
    public SaslMechanism? SaslMechanism { get; set; }

    /// <summary>
    /// Client identifier
    /// </summary>
    public string? ClientId { get; set; }

    /// <summary>
    /// Gets or sets the partitioner type.
    /// </summary>
    public Partitioner? Partitioner { get; set; }

    /// <summary>
    /// Gets or sets the producer's unique Guid.
    /// </summary>
    public Guid ProducerId { get; set; }

    /// <summary>
    /// What prefix to use when production topics, usefull when multiple enviroments is connected to the same Kafka instance.
    /// </summary>
    public string TopicPrefix
    {
        // Returns the stored value as is; the fallback below is applied on write, not on read.
        get => _topicPrefix;
        set
        {
            // A null or empty prefix becomes the machine name plus an underscore, e.g. "BUILD01_",
            // so separate hosts sharing one broker write to distinct topics by default.
            _topicPrefix = string.IsNullOrEmpty(value) ? Environment.MachineName + "_" : value;
        }
    }


    /// <summary>
    /// Silently ignore partition EOF from broker
    /// </summary>
    public bool EnablePartitionEof { get; } = true;

    /// <summary>
    /// Max timeout awaiting broker response when polling for messages
    /// </summary>
    public TimeSpan? Timeout { get => TimeSpan.FromMinutes(1); }

    /// <summary>
    /// Auto commit polled messages (with queued acknowledges) back to broker when there are no available 
    /// messages from the broker. This will always be disabled by the construction of the client.
    /// </summary>
    public bool EnableAutoCommit { get => false; }

    /// <summary>
    /// Error retries before queue stop, -1 for unlimited
    /// </summary>
    public int MaxFailureRetries { get => -1; }

    /// <summary>
    /// Auto offset reset configuration
    /// </summary>
    public AutoOffsetReset? AutoOffsetReset { get => Confluent.Kafka.AutoOffsetReset.Earliest; }

    /// <summary>
    /// Gets or sets the message.send.max.retries
    /// A value greater than 1 will result in message re-ordering in the case of retries.(is automatically adjusted to 1 if max.in.flight.requests.per.connection is set greater than 1)
    /// </summary>
    public int? MessageSendMaxRetries { get => 3; }          

    /// <summary>
    /// Gets or sets the required ack type.
    /// </summary>
    public Acks? Acknowledgements { get => Acks.None; }

    /// <summary>
    /// Gets or sets the maximum size of a message for confluent.
    /// </summary>
    public int? MessageMaxBytes { get; set; }

    /// <summary>
    /// Gets or sets the raw configuration supplied by the user.
    /// </summary>
    /// <see href="https://github.com/confluentinc/confluent-kafka-dotnet/blob/master/src/Confluent.Kafka/ConfigPropertyNames.cs"/>
    public IDictionary<string, string> Configs { get; set; } = default!;

    /// <summary>
    /// Max time in ms to block in consum poll.
    /// </summary>
    public int MaxConsumerBlockMs { get; set; }

    /// <summary>
    /// Topic settings used to create partitions when first starting up.
    /// </summary>
    public TopicSettings? DefaultSettings { get; set; }

    /// <summary>
    /// Topic settings used to create partitions specific topics when first starting up.
    /// </summary>
    public IDictionary<string, TopicSettings>? TopicSettings { get; set; }

    /// <summary>
    /// Maximum messages queued before blocked.
    /// </summary>
    public int MaxProducerQueue { get; set; }

    /// <summary>
    /// Number of threads producing messges. Might impact ordering.
    /// </summary>
    public int MaxConcurrentProducerWorkers { get; set; }

    /// <summary>
    /// Size of producer pool.
    /// </summary>
    public int PooledProducers { get; set; }

    /// <inheritdoc/>
    public bool GetIsEnabled()
    {
        // Enabled only when at least one broker entry is non-empty; a null list, an empty list, or
        // a list of only empty strings all count as disabled.
        return BootstrapServers != null && BootstrapServers.Any(i => !string.IsNullOrEmpty(i));
    }

    /// <inheritdoc/>
    public void SetIsReady()
    {
        // One-way switch: nothing here clears the flag, so once ready the instance stays ready.
        _isReady = true;
    }

    /// <inheritdoc/>
    public bool GetIsReady()
    {
        // Read by MessageBox.Send in its wait loop before every produce.
        return _isReady;
    }
}
