namespace Weltetor.Wildcat.MessageQueue;

/// <summary>
/// Exception thrown when consumer is to slow to keep up with broker buffer limit.
/// </summary>
public class SlowConsumerException : Exception
{
    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="message">Exception message</param>
    public SlowConsumerException(string message) : base(message)
    {
    }
}
