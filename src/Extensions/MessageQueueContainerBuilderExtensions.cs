/*
 * Registers the message queue services with Autofac in one call. The caller supplies the topics,
 * consumer and migration service types, and optionally the message box type; the factory,
 * background job service and failbox service are fixed. The topics, migration and factory services
 * are singletons. The consumer service, background job service, message box and failbox service
 * get one instance per lifetime scope.
 */
using Autofac;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Failboxes;
using Weltetor.Wildcat.Domain.Abstractions.MessageQueue.Services;
using Weltetor.Wildcat.Kafka;
using Weltetor.Wildcat.MessageQueue.Clients;
using Weltetor.Wildcat.MessageQueue.Failboxes;
using Weltetor.Wildcat.MessageQueue.Services;

namespace Weltetor.Wildcat.MessageQueue.Extensions;

public static class MessageQueueContainerBuilderExtensions
{
    public static ContainerBuilder RegisterMessageQueue<TMessageQueueTopicsService, TMessageQueueConsumerService,
        TMessageQueueMigrationService, TMessageBox>(this ContainerBuilder builder)
        where TMessageQueueTopicsService : IMessageQueueTopicsService
        where TMessageQueueConsumerService : IMessageQueueConsumerService
        where TMessageQueueMigrationService : IMessageQueueMigrationService
        where TMessageBox : IMessageBox
    {
        // When one type fills both the topics and migration roles, a single registration exposes
        // both interfaces. Both then share one singleton instead of getting two separate
        // instances.
        if (typeof(TMessageQueueTopicsService) == typeof(TMessageQueueMigrationService))
        {
            builder.RegisterType<TMessageQueueTopicsService>()
                .As<IMessageQueueTopicsService>()
                .As<IMessageQueueMigrationService>()
                .SingleInstance();
        }
        else
        {
            builder.RegisterType<TMessageQueueTopicsService>()
                .As<IMessageQueueTopicsService>()
                .SingleInstance();
            builder.RegisterType<TMessageQueueMigrationService>()
                .As<IMessageQueueMigrationService>()
                .SingleInstance();
        }


        builder.RegisterType<MessageQueueFactory>()
            .As<IMessageQueueFactory>()
            .SingleInstance();

        builder.RegisterType<TMessageQueueConsumerService>()
            .As<IMessageQueueConsumerService>()
            .InstancePerLifetimeScope();
        // Registered as its own class only, so it is resolved by class rather than through an
        // interface.
        builder.RegisterType<MessageQueueBackgroundJobService>()
            .InstancePerLifetimeScope();

        builder.RegisterType<TMessageBox>()
            .As<IMessageBox>()
            .InstancePerLifetimeScope();

        builder.RegisterType<FailboxBackgroundWorkerService>()
            .As<IFailboxService>()
            .InstancePerLifetimeScope();

        return builder;
    }

    /// <summary>
    /// Overload that uses MessageBox as the default message box.
    /// </summary>
    public static ContainerBuilder RegisterMessageQueue<TMessageQueueTopicsService, TMessageQueueConsumerService,
        TMessageQueueMigrationService>(this ContainerBuilder builder)
        where TMessageQueueTopicsService : IMessageQueueTopicsService
        where TMessageQueueConsumerService : IMessageQueueConsumerService
        where TMessageQueueMigrationService : IMessageQueueMigrationService
    {
        return builder.RegisterMessageQueue<TMessageQueueTopicsService, TMessageQueueConsumerService,
            TMessageQueueMigrationService, MessageBox>();
    }
}
