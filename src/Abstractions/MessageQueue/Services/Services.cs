namespace Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Services;

public interface IMessageQueueSettings
{
    bool GetIsEnabled();

    void SetIsReady();

    bool GetIsReady();
}

/// <summary>
/// The topics the program consumes.
/// </summary>
public interface IMessageQueueTopicsService
{
    IReadOnlyCollection<AssignPartition> GetConsumeTopics();
}

/// <summary>
/// The program's handling of consumed envelopes.
/// </summary>
public interface IMessageQueueConsumerService
{
    /// <summary>
    /// Handles the envelope; false when it was not handled.
    /// </summary>
    Task<bool> Handle(IEnvelope envelope, CancellationToken cancellationToken);

    IMessageConsumeJobContext BuildMessageConsumeJobContext(IEnvelope envelope);
}

/// <summary>
/// The program's part of the topic migrations, which MessageQueueMigrationHostedService runs.
/// </summary>
public interface IMessageQueueMigrationService
{
    CancellationToken ApplicationCancellationToken { get; }

    Guid SharedMigrationLockId { get; }

    Guid SharedDataMigrationLockId { get; }

    /// <summary>
    /// The settings to migrate with; null or disabled skips the migrations.
    /// </summary>
    Task<IMessageQueueSettings?> StartMigrationAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Called when the locked migrations are done, or skipped; the queue is ready from then on.
    /// </summary>
    Task CriticalMigrationsFinishedAsync(CancellationToken cancellationToken);

    IEnumerable<IQueueMigration?> BuildMigrations(IEnumerable<Type> migrationTypes);

    IMessageBox BuildMigrationMessageBox(IQueueMigration migration);

    Task MigrationDone(IQueueMigration migration, Exception? error, CancellationToken cancellationToken);

    Task MigrationsFinishedAsync(Exception? error, CancellationToken cancellationToken);
}
