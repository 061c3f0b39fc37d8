/*
 * Base for message queue topic migrations that bring a topic in line with its settings.
 * CreateTopic resolves per-topic settings and compares the recorded version with the configured
 * one. An up-to-date topic only gets its retention settings and partition count reconciled, and
 * null is returned. Otherwise a versioned topic is deleted and recreated, and new metadata
 * carrying the configured version is returned. Every wait polls the admin client at one-second
 * intervals with no upper bound.
 */
using System;
using System.Threading.Tasks;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Clients;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;

namespace Weltetor.Wildcat.MessageQueue.MessageQueueMigrations;

public abstract class BaseMigration
{
    public virtual IDisposable ToDisposeWhenDone { get; set; }
    public virtual ICacheHashSet MigrationTracker { get; set; }

    protected async Task<QueueMigrationMetadata> CreateTopic(string topicName, MessageQueueTopicSettings messageQueueSettings, QueueMigrationMetadata previousData, IAdmin admin)
    {
        var messageQueueTopicSettings = GetTopicSpecificSettings(topicName, messageQueueSettings);
        
        // A null return means there is nothing new to record; callers get metadata only when the
        // topic was created.
        if (IsTopicUpToDate(messageQueueTopicSettings, previousData))
        {
            await CheckSettings(messageQueueTopicSettings, admin);
            await CheckPartitionCount(messageQueueTopicSettings, admin);
            return null;
        }
        
        // The topic is deleted only when a version is configured. The loop repeats the delete
        // until the listing no longer shows the name, compared ignoring case.
        if (messageQueueTopicSettings.TopicVersion is not null)
        {
            while ((await admin.GetTopics(false)).Any(i => string.Equals(i.Name, topicName, StringComparison.OrdinalIgnoreCase)))
            {
                await admin.DeleteTopic(topicName);
                await Task.Delay(1000);
            }
        }
        
        await admin.CreateTopic(messageQueueTopicSettings);
        await Task.Delay(1000);
        
        // Creation is retried until the topic appears in the listing, covering a topic that is not
        // yet visible right after CreateTopic.
        while (!(await admin.GetTopics(false)).Any(i => string.Equals(i.Name, topicName, StringComparison.OrdinalIgnoreCase)))
        {
            await admin.CreateTopic(messageQueueTopicSettings);
            await Task.Delay(1000);
        }
        
        await CheckSettings(messageQueueTopicSettings, admin);
        
        return new QueueMigrationMetadata(messageQueueTopicSettings.TopicVersion);
    }
    
    protected bool IsTopicUpToDate(MessageQueueTopicSettings messageQueueSettings, QueueMigrationMetadata previousData)
    {
        // With no recorded version the topic always counts as outdated. A recorded topic without
        // a TopicVersion in settings counts as up to date.
        if (previousData?.Version is null)
        {
            return false;
        }

        // Example: recorded 3 against configured 2 or 3 is up to date; recorded 2 against
        // configured 3 is outdated.
        return messageQueueSettings?.TopicVersion is null || previousData.Version >= messageQueueSettings.TopicVersion;
    }
    
    protected MessageQueueTopicSettings GetTopicSpecificSettings(string topicName, MessageQueueTopicSettings messageQueueSettings)
    {
        // A per-topic entry whose name matches ignoring case wins; otherwise the shared settings
        // apply. Either way CopyWithName stamps the requested topic name on the result.
        var specificSettings = messageQueueSettings.TopicSettings?.FirstOrDefault(i => string.Equals(i.Name, topicName, StringComparison.OrdinalIgnoreCase));
        
        specificSettings ??= messageQueueSettings;
        
        return specificSettings.CopyWithName(topicName);
    }

    protected async Task CheckSettings(MessageQueueTopicSettings messageQueueTopicSettings, IAdmin admin)
    {
        var config = await admin.GetTopicConfig(messageQueueTopicSettings.Name);
        
        // An empty or missing config is treated as not ready yet, and the lookup repeats every
        // second.
        while (config is null || config.Count == 0)
        {
            await Task.Delay(1000);
            config = await admin.GetTopicConfig(messageQueueTopicSettings.Name);
        }

        var anySetChanged = false;
        
        // An unset value is compared and written as -1. For retention time, e.g. seven days gives
        // 604800000 ms.
        var retationByte = !messageQueueTopicSettings.RetationBytes.HasValue ? -1 : messageQueueTopicSettings.RetationBytes.Value;
        if (long.Parse(config["retention.bytes"]) != retationByte)
        {
            await admin.SetTopicConfig(messageQueueTopicSettings.Name, "retention.bytes", retationByte.ToString());
            anySetChanged = true;
        }
        
        var retationTimeMs = !messageQueueTopicSettings.RetentionTime.HasValue ? -1 : Convert.ToInt64(messageQueueTopicSettings.RetentionTime.Value.TotalMilliseconds);
        if (long.Parse(config["retention.ms"]) != retationTimeMs)
        {
            await admin.SetTopicConfig(messageQueueTopicSettings.Name, "retention.ms", retationTimeMs.ToString());
            anySetChanged = true;
        }

        if (anySetChanged)
        {
            // After any write the method calls itself to reread the config, and stops only once
            // both values match.
            await CheckSettings(messageQueueTopicSettings, admin);
        }
    }

    protected async Task CheckPartitionCount(MessageQueueTopicSettings messageQueueTopicSettings, IAdmin admin)
    {
        var topic = (await admin.GetTopics(false)).FirstOrDefault(i => string.Equals(i.Name, messageQueueTopicSettings.Name, StringComparison.OrdinalIgnoreCase));
        
        var anySettingsChanged = false;
        
        if (topic is null)
        {
            await admin.CreateTopic(messageQueueTopicSettings);
            anySettingsChanged = true;
        }
        else if (topic.Partitions.Count < messageQueueTopicSettings.Partitions)
        {
            await admin.SetPartitions(messageQueueTopicSettings.Name, messageQueueTopicSettings.Partitions);
            anySettingsChanged = true;
        }
        
        if (anySettingsChanged)
        {
            await CheckPartitionCount(messageQueueTopicSettings, admin);
        }
    }
}
