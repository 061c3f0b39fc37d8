using System.Collections.Concurrent;
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Weltetor.Wildcat.Domain.Abstractions.Metrics;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;
using Weltetor.Wildcat.Domain.Abstractions.Services.Locking;
using Weltetor.Wildcat.Domain.Abstractions.Services.Threads;

namespace Weltetor.Wildcat.Backend.Services;

/// <summary>
/// Locks within this process: one holder per lock id at a time.
/// </summary>
public class InMemoryLockManager(ILogger logger) : ILockManager
{
    /// <summary>
    /// One semaphore per lock id, created on first use and never removed.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _locks = new();

    public async Task<ILock> TryLockAsync(Guid lockId, CancellationToken cancellationToken = default)
    {
        var semaphore = _locks.GetOrAdd(lockId, _ => new SemaphoreSlim(1, 1));
        // A zero wait returns at once: Successful is false if another holder has the lock, and the
        // caller is not blocked.
        return new Lock(semaphore, await semaphore.WaitAsync(TimeSpan.Zero, cancellationToken));
    }

    /// <summary>
    /// This call waits until the lock is free; cancellation throws instead of returning an
    /// unsuccessful lock.
    /// </summary>
    public async Task<ILock> LockAsync(Guid lockId, CancellationToken cancellationToken)
    {
        var semaphore = _locks.GetOrAdd(lockId, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync(cancellationToken);
        return new Lock(semaphore, true);
    }

    public void RegisterLockName(Guid lockId, string name)
    {
        logger.Debug("Lock {LockId} is named {LockName}", lockId, name);
    }

    private sealed class Lock(SemaphoreSlim semaphore, bool successful) : ILock
    {
        /// <summary>
        /// Set to 1 on the first release, so disposing twice releases the semaphore only once.
        /// </summary>
        private int _released;

        public bool Successful { get; } = successful;

        public ValueTask DisposeAsync()
        {
            // A failed TryLock never acquired the semaphore, so it must not release it.
            if (Successful && Interlocked.Exchange(ref _released, 1) == 0)
            {
                semaphore.Release();
            }

            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>
/// Named hashes of strings, kept in memory.
/// </summary>
public class InMemoryCacheDatabase : ICacheDatabase
{
    private readonly ConcurrentDictionary<string, HashSet> _hashSets = new();

    public Task<ICacheHashSet> HashSetAsync(string name, CancellationToken cancellationToken = default)
    {
        // The same name always returns the same hash, created empty on first request.
        return Task.FromResult<ICacheHashSet>(_hashSets.GetOrAdd(name, _ => new HashSet()));
    }

    private sealed class HashSet : ICacheHashSet
    {
        private readonly ConcurrentDictionary<string, string> _values = new();

        public Task<string?> GetAsync(string key, CancellationToken cancellationToken)
        {
            // A missing key yields null.
            return Task.FromResult(_values.TryGetValue(key, out var value) ? value : null);
        }

        public Task SetAsync(string key, string value, bool overwrite, CancellationToken cancellationToken)
        {
            // With overwrite false, an existing value is kept and the new one is dropped.
            if (overwrite)
                _values[key] = value;
            else
                _values.TryAdd(key, value);
            return Task.CompletedTask;
        }

        public Task RemoveAsync(string key, CancellationToken cancellationToken)
        {
            _values.TryRemove(key, out _);
            return Task.CompletedTask;
        }
    }
}

/// <summary>
/// Runs each job on the thread pool. As a job store would, it keeps the call as its method and
/// argument values, and resolves the service that runs it anew, in a scope of its own, when the job
/// runs; a failed job is logged.
/// </summary>
public class InProcessBackgroundWorker(IServiceProvider serviceProvider, ILogger logger) : IBackgroundWorker
{
    public void Enqueue(Expression<Func<Task>> job)
    {
        // The job body must be a single method call; any other shape fails this cast on the
        // caller's thread.
        var call = (MethodCallExpression)job.Body;
        // The argument expressions are evaluated now, at enqueue time. For `() => svc.Run(id)`,
        // the value of id is captured here. The svc instance itself is not captured.
        var arguments = call.Arguments.Select(i => Expression.Lambda(i).Compile().DynamicInvoke()).ToArray();
        // Fire and forget: the caller never waits, and failures only reach the log.
        _ = Task.Run(async () =>
        {
            try
            {
                using var scope = serviceProvider.CreateScope();
                // The target is resolved anew from the job's own scope by the declared type of the
                // call's object expression; a static method has no target.
                var target = call.Object == null ? null : scope.ServiceProvider.GetRequiredService(call.Object.Type);
                // The invoked method must return a Task; awaiting it keeps the scope alive until
                // the job ends.
                await (Task)call.Method.Invoke(target, arguments)!;
            }
            catch (Exception e)
            {
                logger.Error(e, "Background job {Job} failed", call.Method.Name);
            }
        });
    }
}

/// <summary>
/// Holds the jobs of a scope until Send hands them to the background worker.
/// </summary>
public class InProcessBackgroundWorkerQueue(IBackgroundWorker backgroundWorker) : IBackgroundWorkerQueue
{
    /// <summary>
    /// The queue is registered per scope, so each scope holds only its own jobs.
    /// </summary>
    private readonly ConcurrentQueue<Expression<Func<Task>>> _jobs = new();

    public Task Queue(Expression<Func<Task>> job, CancellationToken cancellationToken)
    {
        _jobs.Enqueue(job);
        return Task.CompletedTask;
    }

    public Task Send(CancellationToken cancellationToken)
    {
        // Jobs are drained in the order they were queued; anything queued after draining waits for
        // the next Send.
        while (_jobs.TryDequeue(out var job))
        {
            backgroundWorker.Enqueue(job);
        }

        return Task.CompletedTask;
    }
}

/// <summary>
/// Gauges kept in memory; each change is logged at debug level.
/// </summary>
public class InMemoryMetricsManager(ILogger logger) : IMetricsManager
{
    private readonly ConcurrentDictionary<string, double> _gauges = new();

    public void InitializeGauge(string name, string description)
    {
        // Initializing an existing gauge keeps its value; a new gauge starts at 0.
        _gauges.TryAdd(name, 0);
        logger.Debug("Gauge {GaugeName}: {GaugeDescription}", name, description);
    }

    public void Set(string name, double value)
    {
        // Setting an unknown name creates the gauge.
        _gauges[name] = value;
        logger.Debug("Gauge {GaugeName} = {GaugeValue}", name, value);
    }
}

public class ThreadLanguageService : IThreadLanguageService
{
    public void SetThreadLanguage(CultureInfo? culture)
    {
        // A null culture leaves the current culture unchanged.
        if (culture == null)
            return;
        // Both the formatting culture and the UI culture are set, so messages and number formats
        // follow the envelope.
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }
}

public class XCorrelationIdProvider : IXCorrelationIdProvider
{
    /// <summary>
    /// Null until set; one provider exists per scope.
    /// </summary>
    public Guid? CorrelationId { get; private set; }

    public void SetCorrelationId(Guid correlationId)
    {
        CorrelationId = correlationId;
    }
}

public class EnvironmentService(IHostEnvironment hostEnvironment) : IEnvironmentService
{
    public string ApplicationName => hostEnvironment.ApplicationName;
}
