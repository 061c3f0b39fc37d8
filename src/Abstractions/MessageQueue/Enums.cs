namespace Weltetor.Wildcat.Domain.Abstractions.MessageQueue;

/// <summary>
/// What happened, as told by an envelope.
/// </summary>
public enum EventTypes
{
    MessageQueueMigrationHistory
}

/// <summary>
/// How far a produced message got, as its delivery report tells.
/// </summary>
public enum MessageQueueDeliveryStatus
{
    NotPersisted,
    PossiblyPersisted,
    Persisted
}

/// <summary>
/// Where an assigned partition starts to be read.
/// </summary>
public enum AssignPositionType
{
    Set,
    Latest,
    Oldest,
    Absulute
}
