/*
 * An awaitable auto-reset signal: each Set releases one queued waiter in arrival order, or, when
 * no one waits, leaves the event signaled so the next WaitAsync returns true at once and clears
 * it. Repeated Sets with no waiters do not add up; they leave a single signal. All state is
 * guarded by locking the waiters list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Selvera.Spectro.BLECommunicator.Helpers
{
    class AsyncAutoResetEvent
    {
        private bool isSignaled;
        private readonly LinkedList<TaskCompletionSource<bool>> waiters = new LinkedList<TaskCompletionSource<bool>>();

        public AsyncAutoResetEvent(bool signaled)
        {
            isSignaled = signaled;
        }

        public Task<bool> WaitAsync(TimeSpan timeout)
        {
            return WaitAsync(timeout, CancellationToken.None);
        }

        public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            TaskCompletionSource<bool> tcs;
            lock (waiters)
            {
                if (isSignaled)
                {
                    isSignaled = false;
                    return true;
                }
 
                // Reached only when the event is not signaled, so a zero timeout returns false at
                // once without queuing a waiter.
                if (timeout == TimeSpan.Zero) // just checking the status
                    return isSignaled;

                tcs = new TaskCompletionSource<bool>();
                this.waiters.AddLast(tcs);
            }

            // Cancelling the token completes the delay as cancelled, which is handled like a
            // timeout and returns false instead of throwing.
            var winner = await Task.WhenAny(tcs.Task, Task.Delay(timeout, cancellationToken)).ConfigureAwait(false);
            if (winner == tcs.Task)
            {
                // The task was signaled.
                return true;
            }
            else
            {
                // We timed-out; remove our waiter from the list. If Set already took it off the
                // list, the signal was handed to this waiter.
                lock (waiters)
                {
                    return !this.waiters.Remove(tcs);
                }
            }
        }

        public void Set()
        {
            TaskCompletionSource<bool> toRelease = null;

            lock (waiters)
            {
                if (waiters.Count > 0)
                {
                    // Signal the first task in the waiters list.
                    toRelease = waiters.First.Value;
                    waiters.RemoveFirst();
                }
                else if (!isSignaled)
                {
                    // No tasks are pending
                    isSignaled = true;
                }
            }

            // The result is set after the lock is released, so the released waiter's continuation
            // never runs while the lock is held.
            if (toRelease != null)
                toRelease.SetResult(true);
        }
    }
}
