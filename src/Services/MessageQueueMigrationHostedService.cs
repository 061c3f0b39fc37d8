/*
 * Runs message-queue topic migrations once in the background when the host starts, and records
 * each finished migration in a metadata topic. StartAsync launches DoMigrationsAsync without
 * awaiting it. StopAsync and Dispose cancel the shared token source, which is linked with the
 * migration service's application token and governs the whole run. DoMigrationsAsync reads the
 * Kafka settings, finds migration types by reflection and builds default topic settings. It then
 * runs the lock-requiring migrations under a shared lock and the rest under a second, try-only
 * lock, and before each phase GetMetadata reloads the history that DoMigration reads from and
 * appends to.
 */
using Weltetor.Wildcat.Domain.Abstractions.Exceptions;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Clients;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Services;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Weltetor.Wildcat.Domain.Abstractions.Services.Locking;
using Microsoft.Extensions.Hosting;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Weltetor.Wildcat.MessageQueue.Services
{
    public class MessageQueueMigrationHostedService : IHostedService, IDisposable
    {
        /// <summary>
        /// Owned by this service and cancelled by StopAsync, by Dispose, or by DoMigrationsAsync
        /// itself at the end of a run; its token is the root of every cancellation token used
        /// during migrations.
        /// </summary>
        readonly CancellationTokenSource _cancellationTokenSource;
        readonly ILogger _logger;
        readonly IMessageQueueMigrationService _messageQueueMigrationService;
        readonly ILockManager _lockManager;
        readonly IEnvironmentService _environmentService;
        readonly IMessageQueueFactory _messageQueueFactory;
        /// <summary>
        /// The single background migration run started by StartAsync; StopAsync awaits it when it
        /// is set.
        /// </summary>
        Task? _task = null;
        public MessageQueueMigrationHostedService(
            ILogger logger,
            ILockManager lockManager,
            IMessageQueueMigrationService messageQueueMigrationService,
            IEnvironmentService environmentService,
            IMessageQueueFactory messageQueueFactory)
        {
            // Only stores the dependencies; no work starts until StartAsync is called.
            _logger = logger;
            _lockManager = lockManager;
            _messageQueueMigrationService = messageQueueMigrationService;
            _environmentService = environmentService;
            _messageQueueFactory = messageQueueFactory;
            _cancellationTokenSource = new CancellationTokenSource();
        }


        /// <summary>
        /// MetaTopic
        /// </summary>
        public string MetaTopic => "meta_migrations";

        /// <summary>
        /// MigrationHistoryPostName
        /// </summary>
        public string MigrationHistoryPostName => $"{_environmentService.ApplicationName}_MessageQueueMigrationService";

        /// <summary>
        /// Guards Dispose(bool) so the token source is cancelled and disposed at most once.
        /// </summary>
        bool _disposedValue;
        public void Dispose() {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// StartAsync
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task StartAsync(CancellationToken cancellationToken) {
            _logger.Information("Starting MessageQueueMigrationHostedService");
            // The task is kept but not awaited, so host startup continues while migrations run; it
            // uses this service's own token, not the startup token passed in.
            _task = DoMigrationsAsync(_cancellationTokenSource.Token);
            await Task.CompletedTask;
        }

        /// <summary>
        /// StopAsync
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task StopAsync(CancellationToken cancellationToken) {
            _logger.Information("Stopping MessageQueueMigrationHostedService");
            // The run may already have cancelled the source after finishing, so Cancel is only
            // called when nothing has requested cancellation yet.
            if (!_cancellationTokenSource.IsCancellationRequested) {
                _cancellationTokenSource.Cancel();
            }

            if (_task != null) {
                try {
                    // Waits for the run to finish its finally block, including history disposal
                    // and MigrationsFinishedAsync, before the host proceeds with shutdown.
                    await _task.ConfigureAwait(false);
                }
                catch (TaskCanceledException) {
                    _logger.Warning("Task was cancelled");
                }
            }
        }

        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing) {
            // Logs on every call, including repeated calls that the guard below turns into no-ops.
            _logger.Information("Disposing MessageQueueMigrationHostedService");
            if (!_disposedValue) {
                _disposedValue = true;

                if (!_cancellationTokenSource.IsCancellationRequested) {
                    _cancellationTokenSource.Cancel();
                }
                _cancellationTokenSource.Dispose();
            }
        }

        /// <summary>
        /// DoMigrationsAsync
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="LockedException"></exception>
        private async Task DoMigrationsAsync(CancellationToken cancellationToken) {
            // Either StopAsync or Dispose, or the migration service's application-wide token,
            // aborts the run. The parameter is overwritten so all later calls use this linked
            // token.
            using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_cancellationTokenSource.Token, _messageQueueMigrationService.ApplicationCancellationToken);
            cancellationToken = linkedTokenSource.Token;
            List<Type>? migrationHandlerTypes = null;
            LinkedList<IQueueMigration> queueMigrations = new LinkedList<IQueueMigration>();
            Stopwatch migrationTimer = Stopwatch.StartNew();
            Exception? error = null;
            try {
                // Settings of any other type become null through the cast and are treated like
                // disabled settings. GetIsEnabled() != true also covers a null result.
                var kafkaClientSettings = await _messageQueueMigrationService.StartMigrationAsync(cancellationToken) as KafkaClientSettings;
                if (kafkaClientSettings == null || kafkaClientSettings.GetIsEnabled() != true) {
                    _logger.Warning("Migrations skipped, kafka is disabled or settings invalid.");
                    // Early exits still signal that the critical migrations are finished. The
                    // outer finally then runs with no error and cancels the own token source.
                    await _messageQueueMigrationService.CriticalMigrationsFinishedAsync(cancellationToken);
                    return;
                }
                _logger.Information("Performing Kafka Migrations using: {BootstrapServers} and topic prefix: {TopicPrefix}", (string.Join(",", kafkaClientSettings.BootstrapServers)), kafkaClientSettings.TopicPrefix);
                // Scans every assembly currently loaded for concrete IQueueMigration types. A
                // type-loading failure here is caught by the outer catch and reported as an error.
                migrationHandlerTypes = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes()).Where(t => typeof(IQueueMigration).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract).ToList();
                if (!migrationHandlerTypes.Any()) {
                    _logger.Warning("No messagequeue migrations found.");
                    await _messageQueueMigrationService.CriticalMigrationsFinishedAsync(cancellationToken);
                    return;
                }

                foreach (var migration in _messageQueueMigrationService.BuildMigrations(migrationHandlerTypes).Where(i => i != null)) {
                    // AddFirst reverses the build order. The later OrderBy on Order is stable, so
                    // migrations with equal Order run in reverse of the order BuildMigrations
                    // produced them.
                    queueMigrations.AddFirst(migration!);
                }
                // Names must be unique because history lookups and removal after success match by
                // Name. For example, names A, B and A give 3 against 2 distinct and throw.
                if (queueMigrations.Count != queueMigrations.Select(i => i.Name).Distinct().Count()) {
                    throw new ArgumentException("One or more queue migrations cannot have the same name property, make sure they are all unique!");
                }
                // These defaults apply only when the settings carry no DefaultSettings: version
                // 1.0, 3 partitions and seven days of retention.
                var defaultMessageQueueTopicSettings = new MessageQueueTopicSettings { TopicVersion = new Version(1, 0), Partitions = 3, RetationBytes = -1, RetentionTime = TimeSpan.FromDays(7) };
                if (kafkaClientSettings?.DefaultSettings != null) {
                    // A configured value of zero or below is raised to one partition. For example,
                    // 0 becomes 1, while 6 stays 6.
                    defaultMessageQueueTopicSettings.Partitions = Math.Max(kafkaClientSettings.DefaultSettings.Partitions, 1);
                    defaultMessageQueueTopicSettings.RetationBytes = kafkaClientSettings.DefaultSettings.MaxRetensionBytes;
                    // A positive millisecond value is converted; for example, 86400000 becomes one
                    // day. Zero or a negative value becomes TimeSpan.Zero rather than keeping the
                    // seven-day default.
                    defaultMessageQueueTopicSettings.RetentionTime = kafkaClientSettings.DefaultSettings.RetensionMilliseconds > 0 ? TimeSpan.FromMilliseconds(kafkaClientSettings.DefaultSettings.RetensionMilliseconds) : TimeSpan.Zero;
                    // The configured version string is parsed; a malformed string throws and ends
                    // the run in the outer catch.
                    defaultMessageQueueTopicSettings.TopicVersion = new Version(kafkaClientSettings.DefaultSettings.Version);
                    var topicSettings = new List<MessageQueueTopicSettings>();
                    if (kafkaClientSettings.TopicSettings != null && kafkaClientSettings.TopicSettings.Any()) {
                        foreach (var topicSetting in kafkaClientSettings.TopicSettings) {
                            // Each per-topic entry goes through the same partition and retention
                            // rules as the defaults, keyed by the dictionary key as topic name.
                            topicSettings.Add(new MessageQueueTopicSettings {
                                Name = topicSetting.Key,
                                Partitions = Math.Max(topicSetting.Value.Partitions, 1),
                                RetationBytes = topicSetting.Value.MaxRetensionBytes,
                                RetentionTime = (topicSetting.Value.RetensionMilliseconds > 0 ? TimeSpan.FromMilliseconds(topicSetting.Value.RetensionMilliseconds) : TimeSpan.Zero),
                                TopicSettings = null,
                                TopicVersion = new Version(topicSetting.Value.Version)
                            });
                        }
                    }
                    // Per-topic overrides travel inside the default settings object that every
                    // migration receives.
                    defaultMessageQueueTopicSettings.TopicSettings = topicSettings;
                }
                using (var admin = _messageQueueFactory.CreateNewAdmin())
                using (var consumer = _messageQueueFactory.CreateNewConsumer())
                using (var producer = _messageQueueFactory.CreateNewProducer()) {

                    // take lock and run the non-data migrations (may add def partitions and topics that the data-migrations requires)
                    var @lock = await _lockManager.LockAsync(_messageQueueMigrationService.SharedMigrationLockId, cancellationToken);
                    IReadOnlyCollection<QueueMigrationMetadata> meta;
                    try {
                        // Metadata is read after the lock is held, so the history reflects
                        // migrations finished by any other holder of the same lock.
                        meta = await GetMetadata(admin, consumer, queueMigrations, cancellationToken);
                        foreach (var item in queueMigrations.Where(i => i.RequireLock == true).OrderBy(i => i.Order).ToList()) {
                            // Checked before each migration, so an unsuccessful lock raises
                            // LockedException, which the outer catch logs as a warning. When there
                            // are no lock-requiring migrations, nothing is checked and the phase
                            // still reports critical migrations finished.
                            if (!@lock.Successful) {
                                throw new LockedException(_messageQueueMigrationService.SharedMigrationLockId, typeof(MessageQueueMigrationHostedService));
                            }
                            // Migrations that succeed are removed from queueMigrations inside
                            // DoMigration, which is allowed because this loop iterates a ToList
                            // copy.
                            await DoMigration(item, defaultMessageQueueTopicSettings, admin, meta, queueMigrations, cancellationToken);
                        }
                        await _messageQueueMigrationService.CriticalMigrationsFinishedAsync(cancellationToken);
                    }
                    finally {
                        if (@lock != null) {
                            // The first lock is released before the second is taken, so the two
                            // phases never hold both locks.
                            await @lock.DisposeAsync();
                        }
                    }
                    // then build the data-migration objects and take lock again.
                    var lockId = _messageQueueMigrationService.SharedDataMigrationLockId;
                    _lockManager.RegisterLockName(lockId, _messageQueueMigrationService.GetType().Name + "_MessageQueueCoreDataMigration");
                    // TryLockAsync is used here, so if another instance holds the data-migration
                    // lock, this phase is skipped silently and no error is recorded.
                    @lock = await _lockManager.TryLockAsync(lockId, cancellationToken);
                    try {
                        if (@lock.Successful) {
                            // Metadata is reloaded so this phase sees history written by the
                            // critical phase, including the marker entry GetMetadata may have
                            // posted on its first call.
                            meta = await GetMetadata(admin, consumer, queueMigrations, cancellationToken);
                            foreach (var item in queueMigrations.Where(i => i.RequireLock == false).OrderBy(i => i.Order).ToList()) {
                                if (!@lock.Successful) {
                                    throw new LockedException(lockId, typeof(MessageQueueMigrationHostedService));
                                }
                                await DoMigration(item, defaultMessageQueueTopicSettings, admin, meta, queueMigrations, cancellationToken);
                            }
                        }
                    }
                    finally {
                        if (@lock != null) {
                            await @lock.DisposeAsync();
                        }
                    }
                }
            }
            catch (Exception e) {
                var logLevel = Serilog.Events.LogEventLevel.Error;
                // Lock contention and cancellation are expected outcomes and are logged as
                // warnings; TaskCanceledException also matches because it derives from
                // OperationCanceledException. Everything else is logged as an error.
                if (e is LockedException or OperationCanceledException) {
                    logLevel = Serilog.Events.LogEventLevel.Warning;
                }
                error = e;
                _logger.Write(logLevel, e, "Error performing messagequeue migration");                  
            }
            finally {
                // Runs on success, on an early return and on failure, with error null unless an
                // exception was caught.
                await _messageQueueMigrationService.MigrationsFinishedAsync(error, cancellationToken);
                // The own token source is cancelled when the run had no error, or when no
                // lock-requiring migration is left in the list because each was removed after
                // succeeding.
                if (error == null || queueMigrations.Count(i => i.RequireLock) == 0) {
                    _cancellationTokenSource.Cancel();
                }

                if (queueMigrations != null) {
                    // Only migrations that did not complete remain here; successful ones were
                    // already disposed and removed in DoMigration.
                    foreach (var item in queueMigrations) {
                        item.ToDisposeWhenDone?.Dispose();
                    }
                    queueMigrations.Clear();
                }


                migrationTimer.Stop();
                // The elapsed time covers the whole cycle, including lock waits and early exits.
                _logger.Information("Message queue migration cycle finished in {Elapsed}", migrationTimer.Elapsed);
            }
        }


        /// <summary>
        /// DoMigration
        /// </summary>
        /// <param name="migration"></param>
        /// <param name="messageQueueTopicSettings"></param>
        /// <param name="admin"></param>
        /// <param name="meta"></param>
        /// <param name="queueMigrations"></param>
        /// <param name="cancellationToken"></param>
        private async Task DoMigration(IQueueMigration migration, MessageQueueTopicSettings messageQueueTopicSettings, IAdmin admin, IReadOnlyCollection<QueueMigrationMetadata> meta, LinkedList<IQueueMigration> queueMigrations, CancellationToken cancellationToken) {
            // Runs one migration, sends the messages it queued, stores its result as history, and
            // reports the outcome to the migration service.
            _logger.Information("Executing MessageQueueMigration; {MigrationName}", migration.Name);
            Exception? error = null;
            try {
                var messageBox = _messageQueueMigrationService.BuildMigrationMessageBox(migration);
                var startTimestamp = DateTime.UtcNow;
                Stopwatch stopwatch = Stopwatch.StartNew();
                // LastOrDefault gives the most recent history entry with this migration's name,
                // because GetMetadata collects entries in the order they are consumed. A migration
                // with no history gets null.
                var result = await migration.ExecuteAsync(messageQueueTopicSettings, meta.LastOrDefault(i => i.MigrationName == migration.Name), messageBox, admin, cancellationToken);
                // Messages the migration posted to its message box are sent and awaited before it
                // is counted as finished; a null send result skips the wait.
                var sendResult = await messageBox.Send(cancellationToken);
                if (sendResult != null) { 
                    await sendResult.WaitForCompletion(cancellationToken);
                }
                stopwatch.Stop();
                if (result != null) {
                    result.StartTimestampUtc = startTimestamp;
                    result.MigrationName = migration.Name;
                    result.TimeTaken = stopwatch.Elapsed;
                    // The version falls back in order: the migration's own version, then the
                    // default topic version, then 1.0. For example, a null result version with
                    // default settings version "2.0" is stored as 2.0.
                    result.Version = result.Version ?? messageQueueTopicSettings?.TopicVersion ?? new Version(1, 0);
                    _logger.Information("Finished and Stored MessageQueueMigration; {MigrationName} {MigrationTime}", migration.Name, stopwatch.Elapsed);
                    // The same message box is reused to post the history entry to the meta topic.
                    await AddToMigrationHistory(messageBox, result, cancellationToken);
                }
                else {
                    _logger.Information("Finished MessageQueueMigration; {MigrationName} {MigrationTime}", migration.Name, stopwatch.Elapsed);
                }
            }
            catch (Exception e) {
                error = e;
                // The exception is rethrown after the finally block reports it, so the caller's
                // loop stops at the first failing migration.
                throw;
            }
            finally {
                await _messageQueueMigrationService.MigrationDone(migration, error, cancellationToken);
            }
            if (error == null) {
                // This is reached only on success. Single cannot find duplicates because names
                // were checked for uniqueness, so the finished migration is removed and its
                // resources are disposed right away.
                var finishedMigration = queueMigrations.Single(i => i.Name == migration.Name);
                queueMigrations.Remove(finishedMigration);
                finishedMigration.ToDisposeWhenDone?.Dispose();
            }
        }

       
        /// <summary>
        /// GetMetadata
        /// </summary>
        /// <param name="admin"></param>
        /// <param name="consumer"></param>
        /// <param name="queueMigrations"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task<IReadOnlyCollection<QueueMigrationMetadata>> GetMetadata(IAdmin admin, IConsumer consumer, LinkedList<IQueueMigration> queueMigrations, CancellationToken cancellationToken) {
            var topics = await admin.GetTopics(false);
            // The meta topic is created if missing, then the check is repeated after a one-second
            // pause until the topic list includes it.
            while (!topics.Any(i => i.Name == MetaTopic)) {
                var settings = new MessageQueueTopicSettings {
                    Name = MetaTopic,
                    Partitions = 1,
                    RetationBytes = -1,
                    RetentionTime = TimeSpan.Zero
                };
                await admin.CreateTopic(settings);
                await Task.Delay(1000);
                topics = await admin.GetTopics(false);
            }

            // The consumer reads partition 0 of the meta topic, the only partition this method
            // creates it with.
            consumer.SetAssign(new AssignPartition[] { new AssignPartition(this.MetaTopic, 0, AssignPositionType.Absulute) });
            List<QueueMigrationMetadata> queueMigrationMetadatas = new List<QueueMigrationMetadata>();
            var msg = await consumer.Consume(cancellationToken);
            // Reading stops when Consume returns null.
            while (msg != null) {
                // Only the first item of each message is kept; a message with no items adds nothing.
                var queueMigrationMetadata = msg.GetData<QueueMigrationMetadata>().FirstOrDefault();
                if (queueMigrationMetadata != null) {
                    queueMigrationMetadatas.Add(queueMigrationMetadata);
                }
                msg = await consumer.Consume(cancellationToken);
            }

            // On first use, a marker entry named after MigrationHistoryPostName is posted with
            // empty data. It is not added to the returned list, so only a later call sees it.
            // queueMigrations.First() is only used to build a message box for it.
            if (!queueMigrationMetadatas.Any(i => i.MigrationName == MigrationHistoryPostName)) {
                await AddToMigrationHistory(_messageQueueMigrationService.BuildMigrationMessageBox(queueMigrations.First()), new QueueMigrationMetadata() { Data = new Dictionary<string, object>(), MigrationName = MigrationHistoryPostName }, cancellationToken);
            }
            return queueMigrationMetadatas;
        }

        /// <summary>
        /// AddToMigrationHistory
        /// </summary>
        /// <param name="messageBox"></param>
        /// <param name="queueMigrationMetadata"></param>
        /// <param name="cancellationToken"></param>
        /// <exception cref="ApplicationException"></exception>
        private async Task AddToMigrationHistory(IMessageBox messageBox, QueueMigrationMetadata queueMigrationMetadata, CancellationToken cancellationToken) {
            // The metadata is wrapped as a one-element array, matching GetMetadata, which keeps
            // only the first item of each message.
            messageBox.PostMessage(MetaTopic, EventTypes.MessageQueueMigrationHistory, new[] { queueMigrationMetadata });
            var result = await messageBox.Send(cancellationToken);
            // A null send result means nothing was produced, so it is turned into an exception
            // instead of silently losing the history entry.
            if (result == null) {
                throw new ApplicationException("Unable to kafka produce on metatopic");
            }
            // Waits for delivery so that a later GetMetadata call within the same run can read
            // this entry.
            await result.WaitForCompletion(cancellationToken);
        }


    }
}
