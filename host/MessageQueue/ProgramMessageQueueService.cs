/*
 * Supplies the program's topics and drives the topic migrations over the configured settings. The
 * topic names are the keys of TopicSettings. They feed both the consume list and the migrations,
 * where one TopicMigration is built per topic. Once the critical migrations finish,
 * CriticalMigrationsFinishedAsync marks the settings ready. The consumer hosted service waits for
 * that flag before it subscribes.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Serilog;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Services;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Weltetor.Wildcat.MessageQueue;

namespace Weltetor.Wildcat.Backend.MessageQueue;

/// <summary>
/// The program's topics and its part of the topic migrations: the topics are those of the
/// "Kafka:TopicSettings" section, each created by its own TopicMigration.
/// </summary>
public class ProgramMessageQueueService(
    IOptions<KafkaClientSettings> options,
    IHostApplicationLifetime lifetime,
    IServiceProvider serviceProvider,
    IMessageQueueFactory messageQueueFactory,
    IXCorrelationIdProvider xCorrelationIdProvider,
    ILogger logger) : IMessageQueueTopicsService, IMessageQueueMigrationService
{
    private readonly KafkaClientSettings _settings = options.Value;

    /// <summary>
    /// Migrations are cancelled when the host begins stopping.
    /// </summary>
    public CancellationToken ApplicationCancellationToken => lifetime.ApplicationStopping;

    /// <summary>
    /// Fixed ids, so every process of the program contends for the same two migration locks.
    /// </summary>
    public Guid SharedMigrationLockId { get; } = Guid.Parse("5d0f3c52-1f7e-4b55-9a53-6a2f4c1e8b01");

    public Guid SharedDataMigrationLockId { get; } = Guid.Parse("5d0f3c52-1f7e-4b55-9a53-6a2f4c1e8b02");

    public IReadOnlyCollection<AssignPartition> GetConsumeTopics()
    {
        // Each topic is paired with partition 0 and AssignPositionType.Set.
        return GetTopicNames().Select(i => new AssignPartition(i, 0, AssignPositionType.Set)).ToList();
    }

    public Task<IMessageQueueSettings?> StartMigrationAsync(CancellationToken cancellationToken)
    {
        // The migrations run against the same settings object that is later marked ready.
        return Task.FromResult<IMessageQueueSettings?>(_settings);
    }

    public Task CriticalMigrationsFinishedAsync(CancellationToken cancellationToken)
    {
        // The readiness flag on the shared settings releases the consumer's polling loop.
        _settings.SetIsReady();
        return Task.CompletedTask;
    }

    /// <summary>
    /// TopicMigration is expanded into one instance per topic; any other type is built through the
    /// service provider. The `as` cast yields null for a type that is not an IQueueMigration.
    /// Example: topics "a" and "b" with types [TopicMigration, X] yield TopicMigration("a"),
    /// TopicMigration("b") and an X.
    /// </summary>
    public IEnumerable<IQueueMigration?> BuildMigrations(IEnumerable<Type> migrationTypes)
    {
        foreach (var type in migrationTypes)
        {
            if (type == typeof(TopicMigration))
            {
                foreach (var topic in GetTopicNames())
                    yield return new TopicMigration(topic);
            }
            else
            {
                yield return ActivatorUtilities.CreateInstance(serviceProvider, type) as IQueueMigration;
            }
        }
    }

    public IMessageBox BuildMigrationMessageBox(IQueueMigration migration)
    {
        // Each call gets a new message box; the migration passed in does not shape it.
        return new MessageBox(messageQueueFactory, xCorrelationIdProvider, options, logger);
    }

    public Task MigrationDone(IQueueMigration migration, Exception? error, CancellationToken cancellationToken)
    {
        // A failed migration is only logged; the error is not rethrown.
        if (error != null)
            logger.Error(error, "Migration {MigrationName} failed", migration.Name);
        return Task.CompletedTask;
    }

    public Task MigrationsFinishedAsync(Exception? error, CancellationToken cancellationToken)
    {
        logger.Information("Message queue migrations finished {Outcome}", error == null ? "successfully" : "with an error");
        return Task.CompletedTask;
    }

    private IEnumerable<string> GetTopicNames()
    {
        // Without TopicSettings there are no topics, so nothing is consumed and no topic migration
        // is built.
        return _settings.TopicSettings?.Keys ?? Enumerable.Empty<string>();
    }
}
