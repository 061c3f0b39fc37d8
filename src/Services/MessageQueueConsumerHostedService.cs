/*
 * Hosts the consumer. StartAsync starts a background task that waits until the settings are ready,
 * then subscribes and starts a dedicated consumer thread. That thread writes each envelope to the
 * context's channel and asks the context whether to start another worker. Each worker handles an
 * envelope in its own scope, routes failures to the failbox and then commits. StopAsync cancels,
 * awaits the start task, disposes the context, waits for the workers and only then disposes the
 * consumer they commit through.
 */
using Weltetor.Wildcat.Domain.Abstractions.Extensions;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Clients;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Failboxes;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Services;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Weltetor.Wildcat.Domain.Abstractions.Services.Threads;
using Weltetor.Wildcat.MessageQueue.Services.Context;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Context;

namespace Weltetor.Wildcat.MessageQueue.Services;

/// <summary>
/// Consumes the program's topics: a consumer thread writes each envelope to the channel of its
/// MessageQueueConsumerContext, and up to MaxTasks workers handle them, each in its own scope, and
/// commit them.
/// </summary>
public class MessageQueueConsumerHostedService(
    ILogger logger,
    IServiceProvider serviceProvider,
    IOptions<KafkaClientSettings> optionsKafka,
    IMessageQueueTopicsService messageQueueTopicsService,
    IMessageQueueFactory messageQueueFactory) : IHostedService, IDisposable
{
    /// <summary>
    /// How long BlockType keeps a type in the background.
    /// </summary>
    public static TimeSpan ConsumerBlockType => TimeSpan.FromMinutes(5);

    /// <summary>
    /// One token ends the readiness wait, the consumer thread and the workers.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    /// <summary>
    /// Null when the options are missing; StartConsumingAsync checks for that.
    /// </summary>
    private readonly KafkaClientSettings _kafkaClientSettings = optionsKafka?.Value!;
    /// <summary>
    /// Guarded by a lock, because the consumer thread adds workers while StopAsync copies the list.
    /// </summary>
    private readonly List<Task> _workers = new();
    private MessageQueueConsumerContext? _context;
    private IConsumer? _consumer;
    private Task? _task;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        logger.Information("Starting MessageQueueConsumerHostedService");
        // Not awaited, so host start-up is not held up by the wait for the migrations.
        _task = StartConsumingAsync(_cancellationTokenSource.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        logger.Information("Stopping MessageQueueConsumerHostedService");
        // Cancelling first breaks the readiness loop, so the start task cannot hang StopAsync.
        _cancellationTokenSource.Cancel();
        if (_task != null)
        {
            // Once the start task has ended, _context and _consumer are either set or will never
            // be.
            await _task.ConfigureAwait(false);
        }

        // Cancels and joins the consumer thread; the workers then end with the channel.
        _context?.Dispose();
        Task[] workers;
        lock (_workers)
        {
            // The copy is taken under the lock, so it can be awaited without blocking the consumer
            // thread.
            workers = _workers.ToArray();
        }

        await Task.WhenAll(workers).ConfigureAwait(false);
        // The consumer is disposed only after the workers end, because they commit through it.
        _consumer?.Dispose();
        _consumer = null;
    }

    public void Dispose()
    {
        _cancellationTokenSource.Cancel();
        _context?.Dispose();
        _consumer?.Dispose();
        _cancellationTokenSource.Dispose();
        GC.SuppressFinalize(this);
    }

    private async Task StartConsumingAsync(CancellationToken cancellationToken)
    {
        try
        {
            // With Kafka disabled or not configured, no consumer is created and the service stays
            // idle.
            if (_kafkaClientSettings == null || !_kafkaClientSettings.GetIsEnabled())
            {
                logger.Warning("Kafka settings missing or disabled, skipping consuming.");
                return;
            }

            // The topics exist once the critical migrations have set the settings ready.
            while (!_kafkaClientSettings.GetIsReady())
            {
                // Polls every 100 ms; cancellation throws, and the catch below ends the task
                // quietly.
                await Task.Delay(100, cancellationToken);
            }

            var topics = messageQueueTopicsService.GetConsumeTopics();
            logger.Information("Consuming topics {Topics}", string.Join(",", topics.Select(i => i.Topic)));
            var consumer = messageQueueFactory.CreateNewConsumer();
            _consumer = consumer;
            // Subscribes by distinct topic name only; the full assignments go to the context.
            consumer.SetSubscription(topics.Select(i => i.Topic).Distinct());

            // The thread needs the context and the context needs the thread. The lambda therefore
            // captures the variable, which is assigned before Start.
            MessageQueueConsumerContext? context = null;
            var thread = new Thread(() => Consume(context!, consumer)) { IsBackground = true, Name = "MessageQueueConsumer" };
            context = new MessageQueueConsumerContext(topics, cancellationToken, thread);
            _context = context;
            thread.Start();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            logger.Error(e, "MessageQueueConsumerHostedService could not start consuming");
        }
    }

    private void Consume(MessageQueueConsumerContext context, IConsumer consumer)
    {
        var cancellationToken = context.CancellationToken;
        var writer = context.GetChannel().Writer;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Consume blocks this thread; a null envelope only means nothing arrived this
                // round.
                var envelope = consumer.Consume(cancellationToken).GetAwaiter().GetResult();
                if (envelope == null)
                {
                    continue;
                }

                // Blocks the consumer thread until the channel accepts the job.
                writer.WriteAsync(new ConsumeJobContext(context, consumer, envelope), cancellationToken).AsTask().GetAwaiter().GetResult();
                // A new worker starts only when the context asks for one; each worker's
                // TaskFinished reports back to it.
                if (context.CheckShouldCreateNewTask())
                {
                    lock (_workers)
                    {
                        _workers.Add(Task.Run(() => WorkAsync(context, cancellationToken)));
                    }
                }
            }
        }
        catch (Exception e) when (e is OperationCanceledException or ThreadInterruptedException)
        {
        }
        catch (Exception e)
        {
            logger.Error(e, "Message queue consumer stopped");
        }
    }

    private async Task WorkAsync(MessageQueueConsumerContext context, CancellationToken cancellationToken)
    {
        var reader = context.GetChannel().Reader;
        try
        {
            // A worker keeps reading until the channel completes or the token is cancelled.
            while (await reader.WaitToReadAsync(cancellationToken))
            {
                while (reader.TryRead(out var job))
                {
                    await HandleAsync(job, cancellationToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Runs even on cancellation, so the context's worker count stays correct.
            context.TaskFinished();
        }
    }

    private async Task HandleAsync(ConsumeJobContext job, CancellationToken cancellationToken)
    {
        var envelope = job.Envelope;
        // An envelope without a correlation id gets a new one, so its log lines still share an id.
        var id = envelope.XCorrelationId ?? Guid.NewGuid();
        // One scope per envelope, so scoped services such as the correlation id, the failbox
        // service and the repository are never shared between envelopes.
        using var scope = serviceProvider.CreateScope();
        using var cId = LogContext.PushProperty("XCorrelationId", id);
        using var envelopeTopic = LogContext.PushProperty("EnvelopeTopic", envelope.Topic);
        using var envelopeType = LogContext.PushProperty("EnvelopeType", envelope.TypeName);
        // Set before any handler is resolved, so services in this scope see the envelope's id and
        // culture.
        scope.ServiceProvider.GetRequiredService<IXCorrelationIdProvider>().SetCorrelationId(id);
        scope.ServiceProvider.GetRequiredService<IThreadLanguageService>().SetThreadLanguage(envelope.Culture);
        try
        {
            try
            {
                var backgroundJobService = scope.ServiceProvider.GetRequiredService<MessageQueueBackgroundJobService>();
                // Envelopes of a type held in the background become background jobs instead of
                // being handled now.
                if (await backgroundJobService.CheckIsBackground(envelope, cancellationToken))
                {
                    await backgroundJobService.AddBackgroundJob(envelope, cancellationToken);
                }
                else if (!await scope.ServiceProvider.GetRequiredService<IMessageQueueConsumerService>().Handle(envelope, cancellationToken))
                {
                    logger.Warning("Envelope from topic {Topic} with type {Type} and event {Event} was not handled.", envelope.Topic, envelope.TypeName, envelope.Type.ToString());
                }
            }
            catch (Exception e) when (!(e.GetRelevantException().IsCancel() && cancellationToken.IsCancellationRequested))
            {
                var failboxService = scope.ServiceProvider.GetRequiredService<IFailboxService>();
                await failboxService.AddAsync(e, envelope, cancellationToken);
                await failboxService.CommitAsync(cancellationToken);
            }

            // Reached after handling or after failboxing, so a failed envelope is committed only
            // once its failbox entry is committed.
            job.Consumer.Commit(envelope);
        }
        catch (Exception e) when (!(e.GetRelevantException().IsCancel() && cancellationToken.IsCancellationRequested))
        {
            // Left uncommitted, so the envelope comes again once the consumer restarts.
            logger.Error(e, "Envelope {EnvelopeId} could not be handed on", envelope.Id);
        }
    }
}
