namespace Weltetor.Wildcat.Domain.Abstractions.Dtos;

/// <summary>
/// A dto that tells the version of its shape.
/// </summary>
public interface IVersionableDto
{
    Version GetDtoVersion();
}

/// <summary>
/// Marks a dto that may be carried as data of a message queue envelope.
/// </summary>
public interface IMessageQueueDto
{
}
