using System.Collections.Concurrent;
using Weltetor.Wildcat.Domain.Abstractions;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Failboxes;

namespace Weltetor.Wildcat.Backend.Services;

/// <summary>
/// The failboxes of the process.
/// </summary>
public class InMemoryFailboxStore
{
    public ConcurrentDictionary<Guid, Failbox> Failboxes { get; } = new();
}

/// <summary>
/// The failbox repository of a scope and its unit of work: adds and removes are staged and
/// applied to the store on SaveChangesAsync.
/// </summary>
public class InMemoryFailboxRepository(InMemoryFailboxStore store) : IFailboxRepository, IUnitOfWork
{
    private readonly List<(Failbox Failbox, bool Add)> _changes = new();

    public Task<Failbox?> GetByIdAsync(Guid id, CancellationToken cancellationToken, bool tracking = true)
    {
        return Task.FromResult(store.Failboxes.TryGetValue(id, out var failbox) ? failbox : null);
    }

    public void Add(Failbox failbox)
    {
        _changes.Add((failbox, true));
    }

    public void Remove(Failbox failbox)
    {
        _changes.Add((failbox, false));
    }

    public Task<IReadOnlyCollection<Failbox>> GetNextRetryFailuresAsync(int count, CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        return Task.FromResult<IReadOnlyCollection<Failbox>>(store.Failboxes.Values
            .Where(i => i.NextRetryUtc <= now)
            .OrderBy(i => i.NextRetryUtc)
            .Take(count)
            .ToList());
    }

    /// <summary>
    /// The time until the next retry is due; a minute when there is no failbox.
    /// </summary>
    public Task<TimeSpan> GetTimeUntilNextAsync(CancellationToken cancellationToken)
    {
        var next = store.Failboxes.Values.Select(i => (DateTime?)i.NextRetryUtc).Min();
        return Task.FromResult(next.HasValue ? next.Value - DateTime.UtcNow : TimeSpan.FromMinutes(1));
    }

    public Task<long> GetLongCountAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult((long)store.Failboxes.Count);
    }

    public Task SaveChangesAsync(CancellationToken cancellationToken)
    {
        foreach (var (failbox, add) in _changes)
        {
            if (add)
                store.Failboxes.TryAdd(failbox.Id, failbox);
            else
                store.Failboxes.TryRemove(failbox.Id, out _);
        }

        _changes.Clear();
        return Task.CompletedTask;
    }
}
