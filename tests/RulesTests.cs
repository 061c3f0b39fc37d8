/*
 * Checks rules that need no message flow: an envelope posted to a message box, taken back with
 * Dequeue, stored as a ConsumeJobContext in JSON and rebuilt keeps all its fields; CopyWithName
 * makes an independent copy; settings report validity only when their required values are set; and
 * KafkaClientSettings derives enablement and the prefix.
 */
using System.Globalization;
using Newtonsoft.Json;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.Models;
using Weltetor.Wildcat.MessageQueue.Failboxes;
using Weltetor.Wildcat.MessageQueue.Services.Context;

namespace Weltetor.Wildcat.MessageQueue.Tests;

public class RulesTests
{
    [Fact]
    public async Task Posted_envelope_and_one_rebuilt_from_its_stored_payload_agree()
    {
        var settings = new KafkaClientSettings { TopicPrefix = "dev_" };
        using var factory = BrokerFixture.Factory(settings);
        var messageBox = BrokerFixture.MessageBox(settings, factory);
        // A fixed UTC time, so OriginalTime can be compared exactly after the JSON round trip.
        var time = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        var posted = messageBox.PostMessage("orders", EventTypes.MessageQueueMigrationHistory,
            new[] { new QueueMigrationMetadata(new Version(2, 1)) { MigrationName = "m1" } }, new CultureInfo("sv-SE"), time);

        var payload = (await messageBox.Dequeue(CancellationToken.None))!;
        // The stored payload carries the prefixed topic name.
        Assert.Equal("dev_orders", payload.Metadata!.Topic);
        // As a background job stores it, and as it comes back.
        var json = JsonConvert.SerializeObject(new ConsumeJobContext(payload, "mutex"));
        // Given the prefix, GetEnvelope turns "dev_orders" back into "orders", as the next
        // assertions show.
        var rebuilt = JsonConvert.DeserializeObject<ConsumeJobContext>(json)!.GetEnvelope("dev_");

        Assert.Equal(posted.Id, rebuilt.Id);
        Assert.Equal("orders", rebuilt.Topic);
        Assert.Equal(nameof(QueueMigrationMetadata), rebuilt.TypeName);
        Assert.Equal(posted.Type, rebuilt.Type);
        Assert.Equal(posted.Version, rebuilt.Version);
        Assert.Equal("sv-SE", rebuilt.Culture!.Name);
        Assert.Equal(posted.XCorrelationId, rebuilt.XCorrelationId);
        // A correlation id is set at posting even though none was passed.
        Assert.NotNull(rebuilt.XCorrelationId);
        Assert.Equal(time, rebuilt.OriginalTime);
        var data = Assert.Single(rebuilt.GetData<QueueMigrationMetadata>());
        Assert.Equal(new Version(2, 1), data.Version);
        Assert.Equal("m1", data.MigrationName);
        // One post gives exactly one payload; the box is empty afterwards.
        Assert.Null(await messageBox.Dequeue(CancellationToken.None));
    }

    [Fact]
    public void CopyWithName_copies_under_the_new_name_and_leaves_the_original()
    {
        var settings = new MessageQueueTopicSettings { Name = "a", Partitions = 0, RetationBytes = 5, RetentionTime = TimeSpan.FromHours(1), TopicVersion = new Version(1, 2) };

        var copy = settings.CopyWithName("b");
        // Changing the copy shows that the original is untouched.
        copy.Partitions = 4;

        Assert.Equal(("b", 5L, TimeSpan.FromHours(1), new Version(1, 2)), (copy.Name, copy.RetationBytes!.Value, copy.RetentionTime!.Value, copy.TopicVersion));
        Assert.Equal(("a", 0), (settings.Name, settings.Partitions));
    }

    [Fact]
    public void Settings_are_valid_only_with_what_they_need()
    {
        // Both DeleteOlderThan and ShareLockId are required; each one alone is invalid.
        Assert.True(new BackgroundJobSettings { DeleteOlderThan = TimeSpan.FromDays(1), ShareLockId = Guid.NewGuid() }.IsValid());
        Assert.False(new BackgroundJobSettings { ShareLockId = Guid.NewGuid() }.IsValid());
        Assert.False(new BackgroundJobSettings { DeleteOlderThan = TimeSpan.FromDays(1) }.IsValid());
        Assert.True(new BackgroundJobSettings.Override { TypeName = "Order", DeleteOlderThan = TimeSpan.FromDays(1) }.IsValid());
        // A whitespace-only type name counts as missing.
        Assert.False(new BackgroundJobSettings.Override { TypeName = " ", DeleteOlderThan = TimeSpan.FromDays(1) }.IsValid());
        Assert.False(new BackgroundJobSettings.Override { TypeName = "Order" }.IsValid());

        // TimeSpan.Zero counts as a set value, while the default settings lack one.
        Assert.True(new FailboxSettings { DeleteOlderThan = TimeSpan.Zero }.IsValid());
        Assert.False(new FailboxSettings().IsValid());
        Assert.True(new FailboxSettings.Override { FailboxTypeName = "Order", DeleteOlderThan = TimeSpan.Zero }.IsValid());
        Assert.False(new FailboxSettings.Override { FailboxTypeName = "", DeleteOlderThan = TimeSpan.Zero }.IsValid());
    }

    [Fact]
    public void Kafka_is_enabled_by_a_non_empty_broker_and_the_prefix_falls_back_to_the_machine_name()
    {
        Assert.False(new KafkaClientSettings().GetIsEnabled());
        // Only servers that are empty strings leave Kafka disabled; one non-empty entry enables
        // it.
        Assert.False(new KafkaClientSettings { BootstrapServers = new[] { "", "" } }.GetIsEnabled());
        Assert.True(new KafkaClientSettings { BootstrapServers = new[] { "", "localhost:9092" } }.GetIsEnabled());

        // An empty prefix falls back to the machine name plus "_", while a given prefix is kept as
        // written, even without an underscore.
        Assert.Equal(Environment.MachineName + "_", new KafkaClientSettings { TopicPrefix = "" }.TopicPrefix);
        Assert.Equal("dev.", new KafkaClientSettings { TopicPrefix = "dev." }.TopicPrefix);
    }
}
