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
            // waiter, not necessarily this one.
            return WaitOne(new CancellationTokenSource(timeout).Token);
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
            lock (_waits)
            {
                // The registration is never disposed. When the token fires, it cancels whichever
                // waiter is first in line, or sets the signal when nobody is waiting.
                token.Register(() =>
                {
                    Set(true);
                });

                if (_signaled)
                {
                    _signaled = false;
                    return Task.CompletedTask;
                }

                TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
                _waits.Enqueue(tcs);
                return tcs.Task;
            }
        }
    }

    /// <summary>
    /// The same signal, but each Set carries a value that the released waiter receives.
    /// </summary>
    public class AsyncAutoResetEvent<T>
    {
        readonly Queue<TaskCompletionSource<T>> _waits = new Queue<TaskCompletionSource<T>>();
        CancellationTokenRegistration? _tokenRegistration;
        bool _signaled;
        T _result;
        
        public AsyncAutoResetEvent(bool isSignaled = false, T value = default)
        {
            _tokenRegistration = default;
            _signaled = isSignaled;
            _result = value;
        }

        public Task<T> WaitOne(CancellationToken token)
        {
            lock (_waits)
            {
                // Only the latest registration is kept; if the token fires, the default value is
                // delivered as a normal result.
                _tokenRegistration = token.Register(() =>
                {
                    Set(default);
                });

                if (_signaled)
                {
                    _signaled = false;
                    // Returns the value from the last Set, or the constructor value if there was
                    // no Set.
                    return Task.FromResult(_result);
                }

                TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
                _waits.Enqueue(tcs);
                return tcs.Task;
            }
        }

        public Task<T> WaitOne()
        {
            lock (_waits)
            {
                _tokenRegistration = default;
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
            
            // _result is written outside the lock, so concurrent Set calls can race on it.
            _result = result;
            // Disposing the registration stops a later token cancellation from setting the default
            // value.
            _tokenRegistration?.Dispose();
            lock (_waits)
            {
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
