/*
 * Wraps a Confluent admin client for topic work: creating and deleting topics, adding partitions,
 * and reading or setting topic configuration. The client is built once from the settings and
 * disposed with the Admin. Cluster metadata is reduced to topic names and partition ids.
 */
using Confluent.Kafka;
using Confluent.Kafka.Admin;
using Serilog;
using Weltetor.Wildcat.Kafka.Dtos;

namespace Weltetor.Wildcat.Kafka.Clients;

/// <summary>
/// Topic administration over a Confluent admin client; topic names are as on the broker.
/// </summary>
public class Admin : IDisposable
{
    private readonly IAdminClient _adminClient;
    private readonly IKafkaClientSettings _settings;
    private readonly ILogger _logger;

    public Admin(IKafkaClientSettings settings, ILogger logger)
    {
        _settings = settings;
        _logger = logger;
        // The connection settings come from KafkaConfig.Apply, and client log lines are written at
        // debug level.
        _adminClient = new AdminClientBuilder(KafkaConfig.Apply(new AdminClientConfig(), settings))
            .SetLogHandler((_, message) => _logger.Debug("Kafka admin: {Facility} {Message}", message.Facility, message.Message))
            .Build();
    }

    /// <summary>
    /// Creates the topic; one that exists already is only logged.
    /// </summary>
    public async Task CreateTopic(string name, int partitions, Dictionary<string, string>? config)
    {
        try
        {
            await _adminClient.CreateTopicsAsync(new[]
            {
                new TopicSpecification { Name = name, NumPartitions = partitions, Configs = config }
            });
        }
        catch (CreateTopicsException e) when (e.Results.All(i => i.Error.Code == ErrorCode.TopicAlreadyExists))
        {
            _logger.Warning("Kafka topic {Topic} exists already", name);
        }
    }

    public Task DeleteTopic(IEnumerable<string> names, TimeSpan operationTimeout, TimeSpan requestTimeout)
    {
        // Both timeouts are passed straight to the client; the names are deleted in one request.
        return _adminClient.DeleteTopicsAsync(names,
            new DeleteTopicsOptions { OperationTimeout = operationTimeout, RequestTimeout = requestTimeout });
    }

    public async Task<Dictionary<string, string>> GetTopicConfig(string topic)
    {
        var results = await _adminClient.DescribeConfigsAsync(new[]
        {
            new ConfigResource { Type = ResourceType.Topic, Name = topic }
        });
        // The entries of the described topic are flattened into a name-to-value map.
        return results.SelectMany(i => i.Entries.Values).ToDictionary(i => i.Name, i => i.Value);
    }

    public Task<ClusterMetadata> GetMetadata()
    {
        // The metadata call blocks for up to the settings timeout; topics that report an error are
        // left out.
        var metadata = _adminClient.GetMetadata(KafkaConfig.GetTimeout(_settings));
        return Task.FromResult(new ClusterMetadata(metadata.Topics
            .Where(i => !i.Error.IsError)
            .Select(i => new TopicInfo(i.Topic, i.Partitions.Select(p => new PartitionInfo(p.PartitionId)).ToList()))
            .ToList()));
    }

    public Task SetPartitions(string topic, int partitions)
    {
        // Kafka can only raise a topic's partition count, so a number at or below the current
        // count fails.
        return _adminClient.CreatePartitionsAsync(new[]
        {
            new PartitionsSpecification { Topic = topic, IncreaseTo = partitions }
        });
    }

    public Task SetTopicConfig(string topic, string config, string value)
    {
        // An incremental Set changes only this one key and leaves the topic's other settings as
        // they are.
        return _adminClient.IncrementalAlterConfigsAsync(new Dictionary<ConfigResource, List<ConfigEntry>>
        {
            [new ConfigResource { Type = ResourceType.Topic, Name = topic }] = new()
            {
                new ConfigEntry { Name = config, Value = value, IncrementalOperation = AlterConfigOpType.Set }
            }
        });
    }

    public void Dispose()
    {
        _adminClient.Dispose();
        GC.SuppressFinalize(this);
    }
}
