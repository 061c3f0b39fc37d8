using System.Reflection;

namespace Weltetor.Wildcat.Domain.Abstractions.Extensions;

public static class ExceptionExtensions
{
    /// <summary>
    /// The exception that tells what went wrong: wrappers (an aggregate with a single inner
    /// exception, a reflection call) are unwrapped.
    /// </summary>
    public static Exception GetRelevantException(this Exception exception)
    {
        while (exception.InnerException != null &&
               (exception is TargetInvocationException ||
                exception is AggregateException { InnerExceptions.Count: 1 }))
        {
            exception = exception.InnerException;
        }

        return exception;
    }

    /// <summary>
    /// True for a cancellation (OperationCanceledException and TaskCanceledException).
    /// </summary>
    public static bool IsCancel(this Exception exception)
    {
        return exception is OperationCanceledException;
    }
}

public static class StringExtensions
{
    public static bool IsNullEmptyOrWhiteSpace(this string? value)
    {
        return string.IsNullOrWhiteSpace(value);
    }
}
