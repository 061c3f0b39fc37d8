/*
 * Builds the back-end host: configuration, a Serilog console logger, an Autofac container holding
 * the message queue and the in-process services, and three hosted services. Options are bound in
 * ConfigureServices. Everything else is registered on the Autofac ContainerBuilder. The
 * registration lifetimes decide what is shared: singletons are shared by the whole process, and
 * lifetime-scope registrations give each scope its own instance. The consumer creates one such
 * scope for each envelope.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;
using Weltetor.Wildcat.Backend.MessageQueue;
using Weltetor.Wildcat.Backend.Services;
using Weltetor.Wildcat.Domain.Abstractions;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Failboxes;
using Weltetor.Wildcat.Domain.Abstractions.Metrics;
using Weltetor.Wildcat.Domain.Abstractions.Models;
using Weltetor.Wildcat.Domain.Abstractions.Services;
using Weltetor.Wildcat.Domain.Abstractions.Services.Cache.CacheDatabase;
using Weltetor.Wildcat.Domain.Abstractions.Services.Locking;
using Weltetor.Wildcat.Domain.Abstractions.Services.Threads;
using Weltetor.Wildcat.MessageQueue;
using Weltetor.Wildcat.MessageQueue.Extensions;
using Weltetor.Wildcat.MessageQueue.Failboxes;
using Weltetor.Wildcat.MessageQueue.Services;

namespace Weltetor.Wildcat.Backend;

/// <summary>
/// The composition of the back end: settings, logging, the message queue with the program's own
/// services, the in-process services it needs, and the hosted services.
/// </summary>
public static class BackendHost
{
    /// <summary>
    /// The caller builds and runs the returned builder; nothing starts until RunAsync.
    /// </summary>
    public static IHostBuilder CreateHostBuilder(string[] args)
    {
        // The content root is the binary's folder rather than the working directory, so the
        // configuration files are looked up next to the executable.
        return Host.CreateDefaultBuilder(args)
            .UseContentRoot(AppContext.BaseDirectory)
            .UseServiceProviderFactory(new AutofacServiceProviderFactory())
            .UseSerilog((context, configuration) => configuration
                .MinimumLevel.Information()
                .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
                .Enrich.FromLogContext()
                .WriteTo.Console())
            .ConfigureServices((context, services) =>
            {
                // KafkaClientSettings is read as options.Value by the queue service, the factory
                // and the consumer, so they all see this "Kafka" section.
                services.Configure<KafkaClientSettings>(context.Configuration.GetSection("Kafka"));
                services.Configure<BackgroundJobSettings>(context.Configuration.GetSection("BackgroundJobSettings"));
            })
            .ConfigureContainer<ContainerBuilder>(builder =>
            {
                // The delegate runs when the logger is first resolved, so it hands out whatever
                // Log.Logger holds at that moment.
                builder.Register(_ => Log.Logger).As<ILogger>().SingleInstance();

                // ProgramMessageQueueService is given as both the first and the third type
                // argument, so one class supplies the topics and the migrations.
                builder.RegisterMessageQueue<ProgramMessageQueueService, ProgramConsumerService, ProgramMessageQueueService>();
                // The library's default failbox service only re-queues; this one stores failboxes
                // for FailboxHostedService to retry.
                builder.RegisterType<FailboxDatabaseWorkerService>().As<IFailboxService>().InstancePerLifetimeScope();

                // This lock, the cache, the metrics and the background worker are single
                // instances, because their state lives only in their own memory and must be shared
                // by every scope.
                builder.RegisterType<InMemoryLockManager>().As<ILockManager>().SingleInstance();
                builder.RegisterType<InMemoryCacheDatabase>().As<ICacheDatabase>().SingleInstance();
                builder.RegisterType<InProcessBackgroundWorker>().As<IBackgroundWorker>().SingleInstance();
                // One queue per scope, so jobs queued while handling one envelope wait for that
                // scope's Send.
                builder.RegisterType<InProcessBackgroundWorkerQueue>().As<IBackgroundWorkerQueue>().InstancePerLifetimeScope();
                builder.RegisterType<InMemoryMetricsManager>().As<IMetricsManager>().SingleInstance();
                builder.RegisterType<ThreadLanguageService>().As<IThreadLanguageService>().SingleInstance();
                // Scoped so that each envelope's scope carries its own correlation id.
                builder.RegisterType<XCorrelationIdProvider>().As<IXCorrelationIdProvider>().InstancePerLifetimeScope();
                builder.RegisterType<EnvironmentService>().As<IEnvironmentService>().SingleInstance();
                // The store is the one shared instance; each scope's repository works over it.
                builder.RegisterType<InMemoryFailboxStore>().SingleInstance();
                // Both interfaces resolve to the same repository instance within a scope.
                builder.RegisterType<InMemoryFailboxRepository>().As<IFailboxRepository>().As<IUnitOfWork>().InstancePerLifetimeScope();

                // One instance serves both as itself and as IFailboxInteruptObject.
                builder.RegisterType<FailboxIdleObject>().AsSelf().As<IFailboxInteruptObject>().SingleInstance();
                // Hosted services start in registration order, so the migrations start before the
                // consumer and the failbox retrier.
                builder.RegisterType<MessageQueueMigrationHostedService>().As<IHostedService>().SingleInstance();
                builder.RegisterType<MessageQueueConsumerHostedService>().As<IHostedService>().SingleInstance();
                builder.RegisterType<FailboxHostedService>().As<IHostedService>().SingleInstance();
            });
    }
}
