/*
 * Runs the real program against a broker and checks it from the outside. ProgramFixture starts one
 * host for the whole class under a random topic prefix, puts RecordingConsumerService and a
 * counting background worker in the container, and waits until the Kafka settings report ready.
 * Tests either post envelopes to "orders" through a scoped IMessageBox, or put Failbox entries
 * straight into InMemoryFailboxStore and call Interrupt on FailboxIdleObject. They then poll with
 * BrokerFixture.WaitUntil until the consumer's record or the store shows the result. All tests
 * share one host and one Handled queue, so each one filters by its own envelope id.
 */
using System.Collections.Concurrent;
using Autofac;
using Confluent.Kafka;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Weltetor.Wildcat.Backend.MessageQueue;
using Weltetor.Wildcat.Backend.Services;
using Weltetor.Wildcat.Domain.Abstractions.Dtos;
using Weltetor.Wildcat.Domain.Abstractions.Exceptions;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Clients;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Failboxes;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Services;
using Weltetor.Wildcat.MessageQueue.Failboxes;
using Weltetor.Wildcat.MessageQueue.Services;
using Weltetor.Wildcat.MessageQueue.Services.Context;

namespace Weltetor.Wildcat.MessageQueue.Tests;

/// <summary>
/// The subclasses add nothing but a type name, and RecordingConsumerService switches on that name
/// to choose success, failure or a version mismatch.
/// </summary>
public class Order : IMessageQueueDto
{
    public int OrderId { get; set; }
}

/// <summary>
/// Handle throws InvalidOperationException for this type, so a posted one is expected to end up in
/// the failbox with "fails" in its exception text.
/// </summary>
public class FailingOrder : Order;

/// <summary>
/// Handle throws VersionException(1.0, 2.0) for this type, and the retry test expects such a
/// failbox to be removed after one handling.
/// </summary>
public class VersionedOrder : Order;

/// <summary>
/// Handle throws VersionException(3.0, 2.0) for this type, and the retry test expects such a
/// failbox to stay with Tries raised.
/// </summary>
public class NewerVersionedOrder : Order;

/// <summary>
/// The block test blocks this type name so that its envelopes go through the background worker.
/// </summary>
public class BlockedOrder : Order;

/// <summary>
/// The program's consumer service as the tests see it: records what it handles, and throws for the
/// failing types.
/// </summary>
public class RecordingConsumerService : IMessageQueueConsumerService
{
    /// <summary>
    /// Every envelope is queued before the switch, including those that then throw, so tests can
    /// count handling attempts; a concurrent queue lets the host's threads add while tests read.
    /// </summary>
    public ConcurrentQueue<IEnvelope> Handled { get; } = new();

    public Task<bool> Handle(IEnvelope envelope, CancellationToken cancellationToken)
    {
        Handled.Enqueue(envelope);
        // The throw expressions run inside Handle itself, so it throws directly instead of
        // returning a faulted task.
        return envelope.TypeName switch
        {
            nameof(FailingOrder) => throw new InvalidOperationException("fails"),
            nameof(VersionedOrder) => throw new VersionException(new Version(1, 0), new Version(2, 0)),
            nameof(NewerVersionedOrder) => throw new VersionException(new Version(3, 0), new Version(2, 0)),
            _ => Task.FromResult(true)
        };
    }

    public IMessageConsumeJobContext BuildMessageConsumeJobContext(IEnvelope envelope)
    {
        // The payload is assumed non-null, and the envelope id goes in as text.
        return new ConsumeJobContext(envelope.GetPayload()!, envelope.Id.ToString());
    }
}

/// <summary>
/// Counts the jobs sent to the program's background worker.
/// </summary>
public class CountingBackgroundWorker(InProcessBackgroundWorker worker) : IBackgroundWorker
{
    /// <summary>
    /// Interlocked keeps the count exact when jobs arrive from several threads; the block test
    /// compares it before and after a post.
    /// </summary>
    public int Count;

    public void Enqueue(System.Linq.Expressions.Expression<Func<Task>> job)
    {
        Interlocked.Increment(ref Count);
        worker.Enqueue(job);
    }
}

/// <summary>
/// A data migration (no lock) of the test assembly, found like any other: it notes whether the
/// locked migrations had created the topics before it ran.
/// </summary>
public class TestDataMigration(IOptions<KafkaClientSettings> options) : IQueueMigration
{
    /// <summary>
    /// Static, so runs from every host in the process collect here; each entry carries its prefix
    /// so a test can pick out the runs of its own hosts.
    /// </summary>
    public static ConcurrentQueue<(string Prefix, bool TopicsExisted)> Runs { get; } = new();

    public string Name => nameof(TestDataMigration);

    /// <summary>
    /// Without a lock this migration is expected to run after the locked topic migrations, which
    /// the test checks through TopicsExisted.
    /// </summary>
    public bool RequireLock => false;

    public int Order => 0;

    public IDisposable? ToDisposeWhenDone => null;

    public async Task<QueueMigrationMetadata?> ExecuteAsync(MessageQueueTopicSettings messageQueueTopicSettings,
        QueueMigrationMetadata? previousData, IMessageBox messageBox, IAdmin admin, CancellationToken cancellationToken)
    {
        var topics = await admin.GetTopics(false);
        Runs.Enqueue((options.Value.TopicPrefix, topics.Any(i => i.Name == "orders") && topics.Any(i => i.Name == "customers")));
        return null;
    }
}

/// <summary>
/// The program started once on the stand-in broker, with the recording consumer service.
/// </summary>
public sealed class ProgramFixture : IAsyncLifetime
{
    public BrokerFixture Broker { get; } = new();
    public RecordingConsumerService Consumer { get; } = new();
    /// <summary>
    /// "p" plus the first 8 hex digits of a GUID, then "_": for example "p3f2a9c1b_", which keeps
    /// the topics of each fixture apart.
    /// </summary>
    public string Prefix { get; } = $"p{Guid.NewGuid():N}"[..9] + "_";
    public IHost Host { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Host = Broker.BuildHost(Prefix, builder =>
        {
            builder.RegisterInstance(Consumer).As<IMessageQueueConsumerService>();
            // Registered as itself and as a single instance so that CountingBackgroundWorker
            // receives it in its constructor, and Get<CountingBackgroundWorker>() returns the same
            // object the program uses.
            builder.RegisterType<InProcessBackgroundWorker>().AsSelf().SingleInstance();
            builder.RegisterType<CountingBackgroundWorker>().AsSelf().As<IBackgroundWorker>().SingleInstance();
        });
        await Host.StartAsync();
        var settings = Host.Services.GetRequiredService<IOptions<KafkaClientSettings>>().Value;
        // Tests post only after the client reports ready.
        await BrokerFixture.WaitUntil(settings.GetIsReady);
    }

    public async Task DisposeAsync()
    {
        // The host is stopped before it is disposed, and the broker is disposed last because the
        // host uses it until then.
        await Host.StopAsync();
        Host.Dispose();
        Broker.Dispose();
    }

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    /// <summary>
    /// The message box is resolved from a new scope, and Send's result is awaited until completion,
    /// so the message has been sent before the envelope is returned; the caller then waits for it
    /// to be consumed.
    /// </summary>
    public async Task<IEnvelope> Post(Order data, DateTime? originalTime = null)
    {
        using var scope = Host.Services.CreateScope();
        var messageBox = scope.ServiceProvider.GetRequiredService<IMessageBox>();
        var envelope = messageBox.PostMessage("orders", EventTypes.MessageQueueMigrationHistory, new[] { data }, null, originalTime);
        await (await messageBox.Send(CancellationToken.None))!.WaitForCompletion(CancellationToken.None);
        return envelope;
    }

    /// <summary>
    /// Builds the envelope with a fresh id and puts the failbox into the store directly, with no
    /// trip through the broker. The returned object lets tests watch Tries and Exception, and they
    /// look up both the store and Handled by its Id.
    /// </summary>
    public Failbox Store(Order data, DateTime originalTime)
    {
        var envelope = new Envelope("orders", Prefix, EventTypes.MessageQueueMigrationHistory, new[] { data }, null, Guid.NewGuid(), originalTime);
        var failbox = new Failbox(envelope);
        Get<InMemoryFailboxStore>().Failboxes[failbox.Id] = failbox;
        return failbox;
    }
}

/// <summary>
/// xUnit shares one ProgramFixture across all tests of this class.
/// </summary>
public class ProgramTests(ProgramFixture program) : IClassFixture<ProgramFixture>
{
    private IEnumerable<IEnvelope> HandledOf(Guid id) => program.Consumer.Handled.Where(i => i.Id == id);

    [Fact]
    public async Task Migrations_create_the_topics_record_them_run_locked_first_and_skip_them_when_up_to_date()
    {
        // A prefix of its own, so these hosts create and migrate topics the fixture never touched.
        var prefix = $"m{Guid.NewGuid():N}"[..9] + "_";
        var settings = program.Broker.Settings();
        settings.TopicPrefix = prefix;
        using var factory = BrokerFixture.Factory(settings);
        using var admin = factory.CreateNewAdmin();
        // A history record without items is skipped.
        await admin.CreateTopic(new MessageQueueTopicSettings { Name = "meta_migrations", Partitions = 1 });
        var messageBox = BrokerFixture.MessageBox(settings, factory);
        // Sent and awaited before the first host starts, so it sits ahead of anything the hosts
        // write.
        messageBox.PostMessage("meta_migrations", EventTypes.MessageQueueMigrationHistory, Array.Empty<IMessageQueueDto>());
        await (await messageBox.Send(CancellationToken.None))!.WaitForCompletion(CancellationToken.None);

        // The first run creates and records the topics and the second finds them up to date; each
        // loop waits until the data migration has run once more for this prefix before stopping
        // the host.
        for (var run = 1; run <= 2; run++)
        {
            using var host = program.Broker.BuildHost(prefix);
            await host.StartAsync();
            await BrokerFixture.WaitUntil(() => TestDataMigration.Runs.Count(i => i.Prefix == prefix) == run);
            await host.StopAsync();
        }

        // Every run saw both topics already created, which shows the locked migrations ran first.
        Assert.All(TestDataMigration.Runs.Where(i => i.Prefix == prefix), i => Assert.True(i.TopicsExisted));
        var topics = (await admin.GetTopics(false)).ToDictionary(i => i.Name, i => i.Partitions.Count);
        Assert.Equal((3, 1, 1), (topics["orders"], topics["customers"], topics["meta_migrations"]));
        var config = await admin.GetTopicConfig("customers");
        // 104857600 is 100 × 1024 × 1024 bytes and 86400000 is 24 × 60 × 60 × 1000 ms.
        Assert.Equal(("104857600", "86400000"), (config["retention.bytes"], config["retention.ms"]));

        using var consumer = factory.CreateNewConsumer();
        // Reads partition 0 from its start; the loop ends once Consume returns null.
        consumer.SetAssign(new[] { new AssignPartition("meta_migrations", 0, AssignPositionType.Absulute) });
        var history = new List<QueueMigrationMetadata>();
        while (await consumer.Consume(CancellationToken.None) is { } message)
            history.AddRange(message.GetData<QueueMigrationMetadata>());
        // The second run found both topics up to date and recorded nothing more.
        var marker = program.Get<IHostEnvironment>().ApplicationName + "_MessageQueueMigrationService";
        // The names are sorted before comparing, so the order of the records does not matter;
        // exactly three means the empty record added nothing.
        Assert.Equal(new[] { marker, "Topic_customers", "Topic_orders" }.Order(),
            history.Select(i => i.MigrationName).Order());
        Assert.All(history.Skip(1), i => Assert.Equal(new Version(1, 0), i.Version));
    }

    [Fact]
    public async Task A_consumed_envelope_reaches_Handle_with_its_data_and_is_committed()
    {
        var envelope = await program.Post(new Order { OrderId = 7 });

        await BrokerFixture.WaitUntil(() => HandledOf(envelope.Id).Any());
        var handled = HandledOf(envelope.Id).Single();
        Assert.Equal(("orders", nameof(Order), 7), (handled.Topic, handled.TypeName, handled.GetData<Order>().Single().OrderId));

        // A plain Confluent consumer, used only to query the offsets committed under group "g"
        // plus the prefix, the group this test expects the program to use.
        using var consumer = new ConsumerBuilder<Ignore, Ignore>(new ConsumerConfig
        {
            BootstrapServers = program.Broker.Broker.BootstrapServers,
            GroupId = "g" + program.Prefix
        }).Build();
        var partition = new TopicPartition(program.Prefix + "orders", handled.GetPayload()!.Metadata!.Partition);
        // A Kafka committed offset is the next offset to read, so a value above the handled
        // message's offset means that message was committed.
        await BrokerFixture.WaitUntil(() => consumer.Committed(new[] { partition }, TimeSpan.FromSeconds(5)).Single().Offset.Value
                                            > handled.GetPayload()!.Metadata!.Offset);
    }

    [Fact]
    public async Task An_envelope_whose_Handle_throws_lands_in_the_failbox()
    {
        var envelope = await program.Post(new FailingOrder());

        await BrokerFixture.WaitUntil(() => program.Get<InMemoryFailboxStore>().Failboxes.ContainsKey(envelope.Id));
        Assert.Contains("fails", program.Get<InMemoryFailboxStore>().Failboxes[envelope.Id].Exception);
    }

    [Fact]
    public async Task An_envelope_of_a_blocked_type_runs_as_a_background_job()
    {
        using (var scope = program.Host.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<MessageQueueBackgroundJobService>().BlockType(nameof(BlockedOrder), CancellationToken.None);
        var worker = program.Get<CountingBackgroundWorker>();
        // The count is taken first because the worker is shared with other tests; exactly one more
        // job must follow the post.
        var jobs = worker.Count;

        var envelope = await program.Post(new BlockedOrder { OrderId = 9 });

        await BrokerFixture.WaitUntil(() => HandledOf(envelope.Id).Any());
        Assert.Equal(jobs + 1, worker.Count);
        Assert.Equal(9, HandledOf(envelope.Id).Single().GetData<Order>().Single().OrderId);
    }

    [Fact]
    public async Task A_stored_failbox_is_retried_through_Handle_and_removed_on_success()
    {
        var failbox = program.Store(new Order { OrderId = 1 }, DateTime.UtcNow);
        // The test relies on Interrupt to start a failbox pass instead of waiting for the next
        // one.
        program.Get<FailboxIdleObject>().Interrupt();

        await BrokerFixture.WaitUntil(() => !program.Get<InMemoryFailboxStore>().Failboxes.ContainsKey(failbox.Id));
        Assert.Single(HandledOf(failbox.Id));
    }

    [Fact]
    public async Task A_failing_or_newer_version_retry_raises_Tries_while_old_and_older_version_failures_are_removed()
    {
        var failing = program.Store(new FailingOrder(), DateTime.UtcNow);
        var newer = program.Store(new NewerVersionedOrder(), DateTime.UtcNow);
        // Stored as 31 days old; the test expects it dropped on age alone, without being handled.
        var old = program.Store(new Order(), DateTime.UtcNow.AddDays(-31));
        var versioned = program.Store(new VersionedOrder(), DateTime.UtcNow);
        program.Get<FailboxIdleObject>().Interrupt();

        var failboxes = program.Get<InMemoryFailboxStore>().Failboxes;
        // The Tries checks read the Failbox objects returned by Store, so they see changes while
        // the dictionary is polled.
        await BrokerFixture.WaitUntil(() => failing.Tries == 1 && newer.Tries == 1 && !failboxes.ContainsKey(old.Id) && !failboxes.ContainsKey(versioned.Id));
        Assert.True(failboxes.ContainsKey(failing.Id) && failboxes.ContainsKey(newer.Id));
        Assert.Contains("fails", failing.Exception);
        Assert.Empty(HandledOf(old.Id));
        Assert.Single(HandledOf(versioned.Id));
    }

    [Fact]
    public async Task The_background_job_service_blocks_and_unblocks_a_type()
    {
        using var scope = program.Host.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<MessageQueueBackgroundJobService>();
        // Built locally with no id given and never sent; only its type name matters to
        // CheckIsBackground.
        var envelope = new Envelope("orders", program.Prefix, EventTypes.MessageQueueMigrationHistory, new[] { new Order() }, null, null, DateTime.UtcNow);
        var none = CancellationToken.None;

        Assert.False(await service.CheckIsBackground(envelope, none));
        await service.BlockType(nameof(Order), none);
        Assert.True(await service.CheckIsBackground(envelope, none));
        // A time in the past lifts the block; null at the next step blocks with no end.
        await service.BlockTypeUntil(nameof(Order), DateTime.UtcNow.AddMinutes(-1), none);
        Assert.False(await service.CheckIsBackground(envelope, none));
        await service.BlockTypeUntil(nameof(Order), null, none);
        Assert.True(await service.CheckIsBackground(envelope, none));
        await service.BlockTypeUntil(nameof(Order), DateTime.UtcNow.AddMinutes(-1), none);
        Assert.False(await service.CheckIsBackground(envelope, none));
    }

    [Fact]
    public async Task The_program_handles_an_envelope_by_reading_its_data_and_throws_for_malformed_data()
    {
        // Built directly with a logger that writes nothing, without the host.
        var service = new ProgramConsumerService(Serilog.Core.Logger.None);
        var envelope = new Envelope("orders", "", EventTypes.MessageQueueMigrationHistory, new[] { new Order { OrderId = 3 } }, null, null, DateTime.UtcNow);

        Assert.True(await service.Handle(envelope, CancellationToken.None));
        // A payload whose Value is not JSON makes Handle throw a JsonException or a subtype of it.
        await Assert.ThrowsAnyAsync<JsonException>(() => service.Handle(new Envelope("", new MessagePayload { Value = "not json" }), CancellationToken.None));
    }
}
