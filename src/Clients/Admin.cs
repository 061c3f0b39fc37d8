/*
 * Wraps the Kafka admin client so callers can create, delete, inspect and reconfigure topics by
 * their short names. Every method that takes a topic name first prepends the configured
 * TopicPrefix when it is set. GetTopics does the reverse: it hides topics outside the prefix and
 * strips the prefix from the names it returns. CreateTopic turns the domain topic settings into
 * Kafka config entries before passing them on, and GetTopics can also read each partition's
 * watermark offsets through a short-lived consumer. The wrapped admin client is created in the
 * constructor and released by Dispose.
 */
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Clients;
using Weltetor.Wildcat.Kafka;
using Weltetor.Wildcat.Kafka.Clients;
using Confluent.Kafka;
using Confluent.Kafka.Admin;
using Serilog;
using ITopic = Weltetor.Wildcat.Domain.Abstractions.MessageQueue.ITopic;

namespace Weltetor.Wildcat.MessageQueue.Clients;

public class Admin : IAdmin
{
    /// <summary>
    /// Inner client that makes the broker calls; it is created here and disposed by this class.
    /// </summary>
    private readonly Kafka.Clients.Admin _admin;
    /// <summary>
    /// Supplies TopicPrefix, which is applied to every name going in or out, and the timeout for
    /// offset lookups.
    /// </summary>
    private readonly KafkaClientSettings _settings;

    private readonly ILogger _logger;

    public Admin(KafkaClientSettings settings, ILogger logger)
    {
        _logger = logger;
        _settings = settings;

        _admin = new Kafka.Clients.Admin(settings, logger);
    }

    /// <summary>
    /// Builds the config map first, then clamps the partition count and checks the name. A missing
    /// or whitespace name therefore throws ApplicationException after that work but before any
    /// broker call.
    /// </summary>
    public async Task CreateTopic(MessageQueueTopicSettings messageQueueTopicSettings)
    {
        Dictionary<string, string>? config = new Dictionary<string, string>();
        // Retention entries are added only when the value is set. Zero or negative values map to
        // -1, which Kafka treats as no limit; for example, RetationBytes 0 gives retention.bytes
        // "-1".
        if (messageQueueTopicSettings.RetationBytes != null)
        {
            if (messageQueueTopicSettings.RetationBytes.Value > 0)
            {
                config.Add("retention.bytes", messageQueueTopicSettings.RetationBytes.Value.ToString());
            }
            else
            {
                config.Add("retention.bytes", "-1"); //unlimited bytes length
            }
        }

        if (messageQueueTopicSettings.RetentionTime != null)
        {
            if (messageQueueTopicSettings.RetentionTime.Value > TimeSpan.Zero)
            {
                // Sent as millisecond text; for example, a RetentionTime of 2 hours gives
                // "7200000".
                config.Add("retention.ms",
                    messageQueueTopicSettings.RetentionTime.Value.TotalMilliseconds.ToString());
            }
            else
            {
                config.Add("retention.ms", "-1"); //unlimited time to keep messages.
            }
        }

        config.Add("max.message.bytes", "10485880");

        // Writes the clamped count back into the caller's settings object; for example, 0 becomes
        // 1 and 200000 becomes 100000.
        messageQueueTopicSettings.Partitions = Math.Clamp(messageQueueTopicSettings.Partitions, 1, 100000);

        if (string.IsNullOrWhiteSpace(messageQueueTopicSettings.Name))
        {
            throw new ApplicationException("Name is missing when trying to create kafka topic.");
        }

        var name = messageQueueTopicSettings.Name;

        if (!string.IsNullOrEmpty(_settings.TopicPrefix))
        {
            name = _settings.TopicPrefix + name;
        }

        await _admin.CreateTopic(name, messageQueueTopicSettings.Partitions, config);
    }


    public async Task DeleteTopic(string topicName)
    {
        var name = topicName;

        if (!string.IsNullOrEmpty(_settings.TopicPrefix))
        {
            name = _settings.TopicPrefix + name;
        }

        try
        {
            // Deletes a single topic and passes two five-minute timeouts to the inner client.
            await _admin.DeleteTopic(new[] { name }, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
        }
        catch (DeleteTopicsException e)
        {
            // Confluent reports every failed delete as Local_Partial, with each topic's own error
            // in Results. Only a partial delete, where some topic was deleted, is logged as a
            // warning; every other delete error is rethrown.
            if (e.Error.Code == ErrorCode.Local_Partial && e.Results.Any(i => !i.Error.IsError))
            {
                _logger.Warning("Kafka topic exists: {Reason}", e.Error.Reason);
            }
            else
            {
                throw;
            }
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public Task<Dictionary<string, string>> GetTopicConfig(string topic)
    {
        if (!string.IsNullOrEmpty(_settings.TopicPrefix))
        {
            topic = _settings.TopicPrefix + topic;
        }

        return _admin.GetTopicConfig(topic);
    }

    /// <summary>
    /// With no prefix, every topic is returned under its own name. Offsets are filled in only when
    /// includeOffsets is true.
    /// </summary>
    public async Task<IReadOnlyCollection<ITopic>> GetTopics(bool includeOffsets)
    {
        var metadata = await _admin.GetMetadata();
        // A separate consumer is created only to read watermark offsets, and only when offsets
        // are requested; it is disposed when the method returns.
        using Kafka.Clients.Consumer? offsetConsumer = includeOffsets
            ? new Kafka.Clients.Consumer(_settings,
                _logger)
            : null;


        var result = new List<ITopic>();
        foreach (var topic in metadata.Topics)
        {
            Topic? topicSummary;
            if (string.IsNullOrEmpty(_settings.TopicPrefix))
            {
                topicSummary = new Topic(topic.Name, topic.Partitions
                    .Select(i => new Partition(i.PartitionId)).ToList());
            }
            else
            {
                // With a prefix set, other topics are skipped and the prefix is cut off the name;
                // for example, prefix "dev-" turns "dev-orders" into "orders".
                if (!topic.Name.StartsWith(_settings.TopicPrefix))
                {
                    continue;
                }

                topicSummary = new Topic(topic.Name.Substring(_settings.TopicPrefix.Length),
                    topic.Partitions
                        .Select(i => new Partition(i.PartitionId)).ToList());
            }

            if (offsetConsumer != null)
            {
                // Offsets are looked up by the full broker name, not the stripped one. Each
                // partition waits up to the configured Timeout, or 20 seconds when none is set.
                foreach (Partition partition in topicSummary.Partitions)
                {
                    (long lowWaterOffset, long highWaterOffset) =
                        offsetConsumer.GetOffsets(topic.Name, partition.Number,
                            _settings.Timeout ?? TimeSpan.FromSeconds(20));
                    partition.SetOffsets(lowWaterOffset, highWaterOffset);
                }
            }

            result.Add(topicSummary);
        }

        return result;
    }

    public Task SetPartitions(string topicName, int partitions)
    {
        if (!string.IsNullOrEmpty(_settings.TopicPrefix))
        {
            topicName = _settings.TopicPrefix + topicName;
        }

        return _admin.SetPartitions(topicName, partitions);
    }

    public Task SetTopicConfig(string topicName, string config, string value)
    {
        if (!string.IsNullOrEmpty(_settings.TopicPrefix))
        {
            topicName = _settings.TopicPrefix + topicName;
        }

        return _admin.SetTopicConfig(topicName, config, value);
    }

    /// <summary>
    /// Only the inner admin client is disposed here.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _admin?.Dispose();
        }
    }
}
