/*
 * Lets a worker sleep for a bounded time while another thread can wake it early. Idle creates a
 * cancellation source, stores it under the lock, and waits on it linked with the caller's token.
 * Interrupt cancels that stored source, and Dispose interrupts before releasing it. Only one Idle
 * call may wait at a time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Weltetor.Wildcat.MessageQueue.Failboxes
{
    public class FailboxIdleObject : IDisposable, IFailboxInteruptObject
    {
        /// <summary>
        /// Non-null only while an Idle call is waiting; every access goes through _syncRoot.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;

        private readonly object _syncRoot = new();

        public void Interrupt()
        {
            lock (_syncRoot)
            {
                // Has no effect when no wait is running or the wait was already cancelled, so
                // repeated or early calls do nothing.
                if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
                {
                    _cancellationTokenSource.Cancel();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        internal async Task Idle(TimeSpan sleepTime, CancellationToken cancellationToken)
        {
            //When idletime is negative or zero we just immediately return from the method.
            if (sleepTime <= TimeSpan.Zero)
            {
                return;
            }

            // Waits are capped at one hour; for example, a three-hour request sleeps for one hour.
            if (sleepTime > TimeSpan.FromHours(1))
            {
                sleepTime = TimeSpan.FromHours(1);
            }

            CancellationTokenSource? cancellationTokenSource = null;
            try
            {
                lock (_syncRoot)
                {
                    // A second, overlapping call throws instead of replacing the running wait's
                    // source.
                    if (_cancellationTokenSource != null)
                    {
                        throw new ApplicationException(
                            "Cancellationtokensource isnt null in ProducerIdleObject when it should be.");
                    }

                    _cancellationTokenSource = cancellationTokenSource = new CancellationTokenSource();
                }

                using var linkedSource =
                    CancellationTokenSource.CreateLinkedTokenSource(_cancellationTokenSource.Token, cancellationToken);
                try

                {
                    // Ends early on Interrupt or on the caller's token. Either cancellation is
                    // swallowed, so the method returns normally in both cases.
                    await Task.Delay(sleepTime, linkedSource.Token);
                }
                catch (TaskCanceledException)
                {
                }
            }
            finally
            {
                // The source this call created is cleared in the finally block so the next Idle call
                // can start, even after an exception; a call that threw above leaves the running
                // wait's source in place.
                lock (_syncRoot)
                {
                    if (_cancellationTokenSource == cancellationTokenSource)
                    {
                        _cancellationTokenSource?.Dispose();
                        _cancellationTokenSource = null;
                    }
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            Interrupt();
            lock (_syncRoot)
            {
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }
    }
}
