using Weltetor.Wildcat.Domain.Abstractions.Extensions;
using Serilog.Events;

namespace Weltetor.Wildcat.MessageQueue.Failboxes;

public class FailboxSettings
{
    //Delete failbox that are older than specified in the field below
    public TimeSpan? DeleteOlderThan { get; set; }
    
    public List<Override>? Overrides { get; set; }
    
    
    public Guid ShareLockId { get; set; }


    /// <summary>
    /// Settings are valid only when DeleteOlderThan is set; overrides and ShareLockId are not
    /// checked.
    /// </summary>
    public bool IsValid()
    {
        if (!DeleteOlderThan.HasValue)
            return false;
        return true;
    }

    public class Override
    {
        public string? FailboxTypeName { get; set; }
        
        //Delete failbox that are older than specified in the field below
        public TimeSpan? DeleteOlderThan { get; set; }

        /// <summary>
        /// Keys are exception short type names, e.g. "LockedException", matched exactly as written.
        /// </summary>
        public Dictionary<string,LogEventLevel>? LogLevels { get; set; }
        
        /// <summary>
        /// An override needs both a non-blank type name and its own DeleteOlderThan to be valid.
        /// </summary>
        public bool IsValid()
        {
            if (FailboxTypeName.IsNullEmptyOrWhiteSpace())
                return false;

            if (!DeleteOlderThan.HasValue)
                return false;
            
            return true;
        }
    }
}
