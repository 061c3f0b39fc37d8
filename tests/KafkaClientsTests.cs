/*
 * Drives the message-queue clients built by one factory against the fixture's in-memory broker.
 * Each test takes its own settings from the fixture, creates topics through the admin client,
 * posts envelopes through a message box and reads them back with consumers. Post sends a batch and
 * waits until it is delivered. NextEnvelope polls a subscribed consumer until the group owns its
 * partitions. Topic names are given unprefixed throughout, and the asserts expect them back the
 * same way.
 */
using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Clients;

namespace Weltetor.Wildcat.MessageQueue.Tests;

/// <summary>
/// The admin, consumer and producer clients and the message box, as the program joins them:
/// settings, factory, clients, on the stand-in broker.
/// </summary>
public class KafkaClientsTests(BrokerFixture broker) : IClassFixture<BrokerFixture>
{
    /// <summary>
    /// Upper bound for sends and delivery waits, so a hang fails the test instead of blocking it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task CreateTopic_prefixes_the_name_maps_retention_and_corrects_partitions()
    {
        var settings = broker.Settings();
        using var factory = BrokerFixture.Factory(settings);
        using var admin = factory.CreateNewAdmin();
        // This object has zero partitions, zero retention bytes and a two-hour retention time. The
        // asserts below expect the partitions corrected to 1 in this same object, retention.bytes
        // reported as -1, and retention.ms as 2 × 3600000 = 7200000.
        var unlimited = new MessageQueueTopicSettings { Name = "a", Partitions = 0, RetationBytes = 0, RetentionTime = TimeSpan.FromHours(2) };

        await admin.CreateTopic(unlimited);
        await admin.CreateTopic(new MessageQueueTopicSettings { Name = "b", Partitions = 2, RetationBytes = 5000, RetentionTime = TimeSpan.Zero });
        // Negative retention bytes are expected to be stored as -1 as well, the same as zero.
        await admin.CreateTopic(new MessageQueueTopicSettings { Name = "c", Partitions = 1, RetationBytes = -5 });

        Assert.Equal(1, unlimited.Partitions);
        var topics = (await admin.GetTopics(false)).ToDictionary(i => i.Name, i => i.Partitions.Count);
        Assert.Equal(new Dictionary<string, int> { ["a"] = 1, ["b"] = 2, ["c"] = 1 }, topics);
        // Settings from a second fixture call see none of these topics, so each settings object
        // keeps its own set of topics.
        using (var otherFactory = BrokerFixture.Factory(broker.Settings()))
        using (var other = otherFactory.CreateNewAdmin())
            Assert.Empty(await other.GetTopics(false));

        var a = await admin.GetTopicConfig("a");
        var b = await admin.GetTopicConfig("b");
        var c = await admin.GetTopicConfig("c");
        // max.message.bytes is expected at 10485880, ten times the broker default of 1048588, for
        // every topic. A zero retention time maps to -1.
        Assert.Equal(("-1", "7200000", "10485880"), (a["retention.bytes"], a["retention.ms"], a["max.message.bytes"]));
        Assert.Equal(("5000", "-1", "10485880"), (b["retention.bytes"], b["retention.ms"], b["max.message.bytes"]));
        Assert.Equal("-1", c["retention.bytes"]);

        // Blank and empty names are expected to fail with ApplicationException and create no
        // topic, which the count of 3 below checks.
        await Assert.ThrowsAsync<ApplicationException>(() => admin.CreateTopic(new MessageQueueTopicSettings { Name = " ", Partitions = 1 }));
        await Assert.ThrowsAsync<ApplicationException>(() => admin.CreateTopic(new MessageQueueTopicSettings { Name = "", Partitions = 1 }));
        Assert.Equal(3, (await admin.GetTopics(false)).Count);
    }

    [Fact]
    public async Task GetTopics_gives_the_watermarks_only_when_asked()
    {
        var settings = broker.Settings();
        using var factory = BrokerFixture.Factory(settings);
        using var admin = factory.CreateNewAdmin();
        await admin.CreateTopic(new MessageQueueTopicSettings { Name = "orders", Partitions = 2 });
        // Three envelopes go over two partitions. Which partition each lands in is not checked,
        // only that End minus Start, summed over the partitions, gives 3.
        await Post(settings, factory, "orders", "1", "2", "3");

        var withOffsets = Assert.Single(await admin.GetTopics(true));
        Assert.Equal("orders", withOffsets.Name);
        Assert.Equal(3, withOffsets.Partitions.Sum(i => i.End!.Value - i.Start!.Value));
        // Without the flag both watermarks stay null.
        Assert.All(Assert.Single(await admin.GetTopics(false)).Partitions, i => Assert.Equal((null, null), (i.Start, i.End)));
    }

    [Fact]
    public async Task Topic_config_partitions_and_delete_act_on_the_prefixed_topic()
    {
        using var factory = BrokerFixture.Factory(broker.Settings());
        using var admin = factory.CreateNewAdmin();
        await admin.CreateTopic(new MessageQueueTopicSettings { Name = "orders", Partitions = 1 });

        await admin.SetTopicConfig("orders", "retention.ms", "60000");
        Assert.Equal("60000", (await admin.GetTopicConfig("orders"))["retention.ms"]);
        await admin.SetPartitions("orders", 3);
        Assert.Equal(3, Assert.Single(await admin.GetTopics(false)).Partitions.Count);

        await admin.DeleteTopic("orders");
        Assert.Empty(await admin.GetTopics(false));
        // Deleting an unknown topic surfaces the library's DeleteTopicsException unchanged.
        await Assert.ThrowsAsync<Confluent.Kafka.Admin.DeleteTopicsException>(() => admin.DeleteTopic("unknown"));
    }

    [Fact]
    public async Task Sent_envelopes_are_read_back_unprefixed_from_an_assigned_position()
    {
        var settings = broker.Settings();
        // The block time is long, so the final timing check can tell stopping at the partition end
        // apart from waiting out the block.
        settings.MaxConsumerBlockMs = 10000;
        using var factory = BrokerFixture.Factory(settings);
        using (var admin = factory.CreateNewAdmin())
            await admin.CreateTopic(new MessageQueueTopicSettings { Name = "orders", Partitions = 1 });
        var posted = await Post(settings, factory, "orders", "first", "second");

        using var consumer = factory.CreateNewConsumer();
        consumer.SetAssign(new[] { new AssignPartition("orders", 0, AssignPositionType.Absulute, 1) });
        foreach (var expected in posted)
        {
            var envelope = (await consumer.Consume(CancellationToken.None))!;
            Assert.Equal(("orders", expected.Id, nameof(QueueMigrationMetadata), EventTypes.MessageQueueMigrationHistory),
                (envelope.Topic, envelope.Id, envelope.TypeName, envelope.Type));
            Assert.Equal(expected.GetData<QueueMigrationMetadata>().Single().MigrationName, envelope.GetData<QueueMigrationMetadata>().Single().MigrationName);
        }

        // Oldest rewinds to the first envelope, Latest moves to the end where nothing is left, and
        // Set with 1 moves to offset 1, the second envelope.
        consumer.SetAssign(new[] { new AssignPartition("orders", 0, AssignPositionType.Oldest) });
        Assert.Equal(posted[0].Id, (await consumer.Consume(CancellationToken.None))!.Id);
        consumer.SetAssign(new[] { new AssignPartition("orders", 0, AssignPositionType.Latest) });
        Assert.Null(await consumer.Consume(CancellationToken.None));
        consumer.SetAssign(new[] { new AssignPartition("orders", 0, AssignPositionType.Set, 1) });
        Assert.Equal(posted[1].Id, (await consumer.Consume(CancellationToken.None))!.Id);
        // At the end of the partition, not after the block time (10 s).
        var watch = System.Diagnostics.Stopwatch.StartNew();
        Assert.Null(await consumer.Consume(CancellationToken.None));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task A_commit_of_a_subscribed_envelope_lets_the_group_resume_after_it_but_one_of_an_assigned_is_ignored()
    {
        var settings = broker.Settings();
        using var factory = BrokerFixture.Factory(settings);
        using (var admin = factory.CreateNewAdmin())
            await admin.CreateTopic(new MessageQueueTopicSettings { Name = "orders", Partitions = 1 });
        var posted = await Post(settings, factory, "orders", "1", "2", "3");

        using (var assigned = factory.CreateNewConsumer())
        {
            assigned.SetAssign(new[] { new AssignPartition("orders", 0, AssignPositionType.Set) });
            // These commits come from a consumer with an assigned partition. The subscribed
            // consumer below still starts at posted[0], so these commits must not reach the group.
            assigned.Commit((await assigned.Consume(CancellationToken.None))!);
            assigned.Commit((await assigned.Consume(CancellationToken.None))!);
        }

        using (var first = factory.CreateNewConsumer())
        {
            first.SetSubscription(new[] { "orders" });
            var envelope = await NextEnvelope(first);
            Assert.Equal((posted[0].Id, "orders"), (envelope.Id, envelope.Topic));
            // This commit of a subscribed envelope is what moves the group, so the next consumer
            // resumes at posted[1].
            first.Commit(envelope);
        }

        using var second = factory.CreateNewConsumer();
        second.SetSubscription(new[] { "orders" });
        Assert.Equal(posted[1].Id, (await NextEnvelope(second)).Id);
    }

    [Fact]
    public async Task Producer_returns_null_for_no_batch_and_refuses_one_when_Kafka_is_disabled_where_the_box_keeps_it()
    {
        // These settings are built directly rather than from the fixture and hold only a prefix;
        // the test name calls this Kafka being disabled.
        var settings = new KafkaClientSettings { TopicPrefix = "off_" };
        using var factory = BrokerFixture.Factory(settings);
        using var producer = factory.CreateNewProducer();
        var messageBox = BrokerFixture.MessageBox(settings, factory);
        messageBox.PostMessage("orders", EventTypes.MessageQueueMigrationHistory, Data("x"));

        // No batch gives null. A real batch throws, while the box's own Send gives null and keeps
        // the message, leaving a count of 1.
        Assert.Null(await producer.Produce(null, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => producer.Produce(messageBox, CancellationToken.None));
        Assert.Null(await messageBox.Send(CancellationToken.None).WaitAsync(Wait));
        Assert.Equal(1, await messageBox.GetCount(CancellationToken.None));
    }

    [Fact]
    public async Task Send_waits_until_ready_unless_the_batch_holds_a_migration_envelope()
    {
        // The settings start not ready; SetIsReady below releases sends that are waiting.
        var settings = broker.Settings(ready: false);
        using var factory = BrokerFixture.Factory(settings);
        using (var admin = factory.CreateNewAdmin())
        {
            await admin.CreateTopic(new MessageQueueTopicSettings { Name = "orders", Partitions = 1 });
            await admin.CreateTopic(new MessageQueueTopicSettings { Name = "meta_migrations", Partitions = 1 });
        }
        var messageBox = BrokerFixture.MessageBox(settings, factory);
        // An empty box returns null at once, even while the settings are not ready.
        Assert.Null(await messageBox.Send(CancellationToken.None).WaitAsync(Wait));

        messageBox.PostMessage("orders", EventTypes.MessageQueueMigrationHistory, Data("x"));
        messageBox.PostMessage("meta_migrations", EventTypes.MessageQueueMigrationHistory, Data("m"));
        // This batch holds an envelope for meta_migrations, so it is expected to go out while
        // still not ready, and both envelopes leave the box.
        await (await messageBox.Send(CancellationToken.None).WaitAsync(Wait))!.WaitForCompletion(CancellationToken.None);
        Assert.Equal(0, await messageBox.GetCount(CancellationToken.None));

        messageBox.PostMessage("orders", EventTypes.MessageQueueMigrationHistory, Data("y"));
        var send = messageBox.Send(CancellationToken.None);
        // After 300 ms, a batch holding only an orders envelope must still be waiting. Readiness
        // then lets it complete within Wait.
        await Task.Delay(300);
        Assert.False(send.IsCompleted);
        settings.SetIsReady();
        await (await send.WaitAsync(Wait))!.WaitForCompletion(CancellationToken.None);
    }

    private static IReadOnlyCollection<IMessageQueueDto> Data(string name) =>
        new[] { new QueueMigrationMetadata(new Version(1, 0)) { MigrationName = name } };

    private static async Task<IEnvelope[]> Post(KafkaClientSettings settings, MessageQueueFactory factory, string topic, params string[] names)
    {
        var messageBox = BrokerFixture.MessageBox(settings, factory);
        var posted = names.Select(i => messageBox.PostMessage(topic, EventTypes.MessageQueueMigrationHistory, Data(i))).ToArray();
        var result = await messageBox.Send(CancellationToken.None);
        // Waits for delivery, bounded by Wait, before returning the posted envelopes so callers
        // can compare their ids.
        await result!.WaitForCompletion(new CancellationTokenSource(Wait).Token);
        return posted;
    }

    /// <summary>
    /// The next envelope of a subscription; the first polls may come before the group has its
    /// partitions.
    /// </summary>
    private static async Task<IEnvelope> NextEnvelope(IConsumer consumer)
    {
        IEnvelope? envelope = null;
        // Consume may give null while the group is still receiving its partitions, so the
        // fixture's WaitUntil repeats it until an envelope arrives.
        await BrokerFixture.WaitUntil(async () => (envelope = await consumer.Consume(CancellationToken.None)) != null);
        return envelope!;
    }
}
