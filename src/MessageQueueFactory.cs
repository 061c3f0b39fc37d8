/*
 * Creates the message queue clients from the bound settings. Pooled producers are built together
 * on first use and handed out round-robin through an atomic counter; only these are disposed with
 * the factory. Each Create call returns a new admin, consumer or producer, which its caller owns.
 */
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Clients;
using Weltetor.Wildcat.Domain.Abstractions.Metrics;
using Weltetor.Wildcat.MessageQueue.Clients;
using Microsoft.Extensions.Options;
using Serilog;

namespace Weltetor.Wildcat.MessageQueue;

/// <summary>
/// Makes the message queue clients: a pool of PooledProducers producers (at least one), taken in
/// turn, and a new admin, consumer or producer for each Create call.
/// </summary>
public class MessageQueueFactory : IMessageQueueFactory, IDisposable
{
    private readonly KafkaClientSettings _settings;
    private readonly ILogger _logger;
    private readonly IMetricsManager _metricsManager;
    private readonly Lazy<IProducer[]> _pool;
    /// <summary>
    /// Starts at -1, so the first increment picks index 0.
    /// </summary>
    private int _next = -1;

    public MessageQueueFactory(IOptions<KafkaClientSettings> options, ILogger logger, IMetricsManager metricsManager)
    {
        _settings = options.Value;
        _logger = logger;
        _metricsManager = metricsManager;
        // The pool is built on the first GetPooledProducer call; a PooledProducers of 0 or below
        // still yields one producer.
        _pool = new Lazy<IProducer[]>(() => Enumerable.Range(0, Math.Max(_settings.PooledProducers, 1))
            .Select(_ => CreateNewProducer()).ToArray());
    }

    public IProducer GetPooledProducer()
    {
        var pool = _pool.Value;
        // The uint cast keeps the index valid after the counter wraps. After int.MaxValue the
        // counter becomes int.MinValue, which as uint is 2147483648, and 2147483648 % 3 is 2.
        return pool[(int)((uint)Interlocked.Increment(ref _next) % pool.Length)];
    }

    public IAdmin CreateNewAdmin()
    {
        // A new client on every call; the caller must dispose it.
        return new Admin(_settings, _logger);
    }

    public IConsumer CreateNewConsumer()
    {
        return new Consumer(_logger, _settings);
    }

    public IProducer CreateNewProducer()
    {
        return new Producer(_logger, _settings, Guid.NewGuid(), _metricsManager);
    }

    public void Dispose()
    {
        // Producers are disposed only if the pool was built, so disposal never creates them.
        if (_pool.IsValueCreated)
        {
            foreach (var producer in _pool.Value)
            {
                producer.Dispose();
            }
        }

        GC.SuppressFinalize(this);
    }
}
