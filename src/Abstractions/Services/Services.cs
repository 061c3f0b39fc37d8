using System.Globalization;

namespace Weltetor.Wildcat.Domain.Abstractions.Services
{
    /// <summary>
    /// The X-CorrelationId of the work running in the current scope.
    /// </summary>
    public interface IXCorrelationIdProvider
    {
        Guid? CorrelationId { get; }

        void SetCorrelationId(Guid correlationId);
    }

    public interface IEnvironmentService
    {
        string ApplicationName { get; }
    }
}

namespace Weltetor.Wildcat.Domain.Abstractions.Services.Locking
{
    /// <summary>
    /// Named locks shared by the instances of the application.
    /// </summary>
    public interface ILockManager
    {
        /// <summary>
        /// Takes the lock if it is free; the result tells whether it was taken.
        /// </summary>
        Task<ILock> TryLockAsync(Guid lockId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Waits until the lock is taken or the token is cancelled.
        /// </summary>
        Task<ILock> LockAsync(Guid lockId, CancellationToken cancellationToken);

        void RegisterLockName(Guid lockId, string name);
    }

    /// <summary>
    /// A lock attempt; disposing a successful one releases the lock.
    /// </summary>
    public interface ILock : IAsyncDisposable
    {
        bool Successful { get; }
    }
}

namespace Weltetor.Wildcat.Domain.Abstractions.Services.Threads
{
    public interface IThreadLanguageService
    {
        /// <summary>
        /// Sets the culture of the current thread; null leaves it as it is.
        /// </summary>
        void SetThreadLanguage(CultureInfo? culture);
    }
}

namespace Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase
{
    public interface ICacheDatabase
    {
        Task<ICacheHashSet> HashSetAsync(string name, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// A named hash of string values in the cache.
    /// </summary>
    public interface ICacheHashSet
    {
        Task<string?> GetAsync(string key, CancellationToken cancellationToken);

        /// <summary>
        /// Stores the value; an existing value is replaced only when overwrite is true.
        /// </summary>
        Task SetAsync(string key, string value, bool overwrite, CancellationToken cancellationToken);

        Task RemoveAsync(string key, CancellationToken cancellationToken);
    }
}
