using Autofac;
using KafkaBrokerStub;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Weltetor.Wildcat.Backend;
using Weltetor.Wildcat.Backend.Services;
using Weltetor.Wildcat.MessageQueue;

namespace Weltetor.Wildcat.MessageQueue.Tests;

/// <summary>
/// The stand-in broker on a free port, shared by the tests of a class; each test keeps to its own
/// topic prefix and group.
/// </summary>
public sealed class BrokerFixture : IDisposable
{
    public Broker Broker { get; } = Broker.Start();

    public KafkaClientSettings Settings(bool ready = true)
    {
        var id = Guid.NewGuid().ToString("N")[..8];
        var settings = new KafkaClientSettings
        {
            BootstrapServers = new[] { Broker.BootstrapServers },
            TopicPrefix = $"t{id}_",
            GroupId = $"g{id}",
            MaxConsumerBlockMs = 3000
        };
        if (ready)
            settings.SetIsReady();
        return settings;
    }

    /// <summary>
    /// The program's host on this broker, with its own prefix and group; configure replaces or adds
    /// registrations after the program's own.
    /// </summary>
    public IHost BuildHost(string prefix, Action<ContainerBuilder>? configure = null, bool kafka = true)
    {
        return BackendHost.CreateHostBuilder(new[]
            {
                $"--Kafka:BootstrapServers:0={(kafka ? Broker.BootstrapServers : "")}",
                $"--Kafka:TopicPrefix={prefix}",
                $"--Kafka:GroupId=g{prefix}",
                "--Kafka:MaxConsumerBlockMs=1000"
            })
            .ConfigureContainer<ContainerBuilder>(builder => configure?.Invoke(builder))
            .Build();
    }

    public void Dispose() => Broker.Dispose();

    public static MessageQueueFactory Factory(KafkaClientSettings settings)
    {
        return new MessageQueueFactory(Options.Create(settings), Serilog.Core.Logger.None, new InMemoryMetricsManager(Serilog.Core.Logger.None));
    }

    public static MessageBox MessageBox(KafkaClientSettings settings, MessageQueueFactory factory)
    {
        return new MessageBox(factory, new XCorrelationIdProvider(), Options.Create(settings), Serilog.Core.Logger.None);
    }

    public static async Task WaitUntil(Func<Task<bool>> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Condition not met in time");
            await Task.Delay(100);
        }
    }

    public static Task WaitUntil(Func<bool> condition, int seconds = 20) => WaitUntil(() => Task.FromResult(condition()), seconds);
}
