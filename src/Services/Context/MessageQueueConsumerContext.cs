using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;

namespace Weltetor.Wildcat.MessageQueue.Services.Context;

/// <summary>
/// Per-consumer state shared between the consumer thread and its workers. It holds a bounded
/// channel of consume job contexts, created with capacity 5, waiting when full and allowing one
/// writer. It also holds a cancellation token linked to the caller's token and an internal source,
/// and a running-task counter capped by MaxTasks. Disposing cancels, interrupts and joins the
/// consumer thread, then completes the channel.
/// </summary>
internal class MessageQueueConsumerContext : IMessageQueueConsumerContext
{
    private readonly BoundedChannelOptions _boundedChannelOptions;
    private readonly Channel<ConsumeJobContext> _channel;
    private readonly CancellationTokenSource _cancellationTokenSource;
    private readonly CancellationTokenSource _cancellationTokenSourceLink;
    private bool _disposedValue;
    private long _tasks;
    private long _maxTasks;

    
    internal MessageQueueConsumerContext(IReadOnlyCollection<AssignPartition> consumeTopics, CancellationToken cancellationToken, System.Threading.Thread consumerThread)
    {
        // The task limit starts at 1 until SetMaxConcurrentTasks changes it.
        _maxTasks = 1;
        _tasks = 0;
        _boundedChannelOptions = new BoundedChannelOptions(5)
        {
            AllowSynchronousContinuations = true,
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false,
            SingleWriter = true
        };
        _channel = Channel.CreateBounded<ConsumeJobContext>(_boundedChannelOptions);
        _cancellationTokenSource = new CancellationTokenSource();
        _cancellationTokenSourceLink = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cancellationTokenSource.Token);
        ConsumeTopics = consumeTopics;
        ConsumerThread = consumerThread;
    }

    public IReadOnlyCollection<AssignPartition> ConsumeTopics { get; }
    public CancellationToken CancellationToken => _cancellationTokenSourceLink.Token;
    public System.Threading.Thread ConsumerThread { get; }

    public long CurrentTasks => Interlocked.Read(ref _tasks);

    public long MaxTasks => _maxTasks;

    ~MessageQueueConsumerContext()
    {
        Dispose(false);
    }

    public Channel<ConsumeJobContext> GetChannel()
    {
        return _channel;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public void SetMaxConcurrentTasks(long maxTasks)
    {
        // Values are clamped to 1..100, e.g. 0 becomes 1 and 250 becomes 100. The options capacity
        // is then written as five per task, e.g. 4 gives 20.
        _maxTasks = Math.Clamp(maxTasks, 1, 100);
        _boundedChannelOptions.Capacity = Convert.ToInt32(_maxTasks * 5);
    }

    internal void TaskFinished()
    {
        Interlocked.Decrement(ref _tasks);
    }

    /// <summary>
    /// Returns false at the limit. Otherwise it counts the new task, which must later be balanced
    /// by TaskFinished.
    /// </summary>
    internal bool CheckShouldCreateNewTask()
    {
        if (CurrentTasks >= _maxTasks) return false;
        
        Interlocked.Increment(ref _tasks);
        return true;
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            try
            {
                // Cancelling first signals the linked token to workers before the consumer thread
                // is interrupted and joined.
                _cancellationTokenSource.Cancel();
                _disposedValue = true;
                ConsumerThread.Interrupt();
                ConsumerThread.Join();
            }
            catch
            {
                // We are disposing the context... Don't even care what happens.
            }
            finally
            {
                // These run even when the steps above throw, so writers are completed and both
                // token sources released.
                _channel.Writer.Complete();
                _cancellationTokenSource.Dispose();
                _cancellationTokenSourceLink.Dispose();
            }
        }
    }
}
