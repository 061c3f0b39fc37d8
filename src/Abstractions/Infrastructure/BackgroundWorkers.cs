using System.Linq.Expressions;

namespace Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers
{
    /// <summary>
    /// Runs jobs in the background, apart from the caller.
    /// </summary>
    public interface IBackgroundWorker
    {
        void Enqueue(Expression<Func<Task>> job);
    }

    /// <summary>
    /// Collects jobs; they start only when Send is called.
    /// </summary>
    public interface IBackgroundWorkerQueue
    {
        Task Queue(Expression<Func<Task>> job, CancellationToken cancellationToken);

        Task Send(CancellationToken cancellationToken);
    }

    /// <summary>
    /// What a background job tells the worker about itself.
    /// </summary>
    public interface IBackgroundJobInfo
    {
        bool GetDisallowConcurrentExecution();

        Guid? GetJobId();

        string GetTypeName();

        int GetRetryAttempts();

        string GetQueueName();

        IBackgroundJobInfo SetCorrelationId(Guid correlationId);

        IEnumerable<KeyValuePair<string, string>> GetExtraParameters();

        string GetSemaphoreId();

        string GetMutexId();
    }
}

namespace Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers.Attributes
{
    /// <summary>
    /// Leaves a member out when a job's arguments are stored.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class BackgroundWorkerJsonIgnoreAttribute : Attribute
    {
    }
}
