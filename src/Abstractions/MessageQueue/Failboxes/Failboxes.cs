namespace Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Failboxes;

/// <summary>
/// Where envelopes whose handling failed go, and how they come back for a retry.
/// </summary>
public interface IFailboxService
{
    /// <summary>
    /// Stages the envelope with its exception; false when it was not added.
    /// </summary>
    Task<bool> AddAsync(Exception ex, IEnvelope envelope, CancellationToken cancellationToken);

    Task CommitAsync(CancellationToken cancellationToken);

    Task<IReadOnlyCollection<Failbox>> GetNextRetryFailuresAsync(CancellationToken cancellationToken);

    Task RemoveFailboxAsync(Failbox failbox, CancellationToken cancellationToken);

    Task<TimeSpan> GetTimeUntilNextAsync(CancellationToken cancellationToken);

    Task<long> GetFailboxCountAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Stored failboxes; Add and Remove are staged until the unit of work saves them.
/// </summary>
public interface IFailboxRepository
{
    Task<Failbox?> GetByIdAsync(Guid id, CancellationToken cancellationToken, bool tracking = true);

    void Add(Failbox failbox);

    void Remove(Failbox failbox);

    /// <summary>
    /// At most count failboxes whose retry is due, the longest due first.
    /// </summary>
    Task<IReadOnlyCollection<Failbox>> GetNextRetryFailuresAsync(int count, CancellationToken cancellationToken);

    /// <summary>
    /// The time until the next retry is due.
    /// </summary>
    Task<TimeSpan> GetTimeUntilNextAsync(CancellationToken cancellationToken);

    Task<long> GetLongCountAsync(CancellationToken cancellationToken);
}
