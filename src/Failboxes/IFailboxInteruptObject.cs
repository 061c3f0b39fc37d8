/*
 * Declares the Interrupt call that FailboxIdleObject implements to end a running wait early.
 */
namespace Weltetor.Wildcat.MessageQueue.Failboxes
{
    public interface IFailboxInteruptObject
    {
        void Interrupt();
    }
}
