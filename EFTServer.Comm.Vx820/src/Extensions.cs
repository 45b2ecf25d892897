/*
 * Adds cancellation to tasks that accept no token. Each overload races the task against a
 * TaskCompletionSource that the token's callback completes, and throws OperationCanceledException
 * if the token wins. Only the caller stops waiting; the task itself keeps running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EFTServer.Comm.Vx820
{
    public static class Extensions
    {
        public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();

            using (var registration = cancellationToken.Register(s => ((TaskCompletionSource<bool>)s).TrySetResult(true), tcs))
            {
                if (task != await Task.WhenAny(task, tcs.Task))
                    throw new OperationCanceledException(cancellationToken);
            }

            // Awaiting again rethrows the task's own exception directly, not wrapped in an
            // AggregateException.
            return await task;
        }

        public static async Task WithCancellation(this Task task, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();

            using (var registration = cancellationToken.Register(s => ((TaskCompletionSource<bool>)s).TrySetResult(true), tcs))
            {
                if (task != await Task.WhenAny(task, tcs.Task))
                    throw new OperationCanceledException(cancellationToken);
            }

            await task;
        }
    }
}
