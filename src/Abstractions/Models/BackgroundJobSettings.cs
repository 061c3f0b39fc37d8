using Weltetor.Wildcat.Domain.Abstractions.Extensions;
using Serilog.Events;

namespace Weltetor.Wildcat.Domain.Abstractions.Models;

/// <summary>
/// Settings of the background jobs and failboxes: how long a failed envelope is kept, the lock
/// shared by all instances, and per-type overrides.
/// </summary>
public class BackgroundJobSettings
{
    public TimeSpan DeleteOlderThan { get; set; }

    public Guid ShareLockId { get; set; }

    public List<Override>? Overrides { get; set; }

    /// <summary>
    /// Valid when a positive age and a share lock id are set.
    /// </summary>
    public bool IsValid()
    {
        return DeleteOlderThan > TimeSpan.Zero && ShareLockId != Guid.Empty;
    }

    public class Override
    {
        public string? TypeName { get; set; }

        public TimeSpan DeleteOlderThan { get; set; }

        /// <summary>
        /// Keyed by the exception's short type name.
        /// </summary>
        public Dictionary<string, ExceptionOverride> Exceptions { get; set; } = new();

        /// <summary>
        /// Valid when it names a type and has a positive age of its own.
        /// </summary>
        public bool IsValid()
        {
            return !TypeName.IsNullEmptyOrWhiteSpace() && DeleteOlderThan > TimeSpan.Zero;
        }
    }
}

public class ExceptionOverride
{
    public LogEventLevel? LogLevel { get; set; }
}
