using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EFTServer.Terminal
{
    /// <summary>
    /// An awaitable auto reset signal: each Set releases exactly one queued waiter in the order
    /// they waited, or leaves the event signaled when nobody is waiting.
    /// </summary>
    public class AsyncAutoResetEvent
    {
        readonly Queue<TaskCompletionSource<bool>> _waits = new Queue<TaskCompletionSource<bool>>();
        bool _signaled;
        
        public AsyncAutoResetEvent(bool isSignaled)
        {
            _signaled = isSignaled;
        }

        public Task WaitOne()
        {
            lock (_waits)
            {
                // A pending signal is used up by exactly one waiter, which returns right away.
                if (_signaled)
                {
                    _signaled = false;
                    return Task.FromResult(true);
                }

                TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
                _waits.Enqueue(tcs);
                return tcs.Task;
            }
        }

        public Task WaitOne(int timeout)
        {
            // Cancellation after the timeout goes through Set(true), which cancels the oldest
            // waiter, not necessarily this one. The token source and its timer end with the wait.
            var timeoutSource = new CancellationTokenSource(timeout);
            var wait = WaitOne(timeoutSource.Token);
            wait.ContinueWith(_ => timeoutSource.Dispose());
            return wait;
        }

        public void Set(bool canceled = false)
        {
            TaskCompletionSource<bool> toRelease = null;

            lock (_waits)
            {
                // Repeated Sets with no waiters collapse into a single signal.
                if (_waits.Count > 0)
                {
                    toRelease = _waits.Dequeue();
                }
                else if (!_signaled)
                {
                    _signaled = true;
                }
            }

            // The waiter is completed outside the lock, so its continuations do not run while the
            // lock is held.
            if (canceled)
            {
                if (toRelease != null)
                {
                    toRelease.SetCanceled();
                }
            }
            else
            {
                toRelease?.SetResult(true);
            }
        }

        public Task WaitOne(CancellationToken token)
        {
            CancellationTokenRegistration registration;
            lock (_waits)
            {
                // When the token fires, it cancels whichever waiter is first in line, or sets the
                // signal when nobody is waiting. The registration ends with this wait.
                registration = token.Register(() =>
                {
                    Set(true);
                });

                if (!_signaled)
                {
                    TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
                    _waits.Enqueue(tcs);
                    tcs.Task.ContinueWith(_ => registration.Dispose(), TaskContinuationOptions.ExecuteSynchronously);
                    return tcs.Task;
                }

                _signaled = false;
            }

            // Disposed outside the lock, which a callback running on another thread waits for.
            registration.Dispose();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The same signal, but each Set carries a value that the released waiter receives.
    /// </summary>
    public class AsyncAutoResetEvent<T>
    {
        readonly Queue<TaskCompletionSource<T>> _waits = new Queue<TaskCompletionSource<T>>();
        bool _signaled;
        T _result;
        
        public AsyncAutoResetEvent(bool isSignaled = false, T value = default)
        {
            _signaled = isSignaled;
            _result = value;
        }

        public Task<T> WaitOne(CancellationToken token)
        {
            lock (_waits)
            {
                if (_signaled)
                {
                    _signaled = false;
                    // Returns the value from the last Set, or the constructor value if there was
                    // no Set.
                    return Task.FromResult(_result);
                }

                TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
                _waits.Enqueue(tcs);
                // If the token fires, the default value is delivered as a normal result. Each wait
                // keeps its own registration, which ends with the wait.
                var registration = token.Register(() =>
                {
                    Set(default);
                });
                tcs.Task.ContinueWith(_ => registration.Dispose(), TaskContinuationOptions.ExecuteSynchronously);
                return tcs.Task;
            }
        }

        public Task<T> WaitOne()
        {
            lock (_waits)
            {
                if (_signaled)
                {
                    _signaled = false;
                    return Task.FromResult(_result);
                }

                TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
                _waits.Enqueue(tcs);
                return tcs.Task;
            }
        }
        
        public void Set(T result)
        {
            TaskCompletionSource<T> toRelease = null;
            
            lock (_waits)
            {
                // _result is written under the lock, so a waiter that takes the pending signal gets
                // the value of the Set that left it.
                _result = result;
                if (_waits.Count > 0)
                {
                    toRelease = _waits.Dequeue();
                }
                else if (!_signaled)
                {
                    _signaled = true;
                }
            }

            toRelease?.SetResult(result);
        }
    }
}
