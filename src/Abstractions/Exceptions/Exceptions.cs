namespace Weltetor.Wildcat.Domain.Abstractions.Exceptions;

/// <summary>
/// Base of the exceptions the application throws on purpose.
/// </summary>
public class CustomException : Exception
{
    public CustomException(string message) : base(message)
    {
    }
}

/// <summary>
/// A message carried another version than the state expected.
/// </summary>
public class VersionException(Version receivedVersion, Version expectedVersion)
    : CustomException($"Received version {receivedVersion} where {expectedVersion} was expected.")
{
    public Version ReceivedVersion { get; } = receivedVersion;

    public Version ExpectedVersion { get; } = expectedVersion;
}

/// <summary>
/// A lock could not be taken, because another holder has it.
/// </summary>
public class LockedException(Guid lockId, Type source)
    : CustomException($"Lock {lockId} is held elsewhere ({source.Name}).")
{
    public Guid LockId { get; } = lockId;
}

/// <summary>
/// The request or message itself is not valid.
/// </summary>
public class BadRequestException(string message) : CustomException(message);
