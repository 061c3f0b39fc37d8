namespace Weltetor.Wildcat.Domain.Abstractions;

/// <summary>
/// Saves the changes staged on the repositories of one scope.
/// </summary>
public interface IUnitOfWork
{
    Task SaveChangesAsync(CancellationToken cancellationToken);
}
